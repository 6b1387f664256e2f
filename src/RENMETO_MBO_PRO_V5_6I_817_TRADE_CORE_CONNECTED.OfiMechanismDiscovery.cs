/*
 * Each bar, an order-flow snapshot is built from bar, feature and force data and stored by bar
 * index. The snapshot is written as environment and OFI-state rows, then recent same-day snapshots
 * are scanned for ordered mechanism patterns on both sides, and each match becomes a shadow
 * candidate. Candidates are tracked from the next bar's open for excursions, first-reach bars and
 * three stop/target outcomes. A candidate row is written once, when the candidate finalizes at 120
 * bars held or at end of data. v355OfiByBar, v355OfiCandidates and the per-day episode maps are
 * shared between these steps.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Interop;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Walks backward from the bar before current, covering at most lookback bars. For example,
        /// BarIndex 100 with lookback 8 checks bars 99 down to 92. It returns the nearest snapshot
        /// that passes the filters and the predicate, or null. A null current, or no match, gives
        /// null.
        /// </summary>
        private V355DOfiSnapshot V355DRecentSnapshot(V355DOfiSnapshot current, Func<V355DOfiSnapshot,bool> predicate, int lookback)
        {
            if(current==null) return null;
            int start=current.BarIndex;
            DateTime day=GetDayKey(current.Time);
            for(int b=start-1; b>=Math.Max(0,start-lookback); b--)
            {
                // Missing bars, null entries and snapshots from another trading day are skipped,
                // so no pattern can reach back across a day boundary.
                V355DOfiSnapshot s; if(!v355OfiByBar.TryGetValue(b,out s) || s==null || GetDayKey(s.Time)!=day) continue;
                if(!V355DCompatibleDepthObservation(current,s)) continue;
                if(predicate(s)) return s;
            }
            return null;
        }
        /// <summary>
        /// Gates a pattern match, then copies the snapshot's context into a new candidate appended
        /// to v355OfiCandidates. It returns true only when a candidate was added.
        /// </summary>
        private bool V355DEmitCandidate(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V355DOfiSnapshot x,
            string family, int side, string reason, int leg1, int leg2, int leg3, int leg4)
        {
            // A side of 0 never produces a candidate, and nothing is emitted outside research mode
            // or outside the research window.
            if(snap==null || f==null || x==null || side==0 || !EnableResearchMode || !V250InsideResearchWindow(snap.Time)) return false;
            // Native book OFI and proxy OFI each have their own confidence floor. A NO_OFI
            // snapshot is rejected even when its confidence clears the floor.
            double minConf = x.Provenance=="NATIVE_LOB_OFI" ? V355DMinNativeConfidence : V355DMinProxyConfidence;
            if(x.Confidence < minConf || x.Provenance=="NO_OFI") return false;
            // The episode gate gets the family, side and signal close. When it refuses, no Id is
            // used and nothing is added.
            if(!V355DAllowEpisode(x,family,side,snap.Close)) return false;
            V355DOfiCandidate c=new V355DOfiCandidate();
            // Ids increase only for accepted candidates, so written Ids are sequential within a
            // run.
            c.Id=v355NextCandidateId++;
            c.Family=family;
            c.Side=side;
            c.SignalTime=snap.Time;
            c.SignalBar=snap.BarIndex;
            c.SignalPrice=snap.Close;
            // Entry is the bar after the signal. The outcome updater fills EntryPrice from that
            // bar's open.
            c.EntryBar=snap.BarIndex+1;
            // Key joins family, side and signal bar; a short on bar 250 gives
            // "OAR_OFI_ABSORPTION_REVERSAL|-1|250".
            c.Key=family+"|"+side.ToString()+"|"+snap.BarIndex.ToString();
            c.TriggerReason=reason;
            c.ContextKey=x.ContextKey; c.Session=x.Session; c.Provenance=x.Provenance; c.SourceQuality=x.SourceQuality;
            c.OfiState=x.State; c.OfiRaw=x.OfiRaw; c.OfiZ=x.OfiZ; c.OfiScore=x.OfiScore; c.OfiSide=x.OfiSide;
            c.PersistenceSide=x.PersistenceSide; c.PersistenceScore=x.PersistenceScore;
            c.ChangeSide=x.ChangeSide; c.ChangeScore=x.ChangeScore;
            c.AbsorptionSide=x.AbsorptionSide; c.AbsorptionScore=x.AbsorptionScore;
            c.VacuumSide=x.VacuumSide; c.VacuumScore=x.VacuumScore;
            c.DivergenceSide=x.DivergenceSide; c.DivergenceScore=x.DivergenceScore;
            c.HandoffSide=x.HandoffSide; c.HandoffScore=x.HandoffScore;
            c.Queue5=x.Queue5; c.BidReload=x.BidReload; c.AskReload=x.AskReload; c.BidPull=x.BidPull; c.AskPull=x.AskPull; c.BookThinness=x.BookThinness;
            c.ExpectedImpactTicks=x.ExpectedImpactTicks; c.ActualImpactTicks=x.ActualImpactTicks; c.ImpactResidualTicks=x.ImpactResidualTicks;
            c.VolatilityBucket=x.VolatilityBucket; c.LiquidityBucket=x.LiquidityBucket;
            c.MacroRegime=x.MacroRegime; c.MacroSide=x.MacroSide; c.MacroStrength=x.MacroStrength;
            c.EffectiveRegime=x.EffectiveRegime; c.EffectiveSide=x.EffectiveSide; c.EffectiveStrength=x.EffectiveStrength;
            // With EffectiveSide 0 the result is NEUTRAL. Side 1 against EffectiveSide 1 is
            // WITH_TREND, and side 1 against -1 is COUNTER_TREND.
            c.RelSide=x.EffectiveSide==0 ? "NEUTRAL" : (side==x.EffectiveSide ? "WITH_TREND" : "COUNTER_TREND");
            c.HtfSide=x.HtfSide; c.HtfStrength=x.HtfStrength; c.HtfStructure=x.HtfStructure;
            c.ForceState=x.ForceState; c.ForceClass=x.ForceClass; c.ForceSide=x.ForceSide; c.ForceGap=x.ForceGap;
            c.EdgeTag=x.EdgeTag; c.EdgeFamily=x.EdgeFamily; c.EdgeState=x.EdgeState; c.EdgeDistanceTicks=x.EdgeDistanceTicks; c.FirstTouch=x.FirstTouch;
            c.StructureSide=x.StructureSide; c.DisplacementSide=x.DisplacementSide; c.BreakRetestSide=x.BreakRetestSide;
            c.PivotBreakBar=x.PivotBreakBar; c.AcceptanceBar=x.AcceptanceBar; c.RetestBar=x.RetestBar;
            // An empty or null feature episode key is stored as "NONE".
            c.EventDNA=V258EventDNA(f,side); c.EpisodeKey=string.IsNullOrEmpty(f.EpisodeKey)?"NONE":f.EpisodeKey; c.ControlMatchKey=x.ControlMatchKey;
            c.OutOfDistribution=x.OutOfDistribution; c.AbstainReason=x.AbstainReason;
            // Leg bars come from the caller and can be -1 when a leg was not observed.
            c.Leg1Bar=leg1; c.Leg2Bar=leg2; c.Leg3Bar=leg3; c.Leg4Bar=leg4;
            v355OfiCandidates.Add(c);
            return true;
        }
        /// <summary>
        /// For each side, five pattern families are tested independently. More than one can emit on
        /// the same bar and side, each still subject to the emission gates.
        /// </summary>
        private void V355DDiscoverOfiMechanisms(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V355DOfiSnapshot x)
        {
            if(snap==null || f==null || x==null || !EnableResearchMode || !V250InsideResearchWindow(snap.Time)) return;
            // The loop visits only -1 and +1; stepping by 2 skips 0.
            for(int side=-1; side<=1; side+=2)
            {
                // Role 1 trap cause: a prior opposite ABSORPTION identifies the wall being eaten.
                V355DOfiSnapshot absA=V355DRecentSnapshot(x,p=>p.AbsorptionSide==side && p.AbsorptionScore>=V354ChallengeMinForce,8);
                // sameChange holds when current OFI points to this side with a score of at least
                // 55, or when the change side matches. recl holds when any of the four structure
                // sides matches.
                bool sameChange=(x.OfiSide==side && x.OfiScore>=55.0)||(x.ChangeSide==side);
                bool recl=(x.StructureSide==side||x.DisplacementSide==side||x.BreakRetestSide==side||x.PivotBreakSide==side);
                // The edge condition passes on a first touch or at 12 ticks or less from the edge.
                // A NaN distance fails unless it is a first touch. Leg 2 is -1 when the change
                // side is not this side.
                if(absA!=null && sameChange && recl && x.BarIndex>absA.BarIndex && (x.FirstTouch || (!double.IsNaN(x.EdgeDistanceTicks) && x.EdgeDistanceTicks<=12.0)))
                    V355DEmitCandidate(snap,f,x,"OAR_OFI_ABSORPTION_REVERSAL",side,"STRONG_OPPOSITE_OFI_ABSORBED|SIGN_CHANGE|STRUCTURE_RECLAIM|EDGE",absA.BarIndex,x.ChangeSide==side?x.BarIndex:-1,x.PivotBreakBar,x.RetestBar);

                // Role 2 continuation branch: regime-aligned pullback, not absorption-driven reversal.
                if(x.EffectiveSide==side && !x.EffectiveRegime.Contains("TRANSITION") && sameChange && recl)
                {
                    // The pullback bar needs opposite OFI scoring at least 50. It also needs
                    // either absorption on this side or an absolute actual impact within max(1,
                    // AKQuoteFailMaxProgressTicks) ticks.
                    V355DOfiSnapshot pb=V355DRecentSnapshot(x,p=>p.OfiSide==-side && p.OfiScore>=50.0 && (p.AbsorptionSide==side || Math.Abs(p.ActualImpactTicks)<=Math.Max(1.0,AKQuoteFailMaxProgressTicks)),8);
                    if(pb!=null && x.BarIndex>pb.BarIndex && (x.BarIndex-pb.BarIndex)<=8)
                        V355DEmitCandidate(snap,f,x,"OPC_OFI_PULLBACK_CONTINUATION",side,"REGIME_ALIGNED|OPPOSITE_OFI_PULLBACK_FAILED|OFI_RESUME|STRUCTURE_CONTINUATION",x.PivotBreakBar,pb.BarIndex,x.BarIndex,x.RetestBar);
                }

                // Vacuum/break/acceptance/retest: thin queue and disproportionate impact followed by causal structure.
                V355DOfiSnapshot vac=V355DRecentSnapshot(x,p=>p.VacuumSide==side && p.VacuumScore>=V354ChallengeMinForce,8);
                // Outside historical processing this is always true. On historical bars, both the
                // vacuum snapshot and the current one must have native depth ready and share a
                // depth epoch.
                bool sameDepthEpoch=(base.State!=State.Historical) ||
                    (vac!=null && x.NativeDepthReady && vac.NativeDepthReady && x.DepthEpoch==vac.DepthEpoch);
                // The legs must be strictly ordered, with the retest on the current bar. For
                // example: vacuum at 90, pivot break at 92 or later, acceptance after it at 94,
                // retest after that at 97, equal to the current bar.
                if(vac!=null && sameDepthEpoch && x.RetestBar==x.BarIndex && x.PivotBreakBar>=vac.BarIndex && x.AcceptanceBar>x.PivotBreakBar && x.RetestBar>x.AcceptanceBar && sameChange && recl)
                    V355DEmitCandidate(snap,f,x,"OVB_OFI_VACUUM_BREAKOUT",side,"THIN_BOOK|DISPROPORTIONATE_IMPACT|BREAK|ACCEPTANCE|RETEST|OFI_RESUME",vac.BarIndex,x.PivotBreakBar,x.AcceptanceBar,x.RetestBar);

                // Delta-trap branch: NATIVE_LOB_OFI may confirm; proxy lanes remain descriptive-only by construction.
                bool aggressorMismatch=side*snap.Delta<0;
                // aggressorMismatch is true when bar delta opposes the side, such as a long while
                // delta is negative.
                bool independentOfi=x.OfiSide==side && x.OfiScore>=55.0;
                // For a long the tested value is the negated impact, so with a threshold of 2 an
                // impact of -3 gives 3, which fails, while +5 gives -5, which passes. For a short
                // the impact is used as is.
                bool impactFail=(side>0 ? -x.ActualImpactTicks : x.ActualImpactTicks)<=Math.Max(1.0,AKQuoteFailMaxProgressTicks);
                // A long reads bid reload and ask pull, and a short reads ask reload and bid pull.
                // Either one at 55 or more confirms.
                double q=side>0 ? x.BidReload : x.AskReload;
                double pull=side>0 ? x.AskPull : x.BidPull;
                bool qconfirm=q>=55.0 || pull>=55.0;
                // Only native book OFI can emit this family; proxy provenance never reaches it.
                if(x.Provenance=="NATIVE_LOB_OFI" && aggressorMismatch && independentOfi && impactFail && qconfirm && recl)
                    V355DEmitCandidate(snap,f,x,"ODT_OFI_DELTA_TRAP",side,"DELTA_AGGRESSION_OPPOSITE|INDEPENDENT_BOOK_OFI|IMPACT_FAILED|QUEUE_CONFIRM|STRUCTURE_CONFIRM",x.BarIndex,x.BarIndex,x.PivotBreakBar,x.RetestBar);

                // Handoff/retest branch.
                V355DOfiSnapshot ch=V355DRecentSnapshot(x,p=>p.ChangeSide==side && p.ChangeScore>=55.0,8);
                // Needs a change of at least 55 on an earlier bar, plus a current handoff at the
                // challenge force. The current bar must also be the retest, or break-retest must
                // point to this side.
                if(ch!=null && x.HandoffSide==side && x.HandoffScore>=V354ChallengeMinForce && (x.RetestBar==x.BarIndex || x.BreakRetestSide==side) && x.BarIndex>ch.BarIndex)
                    V355DEmitCandidate(snap,f,x,"OHR_OFI_HANDOFF_RETEST",side,"OFI_CHANGE|PERSISTENCE|FORCE_HANDOFF|RETEST_HOLD",ch.BarIndex,x.BarIndex,x.PivotBreakBar,x.RetestBar);
            }
        }
        /// <summary>
        /// Advances one candidate by one bar. It fixes the entry, updates excursions and
        /// first-reach bars, resolves each stop/target pair once, and writes the candidate at the
        /// 120-bar horizon.
        /// </summary>
        private void V355DUpdateCandidateOutcome(BarOfSnapshot snap, V355DOfiCandidate c)
        {
            // Finalized candidates and bars before EntryBar are ignored.
            if(snap==null || c==null || c.Finalized || snap.BarIndex<c.EntryBar) return;
            // The entry is set only on exactly EntryBar, from its open. If that bar is never seen,
            // the candidate stays without a price until end-of-data finalization.
            if(double.IsNaN(c.EntryPrice))
            {
                // A NextOpen candidate must be evaluated immediately, not 120 bars later.
                if(snap.BarIndex!=c.EntryBar) return;
                c.EntryPrice=snap.Open;
            }
            // The count is inclusive. EntryBar 101 gives 1 on bar 101 and 120 on bar 220, which
            // triggers the horizon.
            c.BarsHeld=Math.Max(0,snap.BarIndex-c.EntryBar+1);
            // Excursions are measured from entry to this bar's extreme. A long entered at 100.00
            // with a 0.25 tick and a high of 101.00 gives a favorable excursion of 4 ticks.
            double favTicks=c.Side>0 ? (snap.High-c.EntryPrice)/TickSize : (c.EntryPrice-snap.Low)/TickSize;
            double advTicks=c.Side>0 ? (c.EntryPrice-snap.Low)/TickSize : (snap.High-c.EntryPrice)/TickSize;
            // MFE and MAE keep the running maximum, floored at 0, so a bar entirely in profit adds
            // no adverse excursion.
            c.MfeTicks=Math.Max(c.MfeTicks,Math.Max(0.0,favTicks));
            c.MaeTicks=Math.Max(c.MaeTicks,Math.Max(0.0,advTicks));
            // Each threshold records the first bar whose favorable excursion reaches it, and is
            // set only while the field is still negative.
            if(c.First20Bar<0 && favTicks>=20.0) c.First20Bar=snap.BarIndex;
            if(c.First40Bar<0 && favTicks>=40.0) c.First40Bar=snap.BarIndex;
            if(c.First60Bar<0 && favTicks>=60.0) c.First60Bar=snap.BarIndex;
            if(c.First80Bar<0 && favTicks>=80.0) c.First80Bar=snap.BarIndex;
            if(c.First120Bar<0 && favTicks>=120.0) c.First120Bar=snap.BarIndex;
            if(c.P25T50=="OPEN")
            {
                // When stop and target are both reached inside one bar, the order is unknown. The
                // outcome is then taken as the stop and flagged ambiguous.
                bool sl=advTicks>=25.0,tp=favTicks>=50.0;
                if(sl&&tp){c.P25T50="SL_SAME_BAR_FIRST";c.AmbiguousOutcome=true;} else if(sl)c.P25T50="SL"; else if(tp)c.P25T50="TP";
            }
            if(c.P30T60=="OPEN")
            {
                bool sl=advTicks>=30.0,tp=favTicks>=60.0;
                if(sl&&tp){c.P30T60="SL_SAME_BAR_FIRST";c.AmbiguousOutcome=true;} else if(sl)c.P30T60="SL"; else if(tp)c.P30T60="TP";
            }
            if(c.P40T80=="OPEN")
            {
                bool sl=advTicks>=40.0,tp=favTicks>=80.0;
                if(sl&&tp){c.P40T80="SL_SAME_BAR_FIRST";c.AmbiguousOutcome=true;} else if(sl)c.P40T80="SL"; else if(tp)c.P40T80="TP";
            }
            // At 120 bars held, outcomes still OPEN become TIME and the row is written. Later
            // calls return early through Finalized.
            if(c.BarsHeld>=120)
            {
                c.Finalized=true; c.FinalizeReason="HORIZON_120";
                if(c.P25T50=="OPEN")c.P25T50="TIME"; if(c.P30T60=="OPEN")c.P30T60="TIME"; if(c.P40T80=="OPEN")c.P40T80="TIME";
                V355DWriteOfiCandidate(c);
            }
        }
        /// <summary>
        /// Every tracked candidate is advanced on every bar, including finalized ones, which return
        /// immediately.
        /// </summary>
        private void V355DUpdatePendingCandidates(BarOfSnapshot snap)
        {
            for(int i=0;i<v355OfiCandidates.Count;i++) V355DUpdateCandidateOutcome(snap,v355OfiCandidates[i]);
            // Pruning starts only above 5000 entries and removes only finalized candidates
            // signalled more than 500 bars back. Open candidates are always kept.
            if(v355OfiCandidates.Count>5000) v355OfiCandidates.RemoveAll(c=>c!=null && c.Finalized && c.SignalBar<snap.BarIndex-500);
        }
        /// <summary>
        /// Writes one environment row per snapshot inside the research window. Values are
        /// positional, so the list order is the row's column order.
        /// </summary>
        private void V355DWriteEnvironment(V355DOfiSnapshot x)
        {
            if(x==null || v355EnvironmentWriter==null || !V250InsideResearchWindow(x.Time)) return;
            var v=new List<string>{
                V225ResearchSchemaVersion,v225ResearchRunId,V225T(x.Time),V225D(x.Time),V225I(x.BarIndex),
                x.Session,x.ContextKey,x.VolatilityBucket,x.LiquidityBucket,
                x.MacroRegime,V225I(x.MacroSide),V225F(x.MacroStrength),x.EffectiveRegime,V225I(x.EffectiveSide),V225F(x.EffectiveStrength),x.RelSide,
                V225I(x.HtfSide),V225F(x.HtfStrength),x.HtfStructure,
                x.ForceState,x.ForceClass,V225I(x.ForceSide),V225F(x.ForceGap),
                x.EdgeTag,x.EdgeFamily,x.EdgeState,V225F(x.EdgeDistanceTicks),V225B(x.FirstTouch),
                V225I(x.StructureSide),V225I(x.DisplacementSide),V225I(x.BreakRetestSide),
                x.State,V225I(x.OfiSide),V225F(x.OfiScore),V225I(x.PersistenceSide),V225F(x.PersistenceScore),
                V225I(x.ChangeSide),V225F(x.ChangeScore),V225I(x.AbsorptionSide),V225F(x.AbsorptionScore),
                V225I(x.VacuumSide),V225F(x.VacuumScore),V225I(x.DivergenceSide),V225F(x.DivergenceScore),
                V225I(x.HandoffSide),V225F(x.HandoffScore),x.Provenance,x.SourceQuality,V225F(x.Confidence),
                V225B(x.OutOfDistribution),x.AbstainReason,"V355D_OBSERVE_ONLY|ENVIRONMENT_CONDITIONAL|NO_LIVE_PROMOTION"
            };
            // The row counter is incremented after each write call.
            V225WriteRow(v355EnvironmentWriter,v,v355EnvironmentHeaderCount,"V355D_MARKET_ENVIRONMENT"); v355EnvironmentRows++;
        }
        private void V355DWriteOfiState(V355DOfiSnapshot x)
        {
            // This method does not check research mode itself; its caller does so before calling.
            if(x==null || v355OfiStateWriter==null || !V250InsideResearchWindow(x.Time)) return;
            var v=new List<string>{
                V225ResearchSchemaVersion,v225ResearchRunId,V225T(x.Time),V225D(x.Time),V225I(x.BarIndex),x.Session,
                x.Provenance,x.DepthMode,x.SourceQuality,
                V225F(x.OfiRaw),V225F(x.OfiZ),V225F(x.OfiDepthAdjusted),V225F(x.OfiMl3),V225F(x.OfiMl5),V225F(x.OfiMl10),
                V225F(x.QueueBest),V225F(x.Queue5),V225F(x.MicroPricePremiumTicks),
                V225F(x.DepthBestBid),V225F(x.DepthBestAsk),V225F(x.DepthNearBid5),V225F(x.DepthNearAsk5),
                V225F(x.BidReload),V225F(x.AskReload),V225F(x.BidPull),V225F(x.AskPull),V225F(x.BookThinness),
                V225F(x.ExpectedImpactTicks),V225F(x.ActualImpactTicks),V225F(x.ImpactResidualTicks),
                V225I(x.DeltaAgreement),V225I(x.PriceDivergence),V225I(x.Shock),V225I(x.FailAtEdge),
                V225I(x.OfiSide),V225F(x.OfiScore),V225I(x.PersistenceSide),V225F(x.PersistenceScore),
                V225I(x.ChangeSide),V225F(x.ChangeScore),V225I(x.ImpactSide),V225F(x.ImpactScore),
                V225I(x.AbsorptionSide),V225F(x.AbsorptionScore),V225I(x.VacuumSide),V225F(x.VacuumScore),
                V225I(x.DivergenceSide),V225F(x.DivergenceScore),V225I(x.HandoffSide),V225F(x.HandoffScore),
                x.State,x.MechanismHint,V225F(x.Confidence),x.ContextKey,x.EventDNA,x.ControlMatchKey,
                "V355D_CAUSAL_OFI|OFI_OVER_DEPTH|IMPACT|PROVENANCE_SEPARATED"
            };
            V225WriteRow(v355OfiStateWriter,v,v355OfiStateHeaderCount,"V355D_OFI_STATE"); v355OfiStateRows++;
        }
        /// <summary>
        /// Writes the full candidate row, including outcomes. Callers invoke it when a candidate
        /// finalizes, so each candidate is written once in that flow.
        /// </summary>
        private void V355DWriteOfiCandidate(V355DOfiCandidate c)
        {
            if(c==null || v355OfiSetupWriter==null) return;
            var v=new List<string>{
                V225ResearchSchemaVersion,v225ResearchRunId,V225I(c.Id),c.Key,c.Family,V225I(c.Side),V225T(c.SignalTime),V225D(c.SignalTime),
                V225I(c.SignalBar),V225F(c.SignalPrice),V225I(c.EntryBar),V225F(c.EntryPrice),c.TriggerReason,
                c.ContextKey,c.Session,c.Provenance,c.SourceQuality,
                c.OfiState,V225F(c.OfiRaw),V225F(c.OfiZ),V225F(c.OfiScore),V225I(c.OfiSide),
                V225I(c.PersistenceSide),V225F(c.PersistenceScore),V225I(c.ChangeSide),V225F(c.ChangeScore),
                V225I(c.AbsorptionSide),V225F(c.AbsorptionScore),V225I(c.VacuumSide),V225F(c.VacuumScore),
                V225I(c.DivergenceSide),V225F(c.DivergenceScore),V225I(c.HandoffSide),V225F(c.HandoffScore),
                V225F(c.Queue5),V225F(c.BidReload),V225F(c.AskReload),V225F(c.BidPull),V225F(c.AskPull),V225F(c.BookThinness),
                V225F(c.ExpectedImpactTicks),V225F(c.ActualImpactTicks),V225F(c.ImpactResidualTicks),
                c.VolatilityBucket,c.LiquidityBucket,c.MacroRegime,V225I(c.MacroSide),V225F(c.MacroStrength),c.EffectiveRegime,V225I(c.EffectiveSide),
                V225F(c.EffectiveStrength),c.RelSide,V225I(c.HtfSide),V225F(c.HtfStrength),c.HtfStructure,
                c.ForceState,c.ForceClass,V225I(c.ForceSide),V225F(c.ForceGap),c.EdgeTag,c.EdgeFamily,c.EdgeState,V225F(c.EdgeDistanceTicks),V225B(c.FirstTouch),
                V225I(c.StructureSide),V225I(c.DisplacementSide),V225I(c.BreakRetestSide),
                V225I(c.PivotBreakBar),V225I(c.AcceptanceBar),V225I(c.RetestBar),
                c.EventDNA,c.EpisodeKey,c.ControlMatchKey,V225B(c.OutOfDistribution),c.AbstainReason,
                V225I(c.Leg1Bar),V225I(c.Leg2Bar),V225I(c.Leg3Bar),V225I(c.Leg4Bar),
                V225I(c.BarsHeld),V225F(c.MfeTicks),V225F(c.MaeTicks),
                V225I(c.First20Bar),V225I(c.First40Bar),V225I(c.First60Bar),V225I(c.First80Bar),V225I(c.First120Bar),
                c.P25T50,c.P30T60,c.P40T80,V225B(c.AmbiguousOutcome),V225B(c.Censored),c.FinalizeReason,
                "V355D_SHADOW_ONLY|NEXT_OPEN|PESSIMISTIC|ORDERED_MECHANISM|PYTHON_MATCHED_EXCESSR"
            };
            V225WriteRow(v355OfiSetupWriter,v,v355OfiSetupHeaderCount,"V355D_OFI_SETUP_SHADOW"); v355OfiSetupRows++;
        }
        /// <summary>
        /// Closes every candidate still open. Their reason is always CENSORED_END_OF_DATA, and
        /// outcomes still OPEN become CENSORED; resolved outcomes keep their values. censorOpen
        /// only sets the Censored flag.
        /// </summary>
        private void V355DFinalizeOfiCandidates(int lastBar, bool censorOpen)
        {
            for(int i=0;i<v355OfiCandidates.Count;i++)
            {
                V355DOfiCandidate c=v355OfiCandidates[i]; if(c==null || c.Finalized) continue;
                c.Finalized=true; c.Censored=censorOpen; c.FinalizeReason="CENSORED_END_OF_DATA";
                if(c.P25T50=="OPEN")c.P25T50="CENSORED"; if(c.P30T60=="OPEN")c.P30T60="CENSORED"; if(c.P40T80=="OPEN")c.P40T80="CENSORED";
                V355DWriteOfiCandidate(c);
            }
        }
        /// <summary>
        /// Per-bar entry point. The order matters: pending candidates advance before the new
        /// snapshot is built, so a candidate emitted on bar N is first evaluated on bar N+1, its
        /// EntryBar.
        /// </summary>
        private void V355DUpdateAdaptiveOfiMarketPolicy(BarOfSnapshot snap)
        {
            if(snap==null) return;
            DateTime day=GetDayKey(snap.Time);
            // The first call only records the day. On any later day change, the episode bar and
            // price maps are cleared, so episode gating restarts each trading day.
            if(v355LastTradingDay==DateTime.MinValue) v355LastTradingDay=day;
            else if(day!=v355LastTradingDay){ v355LastTradingDay=day; v355LastEpisodeBarByKey.Clear(); v355LastEpisodePriceByKey.Clear(); }
            V355DUpdatePendingCandidates(snap);
            // The stored feature for the bar is used first, and a capture is made only when none
            // exists. With no feature the bar is skipped entirely.
            V238ResearchFeatureSnapshot f=V353FeatureAtBar(snap.BarIndex) ?? V238GetOrCaptureFeatureSnapshot(snap.BarIndex,0);
            if(f==null) return;
            // The force snapshot may stay null when none was recorded for this bar, and is passed
            // on as null.
            V354ForceSnapshot fs=null; v354ForceByBar.TryGetValue(snap.BarIndex,out fs);
            V355DOfiSnapshot x=V355DBuildOfiSnapshot(snap,f,fs); if(x==null) return;
            // A rebuilt snapshot for the same bar replaces the earlier one.
            v355OfiByBar[snap.BarIndex]=x;
            // Above 3000 entries, keys older than 2000 bars before the current bar are removed. At
            // bar 5000, every key below 3000 goes. Keys are collected first because the dictionary
            // cannot be changed while it is being enumerated.
            if(v355OfiByBar.Count>3000){ int oldest=snap.BarIndex-2000; var rm=new List<int>(); foreach(int k in v355OfiByBar.Keys) if(k<oldest) rm.Add(k); for(int i=0;i<rm.Count;i++) v355OfiByBar.Remove(rm[i]); }
            // Snapshots are always stored, but rows and pattern discovery happen only in research
            // mode inside the window.
            if(EnableResearchMode && V250InsideResearchWindow(snap.Time)) { V355DWriteEnvironment(x); V355DWriteOfiState(x); V355DDiscoverOfiMechanisms(snap,f,x); }
        }
        /// <summary>
        /// Clears all quote-impact and depth state under v355dDepthSync, so other code that locks
        /// the same object never sees a half-cleared book. The -1000000 bar values, -1 audit bar
        /// and NaN prices mean that no previous bar or quote exists.
        /// </summary>
        private void AKQResetQuoteImpactState()
        {
            lock(v355dDepthSync)
            {                akQuoteImpactByBar.Clear();
                akqBidDepthByKey.Clear();
                akqAskDepthByKey.Clear();
                akqBidKeyByPosition.Clear();
                akqAskKeyByPosition.Clear();
                akqProxyOfiRolling.Clear();
                akqTrueOfiRolling.Clear();
                // The rolling sums and sums of squares are zeroed together with their queues, so
                // any statistics later derived from them start from the empty queues.
                akqProxyOfiRollingSum=akqProxyOfiRollingSq=0.0;
                akqTrueOfiRollingSum=akqTrueOfiRollingSq=0.0;
                akqCurrentBar=-1000000;
                akqLiveFrame=null;
                akqPrevBestBidPrice=double.NaN;
                akqPrevBestAskPrice=double.NaN;
                akqPrevBestBidSize=akqPrevBestAskSize=0;
                akqPrevTop3Bid=akqPrevTop3Ask=akqPrevTop5Bid=akqPrevTop5Ask=akqPrevTop10Bid=akqPrevTop10Ask=0.0;
                akQuoteImpactLastAuditBar=-1;
                akqLastProxyRollingBar=-1000000;
                akqLastTrueRollingBar=-1000000;
            }
        }
    }
}
