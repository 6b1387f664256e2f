/*
 * Scores directional evidence and classifies the market regime for the indicator.
 * V347ConsensusScore blends qualifying feature lanes into one score, and V348MacroRegimeFor rolls
 * per-bar snapshots into prior-day high, low and close aggregates, then votes four lanes into a
 * regime that is cached per trading day. V350EffectiveRegimeFor combines that macro regime with
 * weighted intraday swing votes and an opposite-reversal lock into one decision, cached for the
 * last bar and feature object. A lazily built day-to-bar index supports the day-completeness
 * checks and the per-day drift baseline, which V348WriteExcessRBackfill subtracts from each
 * finalized candidate's outcome when writing backfill rows.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX;
using SharpDX.DirectWrite;
using SharpDX.Direct2D1;
using NinjaTrader.Gui.DrawingTools;
#endregion

// This namespace holds Indicators in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Each lane that qualifies adds a (score, weight) pair. The result is the weighted mean
        /// minus 0.35 times the weighted standard deviation, so lanes that disagree pull the score
        /// down. For example, lanes (80, 1.25) and (60, 1.0) give a mean of 71.11 and a deviation
        /// of 9.94, so the result is 71.11 - 3.48 = 67.63. layerCount returns the number of lanes
        /// that passed.
        /// </summary>
        private double V347ConsensusScore(V238ResearchFeatureSnapshot f, V221DecisionAudit a, int side, out int layerCount)
        {
            List<Tuple<double, double>> lanes = new List<Tuple<double, double>>();
            // A lane is dropped below its threshold. A laneSide of 0 means the lane has no side of
            // its own and counts for either side.
            Action<double, int, double, double> add = (score, laneSide, threshold, weight) =>
            {
                if (score < threshold) return;
                if (laneSide != 0 && laneSide != side) return;
                lanes.Add(Tuple.Create(score, weight));
            };
            if (f != null)
            {
                // Side filtering happens inside the Max: absorption, delta bar, sweep and
                // rejection count only when their side matches, otherwise they give 0.
                // DominantEventScore enters whatever its side, which is why this lane is added
                // with laneSide 0.
                double eventScore = Math.Max(f.DominantEventScore, Math.Max(f.AbsorptionSide == side ? f.AbsorptionScore : 0.0,
                    f.DeltaBarSide == side ? f.DeltaBarScore : 0.0));
                eventScore = Math.Max(eventScore, Math.Max(f.SweepSide == side ? f.SweepScore : 0.0, f.RejectionSide == side ? f.RejectionScore : 0.0));
                add(eventScore, 0, 55.0, 1.25);
                // The lane uses the larger of the structure and break-retest scores, but only
                // V257StructureSide decides whether it matches the requested side.
                add(Math.Max(f.V257StructureScore, f.V252BreakRetestScore), f.V257StructureSide, 55.0, 1.25);
                add(f.V257DisplacementScore, f.V257DisplacementSide, 55.0, 1.0);
                add(Math.Max(f.DomFlowScore, f.DeltaLadderScore), 0, 55.0, 1.0);
                add(Math.Max(f.SetupScore, f.ConfluenceScore), 0, 55.0, 1.0);
            }
            // The audit lane needs a non-null audit and carries the lowest weight, 0.75.
            if (a != null)
                add(Math.Max(a.MomentumScore, a.Htf15Score), 0, 55.0, 0.75);
            layerCount = lanes.Count;
            // With no qualifying lanes the result is 0.0, not NaN, and layerCount is 0.
            if (layerCount <= 0) return 0.0;
            double wsum = lanes.Sum(x => x.Item2);
            // Every weight is positive, so wsum is above zero whenever a lane exists. The 1e-9
            // floor only guards the division.
            double mean = lanes.Sum(x => x.Item1 * x.Item2) / Math.Max(1e-9, wsum);
            double var = lanes.Sum(x => x.Item2 * Math.Pow(x.Item1 - mean, 2.0)) / Math.Max(1e-9, wsum);
            double score = mean - 0.35 * Math.Sqrt(Math.Max(0.0, var));
            return V260Clamp(score, 0.0, 100.0);
        }

        /// <summary>
        /// Decision order matters. BOTH needs only the two wins and ignores hard fails. For
        /// example, P20T40 = "TP" together with a P40T80 that starts with "SL" and a non-NaN Mfe60
        /// of at least AKR_V2_STALE_S still returns BOTH. RUNNER and SCALP each need their win
        /// without a hard fail on their own horizon.
        /// </summary>
        private string V347TradeModeFromOutcomes(V225ResearchCandidate c)
        {
            if (c == null) return "UNCLASSIFIED";
            bool scalpWin = (c.P20T40 == "TP" || c.P30T60 == "TP");
            bool scalpHardFail = (c.P20T40.StartsWith("SL", StringComparison.Ordinal) || c.P30T60.StartsWith("SL", StringComparison.Ordinal));
            bool runnerWin = (c.P40T80 == "TP" || (!double.IsNaN(c.Mfe60) && c.Mfe60 >= AKR_V2_STALE_S));
            bool runnerHardFail = c.P40T80.StartsWith("SL", StringComparison.Ordinal);
            if (runnerWin && scalpWin) return "BOTH";
            if (runnerWin && !runnerHardFail) return "RUNNER";
            if (scalpWin && !scalpHardFail) return "SCALP";
            return "UNCLASSIFIED";
        }

        /// <summary>
        /// The result is cached by trading day, so the first snapshot evaluated on a day fixes the
        /// regime, including the percentile from that snapshot's close, for every later bar of the
        /// day. A null snapshot maps to DateTime.MinValue and is never cached.
        /// </summary>
        private V348MacroRegimeInfo V348MacroRegimeFor(BarOfSnapshot snap)
        {
            DateTime tradingDay = snap == null ? DateTime.MinValue : GetDayKey(snap.Time);
            V348MacroRegimeInfo cached;
            // A cache hit returns the same object, so callers share one instance per day.
            if (tradingDay != DateTime.MinValue && v348MacroRegimeByDay.TryGetValue(tradingDay, out cached))
                return cached;

            V348MacroRegimeInfo info = new V348MacroRegimeInfo();
            info.TradingDay = tradingDay;
            // Snapshots at bar index 10 or lower are treated as having too little history. The
            // UNKNOWN result is still cached for the day.
            if (snap == null || snap.BarIndex <= 10)
            {
                info.Regime = "MACRO_UNKNOWN";
                info.Reason = "NO_SNAPSHOT";
                if (tradingDay != DateTime.MinValue) v348MacroRegimeByDay[tradingDay] = info;
                return info;
            }

            // Daily high/low/close aggregates of the prior trading days, newest first.
            List<double> dailyCloses = new List<double>();
            List<double> dailyHighs  = new List<double>();
            List<double> dailyLows   = new List<double>();
            // currentDay = MinValue marks "no day bucket open yet". dayClose stays NaN until the
            // first prior-day bar sets it.
            DateTime currentDay = DateTime.MinValue;
            double dayHigh = double.MinValue,
                   dayLow  = double.MaxValue, dayClose = double.NaN;

            // Scan back bar by bar until V410D20MacroMaxDays prior days are collected.
            for (int i = snap.BarIndex - 1; i >= 0 && dailyCloses.Count < V410D20MacroMaxDays; i--)
            {
                // Bar indices with no snapshot are skipped and do not end a day bucket.
                BarOfSnapshot h1 = V301GetSnapshot(i);
                if (h1 == null) continue;
                DateTime day = GetDayKey(h1.Time);
                // Bars of the snapshot's own trading day are skipped, so every aggregate describes
                // a completed prior day.
                if (day == tradingDay) continue;
                // Scanning runs backwards, so the first bar met here is the last bar of the most
                // recent prior day, and its close becomes that day's close.
                if (currentDay == DateTime.MinValue)
                {
                    currentDay = day;
                    dayClose = h1.Close;
                    dayHigh = h1.High; dayLow = h1.Low;
                }
                else if (day == currentDay)
                {
                    dayHigh = Math.Max(dayHigh, h1.High);
                    dayLow  = Math.Min(dayLow,  h1.Low);
                }
                else
                {
                    // Previous day fully consumed: push its aggregate and start
                    // the next day bucket. Iterating newest → oldest, so the
                    // first bar seen of a day carries its close.
                    dailyCloses.Add(dayClose);
                    dailyHighs .Add(dayHigh);
                    dailyLows  .Add(dayLow);
                    currentDay = day;
                    dayHigh = h1.High;
                    dayLow = h1.Low;
                    dayClose = h1.Close;
                }
            }
            // Push the final (oldest) day's aggregate.
            if (currentDay != DateTime.MinValue && dailyCloses.Count < V410D20MacroMaxDays)
            {
                dailyCloses.Add(dayClose);
                dailyHighs .Add(dayHigh);
                dailyLows  .Add(dayLow);
            }

            // Below V410MB_DELNEW prior days the regime stays UNKNOWN with side 0 and strength 0.
            // This result is cached for the day as well.
            if (dailyCloses.Count < V410MB_DELNEW)
            {
                info.Regime = "MACRO_UNKNOWN";
                info.Side = 0;
                info.Strength = 0.0;
                info.Reason = "WARMUP_LT25_DAYS";
                if (tradingDay != DateTime.MinValue) v348MacroRegimeByDay[tradingDay] = info;
                return info;
            }

            // dailyCloses is newest-first; the EMA helper reverses it to chronological order.
            double ema20 = V348EmaNewestFirst(dailyCloses, 20);
            // The slow EMA uses period V410DROP_DIAG when that many days exist, otherwise a period
            // of min(30, count). The Reason string then gets the EMA50_FALLBACK flag.
            double ema50 = dailyCloses.Count >= V410DROP_DIAG
                           ? V348EmaNewestFirst(dailyCloses, V410DROP_DIAG)
                           : V348EmaNewestFirst(dailyCloses, Math.Min(30, dailyCloses.Count));
            info.Ema20 = ema20;
            info.Ema50 = ema50;
            // This lane is 0 only when the two EMAs are exactly equal.
            int emaSide = ema20 > ema50 ? 1 : (ema20 < ema50 ? -1 : 0);

            // Slope: EMA20 now minus EMA20 ten days ago, as per V410.
            double ema20Then = dailyCloses.Count >= 30
                               ? V348EmaNewestFirst(System.Linq.Enumerable.ToList(dailyCloses.Skip(10)), 20)
                               : ema20;
            // Volatility-aware neutral zone for the slope: the larger of two ticks
            // and 0.15 × the 20-day average daily range.
            double atr20 = 0.0;
            // This is the plain mean of high minus low over the newest atrN prior days. For
            // example, a 40-point average range with a 0.25 tick gives max(0.5, 6.0) = 6.0 as the
            // slope band.
            int atrN = Math.Min(20, Math.Min(dailyHighs.Count, dailyLows.Count));
            for (int bi = 0; bi < atrN; bi++) atr20 += Math.Max(0.0, dailyHighs[bi] - dailyLows[bi]);
            atr20 = atrN > 0 ? atr20 / atrN : 0.0;
            double slopeNeutral = Math.Max(2.0 * TickSize, 0.15 * atr20);

            int slopeSide = (ema20 > ema20Then + slopeNeutral) ? 1 : (ema20 < ema20Then - slopeNeutral) ? -1 : 0;

            // Takeout = net count of higher highs minus lower lows over the last ten days.
            int takeout = 0;
            {
                // Each day is compared with the day before it (index bi + 1 is older), for up to
                // ten pairs. A one-tick margin keeps equal highs and lows from counting. For
                // example, three higher highs and one lower low give takeout 2, which is a bull
                // vote.
                int lim = Math.Min(10, Math.Min(dailyHighs.Count, dailyLows.Count) - 1);
                for (int bi = 0; bi < lim; bi++)
                {
                    if (dailyHighs[bi] > dailyHighs[bi + 1] + TickSize) takeout++;
                    if (dailyLows [bi] < dailyLows [bi + 1] - TickSize) takeout--;
                }
            }
            info.TakeoutNet10 = takeout;
            int takeSide = takeout >= 2 ? 1 : (takeout <= -2 ? -1 : 0);

            // Percentile (0–100) of current close within the 20-day high/low range.
            double hbar = dailyHighs .Take(Math.Min(20, dailyHighs .Count)).Max();
            double lbar = dailyLows  .Take(Math.Min(20, dailyLows  .Count)).Min();
            double pct  = (hbar > lbar && !double.IsNaN(snap.Close))
                          ? 100.0 * (snap.Close - lbar) / (hbar - lbar)
                          : 50.0;
            pct = V260Clamp(pct, 0.0, 100.0);
            info.Percentile20 = pct;
            int pctSide = pct >= 65.0 ? 1 : (pct <= 35.0 ? -1 : 0);
            // Each of the four lanes adds at most one vote to one side. A lane at 0 votes for
            // neither side.
            int bull = (emaSide > 0 ? 1 : 0) + (slopeSide > 0 ? 1 : 0) + (takeSide > 0 ? 1 : 0) + (pctSide > 0 ? 1 : 0);
            int bear = (emaSide < 0 ? 1 : 0) + (slopeSide < 0 ? 1 : 0) + (takeSide < 0 ? 1 : 0) + (pctSide < 0 ? 1 : 0);
            // 4-lane consensus, majority = 3-of-4.
            if (bull >= 3) { info.Regime = "BULL_TREND"; info.Side = 1; info.Strength = 50.0 + 12.5 * bull; }
            else if (bear >= 3) { info.Regime = "BEAR_TREND"; info.Side = -1; info.Strength = 50.0 + 12.5 * bear; }
            else { info.Regime = "RANGE"; info.Side = 0; info.Strength = 25.0 + 8.0 * Math.Max(bull, bear); }
            // Trend strength is 87.5 with three lanes and 100 with four. RANGE strength runs from
            // 25 with no votes to 41 with two votes on one side, so trend and range strengths
            // never overlap.
            info.Strength = V260Clamp(info.Strength, 0.0, 100.0);
            // Reason records each lane's side plus the percentile, the average range and the slope
            // band, for later diagnostics.
            info.Reason = "EMA=" + V225I(emaSide) + "|SLOPE=" + V225I(slopeSide) + "|TAKEOUT=" + V225I(takeSide) + "|PCT=" + V225I(pctSide) + "|PCT20=" + V225F(pct) + "|ATR20=" + V225F(atr20) + "|SLOPE_THR=" + V225F(slopeNeutral) + (dailyCloses.Count < V410DROP_DIAG ? "|EMA50_FALLBACK" : "");
            if (tradingDay != DateTime.MinValue) v348MacroRegimeByDay[tradingDay] = info;
            return info;
        }

        /// <summary>
        /// The EMA is seeded with the oldest value rather than an average, and it runs over the
        /// whole list whatever the period. The period only sets alpha; for example, 20 gives 2/21 ≈
        /// 0.0952. An empty or null list returns NaN.
        /// </summary>
        private double V348EmaNewestFirst(List<double> newestFirst, int period)
        {
            if (newestFirst == null || newestFirst.Count == 0) return double.NaN;
            List<double> chronological = Enumerable.Reverse(newestFirst).ToList();
            double alpha = 2.0 / (period + 1.0);
            double ema = chronological[0];
            for (int i = 1; i < chronological.Count; i++)
                ema = chronological[i] * alpha + ema * (1.0 - alpha);
            return ema;
        }
        /// <summary>
        /// A side of 0, a missing regime or a neutral regime all give NEUTRAL, so only a definite
        /// trend side yields WITH_TREND or COUNTER_TREND.
        /// </summary>
        private string V348RelSide(int side, V348MacroRegimeInfo info)
        {
            if (side == 0 || info == null || info.Side == 0) return "NEUTRAL";
            if (side != info.Side) return "COUNTER_TREND";
            return "WITH_TREND";
        }

        /// <summary>
        /// v348DayRangeIndexedTo is a high-water mark, so each bar index is visited only once
        /// across calls. Bars skipped because their snapshot was missing are not revisited later.
        /// Each day's FirstBar and LastBar widen to take in the bars seen.
        /// </summary>
        private void V348EnsureDayBarRanges(int uptoBar)
        {
            if (uptoBar <= v348DayRangeIndexedTo) return;
            for (int i = Math.Max(0, v348DayRangeIndexedTo + 1); i <= uptoBar; i++)
            {
                BarOfSnapshot snap = V301GetSnapshot(i);
                if (snap == null) continue;
                DateTime day = GetDayKey(snap.Time);
                if (day == DateTime.MinValue) continue;
                V348DayBarRange rng;
                if (!v348DayBarRangeByDay.TryGetValue(day, out rng))
                {
                    rng = new V348DayBarRange();
                    v348DayBarRangeByDay[day] = rng;
                }
                if (i < rng.FirstBar) rng.FirstBar = i;
                if (i > rng.LastBar) rng.LastBar = i;
            }
            v348DayRangeIndexedTo = uptoBar;
        }

        /// <summary>
        /// This is the largest of CurrentBar, the last evaluated bar and the highest snapshot key,
        /// floored at 0. Any exception from reading the keys is swallowed and the key term is left
        /// out.
        /// </summary>
        private int V350MaxObservedBar()
        {
            int maxBar = Math.Max(CurrentBar, v301LastEvaluatedBar);
            if (snapshots != null && snapshots.Count > 0)
            {
                try { maxBar = Math.Max(maxBar, snapshots.Keys.Max()); } catch { }
            }
            return Math.Max(0, maxBar);
        }
        /// <summary>
        /// Indexes every bar up to the largest observed one first, so the newest day that has any
        /// snapshot is returned.
        /// </summary>
        private DateTime V348LastObservedTradingDay()
        {
            V348EnsureDayBarRanges(V350MaxObservedBar());
            if (v348DayBarRangeByDay.Count == 0) return DateTime.MinValue;
            return v348DayBarRangeByDay.Keys.Max();
        }

        /// <summary>
        /// A day counts as complete only once some later day has been observed, so the newest
        /// observed day is never complete.
        /// </summary>
        private bool V348TradingDayComplete(DateTime tradingDay)
        {
            if (tradingDay == DateTime.MinValue) return false;
            DateTime lastObserved = V348LastObservedTradingDay();
            return lastObserved != DateTime.MinValue && tradingDay < lastObserved;
        }

        /// <summary>
        /// The baseline R for one side on one day: hypothetical entries every 20 bars, each at the
        /// next bar's open, resolved by V239ResolveP30T60 over at least 60 bars. Results are cached
        /// only for complete days, because an incomplete day can still gain bars. n returns the
        /// number of samples.
        /// </summary>
        private double V348DayDriftR(DateTime tradingDay, int side, out int n)
        {
            n = 0;
            if (tradingDay == DateTime.MinValue || side == 0) return double.NaN;
            V348EnsureDayBarRanges(V350MaxObservedBar());
            V348DayBarRange rng;
            if (!v348DayBarRangeByDay.TryGetValue(tradingDay, out rng) || rng == null || rng.LastBar < rng.FirstBar) return double.NaN;

            bool complete = V348TradingDayComplete(tradingDay);
            // The cache key is the invariant-culture yyyyMMdd date, a pipe, and the side, so long
            // and short drift are stored separately.
            string key = tradingDay.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "|" + side.ToString();
            double cached;
            int cachedN;
            if (complete && v348DayDriftRByDaySide.TryGetValue(key, out cached))
            {
                v348DayDriftNByDaySide.TryGetValue(key, out cachedN);
                n = cachedN;
                return cached;
            }

            double sum = 0.0;
            int count = 0;
            int stride = 20;
            int horizon = Math.Max(60, V239ThresholdOutcomeBars);
            int observedBar = V350MaxObservedBar();
            // Entries stop one bar before the day's last bar so the entry bar b+1 stays inside the
            // day. They also need horizon+2 observed bars after the start, which makes the Min on
            // the end bar always pick b+horizon. For example, FirstBar 1000, LastBar 1389, horizon
            // 60 and observed bar 5000 give starts 1000 to 1380, which is 20 samples.
            int lastStart = Math.Min(rng.LastBar - 1, observedBar - horizon - 2);
            for (int b = rng.FirstBar; b <= lastStart; b += stride)
            {
                BarOfSnapshot o = V301GetSnapshot(b + 1);
                if (o == null) continue;
                int holdSec;
                string st = V239ResolveP30T60(side, o.Open, b + 1, Math.Min(observedBar, b + horizon), out holdSec);
                sum += V264GrossRFromStatus(st);
                count++;
            }
            // With no samples the drift is NaN, and for a complete day that NaN is cached with a
            // count of 0.
            double drift = count > 0 ? sum / count : double.NaN;
            if (complete)
            {
                v348DayDriftRByDaySide[key] = drift;
                v348DayDriftNByDaySide[key] = count;
            }
            n = count;
            return drift;
        }

        /// <summary>
        /// Writes one row per finalized candidate. Each row recomputes the day drift and excess R
        /// from all bars seen so far, and puts them beside the values stored on the candidate. The
        /// list is not cleared here, so each call writes every candidate again.
        /// </summary>
        private void V348WriteExcessRBackfill()
        {
            if (v348ExcessRBackfillWriter == null || v348FinalizedCandidatesForBackfill.Count == 0) return;
            V348EnsureDayBarRanges(V350MaxObservedBar());
            for (int idx = 0; idx < v348FinalizedCandidatesForBackfill.Count; idx++)
            {
                V225ResearchCandidate c = v348FinalizedCandidatesForBackfill[idx];
                if (c == null) continue;
                DateTime day = GetDayKey(c.CreatedTime);
                int driftN;
                double drift = V348DayDriftR(day, c.Side, out driftN);
                double strategyR = V264GrossRFromStatus(c.P30T60);
                // A NaN drift gives a NaN excess, and the comparison column further down is NaN as
                // well.
                double excess = double.IsNaN(drift) ? double.NaN : strategyR - drift;
                BarOfSnapshot snap = V301GetSnapshot(c.CreatedBar);
                // The regime comes through the per-day cache, so it matches what was reported for
                // that day online, as long as the cache was filled then.
                V348MacroRegimeInfo info = V348MacroRegimeFor(snap);
                bool complete = V348TradingDayComplete(day);
                // Column order must stay in step with the header count passed to V225WriteRow. The
                // final column tags the row as a backfill, so it can be told apart from the online
                // candidate rows.
                List<string> row = new List<string>
                {
                    V225ResearchSchemaVersion, v225ResearchRunId,
                    V225I(c.Id), c.Key, V225T(c.CreatedTime), V225D(c.CreatedTime), V225I(c.CreatedBar), V225I(c.Side),
                    c.Family, c.P30T60, V225F(strategyR),
                    info == null ? "MACRO_UNKNOWN" : info.Regime, V225F(info == null ? 0.0 : info.Strength), V225I(info == null ? 0 : info.Side), V348RelSide(c.Side, info),
                    V225F(drift), V225F(excess), V225I(driftN), V225B(complete), V225F(c.V348DayDriftR), V225F(c.V348ExcessR), V225I(c.V348DayDriftN),
                    V225F(double.IsNaN(excess) || double.IsNaN(c.V348ExcessR) ? double.NaN : excess - c.V348ExcessR),
                    "V348C_FINAL_DAY_DRIFT_BACKFILL|USE_THIS_FOR_EXCESSR_ANALYSIS|CANDIDATE_ROWS_KEEP_ORIGINAL_ONLINE_VALUES"
                };
                V225WriteRow(v348ExcessRBackfillWriter, row, v348ExcessRBackfillHeaderCount, "V348C_EXCESSR_BACKFILL");
                v348ExcessRBackfillRows++;
            }
        }

        /// <summary>
        /// Measures the net move from the start bar's close to this snapshot's close in ticks, the
        /// high-low range over the window, and their ratio. For example, +24 ticks net over a
        /// 40-tick range gives efficiency 0.6. The lookback is at least 5 bars. The method returns
        /// true only when the range is above zero.
        /// </summary>
        private bool V350SignedPathStats(BarOfSnapshot snap, int lookbackBars, out double signedNetTicks, out double rangeTicks, out double efficiency)
        {
            signedNetTicks = 0.0; rangeTicks = 0.0; efficiency = 0.0;
            if (snap == null || snapshots == null || TickSize <= 0.0) return false;
            int from = Math.Max(0, snap.BarIndex - Math.Max(5, lookbackBars));
            BarOfSnapshot start = null;
            // When the start bar has no snapshot, the first snapshot found going forward becomes
            // the start. This can be snap itself, which makes the net move 0.
            if (!snapshots.TryGetValue(from, out start) || start == null)
            {
                for (int b = from; b <= snap.BarIndex; b++)
                    if (snapshots.TryGetValue(b, out start) && start != null) break;
            }
            if (start == null) return false;
            double hi = snap.High, lo = snap.Low;
            for (int b = start.BarIndex; b <= snap.BarIndex; b++)
            {
                BarOfSnapshot s;
                if (snapshots.TryGetValue(b, out s) && s != null)
                {
                    hi = Math.Max(hi, s.High);
                    lo = Math.Min(lo, s.Low);
                }
            }
            signedNetTicks = (snap.Close - start.Close) / TickSize;
            rangeTicks = Math.Max(0.0, (hi - lo) / TickSize);
            efficiency = rangeTicks <= 0.0 ? 0.0 : Math.Abs(signedNetTicks) / rangeTicks;
            return rangeTicks > 0.0;
        }

        /// <summary>
        /// A one-entry cache keyed on the bar index and the identity of the feature object. A
        /// different feature instance for the same bar is evaluated again.
        /// </summary>
        private V350RegimeDecision V350EffectiveRegimeFor(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            if (snap != null && f != null && v350RegimeCacheBar == snap.BarIndex
                && ReferenceEquals(v350RegimeCacheFeature, f) && v350RegimeCacheValue != null)
                return v350RegimeCacheValue;

            V350RegimeDecision d = new V350RegimeDecision();
            V348MacroRegimeInfo macro = V348MacroRegimeFor(snap);
            d.MacroSide = macro == null ? 0 : macro.Side;
            d.MacroStrength = macro == null ? 0.0 : macro.Strength;

            int bullVotes = 0, bearVotes = 0;
            double bullScore = 0.0, bearScore = 0.0;
            // Votes are weighted counts and scores are weight-times-score sums, so dividing the
            // two gives a weighted average score per side.
            Action<int,double,int> add = (side, score, weight) =>
            {
                if (side == 0 || score <= 0.0 || weight <= 0) return;
                if (side > 0) { bullVotes += weight; bullScore += score * weight; }
                else { bearVotes += weight; bearScore += score * weight; }
            };

            if (f != null)
            {
                // The trend-bias vote has no score of its own and enters with a fixed 76 at weight
                // 2 whenever the bias is non-zero.
                int trend = V346SignedTrendBias(f);
                add(trend, trend == 0 ? 0.0 : 76.0, 2);
                // Structure only votes once it clears the confirm threshold.
                if (f.V257StructureBias != 0 && f.V257StructureScore >= V354StructureConfirm) add(f.V257StructureBias, f.V257StructureScore, 2);
                if (f.V257DisplacementSide != 0 && f.V257DisplacementScore >= 66.0) add(f.V257DisplacementSide, f.V257DisplacementScore, 2);
                if (f.V252OpeningDriveSide != 0 && f.V252OpeningDriveScore >= 66.0) add(f.V252OpeningDriveSide, f.V252OpeningDriveScore, 1);
                if (f.V263SequenceSide != 0 && f.V263SequenceScore >= 66.0) add(f.V263SequenceSide, f.V263SequenceScore, 1);
                if (f.V252LvnContinuationSide != 0 && f.V252LvnContinuationScore >= 68.0) add(f.V252LvnContinuationSide, f.V252LvnContinuationScore, 1);
            }

            double signed55, rangeTicks55, eff55;
            // V407: 28-bar signed path reconstruction
            if (V350SignedPathStats(snap, V410MB_NEWDELID, out signed55, out rangeTicks55, out eff55)
                && eff55 >= V354AggressionWeight && Math.Abs(signed55) >= 18.0)
                add(signed55 > 0.0 ? 1 : -1,
                    Math.Min(92.0, 55.0 + eff55 * V355DMinNativeConfidence + Math.Min(15.0, Math.Abs(signed55) / 4.0)),
                    2);

            // A side wins by leading by two weighted votes, or by leading at all with a weighted
            // score more than 15% higher. For example, bull 3 votes scoring 240 against bear 2
            // votes scoring 150 gives a swing side of 1, because 240 > 172.5.
            int swingSide = 0;
            if (bullVotes >= bearVotes + 2) swingSide = 1;
            else if (bearVotes >= bullVotes + 2) swingSide = -1;
            else if (bullVotes > bearVotes && bullScore > bearScore * 1.15) swingSide = 1;
            else if (bearVotes > bullVotes && bearScore > bullScore * 1.15) swingSide = -1;

            int swingVotes = swingSide > 0 ? bullVotes : (swingSide < 0 ? bearVotes : 0);
            double swingScore = swingSide > 0 ? bullScore : (swingSide < 0 ? bearScore : 0.0);
            d.SwingSide = swingSide;
            d.SwingStrength = swingVotes <= 0 ? 0.0 : V260Clamp(swingScore / swingVotes, 0.0, 100.0);

            // A trend result from V348MacroRegimeFor carries strength 87.5 or more, so a macro
            // trend side always passes the 62 mark.
            bool macroStrong = d.MacroSide != 0 && d.MacroStrength >= 62.0;
            bool swingReliable = d.SwingSide != 0 && d.SwingStrength >= V355DMinProxyConfidence && swingVotes >= 2;
            int preferred = macroStrong ? d.MacroSide : (swingReliable ? d.SwingSide : 0);
            int reversalSide = 0;
            double reversalScore = 0.0;
            string reversalReason = "NONE";
            // The reversal lock is checked only when there is a preferred side to oppose.
            // Otherwise the reversal side, score and reason keep their defaults.
            bool reversalLock = preferred != 0 && V353OppositeReversalLock(snap, f, preferred, out reversalSide, out reversalScore, out reversalReason);
            bool earlyReversalLock = reversalLock && reversalScore >= 72.0;
            bool conflict = macroStrong && swingReliable && d.MacroSide != d.SwingSide;
            // Precedence runs early reversal lock, then macro/swing conflict, then macro trend,
            // then swing, then range. Both transition cases set side 0.
            d.Transition = conflict || earlyReversalLock;
            if (earlyReversalLock)
            {
                d.Regime = "EARLY_TRANSITION";
                d.Side = 0;
                d.Strength = Math.Max(Math.Max(d.MacroStrength, d.SwingStrength), reversalScore);
                d.Source = "OPPOSITE_REVERSAL_LOCK";
            }
            else if (conflict)
            {
                d.Regime = "TRANSITION";
                d.Side = 0;
                d.Strength = Math.Max(d.MacroStrength, d.SwingStrength);
                d.Source = "MACRO_SWING_CONFLICT";
            }
            else if (macroStrong)
            {
                d.Side = d.MacroSide;
                // The swing strength can raise the reported strength only when it agrees with the
                // macro side.
                d.Strength = Math.Max(d.MacroStrength, swingReliable && d.SwingSide == d.MacroSide ? d.SwingStrength : 0.0);
                d.Regime = d.Side > 0 ? "BULL_TREND" : "BEAR_TREND";
                d.Source = swingReliable ? "MACRO_PLUS_SWING" : "MACRO";
            }
            else if (swingReliable)
            {
                d.Side = d.SwingSide;
                d.Strength = d.SwingStrength;
                d.Regime = d.Side > 0 ? "BULL_SWING" : "BEAR_SWING";
                d.Source = "SWING_FALLBACK";
            }
            else
            {
                d.Side = 0;
                d.Strength = Math.Max(d.MacroStrength, d.SwingStrength);
                d.Regime = "RANGE_OR_UNKNOWN";
                d.Source = "NO_RELIABLE_DIRECTION";
            }
            // Reason lists both inputs, the raw weighted vote counts and the reversal details, so
            // every branch can be traced from logs.
            d.Reason = "MACRO=" + V225I(d.MacroSide) + ":" + V225F(d.MacroStrength)
                + "|SWING=" + V225I(d.SwingSide) + ":" + V225F(d.SwingStrength)
                + "|BV=" + V225I(bullVotes) + "|SV=" + V225I(bearVotes)
                + "|EARLY_OPP=" + V225I(reversalSide) + ":" + V225F(reversalScore) + "|EARLY_REASON=" + reversalReason
                + "|SRC=" + d.Source;

            // Results built from a null snapshot or feature object are not cached.
            if (snap != null && f != null)
            {
                v350RegimeCacheBar = snap.BarIndex;
                v350RegimeCacheFeature = f;
                v350RegimeCacheValue = d;
            }
            return d;
        }

        /// <summary>
        /// Unlike V348RelSide, this reads the combined decision, so a transition, whose side is 0,
        /// reports NEUTRAL.
        /// </summary>
        private string V350RelSide(int side, V350RegimeDecision d)
        {
            if (side == 0 || d == null || d.Side == 0) return "NEUTRAL";
            return side == d.Side ? "WITH_TREND" : "COUNTER_TREND";
        }

        // V407: count distinct event lanes with threshold-based support
        private int V350EventEvidenceLayers(V238ResearchFeatureSnapshot f, int side, bool nearEdge)
        {
            if (f == null || side == 0) return 0;
            int layers = 0;
            if (f.CvdDivergenceSide == side && f.CvdDivergenceScore >= (nearEdge ? V354StrongDefense : 90.0)) layers++;
            if (f.ExhaustionSide == side && f.ExhaustionScore >= (nearEdge ? V354ChallengeMinForce : 80.0)) layers++;
            if (f.SweepSide == side && f.SweepScore >= (nearEdge ? V354ChallengeMinForce : 80.0)) layers++;
            if (f.RejectionSide == side && f.RejectionScore >= (nearEdge ? 50.0 : V354StrongDefense)) layers++;
            if (nearEdge && f.AbsorptionSide == side && !f.AbsorptionIsProxy && f.AbsorptionScore >= 65.0) layers++;
            if (nearEdge && f.AggressionFailureSide == side && f.AggressionFailureScore >= V354ChallengeMinForce) layers++;
            if (f.DeltaBarSide == side && Math.Abs(f.DeltaBarValue) >= 75.0) layers++;
            if (f.DeltaLadderSide == side && f.DeltaLadderScore >= 75.0) layers++;
            if (f.V294FpQualitySide == side && f.V294FpQualityScore >= 65.0 && f.FootprintExact) layers++;
            return layers;
        }
    }
}
