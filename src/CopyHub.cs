/*
 * Turns a configured hub address into leader or follower WebSocket URLs and runs the client that
 * keeps one hub connection alive. Start launches a background loop that connects, reassembles and
 * parses inbound JSON messages, reports the close, then retries with growing delays until Stop
 * cancels it or the hub sends a fatal error. The live socket is kept in a shared field that Send
 * reads, so sends work only while a connection is open. Callers learn what happened only through
 * the OnOpen, OnMessage and OnClosed events and through Send's return value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.NinjaScript.BarsPeriodTypes;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Strategies;
using System.Web.Script.Serialization;

// ================================================================== HubUrl
namespace NinjaTrader.NinjaScript.AddOns
{
    internal static class HubUrl
    {
        private static string Base(string hub)
        {
            var u = (hub ?? "").Trim();
            if (u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) u = "wss://" + u.Substring(8);
            else if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) u = "ws://" + u.Substring(7);
            else if (!u.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) && !u.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)) u = "wss://" + u;
            return u.TrimEnd('/');
        }
        public static string Leader(string hub, string group, string key)
        {
            // Group and key are URL-escaped, and a null group or key becomes an empty parameter
            // value.
            return Base(hub) + "/ws?group=" + Uri.EscapeDataString(group ?? "") + "&role=leader&key=" + Uri.EscapeDataString(key ?? "");
        }
        public static string Follower(string hub, string group)
        {
            return Base(hub) + "/ws?group=" + Uri.EscapeDataString(group ?? "") + "&role=follower";
        }
    }
}

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Reconnecting WebSocket client for the hub, shared by the Leader and the Follower.
    /// Connects to `url`, and while connected calls OnOpen, dispatches every inbound text message
    /// to OnMessage (already parsed JSON object: System.Web.Script.Serialization dictionaries), and
    /// on close/error calls OnClosed(detail) and reconnects with backoff. Send() sends an outbound JSON.
    /// Never throws into callers.
    /// </summary>
    internal sealed class CopyHubClient
    {
        private readonly JavaScriptSerializer ser = new JavaScriptSerializer();
        /// <summary>
        /// A new source is made for each Start, and Stop cancels it to end the reconnect loop and
        /// any pending receive or delay.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Holds the socket Send writes to, and is null whenever no connection is open.
        /// </summary>
        private ClientWebSocket current;
        /// <summary>
        /// ClientWebSocket allows only one send at a time, so concurrent Send calls are serialized
        /// here.
        /// </summary>
        private readonly object sendGate = new object();
        private volatile bool fatal;       // set by the reader loop when hub rejects for a reason a reconnect can't fix
        private string fatalDetail;
        private static readonly HashSet<string> FatalCodes = new HashSet<string> { "replaced", "bad-key", "no-group" };

        public bool Connected { get; private set; }
        public event Action<IDictionary<string, object>> OnMessage;
        public event Action OnOpen;
        public event Action<string> OnClosed;

        public void Start(string url)
        {
            // Stopping first keeps only one reconnect loop running. The token is captured before
            // Task.Run, so Stop setting cts to null later doesn't affect the running loop.
            Stop();
            cts = new CancellationTokenSource();
            var token = cts.Token;
            Task.Run(() => RunAsync(url, token));
        }

        public void Stop()
        {
            try { cts?.Cancel(); } catch { }
            var ws = current;
            // Aborting the socket also ends a ReceiveAsync that is still waiting.
            if (ws != null) { try { ws.Abort(); } catch { } try { ws.Dispose(); } catch { } }
            current = null;
            Connected = false;
            cts = null;
        }

        public bool Send(object obj)
        {
            // The socket is copied to a local so that a reconnect swapping current mid-call can't
            // change which socket is used. The call blocks until the send completes, and it
            // returns false instead of throwing.
            var ws = current;
            if (ws == null || ws.State != WebSocketState.Open) return false;
            byte[] data;
            try { data = Encoding.UTF8.GetBytes(ser.Serialize(obj)); } catch { return false; }
            try
            {
                lock (sendGate)
                    ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None)
                      .GetAwaiter().GetResult();
                return true;
            }
            catch { return false; }
        }

        private async Task RunAsync(string url, CancellationToken ct)
        {
            int attempt = 0;
            // Fatal state is reset for each Start, so a new Start can connect after an earlier
            // fatal rejection.
            fatal = false;
            fatalDetail = null;
            while (!ct.IsCancellationRequested)
            {
                ClientWebSocket ws = null;
                // Reported when ReceiveLoop returns normally, after a close frame or a fatal
                // error.
                string detail = "deconectat";
                try
                {
                    ws = new ClientWebSocket();
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                    await ws.ConnectAsync(new Uri(url), ct);
                    current = ws;
                    Connected = true;
                    // Backoff restarts only after a connect succeeds.
                    attempt = 0;
                    var open = OnOpen;
                    if (open != null) open();
                    await ReceiveLoop(ws, ct);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { detail = ex.Message; }
                finally
                {
                    // Cleared before OnClosed runs, so handlers see the client as disconnected.
                    Connected = false;
                    current = null;
                    try { ws?.Dispose(); } catch { }
                }
                if (ct.IsCancellationRequested) break;
                var closed = OnClosed;
                if (closed != null) closed(fatal ? fatalDetail : detail);
                if (fatal) break; // superseded / rejected: reconnecting just ping-pongs the hub
                // Delays are 1 s, 2 s, 4 s, 8 s, then 16 s capped to 15 s. Clamping attempt to 4
                // also keeps the shift from growing.
                int delay = Math.Min(15000, 1000 * (1 << Math.Min(attempt, 4)));
                attempt++;
                try { await Task.Delay(delay, ct); } catch { break; }
            }
        }

        private async Task ReceiveLoop(ClientWebSocket ws, CancellationToken ct)
        {
            // Messages larger than 16 KB arrive over several reads and build up in ms until
            // EndOfMessage.
            var buf = new byte[16384];
            using (var ms = new MemoryStream())
            {
                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    WebSocketReceiveResult res;
                    try { res = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct); }
                    catch (OperationCanceledException) { return; }
                    if (res.MessageType == WebSocketMessageType.Close)
                    {
                        // The close frame is answered, and returning lets RunAsync report the
                        // close and reconnect.
                        try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
                        return;
                    }
                    ms.Write(buf, 0, res.Count);
                    if (!res.EndOfMessage) continue;
                    // Non-close frames are all decoded as UTF-8 text.
                    string text = Encoding.UTF8.GetString(ms.ToArray());
                    ms.SetLength(0);
                    IDictionary<string, object> m = null;
                    // Invalid JSON and JSON that isn't an object are skipped.
                    try { m = ser.DeserializeObject(text) as IDictionary<string, object>; } catch { }
                    if (m == null) continue;
                    // The fatal flag is set before the handler runs, and the loop exits only after
                    // the handler has seen the error message.
                    CheckFatal(m);
                    var h = OnMessage;
                    // A throwing handler is logged so the connection survives.
                    if (h != null) try { h(m); } catch (Exception ex) { CopyLog.Err("onMessage: " + ex.Message); }
                    if (fatal) return; // stop listening into a socket the hub will tear down anyway
                }
            }
        }

        /// <summary>
        /// Only a "t":"error" message whose code is in FatalCodes is fatal. Its detail is "message"
        /// if present, otherwise the code; a missing code gives "", which isn't fatal.
        /// </summary>
        private void CheckFatal(IDictionary<string, object> m)
        {
            object t;
            if (!m.TryGetValue("t", out t) || Convert.ToString(t) != "error") return;
            object c;
            string code = m.TryGetValue("code", out c) ? Convert.ToString(c) : "";
            if (FatalCodes.Contains(code))
            {
                object mo;
                fatalDetail = m.TryGetValue("message", out mo) ? Convert.ToString(mo) : code;
                fatal = true;
            }
        }
    }
}
