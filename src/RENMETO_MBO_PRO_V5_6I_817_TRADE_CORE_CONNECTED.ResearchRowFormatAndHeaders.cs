/*
 * Builds the research ledger's CSV output: a tag summary of recent bar features, data-readiness
 * labels, a row writer that forces each row to a fixed column count, invariant-culture value
 * formatters, and the header lists for the core and event streams. The header lists set the column
 * order; callers build value lists in that order and pass the expected count to V225WriteRow,
 * which pads or trims mismatched rows and escapes each cell. Schema and write problems feed the
 * shared v225SchemaErrorCount and v225LastReadinessStatus fields, which the flush helper also sets
 * on failure.
 */
#region NinjaTrader default includes

using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;

#endregion

#region STANDALONE NAMESPACES - DO NOT REMOVE

using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript.Indicators;

#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		/// <summary>
		/// Summarises which feature families fired anywhere in the last n bars ending at
		/// snap.BarIndex, reading the per-bar dictionaries v238FeatureByBar and
		/// v221DecisionAuditByBar. For example, with n=3 and BarIndex=10 the loop scans bars 8, 9
		/// and 10; a sweep on bar 9 and an absorption trigger on bar 10 give "SWP+ABS+", returned
		/// as "SWP+ABS".
		/// </summary>
		private string V304SequenceDna(BarOfSnapshot snap, int n)
		{
			// SEQ_NA means no lookup was possible, as distinct from SEQ_NONE, which means the
			// window was scanned and no flag was set.
			if(snap == null || snapshots == null) return "SEQ_NA";
			bool swp=false,fpf=false,tape=false,stacked=false,absl=false;
			// The start is clamped at bar 0 so early bars use a shorter window; n of 0 or less
			// makes the start exceed BarIndex, so the loop does not run and the result is
			// SEQ_NONE.
			for(int k=Math.Max(0,snap.BarIndex-n+1);k<=snap.BarIndex;k++)
			{
				V238ResearchFeatureSnapshot f = null;
				// Bars with no stored snapshot, or a null entry, are skipped rather than treated
				// as errors.
				if(v238FeatureByBar.TryGetValue(k,out f) && f != null)
				{
					// Any non-zero side counts, so long and short events set the same flag.
					if(f.SweepSide != 0) swp=true;
					if(f.V294ExtremeFailureSide != 0) fpf=true;
					// Either a tape handoff or a tape sequence sets the single TAPE flag.
					if(f.V294TapeHandoffSide != 0 || f.V294TapeSequenceSide != 0) tape=true;
					if(f.V294StackedImbalanceSide != 0) stacked=true;
				}
				V221DecisionAudit a = null;
				// Absorption comes from the decision audit dictionary, which is keyed separately,
				// so a bar can have a feature snapshot without an audit entry or the reverse.
				if(v221DecisionAuditByBar.TryGetValue(k,out a) && a != null)
				{
					if(a.AbsorptionTrigger) absl=true;
				}
			}
			// Tags always come out in this fixed order and each appears at most once, so the
			// string shows which families were present in the window, not the order or count of
			// their bars.
			string dna = (swp?"SWP+":"") + (fpf?"FPF+":"") + (tape?"TAPE+":"") + (stacked?"STK+":"") + (absl?"ABS+":"");
			// TrimEnd drops the trailing separator that every tag carries.
			return string.IsNullOrEmpty(dna) ? "SEQ_NONE" : dna.TrimEnd('+');
		}

		// V225 READ_FIRST finalisation helpers. These are additive and never alter
		// trading logic; they make schema and data-readiness explicit in the single ledger.
		private bool V225DomAvailable()
		{
			// Historical processing always reports no depth because the state must be Realtime; in
			// realtime the answer also depends on V355DNativeDepthUsable.
			return State == State.Realtime && V355DNativeDepthUsable();
		}

		/// <summary>
		/// Collects missing inputs in a fixed order and reports READY only when none are missing.
		/// For example, a missing tick series in AccuracyMode 2 plus a pending 15-minute warmup
		/// gives "PARTIAL_TICK+HTF15_WARMUP". Depth only picks between the two READY labels and
		/// never makes the result partial.
		/// </summary>
		private string V225DataQuality()
		{
			List<string> missing=new List<string>();
			// The tick series counts as missing only when AccuracyMode is 2; in other modes its
			// absence is not reported.
			if(!hasTickSeries && AccuracyMode == 2) missing.Add("TICK");
			// Volumetric data is required only when native volumetric history is switched on.
			if(UseNativeVolumetricHistory && !hasVolumetric) missing.Add("VOLUMETRIC");
			if(!v221Htf15Ready) missing.Add("HTF15_WARMUP");
			// A null month profile or one without levels is reported the same way, and the VWAP
			// check below follows the same rule.
			if(currentMonth == null || !currentMonth.HasLevels) missing.Add("M_PROFILE");
			if(currentMonthVwap == null || !currentMonthVwap.HasValue) missing.Add("M_VWAP");
			if(missing.Count == 0)
			{
				return V225DomAvailable() ? "READY_CORE_DEPTH" : "READY_CORE_NO_DEPTH";
			}
			return "PARTIAL_" + string.Join("+", missing.ToArray());
		}

		/// <summary>
		/// Flushes all writers and records whether that worked; a successful flush leaves
		/// v225LastReadinessStatus as it was, so an earlier status stays visible.
		/// </summary>
		private void V225FlushProfessionalResearch()
		{
			v226WriterFlushSuccess=V227FlushAllWriters();
			if(!v226WriterFlushSuccess) v225LastReadinessStatus="WRITER_FLUSH_ERROR";
		}

		/// <summary>
		/// Writes one CSV line whose column count always equals expectedCount. A null writer or
		/// value list, or a resume suppression, skips the row with no count or status change. The
		/// caller's list is modified in place when its length is wrong.
		/// </summary>
		private void V225WriteRow(System.IO.StreamWriter writer,List<string> values,int expectedCount,string streamName)
		{
			if(writer == null || values == null) return;
			if(V286SuppressRowForResume()) return;
			try
			{
				if(values.Count != expectedCount)
				{
					// One error is counted per row, however many columns are missing or extra.
					v225SchemaErrorCount++;
					while(values.Count < expectedCount) values.Add("SCHEMA_MISSING");
					// Long rows lose their trailing values: with expectedCount 5 and 7 values, the
					// items at indexes 5 and 6 are removed.
					if(values.Count > expectedCount) values.RemoveRange(expectedCount,values.Count - expectedCount);
					v225LastReadinessStatus="SCHEMA_ERROR_" + streamName;
				}
				// The buffer capacity is an estimate of about 12 characters per cell with a floor
				// of 256, which only reduces regrowth.
				System.Text.StringBuilder sb=new System.Text.StringBuilder(Math.Max(256,values.Count*12));
				for(int i=0;i<values.Count;i++)
				{
					if(i>0) sb.Append(',');
					// Every cell goes through CsvSafe, so separator handling is left to that
					// helper rather than to the formatters.
					sb.Append(CsvSafe(values[i]));
				}
				writer.WriteLine(sb.ToString());
			}
			catch(Exception ex)
			{
				// A failed write is counted with schema errors and recorded as a module error; the
				// exception is not rethrown and the row is not retried, so processing continues.
				v225SchemaErrorCount++;
				v225LastReadinessStatus="WRITE_ERROR_" + streamName + "_" + ex.GetType().Name;
				V237RecordModuleError("V225_" + streamName + "_WRITE",ex);
			}
		}

		/// <summary>
		/// NaN and infinities become NA; other values keep up to four decimals with trailing zeros
		/// dropped, so 1.23456 gives "1.2346", 2.5 gives "2.5" and 3.0 gives "3". Invariant culture
		/// keeps the decimal point a period in any locale.
		/// </summary>
		private string V225F(double value) { return double.IsNaN(value) || double.IsInfinity(value) ? "NA" : value.ToString("0.####",System.Globalization.CultureInfo.InvariantCulture); }
		private string V225I(int value) { return value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
		private string V225L(long value) { return value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
		/// <summary>
		/// Booleans are written as 1 and 0 so that the columns are numeric.
		/// </summary>
		private string V225B(bool value) { return value ? "1" : "0"; }
		/// <summary>
		/// DateTime.MinValue marks an unset time and is written as NA.
		/// </summary>
		private string V225T(DateTime value) { return value==DateTime.MinValue ? "NA" : value.ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture); }
		/// <summary>
		/// The value is first mapped to its trading day through GetDayKey and then printed as a
		/// date only, so this can differ from the calendar date in the Time column.
		/// </summary>
		private string V225D(DateTime value) { return value==DateTime.MinValue ? "NA" : GetDayKey(value).ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture); }

		/// <summary>
		/// Defines the core stream's column order. V225WriteRow checks only the count, so a value
		/// list that has the right length but a different order is written without any error being
		/// counted.
		/// </summary>
		private List<string> V225CoreHeader()
		{
			var h=new List<string>{"SchemaVersion","RunId","Instrument","PrimaryPeriod","RuntimeState","Time","TradingDay","BarIndex","Open","High","Low","Close","Volume","BuyVolume","SellVolume","BarDelta","AbsDelta","CumDelta","SessionCumDelta","TickSeriesReady","VolumetricReady","HTF15Ready","DepthAvailable","DataQuality","D_POC","D_VAH","D_VAL","W_POC","W_VAH","W_VAL","M_POC","M_VAH","M_VAL","D_VWAP","D_U1","D_L1","W_VWAP","W_U1","W_L1","M_VWAP","M_U1","M_L1","EdgeTag","EdgePrice","EdgeDistanceTicks","EdgeScore","EdgeCluster","EdgeQuality","EdgeIsNaked","FirstTouch","LocationClass","LocationSide","LocationPass","FlowSide","FlowScore","MomentumSide","MomentumScore","MomentumTag","RangeExpansion","VolumeExpansion","HTF15Side","HTF15Score","HTF15Structure","StructureState","StructureEvent","ThreeDriveState","ThreeDriveDirection","ThreeDrivePRZ","ThreeDriveConfirmed","ThreeDriveFirstTouch","ThreeDriveRetest","TimePhase","TimeEquilibrium","TimeScore","AuctionRegime","AcceptanceState","InventoryState","InitiativeState","TradeBias","DayValueMigration","WeekValueMigration","MonthValueMigration","EdgeTouches","EdgeFreshness","EdgeAverageReactionTicks","EdgeMaxReactionTicks","DeltaEfficiency","AggressionFailureScore","AggressionFailureSide","VolumeImpactTag","VolumeImpactScore","VolumeImpactDirection","BTSequenceState","BTSequenceScore","BTSequenceSide","BTSequenceVolume","AbsSequenceState","AbsSequenceScore","AbsSequenceSide","LiquidityTrapState","LiquidityTrapScore","LiquidityTrapSide","AuctionRotationState","AuctionRotationScore","AuctionRotationSide","SweepTrigger","SweepSide","SweepScore","SweepAgeBars","RejectionTrigger","RejectionSide","RejectionScore","RejectionAgeBars","AbsorptionTrigger","AbsorptionSide","AbsorptionScore","AbsorptionAgeBars","AcceptanceTrigger","AcceptanceSide","AcceptanceScore","AcceptanceAgeBars","AcceptanceTag","BigTradeTrigger","BigTradeSide","BigTradeVolume","BigTradePrice","BigTradeSource","BigTradeAgeBars","DeltaLadderSide","DeltaLadderTag","ImbalanceSide","ImbalanceLevels","TapeBurstSide","TapeBurstTag","IcebergSide","IcebergScore","IcebergTag","DOMBidVolume","DOMAskVolume","BookImbalance","BidWallPrice","BidWallVolume","BidWallQuality","AskWallPrice","AskWallVolume","AskWallQuality","DepthEventCount","LegacySetupHint","LegacySetupScoreHint","LegacySetupGradeHint","CandidateSide","CandidateScore","EventCount","FreshTriggerCount","Decision","DecisionSetup","DecisionReason","EventPass","StructurePass","MomentumPass","HTFPass","CooldownPass","RetestState","RetestArmActive","RetestArmSide","RetestArmSetup","RetestAgeBars","RetestEdgePrice","RetestTouched","RetestConfirmBar","RetestTouchBar","RetestTouchAgeBars","RetestTouchCount","RetestBestPenetrationTicks","RetestExpireBar","FrozenAvailable","FrozenSetup","FrozenSide","FrozenScore","FrozenEdgeTag","FrozenEdgePrice","FrozenTriggerBar","FrozenConfirmBar","SignalEventType","SignalId","SignalSetup","SignalSide","SignalEntryPrice","SignalExitStatus","SignalGrossR","SignalNetR","RenderErrorTotal","RenderErrorLayer","ManagedEdgeVersion","OrderBookSnapshotVersion","V237FootprintSource","V237FootprintQuality","V237FootprintExact","V237FootprintSourceBar","V237ModuleErrorCount","V237LastModuleError","V237DeltaLadderSide","V237DeltaLadderLevels","V237DeltaLadderVolume","V237DeltaLadderStartPrice","V237DeltaLadderEndPrice","V237DeltaLadderScore","V237DeltaLadderTag","V237DiagonalImbalanceSide","V237DiagonalImbalanceLevels","V237DiagonalImbalanceVolume","V237DiagonalImbalanceStartPrice","V237DiagonalImbalanceEndPrice","V237DiagonalImbalanceScore","V237DiagonalImbalanceTag","V237TapeSweepSide","V237TapeSweepLevels","V237TapeSweepVolume","V237TapeSweepStartPrice","V237TapeSweepEndPrice","V237TapeSweepDurationMs","V237TapeSweepScore","V237TapeSweepSource","V237TapeSweepQuality","V237TapeSweepTag","V237IcebergClass","V237IcebergQuality","V237IcebergIsProxy","V237IcebergConsumedVolume","V237IcebergDisplayedVolume","V237IcebergReloadCount","V237BigTradeTruth","V237BigTradeQuality","V237BigTradeIsProxy","V237LargeVapNodeSide","V237LargeVapNodePrice","V237LargeVapNodeVolume","V237LargeVapNodeScore","V237LargeVapNodeTag","V237DomBuy250","V237DomSell250","V237DomBuy1S","V237DomSell1S","V237DomBuy3S","V237DomSell3S","V237DomFlowSide","V237DomFlowScore","V237DomFlowQuality","V237DomFlowTag","V237UnfinishedAuctionSide","V237UnfinishedAuctionPrice","V237UnfinishedAuctionTag","V237ExhaustionSide","V237ExhaustionPrice","V237ExhaustionScore","V237ExhaustionTag","V237DeltaPocShiftSide","V237DeltaPocPrice","V237DeltaPocShiftTicks","V237DeltaPocTag","V237TrapSide","V237TrapScore","V237TrapTag"};
			// The V238 feature columns are appended after every fixed core column, so core column
			// positions do not depend on that block.
			h.AddRange(V238ResearchFeatureHeader("V238"));
			return h;
		}

		/// <summary>
		/// Column order for the event stream; it does not include the V238 feature block that the
		/// core header appends.
		/// </summary>
		private List<string> V225EventHeader()
		{
			return new List<string>{"SchemaVersion","RunId","EventKey","Time","TradingDay","BarIndex","EventType","Side","Score","Price","Volume","Source","EdgeTag","EdgePrice","EdgeDistanceTicks","EdgeScore","EdgeCluster","FirstTouch","LocationClass","BarDelta","CumDelta","SessionCumDelta","FlowSide","FlowScore","MomentumSide","MomentumScore","MomentumTag","HTF15Side","HTF15Score","HTF15Structure","StructureState","StructureEvent","ThreeDriveState","ThreeDrivePRZ","TimePhase","TimeScore","DepthAvailable","DataQuality","RawSetupFamily","Decision","DecisionReason","EventSourceQuality","EventIsProxy","DetectedByV239","ResearchEligibleV239","ChartEligibleV239","EventRawValueV239","DetectionThresholdV239","ResearchThresholdV239","ChartThresholdV239","FootprintQuality","ModuleErrorCount","LastModuleError"};
		}

		/// <summary>
		/// Returns the feature column names with every name prefixed; a null or empty prefix falls
		/// back to "V238". Values for these columns have to be produced in the same order, since
		/// only the total count is checked when writing.
		/// </summary>
		private List<string> V238ResearchFeatureHeader(string prefix)
		{
			string p = string.IsNullOrEmpty(prefix) ? "V238" : prefix;
			// With prefix "V238" the first names are "V238SetupSide" and "V238SetupFamily", and
			// the grouped fields further down carry both parts, such as "V238V252Tenkan".
			return new List<string>{p+"SetupSide",p+"SetupFamily",p+"SetupCode",p+"SetupScore",p+"SetupReason",p+"SetupChartConfirmed",p+"SetupLane",p+"SetupConfirmation",p+"SetupOptionCount",p+"SetupAlternatives",p+"DominantEventSide",p+"DominantEventScore",p+"DominantEventCode",p+"EpisodeKey",p+"EpisodeAgeBars",p+"AlignedEventCount",p+"AlignedTrueEventCount",p+"AlignedProxyEventCount",p+"AlignedSourceQuality",p+"TrueEventCount",p+"ProxyEventCount",p+"EventStack",p+"SourceQuality",p+"FootprintSource",p+"FootprintQuality",p+"FootprintExact",p+"RejectionSide",p+"RejectionPrice",p+"RejectionScore",p+"RejectionTag",p+"RejectionQuality",p+"SweepSide",p+"SweepPrice",p+"SweepScore",p+"SweepTag",p+"SweepQuality",p+"ResearchEligibleEventCount",p+"ChartEligibleEventCount",p+"ResearchEligibleEvents",p+"ChartEligibleEvents",p+"DeltaBarSide",p+"DeltaBarValue",p+"DeltaBarScore",p+"DeltaBarQuality",p+"DeltaBarTag",p+"AbsorptionSide",p+"AbsorptionPrice",p+"AbsorptionScore",p+"AbsorptionTag",p+"AbsorptionQuality",p+"AbsorptionIsProxy",p+"AggressionFailureSide",p+"AggressionFailureScore",p+"DeltaEfficiency",p+"AggressionFailureTag",p+"AggressionFailureQuality",p+"PullStackSide",p+"PullStackScore",p+"PullStackStackVolume",p+"PullStackPullVolume",p+"PullStackTag",p+"PullStackQuality",p+"PullStackIsProxy",p+"CvdDivergenceSide",p+"CvdDivergenceScore",p+"CvdDivergenceTag",p+"CvdDivergenceQuality",p+"LiquidityVacuumSide",p+"LiquidityVacuumScore",p+"LiquidityVacuumTag",p+"LiquidityVacuumQuality",p+"LiquidityVacuumIsProxy",p+"MarketSpeedScore",p+"MarketSpeedPrints",p+"MarketSpeedVolume",p+"MarketSpeedTag",p+"MarketSpeedQuality",p+"DeltaLadderSide",p+"DeltaLadderLevels",p+"DeltaLadderVolume",p+"DeltaLadderStartPrice",p+"DeltaLadderEndPrice",p+"DeltaLadderScore",p+"DeltaLadderTag",p+"DiagonalSide",p+"DiagonalLevels",p+"DiagonalVolume",p+"DiagonalStartPrice",p+"DiagonalEndPrice",p+"DiagonalScore",p+"DiagonalTag",p+"TapeSweepSide",p+"TapeSweepLevels",p+"TapeSweepVolume",p+"TapeSweepStartPrice",p+"TapeSweepEndPrice",p+"TapeSweepDurationMs",p+"TapeSweepScore",p+"TapeSweepSource",p+"TapeSweepQuality",p+"TapeSweepTag",p+"IcebergSide",p+"IcebergPrice",p+"IcebergScore",p+"IcebergClass",p+"IcebergQuality",p+"IcebergIsProxy",p+"IcebergConsumedVolume",p+"IcebergDisplayedVolume",p+"IcebergReloadCount",p+"BigTradeSide",p+"BigTradeVolume",p+"BigTradePrice",p+"BigTradeTruth",p+"BigTradeQuality",p+"BigTradeIsProxy",p+"LargeVapSide",p+"LargeVapPrice",p+"LargeVapVolume",p+"LargeVapScore",p+"LargeVapTag",p+"DomFlowSide",p+"DomFlowScore",p+"DomFlowQuality",p+"DomFlowTag",p+"DomBuy250Ms",p+"DomSell250Ms",p+"DomBuy1S",p+"DomSell1S",p+"DomBuy3S",p+"DomSell3S",p+"UnfinishedAuctionSide",p+"UnfinishedAuctionPrice",p+"UnfinishedAuctionScore",p+"UnfinishedAuctionTag",p+"ExhaustionSide",p+"ExhaustionPrice",p+"ExhaustionScore",p+"ExhaustionTag",p+"DeltaPocSide",p+"DeltaPocPrice",p+"DeltaPocShiftTicks",p+"DeltaPocTag",p+"TrapSide",p+"TrapScore",p+"TrapTag",p+"ConfluenceSide",p+"ConfluenceScore",p+"ConfluenceLayers",p+"ConfluenceAgreeingTrueEvents",p+"ConfluenceTag",p+"ConfluenceKind",p+"ConfluenceRegime",p+"ConfluenceRegimeMatch",p+"ConfluenceAtEdge",p+"ConfluenceCanonicalFirstTouch",p+"ConfluenceClusterAligned",p+"ConfluenceEligible",
				// ------- v252 strategy layer (already populated by V252 module) -------
				p+"V252IauReady",
				p+"V252Tenkan",p+"V252Kijun",p+"V252SpanA",p+"V252SpanB",
				p+"V252CloudSide",p+"V252CloudThicknessTicks",
				p+"V252TkCrossSide",p+"V252TkCrossAge",p+"V252PerfectCross",p+"V252EqualCross",
				p+"V252CloudSwitchSide",p+"V252CloudSwitchAge",
				p+"V252KijunFlatAge",p+"V252SpanBFlatAge",
				p+"V252Box9High",p+"V252Box9Low",p+"V252Box9Mid",
				p+"V252Box26High",p+"V252Box26Low",p+"V252Box26Mid",
				p+"V252Box52High",p+"V252Box52Low",p+"V252Box52Mid",
				p+"V252Box78High",p+"V252Box78Low",p+"V252Box78Mid",
				p+"V252Box52WidthTicks",p+"V252Box52AtrRatio",
				p+"V252Couple926Side",p+"V252Couple2652Side",
				p+"V252PressureSide",p+"V252PressureStrength",p+"V252PressureAgreement",
				p+"V252NearestLevelId",p+"V252NearestLevelType",p+"V252NearestLevelPrice",
				p+"V252NearestLevelDistanceTicks",p+"V252NearestLevelState",p+"V252NearestLevelAge",
				p+"V252NearestLevelTouches",p+"V252NearestLevelFirstTouch",p+"V252NearestLevelReactionSide",
				p+"V252NearestAnchorId",p+"V252NearestAnchorSource",p+"V252NearestAnchorSide",p+"V252NearestAnchorAge",
				p+"V252TimeWindow",p+"V252T26Window",p+"V252T52Window",
				p+"V252NStructureSide",p+"V252NStructureScore",p+"V252NStructureAge",p+"V252NStructureTag",
				p+"V252NPhase",
				p+"V252OfiProxy",p+"V252OfiEma",p+"V252OfiSource",
				p+"V252OfiBreakoutSide",p+"V252OfiBreakoutScore",
				p+"V252OpeningRangeHigh",p+"V252OpeningRangeLow",p+"V252OpeningRangeReady",
				p+"V252Vwap2ReversionSide",p+"V252Vwap2ReversionScore",p+"V252Vwap2FirstTouch",
				p+"V252BreakRetestSide",p+"V252BreakRetestScore",
				p+"V252OpeningDriveSide",p+"V252OpeningDriveScore",
				p+"V252LvnContinuationSide",p+"V252LvnContinuationScore",
				p+"V252StackedImbalanceSide",p+"V252StackedImbalanceScore",
				p+"V252NyFailedAuctionSide",p+"V252NyFailedAuctionScore",
				p+"V252StrategyCount",p+"V252StrategyTags",
				// ------- v257 structure / SMC layer -------
				p+"V257Ready",
				p+"V257InternalStructureSide",p+"V257InternalStructureEvent",p+"V257InternalStructureScore",
				p+"V257StructureBias",p+"V257StructureSide",p+"V257StructureEvent",p+"V257StructureVariant",p+"V257StructureScore",
				p+"V257ProtectedHigh",p+"V257ProtectedLow",
				p+"V257StructureSweepSide",p+"V257StructureSweepPrice",p+"V257StructureSweepSource",
				p+"V257DisplacementSide",p+"V257DisplacementScore",
				p+"V257BreakRetestSide",p+"V257NewSwingConfirmed",p+"V257LiquiditySweepSide",
				p+"V257NearestPoolId",p+"V257NearestPoolType",p+"V257NearestPoolPrice",p+"V257NearestPoolDistanceTicks",
				p+"V257NearestPoolState",p+"V257NearestPoolFirstTouch",
				p+"V257NearestFvgId",p+"V257NearestFvgSide",p+"V257NearestFvgLow",p+"V257NearestFvgHigh",
				p+"V257NearestFvgDistanceTicks",p+"V257NearestFvgState",p+"V257NearestFvgFirstTouch",p+"V257NearestFvgOverlap",
				p+"V257NearestObId",p+"V257NearestObSide",p+"V257NearestObLow",p+"V257NearestObHigh",
				p+"V257NearestObDistanceTicks",p+"V257NearestObState",p+"V257NearestObFirstTouch",p+"V257NearestObOverlap",
				p+"V257TrendlineSide",p+"V257TrendlineState",p+"V257TrendlinePrice",p+"V257TrendlineDistanceTicks",
				p+"V257ChannelState",p+"V257ChannelPosition",p+"V257ChannelWidthTicks",
				p+"V257NearestMidasId",p+"V257NearestMidasSource",p+"V257NearestMidasSide",p+"V257NearestMidasVwap",
				p+"V257NearestMidasDistanceTicks",p+"V257NearestMidasState",p+"V257NearestMidasFirstTouch",
				p+"V257MidasClusterCount",p+"V257VwapDayType",p+"V257VwapDayTypeScore",p+"V257VwapSlopeTicksPerBar",
				p+"V257VwapCrossCount",
				p+"V257SetupTags",
				// ------- v262 AuctionMemory + cluster + path + lifecycle (already populated) -------
				p+"V262AuctionMemoryReady",p+"V262QuarterDecisionEligible",p+"V262YtdDecisionEligible",
				p+"V262PriorYearDecisionEligible",p+"V262MacroExcludedLevelCount",
				p+"V262ClusterPrice",p+"V262ClusterRawStrength",
				p+"V263ClusterPopulationPercentile",p+"V263ClusterDominantHistoryPercentile",p+"V263ClusterWithinBarRank",p+"V263ClusterDominanceMarginVsSecond",
				p+"V262ClusterPercentile",p+"V262ClusterAuthority",p+"V262ClusterFamilyCount",p+"V262ClusterHorizonCount",p+"V262ClusterRole",
				p+"V262LongClearPathTicks",p+"V262LongObstacleCount",p+"V262LongObstacleStrength",p+"V262LongCorridorTicks",p+"V262LongPathTag",
				p+"V262ShortClearPathTicks",p+"V262ShortObstacleCount",p+"V262ShortObstacleStrength",p+"V262ShortCorridorTicks",p+"V262ShortPathTag",
				p+"V262AcceptanceState",
				p+"V262RotationLifecycleState",p+"V262RotationLifecycleSide",p+"V262RotationLifecycleAgeBars",
				// V263 production completion fields must appear exactly where the CSV writer emits them.
				p+"V263SequenceTag",p+"V263SequenceSide",p+"V263SequenceScore",
				p+"V263LastResponseEventCode",p+"V263LastResponseSide",p+"V263LastResponseAgeBars",p+"V263LastResponseState",p+"V263LastResponseDeficitTicks",
				p+"V263SurpriseState",
				p+"V263TrapTag",p+"V263TrapSide",p+"V263TrapConfirmed",p+"V263TrapConfirmDelayBars",p+"V263TrapMoveBeforeConfirmationTicks",
				p+"V263EdgeDecayTag",
				p+"V263ExecutionQualityTag",
				p+"V263DataConfidenceScore",p+"V263DataQualityTag",
				p+"V294FpQualitySide",p+"V294FpQualityScore",p+"V294FpQualityTag",p+"V294MaxRowDelta",p+"V294MaxRowDeltaPrice",p+"V294MaxRowDeltaPct",p+"V294ExtremeRowDeltaPct",p+"V294ExtremeFailureSide",p+"V294ExtremeFailureScore",p+"V294ExtremeFailureTag",p+"V294StackedImbalanceSide",p+"V294StackedImbalanceLevels",p+"V294StackedImbalanceScore",p+"V294StackedImbalanceTag",p+"V294TapeSequenceSide",p+"V294TapeSequenceScore",p+"V294TapeSequenceTag",p+"V294TapeSequenceVolume",p+"V294TapeSequenceBlocks",p+"V294TapeAvgTradeSizeProxy",p+"V294TapeHandoffSide",p+"V294TapeQuality",p+"V294AuctionSide",p+"V294AuctionScore",p+"V294AuctionTag",p+"V294InitialBalanceHigh",p+"V294InitialBalanceLow",p+"V294InitialBalanceMid",p+"V294InitialBalanceReady",p+"V294AuctionDayType",p+"V294AuctionQuality"
			};
		}
	}
}
