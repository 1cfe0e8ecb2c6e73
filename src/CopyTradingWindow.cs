/*
 * Hosts an HTML control page for copy trading inside a NinjaTrader window and relays between that
 * page and CopyEngine. The page sends JSON messages with a "cmd" field, and OnWebMessage turns
 * each one into a CopyEngine call. Outgoing JSON carries a "t" type field and always goes through
 * Post, which moves delivery onto the WebView's dispatcher thread. After the WebView is ready, a
 * one-second timer rebuilds the account dashboard, while engine status changes and log lines are
 * forwarded as their events fire. The window's size and position are kept in a JSON file under
 * CopySettings.Dir, read back in the constructor and written on close.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Tools;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The window has no XAML: its whole content is one WebView2 control inside a Grid, and all
    /// visible UI comes from the PAGE markup.
    /// </summary>
    public class CopyTradingWindow : NTWindow
    {
        /// <summary>
        /// Created in the constructor and set to null after disposal in OnClosed; Post and PostRaw
        /// test it for null, so events that arrive after the window closes send nothing.
        /// </summary>
        private WebView2 webView;
        /// <summary>
        /// Set to true only after the core WebView2 exists and the message handler is attached.
        /// Post and PushDashboard return at once while it is false, so nothing is pushed at a page
        /// that cannot receive it yet.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Created in OnLoaded on the UI thread, so its Tick handler and PushDashboard run on that
        /// thread; it is stopped and cleared in OnClosed.
        /// </summary>
        private DispatcherTimer dashTimer;
        /// <summary>
        /// Account names joined with "|" at the last SendAccounts, for example "Sim101|Sim102";
        /// PushDashboard rebuilds the same string each tick and resends the account lists when the
        /// two differ.
        /// </summary>
        private string lastAccountKey;
        /// <summary>
        /// One serializer shared by OnWebMessage for incoming JSON and by Post for outgoing JSON.
        /// </summary>
        private readonly JavaScriptSerializer ser = new JavaScriptSerializer();

        /// <summary>
        /// Sets the default size, applies any saved bounds, builds the visual tree and wires the
        /// lifetime events; no WebView2 work happens here.
        /// </summary>
        public CopyTradingWindow()
        {
            Caption = "Copy Trading";
            Width = 1108;
            Height = 953;
            // Runs after the default size is set, so a valid saved size replaces 1108 by 953,
            // while a missing or unreadable file leaves the defaults.
            RestoreBounds();

            // The Grid holds the WebView as its only child, so the browser fills the whole client
            // area.
            var grid = new System.Windows.Controls.Grid();
            webView = new WebView2();
            grid.Children.Add(webView);
            Content = grid;

            // WebView2 environment creation and navigation are asynchronous and run in OnLoaded,
            // not in the constructor.
            Loaded += OnLoaded;
            // Closed saves the bounds and detaches from the static engine and log events.
            Closed += OnClosed;
        }

        // ---------------------------------------------------------------
        //  init WebView2
        // ---------------------------------------------------------------
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A failure anywhere in creating the environment, attaching the handler or navigating
            // is logged and shown in a message box, and the window stays open with an empty
            // browser area.
            try
            {
                // The browser's user data folder is kept next to the add-on settings;
                // CreateDirectory does nothing when the folder already exists.
                string udf = Path.Combine(CopySettings.Dir, "WebView2");
                Directory.CreateDirectory(udf);
                // A null browser folder makes WebView2 use the installed runtime, and null options
                // use its defaults.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, udf, null);
                // CoreWebView2 stays null until this call finishes, so the handler line below has
                // to come after it.
                await webView.EnsureCoreWebView2Async(env);
                // The handler is attached before Navigate so the page's first "ready" message,
                // posted while the page script starts up, is not lost.
                webView.CoreWebView2.WebMessageReceived += OnWebMessage;

                // ready becomes true before the page loads; anything posted between now and the
                // page's own listener setup may arrive before the page can handle it, and the
                // "ready" reply below resends the full state.
                ready = true;
                // Both are static events raised from outside this window; their handlers call
                // Post, which moves delivery onto the UI thread.
                CopyEngine.StatusChanged += OnEngineStatus;
                CopyLog.LineLogged += OnLogLine;

                // dashboard: re-trimit periodic `dashboard` (balante/P&L se misca singure)
                dashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
                // Balances, P&L and positions change without any engine event, so the dashboard is
                // rebuilt and resent once a second.
                dashTimer.Tick += (s, a) => { PushDashboard(); };
                dashTimer.Start();

                // The page is loaded from a base64 data URI built from the UTF-8 bytes of PAGE;
                // base64 keeps characters such as '#', '%' and quotes from being read as URI
                // syntax, and the declared charset keeps the diacritics intact.
                webView.CoreWebView2.Navigate("data:text/html;charset=utf-8;base64," + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(PAGE)));
            }
            catch (Exception ex)
            {
                // The log gets the full exception text including the stack trace, while the dialog
                // shows only its Message.
                CopyLog.Err("WebView2 init: " + ex);
                MessageBox.Show("Nu am putut initializa WebView2:\n" + ex.Message,
                    "Copy Trading", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// One small JSON file with keys "w", "h", "x" and "y" inside the settings folder.
        /// </summary>
        private static string BoundsPath { get { return Path.Combine(CopySettings.Dir, "window.json"); } }

        /// <summary>
        /// Reads the saved bounds; every failure, from a missing key to malformed JSON, is
        /// swallowed and leaves the defaults in place.
        /// </summary>
        private void RestoreBounds()
        {
            try
            {
                // On the first run there is no file yet, and the defaults stand.
                if (!File.Exists(BoundsPath)) return;
                // DeserializeObject gives a dictionary for a JSON object; any other JSON value
                // fails the cast and becomes null.
                IDictionary<string, object> d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(BoundsPath)) as IDictionary<string, object>;
                if (d == null) return;
                // Width and height are read with the indexer, so a missing "w" or "h" throws, the
                // catch ends the method, and the position is not applied either.
                double w = System.Convert.ToDouble(d["w"]), h = System.Convert.ToDouble(d["h"]);
                // Sizes under 480 by 400 are ignored; for example a saved w=300 keeps the default
                // width 1108 and also the default height.
                if (w >= 480 && h >= 400) { Width = w; Height = h; }
                object ox, oy;
                // Position is optional; without both "x" and "y" the window keeps its default
                // startup placement.
                if (d.TryGetValue("x", out ox) && d.TryGetValue("y", out oy))
                {
                    double x = System.Convert.ToDouble(ox), y = System.Convert.ToDouble(oy);
                    // The virtual screen rectangle spans all monitors, so a window saved on a
                    // secondary monitor can be restored there.
                    var vs = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                      SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
                    // A point 40 pixels inside the saved top-left corner must lie on the virtual
                    // screen; for example x=-2000 on a monitor that is no longer attached fails
                    // the test and the window opens at its default place. Manual startup location
                    // is needed or Left and Top would be ignored.
                    if (vs.Contains(new Point(x + 40, y + 40))) { WindowStartupLocation = WindowStartupLocation.Manual; Left = x; Top = y; }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the current bounds; any failure is swallowed, so closing the window never fails
        /// because of this file.
        /// </summary>
        private void SaveBounds()
        {
            try
            {
                // Only the normal state is saved, so a maximized or minimized window leaves the
                // earlier saved bounds untouched.
                if (WindowState != WindowState.Normal) return;
                // The settings folder may not exist yet if nothing else has written settings.
                Directory.CreateDirectory(CopySettings.Dir);
                // Values are rounded to whole units, and ActualWidth and ActualHeight are the
                // rendered size rather than the requested one.
                var d = new Dictionary<string, object> { { "w", Math.Round(ActualWidth) }, { "h", Math.Round(ActualHeight) }, { "x", Math.Round(Left) }, { "y", Math.Round(Top) } };
                // The whole file is replaced on every save.
                File.WriteAllText(BoundsPath, new JavaScriptSerializer().Serialize(d));
            }
            catch { }
        }

        /// <summary>
        /// Order on close: save bounds while they are still valid, detach from the static events,
        /// stop the timer, then dispose the browser.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            // Runs first, while WindowState and the window's size and position still describe the
            // window as the user left it.
            SaveBounds();
            // Static events hold a reference to this window through the handler; unsubscribing
            // lets the closed window be collected and stops further posts to it.
            CopyEngine.StatusChanged -= OnEngineStatus;
            CopyLog.LineLogged -= OnLogLine;
            // Stopping the timer ends the once-a-second PushDashboard calls; a failure here is
            // ignored so that the disposal below still runs.
            try { if (dashTimer != null) { dashTimer.Stop(); dashTimer = null; } } catch { }
            // NU oprim copiatorul aici: ruleaza pana la Stop explicit sau restart
            try { if (webView != null) { webView.Dispose(); webView = null; } } catch { }
        }

        // ---------------------------------------------------------------
        //  mesaje din pagina (HTML -> tu)
        // ---------------------------------------------------------------
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Any exception, from bad JSON to a failed conversion, is logged with its message
            // only, and the page gets no reply.
            try
            {
                // The page always sends JSON.stringify output, so the message arrives as a string
                // rather than as a JSON object.
                string json = e.TryGetWebMessageAsString();
                // Anything that is not a JSON object, such as an array or a bare string, turns
                // into null here.
                IDictionary<string, object> msg = ser.DeserializeObject(json) as IDictionary<string, object>;
                // Messages that are not JSON objects are dropped without a log entry.
                if (msg == null) return;
                // A missing "cmd" becomes the empty string, which matches no case below, so the
                // message does nothing.
                string cmd = msg.TryGetValue("cmd", out object c) ? System.Convert.ToString(c) : "";
                // "config" must be a JSON object; anything else becomes null, and the handlers
                // that need it skip their settings step.
                IDictionary<string, object> cfg = msg.TryGetValue("config", out object o) ? o as IDictionary<string, object> : null;
                // Unknown commands fall through the switch and are ignored.
                switch (cmd)
                {
                    // The accounts go first so the page's selects hold options before the config
                    // messages set their values; the dashboard is pushed at once instead of
                    // waiting for the next timer tick.
                    case "ready":   // pagina gata: ii dam conturile + configurarile
                        SendAccounts();
                        Post(ConfigMessage());
                        Post(CopyEngine.Status());
                        Post(LocalConfigMessage());
                        Post(CopyEngine.LocalStatus());
                        PushDashboard();
                        break;
                    case "save":    // schimbare config — salvam, copiatorul citeste la runtime
                        if (cfg != null) CopyEngine.ApplySettings(cfg);
                        break;
                    // The page sends its current form with "start", so those settings are applied
                    // before the engine starts and it runs with what the user sees.
                    case "start":   // salvam config curent + pornim
                        if (cfg != null) CopyEngine.ApplySettings(cfg);
                        CopyEngine.Start();
                        break;
                    // "stop" carries a config from the page, but it is ignored here; only the
                    // engine is stopped.
                    case "stop":
                        CopyEngine.Stop();
                        break;
                    case "flatten": // panica: anuleaza ordinele + inchide pozitiile
                        CopyEngine.Flatten();
                        break;
                    case "localSave":
                        // Unlike "localStart", saving without a config does nothing.
                        if (cfg != null) CopyEngine.ApplyLocalSettings(cfg);
                        break;
                    case "localStart":
                        // Without a config the local copier starts with the settings it already
                        // holds.
                        if (cfg != null) CopyEngine.StartLocal(cfg); else CopyEngine.StartLocal();
                        break;
                    case "localStop":
                        CopyEngine.StopLocal();
                        break;
                    case "localFlatten":
                        CopyEngine.FlattenLocal();
                        break;
                    case "flattenAll":   // panica buton: flatten pe toate conturile conectate
                        CopyEngine.FlattenAll();
                        break;
                    // Sent by the per-row switch in the dashboard; a missing "paused" field means
                    // resume.
                    case "pauseTarget":
                        {
                            string pAcc = msg.TryGetValue("accountId", out object oa) ? System.Convert.ToString(oa) : null;
                            // paused is true only when the field is present, not null and converts
                            // to true; the page sends a JSON boolean.
                            bool paused = msg.TryGetValue("paused", out object op) && op != null && System.Convert.ToBoolean(op);
                            // An empty or missing account id ignores the message.
                            if (!string.IsNullOrEmpty(pAcc)) CopyEngine.PauseTarget(pAcc, paused);
                        }
                        break;
                    case "adjust":   // +-1 lot din tabel
                        {
                            string aAcc = msg.TryGetValue("accountId", out object oa) ? System.Convert.ToString(oa) : null;
                            string aSym = msg.TryGetValue("symbol", out object os) ? System.Convert.ToString(os) : null;
                            // A missing step becomes 0 and the request is ignored.
                            int step = msg.TryGetValue("step", out object ost) ? System.Convert.ToInt32(ost) : 0;
                            // Only the sign of step is passed on, and the symbol is uppercased;
                            // for example step=-5 with symbol "mnq" calls AdjustTarget(account,
                            // "MNQ", -1).
                            if (!string.IsNullOrEmpty(aAcc) && !string.IsNullOrEmpty(aSym) && step != 0)
                                CopyEngine.AdjustTarget(aAcc, aSym.ToUpperInvariant(), step > 0 ? 1 : -1);
                        }
                        break;
                    case "flattenAccount":   // x-ul de pe rand: doar acel cont
                        {
                            string faAcc = msg.TryGetValue("accountId", out object oa) ? System.Convert.ToString(oa) : null;
                            // Only the account named in the message is flattened, unlike
                            // "flattenAll" and "flatten".
                            if (!string.IsNullOrEmpty(faAcc)) CopyEngine.FlattenAccount(faAcc);
                        }
                        break;
                }
            }
            catch (Exception ex) { CopyLog.Err("mesaj pagina: " + ex.Message); }
        }

        /// <summary>
        /// Serializes on the calling thread, which may be an engine thread, and delivers on the
        /// WebView's dispatcher thread.
        /// </summary>
        private void Post(object obj)
        {
            // Before initialization or after close the message is silently dropped.
            if (!ready || webView == null) return;
            string json;
            // An object the serializer cannot handle is dropped rather than raising an exception
            // into the engine or log event that called Post.
            try { json = ser.Serialize(obj); } catch { return; }
            // On the UI thread the message is sent at once; from any other thread BeginInvoke
            // queues it and returns without waiting.
            if (webView.Dispatcher.CheckAccess()) PostRaw(json);
            else webView.Dispatcher.BeginInvoke((Action)(() => PostRaw(json)));
        }

        /// <summary>
        /// Runs on the UI thread; the browser may have been disposed between queuing and running,
        /// so the null checks are repeated here.
        /// </summary>
        private void PostRaw(string json)
        {
            // The page receives the JSON as a string and parses it itself in onHostMessage.
            try { if (webView != null && webView.CoreWebView2 != null) webView.CoreWebView2.PostWebMessageAsString(json); }
            catch { }
        }

        /// <summary>
        /// Sends the tradable account names together with the hub account chosen in the settings.
        /// </summary>
        private void SendAccounts()
        {
            List<string> names;
            try
            {
                // If the account query throws, an empty list is sent and the page shows that no
                // account is connected.
                names = CopyTrade.TradableAccounts().Select(a => a.Name).ToList();
            }
            catch { names = new List<string>(); }
            // Stored even for an empty list, so PushDashboard resends as soon as any account
            // appears.
            lastAccountKey = string.Join("|", names);
            // "selected" preselects the hub account; the page keeps the local leader and target
            // choices it already has and marks the missing ones as disconnected.
            Post(new Dictionary<string, object> { { "t", "accounts" }, { "accounts", names }, { "selected", CopyEngine.Settings.accountId } });
        }

        /// <summary>
        /// Wraps the hub settings as a "config" message; the page fills the hub and follower fields
        /// from it.
        /// </summary>
        private Dictionary<string, object> ConfigMessage()
        {
            return new Dictionary<string, object> { { "t", "config" }, { "config", CopyEngine.Settings.ToDict() } };
        }

        /// <summary>
        /// Wraps the local settings as "localConfig"; the page rebuilds its target rows from it.
        /// </summary>
        private Dictionary<string, object> LocalConfigMessage()
        {
            return new Dictionary<string, object> { { "t", "localConfig" }, { "config", CopyEngine.LocalSettings.ToDict() } };
        }

        /// <summary>
        /// One event covers both copiers, so both statuses are resent; the page records both
        /// running flags and only redraws the footer for the role that is active.
        /// </summary>
        private void OnEngineStatus()
        {
            Post(CopyEngine.Status());
            Post(CopyEngine.LocalStatus());
        }

        /// <summary>
        /// Reads one account value in US dollars; any exception reads as 0, so one failing field
        /// does not stop the dashboard row.
        /// </summary>
        private static double SafeGet(Account a, AccountItem item)
        {
            try { return a.Get(item, Currency.UsDollar); } catch { return 0; }
        }

        // P&L live + pozitii pentru tabel: conturile conectate, live
        private void PushDashboard()
        {
            // Timer ticks and the "ready" reply both land here; before initialization it does
            // nothing.
            if (!ready) return;
            var list = new List<object>();
            // An exception anywhere in this block stops the loop, but the rows built so far are
            // still posted after the catch.
            try
            {
                // The local settings are read once, so the whole tick uses one snapshot.
                LocalCopySettings localSettings = CopyEngine.LocalSettings;
                var targetNames = new HashSet<string>(localSettings.targets.Select(t => t.accountId));
                // referinta: pozitiile sursei (+ simbolurile cu ordine active), pentru coloana „pozitii" a tintelor:
                // cifra pozitiilor TALE fata de cea a sursei, scalata ca multiplicatorul acelei tinte.
                var srcAgg = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // If reading the source fails, srcAgg stays partial or empty, and target rows then
                // list only the targets' own symbols.
                try
                {
                    // When the leader is not found, srcAgg stays empty.
                    Account srcAcc = CopyTrade.FindAccount(localSettings.leaderAccountId);
                    if (srcAcc != null)
                    {
                        // Rows with the same symbol are summed; the dictionary ignores case, so
                        // "MNQ" and "mnq" share one entry.
                        foreach (WirePosition p in CopyTrade.ReadPositions(srcAcc))
                        {
                            // TryGetValue leaves cur at 0 for a new symbol, so the first row
                            // simply stores its own quantity.
                            int cur; srcAgg.TryGetValue(p.symbol, out cur);
                            srcAgg[p.symbol] = cur + p.qty;
                        }
                        // Symbols with working orders but no position get an entry of 0, so
                        // targets still get a row they can bring to zero; an existing sum is never
                        // overwritten.
                        foreach (Order o in CopyTrade.OrdersOf(srcAcc))
                        {
                            // An order whose instrument cannot be read is skipped on its own,
                            // without ending the loop.
                            try { string n = o.Instrument.MasterInstrument.Name; if (!srcAgg.ContainsKey(n)) srcAgg[n] = 0; } catch { }
                        }
                    }
                }
                catch { }
                List<Account> accs = CopyTrade.TradableAccounts();
                // lista de conturi s-a schimbat (conectare/deconectare) -> retrimitem selectele
                if (string.Join("|", accs.Select(a => a.Name)) != lastAccountKey) SendAccounts();
                // One dashboard row for every tradable account, whether or not it takes part in
                // copying.
                foreach (Account acc in accs)
                {
                    // Each position is sent as symbol, quantity and average price; a read failure
                    // leaves this account's list empty.
                    var positions = new List<object>();
                    try
                    {
                        foreach (WirePosition p in CopyTrade.ReadPositions(acc))
                            positions.Add(new Dictionary<string, object> { { "symbol", p.symbol }, { "qty", p.qty }, { "avgPrice", p.avgPrice } });
                    }
                    catch { }
                    // The page matches these exact strings: "sursa" for the local leader, "tinta"
                    // for a configured target, empty for any other account; an account that is
                    // both leader and target counts as leader.
                    string role = acc.Name == localSettings.leaderAccountId ? "sursa" : (targetNames.Contains(acc.Name) ? "tinta" : "");
                    var adjust = new List<object>(); // doar ținte: cifra TA vs. POZITIILE AȘTEPTATE (×multiplicator) PE SYMBOL
                    // + simboluri sursă fără poziție (ca să-l poți aduce „la zero" cu −1/+1)
                    bool paused = false; string pReason = null;
                    // Only target rows carry adjust data and a pause state; other rows send an
                    // empty adjust list and paused false.
                    if (role == "tinta")
                    {
                        // Looked up with the same exact name comparison used for targetNames.
                        LocalTarget lt = localSettings.targets.FirstOrDefault(t => t.accountId == acc.Name);
                        // paused reflects the manual switch, that is a disabled target; pReason is
                        // filled separately from the engine's own pause list.
                        paused = lt != null && !lt.enabled;
                        // The reason comes from LocalStatus()["paused"], read only when that value
                        // is a Dictionary<string, object> holding this account's name; any failure
                        // leaves pReason null.
                        try { object pa; if (CopyEngine.LocalStatus().TryGetValue("paused", out pa)) { var pd = pa as Dictionary<string, object>; object pv; if (pd != null && pd.TryGetValue(acc.Name, out pv)) pReason = System.Convert.ToString(pv); } } catch { }
                        // Maps each symbol to two numbers: index 0 is the target's own quantity
                        // and index 1 the quantity expected from the source.
                        var mine = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
                        foreach (var row in positions.Cast<Dictionary<string, object>>())
                        {
                            // Symbols are uppercased so own and expected quantities land on the
                            // same key.
                            string s = System.Convert.ToString(row["symbol"]).ToUpperInvariant();
                            int[] cur; if (!mine.TryGetValue(s, out cur)) mine[s] = cur = new int[2];
                            // Several rows of one symbol are summed.
                            cur[0] += System.Convert.ToInt32(row["qty"]);
                        }
                        // Each source symbol goes through this target's symbol map and then its
                        // scaling; if MapSymbol turns MNQ into MES, a source MNQ of 5 fills the
                        // MES entry's expected value with Scale(5).
                        if (lt != null) foreach (var kv in srcAgg)
                        {
                            string s = lt.MapSymbol(kv.Key.ToUpperInvariant());
                            int[] cur; if (!mine.TryGetValue(s, out cur)) mine[s] = cur = new int[2];
                            // The expected value is assigned, not added, so when two source
                            // symbols map to one target symbol the later one in the loop decides.
                            cur[1] = lt.Scale(kv.Value);
                        }
                        // A symbol held only by the target gets srcQty 0, and a source-only symbol
                        // gets qty 0; the page disables -1 when qty is 0 and +1 when both are 0.
                        foreach (var kv in mine)
                            adjust.Add(new Dictionary<string, object> { { "symbol", kv.Key }, { "qty", kv.Value[0] }, { "srcQty", kv.Value[1] } });
                    }
                    // "?" is shown when the account has no connection object or reading its status
                    // throws; the page colours the cell green only for the exact text "Connected".
                    string conn; try { conn = acc.Connection != null ? acc.Connection.Status.ToString() : "?"; } catch { conn = "?"; }
                    // Money fields go out raw; the page adds realized and unrealized for P&L and
                    // shows net liquidation when the cash value is 0.
                    list.Add(new Dictionary<string, object>
                    {
                        { "name", acc.Name },
                        { "connection", conn },
                        { "role", role },
                        { "balance", SafeGet(acc, AccountItem.CashValue) },
                        { "netLiq", SafeGet(acc, AccountItem.NetLiquidation) },
                        { "realized", SafeGet(acc, AccountItem.RealizedProfitLoss) },
                        { "unrealized", SafeGet(acc, AccountItem.UnrealizedProfitLoss) },
                        { "positions", positions },
                        { "adjust", adjust },
                        { "paused", paused },
                        { "pauseReason", pReason }
                    });
                }
            }
            catch (Exception ex) { CopyLog.Err("dashboard: " + ex.Message); }
            // Always posted, even after an exception or with no accounts, in which case the page
            // shows that no account is connected.
            Post(new Dictionary<string, object> { { "t", "dashboard" }, { "accounts", list } });
        }

        /// <summary>
        /// Forwards each log line; a non-empty level is sent too, and the page uses it as the CSS
        /// class of the line, for example "e" or "ok".
        /// </summary>
        private void OnLogLine(string line, string level)
        {
            Dictionary<string, object> d = new Dictionary<string, object> { { "t", "log" }, { "line", line } };
            if (!string.IsNullOrEmpty(level)) d["level"] = level;
            Post(d);
        }

        /// <summary>
        /// Complete HTML, CSS and script of the control page. The script posts "cmd" messages and
        /// dispatches incoming messages on "t". Every field change saves at once, the start button
        /// flips the page's own running flag before the engine confirms, and the log keeps the
        /// newest 200 lines. Three role tabs show or hide the hub, follower and local cards. When
        /// the page runs outside WebView2, it fills itself with sample accounts for preview
        /// instead.
        /// </summary>
        private const string PAGE = @"<!doctype html>
<html lang=""ro"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>Copy Trading — NinjaTrader</title>
<style>
  :root{
    color-scheme:dark;   /* lista nativa a dropdown-urilor (WebView2) se deschide intunecata, nu alba cu text deschis */
    --bg:#0e1116; --surface:#161b22; --surface-2:#1c2330; --border:#2a3240;
    --tx:#e6edf3; --tx2:#9aa7b4; --tx3:#6b7684;
    --accent:#3b82f6; --accent-ink:#fff;
    --ok:#22c55e; --warn:#f59e0b; --danger:#ef4444;
    --radius:10px; --gap:14px;
    font-synthesis:none;
  }
  *{box-sizing:border-box}
  html,body{margin:0;height:100%}
  body{
    background:var(--bg); color:var(--tx);
    font:14px/1.5 ""Segoe UI"",system-ui,-apple-system,sans-serif;
    padding:18px; -webkit-font-smoothing:antialiased;
  }
  .wrap{max-width:760px;margin:0 auto}
  /* responsive: ingust = o coloana (live, config, jurnal); lat = config stanga, live + jurnal dreapta */
  .cols{display:grid;grid-template-columns:minmax(0,1fr);grid-template-areas:""dash"" ""main"" ""log""}
  .col-side{display:contents}
  .dash-card{grid-area:dash} .col-main{grid-area:main;min-width:0} .log-card{grid-area:log}
  @media (min-width:1080px){
    .wrap{max-width:1600px}
    /* stanga (config) ia doar cat ii trebuie: min 400px, max ~38% din latime; dashboard-ul (dreapta) primeste restul */
    .cols{grid-template-columns:minmax(400px,38%) minmax(0,1fr);grid-template-areas:""main side"";gap:0 var(--gap);align-items:start}
    /* dreapta = coloana pe toata inaltimea ferestrei: conturile sus, jurnalul umple restul pana jos */
    .col-side{display:flex;flex-direction:column;grid-area:side;position:sticky;top:18px;height:calc(100vh - 106px)}
    .col-side .dash-card{flex:0 0 auto}
    .col-side .log-card{flex:1 1 auto;display:flex;flex-direction:column;min-height:0;margin-bottom:0}
    .col-side .log-card .log{flex:1 1 auto;height:auto;min-height:120px}
    .dash-card,.log-card{grid-area:auto}
  }
  @media (min-width:1400px){
    #targetRows{display:grid;grid-template-columns:1fr 1fr;gap:10px;align-items:start}
    #targetRows .trow{margin-bottom:0}
  }
  header{display:flex;align-items:center;gap:10px;margin-bottom:16px}
  header .logo{width:30px;height:30px;border-radius:8px;background:linear-gradient(135deg,var(--accent),#8b5cf6);display:grid;place-items:center;font-weight:800;color:#fff;font-size:15px}
  header h1{font-size:16px;font-weight:650;margin:0;letter-spacing:.2px}
  header .dot{margin-left:auto;display:flex;align-items:center;gap:7px;font-size:12.5px;color:var(--tx2)}
  header .dot i{width:9px;height:9px;border-radius:50%;background:var(--tx3);box-shadow:0 0 0 3px rgba(255,255,255,.04)}
  header .dot.on i{background:var(--ok);box-shadow:0 0 8px var(--ok)}
  header .dot.err i{background:var(--danger);box-shadow:0 0 8px var(--danger)}

  /* segmented role */
  .seg{display:grid;grid-template-columns:repeat(3,1fr);gap:4px;background:var(--surface);border:1px solid var(--border);border-radius:var(--radius);padding:4px;margin-bottom:var(--gap)}
  .seg button{appearance:none;border:0;background:transparent;color:var(--tx2);padding:9px 8px;border-radius:7px;font:inherit;font-weight:600;cursor:pointer;transition:.15s;font-size:13px}
  .seg button.active{background:var(--accent);color:var(--accent-ink);box-shadow:0 1px 0 rgba(0,0,0,.2)}
  .seg button:not(.active):hover{color:var(--tx);background:var(--surface-2)}

  .card{background:var(--surface);border:1px solid var(--border);border-radius:var(--radius);padding:16px;margin-bottom:var(--gap)}
  .card h2{font-size:12px;text-transform:uppercase;letter-spacing:.6px;color:var(--tx3);margin:0 0 12px}
  .field{margin-bottom:12px}
  .field:last-child{margin-bottom:0}
  label{display:block;font-size:12.5px;color:var(--tx2);margin-bottom:5px}
  label .hint{color:var(--tx3);font-weight:400}
  select option{background:#1c2330;color:#e6edf3}
  select option:checked{background:#3b82f6;color:#fff}
  input,select{
    width:100%;background:var(--surface-2);border:1px solid var(--border);color:var(--tx);
    padding:9px 11px;border-radius:8px;font:inherit;outline:none;transition:.15s
  }
  input:focus,select:focus{border-color:var(--accent);box-shadow:0 0 0 3px rgba(59,130,246,.18)}
  input::placeholder{color:var(--tx3)}
  .row{display:grid;grid-template-columns:1fr 1fr;gap:10px}
  .row-3{display:grid;grid-template-columns:1fr 1fr 1fr;gap:10px}

  /* toggles */
  .toggle{display:flex;align-items:center;justify-content:space-between;gap:10px;padding:2px 0}
  .toggle .lbl{font-size:13px;color:var(--tx)}
  .toggle .lbl small{display:block;color:var(--tx3);font-size:11.5px}
  .sw{position:relative;width:40px;height:23px;flex:0 0 auto}
  .sw input{position:absolute;opacity:0;width:100%;height:100%;margin:0;cursor:pointer}
  .sw span{position:absolute;inset:0;background:var(--surface-2);border:1px solid var(--border);border-radius:999px;transition:.18s}
  .sw span::after{content:"""";position:absolute;top:2px;left:2px;width:17px;height:17px;border-radius:50%;background:var(--tx3);transition:.18s}
  .sw input:checked+span{background:color-mix(in srgb,var(--accent) 40%,transparent);border-color:var(--accent)}
  .sw input:checked+span::after{left:19px;background:var(--accent)}

  .hide{display:none!important}

  /* dashboard */
  table.dash{width:100%;border-collapse:collapse;font-size:12.5px;table-layout:fixed}
  table.dash th{text-align:left;color:var(--tx3);font-weight:500;padding:5px 6px;border-bottom:1px solid var(--border);white-space:nowrap}
  table.dash th.num{text-align:right}
  table.dash td{padding:5px 6px;border-bottom:1px solid #1b2230;vertical-align:middle}
  table.dash td.name{overflow:hidden;text-overflow:ellipsis;white-space:nowrap}
  table.dash .tag{font-size:9.5px;padding:0 5px;margin-left:5px;vertical-align:1px}
  table.dash td.act{padding:4px 4px 4px 6px}
  .acts{display:flex;align-items:center;justify-content:flex-end;gap:8px}
  .xflat{width:24px;height:24px;border:1px solid var(--border);border-radius:6px;background:transparent;color:var(--tx3);cursor:pointer;font-size:13px;line-height:1;padding:0}
  .xflat:hover{color:#fff;background:var(--danger);border-color:var(--danger)}
  .xflat:disabled{opacity:.35;cursor:default}
  .chip{display:inline-flex;align-items:center;gap:3px;margin:1px 8px 1px 0;white-space:nowrap}
  .chip b{min-width:22px;text-align:right;font-variant-numeric:tabular-nums}
  .adj{width:24px;height:20px;border:1px solid var(--border);border-radius:5px;background:transparent;cursor:pointer;font-size:11px;font-weight:700;line-height:1;padding:0}
  .adj.minus{color:#f87171} .adj.minus:hover:not(:disabled){background:var(--danger);color:#fff;border-color:var(--danger)}
  .adj.plus{color:#4ade80} .adj.plus:hover:not(:disabled){background:var(--ok);color:#06240f;border-color:var(--ok)}
  .adj:disabled{opacity:.3;cursor:default}
  .sw.sw-sm{width:34px;height:20px}
  .sw.sw-sm span::after{width:14px;height:14px;top:2px;left:2px}
  .sw.sw-sm input:checked+span::after{left:16px}
  .tag.off{background:rgba(245,158,11,.16);color:#fbbf24}
  table.dash tr:last-child td{border-bottom:0}
  table.dash td.num{text-align:right;font-variant-numeric:tabular-nums;white-space:nowrap}
  table.dash .pos{color:var(--ok)} table.dash .neg{color:var(--danger)} table.dash .muted{color:var(--tx3)}
  table.dash .ppos{color:var(--tx2);font-size:12px}
  .tag{font-size:10.5px;padding:1px 6px;border-radius:999px;font-weight:700;margin-left:6px}
  .tag.src{background:rgba(59,130,246,.18);color:#8ab4ff}
  .tag.tgt{background:rgba(34,197,94,.16);color:#6ee7a8}

  /* target rows (local) */
  .trow{background:var(--surface-2);border:1px solid var(--border);border-radius:9px;padding:11px;margin-bottom:10px}
  .trow-head{display:flex;gap:8px;align-items:center;margin-bottom:9px}
  .trow-head select{flex:1}
  .trow .tDel{width:34px;flex:0 0 auto;background:transparent;border:1px solid var(--border);color:var(--tx3);border-radius:8px;cursor:pointer;padding:9px 0}
  .trow .tDel:hover{color:var(--danger);border-color:#43262a}
  .trow .mini{font-size:11px;color:var(--tx3);margin-bottom:4px}
  .trow .chks{display:flex;gap:16px;margin-top:9px}
  /* acordeon: restrâns = doar contul */
  .trow .tTog{width:26px;flex:0 0 auto;background:transparent;border:0;color:var(--tx3);cursor:pointer;font-size:17px;line-height:1;padding:6px 0}
  .trow .tTog::before{content:""▾""} .trow.collapsed .tTog::before{content:""▸""}
  .trow .tTog:hover{color:var(--tx)}
  .trow.collapsed{padding:6px 11px}
  .trow.collapsed .trow-head{margin-bottom:0}
  .trow.collapsed .trow-body,.trow.collapsed .tDel{display:none}
  .trow.collapsed .trow-head select{background:transparent;border-color:transparent;padding-left:4px}
  .chk{display:flex;align-items:center;gap:6px;font-size:12.5px;color:var(--tx2);cursor:pointer}
  .chk input{width:auto}

  footer{position:sticky;bottom:0;background:linear-gradient(transparent,var(--bg) 24%);padding-top:12px}
  .status{display:flex;flex-wrap:wrap;gap:6px 14px;font-size:12.5px;color:var(--tx2);margin-bottom:10px}
  .status b{color:var(--tx);font-weight:600}
  .btn{width:100%;appearance:none;border:0;border-radius:var(--radius);padding:12px;font:inherit;font-weight:700;cursor:pointer;transition:.15s}
  .btn-start{background:var(--ok);color:#06240f}
  .btn-start:hover{filter:brightness(1.08)}
  .btn-stop{background:var(--danger);color:#fff}
  .btn-stop:hover{filter:brightness(1.08)}
  .btn-ghost{background:var(--surface-2);color:var(--tx2);border:1px solid var(--border);margin-top:8px;font-weight:600}
  .btn-ghost:hover{color:var(--tx)}

  .log{background:#0a0d12;border:1px solid var(--border);border-radius:8px;padding:8px 10px;height:92px;overflow:auto;font:12px/1.5 ui-monospace,Consolas,monospace;color:var(--tx2)}
  .log div{white-space:pre-wrap;word-break:break-word}
  .log .e{color:var(--danger)} .log .ok{color:var(--ok)}
</style>
</head>
<body>
<div class=""wrap"">
  <header>
    <div class=""logo"">C</div>
    <h1>Copy Trading · NinjaTrader</h1>
    <div class=""dot"" id=""statusDot""><i></i><span id=""statusText"">oprit</span></div>
  </header>

  <div class=""cols"">
  <aside class=""col-side"">
  <!-- DASHBOARD: conturile conectate, live -->
  <div class=""card dash-card"">
    <h2>Conturi — live</h2>
    <table class=""dash"">
      <colgroup><col style=""width:30%""><col style=""width:12%""><col style=""width:14%""><col style=""width:12%""><col><col style=""width:84px""></colgroup>
      <thead><tr><th>Cont</th><th>Conexiune</th><th class=""num"">Balanță</th><th class=""num"">P&amp;L</th><th>Poziții</th><th></th></tr></thead>
      <tbody id=""dashBody""><tr><td colspan=""6"" class=""muted"">(se încarcă…)</td></tr></tbody>
    </table>
  </div>
  <div class=""card log-card"">
    <h2>Jurnal</h2>
    <div class=""log"" id=""log""></div>
  </div>
  </aside>

  <div class=""col-main"">
  <div class=""seg"" id=""roleSeg"">
    <button data-role=""local"" class=""active"">Local · între conturi</button>
    <button data-role=""leader"">Lider · publică</button>
    <button data-role=""follower"">Client · urmărește</button>
  </div>

  <!-- HUB: conexiune (lider/client) -->
  <div class=""card only-hub"">
    <h2>Conexiune hub</h2>
    <div class=""field"">
      <label>Cont NinjaTrader</label>
      <select id=""accountId""><option value="""">(se încarcă…)</option></select>
    </div>
    <div class=""field"">
      <label>Hub</label>
      <input id=""hub"" placeholder=""wss://copy.renlalor.com"" value=""wss://copy.renlalor.com"">
    </div>
    <div class=""field"">
      <label>Cod grup <span class=""hint"">(XXXXX-XXXXX)</span></label>
      <input id=""groupId"" placeholder=""XXXXX-XXXXX"" autocomplete=""off"" spellcheck=""false"">
    </div>
    <div class=""field only-leader"">
      <label>Cheie de publicare <span class=""hint"">(doar la lider)</span></label>
      <input id=""publisherKey"" type=""password"" placeholder=""cheia grupului"" autocomplete=""off"">
    </div>
  </div>

  <div class=""card only-follower"">
    <h2>Copiere (client hub)</h2>
    <div class=""row"">
      <div class=""field"">
        <label>Mărime</label>
        <select id=""sizing""><option value=""multiplier"">× multiplicator</option><option value=""fixed"">cantitate fixă</option></select>
      </div>
      <div class=""field"">
        <label>Valoare</label>
        <input id=""sizeValue"" type=""number"" step=""0.1"" min=""0.01"" value=""1"">
      </div>
    </div>
    <div class=""row-3"">
      <div class=""field"">
        <label>Rotunjire</label>
        <select id=""rounding""><option value=""round"">normal</option><option value=""floor"">în jos</option><option value=""ceil"">în sus</option></select>
      </div>
      <div class=""field"">
        <label>Max cant. <span class=""hint"">(0=fără)</span></label>
        <input id=""maxQty"" type=""number"" step=""1"" min=""0"" value=""0"">
      </div>
      <div class=""field"">
        <label>Limită pierdere/zi</label>
        <input id=""dailyLossLimit"" type=""number"" step=""1"" min=""0"" value=""0"">
      </div>
    </div>
    <div class=""field"">
      <label>Înlocuiri simbol <span class=""hint"">(ex. MNQ=US100, MES=US500)</span></label>
      <input id=""symbolMap"" placeholder=""MNQ=US100"" autocomplete=""off"" spellcheck=""false"">
    </div>
    <div class=""field toggle"">
      <div class=""lbl"">Copiază SL/TP<small>pune și mută stop-loss / take-profit după lider</small></div>
      <label class=""sw""><input type=""checkbox"" id=""copyBrackets"" checked><span></span></label>
    </div>
    <div class=""field toggle"">
      <div class=""lbl"">Inversează<small>copiază în sens opus (lider BUY → tu SELL)</small></div>
      <label class=""sw""><input type=""checkbox"" id=""invert""><span></span></label>
    </div>
  </div>

  <!-- LOCAL: copy intre conturile tale -->
  <div class=""card only-local"">
    <h2>Copy local — între conturile tale</h2>
    <div class=""field"">
      <label>Cont sursă (conducător)</label>
      <select id=""localLeader""><option value="""">(se încarcă…)</option></select>
    </div>
    <div class=""field toggle"">
      <div class=""lbl"">Aliniază la pornire<small>copiază și pozițiile deja deschise ale sursei (altfel: „urmărește de acum"")</small></div>
      <label class=""sw""><input type=""checkbox"" id=""localAlign""><span></span></label>
    </div>
    <div class=""field toggle"">
      <div class=""lbl"">Copiază la trimiterea ordinului<small>ordinele market ale sursei pleacă pe ținte în clipa trimiterii, nu după fill (~200–300 ms câștigate); dacă ordinul sursei e respins, țintele revin singure</small></div>
      <label class=""sw""><input type=""checkbox"" id=""localIntent"" checked><span></span></label>
    </div>
    <h2 style=""margin-top:16px"">Conturi țintă</h2>
    <div id=""targetRows""></div>
    <button class=""btn btn-ghost"" id=""addTarget"" style=""margin-top:14px"">+ Adaugă cont țintă</button>
  </div>

  <footer>
    <div class=""status"">
      <span id=""stConn"">deconectat</span>
      <span id=""stPeer""></span>
      <span id=""stUpd""></span>
    </div>
    <button class=""btn btn-start"" id=""toggleBtn"">Pornește</button>
    <button class=""btn btn-ghost"" id=""flattenBtn"" title=""Anulează ordinele active și închide toate pozițiile pe toate conturile conectate (copierea rămâne pornită)"">FLATTEN TOT · toate conturile</button>
  </footer>
  </div><!-- /col-main -->
  </div><!-- /cols -->
</div>

<script>
(function(){
  ""use strict"";
  var host = (window.chrome && window.chrome.webview) ? window.chrome.webview : null;
  var role = ""local"", running = false, localRunning = false;
  var accountsList = [];
  var $ = function(id){ return document.getElementById(id); };
  function esc(s){ return String(s==null?"""":s).replace(/[&<>""]/g,function(c){return {""&"":""&amp;"",""<"":""&lt;"","">"":""&gt;"",'""':""&quot;""}[c];}); }
  function money(n){ n=+n||0; var neg=n<0; return (neg?""-$"":""$"")+Math.abs(Math.round(n)).toLocaleString(); }

  // ---- C# bridge ----
  function post(msg){
    if (host) host.postMessage(JSON.stringify(msg));
    else console.log(""[standalone]"", msg);
  }
  function onHostMessage(data){
    var m; try{ m = typeof data===""string""?JSON.parse(data):data; }catch(e){ return; }
    if (m.t === ""accounts"") fillAccounts(m.accounts, m.selected);
    else if (m.t === ""config"") applyConfig(m.config);
    else if (m.t === ""localConfig"") applyLocalConfig(m.config);
    else if (m.t === ""status"") applyStatus(m);
    else if (m.t === ""localStatus"") applyLocalStatus(m);
    else if (m.t === ""dashboard"") renderDashboard(m.accounts);
    else if (m.t === ""log"") logLine(m.line, m.level);
  }
  if (host) host.addEventListener(""message"", function(e){ onHostMessage(e.data); });

  // ---- accounts ----
  function optionsHtml(sel){
    var h = """";
    accountsList.forEach(function(a){ h += '<option value=""'+esc(a)+'""'+(a===sel?"" selected"":"""")+'>'+esc(a)+'</option>'; });
    if (sel && accountsList.indexOf(sel) < 0) h += '<option value=""'+esc(sel)+'"" selected>'+esc(sel)+' (deconectat)</option>'; // nu pierdem o tinta deconectata
    if (!accountsList.length && !sel) h = '<option value="""">(niciun cont conectat)</option>';
    return h;
  }
  function fillAccounts(list, selected){
    accountsList = list || [];
    var s = $(""accountId""); s.innerHTML = optionsHtml(selected);
    var ll = $(""localLeader""); var prevLeader = ll.value; ll.innerHTML = '<option value="""">(alege sursa)</option>'+optionsHtml(prevLeader);
    // reimprospateaza selectele tintelor pastrand selectia
    [].forEach.call(document.querySelectorAll(""#targetRows .tAccount""), function(sel){
      var prev = sel.value; sel.innerHTML = '<option value="""">(alege cont)</option>'+optionsHtml(prev);
    });
  }

  // ---- role ----
  function setRole(r){
    role = r;
    [].forEach.call(document.querySelectorAll(""#roleSeg button""), function(b){ b.classList.toggle(""active"", b.dataset.role===r); });
    [].forEach.call(document.querySelectorAll("".only-hub""), function(el){ el.classList.toggle(""hide"", r===""local""); });
    [].forEach.call(document.querySelectorAll("".only-leader""), function(el){ el.classList.toggle(""hide"", r!==""leader""); });
    [].forEach.call(document.querySelectorAll("".only-follower""), function(el){ el.classList.toggle(""hide"", r!==""follower""); });
    [].forEach.call(document.querySelectorAll("".only-local""), function(el){ el.classList.toggle(""hide"", r!==""local""); });
    refreshFooter();
  }

  // ---- hub config ----
  function applyConfig(c){
    c = c || {};
    if (c.hub) $(""hub"").value = c.hub;
    $(""groupId"").value = c.groupId || """";
    $(""publisherKey"").value = c.publisherKey || """";
    if (c.accountId) $(""accountId"").value = c.accountId;
    $(""sizing"").value = c.sizing || ""multiplier"";
    $(""sizeValue"").value = (c.sizing===""fixed"") ? (c.fixedQty||1) : (c.multiplier||1);
    $(""rounding"").value = c.rounding || ""round"";
    $(""maxQty"").value = c.maxQty || 0;
    $(""dailyLossLimit"").value = c.dailyLossLimit || 0;
    $(""symbolMap"").value = c.symbolMap || """";
    $(""copyBrackets"").checked = c.copyBrackets !== false;
    $(""invert"").checked = c.invert === true;
    // rolul initial il decide localConfig/initRole; nu-l schimbam aici
  }
  function readConfig(){
    var sizing = $(""sizing"").value, v = parseFloat($(""sizeValue"").value)||1;
    return {
      role: (role===""follower""?""follower"":""leader""), enabled: running,
      hub: $(""hub"").value.trim(), groupId: $(""groupId"").value.trim().toUpperCase(),
      publisherKey: $(""publisherKey"").value.trim(), accountId: $(""accountId"").value,
      sizing: sizing, multiplier: sizing===""multiplier""?v:1, fixedQty: sizing===""fixed""?Math.round(v):1,
      rounding: $(""rounding"").value, maxQty: parseInt($(""maxQty"").value)||0,
      dailyLossLimit: parseFloat($(""dailyLossLimit"").value)||0,
      symbolMap: $(""symbolMap"").value.trim().toUpperCase(),
      copyBrackets: $(""copyBrackets"").checked, invert: $(""invert"").checked
    };
  }

  // ---- local config ----
  function targetRow(t, expand){
    t = t || {};
    var row = document.createElement(""div""); row.className = ""trow"";
    if (t.accountId && !expand) row.classList.add(""collapsed"");   // rândurile încărcate stau restrânse; unul nou se deschide
    row.innerHTML =
      '<div class=""trow-head""><button class=""tTog"" title=""restrânge / extinde""></button><select class=""tAccount""></select><button class=""tDel"" title=""scoate"">✕</button></div>'
      + '<div class=""trow-body"">'
      + '<div class=""row-3"">'
      +   '<div><div class=""mini"">Mărime</div><select class=""tSizing""><option value=""multiplier"">× mult.</option><option value=""fixed"">fixă</option></select></div>'
      +   '<div><div class=""mini"">Valoare</div><input class=""tValue"" type=""number"" step=""0.1"" min=""0.01"" value=""1""></div>'
      +   '<div><div class=""mini"">Max (0=fără)</div><input class=""tMax"" type=""number"" step=""1"" min=""0"" value=""0""></div>'
      + '</div>'
      + '<div class=""row"" style=""margin-top:9px"">'
      +   '<div><div class=""mini"">Înlocuiri simbol</div><input class=""tMap"" placeholder=""MNQ=MES"" spellcheck=""false""></div>'
      +   '<div><div class=""mini"">Pierdere/zi (0=fără)</div><input class=""tLoss"" type=""number"" step=""1"" min=""0"" value=""0""></div>'
      + '</div>'
      + '<div class=""chks""><label class=""chk""><input type=""checkbox"" class=""tBrackets"" checked> copiază SL/TP</label>'
      +   '<label class=""chk""><input type=""checkbox"" class=""tInvert""> inversează</label></div>'
      + '</div>';
    $(""targetRows"").appendChild(row);
    function toggle(){ row.classList.toggle(""collapsed""); }
    row.querySelector("".tTog"").addEventListener(""click"", toggle);
    row.querySelector("".trow-head"").addEventListener(""click"", function(ev){ if (ev.target === ev.currentTarget) toggle(); });
    row.querySelector("".tAccount"").innerHTML = '<option value="""">(alege cont)</option>'+optionsHtml(t.accountId||"""");
    row.querySelector("".tSizing"").value = t.sizing || ""multiplier"";
    row.querySelector("".tValue"").value = (t.sizing===""fixed"") ? (t.fixedQty||1) : (t.multiplier||1);
    row.querySelector("".tMax"").value = t.maxQty || 0;
    row.querySelector("".tMap"").value = t.symbolMap || """";
    row.querySelector("".tLoss"").value = t.dailyLossLimit || 0;
    row.querySelector("".tBrackets"").checked = t.copyBrackets !== false;
    row.querySelector("".tInvert"").checked = t.invert === true;
    row.querySelector("".tDel"").addEventListener(""click"", function(){ row.remove(); saveLocal(); });
    [].forEach.call(row.querySelectorAll(""input,select""), function(el){ el.addEventListener(""change"", saveLocal); });
    return row;
  }
  function applyLocalConfig(c){
    c = c || {};
    $(""localLeader"").innerHTML = '<option value="""">(alege sursa)</option>'+optionsHtml(c.leaderAccountId||""""); // o sursa deconectata ramane aleasa
    $(""localAlign"").checked = c.alignOnEnable === true;
    $(""localIntent"").checked = c.copyOnIntent !== false;
    // păstrăm ce era extins (dacă pagina reprimește configul)
    var expanded = {};
    [].forEach.call(document.querySelectorAll(""#targetRows .trow:not(.collapsed) .tAccount""), function(sel){ if (sel.value) expanded[sel.value] = 1; });
    $(""targetRows"").innerHTML = """";
    (c.targets||[]).forEach(function(t){ targetRow(t, !!expanded[t.accountId]); });
  }
  function readLocalConfig(){
    var targets = [];
    [].forEach.call(document.querySelectorAll(""#targetRows .trow""), function(row){
      var acc = row.querySelector("".tAccount"").value; if (!acc) return;
      var sizing = row.querySelector("".tSizing"").value, v = parseFloat(row.querySelector("".tValue"").value)||1;
      targets.push({
        accountId: acc, enabled: pausedAccounts[acc] !== true, sizing: sizing,
        multiplier: sizing===""multiplier""?v:1, fixedQty: sizing===""fixed""?Math.round(v):1,
        rounding: ""round"", maxQty: parseInt(row.querySelector("".tMax"").value)||0,
        dailyLossLimit: parseFloat(row.querySelector("".tLoss"").value)||0,
        symbolMap: row.querySelector("".tMap"").value.trim().toUpperCase(),
        copyBrackets: row.querySelector("".tBrackets"").checked, invert: row.querySelector("".tInvert"").checked
      });
    });
    return { enabled: localRunning, leaderAccountId: $(""localLeader"").value, alignOnEnable: $(""localAlign"").checked, copyOnIntent: $(""localIntent"").checked, targets: targets };
  }
  function saveLocal(){ post({cmd:""localSave"", config:readLocalConfig()}); }

  // ---- dashboard ----
  var pausedAccounts = {};
  function renderDashboard(list){
    var tb = $(""dashBody""); tb.innerHTML = """";
    (list||[]).forEach(function(a){ if (a.role === ""tinta"") pausedAccounts[a.name] = a.paused === true; });
    if (!list || !list.length){ tb.innerHTML = '<tr><td colspan=""6"" class=""muted"">(niciun cont conectat)</td></tr>'; return; }
    list.forEach(function(a){
      var pnl = (+a.realized||0) + (+a.unrealized||0);
      var bal = (+a.balance) || (+a.netLiq) || 0;
      var open = (a.positions||[]).filter(function(p){return p.qty!==0;});
      var pos;
      if (a.role === ""tinta"" && a.adjust && a.adjust.length) {
        // tinta: pe fiecare simbol, −1 / +1 (un lot mai putin spre 0 / un lot in plus in sensul pozitiei sau al sursei)
        pos = a.adjust.map(function(x){
          var q = +x.qty || 0, sq = +x.srcQty || 0;
          return ""<span class='chip' data-sym='""+esc(x.symbol)+""'>""+esc(x.symbol)+"" <b>""+(q>0?""+"":"""")+q+""</b>""
            + ""<button class='adj minus' type='button' title='−1 lot pe ""+esc(a.name)+"" (""+esc(x.symbol)+"")'""+(q===0?"" disabled"":"""")+"">−1</button>""
            + ""<button class='adj plus' type='button' title='+1 lot pe ""+esc(a.name)+"" (""+esc(x.symbol)+"")'""+((q===0&&sq===0)?"" disabled"":"""")+"">+1</button></span>"";
        }).join("""");
      } else {
        pos = open.map(function(p){ return esc(p.symbol)+"" ""+(p.qty>0?""+"":"""")+p.qty; }).join("", "") || ""<span class='muted'>plat</span>"";
      }
      var tag = a.role===""sursa"" ? '<span class=""tag src"">sursă</span>' : a.role===""tinta"" ? '<span class=""tag tgt"">țintă</span>' : """";
      if (a.role===""tinta"" && (a.paused || a.pauseReason)) tag += '<span class=""tag off"" title=""'+esc(a.pauseReason||""pauză"")+'"">'+(a.paused?""pauză"":""pauză automată"")+'</span>';
      var connOk = a.connection === ""Connected"";
      var tr = document.createElement(""tr"");
      tr.innerHTML =
        ""<td class='name' title='""+esc(a.name)+""'>""+esc(a.name)+tag+""</td>""
        + ""<td class='""+(connOk?""pos"":""muted"")+""'>""+esc(connOk?""conectat"":a.connection)+""</td>""
        + ""<td class='num'>""+money(bal)+""</td>""
        + ""<td class='num ""+(pnl>=0?""pos"":""neg"")+""'>""+money(pnl)+""</td>""
        + ""<td class='ppos'>""+pos+""</td>""
        + ""<td class='act'><div class='acts'>""
        + (a.role===""tinta"" ? ""<label class='sw sw-sm' title='Copiere pe ""+esc(a.name)+"" (oprit = pauză: nu mai pleacă ordine pe el)'><input type='checkbox' class='swPause'""+(a.paused?"""":"" checked"")+""><span></span></label>"" : """")
        + ""<button class='xflat' type='button' title='Anulează ordinele active și închide pozițiile DOAR pe ""+esc(a.name)+""'""+(open.length?"""":"" disabled"")+"">✕</button></div></td>"";
      var sw = tr.querySelector("".swPause"");
      if (sw) sw.addEventListener(""change"", function(){
        var paused = !sw.checked; pausedAccounts[a.name] = paused;
        post({cmd:""pauseTarget"", accountId:a.name, paused:paused});
        logLine(a.name+"": copierea ""+(paused?""pusă pe pauză"":""reluată""), paused?""e"":""ok"");
      });
      [].forEach.call(tr.querySelectorAll("".adj""), function(b){
        b.addEventListener(""click"", function(){
          var sym = b.parentNode.getAttribute(""data-sym""), step = b.classList.contains(""plus"") ? 1 : -1;
          b.disabled = true;
          post({cmd:""adjust"", accountId:a.name, symbol:sym, step:step});
          logLine((step>0?""+1"":""−1"")+"" pe ""+a.name+"" ""+sym, step>0?""ok"":""e"");
        });
      });
      var btn = tr.querySelector("".xflat"");
      btn.addEventListener(""click"", function(){
        btn.disabled = true;
        post({cmd:""flattenAccount"", accountId:a.name});
        logLine(""Flatten pe ""+a.name+"": anulez ordinele și închid pozițiile"", ""e"");
      });
      tb.appendChild(tr);
    });
  }

  // ---- status / footer ----
  function refreshFooter(){
    var on = role===""local"" ? localRunning : running;
    var btn = $(""toggleBtn"");
    btn.textContent = on ? ""Oprește"" : ""Pornește"";
    btn.className = ""btn "" + (on ? ""btn-stop"" : ""btn-start"");
  }
  function applyStatus(s){
    running = !!s.running;
    if (role === ""local"") return; // afisajul footer e pentru rolul activ
    var dot = $(""statusDot""), txt = $(""statusText"");
    dot.className = ""dot"" + (s.connected?"" on"":(s.error?"" err"":""""));
    txt.textContent = s.connected ? ""conectat"" : (running?""conectare…"":""oprit"");
    $(""stConn"").innerHTML = s.connected ? ""hub: <b>conectat</b>"" : ""hub: deconectat"";
    if (role===""leader"") $(""stPeer"").innerHTML = ""urmăritori: <b>""+(s.followers||0)+""</b>"";
    else $(""stPeer"").innerHTML = ""lider: <b>""+(s.leaderOnline?""online"":""offline"")+""</b> · simboluri: <b>""+(s.symbols||0)+""</b>"";
    $(""stUpd"").textContent = s.lastUpdate ? (""ultima: ""+new Date(s.lastUpdate).toLocaleTimeString()) : """";
    refreshFooter();
    if (s.detail) logLine(s.detail, ""e"");
  }
  function applyLocalStatus(s){
    localRunning = !!s.running;
    if (role !== ""local"") return;
    var dot = $(""statusDot""), txt = $(""statusText"");
    dot.className = ""dot"" + (localRunning?"" on"":"""");
    txt.textContent = localRunning ? ""local pornit"" : ""oprit"";
    $(""stConn"").innerHTML = localRunning ? ""local: <b>pornit</b>"" : ""local: oprit"";
    $(""stPeer"").innerHTML = ""sursă: <b>""+esc(s.leader||""-"")+""</b> · ținte: <b>""+(s.targets||0)+""</b>"";
    var pausedN = s.paused ? Object.keys(s.paused).length : 0;
    $(""stUpd"").textContent = pausedN ? (pausedN+"" cont pe pauză"") : """";
    refreshFooter();
    if (s.detail) logLine(s.detail, ""e"");
  }
  function logLine(line, level){
    var box = $(""log""), d = document.createElement(""div"");
    if (level) d.className = level;
    d.textContent = new Date().toLocaleTimeString() + ""  "" + line;
    box.appendChild(d); box.scrollTop = box.scrollHeight;
    while (box.childNodes.length > 200) box.removeChild(box.firstChild);
  }

  // ---- events ----
  [].forEach.call(document.querySelectorAll(""#roleSeg button""), function(b){
    b.addEventListener(""click"", function(){ setRole(b.dataset.role); });
  });
  // salvare hub la schimbari
  [""hub"",""groupId"",""publisherKey"",""accountId"",""sizing"",""sizeValue"",""rounding"",""maxQty"",""dailyLossLimit"",""symbolMap"",""copyBrackets"",""invert""]
    .forEach(function(id){ $(id).addEventListener(""change"", function(){ post({cmd:""save"", config:readConfig()}); }); });
  // salvare local la schimbari
  [""localLeader"",""localAlign"",""localIntent""].forEach(function(id){ $(id).addEventListener(""change"", saveLocal); });
  $(""addTarget"").addEventListener(""click"", function(){ targetRow({}); saveLocal(); });

  $(""toggleBtn"").addEventListener(""click"", function(){
    if (role === ""local""){
      localRunning = !localRunning;
      post({cmd: localRunning?""localStart"":""localStop"", config: readLocalConfig()});
    } else {
      running = !running;
      post({cmd: running?""start"":""stop"", config: readConfig()});
    }
    refreshFooter();
  });
  // panica, FARA confirm (confirm() e suprimat in WebView2 sub NinjaTrader si butonul nu facea nimic)
  $(""flattenBtn"").addEventListener(""click"", function(){
    post({cmd:""flattenAll""});
    logLine(""FLATTEN TOT trimis: închid tot pe toate conturile conectate (copierea rămâne pornită)"", ""e"");
  });

  // init
  setRole(""local"");
  post({cmd:""ready""});
  if (!host){ // preview standalone
    fillAccounts([""Sim101"",""PA-100001-01"",""ACC-1001"",""Simacc2"",""Simacc3""], """");
    applyLocalConfig({leaderAccountId:""Sim101"", targets:[
      {accountId:""PA-100001-01"",sizing:""multiplier"",multiplier:1,copyBrackets:true},
      {accountId:""ACC-1001"",sizing:""fixed"",fixedQty:2,symbolMap:""MNQ=MES"",dailyLossLimit:500,copyBrackets:true},
      {accountId:""Simacc2"",sizing:""multiplier"",multiplier:2,maxQty:5,invert:true}]});
    renderDashboard([
      {name:""Sim101"",connection:""Connected"",role:""sursa"",balance:50000,realized:120,unrealized:-30,positions:[{symbol:""MNQ"",qty:5,avgPrice:20000},{symbol:""MES"",qty:-2,avgPrice:5600}]},
      {name:""PA-100001-01"",connection:""Connected"",role:""tinta"",balance:150000,realized:245.5,unrealized:-12.25,positions:[{symbol:""MNQ"",qty:4,avgPrice:20000}],adjust:[{symbol:""MNQ"",qty:4,srcQty:5},{symbol:""MES"",qty:0,srcQty:-2}],paused:false},
      {name:""ACC-1001"",connection:""Connected"",role:""tinta"",balance:98210.4,realized:-1200,unrealized:0,positions:[],adjust:[{symbol:""MNQ"",qty:0,srcQty:10},{symbol:""MES"",qty:0,srcQty:-4}],paused:true},
      {name:""Simacc2"",connection:""Connected"",role:""tinta"",balance:100000,realized:0,unrealized:35,positions:[{symbol:""MNQ"",qty:5,avgPrice:20000},{symbol:""MES"",qty:-2,avgPrice:5600}],adjust:[{symbol:""MNQ"",qty:5,srcQty:5},{symbol:""MES"",qty:-2,srcQty:-2}],paused:false,pauseReason:""pauza: 3 respingeri""},
      {name:""ACC100002"",connection:""Connected"",role:"""",balance:52340,realized:0,unrealized:0,positions:[]}
    ]);
    logLine(""mod previzualizare (fără NinjaTrader)"", ""ok"");
  }
})();
</script>
</body>
</html>
";
    }
}
