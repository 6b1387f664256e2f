/*
 * Builds a per-bar research snapshot of Ichimoku-style range boxes (9, 26, 52 and 78 bars), cross
 * and cloud events, midpoint pressure, an order-flow proxy and a 15-minute opening range, then
 * copies it into a research feature record and derives proxy strategy tags. Control enters at
 * V252AttachResearchFeatures, which calls V252UpdateIauTae. That method fills the snapshot,
 * updates and creates levels and time anchors, and then resolves the nearest level and the nearest
 * anchor. Snapshots are cached by bar index in v252IauByBar, so a repeated call for the same bar
 * returns the stored result. Cross bars, the OFI EMA, the opening range and the VWAP touch flags
 * are carried across bars in instance fields, and the OFI EMA, opening range and touch flags
 * restart on each new day key.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using System.Windows.Controls;
using System.ComponentModel.DataAnnotations;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Walks the anchor list, drops null, inactive and over-age anchors, and logs exact T26/T52
        /// hits. It keeps the anchor whose T26 or T52 bar is closest to the current bar and writes
        /// its id, source, side, age, time window and N phase into the snapshot.
        /// </summary>
        private void V252ResolveAnchorState(BarOfSnapshot snap, V252IauSnapshot s)
        {
            if (snap == null || s == null) return;

            V252TimeAnchor nearest = null;
            int nearestDistance = int.MaxValue;

            // Iterates backward so that RemoveAt only shifts entries that have already been
            // visited.
            for (int i = v252TimeAnchors.Count - 1; i >= 0; i--)
            {
                V252TimeAnchor a = v252TimeAnchors[i];
                if (a == null) { v252TimeAnchors.RemoveAt(i); continue; }
                if (!a.Active) { v252TimeAnchors.RemoveAt(i); continue; }

                // Example: a current bar of 500 and a DetectionBar of 420 give an age of 80, so
                // the anchor expires if V252TimeAnchorMaxAgeBars is below 80.
                int age = snap.BarIndex - a.DetectionBar;
                if (age > V252TimeAnchorMaxAgeBars)
                {
                    a.Active = false;
                    // The ExpireLogged flag keeps the EXPIRE event to a single write for this
                    // anchor object.
                    if (!a.ExpireLogged)
                    {
                        V252WriteAnchorEvent(snap, a, "EXPIRE", "AGE=" + age.ToString());
                        a.ExpireLogged = true;
                    }
                    v252TimeAnchors.RemoveAt(i);
                    continue;
                }

                // Distances are absolute, so target bars both ahead of and behind the current bar
                // compete on equal terms.
                int dist26 = Math.Abs(snap.BarIndex - a.T26Bar);
                int dist52 = Math.Abs(snap.BarIndex - a.T52Bar);
                // The T26Logged and T52Logged flags keep each exact-hit event to one write per
                // anchor.
                if (snap.BarIndex == a.T26Bar && !a.T26Logged)
                {
                    V252WriteAnchorEvent(snap, a, "T26_EXACT", "DIST=0");
                    a.T26Logged = true;
                }
                if (snap.BarIndex == a.T52Bar && !a.T52Logged)
                {
                    V252WriteAnchorEvent(snap, a, "T52_EXACT", "DIST=0");
                    a.T52Logged = true;
                }

                // Ties on distance go to the later DetectionBar. Example: anchors detected at bars
                // 100 and 120, both 4 bars from a target, resolve to the one at 120. The -1
                // fallback lets the first anchor win a tie when none has been chosen yet.
                int d = Math.Min(dist26, dist52);
                if (d < nearestDistance || (d == nearestDistance && a.DetectionBar > (nearest == null ? -1 : nearest.DetectionBar)))
                {
                    nearest = a;
                    nearestDistance = d;
                }
            }

            if (nearest != null)
            {
                int age = snap.BarIndex - nearest.DetectionBar;
                s.NearestAnchorId = nearest.Id;
                s.NearestAnchorSource = nearest.Source;
                s.NearestAnchorSide = nearest.Side;
                s.NearestAnchorAge = age;
                s.T26Window = snap.BarIndex == nearest.T26Bar;
                s.T52Window = snap.BarIndex == nearest.T52Bar;
                // An exact T52 bar outranks an exact T26 bar. Otherwise the window comes from age:
                // below 26 is PRE_T26, below V252IchiSpanB is T26_TO_T52, and anything else is
                // POST_T52. Example: age 30 with a span of 52 gives T26_TO_T52.
                s.TimeWindow = s.T52Window ? "T52_WINDOW" : s.T26Window ? "T26_WINDOW" : age < 26 ? "PRE_T26" : age < V252IchiSpanB ? "T26_TO_T52" : "POST_T52";

                // The current bar's N structure is used when one was set. Otherwise the remembered
                // last N side counts only if it arose at or after the anchor's detection bar. Ages
                // up to and including 26 are phase 1.
                if (s.NStructureSide != 0)
                {
                    bool aligned = s.NStructureSide == nearest.Side;
                    s.NPhase = age <= 26 ? (aligned ? "N_PHASE1_ALIGNED" : "N_PHASE1_OPPOSITE") : (aligned ? "N_PHASE2_ALIGNED" : "N_PHASE2_OPPOSITE");
                }
                else if (v252LastNSide != 0 && v252LastNBar >= nearest.DetectionBar)
                {
                    bool aligned = v252LastNSide == nearest.Side;
                    s.NPhase = age <= 26 ? (aligned ? "N_PHASE1_ALIGNED" : "N_PHASE1_OPPOSITE") : (aligned ? "N_PHASE2_ALIGNED" : "N_PHASE2_OPPOSITE");
                }
            }

            // When the current bar has no N structure, the last remembered one is copied in. Its
            // age is clamped to the range 0..999.
            if (s.NStructureSide == 0 && v252LastNSide != 0)
            {
                s.NStructureSide = v252LastNSide;
                s.NStructureScore = v252LastNScore;
                s.NStructureAge = Math.Min(999, Math.Max(0, snap.BarIndex - v252LastNBar));
                s.NStructureTag = v252LastNTag;
            }
        }

        /// <summary>
        /// Looks in the last ten confirmed pivots for five consecutive pivots whose 1st, 3rd and
        /// 5th are all highs rising in price (side 1) or all lows falling in price (side -1). The
        /// 2nd and 4th pivots are not type-checked. The newest matching window wins. The out values
        /// point at the fifth pivot, or stay at the current bar and close when nothing matches.
        /// </summary>
        private string V254ThreeDrivePatternKey(BarOfSnapshot snap, int wantedSide, out int anchorBar, out double anchorPrice)
        {
            anchorBar = snap == null ? -1 : snap.BarIndex;
            anchorPrice = snap == null ? double.NaN : snap.Close;
            if (snap == null || wantedSide == 0) return "NONE";

            List<int> pivotBars; List<double> pivotPrices; List<bool> isHigh;
            V148GetConfirmedPivots(snap, 3, 420, out pivotBars, out pivotPrices, out isHigh);
            // At least five pivots are needed for one window at i..i+4.
            if (pivotBars == null || pivotPrices == null || isHigh == null || pivotBars.Count < 5) return "NONE";

            // Example: 12 pivots give start 2, and i runs from 7 down to 2, checking six windows
            // from [7..11] to [2..6].
            int start = Math.Max(0, pivotBars.Count - 10);
            for (int i = pivotBars.Count - 5; i >= start; i--)
            {
                bool upSeq = isHigh[i] && isHigh[i + 2] && isHigh[i + 4] &&
                             pivotPrices[i] < pivotPrices[i + 2] && pivotPrices[i + 2] < pivotPrices[i + 4];
                bool downSeq = !isHigh[i] && !isHigh[i + 2] && !isHigh[i + 4] &&
                               pivotPrices[i] > pivotPrices[i + 2] && pivotPrices[i + 2] > pivotPrices[i + 4];
                int dir = upSeq ? 1 : downSeq ? -1 : 0;
                if (dir == wantedSide)
                {
                    anchorBar = pivotBars[i + 4];
                    anchorPrice = pivotPrices[i + 4];
                    // The key lists the side and all five pivot bars, so the same pattern produces
                    // the same key on later bars.
                    return "TD:" + dir.ToString() + ":" + pivotBars[i].ToString() + ":" + pivotBars[i + 1].ToString() + ":" + pivotBars[i + 2].ToString() + ":" + pivotBars[i + 3].ToString() + ":" + pivotBars[i + 4].ToString();
                }
            }
            return "NONE";
        }

        /// <summary>
        /// Chooses the active level whose price is closest to the close, measured in ticks. Levels
        /// whose CreatedBar is the current bar or later are skipped. A strict less-than keeps the
        /// earlier list entry on ties. If no level qualifies, the snapshot's level fields are left
        /// untouched.
        /// </summary>
        private void V252ResolveNearestLevel(BarOfSnapshot snap, V252IauSnapshot s)
        {
            V252IauLevel nearest = null;
            double nearestTicks = double.MaxValue;

            for (int i = 0; i < v252IauLevels.Count; i++)
            {
                V252IauLevel lv = v252IauLevels[i];
                if (lv == null || !lv.Active || snap.BarIndex <= lv.CreatedBar) continue;
                // The floor on TickSize prevents a division by zero.
                double ticks = Math.Abs(snap.Close - lv.Price) / Math.Max(TickSize, 0.0000001);
                if (ticks < nearestTicks)
                {
                    nearest = lv;
                    nearestTicks = ticks;
                }
            }

            if (nearest == null) return;
            s.NearestLevelId = nearest.Id;
            s.NearestLevelType = nearest.Type;
            s.NearestLevelPrice = nearest.Price;
            s.NearestLevelDistanceTicks = nearestTicks;
            s.NearestLevelState = nearest.State;
            s.NearestLevelAge = Math.Max(0, snap.BarIndex - nearest.CreatedBar);
            s.NearestLevelTouches = nearest.TouchEpisodes;
            s.NearestLevelFirstTouch = nearest.FirstTouchBar == snap.BarIndex;
            // Falls back to the expected reaction side when no actual reaction side has been
            // recorded (zero).
            s.NearestLevelReactionSide = nearest.ReactionSide != 0 ? nearest.ReactionSide : nearest.ExpectedReactionSide;
        }

        /// <summary>
        /// Tracks the high and low of the first 15 minutes after V259RthOpenMinute on each
        /// canonical Eastern date. Example: with an open minute of 570, bars at minutes 570–584
        /// extend the range, and from minute 585 it is ready if both bounds were set.
        /// </summary>
        private void V252UpdateOpeningRange(BarOfSnapshot snap, V252IauSnapshot s)
        {
            int minute = V356GCanonicalEasternMinute(snap.Time);
            DateTime day = V356GCanonicalEasternDate(snap.Time);
            // The reset runs on the first bar of a new date, even before the open, so the bounds
            // stay NaN until the window starts.
            if (v252OpeningRangeDate != day)
            {
                v252OpeningRangeDate = day;
                v252OpeningRangeHigh = double.NaN;
                v252OpeningRangeLow = double.NaN;
            }

            if (minute >= V259RthOpenMinute && minute < V259RthOpenMinute + 15)
            {
                if (double.IsNaN(v252OpeningRangeHigh) || snap.High > v252OpeningRangeHigh) v252OpeningRangeHigh = snap.High;
                if (double.IsNaN(v252OpeningRangeLow) || snap.Low < v252OpeningRangeLow) v252OpeningRangeLow = snap.Low;
            }

            s.OpeningRangeHigh = v252OpeningRangeHigh;
            s.OpeningRangeLow = v252OpeningRangeLow;
            // Ready stays false on days with no bar inside the window, because the bounds remain
            // NaN.
            s.OpeningRangeReady = minute >= V259RthOpenMinute + 15 && !double.IsNaN(v252OpeningRangeHigh) && !double.IsNaN(v252OpeningRangeLow);
        }

        /// <summary>
        /// Returns the cached snapshot for the bar if there is one. Otherwise it computes boxes,
        /// cloud, events, pressure and OFI, then updates levels, pivots, anchors and nearest-state
        /// in that order, and caches the result. Returns null only for a null bar.
        /// </summary>
        private V252IauSnapshot V252UpdateIauTae(BarOfSnapshot snap)
        {
            if (snap == null) return null;

            V252IauSnapshot existing;
            // Caching keeps counters, the OFI EMA, cross bars and anchor events from being applied
            // twice for the same bar.
            if (v252IauByBar.TryGetValue(snap.BarIndex, out existing) && existing != null) return existing;

            V252IauSnapshot s = new V252IauSnapshot();
            s.BarIndex = snap.BarIndex;
            s.Time = snap.Time;
            v252IauBars++;

            double h9, l9, h26, l26, h52, l52, h78, l78;
            // Non-short-circuit | runs all four range lookups. If any of them fails, an unready
            // snapshot with default fields is cached and returned, and this bar is not retried
            // later.
            if (!V281TryPreparedRange(snap.BarIndex, 9, out h9, out l9) |
                !V281TryPreparedRange(snap.BarIndex, 26, out h26, out l26) |
                !V281TryPreparedRange(snap.BarIndex, V252IchiSpanB, out h52, out l52) |
                !V281TryPreparedRange(snap.BarIndex, V252IchiBox78, out h78, out l78))
            {
                v252IauByBar[snap.BarIndex] = s;
                return s;
            }

            s.Ready = true;
            v252IauReadyBars++;
            s.Box9High = h9; s.Box9Low = l9; s.Box9Mid = (h9 + l9) * 0.5;
            s.Box26High = h26; s.Box26Low = l26; s.Box26Mid = (h26 + l26) * 0.5;
            s.Box52High = h52; s.Box52Low = l52; s.Box52Mid = (h52 + l52) * 0.5;
            s.Box78High = h78; s.Box78Low = l78; s.Box78Mid = (h78 + l78) * 0.5;
            s.Tenkan = s.Box9Mid;
            s.Kijun = s.Box26Mid;
            s.SpanA = (s.Tenkan + s.Kijun) * 0.5; // defined operational proxy from 9/26 midpoints; no fake 26-bar shift inferred
            s.SpanB = s.Box52Mid;
            // The cloud thickness is the gap between the two span proxies, converted to ticks with
            // a floor on TickSize.
            s.CloudThicknessTicks = Math.Abs(s.SpanA - s.SpanB) / Math.Max(TickSize, 0.0000001);

            double cloudHigh = Math.Max(s.SpanA, s.SpanB);
            double cloudLow = Math.Min(s.SpanA, s.SpanB);
            // 1 means the close is above both spans, -1 below both, and 0 inside the cloud or
            // exactly on an edge.
            s.CloudSide = snap.Close > cloudHigh ? 1 : snap.Close < cloudLow ? -1 : 0;
            s.Box52WidthTicks = (h52 - l52) / Math.Max(TickSize, 0.0000001);
            // ATR is floored at 1 tick. Example: a 52-box 40 ticks wide with an ATR of 8 ticks
            // gives a ratio of 5.0.
            double atrTicks = Math.Max(1.0, V252AtrTicks(snap.BarIndex, 14));
            s.Box52AtrRatio = s.Box52WidthTicks / atrTicks;

            V252IauSnapshot prev;
            // Event fields stay at their defaults (0/false) when the previous bar is absent from
            // the cache or not ready.
            v252IauByBar.TryGetValue(snap.BarIndex - 1, out prev);
            if (prev != null && prev.Ready)
            {
                bool prevTkNear = V252Near(prev.Tenkan, prev.Kijun, 0.05);
                bool curTkNear = V252Near(s.Tenkan, s.Kijun, 0.05);
                // An equal previous value counts as the old side, so a touch followed by a
                // separation is a cross.
                if (prev.Tenkan <= prev.Kijun && s.Tenkan > s.Kijun) s.TkCrossSide = 1;
                else if (prev.Tenkan >= prev.Kijun && s.Tenkan < s.Kijun) s.TkCrossSide = -1;
                // EqualCross is set when Tenkan and Kijun stop being near, or start being near
                // while Tenkan actually moved. If it fires without a strict cross, the side comes
                // from the current ordering.
                s.EqualCross = (prevTkNear && !curTkNear) || (!prevTkNear && curTkNear && Math.Abs(s.Tenkan - prev.Tenkan) > 0.0);
                if (s.EqualCross && s.TkCrossSide == 0) s.TkCrossSide = s.Tenkan > s.Kijun ? 1 : s.Tenkan < s.Kijun ? -1 : 0;
                if (s.TkCrossSide != 0)
                {
                    // A perfect cross needs at least 26 bars since the previous cross. Every
                    // cross, including an equal cross, resets the reference bar.
                    s.PerfectCross = (snap.BarIndex - v252LastTkCrossBar) >= 26;
                    v252LastTkCrossBar = snap.BarIndex;
                }

                if (prev.SpanA <= prev.SpanB && s.SpanA > s.SpanB) s.CloudSwitchSide = 1;
                else if (prev.SpanA >= prev.SpanB && s.SpanA < s.SpanB) s.CloudSwitchSide = -1;
                if (s.CloudSwitchSide != 0) v252LastCloudSwitchBar = snap.BarIndex;

                // These counters grow by one for each consecutive bar whose value stays near the
                // previous one, and drop to 0 otherwise. A level is created when a counter reaches
                // exactly 3.
                s.KijunFlatAge = V252Near(s.Kijun, prev.Kijun, 0.05) ? prev.KijunFlatAge + 1 : 0;
                s.SpanBFlatAge = V252Near(s.SpanB, prev.SpanB, 0.05) ? prev.SpanBFlatAge + 1 : 0;

                // -1 fires on the bar where the 9-box high first meets the 26-box high, and 1
                // fires for the lows. The high check takes priority.
                if (V252Near(s.Box9High, s.Box26High, 0.05) && !V252Near(prev.Box9High, prev.Box26High, 0.05)) s.Couple926Side = -1;
                else if (V252Near(s.Box9Low, s.Box26Low, 0.05) && !V252Near(prev.Box9Low, prev.Box26Low, 0.05)) s.Couple926Side = 1;

                if (V252Near(s.Box26High, s.Box52High, 0.05) && !V252Near(prev.Box26High, prev.Box52High, 0.05)) s.Couple2652Side = -1;
                else if (V252Near(s.Box26Low, s.Box52Low, 0.05) && !V252Near(prev.Box26Low, prev.Box52Low, 0.05)) s.Couple2652Side = 1;
            }

            // A last-cross bar below -999000 means no cross yet and reports 999. Otherwise the age
            // is clamped to 0..999.
            s.TkCrossAge = v252LastTkCrossBar < -999000 ? 999 : Math.Min(999, Math.Max(0, snap.BarIndex - v252LastTkCrossBar));
            s.CloudSwitchAge = v252LastCloudSwitchBar < -999000 ? 999 : Math.Min(999, Math.Max(0, snap.BarIndex - v252LastCloudSwitchBar));

            // Each of eight votes compares the average of shortened 9- and 26-bar midpoints
            // against a shortened span midpoint. Example: up 6 and down 2 give side 1, agreement 6
            // and strength 75. NaN votes are skipped, which shrinks the pool.
            int up = 0, down = 0;
            for (int k = 1; k <= 8; k++)
            {
                double m9 = V281PreparedMidRange(snap.BarIndex, Math.Max(1, 9 - k));
                double m26 = V281PreparedMidRange(snap.BarIndex, Math.Max(2, 26 - k));
                double m52 = V281PreparedMidRange(snap.BarIndex, Math.Max(2, V252IchiSpanB - k));
                if (double.IsNaN(m9) || double.IsNaN(m26) || double.IsNaN(m52)) continue;
                double mid = (m9 + m26) * 0.5;
                if (mid > m52) up++; else if (mid < m52) down++;
            }
            s.PressureAgreement = Math.Max(up, down);
            s.PressureSide = up >= 5 && up > down ? 1 : down >= 5 && down > up ? -1 : 0;
            s.PressureStrength = 12.5 * Math.Max(up, down);

            // The denominator is floored at 1. Example: Buy 300 and Sell 100 give a proxy of 0.5.
            double denomVol = Math.Max(1.0, snap.Buy + snap.Sell);
            s.OfiProxy = (snap.Buy - snap.Sell) / denomVol;
            DateTime day = GetDayKey(snap.Time);
            // The EMA is seeded with the first bar of each day key. Alpha 2/15 matches a 14-period
            // EMA. Example: a prior EMA of 0.2 and a proxy of 0.5 give about 0.24.
            if (!v252OfiEmaReady || day != v252OfiSessionKey)
            {
                v252OfiSessionKey = day;
                v252OfiEma = s.OfiProxy;
                v252OfiEmaReady = true;
            }
            else
            {
                double alpha = 2.0 / 15.0;
                v252OfiEma = alpha * s.OfiProxy + (1.0 - alpha) * v252OfiEma;
            }
            s.OfiEma = v252OfiEma;

            double h5, l5;
            // The 5-bar range ends at the previous bar, so the current bar's own high and low
            // cannot block a breakout.
            if (V252TryRange(snap.BarIndex - 1, 5, out h5, out l5))
            {
                s.BreakoutAbove5 = snap.Close > h5;
                s.BreakoutBelow5 = snap.Close < l5;
            }

            // Existing levels are updated before new ones are created, and pivots/N run before
            // V252ResolveAnchorState reads the N structure fields.
            V252UpdateOpeningRange(snap, s);
            V252UpdateLevelsBeforeCreate(snap);
            V252UpdatePivotsAndN(snap, s);

            // Because the trigger is an age of exactly 3, each flat run creates one level,
            // back-dated three bars. Its side is taken from the close relative to the level.
            if (s.KijunFlatAge == 3) V252CreateLevel(snap, "KIJUN_FLAT", s.Kijun, snap.Close >= s.Kijun ? 1 : -1, snap.BarIndex - 3);
            if (s.SpanBFlatAge == 3) V252CreateLevel(snap, "SPANB_FLAT", s.SpanB, snap.Close >= s.SpanB ? 1 : -1, snap.BarIndex - 3);
            // A cloud switch adds the 52-box high as a -1 level and the low as a 1 level, plus a
            // time anchor keyed by the bar index.
            if (s.CloudSwitchSide != 0)
            {
                V252CreateLevel(snap, "M1_HIGH", s.Box52High, -1, snap.BarIndex);
                V252CreateLevel(snap, "M1_LOW", s.Box52Low, 1, snap.BarIndex);
                V252AddAnchor(snap, "CLOUD_SWITCH", s.CloudSwitchSide, snap.BarIndex, snap.Close, "CS:" + snap.BarIndex.ToString());
            }
            if (s.TkCrossSide != 0)
            {
                V252CreateLevel(snap, "M2_HIGH", s.Box52High, -1, snap.BarIndex);
                V252CreateLevel(snap, "M2_LOW", s.Box52Low, 1, snap.BarIndex);
                if (s.PerfectCross) V252AddAnchor(snap, "PERFECT_TK_CROSS", s.TkCrossSide, snap.BarIndex, snap.Close, "PC:" + snap.BarIndex.ToString());
            }

            // A three-drive anchor is added only for a confirmed state with a matching pivot
            // pattern. It is anchored at the fifth pivot's bar and price.
            int tdDir = V148ThreeDriveDirection(snap);
            string tdState = V148ThreeDriveState(snap) ?? "NONE";
            if (tdDir != 0 && tdState != "NONE" && V221IsConfirmedThreeDrive(tdState))
            {
                int anchorBar; double anchorPrice;
                string key = V254ThreeDrivePatternKey(snap, tdDir, out anchorBar, out anchorPrice);
                if (key != "NONE") V252AddAnchor(snap, "THREEDRIVE_DETECTED", tdDir, anchorBar, anchorPrice, key);
            }

            V252ResolveNearestLevel(snap, s);
            V252ResolveAnchorState(snap, s);
            v252IauByBar[snap.BarIndex] = s;
            // Once the cache exceeds 18000 entries, bars more than 15000 behind are removed.
            // Example: at bar 20000 every key below 5000 is dropped, leaving headroom so trimming
            // is not repeated every bar.
            if (v252IauByBar.Count > 18000)
            {
                int cutoff = snap.BarIndex - 15000;
                foreach (int keyBar in v252IauByBar.Keys.Where(x => x < cutoff).ToList()) v252IauByBar.Remove(keyBar);
            }
            return s;
        }

        /// <summary>
        /// Gets the snapshot and point-in-time context, copies the snapshot fields into f, and
        /// evaluates each proxy rule independently, adding a tag when a rule fires. It then records
        /// the tag count and the joined tags, and finally hands off to V257AttachResearchFeatures.
        /// </summary>
        private void V252AttachResearchFeatures(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            if (snap == null || f == null) return;
            V252IauSnapshot iau = V252UpdateIauTae(snap);
            if (iau == null) return;
            UnifiedMarketContext bundle = V238ResolvePointInTimeContext(snap, snap.BarIndex, true);

            V251FrozenBarContext frozen = snap.FrozenResearchContext;
            // The regime comes from the frozen bar context when present and from the live
            // auctionRegimeState otherwise. Null becomes an empty string.
            string regime = frozen != null ? frozen.AuctionRegime ?? "" : auctionRegimeState ?? "";

            // IAU/TAE state fields (no strategy entries here).
            f.V252IauReady = iau.Ready;
            f.V252Tenkan = iau.Tenkan;
            f.V252Kijun = iau.Kijun;
            f.V252SpanA = iau.SpanA;
            f.V252SpanB = iau.SpanB;
            f.V252CloudSide = iau.CloudSide;
            f.V252CloudThicknessTicks = iau.CloudThicknessTicks;
            f.V252TkCrossSide = iau.TkCrossSide;
            f.V252TkCrossAge = iau.TkCrossAge;
            f.V252PerfectCross = iau.PerfectCross;
            f.V252EqualCross = iau.EqualCross;
            f.V252CloudSwitchSide = iau.CloudSwitchSide;
            f.V252CloudSwitchAge = iau.CloudSwitchAge;
            f.V252KijunFlatAge = iau.KijunFlatAge;
            f.V252SpanBFlatAge = iau.SpanBFlatAge;
            f.V252Box9High = iau.Box9High; f.V252Box9Low = iau.Box9Low; f.V252Box9Mid = iau.Box9Mid;
            f.V252Box26High = iau.Box26High; f.V252Box26Low = iau.Box26Low; f.V252Box26Mid = iau.Box26Mid;
            f.V252Box52High = iau.Box52High; f.V252Box52Low = iau.Box52Low; f.V252Box52Mid = iau.Box52Mid;
            f.V252Box78High = iau.Box78High; f.V252Box78Low = iau.Box78Low; f.V252Box78Mid = iau.Box78Mid;
            f.V252Box52WidthTicks = iau.Box52WidthTicks;
            f.V252Box52AtrRatio = iau.Box52AtrRatio;
            f.V252Couple926Side = iau.Couple926Side;
            f.V252Couple2652Side = iau.Couple2652Side;
            f.V252PressureSide = iau.PressureSide;
            f.V252PressureStrength = iau.PressureStrength;
            f.V252PressureAgreement = iau.PressureAgreement;
            f.V252NearestLevelId = iau.NearestLevelId;
            f.V252NearestLevelType = iau.NearestLevelType;
            f.V252NearestLevelPrice = iau.NearestLevelPrice;
            f.V252NearestLevelDistanceTicks = iau.NearestLevelDistanceTicks;
            f.V252NearestLevelState = iau.NearestLevelState;
            f.V252NearestLevelAge = iau.NearestLevelAge;
            f.V252NearestLevelTouches = iau.NearestLevelTouches;
            f.V252NearestLevelFirstTouch = iau.NearestLevelFirstTouch;
            f.V252NearestLevelReactionSide = iau.NearestLevelReactionSide;
            f.V252NearestAnchorId = iau.NearestAnchorId;
            f.V252NearestAnchorSource = iau.NearestAnchorSource;
            f.V252NearestAnchorSide = iau.NearestAnchorSide;
            f.V252NearestAnchorAge = iau.NearestAnchorAge;
            f.V252TimeWindow = iau.TimeWindow;
            f.V252T26Window = iau.T26Window;
            f.V252T52Window = iau.T52Window;
            f.V252NStructureSide = iau.NStructureSide;
            f.V252NStructureScore = iau.NStructureScore;
            f.V252NStructureAge = iau.NStructureAge;
            f.V252NStructureTag = iau.NStructureTag;
            f.V252NPhase = iau.NPhase;
            f.V252OfiProxy = iau.OfiProxy;
            f.V252OfiEma = iau.OfiEma;
            f.V252OfiSource = iau.OfiSource;
            f.V252OpeningRangeHigh = iau.OpeningRangeHigh;
            f.V252OpeningRangeLow = iau.OpeningRangeLow;
            f.V252OpeningRangeReady = iau.OpeningRangeReady;

            // Strategy outputs layered on existing features and marked as proxy.
            List<string> tags = new List<string>();

            double regimeVolExp = bundle == null ? 0.0 : bundle.V221VolumeExpansion;
            double ofiAbs = Math.Abs(iau.OfiProxy);
            // A breakout requires |OFI| at or above the threshold and at or above |EMA|, a 5-bar
            // breakout in the OFI direction, and volume expansion of at least 1.10. Example: OFI
            // 0.6 and expansion 1.5 give 55 + 21 + 6 = 82, capped at 100.
            if (ofiAbs >= V252OfiThreshold && ofiAbs >= Math.Abs(iau.OfiEma))
            {
                bool rangeUpBreak = iau.OfiProxy > 0.0 && iau.BreakoutAbove5;
                bool rangeDownBreak = iau.OfiProxy < 0.0 && iau.BreakoutBelow5;
                if (rangeUpBreak || rangeDownBreak)
                {
                    if (regimeVolExp >= 1.10)
                    {
                        f.V252OfiBreakoutSide = iau.OfiProxy > 0 ? 1 : -1;
                        f.V252OfiBreakoutScore = Math.Min(100.0, 55.0 + ofiAbs * 35.0 + Math.Min(10.0, regimeVolExp * 4.0));
                        tags.Add("OFI_PROXY_BREAKOUT");
                    }
                }
            }

            double vwapUpper2 = frozen == null ? double.NaN : V252ParseNumber(frozen.DayVwapUpper2);
            double vwapLower2 = frozen == null ? double.NaN : V252ParseNumber(frozen.DayVwapLower2);
            DateTime dayKey = GetDayKey(snap.Time);
            // The touch flags reset on each new day key, so "first" means first per side per day.
            if (dayKey != v254Vwap2TouchSession)
            {
                v254Vwap2TouchSession = dayKey;
                v254Vwap2UpperTouched = false;
                v254Vwap2LowerTouched = false;
            }
            bool lowerTouch = !double.IsNaN(vwapLower2) && snap.Low <= vwapLower2;
            bool upperTouch = !double.IsNaN(vwapUpper2) && snap.High >= vwapUpper2;
            bool firstLowerTouch = lowerTouch && !v254Vwap2LowerTouched;
            bool firstUpperTouch = upperTouch && !v254Vwap2UpperTouched;
            // The flags are set whether or not a signal fires, so a later touch that day can never
            // qualify.
            if (lowerTouch) v254Vwap2LowerTouched = true;
            if (upperTouch) v254Vwap2UpperTouched = true;
            if (regime == null) regime = "";
            bool trendContext = regime.ToUpperInvariant().Contains("TREND");
            // 2-sigma VWAP mean-reversion filter (direction only). VWAP proxy from day VWAP anchors.
            bool longReversion = false;
            // A long signal needs a non-trend regime, the day's first lower-band touch, a close
            // back above the band, and at least one bullish flow feature. The short rule runs only
            // when no long fired.
            if (!trendContext && firstLowerTouch && snap.Close > vwapLower2)
            {
                bool divLike = f.CvdDivergenceSide > 0 || f.AbsorptionSide > 0 || f.AggressionFailureSide > 0 || f.RejectionSide > 0;
                if (divLike)
                {
                    f.V252Vwap2FirstTouch = true;
                    f.V252Vwap2ReversionSide = 1;
                    f.V252Vwap2ReversionScore = 72.0 + Math.Min(V410BtMinLots, Math.Abs(snap.Close - vwapLower2) / Math.Max(TickSize, 0.0001));
                    tags.Add("VWAP_2SIGMA_FIRST_TOUCH_LONG");
                    longReversion = true;
                }
            }
            if (!longReversion && !trendContext && firstUpperTouch && snap.Close < vwapUpper2)
            {
                bool divLike = f.CvdDivergenceSide < 0 || f.AbsorptionSide < 0 || f.AggressionFailureSide < 0 || f.RejectionSide < 0;
                if (divLike)
                {
                    f.V252Vwap2FirstTouch = true;
                    f.V252Vwap2ReversionSide = -1;
                    f.V252Vwap2ReversionScore = 72.0 + Math.Min(V410BtMinLots, Math.Abs(snap.Close - vwapUpper2) / Math.Max(TickSize, 0.0001));
                    tags.Add("VWAP_2SIGMA_FIRST_TOUCH_SHORT");
                }
            }

            // V354 P1: break/retest + delta confirmation.
            string state = bundle == null ? "" : (bundle.V89StateTag ?? "").ToUpperInvariant();
            int acceptSide = bundle == null ? 0 : bundle.V88AcceptanceSide;
            bool deltaStrong = (f.DeltaBarSide != 0 && Math.Abs(f.DeltaBarValue) >= 50.0) ||
                               (f.DiagonalSide != 0 && f.DiagonalScore >= 75.0) ||
                               (f.DeltaLadderSide != 0 && f.DeltaLadderScore >= 80.0);
            // The break side comes from the context's acceptance side, or else from ABOVE/BELOW in
            // the state tag.
            int brSide = acceptSide != 0 ? acceptSide : (state.Contains("ABOVE") ? 1 : state.Contains("BELOW") ? -1 : 0);
            // Requires a strong delta reading on at least one of three measures, a state
            // containing ACCEPT or BROKEN, and at least one delta side pointing the same way as
            // the break.
            if (brSide != 0 && deltaStrong && (state.Contains("ACCEPT") || state.Contains("BROKEN")))
            {
                bool dAlign = f.DeltaBarSide == brSide || f.DiagonalSide == brSide || f.DeltaLadderSide == brSide;
                if (dAlign)
                {
                    f.V252BreakRetestSide = brSide;
                    f.V252BreakRetestScore = 75.0 + Math.Min(V410BtMinLots, Math.Max(f.DiagonalScore, f.DeltaLadderScore) * V354ImpactWeight);
                    tags.Add("BREAK_RETEST_DELTA");
                }
            }

            // V354 P2 opening drive.
            int rthMinute = V356GCanonicalEasternMinute(snap.Time);
            // The window is 15 to 89 minutes after the open. The close must be beyond the range,
            // with bar delta and OFI of the same sign. Example: a close 6 ticks above the high
            // adds 6, with the addition capped at 25.
            if (iau.OpeningRangeReady && rthMinute >= V259RthOpenMinute + 15 && rthMinute < V259RthOpenMinute + 90)
            {
                if (snap.Close > iau.OpeningRangeHigh && snap.Delta > 0.0 && iau.OfiProxy > 0.0)
                {
                    f.V252OpeningDriveSide = 1;
                    f.V252OpeningDriveScore = V354StrongDefense + Math.Min(25.0, (snap.Close - iau.OpeningRangeHigh) / Math.Max(TickSize, 0.0001));
                    tags.Add("OPENING_DRIVE_LONG");
                }
                else if (snap.Close < iau.OpeningRangeLow && snap.Delta < 0.0 && iau.OfiProxy < 0.0)
                {
                    f.V252OpeningDriveSide = -1;
                    f.V252OpeningDriveScore = V354StrongDefense + Math.Min(25.0, (iau.OpeningRangeLow - snap.Close) / Math.Max(TickSize, 0.0001));
                    tags.Add("OPENING_DRIVE_SHORT");
                }
            }

            // V354 P4 structure acceptance.
            string eg = bundle == null ? "" : (bundle.EdgeTag ?? "");
            string edge = eg.ToUpperInvariant();
            bool lvnLike = edge.Contains("LVN");
            // This reuses brSide whether or not the break/retest rule fired, and requires LVN in
            // the edge tag plus at least one flow side that agrees.
            if (lvnLike && brSide != 0)
            {
                bool flow = f.DiagonalSide == brSide || f.DeltaLadderSide == brSide || f.DeltaBarSide == brSide;
                if (flow)
                {
                    f.V252LvnContinuationSide = brSide;
                    f.V252LvnContinuationScore = 78.0 + Math.Min(18.0, Math.Max(f.DiagonalScore, f.DeltaLadderScore) * V354StructureWeight);
                    tags.Add("LVN_ACCEPTANCE_CONT");
                }
            }

            // Example: a diagonal score of 90 gives 65 + 25.2 = 90.2, capped at 100.
            if (f.DiagonalSide != 0 && f.DiagonalLevels >= 3 && f.DiagonalScore >= 80.0 && f.DeltaBarSide == f.DiagonalSide)
            {
                f.V252StackedImbalanceSide = f.DiagonalSide;
                f.V252StackedImbalanceScore = Math.Min(100.0, 65.0 + f.DiagonalScore * 0.28);
                tags.Add("STACKED_IMBALANCE_HOLD");
            }

            // NY failed auction short strategy.
            string timePhase = AKV214TimePhase(snap.Time);
            // The bar counts as near when the edge is within the larger of 12 ticks and
            // V238SetupNearEdgeTicks, and the edge tag names one of the high-side edges.
            bool atNyHigh = bundle != null && bundle.EdgeDistanceTicks <= Math.Max(12, V238SetupNearEdgeTicks) &&
                             (edge.Contains("VAH") || edge.Contains("VWAP_U") || edge.Contains("HVN") || edge.Contains("HIGH"));
            // Counts the bearish failure features, and two of five are needed during NY_OPEN or
            // NY_MID. Example: 3 failures score 68 + 21 = 89.
            int failCount = 0;
            if (f.SweepSide < 0) failCount++;
            if (f.CvdDivergenceSide < 0) failCount++;
            if (f.RejectionSide < 0) failCount++;
            if (f.AggressionFailureSide < 0) failCount++;
            if (f.AbsorptionSide < 0) failCount++;
            if ((timePhase == "NY_OPEN" || timePhase == "NY_MID") && atNyHigh && failCount >= 2)
            {
                f.V252NyFailedAuctionSide = -1;
                f.V252NyFailedAuctionScore = Math.Min(100.0, 68.0 + failCount * 7.0);
                tags.Add("NY_FAILED_AUCTION_SHORT");
            }

            f.V252StrategyCount = tags.Count;
            // Tags are joined with ";", or set to NONE when empty. The signal-bar counter rises
            // once per call that produced any tag.
            f.V252StrategyTags = tags.Count == 0 ? "NONE" : string.Join(";", tags);
            if (tags.Count > 0) v252StrategySignalBars++;

            // Runs last, after every V252 field on f has been set.
            V257AttachResearchFeatures(snap, f);
        }
    }
}
