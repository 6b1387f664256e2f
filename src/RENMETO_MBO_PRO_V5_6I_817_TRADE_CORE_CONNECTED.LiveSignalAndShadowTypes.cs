/*
 * Declares the plain data holders that the indicator's live-signal, causal-shadow, truth,
 * entry-plan, stop-chain and L2-mirror code fills in, plus a one-line accessor for frozen bar
 * snapshots. The classes have no behavior of their own; callers create, change and read their
 * public fields directly. Fields initialised to -1 or NaN mark values that are not yet known, so
 * readers must test for those sentinels before using a bar index or a price.
 */
#region Using declarations
using System;
using System.Collections.Generic;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V301 live signal / causal shadow types
        /// <summary>
        /// Forwards to V292M2SGetFrozenSnapshot, so V301 code reads the same snapshot that method
        /// returns for the given bar index.
        /// </summary>
        private BarOfSnapshot V301GetSnapshot(int barIndex) { return V292M2SGetFrozenSnapshot(barIndex); }

        private sealed class V301LiveSignalRecord
        {
            public int SignalId;
            public int BarIndex;
            public int CandidateBar;
            public int EntryBar;
            /// <summary>
            /// -1 until an exit is recorded, so a record that is still open is never confused with
            /// an exit at bar 0.
            /// </summary>
            public int ExitBar = -1;
            public int HeldBars;
            public int HorizonBars;
            public double CostTicks;
            public int Side;
            public string Setup;
            public string EntryModel;
            public string RouteTier;
            public string RouteCode;
            public int RoutePriority;
            public string RouteKey;
            public int CanonicalCandidateId;
            public string CanonicalCandidateKey;
            public string CanonicalExecutionId;
            public bool ModelTriggered;
            /// <summary>
            /// Stays -1, with ModelEntryPrice at 0, until the entry model triggers; check
            /// ModelTriggered before trusting either field.
            /// </summary>
            public int ModelEntryBar = -1;
            public double ModelEntryPrice;
            public bool EntryBarParity;
            public bool EntryPriceParity;
            public string EntryParityStatus;
            public bool V263EntryPathReady;
            public string V263EntryPathTag;
            public double V263EntryClearPathTicks;
            public int V263EntryObstacleCount;
            public double V263EntryObstacleStrength;
            public double V263EntryCorridorTicks;
            public string V263EntryCorridorState;
            public V224FrozenSetupContext Frozen;
            public string Reason;
            public string ExitStatus;
            public double EntryPrice;
            public int StopTicks;
            public int TargetTicks;
            public double Score;
            public double GrossR;
            public double NetR;
            public double MaxFavorableTicks;
            public double MaxAdverseTicks;
            public bool Resolved;
        }

        private sealed class V301CausalShadowResult
        {
            public string Model;
            public int SignalBar;
            public DateTime SignalTime;
            public int Side;
            public bool Triggered;
            public string TriggerReason;
            /// <summary>
            /// EntryBar and ExitBar start at -1, so a shadow result that is untriggered or still
            /// open can be told apart from one at bar 0.
            /// </summary>
            public int EntryBar = -1;
            public DateTime EntryTime;
            public double EntryPrice;
            public int ExitBar = -1;
            public string Outcome;
            public double MfeTicks;
            public double MaeTicks;
            public double StressR;
            public double RealisticR;
            public bool Ambiguous;
            public string Integrity;
        }

        private sealed class V301CausalShadowStat
        {
            public string Key;
            public string Model;
            public string Session;
            public string Regime;
            public string EdgeFamily;
            public string MicroCauseStack;
            public int N;
            public int TP;
            public int SL;
            public int TIME;
            public int Ambiguous;
            public double SumStressR;
            public double SumRealisticR;
            public double SumMfe;
            public double SumMae;
            /// <summary>
            /// Ordinal, case-sensitive set of day keys; its count gives the number of distinct days
            /// behind N, and day strings that differ only in case count twice.
            /// </summary>
            public readonly HashSet<string> Days = new HashSet<string>(StringComparer.Ordinal);
        }

        private sealed class V301OutcomeStats
        {
        }

        private sealed partial class V301EntryGapShadowResult
        {
            public int EntryBar = -1;
            public DateTime EntryTime;
            public double EntryPrice;
            public int ExitBar = -1;
            public string Outcome;
            public string TriggerReason;
            public string Integrity;
        }
        #endregion

        #region V304 truth / entry plan types
        private sealed class V304TruthResult
        {
            public string Outcome;
            /// <summary>
            /// The -1 sentinels mean no outcome bar yet and, for the two timings, that TP or SL was
            /// never reached.
            /// </summary>
            public int OutcomeBar = -1;
            public int TimeToTP = -1;
            public int TimeToSL = -1;
            public double StressR;
            /// <summary>
            /// NaN rather than 0 marks a horizon that was never measured, so a real zero excursion
            /// stays distinct; any average over these fields must skip NaN, or the whole result
            /// becomes NaN.
            /// </summary>
            public double Mfe5 = double.NaN, Mfe10 = double.NaN, Mfe20 = double.NaN, Mfe30 = double.NaN, Mfe60 = double.NaN, Mfe120 = double.NaN;
            public double Mae5 = double.NaN, Mae10 = double.NaN, Mae20 = double.NaN, Mae30 = double.NaN, Mae60 = double.NaN, Mae120 = double.NaN;
        }

        private sealed class V304EntryPlan
        {
            public bool Triggered;
            public int EntryBar = -1;
            /// <summary>
            /// EntryPrice stays NaN and EntryBar -1 until the plan triggers, so an untriggered plan
            /// can never be read as an entry at price 0.
            /// </summary>
            public double EntryPrice = double.NaN;
            public string ExecutionTag;
        }

        private sealed class V304CausalFilterImpactStat
        {
            public string Key;
            public string Model;
            public string FilterClass;
            public string Session;
            public string Regime;
            public string EdgeFamily;
            public int N;
            /// <summary>
            /// The same ordinal day set as in the shadow stats, counting distinct days per
            /// filter-impact key.
            /// </summary>
            public readonly HashSet<string> Days = new HashSet<string>(StringComparer.Ordinal);
        }
        #endregion

        #region V308 / V313J types
        private sealed class V308StopChainState
        {
            public int Side;
            public double StartPrice;
            public double EndPrice;
            public double LowPrice;
            public double HighPrice;
            public DateTime FirstUtc;
            public DateTime LastUtc;
            public int FirstBar;
            public int LastBar;
            public double LevelsTouched;
            /// <summary>
            /// A long, so summing the volume of many prints over a stop chain stays clear of int
            /// range limits.
            /// </summary>
            public long TotalVolume;
            public double VwapNumerator;
            public double Score;
            public string State;
            public bool Confirmed;
            /// <summary>
            /// Independent flags, so more than one pulse kind can be set on the same chain state.
            /// </summary>
            public bool StopChainPulsed;
            public bool StopHoldPulsed;
            public bool StopIntoIcePulsed;
        }

        private sealed class V313JHafResult
        {
            public string Code;
            public int Side;
            public double Score;
            public double ReclaimScore;
            public double PriorPushTicks;
            public double AnchorPrice;
            public bool NearEdge;
            public bool EventSupport;
            public bool MboSupport;
            public bool Watch;
            public bool Confirmed;
            public string SupportSignature;
            public string Reason;
        }
        #endregion

        #region V356G L2 mirror entry
        private sealed class V356GL2MirrorEntry
        {
            public long Volume;
            /// <summary>
            /// Kept as a raw long tick count rather than a DateTime, alongside a long volume.
            /// </summary>
            public long TicksUtc;
        }
        #endregion
    }
}
