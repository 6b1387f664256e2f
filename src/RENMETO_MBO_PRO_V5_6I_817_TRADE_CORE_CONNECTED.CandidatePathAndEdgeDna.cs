/*
 * Scores a trade candidate bar in two layers. The V140 part looks ahead up to 20 bars in the
 * snapshots dictionary, keyed by bar index. It measures how soon a 10- or 20-tick move in the
 * candidate's direction arrives and how far price first went against it. From that it builds a
 * path label, stop and target ticks, and a plan string. The V142 part sums weighted location,
 * absorption, A-tier, delta and event-stack points into a 0–100 dominance, blends that with setup
 * quality into a strict score, and grades the candidate. Each value is recomputed from the
 * snapshot on every call.
 */
#region Using declarations
using System;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V140 path after the candidate
        // First bar (1..maxBars) whose favourable excursion reaches targetTicks; -1 if none.
        private int V140BarsToTarget(BarOfSnapshot snap, int direction, double targetTicks, int maxBars)
        {
            // Bad input returns -1, the same value as a target that is never reached within
            // maxBars.
            if (snap == null || snapshots == null || TickSize <= 0 || direction == 0) return -1;
            double entry = snap.Close;
            for (int i = 1; i <= maxBars; i++)
            {
                BarOfSnapshot fut;
                // A missing future bar is skipped rather than ending the scan, so a gap does not
                // hide a later bar that reaches the target.
                if (!snapshots.TryGetValue(snap.BarIndex + i, out fut) || fut == null) continue;
                // Ticks are measured from the candidate bar's close to the future bar's extreme.
                // For example, a long entry at 100.00 with TickSize 0.25 and a future High of
                // 102.50 gives 10 ticks.
                double fav = direction > 0 ? (fut.High - entry) / TickSize : (entry - fut.Low) / TickSize;
                if (fav >= targetTicks) return i;
            }
            return -1;
        }

        // Worst adverse excursion up to and including the bar that reaches the target (whole window if never reached).
        private double V140AdverseBeforeTarget(BarOfSnapshot snap, int direction, double targetTicks, int maxBars)
        {
            if (snap == null || snapshots == null || TickSize <= 0 || direction == 0) return 0.0;
            double entry = snap.Close;
            // Starting at zero means a path that never moves against the entry reports 0, never a
            // negative value.
            double worst = 0.0;
            for (int i = 1; i <= maxBars; i++)
            {
                BarOfSnapshot fut;
                if (!snapshots.TryGetValue(snap.BarIndex + i, out fut) || fut == null) continue;
                // Adverse excursion is taken before the target test, so the bar that hits the
                // target still counts its own adverse extreme.
                double adv = direction > 0 ? (entry - fut.Low) / TickSize : (fut.High - entry) / TickSize;
                if (adv > worst) worst = adv;
                double fav = direction > 0 ? (fut.High - entry) / TickSize : (entry - fut.Low) / TickSize;
                if (fav >= targetTicks) break;
            }
            return worst;
        }

        private string V140PathQuality(BarOfSnapshot snap)
        {
            int dir = V138CandidateDirection(snap);
            if (snap == null || dir == 0) return "PATH_NO_DIRECTION";
            // The path is pending only while the very next bar is absent. Once it exists, later
            // missing bars simply count as not reaching the target.
            if (snapshots == null || !snapshots.ContainsKey(snap.BarIndex + 1)) return "PATH_PENDING";
            int bars20 = V140BarsToTarget(snap, dir, 20.0, 20);
            int bars10 = V140BarsToTarget(snap, dir, 10.0, 20);
            double adv20 = V140AdverseBeforeTarget(snap, dir, 20.0, 20);
            double adv10 = V140AdverseBeforeTarget(snap, dir, 10.0, 20);
            // Checks run from cleanest to worst and the first match wins. A 20-tick hit with 8
            // ticks adverse skips PATH_CLEAN_20, but the same path can still be PATH_CLEAN_10 if
            // the adverse move before the 10-tick hit was 6 or less.
            if (bars20 > 0 && adv20 <= 6.0) return "PATH_CLEAN_20";
            if (bars10 > 0 && adv10 <= 6.0) return "PATH_CLEAN_10";
            if (bars20 > 0 && adv20 <= 12.0) return "PATH_DIRTY_20";
            if (bars10 > 0 && adv10 <= 12.0) return "PATH_DIRTY_10";
            if (bars10 > 0) return "PATH_DEEP_PULLBACK_WIN";
            // Reached only when neither target was hit within 20 bars.
            if (adv10 >= 10.0) return "PATH_BAD_ADVERSE_FIRST";
            return "PATH_NO_TP_ROOM";
        }

        private double V140RMultiple20(BarOfSnapshot snap)
        {
            int dir = V138CandidateDirection(snap);
            if (snap == null || dir == 0) return 0.0;
            // The Math.Max floor of 1 tick prevents division by zero. For example, an MFE of 24
            // with an MAE of 8 gives 3.0, and an MAE of 0.5 gives 24.
            return Math.Round(V134OutcomeMfeTicks(snap, 20, dir) / Math.Max(1.0, V134OutcomeMaeTicks(snap, 20, dir)), 2);
        }

        private double V140SuggestedSLTicks(BarOfSnapshot snap)
        {
            int dir = V138CandidateDirection(snap);
            if (snap == null || dir == 0) return 0.0;
            // The stop is 2 ticks beyond the worst adverse move before the 10-tick target, rounded
            // up and held to 6–20. For example, 3.4 adverse gives 6, 7.2 gives 10, and 25 gives
            // 20.
            return V136Clamp(Math.Ceiling(V140AdverseBeforeTarget(snap, dir, 10.0, 20) + 2.0), 6.0, 20.0);
        }

        private double V140SuggestedTPTicks(BarOfSnapshot snap)
        {
            int dir = V138CandidateDirection(snap);
            if (snap == null || dir == 0) return 0.0;
            double mfe = V134OutcomeMfeTicks(snap, 20, dir);
            // MFE snaps down to the 30/20/10 tiers, and below 10 it uses whole ticks. For example,
            // 27.5 gives 20 and 7.8 gives 7.
            if (mfe >= 30.0) return 30.0;
            if (mfe >= 20.0) return 20.0;
            if (mfe >= 10.0) return 10.0;
            return Math.Floor(mfe);
        }

        private string V140TradePlan(BarOfSnapshot snap)
        {
            int dir = V138CandidateDirection(snap);
            if (snap == null || dir == 0) return "NO_TRADE";
            // Produces text such as LONG_SL8_TP20_PATH_CLEAN_20.
            return (dir > 0 ? "LONG" : "SHORT") + "_SL" + Math.Round(V140SuggestedSLTicks(snap), 0) + "_TP" + Math.Round(V140SuggestedTPTicks(snap), 0) + "_" + V140PathQuality(snap);
        }

        private string V140Reason(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            // The direction is not checked here, so with dir 0 the bars-to-target fields show -1
            // and the adverse fields show 0.
            int dir = V138CandidateDirection(snap);
            return "Path=" + V140PathQuality(snap)
                + "|BT10=" + V140BarsToTarget(snap, dir, 10.0, 20)
                + "|BT20=" + V140BarsToTarget(snap, dir, 20.0, 20)
                + "|Adv10=" + Math.Round(V140AdverseBeforeTarget(snap, dir, 10.0, 20), 1)
                + "|Adv20=" + Math.Round(V140AdverseBeforeTarget(snap, dir, 20.0, 20), 1)
                + "|SL=" + Math.Round(V140SuggestedSLTicks(snap), 0)
                + "|TP=" + Math.Round(V140SuggestedTPTicks(snap), 0)
                + "|R20=" + V140RMultiple20(snap);
        }
        #endregion

        #region V142 edge DNA and strict candidate
        private double V142LocationContribution(BarOfSnapshot snap)
        {
            // The location weight is scaled to 35% of its value.
            return V138LocationWeight(snap) * 0.35;
        }

        private double V142AbsContribution(BarOfSnapshot snap)
        {
            string t = V138AbsTier(snap);
            return t == "ABS_T1" ? 25.0 : t == "ABS_T2" ? 18.0 : t == "ABS_T3" ? 10.0 : 0.0;
        }

        private double V142AContribution(BarOfSnapshot snap)
        {
            string t = V138ATier(snap);
            return t == "A_T1" ? 18.0 : t == "A_T2" ? 12.0 : t == "A_T3" ? 6.0 : 0.0;
        }

        private double V142DeltaContribution(BarOfSnapshot snap)
        {
            string role = V139DeltaRole(snap);
            if (role == "DELTA_FAILURE_FADE") return 15.0;
            if (role == "DELTA_REVERSAL_CONFIRM") return 12.0;
            if (role == "DELTA_CONTINUATION_CONFIRM") return 10.0;
            if (role == "DELTA_LIGHT") return 2.0;
            return 0.0;
        }

        private double V142StackContribution(BarOfSnapshot snap)
        {
            string stack = V139EventStackTag(snap);
            // Counts the '+'-joined event tags, and "NONE" counts as zero events.
            int n = stack == "NONE" ? 0 : stack.Split('+').Length;
            return n >= 3 ? 12.0 : n == 2 ? 8.0 : n == 1 ? 3.0 : 0.0;
        }

        private double V142EdgeDominance(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            // For example, a location weight of 60 gives 21, plus ABS_T2 18, A_T3 6,
            // DELTA_REVERSAL_CONFIRM 12 and a two-event stack 8, for 65 in total, which ranks
            // EDGE_RANK_A.
            return V136Clamp(V142LocationContribution(snap) + V142AbsContribution(snap) + V142AContribution(snap) + V142DeltaContribution(snap) + V142StackContribution(snap), 0.0, 100.0);
        }

        private string V142EdgeRank(BarOfSnapshot snap)
        {
            double d = V142EdgeDominance(snap);
            if (d >= 75.0) return "EDGE_RANK_A_PLUS";
            if (d >= 60.0) return "EDGE_RANK_A";
            if (d >= 45.0) return "EDGE_RANK_B";
            return "EDGE_RANK_C";
        }

        private string V142EdgeDNA(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            return V138LocationClass(snap) + "|" + V138EdgeText() + "|" + V138EdgeQualityText() + "|" + V138AbsTier(snap) + "|" + V138ATier(snap);
        }

        private double V142StrictScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            // Dominance and setup quality weigh equally, and the penalties are applied before
            // clamping. For example, dominance 65 with quality 55 gives 60, and lacking a tradable
            // edge drops it to 45.
            double s = V142EdgeDominance(snap) * 0.5 + V139SetupQuality(snap) * 0.5;
            if (V138CandidateDirection(snap) == 0) s -= 20.0;
            if (!V136HasTradableEdge(snap)) s -= 15.0;
            return V136Clamp(s, 0.0, 100.0);
        }

        private string V142StrictCandidate(BarOfSnapshot snap)
        {
            int dir = V138CandidateDirection(snap);
            // Direction and edge are checked before the score, so a low score only turns a valid
            // candidate into WATCH_LONG or WATCH_SHORT.
            if (snap == null || dir == 0) return "NO_STRICT_CANDIDATE";
            if (!V136HasTradableEdge(snap)) return "NO_STRICT_EDGE";
            string side = dir > 0 ? "LONG" : "SHORT";
            if (V142StrictScore(snap) < 55.0) return "WATCH_" + side;
            return "STRICT_" + (V138IsReversalEvent(V138BestEventName(snap)) ? "REV_" : "CONT_") + side;
        }

        private string V142StrictGrade(BarOfSnapshot snap)
        {
            // The "NO_" prefix catches both NO_STRICT_CANDIDATE and NO_STRICT_EDGE. WATCH_
            // candidates score below 55 and so fall through to the final STRICT_REJECT.
            if (V142StrictCandidate(snap).StartsWith("NO_")) return "STRICT_REJECT";
            double s = V142StrictScore(snap);
            if (s >= 80.0) return "STRICT_A_PLUS";
            if (s >= 68.0) return "STRICT_A";
            if (s >= 55.0) return "STRICT_B";
            return "STRICT_REJECT";
        }

        private string V142StrictTradePlan(BarOfSnapshot snap)
        {
            // A plan is produced only for a directional, tradable candidate with a strict score of
            // at least 55.
            if (V142StrictGrade(snap) == "STRICT_REJECT") return "NO_TRADE";
            return V140TradePlan(snap);
        }

        private string V142SetupDNA(BarOfSnapshot snap)
        {
            // Joins the edge DNA, best event, stack, delta role and path label into one
            // pipe-separated key.
            return V142EdgeDNA(snap) + "|" + V138BestEventName(snap) + "|" + V139EventStackTag(snap) + "|" + V139DeltaRole(snap) + "|" + V140PathQuality(snap);
        }

        private string V142Reason(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            // Each field calls its scorer again, so the strict score and candidate are recomputed
            // several times per call.
            return "Rank=" + V142EdgeRank(snap)
                + "|Dom=" + Math.Round(V142EdgeDominance(snap), 1)
                + "|Loc=" + Math.Round(V142LocationContribution(snap), 1)
                + "|Abs=" + Math.Round(V142AbsContribution(snap), 1)
                + "|A=" + Math.Round(V142AContribution(snap), 1)
                + "|Delta=" + Math.Round(V142DeltaContribution(snap), 1)
                + "|Stack=" + Math.Round(V142StackContribution(snap), 1)
                + "|Strict=" + V142StrictCandidate(snap)
                + "|Score=" + Math.Round(V142StrictScore(snap), 1)
                + "|Grade=" + V142StrictGrade(snap);
        }
        #endregion
    }
}
