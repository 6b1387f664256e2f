/*
 * Turns an order book snapshot into an AKTradeCoreBookSnapshot and publishes it on
 * AKTradeCoreSharedBus, and it also holds two helpers for ranking book rows. Publishing runs only
 * in the Realtime state. Transport identity and a freshly bumped sequence number are read together
 * under v218TransportSync. Timestamps become nanoseconds since V412H2UnixEpochTicks. Levels are
 * trimmed to the 60 rows nearest the inside on each side plus a capped set of notable far rows.
 * The helpers flag notable rows and keep a bounded list ordered by UnifiedPriorityScore.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.DrawingTools;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        private void V56HPublishTradeCoreBook(V224OrderBookSnapshot snap)
        {
            // Nothing is published for a null snapshot or outside Realtime, so historical bar
            // processing never reaches the bus.
            if (snap == null || State != State.Realtime) return;

            AKTradeCoreBookSnapshot core = new AKTradeCoreBookSnapshot();
            // The run id, keys and sequence are read under one lock so a record never mixes
            // identities. The increment happens inside the lock, so concurrent publishers each get
            // a distinct, increasing ProducerSequence.
            lock (v218TransportSync)
            {
                core.ProducerRunId = v218TransportRunId;
                core.ProducerSequence = ++v218BookSequence;
                core.TransportKey = v218TransportKey;
                core.InstrumentKey = v218TransportInstrumentKey;
                core.BarsPeriodKey = v218TransportBarsPeriodKey;
                core.ConnectionKey = v218TransportConnectionKey;
                core.TransportContractVersion = "TRANSPORT_EPOCH_V1";
            }
            core.Version = snap.Version;
            // DateTime ticks are 100 ns each, so subtracting the epoch ticks and multiplying by
            // 100 gives nanoseconds. For example, 10,000,000 ticks past the epoch becomes
            // 1,000,000,000 ns.
            core.SourceUtcNs = (snap.CreatedUtc.Ticks - V412H2UnixEpochTicks) * 100L;
            // Publish and full-snapshot times reuse the snapshot's creation time rather than the
            // clock at the moment of publishing.
            core.PublishUtcNs = core.SourceUtcNs;
            core.FullSnapshotUtcNs = core.SourceUtcNs;
            // Interlocked.Read makes these 64-bit reads atomic even in a 32-bit process.
            long _depthTicks = System.Threading.Interlocked.Read(ref v214LastDepthUtcTicks);
            long _tradeTicks = System.Threading.Interlocked.Read(ref v362LastMarketDataUtcTicks);
            // A zero tick value means no update has been recorded. Depth then falls back to the
            // source time, while trade time falls back to 0.
            core.LastDepthUtcNs = _depthTicks > 0 ? (_depthTicks - V412H2UnixEpochTicks) * 100L : core.SourceUtcNs;
            core.LastTradeUtcNs = _tradeTicks > 0 ? (_tradeTicks - V412H2UnixEpochTicks) * 100L : 0;
            core.PublishReason = "FULL_SNAPSHOT";
            core.ContractVersion = "V214";
            core.BookContractVersion = "BOOK_DEPTH_V2";
            core.LastPrice = snap.LastPrice;
            core.BestBid = snap.BestBid;
            core.BestAsk = snap.BestAsk;
            core.BestBidSize = snap.BestBidSize;
            core.BestAskSize = snap.BestAskSize;
            core.SpreadTicks = snap.SpreadTicks;
            core.Imbalance = snap.Imbalance;
            core.BidTotal = snap.BidTotal;
            core.AskTotal = snap.AskTotal;
            core.BidLevelCount = snap.BidLevelCount;
            core.AskLevelCount = snap.AskLevelCount;
            core.ImbalanceBandTicks = snap.ImbalanceBandTicks;
            core.DepthEventCount = snap.DepthEventCount;
            core.Status = snap.Status;
            core.MboAvailable = snap.MboAvailable;
            core.MboHealthy = snap.MboHealthy;
            core.MboDecisionEligible = snap.MboDecisionEligible;
            core.MboExactLevels = snap.MboExactLevels;
            core.L2FallbackLevels = snap.L2FallbackLevels;
            core.MboBidOrders = snap.MboBidOrders;
            core.MboAskOrders = snap.MboAskOrders;
            core.MboAgeMs = snap.MboAgeMs;
            core.MboParityScore = snap.MboParityScore;
            core.MboQuality = snap.MboQuality;
            core.MboEventStack = snap.MboEventStack;
            core.MboBackpressureDrops = snap.MboBackpressureDrops;
            core.MboBackpressureDegraded = snap.MboBackpressureDegraded;
            core.MboBackpressureState = snap.MboBackpressureState;
            core.SnapshotBuildMs = snap.SnapshotBuildMilliseconds;

            // Publish meaningful non-empty far-away rows, not only threshold walls.
            try
            {
                // With no levels, core.Levels and both thresholds stay at their defaults, but the
                // record is still published.
                if (snap.Levels != null && snap.Levels.Count > 0)
                {
                    List<AKTradeCoreBookLevelSnapshot> exported = new List<AKTradeCoreBookLevelSnapshot>(120);
                    // The floor of 1 stops a zero or negative threshold from qualifying every
                    // exact row. With threshold 0, the test LargestOrder >= 0 would pass for all
                    // exact rows; with the floor it becomes LargestOrder >= 1.
                    long farLarge = Math.Max(1L, snap.V292LargeOrderThreshold);
                    // This test is applied only to rows beyond the first 60 per side. Rows nearer
                    // the inside are kept regardless.
                    Func<V224BookLevelSnapshot, bool> meaningful = r => r.Volume >= 8 || r.IsWall || r.IsLargeOrderWall || r.IsEdgeWall || r.IsReload ||
                        r.IcebergOrderCount > 0 || r.AggressiveIcebergOrderCount > 0 || r.TrappedIcebergOrderCount > 0 ||
                        (r.IsMboExact && r.LargestOrder >= farLarge);

                    // Bids sort high to low and asks low to high, so the first rows on each side
                    // are the ones nearest the spread. Null and zero-volume rows are dropped
                    // before counting.
                    List<V224BookLevelSnapshot> bidRows = snap.Levels.Where(r => r != null && r.IsBid && r.Volume > 0).OrderByDescending(r => r.Price).ToList();
                    List<V224BookLevelSnapshot> askRows = snap.Levels.Where(r => r != null && !r.IsBid && r.Volume > 0).OrderBy(r => r.Price).ToList();

                    // Preserve the strict top/near rows, then add a far sampler with layered meaningful rows.
                    IEnumerable<V224BookLevelSnapshot> bidCombined = bidRows.Take(60).Concat(bidRows.Skip(60).Where(meaningful).Take(AKR_FAR_MAX_PER_SIDE));
                    IEnumerable<V224BookLevelSnapshot> askCombined = askRows.Take(60).Concat(askRows.Skip(60).Where(meaningful).Take(AKR_FAR_MAX_PER_SIDE));

                    // Bids are exported before asks, and each side keeps its sorted order in the
                    // array.
                    foreach (V224BookLevelSnapshot r in bidCombined.Concat(askCombined))
                    {
                        // Null LevelClass and Source become empty strings, so consumers of the
                        // export never see null for those fields.
                        exported.Add(new AKTradeCoreBookLevelSnapshot
                        {
                            Price = r.Price,
                            Volume = r.Volume,
                            OrderCount = r.OrderCount,
                            LargestOrder = r.LargestOrder,
                            AverageOrderSize = r.AverageOrderSize,
                            IsBid = r.IsBid,
                            IsMboExact = r.IsMboExact,
                            Quality = r.Quality,
                            AgeSeconds = r.AgeSeconds,
                            OldestOrderAgeSeconds = r.OldestOrderAgeSeconds,
                            IsWall = r.IsWall,
                            IsStrong = r.IsStrong,
                            IsSticky = r.IsSticky,
                            IsReload = r.IsReload,
                            IsSpoofRisk = r.IsSpoofRisk,
                            IsEdgeWall = r.IsEdgeWall,
                            IsLargeOrderWall = r.IsLargeOrderWall,
                            IsClusterWall = r.IsClusterWall,
                            IsVacuum = r.IsVacuum,
                            HasFlipOrder = r.HasFlipOrder,
                            MaxVolume = r.MaxVolume,
                            AddedVolume = r.AddedVolume,
                            RemovedVolume = r.RemovedVolume,
                            RefreshCount = r.RefreshCount,
                            CancelVolume3S = r.CancelVolume3S,
                            ExecutedVolume3S = r.ExecutedVolume3S,
                            RefillVolume3S = r.RefillVolume3S,
                            MoveVolume3S = r.MoveVolume3S,
                            QueueFrontVolume = r.QueueFrontVolume,
                            IcebergOrderCount = r.IcebergOrderCount,
                            AggressiveOrderCount = r.AggressiveOrderCount,
                            AggressiveIcebergOrderCount = r.AggressiveIcebergOrderCount,
                            TrappedIcebergOrderCount = r.TrappedIcebergOrderCount,
                            FrontRunScore = r.FrontRunScore,
                            DistanceTicks = r.DistanceTicks,
                            ParityScore = r.ParityScore,
                            LevelClass = r.LevelClass ?? string.Empty,
                            Source = r.Source ?? string.Empty
                        });
                    }

                    core.Levels = exported.ToArray();
                    // Thresholds above int.MaxValue are clamped before the cast. Without the
                    // clamp, the cast could wrap to a negative number.
                    core.LargeOrderThreshold = (int)Math.Min(int.MaxValue, snap.V292LargeOrderThreshold);
                    core.ExtremeOrderThreshold = (int)Math.Min(int.MaxValue, snap.V292ExtremeOrderThreshold);
                }
            }
            catch (Exception) { core.Levels = null; }

            // The record is published even when level export threw. In that case the catch has set
            // core.Levels to null, so consumers get the header fields without rows.
            AKTradeCoreSharedBus.PublishBook(core);
        }

        /// <summary>
        /// Returns true for a non-null row that carries any wall, reload, spoof-risk or iceberg
        /// flag or count, or whose FrontRunScore reaches V292FrontRunMinScore. A null row returns
        /// false.
        /// </summary>
        private bool V53IsImportantBookRow(V224BookLevelSnapshot x)
        {
            return x != null && (
                x.IsEdgeWall ||
                x.IsWall ||
                x.IsReload ||
                x.IsSpoofRisk ||
                x.IsLargeOrderWall ||
                x.IcebergOrderCount > 0 ||
                x.AggressiveIcebergOrderCount > 0 ||
                x.TrappedIcebergOrderCount > 0 ||
                x.SyntheticIcebergOrderCount > 0 ||
                x.FrontRunScore >= V292FrontRunMinScore);
        }

        /// <summary>
        /// Expects the list to already be sorted by UnifiedPriorityScore, highest first. The new
        /// row goes after every row with an equal or higher score, so older rows win ties. Overflow
        /// drops the last row: with scores [9,5,5] and limit 3, inserting 7 gives [9,7,5].
        /// Inserting another 5 appends it and then removes it again.
        /// </summary>
        private void V53AddTopBookRow(List<V224BookLevelSnapshot> list, V224BookLevelSnapshot row, int limit)
        {
            // A null list or row, or a non-positive limit, leaves the list untouched.
            if (list == null || row == null || limit <= 0) return;
            int idx = 0;
            while (idx < list.Count && list[idx].UnifiedPriorityScore >= row.UnifiedPriorityScore) idx++;
            list.Insert(idx, row);
            if (list.Count > limit) list.RemoveAt(list.Count - 1);
        }
    }
}
