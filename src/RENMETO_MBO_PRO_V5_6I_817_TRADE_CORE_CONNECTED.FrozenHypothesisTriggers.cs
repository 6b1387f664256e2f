/*
 * Takes one research candidate, expands it into seven entry-model views, and checks each triggered
 * view against the frozen hypothesis, veto and path-rule lists. V267ObserveFrozenTriggers drives
 * the flow. For every new hypothesis match it bumps counters, draws a marker through
 * V267RenderFrozenMarker and writes a ledger row. When no hypothesis matched, it draws standalone
 * veto or path markers instead. Duplicate work across repeated observations is suppressed by the
 * shared key sets v267TriggerKeys and v267ChartMarkerKeys, plus the per-id bar map
 * v267LastStandaloneMarkerBar. Also supplies outcome statistics helpers (bootstrap, Wilson
 * interval, day and month sums) and labels the research window as development-overlapping or
 * out-of-sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Returns an empty list for a null candidate, otherwise exactly seven views in a fixed
        /// order. NEXT_OPEN reads the candidate's generic EntryReady, EntryBar, EntryPrice and
        /// P30T60 fields, while each other model reads its own prefixed set.
        /// </summary>
        private List<V267ModelView> V267Models(V225ResearchCandidate c)
        {
            var r = new List<V267ModelView>();
            if (c == null) return r;
            r.Add(new V267ModelView{Model="NEXT_OPEN",Triggered=c.EntryReady,EntryBar=c.EntryBar,EntryPrice=c.EntryPrice,Status=c.P30T60,Mfe60=c.Mfe60,Mae60=c.Mae60});
            r.Add(new V267ModelView{Model="BREAK_RETEST_NEXT_OPEN",Triggered=c.BreakRetestNextOpenTriggered,EntryBar=c.BreakRetestNextOpenEntryBar,EntryPrice=c.BreakRetestNextOpenEntryPrice,Status=c.BreakRetestNextOpenP30T60,Mfe60=c.BreakRetestNextOpenMfe60,Mae60=c.BreakRetestNextOpenMae60});
            r.Add(new V267ModelView{Model="EDGE_RECLAIM_NEXT_OPEN",Triggered=c.EdgeReclaimNextOpenTriggered,EntryBar=c.EdgeReclaimNextOpenEntryBar,EntryPrice=c.EdgeReclaimNextOpenEntryPrice,Status=c.EdgeReclaimNextOpenP30T60,Mfe60=c.EdgeReclaimNextOpenMfe60,Mae60=c.EdgeReclaimNextOpenMae60});
            r.Add(new V267ModelView{Model="MICRO_PULLBACK_3T",Triggered=c.MicroPullback3Triggered,EntryBar=c.MicroPullback3EntryBar,EntryPrice=c.MicroPullback3EntryPrice,Status=c.MicroPullback3P30T60,Mfe60=c.MicroPullback3Mfe60,Mae60=c.MicroPullback3Mae60});
            r.Add(new V267ModelView{Model="MICRO_PULLBACK_5T",Triggered=c.MicroPullback5Triggered,EntryBar=c.MicroPullback5EntryBar,EntryPrice=c.MicroPullback5EntryPrice,Status=c.MicroPullback5P30T60,Mfe60=c.MicroPullback5Mfe60,Mae60=c.MicroPullback5Mae60});
            r.Add(new V267ModelView{Model="MICRO_PULLBACK_8T",Triggered=c.MicroPullback8Triggered,EntryBar=c.MicroPullback8EntryBar,EntryPrice=c.MicroPullback8EntryPrice,Status=c.MicroPullback8P30T60,Mfe60=c.MicroPullback8Mfe60,Mae60=c.MicroPullback8Mae60});
            r.Add(new V267ModelView{Model="EDGE_RECLAIM_HALFBACK",Triggered=c.ReclaimHalfbackTriggered,EntryBar=c.ReclaimHalfbackEntryBar,EntryPrice=c.ReclaimHalfbackEntryPrice,Status=c.ReclaimHalfbackP30T60,Mfe60=c.ReclaimHalfbackMfe60,Mae60=c.ReclaimHalfbackMae60});
            return r;
        }

        /// <summary>
        /// Veto ids are joined with "+" in v267Vetos order. The literal "NONE" means no match, and
        /// callers compare against that string.
        /// </summary>
        private string V267MatchingVetoIds(V225ResearchCandidate c,V267ModelView m)
        {
            var ids=new List<string>();
            for(int i=0;i<v267Vetos.Count;i++) if(V267MatchVeto(c,m,v267Vetos[i])) ids.Add(v267Vetos[i].Id);
            return ids.Count==0?"NONE":string.Join("+",ids);
        }

        /// <summary>
        /// Lower bounds are inclusive, so 40 maps to OP40_59 and 79.9 to OP60_79. A NaN score fails
        /// every comparison and lands in OP80P.
        /// </summary>
        private string V267PathScoreBucket(double score)
        {
            if(score<20d)return "OP_LT20"; if(score<40d)return "OP20_39"; if(score<60d)return "OP40_59"; if(score<80d)return "OP60_79"; return "OP80P";
        }

        /// <summary>
        /// A rule matches only when all five fields pass V267FieldMatch: family, entry model,
        /// archetype derived from both, the diagnostics' cluster role, and the bucketed opportunity
        /// score.
        /// </summary>
        private string V267MatchingPathRuleIds(V225ResearchCandidate c,V267ModelView m,V263EntryPathDiagnostics d)
        {
            var ids=new List<string>();
            string archetype=V266PathArchetype(c==null?"NONE":c.Family,m==null?"NONE":m.Model);
            string score=V267PathScoreBucket(d.PathOpportunityScore);
            for(int i=0;i<v267PathRules.Count;i++)
            {
                var r=v267PathRules[i];
                if(V267FieldMatch(c.Family,r.Family)&&V267FieldMatch(m.Model,r.EntryModel)&&V267FieldMatch(archetype,r.Archetype)&&V267FieldMatch(d.ClusterRoleForSide,r.RequiredClusterRole)&&V267FieldMatch(score,r.RequiredScoreBucket)) ids.Add(r.Id);
            }
            return ids.Count==0?"NONE":string.Join("+",ids);
        }

        /// <summary>
        /// The window is resolved first so the flag and bounds are current. The overlap test is
        /// inclusive at both ends, so a research window ending exactly on the development start
        /// still counts as overlapping. An unresolved window never overlaps.
        /// </summary>
        private bool V267DevelopmentOverlap()
        {
            V250ResolveResearchWindow();
            return v250ResearchWindowResolved && v250ResearchWindowStart<=V267DevelopmentEnd && v250ResearchWindowEnd>=V267DevelopmentStart;
        }

        private string V267WindowRole()
        {
            // Because an unresolved window does not overlap, it is reported as
            // TRUE_NON_OVERLAPPING_OOS.
            return V267DevelopmentOverlap()?"DEVELOPMENT_OVERLAP_BLOCKED":"TRUE_NON_OVERLAPPING_OOS";
        }

        /// <summary>
        /// Prefers the bar snapshot time at the model's entry bar. It falls back to the candidate's
        /// creation time, then to DateTime.MinValue when both are unavailable.
        /// </summary>
        private DateTime V267EntryTime(V225ResearchCandidate c,V267ModelView m)
        {
            var snap=m==null?null:V301GetSnapshot(m.EntryBar);
            return snap!=null?snap.Time:(c!=null?c.CreatedTime:DateTime.MinValue);
        }

        /// <summary>
        /// Matching is case-insensitive, and null becomes empty. Any status beginning with SL, such
        /// as "sl_be", classifies as SL; anything unrecognised is UNRESOLVED.
        /// </summary>
        private string V267StatusClass(string s)
        {
            string x=(s ?? "").ToUpperInvariant();
            if(x=="TP")return "TP";
            if(x.StartsWith("SL"))return "SL";
            if(x=="TIME")return "TIME";
            return "UNRESOLVED";
        }

        private double V267NetR(V225ResearchCandidate c,string status,bool stress)
        {
            return V266CandidateOutcomeNetR(c,status,stress);
        }

        /// <summary>
        /// Keeps a running sum and count per day key from V225D. TryGetValue leaves 0 for a new
        /// key, so the first trade of a day stores r and count 1.
        /// </summary>
        private void V267AddDay(Dictionary<string,double> net,Dictionary<string,int> n,DateTime t,double r)
        {
            string d=V225D(t);
            double v=0;int c=0;net.TryGetValue(d,out v);n.TryGetValue(d,out c);net[d]=v+r;n[d]=c+1;
        }

        private void V267AddMonth(Dictionary<string,double> net,Dictionary<string,int> n,DateTime t,double r)
        {
            // Invariant culture keeps month keys like "yyyy-MM" identical on any machine locale.
            string k=t.ToString("yyyy-MM",System.Globalization.CultureInfo.InvariantCulture);
            double v=0;int c=0;net.TryGetValue(k,out v);n.TryGetValue(k,out c);net[k]=v+r;n[k]=c+1;
        }

        private V266BootstrapResult V267Bootstrap(List<double> values,string seed)
        {
            // Fewer than six values returns a default result rather than a resample estimate.
            if(values==null||values.Count<6)return new V266BootstrapResult();
            var r=new V266BootstrapResult();
            var s=new List<double>(500);
            // The generator is seeded from a stable hash of the seed text, so the same seed
            // reproduces the same 500 resample means and percentiles on every run.
            uint x=(uint)(V266StableHash("V267|"+seed)+1);int pos=0;
            for(int rep=0;rep<500;rep++)
            {
                double sum=0;
                for(int i=0;i<values.Count;i++)
                {
                    // Linear congruential step; unchecked wraps the product modulo 2^32.
                    x=unchecked(1664525u*x+1013904223u);
                    // High bits are folded into low bits before the modulo, because the low bits
                    // of a power-of-two LCG repeat with short periods. Sampling is with
                    // replacement.
                    int idx=(int)(((x>>16)^x)%(uint)values.Count);
                    sum+=values[idx];
                }
                // Each resample mean is kept for the percentiles, and only strictly positive means
                // count toward PositivePct.
                double m=sum/(double)values.Count;s.Add(m);if(m>0)pos++;
            }
            s.Sort();
            Func<double,double> q=delegate(double p)
            {
                // Nearest-rank with rounding. With 500 sorted means, p 0.05 gives index
                // round(24.95)=25, 0.50 gives round(249.5)=250 (banker's rounding), and 0.95 gives
                // round(474.05)=474.
                int idx=(int)Math.Round((s.Count-1)*p);
                if(idx<0)idx=0;if(idx>=s.Count)idx=s.Count-1;
                return s[idx];
            };
            r.PositivePct=100.0*pos/500.0;r.P05=q(0.05);r.P50=q(0.50);r.P95=q(0.95);
            return r;
        }

        private void V267Wilson(int wins,int n,out double low,out double high)
        {
            // Wilson score interval at 95 percent, returning 0 and 0 when n is zero or negative.
            // For example, 6 wins of 10 give centre about 0.572, margin about 0.260, so low about
            // 0.313 and high about 0.832.
            low=0;high=0;if(n<=0)return;
            double z=1.95996398454005;
            double p=wins/(double)n;
            double denom=1+z*z/n;
            double center=(p+z*z/(2*n))/denom;
            double margin=z*Math.Sqrt((p*(1-p)+z*z/(4*n))/n)/denom;
            low=Math.Max(0,center-margin);high=Math.Min(1,center+margin);
        }

        private void V267RenderFrozenMarker(V225ResearchCandidate c,V267ModelView m,V267HypothesisDefinition h,string vetoIds,string pathIds)
        {
            // Suppressed in best-setups-only mode, when frozen markers are off, without a chart,
            // or when the model has no valid entry bar or price.
            if(V281BestSetupsOnlyOnChart || !ShowV267FrozenSetupMarkers || ChartControl==null||c==null||m==null||h==null||m.EntryBar<0||double.IsNaN(m.EntryPrice))return;
            string key="HYP|"+c.Id+"|"+m.Model+"|"+m.EntryBar.ToString();
            // The key omits the hypothesis id. A second hypothesis matching the same candidate,
            // model and bar draws nothing and writes no audit row.
            if(!v267ChartMarkerKeys.Add(key))return;
            // Converts the absolute entry bar to bars-ago; a negative result cannot be placed on
            // the chart.
            int bip=V237PrimaryBarsAgo(m.EntryBar);if(bip<0)return;
            // A veto turns the marker gray only when veto markers are enabled; otherwise vetoed
            // setups keep the side colour.
            bool veto=(vetoIds!="NONE" && ShowV267VetoMarkers);
            Brush brush=veto?Brushes.Gray:(c.Side>0?Brushes.LimeGreen:Brushes.OrangeRed);
            string tag="AK_V267_"+h.Id+"_"+c.Id+"_"+m.Model;
            // Longs are drawn 4 ticks below entry and shorts 4 ticks above. The second triangle
            // sits one tick further out, and the label three ticks beyond the first triangle.
            double price=c.Side>0?m.EntryPrice - 4 * TickSize:m.EntryPrice + 4 * TickSize;
            if(c.Side>0)
            {
                Draw.TriangleUp(this,tag+"_A",false,bip,price,brush);
                Draw.TriangleUp(this,tag+"_B",false,bip,price-TickSize,brush);
            }
            else
            {
                Draw.TriangleDown(this,tag+"_A",false,bip,price,brush);
                Draw.TriangleDown(this,tag+"_B",false,bip,price+TickSize,brush);
            }
            string label=h.Id+" SHADOW "+(V267DevelopmentOverlap()?"DEV":"OOS")+(veto?" X":"")+(pathIds=="NONE"?"":" "+pathIds);
            Draw.Text(this,tag+"_TXT",false,label,bip,c.Side>0?price-3*TickSize:price+3*TickSize,0,brush,new SimpleFont("Arial",11),TextAlignment.Center,Brushes.Transparent,Brushes.Transparent,0);
            if(v267ChartMarkerAuditWriter!=null)
            {
                var entryTime=V267EntryTime(c,m);
                // Column order here must line up with the header count passed to V225WriteRow, and
                // it mirrors the standalone marker rows.
                var audit=new List<string>{
                    V225ResearchSchemaVersion,v225ResearchRunId,V225T(entryTime),V225D(entryTime),
                    V225I(m.EntryBar),V225I(c.Id),h.Id,h.Label,c.Family,m.Model,V225I(c.Side),
                    V225F(m.EntryPrice),c.TimePhase,c.AuctionRegime,c.EdgeTf,c.EdgeLevel,c.EdgeState,
                    V255HtfBucket(c),V255EventBucket(c),V267Quality(c),V255ScoreBucket(c.Score),
                    vetoIds,pathIds,V267WindowRole()
                };
                V225WriteRow(v267ChartMarkerAuditWriter,audit,v267ChartMarkerAuditHeaderCount,"V267_CHART_MARKER");
                v267ChartMarkerAuditRows++;
            }
        }
        /// <summary>
        /// Vetoes are searched before path rules, so an id present in both resolves to the veto
        /// label. An unknown id is returned unchanged.
        /// </summary>
        private string V267DefinitionLabel(string id)
        {
            var v=v267Vetos.FirstOrDefault(x=>x.Id==id);if(v!=null)return v.Label;
            var p=v267PathRules.FirstOrDefault(x=>x.Id==id);if(p!=null)return p.Label;
            return id;
        }
        private void V267RenderStandaloneMarker(V225ResearchCandidate c,V267ModelView m,string id,bool veto)
        {
            if(ChartControl==null||c==null||m==null||m.EntryBar<0||double.IsNaN(m.EntryPrice))return;
            if(V281BestSetupsOnlyOnChart)return;
            if(veto&&!ShowV267VetoMarkers)return;
            if(!veto&&!ShowV267FrozenPathMarkers)return;
            string k=id+"|"+c.Side.ToString();
            // The very negative default lets the first marker for an id and side always pass the
            // spacing check.
            int last;if(!v267LastStandaloneMarkerBar.TryGetValue(k,out last))last=-1000000;
            // Markers for the same id and side within 8 bars are dropped. With the last at 100,
            // bar 105 is skipped and bar 108 is drawn.
            if(m.EntryBar-last<8)return;
            // The spacing anchor is updated before the duplicate and bars-ago checks, so a marker
            // rejected below still restarts the 8-bar window.
            v267LastStandaloneMarkerBar[k]=m.EntryBar;
            string key=(veto?"VETO|":"PATH|")+id+"|"+c.Id+"|"+m.Model+"|"+m.EntryBar.ToString();
            if(!v267ChartMarkerKeys.Add(key))return;
            int bip=V237PrimaryBarsAgo(m.EntryBar);if(bip<0)return;
            Brush brush=veto?Brushes.Crimson:Brushes.DeepSkyBlue;
            // Standalone markers sit 7 ticks from entry, further out than the 4-tick frozen
            // markers.
            double price=c.Side>0?m.EntryPrice - 7 * TickSize:m.EntryPrice + 7 * TickSize;
            string tag="AK_V267_"+(veto?"A_":"P_")+id+"_"+c.Id+"_"+m.Model;
            // Path markers get a triangle plus text; veto markers get text only.
            if(!veto)
            {
                if(c.Side>0) Draw.TriangleUp(this,tag+"_T",false,bip,price,brush);
                else Draw.TriangleDown(this,tag+"_T",false,bip,price,brush);
            }
            Draw.Text(this,tag+"_TXT",false,id+(veto?" X":" PATH"),bip,price,0,brush,new SimpleFont("Arial",10),TextAlignment.Center,Brushes.Transparent,Brushes.Transparent,0);
            if(v267ChartMarkerAuditWriter!=null)
            {
                var entryTime=V267EntryTime(c,m);
                // The id fills the veto column or the path column depending on kind, and the other
                // column gets "NONE", keeping the frozen-marker row layout.
                var audit=new List<string>{V225ResearchSchemaVersion,v225ResearchRunId,V225T(entryTime),V225D(entryTime),V225I(m.EntryBar),V225I(c.Id),id,V267DefinitionLabel(id),c.Family,m.Model,V225I(c.Side),V225F(m.EntryPrice),c.TimePhase,c.AuctionRegime,c.EdgeTf,c.EdgeLevel,c.EdgeState,V255HtfBucket(c),V255EventBucket(c),V267Quality(c),V255ScoreBucket(c.Score),veto?id:"NONE",veto?"NONE":id,V267WindowRole()};
                V225WriteRow(v267ChartMarkerAuditWriter,audit,v267ChartMarkerAuditHeaderCount,"V267_CHART_MARKER");
                v267ChartMarkerAuditRows++;
            }
        }
        /// <summary>
        /// Coarse match on family, model and archetype only, ignoring cluster role and score
        /// bucket. It decides whether path diagnostics are worth computing.
        /// </summary>
        private bool V281HasCoarsePathRule(V225ResearchCandidate c,V267ModelView m)
        {
            if(c==null||m==null)return false;
            string archetype=V266PathArchetype(c.Family,m.Model);
            for(int i=0;i<v267PathRules.Count;i++){var r=v267PathRules[i];if(V267FieldMatch(c.Family,r.Family)&&V267FieldMatch(m.Model,r.EntryModel)&&V267FieldMatch(archetype,r.Archetype))return true;}
            return false;
        }
        private List<V267HypothesisDefinition> V281MatchedHypotheses(V225ResearchCandidate c,V267ModelView m)
        {
            var r=new List<V267HypothesisDefinition>();for(int i=0;i<v267Hypotheses.Count;i++)if(V267MatchHypothesis(c,m,v267Hypotheses[i]))r.Add(v267Hypotheses[i]);return r;
        }
        private List<V267VetoDefinition> V281MatchedVetos(V225ResearchCandidate c,V267ModelView m)
        {
            var r=new List<V267VetoDefinition>();for(int i=0;i<v267Vetos.Count;i++)if(V267MatchVeto(c,m,v267Vetos[i]))r.Add(v267Vetos[i]);return r;
        }
        /// <summary>
        /// Null or empty ids are dropped before joining; an empty result becomes "NONE".
        /// </summary>
        private string V281Ids<T>(IEnumerable<T> items,Func<T,string> id){var l=items.Select(id).Where(v=>!string.IsNullOrEmpty(v)).ToList();return l.Count==0?"NONE":string.Join("+",l);}
        private void V267ObserveFrozenTriggers(V225ResearchCandidate c,BarOfSnapshot snap)
        {
            if(c==null)return;
            var models=V267Models(c);
            for(int mi=0;mi<models.Count;mi++)
            {
                var m=models[mi];
                // Only views that actually triggered with a valid entry bar and price are
                // evaluated.
                if(!m.Triggered || m.EntryBar<0 || double.IsNaN(m.EntryPrice))continue;
                string modelKey=c.Id+"|"+m.Model+"|"+m.EntryBar.ToString();
                var hyps=V281MatchedHypotheses(c,m);var vetosAll=V281MatchedVetos(c,m);
                bool pathVisualTarget=hyps.Count>0||V281HasCoarsePathRule(c,m);
                // Path diagnostics are computed only when a hypothesis matched or a path rule
                // could match coarsely; otherwise empty diagnostics are used and pathIds is
                // "NONE".
                var path=pathVisualTarget?V263EntryPathForBar(m.EntryBar,m.EntryPrice,c.Side,c.CreatedBar,60,c.Family,m.Model):new V263EntryPathDiagnostics();
                string vetoIds=V281Ids(vetosAll,x=>x.Id);string pathIds=pathVisualTarget?V267MatchingPathRuleIds(c,m,path):"NONE";
                bool matchedCanonical=hyps.Count>0;
                for(int hi=0;hi<hyps.Count;hi++)
                {
                    var h=hyps[hi];
                    string key=h.Id+"|"+modelKey;
                    // Keyed by hypothesis, candidate, model and entry bar, so observing the same
                    // candidate again on later bars counts and logs each trigger once.
                    if(!v267TriggerKeys.Add(key))continue;
                    v267FrozenTriggerCount++;
                    // Counters advance per hypothesis trigger, so a vetoed view matching two
                    // hypotheses adds two veto hits.
                    if(vetoIds!="NONE")v267VetoHitCount++;
                    if(pathIds!="NONE")v267PathRuleHitCount++;
                    V267RenderFrozenMarker(c,m,h,vetoIds,pathIds);
                    if(v267FrozenLedgerWriter!=null)
                    {
                        var entryTime=V267EntryTime(c,m);
                        // The row is written at trigger time with status OPEN and its four outcome
                        // columns as NaN.
                        var fields=new List<string>{
                            V225ResearchSchemaVersion,v225ResearchRunId,"TRIGGER",h.Id,h.Label,V225I(c.Id),c.EpisodeKey,
                            V225T(entryTime),V225D(entryTime),V225I(c.CreatedBar),V225I(m.EntryBar),V225I(c.Side),c.Family,m.Model,V225F(m.EntryPrice),
                            c.TimePhase,c.AuctionRegime,c.EdgeTf,c.EdgeLevel,c.EdgeState,V267Touch(c),V255HtfBucket(c),V255EventBucket(c),
                            V267Quality(c),V255ScoreBucket(c.Score),V225F(c.Score),vetoIds,pathIds,path.PathArchetype,path.ClusterRoleForSide,
                            V267PathScoreBucket(path.PathOpportunityScore),V225F(path.PathOpportunityScore),V225F(path.HardOpposingEdgeStrength),
                            V225F(path.DestinationMagnetStrength),"OPEN","NaN","NaN","NaN","NaN",V267WindowRole()
                        };
                        V225WriteRow(v267FrozenLedgerWriter,fields,v267FrozenLedgerHeaderCount,"V267_FROZEN_LEDGER");
                        v267FrozenLedgerRows++;
                    }
                }
                // Standalone markers appear only when no hypothesis matched, one per matching
                // veto, each subject to its own spacing throttle.
                if(vetoIds!="NONE" && !matchedCanonical)
                    for(int vi=0;vi<vetosAll.Count;vi++) V267RenderStandaloneMarker(c,m,vetosAll[vi].Id,true);
                if(pathIds!="NONE" && !matchedCanonical)
                {
                    // Splits the joined path rule ids back apart so each rule gets its own
                    // standalone marker.
                    var ids=pathIds.Split(new[]{'+'},StringSplitOptions.RemoveEmptyEntries);
                    for(int i=0;i<ids.Length;i++) V267RenderStandaloneMarker(c,m,ids[i],false);
                }
            }
        }
    }
}
