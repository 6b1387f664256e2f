/*
 * Holds strict entry-lane filters for the indicator. It pairs tuning properties kept out of the
 * property grid with pass/fail predicates that combine research feature scores with bar shape and
 * nearness to an edge. Each predicate takes a BarOfSnapshot and a V238ResearchFeatureSnapshot plus
 * a signed side (positive long, negative short), and many use the side as a multiplier in price
 * and delta math. Most return false, or the permissive answer, on null input or a zero side.
 * V325AllowCompactEpisode keeps state in two dictionaries between calls, so each call for a
 * candidate counts as an attempt. V332NearActionableEdge first asks unifiedContext and then falls
 * back to the feature snapshot of that bar.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V316 / V318 / V318C / V319 / V320 / V321 internal settings
        /// <summary>
        /// Browsable(false) keeps these public auto-properties out of property grids; unless
        /// assigned elsewhere they start at the type default (false or 0).
        /// </summary>
        [Browsable(false)] public bool V316RenderG7ExhaustionFade { get; set; }
        [Browsable(false)] public bool V316EnableG5RelaxedLifecycleLedger { get; set; }
        [Browsable(false)] public double V316PassiveDefenseAbsMinScore { get; set; }
        [Browsable(false)] public double V316PassiveDefenseImbMinScore { get; set; }
        [Browsable(false)] public double V316ExhaustionFadeTapeSeqMinScore { get; set; }
        [Browsable(false)] public double V316ExhaustionFadeAggFailMinScore { get; set; }

        [Browsable(false)] public bool V318EnableTradingBoxBuilder { get; set; }
        [Browsable(false)] public bool V318RenderTradingBoxChartMarkers { get; set; }
        [Browsable(false)] public bool V318ShowOnlyConfirmedBoxSideOnChart { get; set; }
        [Browsable(false)] public double V318CoxMinDirectionalScore { get; set; }
        [Browsable(false)] public bool V318EnableBoxAAfterHoursVwapU1Short { get; set; }
        [Browsable(false)] public bool V318EnableBoxBNyLateHvnShort { get; set; }
        [Browsable(false)] public bool V318EnableBoxCAsiaPocValLong { get; set; }
        [Browsable(false)] public bool V318EnableBoxDNyMidVwapL1PocShort { get; set; }
        [Browsable(false)] public bool V318EnableBoxELondonHvnLong { get; set; }
        [Browsable(false)] public double V318CoxAExtFailMinScore { get; set; }
        /// <summary>
        /// Read by V329HasDpThreshold, which floors it at 1 tick, so 0 or a negative value still
        /// demands a one-tick delta-POC shift.
        /// </summary>
        [Browsable(false)] public double V318CoxADpMinShiftTicks { get; set; }

        [Browsable(false)] public bool V318CShowBoxAOnChart { get; set; }
        [Browsable(false)] public bool V318CShowBoxBOnChart { get; set; }
        [Browsable(false)] public bool V318CShowBoxCOnChart { get; set; }
        [Browsable(false)] public bool V318CShowBoxDVwapL1OnChart { get; set; }
        [Browsable(false)] public bool V318CShowBoxDPocOnChart { get; set; }
        [Browsable(false)] public bool V318CShowBoxEOnChart { get; set; }
        [Browsable(false)] public bool V318CRenderRiskLines { get; set; }
        [Browsable(false)] public bool V318CEnableSmartEpisodeDedup { get; set; }
        [Browsable(false)] public int V318CSameBoxSimilarPriceTicks { get; set; }
        [Browsable(false)] public int V318CSameBoxWindowBars { get; set; }
        [Browsable(false)] public double V318CAllowReplacementIfScoreBetterBy { get; set; }
        /// <summary>
        /// Used by V318CInvalidationPrice; a negative buffer is clamped to 0 there.
        /// </summary>
        [Browsable(false)] public int V318CInvalidationBufferTicks { get; set; }
        /// <summary>
        /// Cap on stop distance in ticks used by V318CInvalidationPrice; 0 or less turns the cap
        /// off.
        /// </summary>
        [Browsable(false)] public int V318CMaxResearchRiskTicks { get; set; }

        [Browsable(false)] public bool V319EnableTier1ExpandedChartEntries { get; set; }
        [Browsable(false)] public bool V319ShowNyLateHvnEdgeTouch { get; set; }
        [Browsable(false)] public bool V319ShowNyOpenVahShort { get; set; }
        [Browsable(false)] public bool V319ShowLondonLvnShort { get; set; }
        [Browsable(false)] public bool V319ShowAsiaDailyValLong { get; set; }
        [Browsable(false)] public bool V319ShowNyMidFailedBreak { get; set; }
        [Browsable(false)] public bool V319UseHtfSoftVeto { get; set; }
        [Browsable(false)] public int V319MaxEntryEdgeDistanceTicks { get; set; }
        [Browsable(false)] public double V319StrongOppositeAbsVetoScore { get; set; }

        [Browsable(false)] public bool V320ShowAsiaAfterHoursVahShort { get; set; }
        [Browsable(false)] public bool V320ShowLondonPocShort { get; set; }
        [Browsable(false)] public bool V320ShowNyOpenVwapL1SweepLongResearch { get; set; }
        [Browsable(false)] public bool V320RequireEdgeTouchForAsiaAfterHoursVah { get; set; }

        [Browsable(false)] public bool V321ShowAsiaAfterHoursVahTouchShort { get; set; }
        [Browsable(false)] public bool V321ShowAsiaAfterHoursVahSweepShort { get; set; }
        [Browsable(false)] public bool V321ShowAsiaAfterHoursVahFailureShort { get; set; }
        [Browsable(false)] public bool V321ShowLondonValTwoSided { get; set; }
        [Browsable(false)] public bool V321ShowMidasNyOpenLong { get; set; }
        [Browsable(false)] public bool V321ShowLondonVwapU1Short { get; set; }
        [Browsable(false)] public bool V321RequireReclaimForSweepShort { get; set; }
        [Browsable(false)] public bool V321RequireSecondaryTriggerForDPrj { get; set; }
        [Browsable(false)] public bool V321RawEdgeTouchRequiresStrongFlow { get; set; }
        #endregion

        #region V318C risk geometry
        /// <summary>
        /// Stop price for a research entry: just past the bar's extreme plus the buffer, then
        /// pulled in to the risk cap measured from the close. Returns NaN on a null snapshot, a
        /// zero side or a non-positive TickSize. Example, long with TickSize 0.25, Low 100, Close
        /// 103 and buffer 2: the stop is 99.5, which is 14 ticks of risk. With a cap of 10 the stop
        /// becomes 103 - 10 × 0.25 = 100.5.
        /// </summary>
        private double V318CInvalidationPrice(BarOfSnapshot snap, int side)
        {
            if (snap == null || side == 0 || TickSize <= 0) return double.NaN;
            double buffer = Math.Max(0, V318CInvalidationBufferTicks) * TickSize;
            // A long stop goes under the bar's low and a short stop over its high.
            double stop = side > 0 ? snap.Low - buffer : snap.High + buffer;
            double riskTicks = Math.Abs(snap.Close - stop) / TickSize;
            // When the cap applies, the stop is set from the close and not from the extreme, so
            // the capped risk is exactly V318CMaxResearchRiskTicks ticks.
            if (V318CMaxResearchRiskTicks > 0 && riskTicks > V318CMaxResearchRiskTicks)
                stop = snap.Close - side * V318CMaxResearchRiskTicks * TickSize;
            return stop;
        }
        #endregion

        #region V319 / V329 text, session and flow helpers
        /// <summary>
        /// Case-insensitive substring test: both sides are upper-cased invariantly and compared
        /// ordinally. Null or empty text gives false, and null or empty needles are skipped.
        /// Example: "ny_late_hvn" matches the needle "Late".
        /// </summary>
        private bool V319ContainsAny(string text, params string[] needles)
        {
            if (string.IsNullOrEmpty(text) || needles == null) return false;
            string up = text.ToUpperInvariant();
            foreach (string n in needles)
                if (!string.IsNullOrEmpty(n) && up.IndexOf(n.ToUpperInvariant(), StringComparison.Ordinal) >= 0)
                    return true;
            return false;
        }

        private bool V319SessionIsAsia(string session)
        {
            return V319ContainsAny(session, "ASIA");
        }

        /// <summary>
        /// Plain substring match, so any tag that contains "PW" or "WEEK" anywhere counts as
        /// weekly.
        /// </summary>
        private bool V329IsWeeklyTag(string edgeTag)
        {
            return V319ContainsAny(edgeTag, "WEEK", "W VWAP", "W_VWAP", "WVWAP", "PW");
        }

        /// <summary>
        /// A null or empty family is treated as NO_EDGE and so gives false. OTHER_EDGE or OTHER
        /// gives true, and NO_EDGE or NONE gives false. Any other family counts as other exactly
        /// when V345PrimeEdge refuses it at distance 0.0 with limit 1.0.
        /// </summary>
        private bool V329IsOtherEdge(string edgeFamily, string edgeTag)
        {
            string fam = string.IsNullOrEmpty(edgeFamily) ? "NO_EDGE" : edgeFamily.ToUpperInvariant();
            if (fam == "OTHER_EDGE" || fam == "OTHER") return true;
            if (fam == "NO_EDGE" || fam == "NONE") return false;
            return !V345PrimeEdge(edgeFamily, edgeTag, 0.0, 1.0);
        }

        /// <summary>
        /// Permissive veto: true unless absorption on the opposite side is real (not a proxy) and
        /// scores at least maxScore. Null features or a zero side pass. Example, long with max 72:
        /// opposite absorption at 75 fails, but the same score flagged as a proxy passes.
        /// </summary>
        private bool V329NoStrongOppositeAbs(V238ResearchFeatureSnapshot f, int side, double maxScore)
        {
            if (f == null || side == 0) return true;
            return !(f.AbsorptionSide == -side && !f.AbsorptionIsProxy && f.AbsorptionScore >= maxScore);
        }

        /// <summary>
        /// Passes on a same-side rejection at minScore. It also passes on a same-side sweep at
        /// minScore, as long as the rejection side is not the opposite one.
        /// </summary>
        private bool V329HasRejection(V238ResearchFeatureSnapshot f, int side, double minScore)
        {
            if (f == null || side == 0) return false;
            return (f.RejectionSide == side && f.RejectionScore >= minScore)
                || (f.SweepSide == side && f.SweepScore >= minScore && f.RejectionSide != -side);
        }

        private bool V329HasDpThreshold(V238ResearchFeatureSnapshot f, int side)
        {
            if (f == null || side == 0) return false;
            // Needs both the delta-POC side to match and an absolute shift of at least max(1,
            // V318CoxADpMinShiftTicks) ticks; the sign of the shift itself is ignored.
            return f.DeltaPocSide == side && Math.Abs(f.DeltaPocShiftTicks) >= Math.Max(1.0, V318CoxADpMinShiftTicks);
        }

        private bool V329HasStrictExhaustion(V238ResearchFeatureSnapshot f, int side, double minScore)
        {
            if (f == null || side == 0) return false;
            // Either a classic exhaustion or a V294 extreme failure on the side at minScore is
            // enough.
            return (f.ExhaustionSide == side && f.ExhaustionScore >= minScore)
                || (f.V294ExtremeFailureSide == side && f.V294ExtremeFailureScore >= minScore);
        }
        #endregion

        #region V325 compact episode gate
        /// <summary>
        /// Last accepted bar index and close for each composite episode key. The two maps are
        /// written together, so they hold the same keys.
        /// </summary>
        private readonly Dictionary<string, int> v325EpisodeBar = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> v325EpisodePrice = new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>
        /// Lets through only the first signal of an episode. A call is refused when the last
        /// accepted signal for the same key, side and family is no more than episodeBars bars back
        /// and no more than episodeTicks ticks away. Refused calls do not update the record, so the
        /// window stays anchored on the accepted bar. Example with TickSize 0.25, 5 bars and 8
        /// ticks, accepted at bar 100 and close 5000: bar 103 at 5001.5 (3 bars, 6 ticks) is
        /// refused, and bar 106 is accepted and becomes the new anchor.
        /// </summary>
        private bool V325AllowCompactEpisode(BarOfSnapshot snap, string key, int side, string edgeFamily, int episodeBars, double episodeTicks)
        {
            if (snap == null || side == 0 || TickSize <= 0) return false;
            // A null key becomes "EP" and a null family becomes "NO_EDGE", so all null-key callers
            // share one bucket per side and family.
            string k = (key ?? "EP") + "|" + side + "|" + (edgeFamily ?? "NO_EDGE");
            int lastBar; double lastPrice;
            if (v325EpisodeBar.TryGetValue(k, out lastBar) && v325EpisodePrice.TryGetValue(k, out lastPrice))
            {
                // Both limits are floored (1 bar, 1 tick), so passing 0 still blocks a repeat on
                // the next bar at nearly the same price.
                if (snap.BarIndex - lastBar <= Math.Max(1, episodeBars) && Math.Abs(snap.Close - lastPrice) / TickSize <= Math.Max(1.0, episodeTicks))
                    return false;
            }
            v325EpisodeBar[k] = snap.BarIndex;
            v325EpisodePrice[k] = snap.Close;
            return true;
        }
        #endregion

        #region V330 / V334 commercial strict lanes
        /// <summary>
        /// Long-only lane that needs a delta-ladder tag from the setup family or the combined text.
        /// It also needs quality, an edge within 24 ticks or an aligned confluence cluster, a
        /// directional long body, and no real opposite absorption at 72 or more. Sessions are
        /// excluded only on an exact ordinal match with "AFTER_HOURS".
        /// </summary>
        private bool V330ProductionDlcLong(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, string combined, string session, string edgeFamily, string edgeTag)
        {
            if (snap == null || f == null) return false;
            if (string.Equals(session, "AFTER_HOURS", StringComparison.Ordinal)) return false;
            bool dlcTag = string.Equals(f.SetupFamily, "DELTA_LADDER_EDGE_CONTINUATION", StringComparison.Ordinal)
                || V319ContainsAny(combined, "DELTA_LADDER_EDGE_CONTINUATION", "DELTA_LADDER", "DLC");
            if (!dlcTag) return false;
            bool ladder = f.DeltaLadderSide > 0 && f.DeltaLadderScore >= V354ChallengeMinForce;
            // Quality is a setup score of 76 or more, or a chart-confirmed setup whose ladder is
            // long at V354ChallengeMinForce or more.
            bool quality = f.SetupScore >= 76.0 || (f.SetupChartConfirmed && ladder);
            bool edge = V332NearActionableEdge(snap, edgeFamily, edgeTag, 24.0) || f.ConfluenceClusterAligned;
            // Direction can come from the setup side or from a long ladder alone.
            return (f.SetupSide > 0 || ladder) && quality && edge && V345DirectionalBody(snap, 1) && V329NoStrongOppositeAbs(f, 1, 72.0);
        }

        /// <summary>
        /// Long-only diagonal-imbalance lane with no edge-distance test. It requires a long
        /// diagonal at 78 or more, or a long stacked imbalance of at least two levels, plus the
        /// setup-quality rule, a long body, and neither opposite pressure nor real opposite
        /// absorption at 72 or more.
        /// </summary>
        private bool V334StrictImrLong(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, string combined, string session, string edgeFamily, string edgeTag)
        {
            if (snap == null || f == null) return false;
            if (string.Equals(session, "AFTER_HOURS", StringComparison.Ordinal)) return false;
            bool imrTag = string.Equals(f.SetupFamily, "DIAGONAL_IMBALANCE_PULLBACK", StringComparison.Ordinal)
                || V319ContainsAny(combined, "DIAGONAL_IMBALANCE_PULLBACK", "DIAGONAL_IMBALANCE", "IMR");
            if (!imrTag) return false;
            bool diagonal = f.DiagonalSide > 0 && f.DiagonalScore >= 78.0;
            bool stacked = f.V294StackedImbalanceSide > 0 && f.V294StackedImbalanceLevels >= 2;
            bool quality = f.SetupScore >= 78.0 || (f.SetupChartConfirmed && (diagonal || stacked));
            return (f.SetupSide > 0 || diagonal) && quality && (diagonal || stacked) && V345DirectionalBody(snap, 1)
                && V345NoOppositePressure(f, 1) && V329NoStrongOppositeAbs(f, 1, 72.0);
        }

        /// <summary>
        /// Takes the side chosen by V330ProductionDbcLvnSide and returns 0 if that side meets
        /// opposite pressure or real opposite absorption at 65 or more.
        /// </summary>
        private int V334StrictDbcLvnSide(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, string combined, string session, string edgeFamily, string edgeTag)
        {
            int side = V330ProductionDbcLvnSide(snap, f, combined, session, edgeFamily, edgeTag);
            if (side == 0) return 0;
            if (!V345NoOppositePressure(f, side) || !V329NoStrongOppositeAbs(f, side, 65.0)) return 0;
            return side;
        }

        private bool V334StrictCvdShort(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, string combined, string session, string edgeFamily, string edgeTag)
        {
            if (!V330ProductionCvdShort(snap, f, combined, session, edgeFamily, edgeTag)) return false;
            // On top of the production CVD short, this also demands a bearish CVD divergence and
            // applies the opposite-pressure and absorption-65 vetoes for the short side.
            return f.CvdDivergenceSide < 0 && V345NoOppositePressure(f, -1) && V329NoStrongOppositeAbs(f, -1, 65.0);
        }

        /// <summary>
        /// The out values are set before any early return, so callers always get "NONE" and false
        /// on a null snapshot or a zero side. Only the first event in the order REJ, SWP, ABS, CVD,
        /// EXT, AGF is reported. Absorption needs 60 and the others 55, and the absorption test
        /// here does not check the proxy flag. Null features leave only the 14-tick edge test.
        /// </summary>
        private bool V334DtfAssistConfirmed(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side, string edgeFamily, string edgeTag, out bool nearEdge, out bool strongEvent, out string assistReason)
        {
            nearEdge = false;
            strongEvent = false;
            assistReason = "NONE";
            if (snap == null || side == 0) return false;
            nearEdge = V332NearActionableEdge(snap, edgeFamily, edgeTag, 14.0);
            if (f != null)
            {
                if (f.RejectionSide == side && f.RejectionScore >= 55.0) { strongEvent = true; assistReason = "REJ"; }
                else if (f.SweepSide == side && f.SweepScore >= 55.0) { strongEvent = true; assistReason = "SWP"; }
                else if (f.AbsorptionSide == side && f.AbsorptionScore >= 60.0) { strongEvent = true; assistReason = "ABS"; }
                else if (f.CvdDivergenceSide == side && f.CvdDivergenceScore >= 55.0) { strongEvent = true; assistReason = "CVD"; }
                else if (f.V294ExtremeFailureSide == side && f.V294ExtremeFailureScore >= 55.0) { strongEvent = true; assistReason = "EXT"; }
                else if (f.AggressionFailureSide == side && f.AggressionFailureScore >= 55.0) { strongEvent = true; assistReason = "AGF"; }
            }
            // A strong event passes with or without an edge, and the reason is prefixed with
            // "EDGE_" when near, for example "EDGE_REJ".
            if (strongEvent) { assistReason = (nearEdge ? "EDGE_" : "") + assistReason; return true; }
            // An edge alone also passes, with the reason "EDGE".
            if (nearEdge) { assistReason = "EDGE"; return true; }
            return false;
        }
        #endregion

        #region V332 snapshot / edge helpers
        /// <summary>
        /// Thin alias of V194TrySnapshot for the helpers below.
        /// </summary>
        private bool V332TryGetSnap(int barIndex, out BarOfSnapshot snap) { return V194TrySnapshot(barIndex, out snap); }

        /// <summary>
        /// Near means within maxTicks of a prime or evidence edge from unifiedContext, or of the
        /// nearest pool, order block or MIDAS level in the bar's features.
        /// </summary>
        private bool V332NearActionableEdge(BarOfSnapshot snap, string edgeFamily, string edgeTag, double maxTicks)
        {
            if (snap == null) return false;
            // The unified context is used only when it belongs to this very bar, so a context from
            // another bar cannot mark this bar as near an edge.
            if (unifiedContext != null && unifiedContext.BarIndex == snap.BarIndex)
            {
                double dist = Math.Abs(unifiedContext.EdgeDistanceTicks);
                if (V345PrimeEdge(edgeFamily, edgeTag, dist, maxTicks) || V344NearEvidenceEdge(edgeFamily, edgeTag, dist, maxTicks)) return true;
            }
            V238ResearchFeatureSnapshot f = V353FeatureAtBar(snap.BarIndex);
            if (f == null) return false;
            // Only distances from 0 up to maxTicks pass, so a negative stored distance counts as
            // not near.
            return (f.V257NearestPoolDistanceTicks >= 0 && f.V257NearestPoolDistanceTicks <= maxTicks)
                || (f.V257NearestObDistanceTicks >= 0 && f.V257NearestObDistanceTicks <= maxTicks)
                || (f.V257NearestMidasDistanceTicks >= 0 && f.V257NearestMidasDistanceTicks <= maxTicks);
        }

        private bool V332DffSupportEvent(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side)
        {
            if (snap == null || f == null || side == 0) return false;
            // A looser support test than the assist above: any one of seven same-side events
            // counts, at 50 (55 for absorption and exhaustion), and there is no proxy check.
            return (f.RejectionSide == side && f.RejectionScore >= 50.0)
                || (f.SweepSide == side && f.SweepScore >= 50.0)
                || (f.AbsorptionSide == side && f.AbsorptionScore >= 55.0)
                || (f.ExhaustionSide == side && f.ExhaustionScore >= 55.0)
                || (f.CvdDivergenceSide == side && f.CvdDivergenceScore >= 50.0)
                || (f.AggressionFailureSide == side && f.AggressionFailureScore >= 50.0)
                || (f.V294ExtremeFailureSide == side && f.V294ExtremeFailureScore >= 50.0);
        }
        #endregion

        #region V344 / V346 / V347 / V348E / V349 lane filters
        /// <summary>
        /// Works on the absolute distance; NaN or infinity is refused first. The family and tag are
        /// joined with "|" and matched as substrings, so short tokens such as "OB" or "LIQ" also
        /// match inside longer words.
        /// </summary>
        private bool V344NearEvidenceEdge(string edgeFamily, string edgeTag, double edgeDist, double maxTicks)
        {
            double abs = Math.Abs(edgeDist);
            if (double.IsNaN(abs) || double.IsInfinity(abs) || abs > maxTicks) return false;
            return V319ContainsAny(edgeFamily + "|" + edgeTag, "OB", "FVG", "EQH", "EQL", "EQUAL_HIGH", "EQUAL_LOW", "MIDAS", "PDH", "PDL", "ONH", "ONL", "IBH", "IBL", "SWING", "POOL", "LIQ");
        }

        /// <summary>
        /// A long needs an up-close bar that closes at or above either the previous bar's range
        /// midpoint or its body midpoint; a short is the mirror. Example: previous bar H 110, L
        /// 100, O 102, C 108 gives both midpoints at 105, so a bar that opens at 104 and closes at
        /// 105.5 reclaims.
        /// </summary>
        private bool V344BodyReclaimOk(BarOfSnapshot prev, BarOfSnapshot snap, int side)
        {
            if (prev == null || snap == null || side == 0) return false;
            double prevMid = (prev.High + prev.Low) * 0.5;
            double prevBodyMid = (prev.Open + prev.Close) * 0.5;
            return side > 0
                ? snap.Close > snap.Open && (snap.Close >= prevBodyMid || snap.Close >= prevMid)
                : snap.Close < snap.Open && (snap.Close <= prevBodyMid || snap.Close <= prevMid);
        }

        /// <summary>
        /// Three votes (structure, displacement, opening drive), each counted only at a score of 66
        /// or more. The result is +1 or -1 only with at least two votes on one side and none on the
        /// other. Example: structure bull, displacement bull and drive bear gives 0.
        /// </summary>
        private int V346SignedTrendBias(V238ResearchFeatureSnapshot f)
        {
            if (f == null) return 0;
            int bull = 0, bear = 0;
            if (f.V257StructureBias > 0 && f.V257StructureScore >= 66.0) bull++; else if (f.V257StructureBias < 0 && f.V257StructureScore >= 66.0) bear++;
            if (f.V257DisplacementSide > 0 && f.V257DisplacementScore >= 66.0) bull++; else if (f.V257DisplacementSide < 0 && f.V257DisplacementScore >= 66.0) bear++;
            if (f.V252OpeningDriveSide > 0 && f.V252OpeningDriveScore >= 66.0) bull++; else if (f.V252OpeningDriveSide < 0 && f.V252OpeningDriveScore >= 66.0) bear++;
            if (bull >= 2 && bear == 0) return 1;
            if (bear >= 2 && bull == 0) return -1;
            return 0;
        }

        private bool V346ContinuationRetestHint(V238ResearchFeatureSnapshot f, string combined, int side)
        {
            if (f == null || side == 0) return false;
            // Passes on any continuation keyword in the text, or on a break-retest on the side
            // from either the V257 or the V252 source.
            return V319ContainsAny(combined, "RETEST", "PULLBACK", "BREAK_RETEST", "HALFBACK", "CONTINUATION")
                || f.V257BreakRetestSide == side || f.V252BreakRetestSide == side;
        }

        private bool V346ContinuationFlowOk(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side, bool nearEdge)
        {
            if (snap == null || f == null || side == 0) return false;
            // Hard veto when the bar's delta opposes the side by 150 or more near an edge, or by
            // 100 or more away from one. Example, long with delta -120: refused away from an edge,
            // but near an edge it goes on to the checks below.
            if (side * snap.Delta < 0 && Math.Abs(snap.Delta) >= (nearEdge ? 150.0 : 100.0)) return false;
            // After the veto the bar passes on strong directional flow, on delta with the side, or
            // near an edge on V345StrictAssist.
            return V321HasStrongDirectionalFlow(f, side) || side * snap.Delta > 0 || (nearEdge && V345StrictAssist(f, side, true));
        }

        private bool V346PathOpenForSide(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side)
        {
            if (snap == null || side == 0) return false;
            // Missing features leave the path open; only the checks below can close it.
            if (f == null) return true;
            if (f.AbsorptionSide == -side && !f.AbsorptionIsProxy && f.AbsorptionScore >= 80.0) return false;
            double obDist = f.V257NearestObDistanceTicks;
            // Blocked by an opposite order block 0 to 8 ticks away, or, on the line above, by real
            // opposite absorption at 80 or more.
            return !(f.V257NearestObSide == -side && obDist >= 0 && obDist <= 8.0);
        }

        private int V347CausalOriginBar(BarOfSnapshot snap, int side, string model)
        {
            // A null snapshot gives -1 and a zero side gives the bar itself.
            if (snap == null || side == 0) return snap == null ? -1 : snap.BarIndex;
            int origin = snap.BarIndex;
            double extreme = side > 0 ? snap.Low : snap.High;
            // Walks back up to 30 bars and stops at the first bar with no snapshot.
            for (int back = 1; back <= 30; back++)
            {
                BarOfSnapshot p;
                if (!V332TryGetSnap(snap.BarIndex - back, out p)) break;
                // Uses <= or >=, so a tie with the running extreme moves the origin further back.
                if (side > 0 ? p.Low <= extreme : p.High >= extreme) { extreme = side > 0 ? p.Low : p.High; origin = p.BarIndex; }
            }
            return origin;
        }

        /// <summary>
        /// Maturity check with two tests. The extension from the origin extreme to the close must
        /// not exceed twice the larger of the two limits. The chase from this bar's own extreme to
        /// its close must be at most maxExtensionTicks. If the origin snapshot cannot be read, the
        /// check passes. Example, long with TickSize 0.25, origin low 100, close 104 (16 ticks) and
        /// limits 6 and 8: the cap is 16, so the first test passes, and a bar low of 102.5 gives a
        /// chase of 6, which also passes.
        /// </summary>
        private bool V347CausalMaturityOk(BarOfSnapshot snap, int side, double maxExtensionTicks, double maxEpisodeTicks, string lane, string model)
        {
            if (snap == null || side == 0 || TickSize <= 0) return false;
            int origin = V347CausalOriginBar(snap, side, lane);
            BarOfSnapshot o;
            if (!V332TryGetSnap(origin, out o)) return true;
            double originPrice = side > 0 ? o.Low : o.High;
            double extension = side * (snap.Close - originPrice) / TickSize;
            if (extension > Math.Max(maxExtensionTicks, maxEpisodeTicks) * 2.0) return false;
            double chase = side > 0 ? (snap.Close - snap.Low) / TickSize : (snap.High - snap.Close) / TickSize;
            return chase <= maxExtensionTicks;
        }

        private V263EntryPathDiagnostics V347CausalPathProxy(BarOfSnapshot snap, int side, string family, string model)
        {
            if (snap == null || side == 0) return null;
            // Uses the close as the entry, the signal bar for both bar arguments, and a fixed 60
            // for V263EntryPathForBar.
            return V263EntryPathForBar(snap.BarIndex, snap.Close, side, snap.BarIndex, 60, family, model);
        }

        /// <summary>
        /// The range is floored at one tick. The bar passes with a side-direction body of at least
        /// 35% of its range, or with a V345 directional body plus an impulse. Example: a range of
        /// 2.0 and a body of 0.75 gives 0.375, which passes.
        /// </summary>
        private bool V348EVisualProbeBodyOrImpulse(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side)
        {
            if (snap == null || side == 0 || TickSize <= 0) return false;
            double range = Math.Max(TickSize, snap.High - snap.Low);
            double body = side * (snap.Close - snap.Open);
            bool bodyOk = body > 0 && body / range >= 0.35;
            // The impulse is bar delta with the side at V354ChallengeMinForce or more, or a
            // same-side delta bar whose absolute value is 60 or more.
            bool impulse = side * snap.Delta >= V354ChallengeMinForce || (f != null && f.DeltaBarSide == side && Math.Abs(f.DeltaBarValue) >= 60.0);
            return bodyOk || (V345DirectionalBody(snap, side) && impulse);
        }

        private bool V349ChopRangeVeto(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side, bool nearEvidence, bool strongPlaceOrFlow)
        {
            // Returns true (veto) on a null snapshot or a zero side, but false (no veto) when the
            // 12-bar path stats cannot be computed.
            if (snap == null || side == 0) return true;
            double net, range, eff;
            if (!V350SignedPathStats(snap, 12, out net, out range, out eff)) return false;
            // Chop means efficiency under 0.25 and range at most 40. Even then the veto is lifted
            // only when the bar is both near evidence and strong in place or flow.
            bool chop = eff < 0.25 && range <= 40.0;
            if (!chop) return false;
            return !(nearEvidence && strongPlaceOrFlow);
        }
        #endregion
    }
}
