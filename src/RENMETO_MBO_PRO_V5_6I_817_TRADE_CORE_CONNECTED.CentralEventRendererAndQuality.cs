/*
 * Scores six kinds of order-flow event (big trade "A", absorption, imbalance, delta ladder, tape
 * recon, DOM) into quality values on the shared unifiedContext, picks the strongest, and draws a
 * capped number of central labels. UpdateV114AKMaxCore runs the chain in a fixed order: canonical
 * absorption and imbalance values are copied into the V114 fields, quality is computed from them,
 * and the renderer then reads that quality. Label visibility is decided by
 * V123ShouldDrawEventText, which layers the V130 display filter, the V128 render filter and the
 * V123 importance rules, matched by label prefix. A depth-feed test gates DOM events everywhere.
 * UpdateV113ModuleFusionCoreContext copies depth and tape counters into the context under a lock
 * and ranks past bid and ask DOM records.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using NinjaTrader.Data;
using System.Web.Script.Serialization;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Tries ABS, IMB and DLAD in that fixed order, and each needs its quality minimum plus a
        /// free slot under V131MaxCentralEventsPerBar. With a cap of 2 and all three qualifying,
        /// ABS and IMB are drawn and DLAD is dropped, giving the summary "ABS|IMB".
        /// </summary>
        private void DrawV131CentralRenderer()
        {
            // ================= V131CR CENTRAL ABS / IMB / DLAD RENDERER ADD =================
            if (!V131CentralRendererFix || !V131ForceCentralRenderer || unifiedContext == null)
                return;

            int renderedCount = 0;
            string renderedSummary = "";
            // DLAD has no side string, so its direction comes from the sign of the bar delta, and
            // a zero delta counts as buying.
            bool buying = unifiedContext.BarDelta >= 0;

            if (unifiedContext.V128AbsQuality >= V131RenderAbsQualityMin
                && unifiedContext.V114AKAbsorptionSide != "NONE"
                && renderedCount < V131MaxCentralEventsPerBar)
            {
                // renderedCount is passed as the stacking slot, so labels drawn later sit in
                // higher slots. A SELL_ABS side passes false.
                DrawV131CentralEventLabel("ABS", unifiedContext.V128AbsQuality, renderedCount, unifiedContext.V114AKAbsorptionSide == "BUY_ABS");
                renderedSummary += "ABS|";
                renderedCount++;
            }

            if (unifiedContext.V128ImbQuality >= V131RenderImbQualityMin
                && unifiedContext.V114ImbalanceClusterSide != "NONE"
                && renderedCount < V131MaxCentralEventsPerBar)
            {
                DrawV131CentralEventLabel("IMB", unifiedContext.V128ImbQuality, renderedCount, unifiedContext.V114ImbalanceClusterSide == "BUY_IMB");
                renderedSummary += "IMB|";
                renderedCount++;
            }

            // Unlike ABS and IMB, DLAD needs no side other than "NONE", only its quality.
            if (unifiedContext.V128DladQuality >= V131RenderDladQualityMin
                && renderedCount < V131MaxCentralEventsPerBar)
            {
                DrawV131CentralEventLabel("DLAD", unifiedContext.V128DladQuality, renderedCount, buying);
                renderedSummary += "DLAD|";
                renderedCount++;
            }

            bool domAllowed = true;
            if (V131RenderDomOnlyWithDepth)
                domAllowed = V129HasDepthFeed();

            unifiedContext.V131RenderedEventCount = renderedCount;
            // Strips the trailing pipe, so "ABS|DLAD|" becomes "ABS|DLAD". A bar with no labels
            // stores "NONE" rather than an empty string.
            unifiedContext.V131RenderedEventSummary = renderedSummary == "" ? "NONE" : renderedSummary.TrimEnd('|');

            // Only written when something was drawn, so a bar with no central events keeps the
            // previous V98 count.
            if (renderedCount > 0)
                unifiedContext.V98RenderedEventCount = renderedCount;
        }
        /// <summary>
        /// Passes everything when the V130 filter is off or there is no context. Matching is
        /// case-insensitive by prefix, and each type is hidden only when its own Hide flag is set
        /// and its V128 quality is under the display minimum.
        /// </summary>
        private bool V130AllowsEventDisplay(string label)
        {
            if (!V130QualityDisplayFilter || unifiedContext == null)
                return true;

            string l = (label ?? "").ToUpperInvariant();

            // ABS is excluded first because "ABS" also starts with "A". Labels containing "MEGA"
            // or "EDGE A" are treated as big-trade labels too.
            if (!l.StartsWith("ABS") && (l.StartsWith("A") || l.Contains("MEGA") || l.Contains("EDGE A")) && V130HideLowQualityA)
                return unifiedContext.V128BigTradeQuality >= V130AQualityDisplayMin;

            if (l.StartsWith("ABS") && V130HideLowQualityAbs)
                return unifiedContext.V128AbsQuality >= V130AbsQualityDisplayMin;

            if (l.StartsWith("IMB") && V130HideLowQualityImb)
                return unifiedContext.V128ImbQuality >= V130ImbQualityDisplayMin;

            if (l.StartsWith("DLAD") && V130HideLowQualityDlad)
                return unifiedContext.V128DladQuality >= V130DladQualityDisplayMin;

            if (l.StartsWith("TR") && V130HideLowQualityTr)
                return unifiedContext.V128TrQuality >= V130TrQualityDisplayMin;

            // DOM has no Hide flag. It is always held to its quality minimum, and with
            // V130HideDomWhenNoDepth it is also hidden whenever no depth feed is detected.
            if (l.StartsWith("DOM"))
            {
                if (V130HideDomWhenNoDepth && !V129HasDepthFeed())
                    return false;
                return unifiedContext.V128DomQuality >= V130DomQualityDisplayMin;
            }

            return true;
        }

        /// <summary>
        /// A cast State value of 7 combined with V355DNativeDepthUsable returning false reports no
        /// feed, whatever the context counters say. Otherwise the result depends on which evidence
        /// is allowed to count.
        /// </summary>
        private bool V129HasDepthFeed()
        {
            if (unifiedContext == null)
                return false;

            // V355D: Realtime/live inference only.
            // Do not trust broker snapshot callbacks during TradingHours/L2 replay.
            #pragma warning disable 0618
            if ((int)State == 7 && !V355DNativeDepthUsable())
                return false;
            #pragma warning restore 0618

            // Strict mode accepts depth events or Depth10 rows as evidence but ignores the DOM
            // bias score.
            if (V130StrictDepthValidation)
                return unifiedContext.DOMBidVol > 0
                    || unifiedContext.DOMAskVol > 0
                    || unifiedContext.V113DepthEventCount > 0
                    || unifiedContext.V101Depth10Rows > 0
                    || unifiedContext.V97DomQualified;

            // Lenient mode counts only a positive DOM bias score, so a negative bias alone does
            // not count as a feed.
            return unifiedContext.DOMBidVol > 0
                || unifiedContext.DOMAskVol > 0
                || unifiedContext.V97DomQualified
                || unifiedContext.V106DomBiasScore > 0;
        }

        /// <summary>
        /// When the feature is off, returns the stored DeltaLadderScore unchanged. Otherwise it
        /// tries three sources in turn and moves to the next only while the result is still zero.
        /// </summary>
        private double V129GetRealDeltaLadderScore()
        {
            if (unifiedContext == null)
                return 0;

            if (!V129UseRealDeltaLadderScore)
                return unifiedContext.DeltaLadderScore;

            double realDelta = 0;

            if (Math.Abs(unifiedContext.V91DeltaLadderStrength) > 0)
                realDelta = unifiedContext.V91DeltaLadderStrength;

            // Level difference is scaled by V410BtMinLots. For example, with strength 0, 3 buy
            // levels, 1 sell level and V410BtMinLots 5, the result is 10. Equal level counts give
            // 0, which falls through to the volume step.
            if (Math.Abs(realDelta) <= 0 && (unifiedContext.DeltaLadderBuyLevels > 0 || unifiedContext.DeltaLadderSellLevels > 0))
                realDelta = (unifiedContext.DeltaLadderBuyLevels - unifiedContext.DeltaLadderSellLevels) * V410BtMinLots;

            if (Math.Abs(realDelta) <= 0 && (unifiedContext.DeltaLadderBuyVolume > 0 || unifiedContext.DeltaLadderSellVolume > 0))
                realDelta = (unifiedContext.DeltaLadderBuyVolume - unifiedContext.DeltaLadderSellVolume) * V354PersistenceWeight;

            // The sign is dropped, so a selling ladder scores the same as a buying one before it
            // goes through V128Clamp100.
            return V128Clamp100(Math.Abs(realDelta));
        }

        /// <summary>
        /// Tags are compared exactly and are case-sensitive, and an unknown tag is never active. An
        /// event counts as active from any nonzero evidence, independent of quality.
        /// </summary>
        private bool V129IsEventActive(string tag)
        {
            if (unifiedContext == null)
                return false;

            if (tag == "A")
                return unifiedContext.V117BigTradeTag != "NONE" && unifiedContext.V117BigTradeScore > 0;

            if (tag == "ABS")
                return unifiedContext.V114AKAbsorptionSide != "NONE" || unifiedContext.V114AKAbsorptionScore > 0 || unifiedContext.AbsorptionScore > 0;

            if (tag == "IMB")
                return unifiedContext.V114ImbalanceClusterScore > 0 || unifiedContext.V114ImbalanceClusterLevels > 0;

            if (tag == "DLAD")
                return V129GetRealDeltaLadderScore() > 0 || unifiedContext.DeltaLadderBuyLevels > 0 || unifiedContext.DeltaLadderSellLevels > 0;

            if (tag == "TR")
                return Math.Abs(unifiedContext.V80TapeReconScore) > 0 || unifiedContext.V80TapeReconTag != "NONE";

            if (tag == "DOM")
                return V129HasDepthFeed();

            return false;
        }

        /// <summary>
        /// Each active event gets V128WeightedQuality of its base score, the bar delta magnitude as
        /// confirm, and a type-specific bonus argument. An inactive event is forced to 0.
        /// </summary>
        private void UpdateV128EventQualityEngine()
        {
            if (!V128EnableEventQualityEngine || unifiedContext == null)
                return;

            double confirm = Math.Abs(unifiedContext.BarDelta);

            // V129 fix: DLAD must use APT/real derived DLAD score, not imbalance side count.
            unifiedContext.DeltaLadderScore = V129GetRealDeltaLadderScore();

            // DeltaLadderScore was overwritten just above, before these checks, because the DLAD
            // quality below reads that field and should use the real ladder score.
            bool aActive = V129IsEventActive("A");
            bool absActive = V129IsEventActive("ABS");
            bool imbActive = V129IsEventActive("IMB");
            bool dladActive = V129IsEventActive("DLAD");
            bool trActive = V129IsEventActive("TR");
            bool domActive = V129IsEventActive("DOM");

            // Mega A trades pass a bonus argument of 12.
            unifiedContext.V128BigTradeQuality = aActive ? V128WeightedQuality(unifiedContext.V117BigTradeScore, confirm, unifiedContext.V117IsMegaA ? 12 : 0) : 0.0;
            // A_RAW tags lose 15 points, floored at 0, so 40 becomes 25 and 10 becomes 0.
            if (aActive && (unifiedContext.V117BigTradeTag == "A_RAW" || unifiedContext.V117BigTradeTag == "NONE"))
                unifiedContext.V128BigTradeQuality = Math.Max(0, unifiedContext.V128BigTradeQuality - 15);

            // The bonus argument is +10 when an absorption side is known and -10 when it is not,
            // for example when only the raw AbsorptionScore made it active.
            unifiedContext.V128AbsQuality = absActive ? V128WeightedQuality(unifiedContext.V114AKAbsorptionScore, confirm, unifiedContext.V114AKAbsorptionSide != "NONE" ? 10 : -10) : 0.0;

            // Imbalance clusters reaching V116ImbEliteMinLevels get +8, and thinner ones get -10.
            unifiedContext.V128ImbQuality = imbActive ? V128WeightedQuality(unifiedContext.V114ImbalanceClusterScore, confirm, unifiedContext.V114ImbalanceClusterLevels >= V116ImbEliteMinLevels ? 8 : -10) : 0.0;
            unifiedContext.V128DladQuality = dladActive ? V128WeightedQuality(unifiedContext.DeltaLadderScore, confirm, 0) : 0.0;
            unifiedContext.V128TrQuality = trActive ? V128WeightedQuality(Math.Abs(unifiedContext.V80TapeReconScore), confirm, 0) : 0.0;
            unifiedContext.V128DomQuality = domActive ? V128WeightedQuality(Math.Abs(unifiedContext.V106DomBiasScore), confirm, unifiedContext.V106DomBias != "NONE" ? 5 : -5) : 0.0;

            // Both branches leave DOM quality at zero unless domActive, so DOM never carries
            // quality without a detected depth feed.
            if ((!V129DisableDomQualityWhenNoDepth && !V130HideDomWhenNoDepth) || domActive)
                unifiedContext.V128DomQuality = domActive ? unifiedContext.V128DomQuality : 0.0;
            else
                unifiedContext.V128DomQuality = 0.0;

            // Comparison is strict, so ties keep the earlier tag in the order A, ABS, IMB, DLAD,
            // TR, DOM. With A=60, ABS=60 and IMB=55, the winner is A. When nothing reaches
            // V129MinActiveEventQuality, the result is 0 and "NONE".
            double bestQ = 0;
            string bestTag = "NONE";

            if ((!V129BestQualityRequiresActiveEvent || aActive) && unifiedContext.V128BigTradeQuality > bestQ && unifiedContext.V128BigTradeQuality >= V129MinActiveEventQuality) { bestQ = unifiedContext.V128BigTradeQuality; bestTag = "A"; }
            if ((!V129BestQualityRequiresActiveEvent || absActive) && unifiedContext.V128AbsQuality > bestQ && unifiedContext.V128AbsQuality >= V129MinActiveEventQuality) { bestQ = unifiedContext.V128AbsQuality; bestTag = "ABS"; }
            if ((!V129BestQualityRequiresActiveEvent || imbActive) && unifiedContext.V128ImbQuality > bestQ && unifiedContext.V128ImbQuality >= V129MinActiveEventQuality) { bestQ = unifiedContext.V128ImbQuality; bestTag = "IMB"; }
            if ((!V129BestQualityRequiresActiveEvent || dladActive) && unifiedContext.V128DladQuality > bestQ && unifiedContext.V128DladQuality >= V129MinActiveEventQuality) { bestQ = unifiedContext.V128DladQuality; bestTag = "DLAD"; }
            if ((!V129BestQualityRequiresActiveEvent || trActive) && unifiedContext.V128TrQuality > bestQ && unifiedContext.V128TrQuality >= V129MinActiveEventQuality) { bestQ = unifiedContext.V128TrQuality; bestTag = "TR"; }
            if ((!V129BestQualityRequiresActiveEvent || domActive) && unifiedContext.V128DomQuality > bestQ && unifiedContext.V128DomQuality >= V129MinActiveEventQuality) { bestQ = unifiedContext.V128DomQuality; bestTag = "DOM"; }

            unifiedContext.V128BestEventQuality = bestQ;
            unifiedContext.V128BestEventQualityTag = bestTag;
            // Values are rounded to whole numbers with Math.Round's default to-even rule, for
            // example "A=62|ABS=0|IMB=41|DLAD=0|TR=0|DOM=0".
            unifiedContext.V128QualitySummary =
                "A=" + Math.Round(unifiedContext.V128BigTradeQuality, 0)
                + "|ABS=" + Math.Round(unifiedContext.V128AbsQuality, 0)
                + "|IMB=" + Math.Round(unifiedContext.V128ImbQuality, 0)
                + "|DLAD=" + Math.Round(unifiedContext.V128DladQuality, 0)
                + "|TR=" + Math.Round(unifiedContext.V128TrQuality, 0)
                + "|DOM=" + Math.Round(unifiedContext.V128DomQuality, 0);
        }

        /// <summary>
        /// Passes everything unless both the engine and renderer-quality flags are on. Unlike the
        /// V130 filter, there are no per-type Hide flags, "EDGE A" is not matched, and DOM has no
        /// depth check.
        /// </summary>
        private bool V128QualityAllowsRender(string label)
        {
            if (!V128EnableEventQualityEngine || !V128UseQualityInRenderer || unifiedContext == null)
                return true;

            string l = (label ?? "").ToUpperInvariant();

            if (!l.StartsWith("ABS") && (l.StartsWith("A") || l.Contains("MEGA")))
                return unifiedContext.V128BigTradeQuality >= V128BigTradeQualityMin;
            if (l.StartsWith("ABS"))
                return unifiedContext.V128AbsQuality >= V128AbsQualityMin;
            if (l.StartsWith("IMB"))
                return unifiedContext.V128ImbQuality >= V128ImbQualityMin;
            if (l.StartsWith("DLAD"))
                return unifiedContext.V128DladQuality >= V128DladQualityMin;
            if (l.StartsWith("TR"))
                return unifiedContext.V128TrQuality >= V128TrQualityMin;
            if (l.StartsWith("DOM"))
                return unifiedContext.V128DomQuality >= V128DomQualityMin;

            return true;
        }

        /// <summary>
        /// Needs both a big-trade score at or above V117SmartBigTradeMinScore and a real tag.
        /// </summary>
        private bool V123HasImportantA()
        {
            return unifiedContext != null
                && unifiedContext.V117BigTradeScore >= V117SmartBigTradeMinScore
                && unifiedContext.V117BigTradeTag != "NONE";
        }

        /// <summary>
        /// The distance allowance never drops below 4 ticks, so a V117EdgeMaxDistanceTicks setting
        /// of 2 still accepts edges 4 ticks away.
        /// </summary>
        private bool V123NearImportantEdge()
        {
            return unifiedContext != null
                && unifiedContext.EdgeTag != "NO_EDGE"
                && unifiedContext.EdgeDistanceTicks <= Math.Max(4, V117EdgeMaxDistanceTicks);
        }

        /// <summary>
        /// Two routes qualify. The AK score also needs enough bar delta, while the raw
        /// AbsorptionScore path has no delta requirement.
        /// </summary>
        private bool V123HasImportantAbs()
        {
            if (unifiedContext == null)
                return false;

            if (unifiedContext.V114AKAbsorptionScore >= V123ABSLabelMinScore
                && Math.Abs(unifiedContext.BarDelta) >= V123ABSLabelMinAbsDelta)
                return true;

            return unifiedContext.AbsorptionScore >= V123ABSLabelMinScore;
        }

        /// <summary>
        /// With V123CleanTradingLayout off, every label passes and even the V130 and V128 filters
        /// are skipped. Otherwise the order is the V130 display filter, then the V128 render
        /// filter, then the per-type rules below.
        /// </summary>
        private bool V123ShouldDrawEventText(string label, double value)
        {
            if (!V123CleanTradingLayout)
                return true;

            string l = (label ?? "").ToUpperInvariant();
            // Either this label value or the bar delta magnitude can satisfy an impulse minimum
            // below.
            double mag = Math.Abs(value);

            // V130 hard quality display filter:
            // hide weak DLAD/IMB/TR/ABS/DOM/A events instead of showing junk stacking.
            if (!V130AllowsEventDisplay(l))
                return false;

            // ICT_FBZONE_AK_V48_QUALITY_RENDER_KILL_FIX_FINAL
            // Hard QA gate: a visible event must pass both legacy V123 visibility
            // and V128 renderer quality when the V128 quality engine is enabled.
            if (!V129QualityQaFix || !V129DoNotFilterTopRendererByQuality)
            {
                // The V128 gate is skipped only when both V129QualityQaFix and
                // V129DoNotFilterTopRendererByQuality are true.
                if (!V128QualityAllowsRender(l))
                    return false;
            }

            if (l.StartsWith("TR"))
            {
                if (!V123ShowOnlyImportantTR)
                    return true;

                // Context is checked only when V123TRRequireEdgeOrA is set. Without that flag, a
                // TR label needs only impulse or score.
                bool contextAllowsTR = (V123NearImportantEdge() || V123HasImportantA());
                bool qualityAllowsTR = unifiedContext != null && (unifiedContext.V114MasterPrepScore >= V123TRMinScore || unifiedContext.AdvancedEventScore >= V123TRMinScore);
                bool impulseAllowsTR = mag >= V123TRMinAbsDelta || (unifiedContext != null && Math.Abs(unifiedContext.BarDelta) >= V123TRMinAbsDelta);

                if (V123TRRequireEdgeOrA && !contextAllowsTR)
                    return false;

                // Either a large enough impulse or a high prep or advanced score passes, so a
                // weak-delta TR can still show on a strong score.
                return impulseAllowsTR || qualityAllowsTR;
            }

            if (l.StartsWith("DLAD"))
            {
                if (!V123ShowOnlyStrongDLAD)
                    return true;

                // DLAD needs an impulse in every case. The context test passes by default unless
                // V123DLADRequireEdgeOrImpulse is set.
                bool impulseAllowsDLAD = mag >= V123DLADMinAbsDelta || (unifiedContext != null && Math.Abs(unifiedContext.BarDelta) >= V123DLADMinAbsDelta);
                bool contextAllowsDLAD = !V123DLADRequireEdgeOrImpulse || V123NearImportantEdge() || V123HasImportantA();

                return impulseAllowsDLAD && contextAllowsDLAD;
            }

            if (l.StartsWith("DOM"))
            {
                if (!V123ShowOnlyImportantDOM)
                    return true;

                bool impulseAllowsDOM = mag >= V123DOMMinAbsDelta || (unifiedContext != null && Math.Abs(unifiedContext.BarDelta) >= V123DOMMinAbsDelta);
                // DOM context also accepts an important absorption, which TR and DLAD do not.
                bool contextAllowsDOM = !V123DOMRequireEdgeOrAOrAbs || V123NearImportantEdge() || V123HasImportantA() || V123HasImportantAbs();

                return impulseAllowsDOM && contextAllowsDOM;
            }

            if (l.StartsWith("ABS"))
            {
                if (!V123ShowOnlyEliteABSLabel)
                    return true;

                return V123HasImportantAbs();
            }

            // FUS is hidden if either V126KeepFUS or V123ShowFUS is off. With no context it is
            // shown without any score check.
            if (l.StartsWith("FUS"))
            {
                if (!V126KeepFUS)
                    return false;

                if (!V123ShowFUS)
                    return false;

                if (unifiedContext == null)
                    return true;

                return unifiedContext.V114MasterPrepScore >= V123FUSMinScore
                    || unifiedContext.AdvancedEventScore >= V123FUSMinScore
                    || V123NearImportantEdge();
            }

            // Labels with prefixes not handled here always pass this layer.
            return true;
        }

        /// <summary>
        /// Downstream readers compare the side strings "BUY_ABS", "BUY_IMB" and "NONE" exactly, so
        /// changing these strings silently disables ABS and IMB rendering and quality bonuses.
        /// </summary>
        private void BridgeCanonicalOrderFlowToLegacyContext()
        {
            // V114 commercial unification:
            // V77-V95 may still contain AK footprint/zone details, but the live
            // renderer reads the unified legacy/V95 context. Promote the best
            // canonical order-flow state into that context instead of leaving
            // render dependent on one hard-coded smart label.

            if (unifiedContext == null)
                return;

            // The zone side takes precedence over the bar absorption side. With a zone side of 0,
            // AbsorptionSide -1 and scores 70 and 85, the result is SELL_ABS with a score of 85.
            int canonicalSide = unifiedContext.AbsorptionZoneSide != 0 ? unifiedContext.AbsorptionZoneSide : unifiedContext.AbsorptionSide;
            double canonicalAbs = Math.Max(unifiedContext.AbsorptionScore, unifiedContext.V77AbsorptionQuality);

            unifiedContext.V114AKAbsorptionScore = Math.Max(0, Math.Min(100, canonicalAbs));
            unifiedContext.V114AKAbsorptionSide = canonicalSide > 0 ? "BUY_ABS" : canonicalSide < 0 ? "SELL_ABS" : "NONE";
            unifiedContext.V114AKAbsorptionTag = canonicalSide == 0 ? "NO_AK_ABS" : "AK_ABS_CANONICAL";

            int canonicalImbSide = unifiedContext.V79StackedImbalanceSide != 0 ? unifiedContext.V79StackedImbalanceSide : unifiedContext.DeltaLadderSide;
            // Levels take the largest of stacked imbalance and either ladder side, so a one-sided
            // ladder still counts its levels.
            int canonicalLevels = Math.Max(unifiedContext.V79StackedImbalanceLevels, Math.Max(unifiedContext.DeltaLadderBuyLevels, unifiedContext.DeltaLadderSellLevels));
            double canonicalImb = Math.Max(unifiedContext.V80FootprintScore, Math.Max(unifiedContext.V90FootprintStrength, unifiedContext.V91DeltaLadderStrength));

            // Scores are clamped to 0..100, while the side is taken only from the sign of the side
            // value.
            unifiedContext.V114ImbalanceClusterScore = Math.Max(0, Math.Min(100, canonicalImb));
            unifiedContext.V114ImbalanceClusterSide = canonicalImbSide > 0 ? "BUY_IMB" : canonicalImbSide < 0 ? "SELL_IMB" : "NONE";
            unifiedContext.V114ImbalanceClusterLevels = canonicalLevels;
            unifiedContext.V114ImbalanceClusterTag = canonicalImbSide == 0 ? "NO_IMB_CLUSTER" : "AK_IMB_CANONICAL";
        }

        /// <summary>
        /// The call order matters. The order-flow and big-trade bridges fill the V114 and A fields
        /// that UpdateV128EventQualityEngine reads, and DrawV131CentralRenderer reads the quality
        /// values, so moving any of these earlier shows stale or missing labels.
        /// </summary>
        private void UpdateV114AKMaxCore()
        {
            // ICT_FBZONE_AK_V54AK_SMART_STATUS_CLEAN_FIX_FINAL
            // V114 orchestration layer:
            // runs after V95 context selection, candle-contains context, delta efficiency,
            // AK absorption, AK footprint, and half-off tracking have all been resolved.
            // It improves context scoring, event quality, the central event labels and final bias resolution.

            if (!V114EnableAKMaxCore || unifiedContext == null)
                return;

            UpdateV114CandlePocProxy();
            UpdateV114StructureLite();
            UpdateV114DeltaEfficiency();
            BridgeCanonicalOrderFlowToLegacyContext();
            UpdateV114ContextClusterUpgrade();
            BridgeCanonicalBigTradeToUnifiedContext();
            UpdateV128EventQualityEngine();
            DrawV131CentralRenderer();
            UpdateV114MasterPrepScore();
        }

        /// <summary>
        /// The whole body runs under v355dDepthSync, and the early returns release it, so the depth
        /// counters and past DOM dictionaries are read under the same lock as other users of that
        /// object.
        /// </summary>
        private void UpdateV113ModuleFusionCoreContext()
        {
            lock (v355dDepthSync)
            {
            if (!V113EnableModuleFusionCore || unifiedContext == null)
                return;

            // A frozen prior-bar context leaves every depth field from the previous update
            // untouched.
            if (V355DIsFrozenPriorBarContextUnsafe())
                return;

            // V355D hard safety:
            // stale DOM memory must not seed FUSION CORE / NFP DOM / APT DLAD /
            // Advanced TR context while depth is not ready.
            #pragma warning disable 0618
            if ((int)State == 7 && !v355dDepthReady)
            {
                // Clears the depth context, recording the integrity status, and returns, so no
                // counters or past DOM levels are copied while depth is not ready.
                V355DClearUnifiedDepthContextUnsafe(v355dDepthIntegrityStatus);
                return;
            }
            #pragma warning restore 0618

            // Trimming before ranking keeps expired records from winning the best bid or ask.
            TrimV113PastDomMemory();

            V113PastDomRecord bestBid = null;
            V113PastDomRecord bestAsk = null;
            double bestBidQ = 0;
            double bestAskQ = 0;

            foreach (V113PastDomRecord rec in v113PastBidDom.Values)
            {
                // Each bonus is capped at V410BtMinLots, and the divisor is floored at 1. For
                // example, with a cap of 10, monster volume 500, MaxVolume 250, 2 reloads and
                // BestQuality 30, the score is 30+5+8=43. Scores of 0 or less never win, and ties
                // keep the first record enumerated.
                double q = rec.BestQuality + Math.Min(V410BtMinLots, rec.MaxVolume / Math.Max(1.0, (double)V106MonsterVolume) * V410BtMinLots) + Math.Min(V410BtMinLots, rec.ReloadCount * 4.0);
                if (q > bestBidQ) { bestBidQ = q; bestBid = rec; }
            }

            foreach (V113PastDomRecord rec in v113PastAskDom.Values)
            {
                double q = rec.BestQuality + Math.Min(V410BtMinLots, rec.MaxVolume / Math.Max(1.0, (double)V106MonsterVolume) * V410BtMinLots) + Math.Min(V410BtMinLots, rec.ReloadCount * 4.0);
                if (q > bestAskQ) { bestAskQ = q; bestAsk = rec; }
            }

            unifiedContext.V113DepthEventCount = v113DepthEventCount;
            unifiedContext.V113DepthBidEvents = v113DepthBidEvents;
            unifiedContext.V113DepthAskEvents = v113DepthAskEvents;
            unifiedContext.V113DepthAddEvents = v113DepthAddEvents;
            unifiedContext.V113DepthUpdateEvents = v113DepthUpdateEvents;
            unifiedContext.V113DepthRemoveEvents = v113DepthRemoveEvents;

            unifiedContext.V113PastBidDomCount = v113PastBidDom.Count;
            unifiedContext.V113PastAskDomCount = v113PastAskDom.Count;
            unifiedContext.V113BestPastBidQuality = bestBidQ;
            unifiedContext.V113BestPastAskQuality = bestAskQ;
            // Price 0 means no past record qualified on that side.
            unifiedContext.V113BestPastBidPrice = bestBid == null ? 0 : bestBid.Price;
            unifiedContext.V113BestPastAskPrice = bestAsk == null ? 0 : bestAsk.Price;

            unifiedContext.V113TapeAtBidCount = v113TapeAtBidCount;
            unifiedContext.V113TapeAtAskCount = v113TapeAtAskCount;
            unifiedContext.V113TapeAtBidVolume = v113TapeAtBidVolume;
            unifiedContext.V113TapeAtAskVolume = v113TapeAtAskVolume;

            // Any depth events with one side at zero report ONE_SIDE_DEPTH, so a DEPTH_OK status
            // needs both bid and ask events.
            if (v113DepthEventCount <= 0)
                unifiedContext.V113CoreStatus = "NO_DEPTH_FEED";
            else if (v113DepthBidEvents <= 0 || v113DepthAskEvents <= 0)
                unifiedContext.V113CoreStatus = "ONE_SIDE_DEPTH";
            else
                unifiedContext.V113CoreStatus = "DEPTH_OK";
            }
        }

        #region V53 DOM STICKINESS ARCHIVE DIAGNOSTIC

        /// <summary>
        /// Always returns a new record. A null level yields a default-filled record instead of
        /// null, so callers need no null check. The V106 classification fields map to the raw
        /// record's Quality, flags and LevelClass.
        /// </summary>
        private V53PassiveLevelRaw V53CopyPassiveLevel(PassiveBookLevel x)
        {
            V53PassiveLevelRaw r = new V53PassiveLevelRaw();
            if (x == null) return r;
            r.Key = x.Key;
            r.Price = x.Price;
            r.Volume = x.Volume;
            r.AddedVolume = x.AddedVolume;
            r.RemovedVolume = x.RemovedVolume;
            r.MaxVolume = x.MaxVolume;
            r.RefreshCount = x.RefreshCount;
            r.FirstSeenTime = x.FirstSeenTime;
            r.Quality = x.V106Quality;
            r.IsSticky = x.V106IsSticky;
            r.IsReload = x.V106IsReload;
            r.IsSpoofRisk = x.V106IsSpoofRisk;
            r.IsEdgeWall = x.V106IsEdgeWall;
            r.LevelClass = x.V106LastClass;
            return r;
        }

        #endregion
    }
}
