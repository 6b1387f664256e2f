/*
 * Declares the private nested classes the indicator uses to carry research, regime, force,
 * order-flow and order-book values between its computations. Each class is a bag of public fields
 * with no logic apart from one shallow Clone method, so the rules a reader must keep live in the
 * field defaults. Many bar-index fields start at -1 or -1000000, unset prices at NaN, ages at -1
 * or 999, and text fields at placeholder labels such as NONE or Q0_UNAVAILABLE. Candidate and
 * observation classes pair context fields with outcome fields such as MfeTicks, MaeTicks, BarsHeld
 * and Finalized. V224FrozenSetupContext holds a reference to one V238ResearchFeatureSnapshot, and
 * V222RetestArm holds a reference to one V224FrozenSetupContext.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V2.38 / V2.50 / V2.54 / V2.55 Research Forensics

        private sealed partial class V238ResearchFeatureSnapshot
        {
            /// <summary>
            /// The value -1 lies below every bar index NinjaTrader assigns, since those start at 0.
            /// A test of BarIndex &lt; 0 therefore tells a snapshot that was never filled from one
            /// captured on the first bar.
            /// </summary>
            public int BarIndex = -1;
            /// <summary>
            /// DateTime.MinValue marks an unset time. Subtracting it from any real bar time gives a
            /// very large positive TimeSpan, so a "captured within the last N minutes" test fails
            /// for an unfilled snapshot.
            /// </summary>
            public DateTime Time = DateTime.MinValue;
            /// <summary>
            /// String fields start at a label instead of null. Calls such as Equals, Contains or
            /// concatenation on an unfilled snapshot do not throw a NullReferenceException, as long
            /// as nothing later assigns null to them.
            /// </summary>
            public string SetupFamily = "NONE";
            public string SetupCode = "NONE";
            public string SetupReason = "NONE";
            public string SetupLane = "NONE";
            public string SetupConfirmation = "NONE";
            public string SetupAlternatives = "NONE";
            public string DominantEventCode = "NONE";
            public string EpisodeKey = "NONE";
            /// <summary>
            /// This age starts at -1, while ages such as V252TkCrossAge start at 999, so the two
            /// kinds answer a recency test in opposite ways. With a limit of 5, the test -1 &lt;= 5
            /// passes but 999 &lt;= 5 fails. Check which sentinel a field uses before writing such
            /// a test.
            /// </summary>
            public int EpisodeAgeBars = -1;
            /// <summary>
            /// The text Q0_UNAVAILABLE is repeated as the default of many quality fields in this
            /// class and in the ones below. Any reader that compares a quality against that exact
            /// text relies on every copy staying spelled the same.
            /// </summary>
            public string AlignedSourceQuality = "Q0_UNAVAILABLE";
            public string EventStack = "NONE";
            public string SourceQuality = "Q0_UNAVAILABLE";
            public string TimePhase = "TIME_NA";

            public string V294FpQualityTag = "FPQ_NONE";
            /// <summary>
            /// NaN marks a price that was never found. Every &lt;, &gt; or == comparison with NaN
            /// is false, even NaN == NaN, so an unset price has to be detected with double.IsNaN.
            /// Arithmetic such as a distance from NaN also yields NaN.
            /// </summary>
            public double V294MaxRowDeltaPrice = double.NaN;
            public string V294ExtremeFailureTag = "FP_EXTREME_NONE";
            public string V294StackedImbalanceTag = "FP_STACK_NONE";
            public string V294TapeSequenceTag = "TSEQ_NONE";
            public string V294TapeQuality = "Q0_UNAVAILABLE";
            public string V294AuctionTag = "AUCT294_NONE";
            /// <summary>
            /// The initial-balance high, low and mid all start at NaN independently. Any range
            /// computed as high minus low stays NaN until both ends are set.
            /// </summary>
            public double V294InitialBalanceHigh = double.NaN;
            public double V294InitialBalanceLow = double.NaN;
            public double V294InitialBalanceMid = double.NaN;
            public string V294AuctionDayType = "DAYTYPE_NA";
            public string V294AuctionQuality = "Q0_UNAVAILABLE";
            public string FootprintSource = "NONE";
            public string FootprintQuality = "Q0_UNAVAILABLE";
            public double RejectionPrice = double.NaN;
            public string RejectionTag = "REJ_NONE";
            public string RejectionQuality = "Q0_UNAVAILABLE";
            public double SweepPrice = double.NaN;
            public string SweepTag = "SWP_NONE";
            public string SweepQuality = "Q0_UNAVAILABLE";
            public string ResearchEligibleEvents = "NONE";
            public string ChartEligibleEvents = "NONE";
            public string DeltaBarQuality = "Q0_UNAVAILABLE";
            public string DeltaBarTag = "DELTA_BAR_NONE";
            public double AbsorptionPrice = double.NaN;
            public string AbsorptionTag = "ABS_NONE";
            public string AbsorptionQuality = "Q0_UNAVAILABLE";
            public string AggressionFailureTag = "AGG_FAIL_NONE";
            public string AggressionFailureQuality = "Q0_UNAVAILABLE";
            public string PullStackTag = "PULL_STACK_NONE";
            public string PullStackQuality = "Q0_UNAVAILABLE";
            public string CvdDivergenceTag = "CVD_DIV_NONE";
            public string CvdDivergenceQuality = "Q0_UNAVAILABLE";
            public string LiquidityVacuumTag = "VACUUM_NONE";
            public string LiquidityVacuumQuality = "Q0_UNAVAILABLE";
            public string MarketSpeedTag = "SPEED_NA";
            public string MarketSpeedQuality = "Q0_UNAVAILABLE";
            public double DeltaLadderStartPrice = double.NaN;
            public double DeltaLadderEndPrice = double.NaN;

            public string DeltaLadderTag = "DL_CONSEC_NONE";
            public string LegacyDeltaLadderProxyTag = "DL_PROXY_NONE";

            public double DiagonalStartPrice = double.NaN;
            public double DiagonalEndPrice = double.NaN;
            public string DiagonalTag = "DIAG_IMB_NONE";

            public double TapeSweepStartPrice = double.NaN;
            public double TapeSweepEndPrice = double.NaN;
            public string TapeSweepSource = "NONE";
            public string TapeSweepQuality = "Q0_UNAVAILABLE";
            public string TapeSweepTag = "TAPE_SWEEP_NONE";

            public double IcebergPrice = double.NaN;
            public string IcebergClass = "ICE_NONE";
            public string IcebergQuality = "Q0_UNAVAILABLE";

            public double BigTradePrice = double.NaN;
            public string BigTradeTruth = "A_NONE";
            public string BigTradeQuality = "Q0_UNAVAILABLE";
            public double LegacyBigTradeProxyPrice = double.NaN;
            public string LegacyBigTradeProxyTag = "A_PROXY_NONE";
            public double LargeVapPrice = double.NaN;
            public string LargeVapTag = "VAP_NODE_NONE";
            public string DomFlowQuality = "Q0_UNAVAILABLE";
            public string DomFlowTag = "DOM_FLOW_NONE";

            public double UnfinishedAuctionPrice = double.NaN;
            public string UnfinishedAuctionTag = "UA_NONE";
            public double ExhaustionPrice = double.NaN;
            public string ExhaustionTag = "EXHAUST_NONE";
            public double DeltaPocPrice = double.NaN;
            public string DeltaPocTag = "DPOC_NONE";
            public string TrapTag = "TRAP_NONE";
            public string ConfluenceTag = "CONF_NONE";
            public string ConfluenceKind = "KIND_NA";
            public string ConfluenceRegime = "REG_NA";

            /// <summary>
            /// The V252 fields mix NaN-valued prices with integer ages that start at 999. An age of
            /// 999 is meant to read as far in the past: a test such as TkCrossAge &lt;= 3 fails
            /// until a real age is stored.
            /// </summary>
            public double V252Tenkan = double.NaN;
            public double V252Kijun = double.NaN;
            public double V252SpanA = double.NaN;
            public double V252SpanB = double.NaN;
            public int V252TkCrossAge = 999;
            public int V252CloudSwitchAge = 999;
            public double V252Box9High = double.NaN;
            public double V252Box9Low = double.NaN;
            public double V252Box9Mid = double.NaN;
            public double V252Box26High = double.NaN;
            public double V252Box26Low = double.NaN;
            public double V252Box26Mid = double.NaN;
            public double V252Box52High = double.NaN;
            public double V252Box52Low = double.NaN;
            public double V252Box52Mid = double.NaN;
            public double V252Box78High = double.NaN;
            public double V252Box78Low = double.NaN;
            public double V252Box78Mid = double.NaN;
            /// <summary>
            /// The nearest-level fields start at NONE, NaN or -1, so an unfilled record has no
            /// identifier, no price and no age that could pass a numeric test.
            /// </summary>
            public string V252NearestLevelId = "NONE";
            public string V252NearestLevelType = "NONE";
            public double V252NearestLevelPrice = double.NaN;
            /// <summary>
            /// The distance starts at NaN. In a nearest-by-distance search using d &lt; best, a NaN
            /// entry is never picked, because the comparison is false whatever best holds.
            /// </summary>
            public double V252NearestLevelDistanceTicks = double.NaN;
            public string V252NearestLevelState = "LEVEL_NA";
            public int V252NearestLevelAge = -1;
            public string V252NearestAnchorId = "NONE";
            public string V252NearestAnchorSource = "NONE";
            public int V252NearestAnchorAge = -1;
            public string V252TimeWindow = "TIME_NONE";
            /// <summary>
            /// The value 999 follows the same far-past convention as V252TkCrossAge, not the -1
            /// used by V252NearestLevelAge and V252NearestAnchorAge just above.
            /// </summary>
            public int V252NStructureAge = 999;
            public string V252NStructureTag = "N_NONE";
            public string V252NPhase = "N_PHASE_NONE";
            public string V252OfiSource = "OFI_NONE";
            public double V252OpeningRangeHigh = double.NaN;
            public double V252OpeningRangeLow = double.NaN;
            public string V252StrategyTags = "NONE";

            /// <summary>
            /// The V257 structure fields use the same convention as the V252 fields: text labels
            /// for states, and NaN for every price, distance, channel position and width. A
            /// distance is therefore not a usable number until it is set.
            /// </summary>
            public string V257InternalStructureEvent = "INTERNAL_NONE";
            public string V257StructureEvent = "STRUCT257_NONE";
            public string V257StructureVariant = "STRUCT257_NONE";
            public double V257ProtectedHigh = double.NaN;
            public double V257ProtectedLow = double.NaN;
            public double V257StructureSweepPrice = double.NaN;
            public string V257StructureSweepSource = "NONE";
            public string V257NearestPoolId = "NONE";
            public string V257NearestPoolType = "NONE";
            public double V257NearestPoolPrice = double.NaN;
            public double V257NearestPoolDistanceTicks = double.NaN;
            public string V257NearestPoolState = "POOL_NA";
            public string V257NearestFvgId = "NONE";
            public double V257NearestFvgLow = double.NaN;
            public double V257NearestFvgHigh = double.NaN;
            /// <summary>
            /// Distances in ticks for fair value gaps, order blocks, the trendline, the channel and
            /// MIDAS all start at NaN. Filtering with a finite limit, for example d &lt;= 8,
            /// rejects them until they are filled.
            /// </summary>
            public double V257NearestFvgDistanceTicks = double.NaN;
            public string V257NearestFvgState = "FVG_NA";
            public string V257NearestFvgOverlap = "NONE";
            public string V257NearestObId = "NONE";
            public double V257NearestObLow = double.NaN;
            public double V257NearestObHigh = double.NaN;
            public double V257NearestObDistanceTicks = double.NaN;
            public string V257NearestObState = "OB_NA";
            public string V257NearestObOverlap = "NONE";
            public string V257TrendlineState = "TL_NA";
            public double V257TrendlinePrice = double.NaN;
            public double V257TrendlineDistanceTicks = double.NaN;
            public string V257ChannelState = "CHANNEL_NA";
            public double V257ChannelPosition = double.NaN;
            public double V257ChannelWidthTicks = double.NaN;
            public string V257NearestMidasId = "NONE";
            public string V257NearestMidasSource = "NONE";
            public double V257NearestMidasVwap = double.NaN;
            public double V257NearestMidasDistanceTicks = double.NaN;
            public string V257NearestMidasState = "MIDAS_NA";
            public string V257VwapDayType = "DAYTYPE_NA";
            public string V257SetupTags = "NONE";

            /// <summary>
            /// The cluster price starts at NaN. The role, path and acceptance fields start at NA
            /// labels, and the rotation lifecycle starts at ROTATION_IDLE rather than an NA label.
            /// </summary>
            public double V262ClusterPrice = double.NaN;
            public string V262ClusterRole = "CLUSTER_NA";
            public string V262LongPathTag = "PATH_NA";
            public string V262ShortPathTag = "PATH_NA";
            public string V262AcceptanceState = "ACCEPT_NA";
            public string V262RotationLifecycleState = "ROTATION_IDLE";

            public string V263SequenceTag = "SEQ_NONE";
            public string V263LastResponseEventCode = "NONE";
            /// <summary>
            /// Like the V252 ages, the last-response age starts at 999. V263TrapConfirmDelayBars
            /// just below starts at -1 instead, so the two fields need different unset checks.
            /// </summary>
            public int V263LastResponseAgeBars = 999;
            public string V263LastResponseState = "RESP_NONE";
            public string V263SurpriseState = "SURPRISE_NA";
            public string V263TrapTag = "TRAPINV_NONE";
            public int V263TrapConfirmDelayBars = -1;
            public string V263EdgeDecayTag = "EDGEDECAY_NA";
            public string V263ExecutionQualityTag = "EXEC_NA";
            public string V263DataQualityTag = "DATA_Q0";

            public string V264ClusterRoleForSide = "CLUSTER_ROLE_NA";
            /// <summary>
            /// The role, priority and calibration fields start at RESEARCH_ONLY, NORMAL and OBSERVE
            /// rather than NONE. A snapshot that is never filled in therefore still carries those
            /// labels.
            /// </summary>
            public string V295ChampionEntryModel = "NONE";
            public string V295EventRole = "RESEARCH_ONLY";
            public string V295ResearchPriority = "NORMAL";
            public string V295CalibrationAction = "OBSERVE";
            public string V295CalibrationReason = "NONE";

            public string MboState = "MBO_OFF";
            public string MboQuality = "Q0_UNAVAILABLE";
            /// <summary>
            /// The age starts at double.MaxValue, so a freshness test such as MboSnapshotAgeMs
            /// &lt;= 500 fails and the order-book data counts as stale until a real age is stored.
            /// Multiplying this value by anything above 1 gives positive infinity.
            /// </summary>
            public double MboSnapshotAgeMs = double.MaxValue;
            public double MboBestBidWallPrice = double.NaN;
            public double MboBestAskWallPrice = double.NaN;
            /// <summary>
            /// The bid-wall, ask-wall and edge-wall prices each start at NaN on their own. Any one
            /// of them can stay unset while the others hold prices.
            /// </summary>
            public double MboEdgeWallPrice = double.NaN;
            public string MboEventStack = "MBO_NONE";
            public string MboWatchReason = "NONE";
            public string MboImpactCode = "MBO_NONE";
            public string MboImpactReason = "NONE";
            public double MboIcebergPrice = double.NaN;
            public string MboIcebergClass = "ICE_NONE";
            public string MboIceLifecycleCode = "ICE_NONE";
        }

        /// <summary>
        /// Holds one scored setup choice with its side, score, labels, source lane and V270 veto
        /// details. V270Vetoed starts false and the veto texts start at NONE, so a new option
        /// counts as not vetoed.
        /// </summary>
        private sealed class V238SetupOption
        {
            /// <summary>
            /// Side takes the integer default 0. This file does not assign meanings to other Side
            /// values, so read them from the code that sets them.
            /// </summary>
            public int Side;
            public double Score;
            public string Family = "NONE";
            public string Code = "NONE";
            public string Reason = "NONE";

            public string SourceLane = "BASE";
            public string V270VetoIds = "NONE";
            public string V270VetoScope = "NONE";
            public bool V270Vetoed;

            /// <summary>
            /// Returns a copy of the option made with MemberwiseClone.
            /// </summary>
            public V238SetupOption Clone()
            {
                // MemberwiseClone copies each field as it stands. Every field here is an int,
                // double, bool or string, and strings cannot be changed in place, so editing the
                // clone never alters the original. If a field of a mutable reference type is
                // added, the clone and the original would share that object.
                return (V238SetupOption)MemberwiseClone();
            }
        }

        /// <summary>
        /// Records one setup's side, score, price, edge and order-book confirmation fields for
        /// later study. BarIndex and Time take the language defaults 0 and DateTime.MinValue, not
        /// the -1 of V238ResearchFeatureSnapshot, so a BarIndex &lt; 0 test cannot spot an audit
        /// that was never filled.
        /// </summary>
        private sealed class V238ResearchSetupAudit
        {
            public int BarIndex;
            public DateTime Time;
            public int Side;
            public double Score;
            public string Family = "NONE";
            public string Code = "NONE";
            /// <summary>
            /// Both validation flags and both order-book flags start false.
            /// </summary>
            public bool ProductionValidated;
            public bool V269ValidatedSetup;
            public double Price = double.NaN;
            public double EdgePrice = double.NaN;
            public string EdgeTag = "NO_EDGE";
            public string Reason = "NONE";
            public string V269VetoIds = "NONE";
            public bool V283MboConfirmed;
            public bool V283MboVeto;
            /// <summary>
            /// The two order-book scores start at 0, so an audit without order-book input shows
            /// zero scores, not NaN.
            /// </summary>
            public double V283MboScore;
            public double V283MboOpposingScore;
            public string V283MboReason = "MBO_NA";
        }

        /// <summary>
        /// Code starts at EV and ValueText at string.Empty rather than NONE, so an event that is
        /// never filled draws or prints those values. AnchorPrice starts at NaN.
        /// </summary>
        private sealed class V238ChartEvent
        {
            public int Side;
            public double Score;
            public double Value;
            public string Code = "EV";
            public double AnchorPrice = double.NaN;
            public string ValueText = string.Empty;
        }

        /// <summary>
        /// None of the fields has an initializer. SignalSnap and the five strings Text, KeyPrefix,
        /// EdgeFamily, EdgeTag and PendingKey start null, unlike most string fields in this file,
        /// so a reader must handle null before using them. The numbers start at 0.
        /// </summary>
        private sealed class V347PendingLiveBox
        {
            public BarOfSnapshot SignalSnap;
            public int Side;
            public string Text;
            public bool Entry;
            public string KeyPrefix;
            public string EdgeFamily;
            public string EdgeTag;
            public double DistTicks;
            public string PendingKey;
            public int Priority;
        }

        /// <summary>
        /// Starts at regime MACRO_UNKNOWN with reason MACRO_NOT_READY, Side 0 and Strength 0, with
        /// TradingDay at DateTime.MinValue, until a real day's values are written.
        /// </summary>
        private sealed class V348MacroRegimeInfo
        {
            public DateTime TradingDay = DateTime.MinValue;
            public int Side;
            public string Regime = "MACRO_UNKNOWN";
            public string Reason = "MACRO_NOT_READY";
            public double Strength;

            /// <summary>
            /// Ema20, Ema50, Percentile20 and TakeoutNet10 start at 0, not NaN. A stored 0 looks
            /// the same as a value that was never computed.
            /// </summary>
            public double Ema20;
            public double Ema50;
            public double Percentile20;
            public int TakeoutNet10;
        }

        /// <summary>
        /// Holds a final Side, Regime and Strength next to the separate macro and swing sides and
        /// strengths. A reader can therefore compare the combined result with both of its inputs.
        /// </summary>
        private sealed class V350RegimeDecision
        {
            public int Side;
            public string Regime = "UNKNOWN";
            public string Source = "NONE";
            public string Reason = "NONE";
            public double Strength;

            /// <summary>
            /// Transition starts false, and the macro and swing sides and strengths start at 0.
            /// </summary>
            public bool Transition;
            public int MacroSide;
            public double MacroStrength;
            public int SwingSide;
            public double SwingStrength;
        }

        /// <summary>
        /// The bounds start as an empty range, with FirstBar greater than LastBar.
        /// </summary>
        private sealed class V348DayBarRange
        {
            /// <summary>
            /// int.MaxValue and -1 are the starting values for a minimum on FirstBar and a maximum
            /// on LastBar. After Math.Min and Math.Max with bars 120 and then 135, the range is 120
            /// to 135. A range that saw no bars still has FirstBar &gt; LastBar.
            /// </summary>
            public int FirstBar = int.MaxValue;
            public int LastBar = -1;
        }

        /// <summary>
        /// Holds per-bar buyer and seller measures, their combined force and confidence, and
        /// regime, edge and event context. Every numeric measure starts at 0 and State starts at
        /// BALANCED.
        /// </summary>
        private sealed class V354ForceSnapshot
        {
            public int BarIndex = -1;
            public DateTime Time = DateTime.MinValue;
            public double BuyerAggression;
            public double SellerAggression;
            public double BuyerDefense;
            public double SellerDefense;
            public double BuyImpact;
            public double SellImpact;
            public double BuyerStructure;
            public double SellerStructure;
            public double BuyerPersistence;
            public double SellerPersistence;
            public double BuyerForce;
            public double SellerForce;
            public double NetForce;
            public double Confidence;
            public int DominantSide;
            public string State = "BALANCED";

            /// <summary>
            /// ForceClass starts at FORCE_NONE and Provenance at PROXY_FLOW, so an unfilled
            /// snapshot reports a proxy-flow source.
            /// </summary>
            public string ForceClass = "FORCE_NONE";
            public string Provenance = "PROXY_FLOW";
            public int MacroSide;
            public double MacroStrength;
            public string Reason = "NONE";

            /// <summary>
            /// The incumbent, challenge and handoff sides start at 0 and the three handoff flags
            /// start false.
            /// </summary>
            public int IncumbentSide;
            public int ChallengeSide;
            public int HandoffSide;
            public bool IncumbentFailure;
            public bool HandoffCandidate;
            public bool HandoffConfirmed;
            public int EffectiveSide;
            public double EffectiveStrength;
            public int HtfSide;
            public double HtfStrength;
            public string MacroRegime = "MACRO_UNKNOWN";
            public string EffectiveRegime = "UNKNOWN";
            public string HtfStructure = "HTF15_NA";
            public string Session = "TIME_NA";

            public string EdgeTag = "NO_EDGE";
            public string EdgeFamily = "NO_EDGE";
            public string EdgeState = "STATE_NA";
            public double EdgeDistanceTicks = double.NaN;
            public string RelSide = "NEUTRAL";

            /// <summary>
            /// FirstTouch, AcceptanceFlag, BigTradeReal and BigTradeProxy start false. The numeric
            /// fields start at 0.
            /// </summary>
            public bool FirstTouch;
            public int StructureSide;
            public int DisplacementSide;
            public int BreakRetestSide;
            public int NPatternSide;
            public double NPatternScore;
            public int BigTradeSide;
            public double BigTradeVolume;
            public bool BigTradeReal;
            public bool BigTradeProxy;
            public double Delta;
            public double CumulativeDelta;
            public double RangeTicks;
            public double NetTicks3;
            public int PivotBreakSide;
            public bool AcceptanceFlag;
            public int AcceptanceSide;
            public int RetestSide;

            /// <summary>
            /// Event bars start at -1. A bars-since value computed as current bar minus
            /// PivotBreakBar gives current bar + 1 when unset, for example 301 on bar 300, which
            /// looks like a real age. Test for &gt;= 0 first.
            /// </summary>
            public int PivotBreakBar = -1;
            public int AcceptanceBar = -1;
            public int RetestBar = -1;
            public int ChallengeBar = -1;
            public int IncumbentFailureBar = -1;
            public int HandoffBar = -1;
            /// <summary>
            /// EventDNA, EpisodeKey and ControlMatchKey start at EV_NONE, NONE and MATCH_NA.
            /// </summary>
            public string EventDNA = "EV_NONE";
            public string EpisodeKey = "NONE";
            public string ControlMatchKey = "MATCH_NA";
        }

        /// <summary>
        /// Tracks one force-based candidate from its signal through entry to a final outcome. It
        /// has its own copy of many V354ForceSnapshot fields, so later changes to a snapshot object
        /// do not change values already stored here.
        /// </summary>
        private sealed class V354ForceCandidate
        {
            public int Id;
            public int Side;
            public string Key = "NONE";
            public string Family = "NONE";
            /// <summary>
            /// SignalBar and EntryBar start at -1 and their prices at NaN. A candidate without an
            /// entry fails both a bar &gt;= 0 test and a double.IsNaN check.
            /// </summary>
            public int SignalBar = -1;
            public DateTime SignalTime = DateTime.MinValue;
            public double SignalPrice = double.NaN;
            public int EntryBar = -1;
            public double EntryPrice = double.NaN;
            public string TriggerReason = "NONE";

            public double BuyerForce;
            public double SellerForce;
            public double NetForce;
            public double Confidence;
            public double BuyerAggression;
            public double SellerAggression;
            public double BuyerDefense;
            public double SellerDefense;
            public double BuyImpact;
            public double SellImpact;
            public double BuyerStructure;
            public double SellerStructure;
            public double BuyerPersistence;
            public double SellerPersistence;
            public string ForceState = "BALANCED";
            public string Provenance = "PROXY_FLOW";
            public int MacroSide;
            public string MacroRegime = "MACRO_UNKNOWN";

            public string RelSide = "NEUTRAL";
            public string Session = "TIME_NA";
            public string EdgeTag = "NO_EDGE";
            public string EdgeFamily = "NO_EDGE";
            public string EdgeState = "STATE_NA";
            public double EdgeDistanceTicks = double.NaN;

            /// <summary>
            /// MfeTicks and MaeTicks start at 0 and BarsHeld at 0. A candidate that never ran has
            /// zero excursion, not NaN.
            /// </summary>
            public double MfeTicks;
            public double MaeTicks;
            public int BarsHeld;
            /// <summary>
            /// Each First*Bar starts at -1. A value of -1 is not a bar index, so any value &gt;= 0
            /// tells which bar first met that level.
            /// </summary>
            public int First20Bar = -1;
            public int First40Bar = -1;
            public int First60Bar = -1;
            public int First80Bar = -1;
            public int First120Bar = -1;
            /// <summary>
            /// The three outcome labels start at OPEN, the same text used by
            /// V239ThresholdObservation.P30T60.
            /// </summary>
            public string P25T50 = "OPEN";
            public string P30T60 = "OPEN";
            public string P40T80 = "OPEN";
            /// <summary>
            /// AmbiguousOutcome, Finalized and Censored start false, and FinalizeReason below
            /// starts at NONE.
            /// </summary>
            public bool AmbiguousOutcome;
            public bool Finalized;
            public bool Censored;
            public string ForceClass = "FORCE_NONE";

            /// <summary>
            /// The regime, handoff, event and structure fields repeat the snapshot's names. Their
            /// defaults match those in V354ForceSnapshot, for example HTF15_NA, UNKNOWN, EV_NONE
            /// and MATCH_NA.
            /// </summary>
            public string HtfStructure = "HTF15_NA";
            public string EffectiveRegime = "UNKNOWN";
            public int IncumbentSide;
            public int ChallengeSide;
            public bool HandoffCandidate;
            public bool HandoffConfirmed;
            public int HtfSide;
            public double HtfStrength;
            public int EffectiveSide;
            public double EffectiveStrength;
            public double MacroStrength;
            public string EventDNA = "EV_NONE";
            public string EpisodeKey = "NONE";
            public string ControlMatchKey = "MATCH_NA";
            public bool FirstTouch;
            public int StructureSide;
            public int DisplacementSide;
            public int BreakRetestSide;
            public int BigTradeSide;
            public double BigTradeVolume;
            public bool BigTradeReal;
            public bool BigTradeProxy;
            public int PivotBreakSide;
            public bool AcceptanceFlag;
            public int RetestSide;

            /// <summary>
            /// The event bars start at -1, the same as in V354ForceSnapshot, and need the same
            /// &gt;= 0 check before they are used in bar arithmetic.
            /// </summary>
            public int ChallengeBar = -1;
            public int IncumbentFailureBar = -1;
            public int HandoffBar = -1;
            public int PivotBreakBar = -1;
            public int AcceptanceBar = -1;
            public int RetestBar = -1;
            public string FinalizeReason = "NONE";
        }

        /// <summary>
        /// Holds per-bar order-flow imbalance and depth measures, scored sides and context labels.
        /// Provenance starts at NO_OFI and SourceQuality at Q0_NO_OFI, rather than the
        /// Q0_UNAVAILABLE used elsewhere.
        /// </summary>
        private sealed class V355DOfiSnapshot
        {
            public int BarIndex = -1;
            public DateTime Time = DateTime.MinValue;
            public string Session = "TIME_NA";
            public string Provenance = "NO_OFI";
            /// <summary>
            /// DepthEpoch starts at 0 and NativeDepthReady at false. DepthMode and
            /// DepthIntegrityStatus start at NONE and DEPTH_NA.
            /// </summary>
            public int DepthEpoch;
            public string DepthMode = "NONE";
            public string SourceQuality = "Q0_NO_OFI";
            public string DepthIntegrityStatus = "DEPTH_NA";
            public bool NativeDepthReady;
            /// <summary>
            /// The raw, z-scored and depth-adjusted imbalances, queue sizes, reload, pull and
            /// impact values all start at 0, not NaN. An unset value cannot be told from a real
            /// zero by its value alone.
            /// </summary>
            public double OfiRaw;
            public double OfiZ;
            public double OfiDepthAdjusted;
            public double OfiMl3;
            public double OfiMl5;
            public double OfiMl10;
            public double QueueBest;
            public double Queue5;
            public double MicroPricePremiumTicks;
            public double DepthBestBid;
            public double DepthBestAsk;
            public double DepthNearBid5;
            public double DepthNearAsk5;
            public double BidReload;
            public double AskReload;
            public double BidPull;
            public double AskPull;
            public double BookThinness;
            public double ExpectedImpactTicks;
            public double ActualImpactTicks;
            public double ImpactResidualTicks;
            /// <summary>
            /// The agreement, divergence, shock and edge-failure fields are integers that start at
            /// 0.
            /// </summary>
            public int DeltaAgreement;
            public int PriceDivergence;
            public int Shock;
            public int FailAtEdge;
            /// <summary>
            /// Each side/score pair starts at 0 and 0. A score therefore cannot be told from an
            /// unset one unless its side or Confidence is checked as well.
            /// </summary>
            public int OfiSide;
            public double OfiScore;
            public int PersistenceSide;
            public double PersistenceScore;
            public int ChangeSide;
            public double ChangeScore;
            public int ImpactSide;
            public double ImpactScore;
            public int AbsorptionSide;
            public double AbsorptionScore;
            public int VacuumSide;
            public double VacuumScore;
            public int DivergenceSide;
            public double DivergenceScore;
            public int HandoffSide;
            public double HandoffScore;
            public double Confidence;
            public int MacroSide;
            public double MacroStrength;
            public int EffectiveSide;
            public double EffectiveStrength;
            public int HtfSide;
            public double HtfStrength;
            public int ForceSide;
            public double ForceGap;

            /// <summary>
            /// State starts at OFI_BALANCED. The bucket, regime and force labels start at NA or
            /// NONE style labels that match the V354 classes.
            /// </summary>
            public string State = "OFI_BALANCED";
            public string MechanismHint = "NONE";
            public string VolatilityBucket = "VOL_NA";
            public string LiquidityBucket = "LIQ_NA";
            public string MacroRegime = "MACRO_UNKNOWN";
            public string EffectiveRegime = "UNKNOWN";
            public string HtfStructure = "HTF15_NA";
            public string ForceState = "BALANCED";
            public string ForceClass = "FORCE_NONE";
            public string EdgeTag = "NO_EDGE";
            public string EdgeFamily = "NO_EDGE";
            public string EdgeState = "STATE_NA";
            /// <summary>
            /// EdgeDistanceTicks starts at NaN here, unlike the numeric fields above, so only this
            /// distance shows "unset" by its value.
            /// </summary>
            public double EdgeDistanceTicks = double.NaN;
            public bool FirstTouch;
            public int StructureSide;
            public int DisplacementSide;
            public int BreakRetestSide;
            public int PivotBreakSide;
            /// <summary>
            /// PivotBreakBar, AcceptanceBar and RetestBar start at -1. OutOfDistribution starts
            /// false.
            /// </summary>
            public int PivotBreakBar = -1;
            public bool OutOfDistribution;
            public int AcceptanceBar = -1;
            public int RetestBar = -1;
            /// <summary>
            /// ContextKey starts at CTX_NA and AbstainReason at NONE.
            /// </summary>
            public string ContextKey = "CTX_NA";
            public string AbstainReason = "NONE";
            public string RelSide = "NEUTRAL";
            public string EventDNA = "EV_NONE";
            public string ControlMatchKey = "MATCH_NA";
        }

        /// <summary>
        /// Tracks one imbalance-based candidate from its signal through entry to its outcome. It
        /// keeps its own copies of snapshot values and adds leg and level bars.
        /// </summary>
        private sealed class V355DOfiCandidate
        {
            public int Id;
            public int Side;
            public string Key = "NONE";
            public string Family = "NONE";
            /// <summary>
            /// SignalTime starts at DateTime.MinValue, the bars at -1 and the prices at NaN, the
            /// same unset markers as in V354ForceCandidate.
            /// </summary>
            public DateTime SignalTime = DateTime.MinValue;
            public int SignalBar = -1;
            public double SignalPrice = double.NaN;
            public int EntryBar = -1;
            public double EntryPrice = double.NaN;
            public string TriggerReason = "NONE";
            public string ContextKey = "CTX_NA";
            public string Session = "TIME_NA";
            public string Provenance = "NO_OFI";
            public string SourceQuality = "Q0_NO_OFI";

            /// <summary>
            /// The imbalance and depth numbers start at 0, the same as in V355DOfiSnapshot, while
            /// EdgeDistanceTicks below starts at NaN.
            /// </summary>
            public double OfiRaw;
            public double OfiZ;
            public double OfiScore;
            public int OfiSide;
            public string OfiState = "OFI_BALANCED";
            public int PersistenceSide;
            public double PersistenceScore;
            public int ChangeSide;
            public double ChangeScore;
            public double Queue5;
            public double BidReload;
            public double AskReload;
            public double BidPull;
            public double AskPull;
            public double BookThinness;
            public double ExpectedImpactTicks;
            public double ActualImpactTicks;
            public double ImpactResidualTicks;
            public int AbsorptionSide;
            public double AbsorptionScore;
            public int VacuumSide;
            public double VacuumScore;
            public int DivergenceSide;
            public double DivergenceScore;
            public int HandoffSide;
            public double HandoffScore;
            public int MacroSide;
            public double MacroStrength;
            public int EffectiveSide;
            public double EffectiveStrength;
            public int HtfSide;
            public double HtfStrength;
            public int ForceSide;
            public double ForceGap;
            public string VolatilityBucket = "VOL_NA";
            public string LiquidityBucket = "LIQ_NA";
            public string MacroRegime = "MACRO_UNKNOWN";
            public string EffectiveRegime = "UNKNOWN";
            public string RelSide = "NEUTRAL";
            public string HtfStructure = "HTF15_NA";
            public string ForceState = "BALANCED";
            public string ForceClass = "FORCE_NONE";
            public string EdgeTag = "NO_EDGE";
            public string EdgeFamily = "NO_EDGE";
            public string EdgeState = "STATE_NA";
            public double EdgeDistanceTicks = double.NaN;
            public bool FirstTouch;
            public int StructureSide;
            public int DisplacementSide;
            public int BreakRetestSide;
            public int PivotBreakBar = -1;
            public bool OutOfDistribution;
            public int AcceptanceBar = -1;
            public int RetestBar = -1;
            public string EventDNA = "EV_NONE";
            public string EpisodeKey = "NONE";
            public string ControlMatchKey = "MATCH_NA";
            public string AbstainReason = "NONE";
            public int BarsHeld;
            public double MfeTicks;
            public double MaeTicks;
            /// <summary>
            /// Leg1Bar to Leg4Bar start at -1 and stay at that value until each leg's bar is
            /// recorded.
            /// </summary>
            public int Leg1Bar = -1;
            public int Leg2Bar = -1;
            public int Leg3Bar = -1;
            public int Leg4Bar = -1;
            /// <summary>
            /// The First*Bar fields and the three OPEN outcome labels follow the same pattern as in
            /// V354ForceCandidate.
            /// </summary>
            public int First20Bar = -1;
            public int First40Bar = -1;
            public int First60Bar = -1;
            public int First80Bar = -1;
            public int First120Bar = -1;
            public string P25T50 = "OPEN";
            public string P30T60 = "OPEN";
            public string P40T80 = "OPEN";
            public bool AmbiguousOutcome;
            public bool Finalized;
            public bool Censored;
            public string FinalizeReason = "NONE";
        }

        /// <summary>
        /// Holds one observation made to judge a threshold: the event, its context at the source
        /// bar, and the entry and outcome that follow. SourceBar starts at 0, while EntryBar and
        /// OutcomeBar start at -1.
        /// </summary>
        private sealed class V239ThresholdObservation
        {
            public string Key = "NONE";
            public int SourceBar;
            public DateTime SourceTime = DateTime.MinValue;
            public string EventCode = "NONE";
            public int Side;
            public string Quality = "Q0_UNAVAILABLE";
            public double RawValue;
            public double Score;
            public string EdgeTag = "NO_EDGE";
            public string EdgeFamily = "NO_EDGE";
            public string EdgeTimeframe = "TF_NONE";
            public string EdgeLevel = "LVL_NONE";
            public string EdgeState = "STATE_NA";
            /// <summary>
            /// The distance starts at NaN. DistanceBucket starts at DIST_NA and LocationClass at
            /// NO_EDGE.
            /// </summary>
            public double EdgeDistanceTicks = double.NaN;
            public string DistanceBucket = "DIST_NA";
            public string LocationClass = "NO_EDGE";
            /// <summary>
            /// IsProxy and FirstTouch start false. HtfSide, MomentumSide, FlowSide and
            /// AvailableBars start at 0.
            /// </summary>
            public bool IsProxy;
            public bool FirstTouch;
            public int HtfSide;
            public int MomentumSide;
            public int FlowSide;
            public string TimePhase = "TIME_NA";
            public int AvailableBars;
            public int EntryBar = -1;
            public double EntryPrice = double.NaN;
            public double MfeTicks;
            public double MaeTicks;
            /// <summary>
            /// P30T60 starts at OPEN. Finalized and Censored start false, and OutcomeBar starts at
            /// -1 until an outcome bar is stored.
            /// </summary>
            public string P30T60 = "OPEN";
            public int OutcomeBar = -1;
            public bool Finalized;
            public bool Censored;
        }

        /// <summary>
        /// Collects counts and sums for one threshold key. All counters and sums start at 0. A mean
        /// such as SumR / ResolvedN gives NaN while the count is 0, because 0.0 / 0 is NaN in
        /// double arithmetic.
        /// </summary>
        private sealed class V239ThresholdStats
        {
            public int N;
            public int ResolvedN;
            public int ExcursionN;
            public int Wins;
            public int Losses;
            public int NoHit;
            public int Open;
            public int Censored;
            public double SumR;
            public double SumMfe;
            public double SumMae;

            /// <summary>
            /// These collections are readonly, so the references cannot be replaced but their
            /// contents can change. Adding a day that is already in TradingDays leaves one entry,
            /// so its Count gives the number of distinct days.
            /// </summary>
            public readonly HashSet<string> TradingDays = new HashSet<string>();
            /// <summary>
            /// DaySumR and DayN are keyed by a day string. Reading a missing key with the indexer
            /// throws KeyNotFoundException, so a key with no entries yet needs TryGetValue or
            /// ContainsKey first.
            /// </summary>
            public readonly Dictionary<string, double> DaySumR = new Dictionary<string, double>();
            public readonly Dictionary<string, int> DayN = new Dictionary<string, int>();

            /// <summary>
            /// PassFdr starts false.
            /// </summary>
            public bool PassFdr;
            /// <summary>
            /// PValue and both q-values start at 1.0, the highest possible value. An entry that was
            /// never tested therefore sits at the least significant end and cannot pass a threshold
            /// below 1.
            /// </summary>
            public double PValue = 1.0;
            public double QValueBH = 1.0;
            public double QValueBY = 1.0;
        }

        /// <summary>
        /// Holds an armed retest setup with its edge, stop and target ticks, horizon, expiry, touch
        /// history and an optional frozen context. EntryModel starts at NEXT_OPEN_CONFIRM and
        /// FillWindowBars at 1.
        /// </summary>
        private sealed class V222RetestArm
        {
            public string Setup = "NONE";
            public string EdgeTag = "NO_EDGE";
            public int TriggerBar;
            /// <summary>
            /// TouchBar and LastTouchBar start at -1000000, far before any bar. On bar 250, 250 -
            /// (-1000000) gives 1000250, so a "touched within N bars" test fails until a real touch
            /// is stored.
            /// </summary>
            public int TouchBar = -1000000;
            public int LastTouchBar = -1000000;
            public int Side;
            public double EdgePrice;
            public double Score;
            public string Reason = "NONE";
            public int StopTicks;
            public int TargetTicks;
            public int HorizonBars;
            public int ExpireBar;
            public string EntryModel = "NEXT_OPEN_CONFIRM";
            public int FillWindowBars = 1;
            /// <summary>
            /// TouchCount starts at 0 and TouchAgeBars at -1, so a bar-age test needs to reject -1
            /// explicitly.
            /// </summary>
            public int TouchCount;
            public int TouchAgeBars = -1;
            public double BestPenetrationTicks;
            /// <summary>
            /// ConfirmClose starts at NaN and ConfirmVotes at 0.
            /// </summary>
            public double ConfirmClose = double.NaN;
            public int ConfirmVotes;
            /// <summary>
            /// Frozen is a reference that starts null. If two arms are given the same context
            /// object, they share it, and a change made through one shows in the other.
            /// </summary>
            public V224FrozenSetupContext Frozen;
        }

        /// <summary>
        /// Holds a setup's context: trigger and confirm timing, edge, flow, momentum,
        /// higher-timeframe, structure, trigger and three-drive fields, plus a linked
        /// V238ResearchFeatureSnapshot.
        /// </summary>
        private sealed class V224FrozenSetupContext
        {
            /// <summary>
            /// RouterVersion starts at a fixed text label that is the same for every new context.
            /// </summary>
            public string RouterVersion = "V281_ELITE_CHART_500D_ACCELERATION_MASTER";
            public int TriggerBar;
            /// <summary>
            /// ConfirmBar starts at -1000000, the same far-past marker as V222RetestArm.TouchBar,
            /// while TriggerBar takes the language default 0.
            /// </summary>
            public int ConfirmBar = -1000000;
            public DateTime TriggerTime = DateTime.MinValue;
            public DateTime ConfirmTime = DateTime.MinValue;
            public int Side;
            public string Setup = "NONE";
            public string EdgeTag = "NO_EDGE";
            public string EdgeTF = "TF_NONE";
            public string EdgeLevel = "LVL_NONE";
            public string EdgeState = "STATE_NONE";
            public double EdgePrice = double.NaN;
            public double Score;
            public double EdgeScore;
            public int EdgeClusterCount;
            public double EdgeDistanceTicks = double.NaN;
            public string LocationClass = "NO_EDGE";
            public bool FirstTouch;
            public int LocationSide;
            public int FlowSide;
            public double FlowScore;
            public double VolumeExpansion;
            public double RangeExpansion;
            public int MomentumSide;
            public double MomentumScore;
            public string MomentumTag = "MOMENTUM_NA";
            /// <summary>
            /// Htf15Ready starts false and Htf15Structure at HTF15_NA, so the higher-timeframe side
            /// and score read 0 until they are filled.
            /// </summary>
            public bool Htf15Ready;
            public int Htf15Side;
            public double Htf15Score;
            public string Htf15Structure = "HTF15_NA";
            public int EventCount;
            public int FreshTriggerCount;
            public string StructureState = "STRUCT_NA";
            public string StructureEvent = "NONE";
            /// <summary>
            /// Each trigger flag starts false, and its side and score start at 0.
            /// </summary>
            public bool SweepTrigger;
            public int SweepSide;
            public double SweepScore;
            public bool RejectionTrigger;
            public int RejectionSide;
            public double RejectionScore;
            public bool AbsorptionTrigger;
            public int AbsorptionSide;
            public double AbsorptionScore;
            public bool AcceptanceTrigger;
            public int AcceptanceSide;
            public double AcceptanceScore;
            public bool BigTradeTrigger;
            public int BigTradeSide;
            public double BigTradeVolume;
            public string BigTradeSource = "NONE";
            /// <summary>
            /// The four three-drive fields start false or 0.
            /// </summary>
            public bool ThreeDriveConfirmed;
            public bool ThreeDriveFirstTouch;
            public bool ThreeDriveRetest;
            public int ThreeDriveDirection;
            public string TimePhase = "TIME_NA";
            public double TimeScore;
            public int ConfirmVotes;
            public string TriggerReason = "NONE";
            public string ConfirmReason = "NONE";
            public string EntryModel = "NONE";
            public int RetestTouchCount;
            /// <summary>
            /// RetestTouchAgeBars starts at -1, the same as V222RetestArm.TouchAgeBars.
            /// </summary>
            public int RetestTouchAgeBars = -1;
            public double RetestPenetrationTicks;
            public double EntryDistanceTicks;
            /// <summary>
            /// V238 is a reference that starts null. Because V238ResearchFeatureSnapshot is a
            /// class, any other holder of the same snapshot object shares it with this context.
            /// </summary>
            public V238ResearchFeatureSnapshot V238;
        }

        private sealed partial class V224BookLevelSnapshot
        {
            /// <summary>
            /// Describes one book price level. It holds sizes and counts as long and int values,
            /// three-second volume windows, ages, and many yes/no labels. All of these start at 0
            /// or false.
            /// </summary>
            public double Price;
            public long Volume;
            public bool IsBid;
            public bool IsWall;
            public bool IsStrong;
            public int OrderCount;
            public long LargestOrder;
            public double AverageOrderSize;
            /// <summary>
            /// OldestOrderAgeSeconds and AgeSeconds start at 0, so a level that was never filled
            /// looks new, not stale.
            /// </summary>
            public double OldestOrderAgeSeconds;
            public long CancelVolume3S;
            public long ExecutedVolume3S;
            public long RefillVolume3S;
            public long MoveVolume3S;
            public long SpoofVolume3S;
            /// <summary>
            /// Added, removed and maximum volume are long values, not int, so they can hold totals
            /// above the int limit of about 2.1 billion.
            /// </summary>
            public long AddedVolume;
            public long RemovedVolume;
            public long MaxVolume;
            public int RefreshCount;
            public double AgeSeconds;
            public double Quality;
            public double ParityScore;
            public long QueueFrontVolume;
            public int VisibleOrderCellCount;
            public int IcebergOrderCount;
            public int AggressiveOrderCount;
            public int AggressiveIcebergOrderCount;
            public int TrappedIcebergOrderCount;
            public int SyntheticIcebergOrderCount;
            public bool IsSticky;
            public bool IsReload;
            public bool IsSpoofRisk;
            public bool IsEdgeWall;
            public bool IsMboExact;
            public bool IsClusterWall;
            public bool IsLargeOrderWall;
            public bool IsVacuum;
            public bool HasFlipOrder;
            public bool IsRemoteImportant;

            /// <summary>
            /// DistanceTicks starts at 0, unlike the NaN distances in the research classes. An
            /// unfilled level reads as being at distance zero.
            /// </summary>
            public double DistanceTicks;
            public double FrontRunScore;
            public long DisplayedOrderVolume;
            public int DisplayedOrderCount;
            public long HiddenOrderVolume;
            public int HiddenOrderCount;
            public double TargetScore;
            /// <summary>
            /// TargetRank starts at 0 and TargetScore and UnifiedPriorityScore at 0.0, so an
            /// unranked level cannot be told from one ranked 0 by these fields alone.
            /// </summary>
            public int TargetRank;
            public double UnifiedPriorityScore;
            /// <summary>
            /// HasQualifiedDisplayedOrder starts false and QualifiedLargestOrder starts at 0.
            /// </summary>
            public bool HasQualifiedDisplayedOrder;
            public long QualifiedLargestOrder;
        }

        #endregion V2.38 / V2.50 / V2.54 / V2.55 Research Forensics
    }
}
