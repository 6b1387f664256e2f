/*
 * Holds the indicator's shared static tables and the helpers grouped for the Terminated state,
 * plus several plain data classes. The static fields are lookup lists of names, codes, prefixes
 * and windows, fixed feature switches, lock objects and caches; they are built once per type and
 * shared by every instance of the indicator in the process. Several tables are parallel arrays
 * that pair entries by index. Each terminate helper hands off to other routines in a fixed order,
 * often tagging them with the reason "TERMINATED". The data classes carry render caches, panel
 * text and research features between the code that fills them and the code that reads them.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX;
using SharpDX.Direct2D1;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V296 CONTEXT REFACTOR CORE V252/V253 STRUCTURE + ELLIOTT CYCLES
        /// <summary>
        /// Built by a method call during type initialization. Within one partial declaration static
        /// initializers run in textual order, but the order across the class's partial files is
        /// unspecified, so a builder must not rely on a static field declared in another file
        /// already being set. If a builder throws, the type fails to initialize and every later use
        /// of it throws TypeInitializationException.
        /// </summary>
        private static readonly Dictionary<string, V251RouteSpec> v251RouteRegistry = V251BuildRouteRegistry();
        #endregion

        /// <summary>
        /// Seven ascending offsets. Being static readonly only pins the array reference: the
        /// elements can still be overwritten, which would change the values every instance sees.
        /// </summary>
        private static readonly int[] V258PreconditionOffsets = new int[] { 0, 1, 3, 5, 10, 20, 30 };
        /// <summary>
        /// Six objective names; code that indexes a parallel structure by position in this array
        /// depends on this order.
        /// </summary>
        private static readonly string[] V264ObjectiveNames = new string[] { "HIT20", "HIT30", "CLEAN30", "HIT60", "HIT120", "DIRTY_TWO_SIDED" };
        /// <summary>
        /// Ordinal comparison makes membership exact and case-sensitive: "GLOBAL" is a member,
        /// "Global" is not.
        /// </summary>
        private static readonly HashSet<string> V264ObjectiveDimensions = new HashSet<string>(new string[]
        {
            "GLOBAL", "SESSION_REGIME", "V264_EDGE_PARENT", "EDGE_CONTEXT", "V260_CAUSAL_SEQUENCE", "V260_FLOW_SURPRISE",
            "V264_STRUCTURE_PARENT", "HIERARCHICAL_AUCTION", "ROTATION_MACRO", "V263_MICRO_AUCTION_PARENT",
            "V263_SESSION_AUCTION_PARENT", "V263_COMPOSITE_AUCTION_PARENT", "V264_AUCTION_PARENT", "V264_COMPOSITE_PARENT",
            "V263_CLUSTER_PARENT", "V261_CLUSTER_PATH", "MATCH_CONTEXT", "V295_MICRO_CAUSE_PARENT", "V295_FOOTPRINT_TAPE",
            "V295_AUCTION_TAPE", "V295_CAUSE_STACK"
        }, StringComparer.Ordinal);
        /// <summary>
        /// Start and end bound one window, with the end set to the last second of its day so that a
        /// comparison up to and including the end keeps the whole final day.
        /// </summary>
        private static readonly DateTime V267DevelopmentStart = new DateTime(2026, 1, 1);
        private static readonly DateTime V267DevelopmentEnd = new DateTime(2026, 6, 29, 23, 59, 59);
        /// <summary>
        /// These four lists are built in textual order during type initialization, so the
        /// hypotheses exist before the vetos, path rules and routes are built. Being List&lt;T&gt;,
        /// they are not safe for concurrent writes if changed after initialization.
        /// </summary>
        private static readonly List<V267HypothesisDefinition> v267Hypotheses = V267BuildHypotheses();
        private static readonly List<V267VetoDefinition> v267Vetos = V267BuildVetos();
        private static readonly List<V267PathRule> v267PathRules = V267BuildPathRules();
        private static readonly List<V267RouteDefinition> v267FrozenRoutes = V267BuildRoutes();
        /// <summary>
        /// Nine entry model names, in a fixed order.
        /// </summary>
        private static readonly string[] V286M2SEntryModels = new string[] { "NEXT_OPEN", "RESPONSE_BREAK", "MP3", "MP5", "MP8", "RETRACE_38", "HALFBACK_50", "EDGE_RETEST", "BREAK_HOLD_RETEST" };
        /// <summary>
        /// A dedicated static lock object. Because it is static, locking on it serializes work
        /// across every instance of the indicator, not just one chart.
        /// </summary>
        private static readonly object v281MboTransportPatchSync = new object();
        /// <summary>
        /// A HashSet is not safe for concurrent writers on its own; the lock object above sits
        /// beside it for that purpose.
        /// </summary>
        private static readonly HashSet<string> v281MboTransportPatchTargetKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Weak references do not keep their targets alive, so an entry can outlive the object it
        /// pointed to and then report IsAlive as false with a null Target.
        /// </summary>
        private static readonly List<WeakReference> v281MboConsumers = new List<WeakReference>();
        /// <summary>
        /// ConcurrentDictionary allows concurrent reads and adds; with GetOrAdd, the value factory
        /// can run more than once under contention, though only one result is stored per key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> v281MboMemberCache = new ConcurrentDictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// A per-Type cache shared across instances, so work done for a payload type by one
        /// instance is reused by all others.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, int> v53MboPayloadKindCache = new ConcurrentDictionary<Type, int>();
        /// <summary>
        /// A unique object instance: a reference comparison against it cannot match null or any
        /// other stored value, so it can serve as a marker distinct from null.
        /// </summary>
        private static readonly object v281MboMissingMemberSentinel = new object();
        /// <summary>
        /// Each brush is built once from three color components and shared by all instances.
        /// </summary>
        private static readonly System.Windows.Media.Brush v6iMapBadgeBackground = V6IMapSolid(13, 16, 21);
        private static readonly System.Windows.Media.Brush v6iMapTagBackground = V6IMapSolid(63, 49, 8);
        private static readonly System.Windows.Media.Brush v6iMapHeaderBackground = V6IMapSolid(8, 10, 14);
        /// <summary>
        /// Four validated codes. The '+' and '-' signs are part of each string, so matching must
        /// use the exact text.
        /// </summary>
        private static readonly string[] V400ValidatedCodes = new string[] { "SWP-R", "ABS-R", "REJ+", "CVD+" };
        /// <summary>
        /// The prefix tables that follow are kept as separate fields per group, so each group can
        /// be handled on its own; adding a prefix to the wrong group changes which group it belongs
        /// to.
        /// </summary>
        private static readonly string[] V400PfxLevels = new string[] { "AK_V224_EDGE_" };
        private static readonly string[] V400PfxIce = new string[] { "AK_V399_ICE_", "AKRICE_" };
        private static readonly string[] V400PfxPanels = new string[] { "AKR_ICE_HUD" };
        private static readonly string[] V400PfxBig = new string[] { "AK_V363_BT_", "AK_V361_BT_", "AK_V368_BT_", "AK_V238_A_MAJOR_", "AK_V189_BT_" };
        private static readonly string[] V400PfxDelta = new string[] { "AK_V239_FIX2_DELTA_", "AK_V210_DELTA_", "AK_V238_FLOW_", "AK_V168_FLOW_", "AK_V240_DL_" };
        private static readonly string[] V400PfxSetups = new string[]
        {
            "AK_V267_", "AK_V318J_", "AK_V376_LAB_", "AK_V385_", "AK_V281_ELITE_", "AK_V353_ENTRY_", "AK_V283_SETUP_",
            "AK_V168_TRI_", "AK_V174_SETUP_", "AK_V175_PREVIEW_", "AK_V396_AKD01_", "AK_V250_CONF_", "AK_V238_SETUP_",
            "AK_OF_V34_MASTER_", "AK_OF_V19_FUSION_CTX_", "AK_V95_ARROW_", "AK_V313L_", "AKRSET_", "AK_V322_OB_"
        };
        private static readonly string[] V400PfxEvents = new string[] { "AK_V239_EVENT_ROW_", "AK_V98_EVT_", "V131_CENTRAL_", "AK_V168_ABSZ_", "AK_V168_IMBZ_", "AK_OF_V17_POC_", "RENMETO_MBO_IMPACT_" };
        /// <summary>
        /// Seven render block names, in a fixed order.
        /// </summary>
        private static readonly string[] V400RenderBlocks = new string[] { "frame", "sessions", "separator", "confirm", "live_delta", "info", "health" };
        /// <summary>
        /// Twelve keys compared ordinally, so "BT (burst)" matches only with the space and
        /// parentheses exactly as written.
        /// </summary>
        private static readonly HashSet<string> v4xMoreKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "SESS", "ICE", "BT (burst)", "VALID", "DOM", "PANELS", "INFO", "ROLL", "HEALTH", "BAND", "PACE", "MAP"
        };
        /// <summary>
        /// Fifteen short labels. Code that keeps a parallel array of counters or states by index
        /// must stay in step with this order and count.
        /// </summary>
        private static readonly string[] V410ErrNames = new string[] { "md", "mdcore", "build", "touch", "struct", "ext", "state", "conn", "bar", "depth", "render", "v400md", "v400r", "size", "probe" };
        /// <summary>
        /// Eleven part names; the same rule applies, since inserting a name shifts the index of
        /// every name after it.
        /// </summary>
        private static readonly string[] V410PartNames = new string[] { "build", "health", "af", "ctx", "edge", "pace", "dom", "mbo", "roll", "ice2", "diag" };
        /// <summary>
        /// Fourteen ids laid out as seven high and low pairs: each _H entry sits at an even index
        /// and its _L partner at the next index.
        /// </summary>
        private static readonly string[] V410STouchIds = new string[] { "PD_H", "PD_L", "PNY_H", "PNY_L", "ASIA_H", "ASIA_L", "LON_H", "LON_L", "NY_H", "NY_L", "IB_H", "IB_L", "ON_H", "ON_L" };
        /// <summary>
        /// The first code list has twenty entries. The second has seventeen: the same list without
        /// AP, DLP and VN, in the same relative order.
        /// </summary>
        private static readonly string[] V410D20CodesV1 = new string[] { "A", "AP", "DB", "REJ", "SWP", "ABS", "AF", "PS", "CVD", "VAC", "DL", "DLP", "IMB", "TS", "ICE", "DOM", "UA", "EXH", "TRAP", "VN" };
        private static readonly string[] V410D20CodesV2 = new string[] { "A", "DB", "REJ", "SWP", "ABS", "AF", "PS", "CVD", "VAC", "DL", "IMB", "TS", "ICE", "DOM", "UA", "EXH", "TRAP" };
        /// <summary>
        /// Name, start and end arrays run in parallel and pair by index; each has four entries, so
        /// "asia" goes with start 0 and end 480. In every pair the end is greater than the start,
        /// and the "ny_rth" span lies inside the span of "ny".
        /// </summary>
        private static readonly string[] V410D20WinName = new string[] { "asia", "london", "ny", "ny_rth" };
        private static readonly int[] V410D20WinStart = new int[] { 0, 480, 780, 500 };
        private static readonly int[] V410D20WinEnd = new int[] { 480, 780, 1260, 1020 };
        /// <summary>
        /// Seven JSON fragments, each starting with a comma so it can follow an earlier member
        /// inside an object. Four set named keys to null, while the three "error" fragments stop
        /// right after an opening quote and are not complete JSON on their own.
        /// </summary>
        private static readonly string[] V410D20NullKeys = new string[]
        {
            ",\"spoof_impact_side\":null,\"spoof_score\":null",
            ",\"td\":null,\"time_phase_v192\":null",
            ",\"setup_src\":null,\"aligned_true_events_v1\":null,\"aligned_true_events_v2\":null,\"aligned_true_codes_v2\":null,\"setup_bt2_ok\":null,\"a_bt2\":null",
            ",\"cvd\":{\"error\":\"",
            ",\"src\":{\"error\":\"",
            ",\"bt_repeat\":null,\"bt_event_id\":null",
            ",\"macro_meta\":{\"error\":\""
        };
        /// <summary>
        /// One comparer instance shared by all callers instead of being created per sort.
        /// </summary>
        private static readonly V410D21ItemCmp V410D21Cmp = new V410D21ItemCmp();
        /// <summary>
        /// Nine names in three groups of day, week and month, each ordered VAH, VAL, POC. The VWAP
        /// list that follows keeps the same day, week, month order.
        /// </summary>
        private static readonly string[] V410D21LvNames = new string[] { "D_VAH", "D_VAL", "D_POC", "W_VAH", "W_VAL", "W_POC", "M_VAH", "M_VAL", "M_POC" };
        private static readonly string[] V410D21VwNames = new string[] { "D_VWAP", "W_VWAP", "M_VWAP" };
        /// <summary>
        /// Seven path names; "OTHER" comes last, after the six named paths.
        /// </summary>
        private static readonly string[] V410D22Paths = new string[] { "NATIVE", "VOLUMETRIC_RECOVERY", "LIVE_TAPE_CONTEXT_FALLBACK", "PRIMARY_OHLC_CONTEXT_FALLBACK", "V380_PUMP", "PRIMARY_PIPELINE", "OTHER" };
        /// <summary>
        /// Twenty-one codes: the first code list above plus DP, placed between EXH and TRAP.
        /// </summary>
        private static readonly string[] V410D22Codes = new string[] { "A", "AP", "DB", "REJ", "SWP", "ABS", "AF", "PS", "CVD", "VAC", "DL", "DLP", "IMB", "TS", "ICE", "DOM", "UA", "EXH", "DP", "TRAP", "VN" };
        /// <summary>
        /// Six input names.
        /// </summary>
        private static readonly string[] V410D22InNames = new string[] { "MBO", "DEPTH", "RT_TAPE", "OFI", "BT2", "V114_AT_PUBLISH" };
        /// <summary>
        /// Switches fixed when the type initializes. As static readonly fields they are not user
        /// settings, and changing one means changing this line.
        /// </summary>
        private static readonly bool V410MboOn = true;
        private static readonly bool V410MboEncHooked = true;
        private static readonly bool V410LifeStatusesOn = true;
        private static readonly bool V410LifeRetireOn = true;
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds by multiplying. With a Stopwatch.Frequency of
        /// 10,000,000 ticks per second, each tick is 0.0001 ms, so 25,000 elapsed ticks times this
        /// factor gives 2.5 ms.
        /// </summary>
        private static readonly double V428MsPerTick = 1000d / Stopwatch.Frequency;
        /// <summary>
        /// Nineteen counter names, in a fixed order.
        /// </summary>
        private static readonly string[] V428CountNames = new string[] { "mbo_life", "mbo_ord", "mbo_lvl", "snaps", "feat", "audit", "opt", "opt_b", "opt_a", "piv", "naked", "naked_vw", "bt410", "edge", "rendered", "parents", "bt_tags", "qstates", "frozen" };
        /// <summary>
        /// A static lock, so file writes that lock on it are serialized across all instances in the
        /// process. The same holds for the second file lock further down.
        /// </summary>
        private static readonly object V428FileLock = new object();
        /// <summary>
        /// Fixed switches, set once when the type initializes.
        /// </summary>
        private static readonly bool D32LiveResearchMapPrune = false;
        private static readonly bool D32TapeWindowNoLinq = true;
        private static readonly bool D32CompletedFlowTrim = true;
        /// <summary>
        /// Five suffixes; "_T" and "_L" are single-letter endings, so a plain EndsWith test would
        /// also match longer names that happen to end with those two characters.
        /// </summary>
        private static readonly string[] V41TagSuffixes = new string[] { "_TXT", "_BOX", "_DOT", "_T", "_L" };
        /// <summary>
        /// Two system prefixes.
        /// </summary>
        private static readonly string[] V41PfxSystem = new string[] { "NinjaScriptInfo", "SJF_" };
        /// <summary>
        /// Orders rows by their DateTime key, ascending. Passed to List.Sort, rows keyed 10:05,
        /// 10:01, 10:03 end up in the order 10:01, 10:03, 10:05; rows with equal keys compare as 0,
        /// and List.Sort does not keep their original order.
        /// </summary>
        private static readonly Comparison<KeyValuePair<DateTime, double>> V41RowByTime =
            (left, right) => left.Key.CompareTo(right.Key);
        /// <summary>
        /// Sixteen setting keys, in a fixed order.
        /// </summary>
        private static readonly string[] V6D42Keys = new string[] { "StormMode", "B2MinLots", "StaleAfterMs", "EventBadges", "BadgeIce", "BadgeSpoof", "BadgePullStack", "BadgeVacuum", "BadgeAbsorption", "BadgeQueueSweep", "BadgeStopChain", "BadgeBigTrade", "BadgeWalls", "BadgeB2", "HeaderHealthTags", "LegacyLotRule" };
        /// <summary>
        /// Fixed switches, set once when the type initializes.
        /// </summary>
        private static readonly bool D43DrawBudgetOn = true;
        private static readonly bool D43DropV131CentralDraw = true;
        private static readonly bool D43AkrTrackTags = true;
        /// <summary>
        /// Three short class labels.
        /// </summary>
        private static readonly string[] S20ClsName = new string[] { "m", "L2", "MAJ" };
        /// <summary>
        /// The Unix epoch in UTC. DateTime subtraction ignores Kind, so the other operand must
        /// already be in UTC; a UTC time exactly one day after the epoch gives 86,400 seconds.
        /// </summary>
        private static readonly DateTime S20Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Keys and texts run in parallel, thirteen each, and pair by index: "SJF" goes with
        /// "Structure layer (all)" and "PANEL" with "SJF panel". Adding a key without adding a text
        /// at the same index shifts every label after it.
        /// </summary>
        private static readonly string[] S20Keys = new string[] { "SJF", "MINOR", "L2", "MAJOR", "TAKEN", "ALIGN", "FOUR", "SWPS", "SSCONF", "SSALERT", "ELQ", "1M", "PANEL" };
        private static readonly string[] S20Texts = new string[]
        {
            "Structure layer (all)", "15m minor (m)", "15m L2", "15m MAJOR", "taken marks (x hh:mm)", "ALIGN marks",
            "4/5 marks (faint)", "SWP-S (structure sweep)", "SS: SWP-S confirmed by BT2 (* = structure agrees)",
            "SS sound alert", "ELQ (elgha)", "1m pivots for SWP-S / ELQ", "SJF panel"
        };
        /// <summary>
        /// A second copy of the same Unix epoch; the same UTC rule applies.
        /// </summary>
        private static readonly DateTime S21Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly object S21FileLock = new object();

        #region State.Terminated
        /// <summary>
        /// Uses the historical path's own last side, not the live one, so this flush is tagged with
        /// the side seen during historical processing.
        /// </summary>
        private void V365TerminateHistoricalPendingUnknown()
        {
            V365FlushHistoricalPendingUnknown(v363HistoricalLastSide, "TERMINATED");
        }

        /// <summary>
        /// The live counterpart of the helper above; it passes the live path's last side with the
        /// same "TERMINATED" reason.
        /// </summary>
        private void V365TerminateLivePendingUnknown()
        {
            V365FlushLivePendingUnknown(liveLastSide, "TERMINATED");
        }

        /// <summary>
        /// The finalize call runs before the flush, so whatever finalization records is already
        /// there when the flush runs. The true argument is passed to the flush.
        /// </summary>
        private void V364TerminateBigTradeAudit()
        {
            V364FinalizeAllBigTradeAuditStates("TERMINATED");
            V364FlushBigTradeParityAudit(true);
        }

        /// <summary>
        /// The research close runs first, tagged "TERMINATED", and the determinism writer is closed
        /// after it.
        /// </summary>
        private void V287TerminateLiveForwardResearch()
        {
            V287CloseLiveForwardResearch("TERMINATED");
            V356GCloseDeterminismWriter();
        }

        /// <summary>
        /// Delegates all shutdown work to a single routine.
        /// </summary>
        private void V281TerminateMbo()
        {
            V281MboShutdown();
        }

        /// <summary>
        /// Logs are flushed before the run is finalized. The completion flag is read only after
        /// finalization, so the emergency partial state is written only when the flag is still
        /// false at that point.
        /// </summary>
        private void V227TerminateResearchRun()
        {
            V135FlushOutcomeLogs(true);
            V227FinalizeResearchRun("TERMINATED");
            if (!v226RunComplete)
                V286WriteEmergencyPartialState("TERMINATED_PRE_FINALIZE");
        }

        /// <summary>
        /// The four closes run one after another with no exception handling here, so an exception
        /// thrown by one close skips the closes after it.
        /// </summary>
        private void TerminateResearchLogs()
        {
            CloseV75ResearchLog();
            CloseAKVNextResearchLog();
            CloseAKNativeExAuditLog();
            CloseAKQuoteImpactAuditLog();
        }

        /// <summary>
        /// The first module terminate runs before the order-book terminate.
        /// </summary>
        private void V324TerminateModules()
        {
            V324Terminate();
            V322ObTerminate();
        }

        /// <summary>
        /// Each resource is disposed and then set to null, so a second call skips the resources
        /// already released instead of disposing them again. The cache disposal runs last, whether
        /// or not the two fields were null.
        /// </summary>
        private void DisposeDxResources()
        {
            if (textFormat != null)
            {
                textFormat.Dispose();
                textFormat = null;
            }
            if (dashStroke != null)
            {
                dashStroke.Dispose();
                dashStroke = null;
            }
            V53DisposeDxCaches();
        }

        /// <summary>
        /// Loops over a copied list so that the tag collection can change during removal without
        /// breaking the enumeration. It is cleared afterwards, so tracking starts empty however
        /// many tags there were.
        /// </summary>
        private void V223RemoveManagedEdgeTags()
        {
            foreach (string tag in v223ManagedEdgeTags.ToList())
                RemoveDrawObject(tag);
            v223ManagedEdgeTags.Clear();
        }
        #endregion

        /// <summary>
        /// A plain data holder for one volume mark: its bar index and time, an integer price key,
        /// side and tier, total volume, the buy and sell split, and a dominance percentage.
        /// </summary>
        private sealed class V370VolumeFilterMark
        {
            public int BarIndex;
            public DateTime Time;
            public int PriceKey;
            public int Side;
            public int Tier;
            public double Volume;
            public double BuyVolume;
            public double SellVolume;
            public double DominancePct;
        }

        /// <summary>
        /// The reference fields for profile and VWAP buckets start as null. The four lists start
        /// empty, so readers can enumerate the lists without a null check but must check the
        /// buckets.
        /// </summary>
        private sealed class V222RenderCache
        {
            public int Version;
            public int PublishedBar;
            public ProfileBucket CurrentDay;
            public ProfileBucket CurrentWeek;
            public ProfileBucket CurrentMonth;
            public VwapBucket CurrentDayVwap;
            public VwapBucket CurrentWeekVwap;
            public VwapBucket CurrentMonthVwap;
            public List<RenderLevel> FinalLevels = new List<RenderLevel>();
            public List<RenderLevel> NakedLevels = new List<RenderLevel>();
            public List<VwapBucket> FinalizedVwaps = new List<VwapBucket>();
            public List<RenderVwap> NakedVwaps = new List<RenderVwap>();
        }

        /// <summary>
        /// Every text field starts with placeholder text and Time starts at DateTime.MinValue, so a
        /// snapshot read before its first update has readable values instead of null.
        /// </summary>
        private sealed class V56HMarketContextPanelSnapshot
        {
            public int Version;
            public int BarIndex;
            public DateTime Time = DateTime.MinValue;
            public string FootprintQuality = "Q0_UNAVAILABLE";
            public string Auction = "WARMUP";
            public string Acceptance = "NA";
            public string Location = "NO EDGE";
            public string Flow = "WAITING";
            public string MboCompleted = "NO MBO EVENT";
            public string InitialBalance = "IB WARMUP";
            public string ValueMigration = "D? W? M?";
            public string Htf15 = "WARMUP";
        }

        private sealed partial class V238ResearchFeatureSnapshot
        {
            public int SetupSide;
            public double SetupScore;
            public bool SetupChartConfirmed;
            public int SetupOptionCount;
            public int DominantEventSide;
            public double DominantEventScore;
            public int AlignedEventCount;
            public int AlignedTrueEventCount;
            public int AlignedProxyEventCount;
            public int TrueEventCount;
            public int ProxyEventCount;
            public bool ThreeDriveConfirmed;
            public bool ThreeDriveFirstTouch;
            public bool ThreeDriveRetest;
            public int ThreeDriveDirection;
            public bool FootprintExact;
            public int V294FpQualitySide;
            public double V294FpQualityScore;
            public double V294MaxRowDelta;
            public double V294MaxRowDeltaPct;
            public double V294ExtremeRowDeltaPct;
            public int V294ExtremeFailureSide;
            public double V294ExtremeFailureScore;
            public int V294StackedImbalanceSide;
            public int V294StackedImbalanceLevels;
            public double V294StackedImbalanceScore;
            public int V294TapeSequenceSide;
            public double V294TapeSequenceScore;
            public double V294TapeSequenceVolume;
            public int V294TapeSequenceBlocks;
            public double V294TapeAvgTradeSizeProxy;
            public int V294TapeHandoffSide;
            public int V294AuctionSide;
            public double V294AuctionScore;
            public bool V294InitialBalanceReady;
            public int RejectionSide;
            public double RejectionScore;
            public int SweepSide;
            public double SweepScore;
            public int ResearchEligibleEventCount;
            public int ChartEligibleEventCount;
            public int DeltaBarSide;
            public double DeltaBarValue;
            public double DeltaBarScore;
            public int AbsorptionSide;
            public double AbsorptionScore;
            public bool AbsorptionIsProxy;
            public int AggressionFailureSide;
            public double AggressionFailureScore;
            public double DeltaEfficiency;
            public int PullStackSide;
            public double PullStackScore;
            public double PullStackStackVolume;
            public double PullStackPullVolume;
            public bool PullStackIsProxy;
            public int CvdDivergenceSide;
            public double CvdDivergenceScore;
            public int LiquidityVacuumSide;
            public double LiquidityVacuumScore;
            public bool LiquidityVacuumIsProxy;
            public double MarketSpeedScore;
            public double MarketSpeedPrints;
            public double MarketSpeedVolume;
            public int DeltaLadderSide;
            public int DeltaLadderLevels;
            public double DeltaLadderVolume;
            public double DeltaLadderScore;
            public int LegacyDeltaLadderProxySide;
            public int LegacyDeltaLadderProxyLevels;
            public double LegacyDeltaLadderProxyTotalDelta;
            public double LegacyDeltaLadderProxyScore;
            public int DiagonalSide;
            public int DiagonalLevels;
            public double DiagonalVolume;
            public double DiagonalScore;
            public int TapeSweepSide;
            public int TapeSweepLevels;
            public double TapeSweepVolume;
            public double TapeSweepDurationMs;
            public double TapeSweepScore;
            public int IcebergSide;
            public double IcebergScore;
            public bool IcebergIsProxy;
            public double IcebergConsumedVolume;
            public double IcebergDisplayedVolume;
            public int IcebergReloadCount;
            public int BigTradeSide;
            public double BigTradeVolume;
            public bool BigTradeIsProxy;
            public int LegacyBigTradeProxySide;
            public double LegacyBigTradeProxyVolume;
            public double LegacyBigTradeProxyScore;
            public int LargeVapSide;
            public double LargeVapVolume;
            public double LargeVapScore;
            public int DomFlowSide;
            public double DomFlowScore;
            public double DomBuy250Ms;
            public double DomSell250Ms;
            public double DomBuy1S;
            public double DomSell1S;
            public double DomBuy3S;
            public double DomSell3S;
            public int UnfinishedAuctionSide;
            public double UnfinishedAuctionScore;
            public int ExhaustionSide;
            public double ExhaustionScore;
            public int DeltaPocSide;
            public double DeltaPocShiftTicks;
            public int TrapSide;
            public double TrapScore;
            public int ConfluenceSide;
            public double ConfluenceScore;
            public int ConfluenceLayers;
            public int ConfluenceAgreeingTrueEvents;
            public bool ConfluenceRegimeMatch;
            public bool ConfluenceAtEdge;
            public bool ConfluenceCanonicalFirstTouch;
            public bool ConfluenceClusterAligned;
            public bool ConfluenceEligible;
            public bool V252IauReady;
            public int V252CloudSide;
            public double V252CloudThicknessTicks;
            public int V252TkCrossSide;
            public bool V252PerfectCross;
            public bool V252EqualCross;
            public int V252CloudSwitchSide;
            public int V252KijunFlatAge;
            public int V252SpanBFlatAge;
            public double V252Box52WidthTicks;
            public double V252Box52AtrRatio;
            public int V252Couple926Side;
            public int V252Couple2652Side;
            public int V252PressureSide;
            public double V252PressureStrength;
            public int V252PressureAgreement;
            public int V252NearestLevelTouches;
            public bool V252NearestLevelFirstTouch;
            public int V252NearestLevelReactionSide;
            public int V252NearestAnchorSide;
            public bool V252T26Window;
            public bool V252T52Window;
            public int V252NStructureSide;
            public double V252NStructureScore;
            public double V252OfiProxy;
            public double V252OfiEma;
            public int V252OfiBreakoutSide;
            public double V252OfiBreakoutScore;
            public bool V252OpeningRangeReady;
            public int V252Vwap2ReversionSide;
            public double V252Vwap2ReversionScore;
            public bool V252Vwap2FirstTouch;
            public int V252BreakRetestSide;
            public double V252BreakRetestScore;
            public int V252OpeningDriveSide;
            public double V252OpeningDriveScore;
            public int V252LvnContinuationSide;
            public double V252LvnContinuationScore;
            public int V252StackedImbalanceSide;
            public double V252StackedImbalanceScore;
            public int V252NyFailedAuctionSide;
            public double V252NyFailedAuctionScore;
            public int V252StrategyCount;
            public bool V257Ready;
            public int V257InternalStructureSide;
            public double V257InternalStructureScore;
            public int V257StructureBias;
            public int V257StructureSide;
            public double V257StructureScore;
            public int V257StructureSweepSide;
            public int V257DisplacementSide;
            public double V257DisplacementScore;
            public int V257BreakRetestSide;
            public bool V257NewSwingConfirmed;
            public int V257LiquiditySweepSide;
            public bool V257NearestPoolFirstTouch;
            public int V257NearestFvgSide;
            public bool V257NearestFvgFirstTouch;
            public int V257NearestObSide;
            public bool V257NearestObFirstTouch;
            public int V257TrendlineSide;
            public int V257NearestMidasSide;
            public bool V257NearestMidasFirstTouch;
            public int V257MidasClusterCount;
            public double V257VwapDayTypeScore;
            public double V257VwapSlopeTicksPerBar;
            public int V257VwapCrossCount;
            public bool V262AuctionMemoryReady;
            public bool V262QuarterDecisionEligible;
            public bool V262YtdDecisionEligible;
            public bool V262PriorYearDecisionEligible;
            public int V262MacroExcludedLevelCount;
            public double V262ClusterRawStrength;
            public double V263ClusterPopulationPercentile;
            public double V263ClusterDominantHistoryPercentile;
            public int V263ClusterWithinBarRank;
            public double V263ClusterDominanceMarginVsSecond;
            public double V262ClusterPercentile;
            public double V262ClusterAuthority;
            public int V262ClusterFamilyCount;
            public int V262ClusterHorizonCount;
            public double V262LongClearPathTicks;
            public int V262LongObstacleCount;
            public double V262LongObstacleStrength;
            public double V262LongCorridorTicks;
            public double V262ShortClearPathTicks;
            public int V262ShortObstacleCount;
            public double V262ShortObstacleStrength;
            public double V262ShortCorridorTicks;
            public int V262RotationLifecycleSide;
            public int V262RotationLifecycleAgeBars;
            public int V263SequenceSide;
            public double V263SequenceScore;
            public int V263LastResponseSide;
            public double V263LastResponseDeficitTicks;
            public int V263TrapSide;
            public bool V263TrapConfirmed;
            public double V263TrapMoveBeforeConfirmationTicks;
            public double V263DataConfidenceScore;
            public double V264SideCompatibleAuthority;
            public double V264TargetObstacleStrength;
            public double V264PathOpportunityScore;
            public double V264EntryExtensionTicks;
            public double V264EntryExtensionRiskScore;
            public double V264MoveConsumedBeforeEntryTicks;
            public double V264CorridorDestinationTicks;
            public double V264CorridorDestinationStrength;
            public int V264CorridorHorizonAgreement;
            public double V295StructuralScore;
            public double V295CalibratedEdgeScore;
            public double V295FamilyPrior;
            public double V295SessionAdjustment;
            public double V295EdgeAdjustment;
            public double V295VetoPenalty;
            public bool MboAvailable;
            public bool MboHealthy;
            public bool MboDecisionEligible;
            public int MboCoverageLevels;
            public int MboEdgeCoverageLevels;
            public double MboParityScore;
            public int MboParitySampleN;
            public long MboBidVolume;
            public long MboAskVolume;
            public int MboBidOrderCount;
            public int MboAskOrderCount;
            public long MboLargestBidOrder;
            public long MboLargestAskOrder;
            public long MboBestBidWallVolume;
            public int MboBestBidWallOrders;
            public double MboBestBidWallScore;
            public long MboBestAskWallVolume;
            public int MboBestAskWallOrders;
            public double MboBestAskWallScore;
            public int MboWallBiasSide;
            public double MboWallBiasScore;
            public int MboEdgeWallSide;
            public double MboEdgeWallScore;
            public double MboQueueImbalance;
            public long MboAddBid3S;
            public long MboAddAsk3S;
            public long MboCancelBid3S;
            public long MboCancelAsk3S;
            public long MboExecutedBid3S;
            public long MboExecutedAsk3S;
            public long MboRefillBid3S;
            public long MboRefillAsk3S;
            public long MboMoveBid3S;
            public long MboMoveAsk3S;
            public int MboPullStackSide;
            public double MboPullStackScore;
            public int MboRefillSide;
            public double MboRefillScore;
            public int MboSpoofSide;
            public double MboSpoofScore;
            public int MboVacuumSide;
            public double MboVacuumScore;
            public int MboPassiveAbsorptionSide;
            public double MboPassiveAbsorptionScore;
            public bool MboImpactQualified;
            public int MboImpactSide;
            public double MboImpactScore;
            public double MboImpactOpposingScore;
            public int MboImpactComponents;
            public double MboImpactResponseTicks;
            public int MboIcebergSide;
            public double MboIcebergScore;
            public int MboIceLifecycleSide;
            public double MboIceLifecycleScore;
            public int MboStopChainSide;
            public double MboStopChainScore;
            public long MboStopChainVolume;
            public int MboStopChainLevels;
            public int MboStopIntoIceSide;
            public double MboStopIntoIceScore;
            public int MboStopHoldSide;
            public double MboStopHoldScore;
            public int MboBrokenIceSide;
            public double MboBrokenIceScore;
            public int MboAggressiveOrderSide;
            public double MboAggressiveOrderScore;
            public int MboAggressiveIcebergSide;
            public double MboAggressiveIcebergScore;
            public int MboTrappedIcebergSide;
            public double MboTrappedIcebergScore;
            public int MboFrontRunSide;
            public double MboFrontRunScore;
            public int MboQueueDepletionSide;
            public double MboQueueDepletionScore;
            public int MboQueueSweepSide;
            public double MboQueueSweepScore;
            public int MboHftSide;
            public double MboHftScore;
            public int MboBigTradeSide;
            public double MboBigTradeScore;
            public int MboFlipSide;
            public double MboFlipScore;

            /// <summary>
            /// MemberwiseClone makes a shallow copy. Every field declared in this part of the class
            /// is a value type (int, double, bool or long), so changing these fields on the copy
            /// never affects the original.
            /// </summary>
            public V238ResearchFeatureSnapshot Clone()
            {
                return (V238ResearchFeatureSnapshot)MemberwiseClone();
            }
        }
    }
}
