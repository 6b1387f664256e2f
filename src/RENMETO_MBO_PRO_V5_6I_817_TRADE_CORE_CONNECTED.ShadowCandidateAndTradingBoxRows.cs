/*
 * Writes shadow research rows describing hypothetical long and short entries, and draws risk lines
 * for trading boxes. Several detectors decide whether a bar qualifies: liquidity
 * sweep-and-reclaim, passive defense at an edge, exhaustion fades, and session/level trading
 * boxes. Each qualifying case goes through V315WriteCandidateRow, which resolves an entry plan,
 * evaluates its outcome, counts vetoes, scores direction and appends one fixed-order row to
 * v312ShadowCandidateMarkerWriter. Mirror variants write the same candidate once per side. The
 * strict G5 and box builders write the detected side, and boxes can add a non-rendered opposite
 * row. The risk-line method is separate from the writers: it draws a stop line and two target
 * lines and returns a summary string.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V315 / V316 / V318 generalized shadow candidate rows
        // One row of the shadow candidate marker matrix for one side.
        private void V315WriteCandidateRow(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType, int side,
            string candidateId, string candidateFamily, string decisionState, string entryModel, int stopTicks, int targetTicks,
            string eventHint, string markerText, string auditReason, bool renderEnabled)
        {
            // Nothing is written without the writer, a source bar, and a side of +1 or -1.
            if (v312ShadowCandidateMarkerWriter == null || src == null || side == 0) return;
            string session = V304SessionPhase(src.Time);
            string edgeTag = a != null ? (a.EdgeTag ?? "NO_EDGE") : "NO_EDGE";
            V304EntryPlan plan = V304ResolveEntryPlan(src, side, entryModel);
            // An untriggered plan is not evaluated; the row then carries NOT_TRIGGERED and the
            // default values of the other truth fields.
            V304TruthResult t = plan.Triggered ? V304EvaluateTruthFromEntry(plan.EntryBar, plan.EntryPrice, side, 120, stopTicks, targetTicks) : new V304TruthResult { Outcome = "NOT_TRIGGERED" };
            string vetoFlags; int vetoN = V311VetoFlags(src, f, a, side, out vetoFlags);
            // The evidence-family result times 20 plus the HTF alignment times 10, with the
            // near-edge flag set when the edge is at most 10 ticks away; a result of 3 with
            // alignment 1 gives 70. A null feature snapshot scores 0, which only passes if
            // V315MinDirectionalScore is 0 or less.
            double dirScore = f == null ? 0.0 : V353IndependentEvidenceFamilies(f, side, V304EdgeDistanceTicks(src, a) <= 10.0) * 20.0 + V311HtfAlign(a, side) * 10.0;
            // A row is marker-eligible only when all of these hold: the caller allows rendering,
            // general markers are on, the score clears the minimum, no veto fired, and the plan
            // triggered if only triggered entries may render. The row is written either way.
            bool markerEligible = renderEnabled && V315ShowGeneralSetupShadowMarkers && dirScore >= V315MinDirectionalScore && vetoN == 0 && (plan.Triggered || !V315OnlyRenderTriggeredEntries);
            // A KEEP or WATCH prefix picks the tier; anything else, null included, becomes
            // SHADOW_RESEARCH.
            string tier = (decisionState ?? "").StartsWith("KEEP", StringComparison.Ordinal) ? "SHADOW_KEEP" : (decisionState ?? "").StartsWith("WATCH", StringComparison.Ordinal) ? "SHADOW_WATCH" : "SHADOW_RESEARCH";
            // Column order must stay in step with the header whose count is passed to
            // V225WriteRow. The id column is the candidate id, L or S, and the bar index.
            // Untriggered plans write -1 for entry bar and bars-to-entry, and NaN for the entry
            // price.
            var row = new List<string>
            {
                V225ResearchSchemaVersion, v225ResearchRunId, candidateId + "_" + (side > 0 ? "L" : "S") + "_" + V225I(src.BarIndex), candidateFamily, tier, decisionState ?? "NONE",
                V225D(src.Time), V225I(src.BarIndex), V225T(src.Time), V225I(side), session, V304Regime(a, f), V311DayType(src, f, a), V304EdgeFamily(edgeTag), V304EdgeState(a),
                V225F(V304EdgeDistanceTicks(src, a)), dpType ?? "NONE", f != null ? (f.SetupFamily ?? "NONE") : "NONE", f != null ? (f.SetupCode ?? "NONE") : "NONE",
                entryModel, V225I(stopTicks), V225I(targetTicks), V225B(plan.Triggered), V225I(plan.Triggered ? plan.EntryBar : -1), V225I(plan.Triggered ? plan.EntryBar - src.BarIndex : -1),
                V225F(plan.Triggered ? plan.EntryPrice : double.NaN), V311Outcome(t), V225F(t.Mfe60), V225F(t.Mae60), V225F(t.Mfe120), V225F(t.Mae120), V225F(t.StressR),
                V225B(t.Outcome == "TP"), V225I(V311HtfAlign(a, side)), vetoFlags, V225I(vetoN), eventHint ?? "NONE", markerText ?? "", V225I(side), V225B(markerEligible), "0",
                auditReason ?? "NONE", "V315_GENERAL_DIRECTION_AWARE_SHADOW|MIRROR_BOTH_SIDES|NO_PRODUCTION"
            };
            V225WriteRow(v312ShadowCandidateMarkerWriter, row, v312ShadowCandidateMarkerHeaderCount, "V312_SHADOW_CANDIDATE_MARKER_MATRIX");
            v312ShadowCandidateMarkerRows++;
        }

        private void V315WriteMirrorCandidatePair(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType,
            string candidateId, string candidateFamily, string decisionState, string entryModel, int stopTicks, int targetTicks,
            string eventHint, string markerText, string auditReason)
        {
            // The render toggle comes from the id prefix. G5R_ ids start with G5, so they use the
            // G5 toggle, and an id with no G1 to G7 prefix always allows rendering.
            bool render = candidateId.StartsWith("G1", StringComparison.Ordinal) ? V315RenderG1HvnReaction
                : candidateId.StartsWith("G2", StringComparison.Ordinal) ? V315RenderG2PocSweepReclaim
                : candidateId.StartsWith("G3", StringComparison.Ordinal) ? V315RenderG3FpFailEdgeResponse
                : candidateId.StartsWith("G4", StringComparison.Ordinal) ? V315RenderG4AggressionFailure
                : candidateId.StartsWith("G5", StringComparison.Ordinal) ? V315RenderG5LiquidityMitigationMtf
                : candidateId.StartsWith("G6", StringComparison.Ordinal) ? V316RenderG6PassiveDefenseEdge
                : candidateId.StartsWith("G7", StringComparison.Ordinal) ? V316RenderG7ExhaustionFade : true;
            // Both rows share every input except the side and the L or S suffix on the marker
            // text; eligibility is still decided per row.
            V315WriteCandidateRow(src, f, a, dpType, 1, candidateId, candidateFamily, decisionState, entryModel, stopTicks, targetTicks, eventHint, markerText + " L", auditReason, render);
            V315WriteCandidateRow(src, f, a, dpType, -1, candidateId, candidateFamily, decisionState, entryModel, stopTicks, targetTicks, eventHint, markerText + " S", auditReason, render);
        }

        // Sweep of the liquidity extreme of the lookback, reclaimed within the mitigation window.
        private int V315LiquiditySweepReclaimSide(BarOfSnapshot src)
        {
            if (src == null || TickSize <= 0) return 0;
            // The reference range covers offsets mit+1 through look, older than the mitigation
            // window; the recent extremes cover the current bar and offsets 1 through mit. If look
            // does not exceed mit, or no snapshot in the range is found, the method returns 0.
            int look = Math.Max(5, V315LiquidityLookbackBars), mit = Math.Max(1, V315MitigationLookbackBars);
            double hi = double.MinValue, lo = double.MaxValue;
            for (int off = mit + 1; off <= look; off++)
            {
                BarOfSnapshot p;
                if (!V332TryGetSnap(src.BarIndex - off, out p)) continue;
                hi = Math.Max(hi, p.High); lo = Math.Min(lo, p.Low);
            }
            if (hi == double.MinValue) return 0;
            double recentLo = src.Low, recentHi = src.High;
            for (int off = 1; off <= mit; off++)
            {
                BarOfSnapshot p;
                if (!V332TryGetSnap(src.BarIndex - off, out p)) continue;
                recentLo = Math.Min(recentLo, p.Low); recentHi = Math.Max(recentHi, p.High);
            }
            // Example with TickSize 0.25, sweep 2 and reclaim 1 against a range low of 5000.00: a
            // recent low at or below 4999.50 plus a close at or above 5000.25 is a long sweep.
            // When both sides qualify, or neither does, the result is 0.
            bool longSweep = recentLo <= lo - V315SweepTicks * TickSize && src.Close >= lo + V315ReclaimTicks * TickSize;
            bool shortSweep = recentHi >= hi + V315SweepTicks * TickSize && src.Close <= hi - V315ReclaimTicks * TickSize;
            return longSweep == shortSweep ? 0 : longSweep ? 1 : -1;
        }

        private void V315WriteLiquidityMitigationMtfRows(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType)
        {
            int side = V315LiquiditySweepReclaimSide(src);
            if (side == 0) return;
            // With V315RequireMtfMomentumForMitigation on, a null audit or an Htf15Side other than
            // the sweep side skips the row.
            if (V315RequireMtfMomentumForMitigation && (a == null || a.Htf15Side != side)) return;
            // Near-edge is always passed as true here, and the 10-point bonus needs Htf15Side to
            // equal the side; for example, a result of 2 with that match gives 50.
            double score = f == null ? 0.0 : V353IndependentEvidenceFamilies(f, side, true) * 20.0 + (a != null && a.Htf15Side == side ? 10.0 : 0.0);
            if (score < V315MinLiquidityMitigationScore) return;
            // Only the detected side is written, with 30 and 60 as the stop and target tick
            // arguments.
            V315WriteCandidateRow(src, f, a, dpType, side, "G5_LIQUIDITY_MITIGATION_MTF", "GENERAL_LIQUIDITY_SWEEP_MITIGATION_MTF", "WATCH_RESEARCH_SHADOW_V316",
                "SWEEP_RECLAIM_ENTRY", 30, 60, "SWEEP" + V315SweepTicks + "|RECLAIM" + V315ReclaimTicks + "|MTF_ALIGNED", "G5 LIQ MTF",
                "V316_G5_STRICT|SCORE=" + V225F(score) + "|SHADOW_ONLY|NO_PRODUCTION", V315RenderG5LiquidityMitigationMtf);
        }

        private void V316WriteLiquidityMitigationRelaxedLifecycleRows(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType)
        {
            if (!V316EnableG5RelaxedLifecycleLedger) return;
            int side = V315LiquiditySweepReclaimSide(src);
            if (side == 0) return;
            // The detected side only gates the call and is recorded in the event hint. No HTF
            // check or score minimum applies before writing, and both sides go through the mirror
            // pair.
            V315WriteMirrorCandidatePair(src, f, a, dpType, "G5R_LIQUIDITY_MITIGATION_RELAXED", "GENERAL_LIQUIDITY_SWEEP_MITIGATION_RELAXED",
                "WATCH_RESEARCH_MIRROR_SHADOW_V316", "SWEEP_RECLAIM_ENTRY", 30, 60, "SWEEP_RECLAIM_SIDE=" + V225I(side) + "|NO_MTF_REQUIRED|LIFECYCLE_LEDGER",
                "G5R LIQ", "V316_G5_RELAXED_LIFECYCLE|BOTH_SIDES_EXPORTED|SHADOW_ONLY|NO_PRODUCTION");
        }

        private void V316WritePassiveDefenseEdgeMirrorRows(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType, string session, string family, bool hasResearchEdge)
        {
            // Requires a feature snapshot and a research edge no more than 10 ticks away.
            if (src == null || f == null || !hasResearchEdge || V304EdgeDistanceTicks(src, a) > 10.0) return;
            bool abs = f.AbsorptionSide != 0 && f.AbsorptionScore >= V316PassiveDefenseAbsMinScore;
            // Either absorption or an imbalance, diagonal or stacked, at or above its minimum is
            // enough. The side values are only tested for being non-zero, since both sides are
            // written anyway.
            bool imb = (f.DiagonalSide != 0 && f.DiagonalScore >= V316PassiveDefenseImbMinScore) || (f.V294StackedImbalanceSide != 0 && f.V294StackedImbalanceScore >= V316PassiveDefenseImbMinScore);
            if (!abs && !imb) return;
            // The event hint lists only the signals that fired, so an imbalance-only case starts
            // with |IMB.
            V315WriteMirrorCandidatePair(src, f, a, dpType, "G6_PASSIVE_DEFENSE_" + family + "_" + session, "GENERAL_PASSIVE_DEFENSE_EDGE_" + family,
                "WATCH_RESEARCH_MIRROR_SHADOW_V316", "FAILED_RESPONSE_RECLAIM", 30, 60,
                (abs ? "ABS" + V225F(V316PassiveDefenseAbsMinScore) : "") + (imb ? "|IMB" + V225F(V316PassiveDefenseImbMinScore) : "") + "|EDGE<=10|MIRROR_AUDIT_REQUIRED",
                "G6 " + family + " PD", "V317_CRUX_PASSIVE_DEFENSE|BOTH_SIDES_EXPORTED|NO_TREND_BIAS|SHADOW_ONLY|NO_PRODUCTION");
        }

        private void V316WriteExhaustionFadeMirrorRows(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType, string session, string family)
        {
            if (src == null || f == null) return;
            bool tape = f.V294TapeSequenceSide != 0 && f.V294TapeSequenceScore >= V316ExhaustionFadeTapeSeqMinScore;
            bool agf = f.AggressionFailureSide != 0 && f.AggressionFailureScore >= V316ExhaustionFadeAggFailMinScore;
            bool exh = (f.ExhaustionSide != 0 && f.ExhaustionScore >= 55.0) || (f.V294ExtremeFailureSide != 0 && f.V294ExtremeFailureScore >= 55.0);
            // Exhaustion is required, from either the exhaustion score or the extreme-failure
            // score at 55 or more. At least one of tape sequence or aggression failure must also
            // hold.
            if (!exh || (!tape && !agf)) return;
            V315WriteMirrorCandidatePair(src, f, a, dpType, "G7_EXHAUSTION_FADE_" + session, "GENERAL_EXHAUSTION_FADE_" + family,
                "WATCH_RESEARCH_MIRROR_SHADOW_V316", "RESPONSE_BREAK", 30, 60,
                (tape ? "TSEQ" + V225F(V316ExhaustionFadeTapeSeqMinScore) : "") + (agf ? "|AGF" + V225F(V316ExhaustionFadeAggFailMinScore) : "") + "|EXHAUSTION|MIRROR_AUDIT_REQUIRED",
                "G7 EXH FADE", "V317_CRUX_EXHAUSTION_FADE|BOTH_SIDES_EXPORTED|NO_TREND_BIAS|SHADOW_ONLY|NO_PRODUCTION");
        }

        private void V318WriteConfirmedTradingBoxRows(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType, string session, string family, bool hasResearchEdge)
        {
            if (!V318EnableTradingBoxBuilder || src == null || f == null || !hasResearchEdge) return;
            string box = null; int side = 0; bool show = false;
            // Boxes are tried in order A to E, and the first whose session and level family match
            // is chosen. When box A matches on session and family but neither its extreme-failure
            // test nor its delta-POC test holds, no later box is tried and nothing is written.
            if (V318EnableBoxAAfterHoursVwapU1Short && session == "AFTER_HOURS" && family == "VWAP_U1")
            {
                bool ext = f.V294ExtremeFailureSide < 0 && f.V294ExtremeFailureScore >= V318CoxAExtFailMinScore;
                bool dp = f.DeltaPocSide < 0 && Math.Abs(f.DeltaPocShiftTicks) >= V318CoxADpMinShiftTicks;
                if (ext || dp) { box = "BOX_A_AFTERHOURS_VWAPU1_SHORT"; side = -1; show = V318CShowBoxAOnChart; }
            }
            else if (V318EnableBoxBNyLateHvnShort && session == "NY_LATE" && family == "HVN") { box = "BOX_B_NYLATE_HVN_SHORT"; side = -1; show = V318CShowBoxBOnChart; }
            else if (V318EnableBoxCAsiaPocValLong && V319SessionIsAsia(session) && (family == "POC" || family == "VAL")) { box = "BOX_C_ASIA_POC_VAL_LONG"; side = 1; show = V318CShowBoxCOnChart; }
            else if (V318EnableBoxDNyMidVwapL1PocShort && session == "NY_MID" && (family == "VWAP_L1" || family == "POC")) { box = "BOX_D_NYMID_" + family + "_SHORT"; side = -1; show = family == "POC" ? V318CShowBoxDPocOnChart : V318CShowBoxDVwapL1OnChart; }
            else if (V318EnableBoxELondonHvnLong && session == "LONDON" && family == "HVN") { box = "BOX_E_LONDON_HVN_LONG"; side = 1; show = V318CShowBoxEOnChart; }
            if (box == null) return;
            // Scored the same way as the candidate row, with near-edge forced true; a result of 2
            // with alignment 1 gives 50.
            double score = V353IndependentEvidenceFamilies(f, side, true) * 20.0 + V311HtfAlign(a, side) * 10.0;
            if (score < V318CoxMinDirectionalScore) return;
            // The confirmed side renders only when both the global chart switch and the box's own
            // toggle are on.
            bool render = V318RenderTradingBoxChartMarkers && show;
            V315WriteCandidateRow(src, f, a, dpType, side, box, "V318_CONFIRMED_TRADING_BOX", "CONFIRMED_BOX_SIDE", "NEXT_OPEN", 30, 60,
                "COX" + V225F(V318CoxMinDirectionalScore) + "|SCORE=" + V225F(score), box.Replace("_", " "), "V318_TRADING_BOX|CONFIRMED_SIDE_ONLY|SHADOW_ONLY", render);
            // When V318ShowOnlyConfirmedBoxSideOnChart is off, the opposite side is also written
            // as a MIRROR_BOX_SIDE row that is never rendered. When it is on, no mirror row is
            // written at all.
            if (!V318ShowOnlyConfirmedBoxSideOnChart)
                V315WriteCandidateRow(src, f, a, dpType, -side, box, "V318_CONFIRMED_TRADING_BOX", "MIRROR_BOX_SIDE", "NEXT_OPEN", 30, 60,
                    "MIRROR_OF_CONFIRMED_SIDE", box.Replace("_", " "), "V318_TRADING_BOX|MIRROR_SIDE|SHADOW_ONLY", false);
        }
        #endregion

        #region V318C trading-box risk lines
        private void V318CDrawTradingBoxRiskLines(string tag, int barsAgo, int side, double entryPrice, double stopPrice, int firstTargetTicks, int secondTargetTicks, Brush brush, out string riskInfo)
        {
            riskInfo = "NO_RISK";
            // A zero side, a non-positive tick size or a NaN entry draws nothing and leaves
            // riskInfo as NO_RISK.
            if (side == 0 || TickSize <= 0 || double.IsNaN(entryPrice)) return;
            // A NaN stop is placed V318CMaxResearchRiskTicks ticks (at least 1) behind the entry,
            // on the losing side.
            if (double.IsNaN(stopPrice)) stopPrice = entryPrice - side * Math.Max(1, V318CMaxResearchRiskTicks) * TickSize;
            double riskTicks = Math.Abs(entryPrice - stopPrice) / TickSize;
            double t1 = entryPrice + side * firstTargetTicks * TickSize;
            double t2 = entryPrice + side * secondTargetTicks * TickSize;
            // Lines run from barsAgo to six bars later, clamped at the current bar. The fixed tag
            // suffixes mean a repeat call with the same tag redraws the same three lines.
            int end = Math.Max(0, barsAgo - 6);
            Draw.Line(this, tag + "_SL", false, barsAgo, stopPrice, end, stopPrice, Brushes.Red, DashStyleHelper.Dash, 1);
            Draw.Line(this, tag + "_T1", false, barsAgo, t1, end, t1, brush, DashStyleHelper.Dot, 1);
            Draw.Line(this, tag + "_T2", false, barsAgo, t2, end, t2, brush, DashStyleHelper.Dot, 1);
            // R1 divides the first target by the risk, with the risk floored at one tick. Example:
            // TickSize 0.25, long entry 5000.00 and stop 4997.50 give 10 ticks of risk. Targets of
            // 20 and 40 ticks then sit at 5005.00 and 5010.00, and R1 is 2.
            riskInfo = "RISK=" + V225F(riskTicks) + "T|T1=" + firstTargetTicks + "T|T2=" + secondTargetTicks + "T|R1=" + V225F(firstTargetTicks / Math.Max(1.0, riskTicks));
        }
        #endregion
    }
}
