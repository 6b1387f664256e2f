/*
 * Builds per-bar research records for this indicator and draws lab chart signals. A decision audit
 * for a bar is assembled from a captured feature snapshot and a point-in-time market context, then
 * cached by bar index. The best chart setup is the highest-scoring setup option that passes chart
 * confirmation. Primary-bar-close handling is wrapped so that exceptions are recorded instead of
 * thrown. Lab arrows mark strong non-proxy absorption that agrees with the Htf15 context, with a
 * separate throttle for each side.
 */
#region Using declarations
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.SuperDom;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Returns the cached audit for the bar if there is one. Otherwise it builds a new audit,
        /// stores it and returns it. A cached entry that is null is rebuilt.
        /// </summary>
        private V221DecisionAudit V238ResolveResearchDecisionAudit(BarOfSnapshot snap)
        {
            if (snap == null)
                return null;
            V221DecisionAudit existing;
            if (v221DecisionAuditByBar.TryGetValue(snap.BarIndex, out existing) && existing != null)
                return existing;

            V238ResearchFeatureSnapshot f = V238GetOrCaptureFeatureSnapshot(snap.BarIndex, 0);
            UnifiedMarketContext ctx = V238ResolvePointInTimeContext(snap, snap.BarIndex, true);
            V221DecisionAudit a = new V221DecisionAudit();
            a.BarIndex = snap.BarIndex;
            a.Time = snap.Time;
            // The candidate side falls back in order: setup side, then flow side, then momentum
            // side, then the dominant event side. For example, with setup 0, flow 0 and momentum
            // -1 the candidate is -1.
            a.CandidateSide = f != null && f.SetupSide != 0 ? f.SetupSide : (ctx != null && ctx.V132FlowSide != 0 ? ctx.V132FlowSide : (ctx != null && ctx.V221MomentumSide != 0 ? ctx.V221MomentumSide : (f == null ? 0 : f.DominantEventSide)));
            a.CandidateScore = f == null ? 0.0 : f.SetupScore;
            a.Decision = f != null && f.SetupSide != 0 ? "V239_RESEARCH_SETUP" : "V239_EVENT_OBSERVATION";
            a.Setup = f != null && f.SetupFamily != "NONE" ? f.SetupFamily : "NONE";
            a.Reason = f == null ? "V239_NO_FEATURE" : f.SetupReason;
            a.EdgeTag = ctx == null ? "NO_EDGE" : (ctx.EdgeTag ?? "NO_EDGE");
            a.EdgeDistanceTicks = ctx == null ? double.NaN : ctx.EdgeDistanceTicks;
            a.LocationSide = V221ResolveLocationSide(snap);
            // The bar is near an edge only when its absolute distance is within max(1,
            // V238SetupNearEdgeTicks). With a setting of 0, a distance of -0.8 ticks still passes.
            // A NaN distance or NO_EDGE fails.
            a.LocationPassed = ctx != null && a.EdgeTag != "NO_EDGE" && !double.IsNaN(a.EdgeDistanceTicks) && Math.Abs(a.EdgeDistanceTicks) <= Math.Max(1, V238SetupNearEdgeTicks);
            a.EventCount = f == null ? 0 : f.ResearchEligibleEventCount;
            // Any eligible events give at least one fresh trigger, even when no aligned true
            // events exist. Zero events give 0.
            a.FreshTriggerCount = a.EventCount > 0 ? Math.Max(1, f == null ? 0 : f.AlignedTrueEventCount) : 0;
            a.EventPassed = f != null && (f.ResearchEligibleEventCount > 0 || f.SetupSide != 0);
            // V1X structure wins when it is non-empty, then V114, then STRUCT_NA.
            a.StructureState = ctx == null ? "STRUCT_NA" : (string.IsNullOrEmpty(ctx.V1XStructureState) ? (ctx.V114StructureState ?? "STRUCT_NA") : ctx.V1XStructureState);
            a.StructureEvent = "V239_RESEARCH_FALLBACK";
            // A bar with no candidate side always passes the structure check.
            a.StructurePassed = a.CandidateSide == 0 || !V224StructureConflicts(a.CandidateSide, a.StructureState);
            a.FlowSide = ctx == null ? 0 : ctx.V132FlowSide;
            a.FlowScore = ctx == null ? 0.0 : ctx.V132FlowScore;
            a.MomentumSide = ctx == null ? 0 : ctx.V221MomentumSide;
            a.MomentumScore = ctx == null ? 0.0 : ctx.V221MomentumScore;
            a.MomentumTag = ctx == null ? "MOMENTUM_NA" : (ctx.V221MomentumTag ?? "MOMENTUM_NA");
            // Momentum blocks only when it opposes the candidate with a score of 55 or more. For a
            // candidate of +1 and momentum -1, a score of 60 fails and 54 passes.
            a.MomentumPassed = a.CandidateSide == 0 || a.MomentumSide == 0 || a.MomentumSide == a.CandidateSide || a.MomentumScore < 55.0;
            a.Htf15Side = ctx == null ? 0 : ctx.V221Htf15Side;
            a.Htf15Score = ctx == null ? 0.0 : ctx.V221Htf15Score;
            a.Htf15Structure = ctx == null ? "HTF15_NA" : (ctx.V221Htf15Structure ?? "HTF15_NA");
            // Uses the same 55 rule as momentum, but also passes when there is no context or Htf15
            // is not ready.
            a.HtfPassed = ctx == null || !ctx.V221Htf15Ready || a.CandidateSide == 0 || a.Htf15Side == 0 || a.Htf15Side == a.CandidateSide || a.Htf15Score < 55.0;
            // Cooldown and time score are fixed values here and are never evaluated.
            a.CooldownPassed = true;
            a.ThreeDriveSide = f != null && f.ThreeDriveDirection != 0 ? f.ThreeDriveDirection : V148ThreeDriveDirection(snap);
            a.ThreeDriveConfirmed = f != null && f.ThreeDriveConfirmed;
            a.ThreeDriveFirstTouch = f != null && f.ThreeDriveFirstTouch;
            a.ThreeDriveRetest = f != null && f.ThreeDriveRetest;
            a.TimePhase = f != null && !string.IsNullOrEmpty(f.TimePhase) ? f.TimePhase : AKV214TimePhase(snap.Time);
            a.TimeScore = 0.0;
            a.DomDataAvailable = V225DomAvailable();
            a.CumulativeDelta = snap.CumulativeDelta;
            a.SessionCumulativeDelta = snap.SessionCumulativeDelta;
            if (f != null)
            {
                // Absorption triggers if ABS, ICE or TRAP is eligible. The side takes precedence
                // ABS, then TRAP, then ICE, and the score is the maximum over the eligible kinds
                // only.
                a.AbsorptionTrigger = V239EventEligible("ABS", f, 1) || V239EventEligible("ICE", f, 1) || V239EventEligible("TRAP", f, 1);
                a.AbsorptionSide = V239EventEligible("ABS", f, 1) ? f.AbsorptionSide : (V239EventEligible("TRAP", f, 1) ? f.TrapSide : (V239EventEligible("ICE", f, 1) ? f.IcebergSide : 0));
                a.AbsorptionScore = Math.Max(V239EventEligible("ABS", f, 1) ? f.AbsorptionScore : 0.0, Math.Max(V239EventEligible("TRAP", f, 1) ? f.TrapScore : 0.0, V239EventEligible("ICE", f, 1) ? f.IcebergScore : 0.0));
                a.BigTradeTrigger = V239EventEligible("A", f, 1);
                a.BigTradeEventSide = f.BigTradeSide;
                a.BigTradeEventVolume = f.BigTradeVolume;
                a.BigTradeEventSource = f.BigTradeTruth ?? "A_NONE";
                a.BigTradeSide = f.BigTradeSide;
                a.BigTradeVolume = f.BigTradeVolume;
                a.BigTradeSource = f.BigTradeTruth ?? "A_NONE";
            }
            // Storing the audit means later calls for this bar return this same instance.
            v221DecisionAuditByBar[snap.BarIndex] = a;
            return a;
        }

        /// <summary>
        /// Returns null when no option passes the side, family, veto and chart-confirmation
        /// filters.
        /// </summary>
        private V238ResearchFeatureSnapshot V238ResolveBestChartSetup(BarOfSnapshot snap, V238ResearchFeatureSnapshot baseFeature)
        {
            if (snap == null || baseFeature == null)
                return null;
            List<V238SetupOption> options;
            // When the bar has no stored options, the base feature's own setup becomes the single
            // option, unless it has no side or its family is NONE.
            if (!v238SetupOptionsByBar.TryGetValue(snap.BarIndex, out options) || options == null || options.Count == 0)
            {
                if (baseFeature.SetupSide == 0 || baseFeature.SetupFamily == "NONE")
                    return null;
                options = new List<V238SetupOption>();
                options.Add(new V238SetupOption { Family = baseFeature.SetupFamily, Code = baseFeature.SetupCode, Side = baseFeature.SetupSide, Score = baseFeature.SetupScore, Reason = baseFeature.SetupReason });
            }

            V238ResearchFeatureSnapshot best = null;
            // Options are visited by descending score, with null options sorted as 0. Because the
            // best is replaced only on a strictly higher score, a tie keeps the earlier option.
            foreach (V238SetupOption option in options.OrderByDescending(x => x == null ? 0.0 : x.Score))
            {
                if (option == null || option.Side == 0 || option.Family == "NONE" || option.V270Vetoed)
                    continue;
                V238ResearchFeatureSnapshot candidate = baseFeature.Clone();
                candidate.SetupSide = option.Side;
                candidate.SetupFamily = option.Family;
                candidate.SetupCode = option.Code;
                candidate.SetupScore = option.Score;
                candidate.SetupReason = option.Reason;
                // Aligned counts and source quality are recomputed for this option's side, which
                // may differ from the side the base feature was captured with.
                candidate.AlignedEventCount = V238CountAlignedEvents(candidate, option.Side);
                candidate.AlignedTrueEventCount = V238CountAlignedTrueEvents(candidate, option.Side);
                candidate.AlignedProxyEventCount = V238CountAlignedProxyEvents(candidate, option.Side);
                candidate.AlignedSourceQuality = V238ResolveAlignedSourceQuality(candidate, option.Side);
                V238EvaluateSetupConfirmation(snap, candidate);
                // Only chart-confirmed candidates can be chosen.
                if (!candidate.SetupChartConfirmed)
                    continue;
                if (best == null || candidate.SetupScore > best.SetupScore)
                    best = candidate;
            }
            return best;
        }

        /// <summary>
        /// Any exception from bar-close processing is recorded under V238_PRIMARY_CLOSE and does
        /// not propagate.
        /// </summary>
        private void V238SafeOnPrimaryBarClosed(BarOfSnapshot snap)
        {
            try
            {
                V238OnPrimaryBarClosed(snap);
            }
            catch (Exception ex)
            {
                V237RecordModuleError("V238_PRIMARY_CLOSE", ex);
            }
        }

        private bool V238IsProductionValidatedFamily(string family)
        {
            // The match is by case-insensitive substring, so a null or empty family is never
            // validated.
            string f = (family ?? string.Empty).ToUpperInvariant();
            return f.Contains("HVN_BOUNCE") ||
                   f.Contains("ABSORPTION_RECLAIM") ||
                   f.Contains("HTF_VWAP_REACTION") ||
                   f.Contains("THREEDRIVE_PRZ");
        }

        private void V376DrawLabSignals(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            // Nothing is drawn unless the lab option is on, the inputs exist, TickSize is positive
            // and Htf15 is ready.
            if (!CustomerShowLabResearchSignals || snap == null || f == null || unifiedContext == null || TickSize <= 0) return;
            if (!unifiedContext.V221Htf15Ready) return;

            // Visits side -1 (short) and then +1 (long).
            for (int side = -1; side <= 1; side += 2)
            {
                if (f.AbsorptionSide == side && !f.AbsorptionIsProxy && f.AbsorptionScore >= V354StrongDefense)
                {
                    // Requires the Htf15 side to match, with an absolute score of at least
                    // V355DMinNativeConfidence.
                    if (unifiedContext.V221Htf15Side != side || Math.Abs(unifiedContext.V221Htf15Score) < V355DMinNativeConfidence) continue;
                    // Skips the side when strong exhaustion points the opposite way.
                    if (f.ExhaustionSide == -side && f.ExhaustionScore >= V354StrongDefense) continue;

                    int lastBar = side > 0 ? v376LastLongBar : v376LastShortBar;
                    // Each side needs at least 10 bars between signals. After a long at bar 100,
                    // bar 109 is skipped and bar 110 draws.
                    if (snap.BarIndex - lastBar < 10) continue;

                    // Force means delta against the side of at least 50, or a qualifying same-side
                    // sweep. For a short with delta +60, 60 × -1 = -60, which is at most -50, so
                    // it counts.
                    bool hasForce = snap.Delta * side <= -50.0 || (f.SweepSide == side && f.SweepScore >= V354ChallengeMinForce);
                    // The last-signal bar is updated before drawing, so a failed draw still starts
                    // the 10-bar wait.
                    if (side > 0) v376LastLongBar = snap.BarIndex; else v376LastShortBar = snap.BarIndex;

                    // Age is the bars-ago offset from the primary series' current bar, clamped at
                    // 0.
                    int current = CurrentBars != null && CurrentBars.Length > 0 ? CurrentBars[0] : CurrentBar;
                    int age = Math.Max(0, current - snap.BarIndex);
                    // The tag is unique per bar and side, so redrawing the same signal replaces it
                    // instead of adding a duplicate.
                    string tag = "AK_V376_LAB_" + snap.BarIndex.ToString() + "_" + (side > 0 ? "L" : "S");
                    string label = "LAB ABS-T" + (hasForce ? "+TRAP" : "");

                    try
                    {
                        if (side > 0)
                        {
                            // The long arrow sits 10 ticks below the low, and its text sits 8
                            // ticks further down.
                            double level = snap.Low - 10 * TickSize;
                            Draw.ArrowUp(this, tag, false, age, level, System.Windows.Media.Brushes.Gold);
                            Draw.Text(this, tag + "_TXT", label, age, level - 8 * TickSize, System.Windows.Media.Brushes.Gold);
                        }
                        else
                        {
                            // The short arrow mirrors the long one above the high, in orange.
                            double level = snap.High + 10 * TickSize;
                            Draw.ArrowDown(this, tag, false, age, level, System.Windows.Media.Brushes.Orange);
                            Draw.Text(this, tag + "_TXT", label, age, level + 8 * TickSize, System.Windows.Media.Brushes.Orange);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Drawing failures are recorded and do not stop the loop.
                        V237RecordModuleError("V376_LAB_SIGNALS", ex);
                    }
                }
            }
        }
    }
}
