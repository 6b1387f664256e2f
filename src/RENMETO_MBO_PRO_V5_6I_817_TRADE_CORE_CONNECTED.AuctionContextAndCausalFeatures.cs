/*
 * Builds per-bar auction-context and causal-feature records and writes them as research CSV rows.
 * V259RollingVwap keeps a fixed window of bars. V259PeriodVwap accumulates from the start of a
 * period until its key changes. V260OnlineStat accumulates without limit. Each helper changes only
 * through one Add call per value, so its results depend on call order. The two writers read the
 * V259AuctionContext or V260CausalContext attached to a BarOfSnapshot and write one row whose
 * values must follow the order of the matching header list.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Per-bar auction context that V259WriteAuctionContext writes as one row. Doubles start as
        /// NaN and tags start as placeholders such as W_NA, MACRO_NONE or PRE_RTH, so a field that
        /// is never set still exports as a recognisable not-available value. Slopes, sides, counts
        /// and scores start at 0.
        /// </summary>
        private sealed class V259AuctionSnapshot
        {
            public int BarIndex;
            public DateTime Time;
            public double Price;
            /// <summary>
            /// Each horizon has the same four values in the same order (VWAP, standard deviation, Z
            /// and slope), and the export writes them in that order for every horizon.
            /// </summary>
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
            /// <summary>
            /// Window length in bars, at least 1 even when the constructor receives 0 or a negative
            /// count.
            /// </summary>
            private readonly int bars;
            /// <summary>
            /// Each entry stores {price, volume}, so the exact contribution of a bar can be
            /// subtracted when it leaves the window.
            /// </summary>
            private readonly Queue<double[]> window = new Queue<double[]>();
            /// <summary>
            /// Recent VWAP values, trimmed to slopeLookback + 1 entries, from which the slope is
            /// taken.
            /// </summary>
            private readonly List<double> history = new List<double>();
            /// <summary>
            /// Running sums of volume, price*volume and price²*volume over the window. VWAP is
            /// sumPV/sumV and the variance is sumP2V/sumV − VWAP².
            /// </summary>
            private double sumV, sumPV, sumP2V;
            public double Vwap = double.NaN;
            public double StdDev = double.NaN;
            public double SlopePricePerBar;

            public V259RollingVwap(int bars) { this.bars = Math.Max(1, bars); }

            public void Add(int barIndex, double price, double volume, int slopeLookback)
            {
                // The new bar enters the sums before the oldest bars are dropped, so after each
                // call the sums cover exactly the last `bars` entries, or fewer while the window
                // is still filling.
                window.Enqueue(new[] { price, volume });
                sumV += volume; sumPV += price * volume; sumP2V += price * price * volume;
                while (window.Count > bars) { double[] o = window.Dequeue(); sumV -= o[1]; sumPV -= o[0] * o[1]; sumP2V -= o[0] * o[0] * o[1]; }
                // When every bar in the window has zero volume, sumV is 0 and Vwap and StdDev come
                // out NaN.
                Vwap = sumPV / sumV;
                // The clamp at 0 stops floating-point cancellation from producing the square root
                // of a tiny negative number. Example: two bars at 100 and 102 with equal volume
                // give VWAP 101, a mean square of 10202 and a variance of 10202 − 10201 = 1, so
                // StdDev is 1.
                StdDev = Math.Sqrt(Math.Max(0.0, sumP2V / sumV - Vwap * Vwap));
                history.Add(Vwap);
                // The slope spans up to lb bars. With lb = 5 the history holds 6 VWAPs and the
                // slope is (newest − oldest) / 5 price units per bar. Until two values exist the
                // slope is 0.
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
            /// <summary>
            /// Key of the period being accumulated. DateTime.MinValue means none yet, so the first
            /// Add always starts a new period.
            /// </summary>
            private DateTime periodKey = DateTime.MinValue;
            /// <summary>
            /// Trading day of the first bar seen in the current period, used only for the coverage
            /// test.
            /// </summary>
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
                // A new key clears all sums, history and flags, so the VWAP is anchored at the
                // first bar of each period and never mixes two periods.
                if (key != periodKey)
                {
                    periodKey = key; firstDay = tradingDay.Date; history.Clear();
                    sumV = sumPV = sumP2V = 0; count = 0;
                    Vwap = double.NaN; StdDev = double.NaN; SlopePricePerBar = 0; Ready = false;
                    // Coverage is decided once, at the first bar of the period, and kept until the
                    // key changes. Example: a quarter keyed Jan 1 and first seen on Jan 3 has a
                    // 2-day gap, so it is complete when maxStartGapDays is 2 or more. A series
                    // that starts mid-quarter stays incomplete for that whole quarter.
                    CoverageComplete = (firstDay - key.Date).TotalDays <= maxStartGapDays;
                }
                count++;
                sumV += volume; sumPV += price * volume; sumP2V += price * price * volume;
                Vwap = sumPV / sumV;
                StdDev = Math.Sqrt(Math.Max(0.0, sumP2V / sumV - Vwap * Vwap));
                history.Add(Vwap);
                // The slope arithmetic is the same as in V259RollingVwap: up to lb + 1 VWAPs are
                // kept, and the slope is the newest minus the oldest, divided by their distance in
                // bars.
                int lb = Math.Max(1, slopeLookback);
                while (history.Count > lb + 1) history.RemoveAt(0);
                SlopePricePerBar = history.Count < 2 ? 0.0 : (history[history.Count - 1] - history[0]) / (history.Count - 1);
                // Ready turns true on the lb-th bar of the period. At that point the history holds
                // lb values, so the slope uses its full lb-bar span only from the next bar onward.
                Ready = count >= lb;
            }
        }

        /// <summary>
        /// Per-bar causal order-flow features, written in field order by V260WriteCausalFeature.
        /// TrapCandidateBar and TrapConfirmBar start at -1, and the aggressor average prices start
        /// at NaN, until a value is assigned.
        /// </summary>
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

        /// <summary>
        /// Source details of an event whose later response is tracked. The field names match the
        /// source columns of V260ResponseLedgerHeader: key, episode, event code, side, score and
        /// bucket, session, regime, volatility, expected-move model and research-window flag.
        /// </summary>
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
            /// <summary>
            /// N counts the values added so far, and Mean is their running mean.
            /// </summary>
            public int N;
            public double Mean;
            private double m2;
            /// <summary>
            /// Sample variance with an N − 1 divisor. It is reported as 0 until two values exist,
            /// so no division by zero can occur.
            /// </summary>
            public double Variance { get { return N < 2 ? 0.0 : m2 / (N - 1); } }
            public double StdDev { get { return Math.Sqrt(Variance); } }
            /// <summary>
            /// Welford update: m2 grows by the deviation from the old mean times the deviation from
            /// the new mean. Example: adding 2 and then 4 gives Mean 3, m2 = 2·1 = 2, Variance 2
            /// and StdDev about 1.414.
            /// </summary>
            public void Add(double value)
            {
                N++;
                double d = value - Mean;
                Mean += d / N;
                m2 += d * (value - Mean);
            }
        }
        /// <summary>
        /// Column names of the auction-context CSV. V259WriteAuctionContext writes its values in
        /// exactly this order, so any column added here needs its value at the same position there.
        /// </summary>
        private List<string> V259AuctionContextHeader()
        {
            return new List<string> { "SchemaVersion","RunId","Time","TradingDay","BarIndex","Price",
                "Rolling15Vwap","Rolling15Std","Rolling15Z","Rolling15Slope","Rolling60Vwap","Rolling60Std","Rolling60Z","Rolling60Slope",
                "Rolling240Vwap","Rolling240Std","Rolling240Z","Rolling240Slope","DayVwap","DayStd","DayZ","DaySlope",
                "WeekVwap","WeekStd","WeekZ","WeekSlope","WeekBandZone","MonthVwap","MonthStd","MonthZ","MonthSlope","MonthBandZone","MonthSide",
                "QuarterVwap","QuarterStd","QuarterZ","QuarterSlope","QuarterBandZone","QuarterSide","QuarterCoverageComplete",
                "YearVwap","YearStd","YearZ","YearSlope","YearBandZone","YearSide","YearCoverageComplete",
                "MacroCoverageScore","MacroCoverageTier","MacroBiasSide","MacroBiasScore","MacroBiasConfidence","LongTermStack",
                "WeeklyHalfDeviationRotation","RthOpenCaptured","RthOpenPrice","RthOpenInsidePriorValue","PriorDayVah","PriorDayVal","PriceInsideCurrentDayValue",
                "AuctionPhase","RotationScore","ProvisionalRotation","RotationMode","RthRotationConfirmed","RotationLifecycleState","RotationLifecycleAgeBars",
                "RotationLocationScore","RotationLocationState","HorizonAgreementCount","HorizonConflict","AtRotationLow","AtRotationHigh",
                "RotationFailureSide","RotationFailureState","NextSessionContinuationSide","DayMode","PreferredSide","PreferredSetupTag",
                "LongCompatibility","ShortCompatibility","ContextConfidence","SourceQuality",
                "ExhaustionSide","AbsorptionSide","AggressionFailureSide","RejectionSide","Policy" };
        }

        private void V259WriteAuctionContext(BarOfSnapshot snap)
        {
            // Nothing is written unless there is an open writer, a snapshot carrying auction
            // context, and a bar time inside the research window.
            if (v259AuctionContextWriter == null || snap == null || snap.V259AuctionContext == null || !V250InsideResearchWindow(snap.Time)) return;
            V259AuctionSnapshot a = snap.V259AuctionContext;
            // Times, dates, ints, doubles and bools go through the V225T, V225D, V225I, V225F and
            // V225B formatters, while tag strings are written as stored. The closing constant
            // fills the Policy column.
            List<string> v = new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, V225T(a.Time), V225D(a.Time), V225I(a.BarIndex), V225F(a.Price),
                V225F(a.Rolling15Vwap), V225F(a.Rolling15Std), V225F(a.Rolling15Z), V225F(a.Rolling15Slope), V225F(a.Rolling60Vwap), V225F(a.Rolling60Std), V225F(a.Rolling60Z), V225F(a.Rolling60Slope),
                V225F(a.Rolling240Vwap), V225F(a.Rolling240Std), V225F(a.Rolling240Z), V225F(a.Rolling240Slope), V225F(a.DayVwap), V225F(a.DayStd), V225F(a.DayZ), V225F(a.DaySlope),
                V225F(a.WeekVwap), V225F(a.WeekStd), V225F(a.WeekZ), V225F(a.WeekSlope), a.WeekBandZone, V225F(a.MonthVwap), V225F(a.MonthStd), V225F(a.MonthZ), V225F(a.MonthSlope), a.MonthBandZone, V225I(a.MonthSide),
                V225F(a.QuarterVwap), V225F(a.QuarterStd), V225F(a.QuarterZ), V225F(a.QuarterSlope), a.QuarterBandZone, V225I(a.QuarterSide), V225B(a.QuarterCoverageComplete),
                V225F(a.YearVwap), V225F(a.YearStd), V225F(a.YearZ), V225F(a.YearSlope), a.YearBandZone, V225I(a.YearSide), V225B(a.YearCoverageComplete),
                V225F(a.MacroCoverageScore), a.MacroCoverageTier, V225I(a.MacroBiasSide), V225F(a.MacroBiasScore), V225F(a.MacroBiasConfidence), a.LongTermStack,
                V225B(a.WeeklyHalfDeviationRotation), V225B(a.RthOpenCaptured), V225F(a.RthOpenPrice), V225B(a.RthOpenInsidePriorValue), V225F(a.PriorDayVah), V225F(a.PriorDayVal), V225B(a.PriceInsideCurrentDayValue),
                a.AuctionPhase, V225F(a.RotationScore), V225B(a.ProvisionalRotation), V225B(a.RotationMode), V225B(a.RthRotationConfirmed), a.RotationLifecycleState, V225I(a.RotationLifecycleAgeBars),
                V225F(a.RotationLocationScore), a.RotationLocationState, V225I(a.HorizonAgreementCount), V225B(a.HorizonConflict), V225B(a.AtRotationLow), V225B(a.AtRotationHigh),
                V225I(a.RotationFailureSide), a.RotationFailureState, V225I(a.NextSessionContinuationSide), a.DayMode, V225I(a.PreferredSide), a.PreferredSetupTag,
                V225F(a.LongCompatibility), V225F(a.ShortCompatibility), V225F(a.ContextConfidence), a.SourceQuality,
                V225I(a.ExhaustionSide), V225I(a.AbsorptionSide), V225I(a.AggressionFailureSide), V225I(a.RejectionSide),
                "RESEARCH_ONLY|CAUSAL_BAR_CLOSE|MACRO_GATED_BY_COVERAGE" };
            // The row is passed with the header's column count and a record tag. The row counter
            // advances after every call that reaches this point.
            V225WriteRow(v259AuctionContextWriter, v, v259AuctionContextHeaderCount, "V259_AUCTION_CONTEXT");
            v259AuctionContextRows++;
        }

        /// <summary>
        /// Causal-feature CSV columns. The seven Day* and DayProfileTag columns near the end come
        /// from cached day-profile fields rather than from the snapshot.
        /// </summary>
        private List<string> V260CausalFeatureHeader()
        {
            return new List<string> { "SchemaVersion","RunId","Time","TradingDay","BarIndex","Close","Delta",
                "AggressiveBuyerAveragePrice","AggressiveSellerAveragePrice","TrappedBuyerVolume","TrappedSellerVolume",
                "TrappedInventorySide","TrappedInventoryScore","TrappedInventoryRatio","TrappedInventoryDistanceTicks","TrappedInventoryDurationBars",
                "TrappedInventoryConfirmed","TrappedInventoryTag","TrapCandidateBar","TrapConfirmBar","TrapConfirmDelayBars","TrapMoveBeforeConfirmationTicks",
                "TrapReclaimConfirmed","TrapOppositeResponseConfirmed","TrapResolutionReason",
                "DeltaRunSide","DeltaRunLength","DeltaPersistence3","DeltaPersistence5","PersistenceBucket","VolumeSurpriseZ",
                "SequenceSide","SequenceScore","SequenceTag","LastResponseEventSide","LastResponseState",
                "DayEntropy","DayPocDominance","DaySkew","DayBimodality","DayValueWidthTicks","DayAsymmetry","DayProfileTag","Policy" };
        }

        /// <summary>
        /// Column list of the response ledger. It contains the source fields of the event, then
        /// Mfe, Mae and Net columns for 3, 5 and 10 bars, followed by the response-state and
        /// horizon-status columns.
        /// </summary>
        private List<string> V260ResponseLedgerHeader()
        {
            return new List<string> { "SchemaVersion","RunId","ResponseKey","EpisodeKey","SourceTime","TradingDay","SourceBar","Side",
                "EventCode","EventScore","ScoreBucket","VolatilityBucket","AtrTicks","ExpectedTicks","ExpectedModel","ExpectedBaselineSamples",
                "SourceQuality","Session","Regime","EdgeTag","SequenceTag","UsableBars","SourceBarsSeen",
                "Mfe3Bars","Mae3Bars","Net3Bars","Mfe5Bars","Mae5Bars","Net5Bars","Mfe10Bars","Mae10Bars","Net10Bars","DeficitTicks",
                "ResponseState","Mfe5BarsLess1T","Mfe5BarsLess2T","Mfe5BarsLess4T","HorizonStatus" };
        }

        private void V260WriteCausalFeature(BarOfSnapshot snap)
        {
            // The gating matches the auction-context writer: the writer, the snapshot, its
            // attached causal context and a time inside the research window must all be present.
            if (v260CausalFeatureWriter == null || snap == null || snap.V260CausalContext == null || !V250InsideResearchWindow(snap.Time)) return;
            V260CausalSnapshot c = snap.V260CausalContext;
            // Time, bar index, close and delta come from the snapshot itself, and
            // PersistenceBucket is derived from the context by V260PersistenceBucket. The
            // day-profile values are the v260Cached* fields as they stand when this row is
            // written, not values stored with this snapshot.
            List<string> v = new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, V225T(snap.Time), V225D(snap.Time), V225I(snap.BarIndex), V225F(snap.Close), V225F(snap.Delta),
                V225F(c.AggressiveBuyerAveragePrice), V225F(c.AggressiveSellerAveragePrice), V225F(c.TrappedBuyerVolume), V225F(c.TrappedSellerVolume),
                V225I(c.TrappedInventorySide), V225F(c.TrappedInventoryScore), V225F(c.TrappedInventoryRatio), V225F(c.TrappedInventoryDistanceTicks), V225I(c.TrappedInventoryDurationBars),
                V225B(c.TrappedInventoryConfirmed), c.TrappedInventoryTag, V225I(c.TrapCandidateBar), V225I(c.TrapConfirmBar), V225I(c.TrapConfirmDelayBars), V225F(c.TrapMoveBeforeConfirmationTicks),
                V225B(c.TrapReclaimConfirmed), V225B(c.TrapOppositeResponseConfirmed), c.TrapResolutionReason,
                V225I(c.DeltaRunSide), V225I(c.DeltaRunLength), V225I(c.DeltaPersistence3), V225I(c.DeltaPersistence5), V260PersistenceBucket(c), V225F(c.VolumeSurpriseZ),
                V225I(c.SequenceSide), V225F(c.SequenceScore), c.SequenceTag, V225I(c.LastResponseEventSide), c.LastResponseState,
                V225F(v260CachedDayEntropy), V225F(v260CachedDayPocDominance), V225F(v260CachedDaySkew), V225F(v260CachedDayBimodality), V225F(v260CachedDayValueWidth), V225F(v260CachedDayAsymmetry), v260CachedProfileTag,
                "RESEARCH_ONLY|CAUSAL_BAR_CLOSE|NO_FUTURE_FIELDS" };
            // This writes the causal-feature row with that header's column count and its own
            // record tag, then advances the causal row counter.
            V225WriteRow(v260CausalFeatureWriter, v, v260CausalFeatureHeaderCount, "V260_CAUSAL_FEATURE");
            v260CausalFeatureRows++;
        }
    }
}

