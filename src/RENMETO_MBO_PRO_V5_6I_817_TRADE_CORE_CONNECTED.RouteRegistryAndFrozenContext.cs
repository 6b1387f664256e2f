/*
 * Defines a per-bar context record of market-profile, VWAP, value-migration and volume-impact
 * readings, and a static table of route specifications keyed by route code. A hand-written list of
 * routes is extended by routes generated for the EVENT_OBSERVATION_EXH family, and all of them are
 * loaded into an ordinal-keyed dictionary. Each spec can be turned into one colon-separated line.
 * Those lines, sorted by code, are either listed after filtering on the shadow flag, or joined and
 * hashed into a 16-digit hex fingerprint. Barring hash collisions, the fingerprint differs
 * whenever any field that appears in that text changes.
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
        /// <summary>
        /// Plain holder of one bar's context. The string fields start at placeholder text such as
        /// "NA", "NO_TRADE", "NORMAL" or "HTF15_NA", so a field that nothing assigns still formats
        /// as readable text rather than null. The numeric and bool fields start at 0 and false.
        /// Price levels are held as text: POC, VAH and VAL for day, week and month, and the VWAP
        /// with its bands. This lets "NA" stand for a level that is not available.
        /// </summary>
        private sealed class V251FrozenBarContext
        {
            /// <summary>
            /// Core and StrongestEdge start null and stay null unless assigned, so readers must
            /// check them before dereferencing.
            /// </summary>
            public UnifiedMarketContext Core;
            public EdgeRuntimeInfo StrongestEdge;
            public bool Htf15Ready;
            public int Htf15Side;
            public double Htf15Score;
            public string Htf15Structure = "HTF15_NA";
            public string AuctionRegime = "NA";
            public string Acceptance = "NA";
            public string Inventory = "NA";
            public string Initiative = "NA";
            public string TradeBias = "NO_TRADE";
            public string DayValueMigration = "NA";
            public string WeekValueMigration = "NA";
            public string MonthValueMigration = "NA";
            public string VolumeImpactTag = "NORMAL";
            public double VolumeImpactScore;
            public int VolumeImpactDirection;
            public bool VolumeImpactContinuation;
            public bool VolumeImpactReversalRisk;
            public string DayPoc = "NA";
            public string DayVah = "NA";
            public string DayVal = "NA";
            public string WeekPoc = "NA";
            public string WeekVah = "NA";
            public string WeekVal = "NA";
            public string MonthPoc = "NA";
            public string MonthVah = "NA";
            public string MonthVal = "NA";
            public string DayVwap = "NA";
            public string DayVwapUpper1 = "NA";
            public string DayVwapLower1 = "NA";
            public string DayVwapUpper2 = "NA";
            public string DayVwapLower2 = "NA";
            public string WeekVwap = "NA";
            public string WeekVwapUpper1 = "NA";
            public string WeekVwapLower1 = "NA";
            public string MonthVwap = "NA";
            public string MonthVwapUpper1 = "NA";
            public string MonthVwapLower1 = "NA";
        }

        /// <summary>
        /// Builds the lookup from route code to spec. Entries are stored through the indexer, so a
        /// later spec whose code is already present replaces the earlier one instead of throwing,
        /// and the last definition of a code wins. Lookups compare codes ordinally, which is
        /// case-sensitive and independent of culture.
        /// </summary>
        private static Dictionary<string, V251RouteSpec> V251BuildRouteRegistry()
        {
            // Each row passes the route code first, then family, entry model, tier text, two
            // integers and a bool flag. Some rows add a direction restriction such as LONG_ONLY or
            // SHORT_ONLY; rows without it rely on whatever default V251Route applies.
            List<V251RouteSpec> routes = new List<V251RouteSpec>
            {
                V251Route("CVD_ASIA_FAST_MP5", "CVD_SWEEP_DIVERGENCE", "MICRO_PULLBACK_5T", "FREQUENCY", 195, 4, false),
                V251Route("CVD_VAH_NONASIA_SHADOW", "CVD_SWEEP_DIVERGENCE", "MICRO_PULLBACK_5T", "SHADOW", 105, 14, true),
                V251Route("CVD_CLUSTER_BROAD_SHADOW", "CVD_SWEEP_DIVERGENCE", "MICRO_PULLBACK_5T", "SHADOW", 105, 14, true),
                V251Route("DLC_LONG_VE15_HB", "DELTA_LADDER_EDGE_CONTINUATION", "EDGE_RECLAIM_HALFBACK", "QUALITY", 370, 16, false, "LONG_ONLY"),
                V251Route("DLC_NYOPEN_VE12_SHADOW", "DELTA_LADDER_EDGE_CONTINUATION", "EDGE_RECLAIM_HALFBACK", "SHADOW", 305, 16, true),
                V251Route("DLC_VE20_SHADOW", "DELTA_LADDER_EDGE_CONTINUATION", "EDGE_RECLAIM_HALFBACK", "SHADOW", 305, 16, true),
                V251Route("DLC_V249_BROAD_SHADOW", "DELTA_LADDER_EDGE_CONTINUATION", "EDGE_RECLAIM_HALFBACK", "SHADOW", 305, 16, true),
                V251Route("DBC_LVN_MP5", "DELTA_BAR_EDGE_CONTINUATION", "MICRO_PULLBACK_5T", "FREQUENCY", 185, 14, false),
                V251Route("DBC_ASIA_MONTHLY_SHADOW", "DELTA_BAR_EDGE_CONTINUATION", "MICRO_PULLBACK_5T", "SHADOW", 105, 14, true),
                V251Route("DBC_CLUSTER_V249_SHADOW", "DELTA_BAR_EDGE_CONTINUATION", "MICRO_PULLBACK_5T", "SHADOW", 105, 14, true),
                V251Route("DBC_DAILY_V249_SHADOW", "DELTA_BAR_EDGE_CONTINUATION", "MICRO_PULLBACK_5T", "SHADOW", 105, 14, true),
                V251Route("DBC_SHORT_V249_SHADOW", "DELTA_BAR_EDGE_CONTINUATION", "MICRO_PULLBACK_5T", "SHADOW", 105, 14, true, "SHORT_ONLY"),
                V251Route("DBC_NYMID_V249_SHADOW", "DELTA_BAR_EDGE_CONTINUATION", "MICRO_PULLBACK_5T", "SHADOW", 105, 14, true),
                V251Route("DBC_CORE_REMAINDER_SHADOW", "DELTA_BAR_EDGE_CONTINUATION", "MICRO_PULLBACK_5T", "SHADOW", 105, 14, true),
                V251Route("DBC_MP8_SHADOW", "DELTA_BAR_EDGE_CONTINUATION", "MICRO_PULLBACK_8T", "SHADOW", 100, 14, true),
                V251Route("IMR_LONG_VE20_FAST_HB", "DIAGONAL_IMBALANCE_PULLBACK", "EDGE_RECLAIM_HALFBACK", "QUALITY", 380, 6, false, "LONG_ONLY"),
                V251Route("IMR_LONG_V249_SHADOW", "DIAGONAL_IMBALANCE_PULLBACK", "EDGE_RECLAIM_HALFBACK", "SHADOW", 305, 16, true, "LONG_ONLY"),
                V251Route("DSP_LVN_V249_SHADOW", "DELTA_STRUCTURE_PULLBACK", "EDGE_RECLAIM_HALFBACK", "SHADOW", 305, 16, true),
                V251Route("DSP_NONWEEKLY_V249_SHADOW", "DELTA_STRUCTURE_PULLBACK", "EDGE_RECLAIM_HALFBACK", "SHADOW", 305, 16, true),
                V251Route("DSP_LVN_LONDON_NYLATE_HB_SHADOW", "DELTA_STRUCTURE_PULLBACK", "EDGE_RECLAIM_HALFBACK", "SHADOW", 346, 16, true),
                V251Route("IMC_LONG_V249_SHADOW", "IMBALANCE_CONTINUATION_CORE", "MICRO_PULLBACK_5T", "SHADOW", 305, 14, true, "LONG_ONLY"),
                V251Route("LIC_V249_SHADOW", "LADDER_IMBALANCE_CONTINUATION", "MICRO_PULLBACK_5T", "SHADOW", 305, 14, true),
                V251Route("TAS_LONG_V249_SHADOW", "TRUE_ABSORPTION_SWEEP_RECLAIM", "MICRO_PULLBACK_5T", "SHADOW", 305, 14, true, "LONG_ONLY"),
                V251Route("EXR_NYLATE_SHORT_V249_SHADOW", "EXHAUSTION_EDGE_REVERSAL", "MICRO_PULLBACK_5T", "SHADOW", 105, 14, true, "SHORT_ONLY"),
                V251Route("IAU_KIJUN_BRT_NEXT_SHADOW", "IAU_FLAT_KIJUN_REACTION", "BREAK_RETEST_CONFIRM_NEXT_OPEN", "SHADOW", 342, 12, true),
                V251Route("IAU_M1M2_MP8_SHORT_LONDON_NYLATE_SHADOW", "IAU_M1M2_FIRST_TOUCH", "MICRO_PULLBACK_8T", "SHADOW", 338, 14, true, "SHORT_ONLY"),
                V251Route("IAU_BOX52_MP8_LONG_TREND_UP_WEEKLY_SHADOW", "IAU_BOX52_BREAK_RETEST", "MICRO_PULLBACK_8T", "SHADOW", 332, 12, true, "LONG_ONLY"),
                V251Route("IAU_BOX52_MP8_LONG_TREND_UP_LVN_SHADOW", "IAU_BOX52_BREAK_RETEST", "MICRO_PULLBACK_8T", "SHADOW", 344, 12, true, "LONG_ONLY"),
                V251Route("IAU_BOX52_MP8_LONG_TREND_UP_WEEKLY_ONLY_SHADOW", "IAU_BOX52_BREAK_RETEST", "MICRO_PULLBACK_8T", "SHADOW", 342, 12, true, "LONG_ONLY"),
                V251Route("TAE_T52_SHORT_HVN_RESPONSIVE_HB_SHADOW", "TAE_T52_EDGE_REACTION", "EDGE_RECLAIM_HALFBACK", "SHADOW", 330, 12, true, "SHORT_ONLY"),
                V251Route("PDF_BREAK_RETEST_RESPONSIVE_MP3_SHADOW", "BREAK_RETEST_DELTA_CONFIRM", "MICRO_PULLBACK_3T", "SHADOW", 344, 10, true),
                V251Route("PDF_BREAK_RETEST_TREND_ALIGNED_MP3_SHADOW", "BREAK_RETEST_DELTA_CONFIRM", "MICRO_PULLBACK_3T", "SHADOW", 338, 10, true),
                V251Route("PDF_OPEN_DRIVE_HVN_LONG_MP8_SHADOW", "OPENING_DRIVE_PULLBACK", "MICRO_PULLBACK_8T", "SHADOW", 336, 10, true, "LONG_ONLY"),
                V251Route("PDF_OPEN_DRIVE_TRENDUP_LONG_MP8_SHADOW", "OPENING_DRIVE_PULLBACK", "MICRO_PULLBACK_8T", "SHADOW", 332, 10, true, "LONG_ONLY"),
                V251Route("PDF_LVN_ACCEPT_HB_SHADOW", "LVN_ACCEPTANCE_CONTINUATION", "EDGE_RECLAIM_HALFBACK", "SHADOW", 336, 14, true),
                V251Route("PDF_LVN_ACCEPT_BELOW_ASIA_NYLATE_HB_SHADOW", "LVN_ACCEPTANCE_CONTINUATION", "EDGE_RECLAIM_HALFBACK", "SHADOW", 348, 14, true),
                V251Route("OFI_PROXY_ROTATION_FT_LONG_MP5_SHADOW", "OFI_PROXY_BREAKOUT", "MICRO_PULLBACK_5T", "SHADOW", 330, 10, true, "LONG_ONLY"),
                V251Route("OFI_PROXY_Q3_STACK_MP5_SHADOW", "OFI_PROXY_BREAKOUT", "MICRO_PULLBACK_5T", "SHADOW", 334, 10, true),
                V251Route("CONF_CONT_MP5_SHADOW", "CANONICAL_CONFLUENCE", "MICRO_PULLBACK_5T", "SHADOW", 120, 14, true),
                V251Route("CONF_REV_HB_SHADOW", "CANONICAL_CONFLUENCE", "EDGE_RECLAIM_HALFBACK", "SHADOW", 80, 16, true),
            };
            // EHR exhaustion shadow ladder: D/W/M VWAP band targets x rung x entry model.
            foreach (string target in new string[] { "D", "W", "M" })
                foreach (string rung in new string[] { "EXACT", "NEAR", "FAR" })
                {
                    // The 3 targets times 3 rungs each get five entry-model variants, 45 routes in
                    // all, every one passing true for the flag. Codes follow
                    // EHR_<target>_<rung>_<model>_SHADOW, for example EHR_W_NEAR_MP5_SHADOW. The
                    // halfback variant passes 16 as its second integer, break-retest passes 12 and
                    // the micro-pullback variants pass 10.
                    routes.Add(V251Route("EHR_" + target + "_" + rung + "_HB_SHADOW", "EVENT_OBSERVATION_EXH", "EDGE_RECLAIM_HALFBACK", "SHADOW", 352, 16, true));
                    routes.Add(V251Route("EHR_" + target + "_" + rung + "_BRT_SHADOW", "EVENT_OBSERVATION_EXH", "BREAK_RETEST_CONFIRM_NEXT_OPEN", "SHADOW", 352, 12, true));
                    routes.Add(V251Route("EHR_" + target + "_" + rung + "_MP3_SHADOW", "EVENT_OBSERVATION_EXH", "MICRO_PULLBACK_3T", "SHADOW", 352, 10, true));
                    routes.Add(V251Route("EHR_" + target + "_" + rung + "_MP5_SHADOW", "EVENT_OBSERVATION_EXH", "MICRO_PULLBACK_5T", "SHADOW", 352, 10, true));
                    routes.Add(V251Route("EHR_" + target + "_" + rung + "_MP8_SHADOW", "EVENT_OBSERVATION_EXH", "MICRO_PULLBACK_8T", "SHADOW", 352, 10, true));
                }
            Dictionary<string, V251RouteSpec> registry = new Dictionary<string, V251RouteSpec>(StringComparer.Ordinal);
            foreach (V251RouteSpec spec in routes)
                registry[spec.Code] = spec;
            return registry;
        }

        /// <summary>
        /// Writes every spec field into one line. Example: code X, priority 195, fill window 4 and
        /// not shadow-only gives X:family:model:tier:P195:W4:EXEC:direction. Integers use the
        /// invariant culture, so the text and therefore the registry hash do not vary with regional
        /// settings. Any change to this format changes the hash of an otherwise unchanged registry.
        /// </summary>
        private static string V251RouteSpecText(V251RouteSpec spec)
        {
            return spec.Code + ":" + spec.Family + ":" + spec.EntryModel + ":" + spec.Tier + ":P" + spec.BasePriority.ToString(CultureInfo.InvariantCulture)
                + ":W" + spec.FillWindowBars.ToString(CultureInfo.InvariantCulture) + ":" + (spec.ShadowOnly ? "SHADOW" : "EXEC") + ":" + spec.DirectionMode;
        }

        /// <summary>
        /// Specs are sorted by code with ordinal comparison before being joined with semicolons.
        /// This makes the fingerprint independent of dictionary enumeration order, so the same set
        /// of specs always yields the same 16 hex digits.
        /// </summary>
        private string V251RouteRegistryHash()
        {
            return V251Fnv1a(string.Join(";", v251RouteRegistry.Values.OrderBy(x => x.Code, StringComparer.Ordinal).Select(V251RouteSpecText)));
        }

        /// <summary>
        /// Passing true lists only the shadow specs and passing false lists only the executable
        /// ones, sorted by code and joined with semicolons. NONE comes back when no spec carries
        /// that flag; for example, if every route were shadow-only, passing false would give NONE.
        /// </summary>
        private string V251FormatRouteRegistry(bool shadowOnly)
        {
            List<string> rows = v251RouteRegistry.Values.Where(x => x.ShadowOnly == shadowOnly)
                .OrderBy(x => x.Code, StringComparer.Ordinal).Select(V251RouteSpecText).ToList();
            return rows.Count == 0 ? "NONE" : string.Join(";", rows);
        }

        // 64-bit FNV-1a over the UTF-8 bytes, as hex.
        private string V251Fnv1a(string text)
        {
            // X16 pads to exactly 16 uppercase hex digits, so leading zero nibbles are kept and
            // the output length never varies.
            return V268Hash64(text).ToString("X16", CultureInfo.InvariantCulture);
        }
    }
}
