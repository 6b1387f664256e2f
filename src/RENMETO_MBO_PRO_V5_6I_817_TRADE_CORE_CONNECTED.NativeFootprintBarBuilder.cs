/*
 * Turns one bar snapshot into a footprint record holding prices, volumes, a cumulative-delta path,
 * per-price rows, points of control, a value area and detected order-flow events.
 * AKNBuildFootprintBarEx fills the record and then runs the value-area, POC-location and row/zone
 * steps in that order. Each later step reads fields an earlier one set: the value area starts from
 * BarPocKey, body location uses BarPocPrice, and the failure checks use BuyPocPrice and
 * SellPocPrice. AKNFinalizeEnrichmentOnce keeps a shared set of finalized bar indices so a bar is
 * enriched at most once. Prices are handled as integer keys, and keys one apart are treated as
 * adjacent price levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Returns true only when this call enriched a bar not seen before. The index is recorded
        /// after AKNEnrichNativeOrderFlow succeeds, so a failed attempt leaves the bar open for a
        /// later retry.
        /// </summary>
        private bool AKNFinalizeEnrichmentOnce(BarOfSnapshot snap, string source)
        {
            if (snap == null || snap.BarIndex < 0) return false;
            if (akNativeExFinalizedBars.Contains(snap.BarIndex)) return false;

            if (!AKNEnrichNativeOrderFlow(snap, source, true)) return false;

            akNativeExFinalizedBars.Add(snap.BarIndex);

            // Pruning starts once the set holds more than D32LiveResearchMapKeepBars entries, and
            // it removes only indices more than 5000 below the current bar. For example, at bar
            // 12000 every index below 7000 is dropped. The ToList copy lets the set be changed
            // while the old indices are walked.
            if (akNativeExFinalizedBars.Count > D32LiveResearchMapKeepBars)
            {
                int minKeep = snap.BarIndex - 5000;
                foreach (int old in akNativeExFinalizedBars.Where(x => x < minKeep).ToList())
                    akNativeExFinalizedBars.Remove(old);
            }

            return true;
        }

        private AKNativeFootprintBarEx AKNBuildFootprintBarEx(BarOfSnapshot snap, string source)
        {
            var b = new AKNativeFootprintBarEx();
            b.Bar = snap.BarIndex;
            b.Time = snap.Time;
            b.Open = snap.Open;
            b.High = snap.High;
            b.Low = snap.Low;
            b.Close = snap.Close;

            // Negative side volumes are clamped to zero, so Total is never negative. Delta is
            // taken from the snapshot unclamped.
            b.Buy = Math.Max(0.0, snap.Buy);
            b.Sell = Math.Max(0.0, snap.Sell);
            b.Total = b.Buy + b.Sell;
            b.Delta = snap.Delta;
            // The delta path is modelled as a candle that opens at zero. Without tape, its high
            // and low can only be estimated from zero and the final delta.
            b.DeltaOpen = 0.0;
            b.DeltaClose = snap.Delta;
            b.DeltaHigh = Math.Max(0.0, snap.Delta);
            b.DeltaLow = Math.Min(0.0, snap.Delta);
            b.Quality = "Q1_PROXY";

            // With tape present, the events are replayed in Sequence order to track the true
            // running delta. For example, events +5, -8, +2 give running values 5, -3 and -1, so
            // DeltaHigh is 5, DeltaLow is -3 and DeltaClose is -1.
            if (snap.TapeEvents != null && snap.TapeEvents.Count > 0)
            {
                double run = 0.0;
                b.DeltaHigh = 0.0;
                b.DeltaLow = 0.0;
                foreach (var e in snap.TapeEvents.OrderBy(x => x.Sequence))
                {
                    // Events with no side or no positive volume do not move the running delta.
                    if (e == null || e.Side == 0 || e.Volume <= 0) continue;
                    run += (e.Side > 0 ? e.Volume : -e.Volume);
                    b.DeltaHigh = Math.Max(b.DeltaHigh, run);
                    b.DeltaLow = Math.Min(b.DeltaLow, run);
                }
                // A running delta of exactly zero falls back to the snapshot delta. This also
                // covers the case where every event was skipped.
                b.DeltaClose = Math.Abs(run) > 0.0 ? run : snap.Delta;
                b.Quality = source == "VOLUMETRIC" ? "Q3_NATIVE_PLUS_TAPE" : "Q2_TAPE";
            }
            else if (source == "VOLUMETRIC")
            {
                b.Quality = "Q3_NATIVE_VOLUMETRIC";
            }

            // Using the example above (open 0, close -1, high 5, low -3), the body is 1, the upper
            // wick is 5 - 0 = 5 and the lower wick is -1 - (-3) = 2.
            b.DeltaBody = Math.Abs(b.DeltaClose - b.DeltaOpen);
            b.DeltaUpperWick = Math.Max(0.0, b.DeltaHigh - Math.Max(b.DeltaOpen, b.DeltaClose));
            b.DeltaLowerWick = Math.Max(0.0, Math.Min(b.DeltaOpen, b.DeltaClose) - b.DeltaLow);

            // Rows cover the union of price keys from both side maps. A key present on only one
            // side still gets a row, with zero on the other side.
            var keys = new HashSet<int>();
            if (snap.BuyByPrice != null) foreach (int k in snap.BuyByPrice.Keys) keys.Add(k);
            if (snap.SellByPrice != null) foreach (int k in snap.SellByPrice.Keys) keys.Add(k);
            // When there are no keys at all, a single zero-volume row at the close price keeps
            // every later step working on a non-empty list.
            if (keys.Count == 0)
            {
                int fallback = PriceToKey(snap.Close);
                keys.Add(fallback);
            }

            // Starting each best at -1 lets the first row win even when its volume is zero. Rows
            // are visited in ascending key order and compared with a strict greater-than, so ties
            // keep the lowest price.
            double bestTotal = -1.0;
            double bestBuy = -1.0;
            double bestSell = -1.0;
            double bestAbsDelta = -1.0;
            int bestKey = (snap.PocKey != 0 ? snap.PocKey : PriceToKey(snap.Close));
            int bestBuyKey = bestKey;
            int bestSellKey = bestKey;
            int bestDeltaKey = bestKey;

            foreach (int key in keys.OrderBy(x => x))
            {
                double buy = snap.BuyByPrice == null ? 0.0 : GetMapValue(snap.BuyByPrice, key);
                double sell = snap.SellByPrice == null ? 0.0 : GetMapValue(snap.SellByPrice, key);
                double total = buy + sell;
                double delta = buy - sell;
                var row = new AKNativeFootprintRowEx();
                row.Key = key;
                row.Price = KeyToPrice(key);
                row.Buy = buy;
                row.Sell = sell;
                row.Total = total;
                row.Delta = delta;
                row.AbsDelta = Math.Abs(delta);
                // For example, buy 30 and sell 10 give AbsDelta 20 and DeltaPct 50. The Max(1,
                // total) divisor stops totals below 1 from inflating the percentage.
                row.DeltaPct = total <= 0.0 ? 0.0 : (100.0 * row.AbsDelta / Math.Max(1.0, total));
                b.Rows.Add(row);

                if (total > bestTotal) { bestTotal = total; bestKey = key; }
                if (buy > bestBuy) { bestBuy = buy; bestBuyKey = key; }
                if (sell > bestSell) { bestSell = sell; bestSellKey = key; }
                if (Math.Abs(delta) > bestAbsDelta) { bestAbsDelta = Math.Abs(delta); bestDeltaKey = key; }
            }

            b.BarPocKey = bestKey;
            b.BarPocPrice = KeyToPrice(bestKey);
            // The clamp turns the -1 starting value into zero if no row ever beat it.
            b.BarPocVolume = Math.Max(0.0, bestTotal);
            b.BuyPocKey = bestBuyKey;
            b.SellPocKey = bestSellKey;
            b.DeltaPocKey = bestDeltaKey;
            b.BuyPocPrice = KeyToPrice(bestBuyKey);
            b.SellPocPrice = KeyToPrice(bestSellKey);
            b.DeltaPocPrice = KeyToPrice(bestDeltaKey);
            b.BuyPocVolume = Math.Max(0.0, bestBuy);
            b.SellPocVolume = Math.Max(0.0, bestSell);
            // Unlike DeltaPocKey, which is chosen by absolute size, this value keeps the sign of
            // that row's delta.
            b.DeltaPocValue = b.Rows.Where(r => r.Key == bestDeltaKey).Select(r => r.Delta).DefaultIfEmpty(0.0).FirstOrDefault();

            // These three calls depend on the POC fields set above, so they must stay after them
            // and in this order.
            AKNCalculateCandleValueArea(b);
            AKNCalculatePocBodyLocation(b);
            AKNDetectFootprintRowsAndZones(b);
            return b;
        }

        /// <summary>
        /// Grows the value area outward from the bar POC, one row at a time, until it holds the
        /// configured share of the volume. For example, row totals 10, 40, 50, 30, 5 with POC 50
        /// and 70 percent give a target of 94.5. The area first adds 40 (giving 90), then 30
        /// (giving 120), and ends spanning the second to fourth rows.
        /// </summary>
        private void AKNCalculateCandleValueArea(AKNativeFootprintBarEx fp)
        {
            if (fp == null || fp.Rows.Count == 0) return;
            double total = fp.Rows.Sum(r => Math.Max(0.0, r.Total));
            // With no positive volume there is nothing to accumulate, so the value low and high
            // both collapse onto the POC.
            if (total <= 0.0)
            {
                fp.BarValKey = fp.BarPocKey;
                fp.BarVahKey = fp.BarPocKey;
                fp.BarValPrice = fp.BarPocPrice;
                fp.BarVahPrice = fp.BarPocPrice;
                return;
            }

            // The percentage is clamped to 1–99 so the target is never zero or the whole bar.
            double pct = Math.Max(1.0, Math.Min(99.0, AKNativeExValueAreaPercent));
            double target = total * pct / 100.0;
            var ordered = fp.Rows.OrderBy(r => r.Key).ToList();
            int pocIndex = ordered.FindIndex(r => r.Key == fp.BarPocKey);
            // If the POC key is not among the rows, the search starts from the middle row instead.
            if (pocIndex < 0) pocIndex = ordered.Count / 2;

            int low = pocIndex;
            int high = pocIndex;
            double acc = Math.Max(0.0, ordered[pocIndex].Total);
            while (acc < target && (low > 0 || high < ordered.Count - 1))
            {
                // A value of -1 marks that no row is left on that side, so the other side is
                // always chosen while it has rows. On a tie, the area grows upward.
                double lowerNext = low > 0 ? Math.Max(0.0, ordered[low - 1].Total) : -1.0;
                double upperNext = high < ordered.Count - 1 ? Math.Max(0.0, ordered[high + 1].Total) : -1.0;
                if (upperNext >= lowerNext && high < ordered.Count - 1)
                {
                    high++;
                    acc += Math.Max(0.0, ordered[high].Total);
                }
                else if (low > 0)
                {
                    low--;
                    acc += Math.Max(0.0, ordered[low].Total);
                }
                else break;
            }

            fp.BarValKey = ordered[low].Key;
            fp.BarVahKey = ordered[high].Key;
            fp.BarValPrice = KeyToPrice(fp.BarValKey);
            fp.BarVahPrice = KeyToPrice(fp.BarVahKey);
        }

        /// <summary>
        /// POCPositionInCandle runs from 0 at the low to 1 at the high. The range is floored at one
        /// tick, so a bar with no range does not divide by zero.
        /// </summary>
        private void AKNCalculatePocBodyLocation(AKNativeFootprintBarEx fp)
        {
            if (fp == null || double.IsNaN(fp.BarPocPrice)) return;
            double range = Math.Max(TickSize, fp.High - fp.Low);
            fp.POCPositionInCandle = Math.Max(0.0, Math.Min(1.0, (fp.BarPocPrice - fp.Low) / range));
            double bodyLow = Math.Min(fp.Open, fp.Close);
            double bodyHigh = Math.Max(fp.Open, fp.Close);
            // The body is widened on both sides by a tolerance of TickSize times
            // V410PaceQuietSecFrac. A POC within that tolerance of the body still counts as in the
            // body.
            double tol = TickSize * V410PaceQuietSecFrac;
            if (fp.BarPocPrice >= bodyLow - tol && fp.BarPocPrice <= bodyHigh + tol) fp.POCBodyLocation = "POC_BODY";
            else if (fp.BarPocPrice > bodyHigh) fp.POCBodyLocation = "POC_UPPER_WICK";
            else if (fp.BarPocPrice < bodyLow) fp.POCBodyLocation = "POC_LOWER_WICK";
            else fp.POCBodyLocation = "POC_NA";
        }

        /// <summary>
        /// Scans the rows from low to high to flag imbalances, unfinished extremes and absorption.
        /// It keeps only the strongest stacked-imbalance zone and one absorption zone, then scores
        /// extreme failure and picks a single primary event.
        /// </summary>
        private void AKNDetectFootprintRowsAndZones(AKNativeFootprintBarEx fp)
        {
            if (fp == null || fp.Rows.Count == 0) return;
            // The ratio is floored at V250RobustVe15 and the minimum level volume at 1. Absorption
            // needs at least the minimum level volume.
            double imbalanceRatio = Math.Max(V250RobustVe15, AKNativeExImbalanceRatio);
            double minLevel = Math.Max(1.0, AKNativeExMinLevelVolume);
            double absorptionMin = Math.Max(minLevel, AKNativeExAbsorptionMinVolume);

            int high = PriceToKey(fp.High);
            int low = PriceToKey(fp.Low);
            var byKey = fp.Rows.ToDictionary(r => r.Key, r => r);

            int currentBuyStack = 0;
            int currentSellStack = 0;
            int maxBuyStack = 0;
            int maxSellStack = 0;
            AKNativeFootprintZone strongestZone = null;

            foreach (var row in fp.Rows.OrderBy(r => r.Key))
            {
                AKNativeFootprintRowEx below = null;
                AKNativeFootprintRowEx above = null;
                byKey.TryGetValue(row.Key - 1, out below);
                byKey.TryGetValue(row.Key + 1, out above);
                double belowSell = below == null ? 0.0 : below.Sell;
                double aboveBuy = above == null ? 0.0 : above.Buy;

                // Imbalances are compared diagonally: buying at a level against selling one key
                // below, and selling against buying one key above. For example, with ratio 3 and
                // minimum 10, buy 45 against sell 12 below passes, because 45 ≥ 36. The Max(1, …)
                // means an empty opposite level still needs at least the ratio itself.
                row.BuyImbalance = row.Buy >= minLevel && row.Buy >= Math.Max(1.0, belowSell) * imbalanceRatio;
                row.SellImbalance = row.Sell >= minLevel && row.Sell >= Math.Max(1.0, aboveBuy) * imbalanceRatio;
                // An extreme row where both sides traded marks that end of the auction as
                // unfinished.
                row.UnfinishedExtreme = (row.Key == high || row.Key == low) && row.Buy > 0.0 && row.Sell > 0.0;
                if (row.Key == high && row.UnfinishedExtreme) fp.UnfinishedAuctionHigh = 1;
                if (row.Key == low && row.UnfinishedExtreme) fp.UnfinishedAuctionLow = 1;

                // A stack counts consecutive imbalanced rows on one side. A row that is imbalanced
                // on both sides runs the sell branch last, so only the sell stack survives it.
                if (row.BuyImbalance)
                {
                    fp.BuyImbalanceLevels++; currentBuyStack++; currentSellStack = 0;
                    if (currentBuyStack >= Math.Max(2, AKNativeExStackedImbalanceLevels))
                    {
                        // Strength is 35, plus 12 per stacked level, plus a volume bonus capped at
                        // 30, all capped at 100. For example, a stack of 3 with row total 50 and
                        // minimum 10 gives 35 + 36 + 20 = 91.
                        double strength = Math.Min(100.0, 35.0 + currentBuyStack * 12.0 + Math.Min(30.0, row.Total / Math.Max(1.0, minLevel) * 4.0));
                        if (strongestZone == null || strength > strongestZone.Strength)
                            strongestZone = new AKNativeFootprintZone { ZoneType = "IMBALANCE", Side = 1, EndKey = row.Key, StartKey = row.Key - currentBuyStack + 1, Price = row.Price, Strength = strength, Volume = row.Total, Delta = row.Delta, Levels = currentBuyStack, CreatedBar = fp.Bar };
                    }
                }
                else currentBuyStack = 0;
                if (row.SellImbalance)
                {
                    fp.SellImbalanceLevels++; currentSellStack++; currentBuyStack = 0;
                    if (currentSellStack >= Math.Max(2, AKNativeExStackedImbalanceLevels))
                    {
                        double strength = Math.Min(100.0, 35.0 + currentSellStack * 12.0 + Math.Min(30.0, row.Total / Math.Max(1.0, minLevel) * 4.0));
                        if (strongestZone == null || strength > strongestZone.Strength)
                            strongestZone = new AKNativeFootprintZone { ZoneType = "IMBALANCE", Side = -1, EndKey = row.Key, StartKey = row.Key - currentSellStack + 1, Price = row.Price, Strength = strength, Volume = row.Total, Delta = row.Delta, Levels = currentSellStack, CreatedBar = fp.Bar };
                    }
                }
                else currentSellStack = 0;
                maxBuyStack = Math.Max(maxBuyStack, currentBuyStack);
                maxSellStack = Math.Max(maxSellStack, currentSellStack);

                // Heavy buying at the high with a close at least one tick below it is read as
                // sell-side absorption (side -1). Heavy selling at the low is the mirror case. The
                // higher-scoring of the two is kept.
                bool highAbsorption = row.Key == high && row.Buy >= absorptionMin && fp.Close <= fp.High - TickSize;
                bool lowAbsorption = row.Key == low && row.Sell >= absorptionMin && fp.Close >= fp.Low + TickSize;
                if (highAbsorption)
                {
                    row.SellAbsorption = true;
                    double strength = Math.Min(100.0, V355DMinNativeConfidence + (row.Buy / Math.Max(1.0, absorptionMin)) * 18.0 + Math.Max(0.0, fp.High - fp.Close) / TickSize * 3.0);
                    if (strength > fp.AbsorptionScore)
                    {
                        fp.AbsorptionSide = -1;
                        fp.AbsorptionPrice = row.Price;
                        fp.AbsorptionScore = strength;
                        fp.AbsorptionTag = "ABSX_SELL_HIGH";
                    }
                }
                if (lowAbsorption)
                {
                    row.BuyAbsorption = true;
                    double strength = Math.Min(100.0, V355DMinNativeConfidence + (row.Sell / Math.Max(1.0, absorptionMin)) * 18.0 + Math.Max(0.0, fp.Close - fp.Low) / TickSize * 3.0);
                    if (strength > fp.AbsorptionScore)
                    {
                        fp.AbsorptionSide = 1;
                        fp.AbsorptionPrice = row.Price;
                        fp.AbsorptionScore = strength;
                        fp.AbsorptionTag = "ABSX_BUY_LOW";
                    }
                }
            }

            // Band fallback: sums buy volume in the top three keys and sell volume in the bottom
            // three. It applies only while no row-level absorption has produced a positive score.
            int band = 2;
            double highSell = 0.0;
            double lowBuy = 0.0;
            foreach (var r in fp.Rows)
            {
                if (r == null) continue;
                if (r.Key >= high - band && r.Key <= high) highSell += Math.Max(0.0, r.Buy);
                if (r.Key <= low + band && r.Key >= low) lowBuy += Math.Max(0.0, r.Sell);
            }
            bool bandHighAbsorption = highSell >= absorptionMin && fp.Close <= fp.High - TickSize;
            bool bandLowAbsorption = lowBuy >= absorptionMin && fp.Close >= fp.Low + TickSize;
            // The high band is checked first. Once it sets a positive score, the low-band check is
            // skipped.
            if (bandHighAbsorption && fp.AbsorptionScore <= 0.0)
            {
                fp.AbsorptionSide = -1;
                fp.AbsorptionPrice = fp.High;
                fp.AbsorptionScore = Math.Min(100.0, V355DLowImpactScore + (highSell / Math.Max(1.0, absorptionMin)) * V356DMboSameSideEpisodeTicks + Math.Max(0.0, fp.High - fp.Close) / TickSize * 3.0);
                fp.AbsorptionTag = "ABSX_SELL_HIGH_BAND";
            }
            if (bandLowAbsorption && fp.AbsorptionScore <= 0.0)
            {
                fp.AbsorptionSide = 1;
                fp.AbsorptionPrice = fp.Low;
                fp.AbsorptionScore = Math.Min(100.0, V355DLowImpactScore + (lowBuy / Math.Max(1.0, absorptionMin)) * V356DMboSameSideEpisodeTicks + Math.Max(0.0, fp.Close - fp.Low) / TickSize * 3.0);
                fp.AbsorptionTag = "ABSX_BUY_LOW_BAND";
            }

            fp.MaxBuyImbalanceStack = maxBuyStack;
            fp.MaxSellImbalanceStack = maxSellStack;

            if (strongestZone != null)
            {
                strongestZone.ZoneId = AKNZoneId(strongestZone);
                fp.Zones.Add(strongestZone);
                fp.ImbalanceZoneSide = strongestZone.Side;
                fp.ImbalanceZonePrice = strongestZone.Price;
                fp.ImbalanceZoneStrength = strongestZone.Strength;
                fp.ImbalanceTag = strongestZone.Side > 0 ? "IMBX_BUY_STACK" : "IMBX_SELL_STACK";
            }
            // The absorption zone covers a single key. Its volume and delta come from the row at
            // that key, or are zero when no row sits there.
            if (fp.AbsorptionSide != 0)
            {
                var z = new AKNativeFootprintZone();
                z.ZoneType = "ABSORPTION";
                z.Side = fp.AbsorptionSide;
                z.StartKey = PriceToKey(fp.AbsorptionPrice);
                z.EndKey = z.StartKey;
                z.Price = fp.AbsorptionPrice;
                z.Strength = fp.AbsorptionScore;
                z.Volume = fp.Rows.Where(r => r.Key == z.StartKey).Select(r => r.Total).DefaultIfEmpty(0.0).FirstOrDefault();
                z.Delta = fp.Rows.Where(r => r.Key == z.StartKey).Select(r => r.Delta).DefaultIfEmpty(0.0).FirstOrDefault();
                z.Levels = 1;
                z.CreatedBar = fp.Bar;
                z.AtHigh = z.StartKey == high;
                z.AtLow = z.StartKey == low;
                z.ZoneId = AKNZoneId(z);
                fp.Zones.Add(z);
            }

            // A failed extreme means the buy POC is within a tick of the high, the close is at
            // least two ticks below it, and delta is positive; the low case mirrors this. Only one
            // side is scored, and the high case is tested first.
            bool failHigh = fp.BuyPocPrice >= fp.High - TickSize && fp.Close <= fp.High - 2.0 * TickSize && fp.Delta > 0.0;
            bool failLow = fp.SellPocPrice <= fp.Low + TickSize && fp.Close >= fp.Low + 2.0 * TickSize && fp.Delta < 0.0;
            if (failHigh)
            {
                fp.ExtremeFailureSide = -1;
                fp.ExtremeFailureScore = Math.Min(100.0, V355DMinNativeConfidence + Math.Abs(fp.Delta) / Math.Max(1.0, AKNativeExMinLevelVolume) * 4.0 + (fp.High - fp.Close) / TickSize * 4.0);
                fp.ExtremeFailureTag = "EXT_FAIL_BUY_AT_HIGH";
            }
            else if (failLow)
            {
                fp.ExtremeFailureSide = 1;
                fp.ExtremeFailureScore = Math.Min(100.0, V355DMinNativeConfidence + Math.Abs(fp.Delta) / Math.Max(1.0, AKNativeExMinLevelVolume) * 4.0 + (fp.Close - fp.Low) / TickSize * 4.0);
                fp.ExtremeFailureTag = "EXT_FAIL_SELL_AT_LOW";
            }

            // The primary event is chosen in priority order: absorption, then imbalance zone, then
            // extreme failure, each needing a score of at least V354ChallengeMinForce. After those
            // comes any unfinished auction, and otherwise the bar is neutral.
            if (fp.AbsorptionScore >= V354ChallengeMinForce) fp.PrimaryEvent = fp.AbsorptionTag;
            else if (fp.ImbalanceZoneStrength >= V354ChallengeMinForce) fp.PrimaryEvent = fp.ImbalanceTag;
            else if (fp.ExtremeFailureScore >= V354ChallengeMinForce) fp.PrimaryEvent = fp.ExtremeFailureTag;
            else if (fp.UnfinishedAuctionHigh != 0 || fp.UnfinishedAuctionLow != 0) fp.PrimaryEvent = "UA_EX_REPAIR";
            else fp.PrimaryEvent = "FPX_NEUTRAL";
        }
    }
}
