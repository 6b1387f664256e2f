/*
 * Writes one delayed research row per primary bar: when a bar closes, the bar 30 bars back is the
 * one logged, so forward-looking outcome columns can be measured from bars that already exist. A
 * snapshot for that bar is taken from the shared snapshots dictionary, or built from OHLC when
 * none exists, and the unified context is refreshed before the log writers run. The smart research
 * lab builder derives scores, classes and forward MFE/MAE outcomes, then joins them into one CSV
 * line. The V2A helpers each return a pipe-separated "Key=Value" string that V202Field later
 * splits into columns. They read the snapshots dictionary and the unifiedContext shared with the
 * rest of the indicator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;
using NinjaTrader.Core;
using System.Windows;
using System.Windows.Threading;
using System.Linq;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Entry point for both research outputs; it must run after the current bar's snapshot work
        /// so the snapshots dictionary already holds the bars it looks ahead into.
        /// </summary>
        private void V202TryWriteResearchForCurrentBar()
        {
            // Nothing happens unless some research or log mode is on and at least one writer is
            // open.
            if (!(V127ResearchMode || V127LogMode || EnableV75ResearchLog) || (v188ResearchWriter == null && v75LogWriter == null)) return;
            // Only the primary series is logged, and only after enough bars exist to plot.
            if (BarsInProgress != 0 || CurrentBar < BarsRequiredToPlot) return;
            // V202: delayed research write. The context is tagged 30 bars old so that
            // Future* columns have enough bars after the row is created.
            int lagBars = 30;
            // Example: with CurrentBar 150 the row is for bar 120, and bars 121 through 150 supply
            // the future columns.
            int snapBar = CurrentBar - lagBars;
            if (snapBar < BarsRequiredToPlot) return;
            // Repeated calls while CurrentBar stays the same write that snapshot bar at most once.
            if (snapBar == v202LastResearchLoggedBar) return;
            BarOfSnapshot snap = null;
            // TryGetValue leaves snap null when the bar has no stored snapshot, which sends it to
            // the fallback below.
            if (snapshots != null) snapshots.TryGetValue(snapBar, out snap);
            // PATCH 02: primary data mode can be OHLC-only. If no order-flow
            // snapshot exists for this bar, build a minimal primary fallback snapshot.
            // Delta/cluster data is marked as unavailable.
            if (snap == null)
            {
                // The fallback is stored back into snapshots so that later lookups for this bar,
                // such as sequence windows and future scans, find the same object.
                snap = V202BuildPrimaryFallbackSnapshot(snapBar);
                V428NoteLookupFallback(snapBar, snap);
                if (snap == null) return;
                if (snapshots != null) snapshots[snapBar] = snap;
            }
            // v3.7.2 RECONCILE CONTEXT BEFORE RESEARCH WRITE: refresh EDGE/V132/DNA context first.
            UpdateUnifiedCoreContextFromSnapshot(snap);
            // The context is refreshed from this older snapshot rather than the live bar, so the
            // context columns describe the bar being logged.
            V1ZApplyRecoveredEdgeToContext(snap);
            // V3.5.5D PRIMARY-DATA RESEARCH END-TO-END WIRE
            // V202TryWriteResearchForCurrentBar is the primary research writer for the log and the smart research lab.
            if (v75LogWriter != null)
                WriteV75ResearchLog(snap);
            // Each writer is checked on its own, so one can be closed while the other still
            // writes.
            if (v188ResearchWriter != null)
                V188WriteSmartResearchLab(snap);
            // Recorded even when only one writer exists, so the duplicate check above covers both
            // outputs.
            v202LastResearchLoggedBar = snapBar;
        }

        /// <summary>
        /// Returns null for a negative index or for a bar outside the loaded series; otherwise it
        /// fills price fields through bars-ago indexing, where ago = CurrentBar - barIndex.
        /// </summary>
        private BarOfSnapshot V202BuildPrimaryFallbackSnapshot(int barIndex)
        {
            // CurrentBar is negative before any bar has been processed, and then there is no
            // series to read.
            if (barIndex < 0 || CurrentBar < 0) return null;
            int ago = CurrentBar - barIndex;
            // ago above CurrentBar would reach before the first loaded bar.
            if (ago < 0 || ago > CurrentBar) return null;

            BarOfSnapshot s = new BarOfSnapshot();
            s.BarIndex = barIndex;
            // Time, Open, High, Low and Close are bars-ago series, so index ago reads the bar
            // numbered barIndex.
            s.Time = Time[ago];
            s.Open = Open[ago];
            s.High = High[ago];
            s.Low = Low[ago];
            s.Close = Close[ago];

            // No order-flow data in primary mode.
            s.Buy = 0.0;
            // Zero buy, sell and delta, with DeltaReliable false and a distinct DeltaSource tag,
            // let readers tell these rows apart from real order-flow bars.
            s.Sell = 0.0;
            s.Delta = 0.0;
            s.DeltaReliable = false;
            s.DeltaSource = "PRIMARY_OHLC_CONTEXT_FALLBACK";

            // Minimal context only. No tape footprint by price is invented.
            s.PocKey = PriceToKey(Closes[0][ago]);
            s.PocVolume = Math.Max(0.0, Volume[ago]);
            // Empty collections rather than null let code that iterates footprints or tape events
            // run on fallback bars and find nothing.
            s.BuyByPrice = new Dictionary<int, double>();
            s.SellByPrice = new Dictionary<int, double>();
            s.TapeEvents = new List<TapeEvent>();

            return s;
        }

        /// <summary>
        /// Builds one CSV row from the snapshot and the current unifiedContext. Any exception
        /// inside sets the writer to null, which turns off all later lab writes for the run.
        /// </summary>
        private void V188WriteSmartResearchLab(BarOfSnapshot snap)
        {
            // This check is stricter than the caller's: EnableV75ResearchLog alone does not reach
            // the lab, and a missing unifiedContext skips the row.
            if (!(V127ResearchMode || V127LogMode) || v188ResearchWriter == null || snap == null || unifiedContext == null) return;

            try
            {
                // The edge is applied again here as well as in the caller, because this method
                // reads unifiedContext edge fields directly.
                V1ZApplyRecoveredEdgeToContext(snap);

                // Future columns are measured by LATER bars, so they are written without leakage.
                double longMfe10 = V188FutureMfeTicks(snap, 1, 20), longMae10 = V188FutureMaeTicks(snap, 1, 20);
                // The "10" variables measure 20 bars ahead and the "15" variables measure 30 bars
                // ahead, for a long side (1) and a short side (-1).
                double longMfe15 = V188FutureMfeTicks(snap, 1, 30), longMae15 = V188FutureMaeTicks(snap, 1, 30);
                double shortMfe10 = V188FutureMfeTicks(snap, -1, 20), shortMae10 = V188FutureMaeTicks(snap, -1, 20);
                double shortMfe15 = V188FutureMfeTicks(snap, -1, 30), shortMae15 = V188FutureMaeTicks(snap, -1, 30);
                // The ideal side is whichever side had the larger 30-bar MFE, and a tie goes long.
                int idealSide = longMfe15 >= shortMfe15 ? 1 : -1;
                double bestMfe = idealSide > 0 ? longMfe15 : shortMfe15;
                double bestMae = idealSide > 0 ? longMae15 : shortMae15;
                // Ratios divide MFE by MAE floored at 1 tick. Example: MFE 40 and MAE 10 give 4.0,
                // while MFE 12 and MAE 0.5 give 12.0 rather than 24.
                double rewardRisk = idealSide > 0 ? Math.Round(longMfe10 / Math.Max(1.0, longMae10), 2) : Math.Round(shortMfe10 / Math.Max(1.0, shortMae10), 2);
                // futureRR uses the 30-bar pair of the ideal side, and rewardRisk uses its 20-bar
                // pair.
                double futureRR = Math.Round(bestMfe / Math.Max(1.0, bestMae), 2);
                string pathQuality = V188PathQuality(bestMfe, bestMae);

                double entryScore;
                // entryScore is an out value that feeds the blocker policy, scores and DNA below,
                // so this call must come before them.
                string bestEntry = V197BestEntryFinal(snap, idealSide, out entryScore);
                string btFinal = V205BigTradeFinal(snap);
                string lqFull = V205LiquidityMapFull(snap);
                string mgFull = V202MagnetMapFull(snap);
                string acState = V205AcceptanceState(snap);
                string evrClass = V202EffortResultClass(snap);
                double evrFail = V202EffortResultFailScore(snap);
                // These string results are fed into most of the scoring calls below, so the order
                // of calls follows their inputs.
                string seqPrimary = V205SequencePrimary(snap, idealSide, btFinal, lqFull, acState, evrClass);
                string seqTokens = V205SequenceTokens(snap, btFinal, lqFull, acState, evrClass);
                double flowPenalty = V197FlowPenaltyScore(snap);
                string blockerPolicy = V202BlockerPolicy(snap, entryScore);
                string researchPriority = V205ResearchPriority(snap, idealSide, entryScore, btFinal, lqFull, mgFull, acState, evrClass, seqPrimary);
                string setupClass = V205SetupClassPro(snap, idealSide, btFinal, lqFull, mgFull, acState, evrClass, seqPrimary);
                // The pro score, grade, DNA and rank scores all reuse the same btFinal, lqFull,
                // mgFull, acState, evrClass and seqPrimary strings computed once above.
                double proScore = V205SetupScorePro(snap, entryScore, btFinal, lqFull, mgFull, acState, evrClass, seqPrimary);
                string proGrade = V202SetupGradePro(proScore);
                string dna = V202SetupDNA(snap, idealSide, btFinal, lqFull, mgFull, acState, evrClass, seqPrimary, bestEntry, entryScore);
                double btQuality = V205BigTradeQualityScore(btFinal);
                string btFlags = V205BigTradeFlags(btFinal);
                string dnaKey = V205DNAKey(snap, idealSide, btFinal, lqFull, mgFull, acState, evrClass, seqPrimary, bestEntry);
                string discoveryBucket = V205DiscoveryBucket(setupClass, seqPrimary, btFinal, lqFull, acState, evrClass, bestEntry);
                double setupRankScore = V205SetupRankScore(proScore, btQuality, entryScore, lqFull, mgFull, acState, evrClass, seqPrimary);
                string btAdvClass = V205BTAdvancedClass(snap, btFinal, lqFull, mgFull, acState, evrClass, seqPrimary);

                double btAdvScore = V205BigTradeAdvancedScore(
                    snap,
                    btFinal,
                    lqFull,
                    mgFull,
                    acState,
                    evrClass,
                    seqPrimary);

                string flowTimeStopReason = V205FlowPenaltyReason(
                    snap,
                    flowPenalty,
                    btFinal,
                    lqFull,
                    acState,
                    evrClass);

                string discoveryBucketV2 = V205DiscoveryBucketV2(
                    setupClass,
                    seqPrimary,
                    btFinal,
                    lqFull,
                    mgFull,
                    acState,
                    evrClass,
                    bestEntry,
                    btAdvClass);

                string discoveryKeyV2 = V205DiscoveryKeyV2(
                    snap,
                    idealSide,
                    setupClass,
                    btAdvClass,
                    lqFull,
                    mgFull,
                    acState,
                    evrClass,
                    seqPrimary,
                    bestEntry);

                double setupRankScoreV2 = V205SetupRankScoreV2(
                    setupRankScore,
                    btAdvScore,
                    flowPenalty,
                    entryScore,
                    lqFull,
                    mgFull,
                    acState,
                    evrClass,
                    seqPrimary);

                // WR and ExpR are read out of the best outcome-grid string by key.
                string outcomeBest = V1YOutcomeGridBest(snap, idealSide);
                string outcomeWR = V202Field(outcomeBest, "WR");
                string outcomeExpR = V202Field(outcomeBest, "ExpR");

                // ---------------- V1X DNA / SCORE ATOMS / RECOVERED EDGE ----------------
V1XResearchContext _v1x = v1xLastContext ?? new V1XResearchContext();
// A blank V1XResearchContext is used when no last context exists, so every _v1x column still has a
// value.
string setupDNA2 = V1YSetupDNA2(snap, setupClass, bestEntry, btFinal, lqFull, mgFull, acState, evrClass, seqPrimary, _v1x);
// ---------------- V2A RESEARCH TRUTH + OUTCOME NORMALIZATION ----------------

string v2aBigTradeTruth = V2ABigTradeTruthLayer(btFinal);
// The V2A helpers each return a Key=Value string; the row below picks single keys from them with
// V202Field.
string v2aOutcomePack = V2AOutcomePack(snap, idealSide);
string v2aEdgeQuality2 = V2AEdgeQuality2(snap);
string v2aSwingQuality = V2ASwingQuality(_v1x);
string v2aBTSequence2 = V2ABTSequence2(snap);
string v2aAbsSequence2 = V2AAbsSequence2(snap);
string v2aTimeQuality = V2ATimeQuality(snap, _v1x);
string v2aSetupDNA3 = V2ASetupDNA3(snap, setupClass, bestEntry, btFinal, lqFull, mgFull, acState, evrClass, seqPrimary, _v1x, v2aBigTradeTruth, v2aEdgeQuality2, v2aSwingQuality, v2aTimeQuality);
string v2aDiscoveryReady = V2ADiscoveryReady(v2aBigTradeTruth, v2aOutcomePack, v2aEdgeQuality2, _v1x, setupClass);
// The order of CsvSafe arguments fixes the column order, so inserting or moving one shifts every
// later column. Some btFinal fields appear twice, and each copy is its own column. The big-trade
// presence flag is "1" unless btFinal starts with NO_A, case-insensitive.
string line = string.Join(",",
    CsvSafe(snap.Time.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)),
    CsvSafe(snap.BarIndex),
    CsvSafe(Math.Round(snap.Close,2)),
    CsvSafe(Math.Round(GetBarSnapshotVolume(snap))),
    CsvSafe(Math.Round(unifiedContext.BarDelta)),
    CsvSafe(Math.Round(unifiedContext.AbsDelta)),
    CsvSafe(unifiedContext.EdgeTag),
    CsvSafe(double.IsNaN(unifiedContext.EdgePrice)?0.0:Math.Round(unifiedContext.EdgePrice,2)),
    CsvSafe(Math.Round(unifiedContext.EdgeDistanceTicks,2)),
    CsvSafe(unifiedContext.EdgeQualityTag),
    CsvSafe(unifiedContext.V132LocationClass),
    CsvSafe(V146MarketState(snap)),
    CsvSafe(V192SessionPhase(snap)),
    CsvSafe(Math.Round(V192DayProgress(snap),3)),
    CsvSafe(Math.Round(V192WeekProgress(snap),3)),
    CsvSafe(Math.Round(V192MonthProgress(snap),3)),
    CsvSafe(V192PeriodMaturity(snap)),
    CsvSafe(btFinal),
    CsvSafe(V202Field(btFinal,"Src")),
    CsvSafe(V202Field(btFinal,"Side")),
    CsvSafe(V202Field(btFinal,"Vol")),
    CsvSafe(V202Field(btFinal,"Px")),
    CsvSafe(V202Field(btFinal,"Thr")),
    CsvSafe(V202Field(btFinal,"Score")),
    CsvSafe(V202Field(btFinal,"Class")),
    CsvSafe(V202Field(lqFull,"State")),
    CsvSafe(V202Field(lqFull,"Swept")),
    CsvSafe(V202Field(lqFull,"Result")),
    CsvSafe(V202Field(lqFull,"Pool")),
    CsvSafe(V202Field(lqFull,"Dist")),
    CsvSafe(V202Field(mgFull,"State")),
    CsvSafe(V202Field(mgFull,"Main")),
    CsvSafe(V202Field(mgFull,"Above")),
    CsvSafe(V202Field(mgFull,"Below")),
    CsvSafe(V202Field(mgFull,"Conflict")),
    CsvSafe(acState),
    CsvSafe(evrClass),
    CsvSafe(Math.Round(evrFail,2)),
    CsvSafe(seqPrimary),
    CsvSafe(seqTokens),
    CsvSafe(Math.Round(flowPenalty,2)),
    CsvSafe(blockerPolicy),
    CsvSafe(idealSide>0?"LONG":"SHORT"),
    CsvSafe(bestEntry),
    CsvSafe(Math.Round(entryScore,2)),
    CsvSafe(rewardRisk),
    CsvSafe(futureRR),
    CsvSafe(bestMfe),
    CsvSafe(bestMae),
    CsvSafe(pathQuality),
    CsvSafe(researchPriority),
    CsvSafe(setupClass),
    CsvSafe(Math.Round(proScore,2)),
    CsvSafe(proGrade),
    CsvSafe(dna),
    CsvSafe(Math.Round(btQuality,2)),
    CsvSafe(btFlags),
    CsvSafe(dnaKey),
    CsvSafe(discoveryBucket),
    CsvSafe(Math.Round(setupRankScore,2)),
    CsvSafe(btAdvClass),
    CsvSafe(Math.Round(btAdvScore,2)),
    CsvSafe(flowTimeStopReason),
    CsvSafe(discoveryBucketV2),
    CsvSafe(discoveryKeyV2),
    CsvSafe(Math.Round(setupRankScoreV2,2)),
    CsvSafe(!btFinal.StartsWith("NO_A",StringComparison.OrdinalIgnoreCase)?"1":"0"),
    CsvSafe(V202Field(btFinal,"Side")),
    CsvSafe(V202Field(btFinal,"Vol")),
    CsvSafe(V202Field(btFinal,"Px")),
    CsvSafe(V202Field(btFinal,"Src")),
    CsvSafe(V202Field(btFinal,"Class")),
    CsvSafe(V202Field(btFinal,"AtEdge")),
    CsvSafe(V202Field(btFinal,"Dist")),
    CsvSafe(V202Field(btFinal,"Score")),
    CsvSafe(outcomeBest),
    CsvSafe(outcomeWR),
    CsvSafe(outcomeExpR),
    CsvSafe(setupDNA2),CsvSafe(_v1x.SwingState),CsvSafe(Math.Round(_v1x.SwingScore,2)),CsvSafe(_v1x.StructureState),CsvSafe(Math.Round(_v1x.StructureScore,2)),CsvSafe(_v1x.ThreeDriveState),CsvSafe(Math.Round(_v1x.ThreeDriveScore,2)),
    CsvSafe(_v1x.DeltaEfficiencyState),CsvSafe(Math.Round(_v1x.DeltaEfficiencyScore,2)),CsvSafe(_v1x.AcceptRejectState),CsvSafe(Math.Round(_v1x.AcceptRejectScore,2)),CsvSafe(_v1x.BTSequenceState),CsvSafe(Math.Round(_v1x.BTSequenceScore,2)),CsvSafe(_v1x.BTSequenceSide),CsvSafe(Math.Round(_v1x.BTSequenceVolume,2)),CsvSafe(_v1x.AbsSequenceState),CsvSafe(Math.Round(_v1x.AbsSequenceScore,2)),CsvSafe(_v1x.AbsSequenceSide),
    CsvSafe(_v1x.LiquidityTrapState),CsvSafe(Math.Round(_v1x.LiquidityTrapScore,2)),CsvSafe(_v1x.LiquidityTrapSide),CsvSafe(_v1x.AuctionRotationState),CsvSafe(Math.Round(_v1x.AuctionRotationScore,2)),CsvSafe(_v1x.AuctionRotationSide),CsvSafe(_v1x.EdgeMemoryState),CsvSafe(Math.Round(_v1x.EdgeMemoryScore,2)),CsvSafe(_v1x.TimeContextState),CsvSafe(Math.Round(_v1x.TimeContextScore,2)),
    CsvSafe(Math.Round(_v1x.CompositeScore,2)),CsvSafe(_v1x.ResearchKey),
CsvSafe(V202Field(v2aBigTradeTruth,"TruthSource")),CsvSafe(V202Field(v2aBigTradeTruth,"TruthClass")),CsvSafe(V202Field(v2aBigTradeTruth,"IsTape")),CsvSafe(V202Field(v2aBigTradeTruth,"IsCluster")),CsvSafe(V202Field(v2aBigTradeTruth,"IsVAP")),
CsvSafe(V202Field(v2aOutcomePack,"R10")),CsvSafe(V202Field(v2aOutcomePack,"R15")),CsvSafe(V202Field(v2aOutcomePack,"BestR")),CsvSafe(V202Field(v2aOutcomePack,"WorstR")),CsvSafe(V202Field(v2aOutcomePack,"BarsToBest")),CsvSafe(V202Field(v2aOutcomePack,"BarsToFail")),
CsvSafe(V202Field(v2aEdgeQuality2,"State")),CsvSafe(V202Field(v2aEdgeQuality2,"Touches")),CsvSafe(V202Field(v2aEdgeQuality2,"FirstTouch")),
CsvSafe(V202Field(v2aSwingQuality,"State")),CsvSafe(V202Field(v2aSwingQuality,"Score")),
CsvSafe(V202Field(v2aBTSequence2,"State")),CsvSafe(V202Field(v2aBTSequence2,"Side")),CsvSafe(V202Field(v2aBTSequence2,"Volume")),
CsvSafe(V202Field(v2aAbsSequence2,"State")),CsvSafe(V202Field(v2aAbsSequence2,"Side")),CsvSafe(V202Field(v2aAbsSequence2,"Count")),
CsvSafe(V202Field(v2aTimeQuality,"State")),CsvSafe(v2aSetupDNA3),CsvSafe(v2aDiscoveryReady) );

                // The line is buffered and only pushed to disk by the flush condition below.
                v188ResearchWriter.WriteLine(line);

                // A flush happens on termination and on every bar index that is a multiple of 250,
                // which bounds how many rows stay buffered.
                if (State == State.Terminated || snap.BarIndex % 250 == 0)
                    v188ResearchWriter.Flush();
            }
            catch
            {
                // The writer reference is dropped instead of rethrowing, so one failed row stops
                // lab output without stopping the indicator.
                v188ResearchWriter = null;
            }
        }

        
                // ---------------- V2A RESEARCH TRUTH / OUTCOME NORMALIZATION ----------------

        private string V2ABigTradeTruthLayer(string bt)
        {
            // An empty input or a NO_A prefix means no big trade, and every flag is set to 0.
            if (string.IsNullOrEmpty(bt) || bt.StartsWith("NO_A", StringComparison.OrdinalIgnoreCase))
                return "TruthSource=NONE|TruthClass=NO_A|IsTape=0|IsCluster=0|IsVAP=0|IsProxy=0";

            // Src, Class and Flags are upper-cased and joined, so each substring test below
            // searches all three at once.
            string src = (V202Field(bt,"Src") ?? "").ToUpperInvariant();
            string cls = (V202Field(bt,"Class") ?? "").ToUpperInvariant();
            string flags = (V202Field(bt,"Flags") ?? "").ToUpperInvariant();
            string joined = src + "|" + cls + "|" + flags;

            // Any proxy or fallback marker makes the trade a proxy. Proxy forces IsVAP to 1 and
            // IsTape to 0.
            bool isProxy = joined.IndexOf("PROXY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           joined.IndexOf("FALLBACK", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           joined.IndexOf("LARGE_VAP_NODE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           joined.IndexOf("VAP_CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0;

            // VAP is true for any proxy, or when an explicit VAP marker is present.
            bool isVap = isProxy || joined.IndexOf("BT_VAP", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         joined.IndexOf("VAP_ONLY", StringComparison.OrdinalIgnoreCase) >= 0;

            bool isParent = joined.IndexOf("A_PARENT_RECON_TAPE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            joined.IndexOf("PARENT", StringComparison.OrdinalIgnoreCase) >= 0;

            bool isPrint = joined.IndexOf("A_TRUE_PRINT", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isCluster = joined.IndexOf("A_TRUE_TAPE_CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             joined.IndexOf("A_TAPE_PRICE_CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0;

            // Tape needs no proxy marker plus any tape-type marker; even a bare "TAPE" substring
            // counts.
            bool isTape = !isProxy && (isPrint || isCluster || isParent || joined.IndexOf("TAPE", StringComparison.OrdinalIgnoreCase) >= 0);
            bool isClusterOut = isCluster || joined.IndexOf("CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0;

            // Source priority is proxy, print, cluster, parent, generic tape. Example: a string
            // containing both A_TRUE_PRINT and PARENT gives source A_TRUE_PRINT.
            string truthSource =
                isProxy ? "A_VAP_PROXY" :
                isPrint ? "A_TRUE_PRINT" :
                isCluster ? "A_TRUE_TAPE_CLUSTER" :
                isParent ? "A_PARENT_RECON_TAPE" :
                isTape ? "A_TRUE_TAPE" :
                "A_UNKNOWN";

            // Class priority differs from source priority: parent ranks above cluster and print,
            // so the same print-plus-parent input gives class PARENT_RECON.
            string truthClass =
                isProxy ? "VAP_PROXY" :
                isParent ? "PARENT_RECON" :
                isCluster ? "TRUE_TAPE_CLUSTER" :
                isPrint ? "TRUE_PRINT" :
                "RAW";

            // Keywords in Class alone then replace the class, checked in the order ABS, FLIP,
            // EDGE. Example: Class EDGE_ABS becomes ABSORBED.
            if (cls.IndexOf("ABS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                cls.IndexOf("ABSORBED", StringComparison.OrdinalIgnoreCase) >= 0)
                truthClass = "ABSORBED";
            else if (cls.IndexOf("FLIP", StringComparison.OrdinalIgnoreCase) >= 0)
                truthClass = "FLIP";
            else if (cls.IndexOf("EDGE", StringComparison.OrdinalIgnoreCase) >= 0)
                truthClass = "EDGE";

            // The CSV row reads only TruthSource, TruthClass, IsTape, IsCluster and IsVAP from
            // this string.
            return "TruthSource=" + truthSource +
                   "|TruthClass=" + truthClass +
                   "|IsTape=" + (isTape ? "1" : "0") +
                   "|IsCluster=" + (isClusterOut ? "1" : "0") +
                   "|IsVAP=" + (isVap ? "1" : "0") +
                   "|IsProxy=" + (isProxy ? "1" : "0");
        }

        private string V2AOutcomePack(BarOfSnapshot snap, int side)
        {
            // Without a snapshot or a positive tick size, all ratios and bar counts are reported
            // as 0.
            if (snap == null || TickSize <= 0.0)
                return "R10=0|R15=0|R20=0|R30=0|BestR=0|WorstR=0|BarsToBest=0|BarsToFail=0";

            // MFE/MAE are taken at four horizons of 10, 15, 20 and 30 bars for the one given side.
            double m10 = V188FutureMfeTicks(snap, side, 10);
            double d10 = V188FutureMaeTicks(snap, side, 10);
            double m15 = V188FutureMfeTicks(snap, side, 15);
            double d15 = V188FutureMaeTicks(snap, side, 15);
            double m20 = V188FutureMfeTicks(snap, side, 20);
            double d20 = V188FutureMaeTicks(snap, side, 20);
            double m30 = V188FutureMfeTicks(snap, side, 30);
            double d30 = V188FutureMaeTicks(snap, side, 30);

            // Each ratio floors MAE at 1 tick as in the lab row. Example: MFE 9 and MAE 3 give R10
            // = 3.
            double r10 = Math.Round(m10 / Math.Max(1.0, d10), 2);
            double r15 = Math.Round(m15 / Math.Max(1.0, d15), 2);
            double r20 = Math.Round(m20 / Math.Max(1.0, d20), 2);
            double r30 = Math.Round(m30 / Math.Max(1.0, d30), 2);

            // BestR and WorstR are the highest and lowest of the four horizon ratios.
            double bestR = Math.Max(Math.Max(r10,r15), Math.Max(r20,r30));
            double worstR = Math.Min(Math.Min(r10,r15), Math.Min(r20,r30));

            int barsToBest = V2ABarsToBestMove(snap, side, 30);
            // The adverse threshold in ticks is taken from V410BtMinLots.
            int barsToFail = V2ABarsToAdverseMove(snap, side, 30, V410BtMinLots);

            return "R10=" + V225F(r10) +
                   "|R15=" + V225F(r15) +
                   "|R20=" + V225F(r20) +
                   "|R30=" + V225F(r30) +
                   "|BestR=" + V225F(Math.Round(bestR,2)) +
                   "|WorstR=" + V225F(Math.Round(worstR,2)) +
                   "|BarsToBest=" + barsToBest.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   "|BarsToFail=" + barsToFail.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns how many bars after the snapshot the largest favorable excursion within the
        /// lookahead occurred, or 0 if no later snapshot exists.
        /// </summary>
        private int V2ABarsToBestMove(BarOfSnapshot snap, int side, int lookaheadBars)
        {
            if (snap == null || snapshots == null || TickSize <= 0.0) return 0;
            double entry = snap.Close;
            double best = double.MinValue;
            int bestBar = 0;

            // Missing bars in the window are skipped, not treated as zero movement.
            for (int k = snap.BarIndex + 1; k <= snap.BarIndex + lookaheadBars; k++)
            {
                BarOfSnapshot fs;
                if (!snapshots.TryGetValue(k, out fs) || fs == null) continue;
                double favorable = side > 0 ? (fs.High - entry) / TickSize : (entry - fs.Low) / TickSize;
                // A strict greater-than keeps the earliest bar when two bars reach the same
                // extreme. Example: a long at close 100, tick 0.25, and a high of 102 two bars
                // later gives favorable 8 and bestBar 2.
                if (favorable > best)
                {
                    best = favorable;
                    bestBar = k - snap.BarIndex;
                }
            }

            return bestBar;
        }

        /// <summary>
        /// Returns the bar offset at which price first moves adverseTicks or more against the side
        /// from the snapshot close.
        /// </summary>
        private int V2ABarsToAdverseMove(BarOfSnapshot snap, int side, int lookaheadBars, double adverseTicks)
        {
            if (snap == null || snapshots == null || TickSize <= 0.0) return 0;
            double entry = snap.Close;

            // Scanning stops at the first qualifying bar, so the result is the earliest breach.
            for (int k = snap.BarIndex + 1; k <= snap.BarIndex + lookaheadBars; k++)
            {
                BarOfSnapshot fs;
                if (!snapshots.TryGetValue(k, out fs) || fs == null) continue;
                double adverse = side > 0 ? (entry - fs.Low) / TickSize : (fs.High - entry) / TickSize;
                if (adverse >= adverseTicks)
                    return k - snap.BarIndex;
            }

            // 0 means no breach within the window, which shares a value with the invalid-input
            // case.
            return 0;
        }

        private string V2AEdgeQuality2(BarOfSnapshot snap)
        {
            // Counts separate earlier visits to the current edge price within the last 2500 bars.
            if (snap == null || unifiedContext == null || TickSize <= 0.0 || snapshots == null)
                return "State=NO_EDGE|Touches=0|FirstTouch=0";

            string tag = (unifiedContext.EdgeTag ?? "NO_EDGE").ToUpperInvariant();
            double edge = unifiedContext.EdgePrice;

            if (tag == "NO_EDGE" || double.IsNaN(edge) || edge <= 0.0)
                return "State=NO_EDGE|Touches=0|FirstTouch=0";

            int touches = 0;
            // The touch band is 3 ticks when the context reports the edge within 3 ticks,
            // otherwise 2 ticks.
            double proximity = Math.Max(2.0, Math.Abs(unifiedContext.EdgeDistanceTicks) <= 3.0 ? 3.0 : 2.0) * TickSize;
            // The exit band is at least 8 ticks. Example: a 3-tick band gives max(7.5, 8) = 8
            // ticks.
            double exitBand = Math.Max(proximity * 2.5, 8.0 * TickSize);
            int from = Math.Max(0, snap.BarIndex - 2500);
            bool inTouchState = false;
            int lastTouchBar = -1000000;
            int minTouchGap = 8;

            // Only bars before the snapshot count, so the current bar never adds to touches.
            for (int i = from; i < snap.BarIndex; i++)
            {
                BarOfSnapshot fs;
                if (!snapshots.TryGetValue(i, out fs) || fs == null) continue;

                bool touchesEdge = fs.High >= edge - proximity && fs.Low <= edge + proximity;
                bool outside = fs.High < edge - exitBand || fs.Low > edge + exitBand;

                // Touch state is cleared only once a bar lies wholly beyond the exit band, so bars
                // that linger near the edge do not count as new touches.
                if (outside)
                    inTouchState = false;

                // A new touch needs the touch state to be clear and at least 8 bars since the last
                // counted touch.
                if (touchesEdge && !inTouchState && (i - lastTouchBar) >= minTouchGap)
                {
                    touches++;
                    lastTouchBar = i;
                    inTouchState = true;
                }
                else if (touchesEdge)
                {
                    inTouchState = true;
                }
            }

            // CurrentTouch is added to the string but is not one of the keys the CSV row reads.
            bool currentTouch = snap.High >= edge - proximity && snap.Low <= edge + proximity;
            // The label names the touch the current visit would be. Zero prior touches is
            // EDGE_FIRST_TOUCH, 3 or 4 is TESTED, and 5 or more is OVERUSED.
            string state =
                touches <= 0 ? "EDGE_FIRST_TOUCH" :
                touches == 1 ? "EDGE_SECOND_TOUCH" :
                touches == 2 ? "EDGE_THIRD_TOUCH" :
                touches <= 4 ? "EDGE_TESTED" :
                "EDGE_OVERUSED";

            return "State=" + state + "|Touches=" + touches.ToString() + "|FirstTouch=" + (touches == 0 ? "1" : "0") + "|CurrentTouch=" + (currentTouch ? "1" : "0");
        }

        private string V2ASwingQuality(V1XResearchContext v1x)
        {
            if (v1x == null) return "State=SWING_NA|Score=0";
            // The score is clamped to 0..100 first. The STRONG cut comes from
            // V354ChallengeMinForce, so with a value at or above 80 STRONG never appears, and with
            // a value below 35 NORMAL never appears.
            double sScore = Math.Max(0.0, Math.Min(100.0, v1x.SwingScore));
            string state =
                sScore >= 80.0 ? "SWING_POWER" :
                sScore >= V354ChallengeMinForce ? "SWING_STRONG" :
                sScore >= 35.0 ? "SWING_NORMAL" :
                "SWING_WEAK";

            // "_HOLD" is added only when the swing state mentions HOLD and the clamped score is at
            // least 50.
            if (!string.IsNullOrEmpty(v1x.SwingState))
            {
                if (v1x.SwingState.IndexOf("HOLD", StringComparison.OrdinalIgnoreCase) >= 0 && sScore >= 50.0)
                    state += "_HOLD";
            }

            return "State=" + state + "|Score=" + V225F(Math.Round(sScore,2));
        }

        private string V2ABTSequence2(BarOfSnapshot snap)
        {
            // Looks at the six bars ending at the snapshot bar, asking V205BigTradeFinal about
            // each stored snapshot.
            if (snap == null || snapshots == null)
                return "State=BTSEQ_NA|Side=0|Volume=0";

            int buyBars = 0;
            int sellBars = 0;
            double buyVolume = 0.0;
            double sellVolume = 0.0;
            int lastSide = 0;

            // Math.Max keeps the window from starting below bar 0 near the start of the data.
            for (int i = Math.Max(0, snap.BarIndex - 5); i <= snap.BarIndex; i++)
            {
                BarOfSnapshot fs;
                if (!snapshots.TryGetValue(i, out fs) || fs == null) continue;

                string bt = V205BigTradeFinal(fs);
                if (string.IsNullOrEmpty(bt) || bt.StartsWith("NO_A", StringComparison.OrdinalIgnoreCase))
                    continue;

                int s = 0;
                // Side is accepted as a word containing BUY or SELL, as B or S, or as 1 or -1;
                // anything else counts as no side.
                string bside = V202Field(bt,"Side").ToUpperInvariant();
                if (bside.IndexOf("BUY", StringComparison.OrdinalIgnoreCase) >= 0 || bside == "B" || bside == "1") s = 1;
                else if (bside.IndexOf("SELL", StringComparison.OrdinalIgnoreCase) >= 0 || bside == "S" || bside == "-1") s = -1;

                double vol = 0.0;
                // A Vol that fails to parse leaves vol at 0, so that bar adds a side count but no
                // volume.
                double.TryParse(V202Field(bt,"Vol"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out vol);

                if (s > 0) { buyBars++; buyVolume += Math.Max(0.0, vol); }
                if (s < 0) { sellBars++; sellVolume += Math.Max(0.0, vol); }
                if (s != 0) lastSide = s;
            }

            string state = "BTSEQ_NONE";
            int side = buyVolume >= sellVolume ? 1 : -1;
            double vol2 = Math.Max(buyVolume, sellVolume);

            // FLIP needs at least two buy and two sell bars. It takes precedence over a three-bar
            // stack, which takes precedence over a single-sided volume label.
            if (buyBars >= 2 && sellBars >= 2) state = "BTSEQ_FLIP";
            else if (buyBars >= 3) state = "BTSEQ_BUY_STACK";
            else if (sellBars >= 3) state = "BTSEQ_SELL_STACK";
            else if (vol2 > 0.0) state = side > 0 ? "BTSEQ_BUY" : "BTSEQ_SELL";

            // When both sides appear, the reported side becomes the most recent side seen instead
            // of the larger volume. Example: buy 500 then sell 200 reports Side -1.
            if (lastSide != 0 && buyBars > 0 && sellBars > 0) side = lastSide;

            return "State=" + state + "|Side=" + side.ToString() + "|Volume=" + V225F(Math.Round(vol2,2));
        }

        private string V2AAbsSequence2(BarOfSnapshot snap)
        {
            // Flags absorption-like bars in the six bars ending at the snapshot bar.
            if (snap == null || snapshots == null)
                return "State=ABSSEQ_NA|Side=0|Count=0";

            int count = 0;
            int sideScore = 0;

            for (int i = Math.Max(0, snap.BarIndex - 5); i <= snap.BarIndex; i++)
            {
                BarOfSnapshot fs;
                if (!snapshots.TryGetValue(i, out fs) || fs == null) continue;

                // The range is floored at one tick, so a zero-range bar does not divide by zero.
                double range = Math.Max(TickSize, fs.High - fs.Low);
                double body = Math.Abs(fs.Close - fs.Open);
                double total = Math.Max(1.0, fs.Buy + fs.Sell);
                double absDelta = Math.Abs(fs.Delta);

                // A bar needs at least 80 total volume, a body no more than 35% of its range, and
                // |delta| of at least 49. Fallback snapshots have zero buy and sell, so they never
                // qualify. Example: buy 70, sell 10, delta 60, body 1 tick, range 4 ticks gives
                // 0.25, which qualifies.
                bool abs = total >= 80.0 && body / range <= 0.35 && absDelta >= 49.0;
                if (!abs) continue;

                count++;
                // Each bar votes against its delta: positive delta adds -1 and zero or negative
                // delta adds +1.
                sideScore += fs.Delta > 0.0 ? -1 : 1;
            }

            // A tied vote reports side 0.
            int side = sideScore > 0 ? 1 : sideScore < 0 ? -1 : 0;
            string state = count >= 3 ? "ABSSEQ_STACK" : count >= 2 ? "ABSSEQ_DOUBLE" : count == 1 ? "ABSSEQ_SINGLE" : "ABSSEQ_NONE";

            return "State=" + state + "|Side=" + side.ToString() + "|Count=" + count.ToString();
        }

        private string V2ATimeQuality(BarOfSnapshot snap, V1XResearchContext v1x)
        {
            // Labels the bar by calendar and clock position after V356GCanonicalEastern converts
            // its time.
            if (snap == null) return "State=TIME_NA";

            string baseState = v1x == null ? "" : (v1x.TimeContextState ?? "");
            DateTime t = V356GCanonicalEastern(snap.Time);

            // Month start is days 1 to 3. Month end is the last three days, so days 28 to 30 in a
            // 30-day month.
            bool monthStart = t.Day <= 3;
            bool monthEnd = t.Day >= DateTime.DaysInMonth(t.Year, t.Month) - 2;
            bool weekStart = t.DayOfWeek == DayOfWeek.Monday;
            bool weekEnd = t.DayOfWeek == DayOfWeek.Friday;
            // 570 to 630 minutes is 09:30 to 10:30, and 900 to 960 is 15:00 to 16:00, both
            // inclusive, on the converted clock.
            bool openHour = t.TimeOfDay.TotalMinutes >= 570 && t.TimeOfDay.TotalMinutes <= 630;
            bool closeWindow = t.TimeOfDay.TotalMinutes >= 900 && t.TimeOfDay.TotalMinutes <= 960;

            string state = "TIME_NORMAL";
            // Only one label applies, in the order month, week, first hour, close window. A Monday
            // on day 2 reads MONTH_OPEN.
            if (monthStart) state = "MONTH_OPEN";
            else if (monthEnd) state = "MONTH_CLOSE";
            else if (weekStart) state = "WEEK_OPEN";
            else if (weekEnd) state = "WEEK_CLOSE";
            else if (openHour) state = "FIRST_HOUR";
            else if (closeWindow) state = "CLOSE_WINDOW";

            // The V1X time state is appended after a "+" when it is present and not TIME_NA.
            if (!string.IsNullOrEmpty(baseState) && baseState != "TIME_NA")
                state += "+" + baseState;

            return "State=" + state;
        }

        private string V2ASetupDNA3(BarOfSnapshot snap, string setupClass, string bestEntry, string btFinal, string lqFull, string mgFull, string acState, string evrClass, string seqPrimary, V1XResearchContext v1x, string btTruth, string edgeQ2, string swingQ, string timeQ)
        {
            // Joins the main labels into one DNA string, with placeholders where the context or
            // v1x object is missing.
            string edgeTag = unifiedContext != null ? (unifiedContext.EdgeTag ?? "NO_EDGE") : "NO_EDGE";
            string btSource = V202Field(btTruth,"TruthSource");
            string btClass = V202Field(btTruth,"TruthClass");
            string edgeQState = V202Field(edgeQ2,"State");
            string swingState = V202Field(swingQ,"State");
            string timeState = V202Field(timeQ,"State");
            // A null v1x gives STRUCT_NA and 3D_NA; otherwise its own state strings are used as
            // they are.
            string structure = v1x == null ? "STRUCT_NA" : v1x.StructureState;
            string drive = v1x == null ? "3D_NA" : v1x.ThreeDriveState;

            // Field order and the short keys SET, E, EQ, BT and so on make up the DNA text.
            // Changing them changes every DNA value, so DNA values from before and after the
            // change no longer match.
            return "SET=" + (setupClass ?? "NA") +
                   "|E=" + edgeTag +
                   "|EQ=" + edgeQState +
                   "|BT=" + btSource + ":" + btClass +
                   "|LQ=" + V202Field(lqFull,"State") +
                   "|AC=" + (acState ?? "NA") +
                   "|EVR=" + (evrClass ?? "NA") +
                   "|SEQ=" + (seqPrimary ?? "NA") +
                   "|ENTRY=" + (bestEntry ?? "NA") +
                   "|SW=" + swingState +
                   "|ST=" + structure +
                   "|3D=" + drive +
                   "|T=" + timeState;
        }
    }
}
