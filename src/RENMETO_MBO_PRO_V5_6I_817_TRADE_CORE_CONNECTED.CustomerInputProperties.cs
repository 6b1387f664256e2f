/*
 * Declares the indicator's user-facing inputs as plain auto-properties: integer, double, boolean
 * and brush settings. Each numeric one carries a Range attribute, and each Display attribute
 * places the property in a numbered settings group at a given order. Brushes are kept out of XML
 * by XmlIgnore and saved through paired hidden string properties that convert with NinjaTrader's
 * Serialize helpers. Two small helpers close the file: a switch that always reports enabled, and a
 * factory that builds route specs with a normalized direction mode.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using SharpDX;
using SharpDX.Direct2D1;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region Manual Offline Thresholds

        /// <summary>
        /// The Range attribute sets 1 as the lowest value, so this volume threshold cannot be
        /// entered as zero in the property grid. The Tier values further down differ here, because
        /// their ranges start at 0.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100000)]
        [Display(Name = "Tape Burst Minimum Volume", GroupName = "07 Manual Thresholds", Order = 7)]
        public int CustomerTapeBurstMinimumVolume { get; set; }

        /// <summary>
        /// This is the only double setting in the file. Its bounds are 1.1 to 10, so a ratio of
        /// exactly 1.0 falls outside the declared range.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1.1, 10d)]
        [Display(Name = "Diagonal Imbalance Ratio", GroupName = "07 Manual Thresholds", Order = 8)]
        public double CustomerDiagonalImbalanceRatio { get; set; }

        /// <summary>
        /// The floor is 1, like the tape burst volume, so every imbalance must carry at least one
        /// contract of volume to meet this threshold.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100000)]
        [Display(Name = "Imbalance Minimum Volume", GroupName = "07 Manual Thresholds", Order = 9)]
        public int CustomerImbalanceMinimumVolume { get; set; }

        /// <summary>
        /// This is measured per price level and floored at 1. It works together with the
        /// stacked-level count below, which sets how many such levels are required.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100000)]
        [Display(Name = "Delta Ladder Minimum Level Delta", GroupName = "07 Manual Thresholds", Order = 10)]
        public int CustomerDeltaLadderMinimumLevelDelta { get; set; }

        /// <summary>
        /// The declared bounds are 1 to 20 levels, which is much narrower than the volume
        /// thresholds around it.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 20)]
        [Display(Name = "Delta Ladder Minimum Stacked Levels", GroupName = "07 Manual Thresholds", Order = 11)]
        public int CustomerDeltaLadderMinimumStackedLevels { get; set; }
        #endregion

        #region Customer-Exposed Properties

        // Simple customer-facing controls.

        // Events & Delta
        [NinjaScriptProperty]
        [Display(Name = "Show Important Order-Flow & MBO Events", GroupName = "01 Events & Delta", Order = 1)]
        public bool CustomerShowImportantEvents { get; set; }

        /// <summary>
        /// The mode is a bare integer from 0 to 2 rather than an enum. The display name labels only
        /// value 1, as Balanced, so any new mode would need a wider Range as well as handling
        /// wherever the integer is compared.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2)]
        [Display(Name = "Event Detail — 1 Balanced (Recommended)", GroupName = "01 Events & Delta", Order = 2, Description = "Balanced is recommended for non-expert users: one primary event plus a useful confirmation when available. Clean is quieter; Detailed is intended for advanced review.")]
        public int CustomerEventDetailMode { get; set; }

        /// <summary>
        /// This only toggles whether delta numbers are shown. The minimum magnitude is a separate
        /// setting.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Delta Numbers", GroupName = "01 Events & Delta", Order = 3)]
        public bool CustomerShowDelta { get; set; }

        /// <summary>
        /// Despite its name, this is an absolute-value threshold with a floor of 1. A value of 50,
        /// for example, lets both +50 and -50 qualify, as long as the comparison uses the
        /// magnitude.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100000)]
        [Display(Name = "Minimum Delta — GC Recommended: 50", GroupName = "01 Events & Delta", Order = 4)]
        public int CustomerDeltaMinimumAbs { get; set; }

        /// <summary>
        /// This is a plain on/off flag. It holds no rearm interval of its own, unlike the volume
        /// filter alerts, which have one in the 03 group.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Delta Sound Alert (Optional)", GroupName = "01 Events & Delta", Order = 5)]
        public bool CustomerEnableDeltaAlert { get; set; }

        // Big Trade / Parent Burst
        [NinjaScriptProperty]
        [Range(0, 3)]
        [Display(Name = "BigTrade View — 3 Raw + Smart (Recommended)", GroupName = "02 Big Trades", Order = 1, Description = "Raw shows the reconstructed parent volume at the execution price. Smart explains the likely role (FAIL, FLIP, DRIVE, EDGE or LARGE). Both is recommended so the customer sees the market fact and its interpretation.")]
        public int CustomerBigTradeDisplayMode { get; set; }

        /// <summary>
        /// The lot floor runs from 1 to 10000. This is a narrower upper bound than the 100000 used
        /// for the offline volume thresholds.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 10000)]
        [Display(Name = "Minimum BigTrade Lots (BT = burst aggregate) — GC Recommended: 50", GroupName = "02 Big Trades", Order = 2, Description = "Legacy BT marks: a burst / parent aggregate of several same-side prints (not one order). The chart layer BT2 shows single aggressive orders (toolbar BT2).")]
        public int CustomerBigTradeMinimumLots { get; set; }

        /// <summary>
        /// This merge window (50 to 2000 ms) is a separate setting from the Parent Burst Window
        /// below (100 to 2000 ms), so the two can be tuned independently.
        /// </summary>
        [NinjaScriptProperty]
        [Range(50, 2000)]
        [Display(Name = "Burst Merge Window (ms) — Recommended: 350", GroupName = "02 Big Trades", Order = 3, Description = "Merges same-side prints at the same or adjacent price into one block.")]
        public int CustomerBigTradeMergeWindowMs { get; set; }

        /// <summary>
        /// It caps raw blocks at 1 to 12 per candle, the same range as Maximum Marks Per Candle in
        /// the volume filter group.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 12)]
        [Display(Name = "Maximum Raw Blocks Per Candle", GroupName = "02 Big Trades", Order = 4)]
        public int CustomerBigTradeMaxBlocksPerBar { get; set; }

        /// <summary>
        /// This is a display-only toggle for the anchor line and has no threshold attached.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show BigTrade Price Anchor Line", GroupName = "02 Big Trades", Order = 5)]
        public bool CustomerBigTradeShowPriceLine { get; set; }

        /// <summary>
        /// This flag turns historical BigTrade loading on or off. How far back it reaches is set by
        /// the separate day count that follows.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Load & Analyze Historical BigTrades", GroupName = "02 Big Trades", Order = 6, Description = "Recommended On. Reconstructs and analyzes parent/sweep BigTrades from loaded 1-tick history, including trades that occurred before the indicator was added.")]
        public bool CustomerShowHistoricalLargeVolumeBlocks { get; set; }

        /// <summary>
        /// The day count is bounded to 1 to 60, so the historical cache can never be configured
        /// with zero days.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 60)]
        [Display(Name = "Historical BigTrade Days — Recommended: 30", GroupName = "02 Big Trades", Order = 7, Description = "Rolling number of loaded calendar days retained in the lightweight historical BigTrade cache.")]
        public int CustomerHistoricalBigTradeDays { get; set; }

        /// <summary>
        /// The lower bound of 100 ms is higher than the merge window's 50 ms, although both share
        /// the 2000 ms ceiling.
        /// </summary>
        [NinjaScriptProperty]
        [Range(100, 2000)]
        [Display(Name = "Parent Burst Window (ms) — Validated: 750", GroupName = "02 Big Trades", Order = 8, Description = "Groups consecutive same-side executions across price levels into one BT burst (legacy big trade). It is a burst aggregate, not a single order: see the BT2 chart layer for single orders.")]
        public int CustomerBigTradeParentWindowMs { get; set; }

        /// <summary>
        /// This boolean only controls the display of child prints. The parent total is governed by
        /// the other BigTrade settings.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Child Prints (Advanced / Noisy)", GroupName = "02 Big Trades", Order = 9, Description = "Recommended Off. The validated parent total remains visible; enabling child prints adds detail but can heavily clutter fast-market candles.")]
        public bool CustomerBigTradeShowChildPrints { get; set; }

        /// <summary>
        /// This opts into a fallback source. Because it is a plain boolean, it has no effect on how
        /// the tick-based settings above are bounded.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Use Approximate VAP Fallback (Advanced)", GroupName = "02 Big Trades", Order = 10, Description = "Uses lower-opacity volume-at-price approximation only when reconstructed tick events are unavailable.")]
        public bool CustomerHistoricalBigTradeUseVapFallback { get; set; }


        /// <summary>
        /// This toggles a per-candle marker and is independent of the BigTrade View mode.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Smart BigTrade Marker on Source Candle", GroupName = "02 Big Trades", Order = 11, Description = "Anchors the selected Smart BigTrade decision to its exact signal candle with a colored circle. Recommended ON.")]
        public bool CustomerSmartBigTradeShowCandleMarker { get; set; }


        // 03 Candle Volume Filters
        [NinjaScriptProperty]
        [Display(Name = "Show Candle Volume Filters", GroupName = "03 Candle Volume Filters", Order = 1, Description = "Shows significant aggressive volume at individual price levels in historical and live candles. This is separate from Parent BigTrade detection.")]
        public bool CustomerShowCandleVolumeFilters { get; set; }

        /// <summary>
        /// Values 0 to 2 select a mode by number. The description maps 0, 1 and 2 to Dominant Side,
        /// Both Sides and Total Volume, so that mapping must stay in step with any code that
        /// compares this integer.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2)]
        [Display(Name = "Volume Filter Mode — 0 Dominant Side (Recommended)", GroupName = "03 Candle Volume Filters", Order = 2, Description = "0 Dominant Side: one meaningful side per price. 1 Both Sides: advanced footprint-style detail. 2 Total Volume: combined bid+ask volume at price.")]
        public int CustomerVolumeFilterMode { get; set; }

        /// <summary>
        /// This boolean decides where the five tier values come from, either the Tier 1-5 fields
        /// below or a preset, as its description states.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Use Instrument Preset Volume Tiers", GroupName = "03 Candle Volume Filters", Order = 3, Description = "Recommended Off. When Off, Tier 1-5 values below are always authoritative. When On, the selected instrument preset supplies the five volume tiers.")]
        public bool CustomerVolumeFilterUsePresetThresholds { get; set; }

        /// <summary>
        /// Up to 12 marks are allowed per candle. With the range floor of 1, at least one mark can
        /// always be kept.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 12)]
        [Display(Name = "Maximum Marks Per Candle — Recommended: 6", GroupName = "03 Candle Volume Filters", Order = 4, Description = "Keeps fast/high-volume candles readable by retaining the strongest price levels only.")]
        public int CustomerVolumeFilterMaxMarksPerBar { get; set; }

        /// <summary>
        /// The floor of 50 means a percentage below half can never be entered. Values run up to
        /// 100, where one side would have to hold all of the volume at a price.
        /// </summary>
        [NinjaScriptProperty]
        [Range(50, 100)]
        [Display(Name = "Minimum Dominance % — Recommended: 55", GroupName = "03 Candle Volume Filters", Order = 5, Description = "Used in Dominant Side mode. The winning aggressive side must own at least this percentage of total volume at that price.")]
        public int CustomerVolumeFilterMinDominancePct { get; set; }

        /// <summary>
        /// All five tiers allow 0, unlike the other volume thresholds in this file, which start at
        /// 1. The descriptions treat 0 as disabling that tier.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 100000)]
        [Display(Name = "Tier 1 Minimum Volume", GroupName = "03 Candle Volume Filters", Order = 6, Description = "Recommended GC starting value: 30. This is the absolute minimum floor when enabled; no marker below Tier 1 can pass. Set 0 to disable this tier.")]
        public int CustomerVolumeFilterTier1 { get; set; }

        /// <summary>
        /// It has the same 0 to 100000 bounds as Tier 1. The Range attribute alone does not require
        /// it to be greater than Tier 1, so nothing here enforces an ascending order.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 100000)]
        [Display(Name = "Tier 2 Minimum Volume", GroupName = "03 Candle Volume Filters", Order = 7, Description = "Recommended GC value: 50. Set 0 to disable this tier. A value not greater than the prior active tier is safely ignored.")]
        public int CustomerVolumeFilterTier2 { get; set; }

        /// <summary>
        /// Its bounds match the other tiers. Any ordering between tiers is not expressed by these
        /// attributes.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 100000)]
        [Display(Name = "Tier 3 Minimum Volume", GroupName = "03 Candle Volume Filters", Order = 8, Description = "Recommended GC value: 100. Set 0 to disable this tier. A value not greater than the prior active tier is safely ignored.")]
        public int CustomerVolumeFilterTier3 { get; set; }

        /// <summary>
        /// This is bounded like the other tiers. With the Alert From Tier default of 4, this value
        /// is the lowest one named as alerting.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 100000)]
        [Display(Name = "Tier 4 Minimum Volume", GroupName = "03 Candle Volume Filters", Order = 9, Description = "Recommended GC value: 200. Set 0 to disable this tier. A value not greater than the prior active tier is safely ignored.")]
        public int CustomerVolumeFilterTier4 { get; set; }

        /// <summary>
        /// The top tier shares the same 0 to 100000 bounds, so it can be set lower than Tier 4
        /// without any validation error from the Range attribute.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 100000)]
        [Display(Name = "Tier 5 Minimum Volume", GroupName = "03 Candle Volume Filters", Order = 10, Description = "Recommended GC value: 500. Set 0 to disable this tier. A value not greater than the prior active tier is safely ignored.")]
        public int CustomerVolumeFilterTier5 { get; set; }

        /// <summary>
        /// This is display-only. The description places sell markers left of the candle and buy
        /// markers right of it, and turning the setting off hides only the numbers.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Volume Numbers", GroupName = "03 Candle Volume Filters", Order = 11, Description = "Shows the filtered volume inside each tier marker. Sell markers are placed left of the candle; Buy markers right of it.")]
        public bool CustomerVolumeFilterShowNumbers { get; set; }

        /// <summary>
        /// This is only the master switch. The starting tier and the rearm interval are set
        /// separately below it.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Enable Realtime Volume Alerts", GroupName = "03 Candle Volume Filters", Order = 12, Description = "Realtime only. Historical loading never fires alerts. Off by default to prevent notification noise.")]
        public bool CustomerVolumeFilterEnableAlerts { get; set; }

        /// <summary>
        /// The range of 1 to 5 matches the five tier fields, so each value names one of Tier1 to
        /// Tier5.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 5)]
        [Display(Name = "Alert From Tier — 4 (Recommended)", GroupName = "03 Candle Volume Filters", Order = 13, Description = "Only the strongest qualifying mark on the candle alerts. Tier 4 means 200+ with the recommended GC defaults.")]
        public int CustomerVolumeFilterAlertFromTier { get; set; }

        /// <summary>
        /// The range includes 0. At that value the rearm interval is zero seconds, while the upper
        /// bound allows up to five minutes.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 300)]
        [Display(Name = "Alert Rearm Seconds — Recommended: 10", GroupName = "03 Candle Volume Filters", Order = 14)]
        public int CustomerVolumeFilterAlertRearmSeconds { get; set; }

        /// <summary>
        /// XmlIgnore keeps the brush object out of the saved XML. Its value is persisted instead
        /// through the string property that follows.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Tier 1 Color", GroupName = "03 Candle Volume Filters", Order = 20)]
        public System.Windows.Media.Brush CustomerVolumeFilterTier1Brush { get; set; }

        /// <summary>
        /// Browsable(false) hides this string from the property grid, while the XML serializer
        /// still reads and writes it, making it the saved form of the Tier 1 brush.
        /// </summary>
        [Browsable(false)]
        public string CustomerVolumeFilterTier1BrushSerializable
        {
            // The getter converts the current brush to text through NinjaTrader's Serialize helper
            // whenever settings are saved.
            get { return Serialize.BrushToString(CustomerVolumeFilterTier1Brush); }
            // On load, the setter rebuilds the brush from its saved text and assigns it to the
            // visible brush property.
            set { CustomerVolumeFilterTier1Brush = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// This follows the same pattern as Tier 1: an ignored brush paired with a hidden string
        /// for persistence.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Tier 2 Color", GroupName = "03 Candle Volume Filters", Order = 21)]
        public System.Windows.Media.Brush CustomerVolumeFilterTier2Brush { get; set; }

        /// <summary>
        /// This is the hidden persisted form of the Tier 2 brush.
        /// </summary>
        [Browsable(false)]
        public string CustomerVolumeFilterTier2BrushSerializable
        {
            get { return Serialize.BrushToString(CustomerVolumeFilterTier2Brush); }
            set { CustomerVolumeFilterTier2Brush = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// It follows the XmlIgnore brush pattern, with persistence through the paired string
        /// property.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Tier 3 Color", GroupName = "03 Candle Volume Filters", Order = 22)]
        public System.Windows.Media.Brush CustomerVolumeFilterTier3Brush { get; set; }

        /// <summary>
        /// This is the hidden persisted form of the Tier 3 brush.
        /// </summary>
        [Browsable(false)]
        public string CustomerVolumeFilterTier3BrushSerializable
        {
            get { return Serialize.BrushToString(CustomerVolumeFilterTier3Brush); }
            set { CustomerVolumeFilterTier3Brush = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// It follows the XmlIgnore brush pattern, with persistence through the paired string
        /// property.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Tier 4 Color", GroupName = "03 Candle Volume Filters", Order = 23)]
        public System.Windows.Media.Brush CustomerVolumeFilterTier4Brush { get; set; }

        /// <summary>
        /// This is the hidden persisted form of the Tier 4 brush.
        /// </summary>
        [Browsable(false)]
        public string CustomerVolumeFilterTier4BrushSerializable
        {
            get { return Serialize.BrushToString(CustomerVolumeFilterTier4Brush); }
            set { CustomerVolumeFilterTier4Brush = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// It follows the XmlIgnore brush pattern, with persistence through the paired string
        /// property.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Tier 5 Color", GroupName = "03 Candle Volume Filters", Order = 24)]
        public System.Windows.Media.Brush CustomerVolumeFilterTier5Brush { get; set; }

        /// <summary>
        /// This is the hidden persisted form of the Tier 5 brush. If a sixth tier is ever added, it
        /// would need its own brush and string pair like these five.
        /// </summary>
        [Browsable(false)]
        public string CustomerVolumeFilterTier5BrushSerializable
        {
            get { return Serialize.BrushToString(CustomerVolumeFilterTier5Brush); }
            set { CustomerVolumeFilterTier5Brush = Serialize.StringToBrush(value); }
        }

        // Developer/evidence properties. Hidden in the customer build.
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Developer Strict BigTrade Audit", GroupName = "99 Developer Audit", Order = 1, Description = "Hidden and hard-disabled in the customer build. Retains only the STRICT lower-bound probe for controlled developer validation.")]
        public bool CustomerBigTradeParityAudit { get; set; }

        /// <summary>
        /// It is hidden from the grid by Browsable(false) but still marked NinjaScriptProperty, so
        /// it remains a script input with a declared range of 1 to 10000.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 10000)]
        [Display(Name = "Developer Audit Minimum Lots", GroupName = "99 Developer Audit", Order = 2)]
        public int CustomerBigTradeAuditMinimumLots { get; set; }

        /// <summary>
        /// It is hidden like the audit settings above. Its floor of 50 lots is higher than that of
        /// any other lot threshold in the file.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(50, 5000)]
        [Display(Name = "Developer Trace Threshold Lots", GroupName = "99 Developer Audit", Order = 3)]
        public int CustomerBigTradeTraceMinimumLots { get; set; }

        // MBO FlowBook
        [NinjaScriptProperty]
        [Display(Name = "Show Exact MBO FlowBook", GroupName = "04 MBO FlowBook", Order = 1)]
        public bool CustomerShowMboFlowBook { get; set; }

        /// <summary>
        /// The width is in pixels and bounded to 280 to 700.
        /// </summary>
        [NinjaScriptProperty]
        [Range(280, 700)]
        [Display(Name = "FlowBook Width — Recommended: 420 px", GroupName = "04 MBO FlowBook", Order = 2)]
        public int CustomerFlowBookWidthPixels { get; set; }

        /// <summary>
        /// This is a count of rows for each side, bounded to 8 to 40, so both sides get the same
        /// number of rows.
        /// </summary>
        [NinjaScriptProperty]
        [Range(8, 40)]
        [Display(Name = "FlowBook Rows Per Side — Recommended: 18", GroupName = "04 MBO FlowBook", Order = 3)]
        public int CustomerFlowBookRowsPerSide { get; set; }


        /// <summary>
        /// According to its description, this only gates which individual orders are labeled.
        /// Raising it should not change the aggregated level totals.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 10000)]
        [Display(Name = "Minimum MBO Order Size Shown — 10 (Recommended)", GroupName = "04 MBO FlowBook", Order = 4, Description = "Only controls which individual orders receive a visible number. Aggregated level totals and MBO analytics still include every order; 10 lots keeps the panel readable for GC.")]
        public int CustomerMboMinimumOrderLots { get; set; }

        // Levels & Context
        [NinjaScriptProperty]
        [Display(Name = "Show Daily / Weekly / Monthly Profile Levels", GroupName = "05 Levels & Context", Order = 1)]
        public bool CustomerShowProfileLevels { get; set; }

        /// <summary>
        /// This is an on/off switch for the VWAP levels, independent of the profile levels toggle
        /// above it.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Daily / Weekly / Monthly VWAPs", GroupName = "05 Levels & Context", Order = 2)]
        public bool CustomerShowVwapLevels { get; set; }

        /// <summary>
        /// This controls labels only. It does not switch the profile or VWAP levels on or off.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Clear Level Labels", GroupName = "05 Levels & Context", Order = 3)]
        public bool CustomerShowLevelLabels { get; set; }

        /// <summary>
        /// This is a separate flag from the second-previous-day flag that follows, so PD and P2D
        /// can be shown independently.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Previous Day VAH / VAL / POC (PD)", GroupName = "05 Levels & Context", Order = 4, Description = "Keeps the previous trading day's untouched VAH, VAL and POC explicitly identified as PD. Friday is correctly treated as PD on Monday.")]
        public bool CustomerShowPreviousDayProfileLevels { get; set; }

        /// <summary>
        /// It is paired with the PD flag above and toggled on its own.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show 2nd Previous Day VAH / VAL / POC (P2D)", GroupName = "05 Levels & Context", Order = 5, Description = "Keeps the second previous trading day's untouched VAH, VAL and POC explicitly identified as P2D.")]
        public bool CustomerShowSecondPreviousDayProfileLevels { get; set; }

        /// <summary>
        /// This is a plain boolean opt-in for the order block layer.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show MTF Order Blocks (Advanced / Slower)", GroupName = "05 Levels & Context", Order = 6, Description = "Recommended Off for customers: Profile, VWAP, pivots and HTF structure already provide context. Enabling adds extra series, load time and chart clutter.")]
        public bool CustomerShowMtfOrderBlocks { get; set; }

        /// <summary>
        /// It is hidden from the grid by Browsable(false) yet still declared as a
        /// NinjaScriptProperty input.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Enable Setup Signals (Reserved for Separate Elite Edition)", GroupName = "06 Optional Setup Layer", Order = 1, Description = "Recommended Off until a route pack passes validation. The complete setup infrastructure remains available for future verified additions.")]
        public bool CustomerShowEliteSetups { get; set; }

        /// <summary>
        /// This always returns true, so any check against it always passes.
        /// </summary>
        private bool V353DecisionEnginesEnabled() { return true; }

        /// <summary>
        /// This builds a V251RouteSpec from positional arguments and copies each field across
        /// unchanged, except the direction mode, which defaults to "AUTO" when omitted.
        /// </summary>
        private static V251RouteSpec V251Route(string code, string family, string entryModel, string tier, int basePriority, int fillWindowBars, bool shadowOnly, string directionMode = "AUTO")
        {
            // A null or empty direction mode becomes "AUTO", and any other value is upper-cased
            // with the invariant culture. For example, "long" becomes "LONG" while "" becomes
            // "AUTO". Code and the other string fields are stored exactly as passed.
            return new V251RouteSpec { Code = code, Family = family, EntryModel = entryModel, Tier = tier, BasePriority = basePriority, FillWindowBars = fillWindowBars, ShadowOnly = shadowOnly, DirectionMode = string.IsNullOrEmpty(directionMode) ? "AUTO" : directionMode.ToUpperInvariant() };
        }

        #endregion
    }
}
