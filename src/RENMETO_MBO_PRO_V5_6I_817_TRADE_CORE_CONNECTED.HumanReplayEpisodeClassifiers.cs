/*
 * Turns one bar snapshot and its decision audit into string class labels and tick measures for
 * research rows. Most helpers walk earlier bars in the shared snapshots dictionary by bar index,
 * skip indexes with no entry, and divide price distances by TickSize to get ticks.
 * V311WriteHumanReplayJoinRow writes one row and bumps the row counter, but only when the join
 * writer exists. V311BestEntryModel scores the triggered entry plans, and the stop helpers clamp
 * stop sizes into fixed tick ranges. A veto or stop model is chosen by exact string id, and an
 * unknown id falls back to a default.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Reflection.Emit;
using System.Xml.Schema;
using System.Security.Cryptography;
using System.IO.Compression;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators;
using System.Runtime.InteropServices;
using NinjaTrader.NinjaScript;
using SharpDX;
using SharpDX.Direct2D1;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
private void V311WriteHumanReplayJoinRow(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType, int side, string episodeId, string dayType, string session, string regime, string edgeFamily, V304TruthResult truth)
{
    // With no writer, neither a row nor the row counter changes.
    if (v311HumanReplayLabelJoinWriter == null) return;
    // The first matching test wins. For example, Mfe120 150 with Mae120 20 gives GOOD_A_PLUS_MOVE,
    // 70 with 20 gives GOOD_CLEAN_MOVE, 30 with 70 gives BAD_TRAP_OR_LATE, and 150 with 50 gives
    // UNLABELED_REVIEW. These thresholds differ from V311OpportunityClass.
    string opportunityClass = truth.Mfe120 >= 120.0 && truth.Mae120 <= 30.0 ? "GOOD_A_PLUS_MOVE" : truth.Mfe120 >= 60.0 && truth.Mae120 <= 30.0 ? "GOOD_CLEAN_MOVE" : truth.Mae120 >= 60.0 && truth.Mfe120 < 40.0 ? "BAD_TRAP_OR_LATE" : "UNLABELED_REVIEW";
    // The same time, bar, side, family and dp type always build the same id.
    string labelId = V225D(src.Time) + "|" + V225I(src.BarIndex) + "|" + V225I(side) + "|" + edgeFamily + "|" + dpType;
    // Cell order and count must match the header count handed to V225WriteRow. The empty cell and
    // the PENDING_HUMAN_REPLAY status are fixed text.
    var cells = new List<string>(new[]
    {
        V225ResearchSchemaVersion, v225ResearchRunId, labelId, V225D(src.Time), V225I(src.BarIndex), V225T(src.Time), V225I(side), session, regime, dayType, edgeFamily, dpType,
        opportunityClass, "", "PENDING_HUMAN_REPLAY", V225F(truth.Mfe120), V225F(truth.Mae120), "V311_HUMAN_REPLAY_JOIN_READY"
    });
    V225WriteRow(v311HumanReplayLabelJoinWriter, cells, v311HumanReplayLabelJoinHeaderCount, "V311_HUMAN_REPLAY_LABEL_JOIN_MATRIX");
    v311HumanReplayLabelJoinRows++;
}

private string V311EpisodeId(BarOfSnapshot src, int side, string edgeFamily, string dpType)
{
    // A side of zero or below is tagged "S", and a null family or dp type becomes NO_EDGE or NONE.
    return "EP" + V225I(src.BarIndex) + "_" + (side > 0 ? "L" : "S") + "_" + (edgeFamily ?? "NO_EDGE") + "_" + (dpType ?? "NONE");
}

private string V311OpportunityClass(double mfe, double mae)
{
    // The tests run top-down. For example, mfe 130 with mae 22 misses the first rule and lands on
    // A_80_CLEAN25, mfe 130 with mae 55 gives DIRTY_BIG_MOVE, and mfe 130 with mae 40 gives
    // NO_CLEAR_OPPORTUNITY.
    if (mfe >= 120.0 && mae <= 20.0) return "A_PLUS_120_CLEAN20";
    if (mfe >= 80.0 && mae <= 25.0) return "A_80_CLEAN25";
    if (mfe >= 60.0 && mae <= 30.0) return "B_60_CLEAN30";
    if (mfe >= 120.0 && mae > 50.0) return "DIRTY_BIG_MOVE";
    if (mfe < 40.0 && mae >= 60.0) return "BAD_ADVERSE";
    return "NO_CLEAR_OPPORTUNITY";
}

private double V311PathEfficiency(double mfe, double mae)
{
    // The denominator is floored at 1. For example, mfe 60 with mae 20 gives 0.75, and mfe 0.5
    // with mae 0 gives 0.5 rather than 1.
    return mfe <= 0.0 && mae <= 0.0 ? 0.0 : mfe / Math.Max(1.0, mfe + mae);
}

private void V311BestEntryModel(BarOfSnapshot src, int side, out int bestDelay, out string bestModel)
{
    // These values stay in place when no model triggers.
    bestDelay = -1;
    bestModel = "NONE";
    // This floor lets the first triggered plan win even when its score is negative.
    double best = -999999.0;
    string[] models = new string[] { "NEXT_OPEN", "RESPONSE_BREAK", "FAILED_RESPONSE_RECLAIM", "SWEEP_RECLAIM_ENTRY", "HALFBACK_50", "MICRO_PULLBACK_3T" };
    for (int i = 0; i < models.Length; i++)
    {
        V304EntryPlan plan = V304ResolveEntryPlan(src, side, models[i]);
        if (!plan.Triggered) continue;
        V304TruthResult t = V304EvaluateTruthFromEntry(plan.EntryBar, plan.EntryPrice, side, 120, 30, 60);
        // Each adverse tick costs 1.5 and each bar of delay costs 3. For example, mfe 100, mae 20
        // and a 2-bar delay score 100 - 30 - 6 = 64. Because the comparison is strict, a tie keeps
        // the earlier model in array order.
        double score = t.Mfe120 - 1.5 * t.Mae120 - Math.Max(0, plan.EntryBar - src.BarIndex) * 3.0;
        if (score > best)
        {
            best = score;
            bestDelay = Math.Max(0, plan.EntryBar - src.BarIndex);
            bestModel = models[i];
        }
    }
}

private int V311NaturalStopTicks(BarOfSnapshot src, V221DecisionAudit a, int side)
{
    // This is the absolute edge distance plus 8 ticks, rounded up.
    int edgeStop = (int)Math.Ceiling(Math.Abs(V304EdgeDistanceTicks(src, a)) + 8.0);
    // A long measures from the close down to the low and a short from the high down to the close,
    // each plus 4 ticks with a floor of 4.
    int localStop = side > 0
        ? (int)Math.Ceiling(Math.Max(4.0, (src.Close - src.Low) / TickSize + 4.0))
        : (int)Math.Ceiling(Math.Max(4.0, (src.High - src.Close) / TickSize + 4.0));
    // For example, edge 3.2 gives 12 and a long close 5 ticks above the low gives 9. The larger
    // value, 12, is then raised to the floor of 15, and the cap is 60.
    return Math.Max(15, Math.Min(60, Math.Max(edgeStop, localStop)));
}

private string V311ApproachQuality(BarOfSnapshot src, int side, V221DecisionAudit a)
{
    double delta = 0.0;
    double range = 0.0;
    int used = 0;
    // The five prior bars sum delta and tick range, so any missing bars shrink both sums.
    for (int off = 5; off >= 1; off--)
    {
        BarOfSnapshot p;
        if (snapshots == null || !snapshots.TryGetValue(src.BarIndex - off, out p) || p == null) continue;
        delta += p.Delta;
        range += (p.High - p.Low) / TickSize;
        used++;
    }
    double edge = V304EdgeDistanceTicks(src, a);
    if (used == 0) return "APPROACH_UNKNOWN";
    // Near an edge with at least 40 ticks of summed range, the sign of side times delta picks the
    // label. A delta of exactly 0 falls through to the range tests.
    if (Math.Abs(edge) <= 10.0 && side * delta < 0.0 && range >= 40.0) return "OPPOSITE_AGGRESSION_INTO_EDGE";
    if (Math.Abs(edge) <= 10.0 && side * delta > 0.0 && range >= 40.0) return "SAME_SIDE_DRIVE_INTO_EDGE";
    if (range <= 18.0) return "COMPRESSED_APPROACH";
    return "MIXED_APPROACH";
}

private string V311CompressionClass(BarOfSnapshot src, int bars)
{
    double sum = 0.0;
    int used = 0;
    for (int off = bars; off >= 1; off--)
    {
        BarOfSnapshot p;
        if (snapshots == null || !snapshots.TryGetValue(src.BarIndex - off, out p) || p == null) continue;
        sum += (p.High - p.Low) / TickSize;
        used++;
    }
    if (used == 0) return "COMP_UNKNOWN";
    // For example, ranges of 5, 6 and 7 ticks average 6, which is HIGH_COMPRESSION. Averages above
    // 12 and below 25 give NORMAL_RANGE.
    double avg = sum / used;
    if (avg <= 6.0) return "HIGH_COMPRESSION";
    if (avg <= 12.0) return "MED_COMPRESSION";
    if (avg >= 25.0) return "EXPANSION";
    return "NORMAL_RANGE";
}

private string V311DeltaShiftClass(BarOfSnapshot src, int side, int bars)
{
    double early = 0.0;
    double late = 0.0;
    // With bars = 6, half is 3, so offsets 6 to 4 add to early and 3 to 1 add to late. With bars =
    // 1, the single bar counts as late.
    int half = Math.Max(1, bars / 2);
    for (int off = bars; off >= 1; off--)
    {
        BarOfSnapshot p;
        if (snapshots == null || !snapshots.TryGetValue(src.BarIndex - off, out p) || p == null) continue;
        if (off > half) early += p.Delta;
        else late += p.Delta;
    }
    // A side of 0 always yields DELTA_STABLE_OR_MIXED. For example, side -1 with early 200 and
    // late -50 gives 250, which is DELTA_SHIFT_WITH_SIDE.
    double shift = side * (late - early);
    if (shift >= 100.0) return "DELTA_SHIFT_WITH_SIDE";
    if (shift <= -100.0) return "DELTA_SHIFT_AGAINST_SIDE";
    return "DELTA_STABLE_OR_MIXED";
}

private string V311ReactionState(BarOfSnapshot src, V221DecisionAudit a, int side, string dpType)
{
    double edge = V304EdgeDistanceTicks(src, a);
    string state = V304EdgeState(a);
    // This places the close within the bar from 0 at the low to 1 at the high. The range is
    // floored at one tick so a flat bar does not divide by zero.
    double close = (src.Close - src.Low) / Math.Max(TickSize, src.High - src.Low);
    // The edge distance is compared signed here, so any negative value also passes the 3-tick
    // test.
    if (edge <= 3.0 && side < 0 && close < 0.35) return "TOUCH_REJECT_DOWN";
    if (edge <= 3.0 && side > 0 && close > 0.65) return "TOUCH_REJECT_UP";
    // The substring tests are ordinal and case-sensitive, and a null dpType counts as empty.
    if (state.IndexOf("RECLAIM", StringComparison.Ordinal) >= 0 || (dpType ?? "").IndexOf("RECLAIM", StringComparison.Ordinal) >= 0) return "SWEEP_RECLAIM";
    if (state.IndexOf("BROKEN", StringComparison.Ordinal) >= 0 || state.IndexOf("ACCEPT", StringComparison.Ordinal) >= 0) return "ACCEPT_OR_BREAK";
    if (edge <= 10.0) return "NEAR_EDGE_UNRESOLVED";
    return "AWAY_FROM_EDGE";
}

private double V311EntryDistanceFromEdgeTicks(double entryPrice, V221DecisionAudit a)
{
    // The entry price is only checked for NaN. The result is the audit's absolute
    // EdgeDistanceTicks, or NaN when that is unavailable.
    if (a == null || double.IsNaN(entryPrice)) return double.NaN;
    double edge = a.EdgeDistanceTicks;
    if (!double.IsNaN(edge)) return Math.Abs(edge);
    return double.NaN;
}

private int V311StopTicksForModel(BarOfSnapshot src, V221DecisionAudit a, int side, string model)
{
    // An unrecognized model returns 30. MICRO_SWING truncates where the others round up. For
    // example, ABSORPTION_BAR on a 10-tick bar gives 18, which is raised to its floor of 20.
    if (model == "FIXED_25") return 25;
    if (model == "FIXED_30") return 30;
    if (model == "FIXED_40") return 40;
    if (model == "EDGE_BUFFER") return Math.Max(18, Math.Min(65, (int)Math.Ceiling(Math.Abs(V304EdgeDistanceTicks(src, a)) + 8.0)));
    if (model == "MICRO_SWING") return side > 0 ? (int)Math.Max(18.0, Math.Min(65.0, (src.Close - src.Low) / TickSize + 6.0)) : (int)Math.Max(18.0, Math.Min(65.0, (src.High - src.Close) / TickSize + 6.0));
    if (model == "ABSORPTION_BAR") return Math.Max(20, Math.Min(70, (int)Math.Ceiling((src.High - src.Low) / TickSize + 8.0)));
    return 30;
}

private bool V311VetoActive(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, int side, string id, out string reason)
{
    // A known id sets its reason whether or not the veto fires. An unknown id returns false with
    // reason "Unknown".
    reason = "";
    double edge = V304EdgeDistanceTicks(src, a);
    // Without an audit, htf15 is 0, so AGAINST_HTF15 cannot fire.
    int htf15 = a != null ? a.Htf15Side : 0;
    double range = Math.Max(TickSize, src.High - src.Low);
    // The body is measured as a fraction of the bar range, which is floored at one tick.
    double body = Math.Abs(src.Close - src.Open) / range;
    double delta = Math.Abs(src.Delta);
    if (id == "MID_AIR") { reason = "EdgeDistanceTicks>35"; return edge > 35.0; }
    if (id == "AGAINST_HTF15") { reason = "HTF15SideOpposite"; return htf15 != 0 && htf15 != side; }
    if (id == "OVEREXTENDED_FROM_EDGE") { reason = "EdgeDistanceTicks>60"; return edge > 60.0; }
    if (id == "LOW_EFFICIENCY_HIGH_DELTA") { reason = "HighDeltaLowBodyProgress"; return delta >= 120.0 && body < 0.25; }
    if (id == "SHORT_ABSORPTION_AGAINST") { reason = "BuyAbsorptionAgainstShort"; return side < 0 && src.NativeFootprint != null && src.NativeFootprint.AbsorptionSide > 0 && src.NativeFootprint.AbsorptionScore >= 60.0; }
    // Only the exact families VWAP_L1 and VWAP_U1 trigger this veto.
    if (id == "BROAD_VWAP_BAND") { reason = "VWAPBandNotExactVWAP"; string fam = V304EdgeFamily(a != null ? (a.EdgeTag ?? "NO_EDGE") : "NO_EDGE"); return fam == "VWAP_L1" || fam == "VWAP_U1"; }
    if (id == "LATE_CHASE_PROXY") { reason = "EntryAfterLargeBarProgress"; return (side > 0 && src.Close > src.Open && (src.Close - src.Low) / TickSize > 45.0) || (side < 0 && src.Close < src.Open && (src.High - src.Close) / TickSize > 45.0); }
    reason = "Unknown";
    return false;
}

private string V311VetoClass(string id)
{
    // The first matching substring wins. AGAINST_HTF15 maps to REGIME, LATE_CHASE_PROXY to TIMING,
    // and MID_AIR or OVEREXTENDED_FROM_EDGE to QUALITY.
    if (id.IndexOf("HTF", StringComparison.Ordinal) >= 0) return "REGIME_VETO";
    if (id.IndexOf("VWAP", StringComparison.Ordinal) >= 0) return "LOCATION_VETO";
    if (id.IndexOf("EFFICIENCY", StringComparison.Ordinal) >= 0) return "FLOW_VETO";
    if (id.IndexOf("LATE", StringComparison.Ordinal) >= 0) return "TIMING_VETO";
    return "QUALITY_VETO";
}

private string V311DayType(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a)
{
    // The day-type rules use a 30-bar lookback, and the NY_OPEN rules are checked before the
    // general ones.
    double range = V311SessionRangeTicks(src, 30);
    double cvdShift = V311CvdShift(src, 30);
    string phase = V304SessionPhase(src.Time);
    double edge = V304EdgeDistanceTicks(src, a);
    if (phase == "NY_OPEN" && range >= 90.0 && Math.Abs(cvdShift) >= 250.0) return "OPEN_DRIVE";
    if (phase == "NY_OPEN" && Math.Abs(edge) <= 10.0 && Math.Abs(cvdShift) >= 150.0) return "OPEN_TEST_DRIVE";
    // For example, outside NY_OPEN a range of 40 with a CVD shift of 100 gives BALANCED_ROTATION.
    if (range <= 45.0 && Math.Abs(cvdShift) <= 150.0) return "BALANCED_ROTATION";
    if (range >= 120.0 && Math.Abs(cvdShift) >= 300.0) return "TREND_OR_RANGE_EXTENSION";
    if (Math.Abs(edge) <= 8.0) return "EDGE_REACTION_DAY";
    return "MIXED_DAY";
}

private double V311SessionRangeTicks(BarOfSnapshot src, int lookback)
{
    double hi = src.High;
    double lo = src.Low;
    // Offset 0 includes the bar itself. Only bars in the same session phase widen the range, and
    // missing indexes are not replaced by older bars.
    for (int off = 0; off < lookback; off++)
    {
        BarOfSnapshot p;
        if (snapshots != null && snapshots.TryGetValue(src.BarIndex - off, out p) && p != null && V304SessionPhase(p.Time) == V304SessionPhase(src.Time))
        {
            hi = Math.Max(hi, p.High);
            lo = Math.Min(lo, p.Low);
        }
    }
    return (hi - lo) / TickSize;
}

private double V311DistanceFromPocProxyTicks(BarOfSnapshot src)
{
    // When PocKey is 0, the close stands in for the POC, so the distance is 0.
    double poc = src.PocKey == 0 ? src.Close : KeyToPrice(src.PocKey);
    return Math.Abs(src.Close - poc) / TickSize;
}

private string V311OpenContext(BarOfSnapshot src)
{
    double range15 = V311SessionRangeTicks(src, 15);
    // For example, a 15-bar same-phase range of 30 ticks gives OPEN_MIXED.
    if (range15 >= 80.0) return "OPEN_EXPANSION";
    if (range15 <= 25.0) return "OPEN_BALANCE";
    return "OPEN_MIXED";
}

private double V311CvdShift(BarOfSnapshot src, int lookback)
{
    double prior = double.NaN;
    double current = src.CumulativeDelta;
    // The search runs from the oldest offset inward and stops at the first bar found. If none is
    // found, the shift is 0.
    for (int off = lookback; off >= 1; off--)
    {
        BarOfSnapshot p;
        if (snapshots != null && snapshots.TryGetValue(src.BarIndex - off, out p) && p != null)
        {
            prior = p.CumulativeDelta;
            break;
        }
    }
    return double.IsNaN(prior) ? 0.0 : current - prior;
}

private string V311CvdSlopeClass(BarOfSnapshot src, int lookback)
{
    double shift = V311CvdShift(src, lookback);
    // For example, a shift of 250 gives CVD_UP and -150 gives CVD_FLAT.
    if (shift >= 200.0) return "CVD_UP";
    if (shift <= -200.0) return "CVD_DOWN";
    return "CVD_FLAT";
}

private string V311ValueMigrationClass(BarOfSnapshot src, V221DecisionAudit a)
{
    // Families are matched exactly, so names such as VWAP_L1 fall to NO_VALUE_NODE.
    string fam = V304EdgeFamily(a != null ? (a.EdgeTag ?? "NO_EDGE") : "NO_EDGE");
    if (fam == "POC") return "POC_MAGNET";
    if (fam == "VAH" || fam == "VAL") return "VALUE_AREA_EDGE";
    if (fam == "VWAP") return "VWAP_CENTER";
    if (fam == "HVN" || fam == "LVN") return "VOLUME_NODE";
    return "NO_VALUE_NODE";
}
    }
}
