/*
 * Turns each research observation into one CSV row, then adds it to keyed statistics cells for
 * every threshold it clears, at four context levels. At summary time the cells get BH and BY
 * false-discovery q-values, computed per level from day-mean p-values, and each cell with enough
 * samples is written once as a summary row. A separate resolver picks the context for a bar: a
 * frozen snapshot context first, and the live context only for the current bar.
 */
#region Using declarations
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Media;
using System.Windows;
#endregion
namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Null input or no open writer means nothing happens. Observations outside the research
        /// window are counted and dropped before any row or stats are touched.
        /// </summary>
        private void V239WriteThresholdObservation(V239ThresholdObservation o){if(o==null||v239ThresholdObservationWriter==null)return;
if(!V250InsideResearchWindow(o.SourceTime)){v251ThresholdObservationsSuppressedOutsideWindow++;return;}
string pass=V239ThresholdsPassed(o.EventCode,o.RawValue);
// The no-hit flag column is derived from the P30T60 outcome prefix rather than stored on the
// observation.
List<string> row=new List<string>{V225ResearchSchemaVersion,v225ResearchRunId,o.Key,V225T(o.SourceTime),V225D(o.SourceTime),V225I(o.SourceBar),o.EventCode,V225I(o.Side),V225F(o.RawValue),V225F(o.Score),o.Quality,V225B(o.IsProxy),pass,o.EdgeTag,o.EdgeFamily,o.EdgeTimeframe,o.EdgeLevel,o.EdgeState,V225F(o.EdgeDistanceTicks),o.DistanceBucket,o.LocationClass,V225B(o.FirstTouch),o.TimePhase,V225I(o.HtfSide),V225I(o.MomentumSide),V225I(o.FlowSide),V225I(o.EntryBar),V225F(o.EntryPrice),V225I(o.AvailableBars),V225F(o.MfeTicks),V225F(o.MaeTicks),o.P30T60,V225B(o.P30T60.StartsWith("NO_HIT_",StringComparison.Ordinal)),V225I(o.OutcomeBar),V225B(o.Censored)};
v239ThresholdObservationWriter.WriteLine(string.Join(",",row.Select(CsvSafe))); v239ThresholdObservationRows++;
if(o.P30T60.StartsWith("NO_HIT_",StringComparison.Ordinal))v251ThresholdNoHitRows++; else if(o.P30T60=="OPEN")v251ThresholdOpenRows++;
// Each grid threshold at or below the raw value gets its own cells. For example, a grid of 1, 2
// and 3 with a raw value of 2.5 feeds thresholds 1 and 2.
foreach(double th in V239ThresholdGrid(o.EventCode).Where(x=>o.RawValue>=x)){
 string htf=o.HtfSide==0?"HTF_NEUTRAL":(o.HtfSide==o.Side?"HTF_ALIGNED":"HTF_COUNTER"); string proxy=o.IsProxy?"PROXY":"TRUE";
 // The outcome bar is the last available bar after entry: entry 100 with 5 available bars gives
 // 104, and 0 available bars gives 100. A missing snapshot falls back to the entry price, giving
 // zero movement.
 BarOfSnapshot outcomeSnap=V301GetSnapshot(Math.Max(o.EntryBar,o.EntryBar+Math.Max(0,o.AvailableBars-1))); double outcomePrice=outcomeSnap==null?o.EntryPrice:outcomeSnap.Close;
 bool hasR=!double.IsNaN(o.EntryPrice)&&!double.IsInfinity(o.EntryPrice)&&!double.IsNaN(outcomePrice)&&!double.IsInfinity(outcomePrice)&&TickSize>0;
 bool resolved=!o.Censored&&o.P30T60!="OPEN"&&(o.P30T60=="TP"||o.P30T60.StartsWith("SL",StringComparison.Ordinal)||o.P30T60.StartsWith("NO_HIT_",StringComparison.Ordinal));
 double rr=double.NaN;
 // TP scores +2R and SL scores -1R. A no-hit scores the signed tick move divided by 30, clamped to
 // [-1, 2]: side 1 and +15 ticks gives 0.5, while +90 ticks clamps to 2.
 if(resolved){if(o.P30T60=="TP")rr=2.0;else if(o.P30T60.StartsWith("SL",StringComparison.Ordinal))rr=-1.0;else if(hasR)rr=Math.Max(-1.0,Math.Min(2.0,(o.Side*(outcomePrice-o.EntryPrice)/TickSize)/30.0));}
 string[,] m={{"GLOBAL","ALL"},{"ALL_LOCATIONS","ALL"},{"EDGE_FAMILY",o.EdgeFamily},{"EDGE_CONTEXT",o.EdgeFamily}};
 // Only GLOBAL and ALL_LOCATIONS also get a per-month copy, so every key ends with a month part
 // that is "ALL" or yyyy-MM.
 for(int x=0;x<m.GetLength(0);x++){ string s=m[x,0],contextBase=m[x,1]; string[] months=s=="GLOBAL"||s=="ALL_LOCATIONS"?new[]{"ALL",o.SourceTime.ToString("yyyy-MM",CultureInfo.InvariantCulture)}:new[]{"ALL"};
  bool fam=s=="GLOBAL"; string fs=fam||s=="ALL_LOCATIONS"?"ALL":o.EdgeFamily,ft=fam||s=="ALL_LOCATIONS"?"ALL":o.EdgeTimeframe;
  // GLOBAL collapses every dimension, and ALL_LOCATIONS keeps time phase, side and HTF relation.
  // EDGE_FAMILY adds family and timeframe, and EDGE_CONTEXT adds state, distance, location and
  // touch.
  string es=s=="EDGE_CONTEXT"||s=="EXACT_EDGE"?o.EdgeState:"ALL",db=s=="EDGE_CONTEXT"||s=="EXACT_EDGE"?o.DistanceBucket:"ALL",lc=s=="EDGE_CONTEXT"||s=="EXACT_EDGE"?o.LocationClass:"ALL",ft2=s=="EDGE_CONTEXT"||s=="EXACT_EDGE"?(o.FirstTouch?"FIRST_TOUCH":"RETEST"):"ALL",tp=fam?"ALL":o.TimePhase,side=fam?"ALL":o.Side.ToString(),hra=fam?"ALL":htf;
  // Field order here must match the summary columns read back by index.
  string ctx=s+"|"+o.EventCode+"|"+th.ToString("0.##",CultureInfo.InvariantCulture)+"|"+contextBase+"|"+fs+"|"+ft+"|"+es+"|"+db+"|"+lc+"|"+tp+"|"+side+"|"+ft2+"|"+hra+"|"+proxy;
  // Cells are created lazily. Each observation lands in exactly one outcome counter, with censored
  // checked first.
  foreach(string mk in months){ string key2=ctx+"|"+mk; V239ThresholdStats st; if(!v239ThresholdStats.TryGetValue(key2,out st)){st=new V239ThresholdStats(); v239ThresholdStats[key2]=st;} st.N++; if(o.Censored)st.Censored++; else if(o.P30T60=="TP")st.Wins++; else if(o.P30T60.StartsWith("SL",StringComparison.Ordinal))st.Losses++; else if(o.P30T60.StartsWith("NO_HIT_",StringComparison.Ordinal))st.NoHit++; else st.Open++;
   // Per-day R sums and counts feed the day-mean p-value.
   if(resolved&&!double.IsNaN(rr)&&!double.IsInfinity(rr)){st.ResolvedN++; st.SumR+=rr; string day=V225D(o.SourceTime); double dv; int dc; if(!st.DaySumR.TryGetValue(day,out dv))dv=0; if(!st.DayN.TryGetValue(day,out dc))dc=0; st.DaySumR[day]=dv+rr; st.DayN[day]=dc+1;}
   // The trading day is recorded even for unresolved observations, so the per-day rate divides all
   // samples by all days seen.
   if(resolved&&!double.IsNaN(o.MfeTicks)&&!double.IsInfinity(o.MfeTicks)&&!double.IsNaN(o.MaeTicks)&&!double.IsInfinity(o.MaeTicks)){st.ExcursionN++;st.SumMfe+=o.MfeTicks;st.SumMae+=o.MaeTicks;}st.TradingDays.Add(V225D(o.SourceTime));
  } } } }
// v251 BH/BY global FDR.
        private bool V251ShouldWriteThresholdSummary(string[] p,V239ThresholdStats s){if(p==null||s==null||p.Length==0)return false;string g=p[0]??"GLOBAL";int need=g=="GLOBAL"?1:(g=="ALL_LOCATIONS"?3:(g=="EDGE_FAMILY"?5:8));return s.N>=need;}
        /// <summary>
        /// Averages R within each day and skips days with a zero count. A cell with no resolved R
        /// yields an empty list.
        /// </summary>
        private List<double> V347ThresholdDayMeans(V239ThresholdStats s){List<double> vals=new List<double>();if(s==null||s.DaySumR==null||s.DayN==null)return vals;foreach(KeyValuePair<string,double> dv in s.DaySumR){int n=0;s.DayN.TryGetValue(dv.Key,out n);if(n>0)vals.Add(dv.Value/n);}return vals;}
        /// <summary>
        /// Only cells that meet the minimum sample size and have month "ALL" are tested.
        /// Corrections run separately per level, stepping down from the largest p-value. Example
        /// with m=3 and sorted p of .01, .02, .04: rank 3 gives .04, rank 2 gives .03, and rank 1
        /// gives min(.03, .03) = .03. Pass depends on BY q ≤ 0.05.
        /// </summary>
        private void V347ApplyThresholdFdr(){List<KeyValuePair<string,V239ThresholdStats>> cells=new List<KeyValuePair<string,V239ThresholdStats>>();foreach(KeyValuePair<string,V239ThresholdStats> kv in v239ThresholdStats){string[] p=kv.Key.Split('|');if(!V251ShouldWriteThresholdSummary(p,kv.Value))continue;if(!string.Equals(p.Length>14?p[14]:"ALL","ALL",StringComparison.Ordinal))continue;kv.Value.PValue=V266OneSidedMeanP(V347ThresholdDayMeans(kv.Value));kv.Value.QValueBH=1.0;kv.Value.QValueBY=1.0;kv.Value.PassFdr=false;cells.Add(kv);}foreach(IGrouping<string,KeyValuePair<string,V239ThresholdStats>> grp in cells.GroupBy(kv=>{string[] p=kv.Key.Split('|');return p.Length==0?"GLOBAL":p[0];})){List<KeyValuePair<string,V239ThresholdStats>> ordered=grp.OrderBy(kv=>kv.Value.PValue).ToList();int m=ordered.Count;if(m<=0)continue;double prevBh=1.0,prevBy=1.0;double harm=V266Harmonic(m);for(int i=m-1;i>=0;i--){double p=V260Clamp(ordered[i].Value.PValue,0.0,1.0);double qBh=Math.Min(prevBh,p*m/Math.Max(1,(i+1)));double qBy=Math.Min(prevBy,p*m*harm/Math.Max(1,(i+1)));ordered[i].Value.QValueBH=V260Clamp(qBh,0.0,1.0);ordered[i].Value.QValueBY=V260Clamp(qBy,0.0,1.0);ordered[i].Value.PassFdr=ordered[i].Value.QValueBY<=0.05;prevBh=ordered[i].Value.QValueBH;prevBy=ordered[i].Value.QValueBY;}}}
        /// <summary>
        /// The written flag is set before any work, so a repeated call does nothing. FDR must run
        /// first so the rows carry q-values.
        /// </summary>
        private void V239WriteThresholdSummary(){if(v239ThresholdSummaryWritten||v239ThresholdSummaryWriter==null)return;v239ThresholdSummaryWritten=true;V347ApplyThresholdFdr();
foreach(var kv in v239ThresholdStats.OrderBy(x=>x.Key)){string[] p=kv.Key.Split('|');V239ThresholdStats s=kv.Value;if(!V251ShouldWriteThresholdSummary(p,s)){v251ThresholdSummaryRowsSkipped++;continue;}
 // Win rate ignores no-hit, open and censored samples, so 6 wins and 4 losses gives 60. Average R
 // divides by resolved samples only.
 int dec=s.Wins+s.Losses; double win=dec<=0?0:100.0*s.Wins/dec; double avgR=s.ResolvedN<=0?0:s.SumR/s.ResolvedN; int dayKeys=s.TradingDays.Count; double ppd=dayKeys<=0?0:(double)s.N/(double)dayKeys;
 // Any key part that is absent falls back to a fixed default label.
 List<string> row=new List<string>{V225ResearchSchemaVersion,v225ResearchRunId,p.Length>0?p[0]:"ALL_LOCATIONS",p.Length>1?p[1]:"NONE",p.Length>2?p[2]:"0",p.Length>3?p[3]:"ALL",p.Length>4?p[4]:"NO_EDGE",p.Length>5?p[5]:"TF_NONE",p.Length>6?p[6]:"STATE_NA",p.Length>7?p[7]:"DIST_NA",p.Length>8?p[8]:"NO_EDGE",p.Length>9?p[9]:"TIME_NA",p.Length>10?p[10]:"0",p.Length>11?p[11]:"RETEST",p.Length>12?p[12]:"HTF_NEUTRAL",p.Length>13?p[13]:"TRUE",p.Length>14?p[14]:"ALL",V225I(dayKeys),V225F(ppd),V225I(s.N),V225I(s.ResolvedN),V225I(s.ExcursionN),V225I(s.Wins),V225I(s.Losses),V225I(s.NoHit),V225I(s.Open),V225I(s.Censored),V225F(win),V225F(avgR),V225F(s.ExcursionN==0?0:s.SumMfe/s.ExcursionN),V225F(s.ExcursionN==0?0:s.SumMae/s.ExcursionN),V225F(s.PValue),V225F(s.QValueBH),V225F(s.QValueBY),V225B(s.PassFdr)};
 v239ThresholdSummaryWriter.WriteLine(string.Join(",",row.Select(CsvSafe))); v239ThresholdSummaryRows++; }
}
// Historical bars use their frozen bundle; only the live bar falls back to the current context.
        private UnifiedMarketContext V238ResolvePointInTimeContext(BarOfSnapshot snap,int barIndex,bool allowLiveFallback){if(snap!=null&&snap.FrozenResearchContext!=null&&snap.FrozenResearchContext.Core!=null)return snap.FrozenResearchContext.Core;
 // The snapshot currently being processed supplies the context when its bar index matches.
 if(v251ProcessingSnapshot!=null&&v251ProcessingSnapshot.BarIndex==barIndex&&v251ProcessingSnapshot.FrozenResearchContext!=null&&v251ProcessingSnapshot.FrozenResearchContext.Core!=null)return v251ProcessingSnapshot.FrozenResearchContext.Core;
 // A bar counts as live if it is the current bar, or in realtime also the previous one. Any other
 // bar without a frozen context resolves to null.
 bool liveBar=(barIndex==CurrentBar||(State==State.Realtime&&barIndex>=CurrentBar-1));return allowLiveFallback&&liveBar?unifiedContext:null;}
    }
}
