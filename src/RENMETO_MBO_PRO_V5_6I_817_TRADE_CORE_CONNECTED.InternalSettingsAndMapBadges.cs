/*
 * Holds internal settings as private fields, the hidden D42 map badge switches, and helpers that
 * move map settings between D42 slot indexes and properties. V6IMapApplyDefaults writes defaults
 * into the properties. V6IMapD42Prop reads a slot as an int, with switches as 1 or 0.
 * V6IMapD42Clamp bounds a value offered for a slot to that slot's range. V6IMapSolid builds frozen
 * brushes. D61RekeyTransportKeepRunUnsafe rebuilds the transport key from instrument, bars period
 * and connection.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region Internal settings (set in SetDefaults / ApplyUnifiedInputAliases)
        private int AccuracyMode;               // 0 = standard, 1 = native volumetric, 2 = native volumetric + ticks
        private int PriceMode;                  // 0 = coarse, 1 = balanced, 2 = precise
        private int ResearchRunMode;            // 0 = Typical, 1 = Deep30, 2 = Max256
        private string ResearchWindowEndAnchor;
        /// <summary>
        /// The only field in this region with an initializer, so it reads true until set, while the
        /// others start at their type defaults.
        /// </summary>
        private bool EnableV281MboShadow = true;
        private bool D61KeepRunIdDuringHistory;

        private double ValueAreaPercent;
        private int MaxNodesPerProfile;
        private int MaxTicksPerBarDistribution;

        private bool ShowDaily;
        private bool ShowWeekly;
        private bool ShowMonthly;
        private bool ShowDevelopingLevels;
        private bool ShowFinalPeriodSegments;
        private bool ShowNakedLevels;
        private bool ShowHVNLVN;
        private bool ShowLabels;
        private int LineWidth;
        private int PocLineWidth;
        private int NakedLineWidth;
        private Brush DailyBrush;
        private Brush WeeklyBrush;
        private Brush MonthlyBrush;

        private bool ShowVWAP;
        private bool ShowVWAPBands1;
        private bool ShowVWAPBands2;
        private bool ShowDailyVWAPBands;
        private bool ShowWeeklyVWAPBands;
        private bool ShowMonthlyVWAPBands;
        private bool ShowPreviousVWAP;
        private bool ShowNakedVWAP;
        private bool UseVWAPBands2InSignals;
        private double VWAPSigma1;
        private double VWAPSigma2;
        private int VWAPLineWidth;
        private int VWAPBandLineWidth;

        private bool EnableEdgeStateEngine;
        private int EdgeTouchToleranceTicks;
        private int EdgeAcceptanceTicks;
        private int EdgeAcceptanceBars;
        private int EdgeRejectTicks;
        private int EdgeBrokenTicks;
        private int EdgeReactionLookbackBars;
        private int FreshnessFullDecayBars;
        private double FreshnessTouchPenalty;
        private bool ShowFreshnessInEdgeScore;

        private bool ShowLiveOrderBookPanel;
        private int OrderBookPanelWidthPixels;
        private bool ShowAuctionContextPanel;
        private bool ShowDecisionPanel;
        private int AuctionLabelWidthPixels;
        private int AuctionLabelGapBeforeOrderBookPixels;
        private int AuctionLabelRightEdgeFromLiveBarPixels;
        private bool ShowHistoricalSetupMarkers;
        private bool ShowV267VetoMarkers;
        private bool ShowV267FrozenPathMarkers;
        private bool ShowV267FrozenSetupMarkers;
        #endregion

        #region D42 map badges (display only; the MAP window changes them live)
        /// <summary>
        /// [Browsable(false)] keeps this public property out of the property grid, and Display only
        /// supplies its name, group and order. Both the initializer and V6IMapApplyDefaults set it
        /// true.
        /// </summary>
        [Browsable(false)]
        [Display(Name = "Map: event badges", GroupName = "Stage D", Order = 424, Description = "D42, display only. Master switch of the event badges on the map. Default only: the MAP window changes it live.")]
        public bool MapShowEventBadges { get; set; } = true;

        [Browsable(false)]
        [Display(Name = "Map badge: iceberg", GroupName = "Stage D", Order = 425, Description = "D42, display only. Default only: the MAP window changes it live.")]
        public bool MapBadgeIceberg { get; set; } = true;

        [Browsable(false)]
        [Display(Name = "Map badge: spoof", GroupName = "Stage D", Order = 426, Description = "D42, display only. Default only: the MAP window changes it live.")]
        public bool MapBadgeSpoof { get; set; } = true;

        [Browsable(false)]
        [Display(Name = "Map badge: pull / stack", GroupName = "Stage D", Order = 427, Description = "D42, display only. Default only: the MAP window changes it live.")]
        public bool MapBadgePullStack { get; set; } = true;

        [Browsable(false)]
        [Display(Name = "Map badge: vacuum", GroupName = "Stage D", Order = 428, Description = "D42, display only. Default only: the MAP window changes it live.")]
        public bool MapBadgeVacuum { get; set; } = true;

        [Browsable(false)]
        [Display(Name = "Map badge: absorption", GroupName = "Stage D", Order = 429, Description = "D42, display only. Default only: the MAP window changes it live.")]
        public bool MapBadgeAbsorption { get; set; } = true;

        [Browsable(false)]
        [Display(Name = "Map badge: queue sweep", GroupName = "Stage D", Order = 430, Description = "D42, display only. Default only: the MAP window changes it live.")]
        public bool MapBadgeQueueSweep { get; set; } = true;

        [Browsable(false)]
        [Display(Name = "Map badge: stop chain", GroupName = "Stage D", Order = 431, Description = "D42, display only. Default only: the MAP window changes it live.")]
        public bool MapBadgeStopChain { get; set; } = true;

        [Browsable(false)]
        [Display(Name = "Map badge: big trade", GroupName = "Stage D", Order = 432, Description = "D42, display only. Default only: the MAP window changes it live.")]
        public bool MapBadgeBigTrade { get; set; } = true;

        [Browsable(false)]
        [Display(Name = "Map badge: walls", GroupName = "Stage D", Order = 433, Description = "D42, display only. Default only: the MAP window changes it live.")]
        public bool MapBadgeWalls { get; set; } = true;
        #endregion

        #region V6I map settings (D42 slots: V6D42_STORM ... V6D42_LEGACYLOT)
        /// <summary>
        /// These values lie inside the ranges of V6IMapD42Clamp: storm 0 to 2, B2 minimum 1 to
        /// 100000, and stale 200 to 60000 ms. The badge switches receive the same true their
        /// initializers give.
        /// </summary>
        private void V6IMapApplyDefaults()
        {
            MapStormMode = 1;
            MapB2MinLots = 20;
            MapStaleAfterMs = 2000;
            MapShowEventBadges = true;
            MapBadgeIceberg = true;
            MapBadgeSpoof = true;
            MapBadgePullStack = true;
            MapBadgeVacuum = true;
            MapBadgeAbsorption = true;
            MapBadgeQueueSweep = true;
            MapBadgeStopChain = true;
            MapBadgeBigTrade = true;
            MapBadgeWalls = true;
            MapBadgeBigTrade2 = true;
        }

        // Value of a D42 slot as the saved properties hold it.
        private int V6IMapD42Prop(int i)
        {
            // Switches are reported as 1 or 0. HEALTH and LEGACYLOT return fixed defaults instead
            // of a property, and an unknown index reads 0.
            switch (i)
            {
                case V6D42_STORM: return MapStormMode;
                case V6D42_B2MIN: return MapB2MinLots;
                case V6D42_STALEMS: return MapStaleAfterMs;
                case V6D42_EVT: return MapShowEventBadges ? 1 : 0;
                case V6D42_ICE: return MapBadgeIceberg ? 1 : 0;
                case V6D42_SPF: return MapBadgeSpoof ? 1 : 0;
                case V6D42_PS: return MapBadgePullStack ? 1 : 0;
                case V6D42_VAC: return MapBadgeVacuum ? 1 : 0;
                case V6D42_ABS: return MapBadgeAbsorption ? 1 : 0;
                case V6D42_QS: return MapBadgeQueueSweep ? 1 : 0;
                case V6D42_STP: return MapBadgeStopChain ? 1 : 0;
                case V6D42_BT: return MapBadgeBigTrade ? 1 : 0;
                case V6D42_WALL: return MapBadgeWalls ? 1 : 0;
                case V6D42_B2: return MapBadgeBigTrade2 ? 1 : 0;
                case V6D42_HEALTH: return V6D42HeaderHealthDefault;
                case V6D42_LEGACYLOT: return V6D42LegacyLotDefault;
                default: return 0;
            }
        }

        // Ranges of the D42 slots (the [Range] of the numeric properties; the others are switches).
        private int V6IMapD42Clamp(int i, int value)
        {
            // Example: storm 5 becomes 2, stale 100 becomes 200 and B2 minimum 0 becomes 1. Every
            // other slot, including HEALTH, LEGACYLOT and unknown indexes, turns any non-zero
            // value into 1.
            switch (i)
            {
                case V6D42_STORM: return Math.Max(0, Math.Min(2, value));
                case V6D42_B2MIN: return Math.Max(1, Math.Min(100000, value));
                case V6D42_STALEMS: return Math.Max(200, Math.Min(60000, value));
                default: return value != 0 ? 1 : 0;
            }
        }

        private static Brush V6IMapSolid(int r, int g, int b)
        {
            // The int-to-byte casts wrap outside 0 to 255, so 256 becomes 0.
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
            // A frozen brush can no longer be changed and can be read from threads other than the
            // one that created it.
            brush.Freeze();
            return brush;
        }
        #endregion

        // D61: a historical connection change keeps the run id; only the transport key follows the new connection.
        // Called under v218TransportSync.
        private void D61RekeyTransportKeepRunUnsafe()
        {
            // A null Instrument is keyed as UNKNOWN before normalisation.
            v218TransportInstrumentKey = V218NormalizeKeyPart(Instrument == null ? "UNKNOWN" : Instrument.FullName);
            v218TransportBarsPeriodKey = V218ResolveBarsPeriodKey();
            // The connection part is read from v218TransportConnectionKey as it stands, so that
            // field must already hold the new connection. The key takes the form
            // instrument|period|connection, and the run id is not touched here.
            v218TransportKey = v218TransportInstrumentKey + "|" + v218TransportBarsPeriodKey + "|" + v218TransportConnectionKey;
        }
    }
}
