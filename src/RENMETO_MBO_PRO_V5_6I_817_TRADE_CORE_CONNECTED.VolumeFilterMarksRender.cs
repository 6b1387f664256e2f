/*
 * Draws the volume-filter marks of the visible bars as small coloured boxes beside each candle,
 * with an optional volume number inside. Marks are copied out of the per-bar cache under its lock,
 * then filtered by visible price range and by tier before drawing. The text format comes from a
 * keyed cache that other render passes share.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using NinjaTrader.Gui.Chart;
using SharpDX;
using SharpDX.DirectWrite;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		// TextFormats of the render passes live in the V53 cache (disposed by V53DisposeDxCaches on Terminated).
		private TextFormat V53CachedTextFormat(string key, float size, bool center)
		{
			TextFormat tf;
			// The key alone decides a hit, so the first call for a key fixes its size and
			// alignment, and later calls that pass another size still get the cached format.
			if (v53TextFormats.TryGetValue(key, out tf))
				return tf;
			tf = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", FontWeight.Bold, FontStyle.Normal, size) { WordWrapping = WordWrapping.NoWrap };
			if (center)
			{
				tf.TextAlignment = TextAlignment.Center;
				tf.ParagraphAlignment = ParagraphAlignment.Center;
			}
			v53TextFormats[key] = tf;
			return tf;
		}

		// Candle volume-filter marks of the visible bars (V370 cache, capped per bar when it is filled): a box in the
		// tier colour at the mark's price, sell marks left of the candle, buy marks right, the volume inside on request.
		private void V370RenderVolumeFilters(ChartControl cc, ChartScale cs)
		{
			if (!CustomerShowCandleVolumeFilters || !V400ShowVolFilter || RenderTarget == null || cc == null || cs == null || ChartBars == null || TickSize <= 0)
				return;
			// Marks are copied while the lock is held, so the drawing below runs without holding
			// it.
			List<V370VolumeFilterMark> marks = new List<V370VolumeFilterMark>();
			lock (v370VolumeFilterSync)
			{
				List<V370VolumeFilterMark> bar;
				for (int i = Math.Max(0, ChartBars.FromIndex); i <= ChartBars.ToIndex; i++)
					if (v370VolumeFilterByBar.TryGetValue(i, out bar)) marks.AddRange(bar);
			}
			if (marks.Count == 0)
				return;
			bool numbers = CustomerVolumeFilterShowNumbers;
			TextFormat tf = numbers ? V53CachedTextFormat("V370", 9f, true) : null;
			float bw = Math.Max(2f, (float)cc.Properties.BarDistance);
			// Box height is one tick in pixels, clamped to 6..14 px (12..14 px with numbers); e.g.
			// a 20 px tick gives 14 and a 3 px tick gives 6.
			float h = Math.Min(14f, Math.Max(numbers ? 12f : 6f, Math.Abs(cs.GetYByValue(cs.MinValue) - cs.GetYByValue(cs.MinValue + TickSize))));
			SharpDX.Direct2D1.Brush dark = V53BookBrush("v53Black", 0f, 0f, 0f, 1f), light = V53BookBrush("v53White", 1f, 1f, 1f, 1f);
			int[] tiers = new int[] { v400DispV1, v400DispV2, v400DispV3, v400DispV4, v400DispV5 };
			foreach (V370VolumeFilterMark m in marks)
			{
				double price = KeyToPrice(m.PriceKey);
				if (price < cs.MinValue || price > cs.MaxValue)
					continue;
				int tier = V370ResolveTier(m.Volume, tiers);
				// Tier 0 means the volume reached no display threshold, so no box is drawn.
				if (tier == 0)
					continue;
				System.Windows.Media.Brush wpf = V370TierBrush(tier);
				string txt = numbers ? m.Volume.ToString("0", CultureInfo.InvariantCulture) : null;
				// With numbers, the width fits the text at 6 px per character plus 4, so volume
				// 250 gives 22 px; without numbers the box is square.
				float w = numbers ? 6f * txt.Length + 4f : h;
				float x = cc.GetXByBarIndex(ChartBars, m.BarIndex);
				// A negative Side puts the box's right edge 0.3 bar widths left of the bar's x;
				// any other Side puts its left edge 0.3 bar widths right.
				x = m.Side < 0 ? x - 0.3f * bw - w : x + 0.3f * bw;
				RectangleF r = new RectangleF(x, cs.GetYByValue(price) - h / 2f, w, h);
				RenderTarget.FillRectangle(r, V53BookBrush(wpf, 1f));
				// The text is dark on light tier colours and light on dark ones.
				if (numbers)
					RenderTarget.DrawText(txt, tf, r, V370BrushIsLight(wpf) ? dark : light);
			}
		}
	}
}
