/*
 * Maintains an order-by-order book on the indicator thread from raw events and trade prints that
 * other threads queue. V281MboOnBarUpdate drains both queues within count and time budgets. DBO
 * events add, move, resize or remove orders in v281MboOrders and v281MboLevels. Each size decrease
 * becomes a pending decrease: prints matched within the match window turn it into fills, and
 * anything left after the window becomes a cancel. Fills, cancels, refills, new orders and prints
 * raise pulses and update lifecycle records. Subscriptions per price are reconciled on a throttle,
 * the adapter calls run on the adapter thread, and BUILD_START / ACK and UNSUBSCRIBED events purge
 * stale orders.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // v281 order-by-order book. The transport postfix queues raw DBO events; the indicator thread
        // drains them here: each order's add / modify / delete moves its quantity at its price level,
        // decreases are resolved against trade prints into fills or cancels.
        private const double V281MboFlowWindowSeconds = 5.0;
        /// <summary>
        /// Seconds within which a print and a decrease may match, in either direction. It is also
        /// how long an unmatched decrease waits before it counts as a cancel.
        /// </summary>
        private const double V281MboMatchSeconds = 1.5;
        /// <summary>
        /// The last bar whose completed-bar work has run, which keeps that work to once per bar.
        /// </summary>
        private int v281MboLastBarHookBar = -1;

        private void V281MboOnBarUpdate()
        {
            if (!EnableV281MboShadow || v53Terminating || State == State.Terminated) return;
            // Initializes lazily on the first realtime call.
            if (State == State.Realtime && !v281MboInitialized) V281MboInitialize();
            if (!v281MboInitialized) return;
            // The drain runs on every call, before the series and state filters, and handles at
            // least 64 events.
            V281MboDrainQueue(Math.Max(64, V298MaximumEventsPerDrain));
            if (BarsInProgress != 0 || State != State.Realtime || CurrentBar < 1) return;
            // Runs on every primary realtime call, ahead of the once-per-bar guard.
            V292UpdateLifecycleOnBar();
            if (CurrentBar == v281MboLastBarHookBar) return;
            v281MboLastBarHookBar = CurrentBar;
            // Copies the edge price only when it is valid; otherwise the previous watch price
            // stays.
            if (unifiedContext != null && !double.IsNaN(unifiedContext.EdgePrice) && unifiedContext.EdgePrice > 0)
            {
                v281MboEdgeWatchPrice = unifiedContext.EdgePrice;
                v281MboEdgeWatchTag = unifiedContext.EdgeTag ?? "EDGE";
            }
            V285RefreshStructuralWatchSnapshot();
            // Works on the bar just completed, CurrentBar - 1, and stops if that bar has no
            // snapshot.
            BarOfSnapshot completed = V301GetSnapshot(CurrentBar - 1);
            if (completed == null) return;
            V281MboWriteSummary(completed, v281MboLatestSnapshot);
            V238ResearchFeatureSnapshot f;
            v238FeatureByBar.TryGetValue(completed.BarIndex, out f);
            // Events are rendered only when a feature snapshot exists for that bar.
            if (f != null) V283RenderMboEvents(completed, f);
            V287LiveForwardOnCompletedBar(completed);
            V281MboFlushWriters(false);
        }

        private int V281MboDrainQueue(int maxEvents)
        {
            if (v53Terminating) return 0;
            DateTime now = DateTime.UtcNow;
            int n = 0;
            V281MboRawEvent e;
            // Budget end in Stopwatch ticks. Example: a frequency of 10,000,000 and an 8 ms budget
            // give 80,000 ticks. The degraded budget applies while backpressure is degraded, and
            // the budget is never below 1 ms.
            long budgetEnd = System.Diagnostics.Stopwatch.GetTimestamp() + System.Diagnostics.Stopwatch.Frequency
                * Math.Max(1, V298IsMboDegraded() ? V298DegradedDrainBudgetMilliseconds : V298NormalDrainBudgetMilliseconds) / 1000;
            // Stops at the event count, at the time budget or when the queue is empty. Depth drops
            // for every item dequeued, nulls included.
            while (n < Math.Max(1, maxEvents) && System.Diagnostics.Stopwatch.GetTimestamp() < budgetEnd && v281MboRawQueue.TryDequeue(out e))
            {
                Interlocked.Decrement(ref v298MboRawQueueDepth);
                n++;
                if (e == null) continue;
                try
                {
                    // Dispatches on Kind and ignores unknown kinds. An exception is recorded and
                    // the loop goes on. A CONNECTION_RESET is applied only when its generation is
                    // newer than the applied epoch.
                    if (e.Kind == "DBO") V281MboApplyEvent(e, now);
                    else if (e.Kind == "BUILD_START") v281MboBuilds[e.ContextTick] = new V281MboBuildState { StartedUtc = e.TimeUtc };
                    else if (e.Kind == "ACK") V281MboCompleteBuild(e);
                    else if (e.Kind == "UNSUBSCRIBED") V281MboPurgeTick(e.ContextTick, DateTime.MaxValue, null);
                    else if (e.Kind == "CONNECTION_RESET" && e.Generation > Volatile.Read(ref v356MboAppliedConnectionEpoch))
                        V356ApplyMboConnectionResetOnOwnerThread((int)e.Generation, e.WatchReason);
                }
                catch (Exception ex) { V53RecordCallbackError("MBO_DRAIN", ex); }
            }
            V281MboTradePrint tp;
            // The trade inbox is drained fully with no budget. Each print is stored, then matched
            // against pending decreases, then scored.
            while (v281MboTradeInbox.TryDequeue(out tp))
            {
                Interlocked.Decrement(ref v281MboTradeInboxDepth);
                if (tp == null) continue;
                v281MboRecentTrades.Enqueue(tp);
                v291TapeWindow.Enqueue(tp);
                V308UpdateStopChain(tp);
                V281MboResolvePendingDecreases(now, false, tp);
                V281MboScoreTrade(tp, now);
            }
            // After the prints, unmatched decreases older than the match window become cancels.
            V281MboResolvePendingDecreases(now, false, null);
            while (v281MboRecentTrades.Count > 0 && (now - v281MboRecentTrades.Peek().TimeUtc).TotalSeconds > V281MboFlowWindowSeconds) v281MboRecentTrades.Dequeue();
            // Tape retention is at least 10 s, and the tape window never holds more than 20000
            // prints.
            int tapeSeconds = Math.Max(10, V292TapeZoneRetentionSeconds);
            while (v291TapeWindow.Count > 0 && ((now - v291TapeWindow.Peek().TimeUtc).TotalSeconds > tapeSeconds || v291TapeWindow.Count > 20000)) v291TapeWindow.Dequeue();
            while (v281MboFlowWindow.Count > 0 && (now - v281MboFlowWindow.Peek().TimeUtc).TotalSeconds > V281MboFlowWindowSeconds) v281MboFlowWindow.Dequeue();
            V298RefreshBackpressure(now);
            return n;
        }

        /// <summary>
        /// Any side string other than exactly "BID" counts as an ask.
        /// </summary>
        private static bool V281MboIsBid(string side) { return string.Equals(side, "BID", StringComparison.Ordinal); }

        private void V281MboAddFlow(DateTime time, int tickKey, bool isBid, string kind, long volume)
        {
            // Zero or negative volume is not recorded.
            if (volume <= 0) return;
            v281MboFlowWindow.Enqueue(new V281MboFlowEvent { TimeUtc = time, TickKey = tickKey, IsBid = isBid, Kind = kind, Volume = volume });
        }

        private void V281MboLevelAdd(int tickKey, string orderId)
        {
            V281MboPriceLevel level;
            if (!v281MboLevels.TryGetValue(tickKey, out level)) { level = new V281MboPriceLevel(); v281MboLevels[tickKey] = level; }
            // An id already at the level is not added twice.
            if (!level.OrderIds.Contains(orderId)) level.OrderIds.Add(orderId);
        }

        private void V281MboLevelRemove(int tickKey, string orderId)
        {
            V281MboPriceLevel level;
            if (!v281MboLevels.TryGetValue(tickKey, out level)) return;
            level.OrderIds.Remove(orderId);
            // Empty levels are removed, so every entry in v281MboLevels holds at least one id.
            if (level.OrderIds.Count == 0) v281MboLevels.Remove(tickKey);
        }

        private long V281MboLevelVolume(int tickKey, bool isBid)
        {
            V281MboPriceLevel level;
            if (!v281MboLevels.TryGetValue(tickKey, out level)) return 0L;
            long sum = 0L;
            foreach (string id in level.OrderIds)
            {
                V281MboOrderState o;
                // Negative quantities count as 0.
                if (v281MboOrders.TryGetValue(id, out o) && o != null && V281MboIsBid(o.Side) == isBid) sum += Math.Max(0L, o.Quantity);
            }
            return sum;
        }

        private void V281MboApplyEvent(V281MboRawEvent e, DateTime now)
        {
            // The dedup key mixes the id, action, price bits, quantity, sequence, priority and
            // generation with unchecked wraparound.
            ulong key = unchecked((ulong)(e.OrderId ?? "").GetHashCode() * 1000003UL ^ (ulong)(e.RawAction ?? "").GetHashCode() * 7919UL
                ^ (ulong)BitConverter.DoubleToInt64Bits(e.Price) * 31UL ^ (ulong)e.Quantity * 131UL ^ (ulong)e.Sequence ^ (ulong)e.Priority * 17UL ^ (ulong)e.Generation * 2654435761UL);
            long seen;
            // An event is dropped only when it has a positive sequence and the same key was seen
            // within 2 s. A dropped event does not refresh the key's timestamp.
            if (e.Sequence > 0 && v281MboDedupTicks.TryGetValue(key, out seen) && now.Ticks - seen < TimeSpan.TicksPerSecond * 2)
            {
                Interlocked.Increment(ref v281MboDeduplicated);
                return;
            }
            v281MboDedupTicks[key] = now.Ticks;
            // Above 20000 keys, keys older than 2 s are pruned. If all keys are recent, the count
            // stays above 20000.
            if (v281MboDedupTicks.Count > 20000)
            {
                long cut = now.Ticks - TimeSpan.TicksPerSecond * 2;
                foreach (ulong k in v281MboDedupTicks.Where(x => x.Value < cut).Select(x => x.Key).ToList()) v281MboDedupTicks.Remove(k);
            }
            Interlocked.Increment(ref v281MboParsed);
            string action = V281MboNormalizeAction(e.RawAction);
            V281MboBuildState build;
            // An event counts as image data when a build is open for its context tick or its raw
            // action contains "image". Image adds raise no ADD flow and no new-order checks.
            bool image = (v281MboBuilds.TryGetValue(e.ContextTick, out build) && build != null) || (e.RawAction ?? "").IndexOf("image", StringComparison.OrdinalIgnoreCase) >= 0;
            // Ids seen during a build are kept so the build's completion can spare them from the
            // purge.
            if (build != null) build.SeenOrderIds.Add(e.OrderId);
            V281MboWriteRaw(e, action, image);
            int tick = PriceToTickIndex(e.Price);
            bool isBid = V281MboIsBid(e.Side);
            // An event with no time is stamped with now.
            DateTime t = e.TimeUtc == DateTime.MinValue ? now : e.TimeUtc;
            V281MboOrderState o;
            v281MboOrders.TryGetValue(e.OrderId, out o);

            // A REMOVE for an unknown order is ignored. The order's whole remaining size becomes a
            // pending decrease marked as removed, which later resolves as a fill or a cancel.
            if (action == "REMOVE")
            {
                if (o == null) return;
                V281MboLevelRemove(o.TickKey, o.OrderId);
                v281MboOrders.Remove(o.OrderId);
                Interlocked.Increment(ref v281MboRemoves);
                V281MboAddPendingDecrease(o, o.Quantity, true, t);
                V292MboLifecycleState life;
                if (v291MboLifecycle.TryGetValue(o.OrderId, out life) && life != null)
                {
                    life.CurrentDisplayed = 0; life.IsWorking = false; life.CompletedUtc = now; life.LastUpdateUtc = now; life.LastBar = CurrentBar;
                    // A trapped record keeps its state.
                    if (!life.IsTrapped) life.State = "DONE";
                }
                return;
            }
            // An update without quantity for an unknown order is ignored.
            if (!e.HasQuantity && o == null) return;
            if (o == null)
            {
                if (e.Quantity <= 0) return;
                o = new V281MboOrderState { OrderId = e.OrderId, Side = e.Side, TickKey = tick, Quantity = e.Quantity, MaxQuantity = e.Quantity, Priority = e.Priority, Sequence = e.Sequence, FirstSeenUtc = t };
                v281MboOrders[o.OrderId] = o;
                V281MboLevelAdd(tick, o.OrderId);
                Interlocked.Increment(ref v281MboAdds);
                V292MboLifecycleState prior = null;
                // The same id returning within 2 s of completion at the same tick, outside an
                // image, is treated as a refill and keeps its refill count.
                bool refilledId = !image && v291MboLifecycle.TryGetValue(o.OrderId, out prior) && prior != null && !prior.IsWorking
                    && prior.CompletedUtc != DateTime.MinValue && (now - prior.CompletedUtc).TotalSeconds <= 2.0 && PriceToTickIndex(prior.CurrentPrice) == tick;
                if (refilledId)
                {
                    prior.IsWorking = true; prior.CompletedUtc = DateTime.MinValue; prior.State = "WORKING";
                    o.RefillCount = prior.RefillCount;
                    V281MboOnRefill(o, e.Quantity, t, now);
                }
                else if (!image)
                {
                    V281MboAddFlow(t, tick, isBid, "ADD", e.Quantity);
                    V281MboOnNewOrder(o, t, now);
                }
                V292GetOrCreateLifecycle(o, now);
                return;
            }
            // Zero or negative priority and sequence values do not overwrite stored ones.
            if (e.Priority > 0) o.Priority = e.Priority;
            if (e.Sequence > 0) o.Sequence = e.Sequence;
            // A price change records MOVE flow at the old tick for the full size and moves the id
            // to the new level.
            if (tick != o.TickKey)
            {
                V281MboAddFlow(t, o.TickKey, isBid, "MOVE", o.Quantity);
                V281MboLevelRemove(o.TickKey, o.OrderId);
                o.TickKey = tick;
                V281MboLevelAdd(tick, o.OrderId);
                Interlocked.Increment(ref v281MboMoves);
                V292MboLifecycleState moved = V292GetOrCreateLifecycle(o, now);
                if (moved != null) moved.MoveCount++;
            }
            if (e.HasQuantity && e.Quantity != o.Quantity)
            {
                Interlocked.Increment(ref v281MboUpdates);
                // A decrease becomes a pending decrease, and its time is kept for refill
                // detection.
                if (e.Quantity < o.Quantity)
                {
                    long dec = o.Quantity - e.Quantity;
                    o.Quantity = e.Quantity;
                    o.LastDecreaseUtc = t;
                    V281MboAddPendingDecrease(o, dec, false, t);
                }
                else
                {
                    long inc = e.Quantity - o.Quantity;
                    // An increase within 2 s of the last decrease is a refill. Example: 50 drops
                    // to 30, then returns to 50 1.2 s later, giving a refill of 20.
                    bool refill = o.LastDecreaseUtc != DateTime.MinValue && (t - o.LastDecreaseUtc).TotalSeconds <= 2.0;
                    o.Quantity = e.Quantity;
                    o.MaxQuantity = Math.Max(o.MaxQuantity, e.Quantity);
                    if (refill) V281MboOnRefill(o, inc, t, now);
                    else V281MboAddFlow(t, tick, isBid, "ADD", inc);
                }
            }
            // The lifecycle record is synced after every non-remove update.
            V292GetOrCreateLifecycle(o, now);
        }

        // Refill of a decreased order at the same price: exact-refill iceberg when fills consumed it.
        private void V281MboOnRefill(V281MboOrderState o, long volume, DateTime t, DateTime now)
        {
            bool isBid = V281MboIsBid(o.Side);
            int side = isBid ? 1 : -1;
            o.RefillCount++;
            o.MaxQuantity = Math.Max(o.MaxQuantity, o.Quantity);
            Interlocked.Increment(ref v281MboRefills);
            V281MboAddFlow(t, o.TickKey, isBid, "REFILL", volume);
            V292MboLifecycleState life = V292GetOrCreateLifecycle(o, now);
            if (life == null) return;
            life.RefillCount = o.RefillCount;
            // Counts as executed when consumed volume plus the order's still-pending decreases
            // reach max(1, V308NativeMinExecutedLots).
            bool executed = life.ConsumedVolume + v281MboPendingDecreases.Where(p => p.OrderId == o.OrderId).Sum(p => p.Volume) >= Math.Max(1, V308NativeMinExecutedLots);
            // An RF pulse fires on every refill with score 50 + 8 * count, capped at 100.
            V292AddPulse("RF", side, life.CurrentPrice, Math.Min(100.0, 50.0 + 8.0 * o.RefillCount), volume, o.OrderId, "REFILL", now);
            if (!executed) return;
            bool known = life.IsExactRefillIceberg;
            // The detection counters increase only once per record.
            if (!life.IsExactRefillIceberg) { life.IsExactRefillIceberg = true; v291IcebergsDetected++; }
            if (life.AggressivePartVolume > 0 && !life.IsAggressiveIceberg) { life.IsAggressiveIceberg = true; v291AggressiveIcebergsDetected++; }
            V292UpdateLifecycleClass(life);
            V292AddPulse(life.IsAggressiveIceberg ? "AIB" : "IB", side, life.CurrentPrice, life.Score, life.ConsumedVolume, o.OrderId, "EXACT_REFILL_" + o.RefillCount.ToString(CultureInfo.InvariantCulture), now);
            // The first exact refill emits ID (defended); later ones emit IT (tested).
            V308EmitIceLifecyclePulse(life, known ? "IT" : "ID", now, known ? "ICE_TESTED_REFILLED" : "ICE_DEFENDED");
        }

        // A new live order: aggressive remainder, front-run of a wall, or the far side of a flip.
        private void V281MboOnNewOrder(V281MboOrderState o, DateTime t, DateTime now)
        {
            bool isBid = V281MboIsBid(o.Side);
            int side = isBid ? 1 : -1;
            long large = Math.Max(1, V281MboLargeOrderThreshold);
            V292MboLifecycleState life = V292GetOrCreateLifecycle(o, now);
            // The aggressive part is same-side aggressor prints at this tick within 0.5 s either
            // side of the order's time.
            long aggressive = v281MboRecentTrades.Where(x => x.AggressorSide == side && PriceToTickIndex(x.Price) == o.TickKey && Math.Abs((t - x.TimeUtc).TotalSeconds) <= 0.5).Sum(x => x.Volume);
            if (aggressive > 0 && life != null)
            {
                life.AggressivePartVolume = aggressive;
                V292UpdateLifecycleClass(life);
                V292AddPulse("AG", side, life.CurrentPrice, Math.Min(100.0, 45.0 + 25.0 * (aggressive + o.Quantity) / large), aggressive, o.OrderId, "AGGRESSIVE_REMAINDER", now);
            }
            // The level behind is one tick farther from the market, tick - side. Example:
            // threshold 100, behind 250 and size 50 pass both tests, and FR scores 55 + 25 = 80.
            long behind = V281MboLevelVolume(o.TickKey - side, isBid);
            if (behind >= 2 * large && behind >= 3 * o.Quantity)
            {
                v291FrontRunEvents++;
                V292AddPulse("FR", side, TickIndexToPrice(o.TickKey), Math.Min(100.0, 55.0 + 10.0 * behind / large), o.Quantity, o.OrderId, "FRONT_OF_WALL", now);
            }
            if (o.Quantity >= large && life != null)
            {
                // The tolerance is a fifth of the size, at least 1; for example a size of 500
                // gives 100.
                long tol = Math.Max(1L, o.Quantity / 5);
                // A flip is an opposite-side CANCEL flow or removed decrease within 1 s, at least
                // the large threshold, within tolerance of this size and within 4 ticks.
                bool flip = v281MboFlowWindow.Any(x => x.Kind == "CANCEL" && x.IsBid != isBid && (t - x.TimeUtc).TotalSeconds <= 1.0
                        && x.Volume >= large && Math.Abs(x.Volume - o.Quantity) <= tol && Math.Abs(x.TickKey - o.TickKey) <= 4)
                    || v281MboPendingDecreases.Any(x => x.Removed && x.IsBid != isBid && (t - x.TimeUtc).TotalSeconds <= 1.0
                        && x.Volume >= large && Math.Abs(x.Volume - o.Quantity) <= tol && Math.Abs(x.TickKey - o.TickKey) <= 4);
                if (flip)
                {
                    life.IsFlip = true;
                    V292UpdateLifecycleClass(life);
                    V292AddPulse("FL", side, life.CurrentPrice, Math.Min(100.0, 55.0 + 15.0 * o.Quantity / large), o.Quantity, o.OrderId, "SIDE_FLIP", now);
                }
            }
        }

        private void V281MboAddPendingDecrease(V281MboOrderState o, long volume, bool removed, DateTime t)
        {
            if (o == null || volume <= 0) return;
            V281MboPendingDecrease p = new V281MboPendingDecrease { TimeUtc = t, OrderId = o.OrderId, TickKey = o.TickKey, Price = TickIndexToPrice(o.TickKey), IsBid = V281MboIsBid(o.Side), Volume = volume, Removed = removed, OrderFirstSeenUtc = o.FirstSeenUtc };
            v281MboPendingDecreases.Add(p);
            v281MboPendingDecreaseSerial++;
            // Prints that arrived before the book change.
            foreach (V281MboTradePrint tp in v281MboRecentTrades)
            {
                // Stops once the decrease is fully matched.
                if (p.Volume <= 0) break;
                V281MboMatch(p, tp, t);
            }
            // A fully matched decrease is never left pending.
            if (p.Volume <= 0) v281MboPendingDecreases.Remove(p);
            // Publishes the count for other threads.
            Interlocked.Exchange(ref v281MboPendingDecreaseCount, v281MboPendingDecreases.Count);
        }

        private void V281MboMatch(V281MboPendingDecrease p, V281MboTradePrint tp, DateTime now)
        {
            if (p == null || tp == null || tp.RemainingVolume <= 0 || p.Volume <= 0) return;
            // A print must be at the same tick; bid decreases match sell aggressors (AggressorSide
            // < 0) and ask decreases match buy aggressors.
            if (PriceToTickIndex(tp.Price) != p.TickKey || p.IsBid != (tp.AggressorSide < 0)) return;
            if (Math.Abs((tp.TimeUtc - p.TimeUtc).TotalSeconds) > V281MboMatchSeconds) return;
            // Both sides are reduced, so one print's volume is never matched twice.
            long fill = Math.Min(p.Volume, tp.RemainingVolume);
            p.Volume -= fill;
            tp.RemainingVolume -= fill;
            V281MboOnExecution(p, fill, now);
        }

        // Resolves displayed-size decreases: matched to a print = fill; unmatched after the window (or at finalize) = cancel.
        private void V281MboResolvePendingDecreases(DateTime now, bool finalize, V281MboTradePrint trade)
        {
            // A new print is matched against pending decreases oldest first until its volume is
            // used up.
            if (trade != null)
                foreach (V281MboPendingDecrease p in v281MboPendingDecreases)
                {
                    if (trade.RemainingVolume <= 0) break;
                    V281MboMatch(p, trade, now);
                }
            // Iterates backwards so RemoveAt is safe. Fully matched entries are dropped; the rest
            // wait out the match window unless finalize is set.
            for (int i = v281MboPendingDecreases.Count - 1; i >= 0; i--)
            {
                V281MboPendingDecrease p = v281MboPendingDecreases[i];
                if (p.Volume <= 0) { v281MboPendingDecreases.RemoveAt(i); continue; }
                if (!finalize && (now - p.TimeUtc).TotalSeconds <= V281MboMatchSeconds) continue;
                V281MboOnCancel(p, now);
                v281MboPendingDecreases.RemoveAt(i);
            }
            Interlocked.Exchange(ref v281MboPendingDecreaseCount, v281MboPendingDecreases.Count);
        }

        private void V281MboOnExecution(V281MboPendingDecrease p, long fill, DateTime now)
        {
            int side = p.IsBid ? 1 : -1;
            Interlocked.Increment(ref v281MboExecutions);
            // EXEC flow is stamped with the processing time, not the print time.
            V281MboAddFlow(now, p.TickKey, p.IsBid, "EXEC", fill);
            V292MboLifecycleState life;
            if (v291MboLifecycle.TryGetValue(p.OrderId, out life) && life != null)
            {
                life.ConsumedVolume += fill;
                life.EstimatedExecuted += fill;
                life.LastUpdateUtc = now;
                V292UpdateLifecycleClass(life);
            }
            long levelVolume = V281MboLevelVolume(p.TickKey, p.IsBid);
            // Includes the fill just added above.
            long exec3 = v281MboFlowWindow.Where(x => x.Kind == "EXEC" && x.TickKey == p.TickKey && x.IsBid == p.IsBid && (now - x.TimeUtc).TotalSeconds <= 3.0).Sum(x => x.Volume);
            long large = Math.Max(1, V281MboLargeOrderThreshold);
            // Hidden liquidity: fills keep coming at a level that is replenished by other orders (the orders added at
            // this price and side from the synthetic-iceberg window before this fill on, in the book's event time).
            int replacements = v281MboFlowWindow.Count(x => x.Kind == "ADD" && x.TickKey == p.TickKey && x.IsBid == p.IsBid && (p.TimeUtc - x.TimeUtc).TotalMilliseconds <= Math.Max(100, V292SyntheticIcebergWindowMs));
            // Example: threshold 100, resting 80, 3-second execution 150 and enough replacement
            // adds mark a synthetic iceberg and score 55 + 15 * 150 / 80, capped at 100.
            if (replacements >= Math.Max(1, V292SyntheticIcebergReplacements) && exec3 > levelVolume && exec3 >= large)
            {
                V281MboPriceLevel level;
                if (v281MboLevels.TryGetValue(p.TickKey, out level))
                    foreach (string id in level.OrderIds)
                    {
                        V292MboLifecycleState s;
                        V281MboOrderState o;
                        // Marks every same-side order at the level not already flagged.
                        if (!v281MboOrders.TryGetValue(id, out o) || V281MboIsBid(o.Side) != p.IsBid || !v291MboLifecycle.TryGetValue(id, out s) || s == null || s.IsSyntheticIceberg) continue;
                        s.IsSyntheticIceberg = true;
                        V292UpdateLifecycleClass(s);
                    }
                v291SyntheticIcebergsDetected++;
                V292AddPulse("SIB", side, p.Price, Math.Min(100.0, 55.0 + 15.0 * exec3 / Math.Max(1L, levelVolume)), exec3, p.OrderId, "HIDDEN_REFILL_LEVEL", now);
            }
            // Absorption needs resting size left and execution of at least max(threshold, twice
            // the resting size).
            if (levelVolume > 0 && exec3 >= Math.Max(large, 2 * levelVolume))
                V292AddPulse("PA", side, p.Price, Math.Min(100.0, 50.0 + 20.0 * exec3 / Math.Max(1L, levelVolume)), exec3, p.OrderId, "PASSIVE_ABSORPTION", now);
            // An emptied level raises QD for the opposite side, -side.
            if (levelVolume == 0 && exec3 >= large)
                V292AddPulse("QD", -side, p.Price, Math.Min(100.0, 50.0 + 20.0 * exec3 / large), exec3, p.OrderId, "QUEUE_DEPLETED", now);
        }

        private void V281MboOnCancel(V281MboPendingDecrease p, DateTime now)
        {
            Interlocked.Increment(ref v281MboCancels);
            // Every unmatched decrease records CANCEL flow; the rest runs only for removed orders
            // that have a record.
            V281MboAddFlow(now, p.TickKey, p.IsBid, "CANCEL", p.Volume);
            V292MboLifecycleState life;
            if (!p.Removed || !v291MboLifecycle.TryGetValue(p.OrderId, out life) || life == null) return;
            // An iceberg episode pulled without being trapped becomes CANCELLED and emits IC.
            if (V308IsIceEpisode(life) && !life.IsTrapped && life.State == "DONE") { life.State = "CANCELLED"; V308EmitIceLifecyclePulse(life, "IC", now, "ICE_PULLED"); }
            long large = Math.Max(1, V281MboLargeOrderThreshold);
            // Short-lived means removed within 2 s of being first seen.
            bool shortLived = p.OrderFirstSeenUtc != DateTime.MinValue && (p.TimeUtc - p.OrderFirstSeenUtc).TotalSeconds <= 2.0;
            // A spoof is large, never filled, short-lived and within 3 ticks of the same side's
            // best price.
            if (p.Volume >= large && life.ConsumedVolume == 0 && shortLived && Math.Abs(life.CurrentPrice - (p.IsBid ? v281MboBestBid : v281MboBestAsk)) <= 3 * TickSize)
            {
                life.IsSpoof = true;
                Interlocked.Increment(ref v281MboSpoofCandidates);
                V281MboAddFlow(now, p.TickKey, p.IsBid, "SPOOF", p.Volume);
                V292UpdateLifecycleClass(life);
                V292AddPulse("SF", p.IsBid ? 1 : -1, p.Price, Math.Min(100.0, 50.0 + 15.0 * p.Volume / large), p.Volume, p.OrderId, "LARGE_PULLED_UNFILLED", now);
            }
        }

        // Tape-side pulses: big print, multi-level sweep, high-frequency burst.
        private void V281MboScoreTrade(V281MboTradePrint tp, DateTime now)
        {
            long large = Math.Max(1, V281MboLargeOrderThreshold);
            if (tp.Volume >= large) V292AddPulse("BT", tp.AggressorSide, tp.Price, Math.Min(100.0, 50.0 + 25.0 * tp.Volume / large), tp.Volume, "", "BIG_PRINT", now);
            // This print is already in v281MboRecentTrades, so the burst includes it.
            List<V281MboTradePrint> burst = v281MboRecentTrades.Where(x => x.AggressorSide == tp.AggressorSide && (tp.TimeUtc - x.TimeUtc).TotalMilliseconds <= Math.Max(100, V292QueueSweepWindowMs)).ToList();
            int levels = burst.Select(x => PriceToTickIndex(x.Price)).Distinct().Count();
            if (levels >= Math.Max(1, V292QueueSweepMinTicks) && burst.Sum(x => x.Volume) >= Math.Max(1, V292QueueSweepMinVolume))
            {
                v291QueueSweepEvents++;
                V292AddPulse("QS", tp.AggressorSide, tp.Price, Math.Min(100.0, 50.0 + 10.0 * levels), burst.Sum(x => x.Volume), "", "SWEEP_" + levels.ToString(CultureInfo.InvariantCulture) + "_LEVELS", now);
            }
            List<V281MboTradePrint> second = v281MboRecentTrades.Where(x => x.AggressorSide == tp.AggressorSide && (tp.TimeUtc - x.TimeUtc).TotalSeconds <= 1.0).ToList();
            // HFT needs at least 15 same-side prints in the last second averaging at most 2 lots.
            if (second.Count >= 15 && second.Average(x => (double)x.Volume) <= 2.0)
            {
                v291HftEvents++;
                V292AddPulse("HT", tp.AggressorSide, tp.Price, Math.Min(100.0, 40.0 + 2.0 * second.Count), second.Sum(x => x.Volume), "", "HFT_BURST", now);
            }
        }

        // End of a rebuild image for one subscribed price: orders there that the image did not contain are stale.
        private void V281MboCompleteBuild(V281MboRawEvent e)
        {
            V281MboBuildState build;
            // An ACK for a tick with no open build is ignored.
            if (!v281MboBuilds.TryGetValue(e.ContextTick, out build) || build == null) return;
            v281MboBuilds.Remove(e.ContextTick);
            // Orders first seen before the build started and missing from the image are purged.
            V281MboPurgeTick(e.ContextTick, build.StartedUtc, build.SeenOrderIds);
        }

        // Removes orders at one price first seen before 'before' and absent from 'keep'.
        private void V281MboPurgeTick(int tickKey, DateTime before, HashSet<string> keep)
        {
            // ToList is taken before removal. With a null keep set and DateTime.MaxValue, as
            // UNSUBSCRIBED passes, every order at the tick goes.
            foreach (V281MboOrderState o in v281MboOrders.Values.Where(x => x.TickKey == tickKey && x.FirstSeenUtc < before && (keep == null || !keep.Contains(x.OrderId))).ToList())
            {
                V281MboLevelRemove(o.TickKey, o.OrderId);
                v281MboOrders.Remove(o.OrderId);
                Interlocked.Increment(ref v281MboPurgeCount);
                V292MboLifecycleState life;
                // Purged orders get no pending decrease, so their size counts as neither a fill
                // nor a cancel.
                if (v291MboLifecycle.TryGetValue(o.OrderId, out life) && life != null) { life.IsWorking = false; life.CurrentDisplayed = 0; life.CompletedUtc = DateTime.UtcNow; }
            }
        }

        // Keeps one DBO subscription per wanted price: the core levels around the inside market and the structural watch levels.
        private void V281MboReconcileSubscriptions(bool force)
        {
            if (!v281MboStarted || v281MboSubscribeMethod == null || v281MboMdConn == null || TickSize <= 0) return;
            // The exchange lets only one reconcile run at a time, and finally resets the flag.
            if (Interlocked.Exchange(ref v281MboReconcileBusy, 1) != 0) return;
            try
            {
                DateTime now = DateTime.UtcNow;
                // Runs at most once per second unless forced.
                if (!force && v281MboLastReconcileUtc != DateTime.MinValue && (now - v281MboLastReconcileUtc).TotalMilliseconds < 1000.0) return;
                v281MboLastReconcileUtc = now;
                Dictionary<int, string> wanted = new Dictionary<int, string>();
                int max = Math.Max(2, V281MboMaxPriceSubscriptions);
                // Core per side is at most half the maximum. Example: max 20 and setting 5 give 5
                // bid ticks down from the best bid and 5 ask ticks up from the best ask.
                int core = Math.Max(1, Math.Min(V281MboCoreLevelsPerSide, max / 2));
                if (v281MboBestBid > 0) for (int i = 0; i < core; i++) wanted[PriceToTickIndex(v281MboBestBid) - i] = "CORE";
                if (v281MboBestAsk > 0) for (int i = 0; i < core; i++) wanted[PriceToTickIndex(v281MboBestAsk) + i] = "CORE";
                // The edge price is added only if there is room and the price is not already
                // wanted.
                if (!double.IsNaN(v281MboEdgeWatchPrice) && v281MboEdgeWatchPrice > 0 && wanted.Count < max)
                {
                    int et = PriceToTickIndex(v281MboEdgeWatchPrice);
                    if (!wanted.ContainsKey(et)) wanted[et] = "EDGE:" + v281MboEdgeWatchTag;
                }
                List<V285MboWatchCandidate> watch;
                lock (v285MboWatchSync) watch = v285MboWatchSnapshot;
                if (watch != null)
                    foreach (V285MboWatchCandidate c in watch.OrderByDescending(x => x.Priority))
                    {
                        if (wanted.Count >= max) break;
                        for (int r = -Math.Max(0, V285RemoteEdgeRadiusTicks); r <= Math.Max(0, V285RemoteEdgeRadiusTicks) && wanted.Count < max; r++)
                            if (!wanted.ContainsKey(c.TickKey + r)) wanted[c.TickKey + r] = "WATCH:" + (c.Tag ?? "EDGE");
                    }
                List<V281MboSubscription> add = new List<V281MboSubscription>();
                List<V281MboSubscription> drop = new List<V281MboSubscription>();
                lock (v281MboSync)
                {
                    foreach (KeyValuePair<int, string> w in wanted)
                    {
                        V281MboSubscription sub;
                        // An existing subscription is refreshed in place, not subscribed again.
                        if (v281MboSubscriptions.TryGetValue(w.Key, out sub)) { sub.LastWantedUtc = now; sub.Reason = w.Value; continue; }
                        long gen = Interlocked.Increment(ref v281MboGenerationCounter);
                        sub = new V281MboSubscription { TickKey = w.Key, Price = TickIndexToPrice(w.Key), Generation = gen, Reason = w.Value, LastWantedUtc = now };
                        // The context holds its owner through a WeakReference.
                        sub.Context = new V281MboSubscriptionContext { Owner = new WeakReference(this), TickKey = w.Key, Generation = gen, Reason = w.Value };
                        v281MboSubscriptions[w.Key] = sub;
                        add.Add(sub);
                    }
                    // A price that is no longer wanted is dropped only after 10 s without being
                    // wanted.
                    foreach (V281MboSubscription sub in v281MboSubscriptions.Values.Where(x => !wanted.ContainsKey(x.TickKey) && (now - x.LastWantedUtc).TotalSeconds > 10.0).ToList())
                    {
                        v281MboSubscriptions.Remove(sub.TickKey);
                        drop.Add(sub);
                    }
                }
                if (add.Count == 0 && drop.Count == 0) return;
                // Orders at a dropped price get no more updates: the indicator thread purges them.
                foreach (V281MboSubscription sub in drop)
                    V298EnqueueMboRaw(new V281MboRawEvent { Kind = "UNSUBSCRIBED", ContextTick = sub.TickKey, Generation = sub.Generation, WatchReason = sub.Reason, TimeUtc = now });
                // Adapter calls run through reflection on the adapter thread, unsubscribes first.
                V281MboRunOnAdapterThread(() =>
                {
                    foreach (V281MboSubscription sub in drop)
                    {
                        try { if (v281MboUnsubscribeMethod != null) v281MboUnsubscribeMethod.Invoke(v281MboMdConn, new object[] { v281MboProviderExchange, v281MboProviderTicker, sub.Price, sub.Context }); }
                        catch (Exception ex) { V281MboDiag("V285_MBO_UNSUBSCRIBE_ERROR|" + V281MboRootError(ex), false); }
                    }
                    foreach (V281MboSubscription sub in add)
                    {
                        try
                        {
                            // BUILD_START is queued ahead of the subscribe and rebuild calls, so
                            // the build is open for this tick when their events are drained.
                            V298EnqueueMboRaw(new V281MboRawEvent { Kind = "BUILD_START", ContextTick = sub.TickKey, Generation = sub.Generation, WatchReason = sub.Reason, TimeUtc = DateTime.UtcNow });
                            v281MboSubscribeMethod.Invoke(v281MboMdConn, new object[] { v281MboProviderExchange, v281MboProviderTicker, sub.Price, sub.Context });
                            if (v281MboRebuildMethod != null) v281MboRebuildMethod.Invoke(v281MboMdConn, new object[] { v281MboProviderExchange, v281MboProviderTicker, sub.Price, sub.Context });
                        }
                        catch (Exception ex) { V281MboDiag("V285_MBO_SUBSCRIBE_ERROR|" + V281MboRootError(ex), true); }
                    }
                });
                V281MboDiag("V285_MBO_RECONCILE|add=" + add.Count + "|drop=" + drop.Count + "|wanted=" + wanted.Count, false);
            }
            catch (Exception ex) { V281MboDiag("V285_MBO_RECONCILE_ERROR|" + V281MboRootError(ex), true); }
            finally { Volatile.Write(ref v281MboReconcileBusy, 0); }
        }

        private void V281MboUnsubscribeAll()
        {
            List<V281MboSubscription> subs;
            // The list is copied and cleared under the lock, and adapter errors are ignored.
            lock (v281MboSync) { subs = v281MboSubscriptions.Values.ToList(); v281MboSubscriptions.Clear(); }
            if (subs.Count == 0 || v281MboUnsubscribeMethod == null || v281MboMdConn == null) return;
            V281MboRunOnAdapterThread(() =>
            {
                foreach (V281MboSubscription sub in subs)
                {
                    try { v281MboUnsubscribeMethod.Invoke(v281MboMdConn, new object[] { v281MboProviderExchange, v281MboProviderTicker, sub.Price, sub.Context }); }
                    catch { }
                }
            });
        }
    }
}
