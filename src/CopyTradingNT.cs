/*
 * Holds the copy settings and at most one hub engine (leader or follower) plus an independent
 * local multi-account engine, creating, stopping and flattening them under one lock and funnelling
 * their status events into a single StatusChanged event. InstanceGuard records in AppDomain data
 * which compiled instance owns hub copying, so handlers left attached from a previous build notice
 * they have been replaced and stop. CopyFollower connects to the hub and takes the first leader
 * snapshot as a baseline without copying it. On each later state it computes the scaled target per
 * symbol and submits only the difference from its own position plus orders still in flight. It
 * also mirrors stop-loss and take-profit levels and pauses itself for the day once a loss limit is
 * reached. Start must claim the guard and seed local quantities before hub messages and account
 * events are wired, and Stop unwires them again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.AddOns;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Motorul AddOn-ului. Exista ori ca leader, ori ca follower.
    ///
    /// Follower: se aboneaza la grupul hub-ului, tine populatia de pozitii a liderului
    /// si la fiecare schimbare concluzioneaza tinta contului propriu - apoi trimite DOAR
    /// ordinul de corectie (diferenta). Asa nu contreaza ordinele manuale ale userului:
    /// daca liderul spune 5 si el are 2, ordinul e +3 si atat.
    /// </summary>
    internal static class CopyEngine
    {
        /// <summary>
        /// Guards settings, localSettings and the three engine references; every public entry point
        /// reads or swaps them under this lock.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Loaded once when the type is first used; afterwards ApplySettings replaces the whole
        /// object, while Start and Stop write only its enabled flag.
        /// </summary>
        private static CopySettings settings = CopySettings.Load();
        private static LocalCopySettings localSettings = LocalCopySettings.Load();
        private static CopyLeader leader;
        private static CopyFollower follower;
        private static CopyLocal local;
        /// <summary>
        /// Raised through Forward, both for engine status changes and after each start, stop or
        /// flatten done here.
        /// </summary>
        public static event Action StatusChanged;

        /// <summary>Setarile curente (snapshot); pentru UI si /api/settings.</summary>
        public static CopySettings Settings
        {
            // Returns the current object reference, so a caller keeps the object it got even after
            // ApplySettings swaps in a new one.
            get { lock (gate) return settings; }
        }

        public static void ApplySettings(IDictionary<string, object> dict)
        {
            lock (gate)
            {
                // Only stores and saves; a running engine keeps the settings object it was started
                // with until Start is called again.
                settings = CopySettings.FromDict(dict);
                settings.Save();
            }
        }

        /// <summary>Aplica setarile si porneste motorul corespunzator.</summary>
        public static void Start()
        {
            lock (gate)
            {
                // F5 recompileaza tot AddOn-ul, deci obiectul vechi + handler-ele lui MOR.
                // Start = intotdeauna oprire + repornire a motorului.
                StopInternal();
                // The enabled flag is persisted so MaybeAutostart can bring the engine back on the
                // next load.
                settings.enabled = true;
                settings.Save();
                // Any role other than "follower", including a missing one, starts the leader
                // engine.
                if (settings.role == "follower")
                {
                    follower = new CopyFollower();
                    follower.StatusChanged += Forward;
                    follower.Start(settings);
                }
                else
                {
                    leader = new CopyLeader();
                    leader.StatusChanged += Forward;
                    leader.Start(settings);
                }
            }
            // Raised after the lock is released, so listeners run without holding gate.
            Forward();
        }

        public static void Stop()
        {
            lock (gate)
            {
                StopInternal();
                settings.enabled = false;
                settings.Save();
            }
            Forward();
        }

        private static void StopInternal()
        {
            // The handler is detached before Stop, so the Emit raised inside the engine's Stop is
            // not forwarded; the public caller forwards once afterwards.
            if (leader != null) { leader.StatusChanged -= Forward; leader.Stop(); leader = null; }
            if (follower != null) { follower.StatusChanged -= Forward; follower.Stop(); follower = null; }
        }

        public static void Flatten()
        {
            lock (gate)
            {
                if (leader != null) leader.Flatten();
                if (follower != null) follower.Flatten();
            }
        }

        public static Dictionary<string, object> Status()
        {
            lock (gate)
            {
                // Only one hub engine exists at a time, so at most one of these branches can
                // apply.
                if (leader != null) return leader.Status();
                if (follower != null) return follower.Status();
            }
            // Default reply when no hub engine is running, with the same "t" tag the engines use.
            return new Dictionary<string, object> { { "t", "status" }, { "running", false }, { "connected", false } };
        }

        // --------------------- COPIERE LOCALA (gestiune mai multe conturi) ---------------------
        //
        // Motorul "local" e independent de motoarele hub (leader/follower) si pot rula impreuna.

        public static LocalCopySettings LocalSettings
        {
            // Same reference semantics as Settings: ApplyLocalSettings and StartLocal(dict) swap
            // the object, while StartLocal and StopLocal change only its enabled flag.
            get { lock (gate) return localSettings; }
        }

        public static void ApplyLocalSettings(IDictionary<string, object> dict)
        {
            bool wasRunning;
            lock (gate)
            {
                localSettings = LocalCopySettings.FromDict(dict);
                localSettings.Save();
                // Captured under the lock; the restart below runs after release because StartLocal
                // takes the lock itself.
                wasRunning = local != null;
            }
            if (wasRunning)
            {
                // Motor in plina copiere: repornirea aplica lista noua si prin ea inceperea copierii.
                StartLocal();
            }
        }

        /// <summary>Salveaza lista de conturi-tinta SI porneste copierea LOCALA.</summary>
        public static void StartLocal(IDictionary<string, object> dict)
        {
            lock (gate)
            {
                localSettings = LocalCopySettings.FromDict(dict);
                localSettings.Save();
            }
            // The new list is saved before the restart, so StartLocal reads it from localSettings.
            StartLocal();
        }

        public static void StartLocal()
        {
            lock (gate)
            {
                // F5: vezi Start(). Repornire completa.
                StopLocalInternal();
                localSettings.enabled = true;
                localSettings.Save();
                local = new CopyLocal();
                local.StatusChanged += Forward;
                // Cand AddOn-ul ruleaza ca follower pe hub, contul lui e transmis motorului local.
                var clientAcc = (follower != null && settings.role == "follower") ? settings.accountId : null;
                local.Start(localSettings, clientAcc);
            }
            Forward();
        }

        public static void StopLocal()
        {
            lock (gate)
            {
                StopLocalInternal();
                localSettings.enabled = false;
                localSettings.Save();
            }
            Forward();
        }

        private static void StopLocalInternal()
        {
            if (local != null) { local.StatusChanged -= Forward; local.Stop(); local = null; }
        }

        public static void FlattenLocal()
        {
            lock (gate) { if (local != null) local.Flatten(); }
        }

        /// <summary>FLATTEN total: inchide TOATE pozitiile si anuleaza ordinele active in
        /// conturile pe care le gestioneaza AddOn-ul, IAR copierea RAMANE pornita.
        ///
        /// Dupa liderul hub, trei cai, in ordine:
        ///  1) conturile tinta ale motorului local;
        ///  2) contul follower-ului hub;
        ///  3) restul conturilor tranzactionabile, in paralel.</summary>
        public static void FlattenAll()
        {
            // Engine references are copied under the lock and used after it, so slow flatten calls
            // do not keep other callers waiting on gate.
            CopyLocal localEng;
            CopyLeader leaderEng;
            CopyFollower followerEng;
            string followerAcc = null;
            lock (gate)
            {
                localEng = local;
                leaderEng = leader;
                followerEng = follower;
                if (followerEng != null && settings.role == "follower") followerAcc = settings.accountId;
            }
            // The leader is flattened first and any failure is ignored so the remaining paths
            // still run.
            try { if (leaderEng != null) leaderEng.Flatten(); } catch { /* flatten is best-effort */ }

            // Se noteaza conturile deja tratate, ca sweep-ul sa nu lucreze degeaba pe ele.
            var handled = new HashSet<string>();
            if (localEng != null)
            {
                // FlattenTargets returns the account names it handled; they are excluded from the
                // sweep below.
                try { handled.UnionWith(localEng.FlattenTargets()); }
                catch (Exception e) { CopyLog.Err("flatten tinte locale: " + e.Message); }
            }
            if (followerEng != null)
            {
                // The follower account is marked handled only if Flatten did not throw, so a
                // failed follower flatten is retried directly by the sweep.
                try { followerEng.Flatten(); if (followerAcc != null) handled.Add(followerAcc); }
                catch (Exception e) { CopyLog.Err("flatten client hub: " + e.Message); }
            }

            // Totals are updated from several worker threads and are only read after
            // Parallel.ForEach returns.
            int closed = 0;
            var names = new List<string>();
            var sync = new object();   // Parallel.ForEach ruleaza iteratiile pe fire separate
            // Example: if tradable accounts A and B remain and A has 2 open positions while B has
            // none, closed ends at 2 and names holds only "A (2)".
            Parallel.ForEach(CopyTrade.TradableAccounts().Where(a => !handled.Contains(a.Name)), acc =>
            {
                try
                {
                    int c = CopyTrade.FlattenAccount(acc);
                    // Only accounts where something was closed are listed by name; accounts with
                    // zero are counted but not named.
                    lock (sync) { closed += c; if (c > 0) names.Add(acc.Name + " (" + c + ")"); }
                }
                catch (Exception e) { CopyLog.Err("flatten " + acc.Name + ": " + e.Message); }
            });
            CopyLog.Err("FLATTEN TOT: " + closed + " pozitii inchise direct" +
                        (names.Count > 0 ? " (" + string.Join(", ", names) + ")" : "") +
                        (handled.Count > 0 ? "; prin motor: " + string.Join(", ", handled) : "") +
                        "; ordinele active anulate. Copierea RAMANE pornita.");
            Forward();
        }

        /// <summary>Flatten manual PE UN SINGUR cont (inchide pozitiile + anuleaza ordinele active),
        /// copierea RAMANE pornita si conturile ramase nu sunt atinse.
        /// Calea e aceeasi ca la FlattenAll - motorul local, motorul de
        /// copiere sau cont propriu in terminal.</summary>
        public static void FlattenAccount(string accountId)
        {
            // Same snapshot-then-release pattern as FlattenAll; the first path that recognises the
            // account handles it and returns.
            CopyLocal localEng;
            CopyFollower followerEng;
            string followerAcc = null;
            lock (gate)
            {
                localEng = local;
                followerEng = follower;
                if (followerEng != null && settings.role == "follower") followerAcc = settings.accountId;
            }
            try
            {
                // FlattenTarget returns true only when the local engine treats accountId as one of
                // its targets; otherwise the next path is tried.
                if (localEng != null && localEng.FlattenTarget(accountId))
                {
                    CopyLog.Err("FLATTEN " + accountId + " (tinta, prin motor); copierea ramane pornita");
                    Forward();
                    return;
                }
                // Matches the hub follower only when the id equals the configured follower
                // account.
                if (followerEng != null && accountId == followerAcc)
                {
                    followerEng.Flatten();
                    CopyLog.Err("FLATTEN " + accountId + " (client hub)");
                    Forward();
                    return;
                }
                var acc = CopyTrade.FindAccount(accountId);
                // An unknown account only logs and returns, without raising StatusChanged.
                if (acc == null) { CopyLog.Err("FLATTEN " + accountId + ": contul nu exista"); return; }
                int c = CopyTrade.FlattenAccount(acc);
                CopyLog.Err("FLATTEN " + accountId + ": " + c + " pozitii inchise, ordinele active anulate");
            }
            catch (Exception e) { CopyLog.Err("FLATTEN " + accountId + ": " + e.Message); }
            Forward();
        }

        /// <summary>Pauza per cont: marcheaza tinta ca inactiva in setari si o trece in pauza
        /// in motorul local.</summary>
        public static void PauseTarget(string accountId, bool paused)
        {
            // The settings change is saved even when the local engine is not running, so the pause
            // persists into the next StartLocal.
            CopyLocal eng;
            lock (gate)
            {
                eng = local;
                foreach (var t in localSettings.targets)
                    if (t.accountId == accountId) t.enabled = !paused;
                localSettings.Save();
            }
            // The engine is told outside the lock, using the reference captured above.
            if (eng != null) eng.SetTargetPaused(accountId, paused);
            Forward();
        }

        /// <summary>Ajustare manuala la un cont-tinta, delegata motorului local.</summary>
        public static bool AdjustTarget(string accountId, string symbol, int step)
        {
            CopyLocal eng;
            lock (gate) eng = local;
            // Without a running local engine nothing is attempted and the call reports false.
            if (eng == null)
            {
                CopyLog.Err("ajustare " + accountId + ": copierea locala nu ruleaza");
                return false;
            }
            return eng.AdjustTarget(accountId, symbol, step);
        }

        public static Dictionary<string, object> LocalStatus()
        {
            lock (gate)
            {
                if (local != null) return local.Status();
            }
            return new Dictionary<string, object> { { "t", "localStatus" }, { "running", false } };
        }

        /// <summary>Opreste toate motoarele - apelat cand NinjaTrader se
        /// inchide sau cand AddOn-ul e descarcat.</summary>
        public static void Shutdown()
        {
            // any records whether something was running, so the log line is written only when
            // engines were actually stopped.
            bool any;
            lock (gate)
            {
                any = local != null || leader != null || follower != null;
                // Each stop sits in its own try, so a failure stopping the local engine does not
                // prevent stopping the hub engine.
                try { StopLocalInternal(); } catch { /* shutdown best-effort */ }
                try { StopInternal(); } catch { /* shutdown best-effort */ }
            }
            if (any) CopyLog.Write("motoarele oprite (descarcare AddOn / inchidere NinjaTrader)");
        }

        /// <summary>La pornirea AddOn-ului (sau la F5): porneste iarasi motoarele care erau
        /// pornite la momentul opririi.</summary>
        public static void MaybeAutostart()
        {
            bool hub, loc;
            // Both flags are read once under the lock, then each engine is started separately.
            lock (gate) { hub = settings.enabled; loc = localSettings.enabled; }
            if (hub)
            {
                // The hub engine starts first, so a follower already exists when StartLocal looks
                // for it and can pass its account to the local engine.
                try { Start(); }
                catch (Exception e) { CopyLog.Err("autostart hub: " + e.Message); }
            }
            if (loc)
            {
                // Runs even if the hub start failed, because that exception is caught above.
                try { StartLocal(); }
                catch (Exception e) { CopyLog.Err("autostart local: " + e.Message); }
            }
        }

        private static void Forward()
        {
            // The delegate is copied first, so a handler removed concurrently cannot leave a null
            // to invoke; listener exceptions are swallowed.
            var h = StatusChanged;
            if (h != null) { try { h(); } catch { /* UI listener errors are not engine errors */ } }
        }
    }

    /// <summary>
    /// AddOn-urile NinjaScript se recompileaza la fiecare build (F5): static-ele AddOn-ului
    /// se pierd, dar handler-ele instantei vechi pot ramane atasate.
    ///
    /// Instanta care detine copierea se marcheaza prin AppDomain.SetData pe un slot. O instanta
    /// noua revendica slotul, iar cea veche vede ca nu-l mai detine si se opreste singura.
    /// </summary>
    internal sealed class InstanceGuard
    {
        /// <summary>
        /// Fixed key in AppDomain data shared by every compiled instance that uses the same slot
        /// name.
        /// </summary>
        private readonly string slot;
        /// <summary>
        /// Random per instance, so each new instance's Claim overwrites the mark of any earlier
        /// one.
        /// </summary>
        private readonly string token = Guid.NewGuid().ToString("N");

        public InstanceGuard(string slot)
        {
            this.slot = slot;
        }

        /// <summary>Ma declar detinator al copierii; instantele vechi se vor opri singure.</summary>
        public void Claim()
        {
            // Unconditional overwrite: the latest instance to claim always becomes the owner.
            try { AppDomain.CurrentDomain.SetData(slot, token); }
            catch { /* best-effort */ }
        }

        /// <summary>Adevarat cat timp nicio alta instanta nu a revendicat acest slot.</summary>
        public bool Owns()
        {
            // False until Claim has run, and false once another instance has claimed; if the
            // lookup itself throws, the instance keeps acting as owner.
            try { return AppDomain.CurrentDomain.GetData(slot) as string == token; }
            catch { return true; }
        }

        /// <summary>Eliberez proprietatea doar daca inca o detin.</summary>
        public void Release()
        {
            try
            {
                // Clearing only while still owner keeps an old instance's Stop from erasing the
                // claim of the newer one.
                if (Owns()) AppDomain.CurrentDomain.SetData(slot, null);
            }
            catch { /* fara efect */ }
        }
    }

    /// <summary>
    /// Follower-ul: urmareste pozitiile liderului primite de la hub si corecteaza contul
    /// propriu prin diferenta (tinta scalata minus pozitia locala si ordinele in zbor).
    /// </summary>
    internal sealed class CopyFollower
    {
        /// <summary>
        /// One hub connection per follower; its handlers are attached in Start and detached in
        /// Stop.
        /// </summary>
        private readonly CopyHubClient hub = new CopyHubClient();
        /// <summary>
        /// Guards the symbol maps and the ignored set; hub messages and account events both take it
        /// before touching them.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Leader positions keyed by upper-case leader symbol; replaced with a new map rather than
        /// cleared, so Status can count it without the lock.
        /// </summary>
        private Dictionary<string, WirePosition> target = new Dictionary<string, WirePosition>();
        /// <summary>
        /// Last leader quantity seen per leader symbol; Reconcile runs only when an incoming
        /// quantity differs from it.
        /// </summary>
        private readonly Dictionary<string, int> lastLeaderQty = new Dictionary<string, int>();
        /// <summary>
        /// Leader stop/take-profit signature per leader symbol, used to notice when the leader
        /// moved its levels.
        /// </summary>
        private readonly Dictionary<string, string> lastLeaderBrackets = new Dictionary<string, string>();
        /// <summary>
        /// Signature of the levels last applied, keyed by follower symbol and taken after the
        /// invert swap; removed on failure or rejection so the next attempt re-applies.
        /// </summary>
        private readonly Dictionary<string, string> appliedBrackets = new Dictionary<string, string>();
        /// <summary>
        /// Signed own position per upper-case master instrument name: positive long, negative
        /// short, absent when flat.
        /// </summary>
        private readonly Dictionary<string, int> localQty = new Dictionary<string, int>();
        /// <summary>
        /// Signed quantity submitted but not yet seen in a position update; each position update
        /// for the symbol resets it to zero.
        /// </summary>
        private readonly Dictionary<string, int> inflight = new Dictionary<string, int>();
        /// <summary>
        /// Leader symbols already open when the baseline was taken; they are not copied until the
        /// leader goes flat on them.
        /// </summary>
        private HashSet<string> ignored = new HashSet<string>();
        private CopySettings cfg;
        private NinjaTrader.Cbi.Account account;
        private bool initialized, running;
        /// <summary>
        /// Slot name shared with any other follower instance, so a newer instance's claim retires
        /// this one.
        /// </summary>
        private readonly InstanceGuard guard = new InstanceGuard("CopyTradingNT.HubOwner");
        private bool leaderOnline;
        /// <summary>
        /// Timestamp from the last snapshot or state message; 0 when the message carried none.
        /// </summary>
        private long? lastUpdate;
        /// <summary>
        /// Local calendar day on which the daily-loss pause began; Reconcile lifts the pause once
        /// the day differs.
        /// </summary>
        private string pausedDay = DayKey();
        /// <summary>
        /// 0 or 1, switched atomically by Retire.
        /// </summary>
        private int retired;
        /// <summary>
        /// paused takes precedence over detail in Status, so the pause reason stays visible until
        /// it is lifted.
        /// </summary>
        private string detail, paused;

        /// <summary>
        /// Dupa F5 handler-ele instantei vechi pot ramane atasate. Odata ce detectez ca alta
        /// instanta detine slotul, ma opresc o singura data (handler-ele + conexiune).
        /// </summary>
        private void Retire()
        {
            // Exchange makes the body run once even when message, position and order handlers all
            // detect the lost ownership at the same moment.
            if (Interlocked.Exchange(ref retired, 1) == 1) return;   // deja retrasa
            CopyLog.Err("[client] instanta veche (de dinainte de F5) a fost inlocuita de una noua -> ma opresc singura");
            try { Stop(); } catch { /* idempotent */ }
        }

        public event Action StatusChanged;

        public Dictionary<string, object> Status()
        {
            // Read without the lock; symbols counts leader positions with a non-zero quantity,
            // including ones still ignored.
            return new Dictionary<string, object>
            {
                { "t", "status" }, { "running", running }, { "connected", hub.Connected },
                { "leaderOnline", leaderOnline },
                { "symbols", target.Values.Count(p => p.qty != 0) }, { "lastUpdate", lastUpdate },
                { "detail", paused ?? detail }
            };
        }

        private void Emit()
        {
            var h = StatusChanged;
            if (h != null) h();
        }

        public bool Start(CopySettings settings)
        {
            // Stopping first detaches any handlers from an earlier run, so they are never attached
            // twice.
            Stop();
            cfg = settings;
            account = CopyTrade.FindAccount(cfg.accountId);
            // On either early return running stays false and no handlers are attached, with the
            // reason left in detail for Status.
            if (account == null)
            {
                detail = "contul " + cfg.accountId + " nu exista / nu e conectat";
                CopyLog.Err(detail);
                Emit();
                return false;
            }
            if (string.IsNullOrEmpty(cfg.groupId))
            {
                detail = "lipseste codul grupului";
                CopyLog.Err(detail);
                Emit();
                return false;
            }
            running = true;
            detail = null;
            paused = null;
            // Claimed before handlers are attached, so Owns is already true when the first event
            // arrives.
            guard.Claim();   // revendic slotul: instanta veche (de dinainte de F5) se va retrage

            // Pozitiile deja deschise ale liderului la conectare se IGNORA: primul snapshot
            // devine referinta, apoi doar schimbarile liderului se copiaza.
            ResetBaseline();
            SeedLocal();
            hub.OnOpen += OnOpen;
            hub.OnClosed += OnClosed;
            hub.OnMessage += OnMessage;
            account.PositionUpdate += OnPositionUpdate;
            account.OrderUpdate += OnOrderUpdate;
            string url = HubUrl.Follower(cfg.hub, cfg.groupId);
            CopyLog.Write("[client] conectare la " + cfg.groupId);
            hub.Start(url);
            Emit();
            return true;
        }

        public void Stop()
        {
            if (running) CopyLog.Write("[client] oprit");
            running = false;
            // Release clears the slot only if this instance still owns it.
            guard.Release();
            try
            {
                if (account != null)
                {
                    account.PositionUpdate -= OnPositionUpdate;
                    account.OrderUpdate -= OnOrderUpdate;
                }
            }
            catch { /* shutdown best-effort */ }
            hub.OnOpen -= OnOpen;
            hub.OnClosed -= OnClosed;
            hub.OnMessage -= OnMessage;
            hub.Stop();
            leaderOnline = false;
            Emit();
        }

        public void Flatten()
        {
            lock (gate) CloseAll("inchidere manuala");
        }

        private void ResetBaseline()
        {
            lock (gate)
            {
                // localQty is not cleared here; SeedLocal rebuilds it straight after, from the
                // account's current positions.
                target = new Dictionary<string, WirePosition>();
                lastLeaderQty.Clear();
                lastLeaderBrackets.Clear();
                appliedBrackets.Clear();
                inflight.Clear();
                ignored = new HashSet<string>();
                initialized = false;
            }
        }

        // ----------- hub events -----------

        private void OnOpen()
        {
            // A reconnect clears the last close reason.
            detail = null;
            CopyLog.Ok("[client] conectat la grupul " + cfg.groupId);
            Emit();
        }

        private void OnClosed(string d)
        {
            // The close reason becomes the status detail, and the leader is shown offline until a
            // welcome or leader message says otherwise.
            detail = d;
            leaderOnline = false;
            Emit();
        }

        private void OnMessage(IDictionary<string, object> m)
        {
            // Instanta veche (de dinainte de F5): handler-ul ei e inca atasat la WebSocket -> se retrage.
            if (!guard.Owns()) { Retire(); return; }
            object t;
            if (!m.TryGetValue("t", out t)) return;
            // Message types other than the five below are ignored.
            switch (Convert.ToString(t))
            {
                case "welcome":
                    object lo;
                    // True only when the key exists, is not null and converts to true; any other
                    // case shows the leader offline.
                    leaderOnline = m.TryGetValue("leaderOnline", out lo) && lo != null && Convert.ToBoolean(lo);
                    Emit();
                    break;
                case "snapshot":
                case "state":
                    // Snapshot and state are handled alike; after a reset, whichever arrives first
                    // becomes the baseline.
                    OnHubState(ParsePositions(m), GetLong(m, "ts"));
                    break;
                case "flatten":
                    CopyLog.Write("[client] liderul a trimis flatten");
                    lock (gate)
                    {
                        // Zeroing the remembered quantities makes the next state with a non-zero
                        // leader quantity count as a change.
                        foreach (var s in target.Keys.ToList()) lastLeaderQty[s] = 0;
                        // A new map, not Clear: Status counts the old one without the lock.
                        target = new Dictionary<string, WirePosition>();
                        appliedBrackets.Clear();
                        lastLeaderBrackets.Clear();
                        // Closes every open position on the account while still under the lock.
                        CloseAll("lider: flatten");
                    }
                    Emit();
                    break;
                case "leader":
                    object lo2;
                    leaderOnline = m.TryGetValue("online", out lo2) && lo2 != null && Convert.ToBoolean(lo2);
                    Emit();
                    break;
                case "error":
                    object em;
                    detail = m.TryGetValue("message", out em) ? Convert.ToString(em) : "eroare hub";
                    CopyLog.Err("[client] respins: " + detail);
                    Emit();
                    break;
            }
        }

        private void OnHubState(List<WirePosition> positions, long ts)
        {
            lock (gate)
            {
                // Recorded before the baseline check, so the first message also sets it.
                lastUpdate = ts;
                var newMap = new Dictionary<string, WirePosition>();
                foreach (var p in positions)
                {
                    if (string.IsNullOrEmpty(p.symbol)) continue;
                    // Symbols are upper-cased here so all leader-symbol maps share one key form; a
                    // later entry with the same symbol replaces an earlier one.
                    p.symbol = p.symbol.ToUpperInvariant();
                    newMap[p.symbol] = p;
                }

                if (!initialized)
                {
                    // First state after a reset: quantities are recorded as the reference and
                    // non-zero ones become ignored, and no order is sent.
                    ignored = new HashSet<string>();
                    foreach (var kv in newMap)
                    {
                        lastLeaderQty[kv.Key] = kv.Value.qty;
                        if (kv.Value.qty != 0) ignored.Add(kv.Key);
                    }
                    target = newMap;
                    initialized = true;
                    if (ignored.Count > 0)
                        CopyLog.Write("[client] urmaresc de acum; pozitiile deja deschise (" +
                                      string.Join(", ", ignored) + ") nu se preiau pana se inchid");
                    Emit();
                    return;
                }

                // The union of old and new keys makes a symbol missing from the new message read
                // as quantity 0; e.g. old {NQ:2} and new {ES:1} closes NQ and opens ES.
                var syms = new HashSet<string>(target.Keys);
                foreach (var k in newMap.Keys) syms.Add(k);
                target = newMap;
                foreach (var sym in syms) OnLeaderSymbol(sym);
            }
            Emit();
        }

        /// <summary>
        /// Example: NQ ignored at 3; the leader goes to 1, the quantity is recorded and nothing is
        /// sent; at 0 NQ leaves ignored; at 2 Reconcile runs and the scaled 2 is bought.
        /// </summary>
        private void OnLeaderSymbol(string sym)
        {
            WirePosition np;
            target.TryGetValue(sym, out np);
            int qty = np != null ? np.qty : 0;

            int prev;
            lastLeaderQty.TryGetValue(sym, out prev);
            if (qty != prev)
            {
                lastLeaderQty[sym] = qty;
                if (ignored.Contains(sym))
                {
                    // Pozitia veche e inchisa -> de acum incolo se copiaza.
                    if (qty == 0)
                    {
                        // Removal happens only at 0, so a leader position held since the baseline
                        // is never partly copied.
                        ignored.Remove(sym);
                        CopyLog.Write("[client] " + sym + ": pozitia veche a liderului s-a inchis, de acum se copiaza");
                    }
                    return;
                }
                else
                {
                    // Reconcile reads the new leader quantity from target, which the caller has
                    // already replaced.
                    Reconcile(sym);
                }
            }
            // Checked again because a symbol can still be ignored here after an unchanged
            // quantity.
            if (ignored.Contains(sym)) return;

            // Flat gives "|"; otherwise "sl|tp" in invariant culture with an empty side for a
            // missing level, e.g. stop 18000.5 and no target gives "18000.5|".
            string sig = qty == 0 ? "|"
                : (np != null && np.stopLoss.HasValue ? np.stopLoss.Value.ToString(CultureInfo.InvariantCulture) : "") + "|" +
                  (np != null && np.takeProfit.HasValue ? np.takeProfit.Value.ToString(CultureInfo.InvariantCulture) : "");
            string last;
            lastLeaderBrackets.TryGetValue(sym, out last);
            if (last != sig)
            {
                lastLeaderBrackets[sym] = sig;
                // Levels are pushed only when the signature changed and copyBrackets is on;
                // position updates also re-apply them.
                if (qty != 0 && cfg.copyBrackets) ApplyBracketsFor(sym);
            }
            // On a flat leader both signatures are dropped, so the levels of the next position are
            // applied afresh.
            if (qty == 0)
            {
                lastLeaderBrackets.Remove(sym);
                appliedBrackets.Remove(MapSymbol(sym));
            }
        }

        // ----------- Reconcile: diferenta, nu replay -----------

        private void Reconcile(string leaderSym)
        {
            // While paused on the daily loss limit no corrective orders are sent; a new day lifts
            // the pause.
            if (paused != null && pausedDay != DayKey()) { paused = null; CopyLog.Write("[client] zi noua, pauza ridicata"); }
            // The day check above runs first, so the first call on a new day both lifts the pause
            // and goes on to reconcile.
            if (paused != null) return;
            string fSym = MapSymbol(leaderSym);
            WirePosition np;
            target.TryGetValue(leaderSym, out np);
            int leaderQty = np != null ? np.qty : 0;
            // Scaled leader quantity, also inverted when invert is set, for example leader 5 at
            // multiplier 0.5 with default rounding gives 2.
            int want = Scale(leaderQty);

            int lq;
            localQty.TryGetValue(fSym, out lq);
            int infl;
            inflight.TryGetValue(fSym, out infl);
            // In-flight quantity counts as already held: want 2, local 1, in flight 1 gives delta
            // 0 and no order.
            int delta = want - (lq + infl);
            if (delta == 0) return;

            // Apelat doar din lock.
            NinjaTrader.Cbi.Position pos = LocalPositionFor(fSym);
            // An open position's instrument is reused; otherwise the leader contract is mapped and
            // resolved, with fSym passed as a second argument.
            NinjaTrader.Cbi.Instrument instr = pos != null ? pos.Instrument
                : CopyTrade.Resolve(MapContract(leaderSym, np != null ? np.contract : null), fSym);
            if (instr == null) { CopyLog.Err("[client] nu gasesc instrumentul pentru " + fSym); return; }

            // With the leader flat and a position open, the resolved position is closed rather
            // than sending delta as a market order; if no position is found, the market order
            // below is used instead.
            if (want == 0 && pos != null)
            {
                // Inchide strict pozitia rezolvata de LocalPositionFor.
                inflight[fSym] = infl + delta;
                // In flight becomes infl + delta, i.e. minus the local quantity, until a position
                // update arrives; it is restored if the close throws.
                try
                {
                    CopyTrade.ClosePosition(account, pos);
                    CopyLog.Write("[client] inchid " + fSym + " (lider flat)");
                }
                catch (Exception e) { inflight[fSym] = infl; CopyLog.Err("[client] inchidere " + fSym + " esuata: " + e.Message); }
                return;
            }

            // Positive delta buys and negative sells, e.g. delta -3 sells 3.
            var action = delta > 0 ? NinjaTrader.Cbi.OrderAction.Buy : NinjaTrader.Cbi.OrderAction.Sell;
            // Recorded before submitting, so an overlapping reconcile already counts it; restored
            // to the old value if the submit throws.
            inflight[fSym] = infl + delta;
            try
            {
                CopyTrade.SubmitMarket(account, instr, action, Math.Abs(delta));
                CopyLog.Write("[client] " + (delta > 0 ? "buy " : "sell ") + Math.Abs(delta) + " " + fSym +
                              " (tinta " + want + ", lider " + leaderQty + ")");
            }
            catch (Exception e) { inflight[fSym] = infl; CopyLog.Err("[client] " + fSym + " esuat: " + e.Message); }
        }

        private NinjaTrader.Cbi.Position LocalPositionFor(string fSym)
        {
            // Matches by upper-case master instrument name only, so the first open position of any
            // expiry for that base is returned.
            foreach (var p in CopyTrade.PositionsOf(account))
            {
                if (p.Quantity == 0 || p.MarketPosition == NinjaTrader.Cbi.MarketPosition.Flat) continue;
                if (p.Instrument.MasterInstrument.Name.ToUpperInvariant() != fSym) continue;
                return p;
            }
            return null;
        }

        private void ApplyBracketsFor(string leaderSym)
        {
            WirePosition np;
            target.TryGetValue(leaderSym, out np);
            // Nothing is applied while the leader is flat or the symbol is unknown.
            if (np == null || np.qty == 0) return;
            string fSym = MapSymbol(leaderSym);
            NinjaTrader.Cbi.Instrument instr = CopyTrade.Resolve(MapContract(leaderSym, np.contract), fSym);
            if (instr == null) return;
            var pos = CopyTrade.PositionFor(account, instr);
            // Levels are applied only once this account holds a non-zero position on the resolved
            // instrument.
            if (pos == null || pos.Quantity == 0) return;

            // With invert the leader's take-profit becomes the stop and its stop becomes the
            // target; NaN marks a missing level.
            double sl = (cfg.invert ? np.takeProfit : np.stopLoss) ?? double.NaN;
            double tp = (cfg.invert ? np.stopLoss : np.takeProfit) ?? double.NaN;
            string sig = (double.IsNaN(sl) ? "" : sl.ToString(CultureInfo.InvariantCulture)) + "|" +
                         (double.IsNaN(tp) ? "" : tp.ToString(CultureInfo.InvariantCulture));
            string last;
            appliedBrackets.TryGetValue(fSym, out last);
            // The same levels are not sent twice for one follower symbol.
            if (last == sig) return;
            appliedBrackets[fSym] = sig;

            try
            {
                CopyTrade.ApplyBrackets(account, pos, sl, tp);
                CopyLog.Write("[client] " + fSym + " SL " + (double.IsNaN(sl) ? "-" : sl.ToString()) +
                              " / TP " + (double.IsNaN(tp) ? "-" : tp.ToString()));
            }
            catch (Exception e)
            {
                // Forgetting the signature lets the next leader state or position update try
                // again.
                appliedBrackets.Remove(fSym);
                CopyLog.Err("[client] SL/TP " + fSym + ": " + e.Message);
            }
        }

        private void CloseAll(string why)
        {
            // Acts on every open position of the account, whatever opened it, and logs each
            // failure without stopping the loop.
            foreach (var p in CopyTrade.PositionsOf(account))
            {
                if (p.Quantity == 0 || p.MarketPosition == NinjaTrader.Cbi.MarketPosition.Flat) continue;
                try
                {
                    CopyTrade.ClosePosition(account, p);
                    CopyLog.Write("[client] inchis " + p.Instrument.MasterInstrument.Name + " (" + why + ")");
                }
                catch (Exception e) { CopyLog.Err("[client] inchidere esuata: " + e.Message); }
            }
        }

        private void SeedLocal()
        {
            lock (gate)
            {
                localQty.Clear();
                foreach (var p in CopyTrade.PositionsOf(account))
                {
                    if (p.Quantity == 0 || p.MarketPosition == NinjaTrader.Cbi.MarketPosition.Flat) continue;
                    string s = p.Instrument.MasterInstrument.Name.ToUpperInvariant();
                    // Short positions are stored negative, so localQty uses the same sign
                    // convention as leader quantities.
                    localQty[s] = p.MarketPosition == NinjaTrader.Cbi.MarketPosition.Short ? -p.Quantity : p.Quantity;
                }
            }
        }

        private void OnPositionUpdate(object sender, NinjaTrader.Cbi.PositionEventArgs e)
        {
            // An instance replaced by a newer build retires on its first account event.
            if (!guard.Owns()) { Retire(); return; }   // instanta veche nu mai mute nimic
            try
            {
                lock (gate)
                {
                    var pos = e.Position;
                    string s = pos.Instrument.MasterInstrument.Name.ToUpperInvariant();
                    var mp = pos.MarketPosition;
                    int signed;
                    if (mp == NinjaTrader.Cbi.MarketPosition.Flat) signed = 0;
                    else if (mp == NinjaTrader.Cbi.MarketPosition.Short) signed = -pos.Quantity;
                    else signed = pos.Quantity;

                    // Flat removes the entry instead of storing 0; a missing key reads as 0 in
                    // Reconcile anyway.
                    if (signed == 0) localQty.Remove(s);
                    else localQty[s] = signed;
                    // The position now includes the fills, so nothing is counted as in flight for
                    // this symbol any longer.
                    inflight[s] = 0;

                    CopyTrade.SyncExits(account, pos.Instrument);

                    if (cfg.copyBrackets && signed != 0)
                    {
                        // Brackets are re-applied only when the mapped leader symbol is being
                        // followed and not ignored.
                        string leaderSym = cfg.LeaderSymbolFor(s);
                        if (leaderSym != null && target.ContainsKey(leaderSym) && !ignored.Contains(leaderSym))
                            ApplyBracketsFor(leaderSym);
                    }
                    // Evaluated on every position update while still under the lock.
                    CheckDailyLoss();
                }
                // Raised outside the lock; any exception in the block is only logged.
                Emit();
            }
            catch (Exception ex) { CopyLog.Err("[client] onPosition: " + ex.Message); }
        }

        private void OnOrderUpdate(object sender, NinjaTrader.Cbi.OrderEventArgs e)
        {
            if (!guard.Owns()) { Retire(); return; }   // instanta veche nu mai mute nimic
            try
            {
                if (e.Order == null) return;
                string nm = e.Order.Name ?? "";
                // Orders that CopyTrade.IsOurs does not accept are ignored.
                if (!CopyTrade.IsOurs(e.Order)) return;

                if (e.OrderState == NinjaTrader.Cbi.OrderState.Rejected)
                {
                    // The broker comment is preferred; the error code is used only when the
                    // comment is empty.
                    string reason = !string.IsNullOrEmpty(e.Comment) ? e.Comment : e.Error.ToString();
                    string oInstr = e.Order.Instrument != null ? e.Order.Instrument.MasterInstrument.Name : "";
                    CopyLog.Err("[client] RESPINS " + nm + " " + oInstr + " @ " +
                                (e.StopPrice != 0 ? e.StopPrice : e.LimitPrice).ToString(CultureInfo.InvariantCulture) + " : " + reason);
                    // Dropping the applied signature makes the next bracket attempt for this
                    // instrument resend the levels.
                    lock (gate) appliedBrackets.Remove(oInstr.ToUpperInvariant());
                }
            }
            catch { /* best-effort */ }
        }

        private void CheckDailyLoss()
        {
            // A limit of 0 or less turns the check off, and an active pause is not evaluated
            // again.
            if (cfg.dailyLossLimit <= 0 || paused != null) return;
            double pnl;
            try
            {
                pnl = account.Get(NinjaTrader.Cbi.AccountItem.RealizedProfitLoss, NinjaTrader.Cbi.Currency.UsDollar) +
                      account.Get(NinjaTrader.Cbi.AccountItem.UnrealizedProfitLoss, NinjaTrader.Cbi.Currency.UsDollar);
            }
            catch { return; }   // pnl indisponibil la acest tick - nu putem evalua limita
            // Example: limit 500 and realized plus unrealized equal to -520 pauses copying for the
            // day and closes every open position on the account.
            if (pnl <= -cfg.dailyLossLimit)
            {
                paused = "pauza: pierdere zilnica " + pnl.ToString("0.##") + " <= -" + cfg.dailyLossLimit;
                pausedDay = DayKey();
                CopyLog.Err("[client] " + paused + "; inchid pozitiile copiate");
                CloseAll("limita de pierdere");
            }
        }

        // ----------- mapping -----------

        /// <summary>Cantitatea follower-ului = liderul scalat (fix sau multiplicator), rotunjit,
        /// plafonat la maxQty si eventual inversat.</summary>
        private int Scale(int qty)
        {
            // Zero stays zero, so a flat leader always means a flat target.
            if (qty == 0) return 0;
            int sign = Math.Sign(qty);
            int abs = Math.Abs(qty);
            // With "fixed" the size ignores the leader quantity; any non-zero leader gives
            // fixedQty with the leader's sign.
            double raw = cfg.sizing == "fixed" ? cfg.fixedQty : abs * cfg.multiplier;
            // The 1e-9 nudge keeps floating error from changing the step, so 2.9999999999 floors
            // to 3 and 3.0000000001 ceils to 3; default rounding is Math.Round, so 2.5 becomes 2.
            int s = cfg.sizing == "fixed" ? cfg.fixedQty
                  : cfg.rounding == "floor" ? (int)Math.Floor(raw + 1e-9)
                  : cfg.rounding == "ceil" ? (int)Math.Ceiling(raw - 1e-9)
                  : (int)Math.Round(raw);
            // Example: leader -3, multiplier 1.5, floor gives -4; maxQty 3 caps that to -3, and
            // invert turns it into +3.
            if (cfg.maxQty > 0) s = Math.Min(s, cfg.maxQty);
            return sign * (cfg.invert ? -1 : 1) * s;
        }

        private string MapSymbol(string sym)
        {
            return cfg.MapSymbol(sym);
        }

        /// <summary>Contractul liderului, dar cu baza mapata: NQ 06-26 -> MNQ 06-26.</summary>
        private string MapContract(string sym, string contract)
        {
            // Example: NQ mapped to MNQ with contract "NQ 06-26" returns "MNQ 06-26"; with no
            // mapping the contract is returned unchanged.
            if (string.IsNullOrEmpty(contract)) return null;
            string mapped = MapSymbol(sym);
            if (mapped == sym.ToUpperInvariant()) return contract;
            string up = contract.ToUpperInvariant();
            string prefix = sym.ToUpperInvariant() + " ";
            // A contract that does not start with the symbol and a space gives null, so Resolve
            // gets only the mapped symbol.
            return up.StartsWith(prefix) ? mapped + contract.Substring(sym.Length) : null;
        }

        // ----------- helpers -----------

        private static List<WirePosition> ParsePositions(IDictionary<string, object> m)
        {
            // Returns an empty list when positions is missing or not enumerable; items that are
            // not dictionaries or have no symbol are skipped.
            var list = new List<WirePosition>();
            object raw;
            if (!m.TryGetValue("positions", out raw)) return list;
            var items = raw as IEnumerable;
            if (items == null) return list;
            foreach (var item in items)
            {
                var d = item as IDictionary<string, object>;
                if (d == null) continue;
                var p = new WirePosition
                {
                    symbol = GetStr(d, "symbol"),
                    qty = (int)Math.Round(GetDouble(d, "qty", 0)),
                    avgPrice = GetDouble(d, "avgPrice", 0),
                    contract = GetStr(d, "contract")
                };
                // Levels are set only when the key is present and not null; a value that does not
                // convert becomes NaN.
                if (d.ContainsKey("stopLoss") && d["stopLoss"] != null) p.stopLoss = GetDouble(d, "stopLoss");
                if (d.ContainsKey("takeProfit") && d["takeProfit"] != null) p.takeProfit = GetDouble(d, "takeProfit");
                if (!string.IsNullOrEmpty(p.symbol)) list.Add(p);
            }
            return list;
        }

        private static string GetStr(IDictionary<string, object> d, string k)
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return null;
            return Convert.ToString(v);
        }

        private static double GetDouble(IDictionary<string, object> d, string k, double def = double.NaN)
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return def;
            // Numbers convert in invariant culture; an unconvertible value returns the default,
            // NaN unless one is given.
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return def; }
        }

        private static long GetLong(IDictionary<string, object> d, string k)
        {
            object v;
            // Missing, null or unconvertible values give 0, which then becomes lastUpdate.
            if (!d.TryGetValue(k, out v) || v == null) return 0L;
            try { return Convert.ToInt64(v); }
            catch { return 0L; }
        }

        private static string DayKey()
        {
            // Local year-month-day without zero padding, compared only for equality with
            // pausedDay.
            var now = DateTime.Now;
            return now.Year + "-" + now.Month + "-" + now.Day;
        }
    }
}
