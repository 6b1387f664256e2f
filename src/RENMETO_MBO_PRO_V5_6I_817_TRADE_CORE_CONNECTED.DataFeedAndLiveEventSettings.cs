/*
 * Exposes a few live values from unifiedContext and declares the indicator's hidden inputs for
 * data feed, live performance, display, chart events and legacy compatibility. The five V58
 * getters read unifiedContext on every call and fall back to NaN or zero while it is null, so
 * other code can read them before the context exists without its own null check. Every property in
 * the file carries Browsable(false), so none shows in the property grid. The settings are plain
 * auto-properties whose values come from whatever assigns them. Display Order sorts entries only
 * within their GroupName, not by their position in the file.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui.Tools;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.Cbi;
#endregion
namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Browsable(false) keeps this computed value out of the property grid, and XmlIgnore keeps
        /// it out of XML serialization. It is never saved or restored; each read recomputes it from
        /// unifiedContext.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public double V58EdgePrice
        {
            get
            {
                // Reads through on each call with no caching, so two reads in one update can
                // differ if unifiedContext changes or is reassigned between them.
                if (unifiedContext != null) return unifiedContext.EdgePrice;
                // NaN carries through arithmetic, and every ordered comparison with it is false.
                // With no context, V58EdgePrice - 4250.0 is NaN and price <= V58EdgePrice is
                // false. Callers must test double.IsNaN instead of comparing against zero.
                return double.NaN;
            }
        }
        [Browsable(false)]
        [XmlIgnore]
        public int V58AbsorptionSide
        {
            get
            {
                // The fallback is 0, so a null context and a context whose AbsorptionSide is 0
                // give the same result. This property alone cannot tell them apart.
                if (unifiedContext != null) return unifiedContext.AbsorptionSide;
                return 0;
            }
        }
        [Browsable(false)]
        [XmlIgnore]
        public int V58SweepSide
        {
            get
            {
                // The fallback is 0 here as well, so a missing context cannot be told apart from a
                // SweepSide of 0.
                if (unifiedContext != null) return unifiedContext.SweepSide;
                return 0;
            }
        }
        [Browsable(false)]
        [XmlIgnore]
        public int V58IcebergSide
        {
            get
            {
                // Same fallback rule: with no context this returns 0, the same as a context
                // reporting an IcebergSide of 0.
                if (unifiedContext != null) return unifiedContext.IcebergSide;
                return 0;
            }
        }
        [Browsable(false)]
        [XmlIgnore]
        public double V58PassiveImbalance
        {
            get
            {
                // Unlike V58EdgePrice, this double falls back to 0.0 rather than NaN. Arithmetic
                // and comparisons on it stay ordinary numbers: with no context, a test such as
                // V58PassiveImbalance > 0.3 is simply false and raises nothing.
                if (unifiedContext != null) return unifiedContext.PassiveImbalance;
                return 0.0;
            }
        }
        #region Modular Systems
        /// <summary>
        /// NinjaScriptProperty marks this as an indicator input while Browsable(false) hides it
        /// from the grid, so its value has to come from code or saved settings. The Display name,
        /// group and order still apply wherever the property is listed.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Enable Native OF Ex Core", Order = 40, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public bool EnableAKNativeExCore { get; set; }
        [NinjaScriptProperty]
        [Display(Name = "Enable Native OF Ex Audit Log", Order = 41, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public bool EnableAKNativeExAuditLog { get; set; }
        /// <summary>
        /// Range(1.0, 99.0) states the accepted interval for an editor. A DataAnnotations attribute
        /// does not clamp values assigned in code, so any code setting this directly must keep it
        /// between 1 and 99 itself.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1.0, 99.0)]
        [Display(Name = "Native OF Candle Value Area %", Order = 42, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public double AKNativeExValueAreaPercent { get; set; }
        /// <summary>
        /// The bounds are 1.5 to 10.0 as a double, so fractional ratios such as 2.25 are within
        /// range, while 1.0 is not.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1.5, 10.0)]
        [Display(Name = "Native OF Imbalance Ratio", Order = 43, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public double AKNativeExImbalanceRatio { get; set; }
        /// <summary>
        /// The integer range starts at 1, so a minimum of zero volume is outside the declared
        /// interval.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 10000)]
        [Display(Name = "Native OF Min Level Volume", Order = 44, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public int AKNativeExMinLevelVolume { get; set; }
        /// <summary>
        /// Declared bounds 1 to 10000, the same interval as the minimum level volume above, but it
        /// is a separate input and can differ from it.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 10000)]
        [Display(Name = "Native OF Absorption Min Volume", Order = 45, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public int AKNativeExAbsorptionMinVolume { get; set; }
        /// <summary>
        /// The lower bound is 2, so a single level is below the declared minimum for this count.
        /// </summary>
        [NinjaScriptProperty]
        [Range(2, 20)]
        [Display(Name = "Native OF Stacked Imbalance Levels", Order = 46, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public int AKNativeExStackedImbalanceLevels { get; set; }
        /// <summary>
        /// A whole number of ticks from 1 to 50.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 50)]
        [Display(Name = "Native OF Tape Extreme Ticks", Order = 47, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public int AKNativeExTapeExtremeTicks { get; set; }
        /// <summary>
        /// This switch and the audit-log switch below are independent properties; nothing here
        /// makes one imply the other.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Enable Quote Event OFI Impact Lab", Order = 48, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public bool EnableAKQuoteEventOFIImpactLab { get; set; }
        /// <summary>
        /// This can be true while the lab flag is false. Any link between the two is decided where
        /// they are read, not by this declaration.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Enable Quote Event OFI Audit Log", Order = 49, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public bool EnableAKQuoteEventOFIAuditLog { get; set; }
        /// <summary>
        /// At least 20 bars and at most 10000, counted in bars rather than time.
        /// </summary>
        [NinjaScriptProperty]
        [Range(20, 10000)]
        [Display(Name = "Quote OFI Rolling Window Bars", Order = 50, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public int AKQuoteRollingWindowBars { get; set; }
        /// <summary>
        /// An integer unit of 1 to 10000, so zero is outside the declared range.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 10000)]
        [Display(Name = "Quote OFI Proxy Unit", Order = 51, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public int AKQuoteOFIProxyUnit { get; set; }
        /// <summary>
        /// The lower bound 0.001 sits just above zero, so a scale of exactly 0 falls outside the
        /// declared interval.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0.001, 10.0)]
        [Display(Name = "Quote Expected Impact Scale", Order = 52, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public double AKQuoteExpectedImpactScale { get; set; }
        /// <summary>
        /// Declared from 0.5 to 10.0. Fractional values such as 2.5 are within range.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0.5, 10.0)]
        [Display(Name = "Quote OFI Shock Z", Order = 53, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public double AKQuoteShockZ { get; set; }
        /// <summary>
        /// This is a double, so fractional tick counts such as 0.5 are in range. Zero is also
        /// allowed, unlike most bounds in this group.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0.0, 100.0)]
        [Display(Name = "Quote OFI Fail Max Progress Ticks", Order = 54, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public double AKQuoteFailMaxProgressTicks { get; set; }

        /// <summary>
        /// Order 1 to 3 in "01 Data &amp; Feed" sorts these three ahead of the Order 40–54 entries,
        /// even though they follow them in the file.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Use Native Volumetric History", Order = 1, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public bool UseNativeVolumetricHistory { get; set; }

        /// <summary>
        /// Order 2 in the same group places this between the volumetric history and current delta
        /// switches.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Use Live MarketData Fallback", Order = 2, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public bool UseLiveMarketDataFallback { get; set; }

        /// <summary>
        /// A plain switch with no range; its effect is decided where it is read.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Use Realtime Current Delta", Order = 3, GroupName = "01 Data & Feed")]
        [Browsable(false)]
        public bool UseRealtimeCurrentDelta { get; set; }

        /// <summary>
        /// Order 1 here restarts numbering because "08 Live Performance" is its own group. Orders
        /// only compete within one GroupName.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Enable Live Render Window", Order = 1, GroupName = "08 Live Performance")]
        [Browsable(false)]
        public bool EnableLiveRenderWindow { get; set; }

        /// <summary>
        /// Whole days from 1 to 365, so zero days is outside the declared range.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 365)]
        [Display(Name = "Render Events Last Days", Order = 2, GroupName = "08 Live Performance")]
        [Browsable(false)]
        public int RenderEventsLastDays { get; set; }

        /// <summary>
        /// The only entry in "09 Display &amp; Layout" in this file.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Live Compact Signal Text", Order = 1, GroupName = "09 Display & Layout")]
        [Browsable(false)]
        public bool ShowLiveCompactSignalText { get; set; }

        /// <summary>
        /// Order 8 sorts this between "Show Key Events" at 1 and "Show BigTrade A" at 10, not at
        /// its position in the file.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Delta Bar Number", Order = 8, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowLiveDeltaBarOnChart { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Key Events", Order = 1, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowLiveKeyEventsOnChart { get; set; }

        /// <summary>
        /// The display name differs from the property name ShowLiveBigTradeEventOnChart, so
        /// searching code by the visible label will not find it.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show BigTrade A", Order = 10, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowLiveBigTradeEventOnChart { get; set; }

        /// <summary>
        /// The label calls this a legacy layer while the property name does not. The name saved and
        /// used as an input is ShowLiveAbsorptionEventOnChart.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Legacy Live ABS Layer", Order = 25, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowLiveAbsorptionEventOnChart { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Rejection REJ", Order = 30, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowLiveRejectionEventOnChart { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Effort Result EVR", Order = 40, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowLiveEvrEventOnChart { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Sweep SWP", Order = 50, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowLiveSweepEventOnChart { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Failed Acceptance FAC", Order = 60, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowLiveFailedAcceptEventOnChart { get; set; }

        /// <summary>
        /// Display name "Legacy Live DL Layer" maps to ShowLiveDeltaLadderOnChart. It is a separate
        /// switch from ShowV238DeltaLadderEvent further down.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Legacy Live DL Layer", Order = 70, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowLiveDeltaLadderOnChart { get; set; }

        /// <summary>
        /// Separate from ShowV238IcebergEvent; the two iceberg switches can be set independently.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Legacy Live ICE Layer", Order = 80, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowLiveIcebergEventOnChart { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Imbalance IMB", Order = 90, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowLiveImbalanceEventOnChart { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Tape Recon TR", Order = 100, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowLiveTapeEventOnChart { get; set; }

        /// <summary>
        /// Separate from ShowV238PullStackEvent; both pull-stack switches exist side by side.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Legacy Live PS Layer", Order = 110, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowLivePullStackEventOnChart { get; set; }

        /// <summary>
        /// The V238 prefix appears only in the property name. XML serialization uses property names
        /// by default, so renaming one of these changes the saved element name, and previously
        /// saved values would no longer map onto it.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Unified Event Text", Order = 200, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238NewEventsOnChart { get; set; }

        /// <summary>
        /// Order 201 follows the unified text switch at 200. The setup minimum score and cooldown
        /// further down are separate inputs.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Strong Setup Boxes", Order = 201, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238ResearchSetupsOnChart { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Tested Delta Ladder DL", Order = 202, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238DeltaLadderEvent { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Diagonal Imbalance IMB", Order = 203, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238DiagonalEvent { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Tape Sweep TS", Order = 204, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238TapeSweepEvent { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Tested Iceberg ICE", Order = 205, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238IcebergEvent { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show DOM Flow", Order = 206, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238DomFlowEvent { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Unfinished Auction UA", Order = 207, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238UnfinishedAuctionEvent { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Exhaustion EXH", Order = 208, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238ExhaustionEvent { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Delta POC DP", Order = 209, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238DeltaPocEvent { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Trap", Order = 210, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238TrapEvent { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Large VAP Node VN", Order = 211, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238LargeVapEvent { get; set; }

        /// <summary>
        /// Order 230 to 234 places these five after the filter settings at 212 to 221 wherever the
        /// group is sorted, although they come first in the file.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Tested ABS-R Event", Order = 230, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238AbsorptionEvent { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Aggression Failure AF", Order = 231, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238AggressionFailureEvent { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Tested Pull Stack PS", Order = 232, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238PullStackEvent { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show CVD Divergence", Order = 233, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238CvdDivergenceEvent { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show Liquidity Vacuum VAC", Order = 234, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool ShowV238LiquidityVacuumEvent { get; set; }

        /// <summary>
        /// This is paired with the tick distance below; the distance value is declared whether or
        /// not this switch is on.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Events Near Edge Only", Order = 212, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool V238ChartEventsNearEdgeOnly { get; set; }

        /// <summary>
        /// Whole ticks from 1 to 100. It is a separate input from V238SetupNearEdgeTicks and
        /// V284TestedEventNearEdgeTicks.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "Event Near Edge Ticks", Order = 213, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public int V238ChartEventNearEdgeTicks { get; set; }

        /// <summary>
        /// The range includes 0, so a minimum score of zero is a valid setting.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "Legacy Global Event Min Score", Order = 214, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public int V238ChartEventMinScore { get; set; }

        /// <summary>
        /// Zero is within range, giving a cooldown of no bars; the upper bound is 50 bars.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 50)]
        [Display(Name = "Unified Event Cooldown Bars", Order = 215, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public int V238ChartEventCooldownBars { get; set; }

        /// <summary>
        /// The display name counts per side and per bar, from 1 to 8 texts.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 8)]
        [Display(Name = "Max Event Texts Per Side/Bar", Order = 216, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public int V238MaxEventsPerBar { get; set; }

        /// <summary>
        /// The minimum offset is 2 ticks, so text cannot be declared at 0 or 1 tick from its
        /// anchor.
        /// </summary>
        [NinjaScriptProperty]
        [Range(2, 40)]
        [Display(Name = "Event Text Offset Ticks", Order = 217, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public int V238ChartEventOffsetTicks { get; set; }

        /// <summary>
        /// Shares the 0 to 100 scale with the event and research scores, but it is its own input.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "Strong Setup Min Score", Order = 218, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public int V238ChartSetupMinScore { get; set; }

        /// <summary>
        /// Its own 0 to 100 threshold, separate from the strong setup minimum above.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "Research Candidate Min Score", Order = 219, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public int V238ResearchCandidateMinScore { get; set; }

        /// <summary>
        /// Like the event cooldown, 0 to 50 bars, but set independently of it.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 50)]
        [Display(Name = "Strong Setup Cooldown Bars", Order = 220, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public int V238ChartSetupCooldownBars { get; set; }

        /// <summary>
        /// Ticks from 1 to 100. It is separate from V238ChartEventNearEdgeTicks, so events and
        /// setups can use different distances.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "Strong Setup Near Edge Ticks", Order = 221, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public int V238SetupNearEdgeTicks { get; set; }

        // V2.84 tested-only event filtering.
        [NinjaScriptProperty]
        [Display(Name = "Use Tested 180D Event Filters", Order = 240, GroupName = "10 Live Chart Events", Description = "Applies the calibrated event thresholds and context filters from the 180-day validation run.")]
        [Browsable(false)]
        public bool V284UseTested180DEventFilters { get; set; }

        /// <summary>
        /// A switch of its own next to the tested filter flag. Both can be true at once as far as
        /// this declaration goes.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Raw Research Events", Order = 241, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public bool V284ShowRawResearchEvents { get; set; }

        /// <summary>
        /// A third near-edge tick input, 1 to 100, separate from the two V238 near-edge settings.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "Tested Event Near Edge Ticks", Order = 242, GroupName = "10 Live Chart Events")]
        [Browsable(false)]
        public int V284TestedEventNearEdgeTicks { get; set; }

        // BigTrade / DL proxy advanced compatibility.

        [NinjaScriptProperty]
        [Display(Name = "Respect Saved Legacy Inputs", Order = 1, GroupName = "19 Advanced Legacy Compatibility")]
        [Browsable(false)]
        public bool V240RespectSavedLegacyInputs { get; set; }

        /// <summary>
        /// Order 2 in the advanced legacy group, after the respect-saved-inputs switch at 1.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Sync Legacy Thresholds From V239", Order = 2, GroupName = "19 Advanced Legacy Compatibility")]
        [Browsable(false)]
        public bool V240SyncLegacyThresholdsFromV239 { get; set; }

        /// <summary>
        /// The "~" in this label and in the delta ladder proxy label separates these proxy entries
        /// from the non-proxy labels in group 10.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Legacy BigTrade Proxy A~", Order = 10, GroupName = "19 Advanced Legacy Compatibility")]
        [Browsable(false)]
        public bool V240ShowLegacyBigTradeProxy { get; set; }

        /// <summary>
        /// Independent of the show switch above, so the proxy can be used in research while hidden
        /// on the chart, or the reverse.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Use Legacy BigTrade Proxy In Research", Order = 11, GroupName = "19 Advanced Legacy Compatibility")]
        [Browsable(false)]
        public bool V240UseLegacyBigTradeProxyInResearch { get; set; }

        /// <summary>
        /// The detection, research and chart minimum volumes are three separate inputs, each 1 to
        /// 100000. Nothing here orders them relative to one another.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100000)]
        [Display(Name = "Legacy BigTrade Proxy - Detection", Order = 12, GroupName = "19 Advanced Legacy Compatibility")]
        [Browsable(false)]
        public int V240LegacyBigTradeProxyDetectionMinVolume { get; set; }

        /// <summary>
        /// The same 1 to 100000 interval as the detection threshold, but set on its own.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100000)]
        [Display(Name = "Legacy BigTrade Proxy - Research", Order = 13, GroupName = "19 Advanced Legacy Compatibility")]
        [Browsable(false)]
        public int V240LegacyBigTradeProxyResearchMinVolume { get; set; }

        /// <summary>
        /// Third of the three volume thresholds; it can be above or below the other two.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100000)]
        [Display(Name = "Legacy BigTrade Proxy - Chart", Order = 14, GroupName = "19 Advanced Legacy Compatibility")]
        [Browsable(false)]
        public int V240LegacyBigTradeProxyChartMinVolume { get; set; }

        /// <summary>
        /// Order 20 opens the delta ladder proxy block, after the BigTrade proxy entries at 10 to
        /// 14.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Legacy Delta Ladder Proxy DL~", Order = 20, GroupName = "19 Advanced Legacy Compatibility")]
        [Browsable(false)]
        public bool V240ShowLegacyDeltaLadderProxy { get; set; }

        /// <summary>
        /// Independent of the show switch above, matching the BigTrade proxy pattern.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Use Legacy Delta Ladder Proxy In Research", Order = 21, GroupName = "19 Advanced Legacy Compatibility")]
        [Browsable(false)]
        public bool V240UseLegacyDeltaLadderProxyInResearch { get; set; }

        /// <summary>
        /// A per-level delta from 1 to 100000, so zero is outside the declared range.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100000)]
        [Display(Name = "Legacy DL Proxy Min Level Delta", Order = 22, GroupName = "19 Advanced Legacy Compatibility")]
        [Browsable(false)]
        public int V240LegacyDeltaLadderProxyMinLevelDelta { get; set; }

        /// <summary>
        /// From 1 to 20 levels, a wider lower bound than the stacked imbalance count, which starts
        /// at 2.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 20)]
        [Display(Name = "Legacy DL Proxy Min Levels", Order = 23, GroupName = "19 Advanced Legacy Compatibility")]
        [Browsable(false)]
        public int V240LegacyDeltaLadderProxyMinLevels { get; set; }

        /// <summary>
        /// A 0 to 100 score, separate from the research score below. Zero is in range.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "Legacy DL Proxy Score - Detection", Order = 24, GroupName = "19 Advanced Legacy Compatibility")]
        [Browsable(false)]
        public int V240LegacyDeltaLadderProxyDetectionMinScore { get; set; }

        /// <summary>
        /// The last input in the group. It uses the same 0 to 100 range as the detection score but
        /// keeps its own value.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "Legacy DL Proxy Score - Research", Order = 25, GroupName = "19 Advanced Legacy Compatibility")]
        [Browsable(false)]
        public int V240LegacyDeltaLadderProxyResearchMinScore { get; set; }
        #endregion
    }
}
