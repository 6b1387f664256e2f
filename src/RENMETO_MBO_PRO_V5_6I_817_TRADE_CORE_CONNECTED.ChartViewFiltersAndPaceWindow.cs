/*
 * Holds the chart view's display switches and threshold filters, and helpers that read draw-object
 * tags, labels and anchors. It also holds the request path for the visibility pass, the observer
 * status refresh and the live pace window. Filter thresholds of 0 fall back to FlowBook values
 * that V400ApplyDisplayFilters captures once. Visibility requests from any thread collapse into
 * one queued pass on the chart dispatcher. The pace window is split in two: a trade feed updates a
 * ten-second ring under a lock, and a reader takes the last published snapshot without locking.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // ---- v4.0 chart-view switches and display filters (persisted by V400SaveSettings/V400LoadSettings) ----
        private bool V400ShowLevels { get; set; } = true;
        private bool V400ShowSessions { get; set; } = true;
        private bool V400ShowIce { get; set; } = true;
        private bool V400ShowBig { get; set; } = true;
        private bool V400ShowDelta { get; set; } = true;
        private bool V400ShowSetups { get; set; } = true;
        private bool V400ShowEvents { get; set; } = true;
        private bool V400ShowVolFilter { get; set; } = true;
        private bool V400ShowProfile { get; set; } = true;
        private bool V400ShowDom { get; set; } = true;
        private bool V400ShowOldPanels { get; set; } = true;
        private bool V400ShowInfoLine { get; set; } = true;
        private bool V400ShowLiveDelta { get; set; } = true;
        /// <summary>
        /// Unlike the other switches, this one starts off.
        /// </summary>
        private bool V400LiveOnlyLabels { get; set; }
        private bool V400ShowConfirmMarks { get; set; } = true;
        // 0 = the FlowBook's own value.
        private int V400DeltaMin { get; set; }
        /// <summary>
        /// Same zero rule as V400DeltaMin; V400EffBigMin resolves it.
        /// </summary>
        private int V400BigTradeMin { get; set; }
        /// <summary>
        /// A tier of 0 takes the matching resolved FlowBook volume in V400ApplyDisplayFilters.
        /// </summary>
        private int V400VolTier1 { get; set; }
        private int V400VolTier2 { get; set; }
        private int V400VolTier3 { get; set; }
        private int V400VolTier4 { get; set; }
        private int V400VolTier5 { get; set; }
        /// <summary>
        /// Compared with the first number in an event label through V400FirstInt. A label with no
        /// digits reads as -1, so it stays below even a minimum of 0.
        /// </summary>
        private int V400EventMinQuality { get; set; }

        private static bool V400Starts(string tag, string[] prefixes)
        {
            // A null or empty tag, or a missing prefix list, never matches. Matching is ordinal,
            // and an empty prefix matches any non-empty tag.
            if (string.IsNullOrEmpty(tag) || prefixes == null) return false;
            for (int i = 0; i < prefixes.Length; i++)
                if (tag.StartsWith(prefixes[i], StringComparison.Ordinal)) return true;
            return false;
        }

        // First run of digits in a label ("BT 120 @ ..." -> 120); -1 when there is none.
        private static int V400FirstInt(string text)
        {
            if (string.IsNullOrEmpty(text)) return -1;
            // Non-digits are skipped up to the first digit, a minus sign included, so "-5" reads
            // as 5.
            int i = 0;
            while (i < text.Length && (text[i] < '0' || text[i] > '9')) i++;
            if (i == text.Length) return -1;
            long v = 0;
            // Digits stop being added once v reaches int.MaxValue; the long holds that one
            // overflowing step. Example: after ten digits "9999999999" gives 9999999999, the loop
            // ends and the result is clamped to int.MaxValue.
            while (i < text.Length && text[i] >= '0' && text[i] <= '9' && v < int.MaxValue) { v = v * 10 + (text[i] - '0'); i++; }
            return v > int.MaxValue ? int.MaxValue : (int)v;
        }

        // The card a BIG draw object belongs to: its tag without the trailing part name
        // ("AK_V368_BT_SMART_812_TXT" -> "AK_V368_BT_SMART_812").
        private static string V400BaseTag(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return tag;
            int u = tag.LastIndexOf('_');
            // No underscore, a single leading underscore (u = 0) or a trailing underscore leaves
            // the tag as it is.
            if (u <= 0 || u == tag.Length - 1) return tag;
            // A last part with any digit is kept, so "AK_V368_BT_SMART_812" comes back unchanged.
            for (int i = u + 1; i < tag.Length; i++)
                if (char.IsDigit(tag[i])) return tag;
            return tag.Substring(0, u);
        }

        // Anchor of a chart label / marker / line / shape (the point its time and price refer to).
        private static ChartAnchor V400ToolAnchor(DrawingTool tool)
        {
            // The casts are tried in this order and the first match supplies the anchor. Any other
            // tool gives null.
            Text t = tool as Text;
            if (t != null) return t.Anchor;
            ChartMarker m = tool as ChartMarker;
            if (m != null) return m.Anchor;
            Line l = tool as Line;
            if (l != null) return l.StartAnchor;
            ShapeBase s = tool as ShapeBase;
            return s != null ? s.StartAnchor : null;
        }

        private static DateTime V400AnchorTime(DrawingTool tool)
        {
            ChartAnchor a = V400ToolAnchor(tool);
            // DateTime.MinValue stands for no anchor.
            return a != null ? a.Time : DateTime.MinValue;
        }

        private static double V400AnchorPrice(DrawingTool tool)
        {
            ChartAnchor a = V400ToolAnchor(tool);
            // NaN when there is no anchor or its time was never set.
            return a != null && a.Time != DateTime.MinValue ? a.Price : double.NaN;
        }

        /// <summary>
        /// A positive filter wins. Otherwise the captured FlowBook value is used, clamped to 0
        /// while it still holds the negative not-captured marker. Example: filter 0 with a captured
        /// 150 gives 150; filter 300 gives 300.
        /// </summary>
        private int V400EffDeltaMin() { return V400DeltaMin > 0 ? V400DeltaMin : Math.Max(0, v400OrigDelta); }

        private int V400EffBigMin() { return V400BigTradeMin > 0 ? V400BigTradeMin : Math.Max(0, v400OrigBig); }

        // Keeps the FlowBook's own thresholds (first call) and derives the display tiers:
        // a filter value of 0 means the FlowBook value. Display only; no setting is changed.
        private void V400ApplyDisplayFilters()
        {
            // The FlowBook values as resolved in DataLoaded (instrument preset or manual settings, ApplyUnifiedInputAliases).
            if (v400OrigDelta < 0) v400OrigDelta = DeltaNormalMin;
            if (v400OrigBig < 0) v400OrigBig = BigTradeMinVolume;
            // All five volume tiers are captured together, gated on the first one. A later call
            // keeps the first capture even if the FlowBook values change.
            if (v400OrigV1 < 0)
            {
                v400OrigV1 = v56ResolvedVol1; v400OrigV2 = v56ResolvedVol2; v400OrigV3 = v56ResolvedVol3;
                v400OrigV4 = v56ResolvedVol4; v400OrigV5 = v56ResolvedVol5;
            }
            // Display tier: the filter value when it is positive, otherwise the captured tier.
            v400DispV1 = V400VolTier1 > 0 ? V400VolTier1 : v400OrigV1;
            v400DispV2 = V400VolTier2 > 0 ? V400VolTier2 : v400OrigV2;
            v400DispV3 = V400VolTier3 > 0 ? V400VolTier3 : v400OrigV3;
            v400DispV4 = V400VolTier4 > 0 ? V400VolTier4 : v400OrigV4;
            v400DispV5 = V400VolTier5 > 0 ? V400VolTier5 : v400OrigV5;
            // Only raises v400VisibilityDirty; no pass is queued from here.
            v400VisibilityDirty = true;
        }

        // Runs the D41 visibility pass on the chart dispatcher, at most one pending at a time.
        private void V400ApplyDrawVisibility()
        {
            // Set first, so the request is recorded even when there is no chart to queue a pass
            // on.
            v400VisibilityDirty = true;
            try
            {
                var cc = ChartControl;
                if (cc == null || cc.Dispatcher == null) return;
                // Only the caller that flips v400VisPending from 0 to 1 queues a pass. Concurrent
                // callers return and rely on that queued pass.
                if (Interlocked.Exchange(ref v400VisPending, 1) == 1) return;
                cc.Dispatcher.InvokeAsync(V400VisibilityUi);
            }
            catch (Exception ex)
            {
                // Clears the pending flag when queueing failed, so a later request can queue
                // again.
                Volatile.Write(ref v400VisPending, 0);
                V400Log("visibility_request", ex);
            }
        }

        private void V400VisibilityUi()
        {
            // Pending is cleared before the pass runs, so a request that arrives during the pass
            // queues a fresh one instead of being absorbed.
            Volatile.Write(ref v400VisPending, 0);
            // If a pass is already running, this call returns at once without a pass of its own.
            // finally releases the guard even when the pass throws.
            if (Interlocked.Exchange(ref v400VisRunning, 1) == 1) return;
            try
            {
                V41VisibilityPass();
            }
            catch (Exception ex) { V400Log("visibility", ex); }
            finally { Volatile.Write(ref v400VisRunning, 0); }
        }

        // Timer thread: re-reads the observer status file (at most every 5 s). Its first non-empty
        // line is the BM state chip text; an optional "stale_after_s=N" line sets the stale limit.
        private void V400RefreshFiles()
        {
            DateTime now = DateTime.UtcNow;
            // At most one read per five seconds. The stamp is taken before reading, so a failed
            // read is not retried until the next window.
            if ((now - v400LastFileRefresh).TotalSeconds < 5) return;
            v400LastFileRefresh = now;
            // The status file sits in the user's Documents folder.
            string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RENMETO_V400_observer.txt");
            // A fresh record is built on each refresh. A missing or unreadable file publishes one
            // with ObsFileSeen false and default values.
            V400ObsRec rec = new V400ObsRec();
            if (System.IO.File.Exists(path))
            {
                string text = V400ReadShared(path, 4096);
                if (text != null)
                {
                    rec.ObsFileSeen = true;
                    rec.ObsMtimeUtc = System.IO.File.GetLastWriteTimeUtc(path);
                    foreach (string raw in text.Split('\n'))
                    {
                        // Trim also removes a carriage return left over from CRLF line ends.
                        string line = raw.Trim();
                        if (line.Length == 0) continue;
                        double s;
                        // Setting lines match without regard to case. The first other non-empty
                        // line becomes BmState, cut to 40 characters, and later lines are ignored.
                        if (line.StartsWith("stale_after_s=", StringComparison.OrdinalIgnoreCase))
                        {
                            // 14 is the length of "stale_after_s=". A value that fails to parse or
                            // is not positive leaves the 120 s default. Example:
                            // "stale_after_s=30" sets 30.
                            if (double.TryParse(line.Substring(14), NumberStyles.Float, CultureInfo.InvariantCulture, out s) && s > 0) rec.ObsStaleAfterS = s;
                        }
                        else if (rec.BmState == null) rec.BmState = line.Length > 40 ? line.Substring(0, 40) : line;
                    }
                }
            }
            // Published with a volatile write, so readers see the complete record.
            Volatile.Write(ref v400Obs, rec);
        }

        // ==================== D23 live pace window ====================
        // The pace chip's live source (bound by V400D40BindPace): event-time one-second ring of the
        // last ten seconds, burst with D40's hysteresis rule, quiet after ten seconds without a print.
        private bool V410PaceWindow(out int state, out double vol10, out double ratio10, out int quietS, out long chipTicks)
        {
            // Outputs are set first, so a false return leaves state 0, zero volume and a NaN
            // ratio.
            state = 0; vol10 = 0.0; ratio10 = double.NaN; quietS = 0; chipTicks = 0;
            V410PaceLiveSnap s = Volatile.Read(ref v410PaceSnap);
            // No snapshot or no print yet: nothing to show.
            if (s == null || s.LastPrintTicks <= 0) return false;
            long now = DateTime.UtcNow.Ticks;
            long idle = Math.Max(0L, now - s.LastPrintTicks);
            // Idle time of a day or more is pinned at 86400 s, which keeps the int cast in range.
            quietS = idle >= TimeSpan.TicksPerDay ? 86400 : (int)(idle / TimeSpan.TicksPerSecond);
            double med = Volatile.Read(ref v400PaceMedPerMin);
            // After ten quiet seconds the last ten-second volume reads as 0.
            vol10 = quietS >= 10 ? 0.0 : s.Vol10;
            // The median is per minute, so med / 6 is the expected volume per ten seconds.
            // Example: med 600 gives 100, and vol10 250 gives a ratio of 2.5. A missing or
            // non-positive median gives NaN.
            ratio10 = (!double.IsNaN(med) && med > 0) ? vol10 / (med / 6d) : double.NaN;
            // 3 is quiet, 2 is burst and 1 is normal. The burst flag is the one computed at the
            // last print.
            state = quietS >= 10 ? 3 : s.Burst ? 2 : 1;
            chipTicks = s.LastPrintTicks;
            return true;
        }

        // Feed of the live pace window: one realtime trade (receive time, volume).
        private void V410PaceLiveOnPrint(long recvUtcTicks, double volume)
        {
            if (volume <= 0) return;
            lock (v410PaceLiveLock)
            {
                // Whole seconds of the receive time are the ring's unit.
                long sec = recvUtcTicks / TimeSpan.TicksPerSecond;
                // A new second closes the previous one and stores its total in slot second mod 10,
                // kept non-negative. long.MinValue means no second has been opened yet.
                if (sec != v410PlSec)
                {
                    if (v410PlSec != long.MinValue)
                    {
                        int slot = (int)(((v410PlSec % 10) + 10) % 10);
                        v410PlRSec[slot] = v410PlSec; v410PlRT[slot] = v410PlT;
                    }
                    v410PlSec = sec; v410PlT = 0;
                }
                v410PlT += volume;
                double sum = v410PlT;
                // Sums the current second and the ring slots aged 1 to 9 s, which covers the last
                // ten seconds. Older slots, and slots ahead of the current second when receive
                // times step back, are left out. Example: 5 at second 100 and 2 at second 103 give
                // 7; at second 111 the second-100 slot is too old.
                for (int i = 0; i < 10; i++)
                {
                    long age = sec - v410PlRSec[i];
                    if (age > 0 && age < 10) sum += v410PlRT[i];
                }
                double med = Volatile.Read(ref v400PaceMedPerMin);
                // The previous burst state is the hysteresis input. Without a positive median,
                // burst is off.
                bool burst = (!double.IsNaN(med) && med > 0) ? V400D40PaceStep(v410PlBurstOn, sum, med) : false;
                v410PlBurstOn = burst;
                // A new snapshot object is made per print and published with a volatile write for
                // V410PaceWindow, which reads it without taking the lock.
                Volatile.Write(ref v410PaceSnap, new V410PaceLiveSnap { LastPrintTicks = recvUtcTicks, Vol10 = sum, Burst = burst });
            }
        }
    }
}
