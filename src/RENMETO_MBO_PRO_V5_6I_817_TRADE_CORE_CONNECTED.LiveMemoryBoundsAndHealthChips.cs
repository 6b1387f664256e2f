/*
 * Keeps the indicator's live memory bounded and draws the health and pace chips on the chart.
 * Per-bar research maps, big-trade maps and the completed FLOW render cache are pruned to a recent
 * window, and the tape window can be copied out in time order. On each new realtime bar,
 * V400D40RealtimeBar records the forming bar and refreshes the pace median. V400D40OnTrade feeds a
 * per-second volume ring from trades. On render, V400RenderHealthRow rebuilds the chips through
 * V400BuildHealthChips at most every 0.25s, storing them in the shared v400HTxt, v400HCol and
 * v400HN arrays, and then paints them.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics.Tracing;
using System.Runtime;
using System.Data;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Reflection;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using SharpDX;
using SharpDX.DXGI;
using SharpDX.Direct3D11;
using SharpDX.Mathematics.Interop;
using D2D = SharpDX.Direct2D1;
using DW = SharpDX.DirectWrite;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // ================= D32THRUPUT LIVE MEMORY BOUNDS =================
        private void AKNResetNativeCoreState()
        {
            // Runs under v355dDepthSync so the finalized-bar set and its flags reset together. The
            // last-seen bar becomes a sentinel far below any real bar index.
            lock (v355dDepthSync) { akNativeExFinalizedBars.Clear(); aknLastSeenVolumetricPrimaryBar = -1000000; aknTickReplayObserved = false; }
        }

        /// <summary>
        /// Prunes only when at least one research map has grown past the trigger count, and then at
        /// most once every 100 bars. Entries older than D32LiveResearchMapKeepBars bars before
        /// barIndex are dropped from each map.
        /// </summary>
        private void D32PruneResearchMapsLive(int barIndex)
        {
            if (v238FeatureByBar.Count <= D32LiveResearchMapTriggerCount
                && v238SetupAuditByBar.Count <= D32LiveResearchMapTriggerCount
                && v238SetupOptionsByBar.Count <= D32LiveResearchMapTriggerCount
                && v254BaseSetupOptionsByBar.Count <= D32LiveResearchMapTriggerCount
                && v254AdditiveSetupOptionsByBar.Count <= D32LiveResearchMapTriggerCount)
                return;
            // The throttle is skipped when barIndex jumps back more than 100 bars below the
            // scheduled bar. For example, with the next prune set at 1100, bar 1050 waits but bar
            // 900 prunes at once, so a bar index that restarts cannot stall pruning.
            if (barIndex < d32ResearchPruneNextBar && d32ResearchPruneNextBar - barIndex <= 100)
                return;
            d32ResearchPruneNextBar = barIndex + 100;
            int cutoff = barIndex - D32LiveResearchMapKeepBars;
            // One scratch key list is shared by every map in this run, so each run allocates only
            // once.
            var scratch = new List<int>(V410MboFillSize);
            long removed = 0;
            removed += D32RemoveKeysBelow(v238FeatureByBar, cutoff, scratch);
            removed += D32RemoveKeysBelow(v238SetupAuditByBar, cutoff, scratch);
            removed += D32RemoveKeysBelow(v238SetupOptionsByBar, cutoff, scratch);
            removed += D32RemoveKeysBelow(v254BaseSetupOptionsByBar, cutoff, scratch);
            removed += D32RemoveKeysBelow(v254AdditiveSetupOptionsByBar, cutoff, scratch);
            // The big-trade maps and the raw visual list are pruned under v358BigTradeLock, which
            // they share with their other users. Null visuals are dropped along with old ones.
            lock (v358BigTradeLock)
            {
                removed += D32RemoveKeysBelow(v358SmartBigTradeByBar, cutoff, scratch);
                removed += D32RemoveKeysBelow(v358DisplayedRawCountByBar, cutoff, scratch);
                removed += v358RawBigTradeVisuals.RemoveAll(x => x == null || x.Bar < cutoff);
            }
            d32ResearchPruneRuns++;
            d32ResearchPruneRemoved += removed;
        }

        /// <summary>
        /// Keys are gathered first and removed afterwards, because removing from a Dictionary while
        /// enumerating its Keys throws. Returns how many keys were removed, and returns 0 for a
        /// null or empty map.
        /// </summary>
        private static int D32RemoveKeysBelow<T>(Dictionary<int, T> map, int cutoff, List<int> scratch)
        {
            if (map == null || map.Count == 0) return 0;
            scratch.Clear();
            foreach (var key in map.Keys)
                if (key < cutoff) scratch.Add(key);
            for (int i = 0; i < scratch.Count; i++) map.Remove(scratch[i]);
            int n = scratch.Count;
            scratch.Clear();
            return n;
        }

        /// <summary>
        /// Returns the tape prints in time order, skipping null prints and prints with an unset
        /// time. The LINQ path returns a new list. The non-LINQ path returns the reused
        /// d32TapeScratch list, so its contents are replaced by the next call.
        /// </summary>
        private List<V60TapePrint> D32CopyTapeWindowOrdered()
        {
            if (!D32TapeWindowNoLinq)
            {
                lock (v60TapeWindowSync)
                    return (v60TapeWindow == null ? new List<V60TapePrint>()
                        : v60TapeWindow.Where(x => x != null && x.Time != DateTime.MinValue).OrderBy(x => x.Time).ToList());
            }
            var copy = d32TapeScratch;
            if (copy == null) { copy = new List<V60TapePrint>(256); d32TapeScratch = copy; }
            copy.Clear();
            // Counts adjacent pairs where the time goes backwards. For times 1,3,2,4 that count is
            // 1, and zero means the copy is already ordered and is returned unsorted.
            int inversions = 0;
            lock (v60TapeWindowSync)
            {
                if (v60TapeWindow != null)
                {
                    var prev = DateTime.MinValue;
                    // Despite its name, first is true once a previous print exists to compare
                    // against.
                    bool first = false;
                    foreach (V60TapePrint t in v60TapeWindow)
                    {
                        if (t == null || t.Time == DateTime.MinValue) continue;
                        var stamp = t.Time;
                        if (first && stamp < prev) inversions++;
                        copy.Add(t);
                        prev = stamp; first = true;
                    }
                }
            }
            d32TapeCopies++;
            if (inversions == 0) return copy;
            System.Threading.Interlocked.Increment(ref d32TapeUnordered);
            // With only a few descents, an in-place insertion sort is cheap and allocates nothing.
            // Equal times keep their arrival order, because elements shift only past strictly
            // later times.
            if (inversions <= 64)
            {
                for (int i = 1; i < copy.Count; i++)
                {
                    var item = copy[i]; var stamp = item.Time; int j = i - 1;
                    while (j >= 0 && copy[j].Time > stamp) { copy[j + 1] = copy[j]; j--; }
                    copy[j + 1] = item;
                }
                return copy;
            }
            // Heavily unordered copies fall back to OrderBy, which is a stable sort, and the
            // result is copied back into the scratch list so callers always get the same list
            // object.
            System.Threading.Interlocked.Increment(ref d32TapeLinqFallbacks);
            var ordered = copy.OrderBy(x => x.Time).ToList();
            copy.Clear(); copy.AddRange(ordered);
            return copy;
        }

        // Keeps only the most recent completed FLOW rows so the render cache stays bounded.
        private void D32TrimCompletedFlowRenderedBars(int current)
        {
            if (!D32CompletedFlowTrim) return;
            // Hysteresis: trim only once the cache is a little above the kept range.
            if (v216QCompletedFlowRenderedBars.Count <= 2250) return;
            // Trims happen at most once every V410DROP_DIAG bars. As with the research maps, a
            // backward jump larger than that interval trims at once.
            if (current < d32CompletedFlowNextBar && d32CompletedFlowNextBar - current <= V410DROP_DIAG) return;
            d32CompletedFlowNextBar = current + V410DROP_DIAG;
            // Keeps the last 2000 bars. For example, at current 5000 every cached bar number below
            // 3000 is removed.
            int cutoff = current - 2000;
            int removed = v216QCompletedFlowRenderedBars.RemoveWhere(x => x < cutoff);
            d32CompletedFlowTrims++;
            d32CompletedFlowRemoved += removed;
        }


        // ================= V400 Dock-40 chart health chips =================
        private static string V400ReadShared(string path, int maxBytes)
        {
            // Sharing ReadWrite and Delete lets the file be read while another process writes or
            // replaces it. A missing or locked file throws from the FileStream constructor, so
            // callers must catch.
            using (var fs = new System.IO.FileStream(path,
                System.IO.FileMode.Open, System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
            {
                // The length is measured in bytes before decoding, so maxBytes caps the bytes
                // read, not the characters returned.
                if (fs.Length > maxBytes) return null; // oversized = corrupt, treat as missing
                using (var sr = new System.IO.StreamReader(fs, System.Text.Encoding.UTF8))
                    return sr.ReadToEnd();
            }
        }

        /// <summary>Observer health line: "OBS ?" until the observer file has been seen,
        /// "OBS STALE" once it is older than its stale limit, else the BM state.</summary>
        private string V400ObsText()
        {
            // One volatile read of the snapshot reference makes the seen flag, the file time, the
            // stale limit and the state all come from the same object.
            var o = System.Threading.Volatile.Read(ref v400Obs);
            if (!o.ObsFileSeen) return "OBS ?";
            double age = (DateTime.UtcNow - o.ObsMtimeUtc).TotalSeconds;
            if (age > o.ObsStaleAfterS) return "OBS STALE " + V400D40Age(age);
            return o.BmState ?? "BM ?";
        }

        /// <summary>Canonical UTC text ("yyyy-MM-dd HH:mm:ssZ"); "?" when the conversion fails.</summary>
        private string V400UtcText(DateTime applicationTime)
        {
            try
            {
                // Any failure of the canonical conversion or the formatting is caught, and the
                // chip shows "?" instead of throwing during render.
                var utc = V356GCanonicalUtc(applicationTime);
                return utc.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "Z";
            }
            catch { return "?"; }
        }

        /// <summary>Short age text from seconds: 12s / 7m / 1.5h.</summary>
        private static string V400D40Age(double s)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // NaN and negative ages are shown as 0s.
            if (double.IsNaN(s) || s < 0) s = 0;
            if (s < 120) return ((int)s).ToString(inv) + "s";
            // The minute band divides by V354ChallengeMinForce. Values of 7200s and above switch
            // to hours with one decimal, so 9000 reads "2.5h".
            if (s < 7200) return ((int)(s / V354ChallengeMinForce)).ToString(inv) + "m";
            return (s / 3600d).ToString("0.0", inv) + "h";
        }

        /// <summary>Milliseconds lag: sub-second stays in ms; beyond that it reads as an
        /// age.</summary>
        private static string V400D40Ms(double ms)
        {
            // For example, 250 gives "250ms" and 4500 goes through V400D40Age(4.5), giving "4s".
            // Negative milliseconds are clamped to 0ms.
            return ms < 1000d ? ((int)Math.Max(0d, ms)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "ms"
                              : V400D40Age(ms / 1000d);
        }

        /// <summary>
        /// Keeps letters, digits and '-' and maps every other character to '_', so "BM OK" becomes
        /// "BM_OK". A null or empty string gives "X".
        /// </summary>
        private static string V400D40Safe(string s)
        {
            if (string.IsNullOrEmpty(s)) return "X";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) || c == '-' ? c : '_');
            return sb.ToString();
        }

        /// <summary>Monospace char width from the health text format (cached) - chip
        /// layout adapts to the chart's font instead of one hardcoded width.</summary>
        private float V400D40CharW()
        {
            // The 6.6 fallback is returned without caching while no text format exists, so a later
            // call can still measure once the format is set.
            if (v400D40CharW > 0f || v400TfInfo == null)
                return v400D40CharW > 0f ? v400D40CharW : 6.6f;
            try
            {
                // This sets NoWrap on the shared health text format itself, which also affects
                // every later DrawText that uses it.
                v400TfInfo.WordWrapping = DW.WordWrapping.NoWrap;
                // Measures ten zeros in a wide, one-line box and divides by ten to get the average
                // glyph advance.
                using (var tl = new DW.TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory,
                    "0000000000", v400TfInfo, 1000f, 20f))
                    v400D40CharW = tl.Metrics.Width / 10f;
            }
            catch { }
            // A failed or zero measurement caches 6.6, so measurement is not retried after a
            // failure.
            if (!(v400D40CharW > 0f)) v400D40CharW = 6.6f;
            return v400D40CharW;
        }

        /// <summary>Stale-book chip text; null when the book is fresh. Reads volatiles;
        /// mutates nothing.</summary>
        private string V400BookStaleText(V224OrderBookSnapshot book)
        {
            try
            {
                var book0 = book;
                if (book0 == null) return null;
                long nowUtc = DateTime.UtcNow.Ticks;
                // Ticks divided by 10000 gives milliseconds. An unset CreatedUtc counts as age 0,
                // so it never reports a stale book.
                double bookAgeMs = book0.CreatedUtc == DateTime.MinValue ? 0d
                    : (nowUtc - book0.CreatedUtc.Ticks) / 10000d;
                double mboAgeMs = 0d;
                // The MBO age counts only when the book says MBO is available and a receive time
                // has been recorded.
                if (book0.MboAvailable)
                {
                    long recv = System.Threading.Volatile.Read(ref v281MboLastRecvUtcTicks);
                    if (recv > 0) mboAgeMs = (nowUtc - recv) / 10000d;
                }
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // The older of the two sources wins, and a tie goes to the book. For example, a
                // book age of 3500ms with an MBO age of 1200ms gives "STALE BOOK 3.5s". A book age
                // of 1500ms with an MBO age of 2600ms gives "STALE MBO 2.6s".
                if (bookAgeMs > 2000d && bookAgeMs >= mboAgeMs)
                    return "STALE BOOK " + (bookAgeMs / 1000d).ToString("0.0", inv) + "s";
                if (mboAgeMs > 2000d)
                    return "STALE MBO " + (mboAgeMs / 1000d).ToString("0.0", inv) + "s";
            }
            catch { }
            return null;
        }

        /// <summary>Stamps the forming bar's high/low/open on every realtime tick. Once per
        /// new bar it detects the first live bar and refreshes the pace baseline.</summary>
        private void V400D40RealtimeBar()
        {
            // The forming bar's values are written under v400Lock so readers on other threads
            // never see a mix of two bars.
            lock (v400Lock)
            {
                v400FormBar = base.CurrentBar;
                v400FormHi = base.High[0];
                v400FormLo = base.Low[0];
                v400FormOpen = base.Open[0];
            }
            if (base.CurrentBar == v400D40LastBar) return;
            v400D40LastBar = base.CurrentBar;

            // The first live bar is the first new bar whose canonical UTC time is at or after the
            // realtime entry time. The v410 entry time is preferred, and v400 is used only when
            // the v410 time is unset.
            if (v400FirstLiveBar < 0)
            {
                long ent = System.Threading.Interlocked.Read(ref v410RtEntryUtcTicks);
                if (ent <= 0) ent = System.Threading.Interlocked.Read(ref v400RtEntryUtcTicks);
                DateTime barCloseUtc = V356GCanonicalUtc(base.Time[0]);
                if (ent > 0 && barCloseUtc.Ticks >= ent)
                {
                    v400FirstLiveBar = base.CurrentBar;
                    v400FirstRtTime = base.Time[0];
                    v400VisibilityDirty = true;
                    V400Note("first LIVE bar " + base.CurrentBar + " close "
                        + barCloseUtc.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                        + "Z; realtime entered "
                        + new DateTime(ent, DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                        + "Z; catch-up bars " + (v400FirstRtBar >= 0 ? (base.CurrentBar - v400FirstRtBar) : 0));
                }
            }

            // The indexer accessors are created once and reused for every new bar.
            if (base.CurrentBar >= 3)
            {
                if (v400PaceTimeFn == null)
                {
                    // These lambdas capture this and read the series relative to the bar being
                    // processed when they are invoked.
                    v400PaceTimeFn = (int k) => base.Time[k].Ticks;
                    v400PaceVolFn = (int k) => (double)base.Volume[k];
                }
                // The median is published with a volatile write because V400D40OnTrade and the
                // chip builder read it through Volatile.Read.
                Volatile.Write(ref v400PaceMedPerMin,
                    V400D40PaceMedian(base.CurrentBar, v400PaceTimeFn, v400PaceVolFn, v400PaceMedBuf));
            }
        }

        /// <summary>Keeps the sorted completed-volume vector in step. A new close normally
        /// enters by binary insert; any other change falls back to one clear+Sort.</summary>
        private void V400D40SyncVol5Sorted()
        {
            // Relies on a one-element growth being a new value appended at the end of
            // v400Vol5Today with the earlier values unchanged.
            int n = v400Vol5Today.Count;
            if (n == v400Vol5Sorted.Count + 1)
            {
                double v = v400Vol5Today[n - 1];
                // A missing value gives the complement of the insertion point. For example,
                // inserting 4 into [1,3,5] yields ~2, so 4 goes to index 2 and the list becomes
                // [1,3,4,5].
                int idx = v400Vol5Sorted.BinarySearch(v);
                if (idx < 0) idx = ~idx;
                v400Vol5Sorted.Insert(idx, v);
            }
            else if (n != v400Vol5Sorted.Count)
            {
                // A shrink, a reset or a jump of more than one value rebuilds the sorted copy from
                // scratch.
                v400Vol5Sorted.Clear();
                v400Vol5Sorted.AddRange(v400Vol5Today);
                v400Vol5Sorted.Sort();
            }
        }

        /// <summary>Binds the D23 live pace window when this build has one; otherwise the
        /// pace chip uses the D40 fallback window.</summary>
        private void V400D40BindPace()
        {
            // Once a delegate is bound, the reflection lookup is skipped on later calls.
            if (v400PaceWin != null) return;
            try
            {
                // Looks up an instance method of any visibility with exactly five by-ref
                // parameters, in the order int, double, double, int, long.
                MethodInfo mi = GetType().GetMethod("V410PaceWindow",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new Type[] { typeof(int).MakeByRefType(), typeof(double).MakeByRefType(), typeof(double).MakeByRefType(),
                        typeof(int).MakeByRefType(), typeof(long).MakeByRefType() }, null);
                // With throwOnBindFailure set to false, an incompatible signature yields a null
                // delegate instead of an exception, which leaves the fallback window in use.
                if (mi != null && mi.ReturnType == typeof(bool))
                    v400PaceWin = (V400PaceWinFn)Delegate.CreateDelegate(typeof(V400PaceWinFn), this, mi, false);
                V400Note("pace chip source: " + (v400PaceWin != null
                    ? "V410PaceWindow (D23 live window; D40 fallback while it returns false)"
                    : "D40 fallback window with D23's rule (V410PaceWindow not in this build)"));
            }
            catch (Exception ex)
            {
                v400PaceWin = null;
                V400Log("pace_bind", ex);
            }
        }

        /// <summary>Pace chip text and colour: state 2 = BURST, 3 = QUIET, else PACE.</summary>
        private static void V400D40PaceChip(int state, double vol10, double ratio10, int idleS, out string text, out int col)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // A NaN or infinite ratio renders as "?".
            string ratio = double.IsNaN(ratio10) || double.IsInfinity(ratio10) ? "?" : ratio10.ToString("0.0", inv);
            if (state == 2)
            {
                text = "BURST 10s " + ((long)vol10).ToString(inv) + " x" + ratio;
                col = 3;
                return;
            }
            if (state == 3)
            {
                text = "QUIET " + V400D40Age(idleS);
                // A quiet spell of 300 seconds or more is shown neutral, and a shorter one is
                // shown as a warning.
                col = idleS >= 300 ? 0 : 2;
                return;
            }
            // The ratio text is preferred. Without a ratio, the plain 10-second volume is shown
            // instead.
            text = ratio == "?" ? "PACE 10s " + ((long)vol10).ToString(inv) : "PACE x" + ratio;
            col = 0;
        }

        /// <summary>Median volume of up to 60 recent closed bars (from two bars back) whose
        /// spacing is within 30 minutes of normal; NaN with fewer than 20 samples.</summary>
        private static double V400D40PaceMedian(int currentBar, Func<int, long> timeTicks, Func<int, double> vol, double[] buf)
        {
            int n = 0;
            // Samples start two bars back and go to at most 65 bars back, keeping at most 60
            // values. The loop also stops where no older bar exists to measure the spacing
            // against.
            for (int ago = 2; ago <= 65 && ago + 1 <= currentBar && n < 60; ago++)
            {
                // Whole minutes between a bar and the one before it, minus one. One-minute spacing
                // gives 0 and is kept. A 45-minute gap gives 44 and is skipped, and out-of-order
                // times give a negative value and are skipped.
                long gapMin = (timeTicks(ago) - timeTicks(ago + 1)) / TimeSpan.TicksPerMinute - 1L;
                if (gapMin < 0 || gapMin > 30) continue;
                double v = vol(ago);
                // buf must hold at least 60 values. NaN and negative volumes count as 0, so they
                // still fill a sample slot.
                if (double.IsNaN(v) || v < 0) v = 0;
                buf[n++] = v;
            }
            if (n < 20) return double.NaN;
            Array.Sort(buf, 0, n);
            // With 21 samples the median is buf[10]. With 20 samples it is the mean of buf[9] and
            // buf[10].
            return (n & 1) == 1 ? buf[n / 2] : 0.5 * (buf[n / 2 - 1] + buf[n / 2]);
        }

        /// <summary>Adds one trade to the 16-slot per-second ring and updates the burst state.</summary>
        private void V400D40OnTrade(long volume)
        {
            if (volume <= 0) return;
            long now = DateTime.UtcNow.Ticks;
            long sec = now / TimeSpan.TicksPerSecond;
            // With 16 slots indexed by the second number mod 16, the last ten seconds never share
            // a slot. For example, second 1000 goes to slot 8.
            int slot = (int)(sec & 15L);
            long last = v400PaceLastRecvTicks;
            // Ten or more seconds without a trade clear an active burst before the new volume is
            // counted.
            if (v400PaceBurstOn && last > 0 && sec - last / TimeSpan.TicksPerSecond >= 10) v400PaceBurstOn = false;
            // A slot still holding an older second is zeroed and restamped before its volume is
            // added.
            if (Volatile.Read(ref v400PaceSec[slot]) != sec)
            {
                v400PaceVol[slot] = 0d;
                Volatile.Write(ref v400PaceSec[slot], sec);
            }
            v400PaceVol[slot] += volume;
            Volatile.Write(ref v400PaceLastRecvTicks, now);
            double med = Volatile.Read(ref v400PaceMedPerMin);
            if (double.IsNaN(med) || med <= 0) return;
            // No burst decision is made until a positive median exists.
            v400PaceBurstOn = V400D40PaceStep(v400PaceBurstOn, V400D40Sum10(v400PaceSec, v400PaceVol, sec), med);
        }

        private static double V400D40Sum10(long[] secs, double[] vols, long sec)
        {
            double sum = 0d;
            for (int i = 0; i < 16; i++)
            {
                // Only slots stamped 0 to 9 seconds before sec count. At second 1000, that covers
                // seconds 991 through 1000. Stale slots and slots stamped in the future are
                // ignored.
                long age = sec - Volatile.Read(ref secs[i]);
                if (age >= 0 && age < 10) sum += vols[i];
            }
            return sum;
        }

        /// <summary>Burst hysteresis: on at max(8 x 10s baseline, 30), off below half of that.</summary>
        private static bool V400D40PaceStep(bool on, double vol10, double med)
        {
            // med is a per-minute median, so med/6 is a 10-second baseline. For example, a median
            // of 60 gives a baseline of 10, a trigger of max(80, 30) = 80, and a burst that stays
            // on until the 10-second volume drops below 40.
            double trigger = Math.Max(8d * med / 6d, 30d);
            if (!on && vol10 >= trigger) return true;
            if (on && vol10 < 0.5 * trigger) return false;
            return on;
        }

        /// <summary>
        /// Once the fixed chip arrays are full, later chips are dropped silently.
        /// </summary>
        private void V400HAdd(ref int n, string t, int col)
        {
            if (n < v400HTxt.Length)
            {
                v400HTxt[n] = t;
                v400HCol[n] = col;
                n++;
            }
        }

        /// <summary>Builds the health and pace chips into v400HTxt/v400HCol
        /// (colour 0 neutral, 1 good, 2 warning, 3 bad).</summary>
        private void V400BuildHealthChips(int cnt, long now)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            int n = 0;
            bool hist = State == State.Historical;
            bool realtime = State == State.Realtime;
            long mboRecv = Volatile.Read(ref v400PaceLastRecvTicks);
            // The feed counts as stale only in realtime, when no trade has reached V400D40OnTrade
            // or the last one is older than V412H2LeftOrphanTicks.
            bool feedStale = realtime && (mboRecv <= 0 || (now - mboRecv) > (long)V412H2LeftOrphanTicks);
            if (v400ShowHealth)
            {
                // For example, CurrentBar 499 of 2000 shows "LOAD 25%". The value is clamped to
                // the range 0 to 100.
                if (hist && cnt > 0) V400HAdd(ref n, "LOAD " + Math.Max(0L, Math.Min(100L, (long)(CurrentBar + 1) * 100 / cnt)).ToString(inv) + "%", 2);
                int bp = Volatile.Read(ref v2957LastPublishedContextBar);
                bool io = ChartBars == null; var bars = io ? null : ChartBars.Bars;
                if (bp < 0 || cnt <= 0 || bars == null) V400HAdd(ref n, "CTX -", 0);
                else
                {
                    string bar = "";
                    // The bar age is shown only when the published context bar is at most cnt-2.
                    if (bp <= cnt - 2) { var t = V356GCanonicalUtc(bars.GetTime(bp)); bar = " " + V400D40Age((now - t.Ticks) / 1e7); }
                    int lag = realtime ? cnt - 2 - bp : 0;
                    // The lag start time is kept while the lag stays positive and cleared as soon
                    // as it reaches zero. After 50,000,000 ticks, which is 5 seconds, the lag
                    // counts as sustained.
                    if (lag > 0) { if (v400CtxLagSince == 0) v400CtxLagSince = now; }
                    else v400CtxLagSince = 0;
                    bool sust = lag > 0 && (now - v400CtxLagSince) > 50000000;
                    // Outside realtime the chip is neutral. In realtime it is green while no lag
                    // is sustained, amber for a sustained lag of 1 or 2 bars, and red beyond that.
                    V400HAdd(ref n, "CTX" + bar + (sust ? " LAG " + lag.ToString(inv) : ""), !realtime ? 0 : !sust ? 1 : lag <= 2 ? 2 : 3);
                }
                if (!v281MboStarted) V400HAdd(ref n, "MBO OFF", 0);
                else
                {
                    long recv = Volatile.Read(ref v281MboLastRecvUtcTicks);
                    if (recv <= 0) V400HAdd(ref n, "MBO ?", 2);
                    else { double age = (now - recv) / 10000d; V400HAdd(ref n, "MBO " + V400D40Ms(age), feedStale ? 0 : age <= 1000d ? 1 : age <= 5000d ? 2 : 3); }
                }
                long hb = Interlocked.Read(ref AKTradeCoreSharedBus.LastBridgeHeartbeatUtcTicks);
                if (hb <= 0) V400HAdd(ref n, "BRIDGE ?", 0);
                else { double age = (now - hb) / 1e7; V400HAdd(ref n, "BRIDGE " + V400D40Age(age), age <= 5 ? 1 : age <= 30 ? 2 : 3); }
                // Core module errors plus bridge module errors in one chip. Red only while
                // the last change of the error count is under 10 minutes old.
                {
                    long sum = V410ErrSum();
                    int bridge = Volatile.Read(ref v237ModuleErrorCount);
                    long tot = sum + bridge;
                    // The first total seen is only recorded as the baseline, so errors already
                    // counted before the first build do not start the red or amber window. A total
                    // that never changes leaves since at MaxValue, which shows green.
                    if (v400ErrSeen < 0) v400ErrSeen = tot;
                    else if (tot != v400ErrSeen) { v400ErrSeen = tot; v400ErrChangedTicks = now; }
                    long since = v400ErrChangedTicks > 0 ? now - v400ErrChangedTicks : long.MaxValue;
                    // Red lasts for one minute after the error count changes, amber lasts until
                    // V30MemLogIntervalTicks has passed, and green follows.
                    V400HAdd(ref n, "ERR " + sum.ToString(inv) + "/" + bridge.ToString(inv), since <= TimeSpan.TicksPerMinute ? 3 : since <= V30MemLogIntervalTicks ? 2 : 1);
                }
                // "OBS STALE" and "BM DOWN" states show red, an exact "BM OK" shows green, and
                // anything else is neutral.
                string obs = V400ObsText(); V400HAdd(ref n, obs, obs.StartsWith("OBS STALE", StringComparison.Ordinal) || obs.StartsWith("BM DOWN", StringComparison.Ordinal) ? 3 : obs == "BM OK" ? 1 : 0);
                if (feedStale) V400HAdd(ref n, "MKT IDLE", 0);
            }
            if (v400ShowPace && realtime)
            {
                int state = 0, quiet = 0;
                double vol10 = 0.0, med = double.NaN;
                long chipTicks = 0;
                bool have = false;
                var win = v400PaceWin;
                // The bound window is used only when it returns true with a state from 1 to 3. A
                // throw or an out-of-range state falls back to the local ring.
                if (win != null) { try { have = win(out state, out vol10, out med, out quiet, out chipTicks) && state >= 1 && state <= 3; } catch { have = false; } }
                string ptxt; int pcol;
                if (have) V400D40PaceChip(state, vol10, med, quiet, out ptxt, out pcol);
                else if (v400FirstLiveBar < 0) { ptxt = "PACE CATCH-UP"; pcol = 0; }
                else
                {
                    long since = mboRecv <= 0 ? long.MaxValue : now - mboRecv;
                    // With no trade yet recorded, or a gap of a day or more, the idle time is
                    // capped at 86400 seconds.
                    int idle = since >= TimeSpan.TicksPerDay ? 86400 : (int)Math.Max(0L, since / TimeSpan.TicksPerSecond);
                    double medv = Volatile.Read(ref v400PaceMedPerMin);
                    long mboSec = now / TimeSpan.TicksPerSecond;
                    // At 10 or more idle seconds the chip is QUIET with zero volume. Otherwise the
                    // ratio is v10 over the 10-second baseline. For example, a median of 60 and
                    // v10 of 25 give "PACE x2.5".
                    double v10 = idle >= 10 ? 0.0 : V400D40Sum10(v400PaceSec, v400PaceVol, mboSec);
                    V400D40PaceChip(idle >= 10 ? 3 : v400PaceBurstOn ? 2 : 1,
                        v10, (!double.IsNaN(medv) && medv > 0) ? v10 / (medv / 6d) : double.NaN,
                        idle, out ptxt, out pcol);
                }
                V400HAdd(ref n, ptxt, pcol);
                // Rare-event logging only: BURST transitions, capped at 400 lines per instance.
                bool burst = pcol == 3;
                if (burst != v400PaceChipBurst)
                {
                    v400PaceChipBurst = burst;
                    if (v400PaceChipLogs < 400) { v400PaceChipLogs++;
                        V400Enqueue("pace chip " + (burst ? "BURST ON: " : "BURST OFF: ") + ptxt + " (source " + (have ? "D23" : "D40 fallback") + ")"); }
                }
            }
            v400HN = n;
        }

        /// <summary>Paints the prepared chips into their own left-of-price strip on the
        /// tick lane, rebuilding them at most every 0.25s or when a toggle changes.</summary>
        private void V400RenderHealthRow(int cnt, float left, float right, float y)
        {
            long now = DateTime.UtcNow.Ticks;
            if (now - v400HBuiltTicks >= 2500000 || v400HBuiltHealth != v400ShowHealth || v400HBuiltPace != v400ShowPace)
            {
                v400HBuiltTicks = now; v400HBuiltHealth = v400ShowHealth; v400HBuiltPace = v400ShowPace;
                V400BuildHealthChips(cnt, now);
            }
            // The chips are read from the arrays filled by the last build. Between rebuilds the
            // same chips are drawn again.
            int n = v400HN;
            if (n <= 0) return;
            float cw = V400D40CharW();
            // Each chip takes its length plus three characters: two for its text box and one for
            // the gap after it.
            int liveChars = 0; for (int k = 0; k < n; k++) liveChars += v400HTxt[k].Length + 3;
            // For example, "MBO 12ms" and "BRIDGE 3s" need 23 characters, so at 6.6 pixels each
            // the strip is 161.8 pixels wide. The width is capped at max(100, right - left - 8).
            float w = Math.Min(liveChars * cw + 10f, Math.Max(100f, right - left - 8f));
            // The brushes are created and disposed on every paint, because they belong to the
            // current RenderTarget.
            using (var bg = new D2D.SolidColorBrush(RenderTarget, new Color4(0f, 0f, 0f, 0.6f)))
            using (var brNeut = new D2D.SolidColorBrush(RenderTarget, new Color4(0.75f, 0.75f, 0.75f, 0.95f)))
            using (var brGood = new D2D.SolidColorBrush(RenderTarget, new Color4(0.35f, 0.90f, 0.45f, 1f)))
            using (var brWarn = new D2D.SolidColorBrush(RenderTarget, new Color4(1f, 0.75f, 0.10f, 1f)))
            using (var brBad = new D2D.SolidColorBrush(RenderTarget, new Color4(1f, 0.30f, 0.30f, 1f)))
            {
                RenderTarget.FillRectangle(new SharpDX.RectangleF(left + 4, y, w, 17f), bg);
                float x = left + 8; float maxX = left + 4 + w;
                // Drawing stops once x passes the strip end, so chips that do not fit are not
                // drawn. The last chip drawn may be clipped.
                for (int i = 0; i < n && x < maxX; i++)
                {
                    string txt = v400HTxt[i]; int col = v400HCol[i];
                    D2D.SolidColorBrush br = col == 3 ? brBad : col == 2 ? brWarn : col == 1 ? brGood : brNeut;
                    RenderTarget.DrawText(txt, v400TfInfo, new SharpDX.RectangleF(x, y + 1, (txt.Length + 2) * cw, 16f),
                        br);
                    x += (txt.Length + 3) * cw;
                }
            }
        }
    }
}
