/*
 * Runs a discovery, validation and final out-of-sample test over setup signatures.
 * V268ResolveSegments cuts the research calendar into five spans with calendar embargoes between
 * them and caches the result until V268Reset clears it. V268Write500DayMaster then reads the
 * per-signature outcomes in v268SignatureStats and ranks positive and negative hypotheses on
 * discovery-segment daily means only. It keeps a capped shortlist and checks the chosen ones
 * against validation and final-OOS figures. Segment-map, shortlist, final-catalog, veto-catalog
 * and audit rows are written through V225WriteRow. An invalid configuration does not stop the run;
 * it only relabels passing results as blocked.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V268 500-day discovery / validation / final OOS master
        // Outcomes of one setup signature, per segment (0 discovery, 1 validation, 2 final OOS).
        private sealed class V268SignatureStat
        {
            public string Key = "NONE", Family = "NONE", EntryModel = "NONE", Side = "NONE", Signature = "NONE";
            /// <summary>
            /// Each array has one slot per segment: 0 discovery, 1 validation, 2 final OOS.
            /// </summary>
            public readonly int[] N = new int[3];
            public readonly int[] TP = new int[3];
            public readonly double[] SumR = new double[3];
            public readonly double[] SumStress = new double[3];
            /// <summary>
            /// Per-segment maps keyed by a day string; V266DailyMeans turns the count and net-R
            /// maps into one mean per day.
            /// </summary>
            public readonly Dictionary<string, int>[] DayN = { new Dictionary<string, int>(StringComparer.Ordinal), new Dictionary<string, int>(StringComparer.Ordinal), new Dictionary<string, int>(StringComparer.Ordinal) };
            public readonly Dictionary<string, double>[] DayNetR = { new Dictionary<string, double>(StringComparer.Ordinal), new Dictionary<string, double>(StringComparer.Ordinal), new Dictionary<string, double>(StringComparer.Ordinal) };
        }

        // Stable 64-bit FNV-1a hash of the UTF-8 text.
        private static ulong V268Hash64(string text)
        {
            // The FNV-1a 64-bit offset basis; a null or empty string hashes to this value
            // unchanged.
            ulong h = 14695981039346656037UL;
            // Each byte is XORed in and then multiplied by the FNV prime; unchecked lets the
            // product wrap modulo 2^64 instead of throwing.
            foreach (byte b in Encoding.UTF8.GetBytes(text ?? "")) { h ^= b; h = unchecked(h * 1099511628211UL); }
            return h;
        }

        /// <summary>
        /// Clears v268SegmentsResolved along with the stats and counters, so the next
        /// V268ResolveSegments call recomputes the spans.
        /// </summary>
        private void V268Reset()
        {
            v268SignatureStats.Clear(); v268ObservedCandidateModelHashes.Clear();
            v268SegmentMapRows = 0; v268HypothesisAuditRows = 0; v268DiscoveryShortlistRows = 0; v268FinalCatalogRows = 0; v268VetoCatalogRows = 0;
            v268ObservedModelOutcomes = 0; v268DataWarnings = 0; v268DataBlocks = 0; v268PositiveSelected = 0; v268ValidationPassed = 0;
            v268FinalOosPassed = 0; v268ElitePassed = 0; v268NegativeSelected = 0; v268VetoOosConfirmed = 0;
            v268SegmentsResolved = false; v268TotalCalendarDays = 0; v268DiscoveryDays = 0; v268ValidationDays = 0; v268OosDays = 0;
            v268DiscoveryStart = v268DiscoveryEnd = v268Embargo1Start = v268Embargo1End = v268ValidationStart = v268ValidationEnd = DateTime.MinValue;
            v268Embargo2Start = v268Embargo2End = v268OosStart = v268OosEnd = DateTime.MinValue;
        }

        // Splits the research window into discovery (60%), embargo, validation (20%), embargo, final OOS (rest),
        // embargoes of V268EmbargoCalendarDays calendar days.
        private void V268ResolveSegments()
        {
            // Once resolved, the spans are not recomputed until V268Reset.
            if (v268SegmentsResolved) return;
            V250ResolveResearchWindow();
            DateTime start = v250ResearchWindowStart, end = v250ResearchWindowEnd;
            // An open-ended window falls back to the earliest and latest observed trading days.
            if ((start == DateTime.MinValue || end == DateTime.MaxValue) && v250ResearchTradingDays.Count > 0) { start = v250ResearchTradingDays.Min(); end = v250ResearchTradingDays.Max(); }
            // Returning here leaves v268SegmentsResolved false, so a later call tries again.
            if (start == DateTime.MinValue || end == DateTime.MaxValue || end < start) return;
            start = start.Date; end = end.Date;
            // Both ends count: a window from the 1st to the 10th of a month is 10 days.
            v268TotalCalendarDays = (int)(end - start).TotalDays + 1;
            int usable = v268TotalCalendarDays - 2 * V268EmbargoCalendarDays;
            if (usable < 3) return;
            // The casts truncate, and the leftover goes to OOS. For example, 500 calendar days
            // with 10-day embargoes leave 480 usable days: discovery 288, validation 96, OOS 96.
            // With 481 usable days, OOS gets 97.
            v268DiscoveryDays = (int)(usable * 0.6); v268ValidationDays = (int)(usable * 0.2); v268OosDays = usable - v268DiscoveryDays - v268ValidationDays;
            // Each span starts the day after the previous one ends, and AddDays(n - 1) makes an
            // n-day span include both ends.
            v268DiscoveryStart = start; v268DiscoveryEnd = start.AddDays(v268DiscoveryDays - 1);
            v268Embargo1Start = v268DiscoveryEnd.AddDays(1); v268Embargo1End = v268Embargo1Start.AddDays(V268EmbargoCalendarDays - 1);
            v268ValidationStart = v268Embargo1End.AddDays(1); v268ValidationEnd = v268ValidationStart.AddDays(v268ValidationDays - 1);
            v268Embargo2Start = v268ValidationEnd.AddDays(1); v268Embargo2End = v268Embargo2Start.AddDays(V268EmbargoCalendarDays - 1);
            // The OOS span ends at the window end, so it holds exactly the remaining days.
            v268OosStart = v268Embargo2End.AddDays(1); v268OosEnd = end;
            v268SegmentsResolved = true;
        }

        private bool V268ConfigurationValid()
        {
            V268ResolveSegments();
            // Beyond resolved spans, a valid run needs at least 480 calendar days, non-empty
            // segments and positive selection and bootstrap limits.
            return v268SegmentsResolved && v268TotalCalendarDays >= 480 && v268DiscoveryDays > 0 && v268ValidationDays > 0 && v268OosDays > 0
                && V268MaxPositiveHypotheses > 0 && V268MaxNegativeVetos > 0 && V268MaxPerFamilyModelSide > 0 && V268BootstrapIterations > 0;
        }

        /// <summary>
        /// The header lists fix the column order, which must match the row lists built in
        /// V268Write500DayMaster and V268WriteShortlist.
        /// </summary>
        private List<string> V268SegmentHeader()
        { return new List<string> { "SchemaVersion","RunId","Segment","Start","End","CalendarDays","TradingDaysObserved","Role","Policy" }; }

        private List<string> V268AuditHeader()
        {
            return new List<string> { "SchemaVersion","RunId","SignatureKey","Family","EntryModel","Side","Signature",
                "DiscoveryN","DiscoveryTP","DiscoveryMeanR","DiscoveryDays","DiscoveryPValue","DiscoveryNegativePValue",
                "ValidationN","ValidationTP","ValidationMeanR","ValidationDays","OosN","OosTP","OosMeanR","OosStressMeanR","OosDays","OosBootstrapP05","Decision","Policy" };
        }

        private List<string> V268ShortlistHeader()
        { return new List<string> { "SchemaVersion","RunId","Rank","Direction","SignatureKey","Family","EntryModel","Side","Signature","DiscoveryN","DiscoveryMeanR","DiscoveryPValue","DiscoveryQValueBY","Policy" }; }

        private List<string> V268CatalogHeader()
        {
            return new List<string> { "SchemaVersion","RunId","SignatureKey","Family","EntryModel","Side","Signature","DiscoveryN","DiscoveryMeanR","ValidationN","ValidationMeanR",
                "OosN","OosMeanR","OosStressMeanR","OosWinRatePct","OosBootstrapP05","Tier","Policy" };
        }

        private List<string> V268VetoHeader()
        {
            return new List<string> { "SchemaVersion","RunId","SignatureKey","Family","EntryModel","Side","Signature","DiscoveryN","DiscoveryMeanR","DiscoveryNegativePValue",
                "ValidationN","ValidationMeanR","OosN","OosMeanR","OosConfirmed","Policy" };
        }

        /// <summary>
        /// Mean R per trade in a segment, 0 when it has no trades.
        /// </summary>
        private double V268Mean(V268SignatureStat s, int seg) { return s.N[seg] == 0 ? 0.0 : s.SumR[seg] / s.N[seg]; }

        private void V268Write500DayMaster()
        {
            // Validity is computed once and only affects the decision text and the catalog tier;
            // selection and writing go ahead either way.
            bool valid = V268ConfigurationValid();
            if (!v268SegmentsResolved) v268DataWarnings++;
            if (!valid) v268DataBlocks++;
            const string policy = "DISCOVERY_SELECTS|VALIDATION_CONFIRMS|FINAL_OOS_UNTOUCHED|CALENDAR_EMBARGO|NO_AUTO_PROMOTION";
            // The segment map is written only when the spans exist.
            if (v268SegmentMapWriter != null && v268SegmentsResolved)
            {
                string[] names = { "DISCOVERY", "EMBARGO_1", "VALIDATION", "EMBARGO_2", "FINAL_OOS" };
                DateTime[] starts = { v268DiscoveryStart, v268Embargo1Start, v268ValidationStart, v268Embargo2Start, v268OosStart };
                DateTime[] ends = { v268DiscoveryEnd, v268Embargo1End, v268ValidationEnd, v268Embargo2End, v268OosEnd };
                for (int i = 0; i < names.Length; i++)
                {
                    // Counts observed trading days whose date lies inside the span, both ends
                    // included.
                    int observed = v250ResearchTradingDays.Count(d => d.Date >= starts[i] && d.Date <= ends[i]);
                    // Odd indices are the two embargoes, so they are marked EXCLUDED and the other
                    // three EVALUATED.
                    V225WriteRow(v268SegmentMapWriter, new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, names[i], V225D(starts[i]), V225D(ends[i]),
                        V225I((int)(ends[i] - starts[i]).TotalDays + 1), V225I(observed), i % 2 == 1 ? "EXCLUDED" : "EVALUATED", policy }, v268SegmentMapHeaderCount, "V268_SEGMENT_MAP");
                    v268SegmentMapRows++;
                }
            }
            // Null entries are dropped, and the ordinal sort on Key makes the output order
            // repeatable.
            List<V268SignatureStat> stats = v268SignatureStats.Values.Where(x => x != null).OrderBy(x => x.Key, StringComparer.Ordinal).ToList();
            Dictionary<string, double> pPos = new Dictionary<string, double>(StringComparer.Ordinal), pNeg = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (V268SignatureStat s in stats)
            {
                // The p-values use only the discovery segment, with one mean per day as the
                // sample, so validation and OOS never influence selection.
                List<double> days = V266DailyMeans(s.DayN[0], s.DayNetR[0]).Values.ToList();
                pPos[s.Key] = V266OneSidedMeanP(days); pNeg[s.Key] = V266OneSidedNegativeMeanP(days);
            }
            // A positive candidate needs at least 30 discovery trades, a positive mean and p ≤
            // 0.05; ties on p go to the larger mean.
            List<V268SignatureStat> positives = stats.Where(s => s.N[0] >= 30 && V268Mean(s, 0) > 0 && pPos[s.Key] <= 0.05).OrderBy(s => pPos[s.Key]).ThenByDescending(s => V268Mean(s, 0)).ToList();
            // Negatives mirror this, with ties going to the more negative mean.
            List<V268SignatureStat> negatives = stats.Where(s => s.N[0] >= 30 && V268Mean(s, 0) < 0 && pNeg[s.Key] <= 0.05).OrderBy(s => pNeg[s.Key]).ThenBy(s => V268Mean(s, 0)).ToList();
            // Q-values are computed over the full sorted candidate lists, so qPos[i] and qNeg[i]
            // belong to the i-th candidate, not the i-th selected one.
            double[] qPos = V266ByQValues(positives.Select(s => pPos[s.Key]).ToList()), qNeg = V266ByQValues(negatives.Select(s => pNeg[s.Key]).ToList());
            HashSet<string> selectedPos = new HashSet<string>(StringComparer.Ordinal), selectedNeg = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<string, int> perGroup = new Dictionary<string, int>(StringComparer.Ordinal);
            // Scanning stops at the positive cap, but a group over its own cap is only skipped, so
            // lower-ranked signatures from other groups can still fill the list. For example, with
            // a per-group cap of 2 and the top three in one group, the third is passed over.
            for (int i = 0; i < positives.Count && selectedPos.Count < V268MaxPositiveHypotheses; i++)
            {
                V268SignatureStat s = positives[i]; string g = s.Family + "|" + s.EntryModel + "|" + s.Side; int c; perGroup.TryGetValue(g, out c);
                if (c >= V268MaxPerFamilyModelSide) continue;
                perGroup[g] = c + 1; selectedPos.Add(s.Key); v268PositiveSelected++;
                // The rank is the count after adding, so it starts at 1.
                V268WriteShortlist(selectedPos.Count, "POSITIVE", s, pPos[s.Key], qPos[i]);
            }
            // Negative vetoes have no per-group cap, only the total cap.
            for (int i = 0; i < negatives.Count && selectedNeg.Count < V268MaxNegativeVetos; i++)
            {
                V268SignatureStat s = negatives[i]; selectedNeg.Add(s.Key); v268NegativeSelected++;
                V268WriteShortlist(selectedNeg.Count, "NEGATIVE_VETO", s, pNeg[s.Key], qNeg[i]);
            }
            // Every signature is scored on OOS and gets an audit row, selected or not.
            foreach (V268SignatureStat s in stats)
            {
                List<double> oosDays = V266DailyMeans(s.DayN[2], s.DayNetR[2]).Values.ToList();
                V266BootstrapResult bs = V266BootstrapDailyMean(oosDays, "V268|" + s.Key);
                // Mean stress R per OOS trade, 0 with no OOS trades.
                double oosStress = s.N[2] == 0 ? 0.0 : s.SumStress[2] / s.N[2];
                string decision = "NOT_SELECTED";
                if (selectedPos.Contains(s.Key))
                {
                    bool validation = s.N[1] >= 10 && V268Mean(s, 1) > 0;
                    // OOS can pass only after validation. It needs at least 10 OOS trades, a
                    // positive mean, a positive stress mean and a positive bootstrap 5th
                    // percentile.
                    bool oos = validation && s.N[2] >= 10 && V268Mean(s, 2) > 0 && oosStress > 0 && bs.P05 > 0;
                    // Elite needs an OOS TP rate of at least 60%: 12 TP in 20 trades qualify, 11
                    // do not. N[2] is at least 10 here, so the division never hits zero.
                    bool elite = oos && s.TP[2] * 100.0 / s.N[2] >= 60.0;
                    if (validation) v268ValidationPassed++;
                    if (oos) v268FinalOosPassed++;
                    if (elite) v268ElitePassed++;
                    // Checks run in order (validation, OOS, configuration, then elite), so a
                    // blocked configuration is reported only for results that pass OOS.
                    decision = !validation ? "DISCOVERY_ONLY_VALIDATION_FAIL" : (!oos ? "VALIDATED_OOS_FAIL" : (!valid ? "OOS_PASS_CONFIGURATION_BLOCKED" : (elite ? "FINAL_OOS_ELITE" : "FINAL_OOS_PASS")));
                    // A passing result is written to the catalog even under an invalid
                    // configuration, with tier CONFIGURATION_BLOCKED instead of PASS or ELITE.
                    if (oos && v268FinalCatalogWriter != null)
                    {
                        V225WriteRow(v268FinalCatalogWriter, new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, s.Key, s.Family, s.EntryModel, s.Side, s.Signature,
                            V225I(s.N[0]), V225F(V268Mean(s, 0)), V225I(s.N[1]), V225F(V268Mean(s, 1)), V225I(s.N[2]), V225F(V268Mean(s, 2)), V225F(oosStress),
                            V225F(s.TP[2] * 100.0 / s.N[2]), V225F(bs.P05), valid ? (elite ? "ELITE" : "PASS") : "CONFIGURATION_BLOCKED", policy }, v268FinalCatalogHeaderCount, "V268_FINAL_CATALOG");
                        v268FinalCatalogRows++;
                    }
                }
                else if (selectedNeg.Contains(s.Key))
                {
                    // A veto is confirmed by OOS alone, with at least 10 OOS trades and a negative
                    // mean; validation is reported but not required.
                    bool confirmed = s.N[2] >= 10 && V268Mean(s, 2) < 0;
                    if (confirmed) v268VetoOosConfirmed++;
                    decision = confirmed ? "VETO_OOS_CONFIRMED" : "VETO_OOS_NOT_CONFIRMED";
                    // Every selected veto gets a catalog row, confirmed or not.
                    if (v268VetoCatalogWriter != null)
                    {
                        V225WriteRow(v268VetoCatalogWriter, new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, s.Key, s.Family, s.EntryModel, s.Side, s.Signature,
                            V225I(s.N[0]), V225F(V268Mean(s, 0)), V225F(pNeg[s.Key]), V225I(s.N[1]), V225F(V268Mean(s, 1)), V225I(s.N[2]), V225F(V268Mean(s, 2)), V225B(confirmed), policy },
                            v268VetoCatalogHeaderCount, "V268_VETO_CATALOG");
                        v268VetoCatalogRows++;
                    }
                }
                if (v268HypothesisAuditWriter != null)
                {
                    V225WriteRow(v268HypothesisAuditWriter, new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, s.Key, s.Family, s.EntryModel, s.Side, s.Signature,
                        V225I(s.N[0]), V225I(s.TP[0]), V225F(V268Mean(s, 0)), V225I(s.DayN[0].Count), V225F(pPos[s.Key]), V225F(pNeg[s.Key]),
                        V225I(s.N[1]), V225I(s.TP[1]), V225F(V268Mean(s, 1)), V225I(s.DayN[1].Count), V225I(s.N[2]), V225I(s.TP[2]), V225F(V268Mean(s, 2)), V225F(oosStress),
                        V225I(s.DayN[2].Count), V225F(bs.P05), decision, policy }, v268HypothesisAuditHeaderCount, "V268_HYPOTHESIS_AUDIT");
                    v268HypothesisAuditRows++;
                }
            }
        }

        private void V268WriteShortlist(int rank, string direction, V268SignatureStat s, double p, double q)
        {
            // Without a shortlist writer nothing is written and the row count stays unchanged.
            if (v268DiscoveryShortlistWriter == null) return;
            V225WriteRow(v268DiscoveryShortlistWriter, new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, V225I(rank), direction, s.Key, s.Family, s.EntryModel, s.Side, s.Signature,
                V225I(s.N[0]), V225F(V268Mean(s, 0)), V225F(p), V225F(q), "DISCOVERY_SEGMENT_ONLY|DAY_CLUSTER_T_TEST|BY_Q" }, v268DiscoveryShortlistHeaderCount, "V268_DISCOVERY_SHORTLIST");
            v268DiscoveryShortlistRows++;
        }
        #endregion
    }
}
