/*
 * Labels each bar by the order-flow events it shows, its setup family and its reaction, then
 * tracks trade outcomes under those labels. The research direction comes from V146InferDirection
 * and falls back to fields of unifiedContext. Graded event tokens form a stack key, and that key
 * is joined with the family, delta class, reaction, edge timeframe and side into two bucket keys.
 * V153UpdateEventStackLab registers one pending sample under both keys in shared stats
 * dictionaries. The rank, action and reason methods read those same buckets back, so their results
 * change as samples resolve.
 */
#region Using declarations
using System;
using System.Collections.Generic;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V153 event-stack lab
        /// <summary>
        /// Returns +1, -1 or 0. The inferred direction wins, then the edge reaction side, then the
        /// V132 setup direction, each reduced to its sign; for example, an EdgeReactionSide of 3
        /// with no inferred direction gives 1.
        /// </summary>
        private int V153ResearchDirection(BarOfSnapshot snap)
        {
            if (snap == null) return 0;
            int d = V146InferDirection(snap);
            if (d != 0) return d;
            if (unifiedContext == null) return 0;
            if (unifiedContext.EdgeReactionSide != 0) return unifiedContext.EdgeReactionSide > 0 ? 1 : -1;
            if (unifiedContext.V132SetupDirection != 0) return unifiedContext.V132SetupDirection > 0 ? 1 : -1;
            return 0;
        }

        /// <summary>
        /// This gate decides both whether a bar is registered in the lab and whether it gets any
        /// rank other than RANK_NONE.
        /// </summary>
        private bool V153FamilyActive(BarOfSnapshot snap)
        {
            return snap != null && V153ResearchDirection(snap) != 0 && V150SetupFamilyV2(snap) != "FAMILY_NONE";
        }

        // Graded order-flow events of the bar, e.g. "ABS_STRONG+STACK_MEDIUM+A_ELITE".
        private string V153EventStackKey(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_EVENT";
            // Tokens are appended in a fixed order (absorption, imbalance, delta ladder, big
            // trade, iceberg, sweep, aggression failure), so the same events always produce the
            // same key and bucket.
            List<string> t = new List<string>();
            double s;
            if (V137HasRealAbsorption())
            {
                s = V136AbsModelScore(snap);
                // Score bands are 85 and up for elite, 70 for strong, 55 for medium, and weak
                // below that; for example, 72.4 gives ABS_STRONG.
                t.Add(s >= 85.0 ? "ABS_ELITE" : s >= 70.0 ? "ABS_STRONG" : s >= 55.0 ? "ABS_MEDIUM" : "ABS_WEAK");
            }
            if (V137HasRealImbalance())
            {
                s = V136ImbalanceModelScore(snap);
                t.Add(s >= 85.0 ? "STACK_ELITE" : s >= 70.0 ? "STACK_STRONG" : s >= 55.0 ? "STACK_MEDIUM" : "STACK_WEAK");
            }
            if (unifiedContext.DeltaLadderSide != 0)
            {
                // The higher of the two ladder scores is used. Unlike the other graded events, a
                // score below 50 adds no token at all.
                s = Math.Max(unifiedContext.DeltaLadderScore, unifiedContext.V128DladQuality);
                if (s >= 70.0) t.Add("DLAD_STRONG");
                else if (s >= 50.0) t.Add("DLAD_MEDIUM");
            }
            if (V137HasRealBigTrade())
            {
                s = V136AModelScore(snap);
                // A mega A trade is graded elite whatever its model score.
                t.Add(unifiedContext.V117IsMegaA || s >= 85.0 ? "A_ELITE" : s >= 70.0 ? "A_STRONG" : s >= 55.0 ? "A_MEDIUM" : "A_WEAK");
            }
            // Iceberg and sweep have only two grades. The plain ICE and SWP tokens fall to the
            // 6-point default in V153EventStackScore.
            if (V137HasRealIceberg()) t.Add(V136IceModelScore(snap) >= 70.0 ? "ICE_STRONG" : "ICE");
            if (V137HasRealSweep()) t.Add(V137SweepModelScore(snap) >= 70.0 ? "SWP_STRONG" : "SWP");
            if (V137HasAggressionFailure()) t.Add("AGG_FAIL");
            return t.Count == 0 ? "NO_EVENT" : string.Join("+", t.ToArray());
        }

        /// <summary>
        /// Sums points per token and clamps the total to 0..100. For example,
        /// ABS_STRONG+STACK_MEDIUM+A_ELITE gives 22+15+30 = 67, and five elite tokens give 150,
        /// which clamps to 100.
        /// </summary>
        private double V153EventStackScore(BarOfSnapshot snap)
        {
            string key = V153EventStackKey(snap);
            if (key == "NO_EVENT") return 0.0;
            double s = 0.0;
            foreach (string token in key.Split('+'))
            {
                // ICE_STRONG, SWP_STRONG and DLAD_STRONG also match the _STRONG suffix below and
                // score 22.
                if (token.EndsWith("_ELITE")) s += 30.0;
                else if (token.EndsWith("_STRONG")) s += 22.0;
                else if (token.EndsWith("_MEDIUM")) s += 15.0;
                else if (token.EndsWith("_WEAK")) s += 8.0;
                else if (token == "AGG_FAIL") s += 12.0;
                else s += 6.0;
            }
            return V136Clamp(s, 0.0, 100.0);
        }

        // Reaction v2 read against the research direction and the order flow.
        private string V153ReactionV3(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NA";
            string v2 = V150ReactionV2(snap);
            if (v2 == "ACCEPT_OR_BREAK") return "ACCEPT_OR_BREAK_FAIL";
            if (v2.StartsWith("REJECT"))
            {
                // REJECT_UP counts as +1 and every other reaction state counts as -1.
                int rejectSide = V146ReactionState(snap).StartsWith("REJECT_UP") ? 1 : -1;
                int dir = V153ResearchDirection(snap);
                // With no research direction this check is skipped, and the reject is graded by
                // its v2 kind alone.
                if (dir != 0 && rejectSide != dir) return "REJECT_AGAINST_DIRECTION";
                if (v2 == "REJECT_RETEST") return "REJECT_DIRTY_RETEST";
                if (v2 == "REJECT_CLEAN") return "REJECT_CLEAN";
                if (v2 == "REJECT_DELTA") return "REJECT_FLOW_DELTA";
                // A reject kind not named above becomes FLOW_WATCH when flow is good, and
                // otherwise REJECT_WEAK.
                return V155HasGoodFlow(snap) ? "FLOW_WATCH" : "REJECT_WEAK";
            }
            return V155HasGoodFlow(snap) ? "FLOW_WATCH" : "NO_REACTION";
        }

        private string V153FamilyEventKey(BarOfSnapshot snap)
        {
            return V150SetupFamilyV2(snap) + "|" + V153EventStackKey(snap);
        }

        private string V153FamilyReactionKey(BarOfSnapshot snap)
        {
            return V150SetupFamilyV2(snap) + "|" + V153ReactionV3(snap);
        }

        private string V153FamilyEventDeltaKey(BarOfSnapshot snap)
        {
            return V153FamilyEventKey(snap) + "|" + V151DeltaEfficiencyClass(snap);
        }

        private string V153EliteDnaKey(BarOfSnapshot snap)
        {
            // Refines the family-event key with delta class, reaction, edge timeframe and side, so
            // its buckets split the same trades more finely and fill more slowly.
            return V153FamilyEventDeltaKey(snap) + "|" + V153ReactionV3(snap) + "|" + V143EdgeTF(snap) + "|" + V134SideName(V153ResearchDirection(snap));
        }

        private string V153PlanMatrix(BarOfSnapshot snap)
        {
            return V147PlanMatrix(snap, V153ResearchDirection(snap));
        }

        private string V153BestPlan(BarOfSnapshot snap)
        {
            double r; string outcome;
            return V147BestPlan(snap, V153ResearchDirection(snap), out r, out outcome);
        }

        /// <summary>
        /// Runs V147BestPlan again and keeps only its R output.
        /// </summary>
        private double V153BestR(BarOfSnapshot snap)
        {
            double r; string outcome;
            V147BestPlan(snap, V153ResearchDirection(snap), out r, out outcome);
            return r;
        }

        /// <summary>
        /// Each accessor rebuilds its key and looks up the bucket; a bucket that does not exist
        /// reads as zero.
        /// </summary>
        private int V153FamilyEventTrades(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v153FamilyEventStats, V153FamilyEventKey(snap)); return b == null ? 0 : b.Trades; }
        private double V153FamilyEventWinRate(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v153FamilyEventStats, V153FamilyEventKey(snap)); return b == null ? 0.0 : b.WinRate; }
        private double V153FamilyEventPF(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v153FamilyEventStats, V153FamilyEventKey(snap)); return b == null ? 0.0 : b.ProfitFactor; }
        private double V153FamilyEventExpectancy(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v153FamilyEventStats, V153FamilyEventKey(snap)); return b == null ? 0.0 : b.Expectancy; }
        private int V153EliteDnaTrades(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v153EliteDnaStats, V153EliteDnaKey(snap)); return b == null ? 0 : b.Trades; }
        private double V153EliteDnaWinRate(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v153EliteDnaStats, V153EliteDnaKey(snap)); return b == null ? 0.0 : b.WinRate; }
        private double V153EliteDnaPF(BarOfSnapshot snap) { V151PerfBucket b = V151Bucket(v153EliteDnaStats, V153EliteDnaKey(snap)); return b == null ? 0.0 : b.ProfitFactor; }

        /// <summary>
        /// An elite DNA bucket with at least 20 trades, PF 1.5 or more and WR 60 or more wins
        /// first. Otherwise the family-event bucket needs 30 trades before it is graded; for
        /// example, 40 trades at PF 1.2 gives RANK_B.
        /// </summary>
        private string V153Rank(BarOfSnapshot snap)
        {
            if (!V153FamilyActive(snap)) return "RANK_NONE";
            V151PerfBucket elite = V151Bucket(v153EliteDnaStats, V153EliteDnaKey(snap));
            if (elite != null && elite.Trades >= 20 && elite.ProfitFactor >= 1.5 && elite.WinRate >= 60.0) return "RANK_ELITE";
            V151PerfBucket fam = V151Bucket(v153FamilyEventStats, V153FamilyEventKey(snap));
            if (fam == null || fam.Trades < 30) return "RANK_NEW";
            if (fam.ProfitFactor >= 1.3 && fam.WinRate >= 55.0) return "RANK_A";
            if (fam.ProfitFactor >= 1.0) return "RANK_B";
            return "RANK_WEAK";
        }

        private string V153Action(BarOfSnapshot snap)
        {
            string rank = V153Rank(snap);
            // A mark needs a reject in the research direction. REJECT_WEAK qualifies, but
            // ACCEPT_OR_BREAK_FAIL does not, since it does not start with REJECT.
            if (rank == "RANK_ELITE" || rank == "RANK_A")
                return V153ReactionV3(snap).StartsWith("REJECT") && V153ReactionV3(snap) != "REJECT_AGAINST_DIRECTION" ? "V153_MARK" : "V153_FORWARD_TEST";
            if (rank == "RANK_B" || rank == "RANK_NEW") return "V153_COLLECT";
            if (rank == "RANK_WEAK") return "V153_AVOID";
            return "V153_IGNORE";
        }

        private string V153Reason(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            // The N, WR and PF values here come from the family-event bucket, not from the elite
            // DNA bucket.
            return "Dir=" + V134SideName(V153ResearchDirection(snap))
                + "|Family=" + V150SetupFamilyV2(snap)
                + "|Stack=" + V153EventStackKey(snap)
                + "|StackScore=" + Math.Round(V153EventStackScore(snap), 1)
                + "|Rx=" + V153ReactionV3(snap)
                + "|N=" + V153FamilyEventTrades(snap)
                + "|WR=" + Math.Round(V153FamilyEventWinRate(snap), 1)
                + "|PF=" + Math.Round(V153FamilyEventPF(snap), 2)
                + "|Rank=" + V153Rank(snap)
                + "|Action=" + V153Action(snap);
        }

        private void V153UpdateEventStackLab(BarOfSnapshot snap)
        {
            if (snap == null) return;
            if (V153FamilyActive(snap))
            {
                // A single sample carries the bar index and direction and is registered under both
                // keys. It joins the shared pending list only if registration left it with at
                // least one target.
                V151PendingSample sample = new V151PendingSample { BarIndex = snap.BarIndex, Direction = V153ResearchDirection(snap) };
                V151Register(sample, v153FamilyEventStats, v153LoggedKeys, "FEV", V153FamilyEventKey(snap));
                V151Register(sample, v153EliteDnaStats, v153LoggedKeys, "ELITE", V153EliteDnaKey(snap));
                if (sample.Targets.Count > 0) v151PendingSamples.Add(sample);
            }
            // The shared pending samples are resolved by V151UpdateSetupLab, which runs first on each bar (MasterResearchLogRowWriter).
        }
        #endregion
    }
}
