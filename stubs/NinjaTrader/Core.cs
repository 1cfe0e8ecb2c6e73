// Stand-in for the NinjaTrader 8 platform: NinjaTrader.Core.Globals and the add-on base class,
// with the members that src/ uses.
using System;
using System.IO;
using System.Windows;

namespace NinjaTrader.Core
{
    public static class Globals
    {
        public static readonly DateTime MaxDate = new DateTime(2099, 12, 1);

        // The platform's user folder ends with a separator; src/ appends "bin\Custom" to it.
        public static string UserDataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NinjaTrader 8") + Path.DirectorySeparatorChar; }
        }
    }
}

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Terminated }

    public abstract class AddOnBase
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public State State { get; protected set; }

        protected virtual void OnStateChange() { }
        protected virtual void OnWindowCreated(Window window) { }
        protected virtual void OnWindowDestroyed(Window window) { }
    }
}
