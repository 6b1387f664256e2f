#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // v281 research display / logging settings (defaults in SetDefaults).
        [NinjaScriptProperty, Display(Name = "V281 Show Best Validated Entry Markers", GroupName = "v281 Research Display", Order = 1)] public bool V281ShowBestValidatedEntryMarkers { get; set; }
        /// <summary>
        /// Each [NinjaScriptProperty] is a parameter of the generated indicator method. Adding,
        /// removing or reordering these changes that signature and the saved templates.
        /// </summary>
        [NinjaScriptProperty, Display(Name = "V281 Show Pending Ready Markers", GroupName = "v281 Research Display", Order = 2)] public bool V281ShowPendingReadyMarkers { get; set; }
        [NinjaScriptProperty, Display(Name = "V281 Include Validated Frequency Routes", GroupName = "v281 Research Display", Order = 3)] public bool V281IncludeValidatedFrequencyRoutes { get; set; }
        [NinjaScriptProperty, Display(Name = "V281 Best Setups Only On Chart", GroupName = "v281 Research Display", Order = 4)] public bool V281BestSetupsOnlyOnChart { get; set; }
        [NinjaScriptProperty, Display(Name = "V281 Show Research Elite Markers", GroupName = "v281 Research Display", Order = 5)] public bool V281ShowResearchEliteMarkers { get; set; }
        [NinjaScriptProperty, Display(Name = "V281 Long Run Lean Logging", GroupName = "v281 Research Display", Order = 6)] public bool V281LongRunLeanLogging { get; set; }
        [NinjaScriptProperty, Display(Name = "V281 Compact Research Logging", GroupName = "v281 Research Display", Order = 7)] public bool V281CompactResearchLogging { get; set; }

        // v281 real-MBO adapter settings.
        [NinjaScriptProperty, Range(1, 100000), Display(Name = "V281 MBO Large Order Threshold", GroupName = "v281 Real MBO Adapter", Order = 2), Browsable(false)] public int V281MboLargeOrderThreshold { get; set; } = 20;
        /// <summary>
        /// Browsable(false) hides this from the property grid, but it stays a script parameter. The
        /// range is 0.1 to 60 seconds and the default is 3 seconds. Range is metadata only, so
        /// assigning a value in code is not clamped.
        /// </summary>
        [NinjaScriptProperty, Range(100, 60000), Display(Name = "V281 MBO Stale Milliseconds", GroupName = "v281 Real MBO Adapter", Order = 3), Browsable(false)] public double V281MboStaleMilliseconds { get; set; } = 3000;
        /// <summary>
        /// 1 to 50 levels per side, default 10, i.e. 20 levels across both sides.
        /// </summary>
        [NinjaScriptProperty, Range(1, 50), Display(Name = "V281 MBO Core Levels Per Side", GroupName = "v281 Real MBO Adapter", Order = 4), Browsable(false)] public int V281MboCoreLevelsPerSide { get; set; } = 10;
        [NinjaScriptProperty, Range(2, 200), Display(Name = "V281 MBO Max Price Subscriptions", GroupName = "v281 Real MBO Adapter", Order = 5), Browsable(false)] public int V281MboMaxPriceSubscriptions { get; set; } = 40;
        /// <summary>
        /// This is a double, so fractional tick distances up to 400 are accepted.
        /// </summary>
        [NinjaScriptProperty, Range(1, 400), Display(Name = "V281 MBO Max Edge Distance Ticks", GroupName = "v281 Real MBO Adapter", Order = 6), Browsable(false)] public double V281MboMaxEdgeDistanceTicks { get; set; } = 40;
        /// <summary>
        /// Caps diagnostic output between 10 and 100000 lines, default 400.
        /// </summary>
        [NinjaScriptProperty, Range(10, 100000), Display(Name = "V281 MBO Max Diagnostic Lines", GroupName = "v281 Real MBO Adapter", Order = 7), Browsable(false)] public int V281MboMaxDiagnosticLines { get; set; } = 400;
        [NinjaScriptProperty, Display(Name = "V281 MBO Write Shadow Summary", GroupName = "v281 Real MBO Adapter", Order = 8), Browsable(false)] public bool V281MboWriteShadowSummary { get; set; }
        [NinjaScriptProperty, Display(Name = "V281 MBO Write Raw Journal", GroupName = "v281 Real MBO Adapter", Order = 9), Browsable(false)] public bool V281MboWriteRawJournal { get; set; }

        // v283 order-book level settings.
        [NinjaScriptProperty, Range(1, 40), Display(Name = "V283 MBO Event Near Edge Ticks", GroupName = "v283 MBO Order Book", Order = 1), Browsable(false)] public int V283MboEventNearEdgeTicks { get; set; } = 6;
        /// <summary>
        /// Half a second to two minutes, default 3 seconds.
        /// </summary>
        [NinjaScriptProperty, Range(0.5, 120.0), Display(Name = "V283 MBO Sticky Seconds", GroupName = "v283 MBO Order Book", Order = 2), Browsable(false)] public double V283MboStickySeconds { get; set; } = 3.0;
        [NinjaScriptProperty, Range(2, 100), Display(Name = "V283 MBO Cluster Min Orders", GroupName = "v283 MBO Order Book", Order = 3), Browsable(false)] public int V283MboClusterMinOrders { get; set; } = 4;
        /// <summary>
        /// The wall default of 72 sits above the strong default of 60. Nothing here enforces that
        /// order if either is changed.
        /// </summary>
        [NinjaScriptProperty, Range(0.0, 100.0), Display(Name = "V283 MBO Wall Min Quality", GroupName = "v283 MBO Order Book", Order = 4), Browsable(false)] public double V283MboWallMinQuality { get; set; } = 72.0;
        [NinjaScriptProperty, Range(0.0, 100.0), Display(Name = "V283 MBO Strong Min Quality", GroupName = "v283 MBO Order Book", Order = 5), Browsable(false)] public double V283MboStrongMinQuality { get; set; } = 60.0;
        [NinjaScriptProperty, Range(2, 100), Display(Name = "V283 Order Book Imbalance Depth Ticks", GroupName = "v283 MBO Order Book", Order = 6), Browsable(false)] public int V283OrderBookImbalanceDepthTicks { get; set; } = 10;
        /// <summary>
        /// The range allows only 2 to 4 labels, and the default is the maximum.
        /// </summary>
        [NinjaScriptProperty, Range(2, 4), Display(Name = "V283 Order Book Max Wall Labels", GroupName = "v283 MBO Order Book", Order = 7), Browsable(false)] public int V283OrderBookMaxWallLabels { get; set; } = 4;
        [NinjaScriptProperty, Range(0, 3), Display(Name = "V283 Order Book Visual Mode", GroupName = "v283 MBO Order Book", Order = 8), Browsable(false)] public int V283OrderBookVisualMode { get; set; }
        [NinjaScriptProperty, Display(Name = "V283 Show L2 Fallback", GroupName = "v283 MBO Order Book", Order = 9), Browsable(false)] public bool V283ShowL2Fallback { get; set; } = true;
        [NinjaScriptProperty, Display(Name = "V283 Show Only Strong L2", GroupName = "v283 MBO Order Book", Order = 10), Browsable(false)] public bool V283ShowOnlyStrongL2 { get; set; } = true;

        // v285 edge watch settings.
        [NinjaScriptProperty, Range(1, 40), Display(Name = "V285 Remote Edge Radius Ticks", GroupName = "v285 MBO Edge Watch", Order = 1), Browsable(false)] public int V285RemoteEdgeRadiusTicks { get; set; } = 1;
        [NinjaScriptProperty, Display(Name = "V285 Show Order Flow Change", GroupName = "v285 MBO Edge Watch", Order = 2), Browsable(false)] public bool V285ShowOrderFlowChange { get; set; } = true;
        /// <summary>
        /// 2 to 20 watched edges, default 6.
        /// </summary>
        [NinjaScriptProperty, Range(2, 20), Display(Name = "V285 Structural Edge Watch Count", GroupName = "v285 MBO Edge Watch", Order = 3), Browsable(false)] public int V285StructuralEdgeWatchCount { get; set; } = 6;

        // v286 research pass / checkpoint / movement composer settings (defaults in SetDefaults).
        [NinjaScriptProperty, Range(0, 2), Display(Name = "V286 Research Pass Mode", GroupName = "v286 Research Passes", Order = 1, Description = "0 = discovery, 1 = validation (frozen external rule catalog), 2 = full diagnostic (discovery / validation / final OOS split by trading day).")] public int V286ResearchPassMode { get; set; }
        /// <summary>
        /// 1000 to ten million keys.
        /// </summary>
        [NinjaScriptProperty, Range(1000, 10000000), Display(Name = "V286 Max Discovery Keys", GroupName = "v286 Research Passes", Order = 2)] public int V286MaxDiscoveryKeys { get; set; }
        [NinjaScriptProperty, Display(Name = "V286 Enable Periodic Checkpoints", GroupName = "v286 Research Passes", Order = 3)] public bool V286EnablePeriodicCheckpoints { get; set; }
        /// <summary>
        /// 1 to 250 trading days between checkpoints.
        /// </summary>
        [NinjaScriptProperty, Range(1, 250), Display(Name = "V286 Checkpoint Every Trading Days", GroupName = "v286 Research Passes", Order = 4)] public int V286CheckpointEveryTradingDays { get; set; }
        /// <summary>
        /// No validation attribute, so any text is accepted. The expected format and the NONE
        /// sentinel are given in the description.
        /// </summary>
        [NinjaScriptProperty, Display(Name = "V286 Resume Write After Trading Day", GroupName = "v286 Research Passes", Order = 5, Description = "yyyy-MM-dd: rows of trading days up to this day are not written again. NONE = write all.")] public string V286ResumeWriteAfterTradingDay { get; set; }
        [NinjaScriptProperty, Display(Name = "V286 Enable Movement Composer", GroupName = "v286 Movement Composer", Order = 1)] public bool V286EnableMovementComposer { get; set; }
        [NinjaScriptProperty, Range(1, 30), Display(Name = "V286 Composer Response Bars", GroupName = "v286 Movement Composer", Order = 3)] public int V286ComposerResponseBars { get; set; }
        [NinjaScriptProperty, Range(0.0, 100.0), Display(Name = "V286 Composer Min Cause Score", GroupName = "v286 Movement Composer", Order = 4)] public double V286ComposerMinCauseScore { get; set; }
        /// <summary>
        /// This is separate from the adapter's edge limit, which allows up to 400 ticks.
        /// </summary>
        [NinjaScriptProperty, Range(1.0, 200.0), Display(Name = "V286 Composer Max Edge Distance Ticks", GroupName = "v286 Movement Composer", Order = 5)] public double V286ComposerMaxEdgeDistanceTicks { get; set; }
        [NinjaScriptProperty, Range(0.5, 10.0), Display(Name = "V286 Composer Min Structural RR", GroupName = "v286 Movement Composer", Order = 6)] public double V286ComposerMinStructuralRR { get; set; }
        /// <summary>
        /// 4 to 400 ticks.
        /// </summary>
        [NinjaScriptProperty, Range(4, 400), Display(Name = "V286 Composer Max Stop Ticks", GroupName = "v286 Movement Composer", Order = 7)] public int V286ComposerMaxStopTicks { get; set; }
        [NinjaScriptProperty, Display(Name = "V286 Composer Require Structural Destination", GroupName = "v286 Movement Composer", Order = 8)] public bool V286ComposerRequireStructuralDestination { get; set; }

        // v287 live-forward research settings.
        [NinjaScriptProperty, Display(Name = "V287 Enable Live Forward Research", GroupName = "v287 Live Forward Research", Order = 1), Browsable(false)] public bool V287EnableLiveForwardResearch { get; set; }
        /// <summary>
        /// The three minimum scores share a 0–100 scale. The MBO event default of 80 is the
        /// strictest, then core at 75, then setup at 70.
        /// </summary>
        [NinjaScriptProperty, Range(0.0, 100.0), Display(Name = "V287 Live Min Setup Score", GroupName = "v287 Live Forward Research", Order = 2), Browsable(false)] public double V287LiveMinSetupScore { get; set; } = 70.0;
        [NinjaScriptProperty, Range(0.0, 100.0), Display(Name = "V287 Live Min MBO Event Score", GroupName = "v287 Live Forward Research", Order = 3), Browsable(false)] public double V287LiveMinMboEventScore { get; set; } = 80.0;
        [NinjaScriptProperty, Range(0.0, 100.0), Display(Name = "V287 Live Min Core Event Score", GroupName = "v287 Live Forward Research", Order = 4), Browsable(false)] public double V287LiveMinCoreEventScore { get; set; } = 75.0;
        [NinjaScriptProperty, Display(Name = "V287 Log MBO Only Episodes", GroupName = "v287 Live Forward Research", Order = 5), Browsable(false)] public bool V287LogMboOnlyEpisodes { get; set; } = true;
        [NinjaScriptProperty, Display(Name = "V287 Log Strong Core Events", GroupName = "v287 Live Forward Research", Order = 6), Browsable(false)] public bool V287LogStrongCoreEvents { get; set; } = true;

        // v292 M2S composer inference settings (defaults in SetDefaults).
        [NinjaScriptProperty, Display(Name = "V292 Composer Frozen Rule Catalog", GroupName = "v292 M2S Composer", Order = 1, Description = "AUTO = freeze the discovery rules of this run; otherwise the path of a frozen rule catalog.")] public string V292ComposerFrozenRuleCatalog { get; set; }
        [NinjaScriptProperty, Range(1, 36), Display(Name = "V292 Composer Min Qualified Months", GroupName = "v292 M2S Composer", Order = 2)] public int V292ComposerMinQualifiedMonths { get; set; }
        [NinjaScriptProperty, Range(1, 1000), Display(Name = "V292 Composer Min Independent Days", GroupName = "v292 M2S Composer", Order = 3)] public int V292ComposerMinIndependentDays { get; set; }
        /// <summary>
        /// Range 0.001 to 1.0.
        /// </summary>
        [NinjaScriptProperty, Range(0.001, 1.0), Display(Name = "V292 Composer Max FDR Q", GroupName = "v292 M2S Composer", Order = 4)] public double V292ComposerMaxFdrQ { get; set; }
        [NinjaScriptProperty, Display(Name = "V292 Composer Require Positive Purged Halves", GroupName = "v292 M2S Composer", Order = 5)] public bool V292ComposerRequirePositivePurgedHalves { get; set; }
        [NinjaScriptProperty, Display(Name = "V292 Composer Require Positive Absolute Bootstrap", GroupName = "v292 M2S Composer", Order = 6)] public bool V292ComposerRequirePositiveAbsoluteBootstrap { get; set; }
        [NinjaScriptProperty, Range(1, 1000), Display(Name = "V292 Composer Min HFDR Base Days", GroupName = "v292 M2S Composer", Order = 7)] public int V292ComposerMinHfdrBaseDays { get; set; }
        [NinjaScriptProperty, Range(1, 1000), Display(Name = "V292 Composer Min HFDR Conditional Days", GroupName = "v292 M2S Composer", Order = 8)] public int V292ComposerMinHfdrConditionalDays { get; set; }
        [NinjaScriptProperty, Range(1, 1000), Display(Name = "V292 Composer Min Effective Blocks", GroupName = "v292 M2S Composer", Order = 9)] public int V292ComposerMinEffectiveBlocks { get; set; }
        /// <summary>
        /// The executable-trade minimums range from 1 to 100000.
        /// </summary>
        [NinjaScriptProperty, Range(1, 100000), Display(Name = "V292 Composer Min Base Executable Trades", GroupName = "v292 M2S Composer", Order = 10)] public int V292ComposerMinBaseExecutableTrades { get; set; }
        [NinjaScriptProperty, Range(1, 100000), Display(Name = "V292 Composer Min Conditional Executable Trades", GroupName = "v292 M2S Composer", Order = 11)] public int V292ComposerMinConditionalExecutableTrades { get; set; }
        [NinjaScriptProperty, Display(Name = "V292 Composer Enable Portfolio QA", GroupName = "v292 M2S Composer", Order = 12)] public bool V292ComposerEnablePortfolioQa { get; set; }
        [NinjaScriptProperty, Display(Name = "V292 Enable Focused Setup Dimensions", GroupName = "v292 M2S Composer", Order = 13)] public bool V292EnableFocusedSetupDimensions { get; set; }
        [NinjaScriptProperty, Display(Name = "V292 Enable Side Dimension", GroupName = "v292 M2S Composer", Order = 14)] public bool V292EnableSideDimension { get; set; }
        [NinjaScriptProperty, Display(Name = "V292 Enable Time Sub-Phase Dimension", GroupName = "v292 M2S Composer", Order = 15)] public bool V292EnableTimeSubPhaseDimension { get; set; }
        [NinjaScriptProperty, Display(Name = "V292 Enable Event Confirmation Dimension", GroupName = "v292 M2S Composer", Order = 16)] public bool V292EnableEventConfirmationDimension { get; set; }
        [NinjaScriptProperty, Display(Name = "V292 Enable Setup Variant Dimension", GroupName = "v292 M2S Composer", Order = 17)] public bool V292EnableSetupVariantDimension { get; set; }
        /// <summary>
        /// The start hour is inclusive (0–23) and the end hour is exclusive (1–24). For example, 15
        /// and 17 cover hours 15 and 16, and 24 runs to the end of the day. The ranges do not
        /// enforce start before end.
        /// </summary>
        [NinjaScriptProperty, Range(0, 23), Display(Name = "V292 NY Late Early Start Hour", GroupName = "v292 M2S Composer", Order = 18)] public int V292NYLateEarlyStartHour { get; set; }
        [NinjaScriptProperty, Range(1, 24), Display(Name = "V292 NY Late Early End Hour (exclusive)", GroupName = "v292 M2S Composer", Order = 19)] public int V292NYLateEarlyEndHourExclusive { get; set; }
        /// <summary>
        /// All minimum component scores share the 0–100 scale.
        /// </summary>
        [NinjaScriptProperty, Range(0.0, 100.0), Display(Name = "V292 Min Rejection Score", GroupName = "v292 M2S Composer", Order = 20)] public double V292MinRejectionScore { get; set; }
        [NinjaScriptProperty, Range(0.0, 100.0), Display(Name = "V292 Min Exhaustion Score", GroupName = "v292 M2S Composer", Order = 21)] public double V292MinExhaustionScore { get; set; }
        [NinjaScriptProperty, Range(0.0, 100.0), Display(Name = "V292 Min CVD Score", GroupName = "v292 M2S Composer", Order = 22)] public double V292MinCvdScore { get; set; }
        [NinjaScriptProperty, Range(0.0, 100.0), Display(Name = "V292 Min First Touch Score", GroupName = "v292 M2S Composer", Order = 23)] public double V292MinFirstTouchScore { get; set; }
        [NinjaScriptProperty, Range(0.0, 100.0), Display(Name = "V292 Min Delta Bar Score", GroupName = "v292 M2S Composer", Order = 24)] public double V292MinDeltaBarScore { get; set; }
        [NinjaScriptProperty, Range(0.0, 100.0), Display(Name = "V292 Min Sweep Score", GroupName = "v292 M2S Composer", Order = 25)] public double V292MinSweepScore { get; set; }
        [NinjaScriptProperty, Range(0.0, 100.0), Display(Name = "V292 Min Absorption Score", GroupName = "v292 M2S Composer", Order = 26)] public double V292MinAbsorptionScore { get; set; }
        [NinjaScriptProperty, Range(0.0, 100.0), Display(Name = "V292 Min Aggression Failure Score", GroupName = "v292 M2S Composer", Order = 27)] public double V292MinAggressionFailureScore { get; set; }

        // v292 MBO map / lifecycle settings.
        [NinjaScriptProperty, Range(0.0, 100.0), Display(Name = "V292 Front Run Min Score", GroupName = "36. V292 MBO PULSE / HEATMAP", Order = 2), Browsable(false)] public double V292FrontRunMinScore { get; set; } = 65.0;
        /// <summary>
        /// 10 seconds to one hour, default 120 seconds.
        /// </summary>
        [NinjaScriptProperty, Range(10, 3600), Display(Name = "V292 Lifecycle Retention Seconds", GroupName = "36. V292 MBO PULSE / HEATMAP", Order = 3), Browsable(false)] public int V292LifecycleRetentionSeconds { get; set; } = 120;
        [NinjaScriptProperty, Range(0, 2), Display(Name = "V292 MBO Display Mode", GroupName = "36. V292 MBO PULSE / HEATMAP", Order = 4, Description = "0 = all resolved orders, 1 = front 10 plus large/special, 2 = front 6 plus extreme/special."), Browsable(false)] public int V292MboDisplayMode { get; set; }
    }
}
