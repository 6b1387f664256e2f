/*
 * Recovers context snapshots for closed bars in realtime and works out the research and warmup
 * date windows from chart bar timestamps. In realtime, each closed primary bar is armed with a
 * first-seen time. If the main close path has not evaluated the bar after 1500 ms, the pump tries
 * three sources in order: a native volumetric snapshot, a remembered live-tape snapshot, then a
 * primary OHLC snapshot. The chosen snapshot goes through enrichment, context preparation and the
 * ready-snapshot processor, and publication is confirmed by reading v2957LastPublishedContextBar.
 * Outside realtime, a persistent cursor walks closed bars, up to 16 per call, and gives up on a
 * bar only after repeated failed publishes. The research window code resolves trading-day
 * boundaries and an end anchor, then derives the start, coverage flags and warmup seed once,
 * cached behind resolved flags.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Data;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// The result is READY only when the truth, outcome, edge and setup checks all pass. The
        /// structure check is reported but never affects READY. Example: known truth source,
        /// non-empty BestR, an edge state other than NO_EDGE, structure STRUCT_NA and a real setup
        /// class give "READY|BT=1|OUT=1|EDGE=1|STRUCT=0|SETUP=1".
        /// </summary>
        private string V2ADiscoveryReady(
            string btTruth,
            string outcome,
            string edgeQ2,
            V1XResearchContext v1x,
            string setupClass)
        {
            bool hasTruth = V202Field(btTruth, "TruthSource") != "A_UNKNOWN";
            bool hasOutcome = V202Field(outcome, "BestR") != "";
            bool hasEdge = V202Field(edgeQ2, "State") != "NO_EDGE";
            // A null research context, or an empty or STRUCT_NA structure state, counts as no
            // structure.
            bool hasStructure = v1x != null && !string.IsNullOrEmpty(v1x.StructureState) && v1x.StructureState != "STRUCT_NA";
            // The baseline context class counts as no setup, the same as null or empty.
            bool hasSetup = !string.IsNullOrEmpty(setupClass) && setupClass != "RESEARCH_BASELINE_CONTEXT";
            return (hasTruth && hasOutcome && hasEdge && hasSetup ? "READY" : "PARTIAL")
                + "|BT=" + (hasTruth ? "1" : "0")
                + "|OUT=" + (hasOutcome ? "1" : "0")
                + "|EDGE=" + (hasEdge ? "1" : "0")
                + "|STRUCT=" + (hasStructure ? "1" : "0")
                + "|SETUP=" + (hasSetup ? "1" : "0");
        }

        /// <summary>
        /// Null or empty input becomes NONE. CR and LF become spaces and semicolons become commas,
        /// so a detail string such as "CALLER=x;ERROR=y" is published as "CALLER=x,ERROR=y". The
        /// result is capped at 320 characters.
        /// </summary>
        private string V2957CleanRuntimeStatusDetail(string value)
        {
            string clean = string.IsNullOrEmpty(value) ? "NONE" : value;
            clean = clean.Replace("\r", " ").Replace("\n", " ").Replace(";", ",");
            if (clean.Length > 320)
                return clean.Substring(0, 320);
            return clean;
        }

        private void V2957PublishRuntimeStatus(string status, int barIndex, string detail)
        {
            // Outside realtime, only statuses that V410IsLifecycleStatus accepts are published;
            // everything else is dropped silently.
            if (State != State.Realtime && !V410IsLifecycleStatus(status))
                return;
            // Interlocked increment gives each published snapshot a distinct, increasing version
            // even when publishers race.
            int version = (int)Interlocked.Increment(ref v2957ContextStatusVersion);
            // DateTime ticks are 100 ns units, so subtracting the epoch offset in
            // V412H2UnixEpochTicks and multiplying by 100 gives nanoseconds since that epoch.
            AKTradeCoreSharedBus.PublishRuntimeStatus(new AKTradeCoreRuntimeStatusSnapshot
            {
                Version = version,
                SourceUtcNs = (DateTime.UtcNow.Ticks - V412H2UnixEpochTicks) * 100L,
                BarIndex = barIndex,
                ProducerRunId = v218TransportRunId,
                TransportKey = v218TransportKey,
                Status = status,
                Detail = V2957CleanRuntimeStatusDetail(detail)
            });
        }

        /// <summary>
        /// Shields callers from any exception thrown by the fallback pump. A failure is recorded as
        /// a module error and published as a status tagged with the caller name. The bar index
        /// reported is the previous bar, or -1 when CurrentBar is zero or negative.
        /// </summary>
        private void V2957SafePumpRealtimeContextFallback(string caller)
        {
            try
            {
                V2956PumpRealtimeContextFallback();
            }
            catch (Exception ex)
            {
                V237RecordModuleError("V2957_CONTEXT_RECOVERY_PUMP", ex);
                V2957PublishRuntimeStatus("FLOWBOOK_CONTEXT_RECOVERY_PUMP_FAILED",
                    CurrentBar > 0 ? CurrentBar - 1 : -1,
                    "CALLER=" + caller + ";ERROR=" + ex.GetType().Name + ":" + ex.Message);
            }
        }
        /// <summary>
        /// Keeps a live-built snapshot per closed bar, for the pump to use as its second source.
        /// Null snapshots, negative indexes and bars already evaluated by v301LastEvaluatedBar are
        /// ignored.
        /// </summary>
        private void V2956RememberRealtimeContextFallbackSnapshot(BarOfSnapshot snap)
        {
            if (snap == null || snap.BarIndex < 0 || snap.BarIndex <= v301LastEvaluatedBar)
                return;

            // Context fallback is a recovery item, never a live footprint truth update.
            snap.DeltaReliable = false;
            // An existing DeltaSource is kept; only an empty one gets the live-tape fallback tag.
            if (string.IsNullOrEmpty(snap.DeltaSource))
                snap.DeltaSource = "LIVE_TAPE_CONTEXT_FALLBACK";

            // Indexer assignment replaces any earlier snapshot stored for the same bar.
            v2956RealtimeContextFallbackSnapshots[snap.BarIndex] = snap;
            // Trimming starts only past 8 entries and removes keys below CurrentBar - 4. With
            // CurrentBar 100, keys under 96 go. If every key is at or above that bound, the map
            // can stay larger than 8.
            if (v2956RealtimeContextFallbackSnapshots.Count > 8)
            {
                int minKeep = Math.Max(0, CurrentBar - 4);
                // ToList copies the keys first, so removal does not modify the dictionary while it
                // is being enumerated.
                foreach (int d in v2956RealtimeContextFallbackSnapshots.Keys.Where(x => x < minKeep).ToList())
                    v2956RealtimeContextFallbackSnapshots.Remove(d);
            }
        }

        /// <summary>
        /// Starts the grace timer for a closed bar. Bars below BarsRequiredToPlot and bars already
        /// evaluated are skipped. Re-arming the same bar keeps its original first-seen time, so the
        /// age measured by the pump keeps growing across calls.
        /// </summary>
        private void V2956ArmRealtimeContextFallback(int closedBar)
        {
            if (closedBar < BarsRequiredToPlot || closedBar <= v301LastEvaluatedBar)
                return;
            if (v2956RealtimeContextFallbackBar == closedBar)
                return;

            v2956RealtimeContextFallbackBar = closedBar;
            v2956RealtimeContextFallbackFirstSeenUtcTicks = DateTime.UtcNow.Ticks;
        }

        private void V2956CaptureRealtimeContextFallbackSnapshot()
        {
            // Only realtime primary-series calls with native volumetric history enabled and
            // present, and at least one closed bar, take part.
            if (State != State.Realtime || BarsInProgress != 0 || !UseNativeVolumetricHistory || !hasVolumetric || CurrentBar < 1)
                return;

            int closedBar = CurrentBar - 1;
            V2956ArmRealtimeContextFallback(closedBar);

            // The primary OnBarClosed path owns snapshots during the grace window.
            // Once it has completed the bar, the background pump below must not rescore it.
            if (liveBarIndex != closedBar || closedBar <= v301LastEvaluatedBar)
                return;

            // The snapshot is built only while the live bar index still points at the just-closed
            // bar, so it reflects that bar's live tape.
            BarOfSnapshot snap = BuildLiveSnapshot(closedBar, false);
            V2956RememberRealtimeContextFallbackSnapshot(snap);
        }

        /// <summary>
        /// Returns an existing reliable snapshot for the bar if there is one. Otherwise it tries to
        /// rebuild the bar from the newest volumetric series bars. Any failed precondition, no
        /// match, or an exception gives null. The bar must be strictly below CurrentBar, that is,
        /// already closed.
        /// </summary>
        private BarOfSnapshot V2956TryBuildClosedNativeContextSnapshot(int primaryBarIndex)
        {
            if (primaryBarIndex < 0 || primaryBarIndex >= CurrentBar || !hasVolumetric || ofVolumetricBip <= 0
                || CurrentBars == null || ofVolumetricBip >= CurrentBars.Length
                || CurrentBars[ofVolumetricBip] < 0 || volBars == null || volBars.Volumes == null)
                return null;

            BarOfSnapshot directSnap = null;
            // A stored snapshot is reused only when DeltaReliable is set; an unreliable one still
            // triggers a volumetric rebuild.
            if (snapshots != null && snapshots.TryGetValue(primaryBarIndex, out directSnap)
                && directSnap != null && directSnap.DeltaReliable)
                return directSnap;

            try
            {
                int latestNative = CurrentBars[ofVolumetricBip];
                // At most four volumetric bars are checked (back 0 to 3), fewer near the start.
                // With latestNative 2, backs 0, 1 and 2 are checked.
                int maxBack = Math.Min(3, latestNative);
                for (int back = 0; back <= maxBack; back++)
                {
                    int nativeIndex = latestNative - back;
                    if (nativeIndex < 0 || nativeIndex >= volBars.Volumes.Length)
                        continue;
                    // Times uses bars-ago indexing, so back matches nativeIndex = latestNative -
                    // back. Only a volumetric bar whose time maps to the requested primary bar is
                    // used.
                    if (GetPrimaryBarIndex(Times[ofVolumetricBip][back]) != primaryBarIndex)
                        continue;

                    BarOfSnapshot recovered = V356EBuildVolumetricSnapshot(nativeIndex, back, primaryBarIndex);
                    if (recovered != null)
                        return recovered;
                }
            }
            catch (Exception ex)
            {
                V237RecordModuleError("V2956_NATIVE_CONTEXT_RECOVERY", ex);
            }
            return null;
        }

        /// <summary>
        /// Pushes a fallback snapshot through the same finalize path as a normal bar. It returns
        /// true only when publication of this bar is confirmed. The snapshot is stored in snapshots
        /// and the volume filter cache before enrichment, so a false return still leaves it stored.
        /// </summary>
        private bool V2956FinalizeRealtimeContextFallback(BarOfSnapshot snap, string source)
        {
            if (snap == null || snap.BarIndex < 0 || snap.BarIndex <= v301LastEvaluatedBar)
                return false;

            bool nativeContextSource = string.Equals(source, "VOLUMETRIC_RECOVERY", StringComparison.Ordinal);
            // Only volumetric recovery keeps its own reliability flag and source. Live-tape and
            // OHLC sources are forced unreliable and tagged with the source name.
            if (!nativeContextSource)
            {
                snap.DeltaReliable = false;
                snap.DeltaSource = source;
            }

            snapshots[snap.BarIndex] = snap;
            V370UpdateVolumeFilterCache(snap);

            // Bars already in akNativeExFinalizedBars skip the enrichment call through
            // short-circuit evaluation. If enrichment fails, processing and publication do not
            // happen.
            bool enrichOk = akNativeExFinalizedBars.Contains(snap.BarIndex) || AKNFinalizeEnrichmentOnce(snap, source);
            if (!enrichOk)
                return false;

            // Exact native footprint may repair signal truth. OHLC-derived context cannot change
            // event edges, but it must still populate context telemetry so EdgeQ2/UN/Headline agree
            // with score metadata when native footprint levels are unavailable.
            AKNPrepareSnapshotContext(snap, nativeContextSource, true);
            V410PubNote(snap, source);
            V301ProcessReadySnapshot(snap);

            // The publish marker is read with Volatile after processing. A match with this bar is
            // the only proof of success.
            bool published = Volatile.Read(ref v2957LastPublishedContextBar) == snap.BarIndex;
            if (published)
            {
                // On success the counter rises and this bar's remembered snapshot and armed timer
                // are cleared, so the pump does not pick it up again.
                Interlocked.Increment(ref v2956RealtimeContextFallbackCount);
                v2956RealtimeContextFallbackSnapshots.Remove(snap.BarIndex);
                v2956RealtimeContextFallbackBar = -1;
                v2956RealtimeContextFallbackFirstSeenUtcTicks = 0;
            }
            return published;
        }

        /// <summary>
        /// Runs the grace-window recovery for the latest closed bar on every primary realtime call.
        /// </summary>
        private void V2956PumpRealtimeContextFallback()
        {
            if (State != State.Realtime || BarsInProgress != 0 || !UseNativeVolumetricHistory || !hasVolumetric || CurrentBar < 1)
                return;

            int closedBar = CurrentBar - 1;
            // If the close path has already evaluated the bar, its remembered snapshot and timer
            // are discarded and nothing is recovered.
            if (closedBar <= v301LastEvaluatedBar)
            {
                v2956RealtimeContextFallbackSnapshots.Remove(closedBar);
                if (v2956RealtimeContextFallbackBar == closedBar)
                {
                    v2956RealtimeContextFallbackBar = -1;
                    v2956RealtimeContextFallbackFirstSeenUtcTicks = 0;
                }
                return;
            }

            V2956ArmRealtimeContextFallback(closedBar);
            // Age is zero if the timer is unset, and otherwise is measured in milliseconds from
            // first-seen (10,000 ticks per ms). Armed at time t, a call at t+1.2 s returns early;
            // a call at t+1.6 s proceeds.
            long ageMs = v2956RealtimeContextFallbackFirstSeenUtcTicks <= 0
                ? 0
                : (DateTime.UtcNow.Ticks - v2956RealtimeContextFallbackFirstSeenUtcTicks) / TimeSpan.TicksPerMillisecond;
            if (ageMs < 1500)
                return;

            BarOfSnapshot snap = V2956TryBuildClosedNativeContextSnapshot(closedBar);
            string source = "VOLUMETRIC_RECOVERY";
            if (snap == null)
            {
                // The second source is the live-tape snapshot remembered by the capture method.
                // TryGetValue leaves snap null when none exists.
                v2956RealtimeContextFallbackSnapshots.TryGetValue(closedBar, out snap);
                source = "LIVE_TAPE_CONTEXT_FALLBACK";
            }
            if (snap == null)
            {
                // The last resort is a primary OHLC snapshot. The lookup fallback is noted for
                // telemetry before finalizing.
                snap = V202BuildPrimaryFallbackSnapshot(closedBar);
                V428NoteLookupFallback(closedBar, snap);
                source = "PRIMARY_OHLC_CONTEXT_FALLBACK";
            }

            if (!V2956FinalizeRealtimeContextFallback(snap, source))
            {
                // Never return context-only bars into live footprint truth.
                v2956RealtimeContextFallbackFirstSeenUtcTicks = DateTime.UtcNow.Ticks;
            }
        }

        /// <summary>
        /// Works in three modes. Realtime with volumetric data only reports coverage and arms the
        /// grace timer. Non-realtime with volumetric data advances the historical pump cursor.
        /// Without volumetric data, one target bar is processed directly.
        /// </summary>
        private void V301LiveCleanUpdate()
        {
            // Runs on BarsInProgress 0 only, once enough bars exist for the MBO lookback.
            if (!v301EnableLiveClean || BarsInProgress != 0 || CurrentBar < BarsRequiredToPlot + V410MboN)
                return;

            // ==================================================
            // v380 PUMP: con ventana OF activa, recorrer barras ya cerradas no
            // publicadas (pump cursor).
            // Catch-up incremental: nunca mas de 16 barras por tick; el cursor
            // persiste entre ticks y va cerrando huecos.
            // ==================================================
            if (UseNativeVolumetricHistory && hasVolumetric)
            {
                if (State == State.Realtime)
                {
                    // The coverage target is fixed to the last closed bar the first time realtime
                    // is reached; later counts are measured against it.
                    if (v384HistoricalCoverageTargetBar < 0)
                        v384HistoricalCoverageTargetBar = CurrentBar - 1;
                    int startB = BarsRequiredToPlot + V410MboN;
                    // Example: BarsRequiredToPlot 20 and V410MboN 10 give a start of 30. A target
                    // of 99 expects 70 bars; with 68 published, 2 are missing.
                    long expectedClosed = Math.Max(0, v384HistoricalCoverageTargetBar - startB + 1);
                    long publishedClosed = Interlocked.Read(ref v384HistoricalPublishedContextCount);
                    long missingClosed = Math.Max(0L, expectedClosed - publishedClosed);
                    // Complete also requires that the last published bar has reached the target,
                    // not just that the counts match.
                    bool coverageComplete = missingClosed == 0
                        && Volatile.Read(ref v2957LastPublishedContextBar) >= v384HistoricalCoverageTargetBar;
                    string status = "EXPECTED=" + expectedClosed
                        + ";PUBLISHED=" + publishedClosed
                        + ";MISSING=" + missingClosed
                        + ";TARGET_BAR=" + v384HistoricalCoverageTargetBar
                        + ";LAST_PUBLISHED_BAR=" + Volatile.Read(ref v2957LastPublishedContextBar)
                        + ";PUMPED=" + v380HistoricalPumpCount
                        + ";GIVEUP=" + v380PumpGiveUpCount
                        + ";ENRICH_FALSE=" + v380PumpEnrichFalseCount
                        + ";COVERAGE_COMPLETE=" + (coverageComplete ? "1" : "0");
                    // The status is republished only when its text changes, so identical coverage
                    // is not sent on every tick. Its semicolons are turned into commas by the
                    // detail cleaner.
                    if (!string.Equals(status, v384LastCoverageStatus, StringComparison.Ordinal))
                    {
                        v384LastCoverageStatus = status;
                        V2957PublishRuntimeStatus("HISTORICAL_PUMP_COVERAGE", CurrentBar, status);
                    }
                    // This handler is subscribed to BarsInProgress 0. Do not let the
                    // secondary context pump wait for OnBarClosed: realtime runs keep
                    // receiving live sub-ticks while the just-closed base bar is still
                    // the current bar, and the primary panel must freeze as soon as the
                    // late native footprint reaches the installed grace window.
                    V2956ArmRealtimeContextFallback(CurrentBar - 1);
                    return;
                }

                int latestClosed = CurrentBar - 1;
                int startBar = BarsRequiredToPlot + V410MboN; // arranque canonico unico
                // The cursor never starts before the canonical start bar or at or below a bar
                // already evaluated.
                if (v380HistoricalPumpCursor < startBar) v380HistoricalPumpCursor = startBar;
                if (v380HistoricalPumpCursor <= v301LastEvaluatedBar) v380HistoricalPumpCursor = v301LastEvaluatedBar + 1;

                // Catch historico: en historico/replay el tick mantiene orden secuencial.
                int processedClosedBars = 0;
                // The post-increment caps each call at 16 iterations. Skipped bars count toward
                // the cap too.
                while (v380HistoricalPumpCursor <= latestClosed && processedClosedBars++ < 16)
                {
                    int hb = v380HistoricalPumpCursor;
                    // The close path may have evaluated this bar since the cursor was set; such
                    // bars are stepped over.
                    if (hb <= v301LastEvaluatedBar)
                    {
                        v380HistoricalPumpCursor++;
                        continue;
                    }

                    BarOfSnapshot hsnap = null;
                    if (snapshots != null)
                        snapshots.TryGetValue(hb, out hsnap);
                    // When no stored snapshot exists, the primary fallback snapshot is built,
                    // assigned to hsnap inside the call, and noted for telemetry.
                    if (hsnap == null)
                        V428NoteLookupFallback(hb, hsnap = V202BuildPrimaryFallbackSnapshot(hb));
                    if (hsnap == null)
                    {
                        v380HistoricalPumpCursor++;
                        continue;
                    }

                    // Snapshots without exact footprint data are forced unreliable and tagged as
                    // historical context fallback before processing.
                    if (!V383HasExactFootprint(hsnap))
                    {
                        hsnap.DeltaReliable = false;
                        hsnap.DeltaSource = "HISTORICAL_CONTEXT_FALLBACK";
                    }

                    // Infra-audit P0-3: pump must verify publish, not just call Process.
                    bool published = false;
                    try
                    {
                        // V386 P0-A: si el enrich no finaliza, el pump lo registra
                        // explicitamente (V381_PUMP_ENRICH_FALSE) y sigue procesando;
                        // el cursor solo avanza cuando la publicacion se verifica.
                        if (!AKNFinalizeEnrichmentOnce(hsnap, "HISTORICAL_CONTEXT_FALLBACK")
                            && !akNativeExFinalizedBars.Contains(hb))
                        {
                            v380PumpEnrichFalseCount++;
                            V237RecordModuleError("V381_PUMP_ENRICH_FALSE",
                                new InvalidOperationException("bar=" + hb + ";enrich_false_total=" + v380PumpEnrichFalseCount));
                        }
                        AKNPrepareSnapshotContext(hsnap, false, true);
                        V410PubNote(hsnap, "V380_PUMP");
                        V301ProcessReadySnapshot(hsnap);
                        // V2.9.57: la publicacion se verifica contra v2957LastPublishedContextBar.
                        published = Volatile.Read(ref v2957LastPublishedContextBar) == hb;
                        if (published) v380HistoricalPumpCount++;
                    }
                    catch (Exception pEx)
                    {
                        // V410-bugfix: un throw aqui es el foco del freeze:
                        // observabilidad explicita, seccion critica preservada.
                        V237RecordModuleError("V380_HISTORICAL_PUMP", pEx);
                    }

                    // A confirmed publish advances the cursor and clears retry state, and the loop
                    // moves straight on to the next bar.
                    if (published)
                    {
                        v380HistoricalPumpCursor++;
                        v380PumpRetryBar = -1;
                        v380PumpRetryCount = 0;
                        // Sigue el loop: el pump va a la velocidad de la carga.
                    }
                    else
                    {
                        // Each bar gets three attempts across calls. The first and second failures
                        // break out so the next call retries; the third advances the cursor and
                        // counts a give-up.
                        if (v380PumpRetryBar != hb) { v380PumpRetryBar = hb; v380PumpRetryCount = 0; }
                        if (++v380PumpRetryCount <= 2)
                            break; // reintento rapido en el siguiente tick

                        v380HistoricalPumpCursor++; // gave up -> a la cola
                        v380PumpGiveUpCount++;
                        V237RecordModuleError("V382_PUMP_BAR_GAVE_UP",
                            new InvalidOperationException("bar=" + hb + ";giveup_total=" + v380PumpGiveUpCount));
                        v380PumpRetryBar = -1;
                        v380PumpRetryCount = 0;
                    }
                }
                return;
            }

            // Sin ventana OF el indicador procesa en vivo la barra CERRADA mas
            // reciente; fuera de realtime, la barra actual.
            int targetBar = State == State.Realtime ? CurrentBar - 1 : CurrentBar;
            if (targetBar < BarsRequiredToPlot) return;
            BarOfSnapshot psnap = V301GetSnapshot(targetBar);
            // V410-3: el enriquecimiento live-select antes de process.
            V410PubNote(psnap, "PRIMARY_PIPELINE");
            V301ProcessReadySnapshot(psnap);
        }

        private void V237UpdateRepairedIndependentEngines(BarOfSnapshot snap)
        {
            // Recomputes the volume-impact engine and the BT sequence fields on unifiedContext
            // from the snapshot. Nothing happens when either the snapshot or the context is null.
            if (snap == null || unifiedContext == null) return;
            // v2.4: edge can arrive later via rebaseline/OF upgrade; keep dependent engines current.
            string edge = unifiedContext.EdgeTag ?? "NO_EDGE";
            // The lower and upper sides are each true when either the edge tag or the V132
            // location class marks that extreme; a null edge tag is treated as NO_EDGE.
            bool lowerSide = IsLowerLevelTag(edge) || unifiedContext.V132LocationClass == "LOWER_EXT";
            bool upperSide = IsUpperLevelTag(edge) || unifiedContext.V132LocationClass == "UPPER_EXT";
            UpdateVolumeImpactEngineV27(snap, lowerSide, upperSide);
            double bts;
            int btsSide;
            double btsVol;
            string btsState = V1XBTSequenceState(snap, out bts, out btsSide, out btsVol);
            unifiedContext.V1XBTSequenceState = btsState;
            unifiedContext.V1XBTSequenceScore = bts;
            unifiedContext.V1XBTSequenceSide = btsSide;
            unifiedContext.V1XBTSequenceVolume = btsVol;
        }

        // ==================================================
        // v2.8.2-V281A COVERAGE LIFECYCLE
        // ==================================================
        //
        // CHART LOAD / RELOAD:
        //   v281 resolves the fixed research interval from chart bar timestamps,
        //   not from DateTime.Now. A run ending on an observed trading day
        //   is semantically incomplete until a later trading day appears in data.
        //
        // INCOMPLETE COVERAGE:
        //   When ResearchWindowEnd has not been followed by another loaded trading
        //   day, the requested start is kept deterministically. A newer start
        //   can be used when the loaded data does not cover the requested one,
        //   but the period remains marked incomplete.
        // ==================================================

        private DateTime V281PreviousDistinctTradingDay(int lastIndex, DateTime lastObservedTradingDay)
        {
            // Finds the latest trading day before lastObservedTradingDay. It steps back 60 bars at
            // a time while still on that day, then scans single bars within the last 60-bar span.
            // The search covers at most 20000 bars and gives MinValue when no earlier day is
            // found.
            if (Bars == null || lastIndex <= 0 || lastObservedTradingDay == DateTime.MinValue)
                return DateTime.MinValue;

            int i = lastIndex - 1;
            int minScan = Math.Max(0, lastIndex - 20000);
            // Empty-body loop. Example: lastIndex 1000 with the day starting at 870. The coarse
            // steps visit 999, 939, 879 and 819, and stop at 819.
            for (; i >= minScan && GetDayKey(Bars.GetTime(i)) == lastObservedTradingDay; i -= 60) { }
            if (i < minScan) return DateTime.MinValue;

            // Continuing the example, the fine scan runs from 879 down to 819. Bars 879 to 870 are
            // the same day, so 869 is returned as the previous day.
            for (int j = Math.Min(lastIndex - 1, i + 60); j >= Math.Max(minScan, i); j--)
            {
                DateTime d = GetDayKey(Bars.GetTime(j));
                // The strict less-than comparison also rejects MinValue day keys.
                if (d != DateTime.MinValue && d < lastObservedTradingDay)
                    return d;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Returns every coverage field to its empty state, including the seen-day set, so the next
        /// research init starts from chart data only.
        /// </summary>
        private void V281ResetCoverageLifecycleBeforeResearchInit()
        {
            v281FirstLoadedTradingDay = DateTime.MinValue;
            v281LastObservedTradingDay = DateTime.MinValue;
            v281LastCompletedTradingDay = DateTime.MinValue;
            v281RequestedResearchEndTradingDay = DateTime.MinValue;
            v281LastResearchTradingDay = DateTime.MinValue;
            v281ResearchEndTradingDayComplete = false;
            v281ObservedTradingDayAfterRequestedEnd = false;
            v281DistinctLoadedTradingDays = 0;
            v281LoadedTradingDaysSeen.Clear();
            v281CoverageDetail = "PREINIT_RESET";
            v281CoverageInvariantRepairs = 0;
            v281CoverageInvariantStatus = "PREINIT_RESET";
        }

        // V2.8.3: defensive coverage invariant. If the resolved boundaries are missing,
        // the research window is resolved again and the repair is counted. Status reports
        // the state honestly and never claims COMPLETE unless the invariant can actually
        // be proven.
        private void V281EnsureFinalCoverageInvariant()
        {
            // The window counts as resolved only with the resolved flag set and both loaded
            // boundaries known, plus a requested end day when the window is enabled.
            bool resolved = v250ResearchWindowResolved
                && v281FirstLoadedTradingDay != DateTime.MinValue
                && v281LastObservedTradingDay != DateTime.MinValue
                && (ResearchWindowCalendarDays <= 0 || v281RequestedResearchEndTradingDay != DateTime.MinValue);

            if (!resolved)
            {
                // Clearing the flag is required because V250ResolveResearchWindow returns
                // immediately while it is set.
                v250ResearchWindowResolved = false;
                V250ResolveResearchWindow();
                v281CoverageInvariantRepairs++;
            }

            bool nowResolved = v250ResearchWindowResolved
                && v281FirstLoadedTradingDay != DateTime.MinValue
                && v281LastObservedTradingDay != DateTime.MinValue
                && (ResearchWindowCalendarDays <= 0 || v281RequestedResearchEndTradingDay != DateTime.MinValue);

            // A disabled window counts as complete regardless of the end-day flag.
            bool coverageComplete = ResearchWindowCalendarDays <= 0 || v281ResearchEndTradingDayComplete;

            // Statuses are checked in order: unresolved, then resolved but incomplete, then
            // complete. Complete is split into repaired or stable by the repair count.
            if (!nowResolved)
                v281CoverageInvariantStatus = "FINAL_UNRESOLVED";
            else if (!coverageComplete)
                v281CoverageInvariantStatus = "FINAL_RESOLVED_INCOMPLETE";
            else
                v281CoverageInvariantStatus = v281CoverageInvariantRepairs > 0 ? "FINAL_REPAIRED_COMPLETE" : "FINAL_STABLE_COMPLETE";
        }

        /// <summary>
        /// Sets the first and last loaded trading days from the day keys of the first and last
        /// primary bars. The last completed day comes from the backward scan. Boundaries assigned
        /// before an exception keep their values, and the detail names the exception type.
        /// </summary>
        private void V281ResolveLoadedTradingDayCoverage()
        {
            v281FirstLoadedTradingDay = DateTime.MinValue;
            v281LastObservedTradingDay = DateTime.MinValue;
            v281LastCompletedTradingDay = DateTime.MinValue;
            v281DistinctLoadedTradingDays = 0;

            try
            {
                int lastIndex = Bars == null ? -1 : Bars.Count - 1;
                if (lastIndex < 0)
                {
                    v281CoverageDetail = "NO_PRIMARY_BARS";
                    return;
                }

                v281FirstLoadedTradingDay = GetDayKey(Bars.GetTime(0));
                v281LastObservedTradingDay = GetDayKey(Bars.GetTime(lastIndex));
                v281LastCompletedTradingDay = V281PreviousDistinctTradingDay(lastIndex, v281LastObservedTradingDay);
                v281CoverageDetail = "TRADING_DAY_BOUNDARIES_RESOLVED";
            }
            catch (Exception ex)
            {
                v281CoverageDetail = "TRADING_DAY_RESOLVE_ERROR_" + ex.GetType().Name;
            }
        }

        private DateTime V281ResolveResearchWindowEndDate(DateTime firstLoadedTradingDay, DateTime lastObservedTradingDay, DateTime lastCompletedTradingDay)
        {
            // Whitespace-only anchors become empty, and keywords are matched without regard to
            // case.
            string raw = string.IsNullOrWhiteSpace(ResearchWindowEndAnchor) ? string.Empty : ResearchWindowEndAnchor.Trim();
            string key = raw.ToUpperInvariant();

            v275RequestedResearchEndDate = DateTime.MinValue;
            // Defaults assume the automatic policy; each branch below overwrites what applies to
            // it.
            v275ResolvedResearchEndDate = lastCompletedTradingDay != DateTime.MinValue ? lastCompletedTradingDay : lastObservedTradingDay;
            v275FixedResearchEndApplied = false;
            v275ResearchWindowAnchorPolicy = "AUTO_LAST_COMPLETED_TRADING_DAY";
            v275ResearchWindowEndParseStatus = "AUTO";

            // The live keywords end the window on the last observed day. They fall back to the
            // last completed day, then the first loaded day, and are always marked incomplete.
            if (key == "LIVE_CURRENT_DAY" || key == "CURRENT_DAY" || key == "LAST_OBSERVED_DAY")
            {
                DateTime liveDay = lastObservedTradingDay != DateTime.MinValue ? lastObservedTradingDay : (lastCompletedTradingDay != DateTime.MinValue ? lastCompletedTradingDay : firstLoadedTradingDay);
                v281RequestedResearchEndTradingDay = liveDay;
                v281ResearchEndTradingDayComplete = false;
                v281ObservedTradingDayAfterRequestedEnd = false;
                v275ResolvedResearchEndDate = liveDay;
                v275FixedResearchEndApplied = true;
                v275ResearchWindowAnchorPolicy = "LIVE_CURRENT_DAY_CHART_OBSERVATION";
                v275ResearchWindowEndParseStatus = "LIVE_CURRENT_DAY_INCOMPLETE_ALLOWED_FOR_CHART";
                return liveDay;
            }

            // The automatic and last-completed keywords use the last completed day, or the first
            // loaded day when there is none. Only the first case is marked complete.
            if (string.IsNullOrEmpty(key) || key == "AUTO" || key == "LAST_COMPLETE_DAY" || key == "LAST_COMPLETED_DAY")
            {
                DateTime auto = lastCompletedTradingDay != DateTime.MinValue ? lastCompletedTradingDay : firstLoadedTradingDay;
                v281RequestedResearchEndTradingDay = auto;
                v281ResearchEndTradingDayComplete = lastCompletedTradingDay != DateTime.MinValue;
                v281ObservedTradingDayAfterRequestedEnd = lastObservedTradingDay > auto;
                v275ResolvedResearchEndDate = auto;
                v275FixedResearchEndApplied = true;
                v275ResearchWindowAnchorPolicy = key.StartsWith("LAST_") ? "LAST_COMPLETED_TRADING_DAY" : "AUTO_LAST_COMPLETED_TRADING_DAY";
                v275ResearchWindowEndParseStatus = v281ResearchEndTradingDayComplete ? "TRADING_DAY_COMPLETE" : "NO_COMPLETED_TRADING_DAY";
                return auto;
            }

            string[] formats = new[] { "yyyy-MM-dd", "yyyyMMdd", "yyyy/MM/dd" };
            DateTime parsed;
            // Explicit dates use three formats in the invariant culture. They are complete only
            // when the last completed day reaches the date and a later day was observed. A date
            // equal to the last observed day is therefore incomplete.
            if (DateTime.TryParseExact(raw, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                parsed = parsed.Date;
                v275RequestedResearchEndDate = parsed;
                v281RequestedResearchEndTradingDay = parsed;
                v281ObservedTradingDayAfterRequestedEnd = lastObservedTradingDay > parsed;
                v281ResearchEndTradingDayComplete = lastCompletedTradingDay >= parsed && v281ObservedTradingDayAfterRequestedEnd;
                v275ResolvedResearchEndDate = parsed;
                v275FixedResearchEndApplied = true;
                v275ResearchWindowAnchorPolicy = "EXPLICIT_TRADING_DAY";
                v275ResearchWindowEndParseStatus = v281ResearchEndTradingDayComplete ? "EXPLICIT_COMPLETE" : "EXPLICIT_INCOMPLETE_LOAD_NEXT_TRADING_DAY";
                return parsed;
            }

            // Unparseable input uses the automatic end rule. The fixed-end flag and resolved end
            // date keep the defaults set above.
            DateTime fallback = lastCompletedTradingDay != DateTime.MinValue ? lastCompletedTradingDay : firstLoadedTradingDay;
            v281RequestedResearchEndTradingDay = fallback;
            v281ResearchEndTradingDayComplete = lastCompletedTradingDay != DateTime.MinValue;
            v281ObservedTradingDayAfterRequestedEnd = lastObservedTradingDay > fallback;
            v275ResearchWindowAnchorPolicy = "INVALID_FALLBACK_LAST_COMPLETED_TRADING_DAY";
            v275ResearchWindowEndParseStatus = "INVALID_INPUT";
            return fallback;
        }

        private void V250ResolveResearchWindow()
        {
            // The result is cached; a recompute needs the flag cleared first, as the invariant
            // check does.
            if (v250ResearchWindowResolved) return;

            v250ResearchWindowStart = DateTime.MinValue;
            v250ResearchWindowEnd = DateTime.MaxValue;
            // A non-positive day count disables the window. The range stays MinValue to MaxValue
            // and counts as complete.
            if (ResearchWindowCalendarDays <= 0)
            {
                v275ResearchWindowAnchorPolicy = "ALL_LOADED";
                v275ResearchWindowEndParseStatus = "WINDOW_DISABLED";
                v281ResearchEndTradingDayComplete = true;
                v250ResearchWindowResolved = true;
                return;
            }

            try
            {
                V281ResolveLoadedTradingDayCoverage();
                // With no loaded bars the method returns without setting the resolved flag, so a
                // later call tries again.
                if (v281FirstLoadedTradingDay == DateTime.MinValue) return;

                DateTime auto = V281ResolveResearchWindowEndDate(v281FirstLoadedTradingDay, v281LastObservedTradingDay, v281LastCompletedTradingDay);
                // The requested start is days minus one before the end day. With 10 days, it is 9
                // days earlier, covering 10 calendar days including the end.
                DateTime requested = auto.AddDays(-(Math.Max(1, ResearchWindowCalendarDays) - 1));
                DateTime minimum14 = requested.AddDays(-14);
                DateTime effectiveStart = requested;
                // Start coverage is satisfied only when loaded data begins at least 14 days before
                // the requested start, leaving room for warmup.
                bool loadedCoverageOk = v281FirstLoadedTradingDay.Date <= minimum14.Date;
                bool endComplete = loadedCoverageOk && v281ResearchEndTradingDayComplete;

                if (!loadedCoverageOk)
                {
                    // Short windows under 30 days start at the later of the requested start and
                    // the first loaded day. Longer windows start 14 days after the first loaded
                    // day.
                    if (ResearchWindowCalendarDays < 30)
                        effectiveStart = v281FirstLoadedTradingDay.Date <= requested.Date ? requested.Date : v281FirstLoadedTradingDay.Date;
                    else
                        effectiveStart = v281FirstLoadedTradingDay.Date.AddDays(14);
                }

                // The start never passes the end day.
                if (effectiveStart > auto)
                    effectiveStart = auto;

                v269FirstLoadedDate = v281FirstLoadedTradingDay.Date;
                v269LastLoadedDate = v281LastObservedTradingDay.Date;
                v269RequestedResearchStart = requested;
                v269EffectiveResearchStart = effectiveStart;
                v269CoverageAdjusted = effectiveStart > requested;
                v269RequestedCoverageComplete = endComplete;
                v269RequestedCoverageDays = Math.Max(1, ResearchWindowCalendarDays);
                // The effective end is the earlier of the last completed day and the end day, or
                // the start when no day is completed. Equal start and end give 1 coverage day.
                DateTime effectiveEndDay = v281LastCompletedTradingDay == DateTime.MinValue
                    ? effectiveStart
                    : (v281LastCompletedTradingDay < auto ? v281LastCompletedTradingDay : auto);
                v269EffectiveCoverageDays = effectiveEndDay < effectiveStart
                    ? 0
                    : Math.Max(1, (int)(effectiveEndDay - effectiveStart).TotalDays + 1);

                v250ResearchWindowStart = effectiveStart;
                // The window end is the last tick of the end day, so the whole end day is inside.
                v250ResearchWindowEnd = auto.AddDays(1).AddTicks(-1);
                v275ResolvedResearchEndDate = auto;
                v250ResearchWindowResolved = true;
                v281CoverageDetail = "START=" + (loadedCoverageOk ? "OK" : "MISSING")
                    + "|END=" + (v281ResearchEndTradingDayComplete ? "COMPLETE" : "INCOMPLETE")
                    + "|FIRST_TD=" + V225T(v281FirstLoadedTradingDay)
                    + "|LAST_OBS_TD=" + V225T(v281LastObservedTradingDay)
                    + "|LAST_COMPLETE_TD=" + V225T(v281LastCompletedTradingDay);
            }
            catch (Exception ex)
            {
                // An exception leaves the window unresolved and unbounded, and the exception type
                // is written into both status fields.
                v250ResearchWindowResolved = false;
                v250ResearchWindowStart = DateTime.MinValue;
                v250ResearchWindowEnd = DateTime.MaxValue;
                v275ResearchWindowEndParseStatus = "RESOLVE_EXCEPTION_" + ex.GetType().Name;
                v281CoverageDetail = v275ResearchWindowEndParseStatus;
            }
        }

        /// <summary>
        /// Returns false when research mode is off, the window is unresolved or the time is
        /// MinValue. Otherwise the time's day key is compared to the start and end dates, both
        /// inclusive.
        /// </summary>
        private bool V250InsideResearchWindow(DateTime time)
        {
            if (!EnableResearchMode) return false;
            V250ResolveResearchWindow();
            if (!v250ResearchWindowResolved || time == DateTime.MinValue) return false;

            DateTime d = GetDayKey(time);
            return d >= v250ResearchWindowStart.Date && d <= v250ResearchWindowEnd.Date;
        }

        private void V254ResolveDeterministicWarmupWindow()
        {
            if (v254WarmupWindowResolved) return;

            V250ResolveResearchWindow();
            // Nothing is cached while the research window is unresolved, so a later call retries.
            if (!v250ResearchWindowResolved) return;

            // Warmup starts 14 days before the research start, matching the 14-day coverage
            // margin.
            v254ResolvedWarmupStart = v250ResearchWindowStart == DateTime.MinValue
                ? DateTime.MinValue
                : v250ResearchWindowStart.AddDays(-14);

            // v2.9.29: canonical PRICE location seed starts on the first day of the
            // month before the warmup start.
            v281CanonicalLocationSeedStart = v254ResolvedWarmupStart == DateTime.MinValue
                ? DateTime.MinValue
                : new DateTime(v254ResolvedWarmupStart.Year, v254ResolvedWarmupStart.Month, 1).AddMonths(-1);

            try
            {
                // With no bars the first timestamp is DateTime.MaxValue.
                DateTime first = (Bars == null || Bars.Count <= 0) ? DateTime.MaxValue : Bars.GetTime(0);
                v281FirstLoadedTimestamp = first;
                DateTime firstDay = v281FirstLoadedTradingDay != DateTime.MinValue ? v281FirstLoadedTradingDay : GetDayKey(first);
                // Warmup coverage holds when there is no seed date, or when loaded data begins on
                // or before the seed day.
                v254WarmupCoverageOk = v281CanonicalLocationSeedStart == DateTime.MinValue || firstDay.Date <= v281CanonicalLocationSeedStart.Date;
                v254WarmupWindowResolved = true;
            }
            catch
            {
                // On failure the window stays unresolved, so the next call recomputes it.
                v254WarmupCoverageOk = false;
                v254WarmupWindowResolved = false;
            }
        }
    }
}
