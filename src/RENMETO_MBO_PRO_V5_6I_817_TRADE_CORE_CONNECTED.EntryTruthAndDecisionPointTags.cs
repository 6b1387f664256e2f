/*
 * Ranks and groups signal routes, simulates proxy entries on stored bar snapshots, scores the
 * forward outcome of an entry, and builds the text tags that describe a decision point. All bar
 * walks read the shared snapshots dictionary by consecutive bar index and stop at the first
 * missing or null entry, so a gap ends any scan early. Entry planning picks an entry bar and
 * price, and truth evaluation then measures favourable and adverse travel from that entry. Time
 * helpers turn platform time into Eastern time for the session phase, and the tag helpers are
 * joined with "|" into match keys.
 */
using NinjaTrader.Gui;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Checks run in order and the first match wins, so the more specific VWAP_NYOPEN and
        /// NYLATE_HVN pairs must stay above broader tests. Matching is by ordinal substring on the
        /// upper-cased id, so case does not matter, and a null id becomes "NONE" and scores 100.
        /// For example "vwap_nyopen_response_break_40_80_s" returns 1000. An id with NYLATE_HVN but
        /// none of its listed suffixes falls through to the later single-token checks.
        /// </summary>
        private int V311PortfolioPriority(string routeId, string routeFamily, string routeStage)
        {
            string key = (routeId ?? "NONE").ToUpperInvariant();
            if (key.IndexOf("VWAP_NYOPEN", StringComparison.Ordinal) >= 0 && key.IndexOf("RESPONSE_BREAK_40_80", StringComparison.Ordinal) >= 0) return 1000;
            if (key.IndexOf("VWAP_NYOPEN", StringComparison.Ordinal) >= 0 && key.IndexOf("FAILED_RESPONSE_40_80", StringComparison.Ordinal) >= 0) return 940;
            if (key.IndexOf("VWAP_NYOPEN", StringComparison.Ordinal) >= 0 && key.IndexOf("FAILED_RESPONSE_30_60", StringComparison.Ordinal) >= 0) return 930;
            if (key.IndexOf("VWAP_NYOPEN", StringComparison.Ordinal) >= 0 && key.IndexOf("FAILED_RESPONSE_30_90", StringComparison.Ordinal) >= 0) return 920;
            if (key.IndexOf("VWAP_NYOPEN", StringComparison.Ordinal) >= 0 && key.IndexOf("SWEEP_RECLAIM_40_80", StringComparison.Ordinal) >= 0) return 900;
            if (key.IndexOf("NYLATE_HVN", StringComparison.Ordinal) >= 0 && key.IndexOf("RESPONSE_BREAK_40_80", StringComparison.Ordinal) >= 0) return 820;
            if (key.IndexOf("NYLATE_HVN", StringComparison.Ordinal) >= 0 && key.IndexOf("NEXT_OPEN_25_50", StringComparison.Ordinal) >= 0) return 800;
            if (key.IndexOf("NYLATE_HVN", StringComparison.Ordinal) >= 0 && key.IndexOf("NEXT_OPEN_30_60", StringComparison.Ordinal) >= 0) return 790;
            if (key.IndexOf("ASIA_HVN", StringComparison.Ordinal) >= 0 && key.IndexOf("FAILED_RESPONSE", StringComparison.Ordinal) >= 0) return 760;
            if (key.IndexOf("DBC_MP8", StringComparison.Ordinal) >= 0) return 720;
            if (key.IndexOf("EXR_NYLATE", StringComparison.Ordinal) >= 0) return 700;
            if (key.IndexOf("TAPE_STRICT", StringComparison.Ordinal) >= 0) return 650;
            if (key.IndexOf("ABS_LONG", StringComparison.Ordinal) >= 0) return 250;
            if (key.IndexOf("ABS_SHORT", StringComparison.Ordinal) >= 0) return 240;
            if (key.IndexOf("GAP_PROXY", StringComparison.Ordinal) >= 0) return 200;
            return 100;
        }

        /// <summary>
        /// The window depends only on the group string from V311PortfolioGroup, so any group not
        /// listed here gets the default of 5 bars.
        /// </summary>
        private int V311DedupeWindowBars(string routeId, string routeFamily)
        {
            string g = V311PortfolioGroup(routeId, routeFamily);
            if (g == "P1S_VWAP_NYOPEN_SHORT" || g == "P1L_VWAP_NYOPEN_LONG" || g == "P1X_VWAP_NYOPEN_SIDE_AUDIT") return 5;
            if (g == "P2S_NYLATE_HVN_SHORT" || g == "P2L_NYLATE_HVN_LONG") return 6;
            if (g == "P3S_ASIA_HVN_OFI_SHORT" || g == "P3L_ASIA_HVN_OFI_LONG") return 8;
            if (g == "P4_DBC_MP8_NATIVE_SIDE" || g == "P5S_EXR_NYLATE_SHORT" || g == "P5L_EXR_NYLATE_LONG") return 6;
            if (g == "P6S_TAPE_STRICT_SHORT" || g == "P6L_TAPE_STRICT_LONG") return 8;
            if (g == "B1L_ABS_LONG_BOOSTER" || g == "B1S_ABS_SHORT_AUDIT") return 10;
            return 5;
        }

        /// <summary>
        /// The mirror role needs two things: the group contains LONG and the route id contains
        /// MIRROR in any case. Every group not matched earlier gets the symmetric role.
        /// </summary>
        private string V311PortfolioRole(string routeId, string routeFamily)
        {
            string g = V311PortfolioGroup(routeId, routeFamily);
            if (g == "B1L_ABS_LONG_BOOSTER") return "CONTEXT_BOOSTER_NOT_ENTRY";
            if (g == "B1S_ABS_SHORT_AUDIT") return "CONTEXT_BOOSTER_OR_VETO_AUDIT_NOT_ENTRY";
            if (g == "R1_GAP_CAUSAL_PROXY_NATIVE_SIDE") return "CAUSAL_PROXY_RESEARCH";
            if (g.IndexOf("LONG", StringComparison.Ordinal) >= 0 && (routeId ?? "").ToUpperInvariant().IndexOf("MIRROR", StringComparison.Ordinal) >= 0) return "ENTRY_ROUTE_LONG_MIRROR_SHADOW_QA";
            return "ENTRY_ROUTE_SIDE_SYMMETRIC_SHADOW_QA";
        }

        /// <summary>
        /// Integer division puts three consecutive bars in one bucket, so bars 15 to 17 all give
        /// B3_5. The key also holds the date, side, group and model, so signals collide only when
        /// all of these match. Every null source shares the single key "NO_SOURCE".
        /// </summary>
        private string V311CollisionBucket(BarOfSnapshot src, int side, string portfolioGroup, string model)
        {
            if (src == null)
                return "NO_SOURCE";
            int bucket = src.BarIndex / 3;
            return V225D(src.Time) + "|" + V225I(side) + "|" + (portfolioGroup ?? "NONE") + "|" + (model ?? "NONE") + "|B3_" + V225I(bucket);
        }

        /// <summary>
        /// Uses ten-bar buckets with a literal ALL_ROUTES and no side, group or model, so every
        /// route and side in the same ten bars shares one key. For example bar 27 gives B10_2.
        /// </summary>
        private string V311SinglePositionBucket(BarOfSnapshot src, int side)
        {
            if (src == null)
                return "NO_SOURCE";
            int bucket = src.BarIndex / 10;
            return V225D(src.Time) + "|ALL_ROUTES|B10_" + V225I(bucket);
        }

        /// <summary>
        /// Returns a plan with only ExecutionTag set when there is no source, no snapshot map or a
        /// zero side. Next-open models enter at the following bar's open. Level models place a
        /// target and scan forward for the first bar that reaches it.
        /// </summary>
        private V304EntryPlan V304ResolveEntryPlan(BarOfSnapshot src, int side, string model)
        {
            V304EntryPlan plan = new V304EntryPlan();
            if (src == null || snapshots == null || side == 0)
            {
                plan.ExecutionTag = "NO_SOURCE";
                return plan;
            }
            // A null model is treated as NEXT_OPEN. Trimming and upper-casing let callers pass
            // mixed-case names.
            string m = (model ?? "NEXT_OPEN").Trim().ToUpperInvariant();
            if (m == "NEXT_OPEN" || m == "FAILED_RESPONSE_RECLAIM" || m == "FP_TAPE_HANDOFF_RECLAIM" || m == "SWEEP_RECLAIM_ENTRY")
            {
                BarOfSnapshot nxt;
                // Only the bar directly after the source counts. If it is missing the plan stays
                // untriggered with NO_NEXT_BAR, and no later bar is tried.
                if (snapshots.TryGetValue(src.BarIndex + 1, out nxt) && nxt != null)
                {
                    plan.Triggered = true;
                    plan.EntryBar = nxt.BarIndex;
                    plan.EntryPrice = nxt.Open;
                    plan.ExecutionTag = "NEXT_OPEN_PROXY";
                }
                else plan.ExecutionTag = "NO_NEXT_BAR";
                return plan;
            }
            // RESPONSE_BREAK scans 8 bars and every other level model scans 10, counted from the
            // bar after the source.
            int window = 10;
            if (m == "RESPONSE_BREAK")
                window = 8;
            double tick = TickSize;
            double close = src.Close;
            // The floor of one tick keeps RETRACE_38 away from the close on a zero-range bar. Its
            // target then sits 0.382 tick from the close rather than on it.
            double range = Math.Max(tick, src.High - src.Low);
            double target = double.NaN;
            // Worked case: a long on a tick of 0.25 with close 100.00 gives an MP3 target of
            // 99.25. A bar with High 100.50 gives a RESPONSE_BREAK target of 100.75. HALFBACK_50
            // uses the bar midpoint for either side.
            if (m == "RESPONSE_BREAK")
                target = side > 0 ? src.High + tick : src.Low - tick;
            else if (m == "HALFBACK_50")
                target = (src.High + src.Low) / 2.0;
            else if (m == "RETRACE_38")
                target = side > 0 ? close - range * 0.382 : close + range * 0.382;
            else if (m == "MP3")
                target = side > 0 ? close - 3.0 * tick : close + 3.0 * tick;
            else if (m == "MP5" || m == "LAUNCH_PULLBACK_1BAR")
                target = side > 0 ? close - 5.0 * tick : close + 5.0 * tick;
            else if (m == "MP8")
                target = side > 0 ? close - 8.0 * tick : close + 8.0 * tick;
            else
            {
                // Any model name not listed above still gets a next-open entry, but its tag starts
                // with UNKNOWN_ so such plans can be told apart from the named next-open models.
                BarOfSnapshot nxt;
                if (snapshots.TryGetValue(src.BarIndex + 1, out nxt) && nxt != null)
                {
                    plan.Triggered = true;
                    plan.EntryBar = nxt.BarIndex;
                    plan.EntryPrice = nxt.Open;
                    plan.ExecutionTag = "UNKNOWN_NEXT_OPEN_PROXY";
                }
                else plan.ExecutionTag = "UNKNOWN_NO_NEXT_BAR";
                return plan;
            }
            // Ends at the first missing snapshot, so a gap inside the window leaves the plan
            // untriggered even if later bars would have reached the target.
            for (int off = 1; off <= window; off++)
            {
                BarOfSnapshot x;
                if (!snapshots.TryGetValue(src.BarIndex + off, out x) || x == null)
                    break;
                bool hit = false;
                // A break needs price to trade beyond the target in the trade's direction. The
                // pullback models need price to come back against the side, to the target or past
                // it.
                if (m == "RESPONSE_BREAK")
                    hit = side > 0 ? x.High >= target : x.Low <= target;
                else
                    hit = side > 0 ? x.Low <= target : x.High >= target;
                if (hit)
                {
                    plan.Triggered = true;
                    plan.EntryBar = x.BarIndex;
                    // The fill is recorded at the target level itself rather than at any price of
                    // the triggering bar.
                    plan.EntryPrice = target;
                    plan.ExecutionTag = m + "_TRIGGERED_PROXY";
                    return plan;
                }
            }
            plan.ExecutionTag = m + "_NOT_TRIGGERED_PROXY";
            return plan;
        }

        /// <summary>
        /// Counts the entry bar as bar 1 (h = off + 1), so a horizon of 5 covers the entry bar and
        /// the four bars after it. This differs from V304EvaluateTruth, which starts at the bar
        /// after the signal.
        /// </summary>
        private V304TruthResult V304EvaluateTruthFromEntry(int entryBar, double entry, int side, int horizon, int stopTicks, int targetTicks)
        {
            V304TruthResult t = new V304TruthResult();
            // A NaN entry or a negative bar, as from an untriggered plan, returns the result as
            // constructed. The checks below treat a negative TimeToTP, TimeToSL or OutcomeBar and
            // a NaN Mfe as not yet recorded.
            if (snapshots == null || side == 0 || double.IsNaN(entry) || entryBar < 0)
                return t;
            double mfe = 0.0;
            double mae = 0.0;
            for (int off = 0; off < horizon; off++)
            {
                BarOfSnapshot x;
                if (!snapshots.TryGetValue(entryBar + off, out x) || x == null)
                    break;
                // Travel is measured in ticks from the bar extremes. For a long at 100.00 on a
                // tick of 0.25, a bar with High 102.00 and Low 99.50 gives favor 8 and adverse 2.
                double favor = side > 0 ? (x.High - entry) / TickSize : (entry - x.Low) / TickSize;
                double adverse = side > 0 ? (entry - x.Low) / TickSize : (x.High - entry) / TickSize;
                if (favor > mfe) mfe = favor;
                if (adverse > mae) mae = adverse;
                int h = off + 1;
                // Each checkpoint stores the running maximum up to that bar, so Mfe20 is never
                // below Mfe10.
                if (h == 5) { t.Mfe5 = mfe; t.Mae5 = mae; }
                if (h == 10) { t.Mfe10 = mfe; t.Mae10 = mae; }
                if (h == 20) { t.Mfe20 = mfe; t.Mae20 = mae; }
                if (h == 30) { t.Mfe30 = mfe; t.Mae30 = mae; }
                if (h == 60) { t.Mfe60 = mfe; t.Mae60 = mae; }
                if (h == 120) { t.Mfe120 = mfe; t.Mae120 = mae; }
                bool tpHit = favor >= targetTicks;
                bool slHit = adverse >= stopTicks;
                if (tpHit && t.TimeToTP < 0) t.TimeToTP = h;
                if (slHit && t.TimeToSL < 0) t.TimeToSL = h;
                // Only the first bar that hits is taken as the outcome. The loop still runs to the
                // horizon so MFE/MAE and the other side's hit time keep updating. When both levels
                // are touched on one bar the order inside the bar is unknown, so the result is
                // AMBIGUOUS and scores -1.0 like a stop.
                if ((tpHit || slHit) && t.OutcomeBar < 0)
                {
                    if (tpHit && slHit) t.Outcome = "AMBIGUOUS_BOTH_HIT";
                    else t.Outcome = tpHit ? "TP" : "SL";
                    t.OutcomeBar = entryBar + off;
                    t.StressR = t.Outcome == "TP" ? 2.0 : -1.0;
                }
            }
            // Checkpoints past the data or the horizon take the final running values, so a short
            // horizon copies the same MFE/MAE into every later field.
            if (double.IsNaN(t.Mfe5)) { t.Mfe5 = mfe; t.Mae5 = mae; }
            if (double.IsNaN(t.Mfe10)) { t.Mfe10 = mfe; t.Mae10 = mae; }
            if (double.IsNaN(t.Mfe20)) { t.Mfe20 = mfe; t.Mae20 = mae; }
            if (double.IsNaN(t.Mfe30)) { t.Mfe30 = mfe; t.Mae30 = mae; }
            if (double.IsNaN(t.Mfe60)) { t.Mfe60 = mfe; t.Mae60 = mae; }
            if (double.IsNaN(t.Mfe120)) { t.Mfe120 = mfe; t.Mae120 = mae; }
            // A timeout points at the last bar of the horizon even when the snapshots ran out
            // earlier.
            if (t.OutcomeBar < 0)
            {
                t.Outcome = "TIME";
                t.OutcomeBar = entryBar + horizon - 1;
                t.StressR = 0.0;
            }
            return t;
        }

        /// <summary>
        /// Enters at the signal bar's close and measures from the next bar (off starts at 1), so
        /// the signal bar's own range never counts.
        /// </summary>
        private V304TruthResult V304EvaluateTruth(BarOfSnapshot src, int side, int horizon, int stopTicks, int targetTicks)
        {
            V304TruthResult t = new V304TruthResult();
            if (src == null || snapshots == null || side == 0)
                return t;
            double entry = src.Close;
            double mfe = 0.0;
            double mae = 0.0;
            for (int off = 1; off <= horizon; off++)
            {
                BarOfSnapshot x;
                if (!snapshots.TryGetValue(src.BarIndex + off, out x) || x == null)
                    break;
                double favor = side > 0 ? (x.High - entry) / TickSize : (entry - x.Low) / TickSize;
                double adverse = side > 0 ? (entry - x.Low) / TickSize : (x.High - entry) / TickSize;
                if (favor > mfe) mfe = favor;
                if (adverse > mae) mae = adverse;
                if (off == 5) { t.Mfe5 = mfe; t.Mae5 = mae; }
                if (off == 10) { t.Mfe10 = mfe; t.Mae10 = mae; }
                if (off == 20) { t.Mfe20 = mfe; t.Mae20 = mae; }
                if (off == 30) { t.Mfe30 = mfe; t.Mae30 = mae; }
                if (off == 60) { t.Mfe60 = mfe; t.Mae60 = mae; }
                if (off == 120) { t.Mfe120 = mfe; t.Mae120 = mae; }
                bool tpHit = favor >= targetTicks;
                bool slHit = adverse >= stopTicks;
                if (tpHit && t.TimeToTP < 0) t.TimeToTP = off;
                if (slHit && t.TimeToSL < 0) t.TimeToSL = off;
                if ((tpHit || slHit) && t.OutcomeBar < 0)
                {
                    if (tpHit && slHit) t.Outcome = "AMBIGUOUS_BOTH_HIT";
                    else t.Outcome = tpHit ? "TP" : "SL";
                    t.OutcomeBar = src.BarIndex + off;
                    t.StressR = t.Outcome == "TP" ? 2.0 : -1.0;
                }
            }
            if (double.IsNaN(t.Mfe5)) { t.Mfe5 = mfe; t.Mae5 = mae; }
            if (double.IsNaN(t.Mfe10)) { t.Mfe10 = mfe; t.Mae10 = mae; }
            if (double.IsNaN(t.Mfe20)) { t.Mfe20 = mfe; t.Mae20 = mae; }
            if (double.IsNaN(t.Mfe30)) { t.Mfe30 = mfe; t.Mae30 = mae; }
            if (double.IsNaN(t.Mfe60)) { t.Mfe60 = mfe; t.Mae60 = mae; }
            if (double.IsNaN(t.Mfe120)) { t.Mfe120 = mfe; t.Mae120 = mae; }
            // A timeout here lands on src.BarIndex + horizon, one bar further than the entry-based
            // version because counting starts one bar later.
            if (t.OutcomeBar < 0)
            {
                t.Outcome = "TIME";
                t.OutcomeBar = src.BarIndex + horizon;
                t.StressR = 0.0;
            }
            return t;
        }

        /// <summary>
        /// Returns 0 for null or unparsable text, so a real 0 and a parse failure look the same to
        /// callers.
        /// </summary>
        private int V304ParseInt(string s)
        {
            int x = 0;
            int.TryParse(s, out x);
            return x;
        }

        /// <summary>
        /// Invariant culture with NumberStyles.Any accepts forms such as "1,234.5" or a leading
        /// sign. Failure gives NaN rather than 0 so callers can test for missing values.
        /// </summary>
        private double V304ParseDouble(string s)
        {
            double x = double.NaN;
            if (!double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out x))
                x = double.NaN;
            return x;
        }

        /// <summary>
        /// The 9999 fallback keeps a missing distance out of every "within 8 ticks" test and puts
        /// it in the D26_PLUS bucket.
        /// </summary>
        private double V304EdgeDistanceTicks(BarOfSnapshot snap, V221DecisionAudit a)
        {
            if (a != null && !double.IsNaN(a.EdgeDistanceTicks)) return a.EdgeDistanceTicks;
            return 9999.0;
        }

        private string V304EdgeState(V221DecisionAudit a)
        {
            if (a != null && !string.IsNullOrEmpty(a.V224FrozenEdgeState)) return a.V224FrozenEdgeState;
            return "STATE_NA";
        }

        /// <summary>
        /// Any one of three signals is enough: the three-drive flag, a frozen edge state containing
        /// FIRST, or being within 8 ticks with at least one fresh trigger.
        /// </summary>
        private bool V304FirstTouch(V221DecisionAudit a)
        {
            if (a == null) return false;
            return a.ThreeDriveFirstTouch || (a.V224FrozenEdgeState ?? "").ToUpperInvariant().Contains("FIRST") || (a.EdgeDistanceTicks <= 8.0 && a.FreshTriggerCount > 0);
        }

        /// <summary>
        /// The compact form drops spaces, underscores, hyphens, dots, slashes and colons, so
        /// "VWAP_U1", "vwap-u1" and "VWAP U1" all match. The banded VWAP checks must come before
        /// the plain VWAP test or they would never be reached. The later tests use the uncompacted
        /// text, so SESSION_HIGH still needs its underscore.
        /// </summary>
        private string V304EdgeFamily(string tag)
        {
            string u = (tag ?? "NO_EDGE").ToUpperInvariant();
            string compact = u.Replace(" ", "").Replace("_", "").Replace("-", "").Replace(".", "").Replace("/", "").Replace(":", "");
            if (compact.Contains("VWAPU1") || compact.Contains("VWAPUP1") || u.Contains("VWAP +1") || u.Contains("VWAP+1")) return "VWAP_U1";
            if (compact.Contains("VWAPL1") || compact.Contains("VWAPLOW1") || compact.Contains("VWAPLOWER1") || u.Contains("VWAP -1") || u.Contains("VWAP-1")) return "VWAP_L1";
            if (u.Contains("VWAP")) return "VWAP";
            if (u.Contains("POC")) return "POC";
            if (u.Contains("VAH")) return "VAH";
            if (u.Contains("VAL")) return "VAL";
            if (u.Contains("HVN")) return "HVN";
            if (u.Contains("LVN")) return "LVN";
            if (u.Contains("SESSION_HIGH")) return "SESSION_HIGH";
            if (u.Contains("SESSION_LOW")) return "SESSION_LOW";
            if (u.Contains("EQUAL_HIGH")) return "EQUAL_HIGH";
            if (u.Contains("EQUAL_LOW")) return "EQUAL_LOW";
            return u == "NO_EDGE" ? "NO_EDGE" : "OTHER_EDGE";
        }

        /// <summary>
        /// A M_, W_ or D_ prefix wins over any word inside the tag. For example "D_WEEK_POC" gives
        /// DAY, and a tag with no marker is INTRADAY.
        /// </summary>
        private string V304EdgeTimeframe(string tag)
        {
            string u = (tag ?? "").ToUpperInvariant();
            if (u.StartsWith("M_")) return "MONTH";
            if (u.StartsWith("W_")) return "WEEK";
            if (u.StartsWith("D_")) return "DAY";
            if (u.Contains("MONTH")) return "MONTH";
            if (u.Contains("WEEK")) return "WEEK";
            if (u.Contains("DAY")) return "DAY";
            return "INTRADAY";
        }

        /// <summary>
        /// Resolved once and cached in the field. If the Windows id is not found it falls back to
        /// the platform's configured zone and then to the machine's local zone, and whichever is
        /// found stays cached for later calls.
        /// </summary>
        private TimeZoneInfo V356GEasternTimeZone()
        {
            if (v356gEasternTimeZone != null)
                return v356gEasternTimeZone;
            try { v356gEasternTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
            catch
            {
                try { v356gEasternTimeZone = NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo; }
                catch { v356gEasternTimeZone = TimeZoneInfo.Local; }
            }
            return v356gEasternTimeZone;
        }

        /// <summary>
        /// Reads the input as wall-clock time in the platform's configured zone. A time inside a
        /// spring-forward gap cannot convert, so it is moved one hour later, for example 02:30 to
        /// 03:30. DateTime.MinValue passes through as the "no time" sentinel.
        /// </summary>
        private DateTime V356GCanonicalUtc(DateTime applicationTime)
        {
            if (applicationTime == DateTime.MinValue)
                return DateTime.MinValue;
            try
            {
                TimeZoneInfo source = NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo ?? TimeZoneInfo.Local;
                DateTime value = DateTime.SpecifyKind(applicationTime, DateTimeKind.Unspecified);
                if (source.IsInvalidTime(value))
                    value = value.AddHours(1.0);
                return TimeZoneInfo.ConvertTimeToUtc(value, source);
            }
            catch
            {
                try { return DateTime.SpecifyKind(applicationTime, DateTimeKind.Local).ToUniversalTime(); }
                catch { return DateTime.SpecifyKind(applicationTime, DateTimeKind.Utc); }
            }
        }

        /// <summary>
        /// If any conversion throws, the input is returned unchanged, so the result may still be in
        /// platform time.
        /// </summary>
        private DateTime V356GCanonicalEastern(DateTime applicationTime)
        {
            if (applicationTime == DateTime.MinValue)
                return DateTime.MinValue;
            try
            {
                DateTime utc = V356GCanonicalUtc(applicationTime);
                if (utc.Kind != DateTimeKind.Utc)
                    utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
                return TimeZoneInfo.ConvertTimeFromUtc(utc, V356GEasternTimeZone());
            }
            catch
            {
                return applicationTime;
            }
        }

        /// <summary>
        /// Minutes since Eastern midnight, so 09:30 gives 570. A MinValue input gives 0.
        /// </summary>
        private int V356GCanonicalEasternMinute(DateTime applicationTime)
        {
            DateTime eastern = V356GCanonicalEastern(applicationTime);
            return eastern.Hour * 60 + eastern.Minute;
        }

        private DateTime V356GCanonicalEasternDate(DateTime applicationTime)
        {
            DateTime eastern = V356GCanonicalEastern(applicationTime);
            return eastern == DateTime.MinValue ? DateTime.MinValue : eastern.Date;
        }

        /// <summary>
        /// The fixed cut-offs are 02:00 (120), 08:00 (480), 11:00 (660) and 17:00 (1020), with the
        /// RTH-open and late fields between them. A phase gets no minutes if its bounds are out of
        /// order. A MinValue time maps to minute 0 and so to ASIA_AFTERHOURS.
        /// </summary>
        private string V304SessionPhase(DateTime t)
        {
            int minute = V356GCanonicalEasternMinute(t);
            if (minute < 120) return "ASIA_AFTERHOURS";
            if (minute < 480) return "LONDON_EUROPE";
            if (minute < V259RthOpenMinute) return "COMEX_PRE_OPEN";
            if (minute < 660) return "NY_OPEN";
            if (minute < V259LateMinute) return "NY_MID";
            if (minute < 1020) return "NY_LATE";
            return "AFTER_HOURS";
        }

        /// <summary>
        /// Rejects blanks, the placeholder names, anything with OFF_WINDOW and anything starting
        /// TIME_, so only a descriptive label can become the regime.
        /// </summary>
        private bool V304IsUsefulDiscoveryRegime(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return false;
            string u = s.Trim().ToUpperInvariant();
            if (u == "NONE" || u == "NA" || u == "REG_NA" || u == "AUCT_NA" || u == "TIME_NA")
                return false;
            if (u.Contains("OFF_WINDOW") || u.StartsWith("TIME_"))
                return false;
            return true;
        }

        /// <summary>
        /// Tries the auction tag, then the setup lane, then the time-equilibrium label, and returns
        /// the first useful one trimmed in its own casing. Because TIME_ values are rejected, a
        /// time label shaped like TIME_... never wins.
        /// </summary>
        private string V304Regime(V221DecisionAudit a, V238ResearchFeatureSnapshot f)
        {
            string raw = f == null ? null : f.V294AuctionTag;
            if (V304IsUsefulDiscoveryRegime(raw))
                return raw.Trim();

            string lane = f == null ? null : f.SetupLane;
            if (V304IsUsefulDiscoveryRegime(lane))
                return lane.Trim();

            string time = a == null ? null : a.TimeEquilibrium;
            if (V304IsUsefulDiscoveryRegime(time))
                return time.Trim();

            return "REGIME_NA";
        }

        /// <summary>
        /// Unlike V304Regime, this returns the raw tag as stored, without trimming or filtering.
        /// </summary>
        private string V304AuctionTag(V238ResearchFeatureSnapshot f)
        {
            return f == null ? "AUCT_NA" : (f.V294AuctionTag ?? "AUCT_NA");
        }

        /// <summary>
        /// The proxy is just the bar's full range in ticks and does not depend on side. High 101.00
        /// and Low 100.00 on a tick of 0.25 give 4. The zero floor keeps inverted data from going
        /// negative.
        /// </summary>
        private double V304ForwardRoomProxy(BarOfSnapshot snap, int side)
        {
            if (snap == null) return 0.0;
            return Math.Max((snap.High - snap.Low) / TickSize, 0.0);
        }

        /// <summary>
        /// The first matching cause wins in this fixed order: sweep, tape handoff, footprint
        /// failure, rejection, absorption, edge within 8 ticks, stacked imbalance, then a delta of
        /// 100 or more either way.
        /// </summary>
        private string V304DecisionPointType(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V221DecisionAudit a)
        {
            if (f != null && f.SweepSide != 0) return "SWEEP_RECLAIM_SEED";
            if (f != null && f.V294TapeHandoffSide != 0) return "TAPE_HANDOFF";
            if (f != null && f.V294ExtremeFailureSide != 0) return "FOOTPRINT_FAILURE_RESPONSE";
            if (a != null && a.RejectionTrigger) return "EDGE_REJECT";
            if (a != null && a.AbsorptionTrigger) return "ABSORPTION_RESPONSE";
            if (V304EdgeDistanceTicks(snap, a) <= 8.0) return "EDGE_TOUCH";
            if (f != null && f.V294StackedImbalanceSide != 0) return "STACKED_IMBALANCE_LAUNCH";
            if (Math.Abs(snap.Delta) >= 100.0) return "DELTA_EXTREME";
            return "NONE";
        }

        /// <summary>
        /// Adds points and caps the total at 100. Aligned events give 10 each up to 40. For example
        /// 3 events (30), Q3 quality (20), a tape handoff (15) and a distance of 5 ticks (15) total
        /// 80. A quality string with both Q3 and Q2 earns 30.
        /// </summary>
        private double V304QualityScore(V238ResearchFeatureSnapshot f, V221DecisionAudit a, double dist)
        {
            double s = 0.0;
            if (f != null)
            {
                s += Math.Min(40, f.AlignedTrueEventCount * 10);
                if ((f.SourceQuality ?? "").Contains("Q3")) s += 20.0;
                if ((f.SourceQuality ?? "").Contains("Q2")) s += 10.0;
                if (f.V294TapeHandoffSide != 0) s += 15.0;
                if (f.V294ExtremeFailureSide != 0) s += 10.0;
            }
            if (a != null)
            {
                if (a.FreshTriggerCount > 0) s += 10.0;
                if (a.EventCount > 1) s += 10.0;
            }
            if (dist <= 8.0) s += 15.0;
            return Math.Min(100.0, s);
        }

        /// <summary>
        /// Matches by substring on the decision-point type, so EDGE_REJECT and EDGE_TOUCH share a
        /// list. ABSORPTION_RESPONSE and DELTA_EXTREME get the default. The names match model names
        /// handled in V304ResolveEntryPlan.
        /// </summary>
        private string V304SuggestedEntryModels(string dp, V238ResearchFeatureSnapshot f, V221DecisionAudit a)
        {
            if (dp.Contains("SWEEP")) return "SWEEP_RECLAIM_ENTRY+RESPONSE_BREAK+HALFBACK_50";
            if (dp.Contains("TAPE")) return "FP_TAPE_HANDOFF_RECLAIM+RESPONSE_BREAK";
            if (dp.Contains("FOOTPRINT")) return "FAILED_RESPONSE_RECLAIM+RESPONSE_BREAK";
            if (dp.Contains("EDGE")) return "NEXT_OPEN+RESPONSE_BREAK+HALFBACK_50+RETRACE_38";
            if (dp.Contains("STACKED")) return "LAUNCH_PULLBACK_1BAR+MP3+MP5";
            return "NEXT_OPEN+RESPONSE_BREAK";
        }

        /// <summary>
        /// Two decision points get equal keys only when session phase, regime, edge family, edge
        /// state, distance bucket, decision type and side all agree. Any side that is not positive
        /// is written as S.
        /// </summary>
        private string V304ControlMatchKey(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V221DecisionAudit a, string dp, int side)
        {
            return V304SessionPhase(snap.Time) + "|" +
                   V304Regime(a, f) + "|" +
                   V304EdgeFamily(a != null ? (a.EdgeTag ?? "NO_EDGE") : "NO_EDGE") + "|" +
                   V304EdgeState(a) + "|" +
                   V304DistanceBucket(V304EdgeDistanceTicks(snap, a)) + "|" +
                   dp + "|" + (side > 0 ? "L" : "S");
        }

        /// <summary>
        /// Buckets are inclusive at their upper bound, so 8.0 gives D4_8 and 8.5 gives D9_16. The
        /// 9999 sentinel gives D26_PLUS.
        /// </summary>
        private string V304DistanceBucket(double d)
        {
            if (d <= 3.0) return "D0_3";
            if (d <= 8.0) return "D4_8";
            if (d <= 16.0) return "D9_16";
            if (d <= 25.0) return "D17_25";
            return "D26_PLUS";
        }

        /// <summary>
        /// Lists the active micro causes in a fixed order joined with "+", using each cause's
        /// stored tag except for the tape handoff, which has a fixed name. No active cause gives
        /// NONE.
        /// </summary>
        private string V304MicroCauseStack(V238ResearchFeatureSnapshot f)
        {
            if (f == null) return "NONE";
            List<string> parts = new List<string>();
            if (f.V294ExtremeFailureSide != 0) parts.Add(f.V294ExtremeFailureTag);
            if (f.V294TapeSequenceSide != 0) parts.Add(f.V294TapeSequenceTag);
            if (f.V294TapeHandoffSide != 0) parts.Add("TAPE_HANDOFF");
            if (f.V294StackedImbalanceSide != 0) parts.Add(f.V294StackedImbalanceTag);
            if (f.SweepSide != 0) parts.Add(f.SweepTag);
            if (f.RejectionSide != 0) parts.Add(f.RejectionTag);
            return parts.Count == 0 ? "NONE" : string.Join("+", parts);
        }
    }
}
