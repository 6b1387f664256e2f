/*
 * Declares the nested data types the indicator uses: per-bar snapshots with int-keyed buy and sell
 * volume and attached order-flow objects, a wide per-bar market context record, order-book and
 * tape records, drawing records for levels, VWAP bands and map badges, and small candidate
 * records. Most are mutable field bags with no logic. Three classes offer a MemberwiseClone copy
 * that shares nothing mutable, because each of their fields is a value type or an immutable
 * string. The only behaviour with rules is V30LifeView, an allocation-free struct enumerator over
 * a borrowed array. When a foreach over it ends, it clears the used slots and then releases its
 * V30LifeScratch by writing 0 to Busy.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Media;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Per-bar record that gathers OHLC, buy, sell and delta totals, int-keyed buy and sell
        /// volume, the bar's tape events and references to footprint, tape, profile, quote-impact
        /// and research objects. It has no copy method, so every holder of the same BarOfSnapshot
        /// shares those collections and referenced objects, and a change made through one holder is
        /// seen by all.
        /// </summary>
        private sealed class BarOfSnapshot
        {
            public int BarIndex;
            public double Buy;
            /// <summary>
            /// Keyed by int, so lookups avoid double equality. The dictionary is created empty with
            /// the object, so a new snapshot never holds null here. A price that never received
            /// volume has no entry rather than a zero, so readers need TryGetValue or ContainsKey
            /// instead of the indexer, which throws KeyNotFoundException for an absent key.
            /// </summary>
            public Dictionary<int, double> BuyByPrice = new Dictionary<int, double>();
            public double Close;
            public double CumulativeDelta;
            public double Delta;
            /// <summary>
            /// DeltaSource starts null, unlike the tag strings of UnifiedMarketContext, which start
            /// at defaults, so it needs a null check before use as text.
            /// </summary>
            public bool DeltaReliable;
            public string DeltaSource;
            /// <summary>
            /// This and the other reference-typed fields below start null and stay null until
            /// assigned, so code reading a partly filled snapshot must check each one.
            /// </summary>
            public V251FrozenBarContext FrozenResearchContext;
            public double High;
            public double Low;
            public AKNativeFootprintBarEx NativeFootprint;
            public AKNativeProfileSideDeltaNodes NativeProfileNodes;
            public AKNativeTradeTapeBarEx NativeTape;
            public double Open;
            public int PocKey;
            public double PocVolume;
            /// <summary>
            /// Holds a reference. If the live frame is stored here rather than the result of its
            /// Clone(), later writes to that frame also change what this bar appears to hold.
            /// </summary>
            public AKQuoteImpactFrame QuoteImpact;
            public bool Rendered;
            public double Sell;
            /// <summary>
            /// Built the same way as BuyByPrice: created empty, never null on a new object, with
            /// absent keys meaning no recorded volume.
            /// </summary>
            public Dictionary<int, double> SellByPrice = new Dictionary<int, double>();
            public double SessionCumulativeDelta;
            /// <summary>
            /// Created empty with the object, so events can be added without a null check.
            /// </summary>
            public List<TapeEvent> TapeEvents = new List<TapeEvent>();
            public DateTime Time;
            public V259AuctionSnapshot V259AuctionContext;
            public V260CausalSnapshot V260CausalContext;
            public V261AuctionMemorySnapshot V261AuctionMemoryContext;
            public double VapCoveragePct;
        }

        /// <summary>
        /// Wide per-bar context record whose fields are only doubles, ints, longs, bools and
        /// strings. Each string starts at a tag default such as "NONE", "NO_EDGE", "NO_ABS" or
        /// "DOM_NA", so a new context never holds null text. Numeric fields start at 0 and bools at
        /// false, except the two edge fields set to NaN. Because of this field mix,
        /// CloneForResearch yields a fully separate copy.
        /// </summary>
        private sealed class UnifiedMarketContext
        {
            public double AbsDelta;
            public double AbsorptionScore;
            public int AbsorptionSide;
            public string AbsorptionTag = "NO_ABS";
            public int AbsorptionZoneLevels;
            public double AbsorptionZonePrice;
            public int AbsorptionZoneSide;
            public string AbsorptionZoneTag = "ABS_ZONE_NONE";
            public double AbsorptionZoneVolume;
            public double AdvancedEventScore;
            public string AdvancedEventTag = "NONE";
            public double BarDelta;
            public int BarIndex;
            public double BestPassiveAskPrice;
            public double BestPassiveAskVolume;
            public double BestPassiveBidPrice;
            public double BestPassiveBidVolume;
            public double Close;
            public int DeltaLadderBuyLevels;
            public double DeltaLadderBuyVolume;
            public double DeltaLadderScore;
            public int DeltaLadderSellLevels;
            public double DeltaLadderSellVolume;
            public int DeltaLadderSide;
            public string DeltaLadderTag = "DLADDER_NONE";
            /// <summary>
            /// DOMAskVol and DomAskVolume, like DOMBidVol and DomBidVolume, are distinct fields
            /// despite the similar names. Writing one leaves the other unchanged, and a clone
            /// copies both exactly as they stand.
            /// </summary>
            public double DOMAskVol;
            public double DomAskVolume;
            public double DOMBidVol;
            public double DomBidVolume;
            public double DomHistogramImbalance;
            public double EdgeAuthorityScore;
            public int EdgeClusterCount;
            public double EdgeClusterScore;
            /// <summary>
            /// Starts as NaN rather than 0, so a context with no edge differs from an edge at zero
            /// distance. Every ordered comparison with NaN is false, so NaN &lt; 5 and NaN &gt;= 5
            /// both fail and NaN == NaN is false too. Only double.IsNaN detects the unset value.
            /// </summary>
            public double EdgeDistanceTicks = double.NaN;
            public double EdgeFlowConfluenceScore;
            public bool EdgeIsNaked;
            /// <summary>
            /// Also NaN by default. Arithmetic with it yields NaN, so Close - EdgePrice on an unset
            /// context is NaN and then fails every threshold test instead of giving a distance.
            /// </summary>
            public double EdgePrice = double.NaN;
            public string EdgeQualityTag = "NO_EDGE";
            public int EdgeReactionSide;
            public double EdgeScore;
            public string EdgeTag = "NO_EDGE";
            public bool HasV52BigTrade;
            public double IcebergPrice;
            public double IcebergScore;
            public int IcebergSide;
            public string IcebergTag = "NO_ICE";
            public double LastBigTradePrice;
            public int LastBigTradeSide;
            public string LastBigTradeTag = "NO_A";
            public double LastBigTradeVolume;
            public double LastTradePrice;
            public double LiquidityWallAskPrice;
            public double LiquidityWallAskVolume;
            public double LiquidityWallBidPrice;
            public double LiquidityWallBidVolume;
            public int OrderBookSide;
            public string OrderBookTag = "DOM_NA";
            public double PassiveImbalance;
            public double PocPrice;
            public double PocVolume;
            public double PullingAskVolume;
            public double PullingBidVolume;
            public int PullStackSide;
            public string PullStackTag = "NONE";
            public double StackingAskVolume;
            public double StackingBidVolume;
            public double SweepLevelPrice;
            public double SweepScore;
            public int SweepSide;
            public string SweepTag = "NO_SWP";
            public int TapeBurstSide;
            public string TapeBurstTag = "TAPE_NORMAL";
            public int TapeBuyPrints;
            public double TapeBuyVolume;
            public double TapeDelta;
            public int TapeSellPrints;
            public double TapeSellVolume;
            public double TapeSpeed;
            public int V100BookLadderRows;
            public string V100BookLadderSummary = "NONE";
            public int V101Depth10Rows;
            public string V101DepthMode = "NONE";
            public double V106BestAskAge;
            public string V106BestAskClass = "NONE";
            public double V106BestAskQuality;
            public double V106BestAskVolume;
            public double V106BestBidAge;
            public string V106BestBidClass = "NONE";
            public double V106BestBidQuality;
            public double V106BestBidVolume;
            public string V106DomBias = "NONE";
            public double V106DomBiasScore;
            public string V106DomSummary = "NONE";
            public double V106PullStackBias;
            public double V106ReloadAsk;
            public double V106ReloadBid;
            public double V106SpoofRiskAsk;
            public double V106SpoofRiskBid;
            public string V107DomHeatmapSummary = "NONE";
            public int V107RenderedDomRows;
            public string V108DomSummary = "NONE";
            public int V108RenderedDomRows;
            public string V109DomSummary = "NONE";
            public int V109SeparatedDomRows;
            public int V110BestAskWallHits;
            public double V110BestAskWallScore;
            public string V110BestAskWallState = "NONE";
            public int V110BestBidWallHits;
            public double V110BestBidWallScore;
            public string V110BestBidWallState = "NONE";
            public string V110WallSummary = "NONE";
            public int V111AskLevelsNear;
            public int V111AskLevelsTotal;
            public int V111AskWalls;
            public int V111BidLevelsNear;
            public int V111BidLevelsTotal;
            public int V111BidWalls;
            public string V111InfraStatus = "NONE";
            public string V111InfraWarnings = "NONE";
            public int V111ReloadWalls;
            public int V111SpoofRiskWalls;
            public int V111StickyWalls;
            public double V113BestPastAskPrice;
            public double V113BestPastAskQuality;
            public double V113BestPastBidPrice;
            public double V113BestPastBidQuality;
            public string V113CoreStatus = "NONE";
            /// <summary>
            /// These depth and tape event counters are long, so they run past int.MaxValue
            /// (2,147,483,647) without wrapping to a negative number. The tape volumes beside them
            /// are doubles.
            /// </summary>
            public long V113DepthAddEvents;
            public long V113DepthAskEvents;
            public long V113DepthBidEvents;
            public long V113DepthEventCount;
            public long V113DepthRemoveEvents;
            public long V113DepthUpdateEvents;
            public int V113PastAskDomCount;
            public int V113PastBidDomCount;
            public long V113TapeAtAskCount;
            public double V113TapeAtAskVolume;
            public long V113TapeAtBidCount;
            public double V113TapeAtBidVolume;
            public double V114AggressionFailureScore;
            public string V114AggressionFailureSide = "NONE";
            public string V114AggressionFailureTag = "NONE";
            public double V114AKAbsorptionScore;
            public string V114AKAbsorptionSide = "NONE";
            public string V114AKAbsorptionTag = "NONE";
            public double V114CandlePocProxy;
            public int V114ContextClusterCount;
            public double V114ContextClusterScore;
            public string V114ContextClusterTag = "NONE";
            public double V114DeltaEfficiency;
            public int V114ImbalanceClusterLevels;
            public double V114ImbalanceClusterScore;
            public string V114ImbalanceClusterSide = "NONE";
            public string V114ImbalanceClusterTag = "NONE";
            public double V114MasterPrepScore;
            public string V114MasterPrepTag = "NONE";
            public string V114StructureState = "NONE";
            public int V117BigTradeClusterCount;
            public double V117BigTradeProgressTicks;
            public string V117BigTradeReason = "NONE";
            public double V117BigTradeScore;
            public string V117BigTradeSide = "NONE";
            public string V117BigTradeTag = "NONE";
            public double V117BigTradeVolumeRatio;
            public bool V117IsAAbs;
            public bool V117IsACluster;
            public bool V117IsACont;
            public bool V117IsAEdge;
            public bool V117IsAFail;
            public bool V117IsMegaA;
            public bool V118DidRenderSmartA;
            public string V118RenderedBigTradeTag = "NONE";
            public string V118RenderedBigTradeText = "NONE";
            public bool V119DidRenderABox;
            public string V119RenderedABoxText = "NONE";
            public string V121SingleRendererText = "NONE";
            public bool V121SingleRendererUsed;
            public double V128AbsQuality;
            public double V128BestEventQuality;
            public string V128BestEventQualityTag = "NONE";
            public double V128BigTradeQuality;
            public double V128DladQuality;
            public double V128DomQuality;
            public double V128ImbQuality;
            public string V128QualitySummary = "NONE";
            public double V128TrQuality;
            public int V131RenderedEventCount;
            public string V131RenderedEventSummary = "NONE";
            public string V132AuditSummary = "NONE";
            public string V132DomStatus = "NONE";
            public bool V132EdgeTradable;
            public int V132EventStack;
            public double V132FlowScore;
            public int V132FlowSide;
            public string V132LocationClass = "NO_EDGE";
            public string V132RejectReason = "NONE";
            public bool V132ResearchReady;
            public string V132RiskFlags = "NONE";
            public string V132SetupCandidate = "NONE";
            public int V132SetupDirection;
            public string V132SetupGrade = "NONE";
            public double V132SetupScore;
            public double V1XAbsSequenceScore;
            public int V1XAbsSequenceSide;
            public string V1XAbsSequenceState = "NONE";
            public string V1XAcceptanceRejectState = "NONE";
            public double V1XAuctionRotationScore;
            public int V1XAuctionRotationSide;
            public string V1XAuctionRotationState = "NONE";
            public double V1XBTSequenceScore;
            public int V1XBTSequenceSide;
            public string V1XBTSequenceState = "NONE";
            public double V1XBTSequenceVolume;
            public double V1XLiquidityTrapScore;
            public int V1XLiquidityTrapSide;
            public string V1XLiquidityTrapState = "NONE";
            public string V1XStructureState = "NONE";
            public bool V221Htf15Ready;
            public double V221Htf15Score;
            public int V221Htf15Side;
            public string V221Htf15Structure = "NONE";
            public double V221MomentumScore;
            public int V221MomentumSide;
            public string V221MomentumTag = "NONE";
            public double V221RangeExpansion;
            public double V221VolumeExpansion;
            public bool V237BigTradeIsProxy;
            public string V237BigTradeQuality = "NONE";
            public string V237BigTradeTruth = "NONE";
            public double V237DeltaLadderEndPrice;
            public int V237DeltaLadderLevels;
            public double V237DeltaLadderScore;
            public int V237DeltaLadderSide;
            public double V237DeltaLadderStartPrice;
            public string V237DeltaLadderTag = "NONE";
            public double V237DeltaLadderVolume;
            public double V237DeltaPocPrice;
            public int V237DeltaPocShiftSide;
            public double V237DeltaPocShiftTicks;
            public string V237DeltaPocTag = "NONE";
            public double V237DiagonalImbalanceEndPrice;
            public int V237DiagonalImbalanceLevels;
            public double V237DiagonalImbalanceScore;
            public int V237DiagonalImbalanceSide;
            public double V237DiagonalImbalanceStartPrice;
            public string V237DiagonalImbalanceTag = "NONE";
            public double V237DiagonalImbalanceVolume;
            public double V237DomBuyPressure1S;
            public double V237DomBuyPressure250Ms;
            public double V237DomBuyPressure3S;
            public string V237DomFlowQuality = "NONE";
            public double V237DomFlowScore;
            public int V237DomFlowSide;
            public string V237DomFlowTag = "NONE";
            public double V237DomSellPressure1S;
            public double V237DomSellPressure250Ms;
            public double V237DomSellPressure3S;
            public double V237ExhaustionPrice;
            public double V237ExhaustionScore;
            public int V237ExhaustionSide;
            public string V237ExhaustionTag = "NONE";
            public bool V237FootprintExact;
            public string V237FootprintQuality = "NONE";
            public string V237FootprintSource = "NONE";
            public int V237FootprintSourceBar;
            public string V237IcebergClass = "ICE_NONE";
            public double V237IcebergConsumedVolume;
            public double V237IcebergDisplayedVolume;
            public bool V237IcebergIsProxy;
            public string V237IcebergQuality = "NONE";
            public int V237IcebergReloadCount;
            public double V237LargeVapNodePrice;
            public double V237LargeVapNodeScore;
            public int V237LargeVapNodeSide;
            public string V237LargeVapNodeTag = "NONE";
            public double V237LargeVapNodeVolume;
            /// <summary>
            /// Defaults to "NONE" with ModuleErrorCount at 0, so a context where nothing was
            /// recorded reads as error-free.
            /// </summary>
            public string V237LastModuleError = "NONE";
            public int V237ModuleErrorCount;
            public double V237TapeSweepDurationMs;
            public double V237TapeSweepEndPrice;
            public int V237TapeSweepLevels;
            public string V237TapeSweepQuality = "NONE";
            public double V237TapeSweepScore;
            public int V237TapeSweepSide;
            public string V237TapeSweepSource = "NONE";
            public double V237TapeSweepStartPrice;
            public string V237TapeSweepTag = "NONE";
            public double V237TapeSweepVolume;
            public double V237TrapScore;
            public int V237TrapSide;
            public string V237TrapTag = "NONE";
            public double V237UnfinishedAuctionPrice;
            public int V237UnfinishedAuctionSide;
            public string V237UnfinishedAuctionTag = "NONE";
            public string V251DayValueMigration = "NONE";
            public string V251MonthValueMigration = "NONE";
            public string V251WeekValueMigration = "NONE";
            public string V294AuctionDayType = "NONE";
            public string V294AuctionQuality = "NONE";
            public double V294AuctionScore;
            public int V294AuctionSide;
            public string V294AuctionTag = "NONE";
            public double V294ExtremeFailureScore;
            public int V294ExtremeFailureSide;
            public string V294ExtremeFailureTag = "NONE";
            public double V294ExtremeRowDeltaPct;
            public double V294FpQualityScore;
            public int V294FpQualitySide;
            public string V294FpQualityTag = "NONE";
            public double V294InitialBalanceHigh;
            public double V294InitialBalanceLow;
            public double V294InitialBalanceMid;
            public bool V294InitialBalanceReady;
            public double V294MaxRowDelta;
            public double V294MaxRowDeltaPct;
            public double V294MaxRowDeltaPrice;
            public int V294StackedImbalanceLevels;
            public double V294StackedImbalanceScore;
            public int V294StackedImbalanceSide;
            public string V294StackedImbalanceTag = "NONE";
            public double V294TapeAvgTradeSizeProxy;
            public int V294TapeHandoffSide;
            public string V294TapeQuality = "NONE";
            public int V294TapeSequenceBlocks;
            public double V294TapeSequenceScore;
            public int V294TapeSequenceSide;
            public string V294TapeSequenceTag = "NONE";
            public double V294TapeSequenceVolume;
            public bool V52BigTradeAtEdge;
            public double V52BigTradeDistanceToEdge;
            public double V52BigTradePrice;
            public double V52BigTradeScore;
            public int V52BigTradeSide;
            public string V52BigTradeSource = "NONE";
            public double V52BigTradeVolume;
            public bool V77AbsorptionAtEdge;
            public bool V77AbsorptionMultiLevel;
            public double V77AbsorptionQuality;
            public string V77AbsorptionQualityTag = "NONE";
            public double V79IcebergQuality;
            public string V79IcebergQualityTag = "NONE";
            public int V79ImbalanceLevels;
            public int V79ImbalanceSide;
            public string V79ImbalanceTag = "IMB_NONE";
            public double V79ImbalanceVolume;
            public int V79StackedImbalanceLevels;
            public int V79StackedImbalanceSide;
            public string V79StackedImbalanceTag = "NONE";
            public double V79SweepQuality;
            public string V79SweepQualityTag = "NONE";
            public int V79TapeProxySide;
            public string V79TapeProxyTag = "NONE";
            public double V79TapeProxyVolume;
            public double V80FootprintScore;
            public int V80FootprintSide;
            public string V80FootprintTag = "NONE";
            public double V80FusionScore;
            public int V80FusionSide;
            public string V80FusionTag = "NONE";
            public double V80IcebergPrice;
            public double V80IcebergScore;
            public int V80IcebergSide;
            public string V80IcebergTag = "NONE";
            public double V80NearestNodeDistanceTicks;
            public double V80NearestNodePrice;
            public double V80PullStackProxyScore;
            public int V80PullStackProxySide;
            public string V80PullStackProxyTag = "NONE";
            public double V80SweepScore;
            public int V80SweepSide;
            public string V80SweepTag = "NONE";
            public double V80TapeReconScore;
            public int V80TapeReconSide;
            public string V80TapeReconTag = "NONE";
            public int V80VolumeNodeSide;
            public string V80VolumeNodeTag = "NONE";
            public bool V83ContextOk;
            public bool V83CoreEventOk;
            public string V83FusionReason = "NONE";
            public string V85PullStackReason = "NONE";
            public string V85SweepReason = "NONE";
            public string V87CauseReason = "NONE";
            public double V87CauseScore;
            public int V87CauseSide;
            public string V87CauseTag = "NONE";
            public double V88AcceptanceScore;
            public int V88AcceptanceSide;
            public string V88AcceptanceTag = "NONE";
            public string V88AuctionReason = "NONE";
            public double V88AuctionScore;
            public int V88AuctionSide;
            public string V88AuctionTag = "NONE";
            public bool V88FirstTouch;
            public double V88FusionV2Score;
            public string V88FusionV2Tag = "NONE";
            public double V88RejectionScore;
            public int V88RejectionSide;
            public string V88RejectionTag = "NONE";
            public string V89StateTag = "NONE";
            public double V90AbsorptionStrength;
            public double V90FootprintStrength;
            public double V90FusionStrength;
            public double V90IcebergStrength;
            public string V90MainDriver = "NONE";
            public double V90PullStackStrength;
            public double V90SweepStrength;
            public double V90TapeStrength;
            public double V91AbsorptionChartStrength;
            public double V91DeltaLadderStrength;
            public string V92FilterReason = "NONE";
            public bool V92ShowAbsEvent;
            public bool V92ShowDladEvent;
            public bool V92ShowFpEvent;
            public bool V92ShowFusEvent;
            public bool V92ShowIceEvent;
            public bool V92ShowPsEvent;
            public bool V92ShowTrEvent;
            public double V94FootprintLevels;
            public double V94FootprintVolume;
            public string V94QualityNote = "NONE";
            public double V94SweepTicks;
            public string V94SweepType = "SWP94_NONE";
            public double V95BearScore;
            public double V95BullScore;
            public double V95DominanceDiff;
            public string V95DominanceTag = "NONE";
            public int V95DominantSide;
            public bool V96DomRenderAllowed;
            public string V96DomRenderModeTag = "NONE";
            public string V97DomFilterTag = "NONE";
            public bool V97DomQualified;
            public int V98RenderedEventCount;
            public string V98RenderedEvents = "NONE";
            public double V99AskWallAgeSeconds;
            public double V99AskWallPrice;
            public double V99AskWallQuality;
            public double V99AskWallVolume;
            public double V99BidWallAgeSeconds;
            public double V99BidWallPrice;
            public double V99BidWallQuality;
            public double V99BidWallVolume;
            public double V99BookImbalance;
            public string V99OrderBookReason = "NONE";
            public int V99OrderBookSide;
            public string V99OrderBookTag = "NONE";
            public double V99PullAsk;
            public double V99PullBid;
            public double V99StackAsk;
            public double V99StackBid;

            /// <summary>
            /// MemberwiseClone makes a shallow copy, but every field here is a value type or an
            /// immutable string, so source and copy share nothing that can change. Later writes to
            /// either object never show in the other. Adding a field of a mutable reference type,
            /// such as a list or array, would end that: both copies would then point to one
            /// instance.
            /// </summary>
            public UnifiedMarketContext CloneForResearch()
            {
                return (UnifiedMarketContext)MemberwiseClone();
            }
        }

        /// <summary>
        /// Quote-impact and order-flow-imbalance record tied to a bar and a time. Unlike
        /// UnifiedMarketContext, its string fields start null, so DepthMode, DepthIntegrityStatus,
        /// OFISetupHint and OFISourceQuality need null checks on a fresh frame.
        /// </summary>
        private sealed class AKQuoteImpactFrame
        {
            public double ActualImpactTicks;
            public double AddedAsk;
            public double AddedBid;
            public double AskPullScore;
            public double AskReloadScore;
            public int Bar;
            public double BidPullScore;
            public double BidReloadScore;
            public double BookThinnessScore;
            public double DepthAdjustedOFI;
            /// <summary>
            /// The best-price depth fields are long, while the nearby depth sums are double, so
            /// mixing them in arithmetic promotes the result to double.
            /// </summary>
            public long DepthBestAsk;
            public long DepthBestBid;
            public int DepthEpoch;
            public string DepthIntegrityStatus;
            public string DepthMode;
            public double DepthNearAsk5;
            public double DepthNearBid5;
            public bool DepthReady;
            public int EventCount;
            public double ExpectedImpactTicks;
            public double HistoricalProxyOFI;
            public double HistoricalProxyOFIZ;
            public double ImpactResidualTicks;
            public double MicroPricePremiumTicks;
            public double OFIBestBidAsk;
            public double OFIBestBidAskZ;
            public int OFIDeltaAgreement;
            public int OFIFailAtEdge;
            public double OFIMultiLevel10;
            public double OFIMultiLevel3;
            public double OFIMultiLevel5;
            public int OFIPriceDivergence;
            public string OFISetupHint;
            public int OFIShockAtEdge;
            public string OFISourceQuality;
            public double QueueImbalance5L;
            public double QueueImbalanceBest;
            public double RemovedAsk;
            public double RemovedBid;
            public DateTime Time;

            /// <summary>
            /// Same shallow copy as UnifiedMarketContext.CloneForResearch. All fields are value
            /// types, DateTime or strings, so the clone is independent of its source. A clone can
            /// be kept, for example in BarOfSnapshot.QuoteImpact, without later writes to the
            /// source reaching it.
            /// </summary>
            public AKQuoteImpactFrame Clone()
            {
                return (AKQuoteImpactFrame)MemberwiseClone();
            }
        }

        /// <summary>
        /// Plain record with no checks. Nothing here keeps FirstKey, Key and LastKey in order or
        /// FirstUpdate at or before LastUpdate, and Source starts null. Both DateTime fields
        /// default to DateTime.MinValue until set.
        /// </summary>
        private sealed class TapeEvent
        {
            public int FirstKey;
            public DateTime FirstUpdate;
            public int Key;
            public double KeyVolumeSum;
            public int LastKey;
            public DateTime LastUpdate;
            public int PrintCount;
            public int Sequence;
            public int Side;
            public string Source;
            public double Volume;
        }

        /// <summary>
        /// Resting-order record for one price key. The per-update quantities are long, while the
        /// running totals and RefreshCount are double, so arithmetic mixing them is done in double.
        /// V106LastClass starts null and the V106 flags start false.
        /// </summary>
        private sealed class PassiveBookLevel
        {
            public long AddedVolume;
            public int FirstSeenBar;
            public DateTime FirstSeenTime;
            public int Key;
            public double LastDeltaSeconds;
            public int LastSeenBar;
            public DateTime LastUpdate;
            public long MaxVolume;
            public long PreviousVolume;
            public double Price;
            public double RefreshCount;
            public long RemovedVolume;
            public double TotalAddedVolume;
            public double TotalRemovedVolume;
            public int UpdateCount;
            public bool V106IsEdgeWall;
            public bool V106IsReload;
            public bool V106IsSpoofRisk;
            public bool V106IsSticky;
            public string V106LastClass;
            public double V106Quality;
            public long Volume;
        }

        /// <summary>
        /// Plain drawing record. Nothing here ties StartBar, EndBar and TouchBar together, or keeps
        /// TouchBar meaningful when IsTouched is false. Label starts null.
        /// </summary>
        private sealed class RenderLevel
        {
            public int EndBar;
            public bool IsTouched;
            public ProfileKind Kind;
            public string Label;
            public LevelKind Level;
            public double Price;
            /// <summary>
            /// Defaults to DateTime.MinValue until set, so an unset key equals every other unset
            /// key.
            /// </summary>
            public DateTime SourceKey;
            public int StartBar;
            public int TouchBar;
        }

        /// <summary>
        /// Same bar span and touch fields as RenderLevel, plus two bands above and two below Price.
        /// Nothing here enforces Lower2 &lt;= Lower1 &lt;= Price &lt;= Upper1 &lt;= Upper2; any
        /// ordering comes from whoever fills it.
        /// </summary>
        private sealed class RenderVwap
        {
            public int EndBar;
            public bool IsTouched;
            public ProfileKind Kind;
            public string Label;
            public double Lower1;
            public double Lower2;
            public double Price;
            public int StartBar;
            public int TouchBar;
            public double Upper1;
            public double Upper2;
        }

        /// <summary>
        /// Scores paired with state strings, all strings starting null. The matching V1X fields of
        /// UnifiedMarketContext default to "NONE", so copying an unset state across replaces that
        /// default with null.
        /// </summary>
        private sealed class V1XResearchContext
        {
            public double AbsSequenceScore;
            public int AbsSequenceSide;
            public string AbsSequenceState;
            public double AcceptRejectScore;
            public string AcceptRejectState;
            public double AuctionRotationScore;
            public int AuctionRotationSide;
            public string AuctionRotationState;
            public double BTSequenceScore;
            public int BTSequenceSide;
            public string BTSequenceState;
            public double BTSequenceVolume;
            public double CompositeScore;
            public double DeltaEfficiencyScore;
            public string DeltaEfficiencyState;
            public double EdgeMemoryScore;
            public string EdgeMemoryState;
            public double LiquidityTrapScore;
            public int LiquidityTrapSide;
            public string LiquidityTrapState;
            public string ResearchKey;
            public double StructureScore;
            public string StructureState;
            public double SwingScore;
            public string SwingState;
            public double ThreeDriveScore;
            public string ThreeDriveState;
            public double TimeContextScore;
            public string TimeContextState;
        }

        /// <summary>
        /// Mirrors several PassiveBookLevel fields under names without the V106 prefix, along with
        /// that class's volume fields. The string LevelClass starts null.
        /// </summary>
        private sealed class V53PassiveLevelRaw
        {
            public long AddedVolume;
            public DateTime FirstSeenTime;
            public bool IsEdgeWall;
            public bool IsReload;
            public bool IsSpoofRisk;
            public bool IsSticky;
            public int Key;
            public string LevelClass;
            public long MaxVolume;
            public double Price;
            public double Quality;
            /// <summary>
            /// Read-only alias of Volume, so the two always give the same value. Only Volume can be
            /// written.
            /// </summary>
            public long Quantity { get { return Volume; } }
            public double RefreshCount;
            public long RemovedVolume;
            public long Volume;
        }

        /// <summary>
        /// Brush is a WPF Freezable. An unfrozen brush may only be used on the thread that created
        /// it, so a candidate built on one thread and drawn on another needs a frozen brush. Code
        /// and Text start null.
        /// </summary>
        private sealed class V98EventCandidate
        {
            public Brush BackBrush;
            public string Code;
            public int Priority;
            public double RankScore;
            public double Score;
            public int Side;
            public string Text;
            public Brush TextBrush;
        }

        /// <summary>
        /// LastUpdate defaults to DateTime.MinValue. An age computed as the current time minus
        /// LastUpdate on an unset record is therefore huge rather than zero. MaxVolume is double
        /// here, while PassiveBookLevel keeps it as long.
        /// </summary>
        private sealed class V113PastDomRecord
        {
            public double BestQuality;
            public double MaxVolume;
            public double Price;
            public double ReloadCount;
            public DateTime LastUpdate;
        }

        /// <summary>
        /// State starts at "STATE_NONE", so it is never null on a new object. Touches and the
        /// reaction and freshness values start at 0.
        /// </summary>
        private sealed class EdgeRuntimeInfo
        {
            public double AverageReactionTicks;
            public double FreshnessScore;
            public double MaxReactionTicks;
            public int Touches;
            public string State = "STATE_NONE";

            /// <summary>
            /// Every field is a value type or a string, so this shallow copy is independent of the
            /// live object. Later touches recorded on the original do not change it.
            /// </summary>
            public EdgeRuntimeInfo CloneForResearch()
            {
                return (EdgeRuntimeInfo)MemberwiseClone();
            }
        }

        /// <summary>
        /// Tag starts null. The scores and counts are plain values with no link between them here.
        /// </summary>
        private sealed class CoreEdgeCandidate
        {
            public int ClusterCount;
            public double DistanceTicks;
            public double Price;
            public double RetestScore;
            public double SelectionScore;
            public string Tag;
        }

        /// <summary>
        /// A class rather than a struct, so a PriceNode held in a dictionary or list can have
        /// Volume updated in place. Using a struct would mean reading the copy, changing it and
        /// storing it back.
        /// </summary>
        private sealed class PriceNode
        {
            public double Volume;
        }

        /// <summary>
        /// Flags and numbers for one big-trade candidate. No field is derived from another here, so
        /// Score holds only what its builder writes, and Source starts null.
        /// </summary>
        private sealed class V1PBigTradeCandidate
        {
            public bool AtEdge;
            public bool DeltaAligned;
            public double ImpactTicks;
            public bool IsCluster;
            public bool IsFallback;
            public int Key;
            public double Prints;
            public double Score;
            public int Side;
            public string Source;
            public double Volume;
        }

        /// <summary>
        /// Holds both Price and an int Key for one print. Nothing here keeps the two consistent.
        /// Time defaults to DateTime.MinValue.
        /// </summary>
        private sealed class V60TapePrint
        {
            public int Key;
            public double Price;
            public int Side;
            public DateTime Time;
            public double Volume;
        }

        /// <summary>
        /// Reusable buffer lent to a V30LifeView. The view enumerator's Dispose clears the used
        /// part of Items and then writes 0 to Busy, marking the buffer free. Busy is an int, the
        /// type that Volatile and Interlocked methods accept.
        /// </summary>
        private sealed class V30LifeScratch
        {
            public int Busy;
            public long Fallbacks;
            /// <summary>
            /// Dispose clears only the first count slots of the loop that used it. Slots beyond
            /// that count keep whatever references they held until overwritten.
            /// </summary>
            public V292MboLifecycleState[] Items;
            public int LastCount;
            public int MaxCount;
            public int Uses;
        }

        /// <summary>
        /// A long count, a flag and an int counter, all zero or false on a new instance. A key seen
        /// for the first time therefore reads as not yet printed, with nothing suppressed.
        /// </summary>
        private sealed class V30DiagKeyState
        {
            public long LastPrintTicks;
            public bool Printed;
            public int Suppressed;
        }

        /// <summary>
        /// The only class in this file with a constructor, so each instance gets its key, side and
        /// volume in one step. The fields stay public and writable afterwards.
        /// </summary>
        private sealed class OfLevel
        {
            public int Key;
            public int Side;
            public double Volume;

            public OfLevel(int key, int side, double volume)
            {
                Key = key;
                Side = side;
                Volume = volume;
            }
        }

        /// <summary>
        /// Struct view over the first count items of a borrowed array. GetEnumerator returns a
        /// struct Enumerator, so foreach binds to it by pattern with no boxing and no heap
        /// allocation. The compiler also calls its Dispose in a finally block, so the scratch is
        /// released on normal end, break, return or exception.
        /// </summary>
        private struct V30LifeView
        {
            private readonly V292MboLifecycleState[] items;
            private readonly int count;
            /// <summary>
            /// Null means the view owns no buffer. Its enumerator's Dispose then neither clears the
            /// array nor releases anything.
            /// </summary>
            private readonly V30LifeScratch scratch;

            public V30LifeView(V292MboLifecycleState[] items, int count, V30LifeScratch scratch)
            {
                this.items = items;
                this.count = count;
                this.scratch = scratch;
            }

            /// <summary>
            /// Each call makes a new enumerator over the same array, count and scratch, and each
            /// enumerator's Dispose clears and releases. So loop over a view only once: the first
            /// loop to finish ends the loan while another may still be reading.
            /// </summary>
            public Enumerator GetEnumerator()
            {
                return new Enumerator(items, count, scratch);
            }

            public struct Enumerator : IDisposable
            {
                private readonly V292MboLifecycleState[] items;
                private readonly int count;
                private readonly V30LifeScratch scratch;
                /// <summary>
                /// Starts at -1 so that the first MoveNext moves to slot 0.
                /// </summary>
                private int index;

                public Enumerator(V292MboLifecycleState[] items, int count, V30LifeScratch scratch)
                {
                    this.items = items;
                    this.count = count;
                    this.scratch = scratch;
                    index = -1;
                }

                /// <summary>
                /// Reads items[index] with no check against count. It is valid only after MoveNext
                /// has returned true. Before the first MoveNext, index -1 makes it throw
                /// IndexOutOfRangeException.
                /// </summary>
                public V292MboLifecycleState Current { get { return items[index]; } }

                public bool MoveNext()
                {
                    // Pre-increments, then compares with count, not items.Length. With count 3 it
                    // returns true for indexes 0, 1 and 2 and false at 3. With count 0 the loop
                    // body never runs. Once it returns false it stays false, since index only
                    // grows.
                    return ++index < count;
                }

                // Releases the scratch buffer lent by V30LifeSnap once the loop ends.
                public void Dispose()
                {
                    // A view without scratch owns nothing, so its loop ends without touching the
                    // array.
                    if (scratch == null)
                        return;
                    // Clears the used slots so the borrowed array holds no lifecycle-state
                    // references once the loan ends. Math.Min keeps the clear inside the array:
                    // count 10 on an 8-slot array clears 8. A null array or count <= 0 skips the
                    // clear but still releases.
                    if (items != null && count > 0)
                        Array.Clear(items, 0, Math.Min(count, items.Length));
                    // Written last, with Volatile.Write. Its release ordering means a thread that
                    // reads Busy as 0 with a volatile or interlocked read also sees the cleared
                    // slots, so the next borrower cannot see stale entries.
                    Volatile.Write(ref scratch.Busy, 0);
                }
            }
        }

        private sealed class V54TradeRollingWindow
        {
            public void Clear()
            {
            }
        }

        private sealed class V6IMapContextLevel
        {
        }

        // One badge of the price map this frame: its text (B2 also its lots), price, side and lane at that price.
        private sealed class V6IMapBadge
        {
            public string Text;
            public string Lots;
            public double Price;
            public int Side;
            public int Lane;
        }

        private sealed class RenderedNodeZone
        {
        }

        private sealed class V60PriceMemory
        {
        }

        private sealed class V60DomChange
        {
        }
    }
}
