/*
 * Runs the indicator through the NinjaTrader state lifecycle. SetDefaults assigns the input
 * defaults and the fifteen VWAP plots. Configure adds the extra data series and records their
 * indexes in fields. DataLoaded rebuilds per-run state, fonts and caches. Transition closes out
 * historical work before real-time, and Terminated tears everything down in labelled groups. Every
 * call first passes the state to V400OnStateChange and a guarded V410 extension, and resources
 * created in DataLoaded, such as textFormat, the MBO module and the managed draw tags, are
 * released again in the Terminated branch.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.BarsTypes;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		#region V400 historical loading, state cleanup, and MBO lifecycle

		/// <summary>
		/// NinjaTrader calls this once per state change. Terminated and Transition are handled by
		/// two separate if blocks, and SetDefaults, Configure and DataLoaded by an if/else chain
		/// below them. A call therefore runs at most one of these branches, since State holds a
		/// single value, and Terminated returns early.
		/// </summary>
		protected override void OnStateChange()
		{
			// V400OnStateChange sees every state before anything else here. In SetDefaults, any
			// input it assigns can be overwritten by the literal assignments that follow.
			V400OnStateChange();
			// An exception from the V410 extension is counted through V410CountError and
			// swallowed, so the handling below still runs for this state. V400OnStateChange on the
			// line above has no such guard, so an exception there ends the call.
			try { V410OnStateChangeExt(); } catch (Exception v410StateEx) { V410CountError(6, v410StateEx); }
			if (State == State.Terminated)
			{
				// Set before any cleanup group runs. DataLoaded sets it back to false, so an
				// instance that loads again does not start out flagged as terminating.
				v53Terminating = true;
				// Each teardown step runs inside V53SafeCleanup under its own label, in a fixed
				// order. Pending unknown-side prints from the historical and live streams are
				// flushed with their last known side before the big-trade audit group finalizes
				// and writes its states.
				V53SafeCleanup(
					"HIST_UNKNOWN",
					delegate
					{
						V365FlushHistoricalPendingUnknown(v363HistoricalLastSide, "TERMINATED");
					});
				V53SafeCleanup(
					"LIVE_UNKNOWN",
					delegate
					{
						// The live pending print bucket is flushed with liveLastSide, the same way
						// the historical bucket above uses v363HistoricalLastSide.
						V365FlushLivePendingUnknown(liveLastSide, "TERMINATED");
					});
				V53SafeCleanup(
					"BT_AUDIT",
					delegate
					{
						// Every open audit state is finalized before the flush. The flush is
						// called with true here, while Transition calls it with false.
						V364FinalizeAllBigTradeAuditStates("TERMINATED");
						V364FlushBigTradeParityAudit(true);
					});
				// The live-forward research output and the determinism writer close before the MBO
				// shutdown and before the outcome group below.
				V53SafeCleanup(
					"RESEARCH_CLOSE",
					delegate
					{
						V287CloseLiveForwardResearch("TERMINATED");
						V356GCloseDeterminismWriter();
					});
				// Counterpart of V281MboInitialize, which DataLoaded calls when the run starts.
				V53SafeCleanup("MBO_SHUTDOWN", delegate { V281MboShutdown(); });
				V53SafeCleanup(
					"OUTCOME_CLOSE",
					delegate
					{
						// Outcome logs are flushed with true and the research run finalized. If
						// v226RunComplete is still false after that, an emergency partial state
						// tagged TERMINATED_PRE_FINALIZE is written, so an unfinished run still
						// leaves a record.
						V135FlushOutcomeLogs(true);
						V227FinalizeResearchRun("TERMINATED");
						if (!v226RunComplete)
							V286WriteEmergencyPartialState("TERMINATED_PRE_FINALIZE");
					});
				V53SafeCleanup(
					"WRITERS_CLOSE",
					delegate
					{
						// The four research and audit writers close only after the outcome group,
						// so they are still open while that group runs.
						CloseV75ResearchLog();
						CloseAKVNextResearchLog();
						CloseAKNativeExAuditLog();
						CloseAKQuoteImpactAuditLog();
					});
				V53SafeCleanup(
					"MODULE_TERMINATE",
					delegate
					{
						// The two module teardowns run after all logging groups have closed.
						V324Terminate();
						V322ObTerminate();
					});
				V53SafeCleanup(
					"DX_BASE",
					delegate
					{
						// textFormat is created in DataLoaded, and NinjaTrader can terminate an
						// instance that never reached DataLoaded, hence the null checks. Setting
						// the fields to null afterwards stops a second Dispose on a later pass.
						if (textFormat != null)
						{
							textFormat.Dispose();
							textFormat = null;
						}
						if (dashStroke != null)
						{
							dashStroke.Dispose();
							dashStroke = null;
						}
						// Further DirectX caches are released after the two base resources above.
						V53DisposeDxCaches();
					});
				V53SafeCleanup(
					"DRAW_OBJECTS",
					delegate
					{
						// Remove every managed chart object on unload.
						foreach (string drawTag in v223ManagedEdgeTags.ToList())
						{
							// The loop walks a ToList snapshot of the tags, so it never enumerates
							// the set while drawings are removed. The set is then cleared, and
							// DataLoaded clears it again at the next load.
							RemoveDrawObject(drawTag);
						}
						v223ManagedEdgeTags.Clear();
					});
				// Returning here keeps a terminating instance out of the Transition block and out
				// of the SetDefaults/Configure/DataLoaded chain.
				return;
			}

			// Entered once when historical processing ends and real-time processing begins.
			if (State == State.Transition)
			{
				// The order matches termination: pending unknown historical prints are flushed
				// first, then audit states are finalized and flushed with false, all before the
				// research finalize below.
				V365FlushHistoricalPendingUnknown(v363HistoricalLastSide, "TRANSITION");
				V364FinalizeAllBigTradeAuditStates("HISTORICAL_TRANSITION");
				V364FlushBigTradeParityAudit(false);
				// A-K Native EX2: emit the last historical geometry bar after History, even
				// when no real-time bar arrives.
				AKNFlushLastHistoricalTickReplayBar();
				// Only in research mode and only while v226ResearchFinalized is false. A
				// checkpoint is written first, then outcome logs are flushed, the run is finalized
				// and the four writers are closed, the same steps Terminated performs later.
				if (EnableResearchMode && !v226ResearchFinalized)
				{
					// Preserve the learned state before the historical continuity reset below.
					V286WriteCheckpoint("HISTORICAL_COMPLETE_PRE_FINALIZE", true);
					V135FlushOutcomeLogs(true);
					V227FinalizeResearchRun("HISTORICAL_COMPLETE");
					CloseV75ResearchLog();
					CloseAKVNextResearchLog();
					CloseAKNativeExAuditLog();
					CloseAKQuoteImpactAuditLog();
				}
				// Outside research mode, the historical production markers are replayed only when
				// at least one of the two V281 marker options is on. With the SetDefaults values
				// (best validated markers true, pending ready false), the replay runs.
				if (!EnableResearchMode && (V281ShowBestValidatedEntryMarkers || V281ShowPendingReadyMarkers))
					V237ReplayHistoricalProductionMarkers();
				// These resets run after the checkpoint and the marker replay, so real-time
				// processing starts from cleared force-control, adaptive OFI and native depth
				// state.
				V354ResetForceControlMemory();
				// MinValue lies before any real trading day, so the first real-time day can never
				// equal the stored value.
				v354LastForceTradingDay = DateTime.MinValue;
				V355DResetAdaptiveOfiState(false);
				V355DResetNativeDepthState("TRANSITION_TO_REALTIME");
			}

			// Every input default is assigned here. The three preset calls at the end of the block
			// run after all the literals, so for any input they set, their value is the one that
			// remains.
			if (State == State.SetDefaults)
			{
				Name										= "AK FlowBook for NinjaTrader 8.1";
				// Empty by default; DataLoaded passes this key to RenmeToLicense.Start.
				AkLicenceKey									= string.Empty;
				Description									= "AK FlowBook: order-by-order (MBO) book, icebergs, two big-trade models, delta and order-flow events on one map of important levels. Indicator only, places no orders. Full order-by-order (MBO) on NinjaTrader 8.1 with Rithmic; on NinjaTrader 8.0 it runs without MBO (Level 2). vendor.example";
				// OnEachTick makes NinjaTrader call the bar update for every incoming tick, not
				// once per closed bar.
				Calculate									= Calculate.OnEachTick;
				IsOverlay									= true;
				DrawOnPricePanel							= true;
				DisplayInDataBox							= false;
				PaintPriceMarkers							= false;
				// With suspension off, NinjaTrader keeps processing data while the chart is not
				// visible, so live state does not fall behind.
				IsSuspendedWhileInactive					= false;
				// NinjaTrader draws no plot values until 5 bars have loaded.
				BarsRequiredToPlot							= 5;

				// Customer-facing settings are intentionally limited to actionable
				// information. The many research, audit, annotation and legacy render
				// parameters remain configured internally so the signal logic is unchanged.
				CustomerSignalSensitivity                   = 1; // 0 Conservative,1 Balanced,2 Responsive
				// Customer-facing defaults follow. Several of them are read again in this block,
				// for example ShowVWAPBands2 further down combines two of these values.
				CustomerShowEliteSetups                     = false;
				CustomerShowImportantEvents                 = true;
				CustomerEventDetailMode                     = 1; // 0 Primary, 1 Context, 2 Deep
				CustomerShowDelta                           = true;
				CustomerShowMboFlowBook                     = true;
				CustomerShowProfileLevels                   = true;
				CustomerShowVwapLevels                      = true;
				CustomerShowLevelLabels                     = true;
				CustomerShowPreviousDayProfileLevels        = true;
				CustomerShowSecondPreviousDayProfileLevels  = true;
				CustomerShowMtfOrderBlocks                  = false;
				CustomerEnableDeltaAlert                    = true;
				// Big-trade defaults: a 20-lot minimum, a 500 ms merge window, at most 8 blocks
				// per bar and a 3000 ms parent window.
				CustomerBigTradeMinimumLots                 = 20;
				CustomerBigTradeDisplayMode                 = 3; // Both merged and individual blocks
				CustomerBigTradeMergeWindowMs               = 500;
				CustomerBigTradeMaxBlocksPerBar             = 8;
				CustomerBigTradeShowPriceLine               = true;
				CustomerShowHistoricalLargeVolumeBlocks     = true;
				// Historical big-trade blocks cover 30 days, the same span as
				// CustomerRenderRecentDays below.
				CustomerHistoricalBigTradeDays              = 30;
				CustomerBigTradeParentWindowMs              = 3000;
				CustomerBigTradeShowChildPrints             = false;
				CustomerHistoricalBigTradeUseVapFallback    = false;
				CustomerSmartBigTradeShowCandleMarker       = true;
				CustomerShowCandleVolumeFilters             = true;
				CustomerVolumeFilterMode                    = 0; // Tiered volume filter
				CustomerVolumeFilterUsePresetThresholds     = false;
				CustomerVolumeFilterMaxMarksPerBar          = 6;
				CustomerVolumeFilterMinDominancePct         = 55;
				// The five volume filter tiers ascend 50, 100, 200, 300, 400, each with its own
				// brush below (gold, blue, orange, red, magenta).
				CustomerVolumeFilterTier1                   = 50;
				CustomerVolumeFilterTier2                   = 100;
				CustomerVolumeFilterTier3                   = 200;
				CustomerVolumeFilterTier4                   = 300;
				CustomerVolumeFilterTier5                   = 400;
				CustomerVolumeFilterShowNumbers             = true;
				CustomerVolumeFilterEnableAlerts            = false;
				// Alerts are off by default. When enabled, they begin at tier 4 and rearm after 10
				// seconds.
				CustomerVolumeFilterAlertFromTier           = 4;
				CustomerVolumeFilterAlertRearmSeconds       = 10;
				CustomerVolumeFilterTier1Brush              = Brushes.Gold;
				CustomerVolumeFilterTier2Brush              = Brushes.DodgerBlue;
				CustomerVolumeFilterTier3Brush              = Brushes.DarkOrange;
				CustomerVolumeFilterTier4Brush              = Brushes.Red;
				CustomerVolumeFilterTier5Brush              = Brushes.Magenta;
				CustomerBigTradeParityAudit                 = false;
				CustomerBigTradeAuditMinimumLots            = 20;
				CustomerBigTradeTraceMinimumLots            = 200;
				CustomerDeltaMinimumAbs                     = 20;
				CustomerFlowBookWidthPixels                 = 420;
				CustomerFlowBookRowsPerSide                 = 18;
				CustomerMboMinimumOrderLots                 = 10;
				CustomerRenderRecentDays                    = 30;
				CustomerShowPerformanceHealth               = false;
				CustomerShowLabResearchSignals              = false;
				// Up to 500 depth levels per side are displayed.
				CustomerDepthDisplayLevelsPerSide           = 500;
				CustomerInstrumentPreset                    = 1; // NQ calibration by default
				CustomerUseInstrumentPresetThresholds       = true;
				CustomerPerformanceMode                     = 1; // Balanced historical performance
				CustomerUseHistoricalTickReconstruction     = true;
				CustomerUseNativeVolumetricData             = true;
				CustomerEventsNearImportantLevelsOnly       = true;
				CustomerEventNearEdgeTicks                  = 16;
				CustomerMboEventNearEdgeTicks               = 18;
				CustomerShowRejectionSweepEvents            = true;
				CustomerShowAbsorptionEvents                = true;
				CustomerShowAggressionFailureEvents         = true;
				CustomerShowDeltaLadderEvents               = true;
				CustomerShowDiagonalImbalanceEvents         = true;
				CustomerShowCvdDivergenceEvents             = true;
				CustomerShowExhaustionTrapEvents            = true;
				CustomerShowTapeSweepEvents                 = false;
				CustomerShowIcebergEvents                   = false;
				CustomerShowLiquidityVacuumEvents           = false;
				CustomerShowPullStackEvents                 = false;
				// Validation mode 0, together with proxy and historical tape events being off,
				// keeps the customer event set to the real-evidence setting named in the inline
				// key.
				CustomerEventValidationMode                 = 0; // Real evidence only
				CustomerAllowProxyEvents                    = false;
				CustomerAllowHistoricalTapeEvents           = false;
				CustomerUseManualEventScoreOverrides        = false;
				// The minimum event scores range from 75 (rejection, absorption, aggression
				// failure) up to 90 for exhaustion. Sweep, delta ladder and diagonal share 82.
				CustomerRejectionMinimumScore               = 75;
				CustomerSweepMinimumScore                   = 82;
				CustomerAbsorptionMinimumScore              = 75;
				CustomerAggressionFailureMinimumScore       = 75;
				CustomerPullStackMinimumScore               = 80;
				CustomerCvdMinimumScore                     = 88;
				CustomerVacuumMinimumScore                  = 85;
				CustomerDeltaLadderMinimumScore             = 82;
				CustomerDiagonalMinimumScore                = 82;
				CustomerTapeSweepMinimumScore               = 85;
				CustomerIcebergMinimumScore                 = 85;
				CustomerExhaustionMinimumScore              = 90;
				CustomerTrapMinimumScore                    = 85;
				CustomerMboEventMinimumScore                = 80;
				CustomerShowMboEventMarkers                 = true;
				CustomerShowMboOrderCells                   = true;
				CustomerShowL2Fallback                      = true;
				CustomerShowMboQueueRank                    = true;
				CustomerShowDeepTargetMap                   = false;
				CustomerShowNakedProfileLevels              = true;
				CustomerShowHvnLvnLevels                    = true;
				CustomerShowVwapBand1                       = true;
				CustomerShowVwapBand2                       = true;
				CustomerShowValueMigrationLabels            = true;
				CustomerProfileNodesPerPeriod               = 2;
				CustomerShowCurrentProfileLabels            = true;
				CustomerShowHvnLvnLabels                    = true;
				CustomerShowNakedLevelLabels                = true;
				CustomerShowVwapLabels                      = true;
				CustomerLevelLabelFontSize                  = 12;
				CustomerLevelLabelWidthPixels               = 130;
				CustomerProfileLineStyle                    = 0; // Solid
				CustomerPocLineStyle                        = 0; // Solid
				CustomerHvnLvnLineStyle                     = 1; // Dash
				CustomerNakedLevelLineStyle                 = 1; // Dash
				CustomerHvnLvnLineWidth                     = 1;
				CustomerShowMarketContextPanel              = true;
				CustomerContextPanelPosition                = 0; // Right
				CustomerContextPanelWidthPixels             = 390;
				CustomerContextPanelFontSize                = 11;
				CustomerContextPanelBackgroundOpacity       = 82;
				CustomerContextPanelShowDataHealth          = true;
				CustomerContextPanelShowAuction             = true;
				CustomerContextPanelShowLocation            = true;
				CustomerContextPanelShowFlow                = true;
				CustomerContextPanelShowMbo                 = true;
				CustomerContextPanelShowInitialBalance      = true;
				CustomerContextPanelShowValueMigration      = true;
				CustomerContextPanelShowHtf15               = true;
				// The large and extreme MBO order sizes are 20 and 50 lots. The iceberg defaults
				// need 20 consumed lots and 2 refills.
				CustomerMboLargeOrderLots                   = 20;
				CustomerMboExtremeOrderLots                 = 50;
				CustomerIcebergMinimumConsumedLots          = 20;
				CustomerIcebergMinimumRefills               = 2;
				CustomerQueueSweepMinimumVolume             = 40;
				CustomerQueueSweepMinimumLevels             = 3;
				// This call sits between customer assignments. If it sets any of the inputs
				// assigned on the following lines (tape burst, diagonal ratio, imbalance and delta
				// ladder values), the literal assigned after it replaces that value.
				V6IMapApplyDefaults();
				CustomerTapeBurstMinimumVolume              = 45;
				// A diagonal imbalance ratio of 2.6 is also used for V237DiagonalImbalanceRatio
				// and V79ImbalanceRatio further down.
				CustomerDiagonalImbalanceRatio              = 2.6;
				CustomerImbalanceMinimumVolume              = 45;
				CustomerDeltaLadderMinimumLevelDelta        = 15;
				CustomerDeltaLadderMinimumStackedLevels     = 2;

				V315ShowGeneralSetupShadowMarkers    = false; // AK-V79E: G1-G7 shadow markers disabled
				V315OnlyRenderTriggeredEntries       = true;
				V315ShowGeneralSetupMarkerText       = true;
				// Directional score floor of 22.0. The liquidity mitigation score floor below is
				// 26.0.
				V315MinDirectionalScore              = 22.0;
				V315MarkerOffsetTicks                = 8;
				V315RenderG1HvnReaction              = true;
				V315RenderG2PocSweepReclaim          = true;
				V315RenderG3FpFailEdgeResponse       = true;
				V315RenderG4AggressionFailure        = true;
				V315RenderG5LiquidityMitigationMtf   = true;
				V315MinLiquidityMitigationScore      = 26.0;
				V315LiquidityLookbackBars            = 60;
				V315MitigationLookbackBars           = 14;
				V315SweepTicks                       = 2;
				V315ReclaimTicks                     = 1;
				V315RequireMtfMomentumForMitigation  = true;
				V316RenderG6PassiveDefenseEdge       = true;
				V316RenderG7ExhaustionFade           = true;
				V316EnableG5RelaxedLifecycleLedger   = true;
				// Passive defense needs an absorption score of 65 or an imbalance score of 75.
				// Exhaustion fade needs a tape sequence score of 75 or an aggression failure score
				// of 55.
				V316PassiveDefenseAbsMinScore        = 65.0;
				V316PassiveDefenseImbMinScore        = 75.0;
				V316ExhaustionFadeTapeSeqMinScore    = 75.0;
				V316ExhaustionFadeAggFailMinScore    = 55.0;
				V318EnableTradingBoxBuilder          = true;
				V318RenderTradingBoxChartMarkers     = true;
				V318ShowOnlyConfirmedBoxSideOnChart  = true;
				V318CoxMinDirectionalScore           = 54.0;
				// All five trading boxes are enabled for the builder, while every per-box chart
				// flag below is false, so building and chart display are controlled separately.
				V318EnableBoxAAfterHoursVwapU1Short  = true;
				V318EnableBoxBNyLateHvnShort         = true;
				V318EnableBoxCAsiaPocValLong         = true;
				V318EnableBoxDNyMidVwapL1PocShort    = true;
				V318EnableBoxELondonHvnLong          = true;
				V318CoxAExtFailMinScore              = 60.0;
				V318CoxADpMinShiftTicks              = 1.0;
				V318CShowBoxCOnChart                 = false; // AK-V79E: manual audit only
				V318CShowBoxDVwapL1OnChart           = false; // AK-V79E: shadow/manual review only
				V318CShowBoxDPocOnChart              = false; // AK-V79E: manual audit only
				V318CShowBoxAOnChart                 = false;
				V318CShowBoxBOnChart                 = false;
				V318CShowBoxEOnChart                 = false;
				V318CRenderRiskLines                 = false;
				V318CEnableSmartEpisodeDedup         = true;
				V318CSameBoxSimilarPriceTicks        = 12;
				V318CSameBoxWindowBars               = 32;
				V318CAllowReplacementIfScoreBetterBy = 10.0;
				V322ObEnableModule                   = true;
				V322ObSwingLength                    = 8;
				V322ObShowLastXZonesPerSideTf        = 2;
				// The violation check is stored as the text "Wick", not as an enum value.
				V322ObViolationCheck                 = "Wick";
				V322ObHideOverlap                    = true;
				V322ObShowZones                      = false;
				V322ObShowEntryMarkers               = false;
				V322ObFirstTouchOnly                 = true;
				V322ObRequireArmDistance             = true;
				V322ObArmDistanceTicks               = 12;
				V322ObTouchToleranceTicks            = 2;
				// The order block defaults require a strength ratio of at least 1.15 and no
				// minimum source volume (0.0).
				V322ObMinStrengthRatio               = 1.15;
				V322ObMinSourceVolume                = 0.0;
				V322ObRender5mZones                  = false;
				V322ObRender15mZones                 = true;
				V322ObRender60mZones                 = true;
				V322ObRender240mZones                = true;
				V322ObEnableCsvLog                   = false;
				// Outcome stop 30 ticks and target 60 ticks, a 2:1 target-to-stop ratio.
				V322ObOutcomeStopTicks               = 30;
				V322ObOutcomeTargetTicks             = 60;
				V322ObZoneOpacity                    = 6;
				V324EnableCompleteDiscovery          = true;
				// Discovery looks 120 bars ahead for a move of at least 60 ticks with at most 24
				// ticks of adverse excursion.
				V324DiscoveryHorizonBars             = 120;
				V324DiscoveryMinFutureMoveTicks      = 60;
				V324DiscoveryMaxCleanMaeTicks        = 24;
				V324WriteKnownSetupCandidates        = true;
				V324WriteMovementSeeds               = true;
				V324WriteObConfluenceRows            = true;
				V324WritePerBarAllSetupState         = false;
				V324CandidateMinScoreToWrite         = 22.0;
				V324ObConfluenceDistanceTicks        = 8;
				V324EnableStrictChartTierGuards      = true;
				// Invalidation buffer of 3 ticks and a research risk cap of 80 ticks.
				V318CInvalidationBufferTicks         = 3;
				V318CMaxResearchRiskTicks            = 80;

				V319EnableTier1ExpandedChartEntries  = true;
				V319ShowNyLateHvnEdgeTouch           = false; // AK-V79E: NY_LATE Box-B only
				V319ShowNyOpenVahShort               = false;
				V319ShowLondonLvnShort               = true;
				V319ShowAsiaDailyValLong             = false; // AK-V79E: ASIA rejection Box-C only
				V319ShowNyMidFailedBreak             = false;
				V319UseHtfSoftVeto                   = true;
				// Entries more than 30 ticks from the edge are beyond this default limit.
				V319MaxEntryEdgeDistanceTicks        = 30;
				V319StrongOppositeAbsVetoScore       = 85.0;
				V320ShowAsiaAfterHoursVahShort       = true;
				V320ShowLondonPocShort               = false; // AK-V79E: NY_MID Box-D only
				V320ShowNyOpenVwapL1SweepLongResearch = false; // keep NY_OPEN research-only
				V320RequireEdgeTouchForAsiaAfterHoursVah = true;
				V321ShowAsiaAfterHoursVahTouchShort  = false;
				V321ShowAsiaAfterHoursVahSweepShort  = false;
				V321ShowAsiaAfterHoursVahFailureShort = false;
				V321ShowLondonValTwoSided            = false;
				V321ShowMidasNyOpenLong              = false;
				V321ShowLondonVwapU1Short            = false;
				V321RequireReclaimForSweepShort      = true;
				V321RequireSecondaryTriggerForDPrj   = true;
				V321RawEdgeTouchRequiresStrongFlow   = true;

				// Daily / Weekly / Monthly Anchored VWAP streams
				AddPlot(Brushes.Blue, "AK Daily VWAP");
				// Plot indexes follow the AddPlot order: 0 to 4 are daily (base, upper 1, lower 1,
				// upper 2, lower 2), 5 to 9 weekly and 10 to 14 monthly. The three base lines at
				// 0, 5 and 10 are then widened to 4. Inserting a plot shifts every later index.
				AddPlot(Brushes.Blue, "AK Daily VWAP Upper 1");
				AddPlot(Brushes.Blue, "AK Daily VWAP Lower 1");
				AddPlot(Brushes.Blue, "AK Daily VWAP Upper 2");
				AddPlot(Brushes.Blue, "AK Daily VWAP Lower 2");
				AddPlot(Brushes.Yellow, "AK Weekly VWAP");
				AddPlot(Brushes.Yellow, "AK Weekly VWAP Upper 1");
				AddPlot(Brushes.Yellow, "AK Weekly VWAP Lower 1");
				AddPlot(Brushes.Yellow, "AK Weekly VWAP Upper 2");
				AddPlot(Brushes.Yellow, "AK Weekly VWAP Lower 2");
				AddPlot(Brushes.White, "AK Monthly VWAP");
				AddPlot(Brushes.White, "AK Monthly VWAP Upper 1");
				AddPlot(Brushes.White, "AK Monthly VWAP Lower 1");
				AddPlot(Brushes.White, "AK Monthly VWAP Upper 2");
				AddPlot(Brushes.White, "AK Monthly VWAP Lower 2");
				((Stroke)Plots[0]).Width = 4;
				((Stroke)Plots[5]).Width = 4;
				((Stroke)Plots[10]).Width = 4;

				// AccuracyMode 2 is the value that makes Configure add the 1-tick series.
				AccuracyMode							= 2;	// 0 = standard, 1 = native volumetric, 2 = native volumetric + ticks
				PriceMode								= 1;	// 0 = coarse, 1 = balanced, 2 = precise

				// V220 A-K Native EX Core. These are internal accuracy/liquidity
				// improvements and do not add or remove customer-facing controls.
				EnableAKNativeExCore				= true;
				EnableAKNativeExAuditLog			= false;
				// The native value area uses 70.0 percent, the same figure as ValueAreaPercent
				// below.
				AKNativeExValueAreaPercent			= 70.0;
				AKNativeExImbalanceRatio			= 2.5;
				AKNativeExMinLevelVolume			= 15;
				AKNativeExAbsorptionMinVolume		= 30;
				AKNativeExStackedImbalanceLevels	= 2;
				AKNativeExTapeExtremeTicks			= 3;

				// V224 A-K Quote-Event OFI Impact Lab.
				EnableAKQuoteEventOFIImpactLab		= true;
				EnableAKQuoteEventOFIAuditLog		= false;
				AKQuoteRollingWindowBars			= 250;
				// Quote OFI defaults: a 250-bar rolling window, a proxy unit of 1000, an impact
				// scale of 0.035, a shock z-score of 1.8 and a failure limit of 4.0 ticks of
				// progress.
				AKQuoteOFIProxyUnit					= 1000;
				AKQuoteExpectedImpactScale			= 0.035;
				AKQuoteShockZ						= 1.8;
				AKQuoteFailMaxProgressTicks			= 4.0;

				ValueAreaPercent						= 70;
				ValueAreaExpansionMode					= 1;	// 0 = classic, 1 = adaptive
				PocTieBreakMode							= 0;	// 0 = middle of tied price band, 1 = first occurrence
				// Caps the per-bar tick distribution at 1600 entries.
				MaxTicksPerBarDistribution				= 1600;
				ShowDevelopingLevels					= true;
				ShowFinalPeriodSegments					= true;

				ShowNakedLevels							= true;
				ShowVWAP								= true;
				ShowVWAPBands1							= true;
				// This value is derived from the customer values assigned earlier in this block,
				// so their assignments must stay above it. With both defaults true it is true; if
				// either is false, the second VWAP band is off.
				ShowVWAPBands2							= CustomerShowVwapLevels && CustomerShowVwapBand2;
				UseVWAPBands2InSignals					= true;
				ShowPreviousVWAP						= true;
				ShowNakedVWAP							= true;

				ShowHistogram							= false;
				ShowLabels								= true;
				ShowHVNLVN								= true;
				ShowValueMigrationLabels				= false;
				ShowDaily								= true;
				ShowWeekly								= true;
				ShowMonthly								= true;
				ShowDailyVWAPBands						= true;
				ShowWeeklyVWAPBands						= true;
				ShowMonthlyVWAPBands					= true;
				// The band multipliers are 1.0 and 2.0 sigma, matching the band 1 and band 2
				// plots.
				VWAPSigma1								= 1.0;
				VWAPSigma2								= 2.0;

				LineWidth								= 2;
				PocLineWidth							= 3;
				NakedLineWidth							= 2;
				VWAPLineWidth							= 2;
				VWAPBandLineWidth						= 1;
				HistogramWidthBars						= 20;
				HistogramMaxWidthPixels					= 85;
				HistogramOpacity						= 68;
				HistogramMinNodePercent					= 0.03;
				HistogramScaleMode						= 1;

				// The HVN and LVN thresholds are fractions, 0.48 and 0.08, with node separation of
				// 8 ticks and zone merging of 12 ticks.
				NodeMinHVNPercent						= 0.48;
				NodeMaxLVNPercent						= 0.08;
				NodeMinSeparationTicks					= 8;
				NodeZoneMergeTicks						= 12;
				MaxNodeZoneWidthTicks					= 80;
				ShowNodeZoneRangeInLabels				= true;
				UseCompressedNodeZones					= true;
				ShowNodeZoneBoundaries					= true;
				ShowNodeScoresInLabels					= true;

				// Node limits are 2 per profile and 2 for each of day, week and month.
				MaxNodesPerProfile						= 2;
				MaxDayNodesToDraw						= 2;
				MaxWeekNodesToDraw						= 2;
				MaxMonthNodesToDraw						= 2;
				MaxNodeLabelsPerProfile					= 2;
				ResolveHVNLVNOverlaps					= true;
				NodeOverlapConflictTicks				= 10;

				PriorityDistanceTicks					= 48;
				LabelOffsetPixels						= 8;
				EnableLabelStacking						= true;
				LabelMinSpacingPixels					= 15;
				LabelMaxStackRows						= 40;

				EnableEdgeStateEngine					= true;
				ShowEdgeStatePanel						= false; // AK-V107 visual-clean research mode
				ShowAuctionContextPanel					= false; // AK-V107 visual-clean research mode
				ShowDecisionPanel						= false; // AK-V128 removes Decision; future setup panel starts later
				AcceptanceLookbackBars					= 8;
				AcceptanceStrongBars					= 6;
				InventoryExtremeSigma					= 1.6;
				// The prime location threshold (78) is above the no-trade threshold (55).
				PrimeLocationThreshold					= 78;
				NoTradeLocationThreshold				= 55;
				// The minimum valid risk-reward is 1.20.
				MinValidRiskReward						= 1.20;
				AuctionVwapSlopeLookback				= 12;
				AuctionFlatSlopeTicks					= 3;
				AuctionBalanceWidthChangeTicks			= 12;
				AuctionBullBearThreshold				= 68;
				EdgeTouchToleranceTicks					= 2;
				EdgeRejectTicks							= 8;
				EdgeAcceptanceTicks						= 6;
				EdgeAcceptanceBars						= 4;
				EdgeBrokenTicks							= 16;
				EdgeReactionLookbackBars				= 3;
				EdgeMinAcceptedVolume					= 0;
				FreshnessFullDecayBars					= 36;
				FreshnessTouchPenalty					= 9.0;
				ShowFreshnessInEdgeScore				= true;

				// Caps on stored levels, VWAPs and VWAP path points, up to 120000 path points.
				MaxFinalLevels							= 360;
				MaxNakedLevels							= 160;
				MaxPreviousVWAPs						= 180;
				MaxNakedVWAPs							= 70;
				MaxVwapPathPoints						= 120000;
				// The brushes match the plot colors above: monthly white, weekly yellow, daily
				// blue.
				MonthlyBrush							= Brushes.White;
				WeeklyBrush								= Brushes.Yellow;
				DailyBrush								= Brushes.Blue;

				UseNativeVolumetricHistory				= true;
				UseLiveMarketDataFallback				= true;
				UseRealtimeCurrentDelta					= true;
				UseRealtimeCurrentBigTrades				= true;
				UseTickReplayTapeEvents					= true;
				PreferTapeEventsForBigTrades			= true;
				EnableLiveOutcomeMatrix					= true;
				LiveOutcomeMatrixMinSignals				= 8;
				EnableLiveRenderWindow					= true;
				RenderEventsLastDays					= 5;

				EnableBacktestVisualMode				= false;
				ShowHistoricalSetupMarkers				= false;

				// AK-V281C dedicated arrow/research surfaces. These are separate from
				// general live text overlays and can therefore be restored deliberately
				// without reopening the study/path/debug layers.
				V281ShowBestValidatedEntryMarkers       = true;
				V281ShowPendingReadyMarkers				= false;
				V281IncludeValidatedFrequencyRoutes     = false;
				V281BestSetupsOnlyOnChart       = true;
				V281ShowResearchEliteMarkers    = true;
				V281LongRunLeanLogging          = false;
				// Research pass mode 2, up to 120000 discovery keys and a checkpoint every 10
				// trading days. The resume marker is the text "NONE".
				V286ResearchPassMode            = 2;
				V286MaxDiscoveryKeys            = 120000;
				V286EnablePeriodicCheckpoints   = true;
				V286CheckpointEveryTradingDays  = 10;
				V286ResumeWriteAfterTradingDay  = "NONE";
				V286EnableMovementComposer      = true;
				V286ComposerOutcomeBars         = 120;
				V286ComposerResponseBars        = 5;
				V286ComposerMinCauseScore       = 65;
				V286ComposerMaxEdgeDistanceTicks = 16;
				// The composer requires a structural risk-reward of at least 2.00 and a stop of at
				// most 60 ticks, measured over a 120-bar outcome horizon.
				V286ComposerMinStructuralRR     = 2.00;
				V286ComposerMaxStopTicks        = 60;
				V286ComposerRequireStructuralDestination = true;
				V286ComposerUseAtrNormalization = true;
				V286ComposerMinAtrMove          = 1.00;
				// The frozen rule catalog is selected by the text "AUTO".
				V292ComposerFrozenRuleCatalog      = "AUTO";
				V292ComposerMinTradingDaysPerMonth = 10;
				V292ComposerMinQualifiedMonths     = 3;
				V292ComposerMinIndependentDays     = 30;
				V292ComposerMaxFdrQ                = 0.10;
				V292ComposerRequirePositivePurgedHalves = true;
				// 999 empirical repetitions with 3-day blocks, and a false discovery rate cap of
				// 0.10 above.
				V292ComposerEmpiricalRepetitions   = 999;
				V292ComposerBlockLengthDays    = 3;
				V292ComposerRequirePositiveAbsoluteBootstrap = true;
				V292ComposerMinHfdrBaseDays    = 30;
				V292ComposerMinHfdrConditionalDays = 25;
				V292ComposerMinEffectiveBlocks = 8;
				V292ComposerEpisodeCooldownBars = 5;
				V292ComposerMinBaseExecutableTrades = 100;
				V292ComposerMinConditionalExecutableTrades = 60;
				V292ComposerEnablePortfolioQa = false;
				V292EnableFocusedSetupDimensions = true;
				V292EnableSideDimension      = true;
				V292EnableTimeSubPhaseDimension = true;
				V292EnableEventConfirmationDimension = true;
				V292EnableSetupVariantDimension = true;
				// The start hour 15 and the exclusive end hour 16 span a single hour.
				V292NYLateEarlyStartHour       = 15;
				V292NYLateEarlyEndHourExclusive = 16;
				V292MinRejectionScore          = 60.0;
				V292MinExhaustionScore         = 55.0;
				V292MinCvdScore                = 55.0;
				V292MinFirstTouchScore         = 0.0;
				V292MinDeltaBarScore           = 50.0;
				V292MinSweepScore              = 62.0;
				V292MinAbsorptionScore         = 62.0;
				V292MinAggressionFailureScore  = 60.0;

				V281CompactResearchLogging      = true;

				// Lightweight history policy:
				// chart overlays are allowed back in after History, but research/audit
				// suppression defaults remain unchanged.
				// AK-V79E: base/customer indicator must be cheap.
				// Live trigger markers/labels are allowed again, but historical full
				// chart-wide replay remains disabled to preserve RAM and history speed.
				RenderPanelDuringHistorical				= false; // AK-V79E: panels are live-only.
				// The legacy event stack render is off by default. RenderLegacyEventsLastDays
				// limits it to 1 day if it is turned back on.
				EnableLegacyEventStackRender			= false;

				// Event stack display policy after History.
				// Layers are kept separate so only sparse, validated market marks survive.
				RenderLegacyEventsLastDays				= 1;
				ShowLiveSLTPLevelsOnChart				= false;
				ShowDeltaLabels							= false;
				ShowLiveCompactSignalText				= false;
				ShowLiveDeltaBarOnChart					= true;
				ShowLiveKeyEventsOnChart				= false;
				LiveKeyEventMinScore					= 60;
				ShowLiveAbsorptionEventOnChart			= false;
				ShowLiveEvrEventOnChart					= false;
				ShowLiveBigTradeEventOnChart			= false;
				ShowLiveRejectionEventOnChart			= false;
				ShowLiveSweepEventOnChart				= false;
				ShowLiveFailedAcceptEventOnChart		= false;
				ShowLiveDeltaLadderOnChart				= false;
				ShowLiveIcebergEventOnChart				= false;
				ShowLiveImbalanceEventOnChart			= false;
				ShowLiveTapeEventOnChart				= false;
				ShowLivePullStackEventOnChart			= false;
				ShowV238NewEventsOnChart				= true;
				// Tested event filters are on, and raw research events are hidden. The near-edge
				// distance is 16 ticks, the same as V238ChartEventNearEdgeTicks.
				V284UseTested180DEventFilters			= true;
				V284ShowRawResearchEvents				= false;
				V284TestedEventNearEdgeTicks			= 16;
				ShowV238ResearchSetupsOnChart			= false;
				ShowV267FrozenSetupMarkers				= false; // AK-V79E: QA rectangle markers off
				ShowV267VetoMarkers						= false;
				ShowV267FrozenPathMarkers				= false;
				ShowV238DeltaLadderEvent				= true;
				ShowV238DiagonalEvent					= false;
				ShowV238TapeSweepEvent					= false;
				ShowV238IcebergEvent					= false;
				ShowV238DomFlowEvent					= false;
				ShowV238UnfinishedAuctionEvent			= false;
				ShowV238ExhaustionEvent					= true;
				ShowV238DeltaPocEvent					= false;
				ShowV238TrapEvent						= false;
				ShowV238LargeVapEvent					= false;
				ShowV238AbsorptionEvent					= true;
				ShowV238AggressionFailureEvent			= true;
				ShowV238PullStackEvent					= false;
				ShowV238CvdDivergenceEvent				= true;
				ShowV238LiquidityVacuumEvent			= false;
				V238ChartEventsNearEdgeOnly				= true;
				V238ChartEventNearEdgeTicks				= 16;
				V238ChartEventMinScore					= 60;
				// Chart events need a score of 60 and a 4-bar cooldown, with at most one event per
				// bar.
				V238ChartEventCooldownBars				= 4;
				V238MaxEventsPerBar						= 1;
				V238ChartEventOffsetTicks				= 6;
				V238ChartSetupMinScore					= 66;
				V238ResearchCandidateMinScore			= 58;
				ShowV239BigTradeEvent					= false;
				ShowV239RejectionEvent					= true;
				ShowV239SweepEvent						= true;

				V239UseBigTradeInResearch				= true;
				V239UseDeltaBarInResearch				= true;
				V239UseRejectionInResearch				= true;
				V239UseSweepInResearch					= true;
				V239UseAbsorptionInResearch				= true;
				V239UseAggressionFailureInResearch		= true;
				V239UsePullStackInResearch				= true;
				V239UseCvdInResearch					= true;
				V239UseVacuumInResearch					= true;
				V239UseDeltaLadderInResearch			= true;
				V239UseDiagonalInResearch				= true;
				V239UseTapeSweepInResearch				= true;
				V239UseIcebergInResearch				= true;
				V239UseDomInResearch					= true;
				V239UseUnfinishedAuctionInResearch		= true;
				V239UseExhaustionInResearch				= true;
				V239UseDeltaPocInResearch				= true;
				V239UseTrapInResearch					= true;
				V239UseLargeVapInResearch				= true;

				V239AllowProxyEventsInResearch			= false;
				V239ShowProxyEventsOnChart				= false;
				V239AllowHistoricalTapeTiming			= false;

				V239ThresholdDiscoveryEnabled			= true;
				V239ThresholdOutcomeBars				= 60;
				V239ThresholdObservationCooldownBars	= 2;
				V239EventTextRowTicks					= 5;

				V240RespectSavedLegacyInputs				= true;
				V240SyncLegacyThresholdsFromV239			= false;

				V240ShowLegacyBigTradeProxy					= false;
				V240UseLegacyBigTradeProxyInResearch		= true;
				V240LegacyBigTradeProxyDetectionMinVolume	= 30;
				V240LegacyBigTradeProxyResearchMinVolume	= 40;
				V240LegacyBigTradeProxyChartMinVolume		= 50;

				V240ShowLegacyDeltaLadderProxy				= false;
				V240UseLegacyDeltaLadderProxyInResearch		= true;
				V240LegacyDeltaLadderProxyMinLevelDelta		= 15;
				V240LegacyDeltaLadderProxyMinLevels			= 2;
				V240LegacyDeltaLadderProxyDetectionMinScore	= 45;
				V240LegacyDeltaLadderProxyResearchMinScore	= 40;
				V240LegacyDeltaLadderProxyChartMinScore		= 55;

				V240AllowLegacyProxyToConfirmSetups			= false;

				// Each event family has detection, research and chart thresholds. For big trades
				// they rise 30, 40, 50. For the delta bar they are 30, 60, 40, so the research
				// value is the highest of the three.
				V239BigTradeDetectionMinVolume			= 30;
				V239BigTradeResearchMinVolume			= 40;
				V239BigTradeChartMinVolume				= 50;
				V239DeltaBarDetectionMinAbs				= 30;
				V239DeltaBarResearchMinAbs				= 60;
				V239DeltaBarChartMinAbs					= 40;

				// Rejection uses 40, 60, 40, and sweep uses 45, 65, 60.
				V239RejectionDetectionMinScore			= 40;
				V239RejectionResearchMinScore			= 60;
				V239RejectionChartMinScore				= 40;
				V239SweepDetectionMinScore				= 45;
				V239SweepResearchMinScore				= 65;
				V239SweepChartMinScore					= 60;
				V239AbsorptionDetectionMinScore			= 40;
				V239AbsorptionResearchMinScore			= 60;
				V239AbsorptionChartMinScore				= 65;
				V239AggressionFailureDetectionMinScore	= 40;
				V239AggressionFailureResearchMinScore	= 60;
				V239AggressionFailureChartMinScore		= 60;
				V239PullStackDetectionMinScore			= 45;
				V239PullStackResearchMinScore			= 65;
				V239PullStackChartMinScore				= 80;
				V239CvdDetectionMinScore				= 45;
				V239CvdResearchMinScore					= 50;
				V239CvdChartMinScore					= 50;
				V239VacuumDetectionMinScore				= 40;
				V239VacuumResearchMinScore				= 75;
				V239VacuumChartMinScore					= 85;
				V239DeltaLadderDetectionMinScore		= 40;
				V239DeltaLadderResearchMinScore			= 65;
				V239DeltaLadderChartMinScore			= 75;
				V239DiagonalDetectionMinScore			= 40;
				V239DiagonalResearchMinScore			= 65;
				V239DiagonalChartMinScore				= 85;
				V239TapeSweepDetectionMinScore			= 40;
				V239TapeSweepResearchMinScore			= 75;
				V239TapeSweepChartMinScore				= 85;
				V239IcebergDetectionMinScore			= 40;
				V239IcebergResearchMinScore				= 75;
				V239IcebergChartMinScore				= 85;
				V239DomDetectionMinScore				= 40;
				V239DomResearchMinScore					= 50;
				V239DomChartMinScore					= 85;
				V239UnfinishedAuctionDetectionMinScore	= 40;
				V239UnfinishedAuctionResearchMinScore	= 60;
				V239UnfinishedAuctionChartMinScore		= 80;
				V239ExhaustionDetectionMinScore			= 45;
				V239ExhaustionResearchMinScore			= 50;
				V239ExhaustionChartMinScore				= 60;
				// Delta POC thresholds are in ticks (2, 5, 8), not scores.
				V239DeltaPocDetectionMinTicks			= 2;
				V239DeltaPocResearchMinTicks			= 5;
				V239DeltaPocChartMinTicks				= 8;
				V239TrapDetectionMinScore				= 45;
				V239TrapResearchMinScore				= 65;
				V239TrapChartMinScore					= 80;
				V239LargeVapDetectionMinVolume			= 30;
				V239LargeVapResearchMinVolume			= 40;
				V239LargeVapChartMinVolume				= 80;

				V238ChartSetupCooldownBars				= 3;
				V238SetupNearEdgeTicks					= 16;

				ChartKeyEventsNearEdgeOnly				= true;
				ChartEventNearEdgeTicks					= 12;
				ChartEventMaxPerSidePerBar				= 5;
				ChartEventFontSize						= 12;
				ChartEventOffsetTicks					= 7;
				ChartShowEventValues					= true;
				ChartDeltaBarMinAbsDelta				= 40;
				ChartDeltaBarNearEdgeOnly				= false;
				ChartDeltaBarCooldownBars				= 1;
				ChartDeltaBarNumericOnly				= true;

				// V356G alert configuration (defaults)
				V356GEnableAlertSystem                  = true;
				V356GAlertsRealtimeOnly                 = true;
				V356GEnableDeltaAlert                   = true;
				// The delta alert fires at 60 on either side, at most once per bar, and rearms
				// after 5 seconds with the Alert1.wav sound.
				V356GDeltaAlertThreshold                = 60;
				V356GDeltaAlertBuy                      = true;
				V356GDeltaAlertSell                     = true;
				V356GDeltaAlertOncePerBar               = true;
				V356GDeltaAlertRequireReliable          = true;
				V356GDeltaAlertRearmSeconds             = 5;
				V356GDeltaAlertSound                    = "Alert1.wav";
				V356GMinimumParitySamples               = 3;
				V356GEnableDeterminismAudit             = true;
				V357BEnableMechanismDiscovery           = false;
				V357BEnableHistoricalDiscovery          = false;
				V357BEnableRealtimeDiscovery            = false;
				V357BNearEdgeTicks                      = 5;
				V357BSweepMinTicks                      = 2;
				V357BRetestToleranceTicks               = 3;
				V357BDeltaExtremeThreshold              = 100;
				V357BDeltaFlipThreshold                 = 40;
				V357BOutcomeHorizonBars                 = 30;
				V357BStopTicks                          = 20;
				V357CPreviousEdgeInteractionTicks = 5;
				V357CMaxEdgePenetrationTicks      = 4;
				V357CRetestMaxPenetrationTicks    = 4;
				V357CEsrrMaxSweepTicks            = 3;
				V357CEsrrEpisodeCooldownBars      = 15;
				V357CEnableFrequencyShadow        = false;
				V357CEnableBarResearch            = false;
				V357CUseFixedSplitDates           = false;
				// Zero split dates go with V357CUseFixedSplitDates being false.
				V357CFixedDiscoveryEndYmd         = 0;
				V357CFixedValidationEndYmd        = 0;

				DeltaLadderLevelDeltaThreshold			= 15;
				DeltaLadderStackedLevelsThreshold		= 2;
				ChartDeltaLadderMinQuality				= 75;
				ChartDeltaLadderNearEdgeOnly			= false;
				ChartDeltaLadderCooldownBars			= 1;

				// Chart big trades need 40 lots and have a 3-bar cooldown, drawn as a box 6 ticks
				// high and 1 bar wide.
				ChartBigTradeMinVolume					= 40;
				ChartBigTradeNearEdgeOnly				= false;
				ChartBigTradeCooldownBars				= 3;
				ChartBigTradeBoxOpacity					= 68;
				ChartBigTradeBoxHeightTicks				= 6;
				ChartBigTradeBoxWidthBars				= 1;

				ChartAbsorptionMinQuality				= 65;
				ChartAbsorptionCooldownBars				= 3;
				ChartRejectionMinQuality				= 40;
				ChartRejectionCooldownBars				= 3;
				ChartEvrMinQuality						= 75;
				ChartEvrCooldownBars					= 4;
				ChartSweepMinQuality					= 60;
				ChartSweepMinAbsDelta					= 30;
				ChartSweepCooldownBars					= 3;
				ChartFailedAcceptMinAbsDelta			= 40;
				ChartFailedAcceptCooldownBars			= 4;
				ChartIcebergMinQuality					= 65;
				ChartIcebergCooldownBars				= 4;
				ChartImbalanceMinQuality				= 65;
				ChartImbalanceMinLevels					= 2;
				ChartImbalanceCooldownBars				= 3;
				ChartTapeMinQuality						= 65;
				ChartTapeCooldownBars					= 4;
				ChartPullStackMinQuality				= 65;
				ChartPullStackCooldownBars				= 4;

				// Research-only behavior discovery; never used for tradable signal logic.
				EnableTrendPullbackDiscovery				= true;
				TrendPullbackDiscoveryMinScore				= 60;
				TrendPullbackDiscoveryMaxEdgeTicks			= 14;
				TrendPullbackRequireHtfAlignment			= true;
				V237EnableHvbProduction						= false;
				V237EnableAbrSelectiveProduction			= false;
				V237EnableHwrNyOpenValidation				= false;
				V237Enable3dpSelectedEdgeValidation			= false;
				V237EnableTpcAfterHoursValidation			= false;
				V237UseAdaptiveImpactThresholds				= true;

				OrderBookPanelWidthPixels				= 280;
				AuctionLabelWidthPixels					= 104;
				AuctionLabelGapBeforeOrderBookPixels	= 8;
				AuctionLabelRightEdgeFromLiveBarPixels	= 90; // legacy neutral anchor; not used by the new directional labels
				ShowBarPocLine							= false;
				ShowOrderFlowPanel						= false; // AK-V107 visual-clean research mode
				ShowBigTradeLine						= true;
				UseBigTradeBoxBackground				= true;
				BigTradeBoxOpacity						= 68;
					// These two opacity values are kept only for compatibility, as their inline
					// notes state.
					BigTradeLargeBoxOpacity					= 18; // compatibility only; not used by the V236 adaptive renderer
					BigTradeExtremeBoxOpacity				= 62; // compatibility only; extreme trades receive a floor-line, not a square
				RenderClosedBarsOnly					= true;
				ShowV175LiveSetupPreview				= false;

				BigTradeMinVolume						= 40;
				BigTradeSignalMinVolume					= 40;
				// The master delta threshold comes from the V410DROP_DIAG constant rather than a
				// literal.
				V39MasterDeltaThreshold					= V410DROP_DIAG;
				BigTradeLargeVolume						= 100;
				BigTradeExtremeVolume					= 180;
				DeltaMinVolume							= 40;
				DeltaNormalMin							= 60;
				AbsorptionMinDelta						= 60;
				AbsorptionReactionTicks					= 8;
				V237DiagonalImbalanceRatio				= 2.6;
				V237TapeSweepMinLevels					= 3;
				V237TapeSweepWindowMs					= 700;
				V237UnfinishedAuctionMinVolume			= 2;
				// Up to 8 big-trade events per bar. Both marker spacing and marker offset are
				// zero.
				MaxBigTradeEventsPerBar					= 8;
				MinimumMarkerSpacingTicks				= 0;
				ShowSmallBigTradeLabels					= true;
				ShowOnlyDominantAbsorption				= true;

				MarkerOffsetTicks						= 0;
				DeltaLabelOffsetTicks					= 6;
				BigTradeLineLengthBars					= 2;
				PocLineLengthBars						= 2;

				VolumetricTicksPerLevel					= 1;
				DeltaFontSize							= 16;
				MarkerFontSize							= 13;
				PanelFontSize							= 13;
				PanelPosition							= TextPosition.BottomRight;

				// Trade aggregation mode 2 with a 250 ms tape merge window.
				TradeAggregationMode					= 2;
				TapeMergeWindowMs						= 250;

				// V1 PERF core. Canonical grouping is used when the engine is enabled;
				// nearby frozen prints are aggregated during live trading.
				V1PEnableCanonicalBigTradeEngine		= true;
				V1PUseVolumetricFallback				= true;
				// Canonical clusters need 40 lots. A near distance of 0 ticks means only prints at
				// the same price are grouped.
				V1PMinClusterVolume						= 40;
				V1PClusterNearTicks						= 0;

				EnableStrategyMetrics					= false;
				StrategyDeltaConfirmVolume				= 50;
				StrategyStrongTradeVolume				= 100;

				EnableContextScoring					= true;
				ShowContextLabels						= false;
				ExtremeZonePercent						= 20;
				EventExtremeDistanceTicks				= 8;
				ContextMinScoreForSetup					= 62;

				EnableFusionLabels						= true;
				FusionMinScore							= 74;
				ShowOnlyFusionLabels					= false;
				ValueProximityTicks						= 8;

				EnablePressureEngine					= false;
				EnableMasterSetupEngine					= false; // AK-V128: retired from chart; future WAIT/PREP/TC-N/TC-S come in AK-V129+
				ShowMasterSetupLabels					= false;
				ShowOnlyMasterLabels					= false;
				MasterSetupMinScore						= 62;
				EnableConfluenceEngine					= true;
				ShowConfluenceMarkers					= false;
				ShowConfluenceArrows					= true;
				// Confluence needs 3 layers and a score of 62.0; the elite score is 78.0, with an
				// 8-bar cooldown.
				ConfluenceMinLayers						= 3;
				ConfluenceMinScore						= 62.0;
				ConfluenceEliteScore					= 78.0;
				ConfluenceRegimeFilter					= false;
				ConfluenceStrictGating					= true;
				ConfluenceCooldownBars					= 8;
				V250EnableMicroPullback8Execution		= true;
				V250EnableHalfbackExecution				= true;
				V250RequireCanonicalParity				= true;
				V250MinimumTrueEvents					= 2;
				FirstTouchCooldownBars					= 24;
				FirstTouchDistanceAtr					= 0.15;
				ImpactMoveTicks							= 10;
				LowImpactMoveTicks						= 3;
				UrgencyVolumeMultiplier					= 2.0;

				EnableContextDirectionGate				= true;
				EnableSignalCompression					= true;
				MasterSignalCooldownBars				= 12;
				MasterSignalClusterTicks				= 12;
				// The master grades step down 90, 82, 72 for A+, A and B.
				MasterAPlusScore						= 90;
				MasterAScore							= 82;
				MasterBScore							= 72;
				ShowMasterGrade							= true;
				RequireEdgeForMaster					= true;
				EdgeConfluenceTicks						= 10;
				CounterTrendOnlyAPlus					= true;
				UseCompactMasterSignals					= true;
				ShowFullMasterTextOnChart				= false;
				MasterArrowOffsetTicks					= 8;

				EnableDirectionalContinuationFix		= true;
				MasterDriveMinTicks						= 30;

				EnableVolumeImpactEngine				= true;
				// The impact thresholds are 200 lots for big trades and 120 for delta, over a
				// 5-bar lookback.
				ImpactBigTradeVolume					= 200;
				ImpactDeltaVolume						= 120;
				ImpactLookbackBars						= 5;
				PassiveMinVolume						= 50;
				PassiveLookAheadTicks					= 12;

				SetupBigTradeThreshold					= 200;
				SetupNoProgressTicks					= 6;

				EnableV32FailedAuctionCore				= true;
				// The failed auction core uses a delta threshold of 60 over 4 flow bars and needs
				// at least 2 of 5 bars in the delta sequence.
				V32DeltaMandatoryThreshold				= 60;
				V32FlowLookbackBars						= 4;
				V32FailedAuctionBoost					= 46;
				V32DeltaSequenceBars					= 5;
				V32DeltaSequenceMinCount				= 2;

				EnableV33EffortResultCore				= true;
				V33EffortLookbackBars					= 5;
				V33ResultLookForwardBars				= 3;
				V33DeltaThreshold						= 60;
				V33NoProgressTicks						= 9;
				V33RetestToleranceTicks					= 14;

				EnableV34AuctionCommander				= false;
				ShowUnifiedEventMarkers					= false;

				V58SweepLookbackBars					= 12;
				V58SweepBreakTicks						= 1;
				V58SweepReclaimTicks					= 0;
				V58IcebergMinVolumeAtPrice				= 65;
				V58IcebergMaxProgressTicks				= 12;
				V58IcebergPassiveNearTicks				= 3;

				EnableV60AdvancedOrderFlow				= true;
				V60TapeWindowSeconds					= 3;
				V60TapeBurstMinPrints					= 2;
				V60TapeBurstMinVolume					= 45;
				V60DomStackMinVolume					= 60;
				V60DomPullMinVolume						= 60;
				V60DomWallMinVolume						= 90;
				V60DeltaLadderMinLevelDelta				= 15;
				V60DeltaLadderMinStackedLevels			= 2;
				V60AbsorptionZoneMinLevels				= 2;
				V60AbsorptionZoneMaxProgressTicks		= 12;
				V60IcebergRepeatPrints					= 2;
				V60IcebergRepeatVolume					= 40;
				EnableV61EdgeQualityEngine				= true;
				UseStableManagedEdgeRenderer			= true; // Add Apply 95: line and marker move as one managed object

				// Internal L2/DOM editor. Default visual rendering is numeric and live-only.
				ShowLiveOrderBookPanel					= true;
				// Research is off by default. The V75 log file prefix is the indicator's own class
				// name.
				ResearchRunMode = 0; // 0=Typical,1=Deep30,2=Max256
				ResearchWindowCalendarDays = 120;
				ResearchWindowEndAnchor = "LIVE_CURRENT_DAY";
				EnableResearchMode						= false;
				EnableV75ResearchLog					= false;
				V75LogOnlyClosedBars					= true;
				V75LogEveryNBar							= 1;
				V75LogFilePrefix						= "RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED";

				// V79 Deep Event Engine. Rule-based only: no ML, no target prediction.
				EnableV79DeepEventEngine				= true;
				// The deep event engine uses the same 2.6 ratio as the other imbalance defaults,
				// with a minimum of 40 lots per level.
				V79ImbalanceRatio						= 2.6;
				V79ImbalanceMinVolume					= 40;
				V79StackedImbalanceMinLevels			= 2;
				V79TapeProxyMinLevels					= 2;
				V79TapeProxyMinVolume					= 55;
				V79SweepEdgeBoostTicks					= 12;

				// V80 Full Event Engine. Memory/rule-based only: no ML, no target prediction.
				EnableV80FullEventEngine				= true;
				// Node scans look back 120 bars and keep the top 6 nodes.
				V80NodeLookbackBars						= 120;
				V80NodeTopCount							= 6;
				V80IcebergMinPrintsAtLevel				= 2;
				V80IcebergMinVolumeAtLevel				= 70;
				V80PullStackProxyMinDelta				= 30;
				V80AbsAPlusMinQuality					= 85;
				V80AbsRequireEdgeForAPlus				= true;
				V83FusionMinScore						= 58;
				V83FusionRequireEdge					= false;
				V83FusionRequireCoreEvent				= true;
				V83IcebergMaxRangeTicks					= 14;
				V83PullStackMaxRangeTicks				= 24;

				// V85 hotfix: keep historical chart consistent with strict Sweep/Fusion core.
				V85SweepToleranceTicks					= 6;
				V85SweepMinWickTicks					= 1;
				V85PullStackMinScore					= 38;
				V85FusionMinVotes						= 2;
				V85FusionSoftEdgeBoost					= true;

				ShowV86ChartEventMarkers				= false;
				ShowV86TapeMarkers						= false;
				ShowV86FootprintMarkers					= false;
				ShowV86IcebergMarkers					= false;
				ShowV86SweepMarkers						= false;
				ShowV86PullStackMarkers					= false;
				V86EventMarkerOffsetTicks				= 10;

				EnableV87CauseEngine					= true;
				V87CauseMinScore						= 58;
				EnableV88AuctionEngine					= true;
				V88SweepMinScore						= 32;
				V88TapeDriveMinScore					= 62;
				V88FootprintStackMinLevels				= 2;
				V88FusionMinScore						= 68;
				V88AcceptRejectHoldTicks				= 1;
				V89SweepAsConfirmationOnly				= true;
				V89AcceptanceUseCloseSide				= false;
				V89FootprintMinScore					= 60;
				V90UseNumericChartLabels				= true;
				V90AcceptanceMinScore					= 58;
				V90UseAcceptanceAsTrigger				= false;
				V90CauseStrongScore						= 85;
				V90FootprintMaxUsefulScore				= 75;

				V91UseNumericAbsDladLabels				= true;
				V91DladMinChartScore					= 45;
				V91AbsMinChartScore						= 40;

				EnableV92EventCooldownFilter			= true;
				// The cooldowns per event family range from 4 to 6 bars. An event that beats the
				// previous one by 20 points is treated as an upgrade.
				V92AbsCooldownBars						= 5;
				V92DladCooldownBars						= 4;
				V92IceCooldownBars						= 6;
				V92PsCooldownBars						= 5;
				V92TrCooldownBars						= 4;
				V92FusCooldownBars						= 6;
				V92UpgradeScoreDelta					= 20;
				V92HideFilteredEventsOnChart			= true;

				V93DisableLegacyAbsDladRender			= true;
				V93NumericOnlyAbsDladRender				= true;

				V94SweepMode							= 2;
				V94SweepLookbackShort					= 8;
				V94SweepLookbackLong					= 20;
				V94FootprintUseLooseTwoStack			= true;
				V94PsUseFailureFallback					= true;

				V95ShowEventArrows						= false;
				V95ShowDominanceMarker					= false;
				V95TightEventSpacing					= true;
				V95BaseArrowOffsetTicks					= 5;
				V95TextOffsetTicks						= 9;
				V95DominanceMinDiff						= 18;

				// The DOM score thresholds here (120) are on a different scale from the 0 to 100
				// quality minimums used elsewhere.
				V96DomMinScore						= 120;
				V97DomExtremeThreshold				= 120;
				V97DomConfluenceThreshold			= 85;
				V97DomNeedsCoreEvent				= true;
				V97DomCoreEventMinScore				= 60;
				V97DomShowOnlyWithFusion			= false;

				V98UseTopEventRenderer				= false;
				V98MaxEventsPerBar					= 3;
				V98CoreEventMinDisplayScore			= 60;
				V98SecondaryEventMinDisplayScore	= 75;
				V98DomMinDisplayScore				= 95;
				V98ShowEventRankPrefix				= false;

				V99EnableOrderBookFoundation		= true;
				V99ShowOrderBookOverlay				= false;
				V99DepthLookAheadTicks				= 16;
				V99WallMinVolume					= 100;
				V99StickyStrongSeconds				= 60;
				V99EdgeNearTicks					= 12;
				V99StackPullMinDelta				= 40;
				V99WallQualityThreshold				= 55;
				V99UseOrderBookInFusion				= true;

				V100BookLadderStrongVolume			= 60;
				V100BookLadderWallVolume			= 120;

				// V104-V110 order book / DOM foundations
				V106EnableDomIntelligence			= true;
				// DOM size tiers are 40, 100 and 200 lots. Orders held 30 seconds count as sticky
				// and 120 seconds as very sticky. A 3-second, 40-lot pattern matches the spoof
				// window.
				V106StrongVolume					= 40;
				V106WallVolume						= 100;
				V106MonsterVolume					= 200;
				V106StickySeconds					= 30;
				V106VeryStickySeconds				= 120;
				V106SpoofSeconds					= 3;
				V106SpoofMinVolume					= 40;
				V106ReloadMinRefreshCount			= 3;
				V106PullStackMinDelta				= 30;
				V106UseDomInEventFusion				= true;

				// V108 compact DOM output
				V108CompactDomMinVolume				= 1;
				V108CompactDomShowNumbersFrom		= 1;
				V108CompactDomPanelWidth			= 280;

				// V110 Wall Score
				V110WallScoreDisplayThreshold		= 45;
				V110WallScoreBoostToFusion			= true;
				V110WallScoreFusionWeight			= 0.40;

				// V113 Module Fusion Core / Past DOM Memory / Tape Reconstruction
				V113EnableModuleFusionCore			= true;
				V113EnablePastDomMemory				= true;
				V113PastDomMemorySeconds			= 1800; // 30 minutes: persistent session wall/iceberg memory, not a volume funnel
				V113PastDomMinRecordedVolume		= 10;
				V113EnableTapeReconstructionCounters= true;

				// V114 AK MAX core: delta efficiency, proxy POC, structure-lite and context clustering
				V114EnableAKMaxCore					= true;
				V114EnableDeltaEfficiency			= true;
				V114EnableCandlePocProxy			= true;
				V114EnableStructureLite				= true;
				V114EnableContextClusterUpgrade		= true;
				V114EnableMasterPrepScore			= true;
				// Delta efficiency is low below 0.018 and is only evaluated when absolute delta is
				// at least 40.
				V114DeltaEfficiencyLowThreshold		= 0.018;
				V114DeltaEfficiencyMinAbsDelta		= 40;
				V114AggFailureMinScore				= 55;
				V114StructureSwingStrength			= 5;
				V114StructureBreakTicks				= 2;
				V114ContextClusterTicks				= 8;
				V114ContextClusterMinScore			= 65;
				V114MasterPrepThreshold				= 90;

				// V115 visual-clean / EVS risk filter. UI only: scoring/data remain active.
				V115EnableVisualCleanMode			= true;
				V115DeltaBarMinAbsDelta				= 60;
				V115OnlyEliteAbsZones				= true;
				V115AbsEliteScore					= 75;
				V115OnlyEliteImbZones				= true;
				V115ImbEliteScore					= 75;
				// V116: chart declutter. Raw events stay in memory/logs; chart keeps only highest-value layers.
				V116CleanInfrastructureMode			= true;
				V116ShowDeltaLadderOnChart			= false;
				V116ShowIcebergOnChart				= false;
				V116AbsEliteScore					= 88;
				V116AbsEliteMinDelta				= 120;
				V116ImbEliteScore					= 82;
				V116ImbEliteMinLevels				= 5;

				V117EdgeMaxDistanceTicks				= 8;
				V117SmartBigTradeMinScore				= 65;

				// V118 clean BigTrade rendering
				V118MuteRawABigTradeLabels				= true;
				V118RenderSmartAOnly					= true;

				// V119 clean BigTrade Box UI. Compatibility flags only.
				V119EnableBigTradeBoxUI					= false;
				V119ShowRawABox							= false;
				V119ShowSmartABox						= false;
				V120ForceLegacyBigTradeBox				= false;
				V120LegacyABoxOpacity					= 30;
				V120LegacyAUsePriceAnchor				= true;
				V120KeepDeltaBar						= false;
				V120KeepDeltaLadder						= false;
				V120KeepIceberg							= false;

				// V121 no-overlap BigTrade renderer.
				V121SingleBigTradeRenderer				= true;
				V121SuppressLegacyBigTradeText			= true;

				// V122 strict one-and-only BigTrade renderer.
				// RawA and SmartA can never both create a box.
				V122ResetRendererStateEachBar			= true;
				V122StrictBigTradeRendererState			= true;
				V122ShowOnlyRealBigTradeBox				= true;
				V122RealBigTradeMinVolume				= 40;
				V122RealBigTradeMinAbsDelta				= 0;

				// V123 clean, signal-focused visual layer
				V123CleanTradingLayout					= true;
				V123ShowOnlyImportantTR					= true;
				V123TRMinAbsDelta						= 90;
				V123TRMinScore							= 65;
				V123TRRequireEdgeOrA					= true;
				V123ShowOnlyStrongDLAD					= true;
				V123DLADMinAbsDelta						= 90;
				V123DLADRequireEdgeOrImpulse			= false;
				V123ShowOnlyImportantDOM				= true;
				V123DOMMinAbsDelta						= 60;
				V123DOMRequireEdgeOrAOrAbs				= true;
				V123ShowOnlyEliteABSLabel				= true;
				V123ABSLabelMinScore					= 75;
				V123ABSLabelMinAbsDelta					= 85;
				V123ShowFUS								= false;
				V123FUSMinScore							= 60;

				// V124 exact single DeltaBar layer. No second delta line/column renderer.
				V124SingleDeltaBarRenderer				= true;
				V124DisableV115DeltaBarRenderer			= true;
				V124KeepLegacyDeltaBarRenderer			= false;
				V125NoDuplicateRenderQA					= true;
				V125SuppressLegacyV60EventLayer			= true;
				V125ApplyCleanFiltersInsideTopRenderer	= true;
				V125UseSingleTopEventRenderer			= true;
				V126CleanInfraBase						= true;
				V126UseCentralEventRendererOnly			= true;
				V126SuppressLegacyAbsDraw				= true;
				V126SuppressLegacyTapeBigTradeDraw		= true;
				V126SuppressLegacyPriceLevelBigTradeDraw= true;
				V126SuppressLegacyV60TextLayer			= true;
				V126KeepFUS								= true;

				// V127 new strategy-ready layer base. Clean production defaults only.
				V127StrategyReadyBase					= true;
				V127UseCleanProductionDefaults			= true;
				V127EnableDeltaEngine					= true;
				V127EnableBigTradeEngine				= true;
				V127ChartShowFUS						= true;
				V127ResearchMode						= false;
				V127LogMode								= false;

				// V128 event-quality foundation. Does NOT alter Master scoring yet.
				V128EnableEventQualityEngine				= true;
				V128UseQualityInMasterPrep					= false;
				V128UseQualityInRenderer					= false;
				V128BigTradeQualityMin						= 60;
				V128AbsQualityMin							= 65;
				V128ImbQualityMin							= 65;
				V128DladQualityMin							= 60;
				V128TrQualityMin							= 65;
				V128DomQualityMin							= 65;
				// The four quality weights sum to 1.00: 0.35 + 0.35 + 0.20 + 0.10.
				V128EdgeWeight								= 0.35;
				V128FlowWeight								= 0.35;
				V128StructureWeight							= 0.20;
				V128FailureWeight							= 0.10;

				// V129 event-quality QA hardening. Visual refinement only.
				V129QualityQaFix				= true;
				V129DisableDomQualityWhenNoDepth	= true;
				V129UseRealDeltaLadderScore			= true;
				V129BestQualityRequiresActiveEvent	= true;
				V129DoNotFilterTopRendererByQuality	= true;
				V129MasterPrepQualityContribution	= false;
				V129MinActiveEventQuality			= 1;

				// V130 only outputs events above requested quality limits.
				V130QualityDisplayFilter			= true;
				V130StrictDepthValidation			= true;
				V130HideDomWhenNoDepth				= false;
				V130HideLowQualityAbs				= true;
				V130HideLowQualityImb				= true;
				V130HideLowQualityDlad				= true;
				V130HideLowQualityTr				= true;
				V130HideLowQualityA					= true;
				// Display minimums are 55 for A and 82 for ABS and IMB. The DOM minimum of 999 is
				// above the 0 to 100 scale of the others.
				V130AQualityDisplayMin				= 55;
				V130AbsQualityDisplayMin			= 82;
				V130ImbQualityDisplayMin			= 82;
				V130DladQualityDisplayMin			= 75;
				V130TrQualityDisplayMin				= 75;
				V130DomQualityDisplayMin			= 999;

				// V131 central event renderer: only the strongest event gets a managed
				// chart object after all existing filters/vetoes. Research logs remain complete.
				V131CentralRendererFix				= true;
				V131ForceCentralRenderer			= true;
				// The central renderer needs a quality of 85. DataLoaded raises any lower saved
				// value back to 85.
				V131CentralMinQuality				= 85;
				V131RenderAbsQualityMin				= 82;
				V131RenderImbQualityMin				= 82;
				V131RenderDladQualityMin			= 75;
				V131RenderTrQualityMin				= 75;
				V131RenderFusQualityMin				= 75;
				V131RenderDomOnlyWithDepth			= false;
				V131MaxCentralEventsPerBar			= 1;

				// AK-V109: V104 ICEBERG/WALL levels are deliberately separate from
				// DOM memory, so current/past DOM intelligence cannot be filtered away here.
				V61EdgeNearTicks						= 10;
				V61DomWallNearTicks						= 12;
				V61FlowAtEdgeTicks						= 8;

				// AK-V241: set the package-default chart to the tested 817 trade-edge
				// behavior. The saved workspace can still override any individual input.
				V356ApplyMbo817Preset();
				V357ApplyCommercialLivePreset();
				V54ApplyHiddenCommercialSafetyDefaults();
			}
			else if (State == State.Configure)
			{
				// Preset and safety defaults run before the aliases are mirrored, and the preset
				// runs once more after them, so its values are the last written for any input both
				// steps set.
				V357ApplyCommercialLivePreset();
				V54ApplyHiddenCommercialSafetyDefaults();
				ApplyUnifiedInputAliases();
				V357ApplyCommercialLivePreset();

				// Index 0 is the primary chart series. Every AddDataSeries or AddVolumetric call
				// below takes the next index, so nextBip must advance exactly once per added
				// series, in the same order. With AccuracyMode 2 and volumetric history on: tick
				// 1, volumetric 2, 15-minute 3, 5-minute 4, 60-minute 5, 240-minute 6. With
				// neither: 15-minute 1, 5-minute 2, 60-minute 3, 240-minute 4.
				int nextBip = 1;
				if (AccuracyMode == 2)
				{
					// A 1-tick series is added only in accuracy mode 2, and hasTickSeries records
					// that it exists.
					AddDataSeries(BarsPeriodType.Tick, 1);
					hasTickSeries = true;
					nextBip = 2;
				}

				if (UseNativeVolumetricHistory)
				{
					ofVolumetricBip = nextBip;
					// The volumetric series uses the chart's own bar type and period, bid/ask
					// delta, and VolumetricTicksPerLevel ticks per level (1 by default).
					AddVolumetric(Instrument.FullName, BarsPeriod.BarsPeriodType, BarsPeriod.Value, VolumetricDeltaType.BidAsk, VolumetricTicksPerLevel);
					nextBip++;
				}
				else
				{
					// -1 marks that no volumetric series exists. DataLoaded only looks up the
					// series when this index is above zero.
					ofVolumetricBip = -1;
				}

				// AK-V39PRO: internal HTF alignment layer for Auction Context Score.
				// 15M gives a clean higher-timeframe bias without changing chart timeframe.
				v221Htf15Bip = nextBip;
				// The 15-minute series is always added, even when the order block module is off.
				AddDataSeries(BarsPeriodType.Minute, 15);
				nextBip++;

				// AK-V179: independent OB full-history input. The user's 1M chart must
				// not weaken OB context, and the 5M chart must stop repeating M5 OBs.
				if (V322ObEnableModule)
				{
					v322ObBip5 = nextBip;
					AddDataSeries(BarsPeriodType.Minute, 5); nextBip++;
					// The 15-minute order block input reuses the series added above instead of
					// adding a second 15-minute series, which is why nextBip does not advance
					// here.
					v322ObBip15 = v221Htf15Bip;
					v322ObBip60 = nextBip;
					AddDataSeries(BarsPeriodType.Minute, 60); nextBip++;
					v322ObBip240 = nextBip;
					AddDataSeries(BarsPeriodType.Minute, 240); nextBip++;
				}
			}
			else if (State == State.DataLoaded)
			{
				// The shown-licence state is cleared, then the check starts with the saved key;
				// its result is kept in akLicOk.
				akLicShown = null;
				akLicOk = RenmeToLicense.Start(AkLicenceKey, 8000);
				// The active connection key is resolved before the transport epoch is reset under
				// the DATA_LOADED reason.
				v218TransportConnectionKey = V218ResolveActiveConnectionKey();
				V218ResetTransportEpoch("DATA_LOADED");
				v53Terminating = false;
				// The trading-day cache is cleared while holding v53SessionKeySync, so code that
				// takes the same lock never sees a half-cleared cache.
				lock (v53SessionKeySync)
				v53TradingDayMinuteCache.Clear();
				// Interlocked writes put both disable flags back to 0 (enabled) with a full memory
				// barrier, so other threads see the reset.
				Interlocked.Exchange(ref v53DepthModuleDisabled, 0);
				Interlocked.Exchange(ref v53TapeSweepDisabled, 0);

				// Presets and safety defaults are applied before the state resets and the
				// instrument preset, and again after the aliases.
				V357ApplyCommercialLivePreset();
				V54ApplyHiddenCommercialSafetyDefaults();
				AKQResetQuoteImpactState();
				AKNResetNativeCoreState();
				V355DResetAdaptiveOfiState(true);
				V355DResetNativeDepthState("DATA_LOADED");
				// Order block state is set up only when the module is enabled, the same condition
				// Configure used to add its series.
				if (V322ObEnableModule) V322ObDataLoaded();
				V56ResolveInstrumentPreset();
				ApplyUnifiedInputAliases();
				// Reapply the same presets after the aliases have mirrored the inputs.
				V357ApplyCommercialLivePreset();
				V54ApplyHiddenCommercialSafetyDefaults();

								// V270 FINAL CORE CLEAN PANEL RULE:
				// Keep research/model/state overlays disabled unless explicitly enabled.
				// Active live panel should show compact MBO signals only.
				v301ShowLivePanel = false;

				// Panels are reset only when V240RespectSavedLegacyInputs is false, so
				// explicitly saved panel settings are not overridden.
				if (!V240RespectSavedLegacyInputs)
				{
// These panel overrides apply only when saved legacy inputs are not respected.
ShowOrderFlowPanel = false;
					ShowEdgeStatePanel = false;
					ShowAuctionContextPanel = false;
					ShowDecisionPanel = false;

					ShowValueMigrationLabels = CustomerShowValueMigrationLabels;
					RenderPanelDuringHistorical = false;
				}


// Diagnostic panels are removed on every load, whatever the flags above say.
V237RemoveAllDiagnosticPanels();

				if (EnableResearchMode)
				{
					// Live signals are off in research mode and on otherwise, as set in the else
					// branch.
					v301ShowLiveSignals = false;

					if (!V240RespectSavedLegacyInputs)
					{
					EnableBacktestVisualMode = false;
					RenderPanelDuringHistorical = false;
					}

					// Final research mode must still be clean on chart.
					if (!V240RespectSavedLegacyInputs)
					{
					EnableLegacyEventStackRender = false;
					ShowLiveCompactSignalText = false;
					ShowLiveDeltaBarOnChart = false;
					ShowLiveKeyEventsOnChart = false;
					ShowLiveAbsorptionEventOnChart = false;
					ShowLiveEvrEventOnChart = false;
					ShowLiveBigTradeEventOnChart = false;
					ShowLiveSweepEventOnChart = false;
					ShowLiveFailedAcceptEventOnChart = false;
					ShowV175LiveSetupPreview = false;
					ShowLiveRejectionEventOnChart = false;
					ShowLiveDeltaLadderOnChart = false;
					ShowLiveIcebergEventOnChart = false;
					ShowLiveImbalanceEventOnChart = false;
					ShowLiveTapeEventOnChart = false;
					ShowLivePullStackEventOnChart = false;
					ShowMasterSetupLabels = false;
					ShowContextLabels = false;
					ShowDeltaLabels = false;
					ShowOrderFlowPanel = false;
					ShowUnifiedEventMarkers = false;
					ShowLiveOrderBookPanel = true;
					}

					// Research mode must never convert simple proxy logic into tradable setups.
					V239AllowProxyEventsInResearch = false;
					V239ShowProxyEventsOnChart = false;
					V240AllowLegacyProxyToConfirmSetups = false;
					// The coverage lifecycle is reset before research is initialized. Only run
					// modes 2 and above also open the V75 research log.
					V281ResetCoverageLifecycleBeforeResearchInit();
					V225InitProfessionalResearch();
					if (ResearchRunMode >= 2) InitV75ResearchLog();
				}
				else
				{
					v301ShowLiveSignals = true;

					if (!V240RespectSavedLegacyInputs)
					{
					EnableBacktestVisualMode = false;
					RenderPanelDuringHistorical = false;
					}
					// Clearing the replay flag lets the historical marker replay run again for
					// this load.
					v235HistoricalReplayDone = false;
				}

				// The session iterator is built over the primary Bars after the data has loaded.
				sessionIterator		= new SessionIterator(Bars);

				// The label font size is clamped to 8 to 24 points: 12 stays 12, 30 becomes 24 and
				// 4 becomes 8. This resource is disposed in the Terminated DX_BASE group.
				textFormat			= new SharpDX.DirectWrite.TextFormat(Core.Globals.DirectWriteFactory, "Arial", Math.Max(8f, Math.Min(24f, (float)CustomerLevelLabelFontSize)));
				V108CompactDomMinVolume = Math.Max(1, V108CompactDomMinVolume);
				V108CompactDomShowNumbersFrom = Math.Max(1, V108CompactDomShowNumbersFrom);
				// The compact DOM panel width comes from OrderBookPanelWidthPixels with a floor of
				// 220: the default 280 stays 280, and 150 would become 220.
				V108CompactDomPanelWidth = Math.Max(220, OrderBookPanelWidthPixels);
				// AK-V109: DOM depth/memory requests are independent of the visual layer.
				V99EnableOrderBookFoundation = true;
				V99ShowOrderBookOverlay = false;
				V106EnableDomIntelligence = true;
				V113EnablePastDomMemory = true;
				// AK-V130 HOTFIX: DOM is shown as a live, depth-confirmed visual layer.
				// Stale depth must never be shown, but a valid live book should remain visible.
				V130HideDomWhenNoDepth = false;

				V131RenderDomOnlyWithDepth = false;
				// Forces 80, replacing the SetDefaults value of 60 and any saved value.
				LiveKeyEventMinScore = 80;


				// Outside research mode, and only when saved legacy inputs are not respected, the
				// live chart text, big-trade drawings and per-event live overlays are turned off.
				if (!EnableResearchMode)
				{
					// LIVE CLEAN DEFAULT:
					// EntryMarkers / archive rendering OFF.
					// Bid/Ask panel ON. Delta bar ON if command layer exists. Optional layers OFF.
					if (!V240RespectSavedLegacyInputs)
					{
					ShowLiveSLTPLevelsOnChart = false;
					ShowLiveCompactSignalText = false;
					ShowMasterSetupLabels = false;
					ShowV175LiveSetupPreview = false;
					ShowUnifiedEventMarkers = false;
					EnableLegacyEventStackRender = false;

					// V252 FINAL: Big Trade is a HISTORICAL AUTHORITY only.
					// No BigTrade line/box/text, no tick label, no signal text.
					ShowBigTradeLine = false;
					ShowSmallBigTradeLabels = false;
					UseBigTradeBoxBackground = false;

					ShowV86ChartEventMarkers = false;
					V98UseTopEventRenderer = false;
					ShowLiveKeyEventsOnChart = false;
					ShowLiveAbsorptionEventOnChart = false;
					ShowLiveEvrEventOnChart = false;
					ShowLiveBigTradeEventOnChart = false;
					ShowLiveSweepEventOnChart = false;
					ShowLiveFailedAcceptEventOnChart = false;
					ShowLiveDeltaLadderOnChart = false;
					ShowLiveIcebergEventOnChart = false;
					ShowLiveImbalanceEventOnChart = false;
					ShowLiveTapeEventOnChart = false;
					ShowLivePullStackEventOnChart = false;
					}
				}
				else
				{
					// In research mode the overrides switch off a smaller set, leaving the other
					// research displays as configured.
					if (!V240RespectSavedLegacyInputs)
					{
					ShowLiveSLTPLevelsOnChart = false;
					ShowLiveAbsorptionEventOnChart = false;
					ShowLiveEvrEventOnChart = false;
					ShowLiveBigTradeEventOnChart = false;
					ShowLiveSweepEventOnChart = false;
					ShowLiveFailedAcceptEventOnChart = false;

					// RESEARCH CLEAN DEFAULT:
					// Big Trade/delta/DOM research remains visible, but Big Trade line/box/text
					// is suppressed. Absorption/EVR/sweep overlays remain controlled separately.
					ShowBigTradeLine = false;
					ShowSmallBigTradeLabels = false;
					UseBigTradeBoxBackground = false;
					}
				}

				// These marker overrides apply in both modes when saved legacy inputs are not
				// respected.
				if (!V240RespectSavedLegacyInputs)
				{
					ShowV86TapeMarkers = false;
					ShowV86FootprintMarkers = false;
					ShowV86SweepMarkers = false;
					ShowV86PullStackMarkers = false;

					V95ShowDominanceMarker = false;
					V116ShowDeltaLadderOnChart = false;
					V116ShowIcebergOnChart = false;
				}
				// Raises the central quality minimum to at least 85 (a saved 70 becomes 85, 90
				// stays) and pins one central event per bar.
				V131CentralMinQuality = Math.Max(85, V131CentralMinQuality);
				V131MaxCentralEventsPerBar = 1;

				// The font sizes have floors. With the defaults: panel 13, marker 13, small max(8,
				// 12) = 12, arrow max(20, 13 + 8) = 21, signal max(10, 16) = 16.
				panelFont			= new SimpleFont("Consolas", PanelFontSize);
				markerFont			= new SimpleFont("Consolas", MarkerFontSize);
				smallFont			= new SimpleFont("Consolas", Math.Max(8, ChartEventFontSize));
				liveArrowFont		= new SimpleFont("Arial", Math.Max(20, MarkerFontSize + 8));
				liveSignalFont		= new SimpleFont("Consolas", Math.Max(10, DeltaFontSize));

				// The last-event display state starts at WAIT with zeroed side, volume, price,
				// delta and scores.
				lastEventText = "WAIT"; lastDominantSide = 0; lastDominantVolume = 0; lastDominantPrice = 0;
				lastBarDelta = 0; lastOfScore = 0; lastStrategyState = "WAIT"; lastContextTag = "MID"; lastSetupTag = "WAIT"; lastContextScore = 0;

				// Sentinels: the first real price is greater than MinValue and less than MaxValue,
				// so it replaces both extremes.
				sessionHigh = double.MinValue;
				sessionLow = double.MaxValue;

				// The per-price live volume maps and bar snapshots are new each load, so nothing
				// from an earlier run carries over.
				liveBuyByPrice			= new Dictionary<int, double>();
				liveSellByPrice			= new Dictionary<int, double>();
				snapshots				= new Dictionary<int, BarOfSnapshot>();
				V370ResetVolumeFilterState();
				// -1 is below every bar index, so the first render scan starts from nothing.
				v1hLastRenderScanIndex      = -1;
				v174ConfirmedSetups         = new Dictionary<int, V174ConfirmedSetup>();
				v135PendingOutcomeLogs      = new SortedDictionary<int, BarOfSnapshot>();
				// The statistics dictionaries and logged-key sets are created fresh in both
				// research and live mode.
				if (EnableResearchMode)
				{
					v151FamilyStats         = new Dictionary<string, V151PerfBucket>();
					v151EdgeStats           = new Dictionary<string, V151PerfBucket>();
					v151DnaStats            = new Dictionary<string, V151PerfBucket>();
					v152CoreStats           = new Dictionary<string, V151PerfBucket>();
					v152FamilyEventStats    = new Dictionary<string, V151PerfBucket>();
					v152EdgeEventStats      = new Dictionary<string, V151PerfBucket>();
					v152DiscoveryStats      = new Dictionary<string, V151PerfBucket>();
					v152PlanStats           = new Dictionary<string, V151PerfBucket>();
					v152LoggedKeys          = new HashSet<string>();
					v153FamilyEventStats    = new Dictionary<string, V151PerfBucket>();
					v153FamilyReactionStats = new Dictionary<string, V151PerfBucket>();
					v153FamilyEventDeltaStats = new Dictionary<string, V151PerfBucket>();
					v153EliteDnaStats       = new Dictionary<string, V151PerfBucket>();
					v153LoggedKeys          = new HashSet<string>();
					v151LoggedKeys          = new HashSet<string>();
				}
				else
				{
					v151FamilyStats         = new Dictionary<string, V151PerfBucket>();
					v151EdgeStats           = new Dictionary<string, V151PerfBucket>();
					v151DnaStats            = new Dictionary<string, V151PerfBucket>();
					v152CoreStats           = new Dictionary<string, V151PerfBucket>();
					v152FamilyEventStats    = new Dictionary<string, V151PerfBucket>();
					v152EdgeEventStats      = new Dictionary<string, V151PerfBucket>();
					v152DiscoveryStats      = new Dictionary<string, V151PerfBucket>();
					v152PlanStats           = new Dictionary<string, V151PerfBucket>();
					v152LoggedKeys          = new HashSet<string>();
					v153FamilyEventStats    = new Dictionary<string, V151PerfBucket>();
					v153FamilyReactionStats = new Dictionary<string, V151PerfBucket>();
					v153FamilyEventDeltaStats = new Dictionary<string, V151PerfBucket>();
					v153EliteDnaStats       = new Dictionary<string, V151PerfBucket>();
					v153LoggedKeys          = new HashSet<string>();
					v151LoggedKeys          = new HashSet<string>();
				}
				unifiedContext              = new UnifiedMarketContext();
				v356gLastChartEpisodeUtc.Clear();
				v356gLastMidasEpisodeUtc.Clear();
				// Creates the MBO state that the Terminated branch shuts down under MBO_SHUTDOWN.
				V281MboInitialize();

				// The render cache, retest tracking, order book snapshot and render error counters
				// return to their empty starting values.
				v222RenderCache             = null;
				v222RenderCacheVersion      = 0;
				v222LastPublishedRenderBar  = -1;
				v222RetestArm               = null;
				v222RetestState             = "IDLE";
				// -1000000 lies far below any bar index, so a bar-distance test against it finds a
				// large gap. The two big-trade render bars below use the same value.
				v222RetestConfirmBar        = -1000000;
				v222RetestTouched           = false;
				v223LastConfirmedSetup      = null;
				v223LastEntrySetup          = null;
				v223OrderBookSnapshot       = null;
				v223OrderBookSnapshotVersion = 0;
				v223LastOrderBookSnapshotBuildUtc = DateTime.MinValue;
				// Tags for managed edge drawings start empty. The Terminated branch removes every
				// tag listed here from the chart.
				v223ManagedEdgeTags.Clear();
				v223ManagedEdgeVersion      = 0;
				v223RenderErrorTotal        = 0;
				v223LastRenderErrorLayer    = "NONE";
				v223LastRenderErrorType     = "NONE";
				v223RenderTargetChanges     = 0;
				v223SignalAuditByBar.Clear();
				v235EntryAuditByBar.Clear();
				v235ReadyAuditByBar.Clear();
				v235HistoricalMarkerTags.Clear();
				v235HistoricalReplayDone      = false;
				v235LastRenderedEventBar.Clear();
				v235LastBigTradeBuyRenderBar  = -1000000;
				v235LastBigTradeSellRenderBar = -1000000;
				// v358BigTradeLock is taken before v368SmartDecisionLock. Taking the two in the
				// opposite order elsewhere could deadlock.
				lock (v358BigTradeLock)
				{
					v358RawBigTradeVisuals.Clear();
					v358SmartBigTradeByBar.Clear();
					lock (v368SmartDecisionLock) v368SmartDecisionByBar.Clear();
					v358DisplayedRawCountByBar.Clear();
					v358HistoricalBigTradeTags.Clear();
					// Big-trade serial numbers start again at 1 for each load.
					v358NextBigTradeSerial = 1;
					v363HistoricalParentsByBar.Clear();
				}
				v363LiveParent            = null;
				v363HistoricalParent      = null;
				v364LiveStrictParent       = null;
				v364HistoricalStrictParent = null;
				// The audit pending list, and below it the raw print ring, trace dedup and trace
				// pending list, are cleared under v364BigTradeAuditLock.
				lock (v364BigTradeAuditLock) v364BigTradeAuditPending.Clear();
				v364BigTradeAuditRows = 0;
				v364BigTradeAuditFlushes = 0;
				// The audit and trace paths are emptied before V364EnsureBigTradeAuditWriter runs,
				// and that writer is only set up when the developer audit is enabled.
				v364BigTradeAuditPath = string.Empty;
				v365BigTradeTracePath = string.Empty;
				v365BigTradeAuditError = "NONE";
				v365BigTradeTraceRows = 0;
				v365UnknownHistoricalPrints = 0;
				v365UnknownLivePrints = 0;
				lock (v364BigTradeAuditLock)
				{
					v365RawPrintRing.Clear();
					v365TraceDedup.Clear();
					v365BigTradeTracePending.Clear();
				}
				v364MarketDataTimeProperty = null;
				v363LastHistoricalTrimTime = DateTime.MinValue;
				// NaN prices and bar -1 mark that no historical or live print is pending, with
				// zero volume and count.
				v363HistoricalLastPrice   = double.NaN;
				v363HistoricalLastSide    = 0;
				v363HistoricalLastBar     = -1;
				v363HistoricalLastEventTime = DateTime.MinValue;
				v363HistoricalPendingVolume = 0.0;
				v363HistoricalPendingCount  = 0;
				v363HistoricalPendingPrice  = double.NaN;
				v363HistoricalPendingTime   = DateTime.MinValue;
				v363HistoricalPendingBar    = -1;
				v363LivePendingVolume       = 0.0;
				v363LivePendingCount        = 0;
				v363LivePendingPrice        = double.NaN;
				v363LivePendingTime         = DateTime.MinValue;
				v363LivePendingBar          = -1;
				v363HistoricalTicksProcessed = 0;
				v363HistoricalParentsQualified = 0;
				if (V367DeveloperBigTradeAuditEnabled()) V364EnsureBigTradeAuditWriter();
				v238FeatureByBar.Clear();
				v251FrozenDecisionContextByBar.Clear();
				v238SetupAuditByBar.Clear();
				v238SetupOptionsByBar.Clear();
				v254BaseSetupOptionsByBar.Clear();
				v254AdditiveSetupOptionsByBar.Clear();
				v238ActiveSetupOptions      = null;
				v254ResolvedWarmupStart     = DateTime.MinValue;
				v254WarmupWindowResolved    = false;
				v254WarmupCoverageOk        = false;
				v254WarmupStateResetDone    = false;
				v254StateResetBar           = -1;
				v254StateResetTime          = DateTime.MinValue;
				v281CanonicalLocationSeedResetDone = false;
				v281CanonicalLocationSeedStart     = DateTime.MinValue;
				v281CanonicalLocationSeedResetBar  = -1;
				v281CanonicalLocationSeedResetTime = DateTime.MinValue;
				v281FirstLoadedTimestamp           = DateTime.MinValue;
				v281LocationSeedResetLagDays       = -1;
				v281WarmupResetLagMinutes          = -1;
				v281CompactAuctionContextRowsSuppressed = 0;
				v281CompactCausalFeatureRowsSuppressed  = 0;
				v281CompactAuctionMemoryRowsSuppressed  = 0;
				v281CompactEventRowsSuppressed          = 0;
				v281CandidateCompactRows                = 0;
				v281CandidateFullRowsSuppressed         = 0;
				v281CandidateFullCriticalRows           = 0;
				v281CandidateFullRareRows               = 0;
				v281CandidateFullSampleRows             = 0;
				v281CandidateFullDeepRows               = 0;
				v281RouteLinkedCandidateIds.Clear();
				v281ModelTriggeredCandidateIds.Clear();
				v281ShadowTriggeredCandidateIds.Clear();
				v281ProductionFillCandidateIds.Clear();
				v281FullAuditedCandidateIds.Clear();
				v281ModelTriggerFullAuditTotal   = 0;
				v281ModelTriggerFullAuditWritten = 0;
				v281ModelTriggerFullAuditMissing = 0;
				v281ShadowTriggerFullAuditTotal   = 0;
				v281ShadowTriggerFullAuditWritten = 0;
				v281ShadowTriggerFullAuditMissing = 0;
				v281ProductionFillFullAuditTotal   = 0;
				v281ProductionFillFullAuditWritten = 0;
				v281ProductionFillFullAuditMissing = 0;
				v281CriticalFullAuditCoverageOk     = false;
				v281CriticalFullAuditCoverageStatus = "NOT_CHECKED";
				v281CandidateFinalizeCount = 0;
				v281CandidateFinalizeTotalMs = 0.0;
				v281CandidateFinalizeMaxMs = 0.0;
				v281CandidateFinalizeWorstId = -1;
				v281CandidateFinalizeWorstBar = -1;
				v281CandidateFinalizeWorstFamily = "NONE";
				v281CandidateFinalizeWorstPhase = "NONE";
				v281CandidateFinalizePhaseTotalMs.Clear();
				v281CandidateFinalizePhaseMaxMs.Clear();
				v281CandidateFinalizePhaseCount.Clear();
				v281EhrResearchDetected = v281EhrResearchEligible = v281EhrResearchNoBasePassed = 0;
				v281EhrResearchQ2Passed = v281EhrResearchScorePassed = v281EhrResearchRotationPassed = 0;
				v281EhrResearchVwapPassed = v281EhrResearchDistancePassed = v281EhrResearchOptions = 0;
				v281ExpiredRoutesByCandidateId.Clear();
				v254BaseOptionCount         = 0;
				v254AdditiveOptionCount     = 0;
				v254BaseCandidateCount      = 0;
				v254AdditiveCandidateCount  = 0;
				// All four semantic hashes restart from the same fixed start value, and their
				// option and candidate counts restart at zero, so totals from an earlier load do
				// not mix in.
				v254BaseOptionSemanticHash      = 1469598103934665603UL;
				v254AdditiveOptionSemanticHash  = 1469598103934665603UL;
				v254BaseCandidateSemanticHash     = 1469598103934665603UL;
				v254AdditiveCandidateSemanticHash = 1469598103934665603UL;
				v238EpisodeLastBar.Clear();
				v238EpisodeStartBar.Clear();
				v238EpisodeSerial.Clear();
				v239PendingThresholdObservations.Clear();
				v239ThresholdObservationKeys.Clear();
				v239ThresholdStats.Clear();
				v239LastThresholdObservationBar.Clear();
				v239ThresholdObservationRows = 0;
				v239ThresholdSummaryRows = 0; v251ThresholdNoHitRows = 0; v251ThresholdOpenRows = 0;
				v239ThresholdSummaryWritten = false;
				v238LastRenderedEventBar.Clear();
				v238LastRenderedSetupBar.Clear();
				v238SetupFamilyCounts.Clear();
				v238BarsWithAnyEvent            = 0;
				v238BarsWithTrueEvent           = 0;
				v238BarsWithProxyOnly           = 0;
				v238BarsWithSetup               = 0;
				v238BarsWithChartConfirmedSetup = 0;
				v238AlternativeCandidatesCreated = 0;
				v238EventObservationCandidatesCreated = 0;
				// Signal ids restart at 1. liveBarIndex starts at -1, below any bar index.
				v223NextSignalId            = 1;
				liveBarIndex = -1;




				// The volumetric bars type is read only when Configure added that series and
				// BarsArray holds that index. hasVolumetric is true only if the cast to
				// VolumetricBarsType succeeds.
				if (BarsArray != null && ofVolumetricBip > 0 && BarsArray.Length > ofVolumetricBip)
				{
					volBars = BarsArray[ofVolumetricBip].BarsType as VolumetricBarsType;
					hasVolumetric = volBars != null;
				}


			}
		}

		#endregion
	}
}
