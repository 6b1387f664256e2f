/*
 * Turns order-by-order (MBO) book state into chart output in three ways: it draws impact markers
 * for a bar snapshot, records deduplicated pulses into a bounded, time-limited queue, and builds
 * render-ready lists of heat trails, order lifecycles and per-price queue cells. The marker path
 * runs a fixed series of gates, and any of them can stop it before the last-event maps are written
 * or the event is committed. The snapshot builders copy fields into new snapshot objects rather
 * than handing out the live state. Building order cells also writes queue-rank data back into
 * lifecycle state, so that call has side effects beyond its result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using System.Security.Cryptography;
using System.Xml.Serialization;
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Forms;
using NinjaTrader.Gui.SuperDom;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // =====================================================================
        // v2.9.2 MBO Pulse + Full SQX Price-Queue Snapshot
        // =====================================================================

        // MBO pulse tape state

        // Strict full-queue order map.

        // Sprint 2.8.3 level-only candle event state
        
        private SimpleFont smallFont = new SimpleFont("Consolas", 8);

        // -------- v3.0.0 MBO chart/event bridge --------
        [NinjaScriptProperty]
        [Display(Name = "V283 MBO Candle Display Mode", Order = 10763078, GroupName = "07. SIMULATION / DISPLAY")]
        public int V283MboCandleDisplayMode { get; set; }

        /// <summary>
        /// Sets how far the label sits beyond the bar's low or high. The triangle uses this offset
        /// minus four, but never less than four ticks: an offset of 10 gives a label at 10 ticks
        /// and a triangle at 6, while an offset of 6 gives a triangle at 4.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "V283 MBO Candle Offset Ticks", Order = 10763079, GroupName = "07. SIMULATION / DISPLAY")]
        public int V283MboCandleOffsetTicks { get; set; }

        /// <summary>
        /// When true, V283RenderMboEvents draws only if V304HasQualifiedMboLocation finds a
        /// qualified location on the impact's side.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "V283 MBO Events Near Edge Only", Order = 10763080, GroupName = "07. SIMULATION / DISPLAY")]
        public bool V283MboEventsNearEdgeOnly { get; set; }

        /// <summary>
        /// Both this flag and a display mode above zero are required, or V283RenderMboEvents
        /// returns at once.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "V283 Show MBO Events On Chart", Order = 10763081, GroupName = "07. SIMULATION / DISPLAY")]
        public bool V283ShowMboEventsOnChart { get; set; }

        /// <summary>
        /// Suppresses only a marker on the same side as a confirmed setup; an opposite-side impact
        /// is still drawn.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "V283 Suppress MBO Candle When Current Setup", Order = 10763082, GroupName = "07. SIMULATION / DISPLAY")]
        public bool V283SuppressMboCandleWhenSetup { get; set; }

        // ---- Heat-Map trail parameters (v2.9.2) ----
        [NinjaScriptProperty]
        [Display(Name = "V292 Heatmap Max Trails", Order = 11092800, GroupName = "36. V292 MBO PULSE / HEATMAP")]
        public int V292HeatmapMaxTrails { get; set; }

        // ---- Tape retention (v2.9.2) ----

        // v3.0.4 = ELITE MBO CHART FILTER parameters



        private void V283RenderMboEvents(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            if (!V283ShowMboEventsOnChart || V283MboCandleDisplayMode <= 0) return;
            // Markers are drawn only in the Realtime state, so historical bars processed on load
            // get none.
            if (snap == null || f == null || TickSize <= 0.0 || State != NinjaTrader.NinjaScript.State.Realtime) return;
            if (!f.MboHealthy || !f.MboDecisionEligible) return;

            // v296 = UNIFIED ELITE MBO IMPACT SOURCE
            if (!V296UseImpactQualifiedMbo) return;
            V296MboImpactResult impact = V296ResolveBestMboImpact(snap, f);
            bool hasImpact = impact != null && impact.Qualified;
            bool v296EliteValidated = false;
            if (!hasImpact) return;

            // v356d = MBO ELITE VISUAL + RUNTIME DECISION EXACTNESS.
            string v356dMboPolicyReason;
            // A policy rejection is counted in the suppression counter and returns before any
            // last-bar map is touched.
            if (!V356DPassEliteMboChartPolicy(snap, f, impact, out v356dMboPolicyReason))
            {
                v356dEliteMboMarkersSuppressed++;
                return;
            }

            // The location check runs if either flag asks for it; its reason string is not used.
            if (V283MboEventsNearEdgeOnly || V296RequireImportantLocation)
            {
                string importantReason;
                bool hasImportant = V304HasQualifiedMboLocation(snap, impact.Side, out importantReason);
                if (!hasImportant) return;
            }

            // A setup counts as confirmed only when the chart flag is set, the side is non-zero
            // and the family is not "NONE".
            bool setupConfirmed = f.SetupChartConfirmed && f.SetupSide != 0 && f.SetupFamily != "NONE";
            if (V283SuppressMboCandleWhenSetup && setupConfirmed && impact.Side == f.SetupSide) return;

            string v356dGateReason;
            // An arbiter rejection is counted in the same suppression counter as the policy gate.
            if (!V356DPassMboEpisodeArbiter(snap, impact, out v356dGateReason))
            {
                v356dEliteMboMarkersSuppressed++;
                return;
            }
            // The key pairs the impact code with its side, for example "MBO_R|1", so each code
            // tracks bull and bear episodes separately.
            string episodeKey = impact.Code + "|" + impact.Side.ToString();

            int barsAgo = V237PrimaryBarsAgo(snap.BarIndex);
            // A negative value means the snapshot's bar cannot be mapped to a primary-series
            // offset; returning here leaves all state unchanged.
            if (barsAgo < 0) return;

            // The last-event maps and side bars are written only after every gate has passed, so
            // rejected impacts never count as recent events.
            v283LastMboEventBar[episodeKey] = snap.BarIndex;
            if (impact.Side > 0) v296LastImpactBullBar = snap.BarIndex;
            else v296LastImpactBearBar = snap.BarIndex;

            // The event is committed before drawing, once the bar offset is known to be valid.
            V356DCommitMboChartEvent(snap, impact);
            bool bull = impact.Side > 0;
            // For a bull impact with an offset of 10, the triangle sits 6 ticks below the low and
            // the label 10 ticks below it; bear impacts mirror this above the high.
            double wickPrice = bull
                ? snap.Low - Math.Max(4, V283MboCandleOffsetTicks - 4) * TickSize
                : snap.High + Math.Max(4, V283MboCandleOffsetTicks - 4) * TickSize;
            double textPrice = bull
                ? snap.Low - V283MboCandleOffsetTicks * TickSize
                : snap.High + V283MboCandleOffsetTicks * TickSize;
            Brush c = v296EliteValidated ? (bull ? Brushes.DarkCyan : Brushes.DarkGoldenrod)
                      : impact.Code == "MBO_R" ? (bull ? Brushes.LimeGreen : Brushes.OrangeRed)
                      : (bull ? Brushes.DeepSkyBlue : Brushes.Gold);
            // v292 = MBO markers are code-stamped MC/MR/MW.
            string markerCode = v296EliteValidated ? "MW" : impact.Code == "MBO_R" ? "MR" : "MC";
            // The tag is built from the marker code, the bar index and the side. A later draw for
            // the same bar and side then replaces the existing objects instead of stacking
            // duplicates.
            string tag = "RENMETO_MBO_IMPACT_" + markerCode + "_" + snap.BarIndex.ToString() + "_" + impact.Side.ToString();

            if (bull)
            {
                Draw.TriangleUp(this, tag + "_T", false, barsAgo, wickPrice, c);
                // The white triangle sits one tick further from the bar than the coloured one.
                if (hasImpact) Draw.TriangleUp(this, tag + "_T2", false, barsAgo, wickPrice - TickSize, Brushes.White);
            }
            else
            {
                Draw.TriangleDown(this, tag + "_T", false, barsAgo, wickPrice, c);
                if (hasImpact) Draw.TriangleDown(this, tag + "_T2", false, barsAgo, wickPrice + TickSize, Brushes.White);
            }
            // The score is rounded to a whole number, so a bull MBO_R impact scoring 72.6 is
            // labelled "MR+73".
            string label = markerCode + (bull ? "+" : "-") + Math.Round(impact.Score, 0).ToString("0");
            // The driver name is added only when it is set and is something other than the generic
            // "MBO".
            if (V304ShowPrimaryMboDriver && !string.IsNullOrEmpty(impact.PrimaryDriver) && impact.PrimaryDriver != "MBO")
                label = label + " " + impact.PrimaryDriver;
            Draw.Text(this, tag + "_TXT", false, label, barsAgo, textPrice,
                0, c, smallFont, System.Windows.TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);
        }

        private void V292AddPulse(string code, int side, double price, double score, long volume,
            string orderId, string reason, DateTime now)
        {
            // A pulse with no side, no code or a score of zero or less is ignored.
            if (side == 0 || string.IsNullOrEmpty(code) || score <= 0.0) return;

            // Falls back to tick index 0 when the tick size or price is not positive, so such
            // pulses share one dedup key per code and side.
            int px = TickSize > 0.0 && price > 0.0 ? PriceToTickIndex(price) : 0;
            string key = code + "|" + side.ToString() + "|" + px.ToString();
            DateTime last;
            // Repeats of the same code, side and tick within 180 ms are dropped; the stored
            // timestamp is refreshed only when a pulse is accepted.
            if (v291PulseDedup.TryGetValue(key, out last) && (now - last).TotalMilliseconds < 180.0) return;
            v291PulseDedup[key] = now;

            V292MboPulse pulse = new V292MboPulse();
            pulse.TimeUtc = now;
            pulse.BarIndex = CurrentBar;
            pulse.Code = code;
            pulse.Side = side;
            pulse.Price = price;
            // Score is clamped to 0–100 and volume to zero or more before the pulse is queued.
            pulse.Score = Math.Max(0.0, Math.Min(100.0, score));
            pulse.Volume = Math.Max(0L, volume);
            pulse.OrderId = orderId ?? "";
            pulse.Reason = reason ?? "NONE";

            v291MboPulses.Enqueue(pulse);
            v291LifecycleEvents++;

            // The nested Max makes retention at least 10 seconds; a setting of 5 becomes 10.
            int retentionSeconds = Math.Max(8, Math.Max(10, V292TapeZoneRetentionSeconds));
            // The queue is in insertion order, so trimming removes the oldest pulses until both
            // the count cap and the age window are met.
            while (v291MboPulses.Count > AKR_MBO_PULSE_MAX_COUNT ||
                   (v291MboPulses.Count > 0 && (now - v291MboPulses.Peek().TimeUtc).TotalSeconds > retentionSeconds))
                v291MboPulses.Dequeue();

            // Once the dedup map passes 2500 keys, entries older than 30 seconds are removed, up
            // to V410PruneMapCap per call. The keys are collected into a list first because
            // removing from a dictionary while enumerating it throws.
            if (v291PulseDedup.Count > 2500)
            {
                DateTime cut = now.AddSeconds(-30.0);
                List<string> stale = v291PulseDedup.Where(x => x.Value < cut)
                    .Select(x => x.Key).Take(V410PruneMapCap).ToList();
                for (int i = 0; i < stale.Count; i++) v291PulseDedup.Remove(stale[i]);
            }
        }

        // v2.9.2 — build heat-trail render snapshot.
        private List<V292HeatTrailRenderSnapshot> V292BuildHeatRenderSnapshot(DateTime now)
        {
            // Active trails sort ahead of inactive ones, then by best quality. The cap is at least
            // 10 trails even when the property is set lower.
            return v291HeatTrails.Values
                .Where(x => x != null)
                .OrderByDescending(x => x.IsActive)
                .ThenByDescending(x => x.BestQuality)
                .Take(Math.Max(10, V292HeatmapMaxTrails))
                .Select(x => new V292HeatTrailRenderSnapshot
                {
                    Side = x.Side,
                    Price = x.Price,
                    FirstBar = x.FirstBar,
                    LastBar = x.LastBar,
                    CurrentVolume = x.CurrentVolume,
                    MaxVolume = x.MaxVolume,
                    MaxOrders = x.MaxOrders,
                    Quality = x.BestQuality,
                    TouchCount = x.TouchCount,
                    IsEdge = x.IsEdge,
                    IsIceberg = x.IsIceberg,
                    IsActive = x.IsActive,
                    Class = x.Class
                })
                .ToList();
        }

        private List<V292LifecycleRenderSnapshot> V292BuildLifecycleRenderSnapshot(DateTime now)
        {
            // Only iceberg, trapped, or high-scoring flip lifecycles (score 65 or more) are kept;
            // working ones come first, then by score, up to 40.
            return v291MboLifecycle.Values
                .Where(x => x != null && (x.IsExactRefillIceberg || x.IsAggressiveIceberg || x.IsSyntheticIceberg || x.IsTrapped || (x.IsFlip && x.Score >= 65.0)))
                .OrderByDescending(x => x.IsWorking)
                .ThenByDescending(x => x.Score)
                .Take(40)
                .Select(x => new V292LifecycleRenderSnapshot
                {
                    OrderId = x.OrderId,
                    Side = x.Side,
                    OriginPrice = x.OriginPrice,
                    CurrentPrice = x.CurrentPrice,
                    OriginBar = x.OriginBar,
                    LastBar = x.LastBar,
                    CurrentDisplayed = x.CurrentDisplayed,
                    ConsumedVolume = x.ConsumedVolume,
                    AggressivePartVolume = x.AggressivePartVolume,
                    RefillCount = x.RefillCount,
                    MoveCount = x.MoveCount,
                    Score = x.Score,
                    IsWorking = x.IsWorking,
                    IsTrapped = x.IsTrapped,
                    Class = x.Class,
                    Quality = x.Quality
                })
                .ToList();
        }

        private List<V292MboOrderCellSnapshot> V292BuildOrderCells(int tickKey, bool isBid, DateTime now)
        {
            List<V292MboOrderCellSnapshot> result = new List<V292MboOrderCellSnapshot>();
            V281MboPriceLevel level;
            // An unknown or null price level yields an empty list, not null.
            if (!v281MboLevels.TryGetValue(tickKey, out level) || level == null) return result;
            string wantedSide = isBid ? "BID" : "ASK";
            List<V281MboOrderState> orders = new List<V281MboOrderState>();
            // Each id listed at the level is checked again against the order map. An order whose
            // quantity is gone, whose tick has changed or whose side differs is skipped.
            foreach (string oid in level.OrderIds)
            {
                V281MboOrderState state;
                if (!v281MboOrders.TryGetValue(oid, out state) || state == null) continue;
                if (state.Quantity <= 0L || state.TickKey != tickKey) continue;
                if (!string.Equals(state.Side, wantedSide, StringComparison.Ordinal)) continue;
                orders.Add(state);
            }
            // Orders without a positive priority or sequence sort last, using long.MaxValue. With
            // priorities 5, 0 and 3 the order becomes 3, 5, 0, and first-seen time breaks any
            // remaining ties. The list is capped at 160.
            orders = orders
                .OrderBy(x => x.Priority > 0L ? x.Priority : long.MaxValue)
                .ThenBy(x => x.Sequence > 0L ? x.Sequence : long.MaxValue)
                .ThenBy(x => x.FirstSeenUtc)
                .Take(160)
                .ToList();

            for (int i = 0; i < orders.Count; i++)
            {
                V281MboOrderState s = orders[i];
                string oid = s.OrderId ?? "";
                V292MboOrderCellSnapshot cell = new V292MboOrderCellSnapshot();
                cell.OrderId = oid;
                // Ids longer than five characters keep only their last five, so "ABCDEFG" shows as
                // "CDEFG".
                cell.OrderIdShort = oid.Length <= 5 ? oid : oid.Substring(oid.Length - 5);
                cell.Quantity = Math.Max(0L, s.Quantity);
                // MaxQuantity is raised to at least the current quantity, so a stale maximum never
                // shows below the live size.
                cell.MaxQuantity = Math.Max(cell.Quantity, s.MaxQuantity);
                cell.Priority = s.Priority;
                cell.Sequence = s.Sequence;
                // Ranks start at 1; ranks 1 to 3 are flagged as the queue front.
                cell.QueueRank = i + 1;
                cell.RefillCount = Math.Max(0, s.RefillCount);
                // A first-seen time of DateTime.MinValue means the time is unknown, so age reports
                // as 0.
                cell.AgeSeconds = s.FirstSeenUtc == DateTime.MinValue ? 0.0 : Math.Max(0.0, (now - s.FirstSeenUtc).TotalSeconds);
                cell.IsQueueFront = i < 3;
                cell.IsReload = cell.RefillCount > 0;
                // Counts as recently reduced only if a decrease was recorded within the last 3
                // seconds.
                cell.WasReducedRecently = s.LastDecreaseUtc != DateTime.MinValue && (now - s.LastDecreaseUtc).TotalSeconds <= 3.0;
                // This may create lifecycle state. The lifecycle's last rank is then overwritten,
                // and its best rank keeps the lowest rank seen so far.
                V292MboLifecycleState lifecycle = V292GetOrCreateLifecycle(s, now);
                // If no lifecycle is returned, the cell's iceberg, flip, spoof and score fields
                // keep their defaults.
                if (lifecycle != null)
                {
                    lifecycle.LastQueueRank = cell.QueueRank;
                    lifecycle.BestQueueRank = Math.Min(lifecycle.BestQueueRank, cell.QueueRank);
                    cell.IsIceberg = lifecycle.IsExactRefillIceberg;
                    cell.IsAggressiveOrder = lifecycle.AggressivePartVolume > 0L;
                    cell.IsAggressiveIceberg = lifecycle.IsAggressiveIceberg;
                    cell.IsTrappedIceberg = lifecycle.IsTrapped;
                    cell.IsSyntheticIceberg = lifecycle.IsSyntheticIceberg;
                    cell.IsFlip = lifecycle.IsFlip;
                    cell.IsSpoof = lifecycle.IsSpoof;
                    cell.ConsumedVolume = lifecycle.ConsumedVolume;
                    cell.AggressivePartVolume = lifecycle.AggressivePartVolume;
                    cell.LifecycleScore = lifecycle.Score;
                    cell.LifecycleClass = lifecycle.Class;
                }

                // v292o = pre-format render strings once per order cell.
                cell.V53QuantityText = cell.Quantity.ToString(CultureInfo.InvariantCulture);
                cell.V53QueueRankText = cell.QueueRank.ToString(CultureInfo.InvariantCulture);
                cell.V53RefillCountText = cell.RefillCount.ToString(CultureInfo.InvariantCulture);
                result.Add(cell);
            }
            return result;
        }
    }
}
