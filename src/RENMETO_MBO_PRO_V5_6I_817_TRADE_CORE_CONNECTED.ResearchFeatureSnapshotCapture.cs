/*
 * Builds a per-bar research feature snapshot and runs the research steps for each closed primary
 * bar. V238OnPrimaryBarClosed captures features through V238CaptureFeatureSnapshot. That method
 * copies the point-in-time market context, auction memory and causal context, derives the
 * bar-delta and three-drive fields, runs the gating steps and then sums up eligible events over
 * V238EventCodes. The result is cached in v238FeatureByBar, which V238FeatureForSnapshot and
 * V238GetOrCaptureFeatureSnapshot read before capturing again. Alignment counts and the event
 * summary share one event lookup and eligibility check, while setup, confirmation, audit and
 * counters run after capture in that order.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Fixed order of the 21 event codes. The alignment counts and the event stack both iterate
        /// it, so it is also the order of codes in EventStack text, and a code for which
        /// V239TryGetEventData returns false is skipped.
        /// </summary>
        private static readonly string[] V238EventCodes = new string[] { "A", "AP", "DB", "REJ", "SWP", "ABS", "AF", "PS", "CVD", "VAC", "DL", "DLP", "IMB", "TS", "ICE", "DOM", "UA", "EXH", "DP", "TRAP", "VN" };

        // "Q<n>_..." source-quality tags: true when n >= level.
        private bool V238QualityAtLeast(string quality, int level)
        {
            // Only the second character is read as the level, so "Q3_TRUE_DEPTH" at level 2 gives
            // 3 >= 2, true, while a multi-digit tag such as "Q10" reads as 1. Null, too-short or
            // non-Q text fails even at level 0.
            if (string.IsNullOrEmpty(quality) || quality.Length < 2 || (quality[0] != 'Q' && quality[0] != 'q') || !char.IsDigit(quality[1]))
                return false;
            return quality[1] - '0' >= level;
        }

        // Keeps the best-scoring setup in the ref slots and records every considered setup as a BASE-lane option.
        private void V238ConsiderSetup(ref string family, ref string code, ref int side, ref double score, ref string reason,
            string candidateFamily, string candidateCode, int candidateSide, double candidateScore, string candidateReason)
        {
            // Candidates with no side or no family (null, empty or "NONE") are dropped before they
            // touch either the option list or the ref slots.
            if (candidateSide == 0 || string.IsNullOrEmpty(candidateFamily) || candidateFamily == "NONE") return;
            // Scores are clamped to 0–100 before any comparison, so a candidate scored 130
            // competes as 100 and ties with another 100.
            double s = Math.Max(0.0, Math.Min(100.0, candidateScore));
            if (v238ActiveSetupOptions == null) v238ActiveSetupOptions = new List<V238SetupOption>();
            // There is at most one BASE-lane option per side and family pair; options of other
            // lanes with the same side and family are not matched here.
            V238SetupOption existing = v238ActiveSetupOptions.FirstOrDefault(x => x != null && x.Side == candidateSide
                && string.Equals(x.Family, candidateFamily, StringComparison.Ordinal) && string.Equals(x.SourceLane, "BASE", StringComparison.Ordinal));
            // An existing option changes only on a strictly higher score, so on a tie its first
            // code and reason stay.
            if (existing == null)
                v238ActiveSetupOptions.Add(new V238SetupOption { Family = candidateFamily, Code = candidateCode ?? "NONE", Side = candidateSide, Score = s, Reason = candidateReason ?? "NONE", SourceLane = "BASE" });
            else if (s > existing.Score)
            {
                existing.Score = s; existing.Code = candidateCode ?? "NONE"; existing.Reason = candidateReason ?? "NONE";
            }
            // The ref slots take the candidate when empty (side 0) or on a strictly higher score.
            // Ties keep the earlier winner, so call order decides equal scores, and the option
            // list above is updated even when the candidate loses here.
            if (side == 0 || s > score)
            {
                family = candidateFamily; code = candidateCode ?? "NONE"; side = candidateSide; score = s; reason = candidateReason ?? "NONE";
            }
        }

        /// <summary>
        /// Counts codes whose event side equals the given side and that pass the level-1
        /// eligibility check. proxyMode 0 counts all of them, 1 only non-proxy events and 2 only
        /// proxy events; any other value counts none.
        /// </summary>
        private int V238CountAligned(V238ResearchFeatureSnapshot f, int side, int proxyMode)
        {
            if (f == null || side == 0) return 0;
            int n = 0;
            foreach (string code in V238EventCodes)
            {
                int s; double score, raw; string quality; bool proxy;
                if (!V239TryGetEventData(code, f, out s, out score, out raw, out quality, out proxy) || s != side) continue;
                if (!V239EventEligible(code, f, 1)) continue;
                if (proxyMode == 0 || (proxyMode == 1 && !proxy) || (proxyMode == 2 && proxy)) n++;
            }
            return n;
        }

        /// <summary>
        /// Thin wrappers fixing proxyMode at 0, 1 and 2.
        /// </summary>
        private int V238CountAlignedEvents(V238ResearchFeatureSnapshot f, int side) { return V238CountAligned(f, side, 0); }
        private int V238CountAlignedTrueEvents(V238ResearchFeatureSnapshot f, int side) { return V238CountAligned(f, side, 1); }
        private int V238CountAlignedProxyEvents(V238ResearchFeatureSnapshot f, int side) { return V238CountAligned(f, side, 2); }

        // Q3 when two or more true events agree with the side, Q2 for one true event, Q1 when only proxies agree.
        private string V238ResolveAlignedSourceQuality(V238ResearchFeatureSnapshot f, int side)
        {
            int trueEvents = V238CountAlignedTrueEvents(f, side);
            if (trueEvents >= 2) return "Q3_MULTI_TRUE_ALIGNED";
            if (trueEvents == 1) return "Q2_TRUE_ALIGNED";
            // The proxy count is only taken when no true event agrees, so a bar with one true and
            // several proxy events still rates Q2.
            return V238CountAlignedProxyEvents(f, side) > 0 ? "Q1_PROXY_ALIGNED" : "Q0_UNAVAILABLE";
        }

        // Same side/family/edge within 12 bars continues an episode; ageBars counts from its first bar.
        private string V238BuildEpisodeKey(int barIndex, int side, string family, string edgeKey, out int ageBars)
        {
            // Key text is side|family|edge with null parts replaced, e.g. "1|FAM|NO_EDGE"; the
            // serial appended at the end gives "...|E2" for that key's second episode.
            string baseKey = side.ToString() + "|" + (family ?? "NONE") + "|" + (edgeKey ?? "NO_EDGE");
            int last, n, start;
            // A new episode starts when the key was never seen, when more than 12 bars passed
            // since its last bar, or when barIndex goes backwards. With last bar 100, bar 112
            // continues the episode, and bar 113 bumps the serial and resets the start bar to 113.
            if (!v238EpisodeLastBar.TryGetValue(baseKey, out last) || barIndex - last > 12 || barIndex < last)
            {
                v238EpisodeSerial.TryGetValue(baseKey, out n);
                n++;
                v238EpisodeSerial[baseKey] = n;
                v238EpisodeStartBar[baseKey] = barIndex;
            }
            else if (!v238EpisodeSerial.TryGetValue(baseKey, out n))
            {
                // Guard for a key that has a last bar but no serial, so the episode is numbered 1
                // rather than 0.
                n = 1;
                v238EpisodeSerial[baseKey] = n;
            }
            // A missing start bar is filled with the current bar, giving age 0.
            if (!v238EpisodeStartBar.TryGetValue(baseKey, out start)) { start = barIndex; v238EpisodeStartBar[baseKey] = start; }
            // Keeps the highest bar seen, so a call for an earlier bar does not lower the stored
            // last bar; last is 0 when the key was new.
            v238EpisodeLastBar[baseKey] = Math.Max(last, barIndex);
            // Example: start 100 and bar 107 give ageBars 7; a negative difference is clamped to
            // 0.
            ageBars = Math.Max(0, barIndex - start);
            return baseKey + "|E" + n.ToString();
        }

        /// <summary>
        /// Returns the bar's cached feature snapshot, capturing and caching it when absent, and
        /// yields a separate copy aligned to the requested side when that side differs from the one
        /// the cached object describes.
        /// </summary>
        private V238ResearchFeatureSnapshot V238GetOrCaptureFeatureSnapshot(int barIndex, int side)
        {
            V238ResearchFeatureSnapshot f;
            // A missing or null cache entry goes through V238FeatureForSnapshot, which captures
            // and stores it; a null snapshot from V301GetSnapshot yields null.
            if (!v238FeatureByBar.TryGetValue(barIndex, out f) || f == null)
            {
                f = V238FeatureForSnapshot(V301GetSnapshot(barIndex));
                if (f == null) return null;
            }
            // The stored object is returned as-is when the requested side is 0, equals the setup
            // side, or equals the dominant event side on a bar without a setup.
            if (side == 0 || side == f.SetupSide || (f.SetupSide == 0 && side == f.DominantEventSide)) return f;
            // Any other side gets a clone whose alignment is recomputed, so the cached snapshot
            // keeps the alignment it already had.
            V238ResearchFeatureSnapshot sided = f.Clone();
            V238SetAlignment(sided, side);
            return sided;
        }

        private void V238SetAlignment(V238ResearchFeatureSnapshot f, int side)
        {
            f.AlignedTrueEventCount = V238CountAlignedTrueEvents(f, side);
            f.AlignedProxyEventCount = V238CountAlignedProxyEvents(f, side);
            // The total is the sum of the two counts, and the quality label recounts true and
            // proxy events; every call overwrites these fields, so the last side passed wins.
            f.AlignedEventCount = f.AlignedTrueEventCount + f.AlignedProxyEventCount;
            f.AlignedSourceQuality = V238ResolveAlignedSourceQuality(f, side);
        }

        // Stored feature snapshot of the bar, captured from the snapshot object itself when not stored yet.
        private V238ResearchFeatureSnapshot V238FeatureForSnapshot(BarOfSnapshot snap)
        {
            if (snap == null) return null;
            V238ResearchFeatureSnapshot f;
            // A stored null entry is treated as absent and replaced by a fresh capture.
            if (v238FeatureByBar.TryGetValue(snap.BarIndex, out f) && f != null) return f;
            f = V238CaptureFeatureSnapshot(snap);
            v238FeatureByBar[snap.BarIndex] = f;
            return f;
        }

        // Point-in-time event features of one bar: the frozen context of that bar, the bar's footprint and tape.
        private V238ResearchFeatureSnapshot V238CaptureFeatureSnapshot(BarOfSnapshot snap)
        {
            V238ResearchFeatureSnapshot f = new V238ResearchFeatureSnapshot();
            f.BarIndex = snap.BarIndex;
            f.Time = snap.Time;
            f.TimePhase = AKV214TimePhase(snap.Time);
            // Context is resolved point in time for the snapshot's own bar. When it is null, every
            // context-derived field below keeps its default.
            UnifiedMarketContext c = V238ResolvePointInTimeContext(snap, snap.BarIndex, true);
            if (c != null)
            {
                f.FootprintSource = c.V237FootprintSource ?? "NONE";
                f.FootprintQuality = c.V237FootprintQuality ?? "Q0_UNAVAILABLE";
                f.FootprintExact = c.V237FootprintExact;
                // Rejection, sweep, absorption and aggression-failure qualities borrow this
                // footprint quality whenever their side is nonzero and read Q0 otherwise.
                string fpQuality = f.FootprintQuality;

                f.V294FpQualitySide = c.V294FpQualitySide; f.V294FpQualityScore = c.V294FpQualityScore; f.V294FpQualityTag = c.V294FpQualityTag ?? "FPQ_NONE";
                f.V294MaxRowDelta = c.V294MaxRowDelta; f.V294MaxRowDeltaPrice = c.V294MaxRowDeltaPrice; f.V294MaxRowDeltaPct = c.V294MaxRowDeltaPct; f.V294ExtremeRowDeltaPct = c.V294ExtremeRowDeltaPct;
                f.V294ExtremeFailureSide = c.V294ExtremeFailureSide; f.V294ExtremeFailureScore = c.V294ExtremeFailureScore; f.V294ExtremeFailureTag = c.V294ExtremeFailureTag ?? "FP_EXTREME_NONE";
                f.V294StackedImbalanceSide = c.V294StackedImbalanceSide; f.V294StackedImbalanceLevels = c.V294StackedImbalanceLevels; f.V294StackedImbalanceScore = c.V294StackedImbalanceScore; f.V294StackedImbalanceTag = c.V294StackedImbalanceTag ?? "FP_STACK_NONE";
                f.V294TapeSequenceSide = c.V294TapeSequenceSide; f.V294TapeSequenceScore = c.V294TapeSequenceScore; f.V294TapeSequenceVolume = c.V294TapeSequenceVolume; f.V294TapeSequenceBlocks = c.V294TapeSequenceBlocks;
                f.V294TapeSequenceTag = c.V294TapeSequenceTag ?? "TSEQ_NONE"; f.V294TapeAvgTradeSizeProxy = c.V294TapeAvgTradeSizeProxy; f.V294TapeHandoffSide = c.V294TapeHandoffSide; f.V294TapeQuality = c.V294TapeQuality ?? "Q0_UNAVAILABLE";
                f.V294AuctionSide = c.V294AuctionSide; f.V294AuctionScore = c.V294AuctionScore; f.V294AuctionTag = c.V294AuctionTag ?? "AUCT294_NONE"; f.V294AuctionDayType = c.V294AuctionDayType ?? "DAYTYPE_NA"; f.V294AuctionQuality = c.V294AuctionQuality ?? "Q0_UNAVAILABLE";
                f.V294InitialBalanceReady = c.V294InitialBalanceReady; f.V294InitialBalanceHigh = c.V294InitialBalanceHigh; f.V294InitialBalanceLow = c.V294InitialBalanceLow; f.V294InitialBalanceMid = c.V294InitialBalanceMid;

                f.RejectionSide = c.V88RejectionSide; f.RejectionScore = c.V88RejectionScore; f.RejectionTag = c.V88RejectionTag ?? "REJ_NONE";
                f.RejectionPrice = c.EdgePrice; f.RejectionQuality = f.RejectionSide == 0 ? "Q0_UNAVAILABLE" : fpQuality;
                f.SweepSide = c.SweepSide; f.SweepScore = c.SweepScore; f.SweepTag = c.SweepTag ?? "SWP_NONE";
                f.SweepPrice = c.SweepLevelPrice; f.SweepQuality = f.SweepSide == 0 ? "Q0_UNAVAILABLE" : fpQuality;
                f.AbsorptionSide = c.AbsorptionSide; f.AbsorptionScore = c.AbsorptionScore; f.AbsorptionTag = c.AbsorptionTag ?? "ABS_NONE";
                // Absorption is flagged as a proxy whenever the footprint is not exact.
                f.AbsorptionPrice = c.AbsorptionZonePrice; f.AbsorptionIsProxy = !c.V237FootprintExact; f.AbsorptionQuality = f.AbsorptionSide == 0 ? "Q0_UNAVAILABLE" : fpQuality;
                // Side text maps BUY to 1 and SELL to -1; anything else, null included, gives 0.
                f.AggressionFailureSide = c.V114AggressionFailureSide == "BUY" ? 1 : c.V114AggressionFailureSide == "SELL" ? -1 : 0;
                f.AggressionFailureScore = c.V114AggressionFailureScore; f.AggressionFailureTag = c.V114AggressionFailureTag == null ? "AGG_FAIL_NONE" : c.V114AggressionFailureTag.ToString();
                f.AggressionFailureQuality = f.AggressionFailureSide == 0 ? "Q0_UNAVAILABLE" : fpQuality; f.DeltaEfficiency = c.V114DeltaEfficiency;
                // DOM availability is queried at capture time rather than read from the context.
                // It sets the pull-stack proxy flag and quality: Q3_TRUE_DEPTH with depth,
                // Q1_PROXY without.
                bool depth = V225DomAvailable();
                f.PullStackSide = c.PullStackSide; f.PullStackTag = c.PullStackTag ?? "PULL_STACK_NONE";
                f.PullStackStackVolume = c.StackingBidVolume + c.StackingAskVolume; f.PullStackPullVolume = c.PullingBidVolume + c.PullingAskVolume;
                // The score is the larger of the proxy score and the strength, and 0 when there is
                // no side.
                f.PullStackScore = f.PullStackSide == 0 ? 0.0 : Math.Max(c.V80PullStackProxyScore, c.V90PullStackStrength);
                f.PullStackIsProxy = !depth; f.PullStackQuality = f.PullStackSide == 0 ? "Q0_UNAVAILABLE" : (depth ? "Q3_TRUE_DEPTH" : "Q1_PROXY");
                f.DeltaLadderSide = c.V237DeltaLadderSide; f.DeltaLadderLevels = c.V237DeltaLadderLevels; f.DeltaLadderVolume = c.V237DeltaLadderVolume; f.DeltaLadderScore = c.V237DeltaLadderScore;
                f.DeltaLadderTag = c.V237DeltaLadderTag ?? "DL_CONSEC_NONE"; f.DeltaLadderStartPrice = c.V237DeltaLadderStartPrice; f.DeltaLadderEndPrice = c.V237DeltaLadderEndPrice;
                f.DiagonalSide = c.V237DiagonalImbalanceSide; f.DiagonalLevels = c.V237DiagonalImbalanceLevels; f.DiagonalVolume = c.V237DiagonalImbalanceVolume; f.DiagonalScore = c.V237DiagonalImbalanceScore;
                f.DiagonalTag = c.V237DiagonalImbalanceTag ?? "DIAG_IMB_NONE"; f.DiagonalStartPrice = c.V237DiagonalImbalanceStartPrice; f.DiagonalEndPrice = c.V237DiagonalImbalanceEndPrice;
                f.TapeSweepSide = c.V237TapeSweepSide; f.TapeSweepLevels = c.V237TapeSweepLevels; f.TapeSweepVolume = c.V237TapeSweepVolume; f.TapeSweepDurationMs = c.V237TapeSweepDurationMs;
                f.TapeSweepScore = c.V237TapeSweepScore; f.TapeSweepTag = c.V237TapeSweepTag ?? "TAPE_SWEEP_NONE"; f.TapeSweepSource = c.V237TapeSweepSource ?? "NONE"; f.TapeSweepQuality = c.V237TapeSweepQuality ?? "Q0_UNAVAILABLE";
                f.TapeSweepStartPrice = c.V237TapeSweepStartPrice; f.TapeSweepEndPrice = c.V237TapeSweepEndPrice;
                f.IcebergSide = c.IcebergSide; f.IcebergScore = c.IcebergScore; f.IcebergPrice = c.IcebergPrice; f.IcebergClass = c.V237IcebergClass ?? "ICE_NONE";
                f.IcebergQuality = c.V237IcebergQuality ?? "Q0_UNAVAILABLE"; f.IcebergIsProxy = c.V237IcebergIsProxy; f.IcebergConsumedVolume = c.V237IcebergConsumedVolume;
                f.IcebergDisplayedVolume = c.V237IcebergDisplayedVolume; f.IcebergReloadCount = c.V237IcebergReloadCount;
                f.BigTradeSide = c.V52BigTradeSide; f.BigTradeVolume = c.V52BigTradeVolume; f.BigTradePrice = c.V52BigTradePrice;
                f.BigTradeTruth = c.V237BigTradeTruth ?? "A_NONE"; f.BigTradeQuality = c.V237BigTradeQuality ?? "Q0_UNAVAILABLE"; f.BigTradeIsProxy = c.V237BigTradeIsProxy;
                f.LargeVapSide = c.V237LargeVapNodeSide; f.LargeVapVolume = c.V237LargeVapNodeVolume; f.LargeVapScore = c.V237LargeVapNodeScore;
                f.LargeVapPrice = c.V237LargeVapNodePrice; f.LargeVapTag = c.V237LargeVapNodeTag ?? "VAP_NODE_NONE";
                f.DomFlowSide = c.V237DomFlowSide; f.DomFlowScore = c.V237DomFlowScore; f.DomFlowQuality = c.V237DomFlowQuality ?? "Q0_UNAVAILABLE"; f.DomFlowTag = c.V237DomFlowTag ?? "DOM_FLOW_NONE";
                f.DomBuy250Ms = c.V237DomBuyPressure250Ms; f.DomSell250Ms = c.V237DomSellPressure250Ms; f.DomBuy1S = c.V237DomBuyPressure1S;
                f.DomSell1S = c.V237DomSellPressure1S; f.DomBuy3S = c.V237DomBuyPressure3S; f.DomSell3S = c.V237DomSellPressure3S;
                // The unfinished auction has no graded score: any nonzero side gives a fixed 50.
                f.UnfinishedAuctionSide = c.V237UnfinishedAuctionSide; f.UnfinishedAuctionScore = f.UnfinishedAuctionSide == 0 ? 0.0 : 50.0;
                f.UnfinishedAuctionPrice = c.V237UnfinishedAuctionPrice; f.UnfinishedAuctionTag = c.V237UnfinishedAuctionTag ?? "UA_NONE";
                f.ExhaustionSide = c.V237ExhaustionSide; f.ExhaustionScore = c.V237ExhaustionScore; f.ExhaustionPrice = c.V237ExhaustionPrice; f.ExhaustionTag = c.V237ExhaustionTag ?? "EXHAUST_NONE";
                f.DeltaPocSide = c.V237DeltaPocShiftSide; f.DeltaPocShiftTicks = c.V237DeltaPocShiftTicks; f.DeltaPocPrice = c.V237DeltaPocPrice; f.DeltaPocTag = c.V237DeltaPocTag ?? "DPOC_NONE";
                f.TrapSide = c.V237TrapSide; f.TrapScore = c.V237TrapScore; f.TrapTag = c.V237TrapTag ?? "TRAP_NONE";
            }

            V261AuctionMemorySnapshot am = snap.V261AuctionMemoryContext;
            if (am != null)
            {
                // Auction memory counts as ready when its source-quality tag is Q1 or higher; a
                // tag not starting with Q and a digit leaves it not ready.
                f.V262AuctionMemoryReady = V238QualityAtLeast(am.SourceQuality, 1);
                f.V262QuarterDecisionEligible = am.QuarterDecisionEligible; f.V262YtdDecisionEligible = am.YtdDecisionEligible;
                f.V262PriorYearDecisionEligible = am.PriorYearDecisionEligible; f.V262MacroExcludedLevelCount = am.MacroExcludedLevelCount;
                V261LevelCluster cl = am.DominantCluster;
                // Cluster fields are set only when a dominant cluster exists. Otherwise they keep
                // their defaults, while the path and lifecycle fields below are still copied.
                if (cl != null)
                {
                    f.V262ClusterPrice = cl.Price; f.V262ClusterRole = cl.Role; f.V262ClusterRawStrength = cl.RawStrength; f.V262ClusterPercentile = cl.Percentile;
                    f.V262ClusterAuthority = cl.Authority; f.V262ClusterFamilyCount = cl.FamilyCount; f.V262ClusterHorizonCount = cl.HorizonCount;
                    f.V263ClusterPopulationPercentile = cl.PopulationPercentile; f.V263ClusterDominantHistoryPercentile = cl.DominantHistoryPercentile;
                    f.V263ClusterWithinBarRank = cl.WithinBarRank; f.V263ClusterDominanceMarginVsSecond = cl.DominanceMarginVsSecond;
                }
                f.V262LongClearPathTicks = am.LongClearPathTicks; f.V262LongObstacleCount = am.LongObstacleCount; f.V262LongObstacleStrength = am.LongObstacleStrength;
                f.V262LongCorridorTicks = am.LongLowVolumeCorridorTicks; f.V262ShortClearPathTicks = am.ShortClearPathTicks; f.V262ShortObstacleCount = am.ShortObstacleCount;
                f.V262ShortObstacleStrength = am.ShortObstacleStrength; f.V262ShortCorridorTicks = am.ShortLowVolumeCorridorTicks;
                f.V262LongPathTag = am.LongPathTag; f.V262ShortPathTag = am.ShortPathTag; f.V262AcceptanceState = am.AcceptanceState;
                f.V262RotationLifecycleState = am.RotationLifecycleState; f.V262RotationLifecycleSide = am.RotationLifecycleSide; f.V262RotationLifecycleAgeBars = am.RotationLifecycleAgeBars;
            }
            V260CausalSnapshot cc = snap.V260CausalContext;
            if (cc != null)
            {
                f.V263SequenceTag = cc.SequenceTag; f.V263SequenceSide = cc.SequenceSide; f.V263SequenceScore = cc.SequenceScore;
                f.V263LastResponseSide = cc.LastResponseEventSide; f.V263LastResponseState = cc.LastResponseState;
                f.V263TrapSide = cc.TrappedInventorySide; f.V263TrapTag = cc.TrappedInventoryTag; f.V263TrapConfirmed = cc.TrappedInventoryConfirmed;
                f.V263TrapConfirmDelayBars = cc.TrapConfirmDelayBars; f.V263TrapMoveBeforeConfirmationTicks = cc.TrapMoveBeforeConfirmationTicks;
            }

            // Delta is scored against DeltaMinVolume, floored at 1 so the division cannot be by
            // zero. Example: minimum 200 and delta -300 give side -1 and score 300/200*50 = 75;
            // delta 500 gives 125, capped to 100; delta 150 gives side 0 and score 0.
            double deltaScale = Math.Max(1.0, (double)DeltaMinVolume);
            f.DeltaBarValue = snap.Delta;
            f.DeltaBarSide = Math.Abs(snap.Delta) >= DeltaMinVolume ? Math.Sign(snap.Delta) : 0;
            f.DeltaBarScore = f.DeltaBarSide == 0 ? 0.0 : Math.Min(100.0, Math.Abs(snap.Delta) / deltaScale * 50.0);
            // Native volumetric data rates Q3. Without it, a bar processed outside realtime with
            // no tick series rates Q1, and any other case rates Q2.
            f.DeltaBarQuality = hasVolumetric ? "Q3_NATIVE_VOLUMETRIC" : ((!hasTickSeries && State != State.Realtime) ? "Q1_BAR_PROXY" : "Q2_TICK_OR_LIVE");
            f.DeltaBarTag = f.DeltaBarSide > 0 ? "DELTA_BAR_BUY" : f.DeltaBarSide < 0 ? "DELTA_BAR_SELL" : "DELTA_BAR_NONE";

            int tdDir = V148ThreeDriveDirection(snap);
            string tdState = V148ThreeDriveState(snap) ?? "NONE";
            bool prz = tdState.Contains("PRZ");
            f.ThreeDriveDirection = tdDir;
            f.ThreeDriveConfirmed = tdDir != 0 && V221IsConfirmedThreeDrive(tdState);
            // First touch and retest split the PRZ case on the context's first-touch flag, so with
            // no context a PRZ state always counts as a retest. Neither is set when the direction
            // is 0 or the state text lacks PRZ.
            f.ThreeDriveFirstTouch = tdDir != 0 && prz && c != null && c.V88FirstTouch;
            f.ThreeDriveRetest = tdDir != 0 && prz && !(c != null && c.V88FirstTouch);

            // The event-filling steps run before the gates and eligibility stacks, and all of them
            // before the loop below, because the loop reads each event through the eligibility
            // check.
            V240PopulateLegacyProxyEvents(snap, f);
            V238ResolveCvdDivergence(snap, f);
            V238ResolveMarketSpeedAndVacuum(snap, f);
            V239ApplyDetectionGates(f);
            V239ResolveEligibilityStacks(f);

            List<string> stack = new List<string>();
            int trueCount = 0, proxyCount = 0, bestQuality = 0;
            foreach (string code in V238EventCodes)
            {
                int s; double score, raw; string quality; bool proxy;
                // Only events passing level-1 eligibility enter the stack and the counts, the same
                // filter the alignment counts use.
                if (!V239TryGetEventData(code, f, out s, out score, out raw, out quality, out proxy) || !V239EventEligible(code, f, 1)) continue;
                // Each entry is the code plus + for a positive side and - otherwise, in
                // V238EventCodes order, e.g. "REJ+|ABS-".
                stack.Add(code + (s > 0 ? "+" : "-"));
                if (proxy) proxyCount++; else trueCount++;
                // Only levels above the best found so far are tested, from 3 down, so an event can
                // only raise bestQuality. For example, a Q2 event after a Q3 event tests nothing.
                for (int q = 3; q > bestQuality; q--)
                    if (V238QualityAtLeast(quality, q)) { bestQuality = q; break; }
            }
            f.TrueEventCount = trueCount;
            f.ProxyEventCount = proxyCount;
            f.EventStack = stack.Count == 0 ? "NONE" : string.Join("|", stack);
            // Q3 or Q2 follows the best quality digit. When no event reaches Q2, any listed event,
            // true or proxy, gives Q1_PROXY, and an empty stack gives Q0.
            f.SourceQuality = bestQuality >= 3 ? "Q3_TRUE_EVENT" : bestQuality == 2 ? "Q2_TRUE_EVENT" : (stack.Count > 0 ? "Q1_PROXY" : "Q0_UNAVAILABLE");

            // The dominant event must be resolved first, since alignment is then computed for its
            // side.
            V238ResolveDominantEvent(f);
            V238SetAlignment(f, f.DominantEventSide);
            return f;
        }

        // V238 research pipeline of one closed primary bar: features, research setup, confirmation, audit and counters.
        private void V238OnPrimaryBarClosed(BarOfSnapshot snap)
        {
            // Nothing is captured, cached or counted when the snapshot is null or the tick size is
            // not positive.
            if (snap == null || TickSize <= 0) return;
            V238ResearchFeatureSnapshot f = V238CaptureFeatureSnapshot(snap);
            // The capture is cached before the research steps run, and cached again at the end
            // because f may be replaced.
            v238FeatureByBar[snap.BarIndex] = f;

            V252AttachResearchFeatures(snap, f);
            V238ResolveResearchSetup(snap, f);
            if (f.SetupSide != 0)
            {
                // With a setup, alignment is recomputed for the setup side, replacing the
                // dominant-side alignment set during capture.
                V238SetAlignment(f, f.SetupSide);
                UnifiedMarketContext ctx = V238ResolvePointInTimeContext(snap, snap.BarIndex, true);
                int ageBars;
                // The episode key uses the context's edge tag, or NO_EDGE when there is no context
                // or no tag.
                f.EpisodeKey = V238BuildEpisodeKey(snap.BarIndex, f.SetupSide, f.SetupFamily, ctx == null ? "NO_EDGE" : (ctx.EdgeTag ?? "NO_EDGE"), out ageBars);
                f.EpisodeAgeBars = ageBars;
            }
            V238EvaluateSetupConfirmation(snap, f);
            if (!f.SetupChartConfirmed)
            {
                // An unconfirmed setup may be replaced by the best chart setup. The original
                // episode key and age carry over, and everything after this point, the cache
                // included, uses the replacement.
                V238ResearchFeatureSnapshot best = V238ResolveBestChartSetup(snap, f);
                if (best != null)
                {
                    best.EpisodeKey = f.EpisodeKey;
                    best.EpisodeAgeBars = f.EpisodeAgeBars;
                    f = best;
                }
            }
            v238FeatureByBar[snap.BarIndex] = f;

            // Coverage counters change only in research mode and inside the research window. Bars
            // with a true event and proxy-only bars are counted exclusively of each other.
            if (EnableResearchMode && V250InsideResearchWindow(snap.Time))
            {
                if (f.TrueEventCount + f.ProxyEventCount > 0) v238BarsWithAnyEvent++;
                if (f.TrueEventCount > 0) v238BarsWithTrueEvent++;
                else if (f.ProxyEventCount > 0) v238BarsWithProxyOnly++;
                if (f.SetupSide != 0) v238BarsWithSetup++;
                if (f.SetupChartConfirmed) v238BarsWithChartConfirmedSetup++;
            }

            // Family counts and the audit record are kept regardless of research mode; the audit
            // for a bar index overwrites any earlier one.
            if (f.SetupSide != 0 && f.SetupFamily != "NONE")
            {
                int n;
                v238SetupFamilyCounts.TryGetValue(f.SetupFamily, out n);
                v238SetupFamilyCounts[f.SetupFamily] = n + 1;
                UnifiedMarketContext ctx = V238ResolvePointInTimeContext(snap, snap.BarIndex, true);
                V238ResearchSetupAudit audit = new V238ResearchSetupAudit();
                audit.BarIndex = snap.BarIndex;
                audit.Time = snap.Time;
                audit.Side = f.SetupSide;
                audit.Score = f.SetupScore;
                audit.Family = f.SetupFamily;
                audit.Code = f.SetupCode;
                // Production validation needs both a validated family and chart confirmation.
                audit.ProductionValidated = V238IsProductionValidatedFamily(f.SetupFamily) && f.SetupChartConfirmed;
                audit.Price = snap.Close;
                // A NaN edge price and NO_EDGE tag mark a missing context.
                audit.EdgePrice = ctx == null ? double.NaN : ctx.EdgePrice;
                audit.EdgeTag = ctx == null ? "NO_EDGE" : (ctx.EdgeTag ?? "NO_EDGE");
                audit.Reason = f.SetupReason + "|" + f.SetupConfirmation;
                v238SetupAuditByBar[snap.BarIndex] = audit;
            }

            // Threshold observations and drawing receive the final snapshot, after any replacement
            // above.
            V239CreateThresholdObservations(snap, f);
            V376DrawLabSignals(snap, f);
        }
    }
}
