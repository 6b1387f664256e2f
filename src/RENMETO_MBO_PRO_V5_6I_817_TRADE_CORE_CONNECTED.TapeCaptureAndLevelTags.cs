/*
 * Turns executed prints into per-bar order-flow snapshots and derives chart markers and scores
 * from them. A print is classified as buy or sell by ClassifyLiveTrade, then AddTapeTrade finds or
 * builds the bar's snapshot, adds its volume to the buy/sell totals, delta and per-tick price
 * maps, records it as a raw or merged TapeEvent, and writes the snapshot back into snapshots.
 * Prices are handled as integer tick keys through PriceToKey and KeyToPrice, so TickSize must be
 * positive. UpdateStrategyMetrics reads a finished snapshot into the shared last* fields, and
 * UpdateContextMetrics builds on the values it just set, so it must run after them. The level-tag
 * helpers rank and classify string tags by prefix and substring.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Gui.SuperDom;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
            /// <summary>
            /// Draws an entry marker only for audits with event type ENTRY that also pass
            /// V358CommercialAuditAllowed. Long setups get a triangle and label under the anchor
            /// low and short setups get them above the anchor high. Drawing tags are keyed by bar
            /// index, so redrawing the same bar replaces its objects instead of adding new ones.
            /// </summary>
            private void DrawV237ProductionAuditMarker(V224SignalAudit audit, int barIndex, int barsAgo)
            {
                // Every offset below is a multiple of TickSize, and a negative barsAgo would
                // address a bar that does not exist yet.
                if (audit == null || barsAgo < 0 || TickSize <= 0)
                    return;
                // The comparison ignores case, so "entry" also qualifies.
                if (!string.Equals(audit.EventType, "ENTRY", StringComparison.OrdinalIgnoreCase))
                    return;
                if (!V358CommercialAuditAllowed(audit))
                    return;

                // Only a positive Side counts as long; zero and negative sides are placed like
                // shorts.
                bool longSetup = audit.Side > 0;
                // A NaN anchor falls back to the entry price so the marker still has a y position.
                double low = double.IsNaN(audit.AnchorLow) ? audit.EntryPrice : audit.AnchorLow;
                double high = double.IsNaN(audit.AnchorHigh) ? audit.EntryPrice : audit.AnchorHigh;

                // Setup marker: a visible triangle plus a very large setup label.
                double yTriangle = longSetup ? low - 2.0 * TickSize : high + 2.0 * TickSize;
                // The label sits further from the bar than the triangle so the two do not overlap.
                // Example with tick 0.25 and long low 100.00: triangle at 99.50, label at 97.75.
                double yLabel = longSetup ? low - 9.0 * TickSize : high + 9.0 * TickSize;
                System.Windows.Media.Brush triangleFill = longSetup ? System.Windows.Media.Brushes.LimeGreen : System.Windows.Media.Brushes.OrangeRed;
                System.Windows.Media.Brush triangleText = longSetup ? System.Windows.Media.Brushes.LightGreen : System.Windows.Media.Brushes.Red;

                // A second entry audit on the same bar uses the same tag and so overwrites the
                // first marker.
                string setupEntryTag = "AK_V238_SETUP_ENTRY_" + barIndex.ToString();
                this.V237DrawLargeSetupTriangle(setupEntryTag, barsAgo, yTriangle, longSetup, triangleFill, triangleText);

                // The text gets its own "_TXT" tag so it is a separate drawing object from the
                // triangle. The final 30 is the opacity of the black text area.
                Draw.Text(this, setupEntryTag + "_TXT", false, this.V301ShortSetup(audit.Setup), barsAgo, yLabel, 0,
                    triangleFill, this.liveSignalFont, System.Windows.TextAlignment.Center, System.Windows.Media.Brushes.Black, System.Windows.Media.Brushes.Black, 30);
                v235HistoricalMarkerTags.Add(setupEntryTag);
            }

            /// <summary>
            /// Returns the code for the first matching substring, checked in this order, so a name
            /// containing both HALFBACK and NEXT_OPEN yields HB. Upper-casing makes
            /// "micro_pullback_5" match MP5, and null becomes "NONE", which falls through to ENT.
            /// </summary>
            private string V237ShortEntryModel(string model)
            {
                string m = (model ?? "NONE").ToUpperInvariant();
                if (m.Contains("HALFBACK")) return "HB";
                if (m.Contains("MICRO_PULLBACK_5")) return "MP5";
                if (m.Contains("BREAK_RETEST")) return "BRC";
                if (m.Contains("NEXT_OPEN")) return "NO";
                return "ENT";
            }

            /// <summary>
            /// Both thresholds are strict. With DeltaMinVolume 200, a delta of 250 gives BUY DELTA,
            /// while exactly 200 or -200 gives WAIT. snap must not be null.
            /// </summary>
            private string BuildLastEventText(BarOfSnapshot snap)
            {
                if (snap.Delta > DeltaMinVolume)
                    return "BUY DELTA";
                if (snap.Delta < -DeltaMinVolume)
                    return "SELL DELTA";
                return "WAIT";
            }

            /// <summary>
            /// Greedy selection: events are visited from largest volume down, so when two same-side
            /// events fall within minSpacingTicks the bigger one is kept. The result is then put
            /// back in arrival order by Sequence. Because the count is checked after adding, a
            /// maxCount of zero or less still returns one event.
            /// </summary>
            private List<TapeEvent> SelectCleanTapeEvents(List<TapeEvent> raw, int maxCount, int minSpacingTicks)
            {
                List<TapeEvent> selected = new List<TapeEvent>();
                foreach (TapeEvent ev in raw.OrderByDescending(x => x.Volume))
                {
                    if (ev.Volume < BigTradeMinVolume)
                        continue;
                    // With small labels hidden, the effective cut-off becomes BigTradeLargeVolume.
                    if (!ShowSmallBigTradeLabels && ev.Volume < BigTradeLargeVolume)
                        continue;

                    bool tooClose = false;
                    foreach (TapeEvent chosen in selected)
                    {
                        // Spacing applies only within one side. With spacing 2 and a chosen buy at
                        // key 400, a buy at 402 is dropped, a buy at 403 is kept, and a sell at
                        // 401 is kept.
                        if (Math.Abs(chosen.Key - ev.Key) <= minSpacingTicks && chosen.Side == ev.Side)
                        {
                            tooClose = true;
                            break;
                        }
                    }

                    if (tooClose)
                        continue;

                    selected.Add(ev);
                    if (selected.Count >= maxCount)
                        break;
                }

                return selected.OrderBy(x => x.Sequence).ToList();
            }

            /// <summary>
            /// Null gives 0. When buy and sell totals are both zero, the magnitude of Delta is
            /// used, so a snapshot that carries only a delta still reports a volume.
            /// </summary>
            private double GetBarSnapshotVolume(BarOfSnapshot snap)
            {
                if (snap == null)
                    return 0;

                double v = Math.Abs(snap.Buy) + Math.Abs(snap.Sell);
                if (v <= 0)
                    v = Math.Abs(snap.Delta);

                return v;
            }

            /// <summary>
            /// Prefers the chart's High series. If barsAgo is outside the loaded range or the
            /// access throws, it uses the snapshot's stored high, then the current bar's high, and
            /// 0.0 when no bar exists.
            /// </summary>
            private double V1UChartHigh(int barsAgo, BarOfSnapshot snap)
            {
                try
                {
                    if (barsAgo >= 0 && barsAgo <= CurrentBar)
                        return High[barsAgo];
                }
                catch { }

                if (snap != null)
                    return snap.High;

                return CurrentBar >= 0 ? High[0] : 0.0;
            }

            /// <summary>
            /// Mirrors V1UChartHigh for lows, using the same three fallbacks.
            /// </summary>
            private double V1UChartLow(int barsAgo, BarOfSnapshot snap)
            {
                try
                {
                    if (barsAgo >= 0 && barsAgo <= CurrentBar)
                        return Low[barsAgo];
                }
                catch { }

                if (snap != null)
                    return snap.Low;

                return CurrentBar >= 0 ? Low[0] : 0.0;
            }

            /// <summary>
            /// Does nothing in headless historical research. Otherwise it draws the POC line from
            /// PocLineLengthBars bars further back up to the bar itself, with one tag per bar index
            /// so each bar keeps a single line.
            /// </summary>
            private void DrawBarPoc(int barIndex, int barsAgo, BarOfSnapshot snap)
            {
                if (V227HeadlessHistoricalResearch())
                    return;

                double pocPrice = KeyToPrice(snap.PocKey);
                Draw.Line(this, "AK_OF_V17_POC_" + barIndex.ToString(), barsAgo + PocLineLengthBars, pocPrice,
                    barsAgo, pocPrice, Brushes.LightSkyBlue);
            }

            /// <summary>
            /// Live entry point: stamps the print with Globals.Now and source LIVE_TAPE, and allows
            /// full enrichment.
            /// </summary>
            private void AddTapeTrade(int barIndex, double price, int side, double volume)
            {
                AddTapeTrade(barIndex, price, side, volume, Globals.Now, "LIVE_TAPE", false);
            }

            private void AddTapeTrade(int barIndex, double price, int side, double volume, DateTime eventTime, string source, bool lightweightHistorical)
            {
                // Invalid or unclassified prints are dropped. A side of 0 from ClassifyLiveTrade
                // never reaches the buy or sell totals.
                if (barIndex < 0 || TickSize <= 0 || side == 0 || volume <= 0 || price <= 0)
                    return;

                // DateTime.MinValue is treated as having no timestamp.
                if (eventTime == DateTime.MinValue)
                    eventTime = Globals.Now;

                // A newly built snapshot is not yet in snapshots; the write at the end of this
                // method stores it.
                BarOfSnapshot snap = GetOrCreateTapeSnapshot(barIndex);
                int key = PriceToKey(price);

                // Delta is kept as buy volume minus sell volume, and each side's per-tick map
                // grows in step with its total.
                if (side > 0)
                {
                    snap.Buy += volume;
                    snap.Delta += volume;
                    AddToMap(snap.BuyByPrice, price, volume);
                }
                else
                {
                    snap.Sell += volume;
                    snap.Delta -= volume;
                    AddToMap(snap.SellByPrice, price, volume);
                }

                // Mode 0 records one raw event per print at or above BigTradeMinVolume. Every
                // other mode value goes to the merge path, which has no volume filter.
                if (TradeAggregationMode == 0)
                {
                    // True Trade-by-Trade mode: each qualifying trade gets its OWN marker.
                    // Do not merge, coalesce, or smooth different trades here.
                    if (volume >= BigTradeMinVolume)
                        AddRawTapeEvent(snap, key, side, volume, eventTime, source);
                }
                else
                {
                    // Modes 1 and 2 fold the print into an existing event. For any other value no
                    // target is found, so each print becomes its own event.
                    MergeTapeEventExecutionStyle(snap, key, side, volume, eventTime, source);
                }

                // V6.0 historical NinjaTrader Connection bootstrap skips expensive native enrichment.
                // This keeps prior candles ready before allTrades/Volumetric chase can starve the chart thread.
                if (!lightweightHistorical)
                {
                    // V42.0 CPU/stutter fix: do not rescan native VAP.GetAllTrades and do not rebuild the full
                    // cross-asset snapshot after every individual trade. Use a lightweight tape-derived delta and
                    // only run deep native enrichment on throttled intervals / final historical bar fallback.
                    if (State != State.Realtime || V420EnrichDue(barIndex))
                        AKNEnrichNativeOrderFlow(snap, source ?? "TAPE", false);

                    // TrackV60TapePrint runs only outside realtime.
                    if (State != State.Realtime)
                        TrackV60TapePrint(price, side, volume);
                }

                // Stores the snapshot so a newly built one becomes visible; for an existing one
                // this reassigns the same entry.
                snapshots[barIndex] = snap;
            }

            /// <summary>
            /// Sequence is the event's index at insertion, which SelectCleanTapeEvents uses to
            /// restore arrival order. KeyVolumeSum starts the volume-weighted key sum with this
            /// single print.
            /// </summary>
            private void AddRawTapeEvent(BarOfSnapshot snap, int key, int side, double volume, DateTime eventTime, string source)
            {
                TapeEvent ev = new TapeEvent();
                ev.Key = key;
                ev.Side = side;
                ev.Volume = volume;
                ev.Sequence = snap.TapeEvents.Count;
                ev.FirstUpdate = eventTime;
                ev.LastUpdate = eventTime;
                ev.KeyVolumeSum = key * volume;
                ev.PrintCount = 1;
                ev.FirstKey = key;
                ev.LastKey = key;
                ev.Source = source ?? "TAPE";
                snap.TapeEvents.Add(ev);
            }

            /// <summary>
            /// Scans the bar's events from newest to oldest and takes the first one on the same
            /// side that matches the mode. Mode 1 matches the same tick key at any time. Mode 2
            /// matches a key within the cluster span of the event's last print, inside the time
            /// window.
            /// </summary>
            private void MergeTapeEventExecutionStyle(BarOfSnapshot snap, int key, int side, double volume, DateTime eventTime, string source)
            {
                TapeEvent target = null;
                DateTime now = (eventTime == DateTime.MinValue) ? Globals.Now : eventTime;
                double mergeWindowMs = Math.Max(0, TapeMergeWindowMs);

                for (int i = snap.TapeEvents.Count - 1; i >= 0; i--)
                {
                    TapeEvent ev = snap.TapeEvents[i];
                    if (ev.Side != side)
                        continue;

                    bool sameKey = ev.Key == key;
                    // The span comes from V1PClusterNearTicks (floored at 0) when the canonical
                    // engine flag is on, otherwise from MinimumMarkerSpacingTicks.
                    int clusterSpan = (V1PEnableCanonicalBigTradeEngine ? Math.Max(0, V1PClusterNearTicks) : MinimumMarkerSpacingTicks);
                    bool nearKey = Math.Abs(ev.LastKey - key) <= clusterSpan;
                    // Elapsed time is measured from the event's latest print, so a steady stream
                    // keeps extending one cluster. Because nearness is tested against LastKey, the
                    // cluster can also drift: with span 2, prints at 400, 402 and 404 all merge.
                    double elapsedMs = ev.LastUpdate == DateTime.MinValue ? 0 : (now - ev.LastUpdate).TotalMilliseconds;
                    // A window of zero or less removes the time limit. A print stamped earlier
                    // than the event's LastUpdate gives a negative elapsed time and only merges
                    // when there is no limit.
                    bool inTradeByTradeWindow = (mergeWindowMs <= 0 || ev.LastUpdate == DateTime.MinValue || (elapsedMs >= 0 && elapsedMs <= mergeWindowMs));

                    if (TradeAggregationMode == 1 && sameKey)
                    {
                        target = ev;
                        break;
                    }

                    if (TradeAggregationMode == 2 && nearKey && inTradeByTradeWindow)
                    {
                        target = ev;
                        break;
                    }
                }

                // A new event starts at zero volume and zero count so that the shared accumulation
                // below counts its first print exactly once.
                if (target == null)
                {
                    target = new TapeEvent();
                    target.Key = key;
                    target.Side = side;
                    target.Volume = 0;
                    target.Sequence = snap.TapeEvents.Count;
                    target.FirstUpdate = now;
                    target.LastUpdate = now;
                    target.KeyVolumeSum = 0;
                    target.PrintCount = 0;
                    target.FirstKey = key;
                    target.LastKey = key;
                    target.Source = source ?? "TAPE";
                    snap.TapeEvents.Add(target);
                }

                target.Volume += volume;
                target.KeyVolumeSum += key * volume;
                target.PrintCount++;
                target.LastKey = key;

                // Key becomes the volume-weighted average tick. Example: 10 at key 400 and 30 at
                // key 404 give a sum of 16120 over volume 40, so Key is 403. When the sum is not
                // positive, the key is left as it was.
                if (target.Volume > 0 && target.KeyVolumeSum > 0)
                    target.Key = (int)Math.Round(target.KeyVolumeSum / Math.Max(1.0, target.Volume));

                // Moving LastUpdate forward makes the merge window restart from each new print.
                target.LastUpdate = now;
            }

            /// <summary>
            /// Returns the stored snapshot when there is one. Otherwise it builds one from the
            /// primary series without inserting it, so the caller must store it. barsAgo is clamped
            /// at 0, so an index past the current bar reads the current bar. The POC starts at the
            /// close's key with zero volume.
            /// </summary>
            private BarOfSnapshot GetOrCreateTapeSnapshot(int barIndex)
            {
                BarOfSnapshot snap = null;

                if (snapshots != null && snapshots.TryGetValue(barIndex, out snap) && snap != null)
                    return snap;

                int currentBarsBack = (CurrentBars != null && CurrentBars.Length > 0) ? CurrentBars[0] : CurrentBar;
                int barsAgo = Math.Max(0, currentBarsBack - barIndex);
                snap = new BarOfSnapshot();
                snap.BarIndex = barIndex;
                snap.Time = Times[0][barsAgo];
                snap.Open = Opens[0][barsAgo];
                snap.High = Highs[0][barsAgo];
                snap.Low = Lows[0][barsAgo];
                snap.Close = Closes[0][barsAgo];
                snap.Buy = 0;
                snap.Sell = 0;
                snap.Delta = 0;
                snap.PocKey = PriceToKey(Closes[0][barsAgo]);
                snap.PocVolume = 0;
                snap.BuyByPrice = new Dictionary<int, double>();
                snap.SellByPrice = new Dictionary<int, double>();
                snap.TapeEvents = new List<TapeEvent>();

                return snap;
            }

            /// <summary>
            /// When CurrentBar has moved past liveBarIndex, it finalizes the previous live bar and
            /// then clears the live accumulators. The snapshots are built before the reset because
            /// BuildLiveSnapshot reads liveBuy, liveSell, liveDelta and the live maps.
            /// </summary>
            private void EnsureLiveBarState()
            {
                if (liveBarIndex != CurrentBar)
                {
                    // V69.38: Realtime candle-truth guard.
                    // If native Volumetric is present, ensure the last closed native snapshot still has
                    // its native signals before liveBarIndex is replaced. Otherwise DrawAll can redraw
                    // the candle only and every older native signal pip disappears from the active chart.
                    if (liveBarIndex >= 0
                        && State == State.Realtime
                        && UseNativeVolumetricHistory
                        && hasVolumetric
                        && liveBarIndex == CurrentBar - 1
                        && liveBarIndex > v301LastEvaluatedBar)
                    {
                        // V299.999: preserve realtime closed candle into the compliance forward-context buffer.
                        V2956RememberRealtimeContextFallbackSnapshot(BuildLiveSnapshot(liveBarIndex, false));
                    }

                    // Without volumetric data, the live tape is the only source for the closed
                    // bar, so it is built, finalized once, stored and redrawn at barsAgo
                    // CurrentBar - liveBarIndex.
                    if (liveBarIndex >= 0 && !hasVolumetric)
                    {
                        BarOfSnapshot closedLive = BuildLiveSnapshot(liveBarIndex, false);
                        AKNFinalizeEnrichmentOnce(closedLive, "LIVE_FALLBACK");
                        snapshots[liveBarIndex] = closedLive;
                        DrawSnapshot(liveBarIndex, CurrentBar - liveBarIndex, closedLive);
                    }

                    // The reset comes last so that both branches above still see the closed bar's
                    // totals.
                    liveBarIndex = CurrentBar;
                    liveBuy = 0;
                    liveSell = 0;
                    liveDelta = 0;
                    liveBuyByPrice.Clear();
                    liveSellByPrice.Clear();
                }
            }

            /// <summary>
            /// Copies the live maps so that later accumulation does not change this snapshot. The
            /// POC is the key with the largest buy+sell volume. Example: key 400 with buy 5 and
            /// sell 3 (8) loses to key 401 with buy 10. Empty maps leave the close's key with
            /// volume 0, and on a tie the key enumerated first stays.
            /// </summary>
            private BarOfSnapshot BuildLiveSnapshot(int idx, bool finalizeBar)
            {
                BarOfSnapshot snap = new BarOfSnapshot();
                int barsAgo = Math.Max(0, CurrentBar - idx);

                snap.BarIndex = idx;
                snap.Time = Time[barsAgo];
                snap.Open = Open[barsAgo];
                snap.High = High[barsAgo];
                snap.Low = Low[barsAgo];
                snap.Close = Close[barsAgo];
                snap.Buy = liveBuy;
                snap.Sell = liveSell;
                snap.Delta = liveDelta;
                snap.DeltaSource = "LIVE_TAPE";
                // Tape-built deltas are flagged as unreliable, with zero VAP coverage.
                snap.DeltaReliable = false;
                snap.VapCoveragePct = 0.0;
                snap.BuyByPrice = new Dictionary<int, double>(liveBuyByPrice);
                snap.SellByPrice = new Dictionary<int, double>(liveSellByPrice);
                snap.TapeEvents = new List<TapeEvent>(); // V4: no coalesced live event markers.

                double maxV = 0;
                int maxKey = PriceToKey(Close[barsAgo]);

                HashSet<int> keys = new HashSet<int>();
                foreach (int k in snap.BuyByPrice.Keys) keys.Add(k);
                foreach (int k in snap.SellByPrice.Keys) keys.Add(k);

                foreach (int key in keys)
                {
                    double buy = GetMapValue(snap.BuyByPrice, key);
                    double sell = GetMapValue(snap.SellByPrice, key);
                    double sum = buy + sell;

                    if (sum > maxV)
                    {
                        maxV = sum;
                        maxKey = key;
                    }
                }

                snap.PocKey = maxKey;
                snap.PocVolume = maxV;
                // finalizeBar is passed through so the enrichment knows whether the bar is closed.
                AKNEnrichNativeOrderFlow(snap, "LIVE_FALLBACK", finalizeBar);
                return snap;
            }

            /// <summary>
            /// Assigns the aggressor side. A print within a quarter tick of the ask or above it is
            /// a buy, and one within a quarter tick of the bid or below it is a sell. Otherwise an
            /// uptick or downtick against the last price decides, then the previous side is
            /// repeated. The ask is tested first, so crossed quotes favour buy. Example: tick 0.25
            /// and ask 100.50, a print at 100.4375 is a buy. A result of 0 makes AddTapeTrade drop
            /// the print.
            /// </summary>
            private int ClassifyLiveTrade(double price)
            {
                if (liveLastAsk > 0 && price >= liveLastAsk - TickSize * 0.25)
                    return 1;

                if (liveLastBid > 0 && price <= liveLastBid + TickSize * 0.25)
                    return -1;

                if (liveLastPrice > 0)
                {
                    if (price > liveLastPrice)
                        return 1;
                    if (price < liveLastPrice)
                        return -1;
                }

                if (liveLastSide != 0)
                    return liveLastSide;

                return 0;
            }

            /// <summary>
            /// Returns -1 when there is no primary series or GetBar throws.
            /// </summary>
            private int GetPrimaryBarIndex(DateTime time)
            {
                try
                {
                    if (BarsArray != null && BarsArray.Length > 0 && BarsArray[0] != null)
                        return BarsArray[0].GetBar(time);
                }
                catch
                {
                }

                return -1;
            }

            /// <summary>
            /// Keys are whole tick counts, rounded away from zero at exact halves: tick 0.25 and
            /// price 100.125 give 400.5, which becomes 401. KeyToPrice multiplies back. TickSize
            /// must be positive.
            /// </summary>
            private int PriceToKey(double price)
            {
                return (int)Math.Round(price / TickSize, MidpointRounding.AwayFromZero);
            }

            private double KeyToPrice(int key)
            {
                return key * TickSize;
            }

            /// <summary>
            /// Accumulating by tick key merges prices that differ only by floating-point noise into
            /// one level.
            /// </summary>
            private void AddToMap(Dictionary<int, double> map, double price, double volume)
            {
                int key = PriceToKey(price);

                if (!map.ContainsKey(key))
                    map[key] = 0;

                map[key] += volume;
            }

            private double GetMapValue(Dictionary<int, double> map, int key)
            {
                double v;

                if (!map.TryGetValue(key, out v))
                    return 0;

                return v;
            }


            /// <summary>
            /// Picks the dominant print as the tape event with the largest volume; the strict
            /// comparison keeps the earlier event on ties. It then scores the bar: 35 for a big
            /// trade, 25 for a strong trade, 25 for delta confirmation and 15 when delta agrees
            /// with the dominant side, capped at 100. Example: dominant 300 against thresholds 100
            /// and 250, and delta 400 against confirm 300 on the same side, gives 100 and
            /// OF_BUY_CONFIRM.
            /// </summary>
            private void UpdateStrategyMetrics(BarOfSnapshot snap)
            {
                if (snap == null) return;

                lastBarDelta = snap.Delta;
                lastDominantSide = 0;
                lastDominantVolume = 0;
                lastDominantPrice = snap.Close;

                TapeEvent dominant = null;
                if (snap.TapeEvents != null)
                {
                    foreach (TapeEvent ev in snap.TapeEvents)
                    {
                        if (ev.Volume > lastDominantVolume)
                        {
                            lastDominantVolume = ev.Volume;
                            lastDominantSide = ev.Side;
                            lastDominantPrice = KeyToPrice(ev.Key);
                            dominant = ev;
                        }
                    }
                }


                // V4.1 diagnostics-only fallback.
                // Raw Tape Event markers remain exact. When a native VAP provider returns price/volume
                // maps but no separate raw trade list, allow the 1-minute volumetric bucket to populate
                // OF score / Context only. This never changes candle close, History Play deltas, or order logic.
                if (dominant == null && V1PUseVolumetricFallback)
                {
                    // The fallback requires the larger of the two big-trade thresholds, never less
                    // than 1. Buy levels are scanned first, and a sell level must strictly exceed
                    // them to win.
                    double fallbackMinimum = Math.Max(Math.Max(1, BigTradeMinVolume), Math.Max(1, BigTradeLargeVolume));
                    if (snap.BuyByPrice != null)
                    {
                        foreach (KeyValuePair<int, double> kv in snap.BuyByPrice)
                        {
                            if (kv.Value >= fallbackMinimum && kv.Value > lastDominantVolume)
                            {
                                lastDominantVolume = kv.Value;
                                lastDominantSide = 1;
                                lastDominantPrice = KeyToPrice(kv.Key);
                            }
                        }
                    }

                    if (snap.SellByPrice != null)
                    {
                        foreach (KeyValuePair<int, double> kv in snap.SellByPrice)
                        {
                            if (kv.Value >= fallbackMinimum && kv.Value > lastDominantVolume)
                            {
                                lastDominantVolume = kv.Value;
                                lastDominantSide = -1;
                                lastDominantPrice = KeyToPrice(kv.Key);
                            }
                        }
                    }
                }
                double score = 0;
                double absDelta = Math.Abs(snap.Delta);

                if (lastDominantVolume >= BigTradeMinVolume)
                    score += 35;
                if (lastDominantVolume >= StrategyStrongTradeVolume)
                    score += 25;
                if (absDelta >= StrategyDeltaConfirmVolume)
                    score += 25;
                // Math.Sign of a zero delta is 0, which never equals a non-zero side.
                if (lastDominantSide != 0 && Math.Sign(snap.Delta) == lastDominantSide)
                    score += 15;

                lastOfScore = Math.Min(100, score);

                // Reaching 75 needs at least the big-trade, strong-trade and agreement points, or
                // big-trade, strong-trade and delta points. The states without a side fall back to
                // raw delta compared with StrategyDeltaConfirmVolume.
                if (lastOfScore >= 75 && lastDominantSide > 0)
                    lastStrategyState = "OF_BUY_CONFIRM";
                else if (lastOfScore >= 75 && lastDominantSide < 0)
                    lastStrategyState = "OF_SELL_CONFIRM";
                else if (lastOfScore >= 50 && lastDominantSide > 0)
                    lastStrategyState = "OF_BUY_WATCH";
                else if (lastOfScore >= 50 && lastDominantSide < 0)
                    lastStrategyState = "OF_SELL_WATCH";
                else if (snap.Delta > StrategyDeltaConfirmVolume)
                    lastStrategyState = "DELTA_BUY";
                else if (snap.Delta < -StrategyDeltaConfirmVolume)
                    lastStrategyState = "DELTA_SELL";
                else
                    lastStrategyState = "WAIT";

                // Context scoring reads lastOfScore and the lastDominant* values set above, so it
                // must stay after them.
                if (EnableContextScoring)
                    UpdateContextMetrics(snap);
            }

            /// <summary>
            /// Adds a zone bonus (18 for session extremes, 15 at the bar high or low, 8 for the
            /// upper or lower band, 0 for MID). It adds 18 for a rejection and 12 for a
            /// continuation, capped at 100. Example: OF score 60 and BAR_HIGH (+15), with a
            /// sell-dominant bearish bar (+18), gives 93.
            /// </summary>
            private void UpdateContextMetrics(BarOfSnapshot snap)
            {
                lastContextTag = GetContextTag(snap, lastDominantPrice);

                double contextBonus = 0;

                if (lastContextTag == "UPPER_EXT" || lastContextTag == "LOWER_EXT")
                    contextBonus += 18;
                else if (lastContextTag == "BAR_HIGH" || lastContextTag == "BAR_LOW")
                    contextBonus += 15;
                else if (lastContextTag == "UPPER" || lastContextTag == "LOWER")
                    contextBonus += 8;

                // A rejection needs the dominant side to oppose the zone and the bar body to close
                // away from it: sellers high with a down bar, or buyers low with an up bar.
                bool priceRejectionAtUpper = (lastDominantSide < 0 && (lastContextTag == "UPPER_EXT" || lastContextTag == "BAR_HIGH" || lastContextTag == "UPPER") && snap.Close < snap.Open);
                bool priceRejectionAtLower = (lastDominantSide > 0 && (lastContextTag == "LOWER_EXT" || lastContextTag == "BAR_LOW" || lastContextTag == "LOWER") && snap.Close > snap.Open);

                bool continuationDown = (lastDominantSide < 0 && snap.Delta < -StrategyDeltaConfirmVolume && snap.Close < snap.Open);
                bool continuationUp = (lastDominantSide > 0 && snap.Delta > StrategyDeltaConfirmVolume && snap.Close > snap.Open);

                if (priceRejectionAtUpper || priceRejectionAtLower)
                    contextBonus += 18;

                if (continuationDown || continuationUp)
                    contextBonus += 12;

                lastContextScore = Math.Min(100, lastOfScore + contextBonus);

                // Tags are tried in priority order: rejections, then continuations, then watch
                // tags at the fixed score of 55.
                if (lastContextScore >= ContextMinScoreForSetup && priceRejectionAtUpper)
                    lastSetupTag = "SELL_REJECT";
                else if (lastContextScore >= ContextMinScoreForSetup && priceRejectionAtLower)
                    lastSetupTag = "BUY_REJECT";
                else if (lastContextScore >= ContextMinScoreForSetup && continuationDown)
                    lastSetupTag = "SELL_CONT";
                else if (lastContextScore >= ContextMinScoreForSetup && continuationUp)
                    lastSetupTag = "BUY_CONT";
                else if (lastContextScore >= 55 && lastDominantSide < 0)
                    lastSetupTag = "SELL_WATCH";
                else if (lastContextScore >= 55 && lastDominantSide > 0)
                    lastSetupTag = "BUY_WATCH";
                else
                    lastSetupTag = "WAIT";
            }

            /// <summary>
            /// First checks, in ticks, whether the event price is near the bar high or low.
            /// Otherwise it places the price within the session range. Example: session 100 to 110,
            /// event 109.6 and ExtremeZonePercent 10 give a position of 0.96, which is UPPER_EXT.
            /// The zone is clamped to 1 to 49 percent. Above 40 percent the fixed UPPER and LOWER
            /// bands can no longer be reached.
            /// </summary>
            private string GetContextTag(BarOfSnapshot snap, double eventPrice)
            {
                if (snap == null || eventPrice <= 0 || TickSize <= 0)
                    return "MID";

                double distHigh = Math.Abs(snap.High - eventPrice) / TickSize;
                double distLow = Math.Abs(eventPrice - snap.Low) / TickSize;

                if (distHigh <= EventExtremeDistanceTicks)
                    return "BAR_HIGH";
                if (distLow <= EventExtremeDistanceTicks)
                    return "BAR_LOW";

                double range = sessionHigh - sessionLow;
                // A session range of one tick or less returns MID, which avoids dividing by a
                // near-zero range.
                if (range <= TickSize)
                    return "MID";

                double pos = (eventPrice - sessionLow) / range;
                double extremeZone = Math.Max(1, Math.Min(49, ExtremeZonePercent)) / 100.0;

                if (pos >= (1.0 - extremeZone))
                    return "UPPER_EXT";
                if (pos <= extremeZone)
                    return "LOWER_EXT";
                if (pos >= 1.0 - 0.40)
                    return "UPPER";
                if (pos <= 0.40)
                    return "LOWER";

                return "MID";
            }


            /// <summary>
            /// Any underscore in the tag counts.
            /// </summary>
            private bool IsFusionValueTag(string tag)
            {
                if (string.IsNullOrEmpty(tag)) return false;
                return tag.IndexOf("_", StringComparison.Ordinal) >= 0;
            }

            /// <summary>
            /// Needs the D_ prefix and a VWAP_U or VWAP_L band anywhere in the tag.
            /// </summary>
            private bool IsDailyVwapBandTag(string tag)
            {
                if (string.IsNullOrEmpty(tag)) return false;
                return tag.StartsWith("D_", StringComparison.Ordinal)
                    && (tag.IndexOf("VWAP_U", StringComparison.Ordinal) >= 0
                        || tag.IndexOf("VWAP_L", StringComparison.Ordinal) >= 0);
            }

            private bool IsHtfOrStructuralAuctionEdge(string tag)
            {
                if (string.IsNullOrEmpty(tag)) return false;

                if (tag.StartsWith("M_", StringComparison.Ordinal) || tag.StartsWith("W_", StringComparison.Ordinal)
                    || tag.StartsWith("NM_", StringComparison.Ordinal) || tag.StartsWith("NW_", StringComparison.Ordinal))
                    return true;

                if (tag.StartsWith("ND_", StringComparison.Ordinal))
                {
                    if (tag.IndexOf("VAH", StringComparison.Ordinal) >= 0
                        || tag.IndexOf("VAL", StringComparison.Ordinal) >= 0
                        || tag.IndexOf("POC", StringComparison.Ordinal) >= 0)
                        return true;
                }

                // Profile HVN/LVN are high-signal context even when the prefix is N/M/W.
                if (tag.IndexOf("HVN", StringComparison.Ordinal) >= 0
                    || tag.IndexOf("LVN", StringComparison.Ordinal) >= 0)
                    return true;

                return false;
            }

            /// <summary>
            /// The score is a base from the timeframe prefix plus a bonus from the level type. The
            /// checks run in order, so VAH/VAL wins over POC and VWAP_U/L is tested before plain
            /// VWAP. Examples: NM_VAH gives 58+24=82, W_POC gives 32+14=46, and D_VWAP_U1 gives
            /// 10-4=6. Daily VWAP bands are capped at 16, and every other tag is clamped to 0 to
            /// 95.
            /// </summary>
            private int GetLevelImportanceScore(string tag)
            {
                if (string.IsNullOrEmpty(tag)) return 0;

                bool native = tag.StartsWith("NM_", StringComparison.Ordinal)
                           || tag.StartsWith("NW_", StringComparison.Ordinal)
                           || tag.StartsWith("ND_", StringComparison.Ordinal);
                bool monthly = tag.StartsWith("M_", StringComparison.Ordinal) || tag.StartsWith("NM_", StringComparison.Ordinal);
                bool weekly = tag.StartsWith("W_", StringComparison.Ordinal) || tag.StartsWith("NW_", StringComparison.Ordinal);
                bool daily = tag.StartsWith("D_", StringComparison.Ordinal) || tag.StartsWith("ND_", StringComparison.Ordinal);

                int baseScore = 8;
                if (monthly) baseScore = native ? 58 : 38;
                else if (weekly) baseScore = native ? V252IchiSpanB : 32;
                else if (daily) baseScore = native ? 42 : 10; // manual/global daily VWAP stays editorial.

                int edgeBonus = 0;
                if (tag.IndexOf("VAH", StringComparison.Ordinal) >= 0 || tag.IndexOf("VAL", StringComparison.Ordinal) >= 0)
                    edgeBonus = native ? 24 : (daily ? 10 : 18);
                else if (tag.IndexOf("POC", StringComparison.Ordinal) >= 0)
                    edgeBonus = native ? 16 : (daily ? 6 : 14);
                else if (tag.IndexOf("HVN", StringComparison.Ordinal) >= 0 || tag.IndexOf("LVN", StringComparison.Ordinal) >= 0)
                    edgeBonus = daily ? 8 : 18;
                else if (tag.IndexOf("VWAP_U", StringComparison.Ordinal) >= 0 || tag.IndexOf("VWAP_L", StringComparison.Ordinal) >= 0)
                    edgeBonus = native ? 18 : (daily ? -4 : 16);
                else if (tag.IndexOf("VWAP", StringComparison.Ordinal) >= 0)
                    edgeBonus = native ? 12 : (daily ? 2 : 12);

                int score = baseScore + edgeBonus;

                // Hard guard: daily VWAP should never outrank weekly/monthly fusion because it keeps changing.
                if (IsDailyVwapBandTag(tag))
                    return Math.Min(16, score);

                return Math.Max(0, Math.Min(95, score));
            }

            /// <summary>
            /// Plain substring tests, so a tag containing both HIGH and LOW is both an upper and a
            /// lower tag.
            /// </summary>
            private bool IsUpperLevelTag(string tag)
            {
                if (string.IsNullOrEmpty(tag)) return false;
                return tag.Contains("VAH") || tag.Contains("UPPER") || tag.Contains("HIGH");
            }

            private bool IsLowerLevelTag(string tag)
            {
                if (string.IsNullOrEmpty(tag)) return false;
                return tag.Contains("VAL") || tag.Contains("LOWER") || tag.Contains("LOW");
            }

            /// <summary>
            /// The out values default to NaN and double.MaxValue. When fusion labels are off or no
            /// core edge is selected, it returns lastContextTag. Otherwise it also stores the
            /// chosen edge's selection, cluster and retest scores in the lastV35* fields.
            /// </summary>
            private string GetNearestValueFusionInfo(double price, out double nearestPrice, out double distanceTicks)
            {
                nearestPrice = double.NaN;
                distanceTicks = double.MaxValue;

                CoreEdgeCandidate selected;
                if (!EnableFusionLabels || !TrySelectCoreEdge(price, out selected))
                    return lastContextTag;

                nearestPrice = selected.Price;
                distanceTicks = selected.DistanceTicks;
                lastV35SelectedEdgeScore = selected.SelectionScore;
                lastV35ClusterCount = selected.ClusterCount;
                lastV35RetestScore = selected.RetestScore;

                return selected.Tag;
            }
    }
}
