/*
 * Builds a causal, per-side feature frame for one bar and the compact string keys that describe
 * it, and defines the CSV column layouts for the move-first research files. V258GetFrame starts
 * from the bar snapshot and merges in the feature snapshot, the point-in-time context, the
 * structure snapshot and the auction, causal and memory contexts. It encodes events and micro
 * causes as aligned (A) or opposite (O) to the requested side through V258EventDNA and
 * V258MicroCauseStack. These two are then joined with the structure event into PatternDNA.
 * V258FinalizeMoveFirst flushes pending episodes first, then writes the pattern summary rows, and
 * finally calls the objective summary writer.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // Key component: upper-case, no separators ('|', ',', blanks); empty -> NA.
        private string V258Safe(string value)
        {
            // Null, empty or all-blank input returns "NA", so a key component never comes out
            // empty. For example, " es|rth " becomes "ES_RTH".
            if (string.IsNullOrWhiteSpace(value)) return "NA";
            // Trimming happens before replacement, so outer blanks are dropped rather than turned
            // into underscores. Inner characters are swapped one for one, so the trimmed length is
            // kept. The ';' character is also replaced, even though the method comment does not
            // list it.
            char[] chars = value.Trim().ToUpperInvariant().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (chars[i] == '|' || chars[i] == ',' || chars[i] == ';' || char.IsWhiteSpace(chars[i])) chars[i] = '_';
            return new string(chars);
        }

        // Pattern fingerprint: keeps the '|' structure, strips CSV breakers; empty -> NONE.
        private string V258PatternSafe(string value)
        {
            // Empty input gives "NONE" here, not the "NA" that V258Safe returns.
            if (string.IsNullOrWhiteSpace(value)) return "NONE";
            char[] chars = value.Trim().ToUpperInvariant().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (chars[i] == ',' || chars[i] == '"' || chars[i] == '\r' || chars[i] == '\n' || chars[i] == ' ') chars[i] = '_';
            return new string(chars);
        }

        /// <summary>
        /// The bands are tested in ascending order. Apart from the literal 0.8, the cut points are
        /// read from the V250RobustVe12, V250RobustVe15 and V250RobustVe20 fields, so the buckets
        /// only partition correctly if those values rise in that order.
        /// </summary>
        private string V258ExpansionBucket(double volumeExpansion)
        {
            // NaN and both infinities map to "NA" before any comparison is made, because NaN would
            // fail every '<' test and fall through to "GE20".
            if (double.IsNaN(volumeExpansion) || double.IsInfinity(volumeExpansion)) return "NA";
            if (volumeExpansion < 0.8) return "LT08";
            if (volumeExpansion < V250RobustVe12) return "08_12";
            if (volumeExpansion < V250RobustVe15) return "12_15";
            if (volumeExpansion < V250RobustVe20) return "15_20";
            return "GE20";
        }

        // Eligible events of a bar relative to a side: code + A (aligned) / O (opposite), in registry order.
        private string V258EventDNA(V238ResearchFeatureSnapshot f, int side)
        {
            // A missing snapshot is reported as the explicit token "EV_NONE" so DNA strings always
            // have a value.
            if (f == null) return "EV_NONE";
            List<string> parts = new List<string>();
            // The loop walks V238EventCodes in its own order, which keeps the tokens for equal
            // event sets in the same sequence across bars.
            foreach (string code in V238EventCodes)
            {
                int s; double score, raw; string quality; bool proxy;
                // An event is kept only when its data is found and V239EventEligible accepts it
                // with the constant argument 1. Score, raw value, quality and proxy flag are read
                // but not used here.
                if (!V239TryGetEventData(code, f, out s, out score, out raw, out quality, out proxy) || !V239EventEligible(code, f, 1)) continue;
                // With side 0, the suffix records the event's own direction: B when s is positive,
                // otherwise S, which includes s of 0. With any other side, the suffix is A when s
                // equals side and O otherwise. For example, event X with s = -1 for side 1 becomes
                // "XO".
                parts.Add(code + (side == 0 ? (s > 0 ? "B" : "S") : (s == side ? "A" : "O")));
            }
            return parts.Count == 0 ? "EV_NONE" : string.Join("+", parts);
        }

        // Dominant-event sequence of the five bars up to the anchor (aligned/opposite to side), repeats collapsed.
        private string V258BuildSequence(int anchorBar, int side)
        {
            // The window holds five bars, from anchorBar-4 through anchorBar, oldest first. Bars
            // before zero or bars without a stored snapshot are simply skipped.
            List<string> seq = new List<string>();
            for (int b = anchorBar - 4; b <= anchorBar; b++)
            {
                V238ResearchFeatureSnapshot f;
                // A bar adds no step when it is missing, when its dominant event has side 0, or
                // when its code is "NONE". Gaps therefore do not break a run.
                if (!v238FeatureByBar.TryGetValue(b, out f) || f == null || f.DominantEventSide == 0 || f.DominantEventCode == "NONE") continue;
                string step = f.DominantEventCode + (f.DominantEventSide == side ? "A" : "O");
                // Only consecutive duplicates are collapsed. For example, steps XA, XA, YO, XA
                // give "XA>YO>XA" rather than a set.
                if (seq.Count == 0 || seq[seq.Count - 1] != step) seq.Add(step);
            }
            return seq.Count == 0 ? "SEQ_NONE" : string.Join(">", seq);
        }

        // Footprint/tape/auction micro causes of a bar relative to a side.
        private string V258MicroCauseStack(V238ResearchFeatureSnapshot f, int side)
        {
            if (f == null) return "MICRO_NONE";
            List<string> parts = new List<string>();
            // The delegate captures parts and side. A zero side adds nothing, and a nonzero side
            // adds code+"A" when it matches side, otherwise code+"O".
            Action<string, int> add = delegate(string code, int s) { if (s != 0) parts.Add(code + (s == side ? "A" : "O")); };
            // The calls run in a fixed order (FPQ, FPX, FPS, TSEQ, THAND, IBTPO), so equal cause
            // sets give identical strings. For example, FpQuality side 1 and TapeHandoff side -1
            // with side 1 give "FPQA+THANDO".
            add("FPQ", f.V294FpQualitySide);
            add("FPX", f.V294ExtremeFailureSide);
            add("FPS", f.V294StackedImbalanceSide);
            add("TSEQ", f.V294TapeSequenceSide);
            add("THAND", f.V294TapeHandoffSide);
            add("IBTPO", f.V294AuctionSide);
            return parts.Count == 0 ? "MICRO_NONE" : string.Join("+", parts);
        }

        // Causal feature frame of a bar for one side: the bar's frozen context, feature snapshot, structure lab and auction contexts.
        private V258FeatureFrame V258GetFrame(int barIndex, int side)
        {
            BarOfSnapshot snap = V301GetSnapshot(barIndex);
            // The method returns null when the bar has no snapshot or TickSize is not positive, so
            // callers must handle a null frame.
            if (snap == null || TickSize <= 0.0) return null;
            // The feature snapshot may come back null. Every use of f below is guarded, and those
            // frame fields keep their initial values when it is null.
            V238ResearchFeatureSnapshot f = V238GetOrCaptureFeatureSnapshot(barIndex, side);
            UnifiedMarketContext c = V238ResolvePointInTimeContext(snap, barIndex, true);
            V251FrozenBarContext frozen = snap.FrozenResearchContext;
            V258FeatureFrame x = new V258FeatureFrame();
            x.BarIndex = barIndex;
            x.Time = snap.Time;
            x.Session = AKV214TimePhase(snap.Time);
            // The regime comes from the bar's frozen context when that exists. Otherwise it falls
            // back to the current auctionRegimeState field, and to "REG_NA" if either source is
            // null.
            x.Regime = frozen != null ? (frozen.AuctionRegime ?? "REG_NA") : (auctionRegimeState ?? "REG_NA");
            x.Feature = f;
            // Without a resolved context, all edge, HTF, momentum, flow, expansion and structure
            // fields keep the values V258FeatureFrame starts with.
            if (c != null)
            {
                x.EdgeTag = c.EdgeTag ?? "NO_EDGE";
                x.EdgeFamily = V239NormalizeEdgeFamily(x.EdgeTag);
                // The precedence order is as follows. "NO_EDGE" gives STATE_NA. Otherwise a
                // non-empty V89StateTag wins. Then a naked edge gives STATE_NAKED_UNTESTED, a
                // first touch gives FRESH, and anything else is TESTED.
                x.EdgeState = x.EdgeTag == "NO_EDGE" ? "STATE_NA" : (!string.IsNullOrEmpty(c.V89StateTag) ? c.V89StateTag : (c.EdgeIsNaked ? "STATE_NAKED_UNTESTED" : (c.V88FirstTouch ? "FRESH" : "TESTED")));
                x.EdgePrice = c.EdgePrice;
                x.EdgeDistanceTicks = c.EdgeDistanceTicks;
                x.EdgeDistanceBucket = V239ResolveDistanceBucket(c.EdgeDistanceTicks);
                x.EdgeCluster = c.EdgeClusterCount;
                x.FirstTouch = c.V88FirstTouch;
                x.HtfSide = c.V221Htf15Side; x.HtfScore = c.V221Htf15Score;
                x.MomentumSide = c.V221MomentumSide; x.MomentumScore = c.V221MomentumScore;
                x.LocationClass = string.IsNullOrEmpty(c.V132LocationClass) ? "NO_EDGE" : c.V132LocationClass;
                x.FlowSide = c.V132FlowSide; x.FlowScore = c.V132FlowScore;
                x.VolumeExpansion = c.V221VolumeExpansion; x.RangeExpansion = c.V221RangeExpansion;
                // V1XStructureState is preferred, then V114StructureState, then the literal
                // "STRUCT_NA".
                x.StructureState = string.IsNullOrEmpty(c.V1XStructureState) ? (c.V114StructureState ?? "STRUCT_NA") : c.V1XStructureState;
            }
            x.BarDelta = snap.Delta;
            x.CumDelta = snap.CumulativeDelta;
            x.SessionCumDelta = snap.SessionCumulativeDelta;
            x.Volume = snap.Buy + snap.Sell;
            BarOfSnapshot back5 = V301GetSnapshot(barIndex - 5);
            // This is the change in session cumulative delta over five bars, expressed per bar.
            // For example, 1200 now and 950 five bars back give 50.0. A missing bar five back
            // gives 0.0.
            x.Cvd5Slope = back5 == null ? 0.0 : (snap.SessionCumulativeDelta - back5.SessionCumulativeDelta) / 5.0;
            double hi = snap.High, lo = snap.Low, rangeSum = 0.0;
            int rangeN = 0;
            // The loop walks back over at most 14 bars, starting at the current one, and stops at
            // the first missing snapshot. High and low are widened only within the newest five
            // bars, while the range sum covers every bar visited.
            for (int b = barIndex; b > barIndex - 14; b--)
            {
                BarOfSnapshot s = b == barIndex ? snap : V301GetSnapshot(b);
                if (s == null) break;
                if (barIndex - b < 5) { hi = Math.Max(hi, s.High); lo = Math.Min(lo, s.Low); }
                rangeSum += s.High - s.Low;
                rangeN++;
            }
            // This divides the five-bar high-low span by the average bar range. For example, a
            // span of 8.0 over an average range of 2.0 gives 4.0. A zero total range yields 0.0
            // instead of dividing by zero.
            x.Compression5Atr = rangeN == 0 || rangeSum <= 0.0 ? 0.0 : (hi - lo) / (rangeSum / rangeN);
            // The delta size is measured in units of DeltaMinVolume, floored at 1 so a zero or
            // negative setting cannot divide by zero or flip the sign.
            double deltaUnits = Math.Abs(snap.Delta) / Math.Max(1.0, (double)DeltaMinVolume);
            int dSign = Math.Sign(snap.Delta);
            // For example, with DeltaMinVolume 200, delta -300 and side 1, the ratio is 1.5 and
            // the sign is opposite, giving "DO2". Under 0.5 units, or zero delta, the bucket is
            // "D0". At 2 units or more, the last digit is "3".
            x.DeltaBucket = deltaUnits < 0.5 || dSign == 0 ? "D0" : "D" + (dSign == side ? "A" : "O") + (deltaUnits < 1.0 ? "1" : deltaUnits < 2.0 ? "2" : "3");
            if (f != null)
            {
                x.TrueEvents = V238CountAlignedTrueEvents(f, side);
                x.ProxyEvents = V238CountAlignedProxyEvents(f, side);
                x.EventDNA = V258EventDNA(f, side);
                x.EventStack = f.EventStack ?? "NONE";
                x.SourceQuality = V238ResolveAlignedSourceQuality(f, side);
                x.V294FpQualitySide = f.V294FpQualitySide; x.V294FpQualityScore = f.V294FpQualityScore; x.V294FpQualityTag = f.V294FpQualityTag;
                x.V294ExtremeFailureSide = f.V294ExtremeFailureSide; x.V294ExtremeFailureScore = f.V294ExtremeFailureScore; x.V294ExtremeFailureTag = f.V294ExtremeFailureTag;
                x.V294StackedImbalanceSide = f.V294StackedImbalanceSide; x.V294StackedImbalanceLevels = f.V294StackedImbalanceLevels;
                x.V294StackedImbalanceScore = f.V294StackedImbalanceScore; x.V294StackedImbalanceTag = f.V294StackedImbalanceTag;
                x.V294TapeSequenceSide = f.V294TapeSequenceSide; x.V294TapeSequenceScore = f.V294TapeSequenceScore; x.V294TapeSequenceTag = f.V294TapeSequenceTag;
                x.V294TapeQuality = f.V294TapeQuality; x.V294TapeHandoffSide = f.V294TapeHandoffSide;
                x.V294AuctionSide = f.V294AuctionSide; x.V294AuctionScore = f.V294AuctionScore; x.V294AuctionTag = f.V294AuctionTag;
                x.V294AuctionDayType = f.V294AuctionDayType; x.V294AuctionQuality = f.V294AuctionQuality; x.V294InitialBalanceReady = f.V294InitialBalanceReady;
                x.V295MicroCauseStack = V258MicroCauseStack(f, side);
                // Depth counts only when V238QualityAtLeast accepts DomFlowQuality at level 3.
                bool depth = V238QualityAtLeast(f.DomFlowQuality, 3);
                // The data tier and the confidence score below use the same conditions. Exact
                // footprint with depth gives 0.9, footprint alone 0.7, a tick series 0.6, and bar
                // data only 0.3.
                x.V260DataQualityTag = f.FootprintExact ? (depth ? "DATA_Q3_FOOTPRINT_DEPTH" : "DATA_Q2_FOOTPRINT") : (hasTickSeries ? "DATA_Q2_TICK" : "DATA_Q1_BAR");
                x.V260DataConfidenceScore = f.FootprintExact ? (depth ? 0.9 : 0.7) : (hasTickSeries ? 0.6 : 0.3);
            }

            V257Snapshot z;
            // The structure-lab snapshot is looked up by bar index. If it is absent or null, every
            // structure, pool, FVG, OB, MIDAS, VWAP and channel field keeps its initial value.
            if (v257SnapshotByBar.TryGetValue(barIndex, out z) && z != null)
            {
                x.StructureZone = z;
                x.DisplacementSide = z.DisplacementSide; x.V257StructureEvent = z.StructureEvent; x.LiquiditySweepSide = z.LiquiditySweepSide;
                x.PoolType = z.NearestPoolType; x.PoolState = z.NearestPoolState; x.PoolDistanceTicks = z.NearestPoolDistanceTicks;
                x.FvgSide = z.NearestFvgSide; x.FvgState = z.NearestFvgState; x.FvgDistanceTicks = z.NearestFvgDistanceTicks; x.FvgOverlap = z.NearestFvgOverlap;
                x.ObSide = z.NearestObSide; x.ObState = z.NearestObState; x.ObDistanceTicks = z.NearestObDistanceTicks; x.ObOverlap = z.NearestObOverlap;
                x.MidasSide = z.NearestMidasSide; x.MidasSource = z.NearestMidasSource; x.MidasState = z.NearestMidasState;
                x.MidasDistanceTicks = z.NearestMidasDistanceTicks; x.MidasCluster = z.MidasClusterCount;
                x.VwapDayType = z.VwapDayType; x.ChannelState = z.ChannelState; x.ChannelPosition = z.ChannelPosition;
                x.VwapSlope = z.VwapSlopeTicksPerBar; x.SetupTags = z.SetupTags;
            }

            // The auction context is read from the bar snapshot, so it belongs to that bar and not
            // to the current state.
            V259AuctionSnapshot ac = snap.V259AuctionContext;
            if (ac != null)
            {
                x.V259MacroBiasSide = ac.MacroBiasSide; x.V259MacroBiasScore = ac.MacroBiasScore; x.V259DayMode = ac.DayMode;
                x.V259WeekBandZone = ac.WeekBandZone; x.V259WeeklyHalfRotation = ac.WeeklyHalfDeviationRotation; x.V259LongTermStack = ac.LongTermStack;
                x.V259RthOpenInsidePriorValue = ac.RthOpenInsidePriorValue; x.V259RotationFailureState = ac.RotationFailureState;
                x.V259RotationScore = ac.RotationScore; x.V259PreferredSetupTag = ac.PreferredSetupTag; x.V259PreferredSide = ac.PreferredSide;
                x.V259AtRotationLow = ac.AtRotationLow; x.V259AtRotationHigh = ac.AtRotationHigh; x.V259RotationFailureSide = ac.RotationFailureSide;
                x.V259LongCompatibility = ac.LongCompatibility; x.V259ShortCompatibility = ac.ShortCompatibility; x.V259ContextConfidence = ac.ContextConfidence;
                x.V260AuctionPhase = ac.AuctionPhase; x.V260MacroCoverageTier = ac.MacroCoverageTier;
                x.V260RotationLocationState = ac.RotationLocationState; x.V260HorizonConflict = ac.HorizonConflict;
            }
            V260CausalSnapshot cc = snap.V260CausalContext;
            if (cc != null)
            {
                x.V260SequenceTag = cc.SequenceTag; x.V260SequenceSide = cc.SequenceSide;
                x.V260LastResponseSide = cc.LastResponseEventSide; x.V260LastResponseState = cc.LastResponseState;
                // The persistence bucket is derived from the whole causal snapshot by
                // V260PersistenceBucket.
                x.V260PersistenceBucket = V260PersistenceBucket(cc);
                // Volume surprise z at or above 2.0 is HIGH, at or below -1.0 is LOW, and anything
                // between is EXPECTED. For example, 2.0 gives HIGH and -0.5 gives EXPECTED.
                x.V260SurpriseState = cc.VolumeSurpriseZ >= 2.0 ? "VOLUME_SURPRISE_HIGH" : cc.VolumeSurpriseZ <= -1.0 ? "VOLUME_SURPRISE_LOW" : "VOLUME_EXPECTED";
                x.V260TrappedInventoryTag = cc.TrappedInventoryTag;
            }
            V261AuctionMemorySnapshot am = snap.V261AuctionMemoryContext;
            if (am != null)
            {
                // Only the shape of the active session profile is kept, with "SESSION_PROFILE_NA"
                // used when there is no profile.
                x.V261ActiveSessionProfile = am.ActiveSessionProfile == null ? "SESSION_PROFILE_NA" : am.ActiveSessionProfile.Shape;
                x.V261RollingProfileStack = am.RollingProfileStack; x.V261CompositeBalanceTag = am.CompositeBalanceTag;
                x.V261DominantClusterTag = am.DominantClusterTag; x.V261LongPathTag = am.LongPathTag; x.V261ShortPathTag = am.ShortPathTag;
                x.V261AcceptanceTag = am.AcceptanceState; x.V261MacroProfileTag = am.MacroProfileTag;
                x.V261StructuralBiasSide = am.StructuralBiasSide; x.V261StructuralBiasScore = am.StructuralBiasScore;
                // The cluster strength, percentile and authority are copied only when a dominant
                // cluster exists. Otherwise they keep their initial values.
                if (am.DominantCluster != null)
                {
                    x.V262ClusterRawStrength = am.DominantCluster.RawStrength;
                    x.V262ClusterPercentile = am.DominantCluster.Percentile;
                    x.V262ClusterAuthority = am.DominantCluster.Authority;
                }
                x.V262LongCorridorTicks = am.LongLowVolumeCorridorTicks; x.V262ShortCorridorTicks = am.ShortLowVolumeCorridorTicks;
                x.V262RotationLifecycleState = am.RotationLifecycleState;
            }
            // PatternDNA joins the event DNA, the micro-cause stack and the structure event with
            // '#'. Each part is whatever the sections above set, or its initial value when its
            // source was missing.
            x.PatternDNA = x.EventDNA + "#" + x.V295MicroCauseStack + "#" + x.V257StructureEvent;
            return x;
        }

        /// <summary>
        /// This lists the column names for move-episode rows. The values written for each episode
        /// row must follow this order.
        /// </summary>
        private List<string> V258MoveEpisodeHeader()
        {
            return new List<string>
            {
                "SchemaVersion", "RunId", "MoveId", "MoveKey", "SourceTime", "TradingDay", "SourceBar", "OriginTime", "OriginBar", "LaunchTime", "LaunchBar", "EndBar",
                "Side", "MoveType", "MoveObjectiveClass", "Hit20", "Hit30", "Clean30", "Hit60", "Hit120", "DirtyTwoSided", "SourcePrice", "OriginPrice", "LaunchPrice",
                "ExtremePrice", "Mfe5", "Mae5", "Mfe10", "Mae10", "Mfe20", "Mae20", "MFE", "MAE", "BarsTo20", "BarsTo30", "BarsTo60", "BarsTo120", "AdverseBefore20",
                "AdverseBefore30", "AdverseBefore60", "AdverseBefore120", "DirectionalNetTicks", "TotalPathTicks", "PathEfficiency", "MfeMaeRatio",
                "MoveVelocityTicksPerBar", "MoveAcceleration", "PullbackCount", "MaxPullbackTicks", "PathSmoothness", "NetAtExtremeTicks", "PathToExtremeTicks",
                "EfficiencyToExtreme", "PostExtremeGivebackTicks", "MaxPullbackBeforeExtremeTicks", "BarsToExtreme", "MoveQualificationTag", "QualityScore",
                "TradableEntryModel", "TradableEntryBar", "TradableEntryPrice", "Session", "Regime", "EdgeFamily", "MatchKey", "PatternDNA", "LeakagePolicy"
            };
        }

        /// <summary>
        /// This lists the precondition columns, describing one feature bar at an anchor role and
        /// offset of a move. It carries separate long and short path and corridor columns.
        /// </summary>
        private List<string> V258PreconditionHeader()
        {
            return new List<string>
            {
                "SchemaVersion", "RunId", "MoveId", "MoveKey", "RecordType", "Side", "MoveType", "MoveObjectiveClass", "Hit20", "Hit30", "Clean30", "Hit60", "Hit120",
                "DirtyTwoSided", "AnchorRole", "AnchorBar", "OffsetBars", "FeatureBar", "Time", "TradingDay", "Session", "Regime", "EdgeTag", "EdgeFamily",
                "EdgeState", "EdgePrice", "EdgeDistanceTicks", "EdgeDistanceBucket", "EdgeCluster", "FirstTouch", "LocationClass", "HtfSide", "HtfScore",
                "MomentumSide", "MomentumScore", "FlowSide", "FlowScore", "StructureState", "BarDelta", "DeltaBucket", "CumDelta", "SessionCumDelta", "Cvd5Slope",
                "Volume", "VolumeExpansion", "RangeExpansion", "Compression5Atr", "EventDNA", "EventStack", "SourceQuality", "TrueEvents", "ProxyEvents",
                "V294FpQualitySide", "V294FpQualityScore", "V294FpQualityTag", "V294ExtremeFailureSide", "V294ExtremeFailureScore", "V294ExtremeFailureTag",
                "V294StackedImbalanceSide", "V294StackedImbalanceLevels", "V294StackedImbalanceScore", "V294StackedImbalanceTag", "V294TapeSequenceSide",
                "V294TapeSequenceScore", "V294TapeSequenceTag", "V294TapeHandoffSide", "V294TapeQuality", "V294AuctionSide", "V294AuctionScore", "V294AuctionTag",
                "V294InitialBalanceReady", "V294AuctionDayType", "V294AuctionQuality", "V295MicroCauseStack", "FeatureAbsorptionSide", "FeatureAbsorptionScore",
                "FeatureSweepSide", "FeatureSweepScore", "FeatureRejectionSide", "FeatureRejectionScore", "FeatureAggressionFailureSide",
                "FeatureAggressionFailureScore", "FeatureBigTradeSide", "FeatureBigTradeVolume", "FeatureDeltaLadderSide", "FeatureDeltaLadderScore",
                "FeatureDiagonalSide", "FeatureDiagonalScore", "FeatureCvdDivergenceSide", "FeatureCvdDivergenceScore", "FeatureTrapSide", "FeatureTrapScore",
                "V257StructureEvent", "DisplacementSide", "LiquiditySweepSide", "PoolType", "PoolState", "PoolDistanceTicks", "FvgState", "FvgSide",
                "FvgDistanceTicks", "FvgOverlap", "ObState", "ObSide", "ObDistanceTicks", "ObOverlap", "MidasSource", "MidasState", "MidasSide", "MidasDistanceTicks",
                "MidasCluster", "VwapDayType", "VwapSlope", "V259DayMode", "V259WeekBandZone", "V259LongTermStack", "V259MacroBiasSide", "V259MacroBiasScore",
                "V259WeeklyHalfRotation", "V259RthOpenInsidePriorValue", "V259RotationScore", "V259PreferredSide", "V259AtRotationLow", "V259AtRotationHigh",
                "V259RotationFailureSide", "V259RotationFailureState", "V259PreferredSetupTag", "V259LongCompatibility", "V259ShortCompatibility",
                "V259ContextConfidence", "V261ActiveSessionProfile", "V261RollingProfileStack", "V261CompositeBalanceTag", "V261DominantClusterTag", "V261LongPathTag",
                "V261ShortPathTag", "V261AcceptanceTag", "V261StructuralBiasSide", "V261StructuralBiasScore", "V261MacroProfileTag", "V262ClusterRawStrength",
                "V262ClusterPercentile", "V262ClusterAuthority", "V262LongCorridorTicks", "V262ShortCorridorTicks", "V262RotationLifecycleState", "ChannelState",
                "ChannelPosition", "SetupTags", "PatternDNA"
            };
        }

        /// <summary>
        /// Control rows use a single V261DirectionalPathTag and V262DirectionalCorridorTicks column
        /// in place of the long and short pairs. They also add Mfe30 and Mae30, which the episode
        /// header does not have.
        /// </summary>
        private List<string> V258ControlHeader()
        {
            return new List<string>
            {
                "SchemaVersion", "RunId", "ControlKey", "Time", "TradingDay", "SourceBar", "Side", "ControlType", "MoveObjectiveClass", "Hit20", "Hit30", "Clean30",
                "Hit60", "Hit120", "DirtyTwoSided", "Session", "Regime", "EdgeTag", "EdgeFamily", "EdgeState", "EdgeDistanceBucket", "FirstTouch", "LocationClass",
                "HtfSide", "MomentumSide", "FlowSide", "StructureState", "EventDNA", "SourceQuality", "V294FpQualityTag", "V294ExtremeFailureTag",
                "V294StackedImbalanceTag", "V294TapeSequenceTag", "V294TapeHandoffSide", "V294TapeQuality", "V294AuctionTag", "V294AuctionDayType",
                "V294AuctionQuality", "V295MicroCauseStack", "V257StructureEvent", "FvgState", "ObState", "MidasState", "VwapDayType", "V259DayMode",
                "V259WeekBandZone", "V259LongTermStack", "V259MacroBiasSide", "V259MacroBiasScore", "V259RthOpenInsidePriorValue", "V259RotationScore",
                "V259PreferredSide", "V259AtRotationLow", "V259AtRotationHigh", "V259RotationFailureState", "V259PreferredSetupTag", "V261ActiveSessionProfile",
                "V261RollingProfileStack", "V261CompositeBalanceTag", "V261DominantClusterTag", "V261DirectionalPathTag", "V261AcceptanceTag",
                "V261StructuralBiasSide", "V261StructuralBiasScore", "V261MacroProfileTag", "V262ClusterRawStrength", "V262ClusterPercentile", "V262ClusterAuthority",
                "V262DirectionalCorridorTicks", "V262RotationLifecycleState", "Mfe5", "Mae5", "Mfe10", "Mae10", "Mfe20", "Mae20", "Mfe30", "Mae30", "PathEfficiency",
                "QualityScore", "MatchKey", "PatternDNA", "SamplingPolicy"
            };
        }

        /// <summary>
        /// This lists 29 columns, matching one for one the 29 values built for each row in
        /// V258FinalizeMoveFirst.
        /// </summary>
        private List<string> V258PatternSummaryHeader()
        {
            return new List<string>
            {
                "SchemaVersion", "RunId", "PatternKey", "DimensionSet", "Fingerprint", "N", "MoveN", "ControlN", "MoveRatePct",
                "FastN", "CleanN", "MajorN", "DirtyN", "AmbiguousN", "AvgMFE", "AvgMAE", "AvgQuality", "MoveAvgMFE", "MoveAvgMAE", "MoveAvgQuality",
                "ControlAvgMFE", "ControlAvgMAE", "FirstHalfN", "FirstHalfMoveRatePct", "SecondHalfN", "SecondHalfMoveRatePct", "Months", "MonthsWithMoves", "Policy"
            };
        }

        // End of run: commits every pending move episode, then writes the pattern summary and the objective summary.
        private void V258FinalizeMoveFirst()
        {
            // The forced flush up to v225LastResearchBar runs before any summary is written.
            V258FlushMatureEpisodes(v225LastResearchBar, true);
            if (v258PatternSummaryWriter != null)
            {
                // Only non-null stats with N of at least 5 are written. Rows are ordered by
                // DimensionSet using ordinal comparison, then by N descending. For example, a
                // pattern seen 4 times produces no row.
                foreach (V258PatternStat st in v258PatternStats.Values.Where(x => x != null && x.N >= 5).OrderBy(x => x.DimensionSet, StringComparer.Ordinal).ThenByDescending(x => x.N))
                {
                    // A null month map counts as zero months. Months counts every month entry,
                    // while monthsWithMoves counts only entries whose move count is above zero.
                    int months = st.MonthN == null ? 0 : st.MonthN.Count;
                    int monthsWithMoves = st.MonthMoveN == null ? 0 : st.MonthMoveN.Count(kv => kv.Value > 0);
                    // Every average guards its own denominator with 0.0. N is at least 5 here, but
                    // MoveN and ControlN can still be zero. Rates go through V225Pct, and integers
                    // and doubles are formatted by V225I and V225F.
                    List<string> row = new List<string>
                    {
                        V225ResearchSchemaVersion, v225ResearchRunId, st.Key, st.DimensionSet, st.Fingerprint, V225I(st.N), V225I(st.MoveN), V225I(st.ControlN),
                        V225F(V225Pct(st.MoveN, st.N)), V225I(st.FastN), V225I(st.CleanN), V225I(st.MajorN), V225I(st.DirtyN), V225I(st.AmbiguousN),
                        V225F(st.N == 0 ? 0.0 : st.SumMfe / st.N), V225F(st.N == 0 ? 0.0 : st.SumMae / st.N), V225F(st.N == 0 ? 0.0 : st.SumQuality / st.N),
                        V225F(st.MoveN == 0 ? 0.0 : st.MoveSumMfe / st.MoveN), V225F(st.MoveN == 0 ? 0.0 : st.MoveSumMae / st.MoveN), V225F(st.MoveN == 0 ? 0.0 : st.MoveSumQuality / st.MoveN),
                        V225F(st.ControlN == 0 ? 0.0 : st.ControlSumMfe / st.ControlN), V225F(st.ControlN == 0 ? 0.0 : st.ControlSumMae / st.ControlN),
                        V225I(st.FirstHalfN), V225F(V225Pct(st.FirstHalfMoveN, st.FirstHalfN)), V225I(st.SecondHalfN), V225F(V225Pct(st.SecondHalfMoveN, st.SecondHalfN)),
                        V225I(months), V225I(monthsWithMoves), "MOVE_FIRST_DESCRIPTIVE|FUTURE_LABEL_NEVER_A_PREDICTOR"
                    };
                    // The stored header count and the tag "V258_PATTERN_SUMMARY" are passed along
                    // with each row.
                    V225WriteRow(v258PatternSummaryWriter, row, v258PatternSummaryHeaderCount, "V258_PATTERN_SUMMARY");
                    v258PatternRows++;
                }
            }
            // The objective summary is written even when the pattern summary writer is null.
            V264WriteObjectiveSummary();
        }
    }
}
