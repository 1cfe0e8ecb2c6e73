/*
 * Drives each local copy command the window offers through its CopyEngine call against simulated
 * accounts. The local copy is started first with StartLocal and Target. Commands include
 * StopLocal, FlattenLocal, PauseTarget, AdjustTarget, FlattenAccount and FlattenAll. Tests then
 * check positions, working orders, saved local-config.json and the log. Copying is always by
 * change: after a flatten, pause or resume, a target follows only the source's next change, not
 * its full size. Later tests cover mirrored stop-loss/take-profit pairs and saving with clamped
 * values and autostart.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace CopyTradingNT.Tests
{
    // The local copy's commands, each through the CopyEngine call that the window's page makes.
    public class LocalJobsTests : EngineTest
    {
        [Fact]
        public void StopLocalStopsCopyingAndSavesDisabled()
        {
            Account src = NewAccount("Sim"), t = NewAccount("T");
            Instrument nq = Future("NQ 03-27", 20000);
            StartLocal(src, "", Target(t));
            Market(src, OrderAction.Buy, 1, nq);
            Eventually(() => Qty(t, "NQ") == 1, "copied while running");

            // StopLocal must report not running at once and save enabled false. The source's next
            // fill must not reach the target.
            CopyEngine.StopLocal();
            Assert.Equal(false, CopyEngine.LocalStatus()["running"]);
            Assert.Equal(false, Saved("local-config.json")["enabled"]);
            Market(src, OrderAction.Buy, 2, nq);
            Eventually(() => Qty(src, "NQ") == 3, "source filled");
            Stays(() => Qty(t, "NQ") == 1, "no copy after stop");
        }

        [Fact]
        public void FlattenLocalClosesTargetsOnlyAndCopyingGoesOn()
        {
            Account src = NewAccount("Sim"), t1 = NewAccount("T1"), t2 = NewAccount("T2");
            Instrument nq = Future("NQ 06-27", 20000);
            // T2 has multiplier 2, so a buy of 2 gives T1 2 and T2 4.
            StartLocal(src, "", Target(t1), Target(t2, ",'multiplier':2"));
            Market(src, OrderAction.Buy, 2, nq);
            Eventually(() => Qty(t1, "NQ") == 2 && Qty(t2, "NQ") == 4, "copied");
            Working(t1, OrderAction.Buy, OrderType.Limit, 1, nq, 19000, "", "manual");
            Eventually(() => WorkingOrders(t1).Length == 1, "manual order working");

            // Only targets are flattened and their manual orders cancelled. The source keeps 2.
            // Copying continues from there: the next +1 gives T1 +1 and T2 +2, not an alignment to
            // the source's 3.
            CopyEngine.FlattenLocal();
            Eventually(() => Qty(t1, "NQ") == 0 && Qty(t2, "NQ") == 0 && WorkingOrders(t1).Length == 0, "targets flat, orders cancelled");
            Stays(() => Qty(src, "NQ") == 2 && Qty(t1, "NQ") == 0, "source untouched, flatten sticks");

            Market(src, OrderAction.Buy, 1, nq);
            Eventually(() => Qty(t1, "NQ") == 1 && Qty(t2, "NQ") == 2, "later change copied");
        }

        [Fact]
        public void PausedTargetGetsNothingAndResumesFromItsPosition()
        {
            Account src = NewAccount("Sim"), t1 = NewAccount("T1"), t2 = NewAccount("T2");
            Instrument es = Future("ES 03-27", 6000);
            StartLocal(src, "", Target(t1), Target(t2));

            // Pausing is saved as enabled false for that target in local-config.json.
            CopyEngine.PauseTarget(t2.Name, true);
            Assert.Contains(t2.Name, PausedTargets().Keys);
            var saved = ((IEnumerable<object>)Saved("local-config.json")["targets"]).Cast<IDictionary<string, object>>().ToList();
            Assert.Equal(false, saved.Single(x => (string)x["accountId"] == t2.Name)["enabled"]);
            Market(src, OrderAction.Buy, 1, es);
            Eventually(() => Qty(t1, "ES") == 1, "other target copies");
            Stays(() => Qty(t2, "ES") == 0, "paused target gets nothing");

            // On resume T2 is not aligned to the source's 2. Only the next +1 is copied, so T2
            // goes from 0 to 1 while T1 reaches 2.
            CopyEngine.PauseTarget(t2.Name, false);
            Assert.DoesNotContain(t2.Name, PausedTargets().Keys);
            Market(src, OrderAction.Buy, 1, es);
            Eventually(() => Qty(t1, "ES") == 2 && Qty(t2, "ES") == 1, "resumed target follows the change from 0");

            // While paused, T2 is left alone even when the source goes flat. Its position of 1 and
            // its manual order both remain.
            CopyEngine.PauseTarget(t2.Name, true);
            Working(t2, OrderAction.Buy, OrderType.Limit, 1, es, 5000, "", "manual");
            Market(src, OrderAction.Sell, 2, es);
            Eventually(() => Qty(t1, "ES") == 0, "the source's flat closes the running target");
            Stays(() => Qty(t2, "ES") == 1 && WorkingOrders(t2).Length == 1, "nothing is closed or cancelled on the paused one");
        }

        [Fact]
        public void AdjustAddsOrRemovesOneLotOnlyWhileSourceHolds()
        {
            Account src = NewAccount("Sim"), t = NewAccount("T");
            Instrument es = Future("ES 06-27", 6000);
            // AdjustTarget returns false and logs a reason in two cases: when the local copy is
            // not running, and when the source holds nothing in that symbol.
            Assert.False(CopyEngine.AdjustTarget(t.Name, "ES", 1));
            Assert.True(Logged("copierea locala nu ruleaza"));

            StartLocal(src, "", Target(t));
            Assert.False(CopyEngine.AdjustTarget(t.Name, "ES", 1));
            Assert.True(Logged("sursa e plata"));

            // +1 and -1 are in the direction of the position. On a copied short of -2, +1 gives -3
            // and -1 gives -2.
            Market(src, OrderAction.Sell, 2, es);
            Eventually(() => Qty(t, "ES") == -2, "copied short");
            Assert.True(CopyEngine.AdjustTarget(t.Name, "ES", 1));
            Eventually(() => Qty(t, "ES") == -3, "+1 makes the short longer");
            Assert.True(CopyEngine.AdjustTarget(t.Name, "ES", -1));
            Eventually(() => Qty(t, "ES") == -2, "-1 makes it shorter");
            Assert.True(CopyEngine.AdjustTarget(t.Name, "ES", 1));
            Eventually(() => Qty(t, "ES") == -3, "+1 again");
            // 4.5 seconds without the offset being undone shows later passes keep it rather than
            // realigning the target to the source.
            Stays(() => Qty(t, "ES") == -3, "the offset is kept", 4500);
        }

        [Fact]
        public void FlattenAccountClosesOnlyThatAccount()
        {
            Account src = NewAccount("Sim"), t1 = NewAccount("T1"), t2 = NewAccount("T2"), other = NewAccount("Other"), kept = NewAccount("Kept");
            Instrument cl = Future("CL 03-27", 70);
            StartLocal(src, "", Target(t1), Target(t2));
            Market(src, OrderAction.Buy, 1, cl);
            Market(other, OrderAction.Buy, 3, cl);
            Market(kept, OrderAction.Sell, 1, cl);
            Eventually(() => Qty(t1, "CL") == 1 && Qty(t2, "CL") == 1 && Qty(other, "CL") == 3, "set up");

            // Works on a target, where it goes through the engine and logs so. It also works on an
            // account the copy does not use. An unknown name only logs that the account does not
            // exist.
            CopyEngine.FlattenAccount(t1.Name);
            CopyEngine.FlattenAccount(other.Name);
            CopyEngine.FlattenAccount("NoSuchAccount");
            Eventually(() => Qty(t1, "CL") == 0 && Qty(other, "CL") == 0, "both closed");
            Assert.True(Logged("(tinta, prin motor)"));
            Assert.True(Logged("NoSuchAccount: contul nu exista"));
            // The source, T2 and the unrelated short in Kept must keep their positions.
            Stays(() => Qty(t1, "CL") == 0 && Qty(t2, "CL") == 1 && Qty(src, "CL") == 1 && Qty(kept, "CL") == -1, "the rest keep their positions");
        }

        [Fact]
        public void FlattenAllLeavesEveryAccountFlatAndCopyingOn()
        {
            Account src = NewAccount("Sim"), t = NewAccount("T"), other = NewAccount("Other");
            Instrument gc = Future("GC 03-27", 2000);
            // Multiplier 3, so the source's 1 gives 3 on the target.
            StartLocal(src, "", Target(t, ",'multiplier':3"));
            Market(src, OrderAction.Buy, 1, gc);
            Market(other, OrderAction.Sell, 2, gc);
            Eventually(() => Qty(t, "GC") == 3 && Qty(other, "GC") == -2, "set up");
            Working(src, OrderAction.Sell, OrderType.StopMarket, 1, gc, 1990, "", "Stop loss");
            Working(other, OrderAction.Buy, OrderType.Limit, 1, gc, 1900, "", "manual");

            // Every account shown goes flat with no working orders, including the source and the
            // unrelated account. The local copy stays running.
            CopyEngine.FlattenAll();
            var mine = new[] { src, t, other };
            Eventually(() => mine.All(a => Qty(a, "GC") == 0 && WorkingOrders(a).Length == 0), "all flat, no working orders");
            Assert.Equal(true, CopyEngine.LocalStatus()["running"]);

            // From flat, the source's sell of 1 is copied as 3 × -1 = -3.
            Market(src, OrderAction.Sell, 1, gc);
            Eventually(() => Qty(t, "GC") == -3, "copying goes on");
        }

        [Fact]
        public void StopLossAndTakeProfitAreMirroredAsOnePairAndFollowTheSource()
        {
            Account src = NewAccount("Sim"), t1 = NewAccount("T1"), t2 = NewAccount("T2");
            Instrument ym = Future("YM 03-27", 100);
            StartLocal(src, "", Target(t1), Target(t2, ",'invert':true"));
            Market(src, OrderAction.Buy, 1, ym);
            Eventually(() => Qty(t1, "YM") == 1 && Qty(t2, "YM") == -1, "copied");
            // Both source exits share the OCO id "src-oco", so they count as one pair.
            Order sl = Working(src, OrderAction.Sell, OrderType.StopMarket, 1, ym, 95, "src-oco", "Stop loss");
            Working(src, OrderAction.Sell, OrderType.Limit, 1, ym, 110, "src-oco", "Profit target");

            Eventually(() => WorkingOrders(t1).Length == 2 && WorkingOrders(t2).Length == 2, "pairs placed");
            Order[] o1 = WorkingOrders(t1), o2 = WorkingOrders(t2);
            // T1 copies the pair as is. On inverted T2 the prices swap roles: the source's stop at
            // 95 becomes a buy limit at 95, and its target at 110 becomes a buy stop at 110.
            Assert.Equal(95, o1.Single(o => o.OrderType == OrderType.StopMarket && o.OrderAction == OrderAction.Sell).StopPrice);
            Assert.Equal(110, o1.Single(o => o.OrderType == OrderType.Limit && o.OrderAction == OrderAction.Sell).LimitPrice);
            Assert.Equal(110, o2.Single(o => o.OrderType == OrderType.StopMarket && o.OrderAction == OrderAction.Buy).StopPrice);
            Assert.Equal(95, o2.Single(o => o.OrderType == OrderType.Limit && o.OrderAction == OrderAction.Buy).LimitPrice);
            // Each target's two orders share one non-empty OCO id of their own, different from the
            // other target's.
            Assert.True(o1[0].Oco.Length > 0 && o1[0].Oco == o1[1].Oco && o2[0].Oco == o2[1].Oco && o1[0].Oco != o2[0].Oco);

            // Moving the source stop to 97 must move T1's stop and T2's limit to 97.
            sl.StopPriceChanged = 97;
            src.Change(new[] { sl });
            Eventually(() => WorkingOrders(t1).Any(o => o.OrderType == OrderType.StopMarket && o.StopPrice == 97)
                          && WorkingOrders(t2).Any(o => o.OrderType == OrderType.Limit && o.LimitPrice == 97), "moved with the source");

            // At 96.5 the source's and T1's sell stops at 97 trigger, and T2's buy limit at 97
            // fills. Once all are flat no order may be left working.
            ym.SetLastPrice(96.5);
            Eventually(() => Qty(src, "YM") == 0 && Qty(t1, "YM") == 0 && Qty(t2, "YM") == 0, "the stop closes all");
            Eventually(() => WorkingOrders(t1).Length == 0 && WorkingOrders(t2).Length == 0 && WorkingOrders(src).Length == 0, "nothing left working");
        }

        [Fact]
        public void RemovingOneSourceExitKeepsTheOtherOnTheTarget()
        {
            Account src = NewAccount("Sim"), t = NewAccount("T");
            Instrument ym = Future("YM 06-27", 100);
            StartLocal(src, "", Target(t));
            Market(src, OrderAction.Buy, 1, ym);
            Eventually(() => Qty(t, "YM") == 1, "copied");
            // Exits sent without an OCO id are still mirrored as a pair on the target.
            Working(src, OrderAction.Sell, OrderType.StopMarket, 1, ym, 95, "", "Stop loss");
            Order tp = Working(src, OrderAction.Sell, OrderType.Limit, 1, ym, 110, "", "Profit target");
            Eventually(() => WorkingOrders(t).Length == 2, "pair placed");

            // The platform's events wait a little after the source's cancel, so the engine acts
            // on the target while its pair is still working.
            src.OrderUpdate += (s, e) => { if (e.Order == tp && e.OrderState == OrderState.Cancelled) Thread.Sleep(300); };
            // After the source's take-profit is cancelled, only the target's take-profit may go.
            // Its stop must stay at 95.
            src.Cancel(new[] { tp });
            Eventually(() => WorkingOrders(t).Length == 1, "the target's take-profit goes");
            Stays(() => WorkingOrders(t).Length == 1 && WorkingOrders(t)[0].OrderType == OrderType.StopMarket && WorkingOrders(t)[0].StopPrice == 95, "its stop stays");
        }

        [Fact]
        public void SettingsAreSavedClampedAndEnabledEnginesAutostart()
        {
            Account src = NewAccount("Sim"), t = NewAccount("T");
            // Enabled alone does not start anything here; only MaybeAutostart does. The group "
            // grp-1 " is saved trimmed and upper-cased. Multiplier 5000 is clamped to 1000 and
            // fixedQty 0 is raised to 1.
            CopyEngine.ApplySettings(Page("{'role':'leader','enabled':true,'hub':'ws://127.0.0.1:9','groupId':' grp-1 ','publisherKey':'k','accountId':'" + src.Name + "','multiplier':5000,'fixedQty':0}"));
            // maxQty -4 is saved as 0. The target naming the source account is dropped, which is
            // why Single finds one target.
            CopyEngine.ApplyLocalSettings(Page("{'enabled':true,'leaderAccountId':'" + src.Name + "','targets':[" + Target(t, ",'maxQty':-4") + "," + Target(src) + "]}"));
            Assert.Equal(false, CopyEngine.Status()["running"]);
            Assert.Equal(false, CopyEngine.LocalStatus()["running"]);

            IDictionary<string, object> hub = Saved("config.json");
            Assert.Equal("GRP-1", hub["groupId"]);
            Assert.Equal(1000, System.Convert.ToDouble(hub["multiplier"]));
            Assert.Equal(1, hub["fixedQty"]);
            Assert.Equal("GRP-1", CopySettings.Load().groupId);
            LocalCopySettings local = LocalCopySettings.Load();
            Assert.Equal(0, local.targets.Single().maxQty);

            // MaybeAutostart starts both engines because both were saved enabled.
            CopyEngine.MaybeAutostart();
            Assert.Equal(true, CopyEngine.Status()["running"]);
            Assert.Equal(true, CopyEngine.LocalStatus()["running"]);

            // Unlike StopLocal, Shutdown leaves the saved enabled flag on.
            CopyEngine.Shutdown();
            Assert.Equal(false, CopyEngine.Status()["running"]);
            Assert.Equal(false, CopyEngine.LocalStatus()["running"]);
            Assert.Equal(true, Saved("local-config.json")["enabled"]);   // still on at the next start
        }
    }
}
