/*
 * Runs the engine's hub leader and follower through CopyEngine.ApplySettings and Start against a
 * HubProcess. The test itself plays the opposite role with a HubPeer. Each test checks three
 * things: what the hub printed, which messages the peer received, and CopyEngine.Status. They
 * cover the leader's symbols, state, follower count and flatten, rejection without retry, and
 * follower scaling, mapping, inversion, brackets and caps. They also cover the daily loss pause
 * and Stop saving the disabled flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace CopyTradingNT.Tests
{
    // The hub leader and follower through CopyEngine.Start, against the hub stand-in; each test
    // plays the other side with a plain WebSocket.
    public class HubTests : EngineTest
    {
        private static void StartHub(HubProcess hub, string role, string group, string key, Account acc, string more = "")
        {
            // Builds the settings page JSON with single quotes. The optional more text starts with
            // a comma and adds extra fields inside the same object.
            CopyEngine.ApplySettings(Page("{'role':'" + role + "','hub':'" + hub.Url + "','groupId':'" + group + "','publisherKey':'" + key + "','accountId':'" + acc.Name + "'" + more + "}"));
            CopyEngine.Start();
        }

        private static object Status(string key)
        {
            return CopyEngine.Status()[key];
        }

        private static bool Holds(IDictionary<string, object> state, string contract, int qty)
        {
            // Numbers deserialized from JSON may come back as int or another numeric type, hence
            // Convert.ToInt32 rather than a cast. A state with no positions matches nothing.
            return ((IEnumerable)state["positions"]).Cast<IDictionary<string, object>>()
                .Any(p => Equals(p["contract"], contract) && Convert.ToInt32(p["qty"]) == qty);
        }

        [Fact]
        public void LeaderPublishesSymbolsStateFollowerCountAndFlatten()
        {
            // The follower peer joins before the engine does. The leader must therefore send a
            // snapshot on connect, not only on later changes.
            using (var hub = new HubProcess("ABCDE-12345=key1"))
            using (var follower = new HubPeer(hub.Url + "/ws?group=ABCDE-12345&role=follower"))
            {
                Account acc = NewAccount("Sim");
                Instrument es = Future("ES 09-27", 6000);
                Market(acc, OrderAction.Buy, 1, es);
                Eventually(() => Qty(acc, "ES") == 1 && follower.Got("welcome").Count == 1, "set up");

                // The group is given in lower case while the hub knows "ABCDE-12345". Connecting
                // therefore relies on the engine upper-casing the group id, as the settings test
                // shows for " grp-1 ".
                StartHub(hub, "leader", "abcde-12345", "key1", acc);
                Eventually(() => hub.Printed("sent {\"t\":\"symbols\",\"symbols\":[\"ES\"]}"), "symbols published");
                Eventually(() => follower.Got("state").Any(s => Holds(s, "ES 09-27", 1)), "snapshot on connect");
                Eventually(() => Equals(Status("followers"), 1) && Equals(Status("connected"), true), "follower counted");
                Assert.NotNull(Status("lastUpdate"));

                // From long 1, selling 3 leaves the account short 2. The follower must then
                // receive a new state with qty -2.
                Market(acc, OrderAction.Sell, 3, es);
                Eventually(() => follower.Got("state").Any(s => Holds(s, "ES 09-27", -2)), "new state after a trade", 2000);

                CopyEngine.Flatten();
                Eventually(() => follower.Got("flatten").Count == 1, "flatten relayed");

                // Closing the peer must bring the leader's follower count back to 0.
                follower.Close();
                Eventually(() => Equals(Status("followers"), 0), "follower gone");
            }
        }

        [Fact]
        public void LeaderRejectedOrMisconfiguredSaysWhyAndDoesNotRetry()
        {
            using (var hub = new HubProcess("G1=right"))
            {
                Account acc = NewAccount("Sim");
                // The hub knows G1 with key "right", so "wrong" is rejected. The detail must carry
                // the hub's own message.
                StartHub(hub, "leader", "G1", "wrong", acc);
                Eventually(() => Equals(Status("detail"), "cheie de publicare gresita"), "the hub's message");
                // Waits 2.5 seconds to give a retry time to happen. The hub must still have
                // printed only one connect for the leader.
                Thread.Sleep(2500);
                Assert.Equal(1, hub.Count("leader G1: connected"));
                Assert.Equal(false, Status("connected"));
                // While disconnected, Flatten must log that it was not sent, never that it was
                // broadcast.
                CopyEngine.Flatten();
                Assert.True(Logged("[lider] flatten netrimis"));
                Assert.False(Logged("[lider] flatten difuzat"));

                // An empty group stops Start before any connection, with "running" false and a
                // detail naming the missing field. An empty key likewise leaves the engine not
                // running.
                StartHub(hub, "leader", "", "right", acc);
                Assert.Equal(false, Status("running"));
                Assert.Equal("lipseste grupul sau cheia de publicare", Status("detail"));
                StartHub(hub, "leader", "G1", "", acc);
                Assert.Equal(false, Status("running"));
            }
        }

        [Fact]
        public void FollowerCopiesChangesScaledMappedInvertedWithBracketsAndFlatten()
        {
            using (var hub = new HubProcess("FOLLOW-1=k"))
            using (var leader = new HubPeer(hub.Url + "/ws?group=FOLLOW-1&role=leader&key=k"))
            {
                Account f = NewAccount("Follower");
                Future("NQ 09-27", 20000);
                Future("MES 09-27", 6000);
                Eventually(() => leader.Got("welcome").Count == 1, "leader in");
                // This snapshot arrives before the follower exists, so NQ 2 becomes the baseline
                // the follower must not copy.
                leader.Send("{'t':'state','positions':[{'symbol':'NQ','qty':2,'contract':'NQ 09-27'}],'ts':1}");

                // The follower uses multiplier 1.5 rounded up, maxQty 4, ES mapped to MES, and
                // inversion. For example, leader ES 1 gives 1.5, which rounds up to 2, then
                // inverts to -2 on MES.
                StartHub(hub, "follower", "follow-1", "", f, ",'multiplier':1.5,'rounding':'ceil','maxQty':4,'symbolMap':'ES=MES','invert':true");
                Eventually(() => Equals(Status("leaderOnline"), true) && Equals(Status("symbols"), 1), "welcome and snapshot");
                // The old NQ position grows to 3 but is still not copied. The empty state that
                // follows ends it, so later NQ changes count.
                leader.Send("{'t':'state','positions':[{'symbol':'NQ','qty':3,'contract':'NQ 09-27'}],'ts':2}");
                Stays(() => Qty(f, "NQ") == 0, "the leader's old position is only the baseline");
                leader.Send("{'t':'state','positions':[],'ts':3}");

                leader.Send("{'t':'state','positions':[{'symbol':'ES','qty':1,'contract':'ES 09-27'}],'ts':4}");
                Eventually(() => Qty(f, "MES") == -2, "ceil(1.5) inverted on the mapped symbol");
                Assert.Equal("MES 09-27", f.Positions.Single().Instrument.FullName);
                // ES 2 gives 3, so the follower goes from -2 to -3. The leader is long with stop
                // 5990 and target 6020. The inverted short therefore gets a buy stop at 6020 and a
                // buy limit at 5990, each for 3.
                leader.Send("{'t':'state','positions':[{'symbol':'ES','qty':2,'contract':'ES 09-27','stopLoss':5990,'takeProfit':6020}],'ts':5}");
                Eventually(() => Qty(f, "MES") == -3, "the difference");
                Eventually(() => WorkingOrders(f).Any(o => o.OrderType == OrderType.StopMarket && o.OrderAction == OrderAction.Buy && o.StopPrice == 6020 && o.Quantity == 3)
                              && WorkingOrders(f).Any(o => o.OrderType == OrderType.Limit && o.OrderAction == OrderAction.Buy && o.LimitPrice == 5990 && o.Quantity == 3), "inverted SL/TP");
                // ES 5 gives 7.5, which rounds up to 8, then is capped at maxQty 4, giving -4.
                leader.Send("{'t':'state','positions':[{'symbol':'ES','qty':5,'contract':'ES 09-27'}],'ts':6}");
                Eventually(() => Qty(f, "MES") == -4, "capped at maxQty");
                leader.Send("{'t':'state','positions':[],'ts':7}");
                Eventually(() => Qty(f, "MES") == 0 && WorkingOrders(f).Length == 0, "leader flat closes it");

                // NQ is not mapped, so leader NQ 1 gives ceil(1.5) = 2 and then -2 on NQ itself.
                leader.Send("{'t':'state','positions':[{'symbol':'NQ','qty':1,'contract':'NQ 09-27'}],'ts':8}");
                Eventually(() => Qty(f, "NQ") == -2, "copied once the old position closed");
                leader.Send("{'t':'flatten','ts':9}");
                Eventually(() => Qty(f, "NQ") == 0, "flatten from the hub");

                leader.Close();
                Eventually(() => Equals(Status("leaderOnline"), false), "leader offline");
            }
        }

        [Fact]
        public void FollowerDailyLossLimitPausesCopyingAndClosesUntilTheNextDay()
        {
            using (var hub = new HubProcess("LOSS-1=k"))
            using (var leader = new HubPeer(hub.Url + "/ws?group=LOSS-1&role=leader&key=k"))
            {
                Account f = NewAccount("Follower");
                Instrument cl = Future("CL 09-27", 70);
                Eventually(() => leader.Got("welcome").Count == 1, "leader in");
                leader.Send("{'t':'state','positions':[],'ts':1}");
                // Fixed sizing orders 2 contracts whatever the leader holds. The daily loss limit
                // is 30.
                StartHub(hub, "follower", "LOSS-1", "", f, ",'sizing':'fixed','fixedQty':2,'dailyLossLimit':30");
                Eventually(() => Equals(Status("leaderOnline"), true), "connected");

                leader.Send("{'t':'state','positions':[{'symbol':'CL','qty':1,'contract':'CL 09-27'}],'ts':2}");
                Eventually(() => Qty(f, "CL") == 2, "fixed size");
                // The price drops from 70 to 50 while the follower holds 2. The flip to -1 that
                // follows should find the day's loss past 30 and pause the follower instead of
                // copying.
                cl.SetLastPrice(50);
                leader.Send("{'t':'state','positions':[{'symbol':'CL','qty':-1,'contract':'CL 09-27'}],'ts':3}");
                Eventually(() => ((string)Status("detail") ?? "").StartsWith("pauza: pierdere zilnica"), "paused on the loss");
                Eventually(() => Qty(f, "CL") == 0, "positions closed");
                leader.Send("{'t':'state','positions':[{'symbol':'CL','qty':3,'contract':'CL 09-27'}],'ts':4}");
                Stays(() => Qty(f, "CL") == 0, "no copying while paused");

                // Reads the engine's private follower field and sets pausedDay to a long-past day.
                // This makes the next state look like it arrives on a new day without waiting for
                // the date to change.
                object engine = typeof(CopyEngine).GetField("follower", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                engine.GetType().GetField("pausedDay", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(engine, "2000-1-1");
                leader.Send("{'t':'state','positions':[{'symbol':'CL','qty':4,'contract':'CL 09-27'}],'ts':5}");
                // With the pause lifted, fixed sizing buys 2 against the leader's 4.
                Eventually(() => Logged("[client] buy 2 CL (tinta 2, lider 4)"), "a new day lifts the pause");
            }
        }

        [Fact]
        public void StopDisconnectsAndSavesDisabled()
        {
            using (var hub = new HubProcess("STOP-1=k"))
            using (var leader = new HubPeer(hub.Url + "/ws?group=STOP-1&role=leader&key=k"))
            {
                Eventually(() => leader.Got("welcome").Count == 1, "leader in");
                Account f = NewAccount("Follower");
                StartHub(hub, "follower", "STOP-1", "", f);
                Eventually(() => leader.Got("followers").Any(m => Equals(m["count"], 1)), "follower joined");
                // Start saves enabled true. Stop must leave the hub, save false and report not
                // running.
                Assert.Equal(true, Saved("config.json")["enabled"]);

                CopyEngine.Stop();
                Eventually(() => leader.Got("followers").Any(m => Equals(m["count"], 0)), "follower left the hub");
                Assert.Equal(false, Saved("config.json")["enabled"]);
                Assert.Equal(false, Status("running"));
            }
        }
    }
}
