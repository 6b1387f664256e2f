/*
 * Writes rows to a shadow research file for each bar snapshot.
 * V311WriteTargetedShadowDiscoveryRows tests session phase, edge family, footprint absorption,
 * tape sequence and handoff, the quote-impact hint, setup family or code, and gap-proxy features.
 * For every condition that holds it calls V311WriteShadowRoute once per fixed route, each with its
 * own side, entry model, stop and target. That method resolves an entry, scores its outcome over
 * 120 bars, adds portfolio labels derived from the route id and family, and writes one row through
 * v307gShadowDiscoveryWriter, counting rows in v307gShadowDiscoveryRows. Nothing is written while
 * that writer is null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Web.Script.Serialization;
using SharpDX.Direct2D1;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using System.Windows;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.Indicators;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.Gui.NinjaScript;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Every block below is a separate if, not an else-chain, so one bar can match several
        /// blocks and write many rows. For example, a VWAP edge in NY_OPEN alone writes ten rows,
        /// five short and five long, before the other blocks are checked.
        /// </summary>
        private void V311WriteTargetedShadowDiscoveryRows(
            BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType)
        {
            // Bars whose decision-point type is exactly "NONE" produce no rows. The same writer
            // and snapshot checks are repeated per route in V311WriteShadowRoute.
            if (v307gShadowDiscoveryWriter == null || src == null || dpType == "NONE") return;

            // A missing audit and a null tag both become "NO_EDGE", so V304EdgeFamily always gets
            // a non-null string.
            string edge = a == null ? "NO_EDGE" : (a.EdgeTag == null ? "NO_EDGE" : a.EdgeTag);
            string edgeFam = V304EdgeFamily(edge);
            string phase = V304SessionPhase(src.Time);
            string regime = V304Regime(a, f);
            // NaN marks "no audit" rather than zero, because zero would read as a real distance at
            // the edge.
            double edgeDist = a == null ? double.NaN : a.EdgeDistanceTicks;
            AKQuoteImpactFrame qf = AKQGetQuoteImpactForSnapshot(src);
            // The hint is searched for OFI divergence text in block 5, and a null hint becomes
            // "OFI_NONE" so those IndexOf calls never run on null.
            string qHint = AKQExportSetupHint(qf, edgeDist);
            if (qHint == null) qHint = "OFI_NONE";

            // 1) VWAP / NY_OPEN short legs and their long mirrors.
            if (edgeFam == "VWAP" && phase == "NY_OPEN")
            {
                // Short legs pass side -1 and long mirrors pass side 1 with the same models and
                // stop/target pairs. The 40/80, 30/90 and 30/60 pairs are stop and target in
                // ticks, as V311WriteShadowRoute compares MAE with the first and MFE with the
                // second.
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_VWAP_NYOPEN_SHORT_RESPONSE_BREAK_40_80",
                    "VWAP_NYOPEN_SIDE_RESPONSE", "DISCOVERED_SHORT_LEG", -1, "RESPONSE_BREAK", 40, 80,
                    "EXACT_VWAP_AND_NY_OPEN_SHORT_DISCOVERED_IN_307F_307G",
                    "NO_VWAP_L1_U1|SHORT_LEG|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_VWAP_NYOPEN_SHORT_FAILED_RESPONSE_30_90",
                    "VWAP_NYOPEN_SIDE_RESPONSE", "DISCOVERED_SHORT_LEG", -1, "FAILED_RESPONSE_RECLAIM", 30, 90,
                    "EXACT_VWAP_AND_NY_OPEN_SHORT_FAILED_RESPONSE",
                    "NO_VWAP_L1_U1|SHORT_LEG|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_VWAP_NYOPEN_SHORT_FAILED_RESPONSE_40_80",
                    "VWAP_NYOPEN_SIDE_RESPONSE", "DISCOVERED_SHORT_LEG", -1, "FAILED_RESPONSE_RECLAIM", 40, 80,
                    "EXACT_VWAP_AND_NY_OPEN_SHORT_FAILED_RESPONSE",
                    "NO_VWAP_L1_U1|SHORT_LEG|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_VWAP_NYOPEN_SHORT_FAILED_RESPONSE_30_60",
                    "VWAP_NYOPEN_SIDE_RESPONSE", "DISCOVERED_SHORT_LEG", -1, "FAILED_RESPONSE_RECLAIM", 30, 60,
                    "EXACT_VWAP_AND_NY_OPEN_SHORT_FAILED_RESPONSE",
                    "NO_VWAP_L1_U1|SHORT_LEG|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_VWAP_NYOPEN_SHORT_SWEEP_RECLAIM_40_80",
                    "VWAP_NYOPEN_SIDE_RESPONSE", "DISCOVERED_SHORT_LEG", -1, "SWEEP_RECLAIM_ENTRY", 40, 80,
                    "EXACT_VWAP_AND_NY_OPEN_SHORT_SWEEP_RECLAIM",
                    "NO_VWAP_L1_U1|SHORT_LEG|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");

                // The long mirrors reuse the short legs' family and setups, so the two sides can
                // be compared row by row; only side, stage, reason and tags differ.
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_VWAP_NYOPEN_LONG_RESPONSE_BREAK_40_80",
                    "VWAP_NYOPEN_SIDE_RESPONSE", "MIRROR_LONG_LEG", 1, "RESPONSE_BREAK", 40, 80,
                    "EXACT_VWAP_AND_NY_OPEN_LONG_MIRROR_FOR_REGIME_SHIFT_TEST",
                    "NO_VWAP_L1_U1|LONG_MIRROR|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_VWAP_NYOPEN_LONG_FAILED_RESPONSE_30_90",
                    "VWAP_NYOPEN_SIDE_RESPONSE", "MIRROR_LONG_LEG", 1, "FAILED_RESPONSE_RECLAIM", 30, 90,
                    "EXACT_VWAP_AND_NY_OPEN_LONG_FAILED_RESPONSE_MIRROR",
                    "NO_VWAP_L1_U1|LONG_MIRROR|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_VWAP_NYOPEN_LONG_FAILED_RESPONSE_40_80",
                    "VWAP_NYOPEN_SIDE_RESPONSE", "MIRROR_LONG_LEG", 1, "FAILED_RESPONSE_RECLAIM", 40, 80,
                    "EXACT_VWAP_AND_NY_OPEN_LONG_FAILED_RESPONSE_MIRROR",
                    "NO_VWAP_L1_U1|LONG_MIRROR|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_VWAP_NYOPEN_LONG_FAILED_RESPONSE_30_60",
                    "VWAP_NYOPEN_SIDE_RESPONSE", "MIRROR_LONG_LEG", 1, "FAILED_RESPONSE_RECLAIM", 30, 60,
                    "EXACT_VWAP_AND_NY_OPEN_LONG_FAILED_RESPONSE_MIRROR",
                    "NO_VWAP_L1_U1|LONG_MIRROR|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_VWAP_NYOPEN_LONG_SWEEP_RECLAIM_40_80",
                    "VWAP_NYOPEN_SIDE_RESPONSE", "MIRROR_LONG_LEG", 1, "SWEEP_RECLAIM_ENTRY", 40, 80,
                    "EXACT_VWAP_AND_NY_OPEN_LONG_SWEEP_RECLAIM_MIRROR",
                    "NO_VWAP_L1_U1|LONG_MIRROR|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
            }

            // 2) Side-specific absorption symmetry. Shadow-only.
            int absSide = (src.NativeFootprint == null ? 0 : src.NativeFootprint.AbsorptionSide);
            // A missing native footprint counts as side 0 and score 0.0, and neither passes the
            // checks that follow.
            double absScore = (src.NativeFootprint == null ? 0.0 : src.NativeFootprint.AbsorptionScore);
            int htf15 = a == null ? 0 : a.Htf15Side;
            // A long booster needs all four conditions at once: buying absorption, a score at or
            // above V354ChallengeMinForce, a 15-minute higher-timeframe side above zero, and an
            // edge family other than "NO_EDGE". The short test mirrors the signs. The two flags
            // cannot both be true, since absSide cannot be both positive and negative.
            bool absLongEdge = absSide > 0 && absScore >= V354ChallengeMinForce && htf15 > 0 && edgeFam != "NO_EDGE";
            bool absShortEdge = absSide < 0 && absScore >= V354ChallengeMinForce && htf15 < 0 && edgeFam != "NO_EDGE";
            if (absLongEdge)
            {
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_ABS_LONG_EDGE_HTF_SCORE60_NEXT_OPEN_30_60",
                    "ABSORPTION_SIDE_CONTEXT_BOOSTER", "LONG_BOOSTER_NOT_STANDALONE_SIGNAL", 1, "NEXT_OPEN", 30, 60,
                    "ABS_LONG_SAME_SIDE_SCORE60_EDGE_HTF",
                    "LONG_BOOSTER|CONTEXT_ONLY|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
            }
            if (absShortEdge)
            {
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_ABS_SHORT_EDGE_HTF_SCORE60_NEXT_OPEN_30_60",
                    "ABSORPTION_SIDE_CONTEXT_BOOSTER", "SHORT_BOOSTER_OR_VETO_AUDIT", -1, "NEXT_OPEN", 30, 60,
                    "ABS_SHORT_SAME_SIDE_SCORE60_EDGE_HTF",
                    "SHORT_ABS_AUDIT|POSSIBLE_VETO|CONTEXT_ONLY|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
            }

            // 3) COMEX_PRE_OPEN short/long symmetry. Same-side tape sequence + handoff as one shadow leg.
            int seqSide = V311NativeTapeSequenceSide(src, f);
            // Sequence and handoff sides come from the same snapshot and features and must agree
            // in sign. A zero on either leaves both COMEX flags false.
            int handoffSide = V311NativeTapeHandoffSide(src, f);
            // The phase string is compared exactly and case-sensitively, so a phase label with
            // other casing never matches.
            bool comexShortTape = phase == "COMEX_PRE_OPEN" && seqSide < 0 && handoffSide < 0;
            bool comexLongTape = phase == "COMEX_PRE_OPEN" && seqSide > 0 && handoffSide > 0;
            if (comexShortTape)
            {
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_TAPE_STRICT_COMEX_PREOPEN_SHORT_RESPONSE_BREAK_40_80",
                    "TAPE_STRICT_SIDE_RESPONSE", "SHORT_SEQ_AND_HANDOFF_SAME_SIDE", -1, "RESPONSE_BREAK", 40, 80,
                    "TAPE_SEQUENCE_AND_HANDOFF_SHORT",
                    "COMEX_PRE_OPEN|SHORT_LEG|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
            }
            if (comexLongTape)
            {
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_TAPE_STRICT_COMEX_PREOPEN_LONG_RESPONSE_BREAK_40_80",
                    "TAPE_STRICT_SIDE_RESPONSE", "LONG_SEQ_AND_HANDOFF_SAME_SIDE", 1, "RESPONSE_BREAK", 40, 80,
                    "TAPE_SEQUENCE_AND_HANDOFF_LONG",
                    "COMEX_PRE_OPEN|LONG_LEG|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
            }

            // 4) NY_LATE x HVN short legs and their long mirrors.
            if (phase == "NY_LATE" && edgeFam == "HVN")
            {
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_NYLATE_HVN_SHORT_RESPONSE_BREAK_40_80",
                    "NYLATE_HVN_SIDE_RESPONSE", "DISCOVERED_SHORT_LEG", -1, "RESPONSE_BREAK", 40, 80,
                    "V307G_DISCOVERY_NYLATE_HVN_SHORT_RESPONSE",
                    "NY_LATE|HVN|SHORT_LEG|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
                // These routes take their stop and target from the fields V410MB_DELNEW and
                // V410DROP_DIAG rather than literals, so changing those fields also changes these
                // rows.
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_NYLATE_HVN_SHORT_NEXT_OPEN_25_50",
                    "NYLATE_HVN_SIDE_RESPONSE", "DISCOVERED_SHORT_LEG", -1, "NEXT_OPEN", V410MB_DELNEW, V410DROP_DIAG,
                    "V307G_DISCOVERY_NYLATE_HVN_NEXT_OPEN_SHORT",
                    "NY_LATE|HVN|SHORT_LEG|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_NYLATE_HVN_SHORT_NEXT_OPEN_30_60",
                    "NYLATE_HVN_SIDE_RESPONSE", "DISCOVERED_SHORT_LEG", -1, "NEXT_OPEN", 30, 60,
                    "V307G_DISCOVERY_NYLATE_HVN_NEXT_OPEN_SHORT",
                    "NY_LATE|HVN|SHORT_LEG|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_NYLATE_HVN_LONG_RESPONSE_BREAK_40_80",
                    "NYLATE_HVN_SIDE_RESPONSE", "MIRROR_LONG_LEG", 1, "RESPONSE_BREAK", 40, 80,
                    "NYLATE_HVN_LONG_MIRROR_FOR_REGIME_SHIFT_TEST",
                    "NY_LATE|HVN|LONG_MIRROR|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_NYLATE_HVN_LONG_NEXT_OPEN_25_50",
                    "NYLATE_HVN_SIDE_RESPONSE", "MIRROR_LONG_LEG", 1, "NEXT_OPEN", V410MB_DELNEW, V410DROP_DIAG,
                    "NYLATE_HVN_LONG_NEXT_OPEN_MIRROR",
                    "NY_LATE|HVN|LONG_MIRROR|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_NYLATE_HVN_LONG_NEXT_OPEN_30_60",
                    "NYLATE_HVN_SIDE_RESPONSE", "MIRROR_LONG_LEG", 1, "NEXT_OPEN", 30, 60,
                    "NYLATE_HVN_LONG_NEXT_OPEN_MIRROR",
                    "NY_LATE|HVN|LONG_MIRROR|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
            }

            // 5) ASIA_AFTERHOURS x HVN failed-response legs through the OFI lens.
            bool asiaHvnShortDiv = phase == "ASIA_AFTERHOURS" && edgeFam == "HVN" && qHint.IndexOf("OFI_SELL_PRICE_DIVERGENCE", StringComparison.OrdinalIgnoreCase) >= 0;
            // Unlike the phase and family checks, the divergence text is matched without regard to
            // case, anywhere inside the hint.
            bool asiaHvnLongDiv = phase == "ASIA_AFTERHOURS" && edgeFam == "HVN" && qHint.IndexOf("OFI_BUY_PRICE_DIVERGENCE", StringComparison.OrdinalIgnoreCase) >= 0;
            if (asiaHvnShortDiv)
            {
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_ASIA_HVN_SHORT_FAILED_RESPONSE_OFI_SELL_DIV_40_80",
                    "ASIA_HVN_OFI_DIVERGENCE_SIDE_RESPONSE", "SELL_DIVERGENCE_SHORT_LEG", -1, "FAILED_RESPONSE_RECLAIM", 40, 80,
                    "V307G_DISCOVERY_ASIA_HVN_SHORT_FAILED_RESPONSE_OFI_SELL_DIVERGENCE",
                    "ASIA_AFTERHOURS|HVN|OFI_SELL_PRICE_DIVERGENCE|SHORT_LEG|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
            }
            if (asiaHvnLongDiv)
            {
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_ASIA_HVN_LONG_FAILED_RESPONSE_OFI_BUY_DIV_40_80",
                    "ASIA_HVN_OFI_DIVERGENCE_SIDE_RESPONSE", "BUY_DIVERGENCE_LONG_MIRROR", 1, "FAILED_RESPONSE_RECLAIM", 40, 80,
                    "ASIA_HVN_LONG_FAILED_RESPONSE_OFI_BUY_DIVERGENCE_MIRROR",
                    "ASIA_AFTERHOURS|HVN|OFI_BUY_PRICE_DIVERGENCE|LONG_MIRROR|SIDE_SYMMETRY_AUDIT|SHADOW_ONLY");
            }

            // 6) Native-code shadows for setup families/codes carried by the feature snapshot.
            string famU = f == null || f.SetupFamily == null ? "NONE" : f.SetupFamily.ToUpperInvariant();
            // Family and code are upper-cased once here, so the ordinal searches below work like
            // case-insensitive ones; a missing snapshot or value becomes "NONE".
            string codeU = f == null || f.SetupCode == null ? "NONE" : f.SetupCode.ToUpperInvariant();
            // A substring match in either the family or the code is enough.
            if (famU.IndexOf("DBC_MP8", StringComparison.Ordinal) >= 0 || codeU.IndexOf("DBC_MP8", StringComparison.Ordinal) >= 0)
            {
                // A non-zero setup side is used as given. Otherwise the bar's delta sign decides,
                // with zero delta counted as long. Example: SetupSide 0 and Delta -350 give -1.
                int dbcSide = f != null && f.SetupSide != 0 ? f.SetupSide : (src.Delta >= 0.0 ? 1 : -1);
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_DBC_MP8_SHADOW_NEXT_OPEN_30_60",
                    "DBC_MP8_SHADOW", "FROZEN_OOS_PORTFOLIO_QA_SIDE_NATIVE", dbcSide, "NEXT_OPEN", 30, 60,
                    "V307G_FROZEN_OOS_DBC_MP8_SHADOW_NATIVE_SIDE",
                    "DBC_MP8|FROZEN_OOS|NATIVE_SIDE|SHADOW_ONLY|PORTFOLIO_QA");
            }

            // A code containing "NYLATE_SHORT" already matches on its own, so the longer code
            // check is covered by it. The family check is still needed for snapshots whose family,
            // not code, carries the tag.
            if (phase == "NY_LATE" &&
                (famU.IndexOf("EXR_NYLATE_SHORT_V249", StringComparison.Ordinal) >= 0 ||
                 codeU.IndexOf("EXR_NYLATE_SHORT_V249", StringComparison.Ordinal) >= 0 ||
                 codeU.IndexOf("NYLATE_SHORT", StringComparison.Ordinal) >= 0))
            {
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_EXR_NYLATE_SHORT_V249_NEXT_OPEN_30_60",
                    "EXR_NYLATE_SHORT_V249_SHADOW", "FROZEN_OOS_PORTFOLIO_QA", -1, "NEXT_OPEN", 30, 60,
                    "V307G_FROZEN_OOS_EXR_NYLATE_SHORT_V249",
                    "NY_LATE|EXR_NYLATE_SHORT_V249|SHORT_LEG|SHADOW_ONLY|PORTFOLIO_QA");
            }
            // This mirrors the short check with "LONG". A code holding both tags would write both
            // rows.
            if (phase == "NY_LATE" &&
                (famU.IndexOf("EXR_NYLATE_LONG", StringComparison.Ordinal) >= 0 ||
                 codeU.IndexOf("EXR_NYLATE_LONG", StringComparison.Ordinal) >= 0 ||
                 codeU.IndexOf("NYLATE_LONG", StringComparison.Ordinal) >= 0))
            {
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_EXR_NYLATE_LONG_NEXT_OPEN_30_60",
                    "EXR_NYLATE_LONG_SHADOW", "FROZEN_OOS_PORTFOLIO_QA_MIRROR", 1, "NEXT_OPEN", 30, 60,
                    "EXR_NYLATE_LONG_MIRROR_OR_NATIVE_CODE",
                    "NY_LATE|EXR_NYLATE_LONG|LONG_LEG|SHADOW_ONLY|PORTFOLIO_QA");
            }

            // 7) Causal gap bridge shadows: the side comes from the current bar's features only.
            if (dpType == "FOOTPRINT_FAILURE_RESPONSE" || (f != null && f.V294ExtremeFailureSide != 0))
            {
                // When only the decision-point type triggers this block, no feature side exists
                // and the side defaults to -1.
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_GAP_PROXY_FOOTPRINT_FAILURE_RECLAIM_30_60",
                    "NO_ENTRY_GAP_CAUSAL_PROXY", "FOOTPRINT_FAILURE_RECLAIM_SIDE_NATIVE",
                    (f != null && f.V294ExtremeFailureSide != 0 ? f.V294ExtremeFailureSide : -1), "FAILED_RESPONSE_RECLAIM", 30, 60,
                    "FOOTPRINT_FAILURE_RESPONSE_PROXY_NATIVE_SIDE",
                    "GAP_FOOTPRINT_FAILURE_RECLAIM|CAUSAL_BRIDGE|NATIVE_SIDE|SHADOW_ONLY");
            }
            if (dpType == "STACKED_IMBALANCE_LAUNCH" || (f != null && f.V294StackedImbalanceSide != 0))
            {
                // The side is the stacked-imbalance side when non-zero, otherwise the bar's delta
                // sign, with zero counted as long.
                V311WriteShadowRoute(src, f, a, dpType,
                    "V311_GAP_PROXY_LAUNCH_PULLBACK_1BAR_30_60",
                    "NO_ENTRY_GAP_CAUSAL_PROXY", "LAUNCH_PULLBACK_1BAR_SIDE_NATIVE",
                    (f != null && f.V294StackedImbalanceSide != 0 ? f.V294StackedImbalanceSide : (src.Delta >= 0.0 ? 1 : -1)), "LAUNCH_PULLBACK_1BAR", 30, 60,
                    "STACKED_IMBALANCE_OR_DELTA_LAUNCH_PROXY_NATIVE_SIDE",
                    "GAP_LAUNCH_PULLBACK_1BAR|CAUSAL_BRIDGE|NATIVE_SIDE|SHADOW_ONLY");
            }
        }

        /// <summary>
        /// Builds and writes one research row for one route on one bar. The entry plan and the
        /// 120-bar outcome are computed per call, so each route gets its own entry for its model
        /// and its own stop and target.
        /// </summary>
        private void V311WriteShadowRoute(
            BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType,
            string routeId, string routeFamily, string routeStage, int side, string model,
            int stopTicks, int targetTicks, string routeReason, string routeTags)
        {
            // Routes with side 0 are dropped here. Every caller in block form passes ±1 or a
            // non-zero feature side.
            if (v307gShadowDiscoveryWriter == null || src == null || side == 0) return;
            // The row id joins bar index, side letter and route id. For example, bar 1234, side -1
            // and route X give "SD1234_S_X", which is unique per route and bar.
            string baseId = "SD" + src.BarIndex.ToString() + "_" + (side > 0 ? "L" : "S") + "_" + routeId;
            string edge = a == null ? "NO_EDGE" : (a.EdgeTag == null ? "NO_EDGE" : a.EdgeTag);
            double edgeDist = a == null ? double.NaN : a.EdgeDistanceTicks;
            AKQuoteImpactFrame qf = AKQGetQuoteImpactForSnapshot(src);

            int htf15Agree = 0;
            // Gives 1 when the route side agrees with the 15-minute higher-timeframe side, -1 when
            // it opposes, and 0 when there is no audit or that side is 0.
            if (a != null && a.Htf15Side != 0) htf15Agree = (side == a.Htf15Side ? 1 : -1);

            V304EntryPlan plan = V304ResolveEntryPlan(src, side, model);
            // The outcome is evaluated only for a triggered entry, with a 120-bar horizon, the
            // same 120 written into the row. Untriggered plans get a placeholder with outcome
            // "NOT_TRIGGERED", -1 for bar and times, and zero stress.
            V304TruthResult tr = plan.Triggered ? V304EvaluateTruthFromEntry(plan.EntryBar, plan.EntryPrice, side, 120, stopTicks, targetTicks) : new V304TruthResult { Outcome = "NOT_TRIGGERED", OutcomeBar = -1, TimeToTP = -1, TimeToSL = -1, StressR = 0.0 };
            // Counts bars from the signal bar to the entry, floored at 0, or -1 when no entry
            // triggered. An entry on bar 1236 for signal bar 1234 gives 2.
            int delayEntry = plan.Triggered ? Math.Max(0, plan.EntryBar - src.BarIndex) : -1;

            string setupFamily = f == null ? "NONE" : (f.SetupFamily == null ? "NONE" : f.SetupFamily);
            string setupCode = f == null ? "NONE" : (f.SetupCode == null ? "NONE" : f.SetupCode);

            // Group, tier, priority and dedupe window are all keyed on route id and family. A
            // route renamed so that it drops a recognised substring moves to another group.
            string portfolioGroup = V311PortfolioGroup(routeId, routeFamily);
            int portfolioTier = V311PortfolioTier(routeId, routeFamily);
            int portfolioPriority = V311PortfolioPriority(routeId, routeFamily, routeStage);
            // The collision bucket also depends on bar, side and model, while the single-position
            // bucket uses only bar and side.
            string bucket = V311CollisionBucket(src, side, portfolioGroup, model);
            string singleBucket = V311SinglePositionBucket(src, side);
            // Without a feature episode key, one is built from date, group, side and the bar index
            // divided by 5. Integer division places bars 100 through 104 in the same slot, 20.
            string episodeKey = f == null || string.IsNullOrEmpty(f.EpisodeKey) ? V225D(src.Time) + "|" + portfolioGroup + "|" + V225I(side) + "|" + V225I(src.BarIndex / 5) : f.EpisodeKey;
            int dedupeWindow = V311DedupeWindowBars(routeId, routeFamily);
            string role = V311PortfolioRole(routeId, routeFamily);

            // Each entry's position is its column, and the list is written with
            // v307gShadowDiscoveryHeaderCount, so adding, removing or reordering entries shifts
            // the row against that count.
            List<string> row = new List<string>
            {
                V225ResearchSchemaVersion,
                v225ResearchRunId,
                routeId,
                routeFamily,
                routeStage,
                baseId,
                V225I(src.BarIndex),
                V225T(src.Time),
                V225D(src.Time),
                V225I(side),
                V304SessionPhase(src.Time),
                V304Regime(a, f),
                dpType,
                V304EdgeFamily(edge),
                V304EdgeState(a),
                V225F(edgeDist),
                model,
                V225I(stopTicks),
                V225I(targetTicks),
                V225I(120),
                V225B(plan.Triggered),
                V225I(plan.EntryBar),
                V225F(plan.EntryPrice),
                plan.ExecutionTag,
                V225I(delayEntry),
                tr.Outcome,
                V225F(tr.Mfe60),
                V225F(tr.Mae60),
                V225F(tr.Mfe120),
                V225F(tr.Mae120),
                V225B(plan.Triggered && tr.Mfe120 >= targetTicks),
                V225B(plan.Triggered && tr.Mae120 >= stopTicks),
                V225I(tr.TimeToTP),
                V225I(tr.TimeToSL),
                V225F(tr.StressR),
                V225I(htf15Agree),
                V225I(V311NativeTapeSequenceSide(src, f)),
                V225F(V311NativeTapeSequenceScore(src, f)),
                V225I(V311NativeTapeHandoffSide(src, f)),
                V225F(V311NativeTapeHandoffScore(src, f)),
                V225I(src.NativeFootprint == null ? 0 : src.NativeFootprint.AbsorptionSide),
                V225F(src.NativeFootprint == null ? 0.0 : src.NativeFootprint.AbsorptionScore),
                AKQExportSetupHint(qf, edgeDist),
                V304SequenceDna(src, 5),
                setupFamily,
                setupCode,
                routeReason,
                routeTags,
                portfolioGroup,
                V225I(portfolioTier),
                V225I(portfolioPriority),
                bucket,
                singleBucket,
                episodeKey,
                V225I(dedupeWindow),
                role,
                "FALSE",
                "V311_FOCUSED_SHADOW_PORTFOLIO_QA_ONLY_NO_PRODUCTION_SIGNAL"
            };

            // The hit flags in the row are separate tests on 120-bar MFE and MAE, so a row can
            // show both the target and the stop as hit. The last two constant columns mark every
            // row as shadow data.
            V225WriteRow(v307gShadowDiscoveryWriter, row, v307gShadowDiscoveryHeaderCount, "V311_BIDIRECTIONAL_PORTFOLIO_QA_MATRIX");
            // This counts rows handed to the writer. It goes up after every V225WriteRow call that
            // returns.
            v307gShadowDiscoveryRows++;
        }

        /// <summary>
        /// Maps a route to a portfolio group label by substring checks on the upper-cased id and
        /// family. The checks run in a fixed order and the first match wins.
        /// </summary>
        private string V311PortfolioGroup(string routeId, string routeFamily)
        {
            // Nulls become "NONE", which matches none of the checks and falls through to
            // "Z_OTHER_SHADOW".
            string routeU = routeId == null ? "NONE" : routeId.ToUpperInvariant();
            string fam = routeFamily == null ? "NONE" : routeFamily.ToUpperInvariant();

            // Inside each P group, "LONG" is tested before "SHORT", so an id containing both is
            // grouped long. The X labels apply when neither appears.
            if (routeU.IndexOf("VWAP_NYOPEN", StringComparison.Ordinal) >= 0 || fam.IndexOf("VWAP_NYOPEN", StringComparison.Ordinal) >= 0)
            {
                if (routeU.IndexOf("LONG", StringComparison.Ordinal) >= 0) return "P1L_VWAP_NYOPEN_LONG";
                if (routeU.IndexOf("SHORT", StringComparison.Ordinal) >= 0) return "P1S_VWAP_NYOPEN_SHORT";
                return "P1X_VWAP_NYOPEN_SIDE_AUDIT";
            }
            if (routeU.IndexOf("NYLATE_HVN", StringComparison.Ordinal) >= 0 || fam.IndexOf("NYLATE_HVN", StringComparison.Ordinal) >= 0)
            {
                if (routeU.IndexOf("LONG", StringComparison.Ordinal) >= 0) return "P2L_NYLATE_HVN_LONG";
                if (routeU.IndexOf("SHORT", StringComparison.Ordinal) >= 0) return "P2S_NYLATE_HVN_SHORT";
                return "P2X_NYLATE_HVN_SIDE_AUDIT";
            }
            if (routeU.IndexOf("ASIA_HVN", StringComparison.Ordinal) >= 0 || fam.IndexOf("ASIA_HVN", StringComparison.Ordinal) >= 0)
            {
                // The ASIA routes are also recognised by "BUY_DIV" or "SELL_DIV". For example,
                // "V311_ASIA_HVN_LONG_FAILED_RESPONSE_OFI_BUY_DIV_40_80" maps to
                // "P3L_ASIA_HVN_OFI_LONG".
                if (routeU.IndexOf("LONG", StringComparison.Ordinal) >= 0 || routeU.IndexOf("BUY_DIV", StringComparison.Ordinal) >= 0) return "P3L_ASIA_HVN_OFI_LONG";
                if (routeU.IndexOf("SHORT", StringComparison.Ordinal) >= 0 || routeU.IndexOf("SELL_DIV", StringComparison.Ordinal) >= 0) return "P3S_ASIA_HVN_OFI_SHORT";
                return "P3X_ASIA_HVN_OFI_SIDE_AUDIT";
            }
            // DBC and EXR groups take no side suffix from the id, except that EXR short and long
            // are separate substrings.
            if (routeU.IndexOf("DBC_MP8", StringComparison.Ordinal) >= 0 || fam.IndexOf("DBC_MP8", StringComparison.Ordinal) >= 0)
            {
                return "P4_DBC_MP8_NATIVE_SIDE";
            }
            if (routeU.IndexOf("EXR_NYLATE_SHORT", StringComparison.Ordinal) >= 0 || fam.IndexOf("EXR_NYLATE_SHORT", StringComparison.Ordinal) >= 0)
            {
                return "P5S_EXR_NYLATE_SHORT";
            }
            if (routeU.IndexOf("EXR_NYLATE_LONG", StringComparison.Ordinal) >= 0 || fam.IndexOf("EXR_NYLATE_LONG", StringComparison.Ordinal) >= 0)
            {
                return "P5L_EXR_NYLATE_LONG";
            }
            if (routeU.IndexOf("TAPE_STRICT", StringComparison.Ordinal) >= 0 || fam.IndexOf("TAPE_STRICT", StringComparison.Ordinal) >= 0)
            {
                if (routeU.IndexOf("LONG", StringComparison.Ordinal) >= 0) return "P6L_TAPE_STRICT_LONG";
                if (routeU.IndexOf("SHORT", StringComparison.Ordinal) >= 0) return "P6S_TAPE_STRICT_SHORT";
                return "P6X_TAPE_STRICT_SIDE_AUDIT";
            }
            // The absorption and gap-proxy tests come after all P groups, so an id that also
            // matched an earlier substring would take that earlier group instead.
            if (routeU.IndexOf("ABS_LONG", StringComparison.Ordinal) >= 0) return "B1L_ABS_LONG_BOOSTER";
            if (routeU.IndexOf("ABS_SHORT", StringComparison.Ordinal) >= 0) return "B1S_ABS_SHORT_AUDIT";
            if (routeU.IndexOf("GAP_PROXY", StringComparison.Ordinal) >= 0 || fam.IndexOf("NO_ENTRY_GAP", StringComparison.Ordinal) >= 0)
            {
                return "R1_GAP_CAUSAL_PROXY_NATIVE_SIDE";
            }

            // Any route that matches no check lands here, and V311PortfolioTier gives it tier 99.
            return "Z_OTHER_SHADOW";
        }

        /// <summary>
        /// Recomputes the group from the same inputs and turns it into a number: 1, 2, 3, 4, 8, 9,
        /// or 99 for anything else.
        /// </summary>
        private int V311PortfolioTier(string routeId, string routeFamily)
        {
            string group = V311PortfolioGroup(routeId, routeFamily);
            // P1X is the only side-audit group given a tier. P2X, P3X and P6X fall through to 99.
            if (group == "P1S_VWAP_NYOPEN_SHORT" || group == "P1L_VWAP_NYOPEN_LONG" || group == "P1X_VWAP_NYOPEN_SIDE_AUDIT") return 1;
            if (group == "P2S_NYLATE_HVN_SHORT" || group == "P2L_NYLATE_HVN_LONG" || group == "P3S_ASIA_HVN_OFI_SHORT" || group == "P3L_ASIA_HVN_OFI_LONG") return 2;
            if (group == "P4_DBC_MP8_NATIVE_SIDE" || group == "P5S_EXR_NYLATE_SHORT" || group == "P5L_EXR_NYLATE_LONG") return 3;
            if (group == "P6S_TAPE_STRICT_SHORT" || group == "P6L_TAPE_STRICT_LONG") return 4;
            // Absorption boosters and the gap proxy get tiers 8 and 9, apart from the P-group
            // tiers 1 to 4.
            if (group == "B1L_ABS_LONG_BOOSTER" || group == "B1S_ABS_SHORT_AUDIT") return 8;
            if (group == "R1_GAP_CAUSAL_PROXY_NATIVE_SIDE") return 9;
            return 99;
        }
    }
}
