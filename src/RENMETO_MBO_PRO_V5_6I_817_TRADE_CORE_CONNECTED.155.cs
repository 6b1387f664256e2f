#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        private sealed class V259AuctionSnapshot
        {
            public int BarIndex;
            public DateTime Time;
            public double Price;
            public double Rolling15Vwap = double.NaN, Rolling15Std = double.NaN, Rolling15Z = double.NaN, Rolling15Slope;
            public double Rolling60Vwap = double.NaN, Rolling60Std = double.NaN, Rolling60Z = double.NaN, Rolling60Slope;
            public double Rolling240Vwap = double.NaN, Rolling240Std = double.NaN, Rolling240Z = double.NaN, Rolling240Slope;
            public double DayVwap = double.NaN, DayStd = double.NaN, DayZ = double.NaN, DaySlope;
            public double WeekVwap = double.NaN, WeekStd = double.NaN, WeekZ = double.NaN, WeekSlope;
            public double MonthVwap = double.NaN, MonthStd = double.NaN, MonthZ = double.NaN, MonthSlope;
            public double QuarterVwap = double.NaN, QuarterStd = double.NaN, QuarterZ = double.NaN, QuarterSlope;
            public double YearVwap = double.NaN, YearStd = double.NaN, YearZ = double.NaN, YearSlope;
            public bool QuarterCoverageComplete, YearCoverageComplete;
            public string WeekBandZone = "W_NA", MonthBandZone = "M_NA", QuarterBandZone = "Q_NA", YearBandZone = "Y_NA";
            public int MonthSide, QuarterSide, YearSide;
            public double MacroCoverageScore;
            public string MacroCoverageTier = "MACRO_NONE";
            public int MacroBiasSide;
            public double MacroBiasScore, MacroBiasConfidence;
            public string LongTermStack = "MACRO_NA";
            public bool WeeklyHalfDeviationRotation;
            public bool RthOpenCaptured, RthOpenInsidePriorValue;
            public double RthOpenPrice = double.NaN, PriorDayVah = double.NaN, PriorDayVal = double.NaN;
            public bool PriceInsideCurrentDayValue;
            public string AuctionPhase = "PRE_RTH";
            public double RotationScore;
            public bool ProvisionalRotation, RotationMode, RthRotationConfirmed;
            public string RotationLifecycleState = "ROTATION_IDLE";
            public int RotationLifecycleAgeBars;
            public double RotationLocationScore;
            public int HorizonAgreementCount;
            public bool HorizonConflict, AtRotationLow, AtRotationHigh;
            public string RotationLocationState = "ROTLOC_NA";
            public string DayMode = "DAYMODE_NA";
            public int PreferredSide;
            public double LongCompatibility, ShortCompatibility;
            public int RotationFailureSide;
            public string RotationFailureState = "ROTATION_NA";
            public int NextSessionContinuationSide;
            public double ContextConfidence;
            public string SourceQuality = "Q0_MACRO_UNAVAILABLE";
            public string PreferredSetupTag = "AUC_NONE";
            public int ExhaustionSide, AbsorptionSide, AggressionFailureSide, RejectionSide;
        }

        // Volume-weighted average price over the last N bars (typical price, bar volume), with its
        // volume-weighted standard deviation and the per-bar slope of the VWAP over a lookback.
        private sealed class V259RollingVwap
        {
            private readonly int bars;
            private readonly Queue<double[]> window = new Queue<double[]>();
            private readonly List<double> history = new List<double>();
            private double sumV, sumPV, sumP2V;
            public double Vwap = double.NaN;
            public double StdDev = double.NaN;
            public double SlopePricePerBar;

            public V259RollingVwap(int bars) { this.bars = Math.Max(1, bars); }

            public void Add(int barIndex, double price, double volume, int slopeLookback)
            {
                window.Enqueue(new[] { price, volume });
                sumV += volume; sumPV += price * volume; sumP2V += price * price * volume;
                while (window.Count > bars) { double[] o = window.Dequeue(); sumV -= o[1]; sumPV -= o[0] * o[1]; sumP2V -= o[0] * o[0] * o[1]; }
                Vwap = sumPV / sumV;
                StdDev = Math.Sqrt(Math.Max(0.0, sumP2V / sumV - Vwap * Vwap));
                history.Add(Vwap);
                int lb = Math.Max(1, slopeLookback);
                while (history.Count > lb + 1) history.RemoveAt(0);
                SlopePricePerBar = history.Count < 2 ? 0.0 : (history[history.Count - 1] - history[0]) / (history.Count - 1);
            }
        }

        // Anchored VWAP of a calendar period (quarter, year): restarts when the period key changes.
        // CoverageComplete: the first observed trading day lies within maxStartGapDays of the period start.
        // Ready: the period holds at least slopeLookback bars.
        private sealed class V259PeriodVwap
        {
            private DateTime periodKey = DateTime.MinValue;
            private DateTime firstDay = DateTime.MinValue;
            private readonly List<double> history = new List<double>();
            private double sumV, sumPV, sumP2V;
            private int count;
            public double Vwap = double.NaN;
            public double StdDev = double.NaN;
            public double SlopePricePerBar;
            public bool Ready;
            public bool CoverageComplete;

            public void Add(DateTime key, DateTime tradingDay, int barIndex, double price, double volume, int slopeLookback, int maxStartGapDays)
            {
                if (key != periodKey)
                {
                    periodKey = key; firstDay = tradingDay.Date; history.Clear();
                    sumV = sumPV = sumP2V = 0; count = 0;
                    Vwap = double.NaN; StdDev = double.NaN; SlopePricePerBar = 0; Ready = false;
                    CoverageComplete = (firstDay - key.Date).TotalDays <= maxStartGapDays;
                }
                count++;
                sumV += volume; sumPV += price * volume; sumP2V += price * price * volume;
                Vwap = sumPV / sumV;
                StdDev = Math.Sqrt(Math.Max(0.0, sumP2V / sumV - Vwap * Vwap));
                history.Add(Vwap);
                int lb = Math.Max(1, slopeLookback);
                while (history.Count > lb + 1) history.RemoveAt(0);
                SlopePricePerBar = history.Count < 2 ? 0.0 : (history[history.Count - 1] - history[0]) / (history.Count - 1);
                Ready = count >= lb;
            }
        }

        private sealed class V260CausalSnapshot
        {
            public double AggressiveBuyerAveragePrice = double.NaN, AggressiveSellerAveragePrice = double.NaN;
            public double TrappedBuyerVolume, TrappedSellerVolume;
            public int TrappedInventorySide;
            public double TrappedInventoryScore, TrappedInventoryRatio, TrappedInventoryDistanceTicks;
            public int TrappedInventoryDurationBars;
            public bool TrappedInventoryConfirmed;
            public string TrappedInventoryTag = "TRAP_NONE";
            public int TrapCandidateBar = -1, TrapConfirmBar = -1, TrapConfirmDelayBars;
            public double TrapMoveBeforeConfirmationTicks;
            public bool TrapReclaimConfirmed, TrapOppositeResponseConfirmed;
            public string TrapResolutionReason = "NONE";
            public int DeltaRunSide, DeltaRunLength, DeltaPersistence3, DeltaPersistence5;
            public double VolumeSurpriseZ;
            public int SequenceSide;
            public double SequenceScore;
            public string SequenceTag = "SEQ_NONE";
            public int LastResponseEventSide;
            public string LastResponseState = "RESPONSE_NA";
        }

        private sealed class V260PendingResponse
        {
            public string Key;
            public string EpisodeKey;
            public string EventCode;
            public int Side;
            public int SourceBar;
            public DateTime SourceTime;
            public double SourcePrice;
            public double EventScore;
            public string ScoreBucket;
            public string Session;
            public string Regime;
            public string VolatilityBucket;
            public string EdgeTag;
            public string SequenceTag;
            public string SourceQuality;
            public double AtrTicks;
            public double ExpectedTicks;
            public string ExpectedModel;
            public int ExpectedBaselineSamples;
            public bool InResearchWindow;
        }

        // Online (Welford) mean and variance of the values added.
        private sealed class V260OnlineStat
        {
            public int N;
            public double Mean;
            private double m2;
            public double Variance { get { return N < 2 ? 0.0 : m2 / (N - 1); } }
            public double StdDev { get { return Math.Sqrt(Variance); } }
            public void Add(double value)
            {
                N++;
                double d = value - Mean;
                Mean += d / N;
                m2 += d * (value - Mean);
            }
        }
    }
}
