/*
 * Finds large price moves that had no causal entry, labels each one with an entry-gap class and a
 * suggested entry model, and writes it out as a research CSV row. For each such move it also
 * simulates a "shadow" entry on bars after launch and scores it as TP, SL, TIME or ambiguous.
 * Results are grouped by a key built from gap class, model and context, and collected in the
 * v301EntryGapShadowStats dictionary, whose summary is written sorted by total R. The V304 helpers
 * are case-insensitive tests on a feature frame: data quality, session, edge, regime,
 * higher-timeframe side and DP-event context. V304ObserveCausalFilter counts how often each model
 * and filter pair occurs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V301 No-Entry / Entry-Gap / Shadow Research
        /// <summary>
        /// Runs only for moves V301IsHighValueNoEntryMove accepts. It finds the feature frame,
        /// works out the gap class and suggested model, updates the stats, runs the shadow
        /// simulation and then writes one candidate row.
        /// </summary>
        private void V301WriteNoEntryCandidate(V258MoveEpisode e)
        {
            // When the writer is null this returns before any stats are observed, so the shadow
            // simulation and aggregation are skipped too, not only the row.
            if (!V301IsHighValueNoEntryMove(e) || v301NoEntryCandidateWriter == null) return;
            // Uses the frame at the origin bar when it exists, otherwise the frame at the source
            // bar.
            var x = V258GetFrame(e.OriginBar, e.Side) ?? V258GetFrame(e.SourceBar, e.Side);
            if (x == null) return;
            string gap = V301EntryGapClass(e, x);
            string suggested = V301SuggestedEntryModel(e, x);
            V301ObserveEntryGap(e, x, gap, suggested);
            V301WriteEntryGapShadow(e, x, gap, suggested);
            // The column order must match the header that v301NoEntryCandidateHeaderCount
            // describes, because V225WriteRow is given that count with the row.
            var cols = new List<string> {V225ResearchSchemaVersion,v225ResearchRunId,V225I(e.Id),e.Key,V225D(e.SourceTime),V225I(e.Side),e.MoveObjectiveClass,V225B(e.Hit60),V225B(e.Hit120),V225B(e.Clean30),V225F(e.MfeTicks),V225F(e.MaeTicks),V225I(e.BarsTo60),V225I(e.BarsTo120),V225T(e.OriginTime),V225I(e.OriginBar),V225I(e.LaunchBar),gap,suggested,x.Session,x.Regime,x.EdgeFamily,x.EdgeState,V225B(x.FirstTouch),V225F(x.EdgeDistanceTicks),x.EventDNA,x.V295MicroCauseStack,x.PatternDNA,V225F(e.QualityScore),V225F(e.PathEfficiency),e.TradableEntryReason,"RESEARCH_ONLY|NO_AUTO_ROUTE|HIGH_VALUE_MOVE_WITHOUT_CAUSAL_ENTRY|DOM_HEATMAP_MBO_EXCLUDED"};
            V225WriteRow(v301NoEntryCandidateWriter, cols, v301NoEntryCandidateHeaderCount, "V311_NO_ENTRY_CANDIDATE"); v301NoEntryCandidateRows++;
        }

        #region V311 Shadow entry simulation uses bars after launch; never labels outcome as entry feature
        /// <summary>
        /// Picks the bar where the suggested model would have entered after launch and returns -1
        /// when it never triggers. The reason string records which rule decided the bar.
        /// </summary>
        private int V301SuggestedShadowEntryBar(V258MoveEpisode e, V258FeatureFrame x, string suggested, out string reason)
        {
            reason = "NO_TRIGGER";
            if (e == null) return -1;
            // A null or empty model becomes "", which matches no named model and falls to the
            // generic next-bar rule at the end.
            string m = (suggested ?? "").ToUpperInvariant();
            int launch = Math.Max(0, e.LaunchBar);
            // The retest search window runs up to 14 bars past launch, capped at EndBar but never
            // below launch. With LaunchBar 100, an EndBar of 200 gives 114, 108 gives 108, and 90
            // gives 100, so the loops below do not run.
            int maxEntry = Math.Max(launch, Math.Min(e.EndBar, e.LaunchBar + 14));
            if (m == "LAUNCH_PULLBACK_1BAR") { reason = "LAUNCH_PLUS_1_SHADOW"; return launch + 1; }
            if (m == "FP_TAPE_HANDOFF_RECLAIM" || m == "FAILED_RESPONSE_RECLAIM" || m == "IB_FAIL_RECLAIM_NEXT_OPEN") { reason = "CAUSE_RECLAIM_NEXT_BAR_SHADOW"; return launch + 1; }
            if (m == "IMPULSE_ORIGIN_RETEST")
            {
                // Falls back to the launch price when the origin price is NaN.
                double op = double.IsNaN(e.OriginPrice) ? e.LaunchPrice : e.OriginPrice;
                for (int i = launch + 1; i <= maxEntry; i++)
                {
                    var s = V301GetSnapshot(i); if (s == null) continue;
                    // For a long, a touch is a bar low within 4 ticks above the origin, and a
                    // reclaim is a close back above it. With origin 5000.00 and TickSize 0.25, a
                    // low of 5001.00 or less followed by a close above 5000.00 triggers on that
                    // bar.
                    bool touched = e.Side > 0 ? s.Low <= op + 4.0 * TickSize : s.High >= op - 4.0 * TickSize;
                    bool reclaim = e.Side > 0 ? s.Close > op : s.Close < op;
                    if (touched && reclaim) { reason = "IMPULSE_ORIGIN_RETEST_RECLAIM_SHADOW"; return i; }
                }
                reason = "IMPULSE_ORIGIN_RETEST_NOT_SEEN"; return -1;
            }
            if (m == "VWAP_DELAYED_RETEST" || m == "POC_HVN_LVN_DELAYED_RETEST")
            {
                double refPrice = double.IsNaN(e.OriginPrice) ? e.LaunchPrice : e.OriginPrice;
                for (int i = launch + 1; i <= maxEntry; i++)
                {
                    // Bars without a snapshot are skipped, not treated as a failed retest.
                    var s = V301GetSnapshot(i); if (s == null) continue;
                    // Same test as the origin retest but with a 5-tick tolerance, measured against
                    // the origin or launch price and not against a VWAP or profile level.
                    bool touched = e.Side > 0 ? s.Low <= refPrice + 5.0 * TickSize : s.High >= refPrice - 5.0 * TickSize;
                    bool reclaim = e.Side > 0 ? s.Close > refPrice : s.Close < refPrice;
                    if (touched && reclaim) { reason = m + "_CONFIRMED_SHADOW"; return i; }
                }
                reason = m + "_NOT_TRIGGERED"; return -1;
            }
            reason = "GENERIC_LAUNCH_NEXT_BAR_SHADOW"; return launch + 1;
        }
        /// <summary>
        /// Simulates one shadow trade. It enters at the open of the chosen bar and walks forward
        /// until the first bar that reaches the target or the 30-tick stop. Causal is always false
        /// because the entry bar comes from bars after launch.
        /// </summary>
        private V301EntryGapShadowResult V301EvaluateEntryGapShadow(V258MoveEpisode e, V258FeatureFrame x, string gapClass, string suggested)
        {
            var r = new V301EntryGapShadowResult();
            if (e == null || TickSize <= 0.0) { r.Integrity = "INVALID_EPISODE_OR_TICKSIZE"; return r; }
            string reason; int entryBar = V301SuggestedShadowEntryBar(e, x, suggested, out reason); r.TriggerReason = reason;
            // An untriggered result keeps only its trigger reason; entry, outcome and R fields
            // stay at their defaults.
            if (entryBar < 0) return r;
            var es = V301GetSnapshot(entryBar); if (es == null) { r.Integrity = "MISSING_ENTRY_SNAPSHOT"; return r; }
            r.Triggered = true; r.Causal = false; r.EntryBar = entryBar; r.EntryTime = es.Time; r.EntryPrice = es.Open;
            // The walk lasts up to 60 bars after entry, capped at EndBar but never shorter than
            // the entry bar itself. With entryBar 101, an EndBar of 130 ends at 130, and an EndBar
            // of 90 tests only bar 101.
            int maxBars = Math.Max(entryBar, Math.Min(Math.Max(e.EndBar, entryBar), entryBar + 60));
            double mfe = 0.0, mae = 0.0; bool tp = false, sl = false; int exitBar = -1, both = 0;
            for (int i = entryBar; i <= maxBars; i++)
            {
                var s = V301GetSnapshot(i); if (s == null) continue;
                // Favorable and adverse excursion in ticks from the entry price, mirrored for
                // shorts. A long entered at 5000.00 with a high of 5002.50 and TickSize 0.25 has
                // up = 10.
                double up = e.Side > 0 ? (s.High - r.EntryPrice) / TickSize : (r.EntryPrice - s.Low) / TickSize;
                double dn = e.Side > 0 ? (r.EntryPrice - s.Low) / TickSize : (s.High - r.EntryPrice) / TickSize;
                if (up > mfe) mfe = up;
                if (dn > mae) mae = dn;
                bool hitTp = up >= V354ChallengeMinForce;
                bool hitSl = dn >= 30.0;
                // The first bar to hit either level ends the walk, and its excursions are already
                // in mfe and mae. When one bar hits both, bar data cannot show which came first,
                // so the trade is flagged ambiguous.
                if (hitTp || hitSl) { tp = hitTp; sl = hitSl; exitBar = i; both = hitTp && hitSl ? 1 : 0; break; }
            }
            r.MfeTicks = mfe; r.MaeTicks = mae; r.ExitBar = exitBar; r.Ambiguous = both == 1;
            // Ambiguous trades count as a full loss under stress and as flat under the realistic
            // score.
            if (both == 1) { r.Outcome="AMBIGUOUS_BOTH_HIT_STRESS_SL"; r.StressR=-1.0; r.RealisticR=0.0; }
            else if (sl) { r.Outcome="SL"; r.StressR=-1.0; r.RealisticR=-1.0; }
            else if (tp) { r.Outcome="TP"; r.StressR=2.0; r.RealisticR=2.0; }
            else { r.Outcome="TIME"; r.StressR=Math.Max(-1.0,Math.Min(V250RobustVe15,(mfe-0.75*mae)/V354ChallengeMinForce)); r.RealisticR=Math.Max(-1.0,Math.Min(V250RobustVe15,(mfe-0.50*mae)/V354ChallengeMinForce)); }
            r.Integrity = "MOVEMENT_FIRST_SHADOW_DIAGNOSTIC|FUTURE_LABEL_SOURCE|NOT_PRODUCTION_ELIGIBLE";
            return r;
        }
        /// <summary>
        /// Adds one shadow result to the stat keyed by gap class, model, session, regime, edge
        /// family and micro-cause stack. The stat is created the first time its key is seen.
        /// </summary>
        private void V301ObserveEntryGapShadow(V258MoveEpisode e, V258FeatureFrame x, string gapClass, string suggested, V301EntryGapShadowResult r)
        {
            if (e == null || x == null || r == null) return;
            string stack = V258PatternSafe(x.V295MicroCauseStack);
            string key = gapClass + "|" + suggested + "|" + V258Safe(x.Session) + "|" + V258Safe(x.Regime) + "|" + V258Safe(x.EdgeFamily) + "|" + stack;
            V301EntryGapShadowStat s;
            if (!v301EntryGapShadowStats.TryGetValue(key, out s))
            {
                s=new V301EntryGapShadowStat(); s.Key=key; s.GapClass=gapClass; s.SuggestedEntryModel=suggested; s.Session=x.Session; s.Regime=x.Regime; s.EdgeFamily=x.EdgeFamily; s.MicroCauseStack=x.V295MicroCauseStack; v301EntryGapShadowStats[key]=s;
            }
            s.N++; if(r.Triggered) s.Triggered++; if(r.Ambiguous) s.Ambiguous++;
            // The ambiguous outcome label contains "SL", so it is counted as SL. Any other outcome
            // that is not TP, including an empty or null one, is counted as TIME.
            string o=(r.Outcome??"").ToUpperInvariant(); if(o=="TP") s.TP++; else if(o=="SL"||o.Contains("SL")) s.SL++; else s.TIME++;
            // Days gathers the source date. Its Count is the day gate used by the summary.
            s.SumStressR+=r.StressR; s.SumRealisticR+=r.RealisticR; s.SumMfe+=r.MfeTicks; s.SumMae+=r.MaeTicks; s.Days.Add(V225D(e.SourceTime));
        }
        private void V301WriteEntryGapShadow(V258MoveEpisode e, V258FeatureFrame x, string gapClass, string suggested)
        {
            var r = V301EvaluateEntryGapShadow(e, x, gapClass, suggested);
            V301ObserveEntryGapShadow(e, x, gapClass, suggested, r);
            // Evaluation and observation have already run, so stats build up even when the shadow
            // row writer is null.
            if (v301EntryGapShadowWriter == null || e == null || x == null || r == null) return;
            var cols = new List<string>{V225ResearchSchemaVersion,v225ResearchRunId,V225I(e.Id),e.Key,V225D(e.SourceTime),V225I(e.Side),gapClass,suggested,V225B(r.Triggered),V225B(r.Causal),V225I(r.EntryBar),V225T(r.EntryTime),V225F(r.EntryPrice),r.TriggerReason,r.Outcome,V225I(r.ExitBar),V225F(r.MfeTicks),V225F(r.MaeTicks),V225F(r.StressR),V225F(r.RealisticR),V225B(r.Ambiguous),x.Session,x.Regime,x.EdgeFamily,x.V295MicroCauseStack,r.Integrity,"RESEARCH_ONLY|ENTRY_GAP_SHADOW_EXECUTION|NO_PRODUCTION_PROMOTION|DOM_HEATMAP_MBO_EXCLUDED"}; V225WriteRow(v301EntryGapShadowWriter, cols, v301EntryGapShadowHeaderCount, "V311_ENTRY_GAP_SHADOW"); v301EntryGapShadowRows++;
        }
        private void V301WriteEntryGapShadowSummary()
        {
            if (v301EntryGapShadowSummaryWriter == null) return;
            // Ordered by total stress R, then by sample count, so the keys with the most
            // accumulated R come first.
            foreach (var s in v301EntryGapShadowStats.Values.OrderByDescending(x=>x.SumStressR).ThenByDescending(x=>x.N))
            {
                // The TP rate is taken over triggered samples, but the average R values are taken
                // over every sample, untriggered ones included.
                if(s.N<=0) continue; double tpp=s.Triggered<=0?0.0:100.0*s.TP/s.Triggered; double avg=s.N<=0?0.0:s.SumStressR/s.N; double avgc=s.N<=0?0.0:s.SumRealisticR/s.N;
                // Checked in order. With at least 8 triggers, 3 days and an average above
                // V354ImpactWeight the key is PRIORITY. Otherwise, 5 triggers and a positive
                // average make it WATCH. A key with no triggers is NOT_TRIGGERING, and anything
                // else is OBSERVE.
                string dec=(s.Triggered>=8&&s.Days.Count>=3&&avg>V354ImpactWeight)?"ENTRY_GAP_SHADOW_PRIORITY":(s.Triggered>=5&&avg>0.0?"ENTRY_GAP_SHADOW_WATCH":(s.Triggered==0?"ENTRY_GAP_MODEL_NOT_TRIGGERING":"ENTRY_GAP_SHADOW_OBSERVE"));
                var cols=new List<string>{V225ResearchSchemaVersion,v225ResearchRunId,s.Key,s.GapClass,s.SuggestedEntryModel,s.Session,s.Regime,s.EdgeFamily,s.MicroCauseStack,V225I(s.N),V225I(s.Triggered),V225I(s.TP),V225I(s.SL),V225I(s.TIME),V225I(s.Ambiguous),V225F(tpp),V225F(avg),V225F(avgc),V225F(s.SumMfe/Math.Max(1,s.N)),V225F(s.SumMae/Math.Max(1,s.N)),V225I(s.Days.Count),dec,"RESEARCH_ONLY|SHADOW_ENTRY_MODEL_VALIDATION_REQUIRED|NO_AUTO_ROUTE"}; V225WriteRow(v301EntryGapShadowSummaryWriter,cols,v301EntryGapShadowSummaryHeaderCount,"V311_ENTRY_GAP_SHADOW_SUMMARY"); v301EntryGapShadowSummaryRows++;
            }
        }
        private void V301WriteEntryGapSummary()
        {
            if (v301EntryGapSummaryWriter == null) return;
            // Keys with more 120-tick hits sort first, then more 60-tick hits, then larger
            // samples.
            foreach (var s in v301EntryGapStats.Values.OrderByDescending(x=>x.Hit120).ThenByDescending(x=>x.Hit60).ThenByDescending(x=>x.N))
            {
                if (s.N <= 0) continue;
                // The rates are percentages of N. For example, N 8 with 6 Hit120 gives h120 = 75.
                double h60=100.0*s.Hit60/s.N,h120=100.0*s.Hit120/s.N,c30=100.0*s.Clean30/s.N;
                // A key needs at least 5 samples over 2 days and h120 at or above V354LowImpact to
                // be PRIORITY. Failing that, 3 samples with h60 of 75 or more make it WATCH.
                string dec=(s.N>=5&&s.Days.Count>=2&&h120>=V354LowImpact)?"ENTRY_MODEL_GAP_PRIORITY":((s.N>=3&&h60>=75.0)?"ENTRY_MODEL_GAP_WATCH":"ENTRY_MODEL_GAP_OBSERVE");
                var cols=new List<string>{V225ResearchSchemaVersion,v225ResearchRunId,s.Key,s.GapClass,s.SuggestedEntryModel,s.Session,s.Regime,s.EdgeFamily,s.MicroCauseStack,V225I(s.N),V225I(s.Days.Count),V225I(s.Hit60),V225F(h60),V225I(s.Hit120),V225F(h120),V225I(s.Clean30),V225F(c30),V225F(s.SumMfe/Math.Max(1,s.N)),V225F(s.SumMae/Math.Max(1,s.N)),V225F(s.SumQuality/Math.Max(1,s.N)),dec,"RESEARCH_ONLY|NEXT_VERSION_ENTRY_MODEL_CANDIDATE|NO_PRODUCTION_PROMOTION"}; V225WriteRow(v301EntryGapSummaryWriter, cols, v301EntryGapSummaryHeaderCount, "V311_ENTRY_GAP_SUMMARY"); v301EntryGapSummaryRows++;
            }
            // Calling this also writes the shadow summary, so both summary files come from one
            // call.
            V301WriteEntryGapShadowSummary();
        }
        #endregion

        #region V304 Causal Q2+ / anti-gate helpers
        private bool V304HasQ2OrBetter(V258FeatureFrame x)
        {
            if (x == null) return false;
            string a = (x.SourceQuality ?? "").ToUpperInvariant();
            string d = (x.V260DataQualityTag ?? "").ToUpperInvariant();
            // Passes on a Q2 or Q3 tag in either field, on at least 2 true events, or on a
            // confidence score of 0.55 or more.
            return a.Contains("Q3") || a.Contains("Q2") || d.Contains("Q3") || d.Contains("Q2") || x.TrueEvents >= 2 || x.V260DataConfidenceScore >= 0.55;
        }
        /// <summary>
        /// Unlike the Q2 check, a null frame counts as weak. A frame can pass both checks, for
        /// example a Q0 tag together with 2 true events.
        /// </summary>
        private bool V304WeakQuality(V258FeatureFrame x)
        {
            if (x == null) return true;
            string a = (x.SourceQuality ?? "").ToUpperInvariant();
            string d = (x.V260DataQualityTag ?? "").ToUpperInvariant();
            return a.Contains("Q0") || a.Contains("Q1_PROXY_ONLY") || d.Contains("DATA_Q0") || (x.TrueEvents <= 0 && x.ProxyEvents > 0);
        }
        /// <summary>
        /// Exact, case-insensitive match. A null frame or session compares as "", so a null or
        /// empty entry in vals matches it.
        /// </summary>
        private bool V304SessionIs(V258FeatureFrame x, params string[] vals)
        {
            string s = ((x == null ? "" : x.Session) ?? "").ToUpperInvariant();
            for (int i = 0; i < vals.Length; i++) if (s == (vals[i] ?? "").ToUpperInvariant()) return true;
            return false;
        }
        private bool V304EdgeIs(V258FeatureFrame x, params string[] vals)
        {
            string s = ((x == null ? "" : x.EdgeFamily) ?? "").ToUpperInvariant();
            for (int i = 0; i < vals.Length; i++) if (s == (vals[i] ?? "").ToUpperInvariant()) return true;
            return false;
        }
        /// <summary>
        /// Substring match, unlike the exact session and edge checks.
        /// </summary>
        private bool V304RegimeContains(V258FeatureFrame x, params string[] vals)
        {
            string s = ((x == null ? "" : x.Regime) ?? "").ToUpperInvariant();
            for (int i = 0; i < vals.Length; i++) if (s.Contains((vals[i] ?? "").ToUpperInvariant())) return true;
            return false;
        }
        private bool V304EventHasDp(string ev)
        {
            string e = (ev ?? "").ToUpperInvariant();
            // Any text containing "DP" already passes the first test, so the DPOC checks never
            // change the result.
            return e.Contains("DP") || e.Contains("DPOC") || e.Contains("DPOCA");
        }
        /// <summary>
        /// Aligned means side and HtfSide have the same sign. A zero on either side is neither
        /// aligned nor counter.
        /// </summary>
        private bool V304HtfAligned(int side, V258FeatureFrame x)
        {
            return x != null && side != 0 && x.HtfSide != 0 && side * x.HtfSide > 0;
        }
        private bool V304HtfCounter(int side, V258FeatureFrame x)
        {
            return x != null && side != 0 && x.HtfSide != 0 && side * x.HtfSide < 0;
        }
        private bool V304EdgeStateIs(V258FeatureFrame x, params string[] vals)
        {
            string s = ((x == null ? "" : x.EdgeState) ?? "").ToUpperInvariant();
            // Matches when the edge state equals or contains any value.
            for (int i=0;i<vals.Length;i++){ string v=(vals[i]??"").ToUpperInvariant(); if(s==v || s.Contains(v)) return true; }
            return false;
        }
        private bool V304DistanceWithin(V258FeatureFrame x, double ticks, bool allowNoEdge)
        {
            if (x == null) return false;
            // The NO_EDGE bypass comes before the NaN check, so an edgeless frame passes whatever
            // its distance. Otherwise, negative distances are compared by their size.
            if (allowNoEdge && string.Equals(x.EdgeFamily ?? "", "NO_EDGE", StringComparison.OrdinalIgnoreCase)) return true;
            if (double.IsNaN(x.EdgeDistanceTicks) || double.IsInfinity(x.EdgeDistanceTicks)) return false;
            return Math.Abs(x.EdgeDistanceTicks) <= ticks;
        }
        private string V304SafeModelPart(string s)
        {
            if (string.IsNullOrEmpty(s)) return "NA";
            // Replaces the characters that would break the pipe-joined keys and model names.
            return s.ToUpperInvariant().Replace(" ", "_").Replace("/", "_").Replace("|", "_").Replace("-", "_");
        }
        /// <summary>
        /// A DP event in one of these session, edge and direction contexts is rejected. Some
        /// contexts count only when price is against the higher timeframe.
        /// </summary>
        private bool V304BadDpContext(int side, V258FeatureFrame x, string ev)
        {
            if (x == null || !V304EventHasDp(ev)) return false;
            string edge=(x.EdgeFamily??"").ToUpperInvariant(); string s=(x.Session??"").ToUpperInvariant();
            if (s=="LONDON_EUROPE" && edge=="SESSION_HIGH" && side>0) return true;
            if (s=="NY_MID" && edge=="EQUAL_LOW" && side<0) return true;
            if (s=="ASIA_AFTERHOURS" && edge=="EQUAL_HIGH" && side>0) return true;
            if (s=="NY_MID" && (edge=="EQUAL_HIGH" || edge=="OTHER_EDGE") && side<0 && V304HtfCounter(side,x)) return true;
            if (s=="ASIA_AFTERHOURS" && edge=="VWAP_L1" && side>0 && V304HtfCounter(side,x)) return true;
            if (s=="COMEX_PRE_OPEN" && edge=="VWAP_L1" && side>0 && V304HtfCounter(side,x)) return true;
            return false;
        }
        private bool V304DpAllowlistContext(int side, V258FeatureFrame x, string ev)
        {
            if (x == null || !V304EventHasDp(ev)) return false;
            string edge=(x.EdgeFamily??"").ToUpperInvariant(); string s=(x.Session??"").ToUpperInvariant(); string tag=(x.EdgeTag??"").ToUpperInvariant();
            // A weekly tag, or no tag at all, is required only by the Asia VWAP rule below.
            bool week = tag.Contains("W_") || tag.Contains("WEEK");
            if (s=="NY_MID" && edge=="SESSION_LOW" && side<0 && V304HtfAligned(side,x)) return true;
            if (s=="NY_MID" && edge=="EQUAL_HIGH" && side<0 && V304HtfAligned(side,x)) return true;
            if (s=="ASIA_AFTERHOURS" && edge=="VWAP_L1" && side<0 && V304HtfAligned(side,x) && (week || string.IsNullOrEmpty(tag))) return true;
            if (s=="NY_MID" && edge=="EQUAL_LOW" && side>0 && V304HtfCounter(side,x)) return true;
            return false;
        }
        /// <summary>
        /// Non-DP events always pass. A DP event must avoid the bad contexts and fit an allowlisted
        /// one, and a context on both lists is rejected.
        /// </summary>
        private bool V304DpOkForSubroute(int side, V258FeatureFrame x, string ev)
        {
            if (!V304EventHasDp(ev)) return true;
            if (V304BadDpContext(side,x,ev)) return false;
            return V304DpAllowlistContext(side,x,ev);
        }
        private void V304ObserveCausalFilter(string model, string filterClass, V258FeatureFrame x)
        {
            if (x == null) return;
            // A null model or filter class becomes a placeholder in the key, so such calls are
            // still counted, not dropped.
            string key=(model??"MODEL_NA")+"|"+(filterClass??"FILTER_NA")+"|"+V258Safe(x.Session)+"|"+V258Safe(x.Regime)+"|"+V258Safe(x.EdgeFamily);
            V304CausalFilterImpactStat s; if(!v302CausalFilterImpactStats.TryGetValue(key,out s)){s=new V304CausalFilterImpactStat(); s.Key=key; s.Model=model??"MODEL_NA"; s.FilterClass=filterClass??"FILTER_NA"; s.Session=x.Session; s.Regime=x.Regime; s.EdgeFamily=x.EdgeFamily; v302CausalFilterImpactStats[key]=s;}
            // Counts occurrences and days only; no outcome is recorded here.
            s.N++; s.Days.Add(V225D(x.Time));
        }
        #endregion
        #endregion
    }
}
