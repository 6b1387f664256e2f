/*
 * Scores and displays directional confirmation for a bar, and resolves customer event thresholds.
 * V313JMboSupportScore, V313JPriorPushTicks and V313JReclaimScore each turn a bar snapshot and a
 * side (+1 buy, -1 sell) into a number. V313JRenderHafStw takes the stronger side's HAF result,
 * filters repeats using per-side last-bar, price, score, push and reason fields, and then draws a
 * triangle and a label. V313MSelectBalancedEvents ranks chart events by code priority and picks
 * one main event plus an optional confirm. The V56 helpers reduce event codes to a base code and
 * combine fixed archetype thresholds, manual overrides and a sensitivity floor into one 1–100
 * score, and map the instrument name prefix to a preset number.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // ============================================================
        // V313.J HAF/STW MBO support + edge-aware confirmation layer
        // ============================================================

        #region v313.J / V296I HAF-STW MBO support + edge-aware confirmation input helpers

        private double V313JMboSupportScore(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side, out string reason)
        {
            // The default reason is returned unchanged when there is no input, no side, or MBO
            // data is unavailable or unhealthy, and the score is then 0.
            reason = "MBO_NONE";
            if (snap == null || f == null || side == 0 || !f.MboAvailable || !f.MboHealthy)
                return 0.0;

            double score = 0.0;
            List<string> tags = new List<string>();
            // Event scores below this floor, which is never less than 1, add nothing.
            double min = Math.Max(1.0, V313JHafMboSupportMinScore);

            V296MboImpactResult best = V296ResolveBestMboImpact(snap, f);
            // The best impact counts only if it is on the requested side, is qualified or
            // watch-qualified, and clears the lower of the floor and the watch floor.
            if (best != null && best.Side == side && (best.Qualified || best.WatchQualified) && best.Score >= Math.Min(min, V305MboWatchScoreFloor))
            {
                // A qualified impact adds a flat 22 and a watch-only impact adds
                // V356DMboSameSideEpisodeTicks, and the tag records the prefix, rounded score and
                // primary driver.
                score += best.Qualified ? 22.0 : V356DMboSameSideEpisodeTicks;
                tags.Add((best.Qualified ? "MBO" : "MW") + best.Score.ToString("0", CultureInfo.InvariantCulture) + best.PrimaryDriver);
            }

            // The shared accumulator adds a capped, weighted score for each same-side event that
            // clears the floor. For example, a score of 90 at weight 0.16 adds 14.4, while 120 at
            // 0.16 would give 19.2 and is capped at 18.
            Action<string, int, double, double> add = delegate(string tag, int eventSide, double eventScore, double weight)
                {
                    if (eventSide != side)
                        return;
                    if (eventScore < min)
                        return;
                    score += Math.Min(18.0, eventScore * weight);
                    tags.Add(tag + eventScore.ToString("0", CultureInfo.InvariantCulture));
                };

            add("PA", f.MboPassiveAbsorptionSide, f.MboPassiveAbsorptionScore, 0.16);
            add("RF", f.MboRefillSide, f.MboRefillScore, 0.14);
            add("IB", f.MboIcebergSide, f.MboIcebergScore, 0.16);
            add("TI", f.MboTrappedIcebergSide, f.MboTrappedIcebergScore, 0.14);
            add("STI", f.MboStopIntoIceSide, f.MboStopIntoIceScore, 0.16);
            add("QD", f.MboQueueDepletionSide, f.MboQueueDepletionScore, V354PersistenceWeight);
            add("QS", f.MboQueueSweepSide, f.MboQueueSweepScore, V354PersistenceWeight);

            // Repeated tags are removed, so the reason reads like "MBO80x+PA90+IB75".
            if (tags.Count > 0)
                reason = string.Join("+", tags.Distinct());
            // The total can exceed 38 once several events add up, so it is clamped to the 0–38
            // range.
            return V296Clamp(score, 0.0, 38.0);
        }

        private bool V313JNearEdge(out string edgeTag, out double distanceTicks)
        {
            edgeTag = "NO_EDGE";
            distanceTicks = double.NaN;
            // A missing context, the NO_EDGE tag or a NaN distance all count as no edge, and
            // distance stays NaN.
            if (unifiedContext == null || unifiedContext.EdgeTag == "NO_EDGE" || double.IsNaN(unifiedContext.EdgeDistanceTicks))
                return false;
            edgeTag = unifiedContext.EdgeTag ?? "NO_EDGE";
            distanceTicks = Math.Abs(unifiedContext.EdgeDistanceTicks);
            // The distance is taken as an absolute value, so price on either side of the edge
            // qualifies, and the window is never narrower than 2 ticks.
            return distanceTicks <= Math.Max(2, V313JHafNearEdgeTicks);
        }

        private double V313JPriorPushTicks(BarOfSnapshot snap, int side)
        {
            if (snap == null || side == 0 || TickSize <= 0.0)
                return 0.0;
            // The lookback scans at least 2 earlier bars, and missing snapshots are skipped rather
            // than ending the scan.
            int lookback = Math.Max(2, V313JHafPriorPushBars);
            double ref0 = snap.High;
            double refLow = snap.Low;
            for (int i = 1; i <= lookback; i++)
            {
                BarOfSnapshot pb = V301GetSnapshot(snap.BarIndex - i);
                if (pb == null)
                    continue;
                ref0 = Math.Max(ref0, pb.High);
                refLow = Math.Min(refLow, pb.Low);
            }
            // For bullish recovery, the relevant prior push is the decline into the current low.
            // For bearish recovery, the relevant prior push is the rally into the current high.
            if (side > 0)
                return Math.Max(0.0, (ref0 - snap.Low) / TickSize);
            // For a sell side the push is the current high minus the lowest low over the current
            // and lookback bars, in ticks, and it is never negative.
            return Math.Max(0.0, (snap.High - refLow) / TickSize);
        }

        private double V313JReclaimScore(BarOfSnapshot snap, int side)
        {
            if (snap == null || side == 0 || TickSize <= 0.0)
                return 0.0;
            // The range has a one-tick floor, so a bar with high equal to low does not divide by
            // zero.
            double range = Math.Max(TickSize, snap.High - snap.Low);
            double closeLocation = (snap.Close - snap.Low) / range;
            double bodyPoints = side * (snap.Close - snap.Open) / TickSize;
            double recoveryTicks = side > 0 ? (snap.Close - snap.Low) / TickSize : (snap.High - snap.Close) / TickSize;
            // The close position is scored against a point near mid-bar, 0.48 for buys and 0.52
            // for sells. Example with tick 0.25, low 100, high 104, open 101 and close 103.5 on a
            // buy: close location 0.875 gives 45.4, which caps at 32; the body of 10 ticks gives
            // 30, which caps at 18; the recovery of 14 ticks gives 25.9, which caps at 22; the
            // total is 72.
            double locationScore = side > 0 ? V296Clamp((closeLocation - 0.48) * 115.0, 0.0, 32.0) : V296Clamp((0.52 - closeLocation) * 115.0, 0.0, 32.0);
            double bodyScore = V296Clamp(bodyPoints * 3.0, 0.0, 18.0);
            double recoveryScore = V296Clamp(recoveryTicks * 1.85, 0.0, 22.0);
            return locationScore + bodyScore + recoveryScore;
        }

        private void V313JRenderHafStw(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            if (snap == null || f == null || TickSize <= 0.0)
                return;
            // Nothing is computed when both chart toggles are off.
            if (!V313JShowHafOnChart && !V313JShowStwOnChart)
                return;

            V313JHafResult r = V313JResolveBestHaf(snap, f);
            if (r == null || (!r.Confirmed && !r.Watch))
                return;
            // Confirmed HAF results obey the HAF toggle, and watch (STW) results obey the STW
            // toggle.
            if (r.Confirmed && !V313JShowHafOnChart)
                return;
            if (!r.Confirmed && !V313JShowStwOnChart)
                return;

            // v313.L HAF duplicate guard: suppress true same-zone repeats while still allowing
            // real upgrades, new displayed pushes, or evidence mismatch to reappear.
            if (r.Confirmed && V313LHafIsTrueDuplicate(snap, r))
                return;

            // STW watch cooldown remains: watches are context/alternation, not confirmed triggers.
            if (!r.Confirmed)
            {
                // Watch cooldown is per side: a bull watch within the configured number of bars of
                // the last bull watch is dropped, and a negative setting is treated as 0.
                int lastW = r.Side > 0 ? v313JLastStwBullBar : v313JLastStwBearBar;
                int cd = Math.Max(0, V313JStwCooldownBars);
                if (snap.BarIndex - lastW < cd)
                    return;
            }

            if (r.Confirmed)
            {
                // The last-bar fields and the remembered HAF are updated before the bars-ago
                // check, so a result that cannot be drawn still starts a new duplicate window or
                // cooldown.
                if (r.Side > 0) v313JLastHafBullBar = snap.BarIndex; else v313JLastHafBearBar = snap.BarIndex;
                // This runs after the duplicate check, so that check compared against the previous
                // HAF and not the current one.
                V313LRememberHaf(snap, r);
            }
            else
            {
                if (r.Side > 0) v313JLastStwBullBar = snap.BarIndex; else v313JLastStwBearBar = snap.BarIndex;
            }

            int barsAgo = V237PrimaryBarsAgo(snap.BarIndex);
            if (barsAgo < 0)
                return;

            bool bull = r.Side > 0;
            Brush brush = r.Confirmed ? (bull ? Brushes.LimeGreen : Brushes.Magenta) : (bull ? Brushes.MediumSeaGreen : Brushes.Goldenrod);
            // The marker sits at least 7 ticks beyond the bar, below the low for a buy and above
            // the high for a sell.
            double y = bull ? snap.Low - (Math.Max(7, V305EventTriangleOffsetTicks + 3) * TickSize) : snap.High + (Math.Max(7, V305EventTriangleOffsetTicks + 3) * TickSize);
            // The bar index is part of the drawing tag, so markers on different bars never
            // overwrite each other, while a redraw on the same bar replaces the one already there.
            string anchor = "AK_V313L_" + r.Code + (bull ? "_B_" : "_S_") + snap.BarIndex.ToString();
            if (bull)
                Draw.TriangleUp(this, anchor + "_TRI", false, barsAgo, y, brush);
            else
                Draw.TriangleDown(this, anchor + "_TRI", false, barsAgo, y, brush);
            string label = r.Code + " " + r.Score.ToString("0", CultureInfo.InvariantCulture);
            // The label is placed a further gap of at least 2 ticks away from the bar than the
            // triangle.
            Draw.Text(this, anchor + "_TXT", false, label, barsAgo, bull ? y - (Math.Max(2, V305EventTextGapTicks) * TickSize) : y + (Math.Max(2, V305EventTextGapTicks) * TickSize), 0, brush, smallFont, TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);
        }

        private V313JHafResult V313JResolveBestHaf(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            V313JHafResult bull = V313JEvaluateHafSide(snap, f, 1);
            V313JHafResult bear = V313JEvaluateHafSide(snap, f, -1);
            // On equal scores the bull result wins.
            return bull.Score >= bear.Score ? bull : bear;
        }

        // v313.L HAF duplicate guard.
        private bool V313LHafIsTrueDuplicate(BarOfSnapshot snap, V313JHafResult r)
        {
            // The guard applies only to confirmed, sided results with the episode guard enabled,
            // and in every other case nothing counts as a duplicate.
            if (!V313LUseHafEpisodeGuard || snap == null || r == null || !r.Confirmed || r.Side == 0 || TickSize <= 0.0)
                return false;

            int lastBar = r.Side > 0 ? v313JLastHafBullBar : v313JLastHafBearBar;
            // A last-bar value at or below int.MinValue/8 is treated as no earlier HAF on this
            // side.
            if (lastBar <= int.MinValue / 8)
                return false;

            int barsSince = snap.BarIndex - lastBar;
            int winBars = Math.Max(1, V313LHafMaxDuplicateBars);
            // Only repeats within the window of bars (at least 1) can be duplicates, and a last
            // bar later than the current bar is never one.
            if (barsSince < 0 || barsSince > winBars)
                return false;

            double prevPrice = r.Side > 0 ? v313LLastHafBullPrice : v313LLastHafBearPrice;
            double prevScore = r.Side > 0 ? v313LLastHafBullScore : v313LLastHafBearScore;
            double prevPush = r.Side > 0 ? v313LLastHafBullPushTicks : v313LLastHafBearPushTicks;
            string prevReason = r.Side > 0 ? v313LLastHafBullReason : v313LLastHafBearReason;

            // A NaN price on either side maps to 999999 ticks and so never counts as the same
            // price. For example, with tick 0.25 and a limit of 2 ticks, 5000.5 against 5000.0 is
            // 2 ticks apart and counts as the same.
            bool samePrice = (double.IsNaN(prevPrice) || double.IsNaN(r.AnchorPrice)
                ? 999999.0
                : Math.Abs(r.AnchorPrice - prevPrice) / TickSize) <= Math.Max(1, V313LHafDuplicatePriceTicks);

            bool scoreUpgrade = r.Score >= prevScore + Math.Max(1.0, V313LHafMinScoreUpgrade);
            bool newPush = r.PriorPushTicks >= prevPush + Math.Max(1, V313LHafNewPushTicks);
            bool reasonChanged = !string.Equals(prevReason ?? "NONE", r.SupportSignature ?? "NONE", StringComparison.Ordinal);

            // A repeat is suppressed only when it is at the same price and none of these hold: the
            // score rose by the minimum upgrade, the push grew by the minimum ticks, or the
            // support signature changed.
            return samePrice && !scoreUpgrade && !newPush && !reasonChanged;
        }

        private void V313LRememberHaf(BarOfSnapshot snap, V313JHafResult r)
        {
            if (snap == null || r == null || !r.Confirmed || r.Side == 0)
                return;
            if (r.Side > 0)
            {
                // These fields hold the last confirmed HAF per side and are read by the duplicate
                // guard on the next confirmed result.
                v313LLastHafBullPrice = r.AnchorPrice;
                v313LLastHafBullScore = r.Score;
                v313LLastHafBullPushTicks = r.PriorPushTicks;
                v313LLastHafBullReason = r.SupportSignature ?? "NONE";
            }
            else
            {
                v313LLastHafBearPrice = r.AnchorPrice;
                v313LLastHafBearScore = r.Score;
                v313LLastHafBearPushTicks = r.PriorPushTicks;
                v313LLastHafBearReason = r.SupportSignature ?? "NONE";
            }
        }

        private string V313MBaseEventCode(string code)
        {
            // A null code becomes "NONE", and a separator at position 0 is kept because only cuts
            // after the first character apply.
            string c = (code ?? "NONE").ToUpperInvariant();
            int cut = c.IndexOf('-');
            if (cut > 0) c = c.Substring(0, cut);
            // The dash is cut first and then the plus, so "SWP-2+X" and "SWP+X" both reduce to
            // "SWP".
            cut = c.IndexOf('+');
            if (cut > 0) c = c.Substring(0, cut);
            return c;
        }

        private double V313MEventPriority(V238ChartEvent e)
        {
            if (e == null) return -999.0;
            string c = V313MBaseEventCode(e.Code);
            double p;
            switch (c)
            {
                case "SWP": p = 900.0; break;
                case "EXH": p = 850.0; break;
                case "REJ": p = 820.0; break;
                case "AF": p = 800.0; break;
                case "TRAP": p = 780.0; break;
                case "DL": p = 650.0; break;
                case "IMB": p = 640.0; break;
                case "ICE": p = 620.0; break;
                case "TS": p = 600.0; break;
                case "DOM": p = 560.0; break;
                case "ABS": p = 420.0; break;
                case "CVD": p = 400.0; break;
                case "DP": p = 360.0; break;
                case "UA": p = 340.0; break;
                case "VN": p = 320.0; break;
                default: p = 500.0; break;
            }
            // Context-only codes lose 300, so at most they reach 120+99=219, which stays below
            // every other code's base of at least 500.
            if (V313MIsContextOnlyEvent(c))
                p -= 300.0;
            // The event score adds at most 99, so it orders events within a code band but cannot
            // lift an event across bands that are 100 or more apart.
            return p + Math.Min(99.0, e.Score);
        }

        private bool V313MIsContextOnlyEvent(string code)
        {
            string c = V313MBaseEventCode(code);
            return c == "ABS" || c == "DP" || c == "CVD" || c == "UA" || c == "VN";
        }

        private List<V238ChartEvent> V313MSelectBalancedEvents(List<V238ChartEvent> allEvents, bool buy)
        {
            List<V238ChartEvent> result = new List<V238ChartEvent>();
            if (allEvents == null)
                return result;

            int sign = buy ? 1 : -1;
            // Only events with a side matching the requested direction are kept, sorted from
            // highest priority down.
            List<V238ChartEvent> side = allEvents
                .Where(x => x != null && x.Side * sign > 0)
                .OrderByDescending(x => V313MEventPriority(x))
                .ToList();
            if (side.Count == 0)
                return result;

            // The main event is the top-priority event that is not context-only. Failing that, a
            // context-only event must meet the higher of the two minimum scores, or nothing is
            // returned.
            V238ChartEvent main = side.FirstOrDefault(x => !V313MIsContextOnlyEvent(x.Code));
            if (main == null)
                main = side.FirstOrDefault(x => x.Score >= Math.Max(V238ChartEventMinScore, V313MContextOnlyMinScore));
            if (main == null)
                return result;

            result.Add(main);

            if (!V313MShowOneMainOneConfirm)
                return result;

            // The confirm must differ from the main event and either be context-only or clear the
            // confirm score floor. Context-only events are preferred, then higher score.
            V238ChartEvent confirm = side
                .Where(x => !ReferenceEquals(x, main))
                .Where(x => x.Score >= Math.Max(V354LowImpact, V313MEventConfirmMinScore) || V313MIsContextOnlyEvent(x.Code))
                .OrderByDescending(x => V313MIsContextOnlyEvent(x.Code) ? 1 : 0)
                .ThenByDescending(x => x.Score)
                .FirstOrDefault();
            if (confirm != null)
                result.Add(confirm);

            return result;
        }

        private string V56CanonicalCustomerEventCode(string code)
        {
            // Unlike V313MBaseEventCode, null becomes empty, the code is trimmed, and the cut is
            // at the earliest '-' or '+' after the first character.
            string c = (code ?? string.Empty).Trim().ToUpperInvariant();
            int cutDash = c.IndexOf('-');
            int cutPlus = c.IndexOf('+');
            int cut = -1;
            if (cutDash > 0) cut = cutDash;
            if (cutPlus > 0 && (cut < 0 || cutPlus < cut)) cut = cutPlus;
            if (cut > 0) c = c.Substring(0, cut);

            // Keep old DIAG / TAPE / VACUUM / ICEBERG aliases valid,
            // but route them to the canonical event thresholds.
            if (c == "DIAG") c = "IMB";
            if (c == "TAPE") c = "TS";
            if (c == "VACUUM") c = "VAC";
            if (c == "ICEBERG") c = "ICE";
            return c;
        }

        private int V56ValidatedBalancedEventScore(string code)
        {
            // Each case returns the fixed threshold for that canonical code, and unknown codes get
            // 75.
            switch (V56CanonicalCustomerEventCode(code))
            {
                case "REJ": return 62; // Rejection
                case "SWP": return 82; // CrossSweep / sweep
                case "ABS": return 75; // Absorption
                case "AF": return 62;  // Aggression Failure
                case "PS": return V252TimeAnchorMaxAgeBars;  // Pull / Stack
                case "CVD": return 88; // CumDelta divergence
                case "VAC": return 85; // Vacuum
                case "DL": return 82;  // Delta Ladder
                case "IMB": return 82; // Diagonal / Big Diag
                case "TS": return 85;  // Tape Sweep
                case "ICE": return 85; // Iceberg
                case "EXH": return 90; // Exhaustion
                case "TRAP": return 85; // Trapped Traders
                case "DOM": return 85; // DOMoverTime
                case "UA": return V252TimeAnchorMaxAgeBars; // Legacy audit label
                case "DP": return V252TimeAnchorMaxAgeBars; // Single Print legacy audit label
                case "VN": return V252TimeAnchorMaxAgeBars; // Vacuum Area legacy audit label
                case "MBO": return V252TimeAnchorMaxAgeBars; // MBO-only legacy anchor
                default: return 75;
            }
        }

        private int V56CustomerEventManualOverride(string code)
        {
            // Codes without a manual setting, such as DOM, return 0, which makes the caller ignore
            // the override.
            switch (V56CanonicalCustomerEventCode(code))
            {
                case "REJ": return CustomerRejectionMinimumScore;
                case "SWP": return CustomerSweepMinimumScore;
                case "ABS": return CustomerAbsorptionMinimumScore;
                case "AF": return CustomerAggressionFailureMinimumScore;
                case "PS": return CustomerPullStackMinimumScore;
                case "CVD": return CustomerCvdMinimumScore;
                case "VAC": return CustomerVacuumMinimumScore;
                case "DL": return CustomerDeltaLadderMinimumScore;
                case "IMB": return CustomerDiagonalMinimumScore;
                case "TS": return CustomerTapeSweepMinimumScore;
                case "ICE": return CustomerIcebergMinimumScore;
                case "EXH": return CustomerExhaustionMinimumScore;
                case "TRAP": return CustomerTrapMinimumScore;
                case "MBO": return CustomerMboEventMinimumScore;
                default: return 0;
            }
        }

        private int V56EffectiveCustomerEventScore(string code)
        {
            int validated = V56ValidatedBalancedEventScore(code);

            // A manual value of 1 or more replaces the balanced result and is clamped to 1–100,
            // while 0 or a negative value falls through to balanced mode.
            if (CustomerUseManualEventScoreOverrides)
            {
                int manual = V56CustomerEventManualOverride(code);
                if (manual >= 1)
                    return Math.Max(1, Math.Min(100, manual));
            }

            // Sensitivity is clamped to 0–2 and maps to floors of 82, 75 and 68. For example, ABS
            // (75) at sensitivity 2 stays 75, and REJ (62) at sensitivity 0 rises to 82.
            int sensitivity = Math.Max(0, Math.Min(2, CustomerSignalSensitivity));
            int sens = sensitivity == 0 ? 82 : (sensitivity == 2 ? 68 : 75);

            // Balanced mode: the validated archetype threshold only raises the sensitivity floor.
            return Math.Max(1, Math.Min(100, Math.Max(validated, sens)));
        }

        private bool V56CustomerSetupPipelineEnabled()
        {
            return CustomerShowEliteSetups;
        }

        private bool V101ResearchSetupEvaluationEnabled()
        {
            return V56CustomerSetupPipelineEnabled() || true;
        }

        private int V56AutoInstrumentPreset()
        {
            string n = string.Empty;
            // Any failure reading the instrument name leaves an empty string, which gives the
            // fallback preset.
            try { n = Instrument == null ? string.Empty : (Instrument.FullName ?? string.Empty).ToUpperInvariant(); }
            catch { n = string.Empty; }
            // Prefixes map MGC to 2, GC to 1, MES to 4, ES to 3, MNQ to 6, NQ to 5 and CL to 7,
            // and the comparison uses the current culture.
            if (n.StartsWith("MGC")) return 2;
            if (n.StartsWith("GC")) return 1;
            if (n.StartsWith("MES")) return 4;
            if (n.StartsWith("ES")) return 3;
            if (n.StartsWith("MNQ")) return 6;
            if (n.StartsWith("NQ")) return 5;
            if (n.StartsWith("CL")) return 7;
            return 8; // Custom fallback.
        }
        #endregion
    }
}
