/*
 * Rates detected market events carried in the shared unifiedContext (absorption, big trades,
 * imbalances, icebergs, sweeps, tape recon and aggression failure) for a bar snapshot. It then
 * turns the strongest one into a side, direction, grade, setup label and text keys. Two tiers are
 * built side by side. The V136 methods compare five event models. The V137 methods add sweep and
 * aggression-failure models, a context score and corroboration bonuses. Most methods return a
 * neutral value when snap or unifiedContext is null. None of them writes a field, and many
 * recompute the same model scores on each call, so one evaluation only agrees with itself while
 * unifiedContext stays unchanged.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Serialization;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Resolves the absorption side by falling back through three sources, taking the first
        /// nonzero one: the integer AbsorptionSide, then AbsorptionZoneSide, then the "BUY"/"SELL"
        /// string V114AKAbsorptionSide. Returns 0 when none gives a side.
        /// </summary>
        private int V137AbsorptionSide()
        {
            if (unifiedContext == null) return 0;
            if (unifiedContext.AbsorptionSide != 0) return unifiedContext.AbsorptionSide;
            if (unifiedContext.AbsorptionZoneSide != 0) return unifiedContext.AbsorptionZoneSide;
            if (unifiedContext.V114AKAbsorptionSide == "BUY") return 1;
            if (unifiedContext.V114AKAbsorptionSide == "SELL") return -1;
            return 0;
        }
        private bool V137HasRealBigTrade()
        {
            if (unifiedContext == null) return false;
            // The primary big-trade path needs a side, a volume of at least BigTradeMinVolume, and
            // a tag that is non-null and not "NO_A". Math.Max(1, …) keeps a zero or negative
            // setting from letting a one-lot count.
            if (unifiedContext.LastBigTradeSide != 0 && unifiedContext.LastBigTradeVolume >= System.Math.Max(1, BigTradeMinVolume) && unifiedContext.LastBigTradeTag != null && unifiedContext.LastBigTradeTag != "NO_A") return true;
            // The fallback path accepts the V117 string side only when its score reaches the fixed
            // 35.0 floor.
            if (unifiedContext.V117BigTradeSide == "BUY" || unifiedContext.V117BigTradeSide == "SELL")
            {
                if (unifiedContext.V117BigTradeScore >= 35.0) return true;
            }
            return false;
        }
        /// <summary>
        /// The LastBigTradeSide integer takes priority over the V117 string, and that ordering
        /// differs from the order of the checks in V137HasRealBigTrade. So a trade that qualified
        /// only through V117 can still report LastBigTradeSide when that side is nonzero.
        /// </summary>
        private int V137BigTradeSide()
        {
            if (unifiedContext == null) return 0;
            if (unifiedContext.LastBigTradeSide != 0) return unifiedContext.LastBigTradeSide;
            if (unifiedContext.V117BigTradeSide == "BUY") return 1;
            if (unifiedContext.V117BigTradeSide == "SELL") return -1;
            return 0;
        }
        private bool V137HasRealImbalance()
        {
            if (unifiedContext == null) return false;
            // A stacked imbalance only needs two or more levels. A plain imbalance also needs a
            // real tag, and a cluster needs a score of at least V355DMinNativeConfidence.
            if (unifiedContext.V79StackedImbalanceSide != 0 && unifiedContext.V79StackedImbalanceLevels >= 2) return true;
            if (unifiedContext.V79ImbalanceSide != 0 && unifiedContext.V79ImbalanceLevels >= 2 && unifiedContext.V79ImbalanceTag != null && unifiedContext.V79ImbalanceTag != "IMB_NONE") return true;
            if (unifiedContext.V114ImbalanceClusterSide == "BUY" || unifiedContext.V114ImbalanceClusterSide == "SELL")
            {
                if (unifiedContext.V114ImbalanceClusterScore >= V355DMinNativeConfidence) return true;
            }
            return false;
        }
        /// <summary>
        /// Uses the same priority as the validity check: stacked imbalance, then plain imbalance,
        /// then the cluster string.
        /// </summary>
        private int V137ImbalanceSide()
        {
            if (unifiedContext == null) return 0;
            if (unifiedContext.V79StackedImbalanceSide != 0) return unifiedContext.V79StackedImbalanceSide;
            if (unifiedContext.V79ImbalanceSide != 0) return unifiedContext.V79ImbalanceSide;
            if (unifiedContext.V114ImbalanceClusterSide == "BUY") return 1;
            if (unifiedContext.V114ImbalanceClusterSide == "SELL") return -1;
            return 0;
        }
        private bool V137HasRealIceberg()
        {
            if (unifiedContext == null) return false;
            // An iceberg counts either through its tag (non-null and not "NO_ICE") or through a
            // V80 score at or above V355DMinNativeConfidence.
            if (unifiedContext.IcebergSide != 0 && unifiedContext.IcebergTag != null && unifiedContext.IcebergTag != "NO_ICE") return true;
            if (unifiedContext.V80IcebergSide != 0 && unifiedContext.V80IcebergScore >= V355DMinNativeConfidence) return true;
            return false;
        }
        /// <summary>
        /// Prefers V80IcebergSide over IcebergSide, which is the reverse of the order
        /// V137HasRealIceberg tests them in. If V80IcebergSide is 0, IcebergSide is returned as is,
        /// so this can be 0.
        /// </summary>
        private int V137IcebergSide()
        {
            if (unifiedContext == null) return 0;
            if (unifiedContext.V80IcebergSide != 0) return unifiedContext.V80IcebergSide;
            return unifiedContext.IcebergSide;
        }
        private bool V137HasRealSweep()
        {
            if (unifiedContext == null) return false;
            if (unifiedContext.SweepSide != 0 && unifiedContext.SweepTag != null && unifiedContext.SweepTag != "NO_SWP") return true;
            if (unifiedContext.V80SweepSide != 0 && unifiedContext.V80SweepScore >= V355DMinNativeConfidence) return true;
            // The third path accepts a sweep of quality 45 or more only if a V94 sweep type other
            // than "SWP94_NONE" is present.
            if (unifiedContext.V79SweepQuality >= 45.0 && unifiedContext.V94SweepType != null && unifiedContext.V94SweepType != "SWP94_NONE") return true;
            return false;
        }
        private int V137SweepSide()
        {
            if (unifiedContext == null) return 0;
            if (unifiedContext.SweepSide != 0) return unifiedContext.SweepSide;
            if (unifiedContext.V80SweepSide != 0) return unifiedContext.V80SweepSide;
            // Derives a side from the V94 sweep type text: "HIGH" gives 1 and "LOW" gives -1.
            // "HIGH" is tested first, so a type containing both words counts as 1.
            if (unifiedContext.V94SweepType != null && unifiedContext.V94SweepType.Contains("HIGH")) return 1;
            if (unifiedContext.V94SweepType != null && unifiedContext.V94SweepType.Contains("LOW")) return -1;
            return 0;
        }
        private bool V137HasAggressionFailure()
        {
            if (unifiedContext == null) return false;
            // Needs both a score at or above V355DMinNativeConfidence and a side string of exactly
            // "BUY" or "SELL". Any other string, including lowercase, fails.
            return unifiedContext.V114AggressionFailureScore >= V355DMinNativeConfidence &&
                (unifiedContext.V114AggressionFailureSide == "BUY" || unifiedContext.V114AggressionFailureSide == "SELL");
        }
        private int V137AggressionFailureSide()
        {
            if (unifiedContext == null) return 0;
            if (unifiedContext.V114AggressionFailureSide == "BUY") return 1;
            if (unifiedContext.V114AggressionFailureSide == "SELL") return -1;
            return 0;
        }
        /// <summary>
        /// Scores absorption from 0 to 100 as a sum of delta, volume, compression and quality terms
        /// plus fixed bonuses. It returns 0 unless V137HasRealAbsorption holds, so a strong bar
        /// without a real absorption event scores nothing.
        /// </summary>
        private double V136AbsModelScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            if (!V137HasRealAbsorption()) return 0.0;
            double delta = System.Math.Abs(unifiedContext.BarDelta);
            double volume = System.Math.Max(1.0, GetBarSnapshotVolume(snap));
            double compression = V136BarCompressionScore(snap);
            double score = 0.0;
            // Delta is scaled against twice AbsorptionMinDelta. For example, |BarDelta| 300 with
            // AbsorptionMinDelta 100 gives 300/200*30 = 45, passed to V136Clamp with bounds 0 and
            // 30. The Max(1.0, …) avoids dividing by zero when the setting is 0.
            score += V136Clamp((delta / System.Math.Max(1.0, (double)(AbsorptionMinDelta * 2))) * 30.0, 0.0, 30.0);
            score += V136Clamp((volume / System.Math.Max(1.0, (double)(V116AbsEliteMinDelta * 6))) * 15.0, 0.0, 15.0);
            // Only this term is added without V136Clamp bounds, so its size rests entirely on the
            // compression score times V354DefenseWeight.
            score += compression * V354DefenseWeight;
            score += V136Clamp(unifiedContext.V77AbsorptionQuality * V354StructureWeight, 0.0, 18.0);
            score += V136Clamp(unifiedContext.V114AKAbsorptionScore * V354StructureWeight, 0.0, 18.0);
            // The edge bonus of 12 is given once, whether the absorption was flagged at an edge or
            // the snapshot sits at a tradable edge.
            if (unifiedContext.V77AbsorptionAtEdge || V136HasTradableEdge(snap)) score += 12.0;
            if (unifiedContext.V77AbsorptionMultiLevel) score += 8.0;
            if (unifiedContext.V132EventStack >= 2) score += 5.0;
            return V136Clamp(score, 0.0, 100.0);
        }
        private double V136AModelScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            if (!V137HasRealBigTrade()) return 0.0;
            double score = 0.0;
            // Counts how many multiples of BigTradeMinVolume the last big trade was. At three
            // multiples, the next line reaches 32 before V136Clamp.
            double sizeFactor = unifiedContext.LastBigTradeVolume / System.Math.Max(1, BigTradeMinVolume);
            score += V136Clamp((sizeFactor / 3.0) * 32.0, 0.0, 32.0);
            score += V136Clamp(unifiedContext.V117BigTradeScore * V354DefenseWeight, 0.0, 22.0);
            score += V136Clamp(unifiedContext.V128BigTradeQuality * V354StructureWeight, 0.0, 18.0);
            // Fixed bonuses for the V117 big-trade flags add up. Mega, cluster, edge, fail and abs
            // give up to 41 points on top of the bounded terms, and the total is passed to
            // V136Clamp with bounds 0 and 100.
            if (unifiedContext.V117IsMegaA) score += 8.0;
            if (unifiedContext.V117IsACluster) score += 7.0;
            if (unifiedContext.V117IsAEdge || V136HasTradableEdge(snap)) score += 10.0;
            if (unifiedContext.V117IsAFail) score += 10.0;
            if (unifiedContext.V117IsAAbs) score += 6.0;
            return V136Clamp(score, 0.0, 100.0);
        }
        private double V136ImbalanceModelScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            if (!V137HasRealImbalance()) return 0.0;
            double score = 0.0;
            // Levels are weighted per level. For example, 2 plain levels give 24 (bound 36) and 2
            // stacked levels give 30 (bound 30), so a two-level stacked imbalance already reaches
            // its stacked bound.
            score += V136Clamp(unifiedContext.V79ImbalanceLevels * 12.0, 0.0, 36.0);
            score += V136Clamp(unifiedContext.V79StackedImbalanceLevels * 15.0, 0.0, 30.0);
            score += V136Clamp(unifiedContext.V128ImbQuality * V354ImpactWeight, 0.0, 20.0);
            if (V136HasTradableEdge(snap)) score += 10.0;
            if (unifiedContext.V132EventStack >= 2) score += 6.0;
            return V136Clamp(score, 0.0, 100.0);
        }
        private double V136IceModelScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            if (!V137HasRealIceberg()) return 0.0;
            double score = 0.0;
            score += V136Clamp(unifiedContext.V80IcebergScore * 0.45, 0.0, 45.0);
            score += V136Clamp(unifiedContext.V79IcebergQuality * V354AggressionWeight, 0.0, 30.0);
            if (V136HasTradableEdge(snap)) score += 15.0;
            if (unifiedContext.V132EventStack >= 2) score += 8.0;
            return V136Clamp(score, 0.0, 100.0);
        }
        private double V136TapeReconModelScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            // Tape recon has no V137Has… gate. Any nonzero V80TapeReconSide enables it, and the
            // score is built from its own fields.
            if (unifiedContext.V80TapeReconSide == 0) return 0.0;
            double score = 0.0;
            score += V136Clamp(unifiedContext.V80TapeReconScore * 0.45, 0.0, 45.0);
            score += V136Clamp(unifiedContext.V128TrQuality * V410PaceQuietSecFrac, 0.0, 25.0);
            if (V136HasTradableEdge(snap)) score += 10.0;
            if (unifiedContext.V132EventStack >= 2) score += 8.0;
            return V136Clamp(score, 0.0, 100.0);
        }
        /// <summary>
        /// Picks the highest of the five V136 model scores. Because each test uses a strict
        /// greater-than, an earlier model keeps a tie. The models are tested in the order
        /// absorption, big trade, iceberg, imbalance, tape recon, which is not the order they are
        /// computed in.
        /// </summary>
        private string V136BestEventName(BarOfSnapshot snap)
        {
            double absScore = V136AbsModelScore(snap);
            double aScore = V136AModelScore(snap);
            double imbScore = V136ImbalanceModelScore(snap);
            double iceScore = V136IceModelScore(snap);
            double tapeScore = V136TapeReconModelScore(snap);
            double best = 0.0;
            string name = "NO_EVENT";
            // The side is read separately from the score. A side of 0 falls into the BUY branch,
            // so a scored event with no resolved side is still named …_BUY.
            if (absScore > best) { best = absScore; name = (V137AbsorptionSide() < 0 ? "ABS_SELL" : "ABS_BUY"); }
            if (aScore > best) { best = aScore; name = (V137BigTradeSide() < 0 ? "A_SELL" : "A_BUY"); }
            if (iceScore > best) { best = iceScore; name = (V137IcebergSide() < 0 ? "ICE_SELL" : "ICE_BUY"); }
            if (imbScore > best) { best = imbScore; name = (V137ImbalanceSide() < 0 ? "IMB_SELL" : "IMB_BUY"); }
            if (tapeScore > best) { best = tapeScore; name = (unifiedContext != null && unifiedContext.V80TapeReconSide < 0 ? "TRECON_SELL" : "TRECON_BUY"); }
            // A best score below 1.0 is reported as "NO_EVENT" even though a name was chosen, so
            // tiny positive scores never produce a side.
            return best < 1.0 ? "NO_EVENT" : name;
        }
        /// <summary>
        /// Turns the chosen name back into a side by looking for "BUY" or "SELL" in it. "NO_EVENT"
        /// contains neither and gives 0.
        /// </summary>
        private int V136BestEventSide(BarOfSnapshot snap)
        {
            string name = V136BestEventName(snap);
            if (name.Contains("BUY")) return 1;
            if (name.Contains("SELL")) return -1;
            return 0;
        }
        /// <summary>
        /// Uses the same five models as V136BestEventName, so it is the score of the event that
        /// method names, unless that score is below 1.
        /// </summary>
        private double V136BestEventScore(BarOfSnapshot snap)
        {
            double best = 0.0;
            best = System.Math.Max(best, V136AbsModelScore(snap));
            best = System.Math.Max(best, V136AModelScore(snap));
            best = System.Math.Max(best, V136ImbalanceModelScore(snap));
            best = System.Math.Max(best, V136IceModelScore(snap));
            best = System.Math.Max(best, V136TapeReconModelScore(snap));
            return V136Clamp(best, 0.0, 100.0);
        }
        /// <summary>
        /// Joins the tags of every model at or above V355DMinNativeConfidence, plus EDGE and
        /// STACKn, with "+". For example, strong absorption at an edge with an event stack of 3
        /// gives "ABS+EDGE+STACK3". An empty list gives "NONE".
        /// </summary>
        private string V136EventConfluence(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            List<string> tags = new List<string>();
            if (V136AbsModelScore(snap) >= V355DMinNativeConfidence) tags.Add("ABS");
            if (V136AModelScore(snap) >= V355DMinNativeConfidence) tags.Add("A");
            if (V136ImbalanceModelScore(snap) >= V355DMinNativeConfidence) tags.Add("IMB");
            if (V136IceModelScore(snap) >= V355DMinNativeConfidence) tags.Add("ICE");
            if (V136TapeReconModelScore(snap) >= V355DMinNativeConfidence) tags.Add("TRECON");
            if (V136HasTradableEdge(snap)) tags.Add("EDGE");
            if (unifiedContext.V132EventStack >= 2) tags.Add("STACK" + unifiedContext.V132EventStack.ToString());
            return tags.Count == 0 ? "NONE" : string.Join("+", tags.ToArray());
        }
        /// <summary>
        /// All three conditions must hold: a tradable edge, a best V136 score of at least 55, and a
        /// nonzero side.
        /// </summary>
        private bool V136IsTradableEvent(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return false;
            if (!V136HasTradableEdge(snap)) return false;
            if (V136BestEventScore(snap) < 55.0) return false;
            if (V136BestEventSide(snap) == 0) return false;
            return true;
        }
        /// <summary>
        /// Builds a pipe-separated key of name, location class, edge tag, confluence and grade. The
        /// grade is ELITE at 75 or more, VALID from 55 to below 75, and WEAK below 55. Empty tags
        /// are replaced with placeholders so every key has five fields.
        /// </summary>
        private string V136ResearchKey(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            string edge = string.IsNullOrEmpty(unifiedContext.EdgeTag) ? "NO_EDGE" : unifiedContext.EdgeTag;
            string loc = string.IsNullOrEmpty(unifiedContext.V132LocationClass) ? "NO_LOC" : unifiedContext.V132LocationClass;
            string grade = V136BestEventScore(snap) >= 75.0 ? "ELITE" : (V136BestEventScore(snap) >= 55.0 ? "VALID" : "WEAK");
            return V136BestEventName(snap) + "|" + loc + "|" + edge + "|" + V136EventConfluence(snap) + "|" + grade;
        }
        private string V136Reason(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            // Scores are rounded to one decimal place. The edge tag goes through CsvSafe, while
            // the other fields are built internally.
            return "Best=" + V136BestEventName(snap) + "|Score=" + System.Math.Round(V136BestEventScore(snap), 1) + "|ABS=" + System.Math.Round(V136AbsModelScore(snap), 1) + "|A=" + System.Math.Round(V136AModelScore(snap), 1) + "|IMB=" + System.Math.Round(V136ImbalanceModelScore(snap), 1) + "|ICE=" + System.Math.Round(V136IceModelScore(snap), 1) + "|Edge=" + CsvSafe(unifiedContext.EdgeTag) + "|Dist=" + System.Math.Round(unifiedContext.EdgeDistanceTicks, 1) + "|Compression=" + System.Math.Round(V136BarCompressionScore(snap), 1);
        }
        private double V137SweepModelScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            if (!V137HasRealSweep()) return 0.0;
            double score = 0.0;
            // Three sweep sources are weighted and bounded separately (30, 35 and 25), then edge
            // and stack bonuses are added, so no single source alone can carry the score past 35.
            score += V136Clamp(unifiedContext.SweepScore * V354AggressionWeight, 0.0, 30.0);
            score += V136Clamp(unifiedContext.V80SweepScore * 0.35, 0.0, 35.0);
            score += V136Clamp(unifiedContext.V79SweepQuality * V410PaceQuietSecFrac, 0.0, 25.0);
            if (V136HasTradableEdge(snap)) score += 15.0;
            if (unifiedContext.V132EventStack >= 2) score += 8.0;
            return V136Clamp(score, 0.0, 100.0);
        }
        private double V137AggFailModelScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            if (!V137HasAggressionFailure()) return 0.0;
            double score = 0.0;
            // The aggression-failure score contributes 70% of itself, bounded to 70. For example,
            // a score of 80 gives 56, and 56 plus an edge (18) reaches 74.
            score += V136Clamp(unifiedContext.V114AggressionFailureScore * 0.70, 0.0, 70.0);
            if (V136HasTradableEdge(snap)) score += 18.0;
            // Context clustering counts when either the cluster score passes
            // V355DMinNativeConfidence or at least two clusters are present.
            if (unifiedContext.V114ContextClusterScore >= V355DMinNativeConfidence || unifiedContext.V114ContextClusterCount >= 2) score += 8.0;
            if (unifiedContext.V132EventStack >= 2) score += 6.0;
            return V136Clamp(score, 0.0, 100.0);
        }
        /// <summary>
        /// Rates the location alone, not the event. A tradable edge is worth 35, a first touch 10,
        /// and an EDGE_A_PLUS or EDGE_A quality tag 12 or 8. Only one of those two tags can apply
        /// because they are tested as else-if.
        /// </summary>
        private double V137ContextScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            double score = 0.0;
            if (V136HasTradableEdge(snap)) score += 35.0;
            score += V136Clamp(unifiedContext.EdgeScore * V410PaceQuietSecFrac, 0.0, 25.0);
            score += V136Clamp(unifiedContext.EdgeClusterScore * V354ImpactWeight, 0.0, 20.0);
            score += V136Clamp(unifiedContext.V114ContextClusterScore * V354ImpactWeight, 0.0, 20.0);
            if (unifiedContext.V88FirstTouch) score += 10.0;
            if (unifiedContext.EdgeQualityTag == "EDGE_A_PLUS") score += 12.0;
            else if (unifiedContext.EdgeQualityTag == "EDGE_A") score += 8.0;
            return V136Clamp(score, 0.0, 100.0);
        }
        /// <summary>
        /// Like V136BestEventScore but over seven models, including sweep and aggression failure.
        /// Returns 0 when no model is gated in.
        /// </summary>
        private double V137RealEventScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            double best = 0.0;
            best = System.Math.Max(best, V137AggFailModelScore(snap));
            best = System.Math.Max(best, V136AbsModelScore(snap));
            best = System.Math.Max(best, V136AModelScore(snap));
            best = System.Math.Max(best, V137SweepModelScore(snap));
            best = System.Math.Max(best, V136IceModelScore(snap));
            best = System.Math.Max(best, V136ImbalanceModelScore(snap));
            best = System.Math.Max(best, V136TapeReconModelScore(snap));
            return V136Clamp(best, 0.0, 100.0);
        }
        /// <summary>
        /// The order of evaluation sets the tie-break. Aggression failure is tested first, so it
        /// wins any tie, and tape recon wins only with a strictly higher score. A side of 0 falls
        /// into the …_BUY name, as in the V136 version.
        /// </summary>
        private string V137BestEventName(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_EVENT";
            double best = 0.0;
            string name = "NO_EVENT";
            double s = V137AggFailModelScore(snap);
            if (s > best) { best = s; name = (V137AggressionFailureSide() < 0 ? "AGG_FAIL_SELL" : "AGG_FAIL_BUY"); }
            s = V136AbsModelScore(snap);
            if (s > best) { best = s; name = (V137AbsorptionSide() < 0 ? "ABS_SELL" : "ABS_BUY"); }
            s = V136AModelScore(snap);
            if (s > best) { best = s; name = (V137BigTradeSide() < 0 ? "A_SELL" : "A_BUY"); }
            s = V137SweepModelScore(snap);
            if (s > best) { best = s; name = (V137SweepSide() < 0 ? "SWP_SELL" : "SWP_BUY"); }
            s = V136IceModelScore(snap);
            if (s > best) { best = s; name = (V137IcebergSide() < 0 ? "ICE_SELL" : "ICE_BUY"); }
            s = V136ImbalanceModelScore(snap);
            if (s > best) { best = s; name = (V137ImbalanceSide() < 0 ? "IMB_SELL" : "IMB_BUY"); }
            s = V136TapeReconModelScore(snap);
            if (s > best) { best = s; name = (unifiedContext.V80TapeReconSide < 0 ? "TRECON_SELL" : "TRECON_BUY"); }
            return best < 1.0 ? "NO_EVENT" : name;
        }
        private int V137BestEventSide(BarOfSnapshot snap)
        {
            string name = V137BestEventName(snap);
            if (name.Contains("BUY")) return 1;
            if (name.Contains("SELL")) return -1;
            return 0;
        }
        private int V137OppositeSide(int side)
        {
            if (side > 0) return -1;
            if (side < 0) return 1;
            return 0;
        }
        /// <summary>
        /// Names only the four event families treated as reversals. A, IMB and TRECON names return
        /// false and keep their own side.
        /// </summary>
        private bool V137IsReversalEvent(string eventName)
        {
            if (string.IsNullOrEmpty(eventName)) return false;
            return eventName.StartsWith("AGG_FAIL") || eventName.StartsWith("ABS") || eventName.StartsWith("SWP") || eventName.StartsWith("ICE");
        }
        /// <summary>
        /// Reversal events trade against their side. For example, ABS_BUY gives a side of 1 and a
        /// direction of -1 (short), while A_BUY stays 1 (long).
        /// </summary>
        private int V137CandidateDirection(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0;
            int eventSide = V137BestEventSide(snap);
            if (eventSide == 0) return 0;
            string eventName = V137BestEventName(snap);
            if (V137IsReversalEvent(eventName)) return V137OppositeSide(eventSide);
            return eventSide;
        }
        /// <summary>
        /// Blends the raw event score at 55%, the context score times V354AggressionWeight, and
        /// corroboration bonuses, minus location penalties. For example, raw 60 gives 33.
        /// Absorption (12) plus a stack (8) adds 20, and with an edge there is no penalty, so the
        /// result is 53 + 40 × V354AggressionWeight when the context is 40.
        /// </summary>
        private double V137CandidateScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            double raw = V137RealEventScore(snap);
            // With no gated-in event the score is 0, whatever the context and corroboration would
            // add.
            if (raw <= 0.0) return 0.0;
            double context = V137ContextScore(snap);
            double corroboration = 0.0;
            if (V137HasAggressionFailure()) corroboration += 15.0;
            if (V137HasRealAbsorption()) corroboration += 12.0;
            if (V137HasRealBigTrade())
            {
                // A real big trade only corroborates when one of its edge, abs, cluster or fail
                // flags is set. A bare size print adds nothing here.
                if (unifiedContext.V117IsAEdge || unifiedContext.V117IsAAbs || unifiedContext.V117IsACluster || unifiedContext.V117IsAFail) corroboration += 10.0;
            }
            if (V137HasRealSweep()) corroboration += 8.0;
            if (V137HasRealIceberg()) corroboration += 7.0;
            // An imbalance corroborates only at a tradable edge, matching the RAW_IMB_ONLY risk
            // flag raised when it is off-edge.
            if (V137HasRealImbalance() && V136HasTradableEdge(snap)) corroboration += 5.0;
            if (unifiedContext.V132EventStack >= 2) corroboration += 8.0;
            double penalty = 0.0;
            // Being off a tradable edge costs 25, and more than 12 ticks from the edge costs
            // another 8. Both can apply, for a penalty of 33.
            if (!V136HasTradableEdge(snap)) penalty += 25.0;
            if (unifiedContext.EdgeDistanceTicks > 12.0 && !double.IsNaN(unifiedContext.EdgeDistanceTicks)) penalty += 8.0;
            return V136Clamp(raw * 0.55 + context * V354AggressionWeight + corroboration - penalty, 0.0, 100.0);
        }
        /// <summary>
        /// Maps the candidate score to a grade: A_PLUS at 80, A at 68, B at 55, and C at the
        /// V355DLowImpactScore setting. Anything lower is NO_TRADE.
        /// </summary>
        private string V137CandidateGrade(BarOfSnapshot snap)
        {
            double score = V137CandidateScore(snap);
            if (score >= 80.0) return "A_PLUS";
            if (score >= 68.0) return "A";
            if (score >= 55.0) return "B";
            if (score >= V355DLowImpactScore) return "C";
            return "NO_TRADE";
        }
        /// <summary>
        /// Checks are ordered from cheapest gate to label: real event, edge, direction, then score.
        /// A candidate below 55 only becomes WATCH_LONG or WATCH_SHORT, and the event type is not
        /// looked at.
        /// </summary>
        private string V137SetupCandidate(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "WAIT";
            if (V137RealEventScore(snap) <= 0.0) return "WAIT_NO_REAL_EVENT";
            if (!V136HasTradableEdge(snap)) return "WAIT_NO_EDGE";
            int side = V137CandidateDirection(snap);
            if (side == 0) return "WAIT_NO_DIRECTION";
            string name = V137BestEventName(snap);
            if (V137CandidateScore(snap) < 55.0) return side > 0 ? "WATCH_LONG" : "WATCH_SHORT";
            // This test must stay before the next one. "AGG_FAIL" and "ABS" also start with "A",
            // so reversing the two would label them as continuation.
            if (name.StartsWith("AGG_FAIL") || name.StartsWith("ABS") || name.StartsWith("SWP")) return side > 0 ? "FAILED_AUCTION_LONG" : "FAILED_AUCTION_SHORT";
            if (name.StartsWith("A") || name.StartsWith("IMB") || name.StartsWith("TRECON")) return side > 0 ? "CONTINUATION_LONG" : "CONTINUATION_SHORT";
            // Iceberg is a reversal, so the long or short label here is opposite to the iceberg
            // side. ICE_BUY yields ICE_CONFIRM_SHORT.
            if (name.StartsWith("ICE")) return side > 0 ? "ICE_CONFIRM_LONG" : "ICE_CONFIRM_SHORT";
            return side > 0 ? "CANDIDATE_LONG" : "CANDIDATE_SHORT";
        }
        /// <summary>
        /// Unlike V136EventConfluence, tags come from the Has… gates rather than score thresholds,
        /// so an event with a low model score is still listed.
        /// </summary>
        private string V137ConfluenceTag(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            List<string> tags = new List<string>();
            if (V137HasAggressionFailure()) tags.Add("AGG_FAIL");
            if (V137HasRealAbsorption()) tags.Add("ABS");
            if (V137HasRealBigTrade()) tags.Add("A");
            if (V137HasRealSweep()) tags.Add("SWP");
            if (V137HasRealIceberg()) tags.Add("ICE");
            if (V137HasRealImbalance()) tags.Add("IMB");
            if (unifiedContext.V80TapeReconSide != 0) tags.Add("TRECON");
            if (V136HasTradableEdge(snap)) tags.Add("EDGE");
            if (unifiedContext.V114ContextClusterCount >= 2 || unifiedContext.V114ContextClusterScore >= V355DMinNativeConfidence) tags.Add("CTX_CLUSTER");
            if (unifiedContext.V132EventStack >= 2) tags.Add("STACK" + unifiedContext.V132EventStack.ToString());
            return tags.Count == 0 ? "NONE" : string.Join("+", tags.ToArray());
        }
        /// <summary>
        /// Six pipe-separated fields: setup, best event, edge quality, edge tag, confluence and
        /// grade. Empty edge fields are replaced with placeholders.
        /// </summary>
        private string V137ResearchKey(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            string edge = string.IsNullOrEmpty(unifiedContext.EdgeTag) ? "NO_EDGE" : unifiedContext.EdgeTag;
            string quality = string.IsNullOrEmpty(unifiedContext.EdgeQualityTag) ? "NO_EDGE_Q" : unifiedContext.EdgeQualityTag;
            return V137SetupCandidate(snap) + "|" + V137BestEventName(snap) + "|" + quality + "|" + edge + "|" + V137ConfluenceTag(snap) + "|" + V137CandidateGrade(snap);
        }
        /// <summary>
        /// Collects warning flags joined with "+", or returns "OK" when none apply. NO_DOM is
        /// raised by either a "NO_DEPTH" DOM status or a "DOM_NA" order-book tag.
        /// </summary>
        private string V137RiskFlags(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            List<string> flags = new List<string>();
            if (!V136HasTradableEdge(snap)) flags.Add("NO_EDGE");
            if (unifiedContext.EdgeDistanceTicks > 12.0 && !double.IsNaN(unifiedContext.EdgeDistanceTicks)) flags.Add("FAR_FROM_EDGE");
            if (V137BestEventName(snap) == "NO_EVENT") flags.Add("NO_REAL_EVENT");
            if (V137BestEventName(snap).StartsWith("IMB") && !V136HasTradableEdge(snap)) flags.Add("RAW_IMB_ONLY");
            if (unifiedContext.V132DomStatus == "NO_DEPTH" || unifiedContext.OrderBookTag == "DOM_NA") flags.Add("NO_DOM");
            return flags.Count == 0 ? "OK" : string.Join("+", flags.ToArray());
        }
        private string V137Reason(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            // Confluence and risk strings are passed through CsvSafe. Both can contain "+", and
            // the whole reason is pipe-delimited.
            return "Best=" + V137BestEventName(snap) + "|EventScore=" + System.Math.Round(V137RealEventScore(snap), 1) + "|Candidate=" + V137SetupCandidate(snap) + "|CandidateScore=" + System.Math.Round(V137CandidateScore(snap), 1) + "|Grade=" + V137CandidateGrade(snap) + "|Context=" + System.Math.Round(V137ContextScore(snap), 1) + "|Confluence=" + CsvSafe(V137ConfluenceTag(snap)) + "|Risk=" + CsvSafe(V137RiskFlags(snap));
        }
        /// <summary>
        /// Upper-cases the edge tag so the substring tests in V138LocationClass do not depend on
        /// case.
        /// </summary>
        private string V138EdgeText()
        {
            if (unifiedContext == null) return "NO_EDGE";
            if (!string.IsNullOrEmpty(unifiedContext.EdgeTag)) return unifiedContext.EdgeTag.ToUpperInvariant();
            return "NO_EDGE";
        }
        private string V138EdgeQualityText()
        {
            if (unifiedContext == null) return "NO_EDGE_Q";
            if (!string.IsNullOrEmpty(unifiedContext.EdgeQualityTag)) return unifiedContext.EdgeQualityTag.ToUpperInvariant();
            return "NO_EDGE_Q";
        }
        /// <summary>
        /// Classifies the edge by substring, testing lower-edge words first. A tag containing both
        /// "LOW" and "HIGH" or "VAL" and "VAH" becomes LOWER_EDGE. Without a tradable edge the
        /// result is always NO_TRADE_LOCATION.
        /// </summary>
        private string V138LocationClass(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null || !V136HasTradableEdge(snap)) return "NO_TRADE_LOCATION";
            string edge = V138EdgeText();
            if (edge.IndexOf("VAL") >= 0 || edge.IndexOf("LOW") >= 0 || edge.IndexOf("LVN") >= 0) return "LOWER_EDGE";
            if (edge.IndexOf("VAH") >= 0 || edge.IndexOf("HIGH") >= 0 || edge.IndexOf("HVN") >= 0) return "UPPER_EDGE";
            // VWAP and POC are reached only when no lower-edge or upper-edge word matched. Any
            // other edge text becomes OTHER_EDGE.
            if (edge.IndexOf("VWAP") >= 0 || edge.IndexOf("POC") >= 0) return "CORE_EDGE";
            return "OTHER_EDGE";
        }
    }
}
