// Stand-in for the NinjaTrader 8 platform: the WPF window and menu types that src/ uses. WPF does
// not run on these machines; these only have to compile.
using System.Windows;
using System.Windows.Controls;

namespace NinjaTrader.Gui
{
    public class ControlCenter : Tools.NTWindow { }
}

namespace NinjaTrader.Gui.Tools
{
    public class NTWindow : Window
    {
        public string Caption { get { return Title; } set { Title = value; } }
    }

    public class NTMenuItem : MenuItem { }

    public static class Extensions
    {
        // The first element named `name` in the logical tree under `root`, or null.
        public static DependencyObject FindFirst(DependencyObject root, string name)
        {
            if (root == null) return null;
            var fe = root as FrameworkElement;
            if (fe != null && fe.Name == name) return root;
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                DependencyObject found = FindFirst(child as DependencyObject, name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
