/*
 * Holds the tuning settings of a market-by-order (MBO) order book indicator as auto-properties on
 * one part of a partial indicator class, so the class's other parts read them as ordinary members.
 * Every setting carries the same three NinjaTrader attributes: Browsable(false) keeps it out of
 * the property grid, NinjaScriptProperty marks it as a NinjaScript input parameter, and Display
 * gives its label, group and sort position. Within a group, settings are ordered by their Order
 * value, not by where they are declared. Each Range attribute bounds one value on its own. A plain
 * assignment in code is not checked against it, and no attribute links one setting to another.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.Concurrent;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region Properties
        /// <summary>
        /// Shown at Order 2 of its group. The group's Order values here (2, 3, 4, 7, 8, 10, 20, 21,
        /// 22, 28 to 31) leave gaps and are declared out of sequence, so the displayed order
        /// follows the numbers only.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Collect Passive Liquidity History (Research Only)", GroupName = "15 V292 Complete MBO", Order = 2)]
        public bool V292ShowPassiveLiquidityHeatmap { get; set; }

        /// <summary>
        /// Independent of V295ShowOrderIdInCell in the Exact MBO DOM group. Each is its own
        /// property, and setting one does not change the other.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Order ID Suffix", GroupName = "15 V292 Complete MBO", Order = 4)]
        public bool V292ShowOrderIdSuffix { get; set; }

        /// <summary>
        /// RangeAttribute treats both ends as allowed, so 1 and 20 are valid counts and 0 or 21 are
        /// not.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Synthetic Iceberg Replacements", GroupName = "15 V292 Complete MBO", Order = 7)]
        [Range(1, 20)]
        public int V292SyntheticIcebergReplacements { get; set; }

        /// <summary>
        /// Milliseconds from 100 to 10000, so the widest window is one hundred times the narrowest,
        /// from 0.1 s to 10 s.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Synthetic Iceberg Window Milliseconds", GroupName = "15 V292 Complete MBO", Order = 8)]
        [Range(100, 10000)]
        public int V292SyntheticIcebergWindowMs { get; set; }

        /// <summary>
        /// Distance in ticks from 1 to 40. Zero is excluded, so at least one tick is always
        /// required.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Trapped Iceberg Break Ticks", GroupName = "15 V292 Complete MBO", Order = 10)]
        [Range(1, 40)]
        public int V292TrappedBreakTicks { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Smart Tape Zones", GroupName = "15 V292 Complete MBO", Order = 28)]
        public bool V292ShowTapeZones { get; set; }

        /// <summary>
        /// Seconds from 10 to 3600, that is, from ten seconds up to one hour.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Tape Zone Retention Seconds", GroupName = "15 V292 Complete MBO", Order = 29)]
        [Range(10, 3600)]
        public int V292TapeZoneRetentionSeconds { get; set; }

        /// <summary>
        /// A double, so fractional values such as 62.5 fall inside the 0 to 100 bounds. Zero is
        /// allowed here, unlike the calibrated and impact scores further down.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Tape Zone Minimum Score", GroupName = "15 V292 Complete MBO", Order = 30)]
        [Range(0, 100)]
        public double V292TapeZoneMinScore { get; set; }

        /// <summary>
        /// A zone count from 5 to 200. It is an int, so a fractional cap cannot be expressed.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Tape Zone Maximum Zones", GroupName = "15 V292 Complete MBO", Order = 31)]
        [Range(5, 200)]
        public int V292TapeZoneMaxZones { get; set; }

        /// <summary>
        /// Measured in lots from 1 to 10000. With the recommended 10, a 9-lot order falls below the
        /// threshold and a 10-lot order meets it, as the description's "at or above" wording
        /// implies.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Minimum MBO Order Size Shown — 10 (Recommended)", GroupName = "16 V295 Exact MBO DOM", Order = 1, Description = "Only individual MBO orders at or above this quantity are drawn as numbered cells. Level totals still include every order.")]
        [Range(1, 10000)]
        public int V295MinDisplayedOrderVolume { get; set; }

        /// <summary>
        /// Caps numbered cells per price level at 1 to 40, separately from the per-order size
        /// filter above.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Maximum Numbered Orders Per Level", GroupName = "16 V295 Exact MBO DOM", Order = 2)]
        [Range(1, 40)]
        public int V295MaxDisplayedOrdersPerLevel { get; set; }

        /// <summary>
        /// Compares a whole level's total, not single orders, and ranges up to 100000 lots, ten
        /// times the per-order ceiling.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Minimum Level Total Volume", GroupName = "16 V295 Exact MBO DOM", Order = 3)]
        [Range(1, 100000)]
        public int V295MinDisplayedLevelVolume { get; set; }

        /// <summary>
        /// Zero lies inside the range, and the display name marks it as the adaptive choice. Any
        /// value from 1 to 100000 is a fixed lot count.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Manual Large Order Lots (0 Adaptive)", GroupName = "16 V295 Exact MBO DOM", Order = 4)]
        [Range(0, 100000)]
        public int V295ManualLargeOrderVolume { get; set; }

        /// <summary>
        /// Uses the same zero convention. Nothing here requires the extreme threshold to exceed the
        /// large one, so 500 for large and 200 for extreme both pass their own range checks.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Manual Extreme Order Lots (0 Adaptive)", GroupName = "16 V295 Exact MBO DOM", Order = 5)]
        [Range(0, 100000)]
        public int V295ManualExtremeOrderVolume { get; set; }

        /// <summary>
        /// Uses the same zero convention, applied to a level's wall total rather than to single
        /// orders.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Manual Wall Total Lots (0 Adaptive)", GroupName = "16 V295 Exact MBO DOM", Order = 6)]
        [Range(0, 100000)]
        public int V295ManualWallTotalVolume { get; set; }

        /// <summary>
        /// Starts at 1, so unlike the three manual lot settings above it has no zero or adaptive
        /// value.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Wall Minimum Order Count", GroupName = "16 V295 Exact MBO DOM", Order = 7)]
        [Range(1, 100)]
        public int V295ManualWallMinOrders { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Always Show Iceberg/Refill/Spoof Orders", GroupName = "16 V295 Exact MBO DOM", Order = 8)]
        public bool V295AlwaysShowSpecialOrders { get; set; }

        /// <summary>
        /// A bool switch. As an auto-property it reads false until assigned.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Hide Levels With No Qualified Orders", GroupName = "16 V295 Exact MBO DOM", Order = 9)]
        public bool V295HideLevelsWithoutQualifiedOrders { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Queue Rank In Cells", GroupName = "16 V295 Exact MBO DOM", Order = 10)]
        public bool V295ShowQueueRank { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Order ID Suffix In Cells", GroupName = "16 V295 Exact MBO DOM", Order = 11)]
        public bool V295ShowOrderIdInCell { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Wall/Iceberg Flags", GroupName = "16 V295 Exact MBO DOM", Order = 12)]
        public bool V295ShowLevelFlags { get; set; }

        /// <summary>
        /// An int that encodes a two-way choice. Only 0 and 1 are in range, and the display name
        /// maps 0 to proportional and 1 to equal widths.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Order Cell Width 0 Proportional 1 Equal", GroupName = "16 V295 Exact MBO DOM", Order = 13)]
        [Range(0, 1)]
        public int V295OrderCellWidthMode { get; set; }

        /// <summary>
        /// The minimum range of 12 to 60 overlaps the maximum range of 30 to 180 below. A minimum
        /// of 50 and a maximum of 40 therefore both pass, because each bound is checked alone.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Minimum Order Cell Pixels", GroupName = "16 V295 Exact MBO DOM", Order = 14)]
        [Range(12, 60)]
        public int V295OrderCellMinPixels { get; set; }

        /// <summary>
        /// The ceiling ranges from 30 to 180 pixels, so its highest value is three times the
        /// minimum setting's highest value.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Maximum Order Cell Pixels", GroupName = "16 V295 Exact MBO DOM", Order = 15)]
        [Range(30, 180)]
        public int V295OrderCellMaxPixels { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Filtered/Hidden Volume Summary", GroupName = "16 V295 Exact MBO DOM", Order = 16)]
        public bool V295ShowFilteredVolumeSummary { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Use Calibrated Research Score", GroupName = "17 V295 Research Calibration", Order = 1)]
        public bool V295UseCalibratedResearch { get; set; }

        /// <summary>
        /// A double from 1 to 100. Zero is excluded, unlike the tape-zone score, which allows 0.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Minimum Calibrated Research Score", GroupName = "17 V295 Research Calibration", Order = 2)]
        [Range(1, 100)]
        public double V295MinimumCalibratedScore { get; set; }

        /// <summary>
        /// Bars from 0 to 60, with zero included as a valid cooldown length.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Research Episode Cooldown Bars", GroupName = "17 V295 Research Calibration", Order = 3)]
        [Range(0, 60)]
        public int V295ResearchEpisodeCooldownBars { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Enable 200-Level Target DOM", GroupName = "17 V297 Deep Target DOM", Order = 1, Description = "Shows a deep hybrid ladder for target discovery. Exact MBO remains near price; remote rows use lightweight native L2.")]
        public bool V297EnableDeepTargetDom { get; set; }

        /// <summary>
        /// Per side, so at the upper bound of 600 both sides together can hold 1200 price levels,
        /// and at the lower bound 100.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Target Levels Per Side", GroupName = "17 V297 Deep Target DOM", Order = 2, Description = "Maximum displayed/retained bid and ask price levels per side. NOTE: the performance-mode preset overwrites this on load — use 'Depth display levels per side' to pin an explicit value.")]
        [Range(50, 600)]
        public int V297TargetLevelsPerSide { get; set; }

        /// <summary>
        /// At 500 ms the snapshot refreshes twice per second, and at the 250 ms floor four times
        /// per second.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Snapshot Refresh Milliseconds", GroupName = "17 V297 Deep Target DOM", Order = 3, Description = "Higher values reduce CPU and allocation pressure. 500 ms is recommended for 200 levels per side.")]
        [Range(250, 2000)]
        public int V297SnapshotRefreshMilliseconds { get; set; }

        /// <summary>
        /// Caps fully detailed rows at 12 to 120. This is below the 50-level minimum of the
        /// per-side target count above.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Maximum Detailed Rows", GroupName = "17 V297 Deep Target DOM", Order = 4, Description = "Caps rows that receive full order cells/text. Remaining levels are still rendered as thin target strips.")]
        [Range(12, 120)]
        public int V297MaximumDetailedRows { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Every Far Level", GroupName = "17 V297 Deep Target DOM", Order = 5, Description = "Paints every retained remote level as a thin strip. Disable only if the GPU is weak.")]
        public bool V297ShowEveryFarLevel { get; set; }

        /// <summary>
        /// Aggregated volume from 1 to 1000 lots. Its ceiling is a tenth of the exact-DOM
        /// order-size ceiling.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Far Level Minimum Volume", GroupName = "17 V297 Deep Target DOM", Order = 6, Description = "Minimum aggregated L2 volume for remote target rows.")]
        [Range(1, 1000)]
        public int V297FarLevelMinimumVolume { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Use Impact-Qualified MBO", GroupName = "18 V296 MBO Impact", Order = 1)]
        public bool V296UseImpactQualifiedMbo { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Require Important Location", GroupName = "18 V296 MBO Impact", Order = 2)]
        public bool V296RequireImportantLocation { get; set; }

        /// <summary>
        /// A component count from 1 to 8. Requiring 1 accepts any single aligned component.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Minimum Aligned Components", GroupName = "18 V296 MBO Impact", Order = 4)]
        [Range(1, 8)]
        public int V296MinimumAlignedComponents { get; set; }

        /// <summary>
        /// Ticks from 0 to 30. Zero is allowed, which asks for no minimum response distance.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Minimum Causal Response Ticks", GroupName = "18 V296 MBO Impact", Order = 5)]
        [Range(0, 30)]
        public int V296MinimumResponseTicks { get; set; }

        /// <summary>
        /// Declared after Order 4 and 5 but carries Order 3, so it is shown third in its group.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Minimum Composite Impact Score", GroupName = "18 V296 MBO Impact", Order = 3)]
        [Range(1, 100)]
        public double V296MinimumImpactScore { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Allow Single Elite Event", GroupName = "18 V296 MBO Impact", Order = 7)]
        public bool V296AllowSingleEliteEvent { get; set; }

        /// <summary>
        /// A separate 1 to 100 score that stands alone. Nothing ties it above or below the
        /// composite minimum.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Single Elite Minimum Score", GroupName = "18 V296 MBO Impact", Order = 8)]
        [Range(1, 100)]
        public double V296SingleEliteMinimumScore { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Suppress Static Wall-Only", GroupName = "18 V296 MBO Impact", Order = 9)]
        public bool V296SuppressStaticWallOnly { get; set; }

        /// <summary>
        /// Order 6 is declared between Order 9 and Order 10, so it sits mid-group when shown.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Composite Cooldown Bars", GroupName = "18 V296 MBO Impact", Order = 6)]
        [Range(0, 30)]
        public int V296CompositeCooldownBars { get; set; }

        /// <summary>
        /// A maximum from 0 to 100. Setting 0 permits no opposing evidence at all.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Maximum Opposing Evidence", GroupName = "18 V296 MBO Impact", Order = 10)]
        [Range(0, 100)]
        public double V296MaximumOpposingEvidence { get; set; }

        /// <summary>
        /// A per-event floor from 1 to 100, distinct from the composite score floor at Order 3.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Minimum Event Component Score", GroupName = "18 V296 MBO Impact", Order = 11)]
        [Range(1, 100)]
        public double V296MinimumEventComponentScore { get; set; }

        /// <summary>
        /// Belongs to the "13 V292 MBO Visuals" group even though it is declared among later
        /// groups. Zero is allowed, which gives no remote levels per side.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Remote Important Levels Per Side", GroupName = "13 V292 MBO Visuals", Order = 25)]
        [Range(0, 20)]
        public int V292RemoteImportantLevelsPerSide { get; set; }

        /// <summary>
        /// Carries Order 24, so it is shown before the per-side count declared above it, which has
        /// Order 25.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Remote Important Levels", GroupName = "13 V292 MBO Visuals", Order = 24)]
        public bool V292ShowRemoteImportantLevels { get; set; }

        /// <summary>
        /// Lots from 1 to 5000, paired in the same group with the window and tick settings below.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Queue Sweep Minimum Volume", GroupName = "15 V292 Complete MBO", Order = 22)]
        [Range(1, 5000)]
        public int V292QueueSweepMinVolume { get; set; }

        /// <summary>
        /// Carries Order 20, the first of the three queue-sweep settings, although it is declared
        /// second.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Queue Sweep Window Milliseconds", GroupName = "15 V292 Complete MBO", Order = 20)]
        [Range(100, 5000)]
        public int V292QueueSweepWindowMs { get; set; }

        /// <summary>
        /// Ticks from 1 to 50. Zero is excluded.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Queue Sweep Minimum Ticks", GroupName = "15 V292 Complete MBO", Order = 21)]
        [Range(1, 50)]
        public int V292QueueSweepMinTicks { get; set; }

        /// <summary>
        /// Shown at Order 3, between the two other switches near the top of group 15.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Iceberg Lifelines", GroupName = "15 V292 Complete MBO", Order = 3)]
        public bool V292ShowIcebergLifelines { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Enable AK FlowBook Pro", GroupName = "20 V299 FlowBook Pro", Order = 1, Description = "AK exact-MBO order cells near price plus a compressed deep target map.")]
        public bool V299EnableFlowBookPro { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show 200x2 Deep Target Map", GroupName = "20 V299 FlowBook Pro", Order = 2)]
        public bool V299ShowDeepTargetMap { get; set; }

        /// <summary>
        /// Pixels from 72 to 180, so the widest map is two and a half times the narrowest.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Target Map Width Pixels", GroupName = "20 V299 FlowBook Pro", Order = 3)]
        [Range(72, 180)]
        public int V299TargetMapWidthPixels { get; set; }

        /// <summary>
        /// Labels from 0 to 20 per side. Zero is allowed and gives none.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Target Labels Per Side", GroupName = "20 V299 FlowBook Pro", Order = 4)]
        [Range(0, 20)]
        public int V299TargetLabelsPerSide { get; set; }

        /// <summary>
        /// A double from 0 to 100, so 0 places no score floor on labels.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Target Label Minimum Score", GroupName = "20 V299 FlowBook Pro", Order = 5)]
        [Range(0, 100)]
        public double V299TargetLabelMinimumScore { get; set; }

        /// <summary>
        /// Pixels from 22 to 64. This range differs from the V295 minimum and maximum cell-pixel
        /// ranges; the description ties this value to the equal width mode.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Equal Order Cell Pixels", GroupName = "20 V299 FlowBook Pro", Order = 6, Description = "Used when Order Cell Width mode is Equal. Queue-front remains nearest the price column.")]
        [Range(22, 64)]
        public int V299FixedOrderCellPixels { get; set; }

        /// <summary>
        /// A fraction, so 0.5 means half. The V300 setting with the same display name allows 0.25
        /// to 0.55, and the two ranges overlap only between 0.35 and 0.55.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Maximum Panel Chart Fraction", GroupName = "20 V299 FlowBook Pro", Order = 7)]
        [Range(0.35, 0.80)]
        public double V299MaximumPanelChartFraction { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Target Distance Ticks", GroupName = "20 V299 FlowBook Pro", Order = 8)]
        public bool V299ShowTargetDistanceTicks { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Mark Exact Levels In Target Map", GroupName = "20 V299 FlowBook Pro", Order = 9)]
        public bool V299ShowExactLevelsInTargetMap { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Best Target Labels", GroupName = "20 V299 FlowBook Pro", Order = 10)]
        public bool V299ShowBestTargetLabels { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Enable MBO Anti-Lag", GroupName = "19 V298 MBO Anti-Lag", Order = 1)]
        public bool V298EnableMboAntiLag { get; set; }

        /// <summary>
        /// The soft range of 500 to 50000 overlaps the hard range of 1000 to 100000. A soft limit
        /// of 20000 with a hard limit of 5000 still passes, because each is bounded alone.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Soft Queue Limit", GroupName = "19 V298 MBO Anti-Lag", Order = 2)]
        [Range(500, 50000)]
        public int V298SoftQueueLimit { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Hard Queue Limit", GroupName = "19 V298 MBO Anti-Lag", Order = 3)]
        [Range(1000, 100000)]
        public int V298HardQueueLimit { get; set; }

        /// <summary>
        /// The lower bound is 0, unlike the soft and hard limits, so a recovery limit of zero is
        /// accepted.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Recovery Queue Limit", GroupName = "19 V298 MBO Anti-Lag", Order = 4)]
        [Range(0, 10000)]
        public int V298RecoveryQueueLimit { get; set; }

        /// <summary>
        /// Events from 100 to 20000 per drain. This counts events, while the two budgets below are
        /// measured in milliseconds.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Maximum Events Per Drain", GroupName = "19 V298 MBO Anti-Lag", Order = 5)]
        [Range(100, 20000)]
        public int V298MaximumEventsPerDrain { get; set; }

        /// <summary>
        /// Milliseconds from 1 to 25. The degraded budget below allows up to 50, but nothing
        /// requires it to be the larger of the two.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Normal Drain Budget Milliseconds", GroupName = "19 V298 MBO Anti-Lag", Order = 6)]
        [Range(1, 25)]
        public int V298NormalDrainBudgetMilliseconds { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Degraded Drain Budget Milliseconds", GroupName = "19 V298 MBO Anti-Lag", Order = 7)]
        [Range(1, 50)]
        public int V298DegradedDrainBudgetMilliseconds { get; set; }

        /// <summary>
        /// Milliseconds from 100 to 10000, that is, from 0.1 s to 10 s.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Maximum MBO Signal Lag Milliseconds", GroupName = "19 V298 MBO Anti-Lag", Order = 8)]
        [Range(100, 10000)]
        public int V298MaximumSignalLagMilliseconds { get; set; }

        /// <summary>
        /// The 350 to 5000 ms range overlaps the 250 to 2000 ms snapshot refresh range in the deep
        /// DOM group. A degraded value can therefore be set below the normal refresh interval.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Degraded Snapshot Milliseconds", GroupName = "19 V298 MBO Anti-Lag", Order = 10)]
        [Range(350, 5000)]
        public int V298DegradedSnapshotMilliseconds { get; set; }

        /// <summary>
        /// Carries Order 9, so it is shown before the degraded snapshot setting declared above it
        /// with Order 10.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Recovery Stable Milliseconds", GroupName = "19 V298 MBO Anti-Lag", Order = 9)]
        [Range(250, 15000)]
        public int V298RecoveryStableMilliseconds { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Auto Rebuild Exact Book After Drops", GroupName = "19 V298 MBO Anti-Lag", Order = 11)]
        public bool V298AutoRebuildAfterDrops { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Backpressure Status", GroupName = "19 V298 MBO Anti-Lag", Order = 12)]
        public bool V298ShowBackpressureStatus { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Compact Header", GroupName = "21 V300 Right Dock FlowBook", Order = 6)]
        public bool V300CompactHeader { get; set; }

        /// <summary>
        /// Shown at Order 5, above the compact header switch with Order 6. Its 0.25 to 0.55 range
        /// is narrower than the V299 panel fraction's range.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Maximum Panel Chart Fraction", GroupName = "21 V300 Right Dock FlowBook", Order = 5)]
        [Range(0.25, 0.55)]
        public double V300MaximumPanelChartFraction { get; set; }
        #endregion
    }
}
