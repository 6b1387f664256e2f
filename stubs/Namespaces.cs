// Stand-in for NinjaTrader 8: namespaces the code imports but of which it uses no type.
// A namespace exists in C# only through a type, so each holds one empty internal marker class.
namespace NinjaTrader.Core.FloatingPoint { internal static class NamespaceStandIn { } }
namespace NinjaTrader.Core.Drawing { internal static class NamespaceStandIn { } }
namespace NinjaTrader.Gui.SuperDom { internal static class NamespaceStandIn { } }
namespace NinjaTrader.Gui.DrawingTools { internal static class NamespaceStandIn { } }
namespace NinjaTrader.Gui.Charts { internal static class NamespaceStandIn { } }
namespace NinjaTrader.Gui.Editors { internal static class NamespaceStandIn { } }
namespace NinjaTrader.Gui.Forms { internal static class NamespaceStandIn { } }
namespace NinjaTrader.Gui.Globals { internal static class NamespaceStandIn { } }
namespace NinjaTrader.Gui.MarketAnalyzer { internal static class NamespaceStandIn { } }
namespace NinjaTrader.Meta { internal static class NamespaceStandIn { } }
namespace NinjaTrader.NinjaScript.AddOns { internal static class NamespaceStandIn { } }
namespace NinjaTrader.NinjaScript.MarketAnalyzerColumns { internal static class NamespaceStandIn { } }
namespace NinjaTrader.NinjaScript.Strategies { internal static class NamespaceStandIn { } }
namespace NinjaTrader.NinjaScript.SuperDomColumns { internal static class NamespaceStandIn { } }
