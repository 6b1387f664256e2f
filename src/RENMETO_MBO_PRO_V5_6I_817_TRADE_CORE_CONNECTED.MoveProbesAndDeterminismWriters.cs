/*
 * Processes each completed bar for discovery research and writes three kinds of CSV journals:
 * movement-probe rows, determinism-audit rows and order-book summary rows.
 * V357BProcessCompletedBar runs once per bar index, opens the discovery writers on first use,
 * advances existing candidates and probes, runs the detectors that need the shared unifiedContext
 * to match the bar, and finally queues a new move probe for that bar. V357BWriteMoveProbe turns a
 * probe into one classified row. The determinism and MBO writers are opened once per run under a
 * time-plus-random file name, and each row writer remembers its last written bar so that no bar is
 * written twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V357B Light discovery probes

        /// <summary>
        /// Captures the bar's context at the moment the probe is created: source price, session,
        /// edge, delta, sequence DNA and event stacks. When the context or the features are
        /// missing, it substitutes sentinel strings or NaN, so every string field in the row is
        /// non-null. The excursion fields (UpMfeTicks, DownMfeTicks, Age, First*) are not set here.
        /// </summary>
        private void V357BAddMoveProbe(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, UnifiedMarketContext ctx)
        {
            // A null snapshot queues nothing, so every probe added here carries a real source bar,
            // time and price.
            if (snap == null)
                return;

            var p = new V357BMoveProbe();
            p.SourceBar = snap.BarIndex;
            p.SourceTime = snap.Time;
            p.SourcePrice = snap.Close;
            // Falls back to "TIME_NA" when no session phase is returned, which keeps the CSV
            // column from being empty.
            p.Session = V304SessionPhase(snap.Time) ?? "TIME_NA";
            p.EdgeTag = ctx == null ? "NO_EDGE" : (ctx.EdgeTag ?? "NO_EDGE");
            // NaN, not zero, marks a missing edge, so a real zero distance can still be told apart
            // from "no edge".
            p.EdgePrice = ctx == null ? double.NaN : ctx.EdgePrice;
            p.EdgeDistanceTicks = ctx == null ? double.NaN : ctx.EdgeDistanceTicks;
            p.Delta = snap.Delta;
            p.DeltaSource = snap.DeltaSource ?? "NA";
            p.DeltaReliable = snap.DeltaReliable;
            p.SequenceDna = V304SequenceDna(snap, 8);
            p.EventStack = f == null ? "NONE" : (f.EventStack ?? "NONE");
            p.MboEventStack = f == null ? "MBO_NONE" : (f.MboEventStack ?? "MBO_NONE");
            // The probe joins the shared v357bMoveProbes list, which V357BUpdateMoveProbes
            // advances on later completed bars.
            v357bMoveProbes.Add(p);
        }

        /// <summary>
        /// Writes one movement row; `censored` is copied unchanged into the last column.
        /// </summary>
        private void V357BWriteMoveProbe(V357BMoveProbe p, bool censored)
        {
            // If the movement writer is not open, the row is dropped without error.
            if (p == null || v357bMovementWriter == null)
                return;

            // The first matching branch wins, so the order matters. The CLEAN classes also require
            // the opposite side to stay under 30 ticks. Example: Up 45, Down 35 fails every CLEAN
            // test because Down is not below 30, and then matches TWO_SIDED_30. NaN excursions
            // fail every comparison and end as NO_30_MOVE.
            string cls =
                p.UpMfeTicks >= V354ChallengeMinForce && p.DownMfeTicks < 30.0 ? "UP_60_CLEAN"
                : p.DownMfeTicks >= V354ChallengeMinForce && p.UpMfeTicks < 30.0 ? "DOWN_60_CLEAN"
                : p.UpMfeTicks >= V354LowImpact && p.DownMfeTicks < 30.0 ? "UP_40_CLEAN"
                : p.DownMfeTicks >= V354LowImpact && p.UpMfeTicks < 30.0 ? "DOWN_40_CLEAN"
                : p.UpMfeTicks >= 30.0 && p.DownMfeTicks >= 30.0 ? "TWO_SIDED_30"
                : p.UpMfeTicks >= 30.0 ? "UP_30"
                : p.DownMfeTicks >= 30.0 ? "DOWN_30"
                : "NO_30_MOVE";

            // Both times come from the same raw time through the canonical converters, so rows are
            // comparable across runs.
            DateTime utc = V356GCanonicalUtc(p.SourceTime);
            DateTime et = V356GCanonicalEastern(p.SourceTime);
            // Columns are positional, so inserting or reordering a cell shifts every later field
            // for anything reading the file. Age is capped at 15 before it is written.
            var row = new[]
            {
                "V357C_MOVEMENT_BACKTRACK_V1", v357bRunStamp,
                V225T(utc), V225D(et), V225I(p.SourceBar), V225F(p.SourcePrice), p.Session,
                p.EdgeTag, V225F(p.EdgePrice), V225F(p.EdgeDistanceTicks), V225F(p.Delta), p.DeltaSource,
                V225B(p.DeltaReliable), p.SequenceDna, p.EventStack, p.MboEventStack, V225I(Math.Min(15, p.Age)),
                V225F(p.UpMfeTicks), V225F(p.DownMfeTicks), V225I(p.FirstUp30), V225I(p.FirstUp40),
                V225I(p.FirstUp60), V225I(p.FirstDown30), V225I(p.FirstDown40), V225I(p.FirstDown60),
                cls, V225B(censored)
            };
            // Each cell passes through CsvSafe before the cells are joined with commas, so
            // embedded separators cannot split a column.
            v357bMovementWriter.WriteLine(string.Join(",", row.Select(CsvSafe).ToArray()));
            v357bMovementRows++;
            // A flush is only forced on every 250th row; rows written in between sit in the
            // writer's buffer until then.
            if (v357bMovementRows % 250 == 0)
                v357bMovementWriter.Flush();
        }

        /// <summary>
        /// Drives all per-bar discovery work. The order of steps is significant: existing
        /// candidates and probes are advanced first, proposals are gathered, they are resolved
        /// once, and only then is the new probe queued.
        /// </summary>
        private void V357BProcessCompletedBar(BarOfSnapshot snap)
        {
            // Does nothing when the discovery state disallows it or when there is no snapshot.
            if (!V357BDiscoveryStateAllowed() || snap == null)
                return;
            // Repeated calls for the same bar index return here, so candidates and probes are
            // never advanced twice on one bar.
            if (snap.BarIndex == v357bLastProcessedBar)
                return;
            // Writers are opened on the first allowed bar rather than up front.
            if (v357bCandidateWriter == null)
                V357BOpenDiscoveryWriters();

            // The bar is recorded before the updates run, so the duplicate guard holds even if a
            // later step throws.
            v357bLastProcessedBar = snap.BarIndex;
            V357BUpdateCandidates(snap);
            // Probes are advanced before this bar's own probe is added at the end, so a new probe
            // is never measured against its source bar.
            V357BUpdateMoveProbes(snap);

            V238ResearchFeatureSnapshot f = V357BFeature(snap.BarIndex);
            // The shared context is read once into a local, so every detector below sees the same
            // instance.
            UnifiedMarketContext ctx = unifiedContext;
            // Every stage appends to this one list, and V357BResolveAndEmit consumes it in a
            // single pass.
            List<V357BProposal> proposalRows = new List<V357BProposal>();
            V357BAdvanceEsrr(snap, f, proposalRows);
            if (V357CEnableBarResearch)
                V357BAdvanceBar(snap, f, proposalRows);

            // The detectors run only when the context was built for this exact bar. With a stale
            // context they are skipped, but the ESRR advance, the resolve and the probe still run.
            if (ctx != null && ctx.BarIndex == snap.BarIndex)
            {
                V357BDetectOdt(snap, f, ctx, proposalRows);
                V357BDetectDnf(snap, f, ctx, proposalRows);
                V357BDetectNewEsrrSweep(snap, ctx);
                if (V357CEnableBarResearch)
                {
                    V357BDetectNewBarBreak(snap, f, ctx);
                }
            }

            V357BResolveAndEmit(snap, f, proposalRows);
            // Runs last so the probe records the same features and context the detectors used.
            V357BAddMoveProbe(snap, f, ctx);
        }

        #endregion

        /// <summary>
        /// Opens the audit file at most once; it is a no-op when the audit is disabled or the file
        /// is already open.
        /// </summary>
        private void V356GOpenDeterminismWriter()
        {
            if (!V356GEnableDeterminismAudit || v356gDeterminismWriter != null)
                return;
            try
            {
                // Local time plus the first 8 hex characters of a new Guid, so two runs started in
                // the same second still get distinct files.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                string path = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "AK_GC_V356G_DETERMINISM_" + stamp + ".csv");
                // Overwrites any file with the same name. The buffer size comes from
                // V30LifeShrinkAbove; StreamWriter throws when that size is not positive, and the
                // catch then leaves the audit off.
                v356gDeterminismWriter = new StreamWriter(path, false, System.Text.Encoding.UTF8, V30LifeShrinkAbove);
                // This header fixes the column order that V356GWriteDeterminismRow must reproduce
                // one-for-one, ending with SnapshotHash.
                v356gDeterminismWriter.WriteLine("RawTime,CanonicalET,CanonicalUTC,CanonicalSession,TradingDay,BarIndex,Open,High,Low,Close,BarDelta,DeltaSource,DeltaReliable,VapCoveragePct,EdgeTag,EdgeFamily,EdgePrice,EdgeDistanceTicks,SetupFamily,SetupCode,SetupSide,SetupScore,DominantEventSide,DominantEventScore,MidasId,MidasStableKey,MidasSource,MidasSide,MidasVwap,MidasDistanceTicks,MidasState,MidasFirstTouch,MidasClusterCount,MFTPeekSide,MFTPeekReason,MFTActualSide,MFTCompactAllowed,MCSRaw,MCSCompactAllowed,SERRaw,SERRawSide,SERSkippedByPriorLane,PendingWinner,PendingWinnerSide,PendingWinnerPriority,MboState,MboQuality,MboHealthy,MboEligible,MboAgeMs,MboParity,MboParitySampleN,MboEventStack,SnapshotHash");
            }
            catch
            {
                // Any failure leaves the writer null, which makes every later row write return
                // early.
                v356gDeterminismWriter = null;
            }
        }

        /// <summary>
        /// Flushes and releases the audit file; the writer may be null already.
        /// </summary>
        private void V356GCloseDeterminismWriter()
        {
            try
            {
                if (v356gDeterminismWriter != null)
                {
                    v356gDeterminismWriter.Flush();
                    v356gDeterminismWriter.Dispose();
                }
            }
            catch
            {
            }
            // The writer is cleared even if flush or dispose threw, so a later open call can
            // create a fresh file.
            v356gDeterminismWriter = null;
        }

        /// <summary>
        /// Builds a pipe-joined string of the bar, edge, setup, MIDAS key and MBO state, then
        /// hashes it. Time enters only as canonical UTC in round-trip "O" format. Fields such as
        /// raw time, MBO age and parity score are not part of the string, so they do not change the
        /// hash.
        /// </summary>
        private string V356GSnapshotHash(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, UnifiedMarketContext ctx, string session)
        {
            // "0" stands for a missing snapshot instead of hashing sentinel text.
            if (snap == null)
                return "0";
            string raw =
                V356GCanonicalUtc(snap.Time).ToString("O", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                V225F(snap.Open) + "|" + V225F(snap.High) + "|" + V225F(snap.Low) + "|" + V225F(snap.Close) + "|" +
                V225F(snap.Delta) + "|" + (snap.DeltaSource ?? "NA") + "|" + (session ?? "NA") + "|" +
                (ctx == null ? "NO_EDGE" : (ctx.EdgeTag ?? "NO_EDGE")) + "|" + V225F(ctx == null ? double.NaN : ctx.EdgePrice) + "|" +
                V225F(ctx == null ? double.NaN : ctx.EdgeDistanceTicks) + "|" + (f == null ? "NONE" : (f.SetupFamily ?? "NONE")) + "|" +
                (f == null ? "NONE" : (f.SetupCode ?? "NONE")) + "|" + V225I(f == null ? 0 : f.SetupSide) + "|" +
                V225F(f == null ? 0.0 : f.SetupScore) + "|" + V225I(f == null ? 0 : f.DominantEventSide) + "|" +
                V225F(f == null ? 0.0 : f.DominantEventScore) + "|" +
                (f == null ? "NONE" : V356GStableMidasAnchorKey(f)) + "|" +
                (f == null ? "MBO_NA" : (f.MboState ?? "MBO_NA")) + "|" +
                V225I(f == null ? 0 : f.MboParitySampleN);
            // The 64-bit hash is written as 16 upper-case hex digits, zero-padded, so all hashes
            // have the same width.
            return V268Hash64(raw).ToString("X16", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes one audit row per completed bar. The MFT, MCS and SER values come in from the
        /// caller, and the remaining columns are read from the snapshot, features and context.
        /// </summary>
        private void V356GWriteDeterminismRow(
            BarOfSnapshot snap,
            V238ResearchFeatureSnapshot f,
            UnifiedMarketContext ctx,
            string session,
            string edgeFamily,
            string edgeTag,
            double edgeDist,
            int mftPeekSide,
            string mftReason,
            int mftActualSide,
            bool mftCompactAllowed,
            bool mcsRaw,
            bool mcsCompactAllowed,
            bool serRaw,
            int serRawSide,
            bool serSkippedByPrior)
        {
            // Rows are written only in realtime, at most once per bar index, and only for bars
            // strictly before CurrentBar, meaning closed bars.
            if (!V356GEnableDeterminismAudit || v356gDeterminismWriter == null || snap == null
                || State != State.Realtime || snap.BarIndex == v356gLastDeterminismBar || snap.BarIndex >= CurrentBar)
                return;
            // The bar is marked before the row is built, so a failed write is not retried on the
            // same bar.
            v356gLastDeterminismBar = snap.BarIndex;

            // Picks the pending box for this signal bar. The highest Priority wins, and ties go to
            // the smallest absolute distance, with NaN distances sorted last. Example: two
            // priority-5 boxes at -3 and 7 ticks, and the -3 box wins.
            var pending = v347PendingLiveBoxes
                .Where(x => x != null && x.SignalSnap != null && x.SignalSnap.BarIndex == snap.BarIndex)
                .OrderByDescending(x => x.Priority)
                .ThenBy(x => double.IsNaN(x.DistTicks) ? double.MaxValue : Math.Abs(x.DistTicks))
                .FirstOrDefault();

            DateTime et = V356GCanonicalEastern(snap.Time);
            DateTime utc = V356GCanonicalUtc(snap.Time);
            // Cell order must match the header line written when the file was opened.
            var row = new List<string>
            {
                snap.Time.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture),
                et.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture),
                utc.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture),
                session ?? "NA",
                V225D(snap.Time),
                V225I(snap.BarIndex),
                V225F(snap.Open),
                V225F(snap.High),
                V225F(snap.Low),
                V225F(snap.Close),
                V225F(snap.Delta),
                snap.DeltaSource ?? "NA",
                V225B(snap.DeltaReliable),
                V225F(snap.VapCoveragePct),
                edgeTag ?? "NO_EDGE",
                edgeFamily ?? "NO_EDGE",
                V225F(ctx == null ? double.NaN : ctx.EdgePrice),
                V225F(edgeDist),
                f == null ? "NONE" : (f.SetupFamily ?? "NONE"),
                f == null ? "NONE" : (f.SetupCode ?? "NONE"),
                V225I(f == null ? 0 : f.SetupSide),
                V225F(f == null ? 0.0 : f.SetupScore),
                V225I(f == null ? 0 : f.DominantEventSide),
                V225F(f == null ? 0.0 : f.DominantEventScore),
                f == null ? "NONE" : (f.V257NearestMidasId ?? "NONE"),
                f == null ? "MIDAS_NA" : V356GStableMidasAnchorKey(f),
                f == null ? "NONE" : (f.V257NearestMidasSource ?? "NONE"),
                V225I(f == null ? 0 : f.V257NearestMidasSide),
                V225F(f == null ? double.NaN : f.V257NearestMidasVwap),
                V225F(f == null ? double.NaN : f.V257NearestMidasDistanceTicks),
                f == null ? "MIDAS_NA" : (f.V257NearestMidasState ?? "MIDAS_NA"),
                V225B(f != null && f.V257NearestMidasFirstTouch),
                V225I(f == null ? 0 : f.V257MidasClusterCount),
                V225I(mftPeekSide),
                mftReason ?? "NA",
                V225I(mftActualSide),
                V225B(mftCompactAllowed),
                V225B(mcsRaw),
                V225B(mcsCompactAllowed),
                V225B(serRaw),
                V225I(serRawSide),
                V225B(serSkippedByPrior),
                pending == null ? "NONE" : (pending.Text ?? "NONE"),
                V225I(pending == null ? 0 : pending.Side),
                V225I(pending == null ? 0 : pending.Priority),
                f == null ? "MBO_NA" : (f.MboState ?? "MBO_NA"),
                f == null ? "Q0" : (f.MboQuality ?? "Q0"),
                V225B(f != null && f.MboHealthy),
                V225B(f != null && f.MboDecisionEligible),
                V225F(f == null ? double.NaN : f.MboSnapshotAgeMs),
                V225F(f == null ? 0.0 : f.MboParityScore),
                V225I(f == null ? 0 : f.MboParitySampleN),
                f == null ? "MBO_NONE" : (f.MboEventStack ?? "MBO_NONE"),
                V356GSnapshotHash(snap, f, ctx, session)
            };
            // Write errors are swallowed, so the audit cannot interrupt bar processing.
            try
            {
                v356gDeterminismWriter.WriteLine(string.Join(",", row.Select(CsvSafe).ToArray()));
                v356gDeterminismRows++;
                DateTime now = DateTime.UtcNow;
                // Flushes on every 30th row, on the first row (the last-flush time is still
                // MinValue), or once 10 seconds have passed since the last flush. Example: row 1
                // flushes, row 2 at 4 s does not, and a row at 11 s does.
                if (v356gDeterminismRows % 30 == 0 || v356gLastDeterminismFlushUtc == DateTime.MinValue || (now - v356gLastDeterminismFlushUtc).TotalSeconds >= 10.0)
                {
                    v356gDeterminismWriter.Flush();
                    v356gLastDeterminismFlushUtc = now;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the summary writer and the raw journal independently, each behind its own flag;
        /// both share one stamp so the two files pair up by name.
        /// </summary>
        private void V281MboOpenWriters()
        {
            if (!EnableV281MboShadow)
                return;

            try
            {
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                if (V281MboWriteShadowSummary)
                {
                    v281MboSummaryPath = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "RENMETO_GC_MBO_LIVE_" + stamp + ".csv");
                    v281MboSummaryWriter = new StreamWriter(v281MboSummaryPath, false, System.Text.Encoding.UTF8, V30LifeShrinkAbove);
                    v281MboSummaryWriter.WriteLine("Time,Bar,Instrument,State,Quality,Healthy,Eligible,AgeMs,Coverage,EdgeCoverage,Parity,BidVol,AskVol,BidOrders,AskOrders,LargestBid,LargestAsk,BestBidWallPrice,BestBidWallVol,BestBidWallOrders,BestBidWallScore,BestAskWallPrice,BestAskWallVol,BestAskWallOrders,BestAskWallScore,WallBiasSide,WallBiasScore,EdgeWallSide,EdgeWallPrice,EdgeWallScore,QueueImbalance,AddBid3S,AddAsk3S,CancelBid3S,CancelAsk3S,ExecBid3S,ExecAsk3S,RefillBid3S,RefillAsk3S,MoveBid3S,MoveAsk3S,PullStackSide,PullStackScore,RefillSide,RefillScore,SpoofSide,SpoofScore,VacuumSide,VacuumScore,PassiveAbsSide,PassiveAbsScore,AggressiveOrderSide,AggressiveOrderScore,ExactIcebergSide,ExactIcebergScore,ExactIcebergPrice,ExactIcebergClass,AggIceSide,AggIceScore,TrappedIceSide,TrappedIceScore,FrontRunSide,FrontRunScore,QueueDepletionSide,QueueDepletionScore,QueueSweepSide,QueueSweepScore,HftSide,HftScore,BigTradeSide,BigTradeScore,FlipSide,FlipScore,EventStack,WatchReason,EdgeTag,EdgePrice,EdgeDistanceTicks,L2DomBid,L2DomAsk,BarDelta,Close,DeltaSource,DeltaReliable,VapCoveragePct,ParitySampleN");
                }
                if (V281MboWriteRawJournal)
                {
                    v281MboRawPath = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "RENMETO_GC_MBO_RAW_" + stamp + ".csv");
                    // The raw journal uses a fixed 131072-byte buffer instead of
                    // V30LifeShrinkAbove.
                    v281MboRawWriter = new StreamWriter(v281MboRawPath, false, System.Text.Encoding.UTF8, 131072);
                    v281MboRawWriter.WriteLine("CanonicalTimeUtc,ReceiveTimeUtc,SourceTimeUtc,OrderId,Action,RawAction,Callback,Side,Price,PreviousPrice,Size,Priority,Sequence,ContextTick,Generation,WatchReason,Image");
                }
            }
            catch (Exception ex)
            {
                // An error is reported through diagnostics; a writer created before the failure
                // stays open.
                V281MboDiag("V285_MBO_WRITER_ERROR|" + V281MboRootError(ex), true);
            }
        }

        /// <summary>
        /// Writes one order-book summary row for a bar, combining the MBO snapshot with the bar's
        /// delta and the shared edge context.
        /// </summary>
        private void V281MboWriteSummary(BarOfSnapshot snap, V281MboSnapshot m)
        {
            // Skips the write when the writer is not open, an input is missing, or the bar was
            // already written.
            if (v281MboSummaryWriter == null || snap == null || m == null || snap.BarIndex == v281MboLastSummaryBar)
                return;
            // Only realtime rows for the current or previous bar are written, so historical replay
            // produces no summary rows.
            if (State != State.Realtime || snap.BarIndex < CurrentBar - 1)
                return;

            // The bar is marked first, so the duplicate guard holds even if building the row
            // throws.
            v281MboLastSummaryBar = snap.BarIndex;
            List<string> row = new List<string>();
            row.Add(snap.Time.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            row.Add(snap.BarIndex.ToString());
            row.Add(Instrument == null ? "" : Instrument.FullName);
            row.Add(m.State);
            row.Add(m.Quality);
            row.Add(m.Healthy ? "1" : "0");
            row.Add(m.DecisionEligible ? "1" : "0");
            // Age is capped at 999999 ms so very large values stay in fixed notation.
            row.Add(Math.Min(m.AgeMs, 999999.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.CoverageLevels.ToString());
            row.Add(m.EdgeCoverageLevels.ToString());
            row.Add(m.ParityScore.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.BidVolume.ToString());
            row.Add(m.AskVolume.ToString());
            row.Add(m.BidOrderCount.ToString());
            row.Add(m.AskOrderCount.ToString());
            row.Add(m.LargestBidOrder.ToString());
            row.Add(m.LargestAskOrder.ToString());
            // NaN prices are written as the literal "NaN" rather than going through the numeric
            // format.
            row.Add(double.IsNaN(m.BestBidWallPrice) ? "NaN" : m.BestBidWallPrice.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.BestBidWallVolume.ToString());
            row.Add(m.BestBidWallOrders.ToString());
            row.Add(m.BestBidWallScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(double.IsNaN(m.BestAskWallPrice) ? "NaN" : m.BestAskWallPrice.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.BestAskWallVolume.ToString());
            row.Add(m.BestAskWallOrders.ToString());
            row.Add(m.BestAskWallScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.WallBiasSide.ToString());
            row.Add(m.WallBiasScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.EdgeWallSide.ToString());
            row.Add(double.IsNaN(m.EdgeWallPrice) ? "NaN" : m.EdgeWallPrice.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.EdgeWallScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.QueueImbalance.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.AddBid3S.ToString());
            row.Add(m.AddAsk3S.ToString());
            row.Add(m.CancelBid3S.ToString());
            row.Add(m.CancelAsk3S.ToString());
            row.Add(m.ExecutedBid3S.ToString());
            row.Add(m.ExecutedAsk3S.ToString());
            row.Add(m.RefillBid3S.ToString());
            row.Add(m.RefillAsk3S.ToString());
            row.Add(m.MoveBid3S.ToString());
            row.Add(m.MoveAsk3S.ToString());
            row.Add(m.PullStackSide.ToString());
            row.Add(m.PullStackScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.RefillSide.ToString());
            row.Add(m.RefillScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.SpoofSide.ToString());
            row.Add(m.SpoofScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.VacuumSide.ToString());
            row.Add(m.VacuumScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.PassiveAbsorptionSide.ToString());
            row.Add(m.PassiveAbsorptionScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.AggressiveOrderSide.ToString());
            row.Add(m.AggressiveOrderScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.IcebergSide.ToString());
            row.Add(m.IcebergScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(double.IsNaN(m.IcebergPrice) ? "NaN" : m.IcebergPrice.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.IcebergClass);
            row.Add(m.AggressiveIcebergSide.ToString());
            row.Add(m.AggressiveIcebergScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.TrappedIcebergSide.ToString());
            row.Add(m.TrappedIcebergScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.FrontRunSide.ToString());
            row.Add(m.FrontRunScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.QueueDepletionSide.ToString());
            row.Add(m.QueueDepletionScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.QueueSweepSide.ToString());
            row.Add(m.QueueSweepScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.HftSide.ToString());
            row.Add(m.HftScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.BigTradeSide.ToString());
            row.Add(m.BigTradeScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.FlipSide.ToString());
            row.Add(m.FlipScore.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.EventStack);
            row.Add(m.WatchReason);
            // Edge and DOM values are read from the shared unifiedContext at write time, not from
            // the snapshot.
            row.Add(unifiedContext.EdgeTag);
            row.Add(double.IsNaN(unifiedContext.EdgePrice) ? "NaN" : unifiedContext.EdgePrice.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(unifiedContext.EdgeDistanceTicks.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(unifiedContext.DomBidVolume.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(unifiedContext.DomAskVolume.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(snap.Delta.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(snap.Close.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(snap.DeltaSource ?? "NA");
            row.Add(snap.DeltaReliable ? "1" : "0");
            row.Add(snap.VapCoveragePct.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            row.Add(m.ParitySampleN.ToString());
            // No periodic flush is issued here, unlike the movement and determinism writers.
            v281MboSummaryWriter.WriteLine(string.Join(",", row.Select(CsvSafe).ToArray()));
            v281MboSummaryRows++;
        }
    }
}
