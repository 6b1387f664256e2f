/*
 * Detects a small set of validated setups on a bar and turns each hit into a chart entry marker
 * drawn one bar later at that bar's open. On the signal bar, V358RenderValidatedCommercialSetups
 * runs the strict detectors. It passes each hit through the label whitelist into
 * V347QueuePendingLiveBox, which keeps one pending box per signal bar. When a later bar arrives,
 * V347ProcessPendingLiveBoxes hands each queued box to V347DrawLiveBoxResolved, which applies
 * chase, invalidation and same-box filters before drawing, adding risk lines and writing an audit
 * row. The pending list and its key set, the per-episode bar, price and score dictionaries,
 * v267ChartMarkerKeys and v356gLastMidasEpisodeUtc carry state between bars, alongside helpers
 * that count evidence families and gate MIDAS first-touch episodes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.SuperDom;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Returns how many independent evidence families agree with side, from 0 to 4: force,
        /// footprint, delta and exhaustion. Each family adds at most one even if several of its
        /// conditions hold. nearEdge swaps thresholds, for example sweep needs
        /// V354ChallengeMinForce near an edge but 80 elsewhere. Example: away from an edge, a
        /// same-side sweep scoring 85 plus a same-side delta bar of -80 gives 2.
        /// </summary>
        private int V353IndependentEvidenceFamilies(V238ResearchFeatureSnapshot f, int side, bool nearEdge)
        {
            // Without a snapshot or a direction no family can agree, so the count is zero.
            if (f == null || side == 0)
                return 0;

            int families = 0;

            bool forceFamily =
                (f.SweepSide == side && f.SweepScore >= (nearEdge ? V354ChallengeMinForce : 80d))
                || (f.RejectionSide == side && f.RejectionScore >= (nearEdge ? 50d : V354StrongDefense))
                || (f.AggressionFailureSide == side && f.AggressionFailureScore >= V354ChallengeMinForce);
            if (forceFamily)
                families++;

            // Absorption counts only near an edge and only when it is not a proxy; footprint
            // quality counts anywhere but needs an exact footprint.
            bool footprintFamily =
                (nearEdge && f.AbsorptionSide == side && !f.AbsorptionIsProxy && f.AbsorptionScore >= 65d)
                || (f.V294FpQualitySide == side && f.V294FpQualityScore >= 65d && f.FootprintExact);
            if (footprintFamily)
                families++;

            // The delta bar test uses the absolute value, so direction comes only from
            // DeltaBarSide, not from the sign of the value.
            bool deltaFamily =
                (f.CvdDivergenceSide == side && f.CvdDivergenceScore >= (nearEdge ? V354StrongDefense : AKR_V2_STALE_S))
                || (f.DeltaBarSide == side && Math.Abs(f.DeltaBarValue) >= 75d)
                || (f.DeltaLadderSide == side && f.DeltaLadderScore >= 75d);
            if (deltaFamily)
                families++;

            // Exhaustion is its own family with the same edge-dependent threshold pattern as the
            // sweep test.
            if (f.ExhaustionSide == side && f.ExhaustionScore >= (nearEdge ? V354ChallengeMinForce : 80d))
                families++;

            return families;
        }

        /// <summary>
        /// True when any first-touch signal is present or when a same-side sweep reaches
        /// V354ChallengeMinForce. The first-touch flags and the text tokens ignore side, so a first
        /// touch on either side qualifies.
        /// </summary>
        private bool V353FirstTouchOrSweep(V238ResearchFeatureSnapshot f, string combined, int side)
        {
            if (f == null || side == 0)
                return false;

            bool firstTouch = f.V252NearestLevelFirstTouch
                || f.V252Vwap2FirstTouch
                || f.V257NearestPoolFirstTouch
                || f.V257NearestMidasFirstTouch
                || f.ConfluenceCanonicalFirstTouch
                || V319ContainsAny(combined, new string[] { "FIRST_TOUCH", "FIRST_MITIGATION", "FIRST_RETEST" });
            bool sweep = f.SweepSide == side && f.SweepScore >= V354ChallengeMinForce;
            return firstTouch || sweep;
        }

        /// <summary>
        /// Builds a text key that names the nearest MIDAS anchor the same way on every bar. When
        /// the anchor is found by Id, the key is source, side, anchor time to the minute in UTC and
        /// a price key. Otherwise it falls back to source, side and the rounded VWAP key, and a NaN
        /// VWAP gives "V0", e.g. "MIDAS|1|V0".
        /// </summary>
        private string V356GStableMidasAnchorKey(V238ResearchFeatureSnapshot f)
        {
            if (f == null)
                return "MIDAS_NA";

            V257MidasAnchor anchor = null;
            if (!string.IsNullOrEmpty(f.V257NearestMidasId))
                anchor = v257MidasAnchors.FirstOrDefault(x => x != null && x.Id == f.V257NearestMidasId);

            if (anchor != null)
            {
                // The anchor bar may have no stored snapshot, in which case the time part becomes
                // TIME_NA rather than failing.
                BarOfSnapshot anchorSnap = V301GetSnapshot(anchor.AnchorBar);
                DateTime anchorUtc = anchorSnap == null ? DateTime.MinValue : V356GCanonicalUtc(anchorSnap.Time);
                // Invariant culture keeps the time part the same on every machine, so keys written
                // on one run match lookups on another.
                return (anchor.Source ?? "MIDAS") + "|" + anchor.Side.ToString() + "|"
                    + (anchorUtc == DateTime.MinValue ? "TIME_NA" : anchorUtc.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture))
                    + "|P" + PriceToKey(anchor.AnchorPrice).ToString();
            }

            int vwapKey = double.IsNaN(f.V257NearestMidasVwap) ? 0 : PriceToKey(f.V257NearestMidasVwap);
            return (f.V257NearestMidasSource ?? "MIDAS") + "|" + f.V257NearestMidasSide.ToString() + "|V" + vwapKey.ToString();
        }

        /// <summary>
        /// Read-only check that reports whether this anchor and side had a recorded episode within
        /// 180 minutes in either direction. Missing inputs count as blocked, while a missing time
        /// on either side counts as not blocked.
        /// </summary>
        private bool V356GMidasEpisodeBlocked(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side)
        {
            if (snap == null || f == null || side == 0)
                return true;

            // The key must be built exactly as in V353AllowMidasFirstTouchEpisode so both read the
            // same dictionary entry.
            string episodeKey = "V353_MIDAS_FIRST_TOUCH|" + V356GStableMidasAnchorKey(f) + "|" + side.ToString();
            DateTime lastUtc;
            DateTime nowUtc = V356GCanonicalUtc(snap.Time);
            if (v356gLastMidasEpisodeUtc.TryGetValue(episodeKey, out lastUtc) && lastUtc != DateTime.MinValue && nowUtc != DateTime.MinValue)
                return Math.Abs((nowUtc - lastUtc).TotalMinutes) <= 180d;
            return false;
        }

        /// <summary>
        /// Check-and-record version of V356GMidasEpisodeBlocked. Example: last episode at 10:00 and
        /// now 12:30 is 150 minutes, so it returns false; at 13:01 it is 181 minutes, so the time
        /// is stored and it returns true.
        /// </summary>
        private bool V353AllowMidasFirstTouchEpisode(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side)
        {
            if (snap == null || f == null || side == 0)
                return false;

            string episodeKey = "V353_MIDAS_FIRST_TOUCH|" + V356GStableMidasAnchorKey(f) + "|" + side.ToString();
            DateTime nowUtc = V356GCanonicalUtc(snap.Time);
            DateTime lastUtc;
            if (v356gLastMidasEpisodeUtc.TryGetValue(episodeKey, out lastUtc) && lastUtc != DateTime.MinValue && nowUtc != DateTime.MinValue)
            {
                if (Math.Abs((nowUtc - lastUtc).TotalMinutes) <= 180d)
                    return false;
            }

            // State is written only when allowed, so repeated blocked touches do not push the
            // 180-minute window forward.
            v356gLastMidasEpisodeUtc[episodeKey] = nowUtc;
            // Seeding the chart-box bar and price under this key lets later same-box checks that
            // use the same key see this episode.
            v318cLastChartBoxBarByEpisode[episodeKey] = snap.BarIndex;
            v318cLastChartBoxPriceByEpisode[episodeKey] = snap.Close;
            return true;
        }

        // --- V347 Pending Live Box: next-open only, never repaint-first ---
        private void V347QueuePendingLiveBox(BarOfSnapshot snap, int side, string text, bool entry, string keyPrefix, string edgeFamily, string edgeTag, double distTicks)
        {
            // Queues a setup so it can be drawn at the next bar's open, keeping at most one
            // candidate per signal bar.
            if (snap == null || side == 0)
                return;

            // Label and priority come from the same inputs the draw step uses, so arbitration and
            // drawing agree on what the setup is.
            string label = V318KCompactBoxLabel(text, keyPrefix, edgeTag, side);
            int priority = V353SetupPriority(label, keyPrefix);

            List<V347PendingLiveBox> sameBar = v347PendingLiveBoxes
                .Where(x => x != null && x.SignalSnap != null && x.SignalSnap.BarIndex == snap.BarIndex)
                .ToList();

            if (sameBar.Count > 0)
            {
                V347PendingLiveBox best = sameBar
                    .OrderByDescending(x => x.Priority)
                    .ThenBy(x => double.IsNaN(x.DistTicks) ? double.MaxValue : Math.Abs(x.DistTicks))
                    .FirstOrDefault();
                if (best != null)
                {
                    double bestDist = double.IsNaN(best.DistTicks) ? double.MaxValue : Math.Abs(best.DistTicks);
                    double newDist = double.IsNaN(distTicks) ? double.MaxValue : Math.Abs(distTicks);
                    // The queued box wins on higher priority, or on equal priority with an equal
                    // or smaller distance, where NaN counts as infinitely far. Example: queued
                    // priority 3 at 4 ticks beats a new priority 3 at 6 ticks, but a new priority
                    // 4 replaces it.
                    if (best.Priority > priority || (best.Priority == priority && bestDist <= newDist))
                        return;
                }

                // Every same-bar entry and its key are removed before the newcomer is added, so a
                // stale key cannot block the Add below.
                foreach (V347PendingLiveBox old in sameBar)
                {
                    if (!string.IsNullOrEmpty(old.PendingKey))
                        v347PendingLiveBoxKeys.Remove(old.PendingKey);
                    v347PendingLiveBoxes.Remove(old);
                }
            }

            // The key holds only the bar index, so the set enforces one pending box per signal bar
            // even if the list and set drift apart.
            string pendingKey = "V353_PENDING_ARBITER|" + snap.BarIndex.ToString();
            if (!v347PendingLiveBoxKeys.Add(pendingKey))
                return;

            v347PendingLiveBoxes.Add(new V347PendingLiveBox
            {
                SignalSnap = snap,
                Side = side,
                Text = text,
                Entry = entry,
                KeyPrefix = keyPrefix,
                EdgeFamily = edgeFamily,
                EdgeTag = edgeTag,
                DistTicks = distTicks,
                PendingKey = pendingKey,
                Priority = priority
            });

            // Pruning runs only once the list exceeds V398_WARMUP_BARS entries, then drops nulls
            // and boxes more than 5 bars older than the current signal bar.
            if (v347PendingLiveBoxes.Count > V398_WARMUP_BARS)
            {
                int cut = snap.BarIndex - 5;
                foreach (V347PendingLiveBox stale in v347PendingLiveBoxes
                    .Where(x => x == null || x.SignalSnap == null || x.SignalSnap.BarIndex < cut)
                    .ToList())
                {
                    if (stale != null && !string.IsNullOrEmpty(stale.PendingKey))
                        v347PendingLiveBoxKeys.Remove(stale.PendingKey);
                    v347PendingLiveBoxes.Remove(stale);
                }
            }
        }

        /// <summary>
        /// Resolves queued boxes against a newer bar. Every box whose signal bar is older than
        /// entrySnap is removed, but only a box exactly one bar older is drawn; boxes skipped by a
        /// gap are discarded silently.
        /// </summary>
        private void V347ProcessPendingLiveBoxes(BarOfSnapshot entrySnap)
        {
            if (entrySnap == null || v347PendingLiveBoxes.Count == 0)
                return;

            // Iterating over a copy allows removal from the live list inside the loop.
            foreach (V347PendingLiveBox box in v347PendingLiveBoxes.ToList())
            {
                // Boxes from this bar or later stay queued for a future call.
                if (box == null || box.SignalSnap == null || entrySnap.BarIndex <= box.SignalSnap.BarIndex)
                    continue;

                if (entrySnap.BarIndex == box.SignalSnap.BarIndex + 1)
                    V347DrawLiveBoxResolved(box.SignalSnap, entrySnap, box.Side, box.Text, box.Entry, box.KeyPrefix, box.EdgeFamily, box.EdgeTag, box.DistTicks, box.Priority);

                if (!string.IsNullOrEmpty(box.PendingKey))
                    v347PendingLiveBoxKeys.Remove(box.PendingKey);
                v347PendingLiveBoxes.Remove(box);
            }
        }

        /// <summary>
        /// Draws the entry marker only when the entry bar directly follows the signal bar and every
        /// filter passes; all episode state is written only after the last filter.
        /// </summary>
        private void V347DrawLiveBoxResolved(BarOfSnapshot signalSnap, BarOfSnapshot entrySnap, int side, string text, bool entry, string keyPrefix, string edgeFamily, string edgeTag, double distTicks, int priority)
        {
            if (signalSnap == null || entrySnap == null || side == 0 || TickSize <= 0d || ChartControl == null)
                return;
            if (!entry)
                return;
            if (entrySnap.BarIndex != signalSnap.BarIndex + 1)
                return;

            // A negative bars-ago means the entry bar cannot be addressed on the primary series,
            // so nothing is drawn.
            int barsAgo = V237PrimaryBarsAgo(entrySnap.BarIndex);
            if (barsAgo < 0)
                return;

            string label = V318KCompactBoxLabel(text, keyPrefix, edgeTag, side);
            string episodeKey = (keyPrefix ?? "BOX") + "|" + label + "|" + side.ToString() + "|" + (edgeFamily ?? "NO_EDGE");
            int lastBar = -999999;
            double lastPrice = 0d;
            double entryPrice = entrySnap.Open;

            string setupText = ((keyPrefix ?? string.Empty) + "|" + (text ?? string.Empty)).ToUpperInvariant();
            // Runner and scalp are recognised from text tokens; runners allow 18 ticks of chase,
            // scalps 10, others V356DMboSameSideEpisodeTicks.
            bool isRunner = setupText.IndexOf("RUN_", StringComparison.Ordinal) >= 0 || setupText.StartsWith("R-", StringComparison.Ordinal);
            bool isScalp = setupText.IndexOf("SCL_", StringComparison.Ordinal) >= 0 || setupText.StartsWith("S-", StringComparison.Ordinal);
            double maxChaseTicks = isRunner ? 18d : isScalp ? 10d : V356DMboSameSideEpisodeTicks;
            // Only movement in the trade's direction counts as chase. Example: long, close 100.00,
            // open 100.50, tick 0.25 gives 2 ticks; a move against the side is negative and never
            // blocks.
            if (side * (entryPrice - signalSnap.Close) / TickSize > maxChaseTicks)
                return;

            // A NaN invalidation skips this test; otherwise an open at or beyond the invalidation
            // level drops the entry.
            double invalidation = V318CInvalidationPrice(signalSnap, side);
            if (!double.IsNaN(invalidation))
            {
                if (side > 0 && entryPrice <= invalidation)
                    return;
                if (side < 0 && entryPrice >= invalidation)
                    return;
            }

            // Suppresses a repeat of the same episode near the last drawn box. Example: last box
            // at bar 500, price 100.00; bar 502 opening 100.25 with tick 0.25 is 2 bars and 1 tick
            // away, so it is suppressed if the window is at least 2.
            if (v318cLastChartBoxBarByEpisode.TryGetValue(episodeKey, out lastBar) && v318cLastChartBoxPriceByEpisode.TryGetValue(episodeKey, out lastPrice))
            {
                int barDistance = Math.Abs(entrySnap.BarIndex - lastBar);
                double priceDistanceTicks = Math.Abs(entryPrice - lastPrice) / TickSize;
                if (barDistance <= Math.Max(1, V318CSameBoxWindowBars) && priceDistanceTicks <= Math.Max(1d, (double)V318CSameBoxSimilarPriceTicks))
                    return;
            }

            // The marker key includes both signal and entry bars, so an exact redraw of the same
            // pair is skipped.
            string markerKey = "V353_NEXT_OPEN_ENTRY|" + episodeKey + "|" + signalSnap.BarIndex.ToString() + "|" + entrySnap.BarIndex.ToString();
            if (v267ChartMarkerKeys.Contains(markerKey))
                return;
            // The global episode gate is the last filter, and the dictionaries below are written
            // only when it returns true.
            if (!V353AllowGlobalSetupEpisode(entrySnap, side, priority, label))
                return;

            v318cLastChartBoxBarByEpisode[episodeKey] = entrySnap.BarIndex;
            v318cLastChartBoxPriceByEpisode[episodeKey] = entryPrice;
            v318cLastChartBoxScoreByEpisode[episodeKey] = (double)priority;
            v267ChartMarkerKeys.Add(markerKey);

            bool isLong = side > 0;
            Brush mainBrush = isLong ? Brushes.DeepSkyBlue : Brushes.OrangeRed;
            Brush outlineBrush = isLong ? Brushes.DodgerBlue : Brushes.Red;
            // Marker geometry is in ticks: the triangle sits 2.4 ticks past the bar's low or high,
            // the label 8 ticks, and the stem runs from 0.4 ticks off the bar to 1.4 ticks short
            // of the triangle.
            double triangleY = isLong ? entrySnap.Low - 2.4 * TickSize : entrySnap.High + 2.4 * TickSize;
            double textY = isLong ? entrySnap.Low - 8d * TickSize : entrySnap.High + 8d * TickSize;
            double stemStartY = isLong ? entrySnap.Low - 0.4 * TickSize : entrySnap.High + 0.4 * TickSize;
            double stemEndY = isLong ? triangleY + 1.4 * TickSize : triangleY - 1.4 * TickSize;
            // Tag suffixes separate the triangle, stem and text, so each draw object has its own
            // tag built from both bars, the prefix and the direction.
            string tag = "AK_V353_ENTRY_" + signalSnap.BarIndex.ToString() + "_F" + entrySnap.BarIndex.ToString() + "_" + (keyPrefix ?? "BOX") + "_" + (isLong ? "L" : "S");

            V237DrawLargeSetupTriangle(tag + "_FLASH", barsAgo, triangleY, isLong, mainBrush, outlineBrush);
            Draw.Line(this, tag + "_STEM", false, barsAgo, stemStartY, barsAgo, stemEndY, mainBrush, DashStyleHelper.Solid, 1);
            Draw.Text(this, tag + "_TXT", false, label, barsAgo, textY, 0, Brushes.White, new SimpleFont("Arial", 10), System.Windows.TextAlignment.Center, mainBrush, Brushes.Black, V252IchiBox78);

            // entry is already known true here, so V318CRenderRiskLines alone decides whether risk
            // lines appear.
            if (entry && V318CRenderRiskLines)
            {
                string riskInfo;
                double stopPrice = V318CInvalidationPrice(signalSnap, side);
                string riskText = ((keyPrefix ?? string.Empty) + "|" + (text ?? string.Empty)).ToUpperInvariant();
                bool riskRunner = riskText.IndexOf("RUN_", StringComparison.Ordinal) >= 0 || riskText.StartsWith("R-", StringComparison.Ordinal);
                bool riskScalp = riskText.IndexOf("SCL_", StringComparison.Ordinal) >= 0 || riskText.StartsWith("S-", StringComparison.Ordinal);
                // Targets depend on the setup kind: runners 40 and V252TimeAnchorMaxAgeBars ticks,
                // scalps V410MB_DELNEW and V410DROP_DIAG, others 30 and 60, with the stop at the
                // signal bar's invalidation price.
                int firstTargetTicks = riskRunner ? 40 : riskScalp ? V410MB_DELNEW : 30;
                int secondTargetTicks = riskRunner ? V252TimeAnchorMaxAgeBars : riskScalp ? V410DROP_DIAG : 60;
                V318CDrawTradingBoxRiskLines(tag, barsAgo, side, entryPrice, stopPrice, firstTargetTicks, secondTargetTicks, mainBrush, out riskInfo);
            }

            // The audit row is written only while the writer is open, and its column order must
            // line up with the header counted in v267ChartMarkerAuditHeaderCount.
            if (v267ChartMarkerAuditWriter != null)
            {
                string sessionPhase = V304SessionPhase(entrySnap.Time);
                List<string> row = new List<string>
                {
                    V225ResearchSchemaVersion,
                    v225ResearchRunId,
                    V225T(entrySnap.Time),
                    V225D(entrySnap.Time),
                    V225I(entrySnap.BarIndex),
                    keyPrefix ?? "BOX_ENTRY",
                    label,
                    label,
                    "V353_NEXT_OPEN_TRIANGLE_FLASH",
                    "ENTRY",
                    V225I(side),
                    V225F(entryPrice),
                    sessionPhase,
                    "BOX_ENTRY_NEXT_OPEN",
                    edgeFamily ?? "NO_EDGE",
                    edgeTag ?? "NO_EDGE",
                    "EDGE",
                    "HTF_NA",
                    "BOX",
                    label,
                    "NEXT_OPEN",
                    "ENTRY_ONLY",
                    "V353_NEXT_OPEN_CHART_ENTRY|SIGNAL_BAR=" + V225I(signalSnap.BarIndex),
                    "LIVE_OBSERVATION"
                };
                V225WriteRow(v267ChartMarkerAuditWriter, row, v267ChartMarkerAuditHeaderCount, "V353_CHART_MARKER_AUDIT");
                v267ChartMarkerAuditRows++;
            }
        }

        /// <summary>
        /// Allows only four label and side pairs, matched by exact uppercase label or by a prefix
        /// substring. IMR-L and DLC-L are long only, CVD-S is short only and DBC-LVN is allowed
        /// either way. Example: "cvd-s" with side +1 is rejected.
        /// </summary>
        private bool V358CommercialSetupLabelAllowed(string text, string keyPrefix, int side)
        {
            string label = (text ?? string.Empty).ToUpperInvariant();
            string prefix = (keyPrefix ?? string.Empty).ToUpperInvariant();

            if (side > 0 && (label == "IMR-L" || prefix.IndexOf("STRICT_IMR_LONG", StringComparison.Ordinal) >= 0))
                return true;
            if (side > 0 && (label == "DLC-L" || prefix.IndexOf("PROD_DLC_LONG", StringComparison.Ordinal) >= 0))
                return true;
            if (label == "DBC-LVN" || prefix.IndexOf("STRICT_DBC_LVN", StringComparison.Ordinal) >= 0)
                return true;
            if (side < 0 && (label == "CVD-S" || prefix.IndexOf("STRICT_CVD_SHORT", StringComparison.Ordinal) >= 0))
                return true;
            return false;
        }

        /// <summary>
        /// Applies the same whitelist idea to audit rows through setup, entry model and reason
        /// substrings. The LVN case accepts the tag from either the reason or the frozen edge tag,
        /// and the CVD short case needs ASIA in the reason.
        /// </summary>
        private bool V358CommercialAuditAllowed(V224SignalAudit audit)
        {
            if (audit == null || audit.Side == 0)
                return false;

            string setup = (audit.Setup ?? string.Empty).ToUpperInvariant();
            string reason = (audit.Reason ?? string.Empty).ToUpperInvariant();
            string entryModel = (audit.EntryModel ?? string.Empty).ToUpperInvariant();

            if (audit.Side > 0 && setup.IndexOf("DELTA_LADDER_EDGE_CONTINUATION", StringComparison.Ordinal) >= 0 && entryModel.IndexOf("HALFBACK", StringComparison.Ordinal) >= 0)
                return true;
            if (audit.Side > 0 && setup.IndexOf("DIAGONAL_IMBALANCE_PULLBACK", StringComparison.Ordinal) >= 0 && entryModel.IndexOf("HALFBACK", StringComparison.Ordinal) >= 0)
                return true;
            if (setup.IndexOf("DELTA_BAR_EDGE_CONTINUATION", StringComparison.Ordinal) >= 0 && entryModel.IndexOf("MICRO_PULLBACK_5", StringComparison.Ordinal) >= 0)
            {
                if (reason.IndexOf("LVN", StringComparison.Ordinal) >= 0 || (audit.FrozenEdgeTag ?? string.Empty).ToUpperInvariant().IndexOf("LVN", StringComparison.Ordinal) >= 0)
                    return true;
            }
            if (audit.Side < 0 && setup.IndexOf("CVD_SWEEP_DIVERGENCE", StringComparison.Ordinal) >= 0 && entryModel.IndexOf("MICRO_PULLBACK_5", StringComparison.Ordinal) >= 0)
            {
                if (reason.IndexOf("ASIA", StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the four strict detectors on one bar. Each hit must also pass
        /// V325AllowCompactEpisode with its own tag, side, bar window and tick distance before a
        /// box is queued.
        /// </summary>
        private void V358RenderValidatedCommercialSetups(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, UnifiedMarketContext ctx)
        {
            if (!CustomerShowEliteSetups || snap == null || f == null || TickSize <= 0d)
                return;

            string sessionPhase = V304SessionPhase(snap.Time);
            string edgeTag = ctx != null ? (ctx.EdgeTag ?? "NO_EDGE") : "NO_EDGE";
            string edgeFamily = V304EdgeFamily(edgeTag);
            // Without a context, the distance is 999999, so such a box loses equal-priority ties
            // in the pending-box arbitration.
            double distTicks = ctx == null ? 999999d : Math.Abs(ctx.EdgeDistanceTicks);
            string setupFamily = string.IsNullOrEmpty(f.SetupFamily) ? "NONE" : f.SetupFamily.ToUpperInvariant();
            string setupCode = string.IsNullOrEmpty(f.SetupCode) ? "NONE" : f.SetupCode.ToUpperInvariant();
            string combined = setupFamily + "|" + setupCode;

            if (V334StrictImrLong(snap, f, combined, sessionPhase, edgeFamily, edgeTag) && V325AllowCompactEpisode(snap, "COMM_IMR_L", 1, edgeFamily, 30, V356DMboSameSideEpisodeTicks))
                V318JDrawLiveBox(snap, 1, "IMR-L", true, "V358_STRICT_IMR_LONG", edgeFamily, edgeTag, distTicks);

            if (V330ProductionDlcLong(snap, f, combined, sessionPhase, edgeFamily, edgeTag) && V325AllowCompactEpisode(snap, "COMM_DLC_L", 1, edgeFamily, 26, 12d))
                V318JDrawLiveBox(snap, 1, "DLC-L", true, "V358_PROD_DLC_LONG", edgeFamily, edgeTag, distTicks);

            // This detector returns a direction instead of a flag, and 0 means no setup.
            int dbcSide = V334StrictDbcLvnSide(snap, f, combined, sessionPhase, edgeFamily, edgeTag);
            if (dbcSide != 0 && V325AllowCompactEpisode(snap, "COMM_DBC_LVN", dbcSide, edgeFamily, 30, V356DMboSameSideEpisodeTicks))
                V318JDrawLiveBox(snap, dbcSide, "DBC-LVN", true, "V358_STRICT_DBC_LVN", edgeFamily, edgeTag, distTicks);

            if (V334StrictCvdShort(snap, f, combined, sessionPhase, edgeFamily, edgeTag) && V325AllowCompactEpisode(snap, "COMM_CVD_S", -1, edgeFamily, 44, 18d))
                V318JDrawLiveBox(snap, -1, "CVD-S", true, "V358_STRICT_CVD_SHORT", edgeFamily, edgeTag, distTicks);
        }

        /// <summary>
        /// Gate in front of the queue: only entries whose label and side pass the whitelist reach
        /// the pending list.
        /// </summary>
        private void V318JDrawLiveBox(BarOfSnapshot snap, int side, string text, bool entry, string keyPrefix, string edgeFamily, string edgeTag, double distTicks)
        {
            if (snap == null || side == 0 || TickSize <= 0d || ChartControl == null)
                return;
            if (!entry)
                return;
            if (!V358CommercialSetupLabelAllowed(text, keyPrefix, side))
                return;

            V347QueuePendingLiveBox(snap, side, text, entry, keyPrefix, edgeFamily, edgeTag, distTicks);
        }
    }
}
