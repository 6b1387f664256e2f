/*
 * Defines the column schemas for three tabular outputs: candidate records, trade events and
 * readiness checks. Each method builds a new List<string> on every call, and the element order is
 * the column order. The candidate and trade schemas end with a block returned by
 * V238ResearchFeatureHeader. That method is called with "V238" for candidates and "FrozenV238" for
 * trades, so each schema gets its block from a different argument string. The readiness schema is
 * a fixed literal list. The three methods share no state, so they can be called in any order, and
 * callers can change the returned list without affecting later calls.
 */
#region Using declarations
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.Strategies;
using SharpDX.DirectWrite;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region Header schemas
        /// <summary>
        /// Builds the candidate schema. It starts with identity, timing and decision fields,
        /// followed by consensus and regime fields and the per-gate pass flags. Next come edge,
        /// location, flow, momentum and trigger context, then order-flow and auction state, then
        /// the candidate bar's OHLC and entry. Outcome columns come after that: excursions at
        /// several bar horizons, then one block per entry model (Break, Retest, BreakRetest,
        /// EdgeReclaim, the MicroPullback variants, ReclaimHalfback). The list closes with the
        /// V263–V265 path and corridor fields. The V238 block is appended after all of these.
        /// </summary>
        private List<string> V225CandidateHeader()
        {
            // The entry-model blocks mostly repeat the same suffixes: Triggered, EntryBar,
            // EntryPrice, AvailableForwardBars, MFE20/MAE20/MFE60/MAE60, Plan30_60 with its
            // HitBar, and Integrity. The Break block has no Integrity column. A new model added
            // with the same suffixes keeps the blocks parallel. Because the list is positional,
            // inserting a name anywhere moves every later column by one place.
            var h = new List<string>
            {
                "SchemaVersion","RunId","CandidateId","CandidateKey","CreatedTime","TradingDay","CreatedBar","Side","RawSetup","Family","DecisionSetup","FamilySource","Grade","Score","V347ConsensusScore","V347ConsensusLayers","V347ConsensusVerdict","V347TradeModeCandidate","V348MacroRegime","V348MacroStrength","V348MacroSide","V348RelSide","V348DayDriftR","V348ExcessR","V348DayDriftN","V348RegimeReason","V350EffectiveRegime","V350EffectiveStrength","V350EffectiveSide","V350RelSide","V350RegimeSource","V350Transition","DNA","Decision","BlockReason","TradeLane","ProductionMatch","CandidateLane","EpisodeKey","IndependentTrigger","SelectorMatch","ArmLifecycle","EntryConfirmed",
                "LocationPass","EventPass","StructurePass","MomentumPass","HTFPass","CooldownPass",
                "EdgeTag","EdgeTF","EdgeLevel","EdgeState","EdgePrice","EdgeDistanceTicks","EdgeScore","EdgeCluster","EdgeQuality","FirstTouch","LocationClass",
                "LocationSide","FlowSide","FlowScore","MomentumSide","MomentumScore","MomentumTag","HTF15Side","HTF15Score","HTF15Structure","StructureState","StructureEvent","ThreeDriveState","ThreeDrivePRZ","ThreeDriveSide","ThreeDriveConfirmed","ThreeDriveFirstTouch","ThreeDriveRetest",
                "TimePhase","TimeScore","FreshTriggerCount","EventCount",
                "SweepTrigger","SweepSide","SweepScore","RejectionTrigger","RejectionSide","RejectionScore","AbsorptionTrigger","AbsorptionSide","AbsorptionScore","AcceptanceTrigger","AcceptanceSide","AcceptanceScore","BigTradeTrigger","BigTradeSide","BigTradeVolume","BigTradePrice","BigTradeSource",
                "BarDelta","CumDelta","SessionCumDelta","Volume","BuyVolume","SellVolume","DepthAvailable","DataQuality",
                "AuctionRegime","AcceptanceState","InventoryState","InitiativeState","TradeBias","DayValueMigration","WeekValueMigration","MonthValueMigration","EdgeTouches","EdgeFreshness",
                "EdgeAverageReactionTicks","EdgeMaxReactionTicks","DeltaEfficiency","AggressionFailureScore","AggressionFailureSide",
                "VolumeImpactTag","VolumeImpactScore","VolumeImpactDirection","BTSequenceState","BTSequenceScore","BTSequenceSide","BTSequenceVolume","AbsSequenceState","AbsSequenceScore","AbsSequenceSide","LiquidityTrapState","LiquidityTrapScore","LiquidityTrapSide","AuctionRotationState","AuctionRotationScore","AuctionRotationSide",
                "CandidateOpen","CandidateHigh","CandidateLow","CandidateClose","EntryBar","EntryPrice",
                "OutcomeComplete","PrimaryOutcomeComplete60","AllEntryModelsComplete75","AvailableForwardBars","CensoredEndOfData","OutcomeIntegrity","FinalizeReason",
                "MaxFavorableTicks","MaxAdverseTicks",
                "MFE5","MAE5","MFE10","MAE10","MFE20","MAE20","MFE40","MAE40","MFE60","MAE60",
                "BarsTo10","BarsTo20","BarsTo30","BarsTo40","BarsTo60",
                "AdverseBefore10","AdverseBefore20",
                "Plan20_20","Plan20_20HitBar","Plan20_40","Plan20_40HitBar","Plan30_30","Plan30_30HitBar","Plan30_60","Plan30_60HitBar","Plan40_40","Plan40_40HitBar","Plan40_80","Plan40_80HitBar",
                "BreakTriggered","BreakEntryBar","BreakEntryPrice","BreakAvailableForwardBars","BreakMFE20","BreakMAE20","BreakMFE60","BreakMAE60","BreakPlan30_60","BreakPlan30_60HitBar",
                "RetestTriggered","RetestEntryBar","RetestEntryPrice","RetestAvailableForwardBars","RetestMFE20","RetestMAE20","RetestMFE60","RetestMAE60","RetestPlan30_60","RetestPlan30_60HitBar","RetestIntegrity",
                "BreakRetestBreakSeen","BreakRetestBreakBar","BreakRetestTriggered","BreakRetestEntryBar","BreakRetestEntryPrice","BreakRetestAvailableForwardBars","BreakRetestMFE20","BreakRetestMAE20","BreakRetestMFE60","BreakRetestMAE60","BreakRetestPlan30_60","BreakRetestPlan30_60HitBar","BreakRetestIntegrity",
                "BreakRetestConfirmSeen","BreakRetestConfirmBar","BreakRetestConfirmClose","BreakRetestNextOpenTriggered","BreakRetestNextOpenEntryBar","BreakRetestNextOpenEntryPrice","BreakRetestNextOpenAvailableForwardBars","BreakRetestNextOpenMFE20","BreakRetestNextOpenMAE20","BreakRetestNextOpenMFE60","BreakRetestNextOpenMAE60","BreakRetestNextOpenPlan30_60","BreakRetestNextOpenPlan30_60HitBar","BreakRetestNextOpenIntegrity",
                "EdgeReclaimTouchSeen","EdgeReclaimTouchBar","EdgeReclaimSeen","EdgeReclaimBar","EdgeReclaimClose","EdgeReclaimNextOpenTriggered","EdgeReclaimNextOpenEntryBar","EdgeReclaimNextOpenEntryPrice","EdgeReclaimNextOpenAvailableForwardBars","EdgeReclaimNextOpenMFE20","EdgeReclaimNextOpenMAE20","EdgeReclaimNextOpenMFE60","EdgeReclaimNextOpenMAE60","EdgeReclaimNextOpenPlan30_60","EdgeReclaimNextOpenPlan30_60HitBar","EdgeReclaimNextOpenIntegrity",
                "MicroPullback3ReclaimSeen","MicroPullback3ReclaimBar","MicroPullback3ReclaimClose","MicroPullback3Triggered","MicroPullback3EntryBar","MicroPullback3EntryPrice","MicroPullback3AvailableForwardBars","MicroPullback3MFE20","MicroPullback3MAE20","MicroPullback3MFE60","MicroPullback3MAE60","MicroPullback3Plan30_60","MicroPullback3Plan30_60HitBar","MicroPullback3Integrity",
                "MicroPullback5ReclaimSeen","MicroPullback5ReclaimBar","MicroPullback5ReclaimClose","MicroPullback5Triggered","MicroPullback5EntryBar","MicroPullback5EntryPrice","MicroPullback5AvailableForwardBars","MicroPullback5MFE20","MicroPullback5MAE20","MicroPullback5MFE60","MicroPullback5MAE60","MicroPullback5Plan30_60","MicroPullback5Plan30_60HitBar","MicroPullback5Integrity",
                "MicroPullback8ReclaimSeen","MicroPullback8ReclaimBar","MicroPullback8ReclaimClose","MicroPullback8Triggered","MicroPullback8EntryBar","MicroPullback8EntryPrice","MicroPullback8AvailableForwardBars","MicroPullback8MFE20","MicroPullback8MAE20","MicroPullback8MFE60","MicroPullback8MAE60","MicroPullback8Plan30_60","MicroPullback8Plan30_60HitBar","MicroPullback8Integrity",
                "ReclaimHalfbackSeen","ReclaimHalfbackBar","ReclaimHalfbackClose","ReclaimHalfbackTriggered","ReclaimHalfbackEntryBar","ReclaimHalfbackEntryPrice","ReclaimHalfbackAvailableForwardBars","ReclaimHalfbackMFE20","ReclaimHalfbackMAE20","ReclaimHalfbackMFE60","ReclaimHalfbackMAE60","ReclaimHalfbackPlan30_60","ReclaimHalfbackPlan30_60HitBar","ReclaimHalfbackIntegrity",
                "V263PrimaryEntryPathTag","V263PrimaryClearPathTicks","V263PrimaryObstacleCount","V263PrimaryObstacleStrength","V263PrimaryCorridorTicks","V263PrimaryCorridorState","V264PathOpportunityScore","V264EntryExtensionTicks","V264EntryExtensionRiskScore","V264MoveConsumedBeforeEntryTicks","V264CorridorDestinationTicks","V264CorridorDestinationStrength","V264CorridorHorizonAgreement","V264ClusterRoleForSide","V264SideCompatibleAuthority","V264TargetObstacleStrength","V265CorridorTargetRelation","V265AdaptiveTargetTicks","V265DestinationAsAdaptiveTP","V265DestinationMagnetStrength","V265HardOpposingEdgeStrength","V265ValueAcceptanceNodeStrength","V265OriginSupportStrength","V265BrokenLevelBehindStrength","V265PathFamily","V265PathEntryModel","V264IdealNetR","V264RealisticNetR","V264StressNetR","V263EntryPathMatrix"
            };
            // Appending runs after the last literal name, "V263EntryPathMatrix", so the V238
            // columns always come after all fixed candidate columns. Adding a literal name above
            // this line shifts the position of every V238 column by one.
            h.AddRange(V238ResearchFeatureHeader("V238"));
            return h;
        }

        /// <summary>
        /// Builds the trade-event schema. It starts with event identity and links back to the
        /// candidate, including link status and canonical ids. Routing fields follow, then the
        /// model entry with bar and price parity checks. Next are the V263–V265 path fields, then
        /// the trade parameters and result (StopTicks, TargetTicks, HorizonBars, CostTicks, GrossR,
        /// NetR) with their excursions. After those come the trigger and confirm bars and a
        /// Frozen-prefixed copy of the context fields. The FrozenV238 block is appended last.
        /// </summary>
        private List<string> V225TradeHeader()
        {
            // Many names match the candidate schema exactly: the V264 and V265 path names, and the
            // Sweep, Rejection, Absorption and Acceptance trigger groups. The lists are separate
            // literals, so renaming a column in one does not change the other. The sets also
            // differ. The V263 fields here use "Entry" and add V263EntryPathReady, where the
            // candidate schema uses "Primary". The BigTrade group here has no BigTradePrice
            // column. ThreeDriveDirection appears only here.
            var h = new List<string>
            {
                "SchemaVersion","RunId","EventType","EventBar","TradingDay","SignalId","CandidateId","CandidateKey","LinkedCandidateFamily","CandidateLinkStatus","CandidateBar","EntryBar","ExitBar","Side","Setup","EntryModel","RouterVersion","RouteTier","RouteCode","RoutePriority","RouteKey","CanonicalCandidateId","CanonicalCandidateKey","CanonicalExecutionId","ModelTriggered","ModelEntryBar","ModelEntryPrice","EntryBarParity","EntryPriceParity","EntryParityStatus","V263EntryPathReady","V263EntryPathTag","V263EntryClearPathTicks","V263EntryObstacleCount","V263EntryObstacleStrength","V263EntryCorridorTicks","V263EntryCorridorState","V264PathOpportunityScore","V264EntryExtensionTicks","V264EntryExtensionRiskScore","V264MoveConsumedBeforeEntryTicks","V264CorridorDestinationTicks","V264CorridorDestinationStrength","V264CorridorHorizonAgreement","V264ClusterRoleForSide","V264SideCompatibleAuthority","V264TargetObstacleStrength","V265CorridorTargetRelation","V265AdaptiveTargetTicks","V265DestinationAsAdaptiveTP","V265DestinationMagnetStrength","V265HardOpposingEdgeStrength","V265ValueAcceptanceNodeStrength","V265OriginSupportStrength","V265BrokenLevelBehindStrength","V265PathFamily","V265PathEntryModel","V264IdealNetR","V264RealisticNetR","V264StressNetR","RouterConfirmVotes","RouterTouchAgeBars","RouterTouchCount","RouterPenetrationTicks","RouterEntryDistanceTicks","Score","Reason","EntryPrice","StopTicks","TargetTicks","HorizonBars","CostTicks","HeldBars","ExitStatus","GrossR","NetR","MaxFavorableTicks","MaxAdverseTicks",
                "TriggerBar","TriggerTime","ConfirmBar","ConfirmTime","FrozenEdgeTag","FrozenEdgeTF","FrozenEdgeLevel","FrozenEdgeState","FrozenEdgePrice","FrozenEdgeDistanceTicks","FrozenEdgeScore","FrozenEdgeCluster","FrozenLocationSide","FrozenLocationClass","FrozenFlowSide","FrozenFlowScore","FrozenMomentumSide","FrozenMomentumScore","FrozenMomentumTag","FrozenHTF15Side","FrozenHTF15Score","FrozenHTF15Structure","FrozenStructureState","FrozenStructureEvent","FrozenEventCount","FrozenFreshTriggerCount",
                "SweepTrigger","SweepSide","SweepScore","RejectionTrigger","RejectionSide","RejectionScore","AbsorptionTrigger","AbsorptionSide","AbsorptionScore","AcceptanceTrigger","AcceptanceSide","AcceptanceScore","BigTradeTrigger","BigTradeSide","BigTradeVolume","BigTradeSource","ThreeDriveConfirmed","ThreeDriveFirstTouch","ThreeDriveRetest","ThreeDriveDirection",
                "TimePhase","TimeScore","TriggerReason","ConfirmReason"
            };
            // The research block goes after "ConfirmReason", built from "FrozenV238" rather than
            // the "V238" used for candidates. As in the candidate schema, its columns always come
            // after every fixed trade column.
            h.AddRange(V238ResearchFeatureHeader("FrozenV238"));
            return h;
        }

        /// <summary>
        /// Builds the readiness-check schema. Most coverage data appears as a count followed by a
        /// percentage, for example BarsWithDelta then DeltaCoveragePct. Per-component flags follow:
        /// the tick, volumetric, HTF15 and depth series, the day/week/month profiles and VWAPs, and
        /// each writer. After those come row counts and error and ordering counters, then the
        /// candidate lifecycle counts and the run-completion fields.
        /// </summary>
        private List<string> V225ReadinessHeader()
        {
            // Nothing is appended to this schema, so the literal is returned directly without a
            // local. Its column set and order are exactly what is written here, ending with
            // RunCompleteMarker.
            return new List<string>
            {
                "SchemaVersion","RunId","CheckType","Time","BarIndex","RuntimeState","Status","MissingComponents","BarsObserved","BarsWithDelta","DeltaCoveragePct","BarsWithEdge","EdgeCoveragePct","BarsWithHTF15","HTF15CoveragePct","BarsWithVolumetric","VolumetricCoveragePct","BarsWithDepth","DepthCoveragePct","V238BarsWithAnyEvent","V238AnyEventCoveragePct","V238BarsWithTrueEvent","V238TrueEventCoveragePct","V238BarsProxyOnly","V238ProxyOnlyPct","V238BarsWithSetup","V238SetupCoveragePct","V238BarsWithChartConfirmedSetup","V238ChartConfirmedCoveragePct","V238SetupFamilyCount","V238AlternativeCandidatesCreated","V238EventObservationCandidatesCreated","TickSeriesReady","VolumetricReady","HTF15Ready","DepthAvailable","DayProfileReady","WeekProfileReady","MonthProfileReady","DayVWAPReady","WeekVWAPReady","MonthVWAPReady","CoreWriterReady","EventWriterReady","CandidateWriterReady","TradeWriterReady","FullMasterWriterReady","CoreRows","EventRows","CandidateRows","TradeRows","PendingCandidates","SchemaErrors","DuplicateBars","OutOfOrderBars","RenderErrors","LastRenderErrorLayer","ManagedEdgeVersion","OrderBookSnapshotVersion","ResearchMode","DeepArchiveEnabled","CandidatesCreated","CandidatesCompleted","CandidatesCensored","WriterFlushSuccess","RunComplete","FinalizedFiles","RunCompleteMarker"
            };
        }
        #endregion
    }
}
