/*
 * Maintains DOM-derived state for one chart indicator: per-level quality flags, a
 * best-bid/best-ask summary and a past-DOM memory, all throttled to one context refresh per 250 ms
 * on depth changes. It also holds a rolling tape window and live tape aggregates, a gate that
 * skips historical drawings older than the render window, and label and quality helpers for
 * events. Log and render helpers manage file writers and queue chart redraws. Per-level quality
 * from UpdateV106DomLevelIntelligence feeds the best-level scan, which writes its results into
 * unifiedContext. That shared context is read by the scoring code elsewhere.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Media;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V53 callback safety, DX caches, book context refresh
        private const long V53CallbackErrorPrintIntervalTicks = 5L * TimeSpan.TicksPerSecond;
        private const long V53BookContextRefreshIntervalTicks = 250L * TimeSpan.TicksPerMillisecond;

        // Callback errors never escape into NinjaTrader; they are printed at most once per 5 s.
        private void V53RecordCallbackError(string stage, Exception ex)
        {
            // The printed time is read and written with Interlocked so callbacks on other threads
            // see the latest value; a last value of 0 means nothing has been printed yet, so the
            // first error always prints.
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref v53LastCallbackErrorPrintTicks);
            if (last != 0 && now - last < V53CallbackErrorPrintIntervalTicks)
                return;
            Interlocked.Exchange(ref v53LastCallbackErrorPrintTicks, now);
            // The print is wrapped so a failing Print cannot throw out of a callback; null stage
            // or exception prints as "NA".
            try { Print("AK FlowBook callback error [" + (stage ?? "NA") + "]: " + (ex == null ? "NA" : ex.GetType().Name + ": " + ex.Message)); }
            catch { }
        }

        private void V53DisposeDxCaches()
        {
            // Each cached SharpDX brush and text format is disposed before the maps are cleared,
            // so no cached entry is left pointing at a disposed object.
            foreach (SharpDX.Direct2D1.Brush b in v53DxBrushes.Values)
                if (b != null) b.Dispose();
            v53DxBrushes.Clear();
            foreach (SharpDX.DirectWrite.TextFormat f in v53TextFormats.Values)
                if (f != null) f.Dispose();
            v53TextFormats.Clear();
            // The identity cache is cleared with the brush map so the next lookup rebuilds brushes
            // instead of finding keys with no brush behind them.
            v53BrushIdentityCache.Clear();
        }

        // Called under v355dDepthSync for every depth change: remembers the changed price and refreshes the
        // DOM-derived context (V106 best levels, V113 past-DOM memory) at most every 250 ms.
        private void V53RequestBookContextRefresh(double price)
        {
            // The dirty flag is set on every call, even when throttled, so a change inside the 250
            // ms window stays visible until the next refresh clears it.
            Interlocked.Exchange(ref v53BookContextDirty, 1);
            long now = DateTime.UtcNow.Ticks;
            if (now - v53LastBookContextRefreshTicks < V53BookContextRefreshIntervalTicks)
                return;
            v53LastBookContextRefreshTicks = now;
            // The flag is cleared before the refresh, so a change that arrives during it sets the
            // flag again.
            Interlocked.Exchange(ref v53BookContextDirty, 0);
            V106RefreshBestLevelContextUnsafe();
            UpdateV113ModuleFusionCoreContext();
        }
        #endregion

        #region V106 DOM level intelligence / V113 past DOM memory
        /// <summary>
        /// Classifies one passive level from its own counters. Example with MonsterVolume 1000, a
        /// level of 500 that is sticky but not very sticky, RefreshCount 3 and an edge wall gives
        /// 22.5 + 15 + 15 + 10 = 62.5. If spoof risk is also set, the score becomes 25.
        /// </summary>
        private void UpdateV106DomLevelIntelligence(PassiveBookLevel level, int side)
        {
            if (level == null)
                return;
            double ageSeconds = level.LastDeltaSeconds;
            long volume = level.Volume;
            level.V106IsSticky = ageSeconds >= V106StickySeconds && volume >= V106StrongVolume;
            level.V106IsReload = level.RefreshCount >= Math.Max(1, V106ReloadMinRefreshCount);
            // Spoof risk needs a large past peak, a recent change, enough removed volume, and
            // current volume under 35% of the peak.
            level.V106IsSpoofRisk = level.MaxVolume >= V106SpoofMinVolume && ageSeconds <= V106SpoofSeconds
                && level.RemovedVolume >= V106PullStackMinDelta && volume < level.MaxVolume * 0.35;
            double edgePrice = unifiedContext != null ? unifiedContext.EdgePrice : double.NaN;
            // A wall counts as at the edge only with a known edge price and a positive tick size,
            // within at least 1 tick of the edge.
            level.V106IsEdgeWall = volume >= V106WallVolume && !double.IsNaN(edgePrice) && TickSize > 0
                && Math.Abs(level.Price - edgePrice) / TickSize <= Math.Max(1, V99EdgeNearTicks);
            level.V106LastClass = volume >= V106MonsterVolume ? "M" : volume >= V106WallVolume ? "W" : volume >= V106StrongVolume ? "S" : "L";

            // Volume contributes at most 45 points and reaches 45 at MonsterVolume; the divisor is
            // at least 1 so a zero setting cannot divide by zero.
            double q = Math.Min(45.0, volume / Math.Max(1.0, (double)V106MonsterVolume) * 45.0);
            q += ageSeconds >= V106VeryStickySeconds ? 25.0 : level.V106IsSticky ? 15.0 : 0.0;
            q += level.V106IsReload ? Math.Min(20.0, level.RefreshCount * 5.0) : 0.0;
            q += level.V106IsEdgeWall ? 10.0 : 0.0;
            if (level.V106IsSpoofRisk) q *= 0.4;
            level.V106Quality = Math.Max(0.0, Math.Min(100.0, q));
        }

        // Best bid/ask level quality and the DOM bias from the two sides of the passive book.
        private void V106RefreshBestLevelContextUnsafe()
        {
            if (!V106EnableDomIntelligence || unifiedContext == null)
                return;
            // Each side keeps the non-empty level with the highest quality; on a tie the first
            // level enumerated stays.
            PassiveBookLevel bestBid = null, bestAsk = null;
            double spoofBid = 0, spoofAsk = 0, reloadBid = 0, reloadAsk = 0, stackBid = 0, stackAsk = 0;
            foreach (PassiveBookLevel l in passiveBidBook.Values)
            {
                if (l == null || l.Volume <= 0) continue;
                if (bestBid == null || l.V106Quality > bestBid.V106Quality) bestBid = l;
                if (l.V106IsSpoofRisk) spoofBid++;
                if (l.V106IsReload) reloadBid++;
                // The net added minus removed volume over all levels of a side; bid minus ask
                // becomes the pull-stack bias.
                stackBid += l.AddedVolume - l.RemovedVolume;
            }
            foreach (PassiveBookLevel l in passiveAskBook.Values)
            {
                if (l == null || l.Volume <= 0) continue;
                if (bestAsk == null || l.V106Quality > bestAsk.V106Quality) bestAsk = l;
                if (l.V106IsSpoofRisk) spoofAsk++;
                if (l.V106IsReload) reloadAsk++;
                stackAsk += l.AddedVolume - l.RemovedVolume;
            }
            DateTime now = NinjaTrader.Core.Globals.Now;
            unifiedContext.V106BestBidQuality = bestBid == null ? 0.0 : bestBid.V106Quality;
            unifiedContext.V106BestAskQuality = bestAsk == null ? 0.0 : bestAsk.V106Quality;
            unifiedContext.V106BestBidClass = bestBid == null ? "NONE" : bestBid.V106LastClass;
            unifiedContext.V106BestAskClass = bestAsk == null ? "NONE" : bestAsk.V106LastClass;
            unifiedContext.V106BestBidVolume = bestBid == null ? 0 : bestBid.Volume;
            unifiedContext.V106BestAskVolume = bestAsk == null ? 0 : bestAsk.Volume;
            // Age is 0 when there is no best level or it has no first-seen time, rather than a
            // huge span from DateTime.MinValue.
            unifiedContext.V106BestBidAge = bestBid == null || bestBid.FirstSeenTime == DateTime.MinValue ? 0.0 : (now - bestBid.FirstSeenTime).TotalSeconds;
            unifiedContext.V106BestAskAge = bestAsk == null || bestAsk.FirstSeenTime == DateTime.MinValue ? 0.0 : (now - bestAsk.FirstSeenTime).TotalSeconds;
            unifiedContext.V106SpoofRiskBid = spoofBid;
            unifiedContext.V106SpoofRiskAsk = spoofAsk;
            unifiedContext.V106ReloadBid = reloadBid;
            unifiedContext.V106ReloadAsk = reloadAsk;
            unifiedContext.V106PullStackBias = stackBid - stackAsk;
            double bias = unifiedContext.V106BestBidQuality - unifiedContext.V106BestAskQuality;
            unifiedContext.V106DomBiasScore = bias;
            // The bias is the bid minus ask best quality, with a ±15 dead band. Example: bid Q60,
            // ask Q40 gives 20, so BID; a gap of 10 stays BAL.
            unifiedContext.V106DomBias = bias >= 15.0 ? "BID" : bias <= -15.0 ? "ASK" : "BAL";
            unifiedContext.V106DomSummary = "BID " + unifiedContext.V106BestBidClass + " Q" + Math.Round(unifiedContext.V106BestBidQuality).ToString(CultureInfo.InvariantCulture)
                + " | ASK " + unifiedContext.V106BestAskClass + " Q" + Math.Round(unifiedContext.V106BestAskQuality).ToString(CultureInfo.InvariantCulture)
                + " | " + unifiedContext.V106DomBias;
        }

        private void UpdateV113PastDomRecord(PassiveBookLevel level, int side)
        {
            // Only levels at or above the minimum recorded volume enter memory; side > 0 selects
            // bid memory and any other value selects ask memory.
            if (level == null || level.Volume < V113PastDomMinRecordedVolume)
                return;
            Dictionary<int, V113PastDomRecord> memory = side > 0 ? v113PastBidDom : v113PastAskDom;
            V113PastDomRecord rec;
            if (!memory.TryGetValue(level.Key, out rec))
            {
                rec = new V113PastDomRecord();
                memory[level.Key] = rec;
            }
            rec.Price = level.Price;
            // Every field except price and time keeps its maximum over the record's life, so a
            // level that shrinks later still remembers its peak.
            rec.MaxVolume = Math.Max(rec.MaxVolume, level.MaxVolume);
            rec.ReloadCount = Math.Max(rec.ReloadCount, level.RefreshCount);
            rec.BestQuality = Math.Max(rec.BestQuality, level.V106Quality);
            rec.LastUpdate = NinjaTrader.Core.Globals.Now;
        }

        private void TrimV113PastDomMemory()
        {
            // The memory span is at least 1 second; records not updated since the cutoff, or null,
            // are dropped.
            DateTime cutoff = NinjaTrader.Core.Globals.Now.AddSeconds(-Math.Max(1, V113PastDomMemorySeconds));
            foreach (Dictionary<int, V113PastDomRecord> memory in new[] { v113PastBidDom, v113PastAskDom })
            {
                // Keys are collected into a list first because removing from a Dictionary while
                // enumerating it throws.
                List<int> stale = memory.Where(kv => kv.Value == null || kv.Value.LastUpdate < cutoff).Select(kv => kv.Key).ToList();
                foreach (int k in stale)
                    memory.Remove(k);
            }
        }
        #endregion

        #region D43 historical draw budget (gate of the nested Draw wrapper)
        // While the chart loads history, drawings older than the live render window (the RenderEventsLastDays
        // calendar days up to the last historical bar) are not created. Realtime drawing is never gated.
        private DateTime D43CutoffTime()
        {
            // The cutoff is recomputed only when the bar count or the day setting changes;
            // otherwise the cached value is reused on every draw call.
            int count = Bars == null ? 0 : Bars.Count;
            int days = Math.Max(1, RenderEventsLastDays);
            if (count != d43CutoffCount || days != d43CutoffDays)
            {
                d43CutoffCount = count;
                d43CutoffDays = days;
                d43LastHistBarTime = count > 0 ? Bars.GetTime(count - 1) : DateTime.MinValue;
                // Example: RenderEventsLastDays 3 gives a cutoff two days before the day key of
                // the last loaded bar, so that day and the two before it are drawn.
                d43Cutoff = count > 0 ? GetDayKey(d43LastHistBarTime).AddDays(-(days - 1)) : DateTime.MinValue;
            }
            return d43Cutoff;
        }

        private bool D43SkipTime(DateTime time)
        {
            if (!D43DrawBudgetOn || !EnableLiveRenderWindow || State != State.Historical)
                return false;
            // DateTime.MinValue means the time is unknown; such drawings are never skipped.
            return time != DateTime.MinValue && GetDayKey(time) < D43CutoffTime();
        }

        private DateTime D43TimeOfBarsAgo(int barsAgo)
        {
            // barsAgo outside 0..CurrentBar yields MinValue, which D43SkipTime never skips.
            return barsAgo >= 0 && barsAgo <= CurrentBar ? Time[barsAgo] : DateTime.MinValue;
        }

        private static bool D43SkipA(NinjaScriptBase owner, int barsAgo)
        {
            RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED o = owner as RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED;
            return o != null && o.D43SkipTime(o.D43TimeOfBarsAgo(barsAgo));
        }

        private static bool D43SkipA2(NinjaScriptBase owner, int startBarsAgo, int endBarsAgo)
        {
            // For a span, the smaller barsAgo is the newer end, so a span is skipped only when its
            // newest bar is before the cutoff.
            return D43SkipA(owner, Math.Min(startBarsAgo, endBarsAgo));
        }

        private static bool D43SkipT(NinjaScriptBase owner, DateTime time)
        {
            RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED o = owner as RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED;
            return o != null && o.D43SkipTime(time);
        }

        private static bool D43SkipT2(NinjaScriptBase owner, DateTime startTime, DateTime endTime)
        {
            // Uses the later of the two times, matching the newest-end rule of D43SkipA2.
            return D43SkipT(owner, startTime > endTime ? startTime : endTime);
        }
        #endregion

        #region V60 tape window
        private void TrackV60TapePrint(double price, int side, double volume)
        {
            // Prints with no side, or with zero or negative price or volume, are ignored.
            if (price <= 0 || volume <= 0 || side == 0)
                return;
            DateTime now = NinjaTrader.Core.Globals.Now;
            lock (v60TapeWindowSync)
            {
                v60TapeWindow.Enqueue(new V60TapePrint { Key = PriceToKey(price), Price = price, Side = side, Volume = volume, Time = now });
                DateTime cutoff = now.AddSeconds(-Math.Max(1, V60TapeWindowSeconds));
                // Oldest prints are dropped while they are older than the window (at least 1
                // second) or while more than 20000 prints are queued, so the window stays bounded
                // under heavy tape.
                while (v60TapeWindow.Count > 0 && (v60TapeWindow.Peek().Time < cutoff || v60TapeWindow.Count > 20000))
                    v60TapeWindow.Dequeue();
            }
        }

        // Live print: last trade price and the tape aggregates of the context, advanced print by print until the
        // bar-close reconstruction (UpdateV60ReconstructedTapeContext) recomputes them from the V60 window.
        private void UpdateUnifiedLiveTapeContext(double price, int side, double volume)
        {
            // A print with side 0 still updates LastTradePrice but adds to neither side.
            if (unifiedContext == null || price <= 0 || volume <= 0)
                return;
            UnifiedMarketContext c = unifiedContext;
            c.LastTradePrice = price;
            if (side > 0) { c.TapeBuyVolume += volume; c.TapeBuyPrints++; }
            else if (side < 0) { c.TapeSellVolume += volume; c.TapeSellPrints++; }
            c.TapeSpeed = c.TapeBuyPrints + c.TapeSellPrints;
            c.TapeDelta = c.TapeBuyVolume - c.TapeSellVolume;
            // A burst needs both enough net volume and enough prints. Example: delta +500 with min
            // volume 300, and 40 prints with min prints 30, gives +1 and TAPE_TRUE_BURST_BUY.
            c.TapeBurstSide = Math.Abs(c.TapeDelta) >= V60TapeBurstMinVolume && c.TapeSpeed >= V60TapeBurstMinPrints ? Math.Sign(c.TapeDelta) : 0;
            c.TapeBurstTag = c.TapeBurstSide > 0 ? "TAPE_TRUE_BURST_BUY" : c.TapeBurstSide < 0 ? "TAPE_TRUE_BURST_SELL" : "TAPE_NORMAL";
        }
        #endregion

        #region V90 / V128 / V131 event labels and quality
        private string V90Label(string code, double strength)
        {
            // Strength below zero shows as 0, and it is rounded and formatted invariantly, for
            // example "ABS 73".
            return code + " " + Math.Round(Math.Max(0.0, strength)).ToString(CultureInfo.InvariantCulture);
        }

        private double V128Clamp100(double value)
        {
            return V354Clamp(value);
        }

        // Event score (0..100) weighted with the bar's absolute delta as confirmation, plus a context bonus.
        private double V128WeightedQuality(double score, double confirmAbsDelta, int bonus)
        {
            // Confirmation reaches its cap of 100 at twice DeltaMinVolume. Example: score 80,
            // delta 400, DeltaMinVolume 200 and bonus 5 give 60 + 25 + 5 = 90.
            double confirm = Math.Min(100.0, Math.Abs(confirmAbsDelta) / Math.Max(1.0, (double)DeltaMinVolume) * 50.0);
            return V128Clamp100(V128Clamp100(score) * 0.75 + confirm * 0.25 + bonus);
        }

        private void DrawV131CentralEventLabel(string code, double quality, int slot, bool buying)
        {
            if (D43DropV131CentralDraw || CurrentBar < 0 || TickSize <= 0)
                return;
            // Each slot moves the label 3 ticks further from the bar, starting at 2 ticks: slot 0
            // is 2 ticks, slot 1 is 5 ticks.
            double offset = (2 + slot * 3) * TickSize;
            double y = buying ? Low[0] - offset : High[0] + offset;
            // The tag holds the code and the bar number, so redrawing the same code on the same
            // bar replaces its label.
            Draw.Text(this, "V131CR_" + code + "_" + CurrentBar.ToString(CultureInfo.InvariantCulture), V90Label(code, quality), 0, y, buying ? Brushes.LimeGreen : Brushes.Red);
        }
        #endregion

        #region Logs and render refresh
        private void RequestV172OrderBookRenderRefresh()
        {
            if (ChartControl == null || v172OrderBookRefreshQueued)
                return;
            // The flag merges many requests into a single queued invalidate on the chart
            // dispatcher.
            v172OrderBookRefreshQueued = true;
            ChartControl.Dispatcher.InvokeAsync(() =>
            {
                // The flag is cleared before invalidating, so a request made after this point
                // queues a new redraw.
                v172OrderBookRefreshQueued = false;
                if (ChartControl != null)
                    ChartControl.InvalidateVisual();
            });
        }

        private void CloseAKVNextResearchLog()
        {
            try
            {
                if (akvNextWriter != null)
                {
                    akvNextWriter.Flush();
                    akvNextWriter.Dispose();
                }
            }
            catch (Exception ex) { V237RecordModuleError("AKVNEXT_RESEARCH_CLOSE", ex); }
            finally { akvNextWriter = null; }
        }

        // Deep runs (ResearchRunMode >= 2): the per-bar master log, written as .partial and promoted by V227PromoteDeepArchive.
        private void InitV75ResearchLog()
        {
            try
            {
                // Any open writer is closed first, so calling this again starts a new file.
                CloseV75ResearchLog();
                if (string.IsNullOrEmpty(v225ResearchDirectory))
                    return;
                string finalPath = Path.Combine(v225ResearchDirectory, "AK_GC_V318J_FULL_MASTER_" + v225ResearchRunId + ".csv");
                string partialPath = finalPath + ".partial";
                // The file is overwritten and written as UTF-8 without a byte-order mark; the
                // final path is stored separately for promotion.
                v75LogWriter = new StreamWriter(partialPath, false, new UTF8Encoding(false));
                v75LogFilePath = partialPath;
                v226FullMasterFinalPath = finalPath;
                // -1 means no bar is logged yet, so the next logged bar is written.
                v75LastLoggedBar = -1;
            }
            catch (Exception ex)
            {
                v75LogWriter = null;
                V237RecordModuleError("V75_RESEARCH_LOG_INIT", ex);
            }
        }
        #endregion
    }
}
