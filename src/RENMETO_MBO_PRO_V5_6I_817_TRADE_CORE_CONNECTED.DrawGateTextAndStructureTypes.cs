/*
 * Routes the indicator's own Draw calls for text, triangles and arrows through a gate that can
 * drop a drawing before it reaches the NinjaTrader drawing tools, and declares small mutable
 * holder classes for per-item state. The nested Draw class has the same name as
 * NinjaTrader.NinjaScript.DrawingTools.Draw, so unqualified calls such as Draw.Text or
 * Draw.ArrowUp inside the indicator resolve here. Overloads that take a bar offset ask D43SkipA
 * with barsAgo, and overloads that take a time ask D43SkipT with the DateTime. When the gate
 * answers true, the call returns null instead of a drawing object. Apart from one computed
 * property each on AkrM61V2 and S20Tf, the holder classes contain no logic; they start from field
 * defaults, and several bar fields start at -1 rather than 0.
 */
#pragma warning disable 0219
#pragma warning disable 0612

using System;


using System.Collections.Generic;



using System.ComponentModel.DataAnnotations;



using System.IO.MemoryMappedFiles;



using System.Runtime.CompilerServices;

using System.Security.Cryptography;



using System.Timers;

using System.Web.Script.Serialization;

using System.Windows;


using System.Windows.Media;

using System.Windows.Media.Animation;



using System.Xml.Serialization;

using NinjaTrader.Cbi;

using NinjaTrader.Data;

using NinjaTrader.Gui;

using NinjaTrader.Gui.Chart;

using NinjaTrader.Gui.SuperDom;

using NinjaTrader.Gui.Tools;

using NinjaTrader.NinjaScript;

using NinjaTrader.Core;

using NinjaTrader.Core.FloatingPoint;

using NinjaTrader.Gui.NinjaScript;

using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Meta;
using NinjaTrader.NinjaScript.BarsTypes;
using NinjaTrader.NinjaScript.MarketAnalyzerColumns;
using NinjaTrader.Core.Drawing;


namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		// Transparent draw gate: Text draws are skipped for gated bars/times;
		// TextFixed passes straight through.
		private static partial class Draw
		{
			/// <summary>
			/// Callers must allow for a null result. When D43SkipA returns true for this barsAgo,
			/// nothing is drawn and there is no Text object to restyle or keep. When it returns
			/// false, every argument passes unchanged to the library overload with the same
			/// parameters.
			/// </summary>
			public static NinjaTrader.NinjaScript.DrawingTools.Text Text(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, string text, int barsAgo, double y, bool isGlobal, string templateName) { return D43SkipA(owner, barsAgo) ? null : NinjaTrader.NinjaScript.DrawingTools.Draw.Text(owner, tag, text, barsAgo, y, isGlobal, templateName); }
			public static NinjaTrader.NinjaScript.DrawingTools.Text Text(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, string text, int barsAgo, double y, int yPixelOffset, System.Windows.Media.Brush textBrush, NinjaTrader.Gui.Tools.SimpleFont font, System.Windows.TextAlignment alignment, System.Windows.Media.Brush outlineBrush, System.Windows.Media.Brush areaBrush, int areaOpacity) { return D43SkipA(owner, barsAgo) ? null : NinjaTrader.NinjaScript.DrawingTools.Draw.Text(owner, tag, isAutoScale, text, barsAgo, y, yPixelOffset, textBrush, font, alignment, outlineBrush, areaBrush, areaOpacity); }
			/// <summary>
			/// In this time-anchored overload the gate is D43SkipT on the DateTime, so a time-based
			/// call is judged by its time rather than by a bar offset.
			/// </summary>
			public static NinjaTrader.NinjaScript.DrawingTools.Text Text(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, string text, System.DateTime time, double y, int yPixelOffset, System.Windows.Media.Brush textBrush, NinjaTrader.Gui.Tools.SimpleFont font, System.Windows.TextAlignment alignment, System.Windows.Media.Brush outlineBrush, System.Windows.Media.Brush areaBrush, int areaOpacity) { return D43SkipT(owner, time) ? null : NinjaTrader.NinjaScript.DrawingTools.Draw.Text(owner, tag, isAutoScale, text, time, y, yPixelOffset, textBrush, font, alignment, outlineBrush, areaBrush, areaOpacity); }
			public static NinjaTrader.NinjaScript.DrawingTools.Text Text(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, string text, int barsAgo, double y, int yPixelOffset, System.Windows.Media.Brush textBrush, NinjaTrader.Gui.Tools.SimpleFont font, System.Windows.TextAlignment alignment, System.Windows.Media.Brush outlineBrush, System.Windows.Media.Brush areaBrush, int areaOpacity, NinjaTrader.Gui.DashStyleHelper outlineDashStyle, int outlineWidth, bool isGlobal, string templateName) { return D43SkipA(owner, barsAgo) ? null : NinjaTrader.NinjaScript.DrawingTools.Draw.Text(owner, tag, isAutoScale, text, barsAgo, y, yPixelOffset, textBrush, font, alignment, outlineBrush, areaBrush, areaOpacity, outlineDashStyle, outlineWidth, isGlobal, templateName); }
			public static NinjaTrader.NinjaScript.DrawingTools.Text Text(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, string text, System.DateTime time, double y, int yPixelOffset, System.Windows.Media.Brush textBrush, NinjaTrader.Gui.Tools.SimpleFont font, System.Windows.TextAlignment alignment, System.Windows.Media.Brush outlineBrush, System.Windows.Media.Brush areaBrush, int areaOpacity, NinjaTrader.Gui.DashStyleHelper outlineDashStyle, int outlineWidth, bool isGlobal, string templateName) { return D43SkipT(owner, time) ? null : NinjaTrader.NinjaScript.DrawingTools.Draw.Text(owner, tag, isAutoScale, text, time, y, yPixelOffset, textBrush, font, alignment, outlineBrush, areaBrush, areaOpacity, outlineDashStyle, outlineWidth, isGlobal, templateName); }

			/// <summary>
			/// No gate runs here: each TextFixed overload forwards its arguments directly, so
			/// fixed-position text does not depend on D43SkipA or D43SkipT.
			/// </summary>
			public static NinjaTrader.NinjaScript.DrawingTools.TextFixed TextFixed(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, string text, NinjaTrader.NinjaScript.DrawingTools.TextPosition textPosition, System.Windows.Media.Brush textBrush, NinjaTrader.Gui.Tools.SimpleFont font, System.Windows.Media.Brush outlineBrush, System.Windows.Media.Brush areaBrush, int areaOpacity) { return NinjaTrader.NinjaScript.DrawingTools.Draw.TextFixed(owner, tag, text, textPosition, textBrush, font, outlineBrush, areaBrush, areaOpacity); }
			public static NinjaTrader.NinjaScript.DrawingTools.TextFixed TextFixed(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, string text, NinjaTrader.NinjaScript.DrawingTools.TextPosition textPosition, System.Windows.Media.Brush textBrush, NinjaTrader.Gui.Tools.SimpleFont font, System.Windows.Media.Brush outlineBrush, System.Windows.Media.Brush areaBrush, int areaOpacity, NinjaTrader.Gui.DashStyleHelper outlineDashStyle, int outlineWidth, bool isGlobal, string templateName) { return NinjaTrader.NinjaScript.DrawingTools.Draw.TextFixed(owner, tag, text, textPosition, textBrush, font, outlineBrush, areaBrush, areaOpacity, outlineDashStyle, outlineWidth, isGlobal, templateName); }
			public static NinjaTrader.NinjaScript.DrawingTools.TextFixed TextFixed(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, string text, NinjaTrader.NinjaScript.DrawingTools.TextPosition textPosition) { return NinjaTrader.NinjaScript.DrawingTools.Draw.TextFixed(owner, tag, text, textPosition); }
			public static NinjaTrader.NinjaScript.DrawingTools.TextFixed TextFixed(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, string text, NinjaTrader.NinjaScript.DrawingTools.TextPosition textPosition, bool isGlobal, string templateName) { return NinjaTrader.NinjaScript.DrawingTools.Draw.TextFixed(owner, tag, text, textPosition, isGlobal, templateName); }
			/// <summary>
			/// Triangles and arrows use the same barsAgo gate as Text. A gated bar therefore loses
			/// its markers as well as its labels, and each of these calls returns null in that
			/// case.
			/// </summary>
			public static NinjaTrader.NinjaScript.DrawingTools.TriangleUp TriangleUp(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int barsAgo, double y, System.Windows.Media.Brush brush) { return D43SkipA(owner, barsAgo) ? null : NinjaTrader.NinjaScript.DrawingTools.Draw.TriangleUp(owner, tag, isAutoScale, barsAgo, y, brush); }
			public static NinjaTrader.NinjaScript.DrawingTools.TriangleDown TriangleDown(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int barsAgo, double y, System.Windows.Media.Brush brush) { return D43SkipA(owner, barsAgo) ? null : NinjaTrader.NinjaScript.DrawingTools.Draw.TriangleDown(owner, tag, isAutoScale, barsAgo, y, brush); }
			public static NinjaTrader.NinjaScript.DrawingTools.ArrowUp ArrowUp(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int barsAgo, double y, System.Windows.Media.Brush brush) { return D43SkipA(owner, barsAgo) ? null : NinjaTrader.NinjaScript.DrawingTools.Draw.ArrowUp(owner, tag, isAutoScale, barsAgo, y, brush); }
			public static NinjaTrader.NinjaScript.DrawingTools.ArrowDown ArrowDown(NinjaTrader.NinjaScript.NinjaScriptBase owner, string tag, bool isAutoScale, int barsAgo, double y, System.Windows.Media.Brush brush) { return D43SkipA(owner, barsAgo) ? null : NinjaTrader.NinjaScript.DrawingTools.Draw.ArrowDown(owner, tag, isAutoScale, barsAgo, y, brush); }


		}
		/// <summary>
		/// Per-item state record whose lifecycle is held in the State string, which starts as
		/// "armed". Terminal treats every value other than "armed" and "suspended" as finished, so
		/// any new state string set elsewhere counts as terminal unless it is added to that check.
		/// </summary>
		private sealed class AkrM61V2
		{
			public AkrArmed A;
			public int Epoch;
			/// <summary>
			/// UnhealthyBars, SuspendedBars and Shown start at zero when the object is created.
			/// Nothing in this class resets them when State changes; that has to be done by
			/// whichever code writes State.
			/// </summary>
			public int UnhealthyBars;
			public int SuspendedBars;
			public int Shown;
			/// <summary>
			/// The comparison is ordinal and case-sensitive. For example, "suspended" gives false,
			/// but "Suspended" or a null State gives true.
			/// </summary>
			public bool Terminal { get { return State != "armed" && State != "suspended"; } }
			/// <summary>
			/// Both bar fields start at -1, which keeps an unset value distinct from bar index 0.
			/// </summary>
			public int LastEvalBar = -1;
			public int FirstTouchBar = -1;
			public string State = "armed";
			public string Reason;
			public bool Touched;
		}
		/// <summary>
		/// Mutable holder that pairs a V292MboLifecycleState with a tick count and three flags. All
		/// flags start false and SinceTicks starts at zero.
		/// </summary>
		private sealed class V412H2Ghost
		{
			public V292MboLifecycleState Life;
			public long SinceTicks;
			public bool TiPossible;
			public bool TiCounted;
			public bool Parked;
		}
		#region S20 compact overlay / delayed dealing line fallback
		/// <summary>
		/// Count reports only the length of C, so it matches the other lists only while all five
		/// are appended together. The readonly modifier fixes each list instance, but the lists can
		/// still be cleared or appended to.
		/// </summary>
		private sealed class S20Tf
		{
			public readonly List<double> O=new List<double>(),H=new List<double>(),L=new List<double>(),C=new List<double>();
			public readonly List<int> E=new List<int>();
			/// <summary>
			/// Bucket starts at long.MinValue, so the first comparison against any other bucket
			/// value finds a difference.
			/// </summary>
			public double bo,bh,bl,bc; public long Bucket=long.MinValue; public bool Open; public int Count { get { return C.Count; } }
		}
		private sealed class S20Level
		{
			/// <summary>
			/// TakenBar alone defaults to -1. The other int fields, including ConfBar and StartBar,
			/// default to 0, which is also a valid bar index.
			/// </summary>
			public int Kind,Cls,P,ConfBar,StartBar,TakenBar=-1; public double Px;
		}
		private sealed class S20Mark
		{
			public int Type,Bar,Bar0,Side,Cls,Pen,Rec; public double Px,Hi,Lo;
		}
		/// <summary>
		/// Shares Bar, Side, Cls, Pen, Px, Hi and Lo with S20Mark but has no Type, Bar0 or Rec.
		/// Nothing here converts one type into the other.
		/// </summary>
		private sealed class S20Pend
		{
			public int Bar,Side,Cls,Pen; public double Px,Hi,Lo;
		}
		/// <summary>
		/// Holds three time values as longs, two in milliseconds by name and one as UTC ticks,
		/// beside nine doubles. Id starts null and all four flags start false.
		/// </summary>
		private sealed class S21Sig
		{
			public int Bar,Side,Cls;
			public long CloseMs,ConfMs,EntryUtcTicks;
			public double Ext,Entry,Stop,T1,T2,Bt2Vol,Hi,Lo,LevelPx;
			public bool StructOk,T1Hit,Done,Hist;
			public string Id;
			/// <summary>
			/// EntryBar starts at -1, while Bar starts at 0, so an unset entry bar stays distinct
			/// from bar 0.
			/// </summary>
			public int EntryBar=-1;
		}

		#endregion
	}
}
