/*
 * Records one live-forward research run. Starting the run creates three timestamped CSV files in
 * the NinjaTrader user data folder and writes their headers. V287OpenCase turns a directional
 * signal into a hypothetical trade, with a fixed-tick stop and a risk-reward target, and logs it
 * to the case file and the pending list. V287UpdatePendingCases checks that list against each
 * snapshot and writes an outcome row once the stop, the target, both, or the bar horizon is
 * reached. Closing the run censors the cases still pending, writes a manifest of counters and
 * paths, then flushes and disposes the writers; writer failures are counted, not thrown.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // v287 live-forward research: realtime bar rows, opened cases and their outcomes, written beside the MBO shadow files.
        private string V287Fmt(double value) { return V225F(value); }
        private string V287Bool(bool value) { return V225B(value); }

        /// <summary>
        /// Column order for the bar CSV; any row appended to the bar file must emit its values in
        /// exactly this order to stay aligned with the header.
        /// </summary>
        private const string V287BarHeader = "RunId,Time,Bar,Instrument,Close,High,Low,Volume,Delta,Session,Regime,EdgeTag,EdgePrice,EdgeDistanceTicks,FirstTouch,SetupSide,SetupFamily,SetupCode,SetupScore,CalibratedEdgeScore,ChampionEntryModel,EventRole,ResearchPriority,CalibrationAction,CalibrationReason,FamilyPrior,SessionAdjustment,EdgeAdjustment,VetoPenalty,SetupChartConfirmed,SetupLane,SetupReason,DominantEventSide,DominantEventCode,DominantEventScore,EventStack,TrueEventCount,ProxyEventCount,AlignedTrueEventCount,SourceQuality,MboState,MboConfirm,MboVeto,MboConfirmScore,MboVetoScore,MboReason,MboAvailable,MboHealthy,MboDecisionEligible,MboQuality,MboAgeMs,MboCoverage,MboEdgeCoverage,MboParity,MboBidVol,MboAskVol,MboBidOrders,MboAskOrders,MboQueueImbalance,AddBid3S,AddAsk3S,CancelBid3S,CancelAsk3S,ExecBid3S,ExecAsk3S,RefillBid3S,RefillAsk3S,MoveBid3S,MoveAsk3S,PullStackSide,PullStackScore,RefillSide,RefillScore,PassiveAbsSide,PassiveAbsScore,SpoofSide,SpoofScore,VacuumSide,VacuumScore,WallBiasSide,WallBiasScore,EdgeWallSide,EdgeWallPrice,EdgeWallScore,AggressiveOrderSide,AggressiveOrderScore,IcebergSide,IcebergScore,IcebergPrice,IcebergClass,AggIceSide,AggIceScore,TrappedIceSide,TrappedIceScore,FrontRunSide,FrontRunScore,QueueDepletionSide,QueueDepletionScore,QueueSweepSide,QueueSweepScore,HftSide,HftScore,BigTradeSide,BigTradeScore,FlipSide,FlipScore,MboEventStack";

        private void V287StartLiveForwardResearch()
        {
            // Runs at most once per instance: after the run is started or closed, later calls
            // return, so a closed run is never reopened and its files are never recreated.
            if (v286LiveForwardStarted || v286LiveForwardClosed) return;
            try
            {
                // The local timestamp plus the first eight hex digits of a fresh GUID, so two runs
                // started in the same second still get distinct file names and run ids.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                string dir = NinjaTrader.Core.Globals.UserDataDir;
                v286LiveRunId = "LF_" + stamp + "_" + (Instrument == null ? "NA" : Instrument.FullName.Replace(' ', '_'));
                v286LiveBarPath = Path.Combine(dir, "RENMETO_GC_LIVE_FORWARD_BARS_" + stamp + ".csv");
                v286LiveCasePath = Path.Combine(dir, "RENMETO_GC_LIVE_FORWARD_CASES_" + stamp + ".csv");
                v286LiveOutcomePath = Path.Combine(dir, "RENMETO_GC_LIVE_FORWARD_OUTCOMES_" + stamp + ".csv");
                v286LiveManifestPath = Path.Combine(dir, "RENMETO_GC_LIVE_FORWARD_MANIFEST_" + stamp + ".txt");
                // Append is false, so each path is created or overwritten; the manifest writer is
                // opened only at close.
                v286LiveBarWriter = new StreamWriter(v286LiveBarPath, false, System.Text.Encoding.UTF8);
                v286LiveCaseWriter = new StreamWriter(v286LiveCasePath, false, System.Text.Encoding.UTF8);
                v286LiveOutcomeWriter = new StreamWriter(v286LiveOutcomePath, false, System.Text.Encoding.UTF8);
                v286LiveBarWriter.WriteLine(V287BarHeader);
                v286LiveCaseWriter.WriteLine("RunId,CaseId,OpenTime,OpenBar,Source,Side,Family,Code,Score,Reason,EntryPrice,StopPrice,TargetPrice,HorizonBars");
                v286LiveOutcomeWriter.WriteLine("RunId,CaseId,Source,Side,Family,Code,Score,OpenBar,CloseBar,BarsHeld,EntryPrice,StopPrice,TargetPrice,Outcome,MfeTicks,MaeTicks");
                // Set only after all three writers exist and hold their headers; if any step
                // throws, the catch disposes whatever was opened and the run stays unstarted,
                // which turns V287OpenCase into a no-op.
                v286LiveForwardStarted = true;
            }
            catch
            {
                v286WriterErrors++;
                V287DisposeLiveWriters();
            }
        }

        /// <summary>
        /// Outcome horizon in bars, never below 5, even if V357BOutcomeHorizonBars is smaller.
        /// </summary>
        private int V287HorizonBars() { return Math.Max(5, V357BOutcomeHorizonBars); }

        private void V287OpenCase(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, string source, int side, string family, string code, double score, string reason)
        {
            // Side 0 has no direction for the stop and target arithmetic, and a tick size of 0 or
            // less would break the tick conversion, so both skip the case.
            if (!v286LiveForwardStarted || v286LiveCaseWriter == null || snap == null || side == 0 || TickSize <= 0) return;
            string episode = (source ?? "NA") + "|" + side.ToString(CultureInfo.InvariantCulture) + "|" + (family ?? "NONE");
            int last;
            // Cooldown per source, side and family: with a cooldown of 3 and a last open at bar
            // 100, bars 101 to 103 are skipped and bar 104 opens; the floor of 1 always blocks a
            // repeat on the same bar or the next one.
            if (v286LastEpisodeBar.TryGetValue(episode, out last) && snap.BarIndex - last <= Math.Max(1, V292ComposerEpisodeCooldownBars)) return;
            // Updated only when a case actually opens, so signals skipped by the cooldown do not
            // extend it.
            v286LastEpisodeBar[episode] = snap.BarIndex;
            // The stop is at least 4 ticks, and the target distance is the stop distance times the
            // RR floored at 1; for example, close 2000, side +1, 8 ticks, TickSize 0.1 and RR 2
            // give stop 1999.2 and target 2001.6, while side -1 gives 2000.8 and 1998.4.
            int stopTicks = Math.Max(4, V357BStopTicks);
            V287LiveForwardCase c = new V287LiveForwardCase
            {
                CaseId = v286LiveRunId + "_" + (v286NextCaseId++).ToString(CultureInfo.InvariantCulture),
                Source = source ?? "NA", Side = side, Family = family ?? "NONE", Code = code ?? "NONE", Score = score, Reason = reason ?? "NONE",
                OpenBar = snap.BarIndex, OpenTime = snap.Time, EntryPrice = snap.Close,
                StopPrice = snap.Close - side * stopTicks * TickSize,
                TargetPrice = snap.Close + side * Math.Max(1.0, V286ComposerMinStructuralRR) * stopTicks * TickSize
            };
            // The case joins the pending list before the CSV write, so a failed write still leaves
            // its outcome tracked.
            v286PendingCases.Add(c);
            v286CasesOpened++;
            try
            {
                // Each field passes through CsvSafe; the horizon written here is the value at
                // open, while the update loop re-reads V287HorizonBars on every bar.
                v286LiveCaseWriter.WriteLine(string.Join(",", new object[] { v286LiveRunId, c.CaseId, V225T(c.OpenTime), c.OpenBar, c.Source, c.Side, c.Family, c.Code, V287Fmt(c.Score), c.Reason,
                    V287Fmt(c.EntryPrice), V287Fmt(c.StopPrice), V287Fmt(c.TargetPrice), V287HorizonBars() }.Select(CsvSafe)));
            }
            catch { v286WriterErrors++; }
        }

        // Follows every open case on each completed bar: stop, target, both (ambiguous) or horizon.
        private void V287UpdatePendingCases(BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0) return;
            // Walks backwards so that RemoveAt on a finished case does not shift the cases still
            // to be visited.
            for (int i = v286PendingCases.Count - 1; i >= 0; i--)
            {
                V287LiveForwardCase c = v286PendingCases[i];
                if (c == null) { v286PendingCases.RemoveAt(i); continue; }
                // The opening bar is never evaluated; excursions and exits start on the next bar.
                if (snap.BarIndex <= c.OpenBar) continue;
                c.BarsHeld = snap.BarIndex - c.OpenBar;
                // Excursions only grow and are measured in ticks from entry: a long at 2000 that
                // sees high 2000.5 and low 1999.8 with TickSize 0.1 gives MFE 5 and MAE 2.
                c.MfeTicks = Math.Max(c.MfeTicks, c.Side > 0 ? (snap.High - c.EntryPrice) / TickSize : (c.EntryPrice - snap.Low) / TickSize);
                c.MaeTicks = Math.Max(c.MaeTicks, c.Side > 0 ? (c.EntryPrice - snap.Low) / TickSize : (snap.High - c.EntryPrice) / TickSize);
                bool stop = c.Side > 0 ? snap.Low <= c.StopPrice : snap.High >= c.StopPrice;
                bool target = c.Side > 0 ? snap.High >= c.TargetPrice : snap.Low <= c.TargetPrice;
                // When one bar reaches both stop and target, their order inside the bar is
                // unknown, so the case is flagged ambiguous; stop and target take precedence over
                // TIME, and null keeps the case open.
                string outcome = stop && target ? "AMBIGUOUS_BOTH_HIT" : stop ? "SL" : target ? "TP" : c.BarsHeld >= V287HorizonBars() ? "TIME" : null;
                if (outcome == null) continue;
                V287WriteOutcome(c, snap.BarIndex, outcome);
                v286CasesFinalized++;
                v286PendingCases.RemoveAt(i);
            }
        }

        private void V287WriteOutcome(V287LiveForwardCase c, int closeBar, string outcome)
        {
            if (v286LiveOutcomeWriter == null || c == null) return;
            try
            {
                v286LiveOutcomeWriter.WriteLine(string.Join(",", new object[] { v286LiveRunId, c.CaseId, c.Source, c.Side, c.Family, c.Code, V287Fmt(c.Score), c.OpenBar, closeBar, c.BarsHeld,
                    V287Fmt(c.EntryPrice), V287Fmt(c.StopPrice), V287Fmt(c.TargetPrice), outcome, V287Fmt(c.MfeTicks), V287Fmt(c.MaeTicks) }.Select(CsvSafe)));
            }
            catch { v286WriterErrors++; }
        }

        private void V287FlushLiveForward(bool force)
        {
            // Flushes only when the bar count is a multiple of ten (0, 10, 20, ...) unless forced.
            if (!force && (v286LiveBarsWritten % 10) != 0) return;
            try
            {
                if (v286LiveBarWriter != null) v286LiveBarWriter.Flush();
                if (v286LiveCaseWriter != null) v286LiveCaseWriter.Flush();
                if (v286LiveOutcomeWriter != null) v286LiveOutcomeWriter.Flush();
            }
            catch { v286WriterErrors++; }
        }

        private void V287CloseLiveForwardResearch(string reason)
        {
            if (!v286LiveForwardStarted || v286LiveForwardClosed) return;
            // Marked closed before any writing, so a repeated close returns at the guard.
            v286LiveForwardClosed = true;
            foreach (V287LiveForwardCase c in v286PendingCases)
            {
                // Cases still pending are censored rather than resolved; their close bar is the
                // last evaluated bar, or the open bar if none was evaluated.
                V287WriteOutcome(c, c.OpenBar + c.BarsHeld, "CENSORED_" + (reason ?? "CLOSE"));
                v286CasesCensored++;
            }
            v286PendingCases.Clear();
            try
            {
                v286LiveManifestWriter = new StreamWriter(v286LiveManifestPath, false, System.Text.Encoding.UTF8);
                v286LiveManifestWriter.WriteLine("RunId=" + v286LiveRunId);
                v286LiveManifestWriter.WriteLine("CloseReason=" + (reason ?? "NONE"));
                v286LiveManifestWriter.WriteLine("ClosedLocal=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                v286LiveManifestWriter.WriteLine("Instrument=" + (Instrument == null ? "NA" : Instrument.FullName));
                v286LiveManifestWriter.WriteLine("BarsWritten=" + v286LiveBarsWritten.ToString(CultureInfo.InvariantCulture));
                v286LiveManifestWriter.WriteLine("CasesOpened=" + v286CasesOpened.ToString(CultureInfo.InvariantCulture));
                v286LiveManifestWriter.WriteLine("CasesFinalized=" + v286CasesFinalized.ToString(CultureInfo.InvariantCulture));
                v286LiveManifestWriter.WriteLine("CasesCensored=" + v286CasesCensored.ToString(CultureInfo.InvariantCulture));
                v286LiveManifestWriter.WriteLine("WriterErrors=" + v286WriterErrors.ToString(CultureInfo.InvariantCulture));
                v286LiveManifestWriter.WriteLine("BarPath=" + v286LiveBarPath);
                v286LiveManifestWriter.WriteLine("CasePath=" + v286LiveCasePath);
                v286LiveManifestWriter.WriteLine("OutcomePath=" + v286LiveOutcomePath);
            }
            catch { v286WriterErrors++; }
            // Forced flush before disposal, so buffered rows reach disk even when the bar count is
            // not a multiple of ten.
            V287FlushLiveForward(true);
            V287DisposeLiveWriters();
        }

        private void V287DisposeLiveWriters()
        {
            // Each dispose has its own catch, so one failing writer cannot keep the others open;
            // nulling the fields makes later writes no-ops through their null guards.
            try { if (v286LiveBarWriter != null) v286LiveBarWriter.Dispose(); } catch { }
            try { if (v286LiveCaseWriter != null) v286LiveCaseWriter.Dispose(); } catch { }
            try { if (v286LiveOutcomeWriter != null) v286LiveOutcomeWriter.Dispose(); } catch { }
            try { if (v286LiveManifestWriter != null) v286LiveManifestWriter.Dispose(); } catch { }
            v286LiveBarWriter = null; v286LiveCaseWriter = null; v286LiveOutcomeWriter = null; v286LiveManifestWriter = null;
        }

        // Strongest eligible MBO event of the bar: the qualified impact first, else the strongest single driver.
        private void V287ResolveMboEvent(V238ResearchFeatureSnapshot f, out int side, out double score, out string code)
        {
            side = 0; score = 0.0; code = "MBO_NONE";
            // Leaves side 0, score 0 and MBO_NONE unless the MBO data is available, healthy and
            // decision-eligible.
            if (f == null || !f.MboAvailable || !f.MboHealthy || !f.MboDecisionEligible) return;
            // A qualified impact with a direction wins outright, even over a higher-scoring single
            // driver.
            if (f.MboImpactQualified && f.MboImpactSide != 0)
            {
                side = f.MboImpactSide; score = f.MboImpactScore; code = f.MboImpactCode ?? "MBO_IMPACT";
                return;
            }
            int s = 0; double best = 0.0; string c = "MBO_NONE";
            // Keeps the highest positive score that has a nonzero side; the strict greater-than
            // means ties keep the earlier tag (IB at 0.6 beats PA at 0.6), and all-zero scores
            // leave MBO_NONE.
            Action<string, int, double> take = delegate(string tag, int eventSide, double eventScore)
            {
                if (eventSide != 0 && eventScore > best) { best = eventScore; s = eventSide; c = "MBO_" + tag; }
            };
            take("IB", f.MboIcebergSide, f.MboIcebergScore);
            take("TI", f.MboTrappedIcebergSide, f.MboTrappedIcebergScore);
            take("AIB", f.MboAggressiveIcebergSide, f.MboAggressiveIcebergScore);
            take("PA", f.MboPassiveAbsorptionSide, f.MboPassiveAbsorptionScore);
            take("QD", f.MboQueueDepletionSide, f.MboQueueDepletionScore);
            take("RF", f.MboRefillSide, f.MboRefillScore);
            take("PS", f.MboPullStackSide, f.MboPullStackScore);
            take("VQ", f.MboVacuumSide, f.MboVacuumScore);
            take("QS", f.MboQueueSweepSide, f.MboQueueSweepScore);
            take("AG", f.MboAggressiveOrderSide, f.MboAggressiveOrderScore);
            // The spoof side is negated, so a spoof reported on side +1 competes here as a -1
            // event.
            take("SF", -f.MboSpoofSide, f.MboSpoofScore);
            take("FR", f.MboFrontRunSide, f.MboFrontRunScore);
            side = s; score = best; code = c;
        }
    }
}
