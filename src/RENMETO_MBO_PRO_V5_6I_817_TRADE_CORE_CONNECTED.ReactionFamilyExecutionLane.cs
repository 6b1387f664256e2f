/*
 * Turns one bar snapshot into string labels and scores for its reaction, setup family, event
 * stack, action, execution grade and research lane. V150ReactionV2 maps the raw reaction state and
 * grades rejections by wick and by distance from the unified context's edge price.
 * V150ExecutionScore adds reaction and stack bonuses to 70% of the blended ProX score, and
 * V150ExecutionGrade cuts that score into bands. V150FinalDNA and V150Reason join the parts with
 * pipes, recomputing each one on every call.
 */
#region Using declarations
using System;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V150 reaction v2, family v2 and execution lane
        private string V150ReactionV2(BarOfSnapshot snap)
        {
            // A missing input returns "NA". TickSize must be positive because the wick and the
            // distance are divided by it.
            if (snap == null || unifiedContext == null || TickSize <= 0) return "NA";
            string r = V146ReactionState(snap);
            if (r.StartsWith("ACCEPT")) return "ACCEPT_OR_BREAK";
            if (r.StartsWith("EDGE_TEST")) return "EDGE_TEST";
            if (r == "EDGE_APPROACH") return "EDGE_APPROACH";
            if (!r.StartsWith("REJECT")) return "NO_REACTION";
            if (r.EndsWith("_RT")) return "REJECT_RETEST";
            // Any REJECT state that does not start with REJECT_UP is treated as downward, side -1.
            int side = r.StartsWith("REJECT_UP") ? 1 : -1;
            // The wick is measured in ticks on the rejection side; for side 1 it is the body
            // bottom minus the low. Example: open 100.50, close 101.00, low 100.00 and tick 0.25
            // give 2 ticks.
            double wick = side > 0 ? (Math.Min(snap.Open, snap.Close) - snap.Low) / TickSize : (snap.High - Math.Max(snap.Open, snap.Close)) / TickSize;
            double away = Math.Abs(snap.Close - unifiedContext.EdgePrice) / TickSize;
            // A clean rejection needs both: a close at least 4 ticks from the edge and a wick of
            // at least 2 ticks. Failing that, a delta of at least 50 in the rejection direction
            // gives REJECT_DELTA.
            if (away >= 4.0 && wick >= 2.0) return "REJECT_CLEAN";
            if (snap.Delta * side > 0.0 && Math.Abs(snap.Delta) >= 50.0) return "REJECT_DELTA";
            return "REJECT_SOFT";
        }

        private string V150SetupFamilyV2(BarOfSnapshot snap)
        {
            string family = V148CompositeFamily(snap);
            if (family.StartsWith("VWAP_REACTION_HTF") || family.StartsWith("VWAP_BAND_REACTION_HTF")) return "HTF_VWAP_REACTION";
            return family;
        }

        private double V150ProXScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            // The weights 0.5, 0.3 and 0.2 sum to 1, so inputs in 0..100 keep the blend in range.
            // The clamp bounds any other input.
            return V136Clamp(V148CompositeScore(snap) * 0.5 + V145SmartAuctionScore(snap) * 0.3 + V139SetupQuality(snap) * 0.2, 0.0, 100.0);
        }

        private string V150TimeWindow(BarOfSnapshot snap)
        {
            return "TW_" + V192SessionPhase(snap);
        }

        private string V150StackMode(BarOfSnapshot snap)
        {
            string stack = V139EventStackTag(snap);
            if (stack == "NONE") return "STACK_NONE";
            bool rev = false, cont = false;
            foreach (string part in stack.Split('+'))
            {
                // SWP counts as reversal regardless of V146IsReversalEvent. Because of the else, a
                // part accepted by both helpers counts only as reversal.
                if (part == "SWP" || V146IsReversalEvent(part)) rev = true;
                else if (V146IsContinuationEvent(part)) cont = true;
            }
            if (rev && cont) return "STACK_MIXED";
            if (rev) return "STACK_REVERSAL";
            if (cont) return "STACK_CONTINUATION";
            return "STACK_OTHER";
        }

        private string V150ShadowMatrix(BarOfSnapshot snap)
        {
            return V152PlanMatrix(snap);
        }

        private string V150EdgeAction(BarOfSnapshot snap)
        {
            if (snap == null || V146InferDirection(snap) == 0) return "ACT_SKIP_NO_DIRECTION";
            string rx = V150ReactionV2(snap);
            if (rx == "ACCEPT_OR_BREAK") return "ACT_SKIP_ACCEPTANCE";
            string exec = V145ExecutionClass(snap);
            // EXEC_A_NOW with a soft rejection or no reaction falls through to ACT_OBSERVE.
            if (exec == "EXEC_A_NOW" && (rx == "REJECT_CLEAN" || rx == "REJECT_DELTA")) return "ACT_EXECUTE_READY";
            if (exec == "EXEC_B_RETEST" || rx == "REJECT_RETEST") return "ACT_WAIT_RETEST";
            if (exec == "RESEARCH_TESTABLE") return "ACT_RESEARCH_TEST";
            return "ACT_OBSERVE";
        }

        private double V150ExecutionScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            // Example: a ProX of 80 gives 56. Adding 12 for REJECT_CLEAN and 5 for a reversal
            // stack makes 73, which grades V150_EXEC_A.
            double s = V150ProXScore(snap) * 0.7;
            string rx = V150ReactionV2(snap);
            if (rx == "REJECT_CLEAN") s += 12.0;
            else if (rx == "REJECT_RETEST") s += 10.0;
            else if (rx == "REJECT_DELTA") s += 8.0;
            else if (rx == "REJECT_SOFT") s += 2.0;
            else if (rx == "ACCEPT_OR_BREAK") s -= 15.0;
            string mode = V150StackMode(snap);
            if (mode == "STACK_REVERSAL" || mode == "STACK_CONTINUATION") s += 5.0;
            else if (mode == "STACK_MIXED") s += 2.0;
            return V136Clamp(s, 0.0, 100.0);
        }

        private string V150ExecutionGrade(BarOfSnapshot snap)
        {
            double s = V150ExecutionScore(snap);
            if (s >= 82.0) return "V150_EXEC_A_PLUS";
            if (s >= 72.0) return "V150_EXEC_A";
            if (s >= 60.0) return "V150_EXEC_B";
            return "V150_EXEC_REJECT";
        }

        private string V150ResearchLane(BarOfSnapshot snap)
        {
            string family = V150SetupFamilyV2(snap);
            if (family == "FAMILY_NONE") return "LANE_IGNORE";
            // The checks run in order, so a 3DRIVE family that also has an HTF tag goes to
            // LANE_3DRIVE. HTF_VWAP_REACTION lands in LANE_HTF_AUCTION.
            if (family.IndexOf("3DRIVE") >= 0) return "LANE_3DRIVE";
            if (family == "FLOW_REACTION_NO_EDGE") return "LANE_FLOW_ONLY";
            if (family.EndsWith("_HTF") || family.StartsWith("HTF_")) return "LANE_HTF_AUCTION";
            return "LANE_CORE_AUCTION";
        }

        private string V150FinalDNA(BarOfSnapshot snap)
        {
            // Each part is recomputed here, so one call runs V150ReactionV2 three times and
            // V150StackMode twice.
            return V150SetupFamilyV2(snap) + "|" + V150ReactionV2(snap) + "|" + V150StackMode(snap) + "|" + V150TimeWindow(snap) + "|" + V150EdgeAction(snap) + "|" + V150ExecutionGrade(snap);
        }

        private string V150Reason(BarOfSnapshot snap)
        {
            // Unlike V150FinalDNA, this returns NO_CONTEXT on a null snapshot or context before
            // building anything.
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            return "Family=" + V150SetupFamilyV2(snap)
                + "|Rx=" + V150ReactionV2(snap)
                + "|ProX=" + Math.Round(V150ProXScore(snap), 1)
                + "|Exec=" + Math.Round(V150ExecutionScore(snap), 1)
                + "|Grade=" + V150ExecutionGrade(snap)
                + "|Action=" + V150EdgeAction(snap)
                + "|Lane=" + V150ResearchLane(snap)
                + "|Stack=" + V150StackMode(snap);
        }
        #endregion
    }
}
