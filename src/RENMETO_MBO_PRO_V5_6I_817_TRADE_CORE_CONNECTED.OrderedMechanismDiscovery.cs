/*
 * Finds ordered price and delta patterns around the context's current edge price, turns them into
 * simulated next-bar entries, and logs them to CSV. Two-step patterns (sweep-reclaim-retest and
 * break-accept-retest) are seeded into dictionaries keyed by family, edge tag and side, then
 * advanced bar by bar. One-bar delta patterns are detected directly. Every pattern that completes
 * adds a proposal to a shared list. V357BResolveAndEmit applies a per-key cooldown and
 * de-duplication, creates candidates and writes them out. V357BUpdateCandidates then tracks each
 * open candidate's excursions until a stop or horizon outcome is written.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V357B ordered mechanism discovery (ESRR, BAR, ODT, DNF)
        /// <summary>
        /// Follows one price point for 15 bars after SourceBar, keeping the largest up and down
        /// excursions in ticks. The six First fields hold the bar age at which 30, 40 or 60 ticks
        /// was first reached; -1 means not yet reached.
        /// </summary>
        private sealed class V357BMoveProbe
        {
            public int SourceBar;
            public DateTime SourceTime;
            public double SourcePrice;
            public string Session;
            public string EdgeTag;
            public double EdgePrice;
            public double EdgeDistanceTicks;
            public double Delta;
            public string DeltaSource;
            public bool DeltaReliable;
            public string SequenceDna;
            public string EventStack;
            public string MboEventStack;
            public int Age;
            public double UpMfeTicks;
            public double DownMfeTicks;
            public int FirstUp30 = -1, FirstUp40 = -1, FirstUp60 = -1;
            public int FirstDown30 = -1, FirstDown40 = -1, FirstDown60 = -1;
        }

        /// <summary>
        /// A completed pattern awaiting the cooldown and de-duplication in V357BResolveAndEmit. Key
        /// has the form family|edgeTag|side, so the cooldown is per edge and direction rather than
        /// per bar.
        /// </summary>
        private sealed class V357BProposal
        {
            public string Family;
            public int Side;
            public string Key;
            public double EdgePrice;
            public string EdgeTag;
            public string Reason;
        }

        /// <summary>
        /// One simulated trade. EntryBar is the bar after the signal, and EntryPrice stays NaN
        /// until V357BUpdateCandidates first sees that bar and fixes it at the bar's open. Outcome
        /// stays "OPEN" until it becomes STOP or HORIZON.
        /// </summary>
        private sealed class V357BMechanismCandidate
        {
            public int Id;
            public string Family;
            public string Key;
            public int Side;
            public int SignalBar;
            public DateTime SignalTime;
            public double EdgePrice;
            public string EdgeTag;
            public string Reason;
            public int EntryBar;
            public double EntryPrice = double.NaN;
            public double MfeTicks;
            public double MaeTicks;
            public int BarsHeld;
            public string Outcome = "OPEN";
            public bool Resolved;
        }

        // Edge sweep -> reclaim -> retest.
        private sealed class V357BEsrrState
        {
            public string Key;
            public int Side;
            public double EdgePrice;
            public string EdgeTag;
            public int SweepBar;
            /// <summary>
            /// For a long this is the sweep bar's low, and for a short its high; trading beyond it
            /// later cancels the state.
            /// </summary>
            public double SweepExtreme;
            public int Age;
        }

        // Break of an edge -> acceptance -> retest.
        private sealed class V357BBarState
        {
            public string Key;
            public int Side;
            public double EdgePrice;
            public string EdgeTag;
            /// <summary>
            /// The bar whose close crossed the edge relative to the previous close.
            /// </summary>
            public int BreakBar;
            public int Age;
        }

        /// <summary>
        /// Master switch first, then a switch for each of the two states; any state other than
        /// Historical or Realtime yields false.
        /// </summary>
        private bool V357BDiscoveryStateAllowed()
        {
            if (!V357BEnableMechanismDiscovery) return false;
            if (State == State.Historical) return V357BEnableHistoricalDiscovery;
            return State == State.Realtime && V357BEnableRealtimeDiscovery;
        }

        private void V357BOpenDiscoveryWriters()
        {
            try
            {
                // Local time to the second plus eight hex characters of a new GUID, so two runs
                // started in the same second get different file names. All three files share this
                // stamp.
                v357bRunStamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                string dir = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "AK_GC_V357B_DISCOVERY");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The false argument truncates any existing file, and each header is written once
                // here.
                v357bCandidateWriter = new StreamWriter(Path.Combine(dir, "AK_GC_V357B_CANDIDATES_" + v357bRunStamp + ".csv"), false);
                v357bCandidateWriter.WriteLine("Schema,RunStamp,CandidateId,Family,Key,Side,SignalTimeUtc,TradingDay,SignalBar,EntryBar,EdgeTag,EdgePrice,Session,Reason");
                v357bOutcomeWriter = new StreamWriter(Path.Combine(dir, "AK_GC_V357B_OUTCOMES_" + v357bRunStamp + ".csv"), false);
                v357bOutcomeWriter.WriteLine("Schema,RunStamp,CandidateId,Family,Side,SignalBar,EntryBar,EntryPrice,BarsHeld,MFE,MAE,StopTicks,Outcome");
                v357bMovementWriter = new StreamWriter(Path.Combine(dir, "AK_GC_V357B_MOVEMENT_" + v357bRunStamp + ".csv"), false);
                v357bMovementWriter.WriteLine("Schema,RunStamp,SourceTimeUtc,TradingDay,SourceBar,SourcePrice,Session,EdgeTag,EdgePrice,EdgeDistanceTicks,Delta,DeltaSource,DeltaReliable,SequenceDNA,EventStack,MboEventStack,Age,UpMFE,DownMFE,FirstUp30,FirstUp40,FirstUp60,FirstDown30,FirstDown40,FirstDown60,MoveClass,Censored");
            }
            catch
            {
                // Each write site checks its writer for null, so discovery keeps running without
                // file output after a failure here.
                v357bCandidateWriter = null; v357bOutcomeWriter = null; v357bMovementWriter = null;
            }
        }

        private V238ResearchFeatureSnapshot V357BFeature(int barIndex)
        {
            // Uses V353FeatureAtBar when it returns a snapshot and falls back to
            // V238GetOrCaptureFeatureSnapshot with 0 when it returns null.
            return V353FeatureAtBar(barIndex) ?? V238GetOrCaptureFeatureSnapshot(barIndex, 0);
        }

        private void V357BUpdateMoveProbes(BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0) return;
            // Walks backward so that RemoveAt does not shift entries that are still to be visited.
            for (int i = v357bMoveProbes.Count - 1; i >= 0; i--)
            {
                V357BMoveProbe p = v357bMoveProbes[i];
                // A snapshot at or before the source bar is ignored, so it neither ages the probe
                // nor counts toward its excursions.
                if (p == null || snap.BarIndex <= p.SourceBar) continue;
                p.Age = snap.BarIndex - p.SourceBar;
                // Worked example: source 2000.0, tick size 0.1, high 2003.2 gives 32 ticks up, so
                // FirstUp30 is set to the current age if it is still -1.
                p.UpMfeTicks = Math.Max(p.UpMfeTicks, (snap.High - p.SourcePrice) / TickSize);
                p.DownMfeTicks = Math.Max(p.DownMfeTicks, (p.SourcePrice - snap.Low) / TickSize);
                if (p.FirstUp30 < 0 && p.UpMfeTicks >= 30.0) p.FirstUp30 = p.Age;
                if (p.FirstUp40 < 0 && p.UpMfeTicks >= 40.0) p.FirstUp40 = p.Age;
                if (p.FirstUp60 < 0 && p.UpMfeTicks >= 60.0) p.FirstUp60 = p.Age;
                if (p.FirstDown30 < 0 && p.DownMfeTicks >= 30.0) p.FirstDown30 = p.Age;
                if (p.FirstDown40 < 0 && p.DownMfeTicks >= 40.0) p.FirstDown40 = p.Age;
                if (p.FirstDown60 < 0 && p.DownMfeTicks >= 60.0) p.FirstDown60 = p.Age;
                // At age 15 the probe is written with a false flag and dropped; later bars are
                // never measured.
                if (p.Age >= 15)
                {
                    V357BWriteMoveProbe(p, false);
                    v357bMoveProbes.RemoveAt(i);
                }
            }
        }

        private void V357BUpdateCandidates(BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0) return;
            for (int i = v357bCandidates.Count - 1; i >= 0; i--)
            {
                V357BMechanismCandidate c = v357bCandidates[i];
                // Candidates wait, untouched, until the entry bar arrives.
                if (c == null || c.Resolved || snap.BarIndex < c.EntryBar) continue;
                if (double.IsNaN(c.EntryPrice)) c.EntryPrice = snap.Open;
                // The entry bar counts as 1 held bar.
                c.BarsHeld = snap.BarIndex - c.EntryBar + 1;
                double fav = c.Side > 0 ? (snap.High - c.EntryPrice) / TickSize : (c.EntryPrice - snap.Low) / TickSize;
                // Excursions are measured from the entry price on both sides. For a long,
                // favourable uses the high and adverse uses the low.
                double adv = c.Side > 0 ? (c.EntryPrice - snap.Low) / TickSize : (snap.High - c.EntryPrice) / TickSize;
                c.MfeTicks = Math.Max(c.MfeTicks, fav);
                c.MaeTicks = Math.Max(c.MaeTicks, adv);
                // The stop is checked before the horizon, so a bar that hits both is recorded as
                // STOP. Worked example: long at 2000.0, tick 0.1, low 1998.5 gives 15 adverse
                // ticks, which is a stop when V357BStopTicks is 15.
                if (adv >= V357BStopTicks) c.Outcome = "STOP";
                else if (c.BarsHeld >= V357BOutcomeHorizonBars) c.Outcome = "HORIZON";
                else continue;
                c.Resolved = true;
                if (v357bOutcomeWriter != null)
                {
                    // Fields follow the outcome header's column order, and each one passes through
                    // CsvSafe before joining.
                    v357bOutcomeWriter.WriteLine(string.Join(",", new object[] { "V357C_OUTCOME_V1", v357bRunStamp, V225I(c.Id), c.Family, V225I(c.Side), V225I(c.SignalBar), V225I(c.EntryBar),
                        V225F(c.EntryPrice), V225I(c.BarsHeld), V225F(c.MfeTicks), V225F(c.MaeTicks), V225I(V357BStopTicks), c.Outcome }.Select(CsvSafe).ToArray()));
                    v357bOutcomeRows++;
                }
                v357bCandidates.RemoveAt(i);
            }
        }

        private void V357BAdvanceEsrr(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, List<V357BProposal> proposals)
        {
            if (snap == null || TickSize <= 0) return;
            // ToList copies the values because states are removed from the dictionary inside the
            // loop.
            foreach (V357BEsrrState s in v357bEsrrStates.Values.ToList())
            {
                if (snap.BarIndex <= s.SweepBar) continue;
                s.Age = snap.BarIndex - s.SweepBar;
                bool beyondExtreme = s.Side > 0 ? snap.Low < s.SweepExtreme : snap.High > s.SweepExtreme;
                // The state is cancelled if price trades past the sweep extreme or the age exceeds
                // the larger of 3 and the cooldown.
                if (beyondExtreme || s.Age > Math.Max(3, V357CEsrrEpisodeCooldownBars)) { v357bEsrrStates.Remove(s.Key); continue; }
                double tol = V357BRetestToleranceTicks * TickSize;
                double pen = V357CRetestMaxPenetrationTicks * TickSize;
                bool touched = s.Side > 0 ? snap.Low <= s.EdgePrice + tol : snap.High >= s.EdgePrice - tol;
                // Worked example for a long: edge 2000.0, tick 0.1, tolerance 2 ticks, penetration
                // 3 ticks. A low of 2000.1 is within 2000.2, so it is touched; it is also at or
                // above 1999.7. With a close of 2001.0 above the edge it holds, and a proposal is
                // made. Age 1 can already qualify.
                bool held = s.Side > 0 ? snap.Low >= s.EdgePrice - pen && snap.Close > s.EdgePrice : snap.High <= s.EdgePrice + pen && snap.Close < s.EdgePrice;
                if (touched && held)
                {
                    proposals.Add(new V357BProposal { Family = "ESRR", Side = s.Side, Key = s.Key, EdgePrice = s.EdgePrice, EdgeTag = s.EdgeTag, Reason = "SWEEP_RECLAIM_RETEST_AGE_" + s.Age });
                    v357bEsrrStates.Remove(s.Key);
                }
            }
        }

        private void V357BAdvanceBar(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, List<V357BProposal> proposals)
        {
            if (snap == null || TickSize <= 0) return;
            foreach (V357BBarState s in v357bBarStates.Values.ToList())
            {
                if (snap.BarIndex <= s.BreakBar) continue;
                s.Age = snap.BarIndex - s.BreakBar;
                double pen = V357CRetestMaxPenetrationTicks * TickSize;
                // The break has failed once a close lands more than the penetration allowance back
                // across the edge against the side.
                bool failed = s.Side > 0 ? snap.Close < s.EdgePrice - pen : snap.Close > s.EdgePrice + pen;
                if (failed || s.Age > 10) { v357bBarStates.Remove(s.Key); continue; }
                double tol = V357BRetestToleranceTicks * TickSize;
                bool retest = s.Side > 0 ? snap.Low <= s.EdgePrice + tol && snap.Close > s.EdgePrice : snap.High >= s.EdgePrice - tol && snap.Close < s.EdgePrice;
                // Age at least 2 requires one bar of acceptance between the break bar and the
                // retest.
                if (retest && s.Age >= 2)
                {
                    proposals.Add(new V357BProposal { Family = "BAR", Side = s.Side, Key = s.Key, EdgePrice = s.EdgePrice, EdgeTag = s.EdgeTag, Reason = "BREAK_ACCEPT_RETEST_AGE_" + s.Age });
                    v357bBarStates.Remove(s.Key);
                }
            }
        }

        private bool V357BEdgeNear(UnifiedMarketContext ctx)
        {
            // The edge must be real and tagged, and its distance must be a number within
            // V357BNearEdgeTicks in either direction.
            return ctx != null && ctx.EdgePrice > 0 && !string.IsNullOrEmpty(ctx.EdgeTag) && ctx.EdgeTag != "NO_EDGE"
                && !double.IsNaN(ctx.EdgeDistanceTicks) && Math.Abs(ctx.EdgeDistanceTicks) <= V357BNearEdgeTicks;
        }

        private void V357BDetectOdt(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, UnifiedMarketContext ctx, List<V357BProposal> proposals)
        {
            if (snap == null || !V357BEdgeNear(ctx) || !snap.DeltaReliable) return;
            if (Math.Abs(snap.Delta) < V357BDeltaExtremeThreshold) return;
            // The sign of an extreme delta marks the side taken to be trapped, and the proposal
            // trades against it. Worked example: with a threshold of 300, a delta of -500 gives
            // trapped -1 and side +1, which then needs close above open.
            int trapped = Math.Sign(snap.Delta);
            int side = -trapped;
            bool closedAgainst = side > 0 ? snap.Close > snap.Open : snap.Close < snap.Open;
            if (!closedAgainst) return;
            proposals.Add(new V357BProposal { Family = "ODT", Side = side, Key = "ODT|" + ctx.EdgeTag + "|" + side, EdgePrice = ctx.EdgePrice, EdgeTag = ctx.EdgeTag, Reason = "OPPOSITE_DELTA_TRAPPED_" + V225F(snap.Delta) });
        }

        private void V357BDetectDnf(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, UnifiedMarketContext ctx, List<V357BProposal> proposals)
        {
            if (snap == null || !V357BEdgeNear(ctx) || !snap.DeltaReliable) return;
            BarOfSnapshot prev;
            if (!V332TryGetSnap(snap.BarIndex - 1, out prev) || !prev.DeltaReliable) return;
            if (Math.Abs(prev.Delta) < V357BDeltaExtremeThreshold) return;
            // The previous bar's extreme delta sets the side, opposite its sign.
            int side = -Math.Sign(prev.Delta);
            // Multiplying by side makes a flip in the proposed direction positive. Worked example:
            // previous delta +400 gives side -1; a current delta of -250 gives 250, which passes a
            // flip threshold of 200.
            if (side * snap.Delta < V357BDeltaFlipThreshold) return;
            // The current close must also move past the previous close in the proposed direction.
            bool confirm = side > 0 ? snap.Close > prev.Close : snap.Close < prev.Close;
            if (!confirm) return;
            proposals.Add(new V357BProposal { Family = "DNF", Side = side, Key = "DNF|" + ctx.EdgeTag + "|" + side, EdgePrice = ctx.EdgePrice, EdgeTag = ctx.EdgeTag, Reason = "DELTA_FLIP_" + V225F(prev.Delta) + "_TO_" + V225F(snap.Delta) });
        }

        private void V357BDetectNewEsrrSweep(BarOfSnapshot snap, UnifiedMarketContext ctx)
        {
            if (snap == null || ctx == null || TickSize <= 0 || ctx.EdgePrice <= 0 || string.IsNullOrEmpty(ctx.EdgeTag) || ctx.EdgeTag == "NO_EDGE") return;
            double edge = ctx.EdgePrice;
            // Tests the short side (-1) and then the long side (+1) on the same bar. A long sweep
            // trades below the edge and closes back above it.
            for (int side = -1; side <= 1; side += 2)
            {
                double sweepTicks = side > 0 ? (edge - snap.Low) / TickSize : (snap.High - edge) / TickSize;
                bool reclaimed = side > 0 ? snap.Close > edge : snap.Close < edge;
                if (sweepTicks < V357BSweepMinTicks || sweepTicks > V357CEsrrMaxSweepTicks || !reclaimed) continue;
                string key = "ESRR|" + ctx.EdgeTag + "|" + side;
                int last;
                // A key still inside its cooldown since its last emitted trigger does not start a
                // new episode.
                if (v357bLastTriggerBarByKey.TryGetValue(key, out last) && snap.BarIndex - last < V357CEsrrEpisodeCooldownBars) continue;
                // Assigning by key replaces any pending state for the same edge and side, which
                // restarts its age from this bar.
                v357bEsrrStates[key] = new V357BEsrrState { Key = key, Side = side, EdgePrice = edge, EdgeTag = ctx.EdgeTag, SweepBar = snap.BarIndex, SweepExtreme = side > 0 ? snap.Low : snap.High };
            }
        }

        private void V357BDetectNewBarBreak(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, UnifiedMarketContext ctx)
        {
            if (snap == null || ctx == null || TickSize <= 0 || ctx.EdgePrice <= 0 || string.IsNullOrEmpty(ctx.EdgeTag) || ctx.EdgeTag == "NO_EDGE") return;
            BarOfSnapshot prev;
            if (!V332TryGetSnap(snap.BarIndex - 1, out prev)) return;
            double edge = ctx.EdgePrice;
            // The side is +1 when the close moves from at or below the edge to above it, and -1
            // for the reverse.
            int side = prev.Close <= edge && snap.Close > edge ? 1 : prev.Close >= edge && snap.Close < edge ? -1 : 0;
            if (side == 0) return;
            // Distance from the previous bar's nearest extreme to the edge is negative when that
            // bar already overlapped the edge. More than V357CPreviousEdgeInteractionTicks means
            // the prior bar never came near.
            double prevDist = side > 0 ? (edge - prev.High) / TickSize : (prev.Low - edge) / TickSize;
            if (prevDist > V357CPreviousEdgeInteractionTicks) return;
            double penetration = side > 0 ? (edge - prev.Low) / TickSize : (prev.High - edge) / TickSize;
            // Rejects the break when the previous bar had already pushed through the edge by more
            // than four times V357CMaxEdgePenetrationTicks.
            if (penetration > V357CMaxEdgePenetrationTicks * 4) return;
            string key = "BAR|" + ctx.EdgeTag + "|" + side;
            v357bBarStates[key] = new V357BBarState { Key = key, Side = side, EdgePrice = edge, EdgeTag = ctx.EdgeTag, BreakBar = snap.BarIndex };
        }

        private void V357BResolveAndEmit(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, List<V357BProposal> proposals)
        {
            if (snap == null || proposals == null || proposals.Count == 0) return;
            foreach (V357BProposal p in proposals)
            {
                if (p == null || p.Side == 0) continue;
                int last;
                // Every family shares the ESRR cooldown length, measured from the last emitted bar
                // for the same key.
                if (v357bLastTriggerBarByKey.TryGetValue(p.Key, out last) && snap.BarIndex - last < V357CEsrrEpisodeCooldownBars) continue;
                string episode = p.Key + "|" + snap.BarIndex;
                // The episode set blocks the same key twice on one bar, which still matters when
                // the cooldown is zero or less.
                if (!v357bEpisodeIds.Add(episode)) continue;
                // Recording the trigger bar here is what later cooldown checks in this method and
                // in V357BDetectNewEsrrSweep read.
                v357bLastTriggerBarByKey[p.Key] = snap.BarIndex;
                V357BMechanismCandidate c = new V357BMechanismCandidate
                {
                    Id = v357bNextCandidateId++, Family = p.Family, Key = p.Key, Side = p.Side, SignalBar = snap.BarIndex, SignalTime = snap.Time,
                    EdgePrice = p.EdgePrice, EdgeTag = p.EdgeTag, Reason = p.Reason, EntryBar = snap.BarIndex + 1
                };
                v357bCandidates.Add(c);
                if (v357bCandidateWriter != null)
                {
                    // Signal time is written both as canonical UTC and as the canonical Eastern
                    // date for the TradingDay column, followed by the session phase at signal
                    // time.
                    v357bCandidateWriter.WriteLine(string.Join(",", new object[] { "V357C_CANDIDATE_V1", v357bRunStamp, V225I(c.Id), c.Family, c.Key, V225I(c.Side),
                        V225T(V356GCanonicalUtc(c.SignalTime)), V225D(V356GCanonicalEastern(c.SignalTime)), V225I(c.SignalBar), V225I(c.EntryBar), c.EdgeTag, V225F(c.EdgePrice),
                        V304SessionPhase(c.SignalTime), c.Reason }.Select(CsvSafe).ToArray()));
                    v357bCandidateRows++;
                }
            }
        }
        #endregion
    }
}
