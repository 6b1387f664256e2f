/*
 * Measures how price moved after a bar and where the bar sits in time. Excursion helpers scan the
 * bars after a snapshot, looked up by bar index in snapshots, for the best favourable and worst
 * adverse move in ticks. They work either through V134's outcome helpers or from an explicit entry
 * price. V188PathQuality turns such a pair into a label and V191RFromEntry turns it into a ratio.
 * Approach helpers look back over prior bars and compare them with the edge held in
 * unifiedContext. The V192 helpers place a bar within the Eastern-time futures day and week.
 */
#region Using declarations
using System;
using System.Collections.Generic;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // V174: one confirmed chart setup per bar (cooldown memory of DrawV166SetupOnlyMarker).
        private class V174ConfirmedSetup
        {
            public int BarIndex;
            public int Side;
            public double Score;
            public string Grade;
            public string Setup;
            public string CooldownKey;
            public double Price;
        }

        // V151..V153 research labs: resolved shadow trades of one key (R multiples, excursions in ticks).
        private class V151PerfBucket
        {
            public int Trades;
            public int Wins;
            public double GrossWinR;
            public double GrossLossR;
            public double SumMae;
            public double SumMfe;

            /// <summary>
            /// A result of exactly 0 counts as a trade but not a win and adds nothing to
            /// GrossLossR. So it lowers WinRate and Expectancy without changing ProfitFactor.
            /// </summary>
            public void Add(double r, double mae, double mfe)
            {
                Trades++;
                if (r > 0.0) { Wins++; GrossWinR += r; }
                else GrossLossR += -r;
                SumMae += mae;
                SumMfe += mfe;
            }

            public double WinRate { get { return Trades > 0 ? 100.0 * Wins / Trades : 0.0; } }
            /// <summary>
            /// With no losses the factor reports 99 when there were wins and 0 otherwise. Example:
            /// Add(2), Add(-1) and Add(0) give WinRate 33.3, ProfitFactor 2 and Expectancy 0.333.
            /// </summary>
            public double ProfitFactor { get { return GrossLossR > 0.0 ? GrossWinR / GrossLossR : (GrossWinR > 0.0 ? 99.0 : 0.0); } }
            public double Expectancy { get { return Trades > 0 ? (GrossWinR - GrossLossR) / Trades : 0.0; } }
            public double AvgMae { get { return Trades > 0 ? SumMae / Trades : 0.0; } }
            public double AvgMfe { get { return Trades > 0 ? SumMfe / Trades : 0.0; } }
        }

        // A lab sample waiting for its outcome horizon: the keys are frozen at the signal bar.
        private class V151PendingSample
        {
            public int BarIndex;
            public int Direction;
            public string PlanKey;
            /// <summary>
            /// Pairs a bucket dictionary with the key to credit in it, so one sample can feed
            /// several dictionaries under different keys.
            /// </summary>
            public List<KeyValuePair<Dictionary<string, V151PerfBucket>, string>> Targets = new List<KeyValuePair<Dictionary<string, V151PerfBucket>, string>>();
        }

        private readonly List<V151PendingSample> v151PendingSamples = new List<V151PendingSample>();

        #region V188 / V191 / V192 future path and period helpers
        /// <summary>
        /// Both V188 wrappers pass bars before side, the reverse of their own parameter order.
        /// </summary>
        private double V188FutureMfeTicks(BarOfSnapshot snap, int side, int bars)
        {
            return V134OutcomeMfeTicks(snap, bars, side);
        }

        private double V188FutureMaeTicks(BarOfSnapshot snap, int side, int bars)
        {
            return V134OutcomeMaeTicks(snap, bars, side);
        }

        private string V188PathQuality(double mfe, double mae)
        {
            // Thresholds are in ticks, tested strictest first, and the first match wins. Example:
            // mfe 22 with mae 8 fails both clean tests and lands on PATH_DIRTY_20. mfe 15 with mae
            // 20 reads PATH_DEEP_PULLBACK_WIN because mfe is tested before mae. No movement either
            // way reads PATH_PENDING.
            if (mfe <= 0.0 && mae <= 0.0) return "PATH_PENDING";
            if (mfe >= 20.0 && mae <= 6.0) return "PATH_CLEAN_20";
            if (mfe >= 10.0 && mae <= 6.0) return "PATH_CLEAN_10";
            if (mfe >= 20.0 && mae <= 12.0) return "PATH_DIRTY_20";
            if (mfe >= 10.0 && mae <= 12.0) return "PATH_DIRTY_10";
            if (mfe >= 10.0) return "PATH_DEEP_PULLBACK_WIN";
            if (mae >= 10.0) return "PATH_BAD_ADVERSE_FIRST";
            return "PATH_NO_TP_ROOM";
        }

        private bool V191HasValidEdge()
        {
            return unifiedContext != null && !V203IsNoEdgeTag(unifiedContext.EdgeTag)
                && !double.IsNaN(unifiedContext.EdgePrice) && unifiedContext.EdgePrice > 0.0;
        }

        private double V191FutureMfeFromEntry(BarOfSnapshot snap, int side, int bars, double entry)
        {
            // Bars absent from snapshots are skipped, and best starts at 0, so the result is never
            // negative. Example: long at 100.0 with TickSize 0.1 and later highs of 100.5 and
            // 100.3 gives 5 ticks.
            if (snap == null || snapshots == null || TickSize <= 0 || side == 0) return 0.0;
            double best = 0.0;
            for (int i = 1; i <= bars; i++)
            {
                BarOfSnapshot fut;
                if (!snapshots.TryGetValue(snap.BarIndex + i, out fut) || fut == null) continue;
                double move = side > 0 ? (fut.High - entry) / TickSize : (entry - fut.Low) / TickSize;
                if (move > best) best = move;
            }
            return best;
        }

        private double V191FutureMaeFromEntry(BarOfSnapshot snap, int side, int bars, double entry)
        {
            // Mirror of the MFE scan on the adverse side. It returns 0 when price never traded
            // against the entry within the horizon.
            if (snap == null || snapshots == null || TickSize <= 0 || side == 0) return 0.0;
            double worst = 0.0;
            for (int i = 1; i <= bars; i++)
            {
                BarOfSnapshot fut;
                if (!snapshots.TryGetValue(snap.BarIndex + i, out fut) || fut == null) continue;
                double adverse = side > 0 ? (entry - fut.Low) / TickSize : (fut.High - entry) / TickSize;
                if (adverse > worst) worst = adverse;
            }
            return worst;
        }

        private double V191RFromEntry(BarOfSnapshot snap, int side, int bars, double entry)
        {
            if (snap == null || side == 0) return 0.0;
            double mfe = V191FutureMfeFromEntry(snap, side, bars, entry);
            double mae = V191FutureMaeFromEntry(snap, side, bars, entry);
            // The divisor is floored at 1 tick. mfe 12 with mae 4 gives 3.0, while mfe 12 with mae
            // 0.5 gives 12.0. Each call scans the future bars twice.
            return Math.Round(mfe / Math.Max(1.0, mae), 2);
        }

        // Signed ticks per bar of the move into the current bar (positive = rising).
        private double V191ApproachVelocityTicks(BarOfSnapshot snap, int bars)
        {
            if (snap == null || snapshots == null || TickSize <= 0 || bars <= 0) return 0.0;
            // Walks from the farthest offset inward and uses the first prior bar found, dividing
            // by its actual offset. Example: with bars 5, bar -5 absent and bar -4 closing 2.0
            // lower at TickSize 0.25, the move is 8 ticks over 4 bars, giving 2.0.
            for (int off = bars; off >= 1; off--)
            {
                BarOfSnapshot p;
                if (snapshots.TryGetValue(snap.BarIndex - off, out p) && p != null)
                    return Math.Round((snap.Close - p.Close) / TickSize / off, 2);
            }
            return 0.0;
        }

        private string V191ApproachQuality(BarOfSnapshot snap)
        {
            if (snap == null || snapshots == null || TickSize <= 0) return "APPROACH_UNKNOWN";
            if (!V191HasValidEdge()) return "APPROACH_NO_EDGE";
            double delta = 0.0, range = 0.0;
            int used = 0;
            // Sums over up to five prior bars that exist. The 40 and 18 tick thresholds apply to
            // that sum, so finding fewer bars makes 40 harder and 18 easier to reach.
            for (int off = 5; off >= 1; off--)
            {
                BarOfSnapshot p;
                if (!snapshots.TryGetValue(snap.BarIndex - off, out p) || p == null) continue;
                delta += p.Delta;
                range += (p.High - p.Low) / TickSize;
                used++;
            }
            if (used == 0) return "APPROACH_UNKNOWN";
            // side of travel into the edge: +1 = price coming up into it, -1 = coming down into it
            int travel = snap.Close <= unifiedContext.EdgePrice ? 1 : -1;
            // Distance comes from unifiedContext, not from snap. Example: close under the edge
            // (travel +1), summed delta -300, range 45 and distance 6 give
            // OPPOSITE_AGGRESSION_INTO_EDGE. A delta sum of exactly 0 skips both aggression
            // labels.
            double dist = Math.Abs(unifiedContext.EdgeDistanceTicks);
            if (dist <= 10.0 && travel * delta < 0.0 && range >= 40.0) return "OPPOSITE_AGGRESSION_INTO_EDGE";
            if (dist <= 10.0 && travel * delta > 0.0 && range >= 40.0) return "SAME_SIDE_DRIVE_INTO_EDGE";
            if (range <= 18.0) return "COMPRESSED_APPROACH";
            return "MIXED_APPROACH";
        }

        private double V192Clamp(double value, double min, double max)
        {
            return V136Clamp(value, min, max);
        }

        // Progress of the futures trading day (18:00 ET open, 23 h session).
        private double V192DayProgress(BarOfSnapshot snap)
        {
            if (snap == null) return 0.0;
            DateTime t = V356GCanonicalEastern(snap.Time);
            // Adding 1440 before the modulo keeps times before 18:00 positive. Example: 09:30 is
            // 570 minutes, (570 - 1080 + 1440) % 1440 = 930, and 930 / 1380 = 0.674. From 17:00 to
            // 17:59 the figure reaches 1380 or more and clamps to 1.
            double minutes = (t.TimeOfDay.TotalMinutes - 1080.0 + 1440.0) % 1440.0;
            return Math.Round(V192Clamp(minutes / 1380.0, 0.0, 1.0), 3);
        }

        // Progress of the trading week (Sunday 18:00 ET to Friday 17:00 ET).
        private double V192WeekProgress(BarOfSnapshot snap)
        {
            if (snap == null) return 0.0;
            DateTime t = V356GCanonicalEastern(snap.Time);
            // DayOfWeek counts Sunday as 0, so Sunday 18:00 gives 0 and Friday 17:00 gives 5*1440
            // + 1020 - 1080 = 7140, which is 1.0. Wednesday 12:00 gives 3960 / 7140 = 0.555.
            // Saturday clamps to 1 and Sunday before 18:00 clamps to 0.
            double minutes = (int)t.DayOfWeek * 1440.0 + t.TimeOfDay.TotalMinutes - 1080.0;
            return Math.Round(V192Clamp(minutes / 7140.0, 0.0, 1.0), 3);
        }
        #endregion
    }
}
