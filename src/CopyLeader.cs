/*
 * Publishes one account's open positions and traded instruments to a hub group as its leader.
 * Start checks the account and settings, claims the instance guard, subscribes to hub and account
 * events, and starts the client. Each connect sends the instrument list, then a positions
 * snapshot. Account updates add new instrument names and restart a 150 ms timer, so a burst of
 * updates produces one snapshot. Every event handler first checks guard ownership and stops this
 * instance if another one has claimed it. StatusChanged fires whenever the fields behind Status()
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.NinjaScript.Strategies;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Leader engine: hub client (role=leader&key=...) that publishes the account's LIVE positions
    /// (a snapshot on connect + on every position/order update, coalesced) and the instruments it
    /// traded, and listens for follower counts and hub errors. Flatten() broadcasts a flatten command.
    /// </summary>
    internal sealed class CopyLeader
    {
        private readonly CopyHubClient hub = new CopyHubClient();
        /// <summary>
        /// Claimed by Start and released by Stop; handlers call Owns to detect a newer instance.
        /// </summary>
        private readonly InstanceGuard guard = new InstanceGuard("CopyTradingNT.HubOwner");
        private CopySettings cfg;
        private Account account;
        /// <summary>
        /// Created lazily on the first account update, and disposed and set to null by Stop.
        /// </summary>
        private System.Threading.Timer coalesce;
        private bool running;
        private int followers;
        /// <summary>
        /// Milliseconds since the Unix epoch of the last state send that succeeded; null until the
        /// first one.
        /// </summary>
        private long? lastPublish;
        private string detail;
        /// <summary>
        /// An int so Interlocked.Exchange can make Retire run only once across event threads.
        /// </summary>
        private int retired;

        // An older instance left behind by a script recompile (before F5) keeps this account's
        // events and hub session alive. Turn that instance off.
        private void Retire()
        {
            if (Interlocked.Exchange(ref retired, 1) == 1) return;
            CopyLog.Err("[lider] instanta veche (de dinainte de F5) a fost inlocuita de una noua -> ma opresc singura");
            try { Stop(); } catch { }
        }

        public event Action StatusChanged;


        public Dictionary<string, object> Status()
        {
            return new Dictionary<string, object>
            {
                { "t", "status" }, { "running", running }, { "connected", hub.Connected },
                { "followers", followers }, { "lastUpdate", lastPublish }, { "detail", detail }
            };
        }

        /// <summary>
        /// The handler is copied to a local so an unsubscribe between the check and the call can't
        /// cause a null call.
        /// </summary>
        private void Emit() { var h = StatusChanged; if (h != null) h(); }

        public bool Start(CopySettings settings)
        {
            // Drops subscriptions from any earlier run. On either validation failure, the method
            // returns false with detail set and nothing subscribed.
            Stop();
            cfg = settings;
            account = CopyTrade.FindAccount(cfg.accountId);
            if (account == null) { detail = "contul " + cfg.accountId + " nu exista / nu e conectat"; CopyLog.Err(detail); Emit(); return false; }
            if (string.IsNullOrEmpty(cfg.groupId) || string.IsNullOrEmpty(cfg.publisherKey))
            { detail = "lipseste grupul sau cheia de publicare"; CopyLog.Err(detail); Emit(); return false; }

            running = true;
            detail = null;
            // Claimed before subscribing, so the ownership checks in handlers pass from the first
            // event on.
            guard.Claim();
            // Subscribed before hub.Start, so the first OnOpen can't be missed.
            hub.OnOpen += OnOpen;
            hub.OnClosed += OnClosed;
            hub.OnMessage += OnMessage;
            account.PositionUpdate += OnPositionUpdate;
            account.OrderUpdate += OnOrderUpdate;
            var url = HubUrl.Leader(cfg.hub, cfg.groupId, cfg.publisherKey);
            CopyLog.Write("[lider] conectare la " + cfg.groupId);
            hub.Start(url);
            Emit();
            return true;
        }

        public void Stop()
        {
            // Also runs when nothing was started: removing handlers that were never added does
            // nothing, and the timer may be null.
            if (running) CopyLog.Write("[lider] oprit");
            running = false;
            guard.Release();
            try
            {
                if (account != null)
                { account.PositionUpdate -= OnPositionUpdate; account.OrderUpdate -= OnOrderUpdate; }
            }
            catch { }
            hub.OnOpen -= OnOpen;
            hub.OnClosed -= OnClosed;
            hub.OnMessage -= OnMessage;
            try { coalesce?.Dispose(); } catch { }
            coalesce = null;
            hub.Stop();
            // The count is reset because it is refreshed only from hub messages.
            followers = 0;
            Emit();
        }

        public void Flatten()
        {
            // Sent once with no retry; the outcome is only logged.
            if (hub.Send(new Dictionary<string, object> { { "t", "flatten" }, { "ts", Now() } }))
                CopyLog.Write("[lider] flatten difuzat");
            else CopyLog.Err("[lider] flatten netrimis: hub-ul nu e conectat");
        }

        // ---------- internals ----------
        private void OnOpen()
        {
            detail = null;
            CopyLog.Ok("[lider] conectat la grupul " + cfg.groupId);
            // Instruments go out before positions, so the hub already knows every symbol in the
            // snapshot.
            SeedSymbols();
            PublishNow();
            Emit();
        }

        // Every instrument the leader ever traded, published so that a position that only exists
        // *between* snapshots still has its instrument announced to the hub.
        private readonly HashSet<string> symbolSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// AddSymbol runs on account event threads while PublishSymbols reads the set, so both take
        /// this lock.
        /// </summary>
        private readonly object symLock = new object();

        private bool AddSymbol(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Returns true only for a name not seen before, compared case-insensitively, and only
            // that triggers a republish.
            lock (symLock) return symbolSet.Add(name);
        }

        private void SeedSymbols()
        {
            // What's already open when we connect.
            try { foreach (var p in CopyTrade.ReadPositions(account)) AddSymbol(p.symbol); } catch { }
            // Sends the full sorted list even if nothing new was found.
            PublishSymbols();
        }

        private void PublishSymbols()
        {
            if (!running) return;
            List<object> syms;
            lock (symLock) syms = symbolSet.OrderBy(s => s).Cast<object>().ToList();
            hub.Send(new Dictionary<string, object> { { "t", "symbols" }, { "symbols", syms } });
        }

        private void OnClosed(string d) { detail = d; Emit(); }

        private void OnMessage(IDictionary<string, object> m)
        {
            if (!guard.Owns()) { Retire(); return; }
            object t;
            if (!m.TryGetValue("t", out t)) return;
            string type = Convert.ToString(t);
            if (type == "welcome" || type == "followers")
            {
                object f;
                // Reads "followers", or "count" if that key is absent, and truncates it through a
                // double, e.g. 3.0 becomes 3. A missing or null value keeps the previous count; a
                // null "followers" doesn't fall back to "count".
                followers = (m.TryGetValue("followers", out f) || m.TryGetValue("count", out f)) && f != null ? (int)Convert.ToDouble(f) : followers;
                Emit();
            }
            else if (type == "error")
            {
                object d;
                // Only records the text; ending the session on fatal codes is left to the hub
                // client.
                detail = m.TryGetValue("message", out d) ? Convert.ToString(d) : "eroare hub";
                CopyLog.Err("[lider] respins: " + detail);
                Emit();
            }
        }

        /// <summary>
        /// A new instrument is announced at once, then a snapshot is scheduled. Exceptions while
        /// reading the instrument are swallowed so scheduling still happens.
        /// </summary>
        private void OnPositionUpdate(object sender, PositionEventArgs e) { if (!guard.Owns()) { Retire(); return; } try { if (e != null && e.Position != null && AddSymbol(e.Position.Instrument.MasterInstrument.Name)) PublishSymbols(); } catch { } SchedulePublish(); }
        private void OnOrderUpdate(object sender, OrderEventArgs e) { if (!guard.Owns()) { Retire(); return; } try { if (e != null && e.Order != null && AddSymbol(e.Order.Instrument.MasterInstrument.Name)) PublishSymbols(); } catch { } SchedulePublish(); }

        private void SchedulePublish()
        {
            if (coalesce == null) coalesce = new System.Threading.Timer(_ => PublishNow(), null, Timeout.Infinite, Timeout.Infinite);
            // Each call restarts the one-shot timer. Updates at 0, 100 and 200 ms give a single
            // publish at about 350 ms.
            try { coalesce.Change(150, Timeout.Infinite); } catch { }
        }

        private void PublishNow()
        {
            // Runs on the timer thread or the hub thread. It checks running because a timer
            // callback can arrive after Stop.
            if (!guard.Owns()) { Retire(); return; }
            try
            {
                if (!running || account == null) return;
                var live = CopyTrade.ReadPositions(account).Select(p => p.ToDict()).Cast<object>().ToList();
                if (hub.Send(new Dictionary<string, object> { { "t", "state" }, { "positions", live }, { "ts", Now() } }))
                {
                    // Updated only when Send succeeds, so a disconnected hub leaves the previous
                    // time in Status.
                    lastPublish = Now();
                    Emit();
                }
            }
            catch (Exception ex) { CopyLog.Err("[lider] publicare: " + ex.Message); }
        }

        /// <summary>
        /// Milliseconds since the Unix epoch, UTC.
        /// </summary>
        private static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }
    }
}
