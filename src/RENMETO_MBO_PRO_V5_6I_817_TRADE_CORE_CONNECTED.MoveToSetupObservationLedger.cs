/*
 * Turns each past bar, once its outcome window has elapsed, into research records.
 * V286M2STryProcess looks back a fixed number of bars, loads that bar's frozen snapshot and
 * features, and builds long and short archetypes ranked into one collision group. For each
 * archetype it checks for a price response, then tries every entry model: entry, structural plan
 * and outcome. Every attempt, triggered or rejected, becomes a ledger row. Triggered results from
 * the top-ranked archetype also feed per-dimension statistics and portfolio observations, which
 * the rule-matching helpers later score against frozen or QA rule sets.
 */
#region Using declarations
using System;
using System.Collections;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Web.Script.Serialization;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Editors;
using NinjaTrader.Data;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using SD = System.Drawing;
#endregion
namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Adds one triggered entry result to the running statistic for a segment, archetype,
        /// model, dimension and value key, creating the entry on first use.
        /// </summary>
        private void V286M2SObserve(string segment, string archetype, string model, string dimension, string value, DateTime time, int sourceBar, V286M2SArchetype a, V286M2SEntryResult r)
        {
            if (r == null || !r.Triggered || r.Outcome == "NOT_TRIGGERED") return;
            // Only the collision winner (rank 1) feeds statistics, so one bar's overlapping
            // archetypes are not counted more than once; blocked calls are only counted.
            if (a != null && a.CollisionRank > 1) { v292M2SCollisionShadowInferenceBlocks++; return; }
            // Null or empty values are bucketed as "NA" so they still form a valid key and are not
            // lost.
            string val = string.IsNullOrEmpty(value) ? "NA" : value;
            if (!V292M2SShouldObserve(segment, archetype, model, dimension, val)) return;
            // For example, segment DISCOVERY, dimension BASE and value ALL give
            // "DISCOVERY|<archetype>|<model>|BASE|ALL", one statistic per distinct combination.
            string key = segment + "|" + archetype + "|" + model + "|" + dimension + "|" + val;
            V286M2SStat s;
            if (!v286M2SStats.TryGetValue(key, out s)) { s = new V286M2SStat{Segment=segment,Archetype=archetype,EntryModel=model,FilterDimension=dimension,FilterValue=val}; v286M2SStats[key]=s; }
            s.N++;
            // Any outcome other than TP, SL or AMBIGUOUS_BOTH_HIT is counted as a time exit.
            if (r.Outcome == "TP") s.TP++; else if (r.Outcome == "SL") s.SL++; else if (r.Outcome == "AMBIGUOUS_BOTH_HIT") s.AmbiguousBothN++; else s.Time++;
            if (r.EntryBarAmbiguous) s.AmbiguousEntryN++;
            // Gross and stress R are summed separately, and each stress R is also kept in order
            // for later sequence-based measures.
            s.SumR += r.GrossR; s.SumStressR += r.StressR; s.SumMfe += r.MfeTicks; s.SumMae += r.MaeTicks; s.StressSequence.Add(r.StressR);
            if (a != null) s.EpisodeKeys.Add(a.EpisodeKey);
            string day = V292M2STradingDayKey(time), month = V292M2SMonthKeyFromTradingDay(day);
            // TryGetValue leaves 0 for a missing day, so the first result of a day starts that
            // day's total from zero; the month totals below work the same way.
            double tmp; s.DayNetR.TryGetValue(day, out tmp); s.DayNetR[day] = tmp + r.StressR;
            int ti; s.DayN.TryGetValue(day, out ti); s.DayN[day] = ti + 1;
            s.MonthNetR.TryGetValue(month, out tmp); s.MonthNetR[month] = tmp + r.StressR;
            s.MonthN.TryGetValue(month, out ti); s.MonthN[month] = ti + 1;
        }

        /// <summary>
        /// Stores one flat observation per triggered winning archetype and entry model, both in a
        /// global list and grouped by segment, archetype and model.
        /// </summary>
        private void V292M2SRecordPortfolioObservation(string segment, V286M2SArchetype a, string model, string session, string regime, string htf,
                                                      V286M2SEntryResult r, DateTime time, int sourceBar, string timeSubPhase, string sideBucket,
                                                      string eventConfirmSet, string setupVariantSet, string badContextSet)
        {
            // Unlike V286M2SObserve, a null archetype is rejected here, because the observation
            // copies many archetype fields.
            if (a == null || r == null || !r.Triggered || a.CollisionRank > 1 || r.Outcome == "NOT_TRIGGERED") return;
            string key = segment + "|" + a.CollisionGroup + "|" + model + "|" + r.EntryBar.ToString();
            // HashSet.Add returns false for a key already seen, so a repeat of the same segment,
            // collision group, model and entry bar is dropped.
            if (!v292M2SPortfolioObservationKeys.Add(key)) return;
            V292M2SPortfolioObservation o = new V292M2SPortfolioObservation{
                Segment=segment, Archetype=a.Name, EntryModel=model, Cause=a.CauseTag, CauseSequence=a.SequenceTag,
                Session=session, Regime=regime, Edge=a.EdgeTF + "_" + a.EdgeLevel, Quality=a.Quality, Htf=htf,
                SideBucket=sideBucket, TimeSubPhase=timeSubPhase, EventConfirmSet=eventConfirmSet,
                SetupVariantSet=setupVariantSet, BadContextSet=badContextSet,
                TradingDay=V292M2STradingDayKey(time), CollisionGroup=a.CollisionGroup, EpisodeKey=a.EpisodeKey, SourceBar=sourceBar, CauseScore=a.CauseScore,
                EntryBar=r.EntryBar, OutcomeBar=Math.Max(r.EntryBar,r.OutcomeBar), Side=a.Side, Outcome=r.Outcome,
                EntryBarAmbiguous=r.EntryBarAmbiguous, AmbiguousBoth=r.BothHitSameBar, GrossR=r.GrossR, StressR=r.StressR,
                MfeTicks=r.MfeTicks, MaeTicks=r.MaeTicks
            };
            v292M2SPortfolioObservations.Add(o);
            // Indexes the same object under "segment|archetype|model", so each group lists its
            // observations in insertion order.
            string baseKey = segment + "|" + a.Name + "|" + model; List<V292M2SPortfolioObservation> list;
            if (!v292M2SObservationsByBase.TryGetValue(baseKey, out list)) { list = new List<V292M2SPortfolioObservation>(); v292M2SObservationsByBase[baseKey]=list; }
            list.Add(o);
        }

        /// <summary>
        /// Rules are "archetype|model|dimension|value". Anything else, or a null observation, fails
        /// to match.
        /// </summary>
        private bool V292M2SPortfolioRuleMatches(V292M2SPortfolioObservation o, string rule)
        {
            if (o == null || string.IsNullOrEmpty(rule)) return false;
            string[] p = rule.Split('|'); if (p.Length != 4 || p[0] != o.Archetype || p[1] != o.EntryModel) return false;
            string dim = p[2], val = p[3];
            // A BASE rule matches every observation of its archetype and model, but only when its
            // value is ALL.
            if (dim == "BASE") return val == "ALL";
            if (dim == "CAUSE") return val == o.Cause;
            if (dim == "CAUSE_SEQUENCE") return val == o.CauseSequence;
            if (dim == "SESSION") return val == o.Session;
            if (dim == "REGIME") return val == o.Regime;
            if (dim == "EDGE") return val == o.Edge;
            if (dim == "QUALITY") return val == o.Quality;
            if (dim == "HTF") return val == o.Htf;
            if (dim == "SIDE") return val == o.SideBucket;
            if (dim == "TIME_SUBPHASE") return val == o.TimeSubPhase;
            // The three set-valued dimensions are checked with V292M2SSetContains against the
            // joined set strings built by V286M2STryProcess ("NONE" when empty).
            if (dim == "EVENT_CONFIRM") return this.V292M2SSetContains(o.EventConfirmSet, val);
            if (dim == "SETUP_VARIANT") return this.V292M2SSetContains(o.SetupVariantSet, val);
            if (dim == "BAD_CONTEXT") return this.V292M2SSetContains(o.BadContextSet, val);
            // Unknown dimensions never match.
            return false;
        }

        /// <summary>
        /// Picks the matching rule whose executable statistic has the highest
        /// InferenceBootstrapP05, or "NONE" when nothing matches.
        /// </summary>
        private string V292M2SBestRule(V292M2SPortfolioObservation o, IEnumerable<string> ruleSet)
        {
            // A null rule set is treated as empty.
            var matching = (ruleSet ?? Enumerable.Empty<string>()).Where(x=>V292M2SPortfolioRuleMatches(o,x)).ToList();
            if (matching.Count == 0) return "NONE";
            // The observation's segment is prepended to the rule to form the statistic key. A rule
            // with no statistic scores -999, so it ranks below any rule that has one. Ties are
            // broken by the rule string's sort order, so the result is repeatable.
            return matching.OrderByDescending(rule => { string[] parts=rule.Split('|'); V286M2SStat s=null; v292M2SExecutableStats.TryGetValue(o.Segment + "|" + parts[0] + "|" + parts[1] + "|" + parts[2] + "|" + parts[3], out s); return s==null?-999:s.InferenceBootstrapP05; }).ThenBy(x=>x).First();
        }

        /// <summary>
        /// Returns a new set on each call. The out scope names which source supplied it.
        /// </summary>
        private HashSet<string> V292M2SPortfolioRuleSet(out string scope)
        {
            // Frozen rules take priority over everything else and are copied into an
            // ordinal-compared set.
            scope="FROZEN_SET_SINGLE_POSITION"; if (v292M2SFrozenRules.Count>0) return new HashSet<string>(v292M2SFrozenRules, StringComparer.Ordinal);
            // With no frozen rules and QA disabled, the result is an empty set.
            if (!V292ComposerEnablePortfolioQa) { scope="NO_RULES"; return new HashSet<string>(StringComparer.Ordinal); }
            // Fallback set of five fixed QA rules in the same four-part rule format. The count is
            // stored in v292M2SPortfolioQaRuleCount.
            scope="QA_NON_PROMOTABLE_SINGLE_POSITION"; HashSet<string> rules=new HashSet<string>(StringComparer.Ordinal){"TREND_PULLBACK|BREAK_HOLD_RETEST|SETUP_VARIANT|NYLATE_TP_BHRETEST_RAW","TREND_PULLBACK|BREAK_HOLD_RETEST|SETUP_VARIANT|NYLATE_EARLY_TP_BHRETEST","TREND_PULLBACK|BREAK_HOLD_RETEST|SETUP_VARIANT|NYLATE_TP_BHRETEST_SHORT","TREND_PULLBACK|BREAK_HOLD_RETEST|SETUP_VARIANT|NYLATE_EARLY_TP_BHRETEST_SHORT","TREND_PULLBACK|BREAK_HOLD_RETEST|SETUP_VARIANT|NYLATE_EARLY_SHORT_ROTATION_ALIGNED_BHRETEST"}; v292M2SPortfolioQaRuleCount=rules.Count; return rules;
        }

        /// <summary>
        /// Writes one CSV-style ledger row for an archetype and entry attempt, including rejected
        /// ones, which carry a reject reason and partially filled results.
        /// </summary>
        private void V286M2SWriteLedger(BarOfSnapshot source, V238ResearchFeatureSnapshot f, V286M2SArchetype a, string session, string regime, string htf, string responseState, int responseBar, double responsePrice, V286M2SEntryResult r, double moveMfe, double moveMae, string moveLabel, double atrTicks)
        {
            if (v286M2SLedgerWriter==null || source==null || a==null || r==null) return;
            // Edge distance is NaN when the frozen context or its core is missing.
            double edgeDist=source.FrozenResearchContext==null||source.FrozenResearchContext.Core==null?double.NaN:source.FrozenResearchContext.Core.EdgeDistanceTicks;
            // Column order must stay aligned with the header, since V225WriteRow receives
            // v286M2SLedgerHeaderCount with the values. The last column is a constant string of
            // methodology flags.
            var v=new List<string>{
                V225ResearchSchemaVersion,v225ResearchRunId,V225T(source.Time),V292M2STradingDayKey(source.Time),V225I(source.BarIndex),V225I(a.Side),
                a.Name,a.CauseTag,V225F(a.CauseScore),a.SequenceTag,V225F(a.SequenceScore),a.ContextReason,a.EpisodeKey,a.CollisionGroup,V225I(a.CollisionRank),V225B(a.IndependentEpisode),
                a.EdgeTF,a.EdgeLevel,V225F(a.EdgePrice),V225F(edgeDist),session,regime,htf,
                a.Quality,responseState,V225I(responseBar),V225F(responsePrice),r.Model,V225B(r.Triggered),r.EntryTiming,V225I(r.EntryBar),V225F(r.EntryPrice),
                V225B(r.EntryBarAmbiguous),V225B(r.EntryBarStopTouched),V225B(r.EntryBarTargetTouched),r.AmbiguityStatus,
                V225I(r.OutcomeStartBar),V225I(r.StopKnownThroughBar),V225F(r.StopPrice),V225I(r.StopTicks),V225I(r.DestinationKnownThroughBar),r.PlanSnapshotState,r.DestinationType,V225F(r.DestinationPrice),V225I(r.TargetTicks),V225F(r.PlannedRR),
                r.Outcome,r.StressOutcome,V225I(r.OutcomeBar),V225B(r.BothHitSameBar),V225F(r.GrossR),V225F(r.StressR),V225F(r.MfeTicks),V225F(r.MaeTicks),
                moveLabel,V225F(moveMfe),V225F(moveMae),V225F(atrTicks),V286M2SSegment(source.Time),
                r.RuleId,r.RuleFreezeState,r.RejectReason,
                "FROZEN_SOURCE|ALL_ARCHETYPES_LOGGED|COLLISION_WINNER_INFERENCE_ONLY|EPISODE_DEDUP|PRE_ENTRY_STOP|ENTRY_MINUS_ONE_DESTINATION|MOVE_LABEL_DIAGNOSTIC_ONLY|AMBIGUITY_STRESS_SL|DISCOVERY_RULE_FREEZE|NO_PRODUCTION_ROUTING"};
            V225WriteRow(v286M2SLedgerWriter,v,v286M2SLedgerHeaderCount,"V292_M2S_LEDGER"); v286M2SLedgerRows++;
        }

        /// <summary>
        /// Processes bar b = CurrentBar - outBars, so that every later bar needed to resolve
        /// outcomes already exists.
        /// </summary>
        private void V286M2STryProcess()
        {
            // Runs only in research mode with the composer enabled, and only on the primary
            // series.
            if (!EnableResearchMode || !V286EnableMovementComposer || BarsInProgress!=0) return;
            // The horizon is never below 60; for example, a setting of 40 still gives 60, so at
            // CurrentBar 500 the bar processed is 440.
            int outBars=Math.Max(60,V286ComposerOutcomeBars);
            int b=CurrentBar-outBars;
            // Skips bars before BarsRequiredToPlot, and repeat calls while CurrentBar, and so b,
            // is unchanged.
            if (b<BarsRequiredToPlot || b==v286M2SLastProcessedBar) return;
            // The bar is marked processed before its data is checked, so a bar missing its
            // snapshot or features is counted once and not retried.
            v286M2SLastProcessedBar=b;
            BarOfSnapshot s=V292M2SGetFrozenSnapshot(b);
            if (s==null){v292M2SMissingFrozenSnapshots++;return;}
            if (!V250InsideResearchWindow(s.Time)) return;
            V238ResearchFeatureSnapshot f=V292M2SGetFrozenFeature(b);
            if (f==null){v292M2SMissingFrozenFeatures++;return;}
            // Exposes the bar being processed to other code for the duration of this call; it is
            // cleared at the end of the method.
            v251ProcessingSnapshot=s;
            v286M2SSourceBars++;
            string session=V192SessionPhase(s);
            string regime=s.FrozenResearchContext==null?"NA":s.FrozenResearchContext.AuctionRegime??"NA";
            double atrTicks=V286M2SAtrTicks(b,14);
            string segment=V286M2SSegment(s.Time);
            // The first non-discovery bar attempts to freeze discovery rules. During a validation
            // pass only a blocked status is recorded and nothing is frozen.
            if (segment!="DISCOVERY") { v292M2SNonDiscoverySourceBars++; if(!v292M2SRulesFrozen) { if (V286ValidationPassActive()) v292M2SFreezeStatus="VALIDATION_BLOCKED_NO_EXTERNAL_CATALOG"; else V292M2SFreezeDiscoveryRules(s.Time); } }
            List<V286M2SArchetype> arcs=new List<V286M2SArchetype>();
            arcs.AddRange(V292M2SBuildArchetypes(b,s,f,1));
            arcs.AddRange(V292M2SBuildArchetypes(b,s,f,-1));
            // Deterministic ranking: higher CauseScore first, then name, then side descending, so
            // on ties long (+1) comes before short (-1).
            arcs=arcs.OrderByDescending(x=>x.CauseScore).ThenBy(x=>x.Name).ThenByDescending(x=>x.Side).ToList();
            // Group id built from the bar time and index, for example "20240102153000|B440",
            // shared by all archetypes of this bar.
            string collisionGroup=s.Time.ToString("yyyyMMddHHmmss",CultureInfo.InvariantCulture)+"|B"+b.ToString();
            // With three archetypes, ranks are 1, 2 and 3, and only rank 1 is marked as an
            // independent episode. The episode key extends the group id with side, name, edge and
            // cause.
            for (int i=0;i<arcs.Count;i++) { arcs[i].CollisionGroup=collisionGroup; arcs[i].CollisionRank=i+1; arcs[i].IndependentEpisode=i==0; arcs[i].EpisodeKey=collisionGroup+"|S"+arcs[i].Side.ToString()+"|"+arcs[i].Name+"|"+arcs[i].EdgeTag+"|"+arcs[i].CauseTag; }
            // Counts the losers of each collision: three archetypes add 2.
            if (arcs.Count>1) v292M2SArchetypeCollisions+=(arcs.Count-1);
            v292M2SArchetypeRows+=arcs.Count;
            for (int ai=0;ai<arcs.Count;ai++)
            {
                V286M2SArchetype a=arcs[ai];
                int side=a.Side;
                v286M2SQualifiedCauses++;
                int rb; double rp; string rs;
                // Without a required price response, no entry model is tried. A single ledger row
                // with model NONE is written instead.
                if (!V286M2SFindResponse(b,s,a,out rb,out rp,out rs))
                {
                    v286M2SResponseRejected++;
                    V286M2SEntryResult rr=new V286M2SEntryResult{Model="NONE",RejectReason="CAUSE_WITHOUT_REQUIRED_PRICE_RESPONSE",RuleFreezeState=(segment=="DISCOVERY"?"DISCOVERY_OPEN":v292M2SFreezeStatus)};
                    // The HTF label is computed inline here because htf is only assigned after the
                    // response is confirmed; it uses the same expression as below.
                    V286M2SWriteLedger(s,f,a,session,regime,s.FrozenResearchContext==null?"HTF_NA":(s.FrozenResearchContext.Htf15Side==side?"ALIGNED":s.FrozenResearchContext.Htf15Side==0?"NEUTRAL":"OPPOSED"),rs,-1,double.NaN,rr,0,0,"NO_RESPONSE",atrTicks);
                    continue;
                }
                v286M2SResponseConfirmed++;
                double mfe,mae; string lab;
                V286M2SMoveMetrics(b,s,side,atrTicks,out mfe,out mae,out lab);
                string htf=s.FrozenResearchContext==null?"HTF_NA":(s.FrozenResearchContext.Htf15Side==side?"ALIGNED":s.FrozenResearchContext.Htf15Side==0?"NEUTRAL":"OPPOSED");
                for (int mi=0;mi<V286M2SEntryModels.Length;mi++)
                {
                    string model=V286M2SEntryModels[mi];
                    V286M2SEntryResult r=new V286M2SEntryResult{Model=model,RuleId=V292M2SRuleId(a.Name,model,"BASE","ALL")};
                    // Outside discovery, the BASE|ALL rule is marked eligible only if it is among
                    // the frozen rules.
                    r.RuleFreezeState = segment=="DISCOVERY" ? "DISCOVERY_OPEN" : (v292M2SFrozenRules.Contains(r.RuleId) ? "FROZEN_ELIGIBLE" : "FROZEN_NOT_SELECTED");
                    int eb; double ep; string timing,amb;
                    if (!V286M2SFindEntry(model,b,s,a,rb,out eb,out ep,out timing,out amb))
                    { r.RejectReason="ENTRY_MODEL_NOT_TRIGGERED"; v286M2SEntryNotTriggered++; V286M2SWriteLedger(s,f,a,session,regime,htf,rs,rb,rp,r,mfe,mae,lab,atrTicks); continue; }
                    r.Triggered=true;r.EntryBar=eb;r.EntryPrice=ep;r.EntryTiming=timing;r.AmbiguityStatus=amb;
                    double stop,dest,rr; int stopTicks,targetTicks,stopKnown,destKnown; string destType,snapshotState,planReject;
                    // A failed plan still writes its known-through bars and snapshot state, so the
                    // ledger shows why the plan was rejected.
                    if (!V286M2SBuildStructuralPlan(b,eb,ep,a,s,f,out stop,out stopTicks,out stopKnown,out dest,out destType,out destKnown,out snapshotState,out targetTicks,out rr,out planReject))
                    { r.StopKnownThroughBar=stopKnown;r.DestinationKnownThroughBar=destKnown;r.PlanSnapshotState=snapshotState;r.RejectReason=planReject;v286M2SStructuralPlanRejected++; V286M2SWriteLedger(s,f,a,session,regime,htf,rs,rb,rp,r,mfe,mae,lab,atrTicks); continue; }
                    r.StopPrice=stop;r.StopTicks=stopTicks;r.StopKnownThroughBar=stopKnown;r.DestinationPrice=dest;r.DestinationType=destType;r.DestinationKnownThroughBar=destKnown;r.PlanSnapshotState=snapshotState;r.TargetTicks=targetTicks;r.PlannedRR=rr;r.RejectReason="NONE";
                    // The outcome is resolved before the ledger row and statistics, which all read
                    // r.Outcome, GrossR and StressR.
                    V286M2SResolveOutcome(b,a,r);
                    v286M2SEntryTriggered++;
                    V286M2SWriteLedger(s,f,a,session,regime,htf,rs,rb,rp,r,mfe,mae,lab,atrTicks);
                    // Each triggered result is observed under several dimensions. Losing
                    // archetypes are still written to the ledger, but they are blocked inside
                    // V286M2SObserve.
                    V286M2SObserve(segment,a.Name,model,"BASE","ALL",s.Time,b,a,r);
                    V286M2SObserve(segment,a.Name,model,"CAUSE",a.CauseTag,s.Time,b,a,r);
                    V286M2SObserve(segment,a.Name,model,"CAUSE_SEQUENCE",a.SequenceTag,s.Time,b,a,r);
                    V286M2SObserve(segment,a.Name,model,"SESSION",session,s.Time,b,a,r);
                    V286M2SObserve(segment,a.Name,model,"REGIME",regime,s.Time,b,a,r);
                    V286M2SObserve(segment,a.Name,model,"EDGE",a.EdgeTF+"_"+a.EdgeLevel,s.Time,b,a,r);
                    V286M2SObserve(segment,a.Name,model,"QUALITY",a.Quality,s.Time,b,a,r);
                    V286M2SObserve(segment,a.Name,model,"HTF",htf,s.Time,b,a,r);
                    string sideBucket=V292M2SSideBucket(a.Side);
                    string timeSubPhase=V292M2STimeSubPhase(s.Time,session);
                    List<string> eventConfirmations=V292M2SEventConfirmations(f,a,r);
                    List<string> setupVariants=V292M2SSetupVariants(session,regime,htf,timeSubPhase,eventConfirmations,a,model);
                    List<string> badContexts=V292M2SBadContexts(session,regime,htf,f,a);
                    // Side, time sub-phase, event and setup dimensions each have their own switch.
                    // Bad-context observations depend only on the focused-dimension switch.
                    if (V292EnableFocusedSetupDimensions)
                    {
                        if (V292EnableSideDimension) V286M2SObserve(segment,a.Name,model,"SIDE",sideBucket,s.Time,b,a,r);
                        if (V292EnableTimeSubPhaseDimension) V286M2SObserve(segment,a.Name,model,"TIME_SUBPHASE",timeSubPhase,s.Time,b,a,r);
                        if (V292EnableEventConfirmationDimension) foreach (string e in eventConfirmations) V286M2SObserve(segment,a.Name,model,"EVENT_CONFIRM",e,s.Time,b,a,r);
                        if (V292EnableSetupVariantDimension) foreach (string sv in setupVariants) V286M2SObserve(segment,a.Name,model,"SETUP_VARIANT",sv,s.Time,b,a,r);
                        foreach (string bc in badContexts) V286M2SObserve(segment,a.Name,model,"BAD_CONTEXT",bc,s.Time,b,a,r);
                    }
                    // List dimensions are joined with ";" or stored as "NONE", the form that
                    // V292M2SPortfolioRuleMatches reads back.
                    V292M2SRecordPortfolioObservation(segment,a,model,session,regime,htf,r,s.Time,b,timeSubPhase,sideBucket,
                        eventConfirmations.Count==0?"NONE":string.Join(";",eventConfirmations),
                        setupVariants.Count==0?"NONE":string.Join(";",setupVariants),
                        badContexts.Count==0?"NONE":string.Join(";",badContexts));
                }
            }

            v251ProcessingSnapshot=null;
        }
        /// <summary>
        /// Pearson correlation of two keyed series over the union of their keys, with any missing
        /// key counted as 0.
        /// </summary>
        private double V292M2SCorrelation(Dictionary<string,double> a, Dictionary<string,double> b)
        {
            // Fewer than three keys returns 0.
            List<string> keys=a.Keys.Union(b.Keys).Distinct().OrderBy(x=>x).ToList(); if (keys.Count<3) return 0;
            double ma=keys.Average(k=>a.ContainsKey(k)?a[k]:0), mb=keys.Average(k=>b.ContainsKey(k)?b[k]:0), num=0, da=0, db=0;
            foreach (string k in keys){double xa=(a.ContainsKey(k)?a[k]:0)-ma;double xb=(b.ContainsKey(k)?b[k]:0)-mb;num+=xa*xb;da+=xa*xa;db+=xb*xb;}
            // A series with no variance (sum of squares at most 1e-12) gives 0 and not a division
            // by zero; for example, identical series of 1, -1 and 0 give 1.
            return da<=1e-12||db<=1e-12?0:num/Math.Sqrt(da*db);
        }
    }
}
