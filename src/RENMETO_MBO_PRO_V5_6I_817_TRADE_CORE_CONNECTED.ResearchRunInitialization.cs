/*
 * Sets up one research run of the indicator. When research mode is on, it creates the output
 * folder under the user data directory and builds a run ID from the instrument name and the local
 * start time. It then resets the run's counters, collections and sentinel values, builds the
 * column list for each CSV output and opens one writer per file, with the run ID in every file
 * name. Column counts go into fields beside the writers, and the run manifest is written last. The
 * resets must finish before any writer opens. The run ID must exist before any file or marker name
 * is built. Any exception sets an error readiness status, counts a schema error and hands cleanup
 * to the writer-close routine.
 */
#region Using declarations
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Xml.Serialization;

using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V2.12 Core Conselho Research

        /// <summary>
        /// Returns nothing; its whole effect is the fields it resets and the writer fields it
        /// assigns. The body has three phases that must stay in this order: reset per-run state,
        /// build header lists and record their counts, then open writers and write the manifests.
        /// Every step sits in one try block. An exception at any point therefore skips all later
        /// steps, including setting the flush flag and writing the run manifest.
        /// </summary>
        private void V225InitProfessionalResearch()
        {
            // With research mode off, the method returns before doing anything. No folder is
            // created and no run ID is built. Every writer field and counter keeps whatever value
            // it already had, and the readiness status is left unchanged.
            if (!EnableResearchMode)
                return;

            // One try block covers folder creation, the state reset and every writer open. A
            // failure partway through leaves the resets done up to that point in effect. Only the
            // writers assigned before the failure are in place when the catch runs.
            try
            {
                // The folder sits directly under the platform's user data directory. Every
                // research run on the machine writes into this same folder. Runs are kept apart
                // only by the run ID embedded in each file name.
                string root = Path.Combine(Globals.UserDataDir, "AK_GC_Research");
                // The directory field is set before the folder is checked or created. It therefore
                // holds the path even when creation throws and control passes to the catch.
                v225ResearchDirectory = root;
                // CreateDirectory also creates any missing parent folders. If it throws, for
                // example because permission is missing, control goes straight to the catch and
                // the readiness status becomes INIT_ERROR_ plus the exception type name, such as
                // INIT_ERROR_UnauthorizedAccessException.
                if (!Directory.Exists(root))
                    Directory.CreateDirectory(root);

                // Falls back to UNKNOWN when either the instrument or its master instrument is
                // null; both are checked before Name is read. Only spaces are replaced. A master
                // name such as 'A B' becomes 'A_B', and any other character passes into every file
                // name unchanged.
                string instrument = Instrument != null && Instrument.MasterInstrument != null ? Instrument.MasterInstrument.Name.Replace(" ", "_") : "UNKNOWN";
                // The ID is the instrument part, an underscore and the local start time formatted
                // as eight date digits, an underscore and six time digits. The invariant culture
                // keeps those digits free of regional formatting. With one-second resolution, two
                // runs of the same instrument started in the same second get the same ID and so
                // the same file names.
                v225ResearchRunId = instrument + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);

                // Checkpoint bookkeeping restarts with zero counts and a MinValue trading day.
                // MinValue is earlier than any real bar time, so it can never equal a genuine
                // trading day.
                v285LastCheckpointTradingDay = DateTime.MinValue;
                v285CheckpointTradingDayCount = 0;
                v285CheckpointSequence = 0;
                v285DiscoveryKeysPruned = 0;
                v285ValidationCandidatesObserved = 0;
                v285SuppressedWriterCount = 0;
                v285CompactCandidatesSuppressed = 0;
                v285EmergencyPartialMarkerWritten = false;
                // The literal NONE marks that no checkpoint path has been set for this run. The
                // same literal is used for the full master final path a few lines below.
                v285CheckpointPath = "NONE";
                // Called after the checkpoint counters are zeroed and before the research window
                // fields are reset further down. If it sets any field that this method resets
                // later, that later reset overwrites it, so its position in the sequence matters.
                V286ResolveResumeDate();
                // Finalization and run-complete flags all start false. v226WriterFlushSuccess
                // stays false unless execution reaches the end of the writer-opening sequence. A
                // failed initialization therefore always leaves it false.
                v226ResearchFinalized = false;
                v226WriterFlushSuccess = false;
                v226RunComplete = false;
                // Candidate created, completed and censored counts and the finalized file count
                // restart at zero, so the tallies cover only this run.
                v226CandidatesCreated = 0;
                v226CandidatesCompleted = 0;
                v226CandidatesCensored = 0;
                v226FinalizedFileCount = 0;
                // Only the marker's file name is built here, from the run ID computed above; this
                // method writes nothing to that file. The run ID line must stay above this one, or
                // the name would carry whatever ID the field held before.
                v226RunCompleteMarker = "AK_GC_V318J_RUN_COMPLETE_" + v225ResearchRunId + ".txt";
                v226FullMasterFinalPath = "NONE";
                // Collections are emptied with Clear rather than replaced with new instances. Each
                // must therefore already exist when this runs. A null collection here throws
                // NullReferenceException, which jumps to the catch and skips every writer open.
                v226PartialToFinalPaths.Clear();
                // Discovery statistics and the set of observed episode models are emptied together
                // with their row and dedup-block counters, so discovery dedup applies only within
                // this run.
                v255DiscoveryStats.Clear();
                v255DiscoveryObservedEpisodeModels.Clear();
                v255DiscoveryRows = 0;
                v255DiscoveryEpisodeDedupBlocks = 0;
                // The candidate link map, executed canonical IDs, executed episode keys and
                // research trading days start empty. No ID or key from an earlier run can match an
                // entry in this one.
                v226CandidateLinkMap.Clear();
                v250ExecutedCanonicalIds.Clear();
                v250ExecutedEpisodeKeys.Clear();
                v250ResearchTradingDays.Clear();
                // The window starts unresolved and unbounded. A start of MinValue and an end of
                // MaxValue span every possible DateTime, so any bar time t satisfies start <= t <=
                // end until real bounds replace them.
                v250ResearchWindowResolved = false;
                v250ResearchWindowStart = DateTime.MinValue;
                v250ResearchWindowEnd = DateTime.MaxValue;
                // Requested and resolved end dates both start at MinValue and the fixed-end flag
                // is false. The policy string AUTO_LAST_LOADED_DATE and the status NOT_RESOLVED
                // record that no fixed end date has been parsed or applied yet.
                v275RequestedResearchEndDate = DateTime.MinValue;
                v275ResolvedResearchEndDate = DateTime.MinValue;
                v275FixedResearchEndApplied = false;
                v275ResearchWindowAnchorPolicy = "AUTO_LAST_LOADED_DATE";
                v275ResearchWindowEndParseStatus = "NOT_RESOLVED";
                // Counters for bars skipped by the window, confluence bars and markers, and
                // threshold rows suppressed outside the window all restart at zero for this run.
                v250ResearchBarsSkippedByWindow = 0;
                v250ConfluenceBars = 0;
                v250ConfluenceEligibleBars = 0;
                v251ResearchConfluenceBars = 0;
                v251ResearchConfluenceEligibleBars = 0;
                v250ConfluenceMarkers = 0;
                v251ThresholdBarsSuppressedOutsideWindow = 0;
                v251ThresholdObservationsSuppressedOutsideWindow = 0;
                v251ThresholdSummaryRowsSkipped = 0;
                v251ThresholdNoHitRows = 0;
                v251ThresholdOpenRows = 0;
                // Pending route IDs are 64-bit and restart at 1 for each run. They are unique only
                // within one run; the RunId column in each output tells runs apart.
                v251NextPendingRouteId = 1L;
                // Entry parity pass and block counts and the research-only halfback block count
                // restart at zero.
                v250EntryParityPass = 0;
                v250EntryParityBlock = 0;
                v250HalfbackResearchOnlyBlocks = 0;
                // Pending routes and all the expired-route audit sets are cleared together. This
                // run's route bookkeeping starts with no queued, pending-audit, audited or
                // reconciled entries carried over.
                v250PortfolioPendingRoutes.Clear();
                v275ExpiredRouteAuditPending.Clear();
                v275ExpiredRouteAuditIds.Clear();
                v275ExpiredRouteReconciledIds.Clear();
                v281ExpiredRoutesByCandidateId.Clear();
                // The seven expired-candidate outcome counters are zeroed as a group, so each
                // category count covers only routes that expire during this run.
                v275ExpiredCandidateMissingAtExpiry = 0;
                v275ExpiredCandidateFoundNoTriggerAtExpiry = 0;
                v275ExpiredModelTriggeredAfterWindow = 0;
                v275ExpiredModelMissedInsideWindow = 0;
                v275ExpiredCandidateNeverTriggeredFinal = 0;
                v275ExpiredCandidateMissingFinal = 0;
                v275ExpiredCandidateCensoredFinal = 0;
                // The set of queued route keys is cleared along with the queue, expiry, staleness,
                // overlap, selection, direction, link-wait and fill-collision counters. A route
                // key seen in an earlier run does not count as already queued.
                v250PortfolioQueuedRouteKeys.Clear();
                v250PortfolioRoutesQueued = 0;
                v250PortfolioRoutesExpired = 0;
                v250PortfolioRoutesStale = 0;
                v250PortfolioOverlapBlocks = 0;
                v250PortfolioQualitySelections = 0;
                v250PortfolioFrequencySelections = 0;
                v250PortfolioDirectionBlocks = 0;
                v250PortfolioNoLinkWaits = 0;
                v250PortfolioFillCollisions = 0;
                // Quality and frequency tallies of completed trades, winners and net R restart at
                // zero. If a win rate is taken as winners over completed trades, its denominator
                // is zero until a trade completes in this run.
                v250QualityCompletedTrades = 0;
                v250QualityWinningTrades = 0;
                v250QualityNetR = 0;
                v250FrequencyCompletedTrades = 0;
                v250FrequencyWinningTrades = 0;
                v250FrequencyNetR = 0;
                v250RouteAuditRows = 0;
                // The per-route dictionaries for eligible, queued, triggered, filled, expired,
                // collision, position-block, completed, winning and net R figures are emptied
                // rather than zeroed per key. A route key absent from them means that route has no
                // activity yet in this run.
                v250RouteEligibleCounts.Clear();
                v250RouteQueuedCounts.Clear();
                v250RouteTriggeredCounts.Clear();
                v250RouteFilledCounts.Clear();
                v250RouteExpiredCounts.Clear();
                v250RouteCollisionCounts.Clear();
                v250RoutePositionBlockCounts.Clear();
                v250RouteCompletedCounts.Clear();
                v250RouteWinningCounts.Clear();
                v250RouteNetR.Clear();
                // Portfolio-wide counters for qualified routes, multi-route bars, pre-queue
                // suppression, model and shadow triggers and position blocks restart at zero.
                v250PortfolioQualifiedRoutes = 0;
                v250PortfolioBarsWithMultipleRoutes = 0;
                v250PortfolioSuppressedBeforeQueue = 0;
                v250PortfolioModelTriggers = 0;
                v250PortfolioShadowTriggers = 0;
                v250PortfolioPositionBlocks = 0;
                // The route registry mismatch count and the sets of encountered executable and
                // shadow routes restart empty, so mismatch checks compare only routes met during
                // this run.
                v251RouteRegistryMismatchCount = 0;
                v251EncounteredExecutableRoutes.Clear();
                v251EncounteredShadowRoutes.Clear();
                v251ParityAuditRows = 0;
                v251PerformanceAuditRows = 0;
                // Snapshot bar counts for loaded, warm-up and in-window bars restart at zero.
                // Dropping the processing snapshot reference means no previous run's snapshot is
                // reused, and both processed snapshot times go back to MinValue.
                v251LoadedSnapshotBars = 0;
                v251WarmupSnapshotBars = 0;
                v251ResearchWindowSnapshotBars = 0;
                v251ProcessingSnapshot = null;
                // Frozen context restore and fallback counts restart at zero, and the frozen
                // decision contexts keyed by bar are cleared. Bar indexes start again from zero on
                // a reload, so entries kept from an earlier run could otherwise be found under the
                // same bar keys.
                v251FrozenContextRestores = 0;
                v251FrozenContextFallbacks = 0;
                v251FirstProcessedSnapshotTime = DateTime.MinValue;
                v251LastProcessedSnapshotTime = DateTime.MinValue;
                v251FrozenDecisionContextByBar.Clear();
                // IAU levels by bar, IAU levels, time anchors and pivots are cleared. The
                // anchor-by-pattern map and the emitted time and N-phase candidate key sets also
                // start empty, so dedup against them applies only within this run.
                v252IauByBar.Clear();
                v252IauLevels.Clear();
                v252TimeAnchors.Clear();
                v252Pivots.Clear();
                v254TimeAnchorByPattern.Clear();
                v254EmittedTimeCandidateKeys.Clear();
                v254EmittedNPhaseCandidateKeys.Clear();
                // The duplicate anchor, duplicate level and candidate dedup block counters restart
                // at zero, matching the key sets cleared just above.
                v254DuplicateAnchorBlocks = 0;
                v254DuplicateLevelBlocks = 0;
                v254TimeCandidateDedupBlocks = 0;
                v254NPhaseCandidateDedupBlocks = 0;
                // Level and anchor IDs restart at 1 for each run, so they are unique only within a
                // run.
                v252NextLevelId = 1;
                v252NextAnchorId = 1;
                // The last-event bar fields use -1000000, far below any real bar index, which
                // starts at 0. The gap from such a field to the current bar is at least one
                // million. At bar 250 it is 250 - (-1000000) = 1000250.
                v252LastTkCrossBar = -1000000;
                v252LastCloudSwitchBar = -1000000;
                v252LastNBullPullbackBar = -1000000;
                v252LastNBearPullbackBar = -1000000;
                v252LastNBar = -1000000;
                // Last N side, score and tag are reset together to 0, 0.0 and N_NONE, so all three
                // describe the same no-pattern state.
                v252LastNSide = 0;
                v252LastNScore = 0.0;
                v252LastNTag = "N_NONE";
                // The order-flow-imbalance EMA starts at 0.0 with its ready flag false and a
                // MinValue session key. Until the flag turns true, the 0.0 is a starting value and
                // not an average of observed data.
                v252OfiEma = 0.0;
                v252OfiEmaReady = false;
                v252OfiSessionKey = DateTime.MinValue;
                v252OpeningRangeDate = DateTime.MinValue;
                // The opening range bounds use NaN. Any ordered comparison with NaN, such as price
                // > high, is false, and arithmetic with it gives NaN, so the range yields no
                // usable value until both bounds hold real prices. The MinValue range date matches
                // no real trading day.
                v252OpeningRangeHigh = double.NaN;
                v252OpeningRangeLow = double.NaN;
                // VWAP band touch tracking restarts with a MinValue session and both touch flags
                // false.
                v254Vwap2TouchSession = DateTime.MinValue;
                v254Vwap2UpperTouched = false;
                v254Vwap2LowerTouched = false;
                // Counters for IAU bars, ready bars, level and anchor events, strategy signal bars
                // and the IAU and time-anchor row counts restart at zero.
                v252IauBars = 0;
                v252IauReadyBars = 0;
                v252LevelEvents = 0;
                v252AnchorEvents = 0;
                v252StrategySignalBars = 0;
                v252IauLevelRows = 0;
                v252TimeAnchorRows = 0;
                // A delegated reset of another module's state. It runs after the IAU and
                // time-anchor resets above and before the per-setup tallies below, and, like every
                // reset here, before any writer is opened.
                V257ResetAllState();
                // Per-setup trade, net R, win, loss and open tallies are dictionaries and are
                // emptied. The pending candidate and active signal are set to null, so no signal
                // object spans two runs.
                v216QTradesBySetup.Clear();
                v216QNetRBySetup.Clear();
                v301WinsBySetup.Clear();
                v301LossesBySetup.Clear();
                v301OpenBySetup.Clear();
                v216QEntryCount = 0;
                v216QRawCandidateCount = 0;
                v216QRuleMatchCount = 0;
                v216QPendingCandidate = null;
                v216QActiveSignal = null;
                // The bar classification counters and the alternative and observation candidate
                // counts restart at zero. The setup family counts and the episode last-bar,
                // start-bar and serial maps are emptied, so episodes are numbered afresh.
                v238BarsWithAnyEvent = 0;
                v238BarsWithTrueEvent = 0;
                v238BarsWithProxyOnly = 0;
                v238BarsWithSetup = 0;
                v238BarsWithChartConfirmedSetup = 0;
                v238AlternativeCandidatesCreated = 0;
                v238EventObservationCandidatesCreated = 0;
                v238SetupFamilyCounts.Clear();
                v238EpisodeLastBar.Clear();
                v238EpisodeStartBar.Clear();
                v238EpisodeSerial.Clear();
                // Pending threshold observations, the seen observation keys, the running threshold
                // stats and the last observation bar per key are cleared. The observation and
                // summary row counters restart at zero, and the summary-written flag returns to
                // false for this run.
                v239PendingThresholdObservations.Clear();
                v239ThresholdObservationKeys.Clear();
                v239ThresholdStats.Clear();
                v239LastThresholdObservationBar.Clear();
                v239ThresholdObservationRows = 0;
                v239ThresholdSummaryRows = 0;
                v251ThresholdNoHitRows = 0;
                v251ThresholdOpenRows = 0;
                v239ThresholdSummaryWritten = false;
                // Move-episode state restarts: the next move ID is 1, and the last evaluated
                // source bar is -1, one below the first real bar index of 0.
                v258PendingEpisodes.Clear();
                v258PatternStats.Clear();
                v258NextMoveId = 1;
                v258LastEvaluatedSourceBar = -1;
                // Response tracking is cleared along with the delta history, the per-minute
                // volume, delta and range tables, and the expected-MFE tables by event, by event
                // and session, and by context.
                v260PendingResponses.Clear();
                v260ResponseKeys.Clear();
                v260DeltaHistory.Clear();
                v260VolumeByMinute.Clear();
                v260DeltaByMinute.Clear();
                v260RangeByMinute.Clear();
                v260ExpectedMfeByEvent.Clear();
                v260ExpectedMfeByEventSession.Clear();
                v262ExpectedMfeByContext.Clear();
                // Objective stats, pending shadow outcomes and their key set, route promotion
                // stats and path calibration stats are cleared. Their row counters restart at
                // zero.
                v264ObjectiveStats.Clear();
                v264PendingShadowOutcomes.Clear();
                v264ShadowOutcomeKeys.Clear();
                v264ObjectiveSummaryRows = 0;
                v264ShadowOutcomeRows = 0;
                v266RoutePromotionStats.Clear();
                v266PathCalibrationStats.Clear();
                v266PathCalibrationObservedEpisodeModels.Clear();
                v266RoutePromotionRows = 0;
                v266PathCalibrationRows = 0;
                v266AntiContextRows = 0;
                // Frozen, veto and path-rule stats, the trigger, outcome and chart-marker key
                // sets, the per-episode chart box maps and the last standalone marker bars are
                // emptied. No marker or box state is carried into this run.
                v267FrozenStats.Clear();
                v267VetoStats.Clear();
                v267PathRuleStats.Clear();
                v267TriggerKeys.Clear();
                v267OutcomeKeys.Clear();
                v267ChartMarkerKeys.Clear();
                v318cLastChartBoxBarByEpisode.Clear();
                v318cLastChartBoxPriceByEpisode.Clear();
                v318cLastChartBoxScoreByEpisode.Clear();
                v267LastStandaloneMarkerBar.Clear();
                // The frozen-hypothesis row counters and the trigger, outcome, veto-hit,
                // path-rule-hit and slow-path counts restart at zero, in step with the collections
                // cleared just above.
                v267FrozenLedgerRows = 0;
                v267OosSummaryRows = 0;
                v267VetoImpactRows = 0;
                v267PathRuleImpactRows = 0;
                v267FrozenRouteOosRows = 0;
                v267ChartMarkerAuditRows = 0;
                v267SlowPathAuditRows = 0;
                v267FrozenTriggerCount = 0;
                v267FrozenOutcomeCount = 0;
                v267VetoHitCount = 0;
                v267PathRuleHitCount = 0;
                v267SlowPathCount = 0;
                // Delta run side and length restart at 0. The last response bar takes the -1000000
                // sentinel and the last response state reads RESP_NONE.
                v260DeltaRunSide = 0;
                v260DeltaRunLength = 0;
                v260LastResponseBar = -1000000;
                v260LastResponseState = "RESP_NONE";
                // The trap candidate is reset field by field. Side, bar count, volume and distance
                // go to zero, start bar and last evidence bar go to -1, start price goes to NaN
                // and the ID goes to 0. No partly built trap candidate survives into the new run,
                // and the trap reason counts and row counter start empty.
                v262TrapCandidateSide = 0;
                v262TrapCandidateBars = 0;
                v262TrapCandidateVolume = 0.0;
                v262TrapCandidateDistanceTicks = 0.0;
                v263TrapCandidateStartBar = -1;
                v263TrapCandidateStartPrice = double.NaN;
                v265TrapCandidateLastEvidenceBar = -1;
                v265TrapCandidateId = 0;
                v265TrapCandidatePeakRatio = 0.0;
                v265TrapCandidatePeakDistance = 0.0;
                v265TrapReasonRows = 0;
                v265TrapReasonCounts.Clear();
                // Two more delegated module resets run here, before the move-episode counters and
                // the output row counters below are zeroed.
                V268Reset();
                V271ResetResearch();
                // Move evaluation, labelling, commit, dedup, ambiguity, control, precondition,
                // pattern, censored-tail and global case counters all restart at zero.
                v258EvaluatedSourceBars = 0;
                v258QualifiedPathLabels = 0;
                v258CommittedEpisodes = 0;
                v258DedupReplacements = 0;
                v258DedupBlocks = 0;
                v258AmbiguousTwoSided = 0;
                v258ControlCases = 0;
                v258ControlRows = 0;
                v258PreconditionRows = 0;
                v258PatternRows = 0;
                v258CensoredTailBars = 0;
                v258GlobalCases = 0;
                v258GlobalMoveCases = 0;
                // The row counters for the no-entry, entry-gap, consistency, learned-catalog,
                // causal-shadow and parity outputs restart at zero. The causal shadow finalized
                // flag returns to false.
                v301NoEntryCandidateRows = 0;
                v301EntryGapSummaryRows = 0;
                v301EntryGapShadowRows = 0;
                v301EntryGapShadowSummaryRows = 0;
                v301SegmentConsistencyRows = 0;
                v301LearnedWatchlistRows = 0;
                v301LearnedVetoRows = 0;
                v301ContextExceptionRows = 0;
                v301CausalShadowRows = 0;
                v301CausalShadowSummaryRows = 0;
                v301EntryGapParityRows = 0;
                v301CausalShadowFinalized = false;
                // The filter impact and dataset matrix row counters restart at zero. Exported
                // truth bars and the entry-gap, gap-shadow, causal-shadow and filter-impact stats
                // are emptied.
                v302CausalFilterImpactRows = 0;
                v304DatasetManifestRows = 0;
                v304RawBarMatrixRows = 0;
                v304OrderflowEventRawRows = 0;
                v304EdgeLocationMatrixRows = 0;
                v304ContextRegimeMatrixRows = 0;
                v304PathDestinationMatrixRows = 0;
                v304SequenceWindowMatrixRows = 0;
                v304DecisionPointMatrixRows = 0;
                v304EntryCandidateMatrixRows = 0;
                v304TruthLabelMatrixRows = 0;
                v304MoveOriginWindowMatrixRows = 0;
                v304ControlSampleMatrixRows = 0;
                v307gShadowDiscoveryRows = 0;
                v311DynamicSideSelectionRows = 0;
                v312ShadowCandidateMarkerRows = 0;
                v312AggressionFailureTradeLedgerRows = 0;
                v304TruthExportedBars.Clear();
                v301EntryGapStats.Clear();
                v301EntryGapShadowStats.Clear();
                v301CausalShadowStats.Clear();
                v302CausalFilterImpactStats.Clear();
                // The last two delegated resets close the state phase. Everything after this
                // builds header lists and opens files.
                V261ResetAuctionMemory();
                V286M2SReset();

                // Several header lists come from helper methods instead of being declared inline.
                // Their counts are read from whatever those methods return, so changing a helper's
                // columns changes the recorded count and the written header together.
                List<string> coreHeader = V225CoreHeader();
                List<string> eventHeader = V225EventHeader();
                List<string> candidateHeader = V225CandidateHeader();
                List<string> tradeHeader = V225TradeHeader();
                List<string> readinessHeader = V225ReadinessHeader();
                List<string> moveHeader = V258MoveEpisodeHeader();
                List<string> preHeader = V258PreconditionHeader();
                List<string> controlHeader = V258ControlHeader();
                List<string> patternHeader = V258PatternSummaryHeader();
                // Every header list built inline in this method starts with SchemaVersion and then
                // RunId. This list feeds the NO_ENTRY_MOVE_CANDIDATE_LEDGER file. Its Count is
                // stored below and the same list goes to the writer, so editing its columns
                // changes both.
                List<string> noEntryHeader = new List<string>()
                {
                    "SchemaVersion","RunId","MoveId","MoveKey","TradingDay","Side","MoveObjectiveClass","Hit60","Hit120","Clean30",
                    "MFE","MAE","BarsTo60","BarsTo120","OriginTime","OriginBar","LaunchBar","EntryGapClass","SuggestedEntryModel",
                    "Session","Regime","EdgeFamily","EdgeState","FirstTouch","EdgeDistanceTicks","EventDNA","MicroCauseStack",
                    "PatternDNA","QualityScore","PathEfficiency","Reason","Policy"
                };
                // Feeds ENTRY_MODEL_GAP_SUMMARY. Each hit column is followed by its matching rate
                // column, Hit60 then Hit60RatePct, so the two stay adjacent in the file.
                List<string> gapHeader = new List<string>()
                {
                    "SchemaVersion","RunId","GapKey","GapClass","SuggestedEntryModel","Session","Regime","EdgeFamily","MicroCauseStack",
                    "N","TradingDays","Hit60","Hit60RatePct","Hit120","Hit120RatePct","Clean30","Clean30RatePct",
                    "AvgMFE","AvgMAE","AvgQuality","Verdict","Policy"
                };
                // The shadow list feeds ENTRY_GAP_SHADOW_LEDGER. The summary list after it feeds
                // ENTRY_GAP_SHADOW_SUMMARY.
                List<string> shadowHeader = new List<string>()
                {
                    "SchemaVersion","RunId","MoveId","MoveKey","TradingDay","Side","GapClass","SuggestedEntryModel",
                    "ShadowTriggered","Causal","EntryBar","EntryTime","EntryPrice","TriggerReason","Outcome","ExitBar",
                    "MFE","MAE","StressR","RealisticR","Ambiguous","Session","Regime","EdgeFamily","MicroCauseStack",
                    "Integrity","Policy"
                };
                List<string> shadowSummaryHeader = new List<string>()
                {
                    "SchemaVersion","RunId","GapShadowKey","GapClass","SuggestedEntryModel","Session","Regime","EdgeFamily","MicroCauseStack",
                    "N","Triggered","TP","SL","TIME","Ambiguous","WinRatePct","MeanStressR","MeanRealisticR","AvgMFE","AvgMAE","TradingDays","Verdict","Policy"
                };
                // Feeds SEGMENT_CONSISTENCY_SUMMARY; discovery, embargo and validation figures
                // appear as separate N and mean stress R column pairs.
                List<string> segmentHeader = new List<string>()
                {
                    "SchemaVersion","RunId","RuleId","Archetype","EntryModel","FilterDimension","FilterValue","DiscoveryN","DiscoveryMeanStressR",
                    "EmbargoN","EmbargoMeanStressR","ValidationN","ValidationMeanStressR","SegmentConsistencyScore","SegmentVerdict",
                    "ProductionAllowed","Policy"
                };
                // The learned list feeds LEARNED_WATCHLIST_CATALOG, vetoLearnInnerHeader feeds
                // LEARNED_VETO_WATCHLIST and exceptionHeader feeds
                // LEARNED_CONTEXT_EXCEPTION_CATALOG. vetoHeader further down is a different list
                // for a different file.
                List<string> learnedHeader = new List<string>()
                {
                    "SchemaVersion","RunId","Source","RuleId","Archetype","EntryModel","FilterDimension","FilterValue",
                    "DiscoveryMeanStressR","EmbargoMeanStressR","ValidationMeanStressR","SegmentConsistencyScore","N","IndependentDays",
                    "SuggestedState","Reason","Policy"
                };
                List<string> vetoLearnInnerHeader = new List<string>()
                {
                    "SchemaVersion","RunId","Source","RuleId","Archetype","EntryModel","FilterDimension","FilterValue",
                    "ValidationMeanStressR","N","IndependentDays","VetoClass","Reason","HardBlock","Policy"
                };
                List<string> exceptionHeader = new List<string>()
                {
                    "SchemaVersion","RunId","Source","RuleId","Archetype","EntryModel","FilterDimension","FilterValue",
                    "DiscoveryMeanStressR","EmbargoMeanStressR","ValidationMeanStressR","SegmentConsistencyScore","N","IndependentDays","ExceptionClass","Reason","Policy"
                };
                // causalHeader feeds CAUSAL_ENTRY_MODEL_SHADOW_LEDGER. causalHeader2, built later
                // by a helper, feeds the separate CAUSAL_FEATURES file; the two names differ only
                // by the trailing digit.
                List<string> causalHeader = new List<string>()
                {
                    "SchemaVersion","RunId","SignalTime","TradingDay","SignalBar","Side","Model","Triggered","EntryBar","EntryTime",
                    "EntryPrice","TriggerReason","Outcome","ExitBar","MFE","MAE","StressR","RealisticR","Ambiguous","Session","Regime",
                    "EdgeFamily","EdgeState","EdgeDistanceTicks","FirstTouch","EventDNA","MicroCauseStack","SourceQuality","Integrity","Policy"
                };
                List<string> causalSummaryHeader = new List<string>()
                {
                    "SchemaVersion","RunId","CausalShadowKey","Model","Session","Regime","EdgeFamily","MicroCauseStack","N","TP","SL","TIME","Ambiguous","WinRatePct","MeanStressR","MeanRealisticR","AvgMFE","AvgMAE","TradingDays","Verdict","Policy"
                };
                // parityHeader feeds ENTRY_GAP_TO_CAUSAL_PARITY and filterImpactHeader feeds
                // CAUSAL_MODEL_FILTER_IMPACT.
                List<string> parityHeader = new List<string>()
                {
                    "SchemaVersion","RunId","Model","MovementShadowN","MovementTriggered","MovementMeanStressR","CausalN","CausalMeanStressR","CausalTradingDays","ParityClass","Policy"
                };
                List<string> filterImpactHeader = new List<string>()
                {
                    "SchemaVersion","RunId","FilterKey","Model","FilterClass","Session","Regime","EdgeFamily","N","TradingDays","Policy"
                };
                // From here through controlMatrixHeader, each list feeds the file of the matching
                // name: dataset manifest, raw bar, order-flow event raw, edge location, context
                // regime, path destination, sequence window, decision point, entry candidate,
                // truth label, move origin window and control sample.
                List<string> datasetManifestHeader = new List<string>()
                {
                    "SchemaVersion","RunId","BuildId","SourceFileName","Instrument","ExportMode","CreatedAt","RowsObserved","FeaturePolicy","TruthPolicy","DecisionPolicy","DepthPolicy"
                };
                List<string> rawBarHeader = new List<string>()
                {
                    "SchemaVersion","RunId","BarIndex","Time","TradingDay","Open","High","Low","Close","RangeTicks","BodyTicks","UpperWickTicks","LowerWickTicks","CloseLocationPct","Volume","BuyVolume","SellVolume","Delta","DeltaAbs","DeltaPct","CVD","SessionCVD","PocPrice","PocVolume","RelativeVolumeProxy","AtrTicksProxy","SourceQuality","Policy"
                };
                List<string> orderflowRawHeader = new List<string>()
                {
                    "SchemaVersion","RunId","BarIndex","Time","TradingDay","EventCode","EventSide","EventStrength","EventPrice","EventSize","ThresholdUsed","DeltaAtEvent","CVDAtEvent","DistanceToHighTicks","DistanceToLowTicks","DistanceToNearestEdgeTicks","IsAtEdge","IsFirstTouch","IsRetest","IsBreak","IsReclaim","SourceQuality","EventStack","Policy"
                };
                List<string> edgeMatrixHeader = new List<string>()
                {
                    "SchemaVersion","RunId","BarIndex","Time","TradingDay","NearestEdgeKey","NearestEdgeFamily","NearestEdgeTimeframe","NearestEdgePrice","DistanceToNearestEdgeTicks","EdgeState","EdgeAgeBars","IsNakedLevel","IsUntestedLevel","IsFirstTouchAfterDistance","TouchCount","RejectCount","BreakCount","ReclaimCount","EdgeClusterCount","EdgeClusterStrength","LocationClass","Policy"
                };
                List<string> contextMatrixHeader = new List<string>()
                {
                    "SchemaVersion","RunId","BarIndex","Time","TradingDay","SessionPhase","HTF15Direction","HTF15Score","HTFAligned","HTFCounter","HTFNeutral","Regime","AuctionRegime","AcceptanceState","InventoryState","InitiativeState","VolatilityRegime","VolumeRegime","Quality","Policy"
                };
                List<string> pathMatrixHeader = new List<string>()
                {
                    "SchemaVersion","RunId","BarIndex","Time","TradingDay","LongPathClear20","LongPathClear30","LongPathClear60","ShortPathClear20","ShortPathClear30","ShortPathClear60","NearestLongObstacle","NearestShortObstacle","DistanceToLongObstacleTicks","DistanceToShortObstacleTicks","RoomToTargetLongTicks","RoomToTargetShortTicks","TrapRiskLong","TrapRiskShort","ChopRisk","Policy"
                };
                List<string> sequenceMatrixHeader = new List<string>()
                {
                    "SchemaVersion","RunId","BarIndex","Time","TradingDay","WindowBars","HasSweep","HasReclaim","HasAbsorption","HasDeltaExtreme","HasFootprintFailure","HasTapeHandoff","HasStackedImbalance","HasBigTrade","HasCvdDivergence","DeltaSum","VolumeSum","PriceProgressTicks","DeltaEfficiency","SequenceDNA","Policy"
                };
                List<string> decisionMatrixHeader = new List<string>()
                {
                    "SchemaVersion","RunId","DecisionPointId","BarIndex","Time","TradingDay","DecisionPointType","SideHypothesis","PrimaryReason","SecondaryReason","EdgeContext","OrderFlowContext","StructureContext","SequenceContext","QualityScore","NoiseScore","DistanceToEdgeTicks","DistanceToInvalidationTicks","SuggestedEntryModels","ControlMatchKey","Policy"
                };
                List<string> entryMatrixHeader = new List<string>()
                {
                    "SchemaVersion","RunId","DecisionPointId","BarIndex","Time","TradingDay","EntryModel","Side","TriggerBar","EntryBar","EntryPriceProxy","StopTicks","TargetTicks","HorizonBars","EntryTriggered","TriggerReason","EntryDelayBars","EntryDistanceFromEdgeTicks","EntryAfterConfirmation","Policy"
                };
                List<string> truthMatrixHeader = new List<string>()
                {
                    "SchemaVersion","RunId","BarIndex","Time","TradingDay","Side","EntryPriceProxy","HorizonBars","MFE5","MAE5","MFE10","MAE10","MFE20","MAE20","MFE60","MAE60","MFE120","MAE120","Hit20","Hit30","Hit60","Hit120","Clean30","Clean60","DirtyTwoSided","TP30_60_BeforeSL","SL30_BeforeTP60","Outcome30_60","OutcomeBar30_60","TimeToTP60","TimeToSL30","StressR","Policy"
                };
                List<string> moveOriginHeader = new List<string>()
                {
                    "SchemaVersion","RunId","MoveIdProxy","OriginBar","OriginTime","TradingDay","Side","ObjectiveClassProxy","OriginEdge","OriginEdgeState","OriginSession","OriginRegime","Pre3SequenceDNA","Pre5SequenceDNA","Pre10SequenceDNA","Pre20SequenceDNA","OriginEventStack","OriginMicroCauseStack","BestEntrySeed","Policy"
                };
                List<string> controlMatrixHeader = new List<string>()
                {
                    "SchemaVersion","RunId","ControlId","BarIndex","Time","TradingDay","ControlMatchKey","Side","Session","Regime","EdgeFamily","EdgeState","DistanceBucket","DecisionPointType","FutureHit60","FutureHit120","ControlClass","Policy"
                };
                // eventDnaHeader feeds EVENT_DNA_MATRIX. The much longer matrixHeader below feeds
                // PYTHON_MASTER_MATRIX, and its count goes into
                // v304bPythonMasterMatrixHeaderCount.
                List<string> eventDnaHeader = new List<string>()
                {
                    "SchemaVersion","RunId","BarIndex","Time","TradingDay","SweepSide","RejectionSide","AbsorptionSide","BigTradeSide","DeltaBarSide","FootprintFailureSide","StackedImbalanceSide","TapeSequenceSide","TapeHandoffSide","CvdFlag","EventDNA","MicroCauseStack","SourceQuality","DecisionPointType","Policy"
                };
                List<string> matrixHeader = new List<string>()
                {
                    "SchemaVersion","RunId","BarIndex","Time","TradingDay","Side","Open","High","Low","Close","RangeTicks","BodyTicks","Volume","BuyVolume","SellVolume","Delta","CVD","Session","Regime","HTF15Direction","EdgeKey","EdgeFamily","EdgeTimeframe","EdgeState","EdgeDistanceTicks","LocationClass","DecisionPointType","ControlMatchKey","QualityScore","SourceQuality","NativeHasFootprint","NativeQuality","NativePrimaryEvent","NativeBarPocPrice","NativeBarVahPrice","NativeBarValPrice","NativePocBodyLocation","NativePocPositionPct","NativeDeltaOpen","NativeDeltaHigh","NativeDeltaLow","NativeDeltaClose","NativeDeltaUpperWick","NativeDeltaLowerWick","NativeBuyImbLevels","NativeSellImbLevels","NativeMaxBuyStack","NativeMaxSellStack","NativeAbsorptionSide","NativeAbsorptionScore","NativeImbalanceSide","NativeImbalanceStrength","NativeExtremeFailureSide","NativeExtremeFailureScore","NativeUnfinishedHigh","NativeUnfinishedLow","NativeTapeHandoffSide","NativeTapeHandoffScore","NativeTapeSequenceSide","NativeTapeSequenceScore","NativeDeltaSkewSide","NativeDeltaSkewScore","QuoteDepthMode","QuoteOFISourceQuality","OFI_BestBidAsk","OFI_BestBidAsk_Z","OFI_HistoricalProxy","OFI_HistoricalProxy_Z","OFI_MultiLevel_3","OFI_MultiLevel_5","OFI_MultiLevel_10","QueueImbalance_Best","QueueImbalance_5L","MicroPricePremiumTicks","DepthBestBid","DepthBestAsk","DepthNearBid_5L","DepthNearAsk_5L","DepthAdjustedOFI","ExpectedImpactTicks","ActualImpactTicks","ImpactResidualTicks","OFI_DeltaAgreement","OFI_PriceDivergence","OFI_ShockAtEdge","OFI_FailAtEdge","BidReloadScore","AskReloadScore","BidPullScore","AskPullScore","BookThinnessScore","OFI_SetupHint","EventStack","MicroCauseStack","Seq3","Seq5","Seq10","Seq20","HasSweep","HasRejection","HasAbsorption","HasBigTrade","HasDeltaExtreme","HasFootprintFailure","HasTape","HasStackedImbalance","SuggestedEntryModels","MFE20","MAE20","MFE60","MAE60","MFE120","MAE120","Hit30","Hit60","Hit120","Outcome30_60","TimeToTP60","TimeToSL30","StressR","Policy"
                };
                // matrixEntryHeader feeds ENTRY_OUTCOME_MATRIX. matrixShadowHeader feeds
                // BIDIRECTIONAL_PORTFOLIO_QA_MATRIX, and its count is stored as
                // v307gShadowDiscoveryHeaderCount; the variable, file and count names do not match
                // one another.
                List<string> matrixEntryHeader = new List<string>()
                {"SchemaVersion","RunId","DecisionPointId","BarIndex","Time","TradingDay","Side","EntryModel","StopTicks","TargetTicks","HorizonBars","EntryPriceProxy","DecisionPointType","EdgeFamily","EdgeState","Session","Regime","SequenceDNA","CandidateFamily","CandidateSetupCode","OFI_SetupHint","NativeTapeSequenceSide","NativeTapeSequenceScore","NativeTapeHandoffSide","NativeTapeHandoffScore","NativeAbsorptionSide","NativeAbsorptionScore","HTF15Align","EdgeDistanceTicks","EntryBar","TriggerReason","EntryDelayBars","EntryDistanceFromEdgeTicks","EntryAfterConfirmation","EntryTriggered","Outcome","MFE60","MAE60","MFE120","MAE120","HitTarget","HitStop","TimeToTP","TimeToSL","StressR","Policy"};
                List<string> matrixShadowHeader = new List<string>()
                {"SchemaVersion","RunId","RouteId","RouteFamily","RouteStage","DecisionPointId","BarIndex","Time","TradingDay","Side","Session","Regime","DecisionPointType","EdgeFamily","EdgeState","EdgeDistanceTicks","EntryModel","StopTicks","TargetTicks","HorizonBars","EntryTriggered","EntryBar","EntryPriceProxy","TriggerReason","EntryDelayBars","Outcome","MFE60","MAE60","MFE120","MAE120","HitTarget","HitStop","TimeToTP","TimeToSL","StressR","HTF15Align","NativeTapeSequenceSide","NativeTapeSequenceScore","NativeTapeHandoffSide","NativeTapeHandoffScore","NativeAbsorptionSide","NativeAbsorptionScore","OFI_SetupHint","SequenceDNA","CandidateFamily","CandidateSetupCode","RouteReason","RouteTags","PortfolioGroup","PortfolioTier","PortfolioPriority","CollisionBucket","SinglePositionBucket","EpisodeKey","DedupeWindowBars","PortfolioRole","ProductionEligible","Policy"};
                // edgeMoveHeader feeds OPPORTUNITY_TRUTH_MATRIX, not an edge-move file. Its count
                // is stored as v311OpportunityTruthHeaderCount.
                List<string> edgeMoveHeader = new List<string>()
                {"SchemaVersion","RunId","EpisodeId","TradingDay","OriginBar","OriginTime","Side","Session","Regime","DayType","EdgeFamily","EdgeState","EdgeDistanceTicks","DecisionPointType","OpportunityClass","Hit60","Hit120","Clean30","MFE60","MAE60","MFE120","MAE120","PathEfficiency","LaunchBar","BestEntryDelayBars","BestEntryModelSuggestion","NaturalStopTicks","TargetTicks","ApproachQuality","PreMoveCompression","PreMoveDeltaShift","TapeSequenceSide","TapeHandoffSide","AbsorptionSide","AbsorptionScore","SetupFamily","SetupCode","Policy"};
                // reactionHeader, originHeader, entryTimingHeader, stopHeader and vetoHeader feed
                // the edge reaction episode, move origin causal, entry timing quality, structure
                // stop discovery and anti-setup veto discovery files, in that order.
                List<string> reactionHeader = new List<string>()
                {"SchemaVersion","RunId","EpisodeId","TradingDay","BarIndex","Time","Side","Session","Regime","DayType","EdgeTag","EdgeFamily","EdgeStateRaw","EdgeDistanceTicks","ReactionState","ApproachClass","TouchClass","AcceptRejectClass","RetestClass","FirstTouch","HTF15Align","DeltaAtTouch","BarRangeTicks","CloseLocationPct","MFE60","MAE60","MFE120","MAE120","Outcome60_30","Policy"};
                List<string> originHeader = new List<string>()
                {"SchemaVersion","RunId","EpisodeId","TradingDay","OriginBar","OriginTime","Side","Session","Regime","DayType","EdgeFamily","DecisionPointType","MoveClass","PreBars","ApproachDeltaSum","ApproachVolumeSum","ApproachRangeSum","ApproachEfficiency","CompressionClass","DeltaShiftClass","FlowFailureClass","SweepBeforeMove","AbsorptionBeforeMove","TapeSequenceBeforeMove","TapeHandoffBeforeMove","CausalStack","MFE120","MAE120","Policy"};
                List<string> entryTimingHeader = new List<string>()
                {"SchemaVersion","RunId","EpisodeId","TradingDay","OriginBar","Side","Session","Regime","DayType","EdgeFamily","DecisionPointType","EntryModel","StopTicks","TargetTicks","Triggered","EntryBar","EntryDelayBars","EntryDistanceFromEdgeTicks","TimingClass","Outcome","MFE60","MAE60","MFE120","MAE120","StressR","TooEarly","OnConfirmation","LateChase","Policy"};
                List<string> stopHeader = new List<string>()
                {"SchemaVersion","RunId","EpisodeId","TradingDay","OriginBar","Side","Session","Regime","DayType","EdgeFamily","DecisionPointType","EntryModel","StopModel","StopTicks","TargetTicks","Triggered","EntryBar","Outcome","MFE120","MAE120","StressR","StopBehindEdge","StopBehindMicroSwing","StopBehindAbsorptionBar","Policy"};
                List<string> vetoHeader = new List<string>()
                {"SchemaVersion","RunId","EpisodeId","TradingDay","OriginBar","Side","Session","Regime","DayType","EdgeFamily","DecisionPointType","VetoId","VetoClass","VetoActive","EntryModel","StopTicks","TargetTicks","Triggered","Outcome","MFE60","MAE60","StressR","Reason","Policy"};
                // dayRegimeHeader feeds DAY_TYPE_REGIME_MATRIX and labelHeader feeds
                // HUMAN_REPLAY_LABEL_JOIN_MATRIX.
                List<string> dayRegimeHeader = new List<string>()
                {"SchemaVersion","RunId","TradingDay","BarIndex","Time","Session","Regime","DayType","OpenContext","RangeTicksFromSessionOpen","DistanceFromSessionVwapProxyTicks","CvdSlopeClass","ValueMigrationClass","LongMFE120","LongMAE120","ShortMFE120","ShortMAE120","DominantOpportunitySide","Policy"};
                List<string> labelHeader = new List<string>()
                {"SchemaVersion","RunId","LabelKey","TradingDay","BarIndex","Time","Side","Session","Regime","DayType","EdgeFamily","DecisionPointType","SuggestedReplayLabel","HumanLabel","LabelStatus","MFE120","MAE120","Policy"};
                // truthHeader feeds DYNAMIC_SIDE_SELECTION_MATRIX. Most quantities appear as
                // mirrored Long and Short column pairs.
                List<string> truthHeader = new List<string>()
                {
                    "SchemaVersion","RunId","DecisionKey","TradingDay","BarIndex","Time","Session","Regime","DayType","EdgeFamily","EdgeState","DecisionPointType",
                    "DynamicRegimeBias","StaticSessionSidePolicy","LongTruthScore","ShortTruthScore","SideAdvantageScore","PreferredSideByTruth",
                    "LongHTFAlign","ShortHTFAlign","LongOpportunityClass","ShortOpportunityClass","LongMFE120","LongMAE120","ShortMFE120","ShortMAE120",
                    "LongBestModel","LongBestDelayBars","LongNaturalStopTicks","ShortBestModel","ShortBestDelayBars","ShortNaturalStopTicks",
                    "LongEntryTimingQuality","ShortEntryTimingQuality","LongVetoFlags","ShortVetoFlags","LongVetoCount","ShortVetoCount",
                    "LongCausalScore","ShortCausalScore","LongExecutableScore","ShortExecutableScore",
                    "TradeDirectionDecision","SideSelectionReason","SessionPriorLongScore","SessionPriorShortScore","RegimePriorLongScore","RegimePriorShortScore",
                    "MirrorAuditRequired","ProductionEligible","Policy"
                };
                // candidateV291Header feeds SHADOW_CANDIDATE_MARKER_MATRIX, and sideFlipHeader
                // below feeds AGGRESSION_FAILURE_TRADE_LEDGER. Neither variable name matches its
                // file name.
                List<string> candidateV291Header = new List<string>()
                {
                    "SchemaVersion","RunId","CandidateId","CandidateFamily","CandidateTier","DecisionState","TradingDay","BarIndex","Time","Side",
                    "Session","Regime","DayType","EdgeFamily","EdgeState","EdgeDistanceTicks","DecisionPointType","CandidateSetupFamily","CandidateSetupCode",
                    "EntryModel","StopTicks","TargetTicks","EntryTriggered","EntryBar","EntryDelayBars","EntryPrice","Outcome","MFE60","MAE60","MFE120","MAE120",
                    "StressR","WinFlag","HTF15Align","VetoFlags","VetoCount","EventThresholdHint","MarkerText","MarkerSide","MarkerEligible","ProductionEligible",
                    "AuditReason","Policy"
                };
                List<string> sideFlipHeader = new List<string>()
                {"SchemaVersion","RunId","LedgerId","FlipFamily","TradingDay","SourceBar","SourceTime","Side","Session","Regime","DayType","EdgeFamily","EdgeState","EdgeDistanceTicks","DecisionPointType","InitialBar","FlipBar","InitialDeltaThreshold","FlipDeltaThreshold","InitialDeltaValue","FlipDeltaValue","MaxNewExtremeTicks","MaxAllowedExtremeTicks","ReclaimType","WeakExtreme","BodyReclaim","MidReclaim","AtNearEdge","InitialEventCode","FlipEventCode","EventThresholdHint","EntryModel","StopTicks","TargetTicks","EntryTriggered","EntryBar","EntryDelayBars","EntryPrice","Outcome","MFE60","MAE60","MFE120","MAE120","StressR","HTF15Align","VetoFlags","VetoCount","CandidateFamily","CandidateSetupCode","SourceTags","ProductionEligible","Policy"};

                List<string> hierarchicalContextHeader = V259AuctionContextHeader();
                List<string> causalHeader2 = V260CausalFeatureHeader();
                List<string> responseHeader = V260ResponseLedgerHeader();
                List<string> auctionMemoryHeader = V261AuctionMemoryHeader();
                // The route audit list. Its count is stored as v250RouteAuditHeaderCount and the
                // file is ROUTE_AUDIT.
                List<string> auditHeader = new List<string>()
                {
                    "SchemaVersion","RunId","AuditEvent","Time","TradingDay","BarIndex","RouteTier","RouteCode","RoutePriority","RouteKey",
                    "VariantGroup","PendingRouteId","ExpectedCandidateFamily","ExpectedCandidateLinkKey","ShadowOnly","Selected",
                    "CompetingRoute","CandidateBar","CandidateId","CandidateKey","SetupFamily","EntryModel","Side","Score","ConfirmBar",
                    "ExpireBar","ModelTriggered","ModelEntryBar","ModelEntryPrice","EdgeTF","EdgeLevel","EdgeState",
                    "TimePhase","AlignedQuality","AlignedTrueEvents","CanonicalFirstTouch","ClusterAligned","RegimeMatchDiagnostic",
                    "V262AuctionMemoryReady","V262ClusterPercentile","V262ClusterAuthority","V262DirectionalClearPathTicks",
                    "V262DirectionalCorridorTicks","V262DirectionalPathTag","V262AcceptanceState","V262RotationLifecycleState",
                    "V263ExactEntryPathTag","V263ExactClearPathTicks","V263ExactObstacleCount","V263ExactObstacleStrength",
                    "V263ExactCorridorTicks","V263ExactCorridorState",
                    "V265CorridorTargetRelation","V265AdaptiveTargetTicks","V265ClusterRoleForSide","V265HardOpposingEdgeStrength","V265DestinationMagnetStrength",
                    "V263SequenceTag","V263SequenceSide","V263LastResponseState",
                    "V263LastResponseAgeBars","V263LastResponseDeficitTicks","V263SurpriseState","V263TrapTag","V263TrapConfirmed",
                    "V263EdgeDecayTag","V263ExecutionQualityTag","V263DataConfidenceScore","V262MacroDecisionTier",
                    "RouteMatrixVersion","Detail"
                };

                // Each count is taken from the same list object that is later passed to
                // V225OpenWriter, so it equals that file's header width as long as the list is not
                // changed in between. All of these counts are assigned before any writer opens, so
                // they are set even if a later open fails.
                v225CoreHeaderCount = coreHeader.Count;
                v225EventHeaderCount = eventHeader.Count;
                v225CandidateHeaderCount = candidateHeader.Count;
                v225TradeHeaderCount = tradeHeader.Count;
                v225ReadinessHeaderCount = readinessHeader.Count;
                v250RouteAuditHeaderCount = auditHeader.Count;
                v258MoveEpisodeHeaderCount = moveHeader.Count;
                v258PreconditionHeaderCount = preHeader.Count;
                v258ControlHeaderCount = controlHeader.Count;
                v258PatternSummaryHeaderCount = patternHeader.Count;
                v301NoEntryCandidateHeaderCount = noEntryHeader.Count;
                v301EntryGapSummaryHeaderCount = gapHeader.Count;
                v301EntryGapShadowHeaderCount = shadowHeader.Count;
                v301EntryGapShadowSummaryHeaderCount = shadowSummaryHeader.Count;
                v301SegmentConsistencyHeaderCount = segmentHeader.Count;
                v301LearnedWatchlistHeaderCount = learnedHeader.Count;
                v301LearnedVetoHeaderCount = vetoLearnInnerHeader.Count;
                v301ContextExceptionHeaderCount = exceptionHeader.Count;
                v301CausalShadowHeaderCount = causalHeader.Count;
                v301CausalShadowSummaryHeaderCount = causalSummaryHeader.Count;
                v301EntryGapParityHeaderCount = parityHeader.Count;
                v302CausalFilterImpactHeaderCount = filterImpactHeader.Count;
                v304DatasetManifestHeaderCount = datasetManifestHeader.Count;
                v304RawBarMatrixHeaderCount = rawBarHeader.Count;
                v304OrderflowEventRawHeaderCount = orderflowRawHeader.Count;
                v304EdgeLocationMatrixHeaderCount = edgeMatrixHeader.Count;
                v304ContextRegimeMatrixHeaderCount = contextMatrixHeader.Count;
                v304PathDestinationMatrixHeaderCount = pathMatrixHeader.Count;
                v304SequenceWindowMatrixHeaderCount = sequenceMatrixHeader.Count;
                v304DecisionPointMatrixHeaderCount = decisionMatrixHeader.Count;
                v304EntryCandidateMatrixHeaderCount = entryMatrixHeader.Count;
                v304TruthLabelMatrixHeaderCount = truthMatrixHeader.Count;
                v304MoveOriginWindowMatrixHeaderCount = moveOriginHeader.Count;
                v304ControlSampleMatrixHeaderCount = controlMatrixHeader.Count;
                v304bEventDnaMatrixHeaderCount = eventDnaHeader.Count;
                v304bPythonMasterMatrixHeaderCount = matrixHeader.Count;
                v304bEntryOutcomeMatrixHeaderCount = matrixEntryHeader.Count;
                v307gShadowDiscoveryHeaderCount = matrixShadowHeader.Count;
                v311OpportunityTruthHeaderCount = edgeMoveHeader.Count;
                v311EdgeReactionEpisodeHeaderCount = reactionHeader.Count;
                v311MoveOriginCausalHeaderCount = originHeader.Count;
                v311EntryTimingQualityHeaderCount = entryTimingHeader.Count;
                v311StructureStopDiscoveryHeaderCount = stopHeader.Count;
                v311AntiSetupVetoDiscoveryHeaderCount = vetoHeader.Count;
                v311DayTypeRegimeHeaderCount = dayRegimeHeader.Count;
                v311HumanReplayLabelJoinHeaderCount = labelHeader.Count;
                v311DynamicSideSelectionHeaderCount = truthHeader.Count;
                v312ShadowCandidateMarkerHeaderCount = candidateV291Header.Count;
                v312AggressionFailureTradeLedgerHeaderCount = sideFlipHeader.Count;
                v259AuctionContextHeaderCount = hierarchicalContextHeader.Count;
                v260CausalFeatureHeaderCount = causalHeader2.Count;
                v260ResponseLedgerHeaderCount = responseHeader.Count;
                v261AuctionMemoryHeaderCount = auctionMemoryHeader.Count;

                // Writers open one at a time, each into a file named from a prefix, an output
                // name, the run ID and .csv. If any open throws, the writers assigned before it
                // remain assigned for the catch to deal with. Writer fields after it are not
                // assigned by this call and keep their earlier values.
                v225CoreBarWriter = V225OpenWriter("AK_GC_V318J_CORE_BAR_" + v225ResearchRunId + ".csv", coreHeader);
                v225EventWriter = V225OpenWriter("AK_GC_V318J_EVENT_" + v225ResearchRunId + ".csv", eventHeader);
                // The full-audit candidate file is separate from the compact CANDIDATE file opened
                // later with v281CandidateHeader. The two file names differ only by the
                // FULL_AUDIT_ part.
                v225CandidateWriter = V225OpenWriter("AK_GC_V318J_CANDIDATE_FULL_AUDIT_" + v225ResearchRunId + ".csv", candidateHeader);

                // The next outputs follow a list, store count, open writer sequence. Their file
                // prefixes differ from AK_GC_V318J_, but every name still embeds the run ID.
                List<string> v348ExcessRBackfillHeader = new List<string>()
                {
                    "SchemaVersion","RunId","CandidateId","CandidateKey","CreatedTime","TradingDay","CreatedBar","Side","Family","P30T60","GrossR","MacroRegime","MacroStrength","MacroSide","RelSide",
                    "FinalDayDriftR","FinalExcessR","FinalDayDriftN","DayComplete","OriginalDayDriftR","OriginalExcessR","OriginalDayDriftN","DeltaOriginalToFinal","Policy"
                };
                v348ExcessRBackfillHeaderCount = v348ExcessRBackfillHeader.Count;
                v348ExcessRBackfillWriter = V225OpenWriter("AK_GC_V348C_EXCESSR_BACKFILL_" + v225ResearchRunId + ".csv", v348ExcessRBackfillHeader);
                // The force dominance list holds one row's worth of buyer and seller force
                // columns. The setup shadow list below repeats many of these names and adds
                // candidate, entry and outcome columns.
                List<string> v354ForceHeader = new List<string>()
                {
                    "SchemaVersion","RunId","Time","TradingDay","BarIndex","Session","Provenance","BuyerAggression","SellerAggression",
                    "BuyerDefense","SellerDefense","BuyImpact","SellImpact","BuyerStructure","SellerStructure","BuyerPersistence",
                    "SellerPersistence","BuyerForce","SellerForce","NetForce","Confidence","DominantSide","IncumbentSide","ChallengeSide",
                    "HandoffSide","IncumbentFailure","HandoffCandidate","HandoffConfirmed","ForceState","ForceClass",
                    "MacroRegime","MacroSide","MacroStrength","EffectiveRegime","EffectiveSide","EffectiveStrength","RelSide",
                    "HTF15Side","HTF15Strength","HTF15Structure","EdgeTag","EdgeFamily","EdgeState","EdgeDistanceTicks","FirstTouch",
                    "StructureSide","DisplacementSide","BreakRetestSide","NPatternSide","NPatternScore","BigTradeSide","BigTradeVolume",
                    "BigTradeReal","BigTradeProxy","Delta","CumulativeDelta","RangeTicks","NetTicks3","EventDNA","ControlMatchKey",
                    "PivotBreakSide","PivotBreakBar","AcceptanceFlag","AcceptanceBar","RetestSide","RetestBar","ChallengeBar",
                    "IncumbentFailureBar","HandoffBar","Reason","Policy"
                };
                v354ForceHeaderCount = v354ForceHeader.Count;
                v354ForceWriter = V225OpenWriter("AK_GC_V354_FORCE_DOMINANCE_" + v225ResearchRunId + ".csv", v354ForceHeader);
                List<string> v354ForceSetupHeader = new List<string>()
                {
                    "SchemaVersion","RunId","CandidateId","CandidateKey","Family","Side","SignalTime","TradingDay","SignalBar","SignalPrice",
                    "EntryBar","EntryPrice","Session","Provenance","ForceState","BuyerForce","SellerForce","NetForce","Confidence","MacroRegime","MacroSide","MacroStrength","EffectiveRegime","EffectiveSide","EffectiveStrength","RelSide","EdgeTag","EdgeFamily","EdgeState","EdgeDistanceTicks","FirstTouch","TriggerReason","BuyerAggression","SellerAggression",
                    "BuyerDefense","SellerDefense","BuyImpact","SellImpact","BuyerStructure","SellerStructure","BuyerPersistence","SellerPersistence","ForceClass","IncumbentSide","ChallengeSide","HandoffCandidate",
                    "HandoffConfirmed","HTF15Side","HTF15Strength","HTF15Structure","BigTradeSide","BigTradeVolume","BigTradeReal","BigTradeProxy","EventDNA","EpisodeKey",
                    "ControlMatchKey","ChallengeBar","IncumbentFailureBar","HandoffBar","PivotBreakSide","PivotBreakBar","AcceptanceFlag","AcceptanceBar",
                    "RetestSide","RetestBar","StructureSide","DisplacementSide","BreakRetestSide","BarsHeld","MFE","MAE","First20Bar","First40Bar",
                    "First60Bar","First80Bar","First120Bar","P25T50","P30T60","P40T80","AmbiguousOutcome","Censored","FinalizeReason","Policy"
                };
                v354ForceSetupHeaderCount = v354ForceSetupHeader.Count;
                v354ForceSetupWriter = V225OpenWriter("AK_GC_V354_FORCE_SETUP_SHADOW_" + v225ResearchRunId + ".csv", v354ForceSetupHeader);
                // The environment, OFI state and OFI setup outputs share one prefix. The OFI setup
                // list repeats many OFI state column names alongside candidate, leg and outcome
                // columns.
                List<string> v355EnvironmentHeader = new List<string>()
                {"SchemaVersion","RunId","Time","TradingDay","BarIndex","Session","ContextKey","VolatilityBucket","LiquidityBucket",
                 "MacroRegime","MacroSide","MacroStrength","EffectiveRegime","EffectiveSide","EffectiveStrength","RelSide","HTF15Side","HTF15Strength","HTF15Structure",
                 "ForceState","ForceClass","ForceSide","ForceGap","EdgeTag","EdgeFamily","EdgeState","EdgeDistanceTicks",
                 "FirstTouch","StructureSide","DisplacementSide","BreakRetestSide","OFIState","OFISide","OFIScore","OFIPersistenceSide",
                 "OFIPersistenceScore","OFIChangeSide","OFIChangeScore","OFIAbsorptionSide","OFIAbsorptionScore",
                 "OFIVacuumSide","OFIVacuumScore","OFIDivergenceSide","OFIDivergenceScore","OFIHandoffSide","OFIHandoffScore",
                 "Provenance","SourceQuality","Confidence","OutOfDistribution","AbstainReason","Policy"};
                v355EnvironmentHeaderCount = v355EnvironmentHeader.Count;
                v355EnvironmentWriter = V225OpenWriter("AK_GC_V355D_MARKET_ENVIRONMENT_" + v225ResearchRunId + ".csv", v355EnvironmentHeader);
                List<string> v355OfiStateHeader = new List<string>()
                {"SchemaVersion","RunId","Time","TradingDay","BarIndex","Session","Provenance","DepthMode","SourceQuality","OFIRaw","OFIZ",
                 "OFIDepthAdjusted","OFIMultiLevel3","OFIMultiLevel5","OFIMultiLevel10","QueueImbalanceBest","QueueImbalance5L",
                 "MicroPricePremiumTicks","DepthBestBid","DepthBestAsk","DepthNearBid5","DepthNearAsk5","BidReloadScore",
                 "AskReloadScore","BidPullScore","AskPullScore","BookThinnessScore","ExpectedImpactTicks","ActualImpactTicks",
                 "ImpactResidualTicks","DeltaAgreement","PriceDivergence","Shock","FailAtEdge","OFISide","OFIScore","PersistenceSide",
                 "PersistenceScore","ChangeSide","ChangeScore","ImpactSide","ImpactScore","AbsorptionSide","AbsorptionScore",
                 "VacuumSide","VacuumScore","DivergenceSide","DivergenceScore","HandoffSide","HandoffScore","OFIState",
                 "MechanismHint","Confidence","ContextKey","EventDNA","ControlMatchKey","Policy"};
                v355OfiStateHeaderCount = v355OfiStateHeader.Count;
                v355OfiStateWriter = V225OpenWriter("AK_GC_V355D_OFI_STATE_" + v225ResearchRunId + ".csv", v355OfiStateHeader);
                List<string> v355OfiSetupHeader = new List<string>()
                {"SchemaVersion","RunId","CandidateId","CandidateKey","Family","Side","SignalTime","TradingDay","SignalBar","SignalPrice",
                 "EntryBar","EntryPrice","TriggerReason","ContextKey","Session","Provenance","SourceQuality","OFIState","OFIRaw",
                 "OFIZ","OFIScore","OFISide","PersistenceSide","PersistenceScore","ChangeSide","ChangeScore","AbsorptionSide",
                 "AbsorptionScore","VacuumSide","VacuumScore","DivergenceSide","DivergenceScore","HandoffSide","HandoffScore",
                 "QueueImbalance5L","BidReloadScore","AskReloadScore","BidPullScore","AskPullScore","BookThinnessScore",
                 "ExpectedImpactTicks","ActualImpactTicks","ImpactResidualTicks","VolatilityBucket","LiquidityBucket",
                 "MacroRegime","MacroSide","MacroStrength","EffectiveRegime","EffectiveSide","EffectiveStrength","RelSide","HTF15Side","HTF15Strength","HTF15Structure","ForceState","ForceClass","ForceSide","ForceGap",
                 "EdgeTag","EdgeFamily","EdgeState","EdgeDistanceTicks","FirstTouch","StructureSide","DisplacementSide","BreakRetestSide",
                 "PivotBreakBar","AcceptanceBar","RetestBar","EventDNA","EpisodeKey","ControlMatchKey","OutOfDistribution",
                 "AbstainReason","Leg1Bar","Leg2Bar","Leg3Bar","Leg4Bar","BarsHeld","MFE","MAE","First20Bar","First40Bar","First60Bar",
                 "First80Bar","First120Bar","P25T50","P30T60","P40T80","AmbiguousOutcome","Censored","FinalizeReason","Policy"};
                v355OfiSetupHeaderCount = v355OfiSetupHeader.Count;
                v355OfiSetupWriter = V225OpenWriter("AK_GC_V355D_OFI_SETUP_SHADOW_" + v225ResearchRunId + ".csv", v355OfiSetupHeader);
                // The compact candidate list stores its count in v281CandidateCompactHeaderCount
                // and writes the plain CANDIDATE file, distinct from the full-audit file opened
                // earlier.
                List<string> v281CandidateHeader = new List<string>()
                {"SchemaVersion","RunId","CandidateId","CandidateKey","CreatedTime","TradingDay","CreatedBar","Side","Family","DecisionSetup",
                 "Score","V347ConsensusScore","V347ConsensusLayers","V347TradeModeCandidate","V348MacroRegime","V348MacroStrength","V348MacroSide","V348RelSide","V348DayDriftR","V348ExcessR","V348DayDriftN","V348RegimeReason","V350EffectiveRegime","V350EffectiveStrength","V350EffectiveSide","V350RelSide","V350RegimeSource","V350Transition","EpisodeKey","ProductionMatch","TradeLane",
                 "EdgeTF","EdgeLevel","EdgeState","FirstTouch","Session","Regime","Quality","AlignedTrueEvents","EntryBar","EntryPrice",
                 "OutcomeComplete","Censored","FinalizeReason","P30T60",
                 "BreakRetestNextOpenTriggered","BreakRetestNextOpenEntryBar","BreakRetestNextOpenEntryPrice","BreakRetestNextOpenP30T60",
                 "MicroPullback3Triggered","MicroPullback3P30T60","MicroPullback5Triggered","MicroPullback5P30T60",
                 "MicroPullback8Triggered","MicroPullback8P30T60","ReclaimHalfbackTriggered","ReclaimHalfbackP30T60","EntryPathMatrix",
                 "FullAuditRowWritten","FullAuditReason"};
                v281CandidateCompactHeaderCount = v281CandidateHeader.Count;
                v281CandidateCompactWriter = V225OpenWriter("AK_GC_V318J_CANDIDATE_" + v225ResearchRunId + ".csv", v281CandidateHeader);
                List<string> v255DiscoveryHeader = new List<string>()
                {
                    "SchemaVersion","RunId","DiscoveryKey","DimensionSet","Family","EntryModel","Side","Session","Regime",
                    "EdgeTF","EdgeLevel","EdgeState","Touch","HTF","EventBucket","Quality","ScoreBucket",
                    "N","TP","SL","TIME","Censored","WinRatePct","NetR","ExpectancyR","AvgMFE","AvgMAE",
                    "MfeMaeRatio","FirstHalfN","FirstHalfExpectancyR","SecondHalfN","SecondHalfExpectancyR","ActiveMonths",
                    "PositiveMonths","PositiveMonthPct","WorstMonthR","BestMonthR","TradesPerDay",
                    "StabilityScore","ParentN","ParentExpectancyR","IncrementalExpectancyR","SupportRatioPct","PValue",
                    "QValueBH","NestedRank","DedupStatus","Verdict","IndependentDays","TrainDays","TestDays","EmbargoDays",
                    "PurgedTrainExpectancyR","PurgedTestExpectancyR","DayClusterPValue","DayClusterQValueBY",
                    "HierarchicalQValueBY","BootstrapPositivePct","BootstrapP05IncrementalR","BootstrapP95IncrementalR",
                    "OosStatus","AntiContextVerdict","PromotionScore","Policy"
                };
                // The discovery summary list goes to its writer without its Count being stored in
                // this method. The trade, readiness and route audit writers after it reuse lists
                // whose counts were stored in the count block above.
                v255DiscoveryWriter = V225OpenWriter("AK_GC_V318J_SETUP_DISCOVERY_SUMMARY_" + v225ResearchRunId + ".csv", v255DiscoveryHeader);
                v225TradeWriter = V225OpenWriter("AK_GC_V318J_TRADE_" + v225ResearchRunId + ".csv", tradeHeader);
                v225ReadinessWriter = V225OpenWriter("AK_GC_V318J_READINESS_" + v225ResearchRunId + ".csv", readinessHeader);
                v250RouteAuditWriter = V225OpenWriter("AK_GC_V318J_ROUTE_AUDIT_" + v225ResearchRunId + ".csv", auditHeader);
                // The threshold observation and threshold summary lists are passed straight to
                // their writers; this method stores no header count for either.
                List<string> v239ThresholdObservationHeader = new List<string>()
                {"SchemaVersion","RunId","ObservationKey","SourceTime","TradingDay","SourceBar","EventCode","Side","RawValue","Score","Quality","IsProxy","ThresholdsPassed",
                 "EdgeTag","EdgeFamily","EdgeTimeframe","EdgeLevel","EdgeState","EdgeDistanceTicks","DistanceBucket","LocationClass","FirstTouch","TimePhase",
                 "HTFSide","MomentumSide","FlowSide","EntryBar","EntryPrice","AvailableBars","MFE","MAE","P30T60","NoHit","OutcomeBar","Censored"};
                v239ThresholdObservationWriter = V225OpenWriter("AK_GC_V318J_EVENT_THRESHOLD_OBSERVATION_" + v225ResearchRunId + ".csv", v239ThresholdObservationHeader);
                List<string> v239ThresholdSummaryHeader = new List<string>()
                {"SchemaVersion","RunId","Aggregation","EventCode","Threshold","EdgeKey","EdgeFamily","EdgeTimeframe","EdgeState","DistanceBucket","LocationClass","TimePhase",
                 "Side","TouchClass","HTFAlignment","QualityClass","Period","TradingDays","EventsPerDay","N","ResolvedN","ExcursionN","Wins","Losses","NoHit","Open","Censored","WinRate","ExpectancyR",
                 "AvgMFE","AvgMAE","PValue","QValueBH","QValueBY","PassFDR"};
                v239ThresholdSummaryWriter = V225OpenWriter("AK_GC_V318J_EVENT_THRESHOLD_SUMMARY_" + v225ResearchRunId + ".csv", v239ThresholdSummaryHeader);
                // The parity and performance audit lists go straight to their writers without a
                // stored count. The parity list mixes core bar context with tagged module columns.
                List<string> v251ParityHeader = new List<string>()
                {"SchemaVersion","RunId","Time","TradingDay","BarIndex","State","FeatureHash","Close","Delta","EdgeTag","EdgePrice","EdgeDistanceTicks",
                 "EdgeState","DayMigration","WeekMigration","MonthMigration","HTFSide","MomentumSide","FlowSide","Structure","CandidateSide","CanonicalScore",
                 "SetupFamily","SetupCode","ConfluenceEligible","IauReady","Kijun","SpanB","TkCrossSide","CloudSwitchSide","NearestIauLevel",
                 "NearestTimeAnchor","TimeWindow","NStructureSide","V252StrategyTags","V257InternalStructureEvent","V257StructureEvent","V257StructureVariant","V257FvgState","V257ObState","V257TrendlineState","V257MidasState","V257VwapDayType","V257SetupTags",
                 "V262AuctionMemoryReady","V262ClusterPercentile","V262ClusterAuthority","V262LongPathTag","V262ShortPathTag","V262AcceptanceState","V262RotationLifecycleState","V262MacroDecisionTier","DataQuality"};
                v251ParityAuditWriter = V225OpenWriter("AK_GC_V318J_PARITY_AUDIT_" + v225ResearchRunId + ".csv", v251ParityHeader);
                List<string> v251PerformanceHeader = new List<string>()
                {"SchemaVersion","RunId","Time","BarIndex","CoreContextMs","IauTaeMs","EventMs","CandidateUpdateMs","ConfluenceMs","RouterMs",
                 "ResearchWriteMs","TotalMs","PendingCandidates","PendingRoutes","SnapshotCount","FrozenContextCount","FeatureCount","ModuleErrors"};
                v251PerformanceAuditWriter = V225OpenWriter("AK_GC_V318J_PERFORMANCE_AUDIT_" + v225ResearchRunId + ".csv", v251PerformanceHeader);
                // The IAU level, time anchor, structure, zone and MIDAS lifecycle lists are opened
                // without storing a count here. Each row kind is told apart by its EventType
                // column.
                List<string> v252IauLevelHeader = new List<string>()
                {"SchemaVersion","RunId","EventType","Time","TradingDay","BarIndex","LevelId","LevelType","Price",
                 "ExpectedReactionSide","CreatedBar","OriginBar","AgeBars","Armed","MaxDistanceTicks","TouchEpisodes",
                 "FirstTouchBar","LastTouchBar","ReactionSide","State","Active","Detail"};
                v252IauLevelWriter = V225OpenWriter("AK_GC_V318J_IAU_LEVEL_LIFECYCLE_" + v225ResearchRunId + ".csv", v252IauLevelHeader);
                List<string> v252TimeAnchorHeader = new List<string>()
                {"SchemaVersion","RunId","EventType","Time","TradingDay","BarIndex","AnchorId","Source","Side",
                 "AnchorBar","DetectionBar","Price","T26Bar","T52Bar","AgeBars","T26Window","T52Window",
                 "Active","Detail"};
                v252TimeAnchorWriter = V225OpenWriter("AK_GC_V318J_TIME_ANCHOR_" + v225ResearchRunId + ".csv", v252TimeAnchorHeader);
                List<string> v257StructureHeader = new List<string>()
                {"SchemaVersion","RunId","EventType","Time","TradingDay","BarIndex","StructureBias","StructureSide",
                 "StructureEvent","StructureVariant","StructureScore","ProtectedHigh","ProtectedLow","SweepSide",
                 "SweepPrice","SweepSource","DisplacementSide","DisplacementScore","BreakRetestSide","NewSwingConfirmed","Detail"};
                v257StructureWriter = V225OpenWriter("AK_GC_V318J_STRUCTURE_LIQUIDITY_" + v225ResearchRunId + ".csv", v257StructureHeader);
                List<string> v257ZoneHeader = new List<string>()
                {"SchemaVersion","RunId","EventType","Time","TradingDay","BarIndex","ZoneId","ZoneKind",
                 "Side","Low","High","CreatedBar","OriginBar","DetectionBar","AgeBars","Score","Source","Overlap",
                 "Armed","MaxDistanceTicks","Touches","FirstTouchBar","LastTouchBar","FillPct","ReactionSide","State","Active","Detail"};
                v257ZoneWriter = V225OpenWriter("AK_GC_V318J_ZONE_LIFECYCLE_" + v225ResearchRunId + ".csv", v257ZoneHeader);
                List<string> v257MidasHeader = new List<string>()
                {"SchemaVersion","RunId","EventType","Time","TradingDay","BarIndex","AnchorId","Source",
                 "Side","AnchorBar","DetectionBar","AnchorPrice","MidasVwap","CumVolume","AgeBars","Armed",
                 "MaxDistanceTicks","Touches","FirstTouchBar","LastTouchBar","State","Active","Detail"};
                v257MidasWriter = V225OpenWriter("AK_GC_V318J_MIDAS_VWAP_" + v225ResearchRunId + ".csv", v257MidasHeader);
                // These writers reuse lists and counts prepared earlier. Each pairs one header
                // variable with one file, following the pairings noted on the header lists.
                v258MoveEpisodeWriter = V225OpenWriter("AK_GC_V318J_MOVE_EPISODES_" + v225ResearchRunId + ".csv", moveHeader);
                v258PreconditionWriter = V225OpenWriter("AK_GC_V318J_MOVE_PRECONDITIONS_" + v225ResearchRunId + ".csv", preHeader);
                v258ControlWriter = V225OpenWriter("AK_GC_V318J_MOVE_CONTROLS_" + v225ResearchRunId + ".csv", controlHeader);
                v258PatternSummaryWriter = V225OpenWriter("AK_GC_V318J_MOVE_PATTERN_SUMMARY_" + v225ResearchRunId + ".csv", patternHeader);
                v301NoEntryCandidateWriter = V225OpenWriter("AK_GC_V318J_NO_ENTRY_MOVE_CANDIDATE_LEDGER_" + v225ResearchRunId + ".csv", noEntryHeader);
                v301EntryGapSummaryWriter = V225OpenWriter("AK_GC_V318J_ENTRY_MODEL_GAP_SUMMARY_" + v225ResearchRunId + ".csv", gapHeader);
                v301EntryGapShadowWriter = V225OpenWriter("AK_GC_V318J_ENTRY_GAP_SHADOW_LEDGER_" + v225ResearchRunId + ".csv", shadowHeader);
                v301EntryGapShadowSummaryWriter = V225OpenWriter("AK_GC_V318J_ENTRY_GAP_SHADOW_SUMMARY_" + v225ResearchRunId + ".csv", shadowSummaryHeader);
                v301SegmentConsistencyWriter = V225OpenWriter("AK_GC_V318J_SEGMENT_CONSISTENCY_SUMMARY_" + v225ResearchRunId + ".csv", segmentHeader);
                v301LearnedWatchlistWriter = V225OpenWriter("AK_GC_V318J_LEARNED_WATCHLIST_CATALOG_" + v225ResearchRunId + ".csv", learnedHeader);
                v301LearnedVetoWriter = V225OpenWriter("AK_GC_V318J_LEARNED_VETO_WATCHLIST_" + v225ResearchRunId + ".csv", vetoLearnInnerHeader);
                v301ContextExceptionWriter = V225OpenWriter("AK_GC_V318J_LEARNED_CONTEXT_EXCEPTION_CATALOG_" + v225ResearchRunId + ".csv", exceptionHeader);
                v301CausalShadowWriter = V225OpenWriter("AK_GC_V318J_CAUSAL_ENTRY_MODEL_SHADOW_LEDGER_" + v225ResearchRunId + ".csv", causalHeader);
                v301CausalShadowSummaryWriter = V225OpenWriter("AK_GC_V318J_CAUSAL_ENTRY_MODEL_SHADOW_SUMMARY_" + v225ResearchRunId + ".csv", causalSummaryHeader);
                v301EntryGapParityWriter = V225OpenWriter("AK_GC_V318J_ENTRY_GAP_TO_CAUSAL_PARITY_" + v225ResearchRunId + ".csv", parityHeader);
                v302CausalFilterImpactWriter = V225OpenWriter("AK_GC_V318J_CAUSAL_MODEL_FILTER_IMPACT_" + v225ResearchRunId + ".csv", filterImpactHeader);
                v304DatasetManifestWriter = V225OpenWriter("AK_GC_V318J_DATASET_MANIFEST_" + v225ResearchRunId + ".csv", datasetManifestHeader);
                v304RawBarMatrixWriter = V225OpenWriter("AK_GC_V318J_RAW_BAR_MATRIX_" + v225ResearchRunId + ".csv", rawBarHeader);
                v304OrderflowEventRawWriter = V225OpenWriter("AK_GC_V318J_ORDERFLOW_EVENT_RAW_" + v225ResearchRunId + ".csv", orderflowRawHeader);
                v304EdgeLocationMatrixWriter = V225OpenWriter("AK_GC_V318J_EDGE_LOCATION_MATRIX_" + v225ResearchRunId + ".csv", edgeMatrixHeader);
                v304ContextRegimeMatrixWriter = V225OpenWriter("AK_GC_V318J_CONTEXT_REGIME_MATRIX_" + v225ResearchRunId + ".csv", contextMatrixHeader);
                v304PathDestinationMatrixWriter = V225OpenWriter("AK_GC_V318J_PATH_DESTINATION_MATRIX_" + v225ResearchRunId + ".csv", pathMatrixHeader);
                v304SequenceWindowMatrixWriter = V225OpenWriter("AK_GC_V318J_SEQUENCE_WINDOW_MATRIX_" + v225ResearchRunId + ".csv", sequenceMatrixHeader);
                v304DecisionPointMatrixWriter = V225OpenWriter("AK_GC_V318J_DECISION_POINT_MATRIX_" + v225ResearchRunId + ".csv", decisionMatrixHeader);
                v304EntryCandidateMatrixWriter = V225OpenWriter("AK_GC_V318J_ENTRY_CANDIDATE_MATRIX_" + v225ResearchRunId + ".csv", entryMatrixHeader);
                v304TruthLabelMatrixWriter = V225OpenWriter("AK_GC_V318J_TRUTH_LABEL_MATRIX_" + v225ResearchRunId + ".csv", truthMatrixHeader);
                v304MoveOriginWindowMatrixWriter = V225OpenWriter("AK_GC_V318J_MOVE_ORIGIN_WINDOW_MATRIX_" + v225ResearchRunId + ".csv", moveOriginHeader);
                v304ControlSampleMatrixWriter = V225OpenWriter("AK_GC_V318J_CONTROL_SAMPLE_MATRIX_" + v225ResearchRunId + ".csv", controlMatrixHeader);
                v304bEventDnaMatrixWriter = V225OpenWriter("AK_GC_V318J_EVENT_DNA_MATRIX_" + v225ResearchRunId + ".csv", eventDnaHeader);
                v304bPythonMasterMatrixWriter = V225OpenWriter("AK_GC_V318J_PYTHON_MASTER_MATRIX_" + v225ResearchRunId + ".csv", matrixHeader);
                v304bEntryOutcomeMatrixWriter = V225OpenWriter("AK_GC_V318J_ENTRY_OUTCOME_MATRIX_" + v225ResearchRunId + ".csv", matrixEntryHeader);
                v307gShadowDiscoveryWriter = V225OpenWriter("AK_GC_V318J_BIDIRECTIONAL_PORTFOLIO_QA_MATRIX_" + v225ResearchRunId + ".csv", matrixShadowHeader);
                v311OpportunityTruthWriter = V225OpenWriter("AK_GC_V318J_OPPORTUNITY_TRUTH_MATRIX_" + v225ResearchRunId + ".csv", edgeMoveHeader);
                v311EdgeReactionEpisodeWriter = V225OpenWriter("AK_GC_V318J_EDGE_REACTION_EPISODE_MATRIX_" + v225ResearchRunId + ".csv", reactionHeader);
                v311MoveOriginCausalWriter = V225OpenWriter("AK_GC_V318J_MOVE_ORIGIN_CAUSAL_MATRIX_" + v225ResearchRunId + ".csv", originHeader);
                v311EntryTimingQualityWriter = V225OpenWriter("AK_GC_V318J_ENTRY_TIMING_QUALITY_MATRIX_" + v225ResearchRunId + ".csv", entryTimingHeader);
                v311StructureStopDiscoveryWriter = V225OpenWriter("AK_GC_V318J_STRUCTURE_STOP_DISCOVERY_MATRIX_" + v225ResearchRunId + ".csv", stopHeader);
                v311AntiSetupVetoDiscoveryWriter = V225OpenWriter("AK_GC_V318J_ANTI_SETUP_VETO_DISCOVERY_MATRIX_" + v225ResearchRunId + ".csv", vetoHeader);
                v311DayTypeRegimeWriter = V225OpenWriter("AK_GC_V318J_DAY_TYPE_REGIME_MATRIX_" + v225ResearchRunId + ".csv", dayRegimeHeader);
                v311HumanReplayLabelJoinWriter = V225OpenWriter("AK_GC_V318J_HUMAN_REPLAY_LABEL_JOIN_MATRIX_" + v225ResearchRunId + ".csv", labelHeader);
                v311DynamicSideSelectionWriter = V225OpenWriter("AK_GC_V318J_DYNAMIC_SIDE_SELECTION_MATRIX_" + v225ResearchRunId + ".csv", truthHeader);
                v312ShadowCandidateMarkerWriter = V225OpenWriter("AK_GC_V318J_SHADOW_CANDIDATE_MARKER_MATRIX_" + v225ResearchRunId + ".csv", candidateV291Header);
                v312AggressionFailureTradeLedgerWriter = V225OpenWriter("AK_GC_V318J_AGGRESSION_FAILURE_TRADE_LEDGER_" + v225ResearchRunId + ".csv", sideFlipHeader);
                // Called only after every dataset-matrix and v311 writer above has been assigned.
                // The writers opened from the next line onward are not yet assigned when these two
                // calls run.
                V304WriteDatasetManifest();
                V311WriteFeatureLabelSchemaDictionary();
                // The four helper-built headers are opened only after the manifest and schema
                // dictionary calls. Their counts were already stored in the count block.
                v259AuctionContextWriter = V225OpenWriter("AK_GC_V318J_HIERARCHICAL_AUCTION_CONTEXT_" + v225ResearchRunId + ".csv", hierarchicalContextHeader);
                v260CausalFeatureWriter = V225OpenWriter("AK_GC_V318J_CAUSAL_FEATURES_" + v225ResearchRunId + ".csv", causalHeader2);
                v260ResponseLedgerWriter = V225OpenWriter("AK_GC_V318J_EVENT_RESPONSE_LEDGER_" + v225ResearchRunId + ".csv", responseHeader);
                v261AuctionMemoryWriter = V225OpenWriter("AK_GC_V318J_AUCTION_MEMORY_" + v225ResearchRunId + ".csv", auctionMemoryHeader);
                // The objective summary list goes to its writer, but its stored count is set later
                // from a literal rather than from this list's Count.
                List<string> v264ObjectiveHeader = new List<string>()
                {
                    "SchemaVersion","RunId","Objective","DimensionSet","Fingerprint","ParentDimension","ParentFingerprint","N","Hits",
                    "HitRatePct","GlobalN","GlobalHits","GlobalRatePct","GlobalLift","ParentN","ParentHits",
                    "ParentRatePct","ParentLift","IncrementalRatePct","SupportRatioPct","PValue","QValueBH","NestedRank",
                    "DedupStatus","FirstHalfN","FirstHalfRatePct","SecondHalfN","SecondHalfRatePct","ActiveMonths",
                    "PositiveMonthsVsGlobal","AvgMFE","AvgMAE","HitAvgMFE","HitAvgMAE","Verdict",
                    "IndependentDays","IndependentBlocks30","TrainDays","TestDays","EmbargoDays",
                    "PurgedTrainIncrementalRatePct","PurgedTestIncrementalRatePct","DayClusterPValue",
                    "DayClusterQValueBY","BlockClusterPValue","ConservativeClusterPValue","ConservativeQValueBY",
                    "DayBootstrapPositivePct","DayBootstrapP05IncrementalRatePct","DayBootstrapP95IncrementalRatePct",
                    "BlockBootstrapPositivePct","BlockBootstrapP05IncrementalRatePct","BlockBootstrapP95IncrementalRatePct",
                    "DependenceConsensus","OosStatus","Policy"
                };
                v264ObjectiveSummaryWriter = V225OpenWriter("AK_GC_V318J_MOVE_OBJECTIVE_SUMMARY_" + v225ResearchRunId + ".csv", v264ObjectiveHeader);
                // Like the objective list, the shadow outcome list's stored count is set later
                // from a literal, not from Count.
                List<string> v264ShadowHeader = new List<string>()
                {"SchemaVersion","RunId","ShadowKey","RouteCode","RouteTier","RoutePriority","DisplayScore","Setup","EntryModel",
                 "CandidateBar","CandidateId","EntryBar","ExitBar","Side","EntryPrice","StopTicks","TargetTicks",
                 "HorizonBars","HeldBars","ExitStatus","MFE","MAE","GrossR","IdealNetR","RealisticNetR","StressNetR",
                 "ExecutionQuality","PathOpportunityScore","ExtensionRiskScore",
                 "SideCompatibleAuthority","TargetObstacleStrength",
                 "CorridorTargetRelation","AdaptiveTargetTicks","ClusterRoleForSide",
                 "DestinationMagnetStrength","HardOpposingEdgeStrength",
                 "ValueAcceptanceNodeStrength","OriginSupportStrength",
                 "BrokenLevelBehindStrength","PathArchetype","PathEvidenceState",
                 "EntryTime","AntiContextTag","CollisionGroup",
                 "CompetingRoute","WouldWinPriority","PositionOpenAtTrigger","CooldownBlockedAtTrigger",
                 "HypotheticalSelected","HypotheticalIncrementalPortfolioR","SelectionState","Censored","Policy"};
                v264ShadowOutcomeWriter = V225OpenWriter("AK_GC_V318J_SHADOW_OUTCOME_LEDGER_" + v225ResearchRunId + ".csv", v264ShadowHeader);
                // The trap reason list's stored count is assigned later from V410MB_PRIO0ANY, not
                // from this list's Count.
                List<string> v265TrapReasonHeader = new List<string>()
                {"SchemaVersion","RunId","EventType","CandidateId","Time","TradingDay","ResolutionBar","CandidateBar","Side","CandidatePrice",
                 "AgeBars","MoveBeforeResolutionTicks","ReclaimConfirmed","OppositeResponseConfirmed","PeakTrappedRatio","PeakDistanceTicks",
                 "AccumulatedTrappedVolume","Reason","Policy"};
                v265TrapReasonWriter = V225OpenWriter("AK_GC_V318J_TRAP_REASON_LEDGER_" + v225ResearchRunId + ".csv", v265TrapReasonHeader);
                // The promotion, calibration and anti-context lists also get stored counts from
                // literals further down, so editing their columns does not change those counts.
                List<string> v266PromotionHeader = new List<string>()
                {"SchemaVersion","RunId","RouteCode","RouteTier","Setup","EntryModel",
                 "V265EvidencePriorityCandidate","N","TP",
                 "SL","TIME","WinRatePct","TotalRealisticR","MeanRealisticR","TotalStressR","MeanStressR",
                 "HypotheticalSelectedN","HypotheticalSelectedTP","SelectedMeanRealisticR",
                 "IndependentDays","DayClusterPValue","RouteQValueBY","ActiveMonths","PositiveMonths","FirstHalfN","FirstHalfMeanR","SecondHalfN",
                 "SecondHalfMeanR","TrainDays","PurgedTrainMeanR","TestDays","PurgedTestMeanR","EmbargoDays","BootstrapPositivePct",
                 "BootstrapP05MeanR","BootstrapP95MeanR","Verdict","Policy"};
                v266RoutePromotionWriter = V225OpenWriter("AK_GC_V318J_ROUTE_PROMOTION_LAB_" + v225ResearchRunId + ".csv", v266PromotionHeader);
                List<string> v266CalibrationHeader = new List<string>()
                {"SchemaVersion","RunId","CalibrationKey","DimensionSet","Family","EntryModel","Archetype","PathBucket","N","TP","SL",
                 "TIME","WinRatePct","NetR","ExpectancyR","BaselineN","BaselineExpectancyR","IncrementalExpectancyR","SupportRatioPct",
                 "IndependentDays","DayClusterPValue","CalibrationQValueBY","ActiveMonths","PositiveMonths","FirstHalfN","FirstHalfMeanR",
                 "SecondHalfN","SecondHalfMeanR","TrainDays","PurgedTrainMeanR","TestDays","PurgedTestMeanR","EmbargoDays","BootstrapPositivePct",
                 "BootstrapP05MeanR","BootstrapP95MeanR","ScoreMonotonicityCorrelation","ScoreMonotonicityStatus","GateEligibility","Verdict","Policy"};
                v266PathCalibrationWriter = V225OpenWriter("AK_GC_V318J_PATH_CALIBRATION_LAB_" + v225ResearchRunId + ".csv", v266CalibrationHeader);
                List<string> v266AntiContextHeader = new List<string>()
                {"SchemaVersion","RunId","DiscoveryKey","DimensionSet","Family","EntryModel","Side","Session","Regime",
                 "EdgeTF","EdgeLevel","EdgeState","Touch","HTF","EventBucket","Quality","ScoreBucket","N","TP","SL","WinRatePct",
                 "ExpectancyR","ParentN","ParentExpectancyR","IncrementalExpectancyR","SupportRatioPct","IndependentDays","ActiveMonths",
                 "NegativeMonths","DayClusterPValue","DayClusterQValueBY","HierarchicalQValueBY","BootstrapPositivePct","BootstrapP05R",
                 "BootstrapP95R","PurgedTrainR","PurgedTestR","OosStatus","Verdict","Policy"};
                v266AntiContextWriter = V225OpenWriter("AK_GC_V318J_ANTI_CONTEXT_LAB_" + v225ResearchRunId + ".csv", v266AntiContextHeader);
                // None of the frozen hypothesis, OOS, veto impact, path rule, route OOS, chart
                // marker or slow path lists has a count stored in this method.
                List<string> v267FrozenLedgerHeader = new List<string>()
                {"SchemaVersion","RunId","EventType","HypothesisId","HypothesisLabel","CandidateId","EpisodeKey","EntryTime","TradingDay","CandidateBar","EntryBar",
                 "Side","Family","EntryModel","EntryPrice","Session","Regime","EdgeTF","EdgeLevel","EdgeState","Touch","HTF","EventBucket","Quality",
                 "ScoreBucket","Score","VetoIds","PathRuleIds","PathArchetype","ClusterRole","PathScoreBucket","PathOpportunityScore",
                 "HardOpposingEdgeStrength","DestinationMagnetStrength","Outcome","RealisticR","StressR","MFE60","MAE60","WindowRole"};
                v267FrozenLedgerWriter = V225OpenWriter("AK_GC_V318J_FROZEN_HYPOTHESIS_LEDGER_" + v225ResearchRunId + ".csv", v267FrozenLedgerHeader);
                List<string> v267OosHeader = new List<string>()
                {"SchemaVersion","RunId","HypothesisId","Label","Family","EntryModel","Side","Session","Regime","EdgeTF","EdgeLevel","EdgeState",
                 "Touch","HTF","EventBucket","Quality","ScoreBucket","DevelopmentN","DevelopmentMeanR","DevelopmentEvidence","OosN","TP","SL","TIME",
                 "WinRatePct","Wilson95LowPct","Wilson95HighPct","MeanRealisticR","MeanStressR","IndependentDays","ActiveMonths","PositiveMonths",
                 "PurgedTrainMeanR","PurgedTestMeanR","BootstrapP05MeanR","VetoHits","PathRuleHits","Verdict"};
                v267OosSummaryWriter = V225OpenWriter("AK_GC_V318J_FROZEN_OOS_SUMMARY_" + v225ResearchRunId + ".csv", v267OosHeader);
                List<string> v267VetoHeader = new List<string>()
                {"SchemaVersion","RunId","VetoId","Label","Family","EntryModel","Side","Session","Regime","EdgeTF","EdgeLevel","EdgeState",
                 "Touch","HTF","EventBucket","Quality","ScoreBucket","DevelopmentN","DevelopmentMeanR","OosN","WinRatePct","MeanRealisticR",
                 "MeanStressR","IndependentDays","ActiveMonths","NegativeMonths","Verdict"};
                v267VetoImpactWriter = V225OpenWriter("AK_GC_V318J_FROZEN_VETO_IMPACT_" + v225ResearchRunId + ".csv", v267VetoHeader);
                List<string> v267PathRuleHeader = new List<string>()
                {"SchemaVersion","RunId","PathRuleId","Label","Family","EntryModel","Archetype","RequiredClusterRole","RequiredScoreBucket",
                 "DevelopmentN","DevelopmentIncrementalR","OosN","TP","SL","TIME","WinRatePct","MeanRealisticR","MeanStressR","IndependentDays",
                 "BootstrapPositivePct","BootstrapP05MeanR","BootstrapP95MeanR","Verdict","WindowRole","Policy"};
                v267PathRuleImpactWriter = V225OpenWriter("AK_GC_V318J_FROZEN_PATH_RULE_IMPACT_" + v225ResearchRunId + ".csv", v267PathRuleHeader);
                List<string> v267RouteHeader = new List<string>()
                {"SchemaVersion","RunId","RouteCode","Label","DevelopmentN","DevelopmentMeanRealisticR","DevelopmentMeanStressR",
                 "OosN","TP","SL","TIME","WinRatePct","MeanRealisticR","MeanStressR","IndependentDays","ActiveMonths","PositiveMonths",
                 "PurgedTrainMeanR","PurgedTestMeanR","BootstrapPositivePct","BootstrapP05MeanR","BootstrapP95MeanR","Verdict","WindowRole","Policy"};
                v267FrozenRouteOosWriter = V225OpenWriter("AK_GC_V318J_FROZEN_ROUTE_OOS_" + v225ResearchRunId + ".csv", v267RouteHeader);
                List<string> v267MarkerHeader = new List<string>()
                {"SchemaVersion","RunId","EntryTime","TradingDay","EntryBar","CandidateId","HypothesisId","HypothesisLabel","Family","EntryModel","Side","EntryPrice",
                 "Session","Regime","EdgeTF","EdgeLevel","EdgeState","HTF","EventBucket","Quality","ScoreBucket","VetoIds","PathRuleIds","WindowRole"};
                v267ChartMarkerAuditWriter = V225OpenWriter("AK_GC_V318J_CHART_MARKER_AUDIT_" + v225ResearchRunId + ".csv", v267MarkerHeader);
                List<string> v267SlowPathHeader = new List<string>()
                {"SchemaVersion","RunId","Time","TradingDay","BarIndex","CoreContextMs","IauTaeMs","EventMs","CandidateUpdateMs","ConfluenceMs","RouterMs",
                 "ResearchWriteMs","TotalMs","DominantModule","PendingCandidates","IauLevels","TimeAnchors","ActiveZones","Policy"};
                v267SlowPathAuditWriter = V225OpenWriter("AK_GC_V318J_SLOW_PATH_AUDIT_" + v225ResearchRunId + ".csv", v267SlowPathHeader);
                // Each V268 header method is invoked twice, once here for the stored count and
                // once when its writer opens.
                v268SegmentMapHeaderCount = V268SegmentHeader().Count;
                v268SegmentMapWriter = V225OpenWriter("AK_GC_V318J_500D_SEGMENT_MAP_" + v225ResearchRunId + ".csv", V268SegmentHeader());
                v268HypothesisAuditHeaderCount = V268AuditHeader().Count;
                v268HypothesisAuditWriter = V225OpenWriter("AK_GC_V318J_500D_HYPOTHESIS_AUDIT_" + v225ResearchRunId + ".csv", V268AuditHeader());
                v268DiscoveryShortlistHeaderCount = V268ShortlistHeader().Count;
                v268DiscoveryShortlistWriter = V225OpenWriter("AK_GC_V318J_500D_DISCOVERY_SHORTLIST_" + v225ResearchRunId + ".csv", V268ShortlistHeader());
                v268FinalCatalogHeaderCount = V268CatalogHeader().Count;
                v268FinalCatalogWriter = V225OpenWriter("AK_GC_V318J_500D_FINAL_SETUP_CATALOG_" + v225ResearchRunId + ".csv", V268CatalogHeader());
                v268VetoCatalogHeaderCount = V268VetoHeader().Count;
                v268VetoCatalogWriter = V225OpenWriter("AK_GC_V318J_500D_VETO_CATALOG_" + v225ResearchRunId + ".csv", V268VetoHeader());
                // The setup veto audit and the edge parity, event calibration, candle POC, move
                // truth, veto outcome, destination and actor sequence outputs return to the list,
                // store count, open writer sequence.
                List<string> v269AuditHeader = new List<string>()
                {"SchemaVersion","RunId","EventType","Time","TradingDay","BarIndex","Family","EntryModel","Side","Session","Regime",
                 "EdgeTF","EdgeLevel","Quality","Score","VetoIds","RouteCode","Decision","Policy"};
                v269SetupVetoAuditHeaderCount = v269AuditHeader.Count;
                v269SetupVetoAuditWriter = V225OpenWriter("AK_GC_V318J_SETUP_VETO_AUDIT_" + v225ResearchRunId + ".csv", v269AuditHeader);
                List<string> v271EdgeParityHeader = new List<string>()
                {"SchemaVersion","RunId","Time","BarIndex","RawTag","CanonicalTF","CanonicalLevel","CanonicalState","StateTF","StateLevel","StateState","Parity","Policy"};
                v271EdgeParityHeaderCount = v271EdgeParityHeader.Count;
                v271EdgeParityWriter = V225OpenWriter("AK_GC_V318J_EDGE_PARSER_PARITY_" + v225ResearchRunId + ".csv", v271EdgeParityHeader);
                List<string> v271CalibrationHeader = new List<string>()
                {"SchemaVersion","RunId","Time","TradingDay","BarIndex","EventType","Side","RawValue","Session","TimeSlot","SessionPercentile","TimeSlotPercentile",
                 "LocalMedianRatio","RangeAdjustedValue","SweetSpotBucket","Proxy","EdgeTF","EdgeLevel","EdgeState","Policy"};
                v271EventCalibrationHeaderCount = v271CalibrationHeader.Count;
                v271EventCalibrationWriter = V225OpenWriter("AK_GC_V318J_SESSION_EVENT_CALIBRATION_" + v225ResearchRunId + ".csv", v271CalibrationHeader);
                List<string> v271PocHeader = new List<string>()
                {"SchemaVersion","RunId","EventType","Time","TradingDay","BarIndex","LevelId","Timeframe","AnchorType","SourceStart","SourceEnd","SourceOpen","SourceHigh","SourceLow","SourceClose",
                 "PocPrice","PocVolume","DeltaPocPrice","DeltaPocValue","BigTradeConcentrationPrice","BigTradeConcentrationValue","PocPosition","SourceVolume","SourceDelta","ObservedBars","ExpectedBars","CoveragePct",
                 "Quality","State","Armed","ArmedBar","Touches","ImmediateInteractions","FirstTouchBar","InactiveBar","ApproachSide","Detail","Policy"};
                v271CandlePocHeaderCount = v271PocHeader.Count;
                v271CandlePocWriter = V225OpenWriter("AK_GC_V318J_CANDLE_POC_LIFECYCLE_" + v225ResearchRunId + ".csv", v271PocHeader);
                List<string> v271TruthHeader = new List<string>()
                {"SchemaVersion","RunId","MoveId","MoveKey","SourceTime","TradingDay","Side","SourceBar","OriginBar","LaunchBar","EndBar","OriginTime","LaunchTime","SourcePrice","OriginPrice","LaunchPrice","ExtremePrice",
                 "ExclusiveLabel","OriginalMoveType","ObjectiveClass","MFE","MAE","BarsTo20","BarsTo30","BarsTo60","BarsTo120","AdverseBefore20","AdverseBefore30","AdverseBefore60","AdverseBefore120",
                 "PathEfficiency","PathSmoothness","CleanDirectionalScore","DirtyPenalty","EntryModel","EntryBar","EntryPrice","EntryCausal","EntryReason","KnownLaunchImpulseTicks",
                 "EntryDelayBars","Session","Regime","OriginEdgeFamily","MacroRegime","MacroStrength","MacroSide","RelSide","Policy"};
                v271MoveTruthHeaderCount = v271TruthHeader.Count;
                v271MoveTruthWriter = V225OpenWriter("AK_GC_V318J_MOVE_TRUTH_" + v225ResearchRunId + ".csv", v271TruthHeader);
                List<string> v271VetoOutcomeHeader = new List<string>()
                {"SchemaVersion","RunId","VetoIds","EpisodeKey","EntryTime","TradingDay","Family","EntryModel","Side","Session","Regime","Outcome","RealisticR","StressR","HardBlock","AvoidedR","ImpactClass","Policy"};
                v271VetoOutcomeHeaderCount = v271VetoOutcomeHeader.Count;
                v271VetoOutcomeWriter = V225OpenWriter("AK_GC_V318J_VETO_OUTCOME_LEDGER_" + v225ResearchRunId + ".csv", v271VetoOutcomeHeader);
                List<string> v271DestinationHeader = new List<string>()
                {"SchemaVersion","RunId","EntryTime","TradingDay","CandidateId","EpisodeKey","Family","EntryModel","Side","EntryPrice","OriginEdgeTag","OriginEdgeTF","OriginEdgeLevel","OriginEdgeState","OriginEdgePrice",
                 "CorridorTargetRelation","CorridorDestinationTicks","DestinationMagnetStrength","HardOpposingEdgeStrength","TargetObstacleStrength","EntryExtensionTicks","EntryExtensionRisk","MoveConsumedTicks",
                 "NearestCandlePocId","NearestCandlePocTF","NearestCandlePocAnchor","NearestCandlePocPrice","NearestCandlePocTicks","DestinationRole","PointInTimeEligible","PocCreatedBar","PocArmedBar",
                 "PocFirstTouchBar","PocInactiveBar","Outcome","RealisticR","Policy"};
                v271DestinationHeaderCount = v271DestinationHeader.Count;
                v271DestinationWriter = V225OpenWriter("AK_GC_V318J_DESTINATION_JOURNEY_" + v225ResearchRunId + ".csv", v271DestinationHeader);
                List<string> v271ActorHeader = new List<string>()
                {"SchemaVersion","RunId","Time","TradingDay","BarIndex","ActorState","ActorSide","Confidence","BarDelta","DeltaSessionPercentile","PriceProgressTicks","SequenceId","EventSequence",
                 "SequenceSteps","SequenceSpanBars","DominantEvent","DominantEventSide","DominantEventScore","TrueEvents","ProxyEvents","NativeDepth","ConflictState","EdgeTF","EdgeLevel","EdgeState","Policy"};
                v271ActorSequenceHeaderCount = v271ActorHeader.Count;
                v271ActorSequenceWriter = V225OpenWriter("AK_GC_V318J_ACTOR_SEQUENCE_" + v225ResearchRunId + ".csv", v271ActorHeader);
                // The movement setup ledger, summary and portfolio outputs follow the same
                // sequence. Their counts go into the v286 and v292 count fields.
                List<string> v286M2SLedgerHeader = new List<string>()
                {"SchemaVersion","RunId","SourceTime","TradingDay","SourceBar","Side","Archetype","CauseTag","CauseScore","SequenceTag","SequenceScore",
                 "ContextReason","EpisodeKey","CollisionGroup","CollisionRank","IndependentEpisode","EdgeTF","EdgeLevel","EdgePrice","EdgeDistanceTicks",
                 "Session","Regime","HTF","Quality","ResponseState","ResponseBar","ResponsePrice","EntryModel","EntryTriggered","EntryTiming","EntryBar",
                 "EntryPrice","EntryBarAmbiguous","EntryBarStopTouched","EntryBarTargetTouched","AmbiguityStatus","OutcomeStartBar","StopKnownThroughBar",
                 "StopPrice","StopTicks","DestinationKnownThroughBar","PlanSnapshotState","DestinationType","DestinationPrice","TargetTicks","PlannedRR",
                 "Outcome","StressOutcome","OutcomeBar","BothHitSameBar","GrossR","StressR","MFE","MAE","MoveLabel","MoveMFE","MoveMAE","ATRTicks",
                 "Segment","RuleId","RuleFreezeState","RejectReason","Policy"};
                v286M2SLedgerHeaderCount = v286M2SLedgerHeader.Count;
                v286M2SLedgerWriter = V225OpenWriter("AK_GC_V318J_MOVEMENT_SETUP_LEDGER_" + v225ResearchRunId + ".csv", v286M2SLedgerHeader);
                List<string> v286M2SSummaryHeader = new List<string>()
                {"SchemaVersion","RunId","Segment","Archetype","EntryModel","FilterDimension","FilterValue","RuleId","FrozenRule","FreezeStatus",
                 "RawN","RawMeanStressR","RawIndependentDays","ExactEntryDedupBlocks","OverlapExecutionBlocks","N","TP","SL","TIME",
                 "AmbiguousEntryN","AmbiguousBothN","CollisionShadowN","IndependentExecutableEpisodes","WinRatePct","TotalR","MeanR",
                 "TotalStressR","MeanStressR","IndependentDays","RawActiveMonths","QualifiedMonths","PositiveQualifiedMonths",
                 "PositiveQualifiedMonthPct","WorstMonthR","TradesPerDay","AvgMFE","AvgMAE","BaseN","BaseMeanStressR","IncrementalStressR",
                 "ExecutableRemainderN","ExecutableRemainderDays","InferenceTradingDays","EffectiveTradingDayBlocks","MinimumAttainableP",
                 "PreHfdrSupportPassed","PreHfdrSupportStatus","BlockSignFlipPValue","ArchetypeGatePValue","ArchetypeGateQ_BH","ContextRawQ_BH",
                 "EntryModelAdjustedQ","HierarchicalWithinThreshold","HierarchicalFdrPassed","AbsoluteBootstrapPositivePct","AbsoluteBootstrapP05R",
                 "AbsoluteBootstrapP95R","IncrementalBootstrapPositivePct","IncrementalBootstrapP05R","IncrementalBootstrapP95R","PurgedTrainDays",
                 "PurgedTrainMeanR","PurgedTestDays","PurgedTestMeanR","PurgedEmbargoDays","MaxDrawdownR","MaxLosingStreak","InferenceStatus",
                 "Verdict","Policy"};
                v286M2SSummaryHeaderCount = v286M2SSummaryHeader.Count;
                v286M2SSummaryWriter = V225OpenWriter("AK_GC_V318J_MOVEMENT_SETUP_SUMMARY_" + v225ResearchRunId + ".csv", v286M2SSummaryHeader);
                List<string> v292M2SPortfolioHeader = new List<string>()
                {"SchemaVersion","RunId","Segment","Scope","RuleId","FrozenRuleCount","EligibleObservations","CollisionResolved","OverlapBlocks",
                 "SelectedTrades","TradingDays","TradesPerDay","TP","SL","TIME","WinRatePct","TotalStressR","MeanStressR","MaxDrawdownR",
                 "MaxLosingStreak","PositiveDaysPct","MaxPairwiseDailyCorrelation","Policy"};
                v292M2SPortfolioHeaderCount = v292M2SPortfolioHeader.Count;
                v292M2SPortfolioWriter = V225OpenWriter("AK_GC_V318J_MOVEMENT_SETUP_PORTFOLIO_SUMMARY_" + v225ResearchRunId + ".csv", v292M2SPortfolioHeader);
                // These six counts are not taken from the lists built above. The trap reason count
                // comes from V410MB_PRIO0ANY and the other five are integer literals, so changing
                // those header lists leaves the stored counts as they are.
                v265TrapReasonHeaderCount = V410MB_PRIO0ANY;
                v264ObjectiveSummaryHeaderCount = 56;
                v264ShadowOutcomeHeaderCount = 53;
                v266RoutePromotionHeaderCount = 38;
                v266PathCalibrationHeaderCount = 41;
                v266AntiContextHeaderCount = 40;
                // Reached only when every step above finished without an exception, so true here
                // means every writer open call in this method returned. On any failure, the flag
                // keeps the false value it was given near the start.
                v226WriterFlushSuccess = true;
                // Written after every writer is assigned and after the flush flag turns true. If
                // this call throws, the catch still runs and the flush flag stays true.
                V225WriteRunManifest();
                // Readiness reads INITIALIZING_ followed by the research mode name. If the name
                // lookup throws, the catch replaces it with INIT_ERROR_ and the exception type.
                v225LastReadinessStatus = "INITIALIZING_" + V227ResearchModeName();
            }
            catch (Exception ex)
            {
                // Catches every exception type. The status keeps only the type name, for example
                // INIT_ERROR_IOException, and not the message.
                v225LastReadinessStatus = "INIT_ERROR_" + ex.GetType().Name;
                // This method never resets the schema error counter, so repeated failed
                // initializations add up in it.
                v225SchemaErrorCount++;
                // Passed false, this close call is the only cleanup on failure. State resets
                // applied before the exception stay in effect, and the directory field keeps its
                // path.
                V227CloseResearchWriters(false);
            }
        }

        #endregion
    }
}
