/*
 * Keeps per-order MBO lifecycle records up to date on each realtime bar, scores long and short
 * order-book impact for a bar, and builds per-level order cells and level scores for the book
 * display. V292UpdateLifecycleOnBar walks a lifecycle snapshot: it counts price touches, moves
 * finished icebergs to exhausted, and marks icebergs as trapped when price closes through them. It
 * then prunes old entries from v291MboLifecycle and v291SyntheticLevels. V296ResolveBestMboImpact
 * runs V296EvaluateMboImpactSide once for each side and writes the higher-scoring result back into
 * the feature snapshot. The order-cell and level-score helpers turn a book row's orders and flags
 * into display lists and 0-100 scores.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        private void V292UpdateLifecycleOnBar()
        {
            // The method does nothing unless it is on the primary series, in realtime, on a valid
            // bar, with a positive tick size.
            if (BarsInProgress != 0 || State != State.Realtime || CurrentBar < 0 || TickSize <= 0) return;
            DateTime now = DateTime.UtcNow;
            double high = High[0], low = Low[0], close = Close[0];
            foreach (V292MboLifecycleState s in V30LifeSnap(0))
            {
                if (s == null) continue;
                // A touch counts when the bar's range comes within a quarter tick of the order
                // price, for example TickSize 0.25 and price 100 with a bar low of 100.05, which
                // is at most 100.0625. LastTouchBar stops repeated calls on the same bar from
                // counting the touch again.
                if (s.CurrentPrice > 0 && low <= s.CurrentPrice + TickSize * 0.25d && high >= s.CurrentPrice - TickSize * 0.25d && s.LastTouchBar != CurrentBar) { s.TouchCount++; s.LastTouchBar = CurrentBar; }
                V308UpdateBrokenIce(s, now, close);
                // Trapped records still get the broken-ice update above but are not checked again.
                // Past the next line, only exact-refill, aggressive or synthetic icebergs go on.
                if (s.IsTrapped) continue;
                if (!s.IsExactRefillIceberg && !s.IsAggressiveIceberg && !s.IsSyntheticIceberg) continue;
                // A record that is no longer working and is still DONE becomes EXHAUSTED once more
                // than two seconds have passed since CompletedUtc. Because the state changes, the
                // IE pulse is emitted only once.
                if (!s.IsWorking && s.State == "DONE" && (now - s.CompletedUtc).TotalSeconds > 2.0) { s.State = "EXHAUSTED"; V308EmitIceLifecyclePulse(s, "IE", now, "ICE_EXHAUSTED"); }
                // A bid-side iceberg is trapped when price closes at least V292TrappedBreakTicks
                // ticks (minimum 1) below it. For example, price 100, 2 ticks and TickSize 0.25
                // give a close of 99.5 or lower. The sell side mirrors this above the price.
                bool buy = s.Side > 0 && close <= s.CurrentPrice - Math.Max(1, V292TrappedBreakTicks) * TickSize;
                bool sell = s.Side < 0 && close >= s.CurrentPrice + Math.Max(1, V292TrappedBreakTicks) * TickSize;
                if (!buy && !sell) continue;
                s.IsTrapped = true; s.State = "TRAPPED"; v291TrappedIcebergsDetected++; V292UpdateLifecycleClass(s);
                // The pulse points opposite the failed iceberg's side, and its score is never
                // below 72.
                V292AddPulse("TI", buy ? -1 : 1, s.CurrentPrice, Math.Max(72, s.Score), s.ConsumedVolume, s.OrderId, buy ? "BUY_ICEBERG_FAILED" : "SELL_ICEBERG_FAILED", now);
            }
            V308UpdateStopChainOutcomes(now, close);
            // Completed records older than the retention window (at least 10 seconds) are removed,
            // at most 500 per call. Keys are copied to a list first so the dictionary is not
            // changed while it is being enumerated.
            DateTime lifeCut = now.AddSeconds(-Math.Max(10, V292LifecycleRetentionSeconds));
            foreach (string k in v291MboLifecycle.Where(x => x.Value != null && !x.Value.IsWorking && x.Value.CompletedUtc != DateTime.MinValue && x.Value.CompletedUtc < lifeCut).Select(x => x.Key).Take(500).ToList()) v291MboLifecycle.Remove(k);
            // Synthetic levels expire after four windows, with the window floored at 100 ms, so a
            // 250 ms window keeps them for 1 second. Null entries are dropped too.
            DateTime synCut = now.AddMilliseconds(-Math.Max(100, V292SyntheticIcebergWindowMs) * 4d);
            foreach (string k in v291SyntheticLevels.Where(x => x.Value == null || x.Value.LastExecutionUtc < synCut).Select(x => x.Key).Take(500).ToList()) v291SyntheticLevels.Remove(k);
        }

        /// <summary>
        /// If minValue is greater than maxValue, the result is always minValue.
        /// </summary>
        private double V296Clamp(double value, double minValue, double maxValue)
        { return Math.Max(minValue, Math.Min(maxValue, value)); }

        /// <summary>
        /// Scores one side, 1 for long and -1 for short, through a chain of gates. The first gate
        /// that fails sets Reason and returns. Qualified is set only at the very end, when the
        /// capped score reaches the composite floor.
        /// </summary>
        private V296MboImpactResult V296EvaluateMboImpactSide(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side, bool nearEdge)
        {
            V296MboImpactResult result = new V296MboImpactResult();
            result.Side = side;
            if (snap == null || f == null || side == 0 || TickSize <= 0 ||
                !f.MboAvailable || !f.MboHealthy || !f.MboDecisionEligible)
            { result.Reason = "DATA_NOT_ELIGIBLE"; return result; }
            double buyScore, sellScore; string contextReason;
            V301GetBookContextScores(side, snap.Close, out buyScore, out sellScore, out contextReason);
            // Book context settles the location only when unified context is enabled, buyScore is
            // at least 72, and buyScore leads sellScore by V304MinimumBookLocationLead (a negative
            // lead is treated as 0).
            bool contextResolvesLocation = V301UseUnifiedBookContextForMbo && buyScore >= 72.0 && buyScore >= sellScore + Math.Max(0.0, V304MinimumBookLocationLead);
            bool importantLocation = nearEdge || contextResolvesLocation;
            if (V296RequireImportantLocation && !importantLocation)
            { result.Reason = "NO_IMPORTANT_LOCATION|" + contextReason; return result; }
            double barTicks = Math.Max(0.0, (snap.High - snap.Low) / TickSize);
            double signedRange = side * (snap.Close - snap.Open) / TickSize;
            // Close position within the bar, from 0 at the low to 1 at the high, with 0.5 for a
            // zero-range bar. For example, low 100, high 101 and close 100.75 give 0.75, which
            // supports long (0.62 or more) but not short (0.38 or less).
            double closeLocation = barTicks <= 0.0 ? 0.5 : V296Clamp((snap.Close - snap.Low) / Math.Max(TickSize, snap.High - snap.Low), 0.0, 1.0);
            bool closeSupports = side > 0 ? closeLocation >= 0.62 : closeLocation <= 0.38;
            double tickResponse = side > 0 ? Math.Max(0.0, (snap.Close - snap.Low) / TickSize) : Math.Max(0.0, (snap.High - snap.Close) / TickSize);
            // Response is the larger of the signed body and 55% of the distance from the adverse
            // extreme. For example, a long with open 100.25, close 100.75, low 100 and TickSize
            // 0.25 gives max(2, 3×0.55=1.65) = 2 ticks.
            double responseTicks = Math.Max(Math.Max(0.0, signedRange), tickResponse * 0.55);
            result.ResponseTicks = responseTicks;
            // For a long, aligned executions are ask-side and aligned refills are bid-side; a
            // short swaps them.
            long sideExec3s = side > 0 ? f.MboExecutedAsk3S : f.MboExecutedBid3S;
            long oppositeExec3s = side > 0 ? f.MboExecutedBid3S : f.MboExecutedAsk3S;
            long sideRefill3s = side > 0 ? f.MboRefillBid3S : f.MboRefillAsk3S;
            long oppositeRefill3s = side > 0 ? f.MboRefillAsk3S : f.MboRefillBid3S;
            long sideMove3s = side > 0 ? f.MboMoveAsk3S : f.MboMoveBid3S;
            bool tradePressureAligned = side * snap.Delta > 0.0;
            // Side executions must reach at least 1.15 times the opposite executions (and at least
            // 1), and there must also be 3 or more executions or a move. For example, 4 opposite
            // executions need 5 on this side.
            bool executedImmediacyResponse = sideExec3s >= Math.Max(1.0, oppositeExec3s * 1.15) && (sideExec3s >= 3 || sideMove3s > 0);
            // A hidden response needs opposite executions, side refills of at least 1.10 times the
            // opposite refills, and a close that supports the side.
            bool hiddenResponse = oppositeExec3s > 0 && sideRefill3s > 0 && sideRefill3s >= Math.Max(1.0, oppositeRefill3s * 1.10) && closeSupports;
            bool displayedCausalResponse = executedImmediacyResponse || hiddenResponse || (tradePressureAligned && closeSupports && responseTicks >= Math.Max(1, V296MinimumResponseTicks));

            double alignedEvidence = 0.0, opposingEvidence = 0.0, strongest = 0.0;
            double primaryDriverWeightedScore = 0.0; string primaryDriver = "MBO";
            int components = 0, reversalVotes = 0, continuationVotes = 0; List<string> tags = new List<string>();
            // Events with side 0, or scoring below V296MinimumEventComponentScore (at least 1),
            // are ignored, and the weight is floored at V410PaceQuietSecFrac. Aligned events add
            // evidence, count as a component and tag, and cast a reversal or continuation vote.
            // They can also become the primary driver, subject to the static-wall block and the
            // tier lock. Opposite-side events only add to opposing evidence.
            Action<string, int, double, bool, double> addEvidence = delegate(string tag, int eventSide, double eventScore, bool reversal, double weight)
            {
                if (eventSide == 0 || eventScore < Math.Max(1.0, V296MinimumEventComponentScore)) return;
                double weighted = eventScore * Math.Max(V410PaceQuietSecFrac, weight);
                if (eventSide == side)
                {
                    alignedEvidence += weighted; strongest = Math.Max(strongest, eventScore); int tier = V305MboDriverTier(tag);
                    // Static visible wall/edge evidence can rank a level but may be kept from becoming the primary driver.
                    bool staticVisibleWallDriver = tag == "EW" || tag == "WB";
                    if ((!V304BlockStaticWallAsPrimaryDriver || !staticVisibleWallDriver) && (!V305ApplyMboDriverTierLock || tier <= 2) && weighted > primaryDriverWeightedScore)
                    { primaryDriverWeightedScore = weighted; primaryDriver = tag; }
                    components++; tags.Add(tag);
                    if (reversal) reversalVotes++; else continuationVotes++;
                }
                else opposingEvidence += weighted;
            };
            // The primary driver is replaced only by a strictly larger weighted score, so on a tie
            // the earlier call in this sequence keeps the role.
            addEvidence("RF", f.MboRefillSide, f.MboRefillScore, true, 1.00);
            addEvidence("PA", f.MboPassiveAbsorptionSide, f.MboPassiveAbsorptionScore, true, 1.06);
            addEvidence("IB", f.MboIcebergSide, f.MboIcebergScore, true, 1.08);
            addEvidence("TI", f.MboTrappedIcebergSide, f.MboTrappedIcebergScore, true, 1.04);
            if (V308UseEpisodeDriversInMboImpact && f.MboIceLifecycleSide != 0)
            {
                string iceTag = V308IceDriverTag(f.MboIceLifecycleCode);
                addEvidence(iceTag, f.MboIceLifecycleSide, f.MboIceLifecycleScore, V308LifecycleVoteIsReversal(f.MboIceLifecycleCode), (iceTag == "IE" || iceTag == "IC") ? 0.88 : 1.03);
            }
            if (V308UseEpisodeDriversInMboImpact)
            {
                addEvidence("STI", f.MboStopIntoIceSide, f.MboStopIntoIceScore, true, 1.12);
                addEvidence("BI", f.MboBrokenIceSide, f.MboBrokenIceScore, false, 1.03);
            }
            addEvidence("FR", f.MboFrontRunSide, f.MboFrontRunScore, true, 0.92);
            // The spoof side is negated, so spoofing on one side counts as evidence for the other
            // side.
            addEvidence("SF", -f.MboSpoofSide, f.MboSpoofScore, true, 0.82);
            addEvidence("AG", f.MboAggressiveOrderSide, f.MboAggressiveOrderScore, false, V410PartialShare);
            addEvidence("AIB", f.MboAggressiveIcebergSide, f.MboAggressiveIcebergScore, false, 1.00);
            addEvidence("QD", f.MboQueueDepletionSide, f.MboQueueDepletionScore, false, 1.00);
            addEvidence("QS", f.MboQueueSweepSide, f.MboQueueSweepScore, false, 1.04);
            if (V308UseEpisodeDriversInMboImpact)
            {
                addEvidence("SC", f.MboStopChainSide, f.MboStopChainScore, false, 0.74);
                addEvidence("SH", f.MboStopHoldSide, f.MboStopHoldScore, false, 1.05);
            }
            addEvidence("PS", f.MboPullStackSide, f.MboPullStackScore, false, 0.82);
            addEvidence("VQ", f.MboVacuumSide, f.MboVacuumScore, false, 0.86);
            addEvidence("HT", f.MboHftSide, f.MboHftScore, false, 0.72);
            addEvidence("BT", f.MboBigTradeSide, f.MboBigTradeScore, false, 0.80);
            addEvidence("FL", f.MboFlipSide, f.MboFlipScore, false, 0.80);
            // With V296SuppressStaticWallOnly on, edge-wall and wall-bias evidence is added only
            // after a causal response, at least one earlier component and some 3-second execution
            // or refill activity. In that mode they can never be the only evidence.
            bool staticWallEventExists = displayedCausalResponse && components > 0 && (sideExec3s + oppositeExec3s + oppositeRefill3s + sideRefill3s) > 0;
            if (!V296SuppressStaticWallOnly || staticWallEventExists)
            { addEvidence("EW", f.MboEdgeWallSide, f.MboEdgeWallScore, false, 0.55); addEvidence("WB", f.MboWallBiasSide, f.MboWallBiasScore, false, 0.38); }
            // Aligned queue imbalance above 0.10 adds up to 20, so 0.30 adds 11.4. Imbalance below
            // -0.12 adds up to 24 of opposing evidence. Values in between add nothing, and this
            // never counts as a component.
            double replayImbalance = side * f.MboQueueImbalance; if (replayImbalance > 0.10) alignedEvidence += Math.Min(20.0, replayImbalance * 38.0); else if (replayImbalance < -0.12) opposingEvidence += Math.Min(24.0, -replayImbalance * 40.0);

            result.Components = components; result.ReversalVotes = reversalVotes; result.ContinuationVotes = continuationVotes;
            result.StrongestEventScore = strongest; result.PrimaryDriver = primaryDriver; result.PrimaryDriverScore = primaryDriverWeightedScore; result.PrimaryDriverTier = V305MboDriverTier(primaryDriver); result.OpposingScore = V296Clamp(opposingEvidence, 0.0, 100.0);
            // The gates run in this order: tier lock, component count (an elite single event can
            // stand in), two-sided contradiction, price response, then the tier-2 second-component
            // rule.
            if (V305ApplyMboDriverTierLock && result.PrimaryDriverTier > 2) { result.Reason = "NO_QUALIFIED_PRIMARY_DRIVER"; return result; }
            bool eliteSingle = V296AllowSingleEliteEvent && strongest >= V296SingleEliteMinimumScore && (!V305ApplyMboDriverTierLock || result.PrimaryDriverTier == 1);
            if (components < Math.Max(1, V296MinimumAlignedComponents) && !eliteSingle) { result.Reason = "INSUFFICIENT_COMPONENTS"; return result; }
            // A contradiction needs opposing evidence above the configured maximum and at least
            // 70% of the aligned evidence.
            if (opposingEvidence > V296MaximumOpposingEvidence && opposingEvidence >= alignedEvidence * 0.70) { result.Reason = "TWO_SIDED_CONTRADICTION"; return result; }
            if (responseTicks < Math.Max(0, V296MinimumResponseTicks) || !closeSupports || !displayedCausalResponse) { result.Reason = "NO_CAUSAL_PRICE_RESPONSE"; return result; }
            if (V305ApplyMboDriverTierLock && result.PrimaryDriverTier == 2 && components < 2) { result.Reason = "TIER_B_NEEDS_SECOND_COMPONENT"; return result; }
            // Adds 7 points for each component beyond the first, capped by V410BtMinLots; for
            // example, 3 components give 14.
            double sign = Math.Min(V410BtMinLots, Math.Max(0, components - 1) * 7.0);
            double locationBonus = nearEdge ? 13.0 : (contextResolvesLocation ? 10.0 : 0.0);
            double responseBonus = Math.Min(V410BtMinLots, responseTicks * 2.35);
            double mechanismBonus = hiddenResponse || executedImmediacyResponse ? 9.0 : 5.0;
            double replayBonus = Math.Min(8.0, Math.Max(0, f.MboCoverageLevels) * 0.45 + Math.Max(0.0, f.MboParityScore) * 4.0);
            double mboOpposingDecay = Math.Min(V353SameSideEpisodeTicks, opposingEvidence * 0.15);
            // The native bonus counts only buyScore above V355DMinNativeConfidence, weighted and
            // capped at V410BtMinLots minus 10 (not below 0).
            double nativeImpactBonus = Math.Min(Math.Max(0.0, V410BtMinLots - 10.0), Math.Max(0.0, buyScore - V355DMinNativeConfidence) * V354ImpactWeight);
            double mboLocationPenalty = Math.Min(12.0, Math.Max(0.0, sellScore - buyScore) * 0.16);
            double raw = strongest * 0.40 + sign + locationBonus + responseBonus + mechanismBonus + replayBonus + nativeImpactBonus - mboOpposingDecay - mboLocationPenalty;
            // The raw sum is not clamped here; V305CapMboScore receives it together with tier,
            // components, response and opposing score.
            result.Score = V305CapMboScore(raw, result.PrimaryDriverTier, components, responseTicks, result.OpposingScore);
            // MBO_R needs reversal votes to strictly exceed continuation votes; a tie gives MBO_C.
            result.Code = reversalVotes > continuationVotes ? "MBO_R" : "MBO_C";
            result.Reason = result.Code + "|K=" + components.ToString() + "|R=" + responseTicks.ToString("0.0", CultureInfo.InvariantCulture) + "|EV=" + strongest.ToString("0", CultureInfo.InvariantCulture) + "|OP=" + result.OpposingScore.ToString("0", CultureInfo.InvariantCulture) + "|" + contextReason + "|DRV=" + primaryDriver + "|" + (tags.Count == 0 ? "NONE" : string.Join("+", tags.Distinct()));
            double compositeFloor = V304EffectiveMboScoreFloor();
            bool iceDriverComposite = tags.Contains("STI") || tags.Contains("BI") || tags.Contains("SH");
            // Stop-into-ice, broken-ice and stop-hold drivers can only lower the floor, and never
            // below 68.
            if (V308UseEpisodeDriversInMboImpact && iceDriverComposite) compositeFloor = Math.Min(compositeFloor, Math.Max(68.0, V308StopIceCompositeFloor));
            // The watch floor is at most compositeFloor - 0.10, so the watch band is [watchFloor,
            // compositeFloor) and a watch result is never qualified.
            double watchFloor = Math.Min(compositeFloor - 0.10, Math.Max(68.0, V305MboWatchScoreFloor));
            bool watchComponentContract = !V305RequireTwoComponentsForWatch || components >= 2 || (result.PrimaryDriverTier == 1 && eliteSingle);
            result.WatchQualified = result.Score >= watchFloor && result.Score < compositeFloor && watchComponentContract && result.PrimaryDriverTier <= 2;
            if (result.Score < compositeFloor) { result.Reason = (result.WatchQualified ? "WATCH_COMPOSITE_" : "LOW_COMPOSITE_") + compositeFloor.ToString("0", CultureInfo.InvariantCulture) + "|" + result.Reason; return result; }
            result.Qualified = true;
            return result;
        }
        private bool V296NearImportantEdge()
        {
            // With V283MboEventNearEdgeTicks set to 1, the threshold becomes 2 ticks, because
            // Math.Max floors it there. A NaN distance or a NO_EDGE tag never counts as near.
            return unifiedContext != null &&
                   unifiedContext.EdgeTag != "NO_EDGE" &&
                   !double.IsNaN(unifiedContext.EdgeDistanceTicks) &&
                   Math.Abs(unifiedContext.EdgeDistanceTicks) <= Math.Max(2, V283MboEventNearEdgeTicks);
        }

        private V296MboImpactResult V296ResolveBestMboImpact(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            bool nearEdge = V296NearImportantEdge();
            V296MboImpactResult longResult = V296EvaluateMboImpactSide(snap, f, 1, nearEdge);
            V296MboImpactResult shortResult = V296EvaluateMboImpactSide(snap, f, -1, nearEdge);
            // Both sides use the same nearEdge value. A tied score picks the long result, and it
            // is written back whether or not it qualified.
            V296MboImpactResult best = longResult.Score >= shortResult.Score ? longResult : shortResult;
            if (f != null)
            {
                f.MboImpactQualified = best.Qualified; f.MboImpactSide = best.Side; f.MboImpactScore = best.Score; f.MboImpactOpposingScore = best.OpposingScore;
                f.MboImpactComponents = best.Components; f.MboImpactResponseTicks = best.ResponseTicks; f.MboImpactCode = best.Code; f.MboImpactReason = best.Reason;
            }
            return best;
        }

        private bool V299IsSpecialOrder(V292MboOrderCellSnapshot x)
        {
            return x != null && (x.IsReload || x.IsIceberg || x.IsAggressiveIceberg || x.IsTrappedIceberg || x.IsSyntheticIceberg || x.IsAggressiveOrder || x.IsFlip || x.IsSpoof || x.IsExtreme);
        }

        private void V299PrepareOrderCells(V224BookLevelSnapshot row)
        {
            if (row == null) return;
            row.DisplayOrders.Clear(); row.DisplayedOrderVolume = 0; row.DisplayedOrderCount = 0; row.HiddenOrderVolume = 0; row.HiddenOrderCount = 0;
            // The totals are reset before this early return, so rows that are not exact, or have
            // no orders, end up with empty cells and zero totals.
            if (!row.IsMboExact || row.Orders == null || row.Orders.Count == 0) return;
            // Orders are walked in queue order; each is either displayed or counted as hidden volume.
            foreach (V292MboOrderCellSnapshot o in row.Orders.OrderBy(x => x == null ? int.MaxValue : x.QueueRank))
            {
                if (o == null || o.Quantity <= 0) continue;
                // In strict mode, special orders below the minimum lot size are excluded like any
                // other order.
                bool regularResolved = o.Quantity >= Math.Max(1, V295MinDisplayedOrderVolume);
                bool include = V303StrictMinimumLotCells ? regularResolved : (regularResolved || (V295AlwaysShowSpecialOrders && V299IsSpecialOrder(o)));
                // Mode 1 keeps queue ranks 1-10 plus large, extreme or special orders. Mode 2
                // keeps ranks 1-6 plus extreme or special orders. Other modes add no filter.
                if (include && V292MboDisplayMode == 1)
                    include = o.QueueRank <= 10 || o.IsLarge || o.IsExtreme || (V299IsSpecialOrder(o) && (!V303StrictMinimumLotCells || regularResolved));
                else if (include && V292MboDisplayMode == 2) include = o.QueueRank <= 6 || o.IsExtreme || (V299IsSpecialOrder(o) && (!V303StrictMinimumLotCells || regularResolved));
                // The count is capped at V295MaxDisplayedOrdersPerLevel (at least 1). Filtered or
                // overflow orders become hidden, so displayed plus hidden covers every order with
                // a positive quantity.
                if (include && row.DisplayOrders.Count < Math.Max(1, V295MaxDisplayedOrdersPerLevel)) { row.DisplayOrders.Add(o); row.DisplayedOrderVolume += Math.Max(0, o.Quantity); row.DisplayedOrderCount++; }
                else { row.HiddenOrderVolume += Math.Max(0, o.Quantity); row.HiddenOrderCount++; }
            }
        }

        private double V299TargetScore(V224BookLevelSnapshot row, long sideMaxVolume)
        {
            if (row == null || row.Volume <= 0) return 0.0;
            // The volume term grows with the square root of the row's share of the side maximum;
            // half the maximum gives 0.707 × V355DLowImpactScore. The quality term is capped at
            // V353SameSideEpisodeTicks. Flags then add points, spoof risk subtracts, and the
            // result is clamped to 0-100.
            double score = V355DLowImpactScore * Math.Sqrt(Math.Min(1.0, row.Volume / Math.Max(1.0, sideMaxVolume))) + Math.Min(V353SameSideEpisodeTicks, Math.Max(0.0, row.Quality) * 0.24);
            if (row.IsMboExact) score += 5.0;
            if (row.IsWall) score += 12.0;
            if (row.IsEdgeWall) score += 12.0;
            if (row.IsReload) score += 10.0;
            if (row.IsSticky) score += 6.0;
            if (row.IsLargeOrderWall) score += 7.0;
            if (row.IsClusterWall) score += 5.0;
            if (row.IcebergOrderCount > 0) score += 10.0;
            if (row.AggressiveIcebergOrderCount > 0) score += 8.0;
            if (row.TrappedIcebergOrderCount > 0) score += 10.0;
            if (row.FrontRunScore >= V292FrontRunMinScore) score += 7.0;
            if (row.IsSpoofRisk) score -= V356DMboSameSideEpisodeTicks;
            return Math.Max(0, Math.Min(100, score));
        }

        private double V301ComputeUnifiedLevelPriority(V224BookLevelSnapshot row)
        {
            if (row == null || row.Volume <= 0) return 0.0;
            double score = 0.0;
            // These terms read DisplayOrders, which V299PrepareOrderCells fills; rows with no
            // display orders get no order-based points.
            long maxOrder = row.DisplayOrders == null || row.DisplayOrders.Count == 0 ? 0 : row.DisplayOrders.Max(x => x == null ? 0 : x.Quantity);
            int orderCount = row.DisplayOrders == null ? 0 : row.DisplayOrders.Count;
            long displayedVol = row.DisplayOrders == null ? 0 : row.DisplayOrders.Sum(x => x == null ? 0 : Math.Max(0, x.Quantity));
            if (orderCount > 0)
            {
                // For example, 3 orders totalling 100 lots give 12+9+18=39, which is capped to 34.
                // A largest order of 25 gives 20, which is capped to 18.
                score += Math.Min(34.0, 12.0 + orderCount * 3.0 + Math.Sqrt(Math.Max(0, displayedVol)) * 1.8);
                score += Math.Min(18.0, Math.Sqrt(Math.Max(0, maxOrder)) * 4.0);
            }
            if (row.IsEdgeWall) score += V353SameSideEpisodeTicks;
            else if (row.IsWall) score += 16.0;
            if (row.IsLargeOrderWall) score += 8.0;
            if (row.IsReload) score += 18.0;
            // Only the strongest iceberg kind counts: trapped, then aggressive, then regular or
            // synthetic.
            if (row.TrappedIcebergOrderCount > 0) score += V353SameSideEpisodeTicks;
            else if (row.AggressiveIcebergOrderCount > 0) score += 21.0;
            else if (row.IcebergOrderCount > 0 || row.SyntheticIcebergOrderCount > 0) score += 19.0;
            if (row.FrontRunScore >= V292FrontRunMinScore) score += 10.0;
            if (row.IsVacuum) score += 10.0;
            if (row.IsClusterWall) score += 4.0;
            if (row.IsSticky) score += 3.0;
            if (row.IsMboExact) score += 4.0;
            // Within 12 ticks adds 8; otherwise, within V354LowImpact ticks adds 4.
            if (row.DistanceTicks <= 12.0) score += 8.0;
            else if (row.DistanceTicks <= V354LowImpact) score += 4.0;
            if (row.IsSpoofRisk) score -= 8.0;
            return Math.Max(0, Math.Min(100, score));
        }
    }
}
