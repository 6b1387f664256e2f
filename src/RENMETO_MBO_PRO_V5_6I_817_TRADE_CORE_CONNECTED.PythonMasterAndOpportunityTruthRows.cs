/*
 * Builds research rows of formatted strings from a bar snapshot, an optional feature snapshot `f`
 * and an optional decision audit `a`, and hands them to matrix writers through V225WriteRow. The
 * master and entry-outcome writers export both directions by looping sign over -1 and +1. They
 * attach forward-looking truth results: MFE/MAE, outcome and time-to-target.
 * V311WriteOpportunityEpisodeKernelRows drives the per-bar opportunity path through other research
 * writers, then one side method for long and one for short. That side method computes shared
 * context once and passes it to the edge-reaction, causal, timing, stop, veto and replay writers.
 * Each writer call is followed by an increment of its own row counter, and
 * V313ResearchUsableComplete reads shared health counters and bar and day totals.
 */
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.Data;
using SharpDX;
using SharpDX.Direct2D1;
using AKRect = System.Windows.Rect;
using DxSolidColorBrush = SharpDX.Direct2D1.SolidColorBrush;
using DxRectangleF = SharpDX.RectangleF;
using MediaColor = System.Windows.Media.Color;
using MediaFontFamily = System.Windows.Media.FontFamily;
using SharpDX.Mathematics.Interop;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Emits one master-matrix row per direction, so each call writes two rows. Null `f` or `a`
        /// never stops the row; each dependent column falls back to a fixed placeholder such as
        /// "NO_EDGE", "Q0_UNAVAILABLE", NaN or 0.
        /// </summary>
        private void V304BWritePythonMasterRows(
            BarOfSnapshot src,
            V238ResearchFeatureSnapshot f,
            V221DecisionAudit a,
            string dpType)
        {
            // Both the writer and the snapshot are required; the feature snapshot and audit may be
            // null.
            if (v304bPythonMasterMatrixWriter == null || src == null)
                return;

            // sign takes -1 then +1; the step of 2 skips zero, so no neutral row is written.
            for (int sign = -1; sign <= 1; sign += 2)
            {
                // Truth is evaluated from the snapshot itself with the 120, 30, 60 arguments that
                // the opportunity side rows pass to V304EvaluateTruthFromEntry. The row later
                // flags Mfe120 against 30, V354ChallengeMinForce and 120.
                V304TruthResult t = V304EvaluateTruth(src, sign, 120, 30, 60);
                // Price range floored at one tick so the tick count below is never zero. For
                // example, High = Low = 100.50 with TickSize 0.25 gives 0.25, which exports as 1
                // tick.
                double rangeTicks  = Math.Max(TickSize, src.High - src.Low);
                // Body size in price units, divided by TickSize only when written to the row.
                double bodyTicks   = Math.Abs(src.Close - src.Open);
                string edgeTag     = a != null ? (a.EdgeTag ?? "NO_EDGE") : "NO_EDGE";
                string family      = V304EdgeFamily(edgeTag);
                string tf          = V304EdgeTimeframe(edgeTag);
                double edgeDist    = V304EdgeDistanceTicks(src, a);
                string sourceQ     = f != null ? (f.SourceQuality ?? "Q0_UNAVAILABLE") : "Q0_UNAVAILABLE";
                bool aggressionFailure = f != null && f.SweepSide != 0;
                bool rejectionProof    = f != null && f.RejectionSide != 0;
                bool footprintAbs      = a != null && a.AbsorptionTrigger;
                bool bigMarketImpact   = a != null && a.BigTradeTrigger;
                // Delta must reach the larger of 50 and total volume times V354ImpactWeight. With
                // Buy 120, Sell 80 and a weight of 0.2, the volume term is 40, so the floor of 50
                // applies. With volume 1000 the same weight needs |Delta| of at least 200.
                bool condensedAggression = Math.Abs(src.Delta) >= Math.Max(50.0, (src.Buy + src.Sell) * V354ImpactWeight);
                // The eight booleans here are exported as flags near the row's end. Each is false
                // when its source object is null.
                bool extremeFlush      = f != null && f.V294ExtremeFailureSide != 0;
                bool movingTape        = f != null && (f.V294TapeHandoffSide != 0 || f.V294TapeSequenceSide != 0);
                bool absorptionMetre   = f != null && f.V294StackedImbalanceSide != 0;
                // A '+'-joined list of entry model names from the same helper that the
                // entry-outcome rows split apart.
                string suggestedModels = V304SuggestedEntryModels(dpType, f, a);

                // Columns are positional, so an added or reordered entry has to match the header
                // whose count goes to V225WriteRow. The edge-distance bucket is AT_EDGE at 8 ticks
                // or less and NEAR_EDGE up to 25; a NaN distance fails both comparisons and lands
                // in AWAY. Each quote-impact column calls AKQGetQuoteImpactForSnapshot again and
                // tests it for null on its own, so a missing frame yields "NONE", "Q0_NO_OFI" or 0
                // in every such column.
                List<string> row = new List<string>
                {
                    V225ResearchSchemaVersion,
                    v225ResearchRunId,
                    V225I(src.BarIndex), V225T(src.Time), V225D(src.Time), V225I(sign),
                    V225F(src.Open), V225F(src.High), V225F(src.Low), V225F(src.Close),
                    V225F(rangeTicks / TickSize), V225F(bodyTicks / TickSize),
                    V225F(src.Buy + src.Sell), V225F(src.Buy), V225F(src.Sell),
                    V225F(src.Delta), V225F(src.CumulativeDelta),
                    V304SessionPhase(src.Time), V304Regime(a, f),
                    V225I(a == null ? 0 : a.Htf15Side),
                    edgeTag,
                    family,
                    tf,
                    V304EdgeState(a), V225F(edgeDist),
                    edgeDist <= 8.0 ? "AT_EDGE" : (edgeDist <= 25.0 ? "NEAR_EDGE" : "AWAY"),
                    dpType, V304ControlMatchKey(src, f, a, dpType, sign),
                    V225F(V304QualityScore(f, a, edgeDist)),
                    sourceQ,
                    V225B(src.NativeFootprint != null),
                    src.NativeFootprint != null ? (src.NativeFootprint.Quality ?? "Q0_NATIVE") : "Q0_NO_NATIVE",
                    src.NativeFootprint != null ? (src.NativeFootprint.PrimaryEvent ?? "FPX_NONE") : "FPX_NONE",
                    V225F(src.NativeFootprint == null ? double.NaN : src.NativeFootprint.BarPocPrice),
                    V225F(src.NativeFootprint == null ? double.NaN : src.NativeFootprint.BarVahPrice),
                    V225F(src.NativeFootprint == null ? double.NaN : src.NativeFootprint.BarValPrice),
                    src.NativeFootprint != null ? (src.NativeFootprint.POCBodyLocation ?? "POC_NA") : "POC_NA",
                    V225F(src.NativeFootprint == null ? double.NaN : src.NativeFootprint.POCPositionInCandle),
                    V225F(src.NativeFootprint == null ? double.NaN : src.NativeFootprint.DeltaOpen),
                    V225F(src.NativeFootprint == null ? double.NaN : src.NativeFootprint.DeltaHigh),
                    V225F(src.NativeFootprint == null ? double.NaN : src.NativeFootprint.DeltaLow),
                    V225F(src.NativeFootprint == null ? double.NaN : src.NativeFootprint.DeltaClose),
                    V225F(src.NativeFootprint == null ? double.NaN : src.NativeFootprint.DeltaUpperWick),
                    V225F(src.NativeFootprint == null ? double.NaN : src.NativeFootprint.DeltaLowerWick),
                    V225I(src.NativeFootprint == null ? 0 : src.NativeFootprint.BuyImbalanceLevels),
                    V225I(src.NativeFootprint == null ? 0 : src.NativeFootprint.SellImbalanceLevels),
                    V225I(src.NativeFootprint == null ? 0 : src.NativeFootprint.MaxBuyImbalanceStack),
                    V225I(src.NativeFootprint == null ? 0 : src.NativeFootprint.MaxSellImbalanceStack),
                    V225I(src.NativeFootprint == null ? 0 : src.NativeFootprint.AbsorptionSide),
                    V225F(src.NativeFootprint == null ? 0.0 : src.NativeFootprint.AbsorptionScore),
                    V225I(src.NativeFootprint == null ? 0 : src.NativeFootprint.ImbalanceZoneSide),
                    V225F(src.NativeFootprint == null ? 0.0 : src.NativeFootprint.ImbalanceZoneStrength),
                    V225I(src.NativeFootprint == null ? 0 : src.NativeFootprint.ExtremeFailureSide),
                    V225F(src.NativeFootprint == null ? 0.0 : src.NativeFootprint.ExtremeFailureScore),
                    V225I(src.NativeFootprint == null ? 0 : src.NativeFootprint.UnfinishedAuctionHigh),
                    V225I(src.NativeFootprint == null ? 0 : src.NativeFootprint.UnfinishedAuctionLow),
                    V225I(V311NativeTapeHandoffSide(src, f)),
                    V225F(V311NativeTapeHandoffScore(src, f)),
                    V225I(V311NativeTapeSequenceSide(src, f)),
                    V225F(V311NativeTapeSequenceScore(src, f)),
                    V225I(src.NativeProfileNodes == null ? 0 : src.NativeProfileNodes.DeltaSkewSide),
                    V225F(src.NativeProfileNodes == null ? 0.0 : src.NativeProfileNodes.DeltaSkewScore),
                    AKQGetQuoteImpactForSnapshot(src) == null ? "NONE" : AKQGetQuoteImpactForSnapshot(src).DepthMode,
                    AKQGetQuoteImpactForSnapshot(src) == null ? "Q0_NO_OFI" : AKQGetQuoteImpactForSnapshot(src).OFISourceQuality,
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).OFIBestBidAsk),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).OFIBestBidAskZ),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).HistoricalProxyOFI),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).HistoricalProxyOFIZ),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).OFIMultiLevel3),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).OFIMultiLevel5),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).OFIMultiLevel10),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).QueueImbalanceBest),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).QueueImbalance5L),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).MicroPricePremiumTicks),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).DepthBestBid),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).DepthBestAsk),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).DepthNearBid5),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).DepthNearAsk5),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).DepthAdjustedOFI),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).ExpectedImpactTicks),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).ActualImpactTicks),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).ImpactResidualTicks),
                    V225I(AKQGetQuoteImpactForSnapshot(src) == null ? 0 : AKQGetQuoteImpactForSnapshot(src).OFIDeltaAgreement),
                    V225I(AKQGetQuoteImpactForSnapshot(src) == null ? 0 : AKQGetQuoteImpactForSnapshot(src).OFIPriceDivergence),
                    V225I(AKQExportShockAtEdge(AKQGetQuoteImpactForSnapshot(src), edgeDist)),
                    V225I(AKQExportFailAtEdge(AKQGetQuoteImpactForSnapshot(src), edgeDist)),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).BidReloadScore),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).AskReloadScore),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).BidPullScore),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).AskPullScore),
                    V225F(AKQGetQuoteImpactForSnapshot(src) == null ? 0.0 : AKQGetQuoteImpactForSnapshot(src).BookThinnessScore),
                    AKQExportSetupHint(AKQGetQuoteImpactForSnapshot(src), edgeDist),
                    f != null ? (f.EventStack ?? "NONE") : "NONE", V304MicroCauseStack(f), V304SequenceDna(src, 3), V304SequenceDna(src, 5),
                    V304SequenceDna(src, 10), V304SequenceDna(src, 20),
                    V225B(aggressionFailure), V225B(rejectionProof), V225B(footprintAbs), V225B(bigMarketImpact),
                    V225B(condensedAggression), V225B(extremeFlush), V225B(movingTape), V225B(absorptionMetre),
                    suggestedModels,
                    V225F(t.Mfe20), V225F(t.Mae20), V225F(t.Mfe60), V225F(t.Mae60), V225F(t.Mfe120), V225F(t.Mae120),
                    V225B(t.Mfe120 >= 30.0),
                    V225B(t.Mfe120 >= V354ChallengeMinForce),
                    V225B(t.Mfe120 >= 120.0),
                    t.Outcome, V225I(t.TimeToTP), V225I(t.TimeToSL), V225F(t.StressR),
                    "PYTHON_MASTER_FEATURES_PLUS_DELAYED_TRUTH_RESEARCH_ONLY"
                };
                // The header column count and a matrix label go with the row; the counter below is
                // advanced after every write call.
                V225WriteRow(v304bPythonMasterMatrixWriter, row, v304bPythonMasterMatrixHeaderCount, "V311_PYTHON_MASTER_MATRIX");
                v304bPythonMasterMatrixRows++;
            }
        }

        /// <summary>
        /// Writes one row per direction, per suggested entry model and per stop/target pair, then
        /// the targeted shadow discovery rows. With two models the loops write 2 × 2 × 5 = 20 rows.
        /// </summary>
        private void V304BWriteEntryOutcomeRows(
            BarOfSnapshot src,
            V238ResearchFeatureSnapshot f,
            V221DecisionAudit a,
            string dpType)
        {
            // Only decision points get entry-outcome rows; dpType "NONE" returns before any row,
            // including the shadow discovery rows at the end.
            if (v304bEntryOutcomeMatrixWriter == null || src == null || dpType == "NONE")
                return;

            // A null model list falls back to "NEXT_OPEN". For example, "NEXT_OPEN+RETRACE_38"
            // splits into two models, and RemoveEmptyEntries drops the empty piece of "A++B".
            string[] models = (V304SuggestedEntryModels(dpType, f, a) ?? "NEXT_OPEN")
                .Split(new char[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
            // Five stop/target tick pairs, read as grid[gi,0] = stop and grid[gi,1] = target; the
            // horizon is fixed at 120 for every pair.
            int[,] grid = new int[,] { { 20, 40 }, { 25, 50 }, { 30, 60 }, { 40, 80 }, { 30, 90 } };

            for (int sign = -1; sign <= 1; sign += 2)
            {
                // Shared by every model and grid row of one side. For example, bar 1500, long,
                // EDGE_TOUCH gives "DP1500_L_EDGE_TOUCH".
                string refId = "DP" + src.BarIndex + "_" + (sign > 0 ? "L" : "S") + "_" + dpType;
                for (int mi = 0; mi < models.Length; mi++)
                {
                    // A whitespace-only piece such as the middle of "A+ +B" survives
                    // RemoveEmptyEntries, so it is mapped to "NEXT_OPEN" here.
                    string model = string.IsNullOrWhiteSpace(models[mi]) ? "NEXT_OPEN" : models[mi].Trim();
                    // Resolved once per side and model, then reused for all five stop/target
                    // pairs.
                    V304EntryPlan plan = V304ResolveEntryPlan(src, sign, model);
                    for (int gi = 0; gi < grid.GetLength(0); gi++)
                    {
                        int sl = grid[gi, 0];
                        int tp = grid[gi, 1];
                        // Untriggered plans get a placeholder result with bar and timing fields of
                        // -1 and StressR 0. Its unset MFE/MAE fields keep their defaults.
                        V304TruthResult t = plan.Triggered
                            ? V304EvaluateTruthFromEntry(plan.EntryBar, plan.EntryPrice, sign, 120, sl, tp)
                            : new V304TruthResult { Outcome = "NOT_TRIGGERED", OutcomeBar = -1, TimeToTP = -1, TimeToSL = -1, StressR = 0.0 };
                        string edgeTag = a != null ? (a.EdgeTag ?? "NO_EDGE") : "NO_EDGE";
                        // The raw audit distance is used here, NaN without an audit, unlike the
                        // master rows, which call V304EdgeDistanceTicks.
                        double edgeDist = a == null ? double.NaN : a.EdgeDistanceTicks;
                        AKQuoteImpactFrame q = AKQGetQuoteImpactForSnapshot(src);
                        int htfAlignment = 0;
                        // Alignment stays 0 with no audit or a flat 15-minute side. Otherwise it
                        // is +1 when the row's direction matches it and -1 when it opposes it. For
                        // example, sign -1 with Htf15Side -1 gives 1.
                        if (a != null && a.Htf15Side != 0)
                            htfAlignment = sign == a.Htf15Side ? 1 : -1;
                        // Delay from the decision bar to the entry bar, clamped at 0. For example,
                        // decision bar 1500 and entry bar 1502 give 2; an untriggered plan gives
                        // -1.
                        int cDelayBars = plan.Triggered ? Math.Max(0, plan.EntryBar - src.BarIndex) : -1;
                        string cExecTag = plan.Triggered ? plan.ExecutionTag : "NOT_TRIGGERED";

                        // The hit flags require a triggered plan, then compare MFE/MAE over 120
                        // with this pair's target and stop. The final tag folds the execution tag
                        // into either an executed or a not-triggered label.
                        List<string> row = new List<string>
                        {
                            V225ResearchSchemaVersion,
                            v225ResearchRunId,
                            refId,
                            V225I(src.BarIndex), V225T(src.Time), V225D(src.Time), V225I(sign),
                            model,
                            V225I(sl), V225I(tp), V225I(120), V225F(plan.EntryPrice),
                            dpType, V304EdgeFamily(edgeTag), V304EdgeState(a), V304SessionPhase(src.Time),
                            V304Regime(a, f), V304SequenceDna(src, 5), f != null ? (f.SetupFamily ?? "NONE") : "NONE", f != null ? (f.SetupCode ?? "NONE") : "NONE", AKQExportSetupHint(q, edgeDist), V225I(V311NativeTapeSequenceSide(src, f)), V225F(V311NativeTapeSequenceScore(src, f)), V225I(V311NativeTapeHandoffSide(src, f)), V225F(V311NativeTapeHandoffScore(src, f)), V225I(src.NativeFootprint == null ? 0 : src.NativeFootprint.AbsorptionSide), V225F(src.NativeFootprint == null ? 0.0 : src.NativeFootprint.AbsorptionScore), V225I(htfAlignment), V225F(edgeDist),
                            V225I(plan.EntryBar), cExecTag, V225I(cDelayBars), V225F(edgeDist), V225B(plan.Triggered && plan.EntryBar > src.BarIndex), V225B(plan.Triggered),
                            t.Outcome, V225F(t.Mfe60), V225F(t.Mae60), V225F(t.Mfe120), V225F(t.Mae120),
                            V225B(plan.Triggered && t.Mfe120 >= tp), V225B(plan.Triggered && t.Mae120 >= sl),
                            V225I(t.TimeToTP), V225I(t.TimeToSL), V225F(t.StressR),
                            (plan.Triggered ? "ENTRY_OUTCOME_EXEC_PROXY_" + plan.ExecutionTag : "ENTRY_OUTCOME_NOT_TRIGGERED_" + plan.ExecutionTag) + "|V311_JOINKEYS"
                        };
                        V225WriteRow(v304bEntryOutcomeMatrixWriter, row, v304bEntryOutcomeMatrixHeaderCount, "V311_ENTRY_OUTCOME_MATRIX");
                        v304bEntryOutcomeMatrixRows++;
                    }
                }
            }

            // Reached only after all grid rows, so it inherits the writer and dpType checks above.
            V311WriteTargetedShadowDiscoveryRows(src, f, a, dpType);
        }

        /// <summary>
        /// Per-bar orchestrator for the opportunity research matrices. It stops once research is
        /// finalized or the snapshot is null. The day-type, side-selection, shadow-marker,
        /// liquidity and ledger writers run first, then the long side and the short side. No writer
        /// is checked here, so each callee handles its own.
        /// </summary>
        private void V311WriteOpportunityEpisodeKernelRows(
            BarOfSnapshot src,
            V238ResearchFeatureSnapshot f,
            V221DecisionAudit a,
            string dpType)
        {
            if (src == null || v226ResearchFinalized)
                return;

            V311WriteDayTypeRegimeRow(src, f, a);
            V311WriteDynamicSideSelectionRow(src, f, a, dpType);
            V312WriteFocusedShadowMarkerRows(src, f, a, dpType);
            V315WriteLiquidityMitigationMtfRows(src, f, a, dpType);
            V316WriteLiquidityMitigationRelaxedLifecycleRows(src, f, a, dpType);
            V312WriteAggressionFailureTradeLedgerRows(src, f, a, dpType);
            V311WriteOpportunitySideRows(src, f, a, dpType, 1);
            V311WriteOpportunitySideRows(src, f, a, dpType, -1);
        }
        /// <summary>
        /// Writes the opportunity-truth row for one side and feeds the computed context to the
        /// downstream episode writers, so they share one truth result and one episode id.
        /// </summary>
        private void V311WriteOpportunitySideRows(
            BarOfSnapshot src,
            V238ResearchFeatureSnapshot f,
            V221DecisionAudit a,
            string dpType,
            int side)
        {
            // Callers pass 1 and -1; a zero side writes nothing. The snapshot is dereferenced
            // below without a null check; the kernel caller returns earlier on a null snapshot.
            if (side == 0)
                return;
            // Truth assumes entry on the next bar at this bar's close, with the same 120, 30, 60
            // arguments as the master rows.
            V304TruthResult t = V304EvaluateTruthFromEntry(src.BarIndex + 1, src.Close, side, 120, 30, 60);
            string dayType  = V311DayType(src, f, a);
            string session  = V304SessionPhase(src.Time);
            string regime   = V304Regime(a, f);
            string edgeTag  = a != null ? (a.EdgeTag ?? "NO_EDGE") : "NO_EDGE";
            string family   = V304EdgeFamily(edgeTag);
            string edgeState= V304EdgeState(a);
            double edgeDist = V304EdgeDistanceTicks(src, a);
            string episode  = V311EpisodeId(src, side, family, dpType);
            string opClass  = V311OpportunityClass(t.Mfe120, t.Mae120);
            // A large move is judged on MFE alone; DEMO also needs MAE over 120 bars of at most
            // 30. For example, MFE 150 and MAE 20 set forceLarge and DEMO when
            // V354ChallengeMinForce is at most 150; MAE 40 would clear DEMO.
            bool forceSlimit  = t.Mfe120 >= V354ChallengeMinForce;
            bool forceLarge   = t.Mfe120 >= 120.0;
            bool demo         = forceSlimit && t.Mae120 <= 30.0;
            double pathEff    = V311PathEfficiency(t.Mfe120, t.Mae120);
            int bestModel = 0; string bestModelName = "NONE";
            // The out values are set beforehand, so "NONE" and 0 are overwritten only by what the
            // helper assigns.
            V311BestEntryModel(src, side, out bestModel, out bestModelName);
            int naturalStopTicks = V311NaturalStopTicks(src, a, side);
            string approachQ  = V311ApproachQuality(src, side, a);
            string compClass  = V311CompressionClass(src, 5);
            string deltaShift = V311DeltaShiftClass(src, side, 5);
            // Only the opportunity-truth row depends on this writer; the edge-reaction and
            // move-origin calls after it run even when the writer is null.
            if (v311OpportunityTruthWriter != null)
            {
                List<string> row = new List<string>
                {
                    V225ResearchSchemaVersion, v225ResearchRunId, episode, V225D(src.Time), V225I(src.BarIndex), V225T(src.Time), V225I(side),
                    session, regime, dayType, family, edgeState, V225F(edgeDist), dpType, opClass,
                    V225B(forceSlimit), V225B(forceLarge), V225B(demo), V225F(t.Mfe60), V225F(t.Mae60), V225F(t.Mfe120), V225F(t.Mae120), V225F(pathEff),
                    V225I(src.BarIndex), V225I(bestModel), bestModelName, V225I(naturalStopTicks), V225I(60), approachQ, compClass, deltaShift,
                    V225I(V311NativeTapeSequenceSide(src, f)), V225I(V311NativeTapeHandoffSide(src, f)), V225I(src.NativeFootprint == null ? 0 : src.NativeFootprint.AbsorptionSide), V225F(src.NativeFootprint == null ? 0.0 : src.NativeFootprint.AbsorptionScore), f != null ? (f.SetupFamily ?? "NONE") : "NONE", f != null ? (f.SetupCode ?? "NONE") : "NONE",
                    "V311_OPPORTUNITY_FIRST_NO_SIGNAL"
                };
                V225WriteRow(v311OpportunityTruthWriter, row, v311OpportunityTruthHeaderCount, "V311_OPPORTUNITY_TRUTH_MATRIX");
                v311OpportunityTruthRows++;
            }

            // Receives the already computed truth, episode id and context strings, so both sides'
            // episode rows use the same values as the opportunity row.
            V311WriteEdgeReactionEpisodeRow(src, f, a, dpType, side, t, episode, dayType, session, regime, edgeTag, family, edgeState, edgeDist);

            V311WriteMoveOriginCausalRow(src, f, a, dpType, side, t, episode, dayType, session, regime, family, compClass, deltaShift);

            // Downstream rows only on force events, DEMO rows, near-edge bars
            // or a decision-point type; otherwise every bar would emit them.
            if (forceSlimit || demo || edgeDist <= 35.0 || dpType != "NONE")
            {
                // A NaN edge distance fails the 35-tick test, so bars without an audit get these
                // rows only through the force, DEMO or decision-point conditions.
                V311WriteEntryTimingRows(src, f, a, dpType, side, episode, dayType, session, regime, family, edgeDist);
                V311WriteStructureStopRows(src, f, a, dpType, side, episode, dayType, session, regime, family);
                V311WriteAntiSetupVetoRows(src, f, a, dpType, side, episode, dayType, session, regime, family);
                V311WriteHumanReplayJoinRow(src, f, a, dpType, side, episode, dayType, session, regime, family, t);
            }
        }

        /// <summary>
        /// Usable-complete means research mode is on and every health counter is zero or
        /// successful, with at least 5000 observed bars over at least 5 trading days. For example,
        /// 6000 bars over 4 days fails.
        /// </summary>
        private bool V313ResearchUsableComplete()
        {
            // A null trading-day set counts as zero days, which fails the day check.
            int cTradingDayCount = v250ResearchTradingDays == null ? 0 : v250ResearchTradingDays.Count;
            bool continuousBarCheck = v225BarsObserved >= 5000 && cTradingDayCount >= 5;
            // Each error, duplicate or out-of-order count must be exactly zero, and the last flush
            // must have succeeded.
            bool writerHealthOk = v226WriterFlushSuccess && v225SchemaErrorCount == 0 && v225DuplicateBarCount == 0 && v225OutOfOrderBarCount == 0 && v223RenderErrorTotal == 0 && v237ModuleErrorCount == 0;
            // Holds whenever neither row counter is negative.
            bool v312MarkerExportOk = v312ShadowCandidateMarkerRows >= 0 && v312AggressionFailureTradeLedgerRows >= 0;
            return EnableResearchMode && writerHealthOk && continuousBarCheck && v312MarkerExportOk;
        }
        // V312 focused shadow research
        private void V312WriteFocusedShadowMarkerRows(BarOfSnapshot src, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dpType)
        {
            // Only the snapshot is required; null `f` or `a` fall back to "NONE" and "NO_EDGE".
            if (src == null)
                return;
            string session = V304SessionPhase(src.Time);
            string edgeTag = a != null ? (a.EdgeTag ?? "NO_EDGE") : "NO_EDGE";
            string family  = V304EdgeFamily(edgeTag);
            string setupFamily = f != null ? (f.SetupFamily ?? "NONE") : "NONE";
            string setupCode   = f != null ? (f.SetupCode ?? "NONE") : "NONE";
            // Upper-casing lets the ordinal IndexOf tests below match "fvg" in any case.
            string setupUp = setupFamily.ToUpperInvariant();
            string setupCodeUp = setupCode.ToUpperInvariant();
            // Only concrete edge families count, so "NO_EDGE", "OTHER_EDGE" and "NONE" are
            // excluded.
            bool hasResearchEdge = family != "NO_EDGE" && family != "OTHER_EDGE" && family != "NONE";
            // True when either the setup family or the setup code contains "FVG" anywhere.
            bool isFvgSetup = setupUp.IndexOf("FVG_FIRST_MITIGATION_REJECTION", StringComparison.Ordinal) >= 0 ||
                              setupUp.IndexOf("STRUCT_FVG", StringComparison.Ordinal) >= 0 ||
                              setupUp.IndexOf("FVG", StringComparison.Ordinal) >= 0 ||
                              setupCodeUp.IndexOf("FVG", StringComparison.Ordinal) >= 0;

            // The NY_MID and NY_LATE branches use the same entry model and 40/80 stop/target and
            // differ only in ids, status and notes. A session string matches only one of them.
            if (session == "NY_MID" && family == "HVN" && dpType == "EDGE_TOUCH")
            {
                V315WriteMirrorCandidatePair(src, f, a, dpType,
                    "G1_HVN_NYMID_EDGETOUCH_RETRACE38", "GENERAL_HVN_EDGE_TOUCH_RETRACE38",
                    "KEEP_FORWARD_MIRROR_SHADOW_V316", "RETRACE_38", 40, 80,
                    "REJ70|IMB65_70|DL75_CONTEXT|NO_LATE_CHASE|MIRROR_AUDIT_REQUIRED",
                    "G1 HVN RET38", "V318_GENERALIZED_FROM_C1|NY_MID|HVN|BOTH_SIDES_EXPORTED|NO_TREND_BIAS|SHADOW_ONLY|NO_PRODUCTION");
            }

            // The NY_LATE split of the HVN edge-touch candidate is exported under its own ids.
            if (session == "NY_LATE" && family == "HVN" && dpType == "EDGE_TOUCH")
            {
                V315WriteMirrorCandidatePair(src, f, a, dpType,
                    "G1B_HVN_NYLATE_EDGETOUCH_RETRACE38", "GENERAL_HVN_EDGE_TOUCH_RETRACE38_NYLATE_SPLIT",
                    "WATCH_RESEARCH_MIRROR_SHADOW_V316", "RETRACE_38", 40, 80,
                    "REJ70|IMB65_70|DL75_CONTEXT|NYLATE_SPLIT|MIRROR_AUDIT_REQUIRED",
                    "G1B HVN RET38", "V318_GENERALIZED_FROM_C1B|NY_LATE|HVN|BOTH_SIDES_EXPORTED|NO_TREND_BIAS|SHADOW_ONLY|NO_PRODUCTION");
            }

            // C6 POC_SWEEP_RECLAIM / symmetric mirror
            // V317: after-hours sweep-reclaim is treated as a GENERAL POC
            // reversal/failure-to-continue family, not a short-only setup.
            if (session == "AFTER_HOURS" && family == "POC")
            {
                // Any of the three sweep-reclaim decision types qualifies for the POC candidate.
                if (dpType == "SWEEP_RECLAIM_SEED" || dpType == "SWEEP_RECLAIM" || dpType == "SWEEP_RECLAIM_ENTRY")
                {
                    V315WriteMirrorCandidatePair(src, f, a, dpType,
                        "G2_AFTERHOURS_POC_SWEEP_RECLAIM", "GENERAL_POC_SWEEP_RECLAIM_REVERSAL",
                        "KEEP_STRONG_FORWARD_MIRROR_SHADOW_V316", "SWEEP_RECLAIM_ENTRY", 30, 60,
                        "SWP85_RECLAIM|REJ70|AF60|NO_LATE_CHASE|MIRROR_AUDIT_REQUIRED",
                        "G2 POC SWP", "V318_GENERALIZED_FROM_C6|AFTER_HOURS|POC|SWEEP_RECLAIM|BOTH_SIDES_EXPORTED|NO_TREND_BIAS|SHADOW_ONLY|NO_PRODUCTION");
                }
            }

            // C7 FOOTPRINT_FAILURE_RESPONSE
            if (session == "AFTER_HOURS" && dpType == "FOOTPRINT_FAILURE_RESPONSE" && (isFvgSetup || hasResearchEdge))
            {
                // An FVG setup takes precedence over the edge family. For example, a POC edge with
                // an FVG setup yields "G3_FVG_AFTERHOURS_FPFAIL_RESPONSEBREAK", while an HVN edge
                // without one yields "G3_HVN_…".
                string edgeSplit = isFvgSetup ? "FVG" : family;
                V315WriteMirrorCandidatePair(src, f, a, dpType,
                    "G3_" + edgeSplit + "_AFTERHOURS_FPFAIL_RESPONSEBREAK", "GENERAL_AFTERHOURS_FPFAIL_EDGE_RESPONSE_" + edgeSplit,
                    "EDGE_SPLIT_MIRROR_RESEARCH_SHADOW_V316", "RESPONSE_BREAK", 40, 80,
                    "AF80_85|IMB65_85|EDGE_SPLIT=" + edgeSplit + "|RESPONSE_BREAK|MIRROR_AUDIT_REQUIRED",
                    "G3 " + edgeSplit + " FP", "V318_GENERALIZED_FROM_C7|EDGE_SPLIT_ONLY|NO_BROAD_OTHER_EDGE|EDGE=" + edgeSplit + "|BOTH_SIDES_EXPORTED|NO_TREND_BIAS|SHADOW_ONLY|NO_PRODUCTION");
            }


            // V317 crux generalized research candidates.
            V316WritePassiveDefenseEdgeMirrorRows(src, f, a, dpType, session, family, hasResearchEdge);
            // These writers run on every call regardless of the branches above and reuse the
            // session and family computed here.
            V316WriteExhaustionFadeMirrorRows(src, f, a, dpType, session, family);
            V318WriteConfirmedTradingBoxRows(src, f, a, dpType, session, family, hasResearchEdge);
        }
    }
}
