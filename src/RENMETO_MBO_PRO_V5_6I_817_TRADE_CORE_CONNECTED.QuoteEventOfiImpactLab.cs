/*
 * Measures order-flow imbalance per bar from two sources and scores how price reacted to it. Bid
 * and ask depth events update a private book keyed by price, from which best-level and top-3/5/10
 * imbalance, queue imbalance, microprice premium and added or pulled volume accumulate into a live
 * frame for the current bar, copied into a per-bar map after each counted event. When a bar
 * snapshot is enriched, a proxy frame is built from footprint, tape and profile data and merged
 * with any recorded live frame for that bar. The result is finalized into z-scores, expected
 * versus actual impact and a setup hint, stored back in the map and, on a finalized bar, written
 * as one CSV row. The enrichment path reads and writes the per-bar map under the depth lock, and
 * rolling baselines advance only when the commit flag is set.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
#endregion

// User namespace
namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // =========================================================
        // V318J Quote Event OFI Impact Lab
        // Real Bid/Ask event level changes x mapped liquidity delta/trade impact.
        // No NSE order-code reconstruction and no queue-position assumption.
        // =========================================================
        private void AKQRecordMarketDepthEvent(MarketDepthEventArgs e)
        {
            // Only bid and ask depth updates are used, and only once a bar exists and tick size is
            // positive.
            if (!EnableAKQuoteEventOFIImpactLab || e == null || TickSize <= 0 || CurrentBar < 0)
                return;
            if (e.MarketDataType != MarketDataType.Ask && e.MarketDataType != MarketDataType.Bid)
                return;

            try
            {
                // The previous best level and top-N depth totals are captured before the book
                // changes, so the event's imbalance is the difference between the old and the new
                // book.
                double prevBidPx = akqPrevBestBidPrice;
                double prevAskPx = akqPrevBestAskPrice;
                long prevBidSz = akqPrevBestBidSize;
                long prevAskSz = akqPrevBestAskSize;
                double prevT3B = akqPrevTop3Bid;
                double prevT3A = akqPrevTop3Ask;
                double prevT5B = akqPrevTop5Bid;
                double prevT5A = akqPrevTop5Ask;
                double prevT10B = akqPrevTop10Bid;
                double prevT10A = akqPrevTop10Ask;

                int key = PriceToKey(e.Price);
                Dictionary<int, long> book = e.MarketDataType == MarketDataType.Bid ? akqBidDepthByKey : akqAskDepthByKey;
                // Position tracking returns the key that used to sit at this depth position when
                // an update moves it to a new price. That key is dropped so the book keeps no
                // level at a price the feed no longer reports. int.MinValue means nothing is
                // stale.
                int staleKey = AKQTrackDepthPosition(e.MarketDataType == MarketDataType.Bid ? akqBidKeyByPosition : akqAskKeyByPosition, e, key);
                if (staleKey != int.MinValue && staleKey != key)
                    book.Remove(staleKey);
                // oldSize stays 0 when the price was not in the book, so a first appearance counts
                // entirely as added size.
                long oldSize = 0;
                book.TryGetValue(key, out oldSize);

                // Volume is rounded away from zero and floored at 0, so 12.5 becomes 13. A Remove,
                // or a size of 0, deletes the level instead of storing zero.
                long newSize = Convert.ToInt64(Math.Max(0.0, Math.Round((double)e.Volume, MidpointRounding.AwayFromZero)));
                if (e.Operation == Operation.Remove || newSize <= 0)
                    book.Remove(key);
                else
                    book[key] = newSize;

                double bidPx, askPx;
                long bidSz, askSz;
                AKQBestBidAsk(out bidPx, out bidSz, out askPx, out askSz);
                double t3B = AKQTopDepth(akqBidDepthByKey, 3, true);
                double t3A = AKQTopDepth(akqAskDepthByKey, 3, false);
                double t5B = AKQTopDepth(akqBidDepthByKey, 5, true);
                double t5A = AKQTopDepth(akqAskDepthByKey, 5, false);
                double t10B = AKQTopDepth(akqBidDepthByKey, 10, true);
                double t10A = AKQTopDepth(akqAskDepthByKey, 10, false);

                // Readiness is sampled before and after the update. Only events where depth was
                // ready both times are counted, so the first ready event only seeds the previous
                // state.
                bool wasReady = v355dDepthReady;
                V355DUpdateDepthReadinessUnsafe();

                // V355D: events during warm-up are discarded; a stale pre-chain DOM cannot become true OFI.
                if (!v355dDepthReady || !wasReady)
                {
                    // During warm-up the previous-state fields still follow the book, so the first
                    // counted event compares against the book as it stood after warm-up rather
                    // than against an older state.
                    akqPrevBestBidPrice = bidPx;
                    akqPrevBestAskPrice = askPx;
                    akqPrevBestBidSize = bidSz;
                    akqPrevBestAskSize = askSz;
                    akqPrevTop3Bid = t3B;
                    akqPrevTop3Ask = t3A;
                    akqPrevTop5Bid = t5B;
                    akqPrevTop5Ask = t5A;
                    akqPrevTop10Bid = t10B;
                    akqPrevTop10Ask = t10A;
                    if (v355dDepthReady)
                    {
                        // Force synchronization with the last completed bar and discard the one contaminated by warm-up.
                        akqLiveFrame = null;
                        // The live frame is cleared and the bar index set far below zero, so
                        // AKQEnsureLiveFrame opens a fresh frame for the current bar without
                        // saving the warm-up frame into the map.
                        akqCurrentBar = -1000000;
                        AKQEnsureLiveFrame(CurrentBar);
                    }
                    return;
                }

                // Opens a new frame if the bar has moved on, first storing the finished frame
                // under its own bar.
                AKQEnsureLiveFrame(CurrentBar);

                // Best-level imbalance works like this. A higher bid adds the new bid size, a
                // lower bid subtracts the old bid size, and an unchanged bid adds its size change.
                // The ask side mirrors this with the opposite sign. For example, a bid moving up
                // to a level with 7 lots adds 7, and ask size at an unchanged price growing from
                // 10 to 15 subtracts 5. A side is skipped while its previous or current price is
                // NaN, meaning that side was empty.
                double ofi = 0;
                if (!double.IsNaN(prevBidPx) && !double.IsNaN(bidPx))
                {
                    if (bidPx > prevBidPx) ofi += bidSz;
                    else if (bidPx < prevBidPx) ofi -= prevBidSz;
                    else ofi += bidSz - prevBidSz;
                }
                if (!double.IsNaN(prevAskPx) && !double.IsNaN(askPx))
                {
                    if (askPx < prevAskPx) ofi -= askSz;
                    else if (askPx > prevAskPx) ofi += prevAskSz;
                    else ofi -= askSz - prevAskSz;
                }

                // Multi-level imbalance is the change in cumulative bid depth minus the change in
                // cumulative ask depth over the top 3, 5 and 10 levels.
                double ofi3 = (t3B - prevT3B) - (t3A - prevT3A);
                double ofi5 = (t5B - prevT5B) - (t5A - prevT5A);
                double ofi10 = (t10B - prevT10B) - (t10A - prevT10A);

                AKQuoteImpactFrame lf = akqLiveFrame;
                lf.DepthMode = "RECORDED_LIVE_DOM";
                lf.OFISourceQuality = "Q3_TRUE_DEPTH_QUOTE_EVENT_E" + v355dDepthEpoch.ToString(CultureInfo.InvariantCulture);
                lf.DepthEpoch = v355dDepthEpoch;
                lf.DepthReady = true;
                lf.DepthIntegrityStatus = v355dDepthIntegrityStatus;
                // OFI fields accumulate over all counted events in the bar, while the depth, queue
                // imbalance and microprice fields hold only the latest value.
                lf.EventCount++;
                lf.OFIBestBidAsk += ofi;
                lf.OFIMultiLevel3 += ofi3;
                lf.OFIMultiLevel5 += ofi5;
                lf.OFIMultiLevel10 += ofi10;
                lf.DepthBestBid = bidSz;
                lf.DepthBestAsk = askSz;
                lf.DepthNearBid5 = t5B;
                lf.DepthNearAsk5 = t5A;
                // Both sizes are non-negative, so queue imbalance stays between -1 and 1, and it
                // is 0 when both sides are empty.
                lf.QueueImbalanceBest = AKQSafeRatio(bidSz - askSz, bidSz + askSz);
                lf.QueueImbalance5L = AKQSafeRatio(t5B - t5A, t5B + t5A);

                if (!double.IsNaN(bidPx) && !double.IsNaN(askPx) && bidSz + askSz > 0)
                {
                    // The microprice weights each side's price by the opposite side's size. With
                    // bid 100 x 30 and ask 100.25 x 10, micro = 4007.5 / 40 = 100.1875 against a
                    // mid of 100.125, which is a premium of 0.25 ticks at a 0.25 tick size.
                    double micro = ((askPx * bidSz) + (bidPx * askSz)) / Math.Max(1.0, bidSz + askSz);
                    double mid = (bidPx + askPx) * 0.5;
                    lf.MicroPricePremiumTicks = (micro - mid) / TickSize;
                }

                // The size change at the touched price is split into added and removed volume per
                // side. A stale level dropped through position tracking is not counted as removed.
                if (e.MarketDataType == MarketDataType.Bid)
                {
                    double delta = newSize - oldSize;
                    if (delta >= 0) lf.AddedBid += delta; else lf.RemovedBid += -delta;
                }
                else
                {
                    double delta = newSize - oldSize;
                    if (delta >= 0) lf.AddedAsk += delta; else lf.RemovedAsk += -delta;
                }

                // Scores give 10 points per proxy unit of accumulated volume, capped at 100. With
                // a unit of 50, 200 added bid lots score 40. The unit is floored at 1.
                lf.BidReloadScore = Math.Min(100, (lf.AddedBid / Math.Max(1.0, (double)AKQuoteOFIProxyUnit)) * 10.0);
                lf.AskReloadScore = Math.Min(100, (lf.AddedAsk / Math.Max(1.0, (double)AKQuoteOFIProxyUnit)) * 10.0);
                lf.BidPullScore = Math.Min(100, (lf.RemovedBid / Math.Max(1.0, (double)AKQuoteOFIProxyUnit)) * 10.0);
                lf.AskPullScore = Math.Min(100, (lf.RemovedAsk / Math.Max(1.0, (double)AKQuoteOFIProxyUnit)) * 10.0);
                // Thinness falls as five-level depth nears ten proxy units. With a unit of 50 and
                // 250 lots in the top five on both sides, the score is 100 - 50 = 50.
                lf.BookThinnessScore = 100.0 - Math.Min(100.0, ((t5B + t5A) / Math.Max(1.0, ((double)AKQuoteOFIProxyUnit * 10.0))) * 100.0);

                akqPrevBestBidPrice = bidPx;
                akqPrevBestAskPrice = askPx;
                akqPrevBestBidSize = bidSz;
                akqPrevBestAskSize = askSz;
                akqPrevTop3Bid = t3B;
                akqPrevTop3Ask = t3A;
                akqPrevTop5Bid = t5B;
                akqPrevTop5Ask = t5A;
                akqPrevTop10Bid = t10B;
                akqPrevTop10Ask = t10A;
                // A copy is stored so the map entry stays a snapshot while the live frame keeps
                // changing. The pruning call for the current bar follows.
                akQuoteImpactByBar[CurrentBar] = lf.Clone();
                V355DPruneQuoteImpactByBarUnsafe(CurrentBar);
            }
            catch (Exception ex)
            {
                // Exceptions are recorded under this module tag instead of being thrown to the
                // caller.
                V237RecordModuleError("AK_QUOTE_EVENT_OFI", ex);
            }
        }
        /// <summary>
        /// Holds the price key at each depth position for one side, following the feed's
        /// position-indexed ladder, so an update that changes a position's price can be detected.
        /// </summary>
        private readonly List<int> akqBidKeyByPosition = new List<int>();
        private readonly List<int> akqAskKeyByPosition = new List<int>();
        /// <summary>
        /// Applies the event to the position list. Add inserts when the position is at most the
        /// count, Remove deletes when the position exists, and other operations overwrite an
        /// existing position or append at exactly the count. Only an overwrite can report a stale
        /// key. Negative or out-of-range positions change nothing.
        /// </summary>
        private int AKQTrackDepthPosition(List<int> levels, MarketDepthEventArgs e, int key)
        {
            int pos = e.Position;
            int stale = int.MinValue;
            if (pos < 0)
                return stale;
            if (e.Operation == Operation.Add)
            {
                if (pos <= levels.Count) levels.Insert(pos, key);
            }
            else if (e.Operation == Operation.Remove)
            {
                if (pos < levels.Count) levels.RemoveAt(pos);
            }
            else if (pos < levels.Count)
            {
                if (levels[pos] != key) stale = levels[pos];
                levels[pos] = key;
            }
            else if (pos == levels.Count)
                levels.Add(key);
            return stale;
        }
        /// <summary>
        /// Keeps one live frame per bar. The same bar returns early. A new bar first saves a copy
        /// of the previous frame when its index is non-negative, then opens a frame stamped with
        /// the bar time and the readiness state at that moment.
        /// </summary>
        private void AKQEnsureLiveFrame(int bar)
        {
            if (akqLiveFrame != null && akqCurrentBar == bar)
                return;
            if (akqLiveFrame != null && akqCurrentBar >= 0)
                akQuoteImpactByBar[akqCurrentBar] = akqLiveFrame.Clone();

            akqCurrentBar = bar;
            akqLiveFrame = new AKQuoteImpactFrame();
            akqLiveFrame.Bar = bar;
            akqLiveFrame.Time = CurrentBar >= 0 ? Time[0] : Globals.Now;
            akqLiveFrame.DepthMode = "RECORDED_LIVE_DOM";
            // A frame opened during warm-up is labelled Q0 and not ready. The event handler
            // relabels it Q3 once events are counted.
            akqLiveFrame.OFISourceQuality = v355dDepthReady
                ? "Q3_TRUE_DEPTH_QUOTE_EVENT_E" + v355dDepthEpoch.ToString(CultureInfo.InvariantCulture)
                : "Q0_NATIVE_DEPTH_WARMUP";
            akqLiveFrame.DepthEpoch = v355dDepthEpoch;
            akqLiveFrame.DepthReady = v355dDepthReady;
            akqLiveFrame.DepthIntegrityStatus = v355dDepthIntegrityStatus;
        }
        /// <summary>
        /// Best bid is the highest key and best ask the lowest key in each side's book. An empty
        /// side yields a NaN price and zero size, which the OFI and microprice steps treat as
        /// missing.
        /// </summary>
        private void AKQBestBidAsk(out double bidPx, out long bidSz, out double askPx, out long askSz)
        {
            bidPx = double.NaN; askPx = double.NaN; bidSz = 0; askSz = 0;
            if (akqBidDepthByKey.Count > 0)
            {
                int k = akqBidDepthByKey.Keys.Max();
                bidPx = KeyToPrice(k);
                bidSz = akqBidDepthByKey[k];
            }
            if (akqAskDepthByKey.Count > 0)
            {
                int k = akqAskDepthByKey.Keys.Min();
                askPx = KeyToPrice(k);
                askSz = akqAskDepthByKey[k];
            }
        }
        /// <summary>
        /// Sums the sizes of one side's best levels without sorting the whole book. A small array
        /// is kept ordered best-first (highest key for bids, lowest for asks) by insertion. A null
        /// or empty book, or a non-positive level count, gives 0. Levels are capped at 16, and
        /// negative sizes add nothing.
        /// </summary>
        private double AKQTopDepth(Dictionary<int, long> book, int levels, bool bidSide)
        {
            if (book == null || book.Count == 0 || levels <= 0)
                return 0;
            if (levels > 16)
                levels = 16;

            int[] keys = new int[levels];
            long[] sizes = new long[levels];
            int used = 0;

            foreach (KeyValuePair<int, long> kv in book)
            {
                int key = kv.Key;
                int pos = used;
                // Walks left past kept keys that rank worse than this one to find its slot. For
                // bid keys 10, 12, 11 with two levels: [10], then [12, 10], then 11 lands at slot
                // 1, giving [12, 11].
                while (pos > 0)
                {
                    bool better = bidSide ? keys[pos - 1] < key : keys[pos - 1] > key;
                    if (!better)
                        break;
                    pos--;
                }

                // A key worse than every kept key is skipped once the array is full.
                if (pos >= levels)
                    continue;

                // Shifts worse entries right. When the array is full, the last entry falls off.
                for (int i = Math.Min(used, levels - 1); i > pos; i--)
                {
                    keys[i] = keys[i - 1];
                    sizes[i] = sizes[i - 1];
                }
                keys[pos] = key;
                sizes[pos] = kv.Value;
                if (used < levels)
                    used++;
            }

            double sum = 0;
            for (int i = 0; i < used; i++)
                sum += Math.Max(0, sizes[i]);
            return sum;
        }

        /// <summary>
        /// Estimates bar OFI without depth, starting from the snapshot's delta and adding weighted
        /// footprint, tape and profile signals, each scaled by the proxy unit. With a unit of 50
        /// and three buy versus one sell imbalance levels, 2 × 50 × 0.45 = 45 is added. A null
        /// snapshot returns an empty frame that is never finalized.
        /// </summary>
        private AKQuoteImpactFrame AKQBuildHistoricalProxyFrame(BarOfSnapshot snap, AKNativeFootprintBarEx fp, AKNativeTradeTapeBarEx tape, AKNativeProfileSideDeltaNodes nodes,
            string source, bool commitRolling)
        {
            AKQuoteImpactFrame q = new AKQuoteImpactFrame();
            if (snap == null)
                return q;

            q.Bar = snap.BarIndex;
            q.Time = snap.Time;
            q.DepthMode = "HISTORICAL_PROXY";
            // The quality label is Q2 for volumetric sources and Q1 for every other source.
            q.OFISourceQuality = source == "VOLUMETRIC" ? "Q2_FOOTPRINT_PROXY_NO_DEPTH" : "Q1_TAPE_PROXY_NO_DEPTH";
            q.DepthEpoch = 0;
            q.DepthReady = false;
            q.DepthIntegrityStatus = "HISTORICAL_PROXY_NO_DEPTH";

            double unit = Math.Max(1.0, (double)AKQuoteOFIProxyUnit);
            // Buy plus sell volume, floored at 1, is the denominator for the proxy queue-imbalance
            // ratios.
            double volTotal = Math.Max(1.0, snap.Buy + snap.Sell);
            double delta = snap.Delta;

            if (fp != null)
            {
                delta += (fp.BuyImbalanceLevels - fp.SellImbalanceLevels) * unit * 0.45;
                delta += fp.AbsorptionSide * fp.AbsorptionScore * unit * 0.025;
                delta += fp.ExtremeFailureSide * fp.ExtremeFailureScore * unit * 0.035;
                delta += fp.ImbalanceZoneSide * fp.ImbalanceZoneStrength * unit * 0.03;
                q.OFIMultiLevel3 = (fp.MaxBuyImbalanceStack - fp.MaxSellImbalanceStack) * unit;
                q.OFIMultiLevel5 = (fp.BuyImbalanceLevels - fp.SellImbalanceLevels) * unit;
                // The 10-level value adds the absorption product without the unit scaling used for
                // the other terms.
                q.OFIMultiLevel10 = q.OFIMultiLevel5 + (fp.AbsorptionSide * fp.AbsorptionScore);
            }

            if (tape != null)
            {
                delta += tape.HandoffSide * tape.HandoffScore * unit * 0.03;
                delta += tape.SequenceSide * tape.SequenceScore * unit * 0.025;
            }

            if (nodes != null)
                delta += nodes.DeltaSkewSide * nodes.DeltaSkewScore * unit * 0.025;

            q.HistoricalProxyOFI = delta;
            q.OFIBestBidAsk = delta;
            q.QueueImbalanceBest = AKQSafeRatio(delta, volTotal);
            q.QueueImbalance5L = AKQSafeRatio(q.OFIMultiLevel5, volTotal);

            AKQFinalizeFrameMetrics(q, snap, fp, "HISTORICAL_PROXY", commitRolling);
            return q;
        }
        /// <summary>
        /// When no live events were recorded for the bar, the already finalized proxy is returned
        /// as it is. Otherwise the live frame is copied and takes the proxy's historical OFI and
        /// its z-score. It borrows proxy multi-level values wherever its own are effectively zero,
        /// and is finalized against the true-OFI baseline under a Q4 label. Because the proxy was
        /// finalized first, both baselines can receive a value for the same bar.
        /// </summary>
        private AKQuoteImpactFrame AKQMergeProxyAndTrue(AKQuoteImpactFrame proxy, AKQuoteImpactFrame live, BarOfSnapshot snap, AKNativeFootprintBarEx fp, bool commitRolling)
        {
            if (live == null || live.EventCount <= 0)
                return proxy;

            AKQuoteImpactFrame q = live.Clone();
            if (proxy != null)
            {
                q.HistoricalProxyOFI = proxy.HistoricalProxyOFI;
                q.HistoricalProxyOFIZ = proxy.HistoricalProxyOFIZ;
                if (Math.Abs(q.OFIMultiLevel3) < 0.000001) q.OFIMultiLevel3 = proxy.OFIMultiLevel3;
                if (Math.Abs(q.OFIMultiLevel5) < 0.000001) q.OFIMultiLevel5 = proxy.OFIMultiLevel5;
                if (Math.Abs(q.OFIMultiLevel10) < 0.000001) q.OFIMultiLevel10 = proxy.OFIMultiLevel10;
            }
            q.DepthMode = "RECORDED_LIVE_DOM";
            q.OFISourceQuality = "Q4_TRUE_DEPTH_PLUS_PROXY_E" + q.DepthEpoch.ToString(CultureInfo.InvariantCulture);
            AKQFinalizeFrameMetrics(q, snap, fp, "TRUE_DEPTH_MERGED", commitRolling);
            return q;
        }
        /// <summary>
        /// Fills the z-score, depth-adjusted OFI, expected and actual impact, agreement and
        /// divergence flags, shock and fail flags and the setup hint. The signal is the historical
        /// proxy OFI for proxy frames and the best-level OFI otherwise.
        /// </summary>
        private void AKQFinalizeFrameMetrics(AKQuoteImpactFrame q, BarOfSnapshot snap, AKNativeFootprintBarEx fp, string mode, bool commitRolling)
        {
            if (q == null)
                return;

            // Normalization uses bar volume when a snapshot exists and the frame's five-level
            // depth otherwise, floored at 1 in both cases.
            double depthTotal = snap != null ? Math.Max(1.0, snap.Buy + snap.Sell) : Math.Max(1.0, q.DepthNearBid5 + q.DepthNearAsk5);
            double signal = q.DepthMode == "HISTORICAL_PROXY" ? q.HistoricalProxyOFI : q.OFIBestBidAsk;
            if (q.DepthMode == "HISTORICAL_PROXY")
            {
                // The z-score is taken before the push, so a bar is scored only against earlier
                // values. The last-bar check keeps a repeated finalize of the same bar from
                // pushing twice in a row.
                q.HistoricalProxyOFIZ = AKQZFromStats(signal, akqProxyOfiRolling, akqProxyOfiRollingSum, akqProxyOfiRollingSq);
                if (commitRolling && q.Bar != akqLastProxyRollingBar)
                {
                    AKQRollingPush(signal, akqProxyOfiRolling, ref akqProxyOfiRollingSum, ref akqProxyOfiRollingSq);
                    akqLastProxyRollingBar = q.Bar;
                }
            }
            else
            {
                // The true-OFI statistics are read and updated under the same depth lock the
                // enrichment path uses around the per-bar map.
                lock (v355dDepthSync)
                {
                    q.OFIBestBidAskZ = AKQZFromStats(signal, akqTrueOfiRolling, akqTrueOfiRollingSum, akqTrueOfiRollingSq);
                    if (commitRolling && q.Bar != akqLastTrueRollingBar)
                    {
                        AKQRollingPush(signal, akqTrueOfiRolling, ref akqTrueOfiRollingSum, ref akqTrueOfiRollingSq);
                        akqLastTrueRollingBar = q.Bar;
                    }
                }
            }
            // A signal of 120 over a volume of 3600 gives 120 / 60 = 2. With a scale of 3 ticks,
            // expected impact is 6 ticks, clamped to ±80. Actual impact is the bar's close minus
            // open, in ticks.
            q.DepthAdjustedOFI = signal / Math.Max(1.0, Math.Sqrt(depthTotal));
            double range = snap != null && TickSize > 0 ? (snap.Close - snap.Open) / TickSize : 0.0;
            q.ActualImpactTicks = range;
            q.ExpectedImpactTicks = Math.Max(-80.0, Math.Min(80.0, q.DepthAdjustedOFI * Math.Max(V250EntryPriceParityToleranceTicks, AKQuoteExpectedImpactScale)));
            q.ImpactResidualTicks = q.ActualImpactTicks - q.ExpectedImpactTicks;

            int ofiSide = signal > 0 ? 1 : (signal < 0 ? -1 : 0);
            int btSide = snap != null ? (snap.Delta > 0 ? 1 : (snap.Delta < 0 ? -1 : 0)) : 0;
            int priceSide = q.ActualImpactTicks > 0 ? 1 : (q.ActualImpactTicks < 0 ? -1 : 0);
            // Agreement needs OFI and the snapshot delta to share a nonzero sign. Divergence needs
            // OFI and the price move to have opposite nonzero signs.
            q.OFIDeltaAgreement = ofiSide != 0 && btSide != 0 && ofiSide == btSide ? 1 : 0;
            q.OFIPriceDivergence = ofiSide != 0 && priceSide != 0 && ofiSide != priceSide ? 1 : 0;
            // A shock is an absolute z-score of at least AKQuoteShockZ, never below 1. It fails
            // when the bar moved no more than AKQuoteFailMaxProgressTicks from its open, also
            // never below 1.
            bool shock = Math.Abs(q.DepthMode == "HISTORICAL_PROXY" ? q.HistoricalProxyOFIZ : q.OFIBestBidAskZ) >= Math.Max(1.0, AKQuoteShockZ);
            bool fail = shock && Math.Abs(q.ActualImpactTicks) <= Math.Max(1.0, AKQuoteFailMaxProgressTicks);
            q.OFIShockAtEdge = shock ? 1 : 0;
            q.OFIFailAtEdge = fail ? 1 : 0;
            // Keeps the larger of the event-based thinness score and one built from total depth
            // relative to the proxy unit times V410BtMinLots.
            q.BookThinnessScore = Math.Max(q.BookThinnessScore, 100.0 - Math.Min(100.0, (depthTotal / Math.Max(1.0, (double)AKQuoteOFIProxyUnit * V410BtMinLots)) * 100.0));

            // Hint precedence is: failed shock, then a shock that agrees with delta without
            // divergence, then divergence, then neutral. The breakout and divergence branches
            // always have a nonzero OFI side, because their flags require one.
            if (fail)
                q.OFISetupHint = ofiSide > 0 ? "OFI_BUY_SHOCK_FAILED_FADE_SHORT" : (ofiSide < 0 ? "OFI_SELL_SHOCK_FAILED_FADE_LONG" : "OFI_SHOCK_FAILED");
            else if (shock && q.OFIDeltaAgreement == 1 && q.OFIPriceDivergence == 0)
                q.OFISetupHint = ofiSide > 0 ? "OFI_BUY_ACCEPT_BREAKOUT" : "OFI_SELL_ACCEPT_BREAKOUT";
            else if (q.OFIPriceDivergence == 1)
                q.OFISetupHint = ofiSide > 0 ? "OFI_BUY_PRICE_DIVERGENCE" : "OFI_SELL_PRICE_DIVERGENCE";
            else
                q.OFISetupHint = "OFI_NEUTRAL";
        }
        /// <summary>
        /// Population z-score from a running sum and sum of squares. It is 0 for an empty queue, a
        /// single value, or a deviation under 1e-6. A history of 1, 2, 3 has mean 2 and variance
        /// 14/3 - 4 ≈ 0.667, so x = 4 scores about 2.45.
        /// </summary>
        private double AKQZFromStats(double x, Queue<double> q, double sum, double sq)
        {
            if (q == null || q.Count <= 0)
                return 0.0;
            double mean = sum / Math.Max(1, q.Count);
            double var = q.Count > 1 ? Math.Max(0.0, (sq / Math.Max(1, q.Count)) - (mean * mean)) : 0.0;
            double sd = Math.Sqrt(var);
            return sd > 0.000001 ? (x - mean) / sd : 0.0;
        }
        /// <summary>
        /// Appends to the window and keeps the sum and sum of squares in step. Values older than
        /// AKQuoteRollingWindowBars, with a floor of 20, are dropped.
        /// </summary>
        private void AKQRollingPush(double x, Queue<double> q, ref double sum, ref double sq)
        {
            if (q == null)
                return;
            int window = Math.Max(20, AKQuoteRollingWindowBars);
            q.Enqueue(x);
            sum += x;
            sq += x * x;
            while (q.Count > window)
            {
                double old = q.Dequeue();
                sum -= old;
                sq -= old * old;
            }
        }
        /// <summary>
        /// Denominators within 1e-6 of zero give 0 instead of a division.
        /// </summary>
        private double AKQSafeRatio(double num, double den)
        {
            return Math.Abs(den) <= 0.000001 ? 0.0 : num / den;
        }
        /// <summary>
        /// Prefers the frame already attached to the snapshot, returned without copying. Failing
        /// that, it returns a copy of the stored per-bar frame taken under the depth lock, and
        /// otherwise null.
        /// </summary>
        private AKQuoteImpactFrame AKQGetQuoteImpactForSnapshot(BarOfSnapshot snap)
        {
            if (snap == null)
                return null;
            if (snap.QuoteImpact != null)
                return snap.QuoteImpact;
            lock (v355dDepthSync)
            {
                AKQuoteImpactFrame q = null;
                if (akQuoteImpactByBar.TryGetValue(snap.BarIndex, out q) && q != null)
                    return q.Clone();
            }
            return null;
        }
        /// <summary>
        /// The shock flag is exported only within 8 ticks of the edge. A non-finite distance
        /// exports 0.
        /// </summary>
        private int AKQExportShockAtEdge(AKQuoteImpactFrame q, double edgeDistanceTicks)
        {
            if (q == null || q.OFIShockAtEdge == 0) return 0;
            if (double.IsNaN(edgeDistanceTicks) || double.IsInfinity(edgeDistanceTicks)) return 0;
            return edgeDistanceTicks <= 8.0 ? 1 : 0;
        }
        /// <summary>
        /// The same 8-tick and finite-distance gate applies to the fail flag.
        /// </summary>
        private int AKQExportFailAtEdge(AKQuoteImpactFrame q, double edgeDistanceTicks)
        {
            if (q == null || q.OFIFailAtEdge == 0) return 0;
            if (double.IsNaN(edgeDistanceTicks) || double.IsInfinity(edgeDistanceTicks)) return 0;
            return edgeDistanceTicks <= 8.0 ? 1 : 0;
        }
        /// <summary>
        /// Within 25 ticks a hint passes through, except that a failed-fade hint beyond 8 ticks
        /// becomes near-edge observe-only. Beyond 25 ticks, or at a non-finite distance, any failed
        /// or divergence hint becomes mid-air observe-only. A FAILED_FADE hint returns
        /// OFI_NEAR_EDGE_FAIL_OBSERVE_ONLY at 12 ticks and OFI_SHOCK_MIDAIR_OBSERVE_ONLY at 30
        /// ticks.
        /// </summary>
        private string AKQExportSetupHint(AKQuoteImpactFrame q, double edgeDistanceTicks)
        {
            if (q == null) return "OFI_NONE";
            bool nearEdge = !double.IsNaN(edgeDistanceTicks) && !double.IsInfinity(edgeDistanceTicks) && edgeDistanceTicks <= 8.0;
            string hint = q.OFISetupHint ?? "OFI_NEUTRAL";
            if (!(!double.IsNaN(edgeDistanceTicks) && !double.IsInfinity(edgeDistanceTicks) && edgeDistanceTicks <= 25.0) &&
                (hint.IndexOf("FAILED", StringComparison.OrdinalIgnoreCase) >= 0 || hint.IndexOf("DIVERGENCE", StringComparison.OrdinalIgnoreCase) >= 0))
                return "OFI_SHOCK_MIDAIR_OBSERVE_ONLY";
            if (!nearEdge && hint.IndexOf("FAILED_FADE", StringComparison.OrdinalIgnoreCase) >= 0)
                return "OFI_NEAR_EDGE_FAIL_OBSERVE_ONLY";
            return hint;
        }
        /// <summary>
        /// Writes one CSV row per bar. A row is skipped when its bar index equals the last one
        /// written, so repeated calls for a bar write once unless another bar came between them.
        /// Column order must match the header written in EnsureAKQuoteImpactAuditLog.
        /// </summary>
        private void AKQWriteQuoteImpactAuditRow(BarOfSnapshot snap, AKQuoteImpactFrame q, string source)
        {
            if (!EnableAKQuoteEventOFIAuditLog || snap == null || q == null) return;
            try
            {
                EnsureAKQuoteImpactAuditLog();
                if (akQuoteImpactWriter == null) return;
                if (akQuoteImpactLastAuditBar == snap.BarIndex) return;
                akQuoteImpactLastAuditBar = snap.BarIndex;
                List<string> cols = new List<string>
                {
                    V225I(snap.BarIndex),
                    V225T(snap.Time),
                    source ?? "NA",
                    q.DepthMode,
                    q.OFISourceQuality,
                    V225F(q.OFIBestBidAsk),
                    V225F(q.OFIBestBidAskZ),
                    V225F(q.HistoricalProxyOFI),
                    V225F(q.HistoricalProxyOFIZ),
                    V225F(q.OFIMultiLevel3),
                    V225F(q.OFIMultiLevel5),
                    V225F(q.OFIMultiLevel10),
                    V225F(q.QueueImbalanceBest),
                    V225F(q.QueueImbalance5L),
                    V225F(q.MicroPricePremiumTicks),
                    V225F(q.DepthBestBid),
                    V225F(q.DepthBestAsk),
                    V225F(q.DepthNearBid5),
                    V225F(q.DepthNearAsk5),
                    V225F(q.DepthAdjustedOFI),
                    V225F(q.ExpectedImpactTicks),
                    V225F(q.ActualImpactTicks),
                    V225F(q.ImpactResidualTicks),
                    V225I(q.OFIDeltaAgreement),
                    V225I(q.OFIPriceDivergence),
                    V225I(q.OFIShockAtEdge),
                    V225I(q.OFIFailAtEdge),
                    V225F(q.BidReloadScore),
                    V225F(q.AskReloadScore),
                    V225F(q.BidPullScore),
                    V225F(q.AskPullScore),
                    V225F(q.BookThinnessScore),
                    q.OFISetupHint
                };
                akQuoteImpactWriter.WriteLine(string.Join(",", cols.Select(AKNCsv).ToArray()));
                // Rows are flushed one by one only in realtime. Otherwise they stay buffered until
                // CloseAKQuoteImpactAuditLog flushes them.
                if (State == State.Realtime)
                    akQuoteImpactWriter.Flush();
            }
            catch (Exception ex)
            {
                V237RecordModuleError("AK_QUOTE_OFI_LOG", ex);
            }
        }
        /// <summary>
        /// Opens the log on the first row. It creates the research folder if needed and names the
        /// file after the instrument, with spaces and slashes replaced, plus a local timestamp to
        /// the second. It overwrites any file of that name and writes the header once.
        /// </summary>
        private void EnsureAKQuoteImpactAuditLog()
        {
            if (!EnableAKQuoteEventOFIAuditLog || akQuoteImpactWriter != null) return;
            string folder = Path.Combine(Globals.UserDataDir, "AK_GC_Research");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            string sym = Instrument == null ? "UNKNOWN" : Instrument.FullName.Replace(' ', '_').Replace('/', '_');
            akQuoteImpactLogPath = Path.Combine(folder, "AK_GC_V318J_QUOTE_OFI_IMPACT_" + sym + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv");
            akQuoteImpactWriter = new StreamWriter(akQuoteImpactLogPath, false);
            akQuoteImpactWriter.WriteLine("Bar,Time,Source,DepthMode,OFISourceQuality,OFIBestBidAsk,OFIBestBidAskZ,HistoricalProxyOFI,HistoricalProxyOFIZ,OFIMultiLevel3,OFIMultiLevel5,OFIMultiLevel10,QueueImbalanceBest,QueueImbalance5L,MicroPricePremiumTicks,DepthBestBid,DepthBestAsk,DepthNearBid5,DepthNearAsk5,DepthAdjustedOFI,ExpectedImpactTicks,ActualImpactTicks,ImpactResidualTicks,OFIDeltaAgreement,OFIPriceDivergence,OFIShockAtEdge,OFIFailAtEdge,BidReloadScore,AskReloadScore,BidPullScore,AskPullScore,BookThinnessScore,OFISetupHint");
        }
        /// <summary>
        /// Flushes and releases the writer, then clears the field so a later row opens a new file.
        /// Failures while closing are ignored.
        /// </summary>
        private void CloseAKQuoteImpactAuditLog()
        {
            try
            {
                if (akQuoteImpactWriter != null)
                {
                    akQuoteImpactWriter.Flush();
                    akQuoteImpactWriter.Close();
                    akQuoteImpactWriter.Dispose();
                    akQuoteImpactWriter = null;
                }
            }
            catch { }
        }


        // =========================================================
        // V299I Native Order-Flow EX runtime builder
        // Built from NinjaTrader native footprint/profile/order-flow data only.
        // No NSE order-code / no queue-position reconstruction.
        // =========================================================
        private bool AKNEnrichNativeOrderFlow(BarOfSnapshot snap, string source, bool finalizeBar)
        {
            // Attaches footprint, tape and profile structures to a bar snapshot and, when the
            // quote lab is on, its quote-impact frame. Returns false when disabled, without a
            // snapshot or a positive tick size, or on error. finalizeBar drives zone lifecycle
            // updates, rolling-baseline commits and audit rows, so intrabar recomputes leave all
            // three untouched.
            if (snap == null || !EnableAKNativeExCore || TickSize <= 0)
                return false;
            try
            {
                AKNativeFootprintBarEx fp = AKNBuildFootprintBarEx(snap, source);
                snap.NativeFootprint = fp;
                // Tape and profile nodes are built from the footprint just produced, so the
                // footprint must be built first.
                snap.NativeTape = AKNBuildTradeTapeBarEx(snap, fp);
                snap.NativeProfileNodes = AKNBuildProfileSideDeltaNodes(snap, fp);
                if (finalizeBar)
                    AKNUpdateFootprintZoneLifecycle(snap, fp);
                if (EnableAKQuoteEventOFIImpactLab)
                {
                    AKQuoteImpactFrame proxy = AKQBuildHistoricalProxyFrame(snap, fp, snap.NativeTape, snap.NativeProfileNodes, source, finalizeBar);
                    AKQuoteImpactFrame liveClone = null;
                    // V355D protected read: the Quote OFI queue cannot become intact/ready in
                    // the middle of Elongation/Target/Score execution by recomputing history
                    // under a moving true-OFI baseline.
                    lock (v355dDepthSync)
                    {
                        // Only a copy leaves the lock, so merging runs without holding it.
                        // Finalizing takes the lock again only for the true-OFI statistics.
                        AKQuoteImpactFrame liveRaw = null;
                        if (akQuoteImpactByBar.TryGetValue(snap.BarIndex, out liveRaw) && liveRaw != null)
                            liveClone = liveRaw.Clone();
                    }
                    snap.QuoteImpact = AKQMergeProxyAndTrue(proxy, liveClone, snap, fp, finalizeBar);
                    lock (v355dDepthSync)
                    {
                        // The merged frame replaces the stored one for this bar. A later
                        // enrichment of the same bar merges from it, while further counted depth
                        // events for the current bar overwrite it with the live frame.
                        akQuoteImpactByBar[snap.BarIndex] = snap.QuoteImpact.Clone();
                        V355DPruneQuoteImpactByBarUnsafe(snap.BarIndex);
                    }
                    if (finalizeBar)
                        AKQWriteQuoteImpactAuditRow(snap, snap.QuoteImpact, source);
                }
                if (finalizeBar) AKNWriteNativeExAuditRow(snap, fp, snap.NativeTape, snap.NativeProfileNodes, source);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while building or merging is recorded under this module tag and
                // reported as false.
                V237RecordModuleError("AK_NATIVE_EX", ex);
                return false;
            }
        }
    }
}
