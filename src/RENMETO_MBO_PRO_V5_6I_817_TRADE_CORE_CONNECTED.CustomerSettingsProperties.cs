/*
 * Declares the indicator's customer inputs as public auto-properties with no logic of their own.
 * Their attributes drive the NinjaTrader property grid: Display sets each label, group heading and
 * position, Range bounds numeric entry, and NinjaScriptProperty adds the value to the indicator's
 * parameter set. No property has an initializer, so each reads 0 or false until something assigns
 * it. Integer codes select choices such as presets, modes, line styles and panel corners, and the
 * meaning of each code is given only in the Display text. A private helper returns false
 * unconditionally, so the developer Big Trade audit stays off for every caller.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // Big Trade Audit is internal developer data and is always disabled in customer builds.
        private bool V367DeveloperBigTradeAuditEnabled() { return false; }

        /// <summary>
        /// Three-way code limited to 0..2, with the Display name marking 1 as Balanced and the
        /// description naming Strict and High Recall as the other two. Range only limits what the
        /// property grid accepts, and the auto-property setter does not clamp. A value assigned
        /// from code can therefore fall outside 0..2, and this holds for every ranged property
        /// below.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2)]
        [Display(Name = "Event Sensitivity — 1 Balanced (Recommended)", GroupName = "00 General", Order = 1, Description = "Balanced is the customer default: it keeps important moves while suppressing weak/noisy events. Strict is quieter; High Recall is more sensitive and noisier.")]
        public int CustomerSignalSensitivity { get; set; }

        /// <summary>
        /// Day count of 1..60 that limits how far back historical BigTrades and events are drawn.
        /// The description says level calculations are unaffected by this window.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 60)]
        [Display(Name = "History Display Days — Recommended: 30", GroupName = "00 General", Order = 2, Description = "Shows historical BigTrades, Smart BigTrade decisions and important events for this many recent days. Thirty days is the recommended balance between context and load speed; all level calculations remain intact.")]
        public int CustomerRenderRecentDays { get; set; }

        /// <summary>
        /// Plain toggle with no Range, described as adding feed sync, queue lag, event rate and
        /// render timing figures to the FlowBook header.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Performance Health (Advanced)", GroupName = "00 General", Order = 3, Description = "Shows live feed-to-bar sync, MBO queue lag, event rates and render timing inside the FlowBook header. Off by default and does not change trading logic.")]
        public bool CustomerShowPerformanceHealth { get; set; }
        /// <summary>
        /// This property has Display but no NinjaScriptProperty. It still appears in 00 General at
        /// Order 4, but it is not among the parameters the platform passes when the indicator is
        /// created from other scripts.
        /// </summary>
        [Display(Name = "Show LAB research signals (V376/V386)", GroupName = "00 General", Order = 4, Description = "Draws the experimental mined-setup arrows/labels (ABS-T, ABS-A, CVD-R with +TRAP tag). Research visualization only — routed nowhere, no trading impact. Default off.")]
        public bool CustomerShowLabResearchSignals { get; set; }

        /// <summary>
        /// Also lacks NinjaScriptProperty. Range admits 0..600, and the description gives 0 as the
        /// code that keeps the Performance Mode preset of 80, 160 or 240 levels per side. Order 0
        /// puts it above the other 04A Advanced MBO entries, which start at 1.
        /// </summary>
        [Range(0, 600)]
        [Display(Name = "Depth display levels per side (0 = auto preset)", GroupName = "04A Advanced MBO", Order = 0, Description = "Overrides the performance-mode preset for displayed/retained bid+ask levels per side (50..600). 0 keeps the preset value (80/160/240 by Performance Mode). Display/data only — no trading impact.")]
        public int CustomerDepthDisplayLevelsPerSide { get; set; }

        /// <summary>
        /// Code 0..8 per the description: 0 Auto Detect, 1 GC, 2 MGC, 3 ES, 4 MES, 5 NQ, 6 MNQ, 7
        /// CL, 8 Custom. Only the integer is stored, so renumbering these codes would change what
        /// existing settings select.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 8)]
        [Display(Name = "Instrument Preset — 1 GC (Recommended)", GroupName = "00A Instrument & Performance", Order = 1, Description = "0 Auto Detect, 1 GC, 2 MGC, 3 ES, 4 MES, 5 NQ, 6 MNQ, 7 CL, 8 Custom. Presets are professional starting points; GC is the validated default for this release.")]
        public int CustomerInstrumentPreset { get; set; }

        /// <summary>
        /// Described as taking Delta, BigTrade, footprint and MBO thresholds from the preset chosen
        /// by CustomerInstrumentPreset. Candle Volume Filter tiers are described as having their
        /// own source switch.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Use Preset Thresholds", GroupName = "00A Instrument & Performance", Order = 2, Description = "When On, Delta, BigTrade, footprint and MBO thresholds are derived from the selected instrument preset. Candle Volume Filter tiers have their own independent source switch in group 03 so manual tier edits are never silently ignored.")]
        public bool CustomerUseInstrumentPresetThresholds { get; set; }

        /// <summary>
        /// Code 0..2: 0 Fast, 1 Professional, 2 Maximum Detail. The description ties the code to
        /// visual refresh rate and the size of the exact-MBO window.
        /// CustomerDepthDisplayLevelsPerSide refers back to this mode when it is left at 0.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2)]
        [Display(Name = "Performance Mode — 1 Professional", GroupName = "00A Instrument & Performance", Order = 3, Description = "0 Fast uses slower visual refresh and a smaller MBO subscription window. 1 Professional is recommended. 2 Maximum Detail refreshes more often and uses a larger exact-MBO window.")]
        public int CustomerPerformanceMode { get; set; }

        /// <summary>
        /// Described as adding a 1-tick series to rebuild historical parent and sweep BigTrades,
        /// trading chart load speed for that history.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Load 1-Tick History for Parent BigTrades", GroupName = "00A Instrument & Performance", Order = 4, Description = "Recommended On. Adds a 1-tick series to reconstruct historical parent/sweep BigTrades. Turn Off only when fastest possible chart loading is more important than historical BigTrade reconstruction.")]
        public bool CustomerUseHistoricalTickReconstruction { get; set; }

        /// <summary>
        /// Described as needed for exact historical bid/ask footprint, Delta Ladder, diagonal
        /// imbalance and candle volume filters.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Load Native Volumetric History", GroupName = "00A Instrument & Performance", Order = 5, Description = "Recommended On. Required for exact historical Bid/Ask footprint, Delta Ladder, diagonal imbalance and candle volume filters.")]
        public bool CustomerUseNativeVolumetricData { get; set; }

        /// <summary>
        /// Filter switch with no Range; the two tick distances that follow sit directly under it in
        /// 01A Event Controls.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Events Only Near Important Levels", GroupName = "01A Event Controls", Order = 1)]
        public bool CustomerEventsNearImportantLevelsOnly { get; set; }

        /// <summary>
        /// Tick distance limited to 2..80; the MBO distance below has the same bounds but is a
        /// separate value.
        /// </summary>
        [NinjaScriptProperty]
        [Range(2, 80)]
        [Display(Name = "Event Near-Level Distance (Ticks)", GroupName = "01A Event Controls", Order = 2)]
        public int CustomerEventNearEdgeTicks { get; set; }

        /// <summary>
        /// Kept apart from CustomerEventNearEdgeTicks so MBO impact events can use 18 ticks while
        /// footprint and context events use 16, as the description states.
        /// </summary>
        [NinjaScriptProperty]
        [Range(2, 80)]
        [Display(Name = "MBO Near-Level Distance (Ticks) — GC Default: 18", GroupName = "01A Event Controls", Order = 3, Description = "Separate from footprint events so the validated GC defaults remain exact: 16 ticks for footprint/context events and 18 ticks for consolidated MBO impact events.")]
        public int CustomerMboEventNearEdgeTicks { get; set; }

        /// <summary>
        /// The Show toggles from here through Order 14 are plain bools with no Range, and each
        /// hides or shows one event family. Their Order values set their sequence in the grid.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Rejection / Sweep", GroupName = "01A Event Controls", Order = 4)]
        public bool CustomerShowRejectionSweepEvents { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Absorption", GroupName = "01A Event Controls", Order = 5)]
        public bool CustomerShowAbsorptionEvents { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Aggression Failure", GroupName = "01A Event Controls", Order = 6)]
        public bool CustomerShowAggressionFailureEvents { get; set; }

        /// <summary>
        /// Delta Ladder is one of the events the Native Volumetric History setting is described as
        /// needed for historically.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Delta Ladder", GroupName = "01A Event Controls", Order = 7)]
        public bool CustomerShowDeltaLadderEvents { get; set; }

        /// <summary>
        /// Diagonal imbalance is likewise described as depending on native volumetric history for
        /// exact historical values.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Diagonal Imbalance", GroupName = "01A Event Controls", Order = 8)]
        public bool CustomerShowDiagonalImbalanceEvents { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show CVD Divergence", GroupName = "01A Event Controls", Order = 9)]
        public bool CustomerShowCvdDivergenceEvents { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Exhaustion / Trap", GroupName = "01A Event Controls", Order = 10)]
        public bool CustomerShowExhaustionTrapEvents { get; set; }

        /// <summary>
        /// Tape Sweep is named in the historical tape-timing description as staying available in
        /// realtime even when historical tape events are off.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Tape Sweep", GroupName = "01A Event Controls", Order = 11)]
        public bool CustomerShowTapeSweepEvents { get; set; }

        /// <summary>
        /// Iceberg events have their own score override (ICE) and the consumed-lots and refill
        /// thresholds in 07 Manual Thresholds.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Iceberg Events", GroupName = "01A Event Controls", Order = 12)]
        public bool CustomerShowIcebergEvents { get; set; }

        /// <summary>
        /// Liquidity Vacuum, like Tape Sweep, is described as still available in realtime when
        /// historical tape-timing events are off.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Liquidity Vacuum", GroupName = "01A Event Controls", Order = 13)]
        public bool CustomerShowLiquidityVacuumEvents { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Pull / Stack", GroupName = "01A Event Controls", Order = 14)]
        public bool CustomerShowPullStackEvents { get; set; }

        /// <summary>
        /// Code 0..1. 0 is described as applying first-touch, reclaim, exact-footprint and
        /// directional-response rules. 1 is described as using score thresholds alone while
        /// source-quality and data-health guards stay on.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 1)]
        [Display(Name = "Event Validation — 0 Validated Context", GroupName = "01A Event Controls", Order = 15, Description = "0 keeps the validated context rules such as first-touch, reclaim, exact-footprint and directional response. 1 uses the selected score thresholds only, while source-quality and data-health guards remain active.")]
        public int CustomerEventValidationMode { get; set; }

        /// <summary>
        /// When true, the description allows events labelled as proxies to appear when exact data
        /// is missing.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Allow Approximate / Proxy Events", GroupName = "01A Event Controls", Order = 16, Description = "Recommended Off. When On, explicitly labelled proxy events may appear when exact data is unavailable. Exact MBO and exact volumetric events remain preferred.")]
        public bool CustomerAllowProxyEvents { get; set; }

        /// <summary>
        /// Described as off by default because historical feeds may not keep true millisecond tape
        /// timing.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Allow Historical Tape-Timing Events", GroupName = "01A Event Controls", Order = 17, Description = "Recommended Off because historical feeds may not preserve true millisecond tape timing. Realtime Tape Sweep and Liquidity Vacuum remain available.")]
        public bool CustomerAllowHistoricalTapeEvents { get; set; }

        /// <summary>
        /// Switch that heads 01B at Order 0, above the fourteen score fields at Orders 1..14. The
        /// description says that when it is off, the validated thresholds and the global
        /// sensitivity apply instead.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Use Manual Event Scores", GroupName = "01B Event Score Overrides", Order = 0, Description = "Off (recommended) uses the validated GC event thresholds plus the global Strict/Balanced/High Recall setting. On uses the visible per-event scores below. Unchanged fields already equal the validated GC Balanced defaults.")]
        public bool CustomerUseManualEventScoreOverrides { get; set; }

        /// <summary>
        /// Every override in this group uses a 1..100 score scale. The GC default in each Display
        /// name is only label text, since the property has no initializer.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "REJ Minimum Score — GC Default: 75", GroupName = "01B Event Score Overrides", Order = 1)]
        public int CustomerRejectionMinimumScore { get; set; }

        /// <summary>
        /// SWP score, quoted GC default 82, is higher than the REJ default of 75 even though both
        /// come from the same Show Rejection / Sweep toggle.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "SWP Minimum Score — GC Default: 82", GroupName = "01B Event Score Overrides", Order = 2)]
        public int CustomerSweepMinimumScore { get; set; }

        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "ABS Minimum Score — GC Default: 75", GroupName = "01B Event Score Overrides", Order = 3)]
        public int CustomerAbsorptionMinimumScore { get; set; }

        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "AF Minimum Score — GC Default: 75", GroupName = "01B Event Score Overrides", Order = 4)]
        public int CustomerAggressionFailureMinimumScore { get; set; }

        /// <summary>
        /// PS score belongs with the Show Pull / Stack toggle in 01A.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "PS Minimum Score — GC Default: 80", GroupName = "01B Event Score Overrides", Order = 5)]
        public int CustomerPullStackMinimumScore { get; set; }

        /// <summary>
        /// CVD score, quoted GC default 88, is the second-highest default in the group after EXH at
        /// 90.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "CVD Minimum Score — GC Default: 88", GroupName = "01B Event Score Overrides", Order = 6)]
        public int CustomerCvdMinimumScore { get; set; }

        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "VAC Minimum Score — GC Default: 85", GroupName = "01B Event Score Overrides", Order = 7)]
        public int CustomerVacuumMinimumScore { get; set; }

        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "DL Minimum Score — GC Default: 82", GroupName = "01B Event Score Overrides", Order = 8)]
        public int CustomerDeltaLadderMinimumScore { get; set; }

        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "IMB Minimum Score — GC Default: 82", GroupName = "01B Event Score Overrides", Order = 9)]
        public int CustomerDiagonalMinimumScore { get; set; }

        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "TS Minimum Score — GC Default: 85", GroupName = "01B Event Score Overrides", Order = 10)]
        public int CustomerTapeSweepMinimumScore { get; set; }

        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "ICE Minimum Score — GC Default: 85", GroupName = "01B Event Score Overrides", Order = 11)]
        public int CustomerIcebergMinimumScore { get; set; }

        /// <summary>
        /// EXH and TRAP share one Show toggle but have separate score thresholds, 90 and 85 by the
        /// quoted defaults.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "EXH Minimum Score — GC Default: 90", GroupName = "01B Event Score Overrides", Order = 12)]
        public int CustomerExhaustionMinimumScore { get; set; }

        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "TRAP Minimum Score — GC Default: 85", GroupName = "01B Event Score Overrides", Order = 13)]
        public int CustomerTrapMinimumScore { get; set; }

        /// <summary>
        /// Described as applying only to the consolidated exact-MBO marker. Raw order cells and
        /// aggregated FlowBook liquidity are shown regardless of this score.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "MBO Event Minimum Score — GC Default: 80", GroupName = "01B Event Score Overrides", Order = 14, Description = "Applies to the consolidated exact-MBO event marker. Raw order cells and aggregated FlowBook liquidity remain visible independently.")]
        public int CustomerMboEventMinimumScore { get; set; }

        /// <summary>
        /// Plain bool display toggles for the 04A Advanced MBO group, Orders 1..5, follow the
        /// depth-level override at Order 0.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show MBO Event Markers", GroupName = "04A Advanced MBO", Order = 1)]
        public bool CustomerShowMboEventMarkers { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Exact Order Cells", GroupName = "04A Advanced MBO", Order = 2)]
        public bool CustomerShowMboOrderCells { get; set; }

        /// <summary>
        /// Controls whether L2 depth may be shown when MBO data is unavailable.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Allow L2 Fallback When MBO Is Unavailable", GroupName = "04A Advanced MBO", Order = 3)]
        public bool CustomerShowL2Fallback { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Queue Rank", GroupName = "04A Advanced MBO", Order = 4)]
        public bool CustomerShowMboQueueRank { get; set; }

        /// <summary>
        /// Display name marks this map as heavier to draw than the other MBO layers.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Deep Liquidity Target Map (Heavier)", GroupName = "04A Advanced MBO", Order = 5)]
        public bool CustomerShowDeepTargetMap { get; set; }

        /// <summary>
        /// Toggles for the 05A Advanced Levels group; the HVN/LVN node count at Order 6 ends the
        /// group.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Naked Profile Levels", GroupName = "05A Advanced Levels", Order = 1)]
        public bool CustomerShowNakedProfileLevels { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show HVN / LVN", GroupName = "05A Advanced Levels", Order = 2)]
        public bool CustomerShowHvnLvnLevels { get; set; }

        /// <summary>
        /// VWAP 1-sigma and 2-sigma bands have separate toggles, so either can be shown alone.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show VWAP 1-Sigma Bands", GroupName = "05A Advanced Levels", Order = 3)]
        public bool CustomerShowVwapBand1 { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show VWAP 2-Sigma Bands", GroupName = "05A Advanced Levels", Order = 4)]
        public bool CustomerShowVwapBand2 { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Value Migration Labels", GroupName = "05A Advanced Levels", Order = 5)]
        public bool CustomerShowValueMigrationLabels { get; set; }

        /// <summary>
        /// Count of HVN/LVN nodes per profile, limited to 1..6, so the grid cannot set it to zero.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 6)]
        [Display(Name = "HVN/LVN Nodes Per Profile", GroupName = "05A Advanced Levels", Order = 6)]
        public int CustomerProfileNodesPerPeriod { get; set; }

        /// <summary>
        /// Label toggles for 05C Level Appearance. They pair with the line toggles in 05A, so a
        /// level can be drawn without its label.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Current POC / VAH / VAL Labels", GroupName = "05C Level Appearance", Order = 1)]
        public bool CustomerShowCurrentProfileLabels { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show HVN / LVN Labels", GroupName = "05C Level Appearance", Order = 2)]
        public bool CustomerShowHvnLvnLabels { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Naked Level Labels", GroupName = "05C Level Appearance", Order = 3)]
        public bool CustomerShowNakedLevelLabels { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show VWAP Labels", GroupName = "05C Level Appearance", Order = 4)]
        public bool CustomerShowVwapLabels { get; set; }

        /// <summary>
        /// Font size limited to 8..24, shared by the level labels this group turns on.
        /// </summary>
        [NinjaScriptProperty]
        [Range(8, 24)]
        [Display(Name = "Level Label Font Size", GroupName = "05C Level Appearance", Order = 5)]
        public int CustomerLevelLabelFontSize { get; set; }

        /// <summary>
        /// Label width in pixels, limited to 80..240.
        /// </summary>
        [NinjaScriptProperty]
        [Range(80, 240)]
        [Display(Name = "Level Label Width Pixels", GroupName = "05C Level Appearance", Order = 6)]
        public int CustomerLevelLabelWidthPixels { get; set; }

        /// <summary>
        /// Line style code 0..4 mapped as written in the Display name. Order jumps from 6 to 10 so
        /// the four style codes form their own block after the label settings.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 4)]
        [Display(Name = "Profile Line Style — 0 Solid / 1 Dash / 2 Dot / 3 DashDot / 4 DashDotDot", GroupName = "05C Level Appearance", Order = 10)]
        public int CustomerProfileLineStyle { get; set; }

        /// <summary>
        /// Same 0..4 style code as the profile lines, held separately so POC can be styled
        /// differently.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 4)]
        [Display(Name = "POC Line Style — 0 Solid / 1 Dash / 2 Dot / 3 DashDot / 4 DashDotDot", GroupName = "05C Level Appearance", Order = 11)]
        public int CustomerPocLineStyle { get; set; }

        [NinjaScriptProperty]
        [Range(0, 4)]
        [Display(Name = "HVN/LVN Line Style — 0 Solid / 1 Dash / 2 Dot / 3 DashDot / 4 DashDotDot", GroupName = "05C Level Appearance", Order = 12)]
        public int CustomerHvnLvnLineStyle { get; set; }

        [NinjaScriptProperty]
        [Range(0, 4)]
        [Display(Name = "Naked Level Line Style — 0 Solid / 1 Dash / 2 Dot / 3 DashDot / 4 DashDotDot", GroupName = "05C Level Appearance", Order = 13)]
        public int CustomerNakedLevelLineStyle { get; set; }

        /// <summary>
        /// Width limited to 1..5; Order 23 places it after the style codes at 10..13.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 5)]
        [Display(Name = "HVN/LVN Line Width", GroupName = "05C Level Appearance", Order = 23)]
        public int CustomerHvnLvnLineWidth { get; set; }

        /// <summary>
        /// Master switch for the context panel, described as a summary that produces no signals.
        /// The Show entries at Orders 10..17 pick its sections.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Market Context Panel", GroupName = "06 Market Context Panel", Order = 1, Description = "Shows a compact non-signal summary of data health, auction state, nearest location, effort versus result, MBO control, Initial Balance, value migration and completed 15-minute context.")]
        public bool CustomerShowMarketContextPanel { get; set; }

        /// <summary>
        /// Corner code 0..3: 0 Top Left, 1 Top Right, 2 Bottom Left, 3 Bottom Right.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 3)]
        [Display(Name = "Panel Position — 0 Top Left / 1 Top Right / 2 Bottom Left / 3 Bottom Right", GroupName = "06 Market Context Panel", Order = 2)]
        public int CustomerContextPanelPosition { get; set; }

        /// <summary>
        /// Panel width in pixels, limited to 300..560.
        /// </summary>
        [NinjaScriptProperty]
        [Range(300, 560)]
        [Display(Name = "Panel Width Pixels", GroupName = "06 Market Context Panel", Order = 3)]
        public int CustomerContextPanelWidthPixels { get; set; }

        [NinjaScriptProperty]
        [Range(9, 16)]
        [Display(Name = "Panel Font Size", GroupName = "06 Market Context Panel", Order = 4)]
        public int CustomerContextPanelFontSize { get; set; }

        /// <summary>
        /// Background opacity as a percent limited to 20..95, so the grid cannot make the panel
        /// fully clear or fully solid.
        /// </summary>
        [NinjaScriptProperty]
        [Range(20, 95)]
        [Display(Name = "Panel Background Opacity %", GroupName = "06 Market Context Panel", Order = 5)]
        public int CustomerContextPanelBackgroundOpacity { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Data Health", GroupName = "06 Market Context Panel", Order = 10)]
        public bool CustomerContextPanelShowDataHealth { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Auction / Acceptance", GroupName = "06 Market Context Panel", Order = 11)]
        public bool CustomerContextPanelShowAuction { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Nearest Location", GroupName = "06 Market Context Panel", Order = 12)]
        public bool CustomerContextPanelShowLocation { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Effort vs Result", GroupName = "06 Market Context Panel", Order = 13)]
        public bool CustomerContextPanelShowFlow { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show MBO Control", GroupName = "06 Market Context Panel", Order = 14)]
        public bool CustomerContextPanelShowMbo { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Initial Balance", GroupName = "06 Market Context Panel", Order = 15)]
        public bool CustomerContextPanelShowInitialBalance { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show D/W/M Value Migration", GroupName = "06 Market Context Panel", Order = 16)]
        public bool CustomerContextPanelShowValueMigration { get; set; }

        /// <summary>
        /// Described as using only the last fully closed 15-minute bar and never the developing
        /// one.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Completed HTF 15M Context", GroupName = "06 Market Context Panel", Order = 17, Description = "Uses only the last fully closed 15-minute bar; the developing 15-minute candle is never used.")]
        public bool CustomerContextPanelShowHtf15 { get; set; }

        /// <summary>
        /// Manual thresholds in lots or volume, each limited to 1..100000. Large and Extreme share
        /// that range, and nothing here keeps Extreme at or above Large, so the two are independent
        /// inputs.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100000)]
        [Display(Name = "MBO Large Order Lots", GroupName = "07 Manual Thresholds", Order = 1)]
        public int CustomerMboLargeOrderLots { get; set; }

        [NinjaScriptProperty]
        [Range(1, 100000)]
        [Display(Name = "MBO Extreme Order Lots", GroupName = "07 Manual Thresholds", Order = 2)]
        public int CustomerMboExtremeOrderLots { get; set; }

        /// <summary>
        /// Iceberg detection has two thresholds: total consumed lots, limited to 1..100000, and
        /// refill count, limited to 1..20.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100000)]
        [Display(Name = "Iceberg Minimum Consumed Lots", GroupName = "07 Manual Thresholds", Order = 3)]
        public int CustomerIcebergMinimumConsumedLots { get; set; }

        [NinjaScriptProperty]
        [Range(1, 20)]
        [Display(Name = "Iceberg Minimum Refills", GroupName = "07 Manual Thresholds", Order = 4)]
        public int CustomerIcebergMinimumRefills { get; set; }

        /// <summary>
        /// Queue sweep thresholds pair a volume floor, limited to 1..100000, with a level count,
        /// limited to 1..20.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100000)]
        [Display(Name = "Queue Sweep Minimum Volume", GroupName = "07 Manual Thresholds", Order = 5)]
        public int CustomerQueueSweepMinimumVolume { get; set; }

        [NinjaScriptProperty]
        [Range(1, 20)]
        [Display(Name = "Queue Sweep Minimum Levels", GroupName = "07 Manual Thresholds", Order = 6)]
        public int CustomerQueueSweepMinimumLevels { get; set; }
    }
}
