/*
 * Decides two entry lanes for a bar snapshot, a trend continuation after a fresh pullback and an
 * edge reversal scalp. Each lane reports its side through the out parameter as +1 for long or -1
 * for short, and returns true only when every gate passes. On every rejection after a side has
 * been chosen, side is reset to 0. A drawing helper draws a box for an accepted lane when its
 * episode check allows it. A separate method stamps a research candidate with macro and effective
 * regime fields and its trading-day drift.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Web.Script.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Continuation lane: the side comes from the effective regime, so the regime must be
        /// non-transitional, carry a side, and have strength at least V354ChallengeMinForce.
        /// </summary>
        private bool V350ExactTrendContinuation(BarOfSnapshot snap,V238ResearchFeatureSnapshot f,string combined,
                                                string edgeFamily,string edgeTag,double edgeDist,V350RegimeDecision regime,out int side)
        {
            side=0;
            if(snap==null||f==null||regime==null||regime.Transition||regime.Side==0||regime.Strength<V354ChallengeMinForce)return false;
            side=regime.Side;
            bool nearEvidence=V345PrimeEdge(edgeFamily,edgeTag,edgeDist,16.0)||V344NearEvidenceEdge(edgeFamily,edgeTag,edgeDist,16.0);
            // The trend counts as current when any one of four feature families agrees with the
            // side; structure bias is accepted at the lower score of 72 instead of 76.
            bool trendCurrent=(f.V257DisplacementSide==side&&f.V257DisplacementScore>=76.0)||
                              (f.V257StructureSide==side&&f.V257StructureScore>=76.0)||
                              (f.V257StructureBias==side&&f.V257StructureScore>=72.0)||
                              (f.V252OpeningDriveSide==side&&f.V252OpeningDriveScore>=76.0);
            bool retestOrFirstTouch=f.V252NearestLevelFirstTouch||f.V257NearestPoolFirstTouch||
                                    f.V257NearestMidasFirstTouch||f.ConfluenceCanonicalFirstTouch||
                                    V319ContainsAny(combined,"FIRST_RETEST","FIRST_PULLBACK","FIRST_TOUCH");
            bool entryShape=f.V257BreakRetestSide==side||f.V252BreakRetestSide==side||
                            (V346ContinuationRetestHint(f,combined,side)&&retestOrFirstTouch);
            // Freshness is the count of bars since the causal origin, and it must lie between 2
            // and 14 inclusive. For example, an origin at bar 100 with the snapshot at bar 105
            // gives 5, which passes. An origin at bar 99 with the snapshot at bar 100 gives 1,
            // which is rejected. Max clamps an origin ahead of the bar to 0, which also fails.
            int begin=V347CausalOriginBar(snap,side,"V353_FIRST_PULLBACK_RUNNER");
            int sinceOrigin=Math.Max(0,snap.BarIndex-begin);
            bool fresh=sinceOrigin>=2&&sinceOrigin<=14;
            if(!trendCurrent||!entryShape||!fresh){side=0;return false;}
            double dx,signedClv,quiet;
            // Pace is measured over 18 bars. The signed displacement must be at least 12 in the
            // trade's direction (at most -12 for shorts), and the quiet fraction must reach
            // V410PaceQuietSecFrac.
            bool pace=V350SignedPathStats(snap,18,out dx,out signedClv,out quiet)&&
                      (side>0?dx>=12.0:dx<=-12.0)&&quiet>=V410PaceQuietSecFrac;
            if(!pace){side=0;return false;}
            bool strongPlaceOrFlow=V353IndependentEvidenceFamilies(f,side,nearEvidence)>=1;
            if(V349ChopRangeVeto(snap,f,side,nearEvidence,strongPlaceOrFlow)){side=0;return false;}
            if(!V346ContinuationFlowOk(snap,f,side,nearEvidence)){side=0;return false;}
            if(!V346PathOpenForSide(snap,f,side)){side=0;return false;}
            if(!V347CausalMaturityOk(snap,side,30.0,V353SameSideEpisodeTicks,"V353_FIRST_PULLBACK_RUNNER","NEXT_OPEN")){side=0;return false;}
            if(!V345NoOppositePressure(f,side)){side=0;return false;}
            int revSide;double revForce;string revSource;
            // A detected opposite reversal vetoes the continuation; the reversal side, force and
            // source outputs are not used here.
            if(V353OppositeReversalLock(snap,f,side,out revSide,out revForce,out revSource))
            {
                side=0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reversal lane: needs an edge within distance 10, tighter than the 16 used for
        /// continuation. The side is whichever direction has more independent evidence families, so
        /// a tie rejects.
        /// </summary>
        private bool V350ExactEdgeReversalScalp(BarOfSnapshot snap,V238ResearchFeatureSnapshot f,string combined,
                                                string edgeFamily,string edgeTag,double edgeDist,V350RegimeDecision regime,out int side)
        {
            side=0;
            if(snap==null||f==null)return false;
            bool edgeNow=V345PrimeEdge(edgeFamily,edgeTag,edgeDist,10.0)||V344NearEvidenceEdge(edgeFamily,edgeTag,edgeDist,10.0);
            if(!edgeNow)return false;
            int longEv=V353IndependentEvidenceFamilies(f,1,true),shortEv=V353IndependentEvidenceFamilies(f,-1,true);
            if(longEv==shortEv)return false;
            side=longEv>shortEv?1:-1;
            int best=Math.Max(longEv,shortEv);
            bool counterRegime=regime!=null&&regime.Side!=0&&side!=regime.Side;
            bool transition=regime!=null&&regime.Transition;
            // Trading against the regime side, or during a transition, raises the required
            // evidence from 2 to 3. For example, long 3 versus short 1 against a short regime
            // passes, while long 2 versus short 0 in the same regime fails.
            int needed=(counterRegime||transition)?3:2;
            if(best<needed){side=0;return false;}
            bool touchOrSweep=V353FirstTouchOrSweep(f,combined,side);
            // The response can come from any of the listed tags in combined, or from a same-side
            // sweep, rejection or aggression failure score.
            bool response=V319ContainsAny(combined,"FAILED_BREAK","FAILED_RESPONSE","SWEEP_RECLAIM","EDGE_RECLAIM","FOOTPRINT_FAILURE","FPFAIL","LIQUIDITY_TRAP","REJECTION")||
                          (f.SweepSide==side&&f.SweepScore>=V354ChallengeMinForce)||
                          (f.RejectionSide==side&&f.RejectionScore>=55.0)||
                          (f.AggressionFailureSide==side&&f.AggressionFailureScore>=V354ChallengeMinForce);
            if(!touchOrSweep||!response||!V348EVisualProbeBodyOrImpulse(snap,f,side)){side=0;return false;}
            if(!V345NoOppositePressure(f,side)){side=0;return false;}
            if(!V347CausalMaturityOk(snap,side,22.0,20.0,"V353_EXACT_EDGE_REVERSAL","NEXT_OPEN")){side=0;return false;}
            return true;
        }

        private bool V350DrawExactLane(BarOfSnapshot snap,int side,string label,string key,string edgeFamily,string edgeTag,double edgeDist,
                                       int episodeBars,double episodeTicks)
        {
            if(snap==null||side==0)return false;
            // The box is drawn only when the compact-episode check allows it, so true means a box
            // was drawn.
            if(!V325AllowCompactEpisode(snap,"V353_"+label,side,edgeFamily,episodeBars,episodeTicks))return false;
            V318JDrawLiveBox(snap,side,label,true,"V353_"+key+"_NEXT_OPEN",edgeFamily,edgeTag,edgeDist);
            return true;
        }

        /// <summary>
        /// Null regime results fall back to UNKNOWN-style labels and zero strength and side. The
        /// effective-regime reason is appended to the macro reason string.
        /// </summary>
        private void V348ApplyCandidateRegimeAndDrift(V225ResearchCandidate c)
        {
            if(c==null)return;
            BarOfSnapshot snap=V301GetSnapshot(c.CreatedBar);
            V348MacroRegimeInfo r=V348MacroRegimeFor(snap);
            c.V348MacroRegime=r==null?"MACRO_UNKNOWN":r.Regime;
            c.V348MacroStrength=r==null?0:r.Strength;
            c.V348MacroSide=r==null?0:r.Side;
            c.V348RelSide=V348RelSide(c.Side,r);
            c.V348RegimeReason=r==null?"MACRO_NOT_EVALUATED":r.Reason;
            V238ResearchFeatureSnapshot f=V238GetOrCaptureFeatureSnapshot(c.CreatedBar,c.Side);
            V350RegimeDecision e=V350EffectiveRegimeFor(snap,f);
            c.V350EffectiveRegime=e==null?"UNKNOWN":e.Regime;
            c.V350EffectiveStrength=e==null?0:e.Strength;
            c.V350EffectiveSide=e==null?0:e.Side;
            c.V350RelSide=V350RelSide(c.Side,e);
            c.V350RegimeSource=e==null?"NONE":e.Source;
            c.V350Transition=e!=null&&e.Transition;
            c.V348RegimeReason=(c.V348RegimeReason??"MACRO_NOT_EVALUATED")+"|V350="+(e==null?"NONE":e.Reason);
            DateTime dayKey=GetDayKey(c.CreatedTime);
            bool complete=V348TradingDayComplete(dayKey);
            int n;double drift=V348DayDriftR(dayKey,c.Side,out n);
            c.V348DayDriftR=drift;
            c.V348DayDriftN=n;
            double grossR=V264GrossRFromStatus(c.P30T60);
            // Excess R is the gross R from the P30T60 status minus the day drift, so gross 1.5
            // with drift 0.4 gives 1.1. A NaN drift yields NaN.
            c.V348ExcessR=double.IsNaN(drift)?double.NaN:(grossR-drift);
            // The reason is tagged as complete or preliminary depending on whether the candidate's
            // trading day has finished.
            c.V348RegimeReason=(c.V348RegimeReason??"MACRO_NOT_EVALUATED")+(complete?"|DAY_DRIFT_COMPLETE":"|DAY_DRIFT_PRELIM_USE_BACKFILL");
        }
    }
}
