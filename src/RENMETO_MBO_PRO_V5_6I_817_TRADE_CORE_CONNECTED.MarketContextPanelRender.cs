/*
 * Draws the market context panel from the last snapshot stored by
 * V56HPublishMarketContextPanelSnapshot. It reads that field once and builds one text line for
 * each enabled row. It sizes a box from the font size and the row count, places the box in the
 * chosen chart corner, and paints a see-through background before the text.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using SharpDX;
using SharpDX.DirectWrite;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		// Market context panel: the last published V56H snapshot (replaced whole on each published bar), one line per
		// switched-on row, in the chosen corner (0 Top Left / 1 Top Right / 2 Bottom Left / 3 Bottom Right).
		private void V56HRenderMarketContextPanel()
		{
			// The shared field is read once into a local, so every row of this draw comes from the
			// same snapshot even if a new one is published in the meantime.
			V56HMarketContextPanelSnapshot p = v56hMarketContextPanelSnapshot;
			if (!CustomerShowMarketContextPanel || p == null || RenderTarget == null || ChartPanel == null)
				return;
			List<string> rows = new List<string>(8);
			if (CustomerContextPanelShowDataHealth) rows.Add("DATA " + p.FootprintQuality);
			if (CustomerContextPanelShowAuction) rows.Add("AUCTION " + p.Auction + " | " + p.Acceptance);
			if (CustomerContextPanelShowLocation) rows.Add("LOCATION " + p.Location);
			if (CustomerContextPanelShowFlow) rows.Add("EFFORT/RESULT " + p.Flow);
			if (CustomerContextPanelShowMbo) rows.Add("MBO " + p.MboCompleted);
			if (CustomerContextPanelShowInitialBalance) rows.Add(p.InitialBalance);
			if (CustomerContextPanelShowValueMigration) rows.Add("VALUE " + p.ValueMigration);
			if (CustomerContextPanelShowHtf15) rows.Add("HTF15 " + p.Htf15);
			// When every row switch is off, nothing is drawn, not even the background box.
			if (rows.Count == 0)
				return;
			// Each row is the font size plus 5 pixels tall, and the box adds 8 pixels of padding:
			// a font of 12 with three rows gives lh = 17 and h = 3 * 17 + 8 = 59.
			float fs = CustomerContextPanelFontSize, lh = fs + 5f, w = CustomerContextPanelWidthPixels, h = rows.Count * lh + 8f;
			TextFormat tf = V53CachedTextFormat("V56H" + CustomerContextPanelFontSize, fs, false);
			int pos = CustomerContextPanelPosition;
			// Positions 1 and 3 sit on the right and any other value sits on the left; any value
			// of 2 or more sits at the bottom. Each case is inset 6 pixels from the panel edge.
			float x = pos == 1 || pos == 3 ? ChartPanel.X + ChartPanel.W - w - 6f : ChartPanel.X + 6f;
			float y = pos >= 2 ? ChartPanel.Y + ChartPanel.H - h - 6f : ChartPanel.Y + 6f;
			SharpDX.Direct2D1.Brush fg = V53BookBrush("V56HText", 0.92f, 0.92f, 0.92f, 1f);
			// Opacity is a percentage scaled to 0..1, and it is part of the brush name passed in,
			// so each opacity setting asks for a differently named brush.
			RenderTarget.FillRectangle(new RectangleF(x, y, w, h), V53BookBrush("V56HBg" + CustomerContextPanelBackgroundOpacity, 0f, 0f, 0f, CustomerContextPanelBackgroundOpacity / 100f));
			// Each line is inset 6 pixels on both sides and 4 pixels from the top of the box.
			for (int i = 0; i < rows.Count; i++)
				RenderTarget.DrawText(rows[i], tf, new RectangleF(x + 6f, y + 4f + i * lh, w - 12f, lh), fg);
		}
	}
}
