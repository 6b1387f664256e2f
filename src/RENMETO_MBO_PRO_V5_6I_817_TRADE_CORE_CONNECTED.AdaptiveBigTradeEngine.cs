/*
 * Detects large aggressive trades from tick prints and summarizes the passive order book, then
 * publishes the results into the shared unifiedContext. On each depth event,
 * AKVNextOnMarketDepthFast updates the book, throttles the summary work, computes an
 * order-flow-imbalance step and stores a per-bar DOM snapshot under v355dDepthSync. On each trade
 * print, AKVNextOnTradePrint keeps rolling queues, derives an adaptive threshold, and builds up to
 * three candidates: a single print, a per-bar price-level cluster and a parent order spread over
 * time. It then passes the highest-scoring candidate to AKVNextFinalizeBT. The last finalized
 * event feeds the flip check for later prints.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Forms;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // Hidden v2.30 compatibility properties.  They are not clickable UI controls.
        [Browsable(false)][NinjaScriptProperty]
        [Display(Name="Enable Context Direction Gate", Order=5, GroupName="06 Setup Engine")]
        public bool EnableContextDirectionGate { get; set; }

        [Browsable(false)][NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name="Master Signal Cooldown Bars", Order=6, GroupName="06 Setup Engine")]
        public int MasterSignalCooldownBars { get; set; }

        [Browsable(false)][NinjaScriptProperty]
        [Display(Name="Require Edge For Master", Order=7, GroupName="06 Setup Engine")]
        public bool RequireEdgeForMaster { get; set; }

        [Browsable(false)][NinjaScriptProperty]
        [Display(Name="Counter Trend Only A Plus", Order=8, GroupName="06 Setup Engine")]
        public bool CounterTrendOnlyAPlus { get; set; }

        [Browsable(false)][NinjaScriptProperty]
        [Display(Name="Show OrderFlow Panel", Order=5, GroupName="09 Display & Layout")]
        public bool ShowOrderFlowPanel { get; set; }

        /// <summary>
        /// Read-only pass-throughs to unifiedContext, excluded from XML persistence. When the
        /// context is null they return neutral defaults ("NA", "NO_EDGE" or 0) instead of throwing.
        /// </summary>
        [Browsable(false), XmlIgnore] public string V60AdvancedEventTag { get { return unifiedContext != null ? unifiedContext.AdvancedEventTag : "NA"; } }
        [Browsable(false), XmlIgnore] public double V60AdvancedEventScore { get { return unifiedContext != null ? unifiedContext.AdvancedEventScore : 0; } }
        [Browsable(false), XmlIgnore] public int V60DeltaLadderSide { get { return unifiedContext != null ? unifiedContext.DeltaLadderSide : 0; } }
        [Browsable(false), XmlIgnore] public int V60AbsorptionZoneSide { get { return unifiedContext != null ? unifiedContext.AbsorptionZoneSide : 0; } }
        [Browsable(false), XmlIgnore] public int V60TapeBurstSide { get { return unifiedContext != null ? unifiedContext.TapeBurstSide : 0; } }
        [Browsable(false), XmlIgnore] public int V60PullStackSide { get { return unifiedContext != null ? unifiedContext.PullStackSide : 0; } }
        [Browsable(false), XmlIgnore] public string V61EdgeQualityTag { get { return unifiedContext != null ? unifiedContext.EdgeQualityTag : "NO_EDGE"; } }
        [Browsable(false), XmlIgnore] public double V61EdgeAuthorityScore { get { return unifiedContext != null ? unifiedContext.EdgeAuthorityScore : 0; } }
        [Browsable(false), XmlIgnore] public double V61EdgeFlowConfluenceScore { get { return unifiedContext != null ? unifiedContext.EdgeFlowConfluenceScore : 0; } }

        /// <summary>
        /// Hidden order-flow parameters. The Range attributes bound what the property system
        /// accepts, for example tape sweep windows of 100 to 1500 ms.
        /// </summary>
        [Browsable(false)][NinjaScriptProperty]
        [Range(0, int.MaxValue)]
        [Display(Name="Delta Minimum Volume", Order=2, GroupName="05 Order Flow")]
        public int DeltaMinVolume { get; set; }
        [Browsable(false)][NinjaScriptProperty]
        [Range(1, int.MaxValue)]
        [Display(Name="Absorption Minimum Delta", Order=3, GroupName="05 Order Flow")]
        public int AbsorptionMinDelta { get; set; }
        [Browsable(false)][NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name="Absorption Reaction Ticks", Order=4, GroupName="05 Order Flow")]
        public int AbsorptionReactionTicks { get; set; }
        [Browsable(false)][NinjaScriptProperty]
        [Range(2.0, 10.0)]
        [Display(Name="Diagonal Imbalance Ratio", Order=5, GroupName="05 Order Flow")]
        public double V237DiagonalImbalanceRatio { get; set; }
        [Browsable(false)][NinjaScriptProperty]
        [Range(2, 10)]
        [Display(Name="Tape Sweep Minimum Levels", Order=6, GroupName="05 Order Flow")]
        public int V237TapeSweepMinLevels { get; set; }
        [Browsable(false)][NinjaScriptProperty]
        [Range(100, 1500)]
        [Display(Name="Tape Sweep Window Ms", Order=7, GroupName="05 Order Flow")]
        public int V237TapeSweepWindowMs { get; set; }
        [Browsable(false)][NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name="Unfinished Auction Min Volume", Order=8, GroupName="05 Order Flow")]
        public int V237UnfinishedAuctionMinVolume { get; set; }
        /// <summary>
        /// Unlike the hidden properties above, this one has no NinjaScriptProperty attribute.
        /// </summary>
        [Browsable(false)]
        [Display(Name="Panel Position", Order=20, GroupName="09 Display & Layout")]
        public TextPosition PanelPosition { get; set; }

        // v2.30 Adaptive Activity Event Engine.
        // The runtime threshold is the higher of:
        //  1) manual BigTradeMinVolume, and
        //  2) adaptive robust ceiling from recent rolling print volume.
        private double AKVNextManualBigTradeMin { get { return Math.Max(1.0, BigTradeMinVolume); } }

        private void AKVNextOnMarketDepthFast(NinjaTrader.Data.MarketDepthEventArgs md)
        {
            // A null event, zero TickSize or disabled research mode exits before anything touches
            // the book.
            if (akvNextResearchEnabled == false || md == null || TickSize <= 0) return;
            try
            {
                // Only bid and ask depth updates reach the book; other market data types are
                // ignored.
                if (md.MarketDataType != NinjaTrader.Data.MarketDataType.Ask && md.MarketDataType != NinjaTrader.Data.MarketDataType.Bid) return;

                // Best prices and volumes are captured before the book update, so the imbalance
                // step below can compare old against new.
                double prevBidPrice = akvNextBestBidPrice;
                double prevAskPrice = akvNextBestAskPrice;
                long prevBidVol = akvNextBestBidVolume;
                long prevAskVol = akvNextBestAskVolume;

                // The book is updated before the readiness and throttle checks, so it stays
                // current even when the summary work is skipped.
                AKOFUpdateDepthBook(md);
                if (State == State.Realtime && v355dDepthReady == false) return;

                DateTime now = Globals.Now;
                // In research mode the throttle is 0 and every depth event is summarized.
                // Otherwise, events arriving within AKVNextParentMergeMs of the last summary
                // return here.
                int summaryMs = EnableResearchMode ? 0 : AKVNextParentMergeMs;
                if (summaryMs > 0 && v221LastDepthSummaryTime != DateTime.MinValue && (now - v221LastDepthSummaryTime).TotalMilliseconds < summaryMs) return;
                v221LastDepthSummaryTime = now;

                AKOFRefreshDomSnapshot();

                double ofi = 0;
                // Order-flow imbalance step. With a bid of 100.00 x 50 moving to 100.25 x 30, the
                // bid adds +30; at an unchanged bid price with 50 becoming 70, it adds +20. An ask
                // falling to a lower price subtracts its new volume, and an ask that lifts adds
                // back the old volume. NaN prices, as on the first event, leave the step at 0.
                if (!double.IsNaN(prevBidPrice) && !double.IsNaN(prevAskPrice))
                {
                    if (akvNextBestBidPrice > prevBidPrice) ofi += akvNextBestBidVolume;
                    else if (akvNextBestBidPrice < prevBidPrice) ofi -= prevBidVol;
                    else ofi += (akvNextBestBidVolume - prevBidVol);

                    if (akvNextBestAskPrice < prevAskPrice) ofi -= akvNextBestAskVolume;
                    else if (akvNextBestAskPrice > prevAskPrice) ofi += prevAskVol;
                    else ofi -= (akvNextBestAskVolume - prevAskVol);
                }
                akvNextLastOfiRaw = ofi;
                // A running sum in which V410PartialShare sets how much of the previous window
                // carries into the new one.
                akvNextOfiWindow = (akvNextOfiWindow * V410PartialShare) + ofi;

                lock (v355dDepthSync)
                {
                    // CurrentBar is clamped to 0 because it is -1 before the first bar. The lock
                    // keeps the snapshot store from interleaving with other holders of
                    // v355dDepthSync.
                    AKOFStoreDomSnapshotForBar(Math.Max(0, CurrentBar));
                }
            }
            catch (Exception ex)
            {
                V237RecordModuleError("AKVNEXT_DEPTH_FAST", ex);
            }
        }

        private void AKVNextRefreshDepthSummary()
        {
            lock (v355dDepthSync)
            {
                // If either book is missing, this returns before the reset below, so the previous
                // summary values stay in place.
                if (passiveBidBook == null || passiveAskBook == null || TickSize <= 0) return;

                // Every output is reset first. The realtime not-ready return that follows
                // therefore leaves NaN prices and zero depth rather than stale values.
                akvNextTop10BidDepth = 0; akvNextTop10AskDepth = 0;
                akvNextWallBidScore = 0; akvNextWallAskScore = 0;
                akvNextWallBidVolume = 0; akvNextWallAskVolume = 0;
                akvNextWallBidPrice = double.NaN; akvNextWallAskPrice = double.NaN;
                akvNextBestBidPrice = double.NaN; akvNextBestAskPrice = double.NaN;
                akvNextBestBidVolume = 0; akvNextBestAskVolume = 0;
                akvNextQueueImbalance = 0;
                if (State == State.Realtime && v355dDepthReady == false) return;

                // Null and zero-volume levels are dropped. Bids are sorted high to low and asks
                // low to high, so index 0 is the best price on each side, and at most 10 levels
                // are used.
                var bids = passiveBidBook.Values.Where(x => x != null && x.Volume > 0).OrderByDescending(x => x.Price).Take(10).ToList();
                var asks = passiveAskBook.Values.Where(x => x != null && x.Volume > 0).OrderBy(x => x.Price).Take(10).ToList();

                if (bids.Count > 0) { akvNextBestBidPrice = bids[0].Price; akvNextBestBidVolume = bids[0].Volume; }
                if (asks.Count > 0) { akvNextBestAskPrice = asks[0].Price; akvNextBestAskVolume = asks[0].Volume; }

                foreach (PassiveBookLevel l in bids)
                {
                    akvNextTop10BidDepth += l.Volume;
                    // Persistence-aware wall detection:
                    // a large passive level that survives repeated depth updates is
                    // treated as more meaningful than a one-dump visual spike.
                    double score = l.Volume + (l.RefreshCount * V410BtMinLots) + (l.TotalAddedVolume * 0.15) - (l.TotalRemovedVolume * V354PersistenceWeight);
                    // Scores start at 0 and the comparison is strict. A level with a non-positive
                    // score never becomes the wall, and the wall price then stays NaN. On ties,
                    // the level nearer the best price wins.
                    if (score > akvNextWallBidScore)
                    {
                        akvNextWallBidScore = score;
                        akvNextWallBidVolume = l.Volume;
                        akvNextWallBidPrice = l.Price;
                    }
                }

                foreach (PassiveBookLevel l in asks)
                {
                    akvNextTop10AskDepth += l.Volume;
                    // Persistence-aware wall detection:
                    // a large passive level that survives repeated depth updates is
                    // treated as more meaningful than a one-dump visual spike.
                    double score = l.Volume + (l.RefreshCount * V410BtMinLots) + (l.TotalAddedVolume * 0.15) - (l.TotalRemovedVolume * V354PersistenceWeight);
                    if (score > akvNextWallAskScore)
                    {
                        akvNextWallAskScore = score;
                        akvNextWallAskVolume = l.Volume;
                        akvNextWallAskPrice = l.Price;
                    }
                }

                double denom = akvNextTop10BidDepth + akvNextTop10AskDepth;
                // The result lies between -1 and 1. A bid depth of 300 against an ask depth of 100
                // gives 200/400 = 0.5, and empty books give 0.
                akvNextQueueImbalance = denom <= 0 ? 0 : (akvNextTop10BidDepth - akvNextTop10AskDepth) / denom;
            }
        }

        private void AKVNextOnTradePrint(double price, int side, double volume, DateTime eventTime)
        {
            // Side must be nonzero because its sign sets the direction in the signed-volume sums
            // later on.
            if (akvNextResearchEnabled == false || price <= 0 || volume <= 0 || side == 0 || TickSize <= 0) return;
            try
            {
                // An event time of DateTime.MinValue falls back to the clock, so time gaps in the
                // parent and flip checks use the arrival time instead.
                DateTime now = eventTime == DateTime.MinValue ? Globals.Now : eventTime;
                AKVNextTradePrint p = new AKVNextTradePrint();
                p.Time = now;
                p.Bar = CurrentBar;
                p.Price = price;
                p.Side = side;
                p.Volume = volume;
                p.Bid = GetCurrentBid();
                p.Ask = GetCurrentAsk();

                // True raw trade events are captured before adaptive filtering.
                V358RecordRawBigTradePrint(price, side, volume, now);

                akvNextRecentPrints.Enqueue(p);
                // Both queues share the same cap, 2500 prints in research mode and 600 otherwise,
                // so they stay the same length.
                int maxPrints = EnableResearchMode ? 2500 : 600;
                while (akvNextRecentPrints.Count > maxPrints) akvNextRecentPrints.Dequeue();

                akvNextRollingPrintVolumes.Enqueue(volume);
                while (akvNextRollingPrintVolumes.Count > maxPrints) akvNextRollingPrintVolumes.Dequeue();

                // The threshold is computed after the current volume is enqueued, so this print is
                // part of its own percentile sample.
                double thr = AKVNextAdaptiveBigTradeThreshold();
                List<AKVNextBigTradeEvent> candidates = new List<AKVNextBigTradeEvent>();

                if (volume >= thr)
                    candidates.Add(AKVNextBuildBT(CurrentBar, now, side, price, volume, 1, 0, "A_TRUE_PRINT", thr));

                // The cluster key is bar, tick index and side. Once a key's cumulative volume
                // reaches the threshold, every further print at that key adds a cluster candidate
                // again, carrying the larger total.
                string aggressiveKey = CurrentBar + "|" + PriceToTickIndex(price) + "|" + side;
                if (!akvNextPriceLevelVolume.ContainsKey(aggressiveKey)) { akvNextPriceLevelVolume[aggressiveKey] = 0; akvNextPriceLevelCount[aggressiveKey] = 0; }
                akvNextPriceLevelVolume[aggressiveKey] += volume;
                akvNextPriceLevelCount[aggressiveKey]++;
                if (akvNextPriceLevelVolume[aggressiveKey] >= thr)
                    candidates.Add(AKVNextBuildBT(CurrentBar, now, side, price, akvNextPriceLevelVolume[aggressiveKey], akvNextPriceLevelCount[aggressiveKey], 0, "A_TAPE_PRICE_CLUSTER", thr));

                // The parent-order step may append a third candidate to the list.
                AKVNextUpdateParentOrder(p, thr, candidates);

                if (candidates.Count > 0)
                {
                    // Only the highest-scoring candidate is finalized, so a single print publishes
                    // at most one event. On equal scores, the earlier candidate in the list is
                    // kept.
                    AKVNextBigTradeEvent best = candidates.OrderByDescending(x => x.Score).First();
                    AKVNextFinalizeBT(best);
                }
            }
            catch (Exception ex)
            {
                V237RecordModuleError("TRADE_PRINT", ex);
            }
        }

        private double AKVNextAdaptiveBigTradeThreshold()
        {
            // The manual floor is never below 1 because of the Math.Max in
            // AKVNextManualBigTradeMin.
            double manual = AKVNextManualBigTradeMin;
            // v411 session threshold guard: collecting a tiny first batch is still allowed,
            // but applying percentile logic to too few prints creates threshold collapse.
            if (akvNextRollingPrintVolumes.Count < V410DROP_DIAG) return manual;

            DateTime now = Globals.Now;
            int ms = EnableResearchMode ? 100 : V224OrderBookSnapshotThrottleMs;
            // A cached value is reused within the throttle window only while it is still at or
            // above the manual floor. Raising BigTradeMinVolume above the cache forces a
            // recompute.
            if (v221LastBtThresholdTime != DateTime.MinValue && (now - v221LastBtThresholdTime).TotalMilliseconds < ms && v221CachedBtThreshold >= manual)
                return v221CachedBtThreshold;

            List<double> vols = akvNextRollingPrintVolumes.ToList();
            vols.Sort();
            // With 200 sorted volumes, qIndex is 180 and pIndex is 190. The clamps keep both
            // indexes inside the list for small counts.
            int qIndex = Math.Max(0, Math.Min(vols.Count - 1, (int)Math.Floor(vols.Count * 0.90)));
            int pIndex = Math.Max(0, Math.Min(vols.Count - 1, (int)Math.Floor(vols.Count * 0.95)));
            double q90 = vols[qIndex];
            double p95 = vols[pIndex];

            // Prevent the adaptive layer from being less restrictive than manual panel.
            // Also cap the ceiling so a single dump cannot make the model go blind.
            v221CachedBtThreshold = Math.Min(V354ChallengeMinForce, Math.Max(manual, Math.Min(p95, q90 * 1.35)));
            v221LastBtThresholdTime = now;
            return v221CachedBtThreshold;
        }

        private AKVNextBigTradeEvent AKVNextBuildBT(int bar, DateTime time, int side, double price, double volume, int prints, int spanTicks, string layer, double threshold)
        {
            AKVNextBigTradeEvent ev = new AKVNextBigTradeEvent();
            ev.Bar = bar;
            ev.Time = time;
            ev.Side = side;
            ev.Price = price;
            ev.Volume = volume;
            // The print count is floored at 1 and the span at 0 before they are stored, but the
            // score below uses the raw arguments.
            ev.PrintCount = Math.Max(1, prints);
            ev.SpanTicks = Math.Max(0, spanTicks);
            ev.SourceLayer = layer ?? "NONE";
            ev.IsTruePrint = ev.SourceLayer == "A_TRUE_PRINT";
            ev.IsTapeCluster = ev.SourceLayer == "A_TAPE_PRICE_CLUSTER";
            ev.IsParentReconstruction = ev.SourceLayer == "A_PARENT_RECON_TAPE";
            // Proxy layers are matched by exact name or by any layer containing "FALLBACK",
            // compared case-insensitively.
            ev.IsProxy = ev.SourceLayer == "LARGE_VAP_NODE" || ev.SourceLayer == "VAP_CLUSTER_PROXY" || ev.SourceLayer.IndexOf("FALLBACK", StringComparison.OrdinalIgnoreCase) >= 0;
            ev.DataQuality = ev.IsTruePrint ? "Q3_TRADE_PRINT" : ev.IsTapeCluster ? "Q3_TRUE_TAPE_CLUSTER" : ev.IsParentReconstruction ? "Q2_TAPE_PARENT_RECON" : ev.IsProxy ? "Q1_VAP_PROXY" : "Q0_UNKNOWN";
            // Worked example: volume 30 at threshold 20, 3 prints, 1 tick of span, not a proxy,
            // gives 30 + 45 + 12 − 2 = 85. The score is capped at 100 but has no lower floor. A
            // lone true print at or above the threshold scores at least 64.
            ev.Score = Math.Min(100, 30 + (30.0 * volume / Math.Max(1, threshold)) + (prints * 4.0) - (spanTicks * 2.0) - (ev.IsProxy ? 25 : 0));
            // A NaN edge distance counts as not at an edge.
            ev.IsAtEdge = !double.IsNaN(akvNextNearestEdgeDistanceTicks) && akvNextNearestEdgeDistanceTicks <= 6;
            ev.IsAbsorbed = AKVNextIsHighEffortNoResult(side, volume, price);
            // The flip check runs before this event is finalized, so it compares against the
            // previously finalized event.
            ev.IsFlip = AKVNextIsOppositeBTFlip(side, time);
            // Suffixes are appended in a fixed order: edge, then absorbed, then flip.
            ev.FinalClass = ev.SourceLayer;
            if (ev.IsAtEdge) ev.FinalClass += "+A_EDGE_CONTEXT";
            if (ev.IsAbsorbed) ev.FinalClass += "+A_ABSORBED";
            if (ev.IsFlip) ev.FinalClass += "+A_FLIP";
            return ev;
        }

        private void AKVNextUpdateParentOrder(AKVNextTradePrint p, double threshold, List<AKVNextBigTradeEvent> candidates)
        {
            int tick = PriceToTickIndex(p.Price);
            // A new parent starts when there is no active parent, the side changes, more than 125
            // ms have passed since its last print, or the price jumps more than one tick. A parent
            // can therefore walk across several ticks one tick at a time.
            if (akvNextActiveParent == null || akvNextActiveParent.Side != p.Side || (p.Time - akvNextActiveParent.LastTime).TotalMilliseconds > 125 || Math.Abs(tick - akvNextActiveParent.LastTick) > 1)
            {
                akvNextActiveParent = new AKVNextParentOrder();
                akvNextActiveParent.StartTime = p.Time; akvNextActiveParent.Side = p.Side; akvNextActiveParent.FirstTick = tick; akvNextActiveParent.FirstPrice = p.Price;
                akvNextActiveParent.Volume = 0; akvNextActiveParent.PrintCount = 0;
            }
            akvNextActiveParent.LastTime = p.Time; akvNextActiveParent.LastTick = tick; akvNextActiveParent.LastPrice = p.Price;
            akvNextActiveParent.Volume += p.Volume; akvNextActiveParent.PrintCount++;
            int span = Math.Abs(akvNextActiveParent.LastTick - akvNextActiveParent.FirstTick);
            // A single print never qualifies here; that case is covered by the A_TRUE_PRINT
            // candidate. For example, prints of 8 and 7 within 125 ms against a threshold of 12
            // give a 15-lot parent candidate.
            if (akvNextActiveParent.Volume >= threshold && akvNextActiveParent.PrintCount >= 2)
                candidates.Add(AKVNextBuildBT(p.Bar, p.Time, p.Side, p.Price, akvNextActiveParent.Volume, akvNextActiveParent.PrintCount, span, "A_PARENT_RECON_TAPE", threshold));
        }

        private bool AKVNextIsOppositeBTFlip(int side, DateTime now)
        {
            // Only non-proxy events are stored in akvNextLastBT, so proxies never trigger a flip.
            if (akvNextLastBT == null || akvNextLastBT.Side == side) return false;
            return (now - akvNextLastBT.Time).TotalMilliseconds <= 1500.0;
        }

        private bool AKVNextIsHighEffortNoResult(int side, double volume, double price)
        {
            if (akvNextRecentPrints.Count < 5 || TickSize <= 0) return false;
            // Reverse puts the newest print first, and the current print is already enqueued, so
            // recent[Count-1] is the oldest of up to 20 prints.
            List<AKVNextTradePrint> recent = akvNextRecentPrints.Reverse().Take(20).ToList();
            double signedVol = recent.Sum(x => x.Side * x.Volume);
            double prevPrice = recent[recent.Count - 1].Price;
            double tickMove = Math.Abs(price - prevPrice) / TickSize;
            // Absorption means net signed volume at least the adaptive threshold times
            // V250RobustVe15, while price has moved no more than 4 ticks from the oldest print in
            // the window. With a threshold of 20 and a factor of 3, a net 60 lots over a 2-tick
            // move qualifies.
            return Math.Abs(signedVol) >= AKVNextAdaptiveBigTradeThreshold() * V250RobustVe15 && tickMove <= 4;
        }

        private void AKVNextFinalizeBT(AKVNextBigTradeEvent e)
        {
            if (e == null || unifiedContext == null) return;
            // Candidates built in AKVNextOnTradePrint carry none of the proxy layer names, so they
            // take the non-proxy path below.
            if (e.IsProxy)
            {
                unifiedContext.V237LargeVapNodeSide = e.Side;
                unifiedContext.V237LargeVapNodePrice = e.Price;
                unifiedContext.V237LargeVapNodeVolume = e.Volume;
                unifiedContext.V237LargeVapNodeScore = e.Score;
                unifiedContext.V237LargeVapNodeTag = e.SourceLayer;
                // v238: proxy is no longer allowed to masquerade as a real BigTrade.
                // It remains visible as LargeVapNode/context truth, but the decision
                // layer sees explicit NONE until a true print or true tape cluster exists.
                unifiedContext.V237BigTradeTruth = "A_NONE_PROXY_REJECTED";
                unifiedContext.V237BigTradeQuality = e.DataQuality;
                unifiedContext.V237BigTradeIsProxy = true;
                // Returning here leaves akvNextLastBT and the tokens untouched, so the proxy is
                // recorded only as a LargeVapNode.
                v237LastLargeVapNodeBar = e.Bar;
                return;
            }
            akvNextLastBT = e;
            akvNextLastBTSide = e.Side;
            akvNextLastBTVolume = e.Volume;
            akvNextLastBTClass = e.FinalClass;
            akvNextLastBTScore = e.Score;
            // The cluster layer is published under the name A_TRUE_TAPE_CLUSTER, not its internal
            // layer name.
            unifiedContext.V237BigTradeTruth = e.IsTruePrint ? "A_TRUE_PRINT" : e.IsTapeCluster ? "A_TRUE_TAPE_CLUSTER" : e.IsParentReconstruction ? "A_PARENT_RECON_TAPE" : "A_OTHER_TRUE_TAPE";
            unifiedContext.V237BigTradeQuality = e.DataQuality;
            unifiedContext.V237BigTradeIsProxy = false;
            AKVNextAddToken(e.Side > 0 ? "A_BUY" : "A_SELL", e.Side, e.Price);
            // An absorbed event adds a second token alongside the buy or sell token.
            if (e.IsAbsorbed) AKVNextAddToken(e.Side > 0 ? "A_ABSORB_BUY" : "A_ABSORB_SELL", e.Side, e.Price);
            V358StoreSmartBigTrade(e);
            // The bridge runs last, after the truth, quality and proxy fields on unifiedContext
            // have been set.
            BridgeCanonicalBigTradeToUnifiedContext();
        }
    }
}
