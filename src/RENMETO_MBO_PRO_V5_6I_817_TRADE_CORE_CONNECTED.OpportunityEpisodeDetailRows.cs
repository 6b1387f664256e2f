/*
 * Writes research CSV rows for an opportunity episode. Each writer returns at once when its writer
 * is not open, builds a list of string columns in the header's fixed order, sends it through
 * V225WriteRow and bumps the matching row counter. Forward outcomes (MFE/MAE over 60 and 120 bars,
 * StressR) come from V304EvaluateTruthFromEntry and are recorded as future labels next to features
 * known at the bar. Several writers loop over fixed model or veto lists and write one row per
 * entry, so the column layout of each must stay in step with its header count. The V312 ledger
 * searches the three preceding bars for a failed aggression and writes at most one row per call.
 */
#region Using declarations
using System;
using System.Collections.Generic;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V311 opportunity-first research rows
        /// <summary>
        /// Maps a truth result to its outcome column. Null gives "NA", an empty outcome gives
        /// "NO_OUTCOME", and otherwise the stored outcome is used. Callers substitute a result
        /// whose outcome is "NOT_TRIGGERED" when an entry plan never fires.
        /// </summary>
        private string V311Outcome(V304TruthResult t)
        {
            if (t == null) return "NA";
            return string.IsNullOrEmpty(t.Outcome) ? "NO_OUTCOME" : t.Outcome;
        }

        /// <summary>
        /// Gives +1 when the 15-minute higher-timeframe side matches the trade side and -1 when it
        /// opposes it. It gives 0 when there is no audit, no HTF side or no trade side. For
        /// example, Htf15Side = -1 with side = 1 gives -1.
        /// </summary>
        private int V311HtfAlign(V221DecisionAudit a, int side)
        {
            int htf = a != null ? a.Htf15Side : 0;
            return htf == 0 || side == 0 ? 0 : (htf == side ? 1 : -1);
        }

        private void V311WriteDayTypeRegimeRow(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a)
        {
            if (v311DayTypeRegimeWriter == null || src == null) return;
            // Scores both directions as if entered from the next bar at this bar's close. The last
            // two arguments are the stop and target, as the stop-model rows show, so both sides
            // share 30 and 60 here.
            V304TruthResult lt = V304EvaluateTruthFromEntry(src.BarIndex + 1, src.Close, 1, 120, 30, 60);
            V304TruthResult st = V304EvaluateTruthFromEntry(src.BarIndex + 1, src.Close, -1, 120, 30, 60);
            double longEdge = lt.Mfe120 - lt.Mae120, shortEdge = st.Mfe120 - st.Mae120;
            // One side is dominant only when its MFE-minus-MAE edge beats the other side's by more
            // than 20. For example, long 50 against short 25 gives LONG, while 40 against 25 gives
            // NONE.
            string dominant = longEdge > shortEdge + 20.0 ? "LONG" : shortEdge > longEdge + 20.0 ? "SHORT" : "NONE";
            var row = new List<string>
            {
                V225ResearchSchemaVersion, v225ResearchRunId, V225D(src.Time), V225I(src.BarIndex), V225T(src.Time), V304SessionPhase(src.Time), V304Regime(a, f),
                V311DayType(src, f, a), V311OpenContext(src), V225F(V311SessionRangeTicks(src, 30)), V225F(V311DistanceFromPocProxyTicks(src)),
                V311CvdSlopeClass(src, 30), V311ValueMigrationClass(src, a), V225F(lt.Mfe120), V225F(lt.Mae120), V225F(st.Mfe120), V225F(st.Mae120), dominant,
                "V311_DAY_TYPE_REGIME|RESEARCH_ONLY"
            };
            V225WriteRow(v311DayTypeRegimeWriter, row, v311DayTypeRegimeHeaderCount, "V311_DAY_TYPE_REGIME_MATRIX");
            v311DayTypeRegimeRows++;
        }

        private void V311WriteDynamicSideSelectionRow(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType)
        {
            if (v311DynamicSideSelectionWriter == null || src == null) return;
            string session = V304SessionPhase(src.Time);
            string regime = V304Regime(a, f);
            string edgeTag = a != null ? (a.EdgeTag ?? "NO_EDGE") : "NO_EDGE";
            string family = V304EdgeFamily(edgeTag);
            V304TruthResult lt = V304EvaluateTruthFromEntry(src.BarIndex + 1, src.Close, 1, 120, 30, 60);
            V304TruthResult st = V304EvaluateTruthFromEntry(src.BarIndex + 1, src.Close, -1, 120, 30, 60);
            int lDelay, sDelay; string lModel, sModel;
            V311BestEntryModel(src, 1, out lDelay, out lModel);
            V311BestEntryModel(src, -1, out sDelay, out sModel);
            string lVeto, sVeto; int lVetoN = V311VetoFlags(src, f, a, 1, out lVeto), sVetoN = V311VetoFlags(src, f, a, -1, out sVeto);
            // The truth score penalises adverse excursion at 1.5 times. For example, MFE 60 with
            // MAE 20 gives 30. It is written only as a label and does not feed the decision.
            double lTruth = lt.Mfe120 - 1.5 * lt.Mae120, sTruth = st.Mfe120 - 1.5 * st.Mae120;
            int lAlign = V311HtfAlign(a, 1), sAlign = V311HtfAlign(a, -1);
            // The causal score gives 20 per independent evidence family plus 10 times the HTF
            // alignment. It is 0 for the evidence part when there is no feature snapshot.
            double lCausal = (f == null ? 0.0 : V353IndependentEvidenceFamilies(f, 1, true) * 20.0) + lAlign * 10.0;
            double sCausal = (f == null ? 0.0 : V353IndependentEvidenceFamilies(f, -1, true) * 20.0) + sAlign * 10.0;
            // Each active veto costs 10. For example, 3 families, aligned, with 2 vetoes gives 70
            // - 20 = 50 for long. 2 families, opposed, with no veto gives 40 - 10 = 30 for short.
            // The executable long score of 50 beats 30 + 10, so the decision is LONG.
            double lExec = lCausal - lVetoN * 10.0, sExec = sCausal - sVetoN * 10.0;
            // A side must lead the other by more than 10 executable points. Otherwise the row
            // records NO_TRADE_BALANCED, so equal or close scores never choose a side.
            string decision = lExec > sExec + 10.0 ? "LONG" : sExec > lExec + 10.0 ? "SHORT" : "NO_TRADE_BALANCED";
            string reason = decision == "NO_TRADE_BALANCED" ? "EXECUTABLE_SCORES_WITHIN_10" : "EXECUTABLE_SCORE_ADVANTAGE";
            // The signed trend bias is 0 without a feature snapshot. Its sign fills the two 0/1
            // bias columns further on.
            int regimeBias = f != null ? V346SignedTrendBias(f) : 0;
            var row = new List<string>
            {
                V225ResearchSchemaVersion, v225ResearchRunId, "DS" + V225I(src.BarIndex) + "_" + (dpType ?? "NONE"), V225D(src.Time), V225I(src.BarIndex), V225T(src.Time),
                session, regime, V311DayType(src, f, a), family, V304EdgeState(a), dpType ?? "NONE",
                V225I(regimeBias), "NO_STATIC_SESSION_SIDE", V225F(lTruth), V225F(sTruth), V225F(lTruth - sTruth), lTruth > sTruth ? "LONG" : sTruth > lTruth ? "SHORT" : "NONE",
                V225I(lAlign), V225I(sAlign), V311OpportunityClass(lt.Mfe120, lt.Mae120), V311OpportunityClass(st.Mfe120, st.Mae120),
                V225F(lt.Mfe120), V225F(lt.Mae120), V225F(st.Mfe120), V225F(st.Mae120),
                lModel, V225I(lDelay), V225I(V311NaturalStopTicks(src, a, 1)), sModel, V225I(sDelay), V225I(V311NaturalStopTicks(src, a, -1)),
                V311ApproachQuality(src, 1, a), V311ApproachQuality(src, -1, a), lVeto, sVeto, V225I(lVetoN), V225I(sVetoN),
                V225F(lCausal), V225F(sCausal), V225F(lExec), V225F(sExec),
                decision, reason, "0", "0", V225I(regimeBias > 0 ? 1 : 0), V225I(regimeBias < 0 ? 1 : 0),
                "1", "0", "V311_DYNAMIC_SIDE_SELECTION|TRUTH_IS_FUTURE_LABEL|RESEARCH_ONLY"
            };
            V225WriteRow(v311DynamicSideSelectionWriter, row, v311DynamicSideSelectionHeaderCount, "V311_DYNAMIC_SIDE_SELECTION_MATRIX");
            v311DynamicSideSelectionRows++;
        }

        /// <summary>
        /// The order of this array sets the order of the joined veto flags and of the anti-setup
        /// veto rows.
        /// </summary>
        private static readonly string[] V311VetoIds = { "MID_AIR", "AGAINST_HTF15", "OVEREXTENDED_FROM_EDGE", "LOW_EFFICIENCY_HIGH_DELTA", "SHORT_ABSORPTION_AGAINST", "BROAD_VWAP_BAND", "LATE_CHASE_PROXY" };

        /// <summary>
        /// Counts the active vetoes for a side and joins their ids with "|". The flags become
        /// "NONE" when none fire. The per-veto reason text is discarded here.
        /// </summary>
        private int V311VetoFlags(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, int side, out string flags)
        {
            List<string> on = new List<string>();
            foreach (string id in V311VetoIds) { string r; if (V311VetoActive(src, f, a, side, id, out r)) on.Add(id); }
            flags = on.Count == 0 ? "NONE" : string.Join("|", on);
            return on.Count;
        }

        private void V311WriteEdgeReactionEpisodeRow(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType, int side, V304TruthResult t,
            string episode, string dayType, string session, string regime, string edgeTag, string family, string edgeState, double edgeDist)
        {
            if (v311EdgeReactionEpisodeWriter == null || src == null || t == null) return;
            // The range is floored at one tick, so a bar with no range cannot divide by zero. The
            // close location runs from 0 at the low to 100 at the high. For example, low 100, high
            // 102 and close 101.5 give 75.
            double range = Math.Max(TickSize, src.High - src.Low);
            double closeLoc = (src.Close - src.Low) / range * 100.0;
            // Touch class by distance to the edge: up to 2 is EXACT_TOUCH, up to 6 is NEAR_TOUCH,
            // up to 12 is APPROACH, and anything farther is NO_TOUCH.
            string touch = edgeDist <= 2.0 ? "EXACT_TOUCH" : edgeDist <= 6.0 ? "NEAR_TOUCH" : edgeDist <= 12.0 ? "APPROACH" : "NO_TOUCH";
            string state = V311ReactionState(src, a, side, dpType);
            string acceptReject = state.StartsWith("TOUCH_REJECT", StringComparison.Ordinal) || state == "SWEEP_RECLAIM" ? "REJECT" : state == "ACCEPT_OR_BREAK" ? "ACCEPT" : "UNRESOLVED";
            // A null edge state counts as empty. A RETEST in the edge state wins over the
            // first-touch check.
            string retest = (edgeState ?? "").IndexOf("RETEST", StringComparison.Ordinal) >= 0 ? "RETEST" : V304FirstTouch(a) ? "FIRST_TOUCH" : "REPEAT_TOUCH";
            // A win needs MFE60 of at least 30 while MAE60 stays under 30. When both reach 30 the
            // row is ADVERSE_30, because the order of the two moves is not known here.
            string outcome = t.Mfe60 >= 30.0 && t.Mae60 < 30.0 ? "WIN_30_BEFORE_30" : t.Mae60 >= 30.0 ? "ADVERSE_30" : "NO_30_MOVE";
            var row = new List<string>
            {
                V225ResearchSchemaVersion, v225ResearchRunId, episode, V225D(src.Time), V225I(src.BarIndex), V225T(src.Time), V225I(side), session, regime, dayType,
                edgeTag, family, edgeState, V225F(edgeDist), state, V311ApproachQuality(src, side, a), touch, acceptReject, retest, V225B(V304FirstTouch(a)),
                V225I(V311HtfAlign(a, side)), V225F(src.Delta), V225F(range / TickSize), V225F(closeLoc),
                V225F(t.Mfe60), V225F(t.Mae60), V225F(t.Mfe120), V225F(t.Mae120), outcome, "V311_EDGE_REACTION_EPISODE|RESEARCH_ONLY"
            };
            V225WriteRow(v311EdgeReactionEpisodeWriter, row, v311EdgeReactionEpisodeHeaderCount, "V311_EDGE_REACTION_EPISODE_MATRIX");
            v311EdgeReactionEpisodeRows++;
        }

        private void V311WriteMoveOriginCausalRow(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType, int side, V304TruthResult t,
            string episode, string dayType, string session, string regime, string family, string compClass, string deltaShift)
        {
            if (v311MoveOriginCausalWriter == null || src == null || t == null) return;
            const int pre = 5;
            double dSum = 0.0, vSum = 0.0, rSum = 0.0, net = 0.0;
            BarOfSnapshot first = null;
            // Walks the five bars before src from oldest to newest and skips any missing snapshot.
            // The first snapshot found anchors the net move, which runs from its open to src's
            // close in ticks.
            for (int off = pre; off >= 1; off--)
            {
                BarOfSnapshot p;
                if (!V332TryGetSnap(src.BarIndex - off, out p)) continue;
                if (first == null) first = p;
                dSum += p.Delta; vSum += p.Buy + p.Sell; rSum += (p.High - p.Low) / TickSize;
            }
            if (first != null) net = (src.Close - first.Open) / TickSize;
            // Efficiency is the net travel divided by the summed bar ranges. For example, a net
            // move of 6 ticks over 24 ticks of range gives 0.25. It is 0 when no range was found.
            double eff = rSum <= 0.0 ? 0.0 : Math.Abs(net) / rSum;
            // Signs are normalised by side. Pre-move delta beyond 100 against the trade side,
            // while price did not move against it, is OPPOSITE_FLOW_FAILED. Delta beyond 100 with
            // the side, while price did not advance, is SAME_FLOW_ABSORBED. For example, side 1,
            // dSum -150 and net +4 give OPPOSITE_FLOW_FAILED.
            string flowFailure = side * dSum < -100.0 && side * net >= 0.0 ? "OPPOSITE_FLOW_FAILED" : side * dSum > 100.0 && side * net <= 0.0 ? "SAME_FLOW_ABSORBED" : "NO_FLOW_FAILURE";
            bool sweep = f != null && f.SweepSide == side && f.SweepScore >= 50.0;
            bool abs = f != null && f.AbsorptionSide == side && f.AbsorptionScore >= 50.0;
            int tseq = V311NativeTapeSequenceSide(src, f), thand = V311NativeTapeHandoffSide(src, f);
            List<string> stack = new List<string>();
            // Collects every cause that agrees with the side into one "|"-joined list. The list is
            // NO_CAUSE when it is empty.
            if (sweep) stack.Add("SWEEP"); if (abs) stack.Add("ABSORPTION"); if (tseq == side) stack.Add("TAPE_SEQ"); if (thand == side) stack.Add("TAPE_HANDOFF");
            if (flowFailure != "NO_FLOW_FAILURE") stack.Add(flowFailure);
            var row = new List<string>
            {
                V225ResearchSchemaVersion, v225ResearchRunId, episode, V225D(src.Time), V225I(src.BarIndex), V225T(src.Time), V225I(side), session, regime, dayType,
                family, dpType ?? "NONE", V311OpportunityClass(t.Mfe120, t.Mae120), V225I(pre), V225F(dSum), V225F(vSum), V225F(rSum), V225F(eff),
                compClass, deltaShift, flowFailure, V225B(sweep), V225B(abs), V225B(tseq == side), V225B(thand == side),
                stack.Count == 0 ? "NO_CAUSE" : string.Join("|", stack), V225F(t.Mfe120), V225F(t.Mae120), "V311_MOVE_ORIGIN_CAUSAL|RESEARCH_ONLY"
            };
            V225WriteRow(v311MoveOriginCausalWriter, row, v311MoveOriginCausalHeaderCount, "V311_MOVE_ORIGIN_CAUSAL_MATRIX");
            v311MoveOriginCausalRows++;
        }

        private static readonly string[] V311EntryModels = { "NEXT_OPEN", "RESPONSE_BREAK", "FAILED_RESPONSE_RECLAIM", "SWEEP_RECLAIM_ENTRY", "HALFBACK_50", "MICRO_PULLBACK_3T" };

        private void V311WriteEntryTimingRows(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType, int side,
            string episode, string dayType, string session, string regime, string family, double edgeDist)
        {
            if (v311EntryTimingQualityWriter == null || src == null) return;
            // One natural stop is computed per episode and shared by all entry models. The target
            // stays fixed at 60, so rows differ only in trigger and timing.
            int stop = V311NaturalStopTicks(src, a, side);
            foreach (string model in V311EntryModels)
            {
                V304EntryPlan plan = V304ResolveEntryPlan(src, side, model);
                V304TruthResult t = plan.Triggered ? V304EvaluateTruthFromEntry(plan.EntryBar, plan.EntryPrice, side, 120, stop, 60) : new V304TruthResult { Outcome = "NOT_TRIGGERED" };
                int delay = plan.Triggered ? plan.EntryBar - src.BarIndex : -1;
                double entryEdge = plan.Triggered ? V311EntryDistanceFromEdgeTicks(plan.EntryPrice, a) : double.NaN;
                // A triggered entry is too early when MAE60 reached 80% of the stop before MFE60
                // reached 30. For example, a stop of 25 gives a threshold of 20.
                bool tooEarly = plan.Triggered && t.Mae60 >= stop * 0.8 && t.Mfe60 < 30.0;
                bool late = plan.Triggered && !double.IsNaN(entryEdge) && entryEdge > 30.0;
                bool onConfirm = plan.Triggered && !tooEarly && !late;
                // Precedence is NOT_TRIGGERED, then TOO_EARLY, then LATE_CHASE. An entry that is
                // both too early and late is labelled TOO_EARLY, and onConfirm is true only when
                // neither applies.
                string timing = !plan.Triggered ? "NOT_TRIGGERED" : tooEarly ? "TOO_EARLY" : late ? "LATE_CHASE" : "ON_CONFIRMATION";
                var row = new List<string>
                {
                    V225ResearchSchemaVersion, v225ResearchRunId, episode, V225D(src.Time), V225I(src.BarIndex), V225I(side), session, regime, dayType, family, dpType ?? "NONE",
                    model, V225I(stop), V225I(60), V225B(plan.Triggered), V225I(plan.Triggered ? plan.EntryBar : -1), V225I(delay), V225F(entryEdge), timing, V311Outcome(t),
                    V225F(t.Mfe60), V225F(t.Mae60), V225F(t.Mfe120), V225F(t.Mae120), V225F(t.StressR), V225B(tooEarly), V225B(onConfirm), V225B(late),
                    "V311_ENTRY_TIMING_QUALITY|EDGE_DIST_" + V225F(edgeDist) + "|RESEARCH_ONLY"
                };
                V225WriteRow(v311EntryTimingQualityWriter, row, v311EntryTimingQualityHeaderCount, "V311_ENTRY_TIMING_QUALITY_MATRIX");
                v311EntryTimingQualityRows++;
            }
        }

        private static readonly string[] V311StopModels = { "FIXED_25", "FIXED_30", "FIXED_40", "EDGE_BUFFER", "MICRO_SWING", "ABSORPTION_BAR" };

        private void V311WriteStructureStopRows(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType, int side,
            string episode, string dayType, string session, string regime, string family)
        {
            if (v311StructureStopDiscoveryWriter == null || src == null) return;
            // All stop models share the same NEXT_OPEN plan. Each evaluates the target at twice
            // its stop, for example a stop of 30 with a target of 60.
            V304EntryPlan plan = V304ResolveEntryPlan(src, side, "NEXT_OPEN");
            foreach (string model in V311StopModels)
            {
                int stop = V311StopTicksForModel(src, a, side, model);
                int target = stop * 2;
                V304TruthResult t = plan.Triggered ? V304EvaluateTruthFromEntry(plan.EntryBar, plan.EntryPrice, side, 120, stop, target) : new V304TruthResult { Outcome = "NOT_TRIGGERED" };
                var row = new List<string>
                {
                    V225ResearchSchemaVersion, v225ResearchRunId, episode, V225D(src.Time), V225I(src.BarIndex), V225I(side), session, regime, dayType, family, dpType ?? "NONE",
                    "NEXT_OPEN", model, V225I(stop), V225I(target), V225B(plan.Triggered), V225I(plan.Triggered ? plan.EntryBar : -1), V311Outcome(t),
                    V225F(t.Mfe120), V225F(t.Mae120), V225F(t.StressR),
                    V225B(model == "EDGE_BUFFER"), V225B(model == "MICRO_SWING"), V225B(model == "ABSORPTION_BAR"), "V311_STRUCTURE_STOP_DISCOVERY|RESEARCH_ONLY"
                };
                V225WriteRow(v311StructureStopDiscoveryWriter, row, v311StructureStopDiscoveryHeaderCount, "V311_STRUCTURE_STOP_DISCOVERY_MATRIX");
                v311StructureStopDiscoveryRows++;
            }
        }

        private void V311WriteAntiSetupVetoRows(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType, int side,
            string episode, string dayType, string session, string regime, string family)
        {
            if (v311AntiSetupVetoDiscoveryWriter == null || src == null) return;
            V304EntryPlan plan = V304ResolveEntryPlan(src, side, "NEXT_OPEN");
            // The truth is evaluated once with the 30/60 bracket and repeated on every veto row.
            // Rows differ only in the veto id, its class, whether it is active and its reason.
            V304TruthResult t = plan.Triggered ? V304EvaluateTruthFromEntry(plan.EntryBar, plan.EntryPrice, side, 120, 30, 60) : new V304TruthResult { Outcome = "NOT_TRIGGERED" };
            foreach (string id in V311VetoIds)
            {
                string reason;
                bool active = V311VetoActive(src, f, a, side, id, out reason);
                var row = new List<string>
                {
                    V225ResearchSchemaVersion, v225ResearchRunId, episode, V225D(src.Time), V225I(src.BarIndex), V225I(side), session, regime, dayType, family, dpType ?? "NONE",
                    id, V311VetoClass(id), V225B(active), "NEXT_OPEN", V225I(30), V225I(60), V225B(plan.Triggered), V311Outcome(t),
                    V225F(t.Mfe60), V225F(t.Mae60), V225F(t.StressR), reason, "V311_ANTI_SETUP_VETO_DISCOVERY|RESEARCH_ONLY"
                };
                V225WriteRow(v311AntiSetupVetoDiscoveryWriter, row, v311AntiSetupVetoDiscoveryHeaderCount, "V311_ANTI_SETUP_VETO_DISCOVERY_MATRIX");
                v311AntiSetupVetoDiscoveryRows++;
            }
        }
        #endregion

        #region V312 aggression-failure trade ledger
        private void V312WriteAggressionFailureTradeLedgerRows(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType)
        {
            if (v312AggressionFailureTradeLedgerWriter == null || src == null || TickSize <= 0) return;
            const double initialThreshold = 100.0, flipThreshold = 60.0, maxExtremeTicks = 8.0;
            // Scans from the nearest bar back to the third. The first bar that passes every test
            // writes a row and returns, so a call writes at most one row and the nearest initiator
            // wins.
            for (int back = 1; back <= 3; back++)
            {
                BarOfSnapshot init;
                // The initiator bar needs an absolute delta of at least 100. A missing snapshot is
                // skipped.
                if (!V332TryGetSnap(src.BarIndex - back, out init) || Math.Abs(init.Delta) < initialThreshold) continue;
                // The trade side opposes the initiator's aggression. For example, initiator delta
                // +150 gives side -1, so src.Delta must be -60 or lower to pass the flip test.
                int side = -Math.Sign(init.Delta);
                if (side * src.Delta < flipThreshold) continue;
                double newExtreme = 0.0;
                // Measures how far any bar after the initiator, through src, pushed beyond the
                // initiator's low (long) or high (short), in ticks. It starts at 0, so it is never
                // negative. For example, an initiator low of 100.00, a tick of 0.25 and a later
                // low of 99.50 give 2.
                for (int i = init.BarIndex + 1; i <= src.BarIndex; i++)
                {
                    BarOfSnapshot m;
                    if (!V332TryGetSnap(i, out m)) continue;
                    newExtreme = Math.Max(newExtreme, side > 0 ? (init.Low - m.Low) / TickSize : (m.High - init.High) / TickSize);
                }
                // An extension of more than 8 ticks means the aggression kept working, so the bar
                // is not treated as a failure.
                if (newExtreme > maxExtremeTicks) continue;
                bool bodyReclaim = V344BodyReclaimOk(init, src, side);
                double mid = (init.High + init.Low) * 0.5;
                // The mid reclaim needs src to close at or beyond the initiator's midpoint in the
                // trade direction.
                bool midReclaim = side > 0 ? src.Close >= mid : src.Close <= mid;
                bool weakExtreme = newExtreme <= 2.0;
                // Either a body reclaim or a mid reclaim is enough. The row labels BODY_RECLAIM
                // whenever the body test passed.
                if (!bodyReclaim && !midReclaim) continue;
                string session = V304SessionPhase(src.Time);
                string edgeTag = a != null ? (a.EdgeTag ?? "NO_EDGE") : "NO_EDGE";
                string family = V304EdgeFamily(edgeTag);
                double edgeDist = V304EdgeDistanceTicks(src, a);
                V304EntryPlan plan = V304ResolveEntryPlan(src, side, "NEXT_OPEN");
                V304TruthResult t = plan.Triggered ? V304EvaluateTruthFromEntry(plan.EntryBar, plan.EntryPrice, side, 120, 30, 60) : new V304TruthResult { Outcome = "NOT_TRIGGERED" };
                string vetoFlags; int vetoN = V311VetoFlags(src, f, a, side, out vetoFlags);
                var row = new List<string>
                {
                    V225ResearchSchemaVersion, v225ResearchRunId, "AFL" + V225I(src.BarIndex) + "_" + (side > 0 ? "L" : "S") + "_B" + back, "AGGRESSION_FAILURE_FLIP",
                    V225D(src.Time), V225I(src.BarIndex), V225T(src.Time), V225I(side), session, V304Regime(a, f), V311DayType(src, f, a), family, V304EdgeState(a), V225F(edgeDist), dpType ?? "NONE",
                    V225I(init.BarIndex), V225I(src.BarIndex), V225F(initialThreshold), V225F(flipThreshold), V225F(init.Delta), V225F(src.Delta), V225F(newExtreme), V225F(maxExtremeTicks),
                    bodyReclaim ? "BODY_RECLAIM" : "MID_RECLAIM", V225B(weakExtreme), V225B(bodyReclaim), V225B(midReclaim), V225B(edgeDist <= 10.0),
                    init.Delta > 0 ? "BUY_AGGRESSION" : "SELL_AGGRESSION", side > 0 ? "BUY_FLIP" : "SELL_FLIP", "INIT100|FLIP60|EXT8",
                    "NEXT_OPEN", V225I(30), V225I(60), V225B(plan.Triggered), V225I(plan.Triggered ? plan.EntryBar : -1), V225I(plan.Triggered ? plan.EntryBar - src.BarIndex : -1),
                    V225F(plan.Triggered ? plan.EntryPrice : double.NaN), V311Outcome(t), V225F(t.Mfe60), V225F(t.Mae60), V225F(t.Mfe120), V225F(t.Mae120), V225F(t.StressR),
                    V225I(V311HtfAlign(a, side)), vetoFlags, V225I(vetoN), f != null ? (f.SetupFamily ?? "NONE") : "NONE", f != null ? (f.SetupCode ?? "NONE") : "NONE",
                    V324EventDna(f), "0", "V312_AGGRESSION_FAILURE_TRADE_LEDGER|SHADOW_ONLY|NO_PRODUCTION"
                };
                V225WriteRow(v312AggressionFailureTradeLedgerWriter, row, v312AggressionFailureTradeLedgerHeaderCount, "V312_AGGRESSION_FAILURE_TRADE_LEDGER");
                v312AggressionFailureTradeLedgerRows++;
                return;
            }
        }
        #endregion
    }
}
