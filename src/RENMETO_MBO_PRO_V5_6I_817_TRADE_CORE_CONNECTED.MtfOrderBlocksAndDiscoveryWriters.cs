/*
 * Tracks higher-timeframe order-block zones bar by bar on the primary series and writes research
 * CSV files. On each primary bar, V322ObUpdateOnPrimary walks every zone that is not yet broken.
 * It records how far price has moved away, arms the zone, and marks it broken on a wick or close
 * violation. Otherwise it counts touches and labels each touch as a rejection, a first touch or a
 * mitigation, then draws and logs the result. V322ObLog writes rows only after V322ObOpenLog has
 * created the writer. The discovery writers are opened in V324DataLoaded, filled by
 * V324TryWriteDiscoveryForCurrentBar for a lagged anchor bar, and closed by V324Terminate.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using System.IO;
using System.Globalization;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // ============================================================
        // AK_GC MERGED V322 MTF OB MODULE
        // Supplemental OB state machine over 5m/15m/1H/4H zones.
        // ============================================================
        
        private void V322ObTrimZones(string tfName, int side)
        {
            // A setting of 0 or less still keeps one zone, because the value is floored at 1.
            int keep = Math.Max(1, V322ObShowLastXZonesPerSideTf);
            // Collects the live zones of one timeframe and side, newest first, so the kept ones
            // are the most recent.
            var active = v322ObZones
                .Where(x => x != null && !x.Broken && x.Tf == tfName && x.Side == side)
                .OrderByDescending(x => x.CreatedTime)
                .ToList();
            // Extra zones are only flagged Broken, not removed. With keep 3 and 5 live zones, the
            // two oldest are flagged and then skipped by the update loop and by drawing.
            for (int i = keep; i < active.Count; i++) active[i].Broken = true;
        }
        private bool V322ObViolationIsWick()
        {
            // A null or empty setting counts as wick mode.
            string v = V322ObViolationCheck;
            if (string.IsNullOrEmpty(v)) return true;
            v = v.Trim();
            // The match ignores case and surrounding spaces. Any other text, such as "Close",
            // selects close-based violation.
            return v.Equals("Wick", StringComparison.OrdinalIgnoreCase) || v.Equals("Wicks", StringComparison.OrdinalIgnoreCase) || v.Equals("W", StringComparison.OrdinalIgnoreCase);
        }
        private void V322ObUpdateOnPrimary()
        {
            if (!V322ObEnableModule || BarsInProgress != 0) return;
            // Waits until enough primary bars exist: swing length 5 needs at least 15, or more if
            // V410DROP_DIAG is larger. The TickSize check keeps the tick divisions below from
            // dividing by zero.
            if (CurrentBar < Math.Max(V410DROP_DIAG, V322ObSwingLength * 3) || TickSize <= 0) return;

            // Runs from the last index to the first. Nothing is removed inside the loop; the
            // cleanup below runs after it.
            for (int zi = v322ObZones.Count - 1; zi >= 0; zi--)
            {
                var z = v322ObZones[zi];
                if (z == null || z.Broken || !V322ObTfRenderEnabled(z.Tf)) continue;
                double c = Close[0], h = High[0], l = Low[0], o = Open[0];
                // Distance in ticks by which the close sits outside the zone, and 0 inside it.
                // Example: Top 100, close 100.5, tick 0.25 gives 2 ticks.
                double trigger = c > z.Top ? (c - z.Top) / TickSize : (c < z.Bottom ? (z.Bottom - c) / TickSize : 0.0);
                // Keeps the largest distance seen so far; this value never decreases.
                if (trigger > z.MaxDistanceTicks) z.MaxDistanceTicks = trigger;
                // Arming is one-way. When arm distance is not required, a zone arms on its first
                // processed bar; otherwise it waits until MaxDistanceTicks reaches the setting.
                if (!z.Armed && (!V322ObRequireArmDistance || z.MaxDistanceTicks >= V322ObArmDistanceTicks)) z.Armed = true;

                // A long zone (Side > 0) breaks when the low (wick mode) or the close goes below
                // Bottom, and a short zone when the high or close goes above Top. This check runs
                // before touch detection, so a breaking bar is never counted as a touch.
                bool violated = z.Side > 0 ? (V322ObViolationIsWick() ? l < z.Bottom : c < z.Bottom) : (V322ObViolationIsWick() ? h > z.Top : c > z.Top);
                if (violated)
                {
                    z.Broken = true;
                    z.BrokenPrimaryBar = CurrentBar;
                    z.BrokenTime = Time[0];
                    z.State = z.Side > 0 ? "BROKEN_DOWN" : "BROKEN_UP";
                    // When the setting is null, the log shows "Wick", which matches the default
                    // chosen by V322ObViolationIsWick.
                    V322ObLog("BROKEN", z, "VIOLATION=" + (V322ObViolationCheck ?? "Wick"));
                    continue;
                }

                // A touch needs an armed zone and a bar range that overlaps the zone widened by
                // the tolerance. Example: Bottom 100, tolerance 2, tick 0.25 means the high must
                // reach 99.5.
                bool touched = z.Armed && h >= z.Bottom - V322ObTouchToleranceTicks * TickSize && l <= z.Top + V322ObTouchToleranceTicks * TickSize;
                // Untouched zones are still redrawn, so their rectangle stretches to the current
                // bar.
                if (!touched) { V322ObDrawZone(z); continue; }

                z.Touches++;
                z.LastTouchPrimaryBar = CurrentBar;
                // A negative FirstTouchPrimaryBar is read as never touched, so the first touch bar
                // and time are stored once.
                if (z.FirstTouchPrimaryBar < 0) { z.FirstTouchPrimaryBar = CurrentBar; z.FirstTouchTime = Time[0]; }

                // With first-touch-only mode off, any touch can qualify. With it on, only the bar
                // that set FirstTouchPrimaryBar can.
                bool firstOk = !V322ObFirstTouchOnly || z.FirstTouchPrimaryBar == CurrentBar;
                // Long zones need a bullish bar (close above open) and short zones a bearish one.
                // A doji fails both.
                bool closeOk = z.Side > 0 ? c > o : c < o;
                // The close must end on the rejection side of the zone midpoint: at or above Mid
                // for longs, at or below it for shorts.
                bool midOk = z.Side > 0 ? c >= z.Mid : c <= z.Mid;
                bool strengthOk = z.StrengthRatio >= V322ObMinStrengthRatio;
                // All four conditions must hold before a touch is labelled a rejection and gets a
                // marker.
                if (firstOk && closeOk && midOk && strengthOk)
                {
                    z.State = z.Side > 0 ? "REJECT_UP" : "REJECT_DOWN";
                    V322ObDrawZone(z);
                    V322ObDrawMarker(z);
                    V322ObLog("REJECT", z, "FIRST_TOUCH=" + (z.FirstTouchPrimaryBar == CurrentBar));
                }
                else
                {
                    // A failed rejection on the first touch bar is labelled FIRST_TOUCH; later
                    // touches are labelled MITIGATION.
                    z.State = z.FirstTouchPrimaryBar == CurrentBar ? "FIRST_TOUCH" : "MITIGATION";
                    V322ObDrawZone(z);
                    V322ObLog("TOUCH", z, "NO_REJECT");
                }
            }

            // Cleanup runs only once the list passes 1600 entries. It drops nulls and zones
            // created more than 10000 primary bars ago; zones with a negative CreatedPrimaryBar
            // are kept.
            if (v322ObZones.Count > 1600)
                v322ObZones.RemoveAll(x => x == null || (x.CreatedPrimaryBar >= 0 && CurrentBar - x.CreatedPrimaryBar > 10000));
        }
        /// <summary>
        /// Timeframe names outside the four listed ones always count as enabled.
        /// </summary>
        private bool V322ObTfRenderEnabled(string tfName)
        {
            if (tfName == "5m") return V322ObRender5mZones;
            if (tfName == "15m") return V322ObRender15mZones;
            if (tfName == "1h") return V322ObRender60mZones;
            if (tfName == "4h") return V322ObRender240mZones;
            return true;
        }
        private void V322ObDrawZone(V322ObZone z)
        {
            // Skips zones without a primary creation bar, since the rectangle's left edge is
            // measured from that bar.
            if (!V322ObShowZones || z == null || z.CreatedPrimaryBar < 0 || CurrentBar < 0) return;
            // The rectangle spans from the creation bar to the current bar. Zones created on a
            // later bar index are clamped to zero bars ago.
            int startAgo = Math.Max(0, CurrentBar - z.CreatedPrimaryBar);
            int endAgo = 0;
            Brush fill = (z.Side > 0 ? Brushes.Teal : Brushes.IndianRed);
            string tag = "AK_V322_OB_" + z.Id;

            // The tag is fixed per zone id, so each redraw updates one rectangle instead of adding
            // another. Opacity is the smaller of V322ObZoneOpacity and V252TimeAnchorMaxAgeBars,
            // floored at 0.
            Draw.Rectangle(this, tag, false, startAgo, z.Top, endAgo, z.Bottom, fill, fill, Math.Max(0, Math.Min(V252TimeAnchorMaxAgeBars, V322ObZoneOpacity)));
        }
        private void V322ObDrawMarker(V322ObZone z)
        {
            if (!V322ObShowEntryMarkers || z == null) return;
            // The key ties a marker to a zone, bar and side, so a zone gets at most one marker per
            // bar.
            string key = z.Id + "|" + CurrentBar + "|" + z.Side;
            // The set is cleared after 20000 keys to limit memory; keys seen before the clear can
            // then be added again.
            if (v322ObMarkerKeys.Count > 20000) v322ObMarkerKeys.Clear();
            if (!v322ObMarkerKeys.Add(key)) return;

            // Long markers sit 4 ticks under the low and short markers 4 ticks above the high.
            double y = z.Side > 0 ? Low[0] - 4 * TickSize : High[0] + 4 * TickSize;
            // Any timeframe other than 5m, 15m or 1h gets the "4H" label, for example "OB15-L" or
            // "OB4H-S".
            string label = "OB" + (z.Tf == "5m" ? "5" : z.Tf == "15m" ? "15" : z.Tf == "1h" ? "1H" : "4H") + (z.Side > 0 ? "-L" : "-S");
            Brush b = z.Side > 0 ? Brushes.LimeGreen : Brushes.OrangeRed;
            if (z.Side > 0) Draw.TriangleUp(this, key + "_TRI", false, 0, y, b);
            else Draw.TriangleDown(this, key + "_TRI", false, 0, y, b);
            // The text sits 3 ticks beyond the triangle, away from the bar. For a long zone that
            // is 7 ticks below the low.
            Draw.Text(this, key + "_TXT", false, label, 0, y + (z.Side > 0 ? -3 : 3) * TickSize, 0, Brushes.White, new SimpleFont("Arial", 9), TextAlignment.Center, b, Brushes.Black, 65);
        }
        private void V322ObOpenLog()
        {
            try
            {
                // Files go to a folder under the NinjaTrader user data directory, which is created
                // if it is missing.
                string dir = System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "AK_GC_OB_RESEARCH");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string path = System.IO.Path.Combine(dir, "AK_GC_V322_MERGED_MTF_VOL_OB_" + v322ObRunId + ".csv");
                // Opens in overwrite mode, so a repeated run id replaces the earlier file.
                v322ObLogWriter = new StreamWriter(path, false);
                v322ObLogWriter.WriteLine("Time,PrimaryBar,Event,ZoneId,TF,Side,Top,Bottom,Mid,State,Touches,CreatedTime,CreatedPrimaryBar,BullStrength,BearStrength,StrengthRatio,SourceVolume,MaxDistanceTicks,StopTicks,TargetTicks,Policy");
                v322ObLogWriter.Flush();
            }
            catch { v322ObLogWriter = null; }
        }
        private void V322ObLog(string ev, V322ObZone z, string policy)
        {
            // Does nothing until V322ObOpenLog has succeeded.
            if (v322ObLogWriter == null || z == null) return;
            try
            {
                // The column order must match the header written in V322ObOpenLog. Stop and target
                // are the configured tick settings, the same on every row.
                v322ObLogWriter.WriteLine(string.Join(",",
                    Time[0].ToString("yyyy-MM-dd HH:mm:ss"),
                    CurrentBar.ToString(),
                    V322ObCsv(ev),
                    V322ObCsv(z.Id),
                    V322ObCsv(z.Tf),
                    z.Side.ToString(),
                    V322ObF(z.Top), V322ObF(z.Bottom), V322ObF(z.Mid),
                    V322ObCsv(z.State),
                    z.Touches.ToString(),
                    z.CreatedTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    z.CreatedPrimaryBar.ToString(),
                    V322ObF(z.BullStrength), V322ObF(z.BearStrength), V322ObF(z.StrengthRatio), V322ObF(z.SourceVolume),
                    V322ObF(z.MaxDistanceTicks),
                    V322ObOutcomeStopTicks.ToString(), V322ObOutcomeTargetTicks.ToString(), V322ObCsv(policy)));
                // Each row is flushed at once so the file can be read while the chart runs. Write
                // errors are swallowed and do not stop bar processing.
                v322ObLogWriter.Flush();
            }
            catch { }
        }
        /// <summary>
        /// Invariant culture with up to four decimals, so 1.23456 becomes "1.2346". NaN and
        /// infinities are written as "NaN".
        /// </summary>
        private string V322ObF(double v) { return double.IsNaN(v) || double.IsInfinity(v) ? "NaN" : v.ToString("0.####", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Fields that contain a comma or a quote are wrapped in quotes with inner quotes doubled,
        /// so a"b becomes "a""b". Null becomes an empty field.
        /// </summary>
        private string V322ObCsv(string s) { if (s == null) return ""; if (s.IndexOf(',') >= 0 || s.IndexOf('"') >= 0) return "\"" + s.Replace("\"", "\"\"") + "\""; return s; }
        /// <summary>
        /// Maps positive to LONG, negative to SHORT and zero to NEUTRAL.
        /// </summary>
        private string V322ObSideText(int side) { return side > 0 ? "LONG" : (side < 0 ? "SHORT" : "NEUTRAL"); }

        // ------------------------
        // AK_GC MERGED V322 MTF OB INPUTS
        // ------------------------
        [NinjaScriptProperty, Display(Name="V322 OB Enable Module", Order=1, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public bool V322ObEnableModule { get; set; }
        /// <summary>
        /// Range bounds the value in the property editor, and Browsable(false) keeps these inputs
        /// out of the property grid.
        /// </summary>
        [NinjaScriptProperty, Range(2, 30), Display(Name="V322 OB Swing Length", Order=2, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public int V322ObSwingLength { get; set; }
        [NinjaScriptProperty, Range(1, 10), Display(Name="V322 OB Show Last X Zones/TF/Side", Order=3, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public int V322ObShowLastXZonesPerSideTf { get; set; }
        [NinjaScriptProperty, Display(Name="V322 OB Violation Check (Wick/Close)", Order=4, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public string V322ObViolationCheck { get; set; }
        [NinjaScriptProperty, Display(Name="V322 OB Hide Overlap", Order=5, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public bool V322ObHideOverlap { get; set; }
        [NinjaScriptProperty, Display(Name="V322 OB Show Zones", Order=6, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public bool V322ObShowZones { get; set; }
        [NinjaScriptProperty, Display(Name="V322 OB Show Entry Markers", Order=7, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public bool V322ObShowEntryMarkers { get; set; }
        [NinjaScriptProperty, Display(Name="V322 OB First Touch Only", Order=8, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public bool V322ObFirstTouchOnly { get; set; }
        [NinjaScriptProperty, Display(Name="V322 OB Require Arm Distance", Order=9, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public bool V322ObRequireArmDistance { get; set; }
        [NinjaScriptProperty, Range(1, 80), Display(Name="V322 OB Arm Distance Ticks", Order=10, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public int V322ObArmDistanceTicks { get; set; }
        [NinjaScriptProperty, Range(0, 10), Display(Name="V322 OB Touch Tolerance Ticks", Order=11, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public int V322ObTouchToleranceTicks { get; set; }
        [NinjaScriptProperty, Range(0.10, 10.0), Display(Name="V322 OB Min Strength Ratio", Order=12, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public double V322ObMinStrengthRatio { get; set; }
        [NinjaScriptProperty, Range(0, 1000000), Display(Name="V322 OB Min Source Volume", Order=13, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public double V322ObMinSourceVolume { get; set; }
        [NinjaScriptProperty, Display(Name="V322 OB Render 5m Zones", Order=14, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public bool V322ObRender5mZones { get; set; }
        [NinjaScriptProperty, Display(Name="V322 OB Render 15m Zones", Order=15, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public bool V322ObRender15mZones { get; set; }
        [NinjaScriptProperty, Display(Name="V322 OB Render 1h Zones", Order=16, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public bool V322ObRender60mZones { get; set; }
        [NinjaScriptProperty, Display(Name="V322 OB Render 4h Zones", Order=17, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public bool V322ObRender240mZones { get; set; }
        [NinjaScriptProperty, Display(Name="V322 OB Enable CSV Log", Order=18, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public bool V322ObEnableCsvLog { get; set; }
        /// <summary>
        /// Here the stop and target settings are only copied into the StopTicks and TargetTicks
        /// columns of each OB log row.
        /// </summary>
        [NinjaScriptProperty, Range(5, 120), Display(Name="V322 OB Outcome Stop Ticks", Order=19, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public int V322ObOutcomeStopTicks { get; set; }
        [NinjaScriptProperty, Range(10, 240), Display(Name="V322 OB Outcome Target Ticks", Order=20, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public int V322ObOutcomeTargetTicks { get; set; }
        /// <summary>
        /// The opacity actually drawn is also capped by V252TimeAnchorMaxAgeBars in V322ObDrawZone.
        /// </summary>
        [NinjaScriptProperty, Range(0, 80), Display(Name="V322 OB Zone Opacity", Order=21, GroupName="29 V322 Merged MTF OB"), Browsable(false)]
        public int V322ObZoneOpacity { get; set; }

        // ------------------------
        // V324 COMPLETE SETUP INSIGHT LAYER (observe-only; CSV only)
        // Setup candidates, movement seeds, OB confluence rows
        // and the setup registry are logged under AK_GC_V345_EVIDENCE_FREQUENCY_PRO.
        // ------------------------

        [NinjaScriptProperty, Display(Name="V324 Enable Complete Discovery", Order=1, GroupName="78 V327 Evidence Frequency Pro"), Browsable(false)]
        public bool V324EnableCompleteDiscovery { get; set; }
        /// <summary>
        /// The discovery anchor lags the current bar by the larger of 60 and this value.
        /// </summary>
        [NinjaScriptProperty, Range(5, 200), Display(Name="V324 Discovery Horizon Bars", Order=2, GroupName="78 V327 Evidence Frequency Pro"), Browsable(false)]
        public int V324DiscoveryHorizonBars { get; set; }
        [NinjaScriptProperty, Display(Name="V324 Write Known Setup Candidates", Order=3, GroupName="78 V327 Evidence Frequency Pro"), Browsable(false)]
        public bool V324WriteKnownSetupCandidates { get; set; }
        [NinjaScriptProperty, Display(Name="V324 Write Movement Seeds", Order=4, GroupName="78 V327 Evidence Frequency Pro"), Browsable(false)]
        public bool V324WriteMovementSeeds { get; set; }
        [NinjaScriptProperty, Display(Name="V324 Write OB Confluence Rows", Order=5, GroupName="78 V327 Evidence Frequency Pro"), Browsable(false)]
        public bool V324WriteObConfluenceRows { get; set; }

        /// <summary>
        /// Clears dedup state even when discovery is off, then names the run and opens the four CSV
        /// files.
        /// </summary>
        private void V324DataLoaded()
        {
            v324LastDiscoveryLoggedBar = -1;
            v324CandidateDedup.Clear();
            if (!V324EnableCompleteDiscovery) return;
            // The run id is the master instrument name plus a local yyyyMMdd_HHmmss stamp, or just
            // the stamp when there is no instrument.
            v324RunId = (Instrument == null ? DateTime.Now.ToString("yyyyMMdd_HHmmss") : Instrument.MasterInstrument.Name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            V324OpenWriters();
            V324WriteRegistryRows();
        }

        /// <summary>
        /// Closes all four discovery writers. Calling it again does nothing, because each field is
        /// nulled.
        /// </summary>
        private void V324Terminate()
        {
            V324CloseWriter(ref v324SetupCandidateWriter);
            V324CloseWriter(ref v324MovementSeedWriter);
            V324CloseWriter(ref v324ObConfluenceWriter);
            V324CloseWriter(ref v324RegistryWriter);
        }

        /// <summary>
        /// Takes the writer by ref so the caller's field itself is set to null. Flush and close
        /// errors are ignored, and the field is nulled either way.
        /// </summary>
        private void V324CloseWriter(ref StreamWriter w)
        {
            if (w == null) return;
            try { w.Flush(); w.Close(); } catch { }
            w = null;
        }

        /// <summary>
        /// Each file gets its header, written in overwrite mode, and is flushed at once.
        /// </summary>
        private void V324OpenWriters()
        {
            try
            {
                string dir = System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "AK_GC_V345_EVIDENCE_FREQUENCY_PRO");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                v324SetupCandidateWriter = new StreamWriter(System.IO.Path.Combine(dir, "AK_GC_V327_ALL_SETUP_CANDIDATES_" + v324RunId + ".csv"), false);
                v324SetupCandidateWriter.WriteLine("SchemaVersion,RunId,Time,TradingDay,BarIndex,SetupId,Family,Label,Tier,Side,EntryModel,EntryPrice,PreferredSL,PreferredTP,Score,Session,Regime,EdgeFamily,EdgeTag,EdgeState,EdgeDistanceTicks,HTF15Side,FlowSide,EventDNA,ObSameId,ObSameTF,ObSameDistance,ObSameState,ObSameFirstTouch,ObOppId,ObOppTF,ObOppDistance,Reason,Outcome25_50,Outcome30_60,Outcome40_80,MFE120,MAE120,Policy");
                v324MovementSeedWriter = new StreamWriter(System.IO.Path.Combine(dir, "AK_GC_V327_MOVEMENT_FIRST_SEEDS_" + v324RunId + ".csv"), false);
                v324MovementSeedWriter.WriteLine("SchemaVersion,RunId,Time,TradingDay,BarIndex,MoveSide,MFE120,MAE120,CleanMove,Session,Regime,EdgeFamily,EdgeTag,EdgeState,EdgeDistanceTicks,HTF15Side,FlowSide,EventDNA,ObSameId,ObSameTF,ObSameDistance,ObOppId,ObOppTF,ObOppDistance,MoveClass,Policy");
                v324ObConfluenceWriter = new StreamWriter(System.IO.Path.Combine(dir, "AK_GC_V327_OB_CONFLUENCE_MATRIX_" + v324RunId + ".csv"), false);
                v324ObConfluenceWriter.WriteLine("SchemaVersion,RunId,Time,TradingDay,BarIndex,Side,OBId,OBTF,OBSide,Relation,DistanceTicks,Top,Bottom,StrengthRatio,FirstTouch,Session,EdgeFamily,EdgeTag,EdgeDistanceTicks,EventDNA,Outcome30_60,Outcome40_80,Policy");
                v324RegistryWriter = new StreamWriter(System.IO.Path.Combine(dir, "AK_GC_V327_SETUP_REGISTRY_" + v324RunId + ".csv"), false);
                v324RegistryWriter.WriteLine("SetupId,Family,DisplayLabel,SideMode,CurrentTier,ChartDefault,KnownWR,KnownSample,PreferredSLTP,Status,Notes");
                v324SetupCandidateWriter.Flush(); v324MovementSeedWriter.Flush(); v324ObConfluenceWriter.Flush(); v324RegistryWriter.Flush();
            }
            catch { V324Terminate(); }
        }

        /// <summary>
        /// Writes discovery rows for one past anchor bar, so the later bars after it are already on
        /// the chart.
        /// </summary>
        private void V324TryWriteDiscoveryForCurrentBar()
        {
            if (!V324EnableCompleteDiscovery || BarsInProgress != 0) return;
            // Needs at least the larger of BarsRequiredToPlot and horizon plus 10 bars.
            if (CurrentBar < Math.Max(BarsRequiredToPlot, V324DiscoveryHorizonBars + 10)) return;
            // Nothing is written unless at least one research or log mode is on.
            if (!EnableResearchMode && !V127ResearchMode && !V127LogMode && !EnableV75ResearchLog) return;

            // A horizon of 30 anchors 60 bars back; a horizon of 120 anchors 120 bars back.
            int anchorBar = CurrentBar - Math.Max(60, V324DiscoveryHorizonBars);
            // The same anchor is never written twice in a row.
            if (anchorBar < BarsRequiredToPlot || anchorBar == v324LastDiscoveryLoggedBar) return;
            BarOfSnapshot s = V301GetSnapshot(anchorBar);
            // Falls back to a snapshot built from primary bars when no stored one exists.
            if (s == null) s = V202BuildPrimaryFallbackSnapshot(anchorBar);
            if (s == null) return;
            // Stores a newly obtained snapshot so later lookups for that bar find it.
            if (snapshots != null && !snapshots.ContainsKey(anchorBar)) snapshots[anchorBar] = s;

            // The context is set from the anchor snapshot first. The features and bar state are
            // then captured for that bar and passed to every writer below.
            UpdateUnifiedCoreContextFromSnapshot(s);
            V1ZApplyRecoveredEdgeToContext(s);
            V238ResearchFeatureSnapshot f = V238GetOrCaptureFeatureSnapshot(s.BarIndex, 0);
            V216QBarState q = V216QCaptureBarState(s);

            if (V324WriteMovementSeeds) V324WriteMovementSeedsForBar(s, f, q);
            if (V324WriteKnownSetupCandidates) V324WriteKnownSetupCandidatesForBar(s, f, q);
            if (V324WriteObConfluenceRows) V324WriteObRowsForBar(s, f, q);
            // The anchor is marked as logged even when all three row types are switched off.
            v324LastDiscoveryLoggedBar = anchorBar;
        }
    }
}
