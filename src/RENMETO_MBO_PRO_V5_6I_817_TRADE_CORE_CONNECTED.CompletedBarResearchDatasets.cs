/*
 * Turns each completed bar into research output and builds the offline discovery dataset from it.
 * The per-bar handler drops bars that are disabled, too early or repeated, and updates coverage
 * counters. It then writes dense or compact research rows, runs the offline export, and prunes,
 * reports readiness and flushes on bar-count schedules. The offline export writes causal matrices
 * for the current bar. It writes truth labels, control samples and outcome rows for an earlier
 * origin bar, at most once per origin. Separate helpers write a column-role schema CSV and a
 * manifest with a one-time opening row and a final row of counts.
 */
#region Using declarations
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Entry point for one completed bar. The order matters: counters and candidate updates
        /// come first, then the decision audit, then the row writers. The offline dataset export
        /// runs after the candidate logic. Periodic maintenance runs last, so it sees this bar
        /// counted.
        /// </summary>
        private void V225ResearchOnCompletedBar(BarOfSnapshot snap)
        {
            // Stops all work once research is finalized, so nothing is written to writers that
            // have already been closed out.
            if (!EnableResearchMode || v226ResearchFinalized || snap == null) return;
            // Bars before BarsRequiredToPlot are never observed, so they add nothing to counters,
            // pruning or flush cadence.
            if (snap.BarIndex < BarsRequiredToPlot) return;
            // A repeat of the last researched bar only bumps the duplicate counter. No rows are
            // written twice for the same bar index.
            if (snap.BarIndex == v225LastResearchBar)
            {
                v225DuplicateBarCount++;
                return;
            }
            // An earlier bar index is counted as out of order only when the last recorded bar is
            // above -1000000. The bar is still processed and becomes the new last bar.
            if (v225LastResearchBar > -1000000 && snap.BarIndex < v225LastResearchBar) v225OutOfOrderBarCount++;
            v225LastResearchBar = snap.BarIndex;
            v225LastResearchTime = snap.Time;
            // Records the bar's trading day and keeps the latest day seen, even when bars arrive
            // out of order.
            DateTime tradingDay = GetDayKey(snap.Time); v250ResearchTradingDays.Add(tradingDay); if (tradingDay > v281LastResearchTradingDay) v281LastResearchTradingDay = tradingDay;
            v225BarsObserved++;
            // Delta coverage counts a bar when volumetric data or a tick series is present, or
            // whenever the state is realtime.
            if (hasVolumetric || hasTickSeries || State == State.Realtime) v225BarsWithDelta++;
            if (unifiedContext != null && !String.IsNullOrEmpty(unifiedContext.EdgeTag) && unifiedContext.EdgeTag != "NO_EDGE") v225BarsWithEdge++;
            if (v221Htf15Ready) v225BarsWithHtf15++;
            if (hasVolumetric) v225BarsWithVolumetric++;
            if (V225DomAvailable()) v225BarsWithDepth++;
            // Skips the pending-candidate update if it was already prepared for this bar index, so
            // candidates are not advanced twice.
            if (v250CandidateUpdatePreparedBar != snap.BarIndex) V225UpdatePendingCandidates(snap);
            V238ResolveResearchDecisionAudit(snap);
            // When dense state is not written, each of the three suppressed-row counters goes up
            // by one. This lets compact runs report how many context, feature and memory rows were
            // left out.
            if (V281ShouldWriteDenseResearchState(snap)) { V259WriteAuctionContext(snap); V260WriteCausalFeature(snap); V261WriteAuctionMemory(snap); }
            else { v281CompactAuctionContextRowsSuppressed++; v281CompactCausalFeatureRowsSuppressed++; v281CompactAuctionMemoryRowsSuppressed++; }
            if (V261ShouldWriteCoreBar(snap)) V225WriteCoreBar(snap);
            else v261CompactCoreRowsSuppressed++;
            V225WriteFreshEvents(snap);
            V225MaybeCreateCandidate(snap);
            V258OnCompletedBar(snap);
            V304WriteOfflineDiscoveryDataset(snap);
            // Every V410PruneMapCap observed bars, the event and candidate key sets are emptied.
            // Episode and setup-option maps lose entries older than 2500 bars, at most 500 per map
            // per pass. Example: at bar 10000 the cutoff is 7500.
            if (v225BarsObserved % V410PruneMapCap == 0)
            {
                v225EventKeys.Clear();
                v225CandidateKeys.Clear();
                int staleEpisodeCutoff = snap.BarIndex - 2500;
                // ToList materializes the stale keys before any are removed, because removing from
                // a dictionary while enumerating it would throw.
                foreach (string staleKey in v229EpisodeLastBar.Where(x => x.Value < staleEpisodeCutoff).Select(x => x.Key).Take(500).ToList()) v229EpisodeLastBar.Remove(staleKey);
                // Start-bar entries are removed along with last-bar entries so the two episode
                // maps keep the same keys.
                foreach (string staleKey in v238EpisodeLastBar.Where(x => x.Value < staleEpisodeCutoff).Select(x => x.Key).Take(500).ToList()) { v238EpisodeLastBar.Remove(staleKey); v238EpisodeStartBar.Remove(staleKey); }
                foreach (int staleBarIndex in v254BaseSetupOptionsByBar.Keys.Where(x => x < staleEpisodeCutoff).Take(500).ToList()) v254BaseSetupOptionsByBar.Remove(staleBarIndex);
                foreach (int staleBarIndex in v254AdditiveSetupOptionsByBar.Keys.Where(x => x < staleEpisodeCutoff).Take(500).ToList()) v254AdditiveSetupOptionsByBar.Remove(staleBarIndex);
            }
            // Readiness is written on the first observed bar and then on every 250th.
            if (v225BarsObserved == 1 || v225BarsObserved % 250 == 0) V225WriteReadiness(snap, "PERIODIC");
            // Flushes every 100 bars in realtime and every 2000 historically. Math.Max keeps the
            // modulus at one or more.
            int flushEvery = State == State.Realtime ? 100 : 2000; // V224B: bounded IO/memory.
            if (v225BarsObserved % Math.Max(1, flushEvery) == 0) V225FlushProfessionalResearch();
        }

        /// <summary>
        /// Writes one CSV per run that lists each exported column with its matrix, role and whether
        /// it may be used as a predictor. An existing file for the same run id is overwritten.
        /// </summary>
        private void V311WriteFeatureLabelSchemaDictionary()
        {
            if (!EnableResearchMode || String.IsNullOrEmpty(v225ResearchDirectory)) return;
            try
            {
                // The file name carries the run id, so each run gets its own schema file.
                string path = Path.Combine(v225ResearchDirectory, "AK_GC_V318J_FEATURE_LABEL_SCHEMA_" + v225ResearchRunId + ".csv");
                using (StreamWriter w = new StreamWriter(path, false))
                {
                    w.WriteLine("SchemaVersion,RunId,Matrix,Column,Role,SafeAsPredictor,Notes");
                    // The row delegate captures the open writer w, so it is only valid inside this
                    // using block.
                    Action<string,string,string,bool,string> row = delegate(string matrix, string col, string role, bool safe, string notes)
                    {
                        w.WriteLine(String.Join(",", new string[]{CsvSafe(V225ResearchSchemaVersion),CsvSafe(v225ResearchRunId),CsvSafe(matrix),CsvSafe(col),CsvSafe(role),CsvSafe(V225B(safe)),CsvSafe(notes)}));
                    };
                    string decision = "PYTHON_MASTER_MATRIX";
                    // Truth label columns are written with SafeAsPredictor false. The causal
                    // feature list below is written with true, so downstream filtering can rely on
                    // this flag alone.
                    foreach (string c in new string[]{"MFE20","MAE20","MFE60","MAE60","MFE120","MAE120","Hit30","Hit60","Hit120","Outcome30_60","TimeToTP60","TimeToSL30","StressR"}) row(decision,c,"FUTURE_TRUTH_LABEL",false,"Delayed truth; never use as model input.");
                    foreach (string c in new string[]{"ActualImpactTicks","ImpactResidualTicks"}) row(decision,c,"FUTURE_IMPACT_DIAGNOSTIC",false,"Uses realized price movement after the source bar; label/diagnostic only.");
                    foreach (string c in new string[]{"ExpectedImpactTicks","OFI_BestBidAsk","OFI_BestBidAsk_Z","OFI_HistoricalProxy","OFI_HistoricalProxy_Z","OFI_MultiLevel_3","OFI_MultiLevel_5","OFI_MultiLevel_10","DepthAdjustedOFI","OFI_DeltaAgreement","OFI_PriceDivergence","OFI_ShockAtEdge","OFI_FailAtEdge","OFI_SetupHint","NativePrimaryEvent","NativeTapeHandoffSide","NativeTapeSequenceSide","EventStack","MicroCauseStack","Seq3","Seq5","Seq10","Seq20"}) row(decision,c,"CAUSAL_FEATURE",true,"Available from source bar snapshot or historical proxy lane.");

                    string entry = "ENTRY_OUTCOME_MATRIX";
                    foreach (string c in new string[]{"Outcome","MFE60","MAE60","MFE120","MAE120","HitTarget","HitStop","TimeToTP","TimeToSL","StressR"}) row(entry,c,"ENTRY_MODEL_FUTURE_LABEL",false,"Entry model evaluation output; never use as predictor.");
                    // Descriptor columns are point-in-time values and are flagged as usable
                    // predictors. The outcome columns of the same matrix are flagged as not
                    // usable.
                    foreach (string c in new string[]{"DecisionPointId","BarIndex","Time","TradingDay","Side","EntryModel","StopTicks","TargetTicks","HorizonBars","EntryPriceProxy","DecisionPointType","EdgeFamily","EdgeState","Session","Regime","SequenceDNA","CandidateFamily","CandidateSetupCode","OFI_SetupHint","NativeTapeSequenceSide","NativeTapeSequenceScore","NativeTapeHandoffSide","NativeTapeHandoffScore","NativeAbsorptionSide","NativeAbsorptionScore","HTF15Align","EdgeDistanceTicks","EntryBar","TriggerReason","EntryDelayBars","EntryDistanceFromEdgeTicks","EntryAfterConfirmation","EntryTriggered"}) row(entry,c,"ENTRY_MODEL_DESCRIPTOR",true,"Point-in-time grouping descriptor exported directly to reduce Python joins; not future truth.");

                    string side = "DYNAMIC_SIDE_SELECTION_MATRIX";
                    foreach (string c in new string[]{"LongTruthScore","ShortTruthScore","SideAdvantageScore","PreferredSideByTruth","LongMFE120","LongMAE120","ShortMFE120","ShortMAE120"}) row(side,c,"DYNAMIC_SIDE_RESEARCH_LABEL",false,"Research-only future comparison; never use as predictor.");
                    foreach (string c in new string[]{"DecisionKey","TradingDay","BarIndex","Time","Session","Regime","DayType","EdgeFamily","EdgeState","DecisionPointType","DynamicRegimeBias","StaticSessionSidePolicy","LongHTFAlign","ShortHTFAlign","LongOpportunityClass","ShortOpportunityClass","LongBestModel","LongBestDelayBars","LongNaturalStopTicks","ShortBestModel","ShortBestDelayBars","ShortNaturalStopTicks","LongEntryTimingQuality","ShortEntryTimingQuality","LongVetoFlags","ShortVetoFlags","LongVetoCount","ShortVetoCount","LongCausalScore","ShortCausalScore","LongExecutableScore","ShortExecutableScore","TradeDirectionDecision","SideSelectionReason","SessionPriorLongScore","SessionPriorShortScore","RegimePriorLongScore","RegimePriorShortScore","MirrorAuditRequired","ProductionEligible","Policy"}) row(side,c,"DYNAMIC_SIDE_DESCRIPTOR",true,"Point-in-time dynamic side selection descriptor; session side lock is forbidden.");

                    string shadow = "SHADOW_CANDIDATE_MARKER_MATRIX";
                    foreach (string c in new string[]{"Outcome","MFE60","MAE60","MFE120","MAE120","StressR","WinFlag"}) row(shadow,c,"SHADOW_MARKER_FUTURE_LABEL",false,"Research-only outcome for candidate marker audit; never use as predictor.");
                    foreach (string c in new string[]{"CandidateId","CandidateFamily","CandidateTier","DecisionState","TradingDay","BarIndex","Time","Side","Session","Regime","DayType","EdgeFamily","EdgeState","EdgeDistanceTicks","DecisionPointType","CandidateSetupFamily","CandidateSetupCode","EntryModel","StopTicks","TargetTicks","EntryTriggered","EntryBar","EntryDelayBars","EntryPrice","HTF15Align","VetoFlags","VetoCount","EventThresholdHint","MarkerText","MarkerSide","MarkerEligible","ProductionEligible","AuditReason","Policy"}) row(shadow,c,"SHADOW_MARKER_DESCRIPTOR",true,"Point-in-time candidate shadow-marker descriptor; production remains disabled.");

                    string aggro = "AGGRESSION_FAILURE_TRADE_LEDGER";
                    foreach (string c in new string[]{"Outcome","MFE60","MAE60","MFE120","MAE120","StressR"}) row(aggro,c,"AGGRESSION_FAILURE_FUTURE_LABEL",false,"Research-only future outcome for delta/event flip candidate; never use as predictor.");
                    foreach (string c in new string[]{"LedgerId","FlipFamily","TradingDay","SourceBar","SourceTime","Side","Session","Regime","DayType","EdgeFamily","EdgeState","EdgeDistanceTicks","DecisionPointType","InitialBar","FlipBar","InitialDeltaThreshold","FlipDeltaThreshold","InitialDeltaValue","FlipDeltaValue","MaxNewExtremeTicks","MaxAllowedExtremeTicks","ReclaimType","WeakExtreme","BodyReclaim","MidReclaim","AtNearEdge","InitialEventCode","FlipEventCode","EventThresholdHint","EntryModel","StopTicks","TargetTicks","EntryTriggered","EntryBar","EntryDelayBars","EntryPrice","HTF15Align","VetoFlags","VetoCount","CandidateFamily","CandidateSetupCode","SourceTags","ProductionEligible","Policy"}) row(aggro,c,"AGGRESSION_FAILURE_DESCRIPTOR",true,"Point-in-time aggression-failure delta/event flip descriptor; production remains disabled.");

                    // The control matrix has only two label rows and no descriptor rows.
                    row("CONTROL_SAMPLE_MATRIX","FutureHit60","CONTROL_FUTURE_LABEL",false,"Control target only.");
                    row("CONTROL_SAMPLE_MATRIX","FutureHit120","CONTROL_FUTURE_LABEL",false,"Control target only.");
                }
            }
            catch(Exception ex)
            {
                // Any failure is recorded as a module error and not rethrown. The using block
                // still closes the writer, so a partly written schema file can remain.
                V237RecordModuleError("V311_FEATURE_LABEL_SCHEMA", ex);
            }
        }
        /// <summary>
        /// Writes the opening manifest row only once: it returns when the writer is missing or a
        /// row was already written.
        /// </summary>
        private void V304WriteDatasetManifest()
        {
            if (v304DatasetManifestWriter == null || v304DatasetManifestRows > 0) return;
            // Falls back to "UNKNOWN" when the instrument or its master instrument is null.
            string inst = Instrument != null && Instrument.MasterInstrument != null ? Instrument.MasterInstrument.Name : "UNKNOWN";
            // The timestamp is local time formatted with the invariant culture, so the same format
            // is produced on any machine locale.
            List<string> vals = new List<string>(){V225ResearchSchemaVersion,v225ResearchRunId,V250BuildId,V250SourceFileName,inst,"OFFLINE_DISCOVERY_DATASET_EXPORT",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture),V225I(v225BarsObserved),"CAUSAL_ONLY_FEATURES_NO_FUTURE_LABELS","FUTURE_TRUTH_DELAYED_120_BARS_RESEARCH_ONLY","DECISION_POINTS_PLUS_CONTROLS","DOM_HEATMAP_MBO_EXCLUDED"};
            V225WriteRow(v304DatasetManifestWriter, vals, v304DatasetManifestHeaderCount, "V318_DATASET_MANIFEST"); v304DatasetManifestRows++;
        }
        /// <summary>
        /// Writes the closing manifest row with per-matrix row counts. Unlike the opening row it
        /// has no once-only guard, so each call appends another final row.
        /// </summary>
        private void V304WriteDatasetManifestFinal()
        {
            if (v304DatasetManifestWriter == null) return;
            string inst = Instrument != null && Instrument.MasterInstrument != null ? Instrument.MasterInstrument.Name : "UNKNOWN";
            // Counts are packed into pipe-separated fields, three per column, so the row keeps a
            // fixed column count.
            string counts = "COUNTS|RAW=" + V225I(v304RawBarMatrixRows) + "|EVENT_DNA=" + V225I(v304bEventDnaMatrixRows) + "|PYMASTER=" + V225I(v304bPythonMasterMatrixRows) + "|NATIVE_OF_EX=ENABLED";
            string counts2 = "COUNTS|TRUTH=" + V225I(v304TruthLabelMatrixRows) + "|ENTRY_OUTCOME=" + V225I(v304bEntryOutcomeMatrixRows) + "|EXEC_PROXY=MODEL_AWARE";
            string counts3 = "COUNTS|DECISION=" + V225I(v304DecisionPointMatrixRows) + "|CONTROL=" + V225I(v304ControlSampleMatrixRows) + "|MOVE_ORIGIN=" + V225I(v304MoveOriginWindowMatrixRows);
            List<string> vals = new List<string>(){V225ResearchSchemaVersion,v225ResearchRunId,V250BuildId,V250SourceFileName,inst,"OFFLINE_DISCOVERY_DATASET_FINAL",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture),V225I(v225BarsObserved),counts,counts2,counts3,"DOM_HEATMAP_MBO_EXCLUDED_NATIVE_OF_EX_INCLUDED|V311_OPPORTUNITY_EPISODE_KERNEL_INCLUDED"};
            V225WriteRow(v304DatasetManifestWriter, vals, v304DatasetManifestHeaderCount, "V318_DATASET_MANIFEST_FINAL"); v304DatasetManifestRows++;
        }

        /// <summary>
        /// Runs for every researched bar. It first writes the current bar's causal matrices, then
        /// handles the label-bearing rows for the bar AKVNextParentMergeMs earlier.
        /// </summary>
        private void V304WriteOfflineDiscoveryDataset(BarOfSnapshot snap)
        {
            if (!EnableResearchMode || snap == null || v226ResearchFinalized) return;
            // Unlike the origin lookup below, this call may capture a snapshot when none exists
            // yet, so current-bar matrices get features where possible.
            V238ResearchFeatureSnapshot f = V238GetOrCaptureFeatureSnapshot(snap.BarIndex, 0);
            // d stays null when no decision audit exists for this bar. Each writer below receives
            // it as it is.
            V221DecisionAudit d; v221DecisionAuditByBar.TryGetValue(snap.BarIndex, out d);
            V304WriteRawBarMatrix(snap, f);
            V304WriteEdgeLocationMatrix(snap, f, d);
            V304WriteContextRegimeMatrix(snap, f, d);
            V304WritePathDestinationMatrix(snap, f, d);
            // The sequence-window matrix is written four times, for windows of 3, 5, 10 and 20.
            V304WriteSequenceWindowMatrix(snap, f, d, 3);
            V304WriteSequenceWindowMatrix(snap, f, d, 5);
            V304WriteSequenceWindowMatrix(snap, f, d, 10);
            V304WriteSequenceWindowMatrix(snap, f, d, 20);
            V304WriteOrderflowEvents(snap, f, d);
            V304BWriteEventDnaMatrix(snap, f, d);
            V304WriteDecisionAndEntrySeed(snap, f, d);
            // The origin lags the current bar by AKVNextParentMergeMs bars. Example: with an
            // offset of 120, bar 500 writes labels for bar 380.
            int origin = snap.BarIndex - AKVNextParentMergeMs;
            // Skips origins before BarsRequiredToPlot and origins already exported, so labels for
            // a bar are written at most once.
            if (origin >= BarsRequiredToPlot && !v304TruthExportedBars.Contains(origin))
            {
                BarOfSnapshot originSnap;
                // If no snapshot is stored for the origin, nothing is written and the origin is
                // not marked exported.
                if (snapshots != null && snapshots.TryGetValue(origin, out originSnap) && originSnap != null)
                {
                    // Truth labels are written for both sides: 1 for long and -1 for short.
                    V304WriteTruthLabels(originSnap, 1);
                    V304WriteTruthLabels(originSnap, -1);
                    // Here features and audit are only looked up and never captured, so fo and ao
                    // can be null for the origin.
                    V238ResearchFeatureSnapshot fo = null; v238FeatureByBar.TryGetValue(originSnap.BarIndex, out fo);
                    V221DecisionAudit ao = null; v221DecisionAuditByBar.TryGetValue(originSnap.BarIndex, out ao);
                    string dt = V304DecisionPointType(originSnap, fo, ao);
                    // Origins with a decision point type get long and short control samples and
                    // entry-outcome rows. Origins of type "NONE" still get python-master and
                    // episode-kernel rows.
                    if (dt != "NONE")
                    {
                        // The control id joins the origin bar, the side letter and the decision
                        // type, so ids are unique per bar, side and type.
                        V304WriteControlSample("CTRL" + originSnap.BarIndex + "_L_" + dt, originSnap, fo, ao, 1, dt);
                        V304WriteControlSample("CTRL" + originSnap.BarIndex + "_S_" + dt, originSnap, fo, ao, -1, dt);
                        V304BWritePythonMasterRows(originSnap, fo, ao, dt);
                        V304BWriteEntryOutcomeRows(originSnap, fo, ao, dt);
                        V311WriteOpportunityEpisodeKernelRows(originSnap, fo, ao, dt);
                    }
                    else
                    {
                        V304BWritePythonMasterRows(originSnap, fo, ao, dt);
                        V311WriteOpportunityEpisodeKernelRows(originSnap, fo, ao, dt);
                    }
                    // Marked only after all of its rows were written.
                    v304TruthExportedBars.Add(origin);
                }
            }
        }

        /// <summary>
        /// Writes one row of the current bar's shape and volume figures, with sizes converted to
        /// ticks.
        /// </summary>
        private void V304WriteRawBarMatrix(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            if (v304RawBarMatrixWriter == null || snap == null) return;
            // The range is floored at one tick, so no division by range can hit zero. The close
            // position is the close's place in the bar from 0 to 1, written times 100. Delta is
            // normalized by total volume. Example: high 100.50, low 100.00, close 100.25 and a
            // tick size of 0.25 give a range of 2 ticks and a position of 50. A POC key of 0 is
            // exported as NaN.
            double range = Math.Max(TickSize, snap.High - snap.Low); double body = Math.Abs(snap.Close - snap.Open); double upper = snap.High - Math.Max(snap.Open, snap.Close); double lower = Math.Min(snap.Open, snap.Close) - snap.Low; double pos = range <= 0.0f ? 0.5f : (snap.Close - snap.Low) / range; double vol = Math.Max(0.0f, snap.Buy + snap.Sell); double dnorm = vol <= 0.0f ? 0f : snap.Delta / vol; double poc = snap.PocKey == 0 ? double.NaN : KeyToPrice(snap.PocKey);
            // Source quality falls back to "Q0_UNAVAILABLE" when the feature snapshot or its
            // quality is null.
            List<string> vals = new List<string>(){V225ResearchSchemaVersion,v225ResearchRunId,V225I(snap.BarIndex),V225T(snap.Time),V225D(snap.Time),V225F(snap.Open),V225F(snap.High),V225F(snap.Low),V225F(snap.Close),V225F(range/TickSize),V225F(body/TickSize),V225F(upper/TickSize),V225F(lower/TickSize),V225F(pos*100.0f),V225F(vol),V225F(snap.Buy),V225F(snap.Sell),V225F(snap.Delta),V225F(Math.Abs(snap.Delta)),V225F(dnorm*100.0f),V225F(snap.CumulativeDelta),V225F(snap.SessionCumulativeDelta),V225F(poc),V225F(snap.PocVolume),V225F(vol),V225F(range/TickSize), f == null ? "Q0_UNAVAILABLE" : f.SourceQuality ?? "Q0_UNAVAILABLE", "CAUSAL_BAR_FEATURES_ONLY"};
            V225WriteRow(v304RawBarMatrixWriter, vals, v304RawBarMatrixHeaderCount, "V311_RAW_BAR_MATRIX"); v304RawBarMatrixRows++;
        }
        /// <summary>
        /// Writes one raw row per detected order-flow event on this bar, drawn from the feature
        /// snapshot and the decision audit.
        /// </summary>
        private void V304WriteOrderflowEvents(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V221DecisionAudit a)
        {
            if (v304OrderflowEventRawWriter == null || snap == null) return;
            List<string> events = new List<string>();
            if (f != null)
            {
                // Each event is encoded as name|side|score|price|quality and split back apart
                // below. This relies on no field containing '|'.
                if (f.SweepSide != 0) events.Add("SWEEP|"+f.SweepSide+"|"+V225F(f.SweepScore)+"|"+V225F(f.SweepPrice)+"|"+(f.SweepQuality??"Q0_UNAVAILABLE"));
                if (f.RejectionSide != 0) events.Add("REJECTION|"+f.RejectionSide+"|"+V225F(f.RejectionScore)+"|"+V225F(f.RejectionPrice)+"|"+(f.RejectionQuality??"Q0_UNAVAILABLE"));
                if (f.V294ExtremeFailureSide != 0) events.Add("FOOTPRINT_FAILURE|"+f.V294ExtremeFailureSide+"|"+V225F(f.V294ExtremeFailureScore)+"|NA|"+(f.FootprintQuality??"Q1_PROXY"));
                if (f.V294StackedImbalanceSide != 0) events.Add("STACKED_IMBALANCE|"+f.V294StackedImbalanceSide+"|"+V225F(f.V294StackedImbalanceScore)+"|NA|"+(f.FootprintQuality??"Q1_PROXY"));
                if (f.V294TapeSequenceSide != 0) events.Add("TAPE_SEQUENCE|"+f.V294TapeSequenceSide+"|"+V225F(f.V294TapeSequenceScore)+"|NA|"+(f.V294TapeQuality??"Q1_PROXY"));
                if (f.V294TapeHandoffSide != 0) events.Add("TAPE_HANDOFF|"+f.V294TapeHandoffSide+"|"+V225F(f.V294TapeSequenceScore)+"|NA|"+(f.V294TapeQuality??"Q1_PROXY"));
            }
            if (a != null)
            {
                if (a.AbsorptionTrigger) events.Add("ABSORPTION|"+a.AbsorptionSide+"|"+V225F(a.AbsorptionScore)+"|NA|Q2_RESEARCH");
                if (a.BigTradeTrigger) events.Add("BIG_TRADE|"+a.BigTradeEventSide+"|"+V225F(a.BigTradeEventVolume)+"|NA|Q2_RESEARCH");
                if (a.AcceptanceTrigger) events.Add("ACCEPTANCE|"+a.AcceptanceSide+"|"+V225F(a.AcceptanceScore)+"|NA|Q2_RESEARCH");
            }
            // The DELTA_BAR fallback is added only when no other event fired and the absolute
            // delta reaches max(50, volume × V354ImpactWeight). Example: buy 600, sell 400 and a
            // weight of 0.1 give a threshold of 100, so a delta of 200 adds a long event.
            if (events.Count == 0 && Math.Abs(snap.Delta) >= Math.Max(50.0,(snap.Buy+snap.Sell)*V354ImpactWeight)) events.Add("DELTA_BAR|"+(snap.Delta>0?"1":"-1")+"|"+V225F(Math.Abs(snap.Delta))+"|NA|Q2_RESEARCH");
            foreach (string item in events)
            {
                // Missing parts get defaults: side 0, score 0, price NaN and quality
                // "Q0_UNAVAILABLE".
                string[] p = item.Split('|'); string name = p.Length > 0 ? p[0] : "EVENT"; int side = p.Length > 1 ? V304ParseInt(p[1]) : 0; double score = p.Length > 2 ? V304ParseDouble(p[2]) : 0.0; double price = p.Length > 3 ? V304ParseDouble(p[3]) : double.NaN; string quality = p.Length > 4 ? p[4] : "Q0_UNAVAILABLE";
                double dist = V304EdgeDistanceTicks(snap, a);
                // "At edge" means within 8 ticks. The test, broken and reclaim flags are substring
                // checks on the edge state text.
                List<string> vals = new List<string>(){V225ResearchSchemaVersion,v225ResearchRunId,V225I(snap.BarIndex),V225T(snap.Time),V225D(snap.Time),name,V225I(side),V225F(score),V225F(price),V225F(score),"DYNAMIC",V225F(snap.Delta),V225F(snap.CumulativeDelta),V225F((snap.High - snap.Close)/TickSize),V225F((snap.Close - snap.Low)/TickSize),V225F(dist),V225B(dist <= 8.0),V225B(V304FirstTouch(a)),V225B(V304EdgeState(a).Contains("TEST")),V225B(V304EdgeState(a).Contains("BROKEN")),V225B(V304EdgeState(a).Contains("RECLAIM")),quality,f==null?"NONE":(f.EventStack??"NONE"),"CAUSAL_EVENT_RAW"};
                V225WriteRow(v304OrderflowEventRawWriter, vals, v304OrderflowEventRawHeaderCount, "V311_ORDERFLOW_EVENT_RAW"); v304OrderflowEventRawRows++;
            }
        }
        /// <summary>
        /// Writes one row per bar describing where the bar sits relative to the audited edge.
        /// </summary>
        private void V304WriteEdgeLocationMatrix(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V221DecisionAudit a)
        {
            if (v304EdgeLocationMatrixWriter == null || snap == null) return;
            // A missing audit or edge tag is treated as "NO_EDGE". The level is written as NaN,
            // and the tested count and age as 0.
            string edgeTag = a == null ? "NO_EDGE" : a.EdgeTag ?? "NO_EDGE"; string family = V304EdgeFamily(edgeTag); string tf = V304EdgeTimeframe(edgeTag); double level = double.NaN; double dist = V304EdgeDistanceTicks(snap, a); string state = V304EdgeState(a); int tested = 0; double age = 0.0;
            // Distance buckets are AT_EDGE up to 8 ticks, NEAR_EDGE up to 25 and AWAY beyond. A
            // NaN distance fails both comparisons and falls into AWAY.
            List<string> vals = new List<string>(){V225ResearchSchemaVersion,v225ResearchRunId,V225I(snap.BarIndex),V225T(snap.Time),V225D(snap.Time),edgeTag,family,tf,V225F(level),V225F(dist),state,V225I(-1),V225B(edgeTag.ToUpperInvariant().Contains("NAKED")),V225B(state.Contains("FRESH") || state.Contains("FIRST")),V225B(V304FirstTouch(a)),V225I(0),V225I(0),V225I(0),V225I(0),V225I(tested),V225F(age),dist <= 8.0 ? "AT_EDGE" : dist <= 25.0 ? "NEAR_EDGE" : "AWAY", "CAUSAL_EDGE_LOCATION"};
            V225WriteRow(v304EdgeLocationMatrixWriter, vals, v304EdgeLocationMatrixHeaderCount, "V311_EDGE_LOCATION_MATRIX"); v304EdgeLocationMatrixRows++;
        }
    }
}
