/*
 * Keeps one lifecycle record per order id, tracks passive-liquidity heat trails, scores
 * front-running levels and builds the MBO book snapshot. V281MboBuildSnapshot calls
 * V283MboCollectLevelMetrics, which splits each price level of v281MboLevels by side, sums the
 * live orders in v281MboOrders, adds 3-second flow totals and L2 parity, then scores each row. The
 * snapshot sums those rows per side, picks the best walls, derives pull-stack and vacuum signals,
 * reads recent pulses through V281MboPulseScore and takes the strongest working iceberg from
 * v291MboLifecycle. Lifecycle records are created or refreshed by V292GetOrCreateLifecycle and
 * classed and scored by V292UpdateLifecycleClass. The L2 mirror, the watch snapshot and the
 * subscription table are read under their own locks; the other collections are read without one.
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
        // v292 order lifecycle: one record per order id, kept after the order leaves the book for the retention window.
        private V292MboLifecycleState V292GetOrCreateLifecycle(V281MboOrderState order, DateTime now)
        {
            // Returns null for a missing order or an empty id, so every caller must check the
            // result before using it.
            if (order == null || string.IsNullOrEmpty(order.OrderId)) return null;
            double price = TickIndexToPrice(order.TickKey);
            V292MboLifecycleState s;
            // A null value stored under the id is replaced just like a missing one. A new record
            // takes Side +1 for a bid and -1 for anything else, and its origin price and bar come
            // from this first call.
            if (!v291MboLifecycle.TryGetValue(order.OrderId, out s) || s == null)
            {
                s = new V292MboLifecycleState
                {
                    OrderId = order.OrderId, Side = V281MboIsBid(order.Side) ? 1 : -1,
                    OriginPrice = price, OriginBar = CurrentBar, LastTouchBar = -1
                };
                v291MboLifecycle[order.OrderId] = s;
                // Counts records created, not updates.
                v291LifecycleEvents++;
            }
            s.CurrentPrice = price;
            s.CurrentDisplayed = Math.Max(0L, order.Quantity);
            // RefillCount never goes down here: it keeps the larger of the record's count and the
            // order's count.
            s.RefillCount = Math.Max(s.RefillCount, order.RefillCount);
            s.LastBar = CurrentBar;
            s.LastUpdateUtc = now;
            // This only ever sets IsWorking to true, and only while the order has size and is
            // still in the live book. The REMOVE and purge paths are what set it to false and
            // stamp CompletedUtc.
            if (order.Quantity > 0 && v281MboOrders.ContainsKey(order.OrderId)) { s.IsWorking = true; s.CompletedUtc = DateTime.MinValue; }
            return s;
        }

        private void V292UpdateLifecycleClass(V292MboLifecycleState s)
        {
            if (s == null) return;
            // The threshold is floored at 1, so the divisions below never divide by zero.
            long large = Math.Max(1, V281MboLargeOrderThreshold);
            // Example: threshold 100, consumed 30 and aggressive 20 give 10 * 50 / 100 = 5. The
            // term reaches its cap of 20 once the two together are twice the threshold.
            double volumeTerm = Math.Min(20.0, 10.0 * (s.ConsumedVolume + s.AggressivePartVolume) / (double)large);
            string cls; double baseScore;
            // Flags are tested in priority order and the first true one wins, so a trapped iceberg
            // outranks every other class.
            if (s.IsTrapped) { cls = "TRAPPED_ICEBERG"; baseScore = 72.0; }
            else if (s.IsAggressiveIceberg) { cls = "AGGRESSIVE_ICEBERG"; baseScore = 66.0; }
            else if (s.IsExactRefillIceberg) { cls = "EXACT_ICEBERG"; baseScore = 62.0; }
            else if (s.IsSyntheticIceberg) { cls = "SYNTHETIC_ICEBERG"; baseScore = 56.0; }
            else if (s.IsFlip) { cls = "FLIP"; baseScore = 55.0; }
            else if (s.IsSpoof) { cls = "SPOOF"; baseScore = 50.0; }
            else if (s.AggressivePartVolume > 0) { cls = "AGGRESSIVE_ORDER"; baseScore = 45.0; }
            else { cls = "ORDER"; baseScore = 20.0; }
            s.Class = cls;
            // Example: EXACT_ICEBERG with base 62, volume term 5 and 3 refills (4 * 3 = 12, which
            // is the cap) gives 79. The result is clamped to 0..100.
            s.Score = Math.Max(0.0, Math.Min(100.0, baseScore + volumeTerm + Math.Min(12.0, 4.0 * s.RefillCount)));
            // Evidence quality: exact refills, fills matched to prints and bar touches each add confidence.
            s.Quality = Math.Max(0.0, Math.Min(100.0, 30.0 + 12.0 * Math.Min(4, s.RefillCount) + (s.ConsumedVolume > 0 ? 15.0 : 0.0) + 5.0 * Math.Min(4, s.TouchCount) + (s.IsTrapped ? 10.0 : 0.0)));
            // State is overwritten only while the order is working and not trapped, and a plain
            // ORDER shows as WORKING. Finished or trapped records keep the State set elsewhere.
            if (s.IsWorking && !s.IsTrapped) s.State = cls == "ORDER" ? "WORKING" : cls;
        }

        // Passive-liquidity heat trails: one per price and side that shows a wall, strong level or iceberg.
        private void V292UpdateHeatTrails(List<V224BookLevelSnapshot> levels, DateTime now)
        {
            if (levels == null || TickSize <= 0) return;
            // Holds the keys present in this snapshot; after the loop, every trail that is not in
            // it gets deactivated.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (V224BookLevelSnapshot row in levels)
            {
                if (row == null || row.Volume <= 0) continue;
                bool iceberg = row.IcebergOrderCount > 0 || row.AggressiveIcebergOrderCount > 0 || row.TrappedIcebergOrderCount > 0 || row.SyntheticIcebergOrderCount > 0;
                // Only walls, strong levels and rows that carry any kind of iceberg make a trail.
                if (!row.IsWall && !row.IsStrong && !iceberg) continue;
                int tick = PriceToTickIndex(row.Price);
                // Example key: a bid at tick 4512 gives "B|4512". The bid and the ask at the same
                // price stay separate trails.
                string key = (row.IsBid ? "B|" : "A|") + tick.ToString(CultureInfo.InvariantCulture);
                seen.Add(key);
                V292HeatTrailState t;
                if (!v291HeatTrails.TryGetValue(key, out t) || t == null)
                {
                    t = new V292HeatTrailState { Side = row.IsBid ? 1 : -1, Price = row.Price, FirstBar = CurrentBar };
                    v291HeatTrails[key] = t;
                }
                // A touch counts at most once per bar: only when the trail was inactive or was
                // last updated on an earlier bar, and the live last price is within half a tick of
                // the row.
                if (!t.IsActive || t.LastBar != CurrentBar)
                {
                    double last = liveLastPrice;
                    if (last > 0 && Math.Abs(last - row.Price) <= TickSize * 0.5) t.TouchCount++;
                }
                t.LastBar = CurrentBar;
                t.CurrentVolume = row.Volume;
                t.MaxVolume = Math.Max(t.MaxVolume, row.Volume);
                t.MaxOrders = Math.Max(t.MaxOrders, row.OrderCount);
                t.BestQuality = Math.Max(t.BestQuality, row.Quality);
                t.IsEdge = t.IsEdge || row.IsEdgeWall;
                t.IsIceberg = t.IsIceberg || iceberg;
                t.IsActive = true;
                // When the row has no LevelClass, the class falls back to W for a wall and S
                // otherwise.
                t.Class = string.IsNullOrEmpty(row.LevelClass) ? (row.IsWall ? "W" : "S") : row.LevelClass;
            }
            // Trails missing from this snapshot are kept, with their history, but marked inactive
            // with zero current volume.
            foreach (KeyValuePair<string, V292HeatTrailState> kv in v291HeatTrails)
                if (kv.Value != null && !seen.Contains(kv.Key)) { kv.Value.IsActive = false; kv.Value.CurrentVolume = 0; }
            // Example: V292HeatmapMaxTrails 25 gives a cap of 100. The floor of 10 gives a cap of
            // at least 40.
            int cap = Math.Max(10, V292HeatmapMaxTrails) * 4;
            // Only inactive or null trails are evicted, oldest LastBar first, so active trails can
            // keep the count above the cap. ToList takes the keys before any Remove, so the
            // dictionary is not changed while it is enumerated.
            if (v291HeatTrails.Count > cap)
                foreach (string k in v291HeatTrails.Where(x => x.Value == null || !x.Value.IsActive).OrderBy(x => x.Value == null ? int.MinValue : x.Value.LastBar).Select(x => x.Key).Take(v291HeatTrails.Count - cap).ToList())
                    v291HeatTrails.Remove(k);
        }

        // Front-running: young orders sitting one tick in front of a larger wall on the same side.
        private double V292ScoreFrontRunLevel(V224BookLevelSnapshot row, DateTime now)
        {
            // Returns 0 for a missing or empty row, a row with no orders, or an unknown tick size.
            if (row == null || row.Volume <= 0 || row.Orders == null || row.Orders.Count == 0 || TickSize <= 0) return 0.0;
            int tick = PriceToTickIndex(row.Price);
            // "Behind" is the same-side level one tick farther from the market: tick - 1 for a bid
            // and tick + 1 for an ask.
            long behind = V281MboLevelVolume(row.IsBid ? tick - 1 : tick + 1, row.IsBid);
            long large = Math.Max(1, V281MboLargeOrderThreshold);
            // Young size is the quantity of orders at most 5 seconds old.
            long young = row.Orders.Where(o => o != null && o.AgeSeconds <= 5.0).Sum(o => o.Quantity);
            // Scores only when young size exists and the level behind is at least twice the large
            // threshold and at least twice this level's volume.
            if (young <= 0 || behind < 2 * large || behind < 2 * row.Volume) return 0.0;
            // Example: volume 50, behind 200, young 25 gives 40 + 20 * min(2, 4) + 20 * 0.5 = 90.
            double score = 40.0 + 20.0 * Math.Min(2.0, behind / (double)Math.Max(1L, row.Volume)) + 20.0 * Math.Min(1.0, young / (double)row.Volume);
            int side = row.IsBid ? 1 : -1;
            // Adds 10 when a same-side FR pulse at this price fired within the last 10 seconds.
            if (v291MboPulses.Any(p => p != null && p.Code == "FR" && p.Side == side && Math.Abs(p.Price - row.Price) <= TickSize * 0.5 && (now - p.TimeUtc).TotalSeconds <= 10.0)) score += 10.0;
            return Math.Max(0.0, Math.Min(100.0, score));
        }

        private bool V283MboIsEdgeTick(int tick, List<V285MboWatchCandidate> watch)
        {
            int radius = Math.Max(0, V285RemoteEdgeRadiusTicks);
            // A tick is an edge when it is within the radius of the edge watch price or of any
            // watch candidate. A negative radius is treated as 0.
            if (!double.IsNaN(v281MboEdgeWatchPrice) && v281MboEdgeWatchPrice > 0 && Math.Abs(PriceToTickIndex(v281MboEdgeWatchPrice) - tick) <= radius) return true;
            return watch != null && watch.Any(w => w != null && Math.Abs(w.TickKey - tick) <= radius);
        }

        // Per price and side: exact MBO volume, order statistics, 3-second flow, L2 parity and a level quality score.
        private List<V283MboLevelMetrics> V283MboCollectLevelMetrics(DateTime now)
        {
            List<V283MboLevelMetrics> rows = new List<V283MboLevelMetrics>();
            List<V285MboWatchCandidate> watch;
            // Only the list reference is taken under the lock; the list itself is read after the
            // lock is released.
            lock (v285MboWatchSync) watch = v285MboWatchSnapshot;
            Dictionary<int, long> l2Bid, l2Ask;
            lock (v281MboL2MirrorSync)
            {
                // Copies the L2 mirror volumes under its lock so the rest of the method holds no
                // lock. A null entry counts as 0.
                l2Bid = v281MboL2BidByTick.ToDictionary(x => x.Key, x => x.Value == null ? 0L : x.Value.Volume);
                l2Ask = v281MboL2AskByTick.ToDictionary(x => x.Key, x => x.Value == null ? 0L : x.Value.Volume);
            }
            // Flow is summed over the last 3 seconds of v281MboFlowWindow under keys like
            // "4512|B|EXEC".
            Dictionary<string, long> flow = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (V281MboFlowEvent fe in v281MboFlowWindow)
            {
                if (fe == null || (now - fe.TimeUtc).TotalSeconds > 3.0) continue;
                string k = fe.TickKey.ToString(CultureInfo.InvariantCulture) + (fe.IsBid ? "|B|" : "|A|") + fe.Kind;
                long v; flow.TryGetValue(k, out v); flow[k] = v + fe.Volume;
            }
            // Returns 0 for any tick, side and kind with no flow in the window.
            Func<int, bool, string, long> f3 = (tick, bid, kind) => { long v; flow.TryGetValue(tick.ToString(CultureInfo.InvariantCulture) + (bid ? "|B|" : "|A|") + kind, out v); return v; };
            Dictionary<int, string> reasons;
            lock (v281MboSync) reasons = v281MboSubscriptions.ToDictionary(x => x.Key, x => x.Value.Reason);
            // Each level is split by side because its OrderIds can hold orders of both sides. Ids
            // that are no longer in v281MboOrders, and orders with no size, are skipped.
            foreach (KeyValuePair<int, V281MboPriceLevel> kv in v281MboLevels)
            {
                for (int sideIx = 0; sideIx < 2; sideIx++)
                {
                    bool bid = sideIx == 0;
                    List<V281MboOrderState> orders = new List<V281MboOrderState>();
                    foreach (string id in kv.Value.OrderIds)
                    {
                        V281MboOrderState o;
                        if (v281MboOrders.TryGetValue(id, out o) && o != null && o.Quantity > 0 && V281MboIsBid(o.Side) == bid) orders.Add(o);
                    }
                    // A side with no live orders at this price yields no row.
                    if (orders.Count == 0) continue;
                    long volume = orders.Sum(o => o.Quantity);
                    // l2 stays 0 when the mirror has no entry at this tick.
                    long l2; (bid ? l2Bid : l2Ask).TryGetValue(kv.Key, out l2);
                    string reason;
                    // Parity is min over max of the MBO and L2 sizes, for example 80 against 100
                    // gives 0.8; it is 0 when L2 has nothing. An order with no first-seen time
                    // counts as age 0. An unsubscribed price gets the reason BOOK.
                    V283MboLevelMetrics m = new V283MboLevelMetrics
                    {
                        TickKey = kv.Key, Price = TickIndexToPrice(kv.Key), IsBid = bid, Volume = volume,
                        L2Volume = (int)Math.Min(int.MaxValue, l2), OrderCount = orders.Count, LargestOrder = orders.Max(o => o.Quantity),
                        AverageOrderSize = volume / (double)orders.Count,
                        OldestOrderAgeSeconds = orders.Max(o => o.FirstSeenUtc == DateTime.MinValue ? 0.0 : Math.Max(0.0, (now - o.FirstSeenUtc).TotalSeconds)),
                        Add3S = f3(kv.Key, bid, "ADD"), Cancel3S = f3(kv.Key, bid, "CANCEL"), Exec3S = f3(kv.Key, bid, "EXEC"),
                        Refill3S = f3(kv.Key, bid, "REFILL"), Move3S = f3(kv.Key, bid, "MOVE"), Spoof3S = f3(kv.Key, bid, "SPOOF"),
                        ParityScore = l2 <= 0 ? 0.0 : Math.Min(volume, l2) / (double)Math.Max(volume, l2),
                        IsEdge = V283MboIsEdgeTick(kv.Key, watch),
                        WatchReason = reasons.TryGetValue(kv.Key, out reason) ? reason : "BOOK"
                    };
                    rows.Add(m);
                }
            }
            // The average volume is taken over all rows of both sides and floored at 1.
            double avg = rows.Count == 0 ? 1.0 : Math.Max(1.0, rows.Average(r => (double)r.Volume));
            long large = Math.Max(1, V281MboLargeOrderThreshold);
            foreach (V283MboLevelMetrics m in rows)
            {
                // Example: volume equal to the average gives 25, 4 orders give 12, a large order
                // gives 10, age 6 s gives 6 and parity 0.8 gives 8. 20 cancelled against 80
                // resting subtracts 15 * 20 / 100 = 3, for a total of 58.
                double q = 25.0 * Math.Min(2.0, m.Volume / avg)
                    + Math.Min(15.0, 3.0 * m.OrderCount)
                    + (m.LargestOrder >= large ? 10.0 : 0.0)
                    + Math.Min(10.0, m.OldestOrderAgeSeconds)
                    + (m.Refill3S > 0 ? 10.0 : 0.0)
                    + (m.IsEdge ? 8.0 : 0.0)
                    + 10.0 * m.ParityScore
                    - (m.Spoof3S > 0 ? 20.0 : 0.0)
                    - Math.Min(15.0, 15.0 * m.Cancel3S / (double)Math.Max(1L, m.Volume + m.Cancel3S));
                m.Quality = Math.Max(0.0, Math.Min(100.0, q));
            }
            return rows;
        }

        /// <summary>
        /// Picks the highest-scoring pulse with this code from the last 3 seconds. When there is
        /// none, side and score are 0; on a tie the first pulse found is kept.
        /// </summary>
        private void V281MboPulseScore(DateTime now, string code, out int side, out double score)
        {
            side = 0; score = 0.0;
            foreach (V292MboPulse p in v291MboPulses)
                if (p != null && p.Code == code && (now - p.TimeUtc).TotalSeconds <= 3.0 && p.Score > score) { score = p.Score; side = p.Side; }
        }

        private V281MboSnapshot V281MboBuildSnapshot()
        {
            DateTime now = DateTime.UtcNow;
            // prev is only used to carry State and Quality forward while the adapter has not
            // started.
            V281MboSnapshot prev = v281MboLatestSnapshot ?? new V281MboSnapshot();
            V281MboSnapshot s = new V281MboSnapshot();
            // These counters are written by other threads, so they are read with Volatile and
            // Interlocked. A negative depth reads as 0.
            s.RawQueueDepth = Math.Max(0, Volatile.Read(ref v298MboRawQueueDepth));
            s.RawQueuePeak = Volatile.Read(ref v298MboRawQueuePeak);
            s.QueueLagMs = Interlocked.Read(ref v298CurrentQueueLagMs);
            s.QueuePeakLagMs = Interlocked.Read(ref v298PeakQueueLagMs);
            s.BackpressureDrops = Interlocked.Read(ref v298BackpressureDrops);
            s.BackpressureDegraded = V298IsMboDegraded();
            s.BackpressureState = v298BackpressureReason ?? "NORMAL";
            // Before any payload arrives the age is infinite, which makes Healthy false below.
            s.AgeMs = v281MboLastPayloadUtc == DateTime.MinValue ? double.PositiveInfinity : Math.Max(0.0, (now - v281MboLastPayloadUtc).TotalMilliseconds);
            List<V283MboLevelMetrics> levels = V283MboCollectLevelMetrics(now);
            s.LevelMetrics = levels;
            s.CoverageLevels = levels.Count;
            s.EdgeCoverageLevels = levels.Count(x => x.IsEdge);
            List<V283MboLevelMetrics> bids = levels.Where(x => x.IsBid).ToList(), asks = levels.Where(x => !x.IsBid).ToList();
            s.BidVolume = bids.Sum(x => x.Volume); s.AskVolume = asks.Sum(x => x.Volume);
            s.BidOrderCount = bids.Sum(x => x.OrderCount); s.AskOrderCount = asks.Sum(x => x.OrderCount);
            s.LargestBidOrder = bids.Count == 0 ? 0 : bids.Max(x => x.LargestOrder);
            s.LargestAskOrder = asks.Count == 0 ? 0 : asks.Max(x => x.LargestOrder);
            // The best wall per side is the one with the highest quality, with ties broken by
            // volume. If a side has no rows, its wall fields stay at their defaults.
            V283MboLevelMetrics bw = bids.OrderByDescending(x => x.Quality).ThenByDescending(x => x.Volume).FirstOrDefault();
            V283MboLevelMetrics aw = asks.OrderByDescending(x => x.Quality).ThenByDescending(x => x.Volume).FirstOrDefault();
            if (bw != null) { s.BestBidWallPrice = bw.Price; s.BestBidWallVolume = bw.Volume; s.BestBidWallOrders = bw.OrderCount; s.BestBidWallScore = bw.Quality; }
            if (aw != null) { s.BestAskWallPrice = aw.Price; s.BestAskWallVolume = aw.Volume; s.BestAskWallOrders = aw.OrderCount; s.BestAskWallScore = aw.Quality; }
            double wallDiff = s.BestBidWallScore - s.BestAskWallScore;
            // Bias is set only for a gap of at least 5 points. Example: 70 against 58 gives side
            // +1 and score 24.
            if (Math.Abs(wallDiff) >= 5.0) { s.WallBiasSide = wallDiff > 0 ? 1 : -1; s.WallBiasScore = Math.Min(100.0, Math.Abs(wallDiff) * 2.0); }
            V283MboLevelMetrics ew = levels.Where(x => x.IsEdge).OrderByDescending(x => x.Quality).FirstOrDefault();
            if (ew != null) { s.EdgeWallSide = ew.IsBid ? 1 : -1; s.EdgeWallPrice = ew.Price; s.EdgeWallScore = ew.Quality; }
            int core = Math.Max(1, V281MboCoreLevelsPerSide);
            // The near book is the core highest bid rows and the core lowest ask rows.
            long nearBid = bids.OrderByDescending(x => x.Price).Take(core).Sum(x => x.Volume), nearAsk = asks.OrderBy(x => x.Price).Take(core).Sum(x => x.Volume);
            // Ranges from -1 to 1. Example: near bid 300 and near ask 100 give 0.5.
            s.QueueImbalance = nearBid + nearAsk <= 0 ? 0.0 : (nearBid - nearAsk) / (double)(nearBid + nearAsk);
            s.AddBid3S = bids.Sum(x => x.Add3S); s.AddAsk3S = asks.Sum(x => x.Add3S);
            s.CancelBid3S = bids.Sum(x => x.Cancel3S); s.CancelAsk3S = asks.Sum(x => x.Cancel3S);
            s.ExecutedBid3S = bids.Sum(x => x.Exec3S); s.ExecutedAsk3S = asks.Sum(x => x.Exec3S);
            s.RefillBid3S = bids.Sum(x => x.Refill3S); s.RefillAsk3S = asks.Sum(x => x.Refill3S);
            s.MoveBid3S = bids.Sum(x => x.Move3S); s.MoveAsk3S = asks.Sum(x => x.Move3S);
            long large = Math.Max(1, V281MboLargeOrderThreshold);
            // Pulled stack: one side's resting size cancelled faster than it is added (pulled bids are bearish).
            long pullBid = s.CancelBid3S - s.AddBid3S - s.RefillBid3S, pullAsk = s.CancelAsk3S - s.AddAsk3S - s.RefillAsk3S;
            // Fires when the larger net pull reaches the large threshold.
            if (Math.Max(pullBid, pullAsk) >= large)
            {
                // A tie counts as bids pulled, and pulled bids give side -1.
                bool bidPulled = pullBid >= pullAsk;
                s.PullStackSide = bidPulled ? -1 : 1;
                // Example: threshold 100 and a pull of 150 give 40 + 45 = 85.
                s.PullStackScore = Math.Min(100.0, 40.0 + 30.0 * Math.Max(pullBid, pullAsk) / (double)large);
            }
            // Vacuum: the thin side of the near book is also being pulled; price can travel through it.
            if (nearBid + nearAsk > 0)
            {
                // The asks are thin when the near ask size is under half the near bid size and
                // asks are being cancelled faster than they are added. This gives side +1.
                // Example: an imbalance of 0.5 scores 70.
                bool askThin = nearAsk * 2 < nearBid && s.CancelAsk3S > s.AddAsk3S;
                bool bidThin = nearBid * 2 < nearAsk && s.CancelBid3S > s.AddBid3S;
                if (askThin || bidThin) { s.VacuumSide = askThin ? 1 : -1; s.VacuumScore = Math.Min(100.0, 40.0 + 60.0 * Math.Abs(s.QueueImbalance)); }
            }
            int side; double score;
            // Each call scans the pulses for one code, so these codes must match the ones passed
            // to V292AddPulse.
            V281MboPulseScore(now, "RF", out side, out score); s.RefillSide = side; s.RefillScore = score;
            V281MboPulseScore(now, "SF", out side, out score); s.SpoofSide = side; s.SpoofScore = score;
            V281MboPulseScore(now, "PA", out side, out score); s.PassiveAbsorptionSide = side; s.PassiveAbsorptionScore = score;
            V281MboPulseScore(now, "AG", out side, out score); s.AggressiveOrderSide = side; s.AggressiveOrderScore = score;
            V281MboPulseScore(now, "AIB", out side, out score); s.AggressiveIcebergSide = side; s.AggressiveIcebergScore = score;
            V281MboPulseScore(now, "TI", out side, out score); s.TrappedIcebergSide = side; s.TrappedIcebergScore = score;
            V281MboPulseScore(now, "FR", out side, out score); s.FrontRunSide = side; s.FrontRunScore = score;
            V281MboPulseScore(now, "QD", out side, out score); s.QueueDepletionSide = side; s.QueueDepletionScore = score;
            V281MboPulseScore(now, "QS", out side, out score); s.QueueSweepSide = side; s.QueueSweepScore = score;
            V281MboPulseScore(now, "HT", out side, out score); s.HftSide = side; s.HftScore = score;
            V281MboPulseScore(now, "BT", out side, out score); s.BigTradeSide = side; s.BigTradeScore = score;
            V281MboPulseScore(now, "FL", out side, out score); s.FlipSide = side; s.FlipScore = score;
            // Takes the highest-scoring working, untrapped record flagged as any kind of iceberg.
            V292MboLifecycleState ice = v291MboLifecycle.Values.Where(x => x != null && x.IsWorking && !x.IsTrapped && (x.IsExactRefillIceberg || x.IsSyntheticIceberg || x.IsAggressiveIceberg))
                .OrderByDescending(x => x.Score).FirstOrDefault();
            if (ice != null) { s.IcebergSide = ice.Side; s.IcebergScore = ice.Score; s.IcebergPrice = ice.CurrentPrice; s.IcebergClass = ice.Class ?? "ICE"; }
            List<string> stack = new List<string>();
            // PS and VQ come first, then each distinct code of the pulses from the last 3 seconds,
            // in pulse order.
            if (s.PullStackScore > 0) stack.Add("PS"); if (s.VacuumScore > 0) stack.Add("VQ");
            foreach (V292MboPulse p in v291MboPulses) if (p != null && (now - p.TimeUtc).TotalSeconds <= 3.0 && !stack.Contains(p.Code)) stack.Add(p.Code);
            s.EventStack = stack.Count == 0 ? "MBO_NONE" : string.Join("+", stack);
            // Each reason is cut at its first colon, so "EDGE:x" becomes EDGE. The reasons are
            // then made distinct, sorted and joined with "+".
            lock (v281MboSync) s.WatchReason = v281MboSubscriptions.Count == 0 ? "NONE" : string.Join("+", v281MboSubscriptions.Values.Select(x => (x.Reason ?? "NA").Split(':')[0]).Distinct().OrderBy(x => x));
            // Parity: exact MBO level size against the L2 depth mirror at the same price.
            List<V283MboLevelMetrics> sampled = levels.Where(x => x.L2Volume > 0).ToList();
            // Only levels with L2 volume count as parity samples.
            s.ParitySampleN = sampled.Count;
            s.ParityScore = sampled.Count == 0 ? 0.0 : sampled.Average(x => x.ParityScore);
            s.Available = v281MboStarted && levels.Count > 0;
            // The staleness limit is never below 500 ms.
            s.Healthy = s.Available && s.AgeMs <= Math.Max(500.0, V281MboStaleMilliseconds) && !s.BackpressureDegraded;
            // Requires at least max(2, setting) samples and an average parity of at least 0.80.
            s.DecisionEligible = s.Healthy && s.ParitySampleN >= Math.Max(2, V356GMinimumParitySamples) && s.ParityScore >= 0.80;
            if (s.DecisionEligible) { v356dLastValidMboParityUtc = now; v356dLastValidMboParityScore = s.ParityScore; }
            // Precedence: not started (the previous state, or waiting), then degraded, then no
            // book, then stale, then live.
            s.State = !v281MboStarted ? (prev.State ?? "MBO_WAITING_ADAPTER") : s.BackpressureDegraded ? "MBO_DEGRADED_" + s.BackpressureState : !s.Available ? "MBO_NO_BOOK" : !s.Healthy ? "MBO_STALE" : "MBO_LIVE";
            // Quality tiers run from Q3 down to Q0. Before start, the previous quality is carried
            // forward.
            s.Quality = s.DecisionEligible ? "Q3_EXACT_MBO_PARITY" : s.Healthy ? "Q2_EXACT_MBO" : s.Available ? "Q1_PARTIAL_MBO" : (!v281MboStarted && !string.IsNullOrEmpty(prev.Quality) ? prev.Quality : "Q0_UNAVAILABLE");
            return s;
        }
    }
}
