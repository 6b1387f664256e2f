/*
 * Builds pipe-delimited research strings for one bar snapshot: a big-trade verdict, a liquidity
 * map, an acceptance state, a primary sequence name, a setup class, a score, a grade, a research
 * priority and DNA keys. V205BigTradeFinal tries V1YBigTradeResearchFinal (tape events, then
 * unifiedContext) and otherwise V202BigTradeFinal. The Class field of that result drives the
 * quality score and the flags. Liquidity and acceptance results feed V205SequencePrimary, and its
 * sequence name then picks the setup class, score bonus and priority. Results pass between methods
 * as "Key=Value|" text read back through V202Field, so field names must match on both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using System.Globalization;
using System.ComponentModel.DataAnnotations;
using System.Collections.Concurrent;
using System.Web.Script.Serialization;
using System.Timers;
using System.IO.Pipes;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.Strategies;
using SharpDX;
using SharpDX.Direct2D1;
using NTAlertPriority = NinjaTrader.Cbi.Priority;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {






        /// <summary>
        /// Builds an additive score from V410BtMinLots, then clamps it to 0–100. Entry R adds up to
        /// 30: R=2.5 gives 20, and any R of 3.75 or more hits the cap. snap is not read.
        /// </summary>
        private double V202SetupScorePro(BarOfSnapshot snap, double bestEntryR, string bt, string lq, string mg, string ac, string evr, string seq)
        {
            double s = V410BtMinLots;
            s += Math.Min(30.0, bestEntryR * 8.0);
            // Substring tests look at the whole bt string, so "A_UNIFIED" matches wherever it
            // appears, not only as the prefix.
            if (bt.IndexOf("A_UNIFIED", StringComparison.OrdinalIgnoreCase) >= 0) s += 10;
            string state = V202Field(lq, "State");
            // A sweep adds V356DMboSameSideEpisodeTicks, while a pool or test state adds a flat 8.
            // State names are compared exactly, ignoring case.
            if (string.Equals(state, "LIQ_SWEEP", StringComparison.OrdinalIgnoreCase)) s += V356DMboSameSideEpisodeTicks;
            else if (string.Equals(state, "LIQ_POOL", StringComparison.OrdinalIgnoreCase) || string.Equals(state, "LIQ_TEST", StringComparison.OrdinalIgnoreCase)) s += 8;
            if (mg.IndexOf("MAGNET_CONFLICT", StringComparison.OrdinalIgnoreCase) >= 0) s -= 10;
            // Substring matching catches suffixed states too, e.g. "AC_FAILED_ACCEPT_UP@tag" from
            // V205AcceptanceState.
            if (ac.IndexOf("FAILED_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0 || ac.IndexOf("REJECT", StringComparison.OrdinalIgnoreCase) >= 0) s += 12;
            if (evr.IndexOf("NO_RESULT", StringComparison.OrdinalIgnoreCase) >= 0 || evr.IndexOf("OPPOSITE", StringComparison.OrdinalIgnoreCase) >= 0) s += 10;
            // Any sequence other than BaselineContext gets 12, and the three exact names on the
            // next line get 8 more, 20 in total.
            if (seq != "BaselineContext") s += 12;
            if (seq == "SweepAbsorptionReversal" || seq == "PoolFailedAcceptance" || seq == "EffortFailReversal") s += 8;
            return Math.Max(0, Math.Min(100, s));
        }
        private string V202SetupGradePro(double score)
        {
            // Checked from the top, so the first threshold reached decides the grade. Only the 75
            // cut is fixed; B and C use V354ChallengeMinForce and V355DMinNativeConfidence.
            if (score >= 75) return "A";
            if (score >= V354ChallengeMinForce) return "B";
            if (score >= V355DMinNativeConfidence) return "C";
            return "D";
        }
        private string V202SetupDNA(BarOfSnapshot snap, int side, string bt, string lq, string mg, string ac, string evr, string seq, string entry, double entryR)
        {
            // Needs both snap and unifiedContext, since the Edge tag comes from the shared
            // context.
            if (snap==null || unifiedContext==null) return "NA";
            // Any side that is not positive, including 0, is labelled SHORT. R is rounded to two
            // decimals and printed with the current culture.
            return (side>0?"LONG":"SHORT")+"|Edge="+(unifiedContext.EdgeTag ?? "NO_EDGE")+"|LQ="+V202Field(lq,"State")+"|MG="+V202Field(mg,"State")+"|BT="+V202Field(bt,"Class")+"|AC="+ac+"|EVR="+evr+"|SEQ="+seq+"|Entry="+entry+"|R="+Math.Round(entryR,2).ToString();
        }

        // === V1Y BIG-TRADE RESEARCH BRIDGE ===
        // Tape events are checked first; when none qualifies, the loaded unified context
        // is used if its HasV52BigTrade flag is set and its volume reaches the threshold.
        private string V1YBigTradeResearchFinal(BarOfSnapshot snap)
        {
            // This empty verdict carries Thr=0 and no Q field, unlike the NO_A string at the end.
            // Dist uses the same 999999 sentinel as V1YDistanceToCurrentEdgeTicks.
            if (snap == null || TickSize <= 0.0) return "NO_A|Src=NO_SNAP|Side=NONE|Vol=0|Px=0|Thr=0|Score=0|Class=NO_A|AtEdge=0|Dist=999999";
            // Floors keep the inputs usable: a threshold of at least 1, at least one event and a
            // spacing that is never negative.
            double thr = Math.Max(1.0, (double)BigTradeMinVolume);
            int maxEvents = Math.Max(1, MaxBigTradeEventsPerBar);
            int spacing = Math.Max(0, MinimumMarkerSpacingTicks);
            TapeEvent best = null;

            if (PreferTapeEventsForBigTrades && snap.TapeEvents != null && snap.TapeEvents.Count > 0)
            {
                // Candidates are first thinned by SelectCleanTapeEvents, using the per-bar cap and
                // the marker spacing.
                var events = SelectCleanTapeEvents(snap.TapeEvents, maxEvents, spacing);
                for (int i = 0; i < events.Count; i++)
                {
                    var e = events[i];
                    if (e == null || e.Side == 0) continue;
                    // Effective size is the larger of the print volume and KeyVolumeSum, with
                    // negatives floored to 0. Volume 120 with KeyVolumeSum 180 gives 180.
                    double vol = Math.Max(Math.Max(0.0, e.Volume), Math.Max(0.0, e.KeyVolumeSum));
                    if (vol < thr) continue;
                    // The strict comparison keeps the earlier event on a tie.
                    if (best == null || vol > Math.Max(best.Volume, best.KeyVolumeSum)) best = e;
                }
            }

            if (best != null)
            {
                double vol = Math.Max(Math.Max(0.0, best.Volume), Math.Max(0.0, best.KeyVolumeSum));
                double px = KeyToPrice(best.Key);
                string dir = best.Side > 0 ? "BUY" : "SELL";
                double distTicks = V1YDistanceToCurrentEdgeTicks(px);
                // An edge counts as near within 10 ticks. With no valid edge the distance is
                // 999999, so near is false.
                bool near = distTicks <= 10;
                // Here vol is at least thr, so vol/max(thr,vol) is 1. The score is twice
                // V355DMinNativeConfidence plus 10 when near, capped at 100. A setting of 30 gives
                // 60, or 70 near the edge.
                double score = Math.Min(100.0, V355DMinNativeConfidence + ((V355DMinNativeConfidence) * vol / Math.Max(thr, vol)) + (near ? 10.0 : 0.0));
                string cls = "BT_TAPE_V52";
                // The cluster suffix needs 1.8 times the threshold: with thr 100, a size of 180
                // qualifies.
                if (vol >= thr * 1.8) cls += "+CLUSTER";
                if (near) cls += "+EDGE";
                return "A_UNIFIED|Src=TAPE_V52|Side=" + dir + "|Vol=" + Math.Round(vol,0).ToString() + "|Px=" + Math.Round(px,2).ToString() + "|Thr=" + Math.Round(thr,0).ToString() + "|Score=" + Math.Round(score,1).ToString() + "|Class=" + cls + "|Q=" + Math.Round(score,1).ToString() + "|Flags=V1Y_TAPE_RESEARCH|AtEdge=" + (near ? "1":"0") + "|Dist=" + V225F(Math.Round(distTicks,1));
            }

            // Context fallback, used only when no tape event passed. It needs the flag set and the
            // stored volume at or above the same threshold.
            if (unifiedContext != null && unifiedContext.HasV52BigTrade && unifiedContext.V52BigTradeVolume >= thr)
            {
                string cdir = unifiedContext.V52BigTradeSide > 0 ? "BUY" : "SELL";
                // CsvPlain keeps the source from breaking the "|" field layout, and an empty
                // source becomes "NONE".
                string csource = CsvPlain(unifiedContext.V52BigTradeSource);
                string su = (csource ?? "").ToUpperInvariant();
                string cclass = "BT_CONTEXT";
                // Checked in order, so the first match names the class. A source containing both
                // TAPE and CLUSTER becomes BT_TAPE_V52_CONTEXT.
                if (su.IndexOf("TAPE", StringComparison.OrdinalIgnoreCase) >= 0) cclass = "BT_TAPE_V52_CONTEXT";
                else if (su.IndexOf("CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0) cclass = "BT_CLUSTER_CONTEXT";
                else if (su.IndexOf("VAP", StringComparison.OrdinalIgnoreCase) >= 0 || su.IndexOf("FALLBACK", StringComparison.OrdinalIgnoreCase) >= 0) cclass = "BT_VAP_CONTEXT";
                if (unifiedContext.V52BigTradeAtEdge) cclass += "+EDGE";
                return "A_UNIFIED|Src=" + csource + "|Side=" + cdir + "|Vol=" + Math.Round(unifiedContext.V52BigTradeVolume,0).ToString() + "|Px=" + Math.Round(unifiedContext.V52BigTradePrice,2).ToString() + "|Thr=" + Math.Round(thr,0).ToString() + "|Score=" + Math.Round(unifiedContext.V52BigTradeScore,1).ToString() + "|Class=" + cclass + "|Q=" + Math.Round(unifiedContext.V52BigTradeScore,1).ToString() + "|Flags=V1Y_CONTEXT_BRIDGE_CHART_ALIGNED|AtEdge=" + (unifiedContext.V52BigTradeAtEdge ? "1" : "0") + "|Dist=" + Math.Round(unifiedContext.V52BigTradeDistanceToEdge,1).ToString();
            }

            // Unlike the early return, this NO_A reports the real threshold.
            return "NO_A|Src=NONE|Side=NONE|Vol=0|Px=0|Thr=" + Math.Round(thr,0).ToString() + "|Score=0|Class=NO_A|Q=0|Flags=NO_V52_TAPE|AtEdge=0|Dist=999999";
        }
        private double V1YDistanceToCurrentEdgeTicks(double price)
        {
            // Returns the 999999 sentinel for no tick size, a NaN or non-positive price, a missing
            // or invalid edge, or any exception. At tick 0.25, price 4510.50 against edge 4510.00
            // gives 2 ticks.
            if (TickSize <= 0.0 || double.IsNaN(price) || price <= 0.0) return 999999.0;
            try
            {
                if (unifiedContext != null && !double.IsNaN(unifiedContext.EdgePrice) && unifiedContext.EdgePrice > 0.0)
                    return Math.Abs(price - unifiedContext.EdgePrice) / TickSize;
            }
            catch
            {
            }
            return 999999.0;
        }
        /// <summary>
        /// Null or empty becomes "NONE". Pipes and commas turn into underscores so the value stays
        /// a single field.
        /// </summary>
        private string CsvPlain(string s) { if (string.IsNullOrEmpty(s)) return "NONE"; return s.Replace("|", "_").Replace(",", "_"); }

        // === V1Y OUTCOME GRID ===
        // No fixed ticks are emitted; this is a grid search per generated row.
        private string V1YOutcomeGridBest(BarOfSnapshot snap, int side)
        {
            // Needs a snapshot and a direction; side 0 yields "NA".
            if (snap == null || side == 0) return "NA";
            int[] targets = new int[] { 20, 30, 40, V410DROP_DIAG, 60 };
            int[] timeouts = new int[] { 40, 60, V410D20MacroMaxDays, V252TimeAnchorMaxAgeBars, 100, 120, V30ShutdownBusyWaitMs };
            // Excursions are measured once with the argument 30. Every grid cell judges the same
            // two numbers and only the thresholds vary.
            double mfeMax = V188FutureMfeTicks(snap, side, 30);
            double maeMax = V188FutureMaeTicks(snap, side, 30);
            string best = "NA";
            double bestMetric = -999999.0;
            double bestWR = 0.0;
            for (int i = 0; i < targets.Length; i++)
            {
                for (int j = 0; j < timeouts.Length; j++)
                {
                    int target = targets[i];
                    int timeout = timeouts[j];
                    // As coded, a cell wins when the favourable excursion reaches the timeout
                    // value and the adverse excursion stays under the target. It loses once the
                    // adverse excursion reaches the target.
                    bool win = mfeMax >= timeout && maeMax < target;
                    bool loss = maeMax >= target;
                    double metric;
                    // Wins score timeout/target, losses score -1, and other cells get a quarter of
                    // min(mfe,timeout)/target. With mfe 50 and mae 10, 20/40 wins with 2.0, while
                    // 20/60 scores min(50,60)/20*0.25 = 0.625.
                    if (win) metric = timeout / (double)Math.Max(1, target);
                    else if (loss) metric = -1.0;
                    else metric = Math.Min(mfeMax, timeout) / Math.Max(1.0, target) * 0.25;
                    // Strict > keeps the first cell in loop order on a tie: targets in the order
                    // listed, then timeouts in the order listed.
                    if (metric > bestMetric)
                    {
                        bestMetric = metric;
                        bestWR = win ? 100.0 : 0.0;
                        best = target.ToString() + "/" + timeout.ToString();
                    }
                }
            }
            // Output is "target/timeout", then WR as 100 or 0 for whether the chosen cell was a
            // win, then the metric as ExpR.
            return best + "|WR=" + Math.Round(bestWR,0).ToString() + "|ExpR=" + Math.Round(bestMetric,2).ToString();
        }
        private string V1YSetupDNA2(BarOfSnapshot snap, string setupClass, string bestEntry, string bt, string lq, string mg, string ac, string evr, string seq, V1XResearchContext v1x)
        {
            // Falls back to NO_EDGE when there is no context or no edge tag. A null v1x gives NA
            // for the swing, structure and time parts.
            string edge = unifiedContext != null ? (unifiedContext.EdgeTag ?? "NO_EDGE") : "NO_EDGE";
            return setupClass + "|Entry=" + bestEntry + "|Edge=" + edge + "|BT=" + V202Field(bt,"Class") + "|BTSide=" + V202Field(bt,"Side") + "|BTAtEdge=" + V202Field(bt,"AtEdge") + "|LQ=" + V202Field(lq,"State") + "|AC=" + ac + "|EVR=" + evr + "|SEQ=" + seq + "|Swing=" + (v1x==null?"NA":v1x.SwingState) + "|Struct=" + (v1x==null?"NA":v1x.StructureState) + "|Time=" + (v1x==null?"NA":v1x.TimeContextState);
        }

        // === V2-05 UNIFIED / BIGTRADE / LIQUIDITY / RESEARCH PRIORITY ===
        private string V205BigTradeFinal(BarOfSnapshot snap)
        {
            string v1YFinal = V1YBigTradeResearchFinal(snap);
            // A V1Y result that is not NO_A is returned unchanged, and the later class, flag and Q
            // steps are skipped.
            if (!string.IsNullOrEmpty(v1YFinal) && !v1YFinal.StartsWith("NO_A", StringComparison.OrdinalIgnoreCase)) return v1YFinal;
            // The unified core string is used only on the A path below, to add suffixes to the
            // class.
            string unified = V201UnifiedBigTradeCore(snap); // Native_Advanced/unified foldable source if available.
            string final = V202BigTradeFinal(snap);
            if (string.IsNullOrEmpty(final)) return "NO_A|Src=NONE|Class=NO_A|Q=0";
            if (final.StartsWith("NO_A", StringComparison.OrdinalIgnoreCase))
            {
                double nativeScore = 0.0;
                if (snap != null)
                {
                    // Fallback near-threshold check: find the largest single-price buy and sell
                    // volumes, then sum each with its neighbouring price keys.
                    double thr = V201AdaptiveBigTradeThreshold(snap);
                    double bestBuy = 0.0, bestSell = 0.0, blockBuy = 0.0, blockSell = 0.0;
                    int buyPx = 0, sellPx = 0;
                    if (snap.BuyByPrice != null)
                    {
                        foreach (var kv in snap.BuyByPrice) if (kv.Value > bestBuy) { bestBuy = kv.Value; buyPx = kv.Key; }
                        // buyPx stays 0 when no positive entry is found, and the block sum then
                        // stays 0. The block covers keys buyPx-1 to buyPx+1.
                        if (buyPx != 0) for (int p = buyPx - 1; p <= buyPx + 1; p++) { double v; if (snap.BuyByPrice.TryGetValue(p, out v)) blockBuy += Math.Max(0.0, v); }
                    }
                    if (snap.SellByPrice != null)
                    {
                        foreach (var kv in snap.SellByPrice) if (kv.Value > bestSell) { bestSell = kv.Value; sellPx = kv.Key; }
                        if (sellPx != 0) for (int p = sellPx - 1; p <= sellPx + 1; p++) { double v; if (snap.SellByPrice.TryGetValue(p, out v)) blockSell += Math.Max(0.0, v); }
                    }
                    double maxParent = Math.Max(Math.Max(bestBuy,bestSell), Math.Max(blockBuy,blockSell));
                    // The largest single or block value is scaled against 1.25 times the adaptive
                    // threshold and capped at V354ChallengeMinForce. With thr 200 and a largest
                    // value of 150, this gives 100*150/250 = 60 before the cap.
                    nativeScore = Math.Min(V354ChallengeMinForce, 100.0 * maxParent / Math.Max(1.0, thr * 1.25));
                    // The near-threshold flag is added only when the native score reaches
                    // V355DMinNativeConfidence. Otherwise Q=0 and NO_A are appended.
                    if (nativeScore >= V355DMinNativeConfidence)
                        return final + "|Q=" + Math.Round(nativeScore,1).ToString() + "|Flags=BT_NEAR_THRESHOLD";
                }
                return final + "|Q=0|Flags=NO_A";
            }
            // Class, flags and quality all come from the V202 verdict's Class and Score fields.
            string cls = V202Field(final, "Class");
            string flags = V205BigTradeFlags(final);
            double q = V205BigTradeQualityScore(final);
            if (!string.IsNullOrEmpty(unified)) {
                // Each suffix is added only if the class lacks that word, so running the step
                // twice does not repeat tags.
                if (unified.IndexOf("A_PARENT_RECON_TAPE", StringComparison.OrdinalIgnoreCase) >= 0 && unified.IndexOf("BT_CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0 && cls.IndexOf("PARENT_CLUSTER", StringComparison.OrdinalIgnoreCase) < 0) cls += "+PARENT_CLUSTER";
                if (unified.IndexOf("BT_ABSORBED", StringComparison.OrdinalIgnoreCase) >= 0 && cls.IndexOf("ABSORBED", StringComparison.OrdinalIgnoreCase) < 0) cls += "+ABSORBED";
                if (unified.IndexOf("BT_FLIP", StringComparison.OrdinalIgnoreCase) >= 0 && cls.IndexOf("FLIP", StringComparison.OrdinalIgnoreCase) < 0) cls += "+FLIP";
                if (unified.IndexOf("BT_EDGE_CONTEXT", StringComparison.OrdinalIgnoreCase) >= 0 && cls.IndexOf("EDGE", StringComparison.OrdinalIgnoreCase) < 0) cls += "+EDGE";
            }
            // Rebuilds a normalised A_UNIFIED record: six fields are copied from the V202 verdict,
            // plus the enriched class, the computed Q and the flags.
            return "A_UNIFIED|Src=" + V202Field(final,"Src") + "|Side=" + V202Field(final,"Side") + "|Vol=" + V202Field(final,"Vol") + "|Px=" + V202Field(final,"Px") + "|Thr=" + V202Field(final,"Thr") + "|Score=" + V202Field(final,"Score") + "|Class=" + cls + "|Q=" + Math.Round(q, 1).ToString() + "|Flags=" + flags;
        }
        private double V205BigTradeQualityScore(string bt)
        {
            // Empty or NO_A scores 0. If the Class field is missing, the whole string is searched
            // instead.
            if (string.IsNullOrEmpty(bt) || bt.StartsWith("NO_A", StringComparison.OrdinalIgnoreCase)) return 0.0;
            string cls = V202Field(bt, "Class"); if (string.IsNullOrEmpty(cls)) cls = bt;
            double q = V410BtMinLots;
            // Bonuses stack. "PARENT_CLUSTER" matches both CLUSTER and PARENT, and
            // "BT_TAPE_V52+CLUSTER+EDGE" gets V410BtMinLots+18+15.
            if (cls.IndexOf("CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0) q += 18;
            if (cls.IndexOf("CONSISTENT", StringComparison.OrdinalIgnoreCase) >= 0 || cls.IndexOf("CBA", StringComparison.OrdinalIgnoreCase) >= 0) q += 12;
            if (cls.IndexOf("PARENT", StringComparison.OrdinalIgnoreCase) >= 0) q += V410BtMinLots;
            if (cls.IndexOf("PRICE", StringComparison.OrdinalIgnoreCase) >= 0) q += 10;
            if (cls.IndexOf("BLOCK", StringComparison.OrdinalIgnoreCase) >= 0) q += 10;
            if (cls.IndexOf("EDGE", StringComparison.OrdinalIgnoreCase) >= 0) q += 15;
            if (cls.IndexOf("ABSORBED", StringComparison.OrdinalIgnoreCase) >= 0) q += 17;
            if (cls.IndexOf("FLIP", StringComparison.OrdinalIgnoreCase) >= 0) q += 12;
            if (cls.IndexOf("AGGRESSIVE", StringComparison.OrdinalIgnoreCase) >= 0) q += 10;
            double score;
            // A parsable Score field can only raise q, never lower it. Parsing uses the invariant
            // culture.
            if (double.TryParse(V202Field(bt,"Score"), NumberStyles.Float, CultureInfo.InvariantCulture, out score)) q = Math.Max(q, score);
            return Math.Max(0, Math.Min(100, q));
        }
        private string V205BigTradeFlags(string bt)
        {
            // Same gate and class lookup as the quality score, so flags and quality stay
            // consistent for one verdict.
            if (string.IsNullOrEmpty(bt) || bt.StartsWith("NO_A", StringComparison.OrdinalIgnoreCase)) return "NO_A";
            string cls = V202Field(bt, "Class"); if (string.IsNullOrEmpty(cls)) cls = bt;
            List<string> f = new List<string>();
            if (cls.IndexOf("PARENT", StringComparison.OrdinalIgnoreCase) >= 0) f.Add("PARENT");
            if (cls.IndexOf("CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0) f.Add("CLUSTER");
            if (cls.IndexOf("CONSISTENT", StringComparison.OrdinalIgnoreCase) >= 0 || cls.IndexOf("CBA", StringComparison.OrdinalIgnoreCase) >= 0) f.Add("CBA");
            if (cls.IndexOf("EDGE", StringComparison.OrdinalIgnoreCase) >= 0) f.Add("EDGE");
            if (cls.IndexOf("ABSORBED", StringComparison.OrdinalIgnoreCase) >= 0) f.Add("ABSORBED");
            if (cls.IndexOf("FLIP", StringComparison.OrdinalIgnoreCase) >= 0) f.Add("FLIP");
            if (cls.IndexOf("AGGRESSIVE", StringComparison.OrdinalIgnoreCase) >= 0) f.Add("AGGRESSIVE");
            // BT_BASIC marks a valid verdict whose class has none of the listed words.
            if (f.Count == 0) f.Add("BT_BASIC");
            return string.Join("+", f.ToArray());
        }

        // === V205 LIQUIDITY / RECOVERED EDGE PATCH ===
        // When the base map has no pool or no liquidity state, a valid recovered edge fills them in.
        // Acceptance falls back to the recovered edge when the base state reports AC_NO_EDGE.
        private string V205LiquidityMapFull(BarOfSnapshot snap)
        {
            string baseMap = V202LiquidityMapFull(snap);
            string recovered = V203RecoveredEdgeTag(snap);
            string state = V202Field(baseMap, "State");
            string pool = V202Field(baseMap, "Pool");
            string res = V202Field(baseMap, "Result");
            // A pool that is empty, NONE or NO_EDGE is replaced by the recovered tag only when
            // that tag passes V202IsPositiveTag.
            if (string.IsNullOrEmpty(pool) || pool == "NONE" || pool == "NO_EDGE")
                if (V202IsPositiveTag(recovered)) pool = recovered;
            // An empty or LIQ_NONE state is upgraded only when the recovered edge is within 16 by
            // V203RecoveredEdgeDistance.
            if (string.IsNullOrEmpty(state) || state == "LIQ_NONE")
                if (V202IsPositiveTag(recovered) && V203RecoveredEdgeDistance(snap) <= 16) state = "LIQ_RECOVERED_POOL";
            // Swept and Dist pass through from the base map unchanged. The recovered tag is always
            // appended, even when it was not used.
            return "State=" + state + "|Swept=" + V202Field(baseMap,"Swept") + "|Result=" + res + "|Pool=" + pool + "|Dist=" + V202Field(baseMap,"Dist") + "|Recovered=" + recovered;
        }
        private string V205AcceptanceState(BarOfSnapshot snap)
        {
            string baseState = V202AcceptanceState(snap);
            // A base state is kept unless it is empty or contains AC_NO_EDGE.
            if (!string.IsNullOrEmpty(baseState) && baseState.IndexOf("AC_NO_EDGE", StringComparison.OrdinalIgnoreCase) < 0) return baseState;
            string recovered; double edge, dist;
            if (!V203TryRecoveredEdge(snap, out recovered, out edge, out dist)) return baseState;
            if (snap == null || TickSize <= 0) return baseState;
            // inWindow means the bar's range spans the recovered edge.
            bool inWindow = snap.High >= edge && snap.Low <= edge;
            // A bar that misses the edge but lies within 8 falls through to the close-based tests
            // below.
            if (!inWindow && dist > 8) return "AC_RECOVERED_NOT_TESTED@" + recovered;
            // Failed acceptance is checked before plain acceptance. At tick 0.25 with edge 100,
            // high 100.50 and close 99.75 gives AC_FAILED_ACCEPT_UP.
            if (snap.High > edge + TickSize && snap.Close <= edge) return "AC_FAILED_ACCEPT_UP@" + recovered;
            if (snap.Low < edge - TickSize && snap.Close >= edge) return "AC_FAILED_ACCEPT_DOWN@" + recovered;
            // Acceptance needs a close more than one tick beyond the edge. A close within one tick
            // either way is AC_TEST.
            if (snap.Close > edge + TickSize) return "AC_ACCEPT_UP@" + recovered;
            if (snap.Close < edge - TickSize) return "AC_ACCEPT_DOWN@" + recovered;
            return "AC_TEST@" + recovered;
        }
        private string V205SequencePrimary(BarOfSnapshot snap, int side, string bt, string lq, string ac, string evr)
        {
            // The magnet text comes from V202MagnetMapFull here rather than from a caller
            // argument.
            string liqState = V202Field(lq,"State"), pool = V202Field(lq,"Pool"), mag = V202MagnetMapFull(snap);
            bool hasBT = !string.IsNullOrEmpty(bt) && !bt.StartsWith("NO_A", StringComparison.OrdinalIgnoreCase);
            // Edge, absorbed and flip are matched anywhere in the bt text, not only in its Class
            // field.
            bool edgeBT = bt.IndexOf("EDGE", StringComparison.OrdinalIgnoreCase) >= 0;
            bool absorbedBT = bt.IndexOf("ABSORBED", StringComparison.OrdinalIgnoreCase) >= 0;
            bool flipBT = bt.IndexOf("FLIP", StringComparison.OrdinalIgnoreCase) >= 0;
            bool effortFail = evr.IndexOf("NO_RESULT", StringComparison.OrdinalIgnoreCase) >= 0 || evr.IndexOf("OPPOSITE", StringComparison.OrdinalIgnoreCase) >= 0;
            bool failedAccept = ac.IndexOf("FAILED_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0;
            // "AC_ACCEPT" does not occur in "AC_FAILED_ACCEPT_UP", so failed acceptance never
            // counts as accepted.
            bool acceptedAi = ac.IndexOf("AC_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0;
            bool magnetConflict = mag.IndexOf("CONFLICT", StringComparison.OrdinalIgnoreCase) >= 0;
            // Rules are checked in priority order and the first match names the sequence. A sweep
            // needs failed acceptance plus either a big trade or an effort failure.
            if (liqState == "LIQ_SWEEP" && failedAccept && (hasBT || effortFail)) return "SweepFade";
            if ((liqState == "LIQ_TEST" || liqState == "LIQ_POOL" || liqState == "LIQ_RECOVERED_POOL") && failedAccept) return "PoolFailedAcceptance";
            if (acceptedAi && magnetConflict) return "AcceptedIntoConflict";
            if (effortFail && (liqState != "LIQ_NONE" || edgeBT || absorbedBT)) return "EffortFailReaction";
            if (hasBT && absorbedBT && edgeBT) return "EdgeBigTradeAbsorption";
            if (hasBT && flipBT) return "BigTradeFlipTrap";
            if (hasBT && edgeBT) return "BigTradeAtEdge";
            if (V202IsPositiveTag(pool) && magnetConflict) return "MagnetConflictContext";
            // Everything unmatched falls back to the V202 sequence logic.
            return V202SequencePrimary(snap, side, bt, lq, ac, evr);
        }
        private string V205SequenceTokens(BarOfSnapshot snap, string bt, string lq, string ac, string evr)
        {
            // Extra tokens are chained onto the V202 tokens with ">" separators, in a fixed order.
            string tokens = V202SequenceTokens(snap, bt, lq, ac, evr);
            if (!string.IsNullOrEmpty(bt) && !bt.StartsWith("NO_A", StringComparison.OrdinalIgnoreCase)) tokens += ">BT";
            if (bt.IndexOf("EDGE", StringComparison.OrdinalIgnoreCase) >= 0) tokens += ">BT_EDGE";
            if (bt.IndexOf("ABSORBED", StringComparison.OrdinalIgnoreCase) >= 0) tokens += ">BT_ABSORBED";
            if (bt.IndexOf("FLIP", StringComparison.OrdinalIgnoreCase) >= 0) tokens += ">BT_FLIP";
            string pool = V202Field(lq,"Pool"); if (V202IsPositiveTag(pool)) tokens += ">POOL";
            return tokens;
        }
        private string V205SetupClassPro(BarOfSnapshot snap, int side, string bt, string lq, string mg, string ac, string evr, string seq)
        {
            string state = V202Field(lq,"State"), pool = V202Field(lq,"Pool");
            string btFlags = V205BigTradeFlags(bt);
            // Sequence names map one-to-one first, then big-trade flags, then pool names. The
            // earliest match decides the class.
            if (seq == "SweepFade") return "LIQUIDITY_SWEEP_REVERSAL";
            if (seq == "PoolFailedAcceptance") return "LIQUIDITY_POOL_FAILED_ACCEPT";
            if (seq == "AcceptedIntoConflict") return "ACCEPTED_INTO_MAGNET_CONFLICT";
            if (seq == "EffortFailReaction") return "EFFORT_FAIL_REVERSAL";
            if (seq == "EdgeBigTradeAbsorption") return "BIGTRADE_EDGE_ABSORPTION";
            if (seq == "BigTradeFlipTrap") return "BIGTRADE_FLIP_TRAP";
            // The cluster-at-edge class needs both flags. An absorbed verdict without them still
            // gets its own class on the next line.
            if (btFlags.IndexOf("EDGE", StringComparison.OrdinalIgnoreCase) >= 0 && btFlags.IndexOf("CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0) return "BIGTRADE_CLUSTER_AT_EDGE";
            if (btFlags.IndexOf("ABSORBED", StringComparison.OrdinalIgnoreCase) >= 0) return "ABSORBED_BIGTRADE_REVERSAL";

            // PWH/PWL/PMH/PML/EQH/EQL/POOR are liquidity-pool reactions, not DO edge states.
            if (pool.IndexOf("PDH", StringComparison.OrdinalIgnoreCase) >= 0) return "PDH_REACTION_OR_SWEEP";
            // Pool names are substring-checked in this order, so a pool containing several names
            // takes the first listed here.
            if (pool.IndexOf("PDL", StringComparison.OrdinalIgnoreCase) >= 0) return "PDL_REACTION_OR_SWEEP";
            if (pool.IndexOf("PWH", StringComparison.OrdinalIgnoreCase) >= 0 || pool.IndexOf("PWL", StringComparison.OrdinalIgnoreCase) >= 0) return "PRIOR_WEEK_LIQUIDITY_REACTION";
            if (pool.IndexOf("PMH", StringComparison.OrdinalIgnoreCase) >= 0 || pool.IndexOf("PML", StringComparison.OrdinalIgnoreCase) >= 0) return "PRIOR_MONTH_LIQUIDITY_REACTION";
            if (pool.IndexOf("EQH", StringComparison.OrdinalIgnoreCase) >= 0 || pool.IndexOf("EQL", StringComparison.OrdinalIgnoreCase) >= 0) return "EQUAL_HIGH_LOW_LIQUIDITY";
            if (pool.IndexOf("POOR", StringComparison.OrdinalIgnoreCase) >= 0) return "POOR_EXTREME_REVISIT";
            // The recovered-pool class applies only when no named pool matched above.
            if (state == "LIQ_RECOVERED_POOL") return "RECOVERED_EDGE_REACTION";
            return V202SetupClassPro(snap, side, bt, lq, mg, ac, evr, seq);
        }
        private double V205SetupScorePro(BarOfSnapshot snap, double bestEntryR, string bt, string lq, string mg, string ac, string evr, string seq)
        {
            // The V202 score is already clamped, so the bonuses below can push it past 100 until
            // the final clamp.
            double s = V202SetupScorePro(snap, bestEntryR, bt, lq, mg, ac, evr, seq);
            double q = V205BigTradeQualityScore(bt);
            // Big-trade quality adds 12% of q, capped at 12: q 50 gives 6 and q 100 gives 12.
            s += Math.Min(12.0, q * 0.12);
            if (seq == "SweepFade" || seq == "PoolFailedAcceptance" || seq == "EffortFailReaction" || seq == "EdgeBigTradeAbsorption") s += 8;
            if (V202Field(lq,"State") == "LIQ_RECOVERED_POOL") s += 5;
            if (bestEntryR >= 3.0) s += 5;
            return Math.Max(0, Math.Min(100, s));
        }
        private string V205ResearchPriority(BarOfSnapshot snap, int side, double bestEntryR, string bt, string lq, string mg, string ac, string evr, string seq)
        {
            // Priority goes to the top sequences first, then a quality of at least 65, then a
            // liquidity entry with R of at least 3.0, before the V202 fallback.
            if (seq == "SweepFade" || seq == "PoolFailedAcceptance" || seq == "EffortFailReaction" || seq == "EdgeBigTradeAbsorption") return "MINE_TOP_SEQUENCE";
            if (V205BigTradeQualityScore(bt) >= 65) return "MINE_BIGTRADE_QUALITY";
            if (bestEntryR >= 3.0 && (V202Field(lq,"State") == "LIQ_SWEEP" || V202Field(lq,"State") == "LIQ_TEST")) return "MINE_LIQUIDITY_ENTRY";
            return V202ResearchPriority(snap, side, bestEntryR, bt, lq, mg, ac, evr, seq);
        }
        private string V205DNAKey(BarOfSnapshot snap, int side, string bt, string lq, string mg, string ac, string evr, string seq, string entry)
        {
            // An empty or NONE pool takes the shared edge tag instead, or NO_EDGE when there is no
            // context.
            string pool = V202Field(lq,"Pool"); if (string.IsNullOrEmpty(pool) || pool == "NONE") pool = unifiedContext != null ? (unifiedContext.EdgeTag ?? "NO_EDGE") : "NO_EDGE";
            // With no Class field, the class part is NO_A for empty verdicts and BT for any other
            // text.
            string cls = V202Field(bt,"Class"); if (string.IsNullOrEmpty(cls)) cls = bt.StartsWith("NO_A", StringComparison.OrdinalIgnoreCase) ? "NO_A" : "BT";
            // Most parts pass through V205Short. The liquidity state and the entry are written as
            // given.
            return (side>0?"LONG":"SHORT")+"|"+V205Short(pool)+"|"+V202Field(lq,"State")+"|"+V205Short(ac)+"|"+V205Short(evr)+"|"+V205Short(seq)+"|"+V205Short(cls)+"|"+entry;
        }
    }
}
