/*
 * Turns each completed realtime bar into a calibrated research record and runs the start-up and
 * shutdown of the MBO shadow feed. V287LiveForwardOnCompletedBar is the per-bar entry point. It
 * fetches or captures the bar's feature snapshot and runs V295ApplyCalibration, which scores the
 * bar through V295CalibrateResearch. It then writes one CSV row with V287WriteBar and opens
 * research cases for setups, MBO-only events, MBO impact discoveries and strong edge events.
 * Calibration must run before the row is written, because the row reads the V295 fields and MBO
 * impact fields that calibration stores on the snapshot. The MBO methods share the weak-reference
 * consumer list, guarded by v281MboTransportPatchSync, and the v53Terminating gate.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Builds one comma-joined row from the bar snapshot, the feature snapshot, the shared
        /// unifiedContext and a fresh MBO setup evaluation. It appends the row to v286LiveBarWriter
        /// and does nothing when the writer or either snapshot is null.
        /// </summary>
        private void V287WriteBar(
            BarOfSnapshot snap,
            V238ResearchFeatureSnapshot f)
        {
            if (v286LiveBarWriter == null || snap == null || f == null)
                return;
            // When the feature has no setup side, it falls back to the dominant event side, so MBO
            // confirm and veto are judged against whichever direction the bar actually leans.
            int activeSide = f.SetupSide != 0 ? f.SetupSide : f.DominantEventSide;
            bool confirm;
            bool veto;
            double confirmScore;
            double vetoScore;
            string mboReason;
            V283EvaluateMboSetup(
                f,
                activeSide,
                out confirm,
                out veto,
                out confirmScore,
                out vetoScore,
                out mboReason);
            // Health checks take precedence over the evaluation result. An unavailable, unhealthy
            // or ineligible feed reports that state even when veto or confirm came back true, and
            // veto wins over confirm.
            string mboState =
                !f.MboAvailable ? "UNAVAILABLE" :
                !f.MboHealthy ? "UNHEALTHY" :
                !f.MboDecisionEligible ? "NOT_ELIGIBLE" :
                veto ? "VETO" :
                confirm ? "CONFIRM" : "NEUTRAL";
            // Reads unifiedContext once into a local, so the edge tag, price, distance and
            // first-touch columns all come from the same context object.
            var edge = unifiedContext;
            try
            {
                // Row layout is purely positional. Inserting, removing or reordering an entry
                // shifts every later column for whatever reads these files, and null strings are
                // replaced by fixed placeholders so no column goes missing.
                string[] cols = new string[]
                {
                    v286LiveRunId,
                    snap.Time.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    snap.BarIndex.ToString(),
                    Instrument == null ? "NA" : Instrument.FullName,
                    V287Fmt(snap.Close),
                    V287Fmt(snap.High),
                    V287Fmt(snap.Low),
                    V287Fmt(snap.Buy + snap.Sell),
                    V287Fmt(snap.Delta),
                    V192SessionPhase(snap) ?? "TIME_NA",
                    auctionRegimeState ?? "NA",
                    edge != null ? (edge.EdgeTag ?? "NO_EDGE") : "NO_EDGE",
                    V287Fmt(edge == null ? double.NaN : edge.EdgePrice),
                    V287Fmt(edge == null ? double.NaN : edge.EdgeDistanceTicks),
                    V287Bool(edge != null && edge.V88FirstTouch),
                    f.SetupSide.ToString(),
                    f.SetupFamily ?? "NONE",
                    f.SetupCode ?? "NONE",
                    V287Fmt(f.SetupScore),
                    V287Fmt(f.V295CalibratedEdgeScore),
                    f.V295ChampionEntryModel ?? "NONE",
                    f.V295EventRole ?? "RESEARCH_ONLY",
                    f.V295ResearchPriority ?? "NORMAL",
                    f.V295CalibrationAction ?? "OBSERVE",
                    f.V295CalibrationReason ?? "NONE",
                    V287Fmt(f.V295FamilyPrior),
                    V287Fmt(f.V295SessionAdjustment),
                    V287Fmt(f.V295EdgeAdjustment),
                    V287Fmt(f.V295VetoPenalty),
                    V287Bool(f.SetupChartConfirmed),
                    f.SetupLane ?? "NONE",
                    f.SetupReason ?? "NONE",
                    f.DominantEventSide.ToString(),
                    f.DominantEventCode ?? "NONE",
                    V287Fmt(f.DominantEventScore),
                    f.EventStack ?? "NONE",
                    f.TrueEventCount.ToString(),
                    f.ProxyEventCount.ToString(),
                    f.AlignedTrueEventCount.ToString(),
                    f.SourceQuality ?? "Q0_UNAVAILABLE",
                    mboState,
                    V287Bool(confirm),
                    V287Bool(veto),
                    V287Fmt(confirmScore),
                    V287Fmt(vetoScore),
                    mboReason,
                    V287Bool(f.MboAvailable),
                    V287Bool(f.MboHealthy),
                    V287Bool(f.MboDecisionEligible),
                    f.MboQuality ?? "Q0_UNAVAILABLE",
                    V287Fmt(f.MboSnapshotAgeMs),
                    f.MboCoverageLevels.ToString(),
                    f.MboEdgeCoverageLevels.ToString(),
                    V287Fmt(f.MboParityScore),
                    f.MboBidVolume.ToString(),
                    f.MboAskVolume.ToString(),
                    f.MboBidOrderCount.ToString(),
                    f.MboAskOrderCount.ToString(),
                    V287Fmt(f.MboQueueImbalance),
                    f.MboAddBid3S.ToString(),
                    f.MboAddAsk3S.ToString(),
                    f.MboCancelBid3S.ToString(),
                    f.MboCancelAsk3S.ToString(),
                    f.MboExecutedBid3S.ToString(),
                    f.MboExecutedAsk3S.ToString(),
                    f.MboRefillBid3S.ToString(),
                    f.MboRefillAsk3S.ToString(),
                    f.MboMoveBid3S.ToString(),
                    f.MboMoveAsk3S.ToString(),
                    f.MboPullStackSide.ToString(),
                    V287Fmt(f.MboPullStackScore),
                    f.MboRefillSide.ToString(),
                    V287Fmt(f.MboRefillScore),
                    f.MboPassiveAbsorptionSide.ToString(),
                    V287Fmt(f.MboPassiveAbsorptionScore),
                    f.MboSpoofSide.ToString(),
                    V287Fmt(f.MboSpoofScore),
                    f.MboVacuumSide.ToString(),
                    V287Fmt(f.MboVacuumScore),
                    f.MboWallBiasSide.ToString(),
                    V287Fmt(f.MboWallBiasScore),
                    f.MboEdgeWallSide.ToString(),
                    V287Fmt(f.MboEdgeWallPrice),
                    V287Fmt(f.MboEdgeWallScore),
                    f.MboAggressiveOrderSide.ToString(),
                    V287Fmt(f.MboAggressiveOrderScore),
                    f.MboIcebergSide.ToString(),
                    V287Fmt(f.MboIcebergScore),
                    V287Fmt(f.MboIcebergPrice),
                    f.MboIcebergClass ?? "ICE_NONE",
                    f.MboAggressiveIcebergSide.ToString(),
                    V287Fmt(f.MboAggressiveIcebergScore),
                    f.MboTrappedIcebergSide.ToString(),
                    V287Fmt(f.MboTrappedIcebergScore),
                    f.MboFrontRunSide.ToString(),
                    V287Fmt(f.MboFrontRunScore),
                    f.MboQueueDepletionSide.ToString(),
                    V287Fmt(f.MboQueueDepletionScore),
                    f.MboQueueSweepSide.ToString(),
                    V287Fmt(f.MboQueueSweepScore),
                    f.MboHftSide.ToString(),
                    V287Fmt(f.MboHftScore),
                    f.MboBigTradeSide.ToString(),
                    V287Fmt(f.MboBigTradeScore),
                    f.MboFlipSide.ToString(),
                    V287Fmt(f.MboFlipScore),
                    f.MboEventStack ?? "MBO_NONE"
                };
                // Every field passes through CsvSafe before joining, so values containing commas
                // cannot split into extra columns.
                v286LiveBarWriter.WriteLine(string.Join(",", cols.Select(CsvSafe)));
            }
            catch
            {
                // A failed write is counted in v286WriterErrors and the bar is skipped, so a
                // broken writer never throws out of the bar-processing path.
                v286WriterErrors++;
            }
        }
        /// <summary>
        /// Maps a setup family to an entry model by case-insensitive substring tests, and the first
        /// match wins. For example, "box52_break_retest" returns MICRO_PULLBACK_8T because BOX52 is
        /// tested first. A CVD family needs ASIA in the same name to get MICRO_PULLBACK_5T.
        /// </summary>
        private string V295ResolveChampionEntryModel(string family)
        {
            string f = (family ?? "NONE").ToUpperInvariant();
            if (f.Contains("BOX52"))
                return "MICRO_PULLBACK_8T";
            if (f.Contains("BREAK_RETEST") || f.Contains("BREAK-RETEST"))
                return "MICRO_PULLBACK_3T";
            if (f.Contains("LVN_ACCEPTANCE") || f.Contains("LVN_ACCEPT"))
                return "EDGE_RECLAIM_HALFBACK";
            if (f.Contains("FLAT_KIJUN"))
                return "EDGE_RECLAIM_HALFBACK";
            if (f.Contains("DELTA_BAR_EDGE_CONTINUATION"))
                return "MICRO_PULLBACK_5T";
            if (f.Contains("CVD") && f.Contains("ASIA"))
                return "MICRO_PULLBACK_5T";
            if (f.Contains("DELTA_LADDER_EDGE_CONTINUATION"))
                return "EDGE_RECLAIM_HALFBACK";

            // Families with no rule here defer to V270DefaultEntryModelForFamily, and an empty or
            // null answer from it becomes BASE_ENTRY.
            string fromCalculator = V270DefaultEntryModelForFamily(family ?? "NONE");
            return !string.IsNullOrEmpty(fromCalculator) ? fromCalculator : "BASE_ENTRY";
        }

        /// <summary>
        /// Classifies the bar's dominant event into a role from the family, event code and reason,
        /// checking in a fixed order. The first matching branch decides, so a code containing both
        /// TRAP and ABS is treated as a trap. Only TRAP and ABS roles depend on the reason:
        /// "TRAP_X" with a reason containing RECLAIM gives ENTRY_TRIGGER, otherwise CONFIRMATION.
        /// </summary>
        private string V295ResolveEventRole(
            V238ResearchFeatureSnapshot f,
            string family,
            string reason)
        {
            string fam = (family ?? "NONE").ToUpperInvariant();
            string code = f == null ? "NONE" : (f.DominantEventCode ?? "NONE").ToUpperInvariant();
            string rea = (reason ?? "NONE").ToUpperInvariant();

            // Aggression-failure events are checked first, so they are always VETO_CONFIRMATION
            // regardless of reason.
            if (fam.Contains("AGGRESSION_FAILURE") || code == "AF" || code.Contains("AGG_FAIL"))
                return "VETO_CONFIRMATION";
            if (fam.Contains("TRAP") || code.Contains("TRAP"))
                return rea.Contains("RECLAIM") ? "ENTRY_TRIGGER" : "CONFIRMATION";
            if (fam.Contains("ABSORPTION") || code == "ABS" || code.Contains("ABS"))
                return rea.Contains("RECLAIM") || rea.Contains("RETEST") ? "ENTRY_TRIGGER" : "CONFIRMATION";
            if (code.Contains("SWP") || code.Contains("SWEEP") || code == "DL" || code.Contains("LADDER") || code == "UA")
                return "ENTRY_OR_CONFIRM";
            if (code.Contains("CVD") || code.Contains("EXH") || code.Contains("PULL") || code.Contains("VAC"))
                return "CONFIRMATION";
            // Any code not matched above, including "NONE" when f is null, is left as
            // RESEARCH_ONLY.
            return "RESEARCH_ONLY";
        }

        /// <summary>
        /// Produces a 0–100 calibrated score as 50 plus a weighted structural term plus additive
        /// adjustments. Every rule block uses independent ifs, so several rules can stack on one
        /// bar. For example, a family containing both BOX52 and BREAK_RETEST gets a family prior of
        /// +22. The method also writes the chosen MBO impact fields back onto f, so it has side
        /// effects on the snapshot.
        /// </summary>
        private V295CalibrationDecision V295CalibrateResearch(
            BarOfSnapshot snap,
            V238ResearchFeatureSnapshot f,
            int side,
            string family,
            string code,
            double structuralScore,
            string reason)
        {
            var d = new V295CalibrationDecision();
            // Clamps the incoming structural score to 0–100, so a score of 130 counts as 100 and
            // -5 counts as 0.
            d.StructuralScore = Math.Max(0.0, Math.Min(100.0, structuralScore));
            d.ChampionEntryModel = V295ResolveChampionEntryModel(family);
            d.EventRole = V295ResolveEventRole(f, family, reason);

            string fam = (family ?? "NONE").ToUpperInvariant();
            string rea = (reason ?? "NONE").ToUpperInvariant();
            // The session phase used by the session rules comes from AKV214TimePhase and is
            // upper-cased; a null bar gives TIME_NA, which matches no session rule.
            string phase = snap == null ? "TIME_NA" : (AKV214TimePhase(snap.Time) ?? "TIME_NA").ToUpperInvariant();
            string eventCode = f == null ? "NONE" : (f.DominantEventCode ?? "NONE").ToUpperInvariant();
            // Edge and state tags are read from unifiedContext at call time, so the caller must
            // have updated the context for this bar before calibrating.
            string edgeTag = unifiedContext == null ? "NO_EDGE" : (unifiedContext.EdgeTag ?? "NO_EDGE").ToUpperInvariant();
            string stateTag = unifiedContext == null ? "STATE_NA" : (unifiedContext.V89StateTag ?? "STATE_NA").ToUpperInvariant();

            // Family priors.
            if (fam.Contains("BOX52"))
                d.FamilyPrior += 12.0;
            if (fam.Contains("BREAK_RETEST") || fam.Contains("BREAK-RETEST"))
                d.FamilyPrior += 10.0;
            if (fam.Contains("LVN_ACCEPTANCE") || fam.Contains("LVN_ACCEPT"))
                d.FamilyPrior += 10.0;
            if (fam.Contains("DELTA_BAR_EDGE_CONTINUATION"))
                d.FamilyPrior += 4.0;
            if (fam.Contains("CANONICAL_CONFLUENCE"))
                d.FamilyPrior -= 14.0;
            if (fam.Contains("LADDER_IMBALANCE_CONTINUATION"))
                d.FamilyPrior -= 13.0;
            if (fam.Contains("IMBALANCE_CONTINUATION_CORE"))
                d.FamilyPrior -= 10.0;
            if (fam.Contains("EVENT_OBSERVATION_EXH"))
                d.FamilyPrior -= 16.0;
            if (fam.Contains("TRUE_ABSORPTION_SWEEP_RECLAIM") && !rea.Contains("RETEST"))
                d.FamilyPrior -= 8.0;
            if (fam.Contains("ABSORPTION_RECLAIM_RETEST") && !rea.Contains("RETEST"))
                d.FamilyPrior -= 8.0;

            // Session/event combinations.
            if ((eventCode.Contains("SWP") || eventCode.Contains("SWEEP")) && phase.Contains("COMEX_PRE"))
                d.SessionAdjustment += 10.0;
            if ((eventCode.Contains("SWP") || eventCode.Contains("SWEEP")) && phase.Contains("NY_MID"))
                d.SessionAdjustment += 7.0;
            if (eventCode.Contains("REJ") && phase.Contains("NY_LATE"))
                d.SessionAdjustment += 7.0;
            if (eventCode.Contains("EXH") && phase.Contains("NY_MID"))
                d.SessionAdjustment += 4.0;
            if (eventCode.Contains("CVD") && phase.Contains("NY_MID"))
                d.SessionAdjustment += 3.0;
            if (eventCode.Contains("EXH") && phase.Contains("NY_LATE"))
                d.SessionAdjustment -= 14.0;
            if ((eventCode.Contains("VN") || fam.Contains("VOLUME_NODE")) && phase.Contains("ASIA_AFTER"))
                d.SessionAdjustment -= 15.0;
            if ((eventCode == "ABS" || eventCode.Contains("ABS")) && phase.Contains("LONDON"))
                d.SessionAdjustment -= 12.0;
            if ((eventCode.Contains("DELTA_BAR") || eventCode == "DB") && phase.Contains("ASIA_AFTER"))
                d.SessionAdjustment -= 8.0;

            // Edge preferences by state or reason: rejection, acceptance above, acceptance below.
            bool rejected = stateTag.Contains("REJECT") || rea.Contains("REJECT");
            bool acceptAbove = stateTag.Contains("ACCEPT_ABOVE") || rea.Contains("ACCEPT_ABOVE");
            bool acceptBelow = stateTag.Contains("ACCEPT_BELOW") || rea.Contains("ACCEPT_BELOW");

            // Tags are matched as substrings, so a single edge tag must contain all the listed
            // tokens (for example DAY, VWAP and U1) for a rule to apply. The rejection rules here
            // also require a short side (side < 0).
            if (edgeTag.Contains("DAY") && edgeTag.Contains("VWAP") && edgeTag.Contains("U1") &&
                rejected && side < 0)
                d.EdgeAdjustment += 12.0;
            if (edgeTag.Contains("WEEK") && edgeTag.Contains("VWAP") &&
                rejected && side < 0)
                d.EdgeAdjustment += 8.0;
            if (edgeTag.Contains("MONTH") && edgeTag.Contains("VWAP") &&
                (acceptAbove || acceptBelow))
                d.EdgeAdjustment += 8.0;
            if (edgeTag.Contains("WEEK") && edgeTag.Contains("LVN") &&
                acceptBelow)
                d.EdgeAdjustment += 6.0;
            if (edgeTag.Contains("WEEK") && edgeTag.Contains("VWAP") && edgeTag.Contains("L1") &&
                stateTag.Contains("NEUTRAL"))
                d.EdgeAdjustment -= 12.0;
            if (edgeTag.Contains("WEEK") && edgeTag.Contains("VAL") && acceptBelow)
                d.EdgeAdjustment -= 12.0;
            if (edgeTag.Contains("DAY") && edgeTag.Contains("POC") &&
                rejected && side < 0)
                d.EdgeAdjustment -= 10.0;
            if (edgeTag.Contains("WEEK") && edgeTag.Contains("VAH") && acceptBelow)
                d.EdgeAdjustment -= 8.0;
            if (edgeTag.Contains("WEEK") && edgeTag.Contains("POC") &&
                (acceptAbove || acceptBelow))
                d.EdgeAdjustment -= 6.0;

            // Negative priors by reason tag.
            if (rea.Contains("A1_SOFT"))
                d.VetoPenalty += 18.0;
            // Veto penalties are stored as positive numbers and subtracted in the final sum, so a
            // reason with both A1_SOFT and A35 costs 36 points.
            if (rea.Contains("A2_MP8_WATCH"))
                d.VetoPenalty += 20.0;
            if (rea.Contains("A35"))
                d.VetoPenalty += 18.0;
            if (rea.Contains("A2_NEXT_OPEN"))
                d.VetoPenalty += 15.0;

            // Continuous MBO impact scoring for the same and the opposing side.
            double alignedMboBonus = f == null ? 0.0 : Math.Min(10.0, f.AlignedTrueEventCount * 2.5);
            double proxyPenalty = f == null ? 0.0 : Math.Min(6.0, f.AlignedProxyEventCount * 1.5);
            double impactAdjustment = 0.0;
            // Impact scoring runs only with a known side, an eligible MBO feed, the V296 switch on
            // and a bar present. Otherwise impactAdjustment stays 0 and the MboImpact fields on f
            // are left unchanged.
            if (f != null && side != 0 && f.MboDecisionEligible && V296UseImpactQualifiedMbo && snap != null)
            {
                bool nearImportantEdge = V296NearImportantEdge();
                V296MboImpactResult sameSide = V296EvaluateMboImpactSide(snap, f, side, nearImportantEdge);
                V296MboImpactResult opposing = V296EvaluateMboImpactSide(snap, f, -side, nearImportantEdge);
                // A qualified same-side result adds 4 plus 0.30 per point above
                // V296MinimumImpactScore, with the extra capped at 8. An excess of 20 gives 4 + 6
                // = +10. A qualified opposing result subtracts 6 plus 0.35 per excess point, so an
                // excess of 20 gives -13.
                if (sameSide.Qualified)
                    impactAdjustment += 4.0 + Math.Min(8.0, Math.Max(0.0, sameSide.Score - V296MinimumImpactScore) * 0.30);
                if (opposing.Qualified)
                    impactAdjustment -= 6.0 + Math.Min(8.0, Math.Max(0.0, opposing.Score - V296MinimumImpactScore) * 0.35);
                // The higher-scoring side is stored on f for the CSV, and ties keep the same side.
                // Storing the opposing result is how the row shows an MBO read that argues against
                // the setup.
                V296MboImpactResult best = sameSide.Score >= opposing.Score ? sameSide : opposing;
                f.MboImpactQualified = best.Qualified;
                f.MboImpactSide = best.Side;
                f.MboImpactScore = best.Score;
                f.MboImpactOpposingScore = best.OpposingScore;
                f.MboImpactComponents = best.Components;
                f.MboImpactResponseTicks = best.ResponseTicks;
                f.MboImpactCode = best.Code;
                f.MboImpactReason = best.Reason;
            }

            // Confirmation-only events without a reclaim or retest lose 5 points, and veto
            // confirmations lose 8. These match the role-based actions chosen below.
            if (d.EventRole == "CONFIRMATION" && !rea.Contains("RECLAIM") && !rea.Contains("RETEST"))
                impactAdjustment -= 5.0;
            if (d.EventRole == "VETO_CONFIRMATION")
                impactAdjustment -= 8.0;

            // Worked example: with a structural score equal to V354StrongDefense, the structural
            // term is 0. A family prior of 12, a session adjustment of 10 and two aligned true
            // events (+5) then give 50 + 12 + 10 + 5 = 77.
            d.CalibratedScore = 50.0
                + (d.StructuralScore - V354StrongDefense) * V354StructureWeight
                + d.FamilyPrior
                + d.SessionAdjustment
                + d.EdgeAdjustment
                + alignedMboBonus
                + impactAdjustment
                - proxyPenalty
                - d.VetoPenalty;
            // The sum is clamped, so heavy penalties floor at 0 and stacked bonuses cap at 100.
            d.CalibratedScore = Math.Max(0.0, Math.Min(100.0, d.CalibratedScore));

            // Role-based actions take precedence over the score. A VETO_CONFIRMATION event scoring
            // 80 still gets CONFIRM_OR_VETO_ONLY, and only other roles are bucketed at 65 and 52.
            if (d.EventRole == "VETO_CONFIRMATION")
                d.Action = "CONFIRM_OR_VETO_ONLY";
            else if (d.EventRole == "CONFIRMATION" && !rea.Contains("RECLAIM") && !rea.Contains("RETEST"))
                d.Action = "WAIT_RECLAIM_RETEST";
            else if (d.CalibratedScore >= 65.0)
                d.Action = "PRIORITY_RESEARCH";
            else if (d.CalibratedScore >= 52.0)
                d.Action = "WATCH_RESEARCH";
            else
                d.Action = "DEPRIORITIZE";

            // Priority depends only on the score, so it can read HIGH while the action above is
            // role-restricted. In the worked example, 77 gives HIGH.
            d.ResearchPriority = d.CalibratedScore >= 65.0 ? "HIGH" :
                d.CalibratedScore >= 52.0 ? "WATCH" : "LOW";
            // Uses invariant-culture one-decimal numbers, so the text is identical across locales,
            // for example "FAM=12.0|SES=10.0|EDGE=0.0|VETO=-0.0|ROLE=…". The veto value is printed
            // with a leading minus even though it is stored as a positive penalty.
            d.Reason =
                "FAM=" + d.FamilyPrior.ToString("0.0", CultureInfo.InvariantCulture) +
                "|SES=" + d.SessionAdjustment.ToString("0.0", CultureInfo.InvariantCulture) +
                "|EDGE=" + d.EdgeAdjustment.ToString("0.0", CultureInfo.InvariantCulture) +
                "|VETO=-" + d.VetoPenalty.ToString("0.0", CultureInfo.InvariantCulture) +
                "|ROLE=" + d.EventRole +
                "|MODEL=" + d.ChampionEntryModel;
            return d;
        }

        /// <summary>
        /// Runs the calibration and copies each decision field onto the feature snapshot, where
        /// V287WriteBar and the case logic read them. A null snapshot leaves nothing written.
        /// </summary>
        private void V295ApplyCalibration(
            BarOfSnapshot snap,
            V238ResearchFeatureSnapshot f,
            int side,
            string family,
            string code,
            double structuralScore,
            string reason)
        {
            if (f == null)
                return;
            V295CalibrationDecision d = V295CalibrateResearch(
                snap, f, side, family, code, structuralScore, reason);
            f.V295StructuralScore = d.StructuralScore;
            f.V295CalibratedEdgeScore = d.CalibratedScore;
            f.V295ChampionEntryModel = d.ChampionEntryModel;
            f.V295EventRole = d.EventRole;
            f.V295ResearchPriority = d.ResearchPriority;
            f.V295CalibrationAction = d.Action;
            f.V295CalibrationReason = d.Reason;
            f.V295FamilyPrior = d.FamilyPrior;
            f.V295SessionAdjustment = d.SessionAdjustment;
            f.V295EdgeAdjustment = d.EdgeAdjustment;
            f.V295VetoPenalty = d.VetoPenalty;
        }
        /// <summary>
        /// Turns the best qualified MBO impact into a discovery setup. All outputs are set to NONE
        /// or 0 before any early return, so callers always see defined values. Side, family, code,
        /// score and reason are filled even when the final score test returns false.
        /// </summary>
        private bool V295ResolveMboDiscoverySetup(
            BarOfSnapshot snap,
            V238ResearchFeatureSnapshot f,
            out int side,
            out string family,
            out string code,
            out double score,
            out string reason)
        {
            side = 0;
            family = "NONE";
            code = "NONE";
            score = 0.0;
            reason = "NONE";
            if (snap == null || f == null || !f.MboHealthy || !f.MboDecisionEligible || !V296UseImpactQualifiedMbo)
                return false;

            // V296ResolveBestMboImpact picks the candidate. An unqualified or null result ends
            // here with the defaults.
            V296MboImpactResult winner = V296ResolveBestMboImpact(snap, f);
            if (winner == null || !winner.Qualified)
                return false;
            side = winner.Side;
            score = winner.Score;
            bool firstTouch = unifiedContext != null && unifiedContext.V88FirstTouch;
            // Only the MBO_R code maps to a reversal; every other impact code is labelled a
            // continuation. The reason records whether the current edge is a first touch or a
            // retouch.
            if (winner.Code == "MBO_R")
            {
                family = "MBO_IMPACT_REVERSAL";
                code = "MIR";
                reason = "IMPACT_REVERSAL|" + winner.Reason + (firstTouch ? "|FIRST_TOUCH" : "|RETOUCH");
            }
            else
            {
                family = "MBO_IMPACT_CONTINUATION";
                code = "MIC";
                reason = "IMPACT_CONTINUATION|" + winner.Reason + (firstTouch ? "|FIRST_TOUCH" : "|RETOUCH");
            }
            // The score must clear the larger of the effective MBO floor and the live MBO event
            // minimum. With floors of 60 and 55, a winner scoring 58 is rejected.
            return score >= Math.Max(V304EffectiveMboScoreFloor(), V287LiveMinMboEventScore);
        }

        /// <summary>
        /// Per-bar driver, run only in realtime with live-forward research enabled. It calibrates
        /// the bar's features, writes the row, and then may open up to four research cases (SETUP,
        /// MBO_EVENT, MBO_SETUP_DISCOVERY, CORE_EVENT) for the same bar.
        /// </summary>
        private void V287LiveForwardOnCompletedBar(BarOfSnapshot snap)
        {
            if (!V287EnableLiveForwardResearch || State != State.Realtime || snap == null)
                return;
            // Bars at or below the last processed index are ignored, so repeated or out-of-order
            // completion calls never write a bar twice.
            if (snap.BarIndex <= v286LastProcessedBar)
                return;
            // Research starts lazily on the first eligible bar. The second check drops the bar if
            // starting failed, and the next bar retries.
            if (!v286LiveForwardStarted)
                V287StartLiveForwardResearch();
            if (!v286LiveForwardStarted)
                return;

            // The bar is marked processed before the pending cases are updated, so an exception
            // later in this method does not cause the bar to be replayed.
            v286LastProcessedBar = snap.BarIndex;
            V287UpdatePendingCases(snap);
            V238ResearchFeatureSnapshot f = null;
            // Prefers the stored feature snapshot for this bar and falls back to capturing one. If
            // both fail, the bar produces no row and no cases.
            v238FeatureByBar.TryGetValue(snap.BarIndex, out f);
            if (f == null)
                f = V238GetOrCaptureFeatureSnapshot(snap.BarIndex, 0);
            if (f == null)
                return;

            // Without a real setup, calibration scores the dominant event instead, under a
            // synthetic "EVENT_<code>" family, so every bar gets a calibrated score.
            int setupSide = f.SetupSide != 0 ? f.SetupSide : f.DominantEventSide;
            string setupFamily = f.SetupSide != 0 ? f.SetupFamily : "EVENT_" + (f.DominantEventCode ?? "NONE");
            V295ApplyCalibration(
                snap, f, setupSide, setupFamily, f.SetupCode, f.SetupScore, f.SetupReason);
            V287WriteBar(snap, f);
            v286LiveBarsWritten++;

            double setupDecisionScore = V295UseCalibratedResearch
                ? f.V295CalibratedEdgeScore
                : f.SetupScore;
            // A setup case opens if either the raw score clears the live minimum or the decision
            // score clears the calibrated minimum. With calibrated research off, the raw score is
            // compared against both thresholds.
            if (f.SetupSide != 0 &&
                (f.SetupScore >= V287LiveMinSetupScore || setupDecisionScore >= V295MinimumCalibratedScore))
            {
                V287OpenCase(
                    snap, f, "SETUP",
                    f.SetupSide, f.SetupFamily, f.SetupCode, f.SetupScore, f.SetupReason);
            }

            int mboSide;
            double mboScore;
            string mboCode;
            V287ResolveMboEvent(f, out mboSide, out mboScore, out mboCode);
            if (V287LogMboOnlyEpisodes && mboSide != 0 && mboScore >= V287LiveMinMboEventScore)
            {
                // An MBO-only case is opened unless it would duplicate a same-side setup that
                // already qualified on raw score.
                if (f.SetupSide == 0 || f.SetupSide != mboSide || f.SetupScore < V287LiveMinSetupScore)
                {
                    V287OpenCase(
                        snap, f, "MBO_EVENT",
                        mboSide, mboCode, mboCode, mboScore, f.MboEventStack);
                }
            }

            int impactSide;
            string impactFamily;
            string impactCode;
            double impactScore;
            string impactReason;
            if (V295ResolveMboDiscoverySetup(snap, f,
                    out impactSide, out impactFamily, out impactCode, out impactScore, out impactReason))
            {
                V287OpenCase(snap, f, "MBO_SETUP_DISCOVERY",
                    impactSide, impactFamily, impactCode, impactScore, impactReason);
            }

            // A bar is near the core edge when the tagged edge lies within max(8,
            // V238SetupNearEdgeTicks) ticks. A setting of 5 still allows 8 ticks, and a NaN
            // distance never qualifies.
            bool core = unifiedContext != null &&
                unifiedContext.EdgeTag != "NO_EDGE" &&
                !double.IsNaN(unifiedContext.EdgeDistanceTicks) &&
                Math.Abs(unifiedContext.EdgeDistanceTicks) <= Math.Max(8, V238SetupNearEdgeTicks);
            if (V287LogStrongCoreEvents && core &&
                f.SetupSide == 0 &&
                f.DominantEventSide != 0 &&
                f.DominantEventScore >= V287LiveMinCoreEventScore &&
                f.TrueEventCount > 0)
            {
                V287OpenCase(
                    snap, f, "CORE_EVENT",
                    f.DominantEventSide,
                    "EVENT_" + (f.DominantEventCode ?? "NONE"),
                    f.DominantEventCode, f.DominantEventScore, f.EventStack);
            }
            // The flush runs once after all cases for the bar are opened, with false passed rather
            // than the forced variant.
            V287FlushLiveForward(false);
        }

        /// <summary>
        /// Starts the MBO shadow feed once per run. A licence check comes first. A call arriving
        /// while terminating is only noted as late, and the initialized flag is set before
        /// registering, so a re-entrant call returns early.
        /// </summary>
        private void V281MboInitialize()
        {
            if (!akLicOk)
                return;
            if (v53Terminating || State == State.Terminated)
            {
                V30NoteLateMbo();
                return;
            }
            if (!EnableV281MboShadow || v281MboInitialized)
                return;

            v281MboInitialized = true;
            // The token embeds a 32-hex-digit GUID, so each initialization gets a distinct
            // identifier.
            v281MboToken = "ALCOV295_" + Guid.NewGuid().ToString("N");
            // The order matters: the consumer is registered before the writers open and the feed
            // starts, and the timer is created last, after everything it would touch exists.
            V281MboRegisterConsumer();
            V281MboOpenWriters();
            V281MboTryStart("DataLoaded");
            V281MboStartTimer();
        }

        /// <summary>
        /// Tears down the MBO feed in a fixed order. Each step has its own try/catch that records
        /// the error, so one failing step does not skip the rest.
        /// </summary>
        private void V281MboShutdown()
        {
            // Terminating gate first, then a nonblocking timer dispose.
            v53Terminating = true;
            try
            {
                // Interlocked.Exchange hands the timer to exactly one caller and nulls the field.
                // Concurrent shutdowns cannot dispose it twice, and a timer callback that reads
                // the field afterwards sees null.
                System.Threading.Timer localTimer = System.Threading.Interlocked.Exchange(ref v281MboTimer, null);
                if (localTimer != null)
                {
                    try { localTimer.Dispose(); } catch { }
                    V30AfterMboTimerDispose();
                }
            }
            catch (Exception ex) { V53RecordCallbackError("MBO_TIMER_DISPOSE", ex); }
            try { V281MboUnsubscribeAll(); } catch (Exception ex) { V53RecordCallbackError("MBO_UNSUB", ex); }
            try { V281MboUnregisterConsumer(); } catch (Exception ex) { V53RecordCallbackError("MBO_UNREGISTER", ex); }
            try { V281MboReleaseTransportPatchUser(); } catch (Exception ex) { V53RecordCallbackError("MBO_TRANSPORT_RELEASE", ex); }
            try
            {
                // Pending decreases are resolved with the current UTC time before the trade inbox
                // is drained, and the depth counter is reset to 0 to match the emptied queue.
                V281MboResolvePendingDecreases(DateTime.UtcNow, true, null);
                V281MboTradePrint ignored;
                while (v281MboTradeInbox.TryDequeue(out ignored)) { }
                System.Threading.Interlocked.Exchange(ref v281MboTradeInboxDepth, 0);
            }
            catch (Exception ex) { V53RecordCallbackError("MBO_PENDING_FINALIZE", ex); }
            try { V281MboCloseWriters(); } catch (Exception ex) { V53RecordCallbackError("MBO_CLOSE_WRITERS", ex); }
            // Both flags are cleared, but v53Terminating stays true, so a later V281MboInitialize
            // call takes the late-MBO path instead of restarting.
            v281MboStarted = false;
            v281MboInitialized = false;
        }

        /// <summary>
        /// Adds this instance to the shared consumer list under v281MboTransportPatchSync. The flag
        /// makes repeated calls add at most one entry.
        /// </summary>
        private void V281MboRegisterConsumer()
        {
            lock (v281MboTransportPatchSync)
            {
                if (v281MboRegisteredConsumer)
                    return;
                // Dead entries are pruned from the end backward, so RemoveAt does not shift
                // entries that have not been visited yet.
                for (int i = v281MboConsumers.Count - 1; i >= 0; i--)
                {
                    if (!v281MboConsumers[i].IsAlive)
                        v281MboConsumers.RemoveAt(i);
                }
                // A WeakReference does not keep the indicator from being garbage-collected, which
                // is why dead entries have to be pruned.
                v281MboConsumers.Add(new WeakReference(this));
                v281MboRegisteredConsumer = true;
            }
        }

        /// <summary>
        /// Removes this instance and any collected entries under the same lock. It clears the
        /// registration flag even when no matching entry was found.
        /// </summary>
        private void V281MboUnregisterConsumer()
        {
            lock (v281MboTransportPatchSync)
            {
                for (int i = v281MboConsumers.Count - 1; i >= 0; i--)
                {
                    object target = v281MboConsumers[i].Target;
                    if (target == null || object.ReferenceEquals(target, this))
                        v281MboConsumers.RemoveAt(i);
                }
                v281MboRegisteredConsumer = false;
            }
        }
    }
}
