/*
 * Runs one local copy from a source account to two targets through CopyEngine.StartLocal. It
 * checks scaling, symbol mapping and inversion when the source opens a position, and that every
 * target goes flat when the source closes.
 */
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace CopyTradingNT.Tests
{
    public class LocalCopyTests : EngineTest
    {
        [Fact]
        public void SourceTradeIsCopiedScaledMappedAndInvertedThenClosed()
        {
            Account src = NewAccount("Sim101"), t1 = NewAccount("T1"), t2 = NewAccount("T2");
            Instrument mnq = Future("MNQ 03-27", 20000);
            Future("MES 03-27", 5000);
            // With alignOnEnable off only new changes are copied. A buy of 2 MNQ gives T1 2×2 = 4
            // MNQ. It gives T2 1×2 = 2, mapped to MES and inverted, so -2 MES.
            CopyEngine.StartLocal(Page("{'enabled':true,'leaderAccountId':'" + src.Name + "','alignOnEnable':false,'copyOnIntent':true,'targets':[" +
                "{'accountId':'" + t1.Name + "','enabled':true,'sizing':'multiplier','multiplier':2,'rounding':'round'}," +
                "{'accountId':'" + t2.Name + "','enabled':true,'sizing':'multiplier','multiplier':1,'symbolMap':'MNQ=MES','invert':true}]}"));
            Assert.Equal(true, CopyEngine.LocalStatus()["running"]);

            Market(src, OrderAction.Buy, 2, mnq);
            Eventually(() => Qty(t1, "MNQ") == 4 && Qty(t2, "MES") == -2, "t1 long 4 MNQ, t2 short 2 MES");
            Assert.Equal("MES 03-27", t2.Positions.Single().Instrument.FullName);

            Market(src, OrderAction.Sell, 2, mnq);
            Eventually(() => Qty(t1, "MNQ") == 0 && Qty(t2, "MES") == 0, "targets flat");
            Stays(() => Qty(t1, "MNQ") == 0 && Qty(t2, "MES") == 0 && Qty(src, "MNQ") == 0, "nothing more is copied");
        }
    }
}
