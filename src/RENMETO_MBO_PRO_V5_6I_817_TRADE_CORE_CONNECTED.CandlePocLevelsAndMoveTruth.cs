/*
 * Turns per-bar footprint snapshots into fixed-window "candle POC" price levels, tracks each
 * level's touch lifecycle, writes per-bar calibration rows and labels move episodes.
 * V271UpdateCandlePoc is the per-bar entry point and must run once per bar in time order. For each
 * of four bucket kinds it finalizes the running accumulator when the bucket key changes, adds the
 * bar, then updates active levels and stores the close for the next bar. Finalizing picks the
 * busiest price, writes a CREATED row, applies per-timeframe caps and records the bucket's bar
 * count for later daily expected-bar estimates.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

//This namespace holds Indicators in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		private void V271UpdateEventCalibration(BarOfSnapshot snap)
		{
			if(snap==null)return;
			// Delta and candle-volume rows are written even when the bar has no research features;
			// every other row needs the feature snapshot.
			V238ResearchFeatureSnapshot f=null;v238FeatureByBar.TryGetValue(snap.BarIndex,out f);
			// Magnitude and side are split, e.g. Delta -35 gives value 35 and side -1.
			V271WriteCalibration(snap,"DELTA_BAR",Math.Abs(snap.Delta),false,snap.Delta>0?1:(snap.Delta<0?-1:0));
			V271WriteCalibration(snap,"CANDLE_VOLUME",Math.Max(0,snap.Buy+snap.Sell),false,0);
			if(f==null)return;
			if(f.BigTradeVolume>0 && !f.BigTradeIsProxy){V271WriteCalibration(snap,"BIGTRADE_NATIVE",Math.Abs(f.BigTradeVolume),false,f.BigTradeSide);v272BigTradeNativeCalibrationRows++;}
			// A legacy proxy volume takes precedence over a proxy-flagged BigTradeVolume, so one
			// bar can yield both a native and a proxy row.
			if(f.LegacyBigTradeProxyVolume>0){V271WriteCalibration(snap,"BIGTRADE_PROXY",Math.Abs(f.LegacyBigTradeProxyVolume),true,f.LegacyBigTradeProxySide);v272BigTradeProxyCalibrationRows++;}
			else if(f.BigTradeVolume>0 && f.BigTradeIsProxy){V271WriteCalibration(snap,"BIGTRADE_PROXY",Math.Abs(f.BigTradeVolume),true,f.BigTradeSide);v272BigTradeProxyCalibrationRows++;}
			// The raw-volume row is added only when the absorption price has positive traded
			// volume in this bar.
			if(f.AbsorptionScore>0){V271WriteCalibration(snap,"ABSORPTION_SCORE",Math.Abs(f.AbsorptionScore),f.AbsorptionIsProxy,f.AbsorptionSide);double rawVol=V272VolumeAtPrice(snap,f.AbsorptionPrice);if(rawVol>0)V271WriteCalibration(snap,"ABSORPTION_RAW_VOLUME",rawVol,f.AbsorptionIsProxy,f.AbsorptionSide);}
			// These rows are written unconditionally, including zero values.
			V271WriteCalibration(snap,"DELTA_LADDER_VOLUME",Math.Abs(f.DeltaLadderVolume),false,f.DeltaLadderSide);
			if(Math.Abs(f.LegacyDeltaLadderProxyTotalDelta)>0)V271WriteCalibration(snap,"DELTA_LADDER_PROXY",Math.Abs(f.LegacyDeltaLadderProxyTotalDelta),true,f.LegacyDeltaLadderProxySide);
			V271WriteCalibration(snap,"DIAGONAL_VOLUME",Math.Abs(f.DiagonalVolume),false,f.DiagonalSide);
			// Flagged as proxy unless the source is "NATIVE", compared case-insensitively.
			V271WriteCalibration(snap,"TAPE_SWEEP_VOLUME",Math.Abs(f.TapeSweepVolume),!string.Equals(f.TapeSweepSource,"NATIVE",StringComparison.OrdinalIgnoreCase),f.TapeSweepSide);
			V271WriteCalibration(snap,"MARKET_SPEED_VOLUME",Math.Abs(f.MarketSpeedVolume),false,0);
			V271WriteCalibration(snap,"SWEEP_SCORE",Math.Abs(f.SweepScore),false,f.SweepSide);
			V271WriteCalibration(snap,"EXHAUSTION_SCORE",Math.Abs(f.ExhaustionScore),false,f.ExhaustionSide);
			V271WriteCalibration(snap,"AGGRESSION_FAILURE_SCORE",Math.Abs(f.AggressionFailureScore),false,f.AggressionFailureSide);
		}

		private DateTime V272TradingDayAnchor(DateTime t)
		{
			// The anchor is the first timestamp passed for that day key and is reused afterwards,
			// so session buckets count from the first observed bar of the day.
			DateTime day=GetDayKey(t),anchor;if(!v272TradingDayAnchors.TryGetValue(day,out anchor)){anchor=t;v272TradingDayAnchors[day]=anchor;}return anchor;
		}
		private DateTime V271BucketStart(DateTime t,string tf)
		{
			// Hourly and clock-aligned four-hour buckets use the Eastern-time clock; the session
			// variant uses the raw time offset from the day anchor.
			DateTime e=V356GCanonicalEastern(t);
			if(tf=="1H")return new DateTime(e.Year,e.Month,e.Day,e.Hour,0,0);
			if(tf=="4H_CLOCK")return new DateTime(e.Year,e.Month,e.Day,(e.Hour/4)*4,0,0);
			// Example: anchor 18:00, t 23:30 gives 330 minutes, n=1, bucket start 22:00; Math.Max
			// keeps times before the anchor in bucket 0.
			if(tf=="4H_SESSION"){DateTime a=V272TradingDayAnchor(t);int n=Math.Max(0,(int)Math.Floor((t-a).TotalMinutes/240.0));return a.AddMinutes(n*240);}
			return GetDayKey(t);
		}
		private int V271BucketMinutes(string tf){return tf=="1H"?60:((tf=="4H_CLOCK"||tf=="4H_SESSION")?240:1440);}
		private int V272ExpectedBars(string tf)
		{
			if(tf=="1H")return 60;
			if(tf=="4H_CLOCK"||tf=="4H_SESSION")return 240;
			V271Reservoir r;
			// Daily buckets use the median bar count of completed buckets once at least five
			// exist, floored at 600; otherwise 1320.
			if(v272CompletedBucketBars.TryGetValue(tf,out r)&&r.Values.Count>=5)return Math.Max(600,(int)Math.Round(r.Median()));
			return 1320;
		}
		private void V271AccumulatePoc(V271CandlePocAccumulator a,BarOfSnapshot snap)
		{
			// The first bar sets open and observed start; every bar moves the observed end and
			// close.
			if(a.Bars==0){a.Open=snap.Open;a.ObservedStart=snap.Time;}a.ObservedEnd=snap.Time;a.Close=snap.Close;
			a.High=Math.Max(a.High,snap.High);a.Low=Math.Min(a.Low,snap.Low);a.TotalVolume+=snap.Buy+snap.Sell;a.Delta+=snap.Delta;a.Bars++;
			// The union of buy and sell price keys ensures a price traded on only one side is
			// still counted.
			var keys=new HashSet<int>();if(snap.BuyByPrice!=null)foreach(int k in snap.BuyByPrice.Keys)keys.Add(k);if(snap.SellByPrice!=null)foreach(int k in snap.SellByPrice.Keys)keys.Add(k);
			// Example: buy 30, sell 10 adds 40 to total, 20 to delta and 30 to one-side at that
			// price.
			foreach(int k in keys){double buy=0,sell=0;if(snap.BuyByPrice!=null)snap.BuyByPrice.TryGetValue(k,out buy);if(snap.SellByPrice!=null)snap.SellByPrice.TryGetValue(k,out sell);double total=buy+sell,delta=buy-sell,side=Math.Max(buy,sell);double old;a.TotalByPrice.TryGetValue(k,out old);a.TotalByPrice[k]=old+total;a.DeltaByPrice.TryGetValue(k,out old);a.DeltaByPrice[k]=old+delta;a.OneSideByPrice.TryGetValue(k,out old);a.OneSideByPrice[k]=old+side;}
			V238ResearchFeatureSnapshot f=null;v238FeatureByBar.TryGetValue(snap.BarIndex,out f);
			// Native big-trade volume is preferred, then the legacy proxy; a proxy-flagged
			// BigTradeVolume is not used here, and a NaN price skips the bar.
			if(f!=null){double vol=0;double p=double.NaN;if(f.BigTradeVolume>0 && !f.BigTradeIsProxy){vol=f.BigTradeVolume;p=f.BigTradePrice;}else if(f.LegacyBigTradeProxyVolume>0){vol=f.LegacyBigTradeProxyVolume;p=f.LegacyBigTradeProxyPrice;}if(vol>0 && !double.IsNaN(p)){int k=PriceToKey(p);double old;a.BigTradeByPrice.TryGetValue(k,out old);a.BigTradeByPrice[k]=old+vol;}}
		}
		private void V271WriteCandlePoc(string eventType,V271CandlePocLevel l,BarOfSnapshot snap,string detail)
		{
			// Without a snapshot the row uses the level's source end time and created bar.
			if(v271CandlePocWriter==null || l==null)return;DateTime t=snap==null?l.SourceEnd:snap.Time;int bar=snap==null?l.CreatedBar:snap.BarIndex;
			var row=new List<string>{V225ResearchSchemaVersion,v225ResearchRunId,eventType,V225T(t),V225D(t),V225I(bar),l.Id,l.Tf,l.AnchorType,V225T(l.SourceStart),V225T(l.SourceEnd),
				V225F(l.SourceOpen),V225F(l.SourceHigh),V225F(l.SourceLow),V225F(l.SourceClose),V225F(l.Price),V225F(l.PocVolume),V225F(l.DeltaPocPrice),V225F(l.DeltaPocValue),V225F(l.BigTradeConcentrationPrice),V225F(l.BigTradeConcentrationValue),V225F(l.Position),V225F(l.SourceVolume),V225F(l.SourceDelta),V225I(l.ObservedBars),V225I(l.ExpectedBars),V225F(l.CoveragePct),
				l.Quality,l.State,V225B(l.Armed),V225I(l.ArmedBar),V225I(l.Touches),V225I(l.ImmediateInteractions),V225I(l.FirstTouchBar),V225I(l.InactiveBar),V225I(l.ApproachSide),
				detail,"FIXED_CANDLE_FOOTPRINT_POC|POINT_IN_TIME_LIFECYCLE|NO_TOUCH_BEFORE_ARMED"};
			V225WriteRow(v271CandlePocWriter,row,v271CandlePocHeaderCount,"V272_CANDLE_POC");v271CandlePocRows++;
		}
		private int V272CandlePocCap(string tf){return tf=="1H"?500:(tf.StartsWith("4H_")?300:300);}
		private void V272EnforceCandlePocCaps(string tf,BarOfSnapshot snap)
		{
			// Active levels of this timeframe are ordered oldest first, so with cap 300 and 303
			// active the three oldest are expired.
			int cap=V272CandlePocCap(tf);var active=v271CandlePocLevels.Where(x=>x!=null&&x.Active&&x.Tf==tf).OrderBy(x=>x.CreatedBar).ToList();
			int excess=Math.Max(0,active.Count-cap);
			for(int i=0;i<excess;i++)V272DeactivateCandlePoc(active[i],snap,"EXPIRED_CAP","ACTIVE_LEVEL_CAP_"+cap);
		}
		private void V271FinalizeCandlePoc(V271CandlePocAccumulator a,BarOfSnapshot snap)
		{
			// Empty buckets produce no level.
			if(a==null || a.Bars==0 || a.TotalByPrice.Count==0)return;
			// The POC is the price with the largest summed volume; the delta POC uses the largest
			// absolute delta, sign kept.
			int pocKey=a.TotalByPrice.OrderByDescending(x=>x.Value).First().Key;
			int deltaKey=a.DeltaByPrice.OrderByDescending(x=>Math.Abs(x.Value)).First().Key;
			// Math.Max(1,…) keeps the coverage division defined.
			int expected=Math.Max(1,a.ExpectedBars>0?a.ExpectedBars:V272ExpectedBars(a.Tf));
			// Example with 60 expected: 54 bars is 90% (Q2), 40 bars about 66.7% (Q1), 30 bars 50%
			// (Q0).
			double coverage=100.0*a.Bars/expected;
			// Range is floored at one tick, so Position runs from 0 at the low to 1 at the high.
			double range=Math.Max(TickSize,a.High-a.Low);
			var l=new V271CandlePocLevel{Id="CPOC"+v271NextCandlePocId++,Tf=a.Tf,AnchorType=a.AnchorType,SourceStart=a.ObservedStart,SourceEnd=a.ObservedEnd,CreatedTime=snap==null?a.ObservedEnd:snap.Time,
				Price=KeyToPrice(pocKey),PocVolume=a.TotalByPrice[pocKey],DeltaPocPrice=KeyToPrice(deltaKey),DeltaPocValue=a.DeltaByPrice[deltaKey],
				Position=(KeyToPrice(pocKey)-a.Low)/range,SourceVolume=a.TotalVolume,SourceDelta=a.Delta,SourceOpen=a.Open,SourceHigh=a.High,SourceLow=a.Low,SourceClose=a.Close,
				CreatedBar=snap==null?-1:snap.BarIndex,ObservedBars=a.Bars,ExpectedBars=expected,CoveragePct=coverage,Quality=coverage>=90?"Q2_EXACT_VAP":(coverage>=65?"Q1_PARTIAL":"Q0_INCOMPLETE")};
			if(a.BigTradeByPrice.Count>0){var bt=a.BigTradeByPrice.OrderByDescending(x=>x.Value).First();l.BigTradeConcentrationPrice=KeyToPrice(bt.Key);l.BigTradeConcentrationValue=bt.Value;}
			// Incomplete levels are stored already inactive and never enter the touch lifecycle.
			if(l.Quality=="Q0_INCOMPLETE"){l.Active=false;l.State="INCOMPLETE_NOT_ELIGIBLE";l.InactiveBar=l.CreatedBar;l.InactiveTime=l.CreatedTime;}
			v271CandlePocLevels.Add(l);V271WriteCandlePoc("CREATED",l,snap,l.Active?"NAKED_AT_COMPLETION":"INCOMPLETE_NOT_ELIGIBLE");
			if(l.Active)V272EnforceCandlePocCaps(l.Tf,snap);
			// Every finalized bucket feeds the reservoir consulted by V272ExpectedBars.
			V271Reservoir r;if(!v272CompletedBucketBars.TryGetValue(a.Tf,out r)){r=new V271Reservoir();v272CompletedBucketBars[a.Tf]=r;}r.Add(a.Bars);
			// Over 1400 stored levels, null entries and levels deactivated more than 200000 bars
			// ago are dropped; active levels are kept.
			if(v271CandlePocLevels.Count>1400)v271CandlePocLevels.RemoveAll(x=>x==null || (!x.Active && x.InactiveBar>=0 && x.InactiveBar<(snap==null?0:snap.BarIndex)-200000));
		}
		private void V272DeactivateCandlePoc(V271CandlePocLevel l,BarOfSnapshot snap,string state,string detail)
		{l.State=state;l.Active=false;l.InactiveBar=snap.BarIndex;l.InactiveTime=snap.Time;V271WriteCandlePoc(state,l,snap,detail);}
		private void V271UpdateCandlePocLevels(BarOfSnapshot snap)
		{
			if(snap==null || TickSize<=0)return;
			// Iterates a copy of the active levels.
			foreach(V271CandlePocLevel l in v271CandlePocLevels.Where(x=>x!=null&&x.Active).ToList()){
				// Bars inside the source window are skipped so the candle cannot touch its own
				// POC.
				if(snap.Time<=l.SourceEnd)continue;
				double dist=Math.Abs(snap.Close-l.Price)/TickSize;
				// A touch is any overlap with a one-tick band around the level, e.g. level 100.00,
				// tick 0.25, bar low 100.25 counts.
				bool overlap=snap.Low<=l.Price+TickSize && snap.High>=l.Price-TickSize;
				bool armedThisBar=false;
				// A level arms once a close is at least 12 ticks away; a touch on the arming bar
				// is not counted.
				if(!l.Armed && dist>=12){l.Armed=true;l.ArmedBar=snap.BarIndex;l.ArmedTime=snap.Time;l.State="ARMED_AFTER_DISTANCE";armedThisBar=true;V271WriteCandlePoc("ARMED",l,snap,"CLOSE_DISTANCE_GE_12T");}
				// Overlaps before arming count once per bar as immediate interactions, only the
				// first is logged, and reaction checks are skipped.
				if(overlap&&!l.Armed){if(l.FirstTouchBar>=0)v272PocTouchBeforeArmed++;if(l.LastTouchBar!=snap.BarIndex){l.LastTouchBar=snap.BarIndex;l.ImmediateInteractions++;v272PocImmediateInteractions++;if(l.ImmediateInteractions==1)V271WriteCandlePoc("IMMEDIATE_INTERACTION",l,snap,"NOT_NAKED_RETURN_NOT_ARMED|FIRST_ONLY_LOGGED");}continue;}
				if(overlap&&l.Armed&&!armedThisBar&&l.LastTouchBar!=snap.BarIndex){
					l.Touches++;l.LastTouchBar=snap.BarIndex;
					// Approach side is 1 when the previous close was below the level, otherwise
					// -1, including when no previous close exists.
					if(l.FirstTouchBar<0){l.FirstTouchBar=snap.BarIndex;l.FirstTouchTime=snap.Time;l.ApproachSide=(!double.IsNaN(v271PreviousClose)&&v271PreviousClose<l.Price)?1:-1;l.State="FIRST_TOUCH";V271WriteCandlePoc("FIRST_TOUCH",l,snap,"ARMED_FIRST_RETURN");}
					else V271WriteCandlePoc("RETOUCH",l,snap,"TOUCH_"+l.Touches);
				}
				// Reactions are judged only within four bars of the first touch.
				if(l.FirstTouchBar>=0&&snap.BarIndex-l.FirstTouchBar<=4){
					// Example: approach from below, level 100.00, tick 0.25, close 98.50 gives
					// reaction 6, so the level is rejected.
					double reaction=(snap.Close-l.Price)/TickSize*(-l.ApproachSide),through=(snap.Close-l.Price)/TickSize*l.ApproachSide;
					if(reaction>=6){V272DeactivateCandlePoc(l,snap,"REJECTED","REACTION_GE_6T");continue;}
					// Acceptance needs two consecutive closes at least four ticks through; a
					// weaker close resets the count.
					if(through>=4)l.ConsecutiveThrough++;else l.ConsecutiveThrough=0;
					if(l.ConsecutiveThrough>=2){V272DeactivateCandlePoc(l,snap,"ACCEPTED","TWO_CLOSES_THROUGH_4T");continue;}
				}
				// Unresolved levels are consumed once more than eight bars have passed since the
				// first touch.
				if(l.FirstTouchBar>=0&&snap.BarIndex-l.FirstTouchBar>8&&l.Active){V272DeactivateCandlePoc(l,snap,"CONSUMED","NO_CLEAN_REACTION_WITHIN_8_BARS");continue;}
			}
		}
		private void V271UpdateCandlePoc(BarOfSnapshot snap)
		{
			if(snap==null)return;
			string[] buckets={"1H","4H_CLOCK","4H_SESSION","1D_SESSION"};
			foreach(string tf in buckets){
				// A missing accumulator or a changed bucket key starts a new bucket; the old one
				// is finalized with the current bar, which becomes the level's created bar.
				DateTime key=V271BucketStart(snap.Time,tf);V271CandlePocAccumulator a;if(!v271CandlePocAccumulators.TryGetValue(tf,out a)||a==null||a.Key!=key){
					if(a!=null)V271FinalizeCandlePoc(a,snap);
					// The daily bucket has no fixed end; expected bars are fixed when the bucket
					// opens.
					a=new V271CandlePocAccumulator{Tf=tf,AnchorType=tf.Contains("SESSION")?"SESSION_ALIGNED":"CLOCK_ALIGNED",Key=key,Start=key,End=tf=="1D_SESSION"?DateTime.MaxValue:key.AddMinutes(V271BucketMinutes(tf)),ExpectedBars=V272ExpectedBars(tf)};v271CandlePocAccumulators[tf]=a;
				}
				V271AccumulatePoc(a,snap);
			}
			// Levels finalized on this bar are already evaluated against it; the close is stored
			// last so the next bar sees it as the previous close.
			V271UpdateCandlePocLevels(snap);v271PreviousClose=snap.Close;
		}
		/// <summary>
		/// The entry must be causal, exist and fall no later than barsTo bars after the source bar.
		/// </summary>
		private bool V272EntryBeforeObjective(V258MoveEpisode e,int barsTo){return e!=null&&e.TradableEntryCausal&&e.TradableEntryBar>=0&&barsTo>0&&e.TradableEntryBar<=e.SourceBar+barsTo;}
		/// <summary>
		/// Checks run in order and the first match wins, e.g. a 30-tick hit after more than 15 bars
		/// is LATE_EXTENSION even if the 120-tick criteria hold.
		/// </summary>
		private string V271MoveTruthLabel(V258MoveEpisode e)
		{
			if(e==null)return "NO_MOVE";
			if(!e.TradableEntryCausal||e.TradableEntryBar<0||e.TradableEntryModel=="NO_ENTRY")return "NO_TRADABLE_ENTRY";
			if(e.DirtyTwoSided)return "DIRTY_TWO_SIDED";
			if(e.Hit30&&e.BarsTo30>15)return "LATE_EXTENSION";
			if(e.Hit120&&V272EntryBeforeObjective(e,e.BarsTo120)&&e.AdverseBefore120<=V353SameSideEpisodeTicks&&e.PathEfficiency>=0.50&&e.PathSmoothness>=0.35)return "CLEAN_TREND_120";
			if(e.Hit60&&V272EntryBeforeObjective(e,e.BarsTo60)&&e.AdverseBefore60<=18&&e.PathEfficiency>=0.45&&e.PathSmoothness>=V354AggressionWeight)return "CLEAN_TREND_60";
			if(e.Hit30&&V272EntryBeforeObjective(e,e.BarsTo30)&&e.BarsTo30<=15&&e.AdverseBefore30<=10&&e.PathEfficiency>=0.35)return "CLEAN_SCALP_30";
			if(e.Hit20&&V272EntryBeforeObjective(e,e.BarsTo20)&&e.BarsTo20<=10&&e.AdverseBefore20<=8&&e.PathEfficiency>=0.30)return "CLEAN_SCALP_20";
			return "FALSE_LAUNCH";
		}

		private V348MacroRegimeInfo V348MoveMacroInfo(V258MoveEpisode e)
		{
			if(e==null)return null;
			// Uses the origin bar when set, otherwise the source bar.
			BarOfSnapshot snap=V301GetSnapshot(e.OriginBar>=0?e.OriginBar:e.SourceBar);
			return V348MacroRegimeFor(snap);
		}
		/// <summary>
		/// Each accessor falls back to an unknown regime, zero strength or zero side when no regime
		/// info is found.
		/// </summary>
		private string V348MoveMacroRegime(V258MoveEpisode e){V348MacroRegimeInfo i=V348MoveMacroInfo(e);return i==null?"MACRO_UNKNOWN":i.Regime;}
		private double V348MoveMacroStrength(V258MoveEpisode e){V348MacroRegimeInfo i=V348MoveMacroInfo(e);return i==null?0.0:i.Strength;}
		private int V348MoveMacroSide(V258MoveEpisode e){V348MacroRegimeInfo i=V348MoveMacroInfo(e);return i==null?0:i.Side;}
		private string V348MoveRelSide(V258MoveEpisode e){V348MacroRegimeInfo i=V348MoveMacroInfo(e);return V348RelSide(e==null?0:e.Side,i);}
	}
}
