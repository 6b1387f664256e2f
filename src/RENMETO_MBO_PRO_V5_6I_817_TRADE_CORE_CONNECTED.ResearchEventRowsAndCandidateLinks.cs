/*
 * Turns each bar's snapshot into research event rows, and links live trade signals back to the
 * research candidates they came from. V225WriteFreshEvents reads the bar's decision audit, the
 * shared unifiedContext and a V238 feature snapshot, and calls V225WriteEvent for each event whose
 * condition holds. V225WriteEvent drops duplicates by bar, type, side and price, and applies the
 * compact long-run throttle. It then settles source quality and the proxy flag through the code
 * from V239MapEventTypeToCode, and writes one positional row to the event writer.
 * V227RegisterCandidateLink fills v226CandidateLinkMap, which V227ResolveTradeCandidate later
 * searches across several bars of a signal; both normalise families with V229CanonicalSetupFamily.
 * V229EpisodeKey keeps a last-bar map and a serial map per key, so nearby repeats share one
 * episode number.
 */
#region Using declarations
using System;
using System.Linq;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel.DataAnnotations;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Data;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Gui.SuperDom;
using NinjaTrader.Gui.Chart;
using SharpDX;
using SharpDX.Direct2D1;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Point = System.Windows.Point;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V226 RESEARCH EVIDENCE QUALITY ENGINE
        /// <summary>
        /// Checks a fixed list of event conditions for one bar and writes a row for each that
        /// holds, so one bar can yield many rows. The audit supplies trigger flags and c supplies
        /// live order-flow readings. f is the snapshot captured for the audit's candidate side. An
        /// identical type, side and price on the same bar is written only once, so repeating this
        /// call for a bar adds no duplicate rows.
        /// </summary>
        private void V225WriteFreshEvents(BarOfSnapshot snap)
        {
            if (snap == null) return;

            V221DecisionAudit audit = V238ResolveResearchDecisionAudit(snap);
            // Without a snapshot or a resolved audit there is no bar context to stamp rows with,
            // so nothing is written.
            if (audit == null) return;

            // c may be null; the blocks below then fall back to side 0, score 0, a NaN price or
            // the tag NONE instead of dereferencing it.
            UnifiedMarketContext c = unifiedContext;
            // f is taken for the audit's candidate side, while V225WriteEvent captures its own
            // snapshot for each event's side, so the two can differ.
            V238ResearchFeatureSnapshot f = V238GetOrCaptureFeatureSnapshot(snap.BarIndex, audit.CandidateSide);

            if (audit.SweepTrigger)
                V225WriteEvent(snap, audit, "SWEEP", c == null ? 0 : c.SweepSide,
                    c == null ? 0 : c.SweepScore, c == null ? double.NaN : c.SweepLevelPrice,
                    0, c == null ? "NONE" : c.SweepTag);

            if (audit.RejectionTrigger)
                V225WriteEvent(snap, audit, "REJECTION", c == null ? 0 : c.V88RejectionSide,
                    c == null ? 0 : c.V88RejectionScore, c == null ? double.NaN : c.EdgePrice,
                    0, c == null ? "NONE" : c.V88RejectionTag);

            // This legacy row needs a missing snapshot or a zero snapshot absorption side, while
            // ABSORPTION_V238 below needs a non-zero one, so at most one absorption row of the two
            // appears per bar.
            if (audit.AbsorptionTrigger && (f == null || f.AbsorptionSide == 0))
                V225WriteEvent(snap, audit, "ABSORPTION_LEGACY_FALLBACK", audit.AbsorptionSide,
                    audit.AbsorptionScore, c == null ? double.NaN : c.EdgePrice,
                    0, c == null ? "NONE" : c.AbsorptionTag);

            if (audit.AcceptanceTrigger)
                V225WriteEvent(snap, audit, "ACCEPTANCE", audit.AcceptanceSide, audit.AcceptanceScore,
                    c == null ? double.NaN : c.EdgePrice, 0, audit.AcceptanceTag);

            // Score is the event volume capped at 100: volume 40 scores 40, volume 250 scores 100.
            // The uncapped volume still goes in the volume column.
            if (audit.BigTradeTrigger)
                V225WriteEvent(snap, audit, "BIGTRADE", audit.BigTradeEventSide,
                    Math.Min(100, audit.BigTradeEventVolume), c == null ? double.NaN : c.LastBigTradePrice,
                    audit.BigTradeEventVolume, audit.BigTradeEventSource);

            if (audit.ThreeDriveFirstTouch)
                V225WriteEvent(snap, audit, "THREEDRIVE_PRZ_FIRST_TOUCH", V148ThreeDriveDirection(snap),
                    V148CompositeScore(snap), c == null ? double.NaN : c.EdgePrice,
                    0, V148ThreeDriveState(snap));

            // Structure rows use the fixed score 50 and the audit's candidate side.
            if (!string.IsNullOrEmpty(audit.StructureEvent) && audit.StructureEvent != "NONE")
                V225WriteEvent(snap, audit, "STRUCTURE", audit.CandidateSide, 50,
                    c == null ? double.NaN : c.Close, 0, audit.StructureEvent);

            // V238 event registry: data coverage is not the same thing as true observation.
            // Every event row carries source quality, proxy flag, threshold and quantity.
            if (Math.Abs(snap.Delta) >= DeltaMinVolume)
                V225WriteEvent(snap, audit, "DELTA_BAR", Math.Sign(snap.Delta),
                    Math.Min(100, Math.Abs(snap.Delta) / Math.Max(1, (double)DeltaMinVolume) * 50.0), snap.Close,
                    Math.Abs(snap.Delta), "DELTA_EXACT_BAR");

            // The DELTA_BAR row just above scores |delta| / max(1, DeltaMinVolume) * 50, capped at
            // 100. With DeltaMinVolume 200, a delta of -300 gives side -1 and score 75, and a
            // delta of 450 gives 112.5, capped to 100.
            if (c != null && c.V237DeltaLadderSide != 0)
                V225WriteEvent(snap, audit, "DELTA_LADDER", c.V237DeltaLadderSide, c.V237DeltaLadderScore,
                    c.V237DeltaLadderEndPrice, c.V237DeltaLadderVolume, c.V237DeltaLadderTag);

            if (c != null && c.V237DiagonalImbalanceSide != 0)
                V225WriteEvent(snap, audit, "DIAGONAL_IMBALANCE", c.V237DiagonalImbalanceSide, c.V237DiagonalImbalanceScore,
                    c.V237DiagonalImbalanceEndPrice, c.V237DiagonalImbalanceVolume, c.V237DiagonalImbalanceTag);

            if (c != null && c.V237TapeSweepSide != 0)
                V225WriteEvent(snap, audit, "TAPE_SWEEP", c.V237TapeSweepSide, c.V237TapeSweepScore,
                    c.V237TapeSweepEndPrice, c.V237TapeSweepVolume, c.V237TapeSweepTag);

            // Icebergs need a non-zero side, a class other than ICE_NONE and iceberg quality of at
            // least level 1; if any one fails, no row is written.
            if (c != null && c.IcebergSide != 0 && c.V237IcebergClass != "ICE_NONE" && V238QualityAtLeast(c.V237IcebergQuality,1))
                V225WriteEvent(snap, audit, "ICEBERG", c.IcebergSide, c.IcebergScore,
                    c.IcebergPrice, c.V237IcebergConsumedVolume, c.V237IcebergClass);

            if (c != null && c.V237LargeVapNodeSide != 0)
                V225WriteEvent(snap, audit, "LARGE_VAP_NODE", c.V237LargeVapNodeSide,
                    c.V237LargeVapNodeScore, c.V237LargeVapNodePrice,
                    c.V237LargeVapNodeVolume, c.V237LargeVapNodeTag);
            // The proxy rows are gated by V239EventEligible at level 1 under AP and DLP, the same
            // codes V239MapEventTypeToCode returns for these type names.
            if (f != null && V239EventEligible("AP",f,1))
                V225WriteEvent(snap, audit, "BIGTRADE_PROXY_V240", f.LegacyBigTradeProxySide, f.LegacyBigTradeProxyScore,
                    f.LegacyBigTradeProxyPrice, f.LegacyBigTradeProxyVolume, f.LegacyBigTradeProxyTag);
            if (f != null && V239EventEligible("DLP",f,1))
                V225WriteEvent(snap, audit, "DELTA_LADDER_PROXY_V240", f.LegacyDeltaLadderProxySide, f.LegacyDeltaLadderProxyScore,
                    snap.Close, f.LegacyDeltaLadderProxyTotalDelta, f.LegacyDeltaLadderProxyTag);
            // Volume is the larger of the one-second buy and sell DOM pressures.
            if (c != null && c.V237DomFlowSide != 0)
                V225WriteEvent(snap, audit, "DOM_FLOW", c.V237DomFlowSide, c.V237DomFlowScore,
                    c.Close, Math.Max(c.V237DomBuyPressure1S, c.V237DomSellPressure1S), c.V237DomFlowTag);

            if (c != null && c.V237UnfinishedAuctionSide != 0)
                V225WriteEvent(snap, audit, "UNFINISHED_AUCTION", c.V237UnfinishedAuctionSide, 50,
                    c.V237UnfinishedAuctionPrice, 0, c.V237UnfinishedAuctionTag);

            if (c != null && c.V237ExhaustionSide != 0)
                V225WriteEvent(snap, audit, "EXHAUSTION", c.V237ExhaustionSide, c.V237ExhaustionScore,
                    c.V237ExhaustionPrice, 0, c.V237ExhaustionTag);

            // Score is the POC shift in ticks times 8, capped at 100: a 5-tick shift scores 40,
            // and 13 ticks or more score 100.
            if (c != null && c.V237DeltaPocShiftSide != 0)
                V225WriteEvent(snap, audit, "DELTA_POC", c.V237DeltaPocShiftSide,
                    Math.Min(100, c.V237DeltaPocShiftTicks * 8.0), c.V237DeltaPocPrice, 0,
                    c.V237DeltaPocTag);

            if (c != null && c.V237TrapSide != 0)
                V225WriteEvent(snap, audit, "TRAP", c.V237TrapSide, c.V237TrapScore,
                    c.Close, Math.Abs(snap.Delta), c.V237TrapTag);
            if (f != null && V239EventEligible("ABS",f,1) && f.AbsorptionSide != 0)
                V225WriteEvent(snap, audit, "ABSORPTION_V238", f.AbsorptionSide, f.AbsorptionScore,
                    f.AbsorptionPrice, Math.Abs(snap.Delta), f.AbsorptionTag);
            if (f != null && f.AggressionFailureSide != 0)
                V225WriteEvent(snap, audit, "AGGRESSION_FAILURE", f.AggressionFailureSide, f.AggressionFailureScore,
                    snap.Close, Math.Abs(snap.Delta), f.AggressionFailureTag);
            if (f != null && f.PullStackSide != 0)
                V225WriteEvent(snap, audit, "PULL_STACK", f.PullStackSide, f.PullStackScore,
                    snap.Close, Math.Max(f.PullStackStackVolume,f.PullStackPullVolume), f.PullStackTag);
            // V243: the old EVENT side means the event's own hypothesis.
            // The verdict side is always the economic side after touch context.
            if (f != null && f.CvdDivergenceSide != 0)
                V225WriteEvent(snap, audit, "CVD_DIVERGENCE", f.CvdDivergenceSide, f.CvdDivergenceScore,
                    snap.Close, Math.Abs(snap.CumulativeDelta), f.CvdDivergenceTag);
            // Tag, kind and regime are joined with '|' so all three fit in the one source column.
            // Volume carries the count of agreeing true events.
            if (f != null && f.ConfluenceEligible)
                V225WriteEvent(snap,audit,"V250_CANONICAL_CONFLUENCE",f.ConfluenceSide,f.ConfluenceScore,snap.Close,
                    f.ConfluenceAgreeingTrueEvents,f.ConfluenceTag+"|"+f.ConfluenceKind+"|"+f.ConfluenceRegime);

            // Score is one of two named constants, chosen by whether the cross is perfect. The
            // source records PERFECT or NORMAL plus the equal-cross flag.
            if (f != null && f.V252TkCrossSide != 0)
                V225WriteEvent(snap,audit,"V252_IAU_TK_CROSS",f.V252TkCrossSide,f.V252PerfectCross?AKR_V2_STALE_S:V354StrongDefense,f.V252Kijun,0,
                    (f.V252PerfectCross?"PERFECT":"NORMAL")+"|EQUAL="+V225B(f.V252EqualCross));
            // The cloud-switch and level rows use fixed scores of 75 and 80. The T26 and T52
            // window rows use 65 and 72 and put the nearest anchor's age in the volume column.
            if (f != null && f.V252CloudSwitchSide != 0)
                V225WriteEvent(snap,audit,"V252_IAU_CLOUD_SWITCH",f.V252CloudSwitchSide,75,f.V252SpanB,f.V252CloudThicknessTicks,"CAUSAL_UNSHIFTED_CLOUD");
            if (f != null && f.V252NearestLevelFirstTouch)
                V225WriteEvent(snap,audit,"V252_IAU_LEVEL_FIRST_TOUCH",f.V252NearestLevelReactionSide,80,f.V252NearestLevelPrice,f.V252NearestLevelTouches,f.V252NearestLevelType+"|"+f.V252NearestLevelId);
            if (f != null && f.V252T26Window)
                V225WriteEvent(snap,audit,"V252_TAE_T26_WINDOW",f.V252NearestAnchorSide,65,snap.Close,f.V252NearestAnchorAge,f.V252NearestAnchorSource);
            if (f != null && f.V252T52Window)
                V225WriteEvent(snap,audit,"V252_TAE_T52_WINDOW",f.V252NearestAnchorSide,72,snap.Close,f.V252NearestAnchorAge,f.V252NearestAnchorSource);
            // Only bars where V252NStructureAge is 0 qualify, so a structure whose age is non-zero
            // on later bars adds no further rows.
            if (f != null && f.V252NStructureAge == 0 && f.V252NStructureSide != 0)
                V225WriteEvent(snap,audit,"V252_N_STRUCTURE_BREAK",f.V252NStructureSide,f.V252NStructureScore,snap.Close,0,f.V252NStructureTag+"|"+f.V252NPhase);
            if (f != null && f.V252OfiBreakoutSide != 0)
                V225WriteEvent(snap,audit,"V252_OFI_PROXY_BREAKOUT",f.V252OfiBreakoutSide,f.V252OfiBreakoutScore,snap.Close,Math.Abs(f.V252OfiProxy),f.V252OfiSource);
            // The composite row uses the snapshot's setup side and score, with the strategy count
            // as volume.
            if (f != null && f.V252StrategyCount > 0)
                V225WriteEvent(snap,audit,"V252_STRATEGY_LAB_COMPOSITE",f.SetupSide,f.SetupScore,snap.Close,f.V252StrategyCount,f.V252StrategyTags);

            if (f != null && f.LiquidityVacuumSide != 0)
                V225WriteEvent(snap, audit, "LIQUIDITY_VACUUM", f.LiquidityVacuumSide, f.LiquidityVacuumScore,
                    snap.Close, f.MarketSpeedVolume, f.LiquidityVacuumTag);

            // Research bridge: setup hypotheses are recorded independently of PASS/GATE.
            // This uses only the causal V238 snapshot of the bar.
            // V249 setup option ledger: primary canonical family plus standby independent
            // hypotheses from the same frozen bar.  These are recorded separately from
            // SETUP_{CODE} so older analyzers are not forced to count deliberate standbys.
            List<V238SetupOption> options;
            // The score floor is V238ResearchCandidateMinScore but never below 1, so a zero or
            // negative setting still rejects zero scores.
            if (f != null && f.SetupSide != 0 && f.SetupFamily != "NONE" && f.SetupScore >= Math.Max(1, V238ResearchCandidateMinScore))
            {
                // The type becomes SETUP_CONFIRMED_ or SETUP_RESEARCH_ plus the code: an
                // unconfirmed setup with code X is written as SETUP_RESEARCH_X. The SETUP_ prefix
                // also exempts it from the compact throttle.
                string sid="SETUP_"+(f.SetupChartConfirmed?"CONFIRMED_":"RESEARCH_")+f.SetupCode;
                string note=f.SetupReason+"|"+f.SetupLane+"|"+f.SetupConfirmation;
                V225WriteEvent(snap,audit,sid,f.SetupSide,f.SetupScore,snap.Close,f.AlignedEventCount,note);
            }
            // Standby options stored for this bar are written as SETUP_OPTION_ rows. A missing or
            // null list writes nothing.
            if (v238SetupOptionsByBar.TryGetValue(snap.BarIndex,out options) && options != null)
                foreach (V238SetupOption option in options)
                {
                    if (option == null || option.Side == 0 || option.Score < Math.Max(1,V238ResearchCandidateMinScore)) continue;
                    // The skip applies whenever side and family match the snapshot's primary, even
                    // if the primary row above fell below the score floor and was not written.
                    if (f != null && option.Side == f.SetupSide && string.Equals(option.Family,f.SetupFamily,StringComparison.Ordinal)) continue; // primary already recorded with confirmed/research prefix.
                    // Vetoed options are still recorded, with VETO= and their veto ids appended to
                    // the source.
                    V225WriteEvent(snap,audit,"SETUP_OPTION_"+option.Code,option.Side,option.Score,snap.Close,0,option.Reason+"|ALTERNATIVE_RESEARCH_OPTION"+(option.V270Vetoed?"|VETO="+option.V270VetoIds:""));
                }
        }

        // =====================================================================
        // V261: COMPACT LONG-RUN RESEARCH OUTPUT
        // For long sessions, low-priority support events are recorded only on
        // every n-th bar. Trigger/setup rows remain unthrottled.
        // =====================================================================

        private string V239MapEventTypeToCode(string type)
        {
            // Matching is by substring in a fixed order, so the order matters. Null becomes an
            // empty string and maps to NONE, as do types with no listed fragment, such as
            // STRUCTURE, ACCEPTANCE or the V252_ rows.
            string t = (type ?? string.Empty).ToUpperInvariant();
            // Proxy names are tested before BIGTRADE and DELTA_LADDER, so BIGTRADE_PROXY_V240 maps
            // to AP rather than A.
            if (t.Contains("BIGTRADE_PROXY")) return "AP";
            if (t.Contains("DELTA_LADDER_PROXY")) return "DLP";
            if (t.Contains("BIGTRADE")) return "A"; // V357: big-trade family
            if (t.Contains("DELTA_BAR")) return "DB";
            if (t.Contains("REJECTION")) return "REJ";
            // Names containing TAPE are excluded here so that TAPE_SWEEP reaches TS further down
            // instead of stopping as SWP.
            if (t.Contains("SWEEP") && !t.Contains("TAPE")) return "SWP";
            if (t.Contains("ABSORPTION")) return "ABS";
            if (t.Contains("AGGRESSION_FAILURE")) return "AF";
            if (t.Contains("PULL_STACK")) return "PS";
            if (t.Contains("CVD")) return "CVD";
            if (t.Contains("VACUUM")) return "VAC";
            if (t.Contains("DELTA_LADDER")) return "DL";
            if (t.Contains("DIAGONAL")) return "IMB";
            if (t.Contains("TAPE_SWEEP")) return "TS";
            if (t.Contains("ICEBERG")) return "ICE";
            if (t.Contains("DOM_FLOW")) return "DOM";
            if (t.Contains("UNFINISHED")) return "UA";
            if (t.Contains("EXHAUST")) return "EXH";
            if (t.Contains("DELTA_POC")) return "DP";
            if (t.Contains("TRAP")) return "TRAP";
            if (t.Contains("LARGE_VAP")) return "VN";
            return "NONE";
        }

        /// <summary>
        /// Decides whether a row survives the compact long-run throttle. With compact mode off or
        /// no snapshot, every row passes. Otherwise setup rows, every row on a bar whose snapshot
        /// has a setup side, and the listed flow families always pass. All other types pass only on
        /// bars whose index is a multiple of a step set by type.
        /// </summary>
        private bool V281ShouldWriteCompactEventRow(BarOfSnapshot snap,string type,V238ResearchFeatureSnapshot feature)
        {
            if (!V261CompactLongRunActive() || snap == null) return true;
            string t=(type ?? "NONE").ToUpperInvariant();

            // Setup/candidate rows are the most valuable causal records for future verdicts.
            if (t.StartsWith("SETUP_", StringComparison.Ordinal)) return true;
            // The snapshot passed in is the one captured for the row's side, so a setup on that
            // side keeps every row of the bar.
            if (feature != null && feature.SetupSide != 0) return true;

            // True or proxy high-frequency support evidence: always recorded.
            if (t.Contains("ABSORPTION") || t.Contains("AGGRESSION_FAILURE") || t.Contains("REJECTION") ||
                t.Contains("SWEEP") || t.Contains("CVD_DIVERGENCE") || t.Contains("EXHAUSTION") ||
                t.Contains("DELTA_LADDER") || t.Contains("DIAGONAL") || t.Contains("BIGTRADE") ||
                t.Contains("ICEBERG") || t.Contains("PULL_STACK") || t.Contains("TRAP"))
                return true;

            // DELTA_POC must match the type exactly. Outside lean mode it passes on every 10th bar
            // (bar 20 writes, bar 25 does not); in lean mode it passes on multiples of
            // V410MB_DELNEW.
            if (t == "DELTA_POC")
                return (snap.BarIndex % (V281LongRunLeanActive()?V410MB_DELNEW:10)) == 0;
            // V252_ rows pass on multiples of 5: bar 35 writes, bar 36 is dropped.
            if (t.StartsWith("V252_", StringComparison.Ordinal))
                return (snap.BarIndex % 5) == 0;
            if (t.Contains("UNFINISHED_AUCTION") || t.Contains("LARGE_VAP") || t.Contains("LIQUIDITY_VACUUM"))
                return (snap.BarIndex % 3) == 0;
            // Anything left, such as DELTA_BAR, STRUCTURE, DOM_FLOW or the V250 confluence row, is
            // written on even bars only.
            return (snap.BarIndex % 2) == 0;
        }

        /// <summary>
        /// Writes one EVENT row. The key joins bar, type, side and price rounded to two decimals,
        /// with a NaN price treated as 0, so bar 500, SWEEP, side 1 and a NaN price give
        /// 500|SWEEP|1|0.
        /// </summary>
        private void V225WriteEvent(BarOfSnapshot snap, V221DecisionAudit audit, string type, int side, double score,
            double price, double volume, string source)
        {
            string ek = snap.BarIndex + "|" + type + "|" + side + "|" + Math.Round(double.IsNaN(price) ? 0 : price, 2);
            // A key already written returns at once, so the same event reported twice on a bar
            // makes one row.
            if (v225EventKeys.Contains(ek)) return;

            UnifiedMarketContext c = unifiedContext;
            string eventQuality = V237EventSourceQuality(type,c);
            bool proxy = V237EventIsProxy(type,c);
            V238ResearchFeatureSnapshot f = V238GetOrCaptureFeatureSnapshot(snap.BarIndex,side);
            // A throttled row only increments v281CompactEventRowsSuppressed. Its key is not
            // stored, so a repeat of the same event is evaluated and counted again.
            if(!V281ShouldWriteCompactEventRow(snap,type,f))
            {
                v281CompactEventRowsSuppressed++;
                return;
            }
            // The key is stored only once the throttle has let the row through.
            v225EventKeys.Add(ek);
            // For these five types the snapshot's own quality replaces the V237 quality. For
            // AGGRESSION_FAILURE and CVD_DIVERGENCE, which have no explicit proxy flag, anything
            // below quality level 2 counts as proxy.
            if (f != null)
            {
                // V239: EVENT rows keep their original event side/family; for
                // these types the quality and proxy flag come from the feature snapshot.
                if (type=="ABSORPTION_V238") { eventQuality=f.AbsorptionQuality; proxy=f.AbsorptionIsProxy; }
                else if (type=="AGGRESSION_FAILURE") { eventQuality=f.AggressionFailureQuality; proxy=!V238QualityAtLeast(f.AggressionFailureQuality,2); }
                else if (type=="PULL_STACK") { eventQuality=f.PullStackQuality; proxy=f.PullStackIsProxy; }
                else if (type=="CVD_DIVERGENCE") { eventQuality=f.CvdDivergenceQuality; proxy=!V238QualityAtLeast(f.CvdDivergenceQuality,2); }
                else if (type=="LIQUIDITY_VACUUM") { eventQuality=f.LiquidityVacuumQuality; proxy=f.LiquidityVacuumIsProxy; }
            }
            string evCode=V239MapEventTypeToCode(type);
            int evRaw=0; double evThr=0,evQty=0; bool evTrue=false,hasData=false; string origQ=eventQuality; bool origProxy=proxy;
            // V239TryGetEventData overwrites eventQuality through its out parameter; hasData also
            // requires level-0 eligibility for the mapped code.
            if(f!=null){hasData=V239TryGetEventData(evCode,f,out evRaw,out evThr,out evQty,out eventQuality,out evTrue); if(hasData)hasData=V239EventEligible(evCode,f,0);}
            bool evInfOk=f!=null&&V239EventEligible(evCode,f,1), evDilOk=f!=null&&V239EventEligible(evCode,f,2);
            // Only AP and DLP rows that have event data keep the quality from the event data and
            // are forced to proxy. Every other row gets back the quality and proxy flag chosen
            // before the lookup.
            if(hasData&&(evCode=="AP"||evCode=="DLP")){proxy=true;}else{eventQuality=origQ;proxy=origProxy;}
            // Real volume prefers the event-data quantity, then a positive volume argument, then
            // the score: a row with no event data and volume 0 records its score here.
            double evVolReal=hasData?evQty:(volume>0?volume:score);
            // V238 SETUP rows are attached to the shared V225 row, but their quality is that setup's own quality.
            if (!string.IsNullOrEmpty(type) && type.StartsWith("SETUP_", StringComparison.Ordinal))
            {
                // Setup rows re-read the snapshot for their side and are marked proxy only when it
                // has no true events and at least one proxy event; this runs last, so it wins over
                // the choices above.
                V238ResearchFeatureSnapshot fr = V238GetOrCaptureFeatureSnapshot(snap.BarIndex,side);
                if (fr != null) { eventQuality = fr.SourceQuality; proxy = fr.TrueEventCount == 0 && fr.ProxyEventCount > 0; }
            }
            // Columns are positional and passed to V225WriteRow with v225EventHeaderCount, so
            // inserting or reordering an entry shifts every later column. The three threshold
            // columns read levels 0, 1 and 2 for the mapped code. With c null, edge fields fall
            // back to NO_EDGE, NaN or 0, and module errors come from the indicator-level v237
            // fields.
            List<string> row = new List<string>
            {
                V225ResearchSchemaVersion, v225ResearchRunId, ek, V225T(snap.Time), V225D(snap.Time), V225I(snap.BarIndex),
                type, V225I(side), V225F(score), V225F(price), V225F(volume), source ?? "NONE",
                c == null ? "NO_EDGE" : c.EdgeTag, V225F(c == null ? double.NaN : c.EdgePrice), V225F(c == null ? double.NaN : c.EdgeDistanceTicks),
                V225F(c == null ? 0 : c.EdgeScore), V225I(c == null ? 0 : c.EdgeClusterCount), V225B(c != null && c.V88FirstTouch),
                c == null ? "NO_EDGE" : c.V132LocationClass, V225F(snap.Delta), V225F(snap.CumulativeDelta), V225F(snap.SessionCumulativeDelta),
                V225I(audit.FlowSide), V225F(audit.FlowScore), V225I(audit.MomentumSide), V225F(audit.MomentumScore), audit.MomentumTag,
                V225I(audit.Htf15Side), V225F(audit.Htf15Score), audit.Htf15Structure, audit.StructureState, audit.StructureEvent,
                V148ThreeDriveState(snap), V148ThreeDrivePRZ(snap), audit.TimePhase, V225F(audit.TimeScore),
                V225B(audit.DomDataAvailable), V225DataQuality(), V156SetupClass(snap), audit.Decision, audit.Reason,
                eventQuality, V225B(proxy),
                V225B(hasData), V225B(evInfOk), V225B(evDilOk), V225F(evVolReal), V225F(V239EventThreshold(evCode,0)), V225F(V239EventThreshold(evCode,1)), V225F(V239EventThreshold(evCode,2)),
                c == null ? "Q0_UNAVAILABLE" : c.V237FootprintQuality, V225I(c == null ? v237ModuleErrorCount : c.V237ModuleErrorCount),
                c == null ? v237LastModuleError : c.V237LastModuleError
            };
            V225WriteRow(v225EventWriter, row, v225EventHeaderCount, "EVENT");
            v225EventRows++;
        }
        #endregion

        #region V227 CANDIDATE REVIEW + ATR BAR HANDOFF
        /// <summary>
        /// Family is uppercased and null becomes NONE: bar 1200, side -1 and vwap_reaction_retest
        /// give 1200|-1|VWAP_REACTION_RETEST.
        /// </summary>
        private string V227CandidateLinkKey(int bar,int side,string family)
        {
            return bar+"|"+side+"|"+(family??"NONE").ToUpperInvariant();
        }

        /// <summary>
        /// Stores Id|Key under several keys for the candidate's creation bar and side, so a later
        /// signal can find it by raw family, by canonical family or by wildcard. Indexer assignment
        /// overwrites, so the last candidate registered under a key is the one found.
        /// </summary>
        private void V227RegisterCandidateLink(V225ResearchCandidate c)
        {
            if (c == null) return;
            string value=c.Id+"|"+c.Key;
            v226CandidateLinkMap[V227CandidateLinkKey(c.CreatedBar,c.Side,c.Family)]=value;
            string obsFamily=V229CanonicalSetupFamily(c.DecisionSetup);
            // The canonical alias of DecisionSetup is added only when it maps to a known family.
            if(obsFamily!="NONE") v226CandidateLinkMap[V227CandidateLinkKey(c.CreatedBar,c.Side,obsFamily)]=value;
            // The wildcard * entry is stored only for selector matches or confirmed entries;
            // V227ResolveTradeCandidate consults it last.
            if(c.SelectorMatch||c.EntryConfirmed)
            {
                string key=V227CandidateLinkKey(c.CreatedBar,c.Side,"*");
                v226CandidateLinkMap[key]=value;
            }
        }

        /// <summary>
        /// Returns the uppercased text after the last '|', so X|1|lvn_break_retest gives
        /// LVN_BREAK_RETEST. It returns NONE for empty input, the NO_CANDIDATE_LINK sentinel, a key
        /// without '|' or a key ending in '|'.
        /// </summary>
        private string V229FamilyFromCandidateKey(string candidateKey)
        {
            if(string.IsNullOrEmpty(candidateKey)||candidateKey=="NO_CANDIDATE_LINK") return "NONE";
            int p=candidateKey.LastIndexOf('|'); if(p<0||p+1>=candidateKey.Length) return "NONE";
            return candidateKey.Substring(p+1).ToUpperInvariant();
        }

        private void V227ResolveTradeCandidate(V301LiveSignalRecord r,
            out int candidateId,out string candidateKey)
        {
            // These defaults are what the caller gets whenever no link is found.
            candidateId=-1;
            candidateKey="NO_CANDIDATE_LINK";
            if(r==null) return;
            string value=null;
            string obsFamily=V229CanonicalSetupFamily(r.Setup);
            // The candidate bar is tried first. The trigger bar, the confirm bar and the V238
            // snapshot bar follow when present, skipping confirm and snapshot bars below 0.
            List<int> bars=new List<int> {r.CandidateBar};
            if(r.Frozen!=null)
            {
                bars.Add(r.Frozen.TriggerBar);
                if(r.Frozen.ConfirmBar>=0) bars.Add(r.Frozen.ConfirmBar);
                if(r.Frozen.V238!=null && r.Frozen.V238.BarIndex>=0) bars.Add(r.Frozen.V238.BarIndex);
            }
            bool found=false;
            // Each distinct bar is tried first with the canonical family, then with the raw setup
            // name; the first hit stops the search.
            foreach(int bar in bars.Distinct())
            {
                if(obsFamily!="NONE" && v226CandidateLinkMap.TryGetValue(V227CandidateLinkKey(bar,r.Side,obsFamily),out value)) {found=true;break;}
                if(v226CandidateLinkMap.TryGetValue(V227CandidateLinkKey(bar,r.Side,r.Setup),out value)) {found=true;break;}
            }
            // The wildcard entry is looked up only at the candidate bar, not at the other bars.
            if(!found) v226CandidateLinkMap.TryGetValue(V227CandidateLinkKey(r.CandidateBar,r.Side,"*"),out value);
            if(string.IsNullOrEmpty(value)) return;
            // The stored value is Id|Key. Splitting at the first '|' keeps any '|' inside the
            // candidate key, and an empty id (p = 0) or a value without '|' counts as no link.
            int p=value.IndexOf('|');
            if(p<=0) return;
            // A non-numeric id leaves candidateId at -1 while candidateKey is still filled.
            if(int.TryParse(value.Substring(0,p),out var id)) candidateId=id;
            candidateKey=value.Substring(p+1);
        }

        private bool V229DecisionStarts(string decision,string prefix)
        {
            // Null or empty decisions never match; the prefix test ignores case.
            return !string.IsNullOrEmpty(decision)&&decision.StartsWith(prefix,StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefixes are tested in priority order: pending_long gives ENTRY_CONFIRMED, ARMED_X gives
        /// SELECTOR_MATCH, and ARM_RETEST_X gives ARM_LIFECYCLE. A null audit is treated as an
        /// empty decision, so only the trigger flag decides.
        /// </summary>
        private string V229CandidateLane(V221DecisionAudit audit,bool independentTrigger)
        {
            string d=audit==null?string.Empty:audit.Decision??string.Empty;
            if(V229DecisionStarts(d,"RETEST_CONFIRMED_")||V229DecisionStarts(d,"SCHEDULE_")||
               V229DecisionStarts(d,"PENDING_")||V229DecisionStarts(d,"OPEN_")) return "ENTRY_CONFIRMED";
            if(V229DecisionStarts(d,"ARMED_")) return "SELECTOR_MATCH";
            if(V229DecisionStarts(d,"ARM_RETEST_")||V229DecisionStarts(d,"CANCEL_RETEST_")) return "ARM_LIFECYCLE";
            if(independentTrigger) return "TRIGGER_DISCOVERY";
            return "CONTEXT_SAMPLE";
        }

        /// <summary>
        /// Groups calls by side, family and edge tag, and starts a new episode when the group is
        /// unseen or more than 12 bars have passed since its last call. For calls at bars 100, 110
        /// and 123, bar 100 gives E1, bar 110 (gap 10) stays E1, and bar 123 (gap 13) gives E2.
        /// </summary>
        private string V229EpisodeKey(int bar,int side,string family,string edgeTag)
        {
            string baseKey=side+"|"+(family??"NONE")+"|"+(edgeTag??"NO_EDGE");
            int last,n;
            if(!v229EpisodeLastBar.TryGetValue(baseKey,out last)||bar-last>12)
            {
                if(!v229EpisodeSerial.TryGetValue(baseKey,out n)) n=0;
                n++;
                v229EpisodeSerial[baseKey]=n;
            }
            else if(!v229EpisodeSerial.TryGetValue(baseKey,out n)) {n=1;v229EpisodeSerial[baseKey]=n;}
            // The last bar is refreshed on every call, so calls spaced 12 bars or less apart keep
            // one episode indefinitely.
            v229EpisodeLastBar[baseKey]=bar;
            return baseKey+"|E"+n;
        }

        // V229 research-taxonomy alias only. This does not change production voting.
        private string V229CanonicalSetupFamily(string setup)
        {
            // Null becomes NONE; input is trimmed and uppercased before comparison.
            string s=(setup??"NONE").Trim().ToUpperInvariant();
            if(s=="NONE"||s.Length==0) return "NONE";
            string[] canonical=new string[]
            {
                "IMBALANCE_CONTINUATION_CORE","LADDER_IMBALANCE_CONTINUATION","DELTA_STRUCTURE_PULLBACK",
                "TRUE_ABSORPTION_SWEEP_RECLAIM","SWEEP_FAILED_AUCTION","VA_REJECTION_RETEST",
                "HTF_VWAP_REACTION_RETEST","VWAP_REACTION_RETEST","LVN_REJECTION_RETEST",
                "HVN_BOUNCE_RETEST","POC_REVERSION_RETEST","THREEDRIVE_PRZ_REACTION",
                "BIGTRADE_REVERSAL_SEQUENCE","ABSORPTION_RECLAIM_RETEST","AGGRESSION_FAILURE_AT_EDGE",
                "LIQUIDITY_TRAP_REVERSAL","VALUE_ACCEPTANCE_RETEST","VWAP_ACCEPTANCE_RETEST",
                "LVN_BREAK_RETEST","HVN_ACCEPTANCE_RETEST","POC_ACCEPTANCE_RETEST",
                "TREND_PULLBACK_CONTINUATION_RETEST","EDGE_FLOW_CONFLUENCE","LIQUIDITY_TRAP_RECLAIM",
                "DELTA_BAR_FAILURE_REVERSAL","DELTA_BAR_EDGE_CONTINUATION","EXHAUSTION_EDGE_REVERSAL",
                "EVENT_OBSERVATION_EXH","TAPE_SWEEP_FAILED_AUCTION","TAPE_SWEEP_CONTINUATION",
                "DELTA_LADDER_FAILURE_REVERSAL","DELTA_LADDER_EDGE_CONTINUATION","DIAGONAL_IMBALANCE_PULLBACK",
                "DELTA_POC_MIGRATION_CONTINUATION","ICEBERG_EDGE_RECLAIM","A_EDGE_REACTION",
                "LARGE_VAP_NODE_REACTION","DOM_FLOW_EDGE_CONFLUENCE","UNFINISHED_AUCTION_REPAIR",
                "CVD_SWEEP_DIVERGENCE","PULL_STACK_EDGE_REACTION","LIQUIDITY_VACUUM_CONTINUATION",
                "EDGE_REJECT_RETEST","CANONICAL_CONFLUENCE","IAU_FLAT_KIJUN_REACTION",
                "IAU_FLAT_SPANB_REACTION","IAU_M1M2_FIRST_TOUCH","IAU_LEVEL_FIRST_TOUCH",
                "IAU_BOX52_BREAK_RETEST","IAU_CLOUD_SWITCH_PULLBACK","TAE_T26_EDGE_REACTION",
                "TAE_T52_EDGE_REACTION","TAE_N_PHASE1_CONTINUATION","TAE_N_PHASE2_REVERSAL",
                "OFI_PROXY_BREAKOUT","VWAP_2SIGMA_REVERSION","BREAK_RETEST_DELTA_CONFIRM",
                "OPENING_DRIVE_PULLBACK","LVN_ACCEPTANCE_CONTINUATION","STACKED_IMBALANCE_HOLD",
                "NY_FAILED_AUCTION_SHORT"
            };
            string best="NONE";
            // An exact match returns at once. Otherwise the longest canonical name contained in
            // the input wins, so HTF_VWAP_REACTION_RETEST_LONG maps to HTF_VWAP_REACTION_RETEST
            // rather than VWAP_REACTION_RETEST. Between names of equal length, the earlier one in
            // the list is kept.
            for(int i=0;i<canonical.Length;i++)
            {
                if(s==canonical[i]) return canonical[i];
                if(s.Contains(canonical[i])&&(best=="NONE"||canonical[i].Length>best.Length)) best=canonical[i];
            }
            return best;
        }
        #endregion
    }
}
