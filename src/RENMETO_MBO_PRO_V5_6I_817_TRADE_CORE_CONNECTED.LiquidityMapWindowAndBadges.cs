#region Using declarations
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Gui.Chart;
using DxBrush = SharpDX.Direct2D1.Brush;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region D42 map runtime table: load / save, STORM button, MAP window
        private V224OrderBookSnapshot v6iMapD42LightSnap; // LIGHT storm frames redraw this snapshot's rows until 250 ms have passed
        private static readonly string[] V6D42StormNames = new string[] { "HIDE", "LIGHT", "FULL" };
        // MAP window rows of the switch slots V6D42_EVT .. V6D42_B2 (the Display names of the Map* settings).
        private static readonly string[] V6D42SwitchLabels = new string[] { "Event badges (master switch)", "ICE iceberg", "SPF spoof",
            "PS pull / stack", "VAC vacuum", "ABS absorption", "QS queue sweep", "STP stop chain", "BT big trade", "WB / WA walls",
            "B2 single aggressive order (bt2)" };

        // DataLoaded: the table starts from the settings, then takes the values saved for this chart (keys V6D42Keys).
        private void V6IMapD42Load()
        {
            for (int i = 0; i < V6D42_N; i++)
            {
                // The base comes from the settings clamped per slot; the runtime value starts from
                // it and may be replaced below by the saved file.
                v6iD42Base[i] = V6IMapD42Clamp(i, V6IMapD42Prop(i));
                Volatile.Write(ref v6iD42Rt[i], v6iD42Base[i]);
            }
            try
            {
                string p = V41SettingsPath();
                v6iD42Path = p == null ? null : p.Replace("RENMETO_V400_layers_", "RENMETO_V400_map_");
                if (v6iD42Path != null && System.IO.File.Exists(v6iD42Path))
                {
                    lock (v6iD42FileLock)
                    {
                        foreach (string line in System.IO.File.ReadAllLines(v6iD42Path))
                        {
                            int eq = line.IndexOf('='), v;
                            // Lines with no '=' or with '=' first, and unknown keys, are skipped.
                            int i = eq <= 0 ? -1 : Array.IndexOf(V6D42Keys, line.Substring(0, eq).Trim());
                            // Non-integer values are ignored; if a key repeats, the later line
                            // wins.
                            if (i >= 0 && int.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                                V6IMapD42Put(i, v);
                        }
                    }
                    V400Note("D42 map settings loaded from " + v6iD42Path);
                }
            }
            catch (Exception ex) { V400Log("d42_load_settings", ex); }
            // Marked inited even when loading failed, so the table runs on the settings values.
            Volatile.Write(ref v6iD42Inited, 1);
        }

        // Saves the whole table off the UI thread; only the newest request writes.
        private void V6IMapD42Save()
        {
            string path = v6iD42Path;
            if (path == null) return;
            // Each request gets a newer number; a queued older request then finds it is stale.
            long seq = Interlocked.Increment(ref v6iD42SaveSeq);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    lock (v6iD42FileLock)
                    {
                        // Skips if a newer request exists or a newer one already wrote; the winner
                        // writes the table as it is at write time.
                        if (seq < Interlocked.Read(ref v6iD42SaveSeq) || seq <= v6iD42SavedSeq) return;
                        StringBuilder sb = new StringBuilder(320);
                        for (int i = 0; i < V6D42_N; i++)
                            sb.Append(V6D42Keys[i]).Append('=').Append(V6IMapD42Rt(i).ToString(CultureInfo.InvariantCulture)).Append("\r\n");
                        // The whole file is rewritten each time.
                        System.IO.File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                        v6iD42SavedSeq = seq;
                    }
                }
                catch (Exception ex) { V400Log("d42_save_settings", ex); }
            });
        }

        // A live change: table, file, STORM label, repaint.
        private void V6IMapD42Set(int i, int value)
        {
            V6IMapD42Put(i, value);
            V6IMapD42Changed();
        }

        private void V6IMapD42Changed()
        {
            V6IMapD42Save();
            V6IMapD42StormLabel();
            if (ChartControl != null) ChartControl.InvalidateVisual();
            ForceRefresh();
        }

        // STORM (cycles MapStormMode 0/1/2) and MAP (opens the map window); V4xCompactToolbar parks both in MORE.
        private void V6IMapD42AddButtons()
        {
            // Buttons are built once per toolbar instance; a new toolbar builds them again.
            if (v6iD42Toolbar == v400Toolbar) return;
            v6iD42Toolbar = v400Toolbar;
            // -1 matches no mode, so the label below is always written.
            v6iD42StormBtnMode = -1;
            v6iD42StormBtn = new Button { Margin = new Thickness(1, 0, 1, 0), Padding = new Thickness(4, 0, 4, 0), FontSize = 10,
                ToolTip = "MBO price map while the tick-storm guard is active: HIDE / LIGHT (rows + totals, redrawn at most every 250 ms) / FULL; click cycles (display only)" };
            v6iD42StormBtn.Click += delegate
            {
                try
                {
                    // Cycles 0, 1, 2, back to 0.
                    V6IMapD42Set(V6D42_STORM, (V6IMapD42Rt(V6D42_STORM) + 1) % 3);
                    // Syncs the open window's radio so its Apply does not put back the old mode.
                    if (v6iD42Win != null) v6iD42StormRadios[V6IMapD42Rt(V6D42_STORM)].IsChecked = true; // the open window's Apply keeps it
                }
                catch (Exception ex) { V400Log("d42_storm_button", ex); }
            };
            V6IMapD42StormLabel();
            v400Toolbar.Children.Add(v6iD42StormBtn);
            Button map = new Button { Content = "MAP", Margin = new Thickness(3, 0, 1, 0), Padding = new Thickness(4, 0, 4, 0), FontSize = 10,
                ToolTip = "MBO price map: storm mode, badges, B2 minimum lots, STALE limit (display only, no reload)" };
            map.Click += delegate { V6IMapD42OpenWindow(); };
            v400Toolbar.Children.Add(map);
        }

        private void V6IMapD42StormLabel()
        {
            int m = V6IMapD42Rt(V6D42_STORM);
            // The button text changes only when the mode changes.
            if (v6iD42StormBtn == null || m == v6iD42StormBtnMode) return;
            v6iD42StormBtnMode = m;
            v6iD42StormBtn.Content = "STORM " + V6D42StormNames[m];
        }

        private void V6IMapD42OpenWindow()
        {
            try
            {
                // Only one map window at a time; a second click brings it forward.
                if (v6iD42Win != null) { v6iD42Win.Activate(); return; }
                StackPanel panel = new StackPanel { Margin = new Thickness(10) };
                panel.Children.Add(new TextBlock { Text = "In a tick storm the map is:", FontSize = 10 });
                int storm = V6IMapD42Rt(V6D42_STORM);
                for (int k = 0; k < 3; k++)
                {
                    v6iD42StormRadios[k] = new RadioButton { Content = k.ToString(CultureInfo.InvariantCulture) + " " + V6D42StormNames[k], GroupName = "d42storm", IsChecked = k == storm };
                    panel.Children.Add(v6iD42StormRadios[k]);
                }
                CheckBox[] boxes = new CheckBox[V6D42SwitchLabels.Length];
                for (int k = 0; k < boxes.Length; k++)
                {
                    // Checkbox k maps to slot V6D42_EVT + k, so the label order must follow the
                    // slot order.
                    boxes[k] = new CheckBox { Content = V6D42SwitchLabels[k], IsChecked = V6IMapD42Rt(V6D42_EVT + k) != 0, Margin = new Thickness(0, 2, 0, 0) };
                    panel.Children.Add(boxes[k]);
                }
                int[] numSlots = new int[] { V6D42_B2MIN, V6D42_STALEMS };
                string[] numLabels = new string[] { "B2: minimum lots", "STALE after (ms)" };
                TextBox[] nums = new TextBox[2];
                for (int k = 0; k < 2; k++)
                {
                    DockPanel row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                    nums[k] = new TextBox { Text = V6IMapD42Rt(numSlots[k]).ToString(CultureInfo.InvariantCulture), Width = 60 };
                    DockPanel.SetDock(nums[k], Dock.Right);
                    row.Children.Add(nums[k]);
                    row.Children.Add(new TextBlock { Text = numLabels[k], VerticalAlignment = VerticalAlignment.Center });
                    panel.Children.Add(row);
                }
                Button apply = new Button { Content = "Apply", Padding = new Thickness(10, 2, 10, 2), HorizontalAlignment = HorizontalAlignment.Right };
                apply.Click += delegate
                {
                    try
                    {
                        for (int k = 0; k < 3; k++)
                            if (v6iD42StormRadios[k].IsChecked == true) V6IMapD42Put(V6D42_STORM, k);
                        for (int k = 0; k < boxes.Length; k++) V6IMapD42Put(V6D42_EVT + k, boxes[k].IsChecked == true ? 1 : 0);
                        for (int k = 0; k < 2; k++)
                        {
                            int v;
                            // Text that does not parse leaves the value as it was; the box is then
                            // reset to the value kept.
                            if (int.TryParse(nums[k].Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                                V6IMapD42Put(numSlots[k], v);
                            nums[k].Text = V6IMapD42Rt(numSlots[k]).ToString(CultureInfo.InvariantCulture);
                        }
                        V6IMapD42Changed();
                    }
                    catch (Exception ex) { V400Log("d42_map_apply", ex); }
                };
                panel.Children.Add(apply);
                v6iD42Win = new Window { Title = "AK price map (display)", Content = panel, Width = 300, SizeToContent = SizeToContent.Height,
                    WindowStyle = WindowStyle.ToolWindow, Topmost = true, ResizeMode = ResizeMode.NoResize, Owner = v400ChartWindow };
                Window self = v6iD42Win;
                // Clears the field only if it still points to this window.
                v6iD42Win.Closed += delegate { if (v6iD42Win == self) v6iD42Win = null; };
                v6iD42Win.Show();
            }
            catch (Exception ex) { V400Log("d42_map_window", ex); }
        }

        // Map STALE chip: the snapshot age plus the MBO lag above its own recent floor (the lowest lag seen this minute and
        // the minute before) against V6D42_STALEMS; null when fresh. Keeps v6iMapD42StaleMs / v6iMapD42StaleShown for the badges.
        private string V6IMapD42StaleText(V224OrderBookSnapshot snap)
        {
            long now = DateTime.UtcNow.Ticks;
            // An unset creation time counts as age 0.
            double age = snap.CreatedUtc == DateTime.MinValue ? 0d : (now - snap.CreatedUtc.Ticks) / (double)TimeSpan.TicksPerMillisecond;
            bool hasLag = snap.MboAvailable && snap.MboAgeMs >= 0d && snap.MboAgeMs < double.MaxValue;
            long bucket = now / TimeSpan.TicksPerMinute;
            if (bucket != v6iMapD42BaseBucket)
            {
                // The previous minute's floor is kept only when the new minute follows it
                // directly; after a gap it is reset.
                v6iMapD42BasePrev = bucket == v6iMapD42BaseBucket + 1 ? v6iMapD42BaseCur : double.MaxValue;
                v6iMapD42BaseCur = double.MaxValue;
                v6iMapD42BaseBucket = bucket;
            }
            // Each snapshot version feeds the floor once.
            if (hasLag && snap.Version != v6iMapD42BaseVer)
            {
                v6iMapD42BaseVer = snap.Version;
                v6iMapD42BaseCur = Math.Min(v6iMapD42BaseCur, snap.MboAgeMs);
            }
            double floor = Math.Min(v6iMapD42BaseCur, v6iMapD42BasePrev);
            // Example: age 120 ms, lag 900 ms, floor 300 ms gives 720 ms.
            v6iMapD42StaleMs = age + (hasLag && floor < double.MaxValue ? Math.Max(0d, snap.MboAgeMs - floor) : 0d);
            v6iMapD42StaleShown = v6iMapD42StaleMs > V6IMapD42Rt(V6D42_STALEMS);
            // 7200 ms is shown as "STALE 7.2s".
            return v6iMapD42StaleShown ? "STALE " + (v6iMapD42StaleMs / 1000d).ToString("0.0", CultureInfo.InvariantCulture) + "s" : null;
        }

        // Badge codes of the map and the MBO pulse codes the first commit ties to them (the V296 impact drivers, .89):
        // PS pull / stack, PA passive absorption, QS queue sweep, SC stop chain, BT big trade.
        private static readonly string[] V6D42PulseCodes = new string[] { "PS", "PA", "QS", "SC", "BT" };
        private static readonly string[] V6D42PulseBadges = new string[] { "PS", "ABS", "QS", "STP", "BT" };
        /// <summary>
        /// These three arrays are parallel: index c names the pulse code, its badge and its switch
        /// slot.
        /// </summary>
        private static readonly int[] V6D42PulseSlots = new int[] { V6D42_PS, V6D42_ABS, V6D42_QS, V6D42_STP, V6D42_BT };

        // A row drawn on the map: its price takes badges from lane 0.
        private void V6IMapBadgeRow(double price)
        {
            // Resets the lane at this price, so badges start next to the row.
            v6iMapBadgeLanes[PriceToTickIndex(price)] = 0;
        }

        // Takes the next free lane at the badge's price (B2 with its lots takes two).
        private void V6IMapAddBadge(string text, string lots, double price, int side)
        {
            int key = PriceToTickIndex(price), lane;
            v6iMapBadgeLanes.TryGetValue(key, out lane);
            // A badge with lots takes two lanes, so the next one at this price starts after it.
            v6iMapBadgeLanes[key] = lane + (lots == null ? 1 : 2);
            V6IMapBadge b;
            // Badges are reused from the pool to avoid allocating each frame.
            if (v6iMapBadgePool.Count > 0) { b = v6iMapBadgePool[v6iMapBadgePool.Count - 1]; v6iMapBadgePool.RemoveAt(v6iMapBadgePool.Count - 1); }
            else b = new V6IMapBadge();
            b.Text = text; b.Lots = lots; b.Price = price; b.Side = side; b.Lane = lane;
            v6iMapBadges.Add(b);
        }

        private bool V6IMapHasBadge(string text, double price)
        {
            int key = PriceToTickIndex(price);
            for (int i = 0; i < v6iMapBadges.Count; i++)
                if (v6iMapBadges[i].Text == text && PriceToTickIndex(v6iMapBadges[i].Price) == key) return true;
            return false;
        }

        // Event badges after the rows: the recent MBO pulses at a row's price (one per code and price), then B2 at the
        // first print price of the latest live bt2 orders (at most 3, 3 s from the frame that first saw them).
        private void V6IMapD42EventBadges()
        {
            long now = DateTime.UtcNow.Ticks, window = V6D42B2WindowMs * TimeSpan.TicksPerMillisecond;
            try
            {
                foreach (V292MboPulse p in v291MboPulses)
                {
                    // A null pulse, one outside the window, or an unknown code gives -1 and is
                    // skipped.
                    int c = p == null || now - p.TimeUtc.Ticks > window ? -1 : Array.IndexOf(V6D42PulseCodes, p.Code);
                    // A pulse needs its switch on, a map row at its price and no same badge
                    // already there.
                    if (c < 0 || V6IMapD42Rt(V6D42PulseSlots[c]) == 0 || !v6iMapBadgeLanes.ContainsKey(PriceToTickIndex(p.Price))
                        || V6IMapHasBadge(V6D42PulseBadges[c], p.Price)) continue;
                    V6IMapAddBadge(V6D42PulseBadges[c], null, p.Price, p.Side);
                }
            }
            catch (InvalidOperationException) { } // the MBO thread added a pulse meanwhile: the rest waits for the next frame
            if (V6IMapD42Rt(V6D42_B2) == 0) return;
            // Walks the ring newest first; stamps only get older going back, so the first one
            // outside the window ends the walk.
            for (int k = 1, shown = 0; k <= v6iMapD42SeenCount && shown < 3; k++)
            {
                // Adding V6D42SeenCap keeps the index non-negative before the modulo.
                int j = (v6iMapD42SeenNext - k + V6D42SeenCap) % V6D42SeenCap;
                V410Mark m = v6iMapD42Seen[j];
                if (m == null || now - v6iMapD42SeenAt[j] > window) break;
                // Marks under the lot minimum or without a positive price are skipped and do not
                // use up one of the 3.
                if (m.Vol < V6IMapD42Rt(V6D42_B2MIN) || !(m.P0 > 0)) continue;
                V6IMapAddBadge("B2", V41Label(m), m.P0, m.Side);
                shown++;
            }
        }

        // Every chart frame (OnRender), whether or not the map or its badges are drawn: the live bt2 marks new to the
        // marks view are stamped with this frame's time, so a B2 badge only shows a mark that arrived in the last 3 s.
        private void V6IMapD42NoteMarks()
        {
            long now = DateTime.UtcNow.Ticks;
            V410MarksSnapshot view = V410MarksView();
            if (view != null && view != v6iMapD42NotedView && view.Bt2 != null)
            {
                // Marks present at the first look are stamped 0, which already lies outside the
                // window.
                long at = v6iMapD42NotedView == null ? 0L : now; // marks already there at the first look are not new
                v6iMapD42NotedView = view;
                // Only the last V6D42ScanCap marks of the view are scanned.
                for (int i = Math.Max(0, view.Bt2.Length - V6D42ScanCap); i < view.Bt2.Length; i++)
                {
                    V410Mark m = view.Bt2[i];
                    // Marks already in the ring, by reference, are not added twice.
                    if (m == null || !m.Live || Array.IndexOf(v6iMapD42Seen, m) >= 0) continue;
                    v6iMapD42Seen[v6iMapD42SeenNext] = m;
                    v6iMapD42SeenAt[v6iMapD42SeenNext] = at;
                    v6iMapD42SeenNext = (v6iMapD42SeenNext + 1) % V6D42SeenCap;
                    v6iMapD42SeenCount = Math.Min(V6D42SeenCap, v6iMapD42SeenCount + 1);
                }
            }
        }

        // Draws the frame's badges in their lanes (30 px each from x0, up to xMax), event badges in the side colour, and
        // returns them to the pool.
        private void V6IMapDrawBadges(ChartScale cs, float x0, float xMax, DxBrush fg, DxBrush bg)
        {
            for (int i = 0; i < v6iMapBadges.Count; i++)
            {
                V6IMapBadge b = v6iMapBadges[i];
                float bx = x0 + b.Lane * 30f;
                // Drawn only inside the visible price range and when the badge fits before xMax:
                // 28 px, or 58 px with lots.
                if (b.Price <= cs.MaxValue && b.Price >= cs.MinValue && bx + (b.Lots == null ? 28f : 58f) <= xMax)
                {
                    float y = cs.GetYByValue(b.Price);
                    DxBrush c = b.Side == 0 ? fg : V53BookSideBrush(b.Side > 0, true);
                    // The lots text is drawn only if the code text was drawn.
                    if (V53BookText(b.Text, bx, y, b.Lots == null ? 28f : 18f, c, bg) && b.Lots != null) V53BookText(b.Lots, bx + 19f, y, 39f, c, bg);
                }
                // Every badge goes back to the pool, drawn or not.
                v6iMapBadgePool.Add(b);
            }
            v6iMapBadges.Clear();
            v6iMapBadgeLanes.Clear();
        }

        // With the toolbar (V400RemoveToolbar, also on Terminated): the window closes, the buttons are dropped.
        private void V6IMapD42Close()
        {
            // The field is cleared before Close, so the Closed handler finds nothing left to
            // clear.
            try { Window w = v6iD42Win; v6iD42Win = null; if (w != null) w.Close(); } catch { }
            v6iD42StormBtn = null;
            v6iD42Toolbar = null;
            Array.Clear(v6iD42StormRadios, 0, v6iD42StormRadios.Length);
        }
        #endregion
    }
}
