/*
 * Reads one footprint snapshot per bar (buy and sell volume keyed by integer price) and writes
 * microstructure readings into the shared unifiedContext. UpdateV60AbsorptionZoneContext looks for
 * heavy counter-moving volume at the bar's high or low edge and grades it as an absorption zone.
 * UpdateV60ReconstructedTapeContext sums tape prints inside a time window and then hands off to
 * the sweep update. UpdateV294ResearchableMicrostructurePacks runs three independent packs:
 * footprint quality, reconstructed tape and initial-balance auction. Each pack writes its own
 * group of V294 fields and none reads another's output. When a method returns early, the context
 * fields it owns keep whatever values they held before.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.Data;
using NinjaTrader.Core.FloatingPoint;
using System.Windows;
using System.Windows.Threading;
using SharpDX;
using SharpDX.Direct2D1;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.DrawingTools;


namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // ===================================================================================
        // PHASE5: V60 Tape Sweep + Absorption Zone + Tape-Level Delta Ladder implementation
        // ===================================================================================
        private void UpdateV60AbsorptionZoneContext(BarOfSnapshot snap)
        {
            // A failed guard leaves every absorption field from the previous call unchanged.
            if (snap == null || unifiedContext == null || TickSize <= 0.0 || snap.BuyByPrice == null || snap.SellByPrice == null) return;

            // Only price keys with positive combined volume take part, sorted from low to high
            // price, so gaps in traded prices are simply skipped.
            List<int> keys = snap.BuyByPrice.Keys.Union(snap.SellByPrice.Keys)
                .Where(k => GetMapValue(snap.BuyByPrice, k) + GetMapValue(snap.SellByPrice, k) > 0.0)
                .OrderBy(k => k)
                .ToList();
            // With a single level there is no separate low and high edge, so no zone can form.
            if (keys.Count < 2) return;

            // The edge band is a quarter of the levels rounded up, clamped to 2..8. For example,
            // 10 levels give ceil(2.5)=3 and 40 levels give 8. With 3 levels the band is 2, so the
            // low and high edges share the middle key.
            int edgeBand = Math.Max(2, Math.Min(8, (int)Math.Ceiling(keys.Count * 0.25)));
            HashSet<int> lowEdge = new HashSet<int>(keys.Take(edgeBand));
            HashSet<int> highEdge = new HashSet<int>(keys.Skip(Math.Max(0, keys.Count - edgeBand)));

            List<double> volumes = keys.Select(k => GetMapValue(snap.BuyByPrice, k) + GetMapValue(snap.SellByPrice, k)).OrderBy(x => x).ToList();
            // This is the upper median for an even count: with four volumes, index 2 is taken.
            double median = volumes.Count == 0 ? 0.0 : volumes[volumes.Count / 2];
            // A level counts as heavy only when its volume reaches at least 8 and also clears both
            // the big-trade-based and the median-based thresholds.
            double heavyMin = Math.Max(8.0, Math.Max(V239BigTradeDetectionMinVolume * 0.35, median * V250RobustVe12));

            double rangeTicks = (snap.High - snap.Low) / TickSize;
            // Wicks are measured from the close rather than from the body. A bar that closes at
            // its high therefore has no upper wick even if it opened lower.
            double upperWickTicks = (snap.High - snap.Close) / TickSize;
            double lowerWickTicks = (snap.Close - snap.Low) / TickSize;
            // The body is taken as a fraction of range, with the range floored at one tick. For
            // example, a 20-tick range with a 15-tick body gives 0.75.
            double bodyRatio = Math.Abs(snap.Close - snap.Open) / TickSize / Math.Max(1.0, rangeTicks);
            // A bar passes if its body is small or its range is narrow. In the 0.75 example, the
            // bar is rejected unless max(8, V60AbsorptionZoneMaxProgressTicks) is at least 20.
            bool notTrendDrive = bodyRatio <= 0.62 || rangeTicks <= Math.Max(8.0, V60AbsorptionZoneMaxProgressTicks);

            Dictionary<int, double> buyAbsorb = new Dictionary<int, double>();
            Dictionary<int, double> sellAbsorb = new Dictionary<int, double>();
            // This is the minimum net delta magnitude a heavy edge level needs, never below 8.
            double ladderMin = Math.Max(8.0, Math.Min((double)V60DeltaLadderMinLevelDelta, DeltaMinVolume * 0.35));

            foreach (int key in keys)
            {
                double buy = GetMapValue(snap.BuyByPrice, key);
                double sell = GetMapValue(snap.SellByPrice, key);
                double vol = buy + sell;
                double delta = buy - sell;
                // Light levels are ignored even when their delta points the right way.
                if (vol < heavyMin) continue;

                // Buy absorption: heavy selling at the low edge that leaves a lower wick.
                if (lowEdge.Contains(key) && delta <= -ladderMin && lowerWickTicks >= 2.0)
                    buyAbsorb[key] = vol;

                // Sell absorption: heavy buying at the high edge that leaves an upper wick.
                if (highEdge.Contains(key) && delta >= ladderMin && upperWickTicks >= 2.0)
                    sellAbsorb[key] = vol;
            }

            // The sign argument chooses the side; Levels, Volume, Score, Side and EndKey of each
            // result are read below.
            V237RunMetrics buyRun = V237FindBestRun(buyAbsorb, 1);
            V237RunMetrics sellRun = V237FindBestRun(sellAbsorb, -1);
            int minLevels = Math.Max(2, V60AbsorptionZoneMinLevels);
            // A single heavy level can still form a zone if its volume reaches
            // max(V239BigTradeResearchMinVolume, 2.5 × median) and the wick is at least 4 ticks.
            bool buySeq = buyRun.Levels == 1 && buyRun.Volume >= Math.Max(V239BigTradeResearchMinVolume, median * 2.5) && lowerWickTicks >= 4.0;
            bool sellSeq = sellRun.Levels == 1 && sellRun.Volume >= Math.Max(V239BigTradeResearchMinVolume, median * 2.5) && upperWickTicks >= 4.0;
            bool buyZone = notTrendDrive && (buyRun.Levels >= minLevels || buySeq);
            bool sellZone = notTrendDrive && (sellRun.Levels >= minLevels || sellSeq);

            // When both sides qualify, the higher run score wins, and ties go to the buy side.
            if (buyZone && sellZone)
            {
                if (buyRun.Score >= sellRun.Score) sellZone = false; else buyZone = false;
            }

            // The empty metrics stand for "no zone", and every later field treats Side 0 that way.
            V237RunMetrics best = buyZone ? buyRun : sellZone ? sellRun : new V237RunMetrics();
            // This reads EdgeTag and EdgeDistanceTicks as they stand when the method is called.
            // Nearness means within max(8, V61EdgeNearTicks + 3) ticks.
            bool atEdgeContext = unifiedContext.EdgeTag != "NO_EDGE" &&
                                 unifiedContext.EdgeDistanceTicks <= Math.Max(8, V61EdgeNearTicks + 3);
            double wickConfidence = best.Side > 0 ? lowerWickTicks : best.Side < 0 ? upperWickTicks : 0.0;
            // Worked example: 3 levels give 45, volume of twice the research minimum gives 20, a
            // 5-tick wick gives 15 and a body ratio of 0.3 gives 11.2. That totals 91.2 before the
            // edge bonus, and the sum is capped at 100.
            double quality = best.Side == 0 ? 0.0 : Math.Min(100.0,
                best.Levels * 15.0 +
                (best.Volume / Math.Max(1.0, (double)V239BigTradeResearchMinVolume)) * 10.0 +
                Math.Min(25.0, wickConfidence * 3.0) +
                Math.Max(0.0, 1.0 - bodyRatio) * 16.0 +
                (atEdgeContext ? V356DMboSameSideEpisodeTicks : 0.0));

            // A zone scoring under the detection minimum is dropped, so the fields below report
            // Side 0.
            if (quality < V239AbsorptionDetectionMinScore)
            {
                best = new V237RunMetrics();
            }

            unifiedContext.AbsorptionZoneSide = best.Side;
            unifiedContext.AbsorptionZoneLevels = best.Levels;
            unifiedContext.AbsorptionZoneVolume = best.Volume;
            // The zone price is the price of the run's EndKey.
            unifiedContext.AbsorptionZonePrice = best.Side == 0 ? 0.0 : KeyToPrice(best.EndKey);
            unifiedContext.V77AbsorptionAtEdge = best.Side != 0 && atEdgeContext;
            unifiedContext.V77AbsorptionMultiLevel = best.Levels >= minLevels;
            unifiedContext.V77AbsorptionQuality = best.Side == 0 ? 0.0 : quality;
            unifiedContext.V77AbsorptionQualityTag = quality >= 82.0 ? "ABS_A_PLUS" :
                                                     quality >= 68.0 ? "ABS_A" :
                                                     quality >= 52.0 ? "ABS_B" :
                                                     quality > 0.0 ? "ABS_C" : "ABS_NONE";
            unifiedContext.AbsorptionZoneTag = best.Side > 0
                ? (atEdgeContext ? "ABS_EXTREME_BUY_EDGE" : "ABS_EXTREME_BUY")
                : best.Side < 0
                    ? (atEdgeContext ? "ABS_EXTREME_SELL_EDGE" : "ABS_EXTREME_SELL")
                    : "ABS_ZONE_NONE";

            // AbsorptionSide and AbsorptionTag are only overwritten when a zone exists. The score
            // takes the larger of its current value and this quality, so a value already in
            // AbsorptionScore is never lowered here.
            if (best.Side != 0)
            {
                unifiedContext.AbsorptionSide = best.Side;
                unifiedContext.AbsorptionTag = unifiedContext.AbsorptionZoneTag + "_" + unifiedContext.V77AbsorptionQualityTag;
                unifiedContext.AbsorptionScore = Math.Max(unifiedContext.AbsorptionScore, quality);
            }
        }

        private void UpdateV60ReconstructedTapeContext(BarOfSnapshot snap)
        {
            if (unifiedContext == null) return;
            // Outside realtime, unless historical timing is allowed, the tape fields are zeroed
            // and tagged unavailable. The sweep update at the end is then skipped.
            if (State != State.Realtime && !V239AllowHistoricalTapeTiming)
            {
                unifiedContext.TapeBuyPrints = 0;
                unifiedContext.TapeSellPrints = 0;
                unifiedContext.TapeBuyVolume = 0.0;
                unifiedContext.TapeSellVolume = 0.0;
                unifiedContext.TapeSpeed = 0.0;
                unifiedContext.TapeDelta = 0.0;
                unifiedContext.TapeBurstSide = 0;
                unifiedContext.TapeBurstTag = "TAPE_UNAVAILABLE_HISTORICAL";
                return;
            }

            // The last element is treated as the newest print, so the window copy is used in time
            // order.
            List<V60TapePrint> recent = D32CopyTapeWindowOrdered();
            // With an empty window the loop does nothing and every tape count and volume is
            // written as zero.
            DateTime newest = recent.Count == 0 ? DateTime.MinValue : recent[recent.Count - 1].Time;
            int buyPrints = 0, sellPrints = 0;
            double buyVol = 0.0, sellVol = 0.0;

            foreach (V60TapePrint tp in recent)
            {
                // Age is measured from the newest print rather than the clock, and the window is
                // at least one second. Prints dated after the newest one, or older than the
                // window, are skipped.
                double ageSec = (newest - tp.Time).TotalSeconds;
                if (ageSec < 0.0 || ageSec > Math.Max(1, V60TapeWindowSeconds)) continue;
                // Prints with Side 0 are counted in neither total.
                if (tp.Side > 0) { buyPrints++; buyVol += tp.Volume; }
                else if (tp.Side < 0) { sellPrints++; sellVol += tp.Volume; }
            }

            unifiedContext.TapeBuyPrints = buyPrints;
            unifiedContext.TapeSellPrints = sellPrints;
            unifiedContext.TapeBuyVolume = buyVol;
            unifiedContext.TapeSellVolume = sellVol;
            // TapeSpeed is a count of prints inside the window, not a per-second rate.
            unifiedContext.TapeSpeed = buyPrints + sellPrints;
            double tapeDelta = buyVol - sellVol;
            unifiedContext.TapeDelta = tapeDelta;
            // A burst needs both enough net volume and enough prints. For example, buy 300 against
            // sell 120 gives delta 180, which is a buy burst if 180 reaches V60TapeBurstMinVolume
            // and the prints reach V60TapeBurstMinPrints.
            unifiedContext.TapeBurstSide = Math.Abs(tapeDelta) >= V60TapeBurstMinVolume && buyPrints + sellPrints >= V60TapeBurstMinPrints
                ? Math.Sign(tapeDelta)
                : 0;
            unifiedContext.TapeBurstTag = unifiedContext.TapeBurstSide > 0 ? "TAPE_TRUE_BURST_BUY"
                                       : unifiedContext.TapeBurstSide < 0 ? "TAPE_TRUE_BURST_SELL"
                                       : "TAPE_NORMAL";

            // This is reached only on the live or allowed path, after the tape fields for this
            // call are written.
            V237UpdateTapeSweepContext(snap, true);
        }

        // ============================================================
        // V2.94 FOOTPRINT / TAPE / TPO-IB PACK (RESEARCH-TAGGED)
        // Purpose: turn Flow Book/DOM into forward-testable footprint/tape/auction packs.
        // ============================================================
        private void UpdateV294ResearchableMicrostructurePacks(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null || TickSize <= 0)
                return;

            // The three packs write separate field groups and read none of each other's results,
            // so their order does not change the outcome.
            V294UpdateFootprintQualityPack(snap);
            V294UpdateReconstructedTapePack(snap);
            V294UpdateTpoIbAuctionPack(snap);
        }

        private void V294UpdateFootprintQualityPack(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null || TickSize <= 0 || snap.BuyByPrice == null || snap.SellByPrice == null)
                return;

            List<int> keys = snap.BuyByPrice.Keys.Union(snap.SellByPrice.Keys)
                .Where(k => GetMapValue(snap.BuyByPrice, k) + GetMapValue(snap.SellByPrice, k) > 0)
                .OrderBy(k => k)
                .ToList();
            if (keys.Count < 2)
                return;

            // The max-delta key starts at the lowest level, so it always maps to a real price even
            // when every level's delta is zero.
            int maxDeltaKey = keys[0];
            double maxDeltaAbs = 0.0;
            double maxDeltaPct = 0.0;
            int maxDeltaSign = 0;
            int buyRun = 0, sellRun = 0, maxBuyRun = 0, maxSellRun = 0, buyImbalanceLevels = 0, sellImbalanceLevels = 0;
            double buyImbalanceVol = 0.0, sellImbalanceVol = 0.0;

            // This edge band uses V354StructureWeight as the fraction of levels and is clamped to
            // 1..4, narrower than the absorption band.
            int edgeBand = Math.Max(1, Math.Min(4, (int)Math.Ceiling(keys.Count * V354StructureWeight)));
            HashSet<int> lowEdge = new HashSet<int>(keys.Take(edgeBand));
            HashSet<int> highEdge = new HashSet<int>(keys.Skip(Math.Max(0, keys.Count - edgeBand)));
            double lowEdgeDelta = 0.0, lowEdgeVol = 0.0, highEdgeDelta = 0.0, highEdgeVol = 0.0;

            for (int i = 0; i < keys.Count; i++)
            {
                int key = keys[i];
                double buy = GetMapValue(snap.BuyByPrice, key);
                double sell = GetMapValue(snap.SellByPrice, key);
                double vol = buy + sell;
                if (vol <= 0.0) continue;

                double delta = buy - sell;
                double absDelta = Math.Abs(delta);
                double absPct = absDelta / Math.Max(1.0, vol);
                // Absolute delta decides the row. When two rows are within
                // V250EntryPriceParityToleranceTicks of each other, the one with the larger share
                // of its own volume wins.
                if (absDelta > maxDeltaAbs || (Math.Abs(absDelta - maxDeltaAbs) < V250EntryPriceParityToleranceTicks && absPct > maxDeltaPct))
                {
                    maxDeltaAbs = absDelta;
                    maxDeltaKey = key;
                    maxDeltaPct = absPct;
                    maxDeltaSign = delta > 0 ? 1 : delta < 0 ? -1 : 0;
                }

                // Imbalances are diagonal: buy at a key is compared with sell one key below, and
                // sell at a key with buy one key above.
                double lastSell = GetMapValue(snap.SellByPrice, key - 1);
                double nextBuy = GetMapValue(snap.BuyByPrice, key + 1);
                // The denominator is floored at 1, so an empty opposite level makes the ratio
                // equal the volume itself. For example, buy 40 against sell 8 below gives 5, which
                // qualifies if V79ImbalanceRatio is 3 and 40 reaches the minimum volume.
                bool buyImb = buy >= Math.Max(8.0, (double)V79ImbalanceMinVolume) && buy / Math.Max(1.0, lastSell) >= V79ImbalanceRatio;
                bool sellImb = sell >= Math.Max(8.0, (double)V79ImbalanceMinVolume) && sell / Math.Max(1.0, nextBuy) >= V79ImbalanceRatio;

                // Runs count consecutive levels in the key list, which skips untraded prices, so a
                // run can span a price gap.
                if (buyImb)
                {
                    buyImbalanceLevels++;
                    buyRun++;
                    sellRun = 0;
                    maxBuyRun = Math.Max(maxBuyRun, buyRun);
                    buyImbalanceVol += buy;
                }
                else
                {
                    buyRun = 0;
                }

                // If one level has both imbalances, the buy run is already recorded in maxBuyRun
                // before it is reset here, and the sell run restarts at 1.
                if (sellImb)
                {
                    sellImbalanceLevels++;
                    sellRun++;
                    buyRun = 0;
                    maxSellRun = Math.Max(maxSellRun, sellRun);
                    sellImbalanceVol += sell;
                }
                else
                {
                    sellRun = 0;
                }

                if (lowEdge.Contains(key))
                {
                    lowEdgeDelta += delta;
                    lowEdgeVol += vol;
                }
                if (highEdge.Contains(key))
                {
                    highEdgeDelta += delta;
                    highEdgeVol += vol;
                }
            }

            double rangeTicks = Math.Max(1.0, (snap.High - snap.Low) / TickSize);
            // Close location runs from 0 at the low to 1 at the high; the range is floored at one
            // tick so a flat bar does not divide by zero.
            double closeForce = V260Clamp((snap.Close - snap.Low) / Math.Max(TickSize, snap.High - snap.Low), 0.0, 1.0);
            double lowEdgeDeltaPct = lowEdgeDelta / Math.Max(1.0, lowEdgeVol);
            double highEdgeDeltaPct = highEdgeDelta / Math.Max(1.0, highEdgeVol);

            // The longer stacked run decides the side. Equal runs fall back to the larger
            // imbalance volume, and full equality gives 0.
            int stackedSide = maxBuyRun > maxSellRun ? 1 : maxSellRun > maxBuyRun ? -1 : buyImbalanceVol > sellImbalanceVol ? 1 : sellImbalanceVol > buyImbalanceVol ? -1 : 0;
            int stackedLevels = stackedSide > 0 ? maxBuyRun : stackedSide < 0 ? maxSellRun : 0;
            double stackedVol = stackedSide > 0 ? buyImbalanceVol : stackedSide < 0 ? sellImbalanceVol : 0.0;
            // For example, a 3-level run with volume equal to V239BigTradeResearchMinVolume scores
            // 54 + 16 = 70.
            double stackedScore = stackedSide == 0 ? 0.0 : V260Clamp((stackedLevels * 18.0) + (stackedVol / Math.Max(1.0, V239BigTradeResearchMinVolume) * 16.0), 0.0, 100.0);

            int extremeFailSide = 0;
            double extremeFailScore = 0.0;
            string extremeFailTag = "FP_EXTREME_NONE";
            // The top-failure case, net buying at the high edge with a close in the lower 45%, is
            // tested first and wins if both cases would hold.
            if (highEdgeDeltaPct >= V354DefenseWeight && closeForce <= 0.45)
            {
                extremeFailSide = -1;
                extremeFailScore = V260Clamp(V355DMinNativeConfidence + (highEdgeDeltaPct * 65.0) + ((0.45 - closeForce) * V355DMinNativeConfidence) + Math.Min(15.0, rangeTicks * 0.45), 0.0, 100.0);
                extremeFailTag = "FP_TOP_BUYING_FAILED";
            }
            else if (lowEdgeDeltaPct <= -0.22 && closeForce >= 0.55)
            {
                extremeFailSide = 1;
                extremeFailScore = V260Clamp(V355DMinNativeConfidence + (Math.Abs(lowEdgeDeltaPct) * 65.0) + ((closeForce - 0.55) * V355DMinNativeConfidence) + Math.Min(15.0, rangeTicks * 0.45), 0.0, 100.0);
                extremeFailTag = "FP_BOTTOM_SELLING_FAILED";
            }

            // Side priority is failed extreme first, then stacked imbalance, then the sign of the
            // largest row delta.
            int side = extremeFailSide != 0 ? extremeFailSide : stackedSide != 0 ? stackedSide : maxDeltaSign;
            double edgeBonus = unifiedContext.EdgeTag != "NO_EDGE" && unifiedContext.EdgeDistanceTicks <= Math.Max(8, V61EdgeNearTicks + 2) ? 10.0 : 0.0;
            // The largest-row-delta contribution is capped at V410BtMinLots points. Edge nearness
            // here uses +2 ticks rather than +3.
            double score = V260Clamp(Math.Max(stackedScore, extremeFailScore) + Math.Min(V410BtMinLots, maxDeltaAbs / Math.Max(1.0, (double)DeltaMinVolume) * 8.0) + edgeBonus, 0.0, 100.0);
            // Below the confidence floor the side is cleared, and the reported quality score
            // becomes 0 as well.
            if (score < V355DMinNativeConfidence)
                side = 0;

            unifiedContext.V294MaxRowDelta = maxDeltaAbs * (maxDeltaSign == 0 ? 1 : maxDeltaSign);
            unifiedContext.V294MaxRowDeltaPrice = KeyToPrice(maxDeltaKey);
            unifiedContext.V294MaxRowDeltaPct = maxDeltaPct;
            // This reports the failing edge's delta share, or otherwise whichever edge has the
            // larger magnitude, with the high edge winning ties.
            unifiedContext.V294ExtremeRowDeltaPct = extremeFailSide < 0 ? highEdgeDeltaPct : extremeFailSide > 0 ? lowEdgeDeltaPct : (Math.Abs(highEdgeDeltaPct) >= Math.Abs(lowEdgeDeltaPct) ? highEdgeDeltaPct : lowEdgeDeltaPct);
            unifiedContext.V294ExtremeFailureSide = extremeFailSide;
            unifiedContext.V294ExtremeFailureScore = extremeFailScore;
            unifiedContext.V294ExtremeFailureTag = extremeFailTag;
            unifiedContext.V294StackedImbalanceSide = stackedSide;
            unifiedContext.V294StackedImbalanceLevels = stackedLevels;
            unifiedContext.V294StackedImbalanceScore = stackedScore;
            unifiedContext.V294StackedImbalanceTag = stackedSide > 0 ? "FP_STACKED_ASK_IMB" : stackedSide < 0 ? "FP_STACKED_BID_IMB" : "FP_STACK_NONE";
            unifiedContext.V294FpQualitySide = side;
            unifiedContext.V294FpQualityScore = side == 0 ? 0.0 : score;
            unifiedContext.V294FpQualityTag = side == 0 ? "FPQ_NONE" : extremeFailSide != 0 ? extremeFailTag : unifiedContext.V294StackedImbalanceTag;
        }

        private void V294UpdateReconstructedTapePack(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null || TickSize <= 0)
                return;

            List<V60TapePrint> tape = new List<V60TapePrint>();
            string quality = "Q1_FOOTPRINT_RECON_PROXY";
            // Real tape events are preferred and replayed in Sequence order. Null events, Side 0
            // events and events with non-positive volume are dropped.
            if (snap.TapeEvents != null && snap.TapeEvents.Count > 0)
            {
                foreach (TapeEvent te in snap.TapeEvents.Where(x => x != null).OrderBy(x => x.Sequence))
                {
                    V60TapePrint p = new V60TapePrint();
                    p.Key = te.Key;
                    p.Price = KeyToPrice(te.Key);
                    p.Side = te.Side;
                    p.Volume = te.Volume;
                    p.Time = te.LastUpdate;
                    if (p.Side != 0 && p.Volume > 0) tape.Add(p);
                }
                quality = "Q2_SNAPSHOT_TAPE_EVENTS";
            }
            else if (snap.BuyByPrice != null && snap.SellByPrice != null)
            {
                // The fallback builds one synthetic print per side per price level, all stamped
                // with the snapshot time. The ordering below therefore reduces to ascending price.
                foreach (int key in snap.BuyByPrice.Keys.Union(snap.SellByPrice.Keys).Distinct().OrderBy(x => x))
                {
                    double buy = GetMapValue(snap.BuyByPrice, key);
                    double sell = GetMapValue(snap.SellByPrice, key);
                    if (buy > 0)
                        tape.Add(new V60TapePrint { Key = key, Price = KeyToPrice(key), Side = 1, Volume = buy, Time = snap.Time });
                    if (sell > 0)
                        tape.Add(new V60TapePrint { Key = key, Price = KeyToPrice(key), Side = -1, Volume = sell, Time = snap.Time });
                }
            }

            // With fewer than two prints the method returns, and the previous V294 tape fields
            // stay in place.
            if (tape.Count < 2)
                return;

            double buyVol = tape.Where(x => x.Side > 0).Sum(x => x.Volume);
            double sellVol = tape.Where(x => x.Side < 0).Sum(x => x.Volume);
            int dominantSide = buyVol > sellVol ? 1 : sellVol > buyVol ? -1 : 0;

            int blocks = 0;
            int lastSide = 0;
            double lastVol = 0.0;
            double blockVol = 0.0;
            int handoffSide = 0;
            // A handoff is a side change between consecutive prints where both reach half the
            // big-trade minimum; the last such change in the sequence wins. For example, a buy of
            // 60 followed by a sell of 50 with a minimum of 80 sets handoff to -1.
            foreach (V60TapePrint tp in tape.OrderBy(x => x.Time).ThenBy(x => x.Key))
            {
                if (tp.Side == 0) continue;
                if (lastSide != 0 && tp.Side != lastSide && Math.Min(lastVol, tp.Volume) >= V239BigTradeDetectionMinVolume * 0.5)
                    handoffSide = tp.Side;
                // A block is any print at or above V239BigTradeDetectionMinVolume ×
                // V252OfiThreshold, on either side.
                if (tp.Volume >= V239BigTradeDetectionMinVolume * V252OfiThreshold)
                {
                    blocks++;
                    blockVol += tp.Volume;
                }
                lastSide = tp.Side;
                lastVol = tp.Volume;
            }

            // This is volume per print; in the fallback it is the volume per level and side.
            double avgTradeSizeProxy = (buyVol + sellVol) / Math.Max(1.0, (double)tape.Count);
            double barDelta = buyVol - sellVol;
            double closeForce = V260Clamp((snap.Close - snap.Low) / Math.Max(TickSize, snap.High - snap.Low), 0.0, 1.0);
            // A trap is a net delta that disagrees with the close: positive delta closing in the
            // bottom 40%, or negative delta closing in the top 40%.
            bool buyBlockTrapped = barDelta > 0 && closeForce <= 0.40;
            bool sellBlockTrapped = barDelta < 0 && closeForce >= 0.60;

            // Side priority is handoff, then a trap reversed against its delta, then the dominant
            // volume side.
            int side = handoffSide != 0 ? handoffSide
                       : buyBlockTrapped ? -1
                       : sellBlockTrapped ? 1
                       : dominantSide;

            // Scoring starts from a base of 35. For example, a bar delta of twice DeltaMinVolume
            // adds 36, giving 71 before blocks, size and bonuses are added.
            double score = V260Clamp(
                35.0 +
                (Math.Abs(barDelta) / Math.Max(1.0, (double)DeltaMinVolume) * 18.0) +
                (blocks * 8.0) +
                (avgTradeSizeProxy / Math.Max(1.0, (double)V239BigTradeDetectionMinVolume) * 12.0) +
                (handoffSide != 0 ? 15.0 : 0.0) +
                ((buyBlockTrapped || sellBlockTrapped) ? 12.0 : 0.0),
                0.0,
                100.0);
            if (score < V355DMinNativeConfidence)
                side = 0;

            unifiedContext.V294TapeSequenceSide = side;
            unifiedContext.V294TapeSequenceScore = side == 0 ? 0.0 : score;
            // The reported volume is total block volume, or the larger side's volume when there
            // were no blocks.
            unifiedContext.V294TapeSequenceVolume = blockVol > 0 ? blockVol : Math.Max(buyVol, sellVol);
            unifiedContext.V294TapeSequenceBlocks = blocks;
            unifiedContext.V294TapeAvgTradeSizeProxy = avgTradeSizeProxy;
            unifiedContext.V294TapeHandoffSide = handoffSide;
            unifiedContext.V294TapeQuality = quality;
            unifiedContext.V294TapeSequenceTag = side == 0 ? "TSEQ_NONE"
                : handoffSide != 0 ? (handoffSide > 0 ? "TSEQ_OPPOSITE_HANDOFF_BUY" : "TSEQ_OPPOSITE_HANDOFF_SELL")
                : buyBlockTrapped ? "TSEQ_BUY_BLOCK_FAILED_SELL"
                : sellBlockTrapped ? "TSEQ_SELL_BLOCK_FAILED_BUY"
                : side > 0 ? "TSEQ_BLOCK_CONT_BUY" : "TSEQ_BLOCK_CONT_SELL";
        }

        private void V294UpdateTpoIbAuctionPack(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null || TickSize <= 0)
                return;

            int minute = V356GCanonicalEasternMinute(snap.Time);
            DateTime sessionDate = V356GCanonicalEasternDate(snap.Time);
            double prevBarHigh = double.NaN;
            double prevBarLow = double.NaN;
            int sessionBars = 0;

            // Up to 120 earlier snapshots plus the current one are scanned. Only those on the same
            // Eastern date with a minute in [V259RthOpenMinute, 630) build the initial-balance
            // high and low.
            for (int i = Math.Max(0, snap.BarIndex - 120); i <= snap.BarIndex; i++)
            {
                BarOfSnapshot older = V301GetSnapshot(i);
                if (older == null) continue;
                if (V356GCanonicalEasternDate(older.Time) != sessionDate) continue;
                int olderMinute = V356GCanonicalEasternMinute(older.Time);
                if (olderMinute < V259RthOpenMinute || olderMinute >= 630)
                    continue;

                prevBarHigh = double.IsNaN(prevBarHigh) ? older.High : Math.Max(prevBarHigh, older.High);
                prevBarLow = double.IsNaN(prevBarLow) ? older.Low : Math.Min(prevBarLow, older.Low);
                sessionBars++;
            }

            // Readiness needs the current minute at 630 or later, at least 20 qualifying snapshots
            // and a non-zero range. Because of the minute filter, the current bar is never part of
            // that range.
            bool ibReady = minute >= 630 && sessionBars >= 20 && !double.IsNaN(prevBarHigh) && !double.IsNaN(prevBarLow) && prevBarHigh > prevBarLow;
            // High and low are written even when not ready, and may be NaN; the mid is only set
            // once ready.
            unifiedContext.V294InitialBalanceHigh = prevBarHigh;
            unifiedContext.V294InitialBalanceLow = prevBarLow;
            unifiedContext.V294InitialBalanceMid = ibReady ? (prevBarHigh + prevBarLow) * 0.5 : double.NaN;
            unifiedContext.V294InitialBalanceReady = ibReady;
            // When not ready, auction side, score, tag and day type keep their previous values.
            if (!ibReady)
            {
                unifiedContext.V294AuctionQuality = "Q0_IB_NOT_READY";
                return;
            }

            double ibRangeTicks = (prevBarHigh - prevBarLow) / TickSize;
            double extensionUpTicks = (snap.Close - prevBarHigh) / TickSize;
            double extensionDownTicks = (prevBarLow - snap.Close) / TickSize;
            // Acceptance needs a close at least 2 ticks beyond the range with the whole bar
            // staying within 2 ticks of that side. For example, high 100.00 with 0.25 ticks needs
            // a close of at least 100.50 and a low of at least 99.50.
            bool acceptedUp = extensionUpTicks >= 2.0 && snap.Low >= prevBarHigh - 2.0 * TickSize;
            bool acceptedDown = extensionDownTicks >= 2.0 && snap.High <= prevBarLow + 2.0 * TickSize;
            // A failed auction probes more than 2 ticks beyond one side but closes back inside
            // that side.
            bool upthrustFail = snap.High > prevBarHigh + 2.0 * TickSize && snap.Close < prevBarHigh;
            bool downthrustFail = snap.Low < prevBarLow - 2.0 * TickSize && snap.Close > prevBarLow;

            // Acceptance is checked before failure, and up before down.
            int auctionSide = acceptedUp ? 1 : acceptedDown ? -1 : upthrustFail ? -1 : downthrustFail ? 1 : 0;
            // For a failed auction that closes inside the range, both extensions are negative, so
            // that term lowers the score below 50 before the other terms are added. A range of 20
            // to 90 ticks adds 8.
            double auctionScore = auctionSide == 0 ? 0.0 : V260Clamp(
                50.0 +
                Math.Min(25.0, Math.Max(extensionUpTicks, extensionDownTicks) * 2.0) +
                Math.Min(15.0, Math.Abs(snap.Delta) / Math.Max(1.0, (double)DeltaMinVolume) * 6.0) +
                (ibRangeTicks >= 20.0 && ibRangeTicks <= 90.0 ? 8.0 : 0.0),
                0.0,
                100.0);

            unifiedContext.V294AuctionSide = auctionSide;
            unifiedContext.V294AuctionScore = auctionScore;
            unifiedContext.V294AuctionTag = acceptedUp ? "IB_ACCEPTED_EXTENSION_UP"
                : acceptedDown ? "IB_ACCEPTED_EXTENSION_DOWN"
                : upthrustFail ? "IB_UPTHRUST_FAILED_AUCTION"
                : downthrustFail ? "IB_DOWNTHRUST_FAILED_AUCTION"
                : "IB_INSIDE_BALANCE";

            bool insideIbClose = snap.Close <= prevBarHigh && snap.Close >= prevBarLow;
            // Day type uses the same priority, then splits the remaining bars by whether the close
            // lies inside the range.
            unifiedContext.V294AuctionDayType = acceptedUp || acceptedDown ? "IB_TREND_EXTENSION"
                : upthrustFail || downthrustFail ? "IB_FAILED_AUCTION_ROTATION"
                : insideIbClose ? "IB_BALANCED_INSIDE"
                : "IB_TRANSITION";
            unifiedContext.V294AuctionQuality = "Q2_HISTORICAL_IB_TPO_PROXY";
        }

    }
}
