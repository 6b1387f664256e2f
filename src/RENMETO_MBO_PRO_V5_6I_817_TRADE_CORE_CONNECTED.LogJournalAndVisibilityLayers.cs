/*
 * Handles the D40 and D41 chart-view plumbing: toolbar toggles that flip display flags and persist
 * them, a per-chart settings file replaced through a temp file, a bounded log queue, a marks
 * journal written to per-day files, and a visibility pass that shows or hides the indicator's draw
 * objects. Toggle clicks set a flag, save settings and ask for a repaint. All disk writes run on a
 * thread-pool timer through V400D40TimerTick. The v400TimerBusy flag keeps a tick and the final
 * flush from running at the same time. V41VisibilityPass keeps per-object state between calls and
 * publishes confirmation rows under v400Lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // ===================================================================
        // D40 switches (HEALTH, BAND, PACE), per-chart settings file, async log
        // writer and marks journal drain; D41 visibility pass and toolbar helpers.
        // ===================================================================

        private void V400D40AddButtons()
        {
            try
            {
                // Nothing is added once the toolbar is gone or the indicator is shutting down, so
                // no button can attach to a dead toolbar.
                if (v400Toolbar == null || v400Terminated)
                    return;

                // D40 display switches.
                V400D40Button("HEALTH", () => v400ShowHealth, (bool v) => { v400ShowHealth = v; },
                    "health row: CTX / MBO / BRIDGE / ERR / OBS / LOAD, red-amber-green (display only)");
                // Each switch gets a getter and setter over its own field, so the button shows the
                // loaded value and a click writes straight back to that field.
                V400D40Button("BAND", () => v400ShowCatchUp, (bool v) => { v400ShowCatchUp = v; },
                    "amber band and separators: RECOMPUTED | CATCH-UP | LIVE (display only)");
                V400D40Button("PACE", () => v400ShowPace, (bool v) => { v400ShowPace = v; },
                    "BURST / QUIET chip: D23's live 10 s window (same state as ak410.pace burst_on), display only");

                // The other button sets are added after the D40 ones, so they follow them on the
                // toolbar.
                V6IMapD42AddButtons();
                S20AddButtons();
                // Called after every button in this method has been added, so the compaction sees
                // the full set.
                V4xCompactToolbar();
            }
            catch (Exception ex) { V400Log("toolbar_d40", ex); }
        }

        /// <summary>
        /// Builds one toggle whose checked state starts from get(). A click writes the new state
        /// through set, saves settings and forces a repaint.
        /// </summary>
        private void V400D40Button(string text, System.Func<bool> get, System.Action<bool> set, string tip)
        {
            ToggleButton b = new ToggleButton();
            b.Content = text; b.IsChecked = get();
            b.Margin = new Thickness(1, 0, 1, 0);
            b.Padding = new Thickness(4, 0, 4, 0);
            b.FontSize = 10; b.ToolTip = tip;
            // IsChecked is a nullable bool, so "== true" maps both unchecked and indeterminate to
            // false.
            b.Click += delegate
            {
                try
                {
                    set(b.IsChecked == true);
                    V400SaveSettings();
                    if (ChartControl != null) ChartControl.InvalidateVisual();
                    ForceRefresh();
                }
                catch (Exception ex) { V400Log("button_" + text, ex); }
            };
            // The button is kept in v400D40Buttons as well as on the toolbar, so it can be found
            // again later.
            v400D40Buttons.Add(b);
            v400Toolbar.Children.Add(b);
        }

        // ---------------------------------------------------------------
        // D40 own settings file (per instrument and bar period); writes are
        // queued and drained by the timer or on Terminated.
        // ---------------------------------------------------------------
        private void V400D40Configure()
        {
            try
            {
                // The invariant culture keeps the period number in the file name the same under
                // any locale.
                CultureInfo inv = CultureInfo.InvariantCulture;
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                string inst = (Instrument != null && Instrument.MasterInstrument != null) ? Instrument.MasterInstrument.Name : "UNKNOWN";
                // The period tag is the bar type name followed by its value, for example type
                // Minute with value 5 gives "Minute5". Without BarsPeriod it falls back to "P".
                string per = (BarsPeriod != null) ? (BarsPeriod.BarsPeriodType.ToString() + BarsPeriod.Value.ToString(inv)) : "P";
                // One settings file per master instrument and bar period, so charts of the same
                // instrument with different periods keep separate switch states.
                v400SettingsPathNew = System.IO.Path.Combine(docs, "RENMETO_V400_settings_" + V400D40Safe(inst) + "_" + V400D40Safe(per) + ".txt");
                // The log path is shared by every chart, which is why appends open the file with
                // read/write/delete sharing.
                v400LogPath = System.IO.Path.Combine(docs, "RENMETO_V400_chartview.log");
            }
            catch (Exception ex) { V400Log("configure", ex); }
        }

        /// <summary>
        /// Reads "key=value" lines and sets only the three D40 flags. Other keys are ignored, and a
        /// key that appears twice takes its last value.
        /// </summary>
        private void V400D40LoadOwnSettings()
        {
            try
            {
                string path = V400SettingsPath();
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                    return;
                foreach (string line in System.IO.File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    // eq <= 0 skips lines with no '=' and lines whose key would be empty.
                    if (eq <= 0)
                        continue;
                    string key = line.Substring(0, eq).Trim();
                    bool val;
                    // bool.TryParse ignores case, so the "True"/"False" written by QueueSettings
                    // reads back. A flag whose value does not parse keeps its current setting.
                    if (!bool.TryParse(line.Substring(eq + 1).Trim(), out val))
                        continue;
                    if (key == "D40ShowHealth")
                        v400ShowHealth = val;
                    else if (key == "D40ShowCatchUp")
                        v400ShowCatchUp = val;
                    else if (key == "D40ShowPace")
                        v400ShowPace = val;
                }
            }
            catch (Exception ex) { V400Log("load_settings_d40", ex); }
        }

        /// <summary>
        /// Takes the caller's key/value lines, appends the three D40 flags, and publishes the whole
        /// array as one pending snapshot. A later call before the drain simply replaces it, so only
        /// the newest state gets written.
        /// </summary>
        private void V400D40QueueSettings(List<string> kv)
        {
            try
            {
                // The array is built in full before Volatile.Write publishes it, so the timer
                // thread never sees a half-filled snapshot.
                string[] snap = new string[kv.Count + 3];
                kv.CopyTo(snap, 0);
                snap[kv.Count] = "D40ShowHealth=" + v400ShowHealth.ToString();
                snap[kv.Count + 1] = "D40ShowCatchUp=" + v400ShowCatchUp.ToString();
                snap[kv.Count + 2] = "D40ShowPace=" + v400ShowPace.ToString();
                Volatile.Write(ref v400SettingsPending, snap);
                // With no timer running there would be no drain, so the write happens on the
                // calling thread instead. After termination the snapshot stays pending for the
                // final flush.
                if (Volatile.Read(ref v400Timer) == null && !v400Terminated)
                    V400D40WriteSettingsNow(); // no drain timer running: write now
            }
            catch (Exception ex) { V400Log("save_settings", ex); }
        }

        /// <summary>
        /// Interlocked.Exchange takes the snapshot and clears it in one step, so two callers cannot
        /// both write the same snapshot.
        /// </summary>
        private void V400D40WriteSettingsNow()
        {
            string[] snap = Interlocked.Exchange(ref v400SettingsPending, null);
            if (snap == null)
                return;
            // Falls back to the legacy path when Configure has not set the per-chart path.
            string path = string.IsNullOrEmpty(v400SettingsPathNew) ? V400SettingsPathLegacy() : v400SettingsPathNew;
            string tmp = path + ".tmp";
            try
            {
                // Writing to a temp file first and then swapping it in means a failed write does
                // not leave a truncated settings file behind.
                System.IO.File.WriteAllLines(tmp, snap);
                // File.Replace needs the target to exist, so the first save moves the temp file
                // into place instead. The null argument keeps no backup copy.
                if (System.IO.File.Exists(path))
                    System.IO.File.Replace(tmp, path, null);
                else
                    System.IO.File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                V400Log("save_settings", ex);
                // The leftover temp file is removed so the next save starts clean. Errors from the
                // delete are ignored.
                try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { }
            }
        }

        // ---------------------------------------------------------------
        // Async log writer (Interlocked queue; drained by the timer and flushed on Terminated):
        // a slow or locked log file must not stall the paint thread; the queue is bounded
        // and overflow is counted as dropped lines.
        // ---------------------------------------------------------------
        private void V400Enqueue(string line)
        {
            // Increments the counter before checking it, so the bound holds even when several
            // threads enqueue at once. With 2000 lines queued, the next call raises the count to
            // 2001, takes it back to 2000 and counts one dropped line.
            if (Interlocked.Increment(ref v400NoteQn) > 2000)
            {
                Interlocked.Decrement(ref v400NoteQn);
                Interlocked.Increment(ref v400NoteDropped);
                return;
            }
            // Each line gets a UTC timestamp in the invariant "u" format when it is queued, not
            // when it is written.
            v400NoteQ.Enqueue(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + " " + line);
        }

        // Open, write, close with read+write+delete sharing on every write.
        private static void V400AppendShared(string path, string text)
        {
            // All text goes out in a single Write, so each flush appends one block rather than
            // many small writes.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            // The file is opened and closed on every call instead of held open. With the sharing
            // flags, other charts and viewers can read, append to or delete the log at the same
            // time.
            using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Append, System.IO.FileAccess.Write,
                System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
            {
                fs.Write(bytes, 0, bytes.Length);
            }
        }

        private void V400D40FlushNotes()
        {
            // Returns before any file access when there are neither lines nor a drop count to
            // report.
            if (v400NoteQ.IsEmpty && Interlocked.Read(ref v400NoteDropped) == 0)
                return;
            StringBuilder sb = new StringBuilder(V410MboOrdCap);
            string line;
            int n = 0;
            // At most 5000 lines per call; the rest wait for the next tick. The counter goes down
            // with each dequeue, which frees room for Enqueue.
            while (n < 5000 && v400NoteQ.TryDequeue(out line))
            {
                Interlocked.Decrement(ref v400NoteQn);
                sb.Append(line).Append(Environment.NewLine);
                n++;
            }
            // The drop count is read and reset in one step, so drops that happen during the flush
            // are reported next time.
            long dropped = Interlocked.Exchange(ref v400NoteDropped, 0);
            if (dropped > 0)
                sb.Append(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture))
                  .Append(" log queue full: ").Append(dropped).Append(" lines dropped").Append(Environment.NewLine);
            if (sb.Length == 0)
                return;
            string path = v400LogPath ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RENMETO_V400_chartview.log");
            System.IO.FileInfo fi = new System.IO.FileInfo(path);
            // Once the log is over 32 MB nothing more is appended. Lines already taken from the
            // queue in this call are discarded.
            if (fi.Exists && fi.Length > 33554432L)
                return; // hard cap: 32 MB
            V400AppendShared(path, sb.ToString());
        }

        // ---------------------------------------------------------------
        // Marks journal drain (timer thread batch -> small shared append per event day);
        // a day file past its size cap is not appended to any more.
        // ---------------------------------------------------------------
        private static long V400D40MarkDay(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.V410Mark m)
        {
            // minutes since the Unix epoch -> .NET day number
            return (V412H2UnixEpochTicks + m.Minute * TimeSpan.TicksPerMinute) / TimeSpan.TicksPerDay;
        }

        private void V400D40WriteMarks()
        {
            // Pending marks are first moved into v400MarksPending. This list is only touched under
            // the v400TimerBusy guard, by a tick or by the final flush.
            V410DrainMarksToPersist(v400MarksPending);
            int n = v400MarksPending.Count;
            if (n == 0)
                return;
            // Keeps at most 8192 marks and drops the oldest. With 10000 pending, 1808 are counted
            // as dropped and removed from the front.
            if (n > 8192)
            {
                v400MarksDropped += n - 8192;
                v400MarksPending.RemoveRange(0, n - 8192);
                n = 8192;
            }
            int i = 0, idx = 0;
            StringBuilder sb = new StringBuilder(V410MboFillSize);
            // Walks runs of consecutive marks that share a day and writes each run with one
            // append. An unsorted list can hit the same day file more than once per call.
            while (i < n)
            {
                long day = V400D40MarkDay(v400MarksPending[i]);
                int j = i;
                sb.Clear();
                while (j < n && V400D40MarkDay(v400MarksPending[j]) == day)
                {
                    string line = V410MarkToLine(v400MarksPending[j]);
                    // Marks for which V410MarkToLine returns null are skipped, but still count as
                    // part of the run.
                    if (line != null)
                        sb.Append(line).Append('\n');
                    j++;
                }
                if (sb.Length > 0)
                {
                    string path = V410MarksFilePath(new DateTime(day * TimeSpan.TicksPerDay, DateTimeKind.Utc));
                    System.IO.FileInfo fi = new System.IO.FileInfo(path);
                    // A day file over 8 MB gets no more appends; the whole run is counted as
                    // dropped and then removed like a written run.
                    if (fi.Exists && fi.Length > 8388608L)
                    {
                        v400MarksDropped += j - i; // day file full
                    }
                    else
                    {
                        try
                        {
                            V400AppendShared(path, sb.ToString());
                            v400MarksWritten += j - i;
                        }
                        catch (Exception ex)
                        {
                            v400MarksWriteFail++;
                            V400Log("marks_journal", ex);
                            // Stops at the first failed append. idx still points past the last
                            // finished run, so only finished runs are removed and the failed run
                            // is retried on the next tick.
                            break; // retry the remainder next round
                        }
                    }
                }
                i = j;
                // idx tracks how far the list is finished, so the cleanup below removes only runs
                // that were written or dropped.
                idx = j;
            }
            if (idx > 0)
                v400MarksPending.RemoveRange(0, idx);
        }

        // ---------------------------------------------------------------
        // Timer-thread drain (first run after 500 ms, then every 2000 ms; file IO
        // stays off the paint thread)
        // ---------------------------------------------------------------
        private void V400D40StartTimer()
        {
            try
            {
                // Quick check so a second start does not create a timer at all.
                if (Volatile.Read(ref v400Timer) != null)
                    return;
                Timer t = new Timer(new TimerCallback(V400D40TimerTick), null, 500, 2000);
                // If two starts race, only the first timer is kept and the other is disposed, so
                // exactly one timer is ever stored.
                if (Interlocked.CompareExchange(ref v400Timer, t, null) != null)
                    t.Dispose();
            }
            catch (Exception ex) { V400Log("timer_start", ex); }
        }

        private void V400D40TimerTick(object state)
        {
            // Ticks are skipped rather than queued if the previous tick or the final flush still
            // holds the busy flag. This keeps the mark list and the file writes on one thread at a
            // time.
            if (Interlocked.CompareExchange(ref v400TimerBusy, 1, 0) != 0)
                return;
            try
            {
                // V400RefreshFiles runs only while the indicator is live. The journal, settings
                // and log drains still run after termination.
                if (!v400Terminated)
                {
                    // Each step has its own try, so a failure in one step does not stop the later
                    // ones in the same tick.
                    try { V400RefreshFiles(); }
                    catch (Exception ex) { V400Log("files", ex); }
                }
                try { V400D40WriteMarks(); }
                catch (Exception ex) { V400Log("marks_journal", ex); }
                try { V400D40WriteSettingsNow(); }
                catch (Exception ex) { V400Log("save_settings", ex); }
                // A log flush failure is dropped without logging, because logging it would only
                // add to the same queue.
                try { V400D40FlushNotes(); } catch { }
            }
            catch { } // no unhandled exception out of a timer callback
            finally { Volatile.Write(ref v400TimerBusy, 0); }
        }

        private void V400D40StopTimer()
        {
            // Clearing the field first means V400D40QueueSettings sees no timer from now on, and a
            // second StopTimer call finds nothing to dispose.
            Timer t = Interlocked.Exchange(ref v400Timer, null);
            if (t != null)
            {
                // Disposing the timer stops future ticks but does not wait for a tick that is
                // already running.
                try { t.Dispose(); } catch { }
            }

            // Pending IO is assumed whenever a timer existed, since its last tick may have left
            // marks behind. Otherwise it is only assumed for a non-empty log queue or an unwritten
            // settings snapshot.
            bool pendingIo = t != null || !v400NoteQ.IsEmpty || Volatile.Read(ref v400SettingsPending) != null;
            if (!pendingIo)
                return;

            // The final flush runs on the thread pool, so shutdown does not wait on file IO.
            try { ThreadPool.QueueUserWorkItem(delegate { V400D40FinalFlush(); }); } catch { }
        }

        // Final flush from the thread pool: waits up to about 200 ms for a running
        // timer callback to finish, otherwise gives up; never blocks teardown.
        private void V400D40FinalFlush()
        {
            try
            {
                bool got = false;
                // Up to 40 attempts 5 ms apart, about 200 ms in total, to take the same busy flag
                // a tick uses.
                for (int i = 0; i < 40 && !got; i++)
                {
                    if (Interlocked.CompareExchange(ref v400TimerBusy, 1, 0) == 0)
                        got = true;
                    else
                        Thread.Sleep(5);
                }
                // If a tick still holds the flag after the wait, this flush gives up and whatever
                // the tick does not write is lost.
                if (!got)
                    return;
                try
                {
                    // Same order as a tick, minus the file refresh.
                    try { V400D40WriteMarks(); } catch { }
                    try { V400D40WriteSettingsNow(); } catch { }
                    try { V400D40FlushNotes(); } catch { }
                }
                finally { Volatile.Write(ref v400TimerBusy, 0); }
            }
            catch { }
        }

        // === D41: visibility profiles ===
        private void V41ApplyPresetLayers(bool trade)
        {
            v41ShowBt2 = true;
            v41ShowSwp2 = true;
            v41ShowValid = true;
            v41ShowRoll = true;
        }

        // Family group of a tag; unknown tags report known = false so the caller
        // leaves them visible.
        private static byte V41Classify(string tag, out bool known)
        {
            // The first matching prefix list wins, so a tag that matches more than one list lands
            // in the earliest group checked.
            known = true;
            if (V400Starts(tag, V400PfxLevels)) return 1;
            if (V400Starts(tag, V400PfxIce)) return 2;
            if (V400Starts(tag, V400PfxPanels)) return 3;
            if (V400Starts(tag, V400PfxBig)) return 4;
            if (V400Starts(tag, V400PfxDelta)) return 5;
            if (V400Starts(tag, V400PfxSetups)) return 6;
            if (V400Starts(tag, V400PfxEvents)) return 7;
            // "OB" plus a digit needs at least four characters. "OB2x" goes to group 6, while
            // "OB2" falls through to the system check.
            if (tag.Length > 3
                && tag[0] == 'O'
                && tag[1] == 'B'
                && char.IsDigit(tag[2])) return 6; // OB<digit> tags
            if (V400Starts(tag, V41PfxSystem)) return 8;
            // Group 0 (unknown) and group 8 (system) both reach the default branch of V41GroupOn,
            // so they are never hidden by a group switch.
            known = false;
            return 0;
        }

        private bool V41GroupOn(byte g)
        {
            switch (g)
            {
                case 1: return V400ShowLevels;
                case 2: return V400ShowIce;
                case 3: return V400ShowOldPanels;
                case 4: return V400ShowBig;
                case 5: return V400ShowDelta;
                case 6: return V400ShowSetups;
                case 7: return V400ShowEvents;
                default: return true;
            }
        }

        // Groups whose anchor time is checked against the first realtime bar.
        private static bool V41IsOrderFlow(byte g)
        {
            // Levels (1), old panels (3), system (8) and unknown (0) are never checked against the
            // first realtime bar.
            return g == 7 || g == 6 || g == 5 || g == 4 || g == 2;
        }

        /// <summary>
        /// Packs each switch into one bit and adds bit 256 for live-only mode. Any change in the
        /// result forces a full visibility pass.
        /// </summary>
        private long V41VisBits(bool liveOnly)
        {
            long bits = 0;
            if (V400ShowLevels) bits |= 1;
            if (V400ShowIce) bits |= 2;
            if (V400ShowOldPanels) bits |= 4;
            if (V400ShowBig) bits |= 8;
            if (V400ShowDelta) bits |= 16;
            if (V400ShowSetups) bits |= 32;
            if (V400ShowEvents) bits |= 64;
            if (v41ShowValid) bits |= 128;
            if (liveOnly) bits |= 256;
            return bits;
        }

        // Adjusts the small-card count of a BIG base tag; true when the base
        // became collapsed or was released.
        private bool V41SmallBigAdd(string bse, int d)
        {
            // A null base (a BIG tag whose base could not be derived) is never counted.
            if (bse == null)
                return false;
            int count;
            v41SmallBig.TryGetValue(bse, out count);
            count += d;
            if (count > 0)
            {
                v41SmallBig[bse] = count;
                // Returns true only when a base goes from zero small cards to one, because only
                // then does it become collapsed. Adding a second card returns false.
                return count == 1 && d > 0;
            }
            // When the count reaches zero or below, the entry is removed, and true comes back only
            // if it existed. Example: +1 gives 1 (true), +1 gives 2 (false), -1 gives 1 (false),
            // -1 removes it (true).
            return v41SmallBig.Remove(bse);
        }

        // Visibility pass over the indicator's draw objects: a full re-evaluation when
        // the switch state changed (or every 120 s), otherwise only new or changed objects.
        private void V41VisibilityPass()
        {
            // The start timestamp is used for the per-pass timing kept at the end.
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            v41All.Clear();
            // DrawObjects is copied into a reused list, so the loop below works on a fixed
            // snapshot.
            v41All.AddRange(DrawObjects);
            int objN = v41All.Count;
            v400LastDrawCount = objN;
            // Live-only mode counts only once a first realtime bar index has been recorded.
            bool liveOnly = V400LiveOnlyLabels && v400FirstRtBar >= 0;
            DateTime firstRt = v400FirstRtTime;
            int deltaMin = V400EffDeltaMin();
            int bigMin = V400EffBigMin();
            long sigA = V41VisBits(liveOnly);
            // deltaMin sits in the high 32 bits and bigMin in the low 32. The uint cast stops a
            // negative bigMin from spreading sign bits into the high half. Example: 50 and 20 give
            // (50 << 32) ^ 20.
            long sigB = ((long)deltaMin << 32) ^ (uint)bigMin;
            // The realtime start time belongs in the signature only in live-only mode, so its
            // changes force a full pass only then.
            long sigC = liveOnly ? firstRt.Ticks : 0L;
            DateTime now = DateTime.UtcNow;
            // A full pass re-evaluates every object. It runs when visibility is marked dirty, when
            // nothing is tracked yet, when any signature differs from the last full pass, or when
            // 120 s have passed since it.
            bool full = v400VisibilityDirty || v41Objs.Count == 0 || sigA != v41SigA || sigB != v41SigB || sigC != v41SigC
                || (now - v41LastFull).TotalSeconds >= 120;

            // Each pass stamps every object it sees with gen. Objects whose stamp is not the
            // current gen were not seen and get culled below.
            int gen = ++v41Gen;
            // Before the counter can overflow it restarts at 1, and every stamp is reset to 0 so
            // no object from earlier passes can match gen 1 by chance.
            if (gen == int.MaxValue)
            {
                v41Gen = 1;
                gen = 1;
                foreach (V41Obj old in v41Objs.Values)
                    old.Gen = 0;
            }
            bool confirmChanged = full;
            bool bigChanged = false;
            int seen = 0;
            if (full)
            {
                // A full pass rebuilds the small-card counts and the confirm set from scratch, so
                // it clears both first.
                v41SmallBig.Clear();
                v41ConfirmSet.Clear();
            }
            v41PendTool.Clear();
            v41PendObj.Clear();
            v41BigTool.Clear();
            v41BigObj.Clear();

            for (int idx = 0; idx < objN; idx++)
            {
                DrawingTool tool = v41All[idx] as DrawingTool;
                if (tool == null)
                    continue;
                V41Obj o;
                if (!v41Objs.TryGetValue(tool, out o))
                {
                    string tag = tool.Tag;
                    // Untagged tools and tools not attached to this script are never tracked, so
                    // the indicator does not hide them.
                    if (string.IsNullOrEmpty(tag) || !tool.IsAttachedToNinjaScript)
                        continue;
                    o = new V41Obj();
                    bool known;
                    o.G = V41Classify(tag, out known);
                    o.IsText = tool is NinjaTrader.NinjaScript.DrawingTools.Text;
                    o.DeltaFix2 = tag.StartsWith("AK_V239_FIX2_DELTA_", StringComparison.Ordinal);
                    o.OrderFlow = V41IsOrderFlow(o.G);
                    if (o.G == 4)
                        o.Base = V400BaseTag(tag);
                    o.Eval = true;
                    v41Objs[tool] = o;
                    if (!known)
                    {
                        // An unknown prefix is logged once, using at most its first 14 characters.
                        // The set stops growing at V398_WARMUP_BARS entries.
                        string prefix = tag.Length > 14 ? tag.Substring(0, 14) : tag;
                        if (v400UnknownPrefixes.Count < V398_WARMUP_BARS && v400UnknownPrefixes.Add(prefix))
                            V400Note("unknown draw tag prefix (no V400 switch): " + prefix);
                    }
                }
                o.Gen = gen;
                seen++;
                string text = o.IsText ? ((NinjaTrader.NinjaScript.DrawingTools.Text)tool).DisplayText : null;
                // Compares string references rather than contents, which is cheap. Any new text
                // instance from the tool marks the object for re-evaluation, even if the text is
                // the same.
                if (full || (object)text != (object)o.Text)
                {
                    o.Text = text;
                    o.Eval = true;
                }
                // If something outside this pass changed IsVisible, the object is evaluated again
                // so the visibility rules apply once more.
                if (!o.Eval && tool.IsVisible != o.Shown)
                    o.Eval = true;
                if (o.G == 4)
                {
                    // The small-card counts were cleared for a full pass, so each BIG object's
                    // small flag is reset to match.
                    if (full)
                        o.Small = false;
                    if (o.Eval && o.Base != null)
                    {
                        // A card is small when its first integer is at or above 0 and below
                        // bigMin. With bigMin 20, "15 lots" is small and "25 lots" is not. Text
                        // with no number gives -1 and never counts as small.
                        int lots = text == null ? -1 : V400FirstInt(text);
                        bool small = lots >= 0 && lots < bigMin;
                        if (small != o.Small)
                        {
                            o.Small = small;
                            if (V41SmallBigAdd(o.Base, small ? 1 : -1))
                                bigChanged = true;
                        }
                    }
                    // BIG objects that are not re-evaluated are set aside, so they can be
                    // rechecked if some base's collapsed state changes this pass.
                    if (!o.Eval)
                    {
                        v41BigTool.Add(tool);
                        v41BigObj.Add(o);
                    }
                }
                if (o.Eval)
                {
                    v41PendTool.Add(tool);
                    v41PendObj.Add(o);
                }
            }

            // Orphan cull: objects no longer in the collection.
            if (v41Objs.Count > seen)
            {
                v41Stale.Clear();
                foreach (KeyValuePair<object, V41Obj> kv in v41Objs)
                {
                    if (kv.Value.Gen != gen)
                        v41Stale.Add(kv.Key);
                }
                for (int s = 0; s < v41Stale.Count; s++)
                {
                    V41Obj old;
                    if (v41Objs.TryGetValue(v41Stale[s], out old))
                    {
                        // Removing a gone object from the confirm set and the small counts keeps
                        // both in line with what is still drawn.
                        if (old.Confirm)
                        {
                            v41ConfirmSet.Remove(old);
                            confirmChanged = true;
                        }
                        if (old.Small)
                        {
                            old.Small = false;
                            if (V41SmallBigAdd(old.Base, -1))
                                bigChanged = true;
                        }
                    }
                    v41Objs.Remove(v41Stale[s]);
                }
                v41Stale.Clear();
            }

            // If a base collapsed or was released, its unchanged sibling cards must be rechecked
            // too. A full pass already evaluates every object.
            if (bigChanged && !full)
            {
                v41PendTool.AddRange(v41BigTool);
                v41PendObj.AddRange(v41BigObj);
            }

            int evalN = v41PendTool.Count;
            for (int t = 0; t < evalN; t++)
            {
                DrawingTool tool = v41PendTool[t];
                V41Obj o = v41PendObj[t];
                bool groupOn = V41GroupOn(o.G);
                bool show = groupOn;
                if (show && o.DeltaFix2)
                {
                    // Delta-fix tags whose first number is below deltaMin are hidden. Text with no
                    // number leaves them shown.
                    int lots = o.Text == null ? -1 : V400FirstInt(o.Text);
                    if (lots >= 0 && lots < deltaMin)
                        show = false;
                }
                // Only event tags that start with the first or the seventh event prefix are
                // filtered by quality score.
                if (show && o.G == 7 && o.Text != null && (tool.Tag.StartsWith(V400PfxEvents[0], StringComparison.Ordinal) || tool.Tag.StartsWith(V400PfxEvents[6], StringComparison.Ordinal)))
                {
                    int score = V400FirstInt(o.Text); // unified event row "CODE+ score" (V90Label), MBO impact "MC+84 PA" (MboPulseHeatmapSnapshots)
                    if (score >= 0 && score < V400EventMinQuality)
                        show = false;
                }
                // Any BIG card whose base currently has a small card is hidden, whatever its own
                // size.
                if (show && o.G == 4 && v41SmallBig.Count > 0 && o.Base != null && v41SmallBig.ContainsKey(o.Base))
                    show = false;
                DateTime at = DateTime.MinValue;
                bool atRead = false;
                // In live-only mode, order-flow objects anchored before the first realtime bar are
                // hidden. An unknown anchor (MinValue) leaves the object shown.
                if (show && liveOnly && o.OrderFlow)
                {
                    at = V400AnchorTime(tool);
                    atRead = true;
                    if (at != DateTime.MinValue && at < firstRt)
                        show = false;
                }
                bool validated = false;
                // Event text that contains any validated code marks the object as validated.
                if (o.Text != null && o.G == 7)
                {
                    for (int vc = 0; vc < V400ValidatedCodes.Length; vc++)
                    {
                        if (o.Text.IndexOf(V400ValidatedCodes[vc], StringComparison.Ordinal) >= 0)
                        {
                            validated = true;
                            break;
                        }
                    }
                }
                bool wasConfirm = o.Confirm;
                o.Confirm = false;
                if (validated)
                {
                    if (!atRead)
                        at = V400AnchorTime(tool);
                    // A validated object counts as live when live-only mode is off, its anchor is
                    // unknown, or the anchor is at or after the first realtime bar.
                    bool live = !liveOnly || at == DateTime.MinValue || !(at < firstRt);
                    // The VALID switch brings validated live events back only when their group
                    // switch is off. If the group is on, a size or score filter that hid them
                    // still applies.
                    if (!groupOn && v41ShowValid && live)
                        show = true;
                    // A confirmation row needs a known anchor time and a price that is not NaN.
                    // Without both the object is not added to the confirm set.
                    if (live && at != DateTime.MinValue)
                    {
                        double price = V400AnchorPrice(tool);
                        if (!double.IsNaN(price))
                        {
                            o.At = at;
                            o.Ap = price;
                            o.Confirm = true;
                        }
                    }
                }
                if (o.Confirm)
                {
                    v41ConfirmSet.Add(o);
                    confirmChanged = true;
                }
                else if (wasConfirm)
                {
                    v41ConfirmSet.Remove(o);
                    confirmChanged = true;
                }
                o.Eval = false;
                o.Shown = show;
                // IsVisible is written only when it actually changes, so unchanged tools are not
                // touched.
                if (tool.IsVisible != show)
                    tool.IsVisible = show;
            }

            // Rows are rebuilt only when the confirm set changed. A full pass always counts as
            // changed.
            if (confirmChanged)
                V41PublishConfirmRows();
            v41PendTool.Clear();
            v41PendObj.Clear();
            v41BigTool.Clear();
            v41BigObj.Clear();
            // The snapshot list's memory is trimmed only when its capacity far exceeds the current
            // object count.
            if (v41All.Capacity > 4 * objN + V30LifeShrinkAbove)
                v41All.TrimExcess();
            v41All.Clear();
            v400VisibilityDirty = false;

            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            v41LastObjN = objN;
            v41LastEvalN = evalN;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The signatures are stored only after a full pass, so an incremental pass cannot hide
            // a pending change. Only the first three full passes are logged.
            if (full)
            {
                v41SigA = sigA;
                v41SigB = sigB;
                v41SigC = sigC;
                v41LastFull = now;
                v41FullN++;
                v41FullLastMs = ms;
                if (ms > v41FullMaxMs)
                    v41FullMaxMs = ms;
                if (v41FullN <= 3)
                    V400Note("D41 visibility FULL pass " + v41FullN.ToString() + ": " + ms.ToString("0.0", inv)
                        + " ms, objects " + objN.ToString() + ", evaluated " + evalN.ToString());
            }
            else
            {
                v41IncN++;
                v41IncLastMs = ms;
                v41IncSumMs += ms;
                if (ms > v41IncMaxMs)
                    v41IncMaxMs = ms;
            }

            // The first pass only starts the timing window. Later passes write a summary once
            // V354ChallengeMinForce minutes have passed and then reset the incremental stats.
            if (v41TimingNoteUtc == DateTime.MinValue)
            {
                v41TimingNoteUtc = now;
                return;
            }
            if ((now - v41TimingNoteUtc).TotalMinutes >= V354ChallengeMinForce)
            {
                double avg = v41IncN > 0 ? v41IncSumMs / v41IncN : 0.0;
                V400Note("D41 visibility hour: incremental n " + v41IncN.ToString()
                    + " avg " + avg.ToString("0.00", inv)
                    + " ms max " + v41IncMaxMs.ToString("0.00", inv)
                    + " ms | full n " + v41FullN.ToString()
                    + " last " + v41FullLastMs.ToString("0.0", inv)
                    + " ms max " + v41FullMaxMs.ToString("0.0", inv)
                    + " ms | objects " + objN.ToString()
                    + " tracked " + v41Objs.Count.ToString()
                    + " unknown prefixes " + v400UnknownPrefixes.Count.ToString());
                v41TimingNoteUtc = now;
                v41IncN = 0;
                v41IncSumMs = 0.0;
                v41IncMaxMs = 0.0;
            }
        }

        // Publishes the confirmation rows (time, price) sorted by time, plus a
        // time -> bar index map reused from the previous publish where possible.
        private void V41PublishConfirmRows()
        {
            // A new list is built on every publish and never changed afterwards, so readers
            // holding the previous list are not affected.
            List<KeyValuePair<DateTime, double>> rows = new List<KeyValuePair<DateTime, double>>(v41ConfirmSet.Count);
            foreach (V41Obj o in v41ConfirmSet)
                rows.Add(new KeyValuePair<DateTime, double>(o.At, o.Ap));
            rows.Sort(V41RowByTime);
            Dictionary<DateTime, int> oldIdx = Volatile.Read(ref v41ConfirmIdx);
            Dictionary<DateTime, int> newIdx = new Dictionary<DateTime, int>(rows.Count);
            Bars bars = null;
            try
            {
                bars = ChartBars != null ? ChartBars.Bars : null;
            }
            catch { bars = null; }
            for (int r = 0; r < rows.Count; r++)
            {
                DateTime at = rows[r].Key;
                // When several rows share a time, only one index entry is made for that time.
                if (newIdx.ContainsKey(at))
                    continue;
                int bar;
                // A time already mapped in the previous publish keeps its bar index without
                // calling GetBar again.
                if (oldIdx != null && oldIdx.TryGetValue(at, out bar))
                {
                    newIdx[at] = bar;
                }
                else if (bars != null)
                {
                    try { bar = bars.GetBar(at); }
                    catch { bar = -1; }
                    // Times GetBar cannot place (negative result or exception) get no index entry,
                    // but their rows are still published.
                    if (bar >= 0)
                        newIdx[at] = bar;
                }
            }
            // The rows are swapped under v400Lock. The index is published after it is fully built,
            // so readers see either the old map or the complete new one.
            lock (v400Lock)
            {
                v400ConfirmRows = rows;
            }
            Volatile.Write(ref v41ConfirmIdx, newIdx);
        }

        /// <summary>
        /// Like the D40 toggle, but a click also marks visibility dirty so the next pass is a full
        /// one. The button is stored under key, so V41SyncButtons can update it later.
        /// </summary>
        private void V41AddToggle(string key, string text, System.Func<bool> get, System.Action<bool> set, string tip)
        {
            ToggleButton b = new ToggleButton();
            b.Content = text; b.IsChecked = get();
            b.Margin = new Thickness(1, 0, 1, 0);
            b.Padding = new Thickness(4, 0, 4, 0);
            b.FontSize = 10; b.ToolTip = tip ?? "show / hide " + text;
            b.Click += delegate
            {
                try
                {
                    // A click that arrives after the toolbar is gone changes nothing.
                    if (v400Toolbar == null)
                        return;
                    set(b.IsChecked == true);
                    v400VisibilityDirty = true;
                    V400SaveSettings();
                    V41SaveSettings();
                    V400ApplyDrawVisibility();
                    if (ChartControl != null) ChartControl.InvalidateVisual();
                    ForceRefresh();
                }
                catch (Exception ex) { V400Log("d41_toggle_" + key, ex); }
            };
            v400Buttons[key] = b;
            v400Toolbar.Children.Add(b);
        }

        private void V41SyncButtons()
        {
            try
            {
                ToggleButton b;
                // Keys that were never added are skipped, so syncing works whichever toggles
                // exist.
                if (v400Buttons.TryGetValue("BIG", out b)) b.IsChecked = V400ShowBig;
                if (v400Buttons.TryGetValue("BT2", out b)) b.IsChecked = v41ShowBt2;
                if (v400Buttons.TryGetValue("SWP2", out b)) b.IsChecked = v41ShowSwp2;
                if (v400Buttons.TryGetValue("VALID", out b)) b.IsChecked = v41ShowValid;
                if (v400Buttons.TryGetValue("ROLL", out b)) b.IsChecked = v41ShowRoll;
                if (v400Buttons.TryGetValue("@C", out b)) b.IsChecked = V400ShowConfirmMarks;
                if (v400Buttons.TryGetValue("LIVE", out b)) b.IsChecked = V400LiveOnlyLabels;
            }
            catch (Exception ex) { V400Log("d41_sync_buttons", ex); }
        }

        private void V41AddLayersButton()
        {
            Button layoutButton = new Button();
            layoutButton.Content = "LAYERS";
            layoutButton.Margin = new Thickness(3, 0, 1, 0);
            layoutButton.Padding = new Thickness(4, 0, 4, 0);
            layoutButton.FontSize = 10;
            layoutButton.ToolTip = "every chart layer as a live switch (MBO map badges: MAP window), BT2 lot minimums, visibility-pass timing and chart elements without a switch (display only, no reload)";
            // Opens the layers window on each click.
            layoutButton.Click += delegate
            {
                V41OpenLayers();
            };
            v400Toolbar.Children.Add(layoutButton);
        }

        private void V41CloseLayers()
        {
            try
            {
                // The field is cleared before Close, so the reference is dropped even if Close
                // throws.
                Window w = v41LayersWin;
                v41LayersWin = null;
                if (w != null) w.Close();
            }
            catch { }
        }
    }
}
