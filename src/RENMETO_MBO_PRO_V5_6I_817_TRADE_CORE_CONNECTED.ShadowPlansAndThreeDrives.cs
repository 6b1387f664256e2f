/*
 * Scores each bar snapshot in two ways. First, it replays four fixed stop/target brackets over the
 * following bars of the shared `snapshots` map. Second, it labels price structure from swing
 * pivots, the day's opening range and three-drive patterns. The V148 labels all call
 * V148GetConfirmedPivots with strength 3 and lookback 420, and the result is kept in fields keyed
 * by bar, parameters and the bar's high and low, so repeated calls on one bar reuse a single scan.
 * Opening-range extremes are kept per trading day once the range window has passed. The two Reason
 * methods join the labels into one pipe-separated string, and each label recomputes its helpers,
 * so the bracket search runs again for the plan, R and outcome parts.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V147 shadow plans, opening range and focus
        // Shadow brackets (SL ticks, TP ticks) tested on every candidate.
        private static readonly int[,] V147ShadowPlans = new int[,] { { 8, 12 }, { 10, 20 }, { 12, 24 }, { 16, 30 } };
        /// <summary>
        /// Number of bars after the entry bar that a bracket is replayed over; a bracket with
        /// neither side hit after these bars ends as TIMEOUT.
        /// </summary>
        private const int V147ShadowHorizonBars = 30;

        // R of one bracket from the bar close: TP first = +TP/SL, SL first (or both in one bar) = -1,
        // horizon reached = open R at the last close; PENDING while the horizon is not yet available.
        private double V147PlanR(BarOfSnapshot snap, int dir, double slTicks, double tpTicks, out string outcome)
        {
            outcome = "NO_DIRECTION";
            // Any missing input, a zero direction or a non-positive stop returns 0 R with the
            // outcome still NO_DIRECTION.
            if (snap == null || snapshots == null || TickSize <= 0 || dir == 0 || slTicks <= 0) return 0.0;
            double entry = snap.Close;
            double lastClose = entry;
            for (int i = 1; i <= V147ShadowHorizonBars; i++)
            {
                BarOfSnapshot fut;
                // Stops at the first bar not yet in the map, so a bracket not decided by then is
                // PENDING rather than scored on partial data.
                if (!snapshots.TryGetValue(snap.BarIndex + i, out fut) || fut == null) { outcome = "PENDING"; return 0.0; }
                bool slHit = dir > 0 ? fut.Low <= entry - slTicks * TickSize : fut.High >= entry + slTicks * TickSize;
                bool tpHit = dir > 0 ? fut.High >= entry + tpTicks * TickSize : fut.Low <= entry - tpTicks * TickSize;
                // The stop is tested before the target, so a bar that reaches both levels counts
                // as a loss.
                if (slHit) { outcome = "SL_HIT"; return -1.0; }
                // A win is worth the target-to-stop ratio, for example 20 ticks over 10 ticks
                // gives +2.0 R.
                if (tpHit) { outcome = "TP_HIT"; return tpTicks / slTicks; }
                lastClose = fut.Close;
            }
            outcome = "TIMEOUT";
            // Open R at the horizon in stop units: a long from 100.00 with last close 100.50,
            // TickSize 0.25 and an 8-tick stop gives 0.50 / 0.25 / 8 = 0.25 R.
            return Math.Round((lastClose - entry) * dir / TickSize / slTicks, 2);
        }

        private string V147PlanName(int i)
        {
            return "SL" + V147ShadowPlans[i, 0] + "_TP" + V147ShadowPlans[i, 1];
        }

        private string V147BestPlan(BarOfSnapshot snap, int dir, out double bestR, out string bestOutcome)
        {
            bestR = 0.0;
            // Without a direction the outcome is NO_DIRECTION; otherwise PENDING stays the outcome
            // when the first plan is still undecided.
            bestOutcome = dir == 0 ? "NO_DIRECTION" : "PENDING";
            if (snap == null || dir == 0) return "NO_PLAN";
            string best = "NO_PLAN";
            bool first = true;
            for (int i = 0; i < V147ShadowPlans.GetLength(0); i++)
            {
                string outcome;
                double r = V147PlanR(snap, dir, V147ShadowPlans[i, 0], V147ShadowPlans[i, 1], out outcome);
                // One undecided plan makes the whole answer PENDING, and bestR and bestOutcome
                // then keep whatever an earlier plan in the table set.
                if (outcome == "PENDING") return "PENDING";
                // The first plan seeds the best even with a negative R; later plans replace it
                // only with a strictly higher R, so ties keep the tighter bracket listed first.
                if (first || r > bestR) { bestR = r; best = V147PlanName(i); bestOutcome = outcome; first = false; }
            }
            return best;
        }

        private string V147PlanMatrix(BarOfSnapshot snap, int dir)
        {
            if (snap == null || dir == 0) return "NO_DIRECTION";
            List<string> cells = new List<string>();
            for (int i = 0; i < V147ShadowPlans.GetLength(0); i++)
            {
                string outcome;
                double r = V147PlanR(snap, dir, V147ShadowPlans[i, 0], V147ShadowPlans[i, 1], out outcome);
                // Each cell is plan name, outcome and R rounded to two places joined by colons;
                // cells are joined with pipes in table order.
                cells.Add(V147PlanName(i) + ":" + outcome + ":" + V225F(Math.Round(r, 2)));
            }
            return string.Join("|", cells.ToArray());
        }

        private string V147StructureQuality(BarOfSnapshot snap)
        {
            string seq = V148SwingSequence(snap);
            if (seq == "NO_SWINGS") return "STRUCT_UNKNOWN";
            string[] t = seq.Split('-');
            if (t.Length < 4) return "STRUCT_UNKNOWN";
            // Only the last four swing tokens count, with HH and HL as up and LH and LL as down:
            // "HL-HH-HL-HH" gives STRUCT_UP_CLEAN, three up and one down gives STRUCT_UP_MIXED,
            // and two and two gives STRUCT_RANGE.
            int up = 0, down = 0;
            for (int i = t.Length - 4; i < t.Length; i++)
            {
                if (t[i] == "HH" || t[i] == "HL") up++;
                else if (t[i] == "LH" || t[i] == "LL") down++;
            }
            if (up == 4) return "STRUCT_UP_CLEAN";
            if (down == 4) return "STRUCT_DOWN_CLEAN";
            if (up == 3) return "STRUCT_UP_MIXED";
            if (down == 3) return "STRUCT_DOWN_MIXED";
            return "STRUCT_RANGE";
        }

        private string V147StackCluster(BarOfSnapshot snap)
        {
            string stack = V139EventStackTag(snap);
            if (stack == "NONE") return "CLUSTER_NONE";
            // The number of '+'-separated parts sets the cluster size when no pairing below
            // matches.
            int n = stack.Split('+').Length;
            bool abs = stack.IndexOf("ABS") >= 0, aggr = stack.IndexOf("A_T") >= 0, swp = stack.IndexOf("SWP") >= 0;
            // A stack containing ABS together with A_T or SWP is labelled before the size tests,
            // so such a pair wins even when three or more parts are present.
            if (abs && aggr) return "CLUSTER_ABS_A";
            if (abs && swp) return "CLUSTER_ABS_SWP";
            if (n >= 3) return "CLUSTER_TRIPLE_PLUS";
            if (n == 2) return "CLUSTER_DOUBLE";
            return "CLUSTER_SINGLE_" + stack;
        }

        // Position against the 09:30-10:00 ET opening range of the trading day (cached once the range is complete).
        private string V147OpeningRangeContext(BarOfSnapshot snap)
        {
            if (snap == null || snapshots == null || TickSize <= 0) return "OR_NA";
            if (v147OpeningRangeHighCache == null) v147OpeningRangeHighCache = new Dictionary<string, double>();
            if (v147OpeningRangeLowCache == null) v147OpeningRangeLowCache = new Dictionary<string, double>();
            // The day key groups bars into one trading day, and the cache key is that day as
            // yyyyMMdd.
            DateTime day = GetDayKey(snap.Time);
            string key = day.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            double orHigh, orLow;
            // Both extremes must be cached; otherwise the range is built now if the clock allows
            // it.
            if (!v147OpeningRangeHighCache.TryGetValue(key, out orHigh) || !v147OpeningRangeLowCache.TryGetValue(key, out orLow))
            {
                int minute = V356GCanonicalEasternMinute(snap.Time);
                // Before the open minute or at or after minute 1080 nothing is computed or cached.
                if (minute < V259RthOpenMinute || minute >= 1080) return "OR_PRE_OPEN";
                // During the first 30 minutes after the open the range is still forming, so it is
                // reported as such and not cached yet.
                if (minute < V259RthOpenMinute + 30) return "OR_FORMING";
                orHigh = double.MinValue;
                orLow = double.MaxValue;
                // Walks backwards at most 1600 bars, skips gaps in the map, and stops at the first
                // bar from an earlier day.
                for (int i = snap.BarIndex; i >= Math.Max(0, snap.BarIndex - 1600); i--)
                {
                    BarOfSnapshot s;
                    if (!snapshots.TryGetValue(i, out s) || s == null) continue;
                    if (GetDayKey(s.Time) != day) break;
                    int m = V356GCanonicalEasternMinute(s.Time);
                    // Only bars whose minute lies in the 30-minute window from the open widen the
                    // range.
                    if (m < V259RthOpenMinute || m >= V259RthOpenMinute + 30) continue;
                    orHigh = Math.Max(orHigh, s.High);
                    orLow = Math.Min(orLow, s.Low);
                }
                // If no bar fell in the window, NaN is cached so the day keeps answering OR_NA
                // without another scan.
                if (orHigh == double.MinValue) orHigh = orLow = double.NaN;
                v147OpeningRangeHighCache[key] = orHigh;
                v147OpeningRangeLowCache[key] = orLow;
            }
            if (double.IsNaN(orHigh)) return "OR_NA";
            // The tolerance is two ticks: with TickSize 0.25 and an opening-range high of 100.00,
            // a close of 100.40 is AT_OR_HIGH and 100.60 is ABOVE_OR, because breakouts are tested
            // before the edge checks.
            double tol = 2.0 * TickSize;
            if (snap.Close > orHigh + tol) return "ABOVE_OR";
            if (snap.Close < orLow - tol) return "BELOW_OR";
            if (Math.Abs(snap.Close - orHigh) <= tol) return "AT_OR_HIGH";
            if (Math.Abs(snap.Close - orLow) <= tol) return "AT_OR_LOW";
            return "INSIDE_OR";
        }

        /// <summary>
        /// Each of the three shadow wrappers reruns the full bracket search for the direction from
        /// V146InferDirection and keeps one of its outputs.
        /// </summary>
        private string V147ShadowBestPlan(BarOfSnapshot snap)
        {
            double r; string outcome;
            return V147BestPlan(snap, V146InferDirection(snap), out r, out outcome);
        }

        private double V147ShadowBestR(BarOfSnapshot snap)
        {
            double r; string outcome;
            V147BestPlan(snap, V146InferDirection(snap), out r, out outcome);
            return Math.Round(r, 2);
        }

        private string V147ShadowOutcome(BarOfSnapshot snap)
        {
            double r; string outcome;
            V147BestPlan(snap, V146InferDirection(snap), out r, out outcome);
            return outcome;
        }

        private string V147FocusedSetup(BarOfSnapshot snap)
        {
            string family = V146SetupFamily(snap);
            if (family == "FAMILY_NONE") return "NO_FOCUS";
            string reaction = V146ReactionState(snap);
            // Only these five family prefixes count as core.
            bool core = family.StartsWith("POC_REVERSION") || family.StartsWith("VAL_REJECTION") || family.StartsWith("VAH_REJECTION")
                || family.StartsWith("HVN_BOUNCE") || family.StartsWith("VWAP_REACTION");
            // A reaction starting with REJECT promotes core families to FOCUS_ and others to
            // WATCH_; any other reaction leaves the family waiting.
            if (reaction.StartsWith("REJECT")) return (core ? "FOCUS_" : "WATCH_") + family;
            return "WAIT_" + family;
        }

        private string V147BacktestPriority(BarOfSnapshot snap)
        {
            string focus = V147FocusedSetup(snap);
            string grade = V146FamilyGrade(snap);
            // High needs a core focus and an A or A+ grade; a focus with a weaker grade, or a B
            // grade on any setup, is medium.
            if (focus.StartsWith("FOCUS_") && (grade == "FAMILY_A_PLUS" || grade == "FAMILY_A")) return "PRIORITY_HIGH";
            if (focus.StartsWith("FOCUS_") || grade == "FAMILY_B") return "PRIORITY_MEDIUM";
            if (focus.StartsWith("WATCH_")) return "PRIORITY_LOW";
            return "PRIORITY_NONE";
        }

        private string V147Reason(BarOfSnapshot snap)
        {
            // Each part below is computed on its own, so the bracket search and pivot lookups run
            // several times for one reason string.
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            return "Focus=" + V147FocusedSetup(snap)
                + "|Priority=" + V147BacktestPriority(snap)
                + "|Struct=" + V147StructureQuality(snap)
                + "|Cluster=" + V147StackCluster(snap)
                + "|OR=" + V147OpeningRangeContext(snap)
                + "|Plan=" + V147ShadowBestPlan(snap)
                + "|R=" + V225F(V147ShadowBestR(snap))
                + "|Out=" + V147ShadowOutcome(snap);
        }
        #endregion

        #region V148 swing structure, three drives and composite
        /// <summary>
        /// Cache of the last pivot scan, keyed on bar index, strength, lookback and the bar's high
        /// and low, so a bar whose range changes while it forms is rescanned.
        /// </summary>
        private int v148PivotCacheBar = -1, v148PivotCacheStrength, v148PivotCacheLookback;
        private double v148PivotCacheHigh, v148PivotCacheLow;
        private List<int> v148PivotCacheBars;
        private List<double> v148PivotCachePrices;
        private List<bool> v148PivotCacheIsHigh;

        // Alternating swing pivots (fractal of `strength` bars each side), oldest first, over `lookback` bars up to snap.
        private void V148GetConfirmedPivots(BarOfSnapshot snap, int strength, int lookback, out List<int> pivotBars, out List<double> pivotPrices, out List<bool> isHigh)
        {
            if (snap != null && v148PivotCacheBar == snap.BarIndex && v148PivotCacheStrength == strength && v148PivotCacheLookback == lookback
                && v148PivotCacheHigh == snap.High && v148PivotCacheLow == snap.Low)
            {
                // A cache hit hands back the same list instances that earlier callers received, so
                // a caller that changed them would change every later result for this key.
                pivotBars = v148PivotCacheBars; pivotPrices = v148PivotCachePrices; isHigh = v148PivotCacheIsHigh;
                return;
            }
            pivotBars = new List<int>(); pivotPrices = new List<double>(); isHigh = new List<bool>();
            // On bad input, fresh empty lists are returned and the cache is left as it was.
            if (snap == null || snapshots == null || strength <= 0) return;
            int start = Math.Max(0, snap.BarIndex - lookback);
            // A candidate needs `strength` bars on both sides inside the window, so the newest
            // `strength` bars can never be pivots yet; with strength 3, pivots are confirmed three
            // bars late.
            for (int i = start + strength; i <= snap.BarIndex - strength; i++)
            {
                BarOfSnapshot c;
                if (!snapshots.TryGetValue(i, out c) || c == null) continue;
                bool ph = true, pl = true;
                for (int k = 1; k <= strength && (ph || pl); k++)
                {
                    BarOfSnapshot a, b;
                    // A gap among the neighbours disqualifies the candidate as both a high and a
                    // low.
                    if (!snapshots.TryGetValue(i - k, out a) || a == null || !snapshots.TryGetValue(i + k, out b) || b == null) { ph = pl = false; break; }
                    // Left neighbours must be strictly lower (higher for lows) while right
                    // neighbours may equal it, so in a run of equal highs only the first
                    // qualifies.
                    if (a.High >= c.High || b.High > c.High) ph = false;
                    if (a.Low <= c.Low || b.Low < c.Low) pl = false;
                }
                // A bar can be both a pivot high and a pivot low; the high is added first.
                if (ph) V148AddPivot(pivotBars, pivotPrices, isHigh, i, c.High, true);
                if (pl) V148AddPivot(pivotBars, pivotPrices, isHigh, i, c.Low, false);
            }
            v148PivotCacheBar = snap.BarIndex; v148PivotCacheStrength = strength; v148PivotCacheLookback = lookback;
            v148PivotCacheHigh = snap.High; v148PivotCacheLow = snap.Low;
            v148PivotCacheBars = pivotBars; v148PivotCachePrices = pivotPrices; v148PivotCacheIsHigh = isHigh;
        }

        private void V148AddPivot(List<int> bars, List<double> prices, List<bool> isHigh, int bar, double price, bool high)
        {
            int n = bars.Count;
            // Two pivots of the same kind in a row are merged into the more extreme one, which
            // keeps the list alternating: highs at 105 then 107 leave only 107 at the later bar.
            if (n > 0 && isHigh[n - 1] == high)
            {
                bool moreExtreme = high ? price > prices[n - 1] : price < prices[n - 1];
                if (moreExtreme) { bars[n - 1] = bar; prices[n - 1] = price; }
                return;
            }
            bars.Add(bar); prices.Add(price); isHigh.Add(high);
        }

        private string V148SwingSequence(BarOfSnapshot snap)
        {
            List<int> bars; List<double> prices; List<bool> isHigh;
            V148GetConfirmedPivots(snap, 3, 420, out bars, out prices, out isHigh);
            if (bars.Count < 3) return "NO_SWINGS";
            List<string> tokens = new List<string>();
            // Because pivots alternate, index i - 2 is the previous pivot of the same kind; at
            // most the last six pivots get tokens, starting no earlier than the third. A high of
            // 104 after a prior high of 100 gives HH.
            for (int i = Math.Max(2, bars.Count - 6); i < bars.Count; i++)
            {
                if (isHigh[i]) tokens.Add(prices[i] > prices[i - 2] ? "HH" : "LH");
                else tokens.Add(prices[i] > prices[i - 2] ? "HL" : "LL");
            }
            return string.Join("-", tokens.ToArray());
        }

        private string V148ProXStructure(BarOfSnapshot snap)
        {
            List<int> bars; List<double> prices; List<bool> isHigh;
            V148GetConfirmedPivots(snap, 3, 420, out bars, out prices, out isHigh);
            int n = bars.Count;
            if (snap == null || n < 4) return "NO_STRUCTURE";
            // Alternation makes the last two pivots one high and one low, and four pivots
            // guarantee a same-kind predecessor two places back for each.
            int lastHigh = isHigh[n - 1] ? n - 1 : n - 2;
            int lastLow = isHigh[n - 1] ? n - 2 : n - 1;
            double h1 = prices[lastHigh], h0 = prices[lastHigh - 2];
            double l1 = prices[lastLow], l0 = prices[lastLow - 2];
            bool upTrend = h1 > h0 && l1 > l0;
            bool downTrend = h1 < h0 && l1 < l0;
            // A close beyond the last swing high is a break of structure if highs and lows were
            // both rising, otherwise a change of character; the low side mirrors this.
            if (snap.Close > h1) return upTrend ? "BOS_UP" : "CHOCH_UP";
            if (snap.Close < l1) return downTrend ? "BOS_DOWN" : "CHOCH_DOWN";
            // With no break, the label compares the newest pivot with the previous one of its
            // kind.
            if (isHigh[n - 1]) return h1 > h0 ? "HIGHER_HIGH" : "LOWER_HIGH";
            return l1 > l0 ? "HIGHER_LOW" : "LOWER_LOW";
        }

        // Latest three-drive sequence (rising highs = +1, falling lows = -1) whose third drive is at most 60 bars old.
        private bool V148FindThreeDrive(BarOfSnapshot snap, out int dir, out List<int> bars, out List<double> prices, out int first)
        {
            List<bool> isHigh;
            V148GetConfirmedPivots(snap, 3, 420, out bars, out prices, out isHigh);
            dir = 0; first = -1;
            if (snap == null || bars.Count < 5) return false;
            // Only patterns starting in the last ten pivots are tried, newest first.
            int start = Math.Max(0, bars.Count - 10);
            for (int i = bars.Count - 5; i >= start; i--)
            {
                // Drives are pivots i, i+2 and i+4, which are the same kind because of
                // alternation: three rising highs make an up pattern and three falling lows a down
                // pattern.
                bool up = isHigh[i] && isHigh[i + 2] && isHigh[i + 4] && prices[i] < prices[i + 2] && prices[i + 2] < prices[i + 4];
                bool down = !isHigh[i] && !isHigh[i + 2] && !isHigh[i + 4] && prices[i] > prices[i + 2] && prices[i + 2] > prices[i + 4];
                if (!up && !down) continue;
                // The newest pattern decides: if its third drive is more than 60 bars back, older
                // patterns end earlier still, so the search stops.
                if (snap.BarIndex - bars[i + 4] > 60) return false;
                dir = up ? 1 : -1;
                first = i;
                return true;
            }
            return false;
        }

        private bool V148ThreeDrivePrz(BarOfSnapshot snap, out double lo, out double hi)
        {
            int dir, i; List<int> bars; List<double> prices;
            lo = hi = 0.0;
            if (!V148FindThreeDrive(snap, out dir, out bars, out prices, out i)) return false;
            // The zone runs from the third drive back toward the second by 0.382 of their
            // distance: highs 100, 104, 110 give 6 × 0.382 = 2.292 and a zone of 107.708 to
            // 110.00.
            double p3 = prices[i + 4], ext = Math.Abs(prices[i + 4] - prices[i + 2]) * 0.382;
            lo = dir > 0 ? p3 - ext : p3;
            hi = dir > 0 ? p3 : p3 + ext;
            return true;
        }

        private string V148ThreeDriveState(BarOfSnapshot snap)
        {
            int dir, i; List<int> bars; List<double> prices;
            if (!V148FindThreeDrive(snap, out dir, out bars, out prices, out i)) return "NONE";
            // Pivot i+3 is the opposite swing between the second and third drives, and a close
            // back beyond it confirms the reversal.
            double pullback = prices[i + 3];
            if (dir > 0 ? snap.Close < pullback : snap.Close > pullback) return "3D_CONFIRMED_REVERSAL";
            double lo, hi;
            V148ThreeDrivePrz(snap, out lo, out hi);
            // Otherwise a bar range overlapping the zone counts as a touch.
            if (snap.High >= lo && snap.Low <= hi) return "3D_PRZ_TOUCH";
            return "3D_COMPLETE";
        }

        private int V148ThreeDriveDirection(BarOfSnapshot snap)
        {
            int dir, i; List<int> bars; List<double> prices;
            return V148FindThreeDrive(snap, out dir, out bars, out prices, out i) ? dir : 0;
        }

        private string V148ThreeDrivePRZ(BarOfSnapshot snap)
        {
            double lo, hi;
            if (!V148ThreeDrivePrz(snap, out lo, out hi)) return "NONE";
            return "PRZ_" + V225F(Math.Round(lo, 2)) + "_" + V225F(Math.Round(hi, 2));
        }

        private double V148DriveTimeRatio(BarOfSnapshot snap)
        {
            int dir, i; List<int> bars; List<double> prices;
            if (!V148FindThreeDrive(snap, out dir, out bars, out prices, out i)) return 0.0;
            // Bar counts from drive one to two and from two to three, each at least 1: 12 and 18
            // bars give 1.5, which V148TimeEquilibrium calls TIME_BALANCED, while 0 means no
            // pattern.
            double d1 = Math.Max(1, bars[i + 2] - bars[i]);
            double d2 = Math.Max(1, bars[i + 4] - bars[i + 2]);
            return d2 / d1;
        }

        private string V148TimeEquilibrium(BarOfSnapshot snap)
        {
            double ratio = V148DriveTimeRatio(snap);
            if (ratio <= 0.0) return "TIME_NA";
            if (ratio > 1.618) return "TIME_EXTENDED";
            if (ratio < 0.618) return "TIME_COMPRESSED";
            return "TIME_BALANCED";
        }

        private double V148TimingScore(BarOfSnapshot snap)
        {
            double ratio = V148DriveTimeRatio(snap);
            if (ratio <= 0.0) return 0.0;
            // Symmetric in log space: 100 at ratio 1, falling to 0 at 2.618 or 1/2.618; ratio 1.5
            // gives 100 × (1 − 0.405 / 0.962) ≈ 57.9.
            return V136Clamp(100.0 * (1.0 - Math.Abs(Math.Log(ratio)) / Math.Log(2.618)), 0.0, 100.0);
        }

        private string V148CompositeFamily(BarOfSnapshot snap)
        {
            string td = V148ThreeDriveState(snap);
            // A confirmed three-drive reversal, or a completed or touched pattern with a REJECT
            // reaction, replaces the V146 family.
            if (td == "3D_CONFIRMED_REVERSAL" || ((td == "3D_PRZ_TOUCH" || td == "3D_COMPLETE") && V146ReactionState(snap).StartsWith("REJECT")))
                return "3DRIVE_PRZ_REACTION";
            return V146SetupFamily(snap);
        }

        private double V148CompositeScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            string family = V148CompositeFamily(snap);
            // 60% of the V146 family score plus 15% of the timing score, then +15 for the
            // three-drive family.
            double s = V146FamilyScore(snap) * 0.6 + V148TimingScore(snap) * 0.15;
            if (family == "3DRIVE_PRZ_REACTION") s += 15.0;
            // For the three-drive family the side is against the drive direction; otherwise
            // V146InferDirection gives it. Agreement with the V250StructureSide result adds 10 and
            // opposition subtracts 10: family 70, timing 57.9, three-drive and aligned give 42 +
            // 8.7 + 15 + 10 = 75.7, graded COMP_A.
            int dir = family == "3DRIVE_PRZ_REACTION" ? -V148ThreeDriveDirection(snap) : V146InferDirection(snap);
            int structure = V250StructureSide(unifiedContext.V114StructureState, V148ProXStructure(snap));
            if (dir != 0 && structure == dir) s += 10.0;
            else if (dir != 0 && structure == -dir) s -= 10.0;
            return V136Clamp(s, 0.0, 100.0);
        }

        private string V148CompositeGrade(BarOfSnapshot snap)
        {
            double s = V148CompositeScore(snap);
            if (s >= 80.0) return "COMP_A_PLUS";
            if (s >= 68.0) return "COMP_A";
            if (s >= 55.0) return "COMP_B";
            if (s >= 40.0) return "COMP_C";
            return "COMP_REJECT";
        }

        private string V148CompositeDNA(BarOfSnapshot snap)
        {
            return V148CompositeFamily(snap) + "|" + V148ProXStructure(snap) + "|" + V148ThreeDriveState(snap) + "|" + V148TimeEquilibrium(snap) + "|" + V146FamilyDNA(snap);
        }

        private string V148ShadowBestPlan(BarOfSnapshot snap)
        {
            // A REJECT grade blocks any plan; otherwise the bracket search uses V146InferDirection
            // for every family, and a decided plan gets its R appended after '@'.
            if (V148CompositeGrade(snap) == "COMP_REJECT") return "NO_PLAN";
            double r; string outcome;
            string plan = V147BestPlan(snap, V146InferDirection(snap), out r, out outcome);
            return plan == "NO_PLAN" || plan == "PENDING" ? plan : plan + "@" + V225F(Math.Round(r, 2));
        }

        private string V148BacktestPriority(BarOfSnapshot snap)
        {
            string g = V148CompositeGrade(snap);
            if (g == "COMP_A_PLUS" || g == "COMP_A") return "PRIORITY_HIGH";
            if (g == "COMP_B") return "PRIORITY_MEDIUM";
            if (g == "COMP_C") return "PRIORITY_LOW";
            return "PRIORITY_NONE";
        }

        private string V148Reason(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            return "Family=" + V148CompositeFamily(snap)
                + "|Score=" + Math.Round(V148CompositeScore(snap), 1)
                + "|Grade=" + V148CompositeGrade(snap)
                + "|ProX=" + V148ProXStructure(snap)
                + "|Swings=" + V148SwingSequence(snap)
                + "|3D=" + V148ThreeDriveState(snap)
                + "|3DDir=" + V134SideName(V148ThreeDriveDirection(snap))
                + "|PRZ=" + V148ThreeDrivePRZ(snap)
                + "|Time=" + V148TimeEquilibrium(snap);
        }
        #endregion
    }
}
