/*
 * Tracks the load and live lifecycle of a flow-book producer run and keeps throughput, overlap,
 * memory and state diagnostics for the same indicator. Bar calls drive V410LifeOnBar. During
 * history it reports a loading marker and periodic replay progress. Once realtime starts it closes
 * history and then polls the shared bus at a throttled rate, raising v410LifePhase through 3
 * (history done), 4 (realtime ready) and 5 (catch-up done); termination emits one final marker.
 * The V428 half counts callback entries, overlaps, timings, pipeline stages and lookup fallbacks
 * in separate historical and realtime buckets, and writes summaries on state changes, every tenth
 * primary bar and every ten minutes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Serialization;
using Microsoft.Win32;
using NinjaTrader.Cbi;
using NinjaTrader.Custom;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.NinjaScript.DrawingTools;
namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // ==================== v410 FLOWBOOK LIFECYCLE MARKERS ====================
        private void V410LifeOnBar()
        {
            // State is read once here, so the historical and realtime tests below both use the
            // same value.
            NinjaTrader.NinjaScript.State ls = State;
            if (ls == State.Historical)
            {
                int lBd = CurrentBars[0];
                // Several series can call in on the same primary bar, and this guard lets only the
                // first of them do the lifecycle work.
                if (lBd == v410LifeLastBar) return;   // per primary bar only
                v410LifeLastBar = lBd;
                string lRun = v218TransportRunId;
                // A changed run id, including a change to or from null, starts a new loading wait.
                // The first run seen while the stored run is null is reported as DATA_LOADED.
                // Later changes raise the counter and are reported as RUN_CHANGE.
                if (!ReferenceEquals(lRun, v410LifeRun) && !string.Equals(lRun, v410LifeRun, StringComparison.Ordinal))
                {
                    if (v410LifeRun != null) v410LifeRunChanges++;
                    v410LifeRun = lRun;
                    v410LifeLoadingStart = v410LifeRunChanges > 0 ? "RUN_CHANGE" : "DATA_LOADED";
                    // Storing the published-context count as a baseline means the loading marker
                    // waits for a context published after this run began, not one left from an
                    // earlier run.
                    v410LifeLoadingBase = Interlocked.Read(ref v384HistoricalPublishedContextCount);
                    v410LifeLoadingPending = true;
                }
                // The marker fires once the published count passes the baseline. Whether the
                // pending flag is then cleared is up to V410LifeLoading.
                if (v410LifeLoadingPending
                    && Interlocked.Read(ref v384HistoricalPublishedContextCount) > v410LifeLoadingBase)
                    V410LifeLoading(lBd, v410LifeLoadingStart);   // first context for THIS instrument
                // Progress is sent every 5000 primary bars once phase 2 is reached. For example,
                // at bar 10000 with 20000 primary bars, DONE=10001 and PCT=100*10001/20000=50 by
                // integer division. PCT is -1 when the total is 0.
                if (v410LifePhase >= 2 && lBd > 0 && (lBd % 5000) == 0)
                {
                    int lTot = V410LifePrimaryCount();
                    long lPct = lTot > 0 ? 100L * (lBd + 1) / lTot : -1;
                    V410LifeSend("FLOWBOOK_REPLAY_PROGRESS", lBd,
                        "DONE=" + V410LifeInt(lBd + 1)
                        + ",TOTAL=" + V410LifeInt(lTot)
                        + ",PCT=" + V410LifeInt(lPct)
                        + ",PUBLISHED=" + V410LifeInt(Interlocked.Read(ref v384HistoricalPublishedContextCount))
                        + ",ELAPSED_S=" + V410LifeInt(V410LifeElapsedS())
                        + ",RUN=" + V410LifeShortRun(v410LifeRun));
                }
                return;
            }
            // Any state other than Historical or Realtime, such as Transition, does nothing here.
            if (ls != State.Realtime) return;
            // The first realtime call closes history, because no history-done marker was emitted
            // while replay was running.
            if (v410LifePhase < 3) V410LifeHistoryDone();   // replay done, no live bar yet
            long lTicks = DateTime.UtcNow.Ticks;
            if (lTicks < v410LifeNextPollTicks) return;
            // DateTime ticks are 100 ns, so 2,500,000 ticks is 250 ms. Polling is tied to bar
            // calls, so a quiet market polls less often.
            v410LifeNextPollTicks = lTicks + 2500000L;
            V410LifePollLive();
        }

        private void V410LifeHistoryDone()
        {
            // Phase 0 means no history ever ran, and phase 3 or more means history is already
            // closed, so a repeated call does nothing.
            if (v410LifePhase == 0 || v410LifePhase >= 3) return;
            // If no loading marker went out, one is sent now with a reason: NO_HISTORY_CONTEXT
            // while still in phase 1, otherwise the start reason plus a suffix, e.g.
            // RUN_CHANGE_NO_CONTEXT.
            if (v410LifePhase == 1 || v410LifeLoadingPending)
                V410LifeLoading(Volatile.Read(ref v2957LastPublishedContextBar),
                    v410LifePhase == 1 ? "NO_HISTORY_CONTEXT" : v410LifeLoadingStart + "_NO_CONTEXT");
            string lKey;
            string lTrun;
            // Key and run id are read together under the transport lock, so the lookup below uses
            // a matching pair.
            lock (v218TransportSync) { lKey = v218TransportKey; lTrun = v218TransportRunId; }
            long lHistNs = 0;
            // The last published context bar is the fallback. It is replaced by the bus snapshot
            // only if that snapshot is historical and was produced by this same run.
            int lLastBar = Volatile.Read(ref v2957LastPublishedContextBar);
            try
            {
                AKTradeCoreContextSnapshot lHc;
                if (AKTradeCoreSharedBus.TryGetContext(lKey, out lHc) && lHc != null
                    && lHc.IsHistorical
                    && string.Equals(lHc.ProducerRunId, lTrun, StringComparison.Ordinal))
                { lHistNs = lHc.SourceUtcNs; lLastBar = lHc.BarIndex; }
            }
            catch { }
            // The last historical bar is kept so V410LifePollLive can count catch-up bars against
            // it.
            v410LifeLastHistBar = lLastBar;
            v410LifePhase = 3;
            V410LifeSend("FLOWBOOK_HISTORY_DONE", lLastBar,
                "BARS=" + V410LifeInt(V410LifePrimaryCount())
                + ",PUBLISHED=" + V410LifeInt(Interlocked.Read(ref v384HistoricalPublishedContextCount))
                + ",LAST_BAR=" + V410LifeInt(lLastBar)
                + ",LAST_SRC_NS=" + V410LifeInt(lHistNs)
                + ",ELAPSED_S=" + V410LifeInt(V410LifeElapsedS())
                + ",RUN_CHANGES=" + V410LifeInt(v410LifeRunChanges)
                + ",CONN_HIST=" + V410LifeInt(Interlocked.Read(ref v410LifeConnHist))
                + ",RUN=" + V410LifeShortRun(lTrun));
        }

        private void V410LifePollLive()
        {
            string lKey;
            string lTrun;
            lock (v218TransportSync) { lKey = v218TransportKey; lTrun = v218TransportRunId; }
            AKTradeCoreContextSnapshot lCtx;
            // Only a live snapshot from the current run counts. Historical snapshots, or ones left
            // by another run, make the poll return without changes.
            if (!AKTradeCoreSharedBus.TryGetContext(lKey, out lCtx) || lCtx == null
                || lCtx.IsHistorical
                || !string.Equals(lCtx.ProducerRunId, lTrun, StringComparison.Ordinal))
                return;
            // Each live bar index is handled once, however many polls see it.
            if (lCtx.BarIndex == v410LifeLastSeenLiveBar) return;   // unchanged venue/bar
            v410LifeLastSeenLiveBar = lCtx.BarIndex;
            // Both stamps are in nanoseconds. Publish 1,000,500,000,000 minus source
            // 1,000,000,000,000 gives 500,000,000 ns, which is 500 ms. If either stamp is missing
            // the lag is -1, and -1 also blocks the catch-up test.
            long lLagMs = (lCtx.PublishUtcNs > 0 && lCtx.SourceUtcNs > 0)
                ? (lCtx.PublishUtcNs - lCtx.SourceUtcNs) / 1000000L : -1;
            long lRt = Interlocked.Read(ref v410RtEntryUtcTicks);
            // Subtracting V412H2UnixEpochTicks and multiplying the 100-ns ticks by 100 puts the
            // realtime entry time on the scale that SourceUtcNs is compared against below. It is 0
            // when no entry time is recorded.
            long lRtNs = lRt > 0 ? (lRt - V412H2UnixEpochTicks) * 100L : 0;
            // Whole seconds since realtime entry, clamped at 0, or -1 when no entry time is
            // recorded.
            long lSinceRtS = lRt > 0 ? Math.Max(0L, (DateTime.UtcNow.Ticks - lRt) / TimeSpan.TicksPerSecond) : -1;
            // The first qualifying live snapshot moves the run to phase 4 and sends the ready
            // marker once.
            if (v410LifePhase < 4)
            {
                v410LifePhase = 4;
                V410LifeSend("FLOWBOOK_REALTIME_READY", lCtx.BarIndex,
                    "FIRST_LIVE_BAR=" + V410LifeInt(lCtx.BarIndex)
                    + ",SRC_NS=" + V410LifeInt(lCtx.SourceUtcNs)
                    + ",LAG_MS=" + V410LifeInt(lLagMs)
                    + ",SINCE_RT_S=" + V410LifeInt(lSinceRtS)
                    + ",RUN=" + V410LifeShortRun(lTrun));
            }
            // Catch-up is done when a live bar's source time is at or after realtime entry and its
            // lag is within V410LifeCatchupMaxLagMs. This can fire in the same poll as the ready
            // marker.
            if (v410LifePhase < 5 && lRtNs > 0 && lCtx.SourceUtcNs >= lRtNs && lLagMs >= 0 && lLagMs <= V410LifeCatchupMaxLagMs)
            {
                v410LifePhase = 5;
                // Counts the bars strictly between the last historical bar and this one. For
                // example, last historical 1000 and live 1004 gives 3. It is -1 if no historical
                // bar was stored.
                int lCatch = v410LifeLastHistBar >= 0 ? Math.Max(0, lCtx.BarIndex - v410LifeLastHistBar - 1) : -1;
                V410LifeSend("FLOWBOOK_CATCHUP_DONE", lCtx.BarIndex,
                    "FIRST_ON_TIME_BAR=" + V410LifeInt(lCtx.BarIndex)
                    + ",CATCHUP_BARS=" + V410LifeInt(lCatch)
                    + ",LAG_MS=" + V410LifeInt(lLagMs)
                    + ",SINCE_RT_S=" + V410LifeInt(lSinceRtS)
                    + ",RULE=CLOSE_GE_RT_ENTRY_AND_LAG_LE_90S"
                    + ",RUN=" + V410LifeShortRun(lTrun));
            }
        }

        // Idempotent. Never emits when history never ran this session, never with an empty run_id.
        private void V410LifeTerminate()
        {
            // The atomic exchange lets only one caller pass, even across threads. The flag stays
            // set on the early returns below, so a later call emits nothing.
            if (Interlocked.Exchange(ref v410LifeTerminated, 1) != 0) return;
            if (v410LifePhase == 0) return;   // no history/live ever ran
            string lTrun;
            lock (v218TransportSync) { lTrun = v218TransportRunId; }
            if (string.IsNullOrEmpty(lTrun)) return;
            // PHASE reports the highest phase reached, 0 to 5, which shows how far the run got
            // before it ended.
            V410LifeSend("FLOWBOOK_TERMINATED", v410LifeLastBar,
                "PHASE=" + V410LifeInt(v410LifePhase)
                + ",UP_S=" + V410LifeInt(V410LifeElapsedS())
                + ",STATUSES=" + V410LifeInt(Volatile.Read(ref v410LifeSent))
                + ",RETIRE=" + ((V410LifeRetireOn)
                    ? "DELAYED_" + V410LifeInt(750L) + "MS" : "OFF")
                + ",RUN=" + V410LifeShortRun(lTrun));
            V410RetireBus();   // terminated marker first, retire after
        }

        private void V410LifeRetireBus()
        {
            // With retirement off, the bus entries for this run are left in place.
            if (!V410LifeRetireOn) return;
            string lKey;
            string lTrun;
            lock (v218TransportSync) { lKey = v218TransportKey; lTrun = v218TransportRunId; }
            // Both a key and a run id are needed, because Retire targets that exact pair.
            if (string.IsNullOrEmpty(lTrun) || string.IsNullOrEmpty(lKey)) return;
            try
            {
                // Key, run and delay are captured now, so the delayed task acts on the run as it
                // stood at scheduling time even if the transport fields change later.
                int lDelay = V410LifeRetireDelayMs;
                System.Threading.Tasks.Task.Delay(lDelay).ContinueWith(delegate
                {
                    // If Retire throws, the read-back report is skipped.
                    try { AKTradeCoreSharedBus.Retire(lKey, lTrun); }
                    catch { return; }
                    try
                    {
                        AKTradeCoreContextSnapshot lC;
                        if (!AKTradeCoreSharedBus.TryGetContext(lKey, out lC)) lC = null;
                        AKTradeCoreBookSnapshot lB;
                        if (!AKTradeCoreSharedBus.TryGetBook(lKey, out lB)) lB = null;
                        // CTX_LEFT=1 or BOOK_LEFT=1 means the bus still holds a snapshot produced
                        // by this run after retirement. A snapshot from another run counts as 0.
                        bool lCtxLeft = lC != null && string.Equals(lC.ProducerRunId, lTrun, StringComparison.Ordinal);
                        bool lBookLeft = lB != null && string.Equals(lB.ProducerRunId, lTrun, StringComparison.Ordinal);
                        NinjaTrader.Code.Output.Process("AK V410 LIFE|RETIRED|CTX_LEFT=" + (lCtxLeft ? "1" : "0")
                            + ",BOOK_LEFT=" + (lBookLeft ? "1" : "0")
                            + ",CTX_RUN=" + (lC == null ? "NONE" : V410LifeShortRun(lC.ProducerRunId))
                            + ",BOOK_RUN=" + (lB == null ? "NONE" : V410LifeShortRun(lB.ProducerRunId))
                            + ",RUN=" + V410LifeShortRun(lTrun), PrintTo.OutputTab1);
                    }
                    catch { }
                }, System.Threading.Tasks.TaskScheduler.Default);
            }
            catch (Exception lEx) { V410CountError(6, lEx); }
        }
        // ==================== v428 DIAG (V398.4) ====================
        // Throughput/load/memory/thread diagnostics with probes at real hook points.
        // Exceptions are swallowed inside the probes; logging is buffered file + a few Output lines.
        private static void V428Max(ref long v428Slot, long v428V)
        {
            long v428S;
            // Lock-free maximum: the loop retries until the slot holds a value at least the
            // candidate or the swap succeeds. With slot 5 and candidate 9 it swaps in 9. If
            // another thread stored 12 first, the re-read sees 12 and the loop stops.
            while (v428V > (v428S = Interlocked.Read(ref v428Slot)) && Interlocked.CompareExchange(ref v428Slot, v428V, v428S) != v428S) { }
        }
        /// <summary>
        /// Clamps a series index into eight buckets: negatives go to 0, and 8 or more go to 7, so
        /// BarsInProgress 11 lands in bucket 7.
        /// </summary>
        private static int V428Bip(int v428B) { return v428B >= 0 && v428B < 8 ? v428B : (v428B >= 8 ? 7 : 0); }
        /// <summary>
        /// NaN and infinities become the text null. Other values get up to three decimals in
        /// invariant culture, so 1.23456 becomes 1.235.
        /// </summary>
        private static string V428N(double v428V) { return double.IsNaN(v428V) || double.IsInfinity(v428V) ? "null" : v428V.ToString("0.###", CultureInfo.InvariantCulture); }
        private static string V428I(long v428V) { return v428V.ToString(CultureInfo.InvariantCulture); }

        private void V428CountErr(Exception v428Ex)
        {
            // Every error is counted, but only the first three are printed, which keeps a
            // repeating failure from flooding the output.
            if (Interlocked.Increment(ref v428Err) <= 3) try { Print("AK D28 ERR|" + (v428Ex == null ? "-" : v428Ex.GetType().Name + ":" + v428Ex.Message)); } catch { }
        }

        private void V428Enter(int v428K)
        {
            // Kinds 0 to 2 index every per-kind array below. Other values are ignored, and
            // V428Exit ignores them the same way.
            if (v428K < 0 || v428K > 2) return;
            // Outside realtime only a plain per-kind count is kept. No depth is raised, so the
            // matching V428Exit returns at its depth check.
            if (State != State.Realtime) { v428CbHist[v428K]++; return; }
            Interlocked.Increment(ref v428CbN[v428K]);
            int v428Tid = Thread.CurrentThread.ManagedThreadId;
            // Per-series call counts use eight slots per kind, at kind*8 plus the clamped series
            // index.
            Interlocked.Increment(ref v428CbBip[v428K * 8 + V428Bip(BarsInProgress)]);
            int v428D = Interlocked.Increment(ref v428In[v428K]);
            // The depth after the increment, together with the previous entering thread, shows
            // re-entry. If another thread already held this kind, the diagonal overlap cell
            // kind*3+kind is raised. If the same thread holds it, the entry counts as nesting.
            int v428Pt = Interlocked.Exchange(ref v428InTid[v428K], v428Tid);
            if (v428D > 1)
            {
                if (v428Pt != v428Tid) Interlocked.Increment(ref v428Ovl[v428K * 3 + v428K]);
                else Interlocked.Increment(ref v428Nest);
            }
            for (int v428J = 0; v428J < 3; v428J++)
                if (v428J != v428K && Volatile.Read(ref v428In[v428J]) > 0)
                {
                    // Cross-kind check: entering kind 1 while kind 2 is in progress on another
                    // thread raises v428Ovl[1*3+2], which is cell 5. The same thread raises
                    // nesting instead.
                    if (Volatile.Read(ref v428InTid[v428J]) != v428Tid) Interlocked.Increment(ref v428Ovl[v428K * 3 + v428J]);
                    else Interlocked.Increment(ref v428Nest);
                }
            int v428Ct = v428K * 8;
            int v428M = 0;
            for (; v428M < 8; v428M++)
            {
                int v428S = Volatile.Read(ref v428Tids[v428Ct + v428M]);
                // Finds this thread's slot among eight per kind. A slot matches if it already
                // holds this id, or if it is empty and this thread wins the swap, or if it ends up
                // holding this id after a lost swap.
                if (v428S == v428Tid || (v428S == 0 && (Interlocked.CompareExchange(ref v428Tids[v428Ct + v428M], v428Tid, 0) == 0 || Volatile.Read(ref v428Tids[v428Ct + v428M]) == v428Tid))) break;
            }
            // Running past all eight slots means more distinct threads than slots, so the overflow
            // count is raised instead.
            if (v428M == 8) Interlocked.Increment(ref v428TidsOver[v428K]);
            // The owner, kind and per-kind start stamp are what V428Exit checks before it adds any
            // duration.
            t428Owner = v428Id; t428Kind = v428K + 1;
            long v428Now = Stopwatch.GetTimestamp();
            if (v428K == 0) t428Start0 = v428Now; else if (v428K == 1) t428Start1 = v428Now; else t428Start2 = v428Now;
        }

        private void V428Exit(int v428K)
        {
            if (v428K < 0 || v428K > 2) return;
            // Depth is lowered only if it is positive, and any underflow from a racing decrement
            // is undone, so the depth does not stay negative.
            if (Volatile.Read(ref v428In[v428K]) <= 0) return;
            if (Interlocked.Decrement(ref v428In[v428K]) < 0) Interlocked.Increment(ref v428In[v428K]);
            long v428Start = v428K == 0 ? t428Start0 : (v428K == 1 ? t428Start1 : t428Start2);
            // Time is added only when this kind has a start stamp and t428Owner matches v428Id.
            // Clearing the stamp next means a second Exit without a new Enter adds nothing.
            if (v428Start <= 0 || t428Owner != v428Id) return;
            if (v428K == 0) t428Start0 = 0; else if (v428K == 1) t428Start1 = 0; else t428Start2 = 0;
            long v428Dt = Stopwatch.GetTimestamp() - v428Start;
            if (v428Dt <= 0) return;
            // Durations are in Stopwatch ticks: one running total and one atomic maximum per kind.
            Interlocked.Add(ref v428CbTicks[v428K], v428Dt); V428Max(ref v428CbMaxTicks[v428K], v428Dt);
        }

        private void V428PerfStop(long v428Start)
        {
            if (v428Start <= 0) return;
            long v428Dt = Stopwatch.GetTimestamp() - v428Start;
            // A negative elapsed value is clamped to 0 and still counted as a call.
            if (v428Dt < 0) v428Dt = 0;
            int v428Bip = V428Bip(BarsInProgress);
            // Buckets 0-7 hold per-series historical timings with plain adds, and buckets 8-15
            // hold realtime timings with atomic updates.
            if (State != State.Realtime)
            {
                int v428Bi = v428Bip;
                v428CoreN[v428Bi]++; v428CoreTicks[v428Bi] += v428Dt;
                if (v428Dt > v428CoreMax[v428Bi]) v428CoreMax[v428Bi] = v428Dt;
            }
            else
            {
                int v428Bi = 8 + v428Bip;
                Interlocked.Increment(ref v428CoreN[v428Bi]); Interlocked.Add(ref v428CoreTicks[v428Bi], v428Dt); V428Max(ref v428CoreMax[v428Bi], v428Dt);
            }
        }

        private void V428DepthProbe(MarketDepthEventArgs v428Ev)
        {
            if (v428Ev == null || State != State.Realtime) return;
            int v428Bip = BarsInProgress;
            // The previous event is swapped out atomically, so a reference match shows the same
            // event object arrived again.
            object v428Prev = Interlocked.Exchange(ref v428LastDepthArgs, v428Ev);
            long v428T = v428Ev.Time.Ticks; double v428P = v428Ev.Price; long v428V = v428Ev.Volume; int v428Po = v428Ev.Position; int v428Op = (int)v428Ev.Operation; int v428Ty = (int)v428Ev.MarketDataType;
            // A repeat counts only when the series differs from the last depth call. The same
            // object counts as a reference fan-out, and a different object with all six fields
            // equal counts as an equal-value fan-out.
            if (v428Bip != v428LastDepthBip)
            {
                if (ReferenceEquals(v428Prev, v428Ev)) Interlocked.Increment(ref v428DepthFanRef);
                else if (v428T == v428LdTicks && v428P == v428LdPrice && v428V == v428LdVol && v428Po == v428LdPos && v428Op == v428LdOp && v428Ty == v428LdType) Interlocked.Increment(ref v428DepthFanEq);
            }
            v428LastDepthBip = v428Bip; v428LdTicks = v428T; v428LdPrice = v428P; v428LdVol = v428V; v428LdPos = v428Po; v428LdOp = v428Op; v428LdType = v428Ty;
        }

        private void V428NotePipeline(double v428Core, double v428Iau, double v428Ev, double v428Cand, double v428Conf, double v428Router, double v428Research, double v428Total)
        {
            try
            {
                // v428Pipe uses base 0 for history and base 10 for realtime. Offsets are +0 count,
                // +1 total sum, +2 largest total, and +3 to +9 the sums for core, iau, ev,
                // candidate, conf, router and research.
                int v428B = State == State.Realtime ? 10 : 0;
                lock (v428PipeLock)
                {
                    v428Pipe[v428B]++; v428Pipe[v428B + 1] += v428Total;
                    if (v428Total > v428Pipe[v428B + 2]) v428Pipe[v428B + 2] = v428Total;
                    v428Pipe[v428B + 3] += v428Core; v428Pipe[v428B + 4] += v428Iau; v428Pipe[v428B + 5] += v428Ev; v428Pipe[v428B + 6] += v428Cand;
                    v428Pipe[v428B + 7] += v428Conf; v428Pipe[v428B + 8] += v428Router; v428Pipe[v428B + 9] += v428Research;
                }
                // Thread id and last total are stored so V428ProcMs can return the figure only to
                // the thread that produced it.
                Thread.VolatileWrite(ref v428ProcTid, Thread.CurrentThread.ManagedThreadId);
                Thread.VolatileWrite(ref v428ProcMs, v428Total);
            }
            catch { }
        }

        private double V428ProcMs()
        {
            // On any other thread this returns NaN rather than a total from another thread's pass.
            return Thread.VolatileRead(ref v428ProcTid) == Thread.CurrentThread.ManagedThreadId ? Thread.VolatileRead(ref v428ProcMs) : double.NaN;
        }

        private void V428NoteLookupFallback(int barIndex, BarOfSnapshot fb)
        {
            // v428Lk uses base 0 for history and base 5 for realtime. Offsets are +0 calls, +1 not
            // on the primary series, +2 null fallback, +3 time mismatch, +4 off the bar thread.
            int v428B = State == State.Realtime ? 5 : 0;
            Interlocked.Increment(ref v428Lk[v428B]);
            if (BarsInProgress != 0) Interlocked.Increment(ref v428Lk[v428B + 1]);
            if (!V410OnBarThread()) Interlocked.Increment(ref v428Lk[v428B + 4]);
            if (fb == null) { Interlocked.Increment(ref v428Lk[v428B + 2]); return; }   // null carries no snapshot: no mis-check
            Bars v428Bs = BarsArray != null && BarsArray.Length > 0 ? BarsArray[0] : null;
            // A mismatch is counted only for an index inside the primary series, when that bar's
            // time differs from the fallback snapshot's time.
            if (v428Bs != null && barIndex >= 0 && barIndex < v428Bs.Count && v428Bs.GetTime(barIndex).Ticks != fb.Time.Ticks) Interlocked.Increment(ref v428Lk[v428B + 3]);
        }

        private void V428LookupJson(StringBuilder v428Sb, int v428O)
        {
            CultureInfo v428Cv = CultureInfo.InvariantCulture;
            // Writes one JSON object of the five lookup counters at the given offset. Offset 0
            // gives the historical block and 5 the realtime block.
            v428Sb.Append("{\"n\":").Append(Interlocked.Read(ref v428Lk[v428O]).ToString(v428Cv)).Append(",\"bip\":").Append(Interlocked.Read(ref v428Lk[v428O + 1]).ToString(v428Cv)).Append(",\"nul\":").Append(Interlocked.Read(ref v428Lk[v428O + 2]).ToString(v428Cv)).Append(",\"mis\":").Append(Interlocked.Read(ref v428Lk[v428O + 3]).ToString(v428Cv)).Append(",\"off\":").Append(Interlocked.Read(ref v428Lk[v428O + 4]).ToString(v428Cv)).Append('}');
        }

        private void V428StateDiag()
        {
            State v428S = State;
            long v428Now = Stopwatch.GetTimestamp();
            if (v428S == State.DataLoaded)
            {
                // Only DataLoaded turns the diagnostics on. Every later state is ignored unless
                // this step ran.
                v428Active = true; v428DataLoadedTs = v428Now; v428LastFullTs = v428Now;
                try { v428Instr = Instrument != null ? Instrument.FullName ?? "?" : "?"; } catch { v428Instr = "?"; }
                // Series count is clamped to 1..8 to match the eight-slot arrays, with 4 used when
                // BarsArray is null or unreadable.
                try { v428NBips = BarsArray == null ? 4 : Math.Max(1, Math.Min(8, BarsArray.Length)); } catch { v428NBips = 4; }
                V428V398Baseline();
                V428Log("STATE DataLoaded bips=" + V428I(v428NBips) + " srv_gc=" + (GCSettings.IsServerGC ? "1" : "0") + " latency=" + GCSettings.LatencyMode, true, false);
                return;
            }
            if (!v428Active) return;
            if (v428S == State.Historical) { v428HistStartTs = v428Now; V428Log("STATE Historical", false, false); return; }
            if (v428S == State.Transition)
            {
                v428TransitionTs = v428Now;
                // V428MsPerTick turns Stopwatch ticks into milliseconds. Load time is measured
                // from DataLoaded to Transition, and is NaN without a DataLoaded stamp.
                v428LoadMs = v428DataLoadedTs > 0 ? (v428Now - v428DataLoadedTs) * V428MsPerTick : double.NaN;
                long v428Bc = -1;
                try { if (BarsArray != null && BarsArray.Length > 0 && BarsArray[0] != null) v428Bc = BarsArray[0].Count; } catch { v428Bc = -1; }
                // Primary bar count and historical primary-series core calls are frozen at
                // transition for the load summary.
                v428HistBip0AtTransition = v428Bc; v428HistBip0Calls = v428CoreN[0];
                v428TickReplay = V428TickReplay() ? 1 : 0;
                V428V398Check();
                string v428Sm = V428LoadSummary();
                try { Print("AK D28 LOAD|" + v428Instr + "|" + v428Sm); } catch { }
                V428Log("LOAD " + v428Sm, false, true);
                V428FullSample("TRANSITION", true);
                return;
            }
            if (v428S == State.Realtime)
            {
                // The audit is forced here because ordinary checks skip realtime, so this is the
                // one realtime comparison.
                V428V398CheckCore(true);   // mutation audit at realtime entry
                v428RealtimeTs = v428Now;
                double v428Rm = v428DataLoadedTs > 0 ? (v428Now - v428DataLoadedTs) * V428MsPerTick : double.NaN;
                double v428Tm = v428TransitionTs > 0 ? (v428Now - v428TransitionTs) * V428MsPerTick : double.NaN;
                Thread.VolatileWrite(ref v428RtMs, v428Rm); Thread.VolatileWrite(ref v428TransMs, v428Tm);
                string v428Sm = "rt_ms=" + V428N(v428Rm) + " trans_ms=" + V428N(v428Tm) + " load_ms=" + V428N(v428LoadMs);
                try { Print("AK D28 READY|" + v428Instr + "|" + v428Sm); } catch { }
                V428Log("READY " + v428Sm, true, false);
                return;
            }
            // A final full sample is taken, then the diagnostics stop until the next DataLoaded.
            if (v428S == State.Terminated) { V428FullSample("TERMINATED", false); v428Active = false; }
        }

        private string V428LoadSummary()
        {
            long v428Bc = v428HistBip0AtTransition; double v428Cm = 0;
            // core_ms adds only the historical buckets 0-7.
            for (int v428J = 0; v428J < 8; v428J++) v428Cm += v428CoreTicks[v428J] * V428MsPerTick;
            // hist_ms is NaN unless the transition stamp is after the historical start stamp.
            // ms_per_bar divides load time by primary bars, so 12000 ms over 6000 bars gives 2.
            double v428Hm = v428HistStartTs > 0 && v428TransitionTs > v428HistStartTs ? (v428TransitionTs - v428HistStartTs) * V428MsPerTick : double.NaN;
            double v428Pn, v428Pms; lock (v428PipeLock) { v428Pn = v428Pipe[0]; v428Pms = v428Pipe[1]; }
            return "load_ms=" + V428N(v428LoadMs) + " hist_ms=" + V428N(v428Hm) + " bip0_bars=" + V428I(v428Bc) + " bip0_calls=" + V428I(v428HistBip0Calls) + " tick_replay=" + V428I(v428TickReplay) + " ms_per_bar=" + V428N(v428Bc > 0 ? v428LoadMs / v428Bc : double.NaN) + " core_ms=" + V428N(v428Cm) + " pipe_n=" + V428N(v428Pn) + " pipe_ms=" + V428N(v428Pms) + " cb_hist=" + V428I(v428CbHist[0]) + "/" + V428I(v428CbHist[1]) + "/" + V428I(v428CbHist[2]) + " (full log Documents\\RENMETO_D28_diag.log)";
        }

        private void V428BarDiag()
        {
            // Runs on the primary series only, once per primary bar index.
            if (BarsInProgress != 0 || !v428Active) return;
            int v428B = CurrentBar;
            if (v428B == v428LastDiagBar) return;
            v428LastDiagBar = v428B;
            V428V398Check();
            int v428G2 = GC.CollectionCount(2);
            if (v428G2 != v428LastG2)
            {
                // The first generation-2 count seen (a stored value below zero) only sets the
                // baseline. Each later change records heap size and time after that collection.
                bool v428F = v428LastG2 < 0; v428LastG2 = v428G2;
                if (!v428F) { Interlocked.Exchange(ref v428HeapPostG2, GC.GetTotalMemory(false)); Interlocked.Exchange(ref v428HeapPostG2Utc, DateTime.UtcNow.Ticks); }
            }
            // Counts are sampled every tenth primary bar, and a full sample runs once 600,000 ms
            // (ten minutes) have passed since the last one.
            if (v428B % 10 == 0) V428SampleCounts();
            long v428Now = Stopwatch.GetTimestamp();
            double v428Ms = (v428Now - v428LastFullTs) * V428MsPerTick;
            if (v428Ms >= 600000d) { v428LastFullTs = v428Now; V428FullSample("PERIODIC", true); }
        }

        private bool V428TickReplay()
        {
            // Tick replay is reported if it was observed earlier, or if the current or primary
            // series reports it. Any exception counts as no tick replay.
            try { if (aknTickReplayObserved) return true; if (Bars != null && Bars.IsTickReplay) return true; return BarsArray != null && BarsArray.Length > 0 && BarsArray[0] != null && BarsArray[0].IsTickReplay; } catch { return false; }
        }

        // D28.1 V398.4 bit-level mutation audit (report-only): a divergence seen only once state is
        // loaded is a true loader delta; one present at transition and changing later is a history mutation.
        private void V428V398Baseline()
        {
            // Doubles are stored as raw bits, so NaN compares equal to NaN while 0.0 and -0.0
            // compare as different.
            v428V398Loaded = v398StateLoaded;
            v428F398a = BitConverter.DoubleToInt64Bits(v398Ewma60); v428F398b = BitConverter.DoubleToInt64Bits(v398Ewma240);
            v428F398c = BitConverter.DoubleToInt64Bits(v398Scale); v428F398d = BitConverter.DoubleToInt64Bits(v398PP240);
            v428F398t = v398LastBarUtc.Ticks; v428F398w = v398WarmBars; v428F398s = v398SignalSide; v428F398l = v398LastSide; v428F398q = v398IceWin.Count;
            v428V398Base = true;
        }

        private void V428V398Check() { V428V398CheckCore(false); }

        private void V428V398CheckCore(bool atRtEntry)
        {
            // Ordinary calls skip realtime, and only the forced call at realtime entry compares
            // there.
            if (!atRtEntry && State == State.Realtime) return;
            // The first call only takes a baseline, so it reports nothing.
            if (!v428V398Base) { V428V398Baseline(); return; }
            bool v428L = v398StateLoaded;
            bool v428Df = v428F398a != BitConverter.DoubleToInt64Bits(v398Ewma60) || v428F398b != BitConverter.DoubleToInt64Bits(v398Ewma240)
                || v428F398c != BitConverter.DoubleToInt64Bits(v398Scale) || v428F398d != BitConverter.DoubleToInt64Bits(v398PP240)
                || v428F398t != v398LastBarUtc.Ticks || v428F398w != v398WarmBars || v428F398s != v398SignalSide
                || v428F398l != v398LastSide || v428F398q != v398IceWin.Count;
            // When the loaded flag flips to true, this is a load, with a change mark if values
            // also differ. Any other difference counts as a history mutation.
            if (v428L && !v428V398Loaded) { v428V398HistLoad = 1; if (v428Df) v428V398HistLoadChg = 1; }
            else if (v428Df) Interlocked.Increment(ref v428V398HistMut);
            // A new baseline is taken after any difference or flag flip, so each change is counted
            // once.
            if (v428Df || v428L != v428V398Loaded) V428V398Baseline();
        }

        /// <summary>
        /// A null collection gives -1, which keeps it apart from an empty one.
        /// </summary>
        private static int V428C<T>(ICollection<T> v428X) { return v428X == null ? -1 : v428X.Count; }

        private void V428SampleCounts()
        {
            try
            {
                // A fresh object is filled first and then published with a volatile write, so
                // readers see either the old sample or a complete new one.
                V428Counts v428C = new V428Counts(); v428C.Bar = CurrentBar; v428C.UtcTicks = DateTime.UtcNow.Ticks;
                v428C.N = new int[] {
                    V428C(v291MboLifecycle), V428C(v281MboOrders), V428C(v281MboLevels), V428C(snapshots),
                    V428C(v238FeatureByBar), V428C(v238SetupAuditByBar), V428C(v238SetupOptionsByBar), V428C(v254BaseSetupOptionsByBar),
                    V428C(v254AdditiveSetupOptionsByBar), V428C(v257Pivots), V428C(nakedLevels), V428C(nakedVwaps), V428C(v410BtByMin),
                    V428C(edgeStates), V428C(v216QCompletedFlowRenderedBars),
                    V428C(v363HistoricalParentsByBar), V428C(v358HistoricalBigTradeTags), V428C(v216QBarStates), V428C(v251FrozenDecisionContextByBar) };
                // Per-series bar counts are capped at eight entries, with -1 for a null series.
                int v428Bl = BarsArray == null ? 0 : Math.Min(8, BarsArray.Length); v428C.Bars = new int[v428Bl];
                for (int v428J = 0; v428J < v428Bl; v428J++) v428C.Bars[v428J] = BarsArray[v428J] == null ? -1 : BarsArray[v428J].Count;
                Volatile.Write(ref v428Counts, v428C);
            }
            catch (Exception v428Ex) { V428CountErr(v428Ex); }
        }

        private void V428FullSample(string v428Why, bool v428Draw)
        {
            // Logs MEM, KEYS, PERF, THR and MISC in that order, and optionally asks for a draw
            // snapshot. An exception stops the remaining lines and is counted.
            try { V428SampleCounts(); V428Log("MEM " + v428Why + " " + V428MemText(), true, false); V428Log("KEYS " + V428KeysText(), false, false); V428Log("PERF " + V428PerfText(), false, false); V428Log("THR " + V428ThrText(), false, false); V428Log("MISC " + V428MiscText(), false, false); if (v428Draw) V428RequestDrawSnapshot(); }
            catch (Exception v428Ex) { V428CountErr(v428Ex); }
        }
    }
}
