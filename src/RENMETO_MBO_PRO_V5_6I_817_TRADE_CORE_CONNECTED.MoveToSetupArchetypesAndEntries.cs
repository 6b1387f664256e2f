/*
 * Scores five candidate setups for one signal bar and trade side, then walks each forward through
 * a confirming response bar, an entry chosen by a named entry model, and a stop/target plan.
 * V292M2SBuildArchetypes produces the scored setups. V286M2SFindResponse needs the source bar,
 * V286M2SFindEntry needs the response bar, and V286M2SBuildStructuralPlan needs the entry bar and
 * price, so the calls must run in that order. All bar prices are read by absolute index through
 * V286M2STryBar, and a missing bar ends or skips a scan. Frozen per-bar data comes from the
 * snapshots and v238FeatureByBar dictionaries, and the plan step increments two shared diagnostic
 * counters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // V4.0-E: replaces the V3.x behavioral taxonomy with five causal archetypes.
        // Every archetype is measured with the same response, entry, stop and target rules.
        private List<V286M2SArchetype> V292M2SBuildArchetypes(int sourceBar, BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side)
        {
            // Builds every setup for one side from the source bar's frozen snapshot and feature
            // record; side is signed, positive for long and negative for short, and it multiplies
            // price differences so one formula serves both directions.
            List<V286M2SArchetype> list = new List<V286M2SArchetype>();
            // Missing inputs or a zero side give an empty list rather than an exception, so
            // callers can iterate the result without checks.
            if (snap == null || f == null || side == 0) return list;
            V251FrozenBarContext fr = snap.FrozenResearchContext;
            UnifiedMarketContext core = fr == null ? null : fr.Core;
            V260CausalSnapshot cs = snap.V260CausalContext;
            double edge = core == null ? double.NaN : core.EdgePrice;
            // With no core context the distance is MaxValue, which forces edgeKnown to false; the
            // reversal, acceptance and balance causes below then score zero.
            double dist = core == null ? double.MaxValue : Math.Abs(core.EdgeDistanceTicks);
            // An edge counts only when its price is a positive number and it lies within
            // V286ComposerMaxEdgeDistanceTicks of price.
            bool edgeKnown = core != null && !double.IsNaN(edge) && edge > 0 && dist <= V286ComposerMaxEdgeDistanceTicks;
            string edgeTag = core == null ? "NO_EDGE" : core.EdgeTag;
            string tf = V239ResolveEdgeTimeframe(edgeTag);
            string family = V239NormalizeEdgeFamily(edgeTag);
            string quality = V286M2SQuality(f, side);
            string regime = fr != null ? (fr.AuctionRegime ?? "NA") : "NA";
            string acceptance = fr != null ? (fr.Acceptance ?? "NA") : "NA";
            int htf = fr == null ? 0 : fr.Htf15Side;
            double path = side > 0 ? f.V262LongClearPathTicks : f.V262ShortClearPathTicks;

            // Each cue contributes its score only when it points the same way as the requested
            // side; opposing cues give zero and never subtract.
            double rejection = f.RejectionSide == side ? f.RejectionScore : 0;
            double sweep = f.SweepSide == side ? f.SweepScore : 0;
            // Absorption flagged as a proxy is ignored, as is a proxy liquidity vacuum further
            // down.
            double absorption = f.AbsorptionSide == side && !f.AbsorptionIsProxy ? f.AbsorptionScore : 0;
            double aggressionFailure = f.AggressionFailureSide == side ? f.AggressionFailureScore : 0;
            double trap = f.TrapSide == side ? f.TrapScore : 0;
            double exhaust = f.ExhaustionSide == side ? f.ExhaustionScore : 0;
            double deltaBar = f.DeltaBarSide == side ? f.DeltaBarScore : 0;
            double deltaLadder = f.DeltaLadderSide == side ? f.DeltaLadderScore : 0;
            double diag = f.DiagonalSide == side ? f.DiagonalScore : 0;
            double cvd = f.CvdDivergenceSide == side ? f.CvdDivergenceScore : 0;
            double tapeSweep = f.TapeSweepSide == side ? f.TapeSweepScore : 0;
            double extremeFailure = f.V294ExtremeFailureSide == side ? f.V294ExtremeFailureScore : 0;
            double stacked = f.V294StackedImbalanceSide == side ? f.V294StackedImbalanceScore : 0;
            string tapeSeq = (f.V294TapeSequenceTag ?? string.Empty).ToUpperInvariant();
            // The tag is uppercased, and the searches also ignore case, so any casing of
            // BLOCK_CONT, FAILED or HANDOFF matches.
            bool blockContinuation = tapeSeq.IndexOf("BLOCK_CONT", StringComparison.OrdinalIgnoreCase) >= 0;
            bool failedOrHandoff = tapeSeq.IndexOf("FAILED", StringComparison.OrdinalIgnoreCase) >= 0 || tapeSeq.IndexOf("HANDOFF", StringComparison.OrdinalIgnoreCase) >= 0;
            double tapeSequenceFailure = f.V294TapeSequenceSide == side ? f.V294TapeSequenceScore : 0;
            // One tape-sequence score is routed by its tag: block continuation feeds the force
            // group and failed or handoff feeds the failure group, and a tag containing both feeds
            // both.
            double blockFailure = blockContinuation ? tapeSequenceFailure : 0;
            double failedHandoff = failedOrHandoff ? tapeSequenceFailure : 0;
            // The initial-balance extension counts only once the initial balance is ready, the
            // auction quality reaches level 2 and the auction side matches.
            double ibExtension = f.V294InitialBalanceReady && V238QualityAtLeast(f.V294AuctionQuality, 2) && f.V294AuctionSide == side ? f.V294AuctionScore : 0;
            double big = V286M2SBigTradeScore(f, side);
            double sequence = cs != null && cs.SequenceSide == side ? cs.SequenceScore : 0;
            string seqTag = cs != null && cs.SequenceSide == side ? (cs.SequenceTag ?? "SEQ_NONE") : "SEQ_NONE";

            // Each group takes the strongest single cue, not a sum, so for example rejection 7 and
            // sweep 12 give failureScore 12; the arrays are never empty, so Max cannot throw.
            double failureScore = new[] { rejection, sweep, absorption, aggressionFailure, trap, exhaust, extremeFailure, failedHandoff }.Max();
            double forceScore = new[] { deltaBar, deltaLadder, diag, cvd, tapeSweep, big, sequence, stacked, blockFailure, ibExtension }.Max();
            double displacementCore = 0;
            // displacementCore starts at zero and keeps the highest score among the structure
            // readings that agree with the side.
            if (f.V257DisplacementSide == side) displacementCore = Math.Max(displacementCore, f.V257DisplacementScore);
            if (f.V257StructureSide == side) displacementCore = Math.Max(displacementCore, f.V257StructureScore);
            if (f.V257InternalStructureSide == side) displacementCore = Math.Max(displacementCore, f.V257InternalStructureScore);
            if (f.V252NStructureSide == side) displacementCore = Math.Max(displacementCore, f.V252NStructureScore);
            double vacuum = f.LiquidityVacuumSide == side && !f.LiquidityVacuumIsProxy ? f.LiquidityVacuumScore : 0;
            // The vacuum score is raised to at least the diagonal, delta-ladder and sequence
            // scores, so it can be nonzero without any direct vacuum reading.
            vacuum = Math.Max(vacuum, Math.Max(diag, Math.Max(deltaLadder, sequence)));
            // A sequence score at or above V286ComposerMinCauseScore adds a flat 4 to whichever
            // setups accept the bonus.
            double traderConfluenceBonus = sequence >= V286ComposerMinCauseScore ? 4 : 0;

            // The label is the first cue equal to the maximum in the order listed, so ties go to
            // the earlier name; when every failure cue is zero the label is SWEEP, and REJECTION
            // appears only when rejection beats all the others.
            string revType = failureScore == sweep ? "SWEEP" : failureScore == absorption ? "ABSORPTION" : failureScore == aggressionFailure ? "AGGRESSION_FAILURE" : failureScore == trap ? "TRAP" : failureScore == exhaust ? "EXHAUSTION" : failureScore == extremeFailure ? "FOOTPRINT_EXTREME_FAILURE" : failureScore == failedHandoff ? "TAPE_HANDOFF_OR_FAILED_BLOCK" : "REJECTION";
            // Example: failureScore 10, a first touch of the edge adds 6, and a TRAP or FAIL
            // sequence tag adds the bonus of 4 when it applies, giving 20; without a known edge
            // the cause is 0.
            double revCause = edgeKnown ? failureScore + (core != null && core.V88FirstTouch ? 6 : 0) + (seqTag.IndexOf("TRAP", StringComparison.OrdinalIgnoreCase) >= 0 || seqTag.IndexOf("FAIL", StringComparison.OrdinalIgnoreCase) >= 0 ? traderConfluenceBonus : 0) : 0;
            V292M2SAddArchetype(list, sourceBar, snap, side, "REVERSAL_AT_EDGE", revType, revCause, edge, edgeTag, tf, family, quality, "IMPORTANT_EDGE_PLUS_FAILED_PRESSURE_OR_REJECTION", seqTag, sequence);

            // Acceptance needs the close more than one tick beyond the edge on the trade side
            // (long, edge 100.00, tick 0.25, close 100.50: 0.50 > 0.25) and ACCEPT in either
            // acceptance field; the score is force + 4 + bonus, plus 4 for a strong
            // initial-balance extension.
            double acceptCause = edgeKnown && side * (snap.Close - edge) > TickSize && ((acceptance.IndexOf("ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0) || (core != null && core.V1XAcceptanceRejectState.IndexOf("ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0))
                ? forceScore + 4 + traderConfluenceBonus + (ibExtension >= V354ChallengeMinForce ? 4 : 0) : 0;
            V292M2SAddArchetype(list, sourceBar, snap, side, "ACCEPTANCE_CONTINUATION", "PRESSURE_PLUS_ACCEPTANCE", acceptCause, edge, edgeTag, tf, family, quality, "BREAK_HOLD_OUTSIDE_VALUE_WITH_ALIGNED_PRESSURE", seqTag, sequence);

            double trendCore = Math.Max(displacementCore, forceScore);
            // The trend setup requires the 15-minute side to equal the trade side, so it is zero
            // when no frozen context exists (htf 0), plus either a TREND regime or displacement at
            // the minimum cause score.
            double trendCause = htf == side && ((regime.IndexOf("TREND", StringComparison.OrdinalIgnoreCase) >= 0) || displacementCore >= V286ComposerMinCauseScore) ? trendCore + 2 + traderConfluenceBonus + (ibExtension >= V354ChallengeMinForce ? 3 : 0) : 0;
            // Ties between displacement and force are labelled DISPLACEMENT_STRUCTURE.
            V292M2SAddArchetype(list, sourceBar, snap, side, "TREND_PULLBACK", displacementCore >= forceScore ? "DISPLACEMENT_STRUCTURE" : "PERSISTENT_PRESSURE", trendCause, edge, edgeTag, tf, family, quality, "HTF_ALIGNED_IMPULSE_THEN_CAUSAL_PULLBACK_ENTRY", seqTag, sequence);

            // V3.3 actualization: vacuum is only meaningful when the corridor is clear.
            V263EntryPathDiagnostics vacPath = V347CausalPathProxy(snap, side, "M2S_LIQUIDITY_VACUUM", "NEXT_OPEN");
            double vacPathScore = vacPath == null ? 0 : vacPath.PathOpportunityScore;
            // The vacuum cause applies when the clear path in ticks reaches V410BtMinLots or the
            // path-opportunity score reaches V354ChallengeMinForce; otherwise it is zero however
            // strong the vacuum score is.
            double vacCause = path >= V410BtMinLots || vacPathScore >= V354ChallengeMinForce ? vacuum + 3 + traderConfluenceBonus : 0;
            V292M2SAddArchetype(list, sourceBar, snap, side, "LIQUIDITY_VACUUM_EXPANSION", "PRESSURE_PLUS_THIN_PATH", vacCause, edge, edgeTag, tf, family, quality, "ALIGNED_PRESSURE_WITH_POINT_IN_TIME_CLEAR_CORRIDOR", seqTag, sequence);

            // Rotation needs a ROT or BAL regime plus a known edge; unlike the reversal setup it
            // gets no first-touch bonus, and the confluence bonus applies only to a TRAP tag.
            double balanceCause = ((regime.IndexOf("ROT", StringComparison.OrdinalIgnoreCase) >= 0 || regime.IndexOf("BAL", StringComparison.OrdinalIgnoreCase) >= 0) && edgeKnown) ? failureScore + 2 + (seqTag.IndexOf("TRAP", StringComparison.OrdinalIgnoreCase) >= 0 ? traderConfluenceBonus : 0) : 0;
            // The same tie rule as the reversal label applies, so all-zero failure cues give
            // SWEEP_RECLAIM.
            string balType = failureScore == sweep ? "SWEEP_RECLAIM" : failureScore == absorption ? "ABSORPTION_RESPONSE" : "EDGE_REJECTION";
            V292M2SAddArchetype(list, sourceBar, snap, side, "BALANCED_AUCTION_ROTATION", balType, balanceCause, edge, edgeTag, tf, family, quality, "BALANCED_AUCTION_EDGE_FAILURE_TARGETING_INTERNAL_MAGNET", seqTag, sequence);
            // Strongest cause first; equal causes are ordered by name so the sequence is
            // repeatable.
            return list.OrderByDescending(x => x.CauseScore).ThenBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Scans forward from the bar after the source for the first bar whose close confirms the
        /// setup under its own thresholds, and returns that bar index and close.
        /// </summary>
        private bool V286M2SFindResponse(int sourceBar, BarOfSnapshot source, V286M2SArchetype a, out int responseBar, out double responsePrice, out string responseState)
        {
            // These defaults are what callers see whenever the method returns false.
            responseBar = -1; responsePrice = double.NaN; responseState = "NO_RESPONSE";
            if (source == null || a == null || TickSize <= 0) return false;
            // Counts consecutive closes held at least one tick beyond the edge; any bar that fails
            // resets it, so acceptance needs two holding closes in a row.
            int holdCount = 0;
            // At least one bar is examined even if V286ComposerResponseBars is zero or negative.
            for (int k = 1; k <= Math.Max(1, V286ComposerResponseBars); k++)
            {
                int i = sourceBar + k;
                double open,high,low,close; DateTime time;
                // The scan stops at the first unavailable bar, because later bars cannot be
                // examined either.
                if (!V286M2STryBar(i, out open,out high,out low,out close,out time)) break;
                // Allowed point: response occurs after source bar close. This is confirmation delay, not entry-time look ahead.
                double progress = a.Side * (close - source.Close) / TickSize;
                // Adverse excursion in ticks from the source close to the bar's low for a long or
                // its high for a short.
                double against = a.Side > 0 ? (source.Close - low) / TickSize : (high - source.Close) / TickSize;
                // With no valid edge price the hold test passes automatically, so edge-free setups
                // are judged on progress and excursion alone.
                bool holdsOutside = double.IsNaN(a.EdgePrice) || a.EdgePrice <= 0 || a.Side * (close - a.EdgePrice) >= TickSize;
                if (holdsOutside) holdCount++; else holdCount = 0;
                bool ok = false;
                // An archetype name not listed here never confirms.
                if (a.Name == "REVERSAL_AT_EDGE" || a.Name == "BALANCED_AUCTION_ROTATION")
                    ok = progress >= 4 && holdsOutside && against <= 12;
                else if (a.Name == "ACCEPTANCE_CONTINUATION")
                    ok = progress >= 4 && holdCount >= 2 && against <= 12;
                else if (a.Name == "TREND_PULLBACK")
                    // This archetype is intentionally an unconfirmed pullback entry. Requiring the
                    // response bar to hold outside the edge turned it back into TREND_CONTINUATION.
                    ok = progress >= 6 && against <= 10;
                else if (a.Name == "LIQUIDITY_VACUUM_EXPANSION")
                    ok = progress >= 8 && against <= 8;
                // The first qualifying bar wins, and its close becomes the response price.
                if (ok) { responseBar = i; responsePrice = close; responseState = a.Name == "ACCEPTANCE_CONTINUATION" ? "ACCEPTED_HOLD" : a.Name == "TREND_PULLBACK" ? "IMPULSE_CONFIRMED" : a.Name == "LIQUIDITY_VACUUM_EXPANSION" ? "EXPANSION_CONFIRMED" : "RECLAIM_RESPONSE_CONFIRMED"; return true; }
            }
            return false;
        }

        /// <summary>
        /// Returns the highest high for a long or the lowest low for a short over the inclusive bar
        /// range, skipping unreadable bars, and NaN when none can be read.
        /// </summary>
        private double V286M2SExtreme(int fromBar, int toBar, int side)
        {
            double e = side > 0 ? double.MinValue : double.MaxValue;
            bool any = false;
            for (int i = fromBar; i <= toBar; i++)
            {
                double o,h,l,c; DateTime t;
                if (!V286M2STryBar(i,out o,out h,out l,out c,out t)) continue;
                e = side > 0 ? Math.Max(e,h) : Math.Min(e,l); any = true;
            }
            return any ? e : double.NaN;
        }

        /// <summary>
        /// Turns a confirmed response into an entry bar and price under the named model; a model
        /// name that matches no branch returns false.
        /// </summary>
        private bool V286M2SFindEntry(string model, int sourceBar, BarOfSnapshot source, V286M2SArchetype a, int responseBar, out int entryBar, out double entryPrice, out string entryTiming, out string ambiguityStatus)
        {
            entryBar = -1; entryPrice = double.NaN; entryTiming = "ENTRY_NA"; ambiguityStatus = "NONE";
            // A negative responseBar means no response was found, so there is no entry.
            if (source == null || a == null || responseBar < 0 || TickSize <= 0) return false;
            double ro,rh,rl,rc; DateTime rt;
            if (!V286M2STryBar(responseBar,out ro,out rh,out rl,out rc,out rt)) return false;
            // Enters at the open of the bar right after the response bar, a price that is known
            // when that bar starts.
            if (model == "NEXT_OPEN")
            {
                double o,h,l,c; DateTime t;
                if (!V286M2STryBar(responseBar+1,out o,out h,out l,out c,out t)) return false;
                entryBar = responseBar+1; entryPrice = o; entryTiming = "NEXT_BAR_OPEN_KNOWN"; return true;
            }
            if (model == "RESPONSE_BREAK")
            {
                // A stop trigger one tick beyond the response bar's high for a long or its low for
                // a short, watched for up to eight bars.
                double trigger = a.Side > 0 ? rh + TickSize : rl - TickSize;
                for (int i = responseBar + 1; i <= responseBar + 8; i++)
                {
                    double o,h,l,c; DateTime t;
                    if (!V286M2STryBar(i,out o,out h,out l,out c,out t)) break;
                    if ((a.Side > 0 && h >= trigger) || (a.Side < 0 && l <= trigger))
                    {
                        // A bar opening past the trigger fills at its open: a long trigger of
                        // 100.25 with an open of 100.75 enters at 100.75.
                        entryBar = i; entryPrice = a.Side > 0 ? Math.Max(trigger,o) : Math.Min(trigger,o);
                        // OHLC bars cannot show whether the trigger was hit before the bar's other
                        // extreme, so the fill is marked ambiguous.
                        entryTiming = "INTRABAR_STOP_TOUCH_OHLC"; ambiguityStatus = "AMBIGUOUS_ENTRY_BAR_SEQUENCE"; return true;
                    }
                }
                return false;
            }

            // Pullback models measure from the extreme reached between the source bar and the
            // response bar, so entry can only follow the pullback/sponsorship test.
            double extreme = V286M2SExtreme(sourceBar,responseBar,a.Side);
            if (double.IsNaN(extreme)) return false;
            double limitPrice = double.NaN;
            // Limit levels retrace from the extreme; for a long with extreme 102.00 and source
            // close 100.00, HALFBACK_50 gives 101.00 and RETRACE_38 gives 101.236, which is not
            // rounded to a tick.
            if (model == "MP3") limitPrice = extreme - a.Side*3*TickSize;
            else if (model == "MP5") limitPrice = extreme - a.Side*5*TickSize;
            else if (model == "MP8") limitPrice = extreme - a.Side*8*TickSize;
            else if (model == "RETRACE_38") limitPrice = extreme - a.Side*0.382*Math.Abs(extreme-source.Close);
            else if (model == "HALFBACK_50") limitPrice = extreme - a.Side*0.50*Math.Abs(extreme-source.Close);
            // Models that set no limit price fall through to the edge-retest branches below.
            if (!double.IsNaN(limitPrice))
            {
                // Waits up to fourteen bars for the limit; a touch fills at the limit price
                // itself, with no adjustment for a gap past it.
                for (int i = responseBar+1; i <= responseBar+14; i++)
                {
                    double o,h,l,c; DateTime t;
                    if (!V286M2STryBar(i,out o,out h,out l,out c,out t)) break;
                    if ((a.Side > 0 && l <= limitPrice) || (a.Side < 0 && h >= limitPrice))
                    {
                        entryBar = i; entryPrice = limitPrice; entryTiming = "INTRABAR_LIMIT_TOUCH_OHLC";
                        ambiguityStatus = "AMBIGUOUS_ENTRY_BAR_SEQUENCE"; return true;
                    }
                }
                return false;
            }
            // The edge models need a valid edge price; without one the method reaches the final
            // return false.
            if (model == "EDGE_RETEST" && !double.IsNaN(a.EdgePrice) && a.EdgePrice > 0)
            {
                for (int i = responseBar+1; i <= responseBar+14; i++)
                {
                    double o,h,l,c; DateTime t;
                    if (!V286M2STryBar(i,out o,out h,out l,out c,out t)) break;
                    // A touch is any overlap of the bar's range with a band one tick either side
                    // of the edge, and the close must finish at or beyond the edge on the trade
                    // side.
                    bool touch = l <= a.EdgePrice + TickSize && h >= a.EdgePrice - TickSize;
                    bool confirmed = a.Side*(c-a.EdgePrice) >= 0;
                    if (touch && confirmed)
                    {
                        double no,nh,nl,nc; DateTime nt;
                        // If the bar after the confirming retest is unavailable the method gives
                        // up at once instead of looking at later retests.
                        if (!V286M2STryBar(i+1,out no,out nh,out nl,out nc,out nt)) return false;
                        entryBar = i+1; entryPrice = no; entryTiming = "NEXT_BAR_OPEN_AFTER_CONFIRMED_RETEST"; return true;
                    }
                }
                return false;
            }
            if (model == "BREAK_HOLD_RETEST" && !double.IsNaN(a.EdgePrice) && a.EdgePrice > 0)
            {
                // Break-hold requires the response close to be at least two ticks beyond the edge
                // before any retest is looked for.
                if (a.Side*(rc-a.EdgePrice) < 2*TickSize) return false;
                for (int i = responseBar+1; i <= responseBar+14; i++)
                {
                    double o,h,l,c; DateTime t;
                    if (!V286M2STryBar(i,out o,out h,out l,out c,out t)) break;
                    // The retest band is two ticks either side of the edge, and the retest bar
                    // must close at least one tick beyond it; entry is the next bar's open.
                    bool retest = l <= a.EdgePrice + 2*TickSize && h >= a.EdgePrice - 2*TickSize;
                    bool held = a.Side*(c-a.EdgePrice) >= TickSize;
                    if (retest && held)
                    {
                        double no,nh,nl,nc; DateTime nt;
                        if (!V286M2STryBar(i+1,out no,out nh,out nl,out nc,out nt)) return false;
                        entryBar = i+1; entryPrice = no; entryTiming = "NEXT_BAR_OPEN_AFTER_BREAK_HOLD_RETEST"; return true;
                    }
                }
            }
            // Reached when the break-hold scan finds nothing or the model is unrecognised.
            return false;
        }

        /// <summary>
        /// Looks up the frozen bar snapshot by index; returns null when the dictionary is null or
        /// has no entry for that bar.
        /// </summary>
        private BarOfSnapshot V292M2SGetFrozenSnapshot(int barIndex)
        {
            BarOfSnapshot snap = null;
            if (snapshots != null) snapshots.TryGetValue(barIndex, out snap);
            return snap;
        }

        /// <summary>
        /// Looks up the frozen research-feature record by index, returning null when the bar has
        /// none.
        /// </summary>
        private V238ResearchFeatureSnapshot V292M2SGetFrozenFeature(int barIndex)
        {
            V238ResearchFeatureSnapshot f = null;
            v238FeatureByBar.TryGetValue(barIndex, out f);
            return f;
        }

        // V4.0-E: all risk/destination geometry is known by the time a response entry exists.
        private bool V286M2SBuildStructuralPlan(int sourceBar, int entryBar, double entryPrice, V286M2SArchetype a,
            BarOfSnapshot source, V238ResearchFeatureSnapshot sourceFeature,
            out double stopPrice, out int stopTicks, out int stopKnownThroughBar,
            out double destinationPrice, out string destinationType, out int destinationKnownThroughBar,
            out string planSnapshotState, out int targetTicks, out double plannedRR, out string reject)
        {
            // Builds the stop and destination using only bars and frozen data up to entryBar - 1;
            // on rejection the reject code names the reason and the out values keep these defaults
            // or any set before the failing check.
            stopPrice = destinationPrice = double.NaN;
            stopTicks = targetTicks = 0;
            stopKnownThroughBar = destinationKnownThroughBar = -1;
            plannedRR = 0;
            destinationType = "NONE";
            planSnapshotState = "PLAN_NA";
            reject = "NONE";
            if (source == null || a == null || sourceFeature == null || TickSize <= 0)
            {
                reject = "INVALID_SOURCE"; return false;
            }

            // V4.0-E critical fix: stop extreme is not part of the signal. It is observed only
            // on bars from the source bar up to the bar before entry, so the entry bar is never
            // looked ahead into.
            stopKnownThroughBar = entryBar - 1;
            // The entry must come at least one bar after the source bar, or there is no pre-entry
            // history to place a stop against.
            if (stopKnownThroughBar < sourceBar)
            {
                reject = "NO_PRE_ENTRY_STOP_HISTORY"; return false;
            }
            // A long stop sits below the lowest low of the source bar through the bar before
            // entry, and a short stop above the highest high.
            double extreme = a.Side > 0 ? double.MaxValue : double.MinValue;
            int positionMin = -1;
            for (int i = sourceBar; i <= stopKnownThroughBar; i++)
            {
                double o,h,l,c; DateTime t;
                if (!V286M2STryBar(i,out o,out h,out l,out c,out t)) continue;
                if (a.Side > 0) extreme = Math.Min(extreme,l); else extreme = Math.Max(extreme,h);
                // Records the last bar index that could be read during the stop scan.
                positionMin = i;
            }
            // If every bar in the range was unreadable the sentinel is untouched and no stop can
            // be placed.
            if (a.Side > 0 && extreme == double.MaxValue) { reject = "NO_STOP_EXTREME"; return false; }
            if (a.Side < 0 && extreme == double.MinValue) { reject = "NO_STOP_EXTREME"; return false; }
            // The stop sits one tick beyond the observed extreme.
            stopPrice = extreme - a.Side*TickSize;
            double riskPoints = a.Side*(entryPrice-stopPrice);
            // The entry must lie on the profitable side of that stop; a limit fill beyond the
            // prior extreme, for example, is rejected.
            if (riskPoints <= 0) { reject = "STOP_NOT_BEHIND_ENTRY_CAUSALLY"; return false; }
            // Risk is rounded up to whole ticks with a floor of 4, then the stop is recomputed
            // from entry: a long entry of 100.00 with low 99.60 and tick 0.25 gives 2.6 ticks,
            // rounded up to 3, raised to 4, so the stop is 99.00.
            stopTicks = (int)Math.Ceiling(riskPoints/TickSize);
            if (stopTicks < 4) stopTicks = 4;
            stopPrice = entryPrice - a.Side*stopTicks*TickSize;
            if (positionMin >= entryBar) v292M2SCausalStopViolations++;
            // The width check uses the tick count after the 4-tick floor.
            if (stopTicks > V286ComposerMaxStopTicks) { reject = "STOP_TOO_WIDE"; return false; }

            // V4.0-E critical fix: destination cannot use the close/footprint/liquidity map of
            // the current bar while selecting an entry on that same bar. Destination is frozen
            // one bar earlier than entry at every eligible level.
            destinationKnownThroughBar = entryBar - 1;
            // Destination levels come from the frozen snapshot and feature record of the bar
            // before entry.
            BarOfSnapshot sDest = V292M2SGetFrozenSnapshot(destinationKnownThroughBar);
            V238ResearchFeatureSnapshot fDest = V292M2SGetFrozenFeature(destinationKnownThroughBar);
            if (sDest == null || fDest == null)
            {
                // No pre-entry structural destination exists. A structural planner must therefore
                // reject before target geometry is selected. Keep the fallback only for
                // diagnostic ablations; never for strict V4.0-E certification rows.
                destinationKnownThroughBar = sourceBar;
                planSnapshotState = "SOURCE_SNAPSHOT_FALLBACK"; v292M2SPlanSnapshotFallbacks++;
                if (V286ComposerRequireStructuralDestination)
                {
                    reject = "NO_ENTRY_MINUS_ONE_FROZEN_SNAPSHOT"; return false;
                }
                sDest = source; fDest = sourceFeature;
            }
            else
            {
                planSnapshotState = "ENTRY_MINUS_ONE_FROZEN_SNAPSHOT";
            }
            // Candidate target levels paired with their type labels; order matters only for ties.
            List<KeyValuePair<string,double>> candidates = new List<KeyValuePair<string,double>>();
            V251FrozenBarContext fr = sDest.FrozenResearchContext;
            if (fr != null)
            {
                // Profile and VWAP levels are parsed from the frozen context; unparseable, NaN or
                // non-positive values are skipped in the selection loop.
                candidates.Add(new KeyValuePair<string,double>("DAY_POC",V286M2SParsePrice(fr.DayPoc)));
                candidates.Add(new KeyValuePair<string,double>("DAY_VAH",V286M2SParsePrice(fr.DayVah)));
                candidates.Add(new KeyValuePair<string,double>("DAY_VAL",V286M2SParsePrice(fr.DayVal)));
                candidates.Add(new KeyValuePair<string,double>("WEEK_POC",V286M2SParsePrice(fr.WeekPoc)));
                candidates.Add(new KeyValuePair<string,double>("WEEK_VAH",V286M2SParsePrice(fr.WeekVah)));
                candidates.Add(new KeyValuePair<string,double>("WEEK_VAL",V286M2SParsePrice(fr.WeekVal)));
                candidates.Add(new KeyValuePair<string,double>("MONTH_POC",V286M2SParsePrice(fr.MonthPoc)));
                candidates.Add(new KeyValuePair<string,double>("MONTH_VAH",V286M2SParsePrice(fr.MonthVah)));
                candidates.Add(new KeyValuePair<string,double>("MONTH_VAL",V286M2SParsePrice(fr.MonthVal)));
                candidates.Add(new KeyValuePair<string,double>("DAY_VWAP",V286M2SParsePrice(fr.DayVwap)));
                candidates.Add(new KeyValuePair<string,double>("DAY_VWAP_U1",V286M2SParsePrice(fr.DayVwapUpper1)));
                candidates.Add(new KeyValuePair<string,double>("DAY_VWAP_L1",V286M2SParsePrice(fr.DayVwapLower1)));
                candidates.Add(new KeyValuePair<string,double>("WEEK_VWAP",V286M2SParsePrice(fr.WeekVwap)));
                candidates.Add(new KeyValuePair<string,double>("WEEK_VWAP_U1",V286M2SParsePrice(fr.WeekVwapUpper1)));
                candidates.Add(new KeyValuePair<string,double>("WEEK_VWAP_L1",V286M2SParsePrice(fr.WeekVwapLower1)));
                candidates.Add(new KeyValuePair<string,double>("MONTH_VWAP",V286M2SParsePrice(fr.MonthVwap)));
            }
            if (fDest != null && !double.IsNaN(fDest.V257NearestPoolPrice)) candidates.Add(new KeyValuePair<string,double>("LIQUIDITY_POOL",fDest.V257NearestPoolPrice));
            if (fDest != null && !double.IsNaN(fDest.V257NearestMidasVwap)) candidates.Add(new KeyValuePair<string,double>("MIDAS_VWAP",fDest.V257NearestMidasVwap));
            // The corridor target is measured from the entry price, not taken from a fixed level.
            if (fDest != null && fDest.V264CorridorDestinationTicks > 0) candidates.Add(new KeyValuePair<string,double>("CLEAR_CORRIDOR",entryPrice + a.Side*fDest.V264CorridorDestinationTicks*TickSize));

            // The minimum reward is V286ComposerMinStructuralRR times the stop ticks, never less
            // than one tick: RR 2 with a 6-tick stop needs 12 ticks, or 3.00 points at tick 0.25.
            double minTargetPoints = Math.Max(1,V286ComposerMinStructuralRR*stopTicks)*TickSize;
            double best = double.MaxValue;
            // Chooses the nearest level that is at least the minimum reward ahead in the trade
            // direction; on an exact tie the earlier candidate is kept.
            for (int i = 0; i < candidates.Count; i++)
            {
                double p = candidates[i].Value; if (double.IsNaN(p) || p <= 0) continue;
                double fwd = a.Side*(p-entryPrice);
                if (fwd < minTargetPoints) continue;
                if (fwd < best) { best = fwd; destinationPrice = p; destinationType = candidates[i].Key; }
            }
            if (double.IsNaN(destinationPrice))
            {
                if (V286ComposerRequireStructuralDestination) { reject = "NO_POINT_IN_TIME_DESTINATION_AT_REQUIRED_RR"; return false; }
                // When no structural level qualifies and none is required, the target is placed
                // exactly at the minimum reward multiple.
                destinationPrice = entryPrice + a.Side*V286ComposerMinStructuralRR*stopTicks*TickSize;
                destinationType = "FIXED_RR_FALLBACK";
            }
            // Target ticks are floored to whole ticks, and the tiny tolerance on the RR check
            // absorbs floating-point rounding so an exact minimum still passes.
            targetTicks = (int)Math.Floor(Math.Abs(destinationPrice-entryPrice)/TickSize);
            plannedRR = targetTicks / (double)Math.Max(1,stopTicks);
            if (plannedRR + 1e-9 < V286ComposerMinStructuralRR) { reject = "DESTINATION_RR_TOO_LOW"; return false; }
            return true;
        }
    }
}
