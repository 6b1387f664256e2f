// Stand-in for NinjaTrader 8 (NinjaTrader.Gui, NinjaTrader.Gui.Tools, NinjaTrader.Gui.Chart).
// Chart rendering is not rebuilt: the chart types hold what the host sets and do plain coordinate arithmetic.
// WPF types (System.Windows.*) are the real ones.
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace NinjaTrader.Gui
{
    public enum DashStyleHelper { Dash, DashDot, DashDotDot, Dot, Solid }

    public class Stroke
    {
        public Stroke(Brush brush, DashStyleHelper dashStyleHelper, float width)
        {
            Brush = brush;
            DashStyleHelper = dashStyleHelper;
            Width = width;
        }

        public Brush Brush { get; set; }
        public DashStyleHelper DashStyleHelper { get; set; }
        public float Width { get; set; }
    }

    public class Plot : Stroke
    {
        public Plot(Brush brush, string name) : base(brush, DashStyleHelper.Solid, 1f) { Name = name; }

        public string Name { get; set; }
    }

    // Brush <-> string for the workspace (XmlIgnore'd Brush properties are saved through these).
    public static class Serialize
    {
        public static string BrushToString(Brush brush) { return brush == null ? string.Empty : brush.ToString(); }

        public static Brush StringToBrush(string value)
        {
            return string.IsNullOrEmpty(value) ? null : (Brush)new BrushConverter().ConvertFromString(value);
        }
    }
}

namespace NinjaTrader.Gui.Tools
{
    public class SimpleFont
    {
        public SimpleFont(string familySerialize, double size)
        {
            Family = familySerialize;
            Size = size;
        }

        public string Family { get; set; }
        public double Size { get; set; }
    }

    public class NTWindow : System.Windows.Window
    {
        private readonly ObservableCollection<object> mainMenu = new ObservableCollection<object>();

        // The window's toolbar items.
        public ObservableCollection<object> MainMenu { get { return mainMenu; } }
    }
}

namespace NinjaTrader.Gui.Chart
{
    public class Chart : NinjaTrader.Gui.Tools.NTWindow
    {
    }

    public class ChartControlProperties
    {
        public double BarDistance { get; set; }
    }

    public class ChartControl : System.Windows.FrameworkElement
    {
        private readonly ChartControlProperties properties = new ChartControlProperties();

        public ChartControlProperties Properties { get { return properties; } }

        // Left edge of the first visible bar plus whole bar distances, centred on the bar.
        public float GetXByBarIndex(ChartBars chartBars, int barIndex)
        {
            return (float)((barIndex - chartBars.FromIndex + 0.5) * properties.BarDistance);
        }
    }

    public class ChartPanel
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
    }

    public class ChartBars
    {
        public ChartBars(NinjaTrader.Data.Bars bars) { Bars = bars; }

        public NinjaTrader.Data.Bars Bars { get; private set; }
        public int FromIndex { get; set; }
        public int ToIndex { get; set; }
    }

    public class ChartScale
    {
        public int Y { get; set; }
        public int Height { get; set; }
        public double MaxValue { get; set; }
        public double MinValue { get; set; }

        // MaxValue at the top of the panel, MinValue at its bottom.
        public float GetYByValue(double value)
        {
            return (float)(Y + Height * (MaxValue - value) / (MaxValue - MinValue));
        }
    }
}
