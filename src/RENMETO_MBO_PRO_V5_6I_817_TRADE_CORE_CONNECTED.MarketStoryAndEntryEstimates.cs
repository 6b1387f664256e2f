#region Using declarations
using System;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

// This namespace holds all indicators and is required. Do not change it.
namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Gives the fraction of the calendar month elapsed at the bar's Eastern time, measured in
        /// minutes, clamped to 0..1 and rounded to three decimals. A null snapshot gives 0.
        /// Example: the 16th at 12:00 in a 30-day month gives (15*1440+720)/43200 = 22320/43200 ≈
        /// 0.517.
        /// </summary>
        private double V192MonthProgress(BarOfSnapshot snap)
        {
            if (snap == null) return 0.0;
            DateTime t = V356GCanonicalEastern(snap.Time);
            int dim = DateTime.DaysInMonth(t.Year, t.Month);
            double p = ((t.Day - 1) * 1440.0 + t.TimeOfDay.TotalMinutes) / Math.Max(1.0, dim * 1440.0);
            return Math.Round(V192Clamp(p, 0.0, 1.0), 3);
        }

        /// <summary>
        /// Collapses V304SessionPhase labels. ASIA_AFTERHOURS becomes ASIA, and LONDON_EUROPE and
        /// COMEX_PRE_OPEN merge into LONDON_PRE_NY. Every other label passes through unchanged.
        /// </summary>
        private string V192SessionPhase(BarOfSnapshot snap)
        {
            if (snap == null) return "NA";
            string phase = V304SessionPhase(snap.Time);
            if (phase == "ASIA_AFTERHOURS") return "ASIA";
            if (phase == "LONDON_EUROPE" || phase == "COMEX_PRE_OPEN") return "LONDON_PRE_NY";
            return phase;
        }

        /// <summary>
        /// Builds a "day|week|month" maturity tag from the three progress fractions. Each fraction
        /// is tested against V354ImpactWeight first, so any value below it is FRESH whatever the
        /// second cut is. The day's MID cut is a fixed 0.55, while week and month use
        /// V252OfiThreshold.
        /// </summary>
        private string V192PeriodMaturity(BarOfSnapshot snap)
        {
            if (snap == null) return "NA";
            double d = V192DayProgress(snap);
            double w = V192WeekProgress(snap);
            double m = V192MonthProgress(snap);
            string day = d < V354ImpactWeight ? "D_FRESH" : d < 0.55 ? "D_MID" : "D_MATURE";
            string week = w < V354ImpactWeight ? "W_FRESH" : w < V252OfiThreshold ? "W_MID" : "W_MATURE";
            string month = m < V354ImpactWeight ? "M_FRESH" : m < V252OfiThreshold ? "M_MID" : "M_MATURE";
            return day + "|" + week + "|" + month;
        }

        /// <summary>
        /// Classifies the current day using only bars with the same day key found within the last
        /// 1600 bars, up to and including snap. With fewer than 20 such bars it returns
        /// DAY_BUILDING. open is the Open of the first matching bar seen, which is the earliest
        /// same-day bar inside that window.
        /// </summary>
        private string V192DayType(BarOfSnapshot snap)
        {
            if (snap == null || snapshots == null || TickSize <= 0.0) return "NA";
            DateTime dayKey = GetDayKey(snap.Time);
            double hi = double.MinValue, lo = double.MaxValue, open = 0.0;
            bool first = false;
            int c = 0;
            int start = Math.Max(0, snap.BarIndex - 1600);
            for (int i = start; i <= snap.BarIndex; i++)
            {
                BarOfSnapshot s;
                if (!snapshots.TryGetValue(i, out s) || s == null) continue;
                if (GetDayKey(s.Time) != dayKey) continue;
                if (!first) { open = s.Open; first = true; }
                if (s.High > hi) hi = s.High;
                if (s.Low < lo) lo = s.Low;
                c++;
            }
            if (!first || c < 20) return "DAY_BUILDING";
            double rangeT = (hi - lo) / TickSize;
            double displacementT = Math.Abs(snap.Close - open) / TickSize;
            // close01 places the close inside the day's range, 0 at the low and 1 at the high, and
            // is 0.5 for a flat range. Example: lo 100, hi 110, close 108.5 gives 0.85.
            double close01 = hi <= lo ? 0.5 : (snap.Close - lo) / Math.Max(TickSize, hi - lo);
            // A trend day needs a range of at least 80 ticks, a move from open to close of at
            // least 55% of that range, and a close in the top 22% (up) or at or below
            // V354DefenseWeight (down). Example with a 0.25 tick: a 100-tick range, a 60-tick net
            // move and close01 of 0.85 give TREND_UP_DAY.
            if (rangeT >= 80.0 && displacementT >= rangeT * 0.55 && (close01 >= 0.78 || close01 <= V354DefenseWeight)) return close01 >= 0.78 ? "TREND_UP_DAY" : "TREND_DOWN_DAY";
            // The checks are ordered, so wide days with little net move are caught before the
            // 35-tick compression test, and anything left over is rotational.
            if (rangeT >= V354StrongDefense && displacementT <= rangeT * V354AggressionWeight) return "NEUTRAL_WIDE_DAY";
            if (rangeT <= 35.0) return "BALANCED_COMPRESSED_DAY";
            return "BALANCED_ROTATIONAL_DAY";
        }

        /// <summary>
        /// Gets the high and low of the previous trading day ("D"), the previous week ("W") or the
        /// previous calendar month ("M") from bars in the 5000 bars before snap, not counting snap
        /// itself. The outputs start at MinValue and MaxValue and stay there when nothing matches,
        /// and the method then returns false. Any other scope string matches no bar.
        /// </summary>
        private bool V192TryPriorRange(BarOfSnapshot snap, string scope, out double hi, out double lo)
        {
            hi = double.MinValue; lo = double.MaxValue;
            if (snap == null || snapshots == null) return false;
            DateTime day = GetDayKey(snap.Time);
            int week = System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(day, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            int count = 0;
            int start = Math.Max(0, snap.BarIndex - 5000);
            DateTime prevDay = day.AddDays(-1);
            // Walks backward to the most recent earlier day key that exists in the data, so days
            // with no bars, such as weekends, are skipped. If none is found, prevDay stays at
            // calendar yesterday.
            for (int j = snap.BarIndex - 1; j >= start; j--)
            {
                BarOfSnapshot ps;
                if (!snapshots.TryGetValue(j, out ps) || ps == null) continue;
                DateTime pd = GetDayKey(ps.Time);
                if (pd < day) { prevDay = pd; break; }
            }
            for (int i = start; i < snap.BarIndex; i++)
            {
                BarOfSnapshot s;
                if (!snapshots.TryGetValue(i, out s) || s == null) continue;
                bool ok = false;
                if (scope == "D") ok = GetDayKey(s.Time) == prevDay;
                else if (scope == "W")
                {
                    DateTime sd = GetDayKey(s.Time);
                    int wk = System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(sd, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
                    // Week matching uses FirstFourDayWeek with Monday as the first day and
                    // requires the same calendar year, so when the current week number is 1, no
                    // bar satisfies wk == 0.
                    ok = sd.Year == day.Year && wk == week - 1;
                }
                else if (scope == "M")
                {
                    // AddMonths(-1) moves January back to December of the prior year, and the year
                    // is compared as well as the month.
                    DateTime prevMonth = day.AddMonths(-1);
                    DateTime sd = GetDayKey(s.Time);
                    ok = sd.Year == prevMonth.Year && sd.Month == prevMonth.Month;
                }
                if (!ok) continue;
                if (s.High > hi) hi = s.High;
                if (s.Low < lo) lo = s.Low;
                count++;
            }
            return count > 0 && hi > double.MinValue && lo < double.MaxValue;
        }

        /// <summary>
        /// Finds which prior D, W or M high or low is closest to the close in ticks and builds a
        /// tag such as "PDH@3". It is prefixed NEAR_ within 8 ticks, WATCH_ within V410BtMinLots
        /// ticks, and FAR_ otherwise. Comparisons are strict, so on equal distance the earlier
        /// scope (D before W before M) wins and a high beats its own low. When no scope has data,
        /// best stays NONE with the 999999 distance.
        /// </summary>
        private string V192PriorLevelContext(BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0.0) return "NA";
            string best = "NONE";
            double bestDist = 999999.0;
            string[] scopes = new[] { "D", "W", "M" };
            for (int i = 0; i < scopes.Length; i++)
            {
                double h, l;
                if (!V192TryPriorRange(snap, scopes[i], out h, out l)) continue;
                double dh = Math.Abs(snap.Close - h) / TickSize;
                double dl = Math.Abs(snap.Close - l) / TickSize;
                // Example: close 5002.00, prior day high 5002.75 and a 0.25 tick give dh 3.0, so
                // the tag is "PDH@" followed by V225F's text for 3.
                if (dh < bestDist) { bestDist = dh; best = "P" + scopes[i] + "H@" + V225F(Math.Round(dh, 1)); }
                if (dl < bestDist) { bestDist = dl; best = "P" + scopes[i] + "L@" + V225F(Math.Round(dl, 1)); }
            }
            if (bestDist <= 8.0) return "NEAR_" + best;
            if (bestDist <= V410BtMinLots) return "WATCH_" + best;
            return "FAR_" + best;
        }

        private string V192LiquidityPoolContext(BarOfSnapshot snap)
        {
            // Observation only: estado visual/plugin. No order/entrada/cuenta/P&L.
            if (snap == null || snapshots == null || TickSize <= 0.0) return "NA";
            // Counts how many of the previous 180 bars have a high (or low) within 2 ticks of this
            // bar's high (or low), treating them as equal highs or lows. Two or more make a pool.
            // It is a sweep when this bar also closes more than 3 ticks back from that extreme.
            // The buy-side sweep is checked before the sell-side one.
            int hi = 0, lo = 0;
            int start = Math.Max(0, snap.BarIndex - 180);
            for (int i = start; i < snap.BarIndex; i++)
            {
                BarOfSnapshot s;
                if (!snapshots.TryGetValue(i, out s) || s == null) continue;
                // Métrica geométrica: tickSizes entre puntos P.
                if (Math.Abs(s.High - snap.High) / TickSize <= 2.0) hi++;
                // Métrica geométrica: tickSizes entre puntos P.
                if (Math.Abs(s.Low - snap.Low) / TickSize <= 2.0) lo++;
            }
            bool sweepHigh = hi >= 2 && snap.Close < snap.High - 3.0 * TickSize;
            bool sweepLow = lo >= 2 && snap.Close > snap.Low + 3.0 * TickSize;
            if (sweepHigh) return "BSL_SWEEP_EQH";
            if (sweepLow) return "SSL_SWEEP_EQL";
            if (hi >= 2) return "BSL_POOL_EQH";
            if (lo >= 2) return "SSL_POOL_EQL";
            return "NO_POOL";
        }

        private string V192NearbyEdgeRisk(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null || TickSize <= 0.0) return "NA";
            // The distance is read back from the text after "@" using invariant culture, so it
            // depends on V225F writing a number in that format. With no "@", priorDist stays
            // 999999 and the prior level never counts as near.
            double priorDist = 999999.0;
            string prior = V192PriorLevelContext(snap);
            int at = prior.IndexOf("@");
            if (at >= 0) double.TryParse(prior.Substring(at + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out priorDist);
            double mainDist = Math.Abs(unifiedContext.EdgeDistanceTicks);
            // The main edge is near only when V191HasValidEdge holds and the absolute edge
            // distance is at most 8 ticks. Results are ordered: both near, then main near with two
            // or more clustered edges, then a prior level within 12 ticks.
            bool mainNear = V191HasValidEdge() && mainDist <= 8.0;
            bool priorNear = priorDist <= 12.0;
            if (mainNear && priorNear) return "MULTI_EDGE_MAGNET_RISK";
            if (mainNear && unifiedContext.EdgeClusterCount >= 2) return "CLUSTER_EDGE_DECISION";
            if (priorNear) return "PRIOR_LEVEL_MAGNET";
            return "CLEAR_NEARBY_EDGE";
        }

        /// <summary>
        /// Unsigned tick distance. It returns 0 for NaN prices or a non-positive tick size, so
        /// callers cannot tell missing data from equal prices. Example: 4501.50 against 4500.00
        /// with a 0.25 tick gives 6.
        /// </summary>
        private double V194Ticks(double priceA, double priceB)
        {
            if (TickSize <= 0.0 || double.IsNaN(priceA) || double.IsNaN(priceB)) return 0.0;
            return Math.Abs(priceA - priceB) / TickSize;
        }

        /// <summary>
        /// Signed form of the same distance, positive when priceA is above priceB. The example
        /// above gives +6, or -6 with the arguments swapped.
        /// </summary>
        private double V194SignedTicks(double priceA, double priceB)
        {
            if (TickSize <= 0.0 || double.IsNaN(priceA) || double.IsNaN(priceB)) return 0.0;
            return (priceA - priceB) / TickSize;
        }

        /// <summary>
        /// Dictionary lookup that treats a stored null the same as an absent entry.
        /// </summary>
        private bool V194TrySnapshot(int barIndex, out BarOfSnapshot s)
        {
            s = null;
            if (snapshots == null) return false;
            return snapshots.TryGetValue(barIndex, out s) && s != null;
        }

        /// <summary>
        /// Takes the highest High from BarIndex - lookback through BarIndex inclusive, which is
        /// lookback + 1 bars including snap. It returns NaN when none of those bars is present.
        /// V194RangeLow mirrors this for lows.
        /// </summary>
        private double V194RangeHigh(BarOfSnapshot snap, int lookback)
        {
            if (snap == null || snapshots == null) return double.NaN;
            double hi = double.MinValue;
            for (int i = Math.Max(0, snap.BarIndex - lookback); i <= snap.BarIndex; i++)
            {
                BarOfSnapshot s;
                if (!V194TrySnapshot(i, out s)) continue;
                hi = Math.Max(hi, s.High);
            }
            return hi != double.MinValue ? hi : double.NaN;
        }

        private double V194RangeLow(BarOfSnapshot snap, int lookback)
        {
            if (snap == null || snapshots == null) return double.NaN;
            double lo = double.MaxValue;
            for (int i = Math.Max(0, snap.BarIndex - lookback); i <= snap.BarIndex; i++)
            {
                BarOfSnapshot s;
                if (!V194TrySnapshot(i, out s)) continue;
                lo = Math.Min(lo, s.Low);
            }
            return lo != double.MaxValue ? lo : double.NaN;
        }

        private double V194SumDelta(BarOfSnapshot snap, int lookback)
        {
            if (snap == null || snapshots == null) return 0.0;
            double sum = 0.0;
            // This window starts at BarIndex - lookback + 1, so it covers exactly lookback bars
            // including snap, one fewer than the range helpers. Absent bars add nothing.
            // V194SumVolume uses the same window.
            for (int i = Math.Max(0, snap.BarIndex - lookback + 1); i <= snap.BarIndex; i++)
            {
                BarOfSnapshot s;
                if (V194TrySnapshot(i, out s)) sum += s.Delta;
            }
            return sum;
        }

        private double V194SumVolume(BarOfSnapshot snap, int lookback)
        {
            if (snap == null || snapshots == null) return 0.0;
            double sum = 0.0;
            for (int i = Math.Max(0, snap.BarIndex - lookback + 1); i <= snap.BarIndex; i++)
            {
                BarOfSnapshot s;
                if (V194TrySnapshot(i, out s)) sum += GetBarSnapshotVolume(s);
            }
            return sum;
        }

        private string V194EffortResult(BarOfSnapshot snap)
        {
            // Observation only: Effort vs Result. No order/entrada/cuenta/P&L.
            if (snap == null || snapshots == null || TickSize <= 0.0) return "NA";
            // Compares delta (effort) with price change in ticks (result) over 10 and 30 bars. The
            // checks run in order: effort failure, then high volume with no result, then a price
            // drive on low effort, then normal.
            double d10 = V194SumDelta(snap, 10);
            double d30 = V194SumDelta(snap, 30);
            double v10 = V194SumVolume(snap, 10);
            BarOfSnapshot prev10, prev30;
            // The index is clamped at 0, so near the start of the data the move is measured from
            // bar 0. If the reference bar is absent, the move counts as 0 ticks.
            double p10 = V194TrySnapshot(Math.Max(0, snap.BarIndex - 10), out prev10) ? V194SignedTicks(snap.Close, prev10.Close) : 0.0;
            double p30 = V194TrySnapshot(Math.Max(0, snap.BarIndex - 30), out prev30) ? V194SignedTicks(snap.Close, prev30.Close) : 0.0;
            // effort is |d10| / max(1, |p10|). Example: d10 = -240 and p10 = 2 ticks give E = 120,
            // and because |d10| ≥ 180 and |p10| ≤ 4 the result is SELL_EFFORT_FAIL.
            double effort = Math.Round(Math.Abs(d10) / Math.Max(1.0, Math.Abs(p10)), 1);
            if (Math.Abs(d10) >= 180.0 && Math.Abs(p10) <= 4.0) return (d10 > 0 ? "BUY_EFFORT_FAIL" : "SELL_EFFORT_FAIL") + "|D10=" + V225F(Math.Round(d10)) + "|PX10=" + V225F(Math.Round(p10, 1)) + "|E=" + V225F(effort);
            if (v10 >= 600.0 && Math.Abs(p10) <= 4.0) return "HIGH_VOLUME_NO_RESULT|V10=" + V225F(Math.Round(v10)) + "|PX10=" + V225F(Math.Round(p10, 1));
            if (Math.Abs(p30) >= 30.0 && Math.Abs(d30) < 120.0) return "LOW_EFFORT_PRICE_DRIVE|D30=" + V225F(Math.Round(d30)) + "|PX30=" + V225F(Math.Round(p30, 1));
            return "NORMAL_EFFORT_RESULT|D10=" + V225F(Math.Round(d10)) + "|PX10=" + V225F(Math.Round(p10, 1));
        }

        private string V194LiquidityMap(BarOfSnapshot snap)
        {
            // Observation only: liquidity pools and sweeps. No order/entrada/cuenta/P&L.
            if (snap == null || snapshots == null || TickSize <= 0.0) return "NA";
            // The extremes come from the 40-bar range including snap. The bars counted as equal
            // highs or lows come from the V252TimeAnchorMaxAgeBars bars before snap. A bar that
            // itself set the extreme is 0 ticks away, so it counts if it lies in that count
            // window.
            double hi = V194RangeHigh(snap, 40);
            double lo = V194RangeLow(snap, 40);
            int eqh = 0, eql = 0;
            for (int i = Math.Max(0, snap.BarIndex - V252TimeAnchorMaxAgeBars); i < snap.BarIndex; i++)
            {
                BarOfSnapshot s;
                if (!V194TrySnapshot(i, out s)) continue;
                if (V194Ticks(s.High, hi) <= 2.0) eqh++;
                if (V194Ticks(s.Low, lo) <= 2.0) eql++;
            }
            // Because hi includes snap's own high, the touch test passes whenever snap set the
            // high. The sweep then depends only on the close being more than 2 ticks back inside.
            bool sweepHigh = !double.IsNaN(hi) && snap.High >= hi - TickSize && snap.Close < hi - 2.0 * TickSize;
            bool sweepLow = !double.IsNaN(lo) && snap.Low <= lo + TickSize && snap.Close > lo + 2.0 * TickSize;
            string pool = "NO_POOL";
            if (eqh >= 2 && eql >= 2) pool = "BOTH_POOLS";
            else if (eqh >= 2) pool = "BSL_POOL";
            else if (eql >= 2) pool = "SSL_POOL";
            // A high sweep is reported in preference to a low sweep. The pool label, sweep label
            // and both counts are joined with "|".
            string sweep = sweepHigh ? "SWEEP_HIGH" : sweepLow ? "SWEEP_LOW" : "NO_SWEEP";
            return pool + "|" + sweep + "|EQH=" + eqh + "|EQL=" + eql;
        }

        private string V194TrapState(BarOfSnapshot snap)
        {
            // Observation only: trap candidates. No order/entrada/cuenta/P&L.
            if (snap == null || snapshots == null || TickSize <= 0.0) return "NA";
            // The prior 20-bar range is taken through a temporary snapshot that carries only
            // BarIndex = snap.BarIndex - 1. The range helpers use only BarIndex from it, so snap's
            // own bar is left out.
            double prevHi = V194RangeHigh(new BarOfSnapshot { BarIndex = Math.Max(0, snap.BarIndex - 1) }, 20);
            double prevLo = V194RangeLow(new BarOfSnapshot { BarIndex = Math.Max(0, snap.BarIndex - 1) }, 20);
            // An upthrust needs the high to exceed the prior high by more than a tick and the
            // close to fall back below it. A spring mirrors this at the low. Upthrust is checked
            // first.
            bool upthrust = !double.IsNaN(prevHi) && snap.High > prevHi + TickSize && snap.Close < prevHi;
            bool spring = !double.IsNaN(prevLo) && snap.Low < prevLo - TickSize && snap.Close > prevLo;
            if (upthrust) return "UPTHRUST_TRAP|PrevHi=" + V225F(Math.Round(prevHi, 2));
            if (spring) return "SPRING_TRAP|PrevLo=" + V225F(Math.Round(prevLo, 2));
            return "NO_TRAP";
        }

        private string V194RotationState(BarOfSnapshot snap)
        {
            // Observation only: range rotation. No order/entrada/cuenta/P&L.
            if (snap == null || snapshots == null || TickSize <= 0.0) return "NA";
            // Places the close within the 60-bar range including snap: ≥ 0.75 is ROT_HIGH, ≤
            // V410PaceQuietSecFrac is ROT_LOW. A missing or flat range gives NA. Example: lo 100,
            // hi 104 and close 103.5 give Pos 0.875 and ROT_HIGH, with RangeT 16 at a 0.25 tick.
            double hi = V194RangeHigh(snap, 60);
            double lo = V194RangeLow(snap, 60);
            if (double.IsNaN(hi) || double.IsNaN(lo) || hi <= lo) return "NA";
            double pos = (snap.Close - lo) / Math.Max(TickSize, hi - lo);
            string tag = pos >= 0.75 ? "ROT_HIGH" : pos <= V410PaceQuietSecFrac ? "ROT_LOW" : "ROT_MID";
            return tag + "|Pos=" + V225F(Math.Round(pos, 2)) + "|RangeT=" + V225F(Math.Round((hi - lo) / TickSize, 1));
        }

        private string V194AuctionCompletion(BarOfSnapshot snap)
        {
            // Observation only: auction is complete only when price closes/remains at range edge. No order/entrada/cuenta/P&L.
            if (snap == null || snapshots == null || TickSize <= 0.0) return "NA";
            double hi = V194RangeHigh(snap, 120);
            double lo = V194RangeLow(snap, 120);
            if (double.IsNaN(hi) || double.IsNaN(lo) || hi <= lo) return "NA";
            // Same position measure over 120 bars. The V410PartialShare and V354PersistenceWeight
            // thresholds are checked before the fixed 0.35 to 0.65 middle band, and any position
            // left over is in progress.
            double pos = (snap.Close - lo) / Math.Max(TickSize, hi - lo);
            if (pos >= V410PartialShare) return "AUCTION_UP_COMPLETE|Pos=" + V225F(Math.Round(pos, 2));
            if (pos <= V354PersistenceWeight) return "AUCTION_DOWN_COMPLETE|Pos=" + V225F(Math.Round(pos, 2));
            if (pos >= 0.35 && pos <= 0.65) return "AUCTION_MID_ROTATION|Pos=" + V225F(Math.Round(pos, 2));
            return "AUCTION_IN_PROGRESS|Pos=" + V225F(Math.Round(pos, 2));
        }

        /// <summary>
        /// Keeps the nearest labelled price strictly above and strictly below the close in the
        /// caller's ref variables, which the caller must set to sentinels first. A price exactly at
        /// the close is ignored. On ties the first candidate seen is kept.
        /// </summary>
        private void V194ConsiderMagnet(string tag, double price, double close, ref string aboveTag, ref double aboveDist, ref string belowTag, ref double belowDist)
        {
            if (string.IsNullOrEmpty(tag) || double.IsNaN(price) || TickSize <= 0.0) return;
            double dist = (price - close) / TickSize;
            if (dist > 0 && dist < aboveDist) { aboveDist = dist; aboveTag = tag; }
            if (dist < 0 && Math.Abs(dist) < belowDist) { belowDist = Math.Abs(dist); belowTag = tag; }
        }

        private string V194NextMagnet(BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0.0) return "NA";
            string aboveTag = "NONE"; double aboveDist = 999999.0;
            string belowTag = "NONE"; double belowDist = 999999.0;
            // Candidates are taken from finalLevels, nakedLevels, and each previous VWAP with its
            // +U1 and +L1 bands. A side with no candidate reports NONE with the 999999 distance.
            // Example: close 100 with level A at 101 and level B at 99.5 at a 0.25 tick gives
            // "Above=A:4|Below=B:2".
            if (finalLevels != null)
                for (int i = 0; i < finalLevels.Count; i++)
                    V194ConsiderMagnet(finalLevels[i].Label, finalLevels[i].Price, snap.Close, ref aboveTag, ref aboveDist, ref belowTag, ref belowDist);
            if (nakedLevels != null)
                for (int i = 0; i < nakedLevels.Count; i++)
                    V194ConsiderMagnet(nakedLevels[i].Label, nakedLevels[i].Price, snap.Close, ref aboveTag, ref aboveDist, ref belowTag, ref belowDist);
            if (previousVwaps != null)
                for (int i = 0; i < previousVwaps.Count; i++)
                {
                    RenderVwap v = previousVwaps[i];
                    V194ConsiderMagnet(v.Label, v.Price, snap.Close, ref aboveTag, ref aboveDist, ref belowTag, ref belowDist);
                    V194ConsiderMagnet(v.Label + "+U1", v.Upper1, snap.Close, ref aboveTag, ref aboveDist, ref belowTag, ref belowDist);
                    V194ConsiderMagnet(v.Label + "+L1", v.Lower1, snap.Close, ref aboveTag, ref aboveDist, ref belowTag, ref belowDist);
                }
            return "Above=" + aboveTag + ":" + V225F(Math.Round(aboveDist, 1)) + "|Below=" + belowTag + ":" + V225F(Math.Round(belowDist, 1));
        }

        private string V195EdgeCompetition(BarOfSnapshot snap)
        {
            // Observation only: Main edge vs Nearest magnet. No order/entrada/cuenta/P&L.
            if (snap == null || unifiedContext == null) return "NA";
            string main = unifiedContext.EdgeTag ?? "NO_EDGE";
            double mainDist = Math.Abs(unifiedContext.EdgeDistanceTicks);
            string nearest = V194NextMagnet(snap);
            string risk = V192NearbyEdgeRisk(snap);
            // Precedence: no main edge gives MAGNET_OR_UNKNOWN_EDGE. A risk label containing
            // MAGNET (MULTI_EDGE_MAGNET_RISK or PRIOR_LEVEL_MAGNET) gives EDGE_CONFLICT. A main
            // edge within 5 ticks gives MAIN_EDGE_CLOSE. Anything else stays MAIN_EDGE.
            string outTag = "MAIN_EDGE";
            if (main.IndexOf("NO_EDGE", StringComparison.OrdinalIgnoreCase) >= 0) outTag = "MAGNET_OR_UNKNOWN_EDGE";
            else if (risk.IndexOf("MAGNET", StringComparison.OrdinalIgnoreCase) >= 0) outTag = "EDGE_CONFLICT";
            else if (mainDist <= 5.0) outTag = "MAIN_EDGE_CLOSE";
            return outTag + "|Main=" + main + ":" + V225F(Math.Round(mainDist, 1)) + "|" + nearest + "|Risk=" + risk;
        }

        private double V196EntryPrice(BarOfSnapshot snap, string variant, int side)
        {
            // Estimation / validation only. No real order and no account impact.
            if (snap == null || TickSize <= 0.0) return 0.0;
            // Prices are measured from the main edge, or from the close when there is no valid
            // edge. A null variant is treated as CLOSE, and any unknown variant falls through to
            // the close. side ≤ 0 takes the higher-price branch of each pair. Example: edge 100,
            // close 99.5, tick 0.25: RETEST gives min(99.5, 100.5) = 99.5 for side 1, and
            // max(99.5, 99.5) = 99.5 for side -1.
            double edge = V191HasValidEdge() ? unifiedContext.EdgePrice : snap.Close;
            string v = (variant ?? "CLOSE").ToUpperInvariant();
            if (v == "TOUCH") return edge;
            if (v == "RETEST") { if (side <= 0) return Math.Max(snap.Close, edge - 2.0 * TickSize); return Math.Min(snap.Close, edge + 2.0 * TickSize); }
            if (v == "BREAK_FAIL") { if (side <= 0) return Math.Min(snap.Close, edge - 1.0 * TickSize); return Math.Max(snap.Close, edge + 1.0 * TickSize); }
            if (v == "PULLBACK") { if (side <= 0) return snap.Close + 3.0 * TickSize; return snap.Close - 3.0 * TickSize; }
            return snap.Close;
        }

        private double V196RFromVariant(BarOfSnapshot snap, int side, string variant)
        {
            double entry = V196EntryPrice(snap, variant, side);
            // Scores the variant's entry price with V191RFromEntry, passing 30 as its integer
            // argument.
            return V191RFromEntry(snap, side, 30, entry);
        }

        private string V196BestEntryTrue(BarOfSnapshot snap, int side, out double bestR)
        {
            // Estimation only. Chooses between close/touch/retest/pullback/break-fail from future validation.
            bestR = 0.0;
            string best = "CLOSE";
            // Variants are tried in this fixed order. A candidate replaces the best on a higher R,
            // or when it is RETEST within 0.15 below the best, or PULLBACK within
            // V354PersistenceWeight below unless RETEST already holds the spot. bestR starts at 0,
            // so RETEST wins with any R of at least -0.15 if nothing higher came first. Example:
            // TOUCH 1.2 and RETEST 1.1 give RETEST with bestR 1.1.
            string[] vars = new[] { "TOUCH", "RETEST", "PULLBACK", "BREAK_FAIL", "CLOSE" };
            for (int i = 0; i < vars.Length; i++)
            {
                double r = V196RFromVariant(snap, side, vars[i]);
                // Prefer retracement entries only if they preserve similar upside.
                bool retestPrefer = vars[i] == "RETEST" && r >= bestR - 0.15;
                bool pullbackPrefer = vars[i] == "PULLBACK" && r >= bestR - V354PersistenceWeight && best != "RETEST";
                if (r > bestR || retestPrefer || pullbackPrefer) { bestR = r; best = vars[i]; }
            }
            bestR = Math.Round(bestR, 2);
            return best;
        }

        private string V196MarketStory2(BarOfSnapshot snap, int side)
        {
            // Human readable story of what the market is doing. Observation/estimation only.
            if (snap == null || unifiedContext == null) return "NA";
            // The first matching rule wins: a liquidity story (only when there is no edge), an
            // effort failure, a rejection or retest, auction completion, a trap, trend
            // continuation with |velocity| ≥ 2, a rotation extreme, and otherwise the default
            // context story. The "RT" test is a case-insensitive substring match on the reaction
            // text. V194LiquidityMap and V194RotationState are called again for each use, and each
            // call rescans the snapshots.
            string edge = unifiedContext.EdgeTag ?? "NO_EDGE";
            string reaction = V146ReactionState(snap) ?? "NA";
            string marketState = V146MarketState(snap) ?? "NA";
            string day = V192DayType(snap);
            string session = V192SessionPhase(snap);
            string approach = V191ApproachQuality(snap);
            string effort = V194EffortResult(snap);
            string trap = V194TrapState(snap);
            string complete = V194AuctionCompletion(snap);
            double velocity = V191ApproachVelocityTicks(snap, 15);
            if (edge.IndexOf("NO_EDGE", StringComparison.OrdinalIgnoreCase) >= 0 && V194LiquidityMap(snap) != "NA" && !V194LiquidityMap(snap).StartsWith("NO_POOL|NO_SWEEP", StringComparison.Ordinal)) return "LIQUIDITY_REACTION_STORY|" + session + "|" + V194LiquidityMap(snap);
            if (effort.IndexOf("FAIL", StringComparison.OrdinalIgnoreCase) >= 0) return "EFFORT_RESULT_FAILURE_STORY|" + approach + "|" + effort;
            if (reaction.IndexOf("REJECT", StringComparison.OrdinalIgnoreCase) >= 0 || reaction.IndexOf("RT", StringComparison.OrdinalIgnoreCase) >= 0) return "REJECTION_RETEST_STORY|" + edge + "|" + approach + "|" + session;
            if (complete.IndexOf("COMPLETE", StringComparison.OrdinalIgnoreCase) >= 0) return "AUCTION_COMPLETION_STORY|" + complete + "|" + day;
            if (trap.IndexOf("TRAP", StringComparison.OrdinalIgnoreCase) >= 0 && trap != "NO_TRAP") return "TRAP_CANDIDATE_STORY|" + trap + "|" + reaction;
            if (Math.Abs(velocity) >= 2.0 && (marketState.IndexOf("TREND", StringComparison.OrdinalIgnoreCase) >= 0 || day.IndexOf("TREND", StringComparison.OrdinalIgnoreCase) >= 0)) return "TREND_CONTINUATION_STORY|" + marketState + "|Vel=" + V225F(Math.Round(velocity, 2));
            if (V194RotationState(snap).StartsWith("ROT_HIGH", StringComparison.Ordinal) || V194RotationState(snap).StartsWith("ROT_LOW", StringComparison.Ordinal)) return "ROTATION_EDGE_STORY|" + V194RotationState(snap) + "|" + edge;
            return "CONTEXT_REACTION_STORY|" + edge + "|" + marketState + "|" + session;
        }

        private double V197FlowPenaltyScore(BarOfSnapshot snap)
        {
            // 0 = clean flow, 100 = bad/AGAINST/weak flow. Observation only.
            if (snap == null) return 0.0;
            // Penalty weights: NO_FLOW +35, AGAINST or OPPOSITE +25, RANGE +10; flow score below 5
            // adds +15 and below 15 adds +8; small bar delta and abs delta add +8, or, without
            // unifiedContext, a snapshot delta under 25 adds +12; volume between 0 and 80 adds +5.
            // The largest sum these rules can reach is 98, and the result is clamped to 0..100.
            // Example: blocker "NO_FLOW_RANGE" with a flow score of 3 gives at least 35+10+15 =
            // 60.
            string block = (V154ExecutionBlocker(snap) ?? "NONE").ToUpperInvariant();
            double penalty = 0.0;
            if (block.IndexOf("NO_FLOW", StringComparison.OrdinalIgnoreCase) >= 0) penalty += 35.0;
            if (block.IndexOf("AGAINST", StringComparison.OrdinalIgnoreCase) >= 0 || block.IndexOf("OPPOSITE", StringComparison.OrdinalIgnoreCase) >= 0) penalty += 25.0;
            if (block.IndexOf("RANGE", StringComparison.OrdinalIgnoreCase) >= 0) penalty += 10.0;
            if (unifiedContext != null)
            {
                double flow = Math.Abs(unifiedContext.V132FlowScore);
                if (flow < 5.0) penalty += 15.0; else if (flow < 15.0) penalty += 8.0;
                if (Math.Abs(unifiedContext.BarDelta) < 25.0 && Math.Abs(unifiedContext.AbsDelta) < V354LowImpact) penalty += 8.0;
            }
            else
            {
                if (Math.Abs(snap.Delta) < 25.0) penalty += 12.0;
            }
            double vol = GetBarSnapshotVolume(snap);
            if (vol > 0.0 && vol < 80.0) penalty += 5.0;
            return Math.Min(100.0, Math.Max(0.0, penalty));
        }

        private string V197BestEntryFinal(BarOfSnapshot snap, int side, out double bestR)
        {
            // Estimation only. It recommends the entry style with better future-R candidate.
            bestR = 0.0;
            // Starts from V196BestEntryTrue and then reprices every variant. RETEST overrides when
            // it reaches at least 1.0R and is within V410PaceQuietSecFrac of the best. Otherwise
            // PULLBACK overrides when it is within V354ImpactWeight, at least 1.0R and the story
            // mentions TREND, or else BREAK_FAIL does under the same conditions with a TRAP story.
            string best = V196BestEntryTrue(snap, side, out bestR);
            double rRetest = V196RFromVariant(snap, side, "RETEST");
            double rPull = V196RFromVariant(snap, side, "PULLBACK");
            double rBf = V196RFromVariant(snap, side, "BREAK_FAIL");
            double rTouch = V196RFromVariant(snap, side, "TOUCH");
            double rClose = V196RFromVariant(snap, side, "CLOSE");
            if (rRetest >= bestR - V410PaceQuietSecFrac && rRetest >= 1.0) { best = "RETEST"; bestR = rRetest; }
            else if (rPull >= bestR - V354ImpactWeight && rPull >= 1.0 && V196MarketStory2(snap, side).IndexOf("TREND", StringComparison.OrdinalIgnoreCase) >= 0) { best = "PULLBACK"; bestR = rPull; }
            else if (rBf >= bestR - V354ImpactWeight && rBf >= 1.0 && V196MarketStory2(snap, side).IndexOf("TRAP", StringComparison.OrdinalIgnoreCase) >= 0) { best = "BREAK_FAIL"; bestR = rBf; }
            // As a final step, a TOUCH pick gives way to RETEST when RETEST is within 0.35R of
            // TOUCH and no worse than CLOSE.
            if (best == "TOUCH" && rRetest >= rTouch - 0.35 && rRetest >= rClose) { best = "RETEST"; bestR = rRetest; }
            bestR = Math.Round(bestR, 2);
            return best;
        }
    }
}
