/*
 * Builds a per-chart window of display switches, stores them in a small text file, and draws the
 * BT2 dots, SWP2 lines and roll banner that those switches control. The window reads and writes
 * the fields through getter and setter delegates. Its Apply handler saves the settings, resyncs
 * the toolbar and forces a redraw. Settings load once through an interlocked flag, and saves hand
 * only the newest file text to a single thread-pool writer. The render pass takes a marks
 * snapshot, keeps marks whose UTC minute falls in the visible bars, finds each mark's bar with a
 * cached minute-to-index lookup, and draws it with brushes made and disposed each frame.
 */
#pragma warning disable 1591
#pragma warning disable 0414, 0219, 0169

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Builds the layers window on demand. Each row is a tuple of label, getter and setter, and
        /// the checkbox and text box lists are filled in the same order as sw and nums. Apply pairs
        /// them by index, so reordering one list without the other would write values to the wrong
        /// fields.
        /// </summary>
        private void V41OpenLayers()
        {
            try
            {
                // Only one window exists at a time. Opening again while it is open just activates
                // the existing window.
                if (v41LayersWin != null) { v41LayersWin.Activate(); return; }
                var tbL = v400Toolbar;
                // With no toolbar there is nothing to anchor the window to, so nothing is built.
                if (tbL == null) { return; }
                // The Unloaded handler is attached once per toolbar instance, so repeated opens do
                // not stack handlers. Unloading that toolbar closes the window.
                if (v41LayersHookedTb != tbL)
                {
                    v41LayersHookedTb = tbL;
                    tbL.Unloaded += delegate(object s2, System.Windows.RoutedEventArgs a2) { V41CloseLayers(); };
                }
                // Boolean layers. A getter seeds the checkbox, and the setter runs only when Apply
                // is pressed.
                var sw = new System.Collections.Generic.List<System.Tuple<string, System.Func<bool>, System.Action<bool>>>
                {
                    System.Tuple.Create<string, System.Func<bool>, System.Action<bool>>(
                        "BT2: single aggressive orders", () => v41ShowBt2, (v) => v41ShowBt2 = v),
                    System.Tuple.Create<string, System.Func<bool>, System.Action<bool>>(
                        "SWP2: sweep v2 at the swept level", () => v41ShowSwp2, (v) => v41ShowSwp2 = v),
                    System.Tuple.Create<string, System.Func<bool>, System.Action<bool>>(
                        "VALID: validated rows visible when EVT/SETUP are hidden", () => v41ShowValid, (v) => v41ShowValid = v),
                    System.Tuple.Create<string, System.Func<bool>, System.Action<bool>>(
                        "@C: close / next-open marks of validated rows", () => V400ShowConfirmMarks, (v) => V400ShowConfirmMarks = v),
                    System.Tuple.Create<string, System.Func<bool>, System.Action<bool>>(
                        "ROLL: contract roll banner", () => v41ShowRoll, (v) => v41ShowRoll = v),
                    System.Tuple.Create<string, System.Func<bool>, System.Action<bool>>(
                        "BT (burst): legacy big-trade marks", () => V400ShowBig, (v) => V400ShowBig = v),
                    System.Tuple.Create<string, System.Func<bool>, System.Action<bool>>(
                        "LIVE: hide labels / marks recomputed on history", () => V400LiveOnlyLabels, (v) => V400LiveOnlyLabels = v),
                };
                // Integer thresholds in lots. The setters raise anything below 1 to 1, so a typed
                // 0 passes Apply's v >= 0 check but is stored as 1.
                var nums = new System.Collections.Generic.List<System.Tuple<string, System.Func<int>, System.Action<int>>>
                {
                    System.Tuple.Create<string, System.Func<int>, System.Action<int>>(
                        "BT2: smallest order drawn (lots)", () => v41Bt2DotMin, (v) => v41Bt2DotMin = System.Math.Max(1, v)),
                    System.Tuple.Create<string, System.Func<int>, System.Action<int>>(
                        "BT2: smallest order with a lots label", () => v41Bt2TextMin, (v) => v41Bt2TextMin = System.Math.Max(1, v)),
                };
                var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(10) };
                var boxes = new System.Collections.Generic.List<System.Windows.Controls.CheckBox>();
                // Each checkbox starts at the field's current value. The boxes list keeps the same
                // index as sw.
                foreach (var s in sw)
                {
                    var c = new System.Windows.Controls.CheckBox
                    {
                        Content = s.Item1, IsChecked = s.Item2(),
                        Margin = new System.Windows.Thickness(0, 1, 0, 1)
                    };
                    panel.Children.Add(c);
                    boxes.Add(c);
                }
                var tbs = new System.Collections.Generic.List<System.Windows.Controls.TextBox>();
                foreach (var n in nums)
                {
                    var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 2, 0, 2) };
                    // The value is shown in invariant culture, the same culture Apply uses to
                    // parse it back.
                    var tb = new System.Windows.Controls.TextBox { Text = n.Item2().ToString(System.Globalization.CultureInfo.InvariantCulture), Width = V354ChallengeMinForce };
                    System.Windows.Controls.DockPanel.SetDock(tb, System.Windows.Controls.Dock.Right);
                    row.Children.Add(tb);
                    row.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = n.Item1, VerticalAlignment = System.Windows.VerticalAlignment.Center
                    });
                    panel.Children.Add(row);
                    tbs.Add(tb);
                }
                var icDiag = System.Globalization.CultureInfo.InvariantCulture;
                // At most the first 12 unknown prefixes are listed, while the count in the note is
                // the full count.
                string unk = string.Join(", ", System.Linq.Enumerable.Take(v400UnknownPrefixes, 12));
                // The timings and counts are read once, when the window is built, and do not
                // refresh while it stays open.
                var note = new System.Windows.Controls.TextBlock
                {
                    Text = "Visibility pass: incremental last " + v41IncLastMs.ToString("0.00", icDiag)
                        + " ms (max this hour " + v41IncMaxMs.ToString("0.00", icDiag)
                        + "), full last " + v41FullLastMs.ToString("0.0", icDiag)
                        + " ms, objects " + v41LastObjN.ToString()
                        + ".\nChart elements without a switch seen: "
                        + v400UnknownPrefixes.Count + (v400UnknownPrefixes.Count > 0 ? " (" + unk + ")" : "")
                        + ".\nDisplay only: these switches decide what is drawn; the data sent to AK Command does not change."
                        + " Saved per chart in Documents.\nMBO map badges (ICE / SPF / PS / VAC / ABS / QS / STP / BT / B2 / WB / WA)"
                        + " are not switched here: use the MAP button (price map window), or the indicator dialog on a build without it.",
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    FontSize = 10,
                    Margin = new System.Windows.Thickness(0, 6, 0, 6),
                };
                panel.Children.Add(note);
                var ok = new System.Windows.Controls.Button
                {
                    Content = "Apply", Padding = new System.Windows.Thickness(10, 2, 10, 2),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                // Apply copies every control back into its field and then redraws. Exceptions are
                // logged and the window stays open.
                ok.Click += delegate(object s, System.Windows.RoutedEventArgs a)
                {
                    try
                    {
                        // If the toolbar went away after the window opened, the window is closed
                        // instead of applying.
                        if (v400Toolbar == null) { V41CloseLayers(); return; }
                        // IsChecked is nullable, so only an explicit true turns a layer on.
                        for (int i = 0; i < sw.Count; i++) { sw[i].Item3(boxes[i].IsChecked == true); }
                        // Text that does not parse or is negative leaves the field unchanged. For
                        // example, "abc" or "-5" keeps the old value, while "0" becomes 1 through
                        // the setter's clamp.
                        for (int i = 0; i < nums.Count; i++)
                        {
                            int v;
                            if (int.TryParse(tbs[i].Text.Trim(), System.Globalization.NumberStyles.Integer,
                                icDiag, out v) && v >= 0) { nums[i].Item3(v); }
                        }
                        // The visibility flag is set before saving and syncing, so the next
                        // visibility pass recomputes. After that the settings are saved, the
                        // buttons synced, visibility applied and the chart repainted, in that
                        // order.
                        v400VisibilityDirty = true;
                        V400SaveSettings();
                        // This file holds only BT2, SWP2, VALID, ROLL and the two BT2 thresholds.
                        // The @C, BT (burst) and LIVE switches are not written here.
                        V41SaveSettings();
                        V41SyncButtons();
                        V400ApplyDrawVisibility();
                        if (ChartControl != null) { ChartControl.InvalidateVisual(); }
                        ForceRefresh();
                    }
                    catch (System.Exception ex) { V400Log("d41_layers_apply", ex); }
                };
                panel.Children.Add(ok);
                // A non-resizable tool window, 420 pixels wide, whose height follows its content.
                // It stays on top and is owned by the chart window.
                v41LayersWin = new System.Windows.Window
                {
                    Title = "AK chart layers (display)", Content = panel, Width = 420,
                    SizeToContent = System.Windows.SizeToContent.Height,
                    WindowStyle = System.Windows.WindowStyle.ToolWindow, Topmost = true,
                    ResizeMode = System.Windows.ResizeMode.NoResize, Owner = v400ChartWindow
                };
                // The Closed handler compares against this captured instance, so closing an older
                // window cannot clear the field while it points at a newer one.
                var self = v41LayersWin;
                v41LayersWin.Closed += delegate(object s, System.EventArgs a)
                {
                    if (v41LayersWin == self) { v41LayersWin = null; }
                };
                // Show is non-modal, so the chart stays usable while the window is open.
                v41LayersWin.Show();
            }
            catch (System.Exception ex) { V400Log("d41_layers_window", ex); }
        }

        /// <summary>
        /// Builds the settings file path once and caches it in v41SettingsPath. A null result (no
        /// instrument name) is not cached, so a later call tries again. For example, instrument "AB
        /// C" on a 5 Minute series gives raw "AB C_5Minute", sanitized to "AB_C_5Minute", and the
        /// file RENMETO_V400_layers_AB_C_5Minute.txt.
        /// </summary>
        private string V41SettingsPath()
        {
            string cached = v41SettingsPath;
            if (cached != null) { return cached; }
            string instrument = null;
            string period = "";
            try
            {
                if (Instrument != null && Instrument.MasterInstrument != null)
                { instrument = Instrument.MasterInstrument.Name; }
            }
            catch { instrument = null; }
            // Without an instrument name no path is made, so load and save do nothing.
            if (string.IsNullOrEmpty(instrument)) { return null; }
            try
            {
                // If the period cannot be read, the file name uses the instrument alone with no
                // underscore suffix.
                if (BarsPeriod != null)
                {
                    period = BarsPeriod.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + BarsPeriod.BarsPeriodType.ToString();
                }
            }
            catch { period = ""; }
            System.Text.StringBuilder sb = new System.Text.StringBuilder(64);
            string raw = instrument + (period.Length > 0 ? "_" + period : "");
            // Every character other than a letter, digit, underscore or hyphen becomes an
            // underscore, so spaces and path separators never reach the file name.
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            }
            // Personal is the user's Documents folder on Windows.
            cached = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
                "RENMETO_V400_layers_" + sb.ToString() + ".txt");
            // Once cached, the path does not change for this instance even if the instrument or
            // period changes later.
            v41SettingsPath = cached;
            return cached;
        }

        /// <summary>
        /// The interlocked exchange lets only the first caller load, even across threads. The flag
        /// is set before reading, so a missing, oversized or failing file is not retried.
        /// </summary>
        private void V41LoadSettingsOnce()
        {
            if (System.Threading.Interlocked.Exchange(ref v41SettingsLoaded, 1) == 1) { return; }
            try
            {
                string path = V41SettingsPath();
                if (path == null || !System.IO.File.Exists(path)) { return; }
                // Files over 64 KB are ignored entirely, and the defaults stay.
                if (new System.IO.FileInfo(path).Length > 64 * 1024) { return; }
                foreach (string line in System.IO.File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    // A line with no '=' (-1) or with '=' in the first column (0) has no key and
                    // is skipped.
                    if (eq <= 0) { continue; }
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    bool b;
                    int v;
                    // Both parses run on every line, and each key uses only the one it needs.
                    // Unknown keys are ignored, and a repeated key keeps its last valid value.
                    // bool.TryParse ignores case, so "True" and "false" both load.
                    bool isBool = bool.TryParse(val, out b);
                    bool isInt = int.TryParse(val, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out v);
                    if (key == "BT2") { if (isBool) { v41ShowBt2 = b; } }
                    else if (key == "SWP2") { if (isBool) { v41ShowSwp2 = b; } }
                    else if (key == "VALID") { if (isBool) { v41ShowValid = b; } }
                    else if (key == "ROLL") { if (isBool) { v41ShowRoll = b; } }
                    else if (key == "BT2DotMin") { if (isInt && v >= 1) { v41Bt2DotMin = v; } }
                    else if (key == "BT2TextMin") { if (isInt && v >= 1) { v41Bt2TextMin = v; } }
                }
                // The note shows the values after loading, including defaults for keys the file
                // did not contain.
                V400Note("D41 layer switches loaded from " + path + ": BT2 " + v41ShowBt2 + " SWP2 " + v41ShowSwp2
                    + " VALID " + v41ShowValid + " ROLL " + v41ShowRoll
                    + " BT2 min " + v41Bt2DotMin + "/" + v41Bt2TextMin);
            }
            catch (System.Exception ex) { V400Log("d41_load_settings", ex); }
        }

        /// <summary>
        /// Formats the file on the caller's thread in the key=value form the loader reads. bool
        /// appends as "True" or "False", which bool.TryParse accepts. The disk write happens on a
        /// worker.
        /// </summary>
        private void V41SaveSettings()
        {
            try
            {
                string path = V41SettingsPath();
                if (path == null) { return; }
                System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
                sb.Append("BT2=").Append(v41ShowBt2).Append("\r\n");
                sb.Append("SWP2=").Append(v41ShowSwp2).Append("\r\n");
                sb.Append("VALID=").Append(v41ShowValid).Append("\r\n");
                sb.Append("ROLL=").Append(v41ShowRoll).Append("\r\n");
                sb.Append("BT2DotMin=").Append(v41Bt2DotMin.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n");
                sb.Append("BT2TextMin=").Append(v41Bt2TextMin.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n");
                // Only the newest job is kept. A save made while one is still pending replaces it,
                // so a burst of saves ends with the last state on disk.
                System.Threading.Volatile.Write(ref v41SaveJob,
                    System.Tuple.Create<string, string>(path, sb.ToString()));
                // A worker is queued only when none is running. Otherwise the running loop picks
                // up the new job.
                if (System.Threading.Interlocked.CompareExchange(ref v41SaveBusy, 1, 0) == 0)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(V41SaverLoop));
                }
            }
            catch (System.Exception ex) { V400Log("d41_save_settings", ex); }
        }

        /// <summary>
        /// Drains pending jobs. Each one is written to a .tmp file first and then swapped in, so
        /// the target file is never left half-written by this path.
        /// </summary>
        private void V41SaverLoop(object unused)
        {
            do
            {
                try
                {
                    System.Tuple<string, string> job;
                    // Exchange takes the job and clears the slot atomically. The loop keeps going
                    // while new jobs keep arriving.
                    while ((job = System.Threading.Interlocked.Exchange(ref v41SaveJob, null)) != null)
                    {
                        string tmp = job.Item1 + ".tmp";
                        System.IO.File.WriteAllText(tmp, job.Item2, System.Text.Encoding.UTF8);
                        try
                        {
                            // File.Replace needs an existing target, so the first save moves the
                            // temp file into place instead.
                            if (System.IO.File.Exists(job.Item1)) { System.IO.File.Replace(tmp, job.Item1, null); }
                            else { System.IO.File.Move(tmp, job.Item1); }
                        }
                        catch (System.IO.IOException)
                        {
                            // If the replace or move fails with an IOException, the temp file is
                            // copied over the target and then deleted.
                            System.IO.File.Copy(tmp, job.Item1, true);
                            System.IO.File.Delete(tmp);
                        }
                    }
                }
                catch (System.Exception ex) { V400Log("d41_write_settings", ex); }
                // The busy flag is cleared before the recheck below. A job posted after the last
                // Exchange but before this write saw busy as 1 and queued no worker, so the
                // do-while claims the flag again and writes it.
                System.Threading.Volatile.Write(ref v41SaveBusy, 0);
            }
            while (System.Threading.Volatile.Read(ref v41SaveJob) != null
                && System.Threading.Interlocked.CompareExchange(ref v41SaveBusy, 1, 0) == 0);
        }

        /// <summary>
        /// Creates the two bold Consolas text formats once, 10 pt for mark labels and 12 pt for the
        /// banner, and keeps them in fields for reuse across frames.
        /// </summary>
        private void V41EnsureFormats()
        {
            if (v41Tf == null)
            {
                v41Tf = new SharpDX.DirectWrite.TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory,
                    "Consolas", SharpDX.DirectWrite.FontWeight.Bold, SharpDX.DirectWrite.FontStyle.Normal, 10f);
            }
            if (v41TfBanner == null)
            {
                v41TfBanner = new SharpDX.DirectWrite.TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory,
                    "Consolas", SharpDX.DirectWrite.FontWeight.Bold, SharpDX.DirectWrite.FontStyle.Normal, 12f);
            }
        }
        /// <summary>
        /// Converts a bar's time to canonical UTC, then to whole minutes counted from
        /// V412H2UnixEpochTicks. Marks are keyed by this same minute number. A canonical time of
        /// DateTime.MinValue yields -1, which the render pass treats as unusable.
        /// </summary>
        private long V41MinuteOfBar(NinjaTrader.Data.Bars bars, int idx)
        {
            System.DateTime u = V356GCanonicalUtc(bars.GetTime(idx));
            return u == System.DateTime.MinValue ? -1L : (u.Ticks - V412H2UnixEpochTicks) / System.TimeSpan.TicksPerMinute;
        }

        /// <summary>
        /// Maps a minute number back to a bar index and caches hits in v41MinIdx.
        /// </summary>
        private int V41IndexOfMinute(NinjaTrader.Data.Bars bars, int cnt, long minute)
        {
            // The cache is dropped when the bar count shrinks, as on a reload, or once it holds
            // more than 8192 entries. When the bar count grows, existing entries are kept.
            if (cnt < v41MinIdxBars || v41MinIdx.Count > 8192) { v41MinIdx.Clear(); }
            v41MinIdxBars = cnt;
            int hit;
            // A cached index is trusted only while it is still below the current bar count.
            if (v41MinIdx.TryGetValue(minute, out hit) && hit < cnt) { return hit; }
            System.TimeZoneInfo tz = null;
            try { tz = NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo; } catch { tz = null; }
            // The minute is turned back into a time in the platform's configured time zone,
            // falling back to the machine's local zone, before it is passed to GetBar.
            if (tz == null) { tz = System.TimeZoneInfo.Local; }
            System.DateTime local = System.TimeZoneInfo.ConvertTimeFromUtc(
                new System.DateTime(V412H2UnixEpochTicks + minute * System.TimeSpan.TicksPerMinute, System.DateTimeKind.Utc), tz);
            // GetBar gives an approximate index, so only approx-1 through approx+1 are checked,
            // and only an exact minute match is accepted. A miss returns -1, which fails the
            // caller's range check, and misses are not cached, so they are looked up again each
            // frame.
            int approx = bars.GetBar(local);
            for (int k = approx - 1; k <= approx + 1; k++)
            {
                if (k < 0 || k >= cnt) { continue; }
                if (V41MinuteOfBar(bars, k) == minute)
                {
                    v41MinIdx[minute] = k;
                    return k;
                }
            }
            return -1;
        }

        /// <summary>
        /// Label text is cached per mark object and reused until the whole cache is cleared, which
        /// happens when it grows past V410MboOrdCap. For BT2, a Vol of 47.6 gives "48". For other
        /// marks, A1 12.4 with A2 NaN gives "SWP2 p12". Math.Round rounds halves to even, so 2.5
        /// shows as "2".
        /// </summary>
        private string V41Label(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.V410Mark m)
        {
            string cached;
            if (v41Labels.TryGetValue(m, out cached)) { return cached; }
            if (v41Labels.Count > V410MboOrdCap) { v41Labels.Clear(); }
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            string txt;
            if (m.Kind == "BT2")
            {
                txt = System.Math.Round(m.Vol).ToString("0", inv);
            }
            else
            {
                txt = "SWP2";
                if (!double.IsNaN(m.A1) && m.A1 > 0) { txt = txt + " p" + System.Math.Round(m.A1).ToString("0", inv); }
                if (!double.IsNaN(m.A2) && m.A2 > 0) { txt = txt + " r" + System.Math.Round(m.A2).ToString("0", inv); }
            }
            v41Labels[m] = txt;
            return txt;
        }

        /// <summary>
        /// Draws the chosen layers on the chart for the current frame. The roll banner comes first
        /// and does not depend on the BT2 or SWP2 switches. A banner error is counted under code 10
        /// and does not stop the mark drawing.
        /// </summary>
        private void V41RenderLayers(NinjaTrader.Gui.Chart.ChartControl cc, NinjaTrader.Gui.Chart.ChartScale cs)
        {
            if (RenderTarget == null || cc == null || cs == null || ChartBars == null || ChartPanel == null) { return; }
            if (v41ShowRoll)
            {
                try { V41DrawRollBanner(); } catch (System.Exception exRb) { V410CountError(10, exRb); }
            }
            bool wantBt2 = v41ShowBt2;
            bool wantSwp = v41ShowSwp2;
            if (!wantBt2 && !wantSwp) { return; }
            // All marks come from one snapshot, so the arrays do not change during this frame.
            RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.V410MarksSnapshot snap = V410MarksView();
            if (snap == null) { return; }
            RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.V410Mark[] bt2 = wantBt2 ? snap.Bt2 : null;
            RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.V410Mark[] swp = wantSwp ? snap.Swp2 : null;
            if ((bt2 == null || bt2.Length == 0) && (swp == null || swp.Length == 0)) { return; }
            NinjaTrader.Data.Bars bars = ChartBars.Bars;
            if (bars == null) { return; }
            int cnt = bars.Count;
            if (cnt <= 0) { return; }
            // The visible range is clamped to [0, cnt-1] and turned into a minute window. Marks
            // outside those minutes are dropped before any index lookup.
            int fromIdx = System.Math.Max(0, ChartBars.FromIndex);
            int toIdx = System.Math.Min(ChartBars.ToIndex, cnt - 1);
            if (toIdx < fromIdx) { return; }
            long minFrom = V41MinuteOfBar(bars, fromIdx);
            long minTo = V41MinuteOfBar(bars, toIdx);
            // A negative minFrom means the first visible bar has no canonical time, so nothing is
            // drawn.
            if (minFrom < 0 || minTo < minFrom) { return; }
            bool liveOnly = V400LiveOnlyLabels;
            // The price range of the scale. Marks above or below it are skipped.
            double left = cs.MinValue, right = cs.MaxValue;
            // Bar spacing, floored at 2 pixels, sets the SWP2 line length and the label offsets.
            float bw = System.Math.Max(2f, (float)cc.Properties.BarDistance);
            V41EnsureFormats();
            // Eight brushes are made per frame and disposed in finally, even if a draw call
            // throws. bBl and bSl are the same colours as bB and bS at 0.70 alpha instead of 0.95.
            SharpDX.Direct2D1.SolidColorBrush bB = null, bS = null, bBl = null, bSl = null;
            SharpDX.Direct2D1.SolidColorBrush bWh = null, bGr = null, bLb = null, bLs = null;
            try
            {
                bB = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget,
                    new SharpDX.Color4(0.10f, 0.80f, 1.00f, 0.95f));
                bS = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget,
                    new SharpDX.Color4(1.00f, 0.35f, 0.10f, 0.95f));
                bBl = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget,
                    new SharpDX.Color4(0.10f, 0.80f, 1.00f, 0.70f));
                bSl = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget,
                    new SharpDX.Color4(1.00f, 0.35f, 0.10f, 0.70f));
                bWh = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget,
                    new SharpDX.Color4(1f, 1f, 1f, 0.65f));
                bGr = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget,
                    new SharpDX.Color4(0.72f, 0.72f, 0.72f, 0.90f));
                bLb = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget,
                    new SharpDX.Color4(0.35f, 1.00f, 0.35f, 0.95f));
                bLs = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget,
                    new SharpDX.Color4(1.00f, 0.30f, 0.85f, 0.95f));
                if (swp != null && swp.Length > 0)
                {
                    // Collects keys for live SWP2 marks in view: minute*4 plus a side code (2 for
                    // positive, 1 for zero, 0 for negative). For example, minute 1000 gives 4002
                    // on the positive side and 4000 on the negative side. A non-live mark with the
                    // same key is then hidden behind its live mark.
                    v41LiveSwp.Clear();
                    for (int i = 0; i < swp.Length; i++)
                    {
                        RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.V410Mark m = swp[i];
                        if (m == null) { continue; }
                        if (!m.Live || m.Minute < minFrom || m.Minute > minTo) { continue; }
                        v41LiveSwp.Add(m.Minute * 4L + (m.Side > 0 ? 2 : (m.Side >= 0 ? 1 : 0)));
                    }
                    for (int i = 0; i < swp.Length; i++)
                    {
                        RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.V410Mark m = swp[i];
                        if (m == null) { continue; }
                        // True when the mark carries a bar index inside the series. Such marks
                        // skip the minute-window test and the lookup and use their own index,
                        // though the fromIdx..toIdx check below still applies.
                        bool stale = m.Bar >= 0 && m.Bar < cnt;
                        if (!stale && (m.Minute < minFrom || m.Minute > minTo)) { continue; }
                        if (!m.Live)
                        {
                            // Non-live marks are dropped when LIVE is on.
                            if (liveOnly) { continue; }
                            if (v41LiveSwp.Contains(m.Minute * 4L + (m.Side > 0 ? 2 : (m.Side >= 0 ? 1 : 0)))) { continue; }
                        }
                        double price = m.P0;
                        if (double.IsNaN(price) || price <= 0
                            || price < left || price > right) { continue; }
                        int bar = stale ? m.Bar : V41IndexOfMinute(bars, cnt, m.Minute);
                        if (bar < fromIdx || bar > toIdx) { continue; }
                        float x = cc.GetXByBarIndex(ChartBars, bar);
                        float y = cs.GetYByValue(price);
                        SharpDX.Direct2D1.SolidColorBrush wb = m.Side > 0 ? bLb : bLs;
                        // The line runs from three bar widths left of the bar centre to one bar
                        // width right of it. With bw = 6 that is x-18 to x+6. An 8-pixel vertical
                        // tick is drawn at x.
                        SharpDX.Vector2 lp0 = new SharpDX.Vector2(x - 3f * bw, y);
                        SharpDX.Vector2 lp1 = new SharpDX.Vector2(x + bw, y);
                        // Live marks get a 2-pixel solid line in the side colour. Others get a
                        // 1.2-pixel dashed line in the side colour, or a grey solid line when no
                        // dash style exists.
                        if (m.Live) { RenderTarget.DrawLine(lp0, lp1, wb, 2f); }
                        else if (dashStroke != null) { RenderTarget.DrawLine(lp0, lp1, wb, 1.2f, dashStroke); }
                        else { RenderTarget.DrawLine(lp0, lp1, bGr, 1.2f); }
                        RenderTarget.DrawLine(new SharpDX.Vector2(x, y - 4f), new SharpDX.Vector2(x, y + 4f), wb, 1.5f);
                        if (v41Tf != null)
                        {
                            // Positive-side labels sit just below the line (top at y+1), and the
                            // others sit above it (top at y-13).
                            RenderTarget.DrawText(V41Label(m), v41Tf,
                                new SharpDX.RectangleF(x + bw + 3f, y - (m.Side > 0 ? -1f : 13f), 110f, 13f),
                                m.Live ? wb : bGr);
                        }
                    }
                }
                if (bt2 != null && bt2.Length > 0)
                {
                    // Thresholds are read once per frame, so an Apply mid-frame takes effect on
                    // the next frame.
                    int dotMin = v41Bt2DotMin;
                    int txtMin = v41Bt2TextMin;
                    for (int i = 0; i < bt2.Length; i++)
                    {
                        RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.V410Mark m = bt2[i];
                        if (m == null || m.Minute < minFrom || m.Minute > minTo) { continue; }
                        // A dot needs Vol >= dotMin, and the label below also needs Vol >= txtMin.
                        // A txtMin lower than dotMin therefore never labels an undrawn order.
                        if (double.IsNaN(m.Vol) || m.Vol < dotMin) { continue; }
                        if (!m.Live && liveOnly) { continue; }
                        double price = m.P0;
                        if (double.IsNaN(price) || price <= 0
                            || price < left || price > right) { continue; }
                        // BT2 marks always resolve their bar through the minute lookup. Any stored
                        // bar index is not used.
                        int bar = V41IndexOfMinute(bars, cnt, m.Minute);
                        if (bar < fromIdx || bar > toIdx) { continue; }
                        float x = cc.GetXByBarIndex(ChartBars, bar);
                        float y = cs.GetYByValue(price);
                        // The radius is 2.5 + 1.6*sqrt(Vol/10), capped by
                        // V356DMboSameSideEpisodeTicks and never below 3. Vol 40 gives 2.5 + 1.6*2
                        // = 5.7, and Vol 1 gives about 3.006.
                        float r = (float)System.Math.Max(3.0, System.Math.Min(V356DMboSameSideEpisodeTicks, 2.5 + 1.6 * System.Math.Sqrt(m.Vol / 10.0)));
                        SharpDX.Direct2D1.Ellipse dot = new SharpDX.Direct2D1.Ellipse(new SharpDX.Vector2(x, y), r, r);
                        // Live orders are filled with the semi-transparent side colour and get a
                        // white outline. Other orders are only outlined in the solid side colour.
                        if (m.Live)
                        {
                            RenderTarget.FillEllipse(dot, m.Side > 0 ? bBl : bSl);
                            RenderTarget.DrawEllipse(dot, bWh, 1f);
                        }
                        else
                        {
                            RenderTarget.DrawEllipse(dot, m.Side > 0 ? bB : bS, 1.5f);
                        }
                        if (m.Vol >= txtMin && v41Tf != null)
                        {
                            // Live labels use the solid side colour, and other labels are grey.
                            RenderTarget.DrawText(V41Label(m), v41Tf,
                                new SharpDX.RectangleF(x + r + 2f, y - 7f, 52f, 13f),
                                m.Live ? (m.Side > 0 ? bB : bS) : bGr);
                        }
                    }
                }
            }
            finally
            {
                if (bB != null) { bB.Dispose(); }
                if (bS != null) { bS.Dispose(); }
                if (bBl != null) { bBl.Dispose(); }
                if (bSl != null) { bSl.Dispose(); }
                if (bWh != null) { bWh.Dispose(); }
                if (bGr != null) { bGr.Dispose(); }
                if (bLb != null) { bLb.Dispose(); }
                if (bLs != null) { bLs.Dispose(); }
            }
        }

        /// <summary>
        /// Draws the text from V410RollBanner as a centred strip 22 pixels below the top of the
        /// panel. Empty text draws nothing. The text is cut to V410D20MacroMaxDays characters. The
        /// width is 16 + 7.6 per character, up to 560, so 40 characters give 320 pixels. Both
        /// brushes are disposed by the using blocks.
        /// </summary>
        private void V41DrawRollBanner()
        {
            string txt = V410RollBanner();
            if (string.IsNullOrEmpty(txt) || ChartPanel == null) { return; }
            V41EnsureFormats();
            if (v41TfBanner == null) { return; }
            if (txt.Length > V410D20MacroMaxDays) { txt = txt.Substring(0, V410D20MacroMaxDays); }
            float w = System.Math.Min(560f, 16f + 7.6f * txt.Length);
            float x = (float)(ChartPanel.X + ChartPanel.W * 0.5 - w * 0.5);
            float y = (float)(ChartPanel.Y + 22);
            using (SharpDX.Direct2D1.SolidColorBrush fill = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget,
                new SharpDX.Color4(1.00f, 0.70f, 0.05f, 0.90f)))
            using (SharpDX.Direct2D1.SolidColorBrush txt_ = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget,
                new SharpDX.Color4(0f, 0f, 0f, 1f)))
            {
                RenderTarget.FillRectangle(new SharpDX.RectangleF(x, y, w, 19), fill);
                RenderTarget.DrawText(txt, v41TfBanner, new SharpDX.RectangleF(x + 8f, y + 2f, w - 10f, 16f), txt_);
            }
        }


        /// <summary>
        /// Indices 3 through 12 inclusive, ten in all, are backed by the badge properties set in
        /// V6IMapD42Put.
        /// </summary>
        private static bool V6IMapD42IsProp(int i) { return i >= 3 && i <= 12; }

        /// <summary>
        /// Indices 3 to 12 always read through V6IMapD42Prop. Other indices also read through it
        /// until v6iD42Inited is nonzero, and after that they read the v6iD42Rt array with a
        /// volatile read.
        /// </summary>
        private int V6IMapD42Rt(int i)
        {
            return V6IMapD42IsProp(i) ? V6IMapD42Prop(i)
                : (System.Threading.Volatile.Read(ref v6iD42Inited) == 0 ? V6IMapD42Prop(i)
                : System.Threading.Volatile.Read(ref v6iD42Rt[i]));
        }

        /// <summary>
        /// The value is clamped first. Indices 3 to 12 keep only zero versus nonzero as a bool, so
        /// any numeric detail is lost. Every other index stores the clamped number in v6iD42Rt with
        /// a volatile write, which V6IMapD42Rt reads back.
        /// </summary>
        private void V6IMapD42Put(int i, int value)
        {
            int v = V6IMapD42Clamp(i, value);
            bool b = v != 0;
            switch (i)
            {
                case 3: MapShowEventBadges = b; break;
                case 4: MapBadgeIceberg = b; break;
                case 5: MapBadgeSpoof = b; break;
                case 6: MapBadgePullStack = b; break;
                case 7: MapBadgeVacuum = b; break;
                case 8: MapBadgeAbsorption = b; break;
                case 9: MapBadgeQueueSweep = b; break;
                case 10: MapBadgeStopChain = b; break;
                case 11: MapBadgeBigTrade = b; break;
                case 12: MapBadgeWalls = b; break;
                default: System.Threading.Volatile.Write(ref v6iD42Rt[i], v); break;
            }
        }
    }
}
