/*
 * Maintains a passive bid/ask book from depth events, tallies live buy, sell and delta from Last
 * prints, and turns volumetric bars into per-bar BarOfSnapshot records keyed by primary bar index.
 * Depth updates change PassiveBookLevel entries under the v355dDepthSync lock and then notify the
 * flow, iceberg, DOM-memory and readiness modules. A Last print with no side is buffered and later
 * credited to the side of the next classified print, if that print arrives close enough in bar,
 * time and price. In realtime or historical tick replay a volumetric bar is finalized only once
 * the next primary bar appears, with throttled previews in between. Finalized snapshots get
 * enrichment, context capture, publishing and rendering, and the render passes walk the snapshots
 * in index order.
 */
#pragma warning disable CS8600, CS8601, CS8602, CS8603, CS8604, CS8618, CS8625
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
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
        /// Counts the event and hands it to the MBO hook outside the lock, then updates one price
        /// level of the bid or ask book under v355dDepthSync. A Remove operation or non-positive
        /// volume deletes the level. Any other event stores the new size and derives added or
        /// removed volume from the previous size. Both paths end by trimming the books, refreshing
        /// book context, forwarding to AKVNextOnMarketDepthFast, updating depth readiness and
        /// marking the order book snapshot dirty.
        /// </summary>
        private void V53OnMarketDepthCore(NinjaTrader.Data.MarketDepthEventArgs marketDepthUpdate)
        {
            if (CustomerShowPerformanceHealth)
            {
                // Interlocked keeps this counter consistent without taking the depth lock, and it
                // only advances while the health display is on.
                Interlocked.Increment(ref v362DepthCallbacksTotal);
            }

            // V408X5: feed native MBO candidates every native depth event.
            V281MboOnMarketDepth(marketDepthUpdate);

            // Every book mutation and counter below runs under v355dDepthSync, the same lock that
            // guards v356fResearchTransactionActive when a volumetric snapshot is finalized.
            lock (v355dDepthSync)
            {
                // These diagnostics run before the null and TickSize checks, so they also count
                // events that are rejected below. An Operation other than Add, Update or Remove
                // only raises the total count.
                if (V113EnableModuleFusionCore && marketDepthUpdate != null)
                {
                    v113DepthEventCount++;
                    v113LastDepthEventTime = NinjaTrader.Core.Globals.Now;

                    if (marketDepthUpdate.MarketDataType == MarketDataType.Bid)
                        v113DepthBidEvents++;
                    else if (marketDepthUpdate.MarketDataType == MarketDataType.Ask)
                        v113DepthAskEvents++;

                    if (marketDepthUpdate.Operation == Operation.Add)
                        v113DepthAddEvents++;
                    else if (marketDepthUpdate.Operation == Operation.Update)
                        v113DepthUpdateEvents++;
                    else if (marketDepthUpdate.Operation == Operation.Remove)
                        v113DepthRemoveEvents++;
                }

                // Returning from inside the lock still releases it. With no positive TickSize,
                // prices cannot be mapped to tick keys.
                if (marketDepthUpdate == null || TickSize <= 0)
                    return;

                // Only bid and ask depth feed the passive books; other depth types stop here.
                if (marketDepthUpdate.MarketDataType != MarketDataType.Bid && marketDepthUpdate.MarketDataType != MarketDataType.Ask)
                    return;

                // Unlike the fusion counters, these only count depth events that passed the
                // validity checks.
                v355dDepthEventsSinceReset++;
                if (marketDepthUpdate.MarketDataType == MarketDataType.Bid)
                    v355dDepthBidEventsSinceReset++;
                else
                    v355dDepthAskEventsSinceReset++;

                AKQRecordMarketDepthEvent(marketDepthUpdate);
                // Both books are keyed by tick index, so any depth prices that map to the same
                // tick share one PassiveBookLevel.
                int key = PriceToTickIndex(marketDepthUpdate.Price);
                Dictionary<int, PassiveBookLevel> book = marketDepthUpdate.MarketDataType == MarketDataType.Bid ? passiveBidBook : passiveAskBook;

                // A removal records the volume the level still held as a negative flow event, with
                // a resulting size of 0. A price with no stored level still triggers the context
                // refresh and the downstream notifications.
                if (marketDepthUpdate.Operation == Operation.Remove || marketDepthUpdate.Volume <= 0)
                {
                    PassiveBookLevel removedLevel;
                    if (book.TryGetValue(key, out removedLevel) && removedLevel != null)
                    {
                        // A negative stored volume is clamped to zero, so no flow event is
                        // recorded for it.
                        long removedVolume = Math.Max(0L, removedLevel.Volume);
                        if (removedVolume > 0)
                            V237RecordDomFlowEvent(marketDepthUpdate.Price, marketDepthUpdate.MarketDataType == MarketDataType.Bid ? 1 : -1, -removedVolume, 0);
                        book.Remove(key);
                    }
                    V53RequestBookContextRefresh(marketDepthUpdate.Price);
                    V53MaybeTrimPassiveBooksUnsafe();
                    AKVNextOnMarketDepthFast(marketDepthUpdate);
                    V355DUpdateDepthReadinessUnsafe();
                    V356EMarkOrderBookSnapshotDirty();
                    return;
                }

                PassiveBookLevel level;
                if (!book.TryGetValue(key, out level))
                {
                    // A new level starts with zeroed counters. FirstSeenBar and FirstSeenTime are
                    // fixed here and later give LastDeltaSeconds.
                    level = new PassiveBookLevel();
                    level.Key = key;
                    level.Price = marketDepthUpdate.Price;
                    level.FirstSeenBar = CurrentBar;
                    level.FirstSeenTime = NinjaTrader.Core.Globals.Now;
                    level.MaxVolume = 0;
                    level.TotalAddedVolume = 0;
                    level.TotalRemovedVolume = 0;
                    level.UpdateCount = 0;
                    level.RefreshCount = 0;
                    book[key] = level;
                }

                // The size is rounded half away from zero to a whole number, so a value such as
                // 12.5 becomes 13.
                long newVolume = Convert.ToInt64(Math.Round((double)marketDepthUpdate.Volume, MidpointRounding.AwayFromZero));
                long oldVolume = level.Volume;
                // Worked example: an old size of 40 and a new size of 25 give a delta of -15, so
                // AddedVolume is 0, RemovedVolume is 15 and TotalRemovedVolume grows by 15.
                long delta = newVolume - oldVolume;
                level.PreviousVolume = oldVolume;
                level.Volume = newVolume;
                level.AddedVolume = delta > 0 ? delta : 0;
                level.RemovedVolume = delta < 0 ? -delta : 0;
                level.MaxVolume = Math.Max(level.MaxVolume, newVolume);
                level.TotalAddedVolume += level.AddedVolume;
                level.TotalRemovedVolume += level.RemovedVolume;

                // A refill is growth of at least V99StackPullMinDelta on a level that already held
                // size. The first fill from zero never counts as one. Example: with a minimum of
                // 20, going from 10 to 30 raises RefreshCount.
                if (level.AddedVolume >= V99StackPullMinDelta && oldVolume > 0)
                    level.RefreshCount++;

                level.UpdateCount++;
                // The test runs on every non-removal update. A level that keeps meeting the refill
                // count and the adaptive size bar calls V399FlagIceberg again on each later
                // update.
                if (V399ShowIcebergs && level.RefreshCount >= V399MinRefills && level.TotalAddedVolume >= V399AdaptiveIcebergBar(level.TotalAddedVolume))
                {
                    int icebergSide = marketDepthUpdate.MarketDataType == MarketDataType.Bid ? 1 : -1;
                    V399FlagIceberg(marketDepthUpdate.Price, icebergSide, level.RefreshCount, level.TotalAddedVolume);
                }
                // This is the level's age since it was created, not the time since its previous
                // update. The MinValue guard yields 0.
                level.LastDeltaSeconds = level.FirstSeenTime == DateTime.MinValue ? 0 : (NinjaTrader.Core.Globals.Now - level.FirstSeenTime).TotalSeconds;

                if (V106EnableDomIntelligence)
                    UpdateV106DomLevelIntelligence(level, marketDepthUpdate.MarketDataType == MarketDataType.Bid ? 1 : -1);
                if (V113EnablePastDomMemory)
                    UpdateV113PastDomRecord(level, marketDepthUpdate.MarketDataType == MarketDataType.Bid ? 1 : -1);

                level.LastSeenBar = CurrentBar;
                level.LastUpdate = NinjaTrader.Core.Globals.Now;
                // The flow event carries the signed change, which is negative for pulls, together
                // with the resulting resting size.
                V237RecordDomFlowEvent(marketDepthUpdate.Price, marketDepthUpdate.MarketDataType == MarketDataType.Bid ? 1 : -1, delta, newVolume);
                level.Price = marketDepthUpdate.Price;

                V53MaybeTrimPassiveBooksUnsafe();
                V53RequestBookContextRefresh(marketDepthUpdate.Price);
                AKVNextOnMarketDepthFast(marketDepthUpdate);
                V355DUpdateDepthReadinessUnsafe();
                V356EMarkOrderBookSnapshotDirty();
            }
        }

        /// <summary>
        /// Runs only while both license flags are set; if either is off the method returns before
        /// the guard is entered. The V410 handlers have their own try block, so their errors are
        /// counted with code 0 and the core path still runs. The V400 handler's errors are counted
        /// with code 11. An exception from V53OnMarketDataCore reaches the outer catch. The finally
        /// block still exits guard 1 and pumps the realtime context fallback.
        /// </summary>
        protected override void OnMarketData(MarketDataEventArgs e)
        {
            if (!akLicOk || !RenmeToLicense.Ok)
                return;

            try
            {
                V410XEnterSafe(1);
                V395NoteEvent();

                try
                {
                    V410OnMarketData(e);
                    V410OnMarketDataExt(e);
                }
                catch (Exception v410MarketDataErr)
                {
                    V410CountError(0, v410MarketDataErr);
                }

                V53OnMarketDataCore(e);
                try { V400OnMarketData(e); }
                catch (Exception v400MarketDataErr) { V410CountError(11, v400MarketDataErr); }
                return;
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref v53OnMarketDataErrors);
                V53RecordCallbackError("ON_MARKET_DATA", ex);
                return;
            }
            finally
            {
                V410XExitSafe(1);
                V2957SafePumpRealtimeContextFallback("MARKET_DATA");
            }
        }

        /// <summary>
        /// Last prints that arrive on a secondary series are skipped and counted, so each trade is
        /// processed from the primary series. Quotes update liveLastBid and liveLastAsk. A Last
        /// print with positive volume, from the second bar onward, is classified and either applied
        /// to the live tallies or buffered as unknown.
        /// </summary>
        private void V53OnMarketDataCore(MarketDataEventArgs e)
        {
            if (e != null && e.MarketDataType == MarketDataType.Last && BarsInProgress != 0)
            {
                Interlocked.Increment(ref akrLastFanoutSkipped);
                return;
            }

            if (e != null && e.MarketDataType == MarketDataType.Last)
            {
                // Stores the wall-clock UTC time of the latest trade callback atomically, so other
                // threads can read it without taking a lock.
                Interlocked.Exchange(ref v362LastMarketDataUtcTicks, DateTime.UtcNow.Ticks);
                if (CustomerShowPerformanceHealth)
                {
                    Interlocked.Increment(ref v362TradeCallbacksTotal);
                }
            }

            V281MboOnMarketData(e);
            if (ShowLiveOrderBookPanel && State == State.Realtime && V355DNativeDepthUsable())
                V356EMarkOrderBookSnapshotDirty();

            if (V113EnableTapeReconstructionCounters && e != null && e.MarketDataType == MarketDataType.Last)
            {
                double tradeP = e.Price;
                double tradeV = e.Volume;

                // The at-ask test runs first, so when ask is at or below bid a print counts at the
                // ask. A print strictly between bid and ask counts on neither side, and both
                // quotes must be positive to match.
                if (GetCurrentAsk() > 0 && tradeP >= GetCurrentAsk())
                {
                    v113TapeAtAskCount++;
                    v113TapeAtAskVolume += tradeV;
                }
                else if (GetCurrentBid() > 0 && tradeP <= GetCurrentBid())
                {
                    v113TapeAtBidCount++;
                    v113TapeAtBidVolume += tradeV;
                }
            }

            // If none of the live features is enabled, quotes and prints go no further than the
            // counters above.
            if (!UseLiveMarketDataFallback && !UseRealtimeCurrentDelta && !UseRealtimeCurrentBigTrades && !EnableV60AdvancedOrderFlow && !akvNextResearchEnabled)
                return;

            if (e.MarketDataType == MarketDataType.Bid)
            {
                liveLastBid = e.Price;
                return;
            }

            if (e.MarketDataType == MarketDataType.Ask)
            {
                liveLastAsk = e.Price;
                return;
            }

            // Trades are ignored on the first bar and when the print has no positive volume.
            if (e.MarketDataType != MarketDataType.Last || CurrentBar < 1 || e.Volume <= 0)
                return;

            EnsureLiveBarState();

            // V364/V365: LIVE and CLOSED bars use the same event-time controller.
            // NinjaTrader MarketDataEventArgs time is used when available; CurrentBar + serial counter
            // keep the field append-only when the provider does not supply a valid timestamp.
            DateTime eventTime = V364ResolveMarketDataEventTime(e);
            // The sign of side drives everything below: positive is a buy, negative is a sell and
            // 0 is unclassified.
            int side = ClassifyLiveTrade(e.Price);
            V365RememberRawPrint(false, CurrentBar, eventTime, e.Price, e.Volume, side, side == 0 ? "LIVE_UNKNOWN" : "LIVE_CLASSIFIED");

            if (side == 0)
            {
                // Critical footprint fix: ask/bid samples after an unknown Last print belong to that print.
                // Do not touch cumulative delta for UNKNOWN; buffer by bar/price/time for deterministic repair.
                Interlocked.Increment(ref v365UnknownLivePrints);
                V363AccumulateUnknownLivePrint(e.Price, e.Volume, eventTime);
                liveLastPrice = e.Price;
                return;
            }

            // The buffer is flushed before the current print is applied, so the earlier unknown
            // volume reaches the tallies first with its own earlier timestamp.
            V363FlushUnknownLivePrint(side, e.Price, eventTime);
            V363ApplyClassifiedLiveTrade(e.Price, side, e.Volume, eventTime);
        }

        /// <summary>
        /// Keeps one pending group of unclassified prints. A new group starts when the buffer is
        /// empty, when more than one bar has passed, when the price is more than 2 ticks from the
        /// group's first price, or when the time is earlier than or more than 500 ms after the
        /// group's first print. Example: with a tick size of 0.25 and an anchor of 100.00, a print
        /// at 100.75 is 3 ticks away and starts a new group.
        /// </summary>
        private void V363AccumulateUnknownLivePrint(double price, double volume, DateTime eventTime)
        {
            if (price <= 0 || volume <= 0 || TickSize <= 0)
                return;

            bool startNew = v363LivePendingCount == 0;
            int barAge = CurrentBar - v363LivePendingBar;
            if (!startNew && (barAge < 0 || barAge > 1 || double.IsNaN(v363LivePendingPrice)))
                startNew = true;
            if (!startNew && Math.Abs(price - v363LivePendingPrice) / TickSize > 2)
                startNew = true;
            if (!startNew && (eventTime - v363LivePendingTime).TotalMilliseconds < 0)
                startNew = true;
            if (!startNew && (eventTime - v363LivePendingTime).TotalMilliseconds > 500)
                startNew = true;

            if (startNew)
            {
                // Before the anchor is replaced, the old group is handed to
                // V365FlushLivePendingUnknown with the side of the last classified trade.
                V365FlushLivePendingUnknown(liveLastSide, "UNKNOWN_RESET");
                v363LivePendingPrice = price;
                v363LivePendingTime = eventTime;
                v363LivePendingBar = CurrentBar;
            }

            v363LivePendingVolume += volume;
            v363LivePendingCount++;
        }

        /// <summary>
        /// Credits the buffered volume to the given side only when the group began within the last
        /// bar, 0 to 500 ms before this print, and within 4 ticks of it. Otherwise the buffered
        /// volume never reaches the tallies. The buffer is cleared in both cases. Example: a group
        /// at 100.00 from 300 ms ago, followed by a buy at 100.50 with a tick size of 0.25, is 2
        /// ticks away and is applied as a buy at 100.00.
        /// </summary>
        private void V363FlushUnknownLivePrint(int side, double currentPrice, DateTime eventTime)
        {
            if (v363LivePendingCount <= 0)
                return;

            int barAge = CurrentBar - v363LivePendingBar;
            bool sameBar = barAge >= 0 && barAge <= 1;
            double elapsedMs = (eventTime - v363LivePendingTime).TotalMilliseconds;
            bool sameBurst = sameBar && elapsedMs >= 0 && elapsedMs <= 500;
            // The pending count only grows when TickSize is positive, so this division has a
            // non-zero divisor. The 4-tick window is wider than the 2-tick grouping window.
            bool samePrice = Math.Abs(currentPrice - v363LivePendingPrice) / TickSize <= 4;

            if (sameBurst && samePrice)
            {
                // The buffered print keeps its own timestamp for append-only ordering in the merged tape.
                V363ApplyClassifiedLiveTrade(v363LivePendingPrice, side, v363LivePendingVolume, v363LivePendingTime);
            }

            // The sentinel values, a count of 0 and a NaN price, make the next unknown print start
            // a fresh group.
            v363LivePendingVolume = 0;
            v363LivePendingCount = 0;
            v363LivePendingPrice = double.NaN;
            v363LivePendingTime = DateTime.MinValue;
            v363LivePendingBar = -1;
        }

        /// <summary>
        /// Updates the bar's buy and sell totals, the per-price maps, the live delta and the
        /// session cumulative delta, then feeds the tape and the context modules. Example: a sell
        /// of 5 at 100.25 raises liveSell by 5 and lowers liveDelta and sessionCumDelta by 5.
        /// </summary>
        private void V363ApplyClassifiedLiveTrade(double price, int side, double volume, DateTime eventTime)
        {
            if (price <= 0 || side == 0 || volume <= 0)
                return;

            if (side > 0)
            {
                liveBuy += volume;
                liveDelta += volume;
                AddToMap(liveBuyByPrice, price, volume);
            }
            else
            {
                liveSell += volume;
                liveDelta -= volume;
                AddToMap(liveSellByPrice, price, volume);
            }

            if (UseTickReplayTapeEvents)
                AddTapeTrade(CurrentBar, price, side, volume, eventTime, "LIVE_TAPE", false);

            sessionCumDelta += side > 0 ? volume : -volume;
            liveLastPrice = price;
            liveLastSide = side;
            TrackV60TapePrint(price, side, volume);
            UpdateUnifiedLiveTapeContext(price, side, volume);
            V237UpdateTapeSweepContext(null, false);
            AKVNextOnTradePrint(price, side, volume, eventTime);
        }

        /// <summary>
        /// The flag is sticky: once tick replay has been seen on the primary bars, the method keeps
        /// returning true. An exception during the check is ignored and the remembered value is
        /// returned.
        /// </summary>
        private bool AKNIsTickReplayActive()
        {
            try
            {
                bool active = Bars != null && Bars.IsTickReplay;
                if (!active && BarsArray != null && BarsArray.Length > 0 && BarsArray[0] != null)
                    active = BarsArray[0].IsTickReplay;
                if (active)
                    aknTickReplayObserved = true;
            }
            catch { }
            return aknTickReplayObserved;
        }

        /// <summary>
        /// Plain historical bars are final as soon as they are processed. Realtime bars and bars
        /// from tick replay are still forming at index 0, so they wait for the next primary bar.
        /// </summary>
        private bool AKNDeferUntilClosedBar()
        {
            return State == State.Realtime || (State == State.Historical && AKNIsTickReplayActive());
        }

        /// <summary>
        /// Resets the research state, rebuilds the unified context from the snapshot and updates
        /// footprint intelligence. It then either captures a fresh frozen context or puts back the
        /// one saved on entry. A clone of the decision context is stored per bar, and the map is
        /// trimmed once it grows large.
        /// </summary>
        private void AKNPrepareSnapshotContext(BarOfSnapshot snap, bool addFootprintTokens, bool preserveExistingFrozenContext)
        {
            if (snap == null)
                return;

            // The existing frozen context is taken before V254ResetDeterministicResearchState
            // runs, so it can be restored afterwards when it should be preserved.
            V251FrozenBarContext preservedFrozen = preserveExistingFrozenContext ? snap.FrozenResearchContext : null;
            V254ResetDeterministicResearchState(snap);
            UpdateUnifiedCoreContextFromSnapshot(snap);
            AKOFUpdateFootprintIntelligenceForBar(snap.BarIndex, addFootprintTokens);

            if (preservedFrozen == null)
                V251CaptureSnapshotResearchContext(snap);
            else
                snap.FrozenResearchContext = preservedFrozen;

            // The frozen core is preferred over the live unifiedContext. If neither exists, no
            // entry is written and any older entry for this bar stays.
            if (snap.FrozenResearchContext != null && snap.FrozenResearchContext.Core != null)
                v251FrozenDecisionContextByBar[snap.BarIndex] = snap.FrozenResearchContext.Core.CloneForResearch();
            else if (unifiedContext != null)
                v251FrozenDecisionContextByBar[snap.BarIndex] = unifiedContext.CloneForResearch();

            // Above 600 entries, keys more than 500 bars older than this snapshot are dropped.
            // Example: at bar 1000 every key below 500 goes.
            if (v251FrozenDecisionContextByBar.Count > 600)
            {
                int minKeep = snap.BarIndex - 500;
                foreach (int oldKey in v251FrozenDecisionContextByBar.Keys.Where(x => x < minKeep).ToList())
                    v251FrozenDecisionContextByBar.Remove(oldKey);
            }
        }

        /// <summary>
        /// Stores the snapshot and refreshes the volume filter cache on every call. The rest runs
        /// only when AKNFinalizeEnrichmentOnce returns true for this snapshot. In realtime the
        /// research transaction flag is held for the duration and cleared in finally, even if a
        /// step throws. Publishing and rendering sit in separate try blocks, so a publish failure
        /// still lets the bar render.
        /// </summary>
        private void AKNFinalizeCompletedVolumetricSnapshot(BarOfSnapshot snap)
        {
            if (snap == null || snap.BarIndex < 0)
                return;

            snapshots[snap.BarIndex] = snap;
            V370UpdateVolumeFilterCache(snap);
            if (!AKNFinalizeEnrichmentOnce(snap, "VOLUMETRIC"))
                return;

            bool researchTransactionOpen = false;
            if (State == State.Realtime)
            {
                lock (v355dDepthSync)
                {
                    v356fResearchTransactionActive = true;
                    researchTransactionOpen = true;
                }
            }

            try
            {
                AKNPrepareSnapshotContext(snap, true, true);

                try
                {
                    V410PubNote(snap, "NATIVE");
                    V301ProcessReadySnapshot(snap);
                    // When publishing recorded this bar as the last published context, its
                    // realtime fallback snapshot is dropped and the fallback markers are cleared
                    // if they pointed at this bar.
                    if (Volatile.Read(ref v2957LastPublishedContextBar) == snap.BarIndex)
                    {
                        v2956RealtimeContextFallbackSnapshots.Remove(snap.BarIndex);
                        if (v2956RealtimeContextFallbackBar == snap.BarIndex)
                        {
                            v2956RealtimeContextFallbackBar = -1;
                            v2956RealtimeContextFallbackFirstSeenUtcTicks = 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    v216QLastDecision = "FLOW_SYNC_ERR_" + ex.GetType().Name;
                    V237RecordModuleError("FLOW_SYNC", ex);
                }

                try
                {
                    // The bar is queued before rendering. The render call removes it once drawn or
                    // already drawn, and otherwise it waits for
                    // V216QFlushPendingCompletedFlowSnapshots.
                    v216QPendingFlowRenderBars.Add(snap.BarIndex);
                    V216QRenderCompletedFlowSnapshot(snap);
                }
                catch (Exception ex)
                {
                    V237RecordModuleError("FLOW_RENDER", ex);
                }
            }
            finally
            {
                if (researchTransactionOpen)
                {
                    lock (v355dDepthSync)
                    {
                        v356fResearchTransactionActive = false;
                    }
                }
            }
        }

        /// <summary>
        /// Finalizes whatever snapshot is already stored for the index; nothing happens if there is
        /// none.
        /// </summary>
        private void AKNFinalizeVolumetricBarByIndex(int barIndex)
        {
            if (barIndex < 0 || snapshots == null)
                return;

            BarOfSnapshot snap;
            if (snapshots.TryGetValue(barIndex, out snap) && snap != null)
                AKNFinalizeCompletedVolumetricSnapshot(snap);
        }

        /// <summary>
        /// In deferred mode a bar is only finalized when a later primary bar arrives. This pushes
        /// the highest stored index through finalization when historical tick replay ends.
        /// </summary>
        private void AKNFlushLastHistoricalTickReplayBar()
        {
            if (!UseNativeVolumetricHistory || !hasVolumetric || !AKNIsTickReplayActive() || snapshots == null || snapshots.Count == 0)
                return;

            int lastIdx = snapshots.Keys.Max();
            AKNFinalizeVolumetricBarByIndex(lastIdx);
        }

        /// <summary>
        /// Reads the bar's OHLC from the volumetric series at barsAgo and walks the price keys from
        /// low to high, reading ask volume as buy and bid volume as sell for each row. It tracks
        /// the POC and keeps a copy of any tape events already stored for primaryIdx. Native bar
        /// totals, when readable and non-negative, replace the row sums.
        /// </summary>
        private BarOfSnapshot V356EBuildVolumetricSnapshot(int volumeIndex, int barsAgo, int primaryIdx)
        {
            if (volumeIndex < 0 || barsAgo < 0 || primaryIdx < 0 || volBars == null || volBars.Volumes == null || volumeIndex >= volBars.Volumes.Length || TickSize <= 0)
                return null;

            double low = Lows[ofVolumetricBip][barsAgo];
            double high = Highs[ofVolumetricBip][barsAgo];
            if (high < low)
                return null;

            BarOfSnapshot previousSnap = null;
            List<TapeEvent> preservedEvents = null;
            // A new list is built, so the new snapshot does not share the old snapshot's list
            // object.
            if (snapshots != null && snapshots.TryGetValue(primaryIdx, out previousSnap) && previousSnap != null && previousSnap.TapeEvents != null)
                preservedEvents = new List<TapeEvent>(previousSnap.TapeEvents);

            BarOfSnapshot snap = new BarOfSnapshot();
            snap.BarIndex = primaryIdx;
            snap.Time = Times[ofVolumetricBip][barsAgo];
            snap.Low = low;
            snap.High = high;
            snap.Close = Closes[ofVolumetricBip][barsAgo];
            snap.Open = Opens[ofVolumetricBip][barsAgo];
            snap.BuyByPrice = new Dictionary<int, double>();
            snap.SellByPrice = new Dictionary<int, double>();
            snap.TapeEvents = preservedEvents ?? new List<TapeEvent>();

            double max = 0;
            int pocKey = 0;
            int lowKey = PriceToKey(low);
            int highKey = PriceToKey(high);
            int rawTickCount = Math.Abs(highKey - lowKey) + 1;

            // Trade-grade visible-window guard.
            // A long Historical replay/VWAP range can otherwise create tens of thousands of price-key
            // function calls while the window is being calculated and can crash the whole chart.
            // Keep the full tick count up to the configured cap (at least 64 ticks); wider bars are
            // limited to a window around the close.
            int safeDistributionTickCap = Math.Max(64, MaxTicksPerBarDistribution);
            // Worked example: with a cap of 64, a low key of 1000, a high key of 1200 and a close
            // key of 1190, half is 32. cappedLo becomes 1158 and cappedHi becomes 1200, which is
            // only 43 rows, so cappedLo is pulled back to 1137, giving 64 rows from 1137 to 1200.
            bool distributionCapped = rawTickCount > safeDistributionTickCap;
            if (distributionCapped)
            {
                int closeKey = PriceToKey(snap.Close);
                int half = safeDistributionTickCap / 2;
                int cappedLo = Math.Max(lowKey, closeKey - half);
                int cappedHi = Math.Min(highKey, cappedLo + safeDistributionTickCap - 1);
                if ((cappedHi - cappedLo + 1) < safeDistributionTickCap)
                    cappedLo = Math.Max(lowKey, cappedHi - safeDistributionTickCap + 1);
                lowKey = cappedLo;
                highKey = cappedHi;
            }

            for (int pk = lowKey; pk <= highKey; pk++)
            {
                double px = KeyToPrice(pk);
                double av = 0;
                double bv = 0;
                // If reading a row fails, that row counts as zero volume on both sides.
                try
                {
                    av = volBars.Volumes[volumeIndex].GetAskVolumeForPrice(px);
                    bv = volBars.Volumes[volumeIndex].GetBidVolumeForPrice(px);
                }
                catch
                {
                }

                if (av > 0)
                {
                    snap.BuyByPrice[pk] = av;
                    snap.Buy += av;
                }
                if (bv > 0)
                {
                    snap.SellByPrice[pk] = bv;
                    snap.Sell += bv;
                }

                double rowTotal = av + bv;
                // The strict greater-than keeps the lowest price among tied rows. If every row is
                // zero, PocKey stays 0 and PocVolume stays 0.
                if (rowTotal > max)
                {
                    max = rowTotal;
                    pocKey = pk;
                }
            }

            double mapBuy = snap.Buy;
            double mapSell = snap.Sell;
            double mapTotal = mapBuy + mapSell;

            double nativeBuy = 0;
            double nativeSell = 0;
            double nativeDelta = 0;
            double nativeTotal = 0;
            bool nativeValid = false;
            try
            {
                nativeBuy = volBars.Volumes[volumeIndex].TotalBuyingVolume;
                nativeSell = volBars.Volumes[volumeIndex].TotalSellingVolume;
                nativeDelta = volBars.Volumes[volumeIndex].BarDelta;
                nativeTotal = volBars.Volumes[volumeIndex].TotalVolume;
                nativeValid = nativeBuy >= 0 && nativeSell >= 0 && nativeTotal >= 0;
            }
            catch
            {
                nativeValid = false;
            }

            // Coverage compares the row sums with the native total. Example: rows summing to 900
            // against a native total of 1000 give 90%. The result is capped at 100, and the
            // divisor is at least 1.
            double denomTotal = nativeValid ? Math.Max(nativeTotal, nativeBuy + nativeSell) : mapTotal;
            snap.VapCoveragePct = denomTotal <= 0 ? 0 : Math.Min(100.0, 100.0 * mapTotal / Math.Max(1.0, denomTotal));

            if (nativeValid)
            {
                snap.Buy = nativeBuy;
                snap.Sell = nativeSell;
                snap.Delta = nativeDelta;

                // Worked example: buy 600, sell 400, BarDelta 200 and total 1000 give residuals of
                // 0 and 0, so the bar counts as conserved. The total tolerance is nativeTotal
                // times V250EntryPriceParityToleranceTicks, and never less than 1.
                double sideResidual = Math.Abs(nativeBuy - nativeSell - nativeDelta);
                double totalResidual = Math.Abs(nativeBuy + nativeSell - nativeTotal);

                // Important: native NinjaTrader Buy/Sell/BarDelta remains authoritative for every completed
                // bar.  Do not demote futures bars to MAP/VAP_FULL just because the price-keyed map is
                // complete.  VAP/footprint completeness and native aggressor conservation are separate checks.
                bool barDeltaConserved = sideResidual <= 1 && totalResidual <= Math.Max(1.0, nativeTotal * V250EntryPriceParityToleranceTicks);
                bool deltaReliable = barDeltaConserved && Math.Abs(nativeDelta) <= Math.Max(1.0, nativeTotal);
                bool vapRowsComplete = !distributionCapped && snap.VapCoveragePct >= 99.0;
                // The label only reflects whether all rows were read; the native totals above are
                // used in both cases.
                snap.DeltaSource = vapRowsComplete ? "VAP_FULL_NATIVE_VALIDATED" : "NATIVE_VOLUMETRIC_BARDELTA";
                snap.DeltaReliable = deltaReliable;
            }
            else
            {
                // In this branch the divisor is the map total itself, so coverage is 100 when any
                // volume was read and 0 otherwise. Reliability therefore means uncapped rows with
                // some volume.
                snap.Buy = mapBuy;
                snap.Sell = mapSell;
                snap.Delta = mapBuy - mapSell;
                bool mapRowsComplete = !distributionCapped && snap.VapCoveragePct >= 99.0;
                snap.DeltaSource = mapRowsComplete ? "VAP_FULL_MAP_FALLBACK" : "VAP_PARTIAL_MAP_FALLBACK";
                snap.DeltaReliable = mapRowsComplete;
            }

            snap.PocKey = pocKey;
            snap.PocVolume = max;
            return snap;
        }

        /// <summary>
        /// Switching to a new bar zeroes the throttle timestamp, so the first preview of each bar
        /// passes. After that V356ETryClaimPump gates previews with an interval argument of 250.
        /// </summary>
        private bool V356EVolumetricPreviewDue(int primaryIdx)
        {
            if (primaryIdx != v356eLastVolumetricPreviewBar)
            {
                v356eLastVolumetricPreviewBar = primaryIdx;
                Interlocked.Exchange(ref v356eLastVolumetricPreviewTicks, 0L);
            }
            return V356ETryClaimPump(ref v356eLastVolumetricPreviewTicks, 250);
        }

        /// <summary>
        /// Maps the volumetric bar to a primary bar index by time. Without deferral, the current
        /// bar is built and finalized at once. With deferral, a change of primary index finalizes
        /// the previous bar from volumetric index vIdx - 1 at barsAgo 1, falling back to its stored
        /// snapshot if the build fails. The forming bar then only gets throttled previews, which
        /// are enriched and drawn live but never finalized.
        /// </summary>
        private void ProcessNativeVolumetricBar()
        {
            int vIdx = CurrentBars[ofVolumetricBip];
            if (vIdx < 0 || volBars == null || volBars.Volumes == null || vIdx >= volBars.Volumes.Length)
                return;

            int primaryIdx = GetPrimaryBarIndex(Times[ofVolumetricBip][0]);
            if (primaryIdx < 0)
                return;

            bool deferLiveVolumetricUntilClosedBar = AKNDeferUntilClosedBar();
            // The > -1000000 test requires aknLastSeenVolumetricPrimaryBar to hold a real earlier
            // index. vIdx > 0 ensures a previous volumetric bar exists to read.
            if (deferLiveVolumetricUntilClosedBar &&
                aknLastSeenVolumetricPrimaryBar > -1000000 &&
                primaryIdx != aknLastSeenVolumetricPrimaryBar &&
                vIdx > 0 && CurrentBars[ofVolumetricBip] >= 1)
            {
                // When the primary BIP moves to a new minute, BIP 2's index 0 has already become
                // the new forming bar.  To prove that the previous primary minute is truly closed,
                // we must wait until BIP 2 is also in its NEW closed-bar state, then read index 1
                // while CurrentBars[2] is still past the old close.  This avoids using any partial
                // volume-profile row while preserving the same ordered ProcessReadySnapshot path.
                int prevPrimaryIdx = aknLastSeenVolumetricPrimaryBar;
                BarOfSnapshot finalSnap = V356EBuildVolumetricSnapshot(vIdx - 1, 1, prevPrimaryIdx);
                if (finalSnap != null)
                {
                    snapshots[prevPrimaryIdx] = finalSnap;
                    AKNFinalizeCompletedVolumetricSnapshot(finalSnap);
                }
                else
                {
                    AKNFinalizeVolumetricBarByIndex(prevPrimaryIdx);
                }
            }

            // This is updated after the close check, so the comparison above always sees the
            // previous bar.
            aknLastSeenVolumetricPrimaryBar = primaryIdx;

            if (!deferLiveVolumetricUntilClosedBar)
            {
                BarOfSnapshot finalSnap = V356EBuildVolumetricSnapshot(vIdx, 0, primaryIdx);
                if (finalSnap != null)
                {
                    snapshots[primaryIdx] = finalSnap;
                    AKNFinalizeCompletedVolumetricSnapshot(finalSnap);
                }
                return;
            }

            if (!V356EVolumetricPreviewDue(primaryIdx))
                return;

            BarOfSnapshot snap = V356EBuildVolumetricSnapshot(vIdx, 0, primaryIdx);
            if (snap == null)
                return;

            snapshots[primaryIdx] = snap;
            // Preview enrichment passes false and the context is prepared without footprint tokens
            // or preserved frozen context, unlike the finalize path.
            AKNEnrichNativeOrderFlow(snap, "VOLUMETRIC", false);
            AKNPrepareSnapshotContext(snap, false, false);
            snapshots[primaryIdx] = snap;
            V370UpdateVolumeFilterCache(snap);

            try
            {
                // Live drawing only happens for the forming primary bar in realtime, and not when
                // only closed bars may be drawn.
                if (State == State.Realtime && primaryIdx == CurrentBar && !RenderClosedBarsOnly)
                    V1KDrawLiveDeltaAndKeyEvents(snap);
            }
            catch (Exception ex)
            {
                V237RecordModuleError("FLOW_RENDER", ex);
            }
        }

        /// <summary>
        /// Draws a completed snapshot at most once; v216QCompletedFlowRenderedBars stops any
        /// redraw. If V301ShouldRenderLiveVisual refuses, the bar stays pending. Age is measured
        /// against the primary series. If unifiedContext belongs to another bar, it is rebuilt for
        /// this snapshot before drawing.
        /// </summary>
        private void V216QRenderCompletedFlowSnapshot(BarOfSnapshot snap)
        {
            if (snap == null || snap.BarIndex < 0 || TickSize <= 0)
                return;

            if (v216QCompletedFlowRenderedBars.Contains(snap.BarIndex))
            {
                v216QPendingFlowRenderBars.Remove(snap.BarIndex);
                return;
            }

            if (!V301ShouldRenderLiveVisual(snap))
                return;

            int barsAgo = CurrentBars != null && CurrentBars.Length > 0 ? CurrentBars[0] : CurrentBar;
            int age = barsAgo - snap.BarIndex;
            // A negative age means the snapshot is ahead of the primary series' current bar.
            if (age < 0 || age > barsAgo)
                return;

            if (State == State.Realtime && RenderClosedBarsOnly && age == 0)
                return;

            // Ensure the research context is current for this exact snapshot before painting.
            if (unifiedContext == null || unifiedContext.BarIndex != snap.BarIndex)
            {
                UpdateUnifiedCoreContextFromSnapshot(snap);
                V1ZApplyRecoveredEdgeToContext(snap);
                if (EnableResearchMode)
                    V1XUpdateResearchContext(snap);
                UpdateV113ModuleFusionCoreContext();
                UpdateV114AKMaxCore();
                UpdateV132ResearchCore(snap);
            }

            V1KDrawLiveDeltaAndKeyEvents(snap);
            v216QCompletedFlowRenderedBars.Add(snap.BarIndex);
            v216QPendingFlowRenderBars.Remove(snap.BarIndex);
        }

        /// <summary>
        /// Eligible indices are copied into v216QFlushScratch first, because rendering removes
        /// entries from v216QPendingFlowRenderBars, and a standard .NET collection cannot change
        /// while a foreach enumerates it.
        /// </summary>
        private void V216QFlushPendingCompletedFlowSnapshots()
        {
            if (v216QPendingFlowRenderBars.Count == 0 || snapshots == null || snapshots.Count == 0)
                return;

            int barsAgo = CurrentBars != null && CurrentBars.Length > 0 ? CurrentBars[0] : CurrentBar;
            // In realtime with closed-only rendering the forming bar is excluded. When barsAgo is
            // 0 the limit is -1, so nothing qualifies.
            int maxClosedAbsolute = State == State.Realtime && RenderClosedBarsOnly ? Math.Max(-1, barsAgo - 1) : barsAgo;

            v216QFlushScratch.Clear();
            foreach (int idx in v216QPendingFlowRenderBars)
            {
                if (idx <= maxClosedAbsolute)
                    v216QFlushScratch.Add(idx);
            }

            for (int i = 0; i < v216QFlushScratch.Count; i++)
            {
                BarOfSnapshot snap;
                if (snapshots.TryGetValue(v216QFlushScratch[i], out snap) && snap != null)
                    V216QRenderCompletedFlowSnapshot(snap);
            }
        }

        /// <summary>
        /// Volumetric charts go through the ordered scan. Otherwise a live snapshot is built only
        /// when the fallback is on and the current bar is the live bar. Because idx is CurrentBar,
        /// barsAgo here is always 0, so in realtime with closed-only rendering this path draws
        /// nothing.
        /// </summary>
        private void RenderPrimaryBarFromSnapshot()
        {
            if (hasVolumetric)
            {
                RenderPendingVolumetricSnapshots();
                return;
            }

            int idx = CurrentBar;
            BarOfSnapshot snap = null;
            if (UseLiveMarketDataFallback && idx == liveBarIndex)
            {
                snap = BuildLiveSnapshot(idx, false);
            }

            if (snap == null) return;

            int barsAgo = CurrentBar - idx;
            if (barsAgo < 0 || barsAgo > CurrentBar) return;
            // Historical bars already drawn are not redrawn. Realtime bars are redrawn on each
            // call.
            if (snap.Rendered && State == State.Historical) return;
            if (RenderClosedBarsOnly && barsAgo == 0 && State == State.Realtime) return;

            V370UpdateVolumeFilterCache(snap);
            DrawSnapshot(idx, barsAgo, snap);
            snap.Rendered = true;
            snapshots[idx] = snap;
        }

        /// <summary>
        /// Scans forward from the last rendered index and stops at the first missing snapshot, so
        /// bars are drawn strictly in order. A gap blocks every later bar until that index is
        /// filled, because the cursor only advances past snapshots that exist.
        /// </summary>
        private void RenderPendingVolumetricSnapshots()
        {
            if (snapshots == null || snapshots.Count == 0)
                return;

            int barsAgo = CurrentBars != null && CurrentBars.Length > 0 ? CurrentBars[0] : CurrentBar;
            int maxClosedAbsolute = barsAgo;
            if (State == State.Realtime && RenderClosedBarsOnly)
                maxClosedAbsolute = Math.Max(0, barsAgo - 1);

            for (int idx = Math.Max(0, v1hLastRenderScanIndex + 1); idx <= maxClosedAbsolute; idx++)
            {
                BarOfSnapshot snap;
                if (!snapshots.TryGetValue(idx, out snap) || snap == null)
                    break;

                int age = barsAgo - idx;
                // The closed-only test stops the scan at the forming bar in realtime, even when
                // the limit above is 0.
                if (age < 0 || age > barsAgo || (RenderClosedBarsOnly && age == 0 && State == State.Realtime))
                    break;

                if (!snap.Rendered)
                {
                    DrawSnapshot(idx, age, snap);
                    snap.Rendered = true;
                    snapshots[idx] = snap;
                }

                v1hLastRenderScanIndex = idx;
            }
        }
    }
}
