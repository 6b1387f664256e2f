/*
 * Ends a research run once: it closes out open work, writes the last summaries, flushes and closes
 * the research writers, then records a plain-text run marker. First it censors or expires
 * everything still open at end of data: the active trade, pending candidates, queued portfolio
 * routes, candle POC accumulators and any trap candidate. It then runs the summary and lab writers
 * and flushes. Many error counters, coverage flags and pass-specific freeze checks are folded into
 * one completion verdict, which is narrowed again after the writers close and the deep archive is
 * promoted. The marker's file name carries the verdict, and its key=value lines record the
 * configuration, the counters and the final files.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui.NinjaScript;
using SharpDX;
using SharpDX.Direct2D1;

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		/// <summary>
		/// Runs every finalization step in a fixed order, because later steps read state that
		/// earlier ones settle. The reason text is only echoed into the marker. The method returns
		/// nothing and reports its outcome through the v226 fields and the marker file name.
		/// </summary>
		private void V227FinalizeResearchRun(string reason)
		{
			// A second call after finalization has started returns here, so the marker and the
			// summaries are produced at most once per run.
			if (v226ResearchFinalized) return;
			// With research mode switched off, finalization still goes ahead if either the core
			// bar writer or the candidate writer was opened earlier.
			if (!EnableResearchMode && v225CoreBarWriter == null && v225CandidateWriter == null) return; // no research session started

			// The flag is set before the try block, so a run whose finalization throws is still
			// treated as finalized and is not retried.
			v226ResearchFinalized = true;
			// An exception anywhere in this block skips the rest of its steps. Writers are still
			// closed further down because the close call sits outside the try.
			try
			{
				V227WriteCensoredActiveTrade(); // must run before writer disposal so right edge is explicit
				// Candidates still pending at the end of data are finalized under a censored
				// reason rather than being dropped. Their count must reach zero for the run to
				// pass the check after the writers close.
				V225FinalizePendingCandidates("CENSORED_END_OF_DATA");
				// Expired route audits are settled before the pending portfolio routes are
				// reconciled below.
				V281FinalizeExpiredRouteAudits();
				// Each route still queued for the portfolio at end of data is counted as expired
				// and given its own audit row, and then the queue is emptied.
				if (v250PortfolioPendingRoutes.Count > 0)
				{
					for (int i = 0; i < v250PortfolioPendingRoutes.Count; i++)
					{
						V216QPendingCandidate pending = v250PortfolioPendingRoutes[i];
						// A null slot gets no counter increment and no audit row.
						if (pending == null) continue;
						// The per-route expired tally is keyed by the route code, so these
						// end-of-data expiries appear in the marker's V250RouteExpiredCounts line.
						V250IncrementRouteCounter(v250RouteExpiredCounts, pending.RouteCode);
						// The state is resolved with the final flag set and is appended after the
						// END_OF_DATA_PENDING prefix in the audit reason text.
						string expiredState = V281ResolveExpiredRouteState(pending, true);
						V250WriteRouteAudit("FINALIZE_EXPIRED_RECONCILED", pending, null, "END_OF_DATA_PENDING|" + expiredState, false, "NONE");
					}
					// The run-wide expired total grows by the length of the queue as it stood
					// before clearing.
					v250PortfolioRoutesExpired += v250PortfolioPendingRoutes.Count;
					// Emptying the queue here is required. The completion check after the writers
					// close demands an empty pending-route list, and any route left over would
					// fail the run.
					v250PortfolioPendingRoutes.Clear();
					// The queued-key set is cleared together with the queue, so the two stay
					// consistent once the list is empty.
					v250PortfolioQueuedRouteKeys.Clear();
				}
				// The last research bar is pushed through the threshold observations with the
				// final flag set before the summary is written, so the summary includes that bar.
				V239UpdateThresholdObservations(v225LastResearchBar, true);
				V239WriteThresholdSummary();
				V255WriteDiscoverySummary();
				V258FinalizeMoveFirst();
				V228FinalizeCausalShadowResearch();
				// Fetches the snapshot of the last research bar. When it is null, the POC
				// accumulators are neither finalized nor cleared.
				BarOfSnapshot finalSnapshot = V301GetSnapshot(v225LastResearchBar);
				if (finalSnapshot != null)
				{
					// The accumulators are copied into a list before iteration, and null entries
					// are skipped. Finalization therefore walks a fixed copy rather than the live
					// dictionary.
					foreach (V271CandlePocAccumulator poc in v271CandlePocAccumulators.Values
						.Where(x => x != null)
						.ToList())
						V271FinalizeCandlePoc(poc, finalSnapshot);
					// Clearing follows the loop, so every accumulator present at finalize time has
					// been passed to V271FinalizeCandlePoc exactly once.
					v271CandlePocAccumulators.Clear();
				}
				// A non-zero side means a trap candidate is still open. It is written as censored,
				// but only when the final bar lies inside the research window, and it is cleared
				// either way.
				if (v262TrapCandidateSide != 0)
				{
					BarOfSnapshot finalBar = V301GetSnapshot(v225LastResearchBar);
					if (finalBar != null && V250InsideResearchWindow(finalBar.Time))
						V265WriteTrapReason(finalBar, "CENSORED", "END_OF_DATA", v262TrapCandidateSide, v263TrapCandidateStartBar, v263TrapCandidateStartPrice, Math.Max(0, v225LastResearchBar - v263TrapCandidateStartBar), v262TrapCandidateSide * (finalBar.Close - v263TrapCandidateStartPrice) / TickSize, false, false, v265TrapCandidatePeakRatio, v265TrapCandidatePeakDistance, v262TrapCandidateVolume);
					// Clearing is unconditional, so a candidate whose bar falls outside the
					// window, or whose snapshot is missing, is discarded without a row.
					V265ClearTrapCandidate();
				}
				// Shadow outcomes are updated with no bar and the final flag, after the trap
				// candidate has been settled.
				V264UpdateShadowOutcomes(null, true);
				// The lab, frozen and master writers run after all open items above have been
				// censored, so their outputs reflect the closed-out state.
				V266WriteRoutePromotionLab();
				V267WriteFrozenRouteOos();
				V266WritePathCalibrationLab();
				V266WriteAntiContextLab();
				V267WriteFrozenSummaries();
				V286M2SWriteSummary();
				V268Write500DayMaster();
				// The coverage invariant is settled before critical audit coverage is finalized
				// and before the dataset manifest is written. The invariant status and the
				// coverage flag set here feed the completion verdict.
				V281EnsureFinalCoverageInvariant();
				V281FinalizeCriticalFullAuditCoverage();
				V304WriteDatasetManifestFinal();
				// Force and OFI candidates are finalized against the last research bar with the
				// final flag set. This happens before the flush so that any rows they produce are
				// included in it.
				V354FinalizeForceCandidates(v225LastResearchBar, true);
				V355DFinalizeOfiCandidates(v225LastResearchBar, true);
				V348WriteExcessRBackfill();

				// The first flush result is kept. The later flush can only keep this value or turn
				// it false.
				v226WriterFlushSuccess = V227FlushAllWriters();
				// The number of partial-to-final mappings is captured before the writers close.
				// The check after closing compares it with the count at that point, so a mapping
				// added during closing fails the run.
				v226FinalizedFileCount = v226PartialToFinalPaths.Count;

				// When the movement composer is off, this audit passes outright. When it is on, it
				// needs zero causal stop violations, zero future-label observation blocks and zero
				// external catalog rejects. It also needs frozen rules with intact freeze
				// integrity whenever the discovery or validation pass is active, zero segment
				// trading-day fallbacks in the full diagnostic pass, and frozen rules whenever any
				// non-discovery source bars were seen. For example, an active discovery pass with
				// frozen rules but a failed integrity check yields false.
				bool m2sAuditComplete = !V286EnableMovementComposer
					|| (v292M2SCausalStopViolations == 0
						&& v292M2SFutureLabelObservationBlocks == 0
						&& v292M2SExternalCatalogRuleRejects == 0
						&& (!V286DiscoveryPassActive() || (v292M2SRulesFrozen && v292M2SFreezeIntegrityOk))
						&& (!V286ValidationPassActive() || (v292M2SRulesFrozen && v292M2SFreezeIntegrityOk))
						&& (!V286FullDiagnosticPassActive() || v292M2SSegmentTradingDayFallbacks == 0)
						&& (v292M2SNonDiscoverySourceBars == 0 || v292M2SRulesFrozen));
				// A full research pass has three groups of conditions. The requested end trading
				// day must be unset (MinValue) or reached. The first flush must have succeeded.
				// Every schema, duplicate, ordering, render, module, registry and frozen-context
				// counter must be zero, and the warmup, seed-reset, coverage and M2S checks must
				// hold. The coverage status is an exact string match against FINAL_UNRESOLVED.
				bool researchComplete =
					(v281RequestedResearchEndTradingDay == DateTime.MinValue || v281LastResearchTradingDay >= v281RequestedResearchEndTradingDay)
					&& v226WriterFlushSuccess
					&& v225SchemaErrorCount == 0
					&& v225DuplicateBarCount == 0 && v225OutOfOrderBarCount == 0
					&& v223RenderErrorTotal == 0 && v237ModuleErrorCount == 0
					&& v251RouteRegistryMismatchCount == 0 && v251FrozenContextFallbacks == 0
					&& v254WarmupCoverageOk && v254WarmupStateResetDone
					&& v281CanonicalLocationSeedResetDone
					&& v281CoverageInvariantStatus != "FINAL_UNRESOLVED"
					&& v281ResearchEndTradingDayComplete
					&& v281CriticalFullAuditCoverageOk
					&& v269RequestedCoverageComplete
					&& m2sAuditComplete
					&& (V227DeepArchiveEnabled() ? v75LogWriter != null : true);
				// Either the full research verdict or the usable-complete check is enough. The
				// non-short-circuit operator means V313ResearchUsableComplete is evaluated even
				// when research is already complete.
				v226RunComplete = researchComplete | V313ResearchUsableComplete();
				// A run that failed both checks above can still count as complete when the short
				// diagnostic integrity check passes. With the non-short-circuit operator, that
				// check runs on every path.
				if (!v226RunComplete & V301ShortDiagnosticIntegrityComplete())
					v226RunComplete = true;
				// Readiness is written before the final flush so that its FINAL_PRE_CLOSE row is
				// included in the flushed output.
				V225WriteReadiness(null, "FINAL_PRE_CLOSE");
				// The second flush is combined with the first, so a failure in either flush leaves
				// the flush result false.
				v226WriterFlushSuccess = V227FlushAllWriters() && v226WriterFlushSuccess;
			}
			catch
			{
				// Any exception during finalization fails both the flush result and the run,
				// whatever was computed before it.
				v226WriterFlushSuccess = false;
				v226RunComplete = false;
			}

			// Writers are closed whether or not the block above threw. The completion checks that
			// follow read the state after closing.
			V227CloseResearchWriters(true);
			// V245: clean close is not enough. Demand every opened canonical partial
			// has an atomic final, no pending event inventory, no unfinished
			// deterministic portfolio route, and no pending compact trap episode.
			v226RunComplete = v226RunComplete
				&& v226FinalizedFileCount == v226PartialToFinalPaths.Count
				&& v225PendingCandidates.Count == 0
				&& v250PortfolioPendingRoutes.Count == 0
				&& v258PendingEpisodes.Count == 0;
			// A failed deep archive promotion fails the run even when every earlier check passed.
			if (!V227PromoteDeepArchive()) v226RunComplete = false;
			CloseAKVNextResearchLog();
			// The marker file name itself records the verdict: one prefix for complete and another
			// for failed, followed by the run id and .txt. The verdict is fixed here, before the
			// marker contents are written.
			v226RunCompleteMarker = (v226RunComplete ? "AK_GC_V318J_RUN_COMPLETE_" : "AK_GC_V318J_RUN_FAILED_") + v225ResearchRunId + ".txt";
			// The promoted final readiness is appended after the verdict and marker name are
			// settled and after the writers have closed.
			V227AppendPromotedFinalReadiness();

			// Run totals are summed across the per-setup dictionaries. Wins and losses are summed
			// from their own dictionaries rather than derived from the trade count.
			int v250ResearchExecutableTrades = v216QTradesBySetup.Values.Sum();
			int v250ResearchExecutableWins = v301WinsBySetup.Values.Sum();
			int v250ResearchExecutableLosses = v301LossesBySetup.Values.Sum();
			double v250ResearchExecutableNetR = v216QNetRBySetup.Values.Sum();
			// Win rate is a percentage with a zero guard: 45 wins out of 60 trades gives 75.0, and
			// no trades gives 0.0.
			double v250ResearchWinRatePct = v250ResearchExecutableTrades <= 0
				? 0.0 : 100.0 * v250ResearchExecutableWins / v250ResearchExecutableTrades;
			// Trades per day divides the executable trade total by the number of distinct research
			// trading days. For example, 60 trades over 6 days gives 10.0, and no days gives 0.0.
			double v250ResearchTradesPerDay = v250ResearchTradingDays.Count <= 0
				? 0.0 : (double)v250ResearchExecutableTrades / v250ResearchTradingDays.Count;
			// A failure while writing the marker clears the in-memory run flag.
			try
			{
				string markerPath = Path.Combine(v225ResearchDirectory, v226RunCompleteMarker);
				// The marker is opened with append set to false, so an existing file of the same
				// name is overwritten. Each line is a single key=value pair.
				using (StreamWriter marker = new StreamWriter(markerPath, false))
				{
					// The next four lines are constant identity strings. They are written the same
					// way on every run and are not computed.
					marker.WriteLine("SchemaVersion=V56H_CUSTOMER_MARKET_CONTEXT_PANEL");
					marker.WriteLine("SourceFileName=RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.cs");
					marker.WriteLine("BuildId=RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED_V56N_20260728");
					marker.WriteLine("SourceFingerprint=V362-20260714-V357C-BASE-PERFORMANCE-GATE");
					marker.WriteLine("RunId=" + v225ResearchRunId);
					// The finalize time is local wall-clock time, formatted with the invariant
					// culture so the text does not depend on machine settings.
					marker.WriteLine("FinalizedLocal=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
					// A null finalize reason is written as UNKNOWN.
					marker.WriteLine("FinalizeReason=" + (reason ?? "UNKNOWN"));
					marker.WriteLine("ResearchMode=" + V227ResearchModeName());
					marker.WriteLine("V301ShortWindowDiagnosticMode=" + V225B(V301ShortDiagnosticMode()));
					marker.WriteLine("V306ShortWindowDiagnosticComplete=" + V225B(V301ShortDiagnosticIntegrityComplete()));
					// Production promotion is allowed only outside short diagnostic mode and only
					// when both requested coverage and warmup coverage are satisfied. This is
					// independent of RunComplete.
					marker.WriteLine("V306ProductionPromotionAllowed=" + V225B(!V301ShortDiagnosticMode() && v269RequestedCoverageComplete && v254WarmupCoverageOk));
					// RunComplete here is the value after all the gating above, including the
					// post-close checks and archive promotion.
					marker.WriteLine("RunComplete=" + V225B(v226RunComplete));
					marker.WriteLine("V286ResearchPass=" + V286ResearchPassName());
					marker.WriteLine("V355DDepthAudit=" + V355DDepthAuditSummary());
					marker.WriteLine("V286CheckpointPath=" + v285CheckpointPath);
					marker.WriteLine("V286DiscoveryKeys=" + v255DiscoveryStats.Count.ToString());
					marker.WriteLine("V286DiscoveryKeysPruned=" + v285DiscoveryKeysPruned.ToString());
					marker.WriteLine("V286ValidationCandidatesObserved=" + v285ValidationCandidatesObserved.ToString());
					marker.WriteLine("V286CompactCandidatesSuppressed=" + v285CompactCandidatesSuppressed.ToString());
					marker.WriteLine("V286SuppressedWriterCount=" + v285SuppressedWriterCount.ToString());
					// The M2S block that follows records the freeze state and the composer
					// settings. The counters tested in the M2S audit appear here too, so a failed
					// audit can be traced to the counter that caused it.
					marker.WriteLine("V292M2SRulesFrozen=" + V225B(v292M2SRulesFrozen));
					marker.WriteLine("V292M2SFreezeStatus=" + v292M2SFreezeStatus);
					marker.WriteLine("V292M2SFrozenRuleCount=" + V225I(v292M2SFrozenRules.Count));
					marker.WriteLine("V292M2SFrozenRuleHash=" + v292M2SFrozenRuleHash);
					// Values that can hold arbitrary text, such as catalog input, error text and
					// joined lists, are passed through CsvSafe before being written.
					marker.WriteLine("V292ComposerFrozenRuleCatalogInput=" + CsvSafe(V292ComposerFrozenRuleCatalog));
					marker.WriteLine("V292ComposerEmpiricalRepetitions=" + V225I(V292ComposerEmpiricalRepetitions));
					marker.WriteLine("V292ComposerBlockLengthDays=" + V225I(V292ComposerBlockLengthDays));
					marker.WriteLine("V292ComposerRequirePositiveAbsoluteBootstrap=" + V225B(V292ComposerRequirePositiveAbsoluteBootstrap));
					marker.WriteLine("V292ComposerMinHfdrBaseDays=" + V225I(V292ComposerMinHfdrBaseDays));
					marker.WriteLine("V292ComposerMinHfdrConditionalDays=" + V225I(V292ComposerMinHfdrConditionalDays));
					marker.WriteLine("V292ComposerMinEffectiveBlocks=" + V225I(V292ComposerMinEffectiveBlocks));
					marker.WriteLine("V292ComposerEpisodeCooldownBars=" + V225I(V292ComposerEpisodeCooldownBars));
					marker.WriteLine("V292ComposerMinBaseExecutableTrades=" + V225I(V292ComposerMinBaseExecutableTrades));
					marker.WriteLine("V292ComposerMinConditionalExecutableTrades=" + V225I(V292ComposerMinConditionalExecutableTrades));
					marker.WriteLine("V292ComposerEnablePortfolioQa=" + V225B(V292ComposerEnablePortfolioQa));
					marker.WriteLine("V292FocusedSetupDimensions=" + V225B(V292EnableFocusedSetupDimensions));
					marker.WriteLine("V292SideDimension=" + V225B(V292EnableSideDimension));
					marker.WriteLine("V292TimeSubPhaseDimension=" + V225B(V292EnableTimeSubPhaseDimension));
					marker.WriteLine("V292EventConfirmationDimension=" + V225B(V292EnableEventConfirmationDimension));
					marker.WriteLine("V292SetupVariantDimension=" + V225B(V292EnableSetupVariantDimension));
					marker.WriteLine("V292NYLateEarlyWindow=" + V225I(V292NYLateEarlyStartHour) + "-" + V225I(V292NYLateEarlyEndHourExclusive));
					// Frozen rules are sorted before joining with semicolons, so the same rule set
					// always produces the same text. An empty set is written as NONE.
					marker.WriteLine("V292M2SFrozenRules=" + CsvSafe(v292M2SFrozenRules.Count == 0 ? "NONE" : string.Join(";", v292M2SFrozenRules.OrderBy(x => x))));
					marker.WriteLine("V292M2SSourceBars=" + V225I(v286M2SSourceBars));
					marker.WriteLine("V292M2SArchetypeRows=" + V225I(v292M2SArchetypeRows));
					marker.WriteLine("V292M2SEpisodeDedupBlocks=" + V225I(v292M2SEpisodeDedupBlocks));
					marker.WriteLine("V292M2SArchetypeCollisions=" + V225I(v292M2SArchetypeCollisions));
					marker.WriteLine("V292M2SAmbiguousEntryBars=" + V225I(v292M2SAmbiguousEntryBars));
					marker.WriteLine("V292M2SAmbiguousBothHits=" + V225I(v292M2SAmbiguousBothHits));
					marker.WriteLine("V292M2SEntryBarStopRisk=" + V225I(v292M2SEntryBarStopRisk));
					marker.WriteLine("V292M2SMissingFrozenSnapshots=" + V225I(v292M2SMissingFrozenSnapshots));
					marker.WriteLine("V292M2SMissingFrozenFeatures=" + V225I(v292M2SMissingFrozenFeatures));
					marker.WriteLine("V292M2SPlanSnapshotFallbacks=" + V225I(v292M2SPlanSnapshotFallbacks));
					marker.WriteLine("V292M2SCausalStopViolations=" + V225I(v292M2SCausalStopViolations));
					marker.WriteLine("V292M2SCollisionShadowInferenceBlocks=" + V225I(v292M2SCollisionShadowInferenceBlocks));
					marker.WriteLine("V292M2SFutureLabelObservationBlocks=" + V225I(v292M2SFutureLabelObservationBlocks));
					marker.WriteLine("V292M2SExternalCatalogRuleRejects=" + V225I(v292M2SExternalCatalogRuleRejects));
					marker.WriteLine("V292M2SDiscoveryHypothesesTested=" + V225I(v292M2SDiscoveryHypothesesTested));
					marker.WriteLine("V292M2SDiscoveryHypothesesFdrPassed=" + V225I(v292M2SDiscoveryHypothesesFdrPassed));
					marker.WriteLine("V292M2SQualifiedDiscoveryMonths=" + V225I(v292M2SQualifiedDiscoveryMonths));
					marker.WriteLine("V292M2SInferencePrepared=" + V225B(v292M2SInferencePrepared));
					marker.WriteLine("V292M2SFreezeIntegrityOk=" + V225B(v292M2SFreezeIntegrityOk));
					marker.WriteLine("V292M2SEmpiricalPValueTests=" + V225I(v292M2SEmpiricalPValueTests));
					marker.WriteLine("V292M2SHierarchicalFamilyCount=" + V225I(v292M2SHierarchicalFamilyCount));
					marker.WriteLine("V292M2SHierarchicalFamiliesSelected=" + V225I(v292M2SHierarchicalFamiliesSelected));
					marker.WriteLine("V292M2SSegmentTradingDayFallbacks=" + V225I(v292M2SSegmentTradingDayFallbacks));
					marker.WriteLine("V292M2SSegmentTradingDayCount=" + V225I(v292M2SSegmentTradingDayCount));
					marker.WriteLine("V292M2SPortfolioRows=" + V225I(v292M2SPortfolioRows));
					marker.WriteLine("V292M2SPreHfdrSupportBlocks=" + V225I(v292M2SPreHfdrSupportBlocks));
					marker.WriteLine("V292M2SExactSignFlipTests=" + V225I(v292M2SExactSignFlipTests));
					marker.WriteLine("V292M2SMonteCarloSignFlipTests=" + V225I(v292M2SMonteCarloSignFlipTests));
					marker.WriteLine("V292M2SExecutableExactDedupBlocks=" + V225I(v292M2SExecutableExactDedupBlocks));
					marker.WriteLine("V292M2SExecutableOverlapBlocks=" + V225I(v292M2SExecutableOverlapBlocks));
					marker.WriteLine("V292M2SExecutableTrades=" + V225I(v292M2SExecutableTrades));
					marker.WriteLine("V292M2SRawInferenceObservations=" + V225I(v292M2SRawInferenceObservations));
					marker.WriteLine("V292M2SPortfolioQaRows=" + V225I(v292M2SPortfolioQaRows));
					marker.WriteLine("V292M2SPortfolioQaRuleCount=" + V225I(v292M2SPortfolioQaRuleCount));
					marker.WriteLine("WriterFlushSuccess=" + V225B(v226WriterFlushSuccess));
					marker.WriteLine("SchemaErrors=" + V225I(v225SchemaErrorCount));
					marker.WriteLine("DuplicateBars=" + V225I(v225DuplicateBarCount));
					marker.WriteLine("OutOfOrderBars=" + V225I(v225OutOfOrderBarCount));
					marker.WriteLine("ModuleErrors=" + V225I(v237ModuleErrorCount));
					marker.WriteLine("LastModuleError=" + CsvSafe(v237LastModuleError));
					marker.WriteLine("V251FrozenContextRestores=" + V225I(v251FrozenContextRestores));
					marker.WriteLine("V251FrozenContextFallbacks=" + V225I(v251FrozenContextFallbacks));
					// The parity guard reads true only when at least one frozen context was
					// restored and none fell back.
					marker.WriteLine("V251HistoricalRealtimeParityGuard=" + V225B(v251FrozenContextRestores > 0 && v251FrozenContextFallbacks == 0));
					marker.WriteLine("V254WarmupCoverageOk=" + V225B(v254WarmupCoverageOk));
					marker.WriteLine("V254WarmupStateResetDone=" + V225B(v254WarmupStateResetDone));
					marker.WriteLine("V254ResolvedWarmupStart=" + V225T(v254ResolvedWarmupStart));
					marker.WriteLine("V254StateResetBar=" + V225I(v254StateResetBar));
					marker.WriteLine("V254StateResetTime=" + V225T(v254StateResetTime));
					marker.WriteLine("V254BaseOptionCount=" + V225I(v254BaseOptionCount));
					marker.WriteLine("V254AdditiveOptionCount=" + V225I(v254AdditiveOptionCount));
					marker.WriteLine("V254BaseCandidateCount=" + V225I(v254BaseCandidateCount));
					marker.WriteLine("V254AdditiveCandidateCount=" + V225I(v254AdditiveCandidateCount));
					// The four semantic hashes go through V254HashText instead of being written
					// raw.
					marker.WriteLine("V254BaseOptionSemanticHash=" + V254HashText(v254BaseOptionSemanticHash));
					marker.WriteLine("V254AdditiveOptionSemanticHash=" + V254HashText(v254AdditiveOptionSemanticHash));
					marker.WriteLine("V254BaseCandidateSemanticHash=" + V254HashText(v254BaseCandidateSemanticHash));
					marker.WriteLine("V254AdditiveCandidateSemanticHash=" + V254HashText(v254AdditiveCandidateSemanticHash));
					marker.WriteLine("V251RouteRegistryMismatchCount=" + V225I(v251RouteRegistryMismatchCount));
					marker.WriteLine("V251RouteRegistryHash=" + V251RouteRegistryHash());
					marker.WriteLine("V251ExecutableRouteRegistry=" + CsvSafe(V251FormatRouteRegistry(false)));
					marker.WriteLine("V251ShadowRouteRegistry=" + CsvSafe(V251FormatRouteRegistry(true)));
					// Encountered executable and shadow routes are sorted and joined with
					// semicolons, or written as NONE when the set is empty, so the output does not
					// depend on insertion order.
					marker.WriteLine("V251EncounteredExecutableRoutes=" + CsvSafe(v251EncounteredExecutableRoutes.Count == 0 ? "NONE" : string.Join(";", v251EncounteredExecutableRoutes.OrderBy(x => x))));
					marker.WriteLine("V251EncounteredShadowRoutes=" + CsvSafe(v251EncounteredShadowRoutes.Count == 0 ? "NONE" : string.Join(";", v251EncounteredShadowRoutes.OrderBy(x => x))));
					marker.WriteLine("V251LoadedSnapshotBars=" + V225I(v251LoadedSnapshotBars));
					marker.WriteLine("V251WarmupSnapshotBars=" + V225I(v251WarmupSnapshotBars));
					marker.WriteLine("V251ResearchWindowSnapshotBars=" + V225I(v251ResearchWindowSnapshotBars));
					marker.WriteLine("V251FirstProcessedSnapshotTime=" + V225T(v251FirstProcessedSnapshotTime));
					marker.WriteLine("V251LastProcessedSnapshotTime=" + V225T(v251LastProcessedSnapshotTime));
					marker.WriteLine("V251ParityAuditRows=" + V225I(v251ParityAuditRows));
					marker.WriteLine("V265TrapReasonRows=" + V225I(v265TrapReasonRows));
					// Trap reason counts are sorted by key and written as key=value pairs joined
					// by semicolons. Later count lines in this file use a colon between key and
					// value instead.
					marker.WriteLine("V265TrapReasonCounts=" + CsvSafe(v265TrapReasonCounts.Count == 0 ? "NONE" : string.Join(";", v265TrapReasonCounts.OrderBy(x => x.Key).Select(x => x.Key + "=" + x.Value.ToString()))));
					marker.WriteLine("V251PerformanceAuditRows=" + V225I(v251PerformanceAuditRows));
					marker.WriteLine("V251LoadedConfluenceBars=" + V225I(v250ConfluenceBars));
					marker.WriteLine("V251LoadedConfluenceEligibleBars=" + V225I(v250ConfluenceEligibleBars));
					marker.WriteLine("V251ResearchWindowConfluenceBars=" + V225I(v251ResearchConfluenceBars));
					marker.WriteLine("V251ResearchWindowConfluenceEligibleBars=" + V225I(v251ResearchConfluenceEligibleBars));
					marker.WriteLine("V251ConfluenceMarkers=" + V225I(v250ConfluenceMarkers));
					marker.WriteLine("V250EntryParityPass=" + V225I(v250EntryParityPass));
					marker.WriteLine("V250EntryParityBlock=" + V225I(v250EntryParityBlock));
					marker.WriteLine("V250CanonicalEpisodesExecuted=" + V225I(v250ExecutedEpisodeKeys.Count));
					marker.WriteLine("V250HalfbackResearchOnlyBlocks=" + V225I(v250HalfbackResearchOnlyBlocks));
					// This reads the pending-route list after the reconciliation above, which
					// empties it whenever it held any routes.
					marker.WriteLine("V250PortfolioPendingAtFinalize=" + V225I(v250PortfolioPendingRoutes.Count));
					marker.WriteLine("V250PortfolioRoutesQueued=" + V225I(v250PortfolioRoutesQueued));
					marker.WriteLine("V250PortfolioRoutesExpired=" + V225I(v250PortfolioRoutesExpired));
					marker.WriteLine("V250PortfolioRoutesStale=" + V225I(v250PortfolioRoutesStale));
					marker.WriteLine("V250PortfolioOverlapBlocks=" + V225I(v250PortfolioOverlapBlocks));
					marker.WriteLine("V250PortfolioFillCollisions=" + V225I(v250PortfolioFillCollisions));
					marker.WriteLine("V251PortfolioQualityRoutesQueued=" + V225I(v250PortfolioQualitySelections));
					marker.WriteLine("V251PortfolioFrequencyRoutesQueued=" + V225I(v250PortfolioFrequencySelections));
					marker.WriteLine("V250PortfolioDirectionBlocks=" + V225I(v250PortfolioDirectionBlocks));
					marker.WriteLine("V250PortfolioNoLinkWaits=" + V225I(v250PortfolioNoLinkWaits));
					marker.WriteLine("V250PortfolioQualifiedRoutes=" + V225I(v250PortfolioQualifiedRoutes));
					marker.WriteLine("V250PortfolioBarsWithMultipleRoutes=" + V225I(v250PortfolioBarsWithMultipleRoutes));
					marker.WriteLine("V250PortfolioSuppressedBeforeQueue=" + V225I(v250PortfolioSuppressedBeforeQueue));
					marker.WriteLine("V250PortfolioModelTriggers=" + V225I(v250PortfolioModelTriggers));
					marker.WriteLine("V250PortfolioShadowTriggers=" + V225I(v250PortfolioShadowTriggers));
					marker.WriteLine("V250PortfolioPositionBlocks=" + V225I(v250PortfolioPositionBlocks));
					marker.WriteLine("V250RouteAuditRows=" + V225I(v250RouteAuditRows));
					// Each per-route counter dictionary is formatted by V250FormatRouteCounter.
					// Net R, being a double, goes through the separate double formatter.
					marker.WriteLine("V250RouteEligibleCounts=" + CsvSafe(V250FormatRouteCounter(v250RouteEligibleCounts)));
					marker.WriteLine("V250RouteQueuedCounts=" + CsvSafe(V250FormatRouteCounter(v250RouteQueuedCounts)));
					marker.WriteLine("V250RouteTriggeredCounts=" + CsvSafe(V250FormatRouteCounter(v250RouteTriggeredCounts)));
					marker.WriteLine("V250RouteFilledCounts=" + CsvSafe(V250FormatRouteCounter(v250RouteFilledCounts)));
					marker.WriteLine("V250RouteExpiredCounts=" + CsvSafe(V250FormatRouteCounter(v250RouteExpiredCounts)));
					marker.WriteLine("V250RouteCollisionCounts=" + CsvSafe(V250FormatRouteCounter(v250RouteCollisionCounts)));
					marker.WriteLine("V250RoutePositionBlockCounts=" + CsvSafe(V250FormatRouteCounter(v250RoutePositionBlockCounts)));
					marker.WriteLine("V250RouteCompletedCounts=" + CsvSafe(V250FormatRouteCounter(v250RouteCompletedCounts)));
					marker.WriteLine("V250RouteWinningCounts=" + CsvSafe(V250FormatRouteCounter(v250RouteWinningCounts)));
					marker.WriteLine("V250RouteNetR=" + CsvSafe(V250FormatRouteDoubleCounter(v250RouteNetR)));
					marker.WriteLine("V250QualityCompletedTrades=" + V225I(v250QualityCompletedTrades));
					marker.WriteLine("V250QualityWinningTrades=" + V225I(v250QualityWinningTrades));
					// The quality and frequency win rates use the same zero-trade guard as the run
					// win rate.
					marker.WriteLine("V250QualityWinRatePct=" + V225F(v250QualityCompletedTrades <= 0 ? 0.0 : 100.0 * v250QualityWinningTrades / v250QualityCompletedTrades));
					marker.WriteLine("V250QualityNetR=" + V225F(v250QualityNetR));
					marker.WriteLine("V250FrequencyCompletedTrades=" + V225I(v250FrequencyCompletedTrades));
					marker.WriteLine("V250FrequencyWinningTrades=" + V225I(v250FrequencyWinningTrades));
					marker.WriteLine("V250FrequencyWinRatePct=" + V225F(v250FrequencyCompletedTrades <= 0 ? 0.0 : 100.0 * v250FrequencyWinningTrades / v250FrequencyCompletedTrades));
					marker.WriteLine("V250FrequencyNetR=" + V225F(v250FrequencyNetR));
					// With no trading days, first and last fall back to MinValue and are written
					// as NONE.
					DateTime v250FirstTradingDay = v250ResearchTradingDays.Count == 0 ? DateTime.MinValue : v250ResearchTradingDays.Min();
					DateTime v250LastTradingDay = v250ResearchTradingDays.Count == 0 ? DateTime.MinValue : v250ResearchTradingDays.Max();
					// The span counts calendar days inclusively: a last trading day four days
					// after the first gives 4 + 1 = 5. An empty set gives 0.
					int v250CalendarSpanDays = v250ResearchTradingDays.Count == 0 ? 0 : (int)(v250LastTradingDay - v250FirstTradingDay).TotalDays + 1;
					marker.WriteLine("V250RouteMatrixVersion=V281_COVERAGE_COMPACT_AUDIT_MASTER_R10");
					marker.WriteLine("V250FirstTradingDay=" + (v250FirstTradingDay == DateTime.MinValue ? "NONE" : v250FirstTradingDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
					marker.WriteLine("V250LastTradingDay=" + (v250LastTradingDay == DateTime.MinValue ? "NONE" : v250LastTradingDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
					marker.WriteLine("V250CalendarSpanDays=" + V225I(v250CalendarSpanDays));
					marker.WriteLine("V250ResearchWindowCalendarDays=" + V225I(ResearchWindowCalendarDays));
					// MinValue for the start and MaxValue for the end mean no bound was resolved,
					// and each is written as ALL_LOADED.
					marker.WriteLine("V250ResolvedResearchWindowStart=" + (v250ResearchWindowStart == DateTime.MinValue ? "ALL_LOADED" : v250ResearchWindowStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
					marker.WriteLine("V250ResolvedResearchWindowEnd=" + (v250ResearchWindowEnd == DateTime.MaxValue ? "ALL_LOADED" : v250ResearchWindowEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
					// A null end anchor input is written as AUTO, and null policy or parse-status
					// strings are written as NA.
					marker.WriteLine("V281ResearchWindowEndAnchorInput=" + (ResearchWindowEndAnchor ?? "AUTO"));
					marker.WriteLine("V281ResearchWindowAnchorPolicy=" + (v275ResearchWindowAnchorPolicy ?? "NA"));
					marker.WriteLine("V281ResearchWindowEndParseStatus=" + (v275ResearchWindowEndParseStatus ?? "NA"));
					marker.WriteLine("V281RequestedResearchEndDate=" + (v275RequestedResearchEndDate == DateTime.MinValue ? "NONE" : v275RequestedResearchEndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
					marker.WriteLine("V281ResolvedResearchEndDate=" + (v275ResolvedResearchEndDate == DateTime.MinValue ? "NONE" : v275ResolvedResearchEndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
					marker.WriteLine("V281FixedResearchEndApplied=" + V225B(v275FixedResearchEndApplied));
					// The expired-audit counters below break down how expired routes were
					// resolved.
					marker.WriteLine("V281ExpiredAuditPendingAtFinalize=" + V225I(v275ExpiredRouteAuditPending.Count));
					marker.WriteLine("V281ExpiredCandidateMissingAtExpiry=" + V225I(v275ExpiredCandidateMissingAtExpiry));
					marker.WriteLine("V281ExpiredCandidateFoundNoTriggerAtExpiry=" + V225I(v275ExpiredCandidateFoundNoTriggerAtExpiry));
					marker.WriteLine("V281ExpiredModelTriggeredAfterWindow=" + V225I(v275ExpiredModelTriggeredAfterWindow));
					marker.WriteLine("V281ExpiredModelMissedInsideWindow=" + V225I(v275ExpiredModelMissedInsideWindow));
					marker.WriteLine("V281ExpiredCandidateNeverTriggeredFinal=" + V225I(v275ExpiredCandidateNeverTriggeredFinal));
					marker.WriteLine("V281ExpiredCandidateMissingFinal=" + V225I(v275ExpiredCandidateMissingFinal));
					marker.WriteLine("V281ExpiredCandidateCensoredFinal=" + V225I(v275ExpiredCandidateCensoredFinal));
					marker.WriteLine("V250ResearchBarsSkippedByWindow=" + V225I(v250ResearchBarsSkippedByWindow));
					// The run figures below repeat the totals, win rate and trades per day
					// computed before the marker was opened.
					marker.WriteLine("V250TradingDays=" + V225I(v250ResearchTradingDays.Count));
					marker.WriteLine("V250CompletedTrades=" + V225I(v250ResearchExecutableTrades));
					marker.WriteLine("V250PositiveTrades=" + V225I(v250ResearchExecutableWins));
					marker.WriteLine("V250NonPositiveTrades=" + V225I(v250ResearchExecutableLosses));
					marker.WriteLine("V250WinRatePct=" + V225F(v250ResearchWinRatePct));
					marker.WriteLine("V250TradesPerDay=" + V225F(v250ResearchTradesPerDay));
					marker.WriteLine("V250NetR=" + V225F(v250ResearchExecutableNetR));
					marker.WriteLine("V250ConfiguredGrossRR=" + V225F(V354ChallengeMinForce / Math.Max(1, 30)));
					// These two targets are written as constants, and the same numbers are
					// hard-coded in the trade-count and trading-day tests on the lines that
					// follow.
					marker.WriteLine("V250TargetMinCompletedTrades=300");
					marker.WriteLine("V250TargetMinTradingDays=30");
					marker.WriteLine("V250Target70PctPass=" + V225B(v250ResearchExecutableTrades >= 300 && v250ResearchWinRatePct >= V354StrongDefense));
					// The frequency target needs at least 30 trading days and at least 10 trades
					// per day. For example, 320 trades over 32 days gives 10.0 and passes, while
					// the same rate over 29 days fails.
					marker.WriteLine("V250Target10TradesPerDayPass=" + V225B(v250ResearchTradingDays.Count >= 30 && v250ResearchTradesPerDay >= 10.0));
					marker.WriteLine("CoreRows=" + V225I(v225CoreRows));
					marker.WriteLine("EventRows=" + V225I(v225EventRows));
					marker.WriteLine("CandidateRows=" + V225I(v225CandidateRows));
					marker.WriteLine("V257DiscoverySummaryRows=" + V225I(v255DiscoveryRows));
					marker.WriteLine("V257DiscoveryEpisodeDedupBlocks=" + V225I(v255DiscoveryEpisodeDedupBlocks));
					marker.WriteLine("V257DiscoveryStatKeys=" + V225I(v255DiscoveryStats.Count));
					marker.WriteLine("CandidatesCreated=" + V225I(v226CandidatesCreated));
					marker.WriteLine("CandidatesCompleted=" + V225I(v226CandidatesCompleted));
					marker.WriteLine("CandidatesCensored=" + V225I(v226CandidatesCensored));
					marker.WriteLine("TradeRows=" + V225I(v225TradeRows));
					marker.WriteLine("RouteAuditRows=" + V225I(v250RouteAuditRows));
					marker.WriteLine("V238BarsWithAnyEvent=" + V225I(v238BarsWithAnyEvent));
					marker.WriteLine("V238BarsWithTrueEvent=" + V225I(v238BarsWithTrueEvent));
					marker.WriteLine("V238BarsProxyOnly=" + V225I(v238BarsWithProxyOnly));
					marker.WriteLine("V238BarsWithSetup=" + V225I(v238BarsWithSetup));
					marker.WriteLine("V238BarsWithChartConfirmedSetup=" + V225I(v238BarsWithChartConfirmedSetup));
					marker.WriteLine("V238AlternativeCandidatesCreated=" + V225I(v238AlternativeCandidatesCreated));
					marker.WriteLine("V238EventObservationCandidatesCreated=" + V225I(v238EventObservationCandidatesCreated));
					marker.WriteLine("V239ThresholdObservationRows=" + V225I(v239ThresholdObservationRows));
					marker.WriteLine("V239ThresholdSummaryRows=" + V225I(v239ThresholdSummaryRows));
					marker.WriteLine("V251ThresholdNoHitRows=" + V225I(v251ThresholdNoHitRows));
					marker.WriteLine("V251ThresholdOpenRows=" + V225I(v251ThresholdOpenRows));
					marker.WriteLine("V251ThresholdBarsSuppressedOutsideWindow=" + V225I(v251ThresholdBarsSuppressedOutsideWindow));
					marker.WriteLine("V251ThresholdObservationsSuppressedOutsideWindow=" + V225I(v251ThresholdObservationsSuppressedOutsideWindow));
					marker.WriteLine("V251ThresholdSummaryRowsSkippedLowN=" + V225I(v251ThresholdSummaryRowsSkipped));
					marker.WriteLine("V252IauBars=" + V225I(v252IauBars));
					marker.WriteLine("V252IauReadyBars=" + V225I(v252IauReadyBars));
					marker.WriteLine("V252IauLevelRows=" + V225I(v252IauLevelRows));
					marker.WriteLine("V252TimeAnchorRows=" + V225I(v252TimeAnchorRows));
					marker.WriteLine("V252LevelEvents=" + V225I(v252LevelEvents));
					marker.WriteLine("V252AnchorEvents=" + V225I(v252AnchorEvents));
					marker.WriteLine("V252StrategySignalBars=" + V225I(v252StrategySignalBars));
					marker.WriteLine("V254DuplicateAnchorBlocks=" + V225I(v254DuplicateAnchorBlocks));
					marker.WriteLine("V254DuplicateLevelBlocks=" + V225I(v254DuplicateLevelBlocks));
					marker.WriteLine("V254TimeCandidateDedupBlocks=" + V225I(v254TimeCandidateDedupBlocks));
					marker.WriteLine("V254NPhaseCandidateDedupBlocks=" + V225I(v254NPhaseCandidateDedupBlocks));
					// These three values are collection sizes at finalize time, not cumulative
					// counters.
					marker.WriteLine("V254ActivePatternAnchors=" + V225I(v254TimeAnchorByPattern.Count));
					marker.WriteLine("V254EmittedTimeCandidates=" + V225I(v254EmittedTimeCandidateKeys.Count));
					marker.WriteLine("V254EmittedNPhaseCandidates=" + V225I(v254EmittedNPhaseCandidateKeys.Count));
					marker.WriteLine("V257StructureRows=" + V225I(v257StructureRows));
					marker.WriteLine("V257ZoneRows=" + V225I(v257ZoneRows));
					marker.WriteLine("V257MidasRows=" + V225I(v257MidasRows));
					marker.WriteLine("V257StructureEvents=" + V225I(v257StructureEvents));
					marker.WriteLine("V257FvgCreated=" + V225I(v257FvgCreated));
					marker.WriteLine("V257ObCreated=" + V225I(v257ObCreated));
					marker.WriteLine("V257LiquidityPoolsCreated=" + V225I(v257PoolsCreated));
					marker.WriteLine("V257MidasAnchorsCreated=" + V225I(v257MidasCreated));
					marker.WriteLine("V257SetupSignalBars=" + V225I(v257SetupSignalBars));
					// Active zone, pool and anchor counts skip null entries and count only those
					// whose Active flag is set.
					marker.WriteLine("V257ActiveZones=" + V225I(v257Zones.Count(x => x != null && x.Active)));
					marker.WriteLine("V257ActivePools=" + V225I(v257LiquidityPools.Count(x => x != null && x.Active)));
					marker.WriteLine("V257ActiveMidasAnchors=" + V225I(v257MidasAnchors.Count(x => x != null && x.Active)));
					marker.WriteLine("V258EvaluatedSourceBars=" + V225I(v258EvaluatedSourceBars));
					marker.WriteLine("V258QualifiedPathLabels=" + V225I(v258QualifiedPathLabels));
					marker.WriteLine("V258CommittedEpisodes=" + V225I(v258CommittedEpisodes));
					marker.WriteLine("V258DedupReplacements=" + V225I(v258DedupReplacements));
					marker.WriteLine("V258DedupBlocks=" + V225I(v258DedupBlocks));
					marker.WriteLine("V258AmbiguousTwoSided=" + V225I(v258AmbiguousTwoSided));
					marker.WriteLine("V258ControlCases=" + V225I(v258ControlCases));
					marker.WriteLine("V258ControlRows=" + V225I(v258ControlRows));
					marker.WriteLine("V258PreconditionRows=" + V225I(v258PreconditionRows));
					marker.WriteLine("V258PatternRows=" + V225I(v258PatternRows));
					marker.WriteLine("V258CensoredTailBars=" + V225I(v258CensoredTailBars));
					// Pending episodes are also gated in the post-close completion check, so a
					// non-zero value here goes with a failed run.
					marker.WriteLine("V258PendingEpisodes=" + V225I(v258PendingEpisodes.Count));
					// The global move rate is move cases as a percentage of all cases, for example
					// 30 of 120 gives 25.0. Zero cases gives 0.0.
					marker.WriteLine("V258GlobalMoveRatePct=" + V225F(v258GlobalCases <= 0 ? 0.0 : 100.0 * v258GlobalMoveCases / v258GlobalCases));
					marker.WriteLine("V306NoEntryCandidateRows=" + V225I(v301NoEntryCandidateRows));
					marker.WriteLine("V306EntryGapSummaryRows=" + V225I(v301EntryGapSummaryRows));
					marker.WriteLine("V306EntryGapShadowRows=" + V225I(v301EntryGapShadowRows));
					marker.WriteLine("V304EntryGapShadowSummaryRows=" + V225I(v301EntryGapShadowSummaryRows));
					marker.WriteLine("V304SegmentConsistencyRows=" + V225I(v301SegmentConsistencyRows));
					marker.WriteLine("V304LearnedWatchlistRows=" + V225I(v301LearnedWatchlistRows));
					marker.WriteLine("V304LearnedVetoRows=" + V225I(v301LearnedVetoRows));
					marker.WriteLine("V304ContextExceptionRows=" + V225I(v301ContextExceptionRows));
					marker.WriteLine("V304CausalFilterImpactRows=" + V225I(v302CausalFilterImpactRows));
					marker.WriteLine("V259AuctionContextRows=" + V225I(v259AuctionContextRows));
					marker.WriteLine("V259RotationBars=" + V225I(v259RotationBars));
					marker.WriteLine("V259MacroLongBars=" + V225I(v259MacroLongBars));
					marker.WriteLine("V259MacroShortBars=" + V225I(v259MacroShortBars));
					marker.WriteLine("V259RotationLongOpportunityBars=" + V225I(v259RotationLongOpportunityBars));
					marker.WriteLine("V259RotationShortOpportunityBars=" + V225I(v259RotationShortOpportunityBars));
					marker.WriteLine("V259RotationFailureUpBars=" + V225I(v259RotationFailureUpBars));
					marker.WriteLine("V259RotationFailureDownBars=" + V225I(v259RotationFailureDownBars));
					marker.WriteLine("V260CausalFeatureRows=" + V225I(v260CausalFeatureRows));
					marker.WriteLine("V260ResponseRows=" + V225I(v260ResponseRows));
					marker.WriteLine("V260NoResponseRows=" + V225I(v260NoResponseRows));
					marker.WriteLine("V260OppositeResponseRows=" + V225I(v260OppositeResponseRows));
					marker.WriteLine("V260NativeDepthRows=" + V225I(v260DepthNativeRows));
					// Responses still pending at finalize are reported here. They are not part of
					// the completion check.
					marker.WriteLine("V260PendingResponses=" + V225I(v260PendingResponses.Count));
					marker.WriteLine("V261AuctionMemoryColumns=" + V225I(v261AuctionMemoryHeaderCount));
					marker.WriteLine("V261AuctionMemoryRows=" + V225I(v261AuctionMemoryRows));
					marker.WriteLine("V261ProfileExactRows=" + V225I(v261ProfileExactRows));
					marker.WriteLine("V261ProfileProxyRows=" + V225I(v261ProfileProxyRows));
					marker.WriteLine("V261ClusterRows=" + V225I(v261ClusterRows));
					marker.WriteLine("V261AcceptanceRows=" + V225I(v261AcceptanceRows));
					// This reports the compact long-run state computed now, alongside the raw
					// compact logging input on the next line.
					marker.WriteLine("V261CompactLongRunActive=" + V225B(V261CompactLongRunActive()));
					marker.WriteLine("V281CompactResearchLoggingInput=" + V225B(V281CompactResearchLogging));
					marker.WriteLine("V281CompactAuctionContextRowsSuppressed=" + V225I(v281CompactAuctionContextRowsSuppressed));
					marker.WriteLine("V281CompactCausalFeatureRowsSuppressed=" + V225I(v281CompactCausalFeatureRowsSuppressed));
					marker.WriteLine("V281CompactAuctionMemoryRowsSuppressed=" + V225I(v281CompactAuctionMemoryRowsSuppressed));
					marker.WriteLine("V281CompactEventRowsSuppressed=" + V225I(v281CompactEventRowsSuppressed));
					marker.WriteLine("V281CanonicalLocationSeedResetDone=" + V225B(v281CanonicalLocationSeedResetDone));
					marker.WriteLine("V281CanonicalLocationSeedStart=" + V225T(v281CanonicalLocationSeedStart));
					marker.WriteLine("V281LocationSeedResetLagDays=" + V225I(v281LocationSeedResetLagDays));
					marker.WriteLine("V281WarmupResetLagMinutes=" + V225I(v281WarmupResetLagMinutes));
					marker.WriteLine("V281FirstLoadedTradingDay=" + V225T(v281FirstLoadedTradingDay));
					marker.WriteLine("V281LastObservedTradingDay=" + V225T(v281LastObservedTradingDay));
					marker.WriteLine("V281LastCompletedTradingDay=" + V225T(v281LastCompletedTradingDay));
					marker.WriteLine("V281RequestedResearchEndTradingDay=" + V225T(v281RequestedResearchEndTradingDay));
					marker.WriteLine("V281LastResearchTradingDay=" + V225T(v281LastResearchTradingDay));
					marker.WriteLine("V281ResearchEndTradingDayComplete=" + V225B(v281ResearchEndTradingDayComplete));
					marker.WriteLine("V281ObservedTradingDayAfterRequestedEnd=" + V225B(v281ObservedTradingDayAfterRequestedEnd));
					marker.WriteLine("V281DistinctLoadedTradingDays=" + V225I(v281DistinctLoadedTradingDays));
					marker.WriteLine("V281CoverageDetail=" + CsvSafe(v281CoverageDetail));
					marker.WriteLine("V281CoverageInvariantRepairs=" + V225I(v281CoverageInvariantRepairs));
					marker.WriteLine("V281CoverageInvariantStatus=" + CsvSafe(v281CoverageInvariantStatus));
					marker.WriteLine("V281CandidateCompactRows=" + V225I(v281CandidateCompactRows));
					marker.WriteLine("V281CandidateFullAuditRows=" + V225I(v225CandidateRows));
					marker.WriteLine("V281CandidateFullRowsSuppressed=" + V225I(v281CandidateFullRowsSuppressed));
					marker.WriteLine("V281CandidateFullCriticalRows=" + V225I(v281CandidateFullCriticalRows));
					marker.WriteLine("V281CandidateFullRareRows=" + V225I(v281CandidateFullRareRows));
					marker.WriteLine("V281CandidateFullSampleRows=" + V225I(v281CandidateFullSampleRows));
					marker.WriteLine("V281CandidateFullDeepRows=" + V225I(v281CandidateFullDeepRows));
					marker.WriteLine("V281ModelTriggerFullAuditTotal=" + V225I(v281ModelTriggerFullAuditTotal));
					marker.WriteLine("V281ModelTriggerFullAuditWritten=" + V225I(v281ModelTriggerFullAuditWritten));
					marker.WriteLine("V281ModelTriggerFullAuditMissing=" + V225I(v281ModelTriggerFullAuditMissing));
					marker.WriteLine("V281ShadowTriggerFullAuditTotal=" + V225I(v281ShadowTriggerFullAuditTotal));
					marker.WriteLine("V281ShadowTriggerFullAuditWritten=" + V225I(v281ShadowTriggerFullAuditWritten));
					marker.WriteLine("V281ShadowTriggerFullAuditMissing=" + V225I(v281ShadowTriggerFullAuditMissing));
					marker.WriteLine("V281ProductionFillFullAuditTotal=" + V225I(v281ProductionFillFullAuditTotal));
					marker.WriteLine("V281ProductionFillFullAuditWritten=" + V225I(v281ProductionFillFullAuditWritten));
					marker.WriteLine("V281ProductionFillFullAuditMissing=" + V225I(v281ProductionFillFullAuditMissing));
					marker.WriteLine("V281CriticalFullAuditCoverageOk=" + V225B(v281CriticalFullAuditCoverageOk));
					marker.WriteLine("V281CriticalFullAuditCoverageStatus=" + CsvSafe(v281CriticalFullAuditCoverageStatus));
					// The finalize timing lines report the count, average, maximum and the worst
					// candidate's id, bar, family and phase.
					marker.WriteLine("V281CandidateFinalizeCount=" + v281CandidateFinalizeCount.ToString());
					// Average finalize time is total milliseconds divided by the count, for
					// example 500 ms over 200 candidates gives 2.5. Zero candidates gives 0.0.
					marker.WriteLine("V281CandidateFinalizeAverageMs=" + V225F(v281CandidateFinalizeCount <= 0 ? 0.0 : v281CandidateFinalizeTotalMs / v281CandidateFinalizeCount));
					marker.WriteLine("V281CandidateFinalizeMaxMs=" + V225F(v281CandidateFinalizeMaxMs));
					marker.WriteLine("V281CandidateFinalizeWorstId=" + V225I(v281CandidateFinalizeWorstId));
					marker.WriteLine("V281CandidateFinalizeWorstBar=" + V225I(v281CandidateFinalizeWorstBar));
					marker.WriteLine("V281CandidateFinalizeWorstFamily=" + CsvSafe(v281CandidateFinalizeWorstFamily));
					marker.WriteLine("V281CandidateFinalizeWorstPhase=" + CsvSafe(v281CandidateFinalizeWorstPhase));
					// Per-phase totals and maxima are sorted by phase key and written as key:value
					// pairs joined by semicolons.
					marker.WriteLine("V281CandidateFinalizePhaseTotalsMs=" + CsvSafe(string.Join(";", v281CandidateFinalizePhaseTotalMs
						.OrderBy(x => x.Key)
						.Select(x => x.Key + ":" + V225F(x.Value)))));
					marker.WriteLine("V281CandidateFinalizePhaseMaxMs=" + CsvSafe(string.Join(";", v281CandidateFinalizePhaseMaxMs
						.OrderBy(x => x.Key)
						.Select(x => x.Key + ":" + V225F(x.Value)))));
					marker.WriteLine("V281EhrResearchDetected=" + V225I(v281EhrResearchDetected));
					marker.WriteLine("V281EhrResearchEligible=" + V225I(v281EhrResearchEligible));
					marker.WriteLine("V281EhrResearchNoBasePassed=" + V225I(v281EhrResearchNoBasePassed));
					marker.WriteLine("V281EhrResearchQ2Passed=" + V225I(v281EhrResearchQ2Passed));
					marker.WriteLine("V281EhrResearchScorePassed=" + V225I(v281EhrResearchScorePassed));
					marker.WriteLine("V281EhrResearchRotationPassed=" + V225I(v281EhrResearchRotationPassed));
					marker.WriteLine("V281EhrResearchVwapPassed=" + V225I(v281EhrResearchVwapPassed));
					marker.WriteLine("V281EhrResearchDistancePassed=" + V225I(v281EhrResearchDistancePassed));
					marker.WriteLine("V281EhrResearchOptions=" + V225I(v281EhrResearchOptions));
					marker.WriteLine("V261CompactCoreRowsSuppressed=" + V225I(v261CompactCoreRowsSuppressed));
					marker.WriteLine("V261CompactParityRowsSuppressed=" + V225I(v261CompactParityRowsSuppressed));
					marker.WriteLine("V261CompactPerformanceRowsSuppressed=" + V225I(v261CompactPerformanceRowsSuppressed));
					marker.WriteLine("V261CompactMidasRowsSuppressed=" + V225I(v261CompactMidasRowsSuppressed));
					marker.WriteLine("V261ResponseOutsideWindowSuppressed=" + V225I(v261ResponseOutsideWindowSuppressed));
					marker.WriteLine("V261ShortSampleVerdictBlocks=" + V225I(v261ShortSampleVerdictBlocks));
					marker.WriteLine("V262IncompleteMacroLevelsExcluded=" + V225I(v262IncompleteMacroLevelsExcluded));
					marker.WriteLine("V262RotationActiveTransitions=" + V225I(v262RotationActiveTransitions));
					marker.WriteLine("V262RotationFailureTransitions=" + V225I(v262RotationFailureTransitions));
					marker.WriteLine("V262RotationPostFailureBars=" + V225I(v262RotationPostFailureBars));
					marker.WriteLine("V262ClusterPercentileWarmupRows=" + V225I(v262ClusterPercentileWarmupRows));
					marker.WriteLine("V262ConfirmedTrapRows=" + V225I(v262ConfirmedTrapRows));
					marker.WriteLine("V260TwoSidedResponseRows=" + V225I(v260TwoSidedResponseRows));
					marker.WriteLine("V260FailedResponseRows=" + V225I(v260FailedResponseRows));
					marker.WriteLine("V266SetupDiscoveryColumns=64");
					marker.WriteLine("V266ObjectiveSummaryColumns=" + V225I(v264ObjectiveSummaryHeaderCount));
					marker.WriteLine("V266ShadowOutcomeColumns=" + V225I(v264ShadowOutcomeHeaderCount));
					marker.WriteLine("V266RoutePromotionColumns=" + V225I(v266RoutePromotionHeaderCount));
					marker.WriteLine("V266PathCalibrationColumns=" + V225I(v266PathCalibrationHeaderCount));
					marker.WriteLine("V266AntiContextColumns=" + V225I(v266AntiContextHeaderCount));
					marker.WriteLine("V266RoutePromotionRows=" + V225I(v266RoutePromotionRows));
					marker.WriteLine("V266PathCalibrationRows=" + V225I(v266PathCalibrationRows));
					marker.WriteLine("V266AntiContextRows=" + V225I(v266AntiContextRows));
					// The window role and development overlap come from method calls made at
					// marker time, not from stored fields.
					marker.WriteLine("V267WindowRole=" + V267WindowRole());
					marker.WriteLine("V267DevelopmentOverlap=" + V225B(V267DevelopmentOverlap()));
					marker.WriteLine("V267FrozenTriggers=" + V225I(v267FrozenTriggerCount));
					marker.WriteLine("V267FrozenOutcomes=" + V225I(v267FrozenOutcomeCount));
					marker.WriteLine("V267VetoHits=" + V225I(v267VetoHitCount));
					marker.WriteLine("V267PathRuleHits=" + V225I(v267PathRuleHitCount));
					marker.WriteLine("V267SlowPathRows=" + V225I(v267SlowPathCount));
					marker.WriteLine("V267FrozenLedgerRows=" + V225I(v267FrozenLedgerRows));
					marker.WriteLine("V267FrozenOosSummaryRows=" + V225I(v267OosSummaryRows));
					marker.WriteLine("V267FrozenVetoImpactRows=" + V225I(v267VetoImpactRows));
					marker.WriteLine("V267FrozenPathRuleImpactRows=" + V225I(v267PathRuleImpactRows));
					marker.WriteLine("V267FrozenRouteOosRows=" + V225I(v267FrozenRouteOosRows));
					marker.WriteLine("V267ChartMarkerAuditRows=" + V225I(v267ChartMarkerAuditRows));
					// Configuration validity is evaluated at marker time.
					marker.WriteLine("V268ConfigurationValid=" + V225B(V268ConfigurationValid()));
					marker.WriteLine("V268TotalCalendarDays=" + V225I(v268TotalCalendarDays));
					// Each research window is written as start..end, with each bound formatted by
					// V225D.
					marker.WriteLine("V268DiscoveryWindow=" + V225D(v268DiscoveryStart) + ".." + V225D(v268DiscoveryEnd));
					marker.WriteLine("V268ValidationWindow=" + V225D(v268ValidationStart) + ".." + V225D(v268ValidationEnd));
					marker.WriteLine("V268FinalOosWindow=" + V225D(v268OosStart) + ".." + V225D(v268OosEnd));
					marker.WriteLine("V268ObservedModelOutcomes=" + V225I(v268ObservedModelOutcomes));
					marker.WriteLine("V268UniqueSignatureCount=" + V225I(v268SignatureStats.Count));
					marker.WriteLine("V268DataWarnings=" + V225I(v268DataWarnings));
					marker.WriteLine("V268DataBlocks=" + V225I(v268DataBlocks));
					marker.WriteLine("V268PositiveSelected=" + V225I(v268PositiveSelected));
					marker.WriteLine("V268ValidationPassed=" + V225I(v268ValidationPassed));
					marker.WriteLine("V268FinalOosPassed=" + V225I(v268FinalOosPassed));
					marker.WriteLine("V268ElitePassed=" + V225I(v268ElitePassed));
					marker.WriteLine("V268NegativeSelected=" + V225I(v268NegativeSelected));
					marker.WriteLine("V268VetoOosConfirmed=" + V225I(v268VetoOosConfirmed));
					marker.WriteLine("V268HypothesisAuditRows=" + V225I(v268HypothesisAuditRows));
					marker.WriteLine("V268DiscoveryShortlistRows=" + V225I(v268DiscoveryShortlistRows));
					marker.WriteLine("V268FinalCatalogRows=" + V225I(v268FinalCatalogRows));
					marker.WriteLine("V268VetoCatalogRows=" + V225I(v268VetoCatalogRows));
					marker.WriteLine("V272CoverageAdjusted=" + V225B(v269CoverageAdjusted));
					marker.WriteLine("V272RequestedCoverageComplete=" + V225B(v269RequestedCoverageComplete));
					marker.WriteLine("V272EffectiveCoverageDays=" + V225I(v269EffectiveCoverageDays));
					marker.WriteLine("V272PromotionCoverageValid=" + V225B(V269PromotionCoverageValid()));
					marker.WriteLine("V272ExhaustionSetupOptions=" + V225I(v269ExhaustionSetupOptions));
					marker.WriteLine("V272ExhaustionRouteQueued=" + V225I(v269ExhaustionRouteQueued));
					marker.WriteLine("V272VetoRouteBlocks=" + V225I(v269VetoBlocks));
					// Veto block counts use key:value pairs sorted by key, or NONE when empty.
					// Detection and reject counts below follow the same format.
					marker.WriteLine("V272VetoRouteBlockCounts=" + CsvSafe(v269VetoCounts.Count == 0 ? "NONE" : string.Join(";", v269VetoCounts.OrderBy(x => x.Key).Select(x => x.Key + ":" + x.Value.ToString()))));
					marker.WriteLine("V272FallbackShortlistCount=" + V225I(v269FallbackShortlistCount));
					marker.WriteLine("V272SetupVetoAuditRows=" + V225I(v269SetupVetoAuditRows));
					marker.WriteLine("V272EhrDetected=" + V225I(v270EhrDetected));
					marker.WriteLine("V272EhrEligible=" + V225I(v270EhrEligible));
					marker.WriteLine("V272EhrNoBasePassed=" + V225I(v270EhrNoBasePassed));
					marker.WriteLine("V272EhrQ2Passed=" + V225I(v270EhrQ2Passed));
					marker.WriteLine("V272EhrScorePassed=" + V225I(v270EhrScorePassed));
					marker.WriteLine("V272EhrRotationPassed=" + V225I(v270EhrRotationPassed));
					marker.WriteLine("V272EhrVwapPassed=" + V225I(v270EhrVwapPassed));
					marker.WriteLine("V272EhrDistancePassed=" + V225I(v270EhrDistancePassed));
					marker.WriteLine("V272EhrModelTriggered=" + V225I(v270EhrModelTriggered));
					marker.WriteLine("V272EhrOutcomeN=" + V225I(v270EhrOutcomeN));
					marker.WriteLine("V272EhrOutcomeTP=" + V225I(v270EhrOutcomeTP));
					marker.WriteLine("V272EhrOutcomeSL=" + V225I(v270EhrOutcomeSL));
					marker.WriteLine("V272EhrOutcomeTIME=" + V225I(v270EhrOutcomeTime));
					marker.WriteLine("V272VetoDetections=" + V225I(v270VetoDetections));
					marker.WriteLine("V272VetoAuditOnlyDetections=" + V225I(v270VetoAuditOnlyDetections));
					marker.WriteLine("V272VetoDetectionCounts=" + CsvSafe(v270VetoDetectionCounts.Count == 0 ? "NONE" : string.Join(";", v270VetoDetectionCounts.OrderBy(x => x.Key).Select(x => x.Key + ":" + x.Value.ToString()))));
					marker.WriteLine("V272VetoCandidateSuppressed=" + V225I(v270VetoCandidateSuppressed));
					marker.WriteLine("V272SmokeOnly=" + V225B(v271SmokeOnly));
					marker.WriteLine("V272EdgeParserParityRows=" + V225I(v271EdgeParityRows));
					marker.WriteLine("V272EdgeParserMismatches=" + V225I(v271EdgeParityMismatches));
					marker.WriteLine("V272EventCalibrationRows=" + V225I(v271EventCalibrationRows));
					marker.WriteLine("V272CandlePocRows=" + V225I(v271CandlePocRows));
					// Active candle POC levels are counted over the level list, skipping nulls and
					// inactive entries. The accumulators cleared earlier are a separate
					// collection.
					marker.WriteLine("V272ActiveCandlePocLevels=" + V225I(v271CandlePocLevels.Count(x => x != null && x.Active)));
					marker.WriteLine("V272MoveTruthRows=" + V225I(v271MoveTruthRows));
					marker.WriteLine("V272VetoOutcomeRows=" + V225I(v271VetoOutcomeRows));
					marker.WriteLine("V272DestinationRows=" + V225I(v271DestinationRows));
					marker.WriteLine("V272ActorSequenceRows=" + V225I(v271ActorSequenceRows));
					marker.WriteLine("V272CausalEntries=" + V225I(v272CausalEntries));
					marker.WriteLine("V272NoTradableEntries=" + V225I(v272NoTradableEntries));
					marker.WriteLine("V272PocImmediateInteractions=" + V225I(v272PocImmediateInteractions));
					marker.WriteLine("V272PocTouchBeforeArmed=" + V225I(v272PocTouchBeforeArmed));
					marker.WriteLine("V272ActiveDestinationSelections=" + V225I(v272ActiveDestinationSelections));
					marker.WriteLine("V272StaleDestinationBlocks=" + V225I(v272StaleDestinationBlocks));
					marker.WriteLine("V272BigTradeProxyCalibrationRows=" + V225I(v272BigTradeProxyCalibrationRows));
					marker.WriteLine("V272BigTradeNativeCalibrationRows=" + V225I(v272BigTradeNativeCalibrationRows));
					marker.WriteLine("V272TemporalSequenceRows=" + V225I(v272TemporalSequenceRows));
					marker.WriteLine("V272TemporalSequenceCount=" + V225I(v272TemporalSequenceCount));
					// The four policy lines are fixed descriptive strings written verbatim.
					// Nothing in the run changes them.
					marker.WriteLine("V272PocLifecyclePolicy=CREATED_TO_ARMED_TO_FIRST_RETURN|IMMEDIATE_INTERACTION_NOT_FIRST_TOUCH|POINT_IN_TIME_TIMESTAMPS");
					marker.WriteLine("V272MovementEntryPolicy=ORIGIN_TO_LAUNCH_ONLY|NO_FUTURE_EXTREME|NO_ENTRY_ALLOWED");
					marker.WriteLine("V272DestinationPolicy=CREATED_AND_ARMED_BEFORE_ENTRY|UNTOUCHED_AND_NOT_INACTIVE_AT_ENTRY");
					marker.WriteLine("V272EventCalibrationPolicy=RAW_AND_NORMALIZED|PROXY_NATIVE_SEPARATE|SWEET_SPOT_BUCKETS|PAST_ONLY_RESERVOIR");
					marker.WriteLine("V272EhrRejectCounts=" + CsvSafe(v271EhrRejectCounts.Count == 0 ? "NONE" : string.Join(";", v271EhrRejectCounts.OrderBy(x => x.Key).Select(x => x.Key + ":" + x.Value.ToString()))));
					// Setup family counts are ordered by count, highest first. Because the sort is
					// stable, families with equal counts keep the dictionary's enumeration order.
					marker.WriteLine("V238SetupFamilyCounts=" + CsvSafe(string.Join(";", v238SetupFamilyCounts.OrderByDescending(x => x.Value).Select(x => x.Key + ":" + x.Value.ToString()))));
					marker.WriteLine("PendingCandidates=0");
					// FinalizedFiles is the mapping count captured before the writers closed.
					marker.WriteLine("FinalizedFiles=" + V225I(v226FinalizedFileCount));
					// One line is written per mapped path, sorted by path. It gives the file name,
					// whether the file exists and its size, and a missing file reports 0 bytes.
					foreach (string partialPath in v226PartialToFinalPaths.Values.OrderBy(x => x))
					{
						FileInfo fi = new FileInfo(partialPath);
						marker.WriteLine("File=" + fi.Name + "|Exists=" + V225B(fi.Exists) + "|Bytes=" + (fi.Exists ? fi.Length.ToString() : "0"));
					}
					// Archive details are written only when deep archiving is enabled.
					if (V227DeepArchiveEnabled())
					{
						// A null log path becomes an empty string, which the FileInfo constructor
						// rejects with an exception. The catch below then marks the run as failed.
						FileInfo fullLog = new FileInfo(v75LogFilePath ?? string.Empty);
						marker.WriteLine("FullMasterFile=" + fullLog.Name + "|Exists=" + V225B(fullLog.Exists) + "|Bytes=" + (fullLog.Exists ? fullLog.Length.ToString() : "0"));
						marker.WriteLine("FullMasterLastLoggedBar=" + V225I(v202LastResearchLoggedBar));
						// Tail lag is how far the full log trails the last research bar, clamped
						// at zero. For example, a last research bar of 1200 with the last logged
						// bar at 1170 gives 30.
						marker.WriteLine("FullMasterTailLagBars=" + V225I(Math.Max(0, v225LastResearchBar - v202LastResearchLoggedBar)));
						marker.WriteLine("FullMasterTailPolicy=INTENTIONAL_DELAY_FOR_30_BAR_LEGACY_OUTCOMES");
					}
				}
			}
			catch { v226RunComplete = false; }
		}

	}
}
