/*
 * Builds the indicator's per-bar state. OnBarUpdate checks two license flags and wraps a core
 * routine in entry/exit and timing hooks. It records any exception instead of letting it escape.
 * The core routes each call by BarsInProgress. Timeframe and 15-minute series update
 * higher-timeframe context, and volumetric and tick series feed order flow and tick-level
 * profiles. Primary bars, once per bar index, grow day, week and month volume profiles and VWAP
 * buckets, then publish render caches and plot values. When a period key changes, the old bucket
 * is finalized into level and VWAP lists before a new one starts.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		protected override void OnBarUpdate()
		{
			// Returns before any state changes when either license flag is false, so no bucket,
			// plot or context is updated on that call.
			if (!akLicOk || !RenmeToLicense.Ok) { AkLicNotice(); return; }
			// The value returned here is passed back to V410BarExit in the finally block, so entry
			// and exit stay paired even when the body throws.
			int r410AccessBefore = V410BarEnter();
			try
			{
				V410XEnterSafe(0);
				long v410Start = V410PerfStartSafe();
				V53OnBarUpdateCore();
				V410PerfStopSafe(v410Start);
				V400OnBarUpdate();
				S20OnBarUpdate();
				// Errors from this hook are counted under code 8 and swallowed, so they never
				// reach the outer catch.
				try { V410OnBarUpdateExt(); }
				catch (Exception r410Err) { V410CountError(8, r410Err); }
			}
			catch (Exception ex)
			{
				// Any other exception is counted and recorded under the ON_BAR_UPDATE label, not
				// rethrown, and the rest of that call's work is skipped.
				Interlocked.Increment(ref v53OnBarErrors);
				V53RecordCallbackError("ON_BAR_UPDATE", ex);
			}
			finally
			{
				// Runs whether or not the body threw, and undoes the entry calls in reverse order.
				V410XExitSafe(0);
				V410BarExit(r410AccessBefore);
			}
		}
		/// <summary>
		/// Each branch returns early, so the order of the checks decides routing. Timeframe bars
		/// come first, then the 15-minute series, then the volumetric series, then the tick series.
		/// Only primary bars past BarsRequiredToPlot with a new CurrentBar reach the profile path.
		/// </summary>
		private void V53OnBarUpdateCore()
		{
			AkrIceOnBarUpdate();
			// Health counters only count primary-series calls. Interlocked keeps the count and
			// timestamp whole for readers on other threads.
			if (CustomerShowPerformanceHealth && base.BarsInProgress == 0)
			{
				Interlocked.Increment(ref v362PrimaryUpdatesTotal);
				Interlocked.Exchange(ref v362LastPrimaryUpdateUtcTicks, DateTime.UtcNow.Ticks);
			}
			V281MboOnBarUpdate();
			V281TryEarlyDeterministicReset();
			// The 15-minute series is excluded here so it falls to its own branch, which both
			// processes the timeframe bar and updates HTF context.
			if (V322ObEnableModule && V322ObIsTfBip(base.BarsInProgress) && base.BarsInProgress != v221Htf15Bip)
			{
				V322ObProcessTfBar(base.BarsInProgress);
				return;
			}
			if (v221Htf15Bip > 0 && base.BarsInProgress == v221Htf15Bip)
			{
				if (V322ObEnableModule && base.BarsInProgress == v322ObBip15) V322ObProcessTfBar(base.BarsInProgress);
				V221UpdateHtf15Context();
				return;
			}
			if (UseNativeVolumetricHistory && ofVolumetricBip > 0 && base.BarsInProgress == ofVolumetricBip)
			{
				// Volumetric bars are ignored until that series reaches bar index 2 and volumetric
				// data is flagged available.
				if (base.CurrentBars[ofVolumetricBip] < 2 || !hasVolumetric)
				{
					return;
				}
				ProcessNativeVolumetricBar();
				return;
			}
			if (base.BarsInProgress == 0)
			{
				// The finally runs the fallback pump even when capture or OFPrimaryBarUpdate
				// throws, and the exception then goes on to OnBarUpdate. Primary calls do not
				// return here; they continue to the checks below.
				try { V2956CaptureRealtimeContextFallbackSnapshot(); OFPrimaryBarUpdate(); }
				finally { V2957SafePumpRealtimeContextFallback("PRIMARY_BAR"); }
			}
			if (base.BarsInProgress == 1 && AccuracyMode == 2 && hasTickSeries)
			{
				// Ticks are dropped until the tick series has a bar and the primary series has
				// reached BarsRequiredToPlot, so early ticks never enter a profile.
				if (base.CurrentBars[1] < 0 || base.CurrentBars[0] < base.BarsRequiredToPlot)
				{
					return;
				}
				ProcessTickSeries();
				return;
			}
			if (base.BarsInProgress != 0 || base.CurrentBar < base.BarsRequiredToPlot)
			{
				return;
			}
			// Repeated calls with the same CurrentBar run the heavy per-bar path only once.
			if (base.CurrentBar == lastPrimaryProcessed)
			{
				return;
			}
			lastPrimaryProcessed = base.CurrentBar;
			if (V322ObEnableModule) V322ObUpdateOnPrimary();
			if (V324EnableCompleteDiscovery) V324TryWriteDiscoveryForCurrentBar();
			// In tick mode, volume and VWAP were already added tick by tick in ProcessTickSeries,
			// so the primary bar only recalculates and publishes. Otherwise ProcessPrimaryBar
			// first adds the whole bar's volume.
			if (AccuracyMode == 2 && hasTickSeries)
			{
				UpdateDevelopingLevels();
				UpdateNakedTouchesByBar();
				UpdateEdgeStateEngineByBar();
				TrimStorage();
				V222PublishStableRenderCache();
				V224UpdateNativeVwapPlots();
				AKVNextOnPrimaryBarClosed();
				if (EnableResearchMode)
				{
					V202TryWriteResearchForCurrentBar();
					V286M2STryProcess(); V286MaybeCheckpoint();
				}
				V301LiveCleanUpdate();
				return;
			}
			ProcessPrimaryBar();
			V222PublishStableRenderCache();
			V224UpdateNativeVwapPlots();
			AKVNextOnPrimaryBarClosed();
			if (EnableResearchMode)
			{
				V202TryWriteResearchForCurrentBar();
				V286M2STryProcess(); V286MaybeCheckpoint();
			}
			V301LiveCleanUpdate();
		}
		/// <summary>
		/// Fills one group of five plots from baseIndex: VWAP, band-1 upper and lower, band-2 upper
		/// and lower. A slot gets NaN unless the stable renderer, ShowVWAP, the kind flag and a
		/// positive VWAP all hold. On the bucket's first bar (StartBar == CurrentBar) all five are
		/// NaN, which leaves a gap at each new period.
		/// </summary>
		private void V224SetNativeVwapPlots(VwapBucket bucket, int baseIndex, bool showKind, bool showBands)
		{
			double nan = double.NaN;
			bool hasValue = UseStableManagedEdgeRenderer && ShowVWAP && showKind && bucket != null && bucket.HasValue && bucket.Vwap > 0;
			bool newSessionMarker = hasValue && bucket.StartBar == base.CurrentBar;
			base.Values[baseIndex][0] = hasValue && !newSessionMarker ? bucket.Vwap : nan;
			base.Values[baseIndex + 1][0] = hasValue && !newSessionMarker && showBands && ShowVWAPBands1 ? bucket.Upper1 : nan;
			base.Values[baseIndex + 2][0] = hasValue && !newSessionMarker && showBands && ShowVWAPBands1 ? bucket.Lower1 : nan;
			base.Values[baseIndex + 3][0] = hasValue && !newSessionMarker && showBands && ShowVWAPBands2 ? bucket.Upper2 : nan;
			base.Values[baseIndex + 4][0] = hasValue && !newSessionMarker && showBands && ShowVWAPBands2 ? bucket.Lower2 : nan;
		}

		/// <summary>
		/// Plots 0-4 hold the day group, 5-9 the week group and 10-14 the month group.
		/// </summary>
		private void V224UpdateNativeVwapPlots()
		{
			if (base.BarsInProgress != 0)
			{
				return;
			}
			if (V227HeadlessHistoricalResearch())
			{
				// In headless historical research all 15 plot slots are cleared for the bar.
				for (int nan0 = 0; nan0 < 15; nan0++) base.Values[nan0][0] = double.NaN;
				return;
			}
			V224SetNativeVwapPlots(currentDayVwap, 0, ShowDaily, ShowDailyVWAPBands);
			V224SetNativeVwapPlots(currentWeekVwap, 5, ShowWeekly, ShowWeeklyVWAPBands);
			V224SetNativeVwapPlots(currentMonthVwap, 10, ShowMonthly, ShowMonthlyVWAPBands);
		}
		/// <summary>
		/// Reads bar index 1, the last completed 15-minute bar, and runs once per new HTF bar
		/// index. EMAs use alpha 2/(N+1). For the 20-period EMA alpha is about 0.0952, so an EMA of
		/// 100.00 and a close of 100.21 moves it to about 100.02.
		/// </summary>
		private void V221UpdateHtf15Context()
		{
			if (v221Htf15Bip<=0 || base.CurrentBars==null || base.CurrentBars.Length<=v221Htf15Bip) return;
			// The bar index is stored before the close is checked, so a bad close is not retried
			// for that bar.
			int htfBar=base.CurrentBars[v221Htf15Bip]; if(htfBar<2||htfBar==v221LastHtf15ProcessedBar)return; v221LastHtf15ProcessedBar=htfBar;
			double close=base.Closes[v221Htf15Bip][1]; if(close<=0||double.IsNaN(close)||double.IsInfinity(close))return;
			// The first valid close seeds both EMAs and the previous values, which makes the first
			// gap and move zero.
			if(double.IsNaN(v221Htf15EmaFast)){v221Htf15EmaFast=close;v221Htf15EmaSlow=close;v221Htf15PrevEmaFast=close;v221Htf15PrevClose=close;}
			else {v221Htf15PrevEmaFast=v221Htf15EmaFast; v221Htf15EmaFast += 2.0/(20.0+1.0)*(close-v221Htf15EmaFast); v221Htf15EmaSlow += 2.0/(50.0+1.0)*(close-v221Htf15EmaSlow);}
			v221Htf15Time=base.Times[v221Htf15Bip][1];
			// Until the completed bar's index reaches 7, or with no tick size, the state reads
			// HTF15_WARMUP with side and score zero. The EMAs still advance.
			int latest=htfBar-1; if(latest<7 || base.TickSize<=0){v221Htf15Structure="HTF15_WARMUP"; v221Htf15TrendSide=0; v221Htf15TrendScore=0; v221Htf15PrevClose=close; return;}
			// Scans up to 8 bars before the completed one. With lookback 8, indices 2 through 9
			// form the range that the completed close is tested against.
			int lookback=Math.Min(8,latest-1); double highest=double.MinValue,lowest=double.MaxValue;
			for(int i=2;i<=lookback+1;i++){highest=Math.Max(highest,base.Highs[v221Htf15Bip][i]);lowest=Math.Min(lowest,base.Lows[v221Htf15Bip][i]);}
			double emaGap=(v221Htf15EmaFast-v221Htf15EmaSlow)/base.TickSize;double emaMove=(v221Htf15EmaFast-v221Htf15PrevEmaFast)/base.TickSize;
			// Side needs a gap of at least 2 ticks, the fast EMA moving the same way, and the
			// close on that side of the fast EMA. For example, with a 0.25 tick, fast 101.0 and
			// slow 100.5 give a gap of 2. A rising fast EMA and a close of 101.0 or higher then
			// give side 1.
			int side=0; if(emaGap>=2 && emaMove>0 && close>=v221Htf15EmaFast) side=1; else if(emaGap<=-2 && emaMove<0 && close<=v221Htf15EmaFast)side=-1;
			// Gap ticks count 4 and move ticks count 12, plus a distance term capped by
			// V410BtMinLots; the total is capped at 100. A neutral side is further capped at
			// V355DMinNativeConfidence.
			double score=Math.Min(100,Math.Abs(emaGap)*4+Math.Abs(emaMove)*12+Math.Min(V410BtMinLots,Math.Abs(close-v221Htf15EmaFast)/base.TickSize*2)); if(side==0)score=Math.Min(score,V355DMinNativeConfidence);
			// A close beyond the prior range is labelled a break and takes precedence over the EMA
			// trend labels.
			string structure; if(close>highest)structure="HTF15_BOS_UP"; else if(close<lowest)structure="HTF15_BOS_DOWN"; else if(side>0)structure="HTF15_TREND_UP"; else if(side<0)structure="HTF15_TREND_DOWN"; else structure="HTF15_BALANCED";
			v221Htf15TrendSide=side;v221Htf15TrendScore=score;v221Htf15Structure=structure;v221Htf15Ready=true;v221Htf15PrevClose=close;
		}
		/// <summary>
		/// Adds each bar's delta once to a running total and a session total; the session total
		/// resets when the day key changes. For example, +50 then -20 in one day gives a session
		/// total of 30. A new day's first bar of +10 gives a session total of 10 and an overall
		/// total of 40.
		/// </summary>
		private void V221UpdateCumulativeDelta(BarOfSnapshot snap)
		{
			if (snap==null || snap.BarIndex==v221LastCumDeltaBar) return;
			DateTime dayKey=GetDayKey(snap.Time);
			// DateTime.MinValue marks that no session has been seen yet.
			if(v221CumDeltaSessionKey==DateTime.MinValue || dayKey!=v221CumDeltaSessionKey){v221CumDeltaSessionKey=dayKey;v221SessionCumulativeDelta=0;}
			v221CumulativeDelta+=snap.Delta; v221SessionCumulativeDelta+=snap.Delta;
			snap.CumulativeDelta=v221CumulativeDelta; snap.SessionCumulativeDelta=v221SessionCumulativeDelta; sessionCumDelta=v221SessionCumulativeDelta;
			v221LastCumDeltaBar=snap.BarIndex;
		}
		/// <summary>
		/// Averages the range in ticks over the previous lookback bars found in snapshots. Missing
		/// bars are skipped, not counted as zero, and the result is 0 when none are found.
		/// </summary>
		private double V221AverageSnapshotRange(int barIndex,int lookback)
		{
			if(snapshots==null || base.TickSize<=0) return 0; double sum=0; int n=0;
			for(int i=1;i<=lookback;i++){BarOfSnapshot b; if(snapshots.TryGetValue(barIndex-i,out b) && b!=null){sum+=Math.Max(0,(b.High-b.Low)/base.TickSize);n++;}}
			return n>0?sum/n:0;
		}
		/// <summary>
		/// Same averaging as the range helper, using Buy+Sell volume.
		/// </summary>
		private double V221AverageSnapshotVolume(int barIndex,int lookback)
		{
			if(snapshots==null) return 0; double sum=0; int n=0;
			for(int i=1;i<=lookback;i++){BarOfSnapshot b; if(snapshots.TryGetValue(barIndex-i,out b) && b!=null){sum+=Math.Max(0,b.Buy+b.Sell);n++;}}
			return n>0?sum/n:0;
		}
		/// <summary>
		/// Buy-side evidence adds to raw and sell-side evidence to against. The sources are delta,
		/// candle body, flow, stacked imbalance and tape burst.
		/// </summary>
		private void V221UpdateCanonicalMomentum(BarOfSnapshot snap)
		{
			if(snap==null||unifiedContext==null||base.TickSize<=0)return;
			// Range is floored at 1 tick, so body/range never divides by zero.
			double range=Math.Max(1,(snap.High-snap.Low)/base.TickSize);
			double body=(snap.Close-snap.Open)/base.TickSize;
			double avgRange=V221AverageSnapshotRange(snap.BarIndex,12);
			double avgVol=V221AverageSnapshotVolume(snap.BarIndex,12);
			double vol=Math.Max(0,snap.Buy+snap.Sell);
			// With no history both ratios default to 1, which earns no expansion points.
			double rangeX=avgRange>0?range/avgRange:1;
			double volX=avgVol>0?vol/avgVol:1;
			// Delta quality is capped at 34. A delta of 400 with DeltaMinVolume 100 gives
			// 400/100*12 = 48, capped to 34.
			double deltaQ=Math.Min(34,Math.Abs(snap.Delta)/Math.Max(35,DeltaMinVolume)*12);
			double moveQ=Math.Min(V353SameSideEpisodeTicks,Math.Abs(body)/range*28);
			// Range and volume count only above 0.80 of their averages. A rangeX of 1.5 gives
			// (1.5-0.8)*18 = 12.6 points.
			double expQ=Math.Min(18,Math.Max(0,rangeX-0.80)*18)+Math.Min(12,Math.Max(0,volX-0.80)*10);
			int deltaSide=snap.Delta>0?1:(snap.Delta<0?-1:0);
			int moveSide=body>0?1:(body<0?-1:0);
			int flow=unifiedContext.V132FlowSide;
			double raw=0,against=0;
			if(deltaSide>0)raw+=deltaQ;else if(deltaSide<0)against+=deltaQ;
			if(moveSide>0)raw+=moveQ;else if(moveSide<0)against+=moveQ;
			if(flow>0)raw+=Math.Min(18,unifiedContext.V132FlowScore*.35);else if(flow<0)against+=Math.Min(18,unifiedContext.V132FlowScore*.35);
			if(unifiedContext.V79StackedImbalanceSide>0)raw+=8;else if(unifiedContext.V79StackedImbalanceSide<0)against+=8;
			if(unifiedContext.TapeBurstSide>0)raw+=6;else if(unifiedContext.TapeBurstSide<0)against+=6;
			// When delta and body agree, the expansion points go to that side. When they disagree,
			// up to 16 points from deltaQ*0.55 go to the body's side.
			if(deltaSide!=0&&moveSide!=0&&deltaSide==moveSide){if(deltaSide>0)raw+=expQ;else against+=expQ;}
			else if(deltaSide!=0&&moveSide!=0&&deltaSide!=moveSide){ if(moveSide>0)raw+=Math.Min(16,deltaQ*.55); else against+=Math.Min(16,deltaQ*.55);}
			// A side needs a 10-point lead. Raw 45 against 30 gives side 1, and raw 38 against 30
			// gives side 0.
			int side=raw>=against+10?1:(against>=raw+10?-1:0);
			double score=Math.Min(100,Math.Abs(raw-against)+Math.Min(V410BtMinLots,Math.Max(raw,against)*V410PaceQuietSecFrac));
			string tag=side>0?"MOMENTUM_BUY":(side<0?"MOMENTUM_SELL":"MOMENTUM_BALANCED");
			// A divergence with |delta| at least DeltaMinVolume changes only the tag to
			// AGGRESSION_FAIL; the side stays as computed.
			if(deltaSide!=0&&moveSide!=0&&deltaSide!=moveSide&&Math.Abs(snap.Delta)>=DeltaMinVolume)tag=side>0?"AGGRESSION_FAIL_BUY":(side<0?"AGGRESSION_FAIL_SELL":"AGGRESSION_FAIL_BALANCED");
			unifiedContext.V221MomentumSide=side;unifiedContext.V221MomentumScore=score;unifiedContext.V221MomentumTag=tag;
			unifiedContext.V221RangeExpansion=rangeX;unifiedContext.V221VolumeExpansion=volX;
			// Copies the HTF state alongside momentum so readers of unifiedContext see both
			// together.
			unifiedContext.V221Htf15Ready=v221Htf15Ready;unifiedContext.V221Htf15Side=v221Htf15TrendSide;unifiedContext.V221Htf15Score=v221Htf15TrendScore;unifiedContext.V221Htf15Structure=v221Htf15Structure;
		}

		/// <summary>
		/// Each tick goes into the day, week and month profiles and VWAPs, assigned to the primary
		/// bar found from its time.
		/// </summary>
		private void ProcessTickSeries()
		{
			DateTime tickTime = Times[1][0];
			double tickPrice = Closes[1][0];
			long tickVolume = (long)Math.Max(0, Volumes[1][0]);
			if (tickVolume <= 0 || tickPrice <= 0)
			{
				return;
			}

			int primaryIndex = GetPrimaryBarIndexByTime(tickTime);
			DateTime dayKey = GetDayKey(tickTime);
			DateTime weekKey = GetWeekKey(dayKey);
			DateTime monthKey = GetMonthKey(dayKey);

			// Must run before the Adds, so a period change finalizes the old bucket and the tick
			// lands in the new one.
			EnsureBuckets(dayKey, weekKey, monthKey, primaryIndex);

			int tick = PriceToTickIndex(tickPrice);
			currentDay.Add(tick, tickVolume, primaryIndex);
			currentWeek.Add(tick, tickVolume, primaryIndex);
			currentMonth.Add(tick, tickVolume, primaryIndex);

			AddVwapTick(dayKey, weekKey, monthKey, tickPrice, tickVolume, primaryIndex);
			UpdateNakedTouchesByPrice(tickPrice, primaryIndex);
			// Historical large-volume blocks come from this series only outside tick replay.
			if (State == NinjaTrader.NinjaScript.State.Historical && !AKNIsTickReplayActive() && CustomerShowHistoricalLargeVolumeBlocks) V363ProcessHistoricalTick(primaryIndex, tickTime, tickPrice, tickVolume);
		}

		/// <summary>
		/// Bar mode: the bar's volume is spread over its range, and VWAP takes one GetProfilePrice
		/// weighted by the whole bar volume.
		/// </summary>
		private void ProcessPrimaryBar()
		{
			DateTime barTime = Times[0][0];
			int primaryIndex = CurrentBar;
			DateTime dayKey = GetDayKey(barTime);
			DateTime weekKey = GetWeekKey(dayKey);
			DateTime monthKey = GetMonthKey(dayKey);

			EnsureBuckets(dayKey, weekKey, monthKey, primaryIndex);

			AddBarVolume(currentDay, primaryIndex);
			AddBarVolume(currentWeek, primaryIndex);
			AddBarVolume(currentMonth, primaryIndex);

			double vwapPrice = GetProfilePrice();
			double vwapVolumeForMath = Math.Max(0, Volume[0]);
			AddVwapTick(dayKey, weekKey, monthKey, vwapPrice, vwapVolumeForMath, primaryIndex);

			UpdateDevelopingLevels();
			UpdateNakedTouchesByBar();
			UpdateEdgeStateEngineByBar();
			TrimStorage();
			V364FlushBigTradeParityAudit(false);
		}

		/// <summary>
		/// Each period is handled the same way. A null bucket is created, and a changed key
		/// finalizes the old bucket ending at barIndex-1 before starting a new one. If a new day
		/// starts at bar 500, the old day closes at 499.
		/// </summary>
		private void EnsureBuckets(DateTime dayKey, DateTime weekKey, DateTime monthKey, int barIndex)
		{
			if (currentDay == null)
			{
				currentDay = new ProfileBucket(ProfileKind.Day, dayKey, barIndex);
			}
			else if (currentDay.Key != dayKey)
			{
				FinalizeProfile(currentDay, barIndex - 1);
				currentDay = new ProfileBucket(ProfileKind.Day, dayKey, barIndex);
			}

			if (currentWeek == null)
			{
				currentWeek = new ProfileBucket(ProfileKind.Week, weekKey, barIndex);
			}
			else if (currentWeek.Key != weekKey)
			{
				FinalizeProfile(currentWeek, barIndex - 1);
				currentWeek = new ProfileBucket(ProfileKind.Week, weekKey, barIndex);
			}

			if (currentMonth == null)
			{
				currentMonth = new ProfileBucket(ProfileKind.Month, monthKey, barIndex);
			}
			else if (currentMonth.Key != monthKey)
			{
				FinalizeProfile(currentMonth, barIndex - 1);
				currentMonth = new ProfileBucket(ProfileKind.Month, monthKey, barIndex);
			}
		}

		private void AddVwapTick(DateTime dayKey, DateTime weekKey, DateTime monthKey, double price, double volume, int barIndex)
		{
			// Non-positive volume returns before any VWAP bucket is created or finalized.
			if (volume <= 0)
			{
				return;
			}

			EnsureVwapBucket(ref currentDayVwap, ProfileKind.Day, dayKey, barIndex);
			EnsureVwapBucket(ref currentWeekVwap, ProfileKind.Week, weekKey, barIndex);
			EnsureVwapBucket(ref currentMonthVwap, ProfileKind.Month, monthKey, barIndex);

			currentDayVwap.Add(price, volume, barIndex);
			currentWeekVwap.Add(price, volume, barIndex);
			currentMonthVwap.Add(price, volume, barIndex);
			// Bands and path points are updated only after all three Adds.
			UpdateVwapBucket(currentDayVwap, barIndex);
			UpdateVwapBucket(currentWeekVwap, barIndex);
			UpdateVwapBucket(currentMonthVwap, barIndex);
		}

		private void EnsureVwapBucket(ref VwapBucket bucket, ProfileKind kind, DateTime key, int barIndex)
		{
			if (bucket == null)
			{
				bucket = new VwapBucket(kind, key, barIndex);
			}
			else if (bucket.Key != key)
			{
				// The old bucket is finalized before it is replaced; FinalizeVWAP publishes it
				// only if it has a value.
				FinalizeVWAP(bucket, barIndex - 1);
				bucket = new VwapBucket(kind, key, barIndex);
			}
		}

		private void UpdateVwapBucket(VwapBucket bucket, int barIndex)
		{
			if (bucket == null)
			{
				return;
			}

			bucket.UpdateBands(VWAPSigma1, VWAPSigma2);
			bucket.UpdatePoint(barIndex);
			// Drops the oldest points to keep the last MaxVwapPathPoints; zero or less disables
			// the trim. With a limit of 1000 and 1003 points, the first 3 are removed.
			if (MaxVwapPathPoints > 0 && bucket.Points.Count > MaxVwapPathPoints)
			{
				bucket.Points.RemoveRange(0, bucket.Points.Count - MaxVwapPathPoints);
			}
		}

		private void AddBarVolume(ProfileBucket profile, int barIndex)
		{
			if (profile == null)
			{
				return;
			}

			long volume = (long)Math.Max(0, Volume[0]);
			if (volume <= 0)
			{
				return;
			}

			// AccuracyMode 1 puts all the volume on one price. Other modes spread it evenly over
			// the ticks from low to high, and the remainder goes to the profile price. For
			// example, 10 over 3 ticks gives 3 each plus 1 remainder.
			if (AccuracyMode == 1)
			{
				profile.Add(PriceToTickIndex(GetProfilePrice()), volume, barIndex);
				return;
			}

			int lowTick = PriceToTickIndex(Low[0]);
			int highTick = PriceToTickIndex(High[0]);
			if (highTick < lowTick)
			{
				int tmp = highTick;
				highTick = lowTick;
				lowTick = tmp;
			}

			int ticksCovered = highTick - lowTick + 1;
			if (ticksCovered <= 0 || ticksCovered > Math.Max(20, MaxTicksPerBarDistribution))
			{
				// Very wide/odd candles are still accumulated, but capped to avoid freezing on bad historical data.
				profile.Add(PriceToTickIndex(GetProfilePrice()), volume, barIndex);
				return;
			}

			long baseShare = volume / ticksCovered;
			long remainder = volume - (baseShare * ticksCovered);
			// When volume is smaller than the tick count, such as 2 over 5 ticks, the share is 0
			// and all the volume goes to one tick.
			if (baseShare <= 0)
			{
				profile.Add(PriceToTickIndex(GetProfilePrice()), volume, barIndex);
				return;
			}

			for (int tick = lowTick; tick <= highTick; tick++)
			{
				profile.Add(tick, baseShare, barIndex);
			}

			if (remainder > 0)
			{
				profile.Add(PriceToTickIndex(GetProfilePrice()), remainder, barIndex);
			}
		}

		private void UpdateDevelopingLevels()
		{
			CalculateProfile(currentDay);
			CalculateProfile(currentWeek);
			CalculateProfile(currentMonth);
		}

		/// <summary>
		/// Recomputes the developing POC and value area, with the percentage turned into a
		/// fraction. Migration compares against the last finalized profile of the same kind, and
		/// nodes are detected only when levels exist.
		/// </summary>
		private void CalculateProfile(ProfileBucket profile)
		{
			if (profile == null)
			{
				return;
			}

			profile.Calculate(ValueAreaPercent / 100.0, ValueAreaExpansionMode, PocTieBreakMode);
			if (profile.HasLevels)
			{
				if (profile.Kind == ProfileKind.Day)
				{
					profile.CalculateValueMigration(lastFinalDay);
				}
				else if (profile.Kind == ProfileKind.Week)
				{
					profile.CalculateValueMigration(lastFinalWeek);
				}
				else if (profile.Kind == ProfileKind.Month)
				{
					profile.CalculateValueMigration(lastFinalMonth);
				}

				profile.DetectNodes(NodeMinHVNPercent, NodeMaxLVNPercent, NodeMinSeparationTicks, NodeZoneMergeTicks, MaxNodeZoneWidthTicks, MaxNodesPerProfile, ResolveHVNLVNOverlaps, NodeOverlapConflictTicks);
			}
		}

		private void FinalizeProfile(ProfileBucket profile, int endBar)
		{
			if (profile == null)
			{
				return;
			}

			// EndBar is clamped to StartBar, so a period that starts and ends on one bar keeps End
			// equal to Start.
			profile.EndBar = Math.Max(profile.StartBar, endBar);
			profile.Calculate(ValueAreaPercent / 100.0, ValueAreaExpansionMode, PocTieBreakMode);
			if (!profile.HasLevels)
			{
				return;
			}

			// Migration runs before lastFinal is replaced, so it compares with the previous period
			// rather than with itself.
			if (profile.Kind == ProfileKind.Day)
			{
				profile.CalculateValueMigration(lastFinalDay);
			}
			else if (profile.Kind == ProfileKind.Week)
			{
				profile.CalculateValueMigration(lastFinalWeek);
			}
			else if (profile.Kind == ProfileKind.Month)
			{
				profile.CalculateValueMigration(lastFinalMonth);
			}

			AddFinalLevel(profile, LevelKind.VAH, profile.VahTick);
			AddFinalLevel(profile, LevelKind.VAL, profile.ValTick);
			AddFinalLevel(profile, LevelKind.POC, profile.PocTick);

			if (profile.Kind == ProfileKind.Day)
			{
				lastFinalDay = profile;
			}
			else if (profile.Kind == ProfileKind.Week)
			{
				lastFinalWeek = profile;
			}
			else if (profile.Kind == ProfileKind.Month)
			{
				lastFinalMonth = profile;
			}
		}

		private void AddFinalLevel(ProfileBucket profile, LevelKind level, int tick)
		{
			// int.MinValue marks a missing level, and no render entry is made for it.
			if (profile == null || tick == int.MinValue)
			{
				return;
			}

			RenderLevel rl = new RenderLevel();
			rl.Kind = profile.Kind;
			rl.Level = level;
			rl.SourceKey = profile.Key;
			rl.StartBar = profile.StartBar;
			rl.EndBar = profile.EndBar;
			rl.Price = TickIndexToPrice(tick);
			rl.Label = BuildLevelLabel(profile.Kind, level, rl.Price, false);

			// Two separate objects go into the two lists; their labels differ only in the naked
			// flag passed to BuildLevelLabel.
			finalLevels.Add(rl);

			// Clone for Naked Zones so we do not mutate finalLevels by accident.
			RenderLevel nl = new RenderLevel();
			nl.Kind = rl.Kind;
			nl.Level = rl.Level;
			nl.SourceKey = rl.SourceKey;
			nl.StartBar = rl.StartBar;
			nl.EndBar = rl.EndBar;
			nl.Price = rl.Price;
			nl.Label = BuildLevelLabel(profile.Kind, level, nl.Price, true);
			nakedLevels.Add(nl);
		}

		private void FinalizeVWAP(VwapBucket bucket, int endBar)
		{
			if (bucket == null)
			{
				return;
			}

			// Bands are refreshed after Calculate so the published bands match the final VWAP.
			bucket.EndBar = Math.Max(bucket.StartBar, endBar);
			bucket.Calculate();
			bucket.UpdateBands(VWAPSigma1, VWAPSigma2);
			if (!bucket.HasValue)
			{
				return;
			}

			// The bucket itself is kept, while previous and naked lists each get their own clone
			// of the tick-rounded render values.
			finalizedVwaps.Add(bucket);

			RenderVwap rv = new RenderVwap();
			rv.Kind = bucket.Kind;
			rv.StartBar = bucket.StartBar;
			rv.EndBar = bucket.EndBar;
			rv.Price = Instrument.MasterInstrument.RoundToTickSize(bucket.Vwap);
			rv.Upper1 = Instrument.MasterInstrument.RoundToTickSize(bucket.Upper1);
			rv.Lower1 = Instrument.MasterInstrument.RoundToTickSize(bucket.Lower1);
			rv.Upper2 = Instrument.MasterInstrument.RoundToTickSize(bucket.Upper2);
			rv.Lower2 = Instrument.MasterInstrument.RoundToTickSize(bucket.Lower2);
			rv.Label = BuildVwapLabel(bucket.Kind, rv.Price, true);
			previousVwaps.Add(V222CloneRenderVwap(rv));
			nakedVwaps.Add(V222CloneRenderVwap(rv));
		}
	}
}
