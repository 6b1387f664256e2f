/*
 * Scores each closed bar into a master setup, draws chart labels from that score, gates and draws
 * legacy and live order-flow visuals, and publishes the market context panel snapshot.
 * UpdateMasterSetupMetrics must run before DrawMasterSetupLabel on a bar, because the label reads
 * lastMasterSetupTag, lastMasterScore and lastMasterGrade. The label then records the drawn bar,
 * price, score and direction, which the next call uses to compress repeats. The V42 arm state
 * carries across bars: a reject candle arms it, and a later bar either confirms it or clears it
 * once more than three bars have passed without a confirm. The panel snapshot is built as a new
 * object and stored in one assignment.
 */
#region Using declarations
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Media;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region Master setup engine and context labels
        // Master score of a closed bar: order-flow and context scores, location at a core edge (first touch,
        // confluence of core levels, major auction edge), pressure/impact and the delta sequence, plus the
        // V42 rejection arm/confirm cycle at the edge.
        private void UpdateMasterSetupMetrics(BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0)
                return;

            UpdatePressureMetrics(snap);
            double nearest, dist;
            string edgeTag = GetNearestValueFusionInfo(snap.Close, out nearest, out dist);
            // The bar is at an edge only if a nearest level exists and dist is within
            // ValueProximityTicks, where the tolerance is at least 1.
            bool atEdge = !double.IsNaN(nearest) && dist <= Math.Max(1, ValueProximityTicks);

            int direction = 0;
            // Direction comes from a BUY or SELL prefix on the setup tag, and otherwise from
            // lastDominantSide.
            if (!string.IsNullOrEmpty(lastSetupTag) && lastSetupTag.StartsWith("BUY", StringComparison.Ordinal)) direction = 1;
            else if (!string.IsNullOrEmpty(lastSetupTag) && lastSetupTag.StartsWith("SELL", StringComparison.Ordinal)) direction = -1;
            else direction = lastDominantSide;

            // Context is weighted 0.45 and order flow 0.25. At an edge the bar adds 12, plus 8 for
            // a major auction edge, 8 for a first touch, and 3 for each extra nearby core level up
            // to 9. For example, context 60 and flow 40 at a major first-touch edge with three
            // core levels gives 27 + 10 + 12 + 8 + 8 + 6 = 71, before the impact and delta terms.
            double score = lastContextScore * 0.45 + lastOfScore * 0.25;
            if (atEdge)
            {
                score += 12.0;
                if (V35IsMajorAuctionEdge(edgeTag)) score += 8.0;
                if (IsFirstTouchCandidate(edgeTag, snap.Close, nearest)) score += 8.0;
                score += Math.Min(9.0, Math.Max(0, CountNearbyCoreLevels(nearest, Math.Max(1, EdgeConfluenceTicks)) - 1) * 3.0);
                // The touch is stored only after the first-touch test for this bar has already
                // run.
                lastValueTouchBarByTag[edgeTag] = CurrentBar;
            }
            score += lastImpactScore * 0.10;
            if (direction != 0) score += V32GetDeltaSequenceScore(direction) * 0.10;

            // A strong reject candle at the edge in a known direction arms a reaction with the
            // edge price and the bar's delta.
            if (atEdge && direction != 0 && V42IsStrongCandleReject(snap, direction, nearest))
                V42ArmReaction(direction, edgeTag, nearest, snap.Delta);
            bool confirmed = false;
            if (lastV42ArmedDirection != 0)
            {
                // A confirm is only tested on a bar after the arming bar. A confirm adds 10,
                // forces the direction to the armed one and clears the arm; an unconfirmed arm is
                // dropped once the gap exceeds 3 bars.
                if (CurrentBar > lastV42ArmedBar && V42ConfirmArmedReaction(snap, lastV42ArmedDirection, lastV42ArmedEdgePrice))
                {
                    confirmed = true;
                    direction = lastV42ArmedDirection;
                    score += 10.0;
                    V42ResetArmedReaction();
                }
                else if (CurrentBar - lastV42ArmedBar > 3)
                    V42ResetArmedReaction();
            }

            lastMasterScore = ClampScore(score);
            lastMasterGrade = ResolveMasterGrade(lastMasterScore);
            // With no direction, or a clamped score under MasterBScore, the tag is WAIT. Otherwise
            // the suffix is _CONFIRMED for a confirmed reaction, _REJECT when the setup tag ends
            // in REJECT, and _CONT in every other case.
            if (direction == 0 || lastMasterScore < MasterBScore)
                lastMasterSetupTag = "WAIT";
            else
                lastMasterSetupTag = (direction > 0 ? "MASTER_LONG" : "MASTER_SHORT")
                    + (confirmed ? "_CONFIRMED" : lastSetupTag != null && lastSetupTag.EndsWith("REJECT", StringComparison.Ordinal) ? "_REJECT" : "_CONT");
        }

        private void DrawMasterSetupLabel(int barIndex, int barsAgo, BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0 || lastMasterSetupTag == "WAIT")
                return;
            // Any non-WAIT tag that does not start with MASTER_LONG is drawn as a short.
            int direction = lastMasterSetupTag.StartsWith("MASTER_LONG", StringComparison.Ordinal) ? 1 : -1;
            double anchor = direction > 0 ? snap.Low : snap.High;
            // A label is skipped when the last drawn label has the same direction, lies within the
            // cooldown bars and cluster ticks of this anchor, and has a score at least as high.
            // For example, a long drawn at bar 100 at 4500.00 with score 70 is followed at bar 102
            // by 4500.50, which is 2 ticks away at tick 0.25. With cooldown 3 and cluster 4, a
            // score of 68 is skipped and 72 is drawn.
            if (EnableSignalCompression && direction == lastDrawnMasterDirection && !double.IsNaN(lastDrawnMasterPrice)
                && barIndex - lastDrawnMasterBar <= MasterSignalCooldownBars && Math.Abs(anchor - lastDrawnMasterPrice) / TickSize <= MasterSignalClusterTicks && lastMasterScore <= lastDrawnMasterScore)
                return;

            // Compact mode shows only L or S; full text drops the MASTER_ prefix, so
            // MASTER_LONG_CONFIRMED shows as LONG_CONFIRMED.
            string text = UseCompactMasterSignals && !ShowFullMasterTextOnChart ? (direction > 0 ? "L" : "S") : lastMasterSetupTag.Replace("MASTER_", "");
            if (ShowMasterGrade) text = lastMasterGrade + " " + text;
            text += " " + Math.Round(lastMasterScore).ToString(CultureInfo.InvariantCulture);
            double offset = Math.Max(1, MasterArrowOffsetTicks) * TickSize;
            double y = direction > 0 ? anchor - offset : anchor + offset;
            Brush brush = direction > 0 ? Brushes.DeepSkyBlue : Brushes.OrangeRed;
            // The tag is unique per bar index, so drawing the same bar again replaces its label.
            Draw.Text(this, "AK_MASTER_" + barIndex.ToString(CultureInfo.InvariantCulture), false, text, barsAgo, y, 0, brush, smallFont,
                TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);

            // Only a drawn label updates the compression state; a skipped label leaves the earlier
            // anchor in place.
            lastDrawnMasterBar = barIndex;
            lastDrawnMasterPrice = anchor;
            lastDrawnMasterScore = lastMasterScore;
            lastDrawnMasterDirection = direction;
        }

        private void DrawContextLabel(int barIndex, int barsAgo, BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0 || string.IsNullOrEmpty(lastSetupTag) || lastSetupTag == "WAIT")
                return;
            bool buy = lastSetupTag.StartsWith("BUY", StringComparison.Ordinal);
            string text = lastSetupTag + " " + (lastContextTag ?? "MID") + " " + Math.Round(lastContextScore).ToString(CultureInfo.InvariantCulture);
            // Context labels sit 4 ticks further out than DeltaLabelOffsetTicks, and always at
            // least 1 tick from the bar.
            double offset = Math.Max(1, DeltaLabelOffsetTicks + 4) * TickSize;
            double y = buy ? snap.Low - offset : snap.High + offset;
            Draw.Text(this, "AK_CTX_" + barIndex.ToString(CultureInfo.InvariantCulture), false, text, barsAgo, y, 0,
                buy ? Brushes.LightGreen : Brushes.LightCoral, smallFont, TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);
        }
        #endregion

        #region V1H / V1K chart visuals of a bar
        // Legacy event labels of historical bars: only when the legacy stack renderer is on, never in headless
        // research, and only for the last RenderLegacyEventsLastDays trading days before the newest bar.
        private bool V1HShouldRenderHistoricalLegacyVisual(BarOfSnapshot snap)
        {
            if (snap == null || !EnableLegacyEventStackRender || V227HeadlessHistoricalResearch())
                return false;
            // In realtime the label renders whenever the switches allow it; historical bars also
            // need a loaded series to find the newest day.
            if (State == State.Realtime)
                return true;
            if (Bars == null || Bars.Count == 0)
                return false;
            DateTime newestDay = GetDayKey(Bars.GetTime(Bars.Count - 1));
            // The window is in calendar days strictly after the newest day minus N: with N = 2 and
            // newest day D, only D - 1 and D render.
            return GetDayKey(snap.Time) > newestDay.AddDays(-Math.Max(1, RenderLegacyEventsLastDays));
        }

        // Delta number, big-trade blocks, flow, absorption/imbalance zones, setup marker and the key event markers
        // of one order-flow snapshot, each behind its chart switch.
        private void V1KDrawLiveDeltaAndKeyEvents(BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0 || V227HeadlessHistoricalResearch())
                return;
            // barsAgo must be in 0..CurrentBar, so a snapshot for a future bar or one before the
            // series start is skipped.
            int barsAgo = CurrentBar - snap.BarIndex;
            if (barsAgo < 0 || barsAgo > CurrentBar)
                return;
            int barIndex = snap.BarIndex;

            if (ShowLiveDeltaBarOnChart) DrawV166DeltaOnlyMarker(barIndex, barsAgo, snap);
            // Direct big-trade drawing runs on every call; each other visual follows its own
            // switch.
            V1RDrawBigTradeEventsDirect(snap, barsAgo);
            if (ShowLiveBigTradeEventOnChart) V1RDrawCanonicalBigTradeFromContext(snap, barsAgo);
            if (ShowLiveAbsorptionEventOnChart) DrawV166AbsorptionZoneLine(barIndex, barsAgo, snap);
            if (ShowLiveImbalanceEventOnChart) DrawV166ImbalanceZoneLine(barIndex, barsAgo, snap);
            if (ShowLiveCompactSignalText) DrawV166FlowOnlyMarker(barIndex, barsAgo, snap);
            if (ShowLiveKeyEventsOnChart)
            {
                DrawV166SetupOnlyMarker(barIndex, barsAgo, snap);
                DrawV86ChartEventMarkers(barIndex, barsAgo, snap);
            }
            DrawV175LiveSetupPreview(barIndex, barsAgo, snap);
        }
        #endregion

        #region V56H market context panel
        private void V56HPublishMarketContextPanelSnapshot(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null)
                return;
            UnifiedMarketContext c = unifiedContext;
            CultureInfo ic = CultureInfo.InvariantCulture;
            V56HMarketContextPanelSnapshot p = new V56HMarketContextPanelSnapshot();
            // The version rises by one on every publish, through an atomic increment.
            p.Version = Interlocked.Increment(ref v56hMarketContextPanelVersion);
            p.BarIndex = snap.BarIndex;
            p.Time = snap.Time;
            p.FootprintQuality = c.V237FootprintQuality ?? "Q0_UNAVAILABLE";
            p.Auction = (c.V294AuctionDayType ?? "NA") + " " + (c.V294AuctionTag ?? "NA");
            p.Acceptance = StrongestEdgeState ?? "NA";
            // With no edge or a NaN distance the location reads NO EDGE; otherwise it is the tag
            // plus the distance rounded to 0.1, so 2.46 becomes "2.5t".
            p.Location = c.EdgeTag == "NO_EDGE" || double.IsNaN(c.EdgeDistanceTicks) ? "NO EDGE"
                : c.EdgeTag + " " + Math.Round(c.EdgeDistanceTicks, 1).ToString(ic) + "t";
            p.Flow = c.V132FlowSide > 0 ? "BUY " + Math.Round(c.V132FlowScore).ToString(ic)
                : c.V132FlowSide < 0 ? "SELL " + Math.Round(c.V132FlowScore).ToString(ic) : "BALANCED";
            p.MboCompleted = c.HasV52BigTrade ? (c.V117BigTradeTag + " " + c.V117BigTradeSide + " " + Math.Round(c.V52BigTradeVolume).ToString(ic)) : "NO MBO EVENT";
            p.InitialBalance = c.V294InitialBalanceReady
                ? "IB " + c.V294InitialBalanceLow.ToString("0.00", ic) + "-" + c.V294InitialBalanceHigh.ToString("0.00", ic)
                : "IB WARMUP";
            p.ValueMigration = "D " + (c.V251DayValueMigration ?? "?") + " W " + (c.V251WeekValueMigration ?? "?") + " M " + (c.V251MonthValueMigration ?? "?");
            p.Htf15 = c.V221Htf15Ready ? (c.V221Htf15Structure ?? "NA") : "WARMUP";
            // A fully built object is stored with a single reference assignment, and the renderer
            // reads that field into a local before using it.
            v56hMarketContextPanelSnapshot = p;
        }
        #endregion
    }
}
