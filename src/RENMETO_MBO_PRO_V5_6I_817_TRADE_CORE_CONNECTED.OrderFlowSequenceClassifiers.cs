/*
 * Classifies one bar snapshot of this indicator into pipe-delimited "Key=Value" strings and plain
 * labels: a big-trade class, a liquidity map, a magnet map, an acceptance state and an
 * effort-versus-result class. Later methods take those strings as arguments and combine them into
 * a sequence chain, a primary sequence name, a blocker policy, a research priority and a setup
 * class. Every consumer tests its inputs by case-insensitive substring search, so the exact label
 * texts act as the contract between methods. V202MagnetMapFull calls V202LiquidityMapFull, which
 * calls V202AcceptanceState. Shared inputs are the unifiedContext fields and the snapshots
 * dictionary keyed by bar index.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel.DataAnnotations;
using SharpDX;
using SharpDX.Direct2D1;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Rewrites the result of V201UnifiedBigTradeCore as a fixed-layout
        /// "A_UNIFIED|Src=..|Side=..|Vol=..|Px=..|Thr=..|Score=..|Class=.." string, or a "NO_A"
        /// string when there is no big trade.
        /// </summary>
        private string V202BigTradeFinal(BarOfSnapshot snap)
        {
            // A null snapshot or a non-positive TickSize short-circuits to a NO_A string, so later
            // code never scales by a zero tick.
            if (snap == null || TickSize <= 0) return "NO_A|Src=NO_SNAP|Class=NO_A";
            string a = V201UnifiedBigTradeCore(snap);
            // A NO_A core result is passed through with "|Class=NO_A" appended, so consumers
            // searching for "NO_A" or "Class" still match.
            if (a.StartsWith("NO_A", StringComparison.OrdinalIgnoreCase)) return a + "|Class=NO_A";

            string core = a;
            // Only a leading "A_UNIFIED|" is removed. The token searches below then run on the
            // rest, and the prefix is added back in the returned string.
            if (core.StartsWith("A_UNIFIED|", StringComparison.OrdinalIgnoreCase)) core = core.Substring("A_UNIFIED|".Length);

            bool parent = core.IndexOf("A_PARENT_RECON_TAPE", StringComparison.OrdinalIgnoreCase) >= 0 || core.IndexOf("PARENT_RECON_PROXY", StringComparison.OrdinalIgnoreCase) >= 0;
            bool tape = core.IndexOf("BT_TAPE_PRINT", StringComparison.OrdinalIgnoreCase) >= 0 || core.IndexOf("BT_TAPE_CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0;
            bool price = core.IndexOf("A_TAPE_PRICE_CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0 || core.IndexOf("BT_VAP_FALLBACK", StringComparison.OrdinalIgnoreCase) >= 0;
            bool block = core.IndexOf("A_TRUE_PRINT", StringComparison.OrdinalIgnoreCase) >= 0 || core.IndexOf("BLOCK_PROXY", StringComparison.OrdinalIgnoreCase) >= 0;
            // "BT_TAPE_CLUSTER" sets both tape and cluster. The plain "BT_CLUSTER" test would not
            // match it, because that text is not a substring of it.
            bool cluster = core.IndexOf("BT_CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0 || core.IndexOf("CLUSTER_PROXY", StringComparison.OrdinalIgnoreCase) >= 0 || core.IndexOf("BT_TAPE_CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0;
            bool consistentBA = core.IndexOf("BT_CONSISTENT_BA", StringComparison.OrdinalIgnoreCase) >= 0 || core.IndexOf("CONSISTENT_BA_PROXY", StringComparison.OrdinalIgnoreCase) >= 0;
            bool absorbed = core.IndexOf("BT_ABSORBED", StringComparison.OrdinalIgnoreCase) >= 0;
            bool flip = core.IndexOf("BT_FLIP", StringComparison.OrdinalIgnoreCase) >= 0;
            bool edge = core.IndexOf("BT_EDGE_CONTEXT", StringComparison.OrdinalIgnoreCase) >= 0;
            bool agg = core.IndexOf("BT_AGGRESSIVE", StringComparison.OrdinalIgnoreCase) >= 0;

            string src = "UNKNOWN";
            // The first matching source wins, in this priority order. For example, a core holding
            // both a parent-recon token and "BT_VAP_FALLBACK" yields Src=PARENT, and its class
            // later becomes "BT_PARENT+PRICE".
            if (tape && cluster) src = "TAPE_CLUSTER";
            else if (tape) src = "TAPE_PRINT";
            else if (parent) src = "PARENT";
            else if (cluster) src = "CLUSTER";
            else if (consistentBA) src = "CONSISTENT_BA";
            else if (price) src = "PRICE";
            else if (block) src = "BLOCK";

            string side = V202Field(core, "Side");
            string vol = V202Field(core, "Vol");
            string px = V202Field(core, "Px");
            string thr = V202Field(core, "Thr");
            string score = V202Field(core, "Score");
            // The class starts from the chosen source. Every other flag that was found is appended
            // as a "+" suffix, so one class string records all the evidence. For example,
            // "BT_CLUSTER" plus "BT_ABSORBED" gives "BT_CLUSTER+ABSORBED".
            string cls = src == "UNKNOWN" ? "BT_UNIFIED" : "BT_" + src;
            if (tape && src.IndexOf("TAPE", StringComparison.OrdinalIgnoreCase) < 0) cls += "+TAPE";
            if (price && src != "PRICE") cls += "+PRICE";
            if (block && src != "BLOCK") cls += "+BLOCK";
            if (cluster && src != "CLUSTER") cls += "+CLUSTER";
            if (consistentBA && src != "CONSISTENT_BA") cls += "+CBA";
            if (parent && src != "PARENT") cls += "+PARENT";
            if (agg) cls += "+AGGRESSIVE";
            if (absorbed) cls += "+ABSORBED";
            if (flip) cls += "+FLIP";
            if (edge) cls += "+EDGE";
            // The four numeric fields are parsed and then reformatted through V225F, so the output
            // uses one number format whatever text the core produced.
            double vd = V304ParseDouble(vol), pd = V304ParseDouble(px), td = V304ParseDouble(thr), sd = V304ParseDouble(score);
            return "A_UNIFIED|Src=" + src + "|Side=" + side + "|Vol=" + V225F(vd) +
                "|Px=" + V225F(pd) + "|Thr=" + V225F(td) + "|Score=" + V225F(sd) + "|Class=" + cls;
        }


        /// <summary>
        /// Builds "State|Swept|Result|Pool|Dist" from prior-level, pool, liquidity-map and
        /// recovered-edge tags, together with the sweep data in unifiedContext and the acceptance
        /// state of the bar.
        /// </summary>
        private string V202LiquidityMapFull(BarOfSnapshot snap)
        {
            if (snap == null) return "State=NA|Swept=NONE|Result=NA|Pool=NONE|Dist=999999";
            string prior = V192PriorLevelContext(snap) ?? "NO_PRIOR";
            string pool = V192LiquidityPoolContext(snap) ?? "NO_POOL";
            string liq = V194LiquidityMap(snap) ?? "NO_LIQ";
            string edge = V203RecoveredEdgeTag(snap);
            string sweep = unifiedContext != null ? unifiedContext.SweepTag ?? "NO_SWP" : "NO_SWP";
            int sweepSide = unifiedContext == null ? 0 : unifiedContext.SweepSide;
            string acc = V202AcceptanceState(snap);
            bool failed = acc.IndexOf("FAILED_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0;
            bool reject = acc.IndexOf("REJECT", StringComparison.OrdinalIgnoreCase) >= 0 || acc.IndexOf("BALANCE", StringComparison.OrdinalIgnoreCase) >= 0;
            // "FAILED_ACCEPT" also contains "ACCEPT", so accept is explicitly cleared when failed
            // is set.
            bool accept = acc.IndexOf("ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0 && !failed;
            bool touch = acc.IndexOf("TEST", StringComparison.OrdinalIgnoreCase) >= 0 || acc.IndexOf("BREAK", StringComparison.OrdinalIgnoreCase) >= 0;
            bool hasSweep = V202IsPositiveTag(sweep) && V202HasExactToken(sweep, "SWP", "SWEEP");
            // Only whole tokens are matched here through V202HasExactToken, unlike the substring
            // checks elsewhere. The three groups differ: the edge tag also accepts
            // SDH/SDL/EQH/EQL/POOR/HIGH/LOW, and the pool and liquidity tags also accept
            // BSL/SSL/POOL.
            bool hasPriorRefState = V202HasExactToken(prior, "PDH", "PDL", "PWH", "PWL", "PMH", "PML");
            bool hasEdgeLevelState = V202HasExactToken(edge, "PDH", "PDL", "PWH", "PWL", "PMH", "PML", "SDH", "SDL", "EQH", "EQL", "POOR", "HIGH", "LOW");
            bool hasPoolState = V202HasExactToken(pool, "PDH", "PDL", "PWH", "PWL", "PMH", "PML", "EQH", "EQL", "BSL", "SSL", "POOL") ||
                                V202HasExactToken(liq, "PDH", "PDL", "PWH", "PWL", "PMH", "PML", "EQH", "EQL", "BSL", "SSL", "POOL");
            bool hasReferencedState = hasPriorRefState || hasEdgeLevelState || hasPoolState;
            double dist = V203RecoveredEdgeDistance(snap);
            // Near means within 12 ticks, by either the recovered edge distance or the absolute
            // context edge distance.
            bool near = dist <= 12 || (unifiedContext != null && Math.Abs(unifiedContext.EdgeDistanceTicks) <= 12);

            // A sweep needs all of the following: a referenced level, sweep evidence (a sweep tag
            // or a non-zero sweep side), nearness, and a failed or rejected acceptance. A near
            // level without all of these is only a test, and a far level is only a pool.
            bool swept = hasReferencedState && (hasSweep || sweepSide != 0) && near && (failed || reject);
            bool tested = hasReferencedState && near && !swept;
            bool onlyFar = hasReferencedState && !near;

            string st = swept ? "LIQ_SWEEP" : tested ? "LIQ_TEST" : onlyFar ? "LIQ_POOL" : "LIQ_NONE";
            string norm = "NONE";
            if (swept || tested)
            {
                // The sweep tag is preferred. Otherwise the sign of sweepSide picks the direction,
                // and with neither the label falls back to TEST.
                norm = hasSweep ? sweep : sweepSide > 0 ? "SWEEP_UP" : sweepSide < 0 ? "SWEEP_DOWN" : "TEST";
            }
            string result = "NO_SWEEP";
            if (swept)
            {
                // For a sweep, a failed acceptance ranks above a rejection. SWEEP_TEST is the
                // fallback when neither applies.
                if (failed) result = "FAILED_ACCEPT";
                else if (reject) result = "REJECT";
                else result = "SWEEP_TEST";
            }
            else if (tested)
            {
                if (accept) result = "ACCEPT_TEST";
                else if (touch) result = "TEST";
                else result = "POOL_TOUCH";
            }
            string poolName = "NONE";
            if (hasReferencedState)
            {
                // The pool name takes the first positive tag, in the order recovered edge, pool,
                // prior level, then liquidity map. It stays NONE when no referenced state was
                // found.
                if (V202IsPositiveTag(edge)) poolName = edge;
                else if (V202IsPositiveTag(pool)) poolName = pool;
                else if (V202IsPositiveTag(prior)) poolName = prior;
                else if (V202IsPositiveTag(liq)) poolName = liq;
            }
            // When the recovered distance is 999999, the absolute context edge distance is used
            // instead. Without a context the distance stays 999999. The result is rounded to one
            // decimal.
            double poolDist = dist < 999999 ? dist : unifiedContext == null ? 999999 : Math.Abs(unifiedContext.EdgeDistanceTicks);
            return "State=" + st + "|Swept=" + norm + "|Result=" + result + "|Pool=" + poolName + "|Dist=" + V225F(Math.Round(poolDist, 1));
        }


        /// <summary>
        /// Builds "State|Main|Above|Below|Conflict" for the magnet picture. It picks the main edge,
        /// falls back to the liquidity pool, and then lets any risk or competition conflict
        /// override the state.
        /// </summary>
        private string V202MagnetMapFull(BarOfSnapshot snap)
        {
            if (snap == null) return "State=NA|Main=NO_EDGE|Above=NONE|Below=NONE|Conflict=NA";
            string recoveredEdge = V203RecoveredEdgeTag(snap);
            string edge = unifiedContext != null ? unifiedContext.EdgeTag ?? "NO_EDGE" : "NO_EDGE";
            double edgeDist2 = unifiedContext == null ? 999999 : Math.Abs(unifiedContext.EdgeDistanceTicks);
            // The context edge is replaced by the recovered edge, prefixed "RECOVERED_", when the
            // context has no edge or the edge is more than 120 ticks away, provided the recovered
            // tag is positive. The distance is then switched to the recovered distance.
            if ((V203IsNoEdgeTag(edge) || edgeDist2 > 120) && V202IsPositiveTag(recoveredEdge)) { edge = "RECOVERED_" + recoveredEdge; edgeDist2 = V203RecoveredEdgeDistance(snap); }
            string next = V194NextMagnet(snap) ?? "NONE";
            string risk = V192NearbyEdgeRisk(snap) ?? "NO_RISK";
            string magComp = V195EdgeCompetition(snap) ?? "NO_COMP";
            // The full liquidity map is recomputed here, which also re-runs the acceptance check.
            // Only its Pool value is used.
            string liqFull = V202LiquidityMapFull(snap);
            string poolFallback = V202Field(liqFull, "Pool");
            string st = "MAGNET_CLEAR";
            string conflict = "CLEAR";
            string above = next;
            // Below always carries the edge-competition text, while Above may be replaced below by
            // a pool or main-edge label.
            string below = magComp;
            // The next-magnet text counts as absent when it contains "999999" or "NONE", or is
            // blank.
            bool magNoEdge = next.IndexOf("999999", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             next.IndexOf("NONE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             next.Trim().Length == 0;
            // The pool fallback takes precedence over the main edge, and then only when the pool
            // is positive and either the next magnet is absent or the edge distance passes the
            // V410BtMinLots comparison.
            if (V202IsPositiveTag(poolFallback) && (magNoEdge || edgeDist2 <= V410BtMinLots))
            {
                above = "POOL:" + poolFallback;
                st = "MAGNET_POOL_FALLBACK";
            }
            else if (!V203IsNoEdgeTag(edge))
            {
                // Within 12 ticks the edge is active, and farther away it is the main edge. Above
                // names the edge only when no next magnet exists.
                st = edgeDist2 <= 12 ? "EDGE_ACTIVE" : "MAGNET_MAIN_EDGE";
                if (magNoEdge) above = "MAIN_EDGE:" + edge;
            }
            else st = "MAGNET_MISSING";
            // Any "RISK" text in the nearby-edge risk, or "CONFLICT" text in the competition,
            // overrides every earlier state with MAGNET_CONFLICT and marks the conflict as HARD.
            if (risk.IndexOf("RISK", StringComparison.OrdinalIgnoreCase) >= 0 || magComp.IndexOf("CONFLICT", StringComparison.OrdinalIgnoreCase) >= 0)
            { st = "MAGNET_CONFLICT"; conflict = "HARD"; }
            else if (V202IsPositiveTag(poolFallback) && !V203IsNoEdgeTag(edge) && edgeDist2 <= 12) st = "CONFLUENT_MAGNET";
            return "State=" + st + "|Main=" + edge + "@" + V225F(Math.Round(edgeDist2,1)) + "t|Above=" + above + "|Below=" + below + "|Conflict=" + conflict;
        }

        /// <summary>
        /// Labels how the bar treated the recovered edge, as "AC_&lt;state&gt;@&lt;edgeTag&gt;".
        /// Closes are compared against the edge with a one-tick buffer on each side.
        /// </summary>
        private string V202AcceptanceState(BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0) return "AC_NA";
            string edgeTag;
            double edge, dist;
            if (!V203TryRecoveredEdge(snap, out edgeTag, out edge, out dist)) return "AC_NO_EDGE";
            // A touch means the bar's high–low range spans the edge. The close and wick tests need
            // more than one full tick beyond it. For example, with an edge of 100 and a TickSize
            // of 0.25, a close counts as above only beyond 100.25.
            bool touched = snap.High >= edge && snap.Low <= edge;
            bool closeAbove = snap.Close > edge + TickSize;
            bool closeBelow = snap.Close < edge - TickSize;
            bool wickAbove = snap.High > edge + TickSize;
            bool wickBelow = snap.Low < edge - TickSize;
            int aboveBars = 0, belowBars = 0;
            // Counts closes beyond the buffer over the current bar and up to two earlier bars.
            // Bars missing from snapshots are skipped, so near the start fewer bars are counted.
            for (int i = Math.Max(0, snap.BarIndex - 2); i <= snap.BarIndex; i++)
            {
                BarOfSnapshot s;
                if (snapshots != null && snapshots.TryGetValue(i, out s) && s != null)
                {
                    if (s.Close > edge + TickSize) aboveBars++;
                    if (s.Close < edge - TickSize) belowBars++;
                }
            }
            bool priorAbove = false, priorBelow = false;
            // Looks at up to four bars before the current one, excluding the current bar, for any
            // close on either side of the edge.
            for (int i = Math.Max(0, snap.BarIndex - 4); i < snap.BarIndex; i++)
            {
                BarOfSnapshot s;
                if (snapshots != null && snapshots.TryGetValue(i, out s) && s != null)
                {
                    if (s.Close > edge + TickSize) priorAbove = true;
                    if (s.Close < edge - TickSize) priorBelow = true;
                }
            }
            // The checks run in a fixed order: failed acceptance, then acceptance, then rejection,
            // then test by distance. For example, an earlier close of 100.5 above an edge of 100
            // followed by a current close of 99.5 gives AC_FAILED_ACCEPT_UP even if two recent
            // bars closed above.
            if (priorAbove && closeBelow) return "AC_FAILED_ACCEPT_UP@" + edgeTag;
            if (priorBelow && closeAbove) return "AC_FAILED_ACCEPT_DOWN@" + edgeTag;
            if (aboveBars >= 2) return "AC_ACCEPT_UP@" + edgeTag;
            if (belowBars >= 2) return "AC_ACCEPT_DOWN@" + edgeTag;
            if (touched && wickAbove && closeBelow) return "AC_REJECT_DOWN@" + edgeTag;
            if (touched && wickBelow && closeAbove) return "AC_REJECT_UP@" + edgeTag;
            // A touch or a distance of 2 or less counts as a test. Up to 8 counts as a near test.
            // Anything farther is not tested.
            if (touched || dist <= 2) return "AC_TEST@" + edgeTag;
            if (dist <= 8) return "AC_NEAR_TEST@" + edgeTag;
            return "AC_NOT_TESTED@" + edgeTag;
        }

        /// <summary>
        /// Classifies delta and volume against price progress, from the bar's open, close, high,
        /// low and delta plus the V194EffortResult text.
        /// </summary>
        private string V202EffortResultClass(BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0) return "EVR_NA";
            string ev = V194EffortResult(snap);
            // The range in ticks has a floor of 1, so a zero-range bar cannot make the ratio
            // checks below degenerate.
            double range = Math.Max(1, (snap.High - snap.Low) / TickSize);
            double body = Math.Abs(snap.Close - snap.Open) / TickSize;
            double progress = Math.Abs(snap.Close - snap.Open) / TickSize;
            double force = Math.Abs(snap.Delta);
            double vol = GetBarSnapshotVolume(snap);
            // High effort means an absolute delta of at least 50 or a volume of at least 120.
            bool bigForce = force >= 50 || vol >= 120;
            // For example, a 2-point range at a 0.25 tick is 8 ticks. A 1-tick body with a delta
            // of 60 meets the low-progress test whenever 1 is no more than max(2, 8 ×
            // V410PaceQuietSecFrac), which gives HIGH_EFFORT_NO_RESULT.
            bool lowProgress = progress <= Math.Max(2, range * V410PaceQuietSecFrac);
            // Opposite means the delta and the body point in opposite non-zero directions. A flat
            // body or a zero delta never counts as opposite.
            bool opposite = Math.Sign(snap.Delta) != 0 && Math.Sign(snap.Close - snap.Open) != 0 && Math.Sign(snap.Delta) != Math.Sign(snap.Close - snap.Open);
            if (bigForce && lowProgress) return "HIGH_EFFORT_NO_RESULT";
            if (opposite && bigForce) return "OPPOSITE_EFFORT";
            // The legacy text counts only when it contains "FAIL" but not "NO_FAIL", so a negated
            // label is not read as a failure.
            if (ev.IndexOf("FAIL", StringComparison.OrdinalIgnoreCase) >= 0 && ev.IndexOf("NO_FAIL", StringComparison.OrdinalIgnoreCase) < 0) return "LEGACY_EFFORT_FAIL";
            // Success needs a body of at least 65% of the range and an absolute delta of at least
            // V354LowImpact.
            if (body >= range * 0.65 && force >= V354LowImpact) return "EFFORT_SUCCESS";
            return "EVR_NORMAL";
        }

        /// <summary>
        /// Scores a failed effort on a 0–100 scale. Force is weighted by 0.65, and the score is
        /// highest when progress is smallest relative to the range.
        /// </summary>
        private double V202EffortResultFailScore(BarOfSnapshot snap)
        {
            if (snap == null || TickSize <= 0) return 0;
            double range = Math.Max(1, (snap.High - snap.Low) / TickSize);
            double progress = Math.Abs(snap.Close - snap.Open) / TickSize;
            double force = Math.Abs(snap.Delta);
            double vol = GetBarSnapshotVolume(snap);
            // Delta contributes half its absolute value, capped at V354ChallengeMinForce. Volume
            // contributes one eighth, capped at 30. For example, a delta of 40 and a volume of 160
            // give min(V354ChallengeMinForce, 20) + 20.
            double forceScore = Math.Min(V354ChallengeMinForce, force / 2.0) + Math.Min(30, vol / 8.0);
            // For example, 2 ticks of progress in an 8-tick range leaves 0.75 × V354LowImpact.
            // Progress at or beyond the range gives 0.
            double progScore = Math.Max(0, 1 - (progress / Math.Max(1, range))) * V354LowImpact;
            return Math.Min(100, forceScore * 0.65 + progScore);
        }

        /// <summary>
        /// Chains the states that are present into one "&gt;"-separated token string, in the order
        /// liquidity, big trade, absorption or effort, acceptance.
        /// </summary>
        private string V202SequenceTokens(BarOfSnapshot snap, string bt, string lq, string ac, string evr)
        {
            string seq = "";
            string liqState = V202Field(lq, "State");
            if (string.Equals(liqState, "LIQ_SWEEP", StringComparison.OrdinalIgnoreCase)) seq += "SWEEP>";
            else if (string.Equals(liqState, "LIQ_TEST", StringComparison.OrdinalIgnoreCase)) seq += "LIQ_TEST>";
            if (bt.IndexOf("A_UNIFIED", StringComparison.OrdinalIgnoreCase) >= 0) seq += "BT>";
            if (bt.IndexOf("ABSORBED", StringComparison.OrdinalIgnoreCase) >= 0 || evr.IndexOf("NO_RESULT", StringComparison.OrdinalIgnoreCase) >= 0) seq += "ABSORB_OR_EVR>";
            // FAILED_ACCEPT is tested first because its text also contains ACCEPT.
            if (ac.IndexOf("FAILED_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0) seq += "FAILED_ACCEPT>";
            else if (ac.IndexOf("ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0) seq += "ACCEPT>";
            // The trailing ">" is trimmed. For example, a sweep, a unified big trade and a failed
            // acceptance give "SWEEP>BT>FAILED_ACCEPT". An empty chain becomes NO_SEQUENCE.
            if (seq.EndsWith(">", StringComparison.Ordinal)) seq = seq.Substring(0, seq.Length - 1);
            if (!string.IsNullOrEmpty(seq)) return seq;
            return "NO_SEQUENCE";
        }

        /// <summary>
        /// Maps the component strings to one named sequence through an ordered rule list, where the
        /// first matching rule wins.
        /// </summary>
        private string V202SequencePrimary(BarOfSnapshot snap, int side, string bt, string lq, string ac, string evr)
        {
            string liqState = V202Field(lq, "State");
            bool sweep = string.Equals(liqState, "LIQ_SWEEP", StringComparison.OrdinalIgnoreCase);
            // Here a far pool (LIQ_POOL) counts as a test too, unlike in V202SequenceTokens.
            bool test = string.Equals(liqState, "LIQ_POOL", StringComparison.OrdinalIgnoreCase) || string.Equals(liqState, "LIQ_TEST", StringComparison.OrdinalIgnoreCase);
            bool bigTrade = bt.IndexOf("A_UNIFIED", StringComparison.OrdinalIgnoreCase) >= 0;
            bool flip = bt.IndexOf("FLIP", StringComparison.OrdinalIgnoreCase) >= 0;
            bool edge = bt.IndexOf("EDGE", StringComparison.OrdinalIgnoreCase) >= 0;
            bool cluster = bt.IndexOf("CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0 || bt.IndexOf("PARENT", StringComparison.OrdinalIgnoreCase) >= 0;
            bool absorbed = bt.IndexOf("ABSORBED", StringComparison.OrdinalIgnoreCase) >= 0 || evr.IndexOf("NO_RESULT", StringComparison.OrdinalIgnoreCase) >= 0 || evr.IndexOf("OPPOSITE", StringComparison.OrdinalIgnoreCase) >= 0;
            bool failed = ac.IndexOf("FAILED_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0;
            bool reject = ac.IndexOf("REJECT", StringComparison.OrdinalIgnoreCase) >= 0 || ac.IndexOf("BALANCE", StringComparison.OrdinalIgnoreCase) >= 0;
            bool accept = ac.IndexOf("ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0 && !failed;
            // The magnet map is rebuilt from the snapshot rather than taken as an argument, so it
            // reflects the current unifiedContext.
            string mg = V202MagnetMapFull(snap);
            bool conflict = mg.IndexOf("MAGNET_CONFLICT", StringComparison.OrdinalIgnoreCase) >= 0;
            bool clear = mg.IndexOf("MAGNET_CLEAR", StringComparison.OrdinalIgnoreCase) >= 0 || mg.IndexOf("EDGE_ACTIVE", StringComparison.OrdinalIgnoreCase) >= 0 || mg.IndexOf("CONFLUENT_MAGNET", StringComparison.OrdinalIgnoreCase) >= 0;
            // Sweep patterns are checked before pool, edge and acceptance patterns. For example, a
            // sweep with a failed acceptance and a big trade returns SweepFade even when a flip is
            // also present.
            if (sweep && failed && (bigTrade || absorbed)) return "SweepFade";
            if (sweep && flip) return "LiquidityGrabFlip";
            if (sweep && reject && absorbed) return "SweepAbsorptionReversal";
            if (test && failed && (bigTrade || absorbed)) return "PoolFailedAcceptance";
            if (bigTrade && edge && absorbed && reject) return "EdgeBigTradeAbsorptionReversal";
            if (bigTrade && cluster && accept && clear) return "BreakAcceptContinue";
            if (bigTrade && absorbed && reject) return "AbsorptionReversal";
            if (accept && conflict) return "AcceptedIntoConflict";
            if (accept && clear) return "MagnetContinuation";
            if (absorbed && reject) return "EffortFailReversal";
            if (absorbed && test) return "EffortFailReaction";
            if (test && reject) return "PoolRejection";
            if (bigTrade && edge) return "BigTradeAtEdge";
            // A conflict alone still yields its own context name. BaselineContext is returned only
            // when no rule matched.
            if (conflict) return "MagnetConflictContext";
            return "BaselineContext";
        }

        /// <summary>
        /// Turns the execution blocker into a policy label, split by whether bestEntryR reaches
        /// V250RobustVe15.
        /// </summary>
        private string V202BlockerPolicy(BarOfSnapshot snap, double bestEntryR)
        {
            string blocker = V154ExecutionBlocker(snap);
            // NO_FLOW is checked before NO_EDGE, so a blocker containing both is handled as a flow
            // penalty. Any other blocker text is returned unchanged.
            if (blocker.IndexOf("NO_FLOW", StringComparison.OrdinalIgnoreCase) >= 0)
                return bestEntryR >= V250RobustVe15 ? "FLOW_PENALTY_KEEP_FOR_RESEARCH" : "FLOW_PENALTY_LOW_R";
            if (blocker.IndexOf("NO_EDGE", StringComparison.OrdinalIgnoreCase) >= 0)
                return bestEntryR >= V250RobustVe15 ? "NO_EDGE_RECOVERY_CANDIDATE" : "NO_EDGE_LOW_R";
            return blocker;
        }

        /// <summary>
        /// Picks one research priority from the component strings through ordered rules, where the
        /// first match wins.
        /// </summary>
        private string V202ResearchPriority(BarOfSnapshot snap, int side, double bestEntryR, string bt, string lq, string mg, string ac, string evr, string seq)
        {
            // A missing big trade matters only when the bar still shows an absolute delta of at
            // least 50 or a volume of at least 120, the same thresholds used in
            // V202EffortResultClass.
            if (bt.IndexOf("NO_A", StringComparison.OrdinalIgnoreCase) >= 0 && snap != null && (Math.Abs(snap.Delta) >= 50 || GetBarSnapshotVolume(snap) >= 120)) return "MINE_BIGTRADE_MISSING";
            // Requires some acceptance label other than NOT_TESTED alongside LIQ_NONE.
            if (lq.IndexOf("LIQ_NONE", StringComparison.OrdinalIgnoreCase) >= 0 && (ac.IndexOf("AC_", StringComparison.OrdinalIgnoreCase) >= 0 && ac.IndexOf("NOT_TESTED", StringComparison.OrdinalIgnoreCase) < 0)) return "MINE_LIQUIDITY_RECOVERY";
            if (mg.IndexOf("MAGNET_MISSING", StringComparison.OrdinalIgnoreCase) >= 0) return "MINE_MAGNET_LEVELS";
            if (seq != "BaselineContext" && bestEntryR >= V250RobustVe15) return "MINE_SEQUENCE_EDGE";
            if (evr.IndexOf("NO_RESULT", StringComparison.OrdinalIgnoreCase) >= 0 && bestEntryR >= V250RobustVe15) return "MINE_EVR_REVERSAL";
            // The fixed 3R check runs last, after the rules based on V250RobustVe15.
            if (bestEntryR >= 3) return "MINE_HIGH_R_ENTRY";
            return "MINE_BASELINE";
        }


        /// <summary>
        /// Assigns a setup class. Sequence names are checked first, then acceptance and liquidity
        /// state, then named levels in the pool or edge text, then profile references, then
        /// big-trade and magnet context.
        /// </summary>
        private string V202SetupClassPro(BarOfSnapshot snap, int side, string bt, string lq, string mg, string ac, string evr, string seq)
        {
            string edge = unifiedContext != null ? unifiedContext.EdgeTag ?? "NO_EDGE" : "NO_EDGE";
            // When the context edge is a no-edge tag, the recovered edge tag is used as the
            // reference text.
            if (V203IsNoEdgeTag(edge)) edge = V203RecoveredEdgeTag(snap);
            string reference = edge.ToUpperInvariant();
            if (seq == "SweepFade" || seq == "SweepAbsorptionReversal" || seq == "LiquidityGrabFlip")
                return "LIQUIDITY_SWEEP_REVERSAL";
            if (seq == "PoolFailedAcceptance")
                return "LIQUIDITY_POOL_FAILED_ACCEPT";
            if (seq == "EdgeBigTradeAbsorptionReversal")
                return "EDGE_BIGTRADE_ABSORPTION";
            if (seq == "BigTradeAtEdge")
                return "BIGTRADE_AT_EDGE";
            if (seq == "BreakAcceptContinue" || seq == "MagnetContinuation")
                return "ACCEPTANCE_CONTINUATION";
            // An effort text containing NO_RESULT returns EFFORT_FAIL_REVERSAL whatever the
            // sequence was, as long as no earlier sequence rule matched.
            if (seq == "AbsorptionReversal" || seq == "EffortFailReversal" || evr.IndexOf("NO_RESULT", StringComparison.OrdinalIgnoreCase) >= 0)
                return "EFFORT_FAIL_REVERSAL";
            if (ac.IndexOf("FAILED_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0)
                return "FAILED_ACCEPTANCE_REVERSAL";

            string liqState = V202Field(lq, "State");
            string liqPool = V202Field(lq, "Pool").ToUpperInvariant();
            if (string.Equals(liqState, "LIQ_SWEEP", StringComparison.OrdinalIgnoreCase))
                return "LIQUIDITY_SWEEP_REACTION";
            if (string.Equals(liqState, "LIQ_TEST", StringComparison.OrdinalIgnoreCase) && ac.IndexOf("FAILED_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0)
                return "LIQUIDITY_TEST_FAILED_ACCEPT";
            if ((string.Equals(liqState, "LIQ_POOL", StringComparison.OrdinalIgnoreCase) || string.Equals(liqState, "LIQ_TEST", StringComparison.OrdinalIgnoreCase)) && ac.IndexOf("REJECT", StringComparison.OrdinalIgnoreCase) >= 0)
                return "LIQUIDITY_POOL_REJECTION";

            // These level checks are substring matches on the pool and reference texts, tried in
            // this order. For example, a tag containing both "PDH" and "EQH" returns
            // PDH_REACTION_OR_SWEEP.
            if (liqPool.IndexOf("PDH", StringComparison.OrdinalIgnoreCase) >= 0 || reference.IndexOf("PDH", StringComparison.OrdinalIgnoreCase) >= 0) return "PDH_REACTION_OR_SWEEP";
            if (liqPool.IndexOf("PDL", StringComparison.OrdinalIgnoreCase) >= 0 || reference.IndexOf("PDL", StringComparison.OrdinalIgnoreCase) >= 0) return "PDL_REACTION_OR_SWEEP";
            if (liqPool.IndexOf("PWH", StringComparison.OrdinalIgnoreCase) >= 0 || liqPool.IndexOf("PWL", StringComparison.OrdinalIgnoreCase) >= 0 || reference.IndexOf("PWH", StringComparison.OrdinalIgnoreCase) >= 0 || reference.IndexOf("PWL", StringComparison.OrdinalIgnoreCase) >= 0) return "PRIOR_WEEK_LIQUIDITY_REACTION";
            if (liqPool.IndexOf("PMH", StringComparison.OrdinalIgnoreCase) >= 0 || liqPool.IndexOf("PML", StringComparison.OrdinalIgnoreCase) >= 0 || reference.IndexOf("PMH", StringComparison.OrdinalIgnoreCase) >= 0 || reference.IndexOf("PML", StringComparison.OrdinalIgnoreCase) >= 0) return "PRIOR_MONTH_LIQUIDITY_REACTION";
            if (liqPool.IndexOf("EQH", StringComparison.OrdinalIgnoreCase) >= 0 || liqPool.IndexOf("EQL", StringComparison.OrdinalIgnoreCase) >= 0 || reference.IndexOf("EQH", StringComparison.OrdinalIgnoreCase) >= 0 || reference.IndexOf("EQL", StringComparison.OrdinalIgnoreCase) >= 0) return "EQUAL_HIGH_LOW_LIQUIDITY";
            if (liqPool.IndexOf("POOR", StringComparison.OrdinalIgnoreCase) >= 0 || reference.IndexOf("POOR", StringComparison.OrdinalIgnoreCase) >= 0) return "POOR_EXTREME_REVISIT";

            // Profile references (LVN, HVN, VWAP, POC, then VAH/VAL) come from the edge reference
            // text only, not from the liquidity pool.
            if (reference.IndexOf("LVN", StringComparison.OrdinalIgnoreCase) >= 0) return "LVN_RETURN_OR_BREAKOUT";
            if (reference.IndexOf("HVN", StringComparison.OrdinalIgnoreCase) >= 0) return "HVN_REACTION_RETEST";
            if (reference.IndexOf("VWAP", StringComparison.OrdinalIgnoreCase) >= 0) return "VWAP_REACTION_PULLBACK";
            if (reference.IndexOf("POC", StringComparison.OrdinalIgnoreCase) >= 0) return "POC_REVERSION_RETEST";
            if (reference.IndexOf("VAH", StringComparison.OrdinalIgnoreCase) >= 0 || reference.IndexOf("VAL", StringComparison.OrdinalIgnoreCase) >= 0) return "VALUE_AREA_REACTION";
            if (bt.IndexOf("A_UNIFIED", StringComparison.OrdinalIgnoreCase) >= 0) return "BIGTRADE_CONTEXT_REACTION";
            // Any of these magnet states gives EDGE_RETEST_PULLBACK. RESEARCH_BASELINE_CONTEXT is
            // returned only when no rule matched.
            if (mg.IndexOf("EDGE_ACTIVE", StringComparison.OrdinalIgnoreCase) >= 0 || mg.IndexOf("MAGNET_CLEAR", StringComparison.OrdinalIgnoreCase) >= 0 || mg.IndexOf("MAGNET_POOL_FALLBACK", StringComparison.OrdinalIgnoreCase) >= 0 || mg.IndexOf("CONFLUENT_MAGNET", StringComparison.OrdinalIgnoreCase) >= 0) return "EDGE_RETEST_PULLBACK";
            return "RESEARCH_BASELINE_CONTEXT";
        }

    }

}
