/*
 * Draws the order-book ladder and/or the price map at the right edge of the chart from
 * v223OrderBookSnapshot. V53RenderFlowBook first settles the storm mode and chooses which rows to
 * show per side, storing them in v6iMapAsks and v6iMapBids. It then sizes the ladder and map,
 * calls V53DrawBookPanel for each, and adds target labels and a header. V53BookText skips any text
 * that would overlap text already placed in v6iMapD42Placed; that list is cleared once per frame
 * before the first panel draws, so the ladder claims its positions before the map does. Device
 * brushes are cached by key in v53DxBrushes and reused across frames.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using NinjaTrader.Gui.Chart;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using DxBrush = SharpDX.Direct2D1.Brush;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V53 MBO FlowBook / price map render (right edge, rows of v223OrderBookSnapshot)
        // Called from OnRender. Rows sit at their price (price-synchronized); the ladder (V108CompactDomPanelWidth)
        // docks at the right edge, the price map (MapWidthPixels) takes its place or sits left of it
        // (MapReplaceLegacyFlowBook). Device resources stay in v53DxBrushes / v53TextFormats until the render
        // target changes or the indicator terminates (V53DisposeDxCaches).
        private void V53RenderFlowBook(ChartScale cs)
        {
            // The snapshot field is read once into a local, so the whole frame works from one
            // object even if the field is replaced meanwhile.
            V224OrderBookSnapshot snap = v223OrderBookSnapshot;
            if (!ShowLiveOrderBookPanel || snap == null || RenderTarget == null || cs == null || ChartPanel == null || TickSize <= 0) return;
            // D42 storm mode while the V395 guard holds: 0 hides the map, 1 (LIGHT) redraws rows + totals from a cache at
            // most every 250 ms, 2 draws the full map.
            v6iMapD42StormFrame = v395StormActive && CustomerShowMboPriceMap;
            // Storm handling applies only when the guard is active and the map is on. Otherwise
            // the mode is 2 and the map draws in full.
            int stormMode = v6iMapD42StormFrame ? V6IMapD42Rt(V6D42_STORM) : 2;
            v6iMapD42LightFrame = stormMode == 1;
            long nowTicks = DateTime.UtcNow.Ticks;
            // In light frames, rows are rebuilt only when no snapshot is cached or 250 ms
            // (2,500,000 ticks) have passed. For example, 100 ms after a rebuild, the cached
            // snapshot and its rows are drawn again.
            bool rebuild = !v6iMapD42LightFrame || v6iMapD42LightSnap == null || nowTicks - v6iMapD42PartTicks >= 250 * TimeSpan.TicksPerMillisecond;
            if (!rebuild) snap = v6iMapD42LightSnap;
            bool map = CustomerShowMboPriceMap && stormMode != 0;
            float right = ChartPanel.X + ChartPanel.W - MapRightGapPixels;
            // When the map replaces the legacy book, the ladder gets no width. Otherwise the
            // ladder sits at the right edge with the map to its left; for example, right 1000,
            // ladder 200 and map 300 put left at 500.
            float ladderW = map && MapReplaceLegacyFlowBook ? 0f : V108CompactDomPanelWidth;
            // The map width is capped at a fraction of the panel width.
            float mapW = map ? (float)Math.Min(MapWidthPixels, ChartPanel.W * V300MaximumPanelChartFraction) : 0f;
            float left = right - ladderW - mapW;
            // The pixel height of one tick at the current zoom. It sets the row height and feeds
            // the choice of visual mode.
            float tickPx = Math.Abs(cs.GetYByValue(cs.MinValue) - cs.GetYByValue(cs.MinValue + TickSize));
            int mode = V283ResolveOrderBookVisualMode(ChartPanel.W, V301EnableAdaptiveZoomFlowBook ? tickPx : float.MaxValue);

            // Nearest rows per side (the snapshot lists run from the best price outwards), then the most important
            // remote rows beyond them.
            for (int side = 0; side < 2 && rebuild; side++)
            {
                List<V224BookLevelSnapshot> src = side == 0 ? snap.TargetAsks : snap.TargetBids;
                List<V224BookLevelSnapshot> rows = side == 0 ? v6iMapAsks : v6iMapBids;
                List<V224BookLevelSnapshot> remote = new List<V224BookLevelSnapshot>();
                rows.Clear();
                for (int i = 0, near = 0; i < src.Count; i++)
                {
                    if (!V53BookLevelShown(src[i])) continue;
                    // The near counter advances only for levels that pass the filter, so hidden
                    // levels do not use up row slots.
                    if (near++ < CustomerFlowBookRowsPerSide) rows.Add(src[i]);
                    else if (V292ShowRemoteImportantLevels && V53IsImportantBookRow(src[i])) V53AddTopBookRow(remote, src[i], V292RemoteImportantLevelsPerSide);
                }
                // Remote rows come after the near rows, so they are the first to drop to plain
                // strips once the per-side detailed cap is reached.
                rows.AddRange(remote);
                // Only light frames keep the snapshot. A full frame clears it, so the next light
                // frame rebuilds immediately.
                v6iMapD42LightSnap = v6iMapD42LightFrame ? snap : null;
                v6iMapD42PartTicks = nowTicks;
            }

            string stale = map ? V6IMapD42StaleText(snap) : V400BookStaleText(snap);
            // Cleared before any text is drawn, so overlap is tested only against text placed in
            // this frame.
            v6iMapD42Placed.Clear();
            if (ladderW > 0f) V53DrawBookPanel(snap, cs, right - ladderW, ladderW, tickPx, mode, false);
            if (map) V53DrawBookPanel(snap, cs, left, mapW, tickPx, mode, true);

            // Top targets, left of the book, pointing into the chart.
            DxBrush tag = V53BookBrush(v6iMapTagBackground, 0.9f), gold = V53BookBrush("v53Gold", 1f, 0.84f, 0f, 1f);
            // Target labels are skipped in light frames. Because the condition short-circuits, the
            // distance tag is drawn only when the main label was actually placed and distance
            // display is enabled.
            for (int side = 0; side < 2 && !v6iMapD42LightFrame && V299ShowBestTargetLabels; side++)
                foreach (V224BookLevelSnapshot t in side == 0 ? snap.TopTargetAsks : snap.TopTargetBids)
                    if (t != null && t.TargetScore >= V299TargetLabelMinimumScore && t.Price <= cs.MaxValue && t.Price >= cs.MinValue
                        && V53BookText(t.V53TargetLabelBase, left - 114f, cs.GetYByValue(t.Price), 112f, gold, tag) && V299ShowTargetDistanceTicks)
                        V53BookText(t.DistanceTicks.ToString("0", CultureInfo.InvariantCulture) + "t", left - 146f, cs.GetYByValue(t.Price), 30f, gold, tag);

            // Header: book stats, stale chip, render timing.
            string perf = CustomerShowPerformanceHealth
                ? "RENDER " + v362LastRenderMilliseconds.ToString("0.0", CultureInfo.InvariantCulture) + "ms PEAK "
                    + v362PeakRenderMilliseconds.ToString("0.0", CultureInfo.InvariantCulture) + "ms"
                : null;
            // The header grows to a third line when any chip (stale, storm, backpressure or
            // timing) may appear on it.
            int lines = stale != null || perf != null || v6iMapD42LightFrame || V298ShowBackpressureStatus ? 3 : 2;
            float top = ChartPanel.Y + 22f;
            TextFormat tf = V53CachedTextFormat("v53Book", 10f, false);
            DxBrush txt = V53BookBrush("v53Text", 0.9f, 0.9f, 0.9f, 1f);
            // Header height is lines times 13 plus 4, so three lines give 43 px.
            RenderTarget.FillRectangle(new RectangleF(left, top, right - left, lines * 13f + 4f), V53BookBrush(v6iMapHeaderBackground, 0.9f));
            RenderTarget.DrawText(snap.V53TopStats, tf, new RectangleF(left + 4f, top + 2f, right - left - 8f, 13f), txt, DrawTextOptions.Clip);
            RenderTarget.DrawText(snap.V53ScaleStatsBase, tf, new RectangleF(left + 4f, top + 15f, right - left - 8f, 13f), txt, DrawTextOptions.Clip);
            if (stale != null)
                RenderTarget.DrawText(stale, tf, new RectangleF(left + 4f, top + 28f, 120f, 13f), V53BookBrush("v53Warn", 1f, 0.75f, 0.10f, 1f), DrawTextOptions.Clip);
            // Chips run left to right on the third line, and each one advances chipX by its width
            // plus 4.
            float chipX = left + (stale != null ? 128f : 4f);
            if (v6iMapD42LightFrame)
            {
                RenderTarget.DrawText("STORM", tf, new RectangleF(chipX, top + 28f, 48f, 13f), V53BookBrush("v53Warn", 1f, 0.75f, 0.10f, 1f), DrawTextOptions.Clip);
                chipX += 52f;
            }
            if (V298ShowBackpressureStatus)
            {
                RenderTarget.DrawText(snap.MboBackpressureState, tf, new RectangleF(chipX, top + 28f, 110f, 13f), snap.MboBackpressureDegraded ? V53BookBrush("v53Warn", 1f, 0.75f, 0.10f, 1f) : txt, DrawTextOptions.Clip);
                chipX += 114f;
            }
            if (perf != null)
                RenderTarget.DrawText(perf, tf, new RectangleF(chipX, top + 28f, 200f, 13f), txt, DrawTextOptions.Clip);
        }

        private void V53DrawBookPanel(V224OrderBookSnapshot snap, ChartScale cs, float x, float w, float tickPx, int mode, bool map)
        {
            // Rows are one pixel shorter than a tick, so neighbouring rows keep a gap, and never
            // less than 1 px.
            float rowH = Math.Max(1f, tickPx - 1f);
            // From mode 2 up, a 46 px price column is reserved on the left.
            float barX = x + (mode >= 2 ? 46f : 0f);
            // When order cells are shown, the bar gets half the remaining width and the cells use
            // the rest. For example, w 300 in mode 2 leaves 254 px, so the bar maximum is 127.
            float barMax = (x + w - barX) * (mode >= 2 && CustomerShowMboOrderCells ? 0.5f : 0.9f);
            float gap = Math.Max(0, V307BreakdownCellGapPixels), more = V307ShowBreakdownOverflowCount ? V307OverflowBadgeWidthPixels : 0f;
            // The detailed-row cap is split between the two sides, rounding up: 7 gives 4 per
            // side, while 0 or a negative value gives 0.
            int detailCap = (Math.Max(0, V297MaximumDetailedRows) + 1) / 2;
            // Badges are drawn only in the map, in full frames, when the event switch is on and no
            // stale text is showing.
            bool badges = map && !v6iMapD42LightFrame && V6IMapD42Rt(V6D42_EVT) != 0 && !v6iMapD42StaleShown;
            bool ice = badges && V6IMapD42Rt(V6D42_ICE) != 0, spf = badges && V6IMapD42Rt(V6D42_SPF) != 0;
            bool vac = badges && V6IMapD42Rt(V6D42_VAC) != 0, wall = badges && V6IMapD42Rt(V6D42_WALL) != 0;
            DxBrush txt = V53BookBrush("v53Text", 0.9f, 0.9f, 0.9f, 1f), edge = V53BookBrush("v53Wall", 1f, 1f, 1f, 0.9f);
            DxBrush badgeBg = V53BookBrush(v6iMapBadgeBackground, 0.9f);
            // Every retained level in view as a thin price-synchronised strip; the rows below draw over theirs.
            for (int side = 0; side < 2 && !v6iMapD42LightFrame && (V300ShowAllVisiblePriceLevels || V297ShowEveryFarLevel); side++)
                foreach (V224BookLevelSnapshot l in side == 0 ? snap.TargetAsks : snap.TargetBids)
                    if (V53BookLevelShown(l) && l.Price <= cs.MaxValue && l.Price >= cs.MinValue) V53BookStrip(l, cs, barX, barMax, snap.ScaleMax);
            for (int side = 0; side < 2; side++)
            {
                int detailed = 0;
                foreach (V224BookLevelSnapshot r in side == 0 ? v6iMapAsks : v6iMapBids)
                {
                    if (r == null || r.Price > cs.MaxValue || r.Price < cs.MinValue) continue;
                    // Past the detailed cap, and plain L2 rows when their text is hidden: a strip without text.
                    if (detailed >= detailCap || (V301HidePlainL2Text && !r.IsMboExact && !V53IsImportantBookRow(r)))
                    {
                        V53BookStrip(r, cs, barX, barMax, snap.ScaleMax);
                        continue;
                    }
                    detailed++;
                    float y = cs.GetYByValue(r.Price);
                    // Bar length is volume over ScaleMax, capped at the full bar, with a ScaleMax
                    // below 1 treated as 1. For example, volume 50 with ScaleMax 200 and a maximum
                    // of 127 gives 31.75 px.
                    float len = (float)(barMax * Math.Min(1d, r.Volume / Math.Max(1d, snap.ScaleMax)));
                    RectangleF bar = new RectangleF(barX, y - rowH / 2f, Math.Max(1f, len), rowH);
                    RenderTarget.FillRectangle(bar, V53BookSideBrush(r.IsBid, r.IsStrong));
                    if (r.IsWall && V295ShowLevelFlags) RenderTarget.DrawRectangle(bar, edge, 1.5f);
                    if (mode >= 2) V53BookText(r.V53PriceText, x + 2f, y, 42f, txt, null);
                    V53BookText(r.V53VolumeText, barX + 2f, y, 42f, txt, null);
                    if (badges) V6IMapBadgeRow(r.Price);
                    if (ice && V295ShowLevelFlags && r.IcebergOrderCount + r.SyntheticIcebergOrderCount > 0) V6IMapAddBadge("ICE", null, r.Price, 0);
                    if (spf && r.IsSpoofRisk) V6IMapAddBadge("SPF", null, r.Price, 0);
                    if (vac && r.IsVacuum) V6IMapAddBadge("VAC", null, r.Price, 0);
                    if (wall && V295ShowLevelFlags && r.IsWall) V6IMapAddBadge(r.IsBid ? "WB" : "WA", null, r.Price, 0);
                    // Light frames stop here, after the bar, price, volume and badges.
                    if (v6iMapD42LightFrame) continue;
                    if (mode >= 3) V53BookText(V303ShowQualifiedTotalsOnly ? "O" + r.V53DisplayedOrderCountText + " L" + r.V53QualifiedLargestText
                        : "O" + r.OrderCount.ToString(CultureInfo.InvariantCulture) + " L" + r.LargestOrder.ToString(CultureInfo.InvariantCulture), barX + barMax - 64f, y, 62f, txt, null);
                    if (mode < 2 || !CustomerShowMboOrderCells || r.DisplayOrders == null) continue;
                    // Exact order cells in queue order, queue front nearest the bar; a number only from the minimum lots. Width
                    // proportional to the lots (V295 min..max) or equal; +N for the qualified orders that do not fit.
                    float cx = barX + barMax + 4f;
                    for (int k = 0; k < r.DisplayOrders.Count; k++)
                    {
                        V292MboOrderCellSnapshot o = r.DisplayOrders[k];
                        if (o == null) continue;
                        // In mode 1 every cell has a fixed width. Otherwise width scales with
                        // quantity over the qualified largest order and is clamped to the min..max
                        // range; for example, min 6, max 40, quantity 25 and largest 100 give 10
                        // px.
                        float cellW = V295OrderCellWidthMode == 1 ? V299FixedOrderCellPixels
                            : Math.Max(V295OrderCellMinPixels, Math.Min(V295OrderCellMaxPixels, V295OrderCellMaxPixels * o.Quantity / (float)Math.Max(1L, r.QualifiedLargestOrder)));
                        // Every cell except the last must leave room for the overflow badge. For
                        // example, when the fifth of 8 cells does not fit, the badge reads +4,
                        // counting that cell and all after it.
                        if (cx + cellW > x + w - (k < r.DisplayOrders.Count - 1 ? more : 0f))
                        {
                            if (more > 0f) V53BookText("+" + (r.DisplayOrders.Count - k).ToString(CultureInfo.InvariantCulture), cx, y, more, txt, badgeBg);
                            break;
                        }
                        RectangleF cell = new RectangleF(cx, y - rowH / 2f, cellW, rowH);
                        RenderTarget.FillRectangle(cell, V53BookSideBrush(r.IsBid, V306HighlightLargeProminentOrders && o.IsLarge));
                        if (V306HighlightLargeProminentOrders && o.IsExtreme) RenderTarget.DrawRectangle(cell, edge, 1f);
                        // The quantity appears only at or above the minimum displayed volume;
                        // queue rank and the short order id are appended when enabled.
                        string q = (o.Quantity >= V295MinDisplayedOrderVolume ? o.V53QuantityText : "")
                            + (V295ShowQueueRank ? "#" + o.V53QueueRankText : "") + (V295ShowOrderIdInCell || V292ShowOrderIdSuffix ? " " + o.OrderIdShort : "");
                        V53BookText(q, cx, y, cellW, txt, null);
                        cx += cellW + gap;
                    }
                }
            }
            if (!badges) return;
            // Badges collected while the rows were drawn are completed with event badges and drawn
            // last, on top of the rows.
            V6IMapD42EventBadges();
            V6IMapDrawBadges(cs, barX + 46f, x + w, txt, badgeBg);
        }

        // Draws a one-line text unless it would overlap one already placed this frame (v6iMapD42Placed).
        private bool V53BookText(string text, float x, float yMid, float w, DxBrush fg, DxBrush bg)
        {
            // Returns false for empty text or on overlap, and callers use this result to decide
            // whether dependent text is drawn.
            if (string.IsNullOrEmpty(text)) return false;
            // A 13 px line box centred vertically on yMid.
            RectangleF r = new RectangleF(x, yMid - 6.5f, w, 13f);
            for (int i = 0; i < v6iMapD42Placed.Count; i++)
                if (v6iMapD42Placed[i].Intersects(r)) return false;
            v6iMapD42Placed.Add(r);
            if (bg != null) RenderTarget.FillRectangle(r, bg);
            RenderTarget.DrawText(text, V53CachedTextFormat("v53Book", 10f, false), r, fg, DrawTextOptions.Clip);
            return true;
        }

        // The level filters: minimum level total, and levels without a qualified order when they are hidden.
        private bool V53BookLevelShown(V224BookLevelSnapshot l)
        {
            return l != null && l.Volume >= V295MinDisplayedLevelVolume && (!V295HideLevelsWithoutQualifiedOrders || l.HasQualifiedDisplayedOrder);
        }

        // A level as a thin strip at its price, without text.
        private void V53BookStrip(V224BookLevelSnapshot r, ChartScale cs, float barX, float barMax, double scaleMax)
        {
            // The same length rule as a full bar, drawn 2 px thick and centred on the price.
            float len = (float)(barMax * Math.Min(1d, r.Volume / Math.Max(1d, scaleMax)));
            RenderTarget.FillRectangle(new RectangleF(barX, cs.GetYByValue(r.Price) - 1f, Math.Max(1f, len), 2f), V53BookSideBrush(r.IsBid, false));
        }

        // Bid / ask in the buy / sell colours of V41RenderLayers; strong rows and large cells more opaque.
        private DxBrush V53BookSideBrush(bool bid, bool strong)
        {
            float a = strong ? 0.85f : 0.45f;
            return bid ? V53BookBrush(strong ? "v53BidS" : "v53Bid", 0.10f, 0.80f, 1.00f, a)
                : V53BookBrush(strong ? "v53AskS" : "v53Ask", 1.00f, 0.35f, 0.10f, a);
        }

        private DxBrush V53BookBrush(string key, float r, float g, float b, float a)
        {
            DxBrush br;
            // The brush is created on first use of its key and reused afterwards, so later colour
            // arguments for the same key have no effect.
            if (!v53DxBrushes.TryGetValue(key, out br) || br == null)
                v53DxBrushes[key] = br = new SolidColorBrush(RenderTarget, new Color4(r, g, b, a));
            return br;
        }

        // A WPF brush of the code (v6iMap*, tier colours) as a device brush; v53BrushIdentityCache names it. A brush that is
        // not solid shows grey.
        private DxBrush V53BookBrush(System.Windows.Media.Brush wpf, float a)
        {
            string key;
            // Each distinct WPF brush object gets its own sequential key. Alpha applies only when
            // the device brush is first created; for example, 0.9 times a colour alpha of 128
            // gives about 0.45.
            if (!v53BrushIdentityCache.TryGetValue(wpf, out key))
                v53BrushIdentityCache[wpf] = key = "v53Wpf" + v53BrushIdentityCache.Count.ToString(CultureInfo.InvariantCulture);
            DxBrush br;
            if (v53DxBrushes.TryGetValue(key, out br) && br != null) return br;
            System.Windows.Media.SolidColorBrush sb = wpf as System.Windows.Media.SolidColorBrush;
            System.Windows.Media.Color c = sb != null ? sb.Color : System.Windows.Media.Colors.Gray;
            return V53BookBrush(key, c.R / 255f, c.G / 255f, c.B / 255f, a * c.A / 255f);
        }
        #endregion
    }
}
