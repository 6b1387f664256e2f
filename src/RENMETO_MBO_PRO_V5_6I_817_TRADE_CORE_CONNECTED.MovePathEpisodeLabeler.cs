/*
 * Labels, using bars already recorded, how price moved over up to 30 bars after a source bar for
 * one side, and turns qualifying moves into episode records. V258EvaluatePath reads bar snapshots
 * through V301GetSnapshot to measure excursions, path length and pace, then assigns a move type
 * and quality score. V258CreateEpisode copies those metrics, finds the launch bar and then the
 * origin bar from it, attaches feature-frame context, and derives a tradable entry.
 * V258QueueEpisode merges same-side overlapping episodes in the shared v258PendingEpisodes list,
 * and V258WriteEpisode numbers and writes each one. The V301 helpers classify labeled moves that
 * got no entry and aggregate them by context.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Media;
using System.Windows;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // ---------------------------------------------------------------
        // V5.6I Row_705 PATH-AWARE DYNAMIC MOVE TRUTH / CLEAN ENTRY RESTORATION: non-mutating path labeler catches unattended-correct missed moves
        // ---------------------------------------------------------------
        private V258PathMetrics V258EvaluatePath(int sourceBar, int side)
        {
            // Reads only snapshot prices. side is used as a sign multiplier, so +1 and -1 give
            // tick counts in the trade direction; all excursions are in ticks from the source
            // bar's close.
            V258PathMetrics m = new V258PathMetrics();
            m.Side = side;
            m.SourceBar = sourceBar;
            // Both loops and the 30-bar fallback for EndBar in V258CreateEpisode depend on this
            // horizon.
            m.HorizonBars = 30;
            BarOfSnapshot src = V301GetSnapshot(sourceBar);
            // On a missing source bar, a non-positive tick size or side 0, the metrics come back
            // with only Side, SourceBar and HorizonBars set and nothing classified.
            if (src == null || TickSize <= 0.0 || side == 0)
                return m;
            m.EntryPrice = src.Close;
            double mfe = 0.0;
            double mae = 0.0;
            double maeBefore10 = 0.0;
            double prevClose = src.Close;
            double path = 0.0;
            int observed = 0;

            // Directional path diagnostics. These fields expose only
            // already-recorded snapshot prices and do not alter gates.
            double runningAdvance = 0.0;
            double previousAdvance = 0.0;

            // Stops at the first missing snapshot, so observed counts only the unbroken run of
            // bars after the source.
            for (int h = 1; h <= m.HorizonBars; h++)
            {
                BarOfSnapshot b = V301GetSnapshot(sourceBar + h);
                if (b == null)
                    break;
                observed++;
                // Advance and adverse use the bar's high and low, not its close, so an intrabar
                // spike counts toward MFE and MAE.
                double advance = side > 0 ? (b.High - m.EntryPrice) / TickSize : (m.EntryPrice - b.Low) / TickSize;
                double adverse = side > 0 ? (m.EntryPrice - b.Low) / TickSize : (b.High - m.EntryPrice) / TickSize;
                // The strict comparison keeps ExtremeBar at the first bar that reaches the final
                // maximum; later equal highs do not move it.
                if (advance > mfe)
                {
                    mfe = advance;
                    m.ExtremeBar = b.BarIndex;
                    m.ExtremePrice = side > 0 ? b.High : b.Low;
                }
                mae = Math.Max(mae, Math.Max(0.0, adverse));
                // maeBefore10 is updated exactly like mae, so each AdverseBefore value below holds
                // the largest adverse excursion up to and including the bar where its threshold
                // was reached.
                maeBefore10 = Math.Max(maeBefore10, Math.Max(0.0, adverse));

                double directionalClose = side * (b.Close - m.EntryPrice) / TickSize;
                // Counts the start of a pullback: the previous close was within 1 tick of the best
                // close and this close is more than 3 ticks below it. Closes at +10, +10, +6 count
                // one pullback; a further drop to +4 does not add another.
                if (directionalClose < runningAdvance - 3.0 && previousAdvance >= runningAdvance - 1.0)
                    m.PullbackCount++;
                // The best close starts at 0, so a close below the entry also counts as a pullback
                // from the entry.
                m.MaxPullbackTicks = Math.Max(m.MaxPullbackTicks, Math.Max(0.0, runningAdvance - directionalClose));
                runningAdvance = Math.Max(runningAdvance, directionalClose);
                previousAdvance = directionalClose;

                // Path length is the sum of absolute close-to-close changes, starting from the
                // entry close.
                path += Math.Abs(b.Close - prevClose) / TickSize;
                prevClose = b.Close;
                m.EndClose = b.Close;
                // A negative BarsTo value means not yet reached; each is set once, at the first
                // bar whose running MFE meets its threshold. The 20 and 60 levels come from
                // V410BtMinLots and V354ChallengeMinForce, the 30 and 120 levels are literal.
                if (m.BarsTo20 < 0 && mfe >= V410BtMinLots) { m.BarsTo20 = h; m.AdverseBefore20 = maeBefore10; }
                if (m.BarsTo30 < 0 && mfe >= 30.0) { m.BarsTo30 = h; m.AdverseBefore30 = maeBefore10; }
                if (m.BarsTo60 < 0 && mfe >= V354ChallengeMinForce) { m.BarsTo60 = h; m.AdverseBefore60 = maeBefore10; }
                if (m.BarsTo120 < 0 && mfe >= 120.0)
                {
                    m.BarsTo120 = h;
                    m.AdverseBefore120 = maeBefore10;
                }
                // Snapshots of the running MFE and MAE after 5, 10 and 20 bars.
                if (h == 5) { m.Mfe5 = mfe; m.Mae5 = mae; }
                if (h == 10) { m.Mfe10 = mfe; m.Mae10 = mae; }
                if (h == 20) { m.Mfe20 = mfe; m.Mae20 = mae; }
            }
            m.Mfe30 = mfe;
            m.Mae30 = mae;
            // When fewer bars were observed than a checkpoint needs, the checkpoint still NaN
            // takes the final values, so Mfe5 never stays NaN after this point.
            if (double.IsNaN(m.Mfe5)) { m.Mfe5 = mfe; m.Mae5 = mae; }
            if (double.IsNaN(m.Mfe10)) { m.Mfe10 = mfe; m.Mae10 = mae; }
            if (double.IsNaN(m.Mfe20)) { m.Mfe20 = mfe; m.Mae20 = mae; }
            m.TotalPathTicks = path;
            // Net movement at the last observed close; with no observed bars EndClose stays NaN
            // and this is 0.
            m.DirectionalNetTicks = double.IsNaN(m.EndClose) ? 0.0 : side * (m.EndClose - m.EntryPrice) / TickSize;
            m.PathEfficiency = path <= 0.0 ? 0.0 : V260Clamp(mfe / path, 0.0, 1.0);
            // MAE under one tick is treated as one tick, so MFE 40 with MAE 0.5 gives a ratio of
            // 40, not 80.
            m.MfeMaeRatio = mfe / Math.Max(1.0, mae);
            // With no bar beyond the source holding an extreme, the bar count falls back to the
            // number of observed bars.
            m.BarsToExtreme = m.ExtremeBar > sourceBar ? m.ExtremeBar - sourceBar : observed;

            // Move-completion quality: net movement to MFE, adverse
            // excursion before that extreme, and pace to the extreme.
            double pathToExtreme = 0.0;
            double prevPathClose = m.EntryPrice;
            double extremeAdvance = 0.0;
            double extremePullback = 0.0;
            // Walks the bars again only up to the extreme, skipping missing snapshots instead of
            // stopping, to measure the path and the worst close pullback before the peak.
            for (int xb = 1; xb <= m.BarsToExtreme; xb++)
            {
                BarOfSnapshot b = V301GetSnapshot(sourceBar + xb);
                if (b == null) continue;
                pathToExtreme += Math.Abs(b.Close - prevPathClose) / TickSize;
                prevPathClose = b.Close;
                double directionalClose = side * (b.Close - m.EntryPrice) / TickSize;
                extremePullback = Math.Max(extremePullback, Math.Max(0.0, extremeAdvance - directionalClose));
                extremeAdvance = Math.Max(extremeAdvance, directionalClose);
            }
            m.NetAtExtremeTicks = mfe;
            m.PathToExtremeTicks = pathToExtreme;
            // MFE uses highs and lows while the path uses closes, so the ratio can exceed 1: one
            // bar with a high 20 ticks up and a close 10 ticks up gives 20/10 = 2, clamped to 1.
            m.EfficiencyToExtreme = pathToExtreme <= 0.0 ? 0.0 : V260Clamp(mfe / pathToExtreme, 0.0, 1.0);
            m.MaxPullbackBeforeExtremeTicks = extremePullback;
            // Giveback is how much of the peak excursion was lost by the last observed close,
            // never negative.
            m.PostExtremeGivebackTicks = Math.Max(0.0, mfe - m.DirectionalNetTicks);
            m.MoveVelocityTicksPerBar = mfe / Math.Max(1, m.BarsToExtreme);
            // Compares overall pace with the pace over the first five bars. MFE 60 reached in 20
            // bars gives velocity 3; with Mfe5 25 the early pace is 5, so acceleration is (3 - 5)
            // / 20 = -0.1.
            double earlyVelocity = m.Mfe5 / Math.Max(1, Math.Min(5, m.BarsToExtreme));
            m.MoveAcceleration = (m.MoveVelocityTicksPerBar - earlyVelocity) / Math.Max(1.0, m.BarsToExtreme);
            m.PathSmoothness = m.EfficiencyToExtreme;

            // Each move class needs its threshold reached within a bar limit, with capped adverse
            // excursion before it and enough efficiency to the extreme; clean30 also caps the
            // pullback, and major60 caps giveback at 65% of MFE.
            bool fast20 = mfe >= V410BtMinLots && m.BarsTo20 > 0 && m.BarsTo20 <= 5 && m.AdverseBefore20 <= 7.0 && m.EfficiencyToExtreme >= 0.55;
            bool clean30 = mfe >= 30.0 && m.BarsTo30 > 0 && m.BarsTo30 <= 15 && m.AdverseBefore30 <= 10.0 && m.EfficiencyToExtreme >= 0.48 && m.MaxPullbackBeforeExtremeTicks <= 12.0;
            bool major60 = mfe >= V354ChallengeMinForce && m.BarsTo60 > 0 && m.BarsTo60 <= 30 && m.AdverseBefore60 <= 18.0 && m.EfficiencyToExtreme >= 0.42 && m.PostExtremeGivebackTicks <= mfe * 0.65;
            bool dirty = mfe >= 30.0 && m.MfeMaeRatio >= 1.35 && m.EfficiencyToExtreme >= V410PaceQuietSecFrac;
            // Order decides overlaps: a fast move wins over everything, a clean move counts only
            // while MFE is below V354ChallengeMinForce, then a major leg, then a dirty move.
            m.MoveType = fast20 ? "FAST_EXPANSION" : clean30 && mfe < V354ChallengeMinForce ? "CLEAN_IMPULSE" : major60 ? "MAJOR_TREND_LEG" : dirty ? "DIRTY_MOVE" : "NO_MOVE";
            m.Qualified = m.MoveType != "NO_MOVE";
            m.Hit20 = m.BarsTo20 > 0;
            m.Hit30 = m.BarsTo30 > 0;
            m.Clean30 = clean30;
            m.Hit60 = m.BarsTo60 > 0;
            m.Hit120 = m.BarsTo120 > 0;
            // Two-sided when both MFE and MAE over the horizon are large, or when Ambiguous is set
            // and the smaller of the two reaches V410BtMinLots.
            m.DirtyTwoSided = (m.Mfe30 >= 30.0 && m.Mae30 >= 18.0) || (m.Ambiguous && Math.Min(m.Mfe30, m.Mae30) >= V410BtMinLots);
            // Reports the furthest level reached; Clean30 is tested before the plain 30-tick hit,
            // so a clean move is never labeled FAST30.
            m.MoveObjectiveClass = m.Hit120 ? "MAJOR120" : m.Hit60 ? "MAJOR60" : m.Clean30 ? "CLEAN30" : m.Hit30 ? "FAST30" : m.Hit20 ? "FAST20" : m.DirtyTwoSided ? "DIRTY_TWO_SIDED" : "NO_MOVE";
            // Example: MFE 45.4 ticks reached in 12 bars with efficiency 0.63 and a 5-tick
            // pullback gives MFE45_B12_EFF63_PB5.
            m.MoveQualificationTag = "MFE" + ((int)Math.Round(mfe)).ToString() + "_B" + m.BarsToExtreme.ToString() + "_EFF" + ((int)Math.Round(m.EfficiencyToExtreme * 100.0)).ToString() + "_PB" + ((int)Math.Round(m.MaxPullbackBeforeExtremeTicks)).ToString();
            // Score adds net reach (35 max), efficiency (30 max) and pace, and subtracts adverse
            // excursion (25 max) and giveback share (15 max). MFE 60, efficiency 0.5, velocity 3,
            // MAE 8 and giveback 12 give 21 + 15 + pace - 8 - 3, which is 37 when V410BtMinLots is
            // at least 12.
            double qNet = Math.Min(35.0, mfe * 0.35);
            double qEff = m.EfficiencyToExtreme * 30.0;
            double qPace = Math.Min(V410BtMinLots, m.MoveVelocityTicksPerBar * 4.0);
            double qAdverse = Math.Min(25.0, mae * 1.0);
            double qGive = Math.Min(15.0, m.PostExtremeGivebackTicks / Math.Max(1.0, mfe) * 15.0);
            m.QualityScore = V260Clamp(qNet + qEff + qPace - qAdverse - qGive, 0.0, 100.0);
            return m;
        }


        /// <summary>
        /// Picks the first bar after the source that shows a real push in the trade direction.
        /// Without a source snapshot or tick size it returns the source bar itself.
        /// </summary>
        private int V258FindLaunchBar(int sourceBar, int side, V258PathMetrics m)
        {
            BarOfSnapshot src = V301GetSnapshot(sourceBar);
            if (src == null || TickSize <= 0.0)
                return sourceBar;
            double atrTicks = Math.Max(6.0, V252AtrTicks(sourceBar, 14));
            // The scan reaches the bar where MFE first met the 20 level, or 10 bars when that
            // level was never met, and never more than 30 bars.
            int scanTo = Math.Min(30, m.BarsTo20 > 0 ? m.BarsTo20 : 10);
            for (int h = 1; h <= Math.Max(1, scanTo); h++)
            {
                BarOfSnapshot b = V301GetSnapshot(sourceBar + h);
                if (b == null)
                    continue;
                double directional = side * (b.Close - b.Open) / TickSize;
                double gain = side * (b.Close - src.Close) / TickSize;
                double range = (b.High - b.Low) / TickSize;
                // A launch bar must close at least 6 ticks beyond the source close, have a body of
                // at least 3 ticks in the trade direction, and span at least 8 ticks or the ATR
                // times V354ProxyForceMultiplier, whichever is larger.
                if (gain >= 6.0 && directional >= 3.0 && range >= Math.Max(8.0, atrTicks * V354ProxyForceMultiplier))
                    return b.BarIndex;
            }
            // With no qualifying bar the next bar is used, whether or not its snapshot exists.
            return sourceBar + 1;
        }

        /// <summary>
        /// Finds the lowest low for a long, or highest high for a short, from up to 10 bars before
        /// the source through the launch bar; the window can run past the source bar, so the origin
        /// may follow it. Source 500 with launch 504 scans bars 490 to 504.
        /// </summary>
        private int V258FindOriginBar(int sourceBar, int launchBar, int side)
        {
            int lookbackToLaunch = Math.Max(this.BarsRequiredToPlot, sourceBar - 10);
            int end = Math.Max(lookbackToLaunch, launchBar);
            int origin = sourceBar;
            double level = side > 0 ? double.MaxValue : double.MinValue;
            for (int b = lookbackToLaunch; b <= end; b++)
            {
                BarOfSnapshot s = V301GetSnapshot(b);
                if (s == null)
                    continue;
                double value = side > 0 ? s.Low : s.High;
                // Strict comparison keeps the earliest bar on ties; with side 0 nothing matches
                // and the source bar is returned.
                if ((side > 0 && value < level) || (side < 0 && value > level))
                {
                    level = value;
                    origin = b;
                }
            }
            return origin;
        }

        // Row_700 next-bar/reclaim research entry completion. The move origin
        // remains Low/High for diagnostics; execution reference is now a
        // conservative re-test level of the launch: half of the realized
        // launch impulse, known only at this completed bar.
        private void V258FindTradableEntry(V258MoveEpisode e)
        {
            // Needs OriginBar, LaunchBar, OriginPrice and LaunchPrice already set. Except for this
            // guard, each call increments exactly one of v272CausalEntries and
            // v272NoTradableEntries.
            if (e == null || TickSize <= 0.0)
                return;
            // Resets every entry field first, so any early return leaves a clean no-entry result.
            e.TradableEntryBar = -1;
            e.TradableEntryPrice = double.NaN;
            e.TradableEntryModel = "NO_ENTRY";
            e.TradableEntryReason = "NO_VALID_CAUSAL_ENTRY";
            e.TradableEntryCausal = false;
            e.EntryDelayBars = -1;

            BarOfSnapshot origin = V301GetSnapshot(e.OriginBar);
            BarOfSnapshot launch = V301GetSnapshot(e.LaunchBar);
            if (origin == null || launch == null)
            {
                e.TradableEntryReason = "MISSING_ORIGIN_OR_LAUNCH";
                v272NoTradableEntries++;
                return;
            }

            // Impulse runs from the origin low or high to the launch close, signed by side.
            double impulseTicks = e.Side * (e.LaunchPrice - e.OriginPrice) / TickSize;
            e.KnownLaunchImpulseTicks = impulseTicks;
            double launchRange = (launch.High - launch.Low) / TickSize;
            double launchDirectional = e.Side * (launch.Close - launch.Open) / TickSize;
            // Where the launch close sits in its bar, 0 at the adverse end and 1 at the favorable
            // end; the divisor is at least one tick so a zero-range bar cannot divide by zero.
            double closePosition = e.Side > 0
                ? (launch.Close - launch.Low) / Math.Max(TickSize, launch.High - launch.Low)
                : (launch.High - launch.Close) / Math.Max(TickSize, launch.High - launch.Low);
            // The launch must show an impulse of at least 8 ticks, a body of at least 3 and a
            // range of at least 8 before any entry is looked for.
            if (impulseTicks < 8.0 || launchDirectional < 3.0 || launchRange < 8.0)
            {
                e.TradableEntryReason = "LAUNCH_NOT_CONFIRMED";
                v272NoTradableEntries++;
                return;
            }

            // Both branches give the midpoint of origin and launch prices. Long origin 100.00,
            // launch 102.00 with a 0.25 tick gives an 8-tick impulse and a level of 101.00.
            double halfLevel = e.Side > 0
                ? e.OriginPrice + 0.5 * (e.LaunchPrice - e.OriginPrice)
                : e.OriginPrice - 0.5 * (e.OriginPrice - e.LaunchPrice);
            // Looks up to 8 bars after the launch but not past the episode end bar; if EndBar is
            // not after the launch, nothing is scanned.
            int searchEnd = Math.Min(e.EndBar, e.LaunchBar + 8);
            for (int i = e.LaunchBar + 1; i <= searchEnd; i++)
            {
                BarOfSnapshot b = V301GetSnapshot(i);
                if (b == null) continue;
                bool touch = e.Side > 0 ? b.Low <= halfLevel : b.High >= halfLevel;
                bool reclaim = e.Side > 0 ? b.Close >= halfLevel : b.Close <= halfLevel;
                double overshoot = e.Side > 0 ? (halfLevel - b.Low) / TickSize : (b.High - halfLevel) / TickSize;
                // A bar must trade through the half level, close back on the trade side of it, and
                // overshoot it by no more than 10 ticks; the entry is filled at the level itself.
                if (touch && reclaim && overshoot <= 10.0)
                {
                    e.TradableEntryBar = i;
                    e.TradableEntryPrice = halfLevel;
                    e.TradableEntryModel = "LAUNCH_HALFBACK_RECLAIM";
                    e.TradableEntryReason = "CAUSAL_ORIGIN_TO_LAUNCH_HALFBACK";
                    e.TradableEntryCausal = true;
                    e.EntryDelayBars = i - e.LaunchBar;
                    v272CausalEntries++;
                    return;
                }
            }

            int nextBar = e.LaunchBar + 1;
            BarOfSnapshot next = V301GetSnapshot(nextBar);
            // Fallback entry at the next bar's open, only when the launch closed in the favorable
            // 35% of its range and that open is between 4 ticks against and 8 ticks beyond the
            // launch close.
            if (next != null && closePosition >= 0.65)
            {
                double nextOpenBeyond = e.Side * (next.Open - launch.Close) / TickSize;
                // Exclude a one-bar gap that has already left the launch far beyond
                // its impulse; a small adverse or favorable open is accepted.
                if (nextOpenBeyond >= -4.0 && nextOpenBeyond <= 8.0)
                {
                    e.TradableEntryBar = nextBar;
                    e.TradableEntryPrice = next.Open;
                    e.TradableEntryModel = "LAUNCH_NEXT_OPEN";
                    e.TradableEntryReason = "CAUSAL_CONFIRMED_LAUNCH_NEXT_OPEN";
                    e.TradableEntryCausal = true;
                    e.EntryDelayBars = 1;
                    v272CausalEntries++;
                    return;
                }
                e.TradableEntryReason = "NEXT_OPEN_EXTENDED_OR_GAPPED";
            }
            else
                e.TradableEntryReason = next == null ? "NO_NEXT_BAR" : "LAUNCH_CLOSE_NOT_AUTHORITATIVE";
            // Reached by both failing fallback branches, so each of their reasons counts once as a
            // no-entry.
            v272NoTradableEntries++;
        }

        /// <summary>
        /// Builds an episode from evaluated path metrics; returns null when the source snapshot or
        /// metrics are missing.
        /// </summary>
        private V258MoveEpisode V258CreateEpisode(int sourceBar, int side, V258PathMetrics m)
        {
            BarOfSnapshot source = V301GetSnapshot(sourceBar);
            if (source == null || m == null)
                return null;
            V258MoveEpisode e = new V258MoveEpisode();
            e.Side = side;
            e.MoveType = m.MoveType;
            e.MoveObjectiveClass = m.MoveObjectiveClass;
            e.SourceBar = sourceBar;
            e.SourceTime = source.Time;
            e.SourcePrice = source.Close;
            // The origin search depends on the launch bar, so the launch must be found first.
            e.LaunchBar = V258FindLaunchBar(sourceBar, side, m);
            e.OriginBar = V258FindOriginBar(sourceBar, e.LaunchBar, side);
            // Without an extreme bar the episode ends at the 30-bar horizon.
            e.EndBar = m.ExtremeBar > 0 ? m.ExtremeBar : sourceBar + 30;
            BarOfSnapshot o = V301GetSnapshot(e.OriginBar);
            BarOfSnapshot l = V301GetSnapshot(e.LaunchBar);
            e.OriginTime = o == null ? source.Time : o.Time;
            e.LaunchTime = l == null ? source.Time : l.Time;
            // Missing origin or launch snapshots fall back to the source bar's time and close,
            // which keeps later arithmetic defined.
            e.OriginPrice = o == null ? source.Close : (side > 0 ? o.Low : o.High);
            e.LaunchPrice = l == null ? source.Close : l.Close;
            e.ExtremePrice = m.ExtremePrice;
            e.MfeTicks = m.Mfe30;
            e.MaeTicks = m.Mae30;
            e.Mfe5 = m.Mfe5; e.Mae5 = m.Mae5;
            e.Mfe10 = m.Mfe10; e.Mae10 = m.Mae10;
            e.Mfe20 = m.Mfe20; e.Mae20 = m.Mae20;
            e.BarsTo20 = m.BarsTo20; e.BarsTo30 = m.BarsTo30; e.BarsTo60 = m.BarsTo60;
            e.AdverseBefore20 = m.AdverseBefore20; e.AdverseBefore30 = m.AdverseBefore30; e.AdverseBefore60 = m.AdverseBefore60;
            e.DirectionalNetTicks = m.DirectionalNetTicks;
            e.TotalPathTicks = m.TotalPathTicks;
            e.PathEfficiency = m.PathEfficiency;
            e.MfeMaeRatio = m.MfeMaeRatio;
            e.MoveVelocityTicksPerBar = m.MoveVelocityTicksPerBar;
            e.MoveAcceleration = m.MoveAcceleration;
            e.PullbackCount = m.PullbackCount;
            e.MaxPullbackTicks = m.MaxPullbackTicks;
            e.PathSmoothness = m.PathSmoothness;
            e.NetAtExtremeTicks = m.NetAtExtremeTicks;
            e.PathToExtremeTicks = m.PathToExtremeTicks;
            e.EfficiencyToExtreme = m.EfficiencyToExtreme;
            e.PostExtremeGivebackTicks = m.PostExtremeGivebackTicks;
            e.MaxPullbackBeforeExtremeTicks = m.MaxPullbackBeforeExtremeTicks;
            e.BarsToExtreme = m.BarsToExtreme;
            e.MoveQualificationTag = m.MoveQualificationTag;
            e.MoveObjectiveClass = m.MoveObjectiveClass;
            e.Hit20 = m.Hit20; e.Hit30 = m.Hit30; e.Clean30 = m.Clean30; e.Hit60 = m.Hit60; e.Hit120 = m.Hit120; e.DirtyTwoSided = m.DirtyTwoSided;
            e.BarsTo120 = m.BarsTo120; e.AdverseBefore120 = m.AdverseBefore120;
            e.QualityScore = m.QualityScore;
            // Features come from the origin bar when a frame exists there, otherwise from the
            // source bar; with neither, context fields and MatchKey stay unset.
            V258FeatureFrame f = V258GetFrame(e.OriginBar, side);
            if (f == null) f = V258GetFrame(sourceBar, side);
            if (f != null)
            {
                e.Session = f.Session;
                e.Regime = f.Regime;
                e.EdgeFamily = f.EdgeFamily;
                e.PatternDNA = f.PatternDNA;
                e.MatchKey = V258ControlMatchKey(f, side);
            }
            // Key identifies the episode by side, origin, launch and move type; any side that is
            // not positive gets the S prefix.
            e.Key = (side > 0 ? "L" : "S") + "|O" + e.OriginBar.ToString() + "|L" + e.LaunchBar.ToString() + "|" + e.MoveType;
            // Runs last because it reads the origin and launch prices and the end bar set above.
            V258FindTradableEntry(e);
            return e;
        }

        // Row_676: controls must face the same non-future causal day mode,
        // macro direction, and HTF direction. Removing a control condition
        // discovered to reject a correct move changes the benchmark and is
        // not a valid optimization.
        private string V258ControlMatchKey(V258FeatureFrame f, int side)
        {
            if (f == null)
                return "MATCH_NA";
            // HTF direction is labeled aligned, opposed, or neutral for any other value, including
            // 0.
            string htf = f.HtfSide == side ? "HTF_A" : f.HtfSide == -side ? "HTF_O" : "HTF_N";
            return V258Safe(f.Session) + "|" + V258Safe(f.Regime) + "|" + V258Safe(f.EdgeFamily) + "|" + V258Safe(f.VwapDayType) + "|" + V258Safe(f.V259DayMode) + "|MAC" + f.V259MacroBiasSide.ToString() + "|" + htf + "|VE_" + V258ExpansionBucket(f.VolumeExpansion);
        }

        /// <summary>
        /// Only episodes on the same side can merge.
        /// </summary>
        private bool V258EpisodesOverlap(V258MoveEpisode a, V258MoveEpisode b)
        {
            if (a == null || b == null || a.Side != b.Side)
                return false;
            // Row_674: the episode dedup must block the same operational event, not
            // only literal overlapping bar ranges. Same-side launches within 40 bars
            // are treated as one leg.
            bool nearbyLaunch = Math.Abs(a.LaunchBar - b.LaunchBar) <= 40;
            // True when the two origin-to-end ranges share at least one bar. Launches at 100 and
            // 140 merge through the 40-bar rule; at 100 and 141 they merge only if these ranges
            // intersect.
            bool intervalOverlap = a.OriginBar <= b.EndBar && !(b.OriginBar > a.EndBar);
            return nearbyLaunch || intervalOverlap;
        }

        /// <summary>
        /// Every non-null call counts as a qualified label. All pending episodes that overlap the
        /// new one are removed and a single survivor is appended, so a new episode can join several
        /// earlier ones into one.
        /// </summary>
        private void V258QueueEpisode(V258MoveEpisode e)
        {
            if (e == null)
                return;
            v258QualifiedPathLabels++;
            // Resolve intervals with three or more mutually overlapping episodes deterministically.
            V258MoveEpisode replacement = e;
            List<int> overlaps = new List<int>();
            for (int i = 0; i < v258PendingEpisodes.Count; i++)
            {
                V258MoveEpisode p = v258PendingEpisodes[i];
                if (!V258EpisodesOverlap(p, e)) continue;
                overlaps.Add(i);
                // A pending episode replaces the current choice only when its score beats it by
                // more than V250EntryPriceParityToleranceTicks, so the newer episode wins ties.
                // With tolerance 2 and a new score of 50, a pending 53 wins, and a later 54 does
                // not beat 53.
                if (p != null && p.QualityScore > replacement.QualityScore + V250EntryPriceParityToleranceTicks) replacement = p;
            }
            if (overlaps.Count == 0)
            {
                v258PendingEpisodes.Add(e);
                return;
            }
            // Removing from the highest index down keeps the lower stored indices valid.
            for (int i = overlaps.Count - 1; i >= 0; i--)
                v258PendingEpisodes.RemoveAt(overlaps[i]);
            v258PendingEpisodes.Add(replacement);
            // Counts whether the new episode displaced the old ones or was absorbed by a stronger
            // pending one.
            if (ReferenceEquals(replacement, e)) v258DedupReplacements++; else v258DedupBlocks++;
        }

        /// <summary>
        /// Without a writer nothing happens: no id is taken and no downstream records are written.
        /// </summary>
        private void V258WriteEpisode(V258MoveEpisode e)
        {
            if (e == null || v258MoveEpisodeWriter == null)
                return;
            // Ids are assigned only at write time, so they run in write order.
            e.Id = v258NextMoveId++;
            List<string> vals = new List<string>{
                V225ResearchSchemaVersion, v225ResearchRunId, V225I(e.Id), e.Key,
                V225T(e.SourceTime), V225D(e.SourceTime), V225I(e.SourceBar),
                V225T(e.OriginTime), V225I(e.OriginBar), V225T(e.LaunchTime), V225I(e.LaunchBar), V225I(e.EndBar),
                V225I(e.Side), e.MoveType, e.MoveObjectiveClass, V225B(e.Hit20), V225B(e.Hit30), V225B(e.Clean30), V225B(e.Hit60), V225B(e.Hit120), V225B(e.DirtyTwoSided), V225F(e.SourcePrice), V225F(e.OriginPrice), V225F(e.LaunchPrice), V225F(e.ExtremePrice),
                V225F(e.Mfe5), V225F(e.Mae5), V225F(e.Mfe10), V225F(e.Mae10), V225F(e.Mfe20), V225F(e.Mae20), V225F(e.MfeTicks), V225F(e.MaeTicks),
                V225I(e.BarsTo20), V225I(e.BarsTo30), V225I(e.BarsTo60), V225I(e.BarsTo120), V225F(e.AdverseBefore20), V225F(e.AdverseBefore30), V225F(e.AdverseBefore60), V225F(e.AdverseBefore120), V225F(e.DirectionalNetTicks), V225F(e.TotalPathTicks), V225F(e.PathEfficiency), V225F(e.MfeMaeRatio), V225F(e.MoveVelocityTicksPerBar), V225F(e.MoveAcceleration), V225I(e.PullbackCount), V225F(e.MaxPullbackTicks), V225F(e.PathSmoothness), V225F(e.NetAtExtremeTicks), V225F(e.PathToExtremeTicks), V225F(e.EfficiencyToExtreme), V225F(e.PostExtremeGivebackTicks), V225F(e.MaxPullbackBeforeExtremeTicks), V225I(e.BarsToExtreme), e.MoveQualificationTag, V225F(e.QualityScore), e.TradableEntryModel, V225I(e.TradableEntryBar), V225F(e.TradableEntryPrice),
                e.Session, e.Regime, e.EdgeFamily, e.MatchKey, e.PatternDNA,
                "FUTURE_ONLY_FOR_LABEL|FEATURES_FROZEN_BEFORE_LAUNCH|SAME_SIDE_TRANSITIVE_EPISODE_DEDUP_40_BARS_AND_INTERVAL_OVERLAP"
            };
            // Value order must match the episode header; the header count is passed so the row can
            // be checked against it.
            V225WriteRow(v258MoveEpisodeWriter, vals, v258MoveEpisodeHeaderCount, "V258_MOVE_EPISODE");
            v258CommittedEpisodes++;
            // The move-truth, no-entry-candidate, precondition and pattern records all follow a
            // written episode, with the pattern observation marked as a move.
            V271WriteMoveTruth(e);
            V301WriteNoEntryCandidate(e);
            V258WriteEpisodePreconditions(e);
            V258ObservePatterns(e.OriginBar, e.Side, true, e.MoveType, V264ObjectiveMask(e), e.MfeTicks, e.MaeTicks, e.QualityScore);
        }

        // ---------------------------------------------------------------
        // V5.6I Row_705 CLEAN ENTRY RESTORATION
        // Classifies episodes that were labeled moves but had no tradable entry.
        // ---------------------------------------------------------------
        private bool V301IsHighValueNoEntryMove(V258MoveEpisode e)
        {
            // True only for an episode with no tradable entry, a null model counting as not
            // NO_ENTRY, that reached 120 or 60 ticks, was clean at 30, or had MFE at least
            // V354ChallengeMinForce.
            if (e == null)
                return false;
            if (!string.Equals(e.TradableEntryModel ?? "", "NO_ENTRY", StringComparison.OrdinalIgnoreCase))
                return false;
            return e.Hit120 || e.Hit60 || e.Clean30 || e.MfeTicks >= V354ChallengeMinForce;
        }

        /// <summary>
        /// Returns the first matching gap class. Micro-cause and event text are upper-cased first,
        /// so token matches ignore case; the edge family comes from the frame when present.
        /// </summary>
        private string V301EntryGapClass(V258MoveEpisode e, V258FeatureFrame x)
        {
            if (e == null)
                return "GAP_NA";
            string micro = x == null ? "" : (x.V295MicroCauseStack ?? "").ToUpperInvariant();
            string ev = x == null ? "" : (x.EventDNA ?? "").ToUpperInvariant();
            string edge = x == null ? (e.EdgeFamily ?? "NO_EDGE") : (x.EdgeFamily ?? "NO_EDGE");
            // Tape, footprint and auction markers are checked before any price-shape rule, so a
            // THAND episode is a tape handoff even if it also reached 20 ticks in one bar.
            if (micro.Contains("THAND") || ev.Contains("THAND"))
                return "GAP_TAPE_HANDOFF_RECLAIM";
            if (micro.Contains("FPXO") || micro.Contains("FPXA") || ev.Contains("FPX"))
                return "GAP_FOOTPRINT_FAILURE_RECLAIM";
            if (micro.Contains("IBTPO") || ev.Contains("IB_FAILED") || ev.Contains("IBTPO"))
                return "GAP_AUCTION_FAILURE_RECLAIM";
            // BarsTo20 is set only to a bar count of 1 or more, so this means the 20 level was
            // reached within two bars with at most 4 ticks adverse.
            if (e.BarsTo20 >= 0 && e.BarsTo20 <= 2 && e.AdverseBefore20 <= 4.0)
                return "GAP_LAUNCH_PULLBACK_1BAR";
            if (e.EfficiencyToExtreme >= 0.70 && e.MaxPullbackBeforeExtremeTicks <= 8.0)
                return "GAP_IMPULSE_ORIGIN_RETEST";
            if ((edge ?? "").IndexOf("VWAP", StringComparison.OrdinalIgnoreCase) >= 0)
                return "GAP_VWAP_DELAYED_RETEST";
            if ((edge ?? "").IndexOf("POC", StringComparison.OrdinalIgnoreCase) >= 0 || (edge ?? "").IndexOf("HVN", StringComparison.OrdinalIgnoreCase) >= 0 || (edge ?? "").IndexOf("LVN", StringComparison.OrdinalIgnoreCase) >= 0)
                return "GAP_PROFILE_NODE_DELAYED_RETEST";
            return "GAP_GENERIC_CAUSAL_ENTRY_MISSING";
        }

        /// <summary>
        /// Maps each gap class to one suggested entry model; the generic class and the null-episode
        /// class both map to NEW_ENTRY_MODEL_REQUIRED.
        /// </summary>
        private string V301SuggestedEntryModel(V258MoveEpisode e, V258FeatureFrame x)
        {
            string gap = V301EntryGapClass(e, x);
            if (gap == "GAP_TAPE_HANDOFF_RECLAIM") return "FP_TAPE_HANDOFF_RECLAIM";
            if (gap == "GAP_FOOTPRINT_FAILURE_RECLAIM") return "FAILED_RESPONSE_RECLAIM";
            if (gap == "GAP_AUCTION_FAILURE_RECLAIM") return "IB_FAIL_RECLAIM_NEXT_OPEN";
            if (gap == "GAP_VWAP_DELAYED_RETEST") return "VWAP_DELAYED_RETEST";
            if (gap == "GAP_PROFILE_NODE_DELAYED_RETEST") return "POC_HVN_LVN_DELAYED_RETEST";
            if (gap == "GAP_LAUNCH_PULLBACK_1BAR") return "LAUNCH_PULLBACK_1BAR";
            if (gap == "GAP_IMPULSE_ORIGIN_RETEST") return "IMPULSE_ORIGIN_RETEST";
            return "NEW_ENTRY_MODEL_REQUIRED";
        }

        /// <summary>
        /// Aggregates no-entry moves per gap class, suggested model, session, regime, edge family
        /// and micro-cause pattern; does nothing without both episode and frame.
        /// </summary>
        private void V301ObserveEntryGap(V258MoveEpisode e, V258FeatureFrame x, string gapClass, string suggested)
        {
            if (e == null || x == null)
                return;
            string micro = V258PatternSafe(x.V295MicroCauseStack);
            string key = gapClass + "|" + suggested + "|" + V258Safe(x.Session) + "|" + V258Safe(x.Regime) + "|" + V258Safe(x.EdgeFamily) + "|" + micro;
            V301EntryGapStat s;
            // A bucket's descriptive fields come from the first frame that creates it and are not
            // updated later.
            if (!v301EntryGapStats.TryGetValue(key, out s))
            {
                s = new V301EntryGapStat();
                s.Key = key;
                s.GapClass = gapClass;
                s.SuggestedEntryModel = suggested;
                s.Session = x.Session;
                s.Regime = x.Regime;
                s.EdgeFamily = x.EdgeFamily;
                s.MicroCauseStack = x.V295MicroCauseStack;
                v301EntryGapStats[key] = s;
            }
            // Counts and sums let averages and hit rates per bucket be derived later; the source
            // day is added for each observation.
            s.N++;
            if (e.Hit60) s.Hit60++;
            if (e.Hit120) s.Hit120++;
            if (e.Clean30) s.Clean30++;
            s.SumMfe += e.MfeTicks;
            s.SumMae += e.MaeTicks;
            s.SumQuality += e.QualityScore;
            s.Days.Add(V225D(e.SourceTime));
        }
    }
}
