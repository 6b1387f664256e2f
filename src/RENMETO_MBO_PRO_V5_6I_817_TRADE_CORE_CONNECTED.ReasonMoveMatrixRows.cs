/*
 * Builds per-bar research rows for several matrix writers: context regime, path destination,
 * sequence window, decision point with entry candidates and move-origin windows, future truth
 * labels, control samples and event DNA. Each row writer returns early when its writer or the bar
 * snapshot is null. Every row opens with the schema version, the run id and three bar or time
 * columns, and closes with a constant tag saying whether the row is causal or uses future bars.
 * V225WriteRow then receives the row, that matrix's header count and its name, and the matrix's
 * row counter is incremented. V304WriteDecisionAndEntrySeed drives the entry-candidate and
 * move-origin writers once per side under a shared decision id. The tape helpers prefer the bar's
 * NativeTape values and fall back to the feature snapshot.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
    #region V5.60A reason/move matrix research rows

    /// <summary>
    /// Side comes from the audit's Htf15Side, or 0 without an audit. The three flags are aligned,
    /// opposed and neutral. Example: side 1 with Delta -40 gives false, true, false. With side 1
    /// and Delta 0 all three are false, because Math.Sign(0) matches neither sign and the opposed
    /// flag also needs a non-zero delta.
    /// </summary>
    private void V304WriteContextRegimeMatrix(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V221DecisionAudit a)
    {
        if(v304ContextRegimeMatrixWriter == null || snap == null) return;
        int side = a == null ? 0 : a.Htf15Side;
        // The session phase is recomputed from the bar time when there is no audit or the audit's
        // TimePhase is null.
        string phase = a == null ? V304SessionPhase(snap.Time) : (a.TimePhase ?? V304SessionPhase(snap.Time));
        string regime = V304Regime(a, f);
        string srcQ = f == null ? "Q0_UNAVAILABLE" : (f.SourceQuality ?? "Q0_UNAVAILABLE");
        var row = new List<string>();
        row.Add(V225ResearchSchemaVersion);
        row.Add(v225ResearchRunId);
        row.Add(V225I(snap.BarIndex)); row.Add(V225T(snap.Time)); row.Add(V225D(snap.Time));
        row.Add(phase);
        row.Add(V225I(side));
        row.Add(V225F(a == null ? 0.0 : a.Htf15Score));
        row.Add(V225B(side != 0 && Math.Sign(side) == Math.Sign(snap.Delta)));
        row.Add(V225B(side != 0 && Math.Sign(side) != Math.Sign(snap.Delta) && snap.Delta != 0));
        row.Add(V225B(side == 0));
        row.Add(regime);
        row.Add(V304AuctionTag(f));
        row.Add("NA"); // trend_slope_bucket
        row.Add("NA"); // vwap_distance_bucket
        row.Add("NA"); // atr_vol_bucket
        // The bar range is measured in ticks, and only a range strictly over 80 counts as high
        // volatility. Example: High-Low of 25.0 with TickSize 0.25 is 100 ticks, giving HIGH_VOL;
        // exactly 80 ticks stays NORMAL_VOL.
        row.Add(((snap.High - snap.Low) / TickSize) > 80.0 ? "HIGH_VOL" : "NORMAL_VOL");
        // Buy plus Sell must be strictly above 1000 to be tagged HIGH_VOLUME.
        row.Add((snap.Buy + snap.Sell) > 1000.0 ? "HIGH_VOLUME" : "NORMAL_VOLUME");
        row.Add(srcQ);
        row.Add("CAUSAL_CONTEXT_REGIME");
        V225WriteRow(v304ContextRegimeMatrixWriter, row, v304ContextRegimeMatrixHeaderCount, "V311_CONTEXT_REGIME_MATRIX");
        v304ContextRegimeMatrixRows++;
    }

    /// <summary>
    /// Room above and below comes from V304ForwardRoomProxy called with +1 and -1. Each direction
    /// is compared against the same three thresholds: V410BtMinLots, a fixed 30.0 and
    /// V354ChallengeMinForce.
    /// </summary>
    private void V304WritePathDestinationMatrix(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V221DecisionAudit a)
    {
        if(v304PathDestinationMatrixWriter == null || snap == null) return;
        double edgeTicks = V304EdgeDistanceTicks(snap, a);
        double roomUp = V304ForwardRoomProxy(snap, 1);
        double roomDown = V304ForwardRoomProxy(snap, -1);
        var row = new List<string>();
        row.Add(V225ResearchSchemaVersion);
        row.Add(v225ResearchRunId);
        row.Add(V225I(snap.BarIndex)); row.Add(V225T(snap.Time)); row.Add(V225D(snap.Time));
        row.Add(V225B(roomUp >= V410BtMinLots));
        row.Add(V225B(roomUp >= 30.0));
        row.Add(V225B(roomUp >= V354ChallengeMinForce));
        row.Add(V225B(roomDown >= V410BtMinLots));
        row.Add(V225B(roomDown >= 30.0));
        row.Add(V225B(roomDown >= V354ChallengeMinForce));
        row.Add("EDGE_OR_RANGE_HIGH");
        row.Add("EDGE_OR_RANGE_LOW");
        row.Add(V225F(roomUp)); row.Add(V225F(roomDown));
        // The same room values are written a second time into the next two columns.
        row.Add(V225F(roomUp)); row.Add(V225F(roomDown));
        // A trap risk is flagged only when the edge is within 5 ticks and the bar delta runs
        // against that side. Negative delta marks long-trap risk and positive delta marks
        // short-trap risk, so a zero delta yields NONE for both.
        row.Add((edgeTicks <= 5.0 && snap.Delta < 0.0) ? "LONG_TRAP_RISK" : "NONE");
        row.Add((edgeTicks <= 5.0 && snap.Delta > 0.0) ? "SHORT_TRAP_RISK" : "NONE");
        // Chop needs both a small net delta (under 25) and an edge more than 25 ticks away;
        // otherwise LOW.
        row.Add((Math.Abs(snap.Delta) < 25.0 && edgeTicks > 25.0) ? "CHOP_RISK" : "LOW");
        row.Add("CAUSAL_PATH_DESTINATION_PROXY");
        V225WriteRow(v304PathDestinationMatrixWriter, row, v304PathDestinationMatrixHeaderCount, "V311_PATH_DESTINATION_MATRIX");
        v304PathDestinationMatrixRows++;
    }

    /// <summary>
    /// Aggregates the last windowBars bars ending at snap. Example: BarIndex 7 with windowBars 5
    /// scans bars 3..7, while BarIndex 2 scans 0..2 because the start is clamped at zero.
    /// </summary>
    private void V304WriteSequenceWindowMatrix(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V221DecisionAudit a, int windowBars)
    {
        if(v304SequenceWindowMatrixWriter == null || snap == null || snapshots == null) return;
        double netDelta = 0.0, totalShares = 0.0, firstOpen = double.NaN;
        double lastClose = snap.Close;
        bool sweep=false, absR=false, fpf=false, tape=false, stacked=false, bt=false, cvd=false;
        for(int i=Math.Max(0, snap.BarIndex - windowBars + 1); i<=snap.BarIndex; i++)
        {
            // Bars missing from snapshots are skipped, so firstOpen is the open of the earliest
            // bar actually found in the window.
            BarOfSnapshot s; if(!snapshots.TryGetValue(i, out s) || s == null) continue;
            if(double.IsNaN(firstOpen)) firstOpen = s.Open;
            netDelta += s.Delta;
            // Negative Buy+Sell sums are clamped to zero and do not reduce the total.
            totalShares += Math.Max(0.0, s.Buy + s.Sell);
            // Feature and audit lookups are made per bar and independently of each other, so
            // either can add flags while the other is absent.
            V238ResearchFeatureSnapshot fi = null; v238FeatureByBar.TryGetValue(i, out fi);
            if(fi != null)
            {
                if(fi.SweepSide != 0) sweep = true;
                if(fi.V294ExtremeFailureSide != 0) fpf = true;
                if(fi.V294TapeHandoffSide != 0 || fi.V294TapeSequenceSide != 0) tape = true;
                if(fi.V294StackedImbalanceSide != 0) stacked = true;
                if((fi.EventStack ?? "").Contains("CVD")) cvd = true;
            }
            V221DecisionAudit ai = null; v221DecisionAuditByBar.TryGetValue(i, out ai);
            if(ai != null)
            {
                if(ai.AbsorptionTrigger) absR = true;
                if(ai.BigTradeTrigger) bt = true;
            }
        }
        // Movement is measured in ticks from the first found open to the current close. It stays 0
        // when no window bar was found.
        double moved = double.IsNaN(firstOpen) ? 0.0 : (lastClose - firstOpen) / TickSize;
        // This is ticks moved per unit of net delta. Any net delta under 1 in magnitude gives 0
        // instead of dividing by it. Example: 12 ticks against a net delta of -300 gives 0.04.
        double absorptionQ = Math.Abs(netDelta) < 1.0 ? 0.0 : Math.Abs(moved) / Math.Abs(netDelta);
        // Flags are concatenated in a fixed order, each followed by '+'. Example: sweep and big
        // trade give "SWP+BT+", which the trim turns into "SWP+BT".
        string tag = (sweep ? "SWP+" : "") + (absR ? "ABS+" : "") + (fpf ? "FPF+" : "") + (tape ? "TAPE+" : "") + (stacked ? "STK+" : "") + (bt ? "BT+" : "") + (cvd ? "CVD+" : "");
        if(string.IsNullOrEmpty(tag)) tag = "SEQ_NONE";
        else tag = tag.TrimEnd('+');
        var row = new List<string>();
        row.Add(V225ResearchSchemaVersion);
        row.Add(v225ResearchRunId);
        row.Add(V225I(snap.BarIndex)); row.Add(V225T(snap.Time)); row.Add(V225D(snap.Time));
        row.Add(V225I(windowBars));
        row.Add(V225B(sweep)); row.Add(V225B(false));
        row.Add(V225B(absR));
        // Flags a window whose net delta magnitude reaches at least 100.
        row.Add(V225B(Math.Abs(netDelta) >= 100.0));
        row.Add(V225B(fpf)); row.Add(V225B(tape)); row.Add(V225B(stacked)); row.Add(V225B(bt)); row.Add(V225B(cvd));
        row.Add(V225F(netDelta));
        row.Add(V225F(totalShares));
        row.Add(V225F(moved));
        row.Add(V225F(absorptionQ));
        row.Add(tag);
        row.Add("CAUSAL_SEQUENCE_WINDOW");
        V225WriteRow(v304SequenceWindowMatrixWriter, row, v304SequenceWindowMatrixHeaderCount, "V311_SEQUENCE_WINDOW_MATRIX");
        v304SequenceWindowMatrixRows++;
    }

    /// <summary>
    /// Nothing is written when V304DecisionPointType returns "NONE". Otherwise the loop runs for
    /// side -1 and then +1 (side += 2), so each decision point yields one short pass and one long
    /// pass.
    /// </summary>
    private void V304WriteDecisionAndEntrySeed(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V221DecisionAudit a)
    {
        if(snap == null) return;
        string dpType = V304DecisionPointType(snap, f, a);
        if(dpType == "NONE") return;
        string edge = a == null ? "NO_EDGE" : (a.EdgeTag ?? "NO_EDGE");
        string evStack = f == null ? "NONE" : (f.EventStack ?? "NONE");
        string seqDna = V304SequenceDna(snap, 5);
        string dna = dpType + "|" + edge + "|" + evStack;
        double edgeTicks = V304EdgeDistanceTicks(snap, a);
        double quality = V304QualityScore(f, a, edgeTicks);
        string models = V304SuggestedEntryModels(dpType, f, a);
        for(int side = -1; side <= 1; side += 2)
        {
            // Example id: bar 512, long side, type X gives "DP512_L_X". The same id links the
            // decision row, its entry candidates and its move-origin row.
            string dpId = "DP" + snap.BarIndex.ToString() + "_" + (side > 0 ? "L" : "S") + "_" + dpType;
            if(v304DecisionPointMatrixWriter != null)
            {
                var row = new List<string>();
                row.Add(V225ResearchSchemaVersion);
                row.Add(v225ResearchRunId);
                row.Add(dpId);
                row.Add(V225I(snap.BarIndex)); row.Add(V225T(snap.Time)); row.Add(V225D(snap.Time));
                row.Add(dpType);
                row.Add(V225I(side));
                row.Add(dna);
                row.Add("NONE");
                row.Add(edge);
                row.Add(evStack);
                row.Add(a == null ? "STRUCT_NA" : (a.StructureState ?? "STRUCT_NA"));
                row.Add(seqDna);
                row.Add(V225F(quality));
                // The second score column is the complement of quality on a 0..100 scale.
                row.Add(V225F(100.0 - quality));
                row.Add(V225F(edgeTicks));
                row.Add(V225F(30.0));
                row.Add(models);
                row.Add(V304ControlMatchKey(snap, f, a, dpType, side));
                row.Add("CAUSAL_DECISION_POINT_NO_FUTURE");
                V225WriteRow(v304DecisionPointMatrixWriter, row, v304DecisionPointMatrixHeaderCount, "V311_DECISION_POINT_MATRIX");
                v304DecisionPointMatrixRows++;
            }
            // These two calls sit outside the writer null check, so entry candidates and
            // move-origin rows are still attempted when the decision-point writer is null.
            V304WriteEntryCandidates(dpId, snap, f, a, side, models);
            V304WriteMoveOriginWindow(dpId, snap, f, a, side, dpType, models);
        }
    }

    /// <summary>
    /// Writes one row per model in a '+'-separated list, and empty pieces are dropped. A null list
    /// becomes a single NEXT_OPEN model. Example: "A+B" gives two rows for the same decision id and
    /// side.
    /// </summary>
    private void V304WriteEntryCandidates(string decisionId, BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V221DecisionAudit a, int side, string modelList)
    {
        if(v304EntryCandidateMatrixWriter == null || snap == null) return;
        string[] models = (modelList ?? "NEXT_OPEN").Split(new char[]{'+'}, StringSplitOptions.RemoveEmptyEntries);
        for(int i=0;i<models.Length;i++)
        {
            // A whitespace-only piece is treated as NEXT_OPEN, and any other piece is trimmed
            // before use.
            string entryModel = string.IsNullOrWhiteSpace(models[i]) ? "NEXT_OPEN" : models[i].Trim();
            // The entry price is the decision bar's close for every model. The next column pair
            // records the decision bar and the following bar index.
            double entryPrice = snap.Close;
            var row = new List<string>();
            row.Add(V225ResearchSchemaVersion);
            row.Add(v225ResearchRunId);
            row.Add(decisionId);
            row.Add(V225I(snap.BarIndex)); row.Add(V225T(snap.Time)); row.Add(V225D(snap.Time));
            row.Add(entryModel);
            row.Add(V225I(side));
            row.Add(V225I(snap.BarIndex));
            row.Add(V225I(snap.BarIndex + 1));
            row.Add(V225F(entryPrice));
            row.Add(V225I(30)); row.Add(V225I(60)); row.Add(V225I(120));
            row.Add(V225B(true));
            row.Add(entryModel + "_SEED");
            row.Add(V225I(1));
            row.Add(V225F(V304EdgeDistanceTicks(snap, a)));
            // Flags models whose name contains RESPONSE or RECLAIM. The check is case-sensitive.
            row.Add(V225B(entryModel.Contains("RESPONSE") || entryModel.Contains("RECLAIM")));
            row.Add("ENTRY_SEED_ONLY_TRUTH_IN_SEPARATE_MATRIX");
            V225WriteRow(v304EntryCandidateMatrixWriter, row, v304EntryCandidateMatrixHeaderCount, "V311_ENTRY_CANDIDATE_MATRIX");
            v304EntryCandidateMatrixRows++;
        }
    }

    private void V304WriteTruthLabels(BarOfSnapshot src, int side)
    {
        if(v304TruthLabelMatrixWriter == null || src == null || snapshots == null) return;
        // V304EvaluateTruth reads bars after src, so these labels depend on the future. The 120
        // passed here is also written to the row as a column.
        V304TruthResult tr = V304EvaluateTruth(src, side, 120, 30, 60);
        var row = new List<string>();
        row.Add(V225ResearchSchemaVersion);
        row.Add(v225ResearchRunId);
        row.Add(V225I(src.BarIndex)); row.Add(V225T(src.Time)); row.Add(V225D(src.Time));
        row.Add(V225I(side));
        row.Add(V225F(src.Close));
        row.Add(V225I(120));
        row.Add(V225F(tr.Mfe5)); row.Add(V225F(tr.Mae5));
        row.Add(V225F(tr.Mfe10)); row.Add(V225F(tr.Mae10));
        row.Add(V225F(tr.Mfe20)); row.Add(V225F(tr.Mae20));
        row.Add(V225F(tr.Mfe60)); row.Add(V225F(tr.Mae60));
        row.Add(V225F(tr.Mfe120)); row.Add(V225F(tr.Mae120));
        row.Add(V225B(tr.Mfe120 >= V410BtMinLots));
        row.Add(V225B(tr.Mfe120 >= 30.0));
        row.Add(V225B(tr.Mfe120 >= V354ChallengeMinForce));
        row.Add(V225B(tr.Mfe120 >= 120.0));
        // These combined labels pair a favourable-excursion floor with an adverse-excursion
        // ceiling or floor, using the 30- and 60-bucket fields of the truth result.
        row.Add(V225B(tr.Mfe30 >= 30.0 && tr.Mae30 <= 15.0));
        row.Add(V225B(tr.Mfe60 >= V354ChallengeMinForce && tr.Mae60 <= 30.0));
        row.Add(V225B(tr.Mfe60 >= 30.0 && tr.Mae60 >= 30.0));
        row.Add(V225B(tr.Outcome == "TP"));
        // Any outcome beginning with "SL" counts here, not only the exact "SL" string.
        row.Add(V225B(tr.Outcome.StartsWith("SL", StringComparison.Ordinal)));
        row.Add(tr.Outcome);
        row.Add(V225I(tr.OutcomeBar));
        row.Add(V225I(tr.TimeToTP)); row.Add(V225I(tr.TimeToSL));
        row.Add(V225F(tr.StressR));
        row.Add("FUTURE_TRUTH_RESEARCH_ONLY_NOT_CAUSAL_FEATURE");
        V225WriteRow(v304TruthLabelMatrixWriter, row, v304TruthLabelMatrixHeaderCount, "V311_TRUTH_LABEL_MATRIX");
        v304TruthLabelMatrixRows++;
    }

    /// <summary>
    /// Records the causal context around a decision point. Sequence DNA is taken over 3, 5, 10 and
    /// 20 bars so several window lengths can be compared side by side.
    /// </summary>
    private void V304WriteMoveOriginWindow(string id, BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V221DecisionAudit a, int side, string dpType, string models)
    {
        if(v304MoveOriginWindowMatrixWriter == null || snap == null) return;
        string edge = a == null ? "NO_EDGE" : (a.EdgeTag ?? "NO_EDGE");
        var row = new List<string>();
        row.Add(V225ResearchSchemaVersion);
        row.Add(v225ResearchRunId);
        row.Add(id);
        row.Add(V225I(snap.BarIndex)); row.Add(V225T(snap.Time)); row.Add(V225D(snap.Time));
        row.Add(V225I(side));
        row.Add(dpType);
        row.Add(edge);
        row.Add(V304EdgeState(a));
        row.Add(V304SessionPhase(snap.Time));
        row.Add(V304Regime(a, f));
        row.Add(V304SequenceDna(snap, 3));
        row.Add(V304SequenceDna(snap, 5));
        row.Add(V304SequenceDna(snap, 10));
        row.Add(V304SequenceDna(snap, 20));
        row.Add(f == null ? "NONE" : (f.EventStack ?? "NONE"));
        row.Add(V304MicroCauseStack(f));
        row.Add(models);
        row.Add("MOVE_ORIGIN_SEED_CAUSAL_WINDOW");
        V225WriteRow(v304MoveOriginWindowMatrixWriter, row, v304MoveOriginWindowMatrixHeaderCount, "V311_MOVE_ORIGIN_WINDOW_MATRIX");
        v304MoveOriginWindowMatrixRows++;
    }

    private void V304WriteControlSample(string id, BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V221DecisionAudit a, int side, string dpType)
    {
        if(v304ControlSampleMatrixWriter == null || snap == null) return;
        // This truth evaluation also reads future bars. The 60-bucket excursion decides the move
        // label, so a row is a positive seed only when Mfe60 reaches V354ChallengeMinForce.
        V304TruthResult tr = V304EvaluateTruth(snap, side, 60, 30, 60);
        string edge = a == null ? "NO_EDGE" : (a.EdgeTag ?? "NO_EDGE");
        string edgeFamily = V304EdgeFamily(edge);
        string distBucket = V304DistanceBucket(V304EdgeDistanceTicks(snap, a));
        string moveLabel = tr.Mfe60 >= V354ChallengeMinForce ? "POSITIVE_MOVE_SEED" : "CONTROL_NO_60_MOVE";
        var row = new List<string>();
        row.Add(V225ResearchSchemaVersion);
        row.Add(v225ResearchRunId);
        row.Add(id);
        row.Add(V225I(snap.BarIndex)); row.Add(V225T(snap.Time)); row.Add(V225D(snap.Time));
        row.Add(V304ControlMatchKey(snap, f, a, dpType, side));
        row.Add(V225I(side));
        row.Add(V304SessionPhase(snap.Time));
        row.Add(V304Regime(a, f));
        row.Add(edgeFamily);
        row.Add(V304EdgeState(a));
        row.Add(distBucket);
        row.Add(dpType);
        row.Add(V225B(tr.Mfe60 >= V354ChallengeMinForce));
        row.Add(V225B(tr.Mfe120 >= 120.0));
        row.Add(moveLabel);
        row.Add("CONTROL_SAMPLE_USES_FUTURE_LABEL_ONLY");
        V225WriteRow(v304ControlSampleMatrixWriter, row, v304ControlSampleMatrixHeaderCount, "V311_CONTROL_SAMPLE_MATRIX");
        v304ControlSampleMatrixRows++;
    }


    /// <summary>
    /// Each event side is taken from the feature snapshot or the audit. Absorption and big-trade
    /// sides count only when their trigger flag is set, otherwise they are 0.
    /// </summary>
    private void V304BWriteEventDnaMatrix(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V221DecisionAudit a)
    {
        if(v304bEventDnaMatrixWriter == null || snap == null) return;
        int sweep = f == null ? 0 : f.SweepSide;
        int rej = f == null ? 0 : f.RejectionSide;
        int abs = (a != null && a.AbsorptionTrigger) ? a.AbsorptionSide : 0;
        int bt = (a != null && a.BigTradeTrigger) ? a.BigTradeEventSide : 0;
        // A delta burst needs an absolute delta of at least max(50, volume × V354ImpactWeight).
        // Example: Buy 600, Sell 400 and weight 0.1 give a threshold of max(50, 100) = 100, so a
        // delta of 150 gives 1.
        int db = Math.Abs(snap.Delta) >= Math.Max(50.0, (snap.Buy + snap.Sell) * V354ImpactWeight) ? (snap.Delta > 0.0 ? 1 : -1) : 0;
        int fp = f == null ? 0 : f.V294ExtremeFailureSide;
        int stk = f == null ? 0 : f.V294StackedImbalanceSide;
        int tape = f == null ? 0 : f.V294TapeSequenceSide;
        int tapeHandoff = f == null ? 0 : f.V294TapeHandoffSide;
        // CVD matching here ignores case, while the sequence-window scan uses a case-sensitive
        // Contains.
        bool cvd = f != null && (f.EventStack ?? "").IndexOf("CVD", StringComparison.OrdinalIgnoreCase) >= 0;
        string dna = V304BEventDna(sweep, rej, abs, bt, db, fp, stk, tape, tapeHandoff, cvd);
        string srcQ = f == null ? "Q0_UNAVAILABLE" : (f.SourceQuality ?? "Q0_UNAVAILABLE");
        string dpType = V304DecisionPointType(snap, f, a);
        var row = new List<string>();
        row.Add(V225ResearchSchemaVersion);
        row.Add(v225ResearchRunId);
        row.Add(V225I(snap.BarIndex)); row.Add(V225T(snap.Time)); row.Add(V225D(snap.Time));
        row.Add(V225I(sweep));
        row.Add(V225I(rej));
        row.Add(V225I(abs));
        row.Add(V225I(bt));
        row.Add(V225I(db));
        row.Add(V225I(fp));
        row.Add(V225I(stk));
        row.Add(V225I(tape));
        row.Add(V225I(tapeHandoff));
        row.Add(V225B(cvd));
        row.Add(dna);
        row.Add(V304MicroCauseStack(f));
        row.Add(srcQ);
        row.Add(dpType);
        row.Add("CAUSAL_EVENT_DNA_NO_FUTURE");
        V225WriteRow(v304bEventDnaMatrixWriter, row, v304bEventDnaMatrixHeaderCount, "V311_EVENT_DNA_MATRIX");
        v304bEventDnaMatrixRows++;
    }

    /// <summary>
    /// Builds a '+'-joined code in fixed order, with suffix B for a positive side and S for a
    /// negative one. Example: sweep -1, big trade 1 and cvd give "SWPS+BTB+CVD"; no events give
    /// "EV_NONE".
    /// </summary>
    private string V304BEventDna(int sweep, int rej, int abs, int bt, int db, int fp, int stk, int tape, int tapeHandoff, bool cvd)
    {
        List<string> parts = new List<string>();
        if(sweep != 0) parts.Add("SWP" + (sweep > 0 ? "B" : "S"));
        if(rej != 0) parts.Add("REJ" + (rej > 0 ? "B" : "S"));
        if(abs != 0) parts.Add("ABS" + (abs > 0 ? "B" : "S"));
        if(bt != 0) parts.Add("BT" + (bt > 0 ? "B" : "S"));
        if(db != 0) parts.Add("DB" + (db > 0 ? "B" : "S"));
        if(fp != 0) parts.Add("FPF" + (fp > 0 ? "B" : "S"));
        if(stk != 0) parts.Add("STK" + (stk > 0 ? "B" : "S"));
        if(tape != 0) parts.Add("TSEQ" + (tape > 0 ? "B" : "S"));
        if(tapeHandoff != 0) parts.Add("THAND" + (tapeHandoff > 0 ? "B" : "S"));
        if(cvd) parts.Add("CVD");
        return parts.Count == 0 ? "EV_NONE" : string.Join("+", parts.ToArray());
    }

    #endregion


        #region Native TapeSequence / FP-Tape-Handoff helper (V5.68A)

        /// <summary>
        /// A non-zero native tape side wins; otherwise the feature snapshot's handoff side is used,
        /// and the result is 0 when both are zero.
        /// </summary>
        private int V311NativeTapeHandoffSide(BarOfSnapshot src, V238ResearchFeatureSnapshot f)
        {
            if(src != null && src.NativeTape != null && src.NativeTape.HandoffSide != 0) return src.NativeTape.HandoffSide;
            if(f != null && f.V294TapeHandoffSide != 0) return f.V294TapeHandoffSide;
            return 0;
        }

        /// <summary>
        /// A native score counts only when its magnitude exceeds 1e-6. The fallback uses the
        /// feature's sequence score floored at 1 whenever a handoff side exists, so a detected
        /// handoff never reports a zero score.
        /// </summary>
        private double V311NativeTapeHandoffScore(BarOfSnapshot src, V238ResearchFeatureSnapshot f)
        {
            if(src != null && src.NativeTape != null && Math.Abs(src.NativeTape.HandoffScore) > 1e-6) return src.NativeTape.HandoffScore;
            if(f != null && f.V294TapeHandoffSide != 0) return Math.Max(1.0, f.V294TapeSequenceScore);
            return 0.0;
        }

        private int V311NativeTapeSequenceSide(BarOfSnapshot src, V238ResearchFeatureSnapshot f)
        {
            if(src != null && src.NativeTape != null && src.NativeTape.SequenceSide != 0) return src.NativeTape.SequenceSide;
            if(f != null && f.V294TapeSequenceSide != 0) return f.V294TapeSequenceSide;
            return 0;
        }

        /// <summary>
        /// Follows the same precedence as the handoff score, with the fallback gated on the
        /// feature's sequence side instead.
        /// </summary>
        private double V311NativeTapeSequenceScore(BarOfSnapshot src, V238ResearchFeatureSnapshot f)
        {
            if(src != null && src.NativeTape != null && Math.Abs(src.NativeTape.SequenceScore) > 1e-6) return src.NativeTape.SequenceScore;
            if(f != null && f.V294TapeSequenceSide != 0) return Math.Max(1.0, f.V294TapeSequenceScore);
            return 0.0;
        }

        /// <summary>
        /// The model name is upper-cased, and the first matching substring wins, in the order
        /// checked. Example: "sweep_reclaim_observe" maps to SWEEP_RECLAIM_ENTRY. Unmatched names
        /// lose the _CAUSAL_SHADOW and _OBSERVE suffixes, so "ABC_CAUSAL_SHADOW" becomes "ABC" and
        /// "_OBSERVE" becomes MODEL_NA.
        /// </summary>
        private string V311ParityFamily(string model)
        {
            string m = (model ?? "MODEL_NA").ToUpperInvariant();
            if(m.Contains("FAILED_RESPONSE")) return "FAILED_RESPONSE_RECLAIM";
            if(m.Contains("FP_TAPE") || m.Contains("TAPE_HANDOFF")) return "FP_TAPE_HANDOFF_RECLAIM";
            if(m.Contains("LAUNCH")) return "LAUNCH_PULLBACK_1BAR";
            if(m.Contains("SWEEP_RECLAIM")) return "SWEEP_RECLAIM_ENTRY";
            if(m.Contains("IB_FAIL")) return "IB_FAIL_RECLAIM_NEXT_OPEN";
            if(m.Contains("DP_CONTEXT")) return "DP_CONTEXT_ALLOWLIST";
            m = m.Replace("_CAUSAL_SHADOW", "");
            m = m.Replace("_OBSERVE", "");
            return m.Length == 0 ? "MODEL_NA" : m;
        }
        #endregion

    }
}
