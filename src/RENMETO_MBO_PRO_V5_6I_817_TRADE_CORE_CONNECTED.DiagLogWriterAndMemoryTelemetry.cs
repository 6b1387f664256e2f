/*
 * Collects diagnostic telemetry for the indicator and sends it out in two ways. V428AppendDiag
 * turns counters, timings and memory figures kept in shared fields into a JSON fragment. V428Log
 * queues timestamped text lines, and a single thread-pool drain writes them to a log file in the
 * user's Personal folder that rotates by size. V428ProcessSample runs during draining and
 * refreshes the process memory, handle and bus figures that the JSON fragment later reports. The
 * V30 helpers throttle diagnostic messages per key and per minute, keep MBO timer and late-MBO
 * counters, and copy lifecycle snapshots into reusable scratch arrays guarded by a busy flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.SuperDom;
using NinjaTrader.Data;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region NORNERIO DIAG V2.8 - in-module performance/health collector

        /// <summary>
        /// Appends a fragment that starts with a comma, so it must follow at least one member
        /// inside an enclosing JSON object. The diag object it opens stays open across every later
        /// section (thr, perf, mem, fb, tx, optional src, v398) and is closed only by the final
        /// brace. Each counter is read on its own, so the figures are not one atomic snapshot.
        /// Millisecond values are stored tick counts multiplied by V428MsPerTick. Passing live adds
        /// the src map.
        /// </summary>
        private void V428AppendDiag(StringBuilder sb, bool live)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Every call bumps the emit counter, so n shows how many fragments have been produced,
            // this one included.
            long diagN = Interlocked.Increment(ref v428Emits);
            sb.Append(",\"diag\":{\"v\":1,\"n\":").Append(diagN.ToString(inv));
            sb.Append(",\"thr\":{\"cb\":["); V428Arr(sb, v428CbN, 0, 3);
            sb.Append("],\"cb_hist\":["); V428Arr(sb, v428CbHist, 0, 3);
            // The overlap total is the sum of the nine per-slot counters that ovl_m then lists one
            // by one.
            long ovlT = 0; for (int i = 0; i < 9; i++) ovlT += Interlocked.Read(ref v428Ovl[i]);
            sb.Append("],\"overlap\":").Append(ovlT.ToString(inv)).Append(",\"ovl_m\":[");
            V428Arr(sb, v428Ovl, 0, 9); sb.Append("],\"nest\":").Append(Interlocked.Read(ref v428Nest).ToString(inv));
            sb.Append(",\"tids\":[");
            // v428Tids is read as three rows of eight slots; a zero slot counts as empty and is
            // skipped, so each row lists only recorded thread ids.
            for (int r = 0; r < 3; r++)
            {
                if (r > 0) sb.Append(',');
                sb.Append('[');
                // Despite its name, first becomes true once a value has been written, and it then
                // gates the comma before the next one.
                bool first = false;
                for (int s = 0; s < 8; s++)
                {
                    int tid = Volatile.Read(ref v428Tids[r * 8 + s]);
                    if (tid == 0) continue;
                    if (first) sb.Append(',');
                    sb.Append(tid.ToString(inv));
                    first = true;
                }
                sb.Append(']');
            }
            sb.Append("],\"tid_over\":["); V428Arr(sb, v428TidsOver, 0, 3);
            // v428CbBip holds three blocks of eight at offsets 0, 8 and 16; only the first
            // v428NBips entries of each block are written.
            sb.Append("],\"bip\":{\"bar\":["); V428Arr(sb, v428CbBip, 0, v428NBips);
            sb.Append("],\"md\":["); V428Arr(sb, v428CbBip, 8, v428NBips);
            sb.Append("],\"depth\":["); V428Arr(sb, v428CbBip, 16, v428NBips);
            sb.Append("]},\"depth_fan\":[").Append(Interlocked.Read(ref v428DepthFanRef).ToString(inv)).Append(',').Append(Interlocked.Read(ref v428DepthFanEq).ToString(inv));
            sb.Append("],\"in_ms\":[");
            for (int c = 0; c < 3; c++)
            {
                if (c > 0) sb.Append(',');
                sb.Append(V428N(Interlocked.Read(ref v428CbTicks[c]) * V428MsPerTick));
            }
            sb.Append("],\"max_ms\":[");
            for (int c = 0; c < 3; c++)
            {
                if (c > 0) sb.Append(',');
                sb.Append(V428N(Interlocked.Read(ref v428CbMaxTicks[c]) * V428MsPerTick));
            }
            long pubB = Interlocked.Read(ref v428Pub[0]), pubM = Interlocked.Read(ref v428Pub[1]), pubD = Interlocked.Read(ref v428Pub[2]), pubO = Interlocked.Read(ref v428Pub[3]);
            sb.Append("],\"pub\":{\"bar\":").Append(pubB.ToString(inv)).Append(",\"md\":").Append(pubM.ToString(inv)).Append(",\"depth\":").Append(pubD.ToString(inv)).Append(",\"other\":").Append(pubO.ToString(inv));
            // n is the sum of the md, depth and other publish counts, that is, every publish not
            // counted as bar.
            sb.Append("},\"pub_other_thread\":{\"n\":").Append((pubM + pubD + pubO).ToString(inv)).Append(",\"tid_diff\":").Append(Interlocked.Read(ref v428PubTidDiff).ToString(inv));
            // The path arrays are filled front to back, so the first null name ends the list.
            // Reading them under v428PathLock keeps names and counts paired. by_path is written
            // inside pub_other_thread.
            lock (v428PathLock)
            {
                if (v428PathName[0] != null)
                {
                    sb.Append(",\"by_path\":{");
                    for (int i = 0; i < v428PathName.Length && v428PathName[i] != null; i++)
                    {
                        if (i > 0) sb.Append(',');
                        sb.Append('"').Append(V410EscCore(v428PathName[i])).Append("\":[")
                          .Append(v428PathN[i].ToString(inv)).Append(',').Append(v428PathOff[i].ToString(inv)).Append(']');
                    }
                    sb.Append('}');
                }
            }
            // Closes pub_other_thread and thr; diag itself stays open.
            sb.Append("}}");
            sb.Append(",\"perf\":{");
            // core_h uses offsets 0 to 7 of the core arrays and core_r uses offsets 8 to 15.
            for (int r = 0; r < 2; r++)
            {
                if (r > 0) sb.Append(',');
                sb.Append(r == 0 ? "\"core_h\":{\"n\":[" : "\"core_r\":{\"n\":[");
                V428Arr(sb, v428CoreN, r * 8, v428NBips);
                sb.Append("],\"ms\":[");
                for (int k = 0; k < v428NBips; k++)
                {
                    if (k > 0) sb.Append(',');
                    sb.Append(V428N(Interlocked.Read(ref v428CoreTicks[r * 8 + k]) * V428MsPerTick));
                }
                sb.Append("],\"max\":[");
                for (int k = 0; k < v428NBips; k++)
                {
                    if (k > 0) sb.Append(',');
                    sb.Append(V428N(Interlocked.Read(ref v428CoreMax[r * 8 + k]) * V428MsPerTick));
                }
                sb.Append("]}");
            }
            double[] pipe = new double[20];
            // Copied under v428PipeLock so that all twenty values come from one moment rather than
            // from interleaved updates.
            lock (v428PipeLock) Array.Copy(v428Pipe, pipe, 20);
            for (int r = 0; r < 2; r++)
            {
                // Each block of ten holds n, ms and max, followed by seven values listed as ph
                // (indices 3 to 9).
                int o = r * 10;
                sb.Append(r == 0 ? ",\"pipe_h\":{\"n\":" : ",\"pipe_r\":{\"n\":")
                  .Append(V428N(pipe[o])).Append(",\"ms\":").Append(V428N(pipe[o + 1])).Append(",\"max\":").Append(V428N(pipe[o + 2])).Append(",\"ph\":[");
                for (int k = 3; k < 10; k++)
                {
                    if (k > 3) sb.Append(',');
                    sb.Append(V428N(pipe[o + k]));
                }
                sb.Append("]}");
            }
            // hist_ms_bar divides load time by the bar count captured at transition: 1200 ms over
            // 400 bars gives 3. With zero bars, NaN is passed instead of dividing.
            long histBars = v428HistBip0AtTransition;
            sb.Append(",\"proc_ms\":").Append(V428N(Volatile.Read(ref v428ProcMs)))
              .Append(",\"load_ms\":").Append(V428N(v428LoadMs))
              .Append(",\"rt_ms\":").Append(V428N(Volatile.Read(ref v428RtMs)))
              .Append(",\"trans_ms\":").Append(V428N(Volatile.Read(ref v428TransMs)))
              .Append(",\"hist_bars\":").Append(histBars.ToString(inv))
              .Append(",\"hist_ms_bar\":").Append(V428N(histBars > 0 ? v428LoadMs / histBars : double.NaN))
              .Append(",\"hist_calls\":").Append(v428HistBip0Calls.ToString(inv))
              .Append(",\"tick_replay\":").Append(v428TickReplay < 0 ? "null" : v428TickReplay.ToString(inv)).Append('}');

            // Ages use 100-nanosecond DateTime ticks, so dividing by 1e7 yields seconds: a gap of
            // 25,000,000 ticks reports 2.5.
            long utcNow = DateTime.UtcNow.Ticks;
            long heapG2 = Interlocked.Read(ref v428HeapPostG2), heapG2At = Interlocked.Read(ref v428HeapPostG2Utc);
            long wsB = Interlocked.Read(ref v428WsBytes), privB = Interlocked.Read(ref v428PrivBytes);
            long procAt = Interlocked.Read(ref v428ProcUtcTicks);
            // Negative stored byte counts and non-positive timestamps are written as JSON null.
            // GetTotalMemory(false) reads the heap size without forcing a collection.
            sb.Append(",\"mem\":{\"heap_mb\":").Append(V428N(GC.GetTotalMemory(false) / 1048576.0))
              .Append(",\"heap_g2_mb\":").Append(heapG2 < 0 ? "null" : V428N(heapG2 / 1048576.0))
              .Append(",\"g2_age_s\":").Append(heapG2At <= 0 ? "null" : V428N((utcNow - heapG2At) / 1e7))
              .Append(",\"gc\":[").Append(GC.CollectionCount(0).ToString(inv)).Append(',').Append(GC.CollectionCount(1).ToString(inv)).Append(',').Append(GC.CollectionCount(2).ToString(inv)).Append(']')
              .Append(",\"srv\":").Append(System.Runtime.GCSettings.IsServerGC ? "true" : "false")
              .Append(",\"ws_mb\":").Append(wsB < 0 ? "null" : V428N(wsB / 1048576.0))
              .Append(",\"priv_mb\":").Append(privB < 0 ? "null" : V428N(privB / 1048576.0))
              .Append(",\"handles\":").Append(Volatile.Read(ref v428Handles).ToString(inv))
              .Append(",\"proc_age_s\":").Append(procAt <= 0 ? "null" : V428N((utcNow - procAt) / 1e7))
              .Append(",\"bus_hist\":").Append(Volatile.Read(ref v428BusHist).ToString(inv))
              .Append(",\"bus_cap\":").Append(Volatile.Read(ref v428BusCap).ToString(inv))
              .Append(",\"draw\":").Append(Volatile.Read(ref v428DrawCount).ToString(inv));
            // The counts object is read once through Volatile.Read, so all three members come from
            // the same instance. When none has been published, at_bar, n and bars are omitted.
            V428Counts cs = Volatile.Read(ref v428Counts);
            if (cs != null)
            {
                sb.Append(",\"at_bar\":").Append(cs.Bar.ToString(inv)).Append(",\"n\":{");
                // Stops at the shorter of the values and the name table, so a length mismatch
                // drops entries rather than throwing.
                for (int i = 0; i < cs.N.Length && i < V428CountNames.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('"').Append(V428CountNames[i]).Append("\":").Append(cs.N[i].ToString(inv));
                }
                sb.Append("},\"bars\":[");
                for (int i = 0; i < cs.Bars.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(cs.Bars[i].ToString(inv));
                }
                sb.Append(']');
            }
            sb.Append('}');
            // fb is left open here and also contains lookup and lookup_rt; it closes after
            // lookup_rt.
            sb.Append(",\"fb\":{\"n\":").Append(Interlocked.Read(ref v428FbN).ToString(inv))
              .Append(",\"bip\":").Append(Interlocked.Read(ref v428FbBip).ToString(inv))
              .Append(",\"t_mis\":").Append(Interlocked.Read(ref v428FbTimeMis).ToString(inv))
              .Append(",\"off\":").Append(Interlocked.Read(ref v428FbOff).ToString(inv));
            // Each reported lookup figure adds v428Lk[i] and v428Lk[i + 5], merging two groups of
            // five counters.
            sb.Append(",\"lookup\":{\"n\":").Append((Interlocked.Read(ref v428Lk[0]) + Interlocked.Read(ref v428Lk[5])).ToString(inv))
              .Append(",\"bip\":").Append((Interlocked.Read(ref v428Lk[1]) + Interlocked.Read(ref v428Lk[6])).ToString(inv))
              .Append(",\"nul\":").Append((Interlocked.Read(ref v428Lk[2]) + Interlocked.Read(ref v428Lk[7])).ToString(inv))
              .Append(",\"mis\":").Append((Interlocked.Read(ref v428Lk[3]) + Interlocked.Read(ref v428Lk[8])).ToString(inv))
              .Append(",\"off\":").Append((Interlocked.Read(ref v428Lk[4]) + Interlocked.Read(ref v428Lk[9])).ToString(inv)).Append('}');
            sb.Append(",\"lookup_rt\":"); V428LookupJson(sb, 5);
            sb.Append('}');
            sb.Append(",\"tx\":{\"fail\":").Append(Interlocked.Read(ref v2957ContextTransactionFailureCount).ToString(inv))
              .Append(",\"recov\":").Append(Interlocked.Read(ref v2957ContextTransactionRecoveryCount).ToString(inv))
              .Append(",\"bar_err\":").Append(Volatile.Read(ref v53OnBarErrors).ToString(inv))
              .Append(",\"md_err\":").Append(Volatile.Read(ref v53OnMarketDataErrors).ToString(inv))
              .Append(",\"depth_err\":").Append(Volatile.Read(ref v53OnDepthErrors).ToString(inv))
              .Append(",\"mod_err\":").Append(Volatile.Read(ref v237ModuleErrorCount).ToString(inv)).Append('}');
            // The src map is emitted only for live output, using the same null-terminated layout
            // and lock as by_path.
            if (live)
            {
                lock (v428PathLock)
                {
                    if (v428SrcName[0] != null)
                    {
                        sb.Append(",\"src\":{");
                        for (int i = 0; i < v428SrcName.Length && v428SrcName[i] != null; i++)
                        {
                            if (i > 0) sb.Append(',');
                            sb.Append('"').Append(V410EscCore(v428SrcName[i])).Append("\":").Append(v428SrcN[i].ToString(inv));
                        }
                        sb.Append('}');
                    }
                }
            }
            sb.Append(",\"v398\":{\"hist_mut\":").Append(Interlocked.Read(ref v428V398HistMut).ToString(inv))
              .Append(",\"hist_load\":").Append(v428V398HistLoad.ToString(inv))
              .Append(",\"hist_load_chg\":").Append(v428V398HistLoadChg.ToString(inv)).Append('}');
            // These members belong to diag, which the last brace closes.
            sb.Append(",\"keys_skip\":").Append(Interlocked.Read(ref v428KeySkips).ToString(inv))
              .Append(",\"log_drop\":").Append(Interlocked.Read(ref v428LogDropped).ToString(inv))
              .Append(",\"err\":").Append(Interlocked.Read(ref v428Err).ToString(inv)).Append('}');
        }
        /// <summary>
        /// Writes n comma-separated values beginning at start and stops early if the array ends, so
        /// n = 3 on a two-element array yields only two values.
        /// </summary>
        private static void V428Arr(StringBuilder sb, long[] a, int start, int n)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            for (int i = 0; i < n && start + i < a.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Interlocked.Read(ref a[start + i]).ToString(inv));
            }
        }
        /// <summary>
        /// Queues a timestamped line for background writing and never waits on file I/O. proc asks
        /// the drain to append a process sample; v400 also forwards the line to V400Note.
        /// </summary>
        private void V428Log(string text, bool proc, bool v400)
        {
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                string line = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) + " D28|" + v428Instr + "|" + text;
                bool starter = false;
                lock (v428LogLock)
                {
                    // At most 512 lines can be pending; extra lines are dropped and only counted.
                    if (v428LogQ.Count >= 512)
                    {
                        Interlocked.Increment(ref v428LogDropped);
                        return;
                    }
                    v428LogQ.Add(new V428LogItem { Text = line, Proc = proc, V400 = v400 });
                    // Only the caller that flips v428LogBusy from false starts a drain, so at most
                    // one drain runs at a time.
                    if (!v428LogBusy)
                    {
                        v428LogBusy = true;
                        starter = true;
                    }
                }
                // If the thread pool refuses the work item, the flag is cleared so a later call
                // can start a drain. The queued line stays and is written then.
                if (starter && !ThreadPool.QueueUserWorkItem(V428LogDrain))
                    lock (v428LogLock) v428LogBusy = false;
            }
            catch (Exception e) { V428CountErr(e); }
        }
        /// <summary>
        /// Empties the queue in batches until it finds it empty. Text building and the file write
        /// happen outside the lock, so loggers are held only for the swap.
        /// </summary>
        private void V428LogDrain(object unused)
        {
            List<V428LogItem> batch = new List<V428LogItem>();
            try
            {
                while (true)
                {
                    lock (v428LogLock)
                    {
                        // Busy is cleared in the same locked check that sees the queue empty. Any
                        // line added after that finds busy false and starts a new drain, so no
                        // line is stranded.
                        if (v428LogQ.Count == 0)
                        {
                            v428LogBusy = false;
                            return;
                        }
                        batch.AddRange(v428LogQ);
                        v428LogQ.Clear();
                    }
                    StringBuilder sb = new StringBuilder(V410MboOrdCap);
                    foreach (V428LogItem item in batch)
                    {
                        sb.Append(item.Text);
                        // The process sample is taken at drain time, not when the line was logged.
                        // It also refreshes the fields that the JSON mem section reports.
                        if (item.Proc) sb.Append(V428ProcessSample());
                        sb.Append("\r\n");
                        // Errors from V400Note are swallowed, so one failed forward does not lose
                        // the rest of the batch.
                        if (item.V400)
                            try { V400Note("D28 " + item.Text); } catch { }
                    }
                    batch.Clear();
                    V428WriteFile(sb.ToString());
                }
            }
            catch (Exception e)
            {
                // On failure the flag is released so logging can restart, but lines already moved
                // into the batch are not written.
                lock (v428LogLock) v428LogBusy = false;
                V428CountErr(e);
            }
        }
        /// <summary>
        /// Appends text to one shared log file. The lock is static, so it serializes writers across
        /// every instance in the process.
        /// </summary>
        private static void V428WriteFile(string text)
        {
            lock (V428FileLock)
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RENMETO_D28_diag.log");
                try
                {
                    FileInfo fi = new FileInfo(path);
                    // Once the file exceeds V428LogMaxBytes, it is copied over any existing .old
                    // file and then truncated to empty. Rotation errors are ignored, and appending
                    // still goes ahead.
                    if (fi.Exists && fi.Length > V428LogMaxBytes)
                    {
                        File.Copy(path, path + ".old", true);
                        using (new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { }
                    }
                }
                catch { }
                // The file is opened on each write with FileShare.ReadWrite so it can be read
                // while logging, and text is written as UTF-8 without a byte-order mark.
                // Exceptions here reach the caller.
                using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (StreamWriter w = new StreamWriter(fs, new UTF8Encoding(false)))
                    w.Write(text);
            }
        }
        /// <summary>
        /// Returns a text suffix with working set, private bytes, handles and the shared bus
        /// counts. It also stores those values and a timestamp for V428AppendDiag. On any failure
        /// it returns proc_err with the exception type name and leaves the stored values as they
        /// were.
        /// </summary>
        private string V428ProcessSample()
        {
            try
            {
                long ws, priv;
                int handles;
                // The Process object is disposed after the three reads.
                using (Process p = Process.GetCurrentProcess())
                {
                    ws = p.WorkingSet64;
                    priv = p.PrivateMemorySize64;
                    handles = p.HandleCount;
                }
                int busHist = AKTradeCoreSharedBus.HistoricalContextCountTotal();
                int busCap = AKTradeCoreSharedBus.HistoricalContextCapacityNow();
                Interlocked.Exchange(ref v428WsBytes, ws);
                Interlocked.Exchange(ref v428PrivBytes, priv);
                Volatile.Write(ref v428Handles, handles);
                Volatile.Write(ref v428BusHist, busHist);
                Volatile.Write(ref v428BusCap, busCap);
                Interlocked.Exchange(ref v428ProcUtcTicks, DateTime.UtcNow.Ticks);
                return " ws_mb=" + V428N(ws / 1048576.0) + " priv_mb=" + V428N(priv / 1048576.0)
                    + " handles=" + V428I(handles) + " bus_hist=" + V428I(busHist) + " bus_cap=" + V428I(busCap);
            }
            catch (Exception e)
            {
                return " proc_err=" + e.GetType().Name;
            }
        }

        #endregion
        #region NORNERIO DIAG V3.0 - bounded ownership/memory telemetry
        /// <summary>
        /// Counts one blocked late MBO in both counters; the All counter is the one read by
        /// V30LateMboBlockedAll and the memory line.
        /// </summary>
        private void V30NoteLateMbo()
        {
            Interlocked.Increment(ref v30LateMboBlocked);
            Interlocked.Increment(ref v30LateMboBlockedAll);
        }

        /// <summary>
        /// Paired with the decrement in V30AfterMboTimerDispose, so the counter tracks timers
        /// started but not yet disposed.
        /// </summary>
        private void V30NoteMboTimerStart()
        {
            Interlocked.Increment(ref v30MboTimersAliveAll);
        }

        /// <summary>
        /// After a timer is disposed, waits for a callback still marked busy, polling every 2 ms
        /// for up to V30ShutdownBusyWaitMs. If it is still busy after that, it counts a timeout and
        /// returns instead of blocking further.
        /// </summary>
        private void V30AfterMboTimerDispose()
        {
            try
            {
                Interlocked.Decrement(ref v30MboTimersAliveAll);
                if (Volatile.Read(ref v281MboTimerBusy) == 0)
                    return;
                int started = Environment.TickCount;
                // The unchecked difference keeps elapsed time correct even when
                // Environment.TickCount wraps past int.MaxValue.
                while (Volatile.Read(ref v281MboTimerBusy) != 0 && unchecked(Environment.TickCount - started) < V30ShutdownBusyWaitMs)
                    Thread.Sleep(2);
                if (Volatile.Read(ref v281MboTimerBusy) != 0)
                    Interlocked.Increment(ref v30ShutdownBusyTimeouts);
            }
            catch { }
        }

        /// <summary>
        /// Groups messages by the text before the first '|', capped at 64 characters:
        /// "V30_MBO_MEM|life=3" yields "V30_MBO_MEM". A message with no '|' that is longer than 64
        /// characters keeps its first 64. Null or empty maps to "(empty)".
        /// </summary>
        private static string V30DiagKey(string message)
        {
            if (string.IsNullOrEmpty(message))
                return "(empty)";
            int bar = message.IndexOf('|');
            int end = bar < 0 ? message.Length : bar;
            if (end > 64)
                end = 64;
            return end == message.Length ? message : message.Substring(0, end);
        }

        /// <summary>
        /// Decides, under v30DiagSync, whether a diagnostic line may print. A key is held back
        /// while its last print is younger than V30DiagKeyIntervalTicks, and all keys then share a
        /// per-minute line budget. On admission, suppressedBefore reports how many lines of that
        /// key were held back since its last print, and that count restarts. Any exception returns
        /// false.
        /// </summary>
        private bool V30DiagAdmit(string message, bool important, out int suppressedBefore)
        {
            suppressedBefore = 0;
            try
            {
                string key = V30DiagKey(message);
                long now = DateTime.UtcNow.Ticks;
                lock (v30DiagSync)
                {
                    V30DiagKeyState state;
                    if (!v30DiagKeys.TryGetValue(key, out state))
                    {
                        // The key table is capped at 256 entries; keys first seen after that share
                        // one overflow bucket and so one throttle.
                        if (v30DiagKeys.Count >= 256)
                        {
                            key = "*D30_OVERFLOW*";
                            if (!v30DiagKeys.TryGetValue(key, out state))
                            {
                                state = new V30DiagKeyState();
                                v30DiagKeys[key] = state;
                            }
                        }
                        else
                        {
                            state = new V30DiagKeyState();
                            v30DiagKeys[key] = state;
                        }
                    }

                    bool first = !state.Printed;
                    if (!first && unchecked(now - state.LastPrintTicks) < V30DiagKeyIntervalTicks)
                    {
                        state.Suppressed++;
                        v30DiagSuppressedTotal++;
                        return false;
                    }

                    // The one-minute window is fixed, not sliding: it restarts on first use or
                    // once a minute has passed since it began.
                    if (v30DiagWindowStartTicks == 0 || unchecked(now - v30DiagWindowStartTicks) >= TimeSpan.TicksPerMinute)
                    {
                        v30DiagWindowStartTicks = now;
                        v30DiagWindowLines = 0;
                    }
                    int limit = Math.Max(V410DROP_DIAG, V281MboMaxDiagnosticLines);
                    // Once the budget is used up, only the first print of a key flagged important
                    // still gets through.
                    if (v30DiagWindowLines >= limit && !(first && important))
                    {
                        state.Suppressed++;
                        v30DiagSuppressedTotal++;
                        return false;
                    }

                    v30DiagWindowLines++;
                    v30DiagPrintedTotal++;
                    state.Printed = true;
                    state.LastPrintTicks = now;
                    suppressedBefore = state.Suppressed;
                    state.Suppressed = 0;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the tail added to a diagnostic line. It uses the last six characters of
        /// v281MboToken, the whole token when shorter, or none when it is null or empty. For
        /// example, token abc12345 with 3 suppressed gives |suppressed=3|inst=c12345.
        /// </summary>
        private string V30DiagSuffix(int suppressed)
        {
            string token = v281MboToken ?? "";
            string inst = token.Length >= 6 ? token.Substring(token.Length - 6) : token.Length > 0 ? token : "none";
            return suppressed <= 0
                ? "|inst=" + inst
                : "|suppressed=" + suppressed.ToString(CultureInfo.InvariantCulture) + "|inst=" + inst;
        }

        /// <summary>
        /// Copies the lifecycle values into a reusable buffer: slot 0 uses the bar scratch and any
        /// other slot uses the stop scratch. Busy is claimed with CompareExchange. When another
        /// caller holds it, a fresh exact-size array is returned with no scratch and a fallback is
        /// counted. On success Busy stays at 1 and the scratch goes into the returned view; nothing
        /// here clears it. The array can be longer than count, and only the first count entries
        /// belong to this snapshot.
        /// </summary>
        private V30LifeView V30LifeSnap(int slot)
        {
            V30LifeScratch scratch = slot == 0 ? v30LifeScratchBar : v30LifeScratchStop;
            int count;
            if (Interlocked.CompareExchange(ref scratch.Busy, 1, 0) != 0)
            {
                Interlocked.Increment(ref scratch.Fallbacks);
                count = v291MboLifecycle.Count;
                V292MboLifecycleState[] copy = new V292MboLifecycleState[count];
                if (count > 0)
                    v291MboLifecycle.Values.CopyTo(copy, 0);
                return new V30LifeView(copy, count, null);
            }
            try
            {
                count = v291MboLifecycle.Count;
                V292MboLifecycleState[] items = scratch.Items;
                // The buffer grows to a quarter above the need with a floor of 256, so 1000 items
                // gives 1250. A buffer above V30LifeShrinkAbove that is less than a quarter used
                // is replaced by one twice the count, with a floor of V410MboFillSize.
                if (items == null || items.Length < count)
                    items = scratch.Items = new V292MboLifecycleState[Math.Max(256, count + (count >> 2))];
                else if (items.Length > V30LifeShrinkAbove && count < (items.Length >> 2))
                    items = scratch.Items = new V292MboLifecycleState[Math.Max(V410MboFillSize, count * 2)];
                if (count > 0)
                    v291MboLifecycle.Values.CopyTo(items, 0);
                scratch.Uses++;
                scratch.LastCount = count;
                if (count > scratch.MaxCount)
                    scratch.MaxCount = count;
            }
            catch
            {
                // On failure the buffer is cleared and Busy released before rethrowing, so the
                // scratch stays usable.
                if (scratch.Items != null)
                    Array.Clear(scratch.Items, 0, scratch.Items.Length);
                Volatile.Write(ref scratch.Busy, 0);
                throw;
            }
            // Only bar-slot snapshots feed the memory log.
            if (slot == 0)
                V30MaybeLogMem(count);
            return new V30LifeView(scratch.Items, count, scratch);
        }

        /// <summary>
        /// Logs a memory summary through V281MboDiag at most once per V30MemLogIntervalTicks. The
        /// first call always logs because the last time starts at zero. gc_mb uses integer
        /// division, so it reports whole megabytes. Errors are swallowed.
        /// </summary>
        private void V30MaybeLogMem(int lifeCount)
        {
            try
            {
                long now = DateTime.UtcNow.Ticks;
                if (v30LastMemLogTicks != 0 && unchecked(now - v30LastMemLogTicks) < V30MemLogIntervalTicks)
                    return;
                v30LastMemLogTicks = now;
                CultureInfo inv = CultureInfo.InvariantCulture;
                V30LifeScratch bar = v30LifeScratchBar, stop = v30LifeScratchStop;
                V281MboDiag("V30_MBO_MEM|life=" + lifeCount.ToString(inv) + "|life_max=" + Math.Max(bar.MaxCount, stop.MaxCount).ToString(inv)
                    + "|orders=" + v281MboOrders.Count.ToString(inv) + "|scratch=" + (bar.Items == null ? 0 : bar.Items.Length).ToString(inv) + "/" + (stop.Items == null ? 0 : stop.Items.Length).ToString(inv)
                    + "|fallback=" + Interlocked.Read(ref bar.Fallbacks).ToString(inv) + "/" + Interlocked.Read(ref stop.Fallbacks).ToString(inv)
                    + "|timers_all=" + Volatile.Read(ref v30MboTimersAliveAll).ToString(inv) + "|late_blocked_all=" + Interlocked.Read(ref v30LateMboBlockedAll).ToString(inv)
                    + "|diag_suppressed=" + V30DiagSuppressedTotal().ToString(inv) + "|gc_mb=" + (GC.GetTotalMemory(false) / 1048576).ToString(inv), true);
            }
            catch { }
        }

        /// <summary>
        /// These two totals change under v30DiagSync in V30DiagAdmit, so they are read under the
        /// same lock.
        /// </summary>
        private long V30DiagSuppressedTotal() { lock (v30DiagSync) return v30DiagSuppressedTotal; }
        private long V30DiagPrintedTotal() { lock (v30DiagSync) return v30DiagPrintedTotal; }
        private long V30LateMboBlockedAll() { return Interlocked.Read(ref v30LateMboBlockedAll); }
        private int V30MboTimersAliveAll() { return Volatile.Read(ref v30MboTimersAliveAll); }
        private int V30LifeScratchMax() { return Math.Max(v30LifeScratchBar.MaxCount, v30LifeScratchStop.MaxCount); }
        private long V30LifeScratchFallbacks() { return Interlocked.Read(ref v30LifeScratchBar.Fallbacks) + Interlocked.Read(ref v30LifeScratchStop.Fallbacks); }
        #endregion
    }
}
