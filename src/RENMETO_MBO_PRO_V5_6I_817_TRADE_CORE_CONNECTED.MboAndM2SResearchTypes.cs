/*
 * Declares the private nested record types shared by the indicator's order-book, signal and
 * research code: mutable classes with public fields and no methods, and one read-only alias
 * property as the only logic. Fields start at CLR defaults unless an initializer sets a sentinel:
 * NaN for a price not yet known, -1 for a bar not yet known, int.MaxValue for a rank not yet seen,
 * or text states such as "MBO_OFF", "NONE" and "NOT_RUN". Every collection is created with its
 * object, so a fresh instance never holds a null list, set or dictionary. Because the types are
 * private and nested in the partial indicator class, only code inside that class can reach them.
 */
#region Using declarations
using System;
using System.Collections.Generic;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // v281 real-MBO order book: raw events, orders, price levels, subscriptions.
        private class V281MboRawEvent
        {
            public string Kind;
            public int ContextTick;
            public long Generation;
            public string WatchReason;
            /// <summary>
            /// The three timestamps are separate DateTime fields. An unset one holds
            /// default(DateTime), which is DateTime.MinValue with Kind Unspecified, not Utc,
            /// despite the Utc suffix in the names.
            /// </summary>
            public DateTime ReceiveTimeUtc;
            public DateTime TimeUtc;
            public DateTime SourceTimeUtc;
            public string OrderId;
            public string RawAction;
            public string CallbackType;
            public string Side;
            public double Price;
            /// <summary>
            /// PreviousPrice starts as NaN rather than 0, so "no earlier price" is told apart from
            /// a real price. NaN compares unequal to every value, itself included, so a check must
            /// use double.IsNaN, not ==.
            /// </summary>
            public double PreviousPrice = double.NaN;
            /// <summary>
            /// HasQuantity travels with Quantity because a Quantity of 0 alone cannot tell an event
            /// that carried no size from one whose size was zero.
            /// </summary>
            public bool HasQuantity;
            public long Quantity;
            public long Priority;
            public long Sequence;
        }

        /// <summary>
        /// Volume and RemainingVolume are separate longs, so lowering RemainingVolume leaves the
        /// print's original Volume unchanged.
        /// </summary>
        private class V281MboTradePrint
        {
            public DateTime TimeUtc;
            public DateTime ReceiveTimeUtc;
            public DateTime SourceTimeUtc;
            public double Price;
            public int AggressorSide;
            public long Volume;
            public long RemainingVolume;
        }

        /// <summary>
        /// MaxQuantity is kept apart from Quantity, so a value stored there is not lost when
        /// Quantity is later lowered.
        /// </summary>
        private class V281MboOrderState
        {
            public string OrderId;
            public string Side;
            /// <summary>
            /// The level is an int key rather than a double price. An int compares and hashes
            /// exactly, which a double built by arithmetic may not.
            /// </summary>
            public int TickKey;
            public long Quantity;
            public long MaxQuantity;
            public long Priority;
            public long Sequence;
            public int RefillCount;
            public DateTime FirstSeenUtc;
            public DateTime LastDecreaseUtc;
        }

        private class V281MboPriceLevel
        {
            /// <summary>
            /// The field is readonly, so the list reference is fixed while its contents can still
            /// change. List&lt;string&gt; keeps insertion order and allows duplicates, so any queue
            /// order or uniqueness of ids depends on the code that adds and removes them.
            /// </summary>
            public readonly List<string> OrderIds = new List<string>();
        }

        private class V281MboSubscriptionContext
        {
            /// <summary>
            /// A WeakReference does not keep its target alive. After the owner is collected, Target
            /// returns null and IsAlive is false, so a reader must check before using it.
            /// </summary>
            public WeakReference Owner;
            public int TickKey;
            public long Generation;
            public string Reason;
        }

        private class V281MboSubscription
        {
            public int TickKey;
            public double Price;
            public long Generation;
            public string Reason;
            /// <summary>
            /// TickKey, Generation and Reason appear both on the subscription and on its Context.
            /// Nothing in these types keeps the two copies in step.
            /// </summary>
            public V281MboSubscriptionContext Context;
            public DateTime LastWantedUtc;
        }

        // One book change at a level: what it did (ADD, CANCEL, EXEC, REFILL, MOVE, SPOOF), on which side, with how much.
        private class V281MboFlowEvent
        {
            public DateTime TimeUtc;
            public int TickKey;
            /// <summary>
            /// Side is a bool here, while raw events and order states hold a string Side and the
            /// V292 types an int Side. Converting between these forms is left to the code that
            /// fills each record.
            /// </summary>
            public bool IsBid;
            public string Kind;
            public long Volume;
        }

        // A displayed-size decrease not yet known to be a cancel or a fill: resolved against trade prints.
        private class V281MboPendingDecrease
        {
            public DateTime TimeUtc;
            public string OrderId;
            public int TickKey;
            public double Price;
            public bool IsBid;
            public long Volume;
            public bool Removed;
            /// <summary>
            /// OrderFirstSeenUtc is a DateTime value copied into the record, so later changes to
            /// the order's own FirstSeenUtc do not reach it.
            /// </summary>
            public DateTime OrderFirstSeenUtc;
        }

        // Rebuild (image) in progress for one subscribed price.
        private class V281MboBuildState
        {
            public DateTime StartedUtc;
            /// <summary>
            /// StringComparer.Ordinal matches ids by exact character codes, case-sensitive and
            /// culture-independent. HashSet.Add returns false on a duplicate id instead of
            /// throwing, so repeated ids are counted once.
            /// </summary>
            public readonly HashSet<string> SeenOrderIds = new HashSet<string>(StringComparer.Ordinal);
        }

        private class V281ElitePending
        {
        }

        /// <summary>
        /// A new snapshot reads as switched off: State "MBO_OFF", Quality "Q0", WatchReason "NONE",
        /// EventStack empty, Available, Healthy and DecisionEligible false, and every count, volume
        /// and score zero.
        /// </summary>
        private class V281MboSnapshot
        {
            public string State = "MBO_OFF";
            public string Quality = "Q0";
            public bool Available;
            public bool Healthy;
            public bool DecisionEligible;
            public double AgeMs;
            public string WatchReason = "NONE";
            public string EventStack = "";
            public int CoverageLevels;
            public int EdgeCoverageLevels;
            public double ParityScore;
            public int ParitySampleN;
            public long BidVolume;
            public long AskVolume;
            public int BidOrderCount;
            public int AskOrderCount;
            public long LargestBidOrder;
            public long LargestAskOrder;
            public double BestBidWallPrice;
            public long BestBidWallVolume;
            public int BestBidWallOrders;
            public double BestBidWallScore;
            public double BestAskWallPrice;
            public long BestAskWallVolume;
            public int BestAskWallOrders;
            public double BestAskWallScore;
            /// <summary>
            /// From here on most signals are an int side paired with a double score. Both default
            /// to 0, so a signal never set reads as side 0 with score 0.
            /// </summary>
            public int WallBiasSide;
            public double WallBiasScore;
            public int EdgeWallSide;
            public double EdgeWallPrice;
            public double EdgeWallScore;
            public double QueueImbalance;
            /// <summary>
            /// The 3S counters come in bid/ask pairs for Add, Cancel, Executed, Refill and Move.
            /// Spoofing has no pair here, only SpoofSide and SpoofScore below, while
            /// V283MboLevelMetrics does carry a Spoof3S count.
            /// </summary>
            public long AddBid3S;
            public long AddAsk3S;
            public long CancelBid3S;
            public long CancelAsk3S;
            public long ExecutedBid3S;
            public long ExecutedAsk3S;
            public long RefillBid3S;
            public long RefillAsk3S;
            public long MoveBid3S;
            public long MoveAsk3S;
            public int PullStackSide;
            public double PullStackScore;
            public int RefillSide;
            public double RefillScore;
            public int SpoofSide;
            public double SpoofScore;
            public int VacuumSide;
            public double VacuumScore;
            public int PassiveAbsorptionSide;
            public double PassiveAbsorptionScore;
            public int IcebergSide;
            public double IcebergScore;
            public double IcebergPrice;
            public string IcebergClass = "NONE";
            public int AggressiveOrderSide;
            public double AggressiveOrderScore;
            public int AggressiveIcebergSide;
            public double AggressiveIcebergScore;
            public int TrappedIcebergSide;
            public double TrappedIcebergScore;
            public int FrontRunSide;
            public double FrontRunScore;
            public int QueueDepletionSide;
            public double QueueDepletionScore;
            public int QueueSweepSide;
            public double QueueSweepScore;
            public int HftSide;
            public double HftScore;
            public int BigTradeSide;
            public double BigTradeScore;
            public int FlipSide;
            public double FlipScore;
            public int RawQueueDepth;
            public int RawQueuePeak;
            public long QueueLagMs;
            public long QueuePeakLagMs;
            /// <summary>
            /// BackpressureDrops is a long count and BackpressureDegraded a separate bool beside
            /// the text BackpressureState, which starts as "NORMAL". The three are stored
            /// independently and nothing here derives one from another.
            /// </summary>
            public long BackpressureDrops;
            public bool BackpressureDegraded;
            public string BackpressureState = "NORMAL";
            /// <summary>
            /// LevelMetrics is not readonly, so it can be replaced as well as filled. It starts as
            /// an empty list.
            /// </summary>
            public List<V283MboLevelMetrics> LevelMetrics = new List<V283MboLevelMetrics>();
        }

        private class V283MboLevelMetrics
        {
            public int TickKey;
            public double Price;
            public bool IsBid;
            public bool IsEdge;
            public long Volume;
            /// <summary>
            /// L2Volume is an int while Volume is a long, so moving Volume into L2Volume needs an
            /// explicit cast.
            /// </summary>
            public int L2Volume;
            public int OrderCount;
            public long LargestOrder;
            public double AverageOrderSize;
            /// <summary>
            /// AverageOrderSize and OldestOrderAgeSeconds are stored doubles, not computed from
            /// OrderCount or Volume here, so they hold whatever was last written.
            /// </summary>
            public double OldestOrderAgeSeconds;
            public long Add3S;
            public long Cancel3S;
            public long Exec3S;
            public long Refill3S;
            public long Move3S;
            public long Spoof3S;
            public double ParityScore;
            public double Quality;
            public string WatchReason;
        }

        private class V285MboWatchCandidate
        {
            /// <summary>
            /// Priority and DistanceTicks are both doubles, so ordering candidates by either
            /// compares fractional values, and a NaN in either compares as neither larger nor
            /// smaller.
            /// </summary>
            public int TickKey;
            public double Price;
            public string Tag;
            public double Priority;
            public double DistanceTicks;
        }

        // v292 order lifecycle, pulses, heat trails, render snapshots.
        private class V292MboLifecycleState
        {
            /// <summary>
            /// A new lifecycle starts live: State "WORKING", IsWorking true, Class "ORDER". State
            /// and IsWorking are separate fields, and nothing here keeps them agreeing.
            /// </summary>
            public string OrderId;
            public int Side;
            public string State = "WORKING";
            public string Class = "ORDER";
            public double Quality;
            public double Score;
            public double OriginPrice;
            public double CurrentPrice;
            public int OriginBar;
            public int LastBar;
            public long CurrentDisplayed;
            public long ConsumedVolume;
            public long AggressivePartVolume;
            public long EstimatedExecuted;
            public int RefillCount;
            public int MoveCount;
            public int TouchCount;
            /// <summary>
            /// LastTouchBar starts at -1, below any bar index, so "never touched" differs from a
            /// touch on bar 0.
            /// </summary>
            public int LastTouchBar = -1;
            public int LastQueueRank;
            /// <summary>
            /// BestQueueRank starts at int.MaxValue, above any real rank, so under a
            /// smaller-is-better comparison any real rank replaces it.
            /// </summary>
            public int BestQueueRank = int.MaxValue;
            public bool IsWorking = true;
            public bool IsExactRefillIceberg;
            public bool IsAggressiveIceberg;
            public bool IsSyntheticIceberg;
            public bool IsTrapped;
            public bool IsFlip;
            public bool IsSpoof;
            public bool V308BrokenIcePulsed;
            public DateTime LastUpdateUtc;
            public DateTime CompletedUtc;
        }

        private class V292MboOrderCellSnapshot
        {
            public string OrderId;
            public string OrderIdShort;
            public long Quantity;
            public long MaxQuantity;
            public long Priority;
            public long Sequence;
            public int QueueRank;
            public int RefillCount;
            public double AgeSeconds;
            public bool IsQueueFront;
            public bool IsReload;
            public bool WasReducedRecently;
            public bool IsIceberg;
            /// <summary>
            /// IsAggressive has only a getter that returns IsAggressiveOrder, so writes go to
            /// IsAggressiveOrder and both names always read the same value.
            /// </summary>
            public bool IsAggressive { get { return IsAggressiveOrder; } }
            public bool IsAggressiveOrder;
            public bool IsAggressiveIceberg;
            public bool IsTrappedIceberg;
            public bool IsSyntheticIceberg;
            public bool IsFlip;
            public bool IsSpoof;
            public bool IsLarge;
            public bool IsExtreme;
            public long ConsumedVolume;
            public long AggressivePartVolume;
            public double LifecycleScore;
            public string LifecycleClass;
            /// <summary>
            /// The V53 text fields are strings beside the numeric Quantity, QueueRank and
            /// RefillCount. They start null, and nothing in this type derives them from the
            /// numbers.
            /// </summary>
            public string V53QuantityText;
            public string V53QueueRankText;
            public string V53RefillCountText;
        }

        private class V292MboPulse
        {
            /// <summary>
            /// A pulse carries both a wall-clock TimeUtc and a BarIndex. Each is stored as given,
            /// so one cannot be recovered from the other.
            /// </summary>
            public DateTime TimeUtc;
            public int BarIndex;
            public string Code;
            public int Side;
            public double Price;
            public double Score;
            public long Volume;
            public string OrderId;
            public string Reason;
        }

        private class V292HeatTrailState
        {
            public int Side;
            public double Price;
            public int FirstBar;
            public int LastBar;
            public long CurrentVolume;
            public long MaxVolume;
            public int MaxOrders;
            /// <summary>
            /// BestQuality is the state's field. The matching render snapshot calls its field
            /// Quality.
            /// </summary>
            public double BestQuality;
            public int TouchCount;
            public bool IsEdge;
            public bool IsIceberg;
            public bool IsActive;
            public string Class;
        }

        private class V292SyntheticLevelState
        {
            /// <summary>
            /// The only member is one DateTime, so an unset state reads as DateTime.MinValue.
            /// </summary>
            public DateTime LastExecutionUtc;
        }

        /// <summary>
        /// The render snapshot repeats V292HeatTrailState field for field, with Quality in place of
        /// BestQuality. Every field is a value type or an immutable string, so a field-by-field
        /// copy shares nothing with the state, and later changes to the state do not reach the
        /// snapshot.
        /// </summary>
        private class V292HeatTrailRenderSnapshot
        {
            public int Side;
            public double Price;
            public int FirstBar;
            public int LastBar;
            public long CurrentVolume;
            public long MaxVolume;
            public int MaxOrders;
            public double Quality;
            public int TouchCount;
            public bool IsEdge;
            public bool IsIceberg;
            public bool IsActive;
            public string Class;
        }

        /// <summary>
        /// The lifecycle render snapshot copies a subset of V292MboLifecycleState and, like the
        /// heat-trail snapshot, holds only value types and strings. Its IsWorking defaults to
        /// false, unlike the state's true, so a snapshot left unfilled does not read as working.
        /// </summary>
        private class V292LifecycleRenderSnapshot
        {
            public string OrderId;
            public int Side;
            public double OriginPrice;
            public double CurrentPrice;
            public int OriginBar;
            public int LastBar;
            public long CurrentDisplayed;
            public long ConsumedVolume;
            public long AggressivePartVolume;
            public int RefillCount;
            public int MoveCount;
            public double Score;
            public bool IsWorking;
            public bool IsTrapped;
            public string Class;
            public double Quality;
        }

        private class V292TapeZoneRenderSnapshot
        {
        }

        private class V296MboImpactResult
        {
            /// <summary>
            /// A fresh impact result is not qualified, and its text defaults are Code "MBO_NONE",
            /// Reason "NONE" and PrimaryDriver "MBO". PrimaryDriverTier starts at 9 rather than 0.
            /// </summary>
            public bool Qualified;
            public bool WatchQualified;
            public int Side;
            public double Score;
            public double OpposingScore;
            public int Components;
            public int ReversalVotes;
            public int ContinuationVotes;
            public double ResponseTicks;
            public double StrongestEventScore;
            public string PrimaryDriver = "MBO";
            public double PrimaryDriverScore;
            public int PrimaryDriverTier = 9;
            public string Code = "MBO_NONE";
            public string Reason = "NONE";
        }

        private class V295CalibrationDecision
        {
            public double StructuralScore;
            public double CalibratedScore;
            public double FamilyPrior;
            public double SessionAdjustment;
            public double EdgeAdjustment;
            public double VetoPenalty;
            /// <summary>
            /// Unlike the defaults above, every string here starts null, so readers must handle an
            /// Action, EventRole or Reason that was never set.
            /// </summary>
            public string Action;
            public string EventRole;
            public string ResearchPriority;
            public string ChampionEntryModel;
            public string Reason;
        }
            // v286/v292 M2S (move-to-setup) research records.
        private class V286M2SArchetype
        {
            public string Name;
            public int Side;
            public string CauseTag;
            public double CauseScore;
            public double EdgePrice;
            public string EdgeTag;
            public string EdgeTF;
            public string EdgeLevel;
            public string Quality;
            public string ContextReason;
            public string SequenceTag;
            public double SequenceScore;
            public string CollisionGroup;
            public int CollisionRank;
            /// <summary>
            /// IndependentEpisode, EpisodeKey, CollisionGroup and CollisionRank are stored as
            /// given. Nothing in this type checks that they agree with one another.
            /// </summary>
            public bool IndependentEpisode;
            public string EpisodeKey;
        }

        private class V286M2SEntryResult
        {
            public string Model;
            public string RuleId;
            public string RejectReason;
            public string RuleFreezeState;
            public string PlanSnapshotState;
            public bool Triggered;
            public int EntryBar = -1;
            /// <summary>
            /// Every price starts as NaN and every bar index as -1. An entry, stop, destination or
            /// outcome never set is therefore distinct from bar 0 or a price of 0, and price checks
            /// need double.IsNaN.
            /// </summary>
            public double EntryPrice = double.NaN;
            public string EntryTiming;
            public string AmbiguityStatus;
            public bool EntryBarAmbiguous;
            public bool EntryBarStopTouched;
            public bool EntryBarTargetTouched;
            public bool BothHitSameBar;
            public double StopPrice = double.NaN;
            public int StopTicks;
            public int StopKnownThroughBar = -1;
            public double DestinationPrice = double.NaN;
            public string DestinationType;
            public int DestinationKnownThroughBar = -1;
            public int TargetTicks;
            /// <summary>
            /// PlannedRR, GrossR and StressR are stored values. The type does not compute them from
            /// the prices or tick counts beside them.
            /// </summary>
            public double PlannedRR;
            public string Outcome;
            public int OutcomeBar = -1;
            public int OutcomeStartBar = -1;
            public double GrossR;
            public string StressOutcome;
            public double StressR;
            public double MfeTicks;
            public double MaeTicks;
        }

        private class V286M2SStat
        {
            public string Segment;
            public string Archetype;
            public string EntryModel;
            public string FilterDimension;
            public string FilterValue;
            public int N;
            public int RawN;
            public int TP;
            public int SL;
            public int Time;
            public int AmbiguousEntryN;
            public int AmbiguousBothN;
            public int CollisionShadowN;
            public int ExactEntryDedupBlocks;
            public int OverlapExecutionBlocks;
            public double SumR;
            public double SumStressR;
            public double SumMfe;
            public double SumMae;
            public double RawMeanStressR;
            public int RawIndependentDays;
            public int RemainderN;
            public int RemainderDays;
            /// <summary>
            /// StressSequence keeps values in insertion order and EpisodeKeys allows duplicates.
            /// Any order or uniqueness comes from the code that appends to them.
            /// </summary>
            public List<double> StressSequence = new List<double>();
            public List<string> EpisodeKeys = new List<string>();
            /// <summary>
            /// Day and month tallies sit in separate count and net-R dictionaries with the same
            /// ordinal comparer, so keys must match exactly. Nothing keeps the key sets of a pair
            /// in step, and reading an absent key through the indexer throws KeyNotFoundException,
            /// so TryGetValue is the way to read a day or month that may be missing.
            /// </summary>
            public Dictionary<string, int> DayN = new Dictionary<string, int>(StringComparer.Ordinal);
            public Dictionary<string, double> DayNetR = new Dictionary<string, double>(StringComparer.Ordinal);
            public Dictionary<string, int> MonthN = new Dictionary<string, int>(StringComparer.Ordinal);
            public Dictionary<string, double> MonthNetR = new Dictionary<string, double>(StringComparer.Ordinal);
            public int PurgedTrainDays;
            public int PurgedTestDays;
            public int PurgedEmbargoDays;
            public double PurgedTrainMean;
            public double PurgedTestMean;
            public double AbsoluteBootstrapP05;
            public double AbsoluteBootstrapP95;
            public double AbsoluteBootstrapPositivePct;
            public double InferenceBootstrapP05;
            public double InferenceBootstrapP95;
            public double InferenceBootstrapPositivePct;
            public int InferenceDayCount;
            public int InferenceEffectiveBlocks;
            public double InferenceMeanR;
            /// <summary>
            /// Every p- and q-value starts at 1.0, the largest a probability can take, and
            /// InferenceStatus and SupportGateStatus start as "NOT_RUN". A stat that was never
            /// tested therefore carries the weakest possible values.
            /// </summary>
            public double InferencePValue = 1.0;
            public double InferenceMinAttainableP = 1.0;
            public double InferenceFamilyGatePValue = 1.0;
            public double InferenceWithinFamilyRawQ = 1.0;
            public double InferenceQFamily = 1.0;
            public double InferenceQGlobal = 1.0;
            public bool InferenceHierarchicalPassed;
            public double InferenceHierarchicalThreshold;
            public string InferenceStatus = "NOT_RUN";
            public bool SupportGatePassed;
            public string SupportGateStatus = "NOT_RUN";
        }

        private class V292M2SPortfolioObservation
        {
            public string Segment;
            public string Archetype;
            public string EntryModel;
            public string Cause;
            public string CauseSequence;
            public string Session;
            public string Regime;
            public string Edge;
            public string Quality;
            public string Htf;
            public string SideBucket;
            public string TimeSubPhase;
            public string EventConfirmSet;
            public string SetupVariantSet;
            public string BadContextSet;
            public string TradingDay;
            public string CollisionGroup;
            public string EpisodeKey;
            public int SourceBar;
            public double CauseScore;
            /// <summary>
            /// EntryBar and OutcomeBar default to 0 here, not -1 as in V286M2SEntryResult, so an
            /// unset bar in an observation is indistinguishable from bar 0.
            /// </summary>
            public int EntryBar;
            public int OutcomeBar;
            public int Side;
            public string Outcome;
            public bool EntryBarAmbiguous;
            public bool AmbiguousBoth;
            public double GrossR;
            public double StressR;
            public double MfeTicks;
            public double MaeTicks;
        }

        // v287 live-forward research case: one episode opened on a completed bar, followed to target, stop or horizon.
        private class V287LiveForwardCase
        {
            public string CaseId;
            public string Source;
            public int Side;
            public string Family;
            public string Code;
            public double Score;
            public string Reason;
            public int OpenBar;
            public DateTime OpenTime;
            /// <summary>
            /// EntryPrice, TargetPrice and StopPrice default to 0.0 rather than NaN, and OpenTime
            /// to DateTime.MinValue, so a case never filled shows zeros rather than an explicit
            /// unknown.
            /// </summary>
            public double EntryPrice;
            public double TargetPrice;
            public double StopPrice;
            public double MfeTicks;
            public double MaeTicks;
            public int BarsHeld;
        }
    }
}
