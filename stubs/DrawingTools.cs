// Stand-in for NinjaTrader 8 (NinjaTrader.NinjaScript.DrawingTools: Draw, the drawing tools, DrawObjects).
// Draw.* create the drawing-tool object and keep it on the owner by tag (a new object replaces one with the same tag);
// RemoveDrawObject removes it; DrawObjects lists them. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.DrawingTools
{
    public enum TextPosition { BottomLeft, BottomRight, Center, TopLeft, TopRight }

    // A point of a drawing: time (with the bars-ago it was given as, if any) and price.
    public class ChartAnchor
    {
        public DateTime Time { get; set; }
        public int BarsAgo { get; set; }
        public double Price { get; set; }

        internal static ChartAnchor At(DateTime time, double price) { return new ChartAnchor { Time = time, Price = price, BarsAgo = -1 }; }

        internal static ChartAnchor At(double price) { return new ChartAnchor { Price = price, BarsAgo = -1 }; }

        internal static ChartAnchor At(NinjaScriptBase owner, int barsAgo, double price)
        {
            int index = owner.CurrentBar - barsAgo;
            DateTime time = owner.Bars != null && index >= 0 && index < owner.Bars.Count ? owner.Bars.GetTime(index) : DateTime.MinValue;
            return new ChartAnchor { Time = time, Price = price, BarsAgo = barsAgo };
        }
    }

    public interface IDrawingTool
    {
        string Tag { get; }
    }

    public abstract class DrawingTool : IDrawingTool
    {
        protected DrawingTool() { IsVisible = true; }

        public string Tag { get; internal set; }
        public bool IsVisible { get; set; }
        public bool IsAttachedToNinjaScript { get; internal set; }
        public bool IsAutoScale { get; set; }
        public bool IsGlobalDrawingTool { get; set; }
        public string TemplateName { get; set; }
        public bool DrawOnPricePanel { get; set; }
    }

    public class Line : DrawingTool
    {
        public ChartAnchor StartAnchor { get; set; }
        public ChartAnchor EndAnchor { get; set; }
        public Stroke Stroke { get; set; }
    }

    public class Ray : Line { }

    public class ExtendedLine : Line { }

    public class HorizontalLine : Line { }

    public class VerticalLine : Line { }

    public abstract class ShapeBase : DrawingTool
    {
        public ChartAnchor StartAnchor { get; set; }
        public ChartAnchor EndAnchor { get; set; }
        public Stroke OutlineStroke { get; set; }
        public Brush AreaBrush { get; set; }
        public int AreaOpacity { get; set; }
    }

    public class Rectangle : ShapeBase { }

    public class Ellipse : ShapeBase { }

    public class Text : DrawingTool
    {
        public ChartAnchor Anchor { get; set; }
        public string DisplayText { get; set; }
        public int YPixelOffset { get; set; }
        public Brush TextBrush { get; set; }
        public SimpleFont Font { get; set; }
        public TextAlignment Alignment { get; set; }
        public Stroke OutlineStroke { get; set; }
        public Brush AreaBrush { get; set; }
        public int AreaOpacity { get; set; }
    }

    public class TextFixed : Text
    {
        public TextPosition TextPosition { get; set; }
    }

    public abstract class ChartMarker : DrawingTool
    {
        public ChartAnchor Anchor { get; set; }
        public Brush AreaBrush { get; set; }
    }

    public class TriangleUp : ChartMarker { }

    public class TriangleDown : ChartMarker { }

    public class ArrowUp : ChartMarker { }

    public class ArrowDown : ChartMarker { }

    // The drawing objects of one script, in the order drawn, by tag.
    public class DrawObjectCollection : IEnumerable<IDrawingTool>
    {
        /// <summary>
        /// Holds only the objects drawn through this owner, whereas NinjaTrader's DrawObjects lists
        /// every drawing on the chart, including ones drawn by hand.
        /// </summary>
        private readonly List<IDrawingTool> items = new List<IDrawingTool>();
        private readonly Dictionary<string, IDrawingTool> byTag = new Dictionary<string, IDrawingTool>();

        public int Count { get { return items.Count; } }

        public List<IDrawingTool> ToList() { return new List<IDrawingTool>(items); }

        public IEnumerator<IDrawingTool> GetEnumerator() { return items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>
        /// In NinjaTrader, drawing again with a tag already in use modifies the existing object.
        /// Here the old object is removed and the new one appended instead. It therefore moves to
        /// the end of the order, and a reference returned by the earlier draw no longer matches
        /// what the owner holds.
        /// </summary>
        internal void Put(IDrawingTool tool)
        {
            Remove(tool.Tag);
            items.Add(tool);
            byTag[tool.Tag] = tool;
        }

        internal void Remove(string tag)
        {
            IDrawingTool old;
            if (tag != null && byTag.TryGetValue(tag, out old))
            {
                byTag.Remove(tag);
                items.Remove(old);
            }
        }
    }

    public static class Draw
    {
        private static T Put<T>(NinjaScriptBase owner, string tag, T tool) where T : DrawingTool
        {
            tool.Tag = tag;
            tool.IsAttachedToNinjaScript = true;
            owner.DrawObjects.Put(tool);
            return tool;
        }

        public static Ellipse Ellipse(NinjaScriptBase owner, string tag, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush)
        { return Put(owner, tag, new Ellipse { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1) }); }

        public static Ellipse Ellipse(NinjaScriptBase owner, string tag, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, bool drawOnPricePanel)
        { return Put(owner, tag, new Ellipse { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1), DrawOnPricePanel = drawOnPricePanel }); }

        /// <summary>
        /// In NinjaTrader, isGlobal puts the drawing on every chart of the instrument, and
        /// templateName applies that template's saved look. Here both are only stored. This and
        /// every other overload taking a template name but no brush leaves Stroke, OutlineStroke
        /// and the brushes null.
        /// </summary>
        public static Ellipse Ellipse(NinjaScriptBase owner, string tag, DateTime startTime, double startY, DateTime endTime, double endY, bool isGlobal, string templateName)
        { return Put(owner, tag, new Ellipse { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static Ellipse Ellipse(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, Brush areaBrush, int areaOpacity)
        { return Put(owner, tag, new Ellipse { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), IsAutoScale = isAutoScale, OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1), AreaBrush = areaBrush, AreaOpacity = areaOpacity }); }

        public static Ellipse Ellipse(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, Brush areaBrush, int areaOpacity, bool drawOnPricePanel)
        { return Put(owner, tag, new Ellipse { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), IsAutoScale = isAutoScale, OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1), AreaBrush = areaBrush, AreaOpacity = areaOpacity, DrawOnPricePanel = drawOnPricePanel }); }

        public static Ellipse Ellipse(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, Brush areaBrush, int areaOpacity)
        { return Put(owner, tag, new Ellipse { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), IsAutoScale = isAutoScale, OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1), AreaBrush = areaBrush, AreaOpacity = areaOpacity }); }

        public static Ellipse Ellipse(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, Brush areaBrush, int areaOpacity, bool drawOnPricePanel)
        { return Put(owner, tag, new Ellipse { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), IsAutoScale = isAutoScale, OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1), AreaBrush = areaBrush, AreaOpacity = areaOpacity, DrawOnPricePanel = drawOnPricePanel }); }

        public static Ellipse Ellipse(NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush)
        { return Put(owner, tag, new Ellipse { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1) }); }

        public static Ellipse Ellipse(NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, bool drawOnPricePanel)
        { return Put(owner, tag, new Ellipse { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1), DrawOnPricePanel = drawOnPricePanel }); }

        public static Ellipse Ellipse(NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, bool isGlobal, string templateName)
        { return Put(owner, tag, new Ellipse { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static ExtendedLine ExtendedLine(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, DashStyleHelper dashStyle, int width)
        { return Put(owner, tag, new ExtendedLine { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), IsAutoScale = isAutoScale, Stroke = new Stroke(brush, dashStyle, width) }); }

        public static ExtendedLine ExtendedLine(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, DashStyleHelper dashStyle, int width, bool drawOnPricePanel)
        { return Put(owner, tag, new ExtendedLine { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), IsAutoScale = isAutoScale, Stroke = new Stroke(brush, dashStyle, width), DrawOnPricePanel = drawOnPricePanel }); }

        public static ExtendedLine ExtendedLine(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, DashStyleHelper dashStyle, int width)
        { return Put(owner, tag, new ExtendedLine { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), IsAutoScale = isAutoScale, Stroke = new Stroke(brush, dashStyle, width) }); }

        public static ExtendedLine ExtendedLine(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, DashStyleHelper dashStyle, int width, bool drawOnPricePanel)
        { return Put(owner, tag, new ExtendedLine { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), IsAutoScale = isAutoScale, Stroke = new Stroke(brush, dashStyle, width), DrawOnPricePanel = drawOnPricePanel }); }

        public static HorizontalLine HorizontalLine(NinjaScriptBase owner, string tag, bool isAutoScale, double y, Brush brush, DashStyleHelper dashStyle, int width)
        { return Put(owner, tag, new HorizontalLine { StartAnchor = ChartAnchor.At(y), EndAnchor = ChartAnchor.At(y), IsAutoScale = isAutoScale, Stroke = new Stroke(brush, dashStyle, width) }); }

        public static HorizontalLine HorizontalLine(NinjaScriptBase owner, string tag, bool isAutoscale, double y, Brush brush, bool drawOnPricePanel)
        { return Put(owner, tag, new HorizontalLine { StartAnchor = ChartAnchor.At(y), EndAnchor = ChartAnchor.At(y), IsAutoScale = isAutoscale, Stroke = new Stroke(brush, DashStyleHelper.Solid, 1), DrawOnPricePanel = drawOnPricePanel }); }

        public static HorizontalLine HorizontalLine(NinjaScriptBase owner, string tag, double y, Brush brush)
        { return Put(owner, tag, new HorizontalLine { StartAnchor = ChartAnchor.At(y), EndAnchor = ChartAnchor.At(y), Stroke = new Stroke(brush, DashStyleHelper.Solid, 1) }); }

        public static HorizontalLine HorizontalLine(NinjaScriptBase owner, string tag, double y, Brush brush, DashStyleHelper dashStyle, int width)
        { return Put(owner, tag, new HorizontalLine { StartAnchor = ChartAnchor.At(y), EndAnchor = ChartAnchor.At(y), Stroke = new Stroke(brush, dashStyle, width) }); }

        public static HorizontalLine HorizontalLine(NinjaScriptBase owner, string tag, double y, Brush brush, DashStyleHelper dashStyle, int width, bool drawOnPricePanel)
        { return Put(owner, tag, new HorizontalLine { StartAnchor = ChartAnchor.At(y), EndAnchor = ChartAnchor.At(y), Stroke = new Stroke(brush, dashStyle, width), DrawOnPricePanel = drawOnPricePanel }); }

        public static HorizontalLine HorizontalLine(NinjaScriptBase owner, string tag, double y, Brush brush, bool drawOnPricePanel)
        { return Put(owner, tag, new HorizontalLine { StartAnchor = ChartAnchor.At(y), EndAnchor = ChartAnchor.At(y), Stroke = new Stroke(brush, DashStyleHelper.Solid, 1), DrawOnPricePanel = drawOnPricePanel }); }

        public static HorizontalLine HorizontalLine(NinjaScriptBase owner, string tag, double y, bool isGlobal, string templateName)
        { return Put(owner, tag, new HorizontalLine { StartAnchor = ChartAnchor.At(y), EndAnchor = ChartAnchor.At(y), IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static Line Line(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, DashStyleHelper dashStyle, int width)
        { return Put(owner, tag, new Line { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), IsAutoScale = isAutoScale, Stroke = new Stroke(brush, dashStyle, width) }); }

        public static Line Line(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, DashStyleHelper dashStyle, int width, bool drawOnPricePanel)
        { return Put(owner, tag, new Line { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), IsAutoScale = isAutoScale, Stroke = new Stroke(brush, dashStyle, width), DrawOnPricePanel = drawOnPricePanel }); }

        public static Line Line(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY, bool isGlobal, string templateName)
        { return Put(owner, tag, new Line { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), IsAutoScale = isAutoScale, IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static Line Line(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY, string templateName)
        { return Put(owner, tag, new Line { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), IsAutoScale = isAutoScale, TemplateName = templateName }); }

        public static Line Line(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, DashStyleHelper dashStyle, int width)
        { return Put(owner, tag, new Line { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), IsAutoScale = isAutoScale, Stroke = new Stroke(brush, dashStyle, width) }); }

        public static Line Line(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, DashStyleHelper dashStyle, int width, bool drawOnPricePanel)
        { return Put(owner, tag, new Line { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), IsAutoScale = isAutoScale, Stroke = new Stroke(brush, dashStyle, width), DrawOnPricePanel = drawOnPricePanel }); }

        public static Line Line(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, bool isGlobal, string templateName)
        { return Put(owner, tag, new Line { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), IsAutoScale = isAutoScale, IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static Line Line(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, string templateName)
        { return Put(owner, tag, new Line { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), IsAutoScale = isAutoScale, TemplateName = templateName }); }

        public static Line Line(NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush)
        { return Put(owner, tag, new Line { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), Stroke = new Stroke(brush, DashStyleHelper.Solid, 1) }); }

        public static Ray Ray(NinjaScriptBase owner, string tag, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush)
        { return Put(owner, tag, new Ray { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), Stroke = new Stroke(brush, DashStyleHelper.Solid, 1) }); }

        public static Ray Ray(NinjaScriptBase owner, string tag, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, DashStyleHelper dashStyle, int width)
        { return Put(owner, tag, new Ray { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), Stroke = new Stroke(brush, dashStyle, width) }); }

        public static Ray Ray(NinjaScriptBase owner, string tag, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, DashStyleHelper dashStyle, int width, bool drawOnPricePanel)
        { return Put(owner, tag, new Ray { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), Stroke = new Stroke(brush, dashStyle, width), DrawOnPricePanel = drawOnPricePanel }); }

        public static Ray Ray(NinjaScriptBase owner, string tag, DateTime startTime, double startY, DateTime endTime, double endY, bool isGlobal, string templateName)
        { return Put(owner, tag, new Ray { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static Ray Ray(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, DashStyleHelper dashStyle, int width)
        { return Put(owner, tag, new Ray { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), IsAutoScale = isAutoScale, Stroke = new Stroke(brush, dashStyle, width) }); }

        public static Ray Ray(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, DashStyleHelper dashStyle, int width, bool drawOnPricePanel)
        { return Put(owner, tag, new Ray { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), IsAutoScale = isAutoScale, Stroke = new Stroke(brush, dashStyle, width), DrawOnPricePanel = drawOnPricePanel }); }

        public static Ray Ray(NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush)
        { return Put(owner, tag, new Ray { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), Stroke = new Stroke(brush, DashStyleHelper.Solid, 1) }); }

        public static Ray Ray(NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, bool isGlobal, string templateName)
        { return Put(owner, tag, new Ray { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static Rectangle Rectangle(NinjaScriptBase owner, string tag, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush)
        { return Put(owner, tag, new Rectangle { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1) }); }

        public static Rectangle Rectangle(NinjaScriptBase owner, string tag, DateTime startTime, double startY, DateTime endTime, double endY, bool isGlobal, string templateName)
        { return Put(owner, tag, new Rectangle { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static Rectangle Rectangle(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, Brush areaBrush, int areaOpacity)
        { return Put(owner, tag, new Rectangle { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), IsAutoScale = isAutoScale, OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1), AreaBrush = areaBrush, AreaOpacity = areaOpacity }); }

        public static Rectangle Rectangle(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, Brush areaBrush, int areaOpacity, bool drawOnPricePanel)
        { return Put(owner, tag, new Rectangle { StartAnchor = ChartAnchor.At(startTime, startY), EndAnchor = ChartAnchor.At(endTime, endY), IsAutoScale = isAutoScale, OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1), AreaBrush = areaBrush, AreaOpacity = areaOpacity, DrawOnPricePanel = drawOnPricePanel }); }

        public static Rectangle Rectangle(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, Brush areaBrush, int areaOpacity)
        { return Put(owner, tag, new Rectangle { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), IsAutoScale = isAutoScale, OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1), AreaBrush = areaBrush, AreaOpacity = areaOpacity }); }

        public static Rectangle Rectangle(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, Brush areaBrush, int areaOpacity, bool drawOnPricePanel)
        { return Put(owner, tag, new Rectangle { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), IsAutoScale = isAutoScale, OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1), AreaBrush = areaBrush, AreaOpacity = areaOpacity, DrawOnPricePanel = drawOnPricePanel }); }

        public static Rectangle Rectangle(NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush)
        { return Put(owner, tag, new Rectangle { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1) }); }

        public static Rectangle Rectangle(NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, bool drawOnPricePanel)
        { return Put(owner, tag, new Rectangle { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), OutlineStroke = new Stroke(brush, DashStyleHelper.Solid, 1), DrawOnPricePanel = drawOnPricePanel }); }

        public static Rectangle Rectangle(NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, bool isGlobal, string templateName)
        { return Put(owner, tag, new Rectangle { StartAnchor = ChartAnchor.At(owner, startBarsAgo, startY), EndAnchor = ChartAnchor.At(owner, endBarsAgo, endY), IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static Text Text(NinjaScriptBase owner, string tag, bool isAutoScale, string text, DateTime time, double y, int yPixelOffset, Brush textBrush, SimpleFont font, TextAlignment alignment, Brush outlineBrush, Brush areaBrush, int areaOpacity)
        { return Put(owner, tag, new Text { Anchor = ChartAnchor.At(time, y), IsAutoScale = isAutoScale, AreaBrush = areaBrush, AreaOpacity = areaOpacity, DisplayText = text, YPixelOffset = yPixelOffset, TextBrush = textBrush, Font = font, Alignment = alignment, OutlineStroke = new Stroke(outlineBrush, DashStyleHelper.Solid, 1) }); }

        public static Text Text(NinjaScriptBase owner, string tag, bool isAutoScale, string text, DateTime time, double y, int yPixelOffset, Brush textBrush, SimpleFont font, TextAlignment alignment, Brush outlineBrush, Brush areaBrush, int areaOpacity, DashStyleHelper outlineDashStyle, int outlineWidth, bool isGlobal, string templateName)
        { return Put(owner, tag, new Text { Anchor = ChartAnchor.At(time, y), IsAutoScale = isAutoScale, AreaBrush = areaBrush, AreaOpacity = areaOpacity, DisplayText = text, YPixelOffset = yPixelOffset, TextBrush = textBrush, Font = font, Alignment = alignment, OutlineStroke = new Stroke(outlineBrush, outlineDashStyle, outlineWidth), IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static Text Text(NinjaScriptBase owner, string tag, bool isAutoScale, string text, int barsAgo, double y, int yPixelOffset, Brush textBrush, SimpleFont font, TextAlignment alignment, Brush outlineBrush, Brush areaBrush, int areaOpacity)
        { return Put(owner, tag, new Text { Anchor = ChartAnchor.At(owner, barsAgo, y), IsAutoScale = isAutoScale, AreaBrush = areaBrush, AreaOpacity = areaOpacity, DisplayText = text, YPixelOffset = yPixelOffset, TextBrush = textBrush, Font = font, Alignment = alignment, OutlineStroke = new Stroke(outlineBrush, DashStyleHelper.Solid, 1) }); }

        public static Text Text(NinjaScriptBase owner, string tag, bool isAutoScale, string text, int barsAgo, double y, int yPixelOffset, Brush textBrush, SimpleFont font, TextAlignment alignment, Brush outlineBrush, Brush areaBrush, int areaOpacity, DashStyleHelper outlineDashStyle, int outlineWidth, bool isGlobal, string templateName)
        { return Put(owner, tag, new Text { Anchor = ChartAnchor.At(owner, barsAgo, y), IsAutoScale = isAutoScale, AreaBrush = areaBrush, AreaOpacity = areaOpacity, DisplayText = text, YPixelOffset = yPixelOffset, TextBrush = textBrush, Font = font, Alignment = alignment, OutlineStroke = new Stroke(outlineBrush, outlineDashStyle, outlineWidth), IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static Text Text(NinjaScriptBase owner, string tag, string text, int barsAgo, double y)
        { return Put(owner, tag, new Text { Anchor = ChartAnchor.At(owner, barsAgo, y), DisplayText = text }); }

        public static Text Text(NinjaScriptBase owner, string tag, string text, int barsAgo, double y, Brush textBrush)
        { return Put(owner, tag, new Text { Anchor = ChartAnchor.At(owner, barsAgo, y), DisplayText = text, TextBrush = textBrush }); }

        public static Text Text(NinjaScriptBase owner, string tag, string text, int barsAgo, double y, bool isGlobal, string templateName)
        { return Put(owner, tag, new Text { Anchor = ChartAnchor.At(owner, barsAgo, y), DisplayText = text, IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static TextFixed TextFixed(NinjaScriptBase owner, string tag, string text, TextPosition textPosition)
        { return Put(owner, tag, new TextFixed { DisplayText = text, TextPosition = textPosition }); }

        public static TextFixed TextFixed(NinjaScriptBase owner, string tag, string text, TextPosition textPosition, Brush textBrush, SimpleFont font, Brush outlineBrush, Brush areaBrush, int areaOpacity)
        { return Put(owner, tag, new TextFixed { AreaBrush = areaBrush, AreaOpacity = areaOpacity, DisplayText = text, TextPosition = textPosition, TextBrush = textBrush, Font = font, OutlineStroke = new Stroke(outlineBrush, DashStyleHelper.Solid, 1) }); }

        public static TextFixed TextFixed(NinjaScriptBase owner, string tag, string text, TextPosition textPosition, Brush textBrush, SimpleFont font, Brush outlineBrush, Brush areaBrush, int areaOpacity, DashStyleHelper outlineDashStyle, int outlineWidth, bool isGlobal, string templateName)
        { return Put(owner, tag, new TextFixed { AreaBrush = areaBrush, AreaOpacity = areaOpacity, DisplayText = text, TextPosition = textPosition, TextBrush = textBrush, Font = font, OutlineStroke = new Stroke(outlineBrush, outlineDashStyle, outlineWidth), IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static TextFixed TextFixed(NinjaScriptBase owner, string tag, string text, TextPosition textPosition, bool isGlobal, string templateName)
        { return Put(owner, tag, new TextFixed { DisplayText = text, TextPosition = textPosition, IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static VerticalLine VerticalLine(NinjaScriptBase owner, string tag, DateTime time, Brush brush)
        { return Put(owner, tag, new VerticalLine { StartAnchor = ChartAnchor.At(time, 0), EndAnchor = ChartAnchor.At(time, 0), Stroke = new Stroke(brush, DashStyleHelper.Solid, 1) }); }

        public static VerticalLine VerticalLine(NinjaScriptBase owner, string tag, DateTime time, Brush brush, DashStyleHelper dashStyle, int width)
        { return Put(owner, tag, new VerticalLine { StartAnchor = ChartAnchor.At(time, 0), EndAnchor = ChartAnchor.At(time, 0), Stroke = new Stroke(brush, dashStyle, width) }); }

        public static VerticalLine VerticalLine(NinjaScriptBase owner, string tag, DateTime time, Brush brush, DashStyleHelper dashStyle, int width, bool drawOnPricePanel)
        { return Put(owner, tag, new VerticalLine { StartAnchor = ChartAnchor.At(time, 0), EndAnchor = ChartAnchor.At(time, 0), Stroke = new Stroke(brush, dashStyle, width), DrawOnPricePanel = drawOnPricePanel }); }

        public static VerticalLine VerticalLine(NinjaScriptBase owner, string tag, DateTime time, bool isGlobal, string templateName)
        { return Put(owner, tag, new VerticalLine { StartAnchor = ChartAnchor.At(time, 0), EndAnchor = ChartAnchor.At(time, 0), IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static VerticalLine VerticalLine(NinjaScriptBase owner, string tag, int barsAgo, Brush brush)
        { return Put(owner, tag, new VerticalLine { StartAnchor = ChartAnchor.At(owner, barsAgo, 0), EndAnchor = ChartAnchor.At(owner, barsAgo, 0), Stroke = new Stroke(brush, DashStyleHelper.Solid, 1) }); }

        public static VerticalLine VerticalLine(NinjaScriptBase owner, string tag, int barsAgo, Brush brush, DashStyleHelper dashStyle, int width)
        { return Put(owner, tag, new VerticalLine { StartAnchor = ChartAnchor.At(owner, barsAgo, 0), EndAnchor = ChartAnchor.At(owner, barsAgo, 0), Stroke = new Stroke(brush, dashStyle, width) }); }

        public static VerticalLine VerticalLine(NinjaScriptBase owner, string tag, int barsAgo, Brush brush, DashStyleHelper dashStyle, int width, bool drawOnPricePanel)
        { return Put(owner, tag, new VerticalLine { StartAnchor = ChartAnchor.At(owner, barsAgo, 0), EndAnchor = ChartAnchor.At(owner, barsAgo, 0), Stroke = new Stroke(brush, dashStyle, width), DrawOnPricePanel = drawOnPricePanel }); }

        public static VerticalLine VerticalLine(NinjaScriptBase owner, string tag, int barsAgo, bool isGlobal, string templateName)
        { return Put(owner, tag, new VerticalLine { StartAnchor = ChartAnchor.At(owner, barsAgo, 0), EndAnchor = ChartAnchor.At(owner, barsAgo, 0), IsGlobalDrawingTool = isGlobal, TemplateName = templateName }); }

        public static TriangleUp TriangleUp(NinjaScriptBase owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
        { return Put(owner, tag, new TriangleUp { Anchor = ChartAnchor.At(owner, barsAgo, y), IsAutoScale = isAutoScale, AreaBrush = brush }); }

        public static TriangleDown TriangleDown(NinjaScriptBase owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
        { return Put(owner, tag, new TriangleDown { Anchor = ChartAnchor.At(owner, barsAgo, y), IsAutoScale = isAutoScale, AreaBrush = brush }); }

        public static ArrowUp ArrowUp(NinjaScriptBase owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
        { return Put(owner, tag, new ArrowUp { Anchor = ChartAnchor.At(owner, barsAgo, y), IsAutoScale = isAutoScale, AreaBrush = brush }); }

        public static ArrowDown ArrowDown(NinjaScriptBase owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
        { return Put(owner, tag, new ArrowDown { Anchor = ChartAnchor.At(owner, barsAgo, y), IsAutoScale = isAutoScale, AreaBrush = brush }); }
    }
}
