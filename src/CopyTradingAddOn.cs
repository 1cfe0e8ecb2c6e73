/*
 * Connects a copy-trading engine to the NinjaTrader platform. When the class loads, it hooks
 * assembly resolution for WebView2 libraries. When a Control Center window appears, it starts the
 * engine once, stores a flatten callback in AppDomain data and adds a "Copy Trading" item to the
 * New menu that opens the copy trading window. Closing the Control Center or terminating the
 * add-on shuts the engine down, removes the menu item and withdraws the callback.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public class CopyTradingAddOn : AddOnBase
    {
        /// <summary>
        /// Instalează rezolvarea assembly-urilor WebView2 la încărcarea clasei.
        /// </summary>
        private static readonly bool webView2ResolverInstalled = InstallWebView2Resolver();

        /// <summary>
        /// Hook-ul apelat la Flatten din platformă: închide tot prin motorul de copiere.
        /// </summary>
        private static readonly Action flattenHook = () =>
        {
            CopyLog.Err("FLATTEN TOT cerut din platforma");
            // Exceptions stop here, because the hook runs inside whatever code reads it from the
            // AppDomain slot.
            try { CopyEngine.FlattenAll(); }
            catch (Exception ex) { CopyLog.Err("FLATTEN TOT din platforma: " + ex.Message); }
        };

        /// <summary>
        /// Key in AppDomain data under which the flatten delegate is stored, so code elsewhere in
        /// the same AppDomain can fetch it by this string.
        /// </summary>
        private const string FLATTEN_SLOT = "CopyTradingNT.FlattenAll";

        private static bool InstallWebView2Resolver()
        {
            try
            {
                // The runtime calls this only after normal resolution has failed, and returning
                // null lets that failure continue.
                AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                {
                    try
                    {
                        string name = new System.Reflection.AssemblyName(e.Name).Name;
                        // A name such as "Newtonsoft.Json" returns null right away, leaving it to
                        // other handlers.
                        if (!name.StartsWith("Microsoft.Web.WebView2", StringComparison.OrdinalIgnoreCase)) return null;
                        // orice a fost deja încărcat câștigă
                        foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                            if (string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase)) return a;

                        // întâi folderul platformei, apoi UserDataDir\bin\Custom
                        string appDir = Path.GetDirectoryName(typeof(NinjaTrader.Core.Globals).Assembly.Location);
                        // UserDataDir is joined by plain concatenation, so it must end with a
                        // separator for bin\Custom to land inside it.
                        string[] dirs = { appDir, Globals.UserDataDir + @"bin\Custom" };
                        foreach (string dir in dirs)
                        {
                            // A null directory becomes "", which makes the path just the file
                            // name, resolved against the current directory.
                            string p = Path.Combine(dir ?? "", name + ".dll");
                            // LoadFrom uses the load-from context, so dependencies beside the dll
                            // can be probed, which LoadFile would not do.
                            if (File.Exists(p)) return System.Reflection.Assembly.LoadFrom(p); // LoadFrom, nu LoadFile !
                        }
                    }
                    catch { }
                    // Any exception inside the handler is swallowed and resolution simply fails
                    // instead of throwing into the loader.
                    return null;
                };
                // Returns true once the handler is attached, or false if attaching throws.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Static, so the autostart happens once per AppDomain even across several add-on instances
        /// or Control Center windows.
        /// </summary>
        private static bool autostarted;

        private NTMenuItem menuItem;
        private NTMenuItem newMenu;

        /// <summary>
        /// Înregistrează hook-ul FLATTEN în datele AppDomain-ului.
        /// </summary>
        private static void RegisterFlattenHook()
        {
            // Overwrites whatever value the slot already holds.
            try { AppDomain.CurrentDomain.SetData(FLATTEN_SLOT, flattenHook); } catch { }
        }

        private static void UnregisterFlattenHook()
        {
            // Reference comparison clears the slot only if it still holds this class's delegate,
            // so a value placed there by other code stays.
            try { if (AppDomain.CurrentDomain.GetData(FLATTEN_SLOT) == flattenHook) AppDomain.CurrentDomain.SetData(FLATTEN_SLOT, null); }
            catch { }
        }

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name        = "Copy Trading";
                Description = "Copy trading local (intre conturile tale) + prin hub (lider / client), cu dashboard si configurare web.";
            }
            else if (State == State.Terminated)
            {
                // Repeats the cleanup from OnWindowDestroyed, and RemoveMenu's null check makes a
                // second pass do nothing.
                try { CopyEngine.Shutdown(); } catch { }
                try { RemoveMenu(); } catch { }
                UnregisterFlattenHook();
            }
        }

        protected override void OnWindowCreated(Window window)
        {
            ControlCenter cc = window as ControlCenter;
            if (cc == null) return;

            // Autopornire motor COPIERE — o singură dată, la primul ControlCenter.
            if (!autostarted)
            {
                // Set before the call, so a failed autostart is not retried on later windows.
                autostarted = true;
                try { CopyEngine.MaybeAutostart(); }
                catch (Exception ex) { CopyLog.Err("autostart: " + ex.Message); }
            }

            // înregistrează hook-ul FLATTEN
            RegisterFlattenHook();

            newMenu = Extensions.FindFirst(cc, "ControlCenterMenuItemNew") as NTMenuItem;
            // Without the New menu no item is added, but the flatten hook stays registered.
            if (newMenu == null) return;

            // Curăță eventualele duplicate rămase dintr-un ciclu de addon anterior.
            try
            {
                // ToList takes a snapshot first, because removing from Items while enumerating it
                // would throw.
                foreach (var old in newMenu.Items.OfType<NTMenuItem>().Where(i => Equals(i.Header, "Copy Trading")).ToList())
                    newMenu.Items.Remove(old);
            }
            catch { }

            menuItem = new NTMenuItem
            {
                Header = "Copy Trading",
                Style  = Application.Current.TryFindResource("MainMenuItem") as Style
            };
            menuItem.Click += OnMenuClick;
            newMenu.Items.Add(menuItem);
        }

        protected override void OnWindowDestroyed(Window window)
        {
            if (window is ControlCenter)
            {
                try { CopyEngine.Shutdown(); } catch { }
                RemoveMenu();
                UnregisterFlattenHook();
            }
        }

        private void RemoveMenu()
        {
            if (menuItem == null) return;
            menuItem.Click -= OnMenuClick;
            try
            {
                if (newMenu != null && newMenu.Items.Contains(menuItem))
                    newMenu.Items.Remove(menuItem);
            }
            catch { }
            // Clearing both fields makes later RemoveMenu calls return early.
            menuItem = null;
            newMenu  = null;
        }

        private void OnMenuClick(object sender, RoutedEventArgs e)
        {
            // Each click builds a new window, so several can be open at once.
            try { new CopyTradingWindow().Show(); }
            catch (Exception ex) { CopyLog.Err("deschidere fereastra: " + ex); }
        }
    }
}
