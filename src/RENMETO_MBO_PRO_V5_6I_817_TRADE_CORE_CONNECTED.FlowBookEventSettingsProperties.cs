/*
 * Declares the tunable settings for one part of a partial indicator class: the right-dock book
 * layout, adaptive and strict book filtering, MBO score floors and tiers, event flash markers,
 * resting-order badges, order breakdown cells, the episode and stop-ice engine, hybrid source
 * tagging, and the display and HAF thresholds. Each member is a plain auto-property with no
 * default or logic here, so its value comes from wherever the class assigns it or the host
 * restores it, and other parts of the class read it. Every property carries Browsable(false),
 * which keeps it out of the property grid, and NinjaScriptProperty, which makes it an indicator
 * parameter visible to other NinjaScript code. Range attributes declare bounds for validation
 * only; the setters store any value they are given.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.SuperDom;
using NinjaTrader.Gui.Globals;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region Properties
        /// <summary>
        /// Dock width is bounded to 280–560 pixels by the Range attribute, but the auto-property
        /// does no clamping, so a value assigned in code outside that band is stored unchanged.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(280, 560)]
        [Display(Name = "Right Dock Width Pixels", GroupName = "21 V300 Right Dock FlowBook", Order = 2)]
        public int V300RightDockWidthPixels { get; set; }

        /// <summary>
        /// Gap between the chart body and the dock, 0–30 pixels; zero is in range, so any layout
        /// using it must handle a dock that sits flush against the chart.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(0, 30)]
        [Display(Name = "Right Dock Gap Pixels", GroupName = "21 V300 Right Dock FlowBook", Order = 3)]
        public int V300RightDockGapPixels { get; set; }

        /// <summary>
        /// Display Order 1 puts this first in its group although it is declared third; only the
        /// attribute, not declaration order, sets the listed position.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Use Single Price-Synced Right Dock", GroupName = "21 V300 Right Dock FlowBook", Order = 1, Description = "Disables the compressed target map and renders one price-synchronised order book at the chart's right edge.")]
        public bool V300UseSinglePriceSyncedRightDock { get; set; }

        /// <summary>
        /// Its description limits full text and cells to priority rows, while every other retained
        /// level inside the visible price scale gets only a thin strip.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show All Visible Price Levels", GroupName = "21 V300 Right Dock FlowBook", Order = 4, Description = "Every retained level inside the visible price scale is rendered as a thin strip; only priority rows receive full text/cells.")]
        public bool V300ShowAllVisiblePriceLevels { get; set; }
        #endregion


        #region Properties
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Enable Adaptive Zoom FlowBook", GroupName = "22 V301 Adaptive FlowBook", Order = 1)]
        public bool V301EnableAdaptiveZoomFlowBook { get; set; }

        /// <summary>
        /// Its description keeps low-priority rows as price-synced strips but removes their
        /// repeated L2 text, so row positions stay the same whether this is on or off.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Hide Plain L2 Text", GroupName = "22 V301 Adaptive FlowBook", Order = 2, Description = "Plain low-priority L2 rows remain as thin price-synchronised strips but receive no repeated L2 text.")]
        public bool V301HidePlainL2Text { get; set; }

        /// <summary>
        /// Order 10 leaves a gap after Order 2 in this group; the gap only affects listing
        /// position.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Use Unified Book Context For MBO", GroupName = "22 V301 Adaptive FlowBook", Order = 10)]
        public bool V301UseUnifiedBookContextForMbo { get; set; }

        #endregion



        #region Properties
        /// <summary>
        /// Part of the strict FlowBook group; Display Order 2 places it after the strict order-cell
        /// switch, which is declared later but has Order 1.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Hide Hidden/Sub-Minimum Summary", GroupName = "23 V303 Strict FlowBook", Order = 2)]
        public bool V303HideHiddenOrderSummary { get; set; }

        /// <summary>
        /// Caps dynamic labels on each book side at 1–12, so as long as the range holds at least
        /// one label per side is allowed.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 12)]
        [Display(Name = "Maximum Dynamic Labels Per Side", GroupName = "23 V303 Strict FlowBook", Order = 4)]
        public int V303MaximumDynamicLabelsPerSide { get; set; }

        /// <summary>
        /// Dynamic-label threshold on a 1–100 scale; as a double it accepts fractional thresholds
        /// such as 62.5.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "Minimum Dynamic Label Score", GroupName = "23 V303 Strict FlowBook", Order = 5)]
        public double V303MinimumDynamicLabelScore { get; set; }

        /// <summary>
        /// Static-wall counterpart of the dynamic label score, kept as its own threshold so walls
        /// and dynamic labels can be filtered at different levels.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "Minimum Static Wall Book Score", GroupName = "23 V303 Strict FlowBook", Order = 7)]
        public double V303MinimumStaticWallBookScore { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Require Qualified Evidence For Book Context", GroupName = "23 V303 Strict FlowBook", Order = 8)]
        public bool V303RequireQualifiedEvidenceForBookContext { get; set; }

        /// <summary>
        /// Its description limits the Q/O/L statistics on exact rows to orders that pass the lot
        /// filter, so totals shrink when small orders are present.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Qualified Totals Only", GroupName = "23 V303 Strict FlowBook", Order = 3, Description = "Exact rows show Q/O/L statistics only for orders passing the lot filter.")]
        public bool V303ShowQualifiedTotalsOnly { get; set; }

        /// <summary>
        /// Its description ties numbered cells to the minimum MBO order size setting with no bypass
        /// for special flags: with that minimum at 10, a 9-lot order gets no cell and a 10-lot
        /// order does.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Strict Minimum-Lot Order Cells", GroupName = "23 V303 Strict FlowBook", Order = 1, Description = "Numbered order cells require Quantity >= Minimum MBO Order Size Shown — 10 (Recommended). Special flags cannot bypass the filter.")]
        public bool V303StrictMinimumLotCells { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Suppress Cluster/Sticky Badges", GroupName = "23 V303 Strict FlowBook", Order = 6)]
        public bool V303SuppressClusterStickyBadges { get; set; }

        #endregion

        #region Properties
        /// <summary>
        /// Its description lets a strong qualified book location stand in for a profile or VWAP
        /// edge when a chart marker is qualified.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Allow Qualified Book Location On Chart", GroupName = "24 V304 MBO Quality Lock", Order = 3, Description = "A strong qualified order-book location may replace a traditional profile/VWAP edge for MBO chart qualification.")]
        public bool V304AllowQualifiedBookLocationOnChart { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Block Static Wall As Primary Driver", GroupName = "24 V304 MBO Quality Lock", Order = 5)]
        public bool V304BlockStaticWallAsPrimaryDriver { get; set; }

        /// <summary>
        /// Its description requires the aligned book score to beat the opposing score by at least
        /// this lead: with a lead of 5, an aligned 62 against an opposing 58 (difference 4) fails,
        /// while 63 against 58 passes.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(0, 30)]
        [Display(Name = "Minimum Book Location Lead", GroupName = "24 V304 MBO Quality Lock", Order = 4, Description = "Aligned book score must exceed opposing book score by at least this amount.")]
        public double V304MinimumBookLocationLead { get; set; }

        /// <summary>
        /// Its description makes the live threshold the larger of this floor and Minimum Composite
        /// Impact Score: a floor of 70 with a composite of 76 gives 76, and a floor of 80 with 76
        /// gives 80.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "Minimum Live MBO Score Floor", GroupName = "24 V304 MBO Quality Lock", Order = 1, Description = "Hard live floor. The effective threshold is the greater of this value and Minimum Composite Impact Score.")]
        public double V304MinimumLiveMboScoreFloor { get; set; }

        /// <summary>
        /// Its description appends the strongest dynamic driver to the single composite marker
        /// text, in the form shown by its MR+82 IB example.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Primary MBO Driver", GroupName = "24 V304 MBO Quality Lock", Order = 2, Description = "Adds the strongest dynamic MBO driver to the single composite candle marker, for example MR+82 IB.")]
        public bool V304ShowPrimaryMboDriver { get; set; }

        #endregion

        #region Properties
        /// <summary>
        /// Its description keeps FR, FL, HT, BT and static walls as supporting evidence only, so
        /// none of them can lead a marker.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Apply MBO Driver Tier Lock", GroupName = "26 V305 MBO Dual Tier", Order = 5, Description = "FR, FL, HT, BT and static walls remain supporting evidence and cannot lead a marker.")]
        public bool V305ApplyMboDriverTierLock { get; set; }

        /// <summary>
        /// Its description changes only the displayed scores and leaves the event detectors as they
        /// are, so weak or support drivers do not show 100.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Desaturate MBO Scores", GroupName = "26 V305 MBO Dual Tier", Order = 6, Description = "Prevents weak/support drivers from displaying unrealistic 100 scores without changing the underlying event detectors.")]
        public bool V305DesaturateMboScores { get; set; }

        /// <summary>
        /// Range is 2–15, so this spacing can never be zero or one, unlike the triangle offset
        /// below, whose range starts at 1.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(2, 15)]
        [Display(Name = "Event Text Gap Ticks", GroupName = "25 V305 Event Flash", Order = 4)]
        public int V305EventTextGapTicks { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 10)]
        [Display(Name = "Event Triangle Offset Ticks", GroupName = "25 V305 Event Flash", Order = 3)]
        public int V305EventTriangleOffsetTicks { get; set; }

        /// <summary>
        /// Range is 0–12; zero is allowed and means no cooldown bars between watch markers.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(0, 12)]
        [Display(Name = "MBO Watch Cooldown Bars", GroupName = "26 V305 MBO Dual Tier", Order = 3)]
        public int V305MboWatchCooldownBars { get; set; }

        /// <summary>
        /// Range is 68–75, which stays below the strong floor of 76 named in the watch-marker
        /// description, so watch markers always remain a lower tier than strong ones.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(68, 75)]
        [Display(Name = "MBO Watch Score Floor", GroupName = "26 V305 MBO Dual Tier", Order = 2)]
        public double V305MboWatchScoreFloor { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Require Two Components For Watch", GroupName = "26 V305 MBO Dual Tier", Order = 4)]
        public bool V305RequireTwoComponentsForWatch { get; set; }

        /// <summary>
        /// Its description limits these triangles to BigTrade and Delta-Ladder dedicated events;
        /// the non-MBO switch below covers the other labels.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Dedicated Event Triangles", GroupName = "25 V305 Event Flash", Order = 6, Description = "Applies triangle flashes to BigTrade and Delta-Ladder dedicated events.")]
        public bool V305ShowDedicatedEventTriangles { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Delta Bar Triangle", GroupName = "25 V305 Event Flash", Order = 5)]
        public bool V305ShowDeltaBarTriangle { get; set; }

        /// <summary>
        /// Its description says MW markers do not confirm or veto setups, so turning them on adds
        /// display only and does not change setup outcomes.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show MBO Watch Markers", GroupName = "26 V305 MBO Dual Tier", Order = 1, Description = "Shows qualified causal MBO candidates below the strong 76 floor as MW markers. They do not confirm/veto setups.")]
        public bool V305ShowMboWatchMarkers { get; set; }

        /// <summary>
        /// Its description adds the flash to labels that already qualify, leaving their thresholds
        /// and cooldowns unchanged.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Non-MBO Event Triangles", GroupName = "25 V305 Event Flash", Order = 1, Description = "Adds a triangle flash to existing qualified non-MBO event labels without changing their thresholds or cooldowns.")]
        public bool V305ShowNonMboEventTriangles { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Use Double Event Flash", GroupName = "25 V305 Event Flash", Order = 2)]
        public bool V305UseDoubleEventFlash { get; set; }

        #endregion

        #region Properties
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Highlight Large Prominent Orders", GroupName = "27 V306 Resting Order Badge", Order = 5)]
        public bool V306HighlightLargeProminentOrders { get; set; }

        /// <summary>
        /// Badge width is bounded to 28–60 pixels; a wider badge takes width from the same row as
        /// the breakdown cells.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(28, 60)]
        [Display(Name = "Prominent Badge Width Pixels", GroupName = "27 V306 Resting Order Badge", Order = 2)]
        public int V306ProminentOrderBadgeWidthPixels { get; set; }

        /// <summary>
        /// Its description makes the effective minimum the larger of this value and the minimum MBO
        /// order size: a setting of 50 with a size of 10 gives 50, and a setting of 5 gives 10.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 1000)]
        [Display(Name = "Prominent Order Minimum BigTrade Lots — GC Recommended: 50", GroupName = "27 V306 Resting Order Badge", Order = 3, Description = "The effective minimum is the greater of this value and Minimum MBO Order Size Shown — 10 (Recommended).")]
        public int V306ProminentOrderMinimumLots { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Badge In Compressed View", GroupName = "27 V306 Resting Order Badge", Order = 4)]
        public bool V306ShowProminentBadgeInCompressedView { get; set; }

        /// <summary>
        /// Its description formats several qualified orders at one price as size times count, as in
        /// 20x2; the default is described as off.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Order Count Suffix", GroupName = "27 V306 Resting Order Badge", Order = 6, Description = "For multiple qualified orders at one price, optionally shows the count as 20x2. Default is off for maximum clarity.")]
        public bool V306ShowProminentOrderCountSuffix { get; set; }

        /// <summary>
        /// Its description picks only the single largest qualified resting order for the badge, not
        /// the total at that price.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Prominent Resting Order Badge", GroupName = "27 V306 Resting Order Badge", Order = 1, Description = "Shows the largest individual qualified resting order as a large number beside its exact price level.")]
        public bool V306ShowProminentRestingOrderBadge { get; set; }

        #endregion

        #region Properties
        /// <summary>
        /// Its description compresses cells to fit the row instead of dropping the whole breakdown
        /// when the cells do not fit.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Adaptive Breakdown Cell Width", GroupName = "28 V307 Order Breakdown", Order = 2, Description = "Compresses cells to fit the available row width instead of silently dropping the breakdown.")]
        public bool V307AdaptiveBreakdownCellWidth { get; set; }

        /// <summary>
        /// Range is 0–4 pixels; zero packs cells edge to edge.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(0, 4)]
        [Display(Name = "Breakdown Cell Gap Pixels", GroupName = "28 V307 Order Breakdown", Order = 4)]
        public int V307BreakdownCellGapPixels { get; set; }

        /// <summary>
        /// Floor of 14–30 pixels for a compressed cell, used together with the adaptive width
        /// switch above.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(14, 30)]
        [Display(Name = "Minimum Compact Cell Pixels", GroupName = "28 V307 Order Breakdown", Order = 3)]
        public int V307MinimumCompactCellPixels { get; set; }

        /// <summary>
        /// Range is 1–8; its description has the renderer try to keep at least this many cells
        /// before falling back to a +N count.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 8)]
        [Display(Name = "Minimum Visible Breakdown Cells", GroupName = "28 V307 Order Breakdown", Order = 8, Description = "Renderer tries to preserve at least this many qualified cells before using +N.")]
        public int V307MinimumVisibleBreakdownCells { get; set; }

        /// <summary>
        /// Width of the +N badge, 22–44 pixels, bounded separately from the cell minimum.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(22, 44)]
        [Display(Name = "Overflow Badge Width Pixels", GroupName = "28 V307 Order Breakdown", Order = 6)]
        public int V307OverflowBadgeWidthPixels { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Preserve Order-by-Order Breakdown", GroupName = "28 V307 Order Breakdown", Order = 1, Description = "Keeps the large LOT badge and also displays each qualified individual order as a separate cell.")]
        public bool V307PreserveOrderBreakdown { get; set; }

        /// <summary>
        /// Its description shows +N for qualified orders that do not fit: seven qualified orders
        /// with four drawn cells display +3.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Breakdown Overflow Count", GroupName = "28 V307 Order Breakdown", Order = 5, Description = "When every qualified cell cannot fit, shows +N for the remaining qualified orders.")]
        public bool V307ShowBreakdownOverflowCount { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Use Large Quantity Text In Cells", GroupName = "28 V307 Order Breakdown", Order = 7)]
        public bool V307UseLargeQuantityTextInCells { get; set; }

        #endregion

        #region Properties
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 12)]
        [Display(Name = "Broken Ice Break Ticks", GroupName = "29 V308 MBO Episode Stop-Ice", Order = 11)]
        public int V308BrokenIceBreakTicks { get; set; }

        /// <summary>
        /// Its description says stop chains are inferred from aggressive same-side trade bursts
        /// across levels, not read from a native stop-order feed.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Infer Stop Chains", GroupName = "29 V308 MBO Episode Stop-Ice", Order = 3, Description = "Infers stop-chain behavior from aggressive same-side trade bursts across price levels. This is not a direct native stop-order feed.")]
        public bool V308EnableInferredStopChain { get; set; }

        /// <summary>
        /// Its description states that detection, scoring and rendering stay non-lookahead with the
        /// episode layer on.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Enable MBO Episode Engine", GroupName = "29 V308 MBO Episode Stop-Ice", Order = 1, Description = "Enables episode/lifecycle aggregation above raw MBO events. Detection, scoring and rendering remain non-lookahead.")]
        public bool V308EnableMboEpisodeEngine { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Native Ice Lifecycle D/T/E/C", GroupName = "29 V308 MBO Episode Stop-Ice", Order = 2)]
        public bool V308EnableNativeIceLifecycle { get; set; }

        /// <summary>
        /// Episode lifetime is bounded to 500–15000 milliseconds, that is, half a second to fifteen
        /// seconds.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(500, 15000)]
        [Display(Name = "Episode TTL Ms", GroupName = "29 V308 MBO Episode Stop-Ice", Order = 12)]
        public int V308EpisodeTtlMs { get; set; }

        /// <summary>
        /// Accepts 1–100000 lots; the lower bound of 1 keeps a zero executed-lot threshold out of
        /// range.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 100000)]
        [Display(Name = "Native Min Executed Lots", GroupName = "29 V308 MBO Episode Stop-Ice", Order = 13)]
        public int V308NativeMinExecutedLots { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Show Ice Lifecycle Pulses", GroupName = "29 V308 MBO Episode Stop-Ice", Order = 5)]
        public bool V308ShowIceLifecyclePulses { get; set; }

        /// <summary>
        /// Minimum number of price levels for a stop chain, 1–10; used together with the volume and
        /// window settings that follow.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 10)]
        [Display(Name = "Stop Chain Min Levels", GroupName = "29 V308 MBO Episode Stop-Ice", Order = 8)]
        public int V308StopChainMinLevels { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 100000)]
        [Display(Name = "Stop Chain Min Volume", GroupName = "29 V308 MBO Episode Stop-Ice", Order = 7)]
        public int V308StopChainMinVolume { get; set; }

        /// <summary>
        /// Burst window for stop-chain inference, 25–1000 milliseconds.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(25, 1000)]
        [Display(Name = "Stop Chain Window Ms", GroupName = "29 V308 MBO Episode Stop-Ice", Order = 6)]
        public int V308StopChainWindowMs { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 12)]
        [Display(Name = "Stop Hold Confirm Ticks", GroupName = "29 V308 MBO Episode Stop-Ice", Order = 10)]
        public int V308StopHoldConfirmTicks { get; set; }

        /// <summary>
        /// Range is 68–76, so this floor can equal the strong 76 floor but never exceed it; its
        /// description says it applies only to stop-into-ice overlap and does not lower the strong
        /// MR/MC floor.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(68, 76)]
        [Display(Name = "Stop-Ice Composite Floor", GroupName = "29 V308 MBO Episode Stop-Ice", Order = 14, Description = "Lower composite floor for stop-into-ice overlap only. It does not lower the strong MR/MC floor of 76.")]
        public double V308StopIceCompositeFloor { get; set; }

        /// <summary>
        /// Range is 0–8; zero is allowed and gives no extra ticks around the ice zone.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(0, 8)]
        [Display(Name = "Stop Into Ice Zone Ticks", GroupName = "29 V308 MBO Episode Stop-Ice", Order = 9)]
        public int V308StopIntoIceZoneTicks { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Use Episode Drivers In MBO Impact", GroupName = "29 V308 MBO Episode Stop-Ice", Order = 4)]
        public bool V308UseEpisodeDriversInMboImpact { get; set; }

        #endregion

        #region Properties
        /// <summary>
        /// Its description keeps proxy and native order-flow research lanes apart from exact MBO
        /// data through explicit source quality tags.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Enable Hybrid Source Quality", GroupName = "29 V309A Hybrid Research", Order = 1, Description = "Keeps proxy/native OF research lanes separated from exact MBO live truth via explicit source quality tags.")]
        public bool V309AEnableHybridSourceQuality { get; set; }

        /// <summary>
        /// Its description restricts Q1–Q3 lanes to research and context, so they cannot become
        /// exact MBO live drivers.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Proxy Research Only", GroupName = "29 V309A Hybrid Research", Order = 2, Description = "Q1-Q3 proxy/native OF lanes may enrich research and context but cannot become exact MBO live drivers.")]
        public bool V309AProxyResearchOnly { get; set; }

        /// <summary>
        /// Its description has live markers and stop-ice drivers pass the exact MBO health gate
        /// when Q4 data is available.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Use Exact MBO For Live Drivers", GroupName = "29 V309A Hybrid Research", Order = 3, Description = "Live MBO markers and stop-ice drivers require the exact MBO health gate when Q4 data is available.")]
        public bool V309AUseExactMboForLiveDrivers { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "Write Hybrid Manifest", GroupName = "29 V309A Hybrid Research", Order = 4)]
        public bool V309AWriteHybridManifest { get; set; }

        #endregion


        #region Properties
        /// <summary>
        /// The group name shares the "21" prefix with the right-dock group but is a different
        /// string, so the two settings sets form separate groups; its description limits DP markers
        /// to prices near POC, VAH or VAL.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name = "DP Display Near POC/VA Only", GroupName = "21 V313D Clean Event Display", Order = 1, Description = "Live display lock: DP markers only near POC/VAH/VAL so DP does not spam every candle.")]
        public bool V313DDisplayDpNearPocOnly { get; set; }

        /// <summary>
        /// Distance band for the near-POC/VA check, 2–80 ticks.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(2, 80)]
        [Display(Name = "DP Near POC/VA Ticks", GroupName = "21 V313D Clean Event Display", Order = 2)]
        public int V313DDpNearPocTicks { get; set; }

        #endregion

        #region Properties
        /// <summary>
        /// Confirmation score is bounded to 50–100, a narrower range than the 1–100 support
        /// minimums below.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(50, 100)]
        [Display(Name = "HAF Confirm Score", GroupName = "13.5 V313J HAF STW", Order = 3)]
        public double V313JHafConfirmScore { get; set; }

        /// <summary>
        /// Range is 0–30 bars; zero allows HAF events on consecutive bars.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(0, 30)]
        [Display(Name = "HAF Cooldown Bars", GroupName = "13.5 V313J HAF STW", Order = 5)]
        public int V313JHafCooldownBars { get; set; }

        /// <summary>
        /// Minimum event support score, 1–100, kept separate from the MBO support minimum that
        /// follows.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "HAF Event Support Min Score", GroupName = "13.5 V313J HAF STW", Order = 10)]
        public double V313JHafEventSupportMinScore { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "HAF MBO Support Min Score", GroupName = "13.5 V313J HAF STW", Order = 11)]
        public double V313JHafMboSupportMinScore { get; set; }

        /// <summary>
        /// Minimum prior push, 2–40 ticks.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(2, 40)]
        [Display(Name = "HAF Min Prior Push Ticks", GroupName = "13.5 V313J HAF STW", Order = 8)]
        public int V313JHafMinPriorPushTicks { get; set; }

        /// <summary>
        /// Near-edge distance, 2–80 ticks, the same band as the DP near-POC setting.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(2, 80)]
        [Display(Name = "HAF Near Edge Ticks", GroupName = "13.5 V313J HAF STW", Order = 9)]
        public int V313JHafNearEdgeTicks { get; set; }
        #endregion
    }
}
