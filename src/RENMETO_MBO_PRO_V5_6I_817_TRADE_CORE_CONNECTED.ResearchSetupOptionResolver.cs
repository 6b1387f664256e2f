/*
 * Scores candidate trade setups for one bar from a point-in-time edge context and a feature
 * snapshot, then records them per bar and writes the winning setup back onto the snapshot. A
 * shared edge bonus is computed once and added to every candidate's raw score. Each candidate is
 * passed to V238ConsiderSetup, and the running family, code, side, score and reason are threaded
 * through every call by ref. After the base candidates, the base-lane options are captured and two
 * additive research steps run, but a base winner with a nonzero side is restored. The two lanes
 * are then merged, sorted, run through vetoes and stored per bar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NinjaTrader.NinjaScript.Indicators
{
public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
{
    /// <summary>
    /// The context is resolved only when snap is non-null. The guard returns before the scratch
    /// list is reset, so on an early return the snapshot's setup fields and the per-bar stores keep
    /// their previous values.
    /// </summary>
    private void V238ResolveResearchSetup(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
    {
        var ctx = snap == null ? null : V238ResolvePointInTimeContext(snap, snap.BarIndex, true);
        if (snap == null || f == null || ctx == null || TickSize <= 0) return;

        // A fresh scratch list for each bar keeps a previous bar's options out of this bar's lane
        // filters below.
        v238ActiveSetupOptions = new List<V238SetupOption>();
        // A NaN distance becomes 1,000,000 ticks. The proximity term then adds nothing, and
        // ringOptions is false unless the near-edge setting is at least that large.
        double edgeDist = double.IsNaN(ctx.EdgeDistanceTicks) ? 1000000.0 : Math.Abs(ctx.EdgeDistanceTicks);
        // Every candidate block below requires ringOptions, so without a real edge tag within the
        // near-edge distance (at least 1 tick), no candidate is built in this method.
        bool ringOptions = !string.IsNullOrEmpty(ctx.EdgeTag) &&
                           ctx.EdgeTag != "NO_EDGE" &&
                           edgeDist <= Math.Max(1, V238SetupNearEdgeTicks);

        // Worked example with StructureWeight 1: EdgeScore 20 gives min(26, 20) = 20. A distance
        // of 4 ticks gives 10 - 2.2 = 7.8, and 3 clustered edges give min(6, 4) = 4. A first touch
        // adds 5, so the total is 36.8.
        double edge = Math.Min(26.0, Math.Max(0, ctx.EdgeScore) * V354StructureWeight) +
                      Math.Max(0.0, 10.0 - edgeDist * 0.55) +
                      Math.Min(6.0, Math.Max(0, ctx.EdgeClusterCount - 1) * 2.0) +
                      (ctx.V88FirstTouch ? 5.0 : 0.0);
        int htf = ctx.V221Htf15Side;
        int momentum = ctx.V221MomentumSide;
        int flow = ctx.V132FlowSide;
        int rejSide = ctx.V88RejectionSide;
        double rejScore = ctx.V88RejectionScore;
        // The feature's absorption side wins over the context's when it is nonzero. The score is
        // the largest of the three absorption strengths.
        int absSide = f.AbsorptionSide != 0 ? f.AbsorptionSide : ctx.AbsorptionSide;
        double absScore = Math.Max(f.AbsorptionScore, Math.Max(ctx.AbsorptionScore, ctx.V91AbsorptionChartStrength));
        // Counts only when speed quality is at least 1 and is capped at 8. For example, a speed
        // score of 120 gives 9.6, which is capped to 8.
        double marketSpeed = V238QualityAtLeast(f.MarketSpeedQuality, 1) ? Math.Min(8.0, f.MarketSpeedScore * 0.08) : 0.0;
        int acceptanceSide = ctx.V88AcceptanceSide;
        double acceptanceScore = ctx.V88AcceptanceScore;

        // These eligibility flags are computed once and reused when one event confirms another.
        // Each block also re-checks eligibility for its own event.
        bool rejEventAllowed = V239EventEligible("REJ", f, 1);
        bool absEventAllowed = V239EventEligible("ABS", f, 1);
        bool trapEventAllowed = V239EventEligible("TRAP", f, 1);
        bool imbEventAllowed = V239EventEligible("IMB", f, 1);
        bool dlEventAllowed = V239EventEligible("DL", f, 1);
        // Zeroing rejection and absorption when they are ineligible removes their alignment
        // bonuses and their reaction-side fallbacks from every block below.
        if (!rejEventAllowed) { rejSide = 0; rejScore = 0; }
        if (!absEventAllowed) { absSide = 0; absScore = 0; }

        // If no candidate is offered, or none is kept, the final setup fields written at the end
        // keep these NONE and zero values.
        string family = "NONE", code = "NONE", reason = "NONE";
        int side = 0;
        double score = 0.0;

        // True absorption needs quality of at least 2. A proxy needs research proxies to be
        // allowed and an eligible rejection on the same side. The proxy weight is 0.34 instead of
        // 0.52.
        if (ringOptions && V239EventEligible("ABS", f, 1))
        {
            bool trueAbsReady = !f.AbsorptionIsProxy &&
                                V238QualityAtLeast(f.AbsorptionQuality, 2);
            bool proxyAbsReady = f.AbsorptionIsProxy && V239AllowProxyEventsInResearch &&
                                 rejEventAllowed && rejSide == f.AbsorptionSide;
            if (trueAbsReady || proxyAbsReady)
            {
                // Example: edge 36.8, with true absorption 80 giving 41.6, plus a same-side
                // rejection of 100 giving min(13, 15) = 13, and no trap. The raw score is 91.4.
                double raw = edge + f.AbsorptionScore * (trueAbsReady ? 0.52 : 0.34) +
                             (rejSide == f.AbsorptionSide ? Math.Min(13.0, rejScore * 0.15) : 0.0) +
                             (trapEventAllowed && f.TrapSide == f.AbsorptionSide ? Math.Min(10.0, f.TrapScore * 0.12) : 0.0);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "ABSORPTION_RECLAIM_RETEST", "ABR", f.AbsorptionSide, raw, (trueAbsReady ? "TRUE_ABSORPTION" : "ABSORPTION_PROXY_CONFIRMED") + "+EDGE_RECLAIM|" + f.AbsorptionTag);
            }
        }

        // Aggression failure is boosted by rejection and merged absorption on the same side. The
        // rejection bonus is capped at 12 and the absorption bonus at 10.
        if (ringOptions && V239EventEligible("AF", f, 1))
        {
            double raw = edge + f.AggressionFailureScore * 0.52 +
                         (rejSide == f.AggressionFailureSide ? Math.Min(12.0, rejScore * 0.14) : 0.0) +
                         (absSide == f.AggressionFailureSide ? Math.Min(10.0, absScore * 0.12) : 0.0);
            V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "AGGRESSION_FAILURE_AT_EDGE", "AFR", f.AggressionFailureSide, raw, "DELTA_EFFICIENCY_FAILURE+EDGE|" + f.AggressionFailureTag);
        }

        // CVD divergence uses the same capped rejection and absorption bonuses as aggression
        // failure, with a 0.50 weight on its own score.
        if (ringOptions && V239EventEligible("CVD", f, 1))
        {
            double raw = edge + f.CvdDivergenceScore * 0.50 +
                         (rejSide == f.CvdDivergenceSide ? Math.Min(12.0, rejScore * 0.14) : 0.0) +
                         (absSide == f.CvdDivergenceSide ? Math.Min(10.0, absScore * 0.12) : 0.0);
            V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "CVD_SWEEP_DIVERGENCE", "CVD", f.CvdDivergenceSide, raw, "CVD_SWEEP_DIVERGENCE+EDGE_REACTION|" + f.CvdDivergenceTag);
        }

        // Pull-stack gets flat +7 bonuses when momentum or flow agree with its side, on top of the
        // capped rejection bonus.
        if (ringOptions && V239EventEligible("PS", f, 1))
        {
            double raw = edge + f.PullStackScore * 0.44 +
                         (rejSide == f.PullStackSide ? Math.Min(10.0, rejScore * 0.12) : 0.0) +
                         (momentum == f.PullStackSide ? 7.0 : 0.0) +
                         (flow == f.PullStackSide ? 7.0 : 0.0);
            V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "PULL_STACK_EDGE_REACTION", "PSR", f.PullStackSide, raw, "TRUE_DOM_PULL_STACK+EDGE|" + f.PullStackTag);
        }

        if (ringOptions && V239EventEligible("VAC", f, 1))
        {
            // Continuation needs at least one of higher timeframe, momentum or flow to agree. Only
            // higher timeframe (+8) and momentum (+7) add points; flow only opens the gate.
            if (htf == f.LiquidityVacuumSide || momentum == f.LiquidityVacuumSide || flow == f.LiquidityVacuumSide)
            {
                double raw = edge + f.LiquidityVacuumScore * 0.46 + marketSpeed +
                             (htf == f.LiquidityVacuumSide ? 8.0 : 0.0) +
                             (momentum == f.LiquidityVacuumSide ? 7.0 : 0.0);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "LIQUIDITY_VACUUM_CONTINUATION", "LVC", f.LiquidityVacuumSide, raw, "TRUE_LIQUIDITY_VACUUM+ALIGNMENT|" + f.LiquidityVacuumTag);
            }
        }

        // The trap's absorption bonus scales by V354PersistenceWeight and is capped at 8.
        if (ringOptions && V239EventEligible("TRAP", f, 1))
        {
            double raw = edge + f.TrapScore * 0.55 +
                         (rejSide == f.TrapSide ? Math.Min(10.0, rejScore * 0.12) : 0.0) +
                         (absSide == f.TrapSide ? Math.Min(8.0, absScore * V354PersistenceWeight) : 0.0);
            V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "LIQUIDITY_TRAP_RECLAIM", "TRP", f.TrapSide, raw, "TRAP+EDGE+RECLAIM|" + f.TrapTag);
        }

        // Exhaustion mirrors the CVD weighting: 0.50 on its own score, with rejection and
        // absorption bonuses capped at 12 and 10.
        if (ringOptions && V239EventEligible("EXH", f, 1))
        {
            double raw = edge + f.ExhaustionScore * 0.50 +
                         (rejSide == f.ExhaustionSide ? Math.Min(12.0, rejScore * 0.14) : 0.0) +
                         (absSide == f.ExhaustionSide ? Math.Min(10.0, absScore * 0.12) : 0.0);
            V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "EXHAUSTION_EDGE_REVERSAL", "EXR", f.ExhaustionSide, raw, "EXHAUSTION+EDGE|" + f.ExhaustionTag);
        }

        if (ringOptions && V239EventEligible("TS", f, 1))
        {
            // The failed-auction reading trades against the sweep. Because && binds tighter than
            // ||, it needs either a rejection of at least V355DMinProxyConfidence or absorption of
            // at least 62 on the opposite side.
            int revSide = -f.TapeSweepSide;
            if (rejSide == revSide && rejScore >= V355DMinProxyConfidence || absSide == revSide && absScore >= 62)
            {
                double raw = edge + f.TapeSweepScore * 0.46 +
                             (rejSide == revSide ? Math.Min(13.0, rejScore * 0.15) : 0.0) +
                             (absSide == revSide ? Math.Min(V356DMboContinuationMaxResponseTicks, absScore * 0.13) : 0.0);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "TAPE_SWEEP_FAILED_AUCTION", "TSR", revSide, raw, "TRUE_TAPE_SWEEP+FAILED_AUCTION|" + f.TapeSweepTag);
            }
            // This is checked independently of the reversal above, so one bar can offer both a
            // reversal and a continuation on opposite sides.
            if (htf == f.TapeSweepSide || momentum == f.TapeSweepSide || flow == f.TapeSweepSide)
            {
                // A reclaim is either acceptance on the sweep side or a bar body closing in the
                // sweep direction; a bar with Close equal to Open fails the body test.
                bool recl = acceptanceSide == f.TapeSweepSide || (f.TapeSweepSide > 0 ? snap.Close > snap.Open : snap.Close < snap.Open);
                if (recl)
                {
                    double raw = edge + f.TapeSweepScore * 0.43 + marketSpeed +
                                 (htf == f.TapeSweepSide ? 8.0 : 0.0) +
                                 (momentum == f.TapeSweepSide ? 7.0 : 0.0) +
                                 (acceptanceSide == f.TapeSweepSide ? Math.Min(8.0, acceptanceScore * V354PersistenceWeight) : 0.0);
                    V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "TAPE_SWEEP_CONTINUATION", "TSC", f.TapeSweepSide, raw, "TRUE_TAPE_SWEEP+ALIGNMENT|" + f.TapeSweepTag);
                }
            }
        }

        if (ringOptions && V239EventEligible("DB", f, 1))
        {
            int revSide = -f.DeltaBarSide;
            // A failure bar closes at or against the delta direction, and an aligned bar closes
            // strictly with it. The two tests exclude each other, so at most one delta-bar
            // candidate can be offered per bar.
            bool deltaFail = f.DeltaBarSide > 0 ? snap.Close <= snap.Open : snap.Close >= snap.Open;
            if (deltaFail && (rejSide == revSide && rejScore >= V355DMinProxyConfidence || absSide == revSide && absScore >= V354ChallengeMinForce))
            {
                double raw = edge + f.DeltaBarScore * 0.40 +
                             (rejSide == revSide ? Math.Min(12.0, rejScore * 0.14) : 0.0) +
                             (absSide == revSide ? Math.Min(10.0, absScore * 0.12) : 0.0);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "DELTA_BAR_FAILURE_REVERSAL", "DBF", revSide, raw, "DELTA_ABOVE_MIN+PRICE_FAILURE+EDGE");
            }
            bool deltaAligned = f.DeltaBarSide > 0 ? snap.Close > snap.Open : snap.Close < snap.Open;
            if (deltaAligned && (htf == f.DeltaBarSide || momentum == f.DeltaBarSide || flow == f.DeltaBarSide))
            {
                double raw = edge + f.DeltaBarScore * 0.38 + marketSpeed +
                             (htf == f.DeltaBarSide ? 8.0 : 0.0) +
                             (momentum == f.DeltaBarSide ? 7.0 : 0.0) +
                             (acceptanceSide == f.DeltaBarSide ? Math.Min(8.0, acceptanceScore * V354PersistenceWeight) : 0.0);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "DELTA_BAR_EDGE_CONTINUATION", "DBC", f.DeltaBarSide, raw, "DELTA_ABOVE_MIN+EDGE_ALIGNMENT");
            }
        }

        // Both ladder candidates need at least max(2, DeltaLadderStackedLevelsThreshold) stacked
        // levels.
        if (ringOptions && V239EventEligible("DL", f, 1) && f.DeltaLadderLevels >= Math.Max(2, DeltaLadderStackedLevelsThreshold))
        {
            int revSide = -f.DeltaLadderSide;
            // A ladder reversal needs a rejection of at least V354ChallengeMinForce or an eligible
            // trap on the opposite side. Each stacked level adds 3 points, so 4 levels add 12.
            if (rejSide == revSide && rejScore >= V354ChallengeMinForce || (trapEventAllowed && f.TrapSide == revSide))
            {
                double raw = edge + f.DeltaLadderScore * 0.42 + f.DeltaLadderLevels * 3.0 +
                             (trapEventAllowed && f.TrapSide == revSide ? Math.Min(15.0, f.TrapScore * 0.16) : 0.0) +
                             (rejSide == revSide ? Math.Min(10.0, rejScore * 0.12) : 0.0);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "DELTA_LADDER_FAILURE_REVERSAL", "DLF", revSide, raw, "LADDER_FAILURE+EDGE|" + f.DeltaLadderTag);
            }
            // Ladder continuation uses 3.2 per level and adds market speed. It is checked even
            // when the reversal above was also offered.
            if (htf == f.DeltaLadderSide || momentum == f.DeltaLadderSide || flow == f.DeltaLadderSide)
            {
                double raw = edge + f.DeltaLadderScore * 0.40 + f.DeltaLadderLevels * 3.2 + marketSpeed +
                             (htf == f.DeltaLadderSide ? 8.0 : 0.0) +
                             (momentum == f.DeltaLadderSide ? 7.0 : 0.0) +
                             (acceptanceSide == f.DeltaLadderSide ? Math.Min(8.0, acceptanceScore * V354PersistenceWeight) : 0.0);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "DELTA_LADDER_EDGE_CONTINUATION", "DLC", f.DeltaLadderSide, raw, "CONSECUTIVE_LADDER+EDGE_ALIGN|" + f.DeltaLadderTag);
            }
        }

        // Diagonal pullbacks need at least max(2, ChartImbalanceMinLevels) levels plus one trend
        // alignment. Flow gates the pullback but adds no points.
        if (ringOptions && V239EventEligible("IMB", f, 1) && f.DiagonalLevels >= Math.Max(2, ChartImbalanceMinLevels))
        {
            if (htf == f.DiagonalSide || momentum == f.DiagonalSide || flow == f.DiagonalSide)
            {
                double raw = edge + f.DiagonalScore * 0.42 + f.DiagonalLevels * 3.0 +
                             (htf == f.DiagonalSide ? 8.0 : 0.0) +
                             (momentum == f.DiagonalSide ? 7.0 : 0.0);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "DIAGONAL_IMBALANCE_PULLBACK", "IMR", f.DiagonalSide, raw, "STACKED_DIAGONAL+PULLBACK|" + f.DiagonalTag);
            }
        }

        if (ringOptions && V239EventEligible("ICE", f, 1))
        {
            // Iceberg follows the absorption pattern. The proxy path accepts either a rejection or
            // an absorption on the iceberg side, each gated by its own eligibility. The reload
            // bonus is capped at 7.
            bool trueIceReady = !f.IcebergIsProxy && V238QualityAtLeast(f.IcebergQuality, 2);
            bool proxyIceReady = f.IcebergIsProxy && V239AllowProxyEventsInResearch &&
                                 ((rejEventAllowed && rejSide == f.IcebergSide) ||
                                  (absEventAllowed && absSide == f.IcebergSide));
            if (trueIceReady || proxyIceReady)
            {
                double raw = edge + f.IcebergScore * (trueIceReady ? 0.48 : 0.34) +
                             (rejSide == f.IcebergSide ? Math.Min(12.0, rejScore * 0.14) : 0.0) +
                             (absSide == f.IcebergSide ? Math.Min(12.0, absScore * 0.14) : 0.0) +
                             Math.Min(7.0, f.IcebergReloadCount * V250RobustVe15);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "ICEBERG_EDGE_RECLAIM", "ICR", f.IcebergSide, raw, (trueIceReady ? "TRUE_ICEBERG" : "ICEBERG_PROXY_CONFIRMED") + "+EDGE_RECLAIM|" + f.IcebergClass);
            }
        }

        if (ringOptions && V239EventEligible("A", f, 1))
        {
            // The reaction side is picked in priority order: strong rejection first, then
            // absorption of at least 62, then the big-trade side if higher timeframe or momentum
            // agree and the bar body closes that way.
            int reactionSide = 0;
            if (rejSide != 0 && rejScore >= V354ChallengeMinForce) reactionSide = rejSide;
            else if (absSide != 0 && absScore >= 62) reactionSide = absSide;
            else if (htf == f.BigTradeSide || momentum == f.BigTradeSide)
            {
                if (f.BigTradeSide > 0 ? snap.Close > snap.Open : snap.Close < snap.Open)
                    reactionSide = f.BigTradeSide;
            }
            if (reactionSide != 0)
            {
                // Size is measured in multiples of the minimum volume, which is floored at 1. For
                // example, 300 against a minimum of 100 gives 3, which contributes 21 plus
                // V410BtMinLots, capped at 34.
                double sizeScore = f.BigTradeVolume / Math.Max(1.0, BigTradeMinVolume);
                double raw = edge + Math.Min(34.0, V410BtMinLots + sizeScore * 7.0) +
                             (rejSide == reactionSide ? Math.Min(12.0, rejScore * 0.14) : 0.0) +
                             (absSide == reactionSide ? Math.Min(10.0, absScore * 0.12) : 0.0);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "A_EDGE_REACTION", "AER", reactionSide, raw, "TRUE_A+EDGE_REACTION|" + f.BigTradeTruth);
            }
        }

        if (ringOptions && V239EventEligible("VN", f, 1))
        {
            // Uses the same priority as the big-trade block, but its last fallback is the close
            // relative to the large volume-at-price node together with the bar's delta sign. A
            // close exactly at the node gives no side.
            int reactionSide = 0;
            if (rejSide != 0 && rejScore >= V354ChallengeMinForce) reactionSide = rejSide;
            else if (absSide != 0 && absScore >= 62) reactionSide = absSide;
            else if (snap.Close > f.LargeVapPrice && snap.Delta > 0) reactionSide = 1;
            else if (snap.Close < f.LargeVapPrice && snap.Delta < 0) reactionSide = -1;
            if (reactionSide != 0)
            {
                double raw = edge + f.LargeVapScore * 0.38 +
                             (rejSide == reactionSide ? Math.Min(12.0, rejScore * 0.14) : 0.0) +
                             (absSide == reactionSide ? Math.Min(10.0, absScore * 0.12) : 0.0);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "LARGE_VAP_NODE_REACTION", "VNR", reactionSide, raw, "LARGE_VAP_NODE+REACTION|" + f.LargeVapTag);
            }
        }

        if (ringOptions && V239EventEligible("DOM", f, 1))
        {
            // DOM flow needs agreement from flow, momentum or higher timeframe. Flow adds 10,
            // momentum adds 7, and higher timeframe only gates.
            if (f.DomFlowSide == flow || f.DomFlowSide == momentum || f.DomFlowSide == htf)
            {
                double raw = edge + f.DomFlowScore * 0.42 +
                             (flow == f.DomFlowSide ? 10.0 : 0.0) +
                             (momentum == f.DomFlowSide ? 7.0 : 0.0);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "DOM_FLOW_EDGE_CONFLUENCE", "DMR", f.DomFlowSide, raw, "DOM_WINDOW+EDGE+ALIGNMENT|" + f.DomFlowTag);
            }
        }

        if (ringOptions && V239EventEligible("UA", f, 1))
        {
            // Repair needs momentum or higher timeframe on the auction side plus an eligible
            // ladder or diagonal on that side. Because && binds before ||, either confirmation
            // alone is enough. The base score is a fixed 31.
            if (momentum == f.UnfinishedAuctionSide || htf == f.UnfinishedAuctionSide)
            {
                if (dlEventAllowed && f.DeltaLadderSide == f.UnfinishedAuctionSide ||
                    imbEventAllowed && f.DiagonalSide == f.UnfinishedAuctionSide)
                {
                    double raw = edge + 31.0 +
                                 (momentum == f.UnfinishedAuctionSide ? 8.0 : 0.0) +
                                 (htf == f.UnfinishedAuctionSide ? 8.0 : 0.0) +
                                 (imbEventAllowed && f.DiagonalSide == f.UnfinishedAuctionSide ? 8.0 : 0.0);
                    V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "UNFINISHED_AUCTION_REPAIR", "UAR", f.UnfinishedAuctionSide, raw, "UNFINISHED_AUCTION+REPAIR_FLOW|" + f.UnfinishedAuctionTag);
                }
            }
        }

        // These blended core setups need the context edge score to reach V355DMinNativeConfidence,
        // on top of ringOptions. Their readiness flags use fixed score floors.
        if (ringOptions && ctx.EdgeScore >= V355DMinNativeConfidence)
        {
            bool diagonalReady = V239EventEligible("IMB", f, 1) && f.DiagonalScore >= 65;
            bool deltaLadderReady = V239EventEligible("DL", f, 1) && f.DeltaLadderScore >= 75;
            bool deltaBarReady = V239EventEligible("DB", f, 1) && Math.Abs(f.DeltaBarValue) >= 75;
            bool legacyLadderReady = V239EventEligible("DLP", f, 1) && f.LegacyDeltaLadderProxyScore >= AKR_V2_STALE_S;
            bool trueAbsorptionReady = V239EventEligible("ABS", f, 1) && !f.AbsorptionIsProxy &&
                                       V238QualityAtLeast(f.AbsorptionQuality, 2) && f.AbsorptionScore >= V354StrongDefense;
            bool qualifiedSweepReady = V239EventEligible("SWP", f, 1) && f.SweepScore >= V354ChallengeMinForce;
            // The continuation core needs a ready diagonal plus a ready ladder or delta bar, and a
            // trend alignment on the diagonal side. The ladder adds 17 only when it agrees with
            // the diagonal.
            if ((diagonalReady && (deltaLadderReady || deltaBarReady)) &&
                (htf == f.DiagonalSide || momentum == f.DiagonalSide || flow == f.DiagonalSide))
            {
                double raw = edge + f.DiagonalScore * 0.32 +
                             (deltaLadderReady && f.DeltaLadderSide == f.DiagonalSide ? 17.0 : 0.0) +
                             (deltaBarReady && f.DeltaBarSide == f.DiagonalSide ? V356DMboSameSideEpisodeTicks : 0.0) +
                             (htf == f.DiagonalSide ? 8.0 : 0.0);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "IMBALANCE_CONTINUATION_CORE", "IMC", f.DiagonalSide, raw, "V250_IMB65+(DL75_OR_DB75)+IMPORTANT_EDGE");
            }
            // This needs the ladder and the diagonal ready and on the same side. The diagonal
            // contribution scales by V354AggressionWeight.
            if (deltaLadderReady && diagonalReady && f.DeltaLadderSide == f.DiagonalSide)
            {
                double raw = edge + f.DeltaLadderScore * 0.28 + f.DiagonalScore * V354AggressionWeight +
                             (htf == f.DeltaLadderSide ? 8.0 : 0.0) +
                             (momentum == f.DeltaLadderSide ? 7.0 : 0.0);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "LADDER_IMBALANCE_CONTINUATION", "LIC", f.DeltaLadderSide, raw, "V250_TRUE_DL75+IMB65+IMPORTANT_EDGE");
            }
            // This blends the delta bar with the legacy ladder proxy and needs both to be ready
            // and on the same side.
            if (deltaBarReady && legacyLadderReady && f.DeltaBarSide == f.LegacyDeltaLadderProxySide)
            {
                double raw = edge + f.DeltaBarScore * 0.28 + f.LegacyDeltaLadderProxyScore * 0.24 +
                             (htf == f.DeltaBarSide ? 8.0 : 0.0) +
                             (momentum == f.DeltaBarSide ? 7.0 : 0.0);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "DELTA_STRUCTURE_PULLBACK", "DSP", f.DeltaBarSide, raw, "V250_DB75+DLP90_PROXY_BLEND");
            }
            // This needs true, non-proxy absorption and a qualified sweep on the same side. A
            // first touch adds 7.
            if (trueAbsorptionReady && qualifiedSweepReady && f.SweepSide == f.AbsorptionSide)
            {
                double raw = edge + f.AbsorptionScore * 0.34 + f.SweepScore * 0.26 +
                             (ctx.V88FirstTouch ? 7.0 : 0.0);
                V238ConsiderSetup(ref family, ref code, ref side, ref score, ref reason, "TRUE_ABSORPTION_SWEEP_RECLAIM", "TAS", f.AbsorptionSide, raw, "V250_TRUE_ABS70+SWP60+IMPORTANT_EDGE");
            }
        }
        // The base lane is captured as clones before the additive steps run, so later changes to
        // the scratch list cannot alter these entries.
        var baseLaneOptions = v238ActiveSetupOptions == null
            ? new List<V238SetupOption>()
            : v238ActiveSetupOptions
                .Where(x => x != null && string.Equals(x.SourceLane, "BASE", StringComparison.Ordinal))
                .Select(x => x.Clone())
                .ToList();
        // The base winner is saved because V252AddResearchSetups receives the same fields by ref
        // and may overwrite them.
        string baseFamily = family;
        string baseCode = code;
        int baseSide = side;
        double baseRawScore = score;
        string baseReason = reason;
        // This pre-veto per-bar list, and the research snapshots registered here and below, are
        // replaced in the per-bar stores by the post-veto lists further down.
        v254BaseSetupOptionsByBar[snap.BarIndex] = baseLaneOptions.Select(x => x.Clone()).ToList();
        if (EnableResearchMode && V250InsideResearchWindow(snap.Time))
            V254RegisterOptionSnapshot(snap.BarIndex, baseLaneOptions, "BASE");
        // These two calls run after the base capture. Anything they add to the scratch list is
        // collected only by the ADDITIVE filter below, and an entry tagged BASE at this point
        // would not reach the combined list.
        V270AddRobustExhaustionOption(snap, f);
        V252AddResearchSetups(snap, f, ref family, ref code, ref side, ref score, ref reason);
        // A base winner with a nonzero side always takes precedence; the additive research result
        // is kept only when the base lane found no side.
        if (baseSide != 0)
        {
            family = baseFamily;
            code = baseCode;
            side = baseSide;
            score = baseRawScore;
            reason = baseReason;
        }
        var all = (v238ActiveSetupOptions == null ? new List<V238SetupOption>() :
            v238ActiveSetupOptions.Where(x => x != null && string.Equals(x.SourceLane, "ADDITIVE", StringComparison.Ordinal)).Select(x => x.Clone()).ToList());
        v254AdditiveSetupOptionsByBar[snap.BarIndex] = all.Select(x => x.Clone()).ToList();
        if (EnableResearchMode && V250InsideResearchWindow(snap.Time))
            V254RegisterOptionSnapshot(snap.BarIndex, all, "ADDITIVE");
        // Sorting is by score, highest first, with null entries treated as 0. OrderByDescending is
        // stable, so on equal scores base entries stay ahead of additive ones.
        var combinedOptions = baseLaneOptions
            .Concat(all)
            .OrderByDescending(x => x == null ? 0.0 : x.Score)
            .ToList();
        // Vetoes run on the merged list, and the per-bar lane stores are then rebuilt from it.
        // Options can remain in the list flagged through V270Vetoed, as the summary string shows.
        V270ApplySetupOptionVetoes(snap, f, combinedOptions);
        v254BaseSetupOptionsByBar[snap.BarIndex] = combinedOptions
            .Where(x => x != null && string.Equals(x.SourceLane, "BASE", StringComparison.Ordinal))
            .Select(x => x.Clone())
            .ToList();
        v254AdditiveSetupOptionsByBar[snap.BarIndex] = combinedOptions
            .Where(x => x != null && string.Equals(x.SourceLane, "ADDITIVE", StringComparison.Ordinal))
            .Select(x => x.Clone())
            .ToList();
        // This counts every entry left in the combined list, including flagged ones.
        f.SetupOptionCount = combinedOptions.Count;
        // Each entry reads lane:code:side:score, with the score rounded to one decimal using
        // invariant culture, for example BASE:ABR:1:91.4, followed by :VETO= and the ids when
        // vetoed.
        f.SetupAlternatives = combinedOptions.Count == 0 ? "NONE" : string.Join(";", combinedOptions.Select(x => (x.SourceLane ?? "NA") + ":" + x.Code + ":" + x.Side.ToString() + ":" + Math.Round(x.Score,1).ToString(CultureInfo.InvariantCulture) + (x.V270Vetoed ? ":VETO=" + x.V270VetoIds : "")));
        v238SetupOptionsByBar[snap.BarIndex] = combinedOptions.Where(x => x != null).Select(x => x.Clone()).ToList();

        // Scratch list is intentionally cleared after the immutable copy.
        v238ActiveSetupOptions = null;
        // The fields hold the restored base winner when one exists, otherwise whatever the
        // additive research step left.
        f.SetupFamily = family;
        f.SetupCode = code;
        f.SetupSide = side;
        f.SetupScore = score;
        f.SetupReason = reason;
    }
}
}
