/*
 * Gathers shadow route outcomes per route code and writes three research ledgers: route promotion,
 * path calibration and anti-context. Each outcome adds to counts, R sums, day and month buckets,
 * and a split between the two halves of the research window. The promotion and calibration writers
 * reduce each stat to daily mean net R, test each one-sided, adjust all p-values of the ledger
 * together with Benjamini-Yekutieli q-values, and add a purged train/test split and a bootstrap
 * before choosing a verdict label. The anti-context writer only reports discovery statistics
 * computed elsewhere.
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
        #region V266 research labs
        private void V266AddRouteOutcome(V264ShadowOutcome o)
        {
            if (o == null) return;
            // The first outcome for a code fixes its tier, setup and entry model, and later
            // outcomes with the same code leave them unchanged.
            string code = string.IsNullOrEmpty(o.RouteCode) ? "NONE" : o.RouteCode;
            V266RoutePromotionStat s;
            if (!v266RoutePromotionStats.TryGetValue(code, out s)) { s = new V266RoutePromotionStat { RouteCode = code, RouteTier = o.RouteTier, Setup = o.Setup, EntryModel = o.EntryModel }; v266RoutePromotionStats[code] = s; }
            string cls = V267StatusClass(o.ExitStatus);
            // Any exit class other than TP or SL is counted as Time.
            s.N++; if (cls == "TP") s.TP++; else if (cls == "SL") s.SL++; else s.Time++;
            s.SumRealistic += o.RealisticNetR; s.SumStress += o.StressNetR;
            // The hypothetically selected outcomes are tracked as their own subset with separate
            // counts and R.
            if (o.HypotheticalSelected) { s.SelectedN++; if (cls == "TP") s.SelectedTP++; s.SelectedSumRealistic += o.RealisticNetR; }
            V267AddDay(s.DayNetR, s.DayN, o.EntryTime, o.RealisticNetR);
            V267AddMonth(s.MonthNetR, s.MonthN, o.EntryTime, o.RealisticNetR);
            if (V266InFirstHalf(o.EntryTime)) { s.FirstHalfN++; s.FirstHalfNetR += o.RealisticNetR; } else { s.SecondHalfN++; s.SecondHalfNetR += o.RealisticNetR; }
        }

        private bool V266InFirstHalf(DateTime t)
        {
            // The midpoint is halfway between the window bounds. If the start is unset or the end
            // is MaxValue, every outcome counts as first half.
            DateTime mid = (v250ResearchWindowStart == DateTime.MinValue || v250ResearchWindowEnd == DateTime.MaxValue) ? DateTime.MinValue
                : v250ResearchWindowStart.AddTicks((v250ResearchWindowEnd - v250ResearchWindowStart).Ticks / 2L);
            return mid == DateTime.MinValue || t <= mid;
        }

        private Dictionary<string, double> V266DailyMeans(Dictionary<string, int> dayN, Dictionary<string, double> dayNetR)
        {
            Dictionary<string, double> d = new Dictionary<string, double>(StringComparer.Ordinal);
            // Days with a zero count are dropped and a missing R sum counts as 0, so 3 trades
            // summing 1.5R give a daily mean of 0.5.
            foreach (KeyValuePair<string, int> kv in dayN) { double t = 0; dayNetR.TryGetValue(kv.Key, out t); if (kv.Value > 0) d[kv.Key] = t / kv.Value; }
            return d;
        }

        // Benjamini-Yekutieli step-up q-values of the p-values given (same order as given).
        private double[] V266ByQValues(IList<double> p)
        {
            int m = p.Count; double[] q = new double[m];
            if (m == 0) return q;
            // Each p-value is scaled by m times h over its rank, with h taken from
            // V266Harmonic(m).
            double h = V266Harmonic(m), running = 1.0;
            int[] order = Enumerable.Range(0, m).OrderBy(i => p[i]).ToArray();
            // Walking from the largest p down and keeping a running minimum makes q non-decreasing
            // in p. Example: with p = {0.01, 0.04}, m = 2 and h = 1.5, the larger gets 0.04·3/2 =
            // 0.06 and the smaller gets min(0.06, 0.03) = 0.03.
            for (int rank = m - 1; rank >= 0; rank--)
            {
                running = Math.Min(running, p[order[rank]] * m * h / (rank + 1));
                q[order[rank]] = V260Clamp(running, 0.0, 1.0);
            }
            return q;
        }

        private void V266WriteRoutePromotionLab()
        {
            if (v266RoutePromotionWriter == null) return;
            // Empty stats are dropped and the ordinal sort fixes the row order, so index i matches
            // across stats, daily, pValues and q.
            List<V266RoutePromotionStat> stats = v266RoutePromotionStats.Values.Where(x => x != null && x.N > 0).OrderBy(x => x.RouteCode, StringComparer.Ordinal).ToList();
            List<Dictionary<string, double>> daily = stats.Select(s => V266DailyMeans(s.DayN, s.DayNetR)).ToList();
            List<double> pValues = daily.Select(d => V266OneSidedMeanP(d.Values.ToList())).ToList();
            // All routes are adjusted together, so adding or removing a route changes the q-values
            // of the others.
            double[] q = V266ByQValues(pValues);
            for (int i = 0; i < stats.Count; i++)
            {
                V266RoutePromotionStat s = stats[i];
                // N is above zero for every stat kept by the filter, so these divisions are
                // defined.
                double meanR = s.SumRealistic / s.N, meanStress = s.SumStress / s.N;
                int trainDays, testDays, embargo; double trainMean, testMean;
                V266PurgedSplit(daily[i], out trainDays, out trainMean, out testDays, out testMean, out embargo);
                V266BootstrapResult bs = V266BootstrapDailyMean(daily[i].Values.ToList(), "ROUTE_PROMOTION|" + s.RouteCode);
                int positiveMonths = s.MonthNetR.Count(x => x.Value > 0);
                // Evidence uses the raw p-value, while promotion requires the adjusted q.
                bool evidence = pValues[i] <= 0.05 && meanR > 0;
                // The positive-month minimum is at least 2 and otherwise half the months rounded
                // up, so 3 months need 2 and 5 months need 3.
                bool promote = s.N >= 60 && daily[i].Count >= 20 && s.MonthN.Count >= 3 && q[i] <= 0.10 && meanR > 0 && meanStress > 0 && bs.P05 > 0
                    && trainDays >= 5 && testDays >= 5 && trainMean > 0 && testMean > 0 && positiveMonths >= Math.Max(2, (int)Math.Ceiling(s.MonthN.Count * 0.5));
                // A stat that fails promotion is still watched when it has at least 30 outcomes
                // and a positive mean.
                string verdict = promote ? "ROUTE_PROMOTION_CANDIDATE_MANUAL_REVIEW" : (s.N >= 30 && meanR > 0 ? "ROUTE_WATCH" : "ROUTE_INSUFFICIENT_OR_NEGATIVE");
                List<string> row = new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, s.RouteCode, s.RouteTier, s.Setup, s.EntryModel, V225B(evidence),
                    V225I(s.N), V225I(s.TP), V225I(s.SL), V225I(s.Time), V225F(100.0 * s.TP / s.N), V225F(s.SumRealistic), V225F(meanR), V225F(s.SumStress), V225F(meanStress),
                    V225I(s.SelectedN), V225I(s.SelectedTP), V225F(s.SelectedN == 0 ? 0.0 : s.SelectedSumRealistic / s.SelectedN),
                    V225I(daily[i].Count), V225F(pValues[i]), V225F(q[i]), V225I(s.MonthN.Count), V225I(positiveMonths),
                    V225I(s.FirstHalfN), V225F(s.FirstHalfN == 0 ? 0.0 : s.FirstHalfNetR / s.FirstHalfN), V225I(s.SecondHalfN), V225F(s.SecondHalfN == 0 ? 0.0 : s.SecondHalfNetR / s.SecondHalfN),
                    V225I(trainDays), V225F(trainMean), V225I(testDays), V225F(testMean), V225I(embargo), V225F(bs.PositivePct), V225F(bs.P05), V225F(bs.P95),
                    verdict, "SHADOW_OUTCOMES_ONLY|DAY_CLUSTER_BY|PURGED_MIDPOINT_EMBARGO|NO_AUTO_PROMOTION" };
                V225WriteRow(v266RoutePromotionWriter, row, v266RoutePromotionHeaderCount, "V266_ROUTE_PROMOTION");
                v266RoutePromotionRows++;
            }
        }

        private void V266WritePathCalibrationLab()
        {
            if (v266PathCalibrationWriter == null) return;
            List<V266PathCalibrationStat> stats = v266PathCalibrationStats.Values.Where(x => x != null && x.N > 0).OrderBy(x => x.Key, StringComparer.Ordinal).ToList();
            List<V266PathCalibrationStat> baselines = new List<V266PathCalibrationStat>();
            List<Dictionary<string, double>> daily = new List<Dictionary<string, double>>();
            foreach (V266PathCalibrationStat s in stats)
            {
                // The baseline is the FAMILY_MODEL stat with the same family and entry model, and
                // for a FAMILY_MODEL stat it is the stat itself.
                V266PathCalibrationStat b = stats.FirstOrDefault(x => x.DimensionSet == "FAMILY_MODEL" && x.Family == s.Family && x.EntryModel == s.EntryModel);
                baselines.Add(b);
                Dictionary<string, double> own = V266DailyMeans(s.DayN, s.DayNetR);
                // A stat with no baseline, or that is its own baseline, is tested on its own daily
                // means.
                if (b == null || ReferenceEquals(b, s)) { daily.Add(own); continue; }
                Dictionary<string, double> baseDaily = V266DailyMeans(b.DayN, b.DayNetR), diff = new Dictionary<string, double>(StringComparer.Ordinal);
                // Only days present in both are differenced, so the test is on daily gain over the
                // baseline. A day at 0.4 against a baseline of 0.1 contributes 0.3.
                foreach (KeyValuePair<string, double> kv in own) { double bv; if (baseDaily.TryGetValue(kv.Key, out bv)) diff[kv.Key] = kv.Value - bv; }
                daily.Add(diff);
            }
            List<double> pValues = daily.Select(d => V266OneSidedMeanP(d.Values.ToList())).ToList();
            double[] q = V266ByQValues(pValues);
            for (int i = 0; i < stats.Count; i++)
            {
                V266PathCalibrationStat s = stats[i], b = baselines[i];
                double expectancy = s.NetR / s.N;
                double baseExpectancy = b == null || b.N == 0 ? 0.0 : b.NetR / b.N;
                double incremental = b == null || ReferenceEquals(b, s) ? expectancy : expectancy - baseExpectancy;
                // Support is the stat's share of its baseline's outcomes, capped at 1 and shown as
                // a percent.
                double support = b == null || b.N == 0 ? 0.0 : Math.Min(1.0, s.N / (double)b.N);
                int trainDays, testDays, embargo; double trainMean, testMean;
                V266PurgedSplit(daily[i], out trainDays, out trainMean, out testDays, out testMean, out embargo);
                V266BootstrapResult bs = V266BootstrapDailyMean(daily[i].Values.ToList(), "PATH_CALIBRATION|" + s.Key);
                double corr = V266Pearson(s.Scores, s.Results);
                // At least 30 scores are needed before a correlation of ±0.10 is read as
                // monotonic.
                string mono = s.Scores.Count < 30 || double.IsNaN(corr) ? "MONOTONICITY_INSUFFICIENT" : (corr >= 0.10 ? "MONOTONIC_POSITIVE" : (corr <= -0.10 ? "MONOTONIC_INVERTED" : "NON_MONOTONIC"));
                // The gate has no minimum outcome count and does not need monotonicity, which only
                // splits the verdict below.
                bool gate = q[i] <= 0.10 && incremental > 0 && trainDays >= 5 && testDays >= 5 && trainMean > 0 && testMean > 0 && bs.P05 > 0;
                int positiveMonths = s.MonthNetR.Count(x => x.Value > 0);
                string verdict = gate && mono == "MONOTONIC_POSITIVE" ? "PATH_GATE_CANDIDATE_MANUAL_REVIEW" : (gate ? "PATH_GATE_CANDIDATE_NON_MONOTONIC" : (s.N >= 30 && incremental > 0 ? "PATH_WATCH" : "PATH_NOT_CALIBRATED"));
                List<string> row = new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, s.Key, s.DimensionSet, s.Family, s.EntryModel, s.Archetype, s.PathBucket,
                    V225I(s.N), V225I(s.TP), V225I(s.SL), V225I(s.Time), V225F(100.0 * s.TP / s.N), V225F(s.NetR), V225F(expectancy),
                    V225I(b == null ? 0 : b.N), V225F(baseExpectancy), V225F(incremental), V225F(support * 100.0),
                    V225I(daily[i].Count), V225F(pValues[i]), V225F(q[i]), V225I(s.MonthN.Count), V225I(positiveMonths),
                    V225I(s.FirstHalfN), V225F(s.FirstHalfN == 0 ? 0.0 : s.FirstHalfNetR / s.FirstHalfN), V225I(s.SecondHalfN), V225F(s.SecondHalfN == 0 ? 0.0 : s.SecondHalfNetR / s.SecondHalfN),
                    V225I(trainDays), V225F(trainMean), V225I(testDays), V225F(testMean), V225I(embargo), V225F(bs.PositivePct), V225F(bs.P05), V225F(bs.P95),
                    V225F(corr), mono, gate ? "GATE_ELIGIBLE" : "NOT_ELIGIBLE", verdict, "RESEARCH_ONLY|INCREMENTAL_VS_FAMILY_MODEL|DAY_CLUSTER_BY|PURGED_MIDPOINT_EMBARGO" };
                V225WriteRow(v266PathCalibrationWriter, row, v266PathCalibrationHeaderCount, "V266_PATH_CALIBRATION");
                v266PathCalibrationRows++;
            }
        }

        private double V266Pearson(List<double> x, List<double> y)
        {
            // Only the first n pairs are used. Fewer than two pairs, or a constant series, gives
            // NaN, and NaN leads to MONOTONICITY_INSUFFICIENT above.
            int n = Math.Min(x.Count, y.Count);
            if (n < 2) return double.NaN;
            double mx = 0, my = 0;
            for (int i = 0; i < n; i++) { mx += x[i]; my += y[i]; }
            mx /= n; my /= n;
            double sxy = 0, sxx = 0, syy = 0;
            for (int i = 0; i < n; i++) { sxy += (x[i] - mx) * (y[i] - my); sxx += (x[i] - mx) * (x[i] - mx); syy += (y[i] - my) * (y[i] - my); }
            return sxx <= 0 || syy <= 0 ? double.NaN : sxy / Math.Sqrt(sxx * syy);
        }

        // Anti-context subsets of the discovery (DimensionSet ANTI_*) with the statistics the discovery summary computed.
        private void V266WriteAntiContextLab()
        {
            if (v266AntiContextWriter == null) return;
            // Rows come out with the smallest day-cluster q first, and ties go to the larger
            // sample.
            foreach (V255DiscoveryStat s in v255DiscoveryStats.Values.Where(x => x != null && x.N > 0 && (x.DimensionSet ?? "").StartsWith("ANTI_", StringComparison.Ordinal))
                .OrderBy(x => x.DayClusterQValue).ThenByDescending(x => x.N))
            {
                double expectancy = s.NetR / s.N;
                // Losing months are counted here because anti-context rows report consistency of
                // underperformance.
                int negativeMonths = s.MonthNetR.Count(x => x.Value < 0);
                List<string> row = new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, s.Key, s.DimensionSet, s.Family, s.EntryModel, s.Side, s.Session, s.Regime,
                    s.EdgeTf, s.EdgeLevel, s.EdgeState, s.Touch, s.Htf, s.EventBucket, s.Quality, s.ScoreBucket, V225I(s.N), V225I(s.Tp), V225I(s.Sl), V225F(100.0 * s.Tp / s.N),
                    V225F(expectancy), V225I(s.ParentN), V225F(s.ParentExpectancy), V225F(s.IncrementalExpectancy), V225F(s.SupportRatio * 100.0), V225I(s.IndependentDays), V225I(s.MonthN.Count),
                    V225I(negativeMonths), V225F(s.DayClusterPValue), V225F(s.DayClusterQValue), V225F(s.HierarchicalDayClusterQValue), V225F(s.BootstrapPositivePct), V225F(s.BootstrapP05),
                    V225F(s.BootstrapP95), V225F(s.PurgedTrainExpectancy), V225F(s.PurgedTestExpectancy), s.OosStatus, s.AntiContextVerdict, "RESEARCH_ONLY|ANTI_CONTEXT|NO_AUTO_VETO" };
                V225WriteRow(v266AntiContextWriter, row, v266AntiContextHeaderCount, "V266_ANTI_CONTEXT");
                v266AntiContextRows++;
            }
        }
        #endregion
    }
}
