using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region Draw-object safety overrides

        private static partial class Draw
        {
			public static NinjaTrader.NinjaScript.DrawingTools.ExtendedLine ExtendedLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, System.DateTime startTime, double startY, System.DateTime endTime, double endY, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.ExtendedLine(owner, tag, isAutoScale, startTime, startY, endTime, endY, brush, dashStyle, width);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.ExtendedLine ExtendedLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.ExtendedLine(owner, tag, isAutoScale, startBarsAgo, startY, endBarsAgo, endY, brush, dashStyle, width);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.ExtendedLine ExtendedLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width, bool drawOnPricePanel) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.ExtendedLine(owner, tag, isAutoScale, startBarsAgo, startY, endBarsAgo, endY, brush, dashStyle, width, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.ExtendedLine ExtendedLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, System.DateTime startTime, double startY, System.DateTime endTime, double endY, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width, bool drawOnPricePanel) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.ExtendedLine(owner, tag, isAutoScale, startTime, startY, endTime, endY, brush, dashStyle, width, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.HorizontalLine HorizontalLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, double y, System.Windows.Media.Brush brush) {
				return NinjaTrader.NinjaScript.DrawingTools.Draw.HorizontalLine(owner, tag, y, brush);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.HorizontalLine HorizontalLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, double y, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width) {
				return NinjaTrader.NinjaScript.DrawingTools.Draw.HorizontalLine(owner, tag, y, brush, dashStyle, width);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.HorizontalLine HorizontalLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, double y, System.Windows.Media.Brush brush, bool drawOnPricePanel) {
				return NinjaTrader.NinjaScript.DrawingTools.Draw.HorizontalLine(owner, tag, y, brush, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.HorizontalLine HorizontalLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, double y, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width, bool drawOnPricePanel) {
				return NinjaTrader.NinjaScript.DrawingTools.Draw.HorizontalLine(owner, tag, y, brush, dashStyle, width, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.HorizontalLine HorizontalLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, double y, bool isGlobal, string templateName) {
				return NinjaTrader.NinjaScript.DrawingTools.Draw.HorizontalLine(owner, tag, y, isGlobal, templateName);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.HorizontalLine HorizontalLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, double y, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width) {
				return NinjaTrader.NinjaScript.DrawingTools.Draw.HorizontalLine(owner, tag, isAutoScale, y, brush, dashStyle, width);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.HorizontalLine HorizontalLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoscale, double y, System.Windows.Media.Brush brush, bool drawOnPricePanel) {
				return NinjaTrader.NinjaScript.DrawingTools.Draw.HorizontalLine(owner, tag, isAutoscale, y, brush, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Line Line(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Line(owner, tag, startBarsAgo, startY, endBarsAgo, endY, brush);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Line Line(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Line(owner, tag, isAutoScale, startBarsAgo, startY, endBarsAgo, endY, brush, dashStyle, width);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Line Line(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, System.DateTime startTime, double startY, System.DateTime endTime, double endY, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Line(owner, tag, isAutoScale, startTime, startY, endTime, endY, brush, dashStyle, width);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Line Line(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width, bool drawOnPricePanel) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Line(owner, tag, isAutoScale, startBarsAgo, startY, endBarsAgo, endY, brush, dashStyle, width, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Line Line(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, System.DateTime startTime, double startY, System.DateTime endTime, double endY, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width, bool drawOnPricePanel) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Line(owner, tag, isAutoScale, startTime, startY, endTime, endY, brush, dashStyle, width, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Line Line(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, System.DateTime startTime, double startY, System.DateTime endTime, double endY, string templateName) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Line(owner, tag, isAutoScale, startTime, startY, endTime, endY, templateName);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Line Line(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, string templateName) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Line(owner, tag, isAutoScale, startBarsAgo, startY, endBarsAgo, endY, templateName);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Line Line(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, bool isGlobal, string templateName) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Line(owner, tag, isAutoScale, startBarsAgo, startY, endBarsAgo, endY, isGlobal, templateName);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Line Line(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, System.DateTime startTime, double startY, System.DateTime endTime, double endY, bool isGlobal, string templateName) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Line(owner, tag, isAutoScale, startTime, startY, endTime, endY, isGlobal, templateName);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.VerticalLine VerticalLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, System.DateTime time, System.Windows.Media.Brush brush) {
				if (D43SkipT(owner, time)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.VerticalLine(owner, tag, time, brush);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.VerticalLine VerticalLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, System.DateTime time, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width) {
				if (D43SkipT(owner, time)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.VerticalLine(owner, tag, time, brush, dashStyle, width);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.VerticalLine VerticalLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, int barsAgo, System.Windows.Media.Brush brush) {
				if (D43SkipA(owner, barsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.VerticalLine(owner, tag, barsAgo, brush);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.VerticalLine VerticalLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, int barsAgo, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width) {
				if (D43SkipA(owner, barsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.VerticalLine(owner, tag, barsAgo, brush, dashStyle, width);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.VerticalLine VerticalLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, System.DateTime time, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width, bool drawOnPricePanel) {
				if (D43SkipT(owner, time)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.VerticalLine(owner, tag, time, brush, dashStyle, width, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.VerticalLine VerticalLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, int barsAgo, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width, bool drawOnPricePanel) {
				if (D43SkipA(owner, barsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.VerticalLine(owner, tag, barsAgo, brush, dashStyle, width, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.VerticalLine VerticalLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, int barsAgo, bool isGlobal, string templateName) {
				if (D43SkipA(owner, barsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.VerticalLine(owner, tag, barsAgo, isGlobal, templateName);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.VerticalLine VerticalLine(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, System.DateTime time, bool isGlobal, string templateName) {
				if (D43SkipT(owner, time)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.VerticalLine(owner, tag, time, isGlobal, templateName);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ray Ray(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ray(owner, tag, startBarsAgo, startY, endBarsAgo, endY, brush);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ray Ray(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ray(owner, tag, isAutoScale, startBarsAgo, startY, endBarsAgo, endY, brush, dashStyle, width);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ray Ray(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, System.DateTime startTime, double startY, System.DateTime endTime, double endY, System.Windows.Media.Brush brush) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ray(owner, tag, startTime, startY, endTime, endY, brush);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ray Ray(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, System.DateTime startTime, double startY, System.DateTime endTime, double endY, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ray(owner, tag, startTime, startY, endTime, endY, brush, dashStyle, width);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ray Ray(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width, bool drawOnPricePanel) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ray(owner, tag, isAutoScale, startBarsAgo, startY, endBarsAgo, endY, brush, dashStyle, width, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ray Ray(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, System.DateTime startTime, double startY, System.DateTime endTime, double endY, System.Windows.Media.Brush brush, NinjaTrader.Gui.DashStyleHelper dashStyle, int width, bool drawOnPricePanel) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ray(owner, tag, startTime, startY, endTime, endY, brush, dashStyle, width, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ray Ray(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, bool isGlobal, string templateName) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ray(owner, tag, startBarsAgo, startY, endBarsAgo, endY, isGlobal, templateName);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ray Ray(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, System.DateTime startTime, double startY, System.DateTime endTime, double endY, bool isGlobal, string templateName) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ray(owner, tag, startTime, startY, endTime, endY, isGlobal, templateName);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ellipse Ellipse(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ellipse(owner, tag, startBarsAgo, startY, endBarsAgo, endY, brush);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ellipse Ellipse(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush, System.Windows.Media.Brush areaBrush, int areaOpacity) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ellipse(owner, tag, isAutoScale, startBarsAgo, startY, endBarsAgo, endY, brush, areaBrush, areaOpacity);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ellipse Ellipse(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, System.DateTime startTime, double startY, System.DateTime endTime, double endY, System.Windows.Media.Brush brush) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ellipse(owner, tag, startTime, startY, endTime, endY, brush);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ellipse Ellipse(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, System.DateTime startTime, double startY, System.DateTime endTime, double endY, System.Windows.Media.Brush brush, System.Windows.Media.Brush areaBrush, int areaOpacity) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ellipse(owner, tag, isAutoScale, startTime, startY, endTime, endY, brush, areaBrush, areaOpacity);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ellipse Ellipse(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush, bool drawOnPricePanel) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ellipse(owner, tag, startBarsAgo, startY, endBarsAgo, endY, brush, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ellipse Ellipse(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush, System.Windows.Media.Brush areaBrush, int areaOpacity, bool drawOnPricePanel) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ellipse(owner, tag, isAutoScale, startBarsAgo, startY, endBarsAgo, endY, brush, areaBrush, areaOpacity, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ellipse Ellipse(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, System.DateTime startTime, double startY, System.DateTime endTime, double endY, System.Windows.Media.Brush brush, bool drawOnPricePanel) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ellipse(owner, tag, startTime, startY, endTime, endY, brush, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ellipse Ellipse(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, System.DateTime startTime, double startY, System.DateTime endTime, double endY, System.Windows.Media.Brush brush, System.Windows.Media.Brush areaBrush, int areaOpacity, bool drawOnPricePanel) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ellipse(owner, tag, isAutoScale, startTime, startY, endTime, endY, brush, areaBrush, areaOpacity, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ellipse Ellipse(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, bool isGlobal, string templateName) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ellipse(owner, tag, startBarsAgo, startY, endBarsAgo, endY, isGlobal, templateName);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Ellipse Ellipse(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, System.DateTime startTime, double startY, System.DateTime endTime, double endY, bool isGlobal, string templateName) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Ellipse(owner, tag, startTime, startY, endTime, endY, isGlobal, templateName);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Rectangle Rectangle(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Rectangle(owner, tag, startBarsAgo, startY, endBarsAgo, endY, brush);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Rectangle Rectangle(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, System.DateTime startTime, double startY, System.DateTime endTime, double endY, System.Windows.Media.Brush brush) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Rectangle(owner, tag, startTime, startY, endTime, endY, brush);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Rectangle Rectangle(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush, System.Windows.Media.Brush areaBrush, int areaOpacity) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Rectangle(owner, tag, isAutoScale, startBarsAgo, startY, endBarsAgo, endY, brush, areaBrush, areaOpacity);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Rectangle Rectangle(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, System.DateTime startTime, double startY, System.DateTime endTime, double endY, System.Windows.Media.Brush brush, System.Windows.Media.Brush areaBrush, int areaOpacity) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Rectangle(owner, tag, isAutoScale, startTime, startY, endTime, endY, brush, areaBrush, areaOpacity);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Rectangle Rectangle(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush, bool drawOnPricePanel) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Rectangle(owner, tag, startBarsAgo, startY, endBarsAgo, endY, brush, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Rectangle Rectangle(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, System.Windows.Media.Brush brush, System.Windows.Media.Brush areaBrush, int areaOpacity, bool drawOnPricePanel) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Rectangle(owner, tag, isAutoScale, startBarsAgo, startY, endBarsAgo, endY, brush, areaBrush, areaOpacity, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Rectangle Rectangle(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, System.DateTime startTime, double startY, System.DateTime endTime, double endY, System.Windows.Media.Brush brush, System.Windows.Media.Brush areaBrush, int areaOpacity, bool drawOnPricePanel) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Rectangle(owner, tag, isAutoScale, startTime, startY, endTime, endY, brush, areaBrush, areaOpacity, drawOnPricePanel);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Rectangle Rectangle(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY, bool isGlobal, string templateName) {
				if (D43SkipA2(owner, startBarsAgo, endBarsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Rectangle(owner, tag, startBarsAgo, startY, endBarsAgo, endY, isGlobal, templateName);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Rectangle Rectangle(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, System.DateTime startTime, double startY, System.DateTime endTime, double endY, bool isGlobal, string templateName) {
				if (D43SkipT2(owner, startTime, endTime)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Rectangle(owner, tag, startTime, startY, endTime, endY, isGlobal, templateName);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Text Text(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, string text, int barsAgo, double y) {
				if (D43SkipA(owner, barsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Text(owner, tag, text, barsAgo, y);
			}
			public static NinjaTrader.NinjaScript.DrawingTools.Text Text(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, string text, int barsAgo, double y, System.Windows.Media.Brush textBrush) {
				if (D43SkipA(owner, barsAgo)) return null;
				return NinjaTrader.NinjaScript.DrawingTools.Draw.Text(owner, tag, text, barsAgo, y, textBrush);
			}
        }
        #endregion
	}
}
