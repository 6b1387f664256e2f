/*
 * Builds a ranked list of price levels to watch near the current price and publishes it as a
 * snapshot for other code to read. It also picks an order-book display mode from the chart size
 * and shortens level tags for display. The refresh method offers each level to the candidate
 * helper, and the helper keys them by tick index so that levels on the same tick merge into one
 * entry. The refresh then keeps the highest-priority entries and swaps the shared snapshot list
 * under a lock. The mode resolver and the tag shortener are standalone helpers.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Adds one level to the candidate map, keyed by its tick index, or merges it into the
        /// entry already on that tick. Priority falls slightly with distance from the reference
        /// price, so a level's base priority mostly decides its rank.
        /// </summary>
        private void V285AddWatchCandidate(Dictionary<int, V285MboWatchCandidate> map, double price, string tag, double basePriority, double referencePrice)
        {
            // A null map, a non-positive tick size, or a NaN, infinite or non-positive price adds
            // nothing, so callers can pass unset levels without checking them first.
            if (map == null || TickSize <= 0 || double.IsNaN(price) || double.IsInfinity(price) || price <= 0) return;
            int tickKey = PriceToTickIndex(price);
            double priceAligned = tickKey * TickSize;
            // The distance is measured in ticks from the aligned price, so two raw prices that
            // round to the same tick get the same distance. When there is no reference price the
            // distance is 0 and no distance filter applies.
            double dist = referencePrice > 0 ? Math.Abs(priceAligned - referencePrice) / TickSize : 0.0;
            // The distance limit is never below 8 ticks. For example, a setting of 5 still allows
            // levels up to 8 ticks away.
            if (referencePrice > 0 && dist > Math.Max(8, V281MboMaxEdgeDistanceTicks)) return;
            // The penalty is 0.08 per tick and is capped at 35. For example, with tick size 0.25
            // and reference 5000, a level at 5010 is 40 ticks away, and a base of 188 becomes 188
            // - 3.2 = 184.8.
            double priority = basePriority - Math.Min(35.0, dist * 0.08);
            V285MboWatchCandidate cur;
            // If priorities tie, the existing tag stays and the new tag is appended.
            if (map.TryGetValue(tickKey, out cur))
            {
                // A higher priority replaces the tag and drops the old one. Otherwise the new tag
                // is appended only if it is not already a case-insensitive substring of the
                // existing tag. For example, an existing "ND_POC" blocks "D_POC" from being
                // appended.
                if (priority > cur.Priority) { cur.Priority = priority; cur.Tag = tag; }
                else if (!string.IsNullOrEmpty(tag) && cur.Tag.IndexOf(tag, StringComparison.OrdinalIgnoreCase) < 0) cur.Tag = cur.Tag + "+" + tag;
                // The entry keeps the smaller of the two distances, which is the tie-breaker used
                // later when sorting.
                cur.DistanceTicks = Math.Min(cur.DistanceTicks, dist);
                return;
            }
            // The stored price is the tick-aligned price, not the raw input price.
            map[tickKey] = new V285MboWatchCandidate { TickKey = tickKey, Price = priceAligned, Tag = tag ?? "EDGE", Priority = priority, DistanceTicks = dist };
        }

        private void V285RefreshStructuralWatchSnapshot()
        {
            // Without a valid tick size no distances can be computed, so the previous snapshot is
            // left unchanged.
            if (TickSize <= 0) return;
            try
            {
                // The reference price is the last trade price from the unified context when it is
                // positive, otherwise the current bar's close. Before any bar exists it is 0,
                // which turns off distance filtering.
                double refPrice = unifiedContext != null && unifiedContext.LastTradePrice > 0 ? unifiedContext.LastTradePrice : (CurrentBar >= 0 ? Close[0] : 0.0);
                var map = new Dictionary<int, V285MboWatchCandidate>();
                // The primary edge gets a base of 220, which is above every other base in this
                // method. Its "PRIMARY:" prefix is removed later by the tag shortener.
                if (unifiedContext != null && !double.IsNaN(unifiedContext.EdgePrice) && unifiedContext.EdgePrice > 0) V285AddWatchCandidate(map, unifiedContext.EdgePrice, "PRIMARY:" + (unifiedContext.EdgeTag ?? "EDGE"), 220.0, refPrice);
                // Base priorities for the current profile levels rank month above week above day,
                // and POC above the value-area edges.
                V285AddWatchCandidate(map, CurrentMonthPOC, "M_POC", 188.0, refPrice);
                V285AddWatchCandidate(map, CurrentMonthVAH, "M_VAH", 180.0, refPrice);
                V285AddWatchCandidate(map, CurrentMonthVAL, "M_VAL", 180.0, refPrice);
                V285AddWatchCandidate(map, CurrentWeekPOC, "W_POC", 174.0, refPrice);
                V285AddWatchCandidate(map, CurrentWeekVAH, "W_VAH", 166.0, refPrice);
                V285AddWatchCandidate(map, CurrentWeekVAL, "W_VAL", 166.0, refPrice);
                V285AddWatchCandidate(map, CurrentDayPOC, "D_POC", 138.0, refPrice);
                V285AddWatchCandidate(map, CurrentDayVAH, "D_VAH", 130.0, refPrice);
                V285AddWatchCandidate(map, CurrentDayVAL, "D_VAL", 130.0, refPrice);
                // Levels from the last completed month, week and day sit a few points below their
                // current counterparts.
                V285AddWatchCandidate(map, LastFinalMonthlyPOC, "PM_POC", 184.0, refPrice);
                V285AddWatchCandidate(map, LastFinalMonthlyVAH, "PM_VAH", 176.0, refPrice);
                V285AddWatchCandidate(map, LastFinalMonthlyVAL, "PM_VAL", 176.0, refPrice);
                V285AddWatchCandidate(map, LastFinalWeeklyPOC, "PW_POC", 170.0, refPrice);
                V285AddWatchCandidate(map, LastFinalWeeklyVAH, "PW_VAH", 162.0, refPrice);
                V285AddWatchCandidate(map, LastFinalWeeklyVAL, "PW_VAL", 162.0, refPrice);
                V285AddWatchCandidate(map, LastFinalDailyPOC, "PD_POC", 132.0, refPrice);
                V285AddWatchCandidate(map, LastFinalDailyVAH, "PD_VAH", 126.0, refPrice);
                V285AddWatchCandidate(map, LastFinalDailyVAL, "PD_VAL", 126.0, refPrice);
                // VWAP bases follow the same month, week, day order, and each band 1 line is lower
                // than its VWAP.
                V285AddWatchCandidate(map, CurrentMonthVWAP, "M_VWAP", 176.0, refPrice);
                V285AddWatchCandidate(map, CurrentMonthVWAPUpper1, "M_VWAP_U1", 168.0, refPrice);
                V285AddWatchCandidate(map, CurrentMonthVWAPLower1, "M_VWAP_L1", 168.0, refPrice);
                V285AddWatchCandidate(map, CurrentWeekVWAP, "W_VWAP", 162.0, refPrice);
                V285AddWatchCandidate(map, CurrentWeekVWAPUpper1, "W_VWAP_U1", 154.0, refPrice);
                V285AddWatchCandidate(map, CurrentWeekVWAPLower1, "W_VWAP_L1", 154.0, refPrice);
                V285AddWatchCandidate(map, CurrentDayVWAP, "D_VWAP", 122.0, refPrice);
                V285AddWatchCandidate(map, CurrentDayVWAPUpper1, "D_VWAP_U1", 112.0, refPrice);
                V285AddWatchCandidate(map, CurrentDayVWAPLower1, "D_VWAP_L1", 112.0, refPrice);
                // Naked POC and VWAP levels get some of the highest bases in the list, for example
                // 192 for the monthly naked POC.
                V285AddWatchCandidate(map, LastNakedMonthlyPOC, "NM_POC", 192.0, refPrice);
                V285AddWatchCandidate(map, LastNakedWeeklyPOC, "NW_POC", 180.0, refPrice);
                V285AddWatchCandidate(map, LastNakedDailyPOC, "ND_POC", 146.0, refPrice);
                V285AddWatchCandidate(map, LastNakedMonthVWAP, "NM_VWAP", 184.0, refPrice);
                V285AddWatchCandidate(map, LastNakedWeekVWAP, "NW_VWAP", 172.0, refPrice);
                V285AddWatchCandidate(map, LastNakedDayVWAP, "ND_VWAP", 140.0, refPrice);
                // For each timeframe, the LVN is ranked slightly above the HVN.
                V285AddWatchCandidate(map, CurrentMonthHVN1, "M_HVN", 152.0, refPrice);
                V285AddWatchCandidate(map, CurrentMonthLVN1, "M_LVN", 156.0, refPrice);
                V285AddWatchCandidate(map, CurrentWeekHVN1, "W_HVN", 146.0, refPrice);
                V285AddWatchCandidate(map, CurrentWeekLVN1, "W_LVN", 150.0, refPrice);
                V285AddWatchCandidate(map, CurrentDayHVN1, "D_HVN", 112.0, refPrice);
                V285AddWatchCandidate(map, CurrentDayLVN1, "D_LVN", 116.0, refPrice);
                // Only the 8 untouched naked levels nearest to the reference price are offered. If
                // the reference is 0, every key is 0, so the stable sort keeps the collection's
                // own order. The base depends on the profile kind: 188 for month, 174 for week,
                // 142 for anything else.
                foreach (var lv in nakedLevels.Where(x => x != null && !x.IsTouched).OrderBy(x => refPrice > 0 ? Math.Abs(x.Price - refPrice) : 0.0).Take(8))
                    V285AddWatchCandidate(map, lv.Price, "NAKED:" + (lv.Label ?? lv.Level.ToString()), lv.Kind == ProfileKind.Month ? 188.0 : (lv.Kind == ProfileKind.Week ? 174.0 : 142.0), refPrice);
                // Naked VWAPs follow the same pattern with a limit of 6 and bases of 182, 168 and
                // 136.
                foreach (var vv in nakedVwaps.Where(x => x != null && !x.IsTouched).OrderBy(x => refPrice > 0 ? Math.Abs(x.Price - refPrice) : 0.0).Take(6))
                    V285AddWatchCandidate(map, vv.Price, "NAKED_VWAP:" + (vv.Label ?? vv.Kind.ToString()), vv.Kind == ProfileKind.Month ? 182.0 : (vv.Kind == ProfileKind.Week ? 168.0 : 136.0), refPrice);
                // The count setting is clamped to the range 2 to 20. For example, 0 becomes 2 and
                // 50 becomes 20.
                int cap = Math.Max(2, Math.Min(20, V285StructuralEdgeWatchCount));
                // Entries are sorted by priority, highest first, and equal priorities go to the
                // nearer level.
                var selected = map.Values.OrderByDescending(x => x.Priority).ThenBy(x => x.DistanceTicks).Take(cap).ToList();
                // A new list replaces the shared reference under the lock, so readers see either
                // the whole old list or the whole new list. An exception before this line keeps
                // the previous snapshot.
                lock (v285MboWatchSync) v285MboWatchSnapshot = selected;
            }
            catch { }
        }

        private int V283ResolveOrderBookVisualMode(float chartWidth, float tickPixelStep)
        {
            // The configured mode is clamped to 0–3. Any non-zero value is used as is, and 0 means
            // the mode is picked from the chart size.
            int mode = Math.Max(0, Math.Min(3, V283OrderBookVisualMode));
            if (mode > 0) return mode;
            // Either a narrow chart or tight tick spacing is enough to drop to a lower mode. For
            // example, width 1800 with 6 pixels per tick gives 2, and width 1800 with 9 pixels per
            // tick gives 3.
            if (chartWidth < 1120f || tickPixelStep < 5.2f) return 1;
            if (chartWidth < 1680f || tickPixelStep < 8.2f) return 2;
            return 3;
        }

        private string V285CompactWatchTag(string raw)
        {
            // A null or empty tag is shown as "EDGE".
            if (string.IsNullOrEmpty(raw)) return "EDGE";
            string t = raw;
            // "EDGE:" is checked before "PRIMARY:". So "EDGE:PRIMARY:x" loses both prefixes, but
            // "PRIMARY:EDGE:x" keeps "EDGE:".
            if (t.StartsWith("EDGE:", StringComparison.OrdinalIgnoreCase)) t = t.Substring(5);
            if (t.StartsWith("PRIMARY:", StringComparison.OrdinalIgnoreCase)) t = t.Substring(8);
            // The replacements run in order and are case-sensitive. "NAKED_VWAP:" must be replaced
            // before "VWAP" is shortened, and underscores are removed last. For example,
            // "PRIMARY:M_VWAP_U1" becomes "MVWU1".
            t = t.Replace("CURRENT_", "").Replace("NAKED_VWAP:", "NV:").Replace("NAKED:", "N:").Replace("VWAP", "VW").Replace("MONTH", "M").Replace("WEEK", "W").Replace("DAY", "D").Replace("_", "");
            // Merged tags are cut to 10 characters. For example, "M_POC+W_VAH+D_VAL" becomes
            // "MPOC+WVAH+".
            if (t.Length > 10) t = t.Substring(0, 10);
            return t;
        }
    }
}
