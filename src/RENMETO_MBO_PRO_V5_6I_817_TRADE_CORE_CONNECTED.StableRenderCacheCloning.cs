/*
 * Builds a fresh V222RenderCache at most once per primary bar, holding the day/week/month keys and
 * VWAPs plus copies of the final, naked and finalized level and VWAP lists, then swaps it into
 * v222RenderCache. Naked VWAPs are copied one by one through V222CloneRenderVwap, while the other
 * lists only have their elements added to new lists. After publishing, the same cache object can
 * be passed to V230DrawManagedEdges. V224CloneFrozenSetup copies a setup context field by field,
 * and V224StructureConflicts compares a wanted side with the side V250StructureSide reads from a
 * structure string.
 */
#region Using declarations
using System;
using System.Collections.Generic;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        private sealed partial class V224BookLevelSnapshot
        {
            public double ConfidenceScore;
        }

        // Publishes an immutable copy of the level/VWAP state once per primary bar for the render thread.
        private void V222PublishStableRenderCache()
        {
            // Later calls on the same CurrentBar return early, so intrabar updates do not rebuild
            // the cache; the first call always builds because the cache is still null.
            if (v222RenderCache != null && v222LastPublishedRenderBar == CurrentBar)
                return;
            V222RenderCache cache = new V222RenderCache();
            // The version advances on every publish, including the first one.
            v222RenderCacheVersion++;
            cache.CurrentDay = currentDay;
            cache.CurrentWeek = currentWeek;
            cache.CurrentMonth = currentMonth;
            cache.CurrentDayVwap = currentDayVwap;
            cache.CurrentWeekVwap = currentWeekVwap;
            cache.CurrentMonthVwap = currentMonthVwap;
            cache.FinalLevels.AddRange(finalLevels);
            cache.NakedLevels.AddRange(nakedLevels);
            cache.FinalizedVwaps.AddRange(finalizedVwaps);
            // Null naked VWAPs are dropped here, so this list can be shorter than nakedVwaps.
            foreach (RenderVwap v in nakedVwaps)
                if (v != null) cache.NakedVwaps.Add(V222CloneRenderVwap(v));
            // The field is assigned only after every list is filled, so it never points at a
            // partly built cache.
            v222RenderCache = cache;
            v222LastPublishedRenderBar = CurrentBar;
            // Drawing uses the cache just published and is skipped when the stable renderer option
            // is off or V227HeadlessHistoricalResearch returns true.
            if (UseStableManagedEdgeRenderer && !V227HeadlessHistoricalResearch()) V230DrawManagedEdges(cache);
        }

        /// <summary>
        /// Null in gives null out; every listed field is copied into a new instance, so later edits
        /// to the source's value fields do not reach the copy.
        /// </summary>
        private RenderVwap V222CloneRenderVwap(RenderVwap src)
        {
            if (src == null) return null;
            return new RenderVwap
            {
                Kind = src.Kind,
                StartBar = src.StartBar,
                EndBar = src.EndBar,
                Price = src.Price,
                Upper1 = src.Upper1,
                Lower1 = src.Lower1,
                Upper2 = src.Upper2,
                Lower2 = src.Lower2,
                Label = src.Label,
                IsTouched = src.IsTouched,
                TouchBar = src.TouchBar
            };
        }

        /// <summary>
        /// Returns null for null; fields not assigned below keep their defaults in the copy.
        /// </summary>
        private V224FrozenSetupContext V224CloneFrozenSetup(V224FrozenSetupContext s)
        {
            if (s == null) return null;
            V224FrozenSetupContext c = new V224FrozenSetupContext();
            c.RouterVersion = s.RouterVersion; c.TriggerBar = s.TriggerBar; c.ConfirmBar = s.ConfirmBar;
            c.TriggerTime = s.TriggerTime; c.ConfirmTime = s.ConfirmTime; c.Side = s.Side; c.Setup = s.Setup;
            c.EdgeTag = s.EdgeTag; c.EdgeTF = s.EdgeTF; c.EdgeLevel = s.EdgeLevel; c.EdgeState = s.EdgeState;
            c.EdgePrice = s.EdgePrice; c.Score = s.Score; c.EdgeScore = s.EdgeScore; c.EdgeClusterCount = s.EdgeClusterCount;
            c.EdgeDistanceTicks = s.EdgeDistanceTicks; c.LocationClass = s.LocationClass; c.FirstTouch = s.FirstTouch;
            c.LocationSide = s.LocationSide; c.FlowSide = s.FlowSide; c.FlowScore = s.FlowScore;
            c.VolumeExpansion = s.VolumeExpansion; c.RangeExpansion = s.RangeExpansion;
            c.MomentumSide = s.MomentumSide; c.MomentumScore = s.MomentumScore; c.MomentumTag = s.MomentumTag;
            c.Htf15Ready = s.Htf15Ready; c.Htf15Side = s.Htf15Side; c.Htf15Score = s.Htf15Score; c.Htf15Structure = s.Htf15Structure;
            c.EventCount = s.EventCount; c.FreshTriggerCount = s.FreshTriggerCount;
            c.StructureState = s.StructureState; c.StructureEvent = s.StructureEvent;
            c.SweepTrigger = s.SweepTrigger; c.SweepSide = s.SweepSide; c.SweepScore = s.SweepScore;
            c.RejectionTrigger = s.RejectionTrigger; c.RejectionSide = s.RejectionSide; c.RejectionScore = s.RejectionScore;
            c.AbsorptionTrigger = s.AbsorptionTrigger; c.AbsorptionSide = s.AbsorptionSide; c.AbsorptionScore = s.AbsorptionScore;
            c.AcceptanceTrigger = s.AcceptanceTrigger; c.AcceptanceSide = s.AcceptanceSide; c.AcceptanceScore = s.AcceptanceScore;
            c.BigTradeTrigger = s.BigTradeTrigger; c.BigTradeSide = s.BigTradeSide; c.BigTradeVolume = s.BigTradeVolume; c.BigTradeSource = s.BigTradeSource;
            c.ThreeDriveConfirmed = s.ThreeDriveConfirmed; c.ThreeDriveFirstTouch = s.ThreeDriveFirstTouch;
            c.ThreeDriveRetest = s.ThreeDriveRetest; c.ThreeDriveDirection = s.ThreeDriveDirection;
            c.TimePhase = s.TimePhase; c.TimeScore = s.TimeScore; c.ConfirmVotes = s.ConfirmVotes;
            c.TriggerReason = s.TriggerReason; c.ConfirmReason = s.ConfirmReason; c.EntryModel = s.EntryModel;
            c.RetestTouchCount = s.RetestTouchCount; c.RetestTouchAgeBars = s.RetestTouchAgeBars;
            c.RetestPenetrationTicks = s.RetestPenetrationTicks; c.EntryDistanceTicks = s.EntryDistanceTicks;
            // V238 is the only member copied through its own Clone, and it stays null when the
            // source has none.
            c.V238 = s.V238 == null ? null : s.V238.Clone();
            return c;
        }

        // True when the structure state points against the wanted side (same markers as V250StructureSide).
        private bool V224StructureConflicts(int side, string structureState)
        {
            // A zero side never conflicts.
            if (side == 0) return false;
            int structureSide = V250StructureSide(structureState, string.Empty);
            // A neutral structure side of 0 also never conflicts; for example, wanted side 1
            // against structure side -1 gives true.
            return structureSide != 0 && structureSide != side;
        }
    }
}
