/*
 * Scores every sampled discovery subset against its parent, applies multiple-testing corrections,
 * assigns promotion and anti-context verdicts, and writes one row per subset; it also clears the
 * auction-memory state. V255WriteDiscoverySummary works in passes over the same sampled list, and
 * their order matters: per-subset statistics first, then p-value corrections, then deduplication,
 * then scoring. Each pass reads fields an earlier pass set on the shared V255DiscoveryStat
 * objects. V261ResetAuctionMemory separately returns the profile, composite, counter, trap and
 * rotation fields to empty or sentinel values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Mutates each sampled stat in place, so after it runs the stats keep their computed
        /// parent, p-value, q-value, rank and verdict fields. Stats with N below 5 are neither
        /// updated nor written.
        /// </summary>
        private void V255WriteDiscoverySummary()
        {
            // With no writer, nothing is computed, so no stat is changed either.
            if (v255DiscoveryWriter == null)
                return;

            // Floored at 1 so the per-day trade rate in the row never divides by zero.
            int tradingDayCount = Math.Max(1, v250ResearchTradingDays.Count);
            List<V255DiscoveryStat> sampled = v255DiscoveryStats.Values
                .Where(x => x != null && x.N >= 5)
                .ToList();

            // Parent comparison, day-clustered significance, bootstrap and purged split per subset.
            foreach (V255DiscoveryStat stat in sampled)
            {
                Dictionary<string, double> dayValues;

                // A FAMILY_MODEL stat is its own baseline: incremental expectancy equals its own
                // NetR/N, and support is 1. Each of its day values is that day's mean NetR per
                // trade.
                if (stat.DimensionSet == "FAMILY_MODEL")
                {
                    stat.ParentKey = stat.Key;
                    stat.ParentResolution = "BASELINE_SELF";
                    stat.ParentN = stat.N;
                    stat.ParentExpectancy = stat.N == 0 ? 0d : stat.NetR / stat.N;
                    stat.IncrementalExpectancy = stat.ParentExpectancy;
                    stat.SupportRatio = 1d;
                    stat.PValue = 1d;
                    dayValues = new Dictionary<string, double>(StringComparer.Ordinal);
                    // Days with a zero count are skipped. A day with a count but no NetR entry
                    // contributes 0, because TryGetValue leaves the out value at 0 on a miss.
                    foreach (KeyValuePair<string, int> day in stat.DayN)
                    {
                        double dayNetR = 0d;
                        stat.DayNetR.TryGetValue(day.Key, out dayNetR);
                        if (day.Value > 0)
                            dayValues[day.Key] = dayNetR / day.Value;
                    }
                }
                else
                {
                    // Whatever key V265DiscoveryParentKey returns is looked up in the same stats
                    // dictionary, so the parent must also be a collected stat.
                    string parentKey = V265DiscoveryParentKey(stat);
                    stat.ParentKey = parentKey;

                    V255DiscoveryStat parent = null;
                    // The parent counts only if it is a different object with at least as many
                    // trades and at least as much NetRSq. The 1e-09 slack keeps floating-point
                    // rounding from rejecting an equal parent.
                    bool parentIsSuperset = v255DiscoveryStats.TryGetValue(parentKey, out parent)
                        && parent != null
                        && !ReferenceEquals(parent, stat)
                        && parent.N >= stat.N
                        && parent.NetRSq + 1e-09 >= stat.NetRSq;

                    // With no usable parent the day map stays empty, so IndependentDays becomes 0.
                    // The bootstrap gate below, which needs 8 days, then cannot pass.
                    if (!parentIsSuperset)
                    {
                        stat.ParentResolution = "MISSING_OR_NOT_SUPERSET";
                        stat.ParentN = 0;
                        stat.ParentExpectancy = 0d;
                        stat.IncrementalExpectancy = 0d;
                        stat.SupportRatio = 0d;
                        stat.PValue = 1d;
                        dayValues = new Dictionary<string, double>(StringComparer.Ordinal);
                    }
                    else
                    {
                        stat.ParentResolution = "FAMILY_MODEL_SUPERSET";
                        stat.ParentN = parent.N;
                        stat.ParentExpectancy = parent.N == 0 ? 0d : parent.NetR / parent.N;
                        // For example, subset NetR 12 over N 40 (0.30) against parent NetR 20 over
                        // N 100 (0.20) gives an incremental expectancy of 0.10 and a SupportRatio
                        // of 0.4.
                        stat.IncrementalExpectancy = (stat.N == 0 ? 0d : stat.NetR / stat.N) - stat.ParentExpectancy;
                        stat.SupportRatio = parent.N == 0 ? 0d : Math.Min(1d, (double)stat.N / parent.N);
                        // ANTI_ subsets are tested for the subset doing worse than the parent;
                        // every other subset is tested for doing better.
                        bool antiSubset = stat.DimensionSet.StartsWith("ANTI_", StringComparison.Ordinal);
                        stat.PValue = antiSubset
                            ? V266OneSidedSubsetNegativeExpectancyP(stat, parent)
                            : V265OneSidedSubsetExpectancyP(stat, parent);
                        // For subsets, the day values come from V266DiscoveryDayDiffMap of subset
                        // and parent, not from raw daily means.
                        dayValues = V266DiscoveryDayDiffMap(stat, parent);
                    }
                }

                // Each day key counts once however many trades it holds, which makes the day the
                // unit of independence.
                stat.IndependentDays = dayValues.Count;
                List<double> dailyValues = dayValues.Values.ToList();
                bool anti = stat.DimensionSet.StartsWith("ANTI_", StringComparison.Ordinal);
                stat.DayClusterPValue = anti ? V266OneSidedNegativeMeanP(dailyValues) : V266OneSidedMeanP(dailyValues);

                // The bootstrap runs only with N at least 20, at least 8 independent days and a
                // day-clustered p at or below V410PaceQuietSecFrac. Otherwise the
                // default-constructed result supplies the bootstrap fields.
                V266BootstrapResult bootstrap = stat.N >= 20 && stat.IndependentDays >= 8 && stat.DayClusterPValue <= V410PaceQuietSecFrac
                    ? V266BootstrapDailyMean(dailyValues, stat.Key)
                    : new V266BootstrapResult();
                stat.BootstrapPositivePct = bootstrap.PositivePct;
                stat.BootstrapP05 = bootstrap.P05;
                stat.BootstrapP95 = bootstrap.P95;

                // The out arguments write straight into the stat's fields.
                V266PurgedSplit(dayValues, out stat.TrainDays, out stat.PurgedTrainExpectancy, out stat.TestDays, out stat.PurgedTestExpectancy, out stat.EmbargoDays);

                // Fewer than 5 days on either side of the split marks the out-of-sample check as
                // not evaluable, whatever the expectancies are.
                if (stat.TrainDays >= 5 && stat.TestDays >= 5)
                {
                    if (anti)
                        stat.OosStatus = stat.PurgedTrainExpectancy < 0d && stat.PurgedTestExpectancy < 0d ? "TRAIN_TEST_NEGATIVE" : "TRAIN_TEST_DIVERGENT";
                    else
                        stat.OosStatus = stat.PurgedTrainExpectancy > 0d && stat.PurgedTestExpectancy > 0d ? "TRAIN_TEST_POSITIVE" : "TRAIN_TEST_DIVERGENT";
                }
                else
                {
                    stat.OosStatus = "INSUFFICIENT_PURGED_SPLIT";
                }
            }

            // Benjamini-Hochberg on subset p-values.
            List<V255DiscoveryStat> subsetsByP = sampled
                .Where(x => x.DimensionSet != "FAMILY_MODEL")
                .OrderBy(x => x.PValue)
                .ToList();
            // Starting at 1 caps every q-value at 1. Walking from the largest p down keeps q
            // monotone. For example, sorted p 0.01, 0.02, 0.04 with 3 tests give 0.04, then
            // min(0.04, 0.03) = 0.03, then min(0.03, 0.03) = 0.03.
            double runningMin = 1d;
            for (int rank = subsetsByP.Count - 1; rank >= 0; rank--)
            {
                subsetsByP[rank].QValue = Math.Min(runningMin, subsetsByP[rank].PValue * subsetsByP.Count / Math.Max(1, rank + 1));
                runningMin = subsetsByP[rank].QValue;
            }

            // Benjamini-Yekutieli on day-clustered p-values of stats with a valid parent.
            List<V255DiscoveryStat> validParentStats = sampled
                .Where(x => x.ParentResolution == "BASELINE_SELF" || x.ParentResolution == "FAMILY_MODEL_SUPERSET")
                .OrderBy(x => x.DayClusterPValue)
                .ToList();
            runningMin = 1d;
            // Same step-up as above, with each p also scaled by the V266Harmonic factor for the
            // list size. Stats without a valid parent get no DayClusterQValue here.
            double harmonic = V266Harmonic(validParentStats.Count);
            for (int rank = validParentStats.Count - 1; rank >= 0; rank--)
            {
                validParentStats[rank].DayClusterQValue = Math.Min(runningMin, validParentStats[rank].DayClusterPValue * validParentStats.Count * harmonic / Math.Max(1, rank + 1));
                runningMin = validParentStats[rank].DayClusterQValue;
            }

            // Same correction within each family/entry-model group.
            foreach (IGrouping<string, V255DiscoveryStat> group in validParentStats.GroupBy(x => x.DimensionSet == "FAMILY_MODEL" ? "FAMILY_MODEL_BASELINES" : x.Family + "|" + x.EntryModel))
            {
                // FAMILY_MODEL baselines form one group; each subset group is keyed by
                // Family|EntryModel. Each group is corrected with its own size and harmonic
                // factor.
                List<V255DiscoveryStat> members = group.OrderBy(x => x.DayClusterPValue).ToList();
                double groupMin = 1d;
                double groupHarmonic = V266Harmonic(members.Count);
                for (int rank = members.Count - 1; rank >= 0; rank--)
                {
                    members[rank].HierarchicalDayClusterQValue = Math.Min(groupMin, members[rank].DayClusterPValue * members.Count * groupHarmonic / Math.Max(1, rank + 1));
                    groupMin = members[rank].HierarchicalDayClusterQValue;
                }
            }

            // Subsets with identical outcomes are ranked so only one counts as primary.
            foreach (IGrouping<string, V255DiscoveryStat> equivalents in sampled
                .Where(x => x.DimensionSet != "FAMILY_MODEL")
                .GroupBy(x => x.Family + "|" + x.EntryModel + "|" + x.N.ToString() + "|" + x.Tp.ToString() + "|" + x.Sl.ToString() + "|" + x.Time.ToString() + "|" + Math.Round(x.NetR, 6).ToString("R")))
            {
                // Subsets fall into the same group when family, entry model, N, Tp, Sl, Time and
                // NetR rounded to 6 places all match. FAMILY_MODEL stats are excluded, so their
                // NestedRank is not set here.
                int nestedRank = 0;
                // The primary member is the one with the lowest hierarchical q. Ties go to the
                // higher incremental expectancy, then to the shorter key, with a null key counted
                // as empty.
                foreach (V255DiscoveryStat equivalent in equivalents
                    .OrderBy(x => x.HierarchicalDayClusterQValue)
                    .ThenByDescending(x => x.IncrementalExpectancy)
                    .ThenBy(x => (x.Key ?? "").Length))
                {
                    nestedRank++;
                    equivalent.NestedRank = nestedRank;
                    // The parent resolution is appended, so the status shows both the dedup rank
                    // and how the parent was found.
                    equivalent.DedupStatus = (nestedRank == 1 ? "PRIMARY_EQUIVALENT_SUPPORT" : "NESTED_EQUIVALENT_SUPPORT") + "|" + equivalent.ParentResolution;
                }
            }

            // Rows are written from the lowest day-clustered q upward, with larger samples first
            // on ties.
            foreach (V255DiscoveryStat stat in sampled.OrderBy(x => x.DayClusterQValue).ThenByDescending(x => x.N))
            {
                double tpPct = stat.N == 0 ? 0d : 100d * stat.Tp / stat.N;
                double expectancy = stat.N == 0 ? 0d : stat.NetR / stat.N;
                double avgMfe = stat.ExcursionN == 0 ? 0d : stat.SumMfe / stat.ExcursionN;
                double avgMae = stat.ExcursionN == 0 ? 0d : stat.SumMae / stat.ExcursionN;
                // Reported as 0 when average MAE is zero or negative, not as infinity.
                double mfeMaeRatio = avgMae <= 0d ? 0d : avgMfe / avgMae;

                int months = stat.MonthN.Count;
                int positiveMonths = stat.MonthNetR.Count(x => x.Value > 0d);
                int negativeMonths = stat.MonthNetR.Count(x => x.Value < 0d);
                double positiveMonthShare = months == 0 ? 0d : (double)positiveMonths / months;
                // Worst and best month are taken from MonthNetR, while the month count comes from
                // MonthN.
                double worstMonth = months == 0 ? 0d : stat.MonthNetR.Values.Min();
                double bestMonth = months == 0 ? 0d : stat.MonthNetR.Values.Max();

                double firstHalfExpectancy = stat.FirstHalfN == 0 ? 0d : stat.FirstHalfNetR / stat.FirstHalfN;
                double secondHalfExpectancy = stat.SecondHalfN == 0 ? 0d : stat.SecondHalfNetR / stat.SecondHalfN;

                // Expectancy is shrunk for small samples: sqrt(N/80) is capped at 1, so N=20 gives
                // 0.5. It is also shrunk by the capped day factor and by a month factor between
                // 0.5 and 1. A V410PaceQuietSecFrac-weighted penalty is then subtracted: the
                // train/test gap when the split is usable, otherwise a fixed 0.5.
                double stabilityScore = expectancy
                    * Math.Min(1d, Math.Sqrt(stat.N / 80d))
                    * Math.Min(1d, stat.IndependentDays / V410BtMinLots)
                    * (0.5 + 0.5 * positiveMonthShare)
                    - V410PaceQuietSecFrac * (stat.TrainDays >= 5 && stat.TestDays >= 5 ? Math.Abs(stat.PurgedTrainExpectancy - stat.PurgedTestExpectancy) : 0.5);

                bool parentValid = stat.DimensionSet == "FAMILY_MODEL" || stat.ParentResolution == "FAMILY_MODEL_SUPERSET";
                bool anti = stat.DimensionSet.StartsWith("ANTI_", StringComparison.Ordinal);
                // The span is inclusive, so trading days from the 1st to the 10th of a month give
                // 10.
                int calendarSpanDays = v250ResearchTradingDays.Count == 0
                    ? 0
                    : (int)(v250ResearchTradingDays.Max() - v250ResearchTradingDays.Min()).TotalDays + 1;

                // ANTI_ subsets need losing months where other subsets need winning months. Both
                // need at least 12 independent days and 5 days on each side of the split.
                bool sampleSufficient = (anti ? months >= 3 && negativeMonths >= 2 : months >= 3 && positiveMonths >= 2)
                    && stat.IndependentDays >= 12
                    && stat.TrainDays >= 5
                    && stat.TestDays >= 5;

                // This stricter coverage tier needs at least 180 calendar days, 6 months, 4 months
                // with the right sign, 30 independent days and 12 days on each side of the split.
                bool covers180Days = calendarSpanDays >= 180
                    && months >= 6
                    && (anti ? negativeMonths >= 4 : positiveMonths >= 4)
                    && stat.IndependentDays >= 30
                    && stat.TrainDays >= 12
                    && stat.TestDays >= 12;

                // Baselines are scored on their own expectancy and subsets on the incremental one.
                // For example, 0.25 gives 35*tanh(0.5) ≈ 16.2, and an 80% bootstrap share adds
                // 4.5, for about 70.7 before clamping to 0..100.
                stat.PromotionScore = V260Clamp(
                    50d + 35d * Math.Tanh((stat.DimensionSet == "FAMILY_MODEL" ? expectancy : stat.IncrementalExpectancy) * 2d)
                        + 15d * (stat.BootstrapPositivePct / 100d - 0.5),
                    0d, 100d);

                // An anti context must lose both overall and against its parent, pass both q
                // thresholds, have a bootstrap P95 below zero, lose on both sides of the split,
                // and be the primary of its equivalence group.
                bool antiValidated = anti && sampleSufficient
                    && stat.N >= 60
                    && expectancy <= -0.1
                    && stat.IncrementalExpectancy < 0d
                    && stat.SupportRatio >= 0.05
                    && stat.HierarchicalDayClusterQValue <= V354PersistenceWeight
                    && stat.DayClusterQValue <= V410PaceQuietSecFrac
                    && stat.BootstrapP95 < 0d
                    && stat.PurgedTrainExpectancy < 0d
                    && stat.PurgedTestExpectancy < 0d
                    && stat.NestedRank <= 1;

                if (antiValidated)
                    stat.AntiContextVerdict = covers180Days ? "ANTI_CONTEXT_BLOCK_CANDIDATE_180D" : "ANTI_CONTEXT_VALIDATED_NEEDS_180D";
                else
                    stat.AntiContextVerdict = anti && expectancy < 0d ? "ANTI_CONTEXT_WATCH" : "NOT_ANTI_CONTEXT";

                // The same V354PersistenceWeight value serves here both as the minimum expectancy
                // and as the hierarchical q limit. Baselines skip the incremental test; their
                // SupportRatio of 1 always meets the 5% floor.
                bool promotionValidated = stat.N >= 60
                    && expectancy >= V354PersistenceWeight
                    && stat.HierarchicalDayClusterQValue <= V354PersistenceWeight
                    && stat.DayClusterQValue <= V410PaceQuietSecFrac
                    && stat.BootstrapP05 > 0d
                    && stat.PurgedTrainExpectancy > 0d
                    && stat.PurgedTestExpectancy > 0d
                    && (stat.DimensionSet == "FAMILY_MODEL" || stat.IncrementalExpectancy > 0d)
                    && stat.SupportRatio >= 0.05
                    && stat.NestedRank <= 1;

                string verdict;
                // The checks run in priority order: an invalid parent blocks everything, then an
                // insufficient sample. A promotion outranks an anti-context verdict, and the rest
                // split on the sign of expectancy.
                if (!parentValid)
                    verdict = "PARENT_INVALID_BLOCK";
                else if (!sampleSufficient)
                    verdict = "INDEPENDENT_SAMPLE_INSUFFICIENT";
                else if (covers180Days && stat.N >= 100 && promotionValidated)
                    verdict = "ROBUST_PROMOTION_CANDIDATE_180D";
                else if (promotionValidated)
                    verdict = "DISCOVERY_VALIDATED_NEEDS_180D";
                else if (stat.AntiContextVerdict == "ANTI_CONTEXT_BLOCK_CANDIDATE_180D")
                    verdict = "VALIDATED_ANTI_CONTEXT_180D";
                else if (stat.AntiContextVerdict == "ANTI_CONTEXT_VALIDATED_NEEDS_180D")
                    verdict = "ANTI_CONTEXT_NEEDS_180D";
                else
                    verdict = expectancy <= 0d ? "NEGATIVE" : "WATCH";

                // Column order here defines the output schema, so any added or moved field must
                // match the header used by V225WriteRow.
                List<string> row = new List<string>
                {
                    V225ResearchSchemaVersion, v225ResearchRunId,
                    stat.Key, stat.DimensionSet, stat.Family, stat.EntryModel, stat.Side, stat.Session, stat.Regime,
                    stat.EdgeTf, stat.EdgeLevel, stat.EdgeState, stat.Touch, stat.Htf, stat.EventBucket, stat.Quality, stat.ScoreBucket,
                    V225I(stat.N), V225I(stat.Tp), V225I(stat.Sl), V225I(stat.Time), V225I(stat.Censored),
                    V225F(tpPct), V225F(stat.NetR), V225F(expectancy), V225F(avgMfe), V225F(avgMae), V225F(mfeMaeRatio),
                    V225I(stat.FirstHalfN), V225F(firstHalfExpectancy), V225I(stat.SecondHalfN), V225F(secondHalfExpectancy),
                    V225I(months), V225I(positiveMonths), V225F(positiveMonthShare), V225F(worstMonth), V225F(bestMonth),
                    V225F((double)stat.N / tradingDayCount), V225F(stabilityScore),
                    V225I(stat.ParentN), V225F(stat.ParentExpectancy), V225F(stat.IncrementalExpectancy), V225F(stat.SupportRatio * 100d),
                    V225F(stat.PValue), V225F(stat.QValue), V225I(stat.NestedRank), stat.DedupStatus, verdict,
                    V225I(stat.IndependentDays), V225I(stat.TrainDays), V225I(stat.TestDays), V225I(stat.EmbargoDays),
                    V225F(stat.PurgedTrainExpectancy), V225F(stat.PurgedTestExpectancy),
                    V225F(stat.DayClusterPValue), V225F(stat.DayClusterQValue), V225F(stat.HierarchicalDayClusterQValue),
                    V225F(stat.BootstrapPositivePct), V225F(stat.BootstrapP05), V225F(stat.BootstrapP95),
                    stat.OosStatus, stat.AntiContextVerdict, V225F(stat.PromotionScore),
                    "RAW_SUBSET_TEST_DIAGNOSTIC_ONLY|PROMOTION_USES_EPISODE_DEDUP_DAY_CLUSTER_BY|DETERMINISTIC_DAY_BOOTSTRAP|PURGED_MIDPOINT_EMBARGO|NO_AUTO_PRODUCTION_PROMOTION"
                };
                V225WriteRow(v255DiscoveryWriter, row, 64, "V266_DISCOVERY");
                // The count rises once per row written, so it equals the number of sampled stats.
                v255DiscoveryRows++;
            }
        }

        /// <summary>
        /// Afterwards every profile, composite, statistics collection and counter is empty, zero or
        /// a sentinel.
        /// </summary>
        private void V261ResetAuctionMemory()
        {
            // Rolling profiles
            v261Rolling15Profile.Slices.Clear();
            v261Rolling15Profile.Nodes.Clear();
            // Each summary is replaced with a new object instead of being cleared.
            v261Rolling15Profile.Summary = new V261ProfileSummary();
            v261Rolling60Profile.Slices.Clear();
            v261Rolling60Profile.Nodes.Clear();
            v261Rolling60Profile.Summary = new V261ProfileSummary();
            v261Rolling240Profile.Slices.Clear();
            v261Rolling240Profile.Nodes.Clear();
            v261Rolling240Profile.Summary = new V261ProfileSummary();

            // Session and calendar profiles
            v261SessionProfiles.Clear();
            v261PriorSessionSummaries.Clear();
            // DateTime.MinValue and -1 put each calendar profile in a not-yet-started state under
            // its label.
            v261DayProfile.Reset("DAY_PROFILE", DateTime.MinValue, -1, false);
            v261QuarterProfile.Reset("QUARTER_PROFILE", DateTime.MinValue, -1, false);
            v261YearProfile.Reset("YTD_PROFILE", DateTime.MinValue, -1, false);
            v262OvernightProfile.Reset("OVERNIGHT_PROFILE", DateTime.MinValue, -1, false);
            v262RthProfile.Reset("RTH_PROFILE", DateTime.MinValue, -1, false);
            v261PriorYearProfile = new V261ProfileSummary();

            // Composites
            v261CompletedDays.Clear();
            v261Composite5 = new V261ProfileSummary();
            v261Composite20 = new V261ProfileSummary();
            v263WeekProfileSummary = new V261ProfileSummary();
            v263MonthProfileSummary = new V261ProfileSummary();
            // The _NA tags mark the composites as unavailable until they are rebuilt.
            v261Composite5Tag = "COMP5_NA";
            v261Composite20Tag = "COMP20_NA";
            v261AcceptanceByKey.Clear();

            // Counters
            v261AuctionMemoryRows = 0;
            v261ProfileExactRows = 0;
            v261ProfileProxyRows = 0;
            v261ClusterRows = 0;
            v261AcceptanceRows = 0;
            v261ShortSampleVerdictBlocks = 0;
            v261ResponseOutsideWindowSuppressed = 0;
            v261CompactCoreRowsSuppressed = 0;
            v261CompactParityRowsSuppressed = 0;
            v261CompactPerformanceRowsSuppressed = 0;
            v261CompactMidasRowsSuppressed = 0;
            v260TwoSidedResponseRows = 0;
            v260FailedResponseRows = 0;

            // Profile shape statistics
            v262ProfileEntropyStats.Clear();
            v262ProfileDominanceStats.Clear();
            v262ProfileBimodalityStats.Clear();
            v262ProfileMigrationStats.Clear();
            v262ClusterRawHistory.Clear();
            v263DominantClusterRawHistory.Clear();
            v262IncompleteMacroLevelsExcluded = 0;
            v262RotationActiveTransitions = 0;
            v262RotationFailureTransitions = 0;
            v262RotationPostFailureBars = 0;
            v262ClusterPercentileWarmupRows = 0;
            v262ConfirmedTrapRows = 0;
            v262ExpectedMfeByContext.Clear();

            // Trap candidate
            v262TrapCandidateSide = 0;
            v262TrapCandidateBars = 0;
            v262TrapCandidateVolume = 0d;
            v262TrapCandidateDistanceTicks = 0d;
            // A start bar of -1 and a NaN start price mean there is no trap candidate; NaN also
            // makes any comparison against the old price false.
            v263TrapCandidateStartBar = -1;
            v263TrapCandidateStartPrice = double.NaN;
            v265TrapCandidateLastEvidenceBar = -1;
            v265TrapCandidatePeakRatio = 0d;
            v265TrapCandidatePeakDistance = 0d;

            // Rotation lifecycle
            v262RotationLifecycleState = "ROTATION_IDLE";
            v262RotationConfirmBar = -1;
            v262RotationFailureBar = -1;
            v262RotationBreakCandidateSide = 0;
            v262RotationBreakConfirmCount = 0;
            v262RotationEnvelopeFrozen = false;
        }
    }
}
