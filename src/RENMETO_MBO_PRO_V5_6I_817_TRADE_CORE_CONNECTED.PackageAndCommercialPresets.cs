/*
 * Two preset methods that only assign fixed values to the indicator's inputs and read nothing
 * back. V356ApplyMbo817Preset sets the package defaults without condition: the MBO map,
 * confirmation floors, pulse and tape zones, order cells, the impact composite, the deep DOM,
 * back-pressure, the right dock and event display. V357ApplyCommercialLivePreset returns at once
 * unless CommercialLiveBuild is true. Otherwise it forces the discovery and research lanes off and
 * pins the V315 to V321 shadow, box and chart-entry inputs. The two methods assign disjoint sets
 * of inputs, so running them in either order gives the same values.
 */
#region Using declarations
using System;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V356 MBO 817 package preset
        // AK-V241: package-default chart of the tested 817 trade-edge behaviour (SetDefaults only;
        // a saved workspace can still override any individual input).
        private void V356ApplyMbo817Preset()
        {
            // 04B MBO price map: master toggle on, 620 px default, legacy ladder replaced (ON default), flush right.
            CustomerShowMboPriceMap = true;
            // This 620 px map width is a separate input from V299TargetMapWidthPixels (96) and
            // V300RightDockWidthPixels (420) set below; changing one here leaves the others as
            // they are.
            MapWidthPixels = 620;
            MapRightGapPixels = 0;
            MapReplaceLegacyFlowBook = true;

            // v281 adapter diagnostics stay off in the package.
            V281MboEchoDiagnostics = false;
            V281MboWriteRawJournal = false;

            // v283 fail-closed MBO confirmation on the strong 76 floor.
            V283UseMboSetupConfirmation = true;
            // The 6-bar cooldown recurs as its own input in V283, V295, V296, V305 and V313J, so
            // changing it everywhere means editing each of them.
            V283MboCandleDisplayMode = 1;
            V283MboCandleOffsetTicks = 8;
            V283MboCandleCooldownBars = 6;
            // All four V283 score thresholds use 76.0. The same value is also set separately in
            // V295, V296, V303, V304, V313J and V313M, so the strong floor lives in many inputs
            // rather than one.
            V283MboCandleMinScore = 76.0;
            V283MboEventMinScore = 76.0;
            V283MboSetupConfirmMinScore = 76.0;
            V283MboSetupVetoMinScore = 76.0;
            V283MboEventsNearEdgeOnly = true;
            V283SuppressMboCandleWhenSetup = true;

            // v292 pulse / lifecycle / tape zones.
            V292MboDisplayMode = 1;
            V292HeatmapMaxTrails = 40;
            V292ShowPassiveLiquidityHeatmap = false;
            V292ShowIcebergLifelines = true;
            V292ShowTapeZones = true;
            // Sweep values are 3 ticks, 50 volume and a 750 ms window. The synthetic iceberg
            // values below are 3 replacements within 2000 ms.
            V292QueueSweepMinTicks = 3;
            V292QueueSweepMinVolume = 50;
            V292QueueSweepWindowMs = 750;
            V292SyntheticIcebergReplacements = 3;
            V292SyntheticIcebergWindowMs = 2000;
            V292TrappedBreakTicks = 4;
            V292TapeZoneRetentionSeconds = 300;
            // Tape zones use the 68.0 watch value rather than 76.0, with at most 40 zones kept for
            // 300 seconds.
            V292TapeZoneMinScore = 68.0;
            V292TapeZoneMaxZones = 40;

            // v295 order cells: minimum MBO order size shown 10 (recommended).
            V295MinDisplayedOrderVolume = 10;
            // Order and level minimums both sit at 10, the recommended size named in the comment
            // above.
            V295MinDisplayedLevelVolume = 10;
            V295MaxDisplayedOrdersPerLevel = 12;
            V295ManualWallTotalVolume = 0;
            V295ManualWallMinOrders = 3;
            V295AlwaysShowSpecialOrders = true;
            V295HideLevelsWithoutQualifiedOrders = false;
            V295ShowOrderIdInCell = false;
            V295ShowLevelFlags = true;
            V295OrderCellWidthMode = 0;
            // Cell width range here is 18 to 90 px. V299FixedOrderCellPixels (32) and
            // V307MinimumCompactCellPixels (18) are set further down.
            V295OrderCellMinPixels = 18;
            V295OrderCellMaxPixels = 90;
            V295ShowFilteredVolumeSummary = true;
            V295UseCalibratedResearch = true;
            V295MinimumCalibratedScore = 76.0;
            V295ResearchEpisodeCooldownBars = 6;

            // v296 impact-qualified composite on the strong 76 floor.
            V296UseImpactQualifiedMbo = true;
            V296RequireImportantLocation = true;
            V296MinimumAlignedComponents = 2;
            V296MinimumResponseTicks = 2;
            V296MinimumImpactScore = 76.0;
            V296AllowSingleEliteEvent = true;
            // The single-elite value of 88.0 sits 12 points above the 76.0 impact minimum. The
            // opposing-evidence and component limits are 60.0.
            V296SingleEliteMinimumScore = 88.0;
            V296SuppressStaticWallOnly = true;
            V296CompositeCooldownBars = 6;
            V296MaximumOpposingEvidence = 60.0;
            V296MinimumEventComponentScore = 60.0;

            // v297 deep target DOM: 500 ms recommended for 200 levels per side.
            V297SnapshotRefreshMilliseconds = 500;
            // Detailed rows are capped at 40, while far levels are shown from a volume of 1.
            V297MaximumDetailedRows = 40;
            V297ShowEveryFarLevel = true;
            V297FarLevelMinimumVolume = 1;

            // v298 anti-lag back-pressure.
            V298EnableMboAntiLag = true;
            // The queue limits rise from 1000 (recovery) to 5000 (soft) to 20000 (hard). The drain
            // budget grows from 8 ms (normal) to 20 ms (degraded).
            V298SoftQueueLimit = 5000;
            V298HardQueueLimit = 20000;
            V298RecoveryQueueLimit = 1000;
            V298MaximumEventsPerDrain = 2000;
            V298NormalDrainBudgetMilliseconds = 8;
            V298DegradedDrainBudgetMilliseconds = 20;
            // The 1000 ms degraded snapshot interval is twice the 500 ms V297 refresh set above.
            // Recovery waits for 3000 ms.
            V298MaximumSignalLagMilliseconds = 1500;
            V298DegradedSnapshotMilliseconds = 1000;
            V298RecoveryStableMilliseconds = 3000;
            V298AutoRebuildAfterDrops = true;
            V298ShowBackpressureStatus = true;

            // v299 / v300 / v301 FlowBook Pro right dock.
            V299EnableFlowBookPro = true;
            V299TargetMapWidthPixels = 96;
            V299TargetLabelsPerSide = 3;
            V299TargetLabelMinimumScore = 68.0;
            V299FixedOrderCellPixels = 32;
            // Two panel fractions are set, 0.45 for V299 and 0.40 for V300. They are independent
            // inputs.
            V299MaximumPanelChartFraction = 0.45;
            V299ShowTargetDistanceTicks = true;
            V299ShowExactLevelsInTargetMap = true;
            V299ShowBestTargetLabels = true;
            V300CompactHeader = true;
            V300MaximumPanelChartFraction = 0.40;
            V300RightDockWidthPixels = 420;
            V300RightDockGapPixels = 0;
            V300UseSinglePriceSyncedRightDock = true;
            V300ShowAllVisiblePriceLevels = true;
            V301EnableAdaptiveZoomFlowBook = true;
            V301HidePlainL2Text = true;
            V301UseUnifiedBookContextForMbo = true;

            // v303 / v304 / v305 qualified book context and live floors (strong 76, watch 68).
            V303HideHiddenOrderSummary = true;
            V303MaximumDynamicLabelsPerSide = 3;
            // Dynamic labels need 76.0 while the V299 target labels accept 68.0; both allow 3 per
            // side.
            V303MinimumDynamicLabelScore = 76.0;
            V303MinimumStaticWallBookScore = 76.0;
            V303RequireQualifiedEvidenceForBookContext = true;
            V303ShowQualifiedTotalsOnly = true;
            V303StrictMinimumLotCells = true;
            V304AllowQualifiedBookLocationOnChart = true;
            V304BlockStaticWallAsPrimaryDriver = true;
            V304MinimumLiveMboScoreFloor = 76.0;
            V304ShowPrimaryMboDriver = true;
            V305ApplyMboDriverTierLock = true;
            V305DesaturateMboScores = true;
            V305EventTextGapTicks = 4;
            V305EventTriangleOffsetTicks = 4;
            V305MboWatchCooldownBars = 6;
            V305MboWatchScoreFloor = 68.0;
            // Watch markers at the 68.0 floor also require two components and have their own 6-bar
            // cooldown.
            V305RequireTwoComponentsForWatch = true;
            V305ShowDedicatedEventTriangles = true;
            V305ShowDeltaBarTriangle = true;
            V305ShowMboWatchMarkers = true;
            V305ShowNonMboEventTriangles = true;
            V305UseDoubleEventFlash = true;

            // v306 / v307 prominent orders: GC recommended 50 lots.
            V306ShowProminentRestingOrderBadge = true;
            // The 50-lot badge minimum matches V308NativeMinExecutedLots and
            // V308StopChainMinVolume below; each is a separate input.
            V306ProminentOrderMinimumLots = 50;
            V306ProminentOrderBadgeWidthPixels = 40;
            V307PreserveOrderBreakdown = true;
            V307MinimumCompactCellPixels = 18;
            V307MinimumVisibleBreakdownCells = 3;
            V307OverflowBadgeWidthPixels = 30;

            // v308 episode / stop-ice engine (stop-ice floor below the strong 76 floor, above 68).
            V308EnableMboEpisodeEngine = true;
            V308EnableNativeIceLifecycle = true;
            V308EnableInferredStopChain = true;
            V308ShowIceLifecyclePulses = true;
            V308UseEpisodeDriversInMboImpact = true;
            // Episodes live 4000 ms. A stop chain needs at least 3 levels and 50 volume within a
            // 250 ms window.
            V308EpisodeTtlMs = 4000;
            V308NativeMinExecutedLots = 50;
            V308BrokenIceBreakTicks = 2;
            V308StopChainMinLevels = 3;
            V308StopChainMinVolume = 50;
            V308StopChainWindowMs = 250;
            V308StopHoldConfirmTicks = 2;
            V308StopIntoIceZoneTicks = 2;
            V308StopIceCompositeFloor = 72.0;

            // v309A hybrid source quality: proxy lanes research-only, exact MBO for live drivers.
            V309AEnableHybridSourceQuality = true;
            V309AProxyResearchOnly = true;
            V309AUseExactMboForLiveDrivers = true;

            // v313 clean event display; STW off by default to avoid noise.
            V313DDpNearPocTicks = 8;
            V313JShowHafOnChart = true;
            // Only HAF is shown on the chart. The hidden STW still gets its 68.0 watch score.
            V313JShowStwOnChart = false;
            V313JHafConfirmScore = 76.0;
            V313JStwWatchScore = 68.0;
            V313JHafCooldownBars = 6;
            V313JHafEventSupportMinScore = 60.0;
            V313JHafMboSupportMinScore = 68.0;
            // The HAF guard values are an 8-tick prior push over 5 bars and a 12-tick near-edge
            // distance. Duplicates are set as 6 ticks and 8 bars, with an 8.0 score upgrade or an
            // 8-tick new push.
            V313JHafMinPriorPushTicks = 8;
            V313JHafNearEdgeTicks = 12;
            V313JHafPriorPushBars = 5;
            V313JHafRequireEdgeOrMboOrEvent = true;
            V313LUseHafEpisodeGuard = true;
            V313LHafDuplicatePriceTicks = 6;
            V313LHafMaxDuplicateBars = 8;
            V313LHafMinScoreUpgrade = 8.0;
            V313LHafNewPushTicks = 8;
            V313MUseEventBalancePreset = true;
            V313MShowOneMainOneConfirm = true;
            V313MEventConfirmMinScore = 60.0;
            V313MRejectionStrongScore = 76.0;
            // At 85.0, the mid-air minimum is the highest score in this group; event confirmation
            // accepts 60.0.
            V313MAfMidAirMinScore = 85.0;
            V313MContextOnlyMinScore = 76.0;
            V313ODeltaOffsetTicks = 4;
        }
        #endregion

        #region V357 commercial live preset
        // Internal settings a commercial build runs with; reapplied in SetDefaults, Configure and
        // DataLoaded so that saved workspaces and input aliases cannot move them.
        private void V357ApplyCommercialLivePreset()
        {
            // When CommercialLiveBuild is false, every input below keeps whatever value it already
            // holds.
            if (!CommercialLiveBuild)
                return;

            // Developer/evidence lanes: hidden and hard-disabled in the customer build.
            CustomerBigTradeParityAudit = false;
            // All five V357B/V357C discovery, shadow and research switches are set false together
            // with the parity audit.
            V357BEnableMechanismDiscovery = false;
            V357BEnableHistoricalDiscovery = false;
            V357BEnableRealtimeDiscovery = false;
            V357CEnableFrequencyShadow = false;
            V357CEnableBarResearch = false;

            // V315-V316 general shadow lanes (AK-V79E: G1-G7 shadow markers disabled).
            V315ShowGeneralSetupShadowMarkers = false;
            // Shadow markers are off, but the G5 ledger and the G6/G7 renders stay enabled, with
            // score minimums from 55.0 to 75.0.
            V316RenderG6PassiveDefenseEdge = true;
            V316RenderG7ExhaustionFade = true;
            V316EnableG5RelaxedLifecycleLedger = true;
            V316PassiveDefenseAbsMinScore = 65.0;
            V316PassiveDefenseImbMinScore = 75.0;
            V316ExhaustionFadeTapeSeqMinScore = 75.0;
            V316ExhaustionFadeAggFailMinScore = 55.0;

            // V318 trading boxes.
            V318EnableTradingBoxBuilder = true;
            // The box builder, its markers and all five boxes A to E are enabled, yet every V318C
            // chart flag below is false, including the risk lines.
            V318RenderTradingBoxChartMarkers = true;
            V318ShowOnlyConfirmedBoxSideOnChart = true;
            V318CoxMinDirectionalScore = 54.0;
            V318EnableBoxAAfterHoursVwapU1Short = true;
            V318EnableBoxBNyLateHvnShort = true;
            V318EnableBoxCAsiaPocValLong = true;
            V318EnableBoxDNyMidVwapL1PocShort = true;
            V318EnableBoxELondonHvnLong = true;
            V318CoxAExtFailMinScore = 60.0;
            V318CoxADpMinShiftTicks = 1.0;

            // V318C chart boxes (AK-V79E: C, D-VWAP-L1 and D-POC are manual audit / shadow only).
            V318CShowBoxCOnChart = false;
            V318CShowBoxDVwapL1OnChart = false;
            V318CShowBoxDPocOnChart = false;
            V318CShowBoxAOnChart = false;
            V318CShowBoxBOnChart = false;
            V318CShowBoxEOnChart = false;
            V318CRenderRiskLines = false;
            // Dedup values are 12 ticks and 32 bars, with a replacement allowed when its score is
            // better by 10.0.
            V318CEnableSmartEpisodeDedup = true;
            V318CSameBoxSimilarPriceTicks = 12;
            V318CSameBoxWindowBars = 32;
            V318CAllowReplacementIfScoreBetterBy = 10.0;
            V318CInvalidationBufferTicks = 3;
            // Research risk is capped at 80 ticks, with a 3-tick invalidation buffer.
            V318CMaxResearchRiskTicks = 80;

            // V319-V321 tier-1 chart entries (AK-V79E: NY_LATE Box-B only, ASIA rejection Box-C only,
            // NY_MID Box-D only, NY_OPEN research-only).
            V319EnableTier1ExpandedChartEntries = true;
            // Tier-1 expansion is on, but of the show flags only V319ShowLondonLvnShort and
            // V320ShowAsiaAfterHoursVahShort are true. Every V321 show flag is false.
            V319ShowNyLateHvnEdgeTouch = false;
            V319ShowNyOpenVahShort = false;
            V319ShowLondonLvnShort = true;
            V319ShowAsiaDailyValLong = false;
            V319ShowNyMidFailedBreak = false;
            V319UseHtfSoftVeto = true;
            V319MaxEntryEdgeDistanceTicks = 30;
            V319StrongOppositeAbsVetoScore = 85.0;
            V320ShowAsiaAfterHoursVahShort = true;
            V320ShowLondonPocShort = false;
            V320ShowNyOpenVwapL1SweepLongResearch = false;
            V320RequireEdgeTouchForAsiaAfterHoursVah = true;
            V321ShowAsiaAfterHoursVahTouchShort = false;
            V321ShowAsiaAfterHoursVahSweepShort = false;
            V321ShowAsiaAfterHoursVahFailureShort = false;
            V321ShowLondonValTwoSided = false;
            V321ShowMidasNyOpenLong = false;
            V321ShowLondonVwapU1Short = false;
            // These V321 requirement flags are set true even though every V321 show flag above is
            // false.
            V321RequireReclaimForSweepShort = true;
            V321RequireSecondaryTriggerForDPrj = true;
            V321RawEdgeTouchRequiresStrongFlow = true;
        }
        #endregion
    }
}
