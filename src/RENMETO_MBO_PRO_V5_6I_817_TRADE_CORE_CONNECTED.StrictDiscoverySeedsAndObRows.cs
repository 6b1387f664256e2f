/*
 * Writes research CSV rows for each bar. For both trade directions, one writer records bars that
 * were followed by a large favorable move, along with their context. Another writer records bars
 * with a nearby same-side order-block zone, together with stop and target outcomes. Shared helpers
 * build the event summary string, simulate the stop and target path over later bars, and quote CSV
 * fields. The settings are hidden from the property grid but still bound the thresholds used here.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {


        /// <summary>
        /// The smallest future favorable move, in ticks, for a bar to count as a movement seed. The
        /// allowed range is 20 to 160.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(20,160)]
        [Display(Name="V324 Movement Min Future Ticks", Order=3, GroupName="30 V324 Strict Discovery")]
        public int V324DiscoveryMinFutureMoveTicks { get; set; }

        /// <summary>
        /// The largest adverse move, in ticks, for a movement seed to be labelled clean.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(4,80)]
        [Display(Name="V324 Movement Max Clean MAE", Order=4, GroupName="30 V324 Strict Discovery")]
        public int V324DiscoveryMaxCleanMaeTicks { get; set; }




        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name="V324 Write Per-Bar All Setup State", Order=8, GroupName="30 V324 Strict Discovery")]
        public bool V324WritePerBarAllSetupState { get; set; }

        /// <summary>
        /// The minimum candidate score for writing a row, from 0 to 100.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(0,100)]
        [Display(Name="V324 Candidate Min Score To Write", Order=9, GroupName="30 V324 Strict Discovery")]
        public double V324CandidateMinScoreToWrite { get; set; }

        /// <summary>
        /// The base order-block distance. The confluence writer accepts zones up to twice this
        /// value, but never less than 20 ticks.
        /// </summary>
        [Browsable(false)]
        [NinjaScriptProperty]
        [Range(0,40)]
        [Display(Name="V324 OB Confluence Distance Ticks", Order=10, GroupName="30 V324 Strict Discovery")]
        public int V324ObConfluenceDistanceTicks { get; set; }

        [Browsable(false)]
        [NinjaScriptProperty]
        [Display(Name="V324 Enable Strict Chart Tier Guards", Order=11, GroupName="30 V324 Strict Discovery")]
        public bool V324EnableStrictChartTierGuards { get; set; }

        /// <summary>
        /// Writes one movement-seed row per side whose future move from the bar's close reaches the
        /// minimum. Each row includes the outcome label, the unified edge context, the flow side,
        /// the event summary, and the nearest same-side and opposite-side order blocks.
        /// </summary>
        private void V324WriteMovementSeedsForBar(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V216QBarState state)
        {
            if (v324MovementSeedWriter == null || snap == null) return;
            // The loop runs only for side -1 and side +1.
            for (int side = -1; side <= 1; side += 2)
            {
                // MFE and MAE are measured from the bar's close over the discovery horizon, in the
                // same units as the tick settings they are compared against.
                double mfe = V191FutureMfeFromEntry(snap, side, V324DiscoveryHorizonBars, snap.Close);
                double mae = V191FutureMaeFromEntry(snap, side, V324DiscoveryHorizonBars, snap.Close);
                bool movement = mfe >= V324DiscoveryMinFutureMoveTicks;
                bool clean = movement && mae <= V324DiscoveryMaxCleanMaeTicks;
                // Bars without enough favorable move write nothing for that side, so this file
                // only ever holds strong moves.
                if (!movement) continue;
                string session = V304SessionPhase(snap.Time);
                string edge = unifiedContext != null ? (unifiedContext.EdgeTag ?? "NO_EDGE") : "NO_EDGE";
                string family = V304EdgeFamily(edge);
                string state2024 = V324UnifiedEdgeState();
                double dist = unifiedContext == null ? double.NaN : Math.Abs(unifiedContext.EdgeDistanceTicks);
                int htf15 = unifiedContext == null ? 0 : unifiedContext.V221Htf15Side;
                int flowAlign = V324FlowSide(f);
                V324ObMatch obSame = V324NearestOb(snap, side, true);
                V324ObMatch obOpp = V324NearestOb(snap, side, false);
                // For example, with minimum move 40 and clean MAE 12, a bar with MFE 55 and MAE 8
                // is CLEAN. With MAE 20 it is DIRTY if V354LowImpact is at least 20, and
                // HIGH_ADVERSE otherwise.
                string label = clean ? "CLEAN_STRONG_MOVE" : (mae <= V354LowImpact ? "DIRTY_STRONG_MOVE" : "HIGH_ADVERSE_STRONG_MOVE");
                // The column order is the file layout. Inserting or reordering a value shifts
                // every column after it.
                var vals = new List<string>
                {
                    V225ResearchSchemaVersion, v324RunId, V225T(snap.Time), V225D(snap.Time), V225I(snap.BarIndex), V225I(side), V225F(mfe), V225F(mae), V225B(clean),
                    session, V304Regime(null,f), family, edge, state2024, V225F(dist), V225I(htf15), V225I(flowAlign), V324EventDna(f),
                    obSame.ZoneId, obSame.Tf, V225F(obSame.DistanceTicks),
                    obOpp.ZoneId, obOpp.Tf, V225F(obOpp.DistanceTicks),
                    label, "V324_MOVEMENT_FIRST|FIND_MOVE_FIRST_THEN_CAUSE|NO_ENTRY_PROMOTION"
                };
                // A failed write is ignored, so that row is lost and the loop moves on.
                try { v324MovementSeedWriter.WriteLine(string.Join(",", vals.Select(V324Csv))); } catch {}
            }
        }

        /// <summary>
        /// Writes one row per side that has a nearby same-side order-block zone. Each row includes
        /// the zone's details, the context, and two simulated stop and target outcomes from the
        /// close.
        /// </summary>
        private void V324WriteObRowsForBar(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V216QBarState state)
        {
            if (v324ObConfluenceWriter == null || snap == null) return;
            for (int side = -1; side <= 1; side += 2)
            {
                V324ObMatch mSame = V324NearestOb(snap, side, true);
                // Sides with no zone, a "NONE" zone, a NaN distance, or a zone too far away are
                // skipped. The distance limit is max(20, 2 × the setting), so a setting of 6 gives
                // 20 ticks and 15 gives 30 ticks.
                if (mSame == null || mSame.ZoneId == "NONE" || double.IsNaN(mSame.DistanceTicks) || mSame.DistanceTicks > Math.Max(20, V324ObConfluenceDistanceTicks*2)) continue;
                string session = V304SessionPhase(snap.Time);
                string edge = unifiedContext != null ? (unifiedContext.EdgeTag ?? "NO_EDGE") : "NO_EDGE";
                string family = V304EdgeFamily(edge);
                double dist = unifiedContext == null ? double.NaN : Math.Abs(unifiedContext.EdgeDistanceTicks);
                // The first outcome uses a 30-tick stop, a 60-tick target and 120 bars.
                string out20 = V324PathOutcome(snap, side, snap.Close, 30, 60, 120);
                // The second outcome uses a 40-tick stop, a target of V252TimeAnchorMaxAgeBars
                // ticks, and 160 bars.
                string out40 = V324PathOutcome(snap, side, snap.Close, 40, V252TimeAnchorMaxAgeBars, 160);
                var vals = new List<string>
                {
                    V225ResearchSchemaVersion, v324RunId, V225T(snap.Time), V225D(snap.Time), V225I(snap.BarIndex), V225I(side),
                    mSame.ZoneId, mSame.Tf, V225I(mSame.Side), mSame.Relation, V225F(mSame.DistanceTicks), V225F(mSame.Top), V225F(mSame.Bottom), V225F(mSame.StrengthRatio), V225B(mSame.FirstTouch),
                    session, family, edge, V225F(dist), V324EventDna(f), out20, out40, "V324_OB_CONFLUENCE_MATRIX|OB_IS_FILTER_NOT_STANDALONE"
                };
                try { v324ObConfluenceWriter.WriteLine(string.Join(",", vals.Select(V324Csv))); } catch {}
            }
        }

        /// <summary>
        /// Summarizes the bar's detected events as pipe-joined tokens in a fixed order. Each token
        /// is a prefix plus the side, usually followed by a score, such as "REJ-1:…|SWP1:…".
        /// </summary>
        private string V324EventDna(V238ResearchFeatureSnapshot f)
        {
            if (f == null) return "NO_FEATURE";
            var parts = new List<string>();
            // Only events with a non-zero side are included. The side is written with its sign, so
            // -1 and 1 stay distinct.
            if (f.RejectionSide != 0) parts.Add("REJ" + f.RejectionSide.ToString() + ":" + V225F(f.RejectionScore));
            if (f.SweepSide != 0) parts.Add("SWP" + f.SweepSide.ToString() + ":" + V225F(f.SweepScore));
            if (f.AbsorptionSide != 0) parts.Add("ABS" + f.AbsorptionSide.ToString() + ":" + V225F(f.AbsorptionScore));
            if (f.AggressionFailureSide != 0) parts.Add("AF" + f.AggressionFailureSide.ToString() + ":" + V225F(f.AggressionFailureScore));
            if (f.CvdDivergenceSide != 0) parts.Add("CVD" + f.CvdDivergenceSide.ToString());
            if (f.DeltaLadderSide != 0) parts.Add("DL" + f.DeltaLadderSide.ToString() + ":" + V225F(f.DeltaLadderScore));
            if (f.DeltaBarSide != 0) parts.Add("DB" + f.DeltaBarSide.ToString() + ":" + V225F(f.DeltaBarValue));
            if (f.DiagonalSide != 0) parts.Add("IMB" + f.DiagonalSide.ToString() + ":" + V225F(f.DiagonalScore));
            if (f.V294ExtremeFailureSide != 0) parts.Add("EXF" + f.V294ExtremeFailureSide.ToString() + ":" + V225F(f.V294ExtremeFailureScore));
            if (f.V294StackedImbalanceSide != 0) parts.Add("STK" + f.V294StackedImbalanceSide.ToString() + ":" + V225F(f.V294StackedImbalanceScore));
            if (!string.IsNullOrEmpty(f.V257NearestFvgState) && f.V257NearestFvgState != "FVG_NA") parts.Add("FVG=" + f.V257NearestFvgState);
            if (!string.IsNullOrEmpty(f.V257NearestObState) && f.V257NearestObState != "OB_NA") parts.Add("OB257=" + f.V257NearestObState);
            // A null snapshot gives "NO_FEATURE", and a snapshot with no events gives "NO_EVENT",
            // so the column is never empty.
            return parts.Count == 0 ? "NO_EVENT" : string.Join("|", parts);
        }

        /// <summary>
        /// Walks the bars after the given bar and reports whether the target or the stop was hit
        /// first. Levels are entry ± ticks × TickSize, and the code ("TP", "SL",
        /// "BOTH_SAME_BAR_STRESS_SL" or "TIME") is suffixed with the stop and target.
        /// </summary>
        private string V324PathOutcome(BarOfSnapshot snap, int side, double entry, int stopTicks, int targetTicks, int horizonBars)
        {
            if (snap == null || snapshots == null || side == 0 || entry <= 0 || TickSize <= 0) return "NA";
            // The horizon counts bar indexes, not bars found. Missing indexes are skipped, so
            // fewer bars may actually be checked.
            for (int i = snap.BarIndex + 1; i <= snap.BarIndex + horizonBars; i++)
            {
                // For example, a long entry at 5000 with tick size 0.25, stop 30 and target 60 has
                // a target at 5015 and a stop at 4992.5. A bar with high 5016 and low 4995 returns
                // "TP_30_60".
                BarOfSnapshot x; if (!snapshots.TryGetValue(i, out x) || x == null) continue;
                bool tp;
                bool sl;
                if (side > 0)
                {
                    tp = x.High >= entry + targetTicks * TickSize;
                    sl = x.Low <= entry - stopTicks * TickSize;
                }
                else
                {
                    tp = x.Low <= entry - targetTicks * TickSize;
                    sl = x.High >= entry + stopTicks * TickSize;
                }
                // When one bar reaches both levels, intrabar order is unknown, so the bar gets its
                // own label instead of counting as a win.
                if (tp && sl) return "BOTH_SAME_BAR_STRESS_SL_" + stopTicks.ToString() + "_" + targetTicks.ToString();
                if (tp) return "TP_" + stopTicks.ToString() + "_" + targetTicks.ToString();
                if (sl) return "SL_" + stopTicks.ToString() + "_" + targetTicks.ToString();
            }
            // Reaching the horizon without hitting either level gives "TIME".
            return "TIME_" + stopTicks.ToString() + "_" + targetTicks.ToString();
        }

        /// <summary>
        /// Escapes one CSV field. A null field becomes an empty field.
        /// </summary>
        private string V324Csv(string s)
        {
            if (s == null) return "";
            // Fields containing a comma, a quote or a line break are wrapped in quotes, and inner
            // quotes are doubled. For example, a"b,c becomes "a""b,c".
            if (s.IndexOf(',') >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0) return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }
    }
}
