/*
 * Builds one bar's row of extra research fields as a list of strings, in a fixed column order.
 * Footprint values come from the footprint snapshot when one is given, and otherwise from the live
 * akOf fields. DOM values come the same way from the DOM snapshot or the live DOM fields. From
 * these it derives side votes, quality scores, tiers and gate flags, appends them, then appends
 * blocks built by helper methods and the per-bar decision and signal audits looked up by bar
 * index. The final list is always padded or trimmed to AKMasterResearchExtraFieldCount(), so the
 * position of every Add call defines a column.
 */
#region Using declarations
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Web.Script.Serialization;
using System.Globalization;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using QPoint = System.Windows.Point;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Data;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// snap, fs and ds may each be null, and each null selects a fallback. A null snap uses
        /// CurrentBar as the bar index. A null fs uses the live footprint fields. A null ds uses
        /// the live DOM fields. domAge only feeds the depth freshness percentage, and hasDepth is
        /// taken as given by the caller. No exception escapes, and the returned count always equals
        /// AKMasterResearchExtraFieldCount().
        /// </summary>
        private List<string> AKMasterResearchExtraValues(BarOfSnapshot snap, AKOFFootprintDomSnapshot fs, AKOFDomLiveSnapshot ds, int domAge, bool hasDepth)
        {
            // Declared outside the try so the catch and the padding after it still see whatever
            // fields were added before a failure.
            List<string> v = new List<string>();
            try
            {
                // The bar index comes from the snapshot when present, so a historical row keeps
                // its own bar rather than the bar being processed now.
                int barIdx = (snap != null ? snap.BarIndex : CurrentBar);
                bool hasFp = (fs != null);
                // hasDom needs at least one depth event. The DOM source choice below only tests ds
                // != null, so a snapshot with zero events still supplies its values but reports 0
                // in the DOM-present column.
                bool hasDom = (ds != null && ds.DepthEvents > 0);

                // ---- share reads ----
                double o50 = (hasFp ? fs.FP_HasVol50 : akOfFpHasVol50);
                double o100 = (hasFp ? fs.FP_HasVol100 : akOfFpHasVol100);
                double o200 = (hasFp ? fs.FP_HasVol200 : akOfFpHasVol200);
                int sBuy = (hasFp ? fs.FP_StackedImbBuy : akOfFpStackedImbBuy);
                int sSell = (hasFp ? fs.FP_StackedImbSell : akOfFpStackedImbSell);
                int imbB = (hasFp ? fs.FP_ImbBuyLevels : akOfFpImbBuyLevels);
                int imbS = (hasFp ? fs.FP_ImbSellLevels : akOfFpImbSellLevels);
                double absV = (hasFp ? fs.FP_AbsVolume : akOfFpAbsVolume);
                int absB = (hasFp ? fs.FP_AbsBuyLevel : akOfFpAbsBuyLevel);
                int absS = (hasFp ? fs.FP_AbsSellLevel : akOfFpAbsSellLevel);
                int iceB = (hasFp ? fs.ICE_BuyProxy : akOfIceBuyProxy);
                int iceS = (hasFp ? fs.ICE_SellProxy : akOfIceSellProxy);
                string primF = (hasFp ? fs.AK_PrimaryFpEvent : akOfPrimaryFpEvent);
                // Event price is the vol-50 print price when a vol-50 print exists, otherwise the
                // bar POC price; the same rule applies to the live fields.
                double ef = (hasFp ? (fs.FP_HasVol50>0.0 ? fs.FP_Vol50Price : fs.FP_BarPOCPrice) : (akOfFpHasVol50>0.0 ? akOfFpVol50Price : akOfFpBarPocPrice));
                // Event volume is the larger of the vol-50 volume and the POC volume, whichever
                // source was chosen.
                double evol = (hasFp ? Math.Max(fs.FP_Vol50Volume, fs.FP_BarPOCVolume) : Math.Max(akOfFpVol50Volume, akOfFpBarPocVolume));
                double edlt = (hasFp ? fs.FP_Vol50Delta : akOfFpVol50Delta);
                // Event side is only the sign of the vol-50 delta: positive gives 1, negative
                // gives -1, zero gives 0.
                int efSide = (edlt > 0.0 ? 1 : (edlt < 0.0 ? -1 : 0));
                // Example with delta -20, imbalance levels 2 and 3, absorption 40, one vol-50
                // print and no 100 or 200 prints: 20 + 30 + 20 + 10 = 80. The 100-print count is
                // weighted by whatever V410BtMinLots holds, and the sum is capped at 100.
                double evq = Math.Min(100.0, Math.Abs(edlt) + Math.Max(imbB,imbS)*10.0 + absV/2.0 + o50*10.0 + o100*V410BtMinLots + o200*35.0);

                // ---- diagonal imbalance ----
                int imbSide = (sBuy >= sSell ? (sBuy > 0 ? 1 : 0) : -1);
                int imbRun = Math.Max(imbB, imbS);
                // Math.Max(1, imbRun) keeps a stacked count from being zeroed when no imbalance
                // levels were counted. Stacked 3 with run 0 gives 3; with run 4 it gives 12.
                double imbIntensity = Math.Max(sBuy, sSell) * Math.Max(1, imbRun);
                // ---- absorption ----
                int absSide = (absB > absS ? 1 : (absS > absB ? -1 : 0));
                // ---- native iceberg (NT evented) ----
                int icSide = (iceB > iceS ? 1 : (iceS > iceB ? -1 : 0));
                // The native confidence constant is added only when either iceberg proxy is above
                // zero. Half the absorption volume is added on top, and the result is capped at
                // 100.
                double icQ = Math.Min(100.0, (Math.Max(iceB,iceS) > 0 ? V355DMinNativeConfidence : 0.0) + absV/2.0);
                // ---- DOM migration ----
                double domAddB = (ds != null ? ds.AddedBid : akOfDomAddedBid);
                double domAddA = (ds != null ? ds.AddedAsk : akOfDomAddedAsk);
                double domRemB = (ds != null ? ds.RemovedBid : akOfDomRemovedBid);
                double domRemA = (ds != null ? ds.RemovedAsk : akOfDomRemovedAsk);
                double domSup = (ds != null ? ds.SupportVolume : akOfDomSupportVolume);
                double domPre = (ds != null ? ds.PressureVolume : akOfDomPressureVolume);
                // Queue imbalance is always read from the live field, whichever DOM source was
                // chosen.
                double qAbs = Math.Abs(akvNextQueueImbalance);
                double domAddNet = domAddB - domAddA;
                double domRemNet = domRemB - domRemA;
                // Example: added bid 50, added ask 20 gives net add 30; removed bid 10, removed
                // ask 40 gives net remove -30. migNet is then 30 - (-30) = 60, so the tag is
                // BID_MIGRATION and the side is 1.
                double migNet = domAddNet - domRemNet;
                // hasDepth is tested first, so without depth the tag is NO_DEPTH_SOURCE. migSide
                // on the next line is still computed from migNet.
                string domOx = (!hasDepth ? "NO_DEPTH_SOURCE" : (migNet > 0.0 ? "BID_MIGRATION" : (migNet < 0.0 ? "ASK_MIGRATION" : "DEPTH_NEUTRAL")));
                int migSide = (migNet > 0.0 ? 1 : (migNet < 0.0 ? -1 : 0));
                // Age is clamped to at least 0 and at most 100, then subtracted from 100 with a
                // floor of 1. Age 30 gives 70, age 150 gives 1, a negative age gives 100, and no
                // depth gives 0.
                double depthFreshPct = (hasDepth ? Math.Max(1.0, 100.0 - Math.Min(100.0, (double)Math.Max(0,domAge))) : 0.0);

                // ---- LEVEL (v392) ----
                // Discovery: read native Os-derived audit (AKVNext evidence), no invented touch math.
                AKVNextBigTradeEvent lvBig = AKMasterCurrentBarBigTrade(snap, barIdx);
                string lvCls = (lvBig != null && !string.IsNullOrEmpty(lvBig.FinalClass) ? lvBig.FinalClass : "NONE");
                int lvSide = (lvBig != null ? lvBig.Side : 0);
                double lvVol = (lvBig != null ? lvBig.Volume : 0.0);
                double lvScore = (lvBig != null ? lvBig.Score : 0.0);
                bool lvEdge = (lvBig != null && lvBig.IsAtEdge);
                bool lvAbs = (lvBig != null && lvBig.IsAbsorbed);
                // Continuation holds if the big-trade class contains CONT or the live acceptance
                // state contains ACCEPT. Rejection holds if the trade was absorbed or the state
                // contains FAILED.
                bool lvCont = (lvCls.Contains("CONT") || akvNextAcceptanceState.Contains("ACCEPT"));
                bool lvRej = (lvAbs || akvNextAcceptanceState.Contains("FAILED"));

                // ---- Setup standards (v392) ----
                string setupClassV2 = V156SetupClass(snap);
                double setupScoreV2 = V156SetupScore(snap);
                // Family count: how many independent agreement families fire on this bar.
                int family = 0;
                if (lvVol > 0.0) family++;          // big trade
                if (o50 > 0.0) family++;            // vol-50 print
                if (imbRun > 0) family++;           // stacked imbalance
                if (absV > 0.0) family++;           // absorption volume
                if (hasDepth) family++;             // depth context
                if (!string.IsNullOrEmpty(akvNextAcceptanceState) && akvNextAcceptanceState != "NONE") family++; // acceptance
                // Example with four families: 60, plus the setup score, evq and big-trade score
                // each scaled by V410PaceQuietSecFrac, capped at 100.
                double paceQ = Math.Min(100.0, family*15.0 + setupScoreV2*V410PaceQuietSecFrac + evq*V410PaceQuietSecFrac + lvScore*V410PaceQuietSecFrac);
                // Ice/iceberg quality (W-8/W-9 v392): edge-anchored native evidence.
                double iceQuality = Math.Min(100.0, (lvEdge?25.0:0.0) + (o50>0.0?15.0:0.0) + (absV>0.0?V410BtMinLots:0.0) + (imbRun>0?15.0:0.0) + (hasDepth?10.0:0.0) + Math.Min(15.0, setupScoreV2/10.0));
                // Thresholds are inclusive: 75 and up is ELITE, 55 GOOD, 35 WATCH, and anything
                // lower is WEAK. The example score of 73 is GOOD.
                string iceTier = (iceQuality>=75.0?"ELITE":(iceQuality>=55.0?"GOOD":(iceQuality>=35.0?"WATCH":"WEAK")));
                // Elite/tiered execution gates per user standards.
                double eliteQ = Math.Min(100.0, iceQuality*0.55 + paceQ*0.45);
                string eliteTier = (eliteQ>=80.0?"A_PLUS":(eliteQ>=65.0?"A":(eliteQ>=50.0?"B":"RESEARCH_ONLY")));
                // Continuation vs absorption gates (W-13/W-16/W-17).
                // v403-R1.1: edgeNear must NOT be bar-global. Bar-global edge evidence lets the liquidity-edge gates pass on every bar.
                bool edgeNear = !string.IsNullOrEmpty(akvNextNearestEdgeTag) && akvNextNearestEdgeDistanceTicks<=8.0;
                bool alignOk = (edgeNear || lvEdge || o50>0.0);
                bool flowOk = (lvVol>0.0 || o50>0.0 || imbRun>0 || absV>0.0 || hasDepth);
                // Held at true here, so the HTF column is always 1.
                bool htfOk = true; // v353: no BarsArray(1)/DataSeries here; HTF is evidence/display, not a per-bar execution blocker
                // flowOk is true whenever hasDepth is true, so execOk, and the READY status below,
                // follow from depth alone.
                bool execOk = (alignOk || flowOk);
                // All three must hold. This flag picks the trade setup column, the TRADE/RESEARCH
                // mode and the filter reason written below.
                bool contAgreeV2 = (eliteQ>=65.0 && alignOk && flowOk);

                // The constant tags lead the row; inserting or removing any Add shifts every later
                // column.
                v.Add("V214_DNA_ANALYTICS_READY");
                v.Add("FULL_ONLY");
                v.Add(execOk ? "READY" : "PARTIAL");
                v.Add("NO_DATA_TEXT_NOT_NAN");
                v.Add(barIdx.ToString());
                // Without a footprint snapshot, the footprint bar column reads NO_FP_SNAPSHOT and
                // the age column reads the 999999 sentinel.
                v.Add(hasFp ? barIdx.ToString() : "NO_FP_SNAPSHOT");
                v.Add(hasFp ? "0" : "999999");
                v.Add(hasFp ? "1" : "0");
                v.Add(hasDom ? "1" : "0");
                v.Add(hasDepth ? "1" : "0");
                v.Add("800_PLUS");
                v.Add("1");
                v.Add(string.IsNullOrEmpty(primF) ? "NONE" : primF);
                v.Add(efSide.ToString());
                // Numeric values go through AKVNextFmt, so the formatting of every number column
                // depends on that helper.
                v.Add(AKVNextFmt(ef));
                v.Add(AKVNextFmt(evol));
                v.Add(AKVNextFmt(edlt));
                v.Add(AKVNextFmt(evq));
                // The near-edge value comes from the same source as the other footprint reads.
                v.Add(hasFp ? AKVNextFmt(fs.FP_Vol50NearEdge) : AKVNextFmt(akOfFpVol50NearEdge));
                v.Add(string.IsNullOrEmpty(akvNextNearestEdgeTag) ? "NO_EDGE" : akvNextNearestEdgeTag);
                v.Add(AKVNextFmt(o50));
                v.Add(AKVNextFmt(o100));
                v.Add(AKVNextFmt(o200));
                v.Add((imbB + imbS).ToString());
                v.Add(imbSide.ToString());
                v.Add(imbRun.ToString());
                v.Add(AKVNextFmt(imbIntensity));
                v.Add(absSide.ToString());
                v.Add(AKVNextFmt(absV));
                // Absorption at edge checks only absorption volume and the live edge distance.
                // Unlike edgeNear, it does not require an edge tag.
                v.Add(absV > 0.0 && akvNextNearestEdgeDistanceTicks <= 8.0 ? "1" : "0");
                v.Add(icSide.ToString());
                v.Add(AKVNextFmt(icQ));
                v.Add(domOx);
                v.Add(migSide.ToString());
                v.Add(AKVNextFmt(qAbs));
                v.Add(AKVNextFmt(domAddNet));
                v.Add(AKVNextFmt(domRemNet));
                v.Add(AKVNextFmt(migNet));
                // Pressure minus support, so a positive value means pressure volume exceeded
                // support volume.
                v.Add(AKVNextFmt(domPre - domSup));
                v.Add(AKVNextFmt(depthFreshPct));
                v.Add(lvCls);
                v.Add(lvSide.ToString());
                v.Add(AKVNextFmt(lvVol));
                v.Add(AKVNextFmt(lvScore));
                v.Add(lvEdge ? "1" : "0");
                v.Add(lvAbs ? "1" : "0");
                v.Add(lvCont ? "1" : "0");
                v.Add(lvRej ? "1" : "0");
                v.Add(string.IsNullOrEmpty(setupClassV2) ? "NONE" : setupClassV2);
                // The setup class is written only when contAgreeV2 holds; otherwise the column
                // reads RESEARCH_ONLY.
                v.Add(contAgreeV2 ? setupClassV2 : "RESEARCH_ONLY");
                v.Add(AKVNextFmt(setupScoreV2));
                v.Add(AKVNextFmt(eliteQ));
                v.Add("DISCOVERY");
                v.Add(contAgreeV2 ? "TRADE" : "RESEARCH");
                v.Add(contAgreeV2 ? "NONE" : "QUALITY_OR_CONTEXT_FILTER");
                // The sequence is written twice: raw, then with NONE mapped to NO_SEQUENCE.
                v.Add(akvNextSequencePrimary);
                v.Add(akvNextSequencePrimary == "NONE" ? "NO_SEQUENCE" : akvNextSequencePrimary);
                // paceQ fills two columns (this one and the one after family), and eliteQ likewise
                // appears twice.
                v.Add(AKVNextFmt(paceQ));
                v.Add(family.ToString());
                v.Add(AKVNextFmt(paceQ));
                v.Add(AKVNextFmt(iceQuality));
                v.Add(iceTier);
                v.Add(AKVNextFmt(eliteQ));
                v.Add(eliteTier);
                v.Add(edgeNear ? "1" : "0");
                v.Add(alignOk ? "1" : "0");
                v.Add(flowOk ? "1" : "0");
                v.Add(htfOk ? "1" : "0");
                v.Add(execOk ? "1" : "0");
                v.Add(contAgreeV2 ? "1" : "0");

                // ---- quote impact / OFI ----
                AKQuoteImpactFrame quoteImpact = AKQGetQuoteImpactForSnapshot(snap);
                v.Add(quoteImpact == null ? "NONE" : quoteImpact.DepthMode);
                v.Add(quoteImpact == null ? "Q0_NO_OFI" : quoteImpact.OFISourceQuality);
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.OFIBestBidAsk));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.OFIBestBidAskZ));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.HistoricalProxyOFI));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.HistoricalProxyOFIZ));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.OFIMultiLevel3));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.OFIMultiLevel5));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.OFIMultiLevel10));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.QueueImbalanceBest));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.QueueImbalance5L));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.MicroPricePremiumTicks));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.DepthAdjustedOFI));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.ExpectedImpactTicks));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.ActualImpactTicks));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.ImpactResidualTicks));
                // The agreement, divergence, shock and fail fields are written as integers without
                // AKVNextFmt.
                v.Add((quoteImpact == null ? 0 : quoteImpact.OFIDeltaAgreement).ToString());
                v.Add((quoteImpact == null ? 0 : quoteImpact.OFIPriceDivergence).ToString());
                v.Add((quoteImpact == null ? 0 : quoteImpact.OFIShockAtEdge).ToString());
                v.Add((quoteImpact == null ? 0 : quoteImpact.OFIFailAtEdge).ToString());
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.BidReloadScore));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.AskReloadScore));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.BidPullScore));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.AskPullScore));
                v.Add(AKVNextFmt(quoteImpact == null ? 0.0 : quoteImpact.BookThinnessScore));
                v.Add(quoteImpact == null ? "OFI_NONE" : quoteImpact.OFISetupHint);

                // ---- DOM diagnostics, research DNA, knowledge and discovery blocks ----
                List<string> domDiagValues = AKV205DomDiagnosticValues(ds);
                v.AddRange(domDiagValues);
                List<string> dnaValues = AKV214ResearchDnaValues(snap, fs, ds, hasDepth, setupClassV2, setupScoreV2, eliteQ, family, paceQ, iceQuality, iceTier, lvVol, lvSide, lvCls, o50, imbB, imbS, absV);
                v.AddRange(dnaValues);
                List<string> knowledgeValues = AKV215KnowledgeValues(snap, setupClassV2, setupScoreV2, eliteQ, family, paceQ, iceQuality, iceTier, lvVol, lvSide, lvCls, o50, imbB, imbS, absV, hasDepth);
                v.AddRange(knowledgeValues);
                List<string> discoveryValues = AKV216DiscoveryValues(snap, setupClassV2, setupScoreV2, eliteQ, family, paceQ, iceQuality, iceTier, lvVol, lvSide, lvCls, o50, imbB, imbS, absV, hasDepth);
                v.AddRange(discoveryValues);

                // The lookup runs only with a snapshot. With a null snap the audit stays null even
                // if the map holds an entry for CurrentBar.
                V221DecisionAudit decisionAuditForBar = null; if (snap != null) v221DecisionAuditByBar.TryGetValue(snap.BarIndex, out decisionAuditForBar);
                v.Add("V221_CANONICAL_V1");
                v.Add(EnableResearchMode ? "ON" : "OFF");
                // Missing audit gives NO_FROZEN_DECISION, while an audit with a null Decision
                // gives WAIT.
                v.Add(decisionAuditForBar == null ? "NO_FROZEN_DECISION" : (decisionAuditForBar.Decision ?? "WAIT"));
                v.Add(decisionAuditForBar == null ? "NONE" : (decisionAuditForBar.Setup ?? "NONE"));
                v.Add(decisionAuditForBar == null ? "NO_AUDIT" : (decisionAuditForBar.Reason ?? "NONE"));
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.CandidateSide.ToString());
                v.Add(decisionAuditForBar == null ? "0" : AKVNextFmt(decisionAuditForBar.CandidateScore));
                v.Add(decisionAuditForBar != null && decisionAuditForBar.LocationPassed ? "1" : "0");
                v.Add(decisionAuditForBar != null && decisionAuditForBar.EventPassed ? "1" : "0");
                v.Add(decisionAuditForBar != null && decisionAuditForBar.StructurePassed ? "1" : "0");
                v.Add(decisionAuditForBar != null && decisionAuditForBar.MomentumPassed ? "1" : "0");
                v.Add(decisionAuditForBar != null && decisionAuditForBar.HtfPassed ? "1" : "0");
                v.Add(decisionAuditForBar != null && decisionAuditForBar.CooldownPassed ? "1" : "0");
                v.Add(decisionAuditForBar == null ? "NO_EDGE" : (decisionAuditForBar.EdgeTag ?? "NO_EDGE"));
                v.Add(decisionAuditForBar == null ? "NO_DATA" : AKVNextFmt(decisionAuditForBar.EdgeDistanceTicks));
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.LocationSide.ToString());
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.EventCount.ToString());
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.FreshTriggerCount.ToString());
                v.Add(decisionAuditForBar != null && decisionAuditForBar.SweepTrigger ? "1" : "0");
                // Age columns use 999 when no audit exists, distinct from a real age of 0.
                v.Add(decisionAuditForBar == null ? "999" : decisionAuditForBar.SweepAgeBars.ToString());
                v.Add(decisionAuditForBar != null && decisionAuditForBar.RejectionTrigger ? "1" : "0");
                v.Add(decisionAuditForBar == null ? "999" : decisionAuditForBar.RejectionAgeBars.ToString());
                v.Add(decisionAuditForBar != null && decisionAuditForBar.AbsorptionTrigger ? "1" : "0");
                v.Add(decisionAuditForBar == null ? "999" : decisionAuditForBar.AbsorptionAgeBars.ToString());
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.AbsorptionSide.ToString());
                v.Add(decisionAuditForBar == null ? "0" : AKVNextFmt(decisionAuditForBar.AbsorptionScore));
                v.Add(decisionAuditForBar != null && decisionAuditForBar.AcceptanceTrigger ? "1" : "0");
                v.Add(decisionAuditForBar == null ? "999" : decisionAuditForBar.AcceptanceAgeBars.ToString());
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.AcceptanceSide.ToString());
                v.Add(decisionAuditForBar == null ? "0" : AKVNextFmt(decisionAuditForBar.AcceptanceScore));
                v.Add(decisionAuditForBar == null ? "AC_NA" : (decisionAuditForBar.AcceptanceTag ?? "AC_NA"));
                v.Add(decisionAuditForBar != null && decisionAuditForBar.BigTradeTrigger ? "1" : "0");
                v.Add(decisionAuditForBar == null ? "999" : decisionAuditForBar.BigTradeAgeBars.ToString());
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.BigTradeEventSide.ToString());
                v.Add(decisionAuditForBar == null ? "0" : AKVNextFmt(decisionAuditForBar.BigTradeEventVolume));
                v.Add(decisionAuditForBar == null ? "NONE" : (decisionAuditForBar.BigTradeEventSource ?? "NONE"));
                v.Add(decisionAuditForBar != null && decisionAuditForBar.ThreeDriveConfirmed ? "1" : "0");
                v.Add(decisionAuditForBar != null && decisionAuditForBar.ThreeDriveFirstTouch ? "1" : "0");
                v.Add(decisionAuditForBar != null && decisionAuditForBar.ThreeDriveRetest ? "1" : "0");
                v.Add(decisionAuditForBar == null ? "999" : decisionAuditForBar.ThreeDriveAgeBars.ToString());
                v.Add(decisionAuditForBar == null ? "STRUCT_NA" : (decisionAuditForBar.StructureState ?? "STRUCT_NA"));
                v.Add(decisionAuditForBar == null ? "NONE" : (decisionAuditForBar.StructureEvent ?? "NONE"));
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.FlowSide.ToString());
                v.Add(decisionAuditForBar == null ? "0" : AKVNextFmt(decisionAuditForBar.FlowScore));
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.MomentumSide.ToString());
                v.Add(decisionAuditForBar == null ? "0" : AKVNextFmt(decisionAuditForBar.MomentumScore));
                v.Add(decisionAuditForBar == null ? "MOMENTUM_NA" : (decisionAuditForBar.MomentumTag ?? "MOMENTUM_NA"));
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.Htf15Side.ToString());
                v.Add(decisionAuditForBar == null ? "0" : AKVNextFmt(decisionAuditForBar.Htf15Score));
                v.Add(decisionAuditForBar == null ? "HTF15_NA" : (decisionAuditForBar.Htf15Structure ?? "HTF15_NA"));
                v.Add(decisionAuditForBar == null ? "NONE" : (decisionAuditForBar.BigTradeSource ?? "NONE"));
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.BigTradeSide.ToString());
                v.Add(decisionAuditForBar == null ? "0" : AKVNextFmt(decisionAuditForBar.BigTradeVolume));
                v.Add(decisionAuditForBar == null ? "TIME_NA" : (decisionAuditForBar.TimePhase ?? "TIME_NA"));
                v.Add(decisionAuditForBar == null ? "TIME_NA" : (decisionAuditForBar.TimeEquilibrium ?? "TIME_NA"));
                v.Add(decisionAuditForBar == null ? "0" : AKVNextFmt(decisionAuditForBar.TimeScore));
                v.Add(decisionAuditForBar != null && decisionAuditForBar.DomDataAvailable ? "1" : "0");
                // Cumulative delta prefers the audit copy, then the snapshot, then "0" when both
                // are absent.
                v.Add(decisionAuditForBar == null ? (snap == null ? "0" : AKVNextFmt(snap.CumulativeDelta)) : AKVNextFmt(decisionAuditForBar.CumulativeDelta));
                v.Add(decisionAuditForBar == null ? (snap == null ? "0" : AKVNextFmt(snap.SessionCumulativeDelta)) : AKVNextFmt(decisionAuditForBar.SessionCumulativeDelta));
                // This marker string is written here and again before the frozen block, giving two
                // columns with the same text.
                v.Add("V224_RENDER_ISOLATION_FROZEN_AUDIT_V1");
                // With no audit, the live render-cache fields are written instead of the copy
                // stored in the audit.
                v.Add(decisionAuditForBar == null ? v222RenderCacheVersion.ToString(CultureInfo.InvariantCulture) : decisionAuditForBar.V222RenderCacheVersion.ToString(CultureInfo.InvariantCulture));
                v.Add(decisionAuditForBar == null ? v222LastPublishedRenderBar.ToString(CultureInfo.InvariantCulture) : decisionAuditForBar.V222RenderPublishedBar.ToString(CultureInfo.InvariantCulture));
                v.Add(decisionAuditForBar == null ? (v222RetestState ?? "IDLE") : (decisionAuditForBar.V222RetestState ?? "IDLE"));
                v.Add(decisionAuditForBar != null && decisionAuditForBar.V222RetestArmActive ? "1" : "0");
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.V222RetestArmSide.ToString());
                v.Add(decisionAuditForBar == null ? "NONE" : (decisionAuditForBar.V222RetestArmSetup ?? "NONE"));
                v.Add(decisionAuditForBar == null ? "-1" : decisionAuditForBar.V222RetestArmAgeBars.ToString(CultureInfo.InvariantCulture));
                // A NaN arm edge price is written as NA rather than formatted.
                v.Add(decisionAuditForBar == null || double.IsNaN(decisionAuditForBar.V222RetestArmEdgePrice) ? "NA" : AKVNextFmt(decisionAuditForBar.V222RetestArmEdgePrice));
                v.Add(decisionAuditForBar != null && decisionAuditForBar.V222RetestTouched ? "1" : "0");
                // -1000000 is the no-audit value for the retest confirm bar, while the other bar
                // columns in this block use -1.
                v.Add(decisionAuditForBar == null ? "-1000000" : decisionAuditForBar.V222RetestConfirmBar.ToString(CultureInfo.InvariantCulture));
                v.Add("V224_RENDER_ISOLATION_FROZEN_AUDIT_V1");
                v.Add(decisionAuditForBar != null && decisionAuditForBar.V224FrozenAvailable ? "1" : "0");
                v.Add(decisionAuditForBar == null ? "-1" : decisionAuditForBar.V224FrozenTriggerBar.ToString(CultureInfo.InvariantCulture));
                v.Add(decisionAuditForBar == null ? "NA" : (decisionAuditForBar.V224FrozenTriggerTime ?? "NA"));
                v.Add(decisionAuditForBar == null ? "-1" : decisionAuditForBar.V224FrozenConfirmBar.ToString(CultureInfo.InvariantCulture));
                v.Add(decisionAuditForBar == null ? "NA" : (decisionAuditForBar.V224FrozenConfirmTime ?? "NA"));
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.V224FrozenSide.ToString());
                v.Add(decisionAuditForBar == null ? "NONE" : (decisionAuditForBar.V224FrozenSetup ?? "NONE"));
                v.Add(decisionAuditForBar == null ? "0" : AKVNextFmt(decisionAuditForBar.V224FrozenScore));
                v.Add(decisionAuditForBar == null ? "NO_EDGE" : (decisionAuditForBar.V224FrozenEdgeTag ?? "NO_EDGE"));
                v.Add(decisionAuditForBar == null || double.IsNaN(decisionAuditForBar.V224FrozenEdgePrice) ? "NA" : AKVNextFmt(decisionAuditForBar.V224FrozenEdgePrice));
                v.Add(decisionAuditForBar == null ? "STATE_NONE" : (decisionAuditForBar.V224FrozenEdgeState ?? "STATE_NONE"));
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.V224FrozenLocationSide.ToString());
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.V224FrozenFlowSide.ToString());
                v.Add(decisionAuditForBar == null ? "0" : AKVNextFmt(decisionAuditForBar.V224FrozenFlowScore));
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.V224FrozenMomentumSide.ToString());
                v.Add(decisionAuditForBar == null ? "0" : AKVNextFmt(decisionAuditForBar.V224FrozenMomentumScore));
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.V224FrozenHtfSide.ToString());
                v.Add(decisionAuditForBar == null ? "0" : AKVNextFmt(decisionAuditForBar.V224FrozenHtfScore));
                v.Add(decisionAuditForBar == null ? "STRUCT_NA" : (decisionAuditForBar.V224FrozenStructure ?? "STRUCT_NA"));
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.V224FrozenEventCount.ToString());
                v.Add(decisionAuditForBar == null ? "0" : decisionAuditForBar.V224FrozenFreshTriggerCount.ToString());
                v.Add(decisionAuditForBar == null ? "NONE" : (decisionAuditForBar.V224FrozenTriggerReason ?? "NONE"));
                v.Add(decisionAuditForBar == null ? "NONE" : (decisionAuditForBar.V224FrozenConfirmReason ?? "NONE"));
                // Render error counts and types come from the live v223 fields when no audit
                // exists, otherwise from the audit's V224 copies.
                v.Add(decisionAuditForBar == null ? v223RenderErrorTotal.ToString(CultureInfo.InvariantCulture) : decisionAuditForBar.V224RenderErrorTotal.ToString(CultureInfo.InvariantCulture));
                v.Add(decisionAuditForBar == null ? (v223LastRenderErrorLayer ?? "NONE") : (decisionAuditForBar.V224RenderErrorLayer ?? "NONE"));
                v.Add(decisionAuditForBar == null ? (v223LastRenderErrorType ?? "NONE") : (decisionAuditForBar.V224RenderErrorType ?? "NONE"));
                v.Add(decisionAuditForBar == null ? v223ManagedEdgeVersion.ToString(CultureInfo.InvariantCulture) : decisionAuditForBar.V224ManagedEdgeVersion.ToString(CultureInfo.InvariantCulture));
                v.Add(decisionAuditForBar == null ? v223OrderBookSnapshotVersion.ToString(CultureInfo.InvariantCulture) : decisionAuditForBar.V224OrderBookSnapshotVersion.ToString(CultureInfo.InvariantCulture));
                // The signal audit is looked up by the snapshot bar in its own map. As with the
                // decision audit, it stays null without a snapshot.
                V224SignalAudit signalForBar = null; if (snap != null) v223SignalAuditByBar.TryGetValue(snap.BarIndex, out signalForBar);
                v.Add(signalForBar == null ? "0" : signalForBar.SignalId.ToString(CultureInfo.InvariantCulture));
                v.Add(signalForBar == null ? "NONE" : (signalForBar.EventType ?? "NONE"));
                v.Add(signalForBar == null ? "-1" : signalForBar.CandidateBar.ToString(CultureInfo.InvariantCulture));
                v.Add(signalForBar == null ? "-1" : signalForBar.EntryBar.ToString(CultureInfo.InvariantCulture));
                v.Add(signalForBar == null ? "-1" : signalForBar.ExitBar.ToString(CultureInfo.InvariantCulture));
                v.Add(signalForBar == null ? "0" : signalForBar.Side.ToString(CultureInfo.InvariantCulture));
                v.Add(signalForBar == null ? "NONE" : (signalForBar.Setup ?? "NONE"));
                v.Add(signalForBar == null ? "0" : AKVNextFmt(signalForBar.Score));
                // A NaN entry price is written as NA.
                v.Add(signalForBar == null || double.IsNaN(signalForBar.EntryPrice) ? "NA" : AKVNextFmt(signalForBar.EntryPrice));
                v.Add(signalForBar == null ? "0" : signalForBar.StopTicks.ToString(CultureInfo.InvariantCulture));
                v.Add(signalForBar == null ? "0" : signalForBar.TargetTicks.ToString(CultureInfo.InvariantCulture));
                v.Add(signalForBar == null ? "0" : signalForBar.HeldBars.ToString(CultureInfo.InvariantCulture));
                v.Add(signalForBar == null ? "NONE" : (signalForBar.ExitStatus ?? "NONE"));
                v.Add(signalForBar == null ? "0" : AKVNextFmt(signalForBar.GrossR));
                v.Add(signalForBar == null ? "0" : AKVNextFmt(signalForBar.NetR));
                v.Add(signalForBar == null ? "NO_EDGE" : (signalForBar.FrozenEdgeTag ?? "NO_EDGE"));
                v.Add(signalForBar == null || double.IsNaN(signalForBar.FrozenEdgePrice) ? "NA" : AKVNextFmt(signalForBar.FrozenEdgePrice));
                v.Add(signalForBar == null ? "0" : signalForBar.FrozenHtfSide.ToString(CultureInfo.InvariantCulture));
                v.Add(signalForBar == null ? "0" : AKVNextFmt(signalForBar.FrozenHtfScore));
                v.Add(signalForBar == null ? "0" : signalForBar.FrozenMomentumSide.ToString(CultureInfo.InvariantCulture));
                v.Add(signalForBar == null ? "0" : AKVNextFmt(signalForBar.FrozenMomentumScore));
                v.Add(signalForBar == null ? "STRUCT_NA" : (signalForBar.FrozenStructure ?? "STRUCT_NA"));
                v.Add(signalForBar == null ? "NONE" : (signalForBar.Reason ?? "NONE"));
            }
            catch (Exception ex)
            {
                // The error is recorded under this module name, then the row is padded with ERR.
                // Values added before the failure stay in place and only the remaining columns
                // read ERR.
                V237RecordModuleError("FULL_MASTER_EXTRA_VALUES", ex);
                while (v.Count < AKMasterResearchExtraFieldCount()) v.Add("ERR");
            }
            while (v.Count < AKMasterResearchExtraFieldCount()) v.Add("NO_DATA");
            // Cuts extra fields if the blocks produced more columns than the declared count.
            // Together with the padding, this keeps every row the same width.
            if (v.Count > AKMasterResearchExtraFieldCount()) v.RemoveRange(AKMasterResearchExtraFieldCount(), v.Count - AKMasterResearchExtraFieldCount());
            // The list is returned even after an exception, so callers always receive a full-width
            // row.
            return v;
        }
    }
}
