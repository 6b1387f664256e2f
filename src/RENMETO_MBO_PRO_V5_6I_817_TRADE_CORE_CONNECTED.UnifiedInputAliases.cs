/*
 * Copies the visible inputs onto the internal settings the engines read, overwriting every one of
 * those settings on each call. Sub-feature toggles are ANDed with their group's master toggle, so
 * a master switched off hides the whole group. Order-flow and MBO size thresholds come either from
 * the v56Resolved* preset values or from the manual inputs, chosen by
 * CustomerUseInstrumentPresetThresholds. Some inputs fan out to several settings at once, such as
 * the near-level flag and the proxy-event flag.
 */
#region Using declarations
using System;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // The visible Customer* inputs are the product surface; the engines read the internal settings.
        // Called in Configure (before the data series are added) and in DataLoaded (before the presets are reapplied).
        private void ApplyUnifiedInputAliases()
        {
            // Data sources.
            UseNativeVolumetricHistory = CustomerUseNativeVolumetricData;
            // Tick reconstruction takes precedence. Both flags on gives 2, volumetric data alone
            // gives 1, and neither gives 0.
            AccuracyMode = CustomerUseHistoricalTickReconstruction ? 2 : (CustomerUseNativeVolumetricData ? 1 : 0);
            V1PUseVolumetricFallback = CustomerHistoricalBigTradeUseVapFallback;
            V322ObEnableModule = CustomerShowMtfOrderBlocks;

            // Profile levels.
            ShowDevelopingLevels = CustomerShowProfileLevels;
            ShowFinalPeriodSegments = CustomerShowProfileLevels;
            // Naked levels and HVN/LVN need both the profile master toggle and their own toggle.
            // Developing and final segments follow the master toggle alone.
            ShowNakedLevels = CustomerShowProfileLevels && CustomerShowNakedProfileLevels;
            ShowHVNLVN = CustomerShowProfileLevels && CustomerShowHvnLvnLevels;
            // Negative input is clamped to 0, so a mistyped -5 becomes 0 nodes rather than a
            // negative count.
            MaxNodesPerProfile = Math.Max(0, CustomerProfileNodesPerPeriod);
            ShowLabels = CustomerShowLevelLabels;
            ShowValueMigrationLabels = CustomerShowValueMigrationLabels;

            // VWAPs.
            ShowVWAP = CustomerShowVwapLevels;
            // Bands and naked VWAPs need the VWAP master toggle. The naked VWAP reuses the naked
            // profile-level toggle rather than having its own.
            ShowVWAPBands1 = CustomerShowVwapLevels && CustomerShowVwapBand1;
            ShowVWAPBands2 = CustomerShowVwapLevels && CustomerShowVwapBand2;
            ShowPreviousVWAP = CustomerShowVwapLevels;
            ShowNakedVWAP = CustomerShowVwapLevels && CustomerShowNakedProfileLevels;

            // Order-flow thresholds.
            V60TapeBurstMinVolume = CustomerUseInstrumentPresetThresholds ? v56ResolvedTapeBurstVolume : CustomerTapeBurstMinimumVolume;
            // The v56Resolved* fields are read at call time. A preset resolved after this call
            // only reaches the engines on the next call.
            V79ImbalanceRatio = CustomerUseInstrumentPresetThresholds ? v56ResolvedImbalanceRatio : CustomerDiagonalImbalanceRatio;
            V79ImbalanceMinVolume = CustomerUseInstrumentPresetThresholds ? v56ResolvedImbalanceMinimumVolume : CustomerImbalanceMinimumVolume;
            V60DeltaLadderMinLevelDelta = CustomerUseInstrumentPresetThresholds ? v56ResolvedDeltaLadderLevel : CustomerDeltaLadderMinimumLevelDelta;
            DeltaLadderStackedLevelsThreshold = CustomerUseInstrumentPresetThresholds ? v56ResolvedDeltaLadderLevels : CustomerDeltaLadderMinimumStackedLevels;
            // The merge window has no preset alternative, so it always follows the manual input.
            TapeMergeWindowMs = CustomerBigTradeMergeWindowMs;
            V399MinRefills = CustomerUseInstrumentPresetThresholds ? v56ResolvedIcebergRefills : CustomerIcebergMinimumRefills;
            DeltaNormalMin = CustomerUseInstrumentPresetThresholds ? v56ResolvedDelta : CustomerDeltaMinimumAbs;
            BigTradeMinVolume = CustomerUseInstrumentPresetThresholds ? v56ResolvedBigTrade : CustomerBigTradeMinimumLots;
            V295MinDisplayedOrderVolume = CustomerUseInstrumentPresetThresholds ? v56ResolvedMboMinimumOrder : CustomerMboMinimumOrderLots;
            V308NativeMinExecutedLots = CustomerUseInstrumentPresetThresholds ? v56ResolvedIcebergConsumed : CustomerIcebergMinimumConsumedLots;
            V292QueueSweepMinVolume = CustomerUseInstrumentPresetThresholds ? v56ResolvedQueueSweepVolume : CustomerQueueSweepMinimumVolume;
            V292QueueSweepMinTicks = CustomerUseInstrumentPresetThresholds ? v56ResolvedQueueSweepLevels : CustomerQueueSweepMinimumLevels;

            // Chart events.
            V356GEnableDeltaAlert = CustomerEnableDeltaAlert;
            ShowLiveDeltaBarOnChart = CustomerShowDelta;
            ShowV86ChartEventMarkers = CustomerShowImportantEvents;
            ShowV86IcebergMarkers = CustomerShowImportantEvents && CustomerShowIcebergEvents;
            ShowV86FootprintMarkers = CustomerShowImportantEvents && CustomerShowDiagonalImbalanceEvents;
            V239ShowProxyEventsOnChart = CustomerAllowProxyEvents;
            V239AllowProxyEventsInResearch = CustomerAllowProxyEvents;
            ShowV238AbsorptionEvent = CustomerShowImportantEvents && CustomerShowAbsorptionEvents;
            ShowV238AggressionFailureEvent = CustomerShowImportantEvents && CustomerShowAggressionFailureEvents;
            ShowV238DeltaLadderEvent = CustomerShowImportantEvents && CustomerShowDeltaLadderEvents;
            ShowV238CvdDivergenceEvent = CustomerShowImportantEvents && CustomerShowCvdDivergenceEvents;
            // One input drives both the exhaustion and trap events, so they can't be shown
            // separately.
            ShowV238ExhaustionEvent = CustomerShowImportantEvents && CustomerShowExhaustionTrapEvents;
            ShowV238TrapEvent = CustomerShowImportantEvents && CustomerShowExhaustionTrapEvents;
            ShowV238LiquidityVacuumEvent = CustomerShowImportantEvents && CustomerShowLiquidityVacuumEvents;
            ShowV238DiagonalEvent = CustomerShowImportantEvents && CustomerShowDiagonalImbalanceEvents;
            ShowV238TapeSweepEvent = CustomerShowImportantEvents && CustomerShowTapeSweepEvents;
            ShowV238IcebergEvent = CustomerShowImportantEvents && CustomerShowIcebergEvents;
            ShowV238PullStackEvent = CustomerShowImportantEvents && CustomerShowPullStackEvents;
            // The chained assignment sets rejection and sweep visibility to the same value.
            ShowV239RejectionEvent = ShowV239SweepEvent = CustomerShowImportantEvents && CustomerShowRejectionSweepEvents;
            // The single near-important-levels flag feeds chart events, MBO events and the
            // location requirement together, so all three switch as one.
            V238ChartEventsNearEdgeOnly = CustomerEventsNearImportantLevelsOnly;
            V238ChartEventNearEdgeTicks = CustomerEventNearEdgeTicks;
            V283MboEventsNearEdgeOnly = CustomerEventsNearImportantLevelsOnly;
            V296RequireImportantLocation = CustomerEventsNearImportantLevelsOnly;
            V283MboEventNearEdgeTicks = CustomerMboEventNearEdgeTicks;
            V239AllowHistoricalTapeTiming = CustomerAllowHistoricalTapeEvents;
            RenderEventsLastDays = CustomerRenderRecentDays;

            // MBO FlowBook.
            ShowLiveOrderBookPanel = CustomerShowMboFlowBook;
            OrderBookPanelWidthPixels = CustomerFlowBookWidthPixels;
            V283ShowMboEventsOnChart = CustomerShowMboEventMarkers;
            V283ShowL2Fallback = CustomerShowL2Fallback;
            V295ShowQueueRank = CustomerShowMboQueueRank;
            V297EnableDeepTargetDom = CustomerShowDeepTargetMap;
            // Performance mode 0 gives 80 levels per side, mode 2 gives 240, and any other value
            // gives 160. A positive display-levels input overrides this, so mode 2 with an input
            // of 50 yields 50, while an input of 0 keeps 240.
            V297TargetLevelsPerSide = CustomerPerformanceMode == 0 ? 80 : (CustomerPerformanceMode == 2 ? 240 : 160);
            if (CustomerDepthDisplayLevelsPerSide > 0)
                V297TargetLevelsPerSide = CustomerDepthDisplayLevelsPerSide;
            // The large-order threshold is floored at 1, so a preset or input of 0 becomes 1.
            // V295ManualLargeOrderVolume, set from the same source on the next line, is not
            // floored.
            V281MboLargeOrderThreshold = Math.Max(1, CustomerUseInstrumentPresetThresholds ? v56ResolvedMboLargeOrder : CustomerMboLargeOrderLots);
            V295ManualLargeOrderVolume = CustomerUseInstrumentPresetThresholds ? v56ResolvedMboLargeOrder : CustomerMboLargeOrderLots;
            V295ManualExtremeOrderVolume = CustomerUseInstrumentPresetThresholds ? v56ResolvedMboExtremeOrder : CustomerMboExtremeOrderLots;
        }
    }
}
