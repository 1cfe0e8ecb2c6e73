/*
 * Shared base for the engine tests. The constructor gives each test a fresh temp folder by
 * pointing XDG_DATA_HOME at it, and subscribes to the copy log. Dispose shuts the engine down,
 * unsubscribes and deletes the folder. A test builds page JSON with Page and Target, starts
 * copying with StartLocal, places orders with Market or Working, then polls with Eventually or
 * Stays and reads positions, orders, log lines or saved files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

// CopyEngine is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CopyTradingNT.Tests
{
    // Each test gets its own settings folder (CopySettings.Dir follows XDG_DATA_HOME under Mono),
    // its own accounts on the stand-in, and ends with every engine stopped.
    public abstract class EngineTest : IDisposable
    {
        /// <summary>
        /// Shared across all instances and bumped with Interlocked, so account names never repeat
        /// within a run, for example "Src-1" then "Src-2".
        /// </summary>
        private static int counter;
        protected readonly string dataDir;
        /// <summary>
        /// The handler adds lines and Logged reads them, so both lock on the list.
        /// </summary>
        protected readonly List<string> log = new List<string>();

        protected EngineTest()
        {
            dataDir = Path.Combine(Path.GetTempPath(), "copytrading-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataDir);
            // This changes the whole process, which is one more reason tests must not run in
            // parallel.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataDir);
            // The event is static, so Dispose must remove this handler, or past tests would keep
            // collecting lines.
            CopyLog.LineLogged += OnLine;
        }

        private void OnLine(string line, string level) { lock (log) log.Add(line); }

        protected bool Logged(string part)
        {
            lock (log) return log.Any(l => l.Contains(part));
        }

        public virtual void Dispose()
        {
            // Stopping the engine comes before the folder is deleted, so nothing is still writing
            // into it.
            CopyEngine.Shutdown();
            CopyLog.LineLogged -= OnLine;
            // Deletion errors are swallowed so that cleanup cannot fail a test.
            try { Directory.Delete(dataDir, true); } catch { }
        }

        protected static Account NewAccount(string name)
        {
            return new Account(name + "-" + Interlocked.Increment(ref counter));
        }

        protected static Instrument Future(string contract, double price)
        {
            Instrument i = Instrument.GetInstrument(contract, false);
            i.SetLastPrice(price);
            return i;
        }

        // The page's JSON (single quotes for readability), parsed as the window parses it.
        protected static IDictionary<string, object> Page(string json)
        {
            // Every single quote becomes a double quote, so values cannot contain apostrophes.
            // Objects come back as dictionaries and arrays as object arrays.
            return (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json.Replace('\'', '"'));
        }

        // One target of the page's local config: its account and any further 'key':value pairs.
        protected static string Target(Account a, string more = "")
        {
            // A non-empty more must start with a comma: Target(a, ",'multiplier':2") gives
            // {'accountId':'X-3','multiplier':2}.
            return "{'accountId':'" + a.Name + "'" + more + "}";
        }

        protected static void StartLocal(Account source, string options, params string[] targets)
        {
            // options also starts with a comma, for example ",'enabled':true", and is placed
            // between the source account and the targets array.
            CopyEngine.StartLocal(Page("{'leaderAccountId':'" + source.Name + "'" + options + ",'targets':[" + string.Join(",", targets) + "]}"));
        }

        protected static IDictionary<string, object> PausedTargets()
        {
            return (IDictionary<string, object>)CopyEngine.LocalStatus()["paused"];
        }

        protected static void Market(Account a, OrderAction action, int qty, Instrument i)
        {
            a.Submit(new[] { a.CreateOrder(i, action, OrderType.Market, OrderEntry.Manual, TimeInForce.Day, qty, 0, 0, "", "", DateTime.MaxValue, null) });
        }

        protected static Order Working(Account a, OrderAction action, OrderType type, int qty, Instrument i, double price, string oco, string name)
        {
            // A limit order takes price as its limit; any other type takes it as its stop. Orders
            // sharing an oco string are linked.
            Order o = a.CreateOrder(i, action, type, OrderEntry.Manual, TimeInForce.Gtc, qty,
                type == OrderType.Limit ? price : 0, type == OrderType.Limit ? 0 : price, oco, name, DateTime.MaxValue, null);
            a.Submit(new[] { o });
            return o;
        }

        // Signed position of the account on a master symbol.
        protected static int Qty(Account a, string root)
        {
            // Long counts positive, short negative and flat zero, so long 2 and short 1 on the
            // same root sum to 1.
            lock (a.Positions)
                return a.Positions.Where(p => p.Instrument.MasterInstrument.Name == root)
                    .Sum(p => p.MarketPosition == MarketPosition.Short ? -p.Quantity : p.MarketPosition == MarketPosition.Long ? p.Quantity : 0);
        }

        protected static Order[] WorkingOrders(Account a)
        {
            // Working means any order whose state is not final.
            return CopyTrade.OrdersOf(a).Where(o => !CopyTrade.IsFinal(o.OrderState)).ToArray();
        }

        protected static void Eventually(Func<bool> condition, string what, int ms = 5000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            // Polls every 20 ms and fails once the deadline passes without the condition holding.
            while (!condition())
            {
                if (DateTime.UtcNow > end) Assert.Fail("not reached within " + ms + " ms: " + what);
                Thread.Sleep(20);
            }
        }

        // Nothing happens for a while: lets timers and the event thread run, then checks.
        protected static void Stays(Func<bool> condition, string what, int ms = 700)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            // Unlike Eventually, the condition must hold at every poll for the whole window, so a
            // brief lapse fails the test.
            while (DateTime.UtcNow < end)
            {
                Assert.True(condition(), what);
                Thread.Sleep(20);
            }
        }

        protected string SavedText(string file)
        {
            // Saved files sit in a CopyTradingNT folder under this test's data folder.
            return File.ReadAllText(Path.Combine(dataDir, "CopyTradingNT", file));
        }

        protected IDictionary<string, object> Saved(string file)
        {
            return (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(SavedText(file));
        }
    }
}
