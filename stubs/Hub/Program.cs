// Stand-in for the copy-trading WebSocket hub (its public server can't be had here): a small
// working hub on 127.0.0.1, written from how src/CopyHub.cs, CopyLeader.cs and CopyFollower call it.
//
//   dotnet Hub.dll --port 8765 --group ABCDE-12345=key1 [--group G=K ...]
//
// /ws?group=G&role=leader&key=K   publishes: "state" (kept, relayed), "flatten" (relayed), "symbols" (kept)
// /ws?group=G&role=follower       gets welcome, the last state as a snapshot, leader online/offline
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CopyHubStandIn
{
    internal sealed class Peer
    {
        private readonly SemaphoreSlim sendGate = new SemaphoreSlim(1, 1);
        public readonly WebSocket Socket;

        public Peer(WebSocket socket) { Socket = socket; }

        public async Task Send(JsonNode message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message.ToJsonString());
            await sendGate.WaitAsync();
            try { if (Socket.State == WebSocketState.Open) await Socket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch { }
            finally { sendGate.Release(); }
        }

        public async Task Close()
        {
            try { await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
        }
    }

    internal sealed class Group
    {
        public string Id;
        public string Key;
        public Peer Leader;
        public readonly List<Peer> Followers = new List<Peer>();
        public JsonNode LastPositions;
        public JsonNode LastTs;
        public JsonNode Symbols;
    }

    internal static class Program
    {
        private static readonly Dictionary<string, Group> groups = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);

        private static int Main(string[] args)
        {
            int port = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--group")
                {
                    string[] gk = args[i + 1].Split('=', 2);
                    groups[gk[0]] = new Group { Id = gk[0], Key = gk.Length > 1 ? gk[1] : "" };
                }
            }
            if (port <= 0) { Console.Error.WriteLine("usage: Hub --port N --group GROUP=KEY [--group ...]"); return 2; }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("hub listening on ws://127.0.0.1:" + port + " groups: " + string.Join(", ", groups.Keys));
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                Task.Run(() => Handle(ctx));
            }
        }

        private static JsonObject Error(string code, string message)
        {
            return new JsonObject { ["t"] = "error", ["code"] = code, ["message"] = message };
        }

        private static async Task Handle(HttpListenerContext ctx)
        {
            try
            {
                if (ctx.Request.Url.AbsolutePath != "/ws" || !ctx.Request.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                    return;
                }
                string groupId = ctx.Request.QueryString["group"] ?? "";
                string role = ctx.Request.QueryString["role"] ?? "";
                string key = ctx.Request.QueryString["key"] ?? "";
                var peer = new Peer((await ctx.AcceptWebSocketAsync(null)).WebSocket);
                Group g;
                lock (groups) groups.TryGetValue(groupId, out g);
                Console.WriteLine(role + " " + groupId + (g == null ? ": no such group" : ": connected"));
                if (g == null) { await Reject(peer, "no-group", "grupul " + groupId + " nu exista"); return; }
                if (role == "leader") await RunLeader(g, peer, key);
                else await RunFollower(g, peer);
            }
            catch (Exception ex) { Console.Error.WriteLine("hub: " + ex.Message); }
        }

        private static async Task Reject(Peer peer, string code, string message)
        {
            await peer.Send(Error(code, message));
            await peer.Close();
        }

        private static async Task RunLeader(Group g, Peer peer, string key)
        {
            if (key != g.Key) { Console.WriteLine("leader " + g.Id + ": bad key"); await Reject(peer, "bad-key", "cheie de publicare gresita"); return; }
            Peer old;
            int followers;
            List<Peer> toTell;
            lock (g) { old = g.Leader; g.Leader = peer; followers = g.Followers.Count; toTell = g.Followers.ToList(); }
            if (old != null) await Reject(old, "replaced", "alt lider s-a conectat la grup");
            await peer.Send(new JsonObject { ["t"] = "welcome", ["followers"] = followers });
            foreach (Peer f in toTell) await f.Send(new JsonObject { ["t"] = "leader", ["online"] = true });

            await Receive(peer, async m =>
            {
                string t = (string)m["t"];
                Console.WriteLine("leader " + g.Id + " sent " + m.ToJsonString());
                if (t == "state")
                {
                    lock (g) { g.LastPositions = m["positions"]?.DeepClone(); g.LastTs = m["ts"]?.DeepClone(); toTell = g.Followers.ToList(); }
                    foreach (Peer f in toTell) await f.Send(m.DeepClone());
                }
                else if (t == "flatten")
                {
                    lock (g) toTell = g.Followers.ToList();
                    foreach (Peer f in toTell) await f.Send(m.DeepClone());
                }
                else if (t == "symbols")
                {
                    lock (g) g.Symbols = m["symbols"]?.DeepClone();
                }
            });

            bool wasLeader;
            lock (g) { wasLeader = g.Leader == peer; if (wasLeader) g.Leader = null; toTell = g.Followers.ToList(); }
            if (wasLeader) foreach (Peer f in toTell) await f.Send(new JsonObject { ["t"] = "leader", ["online"] = false });
        }

        private static async Task RunFollower(Group g, Peer peer)
        {
            Peer leader;
            int count;
            JsonObject snapshot = null;
            lock (g)
            {
                g.Followers.Add(peer);
                leader = g.Leader;
                count = g.Followers.Count;
                if (g.LastPositions != null)
                    snapshot = new JsonObject { ["t"] = "snapshot", ["positions"] = g.LastPositions.DeepClone(), ["ts"] = g.LastTs?.DeepClone() };
            }
            await peer.Send(new JsonObject { ["t"] = "welcome", ["leaderOnline"] = leader != null });
            if (snapshot != null) await peer.Send(snapshot);
            if (leader != null) await leader.Send(new JsonObject { ["t"] = "followers", ["count"] = count });

            await Receive(peer, m => Task.CompletedTask);

            lock (g) { g.Followers.Remove(peer); leader = g.Leader; count = g.Followers.Count; }
            if (leader != null) await leader.Send(new JsonObject { ["t"] = "followers", ["count"] = count });
        }

        // Reads JSON objects until the peer closes or drops.
        private static async Task Receive(Peer peer, Func<JsonObject, Task> onMessage)
        {
            var buf = new byte[16384];
            var text = new StringBuilder();
            var decoder = Encoding.UTF8.GetDecoder();
            var chars = new char[buf.Length];
            try
            {
                while (peer.Socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult res = await peer.Socket.ReceiveAsync(buf, CancellationToken.None);
                    if (res.MessageType == WebSocketMessageType.Close) { await peer.Close(); break; }
                    int n = decoder.GetChars(buf, 0, res.Count, chars, 0, res.EndOfMessage);
                    text.Append(chars, 0, n);
                    if (!res.EndOfMessage) continue;
                    JsonObject m = null;
                    try { m = JsonNode.Parse(text.ToString()) as JsonObject; } catch { }
                    text.Clear();
                    if (m != null) await onMessage(m);
                }
            }
            catch { }
        }
    }
}
