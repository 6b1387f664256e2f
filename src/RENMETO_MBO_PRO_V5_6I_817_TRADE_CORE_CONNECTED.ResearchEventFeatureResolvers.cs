/*
 * Builds per-bar research event features for the indicator and turns them into setup verdicts. The
 * resolvers write CVD divergence, market speed, liquidity vacuum and legacy proxy fields onto a
 * feature snapshot. V239TryGetEventData maps each event code to a common side, score, quality and
 * proxy tuple. V238ResolveDominantEvent uses that tuple to pick the strongest eligible event, so
 * it sees this bar's CVD, VAC, AP and DLP values only if their resolvers ran first.
 * V238EvaluateSetupConfirmation passes a setup through ordered gates and records the first one
 * that fails as a label.
 */
using System;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Scans the fixed code list in order and keeps the event with the highest score among
        /// those with a nonzero side that pass eligibility at level 1. The test is strictly
        /// greater, so on equal scores the earlier code in the list wins. If nothing qualifies, the
        /// snapshot gets side 0, score 0 and code "NONE".
        /// </summary>
        private void V238ResolveDominantEvent(V238ResearchFeatureSnapshot f)
        {
            if (f == null) return;
            int bestSide = 0;
            double bestScore = 0.0;
            string bestCode = "NONE";
            string[] codes = new string[] { "A", "AP", "DB", "REJ", "SWP", "ABS", "AF", "PS", "CVD", "VAC", "DL", "DLP", "IMB", "TS", "ICE", "DOM", "UA", "EXH", "TRAP", "VN" };
            foreach (string code in codes)
            {
                int side;
                double score;
                double rawValue;
                string quality;
                bool proxy;
                if (!V239TryGetEventData(code, f, out side, out score, out rawValue, out quality, out proxy)) continue;
                if (!V239EventEligible(code, f, 1)) continue;
                // The candidate's raw score is compared against the stored best, which is clamped
                // to 100. So after a 120 is kept as 100, a later 110 still replaces it.
                if (score <= bestScore) continue;

                // V24.2: legacy proxy summaries remain inspectable, but cannot win the dominant-event
                // role when owner compatibility proxy confirmation is disabled.
                if (!V240AllowLegacyProxyToConfirmSetups && (code == "AP" || code == "DLP")) continue;

                bestSide = side;
                bestScore = Math.Max(0.0, Math.Min(100.0, score));
                bestCode = code;
            }
            f.DominantEventSide = bestSide;
            f.DominantEventScore = bestScore;
            f.DominantEventCode = bestCode;
        }

        /// <summary>
        /// Resets the verdict, then stops at the first gate that fails and writes that gate's
        /// reason into SetupConfirmation. The gates run in this order: context, side, family and
        /// tick size; option vetoes; minimum score; nearby edge; an aligned true Q2 event;
        /// family-specific reaction or acceptance; and a second true event for proxy families.
        /// SetupChartConfirmed becomes true only when every gate passes.
        /// </summary>
        private void V238EvaluateSetupConfirmation(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            if (f == null) return;
            f.SetupChartConfirmed = false;
            // The lane starts as RESEARCH_ONLY whenever a side and family exist. Every early
            // return below keeps that lane unless the veto branch replaces it.
            f.SetupLane = (f.SetupSide != 0 && f.SetupFamily != "NONE") ? "RESEARCH_ONLY" : "NONE";
            f.SetupConfirmation = "NO_SETUP";
            UnifiedMarketContext ctx = snap == null ? null : V238ResolvePointInTimeContext(snap, snap.BarIndex, true);
            // The context lookup is guarded by the ternary, so a null snap reaches this check
            // without being dereferenced. These early exits leave the label at NO_SETUP.
            if (snap == null || ctx == null || f.SetupSide == 0 || f.SetupFamily == "NONE" || TickSize <= 0)
            {
                return;
            }

            
            // Option/context vetos: when no frozen veto exists for this bar, the veto set is
            // recomputed from the current context.
            string v286FrozenVetoIds = V270GetFrozenOptionVetoIds(snap.BarIndex, f.SetupFamily, f.SetupSide);
            if (v286FrozenVetoIds == "NONE") v286FrozenVetoIds = V270ResolveOptionVetoIds(V270CaptureCurrentContext(snap), f.SetupFamily, f.SetupSide);
            // Any result other than "NONE" moves the setup to the veto lane and appends the veto
            // ids to the label. Because it returns here, a veto takes precedence over every later
            // gate, including the score minimum.
            if (v286FrozenVetoIds != "NONE") { f.SetupLane="V272_VETO_RESEARCH_ONLY"; f.SetupConfirmation="V272_VALIDATED_ANTI_CONTEXT_" + v286FrozenVetoIds; return; }


            // The minimum is floored at 1, so a setting of zero or below still rejects a setup
            // score of 0.
            if (f.SetupScore < Math.Max(1, V238ChartSetupMinScore))
            {
                f.SetupConfirmation = "SCORE_LT_CHART_MIN";
                return;
            }

            // A NaN distance becomes MaxValue and always fails the near-edge test, while the sign
            // of a real distance is ignored. For example, with a near-edge setting of 4, a
            // distance of -3 counts as 3 ticks and passes.
            double edgeDistTicks = double.IsNaN(ctx.EdgeDistanceTicks) ? double.MaxValue : Math.Abs(ctx.EdgeDistanceTicks);
            bool hasLocalEdge = !string.IsNullOrEmpty(ctx.EdgeTag) && ctx.EdgeTag != "NO_EDGE" && edgeDistTicks <= Math.Max(1, V238SetupNearEdgeTicks);
            if (!hasLocalEdge)
            {
                f.SetupConfirmation = "NO_TRADABLE_EDGE";
                return;
            }

            if (!V238QualityAtLeast(f.AlignedSourceQuality, 2) || f.AlignedTrueEventCount <= 0)
            {
                f.SetupConfirmation = "NO_ALIGNED_TRUE_Q2_EVENT";
                return;
            }

            int wantedSide = f.SetupSide;
            // Counts how many of the three context sides agree with the setup side, giving a value
            // from 0 to 3. The continuation acceptance test below needs at least 2.
            int contextVotes = 0;
            if (ctx.V221Htf15Side == wantedSide) contextVotes++;
            if (ctx.V221MomentumSide == wantedSide) contextVotes++;
            if (ctx.V132FlowSide == wantedSide) contextVotes++;

            // Exhaustion counts as a reaction only for the EXH observation family. That comparison
            // is ordinal and uses the family name before upper-casing.
            bool exhaustionReaction = f.ExhaustionSide == wantedSide && V239EventEligible("EXH", f, 1) && string.Equals(f.SetupFamily, "EVENT_OBSERVATION_EXH", System.StringComparison.Ordinal);
            bool reactionEvents = (f.TrapSide == wantedSide && V239EventEligible("TRAP", f, 1)) || (f.RejectionSide == wantedSide && V239EventEligible("REJ", f, 1)) || (f.AbsorptionSide == wantedSide && V239EventEligible("ABS", f, 1)) || exhaustionReaction;
            // Signed by the wanted side, so a positive value means the close has moved beyond the
            // edge in the setup's direction. For example, with a 0.25 tick, side 1, close 100.50
            // and edge 100.25 give +1. Side -1, close 100.00 and edge 100.25 also give +1. A NaN
            // edge gives 0, leaving only the V88 acceptance path.
            double edgeDeltaTicks = double.IsNaN(ctx.EdgePrice) ? 0.0 : wantedSide * (snap.Close - ctx.EdgePrice) / TickSize;
            bool acceptanceReaction = (ctx.V88AcceptanceSide == wantedSide && ctx.V88AcceptanceScore >= 52.0) || (edgeDeltaTicks >= 1.0 && contextVotes >= 2);

            // The family is upper-cased here, so the checks below ignore case, unlike the earlier
            // comparison with "NONE".
            string fam = (f.SetupFamily ?? string.Empty).ToUpperInvariant();
            // A family that matches both lists is treated as reversal-like, because the
            // continuation gate below only runs when isReversalLike is false.
            bool isReversalLike = fam.Contains("REVERSAL") || fam.Contains("FAILED_AUCTION") || fam.Contains("RECLAIM") || fam == "A_EDGE_REACTION" || fam == "LARGE_VAP_NODE_REACTION" || fam == "AGGRESSION_FAILURE_AT_EDGE" || fam == "CVD_SWEEP_DIVERGENCE" || fam == "PULL_STACK_EDGE_REACTION" || fam == "EVENT_OBSERVATION_EXH";
            bool isContinuationLike = fam.Contains("CONTINUATION") || fam.Contains("PULLBACK") || fam.Contains("MIGRATION") || fam == "DOM_FLOW_EDGE_CONFLUENCE" || fam == "UNFINISHED_AUCTION_REPAIR";

            if (isReversalLike && !reactionEvents)
            {
                f.SetupConfirmation = "WAIT_REJECTION_OR_ABSORPTION";
                return;
            }
            if (!isReversalLike && isContinuationLike && !acceptanceReaction)
            {
                f.SetupConfirmation = "WAIT_ACCEPTANCE_OR_BREAK";
                return;
            }
            // Families in neither list pass if either a reaction event or acceptance is present.
            if (!isReversalLike && !isContinuationLike && !reactionEvents && !acceptanceReaction)
            {
                f.SetupConfirmation = "WAIT_CONFIRMATION";
                return;
            }

            // Proxy families stay visible for context, but an iceberg/VAP style setup
            // needs a second true event before it is confirmed.
            if ((f.IcebergIsProxy || f.LargeVapSide != 0) && f.AlignedTrueEventCount < 2 && (fam == "ICEBERG_EDGE_RECLAIM" || fam == "LARGE_VAP_NODE_REACTION"))
            {
                f.SetupConfirmation = "PROXY_NEEDS_SECOND_TRUE_EVENT";
                return;
            }

            f.SetupChartConfirmed = true;
            f.SetupLane = "CHART_CONFIRMED";
            // The label names the path that confirmed the setup: reaction for reversal-like,
            // acceptance for continuation-like, or plain edge for others.
            f.SetupConfirmation = isReversalLike ? "TRUE_EVENT+EDGE_REACTION_CONFIRMED" : (isContinuationLike ? "TRUE_EVENT+EDGE_ACCEPTANCE_CONFIRMED" : "TRUE_EVENT+EDGE_CONFIRMED");
        }
        /// <summary>
        /// Clears the divergence fields, then needs nine consecutive snapshots, the current bar
        /// plus eight prior bars keyed by bar index. Any gap or mismatched index aborts with the
        /// cleared values. A bearish case is a bar that trades above the prior eight-bar high,
        /// closes back below it, and has session CVD no more than a tolerance above the CVD of that
        /// high bar. The bullish case mirrors this at the low, and the high case is tested first.
        /// </summary>
        private void V238ResolveCvdDivergence(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            if (f == null) return;
            f.CvdDivergenceSide = 0;
            f.CvdDivergenceScore = 0.0;
            f.CvdDivergenceTag = "CVD_DIV_NONE";
            f.CvdDivergenceQuality = "Q0_UNAVAILABLE";
            if (snap == null || snapshots == null || TickSize <= 0) return;
            // A divergence is computed only when exact footprint, volumetric or tick data exists,
            // or the state is realtime. Otherwise the Q0 defaults stay.
            if (!(f.FootprintExact || hasVolumetric || hasTickSeries || State == State.Realtime)) return;

            List<BarOfSnapshot> window = new List<BarOfSnapshot>();
            for (int lb = 0; lb <= 8; lb++)
            {
                BarOfSnapshot prev;
                if (!snapshots.TryGetValue(snap.BarIndex - lb, out prev) || prev == null || prev.BarIndex != snap.BarIndex - lb) return;
                window.Add(prev);
            }
            List<BarOfSnapshot> priorBars = window.Skip(1).ToList();
            // The window is ordered from newest to oldest, and these LINQ sorts are stable. So
            // when two prior bars share the extreme price, the more recent one supplies the
            // reference CVD.
            BarOfSnapshot priorHighBar = priorBars.OrderByDescending(x => x.High).FirstOrDefault();
            BarOfSnapshot priorLowBar = priorBars.OrderBy(x => x.Low).FirstOrDefault();
            if (priorHighBar == null || priorLowBar == null) return;
            double priorHigh = priorHighBar.High;
            double priorLow = priorLowBar.Low;
            bool sweepHighReject = snap.High > priorHigh && snap.Close < priorHigh;
            bool sweepLowReclaim = snap.Low < priorLow && snap.Close > priorLow;
            Func<BarOfSnapshot,double> cvdSelector = x => x == null ? 0.0 : x.SessionCumulativeDelta;
            double nowCvd = cvdSelector(snap);
            double priorHighCvd = cvdSelector(priorHighBar);
            double priorLowCvd = cvdSelector(priorLowBar);
            // Sets the tolerance for how far CVD may move against the signal, at 20% of
            // DeltaMinVolume and never below 1. For example, a DeltaMinVolume of 200 allows 40.
            double minCvdShift = Math.Max(1.0, DeltaMinVolume * 0.20);
            int side=0; double edge=0,cvd=0;
            // The CVD contribution is clamped at zero, so CVD slightly beyond the prior extreme
            // but within tolerance still signals, adding nothing from CVD.
            if (sweepHighReject && nowCvd <= priorHighCvd + minCvdShift){side=-1; edge=Math.Max(0.0, snap.High-priorHigh)/TickSize; cvd=Math.Max(0.0, priorHighCvd-nowCvd);} 
            else if (sweepLowReclaim && nowCvd >= priorLowCvd - minCvdShift){side=1; edge=Math.Max(0.0, priorLow-snap.Low)/TickSize; cvd=Math.Max(0.0, nowCvd-priorLowCvd);} 
            // The score is a base of 52, plus 5 per sweep tick up to 22, plus up to 26 from the
            // CVD shift. For example, a 2-tick sweep adds 10, and a 100-contract CVD drop with
            // DeltaMinVolume 200 adds 7.5, giving 69.5. The quality is Q3 with exact footprint or
            // volumetric data, and Q2 otherwise.
            if(side==0)return; double deltaScale=Math.Max(1.0,DeltaMinVolume); f.CvdDivergenceSide=side; f.CvdDivergenceScore=Math.Min(100.0,52.0+Math.Min(22.0,edge*5.0)+Math.Min(26.0,cvd/deltaScale*15.0)); f.CvdDivergenceTag=side>0?"SESSION_CVD_BULL_SWEEP_DIVERGENCE":"SESSION_CVD_BEAR_SWEEP_DIVERGENCE"; f.CvdDivergenceQuality=f.FootprintExact||hasVolumetric?"Q3_EXACT_SESSION_CVD_PATH":"Q2_TICK_LIVE_SESSION_CVD_PATH"; }
        /// <summary>
        /// Clears the speed and vacuum fields, scores speed from true tape timing when available or
        /// else from a bar proxy that needs a delta-bar side, and then derives a vacuum. The vacuum
        /// comes from a tape sweep of quality 2 or better plus a DOM or speed release. Only when no
        /// such sweep exists is the bar-expansion proxy tried, which needs a delta-bar side, a
        /// speed of at least 65 and a bar range of at least 10 ticks. That proxy is capped at 65
        /// and flagged as a proxy.
        /// </summary>
        private void V238ResolveMarketSpeedAndVacuum(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            if (f==null) return; f.MarketSpeedScore=0; f.MarketSpeedPrints=0; f.MarketSpeedVolume=0; f.MarketSpeedTag="SPEED_NA"; f.MarketSpeedQuality="Q0_UNAVAILABLE"; f.LiquidityVacuumSide=0; f.LiquidityVacuumScore=0; f.LiquidityVacuumTag="VACUUM_NONE"; f.LiquidityVacuumQuality="Q0_UNAVAILABLE"; f.LiquidityVacuumIsProxy=false;
            if(snap==null||TickSize<=0)return;
            // V24.1: true speed must come from trade-tape timing. Historical speed is only used when
            // historical tape timing is allowed, so replay cannot mix analysis-state timing with true tape metadata.
            UnifiedMarketContext ctx = V238ResolvePointInTimeContext(snap, snap.BarIndex, true);
            bool hasTrueSpeed = ctx!=null && (State==State.Realtime || V239AllowHistoricalTapeTiming) && ctx.TapeSpeed>0.0;
            // TapeSpeed is rounded to a whole print count, so a speed below 0.5 rounds to 0 and
            // drops to the bar proxy branch.
            int prints = hasTrueSpeed ? (int)Math.Round(ctx.TapeSpeed) : 0;
            double vol = hasTrueSpeed ? Math.Max(0.0, ctx.TapeBuyVolume + ctx.TapeSellVolume) : 0.0;
            double spanTicks=Math.Max(0.0,(snap.High-snap.Low)/TickSize); double tapeVol=Math.Max(0.0,snap.Buy+snap.Sell);
            if(hasTrueSpeed && prints>0 && vol>0)
            {
                // For example, 10 prints add 30, 500 volume with BigTradeMinVolume 100 adds 50,
                // and an 8-tick range adds 11.2, for 91.2 and SPEED_FAST_TRUE_TAPE. The tag
                // thresholds are 75 and 50.
                f.MarketSpeedPrints=prints; f.MarketSpeedVolume=vol; f.MarketSpeedScore=Math.Min(100.0, prints*3.0 + vol/Math.Max(1,BigTradeMinVolume)*10.0 + Math.Min(20.0,spanTicks*1.4) + (f.TapeSweepSide!=0 ? f.TapeSweepScore*0.18 : 0.0)); f.MarketSpeedTag=f.MarketSpeedScore>=75?"SPEED_FAST_TRUE_TAPE":(f.MarketSpeedScore>=50?"SPEED_ACTIVE_TRUE_TAPE":"SPEED_NORMAL_TRUE_TAPE"); f.MarketSpeedQuality="Q2_TRUE_TAPE_WINDOW";
            }
            else if(tapeVol>0 && f.DeltaBarSide!=0)
            {
                // The proxy is capped at 74. For example, a 10-tick range adds 18 and a delta of
                // 300 with DeltaMinVolume 200 adds 19.5, so 20 + 18 + 19.5 = 57.5, which earns
                // SPEED_BAR_PROXY_HIGH.
                f.MarketSpeedVolume=tapeVol; f.MarketSpeedScore=Math.Min(74.0, 20.0 + Math.Min(28.0,spanTicks*1.8) + Math.Min(26.0,Math.Abs(f.DeltaBarValue)/Math.Max(1,DeltaMinVolume)*13.0)); f.MarketSpeedTag=f.MarketSpeedScore>=55?"SPEED_BAR_PROXY_HIGH":"SPEED_BAR_PROXY_NORMAL"; f.MarketSpeedQuality="Q1_BAR_SPEED_PROXY";
            }
            // When a qualifying sweep exists but neither release holds, no vacuum is written and
            // the bar-expansion proxy is not tried. When both releases hold, the DOM tag and
            // quality win. For example, a sweep of 80 and a DOM score of 60 give 41.6 + 16.8 =
            // 58.4.
            if(f.TapeSweepSide!=0 && V238QualityAtLeast(f.TapeSweepQuality,2))
            {
                bool domRelease = f.DomFlowSide==f.TapeSweepSide && V238QualityAtLeast(f.DomFlowQuality,2) && f.DomFlowScore>=58.0;
                bool speedRelease = V238QualityAtLeast(f.MarketSpeedQuality,2) && f.MarketSpeedScore>=65.0;
                if(domRelease||speedRelease) { f.LiquidityVacuumSide=f.TapeSweepSide; f.LiquidityVacuumScore=Math.Min(100.0, f.TapeSweepScore*0.52 + (domRelease?f.DomFlowScore*0.28:0.0) + (speedRelease?f.MarketSpeedScore*0.25:0.0)); f.LiquidityVacuumTag = domRelease ? "VACUUM_TAPE_SWEEP_DOM_RELEASE" : "VACUUM_TAPE_SWEEP_SPEED"; f.LiquidityVacuumQuality = domRelease ? "Q3_TAPE_DOM_VACUUM" : "Q2_TAPE_SPEED_VACUUM"; f.LiquidityVacuumIsProxy=false; }
            }
            else if(f.DeltaBarSide!=0 && f.MarketSpeedScore>=65.0 && spanTicks>=10.0) { f.LiquidityVacuumSide=f.DeltaBarSide; f.LiquidityVacuumScore=Math.Min(65.0,35.0+spanTicks*1.2+Math.Abs(f.DeltaBarValue)/Math.Max(1,DeltaMinVolume)*8.0); f.LiquidityVacuumTag="VACUUM_BAR_EXPANSION_PROXY"; f.LiquidityVacuumQuality="Q1_BAR_VACUUM_PROXY"; f.LiquidityVacuumIsProxy=true; }
        }
        /// <summary>
        /// Derives two legacy proxies from the bar's per-price buy and sell maps: a heavy price
        /// level and a count of one-sided levels. Their fields are written only when the thresholds
        /// are met, and nothing here clears them.
        /// </summary>
        private void V240PopulateLegacyProxyEvents(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            if (snap == null || f == null) return;
            if (snap.BuyByPrice == null || snap.SellByPrice == null) return;

            // Covers every price key present in either map, in ascending order, so a level missing
            // from one side reads through GetMapValue.
            List<int> keys = snap.BuyByPrice.Keys.Union(snap.SellByPrice.Keys).Distinct().OrderBy(x => x).ToList();
            if (keys.Count == 0) return;

            int topKey = 0;
            double topVolume = 0.0;
            double topDelta = 0.0;
            int deltaLevels = 0;
            int fadeLevels = 0;
            double totalOpposite = 0.0;
            double totalEstimatedAbsorbed = 0.0;
            int thresh = Math.Max(1, V240LegacyDeltaLadderProxyMinLevelDelta);

            foreach (int key in keys)
            {
                double b = GetMapValue(snap.BuyByPrice, key);
                double s = GetMapValue(snap.SellByPrice, key);
                double vol = b + s;
                double lvlDelta = b - s;
                // The strict test keeps the lowest price key when two levels tie on volume.
                if (vol > topVolume) { topVolume = vol; topDelta = lvlDelta; topKey = key; }

                // Legacy DL compatibility proxy: level-delta agreement is not an exact estimated-absorption/fade pair.
                // It is retained as proxy context only.
                if (lvlDelta >= thresh) { deltaLevels++; totalOpposite += lvlDelta; }
                else if (lvlDelta <= -thresh) { fadeLevels++; totalEstimatedAbsorbed += -lvlDelta; }
            }

            double minVol = Math.Max(1, V240LegacyBigTradeProxyDetectionMinVolume);
            if (topVolume >= minVol)
            {
                // A balanced top level falls back to the sign of the bar's own delta. If that is
                // also zero, no big-trade proxy is written.
                int bigSide = topDelta > 0 ? 1 : (topDelta < 0 ? -1 : Math.Sign(snap.Delta));
                if (bigSide != 0)
                {
                    f.LegacyBigTradeProxySide = bigSide;
                    f.LegacyBigTradeProxyVolume = topVolume;
                    f.LegacyBigTradeProxyPrice = KeyToPrice(topKey);
                    double sameSideRatio = Math.Abs(topDelta) / Math.Max(1.0, topVolume);
                    // For example, a top volume of 300 with a research minimum of 200 adds 36, and
                    // a delta of 150 gives a ratio of 0.5 that adds 14, so 32 + 36 + 14 = 82.
                    f.LegacyBigTradeProxyScore = Math.Min(100.0, 32.0 + (topVolume / Math.Max(1.0, V240LegacyBigTradeProxyResearchMinVolume)) * 24.0 + (sameSideRatio * 28.0));
                    f.LegacyBigTradeProxyTag = bigSide > 0 ? "A_PROXY_VAP_BUY" : "A_PROXY_VAP_SELL";
                }
            }

            int maxSeen = Math.Max(deltaLevels, fadeLevels);
            // Equal level counts are broken by total delta, and equal totals favour the buy side.
            // With no qualifying levels the side is 1 but the strength is 0, so nothing is
            // written.
            int side = deltaLevels == fadeLevels ? (totalOpposite >= totalEstimatedAbsorbed ? 1 : -1) : (deltaLevels > fadeLevels ? 1 : -1);
            double legacyStrength = side > 0 ? totalOpposite : totalEstimatedAbsorbed;
            int minLevels = Math.Max(1, V240LegacyDeltaLadderProxyMinLevels);
            if (maxSeen >= minLevels && legacyStrength > 0)
            {
                f.LegacyDeltaLadderProxySide = side;
                f.LegacyDeltaLadderProxyLevels = maxSeen;
                f.LegacyDeltaLadderProxyTotalDelta = legacyStrength;
                // For example, with thresh 20, three levels and a total of 120, the score is 24 +
                // 33 + (120 / 60) × 22 = 101, clamped to 100.
                f.LegacyDeltaLadderProxyScore = Math.Min(100.0, 24.0 + maxSeen * 11.0 + (legacyStrength / Math.Max(1.0, thresh * maxSeen)) * 22.0);
                f.LegacyDeltaLadderProxyTag = side > 0 ? "DL_PROXY_BUY" : "DL_PROXY_SELL";
            }
        }

        /// <summary>
        /// Sets every out value before any check, so callers get neutral defaults on a null
        /// snapshot or an unknown code, and the method returns false for both. The code is
        /// upper-cased first. The method returns true only for a known code whose side is nonzero.
        /// </summary>
        private bool V239TryGetEventData(string code, V238ResearchFeatureSnapshot f, out int side, out double score, out double rawValue, out string quality, out bool isProxy)
        {
            side = 0; score = 0.0; rawValue = 0.0; quality = "Q0_UNAVAILABLE"; isProxy = false;
            if (f == null) return false;
            switch ((code ?? string.Empty).ToUpperInvariant())
            {
                case "A":
                    side = f.BigTradeSide;
                    rawValue = f.BigTradeVolume;
                    // The score uses a fixed divisor of 50: a volume of 100 gives 35 + 50 = 85,
                    // and a volume of 120 or more reaches the cap of 100.
                    score = side == 0 ? 0.0 : Math.Min(100.0, 35.0 + rawValue / Math.Max(1.0, 50.0) * 25.0);
                    quality = f.BigTradeQuality;
                    isProxy = f.BigTradeIsProxy;
                    break;
                case "AP":
                    // V24.2 compatibility: old heavy-bar proxy remains a proxy and never becomes confirmed delivery.
                    side = f.LegacyBigTradeProxySide;
                    rawValue = f.LegacyBigTradeProxyVolume;
                    score = f.LegacyBigTradeProxyScore;
                    quality = "Q1_LEGACY_VAP_PROXY";
                    isProxy = true;
                    break;
                case "DB":
                    side = f.DeltaBarSide;
                    rawValue = Math.Abs(f.DeltaBarValue);
                    score = f.DeltaBarScore;
                    quality = f.DeltaBarQuality;
                    isProxy = false;
                    break;
                case "REJ":
                    side = f.RejectionSide;
                    rawValue = f.RejectionScore;
                    score = f.RejectionScore;
                    quality = f.RejectionQuality;
                    // REJ, SWP and AF leave isProxy at its default of false.
                    break;
                case "SWP":
                    side = f.SweepSide;
                    rawValue = f.SweepScore;
                    score = f.SweepScore;
                    quality = f.SweepQuality;
                    break;
                case "ABS":
                    side = f.AbsorptionSide;
                    rawValue = f.AbsorptionScore;
                    score = f.AbsorptionScore;
                    quality = f.AbsorptionQuality;
                    isProxy = f.AbsorptionIsProxy;
                    break;
                case "AF":
                    side = f.AggressionFailureSide;
                    rawValue = f.AggressionFailureScore;
                    score = f.AggressionFailureScore;
                    quality = f.AggressionFailureQuality;
                    break;
                case "PS":
                    side = f.PullStackSide;
                    rawValue = f.PullStackScore;
                    score = f.PullStackScore;
                    quality = f.PullStackQuality;
                    isProxy = f.PullStackIsProxy;
                    break;
                case "CVD":
                    side = f.CvdDivergenceSide;
                    rawValue = f.CvdDivergenceScore;
                    score = f.CvdDivergenceScore;
                    quality = f.CvdDivergenceQuality;
                    isProxy = false;
                    break;
                case "VAC":
                    side = f.LiquidityVacuumSide;
                    rawValue = f.LiquidityVacuumScore;
                    score = f.LiquidityVacuumScore;
                    quality = f.LiquidityVacuumQuality;
                    isProxy = f.LiquidityVacuumIsProxy;
                    break;
                case "DL":
                    side = f.DeltaLadderSide;
                    rawValue = f.DeltaLadderScore;
                    score = f.DeltaLadderScore;
                    // Quality and proxy status follow FootprintExact alone, not a stored quality
                    // field.
                    quality = f.FootprintExact ? "Q3_EXACT_FOOTPRINT" : "Q1_PROXY";
                    isProxy = !f.FootprintExact;
                    break;
                case "DLP":
                    // V24.2 compatibility: legacy level/opposite-contract proxy remains proxy-only.
                    side = f.LegacyDeltaLadderProxySide;
                    rawValue = f.LegacyDeltaLadderProxyScore;
                    score = f.LegacyDeltaLadderProxyScore;
                    quality = "Q1_LEGACY_LEVEL_COUNT_PROXY";
                    isProxy = true;
                    break;
                case "IMB":
                    side = f.DiagonalSide;
                    rawValue = f.DiagonalScore;
                    score = f.DiagonalScore;
                    quality = f.FootprintExact ? "Q3_EXACT_FOOTPRINT" : "Q1_PROXY";
                    isProxy = !f.FootprintExact;
                    break;
                case "TS":
                    side = f.TapeSweepSide;
                    rawValue = f.TapeSweepScore;
                    score = f.TapeSweepScore;
                    quality = f.TapeSweepQuality;
                    // A tape sweep counts as a proxy whenever its quality is below 2.
                    isProxy = !V238QualityAtLeast(f.TapeSweepQuality, 2);
                    break;
                case "ICE":
                    side = f.IcebergSide;
                    rawValue = f.IcebergScore;
                    score = f.IcebergScore;
                    quality = f.IcebergQuality;
                    isProxy = f.IcebergIsProxy;
                    break;
                case "DOM":
                    side = f.DomFlowSide;
                    rawValue = f.DomFlowScore;
                    score = f.DomFlowScore;
                    quality = f.DomFlowQuality;
                    isProxy = !V238QualityAtLeast(f.DomFlowQuality, 2);
                    break;
                case "UA":
                    side = f.UnfinishedAuctionSide;
                    rawValue = f.UnfinishedAuctionScore;
                    score = f.UnfinishedAuctionScore;
                    quality = f.FootprintExact ? "Q3_EXACT_FOOTPRINT" : "Q1_PROXY";
                    isProxy = !f.FootprintExact;
                    break;
                case "EXH":
                    side = f.ExhaustionSide;
                    rawValue = f.ExhaustionScore;
                    score = f.ExhaustionScore;
                    quality = f.FootprintExact ? "Q3_EXACT_FOOTPRINT" : "Q1_PROXY";
                    isProxy = !f.FootprintExact;
                    break;
                case "DP":
                    side = f.DeltaPocSide;
                    rawValue = Math.Abs(f.DeltaPocShiftTicks);
                    // The score is 45 plus 10 per tick of delta POC shift, so a 3-tick shift
                    // scores 75.
                    score = Math.Min(100.0, 45.0 + rawValue * 10.0);
                    quality = f.FootprintExact ? "Q3_EXACT_FOOTPRINT" : "Q1_PROXY";
                    isProxy = !f.FootprintExact;
                    break;
                case "TRAP":
                    side = f.TrapSide;
                    rawValue = f.TrapScore;
                    score = f.TrapScore;
                    quality = f.FootprintExact ? "Q3_EXACT_FOOTPRINT" : "Q1_PROXY";
                    isProxy = !f.FootprintExact;
                    break;
                case "VN":
                    side = f.LargeVapSide;
                    rawValue = f.LargeVapVolume;
                    score = f.LargeVapScore;
                    // An exact footprint labels this node Q2, not the Q3 used by the other
                    // footprint-based codes.
                    quality = f.FootprintExact ? "Q2_VOLUMETRIC_NODE" : "Q1_PROXY";
                    isProxy = !f.FootprintExact;
                    break;
                default:
                    return false;
            }
            return side != 0;
        }
    }
}
