/*
 * Checks the copy rules without starting an engine: how a target scales a source quantity, how the
 * symbol map is parsed and read in both directions, and how saved settings are read and clamped.
 * Each test builds a target or settings object, either directly or from a dictionary shaped like
 * the page's JSON, then compares fields or results.
 */
using System.Collections.Generic;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace CopyTradingNT.Tests
{
    // The rules the copy rests on: sizing, the symbol map, and reading the saved settings.
    public class RulesTests
    {
        /// <summary>
        /// Worked rows: 3 × 0.5 = 1.5 floors to 1 and ceils to 2. 10 × 0.3 must floor to 3, so
        /// Scale absorbs tiny float error before flooring. 4 × 2.5 = 10 is cut to 6. A maxQty of 0
        /// sets no cap, since 10 × 0.3 still gives 3.
        /// </summary>
        [Theory]
        [InlineData("multiplier", 0.5, 1, "floor", 0, false, 3, 1)]
        [InlineData("multiplier", 0.5, 1, "ceil", 0, false, 3, 2)]
        [InlineData("multiplier", 0.5, 1, "round", 0, false, -5, -2)]    // 2.5 rounds to even
        [InlineData("multiplier", 0.3, 1, "floor", 0, false, 10, 3)]     // 2.9999999999999996 is 3
        [InlineData("multiplier", 2.5, 1, "round", 6, false, 4, 6)]      // capped at maxQty
        [InlineData("fixed", 1, 3, "round", 0, false, -7, -3)]           // fixed size, source's sign
        [InlineData("multiplier", 1, 1, "round", 0, true, 2, -2)]        // inverted
        [InlineData("multiplier", 0.5, 1, "floor", 0, false, 1, 0)]      // floors to nothing
        public void ScaleSizesRoundsCapsAndInverts(string sizing, double multiplier, int fixedQty, string rounding, int maxQty, bool invert, int qty, int expected)
        {
            // Fields are set directly, skipping FromDict's clamping, so only Scale's own
            // arithmetic is tested.
            var t = new LocalTarget { sizing = sizing, multiplier = multiplier, fixedQty = fixedQty, rounding = rounding, maxQty = maxQty, invert = invert };
            Assert.Equal(expected, t.Scale(qty));
        }

        [Fact]
        public void SymbolMapParsesPairsAndMapsBothWays()
        {
            // Pairs may join with '=', ':' or '>' and be separated by ';', ',' or spaces, and both
            // sides are upper-cased.
            var t = LocalTarget.FromDict(new Dictionary<string, object> { { "symbolMap", "es=mes; NQ:MNQ,YM>MYM ES = X" } });
            Dictionary<string, string> map = t.Map();
            Assert.Equal(3, map.Count);   // "ES = X" splits on the spaces and gives no pair
            Assert.Equal("MES", t.MapSymbol("es"));
            Assert.Equal("MNQ", t.MapSymbol("NQ"));
            // A symbol with no entry comes back upper-cased but otherwise unchanged.
            Assert.Equal("CL", t.MapSymbol("cl"));
            // The reverse lookup finds the leader side from the follower side, ignoring case.
            Assert.Equal("YM", t.LeaderSymbolFor("mym"));
            Assert.Equal("GC", t.LeaderSymbolFor("GC"));

            // The hub settings expose the same mapping calls as a local target.
            var s = CopySettings.FromDict(new Dictionary<string, object> { { "symbolMap", "mes>mnq" } });
            Assert.Equal("MNQ", s.MapSymbol("MES"));
            Assert.Equal("MES", s.LeaderSymbolFor("MNQ"));
        }

        [Fact]
        public void HubSettingsAreValidatedAndClamped()
        {
            // Every value here is wrong in type or range, to show each field falls back or clamps
            // rather than failing.
            CopySettings s = CopySettings.FromDict(new Dictionary<string, object>
            {
                { "role", "boss" }, { "enabled", "yes" }, { "hub", "  " }, { "groupId", " abcde-123 " },
                { "sizing", "huge" }, { "multiplier", "5000" }, { "fixedQty", 0 }, { "rounding", "up" },
                { "maxQty", -3 }, { "dailyLossLimit", -10 }, { "copyBrackets", "no" }, { "invert", 1 }
            });
            // An unknown role falls back to leader, while follower is accepted, as the later check
            // shows.
            Assert.Equal("leader", s.role);
            // Loose truthy and falsy values are accepted: "yes" and 1 read as true, "no" as false.
            Assert.True(s.enabled);
            // A blank hub falls back to the default address.
            Assert.Equal("wss://copy.renlalor.com", s.hub);
            Assert.Equal("ABCDE-123", s.groupId);
            Assert.Equal("multiplier", s.sizing);
            // The multiplier is parsed from a string and clamped to 1000 at the top and 0.01 at
            // the bottom.
            Assert.Equal(1000, s.multiplier);
            Assert.Equal(1, s.fixedQty);
            Assert.Equal("round", s.rounding);
            // Negative limits become 0, which here means no limit.
            Assert.Equal(0, s.maxQty);
            Assert.Equal(0, s.dailyLossLimit);
            Assert.False(s.copyBrackets);
            Assert.True(s.invert);
            Assert.Equal("follower", CopySettings.FromDict(new Dictionary<string, object> { { "role", "follower" } }).role);
            Assert.Equal(0.01, CopySettings.FromDict(new Dictionary<string, object> { { "multiplier", 0 } }).multiplier);
        }

        [Fact]
        public void LocalSettingsClampTargetsAndDropOnesNamingTheSource()
        {
            // Three entries are dropped: one naming the source account, one with an empty
            // accountId and one that is not a dictionary. The two for "A" remain.
            var d = new Dictionary<string, object>
            {
                { "enabled", true }, { "leaderAccountId", "Sim101" },
                { "targets", new object[]
                    {
                        new Dictionary<string, object> { { "accountId", "Sim101" } },
                        new Dictionary<string, object> { { "accountId", "" } },
                        "not a target",
                        new Dictionary<string, object> { { "accountId", "A" }, { "multiplier", 0.001 }, { "fixedQty", 20000 }, { "maxQty", 200000 }, { "sizing", "fixed" }, { "enabled", "false" } },
                        new Dictionary<string, object> { { "accountId", "A" } },
                    } }
            };
            LocalCopySettings s = LocalCopySettings.FromDict(d);
            Assert.True(s.enabled);
            // Keys absent from the dictionary take their defaults: copy on intent on, align on
            // enable off.
            Assert.True(s.copyOnIntent);
            Assert.False(s.alignOnEnable);
            Assert.Equal(2, s.targets.Count);   // duplicates are kept here; the engine skips them
            LocalTarget a = s.targets[0];
            // Target limits are clamped: 0.001 becomes 0.01, 20000 becomes 10000 and 200000
            // becomes 100000.
            Assert.Equal(0.01, a.multiplier);
            Assert.Equal(10000, a.fixedQty);
            Assert.Equal(100000, a.maxQty);
            Assert.Equal("fixed", a.sizing);
            // The string "false" reads as false, and a target without the key is enabled.
            Assert.False(a.enabled);
            Assert.True(s.targets[1].enabled);
        }
    }
}
