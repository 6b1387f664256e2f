/*
 * Keeps the unified market context up to date for each bar. It tracks session extremes on the
 * primary series and picks one "edge" level from the developing profiles, VWAP bands, prior-period
 * finals and untouched naked levels. It runs a per-edge state machine over touches, reactions,
 * acceptance and breaks, and copies the latest big-trade event into the context with a derived
 * grade. UpdateUnifiedCoreContextFromSnapshot fills the context and chooses the edge through
 * TrySelectCoreEdge. UpdateEdgeStateEngineByBar then reads EdgeTag and EdgePrice and maintains
 * edgeStates and edgeTracks, keyed by that tag, which the snapshot update reads back for reaction
 * side and first touch. BridgeCanonicalBigTradeToUnifiedContext relies on EdgePrice and Close
 * already being set.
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
        /// MinValue never equals a real day key, so the first bar always resets the session
        /// extremes.
        /// </summary>
        private DateTime ofSessionDayKey = DateTime.MinValue;

        #region Order-flow primary bar update
        // Primary series bar: keeps the session extremes that GetContextTag reads, rolls the live bar
        // and renders the bar from its order-flow snapshot.
        private void OFPrimaryBarUpdate()
        {
            if (CurrentBar < 0 || snapshots == null)
                return;

            DateTime day = GetDayKey(Time[0]);
            // Extremes are reset when the day key changes, and also while they still hold the
            // MinValue/MaxValue sentinels, so the first bar's range starts them.
            if (day != ofSessionDayKey || sessionHigh == double.MinValue || sessionLow == double.MaxValue)
            {
                ofSessionDayKey = day;
                sessionHigh = High[0];
                sessionLow = Low[0];
            }
            else
            {
                sessionHigh = Math.Max(sessionHigh, High[0]);
                sessionLow = Math.Min(sessionLow, Low[0]);
            }

            // Live bar state is maintained only in realtime with the fallback enabled. Rendering
            // happens either way.
            if (UseLiveMarketDataFallback && State == State.Realtime)
                EnsureLiveBarState();
            RenderPrimaryBarFromSnapshot();
        }
        #endregion

        #region Unified core context (per snapshot)
        private void UpdateUnifiedCoreContextFromSnapshot(BarOfSnapshot snap)
        {
            if (snap == null)
                return;
            if (unifiedContext == null)
                unifiedContext = new UnifiedMarketContext();

            UnifiedMarketContext c = unifiedContext;
            c.BarIndex = snap.BarIndex;
            c.Close = snap.Close;
            c.BarDelta = snap.Delta;
            c.AbsDelta = Math.Abs(snap.Delta);
            c.PocPrice = KeyToPrice(snap.PocKey);
            c.PocVolume = snap.PocVolume;
            // In realtime, a positive LastTradePrice already present is kept. On history, or when
            // it is unset, the snapshot close stands in.
            if (c.LastTradePrice <= 0 || State != State.Realtime)
                c.LastTradePrice = snap.Close;

            CoreEdgeCandidate edge;
            if (TrySelectCoreEdge(snap.Close, out edge))
            {
                c.EdgeTag = edge.Tag;
                c.EdgePrice = edge.Price;
                c.EdgeDistanceTicks = edge.DistanceTicks;
                c.EdgeScore = edge.SelectionScore;
                c.EdgeClusterCount = edge.ClusterCount;
                // Each clustered level adds 20 and a retest adds half its score, capped at 100.
                // For example, 3 levels with a retest of 60 give 60 + 30 = 90.
                c.EdgeClusterScore = Math.Min(100.0, edge.ClusterCount * 20.0 + edge.RetestScore * 0.5);
                c.EdgeAuthorityScore = Math.Max(0, GetLevelImportanceScore(edge.Tag));
                // Any tag starting with "N" counts as naked, including labels taken from naked
                // levels and VWAPs.
                c.EdgeIsNaked = edge.Tag.StartsWith("N", StringComparison.Ordinal);
                // Grades by selection score: 70 or above is EDGE_A, 50 or above is EDGE_B, and
                // below that EDGE_C.
                c.EdgeQualityTag = edge.SelectionScore >= 70.0 ? "EDGE_A" : edge.SelectionScore >= 50.0 ? "EDGE_B" : "EDGE_C";
            }
            else
            {
                c.EdgeTag = "NO_EDGE";
                c.EdgePrice = double.NaN;
                c.EdgeDistanceTicks = double.NaN;
                c.EdgeScore = 0.0;
                c.EdgeClusterCount = 0;
                c.EdgeClusterScore = 0.0;
                c.EdgeAuthorityScore = 0.0;
                c.EdgeIsNaked = false;
                c.EdgeQualityTag = "NO_EDGE";
            }

            EdgeRuntimeInfo info;
            EdgeTrack track;
            if (c.EdgeTag != "NO_EDGE" && edgeStates.TryGetValue(c.EdgeTag, out info) && info != null && edgeTracks.TryGetValue(c.EdgeTag, out track))
            {
                strongestEdgeState = info;
                // REJECTED reports the side the price approached from. ACCEPTED and BROKEN report
                // the opposite side. Any other state gives 0.
                c.EdgeReactionSide = info.State == "REJECTED" ? track.Side : (info.State == "ACCEPTED" || info.State == "BROKEN") ? -track.Side : 0;
                c.V88FirstTouch = info.Touches <= 1;
            }
            else
            {
                c.EdgeReactionSide = 0;
                // Without stored state for the tag, every real edge counts as a first touch.
                c.V88FirstTouch = c.EdgeTag != "NO_EDGE";
            }

            UpdateV60ReconstructedTapeContext(snap);
            UpdateV60AbsorptionZoneContext(snap);
            UpdateV294ResearchableMicrostructurePacks(snap);
            UpdateV87CauseEngine(snap);
            UpdateV60CompositeEventScore();
            // Averages EdgeScore and AdvancedEventScore as they stand after the updates above,
            // capped at 100. For example, 80 and 60 give 70. With no edge the result is 0.
            c.EdgeFlowConfluenceScore = c.EdgeTag == "NO_EDGE" ? 0.0 : Math.Min(100.0, c.EdgeScore * 0.5 + c.AdvancedEventScore * 0.5);

            // "NA" is written for each period whose profile is missing.
            c.V251DayValueMigration = currentDay == null ? "NA" : currentDay.ValueMigration;
            c.V251WeekValueMigration = currentWeek == null ? "NA" : currentWeek.ValueMigration;
            c.V251MonthValueMigration = currentMonth == null ? "NA" : currentMonth.ValueMigration;
        }

        // Candidate levels: developing D/W/M POC/VAH/VAL, VWAP and band 1, first HVN/LVN, previous-period
        // final levels and untouched naked levels / VWAPs. The selected edge is the best of importance,
        // distance, cluster and retest.
        private bool TrySelectCoreEdge(double price, out CoreEdgeCandidate selected)
        {
            selected = null;
            // Without a positive price and tick size, distances cannot be measured, so no edge is
            // chosen.
            if (price <= 0 || TickSize <= 0)
                return false;

            List<KeyValuePair<string, double>> levels = new List<KeyValuePair<string, double>>();
            Action<string, double> add = delegate(string tag, double level)
            {
                // NaN, infinite and non-positive levels are skipped, so missing levels simply drop
                // out of the candidates.
                if (!double.IsNaN(level) && !double.IsInfinity(level) && level > 0)
                    levels.Add(new KeyValuePair<string, double>(tag, level));
            };
            Action<string, ProfileBucket> addProfile = delegate(string code, ProfileBucket p)
            {
                add(code + "_POC", ProfileLevelPrice(p, LevelKind.POC));
                add(code + "_VAH", ProfileLevelPrice(p, LevelKind.VAH));
                add(code + "_VAL", ProfileLevelPrice(p, LevelKind.VAL));
                add(code + "_HVN", ProfileNodePrice(p, true));
                add(code + "_LVN", ProfileNodePrice(p, false));
            };
            Action<string, VwapBucket> addVwap = delegate(string code, VwapBucket v)
            {
                if (v == null || !v.HasValue) return;
                add(code + "_VWAP", v.Vwap);
                add(code + "_VWAP_U1", v.Upper1);
                add(code + "_VWAP_L1", v.Lower1);
            };
            addProfile("D", currentDay);
            addProfile("W", currentWeek);
            addProfile("M", currentMonth);
            addVwap("D", currentDayVwap);
            addVwap("W", currentWeekVwap);
            addVwap("M", currentMonthVwap);
            add("PD_POC", LastFinalDailyPOC); add("PD_VAH", LastFinalDailyVAH); add("PD_VAL", LastFinalDailyVAL);
            add("PW_POC", LastFinalWeeklyPOC); add("PW_VAH", LastFinalWeeklyVAH); add("PW_VAL", LastFinalWeeklyVAL);
            add("PM_POC", LastFinalMonthlyPOC); add("PM_VAH", LastFinalMonthlyVAH); add("PM_VAL", LastFinalMonthlyVAL);
            // Only naked levels and VWAPs not yet touched are candidates. Their labels become the
            // tags.
            foreach (RenderLevel lv in nakedLevels)
                if (lv != null && !lv.IsTouched) add(lv.Label, lv.Price);
            foreach (RenderVwap vw in nakedVwaps)
                if (vw != null && !vw.IsTouched) add(vw.Label, vw.Price);

            // The search radius is the larger of the two distance settings, in ticks.
            double maxDistance = Math.Max(ValueProximityTicks, PriorityDistanceTicks);
            // The cluster radius is at least one tick.
            double clusterTicks = Math.Max(1, EdgeConfluenceTicks);
            foreach (KeyValuePair<string, double> l in levels)
            {
                double dist = Math.Abs(price - l.Value) / TickSize;
                if (dist > maxDistance) continue;
                // The count includes the level itself, so it is always at least 1. Every level is
                // compared with every other.
                int cluster = levels.Count(o => Math.Abs(o.Value - l.Value) / TickSize <= clusterTicks);
                // A level at or below price is checked for a retest from below, and one above for
                // a retest from above. A retest is worth 60.
                double retest = l.Value <= price ? (V41RetestedEdgeFromBelow(l.Value) ? 60.0 : 0.0) : (V41RetestedEdgeFromAbove(l.Value) ? 60.0 : 0.0);
                // Worked example: importance 50, cluster 3 adds min(20, 12) = 12, a retest adds 60
                // × 0.15 = 9, distance 4 of 8 ticks subtracts 15, and an HTF tag adds 8. The total
                // is 64.
                double score = GetLevelImportanceScore(l.Key) + Math.Min(20.0, (cluster - 1) * 6.0) + retest * 0.15
                    - dist / Math.Max(1.0, maxDistance) * 30.0 + (IsHtfOrStructuralAuctionEdge(l.Key) ? 8.0 : 0.0);
                // Strictly greater wins, so on equal scores the first-added level is kept. Daily
                // comes before weekly, and weekly before monthly.
                if (selected == null || score > selected.SelectionScore)
                    selected = new CoreEdgeCandidate { Tag = l.Key, Price = l.Value, DistanceTicks = dist, ClusterCount = cluster, RetestScore = retest, SelectionScore = score };
            }
            return selected != null;
        }
        #endregion

        #region Edge state engine
        private sealed class EdgeTrack
        {
            public double Price;
            public int CreatedBar;
            /// <summary>
            /// -1 means no touch yet, which keeps the reaction window closed.
            /// </summary>
            public int LastTouchBar = -1;
            public int TouchBarOfReaction = -1;
            public int Side;
            public double ReactionSum;
            public int ReactionCount;
            public int AcceptBars;
        }

        /// <summary>
        /// Keyed by the same tag as edgeStates. The two dictionaries are created and replaced
        /// together.
        /// </summary>
        private readonly Dictionary<string, EdgeTrack> edgeTracks = new Dictionary<string, EdgeTrack>();

        // Per primary bar: touches, reactions, acceptance and breaks of the selected edge
        // (FRESH -> TESTED -> REJECTED / ACCEPTED / BROKEN) and its freshness.
        private void UpdateEdgeStateEngineByBar()
        {
            // CurrentBar must be at least 1 because the engine reads Close[1].
            if (!EnableEdgeStateEngine || unifiedContext == null || CurrentBar < 1 || TickSize <= 0)
                return;
            string tag = unifiedContext.EdgeTag;
            double price = unifiedContext.EdgePrice;
            if (string.IsNullOrEmpty(tag) || tag == "NO_EDGE" || double.IsNaN(price))
                return;

            EdgeRuntimeInfo info;
            EdgeTrack t;
            // State restarts as FRESH when either record is missing or the level moved by more
            // than half a tick. For example, D_POC moving from 100.00 to 100.25 with a 0.25 tick
            // starts a new track. The side is 1 when the previous close was at or above the level.
            if (!edgeStates.TryGetValue(tag, out info) || info == null || !edgeTracks.TryGetValue(tag, out t) || Math.Abs(t.Price - price) > TickSize * 0.5)
            {
                info = new EdgeRuntimeInfo { State = "FRESH", FreshnessScore = 100.0 };
                t = new EdgeTrack { Price = price, CreatedBar = CurrentBar, Side = Close[1] >= price ? 1 : -1 };
                edgeStates[tag] = info;
                edgeTracks[tag] = t;
            }

            double tol = Math.Max(0, EdgeTouchToleranceTicks) * TickSize;
            // A touch means the bar's range, widened by the tolerance on both sides, contains the
            // level.
            bool touched = Low[0] - tol <= price && High[0] + tol >= price;
            // A new touch is counted only if the level was not touched on the previous bar or the
            // current one. A run of touching bars counts once, and so does a second call on the
            // same bar.
            if (touched && t.LastTouchBar != CurrentBar - 1 && t.LastTouchBar != CurrentBar)
            {
                info.Touches++;
                t.TouchBarOfReaction = CurrentBar;
                t.Side = Close[1] >= price ? 1 : -1;
                if (info.State == "FRESH") info.State = "TESTED";
            }
            if (touched) t.LastTouchBar = CurrentBar;

            if (t.TouchBarOfReaction >= 0 && CurrentBar - t.TouchBarOfReaction <= Math.Max(1, EdgeReactionLookbackBars))
            {
                // The reaction is measured away from the approach side: the high above the level
                // when coming from above, the low below it when coming from below.
                double reaction = t.Side > 0 ? (High[0] - price) / TickSize : (price - Low[0]) / TickSize;
                if (reaction > 0)
                {
                    info.MaxReactionTicks = Math.Max(info.MaxReactionTicks, reaction);
                    // Only the reaction on the exact last bar of the window enters the running
                    // average.
                    if (CurrentBar - t.TouchBarOfReaction == Math.Max(1, EdgeReactionLookbackBars))
                    {
                        t.ReactionSum += reaction;
                        t.ReactionCount++;
                        info.AverageReactionTicks = t.ReactionSum / t.ReactionCount;
                    }
                    // A rejection needs a bar that no longer touches the level.
                    if (reaction >= EdgeRejectTicks && !touched)
                        info.State = "REJECTED";
                }
            }

            // The close is measured beyond the level on the far side. BROKEN takes precedence.
            // Acceptance needs consecutive bars, and any shorter bar resets the count. These
            // checks can overwrite REJECTED.
            double beyond = t.Side > 0 ? (price - Close[0]) / TickSize : (Close[0] - price) / TickSize;
            if (beyond >= EdgeBrokenTicks)
                info.State = "BROKEN";
            else if (beyond >= EdgeAcceptanceTicks)
            {
                t.AcceptBars++;
                if (t.AcceptBars >= Math.Max(1, EdgeAcceptanceBars)) info.State = "ACCEPTED";
            }
            else
                t.AcceptBars = 0;

            double age = CurrentBar - t.CreatedBar;
            // Age decays freshness by up to 40 points. For example, with full decay at 100 bars,
            // an age of 50 costs 20. Two touches with a penalty of 15 then leave 100 - 30 - 20 =
            // 50.
            double decay = FreshnessFullDecayBars > 0 ? Math.Min(1.0, age / FreshnessFullDecayBars) * 40.0 : 0.0;
            info.FreshnessScore = Math.Max(0.0, 100.0 - info.Touches * FreshnessTouchPenalty - decay);
            strongestEdgeState = info;
        }
        #endregion

        #region Canonical big trade -> unified context
        // The last smart big trade of the vNext layer is the canonical one: it feeds the V52 fields,
        // the LastBigTrade* fields and the V117 grading the chart/quality engines read.
        private void BridgeCanonicalBigTradeToUnifiedContext()
        {
            if (unifiedContext == null)
                return;
            UnifiedMarketContext c = unifiedContext;
            AKVNextBigTradeEvent e = akvNextLastBT;
            // Missing, sideless, empty or proxy events clear only the flag and the V117 grade. The
            // other V52 and LastBigTrade fields keep their previous values.
            if (e == null || e.Side == 0 || e.Volume <= 0 || e.IsProxy)
            {
                c.HasV52BigTrade = false;
                c.V117BigTradeTag = "NONE";
                c.V117BigTradeSide = "NONE";
                c.V117BigTradeScore = 0.0;
                c.V117IsMegaA = false;
                return;
            }

            // The distance is NaN when there is no edge, and is stored as 999 further down.
            double dist = !double.IsNaN(c.EdgePrice) && TickSize > 0 ? Math.Abs(e.Price - c.EdgePrice) / TickSize : double.NaN;
            bool atEdge = e.IsAtEdge || (!double.IsNaN(dist) && dist <= Math.Max(1, V117EdgeMaxDistanceTicks));
            // Volume is taken relative to the big-trade minimum. For example, 300 against 100
            // gives 3.
            double ratio = e.Volume / Math.Max(1.0, (double)BigTradeMinVolume);
            // Progress is positive when the close moved in the trade's direction from its price.
            double progress = TickSize > 0 ? (e.Side > 0 ? (c.Close - e.Price) : (e.Price - c.Close)) / TickSize : 0.0;

            c.HasV52BigTrade = true;
            c.V52BigTradeSide = e.Side;
            c.V52BigTradeVolume = e.Volume;
            c.V52BigTradePrice = e.Price;
            c.V52BigTradeScore = e.Score;
            c.V52BigTradeSource = e.SourceLayer ?? "NONE";
            c.V52BigTradeAtEdge = atEdge;
            c.V52BigTradeDistanceToEdge = double.IsNaN(dist) ? 999.0 : dist;
            c.LastBigTradeSide = e.Side;
            c.LastBigTradeVolume = e.Volume;
            c.LastBigTradePrice = e.Price;
            c.LastBigTradeTag = e.FinalClass ?? "NONE";

            c.V117BigTradeSide = e.Side > 0 ? "BUY" : "SELL";
            c.V117BigTradeVolumeRatio = ratio;
            c.V117BigTradeProgressTicks = progress;
            c.V117BigTradeClusterCount = Math.Max(1, e.PrintCount);
            c.V117IsACluster = e.IsTapeCluster || e.PrintCount > 1;
            c.V117IsAEdge = atEdge;
            c.V117IsAAbs = e.IsAbsorbed;
            c.V117IsAFail = e.IsAbsorbed && progress < 0;
            c.V117IsACont = !e.IsAbsorbed && progress > 0;
            c.V117IsMegaA = e.Volume >= Math.Max(1, BigTradeLargeVolume) * 2.0;
            // For example, e.Score 40 with ratio 3 gives min(60, 60) = 60. At an edge this adds 20
            // and a cluster adds 10, making 90. The larger of that and e.Score, capped at 100, is
            // used.
            c.V117BigTradeScore = Math.Min(100.0, Math.Max(e.Score, Math.Min(60.0, ratio * 20.0) + (atEdge ? 20.0 : 0.0) + (c.V117IsACluster ? 10.0 : 0.0) + (c.V117IsMegaA ? 10.0 : 0.0)));
            // Checks run in order. A score below the minimum gives A_RAW, then MEGA_A, A_EDGE,
            // A_ABS, A_CONT, and plain A last.
            c.V117BigTradeTag = c.V117BigTradeScore < V117SmartBigTradeMinScore ? "A_RAW"
                : c.V117IsMegaA ? "MEGA_A" : atEdge ? "A_EDGE" : c.V117IsAAbs ? "A_ABS" : c.V117IsACont ? "A_CONT" : "A";
            // The origin is one of TRUE_PRINT, TAPE_CLUSTER or PARENT_RECON, followed by one
            // suffix for each flag that applies.
            c.V117BigTradeReason = (e.IsTruePrint ? "TRUE_PRINT" : e.IsTapeCluster ? "TAPE_CLUSTER" : "PARENT_RECON")
                + (atEdge ? "+EDGE" : "") + (e.IsAbsorbed ? "+ABSORBED" : "") + (e.IsFlip ? "+FLIP" : "");
        }
        #endregion
    }
}
