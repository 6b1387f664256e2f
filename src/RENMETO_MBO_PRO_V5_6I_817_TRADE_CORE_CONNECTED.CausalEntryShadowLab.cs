/*
 * Runs a research-only shadow test of entry models that decide from signal-bar data alone and
 * score trades entered at the next bar's open. V301RunCausalEntryModelShadows walks the research
 * bars once per side. For each bar it asks V301CausalShadowModelForFrame for a model id or NONE,
 * scores accepted signals with V301EvaluateCausalShadow, aggregates them into
 * v301CausalShadowStats and writes one row per signal. V301WriteCausalShadowSummary and
 * V301WriteEntryGapToCausalParity only read those stats, so they must run after that pass to see
 * any results. Every writer method returns at once when its writer field is null.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Writes one ORIGIN row for each entry of V258PreconditionOffsets, anchored at the
        /// episode's origin bar. It adds one LAUNCH row at offset 0 only when launch and origin are
        /// different bars, so an episode that launches at its origin is not written twice.
        /// </summary>
        private void V258WriteEpisodePreconditions(V258MoveEpisode e)
        {
            if (e == null || v258PreconditionWriter == null) return;
            for (int i = 0; i < V258PreconditionOffsets.Length; i++)
                V258WritePreconditionRow(e, "ORIGIN", e.OriginBar, V258PreconditionOffsets[i]);
            if (e.LaunchBar != e.OriginBar)
                V258WritePreconditionRow(e, "LAUNCH", e.LaunchBar, 0);
        }

        // ===== V301: CAUSAL ENTRY MODEL SHADOW LAB =====
        // Purpose: convert movement-origin research into decision-time models without using future MFE/MAE as features.
        // Entry is next-bar open. Outcome labels are computed only after signal, for scoring, and are never used as inputs.

        private string V301CausalShadowModelForFrame(int barIndex, int side, V258FeatureFrame x, out string reason)
        {
            reason = "NO_CAUSAL_TRIGGER";
            // A zero side is rejected because every directional value below is multiplied by side.
            if (x == null || side == 0) return "NONE";
            BarOfSnapshot cur = V301GetSnapshot(barIndex);
            BarOfSnapshot prev = V301GetSnapshot(barIndex - 1);
            // Both the signal bar and the bar before it need snapshots, and every tick conversion
            // below divides by TickSize, so any gap here ends in NONE.
            if (cur == null || prev == null || TickSize <= 0.0) return "NONE";

            string fp = (x.V295MicroCauseStack ?? "").ToUpperInvariant();
            string dna = (x.EventDNA ?? "").ToUpperInvariant();
            string edge = (x.EdgeFamily ?? "").ToUpperInvariant();
            string state = (x.EdgeState ?? "STATE_NA").ToUpperInvariant();
            // Multiplying by side makes positive values mean movement in the trade's direction for
            // both longs and shorts. Example: TickSize 0.25, Open 100.00, Close 101.75, side 1
            // gives 7 ticks; with side -1 the same bar gives -7.
            double bodyTicks = side * (cur.Close - cur.Open) / TickSize;
            double twoBarTicks = side * (cur.Close - prev.Close) / TickSize;
            // Floored at one tick so a flat bar still has a usable range.
            double rangeTicks = Math.Max(1.0, (cur.High - cur.Low) / TickSize);
            // Where the close sits inside the bar, measured from the side the trade benefits from,
            // from 0 to 1. Example long: Low 100, High 102, Close 101.5 gives 1.5 / 2 = 0.75,
            // which passes the 0.68 test below.
            double closeLoc = side > 0 ? (cur.Close - cur.Low) / Math.Max(TickSize, cur.High - cur.Low) : (cur.High - cur.Close) / Math.Max(TickSize, cur.High - cur.Low);
            // Any one of the three conditions is enough: a 6-tick body, an 8-tick close-to-close
            // move, or a strong close location.
            bool aligned = bodyTicks >= 6.0 || twoBarTicks >= 8.0 || closeLoc >= 0.68;
            bool tapeOrDp = fp.Contains("FPSA") || fp.Contains("TSEQA") || dna.Contains("DLA") || dna.Contains("DBA") || dna.Contains("IMBA");
            bool fpxa = fp.Contains("FPXA") || dna.Contains("FPXA") || dna.Contains("AFA") || dna.Contains("EXHA");
            // FPXA combined with TSEQO also makes fpxa true. Because tapeHand is tested first,
            // such frames always take the tape-handoff route.
            bool tapeHand = fp.Contains("THANDA") || dna.Contains("THANDA") || (fp.Contains("FPXA") && (fp.Contains("TSEQO") || dna.Contains("TSEQO")));
            bool ibtpo = fp.Contains("IBTPOA") || dna.Contains("IBTPOA");
            bool swpa = x.LiquiditySweepSide == side || (x.V257StructureEvent ?? "").ToUpperInvariant().Contains("SWEEP_RECLAIM") || (x.SetupTags ?? "").ToUpperInvariant().Contains("SWEEP_RECLAIM") || dna.Contains("SWPA") || fp.Contains("SWPA");

            // V311: V306 subroute split. Same FPXA family is separated by decision-time state/session/DP/location.
            // Integrity: entry is next-open; no live DOM heat/MBO level-map and no movement label as input.
            bool hasQ2Plus = V304HasQ2OrBetter(x) && !V304WeakQuality(x);
            bool badDpContext = V304BadDpContext(side, x, dna);
            bool dpOkForSubroute = V304DpOkForSubroute(side, x, dna);

            // Branch order decides ownership: the first family whose flag is true handles the
            // frame. A failed filter inside a branch returns NONE and never falls through to a
            // later family.
            if (tapeHand)
            {
                // The id is built before filtering so that each rejection is recorded against the
                // exact FRESH/BROKEN and edge variant that would have fired.
                string id = "FP_TAPE_HANDOFF_" + V304SafeModelPart(state.Contains("BROKEN") ? "BROKEN" : "FRESH") + "_" + V304SafeModelPart(edge) + "_CAUSAL_SHADOW";
                if (!V304SessionIs(x, "LONDON_EUROPE", "NY_MID")) { V304ObserveCausalFilter(id, "FILTER_FPTAPE_SESSION_NOT_LONDON_OR_NYMID", x); return "NONE"; }
                if (!V304EdgeStateIs(x, "FRESH", "BROKEN")) { V304ObserveCausalFilter(id, "FILTER_FPTAPE_EDGE_STATE_NOT_FRESH_OR_BROKEN", x); return "NONE"; }
                if (!V304EdgeIs(x, "VWAP_L1", "VWAP_U1", "LVN")) { V304ObserveCausalFilter(id, "FILTER_FPTAPE_EDGE_NOT_VWAP_L1_U1_LVN", x); return "NONE"; }
                if (!V304DistanceWithin(x, 25.0, false)) { V304ObserveCausalFilter(id, "FILTER_FPTAPE_EXTENDED_FROM_EDGE", x); return "NONE"; }
                if (!hasQ2Plus) { V304ObserveCausalFilter(id, "FILTER_FPTAPE_LOW_SOURCE_QUALITY", x); return "NONE"; }
                // The filter class separates an actively bad DP context from one that is merely
                // not on the allowlist.
                if (!dpOkForSubroute) { V304ObserveCausalFilter(id, badDpContext ? "FILTER_FPTAPE_BAD_DP_CONTEXT" : "FILTER_FPTAPE_DP_NOT_ALLOWLISTED", x); return "NONE"; }
                reason = "V311_SUBROUTE_FP_TAPE_HANDOFF|FRESH_BROKEN|VWAP_L1_U1_LVN|LONDON_NYMID|ENTRY_NEXT_OPEN|NO_DAILY_CAP";
                return id;
            }

            if (swpa)
            {
                string id = "SWEEP_RECLAIM_BALANCED_ROTATION_CAUSAL_SHADOW";
                if (!V304RegimeContains(x, "ROTATION", "BALANCED")) { V304ObserveCausalFilter(id, "FILTER_SWEEP_NOT_BALANCED_ROTATION", x); return "NONE"; }
                if (!hasQ2Plus) { V304ObserveCausalFilter(id, "FILTER_SWEEP_LOW_SOURCE_QUALITY", x); return "NONE"; }
                if (!V304DistanceWithin(x, 35.0, true)) { V304ObserveCausalFilter(id, "FILTER_SWEEP_EXTENDED_FROM_CONTEXT", x); return "NONE"; }
                if (!dpOkForSubroute) { V304ObserveCausalFilter(id, badDpContext ? "FILTER_SWEEP_BAD_DP_CONTEXT" : "FILTER_SWEEP_DP_NOT_ALLOWLISTED", x); return "NONE"; }
                reason = "V311_SUBROUTE_SWEEP_RECLAIM|BALANCED_ROTATION|CAUSAL_LAB|ENTRY_NEXT_OPEN|NO_DAILY_CAP";
                return id;
            }

            if (fpxa)
            {
                // Any edge other than VWAP_U1 is labelled VWAP here; the edge filter below then
                // rejects edges that are neither.
                string ef = V304EdgeIs(x, "VWAP_U1") ? "VWAP_U1" : "VWAP";
                string id = (V304SessionIs(x, "NY_LATE") ? "FAILED_RESPONSE_NYLATE_" : "FAILED_RESPONSE_LONDON_") + ef + "_FRESH_CAUSAL_SHADOW";
                // NY_LATE passes on any touch, London only on a first touch. Every non-NY_LATE
                // session gets the LONDON label in the id, including sessions this check rejects.
                bool sessionOk = V304SessionIs(x, "NY_LATE") || (V304SessionIs(x, "LONDON_EUROPE") && x.FirstTouch);
                if (!sessionOk) { V304ObserveCausalFilter(id, "FILTER_FAILED_SESSION_NOT_NYLATE_OR_LONDON_FIRST_TOUCH", x); return "NONE"; }
                if (!V304EdgeIs(x, "VWAP", "VWAP_U1")) { V304ObserveCausalFilter(id, "FILTER_FAILED_EDGE_NOT_VWAP_OR_VWAP_U1", x); return "NONE"; }
                if (!V304EdgeStateIs(x, "FRESH")) { V304ObserveCausalFilter(id, "FILTER_FAILED_EDGE_STATE_NOT_FRESH", x); return "NONE"; }
                if (!V304RegimeContains(x, "RESPONSIVE")) { V304ObserveCausalFilter(id, "FILTER_FAILED_REGIME_NOT_RESPONSIVE", x); return "NONE"; }
                if (!V304DistanceWithin(x, 25.0, false)) { V304ObserveCausalFilter(id, "FILTER_FAILED_EXTENDED_FROM_EDGE", x); return "NONE"; }
                if (!hasQ2Plus) { V304ObserveCausalFilter(id, "FILTER_FAILED_LOW_SOURCE_QUALITY", x); return "NONE"; }
                if (!dpOkForSubroute) { V304ObserveCausalFilter(id, badDpContext ? "FILTER_FAILED_BAD_DP_CONTEXT" : "FILTER_FAILED_DP_NOT_ALLOWLISTED", x); return "NONE"; }
                reason = "V311_SUBROUTE_FAILED_RESPONSE|NYLATE_OR_LONDON_FIRST_TOUCH|VWAP_U1_OR_VWAP|FRESH_RESPONSIVE|ENTRY_NEXT_OPEN|NO_DAILY_CAP";
                return id;
            }

            // DP allowlists are separate subroutes.
            if (V304EventHasDp(dna) && V304DpAllowlistContext(side, x, dna) && hasQ2Plus && V304DistanceWithin(x, 25.0, false))
            {
                // Unlike the other routes, failing this combined condition records no filter and
                // lets the frame continue to the IB and launch checks.
                string id = "DP_CONTEXT_ALLOWLIST_" + V304SafeModelPart(x.Session) + "_" + V304SafeModelPart(x.EdgeFamily) + "_CAUSAL_SHADOW";
                reason = "V311_SUBROUTE_DP_CONTEXT_ALLOWLIST|EDGE_SESSION_SIDE_HTF_MATCH|ENTRY_NEXT_OPEN|NO_DAILY_CAP";
                return id;
            }

            if (ibtpo)
            {
                // The initial balance must be ready and the auction quality text must contain Q2
                // or Q3. Anything else is recorded as a filtered IB signal.
                if (!(x.V294InitialBalanceReady && ((x.V294AuctionQuality ?? "").ToUpperInvariant().Contains("Q2") || (x.V294AuctionQuality ?? "").ToUpperInvariant().Contains("Q3")))) { V304ObserveCausalFilter("IB_FAIL_RECLAIM_NEXT_OPEN_CAUSAL_SHADOW", "FILTER_IB_NOT_READY_OR_Q0", x); return "NONE"; }
                if (!aligned) { V304ObserveCausalFilter("IB_FAIL_RECLAIM_NEXT_OPEN_CAUSAL_SHADOW", "FILTER_NO_ALIGNED_LAUNCH", x); return "NONE"; }
                reason = "V311_FILTERED_IB_FAIL_RECLAIM_NEXT_OPEN|IB_READY_Q2_Q3|OBSERVE_ONLY|ENTRY_NEXT_OPEN";
                return "IB_FAIL_RECLAIM_NEXT_OPEN_OBSERVE_CAUSAL_SHADOW";
            }

            if (tapeOrDp && aligned)
            {
                // This route is reached only when no earlier family matched and both the tape/DP
                // evidence and the aligned-bar test hold.
                string id = V304SessionIs(x, "COMEX_PRE_OPEN") ? "LAUNCH_COMEX_PREOPEN_VWAP_L1_CAUSAL_SHADOW" : "LAUNCH_VWAP_L1_ONLY_CAUSAL_SHADOW";
                if (!V304EdgeIs(x, "VWAP_L1")) { V304ObserveCausalFilter(id, "FILTER_LAUNCH_EDGE_NOT_VWAP_L1", x); return "NONE"; }
                // The launch route is inverted on session: it is rejected inside the NY and London
                // sessions and allowed elsewhere.
                if (V304SessionIs(x, "NY_OPEN", "NY_MID", "NY_LATE", "LONDON_EUROPE")) { V304ObserveCausalFilter(id, "FILTER_LAUNCH_BAD_SESSION", x); return "NONE"; }
                if (!hasQ2Plus) { V304ObserveCausalFilter(id, "FILTER_LAUNCH_LOW_SOURCE_QUALITY", x); return "NONE"; }
                // A signal bar narrower than 6 ticks is treated as too small to count as a launch.
                if (!V304DistanceWithin(x, 25.0, false) || rangeTicks < 6.0) { V304ObserveCausalFilter(id, "FILTER_LAUNCH_EXTENDED_OR_TOO_SMALL_RANGE", x); return "NONE"; }
                if (!dpOkForSubroute) { V304ObserveCausalFilter(id, badDpContext ? "FILTER_LAUNCH_BAD_DP_CONTEXT" : "FILTER_LAUNCH_DP_NOT_ALLOWLISTED", x); return "NONE"; }
                reason = "V311_SUBROUTE_LAUNCH|VWAP_L1_ONLY|NO_NY_LONDON|ENTRY_NEXT_OPEN|NO_DAILY_CAP";
                return id;
            }
            // Frames that match no family return NONE with the default NO_CAUSAL_TRIGGER reason.
            return "NONE";
        }

        /// <summary>
        /// Scores one signal as a trade entered at the next bar's open. It uses a 60-tick target
        /// and a 30-tick stop, so a target is worth 2R and a stop -1R. Triggered is set only when
        /// both the signal and entry snapshots exist.
        /// </summary>
        private V301CausalShadowResult V301EvaluateCausalShadow(int signalBar, int side, string model, string reason)
        {
            V301CausalShadowResult r = new V301CausalShadowResult();
            r.Model = model ?? "MODEL_NA";
            r.SignalBar = signalBar;
            r.Side = side;
            r.TriggerReason = reason ?? "NO_TRIGGER";
            BarOfSnapshot sig = V301GetSnapshot(signalBar);
            if (sig == null || TickSize <= 0.0)
            {
                r.Integrity = "MISSING_SIGNAL_OR_TICKSIZE";
                return r;
            }
            r.SignalTime = sig.Time;
            int entryBar = signalBar + 1;
            BarOfSnapshot ent = V301GetSnapshot(entryBar);
            // When there is no next bar, Triggered stays false. The caller then drops the signal
            // and does not advance its cooldown.
            if (ent == null)
            {
                r.Integrity = "MISSING_NEXT_OPEN_ENTRY";
                return r;
            }
            r.Triggered = true;
            r.EntryBar = entryBar;
            r.EntryTime = ent.Time;
            r.EntryPrice = ent.Open;

            // Label after entry only. Horizon: up to 60 bars after entry, capped at the last research bar.
            int lastBar = Math.Min(v225LastResearchBar, entryBar + 60);
            double mfe = 0.0;
            double mae = 0.0;
            bool tp = false;
            bool sl = false;
            bool amb = false;
            int exitBar = -1;
            // The scan starts at the entry bar itself, so that bar's own high and low already
            // count toward excursion and exits. Missing snapshots are skipped and do not stop the
            // scan.
            for (int i = entryBar; i <= lastBar; i++)
            {
                BarOfSnapshot b = V301GetSnapshot(i);
                if (b == null) continue;
                // MFE and MAE start at zero and only grow, so neither is ever negative.
                double favor = side > 0 ? (b.High - r.EntryPrice) / TickSize : (r.EntryPrice - b.Low) / TickSize;
                double adverse = side > 0 ? (r.EntryPrice - b.Low) / TickSize : (b.High - r.EntryPrice) / TickSize;
                if (favor > mfe) mfe = favor;
                if (adverse > mae) mae = adverse;
                bool hitTp = favor >= 60.0;
                bool hitSl = adverse >= 30.0;
                // The first bar that reaches either level ends the scan, so MFE and MAE describe
                // only the path up to the exit. When one bar reaches both, bar data cannot show
                // which came first, and the result is marked ambiguous.
                if (hitTp || hitSl)
                {
                    tp = hitTp;
                    sl = hitSl;
                    amb = hitTp && hitSl;
                    exitBar = i;
                    break;
                }
            }
            r.MfeTicks = mfe;
            r.MaeTicks = mae;
            r.ExitBar = exitBar;
            r.Ambiguous = amb;
            // An ambiguous result counts as a full loss under stress and as zero under the
            // realistic view.
            if (amb) { r.Outcome = "AMBIGUOUS_BOTH_HIT_STRESS_SL"; r.StressR = -1.0; r.RealisticR = 0.0; }
            else if (sl) { r.Outcome = "SL"; r.StressR = -1.0; r.RealisticR = -1.0; }
            else if (tp) { r.Outcome = "TP"; r.StressR = 2.0; r.RealisticR = 2.0; }
            else
            {
                r.Outcome = "TIME";
                // Unresolved trades score MFE less a share of MAE, in 60-tick units, clamped
                // between -1 and V250RobustVe15. Example: mfe 24 and mae 12 give (24 - 9) / 60 =
                // 0.25 stress and (24 - 6) / 60 = 0.30 realistic.
                r.StressR = Math.Max(-1.0, Math.Min(V250RobustVe15, (mfe - 0.75 * mae) / 60.0));
                r.RealisticR = Math.Max(-1.0, Math.Min(V250RobustVe15, (mfe - 0.50 * mae) / 60.0));
            }
            r.Integrity = "CAUSAL_SHADOW|FEATURES_FROM_SIGNAL_BAR|ENTRY_NEXT_OPEN|NO_MOVE_LABEL_INPUT|NO_PRODUCTION_PROMOTION";
            return r;
        }

        /// <summary>
        /// Adds one triggered result to the running stat for its model, session, regime, edge
        /// family and micro-cause stack. A stat is created on the first hit for a key.
        /// </summary>
        private void V301ObserveCausalShadow(V258FeatureFrame x, V301CausalShadowResult r)
        {
            if (x == null || r == null || !r.Triggered) return;
            string stack = V258PatternSafe(x.V295MicroCauseStack);
            string key = r.Model + "|" + V258Safe(x.Session) + "|" + V258Safe(x.Regime) + "|" + V258Safe(x.EdgeFamily) + "|" + stack;
            V301CausalShadowStat s;
            if (!v301CausalShadowStats.TryGetValue(key, out s))
            {
                s = new V301CausalShadowStat();
                s.Key = key;
                s.Model = r.Model;
                s.Session = x.Session;
                s.Regime = x.Regime;
                s.EdgeFamily = x.EdgeFamily;
                s.MicroCauseStack = x.V295MicroCauseStack;
                v301CausalShadowStats[key] = s;
            }
            s.N += 1;
            if (r.Ambiguous) s.Ambiguous += 1;
            string outcome = (r.Outcome ?? "").ToUpperInvariant();
            // Any outcome containing SL counts as SL, so an AMBIGUOUS_BOTH_HIT_STRESS_SL result
            // increments both Ambiguous and SL.
            if (outcome == "TP") s.TP += 1;
            else if (outcome == "SL" || outcome.Contains("SL")) s.SL += 1;
            else s.TIME += 1;
            s.SumStressR += r.StressR;
            s.SumRealisticR += r.RealisticR;
            s.SumMfe += r.MfeTicks;
            s.SumMae += r.MaeTicks;
            // Days collects distinct day strings, so the summary gates can require evidence spread
            // across several sessions.
            s.Days.Add(V225D(r.SignalTime));
        }

        /// <summary>
        /// Writes one CSV-style row per triggered signal. Its values are passed to V225WriteRow
        /// together with v301CausalShadowHeaderCount, so any column change here alters the row
        /// length checked against that count.
        /// </summary>
        private void V301WriteCausalShadowRow(V258FeatureFrame x, V301CausalShadowResult r)
        {
            if (v301CausalShadowWriter == null || x == null || r == null || !r.Triggered) return;
            List<string> row = new List<string>
            {
                V225ResearchSchemaVersion, v225ResearchRunId, V225T(r.SignalTime), V225D(r.SignalTime), V225I(r.SignalBar), V225I(r.Side), r.Model,
                V225B(r.Triggered), V225I(r.EntryBar), V225T(r.EntryTime), V225F(r.EntryPrice), r.TriggerReason, r.Outcome, V225I(r.ExitBar),
                V225F(r.MfeTicks), V225F(r.MaeTicks), V225F(r.StressR), V225F(r.RealisticR), V225B(r.Ambiguous), x.Session, x.Regime, x.EdgeFamily,
                x.EdgeState, V225F(x.EdgeDistanceTicks), V225B(x.FirstTouch), x.EventDNA, x.V295MicroCauseStack, x.SourceQuality, r.Integrity,
                "RESEARCH_ONLY|CAUSAL_ALL_BAR_SHADOW|NO_PRODUCTION_PROMOTION|DOM_HEATMAP_MBO_EXCLUDED"
            };
            V225WriteRow(v301CausalShadowWriter, row, v301CausalShadowHeaderCount, "V311_CAUSAL_ENTRY_MODEL_SHADOW");
            v301CausalShadowRows += 1;
        }

        private void V301RunCausalEntryModelShadows()
        {
            // The flag is set before the loop, so the pass runs at most once per run, even if this
            // method is called again.
            if (v301CausalShadowFinalized) return;
            v301CausalShadowFinalized = true;
            Dictionary<string, int> lastSignalByKey = new Dictionary<string, int>(StringComparer.Ordinal);
            int start = 0;
            // Stopping two bars short of the last research bar leaves room for a next-bar entry.
            int end = Math.Max(0, v225LastResearchBar - 2);
            for (int i = start; i <= end; i++)
            {
                BarOfSnapshot bar = V301GetSnapshot(i);
                if (bar == null || !V250InsideResearchWindow(bar.Time)) continue;
                // Pass 0 evaluates the long side and pass 1 the short side, each with its own
                // feature frame.
                for (int pass = 0; pass < 2; pass++)
                {
                    int side = pass == 0 ? 1 : -1;
                    V258FeatureFrame x = V258GetFrame(i, side);
                    if (x == null) continue;
                    string reason;
                    string model = V301CausalShadowModelForFrame(i, side, x, out reason);
                    if (string.IsNullOrEmpty(model) || model == "NONE") continue;
                    // Model-side cooldown only to avoid duplicate overlapping triggers at adjacent retests.
                    string rateKey = model + "|" + side.ToString();
                    int last;
                    // Cooldown is kept per model and side. Example: a trigger at bar 100
                    // suppresses the same model and side at bars 101 and 102 and allows bar 103.
                    // Only triggered results update the timestamp.
                    if (!lastSignalByKey.TryGetValue(rateKey, out last) || i - last >= 3)
                    {
                        V301CausalShadowResult r = V301EvaluateCausalShadow(i, side, model, reason);
                        if (r.Triggered)
                        {
                            lastSignalByKey[rateKey] = i;
                            V301ObserveCausalShadow(x, r);
                            V301WriteCausalShadowRow(x, r);
                        }
                    }
                }
            }
        }

        
        /// <summary>
        /// Writes one row per filter-impact stat, largest N first, skipping null or empty entries.
        /// The filtered stats come from v302CausalFilterImpactStats, which this file only reads.
        /// </summary>
        private void V304WriteCausalFilterImpactSummary()
        {
            if (v302CausalFilterImpactWriter == null) return;
            foreach (V304CausalFilterImpactStat f in v302CausalFilterImpactStats.Values.OrderByDescending(x=>x.N))
            {
                if (f == null || f.N <= 0) continue;
                List<string> row = new List<string>
                {
                    V225ResearchSchemaVersion, v225ResearchRunId, f.Key, f.Model, f.FilterClass, f.Session, f.Regime, f.EdgeFamily,
                    V225I(f.N), V225I(f.Days.Count), "RESEARCH_ONLY|FILTER_IMPACT_FOR_V304_CAUSAL_SHADOW|NO_DAILY_CAP|NO_PRODUCTION_PROMOTION"
                };
                V225WriteRow(v302CausalFilterImpactWriter, row, v302CausalFilterImpactHeaderCount, "V311_CAUSAL_MODEL_FILTER_IMPACT");
                v302CausalFilterImpactRows += 1;
            }
        }

/// <summary>
/// Summarises each aggregated key, ordered by total stress R and then by count. Averages divide by
/// at least 1.
/// </summary>
private void V301WriteCausalShadowSummary()
        {
            if (v301CausalShadowSummaryWriter == null) return;
            foreach (V301CausalShadowStat s in v301CausalShadowStats.Values.OrderByDescending(x => x.SumStressR).ThenByDescending(x => x.N))
            {
                if (s.N <= 0) continue;
                double tpRate = 100.0 * s.TP / Math.Max(1, s.N);
                double stress = s.SumStressR / Math.Max(1, s.N);
                double realistic = s.SumRealisticR / Math.Max(1, s.N);
                // Gates are tested in order. Example: N 12, 4 days and average stress 0.10 fail
                // the 20-signal rule but pass the watch rule, giving CAUSAL_SHADOW_WATCH.
                // Weak-or-bad needs average stress below -0.25 with at least 10 signals.
                string gate = s.N >= 20 && s.Days.Count >= 5 && stress > V354ImpactWeight ? "CAUSAL_SHADOW_PRIORITY_EXTEND_VALIDATION" : s.N >= 10 && s.Days.Count >= 3 && stress > 0.0 ? "CAUSAL_SHADOW_WATCH" : stress < -0.25 && s.N >= 10 ? "CAUSAL_SHADOW_WEAK_OR_BAD" : "CAUSAL_SHADOW_OBSERVE";
                List<string> row = new List<string>
                {
                    V225ResearchSchemaVersion, v225ResearchRunId, s.Key, s.Model, s.Session, s.Regime, s.EdgeFamily, s.MicroCauseStack,
                    V225I(s.N), V225I(s.TP), V225I(s.SL), V225I(s.TIME), V225I(s.Ambiguous), V225F(tpRate), V225F(stress), V225F(realistic),
                    V225F(s.SumMfe / Math.Max(1, s.N)), V225F(s.SumMae / Math.Max(1, s.N)), V225I(s.Days.Count), gate,
                    "RESEARCH_ONLY|CAUSAL_SHADOW_NOT_MOVEMENT_LABELED|NO_AUTO_ROUTE"
                };
                V225WriteRow(v301CausalShadowSummaryWriter, row, v301CausalShadowSummaryHeaderCount, "V311_CAUSAL_ENTRY_MODEL_SHADOW_SUMMARY");
                v301CausalShadowSummaryRows += 1;
            }
        }

        /// <summary>
        /// Compares, per model family, results of the after-entry shadow with results of the causal
        /// all-bar shadow. It must run after both stat collections are filled.
        /// </summary>
        private void V301WriteEntryGapToCausalParity()
        {
            if (v301EntryGapParityWriter == null) return;
            // Aggregate movement side after-entry shadow by model family, then causal all-bar shadow by same family.
            Dictionary<string, double[]> entryByFamily = new Dictionary<string, double[]>(StringComparer.Ordinal);
            foreach (V301EntryGapShadowStat e in v301EntryGapShadowStats.Values)
            {
                if (e == null) continue;
                string fam = V311ParityFamily(e.SuggestedEntryModel);
                double[] a;
                if (!entryByFamily.TryGetValue(fam, out a)) { a = new double[3]; entryByFamily[fam] = a; }
                // Per family: slot 0 is count, slot 1 is triggered count and slot 2 is summed
                // stress R. The causal arrays hold only count and summed stress R.
                a[0] += e.N;
                a[1] += e.Triggered;
                a[2] += e.SumStressR;
            }
            Dictionary<string, double[]> causalByFamily = new Dictionary<string, double[]>(StringComparer.Ordinal);
            Dictionary<string, HashSet<string>> daysByFamily = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (V301CausalShadowStat s in v301CausalShadowStats.Values)
            {
                if (s == null) continue;
                string fam = V311ParityFamily(s.Model);
                double[] a;
                if (!causalByFamily.TryGetValue(fam, out a)) { a = new double[2]; causalByFamily[fam] = a; }
                a[0] += s.N;
                a[1] += s.SumStressR;
                HashSet<string> d;
                if (!daysByFamily.TryGetValue(fam, out d)) { d = new HashSet<string>(StringComparer.Ordinal); daysByFamily[fam] = d; }
                // Days are merged across every causal stat in the family, so a day shared by
                // several models counts once.
                foreach (string day in s.Days) d.Add(day);
            }
            // Rows are written only for families present on the entry-gap side, in ordinal key
            // order. Families seen only in the causal shadow produce no row.
            foreach (KeyValuePair<string, double[]> kv in entryByFamily.OrderBy(k => k.Key))
            {
                double[] c;
                causalByFamily.TryGetValue(kv.Key, out c);
                if (c == null) c = new double[2];
                HashSet<string> days;
                daysByFamily.TryGetValue(kv.Key, out days);
                // Despite the names, both values are average stress R per signal. Example: entry N
                // 40 with summed stress 8 gives 0.20; causal N 10 with summed stress 1 gives 0.10.
                double entryTrig = kv.Value[0] <= 0.0 ? 0.0 : kv.Value[2] / kv.Value[0];
                double causalTrig = c[0] <= 0.0 ? 0.0 : c[1] / c[0];
                // With no causal signals the gate is NO_CAUSAL_TRIGGER. Otherwise both decisive
                // gates need the entry average above V410PaceQuietSecFrac. The causal average must
                // then exceed 0.05 for SURVIVES, or be at most zero for COLLAPSES; everything else
                // is mixed.
                string gate = c[0] <= 0.0 ? "NO_CAUSAL_TRIGGER" : entryTrig > V410PaceQuietSecFrac && causalTrig > 0.05 ? "MOVEMENT_TO_CAUSAL_SURVIVES" : entryTrig > V410PaceQuietSecFrac && causalTrig <= 0.0 ? "MOVEMENT_EDGE_COLLAPSES_CAUSAL" : "MIXED_OR_NEEDS_MORE_DATA";
                List<string> row = new List<string>
                {
                    V225ResearchSchemaVersion, v225ResearchRunId, kv.Key, V225I((int)kv.Value[0]), V225I((int)kv.Value[1]), V225F(entryTrig),
                    V225I((int)c[0]), V225F(causalTrig), V225I(days == null ? 0 : days.Count), gate,
                    "RESEARCH_ONLY|PARITY_BETWEEN_FUTURE_LABEL_ENTRY_GAP_AND_CAUSAL_ALL_BAR_SHADOW|NO_PRODUCTION_PROMOTION"
                };
                V225WriteRow(v301EntryGapParityWriter, row, v301EntryGapParityHeaderCount, "V311_ENTRY_GAP_TO_CAUSAL_PARITY");
                v301EntryGapParityRows += 1;
            }
        }
    }
}
