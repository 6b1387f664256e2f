/*
 * Two jobs share this partial class. The first builds one row of category labels describing a bar:
 * setup family, nearest edge, its distance and tier, big-trade size, DOM state, time phases, score
 * buckets and pipe-joined keys. The row is padded or trimmed to the length of
 * AKV214ResearchDnaHeader. The second scans a bar snapshot's buy and sell volume by price and
 * keeps the price levels whose volume reaches one of five configurable tiers. Up to a set number
 * of these marks per bar are stored in a cache keyed by bar index and guarded by
 * v370VolumeFilterSync, which V370ResetVolumeFilterState empties. In realtime, updates on the
 * forming bar are throttled, and one alert fires per new bar, side and tier combination.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;
using System.Web.Script.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Values are added in the column order of AKV214ResearchDnaHeader. Any exception inside
        /// the try replaces the row with a single V214_DNA_ERROR marker. The padding at the end
        /// keeps the length equal to the header count either way.
        /// </summary>
        private List<string> AKV214ResearchDnaValues(BarOfSnapshot snap, AKOFFootprintDomSnapshot fs, AKOFDomLiveSnapshot ds, bool hasDepth, string setupRaw, double setupScore, double entryQ, int confluence, double confluenceScore, double locFlow, string locFlowClass, double btVol, int btSide, string btType, double fpHasVol50, int imbBuyLevels, int imbSellLevels, double absVol)
        {
            List<string> v = new List<string>();
            try
            {
                // A null or empty setup becomes "NONE". No family substring matches "NONE", so the
                // family column reads NONE and the tier hint reads OPEN_RESEARCH, not NO_DATA.
                string setup = string.IsNullOrEmpty(setupRaw) ? "NONE" : setupRaw;
                string family = AKV214SetupFamily(setup);
                string tierHint = AKV214SetupTierHint(setup);
                // If the direction lookup fails, the side is treated as neutral 0 rather than
                // failing the whole row.
                int candidateSide = 0; try { candidateSide = V138CandidateDirection(snap); } catch { candidateSide = 0; }
                string candidateDir = V134SideName(candidateSide);
                // The edge tag and its distance come from the fields akvNextNearestEdgeTag and
                // akvNextNearestEdgeDistanceTicks, not from the parameters, so the row reflects
                // whatever those fields held when it was built.
                string edge = string.IsNullOrEmpty(akvNextNearestEdgeTag) ? "NO_EDGE" : akvNextNearestEdgeTag;
                string edgeClass = AKV214EdgeClass(edge);
                string edgeTier = AKV214EdgeTier(edge);
                string dist = AKV214DistanceBucket(akvNextNearestEdgeDistanceTicks);
                string btBucket = AKV214BTBucket(btVol);
                string btDir = btSide > 0 ? "BUY" : btSide < 0 ? "SELL" : "NONE";
                // DOM direction comes from comparing imbalance level counts, and a tie gives NONE.
                // domLevels is the larger count whichever side wins, so 3 buy and 1 sell levels
                // give BUY and 3.
                int domSide = imbBuyLevels > imbSellLevels ? 1 : (imbSellLevels > imbBuyLevels ? -1 : 0);
                string domDir = domSide > 0 ? "BUY" : domSide < 0 ? "SELL" : "NONE";
                int domLevels = Math.Max(imbBuyLevels, imbSellLevels);
                string domState = "NO_DOM";
                string domOk = "0";
                try
                {
                    int barIdx = snap != null ? snap.BarIndex : CurrentBar;
                    int usedDepthBar;
                    AKOFDomLiveSnapshot resolved = AKOFResolveDomSnapshotForBar(barIdx, out usedDepthBar);
                    // The checks run in order: a resolved snapshot with any depth events, wall
                    // volume or non-zero queue imbalance gives DOM_CONTENT, otherwise hasDepth
                    // gives BOOK_CACHE. An imbalance within 0.000001 of zero counts as empty.
                    if (resolved != null && (resolved.DepthEvents > 0 || resolved.WallBidVolume > 0 || resolved.WallAskVolume > 0 || Math.Abs(resolved.QueueImbalance) > 0.000001)) { domState = "DOM_CONTENT"; domOk = "1"; }
                    else if (hasDepth) { domState = "BOOK_CACHE"; domOk = "1"; }
                    else { domState = "HISTORICAL_OR_EMPTY"; domOk = "0"; }
                }
                catch { domState = hasDepth ? "BOOK_CACHE" : "NO_DOM"; domOk = hasDepth ? "1" : "0"; }
                // With no snapshot, the current bar's time is used.
                DateTime t = snap != null ? snap.Time : Times[0][0];
                string timePhase = AKV214TimePhase(t);
                string dayName = t.DayOfWeek.ToString().ToUpperInvariant();
                // Days 1–7 map to MONTH_START and days 24 and later to MONTH_END, so the 24th
                // already counts as month end.
                string monthPhase = t.Day <= 7 ? "MONTH_START" : (t.Day >= 24 ? "MONTH_END" : "MONTH_MID");
                // Saturday and Sunday fall into WEEK_MID, because only Monday and Friday are
                // singled out.
                string weekPhase = t.DayOfWeek == DayOfWeek.Monday ? "WEEK_START" : (t.DayOfWeek == DayOfWeek.Friday ? "WEEK_END" : "WEEK_MID");
                string scoreBucket = AKV214ScoreBucket(entryQ);
                string setupScoreBucket = AKV214ScoreBucket(setupScore);
                // Within 10 ticks matches the upper bound of the WORKABLE_6_10 distance bucket. A
                // NaN distance fails the comparison and gives false.
                bool touchNearWorkable = !string.IsNullOrEmpty(edge) && edge != "NO_EDGE" && akvNextNearestEdgeDistanceTicks <= 10.0;
                // COLLECT setups are always RESEARCH_ONLY, whatever the score. Otherwise entryQ 70
                // with an edge 8 ticks away gives TRADE_CANDIDATE, while the same score at 15
                // ticks gives RESEARCH_CANDIDATE.
                string decisionCandidate = setup.Contains("COLLECT") ? "RESEARCH_ONLY" : ((entryQ >= 65 && touchNearWorkable) ? "TRADE_CANDIDATE" : "RESEARCH_CANDIDATE");
                string armKeyThin = family + "|" + edgeClass + "|" + edgeTier + "|" + btBucket + "|" + timePhase;
                // The context key is the thin key with flow class and score bucket appended, so
                // splitting on '|' yields the thin key's five parts first.
                string armKeyContext = armKeyThin + "|" + locFlowClass + "|" + scoreBucket;
                // The price-only key drops edge identity and time phase, keeping only family,
                // trade size and distance.
                string armKeyPriceOnly = family + "|" + btBucket + "|" + dist;
                // A label is due only when there is no edge or the edge is more than 20 ticks
                // away, and setupScore is at least 50.
                bool deferredLabelDue = ((edge == "NO_EDGE" || dist == "MID_AIR") && setupScore >= 50);
                string verificationState = "DNA_FOR_POST_ANALYTICS";

                // The first column is a fixed row-format marker.
                v.Add("V214_DNA_V1");
                v.Add(family);
                v.Add(tierHint);
                v.Add(candidateDir);
                v.Add(edge);
                v.Add(edgeClass);
                v.Add(edgeTier);
                v.Add(dist);
                v.Add(confluence.ToString());
                v.Add(AKVNextFmt(confluenceScore));
                v.Add(string.IsNullOrEmpty(locFlowClass) ? "NO_DATA" : locFlowClass);
                v.Add(AKVNextFmt(locFlow));
                v.Add(btBucket);
                v.Add(btDir);
                v.Add(string.IsNullOrEmpty(btType) ? "NONE" : btType);
                // This flag uses AKOFFootprintVol200, not the bucket thresholds above.
                v.Add(btVol >= AKOFFootprintVol200 ? "1" : "0");
                v.Add(fpHasVol50 > 0 ? "1" : "0");
                v.Add(domDir);
                v.Add(domLevels.ToString());
                v.Add(absVol > 0 ? "1" : "0");
                v.Add(domState);
                v.Add(domOk);
                v.Add(timePhase);
                v.Add(dayName);
                v.Add(monthPhase);
                v.Add(weekPhase);
                v.Add(scoreBucket);
                v.Add(setupScoreBucket);
                v.Add(touchNearWorkable ? "1" : "0");
                v.Add(decisionCandidate);
                v.Add(armKeyThin);
                v.Add(armKeyContext);
                v.Add(armKeyPriceOnly);
                v.Add(deferredLabelDue ? "1" : "0");
                v.Add(verificationState);
                // The final column is always written as NO_DATA.
                v.Add("NO_DATA");
            }
            catch
            {
                // Clearing drops any values added before the exception, so the error row holds
                // only the marker plus padding.
                v.Clear();
                v.Add("V214_DNA_ERROR");
            }
            while (v.Count < AKV214ResearchDnaHeader().Count) v.Add("NO_DATA");
            // Surplus values beyond the header length are cut off.
            if (v.Count > AKV214ResearchDnaHeader().Count) v.RemoveRange(AKV214ResearchDnaHeader().Count, v.Count - AKV214ResearchDnaHeader().Count);
            return v;
        }
        /// <summary>
        /// Only the V154_, V155_ and V156_ prefixes are stripped. The first matching substring
        /// wins, so "V156_VWAP_POC" gives VWAP_REACTION, because VWAP is tested before POC. An
        /// unmatched setup comes back as its stripped text.
        /// </summary>
        private string AKV214SetupFamily(string setup)
        {
            if (string.IsNullOrEmpty(setup)) return "NONE";
            string s = setup.Replace("V156_", "").Replace("V155_", "").Replace("V154_", "");
            if (s.Contains("CLEAN_REJECT")) return "CLEAN_REJECT";
            if (s.Contains("3DRIVE")) return "THREE_DRIVE";
            if (s.Contains("VWAP")) return "VWAP_REACTION";
            if (s.Contains("POC")) return "POC_REVERSION";
            if (s.Contains("VA_REJECTION")) return "VA_REJECTION";
            if (s.Contains("HVN")) return "HVN_BOUNCE";
            if (s.Contains("LVN")) return "LVN_REJECT";
            if (s.Contains("BLOCK_ACCEPT")) return "BLOCK_ACCEPT";
            if (s.Contains("VALUE_BREAKOUT")) return "VALUE_BREAKOUT";
            if (s.Contains("FLOW")) return "FLOW_REACTION";
            if (s.Contains("COLLECT")) return "COLLECT";
            return s;
        }
        /// <summary>
        /// This needs fuller substrings than the family mapping. "VWAP_BOUNCE" maps to family
        /// VWAP_REACTION but gets tier hint OPEN_RESEARCH, because it lacks "VWAP_REACTION".
        /// </summary>
        private string AKV214SetupTierHint(string setup)
        {
            if (string.IsNullOrEmpty(setup)) return "NO_DATA";
            if (setup.Contains("CLEAN_REJECT") || setup.Contains("3DRIVE") || setup.Contains("VWAP_REACTION") || setup.Contains("HTF_VWAP")) return "TIER_A_RESEARCH";
            if (setup.Contains("POC") || setup.Contains("VA_REJECTION") || setup.Contains("GENERIC_HTF")) return "TIER_B_RESEARCH";
            if (setup.Contains("BLOCK_ACCEPT") || setup.Contains("VALUE_BREAKOUT")) return "DISABLED_RESEARCH";
            if (setup.Contains("COLLECT")) return "COLLECT_ONLY";
            return "OPEN_RESEARCH";
        }
        /// <summary>
        /// Order decides overlaps: "VAL_HIGH" becomes VAL because VAL is tested before HIGH, and
        /// "PDH" falls through to LIQUIDITY_LEVEL.
        /// </summary>
        private string AKV214EdgeClass(string edge)
        {
            if (string.IsNullOrEmpty(edge) || edge == "NO_EDGE") return "NO_EDGE";
            if (edge.Contains("VWAP")) return "VWAP";
            if (edge.Contains("POC")) return "POC";
            if (edge.Contains("VAH")) return "VAH";
            if (edge.Contains("VAL")) return "VAL";
            if (edge.Contains("HVN")) return "HVN";
            if (edge.Contains("LVN")) return "LVN";
            if (edge.Contains("HIGH") || edge.Contains("LOW") || edge.Contains("PD") || edge.Contains("PW") || edge.Contains("PM")) return "LIQUIDITY_LEVEL";
            return "OTHER_EDGE";
        }
        /// <summary>
        /// Monthly markers are tested first, so a tag containing both PM and PD is rated
        /// TIER_S_MONTHLY. "PW_HIGH" gives TIER_A_WEEKLY, and anything unmarked is intraday.
        /// </summary>
        private string AKV214EdgeTier(string edge)
        {
            if (string.IsNullOrEmpty(edge) || edge == "NO_EDGE") return "NO_EDGE";
            if (edge.StartsWith("M_") || edge.Contains("MONTH") || edge.Contains("PM")) return "TIER_S_MONTHLY";
            if (edge.StartsWith("W_") || edge.Contains("WEEK") || edge.Contains("PW")) return "TIER_A_WEEKLY";
            if (edge.StartsWith("D_") || edge.Contains("DAY") || edge.Contains("PD")) return "TIER_B_DAILY";
            return "TIER_C_INTRADAY";
        }
        /// <summary>
        /// Upper bounds are inclusive and fractional distances are not rounded, so 2.5 ticks lands
        /// in NEAR_3_5 and negative values land in TOUCH_0_2. NaN or 9999 and above means no edge.
        /// </summary>
        private string AKV214DistanceBucket(double ticks)
        {
            if (double.IsNaN(ticks) || ticks >= 9999.0) return "NO_EDGE";
            if (ticks <= 2.0) return "TOUCH_0_2";
            if (ticks <= 5.0) return "NEAR_3_5";
            if (ticks <= 10.0) return "WORKABLE_6_10";
            if (ticks <= 20.0) return "FAR_11_20";
            return "MID_AIR";
        }
        /// <summary>
        /// Lower bounds are inclusive, so 199.9 gives BT120_199 and 200 gives BT200_299.
        /// </summary>
        private string AKV214BTBucket(double volume)
        {
            if (volume >= 300.0) return "BT300_PLUS";
            if (volume >= 200.0) return "BT200_299";
            if (volume >= 120.0) return "BT120_199";
            if (volume >= 80.0) return "BT80_119";
            if (volume >= 50.0) return "BT50_79";
            return "NO_BT50";
        }
        /// <summary>
        /// Zero or negative scores give NO_SCORE, and 64.9 gives C50_64.
        /// </summary>
        private string AKV214ScoreBucket(double score)
        {
            if (score >= 90.0) return "S90_PLUS";
            if (score >= 80.0) return "A80_89";
            if (score >= 65.0) return "B65_79";
            if (score >= 50.0) return "C50_64";
            if (score > 0.0) return "D_LT50";
            return "NO_SCORE";
        }
        /// <summary>
        /// Ranges are tested in order on the minute of day from V356GCanonicalEasternMinute.
        /// 02:00–08:00 is LONDON_EUROPE, and every minute not claimed by a range, including 17:00
        /// to 02:00, is ASIA_AFTERHOURS.
        /// </summary>
        private string AKV214TimePhase(DateTime t)
        {
            int m = V356GCanonicalEasternMinute(t);
            if (m >= 8 * 60 && m < V259RthOpenMinute) return "COMEX_PRE_OPEN";
            if (m >= V259RthOpenMinute && m < 11 * 60) return "NY_OPEN";
            if (m >= 11 * 60 && m < V259LateMinute) return "NY_MID";
            if (m >= V259LateMinute && m < 17 * 60) return "NY_LATE";
            if (m >= 2 * 60 && m < 8 * 60) return "LONDON_EUROPE";
            return "ASIA_AFTERHOURS";
        }

        #region v370 BT50+ candle filter marks

        /// <summary>
        /// Both collections are cleared under the same lock that V370UpdateVolumeFilterCache and
        /// the alert path use.
        /// </summary>
        private void V370ResetVolumeFilterState()
        {
            lock (v370VolumeFilterSync)
            {
                v370VolumeFilterByBar.Clear();
                v370VolumeFilterAlertKeys.Clear();
            }
            Interlocked.Exchange(ref v370LastPreviewTicks, 0L);
            // The large negative sentinel differs from any real bar index. For the trim bar it
            // makes the first cache update's difference of at least 250 true, so a trim runs
            // immediately.
            v370LastPreviewBar = -536870912;
            v370LastCacheTrimBar = -536870912;
            v370AlertErrorCount = 0;
            v370LastAlertError = "NONE";
        }

        private bool V370PreviewDue(int barIndex)
        {
            // On a new bar the throttle timestamp is zeroed, so the first claim on that bar starts
            // from a clean state.
            if (barIndex != v370LastPreviewBar)
            {
                v370LastPreviewBar = barIndex;
                Interlocked.Exchange(ref v370LastPreviewTicks, 0L);
            }
            return V356ETryClaimPump(ref v370LastPreviewTicks, 250);
        }

        /// <summary>
        /// The five resolved thresholds are copied into the reused v370TierScratch array instead of
        /// allocating one per call.
        /// </summary>
        private int V370ResolveTier(double volume)
        {
            int[] tiers = v370TierScratch;
            tiers[0] = v56ResolvedVol1; tiers[1] = v56ResolvedVol2; tiers[2] = v56ResolvedVol3; tiers[3] = v56ResolvedVol4; tiers[4] = v56ResolvedVol5;
            return V370ResolveTier(volume, tiers);
        }

        // Tier 1..5 of the highest threshold met (thresholds <= 0 are disabled tiers); 0 below the first active one.
        private static int V370ResolveTier(double volume, int[] tiers)
        {
            // minTier is the first positive threshold in array order, not the smallest. With
            // {100,0,50,0,0} and volume 60, the method returns 0 even though the 50 threshold is
            // met.
            int minTier = 0;
            for (int i = 0; i < tiers.Length; i++) if (tiers[i] > 0) { minTier = tiers[i]; break; }
            if (minTier <= 0 || volume < minTier) return 0;
            int best = 0;
            int bestThreshold = -1;
            for (int i = 0; i < tiers.Length; i++)
            {
                int threshold = tiers[i];
                if (threshold <= 0 || volume < threshold) continue;
                // The largest threshold met wins, and on equal thresholds the later index wins.
                // With {50,80,80,0,200} and volume 90, best moves 1, 2, 3, the 200 threshold is
                // skipped, and the result is 3.
                if (threshold > bestThreshold || (threshold == bestThreshold && i + 1 > best))
                {
                    bestThreshold = threshold;
                    best = i + 1;
                }
            }
            return best;
        }

        /// <summary>
        /// Tiers of 5 and above share the tier-5 brush, and 1 or less falls to the tier-1 brush. A
        /// null customer brush falls back to a fixed colour.
        /// </summary>
        private Brush V370TierBrush(int tier)
        {
            if (tier >= 5) return CustomerVolumeFilterTier5Brush ?? Brushes.Magenta;
            if (tier == 4) return CustomerVolumeFilterTier4Brush ?? Brushes.Red;
            if (tier == 3) return CustomerVolumeFilterTier3Brush ?? Brushes.DarkOrange;
            if (tier == 2) return CustomerVolumeFilterTier2Brush ?? Brushes.DodgerBlue;
            return CustomerVolumeFilterTier1Brush ?? Brushes.Gold;
        }

        /// <summary>
        /// Rec. 709 luma weights are applied to 0–255 channels. Pure yellow (255,255,0) gives 54.2
        /// + 182.4 = 236.6, which counts as light. Any brush that is not a SolidColorBrush is
        /// treated as dark.
        /// </summary>
        private bool V370BrushIsLight(Brush brush)
        {
            SolidColorBrush b = brush as SolidColorBrush;
            if (b == null) return false;
            Color c = b.Color;
            double y = 0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B;
            return y >= 155.0;
        }

        /// <summary>
        /// Levels below the first active tier add nothing. snap is dereferenced, so callers must
        /// pass a non-null snapshot.
        /// </summary>
        private void V370AddCandidate(List<V370VolumeFilterMark> candidates, BarOfSnapshot snap, int key, int side, double volume, double buy, double sell, double dominance)
        {
            int tier = V370ResolveTier(volume);
            if (tier <= 0) return;
            V370VolumeFilterMark mark = new V370VolumeFilterMark();
            mark.BarIndex = snap.BarIndex;
            mark.Time = snap.Time;
            mark.PriceKey = key;
            mark.Side = side;
            mark.Tier = tier;
            mark.Volume = volume;
            mark.BuyVolume = buy;
            mark.SellVolume = sell;
            mark.DominancePct = dominance;
            candidates.Add(mark);
        }

        private void V370UpdateVolumeFilterCache(BarOfSnapshot snap)
        {
            // The delta alert is tried before any guard, so it runs even when candle filters are
            // off or the snapshot is unusable.
            V356GTryFireDeltaAlert(snap);
            if (!CustomerShowCandleVolumeFilters || snap == null || snap.BarIndex < 0 || snap.BuyByPrice == null || snap.SellByPrice == null) return;
            // Only the forming realtime bar is throttled; historical and earlier bars are always
            // processed.
            if (State == State.Realtime && snap.BarIndex == CurrentBar && !V370PreviewDue(snap.BarIndex)) return;

            List<V370VolumeFilterMark> candidates = new List<V370VolumeFilterMark>();
            // Taking the union of keys means a price seen on only one side is still visited.
            HashSet<int> keys = new HashSet<int>();
            foreach (int k in snap.BuyByPrice.Keys) keys.Add(k);
            foreach (int k in snap.SellByPrice.Keys) keys.Add(k);

            // Mode is clamped to 0–2 and minimum dominance to 50–100%.
            int mode = Math.Max(0, Math.Min(2, CustomerVolumeFilterMode));
            double minDom = Math.Max(50.0, Math.Min(100.0, CustomerVolumeFilterMinDominancePct));
            foreach (int key in keys)
            {
                double buy = GetMapValue(snap.BuyByPrice, key);
                double sell = GetMapValue(snap.SellByPrice, key);
                double total = buy + sell;
                if (total <= 0) continue;

                // Mode 0 marks the dominant side only, and exact ties are skipped. Buy 120 and
                // sell 40 gives 75% dominance, and the tier is judged on 120.
                if (mode == 0)
                {
                    if (Math.Abs(buy - sell) < 0.000001) continue;
                    int side = buy > sell ? 1 : -1;
                    double dom = Math.Max(buy, sell);
                    double domPct = 100.0 * dom / Math.Max(1.0, total);
                    if (domPct < minDom) continue;
                    V370AddCandidate(candidates, snap, key, side, dom, buy, sell, domPct);
                }
                else if (mode == 1)
                {
                    if (buy > 0) V370AddCandidate(candidates, snap, key, 1, buy, buy, sell, 100.0 * buy / Math.Max(1.0, total));
                    if (sell > 0) V370AddCandidate(candidates, snap, key, -1, sell, buy, sell, 100.0 * sell / Math.Max(1.0, total));
                }
                else
                {
                    // Mode 2 judges total volume; an exact tie gives side 0, shown as TOTAL in
                    // alerts.
                    int side = buy > sell ? 1 : (sell > buy ? -1 : 0);
                    V370AddCandidate(candidates, snap, key, side, total, buy, sell, 100.0 * Math.Max(buy, sell) / Math.Max(1.0, total));
                }
            }

            // The cap is clamped to 1–12. Sorting by tier, then volume, then ascending price key
            // makes ties deterministic.
            int maxMarks = Math.Max(1, Math.Min(12, CustomerVolumeFilterMaxMarksPerBar));
            List<V370VolumeFilterMark> chosen = candidates
                .OrderByDescending(x => x.Tier)
                .ThenByDescending(x => x.Volume)
                .ThenBy(x => x.PriceKey)
                .Take(maxMarks)
                .ToList();

            lock (v370VolumeFilterSync)
            {
                // An empty selection removes any earlier entry for this bar, so a recomputed bar
                // drops stale marks.
                if (chosen.Count > 0) v370VolumeFilterByBar[snap.BarIndex] = chosen;
                else v370VolumeFilterByBar.Remove(snap.BarIndex);

                // A trim runs every 250 bars or when the cache grows past V370MaxCachedBars. It
                // keeps bars no older than V370MaxCachedBars behind this one.
                if (snap.BarIndex - v370LastCacheTrimBar >= 250 || v370VolumeFilterByBar.Count > V370MaxCachedBars)
                {
                    int minKeep = snap.BarIndex - V370MaxCachedBars;
                    List<int> remove = v370VolumeFilterByBar.Keys.Where(x => x < minKeep).ToList();
                    for (int i = 0; i < remove.Count; i++) v370VolumeFilterByBar.Remove(remove[i]);
                    // Alert keys are cleared wholesale past 5000, after which earlier combinations
                    // can alert again.
                    if (v370VolumeFilterAlertKeys.Count > 5000) v370VolumeFilterAlertKeys.Clear();
                    v370LastCacheTrimBar = snap.BarIndex;
                }
            }

            // The alert runs after the lock is released, since it takes the same lock itself.
            V370TryFireVolumeFilterAlert(snap, chosen);
        }

        private void V370TryFireVolumeFilterAlert(BarOfSnapshot snap, List<V370VolumeFilterMark> marks)
        {
            if (!CustomerVolumeFilterEnableAlerts || State != State.Realtime || snap == null || marks == null || marks.Count == 0) return;
            // Only the current or previous bar may alert.
            if (snap.BarIndex < CurrentBar - 1) return;
            int minTier = Math.Max(1, Math.Min(5, CustomerVolumeFilterAlertFromTier));
            // The candidate is the strongest mark at or above the tier floor, which is clamped to
            // 1–5.
            V370VolumeFilterMark m = marks.Where(x => x.Tier >= minTier).OrderByDescending(x => x.Tier).ThenByDescending(x => x.Volume).FirstOrDefault();
            if (m == null) return;
            // The key is bar, side and tier, such as "1200|1|3". The same bar can still alert
            // again for the other side or a different tier.
            string key = m.BarIndex.ToString() + "|" + m.Side.ToString() + "|" + m.Tier.ToString();
            lock (v370VolumeFilterSync)
            {
                // HashSet.Add returns false for a key already alerted, which ends the call.
                if (!v370VolumeFilterAlertKeys.Add(key)) return;
            }
            string sideName = m.Side > 0 ? "BUY" : m.Side < 0 ? "SELL" : "TOTAL";
            double price = KeyToPrice(m.PriceKey);
            string text = "Candle Volume T" + m.Tier.ToString() + " " + sideName + " " + m.Volume.ToString("0") + " @ " + price.ToString("0.0");
            // Pipes in the alert id become underscores, and rearm seconds are floored at 0. A
            // failure is counted and its text kept rather than rethrown.
            try { Alert("AK_V370_VOL_" + key.Replace('|', '_'), Priority.High, text, V356GResolveAlertSoundPath("Alert2.wav"), Math.Max(0, CustomerVolumeFilterAlertRearmSeconds), Brushes.Black, V370TierBrush(m.Tier)); }
            catch (Exception ex) { v370AlertErrorCount++; v370LastAlertError = ex.GetType().Name + ":" + ex.Message; }
        }

        #endregion

    }
}
