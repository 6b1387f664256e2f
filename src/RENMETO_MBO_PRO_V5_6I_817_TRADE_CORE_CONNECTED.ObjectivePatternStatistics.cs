/*
 * Turns completed bars into research rows and later into per-objective pattern statistics. In
 * research mode each completed bar evaluates the bar 30 bars earlier in both directions. The
 * better qualified side is queued as an episode, and every other side is written as a control row.
 * At summary time V264WriteObjectiveSummary first runs V264AssignObjectiveFdr. That pass fixes
 * each stat's parent, p-values, cluster p-values, bootstraps, purged split and step-up q-values in
 * the shared v264ObjectiveStats map, whose global rows are keyed "objective|GLOBAL|ALL". It then
 * writes one labelled row per non-global candidate with N of at least 10.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // Promotion uses the conservative maximum of day-cluster and 30-bar block p-values.
        // Raw-row statistics remain emitted solely as diagnostics.
        private void V258OnCompletedBar(BarOfSnapshot current)
        {
            // Does nothing outside research mode, on a null snapshot, or when TickSize is not
            // positive.
            if (!EnableResearchMode || current == null || TickSize <= 0.0) return;

            // The evaluated bar lags the current bar by 30, so 30 later bars exist for its forward
            // path; for example, current bar 130 evaluates source 100.
            int source = current.BarIndex - 30;
            // Source bars must pass the plotting warm-up and be newer than the last one evaluated,
            // so no source bar is scored twice even if this runs again for the same bar.
            if (source <= BarsRequiredToPlot || source <= v258LastEvaluatedSourceBar) return;
            var snapshot = V301GetSnapshot(source);
            if (snapshot == null || !V250InsideResearchWindow(snapshot.Time)) return;

            // The source is recorded only after the snapshot exists and falls inside the research
            // window; rejected sources stay unmarked, but later calls always use larger sources.
            v258LastEvaluatedSourceBar = source;
            v258EvaluatedSourceBars++;

            var bull = V258EvaluatePath(source, 1);
            var bear = V258EvaluatePath(source, -1);
            // Both sides are ambiguous when each qualifies and the larger score is below 1.25
            // times the smaller plus 5. For example, 40 vs 30 gives 40 < 42.5, which is ambiguous,
            // while 50 vs 30 is not. Equal qualified scores always land here because of the +5
            // margin.
            bool both = bull.Qualified && bear.Qualified && Math.Max(bull.QualityScore, bear.QualityScore) < Math.Min(bull.QualityScore, bear.QualityScore) * 1.25 + 5.0;
            if (both)
            {
                // Neither side is queued as an episode; both are logged as controls with the
                // ambiguity flag set.
                v258AmbiguousTwoSided++;
                bull.Ambiguous = bear.Ambiguous = true;
                V258WriteControl(source, 1, "TWO_SIDED_AMBIGUOUS", bull, V258GetFrame(source, 1));
                V258WriteControl(source, -1, "TWO_SIDED_AMBIGUOUS", bear, V258GetFrame(source, -1));
            }
            else
            {
                // At most one side is queued. An unqualified side is logged as NO_MOVE when its
                // Mfe30 is below V410BtMinLots and as FAILED_DIRECTIONAL otherwise, and a
                // qualified but lower-scoring side is logged as DOMINATED_TWO_SIDED.
                if (bull.Qualified && (!bear.Qualified || bull.QualityScore >= bear.QualityScore)) V258QueueEpisode(V258CreateEpisode(source, 1, bull));
                else V258WriteControl(source, 1, bull.Qualified ? "DOMINATED_TWO_SIDED" : (bull.Mfe30 < V410BtMinLots ? "NO_MOVE" : "FAILED_DIRECTIONAL"), bull, V258GetFrame(source, 1));
                if (bear.Qualified && (!bull.Qualified || bear.QualityScore > bull.QualityScore)) V258QueueEpisode(V258CreateEpisode(source, -1, bear));
                else V258WriteControl(source, -1, bear.Qualified ? "DOMINATED_TWO_SIDED" : (bear.Mfe30 < V410BtMinLots ? "NO_MOVE" : "FAILED_DIRECTIONAL"), bear, V258GetFrame(source, -1));
            }

            // Runs after both sides are handled, so episodes queued for this source can be
            // considered in the same call.
            V258FlushMatureEpisodes(source, false);
        }

        /// <summary>
        /// Approximates the standard normal CDF with a fifth-order polynomial in k for the absolute
        /// value, then reflects for negative z. At z = 0, k = 1 and the polynomial sums to about
        /// 1.2533; multiplied by the density peak 0.39894, this gives y of about 0.5.
        /// </summary>
        private double V264NormalCdf(double z)
        {
            double a = Math.Abs(z);
            double k = 1.0 / (1.0 + 0.2316419 * a);
            double pdf = 0.3989422804014327 * Math.Exp(-0.5 * a * a);
            double y = 1.0 - pdf * k * (0.31938153 + k * (-0.356563782 + k * (1.781477937 + k * (-1.821255978 + k * 1.330274429))));
            return z >= 0.0 ? y : 1.0 - y;
        }

        /// <summary>
        /// One-sided pooled two-proportion z test that the hit rate exceeds the base rate. For
        /// example, 30/50 against 40/100 pools to 0.4667, giving an se of about 0.0864, a z of
        /// about 2.31 and a p of about 0.010. Either sample under 5 returns 1.0.
        /// </summary>
        private double V264OneSidedProportionP(int hits, int n, int baseHits, int baseN)
        {
            if (n < 5 || baseN < 5) return 1.0;
            double rate = hits / (double)n;
            double baseRate = baseHits / (double)baseN;
            double pooled = (hits + baseHits) / (double)(n + baseN);
            // The 1e-12 variance floor keeps the square root positive when the pooled rate is 0 or
            // 1.
            double se = Math.Sqrt(Math.Max(1e-12, pooled * (1.0 - pooled) * ((1.0 / n) + (1.0 / baseN))));
            if (se <= 1e-9) return rate > baseRate ? 0.0 : 1.0;
            return V260Clamp(1.0 - V264NormalCdf((rate - baseRate) / se), 0.0, 1.0);
        }
        /// <summary>
        /// Tests the child against the parent rows outside it, so the child's own rows are not
        /// counted on both sides; for example, child 15/20 in parent 40/100 is compared with 25/80.
        /// </summary>
        private double V264OneSidedSubsetP(int childHits, int childN, int parentHits, int parentN)
        {
            int restN = parentN - childN;
            int restHits = parentHits - childHits;
            // Returns 1.0 when either side has fewer than 8 rows or the counts are inconsistent,
            // giving negative remaining hits.
            if (childN < 8 || restN < 8 || restHits < 0) return 1.0;
            return V264OneSidedProportionP(childHits, childN, restHits, restN);
        }

        /// <summary>
        /// Returns the stat used as the parent in the subset test and writes it into the stat's
        /// resolved-parent fields; a null stat returns the global stat unchanged.
        /// </summary>
        private V264ObjectivePatternStat V265ResolveObjectiveParent(V264ObjectivePatternStat st, V264ObjectivePatternStat global)
        {
            if (st == null || global == null) return global;
            if (st.DimensionSet == "GLOBAL")
            {
                // A global row is its own parent, which makes its parent rate equal its own rate.
                st.ResolvedParentKey = st.Key; st.ResolvedParentDimension = "GLOBAL"; st.ResolvedParentFingerprint = "ALL";
                st.ResolvedParentN = st.N; st.ResolvedParentHits = st.Hits; st.ParentResolution = "GLOBAL_SELF"; return st;
            }
            V264ObjectivePatternStat requested = null;
            if (!string.IsNullOrEmpty(st.ParentKey)) v264ObjectiveStats.TryGetValue(st.ParentKey, out requested);
            // The requested parent is used only when it is an observed superset.
            // Otherwise the child is resolved to its global objective.
            bool superset = requested != null && !ReferenceEquals(requested, st) && requested.N >= st.N && requested.Hits >= st.Hits
                && (requested.N - requested.Hits) >= (st.N - st.Hits);
            // A candidate is accepted only if its total, hits and misses are each at least the
            // child's, so the child could be a subset of it; otherwise the global stat is used.
            var resolved = superset ? requested : global;
            st.ResolvedParentKey = resolved.Key; st.ResolvedParentDimension = resolved.DimensionSet; st.ResolvedParentFingerprint = resolved.Fingerprint;
            st.ResolvedParentN = resolved.N; st.ResolvedParentHits = resolved.Hits; st.ParentResolution = superset ? "REQUESTED_SUPERSET" : "GLOBAL_FALLBACK";
            // ParentKey is overwritten with the resolved key, so later calls start from the
            // resolved parent rather than the one first requested.
            st.ParentKey = st.ResolvedParentKey; st.ParentDimension = st.ResolvedParentDimension; st.ParentFingerprint = st.ResolvedParentFingerprint;
            return resolved;
        }
        private void V264AssignObjectiveFdr()
        {
            foreach (string objective in V264ObjectiveNames)
            {
                // The global row itself is included when its N is at least 10, so it also receives
                // day and block statistics.
                var children = v264ObjectiveStats.Values.Where(x => x != null && x.Objective == objective && x.N >= 10).ToList();
                V264ObjectivePatternStat global; v264ObjectiveStats.TryGetValue(objective + "|GLOBAL|ALL", out global);
                // Objectives with no global row are skipped entirely, and their stats keep their
                // earlier values.
                if (global == null) continue;
                foreach (var st in children)
                {
                    var parent = V265ResolveObjectiveParent(st, global);
                    st.PValue = st.DimensionSet == "GLOBAL" ? 1.0 : V264OneSidedSubsetP(st.Hits, st.N, parent.Hits, parent.N);

                    Dictionary<string, double> dayDiffs;
                    Dictionary<string, double> blockDiffs;
                    // For the global row the day and block values are raw hit rates, not
                    // differences against a parent.
                    if (st.DimensionSet == "GLOBAL")
                    {
                        dayDiffs = new Dictionary<string, double>(StringComparer.Ordinal);
                        blockDiffs = new Dictionary<string, double>(StringComparer.Ordinal);
                        foreach (KeyValuePair<string, int> kv in st.DayN)
                        {
                            int hits = 0; st.DayHits.TryGetValue(kv.Key, out hits);
                            if (kv.Value > 0) dayDiffs[kv.Key] = hits / (double)kv.Value;
                        }
                        foreach (KeyValuePair<string, int> kv in st.BlockN)
                        {
                            int hits = 0; st.BlockHits.TryGetValue(kv.Key, out hits);
                            if (kv.Value > 0) blockDiffs[kv.Key] = hits / (double)kv.Value;
                        }
                    }
                    else
                    {
                        dayDiffs = V266ObjectiveDayDiffMap(st, parent);
                        blockDiffs = V266ObjectiveBlockDiffMap(st, parent);
                    }
                    st.IndependentDays = dayDiffs.Count;
                    st.IndependentBlocks = blockDiffs.Count;
                    var dayVals = dayDiffs.Values.ToList();
                    var blockVals = blockDiffs.Values.ToList();
                    // Each day or 30-bar block counts as one observation, so the cluster p-values
                    // depend on the number of days or blocks rather than on row counts.
                    st.DayClusterPValue = V266OneSidedMeanP(dayVals);
                    st.BlockClusterPValue = V266OneSidedMeanP(blockVals);
                    st.ConservativeClusterPValue = Math.Max(st.DayClusterPValue, st.BlockClusterPValue);

                    // The day bootstrap runs only with at least 40 rows, at least 10 days and a
                    // day p-value within V410PaceQuietSecFrac; otherwise the default result is
                    // stored. The key suffix separates the day draw from the block draw.
                    V266BootstrapResult boot = st.N >= 40 && st.IndependentDays >= 10 && st.DayClusterPValue <= V410PaceQuietSecFrac
                        ? V266BootstrapDailyMean(dayVals, st.Key + "|DAY") : new V266BootstrapResult();
                    st.BootstrapPositivePct = boot.PositivePct; st.BootstrapP05 = boot.P05; st.BootstrapP95 = boot.P95;
                    V266BootstrapResult blockBoot = st.N >= 40 && st.IndependentBlocks >= 20 && st.BlockClusterPValue <= V410PaceQuietSecFrac
                        ? V266BootstrapDailyMean(blockVals, st.Key + "|BLOCK30") : new V266BootstrapResult();
                    st.BlockBootstrapPositivePct = blockBoot.PositivePct; st.BlockBootstrapP05 = blockBoot.P05; st.BlockBootstrapP95 = blockBoot.P95;
                    V266PurgedSplit(dayDiffs, out st.TrainDays, out st.PurgedTrainRate, out st.TestDays, out st.PurgedTestRate, out st.EmbargoDays);
                    // Consensus needs at least 10 days and 20 blocks. It is positive only when
                    // both 5th percentiles are above zero, and negative only when both 95th
                    // percentiles are below zero.
                    st.DependenceConsensus = st.IndependentDays < 10 || st.IndependentBlocks < 20 ? "INDEPENDENCE_INSUFFICIENT"
                        : ((st.BootstrapP05 > 0.0 && st.BlockBootstrapP05 > 0.0) ? "DAY_BLOCK_CONSENSUS_POSITIVE"
                        : (st.BootstrapP95 < 0.0 && st.BlockBootstrapP95 < 0.0) ? "DAY_BLOCK_CONSENSUS_NEGATIVE" : "DAY_BLOCK_DIVERGENT");
                    st.OosStatus = st.TrainDays >= 5 && st.TestDays >= 5 ? (st.PurgedTrainRate > 0.0 && st.PurgedTestRate > 0.0 ? "TRAIN_TEST_POSITIVE" : "TRAIN_TEST_DIVERGENT") : "INSUFFICIENT_PURGED_SPLIT";
                }

                // Step-up adjustment over non-global children sorted by p-value. Walking from the
                // largest p, each q is p times the count divided by the rank, capped by the next
                // q. For example, p values 0.01, 0.02 and 0.04 give 0.04, 0.03 and 0.03.
                var child = children.Where(x => x.DimensionSet != "GLOBAL").OrderBy(x => x.PValue).ToList();
                double minLater = 1.0;
                for (int i = child.Count - 1; i >= 0; i--)
                {
                    double adj = Math.Min(minLater, child[i].PValue * child.Count / Math.Max(1, i + 1));
                    child[i].QValue = V260Clamp(adj, 0.0, 1.0); minLater = child[i].QValue;
                }
                // Cluster q-values use the same step-up adjustment with a harmonic dependence factor.
                var dayChild = child.OrderBy(x => x.DayClusterPValue).ToList();
                minLater = 1.0;
                // The same walk is repeated with the extra V266Harmonic factor, which widens each
                // adjusted value as the number of children grows.
                double dayHarmonic = V266Harmonic(dayChild.Count);
                for (int i = dayChild.Count - 1; i >= 0; i--)
                {
                    double adj = Math.Min(minLater, dayChild[i].DayClusterPValue * dayChild.Count * dayHarmonic / Math.Max(1, i + 1));
                    dayChild[i].DayClusterQValue = V260Clamp(adj, 0.0, 1.0); minLater = dayChild[i].DayClusterQValue;
                }
                // This conservative q-value, built from the larger of the day and block p-values,
                // is the one used in duplicate ranking and in the validated gate.
                var conservative = child.OrderBy(x => x.ConservativeClusterPValue).ToList();
                minLater = 1.0;
                double harmonic = V266Harmonic(conservative.Count);
                for (int i = conservative.Count - 1; i >= 0; i--)
                {
                    double adj = Math.Min(minLater, conservative[i].ConservativeClusterPValue * conservative.Count * harmonic / Math.Max(1, i + 1));
                    conservative[i].ConservativeClusterQValue = V260Clamp(adj, 0.0, 1.0); minLater = conservative[i].ConservativeClusterQValue;
                }
            }
        }

        private void V264WriteObjectiveSummary()
        {
            // No summary is produced without an open writer, and in that case the FDR pass is not
            // run either.
            if (v264ObjectiveSummaryWriter == null) return;
            // Must run first, because the rows below read the resolved parent fields and q-values
            // it sets.
            V264AssignObjectiveFdr();
            foreach (string objective in V264ObjectiveNames)
            {
                V264ObjectivePatternStat global;
                v264ObjectiveStats.TryGetValue(objective + "|GLOBAL|ALL", out global);
                // A missing or empty global row would leave no base rate, so that objective writes
                // nothing.
                if (global == null || global.N <= 0) continue;
                double globalRate = global.Hits / (double)global.N;
                var candidates = v264ObjectiveStats.Values.Where(x => x != null && x.Objective == objective && x.N >= 10 && x.DimensionSet != "GLOBAL").ToList();
                // Nested children of the same parent and sample are reported as one duplicate
                // hypothesis. The child with the lowest conservative q-value, then the highest
                // hit rate, then the shortest fingerprint is primary; the others are marked duplicates.
                var duplicateIndex = new Dictionary<string, int>(StringComparer.Ordinal);
                // Children with the same resolved parent and identical total, hit and half-sample
                // counts are treated as one hypothesis.
                foreach (IGrouping<string, V264ObjectivePatternStat> dupGroup in candidates
                    .GroupBy(x => (x.ResolvedParentKey ?? "NONE") + "|" + x.N.ToString(CultureInfo.InvariantCulture) + "|" + x.Hits.ToString(CultureInfo.InvariantCulture)
                        + "|" + x.FirstHalfN.ToString(CultureInfo.InvariantCulture) + "|" + x.FirstHalfHits.ToString(CultureInfo.InvariantCulture)
                        + "|" + x.SecondHalfN.ToString(CultureInfo.InvariantCulture) + "|" + x.SecondHalfHits.ToString(CultureInfo.InvariantCulture)))
                {
                    int ix = 0;
                    // Ranks within each group start at 1; only rank 1 can pass the validated gate.
                    foreach (V264ObjectivePatternStat dupStat in dupGroup.OrderBy(x => x.ConservativeClusterQValue).ThenByDescending(x => x.N == 0 ? 0.0 : x.Hits / (double)x.N)
                        .ThenBy(x => (x.Fingerprint ?? "").Length)) duplicateIndex[dupStat.Key] = ++ix;
                }
                // Rows are written in order of rising conservative q-value, with larger samples
                // first among ties.
                foreach (var st in candidates.OrderBy(x => x.ConservativeClusterQValue).ThenByDescending(x => x.N).ToList())
                {
                    int parentN = st.ResolvedParentN;
                    int parentHits = st.ResolvedParentHits;
                    double rate = st.Hits / (double)st.N;
                    // A parent with no rows falls back to the global rate.
                    double parentRate = parentN <= 0 ? globalRate : parentHits / (double)parentN;
                    double liftGlobal = globalRate <= 0.0 ? 0.0 : rate / globalRate;
                    double liftParent = parentRate <= 0.0 ? 0.0 : rate / parentRate;
                    // Support is the child's share of the parent rows, capped at 100%.
                    double support = parentN <= 0 ? 0.0 : Math.Min(1.0, st.N / (double)parentN);
                    double firstRate = st.FirstHalfN <= 0 ? 0.0 : st.FirstHalfHits / (double)st.FirstHalfN;
                    double secondRate = st.SecondHalfN <= 0 ? 0.0 : st.SecondHalfHits / (double)st.SecondHalfN;
                    int monthsPass = 0;
                    foreach (KeyValuePair<string, int> kv in st.MonthN)
                    {
                        int mh = 0; st.MonthHits.TryGetValue(kv.Key, out mh);
                        // Counts months whose own hit rate beats the global rate; months with no
                        // rows are ignored.
                        if (kv.Value > 0 && mh / (double)kv.Value > globalRate) monthsPass++;
                    }
                    int dup = duplicateIndex.ContainsKey(st.Key) ? duplicateIndex[st.Key] : 1;
                    string duplicateStatus = (dup == 1 ? "PRIMARY_CHILD" : "NESTED_DUPLICATE") + "|" + st.ParentResolution;
                    // The span runs from the first to the last research trading day inclusive, so
                    // a single day gives 1.
                    int calendarDays = v250ResearchTradingDays.Count == 0 ? 0 : (int)(v250ResearchTradingDays.Max() - v250ResearchTradingDays.Min()).TotalDays + 1;
                    // The stable gate sets minimum counts of months, days, blocks and purged train
                    // and test days; the robust gate also needs a span of at least 180 calendar
                    // days and higher minimums.
                    bool stableGate = st.MonthN.Count >= 3 && st.IndependentDays >= 15 && st.IndependentBlocks >= 30 && st.TrainDays >= 5 && st.TestDays >= 5;
                    bool robustGate = calendarDays >= 180 && st.MonthN.Count >= 6 && st.IndependentDays >= 30 && st.IndependentBlocks >= 60 && st.TrainDays >= 12 && st.TestDays >= 12;
                    // Validation needs all of the following: the minimum row and hit counts, the
                    // conservative q-value threshold, both bootstrap 5th percentiles above zero,
                    // positive consensus, a lift of at least 1.10 over the parent, at least 5%
                    // support, positive purged rates and primary duplicate status.
                    bool validated = st.N >= V252TimeAnchorMaxAgeBars && st.Hits >= 15 && st.ConservativeClusterQValue <= V354PersistenceWeight && st.BootstrapP05 > 0.0 && st.BlockBootstrapP05 > 0.0
                        && st.DependenceConsensus == "DAY_BLOCK_CONSENSUS_POSITIVE" && liftParent >= 1.10 && support >= 0.05
                        && st.PurgedTrainRate > 0.0 && st.PurgedTestRate > 0.0 && dup == 1;
                    // Failing the stable gate yields DEPENDENCE_BLOCKED when the raw q-value is
                    // 0.05 or less, otherwise INDEPENDENT_SAMPLE_INSUFFICIENT. Passing rows fall
                    // through the validated, robust, negative-lift and divergent checks in turn,
                    // with WATCH as the remainder.
                    string decision = !stableGate ? (st.QValue <= 0.05 ? "DEPENDENCE_BLOCKED" : "INDEPENDENT_SAMPLE_INSUFFICIENT") :
                        (robustGate && validated ? "ROBUST_OBJECTIVE_FINGERPRINT_180D" : validated ? "OBJECTIVE_VALIDATED_NEEDS_180D"
                        : (liftParent < V410PartialShare ? "NEGATIVE" : (st.DependenceConsensus == "DAY_BLOCK_DIVERGENT" ? "DEPENDENCE_DIVERGENT" : "WATCH")));
                    // Rates and bootstrap percentiles are written as percentages; p-values,
                    // q-values and lifts stay as ratios. The last column is a fixed method tag.
                    var row = new List<string>{ V225ResearchSchemaVersion, v225ResearchRunId, objective, st.DimensionSet, st.Fingerprint,
                        st.ResolvedParentDimension, st.ResolvedParentFingerprint,
                        V225I(st.N), V225I(st.Hits), V225F(rate * 100.0), V225I(global.N), V225I(global.Hits), V225F(globalRate * 100.0), V225F(liftGlobal), V225I(parentN),
                        V225I(parentHits), V225F(parentRate * 100.0), V225F(liftParent), V225F((rate - parentRate) * 100.0), V225F(support * 100.0),
                        V225F(st.PValue), V225F(st.QValue), V225I(dup), duplicateStatus, V225I(st.FirstHalfN), V225F(firstRate * 100.0), V225I(st.SecondHalfN), V225F(secondRate * 100.0),
                        V225I(st.MonthN.Count), V225I(monthsPass),
                        V225F(st.N == 0 ? 0.0 : st.SumMfe / st.N), V225F(st.N == 0 ? 0.0 : st.SumMae / st.N),
                        V225F(st.Hits == 0 ? 0.0 : st.HitSumMfe / st.Hits), V225F(st.Hits == 0 ? 0.0 : st.HitSumMae / st.Hits), decision,
                        V225I(st.IndependentDays), V225I(st.IndependentBlocks), V225I(st.TrainDays), V225I(st.TestDays), V225I(st.EmbargoDays),
                        V225F(st.PurgedTrainRate * 100.0), V225F(st.PurgedTestRate * 100.0), V225F(st.DayClusterPValue), V225F(st.DayClusterQValue), V225F(st.BlockClusterPValue),
                        V225F(st.ConservativeClusterPValue), V225F(st.ConservativeClusterQValue), V225F(st.BootstrapPositivePct), V225F(st.BootstrapP05 * 100.0), V225F(st.BootstrapP95 * 100.0),
                        V225F(st.BlockBootstrapPositivePct), V225F(st.BlockBootstrapP05 * 100.0), V225F(st.BlockBootstrapP95 * 100.0), st.DependenceConsensus, st.OosStatus,
                        "RAW_ROW_FDR_DIAGNOSTIC_ONLY|PROMOTION_USES_CONSERVATIVE_DAY_AND_30BAR_BLOCK_CLUSTER_BY|DETERMINISTIC_DAY_AND_BLOCK_BOOTSTRAP|PURGED_MIDPOINT_EMBARGO|RESOLVED_PARENT_FROZEN|FUTURE_LABEL_NEVER_A_PREDICTOR" };
                    // The header count is passed with the row to the writer along with the row
                    // label.
                    V225WriteRow(v264ObjectiveSummaryWriter, row, v264ObjectiveSummaryHeaderCount, "V266_OBJECTIVE_SUMMARY");
                    v264ObjectiveSummaryRows++;
                }
            }
        }

    }
}
