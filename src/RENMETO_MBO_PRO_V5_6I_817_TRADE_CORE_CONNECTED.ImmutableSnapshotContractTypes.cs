/*
 * Declares the data holders the indicator nests inside itself: order-book snapshots with per-level
 * rows, signal and setup audits, large-trade visuals with their aggregation state, raw print
 * audits, route specs, several per-bar context snapshots with their level, anchor, pivot, pool and
 * zone records, forward path metrics, feature frames, move episodes, and pattern and entry-gap
 * counters. Being private nested types, they are reachable only from the enclosing indicator
 * class, which fills and reads them. Apart from one shallow clone helper they hold no logic, and
 * every field is public. Many fields start at a sentinel (NaN, -1, 999, MinValue, MaxValue or a
 * NONE/NA tag) so an unset value can be told apart from a real zero.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : NinjaTrader.NinjaScript.Indicators.Indicator
    {
        #region V2.24 immutable snapshot, decision contract, and deep research contract

        private sealed partial class V224BookLevelSnapshot
        {
            /// <summary>
            /// One price-level row of a book snapshot. String fields default to empty or to fixed
            /// tags rather than null, so text formatting and tag comparisons can run on a row that
            /// was never filled in.
            /// </summary>
            public string LevelClass = "";
            public string Source = "L2";
            public string WatchReason = "NONE";
            /// <summary>
            /// Orders and DisplayOrders are created as two distinct lists, so adding to or removing
            /// from one is not seen through the other. Both start empty, never null, so a loop over
            /// them needs no null check unless code later assigns null.
            /// </summary>
            public List<V292MboOrderCellSnapshot> Orders = new List<V292MboOrderCellSnapshot>();
            public List<V292MboOrderCellSnapshot> DisplayOrders = new List<V292MboOrderCellSnapshot>();
            public string UnifiedPriorityClass = "NONE";
            /// <summary>
            /// The V53 text fields start empty rather than null, so concatenation or Length checks
            /// work on them before anything is written.
            /// </summary>
            public string V53PriceText = "";
            public string V53VolumeText = "";
            public string V53TargetLabelBase = "";
            public string V53QualifiedLargestText = "";
            public string V53DisplayedOrderCountText = "";
        }

        /// <summary>
        /// Book-wide state at one moment: scalar price, size, threshold and health figures, plus
        /// lists of level rows and render items. All fields are public and settable, so the values
        /// stay fixed only as long as nothing writes to the object after it is built.
        /// </summary>
        private sealed class V224OrderBookSnapshot
        {
            /// <summary>
            /// Version starts at 0 and CreatedUtc at DateTime's default (MinValue) until assigned.
            /// </summary>
            public int Version;
            public DateTime CreatedUtc;
            /// <summary>
            /// Status starts at WAITING_FOR_NATIVE_DEPTH rather than empty, so a snapshot read
            /// before anything sets it still carries a readable state tag.
            /// </summary>
            public string Status = "WAITING_FOR_NATIVE_DEPTH";
            public double LastPrice;
            public double BestBid;
            public double BestAsk;
            public double SpreadTicks;
            public double Imbalance;
            public double WallThreshold;
            public double StrongThreshold;
            public double ScaleMax;
            /// <summary>
            /// Totals and best sizes are long while level counts are int; sizes summed in a long do
            /// not wrap past int's limit of about 2.1 billion, which an int sum could.
            /// </summary>
            public long BidTotal;
            public long AskTotal;
            public long BestBidSize;
            public long BestAskSize;
            public int BidLevelCount;
            public int AskLevelCount;
            public int ImbalanceBandTicks;
            public long DepthEventCount;
            public bool MboAvailable;
            public bool MboHealthy;
            public bool MboDecisionEligible;
            public int MboExactLevels;
            public int L2FallbackLevels;
            /// <summary>
            /// MboAgeMs starts at double.MaxValue, not 0, so a test of the form age below a limit
            /// fails until a real age is written; a default of 0 would read as fully fresh.
            /// </summary>
            public double MboAgeMs = double.MaxValue;
            public int MboBidOrders;
            public int MboAskOrders;
            public double MboParityScore;
            public long MboCallbacks;
            public long MboAckCallbacks;
            public int MboSubscriptions;
            public long MboPurges;
            /// <summary>
            /// Queue depth and lag each come as a current value beside a peak value, so a peak
            /// reading is kept even after the current one drops.
            /// </summary>
            public int MboRawQueueDepth;
            public int MboRawQueuePeak;
            public long MboQueueLagMs;
            public long MboQueuePeakLagMs;
            public long MboBackpressureDrops;
            public bool MboBackpressureDegraded;
            public long V292LargeOrderThreshold;
            public long V292ExtremeOrderThreshold;
            /// <summary>
            /// MboQuality, MboEventStack and MboBackpressureState start at fixed tags, so string
            /// comparisons against them never meet null on a fresh snapshot.
            /// </summary>
            public string MboQuality = "Q0_UNAVAILABLE";
            public string MboEventStack = "MBO_NONE";
            public int V292OrderCellCount;
            public string MboBackpressureState = "NORMAL";
            public int ActiveExactIcebergs;
            public int ActiveAggressiveIcebergs;
            public int ActiveTrappedIcebergs;
            public int ActiveSyntheticIcebergs;
            /// <summary>
            /// The three render lists start empty, never null, so a loop over a snapshot with no
            /// items runs zero times instead of throwing.
            /// </summary>
            public List<V292HeatTrailRenderSnapshot> HeatTrails = new List<V292HeatTrailRenderSnapshot>();
            public List<V292LifecycleRenderSnapshot> Lifelines = new List<V292LifecycleRenderSnapshot>();
            public List<V292TapeZoneRenderSnapshot> TapeZones = new List<V292TapeZoneRenderSnapshot>();
            /// <summary>
            /// SnapshotBuildMilliseconds is a double, so a build time under one millisecond is kept
            /// as a fraction rather than truncated to zero.
            /// </summary>
            public double SnapshotBuildMilliseconds;
            /// <summary>
            /// Levels and the four target lists are separate list objects; because List&lt;T&gt; of
            /// a class holds references, a row placed in more than one list is the same object in
            /// each, and a write through one list shows in the others.
            /// </summary>
            public List<V224BookLevelSnapshot> Levels = new List<V224BookLevelSnapshot>();
            public List<V224BookLevelSnapshot> TargetAsks = new List<V224BookLevelSnapshot>();
            public List<V224BookLevelSnapshot> TargetBids = new List<V224BookLevelSnapshot>();
            public List<V224BookLevelSnapshot> TopTargetAsks = new List<V224BookLevelSnapshot>();
            public List<V224BookLevelSnapshot> TopTargetBids = new List<V224BookLevelSnapshot>();
            /// <summary>
            /// string.Empty has the same value as the "" literal used in the row type above, so
            /// emptiness checks behave the same on both.
            /// </summary>
            public string V53TopStats = string.Empty;
            public string V53ScaleStatsBase = string.Empty;
        }

        /// <summary>
        /// Life record of one signal. EventBar, CandidateBar, EntryBar and ExitBar start at -1, a
        /// value no bar index takes, so a stage not yet reached is distinct from bar 0.
        /// </summary>
        private sealed class V224SignalAudit
        {
            public string EventType = "NONE";
            public int SignalId;
            public int EventBar = -1;
            public int CandidateBar = -1;
            public int EntryBar = -1;
            public int ExitBar = -1;
            public int Side;
            public string Setup = "NONE";
            public string EntryModel = "NONE";
            /// <summary>
            /// EntryPrice starts at NaN; every ordered comparison with NaN is false in C#, so a
            /// test such as price above a level fails until a price is written, and double.IsNaN is
            /// the way to detect the unset state.
            /// </summary>
            public double EntryPrice = double.NaN;
            public double Score;
            public int StopTicks;
            public int TargetTicks;
            /// <summary>
            /// ExitStatus starts at OPEN, so a freshly created audit reads as not yet closed.
            /// </summary>
            public string ExitStatus = "OPEN";
            public int HeldBars;
            /// <summary>
            /// GrossR and NetR default to 0, which by itself cannot be told apart from a break-even
            /// result; ExitStatus is the field that separates an open record from a closed one.
            /// </summary>
            public double GrossR;
            public double NetR;
            /// <summary>
            /// The Frozen fields are ints, doubles and strings, so a value stored here does not
            /// change when the source it came from changes later: value types are copied and
            /// strings are immutable.
            /// </summary>
            public int FrozenHtfSide;
            public double FrozenHtfScore;
            public int FrozenMomentumSide;
            public double FrozenMomentumScore;
            public string FrozenEdgeTag = "NO_EDGE";
            public double FrozenEdgePrice = double.NaN;
            public string FrozenStructure = "STRUCT_NA";
            public string Reason = "NONE";
            /// <summary>
            /// NaN anchor prices together with an AnchorTime of MinValue mark a record whose anchor
            /// was never set.
            /// </summary>
            public double AnchorHigh = double.NaN;
            public double AnchorLow = double.NaN;
            public DateTime AnchorTime = DateTime.MinValue;
        }

        private sealed class V237SetupAudit
        {
            /// <summary>
            /// BarIndex defaults to 0 rather than -1, so an unset setup audit looks the same as one
            /// at bar 0; Status starts at READY and Price at NaN.
            /// </summary>
            public int BarIndex;
            public int Side;
            public string Setup = "NONE";
            public string EntryModel = "NONE";
            public double Price = double.NaN;
            public int StopTicks;
            public int TargetTicks;
            public double AnchorHigh = double.NaN;
            public double AnchorLow = double.NaN;
            public DateTime AnchorTime = DateTime.MinValue;
            public string Status = "READY";
        }
        #endregion

        /// <summary>
        /// One large-trade marker together with its aggregation, edge and scoring details. Bar and
        /// DecisionBar start at -1, times at MinValue and prices at NaN to flag unset values.
        /// </summary>
        private sealed class V358BigTradeVisual
        {
            public int Bar = -1;
            public int Side;
            public DateTime Time = DateTime.MinValue;
            public double Volume;
            public double Price = double.NaN;
            /// <summary>
            /// SmartCode starts at BT and Tag, SmartReason and Source at NONE, so display and
            /// comparison code never meets null tags on a new object.
            /// </summary>
            public string SmartCode = "BT";
            public string Tag = "NONE";
            public bool Displayed;
            public bool HistoricalApproximation;

            public int Serial;
            public int PrintCount;
            public int SpanTicks;
            public double DurationMs;
            public DateTime LastUpdate = DateTime.MinValue;
            public bool IsParentOrder;
            /// <summary>
            /// First, last, min and max prices start at NaN. A running min or max needs the first
            /// value handled on its own: Math.Min and Math.Max return NaN when either argument is
            /// NaN, and a plain less-than test against NaN is always false.
            /// </summary>
            public double FirstPrice = double.NaN;
            public double LastPrice = double.NaN;
            public double MinPrice = double.NaN;
            public double MaxPrice = double.NaN;
            public bool AtEdge;
            /// <summary>
            /// EdgeDistanceTicks starts at NaN while AtEdge starts false, so an unset distance
            /// never passes a within-range test.
            /// </summary>
            public double EdgeDistanceTicks = double.NaN;
            public string EdgeTag = "NO_EDGE";
            public bool Absorbed;
            public bool Flip;
            public string SmartReason = "NONE";
            public double Score;
            public double Confidence;
            public double VolumeMultiple;
            public double FavorableTicks;
            public double AdverseTicks;
            public double CloseProgressTicks;
            public double ParentTravelTicks;
            public double RetracementTicks;
            public int AggressorSide;
            public int DecisionBar = -1;
            public string Source = "NONE";
            /// <summary>
            /// ChildLotsByTick is not allocated here and starts null, so code has to create the
            /// dictionary before it adds a lot to it.
            /// </summary>
            public Dictionary<int, double> ChildLotsByTick;

            /// <summary>
            /// MemberwiseClone makes a shallow copy: value fields and string references are copied,
            /// but the ChildLotsByTick dictionary is shared. Example: if the original's map is {5:
            /// 10}, then after clone.ChildLotsByTick[6] = 3 both objects see {5: 10, 6: 3}.
            /// Assigning a new dictionary to the clone breaks the link. The cast always succeeds
            /// because MemberwiseClone returns an object of the same runtime type.
            /// </summary>
            public V358BigTradeVisual CloneVisual()
            {
                return (V358BigTradeVisual)MemberwiseClone();
            }
        }

        /// <summary>
        /// Running aggregate for one group of prints. Positions are kept both as integer ticks and
        /// as raw doubles; integer ticks compare exactly, unlike doubles, while the doubles keep
        /// the actual prices.
        /// </summary>
        private sealed class V363ParentState
        {
            /// <summary>
            /// Visual is a reference that starts null; once set, any change made through it shows
            /// on that visual object itself, not on a copy.
            /// </summary>
            public V358BigTradeVisual Visual;
            public int Side;
            public int Bar = -1;
            /// <summary>
            /// The tick fields default to 0, and 0 is also a possible tick value, so with nothing
            /// recorded they cannot be told from real data; the NaN first and last prices and the
            /// MinValue times are the fields that mark the unset state.
            /// </summary>
            public int FirstTick;
            public int LastTick;
            public int MinTick;
            public int MaxTick;
            public double Volume;
            public int PrintCount;
            public DateTime StartTime = DateTime.MinValue;
            public DateTime LastTime = DateTime.MinValue;
            public double FirstPrice = double.NaN;
            public double LastPrice = double.NaN;
            /// <summary>
            /// Volume and prints from the opposite side are tallied in their own fields, separate
            /// from Volume and PrintCount.
            /// </summary>
            public double IgnoredOppositeVolume;
            public int IgnoredOppositePrintCount;
            /// <summary>
            /// Also starts null; if the same dictionary is assigned both here and on Visual, the
            /// two objects refer to one map.
            /// </summary>
            public Dictionary<int, double> ChildLotsByTick;
        }

        private sealed class V365RawPrintAudit
        {
            /// <summary>
            /// One raw print with a Historical flag and a Source tag; Price and Volume default to
            /// 0, not NaN, so a zero price does not by itself mark an unset record.
            /// </summary>
            public DateTime Time = DateTime.MinValue;
            public int Bar;
            public bool Historical;
            public string Source = "NONE";
            public double Price;
            public double Volume;
            public int Side;
        }

        		private sealed class V251RouteSpec
        {
            /// <summary>
            /// Code, Family, EntryModel and Tier have no initializer and start null, unlike most
            /// string fields in these types; the == operator handles null strings, but calling an
            /// instance method such as Equals on one throws.
            /// </summary>
            public string Code;
            public string Family;
            public string EntryModel;
            public string Tier;
            public int BasePriority;
            public int FillWindowBars;
            public bool ShadowOnly;
            /// <summary>
            /// DirectionMode alone among the strings here has a default, AUTO.
            /// </summary>
            public string DirectionMode = "AUTO";
        }

        private sealed class V252IauSnapshot
        {
            /// <summary>
            /// Per-bar context record; Ready starts false and the line and box values start at NaN,
            /// so unset values stay distinct from 0.
            /// </summary>
            public int BarIndex;
            public DateTime Time;
            public bool Ready;
            public int CloudSide;
            public double CloudThicknessTicks;
            public double Tenkan = double.NaN;
            public double Kijun = double.NaN;
            public double SpanA = double.NaN;
            public double SpanB = double.NaN;
            public int TkCrossSide;
            /// <summary>
            /// TkCrossAge, CloudSwitchAge and NStructureAge default to 999, so a within-N-bars test
            /// with N below 999 is false until an event age is written.
            /// </summary>
            public int TkCrossAge = 999;
            public bool PerfectCross;
            public bool EqualCross;
            public int CloudSwitchSide;
            public int CloudSwitchAge = 999;
            /// <summary>
            /// KijunFlatAge and SpanBFlatAge default to 0 instead, with no sentinel, so they read
            /// as a zero count until set.
            /// </summary>
            public int KijunFlatAge;
            public int SpanBFlatAge;
            /// <summary>
            /// Each box has high, low and mid starting at NaN. A mid formed from high and low stays
            /// NaN while either side is NaN, for example (105 + NaN) / 2 gives NaN.
            /// </summary>
            public double Box9High = double.NaN;
            public double Box9Low = double.NaN;
            public double Box9Mid = double.NaN;
            public double Box26High = double.NaN;
            public double Box26Low = double.NaN;
            public double Box26Mid = double.NaN;
            public double Box52High = double.NaN;
            public double Box52Low = double.NaN;
            public double Box52Mid = double.NaN;
            public double Box52WidthTicks;
            public double Box52AtrRatio;
            public double Box78High = double.NaN;
            public double Box78Low = double.NaN;
            public double Box78Mid = double.NaN;
            public int Couple926Side;
            public int Couple2652Side;
            public int PressureSide;
            public double PressureStrength;
            public int PressureAgreement;
            public string NearestLevelId = "NONE";
            public string NearestLevelType = "NONE";
            public double NearestLevelPrice = double.NaN;
            public double NearestLevelDistanceTicks = double.NaN;
            public string NearestLevelState = "LEVEL_NA";
            /// <summary>
            /// NearestLevelAge and NearestAnchorAge use -1 as unset, unlike the 999 used by the
            /// cross and switch ages above, so the two groups need different unset checks.
            /// </summary>
            public int NearestLevelAge = -1;
            public int NearestLevelTouches;
            public bool NearestLevelFirstTouch;
            public int NearestLevelReactionSide;
            public string NearestAnchorId = "NONE";
            public string NearestAnchorSource = "NONE";
            public int NearestAnchorAge = -1;
            public int NearestAnchorSide;
            public string TimeWindow = "TIME_NONE";
            public bool T26Window;
            public bool T52Window;
            public int NStructureSide;
            public int NStructureAge = 999;
            public string NStructureTag = "N_NONE";
            public double NStructureScore;
            public string NPhase = "N_PHASE_NONE";
            public double OfiProxy;
            public double OfiEma;
            /// <summary>
            /// OfiSource starts at a fixed tag rather than NONE, so a fresh snapshot already
            /// carries a source label.
            /// </summary>
            public string OfiSource = "BAR_DELTA_NORMALIZED_Q1";
            public bool BreakoutAbove5;
            public bool BreakoutBelow5;
            /// <summary>
            /// Opening range prices start at NaN and OpeningRangeReady at false, so the flag and
            /// the prices both show an unset range.
            /// </summary>
            public double OpeningRangeHigh = double.NaN;
            public double OpeningRangeLow = double.NaN;
            public bool OpeningRangeReady;
        }

        private sealed class V252IauLevel
        {
            /// <summary>
            /// Active defaults to true, so a new level counts as live until code clears it. State
            /// starts at FRESH and LastLoggedState at NONE; since the two differ, any check for a
            /// state change not yet logged is true for a new level.
            /// </summary>
            public string Id = "NONE";
            public string Type = "NONE";
            public double Price = double.NaN;
            public bool Active = true;
            /// <summary>
            /// Touch bars start at -1 for never touched; TouchEpisodes and the reaction sides start
            /// at 0.
            /// </summary>
            public int FirstTouchBar = -1;
            public int LastTouchBar = -1;
            public int ExpectedReactionSide;
            public int CreatedBar;
            public string State = "FRESH";
            public string LastLoggedState = "NONE";
            public int OriginBar;
            public bool Armed;
            public double MaxDistanceTicks;
            public bool WasTouching;
            public int TouchEpisodes;
            public int ReactionSide;
        }

        private sealed class V252TimeAnchor
        {
            /// <summary>
            /// T26Logged, T52Logged and ExpireLogged start false, one flag per milestone, so each
            /// milestone can be marked as logged on its own.
            /// </summary>
            public string Id = "NONE";
            public string Source = "NONE";
            public int Side;
            public int AnchorBar;
            public int DetectionBar;
            public string PatternKey = "NONE";
            public int T26Bar;
            public int T52Bar;
            public bool T26Logged;
            public bool T52Logged;
            public bool ExpireLogged;
            public double Price = double.NaN;
            public bool Active = true;
        }

        private sealed class V252Pivot
        {
            /// <summary>
            /// Same four fields as V257Pivot without Scale; the two are separate classes, so an
            /// instance of one cannot be stored in a list of the other.
            /// </summary>
            public int Bar;
            public int DetectionBar;
            public int Type;
            public double Price;
        }

        private sealed class V257Pivot
        {
            public int Bar;
            public int DetectionBar;
            public int Type;
            public double Price;
            /// <summary>
            /// Scale defaults to FAST.
            /// </summary>
            public string Scale = "FAST";
        }

        private sealed class V257LiquidityPool
        {
            /// <summary>
            /// Active starts true, State at FRESH and LastLoggedState at NONE, the same start
            /// pattern as the level record above; FirstTouchBar -1 marks an untouched pool.
            /// </summary>
            public string Id = "NONE";
            public string Type = "NONE";
            public int ExpectedSweepSide;
            public double Price = double.NaN;
            public int CreatedBar;
            public int OriginBar;
            public int Touches;
            public int FirstTouchBar = -1;
            public bool Active = true;
            public string State = "FRESH";
            public string LastLoggedState = "NONE";
            public bool Armed;
            public double MaxDistanceTicks;
        }

        private sealed class V257Zone
        {
            /// <summary>
            /// Low and High start at NaN, so a range test on an unset zone is always false; Score
            /// and FillPct default to 0.
            /// </summary>
            public string Id = "NONE";
            public string Kind = "NONE";
            public int Side;
            public double Low = double.NaN;
            public double High = double.NaN;
            public int CreatedBar;
            public int OriginBar;
            public int DetectionBar;
            public double Score;
            public string Source = "NONE";
            public string Overlap = "NONE";
            public bool Active = true;
            public int FirstTouchBar = -1;
            public int LastTouchBar = -1;
            /// <summary>
            /// State starts at FRESH and LastLoggedState at NONE, so a new zone starts with its
            /// state differing from the last logged one.
            /// </summary>
            public string State = "FRESH";
            public string LastLoggedState = "NONE";
            public bool Armed;
            public double MaxDistanceTicks;
            public int Touches;
            public double FillPct;
            public int ReactionSide;
        }

        private sealed class V257MidasAnchor
        {
            /// <summary>
            /// State starts at ACTIVE here, not FRESH as in the level, pool and zone records.
            /// </summary>
            public string Id = "NONE";
            public string Source = "NONE";
            public int Side;
            public int AnchorBar;
            public int DetectionBar;
            public double AnchorPrice = double.NaN;
            /// <summary>
            /// CumPv and CumVol start at 0 while Vwap starts at NaN; dividing doubles by a zero
            /// CumVol gives NaN or infinity rather than throwing, so a zero sum does not raise an
            /// exception.
            /// </summary>
            public double CumPv;
            public double CumVol;
            public double Vwap = double.NaN;
            public bool Active = true;
            public int FirstTouchBar = -1;
            public int LastTouchBar = -1;
            public string State = "ACTIVE";
            public string LastLoggedState = "NONE";
            public bool Armed;
            public double MaxDistanceTicks;
            public int Touches;
        }

        private sealed class V257Snapshot
        {
            /// <summary>
            /// Per-bar structure record. Each nearest-item block pairs an Id of NONE with NaN
            /// prices and distances and an NA state tag, so any of these marks the item as absent.
            /// </summary>
            public int BarIndex;
            public DateTime Time;
            public bool Ready;
            public int InternalStructureSide;
            public string InternalStructureEvent = "INTERNAL_NONE";
            public double InternalStructureScore;
            public int StructureBias;
            public int StructureSide;
            public double StructureScore;
            public string StructureEvent = "STRUCT257_NONE";
            public string StructureVariant = "STRUCT257_NONE";
            /// <summary>
            /// ProtectedHigh and ProtectedLow start at NaN, so a break-above or break-below test
            /// against an unset level is always false.
            /// </summary>
            public double ProtectedHigh = double.NaN;
            public double ProtectedLow = double.NaN;
            public int StructureSweepSide;
            public double StructureSweepPrice = double.NaN;
            public string StructureSweepSource = "NONE";
            public int DisplacementSide;
            public double DisplacementScore;
            public int BreakRetestSide;
            public bool NewSwingConfirmed;
            public int LiquiditySweepSide;
            public string NearestPoolId = "NONE";
            public string NearestPoolType = "NONE";
            public double NearestPoolPrice = double.NaN;
            public double NearestPoolDistanceTicks = double.NaN;
            public string NearestPoolState = "POOL_NA";
            public bool NearestPoolFirstTouch;
            public string NearestFvgId = "NONE";
            public int NearestFvgSide;
            public double NearestFvgLow = double.NaN;
            public double NearestFvgHigh = double.NaN;
            public double NearestFvgDistanceTicks = double.NaN;
            public string NearestFvgState = "FVG_NA";
            public string NearestFvgOverlap = "NONE";
            public bool NearestFvgFirstTouch;
            public string NearestObId = "NONE";
            public int NearestObSide;
            public double NearestObLow = double.NaN;
            public double NearestObHigh = double.NaN;
            public double NearestObDistanceTicks = double.NaN;
            public string NearestObState = "OB_NA";
            public string NearestObOverlap = "NONE";
            public bool NearestObFirstTouch;
            public int TrendlineSide;
            public string TrendlineState = "TL_NA";
            public double TrendlinePrice = double.NaN;
            public double TrendlineDistanceTicks = double.NaN;
            public string ChannelState = "CHANNEL_NA";
            /// <summary>
            /// ChannelPosition and ChannelWidthTicks start at NaN alongside the CHANNEL_NA state.
            /// </summary>
            public double ChannelPosition = double.NaN;
            public double ChannelWidthTicks = double.NaN;
            public string NearestMidasId = "NONE";
            public string NearestMidasSource = "NONE";
            public int NearestMidasSide;
            public double NearestMidasVwap = double.NaN;
            public double NearestMidasDistanceTicks = double.NaN;
            public string NearestMidasState = "MIDAS_NA";
            public bool NearestMidasFirstTouch;
            public int MidasClusterCount;
            public string VwapDayType = "DAYTYPE_NA";
            public double VwapDayTypeScore;
            public double VwapSlopeTicksPerBar;
            public int VwapCrossCount;
            public string SetupTags = "NONE";
        }

        private sealed class V258PathMetrics
        {
            /// <summary>
            /// Forward path figures for one side from EntryPrice. Excursion fields start at NaN so
            /// an unmeasured excursion stays distinct from a zero move, and the BarsTo fields use
            /// -1 for never reached.
            /// </summary>
            public int Side;
            public double EntryPrice = double.NaN;
            public double Mfe5 = double.NaN;
            public double Mae5 = double.NaN;
            public double Mfe10 = double.NaN;
            public double Mae10 = double.NaN;
            public double Mfe20 = double.NaN;
            public double Mae20 = double.NaN;
            public double Mfe30 = double.NaN;
            public double Mae30 = double.NaN;
            public int BarsTo20 = -1;
            public int BarsTo30 = -1;
            public int BarsTo60 = -1;
            public int BarsTo120 = -1;
            /// <summary>
            /// AdverseBefore fields default to 0, not NaN, so a zero there does not by itself tell
            /// a clean path from an unmeasured one; the matching BarsTo value of -1 does.
            /// </summary>
            public double AdverseBefore20;
            public double AdverseBefore30;
            public double AdverseBefore60;
            public double AdverseBefore120;
            /// <summary>
            /// Hit, Clean and DirtyTwoSided flags all start false.
            /// </summary>
            public bool Hit20;
            public bool Hit30;
            public bool Clean30;
            public bool Hit60;
            public bool Hit120;
            public bool DirtyTwoSided;
            public double DirectionalNetTicks;
            public double TotalPathTicks;
            /// <summary>
            /// PathEfficiency and MfeMaeRatio default to 0; if a ratio like these is formed by
            /// dividing by a zero path or zero adverse move, double division gives infinity or NaN
            /// instead of an exception.
            /// </summary>
            public double PathEfficiency;
            public double MfeMaeRatio;
            public double MoveVelocityTicksPerBar;
            public double MoveAcceleration;
            public int PullbackCount;
            public double MaxPullbackTicks;
            public double PathSmoothness;
            public int SourceBar;
            public int HorizonBars;
            /// <summary>
            /// ExtremeBar starts at -1 and ExtremePrice and EndClose at NaN, while BarsToExtreme
            /// starts at 0.
            /// </summary>
            public int ExtremeBar = -1;
            public double ExtremePrice = double.NaN;
            public double NetAtExtremeTicks;
            public double PathToExtremeTicks;
            public double EfficiencyToExtreme;
            public double PostExtremeGivebackTicks;
            public double MaxPullbackBeforeExtremeTicks;
            public int BarsToExtreme;
            public double EndClose = double.NaN;
            public double QualityScore;
            /// <summary>
            /// Qualified and Ambiguous start false, and the three move tags start at MOVE_QUAL_NA
            /// and NO_MOVE.
            /// </summary>
            public bool Qualified;
            public bool Ambiguous;
            public string MoveQualificationTag = "MOVE_QUAL_NA";
            public string MoveObjectiveClass = "NO_MOVE";
            public string MoveType = "NO_MOVE";
        }

        private sealed class V258FeatureFrame
        {
            /// <summary>
            /// Wide per-bar feature record; BarIndex -1 and Time MinValue mark an empty frame.
            /// </summary>
            public int BarIndex = -1;
            public DateTime Time = DateTime.MinValue;
            public string Session = "TIME_NA";
            public string Regime = "REG_NA";
            public string EdgeTag = "NO_EDGE";
            public string EdgeFamily = "NO_EDGE";
            public string EdgeState = "STATE_NA";
            public double EdgePrice = double.NaN;
            public double EdgeDistanceTicks = double.NaN;
            public string EdgeDistanceBucket = "DIST_NA";
            public int EdgeCluster;
            public bool FirstTouch;
            public int HtfSide;
            public double HtfScore;
            public int MomentumSide;
            public double MomentumScore;
            public string LocationClass = "NO_EDGE";
            public int FlowSide;
            public double FlowScore;
            public double BarDelta;
            public double CumDelta;
            public double SessionCumDelta;
            public double Cvd5Slope;
            public double Volume;
            public double VolumeExpansion;
            public double RangeExpansion;
            public double Compression5Atr;
            public string StructureState = "STRUCT_NA";
            /// <summary>
            /// DeltaBucket starts at D0, a real-looking bucket tag rather than an NA tag.
            /// </summary>
            public string DeltaBucket = "D0";
            public int TrueEvents;
            public int ProxyEvents;
            public string EventDNA = "EV_NONE";
            public string EventStack = "NONE";
            public string SourceQuality = "Q0_UNAVAILABLE";
            /// <summary>
            /// Feature and StructureZone are references that start null; storing a V257Snapshot
            /// here shares that object, so later writes to it show through this frame as well.
            /// </summary>
            public V238ResearchFeatureSnapshot Feature;
            public V257Snapshot StructureZone;
            public int DisplacementSide;
            public string V257StructureEvent = "STRUCT257_NONE";
            public int LiquiditySweepSide;
            public string PoolType = "NONE";
            public string PoolState = "POOL_NA";
            public double PoolDistanceTicks = double.NaN;
            public int FvgSide;
            public string FvgState = "FVG_NA";
            public double FvgDistanceTicks = double.NaN;
            public string FvgOverlap = "NONE";
            public int ObSide;
            public string ObState = "OB_NA";
            public double ObDistanceTicks = double.NaN;
            public string ObOverlap = "NONE";
            public int MidasSide;
            public string MidasSource = "NONE";
            public string MidasState = "MIDAS_NA";
            public double MidasDistanceTicks = double.NaN;
            public int MidasCluster;
            public string VwapDayType = "DAYTYPE_NA";
            public string ChannelState = "CHANNEL_NA";
            public double ChannelPosition = double.NaN;
            public double VwapSlope;
            public string SetupTags = "NONE";
            /// <summary>
            /// The V259 to V262 context fields start at NA or NONE tags and zero scores, so a frame
            /// without that context still has readable values.
            /// </summary>
            public int V259MacroBiasSide;
            public double V259MacroBiasScore;
            public string V259DayMode = "DAYMODE_NA";
            public string V259WeekBandZone = "W_NA";
            public bool V259WeeklyHalfRotation;
            public string V259LongTermStack = "MACRO_NA";
            public bool V259RthOpenInsidePriorValue;
            public string V259RotationFailureState = "ROTATION_NA";
            public double V259RotationScore;
            public string V259PreferredSetupTag = "AUC_NONE";
            public int V259PreferredSide;
            public bool V259AtRotationLow;
            public bool V259AtRotationHigh;
            public int V259RotationFailureSide;
            public double V259LongCompatibility;
            public double V259ShortCompatibility;
            public double V259ContextConfidence;
            public string V260AuctionPhase = "PHASE_NA";
            public string V260MacroCoverageTier = "MACRO_NONE";
            public string V260RotationLocationState = "ROTLOC_NA";
            public string V260SequenceTag = "SEQ_NONE";
            public bool V260HorizonConflict;
            public int V260SequenceSide;
            public int V260LastResponseSide;
            public string V260LastResponseState = "RESP_NONE";
            public string V260PersistenceBucket = "PERSIST_NA";
            public string V260SurpriseState = "SURPRISE_NA";
            public string V260ProfileGeometryTag = "PROFILE_NA";
            public string V260EdgeDecayTag = "EDGEDECAY_NA";
            public string V260TrappedInventoryTag = "TRAPINV_NONE";
            public string V260ExecutionQualityTag = "EXEC_NA";
            public string V260DataQualityTag = "DATA_Q0";
            public double V260DataConfidenceScore;
            public string V261ActiveSessionProfile = "SESSION_PROFILE_NA";
            public string V261RollingProfileStack = "ROLL_PROFILE_NA";
            public string V261CompositeBalanceTag = "COMP_NA";
            public string V261DominantClusterTag = "CLUSTER_NA";
            public string V261LongPathTag = "PATH_NA";
            public string V261ShortPathTag = "PATH_NA";
            public string V261AcceptanceTag = "ACCEPT_NA";
            public string V261MacroProfileTag = "MACRO_PROFILE_NA";
            public int V261StructuralBiasSide;
            public double V261StructuralBiasScore;
            public double V262ClusterRawStrength;
            public double V262ClusterPercentile;
            public double V262ClusterAuthority;
            public double V262LongCorridorTicks;
            public double V262ShortCorridorTicks;
            public string V262RotationLifecycleState = "ROTATION_IDLE";
            public int V294FpQualitySide;
            public double V294FpQualityScore;
            public string V294FpQualityTag = "FPQ_NONE";
            public int V294ExtremeFailureSide;
            public double V294ExtremeFailureScore;
            public string V294ExtremeFailureTag = "FP_EXTREME_NONE";
            public int V294StackedImbalanceSide;
            public int V294StackedImbalanceLevels;
            public double V294StackedImbalanceScore;
            public string V294StackedImbalanceTag = "FP_STACK_NONE";
            public int V294TapeSequenceSide;
            public double V294TapeSequenceScore;
            public string V294TapeSequenceTag = "TSEQ_NONE";
            /// <summary>
            /// V294TapeQuality and V294AuctionQuality start at Q0_UNAVAILABLE, the same text used
            /// by SourceQuality here and by MboQuality in the book snapshot.
            /// </summary>
            public string V294TapeQuality = "Q0_UNAVAILABLE";
            public int V294TapeHandoffSide;
            public int V294AuctionSide;
            public double V294AuctionScore;
            public string V294AuctionTag = "AUCT294_NONE";
            public string V294AuctionDayType = "DAYTYPE_NA";
            public string V294AuctionQuality = "Q0_UNAVAILABLE";
            public bool V294InitialBalanceReady;
            public string V295MicroCauseStack = "MICRO_NONE";
            /// <summary>
            /// PatternDNA starts at DNA_NA, the same default as in the move episode record.
            /// </summary>
            public string PatternDNA = "DNA_NA";
        }

        private sealed class V258MoveEpisode
        {
            /// <summary>
            /// Record of one move episode. Unlike V258PathMetrics, the Mfe, Mae and BarsTo fields
            /// here default to 0 rather than NaN or -1, so a fresh episode cannot tell an unset
            /// excursion from a zero one.
            /// </summary>
            public int Id;
            public string Key = "NONE";
            public int Side;
            public int SourceBar;
            public int OriginBar;
            public int LaunchBar;
            public int EndBar;
            public DateTime SourceTime = DateTime.MinValue;
            public DateTime OriginTime = DateTime.MinValue;
            public DateTime LaunchTime = DateTime.MinValue;
            public double SourcePrice = double.NaN;
            public double OriginPrice = double.NaN;
            public double LaunchPrice = double.NaN;
            public double ExtremePrice = double.NaN;
            public double MfeTicks;
            public double MaeTicks;
            public double Mfe5;
            public double Mae5;
            public double Mfe10;
            public double Mae10;
            public double Mfe20;
            public double Mae20;
            public int BarsTo20;
            public int BarsTo30;
            public int BarsTo60;
            public int BarsTo120;
            public double AdverseBefore20;
            public double AdverseBefore30;
            public double AdverseBefore60;
            public double AdverseBefore120;
            public bool Hit20;
            public bool Hit30;
            public bool Clean30;
            public bool Hit60;
            public bool Hit120;
            public bool DirtyTwoSided;
            public double DirectionalNetTicks;
            public double TotalPathTicks;
            public double PathEfficiency;
            public double MfeMaeRatio;
            public double MoveVelocityTicksPerBar;
            public double MoveAcceleration;
            public int PullbackCount;
            public double MaxPullbackTicks;
            public double PathSmoothness;
            public double NetAtExtremeTicks;
            public double PathToExtremeTicks;
            public double EfficiencyToExtreme;
            public double PostExtremeGivebackTicks;
            public double MaxPullbackBeforeExtremeTicks;
            public int BarsToExtreme;
            public double QualityScore;
            public string MoveQualificationTag = "MOVE_QUAL_NA";
            public string MoveObjectiveClass = "NO_MOVE";
            public string MoveType = "NO_MOVE";
            /// <summary>
            /// The tradable entry fields start in a no-entry state: flag false, bar -1, price NaN,
            /// model NO_ENTRY and the NO_VALID_CAUSAL_ENTRY reason.
            /// </summary>
            public bool TradableEntryCausal;
            public int TradableEntryBar = -1;
            public double TradableEntryPrice = double.NaN;
            public string TradableEntryModel = "NO_ENTRY";
            public string TradableEntryReason = "NO_VALID_CAUSAL_ENTRY";
            /// <summary>
            /// EntryDelayBars starts at -1, distinct from a zero-bar delay.
            /// </summary>
            public int EntryDelayBars = -1;
            public double KnownLaunchImpulseTicks;
            public string Session = "TIME_NA";
            public string Regime = "REG_NA";
            public string EdgeFamily = "NO_EDGE";
            public string MatchKey = "NONE";
            public string PatternDNA = "DNA_NA";
        }

        private sealed class V258PatternStat
        {
            /// <summary>
            /// Counters for one pattern key. Sums sit beside counts, so a mean can be formed
            /// without keeping samples: MoveN 4 with MoveSumMfe 36 gives 9.
            /// </summary>
            public string Key = "NONE";
            public string DimensionSet = "NONE";
            public string Fingerprint = "NONE";
            public int N;
            public int MoveN;
            public int ControlN;
            public int FastN;
            public int CleanN;
            public int MajorN;
            public int DirtyN;
            public int AmbiguousN;
            public double SumMfe;
            public double SumMae;
            public double SumQuality;
            public double MoveSumMfe;
            public double MoveSumMae;
            public double MoveSumQuality;
            public double ControlSumMfe;
            public double ControlSumMae;
            /// <summary>
            /// First-half and second-half counts are kept apart, each with its own total and move
            /// count.
            /// </summary>
            public int FirstHalfN;
            public int FirstHalfMoveN;
            public int SecondHalfN;
            public int SecondHalfMoveN;
            /// <summary>
            /// MonthN and MonthMoveN start null and have to be created before use; a plain
            /// Dictionary with string keys compares keys ordinally and case-sensitively by default.
            /// </summary>
            public Dictionary<string, int> MonthN;
            public Dictionary<string, int> MonthMoveN;
        }

        private sealed class V301EntryGapStat
        {
            /// <summary>
            /// Counts, sums and a day set for one entry-gap key.
            /// </summary>
            public string Key = "NONE";
            public string GapClass = "GAP_NA";
            public string SuggestedEntryModel = "ENTRY_NA";
            public string Session = "TIME_NA";
            public string Regime = "REG_NA";
            public string EdgeFamily = "NO_EDGE";
            public string MicroCauseStack = "MICRO_NONE";
            public int N;
            public int Hit60;
            public int Hit120;
            public int Clean30;
            public double SumMfe;
            public double SumMae;
            public double SumQuality;
            /// <summary>
            /// Days is readonly, so the set object cannot be replaced, only filled; its ordinal
            /// comparer keeps keys that differ only in case as separate entries, and its Count
            /// gives the number of distinct day keys.
            /// </summary>
            public readonly HashSet<string> Days = new HashSet<string>(StringComparer.Ordinal);
        }

        private sealed class V301EntryGapShadowStat
        {
            /// <summary>
            /// Shadow outcome counters for one entry-gap key, with its own ordinal day set.
            /// </summary>
            public string Key = "NONE";
            public string GapClass = "GAP_NA";
            public string SuggestedEntryModel = "ENTRY_NA";
            public string Session = "TIME_NA";
            public string Regime = "REG_NA";
            public string EdgeFamily = "NO_EDGE";
            public string MicroCauseStack = "MICRO_NONE";
            public int N;
            public int Triggered;
            /// <summary>
            /// TP, SL, TIME and Ambiguous are separate counters; nothing in this type forces them
            /// to add up to Triggered or N.
            /// </summary>
            public int TP;
            public int SL;
            public int TIME;
            public int Ambiguous;
            /// <summary>
            /// SumStressR and SumRealisticR hold R totals side by side, so a mean of each is its
            /// sum divided by the same count.
            /// </summary>
            public double SumStressR;
            public double SumRealisticR;
            public double SumMfe;
            public double SumMae;
            public readonly HashSet<string> Days = new HashSet<string>(StringComparer.Ordinal);
        }

        private sealed partial class V301EntryGapShadowResult
        {
            /// <summary>
            /// Outcome of one shadow test; all fields default to false or 0 with no NaN marker, so
            /// an untriggered result reads as zero excursion and zero R.
            /// </summary>
            public bool Triggered;
            public bool Causal;
            public double MfeTicks;
            public double MaeTicks;
            public double StressR;
            public double RealisticR;
            public bool Ambiguous;
        }
    }
}
