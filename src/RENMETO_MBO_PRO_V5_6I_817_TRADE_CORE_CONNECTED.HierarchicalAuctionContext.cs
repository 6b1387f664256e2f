/*
 * Builds a per-bar auction context for the indicator and attaches it to the bar snapshot, then
 * refines it with order-flow evidence. V259UpdateHierarchicalAuctionContext feeds the rolling,
 * quarter and year VWAP accumulators, reads the day, week and month VWAPs, scores macro coverage
 * and bias, and runs a rotation lifecycle kept in fields that persist from bar to bar.
 * V259EnrichAuctionContextWithOrderFlow must run after it on the same snapshot, because it returns
 * early unless V259AuctionContext is already set. The remaining helpers cache volume-profile shape
 * statistics at most every five bars, count and log trap reasons, and reset the trap-candidate
 * fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
#region Using declarations
using NinjaTrader.NinjaScript;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using D2DBrush = SharpDX.Direct2D1.Brush;
using D2DFactory = SharpDX.Direct2D1.Factory;
using DWFactory = SharpDX.DirectWrite.Factory;
using D2DFontDW = SharpDX.DirectWrite.Font;
using D2DFontStyle = SharpDX.DirectWrite.FontStyle;
using DWFontStyle = System.Windows.FontStyles;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        private void V259UpdateHierarchicalAuctionContext(BarOfSnapshot snap)
        {
            // TickSize must be positive because later tick distances divide by it.
            if (snap == null || TickSize <= 0) return;
            DateTime day = GetDayKey(snap.Time);
            // A new day key triggers V259ResetTradingDay before any accumulator sees this bar.
            if (day != v259TradingDay) V259ResetTradingDay(day);
            // Typical price is (High + Low + Close) / 3, and each VWAP accumulator below is
            // weighted by this bar's volume.
            double vol = V259BarVolume(snap); double tp = (snap.High + snap.Low + snap.Close) / 3.0;
            v259Rolling15.Add(snap.BarIndex, tp, vol, 20); v259Rolling60.Add(snap.BarIndex, tp, vol, 20); v259Rolling240.Add(snap.BarIndex, tp, vol, 20);
            v259QuarterVwap.Add(V259QuarterKey(day), day, snap.BarIndex, tp, vol, 20, 7); v259YearVwap.Add(V259YearKey(day), day, snap.BarIndex, tp, vol, 20, 7);
            int minute = V356GCanonicalEasternMinute(snap.Time);
            // The RTH open price is captured once, on the first bar whose minute is at or after
            // V259RthOpenMinute and before minute 660, and the flag blocks later captures until
            // something clears it. Prior-day VAH/VAL are refreshed only when the last finished day
            // has levels; otherwise the earlier values stay.
            if (!v259RthOpenCaptured && minute >= V259RthOpenMinute && minute < 660) { v259RthOpenCaptured = true; v259RthOpenPrice = snap.Open; if (lastFinalDay != null && lastFinalDay.HasLevels) { v259PriorDayVah = TickIndexToPrice(lastFinalDay.VahTick); v259PriorDayVal = TickIndexToPrice(lastFinalDay.ValTick); } v259RthOpenInsidePriorValue = V259Inside(v259RthOpenPrice, v259PriorDayVal, v259PriorDayVah); }
            RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.V259AuctionSnapshot ac = new RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.V259AuctionSnapshot();
            ac.BarIndex = snap.BarIndex; ac.Time = snap.Time; ac.Price = snap.Close;
            ac.Rolling15Vwap = v259Rolling15.Vwap; ac.Rolling15Std = v259Rolling15.StdDev; ac.Rolling15Z = V259Z(snap.Close, ac.Rolling15Vwap, ac.Rolling15Std); ac.Rolling15Slope = V259SlopeTicks(v259Rolling15.SlopePricePerBar);
            ac.Rolling60Vwap = v259Rolling60.Vwap; ac.Rolling60Std = v259Rolling60.StdDev; ac.Rolling60Z = V259Z(snap.Close, ac.Rolling60Vwap, ac.Rolling60Std); ac.Rolling60Slope = V259SlopeTicks(v259Rolling60.SlopePricePerBar);
            ac.Rolling240Vwap = v259Rolling240.Vwap; ac.Rolling240Std = v259Rolling240.StdDev; ac.Rolling240Z = V259Z(snap.Close, ac.Rolling240Vwap, ac.Rolling240Std); ac.Rolling240Slope = V259SlopeTicks(v259Rolling240.SlopePricePerBar);
            // Day, week and month fall back to NaN VWAP and deviation when their accumulator is
            // missing or has no value, while their slope falls back to 0.
            ac.DayVwap = currentDayVwap != null && currentDayVwap.HasValue ? currentDayVwap.Vwap : double.NaN; ac.DayStd = currentDayVwap != null && currentDayVwap.HasValue ? currentDayVwap.StdDev : double.NaN; ac.DayZ = V259Z(snap.Close, ac.DayVwap, ac.DayStd); ac.DaySlope = currentDayVwap != null ? GetVwapSlopeTicks(currentDayVwap, 20) : 0;
            ac.WeekVwap = currentWeekVwap != null && currentWeekVwap.HasValue ? currentWeekVwap.Vwap : double.NaN; ac.WeekStd = currentWeekVwap != null && currentWeekVwap.HasValue ? currentWeekVwap.StdDev : double.NaN; ac.WeekZ = V259Z(snap.Close, ac.WeekVwap, ac.WeekStd); ac.WeekSlope = currentWeekVwap != null ? GetVwapSlopeTicks(currentWeekVwap, 20) : 0;
            ac.MonthVwap = currentMonthVwap != null && currentMonthVwap.HasValue ? currentMonthVwap.Vwap : double.NaN; ac.MonthStd = currentMonthVwap != null && currentMonthVwap.HasValue ? currentMonthVwap.StdDev : double.NaN; ac.MonthZ = V259Z(snap.Close, ac.MonthVwap, ac.MonthStd); ac.MonthSlope = currentMonthVwap != null ? GetVwapSlopeTicks(currentMonthVwap, 20) : 0;
            // Quarter and year carry a coverage flag, and that flag gates their side, their
            // coverage score and their share of the macro bias.
            ac.QuarterVwap = v259QuarterVwap.Vwap; ac.QuarterStd = v259QuarterVwap.StdDev; ac.QuarterZ = V259Z(snap.Close, ac.QuarterVwap, ac.QuarterStd); ac.QuarterSlope = V259SlopeTicks(v259QuarterVwap.SlopePricePerBar); ac.QuarterCoverageComplete = v259QuarterVwap.CoverageComplete;
            ac.YearVwap = v259YearVwap.Vwap; ac.YearStd = v259YearVwap.StdDev; ac.YearZ = V259Z(snap.Close, ac.YearVwap, ac.YearStd); ac.YearSlope = V259SlopeTicks(v259YearVwap.SlopePricePerBar); ac.YearCoverageComplete = v259YearVwap.CoverageComplete;
            ac.WeekBandZone = V259BandZone("W", ac.WeekZ); ac.MonthBandZone = V259BandZone("M", ac.MonthZ); ac.QuarterBandZone = V259BandZone("Q", ac.QuarterZ); ac.YearBandZone = V259BandZone("Y", ac.YearZ);
            // Quarter and year sides are forced to 0 unless the accumulator is Ready and its
            // coverage is complete; the month side has no such gate.
            ac.MonthSide = V259ResolvePeriodSide(ac.MonthZ, ac.MonthSlope); ac.QuarterSide = v259QuarterVwap.Ready && ac.QuarterCoverageComplete ? V259ResolvePeriodSide(ac.QuarterZ, ac.QuarterSlope) : 0; ac.YearSide = v259YearVwap.Ready && ac.YearCoverageComplete ? V259ResolvePeriodSide(ac.YearZ, ac.YearSlope) : 0;
            // M / Q / Y are independent macro dimensions. When a quarter or year is
            // not covered, its gate is closed and it adds nothing to the coverage score.
            bool monthReady = !double.IsNaN(ac.MonthZ);
            // Weights 30/34/36 sum to 100. Month plus quarter gives 64, which reads as "M_Q";
            // month plus year gives 66 and also reads "M_Q"; quarter or year alone (34 or 36)
            // reads "M_ONLY".
            ac.MacroCoverageScore = (monthReady ? 30d : 0d) + (ac.QuarterCoverageComplete && v259QuarterVwap.Ready ? 34d : 0d) + (ac.YearCoverageComplete && v259YearVwap.Ready ? 36d : 0d);
            ac.MacroCoverageTier = ac.MacroCoverageScore >= 99d ? "M_Q_Y" : ac.MacroCoverageScore >= 63d ? "M_Q" : ac.MacroCoverageScore >= 29d ? "M_ONLY" : "MACRO_NONE";
            // Each side is -1, 0 or +1, so weighted ranges from -100 to 100; for example month +1,
            // quarter +1, year -1 gives 30 + 34 - 36 = 28.
            double weighted = (ac.MonthSide * 30d) + (ac.QuarterSide * 34d) + (ac.YearSide * 36d);
            bool longMacroCoverageEnough = ac.MacroCoverageScore >= 63d;
            // Bias needs coverage of at least 63 and a weighted value of at least 25 in magnitude,
            // so the 28 in the example above yields side +1.
            ac.MacroBiasSide = longMacroCoverageEnough ? (weighted >= 25d ? 1 : (weighted <= -25d ? -1 : 0)) : 0;
            // Below 63 coverage the bias score is the month contribution (0 or 30), capped at
            // V355DMinNativeConfidence.
            ac.MacroBiasScore = longMacroCoverageEnough ? Math.Min(100d, Math.Abs(weighted)) : Math.Min(V355DMinNativeConfidence, Math.Abs(ac.MonthSide) * 30d);
            // Bias is the weighted value as a percentage of the available coverage: 28 out of 100
            // gives 28, and month +1 alone gives 30/30 = 100.
            double bias = ac.MacroCoverageScore <= 0 ? 0 : Math.Min(100, Math.Abs(weighted) / ac.MacroCoverageScore * 100.0);
            // LongTermStack renders the three sides as a compact tag, for example "M+|Q0|Y-".
            ac.MacroBiasConfidence = bias * (0.4 + (V252OfiThreshold * ac.MacroCoverageScore / 100.0)); string mStack = ac.MonthSide > 0 ? "+" : ac.MonthSide < 0 ? "-" : "0"; string qStack = ac.QuarterSide > 0 ? "+" : ac.QuarterSide < 0 ? "-" : "0"; string yStack = ac.YearSide > 0 ? "+" : ac.YearSide < 0 ? "-" : "0"; ac.LongTermStack = "M" + mStack + "|Q" + qStack + "|Y" + yStack;
            // Weekly rotation means price sits within half a weekly deviation of the weekly VWAP;
            // a NaN weekly Z never qualifies.
            ac.WeeklyHalfDeviationRotation = !double.IsNaN(ac.WeekZ) && Math.Abs(ac.WeekZ) <= 0.5;
            ac.RthOpenCaptured = v259RthOpenCaptured; ac.RthOpenInsidePriorValue = v259RthOpenInsidePriorValue; ac.RthOpenPrice = v259RthOpenPrice; ac.PriorDayVah = v259PriorDayVah; ac.PriorDayVal = v259PriorDayVal;
            double vah = currentDay != null && currentDay.HasLevels ? TickIndexToPrice(currentDay.VahTick) : double.NaN; double val = currentDay != null && currentDay.HasLevels ? TickIndexToPrice(currentDay.ValTick) : double.NaN; ac.PriceInsideCurrentDayValue = V259Inside(snap.Close, val, vah);
            ac.AuctionPhase = !ac.RthOpenCaptured ? "PRE_RTH" : minute < 600 ? "RTH_DISCOVERY" : (minute < V259LateMinute ? "RTH_ACTIVE" : "LATE_SESSION");
            // Rotation evidence adds up to 102 before the 15-point day-type bonus and the cap of
            // 100; for example a weekly half-deviation (35) plus an RTH open inside prior value
            // (30) gives 65, which clears the 55 threshold used below.
            double rawRotationScore = (ac.WeeklyHalfDeviationRotation ? 35.0 : 0.0)
                                      + (ac.RthOpenCaptured && ac.RthOpenInsidePriorValue ? 30.0 : 0.0)
                                      + (ac.PriceInsideCurrentDayValue ? 12.0 : 0.0)
                                      + (Math.Abs(ac.Rolling60Slope) <= 0.15 ? 10.0 : 0.0);
            RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.V257Snapshot profile15Ref = snap == null ? null : (v257SnapshotByBar.ContainsKey(snap.BarIndex) ? v257SnapshotByBar[snap.BarIndex] : null);
            // The day type comes from the per-bar V257 snapshot when one exists for this bar
            // index; otherwise it is "DAYTYPE_NA", which gets no bonus.
            string dayStructure = profile15Ref == null ? "DAYTYPE_NA" : (profile15Ref.VwapDayType ?? "DAYTYPE_NA");
            if (dayStructure.Contains("ROTATION") || dayStructure.Contains("BALANCE")) rawRotationScore += 15.0;
            ac.RotationScore = Math.Min(100.0, rawRotationScore);
            // Provisional rotation applies only before the RTH open is captured.
            ac.ProvisionalRotation = !ac.RthOpenCaptured && ac.RotationScore >= 55;
            bool v262RotationCandidate = ac.RthOpenCaptured && ac.RotationScore >= 55.0;
            // Before the RTH open the state is overwritten on every bar with CANDIDATE or IDLE.
            // After the open, only those two states can enter ACTIVE_BUILD, so failed and
            // post-failure states are left alone here.
            if (!ac.RthOpenCaptured) v262RotationLifecycleState = ac.ProvisionalRotation ? "ROTATION_CANDIDATE" : "ROTATION_IDLE";
            else if (v262RotationCandidate)
            {
                // Entering the build stage arms rotation, stamps the confirm bar and seeds the
                // envelope from prior-day VAH/VAL, using this bar's high or low for whichever is
                // NaN. It also clears any pending break candidate.
                if (v262RotationLifecycleState == "ROTATION_IDLE" || v262RotationLifecycleState == "ROTATION_CANDIDATE")
                {
                    v262RotationLifecycleState = "ROTATION_ACTIVE_BUILD";
                    v262RotationActiveTransitions++;
                    v262RotationConfirmBar = snap.BarIndex;
                    v259RotationArmed = true;
                    v259RotationArmedBar = snap.BarIndex;
                    v259RotationHigh = !double.IsNaN(v259PriorDayVah) ? v259PriorDayVah : snap.High;
                    v259RotationLow = !double.IsNaN(v259PriorDayVal) ? v259PriorDayVal : snap.Low;
                    v262RotationEnvelopeFrozen = false;
                    v262RotationBreakCandidateSide = 0;
                    v262RotationBreakConfirmCount = 0;
                }
            }

            // During the build stage the envelope only widens; once the bar index is 30 or more
            // past the confirm bar, it freezes and the state becomes ROTATION_ACTIVE.
            if (v262RotationLifecycleState == "ROTATION_ACTIVE_BUILD")
            {
                // Expand the prior-value envelope only until the build horizon is complete.
                v259RotationHigh = Math.Max(v259RotationHigh, snap.High);
                v259RotationLow = Math.Min(v259RotationLow, snap.Low);
                if (snap.BarIndex - v262RotationConfirmBar >= 30)
                {
                    v262RotationLifecycleState = "ROTATION_ACTIVE";
                    v262RotationEnvelopeFrozen = true;
                }
            }
            // Both build and active states count as rotation mode; this is recomputed after the
            // failure step below because that step can change the state.
            ac.RotationMode = v262RotationLifecycleState == "ROTATION_ACTIVE_BUILD" || v262RotationLifecycleState == "ROTATION_ACTIVE";
            ac.RthRotationConfirmed = ac.RotationMode;
            ac.RotationLifecycleState = v262RotationLifecycleState;
            // A negative confirm bar gives an age of 0.
            ac.RotationLifecycleAgeBars = v262RotationConfirmBar < 0 ? 0 : Math.Max(0, snap.BarIndex - v262RotationConfirmBar);

            // "At" prior VAL or VAH means the close is within 8 ticks of it, for example 6 ticks
            // away at a tick size of 0.25 means 1.5 points.
            bool atPriorVal0 = !double.IsNaN(ac.PriorDayVal) && Math.Abs(snap.Close - ac.PriorDayVal) / TickSize <= 8.0;
            bool atPriorVah0 = !double.IsNaN(ac.PriorDayVah) && Math.Abs(snap.Close - ac.PriorDayVah) / TickSize <= 8.0;
            // loc sums signed votes from the evidence below. Each vote past its threshold also
            // counts toward the long or short tally, and those tallies feed the agreement count
            // and the conflict flag.
            double loc = 0; int evidenceCount = 0; int longVotes0 = 0; int shortVotes0 = 0;
            // 1. IMMEDIATE DAY CONTEXT EDGE
            double immediateVal = !double.IsNaN(ac.PriorDayVal) ? ac.PriorDayVal : val;
            // Prior-day value area is preferred; each missing bound falls back to the current
            // day's bound.
            double immediateVah = !double.IsNaN(ac.PriorDayVah) ? ac.PriorDayVah : vah;
            double locationBlend = double.NaN;
            if (!double.IsNaN(immediateVal) && !double.IsNaN(immediateVah) && immediateVah > immediateVal)
            {
                // Blend is the close's position in the value range, clamped to 0..1; for example a
                // close 10 ticks above VAL in a 40-tick range gives 0.25.
                locationBlend = V260Clamp((snap.Close - immediateVal) / (immediateVah - immediateVal), 0, 1);
                double immVote = (locationBlend - 0.5) * AKR_V2_STALE_S;
                loc += immVote; ++evidenceCount; if (immVote > 10) ++longVotes0; else if (immVote < -10) ++shortVotes0;
            }
            // 2. CURRENT DAY ENVELOPE
            if (!double.IsNaN(val) && !double.IsNaN(vah) && vah > val)
            {
                // With a day blend of 0.25 the vote is (0.25 - 0.5) * 50 = -12.5, which passes -8
                // and adds a short vote.
                double dayBlend = V260Clamp((snap.Close - val) / (vah - val), 0, 1);
                double immVote = (dayBlend - 0.5) * 50.0;
                loc += immVote; ++evidenceCount; if (immVote > 8) ++longVotes0; else if (immVote < -8) ++shortVotes0;
            }
            // 3. MACRO & VWAP HORIZON EVIDENCE
            if (!double.IsNaN(ac.Rolling60Z)) { double horizonZ = V260Clamp(ac.Rolling60Z, -2, 2) / 2.0 * 12.0; loc += horizonZ; ++evidenceCount; if (horizonZ > 5) ++longVotes0; else if (horizonZ < -5) ++shortVotes0; }
            // Z values are clamped to plus or minus 2 and scaled: a Rolling60Z of 1.5 gives 9 (a
            // long vote past 5), and a DayZ of 2 gives 6 (a long vote past 3).
            if (!double.IsNaN(ac.DayZ)) { double dayZ = V260Clamp(ac.DayZ, -2, 2) / 2.0 * 6.0; loc += dayZ; ++evidenceCount; if (dayZ > 3) ++longVotes0; else if (dayZ < -3) ++shortVotes0; }
            // Proximity to prior VAL pushes the score down and proximity to prior VAH pushes it
            // up, each by V410BtMinLots.
            if (atPriorVal0) { loc -= V410BtMinLots; ++shortVotes0; ++evidenceCount; }
            if (atPriorVah0) { loc += V410BtMinLots; ++longVotes0; ++evidenceCount; }
            // Conflict means at least one long vote and at least one short vote on the same bar.
            ac.RotationLocationScore = V260Clamp(loc, -100, 100); ac.HorizonAgreementCount = Math.Max(longVotes0, shortVotes0); ac.HorizonConflict = longVotes0 > 0 && shortVotes0 > 0;
            // Actual range location only. The -100/+100 score measures persistence, not whether price is at the low or high.
            bool loc01 = !double.IsNaN(locationBlend) && locationBlend <= 0.38;
            // Both the range position (blend of at most 0.38 or at least 0.62) and a score of at
            // least 18 in magnitude are needed, and only in rotation mode, to mark a rotation low
            // or high.
            bool locHigh99 = !double.IsNaN(locationBlend) && locationBlend >= 0.62;
            ac.AtRotationLow = ac.RotationMode && loc01 && ac.RotationLocationScore <= -18.0;
            ac.AtRotationHigh = ac.RotationMode && locHigh99 && ac.RotationLocationScore >= 18.0;
            ac.RotationLocationState = !ac.RotationMode ? (ac.ProvisionalRotation ? "PROVISIONAL" : "ROTLOC_NA") : (ac.AtRotationLow ? "LOW" : (ac.AtRotationHigh ? "HIGH" : (ac.HorizonConflict ? "CONFLICT" : "MID")));

            bool longMacroCoverage = ac.MacroCoverageScore >= 63d;
            // The month-only side applies only when coverage is below 63, the month side is
            // nonzero, and both the 240-bar slope sign and v221Htf15TrendSide match it.
            int monthOnlyDay = !longMacroCoverage && ac.MonthSide != 0 && Math.Sign(ac.Rolling240Slope) == ac.MonthSide && v221Htf15TrendSide == ac.MonthSide ? ac.MonthSide : 0;
            // In rotation mode, macro bias outranks month-only, then neutral. Outside rotation, a
            // pre-RTH candidate comes first, then macro bias backed by a 240-bar slope beyond plus
            // or minus 0.05, then month-only, then TRANSITION.
            ac.DayMode = ac.RotationMode ? (ac.MacroBiasSide > 0 ? "ROTATION_MACRO_LONG" : (ac.MacroBiasSide < 0 ? "ROTATION_MACRO_SHORT" : (monthOnlyDay > 0 ? "ROTATION_MONTH_ONLY_LONG" : (monthOnlyDay < 0 ? "ROTATION_MONTH_ONLY_SHORT" : "ROTATION_NEUTRAL")))) : (ac.ProvisionalRotation ? "PRE_RTH_ROTATION_CANDIDATE" : (ac.MacroBiasSide > 0 && ac.Rolling240Slope > 0.05 ? "TREND_MACRO_LONG" : (ac.MacroBiasSide < 0 && ac.Rolling240Slope < -0.05 ? "TREND_MACRO_SHORT" : (monthOnlyDay > 0 ? "TREND_MONTH_ONLY_LONG" : (monthOnlyDay < 0 ? "TREND_MONTH_ONLY_SHORT" : "TRANSITION")))));
            // Outside rotation and with no provisional rotation, a 240-bar slope of at least 0.05
            // in magnitude sets the side by its sign; otherwise the month-only side is used.
            ac.PreferredSide = ac.RotationMode && ac.MacroBiasSide != 0 ? ac.MacroBiasSide : (ac.RotationMode ? monthOnlyDay : (!ac.ProvisionalRotation && Math.Abs(ac.Rolling240Slope) >= 0.05 ? Math.Sign(ac.Rolling240Slope) : monthOnlyDay));
            // Both scores start at V355DMinNativeConfidence, scale the macro push by confidence /
            // 100, add 18 for the matching edge or subtract 12 for the opposite edge, and subtract
            // 8 on conflict. The failure step below leaves these scores as they are.
            double reliability = ac.MacroBiasConfidence / 100.0; ac.LongCompatibility = V355DMinNativeConfidence + (ac.MacroBiasSide > 0 ? 28.0 * reliability : (ac.MacroBiasSide < 0 ? -25.0 * reliability : 0)) + ((ac.AtRotationLow) ? 18.0 : (ac.AtRotationHigh ? -12.0 : 0)) + ((ac.RthOpenInsidePriorValue && ac.RotationMode) ? 6.0 : 0) - ((ac.HorizonConflict) ? 8.0 : 0); ac.ShortCompatibility = V355DMinNativeConfidence + (ac.MacroBiasSide < 0 ? 28.0 * reliability : (ac.MacroBiasSide > 0 ? -25.0 * reliability : 0)) + ((ac.AtRotationHigh) ? 18.0 : (ac.AtRotationLow ? -12.0 : 0)) + ((ac.RthOpenInsidePriorValue && ac.RotationMode) ? 6.0 : 0) - ((ac.HorizonConflict) ? 8.0 : 0);

            // v259 failure detection: if the rotation is not broken, keep the same
            // solid envelope alive. Only a containment failure stamps the break.
            if (v262RotationLifecycleState == "ROTATION_ACTIVE" && v259RotationFailureSide == 0)
            {
                // Failure is only tested late in the session, by minute or by the NY_LATE phase.
                bool lateFailureWindow = minute >= V259LateMinute || AKV214TimePhase(snap.Time) == "NY_LATE";
                // An upside failure needs a close at least 4 ticks above the frozen rotation high
                // and above current VAH when VAH is known; the downside mirrors this.
                bool failUpSession = lateFailureWindow && !double.IsNaN(v259RotationHigh) && snap.Close >= v259RotationHigh + 4.0 * TickSize && (double.IsNaN(vah) || snap.Close > vah);
                bool failDownSession = lateFailureWindow && !double.IsNaN(v259RotationLow) && snap.Close <= v259RotationLow - 4.0 * TickSize && (double.IsNaN(val) || snap.Close < val);
                // If both sides qualify on the same bar, neither is taken.
                int candidateSide = failUpSession && !failDownSession ? 1 : (failDownSession && !failUpSession ? -1 : 0);
                if (candidateSide != 0)
                {
                    // The same side must qualify on two consecutive bars; a bar with no candidate
                    // clears the count, and a side switch restarts it at 1.
                    if (v262RotationBreakCandidateSide == candidateSide) ++v262RotationBreakConfirmCount;
                    else { v262RotationBreakCandidateSide = candidateSide; v262RotationBreakConfirmCount = 1; }
                    if (v262RotationBreakConfirmCount >= 2)
                    {
                        // Once a failure side is set, this block no longer runs, because it
                        // requires the failure side to be 0.
                        v259RotationFailureSide = candidateSide;
                        v262RotationFailureBar = snap.BarIndex;
                        v262RotationLifecycleState = candidateSide > 0 ? "ROTATION_FAILED_UP" : "ROTATION_FAILED_DOWN";
                        ++v262RotationFailureTransitions;
                    }
                }
                else { v262RotationBreakCandidateSide = 0; v262RotationBreakConfirmCount = 0; }
            }
            else if (v262RotationLifecycleState == "ROTATION_FAILED_UP" || v262RotationLifecycleState == "ROTATION_FAILED_DOWN")
            {
                // A failure bar is reported as FAILED_UP/DOWN; from the next bar onward it is POST_FAILURE_UP/DOWN.
                if (snap.BarIndex > v262RotationFailureBar) v262RotationLifecycleState = v259RotationFailureSide > 0 ? "ROTATION_POST_FAILURE_UP" : "ROTATION_POST_FAILURE_DOWN";
            }
            // Bars spent in a post-failure state are counted for the session statistics.
            if (v262RotationLifecycleState == "ROTATION_POST_FAILURE_UP" || v262RotationLifecycleState == "ROTATION_POST_FAILURE_DOWN") ++v262RotationPostFailureBars;
            ac.RotationMode = v262RotationLifecycleState == "ROTATION_ACTIVE_BUILD" || v262RotationLifecycleState == "ROTATION_ACTIVE";
            ac.RthRotationConfirmed = ac.RotationMode;
            ac.RotationLifecycleState = v262RotationLifecycleState;
            ac.RotationLifecycleAgeBars = v262RotationConfirmBar < 0 ? 0 : Math.Max(0, snap.BarIndex - v262RotationConfirmBar);
            // Outside rotation mode the earlier edge flags are cleared, and the location state
            // reports inactive or the post-failure direction.
            if (!ac.RotationMode) { ac.AtRotationLow = false; ac.AtRotationHigh = false; ac.RotationLocationState = v259RotationFailureSide == 0 ? "ROTLOC_INACTIVE" : (v259RotationFailureSide > 0 ? "POST_FAILURE_UP" : "POST_FAILURE_DOWN"); }
            // The failure side doubles as the continuation side handed to the next session.
            ac.RotationFailureSide = v259RotationFailureSide; ac.RotationFailureState = v262RotationLifecycleState; ac.NextSessionContinuationSide = v259RotationFailureSide;
            ac.ContextConfidence = Math.Min(100, V410BtMinLots + (ac.WeeklyHalfDeviationRotation ? 12.0 : 0) + (ac.RthOpenCaptured ? 15.0 : 0) + (ac.MacroBiasConfidence * 0.35) + (ac.MacroCoverageScore * V354StructureWeight) + ((ac.HorizonConflict) ? -12.0 : 5.0));
            // Confidence is capped at 72 whenever coverage is below 63, matching the cap applied
            // again after the order-flow step.
            if (ac.MacroCoverageScore < 63d) ac.ContextConfidence = Math.Min(72.0, ac.ContextConfidence);
            ac.SourceQuality = ac.MacroCoverageScore >= 99 ? "Q3_FULL_MONTH_QUARTER_YEAR" : (ac.MacroCoverageScore >= 63 ? "Q2_MONTH_QUARTER" : (ac.MacroCoverageScore >= 29 ? "Q1_MONTH_ONLY" : "Q0_MACRO_UNAVAILABLE"));
            // Failure continuation tags outrank all rotation tags; "AUC_CONTEXT_ONLY" is used only
            // outside rotation with no failure.
            ac.PreferredSetupTag = ac.RotationFailureSide > 0 ? "ROTATION_FAILURE_UP_CONTINUATION" : (ac.RotationFailureSide < 0 ? "ROTATION_FAILURE_DOWN_CONTINUATION" : (ac.RotationMode && ac.MacroBiasSide > 0 && ac.AtRotationLow ? "ROTATION_BUY_LOW_MACRO_LONG" : (ac.RotationMode && ac.MacroBiasSide < 0 && ac.AtRotationHigh ? "ROTATION_SELL_HIGH_MACRO_SHORT" : (ac.RotationMode && ac.MacroBiasSide > 0 ? "ROTATION_LONG_BIAS_WAIT_LOW" : (ac.RotationMode && ac.MacroBiasSide < 0 ? "ROTATION_SHORT_BIAS_WAIT_HIGH" : (ac.RotationMode ? "ROTATION_NEUTRAL_WAIT_EDGE" : "AUC_CONTEXT_ONLY"))))));
            // The context is attached to the snapshot here, which the order-flow step checks for;
            // the counters below tally bars by mode, bias, opportunity and failure.
            snap.V259AuctionContext = ac; if (ac.RotationMode) ++v259RotationBars; if (ac.MacroBiasSide > 0) ++v259MacroLongBars; else if (ac.MacroBiasSide < 0) ++v259MacroShortBars;
            if (ac.RotationMode && ac.MacroBiasSide > 0 && ac.AtRotationLow) ++v259RotationLongOpportunityBars; if (ac.RotationMode && ac.MacroBiasSide < 0 && ac.AtRotationHigh) ++v259RotationShortOpportunityBars;
            if (ac.RotationFailureSide > 0) ++v259RotationFailureUpBars; else if (ac.RotationFailureSide < 0) ++v259RotationFailureDownBars;
        }

        private void V259EnrichAuctionContextWithOrderFlow(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            // Runs only after the context has been built for this snapshot and feature data
            // exists.
            if (snap == null || f == null || snap.V259AuctionContext == null) return;
            RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.V259AuctionSnapshot ac = snap.V259AuctionContext;
            ac.ExhaustionSide = f.ExhaustionSide; ac.AbsorptionSide = f.AbsorptionSide; ac.AggressionFailureSide = f.AggressionFailureSide; ac.RejectionSide = f.RejectionSide;
            double longBonus = 0; double shortBonus = 0;
            // Each signed order-flow side adds to one side's bonus. Absorption adds 15, aggression
            // failure 12 and rejection 10, so rejection alone (10) does not reach the 12 needed
            // for supporting flow.
            if (f.ExhaustionSide > 0) longBonus += V356DMboSameSideEpisodeTicks; else if (f.ExhaustionSide < 0) shortBonus += V356DMboSameSideEpisodeTicks;
            if (f.AbsorptionSide > 0) longBonus += 15.0; else if (f.AbsorptionSide < 0) shortBonus += 15.0;
            if (f.AggressionFailureSide > 0) longBonus += 12.0; else if (f.AggressionFailureSide < 0) shortBonus += 12.0;
            if (f.RejectionSide > 0) longBonus += 10.0; else if (f.RejectionSide < 0) shortBonus += 10.0;
            // Compatibility is clamped to 0..100 after the bonus, so a large bonus cannot push it
            // past 100.
            ac.LongCompatibility = Math.Max(0, Math.Min(100, ac.LongCompatibility + longBonus));
            ac.ShortCompatibility = Math.Max(0, Math.Min(100, ac.ShortCompatibility + shortBonus));
            bool supportingLongFlow = longBonus >= 12.0;
            bool supportingShortFlow = shortBonus >= 12.0;
            // Setup tags are rewritten only for rotation-mode edges that have flow confirmation;
            // otherwise the tag from the build step stays.
            if (ac.RotationMode && ac.MacroBiasSide > 0 && ac.AtRotationLow && supportingLongFlow) ac.PreferredSetupTag = "ROTATION_BUY_LOW_MACRO_LONG_OF_CONFIRM";
            else if (ac.RotationMode && ac.MacroBiasSide < 0 && ac.AtRotationHigh && supportingShortFlow) ac.PreferredSetupTag = "ROTATION_SELL_HIGH_MACRO_SHORT_OF_CONFIRM";
            else if (ac.RotationMode && ac.MacroBiasSide > 0 && ac.AtRotationHigh && supportingShortFlow) ac.PreferredSetupTag = "COUNTERTREND_SELL_DEPRIORITIZED_MACRO_LONG";
            else if (ac.RotationMode && ac.MacroBiasSide < 0 && ac.AtRotationLow && supportingLongFlow) ac.PreferredSetupTag = "COUNTERTREND_BUY_DEPRIORITIZED_MACRO_SHORT";
            // Any supporting flow adds 8 confidence, and the cap of 72 is reapplied afterward so
            // flow cannot lift low-coverage contexts past it.
            ac.ContextConfidence = Math.Min(100, ac.ContextConfidence + ((supportingLongFlow || supportingShortFlow) ? 8.0 : 0));
            if (ac.MacroCoverageScore < 63d) ac.ContextConfidence = Math.Min(72.0, ac.ContextConfidence);
        }
        private V260OnlineStat V260GetStat(Dictionary<int, V260OnlineStat> map, int key)
        {
            // Creates and stores a new stat when the key is missing or mapped to null, so callers
            // always get a usable instance.
            V260OnlineStat stat; if (!map.TryGetValue(key, out stat) || stat == null) { stat = new V260OnlineStat(); map[key] = stat; } return stat;
        }
        private double V260Clamp(double value, double low, double high)
        {
            return Math.Max(low, Math.Min(high, value));
        }
        private void V260UpdateProfileGeometry(int barIndex, double close)
        {
            // At least three profile nodes and positive total volume are needed for the moments
            // below to mean anything.
            if (currentDay == null || currentDay.Nodes == null || currentDay.Nodes.Count < 3 || currentDay.TotalVolume <= 0) return;
            // Throttles recomputation to once every 5 bars after the last computed bar; cached
            // values are reused in between.
            if (barIndex - v260LastProfileGeometryBar < 5) return;
            v260LastProfileGeometryBar = barIndex;
            double totalVol = Math.Max(1.0, currentDay.TotalVolume);
            double entropy = 0; double centroid = 0; double aboveVol = 0, belowVol = 0;
            // Above and below volumes are split at the tick of the current close, not at the
            // profile POC, and the close's own tick counts toward neither.
            int pocTick = PriceToTickIndex(close);
            foreach (var kv in currentDay.Nodes)
            {
                double vol = kv.Value == null ? 0 : kv.Value.Volume; if (vol <= 0) continue;
                // Entropy and centroid use each node's share of total volume, and the centroid is
                // in tick-index units.
                double p = vol / totalVol; entropy -= p * Math.Log(Math.Max(1e-10, p)); centroid += kv.Key * p;
                if (kv.Key > pocTick) aboveVol += vol; else if (kv.Key < pocTick) belowVol += vol;
            }
            // Normalising by the log of the node count maps entropy to 0..1, where 1 means volume
            // is spread evenly over every node.
            entropy = currentDay.Nodes.Count <= 1 ? 0 : entropy / Math.Log(currentDay.Nodes.Count);
            double variance = 0; double thirdMoment = 0; long secondVol = 0;
            foreach (var kv in currentDay.Nodes)
            {
                double vol = kv.Value == null ? 0 : kv.Value.Volume; if (vol <= 0) continue;
                // Variance and the third moment are taken about the volume centroid to give skew
                // in tick units.
                double p = vol / totalVol; double d = kv.Key - centroid; variance += d * d * p; thirdMoment += d * d * d * p;
                // The second peak is the largest node at least 5 ticks away from the POC, so
                // shoulders right next to the POC are ignored.
                if (kv.Key != currentDay.PocTick && Math.Abs(kv.Key - currentDay.PocTick) >= 5 && vol > secondVol) { secondVol = (long)vol; }
            }
            double sd = Math.Sqrt(Math.Max(1e-6, variance));
            v260CachedDayEntropy = V260Clamp(entropy, 0, 1);
            v260CachedDayPocDominance = V260Clamp(currentDay.MaxNodeVolume / totalVol, 0, 1);
            v260CachedDaySkew = V260Clamp(thirdMoment / Math.Max(1e-6, sd * sd * sd), -5, 5);
            // Bimodality compares that second peak with the largest node, so for example 650
            // against 1000 gives 0.65, the DOUBLE_DISTRIBUTION threshold.
            v260CachedDayBimodality = V260Clamp(secondVol / Math.Max(1.0, currentDay.MaxNodeVolume), 0, 1);
            // Width is 0 when the day has no value-area levels.
            v260CachedDayValueWidth = currentDay.HasLevels ? Math.Abs(currentDay.VahTick - currentDay.ValTick) : 0;
            v260CachedDayAsymmetry = V260Clamp((aboveVol - belowVol) / Math.Max(1.0, aboveVol + belowVol), -1, 1);
            // Tags are checked in order. For example, entropy 0.40 with POC dominance 0.10 is
            // CONCENTRATED_BALANCE even if bimodality is high, and skew of at least 1 in magnitude
            // is checked only after the other three tags fail.
            v260CachedProfileTag = v260CachedDayEntropy <= 0.45 && v260CachedDayPocDominance >= 0.08 ? "CONCENTRATED_BALANCE" : (v260CachedDayBimodality >= 0.65 ? "DOUBLE_DISTRIBUTION" : (v260CachedDayEntropy >= 0.78 ? "DISTRIBUTED_AUCTION" : (Math.Abs(v260CachedDaySkew) >= 1.0 ? (v260CachedDaySkew > 0 ? "UPPER_SKEW" : "LOWER_SKEW") : "PROFILE_NORMAL")));
        }
        private void V265IncrementTrapReason(string reason)
        {
            if (string.IsNullOrEmpty(reason)) reason = "UNKNOWN";
            // TryGetValue leaves old at 0 for a new reason, so the first occurrence stores 1.
            int old; v265TrapReasonCounts.TryGetValue(reason, out old); v265TrapReasonCounts[reason] = old + 1;
        }
        private void V265WriteTrapReason(BarOfSnapshot snap, string eventType, string reason, int side, int candidateBar, double candidatePrice, int age, double moveTicks, bool reclaim, bool response, double ratio, double distance, double volume)
        {
            // Reasons outside the research window are neither counted nor written.
            if (snap == null || !V250InsideResearchWindow(snap.Time)) return;
            V265IncrementTrapReason(reason);
            // The count is kept even when no writer is open; only the row output is skipped.
            if (v265TrapReasonWriter == null) return;
            List<string> values = new List<string>();
            // Column order here must line up with the header count passed to V225WriteRow.
            values.Add(V225ResearchSchemaVersion); values.Add(v225ResearchRunId); values.Add(eventType ?? "NONE"); values.Add(V225I(v265TrapCandidateId)); values.Add(V225T(snap.Time)); values.Add(V225D(snap.Time)); values.Add(V225I(snap.BarIndex)); values.Add(V225I(candidateBar)); values.Add(V225I(side)); values.Add(V225F(candidatePrice)); values.Add(V225I(age)); values.Add(V225F(moveTicks)); values.Add(V225B(reclaim)); values.Add(V225B(response)); values.Add(V225F(ratio)); values.Add(V225F(distance)); values.Add(V225F(volume)); values.Add(reason ?? "UNKNOWN"); values.Add("PERSISTENT_MAX6|NO_SAME_BAR_CONFIRM|REASON_TERMINAL_LEDGER");
            V225WriteRow(v265TrapReasonWriter, values, v265TrapReasonHeaderCount, "V265_TRAP_REASON"); ++v265TrapReasonRows;
        }

        private void V265ClearTrapCandidate()
        {
            // Start bar -1 and start price NaN mark that no trap candidate is active.
            v262TrapCandidateSide = 0; v262TrapCandidateBars = 0; v262TrapCandidateVolume = 0; v262TrapCandidateDistanceTicks = 0; v263TrapCandidateStartBar = -1; v263TrapCandidateStartPrice = double.NaN;
            v265TrapCandidateLastEvidenceBar = -1; v265TrapCandidatePeakRatio = 0; v265TrapCandidatePeakDistance = 0;
        }
    }
}
