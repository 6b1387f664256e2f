/*
 * Turns a bar's profile and anchor data into ranked support and resistance clusters, and
 * separately splits the prices around the close into participation runs.
 * V261CollectLevelCandidates gathers weighted candidate prices from rolling, session, composite,
 * macro, calendar and MIDAS sources. V261BuildClusters merges candidates that lie within 3 ticks
 * of each other, scores and ranks the groups, and stores their raw strengths in two bounded
 * histories. Later calls read those histories in the percentile resolvers.
 * V263BuildParticipationRuns blends normalized node volumes from several profiles and cuts a tick
 * window around the close into runs of LOW, NORMAL, HIGH or UNKNOWN participation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Every candidate carries a base weight for its source, and the bar close serves as the
        /// reference price for distance and role.
        /// </summary>
        private List<V261LevelCandidate> V261CollectLevelCandidates(BarOfSnapshot snap, V261AuctionMemorySnapshot a)
        {
            List<V261LevelCandidate> levels = new List<V261LevelCandidate>();
            double reference = snap.Close;
            V261AddProfileCandidates(levels, a.Rolling15, "MICRO", "15M", 28.0, reference);
            V261AddProfileCandidates(levels, a.Rolling60, "MICRO", "60M", V355DMinNativeConfidence, reference);
            V261AddProfileCandidates(levels, a.Rolling240, "INTRADAY", "240M", 62.0, reference);
            V261AddProfileCandidates(levels, a.ActiveSessionProfile, "SESSION", a.ActiveSession, V354StrongDefense, reference);
            V261AddProfileCandidates(levels, a.Composite5, "COMPOSITE", "5D", 74.0, reference);
            V261AddProfileCandidates(levels, a.Composite20, "COMPOSITE", "20D", 82.0, reference);
            // A macro profile adds candidates only when it is decision-eligible. A profile that is
            // Ready but not eligible is counted as excluded, both on the snapshot and in the
            // running counter. A null or not-Ready profile is neither added nor counted.
            if (a.QuarterDecisionEligible)
                V261AddProfileCandidates(levels, a.QuarterProfile, "MACRO", "QUARTER", 88.0, reference);
            else if (a.QuarterProfile != null && a.QuarterProfile.Ready)
            {
                a.MacroExcludedLevelCount++;
                v262IncompleteMacroLevelsExcluded++;
            }
            if (a.YtdDecisionEligible)
                V261AddProfileCandidates(levels, a.YtdProfile, "MACRO", "YTD", AKR_V2_STALE_S, reference);
            else if (a.YtdProfile != null && a.YtdProfile.Ready)
            {
                a.MacroExcludedLevelCount++;
                v262IncompleteMacroLevelsExcluded++;
            }
            if (a.PriorYearDecisionEligible)
                V261AddProfileCandidates(levels, a.PriorYearProfile, "MACRO", "PRIOR_YEAR", 94.0, reference);
            else if (a.PriorYearProfile != null && a.PriorYearProfile.Ready)
            {
                a.MacroExcludedLevelCount++;
                v262IncompleteMacroLevelsExcluded++;
            }
            // Preserve existing V259 live calendar buckets as a separate confluence family.
            if (currentDay != null && currentDay.HasLevels)
            {
                // Calendar levels are stored as tick indices and turned into prices here. For the
                // week and month buckets, the POC gets a larger weight than the VAH and VAL.
                V261AddCandidate(levels, TickIndexToPrice(currentDay.PocTick), "CALENDAR", "DAY", "POC", V354ChallengeMinForce, "Q2_CORE_PROFILE", reference);
                V261AddCandidate(levels, TickIndexToPrice(currentDay.VahTick), "CALENDAR", "DAY", "VAH", 55.0, "Q2_CORE_PROFILE", reference);
                V261AddCandidate(levels, TickIndexToPrice(currentDay.ValTick), "CALENDAR", "DAY", "VAL", 55.0, "Q2_CORE_PROFILE", reference);
            }
            if (currentWeek != null && currentWeek.HasLevels)
            {
                V261AddCandidate(levels, TickIndexToPrice(currentWeek.PocTick), "CALENDAR", "WEEK", "POC", 82.0, "Q2_CORE_PROFILE", reference);
                V261AddCandidate(levels, TickIndexToPrice(currentWeek.VahTick), "CALENDAR", "WEEK", "VAH", 76.0, "Q2_CORE_PROFILE", reference);
                V261AddCandidate(levels, TickIndexToPrice(currentWeek.ValTick), "CALENDAR", "WEEK", "VAL", 76.0, "Q2_CORE_PROFILE", reference);
            }
            if (currentMonth != null && currentMonth.HasLevels)
            {
                V261AddCandidate(levels, TickIndexToPrice(currentMonth.PocTick), "CALENDAR", "MONTH", "POC", 92.0, "Q2_CORE_PROFILE", reference);
                V261AddCandidate(levels, TickIndexToPrice(currentMonth.VahTick), "CALENDAR", "MONTH", "VAH", 86.0, "Q2_CORE_PROFILE", reference);
                V261AddCandidate(levels, TickIndexToPrice(currentMonth.ValTick), "CALENDAR", "MONTH", "VAL", 86.0, "Q2_CORE_PROFILE", reference);
            }
            // Takes at most four active anchors with a non-NaN VWAP, nearest to the close first.
            // An anchor with a null Source is labelled "MIDAS".
            foreach (V257MidasAnchor z in v257MidasAnchors.Where(w => w != null && w.Active && !double.IsNaN(w.Vwap)).OrderBy(w => Math.Abs(w.Vwap - reference)).Take(4))
                V261AddCandidate(levels, z.Vwap, "ANCHORED", "MIDAS", z.Source ?? "MIDAS", 78.0, "Q2_CAUSAL_ANCHOR", reference);
            return levels;
        }

        /// <summary>
        /// Matches the quality label by prefix and ignores case, so "q1_x" gives 0.62. A null label
        /// is treated as Q0, and any label that is not Q1 to Q3 gets 0.30.
        /// </summary>
        private double V262QualityFactor(string quality)
        {
            string q = (quality ?? "Q0").ToUpperInvariant();
            if (q.StartsWith("Q3")) return 1.0;
            if (q.StartsWith("Q2")) return V410PartialShare;
            if (q.StartsWith("Q1")) return 0.62;
            return 0.30;
        }

        /// <summary>
        /// During warm-up, with fewer than 100 stored values, a saturating curve is used instead of
        /// a rank: raw 140 gives 50 and raw 420 gives 75. After that, the result is the share of
        /// stored values at or below raw, so 1900 of 2500 gives 76.
        /// </summary>
        private double V262ResolveClusterPercentile(double raw)
        {
            if (v262ClusterRawHistory.Count < 100)
            {
                v262ClusterPercentileWarmupRows++;
                return 100.0 * raw / (raw + 140.0);
            }
            int below = 0;
            foreach (double value in v262ClusterRawHistory)
                if (value <= raw) below++;
            return 100.0 * below / Math.Max(1, v262ClusterRawHistory.Count);
        }

        /// <summary>
        /// Works like the population resolver, but warm-up ends at 60 values and the curve constant
        /// is 170, so raw 170 gives 50. This resolver increments no warm-up counter.
        /// </summary>
        private double V263ResolveDominantClusterPercentile(double raw)
        {
            if (v263DominantClusterRawHistory.Count < 60)
                return 100.0 * raw / (raw + 170.0);
            int below = 0;
            foreach (double value in v263DominantClusterRawHistory)
                if (value <= raw) below++;
            return 100.0 * below / Math.Max(1, v263DominantClusterRawHistory.Count);
        }

        /// <summary>
        /// Copies the fields one by one into a new instance. A null input gives a default cluster
        /// rather than null, so callers never receive null.
        /// </summary>
        private V261LevelCluster V263CloneCluster(V261LevelCluster x)
        {
            V261LevelCluster c = new V261LevelCluster();
            if (x == null) return c;
            c.Price = x.Price;
            c.RawStrength = x.RawStrength;
            c.PopulationPercentile = x.PopulationPercentile;
            c.DominantHistoryPercentile = x.DominantHistoryPercentile;
            c.Percentile = x.Percentile;
            c.Authority = x.Authority;
            c.SelectionScore = x.SelectionScore;
            c.WithinBarRank = x.WithinBarRank;
            c.DominanceMarginVsSecond = x.DominanceMarginVsSecond;
            c.MemberCount = x.MemberCount;
            c.FamilyCount = x.FamilyCount;
            c.HorizonCount = x.HorizonCount;
            c.Families = x.Families;
            c.Horizons = x.Horizons;
            c.Types = x.Types;
            c.DistanceTicks = x.DistanceTicks;
            c.Role = x.Role;
            return c;
        }

        private List<V261LevelCluster> V261BuildClusters(List<V261LevelCandidate> levels, double reference)
        {
            List<V261LevelCluster> clusters = new List<V261LevelCluster>();
            if (levels == null || levels.Count == 0) return clusters;
            List<List<V261LevelCandidate>> groups = new List<List<V261LevelCandidate>>();
            // Candidates are visited in price order. A new group starts when a candidate sits more
            // than 3 ticks from the running average of the current group, so a group can drift.
            // With a 0.25 tick size, 100.00, 100.50 and 100.75 stay together, but 101.50 is about
            // 4.3 ticks from their 100.42 average and opens a new group.
            foreach (V261LevelCandidate nc in levels.OrderBy(z => z.Price))
            {
                if (groups.Count == 0 || Math.Abs(nc.Price - groups[groups.Count - 1].Average(z => z.Price)) / TickSize > 3.0)
                    groups.Add(new List<V261LevelCandidate>());
                groups[groups.Count - 1].Add(nc);
            }
            foreach (List<V261LevelCandidate> group in groups)
            {
                // Only the strongest contribution per family is kept, so several levels from one
                // family do not stack up.
                Dictionary<string, double> byFamily = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (V261LevelCandidate nc in group)
                {
                    double contribution = nc.Weight * V262QualityFactor(nc.Quality);
                    double old;
                    if (!byFamily.TryGetValue(nc.Family, out old) || contribution > old) byFamily[nc.Family] = contribution;
                }
                int families = byFamily.Count;
                int horizons = group.Select(z => z.Horizon).Distinct().Count();
                int types = group.Select(z => z.LevelType).Distinct().Count();
                // Raw strength is the root-sum-square of the family contributions plus diversity
                // bonuses. Take two families at 60 and 80, three horizons and two types: the root
                // is 100, plus 10, plus (3-2)*3, plus 2, which gives 115.
                double rootSum = Math.Sqrt(byFamily.Values.Sum(v => v * v));
                double raw = rootSum + Math.Max(0, families - 1) * 10.0 + Math.Max(0, horizons - families) * 3.0 + Math.Max(0, types - 1) * 2.0;
                double qualityWeightedPrice = group.Sum(z => z.Price * z.Weight * V262QualityFactor(z.Quality));
                // The cluster price is the weight-times-quality mean of the member prices, with
                // the divisor floored at 1.0.
                double effective = Math.Max(1.0, group.Sum(z => z.Weight * V262QualityFactor(z.Quality)));
                V261LevelCluster c = new V261LevelCluster();
                c.Price = qualityWeightedPrice / effective;
                c.MemberCount = group.Count;
                c.FamilyCount = families;
                c.HorizonCount = horizons;
                c.RawStrength = raw;
                // The percentile is taken against the history from earlier calls, because this
                // call's clusters are only enqueued after ranking.
                c.PopulationPercentile = V262ResolveClusterPercentile(raw);
                c.Families = string.Join("+", group.Select(z => z.Family).Distinct().OrderBy(z => z));
                c.Horizons = string.Join("+", group.Select(z => z.Horizon).Distinct().OrderBy(z => z));
                c.Types = string.Join("+", group.Select(z => z.LevelType).Distinct().OrderBy(z => z));
                c.DistanceTicks = (c.Price - reference) / TickSize;
                // A cluster more than 2 ticks above the close is RESISTANCE, more than 2 ticks
                // below is SUPPORT, and anything within 2 ticks is AT_PRICE.
                c.Role = c.DistanceTicks > 2.0 ? "RESISTANCE" : c.DistanceTicks < -2.0 ? "SUPPORT" : "AT_PRICE";
                double agreement = Math.Min(16.0, Math.Max(0, families - 1) * 5.0 + Math.Max(0, horizons - 1) * 2.0);
                // The agreement bonus is capped at 16; for example, two families and three
                // horizons give 5 + 4 = 9. The distance penalty grows with tick distance until it
                // reaches its cap.
                c.SelectionScore = raw + agreement - Math.Min(V353SameSideEpisodeTicks, Math.Abs(c.DistanceTicks) * V354StructureWeight);
                clusters.Add(c);
            }
            // Clusters are ranked by selection score, and ties go to the cluster nearer the close.
            // With a single cluster, secondSelection equals that cluster's own score, so its
            // margin is 0.
            List<V261LevelCluster> ranked = clusters.OrderByDescending(z => z.SelectionScore).ThenBy(z => Math.Abs(z.DistanceTicks)).ToList();
            double secondSelection = ranked.Count > 1 ? ranked[1].SelectionScore : (ranked.Count == 1 ? ranked[0].SelectionScore : 0.0);
            for (int i = 0; i < ranked.Count; i++)
            {
                V261LevelCluster c = ranked[i];
                c.WithinBarRank = i + 1;
                // The top cluster's margin is measured against the second. Every other cluster's
                // margin is measured against the one ranked just below it, and the last cluster is
                // measured against 0.
                c.DominanceMarginVsSecond = i == 0
                    ? Math.Max(0.0, c.SelectionScore - secondSelection)
                    : Math.Max(0.0, c.SelectionScore - (i + 1 < ranked.Count ? ranked[i + 1].SelectionScore : 0.0));
                // Only the top-ranked cluster is rated against the dominant history. The others
                // take their population percentile as their Percentile.
                c.DominantHistoryPercentile = i == 0 ? V263ResolveDominantClusterPercentile(c.RawStrength) : 0.0;
                c.Percentile = i == 0 ? c.DominantHistoryPercentile : c.PopulationPercentile;
                double familyAgreement = Math.Min(V356DMboSameSideEpisodeTicks, Math.Max(0, c.FamilyCount - 1) * 4.0 + Math.Max(0, c.HorizonCount - 1) * V250RobustVe15);
                double dominance = Math.Min(12.0, c.DominanceMarginVsSecond * 0.65);
                double persistence = Math.Min(V356DMboSameSideEpisodeTicks, Math.Abs(c.DistanceTicks) * V354PersistenceWeight);
                double priorityHistory = i == 0 ? c.DominantHistoryPercentile : c.PopulationPercentile * 0.70;
                // The top cluster uses its full dominant percentile as priority history, while the
                // others use 70% of their population percentile. Agreement and dominance are
                // added, distance persistence is subtracted, and the result is clamped to 0 to
                // 100.
                c.Authority = V260Clamp(priorityHistory * 0.68 + c.PopulationPercentile * 0.12 + familyAgreement + dominance - persistence, 0.0, 100.0);
            }
            // Every cluster of this call feeds the population history, and only the top-ranked
            // cluster feeds the dominant history. Each queue keeps its most recent 2500 values.
            foreach (V261LevelCluster c in clusters)
            {
                v262ClusterRawHistory.Enqueue(c.RawStrength);
                while (v262ClusterRawHistory.Count > 2500) v262ClusterRawHistory.Dequeue();
            }
            if (ranked.Count > 0)
            {
                v263DominantClusterRawHistory.Enqueue(ranked[0].RawStrength);
                while (v263DominantClusterRawHistory.Count > 2500)
                    v263DominantClusterRawHistory.Dequeue();
            }
            return ranked;
        }

        /// <summary>
        /// Adds the weight to every tick from minTick upward, stopping at maxTick or at 5000 ticks,
        /// whichever comes first. An empty range or a non-positive weight changes nothing.
        /// </summary>
        private void V263MarkCoverage(Dictionary<int, double> coverage, int minTick, int maxTick, double weight)
        {
            if (coverage == null || weight <= 0.0 || maxTick < minTick) return;
            int count = Math.Min(5000, maxTick - minTick + 1);
            for (int i = 0; i < count; i++)
            {
                int tick = minTick + i;
                double old;
                coverage.TryGetValue(tick, out old);
                coverage[tick] = old + weight;
            }
        }

        /// <summary>
        /// Each node is divided by the largest positive volume, so the profile's peak contributes
        /// exactly the given weight. Non-positive nodes add zero but still create their key.
        /// Coverage marks the whole span from the minimum to the maximum tick, including gaps with
        /// no node.
        /// </summary>
        private void V262AccumulateNormalizedNodes(Dictionary<int, double> target, Dictionary<int, double> coverage, Dictionary<int, double> source, double weight)
        {
            if (target == null || coverage == null || source == null || source.Count < 2 || weight <= 0.0) return;
            double maxVolume = source.Values.Where(v => v > 0.0).DefaultIfEmpty(0.0).Max();
            if (maxVolume <= 0.0) return;
            int minTick = source.Keys.Min();
            int maxTick = source.Keys.Max();
            V263MarkCoverage(coverage, minTick, maxTick, weight);
            foreach (KeyValuePair<int, double> node in source)
            {
                double old;
                target.TryGetValue(node.Key, out old);
                target[node.Key] = old + weight * (node.Value <= 0.0 ? 0.0 : node.Value) / maxVolume;
            }
        }

        /// <summary>
        /// Does the same for a ProfileBucket, where a null node counts as zero volume. It needs at
        /// least two nodes and a positive peak.
        /// </summary>
        private void V262AccumulateCoreProfileNodes(Dictionary<int, double> target, Dictionary<int, double> coverage, ProfileBucket source, double weight)
        {
            if (target == null || coverage == null || source == null || source.Nodes == null || source.Nodes.Count < 2 || weight <= 0.0) return;
            double maxVolume = source.Nodes.Values.Select(n => n == null ? 0.0 : n.Volume).DefaultIfEmpty(0.0).Max();
            if (maxVolume <= 0.0) return;
            int minTick = source.Nodes.Keys.Min();
            int maxTick = source.Nodes.Keys.Max();
            V263MarkCoverage(coverage, minTick, maxTick, weight);
            foreach (KeyValuePair<int, PriceNode> node in source.Nodes)
            {
                double old;
                target.TryGetValue(node.Key, out old);
                target[node.Key] = old + weight * (node.Value == null || node.Value.Volume <= 0.0 ? 0.0 : node.Value.Volume) / maxVolume;
            }
        }

        private List<V263ProfileParticipationRun> V263BuildParticipationRuns(BarOfSnapshot snap, string activeSession)
        {
            List<V263ProfileParticipationRun> output = new List<V263ProfileParticipationRun>();
            if (snap == null || TickSize <= 0.0) return output;
            Dictionary<int, double> participation = new Dictionary<int, double>();
            Dictionary<int, double> coverage = new Dictionary<int, double>();
            // Coverage per tick is the sum of the weights of the profiles whose span reaches that
            // tick. The 240-minute profile weighs 1.15. The session profile is used only when the
            // active session name is found.
            V262AccumulateNormalizedNodes(participation, coverage, v261Rolling60Profile.Nodes, 1.0);
            V262AccumulateNormalizedNodes(participation, coverage, v261Rolling240Profile.Nodes, 1.15);
            V261PeriodProfileEngine activeProfile;
            if (!string.IsNullOrEmpty(activeSession) && v261SessionProfiles.TryGetValue(activeSession, out activeProfile))
                V262AccumulateNormalizedNodes(participation, coverage, activeProfile.Nodes, 1.0);
            V262AccumulateCoreProfileNodes(participation, coverage, currentDay, V354ProxyForceMultiplier);
            // Fewer than 5 covered ticks give an empty result.
            if (coverage.Count < 5) return output;
            int center = PriceToTickIndex(snap.Close);
            int minTick = center - V410D20MacroRing;
            int maxTick = center + V410D20MacroRing;
            List<double> knownParts = new List<double>();
            for (int tick = minTick; tick <= maxTick; tick++)
            {
                double cov; coverage.TryGetValue(tick, out cov);
                double part; participation.TryGetValue(tick, out part);
                // Only ticks with coverage of at least 2.0 feed the quantile sample.
                if (cov >= 2.0) knownParts.Add(part);
            }
            // At least 12 well-covered ticks are needed; otherwise the result is empty.
            if (knownParts.Count < 12) return output;
            knownParts.Sort();
            // Q returns the nearest-rank element of the sorted sample. With 21 values, Q(0.28) is
            // index round(5.6) = 6 and Q(0.72) is index round(14.4) = 14.
            Func<double, double> Q = q => knownParts[Math.Max(0, Math.Min(knownParts.Count - 1, (int)Math.Round((knownParts.Count - 1) * q)))];
            double lowLimit = Q(0.28);
            double highLimit = Q(0.72);
            string active = null;
            V263ProfileParticipationRun run = null;
            for (int tick = minTick; tick <= maxTick; tick++)
            {
                double part; participation.TryGetValue(tick, out part);
                double cov; coverage.TryGetValue(tick, out cov);
                // A tick below 2.0 coverage is UNKNOWN. LOW is tested before HIGH, so when both
                // limits are equal a tick at that value is LOW.
                int agreement = cov >= 3.0 ? 3 : (cov >= 2.0 ? 2 : (cov >= 1.0 ? 1 : 0));
                string state = cov < 2.0 ? "UNKNOWN" : (part <= lowLimit ? "LOW" : (part >= highLimit ? "HIGH" : "NORMAL"));
                // A new run opens whenever the state changes. The runs are therefore contiguous,
                // in ascending tick order, and together cover the whole window.
                if (run == null || state != active)
                {
                    run = new V263ProfileParticipationRun();
                    run.StartTick = tick; run.EndTick = tick; run.State = state;
                    run.MeanParticipation = part; run.MeanCoverage = cov; run.HorizonAgreement = agreement;
                    output.Add(run); active = state;
                }
                else
                {
                    // The means are updated incrementally from the run's current length. A 3-tick
                    // run with mean 0.5 that gains a tick of 0.9 becomes (1.5 + 0.9) / 4 = 0.6.
                    // HorizonAgreement keeps the weakest agreement seen in the run.
                    int n = Math.Max(1, run.EndTick - run.StartTick + 1);
                    run.EndTick = tick;
                    run.MeanParticipation = (run.MeanParticipation * n + part) / (n + 1);
                    run.MeanCoverage = (run.MeanCoverage * n + cov) / (n + 1);
                    run.HorizonAgreement = Math.Min(run.HorizonAgreement, agreement);
                }
            }
            return output;
        }
    }
}
