/*
 * Draws the S20 structure layer and the S21 signals on the chart with SharpDX, and builds the WPF
 * toggle popup that drives them. S20Render runs on each render pass. It creates its DirectWrite
 * text formats lazily, gets brushes by key from V53BookBrush, and reads the shared lists only
 * inside s20Lock. S20Flag is the single string-keyed getter and setter behind the buttons: button
 * creation reads through it and clicks write through it. S20AddButtons builds once per toolbar,
 * and S20RemoveButtons clears the owner so a new toolbar gets a fresh popup.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NinjaTrader.Gui.Chart;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		// S20 structure layer on the chart, each part behind its switch: 15m levels (m / L2 / MAJ) from StartBar to
		// TakenBar or the last bar, taken marks "x hh:mm", ALIGN, 4/5 (faint), SWP-S and ELQ marks, the S21 SS signals
		// and the SJF panel. The lists are read under s20Lock, as S20OnBarUpdate and S21Tick write them.
		private void S20Render(ChartControl cc, ChartScale cs)
		{
			// Nothing is drawn while the master SJF switch (s20On) is off or any chart object is
			// missing.
			if (!s20On || RenderTarget == null || cc == null || cs == null || ChartBars == null || ChartBars.Bars == null || ChartPanel == null) return;
			NinjaTrader.Data.Bars bars = ChartBars.Bars;
			// The visible bar range is clamped into the series; to < from when no bars are in
			// view.
			int cnt = bars.Count, from = Math.Max(0, ChartBars.FromIndex), to = Math.Min(ChartBars.ToIndex, cnt - 1);
			if (to < from) return;
			if (s20Tf == null) s20Tf = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", 10f);
			if (s20TfPanel == null) s20TfPanel = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", 11f);
			if (s21Tf == null) s21Tf = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", FontWeight.Bold, FontStyle.Normal, 11f);
			// The bar spacing is floored at 2 pixels. It is used to extend lines and marks one bar
			// past their anchor.
			float bw = Math.Max(2f, (float)cc.Properties.BarDistance);
			System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
			SharpDX.Direct2D1.Brush bHi = V53BookBrush("s20Hi", 1.00f, 0.35f, 0.35f, 0.85f), bLo = V53BookBrush("s20Lo", 0.30f, 0.85f, 0.40f, 0.85f),
				bB = V53BookBrush("s20B", 0.10f, 0.80f, 1.00f, 0.95f), bS = V53BookBrush("s20S", 1.00f, 0.35f, 0.10f, 0.95f),
				bFb = V53BookBrush("s20Fb", 0.10f, 0.80f, 1.00f, 0.35f), bFs = V53BookBrush("s20Fs", 1.00f, 0.35f, 0.10f, 0.35f),
				bWh = V53BookBrush("s20Wh", 1f, 1f, 1f, 0.90f), bBg = V53BookBrush("s20Bg", 0f, 0f, 0f, 0.70f);
			// Clamps the bar index into the view, so a level that starts off-screen left begins at
			// the left edge. Example: StartBar 10 with from 50 is drawn from the x of bar 50.
			Func<int, float> X = i => cc.GetXByBarIndex(ChartBars, Math.Min(Math.Max(i, from), to));
			// An item whose price lies outside the visible scale is skipped entirely, not clipped.
			Func<double, bool> In = p => p >= cs.MinValue && p <= cs.MaxValue;
			lock (s20Lock)
			{
				// The index k matches s20Lv and S20ClsName; the line width grows with class: 1,
				// 1.5 and 2 pixels.
				bool[] clsOn = new bool[] { s20Minor, s20L2, s20Major };
				for (int k = 0; k < 3; k++)
				{
					if (!clsOn[k]) continue;
					foreach (S20Level z in s20Lv[k])
					{
						// A level not yet taken (TakenBar < 0) runs to the last bar of the series.
						int end = z.TakenBar >= 0 ? z.TakenBar : cnt - 1;
						if (end < from || z.StartBar > to || !In(z.Px)) continue;
						float x0 = X(z.StartBar), x1 = X(end), y = cs.GetYByValue(z.Px);
						SharpDX.Direct2D1.Brush br = z.Kind > 0 ? bHi : bLo;
						RenderTarget.DrawLine(new Vector2(x0, y), new Vector2(x1, y), br, 1f + 0.5f * k);
						// Highs are labelled above the line and lows below it.
						RenderTarget.DrawText(S20ClsName[k], s20Tf, new RectangleF(x0 + 2f, z.Kind > 0 ? y - 13f : y + 1f, 40f, 12f), br);
						// The taken time is shown only when the taking bar is in view, formatted
						// as HH:mm with the invariant culture.
						if (s20TakenMarks && z.TakenBar >= from && z.TakenBar <= to)
							RenderTarget.DrawText("x " + bars.GetTime(z.TakenBar).ToString("HH:mm", ci), s20Tf, new RectangleF(x1 + 2f, y - 6f, 60f, 12f), br);
					}
				}
				if (s20AlignMarks) S20Marks(s20Align, "ALIGN", bB, bS, cs, from, to, X, In, bw);
				if (s20FourMarks) S20Marks(s20Four, "4/5", bFb, bFs, cs, from, to, X, In, bw);
				if (s20ShowSwp) S20Marks(s20Swp, "SWP-S", bB, bS, cs, from, to, X, In, bw);
				if (s20ShowElq) S20Marks(s20Elq, "ELQ", bB, bS, cs, from, to, X, In, bw);
				if (s21Show)
					foreach (S21Sig s in s21Conf)
					{
						// A signal line starts at the later of its entry bar and signal bar and
						// runs to the right edge plus one bar width. A start left of the view is
						// clamped by X, and a start right of the view skips the signal.
						int b0 = Math.Max(s.EntryBar, s.Bar);
						if (b0 > to || !In(s.Entry)) continue;
						float x0 = X(b0), x1 = X(to) + bw, y = cs.GetYByValue(s.Entry);
						SharpDX.Direct2D1.Brush br = s.Side > 0 ? bB : bS;
						RenderTarget.DrawLine(new Vector2(x0, y), new Vector2(x1, y), bWh, 1.5f);
						// The stop uses the opposite side's colour, and stop, T1 and T2 are each
						// dropped on their own when off-scale.
						if (In(s.Stop)) RenderTarget.DrawLine(new Vector2(x0, cs.GetYByValue(s.Stop)), new Vector2(x1, cs.GetYByValue(s.Stop)), s.Side > 0 ? bS : bB, 1f);
						if (In(s.T1)) RenderTarget.DrawLine(new Vector2(x0, cs.GetYByValue(s.T1)), new Vector2(x1, cs.GetYByValue(s.T1)), br, 1f);
						if (In(s.T2)) RenderTarget.DrawLine(new Vector2(x0, cs.GetYByValue(s.T2)), new Vector2(x1, cs.GetYByValue(s.T2)), br, 1f);
						// The "*" suffix marks a signal whose StructOk is set.
						RenderTarget.DrawText("SS " + (s.Side > 0 ? "BUY" : "SELL") + (s.StructOk ? "*" : ""), s21Tf, new RectangleF(x0, y - 15f, 90f, 14f), br);
					}
			}
			// The panel string is read once into a local outside the lock. The panel sits
			// bottom-left, with its layout bounded to 640 by 400 pixels and padded by the metrics.
			string txt = s20PanelText;
			if (s20Panel && !string.IsNullOrEmpty(txt))
				using (TextLayout tl = new TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory, txt, s20TfPanel, 640f, 400f))
				{
					float w = tl.Metrics.Width + 12f, h = tl.Metrics.Height + 8f, x = ChartPanel.X + 6f, y = ChartPanel.Y + ChartPanel.H - h - 6f;
					RenderTarget.FillRectangle(new RectangleF(x, y, w, h), bBg);
					RenderTarget.DrawTextLayout(new Vector2(x + 6f, y + 4f), tl, bWh);
				}
		}

		// ALIGN and 4/5 marks (no price) sit under the bar's low (buy) or over its high (sell); SWP-S and ELQ marks at their
		// level from Bar0 to Bar, with the level's class ("1m" for 1m pivots, shown with the 1M switch).
		private void S20Marks(List<S20Mark> marks, string txt, SharpDX.Direct2D1.Brush up, SharpDX.Direct2D1.Brush dn, ChartScale cs, int from, int to,
			Func<int, float> X, Func<double, bool> In, float bw)
		{
			foreach (S20Mark m in marks)
			{
				// Types 2 and 3 carry their own price and draw a line from Bar0. Other types are
				// placed at the bar's low for a buy or its high for a sell. Level marks with a
				// negative class are hidden unless the 1M switch is on.
				bool lv = m.Type == 2 || m.Type == 3;
				if (m.Bar < from || m.Bar > to || (lv && m.Cls < 0 && !s20Use1m)) continue;
				double p = lv ? m.Px : (m.Side > 0 ? ChartBars.Bars.GetLow(m.Bar) : ChartBars.Bars.GetHigh(m.Bar));
				if (!In(p)) continue;
				float x = X(m.Bar), y = cs.GetYByValue(p);
				SharpDX.Direct2D1.Brush br = m.Side > 0 ? up : dn;
				// The line runs from Bar0 to one bar width past the mark's bar.
				if (lv) RenderTarget.DrawLine(new Vector2(X(m.Bar0), y), new Vector2(x + bw, y), br, 1.5f);
				RenderTarget.DrawText(lv ? txt + " " + (m.Cls >= 0 ? S20ClsName[m.Cls] : "1m") : txt, s20Tf,
					new RectangleF(x - 2f, m.Side > 0 ? y + 2f : y - 14f, 90f, 12f), br);
			}
		}

		// Terminated: the layer's text formats (made lazily by S20Render).
		private void S20DisposeFormats()
		{
			if (s20Tf != null) { s20Tf.Dispose(); s20Tf = null; }
			if (s20TfPanel != null) { s20TfPanel.Dispose(); s20TfPanel = null; }
			if (s21Tf != null) { s21Tf.Dispose(); s21Tf = null; }
		}

		// The layer's switches: one ToggleButton per S20Keys entry (S20Texts label), kept in s20Buttons, in the s20Popup that
		// the toolbar's "SJF" button opens (as the MORE popup). Built on the chart's dispatcher from V400D40AddButtons.
		private void S20AddButtons()
		{
			// Building is skipped when no toolbar exists or the popup was already built for this
			// toolbar, which keeps repeat calls from adding duplicate buttons.
			if (v400Toolbar == null || s20PopupOwner == v400Toolbar) return;
			s20PopupOwner = v400Toolbar;
			s20Buttons.Clear();
			StackPanel sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Margin = new System.Windows.Thickness(3) };
			for (int i = 0; i < S20Keys.Length; i++)
			{
				string key = S20Keys[i];
				// The initial check state is read through S20Flag with null, which reads without
				// writing.
				ToggleButton b = new ToggleButton { Content = S20Texts[i], IsChecked = S20Flag(key, null), Margin = new System.Windows.Thickness(1), FontSize = 10 };
				// A click writes the flag, then repaints and refreshes. Any failure is logged
				// under a per-key tag instead of leaving the handler.
				b.Click += delegate
				{
					try
					{
						S20Flag(key, b.IsChecked == true);
						if (ChartControl != null) ChartControl.InvalidateVisual();
						ForceRefresh();
					}
					catch (Exception ex) { V400Log("s20_toggle_" + key, ex); }
				};
				s20Buttons[key] = b;
				sp.Children.Add(b);
			}
			Button open = new Button { Content = "SJF ▾", Margin = new System.Windows.Thickness(3, 0, 1, 0), Padding = new System.Windows.Thickness(4, 0, 4, 0), FontSize = 10, ToolTip = "structure layer switches: 15m levels, marks, SS, SJF panel (click outside to close)" };
			Border bd = new Border { Child = sp, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(43, 43, 43)), BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new System.Windows.Thickness(1) };
			// StaysOpen = false closes the popup on a click outside it.
			Popup pop = new Popup { Child = bd, StaysOpen = false, PlacementTarget = open, Placement = PlacementMode.Bottom };
			open.Click += (s, a) => { try { pop.IsOpen = true; } catch { } };
			// Closing on toolbar unload keeps the popup from staying open after the toolbar is
			// gone.
			v400Toolbar.Unloaded += (s, a) => { try { pop.IsOpen = false; } catch { } };
			s20Popup = pop;
			v400Toolbar.Children.Add(open);
		}

		// With the toolbar (V400RemoveToolbar).
		private void S20RemoveButtons()
		{
			// Clearing the owner makes the next S20AddButtons rebuild; errors while closing the
			// popup are ignored.
			try { if (s20Popup != null) s20Popup.IsOpen = false; } catch { }
			s20Popup = null;
			s20PopupOwner = null;
			s20Buttons.Clear();
		}

		// Flag of an S20Keys entry; set when v has a value. ALIGN, FOUR, 1M and PANEL are the s20AlignMarks, s20FourMarks,
		// s20Use1m and s20Panel flags of the class.
		private bool S20Flag(string key, bool? v)
		{
			// An unknown key changes nothing and reads as false.
			bool set = v.HasValue, x = v.GetValueOrDefault();
			switch (key)
			{
				case "SJF": if (set) s20On = x; return s20On;
				case "MINOR": if (set) s20Minor = x; return s20Minor;
				case "L2": if (set) s20L2 = x; return s20L2;
				case "MAJOR": if (set) s20Major = x; return s20Major;
				case "TAKEN": if (set) s20TakenMarks = x; return s20TakenMarks;
				case "ALIGN": if (set) s20AlignMarks = x; return s20AlignMarks;
				case "FOUR": if (set) s20FourMarks = x; return s20FourMarks;
				case "SWPS": if (set) s20ShowSwp = x; return s20ShowSwp;
				case "SSCONF": if (set) s21Show = x; return s21Show;
				case "SSALERT": if (set) s21Alert = x; return s21Alert;
				case "ELQ": if (set) s20ShowElq = x; return s20ShowElq;
				case "1M": if (set) s20Use1m = x; return s20Use1m;
				case "PANEL": if (set) s20Panel = x; return s20Panel;
			}
			return false;
		}
	}
}
