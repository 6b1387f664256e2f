/*
 * Holds one bar's decision audit as a flat, mutable record, plus two helpers that read bar context
 * for it. The record groups several kinds of data: the decision with its setup and reason, the
 * pass flag of each gate, and the trigger flags with their ages, sides and scores. It also carries
 * flow, momentum, higher-timeframe and time context, and later V222, V224 and V227 blocks for
 * retest arming, a frozen trigger/confirm copy and render-error counts. V221ResolveLocationSide
 * turns a snapshot into a side through point-in-time context, giving 0 when no edge exists, and
 * V221IsConfirmedThreeDrive tests a three-drive state string.
 */
#region Using declarations
using System;
using System.Collections.Generic;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Every field has a default, so a fresh instance reads as a WAIT decision with setup and
        /// reason NONE, no gates passed and no triggers; string fields start as tags such as "NONE"
        /// or "..._NA" rather than null.
        /// </summary>
        private sealed class V221DecisionAudit
        {
            public int BarIndex;
            public DateTime Time = DateTime.MinValue;
            public string Decision = "WAIT";
            public string Setup = "NONE";
            public string Reason = "NONE";
            public int CandidateSide;
            public double CandidateScore;
            public bool LocationPassed;
            public bool EventPassed;
            public bool StructurePassed;
            public bool MomentumPassed;
            public bool HtfPassed;
            public bool CooldownPassed;
            public string EdgeTag = "NO_EDGE";
            /// <summary>
            /// NaN until set; any comparison with NaN is false, so check double.IsNaN before using
            /// the distance.
            /// </summary>
            public double EdgeDistanceTicks = double.NaN;
            public int LocationSide;
            public int EventCount;
            public int FreshTriggerCount;
            public bool SweepTrigger;
            /// <summary>
            /// Trigger ages start at 999 rather than 0, so an age of 0 can't be mistaken for the
            /// default; the rejection, absorption, acceptance, big-trade and three-drive ages start
            /// the same way.
            /// </summary>
            public int SweepAgeBars = 999;
            public bool RejectionTrigger;
            public int RejectionAgeBars = 999;
            public bool AbsorptionTrigger;
            public int AbsorptionAgeBars = 999;
            public int AbsorptionSide;
            public double AbsorptionScore;
            public bool AcceptanceTrigger;
            public int AcceptanceAgeBars = 999;
            public int AcceptanceSide;
            public double AcceptanceScore;
            public string AcceptanceTag = "AC_NA";
            public bool BigTradeTrigger;
            public int BigTradeAgeBars = 999;
            public int BigTradeEventSide;
            public double BigTradeEventVolume;
            public string BigTradeEventSource = "NONE";
            public bool ThreeDriveConfirmed;
            public bool ThreeDriveFirstTouch;
            public bool ThreeDriveRetest;
            public int ThreeDriveAgeBars = 999;
            public int ThreeDriveSide;
            public string StructureState = "STRUCT_NA";
            public string StructureEvent = "NONE";
            public int FlowSide;
            public double FlowScore;
            public int MomentumSide;
            public double MomentumScore;
            public string MomentumTag = "MOMENTUM_NA";
            public int Htf15Side;
            public double Htf15Score;
            public string Htf15Structure = "HTF15_NA";
            public string BigTradeSource = "NONE";
            public int BigTradeSide;
            public double BigTradeVolume;
            public string TimePhase = "TIME_NA";
            public string TimeEquilibrium = "TIME_NA";
            public double TimeScore;
            public bool DomDataAvailable;
            public double CumulativeDelta;
            public double SessionCumulativeDelta;

            public int V222RenderCacheVersion;
            /// <summary>
            /// Starts far below any bar index, which in NinjaTrader is 0 or more, so it never
            /// equals a real bar; V222RetestConfirmBar uses the same start value.
            /// </summary>
            public int V222RenderPublishedBar = -1000000;
            public string V222RetestState = "IDLE";
            public bool V222RetestArmActive;
            public int V222RetestArmSide;
            public string V222RetestArmSetup = "NONE";
            /// <summary>
            /// -1 is the unset value here, as for the V224 trigger and confirm bars and the V227
            /// touch, age and expire bars.
            /// </summary>
            public int V222RetestArmAgeBars = -1;
            public double V222RetestArmEdgePrice = double.NaN;
            public bool V222RetestTouched;
            public int V222RetestConfirmBar = -1000000;

            /// <summary>
            /// The V224 fields keep a frozen copy of the trigger and confirm context; their times
            /// are strings starting at "NA", not DateTime values.
            /// </summary>
            public bool V224FrozenAvailable;
            public int V224FrozenTriggerBar = -1;
            public string V224FrozenTriggerTime = "NA";
            public int V224FrozenConfirmBar = -1;
            public string V224FrozenConfirmTime = "NA";
            public int V224FrozenSide;
            public string V224FrozenSetup = "NONE";
            public double V224FrozenScore;
            public string V224FrozenEdgeTag = "NO_EDGE";
            public double V224FrozenEdgePrice = double.NaN;
            public string V224FrozenEdgeState = "STATE_NONE";
            public int V224FrozenLocationSide;
            public int V224FrozenFlowSide;
            public double V224FrozenFlowScore;
            public int V224FrozenMomentumSide;
            public double V224FrozenMomentumScore;
            public int V224FrozenHtfSide;
            public double V224FrozenHtfScore;
            public string V224FrozenStructure = "STRUCT_NA";
            public int V224FrozenEventCount;
            public int V224FrozenFreshTriggerCount;
            public string V224FrozenTriggerReason = "NONE";
            public string V224FrozenConfirmReason = "NONE";
            public int V224RenderErrorTotal;
            public string V224RenderErrorLayer = "NONE";
            public string V224RenderErrorType = "NONE";
            public int V224ManagedEdgeVersion;
            public int V224OrderBookSnapshotVersion;

            public int V227RetestTouchBar = -1;
            public int V227RetestTouchAgeBars = -1;
            public int V227RetestTouchCount;
            public double V227RetestBestPenetrationTicks;
            public int V227RetestExpireBar = -1;
        }

        // Side the edge location points to: the edge reaction side, else the V132 setup direction (point-in-time context).
        private int V221ResolveLocationSide(BarOfSnapshot snap)
        {
            // A null snapshot skips the lookup; the context is resolved at the snapshot's own bar
            // index, not at CurrentBar.
            UnifiedMarketContext ctx = snap == null ? null : V238ResolvePointInTimeContext(snap, snap.BarIndex, true);
            // No context, an empty tag or NO_EDGE all give 0, so callers see no side whenever no
            // edge is tagged.
            if (ctx == null || string.IsNullOrEmpty(ctx.EdgeTag) || ctx.EdgeTag == "NO_EDGE")
                return 0;
            // A zero reaction side falls through to the V132 setup direction, which may itself be
            // 0.
            return ctx.EdgeReactionSide != 0 ? ctx.EdgeReactionSide : ctx.V132SetupDirection;
        }

        // Only a three-drive whose reversal is confirmed (close back through the last pullback) counts.
        private bool V221IsConfirmedThreeDrive(string state)
        {
            // Null is read as "NONE", which never matches; culture-invariant upper-casing makes
            // the match ignore case.
            return (state ?? "NONE").ToUpperInvariant().Contains("CONFIRMED");
        }
    }
}
