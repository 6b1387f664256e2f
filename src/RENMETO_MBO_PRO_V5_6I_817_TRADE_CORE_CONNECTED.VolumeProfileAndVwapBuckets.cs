/*
 * Builds day, week and month volume profiles and VWAPs from bar data and exposes their levels to
 * other code. A profile bucket adds volume per tick index, then Calculate derives POC and value
 * area; CalculateValueMigration and DetectNodes must run after it, since both return early without
 * levels. A VWAP bucket keeps running sums and refreshes its value on each Add, while its bands
 * and plotted points change only through separate calls. Helpers map times to day, week and month
 * keys, mark naked levels as touched and cap stored lists, and the read-only properties return
 * NaN, null or 0 when a bucket or value is missing.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ComponentModel;
using System.Xml.Serialization;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        private enum ProfileKind
        {
            Day,
            Week,
            Month
        }

        private enum LevelKind
        {
            POC,
            VAH,
            VAL
        }

        /// <summary>
        /// One profile period holds its volume per tick index, its bar span, and the levels and
        /// nodes derived from them. The level ticks stay int.MinValue until Calculate succeeds.
        /// </summary>
        private sealed class ProfileBucket
        {
            public ProfileKind Kind;
            public DateTime Key;
            public int StartBar;
            public int EndBar;
            public Dictionary<int, PriceNode> Nodes = new Dictionary<int, PriceNode>();
            public double TotalVolume;
            public double MaxNodeVolume;
            public int PocTick = int.MinValue;
            public int VahTick = int.MinValue;
            public int ValTick = int.MinValue;
            public bool HasLevels;
            public string ValueMigration = "NA";
            public readonly List<int> HvnTicks = new List<int>();
            public readonly List<int> LvnTicks = new List<int>();

            public ProfileBucket(ProfileKind kind, DateTime key, int startBar)
            {
                Kind = kind;
                Key = key;
                StartBar = startBar;
                EndBar = startBar;
            }

            /// <summary>
            /// Non-positive volume is ignored, so it neither creates a node nor moves EndBar, and
            /// EndBar only ever grows.
            /// </summary>
            public void Add(int tick, long volume, int barIndex)
            {
                if (volume <= 0)
                    return;
                PriceNode node;
                if (!Nodes.TryGetValue(tick, out node))
                {
                    node = new PriceNode();
                    Nodes[tick] = node;
                }
                node.Volume += volume;
                TotalVolume += volume;
                if (barIndex > EndBar)
                    EndBar = barIndex;
            }

            private double VolumeAt(int tick)
            {
                PriceNode n;
                // A tick with no node counts as zero volume, which lets the scans below walk
                // across gaps in the profile.
                return Nodes.TryGetValue(tick, out n) ? n.Volume : 0.0;
            }

            // valueAreaFraction e.g. 0.70; expansionMode 0 = classic (two rows per step), 1 = adaptive (one row per step);
            // tieBreakMode 0 = middle of the tied price band, 1 = first occurrence.
            public void Calculate(double valueAreaFraction, int expansionMode, int tieBreakMode)
            {
                HasLevels = false;
                // On an empty profile HasLevels stays false, and the level ticks and MaxNodeVolume
                // keep their previous values.
                if (Nodes.Count == 0 || TotalVolume <= 0)
                    return;

                double max = double.MinValue;
                foreach (PriceNode n in Nodes.Values)
                    if (n.Volume > max) max = n.Volume;
                MaxNodeVolume = max;

                int poc;
                if (tieBreakMode == 1)
                {
                    // Takes the first tied node in the dictionary's enumeration order.
                    poc = Nodes.First(kv => kv.Value.Volume >= max).Key;
                }
                else
                {
                    List<int> tied = Nodes.Where(kv => kv.Value.Volume >= max).Select(kv => kv.Key).OrderBy(k => k).ToList();
                    // Takes the middle of the sorted tied ticks; with an even count it takes the
                    // upper middle one, so ties at 100 and 102 give 102.
                    poc = tied[tied.Count / 2];
                }

                int minTick = Nodes.Keys.Min();
                int maxTick = Nodes.Keys.Max();
                // The fraction is clamped to 0..1, so 0 keeps the area at the POC alone and 1
                // grows it to the whole tick range.
                double target = TotalVolume * Math.Max(0.0, Math.Min(1.0, valueAreaFraction));
                double inArea = VolumeAt(poc);
                int hi = poc, lo = poc;
                int step = expansionMode == 0 ? 2 : 1;
                // Each step sums the next one or two ticks above and the same number below, then
                // takes the larger side, going upward on a tie; a side at the profile edge adds
                // fewer rows or none. Example: ticks 100:10, 101:30, 102:20, 103:5 with fraction
                // 0.7 give a target of 45.5. The POC 101 starts at 30; classic mode compares
                // 102+103=25 with 100=10 and goes up to 55, so VAH is 103 and VAL is 101.
                while (inArea < target && (hi < maxTick || lo > minTick))
                {
                    double up = 0.0, down = 0.0;
                    int upCount = 0, downCount = 0;
                    // Gap ticks still raise upCount, so the bound moves by tick distance even
                    // across ticks that hold no volume.
                    for (int i = 1; i <= step && hi + i <= maxTick; i++) { up += VolumeAt(hi + i); upCount++; }
                    for (int i = 1; i <= step && lo - i >= minTick; i++) { down += VolumeAt(lo - i); downCount++; }
                    if (upCount > 0 && (downCount == 0 || up >= down))
                    {
                        hi += upCount;
                        inArea += up;
                    }
                    else
                    {
                        lo -= downCount;
                        inArea += down;
                    }
                }

                PocTick = poc;
                VahTick = hi;
                ValTick = lo;
                HasLevels = true;
            }

            /// <summary>
            /// The checks run in order and the first match wins. With a previous area of 100..110,
            /// a current VAL of 112 gives HIGHER_VALUE, and 104..112 with POC 106 gives
            /// OVERLAP_HIGHER. An area of 98..112 with POC 105 contains the previous one and ends
            /// as OUTSIDE_VALUE.
            /// </summary>
            public void CalculateValueMigration(ProfileBucket previous)
            {
                if (!HasLevels || previous == null || !previous.HasLevels)
                {
                    ValueMigration = "NA";
                    return;
                }
                if (ValTick > previous.VahTick) ValueMigration = "HIGHER_VALUE";
                else if (VahTick < previous.ValTick) ValueMigration = "LOWER_VALUE";
                else if (PocTick > previous.VahTick || (ValTick > previous.ValTick && VahTick > previous.VahTick)) ValueMigration = "OVERLAP_HIGHER";
                else if (PocTick < previous.ValTick || (ValTick < previous.ValTick && VahTick < previous.VahTick)) ValueMigration = "OVERLAP_LOWER";
                else if (ValTick >= previous.ValTick && VahTick <= previous.VahTick) ValueMigration = "INSIDE_VALUE";
                else ValueMigration = "OUTSIDE_VALUE";
            }

            // HVNs: local volume peaks at or above minHvnPercent of the POC volume; LVNs: local troughs inside the
            // profile at or below maxLvnPercent of it. Nodes closer than the separation (or the merge distance) to a
            // stronger node of the same kind are merged into it; an LVN within the conflict distance of an HVN is dropped.
            public void DetectNodes(double minHvnPercent, double maxLvnPercent, int minSeparationTicks, int mergeTicks, int maxZoneWidthTicks, int maxNodes, bool resolveOverlaps, int overlapConflictTicks)
            {
                HvnTicks.Clear();
                LvnTicks.Clear();
                // Needs levels from Calculate and at least three nodes; otherwise both lists stay
                // empty.
                if (!HasLevels || Nodes.Count < 3 || MaxNodeVolume <= 0 || maxNodes <= 0)
                    return;

                int minTick = Nodes.Keys.Min();
                int maxTick = Nodes.Keys.Max();
                // The larger of the separation and the merge distance, at least one tick, is the
                // single spacing rule for both lists.
                int sep = Math.Max(1, Math.Max(minSeparationTicks, mergeTicks));
                // The comparison window is two ticks on each side when the zone width is 4 or
                // more, otherwise one.
                int half = maxZoneWidthTicks >= 4 ? 2 : 1;
                double hvnMin = MaxNodeVolume * minHvnPercent;
                double lvnMax = MaxNodeVolume * maxLvnPercent;

                List<int> peaks = new List<int>();
                List<int> troughs = new List<int>();
                for (int t = minTick; t <= maxTick; t++)
                {
                    double v = VolumeAt(t);
                    bool peak = true, trough = true;
                    // Equal neighbours keep both flags, so every tick of a flat run counts as both
                    // a peak and a trough. Ticks beyond the profile read zero, so edge ticks can
                    // be peaks.
                    for (int d = 1; d <= half; d++)
                    {
                        double a = VolumeAt(t - d), b = VolumeAt(t + d);
                        if (a > v || b > v) peak = false;
                        if (a < v || b < v) trough = false;
                    }
                    if (peak && v >= hvnMin && t != PocTick) peaks.Add(t);
                    // A trough needs its whole window inside the profile's tick range; a peak only
                    // has to be something other than the POC tick.
                    if (trough && v <= lvnMax && t - half >= minTick && t + half <= maxTick) troughs.Add(t);
                }

                // The strongest peaks are accepted first. With a spacing of 3 and POC 100, a peak
                // at 102 is skipped; once 110 is taken, a peak at 112 is skipped too. The sort is
                // stable, so equal volumes keep ascending tick order.
                foreach (int t in peaks.OrderByDescending(VolumeAt))
                {
                    if (HvnTicks.Count >= maxNodes) break;
                    if (Math.Abs(t - PocTick) < sep || HvnTicks.Any(h => Math.Abs(h - t) < sep)) continue;
                    HvnTicks.Add(t);
                }
                // The weakest troughs come first, with ties broken by nearness to the POC. LVNs
                // keep their spacing from each other, not from the POC, and the HVN conflict check
                // includes the exact conflict distance.
                foreach (int t in troughs.OrderBy(VolumeAt).ThenBy(x => Math.Abs(x - PocTick)))
                {
                    if (LvnTicks.Count >= maxNodes) break;
                    if (LvnTicks.Any(l => Math.Abs(l - t) < sep)) continue;
                    if (resolveOverlaps && HvnTicks.Any(h => Math.Abs(h - t) <= overlapConflictTicks)) continue;
                    LvnTicks.Add(t);
                }
            }
        }

        /// <summary>
        /// Running volume-weighted price for one period, with the weighted standard deviation taken
        /// from the same sums.
        /// </summary>
        private sealed class VwapBucket
        {
            public ProfileKind Kind;
            public DateTime Key;
            public int StartBar;
            public int EndBar;
            public double Vwap;
            public double StdDev;
            public double Upper1;
            public double Lower1;
            public double Upper2;
            public double Lower2;
            public bool HasValue;
            // (primary bar index, VWAP at that bar), one point per bar.
            public List<KeyValuePair<int, double>> Points = new List<KeyValuePair<int, double>>();
            private double sumPriceVolume;
            private double sumPrice2Volume;
            private double sumVolume;

            public VwapBucket(ProfileKind kind, DateTime key, int startBar)
            {
                Kind = kind;
                Key = key;
                StartBar = startBar;
                EndBar = startBar;
            }

            /// <summary>
            /// Non-positive price or volume is skipped. Each accepted sample recomputes Vwap and
            /// StdDev at once, but the bands change only when UpdateBands is called.
            /// </summary>
            public void Add(double price, double volume, int barIndex)
            {
                if (volume <= 0 || price <= 0)
                    return;
                sumPriceVolume += price * volume;
                sumPrice2Volume += price * price * volume;
                sumVolume += volume;
                if (barIndex > EndBar)
                    EndBar = barIndex;
                Calculate();
            }

            public void Calculate()
            {
                HasValue = sumVolume > 0;
                if (!HasValue)
                    return;
                Vwap = sumPriceVolume / sumVolume;
                // Variance is the weighted mean of squares minus the squared mean, clamped at 0
                // before the root. Example: prices 100 and 102 at volume 1 each give VWAP 101 and
                // 10202 - 10201 = 1, so StdDev is 1.
                StdDev = Math.Sqrt(Math.Max(0.0, sumPrice2Volume / sumVolume - Vwap * Vwap));
            }

            public void UpdateBands(double sigma1, double sigma2)
            {
                if (!HasValue)
                    return;
                // In the example above, sigma1 = 1 gives a first band of 100..102.
                Upper1 = Vwap + sigma1 * StdDev;
                Lower1 = Vwap - sigma1 * StdDev;
                Upper2 = Vwap + sigma2 * StdDev;
                Lower2 = Vwap - sigma2 * StdDev;
            }

            public void UpdatePoint(int barIndex)
            {
                if (!HasValue)
                    return;
                // Repeated calls on the same bar overwrite that bar's point, so the last point
                // follows updates within the bar instead of adding a new one.
                if (Points.Count > 0 && Points[Points.Count - 1].Key == barIndex)
                    Points[Points.Count - 1] = new KeyValuePair<int, double>(barIndex, Vwap);
                else
                    Points.Add(new KeyValuePair<int, double>(barIndex, Vwap));
            }
        }

        private int PriceToTickIndex(double price)
        {
            return PriceToKey(price);
        }

        private double TickIndexToPrice(int tick)
        {
            return KeyToPrice(tick);
        }

        // Trading day of a time (session template of the primary bars), cached per minute.
        private DateTime GetDayKey(DateTime time)
        {
            // The cache key is the whole minute, so all times within one minute share a single
            // lookup.
            long minute = time.Ticks / TimeSpan.TicksPerMinute;
            lock (v53SessionKeySync)
            {
                DateTime day;
                if (v53TradingDayMinuteCache.TryGetValue(minute, out day))
                    return day;
                // Without a session iterator, the calendar date is used.
                day = sessionIterator != null ? sessionIterator.GetTradingDay(time).Date : time.Date;
                // Once the cache holds more than 20000 entries it is emptied before the new entry
                // goes in, which bounds its size.
                if (v53TradingDayMinuteCache.Count > 20000)
                    v53TradingDayMinuteCache.Clear();
                v53TradingDayMinuteCache[minute] = day;
                return day;
            }
        }

        // Monday of the trading week of a trading day.
        private DateTime GetWeekKey(DateTime dayKey)
        {
            // Days back to Monday: Monday gives 0, Wednesday 2 and Sunday 6, so a Sunday belongs
            // to the week that began six days earlier.
            int back = ((int)dayKey.DayOfWeek + 6) % 7;
            return dayKey.Date.AddDays(-back);
        }

        private DateTime GetMonthKey(DateTime dayKey)
        {
            // First day of the trading day's month, with the time of day dropped.
            return new DateTime(dayKey.Year, dayKey.Month, 1);
        }

        // Index of the primary bar that holds the time (the current primary bar when the bars cannot tell).
        private int GetPrimaryBarIndexByTime(DateTime time)
        {
            int index = GetPrimaryBarIndex(time);
            return index >= 0 ? index : CurrentBars[0];
        }

        // Price of the current primary bar used for the bar-mode profile and the VWAP: 0 = close, 1 = HLC/3, 2 = OHLC/4.
        private double GetProfilePrice()
        {
            if (PriceMode == 0)
                return Close[0];
            if (PriceMode == 2)
                return (Open[0] + High[0] + Low[0] + Close[0]) / 4.0;
            // Any PriceMode other than 0 or 2 uses HLC/3.
            return (High[0] + Low[0] + Close[0]) / 3.0;
        }

        private double GetVwapSlopeTicks(VwapBucket bucket, int lookback)
        {
            // Fewer than two points, or no tick size, give a slope of 0.
            if (bucket == null || bucket.Points.Count < 2 || TickSize <= 0)
                return 0.0;
            int last = bucket.Points.Count - 1;
            // A lookback below 1 acts as 1, and the start is cut off at the first point. Points
            // moving from 100.00 to 100.50 with TickSize 0.25 give 2.
            int first = Math.Max(0, last - Math.Max(1, lookback));
            return (bucket.Points[last].Value - bucket.Points[first].Value) / TickSize;
        }

        private static string ProfileKindCode(ProfileKind kind)
        {
            // Month and Week have their own codes; any other kind maps to D.
            return kind == ProfileKind.Month ? "M" : kind == ProfileKind.Week ? "W" : "D";
        }

        // Labels are the level tags the edge/magnet code parses: final levels PD_/PW_/PM_, naked copies ND_/NW_/NM_.
        private string BuildLevelLabel(ProfileKind kind, LevelKind level, double price, bool naked)
        {
            // A week VAH that is not naked gives PW_VAH.
            return (naked ? "N" : "P") + ProfileKindCode(kind) + "_" + level.ToString();
        }

        private string BuildVwapLabel(ProfileKind kind, double price, bool naked)
        {
            // A naked day VWAP gives ND_VWAP.
            return (naked ? "N" : "P") + ProfileKindCode(kind) + "_VWAP";
        }

        private void UpdateNakedTouchesByPrice(double price, int barIndex)
        {
            // Checks a half-tick band on each side, so price 100 with TickSize 0.25 covers
            // 99.875..100.125 and counts any level within half a tick as reached.
            if (TickSize > 0 && price > 0)
                TouchNakedLevels(price - TickSize * 0.5, price + TickSize * 0.5, barIndex);
        }

        private void UpdateNakedTouchesByBar()
        {
            // Checks against the whole low..high range of the current bar.
            if (CurrentBar >= 0)
                TouchNakedLevels(Low[0], High[0], CurrentBar);
        }

        // Marks the naked levels and naked VWAPs (formed before the bar) that the range low..high reaches as touched.
        private void TouchNakedLevels(double low, double high, int bar)
        {
            foreach (RenderLevel lv in nakedLevels)
            {
                // Only a bar after a level's EndBar can touch it, and the first touch bar is kept.
                if (lv == null || lv.IsTouched || lv.EndBar >= bar) continue;
                if (low <= lv.Price && high >= lv.Price) { lv.IsTouched = true; lv.TouchBar = bar; }
            }
            foreach (RenderVwap vw in nakedVwaps)
            {
                if (vw == null || vw.IsTouched || vw.EndBar >= bar) continue;
                if (low <= vw.Price && high >= vw.Price) { vw.IsTouched = true; vw.TouchBar = bar; }
            }
        }

        private void TrimStorage()
        {
            // Each list goes through S20Cap with its own limit; previous and finalized VWAPs share
            // MaxPreviousVWAPs.
            S20Cap(finalLevels, MaxFinalLevels);
            S20Cap(nakedLevels, MaxNakedLevels);
            S20Cap(previousVwaps, MaxPreviousVWAPs);
            S20Cap(finalizedVwaps, MaxPreviousVWAPs);
            S20Cap(nakedVwaps, MaxNakedVWAPs);
            // Old keys are removed only once the count exceeds the cap: those below CurrentBar
            // minus the cap go, so bar 1000 with a cap of 500 drops keys below 500. The keys are
            // copied to a list first, so the removals do not run during the enumeration of Keys.
            if (snapshots != null && snapshots.Count > AKOFMaxSnapshotBars)
            {
                int oldestKept = CurrentBar - AKOFMaxSnapshotBars;
                List<int> old = snapshots.Keys.Where(k => k < oldestKept).ToList();
                foreach (int k in old)
                    snapshots.Remove(k);
            }
        }

        #region Public level values (read by the structural watch list)
        /// <summary>
        /// Returns NaN when the bucket is missing or Calculate has not set its levels.
        /// </summary>
        private double ProfileLevelPrice(ProfileBucket p, LevelKind level)
        {
            if (p == null || !p.HasLevels)
                return double.NaN;
            return TickIndexToPrice(level == LevelKind.POC ? p.PocTick : level == LevelKind.VAH ? p.VahTick : p.ValTick);
        }

        private double ProfileNodePrice(ProfileBucket p, bool hvn)
        {
            if (p == null)
                return double.NaN;
            // The first entry is the strongest accepted HVN or the weakest accepted LVN, given the
            // order DetectNodes adds them; an empty list gives NaN.
            List<int> ticks = hvn ? p.HvnTicks : p.LvnTicks;
            return ticks.Count > 0 ? TickIndexToPrice(ticks[0]) : double.NaN;
        }

        private double LastNakedLevelPrice(ProfileKind kind)
        {
            // Scans from the end, so the most recently stored untouched POC of that kind wins; NaN
            // when none is left.
            for (int i = nakedLevels.Count - 1; i >= 0; i--)
            {
                RenderLevel lv = nakedLevels[i];
                if (lv != null && lv.Kind == kind && lv.Level == LevelKind.POC && !lv.IsTouched)
                    return lv.Price;
            }
            return double.NaN;
        }

        private double LastNakedVwapPrice(ProfileKind kind)
        {
            // The same newest-first scan, for untouched VWAPs of the kind.
            for (int i = nakedVwaps.Count - 1; i >= 0; i--)
            {
                RenderVwap vw = nakedVwaps[i];
                if (vw != null && vw.Kind == kind && !vw.IsTouched)
                    return vw.Price;
            }
            return double.NaN;
        }

        /// <summary>
        /// These getters are hidden from the property grid and skipped by XML serialization. They
        /// read NaN while the bucket is null or has no levels, so callers test with double.IsNaN.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentDayPOC { get { return ProfileLevelPrice(currentDay, LevelKind.POC); } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentDayVAH { get { return ProfileLevelPrice(currentDay, LevelKind.VAH); } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentDayVAL { get { return ProfileLevelPrice(currentDay, LevelKind.VAL); } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentWeekPOC { get { return ProfileLevelPrice(currentWeek, LevelKind.POC); } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentWeekVAH { get { return ProfileLevelPrice(currentWeek, LevelKind.VAH); } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentWeekVAL { get { return ProfileLevelPrice(currentWeek, LevelKind.VAL); } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentMonthPOC { get { return ProfileLevelPrice(currentMonth, LevelKind.POC); } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentMonthVAH { get { return ProfileLevelPrice(currentMonth, LevelKind.VAH); } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentMonthVAL { get { return ProfileLevelPrice(currentMonth, LevelKind.VAL); } }

        /// <summary>
        /// HVN1 and LVN1 take the first node of each list.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentDayHVN1 { get { return ProfileNodePrice(currentDay, true); } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentDayLVN1 { get { return ProfileNodePrice(currentDay, false); } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentWeekHVN1 { get { return ProfileNodePrice(currentWeek, true); } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentWeekLVN1 { get { return ProfileNodePrice(currentWeek, false); } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentMonthHVN1 { get { return ProfileNodePrice(currentMonth, true); } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentMonthLVN1 { get { return ProfileNodePrice(currentMonth, false); } }

        /// <summary>
        /// VWAP getters read NaN until the bucket exists and has taken volume; band values are
        /// whatever UpdateBands last set.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentDayVWAP { get { return currentDayVwap != null && currentDayVwap.HasValue ? currentDayVwap.Vwap : double.NaN; } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentDayVWAPUpper1 { get { return currentDayVwap != null && currentDayVwap.HasValue ? currentDayVwap.Upper1 : double.NaN; } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentDayVWAPLower1 { get { return currentDayVwap != null && currentDayVwap.HasValue ? currentDayVwap.Lower1 : double.NaN; } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentWeekVWAP { get { return currentWeekVwap != null && currentWeekVwap.HasValue ? currentWeekVwap.Vwap : double.NaN; } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentWeekVWAPUpper1 { get { return currentWeekVwap != null && currentWeekVwap.HasValue ? currentWeekVwap.Upper1 : double.NaN; } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentWeekVWAPLower1 { get { return currentWeekVwap != null && currentWeekVwap.HasValue ? currentWeekVwap.Lower1 : double.NaN; } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentMonthVWAP { get { return currentMonthVwap != null && currentMonthVwap.HasValue ? currentMonthVwap.Vwap : double.NaN; } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentMonthVWAPUpper1 { get { return currentMonthVwap != null && currentMonthVwap.HasValue ? currentMonthVwap.Upper1 : double.NaN; } }
        [Browsable(false)]
        [XmlIgnore]
        public double CurrentMonthVWAPLower1 { get { return currentMonthVwap != null && currentMonthVwap.HasValue ? currentMonthVwap.Lower1 : double.NaN; } }

        /// <summary>
        /// Same NaN rule for the lastFinal buckets.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public double LastFinalDailyPOC { get { return ProfileLevelPrice(lastFinalDay, LevelKind.POC); } }
        [Browsable(false)]
        [XmlIgnore]
        public double LastFinalDailyVAH { get { return ProfileLevelPrice(lastFinalDay, LevelKind.VAH); } }
        [Browsable(false)]
        [XmlIgnore]
        public double LastFinalDailyVAL { get { return ProfileLevelPrice(lastFinalDay, LevelKind.VAL); } }
        [Browsable(false)]
        [XmlIgnore]
        public double LastFinalWeeklyPOC { get { return ProfileLevelPrice(lastFinalWeek, LevelKind.POC); } }
        [Browsable(false)]
        [XmlIgnore]
        public double LastFinalWeeklyVAH { get { return ProfileLevelPrice(lastFinalWeek, LevelKind.VAH); } }
        [Browsable(false)]
        [XmlIgnore]
        public double LastFinalWeeklyVAL { get { return ProfileLevelPrice(lastFinalWeek, LevelKind.VAL); } }
        [Browsable(false)]
        [XmlIgnore]
        public double LastFinalMonthlyPOC { get { return ProfileLevelPrice(lastFinalMonth, LevelKind.POC); } }
        [Browsable(false)]
        [XmlIgnore]
        public double LastFinalMonthlyVAH { get { return ProfileLevelPrice(lastFinalMonth, LevelKind.VAH); } }
        [Browsable(false)]
        [XmlIgnore]
        public double LastFinalMonthlyVAL { get { return ProfileLevelPrice(lastFinalMonth, LevelKind.VAL); } }

        /// <summary>
        /// Price of the newest untouched naked POC or VWAP of each kind.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public double LastNakedDailyPOC { get { return LastNakedLevelPrice(ProfileKind.Day); } }
        [Browsable(false)]
        [XmlIgnore]
        public double LastNakedWeeklyPOC { get { return LastNakedLevelPrice(ProfileKind.Week); } }
        [Browsable(false)]
        [XmlIgnore]
        public double LastNakedMonthlyPOC { get { return LastNakedLevelPrice(ProfileKind.Month); } }
        [Browsable(false)]
        [XmlIgnore]
        public double LastNakedDayVWAP { get { return LastNakedVwapPrice(ProfileKind.Day); } }
        [Browsable(false)]
        [XmlIgnore]
        public double LastNakedWeekVWAP { get { return LastNakedVwapPrice(ProfileKind.Week); } }
        [Browsable(false)]
        [XmlIgnore]
        public double LastNakedMonthVWAP { get { return LastNakedVwapPrice(ProfileKind.Month); } }

        /// <summary>
        /// Without an edge state these read null, 0 and 0.0.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public string StrongestEdgeState { get { return strongestEdgeState != null ? strongestEdgeState.State : null; } }
        [Browsable(false)]
        [XmlIgnore]
        public int StrongestEdgeTouches { get { return strongestEdgeState != null ? strongestEdgeState.Touches : 0; } }
        [Browsable(false)]
        [XmlIgnore]
        public double StrongestEdgeFreshnessScore { get { return strongestEdgeState != null ? strongestEdgeState.FreshnessScore : 0.0; } }
        #endregion
    }
}
