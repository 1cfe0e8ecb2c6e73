/*
 * Wraps NinjaTrader account operations: it picks usable accounts, snapshots open positions as
 * WirePosition records, resolves instruments, and submits market, close, stop and limit orders.
 * Every order it creates passes through Track, which records the order by reference, with its
 * kind, in a static dictionary guarded by oursGate. KindOf checks that dictionary first and falls
 * back to order names. ApplyBrackets, UpsertSingle and ChangeExit keep the stop and target for an
 * instrument matched to the position's price and size. SyncExits later resizes those orders, or
 * cancels them once the position is gone.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
	// O pozitie transmisa intre conturi; qty cu semn (+ long / - short). Optional contractul
	// exact si preturile ordinelor SL/TP active.
	internal sealed class WirePosition
	{
		public string symbol;
		public int qty;
		public double avgPrice;
		public string contract;
		public double? stopLoss;
		public double? takeProfit;

		/// <summary>
		/// Optional keys are added only when set, so a position without a bracket carries no
		/// stopLoss or takeProfit key at all.
		/// </summary>
		public Dictionary<string, object> ToDict()
		{
			var d = new Dictionary<string, object> { { "symbol", symbol }, { "qty", qty }, { "avgPrice", avgPrice } };
			if (!string.IsNullOrEmpty(contract)) d["contract"] = contract;
			if (stopLoss.HasValue) d["stopLoss"] = stopLoss.Value;
			if (takeProfit.HasValue) d["takeProfit"] = takeProfit.Value;
			return d;
		}
	}

	/// <summary>
	/// Plasare ordine si pozitii, comuna pentru leader si follower. Functioneaza cu orice
	/// cont tranzactionabil din NT (Sim*, conectat la broker); contul "Backtest" si conturile
	/// Playback nu apar.
	///
	/// Ordinele proprii sunt marcate la submit ("entry", "close", "SL", "TP"), ca sa coexiste
	/// cu alte strategii / butoanele manuale. Denumirile vechi ("TV SL", "TV TP") se mai
	/// recunosc pentru curatarea resturilor de la versiuni mai vechi.
	/// </summary>
	internal static class CopyTrade
	{
		internal const string NAME_ENTRY = "";

		internal const string NAME_CLOSE = "Close";
		/// <summary>
		/// KindOf maps orders with these names, or the older "TV SL"/"TV TP", to "SL"/"TP" even
		/// when they are missing from the tracking dictionary.
		/// </summary>
		internal const string NAME_SL = "Stop loss";
		internal const string NAME_TP = "Profit target";

		internal static bool IsConnected(Account a)
		{
			// Any exception while reading the connection counts as not connected.
			try { return a.Connection != null && a.Connection.Status == ConnectionStatus.Connected; }
			catch (Exception) { return false; }
		}

		internal static bool IsSim(Account a)
		{
			// Case-insensitive prefix match, so "SIM101" and "Sim101" both qualify.
			return a.Name.StartsWith("Sim", StringComparison.OrdinalIgnoreCase);
		}

		// conturile pe care le poate opera plug-in-ul, fara Backtest/Playback; conectate la broker sau
		// conturi Sim* (acestea doar daca exista macar o conexiune activa)
		internal static List<Account> TradableAccounts()
		{
			List<Account> all;
			// Snapshot taken under the collection lock, so the filtering below runs over a copy.
			lock (Account.All) { all = Account.All.ToList(); }
			// A Sim account qualifies only while at least one account is connected; with no live
			// connection the result is empty.
			bool anyConnected = all.Any(IsConnected);
			return all.Where(a => a != null
				&& !string.Equals(a.Name, "Backtest", StringComparison.OrdinalIgnoreCase)
				&& !a.Name.StartsWith("Playback", StringComparison.OrdinalIgnoreCase)
				&& (IsConnected(a) || (IsSim(a) && anyConnected))).ToList();
		}

		internal static Account FindAccount(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			// Exact, case-sensitive name match; an empty or null name returns null without
			// searching.
			lock (Account.All) { return Account.All.FirstOrDefault(a => a.Name == name); }
		}

		internal static Position[] PositionsOf(Account acc)
		{
			// Copies under the collection's lock so callers can enumerate without holding it.
			lock (acc.Positions) { return acc.Positions.ToArray(); }
		}

		internal static Order[] OrdersOf(Account acc)
		{
			lock (acc.Orders) { return acc.Orders.ToArray(); }
		}

		internal static Position PositionFor(Account acc, Instrument instrument)
		{
			// Matches by reference or by FullName, so a separately obtained Instrument object for
			// the same contract still finds the position.
			return PositionsOf(acc).FirstOrDefault(x => x.Instrument == instrument || x.Instrument.FullName == instrument.FullName);
		}

		internal static List<WirePosition> ReadPositions(Account acc)
		{
			var list = new List<WirePosition>();
			foreach (Position p in PositionsOf(acc))
			{
				// Flat or zero-quantity positions are skipped; a short of 3 is sent as qty -3.
				if (p.Quantity == 0 || p.MarketPosition == MarketPosition.Flat) continue;
				int qty = p.MarketPosition == MarketPosition.Short ? -p.Quantity : p.Quantity;
				var wp = new WirePosition { symbol = p.Instrument.MasterInstrument.Name, qty = qty, avgPrice = p.AveragePrice, contract = ContractOf(p.Instrument) };
				Order sl, tp;
				FindProtective(acc, p, out sl, out tp);
				// Only the first stop and the first limit found by FindProtective are reported, as
				// their stop price and limit price.
				if (sl != null) wp.stopLoss = sl.StopPrice;
				if (tp != null) wp.takeProfit = tp.LimitPrice;
				list.Add(wp);
			}
			return list;
		}

		internal static string ContractOf(Instrument instrument)
		{
			try
			{
				// Futures with a valid expiry become the master name plus the expiry in MM-yy
				// form. Other instruments, or any failure, fall back to FullName.
				if (instrument.MasterInstrument.InstrumentType == InstrumentType.Future && instrument.Expiry.Year > 2000)
					return instrument.MasterInstrument.Name + " " + instrument.Expiry.ToString("MM-yy", CultureInfo.InvariantCulture);
			}
			catch (Exception) { }
			return instrument.FullName;
		}

		internal static Instrument Resolve(string contract, string symbol)
		{
			// The contract is tried before the plain symbol; lookup exceptions are swallowed, and
			// null is returned when neither resolves.
			foreach (string c in new[] { contract, symbol })
			{
				if (string.IsNullOrEmpty(c)) continue;
				Instrument i = null;
				try { i = Instrument.GetInstrument(c, false); } catch (Exception) { }
				if (i != null) return i;
			}
			return null;
		}

		internal static bool IsFinal(OrderState s)
		{
			// Any other state, including pending ones, counts as live.
			return s == OrderState.Cancelled || s == OrderState.Filled || s == OrderState.Rejected;
		}

		// Ordinele plasate de plug-in se tin minte dupa referinta, cu tipul lor. Cand lista
		// depaseste 4000 de intrari, cele ajunse intr-o stare finala (IsFinal) se elimina.
		private static readonly Dictionary<Order, string> ours = new Dictionary<Order, string>(new RefEq());
		private static readonly object oursGate = new object();

		private static Order Track(Order o, string kind)
		{
			if (o == null) return null;
			lock (oursGate)
			{
				// Keys are copied with ToList before removal because a dictionary cannot be
				// modified while it is enumerated.
				if (ours.Count > 4000)
					foreach (Order k in ours.Keys.Where(x => IsFinal(x.OrderState)).ToList())
						ours.Remove(k);
				ours[o] = kind;
			}
			return o;
		}

		// "entry" | "close" | "SL" | "TP" | null (ordinul nu e al plug-in-ului)
		internal static string KindOf(Order o)
		{
			if (o == null) return null;
			string k;
			// A tracked kind wins. Untracked orders are classified by name only, so they can be
			// "SL" or "TP" but never "entry" or "close".
			lock (oursGate) { if (ours.TryGetValue(o, out k)) return k; }
			string n = o.Name ?? "";
			if (n == NAME_SL || n == "TV SL") return "SL";
			if (n == NAME_TP || n == "TV TP") return "TP";
			return null;
		}

		internal static bool IsOurs(Order o) { return KindOf(o) != null; }
		internal static bool IsOurMarket(Order o) { string k = KindOf(o); return k == "entry" || k == "close"; }
		internal static bool IsExit(Order o) { string k = KindOf(o); return k == "SL" || k == "TP"; }

		internal static void SubmitMarket(Account acc, Instrument instrument, OrderAction action, int qty)
		{
			// A non-positive quantity is ignored. The order is tracked before Submit, so KindOf
			// recognizes it from the moment it is sent.
			if (qty <= 0) return;
			Order o = Track(acc.CreateOrder(instrument, action, OrderType.Market, OrderEntry.Manual,
				TimeInForce.Day, qty, 0, 0, "", NAME_ENTRY, Globals.MaxDate, null), "entry");
			if (o != null) acc.Submit(new[] { o });
		}

		internal static void ClosePosition(Account acc, Position p)
		{
			if (p == null || p.Quantity == 0 || p.MarketPosition == MarketPosition.Flat) return;
			// Live protective orders for the instrument are cancelled first. A market order on the
			// opposite side for the full quantity follows, so a long of 2 is closed by a Sell of
			// 2.
			Order[] exits = OrdersOf(acc).Where(o => !IsFinal(o.OrderState) && IsExit(o) && o.Instrument.FullName == p.Instrument.FullName).ToArray();
			if (exits.Length > 0) acc.Cancel(exits);
			OrderAction close = p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy;
			Order o = Track(acc.CreateOrder(p.Instrument, close, OrderType.Market, OrderEntry.Manual, TimeInForce.Day, p.Quantity, 0, 0, "", NAME_CLOSE, Globals.MaxDate, null), "close");
			if (o != null) acc.Submit(new[] { o });
		}

		// "Flatten": anuleaza toate ordinele active ale contului, apoi inchide fiecare pozitie
		// deschisa cu un ordin market (marcat "close"). Intoarce numarul ordinelor de inchidere trimise.
		internal static int FlattenAccount(Account acc)
		{
			int n = 0;
			// A cancel failure is logged and does not stop the closes. Each position is closed in
			// its own try, so one failure does not skip the others.
			try { Order[] os = OrdersOf(acc).Where(o => !IsFinal(o.OrderState)).ToArray(); if (os.Length > 0) acc.Cancel(os); }
			catch (Exception ex) { CopyLog.Err("flatten " + acc.Name + " anulare ordine: " + ex.Message); }
			foreach (Position p in PositionsOf(acc))
				if (p.Quantity != 0 && p.MarketPosition != MarketPosition.Flat)
					try
					{
						OrderAction close = p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy;
						Order o = Track(acc.CreateOrder(p.Instrument, close, OrderType.Market, OrderEntry.Manual, TimeInForce.Day, p.Quantity, 0, 0, "", NAME_CLOSE, Globals.MaxDate, null), "close");
						if (o != null) { acc.Submit(new[] { o }); n++; }
					}
					catch (Exception ex) { CopyLog.Err("flatten " + acc.Name + " " + p.Instrument.MasterInstrument.Name + ": " + ex.Message); }
			return n;
		}

		internal static Order ExitOf(Account acc, Instrument instrument, string kind)
		{
			// Returns the first live order of the given kind on the instrument, matched by
			// FullName.
			return OrdersOf(acc).FirstOrDefault(o => !IsFinal(o.OrderState) && KindOf(o) == kind && o.Instrument.FullName == instrument.FullName);
		}

		// SL = stop pur (StopMarket/StopLimit), TP = order cu pret fix (Limit)
		internal static void FindProtective(Account acc, Position p, out Order sl, out Order tp)
		{
			sl = null; tp = null;
			// Only orders on the exit side count: Sell for a long, Buy for a short. Orders qualify
			// whether or not they are tracked. The first stop-type order becomes sl and the first
			// limit becomes tp.
			OrderAction exit = p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy;
			foreach (Order o in OrdersOf(acc))
			{
				if (IsFinal(o.OrderState) || o.OrderAction != exit || o.Instrument.FullName != p.Instrument.FullName)
					continue;
				if (sl == null && (o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit)) sl = o;
				else if (tp == null && o.OrderType == OrderType.Limit) tp = o;
			}
		}

		private static string NextOco(Position p)
		{
			// The "N" format gives 32 hex digits with no dashes, a new OCO group for each new
			// pair.
			return Guid.NewGuid().ToString("N");
		}

		// Aliniaza la pozitie ordinele SL/TP:
		// - ordin existent in aceeasi directie -> Change (pret/cantitate), altfel Cancel + ordin nou
		//   (si cand ramane singur dintr-o pereche OCO: anularea celuilalt il ia si pe el)
		// - pret NaN sau <= 0 -> ordinul corespunzator se anuleaza
		internal static void ApplyBrackets(Account acc, Position p, double slPrice, double tpPrice)
		{
			if (p == null || p.Quantity == 0 || p.MarketPosition == MarketPosition.Flat) return;
			// A NaN or non-positive price means that side is removed. Valid prices are snapped to
			// the tick size, so with a 0.25 tick 4500.30 becomes 4500.25.
			bool hasSl = !double.IsNaN(slPrice) && slPrice > 0;
			bool hasTp = !double.IsNaN(tpPrice) && tpPrice > 0;
			MasterInstrument mi = p.Instrument.MasterInstrument;
			if (hasSl) slPrice = mi.RoundToTickSize(slPrice);
			if (hasTp) tpPrice = mi.RoundToTickSize(tpPrice);
			OrderAction exit = p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy;
			Order oSl = ExitOf(acc, p.Instrument, "SL");
			Order oTp = ExitOf(acc, p.Instrument, "TP");
			if (!hasSl && oSl != null) { acc.Cancel(new[] { oSl }); oSl = null; }
			if (!hasTp && oTp != null) { acc.Cancel(new[] { oTp }); oTp = null; }
			// An existing pair is changed in place only if both orders are on the exit side and
			// share a non-empty OCO id. Otherwise both are cancelled and a fresh linked pair is
			// sent.
			if (hasSl && hasTp)
			{
				if (oSl != null && oTp != null && oSl.OrderAction == exit && oTp.OrderAction == exit
				    && !string.IsNullOrEmpty(oSl.Oco) && oSl.Oco == oTp.Oco)
				{
					ChangeExit(acc, oSl, "SL", slPrice, p.Quantity);
					ChangeExit(acc, oTp, "TP", tpPrice, p.Quantity);
					return;
				}
				var stale = new List<Order>();
				if (oSl != null) stale.Add(oSl);
				if (oTp != null) stale.Add(oTp);
				if (stale.Count > 0) acc.Cancel(stale.ToArray());
				string oco = NextOco(p);
				// In CreateOrder the stop order carries its price in the stop-price slot with 0 as
				// limit; the target below does the reverse.
				Order s = Track(acc.CreateOrder(p.Instrument, exit, OrderType.StopMarket, OrderEntry.Manual,
					TimeInForce.Gtc, p.Quantity, 0, slPrice, oco, NAME_SL, Globals.MaxDate, null), "SL");
				Order t = Track(acc.CreateOrder(p.Instrument, exit, OrderType.Limit, OrderEntry.Manual,
					TimeInForce.Gtc, p.Quantity, tpPrice, 0, oco, NAME_TP, Globals.MaxDate, null), "TP");
				// un singur Submit pentru ambele ordine din grupul OCO
				acc.Submit(new[] { s, t });
				return;
			}
			// With only one price, each side is handled alone by UpsertSingle, without an OCO id.
			if (hasSl) UpsertSingle(acc, p, exit, "SL", slPrice);
			if (hasTp) UpsertSingle(acc, p, exit, "TP", tpPrice);
		}

		private static void UpsertSingle(Account acc, Position p, OrderAction exit, string kind, double price)
		{
			Order o = ExitOf(acc, p.Instrument, kind);
			// Only a standalone exit-side order is modified in place. An order with an OCO id, or
			// one on the wrong side, is cancelled and replaced.
			if (o != null && o.OrderAction == exit && string.IsNullOrEmpty(o.Oco))
			{
				ChangeExit(acc, o, kind, price, p.Quantity);
				return;
			}
			if (o != null) acc.Cancel(new[] { o });
			Order n = kind == "SL"
				? Track(acc.CreateOrder(p.Instrument, exit, OrderType.StopMarket, OrderEntry.Manual, TimeInForce.Gtc, p.Quantity, 0, price, "", NAME_SL, Globals.MaxDate, null), "SL")
				: Track(acc.CreateOrder(p.Instrument, exit, OrderType.Limit, OrderEntry.Manual, TimeInForce.Gtc, p.Quantity, price, 0, "", NAME_TP, Globals.MaxDate, null), "TP");
			if (n != null) acc.Submit(new[] { n });
		}

		private static void ChangeExit(Account acc, Order o, string kind, double price, int qty)
		{
			bool changed = false;
			// Change is sent only when the price or quantity differs. Quantity is altered only
			// while nothing has filled.
			if (kind == "SL" && o.StopPrice != price) { o.StopPriceChanged = price; changed = true; }
			if (kind == "TP" && o.LimitPrice != price) { o.LimitPriceChanged = price; changed = true; }
			if (o.Quantity != qty && o.Filled == 0) { o.QuantityChanged = qty; changed = true; }
			if (changed) acc.Change(new[] { o });
		}

		// Aliniaza cantitatea ordinelor SL/TP la pozitia curenta; daca pozitia s-a inchis,
		// ordinele ramase se anuleaza
		internal static void SyncExits(Account acc, Instrument instrument)
		{
			try
			{
				Order[] exits = OrdersOf(acc).Where(o => !IsFinal(o.OrderState) && IsExit(o) && o.Instrument.FullName == instrument.FullName).ToArray();
				if (exits.Length == 0) return;
				Position p = PositionFor(acc, instrument);
				if (p == null || p.Quantity == 0 || p.MarketPosition == MarketPosition.Flat) { acc.Cancel(exits); return; }
				// Partly filled exits keep their quantity. With a position of 2, an unfilled stop
				// for 3 is resized to 2.
				Order[] resized = exits.Where(o => o.Quantity != p.Quantity && o.Filled == 0).ToArray();
				foreach (Order o in resized) o.QuantityChanged = p.Quantity;
				if (resized.Length > 0) acc.Change(resized);
			}
			catch (Exception ex) { CopyLog.Err("SyncExits: " + ex.Message); }
		}

		// comparare dupa referinta, independenta de Equals/GetHashCode ale ordinului
		private sealed class RefEq : IEqualityComparer<Order>
		{
			public bool Equals(Order a, Order b) { return ReferenceEquals(a, b); }
			/// <summary>
			/// Gives the identity hash even if Order overrides GetHashCode, matching the reference
			/// equality above.
			/// </summary>
			public int GetHashCode(Order o) { return RuntimeHelpers.GetHashCode(o); }
		}
	}
}
