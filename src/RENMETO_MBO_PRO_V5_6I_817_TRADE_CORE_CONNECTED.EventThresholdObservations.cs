/*
 * Filters per-bar order-flow event signals against configured minimum thresholds and turns
 * qualifying events into research observations whose trade outcomes are measured on later bars.
 * Each event is named by a short code, and the same twenty-one codes are walked in the same order
 * by every loop. V239EventThreshold and V239ResearchEnabledForEvent map a code to its settings,
 * and V239EventEligible combines them with the values read through V239TryGetEventData for one of
 * three lanes. The detection lane clears failing event sides on a feature snapshot, while the
 * research and chart lanes only record which codes pass. Observations are queued once per code,
 * side and bar, and V239UpdateThresholdObservations must be called as bars advance to fill entry
 * price, excursion and stop/target result, writing each observation when it is finalized.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.NinjaScript;
using BrushTag = System.Windows.Media.Brush;
using SharpDXT = SharpDX;
using SharpDXMT3 = SharpDX.Matrix3x2;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {


        /// <summary>
        /// V2.39 audited threshold resolver. Lane: 0=detection, 1=research/export, 2=chart display.
        /// </summary>
        private double V239EventThreshold(string code, int lane)
        {
            // A null code becomes an empty string and the match ignores case. Any lane other than
            // 0 or 1 takes the chart setting. An unknown code returns double.MaxValue, so a later
            // `raw < threshold` test rejects every finite raw value.
            switch ((code ?? string.Empty).ToUpperInvariant())
            {
                case "A": return lane == 0 ? V239BigTradeDetectionMinVolume : (lane == 1 ? V239BigTradeResearchMinVolume : V239BigTradeChartMinVolume);
                case "AP": return lane == 0 ? V240LegacyBigTradeProxyDetectionMinVolume : (lane == 1 ? V240LegacyBigTradeProxyResearchMinVolume : V240LegacyBigTradeProxyChartMinVolume);
                case "DB": return lane == 0 ? V239DeltaBarDetectionMinAbs : (lane == 1 ? V239DeltaBarResearchMinAbs : V239DeltaBarChartMinAbs);
                case "REJ": return lane == 0 ? V239RejectionDetectionMinScore : (lane == 1 ? V239RejectionResearchMinScore : V239RejectionChartMinScore);
                case "SWP": return lane == 0 ? V239SweepDetectionMinScore : (lane == 1 ? V239SweepResearchMinScore : V239SweepChartMinScore);
                case "ABS": return lane == 0 ? V239AbsorptionDetectionMinScore : (lane == 1 ? V239AbsorptionResearchMinScore : V239AbsorptionChartMinScore);
                case "AF": return lane == 0 ? V239AggressionFailureDetectionMinScore : (lane == 1 ? V239AggressionFailureResearchMinScore : V239AggressionFailureChartMinScore);
                case "PS": return lane == 0 ? V239PullStackDetectionMinScore : (lane == 1 ? V239PullStackResearchMinScore : V239PullStackChartMinScore);
                case "CVD": return lane == 0 ? V239CvdDetectionMinScore : (lane == 1 ? V239CvdResearchMinScore : V239CvdChartMinScore);
                case "VAC": return lane == 0 ? V239VacuumDetectionMinScore : (lane == 1 ? V239VacuumResearchMinScore : V239VacuumChartMinScore);
                case "DL": return lane == 0 ? V239DeltaLadderDetectionMinScore : (lane == 1 ? V239DeltaLadderResearchMinScore : V239DeltaLadderChartMinScore);
                case "DLP": return lane == 0 ? V240LegacyDeltaLadderProxyDetectionMinScore : (lane == 1 ? V240LegacyDeltaLadderProxyResearchMinScore : V240LegacyDeltaLadderProxyChartMinScore);
                case "IMB": return lane == 0 ? V239DiagonalDetectionMinScore : (lane == 1 ? V239DiagonalResearchMinScore : V239DiagonalChartMinScore);
                case "TS": return lane == 0 ? V239TapeSweepDetectionMinScore : (lane == 1 ? V239TapeSweepResearchMinScore : V239TapeSweepChartMinScore);
                case "ICE": return lane == 0 ? V239IcebergDetectionMinScore : (lane == 1 ? V239IcebergResearchMinScore : V239IcebergChartMinScore);
                case "DOM": return lane == 0 ? V239DomDetectionMinScore : (lane == 1 ? V239DomResearchMinScore : V239DomChartMinScore);
                case "UA": return lane == 0 ? V239UnfinishedAuctionDetectionMinScore : (lane == 1 ? V239UnfinishedAuctionResearchMinScore : V239UnfinishedAuctionChartMinScore);
                case "EXH": return lane == 0 ? V239ExhaustionDetectionMinScore : (lane == 1 ? V239ExhaustionResearchMinScore : V239ExhaustionChartMinScore);
                // DP compares its raw value in ticks and A, AP and VN compare volume, while most
                // other codes compare a score, so the unit of `raw` depends on the code.
                case "DP": return lane == 0 ? V239DeltaPocDetectionMinTicks : (lane == 1 ? V239DeltaPocResearchMinTicks : V239DeltaPocChartMinTicks);
                case "TRAP": return lane == 0 ? V239TrapDetectionMinScore : (lane == 1 ? V239TrapResearchMinScore : V239TrapChartMinScore);
                case "VN": return lane == 0 ? V239LargeVapDetectionMinVolume : (lane == 1 ? V239LargeVapResearchMinVolume : V239LargeVapChartMinVolume);
                default: return double.MaxValue;
            }
        }

        /// <summary>
        /// A null or unknown code returns false, so the research lane and the observation builder
        /// reject it.
        /// </summary>
        private bool V239ResearchEnabledForEvent(string code)
        {
            switch ((code ?? string.Empty).ToUpperInvariant())
            {
                case "A": return V239UseBigTradeInResearch;
                case "AP": return V240UseLegacyBigTradeProxyInResearch;
                case "DB": return V239UseDeltaBarInResearch;
                case "REJ": return V239UseRejectionInResearch;
                case "SWP": return V239UseSweepInResearch;
                case "ABS": return V239UseAbsorptionInResearch;
                case "AF": return V239UseAggressionFailureInResearch;
                case "PS": return V239UsePullStackInResearch;
                case "CVD": return V239UseCvdInResearch;
                case "VAC": return V239UseVacuumInResearch;
                case "DL": return V239UseDeltaLadderInResearch;
                case "DLP": return V240UseLegacyDeltaLadderProxyInResearch;
                case "IMB": return V239UseDiagonalInResearch;
                case "TS": return V239UseTapeSweepInResearch;
                case "ICE": return V239UseIcebergInResearch;
                case "DOM": return V239UseDomInResearch;
                case "UA": return V239UseUnfinishedAuctionInResearch;
                case "EXH": return V239UseExhaustionInResearch;
                case "DP": return V239UseDeltaPocInResearch;
                case "TRAP": return V239UseTrapInResearch;
                case "VN": return V239UseLargeVapInResearch;
                default: return false;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: the event data must exist, the research lane also needs its
        /// per-code toggle, and raw must reach the lane's threshold. The detection lane (0) stops
        /// there. Lanes 1 and 2 add proxy, quality and tape-timing checks. Example: lane 2, code
        /// SWP flagged as proxy, with V239ShowProxyEventsOnChart off, returns false.
        /// </summary>
        private bool V239EventEligible(string code, V238ResearchFeatureSnapshot f, int lane)
        {
            int side;
            double score, raw;
            string quality;
            bool proxy;
            if (!V239TryGetEventData(code, f, out side, out score, out raw, out quality, out proxy)) return false;
            if (lane == 1 && !V239ResearchEnabledForEvent(code)) return false;
            if (raw < V239EventThreshold(code, lane)) return false;
            if (lane >= 1)
            {
                // AP and DLP are proxy codes themselves, so their proxy flag never excludes them.
                bool proxyCode = (code == "AP" || code == "DLP");
                if (proxy && !proxyCode && (lane == 1 ? !V239AllowProxyEventsInResearch : !V239ShowProxyEventsOnChart)) return false;
                // Only non-proxy events need a quality of at least 2 as judged by
                // V238QualityAtLeast. Proxy events skip this test.
                if (!proxy && !V238QualityAtLeast(quality, 2)) return false;
                // TS and VAC are rejected outside the Realtime state unless
                // V239AllowHistoricalTapeTiming is set.
                if ((code == "TS" || code == "VAC") && State != State.Realtime && !V239AllowHistoricalTapeTiming) return false;
            }
            return true;
        }

        /// <summary>
        /// Writes into the snapshot: each code failing the detection lane has its side field set to
        /// 0, and passing codes are left unchanged. A null snapshot is ignored.
        /// </summary>
        private void V239ApplyDetectionGates(V238ResearchFeatureSnapshot f)
        {
            if (f == null) return;
            // The code list and the switch below must stay in step. A code missing from either is
            // never cleared.
            foreach (string code in new[] { "A", "AP", "DB", "REJ", "SWP", "ABS", "AF", "PS", "CVD", "VAC", "DL", "DLP", "IMB", "TS", "ICE", "DOM", "UA", "EXH", "DP", "TRAP", "VN" })
            {
                if (V239EventEligible(code, f, 0)) continue;
                switch (code)
                {
                    case "A": f.BigTradeSide = 0; break;
                    case "AP": f.LegacyBigTradeProxySide = 0; break;
                    case "DB": f.DeltaBarSide = 0; break;
                    case "REJ": f.RejectionSide = 0; break;
                    case "SWP": f.SweepSide = 0; break;
                    case "ABS": f.AbsorptionSide = 0; break;
                    case "AF": f.AggressionFailureSide = 0; break;
                    case "PS": f.PullStackSide = 0; break;
                    case "CVD": f.CvdDivergenceSide = 0; break;
                    case "VAC": f.LiquidityVacuumSide = 0; break;
                    case "DL": f.DeltaLadderSide = 0; break;
                    case "DLP": f.LegacyDeltaLadderProxySide = 0; break;
                    case "IMB": f.DiagonalSide = 0; break;
                    case "TS": f.TapeSweepSide = 0; break;
                    case "ICE": f.IcebergSide = 0; break;
                    case "DOM": f.DomFlowSide = 0; break;
                    case "UA": f.UnfinishedAuctionSide = 0; break;
                    case "EXH": f.ExhaustionSide = 0; break;
                    case "DP": f.DeltaPocSide = 0; break;
                    case "TRAP": f.TrapSide = 0; break;
                    case "VN": f.LargeVapSide = 0; break;
                }
            }
        }

        /// <summary>
        /// Stores counts and a "+"-joined list of passing codes for the research and chart lanes,
        /// in the array's order. Example: if only A and REJ pass research, ResearchEligibleEvents
        /// is "A+REJ" and the count is 2. With no passes the list is "NONE" and the count is 0.
        /// </summary>
        private void V239ResolveEligibilityStacks(V238ResearchFeatureSnapshot f)
        {
            if (f == null) return;
            List<string> research = new List<string>();
            List<string> chart = new List<string>();
            foreach (string code in new[] { "A", "AP", "DB", "REJ", "SWP", "ABS", "AF", "PS", "CVD", "VAC", "DL", "DLP", "IMB", "TS", "ICE", "DOM", "UA", "EXH", "DP", "TRAP", "VN" })
            {
                if (V239EventEligible(code, f, 1)) research.Add(code);
                if (V239EventEligible(code, f, 2)) chart.Add(code);
            }
            f.ResearchEligibleEventCount = research.Count;
            f.ChartEligibleEventCount = chart.Count;
            f.ResearchEligibleEvents = research.Count == 0 ? "NONE" : string.Join("+", research);
            f.ChartEligibleEvents = chart.Count == 0 ? "NONE" : string.Join("+", chart);
        }

        /// <summary>
        /// Returns a fresh array of candidate thresholds for the given code. A and AP share one
        /// grid, and any code not listed takes the default grid. The array is not sorted here, so
        /// its order sets the order of the passed list.
        /// </summary>
        private double[] V239ThresholdGrid(string code)
        {
            switch ((code ?? string.Empty).ToUpperInvariant())
            {
                case "A":
                case "AP": return new double[] { 30, V354LowImpact, 50, V354ChallengeMinForce, 80, 100, 120, 150, AKOFFootprintVol200 };
                case "DB": return new double[] { 30, V354LowImpact, 50, V354ChallengeMinForce, 75, 100, 125, 150, AKOFFootprintVol200 };
                case "DP": return new double[] { 1, 2, 3, 4, 5, 6, 8, 10, 12 };
                case "VN": return new double[] { 30, V354LowImpact, 50, V354ChallengeMinForce, 80, 100, 150, AKOFFootprintVol200, 300 };
                default: return new double[] { V354LowImpact, 50, V354ChallengeMinForce, 65, V354StrongDefense, 75, 80, 85, AKR_V2_STALE_S };
            }
        }

        /// <summary>
        /// Joins every grid value that raw meets or exceeds, using ";" and invariant culture, so
        /// 2.5 prints as "2.5" in any locale. Example: code DP with raw 5 gives "1;2;3;4;5". A raw
        /// below every grid value gives an empty string.
        /// </summary>
        private string V239ThresholdsPassed(string code, double raw)
        {
            return string.Join(";", V239ThresholdGrid(code).Where(v => raw >= v).Select(v => v.ToString("0.##", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Order matters: VWAP bands are tested before plain VWAP, so "D_VWAP_U2" maps to VWAP_U2
        /// and not VWAP. A null tag is treated as NO_EDGE. EQH and EQL must be prefixes, while the
        /// other markers may appear anywhere in the tag.
        /// </summary>
        private string V239NormalizeEdgeFamily(string edgeTag)
        {
            string u = (edgeTag ?? "NO_EDGE").ToUpperInvariant();
            if (u == "NO_EDGE" || u.Length == 0) return "NO_EDGE";
            if (u.Contains("VWAP_U2")) return "VWAP_U2";
            if (u.Contains("VWAP_L2")) return "VWAP_L2";
            if (u.Contains("VWAP_U1")) return "VWAP_U1";
            if (u.Contains("VWAP_L1")) return "VWAP_L1";
            if (u.Contains("VWAP")) return "VWAP";
            if (u.Contains("VAH")) return "VAH";
            if (u.Contains("VAL")) return "VAL";
            if (u.Contains("POC")) return "POC";
            if (u.Contains("HVN")) return "HVN";
            if (u.Contains("LVN")) return "LVN";
            if (u.StartsWith("EQH")) return "EQUAL_HIGH";
            if (u.StartsWith("EQL")) return "EQUAL_LOW";
            if (u.Contains("SDH")) return "SESSION_HIGH";
            if (u.Contains("SDL")) return "SESSION_LOW";
            if (u.Contains("ORH")) return "OPENING_RANGE_HIGH";
            if (u.Contains("ORL")) return "OPENING_RANGE_LOW";
            return "OTHER_EDGE";
        }

        private string V239ResolveEdgeTimeframe(string edgeTag)
        {
            string u = (edgeTag ?? string.Empty).ToUpperInvariant();
            if (u.StartsWith("M_") || u.Contains("MONTH")) return "MONTH";
            if (u.StartsWith("W_") || u.Contains("WEEK")) return "WEEK";
            if (u.StartsWith("D_") || u.Contains("DAY") || u.StartsWith("SD")) return "DAY";
            if (u.StartsWith("N_M_")) return "MONTH";
            if (u.StartsWith("N_W_")) return "WEEK";
            if (u.StartsWith("N_D_")) return "DAY";
            return "INTRADAY_OR_OTHER";
        }

        /// <summary>
        /// NaN, infinite or very large values give DIST_NA. The sign is ignored, so -4 ticks gives
        /// D3_5. Bands are inclusive at the top, so 2.5 falls in D3_5. The fourth band ends at
        /// V410BtMinLots, and anything above that gives D21_PLUS.
        /// </summary>
        private string V239ResolveDistanceBucket(double ticks)
        {
            if (double.IsNaN(ticks) || double.IsInfinity(ticks) || ticks >= double.MaxValue / 2) return "DIST_NA";
            double a = Math.Abs(ticks);
            if (a <= 2) return "D0_2";
            if (a <= 5) return "D3_5";
            if (a <= 10) return "D6_10";
            if (a <= V410BtMinLots) return "D11_20";
            return "D21_PLUS";
        }

        /// <summary>
        /// A non-empty V89StateTag wins. Otherwise the first-touch flag picks the label, and a
        /// missing context gives STATE_NA.
        /// </summary>
        private string V239ResolveEdgeState()
        {
            if (unifiedContext == null) return "STATE_NA";
            if (!string.IsNullOrEmpty(unifiedContext.V89StateTag)) return unifiedContext.V89StateTag;
            return unifiedContext.V88FirstTouch ? "FIRST_TOUCH" : "RETEST_OR_ACTIVE";
        }

        private void V239CreateThresholdObservations(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            if (!EnableResearchMode || !V239ThresholdDiscoveryEnabled || snap == null || f == null) return;
            // Bars outside the research window are counted and skipped before any event is
            // examined.
            if (!V250InsideResearchWindow(snap.Time)) { v251ThresholdBarsSuppressedOutsideWindow++; return; }
            foreach (string code in new[] { "A", "AP", "DB", "REJ", "SWP", "ABS", "AF", "PS", "CVD", "VAC", "DL", "DLP", "IMB", "TS", "ICE", "DOM", "UA", "EXH", "DP", "TRAP", "VN" })
            {
                int side;
                double score, raw;
                string quality;
                bool proxy;
                if (!V239TryGetEventData(code, f, out side, out score, out raw, out quality, out proxy)) continue;
                if (!V239ResearchEnabledForEvent(code)) continue;
                // Uses the detection-lane threshold and not the research one, and unlike lane 1 of
                // V239EventEligible it applies no quality check.
                if (raw < V239EventThreshold(code, 0)) continue;
                if ((code == "TS" || code == "VAC") && State != State.Realtime && !V239AllowHistoricalTapeTiming) continue;
                if (proxy && code != "AP" && code != "DLP" && !V239AllowProxyEventsInResearch) continue;
                string key = code + "|" + side;
                int last;
                // The cooldown is tracked per code and side, and a negative setting counts as 0.
                // Example: cooldown 3 with the last observation on bar 100 skips bars 101 and 102
                // and accepts bar 103, since 103 - 100 = 3 is not below 3. The last bar is updated
                // only when an observation is accepted.
                if (v239LastThresholdObservationBar.TryGetValue(key, out last) && snap.BarIndex - last < Math.Max(0, V239ThresholdObservationCooldownBars)) continue;
                v239LastThresholdObservationBar[key] = snap.BarIndex;
                string id = code + "|" + side + "|" + snap.BarIndex;
                // Add returns false for an id already seen. With a cooldown of 0 the same bar
                // passes the cooldown test, so this set keeps a code, side and bar from being
                // queued twice.
                if (!v239ThresholdObservationKeys.Add(id)) continue;
                // Context is copied from unifiedContext at this moment. A null context gives
                // NO_EDGE labels, a NaN distance and zero sides. Entry is planned for the bar
                // after the signal.
                v239PendingThresholdObservations.Add(new V239ThresholdObservation
                {
                    Key = id,
                    SourceBar = snap.BarIndex,
                    SourceTime = snap.Time,
                    Side = side,
                    EventCode = code,
                    RawValue = raw,
                    Score = score,
                    Quality = quality,
                    IsProxy = proxy,
                    EdgeTag = unifiedContext != null ? (unifiedContext.EdgeTag ?? "NO_EDGE") : "NO_EDGE",
                    EdgeFamily = V239NormalizeEdgeFamily(unifiedContext != null ? unifiedContext.EdgeTag : "NO_EDGE"),
                    EdgeTimeframe = V239ResolveEdgeTimeframe(unifiedContext != null ? unifiedContext.EdgeTag : "NO_EDGE"),
                    EdgeLevel = V239NormalizeEdgeFamily(unifiedContext != null ? unifiedContext.EdgeTag : "NO_EDGE"),
                    EdgeState = V239ResolveEdgeState(),
                    EdgeDistanceTicks = unifiedContext == null ? double.NaN : unifiedContext.EdgeDistanceTicks,
                    DistanceBucket = V239ResolveDistanceBucket(unifiedContext == null ? double.NaN : unifiedContext.EdgeDistanceTicks),
                    LocationClass = unifiedContext != null ? (unifiedContext.V132LocationClass ?? "NO_EDGE") : "NO_EDGE",
                    FirstTouch = unifiedContext != null && unifiedContext.V88FirstTouch,
                    TimePhase = AKV214TimePhase(snap.Time),
                    HtfSide = unifiedContext == null ? 0 : unifiedContext.V221Htf15Side,
                    MomentumSide = unifiedContext == null ? 0 : unifiedContext.V221MomentumSide,
                    FlowSide = unifiedContext == null ? 0 : unifiedContext.V132FlowSide,
                    EntryBar = snap.BarIndex + 1
                });
            }
        }

        /// <summary>
        /// Simulates a fixed stop 30 ticks against the side and a target V354ChallengeMinForce
        /// ticks in its favour. The first bar touching either level decides. When both are touched
        /// in one bar the stop is counted first, because the bar's internal order is unknown.
        /// Example: a long at 100.00 with tick 0.25 has its stop at 92.50. The method returns NA
        /// for side 0, a non-positive tick size or a NaN entry, and OPEN with outcomeBar -1 if no
        /// level is hit. Missing snapshots are skipped.
        /// </summary>
        private string V239ResolveP30T60(int side, double entry, int firstBar, int lastBar, out int outcomeBar)
        {
            outcomeBar = -1;
            if (side == 0 || TickSize <= 0 || double.IsNaN(entry)) return "NA";
            double sl = entry - side * 30.0 * TickSize;
            double tp = entry + side * V354ChallengeMinForce * TickSize;
            for (int i = firstBar; i <= lastBar; i++)
            {
                BarOfSnapshot s = V301GetSnapshot(i);
                if (s == null) continue;
                bool hitSl = side > 0 ? s.Low <= sl : s.High >= sl;
                bool hitTp = side > 0 ? s.High >= tp : s.Low <= tp;
                if (hitSl && hitTp) { outcomeBar = i; return "SL_SAME_BAR_FIRST"; }
                if (hitSl) { outcomeBar = i; return "SL"; }
                if (hitTp) { outcomeBar = i; return "TP"; }
            }
            return "OPEN";
        }

        private void V239UpdateThresholdObservations(int currentBar, bool finalizeAll)
        {
            if (!EnableResearchMode || !V239ThresholdDiscoveryEnabled) return;
            // Loops over a copied list of unfinalized observations, so finalizing or writing one
            // does not disturb the iteration. Finalized observations are never revisited, so each
            // is written at most once.
            foreach (V239ThresholdObservation o in v239PendingThresholdObservations.Where(x => x != null && !x.Finalized).ToList())
            {
                // Observations from outside the research window are closed and counted without
                // being written.
                if (!V250InsideResearchWindow(o.SourceTime)) { o.Finalized = true; v251ThresholdObservationsSuppressedOutsideWindow++; continue; }
                BarOfSnapshot entry = V301GetSnapshot(o.EntryBar);
                // Until the entry bar's snapshot exists the observation waits. Under finalizeAll
                // it is written as censored.
                if (entry == null)
                {
                    if (finalizeAll) { o.Censored = true; o.Finalized = true; V239WriteThresholdObservation(o); }
                    continue;
                }
                o.EntryPrice = entry.Open;
                // Example: entry bar 50 with current bar 54 gives 5 bars available. A
                // V239ThresholdOutcomeBars setting below 10 is raised to 10, so excursion covers
                // bars 50 to 54.
                int barsAvailable = Math.Max(0, currentBar - o.EntryBar + 1);
                int maxOutcomeBars = Math.Max(10, V239ThresholdOutcomeBars);
                int effective = Math.Min(barsAvailable, maxOutcomeBars);
                o.AvailableBars = effective;
                double mfe = 0, mae = 0;
                for (int i = o.EntryBar; i < o.EntryBar + effective; i++)
                {
                    BarOfSnapshot s = V301GetSnapshot(i);
                    if (s == null) continue;
                    // Excursions are measured in ticks from the entry bar's open. Both start at 0,
                    // so neither can be negative.
                    double favorable = o.Side > 0 ? (s.High - o.EntryPrice) / TickSize : (o.EntryPrice - s.Low) / TickSize;
                    double adverse = o.Side > 0 ? (o.EntryPrice - s.Low) / TickSize : (s.High - o.EntryPrice) / TickSize;
                    mfe = Math.Max(mfe, favorable);
                    mae = Math.Max(mae, adverse);
                }
                o.MfeTicks = mfe;
                o.MaeTicks = mae;
                int outBar;
                // The stop/target scan uses the same capped window, ending at the current bar.
                int lastNeeded = Math.Min(currentBar, o.EntryBar + maxOutcomeBars - 1);
                o.P30T60 = V239ResolveP30T60(o.Side, o.EntryPrice, o.EntryBar, lastNeeded, out outBar);
                o.OutcomeBar = outBar;
                // A full window with no hit becomes NO_HIT_ followed by the window length, with
                // the outcome bar at the window's last bar.
                if (barsAvailable >= maxOutcomeBars && o.P30T60 == "OPEN") { o.P30T60 = "NO_HIT_" + maxOutcomeBars; o.OutcomeBar = o.EntryBar + maxOutcomeBars - 1; }
                // Finalizes when the window is complete, a TP or SL result exists, or finalizeAll
                // forces it. Censored is set only when finalization is forced early while the
                // result is still OPEN.
                if (barsAvailable >= maxOutcomeBars || o.P30T60 == "TP" || o.P30T60.StartsWith("SL", StringComparison.Ordinal) || finalizeAll)
                {
                    o.Censored = finalizeAll && barsAvailable < maxOutcomeBars && o.P30T60 == "OPEN";
                    o.Finalized = true;
                    V239WriteThresholdObservation(o);
                }
            }
            // Finalized and null entries are pruned only after the list passes 5000 items, and
            // pending ones are kept.
            if (v239PendingThresholdObservations.Count > 5000) v239PendingThresholdObservations.RemoveAll(x => x == null || x.Finalized);
        }

    }
}
