using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Local account-to-account copier engine.
    /// </summary>
    internal sealed class CopyLocal
    {
/// <summary>
/// Window in which a burst of source position and order events collapses into one reconcile: each
/// event restarts the 30 ms one-shot timer, so ten events 5 ms apart give one pass about 30 ms
/// after the last.
/// </summary>
private const int COALESCE_MS = 30;
/// <summary>
/// Delay of the second source snapshot, taken after the first coalesced pass, so that SL/TP and
/// flip updates arriving later are still seen.
/// </summary>
private const int SETTLE_MS = 450;
private const int WATCHDOG_MS = 4000;
/// <summary>
/// An inflight entry older than 6 s is taken as lost: the watchdog cancels our matching working
/// market orders and drops the entry so Reconcile can resend.
/// </summary>
private const long INFLIGHT_STALE_MS = 6000;
/// <summary>
/// Circuit breaker: at 15 increase/reverse submits within the last 10 s the target is paused
/// automatically. Rejects on one symbol: 3 in a row give a 60 s cooldown on that symbol, 8 in a row
/// pause the whole target.
/// </summary>
private const int CB_MAX_ORDERS = 15, REJECT_COOLDOWN_AFTER = 3, REJECT_PAUSE_AFTER = 8; private const long CB_WINDOW_MS = 10000, REJECT_COOLDOWN_MS = 60000;
private LocalCopySettings cfg;
private readonly object gate = new object();
private NinjaTrader.Cbi.Account source;
private readonly List<Target> targets = new List<Target>();
/// <summary>
/// Source positions per upper-case master symbol, merged across contracts. Between the source's
/// order event and its position update this can hold an estimate built from the intent.
/// </summary>
private Dictionary<string,WirePosition> leaderPos = new Dictionary<string,WirePosition>();
/// <summary>
/// Last source quantity seen per symbol. OnLeaderSymbol acts only when the current quantity differs
/// from this value, so repeated snapshots with the same quantity send no orders.
/// </summary>
private readonly Dictionary<string,int> lastLeaderQty = new Dictionary<string,int>();
private readonly Dictionary<string,string> lastLeaderBrackets = new Dictionary<string,string>();
/// <summary>
/// Symbols the source already held when copying began without alignOnEnable. They stay uncopied
/// until the source goes flat on them.
/// </summary>
private HashSet<string> ignored = new HashSet<string>();
/// <summary>
/// Symbols the copier follows. Only these are reconciled by the watchdog and settle passes, and the
/// watchdog removes one once nothing remains on it anywhere.
/// </summary>
private readonly HashSet<string> managed = new HashSet<string>();

// Source intentions (its market orders), BEFORE the source position update.
// HashSet with REFERENCE equality on the order objects.
private sealed class RefEq : IEqualityComparer<Order>
{
    public bool Equals(Order a, Order b) { return ReferenceEquals(a, b); }
    public int GetHashCode(Order o) { return RuntimeHelpers.GetHashCode(o); }
}
/// <summary>
/// Orders are matched by reference, not by the Order type's own equality. The same Order object
/// comes back on every state change, and this set stops one order from being counted as an intent
/// twice.
/// </summary>
private readonly HashSet<Order> intentSeen = new HashSet<Order>(new RefEq());
private sealed class Intent {
    public Order order;
    /// <summary>
    /// Signed source quantity expected once this order fills. Example: source long 2, buy 3 gives
    /// 5.
    /// </summary>
    public int expectedQty; // source position expected AFTER the order
    public long at;
}
private readonly Dictionary<string,Intent> intents = new Dictionary<string,Intent>();
/// <summary>
/// Wall-clock milliseconds since the Unix epoch. Every time in this engine uses this one clock, so
/// age differences stay comparable.
/// </summary>
internal static long NowMs() { return (long)(DateTime.UtcNow - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds; }
/// <summary>
/// An intent not matched by the source's reported position within 2.5 s is dropped, and the real
/// position takes over again.
/// </summary>
private const long INTENT_TIMEOUT_MS = 2500;
private const long EXIT_GRACE_MS = 1500; // grace (1.5s) for the brackets of a close order
private readonly Dictionary<string,long> sourceExitFillAt = new Dictionary<string,long>();

/// <summary>
/// Only one engine instance may own the process-wide guard. An instance that loses ownership
/// retires itself on its next event, so two copies do not both send orders after a reload.
/// </summary>
private readonly InstanceGuard guard = new InstanceGuard("CopyTradingNT.LocalOwner");
private int retired;
private bool initialized;
private Timer coalesce;
private Timer settle;
private Timer watchdog;
private int watchdogBusy;
private bool running;
private string detail;
private volatile bool emitPending;
private bool sourceOffline; // the source is disconnected
private bool Owns() { return guard.Owns(); }
private void Retire()
{
    // Runs once. Events from several threads can all see a lost guard at the same time.
    if (Interlocked.Exchange(ref retired, 1) == 1) return;
    CopyLog.Err("[local] instanta veche (de dinainte de F5) a fost inlocuita de una noua -> ma opresc singura");
    try { Stop(); } catch { }
}

public event Action StatusChanged;
/// <summary>
/// A handler's exception is swallowed so that the UI cannot break the engine thread that raised the
/// event.
/// </summary>
private void Emit() { var a = StatusChanged; if (a != null) { try { a(); } catch { } } }
/// <summary>
/// Only sets a flag, so it can be called while holding the gate. FlushEmit raises the event later,
/// outside the lock.
/// </summary>
internal void RequestEmit() { emitPending = true; }
private void FlushEmit() { if (emitPending) { emitPending = false; Emit(); } }

// copier state for the UI. Paused per target is the manual switch OR the automatic reason.
public Dictionary<string, object> Status()
{
    lock (gate)
    {
        var p = new Dictionary<string, object>();
        // A target shows as paused for either reason. The automatic reason text wins over the
        // generic switch label.
        foreach (var t in targets) if (t.paused != null || t.pausedManual)
                p[t.cfg.accountId] = t.paused ?? "pauza (switch)";
        return new Dictionary<string, object>
        { { "t", "localStatus" }, { "running", running },
          { "leader", source != null ? source.Name : cfg != null ? cfg.leaderAccountId : "" },
          { "targets", targets.Count }, { "paused", p }, { "detail", detail },
          { "managed", managed.ToList() }, { "ignored", ignored.ToList() } };
    }
}

// ----------------------------------------------- start / stop
public bool Start(LocalCopySettings settings, string excludedAccount)
{
    // Stop first, so that a restart never leaves the old handlers, timers or targets attached.
    Stop();
    lock (gate)
    {
        cfg = settings;
        source = CopyTrade.FindAccount(cfg.leaderAccountId);
        if (source == null) { detail = "contul sursa '" + cfg.leaderAccountId + "' nu exista / nu e conectat"; CopyLog.Err("[local] " + detail); return false; }
        var seen = new HashSet<string>();
        foreach (var lt in cfg.targets)
        {
            if (string.IsNullOrEmpty(lt.accountId)) continue;
            // A target equal to the source would copy onto itself, so it is skipped.
            if (lt.accountId == cfg.leaderAccountId) { CopyLog.Err("[local] tinta '" + lt.accountId + "' = sursa, ignorata"); continue; }
            // if the same account is the target of an active Hub client (two engines on the
            // same account = conflict), leave it under Hub and exclude it from the local copier
            if (!string.IsNullOrEmpty(excludedAccount) && lt.accountId == excludedAccount)
            { CopyLog.Err("[local] tinta '" + lt.accountId + "' e deja client pe hub (doua motoare pe acelasi cont = conflict), ignorata"); continue; }
            // Each account is a target at most once; later duplicates are skipped.
            if (!seen.Add(lt.accountId)) { CopyLog.Err("[local] tinta '" + lt.accountId + "' duplicata, ignorata"); continue; }
            var acc = CopyTrade.FindAccount(lt.accountId);
            if (acc == null) { CopyLog.Err("[local] tinta '" + lt.accountId + "' nu exista"); continue; }
            // disconnected accounts still get a Target: copying to them starts when they connect
            if (!CopyTrade.IsConnected(acc))
                CopyLog.Write("[local] tinta '" + lt.accountId + "' e deconectata acum; copierea pe ea porneste cand se conecteaza");
            targets.Add(new Target(this, lt, acc));
        }
        // Start fails, with detail set for the UI, when no usable target remains.
        if (targets.Count == 0) { detail = "nicio tinta valida"; CopyLog.Err("[local] " + detail); return false; }
        running = true; detail = null;
        // Claimed before the handlers are attached, so this instance already owns the guard when
        // its first event arrives.
        guard.Claim();
        // Clears all source bookkeeping. The next ApplyLeaderState then runs the first-snapshot
        // branch, which decides managed versus ignored.
        ResetBaseline();
        // SeedLocal inside Subscribe records each target's position before the first reconcile
        // compares against it.
        foreach (var t in targets) t.Subscribe();
        // initial baseline (the source could already have open positions: align
        // right away, do not wait for an update)
        if (SourceOnline()) ApplyLeaderState(ReadLeader());
        source.PositionUpdate += OnSourceUpdate;
        source.OrderUpdate += OnSourceOrderUpdate;
        watchdog = new Timer(delegate { Watchdog(); }, null, WATCHDOG_MS, WATCHDOG_MS);
        CopyLog.Ok("[local] pornit: " + source.Name + " -> " + string.Join(", ", targets.Select(t => t.cfg.accountId)));
    }
    // Plans queued under the lock run only after the lock is released.
    FlushPlans();
    Emit();
    return true;
}

public void Stop()
{
    lock (gate)
    {
        if (running) CopyLog.Write("[local] oprit");
        running = false;
        // Releasing the guard makes any still-subscribed instance with the same key see that it
        // does not own it.
        guard.Release();
        // Unhooking can throw when the account is gone, and Stop must still finish its cleanup.
        try { if (source != null) { source.PositionUpdate -= OnSourceUpdate; source.OrderUpdate -= OnSourceOrderUpdate; } } catch { }
        foreach (var t in targets) t.Unsubscribe();
        targets.Clear();
        // Timer callbacks already running can still fire after Dispose. Each callback checks
        // running and source under the gate and returns.
        try { if (coalesce != null) coalesce.Dispose(); } catch { }
        coalesce = null;
        try { if (settle != null) settle.Dispose(); } catch { }
        settle = null;
        try { if (watchdog != null) watchdog.Dispose(); } catch { }
        watchdog = null;
        source = null;
    }
    Emit();
}

// All target accounts closed to flat
public void Flatten()
{
    FlattenTargets();
}

// Close only one selected target account, never the source account
public bool FlattenTarget(string accountId)
{
    var found = false;
    lock (gate)
    {
        foreach (var t in targets)
            if (string.Equals(t.account.Name, accountId, StringComparison.OrdinalIgnoreCase))
            { t.PlanCloseAll("inchidere manuala", true); found = true; }
    }
    if (!found) return false;
    FlushPlans();
    Emit();
    return true;
}

// Manual copier toggle for a selected target account.
public bool SetTargetPaused(string accountId, bool paused)
{
    var found = false;
    lock (gate)
    {
        foreach (var t in targets)
            if (string.Equals(t.account.Name, accountId, StringComparison.OrdinalIgnoreCase))
            { t.SetPaused(paused); found = true; }
    }
    if (found)
    {
        CopyLog.Write("[local] " + accountId + ": copierea "
            + (paused ? "PUSA PE PAUZA (nu mai pleaca ordine pe el)" : "RELUATA (de la pozitia lui de acum)"));
        Emit();
    }
    return found;
}

// manual +-1 of a symbol on one account: step from its current position
public bool AdjustTarget(string accountId, string fSym, int step)
{
    var found = false;
    lock (gate)
    {
        // Manual steps are refused while the copier is stopped.
        if (!running) return false;
        foreach (var t in targets)
            if (string.Equals(t.account.Name, accountId, StringComparison.OrdinalIgnoreCase))
            {
                var ls = t.cfg.LeaderSymbolFor(fSym);
                WirePosition lp; leaderPos.TryGetValue(ls, out lp);
                int lq = lp != null ? lp.qty : 0;
                // A manual step is allowed only while the source holds a position on the symbol.
                // Once the source is flat, the expected quantity is forced to 0 and the step would
                // be undone.
                if (lq == 0) { CopyLog.Err("[local] " + accountId + " " + fSym + ": sursa e plata pe simbol; +1/-1 merg doar cat sursa e in pozitie"); return false; }
                string why;
                // The scaled source direction sets the side when the target itself is flat.
                if (!t.Adjust(fSym, step, Math.Sign(t.cfg.Scale(lq)), out why)) { CopyLog.Err("[local] " + accountId + " " + fSym + ": " + why); return false; }
                // Marking the symbol managed lets the watchdog and settle passes keep the new
                // offset.
                managed.Add(ls);
                CopyLog.Write("[local] " + accountId + " " + fSym + ": " + (step > 0 ? "+1" : "-1") + " manual (decalaj fata de sursa pana sursa trece prin 0)");
                t.Reconcile(ls, lp);
                found = true;
            }
    }
    if (found) { FlushPlans(); Emit(); }
    return found;
}

// Close all target accounts. The source account is never a member.
public List<string> FlattenTargets()
{
    var done = new List<string>();
    lock (gate)
    {
        foreach (var t in targets) { t.PlanCloseAll("inchidere manuala", true); done.Add(t.cfg.accountId); }
    }
    FlushPlans();
    Emit();
    return done;
}

// ------------------------------------------------- source state
private void ResetBaseline() {
    // Replaced with new objects rather than cleared. LeaderPos and Ignored hand out these
    // references, and old readers keep the old sets.
    leaderPos = new Dictionary<string,WirePosition>();
    lastLeaderQty.Clear();
    lastLeaderBrackets.Clear();
    ignored = new HashSet<string>();
    managed.Clear();
    intents.Clear(); intentSeen.Clear(); sourceExitFillAt.Clear();
    initialized = false;
}

/// <summary>
/// Only schedules work. The snapshot is read later, on the coalesce timer, away from the platform's
/// event thread.
/// </summary>
private void OnSourceUpdate(object sender, PositionEventArgs e) { if (!Owns()) { Retire(); return; } Schedule(); }
private void OnSourceOrderUpdate(object sender, OrderEventArgs e)
{
    if (!Owns()) { Retire(); return; }
    try { OnSourceOrderEvent(e); } catch (Exception ex) { CopyLog.Err("[local] ordin sursa: " + ex.Message); }
    Schedule();
}

// SL/TP/stop orders of the source (not market entry/close)
private static bool IsExitName(Order o)
{
    var n = o.Name ?? "";
    return n == "TV SL" || n == "TV TP"
        || n.StartsWith("Stop", StringComparison.OrdinalIgnoreCase)
        || n.StartsWith("Profit", StringComparison.OrdinalIgnoreCase)
        || o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit;
}

// grace period: a source exit filled (or is partly filled and still working), its SL/TP
// brackets may not be settled yet -> when reconciling, wait. 0 = no grace.
internal long ExitGraceRemaining(string leaderSym)
{
    if (leaderSym == null) return 0;
    // While a source exit is partly filled and still working, the full grace is returned on every
    // call, so the wait lasts until that order is final.
    if (SourceExitInProgress(leaderSym)) return EXIT_GRACE_MS;
    long at;
    if (!sourceExitFillAt.TryGetValue(leaderSym, out at)) return 0;
    // Example: fill at 1000, now 1800 gives 1000 + 1500 − 1800 = 700 ms still to wait.
    long rem = at + EXIT_GRACE_MS - NowMs();
    return rem > 0 ? rem : 0;
}

// the source has a partly filled, still working exit order on the symbol
private bool SourceExitInProgress(string leaderSym)
{
    try
    {
        if (source == null) return false;
        foreach (var o in CopyTrade.OrdersOf(source))
        {
            if (CopyTrade.IsFinal(o.OrderState)) continue;
            if (o.Filled <= 0) continue;
            if (!IsExitName(o)) continue;
            if (o.Instrument == null) continue;
            // Compared with the upper-cased master name, the same key used in leaderPos.
            if (o.Instrument.MasterInstrument.Name.ToUpperInvariant() == leaderSym) return true;
        }
    }
    catch { }
    return false;
}
internal bool ExitFilledWithin(string leaderSym, long ms)
{
    long at;
    return leaderSym != null && sourceExitFillAt.TryGetValue(leaderSym, out at) && NowMs() - at < ms;
}

/// <summary>
/// An intent counts as active for 2.5 s from its creation, not from the last event for that order.
/// </summary>
private bool IntentActive(Intent it) { return (NowMs() - it.at) < INTENT_TIMEOUT_MS; }

private void OnSourceOrderEvent(OrderEventArgs e)
{
    var o = e.Order;
    if (o == null || o.Instrument == null) return;
    var sym = o.Instrument.MasterInstrument.Name.ToUpperInvariant();
    lock (gate)
    {
        // Before the first snapshot there is no baseline to measure intents against, so order
        // events are ignored.
        if (!running || source == null || !initialized) return;

        if (o.OrderType != OrderType.Market)
        {
            // SL/TP/stop fill of the source (not market entry/close)
            if (!IsExitName(o) || ignored.Contains(sym)) return;
            // The time is recorded on partial fills too, which starts the grace before the
            // source's position settles.
            if (e.OrderState == OrderState.PartFilled || e.OrderState == OrderState.Filled)
                sourceExitFillAt[sym] = NowMs();
            // safety net: a filled SL/TP that was not one of the source's intents and covers
            // the whole source position -> the source is flat on the symbol
            if (e.OrderState == OrderState.Filled && !intentSeen.Contains(o) && o.Filled > 0)
            {
                WirePosition wp; ReadLeader().TryGetValue(sym, out wp);
                int cur = wp != null ? wp.qty : 0;
                // The fill is compared with the source position last seen here: the platform's
                // current one may already have the fill taken off.
                WirePosition kp; leaderPos.TryGetValue(sym, out kp);
                // Source flat, or this fill covers the whole source position: treat the source as
                // flat now, without waiting for its position update.
                if (cur == 0 || o.Filled >= Math.Abs(kp != null ? kp.qty : cur))
                    ApplyIntentFlat(o, sym, "SL/TP umplut");
            }
            return;
        }

        // Without copy-on-intent, market orders are followed only through the position snapshots.
        if (!cfg.copyOnIntent) return; // without copy-on-intent: only through PositionUpdate

        if (e.OrderState == OrderState.Rejected || (e.OrderState == OrderState.Cancelled && o.Filled == 0))
        {
            Intent it;
            // Only an intent this engine recorded is withdrawn. A rejected order we never applied
            // changes nothing.
            if (!intentSeen.Contains(o) || !intents.TryGetValue(sym, out it)) return;
            intents.Remove(sym);
            CopyLog.Err("[local] ordinul sursei " + o.Name + " " + sym + " a fost " + (e.OrderState == OrderState.Rejected ? "RESPINS" : "anulat") + ": revin la pozitia reala a sursei (tintele se aliniaza inapoi)");
            if (SourceOnline())
                ApplyLeaderState(ReadLeader()); // the actual source position, not the old pending request
        }
        else if (e.OrderState == OrderState.Cancelled && o.Filled > 0)
        {
            // remainder cancelled after a partial fill: correct the expected quantity
            // by the part that was not executed
            Intent it;
            if (intentSeen.Contains(o) && intents.TryGetValue(sym, out it))
            {
                bool bPlus = (o.OrderAction == OrderAction.Buy || o.OrderAction == OrderAction.BuyToCover);
                // Example: buy 5 with 2 filled and the rest cancelled takes 3 off the expected
                // quantity, so a source going from 0 toward 5 now expects 2.
                it.expectedQty -= (bPlus ? 1 : -1) * (o.Quantity - o.Filled);
            }
        }
        else if (e.OrderState == OrderState.Accepted || e.OrderState == OrderState.Working || e.OrderState == OrderState.Submitted)
        {
            // Accepted, Working and Submitted all arrive for one order. The intentSeen check lets
            // only the first of them apply the intent. Intents are not created while the source is
            // offline.
            if (intentSeen.Contains(o) || sourceOffline || ignored.Contains(sym) || o.Quantity <= 0) return;
            ApplyIntent(o, sym, o.Quantity, "trimis");
            // the intent leaves the source flat on every symbol -> flatten all targets now:
            // close everything and cancel their working orders
            WirePosition lp; leaderPos.TryGetValue(sym, out lp);
            if (lp != null && lp.qty == 0)
            {
                bool allFlat = true;
                // Targets are flattened only when the source will be flat on every symbol, not
                // just on this one.
                foreach (var p in leaderPos.Values) if (p.qty != 0) { allFlat = false; break; }
                if (allFlat)
                {
                    CopyLog.Write("[local] sursa " + source.Name + " ramane plata (" + (string.IsNullOrEmpty(o.Name) ? "market" : o.Name) + "): FLATTEN pe tinte - inchid tot si anulez ordinele active");
                    // The cancelAll flag makes each close plan also cancel every working order on
                    // the target account; a paused target is left as it is.
                    foreach (var t in targets) if (t.paused == null && !t.pausedManual) t.PlanCloseAll("flatten sursa", true);
                }
            }
        }
    }
    FlushPlans();
    FlushEmit();
}

// the source went flat through a SL/TP fill
private void ApplyIntentFlat(Order o, string sym, string what)
{
    // Bounded clean-up: past 1000 entries, final orders are dropped so the set does not grow
    // without limit.
    if (intentSeen.Count > 1000) intentSeen.RemoveWhere(x => CopyTrade.IsFinal(x.OrderState));
    intentSeen.Add(o);
    // Expected quantity 0 makes the next snapshot keep the source flat until its position confirms
    // it or the intent times out.
    intents[sym] = new Intent { order = o, expectedQty = 0, at = NowMs() };
    // approximate, until the source's PositionUpdate arrives: the source is flat
    leaderPos[sym] = new WirePosition { symbol = sym, qty = 0, contract = o.Instrument.FullName };
    CopyLog.Write("[local] sursa " + source.Name + ": " + sym + " " + what + " (" + o.Name + ", " + o.Filled + ") -> plat; tintele inchid ce ramane dupa SL/TP-ul lor");
    OnLeaderSymbol(sym);
}

private void ApplyIntent(Order o, string sym, int qty, string what)
{
    bool plus = o.OrderAction == OrderAction.Buy || o.OrderAction == OrderAction.BuyToCover;
    bool minus = o.OrderAction == OrderAction.Sell || o.OrderAction == OrderAction.SellShort;
    // Only plain buy and sell actions with a positive quantity count as intents.
    if (!(plus || minus) || qty <= 0) return;
    if (intentSeen.Count > 1000) intentSeen.RemoveWhere(x => CopyTrade.IsFinal(x.OrderState));
    intentSeen.Add(o);
    // base from the last intent still active (several submits before a position
    // report), otherwise the source's position report
    Intent prev; int baseQty;
    // Several submits before one position report build on each other. Example: source 0, buy 1 and
    // then buy 2 give expected 1 and then 3, not 1 and then 2.
    if (intents.TryGetValue(sym, out prev) && IntentActive(prev)) baseQty = prev.expectedQty;
    else { WirePosition lp; ReadLeader().TryGetValue(sym, out lp); baseQty = lp != null ? lp.qty : 0; }
    int newQty = baseQty + (plus ? qty : -qty);
    intents[sym] = new Intent { order = o, expectedQty = newQty, at = NowMs() };

    // approximate new position for the source, until its position update arrives
    WirePosition cur; leaderPos.TryGetValue(sym, out cur);
    // SL/TP and average price are kept from the last known position, so the bracket signature does
    // not change falsely while the quantity is estimated.
    leaderPos[sym] = new WirePosition{ symbol = sym, qty = newQty, contract = o.Instrument.FullName,
        avgPrice = cur != null ? cur.avgPrice : 0, stopLoss = cur != null ? cur.stopLoss : null, takeProfit = cur != null ? cur.takeProfit : null };

    CopyLog.Write("[local] sursa " + source.Name + ": " + (minus ? "sell " : "buy ") + qty + " " + sym + " " + what + " (" + (string.IsNullOrEmpty(o.Name) ? "market" : o.Name) + ", " + baseQty + " -> " + newQty + ") -> tintele " + (newQty == 0 ? "inchid" : "copiaza") + " acum, inainte de pozitie");
    OnLeaderSymbol(sym);
}

// re-check all targets fully (after a source update)
private void ReconcileAll()
{
    // ToList copies managed because Reconcile runs code that can add to it.
    foreach (var t in targets) foreach (var sym in managed.ToList())
    {
        if (ignored.Contains(sym)) continue;
        WirePosition lp; leaderPos.TryGetValue(sym, out lp);
        t.Reconcile(sym, lp);
    }
}

// -------------------------------------------------- coalesce flush
private void Schedule()
{
    // A one-shot timer re-armed on every event, so it fires 30 ms after the last event of a burst.
    lock (gate) { if (!running) return; if (coalesce == null) coalesce = new Timer(delegate { OnCoalesced(); }, null, Timeout.Infinite, Timeout.Infinite); try { coalesce.Change(COALESCE_MS, Timeout.Infinite); } catch { } }
}

private void OnCoalesced()
{
    if (!Owns()) { Retire(); return; }
    try {
        lock (gate)
        {
            if (!running || source == null) return;
            if (SourceOnline()) ApplyLeaderState(ReadLeader());   // if offline: nothing is planned
            // Armed again on each coalesced pass, so the settle snapshot follows the most recent
            // burst.
            ArmSettle(); // a second snapshot after things settle
        }
    } catch (Exception ex) { CopyLog.Err("[local] reconcile sursa: " + ex.Message); }
    FlushPlans();
    FlushEmit();
}

// a second snapshot after things settle: SL/TP/flip updates of the source may arrive
// after the first burst coalesces; this catches a late flip/close
private void ArmSettle() { ArmSettleIn(SETTLE_MS); }
internal void ArmSettleIn(int ms)
{
    if (settle == null) settle = new Timer(delegate { OnSettle(); }, null, Timeout.Infinite, Timeout.Infinite);
    // At least 10 ms, so a zero or negative hold still fires a little later instead of at once.
    try { settle.Change(Math.Max(10, ms), Timeout.Infinite); } catch { }
}
private void OnSettle()
{
    if (!Owns()) { Retire(); return; }
    try {
        lock (gate)
        {
            if (!running || source == null) return;
            if (SourceOnline()) { ApplyLeaderState(ReadLeader()); ReconcileAll(); }
        }
    } catch (Exception ex) { CopyLog.Err("[local] settle sursa: " + ex.Message); }
    FlushPlans();
    FlushEmit();
}

// Connection DOWN => sourceOffline = true: no planning, nothing is closed until it is back.
private bool SourceOnline()
{
    // Logs and flags only when the state changes, so a long disconnection produces one message,
    // not one per poll.
    bool online = CopyTrade.IsConnected(source);
    if (!online && !sourceOffline)
    { sourceOffline = true; CopyLog.Err("[local] sursa " + source.Name + " e DECONECTATA: inghet copierea (nu inchid nimic) pana revine"); RequestEmit(); }
    else if (online && sourceOffline)
    { sourceOffline = false; CopyLog.Ok("[local] sursa " + source.Name + " a revenit; re-sincronizez"); RequestEmit(); }
    return online;
}

// ------------------------------------------------ source state
private Dictionary<string,WirePosition> ReadLeader()
{
    var map = new Dictionary<string,WirePosition>();
    foreach (var w in CopyTrade.ReadPositions(source))
    {
        if (string.IsNullOrEmpty(w.symbol)) continue;
        // Symbols are upper-cased so that they match the keys used everywhere else.
        w.symbol = w.symbol.ToUpperInvariant();
        WirePosition e;   // several contracts of the same symbol: merge into one
        // Quantities of several contracts add up. The first SL and TP found are kept, and later
        // contracts fill only values still missing.
        if (map.TryGetValue(w.symbol, out e)) { e.qty += w.qty; if (!e.stopLoss.HasValue) e.stopLoss = w.stopLoss; if (!e.takeProfit.HasValue) e.takeProfit = w.takeProfit; }
        else map[w.symbol] = w;
    }
    return map;
}

// incoming = actual source positions, aggregated per symbol.
private void ApplyLeaderState(Dictionary<string,WirePosition> incoming)
{
    // First snapshot after Start: symbols already open are adopted when alignOnEnable is set or
    // any target already holds that symbol. Otherwise they are ignored until the source goes flat
    // on them.
    if (!initialized)
    {
        ignored = new HashSet<string>();
        foreach (var kv in incoming)
        {
            if (kv.Value.qty == 0) continue;
            bool hasTargetPos = targets.Any(t => t.ActualQty(t.cfg.MapSymbol(kv.Key)) != 0);
            if (cfg.alignOnEnable || hasTargetPos)
            { managed.Add(kv.Key); lastLeaderQty[kv.Key] = kv.Value.qty; foreach (var t in targets) { t.AdoptOrInit(kv.Key, kv.Value.qty); t.Reconcile(kv.Key, kv.Value); } }
            else { ignored.Add(kv.Key); lastLeaderQty[kv.Key] = kv.Value.qty; }
        }
        leaderPos = incoming; initialized = true;
        if (ignored.Count > 0) CopyLog.Write("[local] urmaresc de acum; pozitiile deja deschise ale sursei (" + string.Join(", ", ignored) + ") nu se copiaza pana se inchid");
        foreach (var ls in managed.ToList()) OnLeaderSymbol(ls);
        RequestEmit();
        return;
    }
    // intent confirmation by the read position (source order BEFORE the position)
    foreach (var kv in intents.ToList())
    {
        var sym = kv.Key; var it = kv.Value;
        WirePosition cur; incoming.TryGetValue(sym, out cur);
        int actual = cur != null ? cur.qty : 0;
        // A reported position equal to the expected quantity confirms the intent.
        if (actual == it.expectedQty) intents.Remove(sym);
        else if (!IntentActive(it))
        {
            intents.Remove(sym);
            CopyLog.Err("[local] intentia pe " + sym + " (asteptam " + it.expectedQty + ") n-a fost confirmata de pozitia sursei (" + actual + ") in " + (INTENT_TIMEOUT_MS / 1000.0) + "s: revin la pozitia reala");
        }
        else { if (cur == null) { WirePosition lp; leaderPos.TryGetValue(sym, out lp); cur = lp ?? new WirePosition { symbol = sym }; incoming[sym] = cur; } cur.qty = it.expectedQty; } // intention still valid
    }
    // The union of old and new symbols is walked, so a symbol missing from the new snapshot is
    // handled as having gone flat.
    var syms = new HashSet<string>(leaderPos.Keys); foreach (var s in incoming.Keys) syms.Add(s);
    leaderPos = incoming;
    foreach (var sym in syms) OnLeaderSymbol(sym);
    RequestEmit();
}

private void OnLeaderSymbol(string sym)
{
    WirePosition lp; leaderPos.TryGetValue(sym, out lp);
    int lq = lp != null ? lp.qty : 0;
    int prev; lastLeaderQty.TryGetValue(sym, out prev);
    if (lq != prev)
    {
        lastLeaderQty[sym] = lq;
        if (ignored.Contains(sym))
        {
            // An ignored symbol becomes copyable only once the source goes flat on it. The next
            // non-zero quantity then counts as a new entry.
            if (lq == 0) { ignored.Remove(sym); CopyLog.Write("[local] " + sym + ": pozitia veche a sursei s-a inchis, de acum se copiaza"); }
            return;
        }
        else
        {
            managed.Add(sym);
            foreach (var t in targets) { t.OnLeaderQtyChanged(sym, prev, lq); t.Reconcile(sym, lp); }
        }
    }
    if (ignored.Contains(sym) || !managed.Contains(sym)) return;
    // Signature of the source's SL|TP. It is "|" when flat, so the brackets are reapplied on the
    // next entry.
    var bracketSig = lq == 0 ? "|" : (lp != null && lp.stopLoss.HasValue ? lp.stopLoss.Value.ToString(CultureInfo.InvariantCulture) : "") + "|" + (lp != null && lp.takeProfit.HasValue ? lp.takeProfit.Value.ToString(CultureInfo.InvariantCulture) : "");
    // grace period: an exit of the source is settling, its SL/TP may still change: wait
    if (ExitGraceRemaining(sym) > 0) return;
    string lastSig; lastLeaderBrackets.TryGetValue(sym, out lastSig);
    if (lastSig != bracketSig)
    {
        lastLeaderBrackets[sym] = bracketSig;
        if (lq != 0) { foreach (var t in targets) { if (t.cfg.copyBrackets) t.ApplyBracketsFor(sym, lp); } }
    }
    if (lq == 0) { lastLeaderBrackets.Remove(sym); foreach (var t in targets) t.ForgetBrackets(sym); }
}

// ------------------------------------------------------- watchdog
private void Watchdog()
{
    if (!Owns()) { Retire(); return; }
    // Skips a tick while the previous watchdog pass is still running, so passes never overlap.
    if (Interlocked.Exchange(ref watchdogBusy, 1) == 1) return;
    try
    {
        lock (gate)
        {
            if (!running || source == null) return;
            long now = NowMs();
            bool online = SourceOnline();
            // A fresh snapshot each tick also drops intents that have timed out.
            if (online) ApplyLeaderState(ReadLeader());
            foreach (var t in targets)
            {
                t.ExpireStaleInflight(now, INFLIGHT_STALE_MS);
                t.CheckDailyLoss();
                if (online) // NEVER reconcile against a source we cannot see
                    foreach (var sym in managed.ToList())
                        if (!ignored.Contains(sym))
                        { WirePosition lp; leaderPos.TryGetValue(sym, out lp); t.Reconcile(sym, lp); }
            }
            // self-cleaner: a managed symbol without positions/inflight/source -> forget
            if (online) foreach (var sym in managed.ToList())
            {
                WirePosition lp; leaderPos.TryGetValue(sym, out lp);
                if (lp != null && lp.qty != 0) continue;
                bool any = false;
                // A symbol stays managed while any target holds it or still has orders in flight
                // on it.
                foreach (var t in targets) if (t.ActualQty(t.cfg.MapSymbol(sym)) != 0 || t.HasInflight(t.cfg.MapSymbol(sym))) { any = true; break; }
                if (!any) managed.Remove(sym);
            }
        }
    }
    catch (Exception ex) { CopyLog.Err("[local] watchdog: " + ex.Message); }
    finally { Interlocked.Exchange(ref watchdogBusy, 0); }
    FlushPlans(); FlushEmit();
}
// ---------------------------------------------- order queues
// Orders are planned under the lock and executed outside it, each on the ThreadPool.
private sealed class OrderPlan
{
    public Target target;
    public string fSym;
    public Position closePos;          // market close
    public Instrument instrument;      // increase/reduce: submit Market Qty
    public OrderAction action;
    public int qty;
    public bool cancelAll;             // full flatten: cancel everything before
    public string log;
}
/// <summary>
/// Signed quantity sent by us and not yet seen in the target's position. Reconcile counts it as
/// already filled so that it does not send it again.
/// </summary>
private sealed class Inflight { public int qty; public long at; } // qty from OUR order, not confirmed in the position yet

private readonly List<OrderPlan> plans = new List<OrderPlan>();
/// <summary>
/// Plans are only collected here. Sending them to the broker under the gate could block the
/// platform's threads.
/// </summary>
private void Enqueue(OrderPlan p) { plans.Add(p); }   // CALLED only under gate
private void FlushPlans()
{
    OrderPlan[] batch;
    lock (gate) { if (plans.Count == 0) return; batch = plans.ToArray(); plans.Clear(); }
    // Each plan runs on its own pool thread, so different plans have no order guarantee between
    // them.
    foreach (var p in batch) ThreadPool.QueueUserWorkItem(delegate { ExecutePlan(p); });
}
private void ExecutePlan(OrderPlan p)
{
    try
    {
        // 1) cancel all working orders on the target account (if any). No call
        // to the broker when there is nothing to cancel.
        if (p.cancelAll)
        {
            // Cancelling everything first keeps the target's old SL/TP from acting after the
            // close.
            var wo = CopyTrade.OrdersOf(p.target.account).Where(o => !CopyTrade.IsFinal(o.OrderState)).ToArray();
            if (wo.Length != 0) p.target.account.Cancel(wo);                      // full flatten: everything
        }

        // 2) close the position or submit the market order
        if (p.closePos != null) CopyTrade.ClosePosition(p.target.account, p.closePos);
        else
        {
            CopyTrade.SubmitMarket(p.target.account, p.instrument, p.action, p.qty);
        }

        CopyLog.Write(p.log);
    }
    catch (Exception ex)
    {
        // On failure the whole inflight list of the symbol is cleared, so the next reconcile
        // computes the difference from the real position and resends.
        lock (gate) { p.target.ClearInflight(p.fSym); }   // the planned order did not go out: remove it from inflight
        CopyLog.Err("[local] " + p.target.account.Name + " " + p.fSym + " esuat: " + ex.Message);
    }
}

// --------------------------------------------------------- helpers
internal Dictionary<string,WirePosition> LeaderPos { get { return leaderPos; } }
internal HashSet<string> Ignored { get { return ignored; } } // source symbols whose old positions are not copied
internal HashSet<string> Managed { get { return managed; } }
internal bool SourceOffline { get { return sourceOffline; } }
internal object Gate { get { return gate; } }

        // ==================================================================
        // ================= COPY TARGET =================
        // ==================================================================
        private sealed class Target
        {
            private readonly CopyLocal owner;
            public readonly LocalTarget cfg;
            public readonly Account account;
            public string paused;          // non-null = automatic pause reason
            public bool pausedManual;      // manual switch (= not cfg.enabled at start)
            private readonly Dictionary<string,int> localQty = new Dictionary<string,int>();
            private readonly Dictionary<string,List<Inflight>> inflight = new Dictionary<string,List<Inflight>>();
            private readonly Dictionary<string,string> appliedBrackets = new Dictionary<string,string>();
            // circuit breaker: recent market submits
            private readonly List<long> submitTimes = new List<long>();
            // reject counter / per-symbol cooldown
            private readonly Dictionary<string,int> rejects = new Dictionary<string,int>();
            private readonly Dictionary<string,long> cooldownUntil = new Dictionary<string,long>();
            // our expected position per symbol: follows the source's changes and keeps
            // manual/external offsets until the source passes through 0
            private readonly Dictionary<string,int> expected = new Dictionary<string,int>();
            // per symbol: time our own SL/TP filled
            private readonly Dictionary<string,long> ownExitFilledAt = new Dictionary<string,long>();
            /// <summary>
            /// The day key is the local date of the machine, not of the exchange.
            /// </summary>
            private string pausedDay = DayKey();

            public Target(CopyLocal owner, LocalTarget cfg, Account account)
            {
                this.owner = owner; this.cfg = cfg; this.account = account;
                // A target disabled in the settings starts paused manually.
                this.pausedManual = !cfg.enabled;
            }

            public void SetPaused(bool p)
            {
                pausedManual = p;
                // Pausing only sets the switch. Resuming also resets expected to the current
                // position, so trades made on the account during the pause are kept and not
                // reversed.
                if (p) return;
                // resume from the account's current position
                foreach (var sym in owner.Managed)
                {
                    string m = cfg.MapSymbol(sym);
                    expected[m] = ActualQty(m);
                }
            }

            public void Subscribe()
            {
                SeedLocal();
                account.PositionUpdate += OnPositionUpdate;
                account.OrderUpdate += OnOrderUpdate;
            }
            public void Unsubscribe()
            {
                try { account.PositionUpdate -= OnPositionUpdate; account.OrderUpdate -= OnOrderUpdate; } catch { }
            }

            // -------------------------------------------------- state
            private static int Signed(Position p)
            {
                if (p == null || p.Quantity == 0 || p.MarketPosition == MarketPosition.Flat) return 0;
                // Long counts as positive and short as negative. This sign rule is used in every
                // calculation here.
                return p.MarketPosition == MarketPosition.Long ? p.Quantity : -p.Quantity;
            }
            public int ActualQty(string fSym)
            {
                int sum = 0;
                foreach (var p in CopyTrade.PositionsOf(account))
                    if (p.Instrument.MasterInstrument.Name.ToUpperInvariant() == fSym) sum += Signed(p);
                return sum;
            }
            private Position LocalPositionFor(string fSym)
            {
                foreach (var p in CopyTrade.PositionsOf(account))
                    if (Signed(p) != 0 && p.Instrument.MasterInstrument.Name.ToUpperInvariant() == fSym) return p;
                return null;
            }
            public void SeedLocal()
            {
                localQty.Clear();
                foreach (var p in CopyTrade.PositionsOf(account))
                {
                    int q = Signed(p);
                    if (q == 0) continue;
                    string s = p.Instrument.MasterInstrument.Name.ToUpperInvariant();
                    int old; localQty.TryGetValue(s, out old);
                    localQty[s] = old + q;
                }
            }
            public bool HasInflight(string fSym) { List<Inflight> l; return inflight.TryGetValue(fSym, out l) && l != null && l.Count > 0; }
            private int InflightQty(string fSym)
            {
                List<Inflight> l; if (!inflight.TryGetValue(fSym, out l) || l == null) return 0;
                int sumI = 0; foreach (var e in l) sumI += e.qty;
                return sumI;
            }
            private void AddInflight(string fSym, int qty)
            {
                List<Inflight> l;
                if (!inflight.TryGetValue(fSym, out l) || l == null) { l = new List<Inflight>(); inflight[fSym] = l; }
                // Each entry keeps its own time, so the watchdog can expire only the old ones.
                l.Add(new Inflight { qty = qty, at = NowMs() }); // local clock
            }
            public void ClearInflight(string fSym) { inflight.Remove(fSym); }
            private int SameSignInflight(string fSym, int observed)
            {
                if (observed == 0) return 0;
                List<Inflight> l; if (!inflight.TryGetValue(fSym, out l) || l == null) return 0;
                int s = Math.Sign(observed), sum = 0;
                foreach (var e in l) if (Math.Sign(e.qty) == s) sum += Math.Abs(e.qty);
                // Only same-sign inflight counts as our own fill, and never more than the observed
                // move. Example: +2 in flight and +3 observed give 2 own and 1 external.
                return Math.Min(sum, Math.Abs(observed));
            }
            // cancel our own working market orders on the symbol (never manual ones)
            private void CancelWorkingMarket(string fSym)
            {
                try
                {
                    var wm = CopyTrade.OrdersOf(account)
                        .Where(o => !CopyTrade.IsFinal(o.OrderState) && CopyTrade.IsOurMarket(o)
                                    && o.OrderType == OrderType.Market
                                    && o.Instrument.MasterInstrument.Name.ToUpperInvariant() == fSym).ToArray();
                    if (wm.Length != 0) { account.Cancel(wm); CopyLog.Write("[local] " + account.Name + " " + fSym + ": anulez " + wm.Length + " ordin(e) market in drum (sursa s-a inchis intre timp)"); }
                }
                catch (Exception ex) { CopyLog.Err("[local] " + account.Name + " anulare ordine in drum: " + ex.Message); }
            }
            private void ConsumeInflight(string fSym, int observed)
            {
                List<Inflight> l; if (!inflight.TryGetValue(fSym, out l) || l == null) return;
                int remaining = Math.Abs(observed), sign = Math.Sign(observed);
                // Same-sign entries are consumed in order. A partly consumed entry stays with its
                // remainder, and opposite-sign entries are left as they are.
                for (int i = 0; i < l.Count && remaining > 0;)
                {
                    var e = l[i];
                    if (Math.Sign(e.qty) != sign) { i++; continue; }
                    int take = Math.Min(remaining, Math.Abs(e.qty));
                    // The qty field is changed on the entry object itself.
                    e.qty -= sign * take; remaining -= take;
                    if (e.qty == 0) l.RemoveAt(i); else i++;
                }
                if (l.Count == 0) inflight.Remove(fSym);
            }
            // expire old inflights (not confirmed within maxAgeMs): first cancel our unconfirmed
            // working market orders (otherwise they could fill later), then drop them
            // (otherwise the expected quantity would stay old and block reconciles)
            public void ExpireStaleInflight(long now, long maxAgeMs)
            {
                foreach (var sym in inflight.Keys.ToList())
                {
                    var l = inflight[sym];
                    // A list is handled only when at least one of its entries is older than
                    // maxAgeMs; younger entries on the same symbol are kept.
                    if (!l.Any(e => now - e.at > maxAgeMs)) continue;
                    try
                    {
                        var wo = CopyTrade.OrdersOf(account).Where(o => !CopyTrade.IsFinal(o.OrderState) && CopyTrade.IsOurMarket(o) && o.OrderType == OrderType.Market && o.Instrument.MasterInstrument.Name.ToUpperInvariant() == sym).ToArray();
                        if (wo.Length != 0) { account.Cancel(wo); CopyLog.Err("[local] " + account.Name + " " + sym + ": " + wo.Length + " ordin(e) market neconfirmate >" + (maxAgeMs/1000) + "s, anulate; reincerc"); }
                    }
                    catch (Exception ex)
                    {
                        CopyLog.Err("[local] " + account.Name + " anulare ordine expirate: " + ex.Message);
                    }
                    l.RemoveAll(e => now - e.at > maxAgeMs);
                    if (l.Count == 0) inflight.Remove(sym);
                }
            }
            private bool AllowIncrease()
            {
                long now = NowMs();
                // Sliding window: only submits from the last 10 s count.
                submitTimes.RemoveAll(t => (now - t) > CB_WINDOW_MS);
                if (submitTimes.Count >= CB_MAX_ORDERS)
                {
                    // The reason is set only once, so the first cause stays visible in the UI and
                    // the log is not flooded.
                    if (paused == null)
                    {
                        paused = "STOP automat: prea multe ordine (" + submitTimes.Count + " in " + (CB_WINDOW_MS/1000) + "s) - verifica configurarea";
                        CopyLog.Err("[local] " + account.Name + " " + paused);
                        owner.RequestEmit();
                    }
                    return false;
                }
                // Only allowed submits are recorded; refused ones do not lengthen the pause.
                submitTimes.Add(now);
                return true;
            }

            // expected position for the symbol (0 when the source is flat); when unknown,
            // adopt the account's position if it is on the source's side, else the scaled source position
            private int ExpectedFor(string fSym, int leaderQty)
            {
                // A flat source always resets expected to 0, which removes any manual or external
                // offset.
                if (leaderQty == 0) { expected[fSym] = 0; return 0; }
                int val;
                if (!expected.TryGetValue(fSym, out val))
                {
                    int actual = ActualQty(fSym);
                    // Example: the source is long 2 at scale 1 and the target already holds long
                    // 3. The target's 3 is adopted rather than trimmed to 2.
                    val = (actual != 0 && Math.Sign(actual) == Math.Sign(cfg.Scale(leaderQty))) ? actual : cfg.Scale(leaderQty);
                    expected[fSym] = val;
                }
                return val;
            }

            // initial expected position: adopt the target's position if it is already on the
            // source's side, otherwise the scaled source position (Reconcile aligns to it)
            public void AdoptOrInit(string leaderSym, int leaderQty)
            { string sym = cfg.MapSymbol(leaderSym); int actual = ActualQty(sym); expected[sym] = leaderQty != 0 && actual != 0 && Math.Sign(actual) == Math.Sign(cfg.Scale(leaderQty)) ? actual : cfg.Scale(leaderQty); }


            // our expected position per symbol, given the transition of the source position
            public void OnLeaderQtyChanged(string leaderSym, int prevQty, int newQty)
            {
                string sym = cfg.MapSymbol(leaderSym);
                int val;
                if (newQty == 0) val = 0;                                          // flat
                else if (prevQty == 0 || Math.Sign(prevQty) != Math.Sign(newQty)) val = cfg.Scale(newQty); // entry / reversal
                else
                {
                    // SAME side: continue from where we believe we were
                    int from;
                    if (!expected.TryGetValue(sym, out from)) { int act = ActualQty(sym); from = act != 0 ? act : cfg.Scale(prevQty); }
                    // accumulation / reduction: add the scaled change
                    val = from + (cfg.Scale(newQty) - cfg.Scale(prevQty));
                    // never end up on the opposite side of the source
                    int want = Math.Sign(cfg.Scale(newQty));
                    // A reduction that would cross past zero stops at flat.
                    if (val != 0 && Math.Sign(val) != want) val = 0;
                }
                expected[sym] = val;
            }

            // manual +1 (longer) / -1 (shorter) from the account's current position;
            // on a flat account the source's side decides the direction
            public bool Adjust(string fSym, int step, int sourceSign, out string why)
            {
                why = null;
                int actual = ActualQty(fSym);
                int sgn = actual != 0 ? Math.Sign(actual) : sourceSign; // on 0 the source decides the side
                if (sgn == 0) { why = "nici tinta, nici sursa nu au pozitie pe " + fSym; return false; }
                // Example: short 2 with +1 gives −3, and −1 gives −1. At 0, −1 does nothing.
                int val = step > 0 ? actual + sgn         // + always LONGER
                        : (actual == 0 ? 0 : actual - sgn); // - always SHORTER
                if (val == actual) { why = "deja la 0 pe " + fSym; return false; }
                expected[fSym] = val;
                return true;
            }

            // ---------------------------------------------- reconcile
            public void Reconcile(string leaderSym, WirePosition lp)
            {
                // A paused target stays out of reconciling entirely, including any close when the
                // source goes flat.
                if (paused != null || pausedManual) return; // stopped manually or automatically
                string sym = cfg.MapSymbol(leaderSym);
                int leaderQty = lp != null ? lp.qty : 0;
                int want = ExpectedFor(sym, leaderQty);
                long until;
                if (cooldownUntil.TryGetValue(sym, out until))
                {
                    // While a symbol is on cooldown nothing is sent for it. The entry is removed
                    // once the cooldown ends.
                    if (until > NowMs()) return;     // pause on the symbol after repeated rejects
                    cooldownUntil.Remove(sym);
                }
                Position leg = LocalPositionFor(sym);
                int actual = ActualQty(sym);
                // A fill of ours that the position already shows but whose update has not run yet
                // leaves the inflight here, since localQty is overwritten below.
                int seen; localQty.TryGetValue(sym, out seen);
                if (actual != seen) ConsumeInflight(sym, actual - seen);
                if (actual == 0) localQty.Remove(sym);
                else localQty[sym] = actual;
                // Orders still in flight count as filled. Example: want 3, hold 1 with 2 in flight
                // gives dv 0, so nothing is sent again.
                int dv = want - (actual + InflightQty(sym));
                if (dv == 0) return;
                // Everything up to this point still runs for a disconnected account, so the
                // bookkeeping is current when it reconnects.
                if (!CopyTrade.IsConnected(account)) return; // never send orders to a disconnected account
                Instrument inst;
                OrderAction action;
                // A reduction is held back for 2 s after our own SL/TP filled, or during the
                // source's exit grace while our exits are still working, so market orders do not
                // race the brackets.
                if (actual != 0 && Math.Sign(dv) != Math.Sign(actual))
                {
                    // reducing right after our own SL/TP filled, or while a source exit is
                    // still settling and our exits are working: let settle reconcile later
                    long hold = owner.ExitGraceRemaining(leaderSym);
                    long ownAt;
                    if ((ownExitFilledAt.TryGetValue(sym, out ownAt) && NowMs() - ownAt < 2000) || (hold > 0 && HasWorkingExit(sym)))
                    {
                        // The hold plus 20 ms, so the settle pass comes after the grace has ended.
                        owner.ArmSettleIn(hold > 0 ? (int)hold + 20 : 400);
                        return;
                    }
                }
                if (want == 0)
                {
                    // source flat: close what remains; if nothing remains, cancel our
                    // market orders still on their way
                    if (leg == null) { if (HasInflight(sym)) CancelWorkingMarket(sym); return; }
                    if (!HasInflight(sym))
                    {
                        // grace on close: our own SL/TP may still fill
                        long hold2 = owner.ExitGraceRemaining(leaderSym);
                        if (hold2 > 0 && HasWorkingExit(sym))
                        {
                            owner.ArmSettleIn((int)hold2 + 20);
                            return;
                        }
                        // The close is recorded in flight first, so passes run before the fill do
                        // not close it again.
                        AddInflight(sym, -actual);
                        owner.Enqueue(new OrderPlan { target = this, fSym = sym, closePos = leg, log = "[local] " + account.Name + " inchid " + sym + " (sursa flat)" });
                        return;
                    }
                }
                // The held contract is used when there is one. Otherwise the source contract is
                // mapped, and Resolve falls back to the mapped symbol.
                inst = leg != null ? leg.Instrument
                       : CopyTrade.Resolve(MapContract(leaderSym, lp != null ? lp.contract : null), sym);
                if (inst == null) { CopyLog.Err("[local] " + account.Name + ": nu gasesc instrumentul pentru " + sym); return; }
                // increasing or reversing the position goes through the circuit breaker
                if ((Math.Abs(want) > Math.Abs(actual)
                     || (want != 0 && actual != 0 && Math.Sign(want) != Math.Sign(actual)))
                    && !AllowIncrease())
                    return;
                action = dv > 0 ? OrderAction.Buy : OrderAction.Sell;
                AddInflight(sym, dv);
                owner.Enqueue(new OrderPlan { target = this, fSym = sym, instrument = inst,
                    action = action,
                    qty = Math.Abs(dv),
                    log = "[local] " + account.Name + " " + (dv > 0 ? "buy " : "sell ") + Math.Abs(dv) + " " + sym + " (tinta " + want + ", sursa " + leaderQty + ", avem " + actual + ")" });
            }

            // SL/TP mirror: the source's levels (swapped when inverted) on the target position,
            // applied only when they changed
            public void ApplyBracketsFor(string leaderSym, WirePosition lp)
            {
                if (lp == null || lp.qty == 0) return;
                string sym = cfg.MapSymbol(leaderSym);
                Position pos = LocalPositionFor(sym);   // position of the TARGET instrument
                if (pos == null) return;                // applied after the fill
                // Missing levels become NaN. CopyTrade.ApplyBrackets receives NaN for a side with
                // no level.
                double sl = (cfg.invert ? lp.takeProfit : lp.stopLoss).GetValueOrDefault(double.NaN);   // when inverted, the source's SL/TP swap
                double tp = (cfg.invert ? lp.stopLoss  : lp.takeProfit).GetValueOrDefault(double.NaN);
                string sig = (double.IsNaN(sl) ? "" : sl.ToString(CultureInfo.InvariantCulture))
                           + "|" + (double.IsNaN(tp) ? "" : tp.ToString(CultureInfo.InvariantCulture));
                string old; appliedBrackets.TryGetValue(sym, out old);
                // Unchanged levels are not sent again.
                if (old == sig) return;
                appliedBrackets[sym] = sig;
                try { CopyTrade.ApplyBrackets(account, pos, sl, tp); CopyLog.Write("[local] " + account.Name + " " + sym + " SL " + (double.IsNaN(sl) ? "-" : sl.ToString()) + " / TP " + (double.IsNaN(tp) ? "-" : tp.ToString())); }
                catch (Exception ex) { appliedBrackets.Remove(sym); CopyLog.Err("[local] " + account.Name + " SL/TP " + sym + ": " + ex.Message); }
            }
            public void ForgetBrackets(string leaderSym) { appliedBrackets.Remove(cfg.MapSymbol(leaderSym)); }

            public void PlanCloseAll(string why, bool cancelAllOrders)
            {
                foreach (var p in CopyTrade.PositionsOf(account))
                {
                    int q = Signed(p);
                    if (q == 0) continue;
                    string sym = p.Instrument.MasterInstrument.Name.ToUpperInvariant();
                    // Symbols with an order already on its way are skipped, so a repeated flatten
                    // does not close twice.
                    if (HasInflight(sym)) continue;   // an order is already on its way for this symbol
                    expected[sym] = 0; AddInflight(sym, -q);
                    owner.Enqueue(new OrderPlan { target = this, fSym = sym, closePos = p, cancelAll = cancelAllOrders, log = "[local] " + account.Name + " inchis " + sym + " (" + why + ")" });
                }
            }

            private bool HasWorkingExit(string fSym)
            {
                try
                {
                    return CopyTrade.OrdersOf(account).Any(o => !CopyTrade.IsFinal(o.OrderState) && CopyTrade.IsExit(o) && o.Instrument.MasterInstrument.Name.ToUpperInvariant() == fSym);
                }
                catch { return false; }
            }

            // -------------------------------------------------- reporting
            private void OnPositionUpdate(object sender, PositionEventArgs e)
            {
                // Event from an instance whose guard was taken over: it stops itself and does
                // nothing else.
                if (!owner.Owns()) { owner.Retire(); return; } // previous instance: stop it
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    lock (owner.Gate)
                    {
                        var pos = e.Position;
                        string sym = pos.Instrument.MasterInstrument.Name.ToUpperInvariant();
                        int newQty = ActualQty(sym);
                        int oldLocal; localQty.TryGetValue(sym, out oldLocal);
                        // The difference from the last known quantity is split into our inflight
                        // part and an external part.
                        int observed = newQty - oldLocal;
                        int observedOwn = SameSignInflight(sym, observed);
                        int observedExternal = Math.Abs(observed) - observedOwn;

                        if (newQty == 0) localQty.Remove(sym);
                        else localQty[sym] = newQty;

                        // A position change resets the symbol's reject counter, so rejects count
                        // only while nothing fills.
                        if (observed != 0) { ConsumeInflight(sym, observed); rejects.Remove(sym); }
                        if (newQty == 0) { appliedBrackets.Remove(sym); }
                        // a change that did not come from our orders (manual or SL/TP): keep the
                        // offset to the source until the source passes through 0
                        if (observedExternal > 0)
                        {
                            string sm = cfg.LeaderSymbolFor(sym);
                            WirePosition lp;
                            owner.LeaderPos.TryGetValue(sm, out lp);
                            // The offset is kept only while the source holds a position on a
                            // copied symbol. With the source flat, expected stays 0.
                            if (lp != null && lp.qty != 0 && owner.Managed.Contains(sm) && !owner.Ignored.Contains(sm))
                            {
                                expected[sym] = newQty;
                                if (owner.ExitFilledWithin(sm, 3000))
                                    CopyLog.Write("[local] " + account.Name + " " + sym + ": SL/TP-ul propriu s-a umplut (" + (observed > 0 ? "+" : "") + observed + "), ca la sursa");
                                else CopyLog.Write("[local] " + account.Name + " " + sym + ": interventie externa (" + (observed > 0 ? "+" : "") + observed + ": manual/SL/TP); pastrez decalajul fata de sursa pana sursa trece prin 0");
                            }
                        }
                        CopyTrade.SyncExits(account, pos.Instrument);
                        if (cfg.copyBrackets && newQty != 0)
                        {
                            string sm = cfg.LeaderSymbolFor(sym);
                            WirePosition lp; owner.LeaderPos.TryGetValue(sm, out lp);
                            if (lp != null && owner.Managed.Contains(sm) && !owner.Ignored.Contains(sm)) ApplyBracketsFor(sm, lp);
                        }
                        CheckDailyLoss();

                        string sm2 = cfg.LeaderSymbolFor(sym);
                        if (!owner.SourceOffline && owner.Managed.Contains(sm2) && !owner.Ignored.Contains(sm2))
                        {
                            WirePosition lp; owner.LeaderPos.TryGetValue(sm2, out lp);
                            Reconcile(sm2, lp);
                        }
                    }
                    owner.RequestEmit();
                }
                catch (Exception ex) { CopyLog.Err("[local] " + account.Name + " onPosition: " + ex.Message); }
                owner.FlushPlans(); owner.FlushEmit();
                // The time is measured because this handler runs on the platform's fill thread and
                // work under the gate holds it up.
                if (sw.ElapsedMilliseconds > 80) CopyLog.Err("[local] " + account.Name + " onPosition LENT: " + sw.ElapsedMilliseconds + "ms (blocheaza firul de fill al NinjaTrader)");
            }

            // our own orders: SL/TP fills are remembered, a cancelled entry/close is no longer in
            // flight, a rejected order clears its inflight; repeated rejects put the symbol on
            // cooldown, then pause the target
            private void OnOrderUpdate(object sender, OrderEventArgs e)
            {
                if (!owner.Owns()) { owner.Retire(); return; } // previous instance: stop it
                try
                {
                    if (e.Order == null) return;
                    string kind = CopyTrade.KindOf(e.Order);
                    if (kind == null) return;
                    string kindName = kind == "entry" ? "intrare" : kind == "close" ? "inchidere" : kind;
                    string sym = e.Order.Instrument != null ? e.Order.Instrument.MasterInstrument.Name.ToUpperInvariant() : "";
                    if (string.IsNullOrEmpty(sym)) return;
                    if ((kind == "SL" || kind == "TP") && (e.OrderState == OrderState.Filled || e.OrderState == OrderState.PartFilled))
                    { lock (owner.Gate) { ownExitFilledAt[sym] = NowMs(); } return; }
                    if (e.OrderState == OrderState.Cancelled)
                    {
                        if (!(kind == "entry" || kind == "close")) return;
                        // A cancelled entry or close clears the whole inflight list of the symbol.
                        // The next reconcile compares against the real position.
                        lock (owner.Gate) { ClearInflight(sym); }
                        return;
                    }
                    if (e.OrderState != OrderState.Rejected) return;
                    lock (owner.Gate)
                    {
                        string why = !string.IsNullOrEmpty(e.Comment) ? e.Comment : e.Error.ToString();
                        CopyLog.Err("[local] " + account.Name + " RESPINS " + kindName + " " + sym + " : " + why);
                        appliedBrackets.Remove(sym);
                        ClearInflight(sym);
                        int n; rejects.TryGetValue(sym, out n); n++; rejects[sym] = n;
                        // The target pause is checked first, so at 8 rejects the target pauses
                        // instead of getting one more cooldown.
                        if (n >= REJECT_PAUSE_AFTER)
                        {
                            paused = "pauza: " + n + " respingeri consecutive pe " + sym + " - verifica contul/instrumentul";
                            CopyLog.Err("[local] " + account.Name + " " + paused);
                            owner.RequestEmit();
                        }
                        else if (n >= REJECT_COOLDOWN_AFTER) { cooldownUntil[sym] = NowMs() + REJECT_COOLDOWN_MS; CopyLog.Err("[local] " + account.Name + " " + sym + ": " + n + " respingeri, pauza " + (REJECT_COOLDOWN_MS/1000) + "s pe simbol"); }
                    }
                }
                catch { }
                owner.FlushEmit();
            }

            // loss limit: when realized + unrealized P&L reaches -limit, pause copying
            // to this account and close its positions
            public void CheckDailyLoss()
            {
                // The reset runs before the limit check, so a new day lifts the pause first. Every
                // automatic pause is lifted this way, not only the loss one.
                ResetPausedIfNewDay();
                // A limit of 0 or less turns the check off. An existing pause means the positions
                // were already closed.
                if (cfg.dailyLossLimit <= 0 || paused != null) return;
                double pnl;
                try { pnl = account.Get(AccountItem.RealizedProfitLoss, Currency.UsDollar) + account.Get(AccountItem.UnrealizedProfitLoss, Currency.UsDollar); }
                catch { return; }
                if (pnl <= -cfg.dailyLossLimit)
                {
                    paused = "pauza: pierdere zilnica " + pnl.ToString("0.##") + " <= -" + cfg.dailyLossLimit;
                    CopyLog.Err("[local] " + account.Name + " " + paused + "; inchid pozitiile copiate");
                    // Working orders are left in place here, unlike a manual flatten.
                    PlanCloseAll("limita de pierdere", false);
                    owner.RequestEmit();
                }
            }
            private void ResetPausedIfNewDay()
            {
                string today = DayKey();
                if (today == pausedDay) return;
                pausedDay = today;
                if (paused != null)
                {
                    paused = null;
                    CopyLog.Write("[local] " + account.Name + ": zi noua, pauza ridicata");
                }
            }

            // -------------------------------------------------- helper
            // source contract name with the target's mapped symbol (same expiry part)
            private string MapContract(string sym, string contract)
            {
                if (string.IsNullOrEmpty(contract)) return null;
                string mapped = cfg.MapSymbol(sym);
                // An unmapped symbol keeps the source contract name unchanged.
                if (mapped == sym.ToUpperInvariant()) return contract;
                string c = contract.ToUpperInvariant();
                string prefix = sym.ToUpperInvariant() + " ";
                if (!c.StartsWith(prefix)) return null;
                // The root is replaced and the expiry part kept. For example, root "A" mapped to
                // "B" turns "A 06-25" into "B 06-25". A name that does not start with the source
                // root and a space gives null.
                return mapped + contract.Substring(sym.Length);
            }

            private static string DayKey()
            {
                DateTime d = DateTime.Now;
                // The key has no zero padding. It is only compared for equality, never sorted.
                return d.Year + "-" + d.Month + "-" + d.Day;
            }
        }
    }
}
