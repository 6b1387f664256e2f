/*
 * Builds discovery statistics from finalized research candidates. V255ObserveDiscovery takes each
 * triggered entry model and turns the candidate into buckets: session, regime, edge, touch, HTF
 * trend, aligned events, quality and score. It adds the model's realistic net R to one baseline
 * cell and to one cell per context dimension, creating cells in v255DiscoveryStats on first use.
 * V255AddOutcome does the accumulation. This code does not set the significance, validation and
 * promotion fields of V255DiscoveryStat, which keep their neutral defaults.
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
        /// <summary>
        /// One cell of the discovery table. Dimension fields that are not part of the cell's key
        /// read ALL; NONE is only the default before a cell is filled.
        /// </summary>
        private sealed class V255DiscoveryStat
        {
            public string Key = "NONE";
            public string DimensionSet = "NONE";
            public string Family = "NONE";
            public string EntryModel = "NONE";
            public string Side = "NONE";
            public string Session = "NONE";
            public string Regime = "NONE";
            public string EdgeTf = "NONE";
            public string EdgeLevel = "NONE";
            public string EdgeState = "NONE";
            public string Touch = "NONE";
            public string Htf = "NONE";
            public string EventBucket = "NONE";
            public string Quality = "NONE";
            public string ScoreBucket = "NONE";

            /// <summary>
            /// N counts resolved outcomes only. Censored or unresolved ones go to Censored instead,
            /// and Tp + Sl + Time always equals N.
            /// </summary>
            public int N;
            public int Tp;
            public int Sl;
            public int Time;
            public int Censored;
            public double NetR;
            /// <summary>
            /// Sum of squared R. Together with NetR and N it gives the variance of R per outcome.
            /// </summary>
            public double NetRSq;
            /// <summary>
            /// Counts outcomes that had both MFE and MAE. It is the divisor for the excursion
            /// averages and can be below N.
            /// </summary>
            public int ExcursionN;
            public double SumMfe;
            public double SumMae;
            /// <summary>
            /// The halves split outcomes by V266InFirstHalf of the entry time.
            /// </summary>
            public int FirstHalfN;
            public double FirstHalfNetR;
            public int SecondHalfN;
            public double SecondHalfNetR;
            /// <summary>
            /// Per-day and per-month counts and net R, keyed with ordinal comparison and filled by
            /// V267AddDay and V267AddMonth.
            /// </summary>
            public Dictionary<string, int> DayN = new Dictionary<string, int>(StringComparer.Ordinal);
            public Dictionary<string, double> DayNetR = new Dictionary<string, double>(StringComparer.Ordinal);
            public Dictionary<string, int> MonthN = new Dictionary<string, int>(StringComparer.Ordinal);
            public Dictionary<string, double> MonthNetR = new Dictionary<string, double>(StringComparer.Ordinal);

            public string ParentKey = "NONE";
            public string ParentResolution = "NONE";
            public int ParentN;
            public double ParentExpectancy;
            public double IncrementalExpectancy;
            public double SupportRatio;
            /// <summary>
            /// p and q values start at 1, the value that shows no evidence.
            /// </summary>
            public double PValue = 1d;
            public double QValue = 1d;
            public double DayClusterPValue = 1d;
            public double DayClusterQValue = 1d;
            public double HierarchicalDayClusterQValue = 1d;
            public int IndependentDays;
            public double BootstrapPositivePct;
            public double BootstrapP05;
            public double BootstrapP95;
            public int TrainDays;
            public int TestDays;
            public int EmbargoDays;
            public double PurgedTrainExpectancy;
            public double PurgedTestExpectancy;
            public string OosStatus = "NONE";
            public int NestedRank;
            public string DedupStatus = "NONE";
            public double PromotionScore;
            public string AntiContextVerdict = "NONE";
        }

        // HTF15 trend at the candidate's bar relative to its side.
        private string V255HtfBucket(V225ResearchCandidate c)
        {
            V221DecisionAudit a = null;
            // HTF_NA when there is no decision audit for the candidate's bar.
            if (c == null || !v221DecisionAuditByBar.TryGetValue(c.CreatedBar, out a) || a == null) return "HTF_NA";
            if (a.Htf15Side == 0) return "HTF_NEUTRAL";
            // Example: a candidate with side 1 and Htf15Side -1 is HTF_COUNTER. An HTF side of 0
            // is neutral whatever the candidate's side.
            return a.Htf15Side == c.Side ? "HTF_ALIGNED" : "HTF_COUNTER";
        }

        // Number of true events aligned with the candidate's side at its bar.
        private string V255EventBucket(V225ResearchCandidate c)
        {
            V238ResearchFeatureSnapshot f = null;
            if (c == null || !v238FeatureByBar.TryGetValue(c.CreatedBar, out f) || f == null) return "EV_NA";
            int n = V238CountAlignedTrueEvents(f, c.Side);
            // Counts of 0 to 2 give EV_0 to EV_2, and three or more share EV_3PLUS. Invariant
            // culture keeps the digits plain.
            return n >= 3 ? "EV_3PLUS" : "EV_" + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private string V255ScoreBucket(double score)
        {
            if (double.IsNaN(score)) return "S_NA";
            // Lower bounds are inclusive: 59.99 is S50_59 and 90 is S90_PLUS. Negative scores fall
            // in S_LT50.
            if (score < 50.0) return "S_LT50";
            if (score < 60.0) return "S50_59";
            if (score < 70.0) return "S60_69";
            if (score < 80.0) return "S70_79";
            if (score < 90.0) return "S80_89";
            return "S90_PLUS";
        }

        // Adds the realistic net R of every resolved entry model of a finalized candidate to its family/model baseline
        // and to the context subsets (single dimensions; ANTI_ pairs for anti-context search).
        private void V255ObserveDiscovery(V225ResearchCandidate c)
        {
            // Candidates without a side add nothing.
            if (c == null || c.Side == 0) return;
            string side = V292M2SSideBucket(c.Side);
            // Buckets are computed once per candidate and shared by all of its models.
            string htf = V255HtfBucket(c), ev = V255EventBucket(c), quality = V267Quality(c), score = V255ScoreBucket(c.Score), touch = V267Touch(c);
            foreach (V267ModelView m in V267Models(c))
            {
                // Only triggered models count. Untriggered ones add neither outcomes nor censored
                // entries.
                if (m == null || !m.Triggered) continue;
                string cls = V267StatusClass(m.Status);
                double r = V266CandidateOutcomeNetR(c, m.Status, false);
                DateTime t = V267EntryTime(c, m);
                // Each row is a dimension-set name followed by its values. FAMILY_MODEL has no
                // values and is the baseline. There are thirteen rows, so each triggered model
                // reaches thirteen cells.
                string[][] dims = new string[][]
                {
                    new string[] { "FAMILY_MODEL" },
                    new string[] { "SESSION", c.TimePhase }, new string[] { "REGIME", c.AuctionRegime }, new string[] { "EDGE_TF", c.EdgeTf },
                    new string[] { "EDGE_LEVEL", c.EdgeLevel }, new string[] { "EDGE_STATE", c.EdgeState }, new string[] { "TOUCH", touch },
                    new string[] { "HTF", htf }, new string[] { "EVENT", ev }, new string[] { "QUALITY", quality }, new string[] { "SCORE", score },
                    new string[] { "ANTI_SESSION_REGIME", c.TimePhase, c.AuctionRegime }, new string[] { "ANTI_EDGE_LEVEL_STATE", c.EdgeLevel, c.EdgeState }
                };
                foreach (string[] d in dims)
                {
                    // The key is set name, family, model and side, then the values. Example: HTF
                    // with HTF_ALIGNED gives "HTF|family|model|side|HTF_ALIGNED", and the baseline
                    // is "FAMILY_MODEL|family|model|side". A null value joins as empty.
                    string key = d[0] + "|" + c.Family + "|" + m.Model + "|" + side + (d.Length > 1 ? "|" + string.Join("|", d.Skip(1)) : "");
                    V255DiscoveryStat st;
                    if (!v255DiscoveryStats.TryGetValue(key, out st))
                    {
                        // A new cell starts with every dimension at ALL. The switch then sets only
                        // the dimensions in its key, and the ANTI_ rows set two.
                        st = new V255DiscoveryStat { Key = key, DimensionSet = d[0], Family = c.Family, EntryModel = m.Model, Side = side,
                            Session = "ALL", Regime = "ALL", EdgeTf = "ALL", EdgeLevel = "ALL", EdgeState = "ALL", Touch = "ALL", Htf = "ALL", EventBucket = "ALL", Quality = "ALL", ScoreBucket = "ALL" };
                        switch (d[0])
                        {
                            case "SESSION": st.Session = d[1]; break;
                            case "REGIME": st.Regime = d[1]; break;
                            case "EDGE_TF": st.EdgeTf = d[1]; break;
                            case "EDGE_LEVEL": st.EdgeLevel = d[1]; break;
                            case "EDGE_STATE": st.EdgeState = d[1]; break;
                            case "TOUCH": st.Touch = d[1]; break;
                            case "HTF": st.Htf = d[1]; break;
                            case "EVENT": st.EventBucket = d[1]; break;
                            case "QUALITY": st.Quality = d[1]; break;
                            case "SCORE": st.ScoreBucket = d[1]; break;
                            case "ANTI_SESSION_REGIME": st.Session = d[1]; st.Regime = d[2]; break;
                            case "ANTI_EDGE_LEVEL_STATE": st.EdgeLevel = d[1]; st.EdgeState = d[2]; break;
                        }
                        v255DiscoveryStats[key] = st;
                    }
                    // Censored outcomes still reach every cell, where they count only in Censored.
                    V255AddOutcome(st, cls, r, m.Mfe60, m.Mae60, t, c.Censored);
                }
            }
        }

        // One outcome into a discovery stat: counts by exit class, R sums, excursions, halves, days and months.
        private void V255AddOutcome(V255DiscoveryStat st, string exitClass, double r, double mfe, double mae, DateTime t, bool censored)
        {
            // For censored, UNRESOLVED or NaN R, only Censored grows; the outcome adds to no sum,
            // half, day or month.
            if (censored || exitClass == "UNRESOLVED" || double.IsNaN(r)) { st.Censored++; return; }
            st.N++;
            // Any exit class other than TP or SL counts as a time exit.
            if (exitClass == "TP") st.Tp++; else if (exitClass == "SL") st.Sl++; else st.Time++;
            st.NetR += r;
            st.NetRSq += r * r;
            // Excursions need both values. One NaN drops the pair, but the R still counts.
            if (!double.IsNaN(mfe) && !double.IsNaN(mae)) { st.ExcursionN++; st.SumMfe += mfe; st.SumMae += mae; }
            if (V266InFirstHalf(t)) { st.FirstHalfN++; st.FirstHalfNetR += r; }
            else { st.SecondHalfN++; st.SecondHalfNetR += r; }
            V267AddDay(st.DayNetR, st.DayN, t, r);
            V267AddMonth(st.MonthNetR, st.MonthN, t, r);
        }
    }
}
