/*
 * Checks the rules the local copy keeps. A position the source held before the start is ignored
 * until the source passes through flat, unless alignOnEnable copies it. A daily loss limit and a
 * burst of increasing orders each pause one target. A disconnected source freezes copying without
 * closing anything. A fill is counted once even when a pass runs before its position update. A
 * start with no usable target fails. Pause reasons and ignored symbols are read back through
 * LocalStatus and PausedTargets.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace CopyTradingNT.Tests
{
    // Rules the local jobs rest on.
    public class LocalRulesTests : EngineTest
    {
        private static List<string> Ignored()
        {
            return (List<string>)CopyEngine.LocalStatus()["ignored"];
        }

        [Fact]
        public void SourcePositionsHeldAtStartWaitForFlatUnlessAligned()
        {
            Account src = NewAccount("Sim"), t1 = NewAccount("T1"), t2 = NewAccount("T2");
            Instrument rty = Future("RTY 03-27", 2000);
            Market(src, OrderAction.Buy, 2, rty);
            Eventually(() => Qty(src, "RTY") == 2, "source holds before the start");

            // RTY is already held at 2, so it is put on the ignored list. Growing it to 3 copies
            // nothing. Selling 3 makes it flat and releases it, so the next buy of 1 is copied as
            // 1.
            StartLocal(src, "", Target(t1));
            Assert.Contains("RTY", Ignored());
            Market(src, OrderAction.Buy, 1, rty);
            Stays(() => Qty(t1, "RTY") == 0, "an old position is not copied, even when it grows");
            Market(src, OrderAction.Sell, 3, rty);
            Eventually(() => !Ignored().Contains("RTY"), "released once the source is flat");
            Market(src, OrderAction.Buy, 1, rty);
            Eventually(() => Qty(t1, "RTY") == 1, "copied after passing through flat");

            // Restarting with alignOnEnable and only T2 at multiplier 2 copies the source's
            // current 1 as 2 straight away.
            StartLocal(src, ",'alignOnEnable':true", Target(t2, ",'multiplier':2"));
            Eventually(() => Qty(t2, "RTY") == 2, "aligned at the start");
        }

        [Fact]
        public void DailyLossLimitPausesTheTargetAndClosesIt()
        {
            Account src = NewAccount("Sim"), t = NewAccount("T"), free = NewAccount("Free");
            Instrument zn = Future("ZN 03-27", 100);
            StartLocal(src, "", Target(t, ",'multiplier':2,'dailyLossLimit':50"), Target(free));
            Market(src, OrderAction.Buy, 1, zn);
            Eventually(() => Qty(t, "ZN") == 2 && Qty(free, "ZN") == 1, "copied");

            zn.SetLastPrice(70);   // the target is 60 down
            // The longer wait allows for the loss being checked on a timer rather than at once.
            Eventually(() => Qty(t, "ZN") == 0, "closed on the loss limit", 9000);
            Assert.StartsWith("pauza: pierdere zilnica", (string)PausedTargets()[t.Name]);
            Market(src, OrderAction.Buy, 1, zn);
            // The pause applies only to T. Free still copies, going from 1 to 2.
            Eventually(() => Qty(free, "ZN") == 2, "the other target copies");
            Stays(() => Qty(t, "ZN") == 0, "the paused target does not");
        }

        [Fact]
        public void FifteenIncreasingOrdersInTenSecondsPauseTheTarget()
        {
            Account src = NewAccount("Sim"), t = NewAccount("T");
            Instrument sixE = Future("6E 03-27", 1.1);
            StartLocal(src, "", Target(t));
            // Sixteen increasing buys 40 ms apart all fall well inside ten seconds. The first 15
            // are copied and the sixteenth trips the breaker, so the target stays at 15 and is
            // paused.
            for (int i = 0; i < 16; i++) { Market(src, OrderAction.Buy, 1, sixE); Thread.Sleep(40); }
            Eventually(() => Qty(src, "6E") == 16, "source filled");
            Eventually(() => PausedTargets().ContainsKey(t.Name), "paused by the circuit breaker");
            Assert.Contains("prea multe ordine", (string)PausedTargets()[t.Name]);
            Stays(() => Qty(t, "6E") == 15, "the sixteenth is not sent");
        }

        [Fact]
        public void DisconnectedSourceFreezesCopyingUntilItIsBack()
        {
            Account src = NewAccount("Sim"), t = NewAccount("T");
            Instrument hg = Future("HG 03-27", 4);
            StartLocal(src, "", Target(t));
            Market(src, OrderAction.Buy, 1, hg);
            Eventually(() => Qty(t, "HG") == 1, "copied");

            // The finally block restores the connection even if a check fails, so the source is
            // back up for the steps that follow.
            src.Connection.Status = ConnectionStatus.Disconnected;
            try
            {
                Eventually(() => Logged("e DECONECTATA"), "the watchdog sees the source down", 6000);
                Stays(() => Qty(t, "HG") == 1, "nothing is closed");
            }
            finally { src.Connection.Status = ConnectionStatus.Connected; }
            Eventually(() => Logged("a revenit"), "back", 6000);
            Market(src, OrderAction.Sell, 1, hg);
            Eventually(() => Qty(t, "HG") == 0, "copying again");
        }

        [Fact]
        public void APassBetweenOurFillAndItsPositionUpdateCountsTheFillOnce()
        {
            Account src = NewAccount("Sim"), t = NewAccount("T");
            Instrument zb = Future("ZB 03-27", 120);
            StartLocal(src, "", Target(t));
            Market(src, OrderAction.Buy, 1, zb);
            Eventually(() => Qty(t, "ZB") == 1, "copied");

            // Reads the engine's private local copy and holds its Gate. Handlers that need Gate,
            // such as the target's position update, then wait while the test acts.
            var local = (CopyLocal)typeof(CopyEngine).GetField("local", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            lock (local.Gate)   // the target's position update waits here, as behind a running pass
            {
                Assert.True(CopyEngine.AdjustTarget(t.Name, "ZB", 1));
                Eventually(() => Qty(t, "ZB") == 2, "our +1 filled");
                // Runs a pass with OnSettle after the +1 has filled but before its position update
                // can be handled. Monitor locks are re-entrant, so this thread is not blocked by
                // its own hold on Gate. The target must stay at 2, neither resending the +1 nor
                // undoing it.
                typeof(CopyLocal).GetMethod("OnSettle", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(local, null);
            }
            Stays(() => Qty(t, "ZB") == 2, "the fill is not counted twice", 1500);
        }

        [Fact]
        public void StartWithoutAValidTargetFails()
        {
            Account src = NewAccount("Sim");
            // None of the targets can be used: an empty account, the source itself, and an account
            // that does not exist. The start must fail with that detail.
            StartLocal(src, "", "{'accountId':''}", Target(src), "{'accountId':'NoSuchAccount'}");
            Assert.Equal(false, CopyEngine.LocalStatus()["running"]);
            Assert.Equal("nicio tinta valida", CopyEngine.LocalStatus()["detail"]);
        }
    }
}
