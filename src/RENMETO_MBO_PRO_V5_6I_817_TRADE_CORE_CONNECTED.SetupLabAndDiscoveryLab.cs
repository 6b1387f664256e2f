/*
 * Collects per-key performance statistics from simulated trades on past bars and turns them into
 * labels. On each bar, a candidate with a direction and a setup family becomes a pending sample
 * that lists which statistic tables and keys it should feed. The setup lab uses family, edge and
 * composite DNA keys; the discovery lab uses core and discovery keys; both append to the one
 * shared v151PendingSamples list. Once a sample's bar is at least the shadow horizon old, its
 * 10/20 plan result plus MAE and MFE is added to every registered bucket, and setup-lab samples
 * also score each shadow plan into v152PlanStats. The other methods recompute the same keys from a
 * snapshot, read those buckets, and map trade counts, win rate, profit factor and expectancy to
 * fixed tags and reason strings.
 */
#region Using declarations
using System;
using System.Collections.Generic;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V151 setup lab (shadow SL10/TP20 outcomes per frozen key)
        /// <summary>
        /// Adds one (table, key) target to the sample unless the table is null, the key is null or
        /// empty, or the same set name, bar index and key were already registered. The id for FAM
        /// on bar 120 is FAM|120|&lt;key&gt;, so the same key on another bar is still counted.
        /// Passing a null logged set turns this duplicate check off.
        /// </summary>
        private void V151Register(V151PendingSample sample, Dictionary<string, V151PerfBucket> stats, HashSet<string> logged, string setName, string key)
        {
            if (stats == null || string.IsNullOrEmpty(key)) return;
            string id = setName + "|" + sample.BarIndex + "|" + key;
            if (logged != null)
            {
                if (logged.Contains(id)) return;
                logged.Add(id);
            }
            sample.Targets.Add(new KeyValuePair<Dictionary<string, V151PerfBucket>, string>(stats, key));
        }

        private static void V151AddTo(Dictionary<string, V151PerfBucket> stats, string key, double r, double mae, double mfe)
        {
            V151PerfBucket b;
            // The bucket is created the first time a key is seen, then the result is folded in.
            if (!stats.TryGetValue(key, out b)) { b = new V151PerfBucket(); stats[key] = b; }
            b.Add(r, mae, mfe);
        }

        // Resolves every sample whose horizon is complete; each plan of a sample with a PlanKey also feeds v152PlanStats.
        private void V151ResolvePending(BarOfSnapshot current)
        {
            if (current == null) return;
            // Walks backwards so RemoveAt(i) does not shift samples that have not been visited
            // yet.
            for (int i = v151PendingSamples.Count - 1; i >= 0; i--)
            {
                V151PendingSample p = v151PendingSamples[i];
                // Not old enough yet: with horizon H, a sample from bar 100 is first examined at
                // bar 100+H.
                if (current.BarIndex < p.BarIndex + V147ShadowHorizonBars) continue;
                BarOfSnapshot s;
                // The source snapshot is gone, so the sample can never be scored; it is dropped
                // without touching any bucket.
                if (snapshots == null || !snapshots.TryGetValue(p.BarIndex, out s) || s == null) { v151PendingSamples.RemoveAt(i); continue; }
                string outcome;
                double r = V147PlanR(s, p.Direction, 10, 20, out outcome);
                // Still open after the horizon, so it is kept for another try. Once the current
                // bar passes 100+2H for a sample from bar 100, it is discarded unrecorded, and
                // such trades never count as wins or losses.
                if (outcome == "PENDING")
                {
                    if (current.BarIndex > p.BarIndex + 2 * V147ShadowHorizonBars) v151PendingSamples.RemoveAt(i);
                    continue;
                }
                // MAE and MFE are measured with the same 20 used for the target, and the same two
                // values go to every bucket and every plan below.
                double mae = V134OutcomeMaeTicks(s, 20, p.Direction), mfe = V134OutcomeMfeTicks(s, 20, p.Direction);
                foreach (KeyValuePair<Dictionary<string, V151PerfBucket>, string> t in p.Targets)
                    V151AddTo(t.Key, t.Value, r, mae, mfe);
                // Only setup-lab samples carry a PlanKey; discovery samples leave it null and
                // never reach v152PlanStats. Each row of V147ShadowPlans supplies its two columns
                // as the plan parameters. The result is stored under PlanKey|planName, which is
                // the key V151FamilyBestPlan reads back.
                if (p.PlanKey != null && v152PlanStats != null)
                {
                    for (int k = 0; k < V147ShadowPlans.GetLength(0); k++)
                    {
                        double pr = V147PlanR(s, p.Direction, V147ShadowPlans[k, 0], V147ShadowPlans[k, 1], out outcome);
                        V151AddTo(v152PlanStats, p.PlanKey + "|" + V147PlanName(k), pr, mae, mfe);
                    }
                }
                v151PendingSamples.RemoveAt(i);
            }
        }

        /// <summary>
        /// A null table, a null key or an unseen key all give null, which the accessors below turn
        /// into 0.
        /// </summary>
        private V151PerfBucket V151Bucket(Dictionary<string, V151PerfBucket> stats, string key)
        {
            V151PerfBucket b;
            return stats != null && key != null && stats.TryGetValue(key, out b) ? b : null;
        }

        private void V151UpdateSetupLab(BarOfSnapshot snap)
        {
            if (snap == null) return;
            int dir = V146InferDirection(snap);
            // A zero direction or FAMILY_NONE means nothing is registered this bar, but pending
            // samples from earlier bars are still resolved below.
            if (dir != 0 && V150SetupFamilyV2(snap) != "FAMILY_NONE")
            {
                V151PendingSample sample = new V151PendingSample { BarIndex = snap.BarIndex, Direction = dir };
                string familyKey = V151FamilyKey(snap);
                V151Register(sample, v151FamilyStats, v151LoggedKeys, "FAM", familyKey);
                V151Register(sample, v151EdgeStats, v151LoggedKeys, "EDGE", V151EdgeKey(snap));
                V151Register(sample, v151DnaStats, v151LoggedKeys, "DNA", V151SetupLabKey(snap));
                // A sample whose keys were all empty or already logged has no targets and is not
                // queued. The family key doubles as PlanKey, so plan results are grouped per
                // family and side.
                if (sample.Targets.Count > 0)
                {
                    sample.PlanKey = familyKey;
                    v151PendingSamples.Add(sample);
                }
            }
            V151ResolvePending(snap);
        }

        private string V151FamilyKey(BarOfSnapshot snap)
        {
            return V150SetupFamilyV2(snap) + "|" + V134SideName(V146InferDirection(snap));
        }

        private string V151EdgeKey(BarOfSnapshot snap)
        {
            return V143EdgeTF(snap) + "|" + V143EdgeLevel(snap) + "|" + V143EdgeState(snap) + "|" + V150ReactionV2(snap);
        }

        private string V151EventQuality(BarOfSnapshot snap)
        {
            // Buckets the score by lower bounds: 85 and up is elite, 70 to below 85 strong, 55 to
            // below 70 medium, 35 to below 55 weak, and below 35 none. For example, a score of 60
            // gives EVQ_MEDIUM.
            double s = V138EventScore(snap);
            if (s >= 85.0) return "EVQ_ELITE";
            if (s >= 70.0) return "EVQ_STRONG";
            if (s >= 55.0) return "EVQ_MEDIUM";
            if (s >= 35.0) return "EVQ_WEAK";
            return "EVQ_NONE";
        }

        // Effort (bar delta) against result (bar body) in the light of the candidate direction.
        private string V151DeltaEfficiencyClass(BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0) return "DELTA_NA";
            double ad = Math.Abs(snap.Delta);
            double body = (snap.Close - snap.Open) / TickSize;
            // Under 50 of absolute delta the bar counts as light, and a body of 6 ticks or more in
            // either direction is then a result without effort. A zero delta always lands here, so
            // deltaSide below only ever takes +1 or -1.
            if (ad < 50.0) return Math.Abs(body) >= 6.0 ? "LOW_EFFORT_RESULT" : "DELTA_LIGHT";
            int deltaSide = snap.Delta > 0 ? 1 : -1;
            // Bodies under one tick count as flat. Example with TickSize 0.25: open 100.00 and
            // close 100.50 is +2 ticks, so bodySide is +1. With delta -120 the two sides oppose,
            // and 120 is under 140, so the result is AGGRESSION_FAILED.
            int bodySide = Math.Abs(body) < 1.0 ? 0 : (body > 0 ? 1 : -1);
            if (bodySide == -deltaSide) return ad >= 140.0 ? "AGGRESSION_FAILED_ELITE" : "AGGRESSION_FAILED";
            // A flat body only counts as failed aggression at 100 or more; a flat bar with 50 to
            // 99 of delta falls through to the delta-role checks.
            if (bodySide == 0 && ad >= 100.0) return "AGGRESSION_FAILED";
            string role = V139DeltaRole(snap);
            if (role == "DELTA_REVERSAL_CONFIRM" || role == "DELTA_FAILURE_FADE") return ad >= 100.0 ? "REVERSAL_CONFIRM_STRONG" : "REVERSAL_CONFIRM";
            if (role == "DELTA_CONTINUATION_CONFIRM") return ad >= 100.0 ? "CONTINUATION_CONFIRM_STRONG" : "CONTINUATION_CONFIRM";
            return "DELTA_NORMAL";
        }

        private string V151SetupLabKey(BarOfSnapshot snap)
        {
            // The DNA key joins the family key, edge key, event quality and delta class with |, so
            // it splits the statistics more finely than FAM or EDGE.
            return V151FamilyKey(snap) + "|" + V151EdgeKey(snap) + "|" + V151EventQuality(snap) + "|" + V151DeltaEfficiencyClass(snap);
        }

        /// <summary>
        /// Each accessor recomputes its key and returns 0 when no bucket exists, so 0 trades or a
        /// 0.0 rate can also mean no data yet.
        /// </summary>
        private int V151FamilyTrades(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v151FamilyStats, V151FamilyKey(snap)); return b == null ? 0 : b.Trades; }
        private double V151FamilyWinRate(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v151FamilyStats, V151FamilyKey(snap)); return b == null ? 0.0 : b.WinRate; }
        private double V151FamilyPF(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v151FamilyStats, V151FamilyKey(snap)); return b == null ? 0.0 : b.ProfitFactor; }
        private double V151FamilyExpectancy(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v151FamilyStats, V151FamilyKey(snap)); return b == null ? 0.0 : b.Expectancy; }
        private double V151FamilyAvgMAE(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v151FamilyStats, V151FamilyKey(snap)); return b == null ? 0.0 : b.AvgMae; }
        private double V151FamilyAvgMFE(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v151FamilyStats, V151FamilyKey(snap)); return b == null ? 0.0 : b.AvgMfe; }

        private string V151FamilyBestPlan(BarOfSnapshot snap)
        {
            string familyKey = V151FamilyKey(snap);
            string best = "NO_PLAN_DATA";
            double bestExp = double.MinValue;
            // Picks the shadow plan with the highest expectancy among those with at least 5 trades
            // for this family key. Ties keep the earlier plan because the comparison is strict. A
            // negative best expectancy still wins, since the start value is double.MinValue.
            // NO_PLAN_DATA means no plan reached 5 trades.
            for (int k = 0; k < V147ShadowPlans.GetLength(0); k++)
            {
                V151PerfBucket b = V151Bucket(v152PlanStats, familyKey + "|" + V147PlanName(k));
                if (b == null || b.Trades < 5 || b.Expectancy <= bestExp) continue;
                bestExp = b.Expectancy;
                best = V147PlanName(k);
            }
            return best;
        }

        private string V151FamilyStatsTag(BarOfSnapshot snap)
        {
            V151PerfBucket b = V151Bucket(v151FamilyStats, V151FamilyKey(snap));
            // Under 10 trades is always STATS_NEW. PF of at least 1.3 with win rate of at least 55
            // is an edge, and PF under 1.0 is negative. Anything else is neutral, including PF 1.5
            // with win rate 50.
            if (b == null || b.Trades < 10) return "STATS_NEW";
            if (b.ProfitFactor >= 1.3 && b.WinRate >= 55.0) return "STATS_EDGE";
            if (b.ProfitFactor < 1.0) return "STATS_NEGATIVE";
            return "STATS_NEUTRAL";
        }

        private int V151EdgeTrades(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v151EdgeStats, V151EdgeKey(snap)); return b == null ? 0 : b.Trades; }
        private double V151EdgeWinRate(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v151EdgeStats, V151EdgeKey(snap)); return b == null ? 0.0 : b.WinRate; }
        private double V151EdgePF(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v151EdgeStats, V151EdgeKey(snap)); return b == null ? 0.0 : b.ProfitFactor; }
        private int V151DnaTrades(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v151DnaStats, V151SetupLabKey(snap)); return b == null ? 0 : b.Trades; }
        private double V151DnaWinRate(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v151DnaStats, V151SetupLabKey(snap)); return b == null ? 0.0 : b.WinRate; }
        private double V151DnaPF(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v151DnaStats, V151SetupLabKey(snap)); return b == null ? 0.0 : b.ProfitFactor; }

        private string V151ExecutionUpgrade(BarOfSnapshot snap)
        {
            V151PerfBucket b = V151Bucket(v151FamilyStats, V151FamilyKey(snap));
            // Nothing changes until the family has 30 trades. A grade other than A_PLUS or A is
            // upgraded at PF 1.3 or more, and a strong grade is downgraded below PF 0.9. A PF from
            // 0.9 up to 1.3 changes neither.
            if (b == null || b.Trades < 30) return "NO_CHANGE";
            string grade = V150ExecutionGrade(snap);
            bool strongGrade = grade == "V150_EXEC_A_PLUS" || grade == "V150_EXEC_A";
            if (!strongGrade && b.ProfitFactor >= 1.3) return "UPGRADE_BY_STATS";
            if (strongGrade && b.ProfitFactor < 0.9) return "DOWNGRADE_BY_STATS";
            return "NO_CHANGE";
        }

        private string V151LabPriority(BarOfSnapshot snap)
        {
            // Uses the same gate as V151UpdateSetupLab, so a bar that cannot be sampled is
            // LAB_IGNORE; otherwise the stats tag maps one-to-one to a priority.
            if (snap == null || V146InferDirection(snap) == 0 || V150SetupFamilyV2(snap) == "FAMILY_NONE") return "LAB_IGNORE";
            string tag = V151FamilyStatsTag(snap);
            if (tag == "STATS_EDGE") return "LAB_HIGH";
            if (tag == "STATS_NEW") return "LAB_COLLECT";
            if (tag == "STATS_NEGATIVE") return "LAB_LOW";
            return "LAB_MEDIUM";
        }

        private string V151Reason(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            // Every field recomputes its keys and bucket lookups. Numbers are rounded with
            // Math.Round's default to-even rule and concatenated using the current culture, so the
            // decimal separator can differ between machines.
            return "Family=" + V151FamilyKey(snap)
                + "|N=" + V151FamilyTrades(snap)
                + "|WR=" + Math.Round(V151FamilyWinRate(snap), 1)
                + "|PF=" + Math.Round(V151FamilyPF(snap), 2)
                + "|Exp=" + Math.Round(V151FamilyExpectancy(snap), 2)
                + "|Plan=" + V151FamilyBestPlan(snap)
                + "|Stats=" + V151FamilyStatsTag(snap)
                + "|EvQ=" + V151EventQuality(snap)
                + "|Delta=" + V151DeltaEfficiencyClass(snap)
                + "|Upgrade=" + V151ExecutionUpgrade(snap)
                + "|Lab=" + V151LabPriority(snap);
        }
        #endregion

        #region V152 discovery lab
        private bool V152ValidCandidate(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return false;
            // A discovery candidate needs a non-zero direction, a tradable edge, an event score of
            // at least 45, and a reaction other than ACCEPT_OR_BREAK.
            return V146InferDirection(snap) != 0 && V136HasTradableEdge(snap) && V138EventScore(snap) >= 45.0 && V150ReactionV2(snap) != "ACCEPT_OR_BREAK";
        }

        private string V152OutcomeClass(BarOfSnapshot snap)
        {
            int dir = V146InferDirection(snap);
            if (snap == null || dir == 0) return "NO_DIRECTION";
            string outcome;
            // Uses the same 10/20 plan as the setup lab, evaluated directly on this snapshot. A
            // timeout is split by the sign of r, with exactly 0 counted as negative. Any other
            // outcome text, such as PENDING, is returned unchanged.
            double r = V147PlanR(snap, dir, 10, 20, out outcome);
            if (outcome == "TP_HIT") return "WIN_2R";
            if (outcome == "SL_HIT") return "LOSS_1R";
            if (outcome == "TIMEOUT") return r > 0.0 ? "TIMEOUT_POSITIVE" : "TIMEOUT_NEGATIVE";
            return outcome;
        }

        private string V152CoreKey(BarOfSnapshot snap)
        {
            return V150SetupFamilyV2(snap) + "|" + V150ReactionV2(snap) + "|" + V134SideName(V146InferDirection(snap));
        }

        private string V152FamilyEventKey(BarOfSnapshot snap)
        {
            return V150SetupFamilyV2(snap) + "|" + V138BestEventName(snap);
        }

        private string V152EdgeEventKey(BarOfSnapshot snap)
        {
            return V143EdgeTF(snap) + "|" + V143EdgeLevel(snap) + "|" + V138BestEventName(snap);
        }

        private string V152DiscoveryKey(BarOfSnapshot snap)
        {
            // The discovery key extends the core key (family, reaction, side) with the event stack
            // tag and the delta efficiency class.
            return V152CoreKey(snap) + "|" + V139EventStackTag(snap) + "|" + V151DeltaEfficiencyClass(snap);
        }

        private string V152PlanMatrix(BarOfSnapshot snap)
        {
            return V147PlanMatrix(snap, V146InferDirection(snap));
        }

        private string V152BestPlan(BarOfSnapshot snap)
        {
            // V152BestPlan and V152BestR each run V147BestPlan separately for the same snapshot.
            // Invalid candidates return NO_VALID_CANDIDATE or 0.0 without evaluating any plan.
            if (!V152ValidCandidate(snap)) return "NO_VALID_CANDIDATE";
            double r; string outcome;
            return V147BestPlan(snap, V146InferDirection(snap), out r, out outcome);
        }

        private double V152BestR(BarOfSnapshot snap)
        {
            if (!V152ValidCandidate(snap)) return 0.0;
            double r; string outcome;
            V147BestPlan(snap, V146InferDirection(snap), out r, out outcome);
            return r;
        }

        private int V152CoreTrades(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v152CoreStats, V152CoreKey(snap)); return b == null ? 0 : b.Trades; }
        private double V152CoreWinRate(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v152CoreStats, V152CoreKey(snap)); return b == null ? 0.0 : b.WinRate; }
        private double V152CorePF(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v152CoreStats, V152CoreKey(snap)); return b == null ? 0.0 : b.ProfitFactor; }
        private double V152CoreExpectancy(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v152CoreStats, V152CoreKey(snap)); return b == null ? 0.0 : b.Expectancy; }
        private int V152DiscoveryTrades(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v152DiscoveryStats, V152DiscoveryKey(snap)); return b == null ? 0 : b.Trades; }
        private double V152DiscoveryWinRate(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v152DiscoveryStats, V152DiscoveryKey(snap)); return b == null ? 0.0 : b.WinRate; }
        private double V152DiscoveryPF(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v152DiscoveryStats, V152DiscoveryKey(snap)); return b == null ? 0.0 : b.ProfitFactor; }

        private string V152ExplorerRank(BarOfSnapshot snap)
        {
            V151PerfBucket b = V151Bucket(v152DiscoveryStats, V152DiscoveryKey(snap));
            // Ranks only discovery buckets with at least 10 trades. A needs PF 1.5 and win rate
            // 55, B needs PF 1.2, C needs PF 1.0, and anything lower is negative; for example, PF
            // 1.6 with win rate 50 ranks B.
            if (b == null || b.Trades < 10) return "EXPLORE_NEW";
            if (b.ProfitFactor >= 1.5 && b.WinRate >= 55.0) return "EXPLORE_A";
            if (b.ProfitFactor >= 1.2) return "EXPLORE_B";
            if (b.ProfitFactor >= 1.0) return "EXPLORE_C";
            return "EXPLORE_NEGATIVE";
        }

        private string V152Action(BarOfSnapshot snap)
        {
            // Invalid candidates are ignored before any rank is read, and EXPLORE_C and
            // EXPLORE_NEW both fall through to V152_COLLECT.
            if (!V152ValidCandidate(snap)) return "V152_IGNORE";
            string rank = V152ExplorerRank(snap);
            if (rank == "EXPLORE_A") return "V152_PROMOTE_TEST";
            if (rank == "EXPLORE_B") return "V152_FORWARD_TEST";
            if (rank == "EXPLORE_NEGATIVE") return "V152_AVOID";
            return "V152_COLLECT";
        }

        private string V152Reason(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            return "Valid=" + V152ValidCandidate(snap)
                + "|Core=" + V152CoreKey(snap)
                + "|CoreN=" + V152CoreTrades(snap)
                + "|CorePF=" + Math.Round(V152CorePF(snap), 2)
                + "|DiscN=" + V152DiscoveryTrades(snap)
                + "|DiscPF=" + Math.Round(V152DiscoveryPF(snap), 2)
                + "|Rank=" + V152ExplorerRank(snap)
                + "|Out=" + V152OutcomeClass(snap)
                + "|Action=" + V152Action(snap);
        }

        private void V152UpdateDiscovery(BarOfSnapshot snap)
        {
            if (snap == null) return;
            if (V152ValidCandidate(snap))
            {
                V151PendingSample sample = new V151PendingSample { BarIndex = snap.BarIndex, Direction = V146InferDirection(snap) };
                V151Register(sample, v152CoreStats, v152LoggedKeys, "CORE", V152CoreKey(snap));
                V151Register(sample, v152DiscoveryStats, v152LoggedKeys, "DISC", V152DiscoveryKey(snap));
                // Core and discovery keys are registered under their own logged set with the set
                // names CORE and DISC. No PlanKey is set, so on resolution these samples feed only
                // the two discovery tables.
                if (sample.Targets.Count > 0) v151PendingSamples.Add(sample);
            }
            // The shared pending samples are resolved by V151UpdateSetupLab, which runs first on each bar (MasterResearchLogRowWriter).
        }
        #endregion
    }
}
