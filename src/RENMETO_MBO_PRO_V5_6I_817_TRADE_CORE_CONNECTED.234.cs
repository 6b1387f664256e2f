#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V238 chart event texts of a closed bar
        // Order-flow event texts of one closed primary bar: each switched-on event type with a side in the bar's
        // feature snapshot (chart lane, min score, near the bar's edge), then one main + one confirmation per side.
        private void V238DrawChartEvents(int barIndex, int barsAgo, BarOfSnapshot snap)
        {
            if (!ShowV238NewEventsOnChart || snap == null || TickSize <= 0 || barsAgo < 0 || V227HeadlessHistoricalResearch()) return;
            V238ResearchFeatureSnapshot f = V238FeatureForSnapshot(snap);
            if (f == null) return;
            UnifiedMarketContext c = unifiedContext;
            bool hasEdge = c != null && c.EdgeTag != "NO_EDGE" && !double.IsNaN(c.EdgePrice);
            List<V238ChartEvent> all = new List<V238ChartEvent>();
            Action<string, bool, double> add = (code, on, price) =>
            {
                int side; double score, raw; string quality; bool proxy;
                if (!on || !V239TryGetEventData(code, f, out side, out score, out raw, out quality, out proxy) || !V239EventEligible(code, f, 2) || score < Math.Max(V238ChartEventMinScore, V56EffectiveCustomerEventScore(code))) return;
                double anchor = price > 0 ? price : (side > 0 ? snap.Low : snap.High);
                bool nearEdge = hasEdge && Math.Abs(anchor - c.EdgePrice) / TickSize <= V238ChartEventNearEdgeTicks;
                if ((V238ChartEventsNearEdgeOnly && !nearEdge) || (code == "AF" && !nearEdge && score < V313MAfMidAirMinScore)) return;
                all.Add(new V238ChartEvent { Side = side, Score = score, Value = raw, Code = code, AnchorPrice = anchor, ValueText = V90Label(code + (side > 0 ? "+" : "-"), score) });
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
            add("DP", ShowV238DeltaPocEvent, f.DeltaPocPrice);
            add("TRAP", ShowV238TrapEvent, double.NaN);
            add("VN", ShowV238LargeVapEvent, f.LargeVapPrice);
            add("PS", ShowV238PullStackEvent, double.NaN);
            add("CVD", ShowV238CvdDivergenceEvent, double.NaN);
            add("VAC", ShowV238LiquidityVacuumEvent, double.NaN);
            if (all.Count == 0) return;

            double offset = Math.Max(6, V86EventMarkerOffsetTicks) * TickSize;
            foreach (bool buy in new[] { true, false })
            {
                List<V238ChartEvent> picks = V313MSelectBalancedEvents(all, buy);
                for (int i = 0; i < picks.Count; i++)
                {
                    V238ChartEvent e = picks[i];
                    double y = buy ? Math.Min(e.AnchorPrice, V1UChartLow(barsAgo, snap)) - offset * (1.0 + i * 0.72)
                                   : Math.Max(e.AnchorPrice, V1UChartHigh(barsAgo, snap)) + offset * (1.0 + i * 0.72);
                    Draw.Text(this, "AK_V239_EVENT_ROW_" + barIndex.ToString(CultureInfo.InvariantCulture) + "_" + e.Code, false, e.ValueText, barsAgo, y, 0,
                        buy ? Brushes.LightGreen : Brushes.LightCoral, smallFont, TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);
                }
            }
        }
        #endregion
    }
}
