/*
 * Derives text tags and 0..100 scores for the active auction edge and the bar's setup, from
 * unifiedContext and a bar snapshot. Edge identity feeds timeframe, level and state, which feed
 * edge power. Edge power, setup quality and path quality feed the backtest score, bucket,
 * execution candidate and grade. A second set classifies the bar's reaction at the edge, the
 * recent market state and the setup family, and grades the family into entry and trade-plan
 * strings. Each method returns a neutral value on a null snapshot or context, and pipe-joined
 * strings give keys and reason texts for logs.
 */
#region Using declarations
using System;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V143 edge identity and backtest bucket
        private string V143CleanEdgeTag()
        {
            if (unifiedContext == null || V203IsNoEdgeTag(unifiedContext.EdgeTag)) return "NO_EDGE";
            // Normalises the tag for keys. Example: " pd high " becomes "PD_HIGH".
            return unifiedContext.EdgeTag.Trim().ToUpperInvariant().Replace(' ', '_');
        }

        private string V143EdgeTF(BarOfSnapshot snap)
        {
            if (snap == null) return "TF_NONE";
            V271EdgeIdentity id = V271CurrentEdgeIdentity();
            if (id == null || id.Tag == "NO_EDGE") return "TF_NONE";
            // An explicit timeframe from the identity wins; tag prefixes are used only when it is
            // TF_OTHER, and PM is tested before PW and PD.
            if (id.Tf != "TF_OTHER") return id.Tf;
            // prior/session extremes and session value levels are daily references
            if (id.Tag.StartsWith("PM")) return "TF_MONTHLY";
            if (id.Tag.StartsWith("PW")) return "TF_WEEKLY";
            if (id.Tag.StartsWith("PD") || id.Tag.StartsWith("SD") || id.Level != "LVL_OTHER") return "TF_DAILY";
            return "TF_OTHER";
        }

        private string V143EdgeLevel(BarOfSnapshot snap)
        {
            if (snap == null) return "LVL_NONE";
            V271EdgeIdentity id = V271CurrentEdgeIdentity();
            if (id == null || id.Tag == "NO_EDGE") return "LVL_NONE";
            return V271BroadEdgeLevel(id);
        }

        private string V143EdgeState(BarOfSnapshot snap)
        {
            if (snap == null) return "STATE_NONE";
            V271EdgeIdentity id = V271CurrentEdgeIdentity();
            if (id == null || id.Tag == "NO_EDGE") return "STATE_NONE";
            // The naked flag of the context overrides the identity's own state.
            if (unifiedContext.EdgeIsNaked) return "STATE_NAKED_UNTESTED";
            return id.State;
        }

        // Where the active edge came from (context or recovered) and which edge it is.
        private string V143EdgeSource(BarOfSnapshot snap)
        {
            string tag = V143CleanEdgeTag();
            if (snap == null || tag == "NO_EDGE") return "NO_EDGE";
            // A missing quality tag is treated as empty, so it reads as not recovered unless the
            // location class says so.
            bool recovered = unifiedContext.V132LocationClass == "RECOVERED_AUCTION_EDGE" || (unifiedContext.EdgeQualityTag ?? "").StartsWith("EDGE_RECOVERED");
            return (recovered ? "RECOVERED:" : "CONTEXT:") + tag;
        }

        private double V143EdgePower(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            string tf = V143EdgeTF(snap);
            if (tf == "TF_NONE") return 0.0;
            string level = V143EdgeLevel(snap);
            string state = V143EdgeState(snap);
            // Example: weekly 30 + POC 30 + naked 20 + EdgeScore 60 × 0.1 = 6 gives 86. The
            // EdgeScore part is capped at 10.
            double p = tf == "TF_MONTHLY" ? 40.0 : tf == "TF_WEEKLY" ? 30.0 : tf == "TF_DAILY" ? 20.0 : 10.0;
            if (level == "LVL_POC" || level == "LVL_VAH" || level == "LVL_VAL") p += 30.0;
            else if (level == "LVL_VWAP" || level == "LVL_HVN" || level == "LVL_LVN") p += 20.0;
            else if (level == "LVL_VWAP_BAND") p += 10.0;
            else p += 5.0;
            if (state == "STATE_NAKED_UNTESTED") p += 20.0;
            else if (state == "STATE_DEVELOPING") p += 10.0;
            else p += 5.0;
            p += V136Clamp(unifiedContext.EdgeScore * 0.1, 0.0, 10.0);
            return V136Clamp(p, 0.0, 100.0);
        }

        private double V143BacktestScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            // Example: power 86, setup 70 and path 50 give 34.4 + 28 + 10 = 72.4, which is BT_A.
            // With no direction it becomes 52.4.
            double s = V143EdgePower(snap) * 0.4 + V139SetupQuality(snap) * 0.4 + V144AuctionPathQuality(snap) * 0.2;
            if (V138CandidateDirection(snap) == 0) s -= 20.0;
            return V136Clamp(s, 0.0, 100.0);
        }

        private string V143BacktestBucket(BarOfSnapshot snap)
        {
            // A negative-R stop/target plan rejects the bucket before any score is computed.
            if (V143SLTPClass(snap) == "SLTP_REJECT_NEG_R") return "BT_REJECT_NEG_R";
            double s = V143BacktestScore(snap);
            if (s >= 80.0) return "BT_A_PLUS";
            if (s >= 70.0) return "BT_A";
            if (s >= 60.0) return "BT_B_WATCH";
            return "BT_REJECT";
        }

        private string V143ExecutionCandidate(BarOfSnapshot snap)
        {
            string bucket = V143BacktestBucket(snap);
            int dir = V138CandidateDirection(snap);
            if (dir == 0 || bucket == "BT_REJECT" || bucket == "BT_REJECT_NEG_R") return "NO_V143_EXEC";
            string mode = V138IsReversalEvent(V138BestEventName(snap)) ? "REV" : "CONT";
            // Example result: "BT_A_REV_LONG_WEEKLY_POC".
            return bucket + "_" + mode + "_" + (dir > 0 ? "LONG" : "SHORT") + "_" + V143EdgeTF(snap).Replace("TF_", "") + "_" + V143EdgeLevel(snap).Replace("LVL_", "");
        }

        private string V143ExecutionGrade(BarOfSnapshot snap)
        {
            string bucket = V143BacktestBucket(snap);
            if (bucket == "BT_A_PLUS") return "V143_EXEC_A_PLUS";
            if (bucket == "BT_A") return "V143_EXEC_A";
            if (bucket == "BT_B_WATCH") return "V143_EXEC_B_WATCH";
            return "V143_EXEC_REJECT";
        }

        private string V143SLTPClass(BarOfSnapshot snap)
        {
            int dir = V138CandidateDirection(snap);
            if (snap == null || dir == 0) return "SLTP_NONE";
            double sl = V140SuggestedSLTicks(snap);
            double tp = V140SuggestedTPTicks(snap);
            // Short-circuiting ensures tp / sl runs only when sl > 0; a target under 0.75 × the
            // stop is rejected.
            if (sl <= 0.0 || tp <= 0.0 || tp / sl < 0.75) return "SLTP_REJECT_NEG_R";
            string path = V140PathQuality(snap);
            double r = tp / sl;
            // Example: SL 8 and TP 14 give R 1.75, which is A on a clean path. R 1.2 is B unless
            // the path is a deep pullback win; R 0.9 falls to C.
            if (path.StartsWith("PATH_CLEAN") && r >= 1.5) return "SLTP_A_CLEAN";
            if (r >= 1.0 && path != "PATH_DEEP_PULLBACK_WIN") return "SLTP_B_BALANCED";
            return "SLTP_C_PULLBACK_OK";
        }

        private string V143SetupKey(BarOfSnapshot snap)
        {
            return V143EdgeTF(snap) + "|" + V143EdgeLevel(snap) + "|" + V143EdgeState(snap) + "|" + V138BestEventName(snap) + "|" + V139DeltaRole(snap) + "|" + V143SLTPClass(snap);
        }

        private string V143Reason(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            return "Edge=" + V143EdgeSource(snap)
                + "|Power=" + Math.Round(V143EdgePower(snap), 1)
                + "|Score=" + Math.Round(V143BacktestScore(snap), 1)
                + "|Bucket=" + V143BacktestBucket(snap)
                + "|Exec=" + V143ExecutionCandidate(snap)
                + "|SLTP=" + V143SLTPClass(snap)
                + "|Key=" + CsvSafe(V143SetupKey(snap));
        }
        #endregion

        #region V144 auction edge class
        private string V144AuctionEdgeClass(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "EDGE_NONE";
            string level = V143EdgeLevel(snap);
            if (level == "LVL_NONE") return "EDGE_NONE";
            string tf = V143EdgeTF(snap);
            bool htf = tf == "TF_WEEKLY" || tf == "TF_MONTHLY";
            bool untested = V143EdgeState(snap) == "STATE_NAKED_UNTESTED";
            bool auction = level == "LVL_POC" || level == "LVL_VAH" || level == "LVL_VAL";
            bool core = level == "LVL_VWAP" || level == "LVL_HVN" || level == "LVL_LVN";
            // Weekly or monthly POC/VAH/VAL is elite. A daily or other auction level, or an HTF
            // VWAP/HVN/LVN, is strong. Only a daily VWAP or band gets the low daily class.
            if (htf && auction) return untested ? "EDGE_ELITE_UNTESTED_AUCTION" : "EDGE_ELITE_AUCTION";
            if (auction || (htf && core)) return untested ? "EDGE_STRONG_UNTESTED_CORE" : "EDGE_STRONG_CORE";
            if (tf == "TF_DAILY" && (level == "LVL_VWAP" || level == "LVL_VWAP_BAND")) return "EDGE_LOW_DAILY_VWAP";
            return "EDGE_WEAK_OTHER";
        }

        private double V144AuctionEdgeWeight(BarOfSnapshot snap)
        {
            string cls = V144AuctionEdgeClass(snap);
            double w;
            switch (cls)
            {
                case "EDGE_ELITE_UNTESTED_AUCTION": w = 95.0; break;
                case "EDGE_ELITE_AUCTION": w = 85.0; break;
                case "EDGE_STRONG_UNTESTED_CORE": w = 75.0; break;
                case "EDGE_STRONG_CORE": w = 65.0; break;
                case "EDGE_WEAK_OTHER": w = 40.0; break;
                case "EDGE_LOW_DAILY_VWAP": w = 30.0; break;
                // EDGE_NONE returns 0 at once, so the distance is read only for a real edge class.
                default: return 0.0;
            }
            double dist = unifiedContext.EdgeDistanceTicks;
            if (!double.IsNaN(dist))
            {
                // A NaN distance costs nothing; more than 8 ticks costs 10 and more than 15 costs
                // 20. Example: 12 ticks turns 85 into 75.
                if (dist > 15.0) w -= 20.0;
                else if (dist > 8.0) w -= 10.0;
            }
            return V136Clamp(w, 0.0, 100.0);
        }
        #endregion

        #region V146 reaction, market state and family scoring
        private bool V146TouchesEdge(BarOfSnapshot b, double edge)
        {
            // A bar touches when its range overlaps a band of ±2 ticks around the edge.
            return b != null && b.Low <= edge + 2.0 * TickSize && b.High >= edge - 2.0 * TickSize;
        }

        // Price reaction of the bar at the active edge; "_RT" marks a retest (edge touched in the previous 5 bars).
        private string V146ReactionState(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null || TickSize <= 0) return "NA";
            if (!V191HasValidEdge()) return "NO_EDGE_REACTION";
            double edge = unifiedContext.EdgePrice;
            if (!V146TouchesEdge(snap, edge))
                return Math.Abs(snap.Close - edge) / TickSize <= 8.0 ? "EDGE_APPROACH" : "AWAY_FROM_EDGE";
            bool retest = false;
            // The loop stops at the first touch among the five earlier bars; missing snapshots are
            // skipped.
            for (int off = 1; off <= 5 && !retest; off++)
            {
                BarOfSnapshot p;
                if (snapshots != null && snapshots.TryGetValue(snap.BarIndex - off, out p)) retest = V146TouchesEdge(p, edge);
            }
            string rt = retest ? "_RT" : "";
            // Acceptance is tested before rejection. Example: edge 100, tick 0.25, open 100.5 and
            // close 99.25 is below 99.5, so ACCEPT_DOWN.
            if (snap.Open >= edge && snap.Close < edge - 2.0 * TickSize) return "ACCEPT_DOWN" + rt;
            if (snap.Open <= edge && snap.Close > edge + 2.0 * TickSize) return "ACCEPT_UP" + rt;
            if (snap.Close > edge + TickSize) return "REJECT_UP" + rt;
            if (snap.Close < edge - TickSize) return "REJECT_DOWN" + rt;
            return "EDGE_TEST_BALANCE" + rt;
        }

        private string V146MarketState(BarOfSnapshot snap)
        {
            if (snap == null || snapshots == null || TickSize <= 0) return "NA";
            double hi = snap.High, lo = snap.Low, first = double.NaN;
            // Walks from the oldest of the 20 prior bars, so first holds the open of the oldest
            // snapshot found.
            for (int off = 20; off >= 1; off--)
            {
                BarOfSnapshot p;
                if (!snapshots.TryGetValue(snap.BarIndex - off, out p) || p == null) continue;
                if (double.IsNaN(first)) first = p.Open;
                hi = Math.Max(hi, p.High);
                lo = Math.Min(lo, p.Low);
            }
            if (double.IsNaN(first)) return "STATE_UNKNOWN";
            double rangeTicks = Math.Max(1.0, (hi - lo) / TickSize);
            double netTicks = (snap.Close - first) / TickSize;
            double efficiency = Math.Abs(netTicks) / rangeTicks;
            // Example: range 40 ticks with net +28 gives efficiency 0.7 and at least 20 ticks, so
            // TREND_UP. A non-trend range of 30 ticks or less is BALANCE_TIGHT.
            if (efficiency >= 0.6 && Math.Abs(netTicks) >= 20.0) return netTicks > 0 ? "TREND_UP" : "TREND_DOWN";
            if (rangeTicks <= 30.0) return "BALANCE_TIGHT";
            return "ROTATION_BALANCE";
        }

        private double V146FamilyScore(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return 0.0;
            string family = V146SetupFamily(snap);
            if (family == "FAMILY_NONE") return 0.0;
            // Example: auction score 80 gives 40; a POC reversion +20, HTF +10 and a rejection +15
            // give 85, which grades A_PLUS.
            double s = V144AuctionScore(snap) * 0.5;
            if (family.StartsWith("POC_REVERSION") || family.StartsWith("VAL_REJECTION") || family.StartsWith("VAH_REJECTION")) s += 20.0;
            else if (family.StartsWith("HVN_BOUNCE")) s += 15.0;
            else if (family.StartsWith("VWAP_REACTION") || family.StartsWith("VWAP_BAND_REACTION")) s += 12.0;
            else if (family.StartsWith("LVN_") || family.IndexOf("BREAKOUT") >= 0 || family.IndexOf("ACCEPTANCE") >= 0) s += 8.0;
            else s += 5.0;
            if (family.EndsWith("_HTF")) s += 10.0;
            string reaction = V146ReactionState(snap);
            if (reaction.StartsWith("REJECT")) s += 15.0;
            else if (reaction.StartsWith("ACCEPT")) s -= 10.0;
            if (V146InferDirection(snap) == 0) s -= 15.0;
            return V136Clamp(s, 0.0, 100.0);
        }

        private string V146FamilyGrade(BarOfSnapshot snap)
        {
            double s = V146FamilyScore(snap);
            if (s >= 80.0) return "FAMILY_A_PLUS";
            if (s >= 68.0) return "FAMILY_A";
            if (s >= 55.0) return "FAMILY_B";
            if (s >= 40.0) return "FAMILY_C";
            return "FAMILY_REJECT";
        }

        private string V146BacktestClass(BarOfSnapshot snap)
        {
            if (V146SetupFamily(snap) == "FAMILY_NONE") return "BT_NO_FAMILY";
            string g = V146FamilyGrade(snap);
            if (g == "FAMILY_A_PLUS" || g == "FAMILY_A") return "BT_CORE_TEST";
            if (g == "FAMILY_B") return "BT_WATCH";
            if (g == "FAMILY_C") return "BT_RESEARCH_ONLY";
            return "BT_REJECT";
        }

        private string V146EntryModel(BarOfSnapshot snap)
        {
            if (snap == null || V146FamilyGrade(snap) == "FAMILY_REJECT") return "ENTRY_NONE";
            string r = V146ReactionState(snap);
            // A rejection on a retest needs confirmation; a first-touch rejection uses a micro
            // pullback and an acceptance waits for a break retest.
            if (r.StartsWith("REJECT") && r.EndsWith("_RT")) return "ENTRY_RETEST_CONFIRM";
            if (r.StartsWith("REJECT")) return "ENTRY_MICRO_PULLBACK";
            if (r.StartsWith("ACCEPT")) return "ENTRY_BREAK_RETEST";
            return "ENTRY_WAIT_REACTION";
        }

        private string V146FamilyDNA(BarOfSnapshot snap)
        {
            return V146SetupFamily(snap) + "|" + V143EdgeTF(snap) + "|" + V143EdgeLevel(snap) + "|" + V143EdgeState(snap) + "|" + V146ReactionState(snap) + "|" + V146MarketState(snap) + "|" + V138BestEventName(snap);
        }

        private string V146FamilyStatsKey(BarOfSnapshot snap)
        {
            // Removing "_RT" pools retests with first touches, so each family, reaction and side
            // shares one stats key.
            return V146SetupFamily(snap) + "|" + V146ReactionState(snap).Replace("_RT", "") + "|" + V134SideName(V146InferDirection(snap));
        }

        private string V146TradePlan(BarOfSnapshot snap)
        {
            int dir = V146InferDirection(snap);
            if (snap == null || dir == 0 || V146FamilyGrade(snap) == "FAMILY_REJECT") return "NO_TRADE";
            // Example: "LONG_ENTRY_MICRO_PULLBACK_SL8_TP16", with ticks rounded to whole numbers.
            return (dir > 0 ? "LONG" : "SHORT") + "_" + V146EntryModel(snap) + "_SL" + Math.Round(V145RealisticSLTicks(snap), 0) + "_TP" + Math.Round(V145RealisticTPTicks(snap), 0);
        }

        private string V146Reason(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_CONTEXT";
            return "Family=" + V146SetupFamily(snap)
                + "|Reaction=" + V146ReactionState(snap)
                + "|Market=" + V146MarketState(snap)
                + "|Score=" + Math.Round(V146FamilyScore(snap), 1)
                + "|Grade=" + V146FamilyGrade(snap)
                + "|BT=" + V146BacktestClass(snap)
                + "|Entry=" + V146EntryModel(snap)
                + "|Dir=" + V134SideName(V146InferDirection(snap));
        }
        #endregion
    }
}
