/*
 * Builds one order-book snapshot from the current depth data and publishes it. Under the depth
 * lock it copies the passive bid and ask levels, the depth-event count and the last trade price,
 * then releases the lock for the heavier work. Outside the lock it merges L2 rows with per-level
 * MBO metrics and sets volume thresholds from percentiles. It then classifies walls, strong levels
 * and order cells, scores and ranks targets, and writes totals, status and text. The finished
 * snapshot goes to v223OrderBookSnapshot and V56HPublishTradeCoreBook; any exception only updates
 * the render-error counters.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.DrawingTools;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Gui.SuperDom;
using NinjaTrader.Gui.MarketAnalyzer;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX;
using SharpDX.Direct2D1;
using Brush = System.Windows.Media.Brush;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Passing force skips the time throttle but not the frozen-context, Realtime and TickSize
        /// guards. An exception during the build leaves the previous snapshot in place.
        /// </summary>
        private void V224TryBuildOrderBookSnapshot(bool force)
        {
            // These locals carry copies out of the lock, so the build below runs without holding
            // v355dDepthSync.
            List<V53PassiveLevelRaw> bidRaw, askRaw;
            long depthEvents;
            double liveLastPrice;
            lock (v355dDepthSync)
            {
                if (V355DIsFrozenPriorBarContextUnsafe()) return;
                if (State != State.Realtime || TickSize <= 0) return;
                DateTime now = DateTime.UtcNow;
                // The deep target DOM uses its own refresh interval with a 250 ms floor, so a
                // setting of 100 becomes 250.
                int throttleMs = V297EnableDeepTargetDom ? Math.Max(250, V297SnapshotRefreshMilliseconds) : V224OrderBookSnapshotThrottleMs;
                // A degraded MBO feed can only lengthen the interval. With 250 ms, a base of 100
                // and a degraded setting of 1000, the interval becomes 1000.
                if (V298IsMboDegraded()) throttleMs = Math.Max(throttleMs, Math.Max(V224OrderBookSnapshotThrottleMs, V298DegradedSnapshotMilliseconds));
                // The MinValue check lets the first call through without waiting.
                if (!force && v223LastOrderBookSnapshotBuildUtc != DateTime.MinValue && (now - v223LastOrderBookSnapshotBuildUtc).TotalMilliseconds < throttleMs) return;
                // The time is stamped before the build, so a build that throws still uses up its
                // throttle window.
                v223LastOrderBookSnapshotBuildUtc = now;
                // Rows are built from these copied lists rather than the live dictionaries, which
                // the depth handlers may change once the lock is released.
                bidRaw = new List<V53PassiveLevelRaw>(passiveBidBook.Count);
                askRaw = new List<V53PassiveLevelRaw>(passiveAskBook.Count);
                foreach (PassiveBookLevel b in passiveBidBook.Values) if (b != null) bidRaw.Add(V53CopyPassiveLevel(b));
                foreach (PassiveBookLevel a in passiveAskBook.Values) if (a != null) askRaw.Add(V53CopyPassiveLevel(a));
                // The event count is taken inside the same lock, so it matches the copied levels.
                depthEvents = v113DepthEventCount;
                // A last price of 0 means no reference price; the distance and imbalance filters
                // below then keep every level.
                liveLastPrice = unifiedContext != null && unifiedContext.LastTradePrice > 0 ? unifiedContext.LastTradePrice : 0d;
            }
            // Platform time feeds the heat trails, and UTC time feeds the MBO metrics and
            // CreatedUtc. The stopwatch provides the SNP build time.
            DateTime nowPlatform = Core.Globals.Now;
            DateTime nowUtc = DateTime.UtcNow;
            Stopwatch buildWatch = Stopwatch.StartNew();
            try
            {
                V224OrderBookSnapshot snap = new V224OrderBookSnapshot();
                // When the shadow is off, an empty MBO snapshot is used, so the later mbo fields
                // read their defaults.
                V281MboSnapshot mbo = EnableV281MboShadow ? V281MboBuildSnapshot() : new V281MboSnapshot();
                if (EnableV281MboShadow) v281MboLatestSnapshot = mbo;
                // Rows are keyed by a side prefix plus a price text for L2 or a tick-key text for
                // MBO. A later write with an equal key replaces the earlier row.
                var rows = new Dictionary<string, V224BookLevelSnapshot>(StringComparer.Ordinal);
                // L2 rows carry no order detail: a fixed confidence of 0.45, class "L", and
                // MaxVolume equal to the quantity.
                Action<V53PassiveLevelRaw, bool> addRaw = delegate(V53PassiveLevelRaw l, bool bid)
                {
                    V224BookLevelSnapshot row = new V224BookLevelSnapshot();
                    row.Price = l.Price;
                    row.Volume = l.Quantity;
                    row.IsBid = bid;
                    row.IsMboExact = false;
                    row.Source = "L2";
                    row.OrderCount = 0;
                    row.LargestOrder = 0;
                    row.AverageOrderSize = 0;
                    row.OldestOrderAgeSeconds = 0;
                    row.AgeSeconds = 0;
                    row.AddedVolume = 0;
                    row.RemovedVolume = 0;
                    row.MaxVolume = l.Quantity;
                    row.ConfidenceScore = 0.45;
                    row.LevelClass = "L";
                    // The key uses four decimals in invariant culture, so a bid at 4500.25 is
                    // stored as "B|4500.2500".
                    rows[(bid ? "B|" : "A|") + l.Price.ToString("0.0000", CultureInfo.InvariantCulture)] = row;
                };
                // In deep mode, V297TargetLevelsPerSide is capped at 600 and then raised to at
                // least V410DROP_DIAG. Otherwise each side keeps 250 levels.
                int sideLimit = V297EnableDeepTargetDom ? Math.Max(V410DROP_DIAG, Math.Min(600, V297TargetLevelsPerSide)) : 250;
                // Outside deep mode the minimum is 1, which still drops levels with zero or
                // negative quantity.
                int farMinimumVolume = V297EnableDeepTargetDom ? Math.Max(1, V297FarLevelMinimumVolume) : 1;
                // Bids are sorted from the highest price and asks from the lowest, so Take keeps
                // the levels nearest the inside market.
                foreach (V53PassiveLevelRaw l in bidRaw.Where(l => l != null && l.Quantity >= farMinimumVolume).OrderByDescending(l => l.Price).Take(sideLimit)) addRaw(l, true);
                foreach (V53PassiveLevelRaw l in askRaw.Where(l => l != null && l.Quantity >= farMinimumVolume).OrderBy(l => l.Price).Take(sideLimit)) addRaw(l, false);
                // MBO rows are merged only if the feed is enabled, available and no older than the
                // larger of 500 ms and the stale setting.
                if (EnableV281MboShadow && mbo.Available && mbo.AgeMs <= Math.Max(500, V281MboStaleMilliseconds))
                {
                    // Metrics already in the snapshot are preferred; otherwise they are collected
                    // now.
                    List<V283MboLevelMetrics> mboRows = mbo.LevelMetrics != null && mbo.LevelMetrics.Count > 0 ? mbo.LevelMetrics : V283MboCollectLevelMetrics(nowUtc);
                    foreach (V283MboLevelMetrics m in mboRows)
                    {
                        // Empty or null metrics are skipped, so they never overwrite an L2 row
                        // with zero volume.
                        if (m == null || m.Volume <= 0) continue;
                        V224BookLevelSnapshot row = new V224BookLevelSnapshot();
                        row.Price = m.Price;
                        row.Volume = m.Volume;
                        row.IsBid = m.IsBid;
                        row.IsMboExact = true;
                        row.Source = "MBO";
                        row.OrderCount = m.OrderCount;
                        row.LargestOrder = m.LargestOrder;
                        row.AverageOrderSize = m.AverageOrderSize;
                        row.OldestOrderAgeSeconds = m.OldestOrderAgeSeconds;
                        row.AgeSeconds = m.OldestOrderAgeSeconds;
                        // Added volume is adds plus refills and removed volume is cancels plus
                        // executions, both from the 3S counters.
                        row.AddedVolume = m.Add3S + m.Refill3S;
                        row.RemovedVolume = m.Cancel3S + m.Exec3S;
                        row.MaxVolume = Math.Max(m.Volume, m.LargestOrder);
                        row.CancelVolume3S = m.Cancel3S;
                        row.ExecutedVolume3S = m.Exec3S;
                        row.RefillVolume3S = m.Refill3S;
                        row.MoveVolume3S = m.Move3S;
                        row.SpoofVolume3S = m.Spoof3S;
                        row.ParityScore = m.ParityScore;
                        row.Quality = m.Quality;
                        row.IsEdgeWall = m.IsEdge;
                        row.WatchReason = m.WatchReason;
                        // A cluster needs at least max(2, V283MboClusterMinOrders) orders.
                        row.IsClusterWall = m.OrderCount >= Math.Max(2, V283MboClusterMinOrders);
                        // The large-order bar is 2.5 times the average order size, rounded up,
                        // capped by V281MboLargeOrderThreshold and floored at 3. With an average
                        // of 4 and a cap of 20, the bar is 10; with an average of 0.8, it is 3.
                        double dynamicLargeOrder = Math.Max(3, Math.Min(V281MboLargeOrderThreshold, (long)Math.Ceiling(m.AverageOrderSize * 2.5)));
                        row.IsLargeOrderWall = m.LargestOrder >= dynamicLargeOrder;
                        // A level is sticky if its oldest order is old enough and cancels do not
                        // exceed executions plus max(1, refills). With cancel 4, exec 2 and refill
                        // 1, 4 ≤ 3 fails, so the level is not sticky.
                        row.IsSticky = m.OldestOrderAgeSeconds >= Math.Max(0.5, V283MboStickySeconds) && (m.Cancel3S <= m.Exec3S + Math.Max(1L, m.Refill3S));
                        row.IsReload = m.Refill3S > 0;
                        // Spoof risk means any spoof volume, or heavy cancels with no executions
                        // on a level whose oldest order is younger than max(1, sticky seconds).
                        row.IsSpoofRisk = m.Spoof3S > 0 || (m.Cancel3S >= Math.Max(3, m.Volume) && m.Exec3S == 0 && m.OldestOrderAgeSeconds < Math.Max(1.0, V283MboStickySeconds));
                        // L2Volume/3 is integer division: with an L2 volume of 10 the cap is
                        // max(2, 3) = 3. A vacuum also needs cancels above adds plus refills.
                        row.IsVacuum = m.Cancel3S > (m.Add3S + m.Refill3S) && m.Volume <= Math.Max(2L, m.L2Volume / 3);
                        bool strongMboStructure = row.IsLargeOrderWall || row.IsClusterWall || row.IsSticky || row.IsReload || row.IsEdgeWall;
                        // A wall needs both the minimum quality and at least one structural flag.
                        // A strong level needs only quality, or being a wall.
                        row.IsWall = m.Quality >= V283MboWallMinQuality && strongMboStructure;
                        row.IsStrong = row.IsWall || m.Quality >= V283MboStrongMinQuality;
                        // The first matching flag sets the class, in this order: spoof, refill,
                        // large, cluster, sticky, strong, then plain MBO.
                        row.LevelClass = row.IsSpoofRisk ? "MBO_SPOOF" : row.IsReload ? "MBO_REFILL" : row.IsLargeOrderWall ? "MBO_LARGE" : row.IsClusterWall ? "MBO_CLUSTER" : row.IsSticky ? "MBO_STICKY" : row.IsStrong ? "MBO_STRONG" : "MBO";
                        row.Orders = V292BuildOrderCells(m.TickKey, m.IsBid, nowUtc);
                        row.VisibleOrderCellCount = row.Orders.Count;
                        // Queue-front volume is the sum of the first three cells, in the order
                        // V292BuildOrderCells returns them.
                        row.QueueFrontVolume = row.Orders.Take(3).Sum(o => o.Quantity);
                        row.IcebergOrderCount = row.Orders.Count(o => o.IsIceberg);
                        row.AggressiveOrderCount = row.Orders.Count(o => o.IsAggressive);
                        row.AggressiveIcebergOrderCount = row.Orders.Count(o => o.IsIceberg && o.IsAggressive);
                        row.TrappedIcebergOrderCount = row.Orders.Count(o => o.IsTrappedIceberg);
                        row.SyntheticIcebergOrderCount = row.Orders.Count(o => o.IsSyntheticIceberg);
                        row.HasFlipOrder = row.Orders.Any(o => o.IsFlip);
                        // The front-run score is computed before the cell-based values below
                        // replace OrderCount, LargestOrder and AverageOrderSize.
                        row.FrontRunScore = V292ScoreFrontRunLevel(row, nowUtc);
                        // When cells exist they set the order count. The average is then volume
                        // divided by cell count, so a volume of 30 over 4 cells gives 7.5.
                        if (row.Orders.Count > 0)
                        {
                            row.OrderCount = row.Orders.Count;
                            row.LargestOrder = Math.Max(row.LargestOrder, row.Orders.Max(o => o.Quantity));
                            row.AverageOrderSize = row.OrderCount <= 0 ? 0d : (double)row.Volume / (double)row.OrderCount;
                        }
                        // This key uses the tick-key text, not the four-decimal price text, so an
                        // MBO row replaces an L2 row only when the two strings are equal.
                        rows[(m.IsBid ? "B|" : "A|") + m.TickKey.ToString()] = row;
                    }
                }

                int dynamicLimit = V297EnableDeepTargetDom ? Math.Max(V410DROP_DIAG, Math.Min(600, V297TargetLevelsPerSide)) : 250;
                // The merged rows are re-sorted and trimmed per side; index 0 becomes the best bid
                // or ask used further down.
                List<V224BookLevelSnapshot> bidRows = rows.Values.Where(r => r.IsBid && r.Volume > 0).OrderByDescending(r => r.Price).Take(dynamicLimit).ToList();
                List<V224BookLevelSnapshot> askRows = rows.Values.Where(r => !r.IsBid && r.Volume > 0).OrderBy(r => r.Price).Take(dynamicLimit).ToList();
                // Level volumes from both sides are sorted ascending to serve as the base for the
                // percentiles.
                List<long> orderedLevelVolumes = bidRows.Concat(askRows).Select(r => r.Volume).OrderBy(v => v).ToList();
                // The imbalance band is at least 2 ticks.
                int imbalanceDepth = Math.Max(2, V283OrderBookImbalanceDepthTicks);
                // With a last price, only levels within the band count. A bid priced above the
                // last price has a negative distance and is also counted.
                long bidTotal = bidRows.Where(r => liveLastPrice <= 0 || (liveLastPrice - r.Price) / TickSize <= imbalanceDepth).Sum(r => Math.Max(0L, r.Volume));
                long askTotal = askRows.Where(r => liveLastPrice <= 0 || (r.Price - liveLastPrice) / TickSize <= imbalanceDepth).Sum(r => Math.Max(0L, r.Volume));
                long maxLevelVolume = orderedLevelVolumes.Count == 0 ? 1L : Math.Max(1L, orderedLevelVolumes.Max());
                double averageLevelVolume = orderedLevelVolumes.Count == 0 ? 0d : orderedLevelVolumes.Average(v => (double)v);
                // This is a nearest-rank percentile at index round((n-1)·0.8). With 11 volumes,
                // the index is 8; p92 below uses round(9.2) = 9.
                double p80 = orderedLevelVolumes.Count == 0 ? 0d : orderedLevelVolumes[(int)Math.Max(0d, Math.Min(orderedLevelVolumes.Count - 1, Math.Round((orderedLevelVolumes.Count - 1) * 0.8)))];
                double p92 = orderedLevelVolumes.Count == 0 ? 0d : orderedLevelVolumes[(int)Math.Max(0d, Math.Min(orderedLevelVolumes.Count - 1, Math.Round((orderedLevelVolumes.Count - 1) * 0.92)))];
                // The strong bar is the largest of 1, p80 and 1.25 times the average. The wall bar
                // is the largest of 1, p92 and 1.85 times the average: an average of 100 with p92
                // at 150 gives 185.
                double strongThreshold = Math.Max(1d, Math.Max(p80, averageLevelVolume * 1.25));
                double wallThreshold = Math.Max(1d, Math.Max(p92, averageLevelVolume * 1.85));
                foreach (V224BookLevelSnapshot row in bidRows.Concat(askRows))
                {
                    // MBO rows keep the classification set during the merge; only L2 rows are
                    // classified here, against both the fixed settings and the percentile bars.
                    if (row.IsMboExact) continue;
                    row.IsWall = row.Volume >= Math.Max((double)V106WallVolume, wallThreshold) || row.Quality >= V354StrongDefense || row.LevelClass == "W" || row.LevelClass == "M";
                    row.IsStrong = row.IsWall || row.Volume >= Math.Max((double)V106StrongVolume, strongThreshold) || row.Quality >= V355DMinNativeConfidence;
                }
                // Quantities of every order cell on MBO rows are sorted ascending for the
                // order-size percentiles.
                List<long> orderedCellVolumes = bidRows.Concat(askRows).Where(row => row.IsMboExact).SelectMany(row => row.Orders ?? new List<V292MboOrderCellSnapshot>()).Where(row => row != null).Select(row => row.Quantity).OrderBy(v => v).ToList();
                // These defaults apply when no cells exist: large 5, extreme at least 10.
                snap.V292LargeOrderThreshold = 5;
                snap.V292ExtremeOrderThreshold = Math.Max(10, V281MboLargeOrderThreshold);
                if (orderedCellVolumes.Count > 0)
                {
                    // The large bar is the cell percentile at V410PartialShare, floored at 3.
                    snap.V292LargeOrderThreshold = Math.Max(3, orderedCellVolumes[(int)Math.Max(0, Math.Min(orderedCellVolumes.Count - 1, Math.Round((orderedCellVolumes.Count - 1) * V410PartialShare)))]);
                    long p98 = orderedCellVolumes[(int)Math.Max(0, Math.Min(orderedCellVolumes.Count - 1, Math.Round((orderedCellVolumes.Count - 1) * 0.98)))];
                    // Extreme is at least twice the large bar, at least p98, and at least max(10,
                    // V281MboLargeOrderThreshold).
                    snap.V292ExtremeOrderThreshold = Math.Max(Math.Max(snap.V292LargeOrderThreshold * 2L, p98), Math.Max(10, V281MboLargeOrderThreshold));
                }
                // Manual settings override the computed bars. Extreme never falls below large.
                if (V295ManualLargeOrderVolume > 0) snap.V292LargeOrderThreshold = Math.Max(1, V295ManualLargeOrderVolume);
                if (V295ManualExtremeOrderVolume > 0) snap.V292ExtremeOrderThreshold = Math.Max(snap.V292LargeOrderThreshold, (long)V295ManualExtremeOrderVolume);
                else snap.V292ExtremeOrderThreshold = Math.Max(snap.V292ExtremeOrderThreshold, snap.V292LargeOrderThreshold * 2L);
                // This total-volume bar for MBO walls is also reported as snap.WallThreshold.
                long orderedWallThreshold = V295ManualWallTotalVolume > 0 ? V295ManualWallTotalVolume : Math.Max(1L, (long)Math.Ceiling(wallThreshold));
                foreach (V224BookLevelSnapshot row in bidRows.Concat(askRows).Where(row => row.IsMboExact))
                {
                    // This pass can only set the wall and strong flags on MBO rows, never clear
                    // them.
                    bool manualWall = row.Volume >= orderedWallThreshold && row.OrderCount >= Math.Max(1, V295ManualWallMinOrders);
                    row.IsWall |= manualWall;
                    row.IsStrong = row.IsStrong || row.IsWall;
                    if (manualWall && string.IsNullOrEmpty(row.LevelClass)) row.LevelClass = "MBO_WALL";
                }
                foreach (V292MboOrderCellSnapshot cell in bidRows.Concat(askRows).Where(row => row.IsMboExact).SelectMany(row => row.Orders ?? new List<V292MboOrderCellSnapshot>()))
                {
                    if (cell == null) continue;
                    // An extreme cell is always also large.
                    cell.IsExtreme = cell.Quantity >= snap.V292ExtremeOrderThreshold;
                    cell.IsLarge = cell.IsExtreme || cell.Quantity >= snap.V292LargeOrderThreshold;
                }
                // Each side's maximum is floored at 1 before it is passed to V299TargetScore.
                long maxBidVol = bidRows.Count == 0 ? 1 : Math.Max(1, bidRows.Max(r => r.Volume));
                long maxAskVol = askRows.Count == 0 ? 1 : Math.Max(1, askRows.Max(r => r.Volume));
                foreach (V224BookLevelSnapshot r in bidRows)
                {
                    // Distance is measured in ticks from the last price and clamped at 0. With a
                    // last price of 4500, a bid at 4499.5 and a tick of 0.25, the distance is 2.
                    // Without a last price it is 0.
                    r.DistanceTicks = liveLastPrice > 0 ? Math.Max(0, (liveLastPrice - r.Price) / TickSize) : 0d;
                    r.TargetScore = V299TargetScore(r, maxBidVol);
                    V299PrepareOrderCells(r);
                    V301PrepareUnifiedLevel(r);
                }
                foreach (V224BookLevelSnapshot r in askRows)
                {
                    r.DistanceTicks = liveLastPrice > 0 ? Math.Max(0, (r.Price - liveLastPrice) / TickSize) : 0d;
                    r.TargetScore = V299TargetScore(r, maxAskVol);
                    V299PrepareOrderCells(r);
                    V301PrepareUnifiedLevel(r);
                }
                // Ranks start at 1 on each side, ordered by higher score first, then by the nearer
                // level.
                int rank = 1;
                foreach (V224BookLevelSnapshot r in bidRows.OrderByDescending(r => r.TargetScore).ThenBy(r => r.DistanceTicks))
                    r.TargetRank = rank++;
                rank = 1;
                foreach (V224BookLevelSnapshot r in askRows.OrderByDescending(r => r.TargetScore).ThenBy(r => r.DistanceTicks))
                    r.TargetRank = rank++;
                foreach (V224BookLevelSnapshot r in bidRows.Concat(askRows))
                {
                    // These cached texts are built once here, so later formatting can reuse them.
                    r.V53PriceText = r.Price.ToString("0.0", CultureInfo.InvariantCulture);
                    r.V53VolumeText = r.Volume.ToString(CultureInfo.InvariantCulture);
                    r.V53TargetLabelBase = "T" + r.TargetRank.ToString(CultureInfo.InvariantCulture) + " " + r.V53PriceText + " " + r.V53VolumeText;
                    r.V53QualifiedLargestText = r.QualifiedLargestOrder.ToString(CultureInfo.InvariantCulture);
                    r.V53DisplayedOrderCountText = r.DisplayedOrderCount.ToString(CultureInfo.InvariantCulture);
                }

                // The version advances only when the build gets this far without throwing.
                v223OrderBookSnapshotVersion++;
                snap.Version = v223OrderBookSnapshotVersion;
                snap.CreatedUtc = nowUtc;
                snap.LastPrice = liveLastPrice;
                snap.V292OrderCellCount = orderedCellVolumes.Count;
                snap.BestBid = bidRows.Count > 0 ? bidRows[0].Price : 0;
                snap.BestAsk = askRows.Count > 0 ? askRows[0].Price : 0;
                snap.BestBidSize = bidRows.Count > 0 ? Math.Max(0, bidRows[0].Volume) : 0;
                snap.BestAskSize = askRows.Count > 0 ? Math.Max(0, askRows[0].Volume) : 0;
                // The spread is NaN when either side is missing; NaN leaves out the SPR part of
                // the scale text.
                snap.SpreadTicks = snap.BestBid > 0 && snap.BestAsk > 0 ? Math.Max(0, (snap.BestAsk - snap.BestBid) / TickSize) : double.NaN;
                snap.WallThreshold = orderedWallThreshold;
                snap.StrongThreshold = strongThreshold;
                // The scale maximum is the largest of 1, the biggest level volume and p92.
                snap.ScaleMax = Math.Max(1d, Math.Max((double)maxLevelVolume, p92));
                // The counters are read with Interlocked, and the subscription count is read under
                // v281MboSync.
                snap.MboCallbacks = Interlocked.Read(ref v281MboCallbacks);
                snap.MboAckCallbacks = Interlocked.Read(ref v281MboAckCallbacks);
                lock (v281MboSync) snap.MboSubscriptions = v281MboSubscriptions.Count;
                snap.MboPurges = Interlocked.Read(ref v281MboPurgeCount);
                snap.MboRawQueueDepth = mbo.RawQueueDepth;
                snap.MboRawQueuePeak = mbo.RawQueuePeak;
                snap.MboQueueLagMs = mbo.QueueLagMs;
                snap.MboQueuePeakLagMs = mbo.QueuePeakLagMs;
                snap.MboBackpressureDrops = mbo.BackpressureDrops;
                snap.MboBackpressureDegraded = mbo.BackpressureDegraded;
                snap.MboBackpressureState = mbo.BackpressureState;
                snap.BidTotal = bidTotal;
                snap.AskTotal = askTotal;
                snap.BidLevelCount = bidRows.Count;
                snap.AskLevelCount = askRows.Count;
                snap.ImbalanceBandTicks = imbalanceDepth;
                snap.DepthEventCount = depthEvents;
                // Imbalance lies between -1 and 1. A bid total of 300 against an ask total of 100
                // gives 0.5, shown as "IMB+50%".
                snap.Imbalance = (snap.BidTotal + snap.AskTotal) > 0 ? (snap.BidTotal - snap.AskTotal) / Math.Max(1d, (double)(snap.BidTotal + snap.AskTotal)) : 0;
                snap.MboAvailable = mbo.Available;
                snap.MboHealthy = mbo.Healthy;
                snap.MboDecisionEligible = mbo.DecisionEligible;
                snap.MboAgeMs = mbo.AgeMs;
                snap.MboParityScore = mbo.ParityScore;
                snap.MboQuality = mbo.Quality;
                snap.MboEventStack = mbo.EventStack;
                snap.MboExactLevels = bidRows.Count(r => r.IsMboExact) + askRows.Count(r => r.IsMboExact);
                snap.L2FallbackLevels = bidRows.Count(r => !r.IsMboExact) + askRows.Count(r => !r.IsMboExact);
                snap.MboBidOrders = bidRows.Where(r => r.IsMboExact).Sum(r => r.OrderCount);
                snap.MboAskOrders = askRows.Where(r => r.IsMboExact).Sum(r => r.OrderCount);
                // Status priority: hybrid when both row kinds exist, then exact or partial MBO,
                // then the depth-integrity status if depth is not ready, then L2 fallback tagged
                // with the epoch, one-sided depth, or waiting.
                snap.Status = snap.MboExactLevels > 0 && snap.L2FallbackLevels > 0 ? "MBO_HYBRID_LIVE" : snap.MboExactLevels > 0 ? (mbo.DecisionEligible ? "MBO_EXACT_LIVE" : "MBO_PARTIAL_LIVE") : (!v355dDepthReady ? v355dDepthIntegrityStatus : (bidRows.Count > 0 && askRows.Count > 0 ? "L2_FALLBACK_LIVE_E" + v355dDepthEpoch.ToString() : (bidRows.Count > 0 || askRows.Count > 0 ? "ONE_SIDE_DEPTH" : "WAITING_FOR_DEPTH")));
                // Levels holds the asks in ascending price order, followed by the bids in
                // descending order.
                snap.Levels.AddRange(askRows);
                snap.Levels.AddRange(bidRows);
                snap.TargetAsks.AddRange(askRows);
                snap.TargetBids.AddRange(bidRows);
                // Only wall or strong rows can be labelled, at most 20 per side and none when the
                // setting is 0 or below.
                int targetLabelsPerSide = Math.Max(0, Math.Min(20, V299TargetLabelsPerSide));
                snap.TopTargetAsks.AddRange(askRows.Where(r => r.IsWall || r.IsStrong).OrderByDescending(r => r.TargetScore).ThenBy(r => r.DistanceTicks).Take(targetLabelsPerSide));
                snap.TopTargetBids.AddRange(bidRows.Where(r => r.IsWall || r.IsStrong).OrderByDescending(r => r.TargetScore).ThenBy(r => r.DistanceTicks).Take(targetLabelsPerSide));
                // The build time is taken before the heat-trail update and the text assembly, so
                // it excludes them.
                snap.SnapshotBuildMilliseconds = buildWatch.Elapsed.TotalMilliseconds;
                // Heat trails are updated from the levels using platform time, while the render
                // lists on the snapshot start out empty.
                if (V292ShowPassiveLiquidityHeatmap) V292UpdateHeatTrails(snap.Levels, nowPlatform);
                snap.HeatTrails = new List<V292HeatTrailRenderSnapshot>();
                snap.Lifelines = new List<V292LifecycleRenderSnapshot>();
                snap.TapeZones = new List<V292TapeZoneRenderSnapshot>();
                // The iceberg totals add up the per-row counts filled in during the MBO merge; L2
                // rows contribute 0.
                snap.ActiveExactIcebergs = snap.Levels.Sum(r => r.IcebergOrderCount);
                snap.ActiveAggressiveIcebergs = snap.Levels.Sum(r => r.AggressiveIcebergOrderCount);
                snap.ActiveTrappedIcebergs = snap.Levels.Sum(r => r.TrappedIcebergOrderCount);
                snap.ActiveSyntheticIcebergs = snap.Levels.Sum(r => r.SyntheticIcebergOrderCount);
                // Mode 0 is exact only, 1 adds strong L2 context, and 2 is the hybrid; deep mode
                // always uses 2.
                int domMode = V297EnableDeepTargetDom ? 2 : (!V283ShowL2Fallback ? 0 : (V283ShowOnlyStrongL2 ? 1 : 2));
                // The age shows NA when it is infinite or above 9999 ms.
                snap.V53TopStats = v56ResolvedInstrumentPreset + "  "
                    + (domMode == 0 ? "EXACT ONLY" : domMode == 1 ? "EXACT + CONTEXT" : "PRICE-SYNC HYBRID")
                    + (V297EnableDeepTargetDom ? "  TARGET " + Math.Max(V410DROP_DIAG, Math.Min(600, V297TargetLevelsPerSide)).ToString() + "x2" : "")
                    + "  MBO L" + snap.MboExactLevels.ToString() + " O" + (snap.MboBidOrders + snap.MboAskOrders).ToString()
                    + "  L2 " + snap.L2FallbackLevels.ToString()
                    + "  P" + (snap.MboParityScore * 100d).ToString("0") + "%  AGE " + (double.IsInfinity(snap.MboAgeMs) || snap.MboAgeMs > 9999 ? "NA" : snap.MboAgeMs.ToString("0") + "ms")
                    + "  SNP" + snap.SnapshotBuildMilliseconds.ToString("0.0") + "ms";
                // The scale text shows the side totals, the signed imbalance, the spread, the
                // order-size bars and the iceberg counts.
                snap.V53ScaleStatsBase = "B" + snap.BidTotal.ToString() + " A" + snap.AskTotal.ToString()
                    + " IMB" + (snap.Imbalance * 100d).ToString("+0;-0;0") + "%"
                    + (double.IsNaN(snap.SpreadTicks) ? "" : " SPR" + snap.SpreadTicks.ToString("0.#") + "t")
                    + "  Large≥" + snap.V292LargeOrderThreshold.ToString() + " X≥" + snap.V292ExtremeOrderThreshold.ToString()
                    + "  IB" + snap.ActiveExactIcebergs.ToString() + "/" + snap.ActiveAggressiveIcebergs.ToString() + "/" + snap.ActiveTrappedIcebergs.ToString();
                // The snapshot is assigned only after every field is filled, so an earlier failure
                // leaves the previous snapshot published.
                v223OrderBookSnapshot = snap;
                V56HPublishTradeCoreBook(snap);
            }
            catch (Exception ex)
            {
                // Failures only update the error count, layer and exception type name; the
                // exception is not rethrown.
                v223RenderErrorTotal++;
                v223LastRenderErrorLayer = "v283_mbo_pro_book_snapshot";
                v223LastRenderErrorType = ex.GetType().Name;
            }
        }
    }
}
