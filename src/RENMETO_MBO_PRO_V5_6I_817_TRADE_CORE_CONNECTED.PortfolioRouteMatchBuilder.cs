/*
 * Turns a bar's candidate setups into portfolio route matches and prepares the per-route feature
 * record for each one. V254GetFinalizedRouteOptions merges the setup options stored for a bar into
 * one list, with one entry per side, family and source lane. It may add an LVN acceptance option
 * taken from the feature, and it writes the merged list back into v238SetupOptionsByBar.
 * V250BuildPortfolioMatches takes the bar state, the feature and one option, and branches on the
 * option's family. Each branch checks source quality, aligned event count, score and edge,
 * timeframe, session and regime flags, then appends zero or more matches through
 * V250AddPortfolioMatch. V250BuildRouteFeature copies the feature, stamps the setup fields on it,
 * recounts aligned events, picks the edge key used for episode grouping and runs setup
 * confirmation when a bar snapshot exists.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.SuperDom;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion
#pragma warning disable 1591

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
            // V250 portfolio router.
            private List<V216QRuleMatch> V250BuildPortfolioMatches(V216QBarState state, V238ResearchFeatureSnapshot feature, V238SetupOption option)
            {
                // The result is never null; missing inputs or a zero side give an empty list, so
                // callers can iterate without checking.
                List<V216QRuleMatch> matches = new List<V216QRuleMatch>();
                if (state == null || feature == null || option == null || option.Side == 0)
                    return matches;

                // Null fields become placeholder text and everything is upper-cased, so the
                // Contains tests below ignore case. None of the placeholders contain any token
                // tested later, so a null field simply matches nothing.
                string family = (option.Family ?? "NONE").ToUpperInvariant();
                string edgeLevel = (state.EdgeLevel ?? "LVL_NONE").ToUpperInvariant();
                string edgeTf = (state.EdgeTF ?? "TF_NONE").ToUpperInvariant();
                string phase = (state.TimePhase ?? "TIME_NA").ToUpperInvariant();
                int side = option.Side;
                // The aligned true-event count and the source quality are computed once for the
                // option's side and reused by every branch.
                int aligned = V238CountAlignedTrueEvents(feature, side);
                string quality = V238ResolveAlignedSourceQuality(feature, side);
                // q2 and q3 are "at least" tests, so a Q3 source also satisfies q2.
                bool q2 = V238QualityAtLeast(quality, 2);
                bool q3 = V238QualityAtLeast(quality, 3);
                // These are substring tests, so one level or timeframe string can set several
                // flags at once.
                bool poc = edgeLevel.Contains("POC");
                bool vah = edgeLevel.Contains("VAH");
                bool lvn = edgeLevel.Contains("LVN");
                bool hvn = edgeLevel.Contains("HVN");
                string regime = (state.AuctionRegime ?? "NA").ToUpperInvariant();
                bool responsive = regime.Contains("RESPONSIVE");
                bool rotation = regime.Contains("ROTATION");
                bool trendUp = regime.Contains("TREND_UP");
                bool daily = edgeTf.Contains("DAILY");
                bool weekly = edgeTf.Contains("WEEKLY");
                bool monthly = edgeTf.Contains("MONTHLY");
                bool afterHours = phase.Contains("AFTER_HOURS");
                bool asia = phase.Contains("ASIA");
                // The London flag needs the full LONDON_PRE_NY token, not just LONDON.
                bool london = phase.Contains("LONDON_PRE_NY");
                bool nyOpen = phase.Contains("NY_OPEN");
                bool nyMid = phase.Contains("NY_MID");
                bool nyLate = phase.Contains("NY_LATE");
                bool clusterAligned = feature.ConfluenceClusterAligned;
                // Negative volume expansion is clamped to 0, so it fails every threshold and
                // prints as 0 in the suffix.
                double ve = Math.Max(0.0, state.VolumeExpansion);
                bool veAtLeast12 = ve >= V250RobustVe12;
                bool veAtLeast15 = ve >= V250RobustVe15;
                bool veAtLeast20 = ve >= 2.0;
                // The suffix records the clamped expansion in the reason text. Several branches
                // below append it, and the others use fixed reasons without it.
                string veSuffix = "|SRC_VE=" + V225F(ve);
                // In after-hours phases only EVENT_OBSERVATION_EXH carries on. Every other family
                // returns an empty list here, before its branch is reached.
                if (afterHours && family != "EVENT_OBSERVATION_EXH")
                    return matches;
                // Each family reaches exactly one branch. A family not named in the chain falls
                // through to an empty result.
                if (family == "CVD_SWEEP_DIVERGENCE")
                {
                    // CVD needs a POC or VAH edge and an aligned confluence cluster, on top of the
                    // quality, count and score gates.
                    if (q2 && aligned >= 2 && option.Score >= V355DMinProxyConfidence && (poc || vah) && clusterAligned)
                    {
                        if (asia)
                        {
                            // In Asia the match is a FREQUENCY route with the last argument false,
                            // unlike the SHADOW calls that pass true.
                            V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_5T", "FREQUENCY", "CVD_ASIA_FAST_MP5", 195, 4, "ROBUST_CVD_ASIA_FAST" + veSuffix, false);
                        }
                        else
                        {
                            // Outside Asia, a VAH edge picks the VAH key. A POC-only edge gets the
                            // broad cluster key.
                            V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_5T", "SHADOW", vah ? "CVD_VAH_NONASIA_SHADOW" : "CVD_CLUSTER_BROAD_SHADOW", 105, 14, "CVD_NONASIA_DIAGNOSTIC" + veSuffix, true);
                        }
                    }
                }
                else if (family == "DELTA_LADDER_EDGE_CONTINUATION")
                {
                    // DLC admits Q3 options scoring at least 62, outside NY late, on either side.
                    // The else-if chain below yields exactly one match per admitted option.
                    if (q3 && option.Score >= 62.0 && !nyLate)
                    {
                        // Longs with expansion at the 1.5 threshold take the QUALITY route first.
                        // Shorts, and longs below it, fall to the shadow tests.
                        if (side > 0 && veAtLeast15)
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "EDGE_RECLAIM_HALFBACK", "QUALITY", "DLC_LONG_VE15_HB", 370, 16, "ROBUST_DLC_LONG_VE15" + veSuffix, false);
                        }
                        else if (nyOpen && veAtLeast12)
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "EDGE_RECLAIM_HALFBACK", "SHADOW", "DLC_NYOPEN_VE12_SHADOW", 305, 16, "DLC_NYOPEN_OVERLAP_DIAGNOSTIC" + veSuffix, true);
                        }
                        else if (veAtLeast20)
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "EDGE_RECLAIM_HALFBACK", "SHADOW", "DLC_VE20_SHADOW", 305, 16, "DLC_VE20_RESIDUAL_DIAGNOSTIC" + veSuffix, true);
                        }
                        else
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "EDGE_RECLAIM_HALFBACK", "SHADOW", "DLC_V249_BROAD_SHADOW", 305, 16, "DLC_RECENT_REGIME_DIAGNOSTIC" + veSuffix, true);
                        }
                    }
                }
                else if (family == "DELTA_BAR_EDGE_CONTINUATION")
                {
                    // The score must pass V355DMinProxyConfidence and also be at least 90, unless
                    // the edge is POC or LVN.
                    if (q3 && aligned >= 2 && option.Score >= V355DMinProxyConfidence && (option.Score >= 90.0 || poc || lvn))
                    {
                        // Only an LVN edge outside Asia and outside monthly timeframes gets the
                        // FREQUENCY route.
                        if (!asia && !monthly && lvn)
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_5T", "FREQUENCY", "DBC_LVN_MP5", 185, 14, "ROBUST_DBC_LVN" + veSuffix, false);
                        }
                        else
                        {
                            // The ternary sets priority: Asia or monthly, then cluster, daily,
                            // short side, NY mid, then remainder. For example, a daily short with
                            // no aligned cluster gets DBC_DAILY_V249_SHADOW, because daily is
                            // tested before side.
                            string routeKey = (asia || monthly) ? "DBC_ASIA_MONTHLY_SHADOW" : clusterAligned ? "DBC_CLUSTER_V249_SHADOW" : daily ? "DBC_DAILY_V249_SHADOW" : side < 0 ? "DBC_SHORT_V249_SHADOW" : nyMid ? "DBC_NYMID_V249_SHADOW" : "DBC_CORE_REMAINDER_SHADOW";
                            V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_5T", "SHADOW", routeKey, 105, 14, "DBC_RECENT_REGIME_DIAGNOSTIC" + veSuffix, true);
                        }
                        // This MP8 shadow is added for every admitted DBC option, so each one
                        // yields two matches.
                        V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_8T", "SHADOW", "DBC_MP8_SHADOW", 100, 14, "DBC_MP8_RESEARCH_ONLY" + veSuffix, true);
                    }
                }
                else if (family == "DIAGONAL_IMBALANCE_PULLBACK")
                {
                    // Diagonal imbalance routes only longs.
                    if (q3 && option.Score >= 62.0 && side > 0)
                    {
                        // Expansion of at least 2.0 sends the long to the QUALITY route, passing
                        // false as the last argument. Anything lower becomes a shadow row.
                        if (veAtLeast20)
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "EDGE_RECLAIM_HALFBACK", "QUALITY", "IMR_LONG_VE20_FAST_HB", 380, 6, "ROBUST_IMR_LONG_VE20_FAST" + veSuffix, false);
                        }
                        else
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "EDGE_RECLAIM_HALFBACK", "SHADOW", "IMR_LONG_V249_SHADOW", 305, 16, "IMR_RECENT_REGIME_DIAGNOSTIC" + veSuffix, true);
                        }
                    }
                }
                else if (family == "DELTA_STRUCTURE_PULLBACK")
                {
                    if (q3 && option.Score >= V354StructureConfirm)
                    {
                        // Every admitted DSP option gets one shadow row, keyed by whether the edge
                        // is LVN.
                        V250AddPortfolioMatch(matches, state, feature, option, "EDGE_RECLAIM_HALFBACK", "SHADOW", lvn ? "DSP_LVN_V249_SHADOW" : "DSP_NONWEEKLY_V249_SHADOW", 305, 16, "DSP_RECENT_REGIME_DIAGNOSTIC" + veSuffix, true);
                        // A second row is added for LVN edges in London or NY late. Its reason
                        // carries no expansion suffix.
                        if (lvn && (london || nyLate))
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "EDGE_RECLAIM_HALFBACK", "SHADOW", "DSP_LVN_LONDON_NYLATE_HB_SHADOW", 346, 16, "V256_DSP_LVN_LONDON_OR_NYLATE", true);
                        }
                    }
                }
                else if (family == "IMBALANCE_CONTINUATION_CORE")
                {
                    // Imbalance continuation uses Q2 gates but only longs produce a row.
                    if (q2 && aligned >= 2 && option.Score >= V355DMinProxyConfidence)
                    {
                        if (side > 0)
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_5T", "SHADOW", "IMC_LONG_V249_SHADOW", 305, 14, "IMC_RECENT_REGIME_DIAGNOSTIC" + veSuffix, true);
                        }
                    }
                }
                else if (family == "LADDER_IMBALANCE_CONTINUATION")
                {
                    // Ladder imbalance has the same gates as above but no side filter.
                    if (q2 && aligned >= 2 && option.Score >= V355DMinProxyConfidence)
                        V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_5T", "SHADOW", "LIC_V249_SHADOW", 305, 14, "LIC_RECENT_REGIME_DIAGNOSTIC" + veSuffix, true);
                }
                else if (family == "TRUE_ABSORPTION_SWEEP_RECLAIM")
                {
                    // Absorption sweep reclaim admits only longs at Q2 with two or more aligned
                    // events.
                    if (q2 && aligned >= 2 && option.Score >= V355DMinProxyConfidence)
                    {
                        if (side > 0)
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_5T", "SHADOW", "TAS_LONG_V249_SHADOW", 305, 14, "TAS_RECENT_REGIME_DIAGNOSTIC" + veSuffix, true);
                        }
                    }
                }
                else if (family == "EVENT_OBSERVATION_EXH")
                {
                    // EHR branch: daily/weekly/monthly VWAP +/-1 band targets at Q2 quality,
                    // score [70,80); writes shadow rows for every route.
                    bool _ehr_dominant_exh = string.Equals((feature.DominantEventCode ?? "").ToUpperInvariant(), "EXH", StringComparison.Ordinal);
                    // The dominant event must be an EXH on the same side as the option.
                    bool _ehr_dominant_side_match = (feature.DominantEventSide == side);
                    // This is an exact string match, so only a quality text equal to
                    // Q2_TRUE_ALIGNED passes, not a higher one.
                    bool _ehr_quality_q2 = string.Equals(quality, "Q2_TRUE_ALIGNED", StringComparison.Ordinal);
                    // The lower bound is V354StrongDefense and the upper bound of 80 is exclusive.
                    bool _ehr_score_range = (option.Score >= V354StrongDefense && option.Score < 80.0);
                    // The edge tag is passed as both arguments. The returned Tf, Level, State and
                    // Band drive the tests and keys below.
                    V271EdgeIdentity _ehr_id = V271ClassifyEdge(state.EdgeTag, state.EdgeTag);
                    BarOfSnapshot _ehr_snap = V301GetSnapshot(state.BarIndex);
                    // This is the distance in ticks between the bar snapshot and the state's edge
                    // price. The band test allows up to 20.
                    int _ehr_dist_ticks = V272RangeDistanceTicks(_ehr_snap, state.EdgePrice);
                    // All five parts must hold: rotation regime, a daily, weekly or monthly
                    // timeframe, a VWAP U1 or L1 level, a naked untested state, and a distance
                    // within 20 ticks.
                    bool _ehr_band_match = (rotation
                        && (_ehr_id.Tf == "TF_DAILY" || _ehr_id.Tf == "TF_WEEKLY" || _ehr_id.Tf == "TF_MONTHLY")
                        && (_ehr_id.Level == "LVL_VWAP_U1" || _ehr_id.Level == "LVL_VWAP_L1")
                        && _ehr_id.State == "STATE_NAKED_UNTESTED"
                        && _ehr_dist_ticks <= 20);
                    if (_ehr_dominant_exh
                        && _ehr_dominant_side_match
                        && _ehr_quality_q2
                        && aligned >= 1
                        && _ehr_score_range
                        && _ehr_band_match)
                    {
                        // Because the band test limits Tf to three values, "M" can only mean
                        // TF_MONTHLY.
                        string _ehr_target_key = _ehr_id.Tf == "TF_DAILY" ? "D" : (_ehr_id.Tf == "TF_WEEKLY" ? "W" : "M");
                        // EXACT wins over NEAR when the code contains both. A null code or one
                        // containing neither gives FAR.
                        string _ehr_rung_tag = (option.Code ?? "").Contains("EXACT") ? "EXACT" : ((option.Code ?? "").Contains("NEAR") ? "NEAR" : "FAR");
                        // An admitted option yields five matches, one per route.
                        string[] _ehr_routes = new string[] { "HB", "BRT", "MP3", "MP5", "MP8" };
                        foreach (string _ehr_route in _ehr_routes)
                        {
                            // Each short route name maps to its route family. Anything not HB,
                            // BRT, MP3 or MP5 maps to the 8-tick micro pullback.
                            string _ehr_route_family = (_ehr_route == "HB")
                                ? "EDGE_RECLAIM_HALFBACK"
                                : ((_ehr_route == "BRT")
                                    ? "BREAK_RETEST_CONFIRM_NEXT_OPEN"
                                    : ((_ehr_route == "MP3") ? "MICRO_PULLBACK_3T" : ((_ehr_route == "MP5") ? "MICRO_PULLBACK_5T" : "MICRO_PULLBACK_8T")));
                            // HB passes 16, BRT 12 and the micro pullbacks 10 in this argument
                            // position.
                            int _ehr_stop = (_ehr_route == "HB") ? 16 : ((_ehr_route == "BRT") ? 12 : 10);
                            // For example, a daily edge, a code containing NEAR and route MP5
                            // build the key EHR_D_NEAR_MP5_SHADOW. The reason adds the edge band.
                            V250AddPortfolioMatch(matches, state, feature, option,
                                _ehr_route_family, "SHADOW",
                                "EHR_" + _ehr_target_key + "_" + _ehr_rung_tag + "_" + _ehr_route + "_SHADOW",
                                352, _ehr_stop,
                                "V272_EHR_" + _ehr_target_key + "_" + _ehr_id.Band + "_" + _ehr_rung_tag + "_Q2_S70_79", true);
                        }
                    }
                }
                else if (family == "EXHAUSTION_EDGE_REVERSAL")
                {
                    // Exhaustion reversal produces a row only for Q3 shorts in the NY late phase.
                    if (q3 && aligned >= 2 && option.Score >= V355DMinProxyConfidence && nyLate && side < 0)
                    {
                        V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_5T", "SHADOW", "EXR_NYLATE_SHORT_V249_SHADOW", 105, 14, "V256_EXR_ONLY_NYLATE_SHORT_LONG_HISTORY_SURVIVOR" + veSuffix, true);
                    }
                }
                else if (family == "IAU_FLAT_KIJUN_REACTION")
                {
                    // The Kijun row needs a first touch of the nearest level. There is no side or
                    // session filter.
                    if (q2 && aligned >= 1 && feature.V252NearestLevelFirstTouch)
                    {
                        string levelType = (feature.V252NearestLevelType ?? "").ToUpperInvariant();
                        if (levelType.Contains("KIJUN"))
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "BREAK_RETEST_CONFIRM_NEXT_OPEN", "SHADOW", "IAU_KIJUN_BRT_NEXT_SHADOW", 342, 12, "V256_KIJUN_FIRST_TOUCH_BREAK_RETEST_BENCHMARK", true);
                        }
                    }
                }
                else if (family == "IAU_M1M2_FIRST_TOUCH" || family == "IAU_LEVEL_FIRST_TOUCH")
                {
                    string levelType = (feature.V252NearestLevelType ?? "").ToUpperInvariant();
                    // The level-type match is a substring test for M1 or M2, limited to shorts in
                    // London or NY late.
                    if (q2 && aligned >= 1 && feature.V252NearestLevelFirstTouch && (levelType.Contains("M1") || levelType.Contains("M2")) && side < 0 && (london || nyLate))
                    {
                        V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_8T", "SHADOW", "IAU_M1M2_MP8_SHORT_LONDON_NYLATE_SHADOW", 338, 14, "V256_M1M2_SHORT_LONDON_NYLATE_MP8", true);
                    }
                }
                else if (family == "IAU_BOX52_BREAK_RETEST")
                {
                    // Box break-retest admits only longs in a trend-up regime.
                    bool boxRoute = (side > 0 && trendUp);
                    if (q2 && aligned >= 1 && boxRoute && (weekly || lvn))
                    {
                        // The combined row is always written, and exactly one of the two rows
                        // below joins it. An LVN edge adds the LVN row, while a weekly edge
                        // without LVN adds the weekly-only row.
                        V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_8T", "SHADOW", "IAU_BOX52_MP8_LONG_TREND_UP_WEEKLY_SHADOW", 332, 12, "V256_BOX52_COMBINED_BENCHMARK", true);
                        if (lvn)
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_8T", "SHADOW", "IAU_BOX52_MP8_LONG_TREND_UP_LVN_SHADOW", 344, 12, "V256_BOX52_LONG_TREND_UP_LVN", true);
                        }
                        if (weekly && !lvn)
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_8T", "SHADOW", "IAU_BOX52_MP8_LONG_TREND_UP_WEEKLY_ONLY_SHADOW", 342, 12, "V256_BOX52_LONG_TREND_UP_WEEKLY_ONLY", true);
                        }
                    }
                }
                else if (family == "TAE_N_PHASE1_CONTINUATION")
                {
                }
                else if (family == "TAE_T52_EDGE_REACTION")
                {
                    // T52 needs the window flag, a short side, an HVN edge and a responsive
                    // regime.
                    if (q2 && aligned >= 1 && feature.V252T52Window && side < 0 && hvn && responsive)
                    {
                        V250AddPortfolioMatch(matches, state, feature, option, "EDGE_RECLAIM_HALFBACK", "SHADOW", "TAE_T52_SHORT_HVN_RESPONSIVE_HB_SHADOW", 330, 12, "V256_T52_SHORT_HVN_RESPONSIVE", true);
                    }
                }
                else if (family == "VWAP_2SIGMA_REVERSION")
                {
                }
                else if (family == "BREAK_RETEST_DELTA_CONFIRM")
                {
                    // Trend alignment compares the portfolio trend side with the option side.
                    bool trendAligned = (V250PortfolioTrendSide(state) == side);
                    // The two tests below are independent, so one option can yield zero, one or
                    // two rows.
                    if (q2 && aligned >= 1 && responsive)
                    {
                        V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_3T", "SHADOW", "PDF_BREAK_RETEST_RESPONSIVE_MP3_SHADOW", 344, 10, "V256_BREAK_RETEST_RESPONSIVE_ONLY", true);
                    }
                    // The trend-aligned row is refused in rotation regimes even when the trend
                    // agrees.
                    if (q2 && aligned >= 1 && trendAligned && !rotation)
                    {
                        V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_3T", "SHADOW", "PDF_BREAK_RETEST_TREND_ALIGNED_MP3_SHADOW", 338, 10, "V256_BREAK_RETEST_TREND_ALIGNED_NON_ROTATION", true);
                    }
                }
                else if (family == "OPENING_DRIVE_PULLBACK")
                {
                    // Both opening-drive rows are long-only and independent. An HVN edge in a
                    // trend-up regime yields both.
                    if (q2 && aligned >= 1 && side > 0 && hvn)
                    {
                        V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_8T", "SHADOW", "PDF_OPEN_DRIVE_HVN_LONG_MP8_SHADOW", 336, 10, "V256_OPENING_DRIVE_LONG_HVN", true);
                    }
                    if (q2 && aligned >= 1 && side > 0 && trendUp)
                    {
                        V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_8T", "SHADOW", "PDF_OPEN_DRIVE_TRENDUP_LONG_MP8_SHADOW", 332, 10, "V256_OPENING_DRIVE_LONG_TREND_UP", true);
                    }
                }
                else if (family == "LVN_ACCEPTANCE_CONTINUATION")
                {
                    string edgeState = (state.EdgeState ?? "STATE_NA").ToUpperInvariant();
                    // Acceptance must point the option's way: ACCEPT_ABOVE for longs, ACCEPT_BELOW
                    // for shorts.
                    bool acceptanceAligned = (side > 0 ? edgeState.Contains("ACCEPT_ABOVE") : edgeState.Contains("ACCEPT_BELOW"));
                    // Alternatively, the feature's LVN continuation side must equal the option
                    // side with a score of at least V354StrongDefense.
                    bool featureAligned = (feature.V252LvnContinuationSide == side && feature.V252LvnContinuationScore >= V354StrongDefense);
                    if (q2 && aligned >= 1 && lvn && (acceptanceAligned || featureAligned))
                    {
                        V250AddPortfolioMatch(matches, state, feature, option, "EDGE_RECLAIM_HALFBACK", "SHADOW", "PDF_LVN_ACCEPT_HB_SHADOW", 336, 14, "V256_LVN_ACCEPTANCE_BENCHMARK", true);
                        // An extra row is added for shorts accepted below on a retouch (not the
                        // first touch) during Asia or NY late.
                        if (side < 0 && edgeState.Contains("ACCEPT_BELOW") && !state.FirstTouch && (asia || nyLate))
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "EDGE_RECLAIM_HALFBACK", "SHADOW", "PDF_LVN_ACCEPT_BELOW_ASIA_NYLATE_HB_SHADOW", 348, 14, "V256_LVN_ACCEPT_BELOW_NOT_FIRST_ASIA_OR_NYLATE", true);
                        }
                    }
                }
                else if (family == "OFI_PROXY_BREAKOUT")
                {
                    // First OFI test: longs only, in a rotation regime, on a first touch, during
                    // London or NY open.
                    if (q2 && aligned >= 1 && side > 0 && rotation && state.FirstTouch && (london || nyOpen))
                    {
                        V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_5T", "SHADOW", "OFI_PROXY_ROTATION_FT_LONG_MP5_SHADOW", 330, 10, "V256_OFI_PROXY_LONG_ROTATION_FIRST_TOUCH_LONDON_OR_NYOPEN", true);
                    }
                    // This second test ignores side and session and needs Q3 with three or more
                    // aligned events, so both rows can be written.
                    if (q3 && aligned >= 3)
                    {
                        V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_5T", "SHADOW", "OFI_PROXY_Q3_STACK_MP5_SHADOW", 334, 10, "V256_OFI_PROXY_Q3_MULTI_EVENT_STACK", true);
                    }
                }
                else if (family == "CANONICAL_CONFLUENCE")
                {
                    // The aligned count must be at least 2 even if V250MinimumTrueEvents is set
                    // lower.
                    if (feature.ConfluenceEligible && q2 && aligned >= Math.Max(2, V250MinimumTrueEvents))
                    {
                        // Only the exact text CONTINUATION takes the MP5 route. Any other kind,
                        // null included, takes the reversal halfback.
                        if (string.Equals(feature.ConfluenceKind, "CONTINUATION", StringComparison.Ordinal))
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "MICRO_PULLBACK_5T", "SHADOW", "CONF_CONT_MP5_SHADOW", 120, 14, "CANONICAL_CONFLUENCE_CONTINUATION_RESEARCH_ONLY", true);
                        }
                        else
                        {
                            V250AddPortfolioMatch(matches, state, feature, option, "EDGE_RECLAIM_HALFBACK", "SHADOW", "CONF_REV_HB_SHADOW", 80, 16, "CANONICAL_CONFLUENCE_REVERSAL_RESEARCH_ONLY", true);
                        }
                    }
                }

                return matches;
            }

            /// <summary>
            /// The state must be non-null, since its fields are read without a check. The option
            /// may be null, which gives NONE, zero side and zero score.
            /// </summary>
            private V238ResearchFeatureSnapshot V250BuildRouteFeature(V216QBarState state, V238ResearchFeatureSnapshot source, V238SetupOption option, string lane, out string episodeKey)
            {
                // All writes below go to the Clone result or to a new snapshot, not to the object
                // passed as source.
                V238ResearchFeatureSnapshot feature = source == null ? new V238ResearchFeatureSnapshot() : source.Clone();
                // Family is copied as is, even if null. The episode key below uses NONE in that
                // case instead.
                feature.SetupFamily = option == null ? "NONE" : option.Family;
                feature.SetupCode = option == null ? "NONE" : option.Code;
                feature.SetupSide = option == null ? 0 : option.Side;
                feature.SetupScore = option == null ? 0.0 : option.Score;
                feature.SetupReason = option == null ? "NONE" : option.Reason;
                feature.SetupLane = lane ?? "V250_ROUTE";
                int side = option == null ? 0 : option.Side;
                // The aligned counts are recomputed for the option side on this copy. The total is
                // true plus proxy events.
                feature.AlignedTrueEventCount = V238CountAlignedTrueEvents(feature, side);
                feature.AlignedProxyEventCount = V238CountAlignedProxyEvents(feature, side);
                feature.AlignedEventCount = feature.AlignedTrueEventCount + feature.AlignedProxyEventCount;
                feature.AlignedSourceQuality = V238ResolveAlignedSourceQuality(feature, side);
                int ageBars;
                // The edge tag is the default grouping key for the episode.
                string edgeKey = state.EdgeTag ?? "NO_EDGE";
                string setupFamily = option == null ? "NONE" : option.Family ?? "NONE";
                string familyUp = setupFamily.ToUpperInvariant();
                // IAU families group by the nearest level id and TAE families by the nearest
                // anchor id, when set and not NONE. Opening drive groups by a fixed opening-range
                // key.
                if (familyUp.StartsWith("IAU_", StringComparison.Ordinal) && !string.IsNullOrEmpty(feature.V252NearestLevelId) && feature.V252NearestLevelId != "NONE")
                    edgeKey = feature.V252NearestLevelId;
                else if (familyUp.StartsWith("TAE_", StringComparison.Ordinal) && !string.IsNullOrEmpty(feature.V252NearestAnchorId) && feature.V252NearestAnchorId != "NONE")
                    edgeKey = feature.V252NearestAnchorId;
                else if (familyUp == "OPENING_DRIVE_PULLBACK")
                    edgeKey = "OPENING_RANGE";
                // The episode key combines bar, side, family and edge key. ageBars comes back
                // through the out parameter.
                episodeKey = V238BuildEpisodeKey(state.BarIndex, side, setupFamily, edgeKey, out ageBars);
                feature.EpisodeKey = episodeKey;
                feature.EpisodeAgeBars = ageBars;
                BarOfSnapshot snap = V301GetSnapshot(state.BarIndex);
                // Confirmation runs only when a snapshot exists for the bar. Otherwise those
                // fields keep their cloned values.
                if (snap != null)
                {
                    V238EvaluateSetupConfirmation(snap, feature);
                }
                // The lane is set again after confirmation, so the returned lane is the caller's
                // lane, or V250_ROUTE when none is given.
                feature.SetupLane = lane ?? "V250_ROUTE";
                return feature;
            }

            private List<V238SetupOption> V254GetFinalizedRouteOptions(int barIndex, V238ResearchFeatureSnapshot feature)
            {
                List<V238SetupOption> merged = new List<V238SetupOption>();
                // Adds each non-null option to merged, keyed by side, family and source lane with
                // ordinal comparison.
                Action<List<V238SetupOption>> addOptions = delegate(List<V238SetupOption> source)
                {
                    if (source == null) return;
                    foreach (V238SetupOption option in source.Where(x => x != null))
                    {
                        V238SetupOption existing = merged.FirstOrDefault(x => x.Side == option.Side
                            && string.Equals(x.Family, option.Family, StringComparison.Ordinal)
                            && string.Equals(x.SourceLane, option.SourceLane, StringComparison.Ordinal));
                        // A first-seen option is stored as a clone, so later score updates do not
                        // touch the lists it came from.
                        if (existing == null)
                            merged.Add(option.Clone());
                        else if (option.Score > existing.Score)
                        {
                            // A strictly higher score replaces Score, Code and Reason while
                            // keeping the first entry's other fields. For example, a base score of
                            // 70 and an additive score of 75 under the same key leave 75 with the
                            // additive code. Ties keep the earlier entry.
                            existing.Score = option.Score;
                            existing.Code = option.Code;
                            existing.Reason = option.Reason;
                        }
                    }
                };
                // The order base, additive, then v238 decides which entry wins ties. A missing bar
                // leaves stored null, which addOptions ignores.
                List<V238SetupOption> stored;
                v254BaseSetupOptionsByBar.TryGetValue(barIndex, out stored);
                addOptions(stored);
                v254AdditiveSetupOptionsByBar.TryGetValue(barIndex, out stored);
                addOptions(stored);
                v238SetupOptionsByBar.TryGetValue(barIndex, out stored);
                addOptions(stored);
                // An LVN acceptance option is synthesized only when the feature has a continuation
                // side and no option of that family and side exists yet, from any lane.
                if (feature != null && feature.V252LvnContinuationSide != 0 && !merged.Any(x => x.Family == "LVN_ACCEPTANCE_CONTINUATION" && x.Side == feature.V252LvnContinuationSide))
                {
                    merged.Add(new V238SetupOption { Family = "LVN_ACCEPTANCE_CONTINUATION", Code = "LAC",
                        Side = feature.V252LvnContinuationSide, Score = feature.V252LvnContinuationScore,
                        Reason = "V254_FINALIZED_FEATURE_LVN_ACCEPTANCE", SourceLane = "ADDITIVE" });
                }
                // The bar's v238 list is replaced with clones of the merged set. A later call
                // re-merges them without change, because equal scores never overwrite, and edits
                // to the returned list do not reach the stored one.
                v238SetupOptionsByBar[barIndex] = merged.Select(x => x.Clone()).ToList();
                return merged;
            }
    }
}
#pragma warning restore 1591
