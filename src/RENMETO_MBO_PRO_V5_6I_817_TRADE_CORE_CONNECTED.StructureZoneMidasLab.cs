/*
 * A per-bar structure lab. V257UpdateStructureZoneLab, called once per closed bar, builds a
 * V257Snapshot with day-VWAP statistics and day type, displacement, fractal and internal pivots,
 * swing sweeps, BOS/CHOCH, fair value gaps, order blocks, liquidity pools, MIDAS anchors, a
 * trendline and a regression channel. It stores the snapshot by bar index and logs rows through
 * the V225 writers. New FAST pivots create pools and MIDAS anchors, and structure breaks create
 * order blocks, which the later update passes of the same call track. The running state (VWAP
 * bucket, anchor sums, touch counters) accumulates per call, so bars must be fed once each and in
 * order, and V257ResetAllState clears it all. V257AttachResearchFeatures copies a stored snapshot
 * into the feature snapshot read by the lane filters, and V252AddResearchSetups separately turns
 * V252 features into ADDITIVE setup options and picks the best one.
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
        private VwapBucket v257DayVwap; // the day VWAP of the structure lab (typical price, bar volume)

        #region V252 additive research setups
        // IAU/TAE and V252 strategy features as ADDITIVE-lane setup options; the best one fills the ref slots.
        private void V252AddResearchSetups(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, ref string family, ref string code, ref int side, ref double score, ref string reason)
        {
            // A null snapshot or null features leave all the ref values unchanged.
            if (snap == null || f == null) return;
            if (v238ActiveSetupOptions == null) v238ActiveSetupOptions = new List<V238SetupOption>();
            // Locals stand in for the ref parameters because an anonymous method cannot capture
            // ref parameters; they are written back at the end.
            string fam = family, cd = code, rs = reason;
            int sd = side;
            double sc = score;
            Action<string, string, int, double, string> add = delegate(string optionFamily, string optionCode, int optionSide, double optionScore, string optionReason)
            {
                // A zero side is ignored and the score is clamped to 0..100. A second ADDITIVE
                // option with the same side and family is dropped even if it scores higher.
                if (optionSide == 0) return;
                double s = Math.Max(0.0, Math.Min(100.0, optionScore));
                if (v238ActiveSetupOptions.Any(x => x != null && x.Side == optionSide && x.Family == optionFamily && x.SourceLane == "ADDITIVE")) return;
                v238ActiveSetupOptions.Add(new V238SetupOption { Family = optionFamily, Code = optionCode, Side = optionSide, Score = s, Reason = optionReason, SourceLane = "ADDITIVE" });
                // The best option is replaced when no side is set yet or on a strictly higher
                // score, so ties keep the earlier one. Example: an incoming side of 0 takes the
                // first option, and then 62 followed by 70 ends on 70.
                if (sd == 0 || s > sc) { fam = optionFamily; cd = optionCode; sd = optionSide; sc = s; rs = optionReason; }
            };

            add("OFI_PROXY_BREAKOUT", "OFB", f.V252OfiBreakoutSide, f.V252OfiBreakoutScore, "V252_OFI_PROXY_RANGE_BREAK|" + f.V252OfiSource);
            add("VWAP_2SIGMA_REVERSION", "V2R", f.V252Vwap2ReversionSide, f.V252Vwap2ReversionScore, "V252_DAY_VWAP_2SIGMA_FIRST_TOUCH");
            add("BREAK_RETEST_DELTA_CONFIRM", "BRD", f.V252BreakRetestSide, f.V252BreakRetestScore, "V354_BREAK_RETEST_DELTA");
            add("OPENING_DRIVE_PULLBACK", "ODP", f.V252OpeningDriveSide, f.V252OpeningDriveScore, "V354_OPENING_DRIVE");
            add("LVN_ACCEPTANCE_CONTINUATION", "LAC", f.V252LvnContinuationSide, f.V252LvnContinuationScore, "V354_LVN_ACCEPTANCE");
            add("STACKED_IMBALANCE_HOLD", "SIH", f.V252StackedImbalanceSide, f.V252StackedImbalanceScore, "V252_STACKED_IMBALANCE_HOLD");
            add("NY_FAILED_AUCTION_SHORT", "NFA", f.V252NyFailedAuctionSide, f.V252NyFailedAuctionScore, "V252_NY_FAILED_AUCTION");

            if (f.V252IauReady)
            {
                string type = (f.V252NearestLevelType ?? "NONE").ToUpperInvariant();
                // Near means within max(1, V238SetupNearEdgeTicks) ticks; a NaN distance is never
                // near.
                bool near = !double.IsNaN(f.V252NearestLevelDistanceTicks) && Math.Abs(f.V252NearestLevelDistanceTicks) <= Math.Max(1, V238SetupNearEdgeTicks);
                int levelSide = f.V252NearestLevelReactionSide;
                // Example: pressure strength 60 gives +15 (the cap is 25), a matching pressure
                // side gives +10 and a first touch gives +8, for 88. Scores over 100 are clamped
                // by add.
                double levelScore = 55.0 + Math.Min(25.0, f.V252PressureStrength * 0.25) + (f.V252PressureSide == levelSide ? 10.0 : 0.0) + (f.V252NearestLevelFirstTouch ? 8.0 : 0.0);
                if (near && levelSide != 0)
                {
                    // Only one level option is added, in the priority KIJUN_FLAT, then SPANB_FLAT,
                    // then an M1/M2 first touch, then any first touch.
                    if (type.Contains("KIJUN_FLAT")) add("IAU_FLAT_KIJUN_REACTION", "IFK", levelSide, levelScore, "V252_IAU_LEVEL|" + type);
                    else if (type.Contains("SPANB_FLAT")) add("IAU_FLAT_SPANB_REACTION", "IFS", levelSide, levelScore, "V252_IAU_LEVEL|" + type);
                    else if (f.V252NearestLevelFirstTouch && (type.Contains("M1") || type.Contains("M2"))) add("IAU_M1M2_FIRST_TOUCH", "IM12", levelSide, levelScore, "V252_IAU_FIRST_TOUCH|" + type);
                    else if (f.V252NearestLevelFirstTouch) add("IAU_LEVEL_FIRST_TOUCH", "ILF", levelSide, levelScore, "V252_IAU_FIRST_TOUCH|" + type);
                }
                // The side comes from a close beyond the box high or low, a NaN bound is ignored,
                // and the option also needs pressure on the same side.
                int boxSide = !double.IsNaN(f.V252Box52High) && snap.Close > f.V252Box52High ? 1 : (!double.IsNaN(f.V252Box52Low) && snap.Close < f.V252Box52Low ? -1 : 0);
                if (boxSide != 0 && f.V252PressureSide == boxSide)
                    add("IAU_BOX52_BREAK_RETEST", "IB52", boxSide, 58.0 + Math.Min(30.0, f.V252PressureStrength * 0.3), "V252_BOX52_BREAK_WITH_PRESSURE");
                // Needs a cloud switch no older than 26 bars, a close within the near-edge ticks
                // of the Kijun, and the cloud still on the switch side. The score is 60 plus the
                // cloud thickness, capped at +20.
                if (f.V252CloudSwitchSide != 0 && f.V252CloudSwitchAge <= 26 && !double.IsNaN(f.V252Kijun)
                    && Math.Abs(snap.Close - f.V252Kijun) / TickSize <= Math.Max(1, V238SetupNearEdgeTicks) && f.V252CloudSide == f.V252CloudSwitchSide)
                    add("IAU_CLOUD_SWITCH_PULLBACK", "ICS", f.V252CloudSwitchSide, 60.0 + Math.Min(20.0, f.V252CloudThicknessTicks), "V252_CLOUD_SWITCH_KIJUN_PULLBACK");
            }
            if (f.V252NearestAnchorSide != 0)
            {
                // The T26 and T52 options share this score and can both be added, since their
                // families differ.
                double anchorScore = 56.0 + Math.Min(24.0, f.V252PressureStrength * 0.2) + (f.V252PressureSide == f.V252NearestAnchorSide ? 10.0 : 0.0);
                if (f.V252T26Window) add("TAE_T26_EDGE_REACTION", "T26", f.V252NearestAnchorSide, anchorScore, "V252_TIME_ANCHOR_T26|" + f.V252NearestAnchorSource);
                if (f.V252T52Window) add("TAE_T52_EDGE_REACTION", "T52", f.V252NearestAnchorSide, anchorScore, "V252_TIME_ANCHOR_T52|" + f.V252NearestAnchorSource);
            }
            if (f.V252NStructureSide != 0)
            {
                string phase = (f.V252NPhase ?? "").ToUpperInvariant();
                // Phase 1 keeps the structure side; a phase-2 "…OPPOSITE" phase adds the reversal
                // on the negated side.
                if (phase == "N_PHASE1_ALIGNED") add("TAE_N_PHASE1_CONTINUATION", "NP1", f.V252NStructureSide, f.V252NStructureScore, "V252_N_PHASE1|" + f.V252NStructureTag);
                else if (phase.StartsWith("N_PHASE2", StringComparison.Ordinal) && phase.EndsWith("OPPOSITE", StringComparison.Ordinal))
                    add("TAE_N_PHASE2_REVERSAL", "NP2", -f.V252NStructureSide, f.V252NStructureScore, "V252_N_PHASE2_REVERSAL|" + f.V252NStructureTag);
            }
            family = fam; code = cd; side = sd; score = sc; reason = rs;
        }
        #endregion

        #region V257 structure / zone lab
        /// <summary>
        /// Bar fields are reset to -1000000 so that "bars since" differences start out very large.
        /// </summary>
        private void V257ResetAllState()
        {
            v257SnapshotByBar.Clear(); v257Pivots.Clear(); v257LiquidityPools.Clear(); v257Zones.Clear(); v257MidasAnchors.Clear();
            v257PivotKeys.Clear(); v257PoolKeys.Clear(); v257ZoneKeys.Clear(); v257AnchorKeys.Clear(); v257DayVwapByBar.Clear();
            v257NextPoolId = 1; v257NextZoneId = 1; v257NextAnchorId = 1;
            v257LastInternalBreakLevel = double.NaN; v257InternalBias = 0;
            v257LastBreakBar = -1000000; v257LastBreakLevel = double.NaN; v257LastBreakEvent = "NONE";
            v257LastBreakSide = 0; v257LastBreakRetested = false; v257LastBreakStructureScore = 0.0; v257StructureBias = 0;
            v257ProtectedHigh = double.NaN; v257ProtectedLow = double.NaN; v257LastHighSweepBar = -1000000; v257LastLowSweepBar = -1000000;
            v257VwapDay = DateTime.MinValue; v257DayVwap = null;
            v257VwapCrossCount = 0; v257LastVwapSide = 0; v257TouchedUpper2 = false; v257TouchedLower2 = false;
            v257StructureRows = 0; v257ZoneRows = 0; v257MidasRows = 0; v257StructureEvents = 0;
            v257FvgCreated = 0; v257ObCreated = 0; v257PoolsCreated = 0; v257MidasCreated = 0; v257SetupSignalBars = 0;
        }

        /// <summary>
        /// Volume is floored at 1, so a bar with no recorded trades still carries weight and no
        /// cumulative volume can be zero.
        /// </summary>
        private static double V257BarVolume(BarOfSnapshot s) { return Math.Max(1.0, s.Buy + s.Sell); }

        // Swing structure, liquidity pools, FVG/order-block zones, MIDAS anchors, trendline/channel and day-VWAP type of one closed bar.
        private void V257UpdateStructureZoneLab(BarOfSnapshot snap)
        {
            // Every pass needs a positive TickSize, since distances are divided by it.
            if (snap == null || TickSize <= 0.0) return;
            int i = snap.BarIndex;
            double tick = TickSize;
            V257Snapshot z = new V257Snapshot { BarIndex = i, Time = snap.Time };

            // Day VWAP.
            DateTime day = GetDayKey(snap.Time);
            // The first bar of a new day key starts a fresh VWAP bucket and resets the day's cross
            // and 2-sigma touch state.
            if (day != v257VwapDay)
            {
                v257VwapDay = day; v257DayVwap = new VwapBucket(ProfileKind.Day, day, i);
                v257VwapCrossCount = 0; v257LastVwapSide = 0; v257TouchedUpper2 = false; v257TouchedLower2 = false;
            }
            double typical = (snap.High + snap.Low + snap.Close) / 3.0, vol = V257BarVolume(snap);
            v257DayVwap.Add(typical, vol, i);
            double vwap = v257DayVwap.Vwap, sd = v257DayVwap.StdDev;
            v257DayVwapByBar[i] = vwap;
            int vwapSide = Math.Sign(snap.Close - vwap);
            // A cross is counted only between two nonzero sides, and a close exactly on VWAP keeps
            // the previous side.
            if (vwapSide != 0 && v257LastVwapSide != 0 && vwapSide != v257LastVwapSide) v257VwapCrossCount++;
            if (vwapSide != 0) v257LastVwapSide = vwapSide;
            // The 2-sigma touches stick for the rest of the day.
            if (sd > 0.0 && snap.High >= vwap + 2.0 * sd) v257TouchedUpper2 = true;
            if (sd > 0.0 && snap.Low <= vwap - 2.0 * sd) v257TouchedLower2 = true;
            double vwapBack;
            // The slope covers five bars and is 0 unless bar i-5 has a stored VWAP from the same
            // day. Example: VWAP 5000.00 now and 4998.75 five bars back with TickSize 0.25 gives
            // 1.25 / 5 / 0.25 = 1 tick per bar.
            z.VwapSlopeTicksPerBar = v257DayVwapByBar.TryGetValue(i - 5, out vwapBack) && GetDayKey((V301GetSnapshot(i - 5) ?? snap).Time) == day ? (vwap - vwapBack) / 5.0 / tick : 0.0;
            z.VwapCrossCount = v257VwapCrossCount;
            bool trendUp = v257VwapCrossCount <= 1 && z.VwapSlopeTicksPerBar >= 0.5 && v257TouchedUpper2 && !v257TouchedLower2;
            bool trendDown = v257VwapCrossCount <= 1 && z.VwapSlopeTicksPerBar <= -0.5 && v257TouchedLower2 && !v257TouchedUpper2;
            // Trend types are checked first, then rotation at 4 or more crosses, then wide balance
            // when both bands were touched, and otherwise balance.
            z.VwapDayType = trendUp ? "TREND_DAY_UP" : trendDown ? "TREND_DAY_DOWN" : v257VwapCrossCount >= 4 ? "ROTATION_DAY" : (v257TouchedUpper2 && v257TouchedLower2 ? "WIDE_BALANCE_DAY" : "BALANCE_DAY");
            // Example: a slope of 1 tick per bar gives 20, a trend day adds 40, and one cross adds
            // 6, for 66.
            z.VwapDayTypeScore = Math.Min(100.0, Math.Abs(z.VwapSlopeTicksPerBar) * 20.0 + (trendUp || trendDown ? 40.0 : 0.0) + Math.Min(30.0, v257VwapCrossCount * 6.0));

            // Displacement: a large body closing near its extreme.
            double bodySum = 0.0; int bodyN = 0;
            // The average body is taken over those of the previous ten bars that have snapshots.
            for (int b = i - 10; b < i; b++) { BarOfSnapshot s = V301GetSnapshot(b); if (s == null) continue; bodySum += Math.Abs(s.Close - s.Open); bodyN++; }
            double avgBody = bodyN == 0 ? 0.0 : bodySum / bodyN, body = Math.Abs(snap.Close - snap.Open), range = Math.Max(tick, snap.High - snap.Low);
            int bodySide = Math.Sign(snap.Close - snap.Open);
            bool nearExtreme = bodySide > 0 ? (snap.High - snap.Close) <= 0.25 * range : (snap.Close - snap.Low) <= 0.25 * range;
            // Needs a body of at least 1.8 times the average and a close within the last quarter
            // of the range on its side. Example: a body of 2.5 times the average scores 65 + 0.7 ×
            // 15 = 75.5.
            if (avgBody > 0.0 && bodySide != 0 && body >= 1.8 * avgBody && nearExtreme)
            {
                z.DisplacementSide = bodySide;
                z.DisplacementScore = Math.Min(100.0, 65.0 + (body / avgBody - 1.8) * 15.0);
            }

            // Fractal pivots (5-bar swing, confirmed two bars later) and 3-bar internal pivots.
            BarOfSnapshot c0 = V301GetSnapshot(i - 2), l1 = V301GetSnapshot(i - 4), l2 = V301GetSnapshot(i - 3), r1 = V301GetSnapshot(i - 1);
            if (c0 != null && l1 != null && l2 != null && r1 != null)
            {
                // The pivot must be strictly beyond the left bars, while the right bars may tie.
                // NewSwingConfirmed is set only when V257AddPivot records a new pivot.
                if (c0.High > Math.Max(l1.High, l2.High) && c0.High >= Math.Max(r1.High, snap.High)) z.NewSwingConfirmed |= V257AddPivot(c0, i, 1, "FAST");
                if (c0.Low < Math.Min(l1.Low, l2.Low) && c0.Low <= Math.Min(r1.Low, snap.Low)) z.NewSwingConfirmed |= V257AddPivot(c0, i, -1, "FAST");
            }
            if (r1 != null && c0 != null)
            {
                // An internal pivot is r1 against c0 on its left and the current bar on its right.
                if (r1.High > c0.High && r1.High >= snap.High) V257AddPivot(r1, i, 1, "INTERNAL");
                if (r1.Low < c0.Low && r1.Low <= snap.Low) V257AddPivot(r1, i, -1, "INTERNAL");
            }
            // The latest FAST high and low become the protected swings used for sweeps and breaks.
            V257Pivot ph = v257Pivots.LastOrDefault(p => p.Type > 0 && p.Scale == "FAST");
            V257Pivot pl = v257Pivots.LastOrDefault(p => p.Type < 0 && p.Scale == "FAST");
            v257ProtectedHigh = ph == null ? double.NaN : ph.Price;
            v257ProtectedLow = pl == null ? double.NaN : pl.Price;

            // Sweeps of the protected swing: trade through and close back.
            if (ph != null && snap.High > ph.Price && snap.Close < ph.Price && v257LastHighSweepBar != i)
            { z.StructureSweepSide = -1; z.StructureSweepPrice = ph.Price; z.StructureSweepSource = "SWING_HIGH"; v257LastHighSweepBar = i; }
            else if (pl != null && snap.Low < pl.Price && snap.Close > pl.Price && v257LastLowSweepBar != i)
            { z.StructureSweepSide = 1; z.StructureSweepPrice = pl.Price; z.StructureSweepSource = "SWING_LOW"; v257LastLowSweepBar = i; }

            // Break of structure / change of character on a close beyond the protected swing.
            int breakSide = 0; double breakLevel = double.NaN;
            // The same protected level cannot be broken twice on the same side, so the next break
            // needs a new pivot or the other side.
            if (ph != null && snap.Close > ph.Price && !(v257LastBreakSide > 0 && v257LastBreakLevel == ph.Price)) { breakSide = 1; breakLevel = ph.Price; }
            else if (pl != null && snap.Close < pl.Price && !(v257LastBreakSide < 0 && v257LastBreakLevel == pl.Price)) { breakSide = -1; breakLevel = pl.Price; }
            if (breakSide != 0)
            {
                // CHOCH when the prior bias was opposite, otherwise BOS. With no bias yet (0) the
                // first break is a BOS.
                string evt = (v257StructureBias == -breakSide ? "CHOCH_" : "BOS_") + (breakSide > 0 ? "UP" : "DOWN");
                bool disp = z.DisplacementSide == breakSide;
                // Example: a close 3 ticks beyond gives 9, and a matching displacement adds 20,
                // for 50 + 9 + 20 = 79.
                double score = Math.Min(100.0, 50.0 + Math.Min(30.0, Math.Abs(snap.Close - breakLevel) / tick * 3.0) + (disp ? 20.0 : 0.0));
                v257StructureBias = breakSide;
                v257LastBreakSide = breakSide; v257LastBreakBar = i; v257LastBreakLevel = breakLevel; v257LastBreakEvent = evt;
                v257LastBreakRetested = false; v257LastBreakStructureScore = score;
                z.StructureSide = breakSide; z.StructureEvent = evt; z.StructureScore = score; z.StructureVariant = evt + (disp ? "|DISPLACEMENT" : "");
                // Runs after v257LastBreakStructureScore and v257LastBreakEvent are set, because
                // the order-block score and source read them.
                V257AddOrderBlock(snap, breakSide);
            }
            else if (v257LastBreakSide != 0 && !v257LastBreakRetested && i > v257LastBreakBar && i - v257LastBreakBar <= 30)
            {
                // A retest is a touch within one tick of the broken level, within 30 bars, that
                // closes on the break side. Each break is marked retested at most once.
                bool retouch = v257LastBreakSide > 0 ? snap.Low <= v257LastBreakLevel + tick : snap.High >= v257LastBreakLevel - tick;
                if (retouch && v257LastBreakSide * (snap.Close - v257LastBreakLevel) > 0)
                {
                    v257LastBreakRetested = true;
                    z.BreakRetestSide = v257LastBreakSide;
                }
            }
            z.StructureBias = v257StructureBias;
            z.ProtectedHigh = v257ProtectedHigh; z.ProtectedLow = v257ProtectedLow;

            V257Pivot iph = v257Pivots.LastOrDefault(p => p.Type > 0 && p.Scale == "INTERNAL");
            V257Pivot ipl = v257Pivots.LastOrDefault(p => p.Type < 0 && p.Scale == "INTERNAL");
            // The last internally broken level is remembered so the same internal pivot cannot
            // fire again.
            int internalSide = iph != null && snap.Close > iph.Price && v257LastInternalBreakLevel != iph.Price ? 1
                : (ipl != null && snap.Close < ipl.Price && v257LastInternalBreakLevel != ipl.Price ? -1 : 0);
            if (internalSide != 0)
            {
                double lvl = internalSide > 0 ? iph.Price : ipl.Price;
                z.InternalStructureSide = internalSide;
                z.InternalStructureEvent = (v257InternalBias == -internalSide ? "INTERNAL_CHOCH_" : "INTERNAL_BOS_") + (internalSide > 0 ? "UP" : "DOWN");
                // Example: a close 2 ticks beyond the internal pivot scores 40 + 8 = 48.
                z.InternalStructureScore = Math.Min(100.0, 40.0 + Math.Abs(snap.Close - lvl) / tick * 4.0);
                v257InternalBias = internalSide; v257LastInternalBreakLevel = lvl;
            }

            // Fair value gap of the last three bars.
            if (c0 != null && r1 != null)
            {
                // A bullish gap runs from c0's high up to this bar's low and must be at least 2
                // ticks. It is dated to the middle bar i-1. Example: a 4-tick gap scores 20, plus
                // 20 with an up displacement.
                if (snap.Low - c0.High >= 2.0 * tick) V257AddZone("FVG", 1, c0.High, snap.Low, i - 1, i, Math.Min(100.0, (snap.Low - c0.High) / tick * 5.0 + (z.DisplacementSide > 0 ? 20.0 : 0.0)), "THREE_BAR_GAP");
                if (c0.Low - snap.High >= 2.0 * tick) V257AddZone("FVG", -1, snap.High, c0.Low, i - 1, i, Math.Min(100.0, (c0.Low - snap.High) / tick * 5.0 + (z.DisplacementSide < 0 ? 20.0 : 0.0)), "THREE_BAR_GAP");
            }

            // These run after pivot and zone creation, so objects made on this bar are already in
            // the lists. Each one fills the nearest-object fields of z.
            V257UpdatePools(snap, z);
            V257UpdateZones(snap, z);
            V257UpdateMidas(snap, z);
            V257UpdateTrendlineAndChannel(snap, z);

            List<string> tags = new List<string>();
            if (z.StructureSweepSide != 0) tags.Add("SWEEP_RECLAIM_" + (z.StructureSweepSide > 0 ? "LONG" : "SHORT"));
            if (z.BreakRetestSide != 0) tags.Add("BREAK_RETEST_" + (z.BreakRetestSide > 0 ? "LONG" : "SHORT"));
            if (z.NearestFvgFirstTouch && z.NearestFvgSide != 0) tags.Add("FVG_FIRST_TOUCH_" + (z.NearestFvgSide > 0 ? "LONG" : "SHORT"));
            if (z.NearestObFirstTouch && z.NearestObSide != 0) tags.Add("OB_FIRST_TOUCH_" + (z.NearestObSide > 0 ? "LONG" : "SHORT"));
            if (z.NearestMidasFirstTouch && z.NearestMidasSide != 0) tags.Add("MIDAS_FIRST_TOUCH_" + (z.NearestMidasSide > 0 ? "LONG" : "SHORT"));
            if (z.LiquiditySweepSide != 0) tags.Add("POOL_SWEEP_" + (z.LiquiditySweepSide > 0 ? "LONG" : "SHORT"));
            z.SetupTags = tags.Count == 0 ? "NONE" : string.Join(";", tags);
            if (tags.Count > 0) v257SetupSignalBars++;
            // The lab counts as ready once two FAST pivots exist.
            z.Ready = v257Pivots.Count(p => p.Scale == "FAST") >= 2;
            v257SnapshotByBar[i] = z;
            // Once the map passes 18000 entries, snapshots more than 15000 bars back are dropped.
            if (v257SnapshotByBar.Count > 18000)
                foreach (int old in v257SnapshotByBar.Keys.Where(k => k < i - 15000).ToList()) v257SnapshotByBar.Remove(old);

            // A structure row is written for a structure event, a sweep or a retest on this bar.
            if (z.StructureEvent != "STRUCT257_NONE" || z.StructureSweepSide != 0 || z.BreakRetestSide != 0)
            {
                if (z.StructureEvent != "STRUCT257_NONE") v257StructureEvents++;
                V257WriteStructureRow(snap, z);
            }
        }

        /// <summary>
        /// Scale, bar and type form the key, so a pivot found again on a later bar is refused and
        /// returns false. The list is trimmed to its last 500 entries once it passes 600. A FAST
        /// pivot also creates a pool that expects a sweep from the other side, and a MIDAS anchor.
        /// </summary>
        private bool V257AddPivot(BarOfSnapshot bar, int detectionBar, int type, string scale)
        {
            string key = scale + "|" + bar.BarIndex.ToString(CultureInfo.InvariantCulture) + "|" + type.ToString(CultureInfo.InvariantCulture);
            if (!v257PivotKeys.Add(key)) return false;
            double price = type > 0 ? bar.High : bar.Low;
            v257Pivots.Add(new V257Pivot { Bar = bar.BarIndex, DetectionBar = detectionBar, Type = type, Price = price, Scale = scale });
            if (v257Pivots.Count > 600) v257Pivots.RemoveRange(0, v257Pivots.Count - 500);
            if (scale != "FAST") return true;
            if (v257PoolKeys.Add(key))
            {
                v257LiquidityPools.Add(new V257LiquidityPool { Id = "POOL" + (v257NextPoolId++).ToString(CultureInfo.InvariantCulture), Type = type > 0 ? "SWING_HIGH" : "SWING_LOW",
                    ExpectedSweepSide = -type, Price = price, CreatedBar = detectionBar, OriginBar = bar.BarIndex });
                v257PoolsCreated++;
            }
            if (v257AnchorKeys.Add(key))
            {
                V257MidasAnchor a = new V257MidasAnchor { Id = "MIDAS" + (v257NextAnchorId++).ToString(CultureInfo.InvariantCulture), Source = type > 0 ? "SWING_HIGH" : "SWING_LOW",
                    Side = -type, AnchorBar = bar.BarIndex, DetectionBar = detectionBar, AnchorPrice = price };
                // The anchor is seeded from the pivot bar up to the bar before detection. The
                // detection bar itself is left out because V257UpdateMidas adds it later in the
                // same update.
                for (int b = bar.BarIndex; b < detectionBar; b++)
                {
                    BarOfSnapshot s = V301GetSnapshot(b);
                    if (s == null) continue;
                    double v = V257BarVolume(s);
                    a.CumPv += (s.High + s.Low + s.Close) / 3.0 * v;
                    a.CumVol += v;
                }
                // Without any seeded volume the anchor's VWAP starts at the pivot price.
                a.Vwap = a.CumVol > 0.0 ? a.CumPv / a.CumVol : price;
                v257MidasAnchors.Add(a);
                v257MidasCreated++;
                V257WriteMidasRow("CREATED", a, V301GetSnapshot(detectionBar - 1) ?? bar);
            }
            return true;
        }

        private void V257AddZone(string kind, int side, double low, double high, int originBar, int detectionBar, double score, string source)
        {
            string key = kind + "|" + side.ToString(CultureInfo.InvariantCulture) + "|" + originBar.ToString(CultureInfo.InvariantCulture);
            // The key is recorded before the width test, so a refused zone with no width still
            // takes its key.
            if (!v257ZoneKeys.Add(key) || high <= low) return;
            V257Zone zone = new V257Zone { Id = kind + (v257NextZoneId++).ToString(CultureInfo.InvariantCulture), Kind = kind, Side = side, Low = low, High = high,
                CreatedBar = detectionBar, OriginBar = originBar, DetectionBar = detectionBar, Score = score, Source = source };
            // The zone is linked to the first active zone of the other kind on the same side that
            // overlaps it, and both get the cross-reference.
            V257Zone overlap = v257Zones.FirstOrDefault(x => x != null && x.Active && x.Kind != kind && x.Side == side && x.Low < high && x.High > low);
            if (overlap != null) { zone.Overlap = overlap.Kind + ":" + overlap.Id; overlap.Overlap = kind + ":" + zone.Id; }
            v257Zones.Add(zone);
            // Every kind other than FVG is counted as an order block.
            if (kind == "FVG") v257FvgCreated++; else v257ObCreated++;
            BarOfSnapshot s = V301GetSnapshot(detectionBar);
            if (s != null) V257WriteZoneRow("CREATED", zone, s);
        }

        // Order block: the last opposite-colour candle before the break.
        private void V257AddOrderBlock(BarOfSnapshot snap, int side)
        {
            // Searches up to ten bars back for the most recent opposite-colour candle; if none is
            // found, no block is made.
            for (int b = snap.BarIndex - 1; b >= snap.BarIndex - 10; b--)
            {
                BarOfSnapshot s = V301GetSnapshot(b);
                if (s == null) continue;
                if (side > 0 ? s.Close < s.Open : s.Close > s.Open)
                {
                    V257AddZone("OB", side, s.Low, s.High, b, snap.BarIndex, Math.Min(100.0, v257LastBreakStructureScore), "LAST_OPPOSITE_CANDLE_BEFORE_" + v257LastBreakEvent);
                    return;
                }
            }
        }

        private void V257UpdatePools(BarOfSnapshot snap, V257Snapshot z)
        {
            V257LiquidityPool nearest = null;
            double best = double.MaxValue;
            foreach (V257LiquidityPool p in v257LiquidityPools)
            {
                // Pools are skipped on their creation bar, so the pivot's own bar cannot trade
                // them.
                if (p == null || !p.Active || snap.BarIndex <= p.CreatedBar) continue;
                double dist = (snap.Close - p.Price) / TickSize;
                p.MaxDistanceTicks = Math.Max(p.MaxDistanceTicks, Math.Abs(dist));
                // A pool is armed once price has been 8 ticks or more away from it.
                if (p.MaxDistanceTicks >= 8.0) p.Armed = true;
                bool traded = snap.High >= p.Price && snap.Low <= p.Price;
                if (traded)
                {
                    p.Touches++;
                    if (p.FirstTouchBar < 0) p.FirstTouchBar = snap.BarIndex;
                    bool beyond = p.Type == "SWING_HIGH" ? snap.Close > p.Price : snap.Close < p.Price;
                    // A traded pool closes either way: TAKEN if the bar closes beyond it, SWEPT if
                    // it closes back, and only a sweep sets the sweep side.
                    p.State = beyond ? "TAKEN" : "SWEPT";
                    p.Active = false;
                    if (!beyond) z.LiquiditySweepSide = p.ExpectedSweepSide;
                }
                else if (snap.BarIndex - p.CreatedBar > 2000) { p.State = "EXPIRED"; p.Active = false; }
                if (p.Active && Math.Abs(dist) < best) { best = Math.Abs(dist); nearest = p; }
            }
            // Inactive pools are dropped 500 bars after creation; active ones expire after 2000.
            v257LiquidityPools.RemoveAll(p => p == null || (!p.Active && snap.BarIndex - p.CreatedBar > 500));
            if (nearest != null)
            {
                z.NearestPoolId = nearest.Id; z.NearestPoolType = nearest.Type; z.NearestPoolPrice = nearest.Price;
                // The nearest distance is signed close minus level, negative when the close is
                // below the pool.
                z.NearestPoolDistanceTicks = (snap.Close - nearest.Price) / TickSize; z.NearestPoolState = nearest.State; z.NearestPoolFirstTouch = nearest.Touches == 0 && nearest.Armed;
            }
        }

        private void V257UpdateZones(BarOfSnapshot snap, V257Snapshot z)
        {
            V257Zone fvg = null, ob = null;
            double bestFvg = double.MaxValue, bestOb = double.MaxValue;
            foreach (V257Zone zone in v257Zones)
            {
                if (zone == null || !zone.Active || snap.BarIndex <= zone.DetectionBar) continue;
                double width = Math.Max(TickSize, zone.High - zone.Low);
                // The distance is 0 inside the zone and signed outside it. The nearest search and
                // the stored nearest distances use its absolute value.
                double dist = snap.Close > zone.High ? (snap.Close - zone.High) / TickSize : (snap.Close < zone.Low ? (snap.Close - zone.Low) / TickSize : 0.0);
                zone.MaxDistanceTicks = Math.Max(zone.MaxDistanceTicks, Math.Abs(dist));
                if (zone.MaxDistanceTicks >= 8.0) zone.Armed = true;
                bool touched = snap.Low <= zone.High && snap.High >= zone.Low;
                string before = zone.State;
                if (touched)
                {
                    zone.Touches++;
                    if (zone.FirstTouchBar < 0) zone.FirstTouchBar = snap.BarIndex;
                    zone.LastTouchBar = snap.BarIndex;
                    // Penetration is measured from the zone's entry side. Example: a bullish zone
                    // 100–102 (width 2) with a bar low of 101 gives 0.5, which is 50% filled.
                    double pen = zone.Side > 0 ? (zone.High - snap.Low) / width : (snap.High - zone.Low) / width;
                    zone.FillPct = Math.Max(zone.FillPct, Math.Max(0.0, Math.Min(1.0, pen)) * 100.0);
                    // A close through the far side invalidates the zone and flips the reaction. A
                    // close back out the near side is RESPECTED and keeps the zone active.
                    bool invalid = zone.Side > 0 ? snap.Close < zone.Low : snap.Close > zone.High;
                    bool respected = zone.Side > 0 ? snap.Close > zone.High : snap.Close < zone.Low;
                    if (invalid) { zone.State = "INVALIDATED"; zone.Active = false; zone.ReactionSide = -zone.Side; }
                    else if (respected) { zone.State = "RESPECTED"; zone.ReactionSide = zone.Side; }
                    else zone.State = zone.FillPct >= 100.0 ? "FILLED" : "TOUCHED";
                }
                else if (snap.BarIndex - zone.CreatedBar > 1000) { zone.State = "EXPIRED"; zone.Active = false; }
                // A row is written only when the state changes and differs from the last logged
                // state.
                if (zone.State != before && zone.LastLoggedState != zone.State) V257WriteZoneRow(zone.State, zone, snap);
                if (!zone.Active) continue;
                if (zone.Kind == "FVG" && Math.Abs(dist) < bestFvg) { bestFvg = Math.Abs(dist); fvg = zone; }
                if (zone.Kind == "OB" && Math.Abs(dist) < bestOb) { bestOb = Math.Abs(dist); ob = zone; }
            }
            v257Zones.RemoveAll(x => x == null || (!x.Active && snap.BarIndex - x.CreatedBar > 500));
            if (fvg != null)
            {
                z.NearestFvgId = fvg.Id; z.NearestFvgSide = fvg.Side; z.NearestFvgLow = fvg.Low; z.NearestFvgHigh = fvg.High; z.NearestFvgDistanceTicks = bestFvg;
                // A first touch means exactly one touch, and it happened on this bar.
                z.NearestFvgState = fvg.State; z.NearestFvgOverlap = fvg.Overlap; z.NearestFvgFirstTouch = fvg.Touches == 1 && fvg.FirstTouchBar == snap.BarIndex;
            }
            if (ob != null)
            {
                z.NearestObId = ob.Id; z.NearestObSide = ob.Side; z.NearestObLow = ob.Low; z.NearestObHigh = ob.High; z.NearestObDistanceTicks = bestOb;
                z.NearestObState = ob.State; z.NearestObOverlap = ob.Overlap; z.NearestObFirstTouch = ob.Touches == 1 && ob.FirstTouchBar == snap.BarIndex;
            }
        }

        private void V257UpdateMidas(BarOfSnapshot snap, V257Snapshot z)
        {
            V257MidasAnchor nearest = null;
            double best = double.MaxValue;
            double v = V257BarVolume(snap);
            foreach (V257MidasAnchor a in v257MidasAnchors)
            {
                if (a == null || !a.Active) continue;
                // Every active anchor adds this bar's typical price times volume, so MIDAS lines
                // advance once per call.
                a.CumPv += (snap.High + snap.Low + snap.Close) / 3.0 * v;
                a.CumVol += v;
                a.Vwap = a.CumPv / a.CumVol;
                double dist = (snap.Close - a.Vwap) / TickSize;
                a.MaxDistanceTicks = Math.Max(a.MaxDistanceTicks, Math.Abs(dist));
                if (a.MaxDistanceTicks >= 8.0) a.Armed = true;
                string before = a.State;
                if (snap.BarIndex > a.DetectionBar && snap.Low <= a.Vwap && snap.High >= a.Vwap)
                {
                    a.Touches++;
                    if (a.FirstTouchBar < 0) a.FirstTouchBar = snap.BarIndex;
                    a.LastTouchBar = snap.BarIndex;
                    // Side is the opposite of the pivot type. Example: a swing-low anchor (side
                    // +1) touched by a bar that closes 5 ticks below its VWAP gives -5 < -4, so it
                    // is BROKEN and deactivated.
                    a.State = a.Side * dist < -4.0 ? "BROKEN" : "TOUCHED";
                    if (a.State == "BROKEN") a.Active = false;
                }
                else if (snap.BarIndex - a.AnchorBar > 2000) { a.State = "EXPIRED"; a.Active = false; }
                if (a.State != before && a.LastLoggedState != a.State) V257WriteMidasRow(a.State, a, snap);
                if (a.Active && Math.Abs(dist) < best) { best = Math.Abs(dist); nearest = a; }
            }
            v257MidasAnchors.RemoveAll(a => a == null || (!a.Active && snap.BarIndex - a.AnchorBar > 500));
            if (nearest != null)
            {
                z.NearestMidasId = nearest.Id; z.NearestMidasSource = nearest.Source; z.NearestMidasSide = nearest.Side; z.NearestMidasVwap = nearest.Vwap;
                z.NearestMidasDistanceTicks = (snap.Close - nearest.Vwap) / TickSize; z.NearestMidasState = nearest.State;
                z.NearestMidasFirstTouch = nearest.Touches == 1 && nearest.FirstTouchBar == snap.BarIndex;
                // Counts active anchors within 4 ticks of the nearest one, itself included.
                z.MidasClusterCount = v257MidasAnchors.Count(a => a != null && a.Active && Math.Abs(a.Vwap - nearest.Vwap) / TickSize <= 4.0);
            }
        }

        // Trendline through the last two rising swing lows (or falling swing highs); regression channel of 20 closes.
        private void V257UpdateTrendlineAndChannel(BarOfSnapshot snap, V257Snapshot z)
        {
            // Takes the last two FAST lows and the last two FAST highs.
            List<V257Pivot> lows = v257Pivots.Where(p => p.Type < 0 && p.Scale == "FAST").Skip(Math.Max(0, v257Pivots.Count(p => p.Type < 0 && p.Scale == "FAST") - 2)).ToList();
            List<V257Pivot> highs = v257Pivots.Where(p => p.Type > 0 && p.Scale == "FAST").Skip(Math.Max(0, v257Pivots.Count(p => p.Type > 0 && p.Scale == "FAST") - 2)).ToList();
            V257Pivot a = null, b = null;
            // Rising lows win when the bias is not bearish; otherwise falling highs are used.
            if (lows.Count == 2 && lows[1].Price > lows[0].Price && v257StructureBias >= 0) { a = lows[0]; b = lows[1]; z.TrendlineSide = 1; }
            else if (highs.Count == 2 && highs[1].Price < highs[0].Price) { a = highs[0]; b = highs[1]; z.TrendlineSide = -1; }
            if (a != null && b.Bar != a.Bar)
            {
                // Linear projection from the second pivot. Example: lows 100 at bar 10 and 102 at
                // bar 20 give 0.2 per bar, so the line is 103 at bar 25.
                double line = b.Price + (b.Price - a.Price) / (b.Bar - a.Bar) * (snap.BarIndex - b.Bar);
                z.TrendlinePrice = line;
                z.TrendlineDistanceTicks = (snap.Close - line) / TickSize;
                bool broken = z.TrendlineSide * (snap.Close - line) < 0;
                z.TrendlineState = broken ? "TL_BROKEN" : "TL_HOLD";
            }
            List<double> closes = new List<double>();
            // Up to the last 20 closes are used and bars without snapshots are skipped; fewer than
            // 10 leaves the channel fields unset.
            for (int k = snap.BarIndex - 19; k <= snap.BarIndex; k++) { BarOfSnapshot s = k == snap.BarIndex ? snap : V301GetSnapshot(k); if (s != null) closes.Add(s.Close); }
            if (closes.Count < 10) return;
            int n = closes.Count;
            // Least squares over the list positions 0..n-1, so skipped bars close up instead of
            // leaving gaps.
            double mx = (n - 1) / 2.0, my = closes.Average(), sxy = 0.0, sxx = 0.0;
            for (int k = 0; k < n; k++) { sxy += (k - mx) * (closes[k] - my); sxx += (k - mx) * (k - mx); }
            double slope = sxx <= 0.0 ? 0.0 : sxy / sxx;
            double maxResid = 0.0;
            for (int k = 0; k < n; k++) maxResid = Math.Max(maxResid, Math.Abs(closes[k] - (my + slope * (k - mx))));
            // The width is twice the largest residual, floored at one tick. The position is 0 at
            // the bottom and 1 at the top, and can go outside that range.
            double center = my + slope * (n - 1 - mx), width = Math.Max(TickSize, 2.0 * maxResid);
            z.ChannelWidthTicks = width / TickSize;
            z.ChannelPosition = (snap.Close - (center - width / 2.0)) / width;
            double slopeTicks = slope / TickSize;
            // The channel counts as sloped at 0.5 ticks per bar or more either way.
            z.ChannelState = slopeTicks >= 0.5 ? "CHANNEL_UP" : slopeTicks <= -0.5 ? "CHANNEL_DOWN" : "CHANNEL_FLAT";
        }

        private void V257WriteStructureRow(BarOfSnapshot snap, V257Snapshot z)
        {
            if (v257StructureWriter == null) return;
            V225WriteRow(v257StructureWriter, new List<string>
            {
                V225ResearchSchemaVersion, v225ResearchRunId, z.StructureEvent != "STRUCT257_NONE" ? "STRUCTURE" : (z.StructureSweepSide != 0 ? "SWEEP" : "BREAK_RETEST"),
                V225T(snap.Time), V225D(snap.Time), V225I(snap.BarIndex), V225I(z.StructureBias), V225I(z.StructureSide), z.StructureEvent, z.StructureVariant,
                V225F(z.StructureScore), V225F(z.ProtectedHigh), V225F(z.ProtectedLow), V225I(z.StructureSweepSide), V225F(z.StructureSweepPrice), z.StructureSweepSource,
                V225I(z.DisplacementSide), V225F(z.DisplacementScore), V225I(z.BreakRetestSide), V225B(z.NewSwingConfirmed), z.SetupTags
            }, 21, "V257_STRUCTURE");
            v257StructureRows++;
        }

        private void V257WriteZoneRow(string eventType, V257Zone zone, BarOfSnapshot snap)
        {
            // The logged state is recorded before the writer check, so repeat suppression works
            // even with logging off.
            zone.LastLoggedState = zone.State;
            if (v257ZoneWriter == null) return;
            V225WriteRow(v257ZoneWriter, new List<string>
            {
                V225ResearchSchemaVersion, v225ResearchRunId, eventType, V225T(snap.Time), V225D(snap.Time), V225I(snap.BarIndex), zone.Id, zone.Kind,
                V225I(zone.Side), V225F(zone.Low), V225F(zone.High), V225I(zone.CreatedBar), V225I(zone.OriginBar), V225I(zone.DetectionBar),
                V225I(snap.BarIndex - zone.CreatedBar), V225F(zone.Score), zone.Source, zone.Overlap, V225B(zone.Armed), V225F(zone.MaxDistanceTicks),
                V225I(zone.Touches), V225I(zone.FirstTouchBar), V225I(zone.LastTouchBar), V225F(zone.FillPct), V225I(zone.ReactionSide), zone.State, V225B(zone.Active), "NONE"
            }, 28, "V257_ZONE");
            v257ZoneRows++;
        }

        private void V257WriteMidasRow(string eventType, V257MidasAnchor a, BarOfSnapshot snap)
        {
            // As for zones, the logged state is updated even when there is no writer.
            a.LastLoggedState = a.State;
            if (v257MidasWriter == null) return;
            V225WriteRow(v257MidasWriter, new List<string>
            {
                V225ResearchSchemaVersion, v225ResearchRunId, eventType, V225T(snap.Time), V225D(snap.Time), V225I(snap.BarIndex), a.Id, a.Source,
                V225I(a.Side), V225I(a.AnchorBar), V225I(a.DetectionBar), V225F(a.AnchorPrice), V225F(a.Vwap), V225F(a.CumVol), V225I(snap.BarIndex - a.AnchorBar),
                V225B(a.Armed), V225F(a.MaxDistanceTicks), V225I(a.Touches), V225I(a.FirstTouchBar), V225I(a.LastTouchBar), a.State, V225B(a.Active), "NONE"
            }, 23, "V257_MIDAS");
            v257MidasRows++;
        }

        // Copies the bar's structure-lab snapshot into the research feature snapshot.
        private void V257AttachResearchFeatures(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            V257Snapshot z;
            // Does nothing when no snapshot is stored for the bar, for example before the lab has
            // run on it or after it was pruned.
            if (snap == null || f == null || !v257SnapshotByBar.TryGetValue(snap.BarIndex, out z) || z == null) return;
            f.V257Ready = z.Ready;
            f.V257InternalStructureSide = z.InternalStructureSide; f.V257InternalStructureEvent = z.InternalStructureEvent; f.V257InternalStructureScore = z.InternalStructureScore;
            f.V257StructureBias = z.StructureBias; f.V257StructureSide = z.StructureSide; f.V257StructureEvent = z.StructureEvent;
            f.V257StructureVariant = z.StructureVariant; f.V257StructureScore = z.StructureScore;
            f.V257ProtectedHigh = z.ProtectedHigh; f.V257ProtectedLow = z.ProtectedLow;
            f.V257StructureSweepSide = z.StructureSweepSide; f.V257StructureSweepPrice = z.StructureSweepPrice; f.V257StructureSweepSource = z.StructureSweepSource;
            f.V257DisplacementSide = z.DisplacementSide; f.V257DisplacementScore = z.DisplacementScore;
            f.V257BreakRetestSide = z.BreakRetestSide; f.V257NewSwingConfirmed = z.NewSwingConfirmed; f.V257LiquiditySweepSide = z.LiquiditySweepSide;
            f.V257NearestPoolId = z.NearestPoolId; f.V257NearestPoolType = z.NearestPoolType; f.V257NearestPoolPrice = z.NearestPoolPrice;
            f.V257NearestPoolDistanceTicks = z.NearestPoolDistanceTicks; f.V257NearestPoolState = z.NearestPoolState; f.V257NearestPoolFirstTouch = z.NearestPoolFirstTouch;
            f.V257NearestFvgId = z.NearestFvgId; f.V257NearestFvgSide = z.NearestFvgSide; f.V257NearestFvgLow = z.NearestFvgLow; f.V257NearestFvgHigh = z.NearestFvgHigh;
            f.V257NearestFvgDistanceTicks = z.NearestFvgDistanceTicks; f.V257NearestFvgState = z.NearestFvgState; f.V257NearestFvgOverlap = z.NearestFvgOverlap; f.V257NearestFvgFirstTouch = z.NearestFvgFirstTouch;
            f.V257NearestObId = z.NearestObId; f.V257NearestObSide = z.NearestObSide; f.V257NearestObLow = z.NearestObLow; f.V257NearestObHigh = z.NearestObHigh;
            f.V257NearestObDistanceTicks = z.NearestObDistanceTicks; f.V257NearestObState = z.NearestObState; f.V257NearestObOverlap = z.NearestObOverlap; f.V257NearestObFirstTouch = z.NearestObFirstTouch;
            f.V257TrendlineSide = z.TrendlineSide; f.V257TrendlineState = z.TrendlineState; f.V257TrendlinePrice = z.TrendlinePrice; f.V257TrendlineDistanceTicks = z.TrendlineDistanceTicks;
            f.V257ChannelState = z.ChannelState; f.V257ChannelPosition = z.ChannelPosition; f.V257ChannelWidthTicks = z.ChannelWidthTicks;
            f.V257NearestMidasId = z.NearestMidasId; f.V257NearestMidasSource = z.NearestMidasSource; f.V257NearestMidasSide = z.NearestMidasSide;
            f.V257NearestMidasVwap = z.NearestMidasVwap; f.V257NearestMidasDistanceTicks = z.NearestMidasDistanceTicks; f.V257NearestMidasState = z.NearestMidasState;
            f.V257NearestMidasFirstTouch = z.NearestMidasFirstTouch; f.V257MidasClusterCount = z.MidasClusterCount;
            f.V257VwapDayType = z.VwapDayType; f.V257VwapDayTypeScore = z.VwapDayTypeScore; f.V257VwapSlopeTicksPerBar = z.VwapSlopeTicksPerBar; f.V257VwapCrossCount = z.VwapCrossCount;
            f.V257SetupTags = z.SetupTags;
        }
        #endregion
    }
}
