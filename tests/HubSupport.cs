/*
 * Starts the hub program from stubs/Hub as a child process for one test, and connects plain
 * WebSocket clients to it that record what they receive. HubProcess finds the newest Hub.dll by
 * walking up from the test binaries. It launches that DLL with dotnet on a free loopback port and
 * blocks until the hub prints "listening". It then collects every stdout line so tests can count
 * what the hub logged. HubPeer connects to the URL that HubProcess exposes and reads JSON messages
 * on a background task. Got, called from the test thread, filters those messages by their "t"
 * field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CopyTradingNT.Tests
{
    // The hub stand-in (stubs/Hub, a .NET program) on a free loopback port, for one test.
    public sealed class HubProcess : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();
        public readonly int Port;

        public HubProcess(params string[] groups)
        {
            // Binding port 0 makes the OS pick a free port. The listener is stopped right away so
            // the hub can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The DLL path is quoted so a directory with spaces stays one argument. Each group
            // becomes its own "--group" pair, e.g. "G1=right" gives " --group G1=right".
            string args = "\"" + HubDll() + "\" --port " + Port + string.Concat(groups.Select(g => " --group " + g));
            process = Process.Start(new ProcessStartInfo("dotnet", args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Output lines arrive on a thread-pool thread, so every access to lines takes the lock
            // on it. The null Data that marks the end of the stream is skipped.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // Checks every 50 ms for up to 20 seconds. It fails fast if the process has already
            // exited, instead of waiting out the whole deadline.
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            while (!Printed("listening"))
            {
                if (DateTime.UtcNow > end || process.HasExited) throw new InvalidOperationException("the hub stand-in did not start");
                Thread.Sleep(50);
            }
        }

        public string Url { get { return "ws://127.0.0.1:" + Port; } }

        public int Count(string part)
        {
            lock (lines) return lines.Count(l => l.Contains(part));
        }

        public bool Printed(string part) { return Count(part) > 0; }

        public void Dispose()
        {
            // Kill throws if the process has already exited. That error and a slow exit past 5
            // seconds are both ignored so disposal always finishes.
            try { process.Kill(); process.WaitForExit(5000); } catch { }
        }

        private static string HubDll()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Trimming the trailing separator first lets GetDirectoryName step up one level rather
            // than just strip the slash. At the file system root it returns null and the loop
            // ends.
            while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs", "Hub")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            if (dir == null) throw new FileNotFoundException("stubs/Hub not found above the tests");
            // Searches every build output under bin and takes the most recently written Hub.dll,
            // so the latest build wins. If none exists, First throws.
            return Directory.GetFiles(Path.Combine(dir, "stubs", "Hub", "bin"), "Hub.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
        }
    }

    // A plain WebSocket peer: the other side of the hub that a test plays itself.
    public sealed class HubPeer : IDisposable
    {
        private readonly ClientWebSocket ws = new ClientWebSocket();
        private readonly List<IDictionary<string, object>> received = new List<IDictionary<string, object>>();
        private readonly JavaScriptSerializer ser = new JavaScriptSerializer();

        public HubPeer(string url)
        {
            // Wait with a timeout returns false instead of throwing when the connect is slow, so
            // the constructor returns after 10 seconds either way. A failed connect surfaces as an
            // AggregateException.
            ws.ConnectAsync(new Uri(url), CancellationToken.None).Wait(10000);
            Task.Run(Read);
        }

        public void Send(string json)
        {
            // Every single quote becomes a double quote, so tests can write JSON as '...'
            // literals. Any apostrophe inside a value is converted too.
            byte[] data = Encoding.UTF8.GetBytes(json.Replace('\'', '"'));
            ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
        }

        // The messages of type t received so far.
        public List<IDictionary<string, object>> Got(string t)
        {
            lock (received) return received.Where(m => Equals(m["t"], t)).ToList();
        }

        public void Close()
        {
            try { ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(5000); } catch { }
        }

        public void Dispose() { Close(); ws.Dispose(); }

        private async Task Read()
        {
            // Fragments of one WebSocket message are appended to text until EndOfMessage. Only
            // then is the whole text parsed. A payload that is not a JSON object casts to null and
            // is dropped.
            var buf = new byte[65536];
            var text = new StringBuilder();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    text.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
                    if (!r.EndOfMessage) continue;
                    var m = ser.DeserializeObject(text.ToString()) as IDictionary<string, object>;
                    text.Clear();
                    if (m != null) lock (received) received.Add(m);
                }
            }
            catch { }
        }
    }
}
