/*
 * Derives per-bar context metrics from the stored bar snapshots and writes them onto
 * unifiedContext. Each V114 step checks its own enable switch and works on the snapshot of
 * unifiedContext.BarIndex, fetched through V114ContextSnapshot. The master prep score reads the
 * cluster score, absorption and aggression-failure fields, so it reflects the current bar only
 * after those have been set. V1XUpdateResearchContext builds a new V1XResearchContext from nearby
 * snapshots, keeps it as v1xLastContext and copies part of it onto unifiedContext. Its structure
 * fallback reads V114StructureState, so the structure step has to run first for that value to
 * belong to the same bar.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V114 AK max core parts
        /// <summary>
        /// Returns null when there is no context, no snapshot store, or no snapshot for the
        /// context's bar; callers then skip their work.
        /// </summary>
        private BarOfSnapshot V114ContextSnapshot()
        {
            BarOfSnapshot s;
            return unifiedContext != null && snapshots != null && snapshots.TryGetValue(unifiedContext.BarIndex, out s) ? s : null;
        }

        // Same pipeline step as UpdateV114AKMaxCore in the research writer path.
        private void UpdateV114SoldaDexCore()
        {
            UpdateV114AKMaxCore();
        }

        private void UpdateV114CandlePocProxy()
        {
            if (!V114EnableCandlePocProxy || unifiedContext == null)
                return;
            BarOfSnapshot s = V114ContextSnapshot();
            if (s == null)
                return;
            // Uses the footprint POC price when the POC has volume, otherwise the typical price (H
            // + L + C) / 3, so 10, 8 and 9 give 9.
            unifiedContext.V114CandlePocProxy = s.PocVolume > 0 ? KeyToPrice(s.PocKey) : (s.High + s.Low + s.Close) / 3.0;
        }

        // Swing structure over the last snapshots: break of the last swing high/low by V114StructureBreakTicks,
        // else the order of the last two swing highs and lows.
        private void UpdateV114StructureLite()
        {
            if (!V114EnableStructureLite || unifiedContext == null || TickSize <= 0 || snapshots == null)
                return;
            int bar = unifiedContext.BarIndex;
            int strength = Math.Max(1, V114StructureSwingStrength);
            List<double> swingHighs = new List<double>(), swingLows = new List<double>();
            // The scan runs backwards from strength + 1 bars before the context bar, because a
            // swing needs strength bars on each side. It stops after at most 60 bars back, at
            // index strength, or once two highs and two lows are found. Index 0 of each list is
            // the most recent swing.
            for (int i = bar - strength - 1; i >= Math.Max(strength, bar - 60) && (swingHighs.Count < 2 || swingLows.Count < 2); i--)
            {
                BarOfSnapshot m;
                if (!snapshots.TryGetValue(i, out m) || m == null) continue;
                bool isHigh = true, isLow = true;
                for (int k = 1; k <= strength; k++)
                {
                    BarOfSnapshot a, b;
                    // A missing neighbour rules the bar out as both a swing high and a swing low.
                    if (!snapshots.TryGetValue(i - k, out a) || !snapshots.TryGetValue(i + k, out b) || a == null || b == null) { isHigh = isLow = false; break; }
                    // Ties with a neighbour still count; only a strictly higher high or a strictly
                    // lower low rules the bar out.
                    if (a.High > m.High || b.High > m.High) isHigh = false;
                    if (a.Low < m.Low || b.Low < m.Low) isLow = false;
                }
                if (isHigh && swingHighs.Count < 2) swingHighs.Add(m.High);
                if (isLow && swingLows.Count < 2) swingLows.Add(m.Low);
            }
            double close = unifiedContext.Close;
            double breakDist = Math.Max(1, V114StructureBreakTicks) * TickSize;
            string state;
            // A break beyond the latest swing by the break distance is checked first: a swing high
            // of 100.00 with a 2-tick break at 0.25 gives BOS_UP at a close of 100.50. Otherwise
            // two rising highs and lows give HIGHER_HIGH, two falling ones give LOWER_LOW, and any
            // swings found give RANGE.
            if (swingHighs.Count > 0 && close >= swingHighs[0] + breakDist) state = "BOS_UP";
            else if (swingLows.Count > 0 && close <= swingLows[0] - breakDist) state = "BOS_DOWN";
            else if (swingHighs.Count == 2 && swingLows.Count == 2 && swingHighs[0] > swingHighs[1] && swingLows[0] > swingLows[1]) state = "HIGHER_HIGH";
            else if (swingHighs.Count == 2 && swingLows.Count == 2 && swingHighs[0] < swingHighs[1] && swingLows[0] < swingLows[1]) state = "LOWER_LOW";
            else if (swingHighs.Count > 0 && swingLows.Count > 0) state = "RANGE";
            else state = "NONE";
            unifiedContext.V114StructureState = state;
        }

        // Progress per unit of delta; strong delta with no progress is an aggression failure: BUY when sellers fail (bullish), SELL when buyers fail.
        private void UpdateV114DeltaEfficiency()
        {
            if (!V114EnableDeltaEfficiency || unifiedContext == null || TickSize <= 0)
                return;
            BarOfSnapshot s = V114ContextSnapshot();
            // The failure fields are reset before any early return, so a bar with no failure never
            // keeps the previous bar's values.
            unifiedContext.V114AggressionFailureSide = "NONE";
            unifiedContext.V114AggressionFailureTag = "NONE";
            unifiedContext.V114AggressionFailureScore = 0.0;
            if (s == null)
                return;
            double absDelta = Math.Abs(s.Delta);
            // Progress is the move from open to close in ticks, signed toward the delta: delta
            // +200 with a close 3 ticks below the open gives -3.
            double progress = (s.Close - s.Open) / TickSize * Math.Sign(s.Delta);
            // Negative progress counts as zero efficiency, and zero delta gives 0.
            double efficiency = absDelta > 0 ? Math.Max(0.0, progress) / absDelta : 0.0;
            unifiedContext.V114DeltaEfficiency = efficiency;
            // Only strong delta whose efficiency is at or below the low threshold goes on to
            // scoring.
            if (absDelta < Math.Max(1, V114DeltaEfficiencyMinAbsDelta) || efficiency > V114DeltaEfficiencyLowThreshold)
                return;
            double threshold = Math.Max(1e-9, V114DeltaEfficiencyLowThreshold);
            // The score has three parts, capped at 100 in total. Delta strength gives up to 50, at
            // 20 per multiple of the minimum. Efficiency below the threshold gives up to 30, and
            // progress against the delta adds 20. For example, a minimum of 100, delta +250 and
            // progress -3 give 50 + 30 + 20 = 100.
            double score = Math.Min(100.0, Math.Min(50.0, absDelta / Math.Max(1, V114DeltaEfficiencyMinAbsDelta) * 20.0)
                + (1.0 - Math.Min(1.0, efficiency / threshold)) * 30.0 + (progress < 0 ? 20.0 : 0.0));
            if (score < V114AggFailureMinScore)
                return;
            bool buyers = s.Delta < 0;
            unifiedContext.V114AggressionFailureScore = score;
            unifiedContext.V114AggressionFailureSide = buyers ? "BUY" : "SELL";
            unifiedContext.V114AggressionFailureTag = buyers ? "AGG_FAIL_BUY" : "AGG_FAIL_SELL";
        }

        private void UpdateV114ContextClusterUpgrade()
        {
            if (!V114EnableContextClusterUpgrade || unifiedContext == null)
                return;
            // The cluster is measured at the edge price when an edge exists, and otherwise at the
            // close.
            double price = unifiedContext.EdgeTag != "NO_EDGE" && !double.IsNaN(unifiedContext.EdgePrice) ? unifiedContext.EdgePrice : unifiedContext.Close;
            int count = CountNearbyCoreLevels(price, Math.Max(1, V114ContextClusterTicks));
            // Each nearby core level gives 20, the edge score adds 0.3 times itself, and a naked
            // edge adds 10, capped at 100. Three levels, edge score 50 and a naked edge give 60 +
            // 15 + 10 = 85.
            double score = Math.Min(100.0, count * 20.0 + unifiedContext.EdgeScore * 0.3 + (unifiedContext.EdgeIsNaked ? 10.0 : 0.0));
            unifiedContext.V114ContextClusterCount = count;
            unifiedContext.V114ContextClusterScore = score;
            unifiedContext.V114ContextClusterTag = score >= V114ContextClusterMinScore ? "CTX_CLUSTER_" + count.ToString(CultureInfo.InvariantCulture) : "NONE";
        }

        // Readiness of a master setup: location (cluster/edge), event quality and aggression failure.
        private void UpdateV114MasterPrepScore()
        {
            if (!V114EnableMasterPrepScore || unifiedContext == null)
                return;
            UnifiedMarketContext c = unifiedContext;
            // Location is the higher of the cluster score and the edge score capped at 100; with
            // no edge only the cluster score counts.
            double location = Math.Max(c.V114ContextClusterScore, c.EdgeTag == "NO_EDGE" ? 0.0 : Math.Min(100.0, c.EdgeScore));
            double evidence = Math.Max(c.V128BestEventQuality, c.AdvancedEventScore);
            // For example, location 80, evidence 60, aggression failure 0 and absorption 50 give
            // 32 + 24 + 0 + 5 = 61.
            double score = Math.Min(100.0, location * 0.40 + evidence * 0.40 + c.V114AggressionFailureScore * 0.10 + c.V114AKAbsorptionScore * 0.10);
            c.V114MasterPrepScore = score;
            // READY starts at the threshold and WATCH at 75% of it: a threshold of 60 gives WATCH
            // from 45 and READY from 60.
            c.V114MasterPrepTag = score >= V114MasterPrepThreshold ? "MASTER_PREP_READY" : score >= V114MasterPrepThreshold * 0.75 ? "MASTER_PREP_WATCH" : "NONE";
        }
        #endregion

        #region V1X research context
        // Big trades of the last v1xEventSequenceLookbackBars snapshots: dominant side, its volume and a score.
        private string V1XBTSequenceState(BarOfSnapshot snap, out double score, out int side, out double volume)
        {
            // The outputs start at zero, so every early return leaves them defined.
            score = 0.0; side = 0; volume = 0.0;
            if (snap == null || snapshots == null)
                return "BTSEQ_NA";
            double threshold = Math.Max(1, BigTradeMinVolume);
            double buyVol = 0.0, sellVol = 0.0;
            int buyCount = 0, sellCount = 0;
            // The window covers this bar and the lookback - 1 bars before it; only prints at or
            // above BigTradeMinVolume (at least 1) are counted.
            for (int i = snap.BarIndex; i > snap.BarIndex - Math.Max(1, v1xEventSequenceLookbackBars); i--)
            {
                BarOfSnapshot s;
                if (!snapshots.TryGetValue(i, out s) || s == null || s.TapeEvents == null) continue;
                foreach (TapeEvent ev in s.TapeEvents)
                {
                    if (ev == null || ev.Volume < threshold) continue;
                    // Prints with side 0 are ignored.
                    if (ev.Side > 0) { buyVol += ev.Volume; buyCount++; }
                    else if (ev.Side < 0) { sellVol += ev.Volume; sellCount++; }
                }
            }
            if (buyCount + sellCount == 0)
                return "BTSEQ_NONE";
            // A side wins only with more than 1.5 times the other side's volume: buy 300 against
            // sell 180 is a buy (300 > 270), while 250 against 200 is mixed.
            side = buyVol > sellVol * 1.5 ? 1 : sellVol > buyVol * 1.5 ? -1 : 0;
            volume = side > 0 ? buyVol : side < 0 ? sellVol : buyVol + sellVol;
            int count = side > 0 ? buyCount : side < 0 ? sellCount : buyCount + sellCount;
            // The score is 15 per counted print plus 10 per threshold multiple of volume, capped
            // at 100. Three buy prints totalling 150 with a threshold of 50 give 45 + 30 = 75,
            // labelled BTSEQ_BUY_STACKED.
            score = Math.Min(100.0, count * 15.0 + volume / threshold * 10.0);
            if (side == 0) return "BTSEQ_MIXED";
            return (side > 0 ? "BTSEQ_BUY" : "BTSEQ_SELL") + (count >= 3 ? "_STACKED" : "");
        }

        // Swing, structure, three-drive, delta efficiency, accept/reject, event sequences, liquidity trap,
        // auction rotation, edge memory and time context of a closed bar, for the research writer and the context.
        private void V1XUpdateResearchContext(BarOfSnapshot snap)
        {
            if (!v1xEnableResearchCoreExpansion || snap == null || unifiedContext == null || TickSize <= 0)
                return;
            V1XResearchContext x = new V1XResearchContext();
            UnifiedMarketContext c = unifiedContext;
            int bar = snap.BarIndex;

            // The swing range comes from earlier bars only, at least 2 of them. MinValue and
            // MaxValue remain when no earlier snapshot was found.
            double swingHigh = double.MinValue, swingLow = double.MaxValue;
            for (int i = bar - 1; i >= bar - Math.Max(2, v1xSwingLookbackBars); i--)
            {
                BarOfSnapshot s;
                if (!V194TrySnapshot(i, out s)) continue;
                swingHigh = Math.Max(swingHigh, s.High);
                swingLow = Math.Min(swingLow, s.Low);
            }
            if (swingHigh > double.MinValue)
            {
                double range = Math.Max(TickSize, swingHigh - swingLow);
                double pos = (snap.Close - swingLow) / range;
                // A poke past a swing extreme that closes back inside is a FAIL, and a close
                // beyond it is a BREAK. Inside the range, the top 20% is HIGH_HOLD, the bottom 20%
                // is LOW_HOLD, and the rest is MID.
                x.SwingState = snap.High > swingHigh ? (snap.Close < swingHigh ? "SWING_HIGH_FAIL" : "SWING_BREAK_UP")
                    : snap.Low < swingLow ? (snap.Close > swingLow ? "SWING_LOW_FAIL" : "SWING_BREAK_DOWN")
                    : pos >= 0.8 ? "SWING_HIGH_HOLD" : pos <= 0.2 ? "SWING_LOW_HOLD" : "SWING_MID";
                // The score grows with distance from mid-range: a position of 0.9 gives 0.4 * 200
                // = 80.
                x.SwingScore = Math.Abs(pos - 0.5) * 200.0;
            }
            else { x.SwingState = "SWING_NA"; }

            double structHigh = double.MinValue, structLow = double.MaxValue;
            for (int i = bar - 1; i >= bar - Math.Max(4, v1xStructureLookbackBars); i--)
            {
                BarOfSnapshot s;
                if (!V194TrySnapshot(i, out s)) continue;
                structHigh = Math.Max(structHigh, s.High);
                structLow = Math.Min(structLow, s.Low);
            }
            // A close beyond the earlier structure range by v1xMinStructureBreakTicks scores 80.
            // Otherwise the V114 state is reused, scoring 60 when V250StructureSide gives it a
            // side and 20 when it does not.
            double minBreak = v1xMinStructureBreakTicks * TickSize;
            if (structHigh > double.MinValue && snap.Close >= structHigh + minBreak) { x.StructureState = "BOS_UP"; x.StructureScore = 80.0; }
            else if (structLow < double.MaxValue && snap.Close <= structLow - minBreak) { x.StructureState = "BOS_DOWN"; x.StructureScore = 80.0; }
            else { x.StructureState = c.V114StructureState ?? "NONE"; x.StructureScore = V250StructureSide(x.StructureState, "") != 0 ? 60.0 : 20.0; }

            int drivesUp = 0, drivesDown = 0;
            double lastHigh = double.NaN, lastLow = double.NaN;
            // The lookback is cut into chunks of at least 4 bars (lookback / 6). Each chunk whose
            // high beats the previous chunk's high extends drivesUp, and any other chunk resets it
            // to 0; lows work the same way. A lookback of 60 gives steps of 10 and 7 chunks; three
            // rising chunk highs at the end give THREE_DRIVE_UP with a score of 75.
            int step = Math.Max(4, v1xThreeDriveLookbackBars / 6);
            for (int i = bar - v1xThreeDriveLookbackBars; i <= bar; i += step)
            {
                double h = double.MinValue, l = double.MaxValue;
                for (int k = i; k < i + step && k <= bar; k++)
                {
                    BarOfSnapshot s;
                    if (!V194TrySnapshot(k, out s)) continue;
                    h = Math.Max(h, s.High);
                    l = Math.Min(l, s.Low);
                }
                // A chunk with no snapshot is skipped without breaking the streak.
                if (h == double.MinValue) continue;
                if (!double.IsNaN(lastHigh)) { drivesUp = h > lastHigh ? drivesUp + 1 : 0; drivesDown = l < lastLow ? drivesDown + 1 : 0; }
                lastHigh = h; lastLow = l;
            }
            x.ThreeDriveState = drivesUp >= 3 ? "THREE_DRIVE_UP" : drivesDown >= 3 ? "THREE_DRIVE_DOWN" : "NONE";
            x.ThreeDriveScore = Math.Min(100.0, Math.Max(drivesUp, drivesDown) * 25.0);

            double absDelta = Math.Abs(snap.Delta);
            double progress = (snap.Close - snap.Open) / TickSize * Math.Sign(snap.Delta);
            // Efficiency fails when delta reaches DeltaMinVolume but progress toward it stays
            // under v1xDeltaEffFailTicks. A failure scores 40 per multiple of the minimum, and a
            // pass scores 5 per tick of progress; both are capped at 100.
            bool effFail = absDelta >= Math.Max(1, DeltaMinVolume) && progress < v1xDeltaEffFailTicks;
            x.DeltaEfficiencyState = effFail ? (snap.Delta > 0 ? "DELTA_EFF_FAIL_BUY" : "DELTA_EFF_FAIL_SELL") : absDelta >= Math.Max(1, DeltaMinVolume) ? "DELTA_EFF_OK" : "DELTA_QUIET";
            x.DeltaEfficiencyScore = effFail ? Math.Min(100.0, absDelta / Math.Max(1, DeltaMinVolume) * 40.0) : Math.Min(100.0, Math.Max(0.0, progress) * 5.0);

            string edgeState = StrongestEdgeState ?? "NONE";
            x.AcceptRejectState = c.EdgeTag == "NO_EDGE" ? "NO_EDGE" : edgeState;
            // BROKEN scores 85, REJECTED or ACCEPTED scores 70, and any other state scores 30.
            x.AcceptRejectScore = edgeState == "REJECTED" || edgeState == "ACCEPTED" ? 70.0 : edgeState == "BROKEN" ? 85.0 : 30.0;

            double bts; int btsSide; double btsVol;
            x.BTSequenceState = V1XBTSequenceState(snap, out bts, out btsSide, out btsVol);
            x.BTSequenceScore = bts; x.BTSequenceSide = btsSide; x.BTSequenceVolume = btsVol;

            int absBuy = 0, absSell = 0;
            // A bar with strong delta that the V30 no-progress test flags counts as absorption by
            // the opposite side, so failed strong buying adds to absSell.
            for (int i = bar; i > bar - Math.Max(1, v1xEventSequenceLookbackBars); i--)
            {
                BarOfSnapshot s;
                if (!V194TrySnapshot(i, out s) || Math.Abs(s.Delta) < Math.Max(1, DeltaMinVolume)) continue;
                int aggression = s.Delta > 0 ? 1 : -1;
                if (HasNoProgressAgainstAggressionV30(s, aggression)) { if (aggression > 0) absSell++; else absBuy++; }
            }
            x.AbsSequenceSide = absBuy > absSell ? 1 : absSell > absBuy ? -1 : 0;
            x.AbsSequenceState = absBuy + absSell == 0 ? "ABSSEQ_NONE" : x.AbsSequenceSide > 0 ? "ABSSEQ_BUY_ABSORB" : x.AbsSequenceSide < 0 ? "ABSSEQ_SELL_ABSORB" : "ABSSEQ_MIXED";
            x.AbsSequenceScore = Math.Min(100.0, Math.Max(absBuy, absSell) * 25.0);

            // A trap needs a poke beyond the earlier swing, a close back inside, and delta in the
            // direction of the poke. Trapped longs give side -1 and trapped shorts +1, scoring 50
            // plus 20 per multiple of DeltaMinVolume, up to 100.
            bool trapLongs = swingHigh > double.MinValue && snap.High > swingHigh && snap.Close < swingHigh && snap.Delta > 0;
            bool trapShorts = swingLow < double.MaxValue && snap.Low < swingLow && snap.Close > swingLow && snap.Delta < 0;
            x.LiquidityTrapSide = trapLongs ? -1 : trapShorts ? 1 : 0;
            x.LiquidityTrapState = trapLongs ? "TRAP_LONGS_ABOVE_HIGH" : trapShorts ? "TRAP_SHORTS_BELOW_LOW" : "NONE";
            x.LiquidityTrapScore = x.LiquidityTrapSide == 0 ? 0.0 : Math.Min(100.0, 50.0 + absDelta / Math.Max(1, DeltaMinVolume) * 20.0);

            // Rotation needs both value-area edges. Above VAH or below VAL sets a side; inside,
            // the close against the POC picks which edge it rotates toward.
            double vah = ProfileLevelPrice(currentDay, LevelKind.VAH), val = ProfileLevelPrice(currentDay, LevelKind.VAL), poc = ProfileLevelPrice(currentDay, LevelKind.POC);
            if (!double.IsNaN(vah) && !double.IsNaN(val))
            {
                x.AuctionRotationSide = snap.Close > vah ? 1 : snap.Close < val ? -1 : 0;
                x.AuctionRotationState = snap.Close > vah ? "ABOVE_VALUE" : snap.Close < val ? "BELOW_VALUE" : snap.Close >= poc ? "ROTATE_TO_VAH" : "ROTATE_TO_VAL";
                // The score is the close's distance from the POC as a percent of the value-area
                // width: POC 100, VAH 102, VAL 98 and close 101 give 25.
                x.AuctionRotationScore = Math.Min(100.0, Math.Abs(snap.Close - poc) / Math.Max(TickSize, vah - val) * 100.0);
            }
            else { x.AuctionRotationState = "VALUE_NA"; }

            // The memory state joins the touch count and state of the strongest edge, and its
            // freshness is the score.
            x.EdgeMemoryState = strongestEdgeState == null ? "EDGE_MEMORY_NA" : "TOUCHES_" + strongestEdgeState.Touches.ToString(CultureInfo.InvariantCulture) + "_" + strongestEdgeState.State;
            x.EdgeMemoryScore = strongestEdgeState == null ? 0.0 : strongestEdgeState.FreshnessScore;

            TimeSpan tod = V356GCanonicalEastern(snap.Time).TimeOfDay;
            // Phase starts are inclusive, so exactly 10:30:00 counts as MIDDAY and exactly
            // 16:00:00 as AFTER_HOURS.
            x.TimeContextState = tod < new TimeSpan(9, 30, 0) ? "PRE_OPEN" : tod < new TimeSpan(10, 30, 0) ? "OPEN_DRIVE" : tod < new TimeSpan(14, 0, 0) ? "MIDDAY" : tod < new TimeSpan(16, 0, 0) ? "CLOSE_SESSION" : "AFTER_HOURS";
            x.TimeContextScore = x.TimeContextState == "OPEN_DRIVE" || x.TimeContextState == "CLOSE_SESSION" ? 70.0 : x.TimeContextState == "MIDDAY" ? 40.0 : 25.0;

            // The composite is the plain mean of the eleven part scores, with every part weighted
            // equally.
            x.CompositeScore = (x.SwingScore + x.StructureScore + x.ThreeDriveScore + x.DeltaEfficiencyScore + x.AcceptRejectScore
                + x.BTSequenceScore + x.AbsSequenceScore + x.LiquidityTrapScore + x.AuctionRotationScore + x.EdgeMemoryScore + x.TimeContextScore) / 11.0;
            // The research key joins five of the states with '|'.
            x.ResearchKey = x.StructureState + "|" + x.AcceptRejectState + "|" + x.BTSequenceState + "|" + x.AbsSequenceState + "|" + x.TimeContextState;
            // The full object is stored here, with fields such as swing, three-drive and time
            // context that are not copied onto unifiedContext below.
            v1xLastContext = x;

            c.V1XStructureState = x.StructureState;
            c.V1XAcceptanceRejectState = x.AcceptRejectState;
            c.V1XBTSequenceState = x.BTSequenceState; c.V1XBTSequenceScore = x.BTSequenceScore; c.V1XBTSequenceSide = x.BTSequenceSide; c.V1XBTSequenceVolume = x.BTSequenceVolume;
            c.V1XAbsSequenceState = x.AbsSequenceState; c.V1XAbsSequenceScore = x.AbsSequenceScore; c.V1XAbsSequenceSide = x.AbsSequenceSide;
            c.V1XLiquidityTrapState = x.LiquidityTrapState; c.V1XLiquidityTrapScore = x.LiquidityTrapScore; c.V1XLiquidityTrapSide = x.LiquidityTrapSide;
            c.V1XAuctionRotationState = x.AuctionRotationState; c.V1XAuctionRotationScore = x.AuctionRotationScore; c.V1XAuctionRotationSide = x.AuctionRotationSide;
        }
        #endregion
    }
}
