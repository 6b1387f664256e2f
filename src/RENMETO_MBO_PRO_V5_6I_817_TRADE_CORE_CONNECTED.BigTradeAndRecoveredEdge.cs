/*
 * Picks and draws at most one "smart" big-trade event per bar, draws context-driven big-trade
 * boxes, and recovers the nearest auction edge for a bar so it can be written into unifiedContext.
 * V368SelectSmartBigTrade ranks classified candidates, rejects repeats of the same episode against
 * decisions already stored for earlier bars, and stores the winner in v368SmartDecisionByBar under
 * v368SmartDecisionLock. Earlier bars must therefore be decided before later ones for duplicate
 * suppression to see them. The edge-recovery chain compares prior day/week/month ranges, the
 * current-session range, equal-high/low pools and poor extremes, and keeps the level nearest the
 * close. The remaining helpers map codes, scores and pipe-delimited payloads to short labels and
 * token checks.
 */
#region Using declarations

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Cbi;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {

        // ===================== V358 SMART BIG TRADE CHART EVENT =====================
        // Chart policy: only one big-trade event is rendered per bar after V368 replaces
        // timestamp ownership with confirmed price-location state.

        private bool V368SuppressEpisodeDuplicate(V358BigTradeVisual candidate, int bar)
        {
            // A null candidate counts as a duplicate, so the caller drops it.
            if (candidate == null) return true;
            // Sets how many earlier bars to check. EDGE checks 3, LARGE checks 2 and every other
            // code checks 1. For example, an EDGE at bar 100 scans bars 97, 98 and 99.
            int window = string.Equals(candidate.SmartCode, "BT-EDGE", StringComparison.Ordinal) ? 3 :
                         string.Equals(candidate.SmartCode, "BT-LARGE", StringComparison.Ordinal) ? 2 : 1;
            lock (v368SmartDecisionLock)
            {
                // The lower bound is clamped at 0, so bar 1 with window 3 scans only bar 0. The
                // candidate's own bar is never checked.
                for (int back = Math.Max(0, bar - window); back < bar; back++)
                {
                    V358BigTradeVisual prev;
                    if (!v368SmartDecisionByBar.TryGetValue(back, out prev) || prev == null)
                        continue;
                    if (prev.Side != candidate.Side)
                        continue;
                    if (!string.Equals(prev.SmartCode, candidate.SmartCode, StringComparison.Ordinal))
                        continue;
                    // EDGE events also need a matching edge tag to count as the same episode. Null
                    // tags on both sides compare equal as NO_EDGE.
                    if (string.Equals(candidate.SmartCode, "BT-EDGE", StringComparison.Ordinal) &&
                        !string.Equals(prev.EdgeTag ?? "NO_EDGE", candidate.EdgeTag ?? "NO_EDGE", StringComparison.Ordinal))
                        continue;
                    // Repeated same episode is allowed only when it is clearly stronger.
                    bool stronger = candidate.Confidence >= prev.Confidence + 8.0 ||
                                    candidate.Volume >= prev.Volume * V250RobustVe15;
                    // A match that is not beaten suppresses the candidate, even if other matches
                    // in the window were beaten. For example, if the earlier confidence is 70, a
                    // candidate at 77 is suppressed unless its volume clears the multiplier, while
                    // 78 passes.
                    if (!stronger) return true;
                }
            }
            // Reached when no earlier bar in the window holds the same side and code (and, for
            // EDGE, tag), or when the candidate beat every such bar.
            return false;
        }

        private V358BigTradeVisual V368SelectSmartBigTrade(BarOfSnapshot snap)
        {
            if (snap == null) return null;
            // In realtime the current and previous bars are re-evaluated on every call because
            // their data can still change. Any other bar reuses its stored decision if one exists.
            bool current = State == State.Realtime && snap.BarIndex >= CurrentBar - 1;

            if (!current)
            {
                lock (v368SmartDecisionLock)
                {
                    V358BigTradeVisual cached;
                    if (v368SmartDecisionByBar.TryGetValue(snap.BarIndex, out cached) && cached != null)
                        return cached.CloneVisual();
                }
            }

            List<V358BigTradeVisual> candidates = new List<V358BigTradeVisual>();
            // Fills the list with this bar's parent candidates for classification below.
            V368CollectParentCandidates(snap.BarIndex, candidates);
            V358BigTradeVisual best = null;
            for (int i = 0; i < candidates.Count; i++)
            {
                // The classifier returns null to reject a candidate.
                V358BigTradeVisual cand = V368ClassifyBridgedParent(candidates[i], snap);
                if (cand == null) continue;
                // Ranking order: higher SmartPriority wins, then higher confidence. When
                // confidences are within 0.0001 of each other, the larger volume wins. A FAIL and
                // a DRIVE are compared by priority alone, whatever their confidence.
                if (best == null ||
                    V368SmartPriority(cand.SmartCode) > V368SmartPriority(best.SmartCode) ||
                    (V368SmartPriority(cand.SmartCode) == V368SmartPriority(best.SmartCode) && cand.Confidence > best.Confidence) ||
                    (V368SmartPriority(cand.SmartCode) == V368SmartPriority(best.SmartCode) && Math.Abs(cand.Confidence - best.Confidence) < 0.0001 && cand.Volume > best.Volume))
                {
                    best = cand;
                }
            }

            // Duplicate suppression reads the decisions stored for earlier bars, so the result
            // depends on those bars having been processed first.
            if (best == null || V368SuppressEpisodeDuplicate(best, snap.BarIndex))
            {
                // If a confirmed event disappears/downgrades on current-bar refresh, remove its markers.
                if (current) V368ClearSmartDecisionForBar(snap.BarIndex);
                return null;
            }

            lock (v368SmartDecisionLock)
            {
                // Stores the winner so suppression checks for the following bars can see this
                // episode.
                v368SmartDecisionByBar[snap.BarIndex] = best.CloneVisual();
                const int V368_MAX_DECISIONS = 1200;
                // The map is trimmed only after it grows past 1200 entries.
                if (v368SmartDecisionByBar.Count > V368_MAX_DECISIONS)
                {
                    // Keeps the last 800 bars. For example, at bar 5000 every key below 4200 is
                    // removed.
                    int minKeep = snap.BarIndex - 800;
                    // Keys are collected first because a Dictionary cannot be modified while it is
                    // being enumerated.
                    List<int> removeKeys = null;
                    foreach (KeyValuePair<int, V358BigTradeVisual> kv in v368SmartDecisionByBar)
                    {
                        if (kv.Key < minKeep)
                        {
                            if (removeKeys == null) removeKeys = new List<int>();
                            removeKeys.Add(kv.Key);
                        }
                    }
                    if (removeKeys != null)
                        for (int i = 0; i < removeKeys.Count; i++)
                            v368SmartDecisionByBar.Remove(removeKeys[i]);
                }
            }
            return best;
        }

        private void V368ClearSmartDecisionForBar(int bar)
        {
            lock (v368SmartDecisionLock)
            {
                // Dropping the stored decision also removes it from later duplicate checks for the
                // following bars.
                v368SmartDecisionByBar.Remove(bar);
            }
            // Draw tags are built from the bar index. Exceptions from RemoveDrawObject are
            // swallowed, so removing markers that were never drawn does not interrupt the caller.
            string baseTag = "AK_V368_BT_SMART_" + bar.ToString();
            try { RemoveDrawObject(baseTag + "_DOT"); } catch { }
            try { RemoveDrawObject(baseTag + "_TXT"); } catch { }
        }

        private string V368ShortCode(string code)
        {
            // Maps the known smart codes to chart labels. Any other code, including null, becomes
            // "BT".
            if (string.Equals(code, "BT-FAIL", StringComparison.Ordinal)) return "FAIL";
            if (string.Equals(code, "BT-FLIP", StringComparison.Ordinal)) return "FLIP";
            if (string.Equals(code, "BT-DRIVE", StringComparison.Ordinal)) return "DRIVE";
            if (string.Equals(code, "BT-EDGE", StringComparison.Ordinal)) return "EDGE";
            if (string.Equals(code, "BT-LARGE", StringComparison.Ordinal)) return "LARGE";
            return "BT";
        }

        private void V358RenderSmartBigTradeForBar(BarOfSnapshot snap)
        {
            // A positive TickSize is required because every price offset below is a multiple of
            // it.
            if (!V358SmartBigTradeEnabled() || snap == null || TickSize <= 0) return;
            V358BigTradeVisual v = V368SelectSmartBigTrade(snap);
            if (v == null) return;
            int barsAgo = V237PrimaryBarsAgo(snap.BarIndex);
            // A negative barsAgo means the bar cannot be addressed on the primary series, so
            // nothing is drawn.
            if (barsAgo < 0) return;

            // Buys are drawn below the bar in blue and sells above it in red.
            Brush brush = v.Side > 0 ? Brushes.DeepSkyBlue : Brushes.OrangeRed;
            double markerPrice = v.Side > 0 ? snap.Low - (2.2 * TickSize) : snap.High + (2.2 * TickSize);
            // The text sits at least 9 ticks from the bar extreme, or V238ChartEventOffsetTicks
            // plus 4 when that is larger. For example, an offset of 10 puts a buy label 14 ticks
            // below the low.
            double textPrice = v.Side > 0 ? snap.Low - (Math.Max(9.0, (double)V238ChartEventOffsetTicks + 4.0) * TickSize) : snap.High + (Math.Max(9.0, (double)V238ChartEventOffsetTicks + 4.0) * TickSize);

            if (CustomerSmartBigTradeShowCandleMarker)
            {
                Draw.Text(this, v.Tag + "_DOT", false, "●", barsAgo, markerPrice, 0, brush, new SimpleFont("Arial", 12), TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);
            }

            // Detail is clamped to 0..2. At 0 only the optional dot is drawn. At 1 the label shows
            // code and volume. At 2 it adds Q confidence and E edge distance, for example "EDGE
            // 250 Q82 E3.5".
            int detail = Math.Max(0, Math.Min(2, CustomerEventDetailMode));
            if (detail <= 0) return;
            string txt = V368ShortCode(v.SmartCode) + " " + ((int)Math.Round(v.Volume)).ToString(CultureInfo.InvariantCulture);
            if (detail >= 2)
            {
                txt += " Q" + ((int)Math.Round(v.Confidence)).ToString(CultureInfo.InvariantCulture);
                // The edge distance is shown only when it is a number below 99. ToString("0.0")
                // uses the current culture, unlike the invariant integers above.
                if (!double.IsNaN(v.EdgeDistanceTicks) && v.EdgeDistanceTicks < 99.0) txt += " E" + v.EdgeDistanceTicks.ToString("0.0");
            }
            Draw.Text(this, v.Tag + "_TXT", false, txt, barsAgo, textPrice, 0, brush, smallFont, TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);
        }

        private void V1RDrawBigTradeEventsDirect(BarOfSnapshot snap, int barsAgo)
        {
            if (snap == null || TickSize <= 0) return;
            if (!V358RawBigTradeEnabled()) return;
            // V368: historical chart events are reconstructed from final closed bars only.
            // Hiding the current developing bar keeps EDGE responses from repainting every tick.
            if (State != State.Realtime || snap.BarIndex < CurrentBar) V358RenderHistoricalBigTradeBlocks(snap, barsAgo);
        }

        private void V1RDrawCanonicalBigTradeFromContext(BarOfSnapshot snap, int barsAgo)
        {
            // Headless historical research mode draws nothing.
            if (V227HeadlessHistoricalResearch()) return;
            if (snap == null || unifiedContext == null || TickSize <= 0) return;

            int side = 0;
            double vol = 0.0;
            double prc = 0.0;
            // Prefers the V52 big-trade fields and falls back to the last-big-trade fields. Both
            // paths require volume of at least max(1, BigTradeMinVolume).
            if (unifiedContext.HasV52BigTrade && unifiedContext.V52BigTradeSide != 0 && unifiedContext.V52BigTradeVolume >= Math.Max(1, BigTradeMinVolume))
            {
                side = unifiedContext.V52BigTradeSide;
                vol = unifiedContext.V52BigTradeVolume;
                prc = unifiedContext.V52BigTradePrice;
            }
            else if (unifiedContext.LastBigTradeSide != 0 && unifiedContext.LastBigTradeVolume >= Math.Max(1, BigTradeMinVolume))
            {
                side = unifiedContext.LastBigTradeSide;
                vol = unifiedContext.LastBigTradeVolume;
                prc = unifiedContext.LastBigTradePrice;
            }

            double minVol = Math.Max(1.0, (double)ChartBigTradeMinVolume);
            // A negative edge distance counts as not near. The near-edge limit is at least 1 tick.
            bool nearEdge = (unifiedContext.EdgeDistanceTicks >= 0.0 && unifiedContext.EdgeDistanceTicks <= Math.Max(1, ChartEventNearEdgeTicks));
            // A second, chart-specific volume floor and the optional near-edge filter both apply
            // after the source is chosen.
            if (side == 0 || vol < minVol || (ChartBigTradeNearEdgeOnly && !nearEdge)) return;

            int last = (side > 0 ? v235LastBigTradeBuyRenderBar : v235LastBigTradeSellRenderBar);
            // Cooldown is tracked separately per side. For example, after a buy drawn at bar 100
            // with a cooldown of 3, bar 102 is skipped (difference 2) and bar 103 is drawn.
            if ((snap.BarIndex - last) < Math.Max(0, ChartBigTradeCooldownBars)) return;
            // The cooldown bar is recorded here, before the dedupe check below.
            if (side > 0) v235LastBigTradeBuyRenderBar = snap.BarIndex; else v235LastBigTradeSellRenderBar = snap.BarIndex;

            // A NaN, non-positive or out-of-range price falls back to the close. Out of range
            // means more than 2 ticks beyond the bar's low or high.
            if (double.IsNaN(prc) || prc <= 0 || prc < snap.Low - (2.0 * TickSize) || prc > snap.High + (2.0 * TickSize))
                prc = snap.Close;

            bool buy = side > 0;
            Brush boxBrush = buy ? Brushes.DodgerBlue : Brushes.Crimson;
            Brush textBrush = Brushes.White;
            // The label is "A", the side sign and the rounded volume, for example "A+250". The box
            // is centred 7 ticks above the price for buys and 7 ticks below for sells.
            string label = "A" + (buy ? "+" : "-") + ((int)Math.Round(vol)).ToString();
            double y = prc + (buy ? (7.0 * TickSize) : (-7.0 * TickSize));
            // The key allows one box per bar and side.
            string dedupe = snap.BarIndex.ToString() + "|" + side.ToString() + "|A";
            // The set is wiped after it exceeds 20000 keys, after which earlier keys can be drawn
            // again.
            if (v221UniqueBigTradeKeys.Count > 20000) v221UniqueBigTradeKeys.Clear();
            if (!v221UniqueBigTradeKeys.Add(dedupe)) return;

            string tag = "AK_V238_A_MAJOR_" + snap.BarIndex.ToString() + "_" + side.ToString();
            int width = Math.Max(1, ChartBigTradeBoxWidthBars);
            // The box starts width bars further back than the event bar. The start is capped at
            // CurrentBar so it never reaches before the first bar.
            int fromBarsAgo = Math.Min(Math.Max(0, CurrentBar), barsAgo + width);
            // For example, a height of 4 ticks with a 0.25 tick size gives a half-height of 0.5.
            double boxHalfTicks = Math.Max(1, ChartBigTradeBoxHeightTicks) * TickSize * 0.5;
            Draw.Rectangle(this, tag + "_BOX", false, fromBarsAgo, y + boxHalfTicks, barsAgo, y - boxHalfTicks, boxBrush, boxBrush, Math.Max(0, Math.Min(100, ChartBigTradeBoxOpacity)));
            Draw.Text(this, tag + "_TXT", false, label, barsAgo, y, 0, textBrush, smallFont, TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);
            // The render counter mirrors the number of keys currently held in the set.
            v216QBigTradeRenderCount = v221UniqueBigTradeKeys.Count;
        }

        private void V301DrawLiveSignal(BarOfSnapshot snap, int side, string setup, string entryType,
                                        double entry, double stop, double target, double score, int slTicks, int tpTicks)
        {
            return;
        }

        private string V301SignalGrade(double score)
        {
            // Thresholds are checked from highest down. For example, 90 grades "A" and 75.9 grades
            // "C".
            if (score >= 94.0) return "A+";
            if (score >= 88.0) return "A";
            if (score >= 82.0) return "B+";
            if (score >= 76.0) return "B";
            return "C";
        }

        private string V301ShortSetup(string setup)
        {
            // Null becomes empty, and checks run in order so the first match wins.
            // HTF_VWAP_REACTION_RETEST must precede VWAP_REACTION_RETEST, which it contains, and
            // SWEEP_FAILED_AUCTION is tested before LIQUIDITY_SWEEP. Unmatched input gives "SET".
            string s = (setup ?? "").ToUpperInvariant();
            if (s.Contains("DELTA_LADDER_EDGE_CONTINUATION")) return "DLC";
            if (s.Contains("DIAGONAL_IMBALANCE_PULLBACK")) return "IMR";
            if (s.Contains("DELTA_BAR_EDGE_CONTINUATION")) return "DBC";
            if (s.Contains("CVD_SWEEP_DIVERGENCE")) return "CVD";
            if (s.Contains("ABSORPTION_RECLAIM_RETEST")) return "ABR";
            if (s.Contains("THREEDRIVE_PRZ_REACTION")) return "3DP";
            if (s.Contains("HTF_VWAP_REACTION_RETEST")) return "HWR";
            if (s.Contains("HVN_BOUNCE_RETEST")) return "HVB";
            if (s.Contains("VA_REJECTION_RETEST")) return "VAR";
            if (s.Contains("LVN_REJECTION_RETEST")) return "LVR";
            if (s.Contains("POC_REVERSION_RETEST")) return "PCR";
            if (s.Contains("SWEEP_FAILED_AUCTION")) return "SFA";
            if (s.Contains("LIQUIDITY_TRAP")) return "LTR";
            if (s.Contains("BIGTRADE_REVERSAL_SEQUENCE")) return "BTR";
            if (s.Contains("AGGRESSION_FAILURE_AT_EDGE")) return "AFE";
            if (s.Contains("VWAP_REACTION_RETEST")) return "VWR";
            if (s.Contains("VALUE_ACCEPTANCE_RETEST")) return "VAT";
            if (s.Contains("VWAP_ACCEPTANCE_RETEST")) return "VWA";
            if (s.Contains("LVN_BREAK_RETEST")) return "LVB";
            if (s.Contains("HVN_ACCEPTANCE_RETEST")) return "HVA";
            if (s.Contains("POC_ACCEPTANCE_RETEST")) return "PCA";
            if (s.Contains("EDGE_REJECT_RETEST")) return "ERR";
            if (s.Contains("TREND_PULLBACK_CONTINUATION")) return "TPC";
            if (s.Contains("VALUE_REVERSION_REACTION")) return "VRR";
            if (s.Contains("EDGE_FLOW_CONFLUENCE")) return "EFC";
            if (s.Contains("FAILED_ACCEPTANCE")) return "FAC";
            if (s.Contains("LIQUIDITY_SWEEP")) return "LSW";
            if (s.Contains("EFFORT_FAIL")) return "EVR";
            return "SET";
        }

        private void V301DrawLivePanel()
        {
            // V248: remove current-bar stacked chart diagnostics.
            V237RemoveAllDiagnosticPanels();
        }
        // V169_RECOVERED_AUCTION_EDGE
        // Derives diagnostic edge context from prior day/week/month ranges, the current-session range,
        // equal highs/lows and poor extremes. It never sends orders.
        private bool V203IsNoEdgeTag(string edge)
        {
            // Null, empty or blank tags, NA, NONE, and any tag containing NO_EDGE in any case all
            // count as no edge.
            if (string.IsNullOrEmpty(edge)) return true;
            string e = edge.Trim().ToUpperInvariant();
            return e.Length == 0 || e == "NA" || e == "NONE" || e == "NO_EDGE" || e.IndexOf("NO_EDGE", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool V203ConsiderLevel(BarOfSnapshot snap, string tag, double level, ref string bestTag, ref double bestDist, ref double bestPrice)
        {
            if (snap == null || TickSize <= 0) return false;
            // Zero, negative, NaN or infinite levels are ignored.
            if (level <= 0 || double.IsNaN(level) || double.IsInfinity(level)) return false;
            double d = Math.Abs(snap.Close - level) / TickSize;
            // Distance is measured in ticks from the close. Only a strictly closer level replaces
            // the best, so on a tie the level considered earlier stays.
            if (d < bestDist)
            {
                bestDist = d;
                bestTag = tag;
                bestPrice = level;
                return true;
            }
            return false;
        }

        private bool V203TryCurrentSessionRange(BarOfSnapshot snap, out double hi, out double lo)
        {
            hi = double.MinValue;
            lo = double.MaxValue;
            if (snap == null || snapshots == null) return false;
            int samples = 0;
            DateTime day = GetDayKey(snap.Time);
            int maxLookback = 1600; // enough for intraday/session recovery without scanning the whole chart every bar
            // Scans up to 1600 earlier bars whose day key matches this bar's. The current bar is
            // excluded.
            for (int idx = Math.Max(0, snap.BarIndex - maxLookback); idx < snap.BarIndex; idx++)
            {
                BarOfSnapshot s;
                if (!snapshots.TryGetValue(idx, out s) || s == null) continue;
                if (GetDayKey(s.Time) != day) continue;
                if (s.High > hi) hi = s.High;
                if (s.Low < lo) lo = s.Low;
                samples++;
            }
            // At least 20 same-day bars are required before a session range is reported.
            return samples >= 20 && hi > double.MinValue && lo < double.MaxValue;
        }

        private bool V203TryEqualPool(BarOfSnapshot snap, bool highPool, out double level, out int touches)
        {
            level = 0.0;
            touches = 0;
            if (snap == null || snapshots == null || TickSize <= 0) return false;
            double best = 0.0;
            int bestHits = 0;
            int lookback = 360;
            // Each of up to 360 earlier bars serves as an anchor. The inner loop counts bars whose
            // high (or low) lies within 1 tick of it, including the anchor itself, so 2 hits means
            // one other touch.
            int start = Math.Max(0, snap.BarIndex - lookback);
            for (int i = start; i < snap.BarIndex; i++)
            {
                BarOfSnapshot a;
                if (!snapshots.TryGetValue(i, out a) || a == null) continue;
                double anchor = highPool ? a.High : a.Low;
                int hits = 0;
                for (int j = start; j < snap.BarIndex; j++)
                {
                    BarOfSnapshot b;
                    if (!snapshots.TryGetValue(j, out b) || b == null) continue;
                    double px = highPool ? b.High : b.Low;
                    double d = Math.Abs(px - anchor) / TickSize;
                    if (d <= 1.0) hits++;
                }
                double distToCurrent = Math.Abs(snap.Close - anchor) / TickSize;
                // A best of 0 means no pool has been chosen yet, so any qualifying anchor wins the
                // distance tie-break.
                double bestDist = (best > 0) ? Math.Abs(snap.Close - best) / TickSize : 999999.0;
                // The anchor with the most touches wins. Ties go to the anchor nearer the close.
                if (hits >= 2 && (hits > bestHits || (hits == bestHits && distToCurrent < bestDist)))
                {
                    bestHits = hits;
                    best = anchor;
                }
            }
            if (bestHits >= 2 && best > 0)
            {
                level = best;
                touches = bestHits;
                return true;
            }
            return false;
        }

        private bool V203TryPoorExtreme(BarOfSnapshot snap, bool highExtreme, out double level)
        {
            level = 0.0;
            if (snap == null || snapshots == null || TickSize <= 0) return false;
            double hi, lo;
            if (!V203TryCurrentSessionRange(snap, out hi, out lo)) return false;
            if (highExtreme)
            {
                // Requires the close within 6 ticks of the session high and the bar's high within
                // 1 tick of it. Because the session range excludes this bar, the test also passes
                // when this bar's high is above it.
                bool closeNear = Math.Abs(snap.Close - hi) / TickSize <= 6.0;
                bool wickOnly = (hi - snap.High) / TickSize <= 1.0 || Math.Abs(snap.High - hi) / TickSize <= 1.0;
                if (closeNear && wickOnly) { level = hi; return true; }
            }
            else
            {
                bool closeNear = Math.Abs(snap.Close - lo) / TickSize <= 6.0;
                // Mirror of the high case against the session low.
                bool wickOnly = (snap.Low - lo) / TickSize <= 1.0 || Math.Abs(snap.Low - lo) / TickSize <= 1.0;
                if (closeNear && wickOnly) { level = lo; return true; }
            }
            return false;
        }

        private bool V203TryRecoveredEdge(BarOfSnapshot snap, out string tag, out double level, out double distTicks)
        {
            // These defaults are what callers get when no edge is found.
            tag = "NO_EDGE";
            level = 0.0;
            distTicks = 999999.0;
            if (snap == null || TickSize <= 0) return false;

            // 1) Preserve a real context edge if one is already supplied.
            if (unifiedContext != null && !V203IsNoEdgeTag(unifiedContext.EdgeTag) && Math.Abs(unifiedContext.EdgeDistanceTicks) <= 80.0)
            {
                tag = unifiedContext.EdgeTag ?? "EDGE";
                level = unifiedContext.EdgePrice;
                distTicks = Math.Abs(unifiedContext.EdgeDistanceTicks);
                return true;
            }

            double hi, lo;

            // 2) Prior DAY / WEEK / MONTH edges from the already loaded chart data.
            if (V192TryPriorRange(snap, "D", out hi, out lo)) { V203ConsiderLevel(snap, "PDH", hi, ref tag, ref distTicks, ref level); V203ConsiderLevel(snap, "PDL", lo, ref tag, ref distTicks, ref level); }
            if (V192TryPriorRange(snap, "W", out hi, out lo)) { V203ConsiderLevel(snap, "PWH", hi, ref tag, ref distTicks, ref level); V203ConsiderLevel(snap, "PWL", lo, ref tag, ref distTicks, ref level); }
            if (V192TryPriorRange(snap, "M", out hi, out lo)) { V203ConsiderLevel(snap, "PMH", hi, ref tag, ref distTicks, ref level); V203ConsiderLevel(snap, "PML", lo, ref tag, ref distTicks, ref level); }

            // 3) Current session range.
            if (V203TryCurrentSessionRange(snap, out hi, out lo))
            {
                V203ConsiderLevel(snap, "SDH", hi, ref tag, ref distTicks, ref level);
                V203ConsiderLevel(snap, "SDL", lo, ref tag, ref distTicks, ref level);
            }

            // 4) Equal pools / liquidity clusters.
            double eq;
            int hits;
            // Pool tags carry the touch count, for example "EQH3".
            if (V203TryEqualPool(snap, true, out eq, out hits)) V203ConsiderLevel(snap, "EQH" + hits.ToString(), eq, ref tag, ref distTicks, ref level);
            if (V203TryEqualPool(snap, false, out eq, out hits)) V203ConsiderLevel(snap, "EQL" + hits.ToString(), eq, ref tag, ref distTicks, ref level);

            // 5) Poor high/low style auction edge.
            double poorLevel;
            if (V203TryPoorExtreme(snap, true, out poorLevel)) V203ConsiderLevel(snap, "POOR_HIGH", poorLevel, ref tag, ref distTicks, ref level);
            if (V203TryPoorExtreme(snap, false, out poorLevel)) V203ConsiderLevel(snap, "POOR_LOW", poorLevel, ref tag, ref distTicks, ref level);

            // A recovered edge is accepted only within 120 ticks of the close.
            return !V203IsNoEdgeTag(tag) && distTicks <= 120.0;
        }

        private string V203RecoveredEdgeTag(BarOfSnapshot snap)
        {
            string tag;
            double level;
            double dist;
            if (V203TryRecoveredEdge(snap, out tag, out level, out dist))
            {
                return tag + "@" + V225F(Math.Round(dist, 1)) + "t";
            }
            return "NO_EDGE";
        }

        private double V203RecoveredEdgeDistance(BarOfSnapshot snap)
        {
            string tag;
            double level;
            double dist;
            if (V203TryRecoveredEdge(snap, out tag, out level, out dist)) return dist;
            // 999999 marks that no edge was found.
            return 999999.0;
        }

        private void V1ZApplyRecoveredEdgeToContext(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null || TickSize <= 0) return;

            string oldTag = unifiedContext.EdgeTag ?? "NO_EDGE";
            // A NaN distance is treated as far away, so the existing edge is not preserved.
            double oldDist = double.IsNaN(unifiedContext.EdgeDistanceTicks) ? 999999.0 : Math.Abs(unifiedContext.EdgeDistanceTicks);
            bool preserveExisting = !V203IsNoEdgeTag(oldTag) && oldDist <= 80.0 && !double.IsNaN(unifiedContext.EdgePrice) && unifiedContext.EdgePrice > 0;

            string recTag;
            double recLevel;
            double recDist;
            if (!V203TryRecoveredEdge(snap, out recTag, out recLevel, out recDist)) return;
            if (V203IsNoEdgeTag(recTag) || recLevel <= 0.0 || double.IsNaN(recLevel)) return;

            // An existing edge within 80 ticks is kept unless the recovered one is more than 4
            // ticks closer. For example, with an old edge at 10, a recovered edge at 7 is ignored
            // and one at 5.9 replaces it.
            if (preserveExisting && oldDist <= recDist + 4.0) return;

            unifiedContext.EdgeTag = recTag;
            unifiedContext.EdgePrice = recLevel;
            unifiedContext.EdgeDistanceTicks = recDist;
            // Quality band: up to 6 ticks is A_PLUS, up to 15 is A, and anything farther is B.
            unifiedContext.EdgeQualityTag = (recDist <= 6.0 ? "EDGE_RECOVERED_A_PLUS" : (recDist <= 15.0 ? "EDGE_RECOVERED_A" : "EDGE_RECOVERED_B"));
            unifiedContext.V132LocationClass = "RECOVERED_AUCTION_EDGE";
        }

        private string V202Field(string payload, string key)
        {
            if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(key)) return "";
            // The payload holds pipe-separated key=value parts. The first part whose prefix
            // matches case-insensitively returns the rest of that part. A missing key gives "".
            string[] parts = payload.Split('|');
            string prefix = key + "=";
            for (int i = 0; i < parts.Length; i++)
                if (parts[i].StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return parts[i].Substring(prefix.Length);
            return "";
        }

        private bool V202IsPositiveTag(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            string v = value.Trim().ToUpperInvariant();
            // Empty placeholders and NO_, AC_NO_ and MAGNET_MISSING prefixes count as negative.
            if (v.Length == 0 || v == "NA" || v == "NONE" || v == "DOM_NA") return false;
            if (v.StartsWith("NO_") || v.StartsWith("AC_NO_") || v.StartsWith("MAGNET_MISSING")) return false;
            return true;
        }

        private bool V202HasExactToken(string value, params string[] tokens)
        {
            if (!V202IsPositiveTag(value) || tokens == null) return false;
            string up = value.ToUpperInvariant();
            string[] raw = up.Replace('|','_').Replace(':','_').Replace(';','_').Replace(',','_').Replace(' ','_').Replace('@','_').Replace('=','_').Split(new char[]{'_'}, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < raw.Length; i++)
            {
                for (int t = 0; t < tokens.Length; t++)
                {
                    if (string.IsNullOrEmpty(tokens[t])) continue;
                    string token = tokens[t].ToUpperInvariant();
                    if (raw[i] == token) return true;
                    // Tokens must match a part exactly, except that EQH, EQL and POOR also match
                    // by prefix, so "EQH3" matches EQH.
                    if ((token == "EQH" || token == "EQL" || token == "POOR") && raw[i].StartsWith(token, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }
    }
}
