/*
 * Turns accumulated per-rule research statistics into CSV rows. The portfolio pass walks
 * observations one segment at a time. For each exact entry it keeps the single best-ranked rule,
 * enforces one position at a time with a cooldown, and writes one summary row per segment with
 * outcomes, equity drawdown, loss streak, profitable-day share and the largest pairwise daily
 * correlation between rules. The catalog pass walks every archetype/model/dimension/value key,
 * fetches DISCOVERY, EMBARGO_1 and VALIDATION executable stats (built lazily and cached), scores
 * their agreement, assigns a verdict and writes consistency, watchlist, context-exception and veto
 * rows. Each writer is checked for null and each successful write bumps its row counter.
 */
#region Using declarations
using System;
using System.Linq;
using System.Collections.Generic;

using System.ComponentModel.DataAnnotations;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        private void V292M2SWritePortfolioSummary()
        {
            // Without the portfolio writer nothing is computed; an empty rule set also ends the
            // pass before any row is written.
            if (v292M2SPortfolioWriter == null) return;
            string bestQaLabel;
            // bestQaLabel drives tagging later: a label starting with "QA_" marks every row as
            // QA_RULE_SET and non-promotable, and also counts it in v292M2SPortfolioQaRows.
            HashSet<string> ruleSet = V292M2SPortfolioRuleSet(out bestQaLabel);
            if (ruleSet.Count == 0) return;
            // Segments are visited in sorted key order, and each segment that keeps at least one
            // matched observation yields exactly one row.
            foreach (var dayGroup in v292M2SPortfolioObservations.GroupBy(x => x.Segment).OrderBy(x => x.Key))
            {
                // Each observation is paired with the rule V292M2SBestRule picks from ruleSet;
                // "NONE" means no rule applies, and that observation drops out.
                var collisions = dayGroup.Select(x => new KeyValuePair<V292M2SPortfolioObservation, string>(x, V292M2SBestRule(x, ruleSet))).Where(x => x.Value != "NONE").ToList();
                if (collisions.Count == 0) continue;
                int collisionEvents = 0;
                var winners = new List<KeyValuePair<V292M2SPortfolioObservation, string>>();
                // Observations sharing trading day, entry bar and side are treated as one entry,
                // and only one of them survives.
                foreach (var entryGroup in collisions.GroupBy(x => x.Key.TradingDay + "|" + x.Key.EntryBar + "|" + x.Key.Side))
                {
                    var candidates = entryGroup.ToList();
                    // The winner has the highest InferenceBootstrapP05 of the executable stat
                    // keyed by segment plus the first four '|' parts of the rule string; a missing
                    // stat ranks at -999. Ties go to the higher CauseScore, then to the ordinally
                    // smaller rule string. The rule string must have at least four '|'-separated
                    // parts for this indexing.
                    var winner = candidates.OrderByDescending(x => { string[] bp = x.Value.Split('|'); V286M2SStat vs = null; v292M2SExecutableStats.TryGetValue(x.Key.Segment + "|" + bp[0] + "|" + bp[1] + "|" + bp[2] + "|" + bp[3], out vs); return vs == null ? -999.0 : vs.InferenceBootstrapP05; }).ThenByDescending(x => x.Key.CauseScore).ThenBy(x => x.Value).First();
                    winners.Add(winner);
                    // Example: three rules matching one entry add 2 collision events, while a lone
                    // candidate adds 0.
                    collisionEvents += Math.Max(0, candidates.Count - 1);
                }
                // Sorting by entry bar lets the cooldown scan move forward in time, and the rule
                // tie-break keeps the order deterministic.
                winners = winners.OrderBy(x => x.Key.EntryBar).ThenBy(x => x.Value).ToList();
                var cooldownWinners = new List<KeyValuePair<V292M2SPortfolioObservation, string>>();
                int lastEpisodeExit = -1;
                int cooldownSuppressed = 0;
                foreach (var item in winners)
                {
                    var ob = item.Key;
                    // An entry is suppressed while its bar is at or before the last exit plus the
                    // cooldown, with a negative cooldown treated as 0. Example: last exit at bar
                    // 100 with cooldown 5 suppresses entries up to bar 105 and accepts bar 106.
                    // The starting value of -1 lets the first entry through whenever its bar is
                    // past the cooldown.
                    if (ob.EntryBar <= lastEpisodeExit + Math.Max(0, V292ComposerEpisodeCooldownBars)) { cooldownSuppressed++; continue; }
                    cooldownWinners.Add(item);
                    // The episode ends at the later of entry and outcome bar, so an outcome bar
                    // before entry cannot shorten the blocked window.
                    lastEpisodeExit = Math.Max(ob.EntryBar, ob.OutcomeBar);
                }
                var portfolioByDay = new Dictionary<string, double>(StringComparer.Ordinal);
                var ruleDayMeans = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
                int tp = 0, sl = 0, tmx = 0;
                double sum = 0, equity = 0, peak = 0, maxDd = 0;
                int consecutiveLoss = 0, maxConsecutiveLoss = 0;
                foreach (var winner in cooldownWinners)
                {
                    var ob = winner.Key;
                    string rule = winner.Value;
                    // TP counts as a win, SL and AMBIGUOUS_BOTH_HIT count as stops, and every
                    // other outcome lands in tmx.
                    if (ob.Outcome == "TP") tp++; else if (ob.Outcome == "SL" || ob.Outcome == "AMBIGUOUS_BOTH_HIT") sl++; else tmx++;
                    sum += ob.StressR;
                    equity += ob.StressR;
                    peak = Math.Max(peak, equity);
                    // Peak starts at 0, so losses from flat already count as drawdown. Example:
                    // StressR of +1, -2, +0.5 gives equity 1, -1, -0.5, peak 1 and maxDd 2.
                    maxDd = Math.Max(maxDd, peak - equity);
                    // A result of exactly zero R extends the losing streak.
                    if (ob.StressR <= 0) { consecutiveLoss++; maxConsecutiveLoss = Math.Max(maxConsecutiveLoss, consecutiveLoss); }
                    else consecutiveLoss = 0;
                    // Net StressR per trading day; a day seen for the first time starts at 0
                    // through TryGetValue.
                    double prevDay0; portfolioByDay.TryGetValue(ob.TradingDay, out prevDay0); portfolioByDay[ob.TradingDay] = prevDay0 + ob.StressR;
                    // Per rule, the same per-day StressR sums are collected, and they become that
                    // rule's series for the correlation below.
                    Dictionary<string, double> m; if (!ruleDayMeans.TryGetValue(rule, out m)) { m = new Dictionary<string, double>(StringComparer.Ordinal); ruleDayMeans[rule] = m; } double prevDay1; m.TryGetValue(ob.TradingDay, out prevDay1); m[ob.TradingDay] = prevDay1 + ob.StressR;
                }
                double maxCorr = 0.0;
                var rulesForCorr = ruleDayMeans.Keys.ToList();
                // Each unordered pair of rules is compared once; maxCorr keeps the largest
                // absolute correlation and stays 0 with fewer than two rules.
                for (int i = 0; i < rulesForCorr.Count; i++) for (int j = i + 1; j < rulesForCorr.Count; j++) maxCorr = Math.Max(maxCorr, Math.Abs(V292M2SCorrelation(ruleDayMeans[rulesForCorr[i]], ruleDayMeans[rulesForCorr[j]])));
                int actualDays = portfolioByDay.Count;
                // The share of traded days with positive net StressR; a day netting exactly 0 does
                // not count as profitable.
                double profitDayPct = actualDays == 0 ? 0 : 100.0 * portfolioByDay.Values.Count(x => x > 0) / actualDays;
                // Column order must match v292M2SPortfolioHeaderCount. Trades per day is accepted
                // winners divided by days, win rate is 100·tp over accepted winners, and average R
                // is sum over accepted winners, each 0 when its divisor is 0.
                var row = new List<string>
                {
                    V225ResearchSchemaVersion, v225ResearchRunId, dayGroup.Key, bestQaLabel, bestQaLabel.StartsWith("QA_", StringComparison.Ordinal) ? "QA_RULE_SET" : "ALL", V225I(ruleSet.Count), V225I(collisions.Count), V225I(collisionEvents), V225I(cooldownSuppressed), V225I(cooldownWinners.Count), V225I(actualDays), V225F(actualDays == 0 ? 0 : (double)cooldownWinners.Count / actualDays), V225I(tp), V225I(sl), V225I(tmx), V225F(cooldownWinners.Count == 0 ? 0 : 100.0 * tp / cooldownWinners.Count), V225F(sum), V225F(cooldownWinners.Count == 0 ? 0 : sum / cooldownWinners.Count), V225F(maxDd), V225I(maxConsecutiveLoss), V225F(profitDayPct), V225F(maxCorr),
                    (bestQaLabel.StartsWith("QA_", StringComparison.Ordinal) ? "NON_PROMOTABLE_QA_ONLY|" : "") + "EXACT_ENTRY_DEDUP|COLLISION_WINNERS_ONLY|ONE_POSITION_AT_A_TIME|OUTCOME_PLUS_COOLDOWN_EPISODES|DAILY_RULE_CORRELATION"
                };
                V225WriteRow(v292M2SPortfolioWriter, row, v292M2SPortfolioHeaderCount, "V292_M2S_PORTFOLIO");
                v292M2SPortfolioRows++;
                if (bestQaLabel.StartsWith("QA_", StringComparison.Ordinal)) v292M2SPortfolioQaRows++;
            }
        }
        /// <summary>
        /// Returns the cached executable stat when present. Otherwise it builds one from the raw
        /// v286M2SStats entry with the flag false and caches it, so later calls reuse the same
        /// object. It returns null when neither map holds the key.
        /// </summary>
        private V286M2SStat V301ExecutableStatFor(string segment, string archetype, string model, string dimension, string value)
        {
            string key = segment + "|" + archetype + "|" + model + "|" + dimension + "|" + value;
            V286M2SStat st;
            if (v292M2SExecutableStats.TryGetValue(key, out st)) return st;
            V286M2SStat raw;
            if (v286M2SStats.TryGetValue(key, out raw))
            {
                st = V292M2SBuildExecutableStat(raw, false);
                v292M2SExecutableStats[key] = st;
                return st;
            }
            return null;
        }
        /// <summary>
        /// A null stat or one with no samples gives a mean of 0, so a missing segment reads as flat
        /// rather than negative.
        /// </summary>
        private double V301MeanStress(V286M2SStat s) { if (s == null || s.N <= 0) return 0.0; return s.SumStressR / s.N; }
        /// <summary>
        /// Counts distinct trading days across the DayN keys of up to three stats; a day seen in
        /// several segments counts once.
        /// </summary>
        private int V301IndependentDays(V286M2SStat a, V286M2SStat b, V286M2SStat c)
        {
            HashSet<string> days = new HashSet<string>(StringComparer.Ordinal);
            if (a != null) foreach (string d in a.DayN.Keys) days.Add(d);
            if (b != null) foreach (string d in b.DayN.Keys) days.Add(d);
            if (c != null) foreach (string d in c.DayN.Keys) days.Add(d);
            return days.Count;
        }
        /// <summary>
        /// Returns -100 when discovery or validation has no samples. Otherwise it adds or subtracts
        /// fixed weights by the sign of each segment mean; embargo counts only when it has samples
        /// and costs 10 when not positive, and a non-positive validation mean costs 50. It then
        /// subtracts a disagreement penalty, and the result is clamped to [-100, 100].
        /// </summary>
        private double V301SegmentConsistencyScore(double d, double e, double v, int dN, int eN, int vN)
        {
            if (dN <= 0 || vN <= 0) return -100.0;
            double score = 0;
            if (d > 0) score += V410BtMinLots; else score -= V410BtMinLots;
            if (eN > 0) score += e > 0 ? V410BtMinLots : -10.0;
            if (v > 0) score += V354LowImpact; else score -= 50.0;
            // Example: d=0.2, e=0.1, v=0.1 with embargo samples gives scale 0.2 and maxDiff 0.1, a
            // ratio of 0.5, so the penalty is 0.5 × V410BtMinLots; the ratio is capped at 2 and
            // the scale floored at 0.05.
            double scale = Math.Max(0.05, Math.Max(Math.Abs(d), Math.Max(Math.Abs(e), Math.Abs(v))));
            double maxDiff = Math.Max(Math.Abs(d - v), eN > 0 ? Math.Max(Math.Abs(d - e), Math.Abs(e - v)) : Math.Abs(d - v));
            score -= V410BtMinLots * Math.Min(2.0, maxDiff / scale);
            if (d > 0 && e > 0 && v > 0) score += V410BtMinLots;
            // A positive discovery with a negative validation is penalized again, on top of the 50
            // already subtracted.
            if (d > 0 && v < 0) score -= V410BtMinLots;
            return Math.Max(-100.0, Math.Min(100.0, score));
        }
        /// <summary>
        /// Inputs are upper-cased with null read as empty, the checks run in order, the first match
        /// wins, and VETO_WATCH is the fallback meaning no specific veto.
        /// </summary>
        private string V301KnownVetoClass(string archetype, string model, string dimension, string value, double validationMean, int n, int independentDays)
        {
            string a = (archetype ?? "").ToUpperInvariant();
            string m = (model ?? "").ToUpperInvariant();
            string d = (dimension ?? "").ToUpperInvariant();
            string v = (value ?? "").ToUpperInvariant();
            // Q0/E0 are context-quality firewalls, not setup-universe candidates.
            if ((v.Contains("Q0") || v.Contains("E0")) && n >= 8 && independentDays >= 2) return "VETO_Q0_E0_LOW_EVIDENCE_CONTEXT";
            if (a == "TREND_PULLBACK" && validationMean < -0.05 && n >= 8) return "VETO_RAW_TREND_PULLBACK_VALIDATION_FAIL";
            if ((a == "BALANCED_AUCTION_ROTATION" || a == "ACCEPTANCE_CONTINUATION") && validationMean < -0.05 && n >= 8) return "VETO_RAW_CONTINUATION_ROTATION_VALIDATION_FAIL";
            if (d == "EVENT_CONFIRM" && v.Contains("FOOTPRINT_EXTREME_FAIL") && (a.Contains("CONTINUATION") || a == "TREND_PULLBACK")) return "VETO_CONTINUATION_WITH_FP_EXTREME_FAILURE";
            // These three value fragments veto regardless of sample size or validation mean.
            if (v.Contains("DP_EQUAL_HIGH_LONG_ASIA") || v.Contains("DP_EQUAL_LOW_SHORT_NYMID") || v.Contains("DP_VWAP_L1_LONG_LONDON_COUNTER")) return "VETO_CONTEXT_SPECIFIC_DELTA_POC_WRONG_SIDE";
            if (validationMean < -0.15 && n >= 10 && independentDays >= 2) return "VETO_VALIDATION_NEGATIVE";
            return "VETO_WATCH";
        }
        /// <summary>
        /// Order matters: the small-sample check runs first, so a negative validation with n below
        /// 6 never reaches the collapse verdicts. Example: score 60, d&gt;0, v&gt;0, n=9, days=3
        /// misses the shadow watchlist (it needs n≥10) and becomes WATCHLIST_WEAK_CONSISTENCY.
        /// </summary>
        private string V301SegmentVerdict(double score, double d, double e, double v, int n, int days)
        {
            // V311 does not promote; it ranks learned candidates.
            if (n < 6 || days < 2) return "OBSERVE_SAMPLE_SMALL";
            if (score >= 55 && d > 0 && v > 0 && n >= 10 && days >= 3) return "LEARNED_WATCHLIST_SHADOW_ONLY";
            if (v < 0 && d > 0) return "DISCOVERY_VALIDATION_COLLAPSE";
            if (v < 0) return "VALIDATION_NEGATIVE";
            if (score > 0 && n >= 8) return "WATCHLIST_WEAK_CONSISTENCY";
            return "NO_EDGE_OR_UNSTABLE";
        }
        private bool V301IsContextException(string dimension, string value)
        {
            string d = (dimension ?? "").ToUpperInvariant();
            string v = (value ?? "").ToUpperInvariant();
            // V314a separation firewall.
            // BAD_CONTEXT / AVOID_* / Q0 / E0 are context quality firewall labels.
            // They must never be written into SETUP_WATCHLIST, because a trade universe
            // can use them as vetoes, but cannot learn a tradable setup family from them.
            return d == "BAD_CONTEXT" || v.StartsWith("AVOID_", StringComparison.Ordinal) || v.Contains("AVOID_") || v.Contains("Q0_QUALITY") || v.Contains("E0_");
        }
        private void V301WriteContextExceptionRow(string source, string ruleId, string archetype, string model, string dimension, string value, double dMean, double eMean, double vMean, double score, int n, int days, string exceptionClass, string reason)
        {
            // A null writer means no row is written and the counter stays unchanged.
            if (v301ContextExceptionWriter == null) return;
            List<string> row = new List<string>
            {
                V225ResearchSchemaVersion, v225ResearchRunId,
                source, ruleId, archetype, model, dimension, value,
                V225F(dMean), V225F(eMean), V225F(vMean), V225F(score),
                V225I(n), V225I(days), exceptionClass, reason,
                "RESEARCH_ONLY|CONTEXT_EXCEPTION_NOT_SETUP_WATCHLIST|REQUIRES_LONGER_OOS"
            };
            V225WriteRow(v301ContextExceptionWriter, row, v301ContextExceptionHeaderCount, "V311_CONTEXT_EXCEPTION");
            v301ContextExceptionRows++;
        }
        private void V301WriteLearnedWatchlistRow(string source, string ruleId, string archetype, string model, string dimension, string value, double dMean, double eMean, double vMean, double score, int n, int days, string state, string reason)
        {
            // A null writer means no row is written and the counter stays unchanged.
            if (v301LearnedWatchlistWriter == null) return;
            List<string> row = new List<string>
            {
                V225ResearchSchemaVersion, v225ResearchRunId,
                source, ruleId, archetype, model, dimension, value,
                V225F(dMean), V225F(eMean), V225F(vMean), V225F(score),
                V225I(n), V225I(days), state, reason,
                "RESEARCH_ONLY|SHADOW_OR_WATCHLIST_ONLY|NO_AUTO_PRODUCTION_PROMOTION|REQUIRES_LONGER_OOS"
            };
            V225WriteRow(v301LearnedWatchlistWriter, row, v301LearnedWatchlistHeaderCount, "V311_LEARNED_WATCHLIST");
            v301LearnedWatchlistRows++;
        }
        private void V301WriteLearnedVetoRow(string source, string ruleId, string archetype, string model, string dimension, string value, double vMean, int n, int days, string vetoClass, string reason, bool hardBlock)
        {
            // A null writer means no row is written and the counter stays unchanged; hardBlock is
            // only recorded as a column.
            if (v301LearnedVetoWriter == null) return;
            List<string> row = new List<string>
            {
                V225ResearchSchemaVersion, v225ResearchRunId,
                source, ruleId, archetype, model, dimension, value,
                V225F(vMean), V225I(n), V225I(days), vetoClass, reason, V225B(hardBlock),
                "RESEARCH_ONLY|VETO_WATCHLIST_NOT_PRODUCTION_HARDBLOCK_UNTIL_30_60D_CONFIRMATION"
            };
            V225WriteRow(v301LearnedVetoWriter, row, v301LearnedVetoHeaderCount, "V311_LEARNED_VETO");
            v301LearnedVetoRows++;
        }
        private void V301WriteSegmentConsistencyAndLearningCatalogs()
        {
            // The pass is skipped only when all three of these writers are absent.
            if (v301SegmentConsistencyWriter == null && v301LearnedWatchlistWriter == null && v301LearnedVetoWriter == null) return;
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (string key in v286M2SStats.Keys)
            {
                // Splitting into at most five parts keeps any '|' inside the value intact in p[4],
                // and dropping the segment part makes each rule appear once however many segments
                // hold it.
                string[] p = key.Split(new char[] { '|' }, 5);
                if (p.Length == 5) keys.Add(p[1] + "|" + p[2] + "|" + p[3] + "|" + p[4]);
            }
            // Sorted keys make the output row order repeatable between runs.
            foreach (string pair in keys.OrderBy(x => x))
            {
                string[] p = pair.Split(new char[] { '|' }, 4);
                if (p.Length != 4) continue;
                string archetype = p[0], model = p[1], dim = p[2], val = p[3];
                if (!V292M2SAllowedRuleDimension(dim) || !V292M2SRuleValueEligible(dim, val)) continue;
                V286M2SStat d = V301ExecutableStatFor("DISCOVERY", archetype, model, dim, val);
                V286M2SStat e = V301ExecutableStatFor("EMBARGO_1", archetype, model, dim, val);
                V286M2SStat vv = V301ExecutableStatFor("VALIDATION", archetype, model, dim, val);
                double dMean = V301MeanStress(d), eMean = V301MeanStress(e), vMean = V301MeanStress(vv);
                // Missing segment stats count as zero samples, matching the zero mean from
                // V301MeanStress.
                int dN = d == null ? 0 : d.N, eN = e == null ? 0 : e.N, vN = vv == null ? 0 : vv.N;
                int totalN = dN + eN + vN;
                int independentDays = V301IndependentDays(d, e, vv);
                double score = V301SegmentConsistencyScore(dMean, eMean, vMean, dN, eN, vN);
                string ruleId = V292M2SRuleId(archetype, model, dim, val);
                // The verdict uses the total sample count over all three segments and the union of
                // their days, while the score uses per-segment counts.
                string verdict = V301SegmentVerdict(score, dMean, eMean, vMean, totalN, independentDays);
                List<string> sRow = new List<string>
                {
                    V225ResearchSchemaVersion, v225ResearchRunId,
                    ruleId, archetype, model, dim, val,
                    V225I(dN), V225F(dMean), V225I(eN), V225F(eMean), V225I(vN), V225F(vMean), V225F(score),
                    verdict, V225B(false), "SEGMENT_CONSISTENCY_RESEARCH_ONLY|DISCOVERY_EMBARGO_VALIDATION_SPLIT|NO_AUTO_PROMOTION"
                };
                V225WriteRow(v301SegmentConsistencyWriter, sRow, v301SegmentConsistencyHeaderCount, "V311_SEGMENT_CONSISTENCY");
                v301SegmentConsistencyRows++;

                // Watchlist-type output needs at least 5 validation samples and 3 independent
                // days, and context-quality labels are diverted to the exception writer instead of
                // the watchlist.
                if ((verdict == "LEARNED_WATCHLIST_SHADOW_ONLY" || verdict == "WATCHLIST_WEAK_CONSISTENCY") && vN >= 5 && independentDays >= 3)
                {
                    if (V301IsContextException(dim, val))
                    {
                        V301WriteContextExceptionRow("M2S_SEGMENT", ruleId, archetype, model, dim, val, dMean, eMean, vMean, score, totalN, independentDays, "POSITIVE_BAD_CONTEXT_EXCEPTION", "BAD_CONTEXT_SEPARATED_FROM_SETUP_WATCHLIST");
                    }
                    else
                    {
                        V301WriteLearnedWatchlistRow("M2S_SEGMENT", ruleId, archetype, model, dim, val, dMean, eMean, vMean, score, totalN, independentDays, verdict, "SEGMENT_CONSISTENCY_POSITIVE_VALIDATION");
                    }
                }

                string vetoClass = V301KnownVetoClass(archetype, model, dim, val, vMean, totalN, independentDays);
                // A veto row is written when a specific veto class matched or the verdict shows
                // negative validation; the verdict goes in as the reason, and hardBlock is always
                // false here.
                if (vetoClass != "VETO_WATCH" || verdict == "DISCOVERY_VALIDATION_COLLAPSE" || verdict == "VALIDATION_NEGATIVE")
                {
                    V301WriteLearnedVetoRow("M2S_SEGMENT", ruleId, archetype, model, dim, val, vMean, totalN, independentDays, vetoClass, verdict, false);
                }
            }
        }
    }
}
