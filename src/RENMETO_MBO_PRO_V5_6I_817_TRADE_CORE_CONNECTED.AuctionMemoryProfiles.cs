/*
 * Keeps per-bar volume-at-price profiles over rolling bar windows, sessions, the day, quarter,
 * year and 5/20-day composites, and reduces each one to a summary with POC, value area, entropy
 * and a shape class. V261UpdateAuctionMemory is the per-bar entry point: it feeds every engine and
 * summarises each one, then derives structural bias, the dominant level cluster, path state on
 * both sides and the acceptance of the dominant level, and stores the result on
 * snap.V261AuctionMemoryContext. Engines and z-score statistics accumulate across calls, so it
 * must run once per bar, in bar order. The V263 entry-path methods later read the snapshot of the
 * bar before an entry.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V261 auction memory types
        /// <summary>
        /// Result of V261Summarize. PocTick, VahTick and ValTick are tick indices that
        /// TickIndexToPrice turns back into prices. The Z fields stay 0 until their statistic holds
        /// 20 samples. Ready is false for profiles with fewer than three nodes or no positive
        /// volume.
        /// </summary>
        private sealed class V261ProfileSummary
        {
            public bool Ready;
            public int PocTick, VahTick, ValTick;
            public double Entropy, PocDominance;
            /// <summary>
            /// Deviation of this summary from earlier summaries of the same horizon key; MigrationZ
            /// covers POC moves between consecutive summaries.
            /// </summary>
            public double EntropyZ, PocDominanceZ, BimodalityZ, MigrationZ;
            public string Shape = "PROFILE_NA";
            public double ShapeConfidence;
            public string ShapeMethod = "SHAPE_METHOD_NA";
        }

        // Volume at price (tick index -> volume) of the last N bars.
        private sealed class V261RollingProfileEngine
        {
            private readonly int bars;
            /// <summary>
            /// Slice dictionaries are kept by reference, so removing one later subtracts exactly
            /// what was added, provided the caller does not change a slice after passing it in.
            /// </summary>
            public readonly List<Dictionary<int, double>> Slices = new List<Dictionary<int, double>>();
            /// <summary>
            /// Sum of every slice still in the window; this is what V261Summarize reads.
            /// </summary>
            public readonly Dictionary<int, double> Nodes = new Dictionary<int, double>();
            public V261ProfileSummary Summary = new V261ProfileSummary();

            public V261RollingProfileEngine(int bars) { this.bars = Math.Max(1, bars); }

            public void Add(Dictionary<int, double> slice)
            {
                Slices.Add(slice);
                // Adding a slice merges its volumes tick by tick into the running totals.
                foreach (KeyValuePair<int, double> kv in slice) { double old; Nodes.TryGetValue(kv.Key, out old); Nodes[kv.Key] = old + kv.Value; }
                // Evicting the oldest slice subtracts its volumes. Nodes that fall to 1e-9 or less
                // are removed, so floating-point remainders do not leave empty ticks that would
                // count toward node totals, entropy or the price range.
                while (Slices.Count > bars)
                {
                    foreach (KeyValuePair<int, double> kv in Slices[0])
                    {
                        double cur; if (!Nodes.TryGetValue(kv.Key, out cur)) continue;
                        double left = cur - kv.Value;
                        if (left <= 1e-9) Nodes.Remove(kv.Key); else Nodes[kv.Key] = left;
                    }
                    Slices.RemoveAt(0);
                }
            }
        }

        // Volume at price of a session or calendar period, restarted by Reset.
        private sealed class V261PeriodProfileEngine
        {
            /// <summary>
            /// Period currently held. DateTime.MinValue means nothing has been recorded yet, which
            /// the day-archive and prior-year checks rely on.
            /// </summary>
            public DateTime Key = DateTime.MinValue;
            public bool CoverageComplete;
            public readonly Dictionary<int, double> Nodes = new Dictionary<int, double>();
            public V261ProfileSummary Summary = new V261ProfileSummary();

            /// <summary>
            /// Starts a new period by clearing the volumes and replacing the summary with a
            /// not-Ready one. The coverage flag is supplied by the caller and kept until the next
            /// Reset.
            /// </summary>
            public void Reset(string name, DateTime key, int startBar, bool coverageComplete)
            {
                Key = key; CoverageComplete = coverageComplete;
                Nodes.Clear(); Summary = new V261ProfileSummary();
            }

            /// <summary>
            /// Unlike the rolling engine, nothing is ever subtracted; volume only grows until the
            /// next Reset.
            /// </summary>
            public void Add(Dictionary<int, double> slice)
            {
                foreach (KeyValuePair<int, double> kv in slice) { double old; Nodes.TryGetValue(kv.Key, out old); Nodes[kv.Key] = old + kv.Value; }
            }
        }

        private sealed class V261ArchivedProfile
        {
            public Dictionary<int, double> Nodes;
        }

        // Acceptance record of one level (tick): touch episodes, closes, volume and delta on each side, failed reclaims.
        private sealed class V261AcceptanceMemory
        {
            /// <summary>
            /// True while bars keep touching the level, so one continuous touch counts as one
            /// episode.
            /// </summary>
            public bool InTouch;
            /// <summary>
            /// Side of the last close that was more than one tick away from the level. Closes
            /// within a tick leave it unchanged.
            /// </summary>
            public int LastCloseSide;
            /// <summary>
            /// Close counts only include bars that closed more than one tick beyond the level, so
            /// closes near the level are in neither count.
            /// </summary>
            public int TouchEpisodes, ClosesAbove, ClosesBelow, FailedReclaims;
            public double VolumeAbove, VolumeBelow, DeltaAbove, DeltaBelow, MaxAboveTicks, MaxBelowTicks;
        }

        /// <summary>
        /// One candidate price level with its source family, horizon, type (POC, VAH or VAL) and
        /// weight, the input to V261BuildClusters.
        /// </summary>
        private sealed class V261LevelCandidate
        {
            public double Price;
            public string Family;
            public string Horizon;
            public string LevelType;
            public double Weight;
            public string Quality;
        }

        /// <summary>
        /// A group of candidate levels. DistanceTicks and Role describe the group relative to the
        /// current close, and V261ResolvePath reads the sign of DistanceTicks as the direction.
        /// </summary>
        private sealed class V261LevelCluster
        {
            public double Price = double.NaN;
            public double RawStrength, PopulationPercentile, DominantHistoryPercentile, Percentile, Authority, SelectionScore;
            public int WithinBarRank;
            public double DominanceMarginVsSecond;
            public int MemberCount, FamilyCount, HorizonCount;
            public string Families = "NONE", Horizons = "NONE", Types = "NONE";
            public double DistanceTicks = double.NaN;
            public string Role = "NONE";
        }

        /// <summary>
        /// Auction memory of one bar. Tags start as *_NA placeholders and path distances start as
        /// NaN; the acceptance fields stay at NO_LEVEL and 0 when the bar has no dominant cluster.
        /// </summary>
        private sealed class V261AuctionMemorySnapshot
        {
            public int BarIndex;
            public DateTime Time;
            public string SourceQuality = "Q0_UNAVAILABLE";
            public string ActiveSession = "NONE";
            public string SessionAuctionTag = "SESSION_NA";
            public string RollingProfileStack = "ROLLING_NA";
            public string CompositeBalanceTag = "COMPOSITE_NA";
            public string MacroProfileTag = "MACRO_NA";
            public int StructuralBiasSide;
            public double StructuralBiasScore;
            public string StructuralBiasTag = "STRUCT_NEUTRAL";
            public bool FullMacroUsable, QuarterDecisionEligible, YtdDecisionEligible, PriorYearDecisionEligible;
            public bool QuarterCoverageComplete, YtdCoverageComplete, PriorYearAvailable;
            public int MacroExcludedLevelCount;
            public string RotationLifecycleState = "ROTATION_IDLE";
            public int RotationLifecycleSide, RotationLifecycleAgeBars;
            public V261ProfileSummary Rolling15 = new V261ProfileSummary(), Rolling60 = new V261ProfileSummary(), Rolling240 = new V261ProfileSummary();
            public V261ProfileSummary ActiveSessionProfile = new V261ProfileSummary(), OvernightProfile = new V261ProfileSummary(), RthProfile = new V261ProfileSummary();
            public V261ProfileSummary DayProfile = new V261ProfileSummary(), WeekProfile = new V261ProfileSummary(), MonthProfile = new V261ProfileSummary();
            public V261ProfileSummary QuarterProfile = new V261ProfileSummary(), YtdProfile = new V261ProfileSummary(), PriorYearProfile = new V261ProfileSummary();
            public V261ProfileSummary Composite5 = new V261ProfileSummary(), Composite20 = new V261ProfileSummary();
            public V261LevelCluster DominantCluster;
            public string DominantClusterTag = "CLUSTER_NA";
            public double LongClearPathTicks = double.NaN, ShortClearPathTicks = double.NaN;
            public int LongObstacleCount, ShortObstacleCount;
            public double LongObstacleStrength, ShortObstacleStrength;
            public double LongLowVolumeCorridorTicks, ShortLowVolumeCorridorTicks;
            public string LongCorridorState = "CORRIDOR_NA", ShortCorridorState = "CORRIDOR_NA";
            public string LongPathTag = "PATH_NA", ShortPathTag = "PATH_NA";
            public string AcceptanceKey = "NONE", AcceptanceState = "NO_LEVEL";
            public int AcceptanceTouchEpisodes, AcceptanceClosesAbove, AcceptanceClosesBelow, AcceptanceFailedReclaims;
            public double AcceptanceVolumeAbove, AcceptanceVolumeBelow, AcceptanceDeltaAbove, AcceptanceDeltaBelow, AcceptanceMaxAboveTicks, AcceptanceMaxBelowTicks;
        }

        /// <summary>
        /// A run of ticks from StartTick to EndTick, both inclusive, sharing one participation
        /// State. V261ResolvePath tests for the states LOW, HIGH and UNKNOWN.
        /// </summary>
        private sealed class V263ProfileParticipationRun
        {
            public int StartTick, EndTick;
            public string State;
            public double MeanParticipation, MeanCoverage;
            public int HorizonAgreement;
        }

        /// <summary>
        /// Entry-time path diagnostics from V263EntryPathForBar. The defaults are what is returned
        /// when the side is 0, the tick size is not positive, the price is NaN, or there is no
        /// context.
        /// </summary>
        private sealed class V263EntryPathDiagnostics
        {
            public string PathArchetype = "NONE";
            public string ClusterRoleForSide = "NONE";
            public double PathOpportunityScore;
            public double MoveConsumedBeforeEntryTicks;
            public double EntryExtensionTicks;
            public double EntryExtensionRiskScore;
            public double CorridorDestinationTicks = double.NaN;
            public string CorridorTargetRelation = "CORRIDOR_NA";
            public double TargetObstacleStrength;
            public double HardOpposingEdgeStrength;
            public double DestinationMagnetStrength;
        }
        #endregion

        #region V261 level candidates
        // A level candidate within the participation ring around the reference price.
        private void V261AddCandidate(List<V261LevelCandidate> levels, double price, string family, string horizon, string levelType, double weight, string quality, double reference)
        {
            // A level is dropped when its price is NaN, when the tick size is not positive, or
            // when it lies more than V410D20MacroRing ticks from the reference. Example: reference
            // 100.00 and level 102.50 with a tick of 0.25 are 10 ticks apart, so the level is kept
            // only if the ring is at least 10.
            if (levels == null || double.IsNaN(price) || TickSize <= 0 || Math.Abs(price - reference) / TickSize > V410D20MacroRing) return;
            levels.Add(new V261LevelCandidate { Price = price, Family = family, Horizon = horizon, LevelType = levelType, Weight = weight, Quality = quality });
        }

        // POC, VAH and VAL of a ready profile (value-area edges weigh 0.92 of the POC, as the calendar levels do).
        private void V261AddProfileCandidates(List<V261LevelCandidate> levels, V261ProfileSummary p, string family, string horizon, double weight, double reference)
        {
            if (p == null || !p.Ready) return;
            // The quality depends on how the summary was built. EXACT_VAP_NODES maps to Q3 and the
            // bar-range proxy maps to Q1, and a null method counts as proxy.
            string quality = (p.ShapeMethod ?? "").StartsWith("EXACT") ? "Q3_EXACT_PROFILE" : "Q1_PROXY_PROFILE";
            V261AddCandidate(levels, TickIndexToPrice(p.PocTick), family, horizon, "POC", weight, quality, reference);
            // The value-area edges get 0.92 of the POC weight.
            V261AddCandidate(levels, TickIndexToPrice(p.VahTick), family, horizon, "VAH", weight * 0.92, quality, reference);
            V261AddCandidate(levels, TickIndexToPrice(p.ValTick), family, horizon, "VAL", weight * 0.92, quality, reference);
        }
        #endregion

        #region V261 profile summaries
        // Summary of a volume-at-price profile: POC, 70% value area, normalized entropy, POC dominance,
        // bimodality, POC migration against the previous summary, their z-scores against the history of the
        // same horizon (statsKey), and a shape class.
        private V261ProfileSummary V261Summarize(Dictionary<int, double> nodes, string statsKey, V261ProfileSummary previous, bool exact)
        {
            // Calling this also adds the entropy, dominance, bimodality and (when a previous
            // summary is Ready) migration values to shared statistics under statsKey. Each call
            // therefore moves later z-scores, and each horizon is compared only with its own
            // earlier calls.
            V261ProfileSummary s = new V261ProfileSummary();
            s.ShapeMethod = exact ? "EXACT_VAP_NODES" : "PROXY_BAR_RANGE";
            // With fewer than three nodes the summary returns not Ready, with the shape
            // PROFILE_INSUFFICIENT and no statistics updated.
            if (nodes == null || nodes.Count < 3) { s.Shape = "PROFILE_INSUFFICIENT"; return s; }
            // The POC is the tick with the most volume, and on equal volume the lower tick wins.
            // minTick and maxTick bound the price range of positive-volume nodes.
            double total = 0.0, maxVol = double.MinValue; int poc = 0, minTick = int.MaxValue, maxTick = int.MinValue;
            foreach (KeyValuePair<int, double> kv in nodes)
            {
                if (kv.Value <= 0) continue;
                total += kv.Value;
                if (kv.Value > maxVol || (kv.Value == maxVol && kv.Key < poc)) { maxVol = kv.Value; poc = kv.Key; }
                minTick = Math.Min(minTick, kv.Key); maxTick = Math.Max(maxTick, kv.Key);
            }
            if (total <= 0) { s.Shape = "PROFILE_INSUFFICIENT"; return s; }
            // The value area grows from the POC one tick at a time toward the side whose next tick
            // holds more volume, until it holds 70% of the total.
            int lo = poc, hi = poc; double inside = maxVol;
            // Ticks with no node count as 0. Example: nodes {10:5, 11:20, 12:10, 13:5} total 40,
            // target 28. Starting from POC 11 (20), up is 10 and down is 5, so the area takes tick
            // 12, reaches 30 and stops, giving VAL 11 and VAH 12.
            while (inside < 0.70 * total && (lo > minTick || hi < maxTick))
            {
                double up = 0, dn = 0;
                if (hi < maxTick) nodes.TryGetValue(hi + 1, out up);
                if (lo > minTick) nodes.TryGetValue(lo - 1, out dn);
                // Equal volumes go up. Once the top reaches maxTick, the area can only grow down.
                if (hi < maxTick && (up >= dn || lo <= minTick)) { hi++; inside += Math.Max(0, up); }
                else { lo--; inside += Math.Max(0, dn); }
            }
            // Entropy runs over the share of each positive node. second records the largest local
            // peak at least 5 ticks from the POC, so shoulders of the POC peak do not count as a
            // second distribution.
            double entropy = 0.0; int count = 0; double second = 0.0;
            foreach (KeyValuePair<int, double> kv in nodes)
            {
                if (kv.Value <= 0) continue;
                count++;
                double p = kv.Value / total; entropy -= p * Math.Log(p);
                if (Math.Abs(kv.Key - poc) >= 5)
                {
                    double l, r; nodes.TryGetValue(kv.Key - 1, out l); nodes.TryGetValue(kv.Key + 1, out r);
                    if (kv.Value >= l && kv.Value >= r && kv.Value > second) second = kv.Value;
                }
            }
            s.Ready = true; s.PocTick = poc; s.ValTick = lo; s.VahTick = hi;
            // Normalised by ln(count), so entropy runs from 0 (all volume on one tick) to 1
            // (volume spread evenly).
            s.Entropy = count <= 1 ? 0.0 : entropy / Math.Log(count);
            s.PocDominance = maxVol / total;
            // Bimodality is the height of the second peak relative to the POC, from 0 to 1.
            double bimodality = second / maxVol;
            // Migration is the POC move in ticks since the previous summary of this engine, and 0
            // when there is no Ready previous summary.
            double migration = previous != null && previous.Ready ? poc - previous.PocTick : 0.0;
            s.EntropyZ = V261ZAndAdd(v262ProfileEntropyStats, statsKey, s.Entropy);
            s.PocDominanceZ = V261ZAndAdd(v262ProfileDominanceStats, statsKey, s.PocDominance);
            s.BimodalityZ = V261ZAndAdd(v262ProfileBimodalityStats, statsKey, bimodality);
            // Migration is fed to the statistics only when a Ready previous summary exists, so its
            // history holds no placeholder zeros.
            s.MigrationZ = previous != null && previous.Ready ? V261ZAndAdd(v262ProfileMigrationStats, statsKey, migration) : 0.0;
            // Relative POC position in the price range. Example: range 100..120 with POC 116 gives
            // 0.8.
            double pocPosition = maxTick > minTick ? (poc - minTick) / (double)(maxTick - minTick) : 0.5;
            // The first matching test wins: strong POC migration, then a double distribution, then
            // concentrated balance, then P or B shape by POC position, then distributed, then
            // normal balance. Example: a POC position of 0.8 that passes none of the earlier tests
            // gives P_SHAPE with confidence (0.8 − 0.5)·200 = 60.
            if (Math.Abs(s.MigrationZ) >= 1.5 && migration != 0) { s.Shape = migration > 0 ? "TREND_UP_MIGRATION" : "TREND_DOWN_MIGRATION"; s.ShapeConfidence = Math.Min(100.0, Math.Abs(s.MigrationZ) * 33.0); }
            else if (bimodality >= 0.65) { s.Shape = "DOUBLE_DISTRIBUTION"; s.ShapeConfidence = bimodality * 100.0; }
            else if (s.Entropy <= 0.45 && s.PocDominance >= 0.08) { s.Shape = "CONCENTRATED_BALANCE"; s.ShapeConfidence = (1.0 - s.Entropy) * 100.0; }
            else if (pocPosition >= 0.70) { s.Shape = "P_SHAPE"; s.ShapeConfidence = (pocPosition - 0.5) * 200.0; }
            else if (pocPosition <= 0.30) { s.Shape = "B_SHAPE"; s.ShapeConfidence = (0.5 - pocPosition) * 200.0; }
            else if (s.Entropy >= 0.78) { s.Shape = "DISTRIBUTED"; s.ShapeConfidence = s.Entropy * 100.0; }
            else { s.Shape = "NORMAL_BALANCE"; s.ShapeConfidence = (1.0 - Math.Abs(pocPosition - 0.5) * 2.0) * 100.0; }
            return s;
        }

        // z-score of x against the values seen so far under key (0 until 20 values), then adds x.
        private double V261ZAndAdd(Dictionary<string, V260OnlineStat> map, string key, double x)
        {
            // The z-score is taken before x is added, so a value is never compared with itself.
            V260OnlineStat st = V260GetStringStat(map, key);
            double sd = st.StdDev;
            // No z-score is given until 20 values exist or while the spread is essentially zero.
            // Example: mean 0.5, StdDev 0.1 and x = 0.7 give z = 2.
            double z = st.N >= 20 && sd > 1e-12 ? (x - st.Mean) / sd : 0.0;
            st.Add(x);
            return z;
        }

        private string V261ValueLocation(V261ProfileSummary p, double price)
        {
            // A price exactly on VAH or VAL counts as inside value.
            if (p == null || !p.Ready || double.IsNaN(price)) return "NA";
            double vah = TickIndexToPrice(p.VahTick), val = TickIndexToPrice(p.ValTick);
            return price > vah ? "ABOVE_VALUE" : (price < val ? "BELOW_VALUE" : "INSIDE_VALUE");
        }

        private Dictionary<int, double> V261BucketNodes(ProfileBucket b)
        {
            Dictionary<int, double> d = new Dictionary<int, double>();
            if (b == null || b.Nodes == null) return d;
            // Copies only nodes with positive volume into a plain tick→volume map that
            // V261Summarize can read.
            foreach (KeyValuePair<int, PriceNode> kv in b.Nodes) if (kv.Value != null && kv.Value.Volume > 0) d[kv.Key] = kv.Value.Volume;
            return d;
        }

        private string V261SessionOf(DateTime t)
        {
            // Two phase names map to LONDON and ASIA_AFTERHOURS maps to ASIA; every other phase,
            // including unknown ones, counts as NY.
            string phase = AKV214TimePhase(t);
            if (phase == "ASIA_AFTERHOURS") return "ASIA";
            if (phase == "LONDON_EUROPE" || phase == "COMEX_PRE_OPEN") return "LONDON";
            return "NY";
        }
        #endregion

        #region V261 auction memory update
        private void V261UpdateAuctionMemory(BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0) return;
            // 1. Volume at price of this bar (exact from the footprint, else the bar volume spread over its range).
            Dictionary<int, double> slice = new Dictionary<int, double>();
            // Buy and sell volume at each tick are added together into the bar's slice;
            // non-positive entries are skipped.
            if (snap.BuyByPrice != null) foreach (KeyValuePair<int, double> kv in snap.BuyByPrice) if (kv.Value > 0) { double o; slice.TryGetValue(kv.Key, out o); slice[kv.Key] = o + kv.Value; }
            if (snap.SellByPrice != null) foreach (KeyValuePair<int, double> kv in snap.SellByPrice) if (kv.Value > 0) { double o; slice.TryGetValue(kv.Key, out o); slice[kv.Key] = o + kv.Value; }
            // A bar with no footprint volume falls back to a proxy, and the flag also decides
            // ShapeMethod and SourceQuality for this bar.
            bool exact = slice.Count > 0;
            if (exact) v261ProfileExactRows++;
            else
            {
                v261ProfileProxyRows++;
                // highTick is at least lowTick, so the range always covers one tick or more and
                // the division cannot be by zero. Example: ticks 400..403 with a bar volume of 100
                // put 25 on each of the four ticks.
                int lowTick = PriceToTickIndex(snap.Low), highTick = Math.Max(lowTick, PriceToTickIndex(snap.High));
                double per = V259BarVolume(snap) / (highTick - lowTick + 1);
                for (int t = lowTick; t <= highTick; t++) slice[t] = per;
            }
            DateTime day = GetDayKey(snap.Time);
            string session = V261SessionOf(snap.Time);
            int minute = V356GCanonicalEasternMinute(snap.Time);
            // The RTH window runs from V259RthOpenMinute up to, but not including, 16:00 (minute
            // 960) on the canonical Eastern clock; every other bar goes to the overnight profile.
            bool rth = minute >= V259RthOpenMinute && minute < 16 * 60;

            // 2. Rolling profiles.
            v261Rolling15Profile.Add(slice); v261Rolling15Profile.Summary = V261Summarize(v261Rolling15Profile.Nodes, "R15", v261Rolling15Profile.Summary, exact);
            // Each summary receives the engine's previous summary, which is how POC migration
            // between bars is measured.
            v261Rolling60Profile.Add(slice); v261Rolling60Profile.Summary = V261Summarize(v261Rolling60Profile.Nodes, "R60", v261Rolling60Profile.Summary, exact);
            v261Rolling240Profile.Add(slice); v261Rolling240Profile.Summary = V261Summarize(v261Rolling240Profile.Nodes, "R240", v261Rolling240Profile.Summary, exact);

            // 3. Trading day: archive the completed day, rebuild composites, restart day/overnight/RTH/session profiles.
            if (v261DayProfile.Key != day)
            {
                // The completed day is archived only if one existed and it has volume, so the
                // first bar of a run archives nothing.
                if (v261DayProfile.Key != DateTime.MinValue && v261DayProfile.Nodes.Count > 0)
                {
                    // The nodes are copied because Reset below clears the day engine's dictionary
                    // in place. At most the last 20 days are kept.
                    v261CompletedDays.Enqueue(new V261ArchivedProfile { Nodes = new Dictionary<int, double>(v261DayProfile.Nodes) });
                    while (v261CompletedDays.Count > 20) v261CompletedDays.Dequeue();
                    List<V261ArchivedProfile> days = v261CompletedDays.ToList();
                    // Composites stay not Ready until 5 or 20 completed days exist. They are
                    // rebuilt only on a day change and take their ShapeMethod from the current
                    // bar's exact flag.
                    v261Composite5 = days.Count >= 5 ? V261Summarize(V261SumNodes(days.Skip(days.Count - 5)), "COMP5", v261Composite5, exact) : new V261ProfileSummary();
                    v261Composite20 = days.Count >= 20 ? V261Summarize(V261SumNodes(days), "COMP20", v261Composite20, exact) : new V261ProfileSummary();
                    v261Composite5Tag = v261Composite5.Ready ? "COMP5_" + v261Composite5.Shape : "COMP5_NA";
                    v261Composite20Tag = v261Composite20.Ready ? "COMP20_" + v261Composite20.Shape : "COMP20_NA";
                }
                // The resets must follow the archive step above. The day, overnight and RTH
                // engines all restart with the new day's key.
                v261DayProfile.Reset("DAY_PROFILE", day, snap.BarIndex, true);
                v262OvernightProfile.Reset("OVERNIGHT_PROFILE", day, snap.BarIndex, true);
                v262RthProfile.Reset("RTH_PROFILE", day, snap.BarIndex, true);
                // The summaries of Ready sessions are kept as the prior summary for that session
                // name before the session engines are discarded.
                foreach (KeyValuePair<string, V261PeriodProfileEngine> kv in v261SessionProfiles) if (kv.Value.Summary.Ready) v261PriorSessionSummaries[kv.Key] = kv.Value.Summary;
                v261SessionProfiles.Clear();
            }
            v261DayProfile.Add(slice); v261DayProfile.Summary = V261Summarize(v261DayProfile.Nodes, "DAY", v261DayProfile.Summary, exact);
            // Each bar goes to exactly one of the RTH or overnight profiles; the day profile
            // receives every bar.
            V261PeriodProfileEngine part = rth ? v262RthProfile : v262OvernightProfile;
            part.Add(slice); part.Summary = V261Summarize(part.Nodes, rth ? "RTH" : "OVERNIGHT", part.Summary, exact);
            V261PeriodProfileEngine active;
            // A session engine is created when its first bar of the day arrives.
            if (!v261SessionProfiles.TryGetValue(session, out active)) { active = new V261PeriodProfileEngine(); active.Reset(session, day, snap.BarIndex, true); v261SessionProfiles[session] = active; }
            active.Add(slice); active.Summary = V261Summarize(active.Nodes, "SESSION_" + session, active.Summary, exact);

            // 4. Quarter and year-to-date profiles; a completed, fully covered year becomes the prior year.
            DateTime qKey = V259QuarterKey(day), yKey = V259YearKey(day);
            // A quarter or year counts as covered when its first bar comes within 7 days of its
            // start.
            if (v261QuarterProfile.Key != qKey) v261QuarterProfile.Reset("QUARTER_PROFILE", qKey, snap.BarIndex, (day - qKey).TotalDays <= 7);
            if (v261YearProfile.Key != yKey)
            {
                // A finished year becomes the prior year only when it was covered from its start
                // and has a Ready summary. Otherwise the earlier prior-year summary is kept.
                if (v261YearProfile.Key != DateTime.MinValue && v261YearProfile.CoverageComplete && v261YearProfile.Summary.Ready) v261PriorYearProfile = v261YearProfile.Summary;
                v261YearProfile.Reset("YTD_PROFILE", yKey, snap.BarIndex, (day - yKey).TotalDays <= 7);
            }
            v261QuarterProfile.Add(slice); v261QuarterProfile.Summary = V261Summarize(v261QuarterProfile.Nodes, "QUARTER", v261QuarterProfile.Summary, exact);
            v261YearProfile.Add(slice); v261YearProfile.Summary = V261Summarize(v261YearProfile.Nodes, "YTD", v261YearProfile.Summary, exact);
            // Week and month summaries are rebuilt each bar from the currentWeek and currentMonth
            // buckets instead of from an engine here.
            v263WeekProfileSummary = V261Summarize(V261BucketNodes(currentWeek), "WEEK", v263WeekProfileSummary, exact);
            v263MonthProfileSummary = V261Summarize(V261BucketNodes(currentMonth), "MONTH", v263MonthProfileSummary, exact);

            // 5. Snapshot.
            V261AuctionMemorySnapshot a = new V261AuctionMemorySnapshot();
            a.BarIndex = snap.BarIndex; a.Time = snap.Time;
            // Quality reflects only this bar's slice, even though longer profiles may mix exact
            // and proxy bars.
            a.SourceQuality = exact ? "Q3_EXACT_VAP" : "Q1_BAR_RANGE_PROXY";
            a.ActiveSession = session;
            a.Rolling15 = v261Rolling15Profile.Summary; a.Rolling60 = v261Rolling60Profile.Summary; a.Rolling240 = v261Rolling240Profile.Summary;
            a.ActiveSessionProfile = active.Summary; a.OvernightProfile = v262OvernightProfile.Summary; a.RthProfile = v262RthProfile.Summary;
            a.DayProfile = v261DayProfile.Summary; a.WeekProfile = v263WeekProfileSummary; a.MonthProfile = v263MonthProfileSummary;
            a.QuarterProfile = v261QuarterProfile.Summary; a.YtdProfile = v261YearProfile.Summary; a.PriorYearProfile = v261PriorYearProfile;
            a.Composite5 = v261Composite5; a.Composite20 = v261Composite20;
            a.QuarterCoverageComplete = v261QuarterProfile.CoverageComplete; a.YtdCoverageComplete = v261YearProfile.CoverageComplete;
            a.PriorYearAvailable = v261PriorYearProfile != null && v261PriorYearProfile.Ready;
            // A macro profile is used in tags and bias only when it is Ready and covered from its
            // period start. FullMacroUsable needs the quarter, year-to-date and prior year all
            // eligible.
            a.QuarterDecisionEligible = a.QuarterProfile.Ready && a.QuarterCoverageComplete;
            a.YtdDecisionEligible = a.YtdProfile.Ready && a.YtdCoverageComplete;
            a.PriorYearDecisionEligible = a.PriorYearAvailable;
            a.FullMacroUsable = a.QuarterDecisionEligible && a.YtdDecisionEligible && a.PriorYearDecisionEligible;
            double close = snap.Close;
            V261ProfileSummary priorSession;
            v261PriorSessionSummaries.TryGetValue(session, out priorSession);
            // Active session shape, where the close sits against the current session's value, and
            // where it sits against the same session's prior value (NA when there is none).
            a.SessionAuctionTag = session + "|" + a.ActiveSessionProfile.Shape + "|" + V261ValueLocation(a.ActiveSessionProfile, close) + "|PRIOR_" + V261ValueLocation(priorSession, close);
            a.RollingProfileStack = "R15:" + a.Rolling15.Shape + "|R60:" + a.Rolling60.Shape + "|R240:" + a.Rolling240.Shape;
            a.CompositeBalanceTag = v261Composite5Tag + "|" + v261Composite20Tag + "|" + V261ValueLocation(a.Composite5, close) + "|" + V261ValueLocation(a.Composite20, close);
            a.MacroProfileTag = "Q:" + (a.QuarterDecisionEligible ? V261ValueLocation(a.QuarterProfile, close) : "EXCLUDED") + "|YTD:" + (a.YtdDecisionEligible ? V261ValueLocation(a.YtdProfile, close) : "EXCLUDED") + "|PY:" + (a.PriorYearDecisionEligible ? V261ValueLocation(a.PriorYearProfile, close) : "EXCLUDED");
            double vote = 0.0, weightSum = 0.0;
            // Each Ready profile votes with its weight. The vote is +1 for a close above value and
            // −1 below; inside value it is ±0.5 on the POC's side, or 0 at the POC itself.
            Action<V261ProfileSummary, double> bias = delegate(V261ProfileSummary p, double w)
            {
                if (p == null || !p.Ready) return;
                string loc = V261ValueLocation(p, close);
                vote += w * (loc == "ABOVE_VALUE" ? 1.0 : (loc == "BELOW_VALUE" ? -1.0 : (close > TickIndexToPrice(p.PocTick) ? 0.5 : (close < TickIndexToPrice(p.PocTick) ? -0.5 : 0.0))));
                weightSum += w;
            };
            // Profiles that are not Ready add neither vote nor weight, so the score is relative to
            // the profiles actually available.
            bias(a.Rolling60, 1.0); bias(a.Rolling240, 1.5); bias(a.DayProfile, 1.5); bias(a.Composite5, 2.0); bias(a.Composite20, 2.0);
            if (a.QuarterDecisionEligible) bias(a.QuarterProfile, 2.5);
            if (a.YtdDecisionEligible) bias(a.YtdProfile, 2.5);
            if (a.PriorYearDecisionEligible) bias(a.PriorYearProfile, 2.0);
            // The score is the net vote as a share of the available weight. Example: R60 above
            // value (+1·1.0), R240 inside value above POC (+0.5·1.5) and Day below value (−1·1.5)
            // give 0.25 / 4.0 → 6.25.
            a.StructuralBiasScore = weightSum <= 0 ? 0.0 : Math.Abs(vote) / weightSum * 100.0;
            // Only a score of 30 or more sets a side, so the 6.25 example stays STRUCT_NEUTRAL.
            a.StructuralBiasSide = a.StructuralBiasScore >= 30.0 ? Math.Sign(vote) : 0;
            a.StructuralBiasTag = a.StructuralBiasSide > 0 ? "STRUCT_LONG" : (a.StructuralBiasSide < 0 ? "STRUCT_SHORT" : "STRUCT_NEUTRAL");
            a.RotationLifecycleState = v262RotationLifecycleState;
            a.RotationLifecycleSide = v259RotationFailureSide;
            // Age is the number of bars since the rotation confirm bar, or 0 when no confirm bar
            // is set (a negative value).
            a.RotationLifecycleAgeBars = v262RotationConfirmBar < 0 ? 0 : Math.Max(0, snap.BarIndex - v262RotationConfirmBar);

            // 6. Level clusters and the path on each side.
            List<V261LevelCluster> clusters = V261BuildClusters(V261CollectLevelCandidates(snap, a), close);
            if (clusters.Count > 0)
            {
                // clusters[0] is taken as dominant and cloned, so the snapshot keeps its own copy.
                a.DominantCluster = V263CloneCluster(clusters[0]);
                double pct = a.DominantCluster.Percentile;
                // The tag combines the role, the families and a percentile band: P90, P75, P50 or
                // PLOW.
                a.DominantClusterTag = a.DominantCluster.Role + "|" + a.DominantCluster.Families + "|" + (pct >= 90.0 ? "P90" : (pct >= 75.0 ? "P75" : (pct >= 50.0 ? "P50" : "PLOW")));
                v261ClusterRows++;
            }
            List<V263ProfileParticipationRun> runs = V263BuildParticipationRuns(snap, session);
            // Path is resolved separately for long (+1) and short (−1) from the tick of the close.
            V261ResolvePath(a, clusters, runs, PriceToTickIndex(close), 1);
            V261ResolvePath(a, clusters, runs, PriceToTickIndex(close), -1);

            // 7. Acceptance of the dominant level.
            if (a.DominantCluster != null)
            {
                // Acceptance memory is keyed by the dominant level's tick and persists across
                // bars, but it changes only on bars where that level is the dominant one.
                int tick = PriceToTickIndex(a.DominantCluster.Price);
                string key = "LVL|" + tick.ToString();
                V261AcceptanceMemory m;
                if (!v261AcceptanceByKey.TryGetValue(key, out m)) { m = new V261AcceptanceMemory(); v261AcceptanceByKey[key] = m; }
                double level = TickIndexToPrice(tick);
                // A touch means the bar's range comes within one tick of the level.
                bool touch = snap.Low <= level + TickSize && snap.High >= level - TickSize;
                // An episode is counted only on a transition from not touching to touching.
                if (touch && !m.InTouch) m.TouchEpisodes++;
                m.InTouch = touch;
                // A close counts above or below only when it is more than one tick away from the
                // level.
                int closeSide = close > level + TickSize ? 1 : (close < level - TickSize ? -1 : 0);
                double volume = V259BarVolume(snap);
                if (closeSide > 0) { m.ClosesAbove++; m.VolumeAbove += volume; m.DeltaAbove += snap.Delta; }
                else if (closeSide < 0) { m.ClosesBelow++; m.VolumeBelow += volume; m.DeltaBelow += snap.Delta; }
                // A failed reclaim is a bar that trades through the level from the side of the
                // last recorded close and then closes back on that same side.
                if ((m.LastCloseSide < 0 && snap.High > level && closeSide < 0) || (m.LastCloseSide > 0 && snap.Low < level && closeSide > 0)) m.FailedReclaims++;
                // Closes within a tick of the level leave LastCloseSide unchanged, so a failed
                // reclaim can span neutral bars.
                if (closeSide != 0) m.LastCloseSide = closeSide;
                // Excursions in ticks start from 0 and only grow, so they never go negative.
                m.MaxAboveTicks = Math.Max(m.MaxAboveTicks, (snap.High - level) / TickSize);
                m.MaxBelowTicks = Math.Max(m.MaxBelowTicks, (level - snap.Low) / TickSize);
                a.AcceptanceKey = key;
                // The first matching state wins. Example: 4 closes above and 2 below give 4 ≥ 3
                // and 4 ≥ 2·2, so the state is ACCEPTED_ABOVE.
                a.AcceptanceState = m.ClosesAbove >= 3 && m.ClosesAbove >= 2 * m.ClosesBelow ? "ACCEPTED_ABOVE"
                    : (m.ClosesBelow >= 3 && m.ClosesBelow >= 2 * m.ClosesAbove ? "ACCEPTED_BELOW"
                    : (m.FailedReclaims >= 2 ? "REJECTED_RECLAIM" : (m.TouchEpisodes > 0 ? "TESTING" : "UNTESTED")));
                a.AcceptanceTouchEpisodes = m.TouchEpisodes; a.AcceptanceClosesAbove = m.ClosesAbove; a.AcceptanceClosesBelow = m.ClosesBelow;
                a.AcceptanceVolumeAbove = m.VolumeAbove; a.AcceptanceVolumeBelow = m.VolumeBelow; a.AcceptanceDeltaAbove = m.DeltaAbove; a.AcceptanceDeltaBelow = m.DeltaBelow;
                a.AcceptanceFailedReclaims = m.FailedReclaims; a.AcceptanceMaxAboveTicks = m.MaxAboveTicks; a.AcceptanceMaxBelowTicks = m.MaxBelowTicks;
                v261AcceptanceRows++;
            }
            // The snapshot is attached to the bar even when there are no clusters; in that case
            // DominantCluster stays null and acceptance keeps its defaults.
            snap.V261AuctionMemoryContext = a;
        }

        /// <summary>
        /// Adds the archived day nodes tick by tick into a new map, leaving the archive unchanged.
        /// </summary>
        private Dictionary<int, double> V261SumNodes(IEnumerable<V261ArchivedProfile> days)
        {
            Dictionary<int, double> sum = new Dictionary<int, double>();
            foreach (V261ArchivedProfile d in days)
                foreach (KeyValuePair<int, double> kv in d.Nodes) { double o; sum.TryGetValue(kv.Key, out o); sum[kv.Key] = o + kv.Value; }
            return sum;
        }

        // Path ahead on one side: nearest opposing cluster (clear path), strong clusters within 60 ticks (obstacles),
        // and the low-participation corridor that starts next to price.
        private void V261ResolvePath(V261AuctionMemorySnapshot a, List<V261LevelCluster> clusters, List<V263ProfileParticipationRun> runs, int center, int side)
        {
            // side·DistanceTicks is treated as the distance in the trade direction. Clusters
            // within 2 ticks of price, or behind it, are ignored.
            List<V261LevelCluster> ahead = clusters.Where(c => side * c.DistanceTicks > 2.0).ToList();
            // The clear path is the distance to the nearest cluster ahead, or NaN when there is
            // none.
            double clear = ahead.Count == 0 ? double.NaN : ahead.Min(c => side * c.DistanceTicks);
            // Obstacles are clusters ahead within 60 ticks that have an Authority of at least 50.
            List<V261LevelCluster> obstacles = ahead.Where(c => side * c.DistanceTicks <= 60.0 && c.Authority >= 50.0).ToList();
            double corridor = 0.0; string state = "CORRIDOR_UNKNOWN";
            // The corridor is read from the run that contains the first tick beyond price on this
            // side. When no run contains it, the state stays CORRIDOR_UNKNOWN with no length.
            V263ProfileParticipationRun run = runs.FirstOrDefault(r => center + side >= r.StartTick && center + side <= r.EndTick);
            if (run != null)
            {
                // For a LOW run, the corridor length is the distance from price to the run's far
                // end. Example: long side, centre 1000 and a LOW run 1001..1010 give 10 ticks, so
                // the state is LVN_CORRIDOR.
                if (run.State == "LOW") { corridor = side > 0 ? run.EndTick - center : center - run.StartTick; state = corridor >= 4 ? "LVN_CORRIDOR" : "THIN_LVN"; }
                else state = run.State == "HIGH" ? "HVN_BLOCK" : (run.State == "UNKNOWN" ? "CORRIDOR_UNKNOWN" : "NORMAL_PARTICIPATION");
            }
            // The first matching test wins. CLEAR needs no obstacles and no cluster within 30
            // ticks, BLOCKED means a cluster within 12 ticks, and otherwise a corridor of 8 or
            // more gives LVN_RUNWAY, else CONTESTED. Example: an obstacle at 20 ticks with a
            // 10-tick corridor gives LVN_RUNWAY.
            string path = obstacles.Count == 0 && (double.IsNaN(clear) || clear >= 30.0) ? "CLEAR" : (!double.IsNaN(clear) && clear < 12.0 ? "BLOCKED" : (corridor >= 8.0 ? "LVN_RUNWAY" : "CONTESTED"));
            if (side > 0)
            {
                a.LongClearPathTicks = clear; a.LongObstacleCount = obstacles.Count; a.LongObstacleStrength = obstacles.Sum(c => c.Authority);
                a.LongLowVolumeCorridorTicks = corridor; a.LongCorridorState = state; a.LongPathTag = "LONG_" + path + "|" + state;
            }
            else
            {
                a.ShortClearPathTicks = clear; a.ShortObstacleCount = obstacles.Count; a.ShortObstacleStrength = obstacles.Sum(c => c.Authority);
                a.ShortLowVolumeCorridorTicks = corridor; a.ShortCorridorState = state; a.ShortPathTag = "SHORT_" + path + "|" + state;
            }
        }
        #endregion

        #region V263 entry path
        // Path diagnostics of an entry, from the auction memory of the last bar closed before the entry bar.
        private V263EntryPathDiagnostics V263EntryPathForBar(int entryBar, double entryPrice, int side, int candidateBar, int targetTicks, string family, string model)
        {
            // The archetype is set before the early returns, so every result carries it.
            V263EntryPathDiagnostics d = new V263EntryPathDiagnostics();
            d.PathArchetype = V266PathArchetype(family, model);
            // Only the bar before the entry is read, so the diagnostics use nothing formed on the
            // entry bar itself.
            BarOfSnapshot ctx = V301GetSnapshot(entryBar - 1);
            BarOfSnapshot cand = V301GetSnapshot(candidateBar);
            V261AuctionMemorySnapshot m = ctx == null ? null : ctx.V261AuctionMemoryContext;
            if (side == 0 || TickSize <= 0 || double.IsNaN(entryPrice)) return d;
            // Signed ticks already travelled in the trade direction from the candidate bar's close
            // to the entry price.
            if (cand != null) d.MoveConsumedBeforeEntryTicks = side * (entryPrice - cand.Close) / TickSize;
            if (m == null) { d.CorridorTargetRelation = "CONTEXT_NA"; return d; }
            V261LevelCluster c = m.DominantCluster;
            // The distance from entry to the dominant cluster is positive when the cluster lies
            // ahead in the trade direction.
            double clusterTicks = c == null || double.IsNaN(c.Price) ? double.NaN : side * (c.Price - entryPrice) / TickSize;
            d.ClusterRoleForSide = double.IsNaN(clusterTicks) ? "NO_CLUSTER" : (clusterTicks > 2.0 ? "OPPOSING_AHEAD" : (clusterTicks < -2.0 ? "SUPPORT_BEHIND" : "AT_ENTRY"));
            // Extension is measured from a cluster at least 2 ticks behind the entry when there is
            // one, otherwise from the move already consumed, floored at 0.
            d.EntryExtensionTicks = !double.IsNaN(clusterTicks) && clusterTicks < -2.0 ? -clusterTicks : Math.Max(0.0, d.MoveConsumedBeforeEntryTicks);
            // 30 ticks of extension map to a full risk score of 100; for example 12 ticks give 40.
            d.EntryExtensionRiskScore = V260Clamp(d.EntryExtensionTicks / 30.0 * 100.0, 0.0, 100.0);
            d.CorridorDestinationTicks = side > 0 ? m.LongClearPathTicks : m.ShortClearPathTicks;
            d.TargetObstacleStrength = side > 0 ? m.LongObstacleStrength : m.ShortObstacleStrength;
            double corridor = side > 0 ? m.LongLowVolumeCorridorTicks : m.ShortLowVolumeCorridorTicks;
            // The target lies inside the corridor when the nearest cluster ahead is at least
            // targetTicks away.
            d.CorridorTargetRelation = double.IsNaN(d.CorridorDestinationTicks) ? "NO_OBSTACLE_KNOWN" : (d.CorridorDestinationTicks >= targetTicks ? "TARGET_INSIDE_CORRIDOR" : "OBSTACLE_BEFORE_TARGET");
            bool opposingInReach = !double.IsNaN(clusterTicks) && clusterTicks > 2.0 && clusterTicks < targetTicks;
            d.HardOpposingEdgeStrength = opposingInReach ? c.Authority : 0.0;
            // Magnet strength is the cluster's authority scaled by how much of the way to it the
            // low-volume corridor covers, capped at 1.
            d.DestinationMagnetStrength = !double.IsNaN(clusterTicks) && clusterTicks > 2.0 && corridor > 0.0 ? c.Authority * Math.Min(1.0, corridor / clusterTicks) : 0.0;
            // Runway is the share of the target that is clear, capped at 1; with no cluster ahead
            // it counts as fully clear.
            double runway = double.IsNaN(d.CorridorDestinationTicks) ? 1.0 : Math.Min(1.0, d.CorridorDestinationTicks / Math.Max(1, targetTicks));
            // Example: full runway (60), no magnet, no corridor, no opposing edge, an extension
            // risk of 40 (−10) and no obstacles, plus the base of 20, give a score of 70.
            d.PathOpportunityScore = V260Clamp(60.0 * runway + 0.25 * d.DestinationMagnetStrength + Math.Min(15.0, corridor) - 0.3 * d.HardOpposingEdgeStrength - 0.25 * d.EntryExtensionRiskScore - Math.Min(20.0, 0.1 * d.TargetObstacleStrength) + 20.0, 0.0, 100.0);
            return d;
        }

        // The path state on the trade's side, from the auction memory of the last bar closed before entry.
        private void V263AssignTradeEntryPath(V301LiveSignalRecord r)
        {
            // Like V263EntryPathForBar, this reads the auction memory of the bar before entry and
            // copies the fields of the trade's side onto the record.
            if (r == null) return;
            BarOfSnapshot ctx = V301GetSnapshot(r.EntryBar - 1);
            V261AuctionMemorySnapshot m = ctx == null ? null : ctx.V261AuctionMemoryContext;
            // Without a snapshot or with side 0, the record is marked not ready and only the two
            // tags are set to NA; the numeric path fields are left unchanged.
            r.V263EntryPathReady = m != null && r.Side != 0;
            if (!r.V263EntryPathReady) { r.V263EntryPathTag = "PATH_NA"; r.V263EntryCorridorState = "CORRIDOR_NA"; return; }
            bool isLong = r.Side > 0;
            r.V263EntryPathTag = isLong ? m.LongPathTag : m.ShortPathTag;
            r.V263EntryClearPathTicks = isLong ? m.LongClearPathTicks : m.ShortClearPathTicks;
            r.V263EntryObstacleCount = isLong ? m.LongObstacleCount : m.ShortObstacleCount;
            r.V263EntryObstacleStrength = isLong ? m.LongObstacleStrength : m.ShortObstacleStrength;
            r.V263EntryCorridorTicks = isLong ? m.LongLowVolumeCorridorTicks : m.ShortLowVolumeCorridorTicks;
            r.V263EntryCorridorState = isLong ? m.LongCorridorState : m.ShortCorridorState;
        }
        #endregion
    }
}
