/*
 * Groups trade prints into parent bursts, turns those reaching the lot minimum into big-trade
 * visuals, draws them, and labels one smart trade per bar. A print joins the open parent while
 * side and bar match and it follows the last print within the parent window; otherwise that parent
 * is closed. Live visuals go to a list capped at 5000 and historical ones to a per-bar map.
 * Historical ticks take their side from a tick rule, and unknown-side prints are pooled until a
 * side is known. v358BigTradeLock guards the visual stores; v364BigTradeAuditLock guards the print
 * ring and queued audit rows, which are written to CSV outside the lock.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V358 raw / smart big trade store and render
        // Display mode: 0 off, 1 raw, 2 smart, 3 raw + smart.
        private bool V358RawBigTradeEnabled() { return CustomerBigTradeDisplayMode == 1 || CustomerBigTradeDisplayMode == 3; }
        /// <summary>
        /// Modes 2 and 3 enable smart trades.
        /// </summary>
        private bool V358SmartBigTradeEnabled() { return CustomerBigTradeDisplayMode >= 2; }

        private void V358RecordRawBigTradePrint(double price, int side, double volume, DateTime time)
        {
            // Prints lacking a side, a positive price or volume, or a tick size are ignored.
            if (price <= 0 || side == 0 || volume <= 0 || TickSize <= 0) return;
            int tick = PriceToTickIndex(price);
            V363ParentState p = v363LiveParent;
            // A print continues the live parent only on the same side and CurrentBar, no earlier
            // than its last print and at most the window later (never under 50 ms). With a 200 ms
            // window, prints at 0, 150 and 300 ms form one parent, and a print at 520 ms starts a
            // new one.
            bool sameParent = p != null && p.Side == side && p.Bar == CurrentBar
                && (time - p.LastTime).TotalMilliseconds >= 0
                && (time - p.LastTime).TotalMilliseconds <= Math.Max(50, CustomerBigTradeParentWindowMs);
            if (!sameParent)
            {
                // The previous parent is closed before being replaced; one below the lot minimum
                // yields no visual and is dropped.
                V358CloseParent(p, false);
                // The new parent starts with only the print's tick, price and time; its volume and
                // count come from V358AddToParent below.
                p = V358NewParent(CurrentBar, side, tick, price, time);
                v363LiveParent = p;
            }
            V358AddToParent(p, tick, price, volume, time);
        }

        private V363ParentState V358NewParent(int bar, int side, int tick, double price, DateTime time)
        {
            V363ParentState p = new V363ParentState();
            p.Side = side; p.Bar = bar; p.FirstTick = tick; p.LastTick = tick; p.MinTick = tick; p.MaxTick = tick;
            p.StartTime = time; p.LastTime = time; p.FirstPrice = price; p.LastPrice = price;
            return p;
        }

        private void V358AddToParent(V363ParentState p, int tick, double price, double volume, DateTime time)
        {
            p.Volume += volume;
            p.PrintCount++;
            if (CustomerBigTradeShowChildPrints)
            {
                // Per-tick child lots are kept only when child prints are shown; TryGetValue
                // leaves lots at 0 for a new tick, so the first print just sets it.
                if (p.ChildLotsByTick == null) p.ChildLotsByTick = new Dictionary<int, double>();
                double lots;
                p.ChildLotsByTick.TryGetValue(tick, out lots);
                p.ChildLotsByTick[tick] = lots + volume;
            }
            p.LastTick = tick;
            p.MinTick = Math.Min(p.MinTick, tick);
            p.MaxTick = Math.Max(p.MaxTick, tick);
            p.LastTime = time;
            p.LastPrice = price;
        }

        // Turns a completed parent burst into a visual when it reaches the minimum lots.
        private V358BigTradeVisual V358CloseParent(V363ParentState p, bool historical)
        {
            // The lot minimum is at least 1; smaller parents return null and leave no visual.
            if (p == null || p.Volume < Math.Max(1, BigTradeMinVolume)) return null;
            V358BigTradeVisual v = new V358BigTradeVisual();
            lock (v358BigTradeLock)
            {
                // Serials are taken under the lock, so each visual gets a unique, increasing
                // number that also makes its tag unique.
                v.Serial = v358NextBigTradeSerial++;
                v.Bar = p.Bar; v.Side = p.Side; v.AggressorSide = p.Side; v.Time = p.StartTime; v.LastUpdate = p.LastTime;
                // The child-lot dictionary is shared with the parent object, not copied.
                v.Volume = p.Volume; v.PrintCount = p.PrintCount; v.SpanTicks = p.MaxTick - p.MinTick; v.ChildLotsByTick = p.ChildLotsByTick;
                v.DurationMs = Math.Max(0.0, (p.LastTime - p.StartTime).TotalMilliseconds);
                v.FirstPrice = p.FirstPrice; v.LastPrice = p.LastPrice;
                // Min and max prices are rebuilt from tick indexes times TickSize; the displayed
                // price is the highest tick for buyers and the lowest for sellers.
                v.MinPrice = p.MinTick * TickSize; v.MaxPrice = p.MaxTick * TickSize;
                v.Price = p.Side > 0 ? v.MaxPrice : v.MinPrice;
                // More than one print marks a parent order.
                v.IsParentOrder = p.PrintCount > 1;
                v.HistoricalApproximation = historical;
                v.Source = historical ? "HIST_TICK_PARENT" : "LIVE_PARENT";
                v.Tag = V400PfxBig[0] + v.Bar.ToString(CultureInfo.InvariantCulture) + "_" + v.Serial.ToString(CultureInfo.InvariantCulture);
                if (historical)
                {
                    List<V358BigTradeVisual> list;
                    if (!v363HistoricalParentsByBar.TryGetValue(v.Bar, out list)) { list = new List<V358BigTradeVisual>(); v363HistoricalParentsByBar[v.Bar] = list; }
                    list.Add(v);
                }
                else
                {
                    v358RawBigTradeVisuals.Add(v);
                    // Only the newest 5000 live visuals are kept, dropping from the front.
                    if (v358RawBigTradeVisuals.Count > 5000) v358RawBigTradeVisuals.RemoveRange(0, v358RawBigTradeVisuals.Count - 5000);
                }
            }
            return v;
        }

        private void V358StoreSmartBigTrade(AKVNextBigTradeEvent e)
        {
            if (e == null || e.Side == 0 || e.Volume <= 0) return;
            V358BigTradeVisual v = new V358BigTradeVisual();
            v.Bar = e.Bar; v.Side = e.Side; v.AggressorSide = e.Side; v.Time = e.Time; v.LastUpdate = e.Time;
            v.Volume = e.Volume; v.Price = e.Price; v.FirstPrice = e.Price; v.LastPrice = e.Price; v.MinPrice = e.Price; v.MaxPrice = e.Price;
            v.PrintCount = e.PrintCount; v.SpanTicks = e.SpanTicks; v.Score = e.Score;
            v.AtEdge = e.IsAtEdge; v.Absorbed = e.IsAbsorbed; v.Flip = e.IsFlip;
            v.IsParentOrder = e.IsParentReconstruction || e.PrintCount > 1;
            v.Source = e.SourceLayer ?? "AKVNEXT";
            v.SmartReason = e.FinalClass ?? "NONE";
            lock (v358BigTradeLock)
            {
                v.Serial = v358NextBigTradeSerial++;
                // The tag depends only on the bar, so a redraw for the same bar replaces the old
                // text.
                v.Tag = "AK_V368_BT_SMART_" + v.Bar.ToString(CultureInfo.InvariantCulture);
                V358BigTradeVisual old;
                // Only the largest event per bar is kept; equal volume keeps the earlier one.
                if (!v358SmartBigTradeByBar.TryGetValue(v.Bar, out old) || old == null || v.Volume > old.Volume)
                    v358SmartBigTradeByBar[v.Bar] = v;
            }
        }

        private void V358RenderHistoricalBigTradeBlocks(BarOfSnapshot snap, int barsAgo)
        {
            if (snap == null || barsAgo < 0 || TickSize <= 0) return;
            List<V358BigTradeVisual> blocks = new List<V358BigTradeVisual>();
            // Candidates are copied under the lock and drawn outside it.
            lock (v358BigTradeLock)
            {
                List<V358BigTradeVisual> hist;
                if (v363HistoricalParentsByBar.TryGetValue(snap.BarIndex, out hist) && hist != null) blocks.AddRange(hist);
                foreach (V358BigTradeVisual v in v358RawBigTradeVisuals) if (v != null && v.Bar == snap.BarIndex) blocks.Add(v);
            }
            int max = Math.Max(1, CustomerBigTradeMaxBlocksPerBar);
            // At most CustomerBigTradeMaxBlocksPerBar blocks, and never fewer than 1, are drawn
            // per bar, largest volume first.
            List<V358BigTradeVisual> top = blocks.OrderByDescending(x => x.Volume).Take(max).ToList();
            foreach (V358BigTradeVisual v in top)
            {
                Brush brush = v.Side > 0 ? Brushes.DeepSkyBlue : Brushes.OrangeRed;
                string txt = ((int)Math.Round(v.Volume)).ToString(CultureInfo.InvariantCulture);
                // Reusing the visual's tag makes repeat calls update the text rather than
                // duplicate it.
                Draw.Text(this, v.Tag, false, txt, barsAgo, v.Price, 0, brush, smallFont, TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);
                if (CustomerBigTradeShowPriceLine)
                    Draw.Line(this, v.Tag + "_LN", false, barsAgo, v.Price, Math.Max(0, barsAgo - 1), v.Price, brush, DashStyleHelper.Dot, 1);
                // Child prints merged into the parent: lots at each of its prices, one bar right of the total (beside it, as the price line).
                if (CustomerBigTradeShowChildPrints && v.ChildLotsByTick != null)
                    foreach (KeyValuePair<int, double> c in v.ChildLotsByTick)
                        Draw.Text(this, v.Tag + "_C" + c.Key.ToString(CultureInfo.InvariantCulture), false, ((int)Math.Round(c.Value)).ToString(CultureInfo.InvariantCulture),
                            Math.Max(0, barsAgo - 1), c.Key * TickSize, 0, brush, smallFont, TextAlignment.Left, Brushes.Transparent, Brushes.Transparent, 0);
                // Displayed tags are recorded under the lock, and the per-bar count is the number
                // of blocks drawn in this pass.
                v.Displayed = true;
                lock (v358BigTradeLock) v358HistoricalBigTradeTags.Add(v.Tag);
            }
            lock (v358BigTradeLock) v358DisplayedRawCountByBar[snap.BarIndex] = top.Count;
            // The bar's smart trade is drawn after its raw blocks.
            V358RenderSmartBigTradeForBar(snap);
        }
        #endregion

        #region V363 historical tick reconstruction
        private void V363ProcessHistoricalTick(int primaryIndex, DateTime time, double price, long volume)
        {
            if (price <= 0 || volume <= 0 || TickSize <= 0) return;
            v363HistoricalTicksProcessed++;
            int side = 0;
            // Tick rule: a higher price than the previous tick is a buy, a lower one a sell, and
            // an equal one repeats the last known side; the first tick has no side. Prices 100.00,
            // 100.25, 100.25, 100.00 give unknown, buy, buy, sell.
            if (!double.IsNaN(v363HistoricalLastPrice))
                side = price > v363HistoricalLastPrice ? 1 : price < v363HistoricalLastPrice ? -1 : v363HistoricalLastSide;
            // Every tick goes into the raw print ring before it is grouped.
            V365RememberRawPrint(true, primaryIndex, time, price, volume, side, side == 0 ? "HIST_UNKNOWN" : "HIST_TICK_RULE");
            v363HistoricalLastPrice = price;
            v363HistoricalLastBar = primaryIndex;
            v363HistoricalLastEventTime = time;
            // Unknown-side prints are pooled: the first one fixes price, time and bar, and later
            // ones only add volume and count.
            if (side == 0)
            {
                v365UnknownHistoricalPrints++;
                if (v363HistoricalPendingCount == 0) { v363HistoricalPendingPrice = price; v363HistoricalPendingTime = time; v363HistoricalPendingBar = primaryIndex; }
                v363HistoricalPendingVolume += volume;
                v363HistoricalPendingCount++;
                return;
            }
            // The pool takes the newly known side and is added before the current print, so
            // parents follow tick order.
            V365FlushHistoricalPendingUnknown(side, "CLASSIFIED");
            V363AddHistoricalPrint(primaryIndex, side, price, volume, time);
            // The last side changes only on classified ticks.
            v363HistoricalLastSide = side;
        }

        private void V363AddHistoricalPrint(int bar, int side, double price, double volume, DateTime time)
        {
            int tick = PriceToTickIndex(price);
            V363ParentState p = v363HistoricalParent;
            // Same joining rule as for live prints, but using the historical parent and the tick's
            // own bar instead of CurrentBar.
            bool same = p != null && p.Side == side && p.Bar == bar
                && (time - p.LastTime).TotalMilliseconds >= 0
                && (time - p.LastTime).TotalMilliseconds <= Math.Max(50, CustomerBigTradeParentWindowMs);
            if (!same)
            {
                // Closing counts qualified parents, and a trim check runs whenever a new parent
                // starts.
                if (V358CloseParent(p, true) != null) v363HistoricalParentsQualified++;
                p = V358NewParent(bar, side, tick, price, time);
                v363HistoricalParent = p;
                V363TrimHistoricalParents(time);
            }
            V358AddToParent(p, tick, price, volume, time);
        }

        private void V363TrimHistoricalParents(DateTime time)
        {
            // Trims at most once per hour of tick time; the first call always trims.
            if (v363LastHistoricalTrimTime != DateTime.MinValue && (time - v363LastHistoricalTrimTime).TotalHours < 1) return;
            v363LastHistoricalTrimTime = time;
            // At least one day of history is kept.
            DateTime cut = time.AddDays(-Math.Max(1, CustomerHistoricalBigTradeDays));
            lock (v358BigTradeLock)
            {
                // A bar is dropped when its list is empty or its first visual is older than the
                // cut; keys are collected into a list first so the map is not changed while it is
                // enumerated.
                foreach (int k in v363HistoricalParentsByBar.Where(kv => kv.Value == null || kv.Value.Count == 0 || kv.Value[0].Time < cut).Select(kv => kv.Key).ToList())
                    v363HistoricalParentsByBar.Remove(k);
            }
        }
        #endregion

        #region V364 / V365 event time, unknown prints, developer audit
        private DateTime V364ResolveMarketDataEventTime(MarketDataEventArgs e)
        {
            if (e == null) return NinjaTrader.Core.Globals.Now;
            try
            {
                // The Time property is looked up by reflection once and cached; a missing
                // property, a non-DateTime or MinValue value, or any exception falls back to the
                // platform clock.
                if (v364MarketDataTimeProperty == null) v364MarketDataTimeProperty = typeof(MarketDataEventArgs).GetProperty("Time", BindingFlags.Public | BindingFlags.Instance);
                if (v364MarketDataTimeProperty != null)
                {
                    object o = v364MarketDataTimeProperty.GetValue(e, null);
                    if (o is DateTime && (DateTime)o > DateTime.MinValue) return (DateTime)o;
                }
            }
            catch { }
            return NinjaTrader.Core.Globals.Now;
        }

        private void V365RememberRawPrint(bool historical, int bar, DateTime time, double price, long volume, int side, string source)
        {
            lock (v364BigTradeAuditLock)
            {
                // The ring always keeps the last 4096 prints, whether the audit is on or not.
                v365RawPrintRing.Enqueue(new V365RawPrintAudit { Historical = historical, Bar = bar, Time = time, Price = price, Volume = volume, Side = side, Source = source ?? "NONE" });
                while (v365RawPrintRing.Count > 4096) v365RawPrintRing.Dequeue();
                // Trace rows need the developer audit enabled and at least the trace minimum lots
                // (never below 1).
                if (!V367DeveloperBigTradeAuditEnabled() || volume < Math.Max(1, CustomerBigTradeTraceMinimumLots)) return;
                // Bar, time ticks, price and volume form the dedup key, so an identical print is
                // traced once.
                string key = bar.ToString(CultureInfo.InvariantCulture) + "|" + time.Ticks.ToString(CultureInfo.InvariantCulture) + "|" + price.ToString(CultureInfo.InvariantCulture) + "|" + volume.ToString(CultureInfo.InvariantCulture);
                if (!v365TraceDedup.Add(key)) return;
                v365BigTradeTracePending.Add(string.Join(",", "TRACE", historical ? "HIST" : "LIVE", bar.ToString(CultureInfo.InvariantCulture),
                    time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), price.ToString(CultureInfo.InvariantCulture),
                    volume.ToString(CultureInfo.InvariantCulture), side.ToString(CultureInfo.InvariantCulture), source ?? "NONE"));
            }
        }

        private void V365FlushHistoricalPendingUnknown(int side, string reason)
        {
            if (v363HistoricalPendingCount <= 0) return;
            // The pool is read and reset before use, so it is consumed exactly once even when no
            // side is given.
            double vol = v363HistoricalPendingVolume; double price = v363HistoricalPendingPrice; DateTime time = v363HistoricalPendingTime; int bar = v363HistoricalPendingBar;
            v363HistoricalPendingVolume = 0.0; v363HistoricalPendingCount = 0; v363HistoricalPendingPrice = double.NaN;
            v363HistoricalPendingTime = DateTime.MinValue; v363HistoricalPendingBar = -1;
            // The pool becomes a print only with a known side and a valid bar and price; otherwise
            // its volume is dropped.
            if (side != 0 && bar >= 0 && !double.IsNaN(price))
                V363AddHistoricalPrint(bar, side, price, vol, time);
            // TERMINATED and TRANSITION also close the open historical parent, so its last burst
            // can still become a visual.
            if (reason == "TERMINATED" || reason == "TRANSITION")
            {
                if (V358CloseParent(v363HistoricalParent, true) != null) v363HistoricalParentsQualified++;
                v363HistoricalParent = null;
            }
        }

        private void V365FlushLivePendingUnknown(int side, string reason)
        {
            if (v363LivePendingCount <= 0) return;
            double vol = v363LivePendingVolume; double price = v363LivePendingPrice; DateTime time = v363LivePendingTime;
            v363LivePendingVolume = 0.0; v363LivePendingCount = 0; v363LivePendingPrice = double.NaN;
            v363LivePendingTime = DateTime.MinValue; v363LivePendingBar = -1;
            // Live pools are applied with the given side except on TERMINATED.
            if (side != 0 && !double.IsNaN(price) && reason != "TERMINATED")
                V363ApplyClassifiedLiveTrade(price, side, vol, time);
        }

        private void V364EnsureBigTradeAuditWriter()
        {
            // Writers are created once while the audit is enabled; any failure leaves both null
            // and records the exception text.
            if (!V367DeveloperBigTradeAuditEnabled() || v364BigTradeAuditWriter != null) return;
            try
            {
                string dir = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "AK_GC_BIGTRADE_AUDIT");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The local time stamp plus eight GUID hex characters keeps each run's file names
                // distinct, and both files share it.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                v364BigTradeAuditPath = Path.Combine(dir, "AK_GC_V364_BIGTRADE_PARITY_" + stamp + ".csv");
                v364BigTradeAuditWriter = new StreamWriter(v364BigTradeAuditPath, false);
                v364BigTradeAuditWriter.WriteLine("Kind,Mode,Bar,Time,Price,Volume,Side,Source");
                v365BigTradeTracePath = Path.Combine(dir, "AK_GC_V365_BIGTRADE_TRACE_" + stamp + ".csv");
                v365BigTradeTraceWriter = new StreamWriter(v365BigTradeTracePath, false);
                v365BigTradeTraceWriter.WriteLine("Kind,Mode,Bar,Time,Price,Volume,Side,Source");
            }
            catch (Exception ex) { v365BigTradeAuditError = ex.GetType().Name + ":" + ex.Message; v364BigTradeAuditWriter = null; v365BigTradeTraceWriter = null; }
        }

        private void V364FinalizeAllBigTradeAuditStates(string reason)
        {
            V364FinalizeAuditParent(ref v364LiveStrictParent, "LIVE", reason);
            V364FinalizeAuditParent(ref v364HistoricalStrictParent, "HIST", reason);
        }

        private void V364FinalizeAuditParent(ref V363ParentState p, string mode, string reason)
        {
            // The state is cleared before the checks, so a parent that is too small, or one that
            // arrives with the audit off, is discarded.
            V363ParentState done = p;
            p = null;
            if (done == null || !V367DeveloperBigTradeAuditEnabled() || done.Volume < Math.Max(1, CustomerBigTradeAuditMinimumLots)) return;
            // The row price is the highest tick for buyers and the lowest for sellers, as for
            // visuals.
            string row = string.Join(",", "STRICT_PARENT", mode, done.Bar.ToString(CultureInfo.InvariantCulture),
                done.StartTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), ((done.Side > 0 ? done.MaxTick : done.MinTick) * TickSize).ToString(CultureInfo.InvariantCulture),
                done.Volume.ToString(CultureInfo.InvariantCulture), done.Side.ToString(CultureInfo.InvariantCulture), reason ?? "NONE");
            lock (v364BigTradeAuditLock) v364BigTradeAuditPending.Add(row);
        }

        private void V364FlushBigTradeParityAudit(bool close)
        {
            List<string> audit, trace;
            lock (v364BigTradeAuditLock)
            {
                // Pending rows are swapped out under the lock and written outside it, so producers
                // are not blocked by file I/O.
                audit = new List<string>(v364BigTradeAuditPending); v364BigTradeAuditPending.Clear();
                trace = new List<string>(v365BigTradeTracePending); v365BigTradeTracePending.Clear();
            }
            try
            {
                if (v364BigTradeAuditWriter != null)
                {
                    foreach (string r in audit) { v364BigTradeAuditWriter.WriteLine(r); v364BigTradeAuditRows++; }
                    v364BigTradeAuditWriter.Flush();
                    v364BigTradeAuditFlushes++;
                }
                if (v365BigTradeTraceWriter != null)
                {
                    foreach (string r in trace) { v365BigTradeTraceWriter.WriteLine(r); v365BigTradeTraceRows++; }
                    v365BigTradeTraceWriter.Flush();
                }
            }
            catch (Exception ex) { v365BigTradeAuditError = ex.GetType().Name + ":" + ex.Message; }
            // Only on close are the writers closed and nulled, which lets
            // V364EnsureBigTradeAuditWriter open new files later.
            if (!close) return;
            try { if (v364BigTradeAuditWriter != null) v364BigTradeAuditWriter.Close(); } catch { }
            try { if (v365BigTradeTraceWriter != null) v365BigTradeTraceWriter.Close(); } catch { }
            v364BigTradeAuditWriter = null;
            v365BigTradeTraceWriter = null;
        }
        #endregion

        #region V368 smart decision
        /// <summary>
        /// Ranks smart codes for comparison: a failed aggressor ranks highest and unknown codes
        /// rank zero.
        /// </summary>
        private double V368SmartPriority(string code)
        {
            switch (code ?? "")
            {
                case "BT-FAIL": return 5.0;
                case "BT-FLIP": return 4.0;
                case "BT-EDGE": return 3.0;
                case "BT-DRIVE": return 2.0;
                case "BT-LARGE": return 1.0;
                default: return 0.0;
            }
        }

        /// <summary>
        /// Gathers historical parents, live visuals and the stored smart trade for one bar into the
        /// caller's list.
        /// </summary>
        private void V368CollectParentCandidates(int bar, List<V358BigTradeVisual> list)
        {
            if (list == null) return;
            lock (v358BigTradeLock)
            {
                List<V358BigTradeVisual> hist;
                if (v363HistoricalParentsByBar.TryGetValue(bar, out hist) && hist != null)
                    foreach (V358BigTradeVisual v in hist) if (v != null) list.Add(v);
                foreach (V358BigTradeVisual v in v358RawBigTradeVisuals) if (v != null && v.Bar == bar) list.Add(v);
                V358BigTradeVisual smart;
                if (v358SmartBigTradeByBar.TryGetValue(bar, out smart) && smart != null) list.Add(smart);
            }
        }

        private V358BigTradeVisual V368ClassifyBridgedParent(V358BigTradeVisual parent, BarOfSnapshot snap)
        {
            // Needs a side, a price and at least the minimum lots.
            if (parent == null || snap == null || parent.Side == 0 || TickSize <= 0 || double.IsNaN(parent.Price)) return null;
            if (parent.Volume < Math.Max(1, BigTradeMinVolume)) return null;
            V358BigTradeVisual v = parent.CloneVisual();
            int s = v.Side;
            v.DecisionBar = snap.BarIndex;
            // Tick distances against the decision bar, signed by side: a buyer at 100.00 with high
            // 101.00, low 99.25, close 99.50 and TickSize 0.25 gets favorable 4, adverse 3, close
            // progress −2 and retracement 6.
            v.FavorableTicks = s > 0 ? (snap.High - v.Price) / TickSize : (v.Price - snap.Low) / TickSize;
            v.AdverseTicks = s > 0 ? (v.Price - snap.Low) / TickSize : (snap.High - v.Price) / TickSize;
            v.CloseProgressTicks = s * (snap.Close - v.Price) / TickSize;
            v.ParentTravelTicks = double.IsNaN(v.MaxPrice) || double.IsNaN(v.MinPrice) ? 0.0 : (v.MaxPrice - v.MinPrice) / TickSize;
            v.RetracementTicks = Math.Max(0.0, v.FavorableTicks - v.CloseProgressTicks);
            v.VolumeMultiple = v.Volume / Math.Max(1.0, BigTradeMinVolume);
            // When the context names an edge, being within 4 ticks of its price marks the trade as
            // at the edge.
            if (unifiedContext != null && !string.IsNullOrEmpty(unifiedContext.EdgeTag) && unifiedContext.EdgeTag != "NO_EDGE" && unifiedContext.EdgePrice > 0)
            {
                v.EdgeTag = unifiedContext.EdgeTag;
                v.EdgeDistanceTicks = Math.Abs(v.Price - unifiedContext.EdgePrice) / TickSize;
                v.AtEdge = v.AtEdge || v.EdgeDistanceTicks <= 4.0;
            }
            // Labels are tried in order and the first match wins. In the example above, a bar
            // closing below its open makes BT-FAIL; if it closed above its open, the 4 favorable
            // ticks make it BT-FLIP. A parent matching none returns null.
            bool closedAgainst = v.CloseProgressTicks <= -2.0;
            bool barAgainst = s > 0 ? snap.Close < snap.Open : snap.Close > snap.Open;
            if (closedAgainst && barAgainst && v.AdverseTicks >= 3.0) { v.SmartCode = "BT-FAIL"; v.Absorbed = true; v.SmartReason = "AGGRESSOR_FAILED_CLOSE_AGAINST"; }
            else if (v.Flip || (closedAgainst && v.FavorableTicks >= 2.0)) { v.SmartCode = "BT-FLIP"; v.Flip = true; v.SmartReason = "PUSH_THEN_FLIP"; }
            else if (v.AtEdge) { v.SmartCode = "BT-EDGE"; v.SmartReason = "AT_EDGE_" + v.EdgeTag; }
            else if (v.CloseProgressTicks >= 2.0 && !barAgainst) { v.SmartCode = "BT-DRIVE"; v.SmartReason = "CLOSE_PROGRESS_WITH_AGGRESSOR"; }
            else if (v.VolumeMultiple >= 2.0) { v.SmartCode = "BT-LARGE"; v.SmartReason = "LARGE_PARENT"; }
            else return null;
            // Confidence is 40 + min(30, 8 × volume multiple) + min(20, 2 × |close progress|) + 10
            // at an edge, capped at 100: a multiple of 2.5 and progress −2 with no edge give 40 +
            // 20 + 4 = 64.
            v.Confidence = Math.Min(100.0, 40.0 + Math.Min(30.0, v.VolumeMultiple * 8.0) + Math.Min(20.0, Math.Abs(v.CloseProgressTicks) * 2.0) + (v.AtEdge ? 10.0 : 0.0));
            // Score keeps the higher of its own value and the confidence.
            v.Score = Math.Max(v.Score, v.Confidence);
            // Uses the same per-bar tag as the stored smart trade.
            v.Tag = "AK_V368_BT_SMART_" + snap.BarIndex.ToString(CultureInfo.InvariantCulture);
            return v;
        }
        #endregion
    }
}
