/*
 * Builds the comma-separated column names and a positional list of string values for research log
 * rows. AKV237IntegrityValues reads the shared unifiedContext field and a feature snapshot for the
 * given bar. Where either is missing it substitutes fixed placeholder text, 0, -1 or NaN, and it
 * appends the values from V238ResearchFeatureValues. AKMasterResearchExtraHeader concatenates
 * several fixed groups of names, plus those returned by AKV214ResearchDnaHeader,
 * AKV215KnowledgeHeader and AKV216DiscoveryHeader, into one header line. A consumer reads these
 * lists only by position, so adding, removing or reordering an entry shifts every later column.
 */
#region Using declarations
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Data;
using SharpDX.DirectWrite;
using NinjaTrader.Gui.Tools;
using System.Windows;
using System.Linq;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
{
/// <summary>
/// Returns one string per field in a fixed order. Booleans become "1" or "0". Feature-snapshot
/// numbers go through V225I, V225F or V225B, and context numbers through AKVNextFmt. Nothing here
/// throws on a null snap or a null context; each field falls back to its own placeholder instead.
/// </summary>
private List<string> AKV237IntegrityValues(BarOfSnapshot snap)
{
    // Copies the field into a local once, so every null check and read in the list below uses the
    // same reference.
    UnifiedMarketContext ctx = unifiedContext;
    // A null snap yields a null fs without calling V238GetOrCaptureFeatureSnapshot. Otherwise the
    // snapshot is looked up or captured for snap.BarIndex.
    var fs = snap == null ? null : V238GetOrCaptureFeatureSnapshot(snap.BarIndex, 0);
    // Context fallbacks differ by kind. Prices fall back to double.NaN, while sides, levels,
    // volumes and scores fall back to 0. Text fields fall back to tags such as "NONE",
    // "Q0_UNAVAILABLE" or a group-specific "..._NONE". The footprint source bar falls back to -1.
    // The module error count and last error fall back to the indicator's own v237 fields rather
    // than to blanks. From fs, EpisodeAgeBars falls back to -1 and the other counts fall back to
    // 0.
    var v=new List<string>{
        ctx == null ? "NONE" : ctx.V237FootprintSource,
        ctx == null ? "Q0_UNAVAILABLE" : ctx.V237FootprintQuality,
        ctx != null && ctx.V237FootprintExact ? "1" : "0",
        (ctx == null ? -1 : ctx.V237FootprintSourceBar).ToString(),
        (ctx == null ? v237ModuleErrorCount : ctx.V237ModuleErrorCount).ToString(),
        ctx == null ? v237LastModuleError : ctx.V237LastModuleError,
        V225I(fs==null?0:fs.DeltaBarSide),V225F(fs==null?0:fs.DeltaBarValue),V225F(fs==null?0:fs.DeltaBarScore),
        fs==null?"Q0_UNAVAILABLE":fs.DeltaBarQuality,fs==null?"DELTA_BAR_NONE":fs.DeltaBarTag,
        (ctx==null?0:ctx.V237DeltaLadderSide).ToString(),(ctx==null?0:ctx.V237DeltaLadderLevels).ToString(),AKVNextFmt(ctx==null?0:ctx.V237DeltaLadderVolume),AKVNextFmt(ctx==null?double.NaN:ctx.V237DeltaLadderStartPrice),AKVNextFmt(ctx==null?double.NaN:ctx.V237DeltaLadderEndPrice),AKVNextFmt(ctx==null?0:ctx.V237DeltaLadderScore),ctx==null?"DL_CONSEC_NONE":ctx.V237DeltaLadderTag,
        (ctx==null?0:ctx.V237DiagonalImbalanceSide).ToString(),(ctx==null?0:ctx.V237DiagonalImbalanceLevels).ToString(),AKVNextFmt(ctx==null?0:ctx.V237DiagonalImbalanceVolume),AKVNextFmt(ctx==null?double.NaN:ctx.V237DiagonalImbalanceStartPrice),AKVNextFmt(ctx==null?double.NaN:ctx.V237DiagonalImbalanceEndPrice),AKVNextFmt(ctx==null?0:ctx.V237DiagonalImbalanceScore),ctx==null?"DIAG_IMB_NONE":ctx.V237DiagonalImbalanceTag,
        (ctx==null?0:ctx.V237TapeSweepSide).ToString(),(ctx==null?0:ctx.V237TapeSweepLevels).ToString(),AKVNextFmt(ctx==null?0:ctx.V237TapeSweepVolume),AKVNextFmt(ctx==null?double.NaN:ctx.V237TapeSweepStartPrice),AKVNextFmt(ctx==null?double.NaN:ctx.V237TapeSweepEndPrice),AKVNextFmt(ctx==null?0:ctx.V237TapeSweepDurationMs),AKVNextFmt(ctx==null?0:ctx.V237TapeSweepScore),ctx==null?"NONE":ctx.V237TapeSweepSource,ctx==null?"Q0_UNAVAILABLE":ctx.V237TapeSweepQuality,ctx==null?"TAPE_SWEEP_NONE":ctx.V237TapeSweepTag,
        ctx==null?"ICE_NONE":ctx.V237IcebergClass,AKVNextFmt(ctx==null?double.NaN:ctx.IcebergPrice),ctx==null?"Q0_UNAVAILABLE":ctx.V237IcebergQuality,ctx!=null && ctx.V237IcebergIsProxy ? "1" : "0",AKVNextFmt(ctx==null?0:ctx.V237IcebergConsumedVolume),AKVNextFmt(ctx==null?0:ctx.V237IcebergDisplayedVolume),(ctx==null?0:ctx.V237IcebergReloadCount).ToString(),
        ctx==null?"A_NONE":ctx.V237BigTradeTruth,ctx==null?"Q0_UNAVAILABLE":ctx.V237BigTradeQuality,ctx!=null && ctx.V237BigTradeIsProxy ? "1" : "0",(ctx==null?0:ctx.V237LargeVapNodeSide).ToString(),AKVNextFmt(ctx==null?double.NaN:ctx.V237LargeVapNodePrice),AKVNextFmt(ctx==null?0:ctx.V237LargeVapNodeVolume),AKVNextFmt(ctx==null?0:ctx.V237LargeVapNodeScore),ctx==null?"VAP_NODE_NONE":ctx.V237LargeVapNodeTag,
        AKVNextFmt(ctx==null?0:ctx.V237DomBuyPressure250Ms),AKVNextFmt(ctx==null?0:ctx.V237DomSellPressure250Ms),AKVNextFmt(ctx==null?0:ctx.V237DomBuyPressure1S),AKVNextFmt(ctx==null?0:ctx.V237DomSellPressure1S),AKVNextFmt(ctx==null?0:ctx.V237DomBuyPressure3S),AKVNextFmt(ctx==null?0:ctx.V237DomSellPressure3S),(ctx==null?0:ctx.V237DomFlowSide).ToString(),AKVNextFmt(ctx==null?0:ctx.V237DomFlowScore),ctx==null?"Q0_UNAVAILABLE":ctx.V237DomFlowQuality,ctx==null?"DOM_FLOW_NONE":ctx.V237DomFlowTag,
        (ctx==null?0:ctx.V237UnfinishedAuctionSide).ToString(),AKVNextFmt(ctx==null?double.NaN:ctx.V237UnfinishedAuctionPrice),ctx==null?"UA_NONE":ctx.V237UnfinishedAuctionTag,
        (ctx==null?0:ctx.V237ExhaustionSide).ToString(),AKVNextFmt(ctx==null?double.NaN:ctx.V237ExhaustionPrice),AKVNextFmt(ctx==null?0:ctx.V237ExhaustionScore),ctx==null?"EXHAUST_NONE":ctx.V237ExhaustionTag,
        (ctx==null?0:ctx.V237DeltaPocShiftSide).ToString(),AKVNextFmt(ctx==null?double.NaN:ctx.V237DeltaPocPrice),AKVNextFmt(ctx==null?0:ctx.V237DeltaPocShiftTicks),ctx==null?"DPOC_NONE":ctx.V237DeltaPocTag,
        (ctx==null?0:ctx.V237TrapSide).ToString(),AKVNextFmt(ctx==null?0:ctx.V237TrapScore),ctx==null?"TRAP_NONE":ctx.V237TrapTag,
        V225I(fs==null?0:fs.SetupSide),fs==null?"NONE":fs.SetupFamily,fs==null?"NONE":fs.SetupCode,V225F(fs==null?0:fs.SetupScore),fs==null?"NONE":fs.SetupReason,V225B(fs!=null&&fs.SetupChartConfirmed),fs==null?"NONE":fs.SetupLane,fs==null?"NONE":fs.SetupConfirmation,V225I(fs==null?0:fs.SetupOptionCount),fs==null?"NONE":fs.SetupAlternatives,
        V225I(fs==null?0:fs.DominantEventSide),V225F(fs==null?0:fs.DominantEventScore),fs==null?"NONE":fs.DominantEventCode,fs==null?"NONE":fs.EpisodeKey,V225I(fs==null?-1:fs.EpisodeAgeBars),V225I(fs==null?0:fs.AlignedEventCount),V225I(fs==null?0:fs.AlignedTrueEventCount),V225I(fs==null?0:fs.AlignedProxyEventCount),fs==null?"Q0_UNAVAILABLE":fs.AlignedSourceQuality,V225I(fs==null?0:fs.TrueEventCount),V225I(fs==null?0:fs.ProxyEventCount),fs==null?"NONE":fs.EventStack,fs==null?"Q0_UNAVAILABLE":fs.SourceQuality
    };
    // Runs even when fs is null, so V238ResearchFeatureValues receives null in that case. Its
    // values always follow every fixed entry above.
    v.AddRange(V238ResearchFeatureValues(fs));
    return v;
}

/// <summary>
/// Returns a single header line. The column order is the order of the Add calls below: master,
/// footprint, DOM, big-trade, setup and readiness names first, then the V307, V207/V208, V214,
/// V215, V216, V221, V222 and V224 groups. The groups are not sorted by version number; V307
/// precedes V207.
/// </summary>
private string AKMasterResearchExtraHeader()
{
    // Collects every column name in output order before the single join at the end.
    var h = new List<string>();
    // Twelve master columns describe the row's schema, logging mode, data quality and which
    // snapshots were attached.
    h.Add("AK_MASTER_SchemaVersion"); h.Add("AK_MASTER_LogMode"); h.Add("AK_MASTER_DataQuality"); h.Add("AK_MASTER_NoDataPolicy"); h.Add("AK_MASTER_SourceBar"); h.Add("AK_MASTER_SnapshotBar"); h.Add("AK_MASTER_SnapshotLagBars"); h.Add("AK_MASTER_HasFpSnapshot"); h.Add("AK_MASTER_HasDomSnapshot"); h.Add("AK_MASTER_IsLiveDepthAttached"); h.Add("AK_MASTER_ColumnTarget"); h.Add("AK_MASTER_CompactWriterDisabled");
    // Eight columns describe the footprint event class, side, price, volume, delta, strength and
    // edge position.
    h.Add("AK_OF_FpEventClass"); h.Add("AK_OF_FpEventSide"); h.Add("AK_OF_FpEventPrice"); h.Add("AK_OF_FpEventVolume"); h.Add("AK_OF_FpEventDelta"); h.Add("AK_OF_FpEventStrength"); h.Add("AK_OF_FpEventNearEdge"); h.Add("AK_OF_FpEventEdgeTag");
    h.Add("AK_OF_Vol50CountProxy"); h.Add("AK_OF_Vol100CountProxy"); h.Add("AK_OF_Vol200CountProxy");
    h.Add("AK_OF_ImbTotalLevels"); h.Add("AK_OF_ImbDominantSide"); h.Add("AK_OF_ImbDominantLevels"); h.Add("AK_OF_ImbStackStrength");
    h.Add("AK_OF_AbsDominantSide"); h.Add("AK_OF_AbsDominantVolume"); h.Add("AK_OF_AbsAtEdge"); h.Add("AK_OF_IceDominantSide"); h.Add("AK_OF_IceConfidence");
    h.Add("AK_OF_DOM_EventClass"); h.Add("AK_OF_DOM_DominantSide"); h.Add("AK_OF_DOM_ImbalanceAbs"); h.Add("AK_OF_DOM_NetAdded"); h.Add("AK_OF_DOM_NetRemoved"); h.Add("AK_OF_DOM_NetMigration"); h.Add("AK_OF_DOM_PressureMinusSupport"); h.Add("AK_OF_DOM_AttachQuality");
    // Eight big-trade columns follow the absorption, iceberg and DOM columns on the lines above.
    h.Add("AK_OF_BT_ProType"); h.Add("AK_OF_BT_ProSide"); h.Add("AK_OF_BT_ProVolume"); h.Add("AK_OF_BT_ProScore"); h.Add("AK_OF_BT_ProAtEdge"); h.Add("AK_OF_BT_ProAbsorbed"); h.Add("AK_OF_BT_ProContinuation"); h.Add("AK_OF_BT_ProReversal");
    h.Add("AK_OF_SetupCandidateRaw"); h.Add("AK_OF_SetupCandidateFiltered"); h.Add("AK_OF_SetupScoreRaw"); h.Add("AK_OF_SetupScoreFiltered"); h.Add("AK_OF_SetupResearchLane"); h.Add("AK_OF_SetupTradeLane"); h.Add("AK_OF_SetupBlocker");
    h.Add("AK_OF_SequenceRaw"); h.Add("AK_OF_SequenceCompressed"); h.Add("AK_OF_SequenceConfidence");
    // Readiness flags for context, flow, outcome, research and trade close out the fixed AK_OF
    // block.
    h.Add("AK_OF_EventConfluenceCount"); h.Add("AK_OF_EventConfluenceScore"); h.Add("AK_OF_LocationFlowScore"); h.Add("AK_OF_LocationFlowClass"); h.Add("AK_OF_EntryQualityScore"); h.Add("AK_OF_EntryQualityClass"); h.Add("AK_OF_NoMidAirPass"); h.Add("AK_OF_ContextReady"); h.Add("AK_OF_FlowReady"); h.Add("AK_OF_OutcomeReady"); h.Add("AK_OF_ResearchReady"); h.Add("AK_OF_TradeReady");
    // Adds 26 order-flow-imbalance names in array order, from DepthMode to SetupHint.
    string[] v307=new string[]{"AK_V307_OFI_DepthMode","AK_V307_OFI_SourceQuality","AK_V307_OFI_BestBidAsk","AK_V307_OFI_BestBidAskZ","AK_V307_OFI_HistoricalProxy","AK_V307_OFI_HistoricalProxyZ","AK_V307_OFI_MultiLevel3","AK_V307_OFI_MultiLevel5","AK_V307_OFI_MultiLevel10","AK_V307_OFI_QueueImbalanceBest","AK_V307_OFI_QueueImbalance5L","AK_V307_OFI_MicroPricePremiumTicks","AK_V307_OFI_DepthAdjusted","AK_V307_OFI_ExpectedImpactTicks","AK_V307_OFI_ActualImpactTicks","AK_V307_OFI_ImpactResidualTicks","AK_V307_OFI_DeltaAgreement","AK_V307_OFI_PriceDivergence","AK_V307_OFI_ShockAtEdge","AK_V307_OFI_FailAtEdge","AK_V307_OFI_BidReloadScore","AK_V307_OFI_AskReloadScore","AK_V307_OFI_BidPullScore","AK_V307_OFI_AskPullScore","AK_V307_OFI_BookThinnessScore","AK_V307_OFI_SetupHint"}; for(int i=0;i<v307.Length;i++) h.Add(v307[i]);
    // The one array holds both the 21 AK_V207 names and the 13 AK_V208 names, 34 in total. The
    // V207 names come first.
    string[] h07=new string[]{"AK_V207_DOM_BidBookCount","AK_V207_DOM_AskBookCount","AK_V207_DOM_PassiveBidCount","AK_V207_DOM_PassiveAskCount","AK_V207_DOM_Top5Bid","AK_V207_DOM_Top5Ask","AK_V207_DOM_Top10Bid","AK_V207_DOM_Top10Ask","AK_V207_DOM_QI5","AK_V207_DOM_QI10","AK_V207_DOM_BestBid","AK_V207_DOM_BestAsk","AK_V207_DOM_DepthAgeMs","AK_V207_DOM_DepthEventsTotal","AK_V207_DOM_DepthEventsWindow","AK_V207_DOM_NetAdd","AK_V207_DOM_NetRemove","AK_V207_DOM_ReloadScore","AK_V207_ICE_BuyScore","AK_V207_ICE_SellScore","AK_V207_DOM_Health",
        "AK_V208_RunState","AK_V208_DOM_Source","AK_V208_DOM_UseForResearch","AK_V208_DOM_AttachMode","AK_V208_DOM_SourceReason","AK_V208_DOM_LastDepthAgeMs","AK_V208_DOM_TimeSnapshotCount","AK_V208_DOM_BarSnapshotCount","AK_V208_DOM_DepthLifetime","AK_V208_DOM_CurrentDepthEvents","AK_V208_DOM_FutureRecordingReady","AK_V208_DOM_HistoricalNoDepth","AK_V208_DOM_RealtimeBookReady"}; for(int i=0;i<h07.Length;i++) h.Add(h07[i]);
    // On every pass the loop calls AKV214ResearchDnaHeader once for Count and once for the
    // element. It relies on each call returning the same names in the same order.
    for(int i=0;i<AKV214ResearchDnaHeader().Count;i++) h.Add(AKV214ResearchDnaHeader()[i]);
    // AKV215KnowledgeHeader builds a new 40-name list on each call. This loop therefore calls it
    // 41 times for Count and 40 times for elements, 81 in all, and adds 40 names.
    for(int i=0;i<AKV215KnowledgeHeader().Count;i++) h.Add(AKV215KnowledgeHeader()[i]);
    // Like the two loops above, this one depends on AKV216DiscoveryHeader returning an identical
    // list on every call.
    for(int i=0;i<AKV216DiscoveryHeader().Count;i++) h.Add(AKV216DiscoveryHeader()[i]);
    // The 59 V221 names cover the frozen decision, the pass flags for each filter, the trigger
    // ages and sides, the structure, flow, momentum, HTF15 and time state, and the cumulative
    // delta.
    string[] v221=new string[]{"AK_V221_Version","AK_V221_ResearchMode","AK_V221_DecisionFrozen","AK_V221_SetupFrozen","AK_V221_ReasonFrozen","AK_V221_CandidateSide","AK_V221_CanonicalScore","AK_V221_LocationPass","AK_V221_EventPass","AK_V221_StructurePass","AK_V221_MomentumPass","AK_V221_HTF15Pass","AK_V221_CooldownPass","AK_V221_EdgeTag","AK_V221_EdgeDistanceTicks","AK_V221_LocationSide","AK_V221_EventCount","AK_V221_FreshTriggerCount","AK_V221_SweepTrigger","AK_V221_SweepAgeBars","AK_V221_RejectionTrigger","AK_V221_RejectionAgeBars","AK_V221_AbsorptionTrigger","AK_V221_AbsorptionAgeBars","AK_V221_AbsorptionSide","AK_V221_AbsorptionScore","AK_V221_AcceptanceTrigger","AK_V221_AcceptanceAgeBars","AK_V221_AcceptanceSide","AK_V221_AcceptanceScore","AK_V221_AcceptanceTag","AK_V221_BigTradeTrigger","AK_V221_BigTradeAgeBars","AK_V221_BigTradeEventSide","AK_V221_BigTradeEventVolume","AK_V221_BigTradeEventSource","AK_V221_ThreeDriveConfirmed","AK_V221_ThreeDriveFirstTouch","AK_V221_ThreeDriveRetest","AK_V221_ThreeDriveAgeBars","AK_V221_StructureState","AK_V221_StructureEvent","AK_V221_FlowSide","AK_V221_FlowScore","AK_V221_MomentumSide","AK_V221_MomentumScore","AK_V221_MomentumTag","AK_V221_HTF15Side","AK_V221_HTF15Score","AK_V221_HTF15Structure","AK_V221_BigTradeSource","AK_V221_BigTradeSide","AK_V221_BigTradeVolume","AK_V221_TimePhase","AK_V221_TimeEquilibrium","AK_V221_TimeScore","AK_V221_DOMDataAvailable","AK_V221_CumulativeDelta","AK_V221_SessionCumulativeDelta"};
    for(int i=0;i<v221.Length;i++) h.Add(v221[i]);
    // The 11 V222 names cover the render cache and the retest arm state.
    string[] v222=new string[]{"AK_V222_Version","AK_V222_RenderCacheVersion","AK_V222_RenderPublishedBar","AK_V222_RetestState","AK_V222_RetestArmActive","AK_V222_RetestArmSide","AK_V222_RetestArmSetup","AK_V222_RetestArmAgeBars","AK_V222_RetestArmEdgePrice","AK_V222_RetestTouched","AK_V222_RetestConfirmBar"};
    for(int i=0;i<v222.Length;i++) h.Add(v222[i]);
    // The 52 V224 names cover the frozen trigger and confirm snapshot, render error counts and the
    // per-signal record from candidate to exit.
    string[] v224=new string[]{"AK_V224_Version","AK_V224_FrozenAvailable","AK_V224_FrozenTriggerBar","AK_V224_FrozenTriggerTime","AK_V224_FrozenConfirmBar","AK_V224_FrozenConfirmTime","AK_V224_FrozenSide","AK_V224_FrozenSetup","AK_V224_FrozenScore","AK_V224_FrozenEdgeTag","AK_V224_FrozenEdgePrice","AK_V224_FrozenEdgeState","AK_V224_FrozenLocationSide","AK_V224_FrozenFlowSide","AK_V224_FrozenFlowScore","AK_V224_FrozenMomentumSide","AK_V224_FrozenMomentumScore","AK_V224_FrozenHTF15Side","AK_V224_FrozenHTF15Score","AK_V224_FrozenStructure","AK_V224_FrozenEventCount","AK_V224_FrozenFreshTriggerCount","AK_V224_FrozenTriggerReason","AK_V224_FrozenConfirmReason","AK_V224_RenderErrorTotal","AK_V224_RenderErrorLayer","AK_V224_RenderErrorType","AK_V224_ManagedEdgeVersion","AK_V224_OrderBookSnapshotVersion","AK_V224_SignalId","AK_V224_SignalEventType","AK_V224_SignalCandidateBar","AK_V224_SignalEntryBar","AK_V224_SignalExitBar","AK_V224_SignalSide","AK_V224_SignalSetup","AK_V224_SignalScore","AK_V224_SignalEntryPrice","AK_V224_SignalStopTicks","AK_V224_SignalTargetTicks","AK_V224_SignalHeldBars","AK_V224_SignalExitStatus","AK_V224_SignalGrossR","AK_V224_SignalNetR","AK_V224_SignalFrozenEdgeTag","AK_V224_SignalFrozenEdgePrice","AK_V224_SignalFrozenHTF15Side","AK_V224_SignalFrozenHTF15Score","AK_V224_SignalFrozenMomentumSide","AK_V224_SignalFrozenMomentumScore","AK_V224_SignalFrozenStructure","AK_V224_SignalReason"};
    for(int i=0;i<v224.Length;i++) h.Add(v224[i]);
    // The names contain no commas, so the join produces exactly one column per name, with no
    // leading or trailing separator.
    return string.Join(",",h.ToArray());
}

/// <summary>
/// Returns a new list of 40 fixed knowledge-base column names on every call. A caller can modify
/// the result without affecting later calls.
/// </summary>
private List<string> AKV215KnowledgeHeader()
{
    // The order runs from version, tier and live-rule fields through policies and risk suggestions
    // to lanes and notes. It ends with AK_V215_Reserved, the 40th entry.
    return new List<string>{"AK_V215_KB_Version","AK_V215_SetupTier","AK_V215_SetupStatus","AK_V215_LiveAllowed","AK_V215_RuleId","AK_V215_BlockReason","AK_V215_Boosts","AK_V215_Penalties","AK_V215_FinalLiveScore","AK_V215_CandidateClass","AK_V215_VerifiedFamily","AK_V215_IsBlockedFamily","AK_V215_IsCoreS1_CleanReject","AK_V215_IsCoreS2_ThreeDrive","AK_V215_IsCoreS3_VwapRetest","AK_V215_NeedsForwardTest","AK_V215_BTPolicy","AK_V215_EdgePolicy","AK_V215_EntryPolicy","AK_V215_ScorePolicy","AK_V215_MissingEdgePriority","AK_V215_HiddenEdgeResearchFlag","AK_V215_PathAwareRequired","AK_V215_DOMPolicy","AK_V215_RiskModel","AK_V215_SuggestedSLTicks","AK_V215_SuggestedTPTicks","AK_V215_SuggestedRRClass","AK_V215_LiveRenderClass","AK_V215_ResearchLane","AK_V215_TradeLane","AK_V215_KnowledgeNote","AK_V215_MarketStateRequest","AK_V215_ContextDNARequired","AK_V215_AuctionStateRequired","AK_V215_SetupGenomeKey","AK_V215_LiveRuleExplain","AK_V215_PromotionStage","AK_V215_LearnedFrom","AK_V215_Reserved"};
}
}
}
