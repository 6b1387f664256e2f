#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V322 multi-timeframe order-block zones
        /// <summary>
        /// Side is +1 for a long (bullish) zone and -1 for a short one. The -1 bar fields mean "not
        /// yet happened".
        /// </summary>
        private sealed class V322ObZone
        {
            public string Id;
            public string Tf;
            public int Side;
            public double Top;
            public double Bottom;
            public double Mid;
            public DateTime CreatedTime;
            public int CreatedPrimaryBar = -1;
            public double SourceVolume;
            public double BullStrength;
            public double BearStrength;
            public double StrengthRatio;
            public bool Armed;
            public double MaxDistanceTicks;
            public int Touches;
            public int FirstTouchPrimaryBar = -1;
            public DateTime FirstTouchTime;
            public int LastTouchPrimaryBar = -1;
            public bool Broken;
            public int BrokenPrimaryBar = -1;
            public DateTime BrokenTime;
            public string State = "ACTIVE";
        }

        // Swing tracker of one timeframe series (0 = swing high just formed, 1 = swing low).
        private sealed class V322ObTfState
        {
            public string Tf;
            /// <summary>
            /// Os is -1 until the first swing. Both Crossed flags start true, so no zone forms
            /// before a swing has been recorded.
            /// </summary>
            public int Os = -1;
            public double TopPrice = double.NaN;
            public int TopBar = -1;
            public bool TopCrossed = true;
            public double BottomPrice = double.NaN;
            public int BottomBar = -1;
            public bool BottomCrossed = true;
            public int Serial;
        }

        private bool V322ObIsTfBip(int bip)
        {
            // bip must be positive so the primary series is never treated as a timeframe series,
            // even when an index field still holds 0.
            return bip > 0 && (bip == v322ObBip5 || bip == v322ObBip15 || bip == v322ObBip60 || bip == v322ObBip240);
        }

        private string V322ObTfName(int bip)
        {
            if (bip == v322ObBip5) return "5m";
            if (bip == v322ObBip15) return "15m";
            if (bip == v322ObBip60) return "1h";
            if (bip == v322ObBip240) return "4h";
            // Any other series gets a generic name, and zones on it render by default.
            return "TF" + bip;
        }

        private void V322ObProcessTfBar(int bip)
        {
            if (!V322ObEnableModule || !V322ObIsTfBip(bip) || TickSize <= 0 || CurrentBars[0] < 0) return;
            int len = Math.Max(2, V322ObSwingLength);
            int n = CurrentBars[bip];
            // The series needs index len for the pivot plus three bars of volume, hence at least
            // len + 3 bars.
            if (n < len + 3) return;
            V322ObTfState st;
            if (!v322ObTf.TryGetValue(bip, out st)) { st = new V322ObTfState { Tf = V322ObTfName(bip) }; v322ObTf[bip] = st; }

            double upper = double.MinValue, lower = double.MaxValue;
            for (int k = 0; k < len; k++) { upper = Math.Max(upper, Highs[bip][k]); lower = Math.Min(lower, Lows[bip][k]); }
            int prevOs = st.Os;
            // The bar len ago is a swing high if its high exceeds every high of the newer len
            // bars. With len 5, High[5] must beat the maximum of High[0..4].
            if (Highs[bip][len] > upper) st.Os = 0;
            else if (Lows[bip][len] < lower) st.Os = 1;
            // A swing level is stored only when Os changes, so a repeat swing on the same side
            // keeps the first level until it is crossed.
            if (st.Os == 0 && prevOs != 0) { st.TopPrice = Highs[bip][len]; st.TopBar = n - len; st.TopCrossed = false; }
            if (st.Os == 1 && prevOs != 1) { st.BottomPrice = Lows[bip][len]; st.BottomBar = n - len; st.BottomCrossed = false; }

            double close = Closes[bip][0];
            // A close above the untaken swing high creates a long zone once per swing.
            if (!st.TopCrossed && close > st.TopPrice)
            {
                st.TopCrossed = true;
                // The span is the number of bars since the swing, capped at 500 and never below 1.
                int span = Math.Max(1, Math.Min(n - st.TopBar, 500));
                int at = 1; double minLow = Lows[bip][1];
                // The zone is the bar with the lowest low since the swing: its high becomes the
                // top and its low the bottom.
                for (int k = 1; k < span; k++) if (Lows[bip][k] < minLow) { minLow = Lows[bip][k]; at = k; }
                V322ObAddZone(bip, st, 1, Highs[bip][at], minLow);
            }
            if (!st.BottomCrossed && close < st.BottomPrice)
            {
                st.BottomCrossed = true;
                int span = Math.Max(1, Math.Min(n - st.BottomBar, 500));
                int at = 1; double maxHigh = Highs[bip][1];
                // The mirror case for a short zone: the bar with the highest high gives the top,
                // and that bar's low the bottom.
                for (int k = 1; k < span; k++) if (Highs[bip][k] > maxHigh) { maxHigh = Highs[bip][k]; at = k; }
                V322ObAddZone(bip, st, -1, maxHigh, Lows[bip][at]);
            }
        }

        private void V322ObAddZone(int bip, V322ObTfState st, int side, double top, double bottom)
        {
            // NaN levels and inverted ranges never make a zone.
            if (double.IsNaN(top) || double.IsNaN(bottom) || top < bottom) return;
            double v0 = Volumes[bip][0], v1 = Volumes[bip][1], v2 = Volumes[bip][2];
            double volume = v0 + v1 + v2;
            // Source volume is the sum of the last three bars of that timeframe series.
            if (volume < V322ObMinSourceVolume) return;
            // The breaking legs (bars 0 and 1) carry the side's strength, the origin bar the other side.
            double bull = side > 0 ? v0 + v1 : v2;
            double bear = side > 0 ? v2 : v0 + v1;
            // With HideOverlap, a new zone is dropped if its range intersects any live zone of the
            // same timeframe and side.
            if (V322ObHideOverlap && v322ObZones.Any(x => x != null && !x.Broken && x.Tf == st.Tf && x.Side == side && x.Bottom <= top && x.Top >= bottom)) return;
            // The serial rises only for zones actually created, giving ids such as 15m_L_3.
            st.Serial++;
            V322ObZone z = new V322ObZone
            {
                Id = st.Tf + "_" + (side > 0 ? "L" : "S") + "_" + st.Serial,
                Tf = st.Tf, Side = side, Top = top, Bottom = bottom, Mid = (top + bottom) * 0.5,
                CreatedTime = Times[bip][0], CreatedPrimaryBar = CurrentBars[0], SourceVolume = volume,
                BullStrength = bull, BearStrength = bear,
                StrengthRatio = Math.Max(bull, bear) / Math.Max(1.0, Math.Min(bull, bear))
            };
            v322ObZones.Add(z);
            // Trimming runs after the add, so the new zone counts toward the per-side limit.
            V322ObTrimZones(st.Tf, side);
            V322ObLog("CREATED", z, "SIDE=" + V322ObSideText(side));
        }

        private void V322ObDataLoaded()
        {
            v322ObZones.Clear();
            v322ObTf.Clear();
            v322ObMarkerKeys.Clear();
            v322ObRunId = (Instrument == null ? "" : Instrument.MasterInstrument.Name + "_") + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            if (V322ObEnableCsvLog) V322ObOpenLog();
        }

        private void V322ObTerminate()
        {
            if (v322ObLogWriter == null) return;
            try { v322ObLogWriter.Flush(); v322ObLogWriter.Close(); } catch { }
            v322ObLogWriter = null;
        }
        #endregion

        #region V324 OB confluence and known-setup discovery
        private sealed class V324ObMatch
        {
            public string ZoneId = "NONE";
            public string Tf = "NONE";
            public int Side;
            public string Relation = "NONE";
            public double DistanceTicks = double.NaN;
            public double Top = double.NaN;
            public double Bottom = double.NaN;
            public double StrengthRatio;
            public bool FirstTouch;
        }

        private V324ObMatch V324NearestOb(BarOfSnapshot snap, int side, bool sameSide)
        {
            V324ObMatch best = new V324ObMatch();
            if (snap == null || side == 0 || TickSize <= 0) return best;
            int want = sameSide ? side : -side;
            double price = snap.Close;
            foreach (V322ObZone z in v322ObZones)
            {
                // A zone counts for a snapshot bar only if it existed by then and had not broken
                // on or before that bar. A zone broken later still counts for older bars.
                if (z == null || z.Side != want || z.CreatedPrimaryBar > snap.BarIndex || (z.Broken && (z.BrokenPrimaryBar < 0 || z.BrokenPrimaryBar <= snap.BarIndex))) continue;
                string rel = price > z.Top ? "ABOVE" : price < z.Bottom ? "BELOW" : "INSIDE";
                double dist = rel == "ABOVE" ? (price - z.Top) / TickSize : rel == "BELOW" ? (z.Bottom - price) / TickSize : 0.0;
                // Strict less-than keeps the first zone found on ties. Inside zones have distance
                // 0 and win over outside ones.
                if (!double.IsNaN(best.DistanceTicks) && dist >= best.DistanceTicks) continue;
                best.ZoneId = z.Id; best.Tf = z.Tf; best.Side = z.Side; best.Relation = rel; best.DistanceTicks = dist;
                best.Top = z.Top; best.Bottom = z.Bottom; best.StrengthRatio = z.StrengthRatio;
                // FirstTouch is true for never-touched zones or when the first touch is the
                // snapshot bar itself.
                best.FirstTouch = z.FirstTouchPrimaryBar < 0 || z.FirstTouchPrimaryBar == snap.BarIndex;
            }
            return best;
        }

        private bool V324HasObConfluence(BarOfSnapshot snap, int side)
        {
            V324ObMatch m = V324NearestOb(snap, side, true);
            // A negative distance setting is treated as 0, which only allows zones the close sits
            // inside.
            return m.ZoneId != "NONE" && m.DistanceTicks <= Math.Max(0, V324ObConfluenceDistanceTicks) && m.StrengthRatio >= V322ObMinStrengthRatio;
        }

        private int V324FlowSide(V238ResearchFeatureSnapshot f)
        {
            if (f == null) return 0;
            int votes = f.RejectionSide + f.SweepSide + f.AbsorptionSide + f.AggressionFailureSide + f.CvdDivergenceSide
                + f.DeltaLadderSide + f.DeltaBarSide + f.DiagonalSide;
            // Each feature votes by its side sign, and only the sign of the total is kept, so a
            // tie gives 0.
            return Math.Sign(votes);
        }

        private string V324UnifiedEdgeState()
        {
            if (unifiedContext == null) return "STATE_NA";
            if (string.IsNullOrEmpty(unifiedContext.EdgeTag) || unifiedContext.EdgeTag == "NO_EDGE") return "NO_EDGE";
            if (!string.IsNullOrEmpty(unifiedContext.V1XAcceptanceRejectState)) return unifiedContext.V1XAcceptanceRejectState;
            return string.IsNullOrEmpty(unifiedContext.EdgeQualityTag) ? "STATE_NA" : unifiedContext.EdgeQualityTag;
        }

        private sealed class V324KnownSetup
        {
            public string Id, Family, Label, SideMode, Tier, Notes;
            public int Sl, Tp;
            public Func<BarOfSnapshot, V238ResearchFeatureSnapshot, string, string, string, string, int> Eval;
        }

        private List<V324KnownSetup> v324KnownSetups;

        private List<V324KnownSetup> V324KnownSetups()
        {
            // The list is built once and reused, so its order is the order of the registry rows
            // and candidates.
            if (v324KnownSetups != null) return v324KnownSetups;
            // This maps a yes or no setup test to a fixed side, or to 0 when it does not fire.
            Func<bool, int, int> s = (ok, side) => ok ? side : 0;
            v324KnownSetups = new List<V324KnownSetup>
            {
                new V324KnownSetup { Id = "IMR_L", Family = "DIAGONAL_IMBALANCE_PULLBACK", Label = "IMR-L", SideMode = "LONG_ONLY", Tier = "COMMERCIAL", Sl = 30, Tp = 60, Notes = "V334 strict IMR long", Eval = (a, f, c, se, ef, et) => s(V334StrictImrLong(a, f, c, se, ef, et), 1) },
                new V324KnownSetup { Id = "DLC_L", Family = "DELTA_LADDER_EDGE_CONTINUATION", Label = "DLC-L", SideMode = "LONG_ONLY", Tier = "COMMERCIAL", Sl = 30, Tp = 60, Notes = "V330 production DLC long", Eval = (a, f, c, se, ef, et) => s(V330ProductionDlcLong(a, f, c, se, ef, et), 1) },
                new V324KnownSetup { Id = "DBC_LVN", Family = "DELTA_BAR_EDGE_CONTINUATION", Label = "DBC-LVN", SideMode = "BOTH", Tier = "COMMERCIAL", Sl = 30, Tp = 60, Notes = "V334 strict DBC at LVN", Eval = (a, f, c, se, ef, et) => V334StrictDbcLvnSide(a, f, c, se, ef, et) },
                new V324KnownSetup { Id = "CVD_S", Family = "CVD_SWEEP_DIVERGENCE", Label = "CVD-S", SideMode = "SHORT_ONLY", Tier = "COMMERCIAL", Sl = 30, Tp = 60, Notes = "V334 strict CVD short", Eval = (a, f, c, se, ef, et) => s(V334StrictCvdShort(a, f, c, se, ef, et), -1) },
                new V324KnownSetup { Id = "AGF_OTHER_L", Family = "AGGRESSION_FAILURE", Label = "AGF-L", SideMode = "LONG_ONLY", Tier = "RESEARCH", Sl = 30, Tp = 60, Notes = "V329 NY_MID other-edge aggression failure", Eval = (a, f, c, se, ef, et) => s(V329AggFailOtherEdgeLong(a, f, c, se, ef, et), 1) },
                new V324KnownSetup { Id = "OB_HVN_S", Family = "ORDER_BLOCK_FIRST_MITIGATION", Label = "OB-HVN-S", SideMode = "SHORT_ONLY", Tier = "RESEARCH", Sl = 30, Tp = 60, Notes = "V329 OB at HVN short", Eval = (a, f, c, se, ef, et) => s(V329ObHvnShort(a, f, c, se, ef, et), -1) },
                new V324KnownSetup { Id = "MCS_S", Family = "MIDAS_VWAP_CLUSTER_REACTION", Label = "MCS-S", SideMode = "SHORT_ONLY", Tier = "RESEARCH", Sl = 30, Tp = 60, Notes = "V329 MIDAS cluster short", Eval = (a, f, c, se, ef, et) => s(V329MidasClusterShort(a, f, c, se, ef, et), -1) },
                new V324KnownSetup { Id = "VA_NYOPEN_L", Family = "VA_REJECTION_RETEST", Label = "VA-L", SideMode = "LONG_ONLY", Tier = "RESEARCH", Sl = 30, Tp = 60, Notes = "V329 VA NY_OPEN long", Eval = (a, f, c, se, ef, et) => s(V329VaNyOpenLong(a, f, c, se, ef, et), 1) },
                new V324KnownSetup { Id = "POC_COMEX_S", Family = "POC_EDGE_REACTION", Label = "POC-S", SideMode = "SHORT_ONLY", Tier = "RESEARCH", Sl = 30, Tp = 60, Notes = "V329 POC COMEX pre-open short", Eval = (a, f, c, se, ef, et) => s(V329PocComexShort(a, f, c, se, ef, et), -1) }
            };
            return v324KnownSetups;
        }

        private void V324WriteRegistryRows()
        {
            if (v324RegistryWriter == null) return;
            try
            {
                foreach (V324KnownSetup k in V324KnownSetups())
                    v324RegistryWriter.WriteLine(string.Join(",", new[] { k.Id, k.Family, k.Label, k.SideMode, k.Tier, k.Tier == "COMMERCIAL" ? "ON" : "OFF", "NA", "NA", k.Sl + "/" + k.Tp, "REGISTERED", k.Notes }.Select(V324Csv)));
                v324RegistryWriter.Flush();
            }
            catch { }
        }

        private void V324WriteKnownSetupCandidatesForBar(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V216QBarState q)
        {
            if (v324SetupCandidateWriter == null || snap == null || f == null) return;
            string session = V304SessionPhase(snap.Time);
            string edgeTag = q != null ? (q.EdgeTag ?? "NO_EDGE") : (unifiedContext != null ? (unifiedContext.EdgeTag ?? "NO_EDGE") : "NO_EDGE");
            string edgeFamily = V304EdgeFamily(edgeTag);
            string edgeState = q != null ? q.EdgeState : V324UnifiedEdgeState();
            double dist = q != null ? Math.Abs(q.EdgeDistanceTicks) : (unifiedContext == null ? double.NaN : Math.Abs(unifiedContext.EdgeDistanceTicks));
            int htf = q != null ? q.Htf15Side : (unifiedContext == null ? 0 : unifiedContext.V221Htf15Side);
            string combined = (f.SetupFamily ?? "NONE").ToUpperInvariant() + "|" + (f.SetupCode ?? "NONE").ToUpperInvariant();
            BarOfSnapshot next = V301GetSnapshot(snap.BarIndex + 1);
            // The entry is the next bar's open when its snapshot exists, otherwise the anchor
            // close.
            double entry = next != null ? next.Open : snap.Close;
            foreach (V324KnownSetup k in V324KnownSetups())
            {
                int side = k.Eval(snap, f, combined, session, edgeFamily, edgeTag);
                if (side == 0) continue;
                // A candidate on the feature's own side uses SetupScore. Otherwise it takes the
                // larger of DominantEventScore and half of SetupScore, so with 8 and 3 the score
                // is 4.
                double score = f.SetupSide == side ? f.SetupScore : Math.Max(f.DominantEventScore, f.SetupScore * 0.5);
                if (score < V324CandidateMinScoreToWrite) continue;
                // The dedup key is setup, bar and side, so a bar is never written twice for the
                // same setup.
                if (!v324CandidateDedup.Add(k.Id + "|" + snap.BarIndex + "|" + side)) continue;
                V324ObMatch same = V324NearestOb(snap, side, true);
                V324ObMatch opp = V324NearestOb(snap, side, false);
                var vals = new List<string>
                {
                    V225ResearchSchemaVersion, v324RunId, V225T(snap.Time), V225D(snap.Time), V225I(snap.BarIndex), k.Id, k.Family, k.Label, k.Tier, V225I(side),
                    "NEXT_OPEN", V225F(entry), V225I(k.Sl), V225I(k.Tp), V225F(score), session, V304Regime(null, f), edgeFamily, edgeTag, edgeState, V225F(dist),
                    V225I(htf), V225I(V324FlowSide(f)), V324EventDna(f),
                    same.ZoneId, same.Tf, V225F(same.DistanceTicks), same.Relation, V225B(same.FirstTouch), opp.ZoneId, opp.Tf, V225F(opp.DistanceTicks),
                    f.SetupReason ?? "NONE",
                    V324PathOutcome(snap, side, entry, 25, 50, 120), V324PathOutcome(snap, side, entry, 30, 60, 120), V324PathOutcome(snap, side, entry, 40, 80, 160),
                    V225F(V191FutureMfeFromEntry(snap, side, 120, entry)), V225F(V191FutureMaeFromEntry(snap, side, 120, entry)),
                    "V324_KNOWN_SETUP_CANDIDATE|RESEARCH_ONLY|NO_ENTRY_PROMOTION"
                };
                // A failed row write is skipped without stopping the other setups. Rows are not
                // flushed here but when the writer closes.
                try { v324SetupCandidateWriter.WriteLine(string.Join(",", vals.Select(V324Csv))); } catch { }
            }
        }
        #endregion
    }
}
