/*
 * Keeps route bookkeeping for the research ledgers: it counts route codes in dictionaries, formats
 * them into ordinal-sorted "key=value;" strings, and derives a trend side from bar state.
 * V250DirectionVotes and V250DirectionAllowed both rely on that trend side, the first to tally
 * agreeing context signals and the second to gate a route's side by direction mode,
 * aligned-quality blocking and a counter-trend event minimum. V250WriteRouteAudit writes one
 * ledger row per call, first resolving the canonical candidate when none is passed and then
 * pulling model execution and frozen feature values into fixed column positions.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        private void V250IncrementRouteCounter(Dictionary<string, int> counter, string routeCode)
        {
            if (counter == null) return;
            // Null or empty route codes are counted under "NONE".
            string key = string.IsNullOrEmpty(routeCode) ? "NONE" : routeCode;
            int n;
            // For a new key TryGetValue leaves n at 0, so the first count stored is 1.
            counter.TryGetValue(key, out n);
            counter[key] = n + 1;
        }

        private string V250FormatRouteCounter(Dictionary<string, int> counter)
        {
            if (counter == null || counter.Count == 0) return "NONE";
            // The ordinal key sort gives stable output, so {B:2, A:1} becomes "A=1;B=2".
            return string.Join(";", counter.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + "=" + x.Value.ToString(CultureInfo.InvariantCulture)));
        }

        private string V250FormatRouteDoubleCounter(Dictionary<string, double> counter)
        {
            if (counter == null || counter.Count == 0) return "NONE";
            return string.Join(";", counter.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + "=" + V225F(x.Value)));
        }

        // Trend side of the bar state: the auction regime first, then a ready and decided HTF15 trend.
        private int V250PortfolioTrendSide(V216QBarState state)
        {
            if (state == null) return 0;
            // The regime is upper-cased, so the TREND_UP and TREND_DOWN substring tests ignore
            // case, and a TREND_UP match takes precedence.
            string regime = (state.AuctionRegime ?? "NA").ToUpperInvariant();
            if (regime.Contains("TREND_UP")) return 1;
            if (regime.Contains("TREND_DOWN")) return -1;
            // HTF15 decides only when it is ready and its absolute score is at least 55. A ready
            // score of -60 with Htf15Side -1 gives -1, while a score of 50 gives 0.
            if (state.Htf15Ready && Math.Abs(state.Htf15Score) >= 55.0) return state.Htf15Side;
            return 0;
        }

        // Context votes for a side: HTF15, momentum, flow, candidate side and portfolio trend.
        private int V250DirectionVotes(V216QBarState state, int side)
        {
            // The result is between 0 and 5 agreeing signals. Because the portfolio trend can
            // itself come from HTF15, one HTF15 reading can add two votes.
            if (state == null || side == 0) return 0;
            int votes = 0;
            if (state.Htf15Ready && state.Htf15Side == side) votes++;
            if (state.MomentumSide == side) votes++;
            if (state.FlowSide == side) votes++;
            if (state.CandidateSide == side) votes++;
            if (V250PortfolioTrendSide(state) == side) votes++;
            return votes;
        }

        // Direction gate of a route: the route's direction mode, Q2 true alignment, and more true events against the HTF trend.
        private bool V250DirectionAllowed(V216QBarState state, V238ResearchFeatureSnapshot feature, V238SetupOption option,
            string alignedQuality, int alignedEventCount, string directionMode, out string reason)
        {
            reason = "DIR_NA";
            // Each exit sets its own reason, so a caller can always log why the gate passed or
            // blocked.
            if (state == null || feature == null || option == null || option.Side == 0) { reason = "DIR_NO_SIDE"; return false; }
            int side = option.Side;
            string mode = (directionMode ?? "AUTO").ToUpperInvariant();
            // AUTO, or any mode string other than LONG_ONLY and SHORT_ONLY, allows both sides.
            if ((mode == "LONG_ONLY" && side < 0) || (mode == "SHORT_ONLY" && side > 0)) { reason = "DIR_MODE_" + mode; return false; }
            // With the hard block on, a route needs aligned quality of at least 2 and at least one
            // aligned true event.
            if (V250HardBlockQ0Entries && (!V238QualityAtLeast(alignedQuality, 2) || alignedEventCount <= 0)) { reason = "DIR_BLOCK_NO_Q2_TRUE_ALIGNED"; return false; }
            int trend = V250PortfolioTrendSide(state);
            // A neutral trend of 0 is never counter-trend.
            bool counterTrend = trend != 0 && trend != side;
            // Example: with trend -1, side +1 and a minimum of 3, an aligned count of 2 is blocked
            // with reason DIR_BLOCK_COUNTER_TREND_TRUE_LT3.
            if (counterTrend && alignedEventCount < V250PortfolioMinCounterTrendTrueEvents)
            {
                reason = "DIR_BLOCK_COUNTER_TREND_TRUE_LT" + V250PortfolioMinCounterTrendTrueEvents.ToString(CultureInfo.InvariantCulture);
                return false;
            }
            reason = counterTrend ? "DIR_COUNTER_TREND_TRUE_" + alignedEventCount.ToString(CultureInfo.InvariantCulture)
                : trend == side ? "DIR_WITH_TREND" : "DIR_NEUTRAL_TREND";
            return true;
        }

        // One row of the route audit ledger (same columns as the header written in V225InitProfessionalResearch).
        private void V250WriteRouteAudit(string auditEvent, V216QPendingCandidate pending, V225ResearchCandidate candidate, string detail, bool selected, string competingRoute)
        {
            // Without an open audit writer or a pending route, nothing is written and the row
            // counter is unchanged.
            if (v250RouteAuditWriter == null || pending == null) return;
            int candidateId = -1;
            string candidateKey = "NO_CANDIDATE_LINK";
            if (candidate == null)
                candidate = V250FindCanonicalCandidate(pending.CandidateBar, pending.Side, pending.Setup, pending.Frozen, out candidateId, out candidateKey);
            // A found candidate's own Id and Key override whatever the lookup's out values held.
            if (candidate != null) { candidateId = candidate.Id; candidateKey = candidate.Key ?? "NONE"; }
            bool triggered = false;
            int modelBar = -1;
            double modelPrice = double.NaN;
            // Without a candidate, triggered, modelBar and modelPrice stay false, -1 and NaN.
            if (candidate != null) V250TryGetCanonicalModelExecution(candidate, pending.EntryModel, out triggered, out modelBar, out modelPrice);
            V224FrozenSetupContext fz = pending.Frozen;
            V238ResearchFeatureSnapshot f = fz == null ? null : fz.V238;
            string family = V229CanonicalSetupFamily(pending.Setup);
            int side = pending.Side;
            // Column positions must stay in step with the ledger header, whose count is passed to
            // V225WriteRow. The "NA" entries hold columns that are not filled here. Side chooses
            // between the long and short path fields, and a side of 0 takes the short ones.
            List<string> row = new List<string>
            {
                V225ResearchSchemaVersion, v225ResearchRunId, auditEvent ?? "NONE", V225T(v225LastResearchTime), V225D(v225LastResearchTime), V225I(v225LastResearchBar),
                pending.RouteTier ?? "NONE", pending.RouteCode ?? "NONE", V225I(pending.RoutePriority), pending.RouteKey ?? "NONE",
                pending.VariantGroup ?? "NONE", pending.RouteKey ?? "NONE", family, V227CandidateLinkKey(pending.CandidateBar, side, family),
                V225B(pending.RouteTier == "SHADOW"), V225B(selected), competingRoute ?? "NONE",
                V225I(pending.CandidateBar), V225I(candidateId), candidateKey, pending.Setup ?? "NONE", pending.EntryModel ?? "NONE", V225I(side), V225F(pending.DisplayScore),
                V225I(pending.ConfirmBar), V225I(pending.ExpireBar), V225B(triggered), V225I(modelBar), V225F(modelPrice),
                fz == null ? "TF_NONE" : fz.EdgeTF, fz == null ? "LVL_NONE" : fz.EdgeLevel, fz == null ? "STATE_NONE" : fz.EdgeState, fz == null ? "TIME_NA" : fz.TimePhase,
                f == null ? "Q0_UNAVAILABLE" : f.AlignedSourceQuality, V225I(f == null ? 0 : f.AlignedTrueEventCount),
                V225B(f != null && f.ConfluenceCanonicalFirstTouch), V225B(f != null && f.ConfluenceClusterAligned), V225B(f != null && f.ConfluenceRegimeMatch),
                V225B(f != null && f.V262AuctionMemoryReady), V225F(f == null ? 0.0 : f.V262ClusterPercentile), V225F(f == null ? 0.0 : f.V262ClusterAuthority),
                V225F(f == null ? double.NaN : (side > 0 ? f.V262LongClearPathTicks : f.V262ShortClearPathTicks)),
                V225F(f == null ? double.NaN : (side > 0 ? f.V262LongCorridorTicks : f.V262ShortCorridorTicks)),
                f == null ? "PATH_NA" : (side > 0 ? f.V262LongPathTag : f.V262ShortPathTag),
                f == null ? "ACCEPT_NA" : f.V262AcceptanceState, f == null ? "ROTATION_IDLE" : f.V262RotationLifecycleState,
                "NA", "NA", "NA", "NA", "NA", "NA",
                "NA", "NA", f == null ? "CLUSTER_ROLE_NA" : f.V264ClusterRoleForSide, "NA", "NA",
                f == null ? "SEQ_NONE" : f.V263SequenceTag, V225I(f == null ? 0 : f.V263SequenceSide), f == null ? "RESP_NONE" : f.V263LastResponseState,
                V225I(f == null ? 999 : f.V263LastResponseAgeBars), V225F(f == null ? 0.0 : f.V263LastResponseDeficitTicks), f == null ? "SURPRISE_NA" : f.V263SurpriseState,
                f == null ? "TRAPINV_NONE" : f.V263TrapTag, V225B(f != null && f.V263TrapConfirmed), f == null ? "EDGEDECAY_NA" : f.V263EdgeDecayTag,
                f == null ? "EXEC_NA" : f.V263ExecutionQualityTag, V225F(f == null ? 0.0 : f.V263DataConfidenceScore), "NA",
                V250RouteMatrixVersion, detail ?? "NONE"
            };
            V225WriteRow(v250RouteAuditWriter, row, v250RouteAuditHeaderCount, "V250_ROUTE_AUDIT");
            // This counts rows handed to the writer, one per call that passes the guard.
            v250RouteAuditRows++;
        }
    }
}
