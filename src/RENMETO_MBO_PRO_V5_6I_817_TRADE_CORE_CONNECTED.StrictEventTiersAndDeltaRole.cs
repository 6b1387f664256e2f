/*
 * Scores order-flow events for one bar snapshot and turns them into a best event, a direction, a
 * setup label, a quality score and pipe-separated audit text. V138PickBestEvent keeps the
 * highest-scoring event among absorption, A tier, aggression failure, strict sweep, iceberg,
 * imbalance and tape reconstruction. The _BUY/_SELL suffix of that event gives the direction,
 * which is flipped for reversal events. V138CandidateScore blends the event score with location
 * weight and context score, and V139SetupQuality adds delta-role and event-stack influences on
 * top. Nothing is cached: each helper recomputes from snap and the shared unifiedContext, so the
 * text builders rerun the event selection many times per call.
 */
#region Using declarations
using System;
using System.Collections.Generic;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V138 strict event tiers
        /// <summary>
        /// Base weight is 70 for LOWER_EDGE or UPPER_EDGE, 60 for CORE_EDGE and 45 for any other
        /// class except NO_TRADE_LOCATION, which returns 0. Edge quality, first touch and distance
        /// then add or subtract, and the result is clamped to 0..100.
        /// </summary>
        private double V138LocationWeight(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            string loc = V138LocationClass(snap);
            if (loc == "NO_TRADE_LOCATION") return 0.0;
            double w = loc == "LOWER_EDGE" || loc == "UPPER_EDGE" ? 70.0 : loc == "CORE_EDGE" ? 60.0 : 45.0;
            string q = V138EdgeQualityText();
            // A_PLUS anywhere in the text wins over a trailing _A; the two bonuses never stack.
            if (q.IndexOf("A_PLUS") >= 0) w += 15.0;
            else if (q.EndsWith("_A")) w += 8.0;
            if (unifiedContext.V88FirstTouch) w += 8.0;
            // A NaN distance leaves the weight unchanged. For example, LOWER_EDGE + A_PLUS + first
            // touch + 2 ticks gives 70+15+8+7 = 100, while CORE_EDGE at 10 ticks gives 60-10 = 50.
            double dist = unifiedContext.EdgeDistanceTicks;
            if (!double.IsNaN(dist))
            {
                if (dist <= 3.0) w += 7.0;
                else if (dist > 8.0) w -= 10.0;
            }
            return V136Clamp(w, 0.0, 100.0);
        }

        private string V138AbsTier(BarOfSnapshot snap)
        {
            // Without real absorption the tier is ABS_NONE whatever the model score; otherwise
            // bands are 75 and above for T1, 60 for T2 and 45 for T3.
            if (snap == null || !V137HasRealAbsorption()) return "ABS_NONE";
            double s = V136AbsModelScore(snap);
            if (s >= 75.0) return "ABS_T1";
            if (s >= 60.0) return "ABS_T2";
            if (s >= 45.0) return "ABS_T3";
            return "ABS_NONE";
        }

        private string V138ATier(BarOfSnapshot snap)
        {
            // Uses the same 75/60/45 bands on V136AModelScore, gated by V137HasRealBigTrade.
            if (snap == null || !V137HasRealBigTrade()) return "A_NONE";
            double s = V136AModelScore(snap);
            if (s >= 75.0) return "A_T1";
            if (s >= 60.0) return "A_T2";
            if (s >= 45.0) return "A_T3";
            return "A_NONE";
        }

        // A sweep only counts at a tradable edge; a lone sweep without a stack is discounted.
        private double V138StrictSweepScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null || !V137HasRealSweep() || !V136HasTradableEdge(snap)) return 0.0;
            double s = V137SweepModelScore(snap);
            // For example, a model score of 62 with an event stack of 1 drops to 52, below the 55
            // cutoff used by V138PickBestEvent and V139EventStackTag.
            if (unifiedContext.V132EventStack < 2) s -= 10.0;
            return V136Clamp(s, 0.0, 100.0);
        }

        /// <summary>
        /// An event replaces the current best only when its score is strictly higher, so ties keep
        /// the earlier checked one, from absorption first to tape reconstruction last. Iceberg,
        /// imbalance and tape reconstruction count only at a tradable edge.
        /// </summary>
        private string V138PickBestEvent(BarOfSnapshot snap, out double bestScore)
        {
            bestScore = 0.0;
            if (snap == null || unifiedContext == null) return "NO_EVENT";
            bool edge = V136HasTradableEdge(snap);
            string name = "NO_EVENT";
            double s;
            string absTier = V138AbsTier(snap);
            // The score is computed inside the condition, and only when the tier is not NONE. A
            // side below 0 gives _SELL, so a side of 0 is labelled _BUY.
            if (absTier != "ABS_NONE" && (s = V136AbsModelScore(snap)) > bestScore) { bestScore = s; name = absTier + (V137AbsorptionSide() < 0 ? "_SELL" : "_BUY"); }
            string aTier = V138ATier(snap);
            if (aTier != "A_NONE" && (s = V136AModelScore(snap)) > bestScore) { bestScore = s; name = aTier + (V137BigTradeSide() < 0 ? "_SELL" : "_BUY"); }
            // Aggression failure needs at least 45 and the strict sweep at least 55 before it can
            // compete.
            if ((s = V137AggFailModelScore(snap)) >= 45.0 && s > bestScore) { bestScore = s; name = V137AggressionFailureSide() < 0 ? "AGG_FAIL_SELL" : "AGG_FAIL_BUY"; }
            if ((s = V138StrictSweepScore(snap)) >= 55.0 && s > bestScore) { bestScore = s; name = V137SweepSide() < 0 ? "SWP_STRICT_SELL" : "SWP_STRICT_BUY"; }
            if (edge && V137HasRealIceberg() && (s = V136IceModelScore(snap)) > bestScore) { bestScore = s; name = V137IcebergSide() < 0 ? "ICE_EDGE_SELL" : "ICE_EDGE_BUY"; }
            if (edge && V137HasRealImbalance() && (s = V136ImbalanceModelScore(snap)) > bestScore) { bestScore = s; name = V137ImbalanceSide() < 0 ? "IMB_STACK_EDGE_SELL" : "IMB_STACK_EDGE_BUY"; }
            if (edge && unifiedContext.V80TapeReconSide != 0 && (s = V136TapeReconModelScore(snap)) > bestScore) { bestScore = s; name = unifiedContext.V80TapeReconSide < 0 ? "TRECON_EDGE_SELL" : "TRECON_EDGE_BUY"; }
            // A best score under 1 is treated as no event and reported as 0.
            if (bestScore < 1.0) { bestScore = 0.0; return "NO_EVENT"; }
            return name;
        }

        private string V138BestEventName(BarOfSnapshot snap)
        {
            double score;
            // Name and score come from separate full selections, and both depend only on the same
            // snap and context.
            return V138PickBestEvent(snap, out score);
        }

        private double V138EventScore(BarOfSnapshot snap)
        {
            double score;
            V138PickBestEvent(snap, out score);
            return score;
        }

        private bool V138IsReversalEvent(string eventName)
        {
            return V137IsReversalEvent(eventName);
        }

        private int V138CandidateDirection(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0;
            string name = V138BestEventName(snap);
            // Names without a _BUY or _SELL suffix, such as NO_EVENT, give direction 0.
            int side = name.EndsWith("_BUY") ? 1 : name.EndsWith("_SELL") ? -1 : 0;
            if (side == 0) return 0;
            // Reversal events trade against the event side, so a *_SELL reversal event yields the
            // side V137OppositeSide returns for -1.
            return V138IsReversalEvent(name) ? V137OppositeSide(side) : side;
        }

        private double V138CandidateScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            double raw = V138EventScore(snap);
            // With no event the score is 0, and no bonuses are applied.
            if (raw <= 0.0) return 0.0;
            // For example, raw 70, location 78 and context 60 give 35 + 23.4 + 12 = 70.4. A stack
            // of 2 adds 8 for 78.4, and both tiers present add 6 for 84.4, before the clamp to
            // 0..100.
            double score = raw * 0.50 + V138LocationWeight(snap) * 0.30 + V137ContextScore(snap) * 0.20;
            if (unifiedContext.V132EventStack >= 2) score += 8.0;
            if (V138AbsTier(snap) != "ABS_NONE" && V138ATier(snap) != "A_NONE") score += 6.0;
            if (!V136HasTradableEdge(snap)) score -= 25.0;
            if (V138CandidateDirection(snap) == 0) score -= 15.0;
            return V136Clamp(score, 0.0, 100.0);
        }

        private string V138SetupCandidate(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "WAIT";
            string name = V138BestEventName(snap);
            // Checks run in order: real event, tradable edge, direction, then the score of 55,
            // below which only a WATCH label is given.
            if (name == "NO_EVENT") return "WAIT_NO_REAL_EVENT";
            if (!V136HasTradableEdge(snap)) return "WAIT_NO_EDGE";
            int side = V138CandidateDirection(snap);
            if (side == 0) return "WAIT_NO_DIRECTION";
            if (V138CandidateScore(snap) < 55.0) return side > 0 ? "WATCH_LONG" : "WATCH_SHORT";
            // The ICE prefix is checked before the reversal test, so iceberg names are never
            // labelled FAILED_AUCTION.
            if (name.StartsWith("ICE")) return side > 0 ? "ICE_CONFIRM_LONG" : "ICE_CONFIRM_SHORT";
            if (V138IsReversalEvent(name)) return side > 0 ? "FAILED_AUCTION_LONG" : "FAILED_AUCTION_SHORT";
            return side > 0 ? "CONTINUATION_LONG" : "CONTINUATION_SHORT";
        }

        private string V138ResearchKey(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            double score = V138CandidateScore(snap);
            // The 55 VALID cutoff matches the WATCH threshold in V138SetupCandidate.
            string grade = score >= 75.0 ? "ELITE" : score >= 55.0 ? "VALID" : "WEAK";
            return V138SetupCandidate(snap) + "|" + V138BestEventName(snap) + "|" + V138LocationClass(snap) + "|" + V138EdgeText() + "|" + grade;
        }

        private string V138Reason(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            return "Best=" + V138BestEventName(snap)
                + "|EventScore=" + Math.Round(V138EventScore(snap), 1)
                + "|Loc=" + V138LocationClass(snap)
                + "|LocW=" + Math.Round(V138LocationWeight(snap), 1)
                + "|AbsTier=" + V138AbsTier(snap)
                + "|ATier=" + V138ATier(snap)
                + "|SwpStrict=" + Math.Round(V138StrictSweepScore(snap), 1)
                + "|Candidate=" + V138SetupCandidate(snap)
                + "|CandidateScore=" + Math.Round(V138CandidateScore(snap), 1);
        }
        #endregion

        #region V139 delta role and event stack
        private string V139LocationTier(BarOfSnapshot snap)
        {
            // Bands on the 0..100 location weight; a weight under 40 gives LOC_NONE.
            double w = V138LocationWeight(snap);
            if (w >= 80.0) return "LOC_T1";
            if (w >= 60.0) return "LOC_T2";
            if (w >= 40.0) return "LOC_T3";
            return "LOC_NONE";
        }

        // How the bar delta relates to the candidate direction and the best event.
        private string V139DeltaRole(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "DELTA_NO_CONTEXT";
            int dir = V138CandidateDirection(snap);
            if (dir == 0) return "DELTA_NO_DIRECTION";
            double delta = snap.Delta;
            // When the absolute delta is under 50, the role is DELTA_LIGHT before the reversal
            // branch is reached.
            if (Math.Abs(delta) < 50.0) return "DELTA_LIGHT";
            int deltaSide = delta > 0 ? 1 : -1;
            int barSide = snap.Close > snap.Open ? 1 : snap.Close < snap.Open ? -1 : 0;
            bool reversal = V138IsReversalEvent(V138BestEventName(snap));
            if (reversal)
            {
                // A reversal whose delta opposes the direction while the bar does not close
                // against it counts as a failure fade. For example, dir +1, delta -120 and close
                // at or above open give this result.
                if (deltaSide == -dir && barSide != -dir) return "DELTA_FAILURE_FADE";
                if (deltaSide == dir) return "DELTA_REVERSAL_CONFIRM";
                return "DELTA_AGAINST";
            }
            // In continuation, only delta on the direction's side confirms, and anything else is
            // DELTA_AGAINST.
            if (deltaSide == dir) return "DELTA_CONTINUATION_CONFIRM";
            return "DELTA_AGAINST";
        }

        private double V139DeltaInfluence(BarOfSnapshot snap)
        {
            if (snap == null) return 0.0;
            string role = V139DeltaRole(snap);
            // The size factor is |delta|/140 capped at 1. For example, delta 70 gives 0.5, so a
            // failure fade adds 12 and DELTA_AGAINST subtracts 11; other roles give 0.
            double size = Math.Min(1.0, Math.Abs(snap.Delta) / 140.0);
            if (role == "DELTA_FAILURE_FADE") return 8.0 + 8.0 * size;
            if (role == "DELTA_REVERSAL_CONFIRM") return 6.0 + 6.0 * size;
            if (role == "DELTA_CONTINUATION_CONFIRM") return 5.0 + 5.0 * size;
            if (role == "DELTA_LIGHT") return -4.0;
            if (role == "DELTA_AGAINST") return -8.0 - 6.0 * size;
            return 0.0;
        }

        private bool V139DeltaConfirm(BarOfSnapshot snap)
        {
            string role = V139DeltaRole(snap);
            // True for exactly the three confirming roles, and false for light, against,
            // no-direction and no-context roles.
            return role == "DELTA_FAILURE_FADE" || role == "DELTA_REVERSAL_CONFIRM" || role == "DELTA_CONTINUATION_CONFIRM";
        }

        private string V139EventStackTag(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NONE";
            List<string> parts = new List<string>();
            string abs = V138AbsTier(snap);
            if (abs != "ABS_NONE") parts.Add(abs);
            string a = V138ATier(snap);
            if (a != "A_NONE") parts.Add(a);
            // Sweep uses the strict score of 55 or more, while iceberg and imbalance are listed
            // here without the tradable-edge check that V138PickBestEvent applies.
            if (V138StrictSweepScore(snap) >= 55.0) parts.Add("SWP");
            if (V137HasAggressionFailure()) parts.Add("AGG_FAIL");
            if (V137HasRealIceberg()) parts.Add("ICE");
            if (V137HasRealImbalance()) parts.Add("IMB");
            if (unifiedContext.V80TapeReconSide != 0) parts.Add("TRECON");
            return parts.Count == 0 ? "NONE" : string.Join("+", parts.ToArray());
        }

        private double V139EventInfluence(BarOfSnapshot snap)
        {
            string stack = V139EventStackTag(snap);
            // No tag contains '+', so the split count equals the number of stacked parts. Three or
            // more parts add 15, two add 10, one adds 4, and none subtracts 10.
            int n = stack == "NONE" ? 0 : stack.Split('+').Length;
            if (n >= 3) return 15.0;
            if (n == 2) return 10.0;
            if (n == 1) return 4.0;
            return -10.0;
        }

        private double V139SetupQuality(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            // For example, candidate 70.4 plus a 12-point failure fade plus 10 for two stacked
            // events gives 92.4, clamped to 0..100.
            return V136Clamp(V138CandidateScore(snap) + V139DeltaInfluence(snap) + V139EventInfluence(snap), 0.0, 100.0);
        }

        private string V139CandidateOutcomeTag(BarOfSnapshot snap)
        {
            if (snap == null) return "NO_CANDIDATE";
            int dir = V138CandidateDirection(snap);
            if (dir == 0) return "NO_CANDIDATE";
            // Stays PENDING until a snapshot exists five bars ahead; the 10- and 20-bar MFE/MAE
            // lookups run once it does.
            if (snapshots == null || !snapshots.ContainsKey(snap.BarIndex + 5)) return "PENDING";
            double mfe10 = V134OutcomeMfeTicks(snap, 10, dir), mae10 = V134OutcomeMaeTicks(snap, 10, dir);
            double mfe20 = V134OutcomeMfeTicks(snap, 20, dir), mae20 = V134OutcomeMaeTicks(snap, 20, dir);
            // Checks go from the strongest to the weakest. For example, mfe20 25, mae20 12, mfe10
            // 11 and mae10 6 fail the first test and return WIN10_CLEAN.
            if (mfe20 >= 20.0 && mae20 <= 10.0) return "WIN20_CLEAN";
            if (mfe10 >= 10.0 && mae10 <= 10.0) return "WIN10_CLEAN";
            if (mfe20 >= 20.0) return "WIN20_DIRTY";
            if (mfe10 >= 10.0) return "WIN10_DIRTY";
            // FAIL10 is reported only when neither win threshold was reached.
            if (mae10 >= 10.0) return "FAIL10";
            return "FLAT_OR_NO_EDGE";
        }

        private string V139FusionAudit(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            // Each part recomputes its value, so the direction and quality shown come from fresh
            // selections on the same snap.
            return "Loc=" + V139LocationTier(snap)
                + "|Abs=" + V138AbsTier(snap)
                + "|A=" + V138ATier(snap)
                + "|Delta=" + V139DeltaRole(snap)
                + "|Stack=" + V139EventStackTag(snap)
                + "|Dir=" + V134SideName(V138CandidateDirection(snap))
                + "|Q=" + Math.Round(V139SetupQuality(snap), 1);
        }

        private string V139Reason(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            // Includes the forward outcome tag, so the text for a bar changes from PENDING once
            // five later snapshots exist.
            return "Candidate=" + V138SetupCandidate(snap)
                + "|Quality=" + Math.Round(V139SetupQuality(snap), 1)
                + "|DeltaRole=" + V139DeltaRole(snap)
                + "|DeltaInf=" + Math.Round(V139DeltaInfluence(snap), 1)
                + "|EventInf=" + Math.Round(V139EventInfluence(snap), 1)
                + "|Stack=" + V139EventStackTag(snap)
                + "|Outcome=" + V139CandidateOutcomeTag(snap);
        }
        #endregion
    }
}
