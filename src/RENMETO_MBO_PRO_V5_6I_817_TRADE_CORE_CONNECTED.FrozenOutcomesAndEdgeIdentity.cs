/*
 * Turns resolved research candidates into frozen out-of-sample statistics and CSV rows. It also
 * logs slow bars, resets V271/V272 research state and sorts edge tags into timeframe, level and
 * state. Each call to V267ObserveFrozenOutcomes folds a candidate's triggered, resolved models
 * into per-id stats in v267FrozenStats, v267VetoStats and v267PathRuleStats. The shared
 * v267OutcomeKeys set stops any outcome being counted twice. V267WriteFrozenSummaries and
 * V267WriteFrozenRouteOos later read those stats, or v266RoutePromotionStats, and write one
 * verdict row per definition. Every verdict becomes DEVELOPMENT_OVERLAP_BLOCKED while
 * V267DevelopmentOverlap() is true.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Folds every triggered, resolved model of the candidate into hypothesis, veto and
        /// path-rule stats, and writes ledger rows for hypotheses only. Each model's status class,
        /// net R values, matched hypotheses, vetoes and path ids are worked out once and then
        /// shared by all three loops.
        /// </summary>
        private void V267ObserveFrozenOutcomes(V225ResearchCandidate c)
        {
            if (c == null) return;
            foreach (V267ModelView m in V267Models(c))
            {
                string cls = V267StatusClass(m.Status);
                // Untriggered models and models whose class is UNRESOLVED add nothing anywhere.
                if (!m.Triggered || cls == "UNRESOLVED") continue;
                DateTime ts = V267EntryTime(c, m);
                double realistic = V267NetR(c, m.Status, false);
                double stress = V267NetR(c, m.Status, true);
                // A NaN in either net R drops the model entirely, so realistic and stress sums
                // always cover the same outcomes.
                if (double.IsNaN(realistic) || double.IsNaN(stress)) continue;
                var matchedHypotheses = V281MatchedHypotheses(c, m);
                var matchedVetos = V281MatchedVetos(c, m);
                // Entry path diagnostics are computed only when a hypothesis matched or a coarse
                // path rule applies. Otherwise an empty diagnostics object is used and pathIds is
                // forced to NONE, so no path-rule stats are touched.
                bool eligibleForPath = matchedHypotheses.Count > 0 || V281HasCoarsePathRule(c, m);
                V263EntryPathDiagnostics entryPath = eligibleForPath
                    ? V263EntryPathForBar(m.EntryBar, m.EntryPrice, c.Side, c.CreatedBar, 60, c.Family, m.Model)
                    : new V263EntryPathDiagnostics();
                // vetoIds and pathIds are tested against the literal NONE below to decide whether
                // VetoN and PathRuleN are incremented.
                string vetoIds = V281Ids(matchedVetos, x => x.Id);
                string pathIds = eligibleForPath ? V267MatchingPathRuleIds(c, m, entryPath) : "NONE";

                foreach (V267HypothesisDefinition h in matchedHypotheses)
                {
                    // The dedup key is hypothesis id, candidate id, model and entry bar, for
                    // example H7|42|NEXT_OPEN|1500. HashSet.Add returns false on a repeat, so
                    // re-observing the same candidate never double counts.
                    string key = h.Id + "|" + c.Id + "|" + m.Model + "|" + m.EntryBar;
                    if (!v267OutcomeKeys.Add(key)) continue;
                    // Stats are created on first sight of a hypothesis id, and the definition's Id
                    // and Label are copied in.
                    V267FrozenStat stats; if (!v267FrozenStats.TryGetValue(h.Id, out stats)) { stats = new V267FrozenStat { Id = h.Id, Label = h.Label }; v267FrozenStats[h.Id] = stats; }
                    // Only TP and SL are named. Since UNRESOLVED was filtered out above, every
                    // other class lands in Time, and TP + SL + Time always equals N.
                    stats.N++; if (cls == "TP") stats.TP++; else if (cls == "SL") stats.SL++; else stats.Time++;
                    stats.SumRealistic += realistic; stats.SumStress += stress;
                    // A NaN excursion adds zero but the outcome still counts in N, so any average
                    // of these sums over N moves toward zero.
                    stats.SumMfe += double.IsNaN(m.Mfe60) ? 0 : m.Mfe60; stats.SumMae += double.IsNaN(m.Mae60) ? 0 : m.Mae60;
                    if (vetoIds != "NONE") stats.VetoN++;
                    if (pathIds != "NONE") stats.PathRuleN++;
                    // Day and month buckets hold realistic R only. Stress R exists only as the
                    // running total.
                    V267AddDay(stats.DayNetR, stats.DayN, ts, realistic); V267AddMonth(stats.MonthNetR, stats.MonthN, ts, realistic);
                    v267FrozenOutcomeCount++;
                    if (v267FrozenLedgerWriter != null)
                    {
                        // The column order must match the ledger header, whose count V225WriteRow
                        // receives as v267FrozenLedgerHeaderCount.
                        var row = new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, "OUTCOME", h.Id, h.Label, V225I(c.Id), c.EpisodeKey, V225T(ts), V225D(ts), V225I(c.CreatedBar), V225I(m.EntryBar), V225I(c.Side), c.Family, m.Model, V225F(m.EntryPrice), c.TimePhase, c.AuctionRegime, c.EdgeTf, c.EdgeLevel, c.EdgeState, V267Touch(c), V255HtfBucket(c), V255EventBucket(c), V267Quality(c), V255ScoreBucket(c.Score), V225F(c.Score), vetoIds, pathIds, entryPath.PathArchetype, entryPath.ClusterRoleForSide, V267PathScoreBucket(entryPath.PathOpportunityScore), V225F(entryPath.PathOpportunityScore), V225F(entryPath.HardOpposingEdgeStrength), V225F(entryPath.DestinationMagnetStrength), cls, V225F(realistic), V225F(stress), V225F(m.Mfe60), V225F(m.Mae60), V267WindowRole() };
                        V225WriteRow(v267FrozenLedgerWriter, row, v267FrozenLedgerHeaderCount, "V267_FROZEN_LEDGER"); v267FrozenLedgerRows++;
                    }
                }
                foreach (V267VetoDefinition v in matchedVetos)
                {
                    string key = v.Id + "|" + c.Id + "|" + m.Model + "|" + m.EntryBar;
                    // The VETO| prefix keeps veto keys apart from hypothesis keys in the shared
                    // set, so a veto and a hypothesis with the same id can both be counted for one
                    // outcome.
                    if (!v267OutcomeKeys.Add("VETO|" + key)) continue;
                    V267VetoStat vs; if (!v267VetoStats.TryGetValue(v.Id, out vs)) { vs = new V267VetoStat { Id = v.Id, Label = v.Label }; v267VetoStats[v.Id] = vs; }
                    vs.N++; if (cls == "TP") vs.TP++; else if (cls == "SL") vs.SL++; else vs.Time++;
                    vs.SumRealistic += realistic; vs.SumStress += stress;
                    V267AddDay(vs.DayNetR, vs.DayN, ts, realistic); V267AddMonth(vs.MonthNetR, vs.MonthN, ts, realistic);
                }
                if (pathIds != "NONE")
                {
                    // Several matching path rules come back joined by '+'. For example, P2+P5
                    // splits into two ids, and RemoveEmptyEntries drops blank pieces.
                    string[] ids = pathIds.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < ids.Length; i++)
                    {
                        // Each id is looked up linearly in v267PathRules. An id with no definition
                        // is skipped without counting.
                        string id = ids[i]; var rule = v267PathRules.FirstOrDefault(x => x.Id == id); if (rule == null) continue;
                        string prKey = rule.Id + "|" + c.Id + "|" + m.Model + "|" + m.EntryBar;
                        if (!v267OutcomeKeys.Add("PATH|" + prKey)) continue;
                        V267PathRuleStat prs; if (!v267PathRuleStats.TryGetValue(rule.Id, out prs)) { prs = new V267PathRuleStat { Id = rule.Id, Label = rule.Label }; v267PathRuleStats[rule.Id] = prs; }
                        prs.N++; if (cls == "TP") prs.TP++; else if (cls == "SL") prs.SL++; else prs.Time++;
                        prs.SumRealistic += realistic; prs.SumStress += stress;
                        // Path-rule stats get day buckets but no month buckets, which matches the
                        // path-rule verdict ignoring months.
                        V267AddDay(prs.DayNetR, prs.DayN, ts, realistic);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one row per frozen route from v266RoutePromotionStats, keyed by route code. The
        /// route definition contributes only its code, label and development figures.
        /// </summary>
        private void V267WriteFrozenRouteOos()
        {
            if (v267FrozenRouteOosWriter == null) return;
            foreach (V267RouteDefinition d in v267FrozenRoutes)
            {
                // A route with no stats gets an empty stat, so it still gets a row, with zero
                // averages and a fail verdict.
                V266RoutePromotionStat s = null; v266RoutePromotionStats.TryGetValue(d.Code, out s);
                if (s == null) s = new V266RoutePromotionStat { RouteCode = d.Code };
                double realistic = s.N == 0 ? 0 : s.SumRealistic / s.N; double stress = s.N == 0 ? 0 : s.SumStress / s.N; double wr = s.N == 0 ? 0 : 100.0 * s.TP / s.N;
                var daily = new Dictionary<string, double>(StringComparer.Ordinal);
                // Daily mean R is the day's total divided by that day's trade count. For example,
                // 3 trades summing 1.5R give 0.5. Days with a zero count are left out.
                foreach (var kv in s.DayN) { double t = 0; s.DayNetR.TryGetValue(kv.Key, out t); if (kv.Value > 0) daily[kv.Key] = t / kv.Value; }
                V266BootstrapResult bs = V267Bootstrap(daily.Values.ToList(), "ROUTE|" + d.Code);
                // V266PurgedSplit returns dev and oos counts with their expectancies and a gap.
                // Only the two expectancies feed the verdict.
                int dev, oos, gap; double devExp, oosExp; V266PurgedSplit(daily, out dev, out devExp, out oos, out oosExp, out gap);
                int posMonths = s.MonthNetR.Count(x => x.Value > 0);
                // Passing needs at least 60 trades, V410MB_DELNEW days and 3 months. Realistic,
                // stress, both split expectancies and the bootstrap P05 must all be positive, and
                // enough months must be positive. For 5 months that is max(2, ceil(2.5)) = 3; for
                // 3 months it is max(2, 2) = 2.
                bool passes = !V267DevelopmentOverlap() && s.N >= 60 && s.DayN.Count >= V410MB_DELNEW && s.MonthN.Count >= 3 && realistic > 0 && stress > 0 && devExp > 0 && oosExp > 0 && bs.P05 > 0 && posMonths >= Math.Max(2, (int)Math.Ceiling(s.MonthN.Count * 0.5));
                // Overlap outranks passing. A failing route with at least 30 trades and positive
                // realistic R is rated WATCH rather than FAIL.
                string verdict = V267DevelopmentOverlap() ? "DEVELOPMENT_OVERLAP_BLOCKED" : passes ? "FROZEN_ROUTE_OOS_PASS_MANUAL_REVIEW" : (s.N >= 30 && realistic > 0 ? "ROUTE_OOS_WATCH" : "ROUTE_OOS_FAIL_OR_INSUFFICIENT");
                var row = new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, d.Code, d.Label, V225I(d.DevelopmentN), V225F(d.DevelopmentRealisticR), V225F(d.DevelopmentStressR), V225I(s.N), V225I(s.TP), V225I(s.SL), V225I(s.Time), V225F(wr), V225F(realistic), V225F(stress), V225I(s.DayN.Count), V225I(s.MonthN.Count), V225I(posMonths), V225F(devExp), V225F(oosExp), V225F(bs.PositivePct), V225F(bs.P05), V225F(bs.P95), verdict, V267WindowRole(), "FROZEN_ROUTE_SHORTLIST|NO_AUTO_PRODUCTION_PROMOTION" };
                V225WriteRow(v267FrozenRouteOosWriter, row, v267FrozenRouteOosHeaderCount, "V267_FROZEN_ROUTE_OOS"); v267FrozenRouteOosRows++;
            }
        }

        /// <summary>
        /// Writes the OOS summary, veto impact and path-rule impact tables, each only when its
        /// writer exists. Each iterates the definition list rather than the stats, so definitions
        /// never observed still get a zero row.
        /// </summary>
        private void V267WriteFrozenSummaries()
        {
            // Without braces, the if guards just the foreach that follows. The next two blocks
            // have their own independent guards.
            if (v267OosSummaryWriter != null)
            foreach (V267HypothesisDefinition h in v267Hypotheses)
            {
                V267FrozenStat s = null; v267FrozenStats.TryGetValue(h.Id, out s); if (s == null) s = new V267FrozenStat { Id = h.Id, Label = h.Label };
                double realistic = s.N == 0 ? 0 : s.SumRealistic / s.N; double stress = s.N == 0 ? 0 : s.SumStress / s.N; double wr = s.N == 0 ? 0 : 100.0 * s.TP / s.N;
                // The Wilson interval on TP out of N is kept as fractions. The low bound gates
                // elite, and both bounds are written as percentages.
                double low, high; V267Wilson(s.TP, s.N, out low, out high);
                var daily = new List<double>();
                // The same daily means are built twice: as a list for the bootstrap and, below, as
                // a date-keyed dictionary for the purged split.
                foreach (var kv in s.DayN) { double t = 0; s.DayNetR.TryGetValue(kv.Key, out t); if (kv.Value > 0) daily.Add(t / kv.Value); }
                V266BootstrapResult bs = V267Bootstrap(daily, h.Id);
                var dailyDict = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (var kv in s.DayN) { double t = 0; s.DayNetR.TryGetValue(kv.Key, out t); if (kv.Value > 0) dailyDict[kv.Key] = t / kv.Value; }
                int dev, oos, posSplitGap; double devExp, oosExp; V266PurgedSplit(dailyDict, out dev, out devExp, out oos, out oosExp, out posSplitGap);
                int posMonths = s.MonthNetR.Count(x => x.Value > 0);
                bool overlap = V267DevelopmentOverlap();
                // Evidence thresholds come from each hypothesis definition, unlike the fixed 60
                // trades and 3 months used for routes.
                bool evidence = s.N >= h.MinN && s.DayN.Count >= h.MinDays && s.MonthN.Count >= h.MinMonths;
                bool passes = evidence && realistic > 0 && stress > 0 && devExp > 0 && oosExp > 0 && bs.P05 > 0 && posMonths >= Math.Max(2, (int)Math.Ceiling(s.MonthN.Count * 0.5));
                // Elite additionally needs a win rate of at least 65 percent and a Wilson lower
                // bound of at least 0.50. For example, 40 wins from 60 gives 66.7 percent but may
                // still miss the bound.
                bool elite = passes && wr >= 65.0 && low >= 0.50;
                // Verdict precedence is overlap, then elite, then edge, then OOS_WATCH for
                // sufficient evidence with positive realistic R, and otherwise fail.
                string verdict = overlap ? "DEVELOPMENT_OVERLAP_BLOCKED" : elite ? "FROZEN_OOS_ELITE_MANUAL_REVIEW" : passes ? "FROZEN_OOS_EDGE_MANUAL_REVIEW" : (evidence && realistic > 0 ? "OOS_WATCH" : "OOS_FAIL_OR_INSUFFICIENT");
                var row = new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, h.Id, h.Label, h.Family, h.EntryModel, h.Side, h.Session, h.Regime, h.EdgeTF, h.EdgeLevel, h.EdgeState, h.Touch, h.Htf, h.EventBucket, h.Quality, h.ScoreBucket,
                    V225I(h.DevelopmentN), V225F(h.DevelopmentMeanR), h.DevelopmentEvidence,
                    V225I(s.N), V225I(s.TP), V225I(s.SL), V225I(s.Time), V225F(wr), V225F(low*100.0), V225F(high*100.0), V225F(realistic), V225F(stress), V225I(s.DayN.Count), V225I(s.MonthN.Count), V225I(posMonths), V225F(devExp), V225F(oosExp), V225F(bs.P05), V225I(s.VetoN), V225I(s.PathRuleN), verdict };
                V225WriteRow(v267OosSummaryWriter, row, v267OosSummaryHeaderCount, "V267_OOS_SUMMARY"); v267OosSummaryRows++;
            }

            if (v267VetoImpactWriter != null)
            foreach (V267VetoDefinition v in v267Vetos)
            {
                V267VetoStat s = null; v267VetoStats.TryGetValue(v.Id, out s); if (s == null) s = new V267VetoStat { Id = v.Id, Label = v.Label };
                double realistic = s.N == 0 ? 0 : s.SumRealistic / s.N; double stress = s.N == 0 ? 0 : s.SumStress / s.N; double wr = s.N == 0 ? 0 : 100.0 * s.TP / s.N;
                var daily = new List<double>();
                foreach (var kv in s.DayN) { double t = 0; s.DayNetR.TryGetValue(kv.Key, out t); if (kv.Value > 0) daily.Add(t / kv.Value); }
                V266BootstrapResult bs = V267Bootstrap(daily, "VETO|" + v.Id);
                // Vetoes are judged on losses, so it is negative months that are counted.
                int monthsNeg = s.MonthNetR.Count(x => x.Value < 0);
                bool overlap = V267DevelopmentOverlap();
                // A veto is confirmed when realistic, stress and the bootstrap P95 are all below
                // zero. It also needs at least half the months negative and N of at least
                // max(V410MB_DELNEW, DevelopmentN / 2); for DevelopmentN 80 that half is 40.
                bool confirmed = !overlap && s.N >= Math.Max(V410MB_DELNEW, v.DevelopmentN / 2) && realistic < 0 && stress < 0 && bs.P95 < 0 && monthsNeg >= Math.Max(2, (int)Math.Ceiling(s.MonthN.Count * 0.5));
                string verdict = overlap ? "DEVELOPMENT_OVERLAP_BLOCKED" : confirmed ? "FROZEN_VETO_OOS_CONFIRMED" : "VETO_WATCH_OR_FAIL";
                var row = new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, v.Id, v.Label, v.Family, v.EntryModel, v.Side, v.Session, v.Regime, v.EdgeTF, v.EdgeLevel, v.EdgeState, v.Touch, v.Htf, v.EventBucket, v.Quality, v.ScoreBucket,
                    V225I(v.DevelopmentN), V225F(v.DevelopmentMeanR), V225I(s.N), V225F(wr), V225F(realistic), V225F(stress), V225I(s.DayN.Count), V225I(s.MonthN.Count), V225I(monthsNeg), verdict };
                V225WriteRow(v267VetoImpactWriter, row, v267VetoImpactHeaderCount, "V267_VETO_IMPACT"); v267VetoImpactRows++;
            }

            if (v267PathRuleImpactWriter != null)
            foreach (V267PathRule r in v267PathRules)
            {
                V267PathRuleStat s = null; v267PathRuleStats.TryGetValue(r.Id, out s); if (s == null) s = new V267PathRuleStat { Id = r.Id, Label = r.Label };
                double realistic = s.N == 0 ? 0 : s.SumRealistic / s.N; double stress = s.N == 0 ? 0 : s.SumStress / s.N; double wr = s.N == 0 ? 0 : 100.0 * s.TP / s.N;
                var daily = new List<double>();
                foreach (var kv in s.DayN) { double t = 0; s.DayNetR.TryGetValue(kv.Key, out t); if (kv.Value > 0) daily.Add(t / kv.Value); }
                V266BootstrapResult bs = V267Bootstrap(daily, "PATH|" + r.Id);
                bool overlap = V267DevelopmentOverlap();
                // Path rules confirm with fixed floors of 40 trades and 20 days, plus positive
                // realistic, stress and P05. Months play no part.
                bool confirmed = !overlap && s.N >= 40 && s.DayN.Count >= 20 && realistic > 0 && stress > 0 && bs.P05 > 0;
                string verdict = overlap ? "DEVELOPMENT_OVERLAP_BLOCKED" : confirmed ? "FROZEN_PATH_RULE_OOS_CONFIRMED" : "PATH_RULE_WATCH_OR_FAIL";
                var row = new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, r.Id, r.Label, r.Family, r.EntryModel, r.Archetype, r.RequiredClusterRole, r.RequiredScoreBucket,
                    V225I(r.DevelopmentN), V225F(r.DevelopmentIncrementalR), V225I(s.N), V225I(s.TP), V225I(s.SL), V225I(s.Time), V225F(wr), V225F(realistic), V225F(stress), V225I(s.DayN.Count), V225F(bs.PositivePct), V225F(bs.P05), V225F(bs.P95), verdict, V267WindowRole(), "CATEGORY_ONLY_NO_CONTINUOUS_PATH_GATE" };
                V225WriteRow(v267PathRuleImpactWriter, row, v267PathRuleImpactHeaderCount, "V267_PATH_RULE_IMPACT"); v267PathRuleImpactRows++;
            }
        }
        #region V2.67 slow path instrumentation
        /// <summary>
        /// Logs a timing row for slow bars and names the stage that took longest. The row is
        /// written for output only; no other state is changed apart from its two counters.
        /// </summary>
        private void V267WriteSlowPath(BarOfSnapshot snap, double coreMs, double iauTaeMs, double eventMs, double candidateMs, double confluenceMs, double routerMs, double researchMs, double totalMs)
        {
            // Nothing is written without a writer, without a snapshot, or when the bar time falls
            // outside the research window.
            if (v267SlowPathAuditWriter == null || snap == null || !V250InsideResearchWindow(snap.Time)) return;
            // A row is written when either the total or the IAU/TAE stage reaches 100 ms.
            if (totalMs < 100 && iauTaeMs < 100) return;
            // The dominant stage is the running maximum, and a strict > keeps the earlier stage on
            // ties. For example, core 40, event 80 and router 80 give EVENT.
            string dominant = "CORE_CONTEXT"; double m = coreMs;
            if (iauTaeMs > m) { dominant = "IAU_TAE"; m = iauTaeMs; }
            if (eventMs > m) { dominant = "EVENT"; m = eventMs; }
            if (candidateMs > m) { dominant = "CANDIDATE_UPDATE"; m = candidateMs; }
            if (confluenceMs > m) { dominant = "CONFLUENCE"; m = confluenceMs; }
            if (routerMs > m) { dominant = "ROUTER"; m = routerMs; }
            if (researchMs > m) { dominant = "RESEARCH_WRITE"; m = researchMs; }
            var row = new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, V225T(snap.Time), V225D(snap.Time), V225I(snap.BarIndex), V225F(coreMs), V225F(iauTaeMs), V225F(eventMs), V225F(candidateMs), V225F(confluenceMs), V225F(routerMs), V225F(researchMs), V225F(totalMs), dominant, V225I(v225PendingCandidates.Count), V225I(v252IauLevels.Count), V225I(v252TimeAnchors.Count), V225I(v257Zones.Count), "SLOW_PATH_DIAGNOSTIC_ONLY|V281_TRUE_DOMINANT_MODULE|COMPACT_LOGGING_DOES_NOT_CHANGE_ENGINE_STATE" };
            V225WriteRow(v267SlowPathAuditWriter, row, v267SlowPathAuditHeaderCount, "V267_SLOW_PATH"); v267SlowPathAuditRows++; v267SlowPathCount++;
        }
        #endregion

        /// <summary>
        /// Zeroes the V271/V272 row and diagnostic counters and empties their key sets, reservoirs,
        /// accumulators and anchors, so a new research run starts without earlier state.
        /// </summary>
        private void V271ResetResearch()
        {
            // The chained assignment sets every listed counter to 0.
            v271EdgeParityRows = v271EdgeParityMismatches = v271EventCalibrationRows = v271CandlePocRows = v271MoveTruthRows = v271VetoOutcomeRows = v271DestinationRows = v271ActorSequenceRows = 0;
            v271SmokeOnly = false; v271EhrRejectCounts.Clear(); v271VetoOutcomeKeys.Clear(); v271DestinationKeys.Clear(); v271CalibrationReservoirs.Clear();
            // Candle POC ids restart at 1, and the previous close becomes NaN until a new close is
            // seen.
            v271CandlePocAccumulators.Clear(); v271CandlePocLevels.Clear(); v271NextCandlePocId = 1; v271PreviousClose = double.NaN;
            v272TradingDayAnchors.Clear(); v272CompletedBucketBars.Clear(); v272RecentEventSteps.Clear(); v272EventStepKeys.Clear();
            v272PocImmediateInteractions = v272PocTouchBeforeArmed = v272StaleDestinationBlocks = v272ActiveDestinationSelections = v272BigTradeProxyCalibrationRows = v272BigTradeNativeCalibrationRows = v272NoTradableEntries = v272CausalEntries = v272TemporalSequenceRows = v272TemporalSequenceCount = v272RuntimeSpikeOver1s = 0;
        }

        /// <summary>
        /// Sorts an edge tag into timeframe, level and state by prefix and substring tests on the
        /// upper-cased tag joined with the fallback text. In each group the first matching branch
        /// wins.
        /// </summary>
        private V271EdgeIdentity V271ClassifyEdge(string rawTag, string fallbackText)
        {
            // A null tag becomes NO_EDGE. That case returns at once with only Tag set and Tf,
            // Level and State left at their defaults.
            string raw = (rawTag ?? "NO_EDGE").ToUpperInvariant().Trim();
            string text = (fallbackText ?? "").ToUpperInvariant();
            var outIdentity = new V271EdgeIdentity { Tag = raw };
            if (raw == "NO_EDGE") return outIdentity;
            string full = raw + "|" + text;
            // Timeframe is tested monthly, then weekly, then daily. For example, NW_VAH gives
            // TF_WEEKLY from its prefix, and text containing DAY gives TF_DAILY if nothing earlier
            // matched.
            if (raw.StartsWith("NM_") || raw.StartsWith("M_") || full.Contains("MONTH") || full.Contains("DEV_M") || full.Contains("DEV M")) outIdentity.Tf = "TF_MONTHLY";
            else if (raw.StartsWith("NW_") || raw.StartsWith("W_") || full.Contains("WEEK") || full.Contains("DEV_W") || full.Contains("DEV W")) outIdentity.Tf = "TF_WEEKLY";
            else if (raw.StartsWith("ND_") || raw.StartsWith("D_") || full.Contains("DAY") || full.Contains("DEV_D") || full.Contains("DEV D")) outIdentity.Tf = "TF_DAILY";
            else outIdentity.Tf = "TF_OTHER";
            // Order matters here. VAH is tested before VAL, and the banded VWAP tokens before
            // plain VWAP, because VWAP_U2 also contains VWAP. HIGH and LOW are tested last, as the
            // broadest words.
            if (full.Contains("VAH")) outIdentity.Level = "LVL_VAH";
            else if (full.Contains("VAL")) outIdentity.Level = "LVL_VAL";
            else if (full.Contains("POC")) outIdentity.Level = "LVL_POC";
            else if (full.Contains("VWAP_U2")) { outIdentity.Level = "LVL_VWAP_U2"; outIdentity.Band = "U2"; }
            else if (full.Contains("VWAP_L2")) { outIdentity.Level = "LVL_VWAP_L2"; outIdentity.Band = "L2"; }
            else if (full.Contains("VWAP_U1")) { outIdentity.Level = "LVL_VWAP_U1"; outIdentity.Band = "U1"; }
            else if (full.Contains("VWAP_L1")) { outIdentity.Level = "LVL_VWAP_L1"; outIdentity.Band = "L1"; }
            else if (full.Contains("VWAP")) { outIdentity.Level = "LVL_VWAP"; outIdentity.Band = "CENTRAL"; }
            else if (full.Contains("HVN")) outIdentity.Level = "LVL_HVN";
            else if (full.Contains("LVN")) outIdentity.Level = "LVL_LVN";
            else if (full.Contains("HIGH")) outIdentity.Level = "LVL_HIGH";
            else if (full.Contains("LOW")) outIdentity.Level = "LVL_LOW";
            else outIdentity.Level = "LVL_OTHER";
            // The N-prefixed tags, NAKED and UNT mark untested levels. Plain M_/W_/D_ prefixes
            // mean developing, so D_POC is STATE_DEVELOPING, and anything else counts as tested or
            // prior.
            if (raw.StartsWith("NM_") || raw.StartsWith("NW_") || raw.StartsWith("ND_") || full.Contains("NAKED") || full.Contains("UNT")) outIdentity.State = "STATE_NAKED_UNTESTED";
            else if (raw.StartsWith("M_") || raw.StartsWith("W_") || raw.StartsWith("D_")) outIdentity.State = "STATE_DEVELOPING";
            else outIdentity.State = "STATE_TESTED_OR_PRIOR";
            return outIdentity;
        }

        private V271EdgeIdentity V271CurrentEdgeIdentity()
        {
            // Classifies the current edge from the cleaned tag, with the edge text as fallback.
            return V271ClassifyEdge(V143CleanEdgeTag(), V138EdgeText());
        }

        /// <summary>
        /// Collapses the four banded VWAP levels into LVL_VWAP_BAND. The central LVL_VWAP and all
        /// other levels pass through unchanged, and a null identity gives LVL_NONE.
        /// </summary>
        private string V271BroadEdgeLevel(V271EdgeIdentity x)
        {
            if (x == null) return "LVL_NONE";
            if (x.Level == "LVL_VWAP_U1" || x.Level == "LVL_VWAP_L1" || x.Level == "LVL_VWAP_U2" || x.Level == "LVL_VWAP_L2") return "LVL_VWAP_BAND";
            return x.Level;
        }

        #region V2.81 critical logical hardening support
        /// <summary>
        /// Null becomes an empty string before upper-casing, so both helpers never see null.
        /// </summary>
        private string V270Upper(string x) { return (x ?? string.Empty).ToUpperInvariant(); }
        private bool V270Contains(string x, string token) { return V270Upper(x).Contains(token); }

        /// <summary>
        /// Maps a research family to its default entry model, with case ignored because of the
        /// upper-casing. Unknown or null families give NONE.
        /// </summary>
        private string V270DefaultEntryModelForFamily(string family)
        {
            string fam = V270Upper(family);
            if (fam == "EVENT_OBSERVATION_EXH") return "EDGE_RECLAIM_HALFBACK";
            if (fam == "IAU_FLAT_KIJUN_REACTION") return "BREAK_RETEST_CONFIRM_NEXT_OPEN";
            if (fam == "ORDER_BLOCK_FIRST_MITIGATION") return "NEXT_OPEN";
            if (fam == "HTF_VWAP_REACTION_RETEST") return "EDGE_RECLAIM_HALFBACK";
            if (fam == "DELTA_STRUCTURE_PULLBACK") return "NEXT_OPEN";
            if (fam == "SWEEP_ABSORB_BOS_RETEST") return "NEXT_OPEN";
            return "NONE";
        }
        #endregion
    }
}
