/*
 * Scores and classifies order-flow reactions around value-area, POC and VWAP levels for the
 * current bar of the indicator. Methods read BarOfSnapshot values (open, high, low, close, buy,
 * sell, delta), the per-bar snapshots dictionary and shared fields such as lastDominantVolume,
 * lastDominantSide and unifiedContext. The results go into fields like lastPressureTag,
 * lastImpactScore and the lastVolumeImpact group. The two updaters reset their outputs before any
 * early return, so callers see either a fresh classification or the neutral default. Price
 * distances become ticks by dividing by TickSize, and many helpers return a neutral value when
 * TickSize is not positive. The passive bid and ask books are trimmed toward 600 levels, throttled
 * by a timestamp read and written through Interlocked.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Treats a touch as a first touch when the tag is a fusion value tag, no touch for this
        /// tag was recorded within the cooldown, and price moved at least minGap ticks away from
        /// the level in recent bars.
        /// </summary>
        private bool IsFirstTouchCandidate(string levelTag, double eventPrice, double levelPrice)
        {
            if (!IsFusionValueTag(levelTag) || double.IsNaN(levelPrice) || TickSize <= 0) return false;

            int last;
            // Cooldown example: with a touch recorded at bar 100 and FirstTouchCooldownBars 20,
            // bar 115 is rejected because 115 - 100 = 15 < 20. A tag with no recorded touch skips
            // this check.
            if (lastValueTouchBarByTag.TryGetValue(levelTag, out last) && CurrentBar - last < FirstTouchCooldownBars)
                return false;

            double atrTicks = 0.0;
            // If ATR cannot be read, atrTicks falls back to 0 and minGap becomes
            // ValueProximityTicks * 2.
            try { atrTicks = ATR(14)[0] / TickSize; } catch { atrTicks = 0.0; }
            // Example: ValueProximityTicks 4, ATR of 20 ticks and FirstTouchDistanceAtr 0.5 give
            // max(8, 10) = 10 ticks of required separation.
            double minGap = Math.Max(ValueProximityTicks * 2.0, atrTicks * FirstTouchDistanceAtr);

            double maxPrevGap = 0.0;
            // The window is the cooldown clamped to 10..120 bars and then capped at CurrentBar so
            // High[i] and Low[i] stay inside the loaded history. For example, a cooldown of 5
            // scans 10 bars and a cooldown of 300 scans 120.
            int maxBars = Math.Min(CurrentBar, Math.Max(10, Math.Min(FirstTouchCooldownBars, 120)));
            // Starts at 1 so the current bar is excluded. For each earlier bar, whichever of its
            // high or low lies farther from the level is the one that counts.
            for (int i = 1; i <= maxBars; i++)
            {
                double gapH = Math.Abs(High[i] - levelPrice) / TickSize;
                double gapL = Math.Abs(Low[i] - levelPrice) / TickSize;
                maxPrevGap = Math.Max(maxPrevGap, Math.Max(gapH, gapL));
            }

            return maxPrevGap >= minGap;
        }

        /// <summary>
        /// Thresholds are tested from highest to lowest. A score equal to a threshold earns that
        /// grade, and anything below MasterBScore is C.
        /// </summary>
        private string ResolveMasterGrade(double score)
        {
            if (score >= MasterAPlusScore) return "A+";
            if (score >= MasterAScore) return "A";
            if (score >= MasterBScore) return "B";
            return "C";
        }

        private double ClampScore(double value)
        {
            return Math.Max(0.0, Math.Min(100.0, value));
        }

        /// <summary>
        /// Counts how many of up to twelve reference levels lie within maxTicks of price: POC, VAH
        /// and VAL of the day, week and month profiles, plus the three VWAPs. Levels that sit
        /// together are each counted, so confluence raises the result.
        /// </summary>
        private int CountNearbyCoreLevels(double price, double maxTicks)
        {
            if (price <= 0 || TickSize <= 0) return 0;

            int count = 0;
            // The closure increments the captured count. Non-positive, NaN or infinite levels are
            // skipped, not counted.
            Action<double> addIfNear = delegate(double level)
            {
                if (level <= 0 || double.IsNaN(level) || double.IsInfinity(level)) return;
                // Example: price 100.00, level 100.50 and TickSize 0.25 give 2 ticks, which counts
                // when maxTicks is at least 2.
                if (Math.Abs(price - level) / TickSize <= maxTicks) count++;
            };

            // A profile contributes only when it exists and reports HasLevels. Its tick indices
            // are turned back into prices with TickIndexToPrice.
            if (currentDay != null && currentDay.HasLevels)
            {
                addIfNear(TickIndexToPrice(currentDay.PocTick));
                addIfNear(TickIndexToPrice(currentDay.VahTick));
                addIfNear(TickIndexToPrice(currentDay.ValTick));
            }
            if (currentWeek != null && currentWeek.HasLevels)
            {
                addIfNear(TickIndexToPrice(currentWeek.PocTick));
                addIfNear(TickIndexToPrice(currentWeek.VahTick));
                addIfNear(TickIndexToPrice(currentWeek.ValTick));
            }
            if (currentMonth != null && currentMonth.HasLevels)
            {
                addIfNear(TickIndexToPrice(currentMonth.PocTick));
                addIfNear(TickIndexToPrice(currentMonth.VahTick));
                addIfNear(TickIndexToPrice(currentMonth.ValTick));
            }
            if (currentDayVwap != null && currentDayVwap.HasValue) addIfNear(currentDayVwap.Vwap);
            if (currentWeekVwap != null && currentWeekVwap.HasValue) addIfNear(currentWeekVwap.Vwap);
            if (currentMonthVwap != null && currentMonthVwap.HasValue) addIfNear(currentMonthVwap.Vwap);

            return count;
        }

        /// <summary>
        /// Derives an impact score, an urgency score and a pressure tag from one snapshot plus the
        /// last dominant trade volume and side.
        /// </summary>
        private void UpdatePressureMetrics(BarOfSnapshot snap)
        {
            lastImpactScore = 0.0;
            lastUrgencyScore = 0.0;
            lastPressureTag = "CALM";

            // Outputs were already reset to 0, 0 and CALM, so a null snapshot or a non-positive
            // TickSize leaves that neutral state.
            if (snap == null || TickSize <= 0) return;

            double rangeTicks = Math.Max(0.0, (snap.High - snap.Low) / TickSize);
            double bodyTicks = Math.Abs(snap.Close - snap.Open) / TickSize;
            double absDelta = Math.Abs(snap.Delta);
            double domVol = Math.Max(0.0, Math.Abs(lastDominantVolume));
            // absPace expresses the bar delta as a multiple of StrategyDeltaConfirmVolume and is
            // never below 1.
            double absPace = Math.Max(1.0, absDelta / Math.Max(1.0, (double)StrategyDeltaConfirmVolume));
            // moveEfficiency is the body in units of ImpactMoveTicks, and deltaPerTick is the bar
            // range in the same units. Both divisors are floored at 1.
            double moveEfficiency = Math.Max(0.0, bodyTicks / Math.Max(1.0, (double)ImpactMoveTicks));
            double deltaPerTick = Math.Max(0.0, rangeTicks / Math.Max(1.0, (double)ImpactMoveTicks));

            // Impact weights are 35 per body unit, 25 per range unit, +25 when the dominant volume
            // reaches StrategyStrongTradeVolume and +15 when delta reaches
            // StrategyDeltaConfirmVolume, capped at 100. Example: body 6, range 10 and
            // ImpactMoveTicks 4 give 52.5 + 62.5 = 115, which is capped at 100 even before the
            // bonuses.
            lastImpactScore = Math.Min(100.0,
                35.0 * moveEfficiency +
                25.0 * deltaPerTick +
                ((domVol >= StrategyStrongTradeVolume) ? 25.0 : 0.0) +
                ((absDelta >= StrategyDeltaConfirmVolume) ? 15.0 : 0.0));

            // Urgency scales the dominant volume against BigTradeMinVolume *
            // UrgencyVolumeMultiplier by 55, then adds absPace times V410BtMinLots, capped at 100.
            // Example: volume 200, BigTradeMinVolume 50 and multiplier 2 give 2 * 55 = 110 before
            // the pace term, so the result is capped at 100.
            lastUrgencyScore = Math.Min(100.0,
                (domVol / Math.Max(1.0, BigTradeMinVolume * UrgencyVolumeMultiplier)) * 55.0 +
                (absPace * V410BtMinLots));

            bool bullDelta = snap.Delta >= StrategyDeltaConfirmVolume;
            bool bearDelta = snap.Delta <= -StrategyDeltaConfirmVolume;
            bool closeUp = snap.Close > snap.Open;
            bool closeDown = snap.Close < snap.Open;
            bool strongImpact = lastImpactScore >= V354StrongDefense;
            bool lowImpactBar = rangeTicks <= LowImpactMoveTicks || bodyTicks <= LowImpactMoveTicks;

            // Tags are decided in priority order and the first match wins. Delta against the
            // candle direction (failed buyers or sellers) beats absorption, which beats impact,
            // which beats urgency. When nothing matches, the tag stays CALM.
            if (bullDelta && closeDown)
            {
                lastPressureTag = "FAILED_BUYERS";
                return;
            }
            if (bearDelta && closeUp)
            {
                lastPressureTag = "FAILED_SELLERS";
                return;
            }
            // Absorption means confirmed delta of either sign while the range or the body is at
            // most LowImpactMoveTicks. The side comes from lastDominantSide, and a side of 0
            // yields plain ABSORB.
            if (absDelta >= StrategyDeltaConfirmVolume && lowImpactBar)
            {
                lastPressureTag = lastDominantSide > 0
                    ? "BUY_ABSORB"
                    : (lastDominantSide < 0 ? "SELL_ABSORB" : "ABSORB");
                return;
            }
            // Impact needs lastImpactScore at or above V354StrongDefense, with the dominant side
            // agreeing with the candle's direction.
            if (strongImpact && lastDominantSide > 0 && closeUp)
            {
                lastPressureTag = "IMPACT_BUY";
                return;
            }
            if (strongImpact && lastDominantSide < 0 && closeDown)
            {
                lastPressureTag = "IMPACT_SELL";
                return;
            }
            // Urgency reuses the V354StrongDefense threshold, this time against lastUrgencyScore.
            if (lastUrgencyScore >= V354StrongDefense)
            {
                lastPressureTag = lastDominantSide > 0 ? "URGENT_BUY" : (lastDominantSide < 0 ? "URGENT_SELL" : "URGENT");
            }
        }

        private bool IsVwapTag(string tag)
        {
            // These tag tests are ordinal, case-sensitive substring checks. A null or empty tag
            // yields false.
            return !string.IsNullOrEmpty(tag) && tag.IndexOf("VWAP", StringComparison.Ordinal) >= 0;
        }

        private bool IsPocTag(string tag)
        {
            return !string.IsNullOrEmpty(tag) && tag.IndexOf("POC", StringComparison.Ordinal) >= 0;
        }

        private bool IsVahTag(string tag)
        {
            return !string.IsNullOrEmpty(tag) && tag.IndexOf("VAH", StringComparison.Ordinal) >= 0;
        }

        private bool IsValTag(string tag)
        {
            // Matches any tag containing uppercase VAL anywhere, such as "W_VAL". Lowercase "val"
            // does not match.
            return !string.IsNullOrEmpty(tag) && tag.IndexOf("VAL", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Returns the net close-to-close move in ticks, positive when price rose, with the
        /// lookback clamped to 1..CurrentBar and 0 before bar 2. Example: Close[0] 101, Close[3]
        /// 100 and TickSize 0.25 give 4 ticks.
        /// </summary>
        private double GetRecentMoveTicksV26(int lookbackBars)
        {
            if (TickSize <= 0 || CurrentBar < 2) return 0.0;
            int lb = Math.Min(Math.Max(1, lookbackBars), CurrentBar);
            return (Close[0] - Close[lb]) / TickSize;
        }

        /// <summary>
        /// Blends participation (buy + sell relative to 350) and range (ticks relative to 12). Each
        /// ratio is clamped to 0.35..4 and square-rooted, the two roots are averaged, and the
        /// result is clamped to 0.65..1.75. A null snapshot gives a neutral 1.0.
        /// </summary>
        private double V237RegimeScale(BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0) return 1.0;
            double participation = Math.Max(1.0, snap.Buy + snap.Sell);
            double volatility = Math.Max(1.0, (snap.High - snap.Low) / TickSize);
            // Example: 700 contracts and a 27-tick range give sqrt(2) ≈ 1.414 and sqrt(2.25) =
            // 1.5, averaging about 1.457.
            double partScale = Math.Sqrt(Math.Max(0.35, Math.Min(4.0, participation / 350.0)));
            double volScale = Math.Sqrt(Math.Max(0.35, Math.Min(4.0, volatility / 12.0)));
            return Math.Max(0.65, Math.Min(1.75, (partScale + volScale) * 0.5));
        }

        private int V237EffectiveBigTradeThreshold(BarOfSnapshot snap)
        {
            // With adaptive thresholds off, the configured ImpactBigTradeVolume is used, with a
            // floor of 1.
            if (!V237UseAdaptiveImpactThresholds) return Math.Max(1, ImpactBigTradeVolume);
            double scale = V237RegimeScale(snap);
            // Otherwise the setting is scaled by the regime and never drops below
            // BigTradeMinVolume. Example: 100 * 1.457 rounds to 146.
            return Math.Max(BigTradeMinVolume, (int)Math.Round(Math.Max((double)BigTradeMinVolume, ImpactBigTradeVolume * scale)));
        }

        private int V237EffectiveDeltaImpactThreshold(BarOfSnapshot snap)
        {
            if (!V237UseAdaptiveImpactThresholds) return Math.Max(1, ImpactDeltaVolume);
            double scale = V237RegimeScale(snap);
            // Works like the big-trade threshold, but for delta, with DeltaMinVolume as the floor.
            return Math.Max(DeltaMinVolume, (int)Math.Round(Math.Max((double)DeltaMinVolume, ImpactDeltaVolume * scale)));
        }

        /// <summary>
        /// Classifies the latest large trade or delta burst as a buy or sell impact and scores it.
        /// It also flags continuation or reversal risk, using the recent move and the lowerZone and
        /// upperZone flags supplied by the caller.
        /// </summary>
        private void UpdateVolumeImpactEngineV27(BarOfSnapshot snap, bool lowerZone, bool upperZone)
        {
            lastVolumeImpactTag = "NORMAL";
            lastVolumeImpactScore = 0.0;
            lastVolumeImpactDirection = 0;
            lastVolumeImpactContinuation = false;
            lastVolumeImpactReversalRisk = false;

            // The outputs above stay at NORMAL and 0 when the engine is disabled, the snapshot is
            // null, neither threshold is met, or no direction can be found.
            if (!EnableVolumeImpactEngine || snap == null) return;

            double vol = Math.Abs(lastDominantVolume);
            int side = lastDominantSide;

            // The unified context's last big trade replaces the dominant trade when it is larger,
            // and its side is taken along with it.
            if (unifiedContext != null && unifiedContext.LastBigTradeVolume > vol)
            {
                vol = Math.Abs(unifiedContext.LastBigTradeVolume);
                side = unifiedContext.LastBigTradeSide;
            }

            double absDelta = Math.Abs(snap.Delta);
            int bigThreshold = V237EffectiveBigTradeThreshold(snap);
            int deltaThreshold = V237EffectiveDeltaImpactThreshold(snap);
            bool volumeImpact = vol >= bigThreshold;
            bool deltaImpact = absDelta >= deltaThreshold;

            // A strong impact is volume at V250RobustVe15 times the big-trade threshold, or delta
            // at 1.75 times the delta threshold.
            bool strongImpact = vol >= bigThreshold * V250RobustVe15 || absDelta >= deltaThreshold * 1.75;
            if (!volumeImpact && !deltaImpact) return;

            int impactDirection = 0;
            // The trade side sets the direction only when the volume threshold was met. Otherwise
            // the sign of delta decides, and zero delta leaves direction 0, which ends the method
            // with neutral outputs.
            if (side != 0 && volumeImpact) impactDirection = side;
            else if (snap.Delta > 0) impactDirection = 1;
            else if (snap.Delta < 0) impactDirection = -1;
            if (impactDirection == 0) return;

            // The lookback is at least 2 bars.
            double move = GetRecentMoveTicksV26(Math.Max(2, ImpactLookbackBars));
            bool priceFollowed = (impactDirection > 0 && move > 0) || (impactDirection < 0 && move < 0);
            // A failed follow means price moved against the impact by more than half of
            // MasterDriveMinTicks. Example: MasterDriveMinTicks 8 and a buy impact with a -5 tick
            // move fails, since -5 < -4.
            bool failedFollow = (impactDirection > 0 && move < -MasterDriveMinTicks * 0.50) || (impactDirection < 0 && move > MasterDriveMinTicks * 0.50);
            // Buying into the upper zone or selling into the lower zone counts as extreme. The
            // opposite pairing counts as a reaction.
            bool inExtremeZone = (impactDirection > 0 && upperZone) || (impactDirection < 0 && lowerZone);
            bool priceReacted = (impactDirection > 0 && lowerZone) || (impactDirection < 0 && upperZone);

            // Example: volume and delta impacts with price following score
            // V355DMinNativeConfidence + 30 + 12. A strong impact adds 15, a failed follow
            // subtracts 8, and ClampScore bounds the total to 0..100.
            double score = 0.0;
            if (volumeImpact) score += V355DMinNativeConfidence;
            if (deltaImpact) score += 30.0;
            if (strongImpact) score += 15.0;
            if (priceFollowed) score += 12.0;
            if (priceReacted) score += 12.0;
            if (failedFollow) score -= 8.0;

            lastVolumeImpactDirection = impactDirection;
            lastVolumeImpactScore = ClampScore(score);
            // Continuation needs priceFollowed and reversal risk needs its absence, so at most one
            // of the two is true, and both can be false.
            lastVolumeImpactContinuation = priceFollowed && !inExtremeZone;
            lastVolumeImpactReversalRisk = inExtremeZone && !priceFollowed;

            // In the tag, reversal risk outranks continuation.
            if (impactDirection > 0)
            {
                lastVolumeImpactTag = lastVolumeImpactReversalRisk ? "BUY_IMPACT_AT_HIGH" : (lastVolumeImpactContinuation ? "BUY_IMPACT_CONT" : "BUY_IMPACT");
            }
            else
            {
                lastVolumeImpactTag = lastVolumeImpactReversalRisk ? "SELL_IMPACT_AT_LOW" : (lastVolumeImpactContinuation ? "SELL_IMPACT_CONT" : "SELL_IMPACT");
            }
        }

        /// <summary>
        /// Unusable inputs return a large sentinel of 999999 ticks, so any realistic proximity test
        /// against it fails.
        /// </summary>
        private double SafeDistanceTicks(double price, double level)
        {
            if (TickSize <= 0 || price <= 0 || level <= 0 || double.IsNaN(level) || double.IsInfinity(level))
                return 999999.0;
            return Math.Abs(price - level) / TickSize;
        }

        /// <summary>
        /// Trims the passive books at most once every 250 ms, unless either book holds more than
        /// 650 levels, which forces an immediate trim. A stored timestamp of 0 also lets the first
        /// call trim.
        /// </summary>
        private void V53MaybeTrimPassiveBooksUnsafe()
        {
            long nowTicks = DateTime.UtcNow.Ticks;
            long lastTrim = Interlocked.Read(ref v53LastPassiveBookTrimTicks);
            bool hardCapHit = passiveBidBook.Count > 650 || passiveAskBook.Count > 650;
            // Elapsed milliseconds come from the difference in DateTime ticks divided by
            // TimeSpan.TicksPerMillisecond.
            if (!hardCapHit && lastTrim > 0 && (nowTicks - lastTrim) / TimeSpan.TicksPerMillisecond < 250) return;
            Interlocked.Exchange(ref v53LastPassiveBookTrimTicks, nowTicks);
            TrimPassiveBook(passiveBidBook);
            TrimPassiveBook(passiveAskBook);
        }

        /// <summary>
        /// Brings a book down toward 600 levels. It first drops null entries and levels unseen for
        /// more than 20 bars, then, if still above 600, removes the levels farthest from the
        /// current price tick. Books of 600 or fewer are left untouched.
        /// </summary>
        private void TrimPassiveBook(Dictionary<int, PassiveBookLevel> book)
        {
            if (book == null || book.Count <= 600) return;

            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, PassiveBookLevel> kv in book)
            {
                // Example: at CurrentBar 500, a level last seen at bar 479 is stale (21 > 20),
                // while one seen at bar 480 is kept.
                if (kv.Value == null || CurrentBar - kv.Value.LastSeenBar > 20) stale.Add(kv.Key);
            }
            // Keys are gathered first and removed afterward, because modifying a Dictionary during
            // foreach throws.
            for (int i = 0; i < stale.Count; i++) book.Remove(stale[i]);
            if (book.Count <= 600) return;

            int center = 0;
            // The center is the unified context's last trade price when positive, otherwise
            // Close[0]. If conversion throws, the center stays 0 and distances are measured from
            // tick index 0.
            try { center = PriceToTickIndex(unifiedContext != null && unifiedContext.LastTradePrice > 0 ? unifiedContext.LastTradePrice : Close[0]); }
            catch { }
            List<int> far = book.Keys.OrderByDescending(k => Math.Abs(k - center)).ToList();
            // Example: with 640 levels left after the stale pass, the 40 levels farthest from the
            // center are removed.
            int remove = book.Count - 600;
            for (int i = 0; i < remove && i < far.Count; i++) book.Remove(far[i]);
        }

        /// <summary>
        /// Reports whether the bar failed to advance in the aggression direction. For buying, any
        /// one of these suffices: a close not above the open, a push above the lower of open and
        /// close of at most SetupNoProgressTicks, a body that small, or a range of at most twice
        /// that. Selling mirrors this downward.
        /// </summary>
        private bool HasNoProgressAgainstAggressionV30(BarOfSnapshot snap, int aggressionDirection)
        {
            if (snap == null || TickSize <= 0 || aggressionDirection == 0) return false;
            double range = Math.Max(1.0, (snap.High - snap.Low) / TickSize);
            double move = Math.Abs(snap.Close - snap.Open) / TickSize;
            if (aggressionDirection > 0)
            {
                double upperMove = (snap.High - Math.Min(snap.Open, snap.Close)) / TickSize;
                // Example: SetupNoProgressTicks 3 and a buy bar with open 100 and close 100.5 at
                // TickSize 0.25 has a 2-tick body, so it counts as no progress.
                return snap.Close <= snap.Open || upperMove <= SetupNoProgressTicks || move <= SetupNoProgressTicks || range <= SetupNoProgressTicks * 2;
            }
            double lowerMove = (Math.Max(snap.Open, snap.Close) - snap.Low) / TickSize;
            return snap.Close >= snap.Open || lowerMove <= SetupNoProgressTicks || move <= SetupNoProgressTicks || range <= SetupNoProgressTicks * 2;
        }

        private double V31Clamp(double value)
        {
            return Math.Max(0.0, Math.Min(100.0, value));
        }

        /// <summary>
        /// Looks for any bar from the current one back through lookbackBars whose delta reaches the
        /// threshold in the given direction. A lookback of 3 inspects 4 bars, and a lookback of 0
        /// inspects only the current bar.
        /// </summary>
        private bool V32HasRecentDelta(int direction, int lookbackBars, double threshold)
        {
            if (direction == 0) return false;

            int maxBars = Math.Min(CurrentBar, Math.Max(0, lookbackBars));
            for (int barsAgo = 0; barsAgo <= maxBars; barsAgo++)
            {
                double d = 0.0;
                BarOfSnapshot s;
                // Bars missing from snapshots count as zero delta, except the current bar, which
                // falls back to lastBarDelta.
                if (snapshots != null && snapshots.TryGetValue(CurrentBar - barsAgo, out s) && s != null)
                    d = s.Delta;
                else
                    d = barsAgo == 0 ? lastBarDelta : 0.0;

                if (direction > 0 && d >= threshold) return true;
                if (direction < 0 && d <= -threshold) return true;
            }
            return false;
        }

        /// <summary>
        /// Scores a run of directional delta over the current bar plus up to V32DeltaSequenceBars
        /// earlier bars (at least one), counting bars that pass V32DeltaMandatoryThreshold.
        /// </summary>
        private double V32GetDeltaSequenceScore(int direction)
        {
            if (direction == 0) return 0.0;

            int maxBars = Math.Min(CurrentBar, Math.Max(1, V32DeltaSequenceBars));
            int confirmed = 0;
            double strength = 0.0;

            for (int barsAgo = 0; barsAgo <= maxBars; barsAgo++)
            {
                double d = 0.0;
                BarOfSnapshot s;
                if (snapshots != null && snapshots.TryGetValue(CurrentBar - barsAgo, out s) && s != null)
                    d = s.Delta;
                else if (barsAgo == 0)
                    d = lastBarDelta;

                if (direction > 0 && d >= V32DeltaMandatoryThreshold)
                {
                    confirmed++;
                    strength += Math.Abs(d);
                }
                else if (direction < 0 && d <= -V32DeltaMandatoryThreshold)
                {
                    confirmed++;
                    strength += Math.Abs(d);
                }
            }

            // Fewer confirmations than V32DeltaSequenceMinCount score 0.
            if (confirmed < V32DeltaSequenceMinCount) return 0.0;
            // Each confirmed bar earns 18 points, plus 6 per threshold multiple of summed
            // strength, capped at 100. Example: threshold 200 and three bars of 300 give 54 + 4.5
            // * 6 = 81.
            return V31Clamp(Math.Min(100.0, confirmed * 18 + (strength / Math.Max(1.0, (double)V32DeltaMandatoryThreshold)) * 6.0));
        }

        /// <summary>
        /// Delegates to HasNoProgressAgainstAggressionV30 and returns false for a null snapshot.
        /// </summary>
        private bool V32NoProgressForDirection(BarOfSnapshot snap, int aggressionDirection)
        {
            if (snap == null) return false;
            return HasNoProgressAgainstAggressionV30(snap, aggressionDirection);
        }

        /// <summary>
        /// Returns how many ticks later bars, including the current one, extended beyond the
        /// starting bar's high (direction up) or low (direction down). The result is never
        /// negative, and barsAgo 0 gives 0.
        /// </summary>
        private double V33PriceProgressFromBar(int barsAgo, int direction)
        {
            if (barsAgo < 0 || barsAgo > CurrentBar || TickSize <= 0) return 0.0;
            double highStart = High[barsAgo];
            double lowStart = Low[barsAgo];
            double extremeHigh = highStart;
            double extremeLow = lowStart;

            for (int i = barsAgo - 1; i >= 0; i--)
            {
                extremeHigh = Math.Max(extremeHigh, High[i]);
                extremeLow = Math.Min(extremeLow, Low[i]);
            }

            if (direction > 0) return (extremeHigh - highStart) / TickSize;
            if (direction < 0) return (lowStart - extremeLow) / TickSize;
            return 0.0;
        }

        /// <summary>
        /// Measures movement against a failed direction from the start bar's close. After a failed
        /// sell it uses the highest later high, and after a failed buy the lowest later low.
        /// Example: close 100, later high 101 and TickSize 0.25 give 4 ticks.
        /// </summary>
        private double V33CounterProgressFromBar(int barsAgo, int failedDirection)
        {
            if (barsAgo < 0 || barsAgo > CurrentBar || TickSize <= 0) return 0.0;
            double startClose = Close[barsAgo];

            if (failedDirection < 0)
            {
                double extremeClose = startClose;
                for (int i = barsAgo - 1; i >= 0; i--) extremeClose = Math.Max(extremeClose, High[i]);
                return (extremeClose - startClose) / TickSize;
            }

            if (failedDirection > 0)
            {
                double extremeClose = startClose;
                for (int i = barsAgo - 1; i >= 0; i--) extremeClose = Math.Min(extremeClose, Low[i]);
                return (startClose - extremeClose) / TickSize;
            }
            return 0.0;
        }

        /// <summary>
        /// Looks up a bar's delta by barsAgo in snapshots, which is keyed by absolute bar index.
        /// The current bar falls back to lastBarDelta, and older missing bars give 0.
        /// </summary>
        private double V33GetDeltaForBarsAgo(int barsAgo)
        {
            if (barsAgo < 0 || barsAgo > CurrentBar) return 0.0;
            BarOfSnapshot snap;
            int barIndex = CurrentBar - barsAgo;
            if (snapshots != null && snapshots.TryGetValue(barIndex, out snap) && snap != null)
                return snap.Delta;
            if (barsAgo == 0) return lastBarDelta;
            return 0.0;
        }

        /// <summary>
        /// A location is useful when the fusion value tag lies within max(ValueProximityTicks,
        /// V33RetestToleranceTicks). A long then also needs the lower zone, a VAL or POC tag, or a
        /// close at or above the level. A short mirrors this with the upper zone, VAH or POC, or a
        /// close at or below the level.
        /// </summary>
        private bool V33IsUsefulLocation(bool longSide, string levelTag, double nearestPrice, double distanceTicks, bool lowerZone, bool upperZone)
        {
            if (!IsFusionValueTag(levelTag)) return false;
            if (distanceTicks > Math.Max(ValueProximityTicks, V33RetestToleranceTicks)) return false;

            if (longSide)
                return lowerZone || levelTag.IndexOf("VAL", StringComparison.Ordinal) >= 0 || levelTag.IndexOf("POC", StringComparison.Ordinal) >= 0 || Close[0] >= nearestPrice;
            return upperZone || levelTag.IndexOf("VAH", StringComparison.Ordinal) >= 0 || levelTag.IndexOf("POC", StringComparison.Ordinal) >= 0 || Close[0] <= nearestPrice;
        }

        /// <summary>
        /// Daily VWAP band tags are excluded first. Any VAH or VAL tag then qualifies, while POC
        /// and VWAP tags qualify only with an M_ or W_ prefix.
        /// </summary>
        private bool V35IsMajorAuctionEdge(string levelTag)
        {
            if (string.IsNullOrEmpty(levelTag)) return false;
            if (IsDailyVwapBandTag(levelTag)) return false;
            bool isHigherTf = levelTag.StartsWith("M_", StringComparison.Ordinal) || levelTag.StartsWith("W_", StringComparison.Ordinal);
            bool isEdgeOrValue = IsVahTag(levelTag) || IsValTag(levelTag) || IsPocTag(levelTag) || IsVwapTag(levelTag);
            return (isHigherTf && isEdgeOrValue) || IsVahTag(levelTag) || IsValTag(levelTag);
        }

        /// <summary>
        /// Scans bars 2..12 back, skipping the current and previous bars, for a close at least band
        /// ticks below the edge, where band is max(8, 0.75 * EdgeConfluenceTicks). Example:
        /// EdgeConfluenceTicks 16 gives 12 ticks. It needs CurrentBar of at least 4.
        /// </summary>
        private bool V41RetestedEdgeFromBelow(double edgePrice)
        {
            if (TickSize <= 0 || CurrentBar < 4) return false;
            int lookback = Math.Min(CurrentBar, 12);
            double band = Math.Max(8.0, EdgeConfluenceTicks * 0.75);
            for (int i = 2; i <= lookback; i++)
            {
                if (Close[i] <= edgePrice - band * TickSize) return true;
            }
            return false;
        }

        /// <summary>
        /// Mirrors V41RetestedEdgeFromBelow, looking for a close at least band ticks above the
        /// edge.
        /// </summary>
        private bool V41RetestedEdgeFromAbove(double edgePrice)
        {
            if (TickSize <= 0 || CurrentBar < 4) return false;
            int lookback = Math.Min(CurrentBar, 12);
            double band = Math.Max(8.0, EdgeConfluenceTicks * 0.75);
            for (int i = 2; i <= lookback; i++)
            {
                if (Close[i] >= edgePrice + band * TickSize) return true;
            }
            return false;
        }

        private void UpdateV35BigTradeMemory()
        {
        }

        /// <summary>
        /// For a short rejection, the high must reach the edge and the close must stay within 2
        /// ticks above it, either in the lower 55% of the range or below the open. In addition, the
        /// upper wick's share must reach V354AggressionWeight, or the close must be at or below the
        /// edge. Longs mirror this.
        /// </summary>
        private bool V42IsStrongCandleReject(BarOfSnapshot snap, int direction, double edgePrice)
        {
            if (snap == null || TickSize <= 0 || direction == 0 || double.IsNaN(edgePrice)) return false;
            // The range is floored at one tick so the ratios below cannot divide by zero.
            double range = Math.Max(TickSize, snap.High - snap.Low);
            double upperWick = snap.High - Math.Max(snap.Open, snap.Close);
            double lowerWick = Math.Min(snap.Open, snap.Close) - snap.Low;
            // closePos runs from 0 at the low to 1 at the high. Example: low 100, high 101 and
            // close 100.4 give 0.4.
            double closePos = (snap.Close - snap.Low) / range;
            double band = 2.0 * TickSize;

            if (direction < 0)
            {
                bool wick = (upperWick / range) >= V354AggressionWeight;
                bool closeStayedLow = closePos <= 0.55 || snap.Close <= snap.Open;
                return snap.High >= edgePrice && snap.Close <= edgePrice + band && closeStayedLow && (wick || snap.Close <= edgePrice);
            }

            bool wickLow = (lowerWick / range) >= V354AggressionWeight;
            bool closeStayedHigh = closePos >= 0.45 || snap.Close >= snap.Open;
            return snap.Low <= edgePrice && snap.Close >= edgePrice - band && closeStayedHigh && (wickLow || snap.Close >= edgePrice);
        }

        /// <summary>
        /// For a short, the close must be near or below the edge, or the candle bearish. It also
        /// needs either a lower close than the previous bar or a high no more than one tick above
        /// the prior high. Longs mirror this.
        /// </summary>
        private bool V42ConfirmArmedReaction(BarOfSnapshot snap, int direction, double edgePrice)
        {
            if (snap == null || TickSize <= 0 || direction == 0 || CurrentBar < 1 || double.IsNaN(edgePrice)) return false;
            double band = 2.0 * TickSize;
            if (direction < 0)
            {
                bool followThrough = Close[0] < Close[1];
                bool highRejected = High[0] <= High[1] + TickSize;
                return (snap.Close <= edgePrice + band || snap.Close < snap.Open) && (followThrough || highRejected);
            }

            bool upThrough = Close[0] > Close[1];
            bool lowHeld = Low[0] >= Low[1] - TickSize;
            return (snap.Close >= edgePrice - band || snap.Close > snap.Open) && (upThrough || lowHeld);
        }

        /// <summary>
        /// Records the side, bar, tag and price of the reaction so V42ConfirmArmedReaction can be
        /// checked against them later.
        /// </summary>
        private void V42ArmReaction(int direction, string levelTag, double edgePrice, double delta)
        {
            lastV42ArmedDirection = direction;
            lastV42ArmedBar = CurrentBar;
            lastV42ArmedEdgeTag = levelTag;
            lastV42ArmedEdgePrice = edgePrice;
        }

        /// <summary>
        /// Clears the armed state to sentinel values: direction 0, bar -1000000, tag "NA" and a NaN
        /// price.
        /// </summary>
        private void V42ResetArmedReaction()
        {
            lastV42ArmedDirection = 0;
            lastV42ArmedBar = -1000000;
            lastV42ArmedEdgeTag = "NA";
            lastV42ArmedEdgePrice = double.NaN;
        }

        /// <summary>
        /// Measures close progress from the lower (buying) or higher (selling) of the open and the
        /// previous close, so a gap in the aggression direction counts. Example: previous close
        /// 100, open 100.5, close 101 and TickSize 0.25 give 4 ticks.
        /// </summary>
        private double V46CloseProgressTicks(BarOfSnapshot snap, int aggressionDirection)
        {
            if (snap == null || TickSize <= 0 || aggressionDirection == 0) return 0.0;
            double start = snap.Open;
            if (CurrentBar >= 1) start = aggressionDirection > 0 ? Math.Min(snap.Open, Close[1]) : Math.Max(snap.Open, Close[1]);
            if (aggressionDirection > 0) return Math.Max(0.0, (snap.Close - start) / TickSize);
            return Math.Max(0.0, (start - snap.Close) / TickSize);
        }

        /// <summary>
        /// Uses the same starting point as V46CloseProgressTicks but measures to the bar's high or
        /// low, so it reports the furthest push.
        /// </summary>
        private double V46ExtremeProgressTicks(BarOfSnapshot snap, int aggressionDirection)
        {
            if (snap == null || TickSize <= 0 || aggressionDirection == 0) return 0.0;
            double start = snap.Open;
            if (CurrentBar >= 1) start = aggressionDirection > 0 ? Math.Min(snap.Open, Close[1]) : Math.Max(snap.Open, Close[1]);
            if (aggressionDirection > 0) return Math.Max(0.0, (snap.High - start) / TickSize);
            return Math.Max(0.0, (start - snap.Low) / TickSize);
        }

        /// <summary>
        /// Returns ticks of close progress per threshold multiple of delta, or 999 when delta is
        /// below the threshold or inputs are invalid, which keeps the sentinel out of
        /// low-efficiency tests. Example: delta 600 and threshold 200 give pace 3, and 6 ticks of
        /// progress give 2.
        /// </summary>
        private double V46DeltaEfficiency(BarOfSnapshot snap, int aggressionDirection, double deltaThreshold)
        {
            if (snap == null || deltaThreshold <= 0 || aggressionDirection == 0) return 999.0;
            double deltaAbs = Math.Abs(snap.Delta);
            if (deltaAbs < deltaThreshold) return 999.0;
            double close = V46CloseProgressTicks(snap, aggressionDirection);
            double pace = Math.Max(1.0, deltaAbs / Math.Max(1.0, deltaThreshold));
            return close / pace;
        }

        /// <summary>
        /// True only when delta reaches the threshold with the aggression's sign, noAccept holds,
        /// efficiency is low, and at least one sign of failure appears: a failed push, a wick
        /// against the direction of at least V354AggressionWeight of the range, or close progress
        /// of 1 tick or less.
        /// </summary>
        private bool V46AggressionFailed(BarOfSnapshot snap, int aggressionDirection, double deltaThreshold, double edgePrice, bool noAccept)
        {
            if (snap == null || TickSize <= 0 || aggressionDirection == 0 || double.IsNaN(edgePrice)) return false;
            double deltaAbs = Math.Abs(snap.Delta);
            if (deltaAbs < deltaThreshold) return false;
            if (aggressionDirection > 0 && snap.Delta < deltaThreshold) return false;
            if (aggressionDirection < 0 && snap.Delta > -deltaThreshold) return false;

            double efficiency = V46DeltaEfficiency(snap, aggressionDirection, deltaThreshold);
            double close = V46CloseProgressTicks(snap, aggressionDirection);
            double extreme = V46ExtremeProgressTicks(snap, aggressionDirection);
            double range = Math.Max(1.0, (snap.High - snap.Low) / TickSize);
            double upperWick = Math.Max(0.0, (snap.High - Math.Max(snap.Open, snap.Close)) / TickSize);
            double lowerWick = Math.Max(0.0, (Math.Min(snap.Open, snap.Close) - snap.Low) / TickSize);

            bool lowEfficiency = efficiency <= 3.0 || close <= 2.0;
            // A failed push needs an extreme of at least 4 ticks and a close of at most max(2, 35%
            // of the extreme). Example: extreme 10 and close 3 pass, since 3 ≤ 3.5.
            bool failedPush = extreme >= 4.0 && close <= Math.Max(2.0, extreme * 0.35);
            bool wickReject = aggressionDirection > 0 ? upperWick >= range * V354AggressionWeight : lowerWick >= range * V354AggressionWeight;
            return noAccept && lowEfficiency && (failedPush || wickReject || close <= 1.0);
        }

        private bool V46AggressionExhaustedAtEdge(BarOfSnapshot snap, int aggressionDirection, double deltaThreshold, double edgePrice, bool noAccept)
        {
            if (snap == null || TickSize <= 0 || aggressionDirection == 0 || CurrentBar < 2) return false;
            // Proceeds only with directional delta at the threshold or a dominant trade of at
            // least BigTradeSignalMinVolume.
            if (!(aggressionDirection > 0 ? snap.Delta >= deltaThreshold : snap.Delta <= -deltaThreshold) && Math.Abs(lastDominantVolume) < BigTradeSignalMinVolume) return false;
            if (V46AggressionFailed(snap, aggressionDirection, deltaThreshold, edgePrice, noAccept)) return true;

            bool noNewExtreme = false;
            bool noAcceptCurrent = false;
            if (aggressionDirection > 0)
            {
                // MAX(High, 2)[1] is the highest high of the two previous bars. A current high
                // more than one tick above it counts as a new extreme.
                noNewExtreme = High[0] <= MAX(High, 2)[1] + TickSize;
                // Acceptance fails when the close did not rise, or the snapshot close is within
                // max(2, lastV35BreakAcceptTicks) ticks above the edge.
                noAcceptCurrent = Close[0] <= Close[1] || snap.Close <= edgePrice + Math.Max(2.0, lastV35BreakAcceptTicks) * TickSize;
                return noAccept && noNewExtreme && noAcceptCurrent;
            }

            // Mirror of the buying case, using the lowest low of the two previous bars and a close
            // that did not fall.
            noNewExtreme = Low[0] >= MIN(Low, 2)[1] - TickSize;
            noAcceptCurrent = Close[0] >= Close[1] || snap.Close >= edgePrice - Math.Max(2.0, lastV35BreakAcceptTicks) * TickSize;
            return noAccept && noNewExtreme && noAcceptCurrent;
        }

        /// <summary>
        /// Performs the same delta lookup as V33GetDeltaForBarsAgo.
        /// </summary>
        private double V47GetDeltaBarsAgo(int barsAgo)
        {
            if (barsAgo < 0 || barsAgo > CurrentBar) return 0.0;
            BarOfSnapshot snap;
            int barIndex = CurrentBar - barsAgo;
            if (snapshots != null && snapshots.TryGetValue(barIndex, out snap) && snap != null) return snap.Delta;
            if (barsAgo == 0) return lastBarDelta;
            return 0.0;
        }

        /// <summary>
        /// Searches the current bar and up to lookbackBars earlier bars. A negative edgeSide tests
        /// highs reaching within the buffer of the edge, and a positive one tests lows. The buffer
        /// is at least 1 tick. Example: edge 100, buffer 2 and TickSize 0.25 count any high of 99.5
        /// or more.
        /// </summary>
        private bool V47EdgeTouchedInWindow(int edgeSide, double edgePrice, double touchBufferTicks, int lookbackBars)
        {
            if (edgeSide == 0 || double.IsNaN(edgePrice) || TickSize <= 0) return false;
            int maxBars = Math.Min(CurrentBar, Math.Max(0, lookbackBars));
            double band = Math.Max(1.0, touchBufferTicks) * TickSize;
            for (int barsAgo = 0; barsAgo <= maxBars; barsAgo++)
            {
                if (edgeSide < 0 && High[barsAgo] >= edgePrice - band) return true;
                if (edgeSide > 0 && Low[barsAgo] <= edgePrice + band) return true;
            }
            return false;
        }

        /// <summary>
        /// Adds up the delta of every bar that reaches 55% of the threshold (at least 1) in the
        /// direction. The result is true when that sum reaches the full threshold. Example:
        /// threshold 400 gives a band of 220, so deltas of 250 and 230 sum to 480 and pass, while a
        /// single 300 fails.
        /// </summary>
        private bool V47HasStrongDeltaInWindow(int aggressionDirection, double deltaThreshold, int lookbackBars)
        {
            if (aggressionDirection == 0 || deltaThreshold <= 0) return false;
            int maxBars = Math.Min(CurrentBar, Math.Max(0, lookbackBars));
            double bandThreshold = Math.Max(1.0, deltaThreshold * 0.55);
            int hit = 0;
            double strength = 0.0;
            for (int barsAgo = 0; barsAgo <= maxBars; barsAgo++)
            {
                double d = V47GetDeltaBarsAgo(barsAgo);
                if (aggressionDirection > 0 && d >= bandThreshold) { hit++; strength += d; }
                else if (aggressionDirection < 0 && d <= -bandThreshold) { hit++; strength += Math.Abs(d); }
            }
            return hit >= 1 && strength >= deltaThreshold;
        }
    }
}
