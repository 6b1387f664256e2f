/*
 * Scores order-flow events stored on the shared unifiedContext and turns them into chart labels
 * for one bar. UpdateV87CauseEngine and UpdateV60CompositeEventScore read each event's side and
 * score from the context and write back a combined side, score and tag. DrawV86ChartEventMarkers
 * runs the display path in a fixed order: the cooldown filter, then bull/bear dominance, then the
 * dominance quality check, then collecting, ranking and drawing the strongest text labels with
 * arrows. Cooldown state lives in per-event fields passed by ref, so it carries over from bar to
 * bar. The file also declares hidden script parameters for general setup shadow markers and
 * liquidity mitigation research.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using System.Linq;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using System.Web.Script.Serialization;
using WpfSize = System.Windows.Size;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {

        /// <summary>
        /// Sums up to eight event sources into long and short tallies and keeps the side whose
        /// summed score is higher. Example with a multiplier of 0.5: iceberg long 60 and sweep long
        /// 70 give longScore 130 and 2 votes; near an edge this becomes 145, the penalty is max(1,
        /// 2 × 0.5) = 1, and the result is capped at 100.
        /// </summary>
        private void UpdateV87CauseEngine(BarOfSnapshot snap)
        {
            // On an early return the V87 fields on the context keep whatever values they already
            // had.
            if (!EnableV87CauseEngine || snap == null || unifiedContext == null) return;

            int longVotes = 0, shortVotes = 0;
            double longScore = 0.0, shortScore = 0.0;
            string longReason = "", shortReason = "";

            // Closure that updates the local tallies. Callers pass a score of 0.0 when a source is
            // below its own threshold, and this guard then drops it. Side 0 and empty tags are
            // also dropped. Reason tags on each side are joined with "+".
            Action<int,double,string> Add = delegate(int side, double score, string tag)
            {
                if (side == 0 || score <= 0.0 || string.IsNullOrEmpty(tag)) return;
                if (side > 0) { longVotes++; longScore += score; longReason = string.IsNullOrEmpty(longReason) ? tag : longReason + "+" + tag; }
                else if (side < 0) { shortVotes++; shortScore += score; shortReason = string.IsNullOrEmpty(shortReason) ? tag : shortReason + "+" + tag; }
            };

            // Near means a real edge within max(12, V61EdgeNearTicks + 8) ticks. For example,
            // V61EdgeNearTicks of 2 gives 12 ticks, and 6 gives 14.
            bool nearEdge = unifiedContext.EdgeTag != "NO_EDGE" && unifiedContext.EdgeDistanceTicks <= Math.Max(12, V61EdgeNearTicks + 8);

            // Iceberg needs a fixed 55, while absorption and sweep use the native-confidence
            // minimum. Each passing source adds its full score.
            Add(unifiedContext.V80IcebergSide, unifiedContext.V80IcebergScore >= 55.0 ? unifiedContext.V80IcebergScore : 0.0, unifiedContext.V80IcebergTag);
            Add(unifiedContext.AbsorptionSide, unifiedContext.V77AbsorptionQuality >= V355DMinNativeConfidence ? unifiedContext.V77AbsorptionQuality : 0.0, unifiedContext.AbsorptionTag);
            Add(unifiedContext.V80SweepSide, unifiedContext.V80SweepScore >= V355DMinNativeConfidence ? unifiedContext.V80SweepScore : 0.0, unifiedContext.V80SweepTag);
            // The pull-stack threshold is the larger of V410MboN and V85PullStackMinScore - 5.
            Add(unifiedContext.V80PullStackProxySide, unifiedContext.V80PullStackProxyScore >= Math.Max(V410MboN, V85PullStackMinScore - 5) ? unifiedContext.V80PullStackProxyScore : 0.0, unifiedContext.V80PullStackProxyTag);
            // Tape reconstruction and footprint are discounted to 75% and 55% of their scores, so
            // they count for less than the native sources.
            Add(unifiedContext.V80TapeReconSide, unifiedContext.V80TapeReconScore >= V355DMinProxyConfidence ? unifiedContext.V80TapeReconScore * 0.75 : 0.0, unifiedContext.V80TapeReconTag);
            Add(unifiedContext.V80FootprintSide, unifiedContext.V80FootprintScore >= 55.0 ? unifiedContext.V80FootprintScore * 0.55 : 0.0, unifiedContext.V80FootprintTag);
            // Delta ladder and big trade add fixed weights of 18 and 20, whatever their strength.
            // A big trade counts only when its volume reaches BigTradeMinVolume.
            Add(unifiedContext.DeltaLadderSide, unifiedContext.DeltaLadderSide != 0 ? 18.0 : 0.0, unifiedContext.DeltaLadderTag);
            Add(unifiedContext.LastBigTradeSide, unifiedContext.LastBigTradeVolume >= BigTradeMinVolume ? 20.0 : 0.0, unifiedContext.LastBigTradeTag);

            // Equal totals, including both zero, leave no winning side.
            int bestSide = longScore > shortScore ? 1 : (shortScore > longScore ? -1 : 0);
            double bestScore = Math.Max(longScore, shortScore);
            // Only the winning side's votes feed the count penalty below.
            int votes = bestSide > 0 ? longVotes : (bestSide < 0 ? shortVotes : 0);
            string reason = bestSide > 0 ? longReason : (bestSide < 0 ? shortReason : "NONE");

            // The edge bonus (+15) and the node bonus (+8) apply only when a side won. They are
            // added before the count penalty, so they are divided along with the base score.
            if (bestSide != 0 && nearEdge)
            {
                bestScore += 15.0;
                reason += "+EDGE:" + unifiedContext.EdgeTag;
            }

            if (bestSide != 0 && unifiedContext.V80VolumeNodeSide == bestSide)
            {
                bestScore += 8.0;
                reason += "+NODE";
            }

            // Each agreeing vote raises the divisor, and the floor of 1 means the division can
            // only shrink the score. Example: 3 votes × 0.5 = 1.5, so 150 becomes 100, and the cap
            // keeps it at 100 or below.
            double countPenalty = Math.Max(1.0, votes * V354ProxyForceMultiplier);
            bestScore = Math.Min(100.0, bestScore / countPenalty);

            // The score and reason are stored even below V87CauseMinScore. In that case only the
            // side is forced to 0, which makes the tag CAUSE_NONE.
            unifiedContext.V87CauseSide = bestScore >= V87CauseMinScore ? bestSide : 0;
            unifiedContext.V87CauseScore = bestScore;
            unifiedContext.V87CauseReason = reason;
            unifiedContext.V87CauseTag = unifiedContext.V87CauseSide > 0 ? "CAUSE_LONG" : (unifiedContext.V87CauseSide < 0 ? "CAUSE_SHORT" : "CAUSE_NONE");
        }

        /// <summary>
        /// Adds fixed or capped contributions from fusion (65% of its score, capped at 65),
        /// absorption quality (capped at 18), strong tape reconstruction (a flat 12), iceberg,
        /// sweep and a nearby edge (capped at 10). Example: fusion 100 gives 65 and tape 70 adds
        /// 12, so 77 is tagged V85_A_EVENT.
        /// </summary>
        private void UpdateV60CompositeEventScore()
        {
            double s = 0.0;
            if (unifiedContext.V80FusionSide != 0) s += Math.Min(65.0, unifiedContext.V80FusionScore * 0.65);
            if (unifiedContext.AbsorptionSide != 0 && unifiedContext.V77AbsorptionQuality >= V355DMinNativeConfidence) s += Math.Min(18.0, unifiedContext.V77AbsorptionQuality * V354StructureWeight);
            if (unifiedContext.V80TapeReconSide != 0 && unifiedContext.V80TapeReconScore >= 65.0) s += 12.0;
            // Iceberg and sweep each add the value of V356DMboSameSideEpisodeTicks once their
            // score reaches V354ChallengeMinForce.
            if (unifiedContext.V80IcebergSide != 0 && unifiedContext.V80IcebergScore >= V354ChallengeMinForce) s += V356DMboSameSideEpisodeTicks;
            if (unifiedContext.V80SweepSide != 0 && unifiedContext.V80SweepScore >= V354ChallengeMinForce) s += V356DMboSameSideEpisodeTicks;
            // This edge test is tighter than the cause engine's: within max(6, V61EdgeNearTicks +
            // 2) ticks.
            if (unifiedContext.EdgeTag != "NO_EDGE" && unifiedContext.EdgeDistanceTicks <= Math.Max(6, V61EdgeNearTicks + 2)) s += Math.Min(10.0, unifiedContext.EdgeScore * V354PersistenceWeight);

            unifiedContext.AdvancedEventScore = Math.Min(100.0, s);
            // The tag is taken from the uncapped sum, tested from the highest band down. Since the
            // cap is 100, this gives the same band as the stored capped score.
            unifiedContext.AdvancedEventTag = s >= 80.0 ? "V85_A_PLUS_EVENT" : s >= 65.0 ? "V85_A_EVENT" : s >= V355DMinNativeConfidence ? "V85_VALID_EVENT" : "V85_LIGHT_EVENT";
            // Bars scoring 30 or more are recorded as the last advanced event bar.
            if (s >= 30.0) v60LastAdvancedEventBar = unifiedContext.BarIndex;
        }

        /// <summary>
        /// Suppresses a repeat of the same side within cooldownBars unless the score rises by at
        /// least V92UpgradeScoreDelta over the last shown score. Example with cooldown 3 and delta
        /// 10, after a long shown at bar 100 with score 60: at bar 102, long 65 is hidden but long
        /// 72 is shown. At bar 104 any long is shown, because the gap of 4 is above 3.
        /// </summary>
        private bool V92ShouldShowEvent(ref int lastBar, ref int lastSide, ref double lastScore, int side, double score, int cooldownBars, string eventName, int barIndex)
        {
            // These pass-through cases return true without touching the stored bar, side or score.
            if (!EnableV92EventCooldownFilter || side == 0 || cooldownBars <= 0) return true;

            bool sameSide = side == lastSide;
            bool withinCooldown = barIndex - lastBar <= cooldownBars;
            bool upgrade = sameSide && score >= lastScore + V92UpgradeScoreDelta;

            // A hidden event does not update the stored state, so the cooldown keeps counting from
            // the last event that was shown.
            if (sameSide && withinCooldown && !upgrade)
            {
                // Only appends a tag such as "|ABS_DUP"; this method never clears the reason
                // string.
                unifiedContext.V92FilterReason = unifiedContext.V92FilterReason + "|" + eventName + "_DUP";
                return false;
            }

            // A shown event becomes the new baseline for the next comparison, including a side
            // flip.
            lastBar = barIndex;
            lastSide = side;
            lastScore = score;
            return true;
        }

        /// <summary>
        /// Runs seven event kinds through the cooldown check. Each kind has its own ref triple of
        /// last bar, side and score, so one kind's cooldown never blocks another.
        /// </summary>
        private void UpdateV92EventDisplayFilter(int barIndex)
        {
            if (unifiedContext == null) return;

            unifiedContext.V92ShowAbsEvent = V92ShouldShowEvent(ref v92LastAbsBar, ref v92LastAbsSide, ref v92LastAbsScore,
                unifiedContext.AbsorptionSide, unifiedContext.V91AbsorptionChartStrength, V92AbsCooldownBars, "ABS", barIndex);

            unifiedContext.V92ShowDladEvent = V92ShouldShowEvent(ref v92LastDladBar, ref v92LastDladSide, ref v92LastDladScore,
                unifiedContext.DeltaLadderSide, unifiedContext.V91DeltaLadderStrength, V92DladCooldownBars, "DLAD", barIndex);

            unifiedContext.V92ShowIceEvent = V92ShouldShowEvent(ref v92LastIceBar, ref v92LastIceSide, ref v92LastIceScore,
                unifiedContext.V80IcebergSide, unifiedContext.V80IcebergScore, V92IceCooldownBars, "ICE", barIndex);

            unifiedContext.V92ShowPsEvent = V92ShouldShowEvent(ref v92LastPsBar, ref v92LastPsSide, ref v92LastPsScore,
                unifiedContext.V80PullStackProxySide, unifiedContext.V80PullStackProxyScore, V92PsCooldownBars, "PS", barIndex);

            unifiedContext.V92ShowTrEvent = V92ShouldShowEvent(ref v92LastTrBar, ref v92LastTrSide, ref v92LastTrScore,
                unifiedContext.V80TapeReconSide, unifiedContext.V80TapeReconScore, V92TrCooldownBars, "TR", barIndex);

            // The footprint check uses V92TrCooldownBars as its cooldown length but keeps its own
            // state fields.
            unifiedContext.V92ShowFpEvent = V92ShouldShowEvent(ref v92LastFpBar, ref v92LastFpSide, ref v92LastFpScore,
                unifiedContext.V80FootprintSide, unifiedContext.V80FootprintScore, V92TrCooldownBars, "FP", barIndex);

            // The fusion strength is the larger of the fusion and auction scores.
            unifiedContext.V92ShowFusEvent = V92ShouldShowEvent(ref v92LastFusBar, ref v92LastFusSide, ref v92LastFusScore,
                unifiedContext.V80FusionSide, Math.Max(unifiedContext.V80FusionScore, unifiedContext.V88AuctionScore), V92FusCooldownBars, "FUS", barIndex);
        }

        /// <summary>
        /// Sums the strengths of every source that points to the given side. The total is not
        /// capped, so it can exceed 100. The result is 0 for side 0 or when there is no context.
        /// </summary>
        private double V95SideScore(int side)
        {
            if (unifiedContext == null || side == 0) return 0.0;
            double s = 0.0;

            if (unifiedContext.AbsorptionSide == side) s += Math.Max(unifiedContext.V91AbsorptionChartStrength, unifiedContext.AbsorptionScore);
            if (unifiedContext.DeltaLadderSide == side) s += unifiedContext.V91DeltaLadderStrength * 0.75;
            if (unifiedContext.V80IcebergSide == side) s += unifiedContext.V80IcebergScore;
            // An order-book wall counts on the side it favours: bid wall quality for longs and ask
            // wall quality for shorts, scaled by V410PartialShare.
            if (unifiedContext.V99OrderBookSide == side) s += (side > 0 ? unifiedContext.V99BidWallQuality : unifiedContext.V99AskWallQuality) * V410PartialShare;
            if (V106UseDomInEventFusion)
            {
                // DOM bias counts only when its text matches the side, "BID" for long and "ASK"
                // for short. It adds 35% of the absolute bias score.
                if ((side > 0 && unifiedContext.V106DomBias == "BID") || (side < 0 && unifiedContext.V106DomBias == "ASK"))
                    s += Math.Abs(unifiedContext.V106DomBiasScore) * 0.35;
            }
            if (V110WallScoreBoostToFusion)
            {
                double wall = side > 0 ? unifiedContext.V110BestBidWallScore : unifiedContext.V110BestAskWallScore;
                // A best wall score adds its weighted value only once it reaches the display
                // threshold.
                if (wall >= V110WallScoreDisplayThreshold) s += wall * V110WallScoreFusionWeight;
            }
            if (unifiedContext.V80PullStackProxySide == side) s += unifiedContext.V80PullStackProxyScore;
            if (unifiedContext.V80TapeReconSide == side) s += unifiedContext.V80TapeReconScore * 0.55;
            if (unifiedContext.V80FootprintSide == side) s += unifiedContext.V80FootprintScore * 0.55;
            if (unifiedContext.V80FusionSide == side) s += Math.Max(unifiedContext.V80FusionScore, unifiedContext.V88AuctionScore);

            return s;
        }

        /// <summary>
        /// Compares the bull and bear totals. Example: bull 180 and bear 140 give a difference of
        /// 40, so with V95DominanceMinDiff 30 the result is DOM95_BULL, while with 50 it is
        /// DOM95_BAL.
        /// </summary>
        private void UpdateV95Dominance()
        {
            if (unifiedContext == null) return;

            unifiedContext.V95BullScore = V95SideScore(1);
            unifiedContext.V95BearScore = V95SideScore(-1);
            unifiedContext.V95DominanceDiff = Math.Abs(unifiedContext.V95BullScore - unifiedContext.V95BearScore);

            if (unifiedContext.V95DominanceDiff < V95DominanceMinDiff)
            {
                unifiedContext.V95DominantSide = 0;
                unifiedContext.V95DominanceTag = "DOM95_BAL";
                return;
            }

            unifiedContext.V95DominantSide = unifiedContext.V95BullScore > unifiedContext.V95BearScore ? 1 : -1;
            unifiedContext.V95DominanceTag = unifiedContext.V95DominantSide > 0 ? "DOM95_BULL" : "DOM95_BEAR";
        }

        /// <summary>
        /// Draws one dominance arrow unless headless research mode is on or arrows are turned off.
        /// </summary>
        private void V95DrawArrow(int barIndex, int barsAgo, bool isBull, double y)
        {
            if (V227HeadlessHistoricalResearch()) return;
            if (!V95ShowEventArrows) return;
            // The tag combines direction, bar index and the price height rounded to whole ticks.
            // Redrawing at the same height replaces the arrow instead of adding one. The Math.Max
            // floor avoids division by zero when TickSize is 0. Example: y 4500.25 with tick 0.25
            // gives 18001.
            string tag = "AK_V95_ARROW_" + (isBull ? "B_" : "S_") + barIndex.ToString() + "_" + ((int)Math.Round(y / Math.Max(TickSize, 0.0000001))).ToString();

            if (isBull)
                Draw.ArrowUp(this, tag, false, barsAgo, y, Brushes.LimeGreen);
            else
                Draw.ArrowDown(this, tag, false, barsAgo, y, Brushes.Red);
        }

        /// <summary>
        /// True when at least one of seven sources agrees with the dominant side at
        /// V97DomCoreEventMinScore or more. When V97DomShowOnlyWithFusion is set, only the
        /// fusion/auction check counts.
        /// </summary>
        private bool V97HasCoreDomConfluence()
        {
            if (unifiedContext == null || unifiedContext.V95DominantSide == 0) return false;
            int side = unifiedContext.V95DominantSide;

            bool abs = unifiedContext.AbsorptionSide == side && unifiedContext.V91AbsorptionChartStrength >= V97DomCoreEventMinScore;
            bool dlad = unifiedContext.DeltaLadderSide == side && unifiedContext.V91DeltaLadderStrength >= V97DomCoreEventMinScore;
            bool tr = unifiedContext.V80TapeReconSide == side && unifiedContext.V80TapeReconScore >= V97DomCoreEventMinScore;
            bool ice = unifiedContext.V80IcebergSide == side && unifiedContext.V80IcebergScore >= V97DomCoreEventMinScore;
            bool fus = unifiedContext.V80FusionSide == side && Math.Max(unifiedContext.V80FusionScore, unifiedContext.V88AuctionScore) >= V97DomCoreEventMinScore;
            bool fp = unifiedContext.V80FootprintSide == side && unifiedContext.V80FootprintScore >= V97DomCoreEventMinScore;
            bool ps = unifiedContext.V80PullStackProxySide == side && unifiedContext.V80PullStackProxyScore >= V97DomCoreEventMinScore;

            if (V97DomShowOnlyWithFusion) return fus;
            return abs || dlad || tr || ice || fus || fp || ps;
        }

        /// <summary>
        /// Decides whether the current dominance is strong enough to qualify, and records the
        /// reason tag on the context.
        /// </summary>
        private bool V97DomPassesQualityFilter()
        {
            if (unifiedContext == null || unifiedContext.V95DominantSide == 0) return false;

            bool extreme = unifiedContext.V95DominanceDiff >= V97DomExtremeThreshold;
            // Because of && short-circuiting, the confluence lookup runs only when the difference
            // reaches the confluence threshold.
            bool confluence = unifiedContext.V95DominanceDiff >= V97DomConfluenceThreshold && V97HasCoreDomConfluence();

            // Without the core-event rule, the pass/fail result depends only on V96DomMinScore.
            // The tag is set even when the check fails.
            if (!V97DomNeedsCoreEvent)
            {
                unifiedContext.V97DomFilterTag = extreme ? "DOM97_EXTREME" : "DOM97_SCORE";
                return unifiedContext.V95DominanceDiff >= V96DomMinScore;
            }

            // With the core-event rule, an extreme difference passes alone. Otherwise the
            // confluence threshold plus an aligned core event is needed. Example: difference 50
            // with extreme 70 and confluence 40, plus an aligned iceberg above the minimum, gives
            // DOM97_CONFLUENCE.
            if (extreme) { unifiedContext.V97DomFilterTag = "DOM97_EXTREME"; return true; }
            if (confluence) { unifiedContext.V97DomFilterTag = "DOM97_CONFLUENCE"; return true; }

            unifiedContext.V97DomFilterTag = "DOM97_FILTERED";
            return false;
        }

        private void DrawV86ChartEventMarkers(int barIndex, int barsAgo, BarOfSnapshot snap)
        {
            if (V227HeadlessHistoricalResearch()) return;
            if (!ShowV86ChartEventMarkers || snap == null || unifiedContext == null || TickSize <= 0) return;

            // V92 cooldown filter must run before any per-event render call.
            UpdateV92EventDisplayFilter(barIndex);

            // V95 dominance is updated before ranking.
            UpdateV95Dominance();
            // Stored on the context; this method does not read the flag itself.
            unifiedContext.V97DomQualified = V97DomPassesQualityFilter();

            // When the top renderer is off, the filter and dominance state above are still
            // updated, but nothing is drawn here.
            if (!V98UseTopEventRenderer) return;

            // V98: no individual event is drawn immediately.
            // We collect all candidates, rank them, and draw only the strongest N text events for this bar.
            List<V98EventCandidate> candidates = new List<V98EventCandidate>();

            // Priorities 1–3 use the core display minimum and larger numbers use the secondary
            // one. Example: absorption 70 × 1.35 + 1 × 2 = 96.5, while footprint 80 × 0.45 + 8 × 2
            // = 52.
            Action<string,int,double,double,int,string,Brush,Brush> AddCandidate = delegate(string txt, int side, double score, double weight, int priority, string code, Brush brush, Brush bg)
            {
                if (side == 0 || string.IsNullOrEmpty(txt) || score <= 0.0) return;
                double minScore = priority <= 3 ? V98CoreEventMinDisplayScore : V98SecondaryEventMinDisplayScore;
                if (score < minScore) return;
                // The extra text check applies only when both of these flags are on.
                if (V125NoDuplicateRenderQA && V125ApplyCleanFiltersInsideTopRenderer && !V123ShouldDrawEventText(txt, score)) return;

                candidates.Add(new V98EventCandidate{
                    Text = txt,
                    Side = side,
                    Score = score,
                    // Final ranking = event confidence * importance + small priority helper.
                    RankScore = score * weight + priority * 2.0,
                    Priority = priority,
                    Code = code,
                    TextBrush = brush,
                    BackBrush = bg
                });
            };

            // Each block adds a candidate when hiding is off or when the cooldown filter let that
            // kind through. Four kinds become candidates here: ABS, ICE, DLAD and FP.
            if (!V92HideFilteredEventsOnChart || unifiedContext.V92ShowAbsEvent)
            {
                if (V91UseNumericAbsDladLabels && unifiedContext.AbsorptionSide != 0 && unifiedContext.V91AbsorptionChartStrength >= V91AbsMinChartScore)
                {
                    string txt = unifiedContext.AbsorptionSide > 0 ? V90Label("ABS+", unifiedContext.V91AbsorptionChartStrength) : V90Label("ABS-", unifiedContext.V91AbsorptionChartStrength);
                    AddCandidate(txt, unifiedContext.AbsorptionSide, unifiedContext.V91AbsorptionChartStrength, 1.35, 1, "ABS", unifiedContext.AbsorptionSide > 0 ? Brushes.DeepSkyBlue : Brushes.Magenta, Brushes.Transparent);
                }
            }

            if (!V92HideFilteredEventsOnChart || unifiedContext.V92ShowIceEvent)
            {
                // Iceberg has no minimum of its own here beyond the one in AddCandidate.
                if (ShowV86IcebergMarkers && unifiedContext.V80IcebergSide != 0)
                {
                    string txt = unifiedContext.V80IcebergSide > 0 ? V90Label("ICE+", unifiedContext.V80IcebergScore) : V90Label("ICE-", unifiedContext.V80IcebergScore);
                    AddCandidate(txt, unifiedContext.V80IcebergSide, unifiedContext.V80IcebergScore, 1.30, 2, "ICE", Brushes.Gold, Brushes.Transparent);
                }
            }

            if (!V92HideFilteredEventsOnChart || unifiedContext.V92ShowDladEvent)
            {
                // Delta ladder strength must reach the larger of V91DladMinChartScore and
                // V410D20MacroMaxDays.
                if (V91UseNumericAbsDladLabels && unifiedContext.DeltaLadderSide != 0 && unifiedContext.V91DeltaLadderStrength >= Math.Max(V91DladMinChartScore, V410D20MacroMaxDays))
                {
                    string txt = unifiedContext.DeltaLadderSide > 0 ? V90Label("DLAD+", unifiedContext.V91DeltaLadderStrength) : V90Label("DLAD-", unifiedContext.V91DeltaLadderStrength);
                    AddCandidate(txt, unifiedContext.DeltaLadderSide, unifiedContext.V91DeltaLadderStrength, 0.80, 5, "DLAD", unifiedContext.DeltaLadderSide > 0 ? Brushes.LimeGreen : Brushes.Red, Brushes.Transparent);
                }
            }

            if (!V92HideFilteredEventsOnChart || unifiedContext.V92ShowFpEvent)
            {
                // Footprint needs a score of at least 65 before it can compete.
                if (ShowV86FootprintMarkers && unifiedContext.V80FootprintSide != 0 && unifiedContext.V80FootprintScore >= 65.0)
                {
                    string txt = unifiedContext.V80FootprintSide > 0 ? V90Label("FP+", unifiedContext.V80FootprintScore) : V90Label("FP-", unifiedContext.V80FootprintScore);
                    AddCandidate(txt, unifiedContext.V80FootprintSide, unifiedContext.V80FootprintScore, 0.45, 8, "FP", unifiedContext.V80FootprintSide > 0 ? Brushes.DeepSkyBlue : Brushes.Magenta, Brushes.Transparent);
                }
            }

            // Returning here leaves the previous V98 rendered count and list unchanged. Otherwise
            // candidates are sorted by RankScore, ties go to the lower priority number, and at
            // least one is kept.
            if (candidates.Count == 0) return;

            // V98 keeps only the most important events on this one bar.
            List<V98EventCandidate> finalCandidates = candidates
                .OrderByDescending(x => x.RankScore)
                .ThenBy(x => x.Priority)
                .Take(Math.Max(1, V98MaxEventsPerBar))
                .ToList();

            // Offsets are converted from ticks to price. The arrow is at least 1 tick away, and
            // text is at least 3 ticks with tight spacing or 6 ticks without.
            double arrowOffset = Math.Max(1, V95BaseArrowOffsetTicks) * TickSize;
            double textOffset = (V95TightEventSpacing ? Math.Max(3, V95TextOffsetTicks) : Math.Max(6, V86EventMarkerOffsetTicks)) * TickSize;
            double high = V1UChartHigh(barsAgo, snap);
            double low = V1UChartLow(barsAgo, snap);

            // Separate counters stack bull labels below the low and bear labels above the high, so
            // the two sides never compete for the same slots.
            int bullSlot = 0;
            int bearSlot = 0;
            List<string> renderedCodes = new List<string>();

            for (int idx = 0; idx < finalCandidates.Count; idx++)
            {
                V98EventCandidate ev = finalCandidates[idx];
                bool isBull = ev.Side > 0;
                // Post-increment gives each side's first event slot 0, so it sits at the base
                // offset.
                int slot = isBull ? bullSlot++ : bearSlot++;
                string txt = V98ShowEventRankPrefix ? (idx + 1).ToString() + ":" + ev.Text : ev.Text;

                // Separate same-side events so they do not overlap each other.
                // Offsets are in ticks, and each additional event for a side moves slightly farther away.
                double textY = isBull ? low - (textOffset * (1.0 + slot * 0.72)) : high + (textOffset * (1.0 + slot * 0.72));
                // Example with a tick of 0.25, a 3-tick text offset and a 1-tick arrow offset:
                // slot 1 places text 0.75 × 1.72 = 1.29 below the low and the arrow 0.25 × 1.45 =
                // 0.3625 below it.
                double arrowY = isBull ? low - (arrowOffset * (1.0 + slot * 0.45)) : high + (arrowOffset * (1.0 + slot * 0.45));

                V95DrawArrow(barIndex, barsAgo, isBull, arrowY);

                // The tag uses bar index and rank, so drawing the same bar again replaces labels
                // at the same rank.
                string tag = "AK_V98_EVT_" + barIndex.ToString() + "_" + idx.ToString();
                // The last argument is the area opacity: 0 for a transparent background, V410MboN
                // otherwise.
                Draw.Text(this, tag, false, txt, barsAgo, textY, 0, ev.TextBrush, smallFont, TextAlignment.Center, ev.BackBrush, ev.BackBrush, ev.BackBrush == Brushes.Transparent ? 0 : V410MboN);
                renderedCodes.Add(ev.Code + ":" + ev.Text);
            }

            // Records how many labels were drawn and their "CODE:text" entries joined by "|".
            unifiedContext.V98RenderedEventCount = renderedCodes.Count;
            unifiedContext.V98RenderedEvents = string.Join("|", renderedCodes);
        }


        #region V315 / V316 General Direction-Aware Shadow Setup annotations

        /// <summary>
        /// Browsable(false) hides these settings from the property grid. NinjaScriptProperty keeps
        /// each one a script parameter, and Display sets its group and order.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show General Setup Shadow Markers", Order = 1, GroupName = "25 V315 General Direction-Aware Chart Shadow")]
        public bool V315ShowGeneralSetupShadowMarkers { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Only Render Triggered Entry Markers", Order = 2, GroupName = "25 V315 General Direction-Aware Chart Shadow")]
        public bool V315OnlyRenderTriggeredEntries { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Marker Text", Order = 3, GroupName = "25 V315 General Direction-Aware Chart Shadow")]
        public bool V315ShowGeneralSetupMarkerText { get; set; }

        /// <summary>
        /// The Range attribute limits this to 0–100.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(0.0, 100.0)]
        [Display(Name = "Minimum Directional Score", Order = 4, GroupName = "25 V315 General Direction-Aware Chart Shadow")]
        public double V315MinDirectionalScore { get; set; }

        /// <summary>
        /// Range keeps the marker offset between 1 and 30 ticks.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 30)]
        [Display(Name = "Marker Offset Ticks", Order = 5, GroupName = "25 V315 General Direction-Aware Chart Shadow")]
        public int V315MarkerOffsetTicks { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Render G1 HVN Reaction", Order = 6, GroupName = "25 V315 General Direction-Aware Chart Shadow")]
        public bool V315RenderG1HvnReaction { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Render G2 POC Sweep Reclaim", Order = 7, GroupName = "25 V315 General Direction-Aware Chart Shadow")]
        public bool V315RenderG2PocSweepReclaim { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Render G3 FPFail Edge Response", Order = 8, GroupName = "25 V315 General Direction-Aware Chart Shadow")]
        public bool V315RenderG3FpFailEdgeResponse { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Render G4 Aggression Failure", Order = 9, GroupName = "25 V315 General Direction-Aware Chart Shadow")]
        public bool V315RenderG4AggressionFailure { get; set; }

        /// <summary>
        /// This setting and those that follow sit in separate Display groups from the G1–G4 render
        /// toggles.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Render G5 Liquidity Mitigation MTF", Order = 1, GroupName = "26 V315 Liquidity Mitigation MTF Research")]
        public bool V315RenderG5LiquidityMitigationMtf { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(0.0, 100.0)]
        [Display(Name = "Min Liquidity Mitigation Score", Order = 2, GroupName = "26 V315 Liquidity Mitigation MTF Research")]
        public double V315MinLiquidityMitigationScore { get; set; }

        /// <summary>
        /// Range limits the liquidity lookback to 10–300 bars, wider than the 4–80 allowed for the
        /// mitigation lookback.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(10, 300)]
        [Display(Name = "Liquidity Lookback Bars", Order = 3, GroupName = "26 V315 Liquidity Mitigation MTF Research")]
        public int V315LiquidityLookbackBars { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(4, 80)]
        [Display(Name = "Mitigation Lookback Bars", Order = 4, GroupName = "26 V315 Liquidity Mitigation MTF Research")]
        public int V315MitigationLookbackBars { get; set; }

        /// <summary>
        /// Sweep and reclaim distances are limited to 0–20 ticks.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(0, 20)]
        [Display(Name = "Sweep Ticks", Order = 5, GroupName = "26 V315 Liquidity Mitigation MTF Research")]
        public int V315SweepTicks { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(0, 20)]
        [Display(Name = "Reclaim Ticks", Order = 6, GroupName = "26 V315 Liquidity Mitigation MTF Research")]
        public int V315ReclaimTicks { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Require MTF Momentum", Order = 7, GroupName = "26 V315 Liquidity Mitigation MTF Research")]
        public bool V315RequireMtfMomentumForMitigation { get; set; }

        /// <summary>
        /// Unlike the properties above, it is not given a Range because it is a bool toggle.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Render G6 Passive Defense Edge", Order = 1, GroupName = "27 V316 General Mirror Research")]
        public bool V316RenderG6PassiveDefenseEdge { get; set; }

        #endregion
    }
}
