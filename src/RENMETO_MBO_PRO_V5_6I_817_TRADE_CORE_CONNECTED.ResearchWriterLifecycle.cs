/*
 * Manages the research CSV outputs from creation to promotion. V225OpenWriter clears stale copies,
 * opens each file under a ".partial" name, writes its header and records the partial-to-final pair
 * in v226PartialToFinalPaths. V227CloseResearchWriters later uses that map to rename partials to
 * final names when promote is true. V227WriteCensoredActiveTrade returns early once
 * v225TradeWriter is null, so it only writes before the writers are closed, while
 * V227AppendPromotedFinalReadiness reads the promoted final paths and so belongs after promotion.
 * Most failures only clear flags such as v226WriterFlushSuccess and v226RunComplete, which
 * V301ShortDiagnosticIntegrityComplete folds into one pass/fail result.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Removes a leftover file so new output never starts on top of an earlier run's data; a
        /// null or empty path, or a file that is not there, returns without doing anything.
        /// </summary>
        private void V355DDeleteStaleResearchFileOrThrow(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;
            try
            {
                File.Delete(path);
                // Existence is checked again after Delete, and a file that is still present is
                // turned into an error, so the caller never goes on with stale output in place.
                if (File.Exists(path))
                    throw new IOException("STALE_RESEARCH_FILE_REMAINS: " + path);
            }
            catch (Exception ex)
            {
                // Any failure, including the re-check above, counts as a schema error and stores
                // its exception type in the readiness status before being rethrown with the path,
                // keeping the original exception as InnerException.
                v225SchemaErrorCount++;
                v225LastReadinessStatus = "WRITER_STALE_FILE_DELETE_ERROR_" + ex.GetType().Name;
                throw new IOException("Unable to remove stale research output: " + path, ex);
            }
        }

        /// <summary>
        /// Returns a writer whose header is already on disk. When V286ShouldPersistWriter rejects
        /// the name, a writer over Stream.Null is returned so callers can write without null
        /// checks; nothing reaches disk, only the suppressed count rises, and no partial mapping is
        /// recorded, so promotion never sees it.
        /// </summary>
        private StreamWriter V225OpenWriter(string fileName, List<string> header)
        {
            if (!V286ShouldPersistWriter(fileName))
            {
                v285SuppressedWriterCount++;
                return new StreamWriter(Stream.Null) { AutoFlush = false };
            }
            string finalPath = Path.Combine(v225ResearchDirectory, fileName);
            string partialPath = finalPath + ".partial";
            // Both names are cleared first: the partial must be gone because FileMode.CreateNew
            // below throws when the file exists, and removing the final name keeps an earlier
            // run's result from surviving if this run is never promoted.
            V355DDeleteStaleResearchFileOrThrow(partialPath);
            V355DDeleteStaleResearchFileOrThrow(finalPath);
            // Both the FileStream and the StreamWriter get 1 MiB buffers. UTF8Encoding(false)
            // writes no byte-order mark, so the first column name is not preceded by BOM bytes.
            // FileShare.Read lets other readers open the file while it grows.
            StreamWriter writer = new StreamWriter(new FileStream(partialPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 1048576), new UTF8Encoding(false), 1048576);
            writer.AutoFlush = false;
            // Initial capacity guesses about 14 characters per column with a floor of 256; for
            // example 40 columns gives 560. StringBuilder grows past this if needed.
            StringBuilder sb = new StringBuilder(Math.Max(256, header.Count * 14));
            for (int i = 0; i < header.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // Column names pass through CsvSafe and are joined by commas, with no leading or
                // trailing comma.
                sb.Append(CsvSafe(header[i]));
            }
            writer.WriteLine(sb.ToString());
            // Flushed at once despite AutoFlush being off, so a partial file that exists on disk
            // carries its header line.
            writer.Flush();
            // Registered only after the header is written, so a throw while opening leaves no
            // mapping. The indexer overwrites an earlier entry for the same partial path instead
            // of throwing on a duplicate.
            v226PartialToFinalPaths[partialPath] = finalPath;
            return writer;
        }

        /// <summary>
        /// Flushes each listed writer without closing it, skipping nulls. A failing writer does not
        /// stop the rest; it only makes the result false.
        /// </summary>
        private bool V227FlushAllWriters()
        {
            bool ok = true;
            // The array is rebuilt from the current field values on each call and matches the list
            // in V227CloseResearchWriters; a writer field left out of it is not flushed by this
            // method.
            StreamWriter[] writers = new StreamWriter[]
            {
                v225CoreBarWriter,v225EventWriter,v225CandidateWriter,v348ExcessRBackfillWriter,v354ForceWriter,v354ForceSetupWriter,v355EnvironmentWriter,v355OfiStateWriter,v355OfiSetupWriter,v281CandidateCompactWriter,v255DiscoveryWriter,v225TradeWriter,v225ReadinessWriter,
                v250RouteAuditWriter,v239ThresholdObservationWriter,v239ThresholdSummaryWriter,v251ParityAuditWriter,v251PerformanceAuditWriter,v252IauLevelWriter,v252TimeAnchorWriter,v257StructureWriter,v257ZoneWriter,v257MidasWriter,
                v258MoveEpisodeWriter,v258PreconditionWriter,v258ControlWriter,v258PatternSummaryWriter,v301NoEntryCandidateWriter,v301EntryGapSummaryWriter,v301EntryGapShadowWriter,v301EntryGapShadowSummaryWriter,v301SegmentConsistencyWriter,v301LearnedWatchlistWriter,v301LearnedVetoWriter,v301ContextExceptionWriter,v301CausalShadowWriter,v301CausalShadowSummaryWriter,v301EntryGapParityWriter,v302CausalFilterImpactWriter,
                v304DatasetManifestWriter,v304RawBarMatrixWriter,v304OrderflowEventRawWriter,v304EdgeLocationMatrixWriter,v304ContextRegimeMatrixWriter,v304PathDestinationMatrixWriter,v304SequenceWindowMatrixWriter,v304DecisionPointMatrixWriter,v304EntryCandidateMatrixWriter,v304TruthLabelMatrixWriter,v304MoveOriginWindowMatrixWriter,v304ControlSampleMatrixWriter,v304bEventDnaMatrixWriter,v304bPythonMasterMatrixWriter,v304bEntryOutcomeMatrixWriter,v307gShadowDiscoveryWriter,v311DynamicSideSelectionWriter,v312ShadowCandidateMarkerWriter,v312AggressionFailureTradeLedgerWriter,v311OpportunityTruthWriter,v311EdgeReactionEpisodeWriter,v311MoveOriginCausalWriter,v311EntryTimingQualityWriter,v311StructureStopDiscoveryWriter,v311AntiSetupVetoDiscoveryWriter,v311DayTypeRegimeWriter,v311HumanReplayLabelJoinWriter,
                v259AuctionContextWriter,v260CausalFeatureWriter,v260ResponseLedgerWriter,v261AuctionMemoryWriter,
                v264ObjectiveSummaryWriter,v264ShadowOutcomeWriter,v265TrapReasonWriter,v266RoutePromotionWriter,v266PathCalibrationWriter,v266AntiContextWriter,
                v267FrozenLedgerWriter,v267OosSummaryWriter,v267VetoImpactWriter,v267PathRuleImpactWriter,v267FrozenRouteOosWriter,v267ChartMarkerAuditWriter,v267SlowPathAuditWriter,
                v268SegmentMapWriter,v268HypothesisAuditWriter,v268DiscoveryShortlistWriter,v268FinalCatalogWriter,v268VetoCatalogWriter,
                v269SetupVetoAuditWriter,
                v271EdgeParityWriter,v271EventCalibrationWriter,v271CandlePocWriter,v271MoveTruthWriter,v271VetoOutcomeWriter,v271DestinationWriter,v271ActorSequenceWriter,
                v286M2SLedgerWriter,v286M2SSummaryWriter,v292M2SPortfolioWriter
            };
            for (int i = 0; i < writers.Length; i++)
            {
                try { if (writers[i] != null) writers[i].Flush(); }
                catch { ok = false; }
            }
            return ok;
        }

        /// <summary>
        /// Flushes, closes and disposes each listed writer, then resets the writer fields; promote
        /// decides whether the partial files are renamed to their final names afterwards.
        /// </summary>
        private void V227CloseResearchWriters(bool promote)
        {
            StreamWriter[] writers = new StreamWriter[]
            {
                v225CoreBarWriter,v225EventWriter,v225CandidateWriter,v348ExcessRBackfillWriter,v354ForceWriter,v354ForceSetupWriter,v355EnvironmentWriter,v355OfiStateWriter,v355OfiSetupWriter,v281CandidateCompactWriter,v255DiscoveryWriter,v225TradeWriter,v225ReadinessWriter,
                v250RouteAuditWriter,v239ThresholdObservationWriter,v239ThresholdSummaryWriter,v251ParityAuditWriter,v251PerformanceAuditWriter,v252IauLevelWriter,v252TimeAnchorWriter,v257StructureWriter,v257ZoneWriter,v257MidasWriter,
                v258MoveEpisodeWriter,v258PreconditionWriter,v258ControlWriter,v258PatternSummaryWriter,v301NoEntryCandidateWriter,v301EntryGapSummaryWriter,v301EntryGapShadowWriter,v301EntryGapShadowSummaryWriter,v301SegmentConsistencyWriter,v301LearnedWatchlistWriter,v301LearnedVetoWriter,v301ContextExceptionWriter,v301CausalShadowWriter,v301CausalShadowSummaryWriter,v301EntryGapParityWriter,v302CausalFilterImpactWriter,
                v304DatasetManifestWriter,v304RawBarMatrixWriter,v304OrderflowEventRawWriter,v304EdgeLocationMatrixWriter,v304ContextRegimeMatrixWriter,v304PathDestinationMatrixWriter,v304SequenceWindowMatrixWriter,v304DecisionPointMatrixWriter,v304EntryCandidateMatrixWriter,v304TruthLabelMatrixWriter,v304MoveOriginWindowMatrixWriter,v304ControlSampleMatrixWriter,v304bEventDnaMatrixWriter,v304bPythonMasterMatrixWriter,v304bEntryOutcomeMatrixWriter,v307gShadowDiscoveryWriter,v311DynamicSideSelectionWriter,v312ShadowCandidateMarkerWriter,v312AggressionFailureTradeLedgerWriter,v311OpportunityTruthWriter,v311EdgeReactionEpisodeWriter,v311MoveOriginCausalWriter,v311EntryTimingQualityWriter,v311StructureStopDiscoveryWriter,v311AntiSetupVetoDiscoveryWriter,v311DayTypeRegimeWriter,v311HumanReplayLabelJoinWriter,
                v259AuctionContextWriter,v260CausalFeatureWriter,v260ResponseLedgerWriter,v261AuctionMemoryWriter,
                v264ObjectiveSummaryWriter,v264ShadowOutcomeWriter,v265TrapReasonWriter,v266RoutePromotionWriter,v266PathCalibrationWriter,v266AntiContextWriter,
                v267FrozenLedgerWriter,v267OosSummaryWriter,v267VetoImpactWriter,v267PathRuleImpactWriter,v267FrozenRouteOosWriter,v267ChartMarkerAuditWriter,v267SlowPathAuditWriter,
                v268SegmentMapWriter,v268HypothesisAuditWriter,v268DiscoveryShortlistWriter,v268FinalCatalogWriter,v268VetoCatalogWriter,
                v269SetupVetoAuditWriter,
                v271EdgeParityWriter,v271EventCalibrationWriter,v271CandlePocWriter,v271MoveTruthWriter,v271VetoOutcomeWriter,v271DestinationWriter,v271ActorSequenceWriter,
                v286M2SLedgerWriter,v286M2SSummaryWriter,v292M2SPortfolioWriter
            };
            for (int i = 0; i < writers.Length; i++)
            {
                try
                {
                    if (writers[i] != null)
                    {
                        // A failure in any of these steps sets v226WriterFlushSuccess to false,
                        // which V301ShortDiagnosticIntegrityComplete requires to be true; the loop
                        // still moves on to the next writer.
                        writers[i].Flush();
                        writers[i].Close();
                        writers[i].Dispose();
                    }
                }
                catch { v226WriterFlushSuccess = false; }
            }
            // The fields are reset after the loop whatever happened inside it, so a writer whose
            // close failed is dropped too; later code that checks for null, such as
            // V227WriteCensoredActiveTrade, then does nothing.
            v225CoreBarWriter=null;v225EventWriter=null;v225CandidateWriter=null;v348ExcessRBackfillWriter=null;v354ForceWriter=null;v354ForceSetupWriter=null;v355EnvironmentWriter=null;v355OfiStateWriter=null;v355OfiSetupWriter=null;v281CandidateCompactWriter=null;v255DiscoveryWriter=null;v225TradeWriter=null;v225ReadinessWriter=null;v250RouteAuditWriter=null;
            v239ThresholdObservationWriter=null;v239ThresholdSummaryWriter=null;v251ParityAuditWriter=null;v251PerformanceAuditWriter=null;v252IauLevelWriter=null;v252TimeAnchorWriter=null;v257StructureWriter=null;v257ZoneWriter=null;v257MidasWriter=null;v258MoveEpisodeWriter=null;v258PreconditionWriter=null;v258ControlWriter=null;v258PatternSummaryWriter=null;v259AuctionContextWriter=null;v260CausalFeatureWriter=null;v260ResponseLedgerWriter=null;v261AuctionMemoryWriter=null;
            v264ObjectiveSummaryWriter=null;v264ShadowOutcomeWriter=null;v265TrapReasonWriter=null;v266RoutePromotionWriter=null;v266PathCalibrationWriter=null;v266AntiContextWriter=null;
            v267FrozenLedgerWriter=null;v267OosSummaryWriter=null;v267VetoImpactWriter=null;v267PathRuleImpactWriter=null;v267FrozenRouteOosWriter=null;v267ChartMarkerAuditWriter=null;v267SlowPathAuditWriter=null;
            v268SegmentMapWriter=null;v268HypothesisAuditWriter=null;v268DiscoveryShortlistWriter=null;v268FinalCatalogWriter=null;v268VetoCatalogWriter=null;
            v269SetupVetoAuditWriter=null;
            v271EdgeParityWriter=null;v271EventCalibrationWriter=null;v271CandlePocWriter=null;v271MoveTruthWriter=null;v271VetoOutcomeWriter=null;v271DestinationWriter=null;v271ActorSequenceWriter=null;
            v286M2SLedgerWriter=null;v286M2SSummaryWriter=null;v292M2SPortfolioWriter=null;
            // Without promote the files keep their .partial names and the mapping is left
            // untouched.
            if (!promote) return;
            v226FinalizedFileCount = 0;
            // The count restarts at zero so it reflects this promotion only. For each pair, an
            // existing final file is deleted first because File.Move throws when the destination
            // exists; partials no longer on disk are skipped and not counted. A failure on one
            // pair marks the run incomplete but the rest are still tried.
            foreach (KeyValuePair<string, string> item in v226PartialToFinalPaths.ToList())
            {
                try
                {
                    if (File.Exists(item.Value)) File.Delete(item.Value);
                    if (File.Exists(item.Key)) { File.Move(item.Key, item.Value); v226FinalizedFileCount++; }
                }
                catch { v226RunComplete = false; }
            }
        }

        /// <summary>
        /// At end of data, writes the still-open signal as a trade row marked CENSORED_END_OF_DATA.
        /// The row is built from a new record marked Resolved, so v216QActiveSignal itself is not
        /// changed. Nothing is written if there is no signal, it is already resolved, or the trade
        /// writer is closed.
        /// </summary>
        private void V227WriteCensoredActiveTrade()
        {
            if (v216QActiveSignal == null || v216QActiveSignal.Resolved || v225TradeWriter == null) return;
            V301LiveSignalRecord clone = new V301LiveSignalRecord();
            V301LiveSignalRecord src = v216QActiveSignal;
            // HeldBars counts entry and last bar inclusively: entry 100 and last bar 104 give 5.
            // The result is held at 0 if the last bar comes before entry.
            clone.SignalId = src.SignalId; clone.BarIndex = src.BarIndex; clone.CandidateBar = src.CandidateBar; clone.EntryBar = src.EntryBar; clone.ExitBar = v225LastResearchBar; clone.HeldBars = Math.Max(0, v225LastResearchBar - src.EntryBar + 1); clone.HorizonBars = src.HorizonBars; clone.CostTicks = src.CostTicks; clone.Side = src.Side; clone.Setup = src.Setup; clone.EntryModel = src.EntryModel; clone.RouteTier = src.RouteTier; clone.RouteCode = src.RouteCode; clone.RoutePriority = src.RoutePriority; clone.RouteKey = src.RouteKey; clone.CanonicalCandidateId = src.CanonicalCandidateId; clone.CanonicalCandidateKey = src.CanonicalCandidateKey; clone.CanonicalExecutionId = src.CanonicalExecutionId; clone.ModelTriggered = src.ModelTriggered; clone.ModelEntryBar = src.ModelEntryBar; clone.ModelEntryPrice = src.ModelEntryPrice; clone.EntryBarParity = src.EntryBarParity; clone.EntryPriceParity = src.EntryPriceParity; clone.EntryParityStatus = src.EntryParityStatus; clone.V263EntryPathReady = src.V263EntryPathReady; clone.V263EntryPathTag = src.V263EntryPathTag; clone.V263EntryClearPathTicks = src.V263EntryClearPathTicks; clone.V263EntryObstacleCount = src.V263EntryObstacleCount; clone.V263EntryObstacleStrength = src.V263EntryObstacleStrength; clone.V263EntryCorridorTicks = src.V263EntryCorridorTicks; clone.V263EntryCorridorState = src.V263EntryCorridorState; clone.Reason = src.Reason; clone.ExitStatus = "CENSORED_END_OF_DATA"; clone.EntryPrice = src.EntryPrice; clone.StopTicks = src.StopTicks; clone.TargetTicks = src.TargetTicks; clone.Score = src.Score;
            BarOfSnapshot final = V301GetSnapshot(v225LastResearchBar);
            // Without a final snapshot, a positive TickSize and a positive StopTicks, the signal's
            // own GrossR and NetR are copied instead of marking to market.
            if (final != null && TickSize > 0 && src.StopTicks > 0)
            {
                // Marks to market at the final close in R: side times price move, divided by
                // TickSize and StopTicks. Long (side 1), entry 100.00, close 100.50, tick 0.25,
                // stop 8: 2 ticks / 8 = 0.25R.
                clone.GrossR = src.Side * (final.Close - src.EntryPrice) / TickSize / Math.Max(1, src.StopTicks);
                // Clamped to the range from -1 to TargetTicks/StopTicks, so a censored trade never
                // shows more than the stop loss or the target; with target 16 and stop 8 the range
                // is -1 to 2.
                clone.GrossR = Math.Max(-1.0, Math.Min(src.TargetTicks / (double)Math.Max(1, src.StopTicks), clone.GrossR));
                // Cost ticks are converted to R and subtracted: 2 cost ticks with stop 8 is 0.25R,
                // turning 0.25 gross into 0.0 net.
                clone.NetR = clone.GrossR - src.CostTicks / (double)Math.Max(1, src.StopTicks);
            }
            else { clone.GrossR = src.GrossR; clone.NetR = src.NetR; }
            clone.MaxFavorableTicks = src.MaxFavorableTicks; clone.MaxAdverseTicks = src.MaxAdverseTicks; clone.Resolved = true; clone.Frozen = V224CloneFrozenSetup(src.Frozen);
            // Written as a CENSORED event at the last research bar, the same bar used as ExitBar.
            V225WriteTradeEvent(clone, "CENSORED", v225LastResearchBar);
        }

        /// <summary>
        /// Finds the first promoted final path whose name contains "_READINESS_" (case-insensitive)
        /// and appends a FINAL_PROMOTED readiness record to it. If no such path exists or the file
        /// is not on disk, the run is marked incomplete and nothing is written.
        /// </summary>
        private void V227AppendPromotedFinalReadiness()
        {
            string finalReadiness = v226PartialToFinalPaths.Values.FirstOrDefault(x => x.IndexOf("_READINESS_", StringComparison.OrdinalIgnoreCase) >= 0);
            if (string.IsNullOrEmpty(finalReadiness) || !File.Exists(finalReadiness)) { v226RunComplete = false; return; }
            // v225ReadinessWriter is set to an append-mode writer on the final file for this one
            // record and reset to null afterwards, on failure as well.
            try { v225ReadinessWriter = new StreamWriter(finalReadiness, true); V225WriteReadiness(null, "FINAL_PROMOTED"); v225ReadinessWriter.Flush(); v225ReadinessWriter.Close(); v225ReadinessWriter.Dispose(); v225ReadinessWriter = null; }
            catch { v225ReadinessWriter = null; v226RunComplete = false; }
        }

        /// <summary>
        /// Returns true when deep archiving is off. Otherwise moves the research log to the full
        /// master path, replacing any file there, and points v75LogFilePath at the new location. It
        /// returns false when the target is empty or "NONE", when the log is missing, or on any
        /// exception.
        /// </summary>
        private bool V227PromoteDeepArchive()
        {
            if (!V227DeepArchiveEnabled()) return true;
            try
            {
                // Closing first releases the log's handle; on Windows an open file cannot be
                // moved.
                CloseV75ResearchLog();
                if (string.IsNullOrEmpty(v226FullMasterFinalPath) || v226FullMasterFinalPath == "NONE") return false;
                if (string.IsNullOrEmpty(v75LogFilePath) || !File.Exists(v75LogFilePath)) return false;
                if (File.Exists(v226FullMasterFinalPath)) File.Delete(v226FullMasterFinalPath);
                File.Move(v75LogFilePath, v226FullMasterFinalPath);
                v75LogFilePath = v226FullMasterFinalPath;
                // The result confirms that the destination exists after the move.
                return File.Exists(v75LogFilePath);
            }
            catch { return false; }
        }

        /// <summary>
        /// True only in research mode with a window of 1 to 29 calendar days while the full
        /// diagnostic pass is active; 14 days qualifies, while 0 or 30 do not.
        /// </summary>
        private bool V301ShortDiagnosticMode()
        {
            return EnableResearchMode && ResearchWindowCalendarDays > 0 && ResearchWindowCalendarDays < 30 && V286FullDiagnosticPassActive();
        }

        /// <summary>
        /// All-or-nothing integrity check for short diagnostic runs. It needs successful flushes,
        /// zero schema, duplicate, out-of-order, render, module and registry errors, completed
        /// warmup and seed resets, and a coverage status other than FINAL_UNRESOLVED. The M2S
        /// counters count only when V286EnableMovementComposer is on; when it is off those terms
        /// are true whatever the counters hold.
        /// </summary>
        private bool V301ShortDiagnosticIntegrityComplete()
        {
            return V301ShortDiagnosticMode() &&
                v226WriterFlushSuccess &&
                v225SchemaErrorCount == 0 &&
                v225DuplicateBarCount == 0 &&
                v225OutOfOrderBarCount == 0 &&
                v223RenderErrorTotal == 0 &&
                v237ModuleErrorCount == 0 &&
                v251RouteRegistryMismatchCount == 0 &&
                v251FrozenContextFallbacks == 0 &&
                v254WarmupStateResetDone &&
                v281CanonicalLocationSeedResetDone &&
                v281CoverageInvariantStatus != "FINAL_UNRESOLVED" &&
                v281ResearchEndTradingDayComplete &&
                v281CriticalFullAuditCoverageOk &&
                (!V286EnableMovementComposer || v292M2SCausalStopViolations == 0) &&
                (!V286EnableMovementComposer || v292M2SFutureLabelObservationBlocks == 0) &&
                (!V286EnableMovementComposer || v292M2SExternalCatalogRuleRejects == 0) &&
                (!V286EnableMovementComposer || v292M2SSegmentTradingDayFallbacks == 0) &&
                (!V286EnableMovementComposer || v292M2SMissingFrozenSnapshots == 0) &&
                (!V286EnableMovementComposer || v292M2SMissingFrozenFeatures == 0) &&
                (!V286EnableMovementComposer || v292M2SPlanSnapshotFallbacks == 0);
        }
    }
}
