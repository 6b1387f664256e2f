/*
 * Grades each bar snapshot against the shared unifiedContext. UpdateV132ResearchCore reads edge
 * and order-flow fields, derives location, flow side, event stack, a setup candidate, score, grade
 * and risk flags, and writes them back into unifiedContext. The V133 helpers turn the same context
 * into pipe-delimited audit strings and an additive trust score. The V134 helpers pick one primary
 * event by a fixed priority, score its quality and label its outcome from later bars held in the
 * snapshots map. Several V134 and V136 helpers read V132 fields, so their results depend on
 * UpdateV132ResearchCore having run for the current context.
 */
using System;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
// === V132 RESEARCH CORE INSTRUMENTATION HELPERS ===
// Native-only. Fills FlowBook context audit fields; no order placement.

private void UpdateV132ResearchCore(BarOfSnapshot snap)
{
    // Returns before writing anything, so when either input is null the V132 fields keep whatever
    // values they already held.
    if (snap == null || unifiedContext == null)
        return;

    // Null tags fall back to "NO_EDGE" and are upper-cased so the upper-case substring tests below
    // can match them.
    string edgeTag = (unifiedContext.EdgeTag ?? "NO_EDGE").ToUpperInvariant();
    string edgeQuality = (unifiedContext.EdgeQualityTag ?? "NO_EDGE").ToUpperInvariant();
    double edgeDistTicks = unifiedContext.EdgeDistanceTicks;

    // An edge counts only when its tag is set, its price is a number and its distance is below
    // 1000000 ticks. Distances at or above that are treated as no edge.
    bool edgeExists = edgeTag != "NO_EDGE" && !double.IsNaN(unifiedContext.EdgePrice) && edgeDistTicks < 1000000;
    // The tradable window is inclusive: 12.0 ticks passes and 12.5 does not.
    bool tradableDistance = edgeExists && edgeDistTicks <= 12.0;
    // Any one condition is enough: the quality tag contains A_PLUS or EDGE_A, the score reaches
    // V355DMinNativeConfidence, or there are two or more clustered edges.
    bool strongEdge = edgeExists && (
        edgeQuality.IndexOf("A_PLUS") >= 0 ||
        edgeQuality.IndexOf("EDGE_A") >= 0 ||
        unifiedContext.EdgeScore >= V355DMinNativeConfidence ||
        unifiedContext.EdgeClusterCount >= 2);
    bool edgeTradable = tradableDistance && strongEdge;

    // These are substring tests, so one tag can set several flags. For example, "VAL_HIGH" sets
    // both lowerEdge and upperEdge.
    bool lowerEdge = edgeTag.IndexOf("VAL") >= 0 || edgeTag.IndexOf("_L") >= 0 || edgeTag.IndexOf("LOW") >= 0 || edgeTag.IndexOf("LVN") >= 0;
    bool upperEdge = edgeTag.IndexOf("VAH") >= 0 || edgeTag.IndexOf("_U") >= 0 || edgeTag.IndexOf("HIGH") >= 0 || edgeTag.IndexOf("HVN") >= 0;
    bool coreEdge = edgeTag.IndexOf("POC") >= 0 || edgeTag.IndexOf("VWAP") >= 0 || edgeTag.IndexOf("MID") >= 0;

    string locationClass = "NO_EDGE";
    if (edgeExists)
    {
        // A tag that matches both lower and upper words falls through to CORE_EDGE or OTHER_EDGE.
        if (lowerEdge && !upperEdge) locationClass = "LOWER_EDGE";
        else if (upperEdge && !lowerEdge) locationClass = "UPPER_EDGE";
        else if (coreEdge) locationClass = "CORE_EDGE";
        else locationClass = "OTHER_EDGE";
    }

    double delta = unifiedContext.BarDelta;
    double absDelta = Math.Abs(delta);
    // Only a delta of 50 or more in either direction picks a side. A delta of 49 gives 0 and adds
    // no delta points.
    int deltaSide = delta >= 50 ? 1 : (delta <= -50 ? -1 : 0);

    int bigSide = unifiedContext.LastBigTradeSide;
    int absSide = unifiedContext.AbsorptionSide;
    int imbSide = unifiedContext.V79ImbalanceSide;
    int ladderSide = unifiedContext.DeltaLadderSide;
    int tapeSide = unifiedContext.TapeBurstSide;
    // V99OrderBookSide is used only when OrderBookSide is zero.
    int passiveSide = unifiedContext.OrderBookSide != 0 ? unifiedContext.OrderBookSide : unifiedContext.V99OrderBookSide;

    // Each source adds capped points only to the side it points to. For example, delta 80 adds
    // min(35, 40) = 35, a buy big trade of 45 lots adds 15, and a buy ladder adds 10, giving
    // buyPts 60.
    double buyPts = 0.0;
    double sellPts = 0.0;

    if (deltaSide > 0) buyPts += Math.Min(35.0, absDelta / 2.0);
    if (deltaSide < 0) sellPts += Math.Min(35.0, absDelta / 2.0);

    if (bigSide > 0) buyPts += Math.Min(30.0, unifiedContext.LastBigTradeVolume / 3.0);
    if (bigSide < 0) sellPts += Math.Min(30.0, unifiedContext.LastBigTradeVolume / 3.0);

    if (absSide > 0) buyPts += Math.Min(20.0, unifiedContext.AbsorptionScore / 2.0);
    if (absSide < 0) sellPts += Math.Min(20.0, unifiedContext.AbsorptionScore / 2.0);

    if (imbSide > 0) buyPts += Math.Min(15.0, unifiedContext.V79ImbalanceLevels * 5.0);
    if (imbSide < 0) sellPts += Math.Min(15.0, unifiedContext.V79ImbalanceLevels * 5.0);

    if (ladderSide > 0) buyPts += 10.0;
    if (ladderSide < 0) sellPts += 10.0;

    if (tapeSide > 0) buyPts += 8.0;
    if (tapeSide < 0) sellPts += 8.0;

    if (passiveSide > 0) buyPts += Math.Min(15.0, Math.Abs(unifiedContext.PassiveImbalance) * 10.0);
    if (passiveSide < 0) sellPts += Math.Min(15.0, Math.Abs(unifiedContext.PassiveImbalance) * 10.0);

    int flowSide = 0;
    // flowScore is the gap between the two totals whatever its direction. A side is set only when
    // one total leads by 12 or more, so 60 against 50 gives flowScore 10 and flowSide 0.
    double flowScore = Math.Abs(buyPts - sellPts);

    if (buyPts >= sellPts + 12.0) flowSide = 1;
    else if (sellPts >= buyPts + 12.0) flowSide = -1;

    // Counts the six event tags that differ from their idle value. Null tags are not counted, so
    // the result ranges from 0 to 6.
    int eventStack = 0;
    if (unifiedContext.LastBigTradeTag != null && unifiedContext.LastBigTradeTag != "NO_A") eventStack++;
    if (unifiedContext.AbsorptionTag != null && unifiedContext.AbsorptionTag != "NO_ABS") eventStack++;
    if (unifiedContext.V79ImbalanceTag != null && unifiedContext.V79ImbalanceTag != "IMB_NONE") eventStack++;
    if (unifiedContext.DeltaLadderTag != null && unifiedContext.DeltaLadderTag != "DLADDER_NONE") eventStack++;
    if (unifiedContext.TapeBurstTag != null && unifiedContext.TapeBurstTag != "TAPE_NORMAL") eventStack++;
    if (unifiedContext.OrderBookTag != null && unifiedContext.OrderBookTag != "DOM_NA") eventStack++;

    bool depthFeed = V129HasDepthFeed();
    string domStatus = depthFeed ? "DEPTH_OK" : "NO_DEPTH";

    // With depth present, a passive imbalance of magnitude 0.20 or more becomes BID_DOM or ASK_DOM
    // according to passiveSide. Below 0.20 the status stays DEPTH_OK.
    if (depthFeed && Math.Abs(unifiedContext.PassiveImbalance) >= 0.20)
    {
        if (passiveSide > 0) domStatus = "BID_DOM";
        else if (passiveSide < 0) domStatus = "ASK_DOM";
        else domStatus = "DEPTH_OK";
    }

    // Sell effort (delta -50 or lower, or a sell big trade) counts only when price did not follow
    // it: buy absorption, a close at or above the open, or a BUY aggression failure.
    // akBuyExhaustion mirrors this for the other side.
    bool akSellExhaustion =
        (delta <= -50.0 || bigSide < 0) &&
        (absSide > 0 || snap.Close >= snap.Open || unifiedContext.V114AggressionFailureSide == "BUY");

    bool akBuyExhaustion =
        (delta >= 50.0 || bigSide > 0) &&
        (absSide < 0 || snap.Close <= snap.Open || unifiedContext.V114AggressionFailureSide == "SELL");

    // A failed auction checks only its own side flag, so a tag matching both lower and upper words
    // can satisfy either direction.
    bool longFailedAuction = edgeTradable && lowerEdge && akSellExhaustion;
    bool shortFailedAuction = edgeTradable && upperEdge && akBuyExhaustion;

    // A pullback needs both flowSide and the raw bar delta to agree with the direction, and it
    // excludes tags that also match the opposite side.
    bool longPullback = edgeTradable && (lowerEdge || coreEdge) && flowSide > 0 && delta > 0 && !upperEdge;
    bool shortPullback = edgeTradable && (upperEdge || coreEdge) && flowSide < 0 && delta < 0 && !lowerEdge;

    int setupDirection = 0;
    string candidate = "WAIT";
    string rejectReason = "NONE";
    double setupScore = 0.0;

    // The chain order gives failed auctions priority over pullbacks and longs over shorts, and
    // only the first match is kept. Example: EdgeScore 60 adds 15, flowScore 30 adds 15 and
    // eventStack 3 adds 15, so 45 + 45 = 90.
    if (longFailedAuction)
    {
        setupDirection = 1;
        candidate = "V132_LONG_FAILED_AUCTION";
        rejectReason = "LOWER_EDGE_SELL_EFFORT_FAILED";
        setupScore = 45.0 + Math.Min(25.0, unifiedContext.EdgeScore / 4.0) + Math.Min(20.0, flowScore / 2.0) + eventStack * 5.0;
    }
    else if (shortFailedAuction)
    {
        setupDirection = -1;
        candidate = "V132_SHORT_FAILED_AUCTION";
        rejectReason = "UPPER_EDGE_BUY_EFFORT_FAILED";
        setupScore = 45.0 + Math.Min(25.0, unifiedContext.EdgeScore / 4.0) + Math.Min(20.0, flowScore / 2.0) + eventStack * 5.0;
    }
    else if (longPullback)
    {
        setupDirection = 1;
        candidate = "V132_LONG_PULLBACK_CONT";
        rejectReason = "EDGE_PULLBACK_BUY_FLOW";
        setupScore = 35.0 + Math.Min(25.0, unifiedContext.EdgeScore / 4.0) + Math.Min(25.0, flowScore / 2.0) + eventStack * 4.0;
    }
    else if (shortPullback)
    {
        setupDirection = -1;
        candidate = "V132_SHORT_PULLBACK_CONT";
        rejectReason = "EDGE_PULLBACK_SELL_FLOW";
        setupScore = 35.0 + Math.Min(25.0, unifiedContext.EdgeScore / 4.0) + Math.Min(25.0, flowScore / 2.0) + eventStack * 4.0;
    }

    // These adjustments apply even when no setup matched, so a WAIT bar can still carry a score.
    // First touch plus 3 clusters adds 8 + 9 = 17 to a 0 score.
    if (unifiedContext.V88FirstTouch)
        setupScore += 8.0;

    // Each cluster adds 3, capped at 10: 2 clusters add 6, 3 add 9 and 4 add 10.
    if (unifiedContext.EdgeClusterCount >= 2)
        setupScore += Math.Min(10.0, unifiedContext.EdgeClusterCount * 3.0);

    // Only the top is clamped. A WAIT bar without a depth feed ends at -5 and grades NO_TRADE.
    if (!depthFeed)
        setupScore -= 5.0;

    if (setupScore > 100.0) setupScore = 100.0;

    // Bands are inclusive at their lower end: 90 gives A_PLUS, 55 gives C and 49.9 gives NO_TRADE.
    string grade = "NO_TRADE";
    if (setupScore >= 80.0) grade = "A_PLUS";
    else if (setupScore >= 70.0) grade = "A";
    else if (setupScore >= 60.0) grade = "B";
    else if (setupScore >= 50.0) grade = "C";

    // Flags start as "OK", which AppendFlag replaces with the first flag. A bar missing depth with
    // mixed flow therefore reads "NO_DEPTH|MIXED_FLOW".
    string risk = "OK";
    if (!edgeExists) risk = AppendFlag(risk, "NO_EDGE");
    if (edgeExists && !tradableDistance) risk = AppendFlag(risk, "MID_AIR");
    if (!depthFeed) risk = AppendFlag(risk, "NO_DEPTH");
    if (flowSide == 0) risk = AppendFlag(risk, "MIXED_FLOW");
    if (eventStack == 0) risk = AppendFlag(risk, "NO_EVENT_STACK");
    if (setupDirection == 0 && edgeTradable) risk = AppendFlag(risk, "EDGE_WAITING_FOR_REACTION");

    // Readiness needs an edge and at least one non-idle event tag. It does not depend on a setup
    // having been found.
    unifiedContext.V132ResearchReady = edgeExists && (eventStack > 0);
    unifiedContext.V132LocationClass = locationClass;
    unifiedContext.V132EdgeTradable = edgeTradable;
    unifiedContext.V132FlowSide = flowSide;
    unifiedContext.V132FlowScore = flowScore;
    unifiedContext.V132EventStack = eventStack;
    unifiedContext.V132DomStatus = domStatus;
    unifiedContext.V132SetupDirection = setupDirection;
    unifiedContext.V132SetupCandidate = candidate;
    unifiedContext.V132SetupScore = setupScore;
    unifiedContext.V132SetupGrade = grade;
    unifiedContext.V132RejectReason = rejectReason;
    unifiedContext.V132RiskFlags = risk;
    // Math.Round rounds halves to even here, so a delta of 2.5 prints as D2. A typical summary
    // reads "LOWER_EDGE|A_PLUS|D-120|FS42|ES3|BID_DOM|V132_LONG_FAILED_AUCTION".
    unifiedContext.V132AuditSummary =
        locationClass + "|" +
        edgeQuality + "|D" + (int)Math.Round(delta) + "|FS" + (int)Math.Round(flowScore) + "|ES" + eventStack +
        "|" + domStatus + "|" + candidate;
}

private string AppendFlag(string current, string flag)
{
    // A null, empty or "OK" value is replaced by the flag rather than extended.
    if (string.IsNullOrEmpty(current) || current == "OK")
        return flag;
    // The duplicate check is a substring test, so a flag already contained in a longer one is also
    // skipped. For example, "DEPTH" is not added to "NO_DEPTH".
    if (current.IndexOf(flag) >= 0)
        return current;
    return current + "|" + flag;
}


// === V133 PAPER SETUP AUDIT HELPERS ===
// Native-only. Builds A/Absorption/DOM audit text and an event trust score.

private string V133SideText(int side)
{
    // Also receives booleans converted to 1 or 0, in which case a set flag prints BUY and an unset
    // one prints NONE.
    if (side > 0) return "BUY";
    if (side < 0) return "SELL";
    return "NONE";
}

private string V133BuildBigTradeAudit(BarOfSnapshot snap)
{
    if (snap == null || unifiedContext == null)
        return "NO_SNAPSHOT";

    bool rawPresent = unifiedContext.LastBigTradeSide != 0 && unifiedContext.LastBigTradeVolume >= BigTradeMinVolume;
    // Quality passes when either the V128 score or the V117 score reaches V354LowImpact.
    bool qualityOK = unifiedContext.V128BigTradeQuality >= V354LowImpact || unifiedContext.V117BigTradeScore >= V354LowImpact;
    bool priceKnown = !double.IsNaN(unifiedContext.LastBigTradePrice) && unifiedContext.LastBigTradePrice > 0;

    bool aEdge = unifiedContext.V117IsAEdge;
    bool aFail = unifiedContext.V117IsAFail;
    bool aCont = unifiedContext.V117IsACont;

    // A_VALID needs a raw print and a positive numeric price. A_RESEARCH_OK overrides it without
    // checking the price, provided quality passes and an edge, fail or continuation flag is set.
    string state = (rawPresent && priceKnown) ? "A_VALID" : "A_WEAK_OR_MISSING";
    if (rawPresent && qualityOK && (aEdge || aFail || aCont))
        state = "A_RESEARCH_OK";

    return
        state +
        "|Side=" + V133SideText(unifiedContext.LastBigTradeSide) +
        "|Vol=" + Math.Round(unifiedContext.LastBigTradeVolume, 0) +
        "|Price=" + Math.Round(unifiedContext.LastBigTradePrice, 2) +
        "|Q=" + Math.Round(unifiedContext.V128BigTradeQuality, 1) +
        "|V117=" + Math.Round(unifiedContext.V117BigTradeScore, 1) +
        "|Cluster=" + unifiedContext.V117BigTradeClusterCount +
        "|ProgressTicks=" + Math.Round(unifiedContext.V117BigTradeProgressTicks, 1) +
        "|Edge=" + V133SideText(aEdge ? 1 : 0) +
        "|Fail=" + V133SideText(aFail ? 1 : 0) +
        "|Cont=" + V133SideText(aCont ? 1 : 0);
}

private string V133BuildAbsorptionAudit(BarOfSnapshot snap)
{
    if (snap == null || unifiedContext == null)
        return "NO_SNAPSHOT";

    // Any one of three signals counts, including a score-only reading while AbsorptionSide is
    // zero.
    bool rawPresent =
        unifiedContext.AbsorptionSide != 0 ||
        unifiedContext.V128AbsQuality >= V354LowImpact ||
        unifiedContext.V114AKAbsorptionScore >= V354LowImpact;

    // A null or NO_EDGE tag fails only the second branch, so the at-edge flag alone still sets
    // location.
    bool locationKnown =
        unifiedContext.V77AbsorptionAtEdge ||
        (unifiedContext.EdgeTag != null && unifiedContext.EdgeTag != "NO_EDGE" && unifiedContext.EdgeDistanceTicks <= 12.0);

    // The threshold is the larger of 50 and V116AbsEliteMinDelta: a setting of 40 uses 50, and 80
    // uses 80.
    bool pressureKnown =
        Math.Abs(unifiedContext.BarDelta) >= Math.Max(50, V116AbsEliteMinDelta);

    string state = "NO_ABS";
    if (rawPresent)
    {
        // Absorption without location, pressure or multi-level support is labelled
        // ABS_NEEDS_CONTEXT.
        state = (locationKnown || pressureKnown || unifiedContext.V77AbsorptionMultiLevel)
            ? "ABS_RESEARCH_OK"
            : "ABS_NEEDS_CONTEXT";
    }

    // AtEdge prints the computed locationKnown, which also counts a near edge tag and not only
    // V77AbsorptionAtEdge.
    return
        state +
        "|Side=" + V133SideText(unifiedContext.AbsorptionSide) +
        "|Score=" + Math.Round(unifiedContext.AbsorptionScore, 1) +
        "|Q=" + Math.Round(unifiedContext.V128AbsQuality, 1) +
        "|AKProxy=" + Math.Round(unifiedContext.V114AKAbsorptionScore, 1) +
        "|AtEdge=" + locationKnown +
        "|Multi=" + unifiedContext.V77AbsorptionMultiLevel +
        "|Delta=" + Math.Round(unifiedContext.BarDelta, 0);
}

private string V133BuildDomAudit()
{
    if (unifiedContext == null)
        return "NO_CONTEXT";

    bool feed = V129HasDepthFeed();
    string state = feed ? "DOM_FEED_OK" : "DOM_FEED_MISSING";

    // A DOM tag without a depth feed stays DOM_FEED_MISSING, because both conditions are required.
    if (feed && unifiedContext.OrderBookTag != null && unifiedContext.OrderBookTag != "DOM_NA")
        state = "DOM_RESEARCH_OK";

    return
        state +
        "|BidVol=" + Math.Round(unifiedContext.DOMBidVol, 0) +
        "|AskVol=" + Math.Round(unifiedContext.DOMAskVol, 0) +
        "|Imb=" + Math.Round(unifiedContext.PassiveImbalance, 3) +
        "|Tag=" + CsvSafe(unifiedContext.OrderBookTag) +
        "|DepthEvents=" + v113DepthEventCount +
        "|BidEv=" + v113DepthBidEvents +
        "|AskEv=" + v113DepthAskEvents +
        "|Add=" + v113DepthAddEvents +
        "|Upd=" + v113DepthUpdateEvents +
        "|Rem=" + v113DepthRemoveEvents;
}

private double V133CalculateEventTrustScore()
{
    if (unifiedContext == null) return 0.0;

    double s = 0.0;

    // Weights are added independently and do not depend on side agreement.
    if (unifiedContext.LastBigTradeSide != 0 && unifiedContext.LastBigTradeVolume >= BigTradeMinVolume)
        s += 20.0;

    // This step uses V354ChallengeMinForce, whereas the big-trade audit uses V354LowImpact, so the
    // two can disagree for the same print.
    if (unifiedContext.V128BigTradeQuality >= V354ChallengeMinForce || unifiedContext.V117BigTradeScore >= V354ChallengeMinForce)
        s += 15.0;

    // Absorption quality uses a fixed threshold of 50 rather than a setting.
    if (unifiedContext.AbsorptionSide != 0 || unifiedContext.V128AbsQuality >= 50.0)
        s += 15.0;

    if (unifiedContext.V77AbsorptionAtEdge || unifiedContext.V77AbsorptionMultiLevel)
        s += 10.0;

    if (unifiedContext.V79ImbalanceSide != 0 && unifiedContext.V79ImbalanceLevels >= 2)
        s += 10.0;

    if (unifiedContext.DeltaLadderSide != 0)
        s += 8.0;

    if (unifiedContext.TapeBurstSide != 0)
        s += 7.0;

    if (V129HasDepthFeed())
        s += 10.0;

    if (unifiedContext.OrderBookTag != null && unifiedContext.OrderBookTag != "DOM_NA")
        s += 10.0;

    // The nine weights sum to 105, so the cap at 100 matters only when every condition holds.
    if (s > 100.0) s = 100.0;
    return s;
}

private string V133BuildModuleUsePlan()
{
    // Returns a constant string and reads no state.
    return "AK_ABSORPTION_IMBALANCE_ICEBERG|AK_TAPE_PARENT_BIGTRADE|AK_L2_ADD_REMOVE_FLOW|AK_DELTA_BAR|AK_NATIVE_IMPLEMENTATION";
}


// === V134 CLEAN EVENT OUTCOME LEDGER HELPERS ===
// Native-only. Observation/research only. No order placement.

private string V134SideName(int side)
{
    if (side > 0) return "BUY";
    if (side < 0) return "SELL";
    return "NONE";
}

private int V134PrimaryEventSide()
{
    if (unifiedContext == null) return 0;

    // The priority is big trade, absorption, iceberg, tape recon, imbalance, then delta ladder,
    // and the first nonzero side wins, normalised to ±1. Math.Max keeps a zero or negative
    // BigTradeMinVolume from accepting a zero-volume print.
    if (unifiedContext.LastBigTradeSide != 0 &&
        unifiedContext.LastBigTradeVolume >= Math.Max(1, BigTradeMinVolume))
        return unifiedContext.LastBigTradeSide > 0 ? 1 : -1;

    if (unifiedContext.AbsorptionSide != 0)
        return unifiedContext.AbsorptionSide > 0 ? 1 : -1;

    if (unifiedContext.V80IcebergSide != 0)
        return unifiedContext.V80IcebergSide > 0 ? 1 : -1;

    if (unifiedContext.V80TapeReconSide != 0)
        return unifiedContext.V80TapeReconSide > 0 ? 1 : -1;

    if (unifiedContext.V79ImbalanceSide != 0)
        return unifiedContext.V79ImbalanceSide > 0 ? 1 : -1;

    if (unifiedContext.DeltaLadderSide != 0)
        return unifiedContext.DeltaLadderSide > 0 ? 1 : -1;

    return 0;
}

private string V134PrimaryEventName()
{
    // Repeats the exact tests and order of V134PrimaryEventSide so that the name and side agree.
    // Change both together.
    if (unifiedContext == null) return "NO_CONTEXT";

    if (unifiedContext.LastBigTradeSide != 0 &&
        unifiedContext.LastBigTradeVolume >= Math.Max(1, BigTradeMinVolume))
        return unifiedContext.LastBigTradeSide > 0 ? "A_BUY" : "A_SELL";

    if (unifiedContext.AbsorptionSide != 0)
        return unifiedContext.AbsorptionSide > 0 ? "ABS_BUY" : "ABS_SELL";

    if (unifiedContext.V80IcebergSide != 0)
        return unifiedContext.V80IcebergSide > 0 ? "ICE_BUY" : "ICE_SELL";

    if (unifiedContext.V80TapeReconSide != 0)
        return unifiedContext.V80TapeReconSide > 0 ? "TRECON_BUY" : "TRECON_SELL";

    if (unifiedContext.V79ImbalanceSide != 0)
        return unifiedContext.V79ImbalanceSide > 0 ? "IMB_BUY" : "IMB_SELL";

    if (unifiedContext.DeltaLadderSide != 0)
        return unifiedContext.DeltaLadderSide > 0 ? "DLAD_BUY" : "DLAD_SELL";

    return "NO_EVENT";
}

private double V134PrimaryEventPrice(BarOfSnapshot snap)
{
    if (snap == null || unifiedContext == null) return 0.0;

    // Price uses a different order from the name. It takes a big trade with a positive price, then
    // an iceberg, then an absorption zone, and otherwise the close. An ABS_ event can therefore be
    // priced at an iceberg level or at the close.
    if (unifiedContext.LastBigTradeSide != 0 &&
        unifiedContext.LastBigTradeVolume >= Math.Max(1, BigTradeMinVolume) &&
        unifiedContext.LastBigTradePrice > 0)
        return unifiedContext.LastBigTradePrice;

    if (unifiedContext.V80IcebergSide != 0 && unifiedContext.V80IcebergPrice > 0)
        return unifiedContext.V80IcebergPrice;

    if (unifiedContext.AbsorptionZoneSide != 0 && unifiedContext.AbsorptionZonePrice > 0)
        return unifiedContext.AbsorptionZonePrice;

    return snap.Close;
}

private double V134PrimaryEventVolume(BarOfSnapshot snap)
{
    if (snap == null || unifiedContext == null) return 0.0;

    // Volume falls back through big trade, absorption zone, imbalance volume and finally the bar's
    // own volume.
    if (unifiedContext.LastBigTradeSide != 0 && unifiedContext.LastBigTradeVolume >= Math.Max(1, BigTradeMinVolume))
        return unifiedContext.LastBigTradeVolume;

    if (unifiedContext.AbsorptionZoneSide != 0 && unifiedContext.AbsorptionZoneVolume > 0)
        return unifiedContext.AbsorptionZoneVolume;

    if (unifiedContext.V79ImbalanceVolume > 0)
        return unifiedContext.V79ImbalanceVolume;

    return GetBarSnapshotVolume(snap);
}

private double V134EventDistanceToEdgeTicks(double eventPrice)
{
    // Any missing input returns 999999, which fails every 8-tick proximity test below. Example:
    // event 5000.50, edge 5000.00 and tick 0.25 give 2 ticks.
    if (unifiedContext == null) return 999999.0;
    if (TickSize <= 0) return 999999.0;
    if (double.IsNaN(unifiedContext.EdgePrice) || unifiedContext.EdgePrice <= 0) return 999999.0;
    if (eventPrice <= 0) return 999999.0;
    return Math.Abs(eventPrice - unifiedContext.EdgePrice) / TickSize;
}

private double V134PrimaryEventQuality(BarOfSnapshot snap)
{
    if (snap == null || unifiedContext == null) return 0.0;
    string name = V134PrimaryEventName();
    if (V134PrimaryEventSide() == 0 || name == "NO_EVENT") return 0.0;

    double price = V134PrimaryEventPrice(snap);
    double dist = V134EventDistanceToEdgeTicks(price);
    // Range is floored at one tick to keep the ratio finite, while body is not floored. A zero
    // TickSize gives range 1 and body 0.
    double rangeTicks = TickSize > 0 ? Math.Max(1.0, (snap.High - snap.Low) / TickSize) : 1.0;
    double bodyTicks = TickSize > 0 ? (Math.Abs(snap.Close - snap.Open) / TickSize) : 0.0;
    double barVol = Math.Max(1.0, GetBarSnapshotVolume(snap));
    double absDelta = Math.Abs(unifiedContext.BarDelta);

    double score = 0.0;

    if (name.StartsWith("A_"))
    {
        // The volume part reaches its cap at three times BigTradeMinVolume. With a minimum of 100,
        // a 150-lot print scores 17.5 and 300 lots score 35.
        score += Math.Min(35.0, 35.0 * unifiedContext.LastBigTradeVolume / Math.Max(1.0, BigTradeMinVolume * 3.0));
        score += unifiedContext.V117BigTradeScore * 0.25;
        score += unifiedContext.V128BigTradeQuality * 0.25;
        if (unifiedContext.V117IsMegaA) score += 8.0;
        if (unifiedContext.V117IsAEdge || dist <= 8.0) score += 12.0;
        if (unifiedContext.V117IsAFail) score += 8.0;
    }
    else if (name.StartsWith("ABS_"))
    {
        // The ratio is body over range. A doji with body 0 on a 10-tick range earns the full 20
        // points, and a full-body bar earns none.
        double compression = bodyTicks / Math.Max(1.0, rangeTicks);
        double compressionScore = Math.Max(0.0, 1.0 - Math.Min(1.0, compression));
        // Full-scale volume is four times V116AbsEliteMinDelta, and full-scale delta is twice it.
        score += Math.Min(30.0, 30.0 * barVol / Math.Max(1.0, V116AbsEliteMinDelta * 4.0));
        score += Math.Min(25.0, 25.0 * absDelta / Math.Max(1.0, V116AbsEliteMinDelta * 2.0));
        score += compressionScore * 20.0;
        score += unifiedContext.V77AbsorptionQuality * 0.15;
        score += unifiedContext.V128AbsQuality * 0.20;
        if (unifiedContext.V77AbsorptionAtEdge || dist <= 8.0) score += 12.0;
        if (unifiedContext.V77AbsorptionMultiLevel) score += 8.0;
    }
    else if (name.StartsWith("ICE_"))
    {
        score += unifiedContext.V80IcebergScore * 0.55;
        score += unifiedContext.V79IcebergQuality * 0.25;
        if (dist <= 8.0) score += 12.0;
    }
    else
    {
        // This branch covers TRECON_, IMB_ and DLAD_ events, which share the generic context
        // scores.
        score += unifiedContext.V128BestEventQuality * 0.55;
        score += unifiedContext.AdvancedEventScore * 0.25;
        if (dist <= 8.0) score += 10.0;
    }

    // These bonuses read values left by the most recent UpdateV132ResearchCore call.
    if (unifiedContext.V132EdgeTradable) score += 8.0;
    if (unifiedContext.V132EventStack >= 2) score += 6.0;
    if (score > 100.0) score = 100.0;
    return score;
}

private string V134PrimaryEventReason(BarOfSnapshot snap)
{
    if (snap == null || unifiedContext == null) return "NO_CONTEXT";

    string name = V134PrimaryEventName();
    double price = V134PrimaryEventPrice(snap);
    double dist = V134EventDistanceToEdgeTicks(price);
    // Unlike the quality score, range here is floored at 0, so a zero-range bar prints RangeT=0.
    double rangeTicks = TickSize > 0 ? Math.Max(0.0, (snap.High - snap.Low) / TickSize) : 0.0;
    double bodyTicks = TickSize > 0 ? (Math.Abs(snap.Close - snap.Open) / TickSize) : 0.0;

    return
        name +
        "|Side=" + V134SideName(V134PrimaryEventSide()) +
        "|Vol=" + Math.Round(V134PrimaryEventVolume(snap), 0) +
        "|Delta=" + Math.Round(unifiedContext.BarDelta, 0) +
        "|RangeT=" + Math.Round(rangeTicks, 1) +
        "|BodyT=" + Math.Round(bodyTicks, 1) +
        "|Edge=" + CsvSafe(unifiedContext.EdgeTag) +
        "|DistT=" + V225F(Math.Round(dist, 1)) +
        "|Stack=" + unifiedContext.V132EventStack;
}

private double V134OutcomeMfeTicks(BarOfSnapshot snap, int lookAheadBars, int direction)
{
    // A lookAheadBars of zero or less skips the loop and returns 0.
    if (snap == null || snapshots == null || TickSize <= 0 || direction == 0) return 0.0;
    double entry = snap.Close;
    double best = 0.0;
    bool any = false;
    // Future bars are looked up by BarIndex plus the offset. Missing keys are skipped, so a gap
    // does not end the scan.
    for (int i = 1; i <= lookAheadBars; i++)
    {
        BarOfSnapshot fut;
        if (snapshots.TryGetValue(snap.BarIndex + i, out fut) && fut != null)
        {
            any = true;
            // The favourable move is measured from the close: a long uses future highs and a short
            // uses future lows. Entry 100.00, high 101.25 and tick 0.25 give 5 ticks.
            double moveTicks = direction > 0 ? (fut.High - entry) / TickSize : (entry - fut.Low) / TickSize;
            if (moveTicks > best) best = moveTicks;
        }
    }
    // best starts at 0, so a window that only moved against the side reports 0 rather than a
    // negative number.
    return any ? best : 0.0;
}

private double V134OutcomeMaeTicks(BarOfSnapshot snap, int lookAheadBars, int direction)
{
    if (snap == null || snapshots == null || TickSize <= 0 || direction == 0) return 0.0;
    double entry = snap.Close;
    double worst = 0.0;
    bool any = false;
    for (int i = 1; i <= lookAheadBars; i++)
    {
        BarOfSnapshot fut;
        if (snapshots.TryGetValue(snap.BarIndex + i, out fut) && fut != null)
        {
            any = true;
            // Mirrors the excursion helper above but measures the adverse side: lows for longs and
            // highs for shorts.
            double adverseTicks = direction > 0 ? (entry - fut.Low) / TickSize : (fut.High - entry) / TickSize;
            if (adverseTicks > worst) worst = adverseTicks;
        }
    }
    return any ? worst : 0.0;
}

private string V134OutcomeTag(BarOfSnapshot snap)
{
    int direction = V134PrimaryEventSide();
    string name = V134PrimaryEventName();
    if (direction == 0 || name == "NO_EVENT") return "NO_EVENT";
    // Grading waits only for the bar five ahead. The 10- and 20-bar windows use whatever bars
    // exist, so a tag can change as more bars arrive.
    if (snapshots == null || !snapshots.ContainsKey(snap.BarIndex + 5)) return "PENDING";

    double mfe10 = V134OutcomeMfeTicks(snap, 10, direction);
    double mae10 = V134OutcomeMaeTicks(snap, 10, direction);
    double mfe20 = V134OutcomeMfeTicks(snap, 20, direction);
    double mae20 = V134OutcomeMaeTicks(snap, 20, direction);

    // Checks run from strictest to loosest. mfe20 22 with mae20 12, together with mfe10 11 and
    // mae10 6, yields WIN10_CLEAN because the 20-bar drawdown exceeds 10.
    if (mfe20 >= 20.0 && mae20 <= 10.0) return "WIN20_CLEAN";
    if (mfe10 >= 10.0 && mae10 <= 10.0) return "WIN10_CLEAN";
    if (mfe20 >= 20.0) return "WIN20_DIRTY";
    if (mfe10 >= 10.0) return "WIN10_DIRTY";
    // FAIL10 needs a 10-tick adverse move without a 10-tick win. Anything else is FLAT_OR_NO_EDGE.
    if (mae10 >= 10.0 && mfe10 < 10.0) return "FAIL10";
    return "FLAT_OR_NO_EDGE";
}

private string V134DiscoveryKey(BarOfSnapshot snap)
{
    if (snap == null || unifiedContext == null) return "NO_CONTEXT";
    string edge = string.IsNullOrEmpty(unifiedContext.EdgeTag) ? "NO_EDGE" : unifiedContext.EdgeTag;
    string loc = string.IsNullOrEmpty(unifiedContext.V132LocationClass) ? "NO_LOC" : unifiedContext.V132LocationClass;
    string flow = V134SideName(unifiedContext.V132FlowSide);
    string evt = V134PrimaryEventName();
    // Quality bands are 70 and up for Q_HIGH and 45 and up for Q_MID, so a quality of 60 gives
    // Q_MID.
    string qBand = V134PrimaryEventQuality(snap) >= 70.0 ? "Q_HIGH" : (V134PrimaryEventQuality(snap) >= 45.0 ? "Q_MID" : "Q_LOW");
    // The key groups events for comparison, for example "ABS_BUY|LOWER_EDGE|<edge
    // tag>|FLOW_BUY|Q_MID".
    return evt + "|" + loc + "|" + edge + "|FLOW_" + flow + "|" + qBand;
}


// === V136 INSTITUTIONAL A / IMBALANCE / ABSORPTION / ICEBERG UNIFIED LOGIC ===
// Native-only. Deterministic. No order placement. No synthetic alert.
private double V136Clamp(double value, double min, double max)
{
    if (value < min) return min;
    if (value > max) return max;
    return value;
}

private bool V136HasTradableEdge(BarOfSnapshot snap)
{
    if (snap == null || unifiedContext == null) return false;
    // Also accepts any edge tag within 10 ticks, with no strength test, no price check and an
    // exact, case-sensitive comparison of the tag.
    if (unifiedContext.V132EdgeTradable) return true;
    if (unifiedContext.EdgeTag != null && unifiedContext.EdgeTag != "NO_EDGE" && unifiedContext.EdgeDistanceTicks <= 10.0) return true;
    return false;
}

private double V136BarCompressionScore(BarOfSnapshot snap)
{
    if (snap == null || TickSize <= 0) return 0.0;
    double rangeTicks = Math.Max(1.0, (snap.High - snap.Low) / TickSize);
    double bodyTicks = Math.Abs(snap.Close - snap.Open) / TickSize;
    // The body ratio maps to a 0–100 compression score: an 8-tick range with a 2-tick body gives
    // 0.25, which scores 75.
    double body = bodyTicks / Math.Max(1.0, rangeTicks);
    return V136Clamp((1.0 - Math.Min(1.0, body)) * 100.0, 0.0, 100.0);
}

private bool V137HasRealAbsorption()
{
    if (unifiedContext == null) return false;
    // There are three independent paths. Tags are compared exactly, and the AK side must be
    // exactly "BUY" or "SELL" with a score at or above V355DMinNativeConfidence.
    if (unifiedContext.AbsorptionSide != 0 && unifiedContext.AbsorptionTag != null && unifiedContext.AbsorptionTag != "NO_ABS") return true;
    if (unifiedContext.AbsorptionZoneSide != 0 && unifiedContext.AbsorptionZoneTag != null && unifiedContext.AbsorptionZoneTag != "ABS_ZONE_NONE") return true;
    if ((unifiedContext.V114AKAbsorptionSide == "BUY" || unifiedContext.V114AKAbsorptionSide == "SELL") && unifiedContext.V114AKAbsorptionScore >= V355DMinNativeConfidence)
        return true;
    return false;
}
    }
}
