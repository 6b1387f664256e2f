#region Using declarations
using System;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Collections.Concurrent;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript.Indicators;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// Producer-owned V3 context object. It exposes observation facts and derived
    /// quality labels only; execution, risk, fill, order, confirmation and broker
    /// calculations are not valid fields of this class.
    /// </summary>
    public sealed class AKTradeCoreContextSnapshot
    {
        // Band A: immutable identity, contract and pipeline audit. DIAG-only.
        public string ProducerRunId;          // DIAG
        public string TransportKey;           // DIAG
        public string InstrumentKey;          // DIAG
        public string BarsPeriodKey;          // DIAG
        public string ConnectionKey;          // DIAG
        public string TransportContractVersion; // DIAG
        public string ContextContractVersion;  // DIAG
        public string ContextEpoch;            // DIAG
        /// <summary>
        /// A long sequence number. At one increment per nanosecond it would take about 292 years to
        /// reach long.MaxValue, so wrap is not a practical concern.
        /// </summary>
        public long ProducerSequence;          // DIAG
        public string PipelineMode;            // DIAG
        public string ClockAuthority;          // DIAG
        public string AvailabilityBasis;       // DIAG
        public string ResearchContractVersion; // DIAG

        // Band B: non-authoritative producer decision and audit. Never an order.
        public string ResearchDecision;                     // CA
        public string ResearchDecisionSetup;                // CA
        public string ResearchDecisionReason;               // CA
        public string ResearchOverrideReason;               // CA
        public string SessionKey;                /* coarse naturally stable */ // ST
        public string TradingDay;                /* coarse naturally stable */ // ST
        public string ContractRoot;             /* coarse naturally stable */ // ST
        public string ContractName;             /* coarse naturally stable */ // ST
        public string RollState;                 /* coarse naturally stable */ // ST
        public string ObservationClass;        /* coarse naturally stable */ // ST
        public string Decision;                                      // CA
        public string DecisionSetup;                                 // CA
        public string DecisionReason;                          // CA
        public string NoTradeReason;                           // CA
        public string NearMissReason;                          // CA
        public string SetupReason;                             // CA
        public string SetupLane;                                     // CA
        public string SetupConfirmation;                               // CA
        public string SetupAlternatives;                               // CA
        public string EpisodeKey;                /* coarse naturally stable */ // ST
        public string PathTag;                                       // CA
        public string PathEvidenceState;                               // CA
        public string CorridorTargetRelation;                          // CA
        public string DecisionFingerprint;     /* coarse naturally stable */ // ST
        public string ExecutionAuthority;                              // CA
        public string RiskAuthority;                                   // CA
        public bool DecisionAuditAvailable;                       // CA
        public bool NearMiss;                                     // CA
        public bool NoTrade;                                      // CA
        public bool LocationPassed;                               // CA
        public bool EventPassed;                                  // CA
        public bool StructurePassed;                              // CA
        public bool MomentumPassed;                               // CA
        public bool HtfPassed;                                    // CA
        public bool CooldownPassed;                               // CA
        public bool SetupChartConfirmed;                               // CA
        public bool PathReady;                                        // CA
        public bool ExecutionEligible;                                // CA
        public bool ResearchCandidateEligible;                        // CA
        /// <summary>
        /// Side fields are ints with 0 as the default. A snapshot with no decision written carries
        /// side 0.
        /// </summary>
        public int DecisionSide;               /* ST */                       // CA
        public int ResearchDecisionSide;       /* ST */                       // CA
        public int SetupOptionCount;                  // CA
        /// <summary>
        /// Starts at 0.0, so a zero score on an unset instance looks the same as a computed score
        /// of zero.
        /// </summary>
        public double ResearchSetupScore;        /* ST */                  // CA
        public int PathObstacleCount;                           // CA
        public double ResearchAdaptiveTargetTicks; /* ST */              // CA

        // Band C: immutable bar/identity facts.
        public int Version;
        public int BarIndex;
        /// <summary>
        /// Timestamps are held as long nanosecond counts. A value near 1.7e18 is above 2^60, where
        /// a double can only step in units of 2^8 = 256 ns. Converting these to double before
        /// subtracting therefore loses precision.
        /// </summary>
        public long SourceUtcNs;
        public long PublishUtcNs;
        public long AvailableSourceUtcNs;
        public long DecisionUtcNs; /* ST */
        public bool IsHistorical;
        public bool DeltaDetectionQualified;
        public bool DeltaChartQualified;
        public bool DeltaReliable;

        // Band D: authoritative OHLCV.
        public double Open;
        public double High;
        public double Low;
        public double Close;

        // Band E: flow facts and already-existing AKFootprint values only.
        public double BuyVolume;
        public double SellVolume;
        public double Delta;
        public double CumulativeDelta;
        public int BigTradeSide;
        public double BigTradeVolume;
        public bool BigTradeIsReal;
        public bool BigTradeIsProxy;
        public double PocPrice;

        // Band F: explicit research/profile fields. Unknown has side/read = 0.
        public int SweepSide;
        public double SweepScore;
        public int AbsorptionSide;
        public double AbsorptionScore;
        public bool Htf15Ready;
        public bool Htf15BarClosed;
        public int Htf15BarIndex;
        public long Htf15SourceUtcNs; /* ST */
        public string Htf15ClosedIndexMode; /* ST */
        public double Htf15Open;
        public double Htf15High;
        public double Htf15Low;
        public double Htf15Close;
        public double Htf15Volume;
        public bool PreviousSessionProfileReady; /* ST */
        public bool PreviousSessionProfileFrozen; /* ST */
        public string PreviousSessionProfileSessionId; /* ST */
        public string PreviousSessionProfileMethod; /* ST */
        public string PreviousSessionProfileTieBreak; /* ST */
        public string PreviousSessionProfileBoundary; /* ST */
        public int PreviousSessionProfileRows; /* ST */
        public int PreviousSessionProfileEffectiveRows; /* ST */
        public double PreviousSessionVah; /* ST */
        public double PreviousSessionVal; /* ST */
        public double PreviousSessionPoc; /* ST */
        public double PreviousSessionValueAreaPct; /* ST */
        public int MacroSide;
        public double MacroStrength;
        public int Htf15Side;
        public double Htf15Score;
        public int StructureSide;
        public double StructureScore;
        public int DisplacementSide;
        public double DisplacementScore;
        public string BreakOriginEvent;
        public int BreakRetestSide;
        public double BreakRetestScore;
        public long BreakRetestSequenceId; /* ST */
        public double BreakLevelPrice;
        public string BreakLevelCode; /* ST */
        public long BreakOriginUtcNs; /* ST */
        public long RetestUtcNs; /* ST */
        public int BreakOriginBarIndex; /* ST */
        public int RetestBarIndex; /* ST */
        public double RetestLevelPrice; /* ST */
        public double RetestDistanceTicks; /* ST */
        public int BreakSequenceAgeBars; /* ST */
        public int BreakOriginSide; /* ST */
        public int BreakDisplacementSide; /* ST */
        public double BreakDisplacementScore; /* ST */
        public double BreakStructureScore; /* ST */
        public string BreakLevelKind; /* ST */
        public string BreakLevelTimeframe; /* ST */
        public string BreakRetestSource; /* ST */
        public bool BreakAcceptanceConfirmed; /* ST */
        public bool BreakRetestValidated; /* ST */
        public bool BreakCandidateSeen; /* ST */
        public bool BreakExternalHighReady; /* ST */
        public bool BreakExternalLowReady; /* ST */
        public bool BreakDisplacementPassed; /* ST */
        public bool BreakStructurePassed; /* ST */
        public bool BreakAcceptancePassed; /* ST */
        public bool RetestCandidateSeen; /* ST */
        public bool RetestDistancePassed; /* ST */
        public int BreakCandidateSide; /* ST */
        public int BreakCandidateBarIndex; /* ST */
        public int BreakCandidateAgeBars; /* ST */
        public double BreakCandidateLevelPrice; /* ST */
        public double BreakCandidateDisplacementScore; /* ST */
        public double BreakCandidateStructureScore; /* ST */
        public double BreakExternalHighPrice; /* ST */
        public double BreakExternalLowPrice; /* ST */
        public double BreakRetestToleranceTicks; /* ST */
        public int IcebergSide;
        public double IcebergScore;
        public double IcebergPrice; /* ST */
        public double IcebergDistanceTicks; /* ST */
        public double IcebergAgeMs; /* ST */
        public double IcebergConsumedVolume; /* ST */
        public bool IcebergIsProxy; /* ST */
        public int IcebergReloadCount; /* ST */
        public long IcebergDetectedUtcNs; /* ST */
        public string IcebergQuality; /* ST */
        public string IcebergClass; /* ST */
        public int D5RetSign;
        public bool D5HistoryReady;
        public double D5RetTicks;
        public int DeltaBarSide;
        public double DeltaBarValue;
        public double DeltaBarScore;
        public double DeltaDetectionThreshold; /* ST */
        public double DeltaChartThreshold; /* ST */
        public double TickSizeValue; /* ST */
        public double EdgePrice;
        public double EdgeDistanceTicks;
        public double EdgeScore;
        public int EdgeReactionSide;
        public int RejectionSide;
        public double RejectionScore;
        public int CvdDivergenceSide;
        public double CvdDivergenceScore;
        public int DeltaLadderSide;
        public double DeltaLadderScore;
        public int AkpcSide;
        public double AkpcPp240;
        public bool FirstTouch;
        public int DiagonalSide;
        public double DiagonalScore;
        public int ThreeDriveDirection;
        public bool ThreeDriveConfirmed;
        public bool ThreeDriveFirstTouch;
        public bool ThreeDriveRetest;
        public double PathClearTicks;
        public double PathObstacleStrength;
        public double PathOpportunityScore;
        public double PathTargetTicks;
        public double AdaptiveTargetTicks;
        public double HardOpposingEdgeStrength;
        public double DestinationMagnetStrength;
        public int AggressionFailureSide;
        public double AggressionFailureScore;
        public int SetupSide;
        public double SetupScore;
        public bool BarClosed;

        // Band G: explicit categorical qualities and release fingerprint.
        public string DeltaBarQuality;
        public string DeltaBarTag;
        public string DeltaSource;
        public string SourceQuality;
        public string FootprintQuality;
        public string Auction;
        public string Acceptance;
        public string Location;
        public string Flow;
        public string MboCompleted;
        public string InitialBalance;
        public string ValueMigration;
        public string Htf15;
        public string Htf15Structure;
        public string EdgeTag;
        public string SetupFamily;
        public string SetupCode;
        public string MacroRegime;
        public string BigTradeQuality;
        public string TimePhase;
        /// <summary>
        /// Starts false like every other bool here. A snapshot built without a producer pass
        /// reports not ready.
        /// </summary>
        public bool ContextReady;

        // Band U: deterministic UTC time-gated event-orderbook state. Derived from
        // trade history or MBO at or before the bar close; never exchange-attributed.
        public bool MboAvailable;                 // ST
        public bool MboHealthy;                   // ST
        public bool MboDecisionEligible;          // ST
        public bool MboImpactQualified;           // ST
        /// <summary>
        /// This default is set by the field initializer. Every new instance carries it unless a
        /// producer overwrites it, so the value shows which export shape built the object, not
        /// whether MBO data was seen.
        /// </summary>
        public string MboExportVersion = "V393";       // DIAG
        /// <summary>
        /// These two string defaults match the false MBO booleans above. An instance that never
        /// received book data reports off and unavailable instead of null.
        /// </summary>
        public string MboState = "MBO_OFF";            // ST
        public string MboQuality = "Q0_UNAVAILABLE";   // ST
        public double MboParityScore;             // ST
        public int MboCoverageLevels;             // ST
        public int MboParitySampleN;              // ST
        public int MboBidOrderCount;              // ST
        public int MboAskOrderCount;              // ST
        /// <summary>
        /// Starts as NaN so that "no snapshot yet" is not confused with a zero-millisecond age. Any
        /// ordered comparison with NaN is false, so a check like age &lt; limit fails until the
        /// producer writes a real age. Test for the unset state with double.IsNaN, not == NaN.
        /// </summary>
        public double MboSnapshotAgeMs = double.NaN; // ST
        /// <summary>
        /// Wall prices start as NaN because 0 could be read as a real price. A side that never gets
        /// a wall keeps NaN here, while its volume, order count and score stay 0.
        /// </summary>
        public double MboBestBidWallPrice = double.NaN; // ST
        public double MboBestAskWallPrice = double.NaN; // ST
        public long MboBidVolume;                 // ST
        public long MboAskVolume;                 // ST
        public long MboLargestBidOrder;           // ST
        public long MboLargestAskOrder;           // ST
        public long MboBestBidWallVolume;         // ST
        public long MboBestAskWallVolume;         // ST
        public int MboBestBidWallOrders;          // ST
        public int MboBestAskWallOrders;          // ST
        public double MboBestBidWallScore;        // ST
        public double MboBestAskWallScore;        // ST
        public int MboWallBiasSide;               // ST
        public double MboWallBiasScore;           // ST
        public int MboEdgeWallSide;               // ST
        public int MboEdgeCoverageLevels;         // ST
        public double MboEdgeWallScore;           // ST
        /// <summary>
        /// Starts as NaN like the wall prices above. On an untouched instance it pairs with
        /// MboEdgeWallSide 0 and MboEdgeCoverageLevels 0.
        /// </summary>
        public double MboEdgeWallPrice = double.NaN; // ST
        public long MboAddBid3S;                  // ST
        public long MboAddAsk3S;                  // ST
        public long MboCancelBid3S;               // ST
        public long MboCancelAsk3S;               // ST
        public long MboExecutedBid3S;             // ST
        public long MboExecutedAsk3S;             // ST
        public long MboRefillBid3S;               // ST
        public long MboRefillAsk3S;               // ST
        public long MboMoveBid3S;                 // ST
        public long MboMoveAsk3S;                 // ST
        public double MboQueueImbalance;          // ST
        public double MboPullStackScore;          // ST
        public int MboPullStackSide;              // ST
        public double MboRefillScore;             // ST
        public int MboRefillSide;                 // ST
        public double MboSpoofScore;              // ST
        public int MboSpoofSide;                  // ST
        public double MboVacuumScore;             // ST
        public int MboVacuumSide;                 // ST

        // Band V387/UT1: coarse MBO-V382/V383 event stack derived immediately from
        // the raw depth stream, without waiting for the one-second telemetry cadence.
        public string MboEventStack = "MBO_NONE";  // ST
        public string MboWatchReason = "NONE";    // ST
        public double MboPassiveAbsorptionScore;  // ST
        public int MboPassiveAbsorptionSide;      // ST
        public double MboImpactScore;             // ST
        public double MboImpactOpposingScore;     // ST
        public double MboImpactResponseTicks;     // ST
        public int MboImpactSide;                 // ST
        public int MboImpactComponents;           // ST
        /// <summary>
        /// Uses the same "MBO_NONE" sentinel as MboEventStack, and MboImpactReason uses the same
        /// "NONE" as MboWatchReason. Keep the pairs aligned if one sentinel changes.
        /// </summary>
        public string MboImpactCode = "MBO_NONE"; // ST
        public string MboImpactReason = "NONE";   // ST

        // Band V383/PA2: pressure-weighted queue location, stack-only stop chains
        // and conservative iceberg lifecycle. Legacy V381/V382 fields remain valid.
        public double MboIcebergScore;            // ST
        public int MboIcebergSide;                // ST
        /// <summary>
        /// MboIcebergClass and MboIceLifecycleCode share the "ICE_NONE" sentinel. With side 0 and
        /// score 0 they describe an instance where no iceberg was recorded.
        /// </summary>
        public string MboIcebergClass = "ICE_NONE"; // ST
        /// <summary>
        /// Starts as NaN with MboIcebergClass "ICE_NONE", so a missing iceberg has no usable price.
        /// Zero would look like a level.
        /// </summary>
        public double MboIcebergPrice = double.NaN; // ST
        public double MboIceLifecycleScore;       // ST
        public string MboIceLifecycleCode = "ICE_NONE"; // ST
        public int MboIceLifecycleSide;           // ST
        public double MboStopChainScore;          // ST
        public int MboStopChainSide;              // ST
        public int MboStopChainLevels;            // ST
        public long MboStopChainVolume;           // ST
        public double MboStopIntoIceScore;        // ST
        public int MboStopIntoIceSide;            // ST
        public double MboStopHoldScore;           // ST
        public int MboStopHoldSide;               // ST
        public double MboBrokenIceScore;          // ST
        public int MboBrokenIceSide;              // ST


        public double MboAggressiveOrderScore;    // ST
        public int MboAggressiveOrderSide;        // ST
        public double MboAggressiveIcebergScore;  // ST
        public int MboAggressiveIcebergSide;      // ST
        public double MboTrappedIcebergScore;     // ST
        public int MboTrappedIcebergSide;         // ST
        public double MboFrontRunScore;           // ST
        public int MboFrontRunSide;               // ST
        public double MboQueueDepletionScore;     // ST
        public int MboQueueDepletionSide;         // ST
        public double MboQueueSweepScore;         // ST
        public int MboQueueSweepSide;             // ST
        public double MboHftScore;                // ST
        public int MboHftSide;                    // ST
        public double MboBigTradeScore;           // ST
        public int MboBigTradeSide;               // ST
        public double MboFlipScore;               // ST
        public int MboFlipSide;                   // ST

        // Band W: EventContext explicit qualities and exact arrays.
        public string EventPolicyVersion; // ST
        /// <summary>
        /// Policy settings are stored with each snapshot so that the event lists below can be read
        /// against the settings that produced them.
        /// </summary>
        public int EventSensitivity; // ST
        public int EventValidationMode; // ST
        public double EventNearEdgeTicks; // ST
        public bool EventsNearImportantLevelsOnly; // ST
        /// <summary>
        /// Event lists are kept as single strings, not arrays. Their format is whatever the
        /// producer writes, and they start as null.
        /// </summary>
        public string ResearchEligibleEvents; // ST
        public string ChartEligibleEvents; // ST
        public string ValidatedEligibleEvents; // ST

        // Band X: auxiliary AI9 artifact. Never declared eligible by this class.
        public string BreakSequenceStage; // ST
        public string BreakRejectReason; // ST
        /// <summary>
        /// Held as serialized text. This class neither parses nor checks these strings, so an empty
        /// or null value says nothing about the other fields.
        /// </summary>
        public string AkrJson; // ST
        public string Ak410Json; // ST
        /// <summary>
        /// Both arrays have no initializer and start as null, not empty. Readers must handle null
        /// as well as zero length.
        /// </summary>
        public AKTradeCoreEventSnapshot[] Events; // ST
        public AKTradeCoreLevelSnapshot[] Levels; // ST
    }

    /// <summary>Native producer-owned DOM/MBO/base book payload.</summary>
    public sealed class AKTradeCoreBookLevelSnapshot
    {
        /// <summary>
        /// Per-level values for a single price. All counts and volumes default to 0 and all flags
        /// to false, so an unset level reads as an empty, unclassified price.
        /// </summary>
        public double Price;                                   // ST
        public long Volume;                                    // ST
        public int OrderCount;                                 // ST
        public long LargestOrder;                              // ST
        public long MaxVolume;                                 // ST
        public double Quality;                                 // ST
        /// <summary>
        /// Selects which side of the book this level belongs to. False means ask only when the
        /// level was actually filled, since false is also the default.
        /// </summary>
        public bool IsBid;                                     // ST
        public bool IsMboExact;                                // ST
        public long AddedVolume;                               // ST
        public long RemovedVolume;                             // ST
        public double AgeSeconds;                              // ST
        public int RefreshCount;                               // ST
        public long CancelVolume3S;                            // ST
        public long ExecutedVolume3S;                          // ST
        public long RefillVolume3S;                            // ST
        public long MoveVolume3S;                              // ST
        public long QueueFrontVolume;                          // ST
        public double OldestOrderAgeSeconds;                   // ST
        public double AverageOrderSize;                        // ST
        public double FrontRunScore;                           // ST
        public int IcebergOrderCount;                          // ST
        public int AggressiveOrderCount;                       // ST
        public int AggressiveIcebergOrderCount;                // ST
        public int TrappedIcebergOrderCount;                   // ST
        public bool HasFlipOrder;                              // ST
        /// <summary>
        /// Distance is given in ticks rather than price units. It is only comparable to other tick
        /// fields taken from the same instrument.
        /// </summary>
        public double DistanceTicks;                           // ST
        public bool IsWall;                                    // ST
        public bool IsStrong;                                  // ST
        public bool IsSticky;                                  // ST
        public bool IsReload;                                  // ST
        public bool IsSpoofRisk;                               // ST
        public bool IsEdgeWall;                                // ST
        public bool IsLargeOrderWall;                          // ST
        public bool IsClusterWall;                             // ST
        public bool IsVacuum;                                  // ST
        public double ParityScore;                             // ST
        public string LevelClass;                              // ST
        public string Source;                                  // ST
    }

    /// <summary>Native book snapshot. Legacy DEPTH and L2 are qualified fallbacks.</summary>
    public sealed class AKTradeCoreBookSnapshot
    {
        public string ProducerRunId;                          // DIAG
        public string TransportKey;                           // DIAG
        public string InstrumentKey;                          // DIAG
        public string BarsPeriodKey;                          // DIAG
        public string ConnectionKey;                          // DIAG
        public string TransportContractVersion;               // DIAG
        /// <summary>
        /// Same width and role as ProducerSequence on the context snapshot. Keep both as long if
        /// either changes.
        /// </summary>
        public long ProducerSequence;                         // DIAG
        public string Status;                                 // ST
        /// <summary>
        /// One array holds both sides of the book. Each entry's IsBid tells the sides apart, and
        /// IsMboExact tells exact MBO levels from fallback levels.
        /// </summary>
        public AKTradeCoreBookLevelSnapshot[] Levels;         // ST
        public string MboQuality;                             // ST
        public string MboEventStack;                          // ST
        public double MboParityScore;                         // ST
        public bool MboDecisionEligible;                      // ST
        public int MboExactLevels;                            // ST
        public int L2FallbackLevels;                          // ST
        public bool MboAvailable;                             // ST
        public bool MboHealthy;                               // ST
        public int MboBidOrders;                              // ST
        public int MboAskOrders;                              // ST
        /// <summary>
        /// These thresholds are ints while order sizes on the levels are longs. Comparing them
        /// widens the int without loss.
        /// </summary>
        public int LargeOrderThreshold;                       // ST
        public int ExtremeOrderThreshold;                     // ST
        /// <summary>
        /// Version is an int here and in the context snapshot, but a long in the runtime status
        /// packet. Copying between them needs an explicit narrowing cast.
        /// </summary>
        public int Version;                                   // ST
        public int BidLevelCount;                             // ST
        public int AskLevelCount;                             // ST
        public int ImbalanceBandTicks;                        // ST
        public long SourceUtcNs;                              // ST
        public long PublishUtcNs;                             // ST
        public long FullSnapshotUtcNs;                        // ST
        public long LastDepthUtcNs;                           // ST
        public long LastTradeUtcNs;                           // ST
        public long DepthEventCount;                          // ST
        public long BidTotal;                                 // ST
        public long AskTotal;                                 // ST
        public long BestBidSize;                              // ST
        public long BestAskSize;                              // ST
        public double LastPrice;                              // ST
        public double BestBid;                                // ST
        public double BestAsk;                                // ST
        public double SpreadTicks;                            // ST
        public double Imbalance;                              // ST
        public double MboAgeMs;                               // ST
        /// <summary>
        /// Drop count and state text sit next to the degraded flag, so a consumer can tell a
        /// degraded book from one that merely has no data.
        /// </summary>
        public bool MboBackpressureDegraded;                  // ST
        public long MboBackpressureDrops;                     // ST
        public string MboBackpressureState;                   // ST
        public string PublishReason;                          // ST
        public string ContractVersion;                        // ST
        public string BookContractVersion;                    // ST
        public string BestBidPriceSource;                     // ST
        public string BestAskPriceSource;                     // ST
        public string TouchPriceSource;                       // ST
        public double SnapshotBuildMs;                        // ST
        public long ProducerSourceUtcNs;                      // ST
        public long ProducerFullSnapshotUtcNs;                // ST
    }

    /// <summary>
    /// V385/RH1: producer-owned runtime status packet. It contains no decision,
    /// trace, signal, order or risk fields and is intentionally unavailable for
    /// all execution/source/trading eligibility.
    /// </summary>
    public sealed class AKTradeCoreRuntimeStatusSnapshot
    {
        /// <summary>
        /// A long, unlike the int Version of the other snapshot types, so values above int.MaxValue
        /// (2,147,483,647) fit here but not there.
        /// </summary>
        public long Version;                                  // ST
        public long SourceUtcNs;                              // ST
        public int BarIndex;                                  // ST
        public string ProducerRunId;                          // DIAG
        public string TransportKey;                           // DIAG
        public string Status;                                 // ST
        public string Detail;                                 // ST
    }
}
