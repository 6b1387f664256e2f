/*
 * Builds a per-bar confluence verdict from independent event families, stores it on the bar's
 * feature snapshot and setup options, and draws chart markers for confluence and for READY and
 * entry audits. DrawSnapshot is the completed-bar pipeline that refreshes context first and then
 * runs metrics, research logging and drawing. READY audits are stored by bar index, drawn live or
 * replayed later, and removed with their draw objects when a matching entry consumes them. Draw
 * tags carry the bar index, so redrawing a bar replaces its objects rather than adding more.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // =====================================================================
        // v2.50 TRUE EVENT-PILLAR CONFLUENCE
        // =====================================================================
        private int V250StructureSide(string structureState, string structureEvent)
        {
            // Up tokens are tested first, so a string holding both up and down tokens returns 1.
            string s = (structureState + "|" + structureEvent).ToUpperInvariant();
            if(s.Contains("CHOCH_UP") || s.Contains("BOS_UP") || s.Contains("HIGHER_HIGH") || s.Contains("HIGHER_LOW")) return 1;
            if(s.Contains("CHOCH_DOWN") || s.Contains("BOS_DOWN") || s.Contains("LOWER_HIGH") || s.Contains("LOWER_LOW")) return -1;
            return 0;
        }

        /// <summary>
        /// Records one vote per side and event family, keyed side|family, keeping the family's best
        /// score clipped to 10..100. Example: two LIQUIDITY_SWEEP votes of 40 and 70 for side 1
        /// leave one entry of 70.
        /// </summary>
        private void V250AddTrueEventVote(Dictionary<string,double> familyVotes, int side, double score, string quality, bool proxy, string independentFamily)
        {
            // Proxy or low-quality evidence never votes.
            if(side == 0 || proxy || !V238QualityAtLeast(quality, 2)) return;
            string fam = string.IsNullOrEmpty(independentFamily) ? "UNCLASSIFIED" : independentFamily;
            string key = side.ToString() + "|" + fam;
            // Value is the family's best score; repeated evidence in one family does not inflate the layer count.
            double clipped = Math.Max(10d, Math.Min(100d, score));
            double old;
            if(!familyVotes.TryGetValue(key, out old) || clipped > old) familyVotes[key] = clipped;
        }

        /// <summary>
        /// Continuation needs a trend regime in the trade's direction plus HTF or structure
        /// agreement; reversal needs balance or a responsive regime on that side. Both fail when
        /// location points the other way, and any other kind fails.
        /// </summary>
        private bool V250DirectionAwareRegimeMatch(string kind, int side, string regime, int htfSide, int structureSide, int locationSide)
        {
            string rg = (regime ?? "REG_NA").ToUpperInvariant();
            bool trendBull = rg.Contains("TREND_UP") || rg.Contains("EXPANSION_UP") || rg.Contains("INIT_BUY");
            bool trendBear = rg.Contains("TREND_DOWN") || rg.Contains("EXPANSION_DOWN") || rg.Contains("INIT_SELL");
            bool balance = rg.Contains("RANGE") || rg.Contains("BALANCE") || rg.Contains("ROTATION");
            bool responsiveBuy = rg.Contains("RESPONSIVE_BUY") || rg.Contains("RESP_BUY");
            bool responsiveSell = rg.Contains("RESPONSIVE_SELL") || rg.Contains("RESP_SELL");

            if(kind == "CONTINUATION") {
                bool regOk = side > 0 ? trendBull : trendBear;
                bool htfOk = htfSide == side || structureSide == side;
                return regOk && htfOk && locationSide != -side;
            }
            if(kind == "REVERSAL") {
                bool regOk = balance || (side > 0 ? responsiveBuy : responsiveSell);
                return regOk && locationSide != -side;
            }
            return false;
        }

        private void V250UpdateCanonicalConfluence(BarOfSnapshot snap)
        {
            // v250ConfluenceBars counts only bars that pass this gate.
            if(!EnableConfluenceEngine || snap == null || unifiedContext == null || TickSize <= 0.0) return;
            v250ConfluenceBars++;
            bool primaryBip = V250InsideResearchWindow(snap.Time);
            if(primaryBip) v251ResearchConfluenceBars++;

            V238ResearchFeatureSnapshot f;
            // Captures a snapshot when none is cached for this bar; without one nothing can vote.
            if(!v238FeatureByBar.TryGetValue(snap.BarIndex, out f) || f == null)
                f = V238GetOrCaptureFeatureSnapshot(snap.BarIndex, 0);
            if(f == null) return;

            Dictionary<string,double> familyVotes = new Dictionary<string,double>();
            V250AddTrueEventVote(familyVotes, f.CvdDivergenceSide, f.CvdDivergenceScore, f.CvdDivergenceQuality, false, "DELTA_DIVERGENCE");
            V250AddTrueEventVote(familyVotes, f.AbsorptionSide, f.AbsorptionScore, f.AbsorptionQuality, f.AbsorptionIsProxy, "PASSIVE_ABSORPTION");
            V250AddTrueEventVote(familyVotes, f.SweepSide, f.SweepScore, f.SweepQuality, false, "LIQUIDITY_SWEEP");
            V250AddTrueEventVote(familyVotes, f.AggressionFailureSide, f.AggressionFailureScore, f.AggressionFailureQuality, false, "AGGRESSION_FAILURE");
            V250AddTrueEventVote(familyVotes, f.TapeSweepSide, f.TapeSweepScore, f.TapeSweepQuality, false, "TAPE_SWEEP");
            V250AddTrueEventVote(familyVotes, f.BigTradeSide, Math.Min(100d, f.BigTradeVolume), f.BigTradeQuality, f.BigTradeIsProxy, "LARGE_TRADE");
            // Footprint families vote only on exact footprint data. Ladder and diagonal share one
            // family, as do rejection and exhaustion, so each pair adds at most one layer.
            if(f.FootprintExact) {
                V250AddTrueEventVote(familyVotes, f.DeltaLadderSide, f.DeltaLadderScore, "Q2_EXACT_VOLUMETRIC", false, "FOOTPRINT_IMBALANCE");
                V250AddTrueEventVote(familyVotes, f.DiagonalSide, f.DiagonalScore, "Q2_EXACT_VOLUMETRIC", false, "FOOTPRINT_IMBALANCE");
                V250AddTrueEventVote(familyVotes, f.RejectionSide, f.RejectionScore, f.RejectionQuality, false, "AUCTION_REACTION");
                V250AddTrueEventVote(familyVotes, f.ExhaustionSide, f.ExhaustionScore, "Q2_EXACT_VOLUMETRIC", false, "AUCTION_REACTION");
            }
            if(familyVotes.Count == 0) return;

            Dictionary<int,double> sideScore = new Dictionary<int,double>();
            Dictionary<int,int> agreeingLayers = new Dictionary<int,int>();
            // Each key holds one side and one family, so agreeingLayers counts distinct families
            // per side and sideScore sums their best scores.
            foreach(KeyValuePair<string,double> kv in familyVotes) {
                int bar = kv.Key.IndexOf('|');
                if(bar <= 0) continue;
                int voteSide;
                if(!int.TryParse(kv.Key.Substring(0, bar), out voteSide) || voteSide == 0) continue;
                if(!sideScore.ContainsKey(voteSide)) sideScore[voteSide] = 0.0;
                if(!agreeingLayers.ContainsKey(voteSide)) agreeingLayers[voteSide] = 0;
                // Anti-inflation rule: layer count advances only for a DIFFERENT
                // canonical event family. Duplicate events update the family vote but
                // cannot pass a layer gate by themselves. Geometry/reject-only tags are
                // intentionally absent from this event family map.
                sideScore[voteSide] += kv.Value;
                agreeingLayers[voteSide]++;
            }
            if(sideScore.Count == 0) return;
            // The side with the highest summed score is chosen; bullScore holds that side's sum
            // and bearScore the opposite side's.
            int side = sideScore.OrderByDescending(x => x.Value).First().Key;
            double bullScore = sideScore[side];
            double bearScore = sideScore.ContainsKey(-side) ? sideScore[-side] : 0.0;
            int trueEvents = agreeingLayers.ContainsKey(side) ? agreeingLayers[side] : 0;
            // Plurality test: the winner must exceed 1.15 times the other side. Example: 150
            // against 130 passes (130 × 1.15 = 149.5); 140 against 130 does not.
            int minimumTrue = Math.Max(1, V250MinimumTrueEvents);
            // Require a genuine plurality. Pure conflict cannot become eligible.
            if(trueEvents < minimumTrue || bullScore <= bearScore * 1.15) return;

            // A missing edge distance becomes MaxValue, which keeps atEdgeNow false.
            double edgeDist = Double.IsNaN(unifiedContext.EdgeDistanceTicks) ? Double.MaxValue : Math.Abs(unifiedContext.EdgeDistanceTicks);
            bool atEdgeNow = unifiedContext.EdgeTag != "NO_EDGE" && edgeDist <= Math.Max(5d, V61EdgeNearTicks);
            int anchoredHtf = v221Htf15TrendSide;
            int structureSide = V250StructureSide(unifiedContext.V114StructureState, V148ProXStructure(snap));
            // The edge reaction side takes priority; the setup direction is used only when it is
            // zero.
            int locationSide = unifiedContext.EdgeReactionSide != 0 ? unifiedContext.EdgeReactionSide : unifiedContext.V132SetupDirection;
            string strongest = (StrongestEdgeState ?? "NA").ToUpperInvariant();
            string edgeTag = (unifiedContext.EdgeTag ?? "NO_EDGE").ToUpperInvariant();
            bool accepted = strongest.Contains("ACCEPT") || strongest.Contains("BROKEN");
            bool rejected = strongest.Contains("REJECT") || strongest.Contains("FRESH") || strongest.Contains("TESTED");
            bool hasClusteredLvn = edgeTag.Contains("LVN");
            // Continuation needs an accepted or broken edge, or an LVN edge tag, plus HTF or
            // structure agreement; everything else is treated as reversal.
            string kind = (accepted || hasClusteredLvn) && (anchoredHtf == side || structureSide == side)
                ? "CONTINUATION" : "REVERSAL";
            // A reversal with no rejecting edge state and none of rejection, absorption,
            // divergence or sweep on the chosen side ends here, leaving the feature snapshot's
            // confluence fields unwritten.
            if(kind == "REVERSAL" && !rejected && f.RejectionSide != side && f.AbsorptionSide != side && f.CvdDivergenceSide != side && f.SweepSide != side)
                return;
            bool canonicalFirstTouch = atEdgeNow && unifiedContext.V88FirstTouch && StrongestEdgeTouches <= 1
                && StrongestEdgeFreshnessScore >= V355DMinNativeConfidence;
            // One edge or none always aligns; two or three align only when location does not
            // oppose and the cluster score is at least 55.
            bool clusterAligned = unifiedContext.EdgeClusterCount <= 1
                || (unifiedContext.EdgeClusterCount <= 3 && locationSide != -side && unifiedContext.EdgeClusterScore >= 55d);
            string regime = auctionRegimeState ?? "REG_NA";
            bool regimeMatch = V250DirectionAwareRegimeMatch(kind, side, regime, anchoredHtf, structureSide, locationSide);

            int layers = 0;
            double score = 0.0;
            // Example: edge 2 ticks away 26; three families summing 180 give min(28, 24 + 14.4) =
            // 28; HTF 12; structure 9; cluster 6: five layers and score 81.
            if(atEdgeNow) { layers++; score += 20.0 + Math.Max(0.0, 8.0 - edgeDist); }
            if(trueEvents >= 2) { layers++; score += Math.Min(28.0, trueEvents * 8.0 + (bullScore / 100.0) * 8.0); }
            if(anchoredHtf == side) { layers++; score += 12.0; }
            if(structureSide == side) { layers++; score += 9.0; }
            if(canonicalFirstTouch) { layers++; score += 10.0; }
            if(clusterAligned) { layers++; score += 6.0; }
            score = Math.Max(0.0, Math.Min(100.0, score));
            // Eligibility needs at least two families even when V250MinimumTrueEvents is 1; the
            // regime and strict gates apply only when their switches are on.
            bool eligible = atEdgeNow && trueEvents >= Math.Max(2, V250MinimumTrueEvents)
                && layers >= ConfluenceMinLayers && score >= ConfluenceMinScore
                && (!ConfluenceRegimeFilter || regimeMatch)
                && (!ConfluenceStrictGating || (canonicalFirstTouch && clusterAligned));

            // These fields are written even for ineligible bars, so later readers see the verdict
            // and why it failed.
            f.ConfluenceSide = side;
            f.ConfluenceScore = score;
            f.ConfluenceLayers = layers;
            f.ConfluenceAgreeingTrueEvents = trueEvents;
            f.ConfluenceTag = side > 0 ? "CONF_LONG" : "CONF_SHORT";
            f.ConfluenceKind = kind;
            f.ConfluenceRegime = regime;
            f.ConfluenceRegimeMatch = regimeMatch;
            f.ConfluenceAtEdge = atEdgeNow;
            f.ConfluenceCanonicalFirstTouch = canonicalFirstTouch;
            f.ConfluenceClusterAligned = clusterAligned;
            f.ConfluenceEligible = eligible;
            if(!eligible) return;

            v250ConfluenceEligibleBars++;
            if(primaryBip) v251ResearchConfluenceEligibleBars++;
            List<V238SetupOption> opts;
            if(!v238SetupOptionsByBar.TryGetValue(snap.BarIndex, out opts) || opts == null) {
                opts = new List<V238SetupOption>();
                v238SetupOptionsByBar[snap.BarIndex] = opts;
            }
            // Keeps a single CANONICAL_CONFLUENCE option per side per bar, so repeated calls for a
            // bar do not duplicate it.
            if(!opts.Any(x => x != null && x.Side == side && x.Family == "CANONICAL_CONFLUENCE")) {
                opts.Add(new V238SetupOption { Family = "CANONICAL_CONFLUENCE", Code = kind == "CONTINUATION" ? "CONF_C" : "CONF_R", Side = side, Score = score,
                    Reason = "V251_TRUE_EVENT_CONFLUENCE|" + kind + "|TRUE=" + trueEvents.ToString() });
            }
            // Stores the snapshot back so the map holds the instance just updated.
            v238FeatureByBar[snap.BarIndex] = f;
            f.SetupOptionCount = opts.Count;
            // Lists options as code:side:score, highest score first, with scores rounded to one
            // decimal.
            f.SetupAlternatives = string.Join(";", opts.Where(x => x != null).OrderByDescending(x => x.Score)
                .Select(x => x.Code + ":" + x.Side.ToString() + ":" + Math.Round(x.Score, 1).ToString()));
        }

        /// <summary>
        /// Draws at most one label per side, edge tag and kind within ConfluenceCooldownBars,
        /// remembering the bar of each drawn marker per key.
        /// </summary>
        private void DrawV250ConfluenceMarker(int barIndex, int barsAgo, BarOfSnapshot snap)
        {
            if(V227HeadlessHistoricalResearch() || V281BestSetupsOnlyOnChart || !EnableConfluenceEngine || !ShowConfluenceMarkers || snap == null) return;
            V238ResearchFeatureSnapshot f;
            if(!v238FeatureByBar.TryGetValue(barIndex, out f) || f == null || !f.ConfluenceEligible) return;
            string key = f.ConfluenceSide.ToString() + "|" + (unifiedContext == null ? "NO_EDGE" : unifiedContext.EdgeTag) + "|" + f.ConfluenceKind;
            int last;
            // Example: cooldown 5 and the last mark for the key at bar 100: bars 101 to 104 are
            // skipped, bar 105 draws.
            if(ConfluenceCooldownBars > 0 && v250LastConfluenceMarkBarByKey.TryGetValue(key, out last) && barIndex - last < ConfluenceCooldownBars) return;
            bool bull = f.ConfluenceSide > 0;
            // Elite needs both the elite score and one layer more than the minimum.
            bool elite = f.ConfluenceScore >= ConfluenceEliteScore && f.ConfluenceLayers >= ConfluenceMinLayers + 1;
            string label = (elite ? "CONF A " : "CONF ") + (bull ? "LONG " : "SHORT ") + ((int)Math.Round(f.ConfluenceScore)).ToString()
                + " " + (f.ConfluenceKind == "CONTINUATION" ? "C" : "R") + "(" + f.ConfluenceLayers.ToString() + "L)";
            Brush txt = bull ? (elite ? Brushes.Aqua : Brushes.DeepSkyBlue) : (elite ? Brushes.Magenta : Brushes.OrangeRed);
            // Example: DeltaLabelOffsetTicks 4 puts an elite label 13 ticks beyond the bar's low
            // or high and a normal one 11.
            double offset = (double)(DeltaLabelOffsetTicks + (elite ? 9 : 7)) * TickSize;
            double y = bull ? snap.Low - offset : snap.High + offset;
            Draw.Text(this, "AK_V250_CONF_" + barIndex.ToString(), false, label, barsAgo, y, 0, txt, smallFont,
                TextAlignment.Center, Brushes.Black, Brushes.Black, 40);
            if(elite && ShowConfluenceArrows) {
                // The elite arrow sits 3 ticks further from the bar than the label.
                double ay = bull ? y - (3.0 * TickSize) : y + (3.0 * TickSize);
                if(bull) Draw.TriangleUp(this, "AK_V250_CONF_A_" + barIndex.ToString(), false, barsAgo, ay, txt);
                else Draw.TriangleDown(this, "AK_V250_CONF_A_" + barIndex.ToString(), false, barsAgo, ay, txt);
            }
            v250LastConfluenceMarkBarByKey[key] = barIndex;
            v250ConfluenceMarkers++;
        }


        /// <summary>
        /// Completed-bar pipeline: the context refresh runs first because later metrics, labels and
        /// markers read unifiedContext, and lastEventText is built last from the updated state.
        /// </summary>
        private void DrawSnapshot(int barIndex, int barsAgo, BarOfSnapshot snap)
        {
            UpdateUnifiedCoreContextFromSnapshot(snap);
            // V299: pending continuation-style boxes are evaluated in the same
            // bar-close path as the rest of the completed-bar processing.
            V347ProcessPendingLiveBoxes(snap);
            // A zero session delta is taken only on the bar matching v221LastCumDeltaBar; other
            // zero readings keep the previous value.
            if(snap.SessionCumulativeDelta != 0.0 || snap.BarIndex == v221LastCumDeltaBar) sessionCumDelta = snap.SessionCumulativeDelta;
            if(EnableStrategyMetrics) UpdateStrategyMetrics(snap);
            if(EnableMasterSetupEngine)  UpdateMasterSetupMetrics(snap);
            UpdateV132ResearchCore(snap);
            V216QRenderCompletedFlowSnapshot(snap);
            if(V127ResearchMode || EnableV75ResearchLog) {
                V135QueueOutcomeLog(snap);
                V135FlushOutcomeLogs(false);
            }

            // Legacy visual labels are only drawn when historical legacy rendering applies to this bar.
            bool publishLegacyVisual = V1HShouldRenderHistoricalLegacyVisual(snap);
            // Audit markers are drawn outside research mode whether or not legacy visuals apply to
            // this bar.
            if(!EnableResearchMode) {
                // READY/ENTRY audit markers recorded for this bar are drawn here.
                if(V281ShowBestValidatedEntryMarkers || V281ShowPendingReadyMarkers) DrawV237HistoricalMarkersForBar(barIndex, barsAgo, snap);
            }
            if(publishLegacyVisual) {
                DrawV165TradeVisualStack(barIndex, barsAgo, snap);
                // POC trigger line: only big-volume bars, not every bar.
                if(ShowBarPocLine && snap.PocVolume >= BigTradeMinVolume) DrawBarPoc(barIndex, barsAgo, snap);
                if(EnableContextScoring && ShowContextLabels && !ShowOnlyMasterLabels) DrawContextLabel(barIndex, barsAgo, snap);
                if(EnableMasterSetupEngine && ShowMasterSetupLabels) DrawMasterSetupLabel(barIndex, barsAgo, snap);
                if(EnableConfluenceEngine && ShowConfluenceMarkers) DrawV250ConfluenceMarker(barIndex, barsAgo, snap);
            }
            // Chart events are drawn on every bar, independent of the legacy visual gate.
            V238DrawChartEvents(barIndex, barsAgo, snap);

            lastEventText = BuildLastEventText(snap);
        }

        /// <summary>
        /// Converts an absolute bar index to bars-ago on the primary series; returns -1 for indexes
        /// after the current bar or below zero.
        /// </summary>
        private int V237PrimaryBarsAgo(int barIndex)
        {
            int currentPrimary = (CurrentBars != null && CurrentBars.Length > 0) ? CurrentBars[0] : CurrentBar;
            int ago = currentPrimary - barIndex;
            return (ago >= 0 && ago <= currentPrimary) ? ago : -1;
        }

        /// <summary>
        /// Stores one READY audit per bar, overwriting an earlier one on the same bar, and draws it
        /// immediately when live READY markers are shown.
        /// </summary>
        private void V237RecordReadyAudit(V216QPendingCandidate pending, int barIndex, double price)
        {
            if(pending == null || barIndex < 0 || pending.Side == 0) return;
            V237SetupAudit a = new V237SetupAudit();
            a.BarIndex = barIndex;
            a.Side = pending.Side;
            a.Setup = pending.Setup ?? "NONE";
            a.EntryModel = pending.EntryModel ?? "NONE";
            a.StopTicks = pending.StopTicks;
            a.TargetTicks = pending.TargetTicks;
            a.Price = price;
            a.Status = "READY";
            BarOfSnapshot s = V301GetSnapshot(barIndex);
            if(s != null) {
                a.AnchorHigh = s.High;
                a.AnchorLow = s.Low;
                a.AnchorTime = s.Time;
            } else {
                // With no snapshot the anchors become price plus or minus two of the larger of
                // TickSize and V354PersistenceWeight.
                double tick = Math.Max(TickSize, V354PersistenceWeight);
                a.AnchorHigh = price + (2.0 * tick);
                a.AnchorLow = price - (2.0 * tick);
            }
            v235ReadyAuditByBar[barIndex] = a;
            if(!EnableResearchMode && V281ShowPendingReadyMarkers) {
                int ago = V237PrimaryBarsAgo(barIndex);
                if(ago >= 0) DrawV237ReadyAuditMarker(a, barIndex, ago);
            }
        }

        private void DrawV237HistoricalMarkersForBar(int barIndex, int barsAgo, BarOfSnapshot snap)
        {
            if(V227HeadlessHistoricalResearch() || barsAgo < 0 || TickSize <= 0.0) return;
            V237SetupAudit ready = null;
            if(V281ShowPendingReadyMarkers && v235ReadyAuditByBar.TryGetValue(barIndex, out ready) && ready != null)
                DrawV237ReadyAuditMarker(ready, barIndex, barsAgo);
            V224SignalAudit entry = null;
            if(V281ShowBestValidatedEntryMarkers && v235EntryAuditByBar.TryGetValue(barIndex, out entry) && entry != null)
                DrawV237ProductionAuditMarker(entry, barIndex, barsAgo);
        }

        /// <summary>
        /// Redraws all stored READY and entry markers in bar order; v235HistoricalReplayDone is set
        /// only when every draw finishes without an exception.
        /// </summary>
        private void V237ReplayHistoricalProductionMarkers()
        {
            if(EnableResearchMode) return;
            if(!V281ShowBestValidatedEntryMarkers && !V281ShowPendingReadyMarkers) return;
            if(TickSize <= 0.0) return;
            try {
                if(V281ShowPendingReadyMarkers) foreach(KeyValuePair<int,V237SetupAudit> r in v235ReadyAuditByBar.OrderBy(x => x.Key)) {
                    int ago = V237PrimaryBarsAgo(r.Key);
                    if(ago >= 0) DrawV237ReadyAuditMarker(r.Value, r.Key, ago);
                }
                if(V281ShowBestValidatedEntryMarkers) foreach(KeyValuePair<int,V224SignalAudit> e in v235EntryAuditByBar.OrderBy(x => x.Key)) {
                    int ago = V237PrimaryBarsAgo(e.Key);
                    if(ago >= 0) DrawV237ProductionAuditMarker(e.Value, e.Key, ago);
                }
                v235HistoricalReplayDone = true;
            } catch {
                // V237 keeps runtime drawing alive even if a platform-specific draw-object edge case appears.
                v235HistoricalReplayDone = false;
            }
        }

        /// <summary>
        /// These tags match the suffixes used by DrawV237ReadyAuditMarker and
        /// V237DrawLargeSetupTriangle; each removal has its own try so one failure does not stop
        /// the rest.
        /// </summary>
        private void V237RemoveReadyDrawObjects(int barIndex)
        {
            string id = "AK_V238_SETUP_READY_" + barIndex.ToString();
            try { RemoveDrawObject(id + "_A"); } catch { }
            try { RemoveDrawObject(id + "_B"); } catch { }
            try { RemoveDrawObject(id + "_C"); } catch { }
            try { RemoveDrawObject(id + "_TXT"); } catch { }
        }

        /// <summary>
        /// Removes only the most recent READY audit on the same side and short setup name that lies
        /// 0 to 12 bars at or before the entry. Example: entry at bar 100 with READY audits at 87,
        /// 90 and 95 removes 95; 87 is 13 bars back.
        /// </summary>
        private void V237ConsumeMatchingReadyAudit(V224SignalAudit entry, int entryBar)
        {
            if(entry == null) return;
            int remove = -1;
            string entryShort = V301ShortSetup(entry.Setup);
            foreach(KeyValuePair<int,V237SetupAudit> r in v235ReadyAuditByBar) {
                V237SetupAudit ra = r.Value;
                if(ra == null || ra.Side != entry.Side || r.Key > entryBar || entryBar - r.Key > 12) continue;
                if(!string.Equals(V301ShortSetup(ra.Setup), entryShort, StringComparison.OrdinalIgnoreCase)) continue;
                if(r.Key > remove) remove = r.Key;
            }
            if(remove >= 0) {
                v235ReadyAuditByBar.Remove(remove);
                V237RemoveReadyDrawObjects(remove);
            }
        }

        private void V237DrawLargeSetupTriangle(string prefix, int barsAgo, double baseY, bool bull, Brush mainBrush, Brush accentBrush)
        {
            // Three stacked triangles, one tick apart, form the enlarged READY marker.
            if(bull) {
                Draw.TriangleUp(this, prefix + "_A", false, barsAgo, baseY, mainBrush);
                // Offsets step away from the bar: downward for bull, upward for bear.
                Draw.TriangleUp(this, prefix + "_B", false, barsAgo, baseY - (1.0 * TickSize), accentBrush);
                Draw.TriangleUp(this, prefix + "_C", false, barsAgo, baseY - (2.0 * TickSize), mainBrush);
            } else {
                Draw.TriangleDown(this, prefix + "_A", false, barsAgo, baseY, mainBrush);
                Draw.TriangleDown(this, prefix + "_B", false, barsAgo, baseY + (1.0 * TickSize), accentBrush);
                Draw.TriangleDown(this, prefix + "_C", false, barsAgo, baseY + (2.0 * TickSize), mainBrush);
            }
        }

        /// <summary>
        /// Places the triangles 2 ticks and the text 9 ticks beyond the anchor low (bull) or high
        /// (bear); NaN anchors fall back to the audit price.
        /// </summary>
        private void DrawV237ReadyAuditMarker(V237SetupAudit audit, int barIndex, int barsAgo)
        {
            if(audit == null || barsAgo < 0 || TickSize <= 0.0) return;
            bool bull = audit.Side > 0;
            double low = Double.IsNaN(audit.AnchorLow) ? audit.Price : audit.AnchorLow;
            double high = Double.IsNaN(audit.AnchorHigh) ? audit.Price : audit.AnchorHigh;
            double baseY = bull ? (low - (2.0 * TickSize)) : (high + (2.0 * TickSize));
            double textY = bull ? (low - (9.0 * TickSize)) : (high + (9.0 * TickSize));
            Brush main = bull ? Brushes.DeepSkyBlue : Brushes.Gold;
            Brush accent = bull ? Brushes.Cyan : Brushes.Orange;
            string id = "AK_V238_SETUP_READY_" + barIndex.ToString();
            V237DrawLargeSetupTriangle(id, barsAgo, baseY, bull, main, accent);
            Draw.Text(this, id + "_TXT", false, V301ShortSetup(audit.Setup), barsAgo, textY, 0, main, liveSignalFont,
                TextAlignment.Center, Brushes.Black, Brushes.Black, V410MB_DELNEW);
            // Only the base id is recorded; the _A, _B, _C and _TXT suffixes are added by the
            // drawing and removal code.
            v235HistoricalMarkerTags.Add(id);
        }
    }
}
