/*
 * Builds order-book and tape context and publishes it into the shared unifiedContext object. Depth
 * changes feed three rolling time windows of buy and sell pressure, from which a side, score and
 * tag are derived. Tape prints are scanned for the strongest same-side sweep across price levels.
 * Each method reads unifiedContext into a local once, so all writes in one call go to the same
 * object and a null context skips publishing. Smaller helpers find the longest contiguous run of
 * price keys, record module errors, remove diagnostic drawings, build routed rule matches and test
 * whether a bar reaches a stop or target.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Result of V237FindBestRun; Levels of 0 means no run was found.
        /// </summary>
        private sealed class V237RunMetrics
        {
            public int Side;
            public int Levels;
            public double Volume;
            public double Score;
            public int EndKey;
        }

        private sealed class V237DomFlowEvent
        {
            public DateTime Time;
            public double Buy;
            public double Sell;
        }

        // Counts a module failure (any thread) and keeps the last one readable for the audit files.
        private void V237RecordModuleError(string module, Exception ex)
        {
            // Interlocked gives each concurrent caller a distinct count; the text fields are plain
            // writes, so the last writer wins.
            int count = Interlocked.Increment(ref v237ModuleErrorCount);
            string text = (string.IsNullOrEmpty(module) ? "UNKNOWN" : module) + ":" + (ex == null ? "NONE" : ex.GetType().Name + ":" + ex.Message);
            v237LastModuleError = text;
            UnifiedMarketContext ctx = unifiedContext;
            if (ctx != null)
            {
                ctx.V237ModuleErrorCount = count;
                ctx.V237LastModuleError = text;
            }
        }

        // Longest run of adjacent price keys (ties: more volume); Levels, summed volume, score and the run's last key.
        private V237RunMetrics V237FindBestRun(Dictionary<int, double> levels, int side)
        {
            V237RunMetrics best = new V237RunMetrics();
            if (levels == null || levels.Count == 0) return best;
            // Keys are sorted so adjacent integers sit next to each other.
            List<int> keys = levels.Keys.OrderBy(k => k).ToList();
            int runStart = 0;
            // The loop runs one past the end so the final run is closed and measured too.
            for (int i = 0; i <= keys.Count; i++)
            {
                // A run breaks at the end or where a key is not the previous key plus one. For
                // example, keys 10, 11, 12, 15, 16 give runs of 3 and 2, so the best has 3 levels
                // and EndKey 12.
                bool breakRun = i == keys.Count || (i > runStart && keys[i] != keys[i - 1] + 1);
                if (!breakRun) continue;
                int count = i - runStart;
                double volume = 0.0;
                for (int j = runStart; j < i; j++) volume += levels[keys[j]];
                // The strict comparison keeps the earlier run when levels and volume both tie.
                if (count > best.Levels || (count == best.Levels && volume > best.Volume))
                {
                    best.Side = side;
                    best.Levels = count;
                    best.Volume = volume;
                    best.EndKey = keys[i - 1];
                }
                runStart = i;
            }
            // The score is 15 per level plus 10 per multiple of the research minimum volume, with
            // no cap: 3 levels with 200 volume and a minimum of 100 score 45 + 20 = 65.
            best.Score = best.Levels == 0 ? 0.0 : best.Levels * 15.0 + best.Volume / Math.Max(1.0, (double)V239BigTradeResearchMinVolume) * 10.0;
            return best;
        }

        // One depth change: bid adds and ask pulls lean buy, ask adds and bid pulls lean sell; rolling 250 ms / 1 s / 3 s sums.
        private void V237RecordDomFlowEvent(double price, int side, long delta, long newVolume)
        {
            // A zero side or zero change carries no pressure and is ignored.
            if (side == 0 || delta == 0) return;
            DateTime now = NinjaTrader.Core.Globals.Now;
            V237DomFlowEvent e = new V237DomFlowEvent { Time = now };
            double size = Math.Abs((double)delta);
            if ((side > 0) == (delta > 0)) e.Buy = size; else e.Sell = size;
            // The same event enters all three windows; only the eviction horizon differs.
            V237PushDomFlow(v53DomFlow250, e, now, 250.0, ref v53DomBuy250, ref v53DomSell250);
            V237PushDomFlow(v53DomFlow1000, e, now, 1000.0, ref v53DomBuy1000, ref v53DomSell1000);
            V237PushDomFlow(v53DomFlow3000, e, now, 3000.0, ref v53DomBuy3000, ref v53DomSell3000);

            UnifiedMarketContext ctx = unifiedContext;
            if (ctx == null) return;
            ctx.V237DomBuyPressure250Ms = v53DomBuy250;
            ctx.V237DomSellPressure250Ms = v53DomSell250;
            ctx.V237DomBuyPressure1S = v53DomBuy1000;
            ctx.V237DomSellPressure1S = v53DomSell1000;
            ctx.V237DomBuyPressure3S = v53DomBuy3000;
            ctx.V237DomSellPressure3S = v53DomSell3000;
            double total = v53DomBuy1000 + v53DomSell1000;
            // The imbalance lies in -1..1 and is 0 when the one-second window is empty.
            double imbalance = total <= 0.0 ? 0.0 : (v53DomBuy1000 - v53DomSell1000) / total;
            // Below a 25% one-second imbalance the side is 0.
            int side1s = Math.Abs(imbalance) >= 0.25 ? Math.Sign(imbalance) : 0;
            int side3s = Math.Sign(v53DomBuy3000 - v53DomSell3000);
            // For example, 300 buy and 100 sell in one second give an imbalance of 0.5 and side 1;
            // with more buy than sell over three seconds the score is 50 + 20 + 10 = 80. The
            // highest possible score is 100.
            double score = side1s == 0 ? 0.0 : Math.Min(100.0, 50.0 + Math.Abs(imbalance) * 40.0 + (side3s == side1s ? 10.0 : 0.0));
            ctx.V237DomFlowSide = side1s;
            ctx.V237DomFlowScore = score;
            ctx.V237DomFlowQuality = "Q3_TRUE_DEPTH";
            ctx.V237DomFlowTag = side1s > 0 ? "DOM_FLOW_BUY" : side1s < 0 ? "DOM_FLOW_SELL" : "DOM_FLOW_BALANCED";
        }

        private static void V237PushDomFlow(Queue<V237DomFlowEvent> queue, V237DomFlowEvent e, DateTime now, double windowMs, ref double buy, ref double sell)
        {
            // The sums are kept running rather than re-added, so each push only subtracts the
            // events that leave.
            queue.Enqueue(e);
            buy += e.Buy;
            sell += e.Sell;
            // Only the head is checked, so events must arrive in time order. Old events leave only
            // when a new one is pushed, so the sums reflect the window as of the last depth
            // change.
            while (queue.Count > 0 && (now - queue.Peek().Time).TotalMilliseconds > windowMs)
            {
                V237DomFlowEvent old = queue.Dequeue();
                buy -= old.Buy;
                sell -= old.Sell;
            }
        }

        // V248: removes the stacked diagnostic panels (draw objects tagged as panel/diagnostic).
        private void V237RemoveAllDiagnosticPanels()
        {
            if (DrawObjects == null) return;
            List<IDrawingTool> tools = new List<IDrawingTool>();
            // A copy is iterated so that removing draw objects does not change the collection
            // being enumerated.
            tools.AddRange(DrawObjects);
            foreach (IDrawingTool tool in tools)
            {
                string tag = tool == null ? null : tool.Tag;
                if (string.IsNullOrEmpty(tag)) continue;
                string up = tag.ToUpperInvariant();
                // Case is ignored: a tag must start with AK and contain PANEL or DIAG anywhere.
                if (up.StartsWith("AK", StringComparison.Ordinal) && (up.Contains("PANEL") || up.Contains("DIAG")))
                {
                    // A failed removal is ignored so the remaining tags are still tried.
                    try { RemoveDrawObject(tag); } catch { }
                }
            }
        }

        // Tape sweep: one aggressor side lifting/hitting at least V237TapeSweepMinLevels price levels within V237TapeSweepWindowMs.
        private void V237UpdateTapeSweepContext(BarOfSnapshot snap, bool barClose)
        {
            UnifiedMarketContext ctx = unifiedContext;
            // Without a context or a positive tick size nothing is published.
            if (ctx == null || TickSize <= 0.0) return;
            List<V60TapePrint> prints;
            string source, quality;
            // Only a historical bar close uses the snapshot's stored tape events, ordered by
            // sequence; every other call, including every realtime call, reads the live tape
            // window.
            if (barClose && snap != null && snap.TapeEvents != null && snap.TapeEvents.Count > 0 && State != State.Realtime)
            {
                // Prints with no side or no volume are dropped.
                prints = snap.TapeEvents.Where(x => x != null && x.Side != 0 && x.Volume > 0).OrderBy(x => x.Sequence)
                    .Select(x => new V60TapePrint { Key = x.Key, Price = KeyToPrice(x.Key), Side = x.Side, Volume = x.Volume, Time = x.LastUpdate }).ToList();
                source = "SNAPSHOT_TAPE_EVENTS";
                quality = "Q2_SNAPSHOT_TAPE_EVENTS";
            }
            else
            {
                prints = D32CopyTapeWindowOrdered().Where(x => x != null && x.Side != 0 && x.Volume > 0).ToList();
                source = "LIVE_TAPE";
                quality = "Q3_TRADE_PRINT";
            }

            // The window is never shorter than 50 ms.
            double windowMs = Math.Max(50, V237TapeSweepWindowMs);
            int bestSide = 0, bestLevels = 0, bestStart = -1, bestEnd = -1;
            double bestVolume = 0.0;
            int runStart = 0, levels = 0, lastKey = int.MinValue;
            double volume = 0.0;
            for (int i = 0; i < prints.Count; i++)
            {
                V60TapePrint p = prints[i];
                // A print extends the run when it has the run's starting side and does not move
                // against that side: buys keep the key equal or higher, sells equal or lower. It
                // must also fall within the window measured from the run's first print.
                bool extend = i > 0
                    && p.Side == prints[runStart].Side
                    && p.Side * (p.Key - prints[i - 1].Key) >= 0
                    && (p.Time - prints[runStart].Time).TotalMilliseconds <= windowMs;
                if (!extend) { runStart = i; levels = 0; volume = 0.0; lastKey = int.MinValue; }
                // Levels count key changes, not prints, and gaps are allowed: buy prints at keys
                // 100, 100, 101, 103 make 3 levels.
                if (p.Key != lastKey) { levels++; lastKey = p.Key; }
                volume += p.Volume;
                // The best is checked after every print, so a partial run can count, and an
                // earlier run wins a full tie.
                if (levels > bestLevels || (levels == bestLevels && volume > bestVolume))
                {
                    bestLevels = levels; bestVolume = volume; bestSide = p.Side; bestStart = runStart; bestEnd = i;
                }
            }

            // At least 2 levels are needed whatever the setting.
            bool sweep = bestSide != 0 && bestLevels >= Math.Max(2, V237TapeSweepMinLevels);
            if (!sweep)
            {
                ctx.V237TapeSweepSide = 0; ctx.V237TapeSweepLevels = 0; ctx.V237TapeSweepVolume = 0.0; ctx.V237TapeSweepDurationMs = 0.0;
                ctx.V237TapeSweepStartPrice = 0.0; ctx.V237TapeSweepEndPrice = 0.0; ctx.V237TapeSweepScore = 0.0;
                // Quality reads Q0_UNAVAILABLE only when there are no usable prints; otherwise it
                // keeps the source's quality even with no sweep.
                ctx.V237TapeSweepTag = "TAPE_SWEEP_NONE"; ctx.V237TapeSweepQuality = prints.Count == 0 ? "Q0_UNAVAILABLE" : quality; ctx.V237TapeSweepSource = source;
                return;
            }
            double durationMs = Math.Max(0.0, (prints[bestEnd].Time - prints[bestStart].Time).TotalMilliseconds);
            ctx.V237TapeSweepSide = bestSide;
            ctx.V237TapeSweepLevels = bestLevels;
            ctx.V237TapeSweepVolume = bestVolume;
            ctx.V237TapeSweepDurationMs = durationMs;
            ctx.V237TapeSweepStartPrice = prints[bestStart].Price;
            ctx.V237TapeSweepEndPrice = prints[bestEnd].Price;
            // The score is 12 per level, 10 per multiple of the detection minimum volume and up to
            // 10 for speed, capped at 100. For example, 4 levels, 150 volume, a minimum of 50, a
            // 500 ms window and a 100 ms duration give 48 + 30 + 8 = 86.
            ctx.V237TapeSweepScore = Math.Min(100.0, bestLevels * 12.0
                + bestVolume / Math.Max(1.0, (double)V239BigTradeDetectionMinVolume) * 10.0
                + Math.Max(0.0, (windowMs - durationMs) / windowMs) * 10.0);
            ctx.V237TapeSweepTag = bestSide > 0 ? "TAPE_SWEEP_BUY" : "TAPE_SWEEP_SELL";
            ctx.V237TapeSweepQuality = quality;
            ctx.V237TapeSweepSource = source;
        }

        private V216QRuleMatch V237MakeRoutedMatch(string setup, int side, string entryModel, int stopTicks, int targetTicks, int horizonBars, double score, int fillWindowBars, string reason)
        {
            // A null setup, entry model or reason becomes "NONE".
            return new V216QRuleMatch
            {
                Setup = setup ?? "NONE",
                Side = side,
                EntryModel = entryModel ?? "NONE",
                StopTicks = stopTicks,
                TargetTicks = targetTicks,
                HorizonBars = horizonBars,
                DisplayScore = score,
                FillWindowBars = fillWindowBars,
                Reason = reason ?? "NONE"
            };
        }

        private bool V237StopHit(int side, double entryPrice, int stopTicks, BarOfSnapshot snap)
        {
            if (snap == null || side == 0 || TickSize <= 0.0) return false;
            // The stop lies against the side: a long at 100 with 8 ticks of 0.25 stops at 98 and
            // is hit when the bar's low reaches 98.
            double stop = entryPrice - side * stopTicks * TickSize;
            return side > 0 ? snap.Low <= stop : snap.High >= stop;
        }

        private bool V237TargetHit(int side, double entryPrice, int targetTicks, BarOfSnapshot snap)
        {
            if (snap == null || side == 0 || TickSize <= 0.0) return false;
            // The target mirrors the stop: a short at 100 with 8 ticks of 0.25 targets 98 and is
            // hit when the low reaches it.
            double target = entryPrice + side * targetTicks * TickSize;
            // Stop and target are tested separately, so both can be true on the same bar and
            // neither method says which came first.
            return side > 0 ? snap.High >= target : snap.Low <= target;
        }
    }
}
