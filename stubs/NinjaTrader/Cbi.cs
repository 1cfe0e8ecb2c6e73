// Stand-in for the NinjaTrader 8 platform: NinjaTrader.Cbi as plain simulated accounts, with the
// types and members that src/ uses. Not the platform's code: a small simulation written from how
// src/ calls it.
//
// The host (a test, the example) creates accounts by name (connected, in Account.All), sets each
// instrument's last price with SetLastPrice and can set an account's Connection.Status. Submit,
// Cancel and Change only queue the work: the order and position events are raised in order on the
// stand-in's one event thread, never inside the caller's call. A market order fills at the last
// price; a stop or limit order stays Working until a later SetLastPrice crosses it, then fills.
// An order of an OCO group that fills or is cancelled cancels the others of its group. P&L
// counts one point as one dollar per contract.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace NinjaTrader.Cbi
{
    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
    public enum OrderState { Initialized, Submitted, Accepted, Working, PartFilled, Filled, Cancelled, Rejected }
    public enum OrderType { Market, Limit, StopMarket, StopLimit }
    public enum OrderEntry { Manual }
    public enum TimeInForce { Day, Gtc }
    public enum MarketPosition { Flat, Long, Short }
    public enum ConnectionStatus { Connected, Disconnected }
    public enum InstrumentType { Future, Stock }
    public enum AccountItem { CashValue, NetLiquidation, RealizedProfitLoss, UnrealizedProfitLoss }
    public enum Currency { UsDollar }
    public enum ErrorCode { NoError, OrderRejected }

    // The stand-in's event thread: every state change and event runs here, one at a time.
    internal static class EventThread
    {
        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        static EventThread()
        {
            new Thread(() => { foreach (Action a in queue.GetConsumingEnumerable()) try { a(); } catch { } })
            { IsBackground = true, Name = "NinjaTrader stand-in events" }.Start();
        }

        internal static void Post(Action a) { queue.Add(a); }
    }

    public sealed class Connection
    {
        public ConnectionStatus Status { get; set; }
    }

    public sealed class Account
    {
        public static readonly List<Account> All = new List<Account>();

        private readonly double startCash;
        private double realized;

        public Account(string name, double cash = 100000)
        {
            Name = name;
            startCash = cash;
            Connection = new Connection { Status = ConnectionStatus.Connected };
            Positions = new List<Position>();
            Orders = new List<Order>();
            lock (All) All.Add(this);
        }

        public string Name { get; private set; }
        public Connection Connection { get; private set; }
        public List<Position> Positions { get; private set; }
        public List<Order> Orders { get; private set; }

        public event EventHandler<PositionEventArgs> PositionUpdate;
        public event EventHandler<OrderEventArgs> OrderUpdate;

        public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, OrderEntry orderEntry,
            TimeInForce timeInForce, int quantity, double limitPrice, double stopPrice, string oco, string name,
            DateTime gtd, object customOrder)
        {
            // The order entry, time in force, good-till date and custom order arguments are
            // dropped in this stub, so the order keeps none of them and a Day order never expires;
            // NinjaTrader keeps the time in force and good-till date on the order.
            return new Order(instrument, action, orderType, quantity, limitPrice, stopPrice, oco, name);
        }

        public void Submit(IEnumerable<Order> orders)
        {
            foreach (Order o in orders.Where(x => x != null).ToList())
            {
                lock (Orders) if (!Orders.Contains(o)) Orders.Add(o);
                EventThread.Post(() => Process(o));
            }
        }

        public void Cancel(IEnumerable<Order> orders)
        {
            // A cancel here goes straight from the order's current state to Cancelled on the event
            // thread; NinjaTrader first reports CancelPending and CancelSubmitted, states that
            // this stub's OrderState does not have.
            foreach (Order o in orders.Where(x => x != null).ToList())
                EventThread.Post(() => { if (!o.IsFinal) { Raise(o, OrderState.Cancelled, null); CancelOco(o); } });
        }

        public void Change(IEnumerable<Order> orders)
        {
            foreach (Order o in orders.Where(x => x != null).ToList())
                EventThread.Post(() =>
                {
                    if (o.IsFinal) return;
                    if (o.StopPriceChanged > 0) o.StopPrice = o.StopPriceChanged;
                    if (o.LimitPriceChanged > 0) o.LimitPrice = o.LimitPriceChanged;
                    if (o.QuantityChanged > 0) o.Quantity = o.QuantityChanged;
                    // A change is reported by raising the order's current state again, with the
                    // new prices on the event args; NinjaTrader passes through ChangePending and
                    // ChangeSubmitted before the order is back in Working or Accepted.
                    Raise(o, o.OrderState, null);
                });
        }

        public double Get(AccountItem item, Currency currency)
        {
            double unrealized = 0;
            lock (Positions)
                foreach (Position p in Positions)
                    unrealized += (p.Instrument.LastPrice - p.AveragePrice) * p.Signed;
            switch (item)
            {
                case AccountItem.RealizedProfitLoss: return realized;
                case AccountItem.UnrealizedProfitLoss: return unrealized;
                case AccountItem.CashValue: return startCash + realized;
                default: return startCash + realized + unrealized;
            }
        }

        // ---- simulation, on the event thread ----

        private void Process(Order o)
        {
            if (o.OrderState != OrderState.Initialized) return;
            if (Connection.Status != ConnectionStatus.Connected)
            {
                Raise(o, OrderState.Rejected, "account " + Name + " is not connected");
                return;
            }
            Raise(o, OrderState.Submitted, null);
            Raise(o, OrderState.Accepted, null);
            Raise(o, OrderState.Working, null);
            if (o.OrderType == OrderType.Market) Fill(o, o.Instrument.LastPrice);
        }

        // Working stop and limit orders that the new last price crosses fill.
        internal static void CheckTriggers(Instrument instrument)
        {
            List<Account> accounts;
            lock (All) accounts = All.ToList();
            double price = instrument.LastPrice;
            foreach (Account a in accounts)
            {
                Order[] working;
                lock (a.Orders) working = a.Orders.Where(o => o.OrderState == OrderState.Working && o.Instrument == instrument).ToArray();
                foreach (Order o in working)
                {
                    if (o.IsFinal) continue;   // an OCO partner filled just before
                    bool buy = o.IsBuy;
                    // This stub handles a stop-limit order as a stop-market: once the stop is
                    // crossed it fills at the last price and its limit price is never used,
                    // whereas on the platform a triggered stop-limit works as a limit order at its
                    // limit price.
                    if ((o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit) && (buy ? price >= o.StopPrice : price <= o.StopPrice))
                        a.Fill(o, price);
                    else if (o.OrderType == OrderType.Limit && (buy ? price <= o.LimitPrice : price >= o.LimitPrice))
                        a.Fill(o, o.LimitPrice);
                }
            }
        }

        private void Fill(Order o, double price)
        {
            // The whole remaining quantity fills in one step, so this stub never raises
            // PartFilled, which NinjaTrader can report when a fill covers only part of the order.
            int qty = o.Quantity - o.Filled;
            o.Filled = o.Quantity;
            Raise(o, OrderState.Filled, null);
            CancelOco(o);
            Position p = ApplyFill(o.Instrument, o.IsBuy ? qty : -qty, price);
            Fire(PositionUpdate, new PositionEventArgs(p));
        }

        private void CancelOco(Order o)
        {
            if (string.IsNullOrEmpty(o.Oco)) return;
            Order[] partners;
            lock (Orders) partners = Orders.Where(x => x != o && x.Oco == o.Oco && !x.IsFinal).ToArray();
            foreach (Order x in partners) Raise(x, OrderState.Cancelled, null);
        }

        private Position ApplyFill(Instrument instrument, int delta, double price)
        {
            lock (Positions)
            {
                Position p = Positions.FirstOrDefault(x => x.Instrument == instrument);
                if (p == null) { p = new Position(instrument); Positions.Add(p); }
                int cur = p.Signed, next = cur + delta;
                double avg = p.AveragePrice;
                if (cur != 0 && Math.Sign(delta) != Math.Sign(cur))
                    realized += Math.Min(Math.Abs(delta), Math.Abs(cur)) * (price - avg) * Math.Sign(cur);
                if (next == 0) avg = 0;
                else if (cur == 0 || Math.Sign(next) != Math.Sign(cur)) avg = price;
                else if (Math.Abs(next) > Math.Abs(cur)) avg = (avg * Math.Abs(cur) + price * Math.Abs(delta)) / Math.Abs(next);
                p.Set(next, avg);
                if (next == 0) Positions.Remove(p);
                return p;
            }
        }

        private void Raise(Order o, OrderState state, string comment)
        {
            o.OrderState = state;
            Fire(OrderUpdate, new OrderEventArgs(o, state, comment, state == OrderState.Rejected ? ErrorCode.OrderRejected : ErrorCode.NoError));
        }

        // Each handler in turn; one that throws doesn't keep the event from the others.
        private void Fire<T>(EventHandler<T> handlers, T args)
        {
            if (handlers != null) foreach (EventHandler<T> d in handlers.GetInvocationList()) try { d(this, args); } catch { }
        }
    }

    public sealed class Order
    {
        internal Order(Instrument instrument, OrderAction action, OrderType type, int quantity,
            double limitPrice, double stopPrice, string oco, string name)
        {
            Instrument = instrument; OrderAction = action; OrderType = type; Quantity = quantity;
            LimitPrice = limitPrice; StopPrice = stopPrice; Oco = oco ?? ""; Name = name ?? "";
            LimitPriceChanged = limitPrice; StopPriceChanged = stopPrice; QuantityChanged = quantity;
            OrderState = OrderState.Initialized;
        }

        public string Name { get; private set; }
        public Instrument Instrument { get; private set; }
        public OrderAction OrderAction { get; private set; }
        public OrderType OrderType { get; private set; }
        public string Oco { get; private set; }
        public OrderState OrderState { get; internal set; }
        public int Quantity { get; internal set; }
        public int Filled { get; internal set; }
        public double StopPrice { get; internal set; }
        public double LimitPrice { get; internal set; }
        public double StopPriceChanged { get; set; }
        public double LimitPriceChanged { get; set; }
        public int QuantityChanged { get; set; }

        internal bool IsBuy { get { return OrderAction == OrderAction.Buy || OrderAction == OrderAction.BuyToCover; } }
        internal bool IsFinal { get { return OrderState == OrderState.Filled || OrderState == OrderState.Cancelled || OrderState == OrderState.Rejected; } }
    }

    public sealed class OrderEventArgs : EventArgs
    {
        internal OrderEventArgs(Order order, OrderState state, string comment, ErrorCode error)
        {
            Order = order; OrderState = state; Comment = comment; Error = error;
            StopPrice = order.StopPrice; LimitPrice = order.LimitPrice;
        }

        public Order Order { get; private set; }
        public OrderState OrderState { get; private set; }
        public string Comment { get; private set; }
        public ErrorCode Error { get; private set; }
        public double StopPrice { get; private set; }
        public double LimitPrice { get; private set; }
    }

    public sealed class Position
    {
        internal Position(Instrument instrument) { Instrument = instrument; }

        public Instrument Instrument { get; private set; }
        public int Quantity { get; private set; }
        public MarketPosition MarketPosition { get; private set; }
        public double AveragePrice { get; private set; }

        internal int Signed { get { return MarketPosition == MarketPosition.Short ? -Quantity : Quantity; } }

        internal void Set(int signed, double avg)
        {
            Quantity = Math.Abs(signed);
            MarketPosition = signed > 0 ? MarketPosition.Long : signed < 0 ? MarketPosition.Short : MarketPosition.Flat;
            AveragePrice = avg;
        }
    }

    public sealed class PositionEventArgs : EventArgs
    {
        internal PositionEventArgs(Position position) { Position = position; }
        public Position Position { get; private set; }
    }

    public sealed class MasterInstrument
    {
        internal MasterInstrument(string name, InstrumentType type) { Name = name; InstrumentType = type; }

        public string Name { get; private set; }
        public InstrumentType InstrumentType { get; private set; }

        public double RoundToTickSize(double price)
        {
            // Tick size is fixed by instrument type in this stub, 0.25 for futures and 0.01 for
            // everything else, so on a future 4500.13 gives 4500.13 / 0.25 = 18000.52, rounded to
            // 18001, which is 4500.25; NinjaTrader rounds to the master instrument's own TickSize.
            double tick = InstrumentType == InstrumentType.Future ? 0.25 : 0.01;
            return Math.Round(Math.Round(price / tick) * tick, 10);
        }
    }

    public sealed class Instrument
    {
        private static readonly Dictionary<string, Instrument> byName = new Dictionary<string, Instrument>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, MasterInstrument> masters = new Dictionary<string, MasterInstrument>(StringComparer.OrdinalIgnoreCase);
        private static readonly Regex Future = new Regex(@"^(\S+) (\d\d)-(\d\d)$");
        private double last;

        private Instrument(string fullName, MasterInstrument master, DateTime expiry)
        {
            FullName = fullName; MasterInstrument = master; Expiry = expiry;
        }

        public string FullName { get; private set; }
        public MasterInstrument MasterInstrument { get; private set; }
        public DateTime Expiry { get; private set; }
        public double LastPrice { get { return last; } }

        // The market moves: applied on the event thread, after what was queued before it.
        public void SetLastPrice(double price)
        {
            EventThread.Post(() => { last = price; Account.CheckTriggers(this); });
        }

        // One object per name; "ROOT MM-YY" is a future of master ROOT expiring that month, any
        // other name an instrument of its own master. The flag makes no difference here.
        public static Instrument GetInstrument(string name, bool exact)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string full = name.Trim().ToUpperInvariant();
            lock (byName)
            {
                Instrument i;
                if (byName.TryGetValue(full, out i)) return i;
                Match m = Future.Match(full);
                string root = m.Success ? m.Groups[1].Value : full;
                MasterInstrument mi;
                if (!masters.TryGetValue(root, out mi))
                    masters[root] = mi = new MasterInstrument(root, m.Success ? InstrumentType.Future : InstrumentType.Stock);
                DateTime expiry = m.Success
                    ? new DateTime(2000 + int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), Math.Max(1, Math.Min(12, int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))), 1)
                    : DateTime.MinValue;
                return byName[full] = new Instrument(full, mi, expiry);
            }
        }
    }
}
