/*
 * Tracks research candidates bar by bar and writes them out together with trade events, readiness
 * checks and a run manifest. V225MaybeCreateCandidate turns a completed bar's setup options, or
 * its dominant event when there are none, into candidates that each carry ten entry models.
 * V225UpdatePendingCandidates then feeds every later bar to V225AdvanceModels, which fills the
 * models and accumulates their excursions and stop/target results. A candidate is finalized once
 * 76 bars have passed, or earlier and possibly censored through V225FinalizePendingCandidates.
 * Finalization copies model state into flat fields, runs the observers and writes one keyed row.
 * v225PendingCandidates is the queue shared by these steps.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Bars an entry is followed after its fill, with the fill bar counting as held bar 1. A
        /// model becomes Done when held reaches 60.
        /// </summary>
        private const int V225OutcomeBars = 60;
        /// <summary>
        /// Bars after creation in which the touch and break models may fill. Together with the 60
        /// outcome bars, this puts finalization at age 1 + 15 + 60 = 76. By then a model filled as
        /// late as age 16 has held 61 bars.
        /// </summary>
        private const int V225ModelFillBars = 15;

        // One entry model of a research candidate: its fill and the path after the fill.
        private sealed class V225ModelTrack
        {
            public bool Triggered;
            public int EntryBar = -1;
            /// <summary>
            /// Stays NaN until the model fills; every outcome calculation measures from this price.
            /// </summary>
            public double EntryPrice = double.NaN;
            /// <summary>
            /// Running maximum favorable and adverse excursion in ticks since the fill, never below
            /// zero.
            /// </summary>
            public double Mfe;
            public double Mae;
            /// <summary>
            /// Copies of Mfe/Mae taken while held is at most 20, so they stop changing after the
            /// 20th held bar.
            /// </summary>
            public double Mfe20;
            public double Mae20;
            /// <summary>
            /// Stop/target plan results. Each stays OPEN until a stop or target is reached, then
            /// becomes SL, TP or SL_AMBIGUOUS, or TIME at the horizon. A non-OPEN value never
            /// changes again.
            /// </summary>
            public string P20T40 = "OPEN";
            public string P30T60 = "OPEN";
            public string P40T80 = "OPEN";
            /// <summary>
            /// Bar on which P30T60 first left OPEN, or -1 while it has not.
            /// </summary>
            public int P30T60HitBar = -1;
            /// <summary>
            /// Set when held reaches V225OutcomeBars; a Done track ignores all further bars.
            /// </summary>
            public bool Done;
            /// <summary>
            /// Confirmation bar and close, used only by the two confirm-then-next-open models.
            /// Their fill happens on the bar after SetupBar.
            /// </summary>
            public int SetupBar = -1;
            public double SetupPrice = double.NaN;
        }

        /// <summary>
        /// Everything recorded for one candidate: its creation context, a track per entry model,
        /// flat copies of the model results for the output row, and regime fields.
        /// </summary>
        private sealed class V225ResearchCandidate
        {
            public int Id;
            /// <summary>
            /// Built as bar|side|family, for example 1200|1|POC_REVERSION, and also used as the
            /// dedupe key in v225CandidateKeys.
            /// </summary>
            public string Key = "NONE";
            public string EpisodeKey = "NONE";
            public int CreatedBar = -1;
            public DateTime CreatedTime = DateTime.MinValue;
            /// <summary>
            /// Always nonzero. A positive value is treated as long and a negative one as short in
            /// every price calculation below.
            /// </summary>
            public int Side;
            public string Family = "NONE";
            public string DecisionSetup = "NONE";
            public double Score;
            public bool SelectorMatch;
            public string TimePhase = "TIME_NA";
            public string AuctionRegime = "NA";
            public string EdgeTag = "NO_EDGE";
            public string EdgeTf = "TF_NONE";
            public string EdgeLevel = "LVL_NONE";
            public string EdgeState = "STATE_NONE";
            /// <summary>
            /// NaN when no edge was captured. The edge-touch, edge-reclaim and halfback models then
            /// never fill.
            /// </summary>
            public double EdgePrice = double.NaN;
            public double CreatedOpen = double.NaN;
            public double CreatedHigh = double.NaN;
            public double CreatedLow = double.NaN;
            public double CreatedClose = double.NaN;
            public string Lane = "CONTEXT_SAMPLE";
            public string FinalizeReason = "NONE";
            /// <summary>
            /// True only when finalization was forced early while at least one filled model had not
            /// yet reached Done.
            /// </summary>
            public bool Censored;
            /// <summary>
            /// Holds one track per name in V225Models, created with the candidate and looked up by
            /// exact name.
            /// </summary>
            public readonly Dictionary<string, V225ModelTrack> Models = new Dictionary<string, V225ModelTrack>(StringComparer.Ordinal);

            /// <summary>
            /// Flat mirrors of the NEXT_OPEN track, refreshed by V225SyncCandidateFields.
            /// EntryConfirmed is the exception: it is set once at creation.
            /// </summary>
            public bool EntryReady;
            public bool EntryConfirmed;
            public int EntryBar = -1;
            public double EntryPrice = double.NaN;
            public double Mfe60;
            public double Mae60;
            public string P20T40 = "OPEN";
            public string P30T60 = "OPEN";
            public string P40T80 = "OPEN";

            /// <summary>
            /// Retest fields mirror EDGE_TOUCH_LIMIT_ACTUAL, Break fields mirror CONFIRM_BREAK_1T,
            /// and BreakRetest fields mirror BREAK_RETEST_LIMIT_ACTUAL.
            /// </summary>
            public bool RetestTriggered;
            public int RetestEntryBar = -1;
            public double RetestEntryPrice = double.NaN;
            public bool BreakTriggered;
            public int BreakEntryBar = -1;
            public double BreakEntryPrice = double.NaN;
            public bool BreakRetestTriggered;
            public int BreakRetestEntryBar = -1;
            public double BreakRetestEntryPrice = double.NaN;

            public bool BreakRetestNextOpenTriggered;
            public int BreakRetestNextOpenEntryBar = -1;
            public double BreakRetestNextOpenEntryPrice = double.NaN;
            public double BreakRetestNextOpenMfe60;
            public double BreakRetestNextOpenMae60;
            public string BreakRetestNextOpenP30T60 = "OPEN";

            public bool EdgeReclaimNextOpenTriggered;
            public int EdgeReclaimNextOpenEntryBar = -1;
            public double EdgeReclaimNextOpenEntryPrice = double.NaN;
            public double EdgeReclaimNextOpenMfe60;
            public double EdgeReclaimNextOpenMae60;
            public string EdgeReclaimNextOpenP30T60 = "OPEN";

            public bool MicroPullback3Triggered;
            public int MicroPullback3EntryBar = -1;
            public double MicroPullback3EntryPrice = double.NaN;
            public double MicroPullback3Mfe60;
            public double MicroPullback3Mae60;
            public string MicroPullback3P30T60 = "OPEN";

            public bool MicroPullback5Triggered;
            public int MicroPullback5EntryBar = -1;
            public double MicroPullback5EntryPrice = double.NaN;
            public double MicroPullback5Mfe60;
            public double MicroPullback5Mae60;
            public string MicroPullback5P30T60 = "OPEN";

            public bool MicroPullback8Triggered;
            public int MicroPullback8EntryBar = -1;
            public double MicroPullback8EntryPrice = double.NaN;
            public double MicroPullback8Mfe60;
            public double MicroPullback8Mae60;
            public string MicroPullback8P30T60 = "OPEN";

            public bool ReclaimHalfbackTriggered;
            public int ReclaimHalfbackEntryBar = -1;
            public double ReclaimHalfbackEntryPrice = double.NaN;
            public double ReclaimHalfbackMfe60;
            public double ReclaimHalfbackMae60;
            public string ReclaimHalfbackP30T60 = "OPEN";

            /// <summary>
            /// Regime fields are not assigned in this file. They are written to the row after
            /// V348ApplyCandidateRegimeAndDrift has run on the candidate.
            /// </summary>
            public string V348MacroRegime = "MACRO_UNKNOWN";
            public int V348MacroSide;
            public double V348MacroStrength;
            public string V348RegimeReason = "NONE";
            public string V348RelSide = "NEUTRAL";
            public int V348DayDriftN;
            public double V348DayDriftR;
            public double V348ExcessR;
            public string V350EffectiveRegime = "UNKNOWN";
            public int V350EffectiveSide;
            public double V350EffectiveStrength;
            public string V350RegimeSource = "NONE";
            public string V350RelSide = "NEUTRAL";
            public bool V350Transition;
        }

        /// <summary>
        /// Names of the ten entry models. The same strings key Models and are looked up literally
        /// in V225AdvanceModels, V225SyncCandidateFields and the row writer, so renaming one means
        /// changing every lookup.
        /// </summary>
        private static readonly string[] V225Models = new string[] { "NEXT_OPEN", "CONFIRM_BREAK_1T", "EDGE_TOUCH_LIMIT_ACTUAL", "BREAK_RETEST_LIMIT_ACTUAL",
            "BREAK_RETEST_CONFIRM_NEXT_OPEN", "EDGE_RECLAIM_NEXT_OPEN", "MICRO_PULLBACK_3T", "MICRO_PULLBACK_5T", "MICRO_PULLBACK_8T", "EDGE_RECLAIM_HALFBACK" };

        // Research candidates of a completed bar: each routed setup option of the bar, or the dominant event when no setup exists.
        private void V225MaybeCreateCandidate(BarOfSnapshot snap)
        {
            // Nothing is created when research mode is off, the snapshot is missing or the tick
            // size is not positive. The same holds when no feature snapshot exists for the bar.
            if (!EnableResearchMode || snap == null || TickSize <= 0.0) return;
            V238ResearchFeatureSnapshot f = V238FeatureForSnapshot(snap);
            if (f == null) return;
            V221DecisionAudit audit = V238ResolveResearchDecisionAudit(snap);
            V216QBarState state = V270CaptureCurrentContext(snap);
            List<V238SetupOption> options;
            v238SetupOptionsByBar.TryGetValue(snap.BarIndex, out options);
            // Keeps only non-null options with a side and a real family, highest score first.
            // OrderByDescending is stable, so ties keep their stored order. Index 0 is therefore
            // the bar's best option.
            List<V238SetupOption> usable = options == null ? new List<V238SetupOption>()
                : options.Where(x => x != null && x.Side != 0 && !string.IsNullOrEmpty(x.Family) && x.Family != "NONE").OrderByDescending(x => x.Score).ToList();
            bool observation = false;
            // With no usable option, the dominant event stands in as a single observation
            // candidate whose family is EVENT_OBSERVATION_ plus the event code. The row writer
            // later tags that prefix as DOMINANT_EVENT.
            if (usable.Count == 0 && f.DominantEventSide != 0 && f.DominantEventCode != "NONE")
            {
                usable.Add(new V238SetupOption { Family = "EVENT_OBSERVATION_" + f.DominantEventCode, Code = f.DominantEventCode, Side = f.DominantEventSide, Score = f.DominantEventScore, Reason = "DOMINANT_EVENT" });
                observation = true;
            }
            for (int i = 0; i < usable.Count; i++)
            {
                V238SetupOption o = usable[i];
                // The key ties a candidate to bar, side and family, so an option seen again for
                // the same bar is skipped. A veto is registered only on the first sighting of a
                // key.
                string key = snap.BarIndex.ToString(CultureInfo.InvariantCulture) + "|" + o.Side.ToString(CultureInfo.InvariantCulture) + "|" + o.Family;
                if (!v225CandidateKeys.Add(key)) continue;
                if (o.V270Vetoed) V270RegisterCandidateVetoDetection(state, f, o.Family, o.Side, o.Score, o.V270VetoIds, true);
                V225ResearchCandidate c = new V225ResearchCandidate();
                c.Id = v225NextCandidateId++;
                c.Key = key;
                c.CreatedBar = snap.BarIndex;
                c.CreatedTime = snap.Time;
                c.Side = o.Side;
                c.Family = o.Family;
                c.Score = o.Score;
                c.DecisionSetup = audit == null ? "NONE" : (audit.Setup ?? "NONE");
                // SelectorMatch requires the chart-confirmed setup of the feature snapshot to
                // agree exactly on side and family. EntryConfirmed further requires that the
                // option was not vetoed.
                c.SelectorMatch = f.SetupChartConfirmed && f.SetupSide == o.Side && string.Equals(f.SetupFamily, o.Family, StringComparison.Ordinal);
                c.EntryConfirmed = c.SelectorMatch && !o.V270Vetoed;
                // Context values come from the captured state when there is one and otherwise fall
                // back to defaults. TimePhase falls back to the feature snapshot instead.
                c.TimePhase = state == null ? f.TimePhase : state.TimePhase;
                c.AuctionRegime = state == null ? "NA" : state.AuctionRegime;
                c.EdgeTag = state == null ? "NO_EDGE" : state.EdgeTag;
                c.EdgeTf = state == null ? "TF_NONE" : state.EdgeTF;
                c.EdgeLevel = state == null ? "LVL_NONE" : state.EdgeLevel;
                c.EdgeState = state == null ? "STATE_NONE" : state.EdgeState;
                c.EdgePrice = state == null ? double.NaN : state.EdgePrice;
                c.CreatedOpen = snap.Open; c.CreatedHigh = snap.High; c.CreatedLow = snap.Low; c.CreatedClose = snap.Close;
                c.EpisodeKey = V229EpisodeKey(snap.BarIndex, c.Side, c.Family, c.EdgeTag);
                c.Lane = V229CandidateLane(audit, f.AlignedTrueEventCount > 0);
                // Every candidate gets a fresh, unfilled track for each model before it joins the
                // pending list.
                foreach (string m in V225Models) c.Models[m] = new V225ModelTrack();
                v225PendingCandidates.Add(c);
                v226CandidatesCreated++;
                // Because usable is sorted by score, i > 0 means a lower-scored alternative to the
                // bar's best option.
                if (i > 0) v238AlternativeCandidatesCreated++;
                if (observation) v238EventObservationCandidatesCreated++;
                V227RegisterCandidateLink(c);
                V254RegisterCandidateSemantic(c);
            }
            // Counts the bar once even when every key was a duplicate and no candidate was
            // created.
            if (usable.Count > 0) v225BarsWithCandidate++;
        }

        // Follows every open candidate on the completed bar: model fills, outcome paths, and finalization when complete.
        private void V225UpdatePendingCandidates(BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0.0 || v225PendingCandidates.Count == 0) return;
            // Walks the list backward so that RemoveAt does not shift candidates that are still to
            // be visited.
            for (int i = v225PendingCandidates.Count - 1; i >= 0; i--)
            {
                V225ResearchCandidate c = v225PendingCandidates[i];
                if (c == null) { v225PendingCandidates.RemoveAt(i); continue; }
                // The creation bar itself is skipped, so age is always at least 1 and NEXT_OPEN
                // fills at the open of the next bar.
                if (snap.BarIndex <= c.CreatedBar) continue;
                V225AdvanceModels(c, snap);
                // The order matters: models advance first, flat fields are refreshed next, and
                // frozen-trigger observation then sees the updated candidate.
                V225SyncCandidateFields(c);
                V267ObserveFrozenTriggers(c, snap);
                // At age 76, every model that could fill has held 60 bars, so the candidate
                // finalizes as complete and uncensored.
                if (snap.BarIndex - c.CreatedBar >= 1 + V225ModelFillBars + V225OutcomeBars)
                {
                    v225PendingCandidates.RemoveAt(i);
                    V225FinalizeCandidate(c, "OUTCOME_COMPLETE", false);
                }
            }
        }

        private void V225FinalizePendingCandidates(string reason)
        {
            // Drains every pending candidate whatever its age and marks the finalization as
            // forced. A candidate counts as censored only if one of its filled models is still
            // short of its horizon.
            for (int i = v225PendingCandidates.Count - 1; i >= 0; i--)
            {
                V225ResearchCandidate c = v225PendingCandidates[i];
                v225PendingCandidates.RemoveAt(i);
                if (c != null) V225FinalizeCandidate(c, reason ?? "FINALIZE", true);
            }
        }

        private void V225AdvanceModels(V225ResearchCandidate c, BarOfSnapshot b)
        {
            int side = c.Side;
            double tick = TickSize;
            int age = b.BarIndex - c.CreatedBar;
            bool inFillWindow = age <= V225ModelFillBars;
            // The break level is one tick beyond the creation bar's extreme. A long with high
            // 100.00 and tick 0.25 gives 100.25; a short with low 99.00 gives 98.75.
            double breakLevel = side > 0 ? c.CreatedHigh + tick : c.CreatedLow - tick;
            double edge = c.EdgePrice;
            // A price is touched when it lies within the bar's low-high range. NaN never touches,
            // which keeps edge models unfilled when there is no edge.
            Func<double, bool> touches = p => !double.IsNaN(p) && b.Low <= p && b.High >= p;

            V225ModelTrack t = c.Models["NEXT_OPEN"];
            // Fills only at age 1, at that bar's open.
            if (!t.Triggered && age == 1) V225Fill(t, b.BarIndex, b.Open);

            t = c.Models["CONFIRM_BREAK_1T"];
            // Fills at the break level, or at the open when the bar gaps through it. A long break
            // of 100.25 with an open of 100.50 fills at 100.50.
            if (!t.Triggered && inFillWindow && (side > 0 ? b.High >= breakLevel : b.Low <= breakLevel))
                V225Fill(t, b.BarIndex, side > 0 ? Math.Max(b.Open, breakLevel) : Math.Min(b.Open, breakLevel));

            t = c.Models["EDGE_TOUCH_LIMIT_ACTUAL"];
            if (!t.Triggered && inFillWindow && touches(edge)) V225Fill(t, b.BarIndex, edge);

            V225ModelTrack brk = c.Models["CONFIRM_BREAK_1T"];
            t = c.Models["BREAK_RETEST_LIMIT_ACTUAL"];
            // Places a limit back at the creation bar's extreme. It fills only on a bar after the
            // break fill, so the break and the retest never share a bar.
            if (!t.Triggered && inFillWindow && brk.Triggered && b.BarIndex > brk.EntryBar && touches(breakLevel - side * tick))
                V225Fill(t, b.BarIndex, breakLevel - side * tick);

            t = c.Models["BREAK_RETEST_CONFIRM_NEXT_OPEN"];
            V225ModelTrack brt = c.Models["BREAK_RETEST_LIMIT_ACTUAL"];
            // Works in two stages. After the retest fill (the same bar is allowed), the first
            // close beyond the break level inside the window is recorded as the setup, and the
            // next bar's open is the fill. The fill branch is not limited to the window, so a
            // setup at age 15 fills at age 16.
            if (!t.Triggered && t.SetupBar >= 0 && b.BarIndex == t.SetupBar + 1) V225Fill(t, b.BarIndex, b.Open);
            else if (!t.Triggered && t.SetupBar < 0 && inFillWindow && brt.Triggered && b.BarIndex >= brt.EntryBar && side * (b.Close - breakLevel) > 0)
            { t.SetupBar = b.BarIndex; t.SetupPrice = b.Close; }

            t = c.Models["EDGE_RECLAIM_NEXT_OPEN"];
            // Uses the same two stages around the edge. A bar that touches the edge and closes
            // beyond it in the trade's direction is the setup, and the following open is the fill.
            if (!t.Triggered && t.SetupBar >= 0 && b.BarIndex == t.SetupBar + 1) V225Fill(t, b.BarIndex, b.Open);
            else if (!t.Triggered && t.SetupBar < 0 && inFillWindow && touches(edge) && side * (b.Close - edge) > 0)
            { t.SetupBar = b.BarIndex; t.SetupPrice = b.Close; }

            foreach (int n in new int[] { 3, 5, 8 })
            {
                t = c.Models["MICRO_PULLBACK_" + n.ToString(CultureInfo.InvariantCulture) + "T"];
                // Sets a limit n ticks against the trade from the creation close. For a long with
                // close 100.00, tick 0.25 and n = 3 this is 99.25; for a short it is 100.75.
                double limit = c.CreatedClose - side * n * tick;
                if (!t.Triggered && inFillWindow && touches(limit)) V225Fill(t, b.BarIndex, limit);
            }

            t = c.Models["EDGE_RECLAIM_HALFBACK"];
            if (!double.IsNaN(edge))
            {
                // Takes the midpoint of the edge and the creation close and snaps it to the tick
                // grid with Math.Round's default to-even rounding. Edge 99.00 and close 100.25
                // give 99.625, which is 398.5 ticks; that rounds to 398, so the limit is 99.50.
                double half = Math.Round(((edge + c.CreatedClose) / 2.0) / tick) * tick;
                if (!t.Triggered && inFillWindow && touches(half)) V225Fill(t, b.BarIndex, half);
            }

            // Outcomes advance after all the fills, so a model filled on this bar starts counting
            // on the same bar.
            foreach (V225ModelTrack m in c.Models.Values) V225AdvanceOutcome(m, side, b);
        }

        /// <summary>
        /// Records only the entry. Every caller checks !Triggered first, so a fill is never
        /// overwritten.
        /// </summary>
        private static void V225Fill(V225ModelTrack t, int bar, double price)
        {
            t.Triggered = true;
            t.EntryBar = bar;
            t.EntryPrice = price;
        }

        // Excursions in ticks after the fill; stop/target plans 20/40, 30/60, 40/80 (both in one bar counts as a stop, neither within the horizon is TIME).
        private void V225AdvanceOutcome(V225ModelTrack t, int side, BarOfSnapshot b)
        {
            // Skips unfilled or finished tracks and bars before the fill. The fill bar is held bar
            // 1, and its full high-low range counts.
            if (!t.Triggered || t.Done || b.BarIndex < t.EntryBar) return;
            int held = b.BarIndex - t.EntryBar + 1;
            // Excursions use the bar's extremes against the entry. A long entry at 100.00 with
            // high 101.00, low 99.50 and tick 0.25 gives 4 favorable and 2 adverse ticks.
            double fav = side > 0 ? (b.High - t.EntryPrice) / TickSize : (t.EntryPrice - b.Low) / TickSize;
            double adv = side > 0 ? (t.EntryPrice - b.Low) / TickSize : (b.High - t.EntryPrice) / TickSize;
            t.Mfe = Math.Max(t.Mfe, Math.Max(0.0, fav));
            t.Mae = Math.Max(t.Mae, Math.Max(0.0, adv));
            if (held <= 20) { t.Mfe20 = t.Mfe; t.Mae20 = t.Mae; }
            // Each plan checks this bar's excursions and keeps its first result, so a later bar
            // cannot turn SL into TP. A long entry at 100.00 with a low of 92.50 is 30 adverse
            // ticks: 20/40 and 30/60 become SL while 40/80 stays OPEN.
            t.P20T40 = V225PlanStatus(t.P20T40, adv, fav, 20, 40);
            string before = t.P30T60;
            t.P30T60 = V225PlanStatus(t.P30T60, adv, fav, 30, 60);
            // Records only the first resolution bar, because the previous value is compared with
            // OPEN.
            if (before == "OPEN" && t.P30T60 != "OPEN") t.P30T60HitBar = b.BarIndex;
            t.P40T80 = V225PlanStatus(t.P40T80, adv, fav, 40, 80);
            // At 60 held bars, any unresolved plan becomes TIME and the track stops taking bars.
            if (held >= V225OutcomeBars)
            {
                if (t.P20T40 == "OPEN") t.P20T40 = "TIME";
                if (t.P30T60 == "OPEN") t.P30T60 = "TIME";
                if (t.P40T80 == "OPEN") t.P40T80 = "TIME";
                t.Done = true;
            }
        }

        private static string V225PlanStatus(string status, double adverseTicks, double favorableTicks, int stopTicks, int targetTicks)
        {
            // A resolved status is returned unchanged. When stop and target are both reached in
            // one bar, their order inside the bar is unknown, so the result is reported as
            // SL_AMBIGUOUS.
            if (status != "OPEN") return status;
            bool stop = adverseTicks >= stopTicks, target = favorableTicks >= targetTicks;
            if (stop && target) return "SL_AMBIGUOUS";
            return stop ? "SL" : target ? "TP" : "OPEN";
        }

        private void V225SyncCandidateFields(V225ResearchCandidate c)
        {
            // NEXT_OPEN is the primary model, and its results fill the unprefixed entry and
            // outcome fields. Break, edge-touch and break-retest copy only their fill data; the
            // other models also copy excursions and the 30/60 plan.
            V225ModelTrack t = c.Models["NEXT_OPEN"];
            c.EntryReady = t.Triggered; c.EntryBar = t.EntryBar; c.EntryPrice = t.EntryPrice; c.Mfe60 = t.Mfe; c.Mae60 = t.Mae;
            c.P20T40 = t.P20T40; c.P30T60 = t.P30T60; c.P40T80 = t.P40T80;
            t = c.Models["CONFIRM_BREAK_1T"]; c.BreakTriggered = t.Triggered; c.BreakEntryBar = t.EntryBar; c.BreakEntryPrice = t.EntryPrice;
            t = c.Models["EDGE_TOUCH_LIMIT_ACTUAL"]; c.RetestTriggered = t.Triggered; c.RetestEntryBar = t.EntryBar; c.RetestEntryPrice = t.EntryPrice;
            t = c.Models["BREAK_RETEST_LIMIT_ACTUAL"]; c.BreakRetestTriggered = t.Triggered; c.BreakRetestEntryBar = t.EntryBar; c.BreakRetestEntryPrice = t.EntryPrice;
            t = c.Models["BREAK_RETEST_CONFIRM_NEXT_OPEN"]; c.BreakRetestNextOpenTriggered = t.Triggered; c.BreakRetestNextOpenEntryBar = t.EntryBar; c.BreakRetestNextOpenEntryPrice = t.EntryPrice;
            c.BreakRetestNextOpenMfe60 = t.Mfe; c.BreakRetestNextOpenMae60 = t.Mae; c.BreakRetestNextOpenP30T60 = t.P30T60;
            t = c.Models["EDGE_RECLAIM_NEXT_OPEN"]; c.EdgeReclaimNextOpenTriggered = t.Triggered; c.EdgeReclaimNextOpenEntryBar = t.EntryBar; c.EdgeReclaimNextOpenEntryPrice = t.EntryPrice;
            c.EdgeReclaimNextOpenMfe60 = t.Mfe; c.EdgeReclaimNextOpenMae60 = t.Mae; c.EdgeReclaimNextOpenP30T60 = t.P30T60;
            t = c.Models["MICRO_PULLBACK_3T"]; c.MicroPullback3Triggered = t.Triggered; c.MicroPullback3EntryBar = t.EntryBar; c.MicroPullback3EntryPrice = t.EntryPrice;
            c.MicroPullback3Mfe60 = t.Mfe; c.MicroPullback3Mae60 = t.Mae; c.MicroPullback3P30T60 = t.P30T60;
            t = c.Models["MICRO_PULLBACK_5T"]; c.MicroPullback5Triggered = t.Triggered; c.MicroPullback5EntryBar = t.EntryBar; c.MicroPullback5EntryPrice = t.EntryPrice;
            c.MicroPullback5Mfe60 = t.Mfe; c.MicroPullback5Mae60 = t.Mae; c.MicroPullback5P30T60 = t.P30T60;
            t = c.Models["MICRO_PULLBACK_8T"]; c.MicroPullback8Triggered = t.Triggered; c.MicroPullback8EntryBar = t.EntryBar; c.MicroPullback8EntryPrice = t.EntryPrice;
            c.MicroPullback8Mfe60 = t.Mfe; c.MicroPullback8Mae60 = t.Mae; c.MicroPullback8P30T60 = t.P30T60;
            t = c.Models["EDGE_RECLAIM_HALFBACK"]; c.ReclaimHalfbackTriggered = t.Triggered; c.ReclaimHalfbackEntryBar = t.EntryBar; c.ReclaimHalfbackEntryPrice = t.EntryPrice;
            c.ReclaimHalfbackMfe60 = t.Mfe; c.ReclaimHalfbackMae60 = t.Mae; c.ReclaimHalfbackP30T60 = t.P30T60;
        }

        private void V225FinalizeCandidate(V225ResearchCandidate c, string reason, bool censored)
        {
            c.FinalizeReason = reason;
            // A forced finalization in which no model filled, or every filled model is Done,
            // counts as completed rather than censored.
            c.Censored = censored && c.Models.Values.Any(m => m.Triggered && !m.Done);
            // Syncs again so the flat fields hold the latest state before anything reads them.
            V225SyncCandidateFields(c);
            if (c.Censored) v226CandidatesCensored++; else v226CandidatesCompleted++;
            // The regime step and the observers run before the row is written, so whatever they
            // set on the candidate appears in the row.
            V348ApplyCandidateRegimeAndDrift(c);
            v348FinalizedCandidatesForBackfill.Add(c);
            V267ObserveFrozenOutcomes(c);
            V271ObserveVetoOutcomes(c);
            V271WriteDestinationJourney(c);
            V255ObserveDiscovery(c);
            V225WriteCandidateRow(c);
        }

        private void V225WriteCandidateRow(V225ResearchCandidate c)
        {
            // No row is written without a candidate writer, though the counters and observers in
            // finalization have already run.
            if (v225CandidateWriter == null) return;
            // The feature snapshot, audit and bar snapshot are looked up again by the creation
            // bar. Any of them may be missing, and their columns then read NA.
            V238ResearchFeatureSnapshot f = V238GetOrCaptureFeatureSnapshot(c.CreatedBar, c.Side);
            V221DecisionAudit a;
            v221DecisionAuditByBar.TryGetValue(c.CreatedBar, out a);
            BarOfSnapshot s = V301GetSnapshot(c.CreatedBar);
            Dictionary<string, string> v = new Dictionary<string, string>(StringComparer.Ordinal);
            // Values are keyed by column name and laid out in header order only later. The
            // assignment order here therefore does not matter, and keys missing from the header
            // are never written.
            v["SchemaVersion"] = V225ResearchSchemaVersion; v["RunId"] = v225ResearchRunId; v["CandidateId"] = V225I(c.Id); v["CandidateKey"] = c.Key;
            v["CreatedTime"] = V225T(c.CreatedTime); v["TradingDay"] = V225D(c.CreatedTime); v["CreatedBar"] = V225I(c.CreatedBar); v["Side"] = V225I(c.Side);
            v["RawSetup"] = c.Family; v["Family"] = c.Family; v["DecisionSetup"] = c.DecisionSetup; v["FamilySource"] = c.Family.StartsWith("EVENT_OBSERVATION_", StringComparison.Ordinal) ? "DOMINANT_EVENT" : "SETUP_OPTION";
            // Grade bands are: 80 and above is A, 65 up to 80 is B, and anything lower is C. A
            // score of 72 gives B.
            v["Score"] = V225F(c.Score); v["Grade"] = c.Score >= 80 ? "A" : c.Score >= 65 ? "B" : "C";
            v["V347TradeModeCandidate"] = V347TradeModeFromOutcomes(c);
            v["V348MacroRegime"] = c.V348MacroRegime; v["V348MacroStrength"] = V225F(c.V348MacroStrength); v["V348MacroSide"] = V225I(c.V348MacroSide); v["V348RelSide"] = c.V348RelSide;
            v["V348DayDriftR"] = V225F(c.V348DayDriftR); v["V348ExcessR"] = V225F(c.V348ExcessR); v["V348DayDriftN"] = V225I(c.V348DayDriftN); v["V348RegimeReason"] = c.V348RegimeReason;
            v["V350EffectiveRegime"] = c.V350EffectiveRegime; v["V350EffectiveStrength"] = V225F(c.V350EffectiveStrength); v["V350EffectiveSide"] = V225I(c.V350EffectiveSide);
            v["V350RelSide"] = c.V350RelSide; v["V350RegimeSource"] = c.V350RegimeSource; v["V350Transition"] = V225B(c.V350Transition);
            // Decision reads NO_AUDIT when there is no audit. The audit-detail block below is then
            // skipped, and its columns come out NA.
            v["Decision"] = a == null ? "NO_AUDIT" : a.Decision; v["CandidateLane"] = c.Lane; v["EpisodeKey"] = c.EpisodeKey;
            v["IndependentTrigger"] = V225B(f != null && f.AlignedTrueEventCount > 0); v["SelectorMatch"] = V225B(c.SelectorMatch); v["EntryConfirmed"] = V225B(c.EntryConfirmed);
            if (a != null)
            {
                v["LocationPass"] = V225B(a.LocationPassed); v["EventPass"] = V225B(a.EventPassed); v["StructurePass"] = V225B(a.StructurePassed);
                v["MomentumPass"] = V225B(a.MomentumPassed); v["HTFPass"] = V225B(a.HtfPassed); v["CooldownPass"] = V225B(a.CooldownPassed);
                v["LocationSide"] = V225I(a.LocationSide); v["FlowSide"] = V225I(a.FlowSide); v["FlowScore"] = V225F(a.FlowScore);
                v["MomentumSide"] = V225I(a.MomentumSide); v["MomentumScore"] = V225F(a.MomentumScore); v["MomentumTag"] = a.MomentumTag;
                v["HTF15Side"] = V225I(a.Htf15Side); v["HTF15Score"] = V225F(a.Htf15Score); v["HTF15Structure"] = a.Htf15Structure;
                v["StructureState"] = a.StructureState; v["StructureEvent"] = a.StructureEvent; v["ThreeDriveSide"] = V225I(a.ThreeDriveSide);
                v["ThreeDriveConfirmed"] = V225B(a.ThreeDriveConfirmed); v["ThreeDriveFirstTouch"] = V225B(a.ThreeDriveFirstTouch); v["ThreeDriveRetest"] = V225B(a.ThreeDriveRetest);
                v["TimePhase"] = a.TimePhase; v["TimeScore"] = V225F(a.TimeScore); v["FreshTriggerCount"] = V225I(a.FreshTriggerCount); v["EventCount"] = V225I(a.EventCount);
                v["AbsorptionTrigger"] = V225B(a.AbsorptionTrigger); v["AbsorptionSide"] = V225I(a.AbsorptionSide); v["AbsorptionScore"] = V225F(a.AbsorptionScore);
                v["BigTradeTrigger"] = V225B(a.BigTradeTrigger); v["BigTradeSide"] = V225I(a.BigTradeSide); v["BigTradeVolume"] = V225F(a.BigTradeVolume); v["BigTradeSource"] = a.BigTradeSource;
                v["CumDelta"] = V225F(a.CumulativeDelta); v["SessionCumDelta"] = V225F(a.SessionCumulativeDelta); v["DepthAvailable"] = V225B(a.DomDataAvailable);
            }
            v["EdgeTag"] = c.EdgeTag; v["EdgeTF"] = c.EdgeTf; v["EdgeLevel"] = c.EdgeLevel; v["EdgeState"] = c.EdgeState; v["EdgePrice"] = V225F(c.EdgePrice);
            if (f != null)
            {
                // Each trigger flag is true when the feature's side matches the candidate side.
                v["SweepSide"] = V225I(f.SweepSide); v["SweepScore"] = V225F(f.SweepScore); v["SweepTrigger"] = V225B(f.SweepSide == c.Side);
                v["RejectionSide"] = V225I(f.RejectionSide); v["RejectionScore"] = V225F(f.RejectionScore); v["RejectionTrigger"] = V225B(f.RejectionSide == c.Side);
                v["BigTradePrice"] = V225F(f.BigTradePrice); v["DeltaEfficiency"] = V225F(f.DeltaEfficiency);
                v["AggressionFailureScore"] = V225F(f.AggressionFailureScore); v["AggressionFailureSide"] = V225I(f.AggressionFailureSide);
            }
            if (s != null)
            {
                v["BarDelta"] = V225F(s.Delta); v["Volume"] = V225F(s.Buy + s.Sell); v["BuyVolume"] = V225F(s.Buy); v["SellVolume"] = V225F(s.Sell);
            }
            v["DataQuality"] = V225DataQuality(); v["AuctionRegime"] = c.AuctionRegime;
            v["CandidateOpen"] = V225F(c.CreatedOpen); v["CandidateHigh"] = V225F(c.CreatedHigh); v["CandidateLow"] = V225F(c.CreatedLow); v["CandidateClose"] = V225F(c.CreatedClose);
            v["EntryBar"] = V225I(c.EntryBar); v["EntryPrice"] = V225F(c.EntryPrice);
            V225ModelTrack t0 = c.Models["NEXT_OPEN"];
            bool primaryDone = t0.Done;
            // A model that never filled counts as complete here; only filled models that are not
            // yet Done make this false.
            bool allDone = c.Models.Values.All(m => !m.Triggered || m.Done);
            v["OutcomeComplete"] = V225B(!c.Censored); v["PrimaryOutcomeComplete60"] = V225B(primaryDone); v["AllEntryModelsComplete75"] = V225B(allDone);
            // Forward bars are counted up to v225LastResearchBar and never go below 0.
            v["AvailableForwardBars"] = V225I(Math.Max(0, v225LastResearchBar - c.CreatedBar)); v["CensoredEndOfData"] = V225B(c.Censored);
            v["OutcomeIntegrity"] = c.Censored ? "CENSORED" : "COMPLETE"; v["FinalizeReason"] = c.FinalizeReason;
            // Both the unsuffixed and the 60 columns come from the full-horizon Mfe/Mae of the
            // NEXT_OPEN track.
            v["MaxFavorableTicks"] = V225F(t0.Mfe); v["MaxAdverseTicks"] = V225F(t0.Mae); v["MFE20"] = V225F(t0.Mfe20); v["MAE20"] = V225F(t0.Mae20);
            v["MFE60"] = V225F(t0.Mfe); v["MAE60"] = V225F(t0.Mae);
            v["Plan20_40"] = t0.P20T40; v["Plan30_60"] = t0.P30T60; v["Plan30_60HitBar"] = V225I(t0.P30T60HitBar); v["Plan40_80"] = t0.P40T80;
            V225ModelRowValues(v, "Break", c.Models["CONFIRM_BREAK_1T"]);
            V225ModelRowValues(v, "Retest", c.Models["EDGE_TOUCH_LIMIT_ACTUAL"]);
            V225ModelRowValues(v, "BreakRetest", c.Models["BREAK_RETEST_LIMIT_ACTUAL"]);
            V225ModelRowValues(v, "BreakRetestNextOpen", c.Models["BREAK_RETEST_CONFIRM_NEXT_OPEN"]);
            V225ModelRowValues(v, "EdgeReclaimNextOpen", c.Models["EDGE_RECLAIM_NEXT_OPEN"]);
            V225ModelRowValues(v, "MicroPullback3", c.Models["MICRO_PULLBACK_3T"]);
            V225ModelRowValues(v, "MicroPullback5", c.Models["MICRO_PULLBACK_5T"]);
            V225ModelRowValues(v, "MicroPullback8", c.Models["MICRO_PULLBACK_8T"]);
            V225ModelRowValues(v, "ReclaimHalfback", c.Models["EDGE_RECLAIM_HALFBACK"]);
            // Confirmation bars and closes of the two confirm models are written even when no fill
            // followed.
            v["BreakRetestConfirmSeen"] = V225B(c.Models["BREAK_RETEST_CONFIRM_NEXT_OPEN"].SetupBar >= 0);
            v["BreakRetestConfirmBar"] = V225I(c.Models["BREAK_RETEST_CONFIRM_NEXT_OPEN"].SetupBar);
            v["BreakRetestConfirmClose"] = V225F(c.Models["BREAK_RETEST_CONFIRM_NEXT_OPEN"].SetupPrice);
            v["EdgeReclaimSeen"] = V225B(c.Models["EDGE_RECLAIM_NEXT_OPEN"].SetupBar >= 0);
            v["EdgeReclaimBar"] = V225I(c.Models["EDGE_RECLAIM_NEXT_OPEN"].SetupBar);
            v["EdgeReclaimClose"] = V225F(c.Models["EDGE_RECLAIM_NEXT_OPEN"].SetupPrice);

            List<string> header = V225CandidateHeader();
            // The header ends with the V238 feature columns. The base part is filled from the
            // dictionary, with missing or null values written as NA. The feature values are then
            // appended in their own order.
            int baseCount = header.Count - V238ResearchFeatureHeader("V238").Count;
            List<string> row = new List<string>(header.Count);
            for (int i = 0; i < baseCount; i++)
            {
                string val;
                row.Add(v.TryGetValue(header[i], out val) && val != null ? val : "NA");
            }
            row.AddRange(V238ResearchFeatureValues(f));
            V225WriteRow(v225CandidateWriter, row, v225CandidateHeaderCount, "CANDIDATE");
            v225CandidateRows++;
        }

        /// <summary>
        /// Writes one per-model column set under a prefix, such as BreakTriggered or
        /// BreakPlan30_60.
        /// </summary>
        private void V225ModelRowValues(Dictionary<string, string> v, string prefix, V225ModelTrack t)
        {
            v[prefix + "Triggered"] = V225B(t.Triggered);
            v[prefix + "EntryBar"] = V225I(t.EntryBar);
            v[prefix + "EntryPrice"] = V225F(t.EntryPrice);
            // Counts forward bars from this model's fill, or gives 0 when it never filled.
            v[prefix + "AvailableForwardBars"] = V225I(t.Triggered ? Math.Max(0, v225LastResearchBar - t.EntryBar) : 0);
            v[prefix + "MFE20"] = V225F(t.Mfe20); v[prefix + "MAE20"] = V225F(t.Mae20);
            v[prefix + "MFE60"] = V225F(t.Mfe); v[prefix + "MAE60"] = V225F(t.Mae);
            // An unfilled model reads NO_ENTRY here and in Integrity. A filled one reads COMPLETE
            // once Done and CENSORED otherwise.
            v[prefix + "Plan30_60"] = t.Triggered ? t.P30T60 : "NO_ENTRY";
            v[prefix + "Plan30_60HitBar"] = V225I(t.P30T60HitBar);
            v[prefix + "Integrity"] = !t.Triggered ? "NO_ENTRY" : (t.Done ? "COMPLETE" : "CENSORED");
        }

        // Trade ledger row (entry, exit or censored) of the router's live signal.
        private void V225WriteTradeEvent(V301LiveSignalRecord r, string eventType, int eventBar)
        {
            if (v225TradeWriter == null || r == null) return;
            int candidateId; string candidateKey;
            // A candidateId below 0 means no candidate link was resolved, which the row reports as
            // NO_CANDIDATE_LINK.
            V227ResolveTradeCandidate(r, out candidateId, out candidateKey);
            V224FrozenSetupContext z = r.Frozen;
            Dictionary<string, string> v = new Dictionary<string, string>(StringComparer.Ordinal);
            v["SchemaVersion"] = V225ResearchSchemaVersion; v["RunId"] = v225ResearchRunId; v["EventType"] = eventType ?? "NONE"; v["EventBar"] = V225I(eventBar);
            BarOfSnapshot eb = V301GetSnapshot(eventBar);
            // The trading day comes from the event bar's snapshot, or from the last research time
            // when that snapshot is missing.
            v["TradingDay"] = eb == null ? V225D(v225LastResearchTime) : V225D(eb.Time);
            v["SignalId"] = V225I(r.SignalId); v["CandidateId"] = V225I(candidateId); v["CandidateKey"] = candidateKey;
            v["LinkedCandidateFamily"] = V229FamilyFromCandidateKey(candidateKey); v["CandidateLinkStatus"] = candidateId >= 0 ? "LINKED" : "NO_CANDIDATE_LINK";
            v["CandidateBar"] = V225I(r.CandidateBar); v["EntryBar"] = V225I(r.EntryBar); v["ExitBar"] = V225I(r.ExitBar); v["Side"] = V225I(r.Side);
            v["Setup"] = r.Setup ?? "NONE"; v["EntryModel"] = r.EntryModel ?? "NONE"; v["RouterVersion"] = z == null ? "NONE" : z.RouterVersion;
            v["RouteTier"] = r.RouteTier ?? "NONE"; v["RouteCode"] = r.RouteCode ?? "NONE"; v["RoutePriority"] = V225I(r.RoutePriority); v["RouteKey"] = r.RouteKey ?? "NONE";
            v["CanonicalCandidateId"] = V225I(r.CanonicalCandidateId); v["CanonicalCandidateKey"] = r.CanonicalCandidateKey ?? "NONE"; v["CanonicalExecutionId"] = r.CanonicalExecutionId ?? "NONE";
            v["ModelTriggered"] = V225B(r.ModelTriggered); v["ModelEntryBar"] = V225I(r.ModelEntryBar); v["ModelEntryPrice"] = V225F(r.ModelEntryPrice);
            v["EntryBarParity"] = V225B(r.EntryBarParity); v["EntryPriceParity"] = V225B(r.EntryPriceParity); v["EntryParityStatus"] = r.EntryParityStatus ?? "NONE";
            v["V263EntryPathReady"] = V225B(r.V263EntryPathReady); v["V263EntryPathTag"] = r.V263EntryPathTag ?? "NONE"; v["V263EntryClearPathTicks"] = V225F(r.V263EntryClearPathTicks);
            v["V263EntryObstacleCount"] = V225I(r.V263EntryObstacleCount); v["V263EntryObstacleStrength"] = V225F(r.V263EntryObstacleStrength);
            v["V263EntryCorridorTicks"] = V225F(r.V263EntryCorridorTicks); v["V263EntryCorridorState"] = r.V263EntryCorridorState ?? "NONE";
            v["Score"] = V225F(r.Score); v["Reason"] = r.Reason ?? "NONE"; v["EntryPrice"] = V225F(r.EntryPrice); v["StopTicks"] = V225I(r.StopTicks);
            v["TargetTicks"] = V225I(r.TargetTicks); v["HorizonBars"] = V225I(r.HorizonBars); v["CostTicks"] = V225F(r.CostTicks); v["HeldBars"] = V225I(r.HeldBars);
            // An unresolved record is written as OPEN whatever ExitStatus holds.
            v["ExitStatus"] = r.Resolved ? (r.ExitStatus ?? "UNKNOWN") : "OPEN"; v["GrossR"] = V225F(r.GrossR); v["NetR"] = V225F(r.NetR);
            v["MaxFavorableTicks"] = V225F(r.MaxFavorableTicks); v["MaxAdverseTicks"] = V225F(r.MaxAdverseTicks);
            // Frozen setup columns are filled only when the record carries a frozen context;
            // otherwise they read NA.
            if (z != null)
            {
                v["RouterConfirmVotes"] = V225I(z.ConfirmVotes); v["RouterTouchAgeBars"] = V225I(z.RetestTouchAgeBars); v["RouterTouchCount"] = V225I(z.RetestTouchCount);
                v["RouterPenetrationTicks"] = V225F(z.RetestPenetrationTicks); v["RouterEntryDistanceTicks"] = V225F(z.EntryDistanceTicks);
                v["TriggerBar"] = V225I(z.TriggerBar); v["TriggerTime"] = V225T(z.TriggerTime); v["ConfirmBar"] = V225I(z.ConfirmBar); v["ConfirmTime"] = V225T(z.ConfirmTime);
                v["FrozenEdgeTag"] = z.EdgeTag; v["FrozenEdgeTF"] = z.EdgeTF; v["FrozenEdgeLevel"] = z.EdgeLevel; v["FrozenEdgeState"] = z.EdgeState;
                v["FrozenEdgePrice"] = V225F(z.EdgePrice); v["FrozenEdgeDistanceTicks"] = V225F(z.EdgeDistanceTicks); v["FrozenEdgeScore"] = V225F(z.EdgeScore);
                v["FrozenEdgeCluster"] = V225I(z.EdgeClusterCount); v["FrozenLocationSide"] = V225I(z.LocationSide); v["FrozenLocationClass"] = z.LocationClass;
                v["FrozenFlowSide"] = V225I(z.FlowSide); v["FrozenFlowScore"] = V225F(z.FlowScore); v["FrozenMomentumSide"] = V225I(z.MomentumSide);
                v["FrozenMomentumScore"] = V225F(z.MomentumScore); v["FrozenMomentumTag"] = z.MomentumTag; v["FrozenHTF15Side"] = V225I(z.Htf15Side);
                v["FrozenHTF15Score"] = V225F(z.Htf15Score); v["FrozenHTF15Structure"] = z.Htf15Structure; v["FrozenStructureState"] = z.StructureState;
                v["FrozenStructureEvent"] = z.StructureEvent; v["FrozenEventCount"] = V225I(z.EventCount); v["FrozenFreshTriggerCount"] = V225I(z.FreshTriggerCount);
                v["SweepTrigger"] = V225B(z.SweepTrigger); v["SweepSide"] = V225I(z.SweepSide); v["SweepScore"] = V225F(z.SweepScore);
                v["RejectionTrigger"] = V225B(z.RejectionTrigger); v["RejectionSide"] = V225I(z.RejectionSide); v["RejectionScore"] = V225F(z.RejectionScore);
                v["AbsorptionTrigger"] = V225B(z.AbsorptionTrigger); v["AbsorptionSide"] = V225I(z.AbsorptionSide); v["AbsorptionScore"] = V225F(z.AbsorptionScore);
                v["AcceptanceTrigger"] = V225B(z.AcceptanceTrigger); v["AcceptanceSide"] = V225I(z.AcceptanceSide); v["AcceptanceScore"] = V225F(z.AcceptanceScore);
                v["BigTradeTrigger"] = V225B(z.BigTradeTrigger); v["BigTradeSide"] = V225I(z.BigTradeSide); v["BigTradeVolume"] = V225F(z.BigTradeVolume); v["BigTradeSource"] = z.BigTradeSource;
                v["ThreeDriveConfirmed"] = V225B(z.ThreeDriveConfirmed); v["ThreeDriveFirstTouch"] = V225B(z.ThreeDriveFirstTouch); v["ThreeDriveRetest"] = V225B(z.ThreeDriveRetest);
                v["ThreeDriveDirection"] = V225I(z.ThreeDriveDirection); v["TimePhase"] = z.TimePhase; v["TimeScore"] = V225F(z.TimeScore);
                v["TriggerReason"] = z.TriggerReason; v["ConfirmReason"] = z.ConfirmReason;
            }
            List<string> header = V225TradeHeader();
            // Uses the same layout as candidate rows, with the FrozenV238 feature columns at the
            // end of the trade header.
            int baseCount = header.Count - V238ResearchFeatureHeader("FrozenV238").Count;
            List<string> row = new List<string>(header.Count);
            for (int i = 0; i < baseCount; i++)
            {
                string val;
                row.Add(v.TryGetValue(header[i], out val) && val != null ? val : "NA");
            }
            row.AddRange(V238ResearchFeatureValues(z == null ? null : z.V238));
            V225WriteRow(v225TradeWriter, row, v225TradeHeaderCount, "TRADE");
            v225TradeRows++;
        }

        /// <summary>
        /// Gives the percentage of part in whole, or 0 when whole is not positive. For example, 30
        /// of 120 gives 25.
        /// </summary>
        private static double V225Pct(int part, int whole) { return whole <= 0 ? 0.0 : 100.0 * part / whole; }

        // Data-coverage and writer-health row; snap is null for the final checks.
        private void V225WriteReadiness(BarOfSnapshot snap, string checkType)
        {
            if (v225ReadinessWriter == null) return;
            // Each data source with no coverage yet is listed. An empty list means READY; anything
            // else means PARTIAL_DATA.
            List<string> missing = new List<string>();
            if (v225BarsWithDelta == 0) missing.Add("DELTA");
            if (v225BarsWithEdge == 0) missing.Add("EDGE");
            if (!v221Htf15Ready) missing.Add("HTF15");
            if (!V225DomAvailable()) missing.Add("DEPTH");
            if (currentDay == null) missing.Add("DAY_PROFILE");
            if (currentDayVwap == null) missing.Add("DAY_VWAP");
            // A schema, write or flush error status is kept, so later checks cannot overwrite it
            // with READY or PARTIAL_DATA.
            bool sticky = v225LastReadinessStatus != null && (v225LastReadinessStatus.StartsWith("SCHEMA_ERROR", StringComparison.Ordinal)
                || v225LastReadinessStatus.StartsWith("WRITE_ERROR", StringComparison.Ordinal) || v225LastReadinessStatus.StartsWith("WRITER_FLUSH_ERROR", StringComparison.Ordinal));
            if (!sticky) v225LastReadinessStatus = missing.Count == 0 ? "READY" : "PARTIAL_DATA";
            int n = v225BarsObserved;
            // Values are positional, matched to the readiness header only by their order, and
            // passed with v225ReadinessHeaderCount. Percentages use v225BarsObserved as the base
            // and read 0 before any bar is observed.
            List<string> row = new List<string>
            {
                V225ResearchSchemaVersion, v225ResearchRunId, checkType ?? "NONE", V225T(snap == null ? v225LastResearchTime : snap.Time),
                V225I(snap == null ? v225LastResearchBar : snap.BarIndex), State.ToString(), v225LastReadinessStatus,
                missing.Count == 0 ? "NONE" : string.Join(";", missing), V225I(n),
                V225I(v225BarsWithDelta), V225F(V225Pct(v225BarsWithDelta, n)), V225I(v225BarsWithEdge), V225F(V225Pct(v225BarsWithEdge, n)),
                V225I(v225BarsWithHtf15), V225F(V225Pct(v225BarsWithHtf15, n)), V225I(v225BarsWithVolumetric), V225F(V225Pct(v225BarsWithVolumetric, n)),
                V225I(v225BarsWithDepth), V225F(V225Pct(v225BarsWithDepth, n)),
                V225I(v238BarsWithAnyEvent), V225F(V225Pct(v238BarsWithAnyEvent, n)), V225I(v238BarsWithTrueEvent), V225F(V225Pct(v238BarsWithTrueEvent, n)),
                V225I(v238BarsWithProxyOnly), V225F(V225Pct(v238BarsWithProxyOnly, n)), V225I(v238BarsWithSetup), V225F(V225Pct(v238BarsWithSetup, n)),
                V225I(v238BarsWithChartConfirmedSetup), V225F(V225Pct(v238BarsWithChartConfirmedSetup, n)), V225I(v238SetupFamilyCounts.Count),
                V225I(v238AlternativeCandidatesCreated), V225I(v238EventObservationCandidatesCreated),
                V225B(hasTickSeries), V225B(hasVolumetric), V225B(v221Htf15Ready), V225B(V225DomAvailable()),
                V225B(currentDay != null), V225B(currentWeek != null), V225B(currentMonth != null),
                V225B(currentDayVwap != null), V225B(currentWeekVwap != null), V225B(currentMonthVwap != null),
                V225B(v225CoreBarWriter != null), V225B(v225EventWriter != null), V225B(v225CandidateWriter != null), V225B(v225TradeWriter != null), V225B(v75LogWriter != null),
                V225I(v225CoreRows), V225I(v225EventRows), V225I(v225CandidateRows), V225I(v225TradeRows), V225I(v225PendingCandidates.Count),
                V225I(v225SchemaErrorCount), V225I(v225DuplicateBarCount), V225I(v225OutOfOrderBarCount), V225I(v223RenderErrorTotal), v223LastRenderErrorLayer ?? "NONE",
                V225I(v223ManagedEdgeVersion), V225I(v223OrderBookSnapshotVersion), V227ResearchModeName(), V225B(V227DeepArchiveEnabled()),
                V225I(v226CandidatesCreated), V225I(v226CandidatesCompleted), V225I(v226CandidatesCensored),
                V225B(v226WriterFlushSuccess), V225B(v226RunComplete), V225I(v226FinalizedFileCount), v226RunCompleteMarker ?? "NONE"
            };
            V225WriteRow(v225ReadinessWriter, row, v225ReadinessHeaderCount, "READINESS");
            v225ReadinessRows++;
        }

        // Plain-text manifest of the research run: build, instrument, window and route registry.
        private void V225WriteRunManifest()
        {
            // No manifest is written without a research directory.
            if (string.IsNullOrEmpty(v225ResearchDirectory)) return;
            try
            {
                string inst = Instrument != null && Instrument.MasterInstrument != null ? Instrument.MasterInstrument.Name : "UNKNOWN";
                // Writes one key=value pair per line. An open-ended window end is written as OPEN,
                // and CreatedLocal uses the machine's local clock.
                List<string> lines = new List<string>
                {
                    "SchemaVersion=" + V225ResearchSchemaVersion,
                    "RunId=" + v225ResearchRunId,
                    "BuildId=" + V250BuildId,
                    "SourceFile=" + V250SourceFileName,
                    "SourceFingerprint=" + V250SourceFingerprint,
                    "Instrument=" + inst,
                    "PrimaryPeriod=" + V218ResolveBarsPeriodKey(),
                    "ResearchMode=" + V227ResearchModeName(),
                    "DeepArchive=" + V225B(V227DeepArchiveEnabled()),
                    "ResearchWindowCalendarDays=" + V225I(ResearchWindowCalendarDays),
                    "ResearchWindowStart=" + V225T(v250ResearchWindowStart),
                    "ResearchWindowEnd=" + (v250ResearchWindowEnd == DateTime.MaxValue ? "OPEN" : V225T(v250ResearchWindowEnd)),
                    "RouteMatrixVersion=" + V250RouteMatrixVersion,
                    "RouteRegistryHash=" + V251RouteRegistryHash(),
                    "ExecutableRoutes=" + V251FormatRouteRegistry(false),
                    "CreatedLocal=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                };
                // The file name carries the run id, so each run writes its own manifest.
                // File.WriteAllLines replaces an existing file of the same name.
                File.WriteAllLines(Path.Combine(v225ResearchDirectory, "AK_GC_V318J_RUN_MANIFEST_" + v225ResearchRunId + ".txt"), lines);
            }
            catch (Exception ex)
            {
                // A failure is recorded as a module error and does not propagate to the caller.
                V237RecordModuleError("V225_RUN_MANIFEST", ex);
            }
        }
    }
}
