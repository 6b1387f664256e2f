/*
 * Provides the chart-window controls, settings persistence, error logging and live market-context
 * bookkeeping for the indicator. The filter window and the toolbar compaction rearrange WPF
 * elements on the chart's toolbar, and the filter window's Apply button writes the new thresholds
 * back through the settings queue before redrawing. Settings are stored as key=value lines and
 * read back with tolerant parsing. The market-data listener keeps a rolling 60-second order-flow
 * imbalance sum, per-minute counters and trade bursts, all guarded by v410Lock. The touch tracker
 * and the context JSON builder read that shared state under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : NinjaTrader.NinjaScript.Indicators.Indicator
    {
        // ---- v4.2 in-indicator toolbar on the chart window main menu ----
        private void V400OpenFilters()
        {
            // Every failure while building the window is routed to the rate-limited error log
            // instead of escaping into the chart.
            try
            {
                // Only one filter window exists at a time; a second open request brings the
                // existing one to the front instead of building another.
                if (v400FilterWin != null) { v400FilterWin.Activate(); return; }
                // Each tuple holds a label, a getter used to fill the box and a setter used on
                // Apply; the order of this list must match the order of the text boxes built
                // below, since Apply pairs them by index.
                var fields = new System.Collections.Generic.List<System.Tuple<string, System.Func<int>, System.Action<int>>>
                {
                    System.Tuple.Create<string, System.Func<int>, System.Action<int>>("Delta labels: min |delta| (0 = FlowBook " + v400OrigDelta.ToString() + "; lower = live candle only)", () => V400DeltaMin, (System.Action<int>)(v => V400DeltaMin = v)),
                    System.Tuple.Create<string, System.Func<int>, System.Action<int>>("Big trade: min lots (0 = FlowBook " + v400OrigBig.ToString() + ")", () => V400BigTradeMin, (System.Action<int>)(v => V400BigTradeMin = v)),
                    System.Tuple.Create<string, System.Func<int>, System.Action<int>>("Volume filter tier 1 (0 = " + v400OrigV1.ToString() + ")", () => V400VolTier1, (System.Action<int>)(v => V400VolTier1 = v)),
                    System.Tuple.Create<string, System.Func<int>, System.Action<int>>("Volume filter tier 2 (0 = " + v400OrigV2.ToString() + ")", () => V400VolTier2, (System.Action<int>)(v => V400VolTier2 = v)),
                    System.Tuple.Create<string, System.Func<int>, System.Action<int>>("Volume filter tier 3 (0 = " + v400OrigV3.ToString() + ")", () => V400VolTier3, (System.Action<int>)(v => V400VolTier3 = v)),
                    System.Tuple.Create<string, System.Func<int>, System.Action<int>>("Volume filter tier 4 (0 = " + v400OrigV4.ToString() + ")", () => V400VolTier4, (System.Action<int>)(v => V400VolTier4 = v)),
                    System.Tuple.Create<string, System.Func<int>, System.Action<int>>("Volume filter tier 5 (0 = " + v400OrigV5.ToString() + ")", () => V400VolTier5, (System.Action<int>)(v => V400VolTier5 = v)),
                };
                var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(10) };
                var boxes = new System.Collections.Generic.List<System.Windows.Controls.TextBox>();
                foreach (var f in fields)
                {
                    var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 2, 0, 2) };
                    // The box is filled with the current value in invariant culture, so Apply's
                    // invariant parse reads back exactly what is shown.
                    var box = new System.Windows.Controls.TextBox { Text = f.Item2().ToString(System.Globalization.CultureInfo.InvariantCulture), Width = V354ChallengeMinForce };
                    // Docking the box to the right before adding the label lets the label take the
                    // remaining width of the row.
                    System.Windows.Controls.DockPanel.SetDock(box, System.Windows.Controls.Dock.Right);
                    row.Children.Add(box);
                    row.Children.Add(new System.Windows.Controls.TextBlock { Text = f.Item1, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                    panel.Children.Add(row);
                    boxes.Add(box);
                }
                // States that these thresholds only change what is drawn, not the values the
                // indicator sends elsewhere.
                var note = new System.Windows.Controls.TextBlock { Text = "Display only (stage B): these values only decide what is drawn; the data sent to AK Command does not change. Delta labels exist only from FlowBook's own threshold up; a lower delta value only shows the live number on the forming candle.", TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 10, Margin = new System.Windows.Thickness(0, 6, 0, 6) };
                panel.Children.Add(note);
                var applyBtn = new System.Windows.Controls.Button { Content = "Apply", Padding = new System.Windows.Thickness(10, 2, 10, 2), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                applyBtn.Click += (s, a) =>
                {
                    // Boxes and fields are walked by the same index, so box i always feeds setter
                    // i.
                    for (int i = 0; i < fields.Count; i++)
                    {
                        int v;
                        // Text that is not a whole number, or is negative, is ignored and leaves
                        // that setting unchanged; 0 is accepted and, per the labels, falls back to
                        // the built-in threshold.
                        if (int.TryParse(boxes[i].Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) && v >= 0)
                            fields[i].Item3(v);
                    }
                    // Order matters: the new thresholds are applied first, then persisted, then
                    // visibility is recomputed, and only then is the chart asked to repaint.
                    V400ApplyDisplayFilters();
                    V400SaveSettings();
                    V400ApplyDrawVisibility();
                    if (ChartControl != null) ChartControl.InvalidateVisual();
                    ForceRefresh();
                };
                panel.Children.Add(applyBtn);
                // The window is owned by the chart window and kept topmost, so it stays above the
                // chart and closes along with it.
                v400FilterWin = new System.Windows.Window { Title = "AK chart filters (display)", Content = panel, Width = 380, SizeToContent = System.Windows.SizeToContent.Height, WindowStyle = System.Windows.WindowStyle.ToolWindow, Topmost = true, ResizeMode = System.Windows.ResizeMode.NoResize, Owner = (System.Windows.Window)v400ChartWindow };
                // Clearing the field on close lets the next open request build a fresh window
                // instead of activating a closed one.
                v400FilterWin.Closed += (s, a) => v400FilterWin = null;
                v400FilterWin.Show();
            }
            catch (Exception ex) { V400Log("filters_window", ex); }
        }

        // v4.2 X: occasional toolbar buttons tucked into a MORE popup.
        // Pure layout: every button survives, only its parking spot changes.
        private void V4xCompactToolbar()
        {
            // Any layout failure is logged and leaves the toolbar as it stands.
            try
            {
                if (v400Toolbar == null) return;
                // The MORE button and its popup are built once per toolbar instance; if the
                // toolbar object was replaced, a new button and popup are made for it.
                if (this.v4xMoreOwner != v400Toolbar)
                {
                    this.v4xMoreOwner = v400Toolbar;
                    this.v4xMorePanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Margin = new System.Windows.Thickness(3) };
                    // The popup content is wrapped in a dark bordered panel so the moved buttons
                    // stay readable over the chart.
                    var pb = new System.Windows.Controls.Border { Child = this.v4xMorePanel, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(43, 43, 43)), BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new System.Windows.Thickness(1) };
                    var moreBtn = new System.Windows.Controls.Button { Content = "MORE ▾", Margin = new System.Windows.Thickness(3, 0, 1, 0), Padding = new System.Windows.Thickness(4, 0, 4, 0), FontSize = 10, ToolTip = "less-used switches: SESS, ICE, BT (burst), VALID, DOM, PANELS, INFO, ROLL, HEALTH, BAND, PACE, STORM, MAP (click outside to close)" };
                    // StaysOpen=false closes the popup on any click outside it.
                    var pop = new System.Windows.Controls.Primitives.Popup { Child = pb, StaysOpen = false, PlacementTarget = moreBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
                    moreBtn.Click += (s, a) => { try { pop.IsOpen = true; } catch { } };
                    // Closing the popup when the toolbar unloads keeps it from staying on screen
                    // without its toolbar.
                    v400Toolbar.Unloaded += (s2, a2) => { try { pop.IsOpen = false; } catch { } };
                    this.v4xMorePopup = pop;
                    v400Toolbar.Children.Add(moreBtn);
                }
                // Matches are collected first and moved afterwards because the Children collection
                // cannot be changed while it is being enumerated.
                var moveSet = new System.Collections.Generic.List<System.Windows.UIElement>();
                foreach (System.Windows.UIElement ch in v400Toolbar.Children)
                {
                    var c = ch as System.Windows.Controls.ContentControl;
                    if (c == null) continue;
                    string s2 = c.Content as string;
                    // A button is moved when it is the storm button itself, or when its text is
                    // one of the MORE keys or begins with STORM, which also catches storm labels
                    // whose text changes with state.
                    if (ch == this.v6iD42StormBtn || (s2 != null && (v4xMoreKeys.Contains(s2) || s2.StartsWith("STORM", StringComparison.Ordinal))))
                        moveSet.Add(ch);
                }
                foreach (var ch in moveSet)
                {
                    // Moved buttons are taken out of the toolbar before being added to the popup
                    // panel, since a WPF element can have only one parent; repeat calls therefore
                    // only move buttons added since the last call.
                    v400Toolbar.Children.Remove(ch);
                    var fe = ch as System.Windows.FrameworkElement;
                    // Inside the vertical popup panel the buttons stretch to a common width with a
                    // small margin.
                    if (fe != null) { fe.Margin = new System.Windows.Thickness(1); fe.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch; }
                    this.v4xMorePanel.Children.Add(ch);
                }
                // v4.2 Y: label buttons are left unconstrained
                // (no MinWidth, width follows the text).
                foreach (System.Windows.UIElement ch in v400Toolbar.Children)
                {
                    var fe = ch as System.Windows.FrameworkElement;
                    if (fe != null)
                    {
                        // MinWidth 0 together with a NaN width returns each remaining button to
                        // automatic sizing, so its width follows its text.
                        fe.MinWidth = 0;
                        fe.Width = double.NaN;
                    }
                }
            }
            catch (Exception ex) { V400Log("toolbar_compact", ex); }
        }

        /// <summary>
        /// Each teardown step sits in its own try block so one failure does not stop the remaining
        /// cleanup.
        /// </summary>
        private void V400RemoveToolbar()
        {
            // Closing the filter window fires its Closed handler, which also clears the window
            // field.
            try { if (v400FilterWin != null) v400FilterWin.Close(); } catch { }
            try
            {
                if (v400ChartWindow != null && v400Toolbar != null)
                    ((NinjaTrader.Gui.Tools.NTWindow)v400ChartWindow).MainMenu.Remove(v400Toolbar);
            }
            catch { }
            // Resetting the popup, panel and owner fields makes the next V4xCompactToolbar call
            // build a fresh MORE button for whatever toolbar is attached next.
            try { if (this.v4xMorePopup != null) this.v4xMorePopup.IsOpen = false; } catch { }
            this.v4xMorePopup = null;
            this.v4xMorePanel = null;
            this.v4xMoreOwner = null;
            v400Toolbar = null;
            v400ChartWindow = null;
            v400Buttons.Clear();
            S20RemoveButtons();
            V6IMapD42Close();
        }

        // ---- v4.0 persistence (stage C: setup toggles survive indicator re-apply / restart) ----
        // The legacy Documents store stays as reader fallback so existing settings keep loading.
        private string V400SettingsPathLegacy()
        {
            // Sits in the user's Documents folder under a fixed file name.
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RENMETO_V400_settings.txt");
        }

        /// <summary>
        /// Reading prefers the newer path when that file exists, falls back to the legacy Documents
        /// file when only that exists, and returns the newer path when neither exists; with no
        /// newer path set, the legacy path is always used.
        /// </summary>
        private string V400SettingsPath()
        {
            string n = this.v400SettingsPathNew;
            if (string.IsNullOrEmpty(n)) return V400SettingsPathLegacy();
            if (System.IO.File.Exists(n)) return n;
            string lp = V400SettingsPathLegacy();
            return System.IO.File.Exists(lp) ? lp : n;
        }

        /// <summary>
        /// Builds the full settings set as key=value lines whose keys match the cases in
        /// V400LoadSettings exactly.
        /// </summary>
        private void V400SaveSettings()
        {
            try
            {
                // bool.ToString writes True or False, which bool.TryParse accepts on load.
                var all = new System.Collections.Generic.List<string>
                {
                    "ShowLevels=" + V400ShowLevels.ToString(),
                    "ShowSessions=" + V400ShowSessions.ToString(),
                    "ShowIce=" + V400ShowIce.ToString(),
                    "ShowBig=" + V400ShowBig.ToString(),
                    "ShowDelta=" + V400ShowDelta.ToString(),
                    "ShowSetups=" + V400ShowSetups.ToString(),
                    "ShowEvents=" + V400ShowEvents.ToString(),
                    "ShowVolFilter=" + V400ShowVolFilter.ToString(),
                    "ShowProfile=" + V400ShowProfile.ToString(),
                    "ShowDom=" + V400ShowDom.ToString(),
                    "ShowOldPanels=" + V400ShowOldPanels.ToString(),
                    "ShowInfoLine=" + V400ShowInfoLine.ToString(),
                    "ShowLiveDelta=" + V400ShowLiveDelta.ToString(),
                    "LiveOnlyLabels=" + V400LiveOnlyLabels.ToString(),
                    "ShowConfirmMarks=" + V400ShowConfirmMarks.ToString(),
                    "DeltaMin=" + V400DeltaMin.ToString(),
                    "BigTradeMin=" + V400BigTradeMin.ToString(),
                    "VolTier1=" + V400VolTier1.ToString(),
                    "VolTier2=" + V400VolTier2.ToString(),
                    "VolTier3=" + V400VolTier3.ToString(),
                    "VolTier4=" + V400VolTier4.ToString(),
                    "VolTier5=" + V400VolTier5.ToString(),
                    "EventMinQuality=" + V400EventMinQuality.ToString()
                };
                // The lines are handed to a queue rather than written here, so this call does not
                // wait on file access.
                V400D40QueueSettings(all);
            }
            catch (Exception ex) { V400Log("save_settings", ex); }
        }

        /// <summary>
        /// Reads key=value lines and applies each known key; a missing file leaves the current
        /// values as they are and writes no note.
        /// </summary>
        private void V400LoadSettings()
        {
            try
            {
                string p = V400SettingsPath();
                if (!System.IO.File.Exists(p)) return;
                foreach (var raw in System.IO.File.ReadAllLines(p))
                {
                    // A line with no '=' or with '=' as its first character has no key and is
                    // skipped.
                    int eq = raw.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = raw.Substring(0, eq).Trim();
                    // Both sides are trimmed, so "DeltaMin = 25" reads as key DeltaMin with value
                    // 25.
                    string val = raw.Substring(eq + 1).Trim();
                    bool b;
                    int iv;
                    // Both parses are tried on every line, and each case uses only the result that
                    // fits its type.
                    bool bOk = bool.TryParse(val, out b);
                    // v4.2 D: Invariant-Culture parse.
                    bool iOk = int.TryParse(val, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out iv);
                    switch (key)
                    {
                        // A key that appears twice is applied twice, so the later line wins;
                        // unknown keys fall through to the default case and are ignored.
                        case "ShowLevels": if (bOk) V400ShowLevels = b; break;
                        case "ShowSessions": if (bOk) V400ShowSessions = b; break;
                        case "ShowIce": if (bOk) V400ShowIce = b; break;
                        case "ShowBig": if (bOk) V400ShowBig = b; break;
                        case "ShowDelta": if (bOk) V400ShowDelta = b; break;
                        case "ShowSetups": if (bOk) V400ShowSetups = b; break;
                        case "ShowEvents": if (bOk) V400ShowEvents = b; break;
                        case "ShowVolFilter": if (bOk) V400ShowVolFilter = b; break;
                        case "ShowProfile": if (bOk) V400ShowProfile = b; break;
                        case "ShowDom": if (bOk) V400ShowDom = b; break;
                        case "ShowOldPanels": if (bOk) V400ShowOldPanels = b; break;
                        case "ShowInfoLine": if (bOk) V400ShowInfoLine = b; break;
                        case "ShowLiveDelta": if (bOk) V400ShowLiveDelta = b; break;
                        case "LiveOnlyLabels": if (bOk) V400LiveOnlyLabels = b; break;
                        case "ShowConfirmMarks": if (bOk) V400ShowConfirmMarks = b; break;
                        // Negative or non-numeric integer values are dropped and leave the current
                        // setting in place, matching the filter window's Apply rule.
                        case "DeltaMin": if (iOk && iv >= 0) V400DeltaMin = iv; break;
                        case "BigTradeMin": if (iOk && iv >= 0) V400BigTradeMin = iv; break;
                        case "VolTier1": if (iOk && iv >= 0) V400VolTier1 = iv; break;
                        case "VolTier2": if (iOk && iv >= 0) V400VolTier2 = iv; break;
                        case "VolTier3": if (iOk && iv >= 0) V400VolTier3 = iv; break;
                        case "VolTier4": if (iOk && iv >= 0) V400VolTier4 = iv; break;
                        case "VolTier5": if (iOk && iv >= 0) V400VolTier5 = iv; break;
                        case "EventMinQuality": if (iOk && iv >= 0) V400EventMinQuality = iv; break;
                        default: break;
                    }
                }
                // The note is written only after every line was processed, so its presence shows
                // that the whole file was read.
                V400Note("settings loaded from " + p);
            }
            catch (Exception ex) { V400Log("load_settings", ex); }
        }

        // ---- v4.2 E: error surfacing ----
        // The first three occurrences per error shape log the full exception; later
        // repeats are counted and rate limited to one summary per 10 min per shape.
        // Note() has its own hard total budget.
        private void V400Log(string where, Exception ex)
        {
            try
            {
                // Errors are grouped by call site plus exception type name, so the same exception
                // thrown from two places is counted separately.
                string key = (where ?? "?") + "|" + (ex == null ? "-" : ex.GetType().Name);
                long now = DateTime.UtcNow.Ticks;
                long total;
                long suppressed = 0;
                bool emit;
                string msg;
                // The dictionary is shared across threads, so lookup, counting and the emit
                // decision all happen under one lock.
                lock (v400ErrKeys)
                {
                    V400ErrKey ek;
                    if (!v400ErrKeys.TryGetValue(key, out ek))
                    {
                        // Distinct keys are capped at 256; every new shape past that cap is
                        // counted in a shared "other|*" slot, so the dictionary cannot grow
                        // without limit.
                        if (v400ErrKeys.Count >= 256)
                        {
                            key = "other|*";
                            // v4.2 M: real slot, never incremented-and-dropped.
                            if (!v400ErrKeys.TryGetValue(key, out ek))
                            {
                                ek = new V400ErrKey();
                                v400ErrKeys[key] = ek;
                            }
                        }
                        else
                        {
                            ek = new V400ErrKey();
                            v400ErrKeys[key] = ek;
                        }
                    }
                    total = ++ek.N;
                    // The first three occurrences of a key are always emitted; after that a line
                    // is emitted only when at least TimeSpan.TicksPerMinute has passed since the
                    // last emitted line for that key, and the calls in between are counted as
                    // suppressed.
                    emit = (total <= 3) || (now - ek.LastLogTicks >= TimeSpan.TicksPerMinute);
                    if (emit)
                    {
                        // The suppressed count is taken and reset together with the timestamp, so
                        // each emitted line reports exactly the calls skipped since the previous
                        // one.
                        suppressed = ek.Suppressed;
                        ek.Suppressed = 0;
                        ek.LastLogTicks = now;
                    }
                    else ek.Suppressed++;
                }
                if (!emit) return;
                // Occurrences one to three carry the full exception text with stack trace; later
                // ones carry only the type name and message to keep lines short.
                msg = (ex == null ? "(no exception)" : (total <= 3 ? ex.ToString() : ex.GetType().Name + " " + ex.Message));
                // Messages are cut to 4000 characters.
                if (msg.Length > 4000) msg = msg.Substring(0, 4000);
                V400Enqueue("ERROR " + where + " #" + total.ToString(CultureInfo.InvariantCulture)
                    + (suppressed > 0 ? " (" + suppressed.ToString(CultureInfo.InvariantCulture) + " suppressed)" : "")
                    + ": " + msg);
            }
            catch { /* error logging must never throw into the chart */ }
        }

        private void V400Note(string msg)
        {
            try
            {
                // Interlocked keeps the budget count exact when notes come from several threads.
                int n = Interlocked.Increment(ref v400Notes);
                // Only the 501st call writes the budget notice, because n equals 501 exactly once;
                // every later note is dropped without output.
                if (n > 500) { if (n == 501) V400Enqueue("note budget (500) reached: later notes are dropped; errors are still logged (rate-limited per key)"); return; }
                V400Enqueue(msg);
            }
            catch { }
        }

        // ---- v4.3 market context ----

        private static long V410CloseMinute(DateTime utc)
        {
            // Returns the ceiling of whole minutes since the Unix epoch, so each event is keyed to
            // the minute it closes into: 12:00:30 maps to the 12:01 minute, while exactly 12:01:00
            // stays at 12:01.
            long ticks = utc.Ticks - V412H2UnixEpochTicks; // 1970-01-01Z
            long floor = ticks / TimeSpan.TicksPerMinute;
            return (ticks % TimeSpan.TicksPerMinute == 0 ? floor : floor + 1);
        }

        private static DateTime V410Utc(DateTime t)
        {
            // Values that are not already marked UTC are converted with ToUniversalTime, which
            // treats Unspecified times as local time.
            return (t.Kind == DateTimeKind.Utc ? t : t.ToUniversalTime());
        }

        // v4.3: bid/ask/last tape listener for OFI-60s + burst groups.
        private void V410OnMarketData(NinjaTrader.Data.MarketDataEventArgs e)
        {
            try
            {
                // Only primary-series realtime data is processed; historical playback and other
                // series are ignored.
                if (e == null || this.BarsInProgress != 0 || this.State != NinjaTrader.NinjaScript.State.Realtime) return;
                DateTime tu = V410Utc(e.Time);
                long minute = V410CloseMinute(tu);
                if (e.MarketDataType == NinjaTrader.Data.MarketDataType.Bid || e.MarketDataType == NinjaTrader.Data.MarketDataType.Ask)
                {
                    double px = e.Price, sz = e.Volume;
                    // Non-positive prices and negative sizes are dropped before any state changes.
                    if (px <= 0 || sz < 0) return;
                    lock (v410Lock)
                    {
                        double cs = 0;
                        bool haveCs = false;
                        if (e.MarketDataType == NinjaTrader.Data.MarketDataType.Bid)
                        {
                            // best-quote size-change measure (order flow imbalance)
                            if (!double.IsNaN(v410Bp))
                            {
                                // Bid-side imbalance contribution: a bid at or above the previous
                                // best adds its new size, and a bid at or below the previous best
                                // removes the previous size; for example, 100 x 10 then 100 x 15
                                // gives 15 - 10 = 5, a rise to 100.25 x 8 gives +8, and a drop
                                // below 100 gives -10.
                                cs = (px >= v410Bp ? sz : 0) - (px <= v410Bp ? v410Bq : 0);
                                haveCs = true;
                            }
                            // The first bid only seeds the previous price and size, because no
                            // change can be measured without a previous quote.
                            v410Bp = px; v410Bq = sz;
                        }
                        else
                        {
                            if (!double.IsNaN(v410Ap))
                            {
                                // The ask side mirrors the bid with the signs flipped, so added
                                // ask size counts as selling pressure and removed ask size as
                                // buying pressure.
                                cs = -(px <= v410Ap ? sz : 0) + (px >= v410Ap ? v410Aq : 0);
                                haveCs = true;
                            }
                            v410Ap = px; v410Aq = sz;
                        }
                        // Both timestamps are updated even when no contribution is recorded, so
                        // they show quote activity, including the seeding quote.
                        v410Ofi60LastEvtTicks = tu.Ticks;
                        v410Ofi60LastRecvTicks = DateTime.UtcNow.Ticks;
                        if (!haveCs) return;
                        double oldOfi;
                        // TryGetValue yields 0 for a minute that has no entry yet, so the first
                        // contribution of each minute starts from zero.
                        v410OfiByMin.TryGetValue(minute, out oldOfi);
                        v410OfiByMin[minute] = oldOfi + cs;
                        int oldN;
                        v410OfiNByMin.TryGetValue(minute, out oldN);
                        v410OfiNByMin[minute] = oldN + 1;
                        // Each contribution is queued with its event time so it can be subtracted
                        // again once it is more than a minute old.
                        v410Ofi60.Enqueue(new KeyValuePair<long, double>(tu.Ticks, cs));
                        v410Ofi60Sum += cs;
                        // Trimming is based on the event's own time, not on the wall clock, so the
                        // window covers the minute before the latest quote even when data arrives
                        // late.
                        long trim = tu.Ticks - TimeSpan.TicksPerMinute;
                        while (v410Ofi60.Count > 0 && v410Ofi60.Peek().Key < trim) v410Ofi60Sum -= v410Ofi60.Dequeue().Value;
                    }
                    return;
                }
                if (e.MarketDataType != NinjaTrader.Data.MarketDataType.Last) return;
                if (e.Volume <= 0) return;
                {
                    // Trade side: quote rule first, then tick rule; same-side prints are grouped into bursts.
                    double px = e.Price, vol = e.Volume;
                    // Quote rule: a print at or above the ask is a buy (+1), one at or below the
                    // bid is a sell (-1), and anything in between stays unknown (0) for now.
                    int side = (e.Ask > 0 && px >= e.Ask) ? 1 : ((e.Bid > 0 && px <= e.Bid) ? -1 : 0);
                    lock (v410Lock)
                    {
                        // Tick rule fallback: an uptick is a buy and a downtick a sell, and an
                        // unchanged price keeps the last known side; the very first print with no
                        // quote side stays unknown.
                        if (side == 0) side = (double.IsNaN(v410LastPx) ? 0 : (px > v410LastPx ? 1 : (px < v410LastPx ? -1 : v410LastSide)));
                        v410LastPx = px;
                        if (side != 0) v410LastSide = side;
                        int oldP;
                        v410PrintsByMin.TryGetValue(minute, out oldP);
                        v410PrintsByMin[minute] = oldP + 1;
                        long nowTicks = tu.Ticks;
                        v410LastPrintTicks = nowTicks;
                        v410LastPrintRecvTicks = DateTime.UtcNow.Ticks;
                        // A print extends the open burst only when it has the same known side,
                        // arrives within 20000 ticks (2 ms) of the previous print and within
                        // 200000 ticks (20 ms) of the burst's first print.
                        bool sameGroup = v410GOpen
                            && side != 0 && side == v410GSide
                            && (nowTicks - v410GLast) <= 20000
                            && (nowTicks - v410GFirst) <= 200000;
                        if (sameGroup)
                        {
                            // The burst keeps its total volume, last price, print count, largest
                            // single print and price range.
                            v410GVol += vol; v410GP1 = px; v410GPrints++;
                            v410GLast = nowTicks;
                            if (vol > v410GLargest) v410GLargest = vol;
                            v410GLo = Math.Min(v410GLo, px); v410GHi = Math.Max(v410GHi, px);
                        }
                        else
                        {
                            // Any print that does not fit closes the current burst first; an
                            // unknown-side print starts no new burst.
                            V410CloseGroup();
                            if (side != 0)
                            {
                                v410GOpen = true; v410GSide = side; v410GFirst = v410GLast = nowTicks;
                                v410GP0 = v410GP1 = v410GLo = v410GHi = px; v410GVol = vol; v410GPrints = 1; v410GLargest = vol;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { V410CountError(1, ex); }
        }

        private void V410CloseGroup()
        {
            // Calling this with no open burst does nothing, so it can be called on every
            // non-matching print.
            if (!v410GOpen) return;
            v410GOpen = false;
            // Bursts with total volume below the minimum lot threshold are discarded without being
            // filed.
            if (v410GVol < V410BtMinLots) return;
            V410D10FileGroup();
        }

        private string V410OfiText()
        {
            return V410D10OfiText();
        }

        /// <summary>JSON string escaping for level codes and edge tags.</summary>
        private static string V410Esc(string s)
        {
            return V410EscCore(s);
        }

        private string V410BuildContextJson(AKTradeCoreContextSnapshot x, BarOfSnapshot snap, UnifiedMarketContext c, V238ResearchFeatureSnapshot f)
        {
            // Returns null when there is no snapshot or its timestamp is not positive.
            if (x == null || x.SourceUtcNs <= 0) return null;
            // Nanoseconds divided by 60e9 give the floor of the minute, unlike V410CloseMinute,
            // which rounds up.
            long minute = x.SourceUtcNs / 60000000000L;
            bool live = (this.State == NinjaTrader.NinjaScript.State.Realtime);
            // The builder starts with a preset capacity, and the live flag reflects the realtime
            // state at the moment of the call.
            System.Text.StringBuilder ctxSb = new System.Text.StringBuilder(V410MboOrdCap);
            ctxSb.Append("{\"v\":3,\"stage\":\"D\",\"live\":").Append(live ? "true" : "false");
            V410Ctx h = V410NewCtx(ctxSb, x, snap, c, f, minute, live);
            // Publishing reads the shared market-data state, so it runs under the same lock as the
            // listener.
            lock (v410Lock)
            {
                V410D10PublishLocked(h, minute, live);
            }
            V410AppendTouchAndStruct(h);
            return V410FinishContextJson(h);
        }

        /// <summary>v4.4 B: once-per-minute touch state. A touch counts when price comes
        /// within one tick after having been at least five ticks away; counts reset per trading day.</summary>
        private string V410TouchJson(AKTradeCoreContextSnapshot x, long minute)
        {
            // The whole calculation runs under v410Lock because it shares the touch dictionary and
            // the per-minute cache with other code.
            lock (v410Lock)
            {
                string cached;
                // Each minute is computed once; later calls for the same minute return the cached
                // JSON, and a minute older than the last one computed, with no cache entry, yields
                // null.
                if (v410TouchJsonByMin.TryGetValue(minute, out cached)) return cached;
                if (minute <= v410TouchLastMin) return null;
                v410TouchLastMin = minute;
                string day = x.TradingDay ?? x.SessionKey ?? "";
                // A new trading day, or session key when the day is missing, clears all touch
                // state, so counts start again each day.
                if (day != v410TouchDay) { v410Touch.Clear(); v410TouchDay = day; }
                double tick = (x.TickSizeValue > 0 ? x.TickSizeValue : (TickSize > 0 ? TickSize : V354PersistenceWeight));
                double lo = x.Low, hi = x.High;
                if (double.IsNaN(lo) || double.IsNaN(hi) || hi <= 0)
                    return null;
                // The tolerance is slightly over one tick and the re-arm distance slightly under
                // five ticks, so floating-point noise at exactly one or five ticks still counts.
                double tol = tick * 1.0001, rearm = tick * 4.999;
                var started = new List<string>();
                Func<string, double, int> step = (string key, double p) =>
                {
                    if (double.IsNaN(p) || p <= 0) return -1;
                    V410Touch t;
                    if (!v410Touch.TryGetValue(key, out t)) { t = new V410Touch(); v410Touch[key] = t; }
                    // Distance is 0 when the level lies within the minute's range widened by the
                    // tolerance, otherwise the gap to the nearer of low or high; with a 0.25 tick,
                    // a level at 100.00 and a range of 100.50 to 101.00, d is 0.50, which is two
                    // ticks, too close to re-arm.
                    double d = (p >= lo - tol && p <= hi + tol) ? 0 : Math.Min(Math.Abs(lo - p), Math.Abs(hi - p));
                    int fire = 0;
                    // A new tracker starts unarmed, so a level only counts once price has first
                    // been at least five ticks away; with the same level, a range starting at
                    // 101.25 gives d 1.25, which arms it, and a later range reaching down to
                    // 100.10 gives d 0, so the count becomes 1.
                    if (!t.Open)
                    {
                        if (d >= rearm) t.Armed = true;
                        if (t.Armed && d == 0) { t.N++; t.Open = true; t.Armed = false; fire = 1; }
                    }
                    else if (d >= rearm) { t.Open = false; t.Armed = true; }
                    return fire;
                };
                if (x.Levels != null)
                    foreach (var lv in x.Levels)
                    {
                        if (lv == null || string.IsNullOrEmpty(lv.Code)) continue;
                        // Levels whose timeframe is BAR are skipped.
                        if (lv.Timeframe == "BAR") continue;
                        // At most 40 started touches are listed per minute, but touches beyond
                        // that cap still raise their counts.
                        if (step("L:" + lv.Code, lv.Price) == 1 && started.Count < 40)
                            started.Add("{\"code\":\"" + V410Esc(lv.Code) + "\",\"p\":" + lv.Price.ToString("0.0#", CultureInfo.InvariantCulture) + ",\"n\":" + v410Touch["L:" + lv.Code].N.ToString(CultureInfo.InvariantCulture) + "}");
                    }
                // edge level
                int ef = -1;
                int en = 0;
                // The edge level is tracked only when a real edge tag and a positive price are
                // present; otherwise ef stays -1 and the JSON writes null for edge.
                if (!string.IsNullOrEmpty(x.EdgeTag) && x.EdgeTag != "NO_EDGE" && !double.IsNaN(x.EdgePrice) && x.EdgePrice > 0)
                {
                    ef = step("E:" + x.EdgeTag, x.EdgePrice);
                    en = v410Touch["E:" + x.EdgeTag].N;
                }
                var sb = "{\"rule\":\"1tick_after_5ticks_away_per_day\",\"edge\":"
                    + (ef < 0 ? "null" : ("{\"tag\":\"" + V410Esc(x.EdgeTag) + "\",\"n\":" + en.ToString(CultureInfo.InvariantCulture)
                        + ",\"first\":" + (ef == 1 && en == 1 ? "true" : "false")
                        + ",\"touch_started\":" + (ef == 1 ? "true" : "false") + "}")) +
                    ",\"started\":[" + string.Join(",", started) + "]}";
                v410TouchJsonByMin[minute] = sb;
                // Once more than 400 minutes are cached, entries more than 300 minutes older than
                // the current minute are removed.
                if (v410TouchJsonByMin.Count > 400)
                    foreach (long k in v410TouchJsonByMin.Keys.Where(k => k < minute - 300).ToList()) v410TouchJsonByMin.Remove(k);
                return sb;
            }
        }

        /// <summary>
        /// NaN and infinity become JSON null; other values keep one to two decimals, so 3 gives
        /// "3.0" and 4512.256 gives "4512.26".
        /// </summary>
        private static string V410N(double v) { return (double.IsNaN(v) || double.IsInfinity(v)) ? "null" : v.ToString("0.0#", CultureInfo.InvariantCulture); }

        private TimeZoneInfo V410Tz(ref TimeZoneInfo cache, string id)
        {
            // A found zone is cached through the ref argument, so later calls skip the lookup.
            if (cache != null) return cache;
            // Ids already known to fail return null without another lookup.
            if (V410TzKnownBad(id)) return null;
            try { cache = TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (Exception ex) { cache = null; V410TzFailed(id, ex); }
            return cache;
        }

    }
}
