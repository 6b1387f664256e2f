/*
 * Turns a closed bar's feature snapshot into stacked chart labels and flashes. Every candidate
 * goes through one shared filter lambda and is then ranked per side. Drawn labels record their bar
 * in v238LastRenderedEventBar, which is the state the cooldown of later bars reads.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V238 chart event texts of a closed bar
        // Order-flow event texts of one closed primary bar: each switched-on event type with a side in the bar's
        // feature snapshot (chart lane, min score, near the bar's edge), then one main + one confirmation per side
        // (balance preset) or the top V238MaxEventsPerBar by score, with a flash at the main text.
        private void V238DrawChartEvents(int barIndex, int barsAgo, BarOfSnapshot snap)
        {
            // TickSize <= 0 is refused because the tick distances below divide by it. Headless
            // historical research draws nothing.
            if (!ShowV238NewEventsOnChart || snap == null || TickSize <= 0 || barsAgo < 0 || V227HeadlessHistoricalResearch()) return;
            V238ResearchFeatureSnapshot f = V238FeatureForSnapshot(snap);
            if (f == null) return;
            UnifiedMarketContext c = unifiedContext;
            // An edge counts only with a tag other than NO_EDGE and a real price.
            bool hasEdge = c != null && c.EdgeTag != "NO_EDGE" && !double.IsNaN(c.EdgePrice);
            List<V238ChartEvent> all = new List<V238ChartEvent>();
            Action<string, bool, double> add = (code, on, price) =>
            {
                int side; double score, raw; string quality; bool proxy;
                if (!on || !V239TryGetEventData(code, f, out side, out score, out raw, out quality, out proxy) || !V239EventEligible(code, f, 2) || score < Math.Max(V238ChartEventMinScore, V56EffectiveCustomerEventScore(code))) return;
                // A missing or NaN event price fails price > 0, so the label anchors to the bar's
                // low for a buy and its high for a sell.
                double anchor = price > 0 ? price : (side > 0 ? snap.Low : snap.High);
                double edgeTicks = hasEdge ? Math.Abs(anchor - c.EdgePrice) / TickSize : double.NaN;
                // With no edge, edgeTicks is NaN and the comparison is false, so edge-only mode
                // drops the event. Example: anchor 100.25, edge 100.00 and tick 0.25 give 1 tick.
                bool nearEdge = edgeTicks <= V238ChartEventNearEdgeTicks;
                string bucket = AKV214DistanceBucket(edgeTicks); // no edge counts as mid-air
                if ((V238ChartEventsNearEdgeOnly && !nearEdge) || (code == "AF" && (bucket == "MID_AIR" || bucket == "NO_EDGE") && score < V313MAfMidAirMinScore)) return;
                int last;
                // The cooldown runs per code and side. With 3 bars and a last draw at bar 10, bars
                // 11 and 12 are skipped and 13 passes. A bar at or before the last one is not
                // blocked, so redrawing the same bar goes through.
                if (v238LastRenderedEventBar.TryGetValue(code + "|" + side, out last) && barIndex > last && barIndex - last < V238ChartEventCooldownBars) return;
                all.Add(new V238ChartEvent { Side = side, Score = score, Code = code, AnchorPrice = anchor, ValueText = V90Label(code + (side > 0 ? "+" : "-"), score) });
            };
            add("REJ", ShowV239RejectionEvent, f.RejectionPrice);
            add("SWP", ShowV239SweepEvent, f.SweepPrice);
            add("ABS", ShowV238AbsorptionEvent, f.AbsorptionPrice);
            add("AF", ShowV238AggressionFailureEvent, double.NaN);
            add("DL", ShowV238DeltaLadderEvent, f.DeltaLadderStartPrice);
            add("IMB", ShowV238DiagonalEvent, f.DiagonalStartPrice);
            add("TS", ShowV238TapeSweepEvent, f.TapeSweepStartPrice);
            add("ICE", ShowV238IcebergEvent, f.IcebergPrice);
            add("DOM", ShowV238DomFlowEvent, double.NaN);
            add("UA", ShowV238UnfinishedAuctionEvent, f.UnfinishedAuctionPrice);
            add("EXH", ShowV238ExhaustionEvent, f.ExhaustionPrice);
            add("DP", ShowV238DeltaPocEvent && V313OShowDpOnChart && V313DIsDpDisplayLocationOk(), f.DeltaPocPrice);
            add("TRAP", ShowV238TrapEvent, double.NaN);
            add("VN", ShowV238LargeVapEvent, f.LargeVapPrice);
            add("PS", ShowV238PullStackEvent, double.NaN);
            add("CVD", ShowV238CvdDivergenceEvent, double.NaN);
            add("VAC", ShowV238LiquidityVacuumEvent, double.NaN);
            if (all.Count == 0) return;

            double offset = V238ChartEventOffsetTicks * TickSize, row = V239EventTextRowTicks * TickSize;
            // Tags carry the bar index, so redrawing a bar reuses its tags and replaces the
            // earlier objects.
            string prefix = V400PfxEvents[0] + barIndex.ToString(CultureInfo.InvariantCulture) + "_";
            foreach (bool buy in new[] { true, false })
            {
                // The balance preset picks through V313MSelectBalancedEvents. Otherwise the side's
                // top V238MaxEventsPerBar by score are taken.
                List<V238ChartEvent> picks = V313MUseEventBalancePreset ? V313MSelectBalancedEvents(all, buy)
                    : all.Where(x => x.Side > 0 == buy).OrderByDescending(x => x.Score).Take(V238MaxEventsPerBar).ToList();
                Brush brush = buy ? Brushes.LightGreen : Brushes.LightCoral;
                for (int i = 0; i < picks.Count; i++)
                {
                    V238ChartEvent e = picks[i];
                    // Buy labels stack downward from below the lower of anchor and bar low, and
                    // sell labels stack upward above the higher. Each further pick moves one row.
                    // Example: buy with low 99.75, anchor 100, offset 0.5 and row 0.25 puts i = 0
                    // at 99.25 and i = 1 at 99.0.
                    double y = buy ? Math.Min(e.AnchorPrice, V1UChartLow(barsAgo, snap)) - offset - i * row
                                   : Math.Max(e.AnchorPrice, V1UChartHigh(barsAgo, snap)) + offset + i * row;
                    Draw.Text(this, prefix + e.Code, false, e.ValueText, barsAgo, y, 0, brush, smallFont, TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);
                    // The flash goes with the main text; no flash where V41VisibilityPass hides that text (Event Min Quality).
                    if (i == 0 && V400FirstInt(e.ValueText) >= V400EventMinQuality) V305DrawEventFlash(prefix + (buy ? "B" : "S"), barsAgo, buy ? y + V305EventTextGapTicks * TickSize : y - V305EventTextGapTicks * TickSize, buy, brush);
                    // Every drawn label, not only the main one, restarts the cooldown for its code
                    // and side.
                    v238LastRenderedEventBar[e.Code + "|" + e.Side] = barIndex;
                }
            }
        }
        #endregion
    }
}
