/*
 * Decides whether a bar qualifies for named long or short setups, using a bar price/delta snapshot
 * and a per-bar feature snapshot of side/score pairs. The session-gated predicates each combine a
 * session name, an edge family or tag, marker strings found in `combined`, feature scores and the
 * bar's close direction, then finish with the `V329NoStrongOppositeAbs` veto. The V345 helpers
 * test edge proximity, body direction, a single strong same-side feature, and opposite-side
 * pressure. The delta trap and flush checks and the runner-flow gate are built from these helpers.
 * Bars are read by index from the shared `snapshots` and `v238FeatureByBar` dictionaries, and
 * string reasons are returned through out parameters for logging.
 */
#region Using declarations
using System;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.SuperDom;
using NinjaTrader.Gui.Tools;
using Cursors = System.Windows.Input.Cursors;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Returns the trade side, or 0 when the setup fails. The side is the first nonzero of
        /// SetupSide, DeltaBarSide and DominantEventSide, so it is whatever nonzero value that
        /// field holds.
        /// </summary>
        private int V330ProductionDbcLvnSide(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, string combined, string session, string edgeFamily, string edgeTag)
        {
            if(snap == null || f == null) return 0;
            // After-hours and Asia sessions never produce this setup, and neither does any edge
            // family other than LVN.
            if(String.Equals(session, "AFTER_HOURS", StringComparison.Ordinal) || V319SessionIsAsia(session)) return 0;
            if(!String.Equals(edgeFamily, "LVN", StringComparison.Ordinal)) return 0;

            // Delta-bar evidence comes either from the feature's own setup family or from a marker
            // string in the combined tag text.
            bool dbcTag = String.Equals(f.SetupFamily, "DELTA_BAR_EDGE_CONTINUATION", StringComparison.Ordinal)
                || V319ContainsAny(combined, "DELTA_BAR_EDGE_CONTINUATION", "DELTA_BAR", "DBC");
            if(!dbcTag) return 0;

            // Example: SetupSide 0 and DeltaBarSide -1 give side -1. DominantEventSide is used
            // only when both earlier fields are 0.
            int side = f.SetupSide != 0 ? f.SetupSide : (f.DeltaBarSide != 0 ? f.DeltaBarSide : f.DominantEventSide);
            if(side == 0) return 0;

            // Durability has three routes: a setup score of at least 78, a chart-confirmed setup
            // with a strong delta bar, or a large delta bar value backed by at least two true
            // events.
            bool durableDbc = f.SetupScore >= 78.0 || (f.SetupChartConfirmed && f.DeltaBarScore >= V354StrongDefense) || (Math.Abs(f.DeltaBarValue) >= AKR_V2_STALE_S && f.TrueEventCount >= 2);
            // A setup score of 90 or more meets this test by itself and also meets the 78
            // durability route.
            bool noiseStress = V329IsWeeklyTag(edgeTag) || f.ConfluenceClusterAligned || f.SetupScore >= 90.0;
            // For a long bar, either the close is at or above the open, or the distance from low
            // to close is at least the larger of one tick and the upper wick. Example: High 10,
            // Low 8, Open 9.75, Close 9.5, TickSize 0.25 closes down, but 1.5 ≥ max(0.25, 0.5), so
            // it passes. Shorts mirror this.
            bool closeDir = side > 0 ? (snap.Close >= snap.Open || snap.Close - snap.Low >= Math.Max(TickSize, snap.High - snap.Close))
                                    : (snap.Close <= snap.Open || snap.High - snap.Close >= Math.Max(TickSize, snap.Close - snap.Low));
            // Every gate must hold. The last one vetoes the setup on strong absorption against the
            // side, using a 72 threshold.
            if(!durableDbc || !noiseStress || !closeDir || !V329NoStrongOppositeAbs(f, side, 72.0)) return 0;
            return side;
        }

        /// <summary>
        /// Short-only CVD divergence setup, allowed only in Asia sessions.
        /// </summary>
        private bool V330ProductionCvdShort(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, string combined, string session, string edgeFamily, string edgeTag)
        {
            if(snap == null || f == null) return false;
            if(!V319SessionIsAsia(session)) return false;

            bool cvdTag = String.Equals(f.SetupFamily, "CVD_SWEEP_DIVERGENCE", StringComparison.Ordinal)
                || V319ContainsAny(combined, "CVD_SWEEP_DIVERGENCE", "CVD_DIVERGENCE", "CVD");
            if(!cvdTag) return false;

            // Any one of the setup, CVD divergence or sweep fields pointing short is enough.
            bool side = f.SetupSide < 0 || f.CvdDivergenceSide < 0 || f.SweepSide < 0;
            // A POC or VAH edge qualifies, and so does an aligned confluence cluster with any
            // edge.
            bool edge = String.Equals(edgeFamily, "POC", StringComparison.Ordinal)
                || String.Equals(edgeFamily, "VAH", StringComparison.Ordinal)
                || f.ConfluenceClusterAligned;
            // Quality is met by a score of 76, by a chart-confirmed CVD score of 55, or by a short
            // CVD divergence scoring 65.
            bool quality = f.SetupScore >= 76.0
                || (f.SetupChartConfirmed && f.CvdDivergenceScore >= 55.0)
                || (f.CvdDivergenceSide < 0 && f.CvdDivergenceScore >= 65.0);
            // Mirror of the long close rule: the close is at or below the open, or the upper wick
            // is at least the larger of one tick and the lower wick.
            bool closeDir = snap.Close <= snap.Open || snap.High - snap.Close >= Math.Max(TickSize, snap.Close - snap.Low);
            return side && edge && quality && closeDir && V329NoStrongOppositeAbs(f, -1, 72.0);
        }

        /// <summary>
        /// Long aggression-failure setup, limited to the NY_MID session and to edges that
        /// `V329IsOtherEdge` accepts.
        /// </summary>
        private bool V329AggFailOtherEdgeLong(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, string combined, string session, string edgeFamily, string edgeTag)
        {
            if(snap == null || f == null) return false;
            if(!String.Equals(session, "NY_MID", StringComparison.Ordinal)) return false;
            if(!V329IsOtherEdge(edgeFamily, edgeTag)) return false;

            // Failure evidence needs a long aggression failure or a long extreme failure scoring
            // at least 75.
            bool failureSide = f.AggressionFailureSide > 0 && f.AggressionFailureScore >= 75.0;
            bool extremeFailure = f.V294ExtremeFailureSide > 0 && f.V294ExtremeFailureScore >= 75.0;
            bool sweep = f.SweepSide > 0 && f.SweepScore >= 55.0;
            bool tagFail = V319ContainsAny(combined, "SWEEP_RECLAIM", "MID_RECLAIM", "RESPONSE_BREAK", "FAILED_RESPONSE", "AGGRESSION_FAILURE", "AGG_FAIL");
            bool closeDir = snap.Close >= snap.Open || snap.Close - snap.Low >= Math.Max(TickSize, snap.High - snap.Close);
            // Any single long-side flow feature is enough here. No score is required on the CVD,
            // ladder, diagonal or delta-bar sides.
            bool flow = V321HasStrongDirectionalFlow(f, 1) || f.CvdDivergenceSide > 0 || f.DeltaLadderSide > 0 || f.DiagonalSide > 0 || f.DeltaBarSide > 0;
            // Failure evidence is required. Sweep, tag text or flow can each supply the trigger,
            // and the close rule and the opposite-absorption veto must also pass.
            return (failureSide || extremeFailure) && (sweep || tagFail || flow) && closeDir && V329NoStrongOppositeAbs(f, 1, 72.0);
        }

        /// <summary>
        /// Short order-block setup at an HVN edge in Asia or after-hours sessions. Only snap is
        /// null-checked, so feature reads are guarded inline with f != null.
        /// </summary>
        private bool V329ObHvnShort(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, string combined, string session, string edgeFamily, string edgeTag)
        {
            if(snap == null) return false;
            if(!V319SessionIsAsia(session) && !String.Equals(session, "AFTER_HOURS", StringComparison.Ordinal)) return false;
            if(!String.Equals(edgeFamily, "HVN", StringComparison.Ordinal)) return false;

            // A first touch is shown by order-block confluence, by a short nearest order block on
            // its first touch within 18 ticks, or by an order-block marker in the tags.
            bool firstTouch = V324HasObConfluence(snap, -1)
                || (f != null && f.V257NearestObFirstTouch && f.V257NearestObSide < 0 && f.V257NearestObDistanceTicks <= 18.0)
                || V319ContainsAny(combined, "ORDER_BLOCK_FIRST_MITIGATION", "OB_FIRST", "OB_MIT");
            // Footprint failure can come from text markers or from short footprint-quality or
            // extreme-failure sides when features exist.
            bool fpFailure = V319ContainsAny(combined, "FOOTPRINT_FAILURE", "FPFAIL", "FP_FAIL", "FVG", "FIRST_MITIGATION")
                || (f != null && (f.V294FpQualitySide < 0 || f.V294ExtremeFailureSide < 0));
            bool mbo = V319ContainsAny(combined, "RESPONSE_BREAK", "FAILED_RESPONSE", "RECLAIM")
                || V329HasRejection(f, -1, 40.0);
            // Only a down or flat body counts here. Unlike the DBC and CVD checks, there is no
            // wick alternative.
            bool closeDir = snap.Close <= snap.Open;
            return firstTouch && fpFailure && mbo && closeDir && V329NoStrongOppositeAbs(f, -1, 72.0);
        }

        /// <summary>
        /// Short MIDAS VWAP cluster reaction, limited to Asia or after-hours sessions.
        /// </summary>
        private bool V329MidasClusterShort(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, string combined, string session, string edgeFamily, string edgeTag)
        {
            if(snap == null || f == null) return false;
            if(!V319SessionIsAsia(session) && !String.Equals(session, "AFTER_HOURS", StringComparison.Ordinal)) return false;

            bool cluster = f.V257MidasClusterCount >= 2 || V319ContainsAny(combined, "MIDAS_VWAP_CLUSTER_REACTION", "MIDAS_CLUSTER", "MCS");
            // With two or more clusters, any edge family is accepted. Otherwise the edge must be
            // NO_EDGE or an other-edge.
            bool edgeOk = String.Equals(edgeFamily, "NO_EDGE", StringComparison.Ordinal) || V329IsOtherEdge(edgeFamily, edgeTag) || f.V257MidasClusterCount >= 2;
            // Footprint failure and the MBO response test share the FAILED_RESPONSE and NEXT_OPEN
            // markers, so one such tag satisfies both.
            bool footprint = f.V294FpQualitySide < 0 || f.V294ExtremeFailureSide < 0 || V319ContainsAny(combined, "FOOTPRINT_FAILURE", "FAILED_RESPONSE", "NEXT_OPEN");
            bool mbo = V319ContainsAny(combined, "FAILED_RESPONSE", "NEXT_OPEN", "RESPONSE_BREAK", "RECLAIM") || V329HasRejection(f, -1, 40.0);
            bool closeDir = snap.Close <= snap.Open;
            return cluster && edgeOk && footprint && mbo && closeDir && V329NoStrongOppositeAbs(f, -1, 72.0);
        }

        /// <summary>
        /// Long value-area setup for the NY_OPEN session. f may be null because each feature read
        /// is guarded or passed to helpers.
        /// </summary>
        private bool V329VaNyOpenLong(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, string combined, string session, string edgeFamily, string edgeTag)
        {
            if(snap == null) return false;
            if(!String.Equals(session, "NY_OPEN", StringComparison.Ordinal)) return false;

            // A null edgeFamily simply fails the equality tests, and the tag and combined text can
            // still qualify the value area.
            bool va = edgeFamily == "VAL" || edgeFamily == "VA" || V319ContainsAny(edgeTag, "VAL", "VALUE_AREA", "VA_REJECTION_RETEST")
                || V319ContainsAny(combined, "VA_REJECTION_RETEST", "VALUE_AREA_REJECTION");
            // A native rejection needs a long rejection at 40 or a long sweep scoring at least 45.
            bool nativeReject = V329HasRejection(f, 1, 40.0) || (f != null && f.SweepSide > 0 && f.SweepScore >= 45.0);
            bool exactTrigger = V319ContainsAny(combined, "NEXT_OPEN", "EDGE_RECLAIM", "RESPONSE_BREAK", "VA_REJECTION") || nativeReject;
            bool flow = V321HasStrongDirectionalFlow(f, 1) || V324HasObConfluence(snap, 1)
                || (f != null && (f.CvdDivergenceSide > 0 || f.DeltaLadderSide > 0 || f.AggressionFailureSide > 0));
            bool closeDir = snap.Close >= snap.Open;
            // nativeReject is required directly as well as through exactTrigger, so a text trigger
            // alone cannot pass.
            return va && nativeReject && exactTrigger && flow && closeDir && V329NoStrongOppositeAbs(f, 1, 72.0);
        }

        /// <summary>
        /// Short setup at the POC during COMEX_PRE_OPEN. Both snapshots must exist.
        /// </summary>
        private bool V329PocComexShort(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, string combined, string session, string edgeFamily, string edgeTag)
        {
            if(snap == null || f == null) return false;
            if(!String.Equals(session, "COMEX_PRE_OPEN", StringComparison.Ordinal)) return false;
            if(!String.Equals(edgeFamily, "POC", StringComparison.Ordinal)) return false;

            bool mbo = V319ContainsAny(combined, "EDGE_TOUCH", "RESPONSE_BREAK", "FAILED_RESPONSE", "RECLAIM")
                || V329HasRejection(f, -1, 40.0);
            // Flow accepts a threshold or rejection result, a strict exhaustion at the challenge
            // force, or any short CVD, ladder or diagonal side.
            bool flow = V329HasDpThreshold(f, -1) || V329HasRejection(f, -1, 40.0) || V329HasStrictExhaustion(f, -1, V354ChallengeMinForce)
                || f.CvdDivergenceSide < 0 || f.DeltaLadderSide < 0 || f.DiagonalSide < 0;
            bool closeDir = snap.Close <= snap.Open;
            return mbo && flow && closeDir && V329NoStrongOppositeAbs(f, -1, 72.0);
        }

        /// <summary>
        /// True when the edge lies within maxTicks (either direction) and is a volume-profile or
        /// VWAP level. Example: family "OTHER", tag "d vwap u2", distance -5, maxTicks 12 gives abs
        /// 5, and the upper-cased tag contains VWAP, so the result is true.
        /// </summary>
        private bool V345PrimeEdge(string edgeFamily, string edgeTag, double edgeDist, double maxTicks)
        {
            // Empty or null inputs become NO_EDGE, which matches no family and none of the
            // searched substrings.
            string fam = String.IsNullOrEmpty(edgeFamily)
                ? "NO_EDGE"
                : edgeFamily.ToUpperInvariant();
            string tag = String.IsNullOrEmpty(edgeTag)
                ? "NO_EDGE"
                : edgeTag.ToUpperInvariant();
            double abs = Math.Abs(edgeDist);

            // Math.Abs keeps NaN, and NaN > maxTicks is false, so without this check a NaN
            // distance would pass the range test.
            if(Double.IsNaN(abs) || Double.IsInfinity(abs))
                return false;
            if(abs > maxTicks)
                return false;

            // Tag checks are ordinal substring matches on the upper-cased tag. Any tag containing
            // VAL, such as VALUE_AREA, therefore qualifies.
            return fam == "VAL"
                || fam == "VAH"
                || fam == "POC"
                || fam == "LVN"
                || fam == "HVN"
                || fam == "VWAP"
                || fam == "VWAP_U1"
                || fam == "VWAP_L1"
                || tag.IndexOf("VWAP", StringComparison.Ordinal) >= 0
                || tag.IndexOf("VAL", StringComparison.Ordinal) >= 0
                || tag.IndexOf("VAH", StringComparison.Ordinal) >= 0
                || tag.IndexOf("POC", StringComparison.Ordinal) >= 0
                || tag.IndexOf("LVN", StringComparison.Ordinal) >= 0
                || tag.IndexOf("HVN", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Matches the lower first VWAP band by exact family or by any of several spellings inside
        /// the tag. Upper-casing first makes the match case-insensitive.
        /// </summary>
        private bool V345IsVwapL1(string edgeFamily, string edgeTag)
        {
            string fam = String.IsNullOrEmpty(edgeFamily) ? String.Empty : edgeFamily.ToUpperInvariant();
            string tag = String.IsNullOrEmpty(edgeTag) ? String.Empty : edgeTag.ToUpperInvariant();
            return fam == "VWAP_L1"
                || tag.IndexOf("VWAP_L1", StringComparison.Ordinal) >= 0
                || tag.IndexOf("VWAP L1", StringComparison.Ordinal) >= 0
                || tag.IndexOf("VWAP-L1", StringComparison.Ordinal) >= 0
                || tag.IndexOf("D VWAP L1", StringComparison.Ordinal) >= 0
                || tag.IndexOf("DAY_VWAP_L1", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Same close-direction rule as the inline checks above: a body in the side's direction, or
        /// a favorable wick at least the larger of one tick and the opposing wick. Returns false
        /// when TickSize is not positive.
        /// </summary>
        private bool V345DirectionalBody(BarOfSnapshot snap, int side)
        {
            if(snap == null || side == 0 || TickSize <= 0.0)
                return false;

            double upper = snap.High - snap.Close;
            double lower = snap.Close - snap.Low;
            if(side > 0)
                return snap.Close >= snap.Open || lower >= Math.Max(TickSize, upper);
            return snap.Close <= snap.Open || upper >= Math.Max(TickSize, lower);
        }

        /// <summary>
        /// Returns true as soon as one same-side feature clears its threshold. nearEdge selects the
        /// looser set of limits where literal values are shown, for example exhaustion 65 near an
        /// edge versus 80 away.
        /// </summary>
        private bool V345StrictAssist(V238ResearchFeatureSnapshot f, int side, bool nearEdge)
        {
            if(f == null || side == 0)
                return false;

            double needSweep = nearEdge ? V354ChallengeMinForce : 80.0;
            double needRejection = nearEdge ? 50.0 : V354StrongDefense;
            double needExhaust = nearEdge ? 65.0 : 80.0;
            double needCvd = nearEdge ? V354StrongDefense : 90.0;

            if(f.SweepSide == side && f.SweepScore >= needSweep)
                return true;
            if(f.RejectionSide == side && f.RejectionScore >= needRejection)
                return true;
            if(f.ExhaustionSide == side && f.ExhaustionScore >= needExhaust)
                return true;
            // Extreme-failure and aggression-failure scores reuse the exhaustion threshold.
            if(f.V294ExtremeFailureSide == side && f.V294ExtremeFailureScore >= needExhaust)
                return true;
            if(f.AggressionFailureSide == side && f.AggressionFailureScore >= needExhaust)
                return true;
            if(f.CvdDivergenceSide == side && f.CvdDivergenceScore >= needCvd)
                return true;
            // The delta ladder is asymmetric: longs need 80 and shorts need 60, regardless of edge
            // proximity.
            if(f.DeltaLadderSide == side)
            {
                double need = side > 0 ? 80.0 : 60.0;
                if(f.DeltaLadderScore >= need)
                    return true;
            }
            // Delta bar strength is the magnitude of DeltaBarValue, at 75 for longs and 60 for
            // shorts.
            if(f.DeltaBarSide == side)
            {
                double need = side > 0 ? 75.0 : 60.0;
                if(Math.Abs(f.DeltaBarValue) >= need)
                    return true;
            }
            if(f.DiagonalSide == side && f.DiagonalScore >= 78.0)
                return true;
            if(f.V294FpQualitySide == side && f.V294FpQualityScore >= 55.0)
                return true;
            if(f.TrapSide == side && f.TrapScore >= V354StrongDefense)
                return true;
            // A delta POC shift of at least 8 ticks in either sign counts, provided the delta POC
            // side matches the trade side.
            if(side < 0 && f.DeltaPocSide < 0 && Math.Abs(f.DeltaPocShiftTicks) >= 8.0)
                return true;
            if(side > 0 && f.DeltaPocSide > 0 && Math.Abs(f.DeltaPocShiftTicks) >= 8.0)
                return true;

            return false;
        }

        /// <summary>
        /// Returns false if any opposite-side feature clears its own veto threshold. A null feature
        /// or a zero side is treated as no pressure and returns true.
        /// </summary>
        private bool V345NoOppositePressure(V238ResearchFeatureSnapshot f, int side)
        {
            if(f == null || side == 0)
                return true;
            int opp = -side;

            // Proxy absorption never vetoes. Only measured absorption at 72 or more does.
            if(f.AbsorptionSide == opp && !f.AbsorptionIsProxy && f.AbsorptionScore >= 72.0)
                return false;
            if(f.CvdDivergenceSide == opp && f.CvdDivergenceScore >= 85.0)
                return false;
            if(f.DeltaLadderSide == opp && f.DeltaLadderScore >= 80.0)
                return false;
            if(f.DeltaBarSide == opp && Math.Abs(f.DeltaBarValue) >= 95.0)
                return false;
            if(f.SweepSide == opp && f.SweepScore >= 75.0)
                return false;
            if(f.RejectionSide == opp && f.RejectionScore >= 65.0)
                return false;
            if(f.AggressionFailureSide == opp && f.AggressionFailureScore >= V354StrongDefense)
                return false;
            if(f.ExhaustionSide == opp && f.ExhaustionScore >= 75.0)
                return false;
            if(f.V294ExtremeFailureSide == opp && f.V294ExtremeFailureScore >= V354StrongDefense)
                return false;
            if(f.TrapSide == opp && f.TrapScore >= 75.0)
                return false;
            return true;
        }

        /// <summary>
        /// Returns null when no feature snapshot was stored for that bar index.
        /// </summary>
        private V238ResearchFeatureSnapshot V353FeatureAtBar(int barIndex)
        {
            V238ResearchFeatureSnapshot f;
            if(!v238FeatureByBar.TryGetValue(barIndex, out f))
                return null;
            return f;
        }

        /// <summary>
        /// Sums only the positive side-signed deltas over the last lookbackBars bars ending at
        /// snap's bar, clamped at index 0. Bars missing from `snapshots` are skipped, and a
        /// lookback of 0 or less covers only the current bar.
        /// </summary>
        private double V353RecentDirectionalDelta(BarOfSnapshot snap, int directionSide, int lookbackBars, out double maxSingle)
        {
            maxSingle = 0.0;
            if(snap == null || directionSide == 0 || snapshots == null)
                return 0.0;

            double total = 0.0;
            // The current bar's delta is read from the dictionary entry at snap.BarIndex, not from
            // the snap argument.
            for(int i = Math.Max(0, snap.BarIndex - Math.Max(0, lookbackBars - 1)); i <= snap.BarIndex; i++)
            {
                BarOfSnapshot b;
                if(snapshots.TryGetValue(i, out b) && b != null)
                {
                    double signed = directionSide * b.Delta;
                    if(signed > 0.0) total += signed;
                    // maxSingle starts at 0, so it is never negative. Example: direction -1 and
                    // deltas -60, +20, -40 give signed values 60, -20, 40, so total 100 and
                    // maxSingle 60.
                    maxSingle = Math.Max(maxSingle, signed);
                }
            }
            return total;
        }

        /// <summary>
        /// Detects evidence that price is turning against continuationSide over the current bar and
        /// the two before it. Returns true when the reversal is locked, and reports the score and a
        /// reason string.
        /// </summary>
        private bool V353OppositeReversalLock(
            BarOfSnapshot snap,
            V238ResearchFeatureSnapshot current,
            int continuationSide,
            out int reversalSide,
            out double lockScore,
            out string reason)
        {
            // reversalSide is set before the null checks, so callers always get the opposite side
            // even on an early false return.
            reversalSide = -continuationSide;
            lockScore = 0.0;
            reason = "NO_OPPOSITE_REVERSAL";
            if(snap == null || current == null || continuationSide == 0)
                return false;

            bool liquidity = false;
            bool absorption = false;
            bool exhaustion = false;
            bool failure = false;
            bool structure = false;
            bool inBarOriginLine = false;

            for(int i = Math.Max(0, snap.BarIndex - 2); i <= snap.BarIndex; i++)
            {
                // The current bar uses the feature object passed in, not the stored one. Earlier
                // bars without a stored snapshot are skipped.
                V238ResearchFeatureSnapshot f = (i == snap.BarIndex) ? current : V353FeatureAtBar(i);
                if(f == null) continue;

                // Each flag is OR-accumulated, so one qualifying bar anywhere in the three-bar
                // window sets it.
                liquidity |= (f.SweepSide == reversalSide && f.SweepScore >= V354ChallengeMinForce)
                          || (f.RejectionSide == reversalSide && f.RejectionScore >= 50.0)
                          || (f.AggressionFailureSide == reversalSide && f.AggressionFailureScore >= V354ChallengeMinForce);
                absorption |= (f.AbsorptionSide == reversalSide && !f.AbsorptionIsProxy && f.AbsorptionScore >= 65.0)
                           || (f.V294FpQualitySide == reversalSide && f.FootprintExact && f.V294FpQualityScore >= 65.0);
                exhaustion |= (f.ExhaustionSide == reversalSide && f.ExhaustionScore >= V354ChallengeMinForce);
                // A matching V257 liquidity-sweep side counts as failure with no score
                // requirement.
                failure |= (f.V294ExtremeFailureSide == reversalSide && f.V294ExtremeFailureScore >= V354ChallengeMinForce)
                        || (f.TrapSide == reversalSide && f.TrapScore >= V354ChallengeMinForce)
                        || f.V257LiquiditySweepSide == reversalSide;
                structure |= (f.V257DisplacementSide == reversalSide && f.V257DisplacementScore >= V354StrongDefense)
                          || (f.V257StructureSide == reversalSide && f.V257StructureScore >= 72.0)
                          || f.V257BreakRetestSide == reversalSide;
            }

            double runDelta = V353RecentDirectionalDelta(snap, reversalSide, 3, out double maxSingle);
            // The wave is strong if one bar's reversal-direction delta reaches 50 or the three-bar
            // positive sum reaches 100.
            bool strongWave = maxSingle >= 50.0 || runDelta >= 100.0;
            double mid = (snap.High + snap.Low) * 0.5;
            // Only the current bar is checked: for a long reversal, the close must sit in the
            // upper half of the range and not below the open.
            inBarOriginLine = reversalSide > 0 ? (snap.Close >= mid && snap.Close >= snap.Open) : (snap.Close <= mid && snap.Close <= snap.Open);

            // Failure and structure are not counted as families. They enter only through their own
            // routes below.
            int families = 0;
            if(liquidity) families++;
            if(absorption) families++;
            if(exhaustion) families++;
            if(strongWave) families++;

            // The score is for reporting only and does not decide the lock. Example: liquidity
            // alone with runDelta 120 gives 24 + min(18, 15) = 39.
            lockScore = Math.Min(100.0,
                (liquidity ? 24.0 : 0.0) + (absorption ? 20.0 : 0.0) + (exhaustion ? 16.0 : 0.0)
                + (failure ? 18.0 : 0.0) + (structure ? 22.0 : 0.0) + (inBarOriginLine ? 10.0 : 0.0)
                + Math.Min(18.0, runDelta / 8.0));

            bool hardLiquidityLock = liquidity && strongWave;
            bool confirmedReversal = failure && strongWave && inBarOriginLine;
            bool multiFamilyReversal = families >= 2 && inBarOriginLine;
            bool structureReversal = structure && (strongWave || families >= 2);
            // Any one route locks the reversal. For instance, liquidity plus a strong wave is
            // enough without any price confirmation.
            bool lockReversal = hardLiquidityLock || confirmedReversal || multiFamilyReversal || structureReversal;
            // The detailed reason is built only on a lock. Otherwise it stays
            // NO_OPPOSITE_REVERSAL.
            if(lockReversal)
                reason = "OPP_REV_LOCK|SIDE=" + V225I(reversalSide)
                       + "|FAM=" + V225I(families)
                       + "|CUMDELTA=" + V225F(runDelta)
                       + "|MAXDELTA=" + V225F(maxSingle)
                       + "|LIQ=" + V225B(liquidity)
                       + "|ABSFP=" + V225B(absorption)
                       + "|EXH=" + V225B(exhaustion)
                       + "|FAIL=" + V225B(failure)
                       + "|STRUCT=" + V225B(structure)
                       + "|PRICE=" + V225B(inBarOriginLine)
                       + "|SCORE=" + V225F(lockScore);

            return lockReversal;
        }

        /// <summary>
        /// Confirms a runner in `side` by checking, in order, the body direction, current opposite
        /// pressure, the three-bar reversal lock and then flow. The reason names the first check
        /// that failed.
        /// </summary>
        private bool V353TrueRunnerFlow(
            BarOfSnapshot snap,
            V238ResearchFeatureSnapshot f,
            int side,
            bool nearEdge,
            out string reason)
        {
            reason = "RUNNER_FLOW_NONE";
            if(snap == null || f == null || side == 0)
                return false;

            if(!V345DirectionalBody(snap, side))
            {
                reason = "RUNNER_BODY_FAIL";
                return false;
            }
            if(!V345NoOppositePressure(f, side))
            {
                reason = "RUNNER_CURRENT_OPPOSITE_PRESSURE";
                return false;
            }

            int reversalSide;
            double reversalScore;
            string lockReason;
            // A reversal lock rejects the runner and passes the lock's own reason to the caller.
            if(V353OppositeReversalLock(snap, f, side, out reversalSide, out reversalScore, out lockReason))
            {
                reason = lockReason;
                return false;
            }

            // Current-bar flow needs one same-side feature. The CVD threshold drops from 75 to 65
            // near an edge, and footprint-based routes require an exact footprint.
            bool currentRunFlow = (f.CvdDivergenceSide == side && f.CvdDivergenceScore >= (nearEdge ? 65.0 : 75.0))
                || (f.DeltaBarSide == side && Math.Abs(f.DeltaBarValue) >= V354ChallengeMinForce)
                || (f.DeltaLadderSide == side && f.DeltaLadderScore >= V354StrongDefense)
                || (f.FootprintExact && ((f.V294FpQualitySide == side && f.V294FpQualityScore >= 65.0)
                    || (f.DiagonalSide == side && f.DiagonalScore >= V354StrongDefense)))
                || (f.TapeSweepSide == side && f.TapeSweepScore >= V354StrongDefense)
                || (f.DomFlowSide == side && f.DomFlowScore >= 72.0);

            double maxSingle;
            // Recent flow uses a two-bar window, the current bar and the one before it.
            double recentDelta = V353RecentDirectionalDelta(snap, side, 2, out maxSingle);
            bool recentRunFlow = recentDelta >= AKR_V2_STALE_S && maxSingle >= V355DMinNativeConfidence;
            bool pass = currentRunFlow || recentRunFlow;
            // The flags repeat the exact tests above so the log matches the decision. A pass from
            // recent flow alone shows every flag false with only CUM and MAX set.
            if(pass)
                reason = "RUNNER_TRUE_FLOW|CVD=" + V225B(f.CvdDivergenceSide == side && f.CvdDivergenceScore >= (nearEdge ? 65.0 : 75.0))
                       + "|DB=" + V225B(f.DeltaBarSide == side && Math.Abs(f.DeltaBarValue) >= V354ChallengeMinForce)
                       + "|DL=" + V225B(f.DeltaLadderSide == side && f.DeltaLadderScore >= V354StrongDefense)
                       + "|FP=" + V225B(f.FootprintExact && ((f.V294FpQualitySide == side && f.V294FpQualityScore >= 65.0) || (f.DiagonalSide == side && f.DiagonalScore >= V354StrongDefense)))
                       + "|TAPE=" + V225B(f.TapeSweepSide == side && f.TapeSweepScore >= V354StrongDefense)
                       + "|DOM=" + V225B(f.DomFlowSide == side && f.DomFlowScore >= 72.0)
                       + "|CUM=" + V225F(recentDelta)
                       + "|MAX=" + V225F(maxSingle);

            return pass;
        }

        /// <summary>
        /// Looks one then two bars back for a trap bar whose delta opposed the side by 100 to 260.
        /// It requires the current bar to answer with same-side delta and a body reclaim, and the
        /// first qualifying lookback wins.
        /// </summary>
        private bool V345DeltaTrapExact(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side, string session, string edgeFamily, string edgeTag, double edgeDist, out string reason)
        {
            reason = "NONE";
            if(snap == null || side == 0 || TickSize <= 0.0)
                return false;

            // An edge counts as near within 12 ticks, and that also loosens the strict-assist
            // thresholds.
            bool near = V345PrimeEdge(edgeFamily, edgeTag, edgeDist, 12.0);
            bool assist = V345StrictAssist(f, side, near);
            double curSigned = side * snap.Delta;
            for(int back = 1; back <= 2; back++)
            {
                BarOfSnapshot prev;
                if(!V332TryGetSnap(snap.BarIndex - back, out prev) || prev == null) continue;
                double trapSigned = -side * prev.Delta;
                if(trapSigned < 100.0 || trapSigned > 260.0)
                    continue;

                // Adds the positive same-side delta from the bar after the trap through the
                // current bar. With back = 2, this includes the middle bar.
                double cumSigned = 0.0;
                for(int i = prev.BarIndex + 1; i <= snap.BarIndex; i++)
                {
                    BarOfSnapshot bb;
                    if(V332TryGetSnap(i, out bb) && bb != null)
                    {
                        double sg = side * bb.Delta;
                        if(sg > 0.0) cumSigned += sg;
                    }
                }

                // The trap bar's features are fetched or captured for the same side, so either bar
                // can supply the assist.
                V238ResearchFeatureSnapshot fp = V238GetOrCaptureFeatureSnapshot(prev.BarIndex, side);
                bool trapAssist = V345StrictAssist(fp, side, near);
                // Away from an edge, an assist from the current bar or the trap bar is required.
                if(!near && !assist && !trapAssist) continue;
                // The current delta must reach the challenge force, and also either 80 on its own
                // or 140 cumulative. Example: current 60 with cumulative 150 meets the second
                // part.
                if(!(curSigned >= 80.0 || cumSigned >= 140.0) || !(curSigned >= V354ChallengeMinForce))
                    continue;
                if(!V344BodyReclaimOk(prev, snap, side)) continue;

                // Ticks the close has moved past the trap bar's close in the trade direction.
                // Example: long, prev close 100.00, close 105.00, TickSize 0.25 gives 20, which is
                // within the 30 limit.
                double inVal = side > 0 ? ((snap.Close - prev.Close) / TickSize) : ((prev.Close - snap.Close) / TickSize);
                if(inVal > 30.0) continue;
                if(!V345NoOppositePressure(f, side)) continue;

                reason = "V345_DTR_STRICT_AFTER_" + back.ToString()
                       + "|TRAP_" + V225F(trapSigned)
                       + "|CUR_" + V225F(curSigned)
                       + "|CUM_" + V225F(cumSigned)
                       + "|" + (near ? "EDGE" : "NOEDGE")
                       + "|ASSIST";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Variant of the trap check for a flush bar with at least 200 opposite delta and no upper
        /// bound. Nearness is judged within 14 ticks.
        /// </summary>
        private bool V345DeltaFlushExact(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side, string session, string edgeFamily, string edgeTag, double edgeDist, out string reason)
        {
            reason = "NONE";
            if(snap == null || side == 0 || TickSize <= 0.0)
                return false;

            bool near = V345PrimeEdge(edgeFamily, edgeTag, edgeDist, 14.0);
            double curSigned = side * snap.Delta;
            for(int back = 1; back <= 2; back++)
            {
                BarOfSnapshot prev;
                if(!V332TryGetSnap(snap.BarIndex - back, out prev) || prev == null) continue;
                double flushSigned = -side * prev.Delta;
                if(flushSigned < 200.0) continue;

                V238ResearchFeatureSnapshot fp = V238GetOrCaptureFeatureSnapshot(prev.BarIndex, side);
                // Assists are evaluated only when the edge is not near. Near an edge, this gate
                // passes outright.
                if(!near && !V345StrictAssist(f, side, near) && !V345StrictAssist(fp, side, near))
                    continue;
                // The current delta needs 120, or near an edge only the AKR_V2_STALE_S level.
                if(!(curSigned >= 120.0) && !(near && curSigned >= AKR_V2_STALE_S))
                    continue;
                if(!V344BodyReclaimOk(prev, snap, side)) continue;

                double inVal = side > 0 ? ((snap.Close - prev.Close) / TickSize) : ((prev.Close - snap.Close) / TickSize);
                // The allowed move past the flush bar's close is 34 ticks, wider than the trap
                // check's 30.
                if(inVal > 34.0) continue;
                if(!V345NoOppositePressure(f, side)) continue;

                reason = "V345_DFF_STRICT_AFTER_" + back.ToString()
                       + "|TRAP_" + V225F(flushSigned)
                       + "|CUR_" + V225F(curSigned)
                       + "|" + (near ? "EDGE" : "NOEDGE")
                       + "|ASSIST";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds stricter checks on top of `V329VaNyOpenLong`: a prime edge within 12 ticks, a
        /// rejection at 50 or a sweep at the challenge force, a strict assist under near-edge
        /// limits, the body rule, and no opposite pressure.
        /// </summary>
        private bool V345VaNyOpenLongExact(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, string combined, string session, string edgeFamily, string edgeTag, double edgeDist)
        {
            if(!V329VaNyOpenLong(snap, f, combined, session, edgeFamily, edgeTag))
                return false;
            if(!V345PrimeEdge(edgeFamily, edgeTag, edgeDist, 12.0))
                return false;

            bool rejection = V329HasRejection(f, 1, 50.0) || (f != null && f.SweepSide > 0 && f.SweepScore >= V354ChallengeMinForce);
            bool strict = V345StrictAssist(f, 1, true);
            bool bodyOk = V345DirectionalBody(snap, 1);
            return rejection && strict && bodyOk && V345NoOppositePressure(f, 1);
        }
    }
}
