// Stand-in for the NinjaTrader 8 platform: the namespaces that src/ only names in its usings.
// A namespace shows in a referenced assembly only through a type, so each holds one empty marker.
namespace NinjaTrader.Data { internal static class NamespaceMarker { } }
namespace NinjaTrader.Gui.Chart { internal static class NamespaceMarker { } }
namespace NinjaTrader.NinjaScript.Strategies { internal static class NamespaceMarker { } }
namespace NinjaTrader.NinjaScript.Indicators { internal static class NamespaceMarker { } }
namespace NinjaTrader.NinjaScript.DrawingTools { internal static class NamespaceMarker { } }
namespace NinjaTrader.NinjaScript.BarsPeriodTypes { internal static class NamespaceMarker { } }
