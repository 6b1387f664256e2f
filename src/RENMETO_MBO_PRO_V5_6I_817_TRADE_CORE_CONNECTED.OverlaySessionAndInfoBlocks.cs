#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using NinjaTrader.Gui.Chart;
using SharpDX;
using SharpDX.Direct2D1;
using DxBrush = SharpDX.Direct2D1.Brush;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		#region V400 chart overlay render blocks (V400RenderBlocks; the health row is V400RenderHealthRow)
		// frame: the overlay's per-frame setup. The text formats are made in OnRenderTargetChanged; without a render
		// target, panel, bars or formats this frame draws no overlay block.
		private bool V400RenderFrame(ChartControl cc, ChartScale cs)
		{
			// The formats come from OnRenderTargetChanged, so any missing one skips every block of
			// this frame.
			return RenderTarget != null && cc != null && cs != null && ChartPanel != null && ChartBars != null && ChartBars.Bars != null
				&& v400TfInfo != null && v400TfLabel != null && v400TfSmall != null && v400TfLive != null;
		}

		// The session levels of the V410 context (v410Sess: ASIA, LON, NY, day, prior day, prior NY; IB and overnight)
		// copied into the V400 fields, and into v400Levels by the ids of V410STouchIds.
		private void V400SyncSessLevels()
		{
			double[] s = new double[12];
			double ibH, ibL, onH, onL;
			string day;
			// The values are copied under v410Lock first and assigned under v400Lock afterwards,
			// so the two locks are never held together.
			lock (v410Lock)
			{
				Array.Copy(v410Sess, s, 12);
				ibH = v410IbH; ibL = v410IbL; onH = v410OnH; onL = v410OnL; day = v410SessDay;
			}
			lock (v400Lock)
			{
				v400AsiaH = s[0]; v400AsiaL = s[1]; v400LonH = s[2]; v400LonL = s[3]; v400NyH = s[4]; v400NyL = s[5];
				v400DayH = s[6]; v400DayL = s[7]; v400PdH = s[8]; v400PdL = s[9]; v400PnyH = s[10]; v400PnyL = s[11];
				v400IbH = ibH; v400IbL = ibL; v400OnH = onH; v400OnL = onL;
				DateTime td;
				// A null or non-yyyyMMdd day leaves v400TradingDay unchanged.
				if (day != null && DateTime.TryParseExact(day, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out td))
					v400TradingDay = td;
				// The order has to match V410STouchIds, and there must be no more ids than these
				// 14 entries.
				double[] p = { v400PdH, v400PdL, v400PnyH, v400PnyL, v400AsiaH, v400AsiaL, v400LonH, v400LonL, v400NyH, v400NyL, v400IbH, v400IbL, v400OnH, v400OnL };
				for (int i = 0; i < V410STouchIds.Length; i++)
				{
					V400SessLevel lv;
					if (!v400Levels.TryGetValue(V410STouchIds[i], out lv))
						v400Levels[V410STouchIds[i]] = lv = new V400SessLevel { Id = V410STouchIds[i] };
					lv.Price = p[i];
				}
			}
		}

		// sessions (SESS): one line per session level in view, its id at the left edge; levels closer than a label
		// height share one label. A session of today that is still forming (UK clock, as the V410 context) is dashed.
		private void V400RenderSessions(ChartControl cc, ChartScale cs)
		{
			if (!V400ShowSessions)
				return;
			V400SyncSessLevels();
			int n = 0;
			lock (v400Lock)
			{
				// The arrays are reused across frames and reallocated only when the id count
				// changes.
				if (v400RsLv.Length != V410STouchIds.Length)
				{
					v400RsLv = new V400SessLevel[V410STouchIds.Length];
					v400RsUsed = new bool[V410STouchIds.Length];
				}
				for (int i = 0; i < V410STouchIds.Length; i++)
				{
					V400SessLevel lv = v400Levels[V410STouchIds[i]];
					if (double.IsNaN(lv.Price) || lv.Price <= 0 || lv.Price < cs.MinValue || lv.Price > cs.MaxValue)
						continue;
					lv.Y = cs.GetYByValue(lv.Price);
					int k = n++;
					// An insertion sort that keeps the visible levels ordered by ascending Y, top
					// of the panel first.
					while (k > 0 && v400RsLv[k - 1].Y > lv.Y) { v400RsLv[k] = v400RsLv[k - 1]; k--; }
					v400RsLv[k] = lv;
				}
			}
			if (n == 0)
				return;
			int ukMin = -1;
			TimeZoneInfo uk = V410Tz(ref v400UkTzCache, "GMT Standard Time");
			if (uk != null)
			{
				// One minute is taken off the last bar time before it is converted to UK time.
				// Example: a bar at 08:00 becomes 07:59 (minute 479), so ASIA still counts as
				// forming.
				DateTime t = TimeZoneInfo.ConvertTimeFromUtc(V356GCanonicalUtc(ChartBars.Bars.GetTime(ChartBars.Bars.Count - 1)).AddMinutes(-1), uk);
				ukMin = t.Hour * 60 + t.Minute;
			}
			DxBrush br = V53BookBrush("v400Sess", 0.85f, 0.65f, 0.25f, 0.85f);
			float left = ChartPanel.X, right = ChartPanel.X + ChartPanel.W, h = v400TfLabelSize + 3f;
			for (int i = 0; i < n; i++)
			{
				V400SessLevel lv = v400RsLv[i];
				string id = lv.Id;
				// UK windows: ASIA before 08:00, LON from 08:00 to 13:00, NY from 13:00 to 21:00.
				// Other ids are never dashed.
				bool forming = ukMin >= 0 && ((id.StartsWith("ASIA", StringComparison.Ordinal) && ukMin < 480)
					|| (id.StartsWith("LON", StringComparison.Ordinal) && ukMin >= 480 && ukMin < 780)
					|| (id.StartsWith("NY", StringComparison.Ordinal) && ukMin >= 780 && ukMin < 1260));
				if (forming && dashStroke != null)
					RenderTarget.DrawLine(new Vector2(left, lv.Y), new Vector2(right, lv.Y), br, 1f, dashStroke);
				else
					RenderTarget.DrawLine(new Vector2(left, lv.Y), new Vector2(right, lv.Y), br, 1f);
				v400RsUsed[i] = false;
			}
			for (int i = 0; i < n; i++)
			{
				if (v400RsUsed[i])
					continue;
				v400RsSb.Clear().Append(v400RsLv[i].Id);
				// A level joins the group when it lies within one label height of the group's
				// first level, not of its nearest neighbour.
				for (int j = i + 1; j < n && v400RsLv[j].Y - v400RsLv[i].Y < h; j++)
				{
					v400RsUsed[j] = true;
					v400RsSb.Append(' ').Append(v400RsLv[j].Id);
				}
				string label = v400RsSb.ToString();
				RenderTarget.DrawText(label, v400TfLabel, new RectangleF(left + 4f, v400RsLv[i].Y - h, label.Length * v400TfLabelSize, h), br);
			}
		}

		// separator (BAND): RECOMPUTED bars (history) | CATCH-UP bars (run after realtime was entered, closed before it)
		// | LIVE bars from the first live bar (closed at v400FirstRtTime): separators, and an amber band over the catch-up
		// bars, to the right edge while no live bar has closed yet.
		private void V400RenderSeparator(ChartControl cc)
		{
			int rt = v400FirstRtBar, live = v400FirstLiveBar;
			if (!v400ShowCatchUp || rt < 0)
				return;
			float half = 0.5f * (float)cc.Properties.BarDistance, top = ChartPanel.Y, bottom = ChartPanel.Y + ChartPanel.H, yText = bottom - 14f;
			float x0 = cc.GetXByBarIndex(ChartBars, rt) + half;
			// With no live bar yet, the band runs to the panel's right edge.
			float x1 = live >= 0 ? cc.GetXByBarIndex(ChartBars, live) - half : ChartPanel.X + ChartPanel.W;
			DxBrush amber = V53BookBrush("v400Band", 1f, 0.75f, 0.10f, 0.9f);
			if (x1 > x0)
				RenderTarget.FillRectangle(new RectangleF(x0, top, x1 - x0, bottom - top), V53BookBrush("v400BandFill", 1f, 0.75f, 0.10f, 0.12f));
			RenderTarget.DrawLine(new Vector2(x0, top), new Vector2(x0, bottom), amber, 1f);
			RenderTarget.DrawText("RECOMPUTED", v400TfSmall, new RectangleF(x0 - 64f, yText, 62f, 12f), amber);
			RenderTarget.DrawText("CATCH-UP", v400TfSmall, new RectangleF(x0 + 3f, yText - 12f, 60f, 12f), amber);
			if (live < 0)
				return;
			RenderTarget.DrawLine(new Vector2(x1, top), new Vector2(x1, bottom), amber, 1f);
			RenderTarget.DrawText("LIVE " + v400FirstRtTime.ToString("HH:mm", CultureInfo.InvariantCulture), v400TfSmall, new RectangleF(x1 + 3f, yText, 70f, 12f), amber);
		}

		// confirm (@C): for each validated row of the visibility pass (V41PublishConfirmRows), a close mark right of its
		// bar at the close, labelled @C, and an open mark left of the next bar at its open.
		private void V400RenderConfirm(ChartControl cc, ChartScale cs)
		{
			if (!V400ShowConfirmMarks)
				return;
			List<KeyValuePair<DateTime, double>> rows;
			lock (v400Lock)
				rows = v400ConfirmRows;
			NinjaTrader.Data.Bars bars = ChartBars.Bars;
			float tick = 0.5f * Math.Max(2f, (float)cc.Properties.BarDistance) + 4f;
			DxBrush br = V53BookBrush("v400Confirm", 0.95f, 0.95f, 0.95f, 0.9f);
			foreach (KeyValuePair<DateTime, double> row in rows)
			{
				int bar = V400ConfirmBarIndex(row.Key);
				if (bar < ChartBars.FromIndex || bar > ChartBars.ToIndex)
					continue;
				float x = cc.GetXByBarIndex(ChartBars, bar), y = cs.GetYByValue(bars.GetClose(bar));
				RenderTarget.DrawLine(new Vector2(x, y), new Vector2(x + tick, y), br, 2f);
				RenderTarget.DrawText("@C", v400TfSmall, new RectangleF(x + tick + 1f, y - 6f, 16f, 12f), br);
				// The last bar has no next open to mark.
				if (bar + 1 >= bars.Count)
					continue;
				x = cc.GetXByBarIndex(ChartBars, bar + 1);
				y = cs.GetYByValue(bars.GetOpen(bar + 1));
				RenderTarget.DrawLine(new Vector2(x - tick, y), new Vector2(x, y), br, 2f);
			}
		}

		// live_delta: the forming candle's live delta (liveDelta) above its high when buying, below its low when selling,
		// once its size reaches the display delta minimum (FILTERS: a lower value only shows the number here).
		private void V400RenderLiveDelta(ChartControl cc, ChartScale cs)
		{
			if (!V400ShowLiveDelta)
				return;
			int bar;
			double hi, lo, d = liveDelta;
			lock (v400Lock)
			{
				bar = v400FormBar; hi = v400FormHi; lo = v400FormLo;
			}
			if (bar < ChartBars.FromIndex || bar > ChartBars.ToIndex || Math.Abs(d) < V400EffDeltaMin())
				return;
			string txt = (d > 0 ? "+" : "") + d.ToString("0", CultureInfo.InvariantCulture);
			float w = 8f * txt.Length + 4f, x = cc.GetXByBarIndex(ChartBars, bar) - w / 2f;
			float y = d >= 0 ? cs.GetYByValue(hi) - 18f : cs.GetYByValue(lo) + 3f;
			RenderTarget.DrawText(txt, v400TfLive, new RectangleF(x, y, w, 15f), d >= 0 ? V53BookBrush("v400DeltaBuy", 0.35f, 0.90f, 0.45f, 1f) : V53BookBrush("v400DeltaSell", 1f, 0.30f, 0.30f, 1f));
		}

		// info values of one realtime trade (V400OnMarketData): its time and the price range of its second.
		private void V400InfoOnTrade(double price, DateTime time)
		{
			DateTime utc = V356GCanonicalUtc(time);
			// Whole UTC seconds; the first trade of a new second resets the range to its own
			// price.
			long sec = utc.Ticks / TimeSpan.TicksPerSecond;
			v400LastTradeUtc = utc;
			if (sec != v400CurSec)
			{
				v400CurSec = sec; v400SecLo = price; v400SecHi = price;
			}
			else
			{
				v400SecLo = Math.Min(v400SecLo, price); v400SecHi = Math.Max(v400SecHi, price);
			}
		}

		// 5-minute volumes of the trading day from the closed primary bars (V400OnBarUpdate, each new live bar; a bar
		// counts in the 5 minutes its close falls in): v400Vol5Now the current 5 minutes, v400Vol5Today the completed ones.
		private void V400Vol5Step()
		{
			NinjaTrader.Data.Bars bars = BarsArray[0];
			// The bar before CurrentBar is the last closed one.
			int closed = CurrentBar - 1;
			if (closed < 0 || closed <= v400LastVolBar)
				return;
			// The bucket is taken from the bar's close time minus one tick. Example: a bar closing
			// at 10:05:00 counts in 10:00 to 10:05.
			Func<int, long> key = k => (bars.GetTime(k).Ticks - 1) / (5 * TimeSpan.TicksPerMinute);
			string day = V410D21TradingDayOfBar(closed);
			lock (v400Lock)
			{
				int from = v400LastVolBar + 1;
				// On the first call or a new trading day, everything is reset and the scan steps
				// back to the day's first bar, at most 2000 bars.
				if (v400LastVolBar < 0 || day != V410D21TradingDayOfBar(v400LastVolBar))
				{
					v400Vol5Today.Clear(); v400Vol5Sorted.Clear(); v400Vol5Now = double.NaN; v400LastVolBar = -1;
					for (from = closed; from > 0 && closed - from < 2000 && V410D21TradingDayOfBar(from - 1) == day; from--) { }
				}
				for (int k = from; k <= closed; k++)
				{
					// When the bucket changes, the finished bucket joins the completed list.
					if (v400LastVolBar >= 0 && key(k) != key(v400LastVolBar))
					{
						v400Vol5Today.Add(v400Vol5Now);
						v400Vol5Now = 0d;
					}
					v400Vol5Now = (double.IsNaN(v400Vol5Now) ? 0d : v400Vol5Now) + bars.GetVolume(k);
					v400LastVolBar = k;
				}
				V400D40SyncVol5Sorted();
			}
		}

		// info (INFO): one line under the health row: the last event, the BM state, bid x ask, and the current 5-minute
		// volume against today's completed 5-minute volumes (median, share below it).
		private void V400RenderInfo()
		{
			if (!V400ShowInfoLine)
				return;
			CultureInfo inv = CultureInfo.InvariantCulture;
			double bid = v400Bid, ask = v400Ask;
			string txt = "EVT " + lastEventText + " | " + V400ObsText() + " | "
				+ (double.IsNaN(bid) ? "?" : bid.ToString("0.####", inv)) + " x " + (double.IsNaN(ask) ? "?" : ask.ToString("0.####", inv));
			lock (v400Lock)
			{
				int n = v400Vol5Sorted.Count;
				if (!double.IsNaN(v400Vol5Now))
				{
					txt += " | VOL5 " + v400Vol5Now.ToString("0", inv);
					if (n > 0)
					{
						int below = v400Vol5Sorted.BinarySearch(v400Vol5Now);
						// The complement of a negative result is the count of values below.
						// Example: with n 10 and below 3 the text is P30. For an even n, n/2 takes
						// the upper middle value.
						if (below < 0) below = ~below;
						txt += " today med " + v400Vol5Sorted[n / 2].ToString("0", inv) + " P" + (100 * below / n).ToString(inv);
					}
				}
			}
			// The line moves below the health row when that row is shown.
			float y = (v400ShowHealth || v400ShowPace) && v400HN > 0 ? ChartPanel.Y + 21f : ChartPanel.Y + 2f;
			float w = Math.Min(txt.Length * V400D40CharW() + 10f, ChartPanel.W - 8f);
			RenderTarget.FillRectangle(new RectangleF(ChartPanel.X + 4f, y, w, 17f), V53BookBrush("v400InfoBg", 0f, 0f, 0f, 0.6f));
			RenderTarget.DrawText(txt, v400TfInfo, new RectangleF(ChartPanel.X + 8f, y + 1f, w - 4f, 16f), V53BookBrush("v400InfoText", 0.75f, 0.75f, 0.75f, 0.95f));
		}
		#endregion
	}
}
