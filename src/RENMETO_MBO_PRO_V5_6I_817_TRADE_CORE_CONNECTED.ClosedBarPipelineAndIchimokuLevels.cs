/*
 * Evaluates each closed bar snapshot once, as a transaction that runs staged analysis and
 * publishes the result, and supplies the range, pivot, level and anchor helpers that the stages
 * use. The evaluation method saves the shared runtime fields before it starts. It then runs core
 * context restore, structure, research, candidate, confluence, signal and trade stages in that
 * order and publishes the context. In its finally block it puts the saved fields back for
 * historical backfill bars or unpublished bars. The helpers below it read bar history through
 * V301GetSnapshot, write research rows for levels and time anchors, and detect pivots and N-shaped
 * breaks that create time anchors.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using DWFactory = SharpDX.DirectWrite.Factory;
using DWTextFormat = SharpDX.DirectWrite.TextFormat;
using D2DBrush = SharpDX.Direct2D1.Brush;
using D2DRectangleF = SharpDX.RectangleF;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Several guards come before any work: a disabled feature, a repeat of the last evaluated
        /// bar, a warmup bar, or another caller that already owns evaluation. After them the method
        /// saves the shared fields, runs the stages and publishes. A failure before publication
        /// rolls back the evaluated-bar marker so the bar can be tried again, and the exception is
        /// always rethrown.
        /// </summary>
        private void V301ProcessReadySnapshot(BarOfSnapshot snap)
        {
            // A null snapshot or a disabled live-clean switch returns before any counter changes.
            if (!v301EnableLiveClean || snap == null) return;

            // Never evaluate the same closed bar twice.
            if (snap.BarIndex == v301LastEvaluatedBar) return;

            // Load statistics are counted before the warmup gate, so warmup bars are included in
            // them.
            v251LoadedSnapshotBars++;
            // DateTime.MinValue means no day key could be derived, and that bar is left out of the
            // distinct-day count.
            DateTime snapDay = GetDayKey(snap.Time);
            if (snapDay != DateTime.MinValue)
            {
                // The set ignores duplicate days, so the count it feeds is the number of distinct
                // trading days seen.
                v281LoadedTradingDaysSeen.Add(snapDay);
                v281DistinctLoadedTradingDays = v281LoadedTradingDaysSeen.Count;
            }

            // The first processed time is written only once, while the last processed time moves
            // forward on every accepted snapshot.
            if (v251FirstProcessedSnapshotTime == DateTime.MinValue) v251FirstProcessedSnapshotTime = snap.Time;
            v251LastProcessedSnapshotTime = snap.Time;

            // Warmup bars are counted and dropped before v301LastEvaluatedBar is set, so they are
            // never marked as evaluated.
            if (snap.BarIndex < BarsRequiredToPlot + V410MboN)
            {
                v251WarmupSnapshotBars++;
                return;
            }

            // Only one caller may own the evaluation of a bar at a time.
            if (Interlocked.CompareExchange(ref v2957SnapshotProcessingBar, snap.BarIndex, -1) != -1)
                return;

            // t0 is the start for the total pipeline time, and each phase variable starts at t0
            // until its stage resets it.
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();

            long phaseCore = t0;
            long phaseResearch = t0;
            long phaseStructure = t0;
            long phaseCandidate = t0;
            long phaseConfluence = t0;
            long phaseSignal = t0;
            long phaseTrade = t0;

            // The previous marker is kept so the catch block can restore it and allow a retry of
            // this bar.
            int prevEvaluatedBarTxn = v301LastEvaluatedBar;
            // The bar is marked as evaluated before any stage runs, so a nested call for the same
            // bar returns at the duplicate check.
            v301LastEvaluatedBar = snap.BarIndex;

            // The flag records whether this call claimed the research transaction flag, so only
            // the claiming call clears it in finally.
            bool v2957UsesHistoricalRuntimeState = false;
            object v2957RuntimeStateSnapshotLock = v355dDepthSync;
            lock (v2957RuntimeStateSnapshotLock)
            {
                // The flag is claimed only in the Historical state and only when no other
                // transaction holds it, under the same lock used to clear it.
                if (State == NinjaTrader.NinjaScript.State.Historical
                    && !v356fResearchTransactionActive)
                {
                    v356fResearchTransactionActive = true;
                    v2957UsesHistoricalRuntimeState = true;
                }
            }

            // Each field the stages may overwrite is captured here, and the finally block copies
            // these values back when a rollback is required.
            object v2957GetRuntimeLock = v355dDepthSync;
            UnifiedMarketContext v2957ContextTxnBefore;
            lock (v2957GetRuntimeLock)
            {
                // unifiedContext is read under v355dDepthSync, the same lock used every time this
                // method assigns it.
                v2957ContextTxnBefore = unifiedContext;
            }
            EdgeRuntimeInfo v2957EdgeTxnBefore = strongestEdgeState;
            bool v2957R15TxnBefore = v221Htf15Ready;
            int v2957R15SideTxnBefore = v221Htf15TrendSide;
            double v2957R15ScoreTxnBefore = v221Htf15TrendScore;
            string v2957R15StructureTxnBefore = v221Htf15Structure;
            string v2957AuctionTxnBefore = auctionRegimeState;
            string v2957AcceptanceTxnBefore = acceptanceState;
            string v2957InventoryTxnBefore = inventoryState;
            string v2957InitiativeTxnBefore = initiativeState;
            string v2957TradeBiasTxnBefore = tradeBias;
            string v2957VolTagTxnBefore = lastVolumeImpactTag;
            double v2957VolScoreTxnBefore = lastVolumeImpactScore;
            int v2957VolDirTxnBefore = lastVolumeImpactDirection;
            bool v2957VolContTxnBefore = lastVolumeImpactContinuation;
            bool v2957VolRiskTxnBefore = lastVolumeImpactReversalRisk;
            // The previous processing snapshot is always restored in finally, so a nested
            // evaluation cannot leave this bar's snapshot in place.
            var prevProcessingSnapshot = v251ProcessingSnapshot;
            // A bar counts as backfill when the primary series has already moved past the
            // snapshot's bar during history. Its changes are rolled back even after a successful
            // publish, so the current values stay in effect.
            bool v2957TxnHistoricalBackfill =
                State == NinjaTrader.NinjaScript.State.Historical
                && CurrentBars != null
                && CurrentBars.Length > 0
                && CurrentBars[0] > snap.BarIndex;

            // The flag becomes true only after both publish calls return, and the catch and
            // finally blocks use it to decide on rollback.
            bool v2957TxnPublished = false;

            try
            {
                // The stage methods can reach the snapshot under evaluation through this field
                // while the transaction runs.
                v251ProcessingSnapshot = snap;

                // The setup-evaluation switch is read once and gates the research reset, the
                // structure stage, confluence and signal.
                bool v101SetupEvaluationEnabled = V101ResearchSetupEvaluationEnabled();
                if (v101SetupEvaluationEnabled) V254ResetDeterministicResearchState(snap);

                    // Cumulative delta is updated for every evaluated bar, whether or not setup
                    // evaluation is enabled.
                    V221UpdateCumulativeDelta(snap);

                    // ===========================
                    // CORE
                    // ===========================
                    // Replay the frozen per-bar context captured before serialization.
                    V251FrozenBarContext v251FrozenForBar = snap.FrozenResearchContext;
                    // The core context comes from the first of three sources that is available.
                    // The frozen per-bar context restores every saved field. The per-bar
                    // dictionary restores only unifiedContext. When neither exists, a fresh
                    // context is rebuilt from the snapshot.
                    if (v251FrozenForBar != null && v251FrozenForBar.Core != null)
                    {
                        UnifiedMarketContext v2957FrozenCore = v251FrozenForBar.Core.CloneForResearch();
                        object v2957SetContextLock = v355dDepthSync;
                        lock (v2957SetContextLock)
                        {
                            // The context is swapped under the lock so that readers holding
                            // v355dDepthSync never see a half-finished assignment.
                            unifiedContext = v2957FrozenCore;
                        }
                        strongestEdgeState = v251FrozenForBar.StrongestEdge == null ? null : v251FrozenForBar.StrongestEdge.CloneForResearch();
                        v221Htf15Ready = v251FrozenForBar.Htf15Ready;
                        v221Htf15TrendSide = v251FrozenForBar.Htf15Side;
                        v221Htf15TrendScore = v251FrozenForBar.Htf15Score;
                        // Null text fields fall back to fixed defaults, so later stages never
                        // receive a null for these states.
                        v221Htf15Structure = v251FrozenForBar.Htf15Structure ?? "HTF15_NA";
                        auctionRegimeState = v251FrozenForBar.AuctionRegime ?? "NA";
                        acceptanceState = v251FrozenForBar.Acceptance ?? "NA";
                        inventoryState = v251FrozenForBar.Inventory ?? "NA";
                        initiativeState = v251FrozenForBar.Initiative ?? "NA";
                        tradeBias = v251FrozenForBar.TradeBias ?? "NO_TRADE";
                        lastVolumeImpactTag = v251FrozenForBar.VolumeImpactTag ?? "NORMAL";
                        lastVolumeImpactScore = v251FrozenForBar.VolumeImpactScore;
                        lastVolumeImpactDirection = v251FrozenForBar.VolumeImpactDirection;
                        lastVolumeImpactContinuation = v251FrozenForBar.VolumeImpactContinuation;
                        lastVolumeImpactReversalRisk = v251FrozenForBar.VolumeImpactReversalRisk;
                        v251FrozenContextRestores++;
                    }
                    else if (v251FrozenDecisionContextByBar.TryGetValue(snap.BarIndex, out UnifiedMarketContext frozenCtx) && frozenCtx != null)
                    {
                        // Only unifiedContext is replaced on this path, so the edge, HTF15,
                        // auction and volume fields keep their current values.
                        UnifiedMarketContext v2957FrozenCore = frozenCtx.CloneForResearch();
                        object v2957SetContextLock = v355dDepthSync;
                        lock (v2957SetContextLock)
                        {
                            unifiedContext = v2957FrozenCore;
                        }
                        // The dictionary path and the fresh-rebuild path both count as fallbacks,
                        // because neither restores the full frozen context.
                        v251FrozenContextFallbacks++;
                    }
                    else
                    {
                        // The fresh context is given this bar's index and installed first, then
                        // filled by the snapshot-based update that follows.
                        UnifiedMarketContext v2957FreshCore = new UnifiedMarketContext();
                        v2957FreshCore.BarIndex = snap.BarIndex;
                        object v2957SetContextLock = v355dDepthSync;
                        lock (v2957SetContextLock)
                        {
                            unifiedContext = v2957FreshCore;
                        }
                        UpdateUnifiedCoreContextFromSnapshot(snap);
                        v251FrozenContextFallbacks++;
                    }

                    // The core modules run in a fixed order after the context is in place, and
                    // research context is added only inside the research window.
                    V1ZApplyRecoveredEdgeToContext(snap);
                    if (EnableResearchMode && V250InsideResearchWindow(snap.Time))
                        V1XUpdateResearchContext(snap);

                    UpdateV113ModuleFusionCoreContext();
                    UpdateV114SoldaDexCore();
                    V237UpdateRepairedIndependentEngines(snap);
                    UpdateV132ResearchCore(snap);
                    V221UpdateCanonicalMomentum(snap);

                    // phaseCore still equals t0, so this time also covers the cumulative delta
                    // update and the research reset above.
                    double msCore = V251ElapsedMs(phaseCore);

                    // ===========================
                    // STRUCTURE / DECISION
                    // ===========================
                    phaseStructure = System.Diagnostics.Stopwatch.GetTimestamp();
                    // The IAU/TAE update needs setup evaluation, and the three decision engines
                    // also need V353DecisionEnginesEnabled.
                    if (v101SetupEvaluationEnabled)
                    {
                        V252UpdateIauTae(snap);
                        if (V353DecisionEnginesEnabled())
                        {
                            V257UpdateStructureZoneLab(snap);
                            V259UpdateHierarchicalAuctionContext(snap);
                            V261UpdateAuctionMemory(snap);
                        }
                    }
                    double msStructure = V251ElapsedMs(phaseStructure);

                    // ===========================
                    // RESEARCH
                    // ===========================
                    phaseResearch = System.Diagnostics.Stopwatch.GetTimestamp();

                    // These closed-bar hooks run on every evaluated bar, while the four audits
                    // below run only inside the research window.
                    V238SafeOnPrimaryBarClosed(snap);
                    V358RenderValidatedCommercialSetups(snap, V353FeatureAtBar(snap.BarIndex), unifiedContext);
                    V228OnPrimaryBarClosed(snap);

                    if (EnableResearchMode && V250InsideResearchWindow(snap.Time))
                    {
                        V271AuditEdgeParser(snap);
                        V271UpdateEventCalibration(snap);
                        V271UpdateCandlePoc(snap);
                        V271WriteActorSequence(snap);
                    }

                    double msResearchCore = V251ElapsedMs(phaseResearch);

                    // ===========================
                    // CANDIDATES
                    // ===========================
                    phaseCandidate = System.Diagnostics.Stopwatch.GetTimestamp();
                    // The window test is computed once and reused by the candidate stage and the
                    // trade stage.
                    bool v2512InsideResearchWindow = EnableResearchMode && V250InsideResearchWindow(snap.Time);
                    if (v2512InsideResearchWindow)
                    {
                        v251ResearchWindowSnapshotBars++;
                    }

                    // Candidate lifecycle updates before same-bar setup evaluation.
                    if (v2512InsideResearchWindow)
                    {
                        // Pending candidates are advanced before confluence and signal run, and
                        // the bar index is stored to record that the update was done for this bar.
                        V225UpdatePendingCandidates(snap);
                        v250CandidateUpdatePreparedBar = snap.BarIndex;
                    }
                    double msCandidate = V251ElapsedMs(phaseCandidate);

                    // ===========================
                    // CONFLUENCE / SIGNAL
                    // ===========================
                    phaseConfluence = System.Diagnostics.Stopwatch.GetTimestamp();
                    // Confluence runs before the validated signal update, and both are skipped
                    // when setup evaluation is disabled.
                    if (v101SetupEvaluationEnabled) V250UpdateCanonicalConfluence(snap);
                    double msConfluence = V251ElapsedMs(phaseConfluence);

                    phaseSignal = System.Diagnostics.Stopwatch.GetTimestamp();
                    if (v101SetupEvaluationEnabled) V216QValidatedUpdate(snap);
                    double msSignal = V251ElapsedMs(phaseSignal);

                    // ===========================
                    // TRADE INTELLIGENCE
                    // ===========================
                    phaseTrade = System.Diagnostics.Stopwatch.GetTimestamp();

                    // Inside the window the completed-bar research runs, and with research mode on
                    // but the bar outside the window, the bar is only counted as skipped.
                    if (v2512InsideResearchWindow)
                    {
                        V225ResearchOnCompletedBar(snap);
                    }
                    else if (EnableResearchMode)
                    {
                        v250ResearchBarsSkippedByWindow++;
                    }

                    double msTrade = V251ElapsedMs(phaseTrade);

                    // Exceptions from pipeline timing notes are swallowed, so telemetry cannot
                    // roll back the bar.
                    try { V428NotePipeline(msCore, msStructure, msResearchCore, msCandidate, msConfluence, msSignal, msTrade, V251ElapsedMs(t0)); } catch { }
                    // The performance audit is not wrapped, so an exception from it reaches the
                    // catch block before publication.
                    if (CustomerShowPerformanceHealth)
                        V251WritePerformanceAudit(snap, msCore, msStructure, msResearchCore, msCandidate, msConfluence, msSignal, msTrade, V251ElapsedMs(t0));

                    V56HPublishMarketContextPanelSnapshot(snap);
                    V56HPublishTradeCoreContext(snap);
                    // The published flag is set only after the market panel and trade core
                    // publications have both returned.
                    v2957TxnPublished = true;
                    // The recovery flag is taken and cleared in one atomic step, so one recovery
                    // is reported for each earlier failure.
                    if (Interlocked.Exchange(ref v2957ContextRecoveryPending, 0) != 0)
                    {
                        Interlocked.Increment(ref v2957ContextTransactionRecoveryCount);
                        V2957PublishRuntimeStatus("FLOWBOOK_CONTEXT_TRANSACTION_RECOVERED", snap.BarIndex, "PUBLISHED_BAR=" + snap.BarIndex.ToString(CultureInfo.InvariantCulture));
                    }

                    // Draw the panel immediately from the closed-bar snapshot.
    if (v301ShowLivePanel)
                    {
                        // Panel drawing errors are recorded and kept inside, so a drawing fault
                        // does not undo a bar that was already published.
                        try { V301DrawLivePanel(); }
                        catch (Exception panelEx) { V237RecordModuleError("V2957_LIVE_PANEL", panelEx); }
                    }
            }
            catch (Exception exLive)
            {
                // If the published context bar already equals this bar, the failure came after
                // publication, and the evaluated marker and counters stay as they are.
                bool v2957BrowserSnapshotPublishedBeforeUiFailure =
                    Volatile.Read(ref v2957LastPublishedContextBar) == snap.BarIndex;
                if (!v2957BrowserSnapshotPublishedBeforeUiFailure)
                {
                    // Allow one clean retry and flag recovery for the next publication.
                    v301LastEvaluatedBar = prevEvaluatedBarTxn;
                    Interlocked.Increment(ref v2957ContextTransactionFailureCount);
                    Interlocked.Exchange(ref v2957ContextRecoveryPending, 1);
                    V237RecordModuleError("V2957_CONTEXT_TRANSACTION", exLive);
                    V2957PublishRuntimeStatus(
                        "FLOWBOOK_CONTEXT_TRANSACTION_FAILED",
                        snap.BarIndex,
                        "ROLLED_BACK=1;ERROR=" + exLive.GetType().Name + ":" + exLive.Message + ";AT=" + V380FirstStackFrame(exLive));
                }
                // The exception is rethrown in both cases, and the finally block still runs after
                // it.
                throw;
            }
            finally
            {
                // A rollback happens for backfill bars or when publication never finished, and
                // otherwise the new state stays live.
                if (v2957TxnHistoricalBackfill
                    || !v2957TxnPublished)
                {
                    // Restore the runtime state for historical backfill bars or unpublished bars.
                    object v2957RollbackRuntimeLock = v355dDepthSync;
                    lock (v2957RollbackRuntimeLock)
                    {
                        unifiedContext = v2957ContextTxnBefore;
                    }
                    strongestEdgeState = v2957EdgeTxnBefore;
                    v221Htf15Ready = v2957R15TxnBefore;
                    v221Htf15TrendSide = v2957R15SideTxnBefore;
                    v221Htf15TrendScore = v2957R15ScoreTxnBefore;
                    v221Htf15Structure = v2957R15StructureTxnBefore;
                    auctionRegimeState = v2957AuctionTxnBefore;
                    acceptanceState = v2957AcceptanceTxnBefore;
                    inventoryState = v2957InventoryTxnBefore;
                    initiativeState = v2957InitiativeTxnBefore;
                    tradeBias = v2957TradeBiasTxnBefore;
                    lastVolumeImpactTag = v2957VolTagTxnBefore;
                    lastVolumeImpactScore = v2957VolScoreTxnBefore;
                    lastVolumeImpactDirection = v2957VolDirTxnBefore;
                    lastVolumeImpactContinuation = v2957VolContTxnBefore;
                    lastVolumeImpactReversalRisk = v2957VolRiskTxnBefore;
                }
                // The processing snapshot is restored on every exit path, including success.
                v251ProcessingSnapshot = prevProcessingSnapshot;
                // Only the call that claimed the research transaction flag releases it.
                if (v2957UsesHistoricalRuntimeState)
                {
                    object v2957ClearTxnLock = v355dDepthSync;
                    lock (v2957ClearTxnLock)
                    {
                        v356fResearchTransactionActive = false;
                    }
                }
                // Release ownership only if this bar still holds it.
                Interlocked.CompareExchange(ref v2957SnapshotProcessingBar, -1, snap.BarIndex);
            }
    }
/// <summary>
/// Caches the running high and low of the last 1 to V252IchiBox78 bars ending at endBar, with array
/// index i holding the window of length i and index 0 unused. The walk stops at the first missing
/// bar or mismatched index. For example, highs 10, 12 and 11 (newest first) give [1]=10, [2]=12,
/// [3]=12.
/// </summary>
private void V281PrepareRanges(int endBar) {
            // The cache is keyed only by endBar, so repeated range lookups on one bar share a
            // single backward walk.
            if (v281PreparedRangeBar == endBar) return;
            v281PreparedRangeBar = endBar;
            // The length is reset before the walk, so a gap right at endBar leaves no range
            // available.
            v281PreparedRangeLength = 0;
            double h = double.MinValue, l = double.MaxValue;
            for (int i = 1; i <= V252IchiBox78; i++) {
                var snap = V301GetSnapshot(endBar - i + 1);
                if (snap == null || snap.BarIndex != endBar - i + 1) break;
                if (snap.High > h) h = snap.High;
                if (snap.Low < l) l = snap.Low;
                v281PreparedRangeHigh[i] = h;
                v281PreparedRangeLow[i] = l;
                v281PreparedRangeLength = i;
            }
        }
        /// <summary>
        /// Returns false when the length is out of range or when fewer contiguous bars than
        /// requested were found, and sets both outputs to NaN in that case.
        /// </summary>
        private bool V281TryPreparedRange(int endBar, int length, out double high, out double low) {
            high = double.NaN; low = double.NaN;
            if (length <= 0 || length > V252IchiBox78) return false;
            V281PrepareRanges(endBar);
            if (v281PreparedRangeLength < length) return false;
            high = v281PreparedRangeHigh[length];
            low = v281PreparedRangeLow[length];
            return true;
        }
        /// <summary>
        /// The midpoint of the cached range: high 105 and low 101 give 103, and NaN comes back when
        /// the range cannot be formed.
        /// </summary>
        private double V281PreparedMidRange(int endBar, int length) {
            double high, low;
            if (!V281TryPreparedRange(endBar, length, out high, out low)) return double.NaN;
            return (high + low) * 0.5;
        }

        /// <summary>
        /// Scans the range directly without the cache and fails on any missing or misindexed bar.
        /// The check on endBar rejects windows that would reach before bar 0.
        /// </summary>
        private bool V252TryRange(int endBar, int length, out double high, out double low)
        {
            high = double.MinValue;
            low = double.MaxValue;
            if (length <= 0 || endBar < length - 1) return false;
            for (int i = 0; i < length; i++)
            {
                var s = V301GetSnapshot(endBar - i);
                if (s == null || s.BarIndex != endBar - i) return false;
                if (s.High > high) high = s.High;
                if (s.Low < low) low = s.Low;
            }
            return high > double.MinValue && low < double.MaxValue;
        }

        private double V252MidRange(int endBar, int length)
        {
            double high, low;
            if (!V252TryRange(endBar, length, out high, out low)) return double.NaN;
            return (high + low) * 0.5;
        }

        /// <summary>
        /// Averages true range in ticks, where true range is the largest of H−L, |H−prevClose| and
        /// |L−prevClose|. Bars without a previous snapshot are skipped rather than failing the
        /// call. For example, H 101, L 100, prevClose 99.5 and TickSize 0.25 give max(1, 1.5, 0.5)
        /// / 0.25 = 6 ticks.
        /// </summary>
        private double V252AtrTicks(int endBar, int length)
        {
            if (TickSize <= 0 || length <= 0) return 0;
            double sum = 0;
            int count = 0;
            for (int i = 0; i < length; i++)
            {
                var s = V301GetSnapshot(endBar - i);
                var prev = V301GetSnapshot(endBar - i - 1);
                if (s == null || prev == null) continue;
                double range = Math.Max(s.High - s.Low, Math.Max(Math.Abs(s.High - prev.Close), Math.Abs(s.Low - prev.Close)));
                sum += range / TickSize;
                count++;
            }
            return count > 0 ? sum / count : 0.0;
        }

        /// <summary>
        /// Empty text, "NA" or anything that will not parse becomes NaN, and parsing always uses
        /// the invariant culture.
        /// </summary>
        private double V252ParseNumber(string value)
        {
            if (string.IsNullOrEmpty(value) || value == "NA") return double.NaN;
            double parsed;
            return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ? parsed : double.NaN;
        }

        /// <summary>
        /// True when the two prices are within the given number of ticks. For example, 2 ticks at
        /// TickSize 0.25 allows a gap of 0.5. NaN input or a missing tick size gives false, and
        /// negative tick counts clamp to 0, which means exact equality.
        /// </summary>
        private bool V252Near(double a, double b, double ticks)
        {
            return !double.IsNaN(a) && !double.IsNaN(b) && TickSize > 0 && Math.Abs(a - b) <= Math.Max(0.0, ticks) * TickSize;
        }

        private void V252WriteLevelEvent(BarOfSnapshot snap, V252IauLevel level, string eventType, string detail)
        {
            // Rows are written only when a writer exists and the bar falls inside the research
            // window, and the counters only rise when a row is written.
            if (v252IauLevelWriter == null || snap == null || level == null || !V250InsideResearchWindow(snap.Time)) return;
            var row = new System.Collections.Generic.List<string>();
            row.Add(V225ResearchSchemaVersion);
            row.Add(v225ResearchRunId);
            row.Add(eventType ?? "NONE");
            row.Add(V225T(snap.Time));
            row.Add(V225D(snap.Time));
            row.Add(V225I(snap.BarIndex));
            row.Add(level.Id);
            row.Add(level.Type);
            row.Add(V225F(level.Price));
            row.Add(V225I(level.ExpectedReactionSide));
            row.Add(V225I(level.CreatedBar));
            row.Add(V225I(level.OriginBar));
            // Age is measured from the creation bar and clamped at 0.
            row.Add(V225I(Math.Max(0, snap.BarIndex - level.CreatedBar)));
            row.Add(V225B(level.Armed));
            row.Add(V225F(level.MaxDistanceTicks));
            row.Add(V225I(level.TouchEpisodes));
            row.Add(V225I(level.FirstTouchBar));
            row.Add(V225I(level.LastTouchBar));
            row.Add(V225I(level.ReactionSide));
            row.Add(level.State ?? "LEVEL_NA");
            row.Add(V225B(level.Active));
            row.Add(detail ?? "NONE");
            // The column order above must match the count passed here for the IAU level schema.
            V225WriteRow(v252IauLevelWriter, row, V410IauLevelColumnCount, "V252_IAU_LEVEL");
            v252IauLevelRows++;
            v252LevelEvents++;
        }

        private void V252WriteAnchorEvent(BarOfSnapshot snap, V252TimeAnchor anchor, string eventType, string detail)
        {
            // Follows the same gating as the level writer, and age is measured from the detection
            // bar, not the anchor bar.
            if (v252TimeAnchorWriter == null || snap == null || anchor == null || !V250InsideResearchWindow(snap.Time)) return;
            int age = Math.Max(0, snap.BarIndex - anchor.DetectionBar);
            var row = new System.Collections.Generic.List<string>();
            row.Add(V225ResearchSchemaVersion);
            row.Add(v225ResearchRunId);
            row.Add(eventType ?? "NONE");
            row.Add(V225T(snap.Time));
            row.Add(V225D(snap.Time));
            row.Add(V225I(snap.BarIndex));
            row.Add(anchor.Id);
            row.Add(anchor.Source);
            row.Add(V225I(anchor.Side));
            row.Add(V225I(anchor.AnchorBar));
            row.Add(V225I(anchor.DetectionBar));
            row.Add(V225F(anchor.Price));
            row.Add(V225I(anchor.T26Bar));
            row.Add(V225I(anchor.T52Bar));
            row.Add(V225I(age));
            // These two flags mark the bars where the anchor's 26-bar and span-B projections fall
            // due.
            row.Add(V225B(snap.BarIndex == anchor.T26Bar));
            row.Add(V225B(snap.BarIndex == anchor.T52Bar));
            row.Add(V225B(anchor.Active));
            row.Add(detail ?? "NONE");
            V225WriteRow(v252TimeAnchorWriter, row, V410MB_PRIO0ANY, "V252_TIME_ANCHOR");
            v252TimeAnchorRows++;
            v252AnchorEvents++;
        }

        private V252IauLevel V252CreateLevel(BarOfSnapshot snap, string type, double price, int expectedSide, int originBar)
        {
            // The price is snapped to the nearest tick, with halves rounded away from zero. For
            // example, 100.13 at TickSize 0.25 is 400.52 ticks, which rounds to 401, giving
            // 100.25.
            if (snap == null || double.IsNaN(price) || price <= 0 || TickSize <= 0) return null;
            int tick = (int)Math.Round(price / TickSize, MidpointRounding.AwayFromZero);
            string safeType = type ?? "NONE";
            // An active level of the same type on the same tick is returned instead of a new one,
            // and the duplicate is counted.
            for (int i = 0; i < v252IauLevels.Count; i++)
            {
                V252IauLevel existing = v252IauLevels[i];
                if (existing != null && existing.Active && string.Equals(existing.Type, safeType, StringComparison.Ordinal) && (int)Math.Round(existing.Price / TickSize, MidpointRounding.AwayFromZero) == tick)
                {
                    v254DuplicateLevelBlocks++;
                    return existing;
                }
            }
            V252IauLevel level = new V252IauLevel();
            // The id counter advances after it is read, so ids run upward from the counter's
            // starting value.
            level.Id = "IAU_L" + (v252NextLevelId++).ToString();
            level.Type = safeType;
            level.Price = tick * TickSize;
            level.ExpectedReactionSide = expectedSide;
            level.CreatedBar = snap.BarIndex;
            level.OriginBar = originBar;
            v252IauLevels.Add(level);
            V252WriteLevelEvent(snap, level, "CREATE", "CAUSAL_DETECTION_BAR|DEDUP_TYPE_PRICE_TICK");
            return level;
        }

        /// <summary>
        /// Walks backward so RemoveAt does not skip entries. Null and inactive levels are removed,
        /// and levels created on this bar wait until the next bar.
        /// </summary>
        private void V252UpdateLevelsBeforeCreate(BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0) return;
            for (int i = v252IauLevels.Count - 1; i >= 0; i--)
            {
                V252IauLevel level = v252IauLevels[i];
                if (level == null) { v252IauLevels.RemoveAt(i); continue; }
                if (!level.Active) { v252IauLevels.RemoveAt(i); continue; }
                if (snap.BarIndex <= level.CreatedBar) continue;

                int age = snap.BarIndex - level.CreatedBar;
                double distTicks = Math.Abs(snap.Close - level.Price) / TickSize;
                // The farthest close distance is kept, and once the close is 12 or more ticks away
                // the level stays armed.
                if (distTicks > level.MaxDistanceTicks) level.MaxDistanceTicks = distTicks;
                if (distTicks >= 12.0) level.Armed = true;

                // A touch means the bar's range reaches within one tick of the level price.
                bool touching = snap.Low <= level.Price + 1.0 * TickSize && snap.High >= level.Price - 1.0 * TickSize;
                string oldState = level.State;
                if (touching)
                {
                    // Only the change into touching starts an episode, so several touching bars in
                    // a row count as one episode.
                    if (!level.WasTouching)
                    {
                        level.TouchEpisodes++;
                        level.LastTouchBar = snap.BarIndex;
                        // The first-touch bar is recorded once, and only after the level has been
                        // armed.
                        if (level.Armed && level.FirstTouchBar < 0) level.FirstTouchBar = snap.BarIndex;
                        // The reaction side follows the close compared with the level, and an
                        // exact close on the level uses the expected side.
                        level.ReactionSide = snap.Close > level.Price ? 1 : (snap.Close < level.Price ? -1 : level.ExpectedReactionSide);
                        // FIRST_TOUCH requires an armed level on its first episode, so any other
                        // touch is labeled RETEST.
                        level.State = (level.Armed && level.TouchEpisodes == 1) ? "FIRST_TOUCH" : "RETEST";
                        V252WriteLevelEvent(snap, level, level.State, "TOUCH_EPISODE");
                    }
                    level.WasTouching = true;
                }
                else
                {
                    level.WasTouching = false;
                    // Acceptance needs a close at least 3 ticks away, so a close between 1 and 3
                    // ticks away leaves the state unchanged.
                    if (snap.Close >= level.Price + 3.0 * TickSize) level.State = "ACCEPT_ABOVE";
                    else if (snap.Close <= level.Price - 3.0 * TickSize) level.State = "ACCEPT_BELOW";
                }

                // State changes are logged only while not touching, because touch transitions were
                // already logged as their own event.
                if (level.State != oldState && !touching)
                    V252WriteLevelEvent(snap, level, "STATE_CHANGE", oldState + "->" + level.State);

                // A level ends after 360 bars or on its 4th touch episode, and CONSUMED takes
                // precedence when both apply.
                if (age > 360 || level.TouchEpisodes >= 4)
                {
                    level.Active = false;
                    level.State = level.TouchEpisodes >= 4 ? "CONSUMED" : "EXPIRED";
                    V252WriteLevelEvent(snap, level, level.State, "LIFECYCLE_END");
                    v252IauLevels.RemoveAt(i);
                }
            }
        }

        private V252TimeAnchor V252AddAnchor(BarOfSnapshot snap, string source, int side, int anchorBar, double price, string patternKey = null)
        {
            // A zero side is rejected. The dedup key joins source, side and anchor bar with the
            // pattern key, or with the detection bar when no pattern key is given.
            if (snap == null || side == 0) return null;
            string safeSource = source ?? "NONE";
            string key = safeSource + "|" + side.ToString() + "|" + anchorBar.ToString() + "|" + (string.IsNullOrEmpty(patternKey) ? snap.BarIndex.ToString() : patternKey);
            V252TimeAnchor existing;
            // An anchor already stored under this key is returned and counted as a duplicate
            // block.
            if (v254TimeAnchorByPattern.TryGetValue(key, out existing) && existing != null)
            {
                v254DuplicateAnchorBlocks++;
                return existing;
            }
            V252TimeAnchor anchor = new V252TimeAnchor();
            anchor.Id = "TAE_A" + (v252NextAnchorId++).ToString();
            anchor.Source = safeSource;
            anchor.PatternKey = key;
            anchor.Side = side;
            anchor.AnchorBar = anchorBar;
            anchor.DetectionBar = snap.BarIndex;
            anchor.Price = price;
            // Both projection bars count forward from the detection bar, not from the anchor bar.
            anchor.T26Bar = snap.BarIndex + 26;
            anchor.T52Bar = snap.BarIndex + V252IchiSpanB;
            v252TimeAnchors.Add(anchor);
            v254TimeAnchorByPattern[key] = anchor;
            V252WriteAnchorEvent(snap, anchor, "CREATE", "ANCHOR_BAR=" + anchorBar.ToString() + "|DETECTION_BAR=" + snap.BarIndex.ToString() + "|PATTERN_KEY=" + key);
            return anchor;
        }

        /// <summary>
        /// The candidate needs every bar within strength on each side to exist and not exceed its
        /// high. An equal high on an earlier bar disqualifies it, so among equal highs only the
        /// earliest can qualify.
        /// </summary>
        private bool V252IsPivotHigh(int candidateBar, int strength)
        {
            var c = V301GetSnapshot(candidateBar);
            if (c == null) return false;
            for (int i = candidateBar - strength; i <= candidateBar + strength; i++)
            {
                if (i == candidateBar) continue;
                var s = V301GetSnapshot(i);
                if (s == null || s.High > c.High || (s.High == c.High && i < candidateBar)) return false;
            }
            return true;
        }

        /// <summary>
        /// The mirror of the pivot-high test for lows, with the same rule that an earlier equal low
        /// wins.
        /// </summary>
        private bool V252IsPivotLow(int candidateBar, int strength)
        {
            var c = V301GetSnapshot(candidateBar);
            if (c == null) return false;
            for (int i = candidateBar - strength; i <= candidateBar + strength; i++)
            {
                if (i == candidateBar) continue;
                var s = V301GetSnapshot(i);
                if (s == null || s.Low < c.Low || (s.Low == c.Low && i < candidateBar)) return false;
            }
            return true;
        }

        private void V252UpdatePivotsAndN(BarOfSnapshot snap, V252IauSnapshot s)
        {
            // The candidate sits 3 bars back, so its 3-bar check uses the bars from snap−6 up to
            // snap, all already closed.
            if (snap == null || s == null || snap.BarIndex < 11) return;
            int candidateBar = snap.BarIndex - 3;
            var candidate = V301GetSnapshot(candidateBar);
            if (candidate == null) return;
            bool high = V252IsPivotHigh(candidateBar, 3);
            bool low = V252IsPivotLow(candidateBar, 3);
            // A bar that qualifies as both a pivot high and a pivot low is skipped.
            if (high && low) return; // ambiguous equal-high/equal-low boundary

            int kind = high ? 1 : (low ? -1 : 0);
            if (kind != 0)
            {
                double price = kind > 0 ? candidate.High : candidate.Low;
                // Pivots alternate in type. A repeated type replaces the last pivot only when it
                // is more extreme and is dropped otherwise, and the list keeps at most 64 pivots.
                if (v252Pivots.Count > 0 && v252Pivots[v252Pivots.Count - 1].Type == kind)
                {
                    V252Pivot last = v252Pivots[v252Pivots.Count - 1];
                    bool more = kind > 0 ? (price > last.Price) : (price < last.Price);
                    if (more)
                    {
                        last.Bar = candidateBar;
                        last.DetectionBar = snap.BarIndex;
                        last.Price = price;
                    }
                }
                else
                {
                    V252Pivot p = new V252Pivot();
                    p.Bar = candidateBar;
                    p.DetectionBar = snap.BarIndex;
                    p.Type = kind;
                    p.Price = price;
                    v252Pivots.Add(p);
                    if (v252Pivots.Count > 64) v252Pivots.RemoveAt(0);
                }
            }

            if (v252Pivots.Count < 3 || TickSize <= 0) return;
            V252Pivot p0 = v252Pivots[v252Pivots.Count - 3];
            V252Pivot p1 = v252Pivots[v252Pivots.Count - 2];
            V252Pivot p2 = v252Pivots[v252Pivots.Count - 1];
            // ATR is floored at one tick so the ratios used for the score never divide by zero.
            double atr = Math.Max(1.0, V252AtrTicks(snap.BarIndex, 14));
            // A bullish N is a low, then a high, then a higher low, and the bearish N mirrors it.
            bool bullPullback = p0.Type < 0 && p1.Type > 0 && p2.Type < 0 && p2.Price > p0.Price;
            bool bearPullback = p0.Type > 0 && p1.Type < 0 && p2.Type > 0 && p2.Price < p0.Price;
            // A break needs a close more than one tick beyond the middle pivot, and each pullback
            // pivot can trigger only once per side.
            bool bullBreak = bullPullback && snap.Close > p1.Price + TickSize && p2.Bar != v252LastNBullPullbackBar;
            bool bearBreak = bearPullback && snap.Close < p1.Price - TickSize && p2.Bar != v252LastNBearPullbackBar;
            if (!bullBreak && !bearBreak) return;

            int side = bullBreak ? 1 : -1;
            double legTicks = Math.Abs(p1.Price - p0.Price) / TickSize;
            double pullbackTicks = Math.Abs(p2.Price - p1.Price) / TickSize;
            double lag = Math.Abs(snap.Close - p1.Price) / TickSize;
            // The score is 52 plus leg/ATR×8 (capped at 18), plus pullback/ATR×6 (capped at
            // V356DMboSameSideEpisodeTicks), plus lag×2 (capped at 16), with a total limit of 100.
            // For example, ATR 10, a 20-tick leg, a 10-tick pullback and a 3-tick lag give
            // 52+16+6+6=80 when the pullback cap is at least 6.
            double score = Math.Min(100.0, 52.0 + Math.Min(18.0, legTicks / atr * 8.0) + Math.Min(V356DMboSameSideEpisodeTicks, pullbackTicks / atr * 6.0) + Math.Min(16.0, lag * 2.0));
            if (bullBreak) v252LastNBullPullbackBar = p2.Bar; else v252LastNBearPullbackBar = p2.Bar;
            v252LastNBar = snap.BarIndex;
            v252LastNSide = side;
            v252LastNScore = score;
            v252LastNTag = side > 0 ? "N_BULL_HL_BREAK" : "N_BEAR_LH_BREAK";
            // The N result is written both to the persistent last-N fields and to the IAU snapshot
            // passed in, with age reset to 0.
            s.NStructureSide = side;
            s.NStructureScore = score;
            s.NStructureAge = 0;
            s.NStructureTag = v252LastNTag;
            // The anchor sits on the pullback pivot's bar at the broken middle-pivot price. Its
            // pattern key is built from the three pivot bars, so the same pattern cannot create a
            // second anchor.
            V252AddAnchor(snap, "N_BREAK", side, p2.Bar, p1.Price, "N:" + p0.Bar.ToString() + ":" + p1.Bar.ToString() + ":" + p2.Bar.ToString());
        }
    }
}
