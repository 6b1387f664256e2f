/*
 * Writes one research summary row per rule statistic and scores how strongly each side controls
 * price on a bar. V286M2SWriteSummary freezes discovery rules if needed and prepares inference for
 * each segment present. It then builds or reuses an executable statistic per rule, derives metrics
 * and a decision label, and writes the row before the portfolio and catalog outputs. The scoring
 * methods turn side-tagged feature scores into 0–100 values: they clamp each one, keep it only for
 * the matching side, and blend them in V354Composite. Persistence reads earlier bars from
 * v354ForceByBar, while structure memory fields keep break, then acceptance, then retest order per
 * side, and the two reset methods clear this state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Does nothing without an open summary writer. Inference must be prepared before the loop,
        /// because each row reads inference, bootstrap and purged-split fields from the executable
        /// statistic.
        /// </summary>
        private void V286M2SWriteSummary()
        {
            if (v286M2SSummaryWriter == null) return;
            // When the last research trading day is unset (DateTime.MinValue), the freeze is
            // stamped with the current clock time instead.
            if (V286DiscoveryPassActive() && !v292M2SRulesFrozen) V292M2SFreezeDiscoveryRules(v281LastResearchTradingDay == DateTime.MinValue ? DateTime.Now : v281LastResearchTradingDay);
            // Discovery inference is prepared at most once per run, and only when discovery rows
            // exist. Validation and final out-of-sample inference are prepared again on every
            // call.
            if (!v292M2SInferencePrepared && v286M2SStats.Values.Any(x=>x.Segment=="DISCOVERY")) V292M2SPrepareDiscoveryInference();
            if (v286M2SStats.Values.Any(x=>x.Segment=="VALIDATION")) V292M2SPrepareSegmentInference("VALIDATION");
            if (v286M2SStats.Values.Any(x=>x.Segment=="FINAL_OOS")) V292M2SPrepareSegmentInference("FINAL_OOS");
            // Sorting on all five key parts gives a fixed row order, so repeated runs produce
            // comparable files.
            foreach (V286M2SStat x in v286M2SStats.Values.OrderBy(x=>x.Segment).ThenBy(x=>x.Archetype).ThenBy(x=>x.EntryModel).ThenBy(x=>x.FilterDimension).ThenBy(x=>x.FilterValue))
            {
                // Executable statistics are cached under the same five-part key as the raw
                // statistic. A missing entry is built once and stored, so later lookups, including
                // the BASE lookup below, reuse it.
                string eKey=x.Segment+"|"+x.Archetype+"|"+x.EntryModel+"|"+x.FilterDimension+"|"+x.FilterValue; V286M2SStat e; if(!v292M2SExecutableStats.TryGetValue(eKey,out e)){e=V292M2SBuildExecutableStat(x,false);v292M2SExecutableStats[eKey]=e;}
                // meanCost comes from the raw statistic x; the other figures come from the
                // executable statistic e. Example: 12 take-profits out of 40 executed blocks gives
                // hitRate 30. Zero blocks gives 0, not a division error.
                double meanCost=V292M2SMeanStress(x), hitRate=e.N<=0?0:100.0*e.TP/e.N, meanExecR=e.N<=0?0:e.SumR/e.N, meanStress=V292M2SMeanStress(e);
                // Example: 3 positive months out of 4 qualified months gives monthsPositive 75.
                // Forty blocks over 16 trading days gives blocksPerDay 2.5. With no monthly data,
                // worstMonth is 0.
                int qMonths=V292M2SQualifiedMonths(e), posQ=V292M2SPositiveQualifiedMonths(e); double monthsPositive=qMonths==0?0:100.0*posQ/qMonths; double worstMonth=e.MonthNetR.Count==0?0:e.MonthNetR.Values.Min(), blocksPerDay=e.DayN.Count==0?0:(double)e.N/e.DayN.Count;
                // Looks up the unfiltered BASE|ALL row of the same segment, archetype and entry
                // model. If that key is not yet cached, b stays null and its block count is
                // written as 0. BASE rows use their own mean stress as reference; filtered rows
                // use the inference mean.
                string baseKey=e.Segment+"|"+e.Archetype+"|"+e.EntryModel+"|BASE|ALL"; V286M2SStat b=null; v292M2SExecutableStats.TryGetValue(baseKey,out b); double baseStress=V292M2SMeanStress(b); double reference=e.FilterDimension=="BASE"?meanStress:e.InferenceMeanR;
                string ruleId=V292M2SRuleId(e.Archetype,e.EntryModel,e.FilterDimension,e.FilterValue); bool frozen=v292M2SFrozenRules.Contains(ruleId); double dd; int ddDays; V292M2SDrawdown(e,out dd,out ddDays);
                // Validation support needs all five of these to be positive: mean stress, both
                // bootstrap 5th percentiles, and both purged train and test means. Final
                // out-of-sample rows only check mean stress and are labelled evaluation-only. Any
                // other segment is marked as not used for selection.
                string decision; if(e.Segment=="DISCOVERY") decision=frozen?"DISCOVERY_RULE_FROZEN_EXECUTABLE_EPISODE_HFDR":"DISCOVERY_REJECTED_OR_INSUFFICIENT"; else if(e.Segment=="VALIDATION") decision=(meanStress>0 && e.AbsoluteBootstrapP05>0 && e.InferenceBootstrapP05>0 && e.PurgedTrainMean>0 && e.PurgedTestMean>0)?"FROZEN_VALIDATION_SUPPORT":"FROZEN_VALIDATION_FAIL"; else if(e.Segment=="FINAL_OOS") decision=meanStress>0?"FINAL_OOS_SUPPORT_EVALUATION_ONLY":"FINAL_OOS_FAIL_EVALUATION_ONLY"; else decision="EMBARGO_NOT_USED_FOR_SELECTION";
                // The column order must match the summary header, since the header count is passed
                // to the writer. V225I, V225F and V225B format integers, doubles and booleans.
                var row=new List<string>{V225ResearchSchemaVersion,v225ResearchRunId,e.Segment,e.Archetype,e.EntryModel,e.FilterDimension,e.FilterValue,ruleId,V225B(frozen),v292M2SFreezeStatus,V225I(x.N),V225F(meanCost),V225I(x.DayN.Count),V225I(e.ExactEntryDedupBlocks),V225I(e.OverlapExecutionBlocks),V225I(e.N),V225I(e.TP),V225I(e.SL),V225I(e.Time),V225I(e.AmbiguousEntryN),V225I(e.AmbiguousBothN),V225I(e.CollisionShadowN),V225I(e.EpisodeKeys.Count),V225F(hitRate),V225F(e.SumR),V225F(meanExecR),V225F(e.SumStressR),V225F(meanStress),V225I(e.DayN.Count),V225I(e.MonthN.Count),V225I(qMonths),V225I(posQ),V225F(monthsPositive),V225F(worstMonth),V225F(blocksPerDay),V225F(e.N<=0?0:e.SumMfe/e.N),V225F(e.N<=0?0:e.SumMae/e.N),V225I(b==null?0:b.N),V225F(baseStress),V225F(reference),V225I(e.RemainderN),V225I(e.RemainderDays),V225I(e.InferenceDayCount),V225I(e.InferenceEffectiveBlocks),V225F(e.InferenceMinAttainableP),V225B(e.SupportGatePassed),e.SupportGateStatus,V225F(e.InferencePValue),V225F(e.InferenceFamilyGatePValue),V225F(e.InferenceQGlobal),V225F(e.InferenceWithinFamilyRawQ),V225F(e.InferenceQFamily),V225F(e.InferenceHierarchicalThreshold),V225B(e.InferenceHierarchicalPassed),V225F(e.AbsoluteBootstrapPositivePct),V225F(e.AbsoluteBootstrapP05),V225F(e.AbsoluteBootstrapP95),V225F(e.InferenceBootstrapPositivePct),V225F(e.InferenceBootstrapP05),V225F(e.InferenceBootstrapP95),V225I(e.PurgedTrainDays),V225F(e.PurgedTrainMean),V225I(e.PurgedTestDays),V225F(e.PurgedTestMean),V225I(e.PurgedEmbargoDays),V225F(dd),V225I(ddDays),e.InferenceStatus,decision,"RAW_LEDGER_PRESERVED|EXECUTABLE_EXACT_ENTRY_DEDUP|ONE_POSITION_AT_A_TIME|OUTCOME_PLUS_COOLDOWN_EPISODES|GC_TRADING_DAY_CLUSTER|PRE_HFDR_SUPPORT_GATE|EXACT_SMALL_SAMPLE_BLOCK_SIGNFLIP|MONTE_CARLO_LARGE_SAMPLE_SIGNFLIP|ARCHETYPE_CONTEXT_ENTRYMODEL_HFDR|ABSOLUTE_AND_EXECUTABLE_REMAINDER_SUPPORT|PURGED_CHRONOLOGICAL_SPLIT|MOVE_LABEL_DIAGNOSTIC_ONLY|NO_AUTO_PRODUCTION_PROMOTION"};
                // v286M2SSummaryRows counts the rule rows written in this pass.
                V225WriteRow(v286M2SSummaryWriter,row,v286M2SSummaryHeaderCount,"V292_M2S_SUMMARY"); v286M2SSummaryRows++;
            }
            // Portfolio and catalog outputs are written only after every rule row.
            V292M2SWritePortfolioSummary();
            V301WriteSegmentConsistencyAndLearningCatalogs();
        }
        /// <summary>
        /// Side 0 means no side and bar -1 means not seen. The ordered-structure update depends on
        /// -1, because it only records acceptance or retest once the earlier stage's bar is at
        /// least 0.
        /// </summary>
        private void V354ResetForceControlMemory()
        {
            v354LastConfirmedControlSide = 0; v354ActiveChallengeSide = 0; v354ActiveChallengeBar = -1;
            v354LastIncumbentFailureSide = 0; v354LastIncumbentFailureBar = -1;
            v354LastHandoffSide = 0; v354LastHandoffBar = -1;
            v354LastBreakBarLong = -1; v354LastBreakBarShort = -1;
            v354LastAcceptanceBarLong = -1; v354LastAcceptanceBarShort = -1;
            v354LastRetestBarLong = -1; v354LastRetestBarShort = -1;
            v354LastFpcConsumedBreakBarLong = -1; v354LastFpcConsumedBreakBarShort = -1;
        }
        /// <summary>
        /// Clears per-bar force snapshots, candidates and episode memory, and restarts candidate
        /// ids at 1. It also invalidates the regime cache so no value from the earlier run is
        /// reused.
        /// </summary>
        private void V354ResetForceState()
        {
            v354ForceByBar.Clear(); v354ForceCandidates.Clear(); v354LastEpisodeBarByKey.Clear(); v354LastEpisodePriceByKey.Clear();
            v354NextCandidateId = 1;v354LastForceTradingDay=DateTime.MinValue;
            V354ResetForceControlMemory(); v350RegimeCacheBar=-1; v350RegimeCacheFeature=null; v350RegimeCacheValue=null;
            v354ForceRows = 0; v354ForceSetupRows = 0;
        }
        /// <summary>
        /// Maps NaN and infinities to 0, then limits the value to the range 0–100.
        /// </summary>
        private double V354Clamp(double v) { return double.IsNaN(v) || double.IsInfinity(v) ? 0.0 : Math.Max(0.0, Math.Min(100.0, v)); }
        /// <summary>
        /// A score counts only when the event's side matches the requested side; otherwise it is 0.
        /// </summary>
        private double V354SideScore(int eventSide,double score,int side){return eventSide!=side?0.0:V354Clamp(score);}
        /// <summary>
        /// Keeps the three largest positive finite inputs and weights them 1, 0.35 and 0.15. One
        /// strong signal dominates, while agreeing signals add a smaller bonus.
        /// </summary>
        private double V354Composite(params double[] values)
        {
            // Example: inputs 50 and 30 give 50 + 10.5 = 60.5. Inputs 80, 60, 40 and 20 give 80 +
            // 21 + 6 = 107, clamped to 100.
            if(values==null||values.Length==0)return 0;
            double m1=0,m2=0,m3=0;
            for(int i=0;i<values.Length;i++)
            {
                // Zero, negative and non-finite inputs are skipped, so they never lower the
                // result.
                double v=values[i];if(double.IsNaN(v)||double.IsInfinity(v)||v<=0)continue;
                // Using >= means a value equal to the current top shifts the others down, so
                // duplicates fill both m1 and m2.
                if(v>=m1){m3=m2;m2=m1;m1=v;}
                else if(v>=m2){m3=m2;m2=v;}
                else if(v>m3)m3=v;
            }
            return V354Clamp(m1+0.35*m2+0.15*m3);
        }
        /// <summary>
        /// Checks in priority order: native depth when the order-flow source quality has the
        /// true-depth prefix, then trade-based when footprint or tape data exists, else proxy flow.
        /// </summary>
        private string V354Provenance(BarOfSnapshot snap,V238ResearchFeatureSnapshot f)
        {
            if(snap!=null && snap.QuoteImpact!=null && !string.IsNullOrEmpty(snap.QuoteImpact.OFISourceQuality) && snap.QuoteImpact.OFISourceQuality.StartsWith("Q3_TRUE_DEPTH",StringComparison.Ordinal))return "NATIVE_DEPTH";
            // && binds tighter than ||, so either an exact footprint feature or any native
            // footprint or tape on the snapshot is enough.
            if(f!=null && f.FootprintExact || snap!=null && (snap.NativeFootprint!=null||snap.NativeTape!=null))return "TRADE_BASED";
            return "PROXY_FLOW";
        }
        /// <summary>
        /// Prefers the primary big-trade reading for the side and falls back to the legacy proxy,
        /// which is always treated as a proxy.
        /// </summary>
        private double V354BigTradeScore(V238ResearchFeatureSnapshot f,int side)
        {
            if(f==null)return 0;
            double vol=0;bool proxy=false;
            if(f.BigTradeSide==side && f.BigTradeVolume>0){vol=f.BigTradeVolume;proxy=f.BigTradeIsProxy;}
            else if(f.LegacyBigTradeProxySide==side && f.LegacyBigTradeProxyVolume>0){vol=f.LegacyBigTradeProxyVolume;proxy=true;}
            if(vol<=0)return 0;
            double refVol=Math.Max(1.0,(double)V239BigTradeDetectionMinVolume);
            // The reference volume is at least 1, and the size ratio is capped at 3. Example:
            // volume at twice the reference gives 35 + 44 = 79; if it is a proxy reading, 79 ×
            // 0.72 = 56.88.
            double s=35.0+22.0*Math.Min(3.0,vol/refVol);
            if(proxy)s*=0.72;
            return V354Clamp(s);
        }
        private double V354QuoteAggression(BarOfSnapshot snap,int side)
        {
            if(snap==null||snap.QuoteImpact==null)return 0;
            AKQuoteImpactFrame q=snap.QuoteImpact;
            // Uses depth-adjusted order-flow imbalance when it is nonzero. Otherwise it blends
            // best bid/ask imbalance with 0.35 of the five-level imbalance.
            double signed=q.DepthAdjustedOFI!=0?q.DepthAdjustedOFI:(q.OFIBestBidAsk+0.35*q.OFIMultiLevel5);
            // Flow that is zero or against the side scores 0.
            if(side*signed<=0)return 0;
            double z=Math.Abs(q.OFIBestBidAskZ);
            // A base of 35 plus a z-score term capped at 35 plus a size term capped at 30, so the
            // total is at most 100. Example: flow of 5 proxy units gives a size term of 20.
            double s=35.0+Math.Min(35.0,z*V356DMboSameSideEpisodeTicks)+Math.Min(30.0,Math.Abs(signed)/Math.Max(1.0,(double)AKQuoteOFIProxyUnit)*4.0);
            return V354Clamp(s);
        }
        private double V354QuoteDefense(BarOfSnapshot snap,int side)
        {
            if(snap==null||snap.QuoteImpact==null)return 0;
            AKQuoteImpactFrame q=snap.QuoteImpact;
            // Longs are defended by bid reloads, ask pulls and bid-heavy queue imbalance, mapped
            // to 50–100; shorts mirror this. Example: an imbalance of 0.4 maps to 70.
            if(side>0)return V354Composite(q.BidReloadScore,q.AskPullScore,q.QueueImbalance5L>0?50.0+50.0*q.QueueImbalance5L:0);
            return V354Composite(q.AskReloadScore,q.BidPullScore,q.QueueImbalance5L<0?50.0+50.0*(-q.QueueImbalance5L):0);
        }
        /// <summary>
        /// Returns 0 without features. The stacked-imbalance and sweep inputs take the better of
        /// their two versions, and DOM flow and quote aggression share one slot.
        /// </summary>
        private double V354AggressionScore(BarOfSnapshot snap,V238ResearchFeatureSnapshot f,int side)
        {
            if(f==null)return 0;
            double body=V354SideScore(f.DeltaBarSide,f.DeltaBarScore,side);
            double div=V354SideScore(f.CvdDivergenceSide,f.CvdDivergenceScore,side);
            double ladder=V354SideScore(f.DeltaLadderSide,f.DeltaLadderScore,side);
            double imb=Math.Max(V354SideScore(f.V294StackedImbalanceSide,f.V294StackedImbalanceScore,side),V354SideScore(f.V252StackedImbalanceSide,f.V252StackedImbalanceScore,side));
            double diag=V354SideScore(f.DiagonalSide,f.DiagonalScore,side);
            double sweep=Math.Max(V354SideScore(f.TapeSweepSide,f.TapeSweepScore,side),V354SideScore(f.V294TapeSequenceSide,f.V294TapeSequenceScore,side));
            double big=V354BigTradeScore(f,side);
            double dom=V354SideScore(f.DomFlowSide,f.DomFlowScore,side);
            double quote=V354QuoteAggression(snap,side);
            // The footprint signals are first blended into one value, so they count as a single
            // input in the outer composite.
            double footprint=V354Composite(body,div,ladder,imb,diag);
            return V354Composite(footprint,sweep,big,Math.Max(dom,quote));
        }
        private double V354DefenseScore(BarOfSnapshot snap,V238ResearchFeatureSnapshot f,int side,double oppositeAggression,double oppositeImpact)
        {
            if(f==null)return 0;
            // Proxy absorption scoring under 80 is discounted to 72%.
            double abs=f.AbsorptionIsProxy&&f.AbsorptionScore<80?0.72*V354SideScore(f.AbsorptionSide,f.AbsorptionScore,side):V354SideScore(f.AbsorptionSide,f.AbsorptionScore,side);
            double fail=V354SideScore(f.AggressionFailureSide,f.AggressionFailureScore,side);
            double ice=V354SideScore(f.IcebergSide,f.IcebergScore,side);
            double ext=V354SideScore(f.V294ExtremeFailureSide,f.V294ExtremeFailureScore,side);
            double quotePull=V354QuoteDefense(snap,side);
            // Strong opposite aggression (at least 62) that moved price little counts as defense.
            // Example: opposite aggression 80 gives min(85, 48 + 25) = 73.
            double counter=(oppositeAggression>=62&&oppositeImpact<=V354LowImpact)?Math.Min(85,0.60*oppositeAggression+25):0;
            return V354Composite(abs,fail,ice,ext,quotePull,counter);
        }
        /// <summary>
        /// Measures movement over a three-bar window ending at snap. netTicks3 and rangeTicks are
        /// also returned to the caller.
        /// </summary>
        private double V354ImpactScore(BarOfSnapshot snap,int side,out double netTicks3,out double rangeTicks)
        {
            netTicks3=0;rangeTicks=0;
            if(snap==null||TickSize<=0)return 0;
            // The window starts two bars back. If that snapshot is missing, it shrinks to the
            // current bar.
            BarOfSnapshot first=V301GetSnapshot(Math.Max(0,snap.BarIndex-2));if(first==null)first=snap;
            double hi=snap.High,lo=snap.Low;
            // Missing snapshots inside the window are skipped for the high/low.
            for(int i=first.BarIndex;i<=snap.BarIndex;i++){BarOfSnapshot b=V301GetSnapshot(i);if(b==null)continue;hi=Math.Max(hi,b.High);lo=Math.Min(lo,b.Low);}
            netTicks3=side*(snap.Close-first.Open)/TickSize;
            rangeTicks=Math.Max(0,(hi-lo)/TickSize);
            double favorable=side>0?((hi-first.Open)/TickSize):((first.Open-lo)/TickSize);
            double adverse=side>0?((first.Open-lo)/TickSize):((hi-first.Open)/TickSize);
            // Close location maps the bar's low to -1 and high to +1, times side. The TickSize
            // floor keeps a near-zero range from blowing up the ratio.
            double close=rangeTicks<=0?0:side*(2.0*(snap.Close-lo)/Math.Max(TickSize,(hi-lo))-1.0);
            // Example, long: open 100, close and high 101, low 99.75, tick 0.25. That gives
            // netTicks3 4, favorable 4, adverse 1 and close 1, so the score is V355DLowImpactScore
            // + 16 + 6 - 2 + 16. netTicks3 is limited to -8..12 here.
            double impact=V355DLowImpactScore+4.0*Math.Max(-8,Math.Min(12,netTicks3))+1.5*Math.Max(0,favorable)-2*Math.Max(0,adverse)+16*close;
            return V354Clamp(impact);
        }
        private double V354StructureScore(V238ResearchFeatureSnapshot f,int side)
        {
            if(f==null)return 0;
            double brk=V354SideScore(f.V257StructureSide,f.V257StructureScore,side);
            bool activeBreak=(f.V257StructureSide==side&&f.V257StructureScore>=55);
            // Internal structure counts fully only while the same side has an active break scoring
            // at least 55; otherwise it is cut to 60%.
            double internalStructure=V354SideScore(f.V257InternalStructureSide,f.V257InternalStructureScore,side) * (activeBreak ? 1.0 : 0.60);
            double disp=V354SideScore(f.V257DisplacementSide,f.V257DisplacementScore,side);
            // A same-side break-retest scores at least 76, or the stronger of the break and
            // internal-structure scores.
            double retest=(f.V257BreakRetestSide==side || f.V252BreakRetestSide==side)?Math.Max(76,Math.Max(brk,internalStructure)):0;
            double niagara=V354SideScore(f.V252NStructureSide,f.V252NStructureScore,side);
            double od=V354SideScore(f.V252OpeningDriveSide,f.V252OpeningDriveScore,side);
            // The 15-minute trend is capped at 100 and weighted at 80%.
            double trend15=V354SideScore(v221Htf15TrendSide,Math.Min(100,v221Htf15TrendScore),side)*0.80;
            return V354Composite(retest,disp,brk,internalStructure,niagara,od,trend15);
        }
        /// <summary>
        /// Looks at up to three earlier bars from v354ForceByBar on the same trading day. A bar
        /// counts as agreeing when its side-signed net force is at least 12.
        /// </summary>
        private double V354PersistenceScore(BarOfSnapshot snap,int side)
        {
            if(snap==null)return 0;
            int sameCount=0;double strength=0;int coverage=0;
            for(int b=Math.Max(0,snap.BarIndex-3);b<snap.BarIndex;b++)
            {
                if(!v354ForceByBar.TryGetValue(b,out V354ForceSnapshot x)||x==null||GetDayKey(x.Time)!=GetDayKey(snap.Time))continue;
                coverage++;
                double signed=side>0?x.NetForce:-x.NetForce;
                if(signed>=12){sameCount++;strength+=signed;}
            }
            if(coverage==0)return 0;
            // Example: agreeing forces of 20 and 30 give 50 + min(45, 25 × 1.5) = 87.5. Earlier
            // bars that exist but don't agree give 0.
            return V354Clamp(25.0*sameCount+Math.Min(45.0,strength/Math.Max(1,sameCount)*1.5));
        }
        /// <summary>
        /// Near edge means a known edge distance of 12 ticks or less; NaN never qualifies.
        /// </summary>
        private bool V354NearEdge(V354ForceSnapshot x){ return x!=null && !double.IsNaN(x.EdgeDistanceTicks) && x.EdgeDistanceTicks<=12; }
        /// <summary>
        /// A positive side reads the long memory; any other side, including 0, reads the short
        /// memory.
        /// </summary>
        private int V354BreakBarForSide(int side){ return side > 0 ? v354LastBreakBarLong : v354LastBreakBarShort; }
        private int V354AcceptanceBarForSide(int side){ return side > 0 ? v354LastAcceptanceBarLong : v354LastAcceptanceBarShort; }
        private int V354RetestBarForSide(int side){ return side > 0 ? v354LastRetestBarLong : v354LastRetestBarShort; }
        private int V354FpcConsumedBreakForSide(int side){ return side > 0 ? v354LastFpcConsumedBreakBarLong : v354LastFpcConsumedBreakBarShort; }
        /// <summary>
        /// A side of 0 writes the short slot.
        /// </summary>
        private void V354SetFpcConsumedBreakForSide(int side,int bar){ if(side > 0) v354LastFpcConsumedBreakBarLong = bar; else v354LastFpcConsumedBreakBarShort = bar; }
        private int V354AcceptanceSide(V238ResearchFeatureSnapshot f)
        {
            // Matching ignores case. Because "above" is tested first, a state containing both
            // phrases resolves to 1.
            string state=f==null?"":(f.V262AcceptanceState??"").ToUpperInvariant();
            if(state.Contains("ACCEPTED_ABOVE") || state.Contains("ACCEPT_ABOVE")) return 1;
            if(state.Contains("ACCEPTED_BELOW") || state.Contains("ACCEPT_BELOW")) return -1;
            return 0;
        }
        /// <summary>
        /// Keeps break, then acceptance, then retest order per side. Acceptance is recorded only at
        /// or after a recorded break, and retest only at or after a recorded acceptance.
        /// </summary>
        private void V354UpdateOrderedStructureMemory(V354ForceSnapshot x,V238ResearchFeatureSnapshot f)
        {
            if(x==null||f==null)return;
            // A break is adopted only if it lies at or before this bar and within 32 bars of it.
            if(v257LastBreakSide!=0 && v257LastBreakBar>=0 && x.BarIndex>=v257LastBreakBar && x.BarIndex-v257LastBreakBar<=32)
            {
                x.PivotBreakSide=v257LastBreakSide;x.PivotBreakBar=v257LastBreakBar;
                // Math.Max keeps the stored break bar from moving back to an older break.
                if(v257LastBreakSide>0)v354LastBreakBarLong=Math.Max(v354LastBreakBarLong,v257LastBreakBar);else v354LastBreakBarShort=Math.Max(v354LastBreakBarShort,v257LastBreakBar);
            }
            x.AcceptanceSide=V354AcceptanceSide(f);x.AcceptanceFlag=x.AcceptanceSide!=0;
            if(x.AcceptanceFlag){int b=V354BreakBarForSide(x.AcceptanceSide);if(b>=0 && x.BarIndex>=b){if(x.AcceptanceSide>0)v354LastAcceptanceBarLong=x.BarIndex;else v354LastAcceptanceBarShort=x.BarIndex;}}
            x.RetestSide=x.BreakRetestSide;
            if(x.RetestSide!=0){int a=V354AcceptanceBarForSide(x.RetestSide);if(a>=0 && x.BarIndex>=a){if(x.RetestSide>0)v354LastRetestBarLong=x.BarIndex;else v354LastRetestBarShort=x.BarIndex;}}
            // Prefers the retest side, then the acceptance side, then the break side. The stage
            // bars are then copied from memory and may be -1.
            int structSide=x.RetestSide!=0?x.RetestSide:(x.AcceptanceSide!=0?x.AcceptanceSide:x.PivotBreakSide);
            if(structSide!=0){
                x.PivotBreakSide=structSide;
                x.PivotBreakBar=V354BreakBarForSide(structSide);
                x.AcceptanceBar=V354AcceptanceBarForSide(structSide);
                x.RetestBar=V354RetestBarForSide(structSide);
            }
        }
        /// <summary>
        /// Scans back up to 10 bars on the same trading day. Returns the nearest bar where the
        /// opposite side challenged, or where the opposite side dominated with absorbed force or an
        /// incumbent failure; returns -1 if none is found.
        /// </summary>
        private int V354RecentOppositePullbackBar(V354ForceSnapshot x,int trendSide)
        {
            if(x==null||trendSide==0)return -1;
            DateTime day=GetDayKey(x.Time);
            for(int b=x.BarIndex-1;b>=Math.Max(0,x.BarIndex-10);b--)
            {
                if(!v354ForceByBar.TryGetValue(b,out V354ForceSnapshot p)||p==null||GetDayKey(p.Time)!=day)continue;
                if(p.ChallengeSide==-trendSide)return b;
                if(p.DominantSide==-trendSide&&(p.ForceClass=="ABSORBED_FORCE"||p.IncumbentFailure))return b;
            }
            return -1;
        }
    }
}
