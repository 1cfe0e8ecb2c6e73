// Example host: does the platform's part for the add-on's engines under Mono, where the add-on's
// WPF class and window can't load. It creates the stand-in's accounts named on the command line,
// prints the add-on's log, starts the engines that the saved settings mark enabled (as the add-on
// does on the first Control Center), plays the user's actions read from standard input, and at
// the end of input shuts the engines down (as at Terminated).
//
//   ACCOUNT buy|sell QTY INSTRUMENT                 a market order
//   ACCOUNT buy|sell QTY INSTRUMENT stop|limit PRICE a working order (stop-loss, profit target)
//   price INSTRUMENT PRICE                          the market moves
//   flatten                                         the platform's Flatten (the add-on's hook)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns;

namespace CopyTradingHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: mono Host.exe ACCOUNT [ACCOUNT ...] < actions");
                return 2;
            }
            List<Account> accounts = args.Select(name => new Account(name)).ToList();
            CopyLog.LineLogged += (line, level) => Console.WriteLine((level == "e" ? " ! " : level == "ok" ? " + " : "   ") + line);
            CopyEngine.MaybeAutostart();

            string input;
            while ((input = Console.ReadLine()) != null)
            {
                string[] w = input.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#")) continue;
                Console.WriteLine("> " + string.Join(" ", w));
                try { Act(w, accounts); }
                catch (Exception ex) { Console.WriteLine(" ? " + ex.Message); }
                Thread.Sleep(2000);   // the engines act on timers and the platform's event thread
                Print(accounts);
            }
            CopyEngine.Shutdown();
            return 0;
        }

        private static void Act(string[] w, List<Account> accounts)
        {
            if (w[0] == "flatten") { CopyEngine.FlattenAll(); return; }
            if (w[0] == "price")
            {
                Instrument.GetInstrument(string.Join(" ", w.Skip(1).Take(w.Length - 2)), false).SetLastPrice(Number(w[w.Length - 1]));
                return;
            }
            Account acc = accounts.FirstOrDefault(a => a.Name == w[0]);
            if (acc == null || w.Length < 4 || (w[1] != "buy" && w[1] != "sell")) throw new ArgumentException("not understood: " + string.Join(" ", w));
            OrderAction action = w[1] == "buy" ? OrderAction.Buy : OrderAction.Sell;
            int qty = int.Parse(w[2], CultureInfo.InvariantCulture);
            string kind = w.Length >= 6 ? w[w.Length - 2] : "";
            if (kind == "stop" || kind == "limit")
            {
                Instrument i = Instrument.GetInstrument(string.Join(" ", w.Skip(3).Take(w.Length - 5)), false);
                double price = Number(w[w.Length - 1]);
                // a stop and a limit on one account and instrument form one OCO bracket
                acc.Submit(new[] { acc.CreateOrder(i, action, kind == "stop" ? OrderType.StopMarket : OrderType.Limit, OrderEntry.Manual, TimeInForce.Gtc,
                    qty, kind == "limit" ? price : 0, kind == "stop" ? price : 0, acc.Name + "/" + i.FullName, kind == "stop" ? "Stop loss" : "Profit target", DateTime.MaxValue, null) });
                return;
            }
            Instrument inst = Instrument.GetInstrument(string.Join(" ", w.Skip(3)), false);
            acc.Submit(new[] { acc.CreateOrder(inst, action, OrderType.Market, OrderEntry.Manual, TimeInForce.Day, qty, 0, 0, "", "", DateTime.MaxValue, null) });
        }

        private static double Number(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        private static string Text(double price)
        {
            return price.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static void Print(List<Account> accounts)
        {
            foreach (Account a in accounts)
            {
                var parts = new List<string>();
                lock (a.Positions)
                    foreach (Position p in a.Positions)
                        parts.Add(p.Instrument.FullName + " " + (p.MarketPosition == MarketPosition.Short ? "-" : "+") + p.Quantity + " @ " + Text(p.AveragePrice));
                lock (a.Orders)
                    foreach (Order o in a.Orders.Where(o => o.OrderState == OrderState.Working || o.OrderState == OrderState.Accepted))
                        parts.Add("[" + o.OrderAction.ToString().ToLowerInvariant() + " " + o.Quantity + " " + o.Instrument.FullName + " " +
                                  (o.OrderType == OrderType.Limit ? "limit " + Text(o.LimitPrice) : o.OrderType == OrderType.Market ? "market" : "stop " + Text(o.StopPrice)) + "]");
                Console.WriteLine(string.Format("  {0,-12} {1}", a.Name, parts.Count == 0 ? "flat" : string.Join("  ", parts)));
            }
        }
    }
}
