/*
 * Follows hypothetical shadow trades bar by bar until stop, target or horizon, charges them fixed
 * tick costs, writes each once to a research ledger and passes the uncensored ones to route
 * statistics. Next to this sit statistics helpers: Student t and Welch z p-values, a
 * harmonic-number factor, per-day and per-block difference maps of a subset against its parent, a
 * purged train/test split of daily values, a stable string hash and a path-archetype classifier.
 * The t tail is built from log-gamma, the regularized incomplete beta and its continued fraction,
 * each calling the next. The pending list, the seen-key set and the ledger writer are instance
 * state of the partial class.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V264 objective pattern statistics and shadow outcomes
        /// <summary>
        /// Per-pattern hit tallies, split globally, by half, by month, by day and by block,
        /// together with their parent links and significance, bootstrap and purged out-of-sample
        /// results. The p and q values start at 1.0, so a pattern that is never scored reads as not
        /// significant.
        /// </summary>
        private sealed class V264ObjectivePatternStat
        {
            public string Key = "NONE";
            public string Objective = "NONE";
            public string DimensionSet = "NONE";
            public string Fingerprint = "NONE";
            public string ParentKey = "NONE";
            /// <summary>
            /// Parent fields describe the intended parent. The Resolved* fields hold the parent
            /// actually found, with its own N and hit counts.
            /// </summary>
            public string ParentDimension = "GLOBAL";
            public string ParentFingerprint = "ALL";
            public string ParentResolution = "NONE";
            public string ResolvedParentKey = "NONE";
            public string ResolvedParentDimension = "NONE";
            public string ResolvedParentFingerprint = "NONE";
            public int ResolvedParentN;
            public int ResolvedParentHits;
            public int N;
            public int Hits;
            public double SumMfe, SumMae, HitSumMfe, HitSumMae;
            public int FirstHalfN;
            /// <summary>
            /// The half-sample hit counts are doubles, unlike the integer Hits, so they can hold
            /// non-integral sums.
            /// </summary>
            public double FirstHalfHits;
            public int SecondHalfN;
            public double SecondHalfHits;
            /// <summary>
            /// The month, day and block maps are keyed by label with ordinal comparison and feed
            /// the rate-difference maps below. The Day and Block pairs must share keys for a
            /// difference to be computed.
            /// </summary>
            public readonly Dictionary<string, int> MonthN = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> MonthHits = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> DayN = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> DayHits = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> BlockN = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> BlockHits = new Dictionary<string, int>(StringComparer.Ordinal);
            public double PValue = 1.0, QValue = 1.0;
            public double DayClusterPValue = 1.0, DayClusterQValue = 1.0, BlockClusterPValue = 1.0;
            public double ConservativeClusterPValue = 1.0, ConservativeClusterQValue = 1.0;
            public int IndependentDays, IndependentBlocks;
            public double BootstrapPositivePct, BootstrapP05, BootstrapP95;
            public double BlockBootstrapPositivePct, BlockBootstrapP05, BlockBootstrapP95;
            public int TrainDays, TestDays, EmbargoDays;
            public double PurgedTrainRate, PurgedTestRate;
            public string DependenceConsensus = "NONE";
            public string OosStatus = "NONE";
        }

        // A routed setup followed in shadow (not traded) until its stop, target or horizon.
        private sealed class V264ShadowOutcome
        {
            public string ShadowKey = "NONE";
            public string RouteCode = "NONE", RouteTier = "NONE";
            public int RoutePriority;
            public double DisplayScore;
            public string Setup = "NONE", EntryModel = "NONE";
            public int CandidateBar = -1, CandidateId;
            public int EntryBar = -1, ExitBar = -1;
            public DateTime EntryTime = DateTime.MinValue;
            public int Side;
            public double EntryPrice = double.NaN;
            /// <summary>
            /// Defaults give a 30-tick stop, a 60-tick target and a 60-bar horizon, so a target hit
            /// is worth 60/30 = 2 R.
            /// </summary>
            public int StopTicks = 30, TargetTicks = 60, HorizonBars = 60, HeldBars;
            public string ExitStatus = "OPEN";
            public double MfeTicks, MaeTicks;
            public double GrossR, IdealNetR, RealisticNetR, StressNetR;
            public string ExecutionQuality = "NA";
            public V263EntryPathDiagnostics Path = new V263EntryPathDiagnostics();
            public double SideCompatibleAuthority, AdaptiveTargetTicks;
            public double ValueAcceptanceNodeStrength, OriginSupportStrength, BrokenLevelBehindStrength;
            public string PathEvidenceState = "NA", AntiContextTag = "NONE", CollisionGroup = "NONE", CompetingRoute = "NONE", SelectionState = "NONE";
            public bool WouldWinPriority, PositionOpenAtTrigger, CooldownBlockedAtTrigger, HypotheticalSelected, Censored;
            public double HypotheticalIncrementalPortfolioR;
        }

        // Gross R of a P30/T60 outcome status: target = +60/30 R, stop (also the same-bar ambiguous stop) = -1 R, otherwise flat.
        private double V264GrossRFromStatus(string status)
        {
            // Null status becomes empty and gives 0 R. The "SL" prefix test also catches
            // "SL_SAME_BAR_FIRST". The 2 R target is fixed here and does not read any outcome's
            // own stop or target.
            string s = (status ?? "").ToUpperInvariant();
            if (s == "TP") return 60.0 / 30.0;
            if (s.StartsWith("SL")) return -1.0;
            return 0.0;
        }

        // Follows every pending shadow outcome on the bar given; resolves stop/target/horizon, writes the
        // ledger row and adds the result to its route statistics. At the end of data (final) the open ones are censored.
        private void V264UpdateShadowOutcomes(BarOfSnapshot snap, bool final)
        {
            // Walks backwards so RemoveAt on the current index never shifts entries still to be
            // visited.
            for (int i = v264PendingShadowOutcomes.Count - 1; i >= 0; i--)
            {
                V264ShadowOutcome o = v264PendingShadowOutcomes[i];
                // Null entries are dropped quietly and never reach the ledger.
                if (o == null) { v264PendingShadowOutcomes.RemoveAt(i); continue; }
                // The entry bar itself is never scored: only bars strictly after EntryBar count. A
                // missing price, a missing snapshot or a zero TickSize leaves the outcome OPEN,
                // and on a final pass that becomes CENSORED.
                if (snap != null && snap.BarIndex > o.EntryBar && o.EntryBar >= 0 && !double.IsNaN(o.EntryPrice) && TickSize > 0)
                {
                    o.HeldBars = snap.BarIndex - o.EntryBar;
                    // Favourable and adverse excursion on this bar in ticks, taken from its high
                    // and low. For a long at 100 with TickSize 0.25 and a high of 103, fav = 12
                    // ticks.
                    double fav = o.Side > 0 ? (snap.High - o.EntryPrice) / TickSize : (o.EntryPrice - snap.Low) / TickSize;
                    double adv = o.Side > 0 ? (o.EntryPrice - snap.Low) / TickSize : (snap.High - o.EntryPrice) / TickSize;
                    // MFE and MAE keep the running maximum over all held bars, not the value of
                    // the last bar.
                    o.MfeTicks = Math.Max(o.MfeTicks, fav); o.MaeTicks = Math.Max(o.MaeTicks, adv);
                    bool sl = adv >= o.StopTicks, tp = fav >= o.TargetTicks;
                    // Stop is checked before target, so a bar that reaches both is booked as a
                    // loss, tagged SL_SAME_BAR_FIRST.
                    if (sl) { o.ExitStatus = tp ? "SL_SAME_BAR_FIRST" : "SL"; o.GrossR = -1.0; }
                    else if (tp) { o.ExitStatus = "TP"; o.GrossR = o.TargetTicks / (double)Math.Max(1, o.StopTicks); }
                    else if (o.HeldBars >= o.HorizonBars)
                    {
                        o.ExitStatus = "TIME";
                        // At the horizon the R comes from the close, clamped to [-1, target/stop].
                        // Example: long, close 12 ticks above entry, stop 30 gives 12/30 = 0.4 R.
                        // A close 45 ticks below gives -1.5, clamped to -1.
                        o.GrossR = Math.Max(-1.0, Math.Min(o.TargetTicks / (double)Math.Max(1, o.StopTicks), o.Side * (snap.Close - o.EntryPrice) / TickSize / Math.Max(1, o.StopTicks)));
                    }
                    if (o.ExitStatus != "OPEN") o.ExitBar = snap.BarIndex;
                }
                // Still-open outcomes wait for later bars. Only the final call forces them out.
                if (o.ExitStatus == "OPEN" && !final) continue;
                // Censored outcomes get 0 gross R, yet still pay costs below, so their realistic
                // net is -4/stop.
                if (o.ExitStatus == "OPEN") { o.Censored = true; o.ExitStatus = "CENSORED"; o.GrossR = 0.0; }
                o.IdealNetR = o.GrossR;
                // Costs are 4 ticks realistic and 8 ticks stress, divided by the stop. With a
                // 30-tick stop a target gives 2 - 0.133 = 1.867 R realistic and 2 - 0.267 = 1.733
                // R stress.
                o.RealisticNetR = o.GrossR - 4.0 / Math.Max(1, o.StopTicks);
                o.StressNetR = o.GrossR - 8.0 / Math.Max(1, o.StopTicks);
                // Removal comes before the duplicate check, so a repeated key is dropped from
                // pending without being written or counted.
                v264PendingShadowOutcomes.RemoveAt(i);
                if (!v264ShadowOutcomeKeys.Add(o.ShadowKey)) continue;
                V264WriteShadowOutcome(o);
                // Censored rows are written to the ledger but kept out of route statistics.
                if (!o.Censored) V266AddRouteOutcome(o);
            }
        }

        private void V264WriteShadowOutcome(V264ShadowOutcome o)
        {
            // With no writer the row is not built and the row counter does not move.
            if (v264ShadowOutcomeWriter == null) return;
            // A null Path falls back to an empty diagnostics object, so the path columns still get
            // written with its default values.
            V263EntryPathDiagnostics p = o.Path ?? new V263EntryPathDiagnostics();
            // The list order is the column order of the ledger row. The constant text at the end
            // tags every row with the assumptions used: shadow only, stop first on a shared bar,
            // 4/8 tick costs.
            List<string> row = new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, o.ShadowKey, o.RouteCode, o.RouteTier, V225I(o.RoutePriority), V225F(o.DisplayScore),
                o.Setup, o.EntryModel, V225I(o.CandidateBar), V225I(o.CandidateId), V225I(o.EntryBar), V225I(o.ExitBar), V225I(o.Side), V225F(o.EntryPrice),
                V225I(o.StopTicks), V225I(o.TargetTicks), V225I(o.HorizonBars), V225I(o.HeldBars), o.ExitStatus, V225F(o.MfeTicks), V225F(o.MaeTicks),
                V225F(o.GrossR), V225F(o.IdealNetR), V225F(o.RealisticNetR), V225F(o.StressNetR), o.ExecutionQuality,
                V225F(p.PathOpportunityScore), V225F(p.EntryExtensionRiskScore), V225F(o.SideCompatibleAuthority), V225F(p.TargetObstacleStrength),
                p.CorridorTargetRelation, V225F(o.AdaptiveTargetTicks), p.ClusterRoleForSide, V225F(p.DestinationMagnetStrength), V225F(p.HardOpposingEdgeStrength),
                V225F(o.ValueAcceptanceNodeStrength), V225F(o.OriginSupportStrength), V225F(o.BrokenLevelBehindStrength), p.PathArchetype, o.PathEvidenceState,
                V225T(o.EntryTime), o.AntiContextTag, o.CollisionGroup, o.CompetingRoute, V225B(o.WouldWinPriority), V225B(o.PositionOpenAtTrigger),
                V225B(o.CooldownBlockedAtTrigger), V225B(o.HypotheticalSelected), V225F(o.HypotheticalIncrementalPortfolioR), o.SelectionState, V225B(o.Censored),
                "SHADOW_ONLY|NO_EXECUTION|STOP_FIRST_ON_SAME_BAR|COST_4T_REALISTIC_8T_STRESS" };
            V225WriteRow(v264ShadowOutcomeWriter, row, v264ShadowOutcomeHeaderCount, "V264_SHADOW_OUTCOME");
            // Counts only rows handed to V225WriteRow.
            v264ShadowOutcomeRows++;
        }
        #endregion

        #region V265 discovery parents
        // The discovery parent of a subset is the FAMILY_MODEL baseline of the same family and entry model
        // (same side where the baseline is side-specific).
        private string V265DiscoveryParentKey(V255DiscoveryStat stat)
        {
            // A null stat gets the literal "NONE" key.
            if (stat == null) return "NONE";
            V255DiscoveryStat best = null;
            // An exact side match ends the scan at once. Otherwise the first FAMILY_MODEL entry
            // with the same family and model met in enumeration is kept as a fallback.
            foreach (V255DiscoveryStat x in v255DiscoveryStats.Values)
            {
                if (x == null || x.DimensionSet != "FAMILY_MODEL" || x.Family != stat.Family || x.EntryModel != stat.EntryModel) continue;
                if (x.Side == stat.Side) { best = x; break; }
                if (best == null) best = x;
            }
            // With no baseline found, a key is built in the same pipe-separated shape, so callers
            // always get a key even when no such entry exists.
            return best != null ? best.Key : "FAMILY_MODEL|" + stat.Family + "|" + stat.EntryModel + "|" + stat.Side;
        }

        // One-sided p (normal approximation of Welch's test) that the subset's mean R exceeds the mean R of the rest of its parent.
        private double V265OneSidedSubsetExpectancyP(V255DiscoveryStat stat, V255DiscoveryStat parent)
        {
            double z;
            // Too few trades in the subset or the rest (below 8 each) returns 1.0. Otherwise p = 1
            // - Phi(z), so z = 1.645 gives about 0.05.
            if (!V266SubsetZ(stat, parent, out z)) return 1.0;
            return V260Clamp(1.0 - V264NormalCdf(z), 0.0, 1.0);
        }
        #endregion

        #region V266 statistics
        /// <summary>
        /// Bootstrap summary: the share of resamples with a positive mean, and the 5th, 50th and
        /// 95th percentiles of the resampled mean.
        /// </summary>
        private sealed class V266BootstrapResult
        {
            public double PositivePct;
            public double P05;
            public double P50;
            public double P95;
        }

        /// <summary>
        /// Per-route shadow tallies: exit counts, realistic and stress R sums, the hypothetically
        /// selected subset, and half, day and month splits of net R.
        /// </summary>
        private sealed class V266RoutePromotionStat
        {
            public string RouteCode = "NONE", RouteTier = "NONE", Setup = "NONE", EntryModel = "NONE";
            public int N, TP, SL, Time;
            public double SumRealistic, SumStress;
            public int SelectedN, SelectedTP;
            public double SelectedSumRealistic;
            public int FirstHalfN, SecondHalfN;
            public double FirstHalfNetR, SecondHalfNetR;
            public readonly Dictionary<string, int> DayN = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> DayNetR = new Dictionary<string, double>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> MonthN = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> MonthNetR = new Dictionary<string, double>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Calibration tallies per path bucket. Scores and Results are parallel lists holding one
        /// entry per outcome, in the same order.
        /// </summary>
        private sealed class V266PathCalibrationStat
        {
            public string Key = "NONE", DimensionSet = "NONE", Family = "NONE", EntryModel = "NONE", Archetype = "NONE", PathBucket = "NONE";
            public int N, TP, SL, Time;
            public double NetR;
            public int FirstHalfN, SecondHalfN;
            public double FirstHalfNetR, SecondHalfNetR;
            public readonly List<double> Scores = new List<double>();
            public readonly List<double> Results = new List<double>();
            public readonly Dictionary<string, int> DayN = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> DayNetR = new Dictionary<string, double>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> MonthN = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> MonthNetR = new Dictionary<string, double>(StringComparer.Ordinal);
        }

        // n-th harmonic number 1 + 1/2 + ... + 1/n (the Benjamini-Yekutieli dependence factor).
        private double V266Harmonic(int n)
        {
            // n <= 0 returns 0. For example, n = 4 gives 1 + 0.5 + 0.333 + 0.25 = 2.083.
            double h = 0.0;
            for (int i = 1; i <= n; i++) h += 1.0 / i;
            return h;
        }

        // One-sided Student t test p-value for H1: mean > 0.
        private double V266OneSidedMeanP(List<double> values)
        {
            double t; int df;
            // Fewer than two values gives p = 1.
            if (!V266MeanT(values, out t, out df)) return 1.0;
            // Infinite t comes from zero spread: all values equal and positive gives p 0, all
            // equal and negative gives p 1. When all values are zero, t = 0 and the tail gives
            // 0.5.
            if (double.IsPositiveInfinity(t)) return 0.0;
            if (double.IsNegativeInfinity(t)) return 1.0;
            return V266StudentUpperTail(t, df);
        }

        // One-sided Student t test p-value for H1: mean < 0.
        private double V266OneSidedNegativeMeanP(List<double> values)
        {
            double t; int df;
            if (!V266MeanT(values, out t, out df)) return 1.0;
            if (double.IsNegativeInfinity(t)) return 0.0;
            if (double.IsPositiveInfinity(t)) return 1.0;
            // Mirrors the positive test by flipping the sign of t, since the t distribution is
            // symmetric.
            return V266StudentUpperTail(-t, df);
        }

        /// <summary>
        /// Sample mean, standard deviation with n - 1, and t = mean / (sd / sqrt n). Example
        /// {1,2,3}: mean 2, ss 2, sd 1, t = 2 * sqrt 3 = 3.46, df 2.
        /// </summary>
        private bool V266MeanT(List<double> values, out double t, out int df)
        {
            t = 0.0; df = 0;
            if (values == null || values.Count < 2) return false;
            int n = values.Count;
            double mean = values.Average();
            double ss = 0.0;
            foreach (double v in values) ss += (v - mean) * (v - mean);
            double sd = Math.Sqrt(ss / (n - 1));
            df = n - 1;
            // Zero spread cannot be divided by, so t becomes plus or minus infinity by the sign of
            // the mean, or 0 when the mean is 0.
            t = sd > 0.0 ? mean / (sd / Math.Sqrt(n)) : (mean > 0.0 ? double.PositiveInfinity : (mean < 0.0 ? double.NegativeInfinity : 0.0));
            return true;
        }

        // P(T > t) for Student's t with df degrees of freedom, through the regularized incomplete beta function.
        private static double V266StudentUpperTail(double t, int df)
        {
            // I_x(df/2, 1/2) with x = df/(df+t^2) is the two-sided tail P(|T| > |t|). Halving
            // gives one tail, and a negative t takes the complement. At t = 0, x = 1, so the tail
            // is 0.5.
            double x = df / (df + t * t);
            double tail = 0.5 * V266RegularizedBeta(0.5 * df, 0.5, x);
            return t >= 0.0 ? tail : 1.0 - tail;
        }

        private static double V266RegularizedBeta(double a, double b, double x)
        {
            if (x <= 0.0) return 0.0;
            if (x >= 1.0) return 1.0;
            // front is x^a (1-x)^b / B(a,b), built in log space from log-gamma so the large gamma
            // values do not overflow.
            double front = Math.Exp(V266LogGamma(a + b) - V266LogGamma(a) - V266LogGamma(b) + a * Math.Log(x) + b * Math.Log(1.0 - x));
            // The continued fraction converges quickly only below (a+1)/(a+b+2). Above it, the
            // symmetry I_x(a,b) = 1 - I_{1-x}(b,a) is used instead.
            if (x < (a + 1.0) / (a + b + 2.0)) return front * V266BetaContinuedFraction(a, b, x) / a;
            return 1.0 - front * V266BetaContinuedFraction(b, a, 1.0 - x) / b;
        }

        /// <summary>
        /// Evaluates the incomplete beta continued fraction by the modified Lentz method, taking
        /// the even and odd terms in turn on each pass.
        /// </summary>
        private static double V266BetaContinuedFraction(double a, double b, double x)
        {
            // tiny replaces any denominator that gets near zero, so no step divides by zero.
            const double tiny = 1e-300;
            double qab = a + b, qap = a + 1.0, qam = a - 1.0;
            double c = 1.0, d = 1.0 - qab * x / qap;
            if (Math.Abs(d) < tiny) d = tiny;
            d = 1.0 / d;
            double h = d;
            // The loop is capped at 300 passes. If no step gets within 1e-14 of 1, the last value
            // is returned without any signal.
            for (int m = 1; m <= 300; m++)
            {
                int m2 = 2 * m;
                double aa = m * (b - m) * x / ((qam + m2) * (a + m2));
                d = 1.0 + aa * d; if (Math.Abs(d) < tiny) d = tiny;
                c = 1.0 + aa / c; if (Math.Abs(c) < tiny) c = tiny;
                d = 1.0 / d; h *= d * c;
                aa = -(a + m) * (qab + m) * x / ((a + m2) * (qap + m2));
                d = 1.0 + aa * d; if (Math.Abs(d) < tiny) d = tiny;
                c = 1.0 + aa / c; if (Math.Abs(c) < tiny) c = tiny;
                d = 1.0 / d;
                double del = d * c; h *= del;
                if (Math.Abs(del - 1.0) < 1e-14) break;
            }
            return h;
        }

        private static double V266LogGamma(double x)
        {
            double[] g = { 676.5203681218851, -1259.1392167224028, 771.32342877765313, -176.61502916214059, 12.507343278686905, -0.13857109526572012, 9.9843695780195716e-6, 1.5056327351493116e-7 };
            // The reflection formula covers x below 0.5. The series that follows is used only for
            // x of 0.5 and up.
            if (x < 0.5) return Math.Log(Math.PI / Math.Sin(Math.PI * x)) - V266LogGamma(1.0 - x);
            x -= 1.0;
            double s = 0.99999999999980993;
            // Sums the coefficient series on the shifted argument, then combines it with the power
            // and exponential terms in log form.
            for (int i = 0; i < g.Length; i++) s += g[i] / (x + i + 1.0);
            double t = x + g.Length - 0.5;
            return 0.5 * Math.Log(2.0 * Math.PI) + (x + 0.5) * Math.Log(t) - t + Math.Log(s);
        }

        // Purged midpoint split of per-day values (keys yyyy-MM-dd): days before the calendar midpoint train,
        // days from midpoint + V268EmbargoCalendarDays on test; the days in between are embargoed.
        private void V266PurgedSplit(Dictionary<string, double> dayValues, out int trainDays, out double trainMean, out int testDays, out double testMean, out int embargoDays)
        {
            trainDays = 0; trainMean = 0.0; testDays = 0; testMean = 0.0; embargoDays = 0;
            // Null or empty input leaves all outputs at zero.
            if (dayValues == null || dayValues.Count == 0) return;
            List<KeyValuePair<DateTime, double>> days = new List<KeyValuePair<DateTime, double>>();
            foreach (KeyValuePair<string, double> kv in dayValues)
            {
                DateTime d;
                // Keys that do not parse as yyyy-MM-dd are skipped and land in no count.
                if (DateTime.TryParseExact(kv.Key, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) days.Add(new KeyValuePair<DateTime, double>(d, kv.Value));
            }
            if (days.Count == 0) return;
            DateTime first = days.Min(x => x.Key), last = days.Max(x => x.Key);
            // The midpoint is half the span from first to last day, truncated to a date. Days 1
            // through 11 give a midpoint of day 6. With a 2-day embargo, test starts on day 8 and
            // days 6 and 7 are embargoed.
            DateTime mid = first.AddTicks((last - first).Ticks / 2L).Date;
            // An embargo of zero or less puts testStart on or before the midpoint, so no day is
            // embargoed.
            DateTime testStart = mid.AddDays(V268EmbargoCalendarDays);
            double trainSum = 0.0, testSum = 0.0;
            foreach (KeyValuePair<DateTime, double> d in days)
            {
                if (d.Key < mid) { trainDays++; trainSum += d.Value; }
                else if (d.Key >= testStart) { testDays++; testSum += d.Value; }
                else embargoDays++;
            }
            // An empty side reports a mean of 0, not NaN, so the day count must be checked before
            // the mean is trusted.
            trainMean = trainDays == 0 ? 0.0 : trainSum / trainDays;
            testMean = testDays == 0 ? 0.0 : testSum / testDays;
        }

        // Deterministic bootstrap of the mean of daily values (seeded by the key): the V267 bootstrap.
        private V266BootstrapResult V266BootstrapDailyMean(List<double> values, string seedKey)
        {
            // Seeding by key means the same values and key give the same percentiles on every run.
            return V267Bootstrap(values, seedKey);
        }

        // Stable 31-bit FNV-1a hash of the text (same value in every run and process).
        private static int V266StableHash(string text)
        {
            uint h = 2166136261u;
            // Each UTF-16 char is XORed in whole, then multiplied with wrap-around. Null hashes
            // the same as the empty string.
            foreach (char ch in text ?? "") { h ^= ch; h = unchecked(h * 16777619u); }
            // Masking off the top bit keeps the result non-negative, for use as a seed or index.
            return (int)(h & 0x7FFFFFFFu);
        }

        // Path archetype of a setup family and entry model: the family's intent and the way the entry is taken.
        private string V266PathArchetype(string family, string model)
        {
            string f = (family ?? "NONE").ToUpperInvariant(), m = (model ?? "NONE").ToUpperInvariant();
            // Checks run in order, so the first match wins. "BREAK_RETEST" is BREAKOUT, not
            // LEVEL_REACTION, and any family with FAIL is REVERSAL even if it also contains BREAK.
            string intent = f.Contains("REVERSAL") || f.Contains("EXHAUSTION") || f.Contains("ABSORPTION") || f.Contains("TRAP") || f.Contains("FAIL") ? "REVERSAL"
                : f.Contains("CONTINUATION") || f.Contains("PULLBACK") || f.Contains("LADDER") ? "CONTINUATION"
                : f.Contains("BREAK") || f.Contains("SWEEP") ? "BREAKOUT"
                : f.Contains("REACTION") || f.Contains("RETEST") || f.Contains("MITIGATION") || f.Contains("TOUCH") ? "LEVEL_REACTION" : "OTHER";
            // HALFBACK is checked before PULLBACK, and models starting with "MP" count as
            // PULLBACK. A null family and model give "OTHER_OTHER".
            string entry = m.Contains("HALFBACK") || m.Contains("RETRACE") ? "RETRACE"
                : m.Contains("PULLBACK") || m.StartsWith("MP") ? "PULLBACK"
                : m.Contains("RETEST") ? "RETEST"
                : m.Contains("RECLAIM") ? "RECLAIM"
                : m.Contains("NEXT_OPEN") || m.Contains("BREAK") ? "MARKET_NEXT_OPEN" : "OTHER";
            return intent + "_" + entry;
        }

        // Net R of a P30/T60 candidate outcome after costs: 4 ticks realistic, 8 ticks stress, on the 30-tick stop.
        // Unresolved outcomes have no R (NaN).
        private double V266CandidateOutcomeNetR(V225ResearchCandidate c, string status, bool stress)
        {
            // The candidate is only tested for null. The R comes from the status alone, with the
            // fixed 30-tick stop, so a target gives 2 - 4/30 = 1.867 realistic and 2 - 8/30 =
            // 1.733 stress.
            if (c == null || V267StatusClass(status) == "UNRESOLVED") return double.NaN;
            return V264GrossRFromStatus(status) - (stress ? 8.0 : 4.0) / 30.0;
        }

        // Per day: the subset's mean R minus its parent's mean R on the same day.
        private Dictionary<string, double> V266DiscoveryDayDiffMap(V255DiscoveryStat stat, V255DiscoveryStat parent)
        {
            Dictionary<string, double> map = new Dictionary<string, double>(StringComparer.Ordinal);
            if (stat == null || parent == null) return map;
            foreach (KeyValuePair<string, int> kv in stat.DayN)
            {
                // Only days where both subset and parent have a positive count give an entry.
                int pn; if (kv.Value <= 0 || !parent.DayN.TryGetValue(kv.Key, out pn) || pn <= 0) continue;
                double s = 0.0, p = 0.0;
                // A missing R sum stays 0. Example: a subset with 2 trades summing 1.0 (mean 0.5)
                // against a parent with 5 summing 0.5 (mean 0.1) gives 0.4.
                stat.DayNetR.TryGetValue(kv.Key, out s); parent.DayNetR.TryGetValue(kv.Key, out p);
                map[kv.Key] = s / kv.Value - p / pn;
            }
            return map;
        }

        // Per day: the pattern's hit rate minus its parent's hit rate on the same day.
        private Dictionary<string, double> V266ObjectiveDayDiffMap(V264ObjectivePatternStat st, V264ObjectivePatternStat parent)
        {
            return st == null || parent == null ? new Dictionary<string, double>(StringComparer.Ordinal) : V266RateDiffMap(st.DayN, st.DayHits, parent.DayN, parent.DayHits);
        }

        // Per 30-bar block: the pattern's hit rate minus its parent's hit rate in the same block.
        private Dictionary<string, double> V266ObjectiveBlockDiffMap(V264ObjectivePatternStat st, V264ObjectivePatternStat parent)
        {
            return st == null || parent == null ? new Dictionary<string, double>(StringComparer.Ordinal) : V266RateDiffMap(st.BlockN, st.BlockHits, parent.BlockN, parent.BlockHits);
        }

        /// <summary>
        /// Hit-rate difference per shared key, keyed by the subset's labels. Example: 3 of 4
        /// against a parent's 5 of 10 gives 0.75 - 0.5 = 0.25. A missing hit count counts as 0.
        /// </summary>
        private Dictionary<string, double> V266RateDiffMap(Dictionary<string, int> n, Dictionary<string, int> hits, Dictionary<string, int> parentN, Dictionary<string, int> parentHits)
        {
            Dictionary<string, double> map = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> kv in n)
            {
                int pn; if (kv.Value <= 0 || !parentN.TryGetValue(kv.Key, out pn) || pn <= 0) continue;
                int h = 0, ph = 0;
                hits.TryGetValue(kv.Key, out h); parentHits.TryGetValue(kv.Key, out ph);
                map[kv.Key] = h / (double)kv.Value - ph / (double)pn;
            }
            return map;
        }

        // One-sided p that the subset's mean R is below the mean R of the rest of its parent.
        private double V266OneSidedSubsetNegativeExpectancyP(V255DiscoveryStat stat, V255DiscoveryStat parent)
        {
            double z;
            if (!V266SubsetZ(stat, parent, out z)) return 1.0;
            // Lower tail Phi(z): a strongly negative z, meaning the subset is worse than the rest,
            // gives a small p.
            return V260Clamp(V264NormalCdf(z), 0.0, 1.0);
        }

        // Welch z of subset mean R against the rest of the parent (parent minus subset), from N, sum R and sum R^2.
        private bool V266SubsetZ(V255DiscoveryStat stat, V255DiscoveryStat parent, out double z)
        {
            z = 0.0;
            if (stat == null || parent == null) return false;
            // The rest is the parent totals minus the subset totals, which assumes the subset's
            // trades are counted inside the parent.
            int n1 = stat.N, n2 = parent.N - stat.N;
            // Both groups need at least 8 trades. Otherwise the callers return p = 1.
            if (n1 < 8 || n2 < 8) return false;
            double m1 = stat.NetR / n1, m2 = (parent.NetR - stat.NetR) / n2;
            // Variance comes from the sum of squares as (sumSq - n * mean^2)/(n-1), floored at 0
            // because rounding can make it slightly negative.
            double v1 = Math.Max(0.0, (stat.NetRSq - n1 * m1 * m1) / (n1 - 1));
            double v2 = Math.Max(0.0, (parent.NetRSq - stat.NetRSq - n2 * m2 * m2) / (n2 - 1));
            double se = Math.Sqrt(v1 / n1 + v2 / n2);
            // With no spread in either group, z is set to plus or minus 40 by the sign of the mean
            // difference, so the p-value is effectively 0 or 1. Equal means give 0.
            if (se <= 1e-12) { z = m1 > m2 ? 40.0 : (m1 < m2 ? -40.0 : 0.0); return true; }
            z = (m1 - m2) / se;
            return true;
        }
        #endregion
    }
}
