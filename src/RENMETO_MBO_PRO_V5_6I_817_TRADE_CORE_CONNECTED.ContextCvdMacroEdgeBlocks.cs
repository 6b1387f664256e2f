/*
 * Appends JSON fragments to the StringBuilder carried in a V410Ctx: cumulative delta, big-trade
 * and iceberg sources, big-trade repeats, loaded-history metadata, edge, nearest level and
 * structure. Every fragment starts with a comma, so callers append it after an earlier field of an
 * open object. The CVD, big-trade repeat and macro methods keep running state in fields guarded by
 * v410D20Lock and re-emit cached text when asked again for the same minute, bar or day. The edge
 * block caches its whole output per bar and minute in an object published through Volatile. Parts
 * that scan BarsArray or structure state run only when k.OnBarThread is true; other callers get
 * null placeholders and a V410CountOffThread tally. Clock times come from (minute - 1) *
 * V410MboMinuteMs milliseconds, offset by V412H2UnixEpochTicks.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;
using NinjaTrader.Core.FloatingPoint;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Emits the cvd object for the snapshot's minute: session CVD, trading-day key, whether
        /// that day is the first one seen, the day's anchor time, and per-window CVD for three UK
        /// boxes plus one Eastern box. Only a minute at or after the last one advances state: a
        /// repeat of the last minute replays the cached text, and an earlier minute gets a reduced
        /// object flagged ooo.
        /// </summary>
        private void V410D20Cvd(V410Ctx k)
        {
            var sb = k.Sb;
            var la = CultureInfo.InvariantCulture;
            BarOfSnapshot snap = k.Snap;
            AKTradeCoreContextSnapshot x = k.X;
            long minute = k.Minute;
            if (snap == null) { sb.Append(",\"cvd\":null"); return; }
            double scd = snap.SessionCumulativeDelta;
            double d = snap.Delta;
            // The trading-day key falls back to SessionKey, then to empty; the empty key is
            // compared like any other, so snapshots without either key share one day.
            string td = x.TradingDay ?? x.SessionKey ?? "";
            lock (v410D20Lock)
            {
                if (minute == v410D20CvdMin && v410D20CvdJson != null)
                {
                    // Re-eval of the CURRENT minute (rare cascade): identical contribution.
                    sb.Append(v410D20CvdJson);
                    return;
                }
                if (minute < v410D20CvdMin)
                {
                    // Out-of-order minute: do NOT mutate the forward-excess base. Emit honest state.
                    sb.Append(",\"cvd\":{\"session\":").Append(V410D20Num(scd, "0"))
                      .Append(",\"day\":\"").Append(V410EscCore(td)).Append("\",\"ooo\":true}");
                    return;
                }
                // prevMin keeps the value from before this call, so the window steps can tell a
                // first-ever evaluation (still long.MinValue) from a continuing run.
                long prevMin = v410D20CvdMin;
                v410D20CvdMin = minute;
                long anchorUtcMs = (minute - 1) * V410MboMinuteMs;
                if (v410D20CvdFirstTd == null) v410D20CvdFirstTd = td;
                // The anchor is recorded only when the trading-day key changes, so anchor_utc_ms
                // marks the first minute processed for the current day.
                if (td != v410D20CvdTd)
                {
                    v410D20CvdTd = td;
                    v410D20CvdAnchorMs = anchorUtcMs;
                }
                // session_partial is true for every minute of the first trading day seen and false
                // for all later days.
                bool sessionPartial = (td == v410D20CvdFirstTd);

                // ---- time-boxed UK session CVD (UK DST auto; anchors on NY-day-key) ----
                DateTime closeUtc = new DateTime((minute - 1) * V410MboMinuteMs * TimeSpan.TicksPerMillisecond + V412H2UnixEpochTicks,
                    DateTimeKind.Utc);
                int ukDay = int.MinValue, ukMin = -1, ukWin = -1;
                TimeZoneInfo uk = V410D20UkZone();
                if (uk != null)
                {
                    DateTime ukNow = TimeZoneInfo.ConvertTimeFromUtc(closeUtc, uk);
                    // The calendar day is encoded as year*10000 + month*100 + day, and the minute
                    // of day as hour*60 + minute, e.g. 14:35 gives 875.
                    ukDay = ukNow.Year * 10000 + ukNow.Month * 100 + ukNow.Day;
                    ukMin = ukNow.Hour * 60 + ukNow.Minute;
                    // The loop does not stop at the first match, so if window bounds overlap, the
                    // later window wins.
                    for (int i = 0; i <= 2; i++)
                        if (ukMin >= V410D20WinStart[i] && ukMin < V410D20WinEnd[i]) ukWin = i;
                    // A window is marked partial when this is the very first minute processed
                    // (prevMin still long.MinValue) and it falls after the window's start minute,
                    // so earlier minutes of the box were never seen.
                    if (ukWin >= 0)
                        V410D20WinStep(v410D20Win[ukWin], ukDay, td,
                            ukMin > V410D20WinStart[ukWin] && prevMin == long.MinValue, scd, d);
                }
                // NY-day box is fixed Eastern 09:30-16:30 (NOT UK time).
                DateTime etNow = TimeZoneInfo.ConvertTimeFromUtc(closeUtc, V356GEasternTimeZone());
                int etDay = etNow.Year * 10000 + etNow.Month * 100 + etNow.Day;
                int etMin = etNow.Hour * 60 + etNow.Minute;
                // The Eastern box uses index 3 of the same start/end tables, compared against
                // Eastern minutes rather than UK minutes.
                if (etMin >= V410D20WinStart[3] && etMin < V410D20WinEnd[3])
                    V410D20WinStep(v410D20Win[3], etDay, td,
                        etMin > V410D20WinStart[3] && prevMin == long.MinValue, scd, d);

                var ts = new System.Text.StringBuilder(320);
                ts.Append(",\"cvd\":{\"session\":").Append(V410D20Num(scd, "0"))
                  .Append(",\"day\":\"").Append(V410EscCore(td)).Append('"')
                  .Append(",\"session_partial\":").Append(sessionPartial ? "true" : "false")
                  .Append(",\"anchor_utc_ms\":").Append(v410D20CvdAnchorMs.ToString(la))
                  .Append(",\"uk_win\":");
                // uk_win is null when the UK zone could not be resolved; otherwise it names the
                // box holding the current UK minute, or OFF.
                ts.Append(uk != null ? (ukWin == 2 ? "\"NY\"" : ukWin == 1 ? "\"LONDON\"" : ukWin == 0 ? "\"ASIA\"" : "\"OFF\"") : "null");
                for (int i = 0; i < 4; i++)
                {
                    bool isUk = i < 3;
                    int wDay = isUk ? ukDay : etDay;
                    int wMin = isUk ? ukMin : etMin;
                    V410D20Win w = v410D20Win[i];
                    // A window value is reported only for the same calendar day and trading-day
                    // key as the current minute, once its start minute has passed; there is no end
                    // check, so a box's final total stays visible for the rest of that day. UK
                    // values are null if the UK zone is missing.
                    bool live = (!isUk || uk != null) && w.Day == wDay && w.Td == td
                        && wMin >= V410D20WinStart[i] && !double.IsNaN(w.Last);
                    ts.Append(",\"").Append(isUk ? "uk_" : "").Append(V410D20WinName[i]).Append("\":")
                      .Append(live ? V410D20Num(w.Last, "0") : "null");
                }
                ts.Append(",\"partial\":[");
                bool pf = true;
                for (int i = 0; i < 4; i++)
                {
                    bool isUk = i < 3;
                    V410D20Win w = v410D20Win[i];
                    // Lists by name each window that began mid-box (Partial) and still belongs to
                    // the current calendar day and trading day.
                    if (!w.Partial || w.Day != (isUk ? ukDay : etDay) || w.Td != td) continue;
                    if (!pf) ts.Append(',');
                    ts.Append('"').Append(V410D20WinName[i]).Append('"');
                    pf = false;
                }
                ts.Append(']');
                if (uk == null) ts.Append(",\"tz_error\":\"GMT Standard Time\"");
                ts.Append('}');
                // The full fragment is cached so a re-evaluation of the same minute replays it
                // exactly.
                v410D20CvdJson = ts.ToString();
                sb.Append(v410D20CvdJson);
            }
        }

        /// <summary>
        /// Advances one window's CVD. On a new calendar day it restarts with no carry and anchors
        /// at scd - d, so the current bar's own delta counts. When only the trading-day key
        /// changes, the prior total becomes the carry and the anchor resets against the new
        /// session's cumulative delta. Example: scd 1200, d 50 opens at anchor 1150, Last 50; next
        /// minute scd 1300 gives 150; a new trading day with scd 20, d 20 carries 150, anchors at
        /// 0, and gives 170.
        /// </summary>
        private static void V410D20WinStep(V410D20Win win, int day, string td, bool partial, double scd, double d)
        {
            if (win.Day != day)
            {
                win.Day = day;
                win.Td = td;
                win.Carry = 0;
                win.Anchor = scd - d;
                win.Partial = partial;
            }
            else if (win.Td != td)
            {
                // Continuity preserved by carrying the prior total.
                win.Carry = double.IsNaN(win.Last) ? 0 : win.Last;
                win.Td = td;
                win.Anchor = scd - d;
            }
            win.Last = win.Carry + scd - win.Anchor;
        }

        /// <summary>
        /// Writes src with one classification string for the big trade and one for the iceberg,
        /// each derived from the snapshot's quality tag.
        /// </summary>
        private void V410D20Src(V410Ctx k)
        {
            AKTradeCoreContextSnapshot x = k.X;
            k.Sb.Append(",\"src\":{\"bt\":\"").Append(V410D20BtSrc(x))
              .Append("\",\"ice\":\"").Append(V410D20IceSrc(x)).Append("\"}");
        }

        /// <summary>
        /// Classification uses the first matching ordinal, case-sensitive substring, so a tag
        /// containing both PARENT and CLUSTER reports PARENT. No side, a non-positive or NaN
        /// volume, an empty tag or a Q0 prefix all give NONE. The proxy flag is checked only after
        /// PARENT and CLUSTER.
        /// </summary>
        private static string V410D20BtSrc(AKTradeCoreContextSnapshot x)
        {
            if (x.BigTradeSide == 0 || !(x.BigTradeVolume > 0)) return "NONE";
            string q = x.BigTradeQuality ?? "";
            if (q.Length == 0 || q.StartsWith("Q0", StringComparison.Ordinal)) return "NONE";
            if (q.IndexOf("PARENT", StringComparison.Ordinal) >= 0) return "PARENT";
            if (q.IndexOf("CLUSTER", StringComparison.Ordinal) >= 0) return "CLUSTER";
            if (x.BigTradeIsProxy || q.IndexOf("PROXY", StringComparison.Ordinal) >= 0) return "VAP_PROXY";
            return "TAPE_A";
        }

        /// <summary>
        /// Follows the same pattern for icebergs: side 0, or an empty or Q0-prefixed quality, gives
        /// NONE; then VAP, FOOTPRINT and MBP are tested in that order, and anything else is OTHER.
        /// </summary>
        private static string V410D20IceSrc(AKTradeCoreContextSnapshot x)
        {
            if (x.IcebergSide == 0) return "NONE";
            string q = x.IcebergQuality ?? "";
            if (q.Length == 0 || q.StartsWith("Q0", StringComparison.Ordinal)) return "NONE";
            if (q.IndexOf("VAP", StringComparison.Ordinal) >= 0) return "V80_VAP";
            if (q.IndexOf("FOOTPRINT", StringComparison.Ordinal) >= 0) return "FP_PROXY";
            if (q.IndexOf("MBP", StringComparison.Ordinal) >= 0) return "V60_MBP";
            return "OTHER";
        }

        /// <summary>
        /// Reports whether the bar's big trade repeats the previous bar's: same nonzero side,
        /// volume within 1e-9, and previous bar exactly bar - 1. bt_repeat is false with no big
        /// trade, null when the prior bar is not adjacent, and true or false otherwise. A repeat
        /// inherits the earlier event id; any other big trade gets side:minute, e.g. side -1 at
        /// minute 28000 gives -1:28000.
        /// </summary>
        private void V410D20BtRepeat(V410Ctx k)
        {
            var sb = k.Sb;
            AKTradeCoreContextSnapshot x = k.X;
            int bar = x.BarIndex;
            int side = x.BigTradeSide;
            double vol = x.BigTradeVolume;
            string rep, idOut;
            lock (v410D20Lock)
            {
                // An older bar is answered with nulls and leaves state untouched.
                if (bar < v410D20BtBar) { sb.Append(",\"bt_repeat\":null,\"bt_event_id\":null"); return; }
                // Only a move to a new bar shifts current values into previous ones; re-evaluating
                // the same bar keeps the previous bar and overwrites current values, so repeated
                // calls give the same answer.
                if (bar > v410D20BtBar)
                {
                    v410D20BtPrevBar = v410D20BtBar;
                    v410D20BtPrevSide = v410D20BtSide;
                    v410D20BtPrevVol = v410D20BtVol;
                    v410D20BtPrevId = v410D20BtId;
                }
                // The int.MinValue check keeps an unset previous bar from counting as adjacent.
                bool prevBarAdjacent = (v410D20BtPrevBar == bar - 1) && v410D20BtPrevBar != int.MinValue;
                bool rep_b = side != 0 && prevBarAdjacent && v410D20BtPrevSide == side
                    && Math.Abs(v410D20BtPrevVol - vol) < 1e-9;
                rep = side == 0 ? "false" : (prevBarAdjacent ? (rep_b ? "true" : "false") : "null");
                idOut = side == 0 ? null : (rep_b && v410D20BtPrevId != null ? v410D20BtPrevId
                    : side.ToString(CultureInfo.InvariantCulture) + ":" + k.Minute.ToString(CultureInfo.InvariantCulture));
                v410D20BtBar = bar;
                v410D20BtSide = side;
                v410D20BtVol = vol;
                v410D20BtId = idOut;
            }
            sb.Append(",\"bt_repeat\":").Append(rep).Append(",\"bt_event_id\":");
            if (idOut == null) sb.Append("null"); else sb.Append('"').Append(idOut).Append('"');
        }

        /// <summary>
        /// Emits macro_meta for the bar's day key, replaying the cached text while the day key is
        /// unchanged. Building it scans bars and mutates scan state, so off-thread calls and bars
        /// behind the scan position get null. Only a complete scan with a valid day key is cached,
        /// so an incomplete one is retried and resumed on the next call.
        /// </summary>
        private void V410D20MacroMeta(V410Ctx k)
        {
            var sb = k.Sb;
            BarOfSnapshot awin = k.Snap;
            if (awin == null) { sb.Append(",\"macro_meta\":null"); return; }
            DateTime myTd = GetDayKey(awin.Time);
            lock (v410D20Lock)
            {
                if (myTd != DateTime.MinValue && myTd == v410D20MacTd && v410D20MacJson != null)
                {
                    sb.Append(v410D20MacJson);
                    return;
                }
                if (!k.OnBarThread) { V410CountOffThread(); sb.Append(",\"macro_meta\":null"); return; }
                if (awin.BarIndex - 1 < v410D20MacIdx) { sb.Append(",\"macro_meta\":null"); return; }

                bool complete;
                string mm = V410D20MacroBuild(awin.BarIndex, myTd, out complete);
                if (myTd != DateTime.MinValue && mm != null && complete)
                {
                    v410D20MacTd = myTd;
                    v410D20MacJson = mm;
                }
                sb.Append(mm ?? ",\"macro_meta\":null");
            }
        }

        /// <summary>
        /// Counts distinct trading days among loaded primary bars incrementally. Each call resumes
        /// after v410D20MacIdx and scans up to bar - 1, at most V410D20MacroScanCap bars, and sets
        /// complete to false if the cap stops it. A day is counted when its key differs from the
        /// previous counted key, and is pushed into a fixed ring of V410D20MacroRing keys that
        /// drops its oldest entry when full.
        /// </summary>
        private string V410D20MacroBuild(int bar, DateTime td, out bool complete)
        {
            complete = false;
            if (BarsArray == null || BarsArray.Length == 0 || BarsArray[0] == null || bar < 0) return null;
            Bars prim = BarsArray[0];
            // The requested bar itself is never scanned, only the bars before it.
            int endBar = Math.Min(bar - 1, prim.Count - 1);
            int scanned = 0;
            complete = true;
            for (int b = v410D20MacIdx + 1; b <= endBar; b++)
            {
                if (++scanned > V410D20MacroScanCap) { complete = false; break; }
                DateTime dk = GetDayKey(prim.GetTime(b));
                // The scan position advances even for bars with no day key, so those bars are not
                // revisited.
                v410D20MacIdx = b;
                if (dk == DateTime.MinValue || dk == v410D20MacLast) continue;
                v410D20MacLast = dk;
                v410D20MacDays++;
                if (v410D20MacRingN == V410D20MacroRing)
                {
                    Array.Copy(v410D20MacRing, 1, v410D20MacRing, 0, V410D20MacroRing - 1);
                    v410D20MacRingN--;
                }
                v410D20MacRing[v410D20MacRingN++] = dk;
            }
            // Computed once: the first loaded bar's day counts as partial unless that bar's
            // canonical time minus one minute is exactly 18:00 Eastern.
            if (v410D20MacOldestPartial < 0 && prim.Count > 0)
            {
                DateTime ft = prim.GetTime(0);
                v410D20MacOldest = GetDayKey(ft);
                DateTime et0 = TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(V356GCanonicalUtc(ft).AddMinutes(-1.0), DateTimeKind.Utc),
                    V356GEasternTimeZone());
                int m0 = et0.Hour * 60 + et0.Minute;
                v410D20MacOldestPartial = (m0 == 18 * 60) ? 0 : 1;
            }
            // When the newest ring day equals the requested day, it is excluded, so only earlier
            // days are available. Example with a maximum of 3 days: 6 days counted, newest is the
            // requested day, so avail 5, used 3, lastEligIdx = ringN - 2, firstIdx = lastEligIdx -
            // 2.
            bool inc = v410D20MacRingN > 0 && v410D20MacRing[v410D20MacRingN - 1] == td;
            int avail = v410D20MacDays - (inc ? 1 : 0);
            if (avail < 0) avail = 0;
            int used = Math.Min(avail, V410D20MacroMaxDays);
            int lastEligIdx = v410D20MacRingN - 1 - (inc ? 1 : 0);
            int firstIdx = lastEligIdx - (used - 1);
            // firstDay is null when the ring holds fewer usable entries than used, because older
            // days have been shifted out.
            string firstDay = (used > 0 && firstIdx >= 0 && lastEligIdx < v410D20MacRingN)
                ? v410D20MacRing[firstIdx].ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
            // oldest_in_window is true when every available day fits in the window, so the oldest
            // loaded day is its first; only then can a partial oldest day make seed_partial true.
            bool fin = avail <= V410D20MacroMaxDays;
            bool oldP = v410D20MacOldestPartial == 1;

            CultureInfo la = CultureInfo.InvariantCulture;
            var mb = new System.Text.StringBuilder(360);
            // ema50_fallback and warmup compare days used against V410DROP_DIAG and V410MB_DELNEW;
            // warmup is also forced for bar indexes up to 10.
            mb.Append(",\"macro_meta\":{\"days_available\":").Append(avail.ToString(la))
              .Append(",\"days_used\":").Append(used.ToString(la))
              .Append(",\"oldest_day\":").Append(v410D20MacOldest == DateTime.MinValue ? "null"
                  : "\"" + v410D20MacOldest.ToString("yyyy-MM-dd", la) + "\"")
              .Append(",\"oldest_partial\":").Append(v410D20MacOldestPartial < 0 ? "null" : (oldP ? "true" : "false"))
              .Append(",\"oldest_in_window\":").Append(fin ? "true" : "false")
              .Append(",\"window_first_day\":").Append(firstDay == null ? "null" : "\"" + firstDay + "\"")
              .Append(",\"seed_partial\":").Append((fin && oldP) ? "true" : "false")
              .Append(",\"ema_seed\":\"OLDEST_WINDOW_CLOSE\"")
              .Append(",\"ema50_fallback\":").Append(used < V410DROP_DIAG ? "true" : "false")
              .Append(",\"warmup\":").Append((used < V410MB_DELNEW || bar <= 10) ? "true" : "false");
            // An incomplete scan still returns text, flagged scan_incomplete, which the caller
            // emits but does not cache.
            if (!complete) mb.Append(",\"scan_incomplete\":true");
            mb.Append(",\"src\":\"V348_LOADED_BARS\"}");
            return mb.ToString();
        }

        /// <summary>
        /// Emits the edge, struct and naked sections for the bar, reusing one cached copy per bar
        /// index and minute. On a hit, the cached text is appended and the naked span is registered
        /// again at offsets shifted by the builder's current length. The cache is replaced whole
        /// through Volatile, so a reader sees a complete object. Off the bar thread only the edge
        /// part is built, with placeholders for the rest and no caching.
        /// </summary>
        private void V410D21Edge(V410Ctx k)
        {
            if (k == null || k.Sb == null || k.X == null) return;
            System.Text.StringBuilder sb = k.Sb;
            // The bar index comes from the bar snapshot when present, otherwise from the
            // trade-core snapshot.
            int barIdx = k.Snap != null ? k.Snap.BarIndex : k.X.BarIndex;
            V410D21Cache hit = Volatile.Read(ref v410D21Cache);
            if (hit != null && hit.Bar == barIdx && hit.Minute == k.Minute && hit.Text != null)
            {
                int base0 = sb.Length;
                sb.Append(hit.Text);
                if (hit.NakedFrom >= 0 && hit.NakedTo > hit.NakedFrom)
                    k.OptRange(30, "naked", base0 + hit.NakedFrom, base0 + hit.NakedTo, "");
                return;
            }

            int start = sb.Length;
            V410D21AppendEdge(k);
            if (!k.OnBarThread)
            {
                V410CountOffThread();
                sb.Append(",\"struct\":null,\"naked_meta\":{\"state\":\"off_thread\"}");
                return;
            }
            V410D21AppendStruct(k, barIdx);
            int nakedFrom, nakedTo;
            bool complete = V410D21AppendNaked(k, barIdx, out nakedFrom, out nakedTo);
            // Naked offsets are absolute positions in sb; they are stored relative to start so a
            // cache hit can rebase them.
            if (nakedFrom >= 0 && nakedTo > nakedFrom)
                k.OptRange(30, "naked", nakedFrom, nakedTo, "");

            // Only a complete naked section is cached, so an incomplete one is rebuilt on the next
            // call.
            if (complete)
            {
                V410D21Cache fresh = new V410D21Cache();
                fresh.Bar = barIdx;
                fresh.Minute = k.Minute;
                fresh.Text = sb.ToString(start, sb.Length - start);
                fresh.NakedFrom = nakedFrom >= 0 ? nakedFrom - start : -1;
                fresh.NakedTo = nakedTo >= 0 ? nakedTo - start : -1;
                Volatile.Write(ref v410D21Cache, fresh);
            }
        }

        #region V410 D21 edge / structure helpers

        /// <summary>
        /// Copies the twelve session levels, padding with NaN if fewer exist, plus IB high and low
        /// at indexes 12 and 13. The copy is taken under v410Lock so callers read a consistent set
        /// without holding the lock.
        /// </summary>
        private double[] V410SessLevels()
        {
            double[] o = new double[14];
            lock (v410Lock)
            {
                int n = Math.Min(12, v410Sess.Length);
                for (int i = 0; i < n; i++) o[i] = v410Sess[i];
                for (int i = n; i < 12; i++) o[i] = double.NaN;
                o[12] = v410IbH;
                o[13] = v410IbL;
            }
            return o;
        }

        /// <summary>
        /// A usable price is finite and strictly positive; zero and negative values are treated as
        /// missing.
        /// </summary>
        private static bool V410D21Px(double p)
        {
            return !double.IsNaN(p) && !double.IsInfinity(p) && p > 0.0;
        }

        /// <summary>
        /// Returns the distance in ticks from p to the nearer end of [lo, hi], or zero when p is
        /// inside or within one tick of it (the 1.0001 factor absorbs rounding). Example: lo 100,
        /// hi 101, tick 0.25, p 101.75 gives min(1.75, 0.75)/0.25 = 3.
        /// </summary>
        private static double V410D21RangeDist(double p, double lo, double hi, double tick)
        {
            double tol = tick * 1.0001;
            if (p >= lo - tol && p <= hi + tol) return 0.0;
            return Math.Min(Math.Abs(lo - p), Math.Abs(hi - p)) / tick;
        }

        /// <summary>
        /// Returns the UK-clock minute of day at the minute's start time, or -1. The GMT Standard
        /// Time zone is looked up once, and any failure latches v410D21UkTzFail so later calls
        /// return -1 without retrying.
        /// </summary>
        private int V410D21UkMinuteOfBarStart(long minute)
        {
            if (v410D21UkTzFail) return -1;
            try
            {
                if (v410D21UkTz == null)
                    v410D21UkTz = TimeZoneInfo.FindSystemTimeZoneById("GMT Standard Time");
                long startMs = (minute - 1L) * V410MboMinuteMs;
                DateTime startUtc = new DateTime(startMs * TimeSpan.TicksPerMillisecond + V412H2UnixEpochTicks, DateTimeKind.Utc);
                DateTime uk = TimeZoneInfo.ConvertTimeFromUtc(startUtc, v410D21UkTz);
                return uk.Hour * 60 + uk.Minute;
            }
            catch { v410D21UkTzFail = true; return -1; }
        }

        /// <summary>
        /// Writes the edge object: the raw edge tag and price, where they came from, quality and
        /// scores from the unified context, and distances from the bar; then the level or session
        /// price nearest the bar's range.
        /// </summary>
        private void V410D21AppendEdge(V410Ctx k)
        {
            CultureInfo la = CultureInfo.InvariantCulture;
            System.Text.StringBuilder sb = k.Sb;
            AKTradeCoreContextSnapshot x = k.X;
            UnifiedMarketContext c = k.C;
            double tick = k.Tick > 0.0 ? k.Tick : V354PersistenceWeight;

            double barLow = x.Low, barHigh = x.High, barClose = x.Close;
            bool geomOk = V410D21Px(barLow) && V410D21Px(barHigh) && barHigh >= barLow;

            string rtag = x.EdgeTag ?? "NO_EDGE";
            double rprice = x.EdgePrice;
            bool raw = !V203IsNoEdgeTag(rtag) && V410D21Px(rprice);

            string src;
            string cls = c != null ? (c.V132LocationClass ?? "NO_EDGE") : null;
            string q = c != null ? c.EdgeQualityTag : null;
            // An edge counts as recovered by either the quality-tag prefix or the location class;
            // this matters only when the raw edge is valid, otherwise src is NONE.
            bool recovered = (q != null && q.StartsWith("EDGE_RECOVERED", StringComparison.Ordinal))
                             || cls == "RECOVERED_AUCTION_EDGE";
            if (!raw) src = "NONE";
            else src = recovered ? "RECOVERED" : "CORE";

            string kind = null;
            string tf = null;
            bool naked = false;
            if (raw)
            {
                kind = rtag;
                // Only CORE tags are parsed for a prefix: an optional N before D, W or M plus an
                // underscore marks a naked level, then the timeframe letter and underscore are
                // split off. Example: ND_VAH gives naked, tf D, kind VAH; W_POC gives tf W, kind
                // POC; a tag without the timeframe prefix keeps its full text as kind and is never
                // naked.
                if (src == "CORE")
                {
                    int p0 = 0;
                    if (rtag.Length > 3 && rtag[0] == 'N' && (rtag[1] == 'D' || rtag[1] == 'W' || rtag[1] == 'M') && rtag[2] == '_')
                    { naked = true; p0 = 1; }
                    if (rtag.Length > p0 + 2 && (rtag[p0] == 'D' || rtag[p0] == 'W' || rtag[p0] == 'M') && rtag[p0 + 1] == '_')
                    { tf = rtag.Substring(p0, 1); kind = rtag.Substring(p0 + 2); }
                    else naked = false;
                }
            }

            // dist_close_ticks is signed, positive when the edge lies above the close;
            // dist_range_ticks is unsigned and zero inside the bar.
            double dClosePx = (raw && V410D21Px(barClose)) ? (rprice - barClose) / tick : double.NaN;
            double dRangePx = (raw && geomOk) ? V410D21RangeDist(rprice, barLow, barHigh, tick) : double.NaN;

            double nearLim = x.EventNearEdgeTicks;
            // near needs both a distance and a limit; NaN in either gives false.
            bool near = !double.IsNaN(dRangePx) && !double.IsNaN(nearLim) && dRangePx <= nearLim;

            sb.Append(",\"edge\":{\"tag\":\"").Append(V410EscCore(rtag))
              .Append("\",\"price\":").Append(raw ? V410N(rprice) : "null")
              .Append(",\"kind\":").Append(kind == null ? "null" : "\"" + V410EscCore(kind) + "\"")
              .Append(",\"tf\":").Append(tf == null ? "null" : "\"" + tf + "\"")
              .Append(",\"naked\":").Append(naked ? "true" : "false")
              .Append(",\"src\":\"").Append(src).Append('"')
              .Append(",\"loc_class\":").Append(cls == null ? "null" : "\"" + V410EscCore(cls) + "\"")
              .Append(",\"quality\":").Append(c == null ? "null" : "\"" + V410EscCore(c.EdgeQualityTag ?? "NO_EDGE") + "\"")
              .Append(",\"score\":").Append(V410N(Math.Round(x.EdgeScore, 1)))
              .Append(",\"sel_score\":").Append(c == null ? "null" : V410N(Math.Round(c.EdgeScore, 1)))
              .Append(",\"auth_score\":").Append(c == null ? "null" : V410N(Math.Round(c.EdgeAuthorityScore, 1)))
              .Append(",\"cluster_n\":").Append(c == null ? "null" : c.EdgeClusterCount.ToString(la))
              .Append(",\"dist_close_ticks\":").Append(V410N(double.IsNaN(dClosePx) ? double.NaN : Math.Round(dClosePx, 1)))
              .Append(",\"dist_range_ticks\":").Append(V410N(double.IsNaN(dRangePx) ? double.NaN : Math.Round(dRangePx, 1)))
              .Append(",\"near\":").Append(near ? "true" : "false")
              .Append(",\"near_limit\":").Append(V410N(nearLim));

            // Searches for the reference price closest to the bar's range among core levels
            // (skipping the BAR timeframe) and session levels. Strict less-than keeps the first
            // candidate on ties, so core levels win over equally close session levels. n_cand
            // counts every valid price considered.
            string nc = null;
            string ns = null;
            double np = double.NaN;
            double nd = double.MaxValue;
            int cand = 0;
            if (geomOk)
            {
                AKTradeCoreLevelSnapshot[] levs = x.Levels;
                if (levs != null)
                    for (int i = 0; i < levs.Length; i++)
                    {
                        AKTradeCoreLevelSnapshot L = levs[i];
                        if (L == null || string.IsNullOrEmpty(L.Code) || L.Timeframe == "BAR") continue;
                        double p = L.Price;
                        if (!V410D21Px(p)) continue;
                        double d = V410D21RangeDist(p, barLow, barHigh, tick);
                        cand++;
                        if (d < nd) { nd = d; nc = L.Code; np = p; ns = "L"; }
                    }
                double[] sess = V410SessLevels();
                int ukMin = V410D21UkMinuteOfBarStart(k.Minute);
                int etMin = V410EtMinuteOfBarStart(x.SourceUtcNs);
                // Session slots 6 and 7 are never used. The Asia, London and NY highs and lows
                // (0-5) are considered only once the UK clock reaches 08:00, 13:00 and 21:00
                // respectively, and not at all if the UK zone failed. The IB pair (12-13) is
                // considered only between 09:20 and 17:00 Eastern.
                for (int si = 0; si < 14; si++)
                {
                    if (si == 6 || si == 7) continue;
                    if (si < 6)
                    {
                        if (ukMin < 0) continue;
                        int okf = si < 2 ? (8 * 60) : (si < 4 ? (13 * 60) : (21 * 60));
                        if (ukMin < okf) continue;
                    }
                    if (si >= 12 && (etMin < 9 * 60 + 20 || etMin >= 17 * 60)) continue;
                    double p = sess[si];
                    if (!V410D21Px(p)) continue;
                    double d = V410D21RangeDist(p, barLow, barHigh, tick);
                    cand++;
                    if (d < nd) { nd = d; np = p; ns = "S"; nc = V410D21SessCode(si); }
                }
            }
            if (nc == null) sb.Append(",\"nearest\":null");
            else sb.Append(",\"nearest\":{\"code\":\"").Append(V410EscCore(nc))
                   .Append("\",\"price\":").Append(V410N(np))
                   .Append(",\"dist_range_ticks\":").Append(V410N(Math.Round(nd, 1)))
                   .Append(",\"src\":\"").Append(ns).Append("\"}");
            sb.Append(",\"n_cand\":").Append(cand.ToString(la)).Append('}');
        }

        /// <summary>
        /// Maps session slot indexes to codes; unused slots 6 and 7 and out-of-range values give
        /// S:?.
        /// </summary>
        private static string V410D21SessCode(int i)
        {
            switch (i)
            {
                case 0: return "S:ASIA_H"; case 1: return "S:ASIA_L";
                case 2: return "S:LON_H";  case 3: return "S:LON_L";
                case 4: return "S:NY_H";   case 5: return "S:NY_L";
                case 8: return "S:PD_H";   case 9: return "S:PD_L";
                case 10: return "S:PNY_H"; case 11: return "S:PNY_L";
                case 12: return "S:IB_H";  case 13: return "S:IB_L";
            }
            return "S:?";
        }

        /// <summary>
        /// Writes struct from the stored V257 snapshot for this bar when it is ready, plus the last
        /// recorded break, the N-structure fields from the feature snapshot and the V114 state.
        /// Displacement counts only at a score of 65 or more: below that, disp.side is 0 while
        /// raw_side keeps the raw side. event is BREAK_DISP when the structure variant ends with
        /// |DISPLACEMENT.
        /// </summary>
        private void V410D21AppendStruct(V410Ctx k, int bar)
        {
            CultureInfo la = CultureInfo.InvariantCulture;
            System.Text.StringBuilder sb = k.Sb;
            UnifiedMarketContext c = k.C;
            V238ResearchFeatureSnapshot f = k.F;

            V257Snapshot win = null;
            if (bar >= 0) v257SnapshotByBar.TryGetValue(bar, out win);
            bool v257 = win != null && win.Ready;

            sb.Append(",\"struct\":{\"v257\":").Append(v257 ? "true" : "false");
            if (v257)
            {
                // A break is reported only if its bar is not after the current bar and it has a
                // side and a usable level; its age is measured in bars.
                int breakAge = bar - v257LastBreakBar;
                bool breakOk = v257LastBreakSide != 0 && breakAge >= 0 && V410D21Px(v257LastBreakLevel);
                string dispEvt = (win.DisplacementSide != 0 && win.DisplacementScore >= 65.0)
                    ? ((win.StructureVariant ?? "").EndsWith("|DISPLACEMENT", StringComparison.Ordinal) ? "BREAK_DISP" : "DISP")
                    : "NONE";
                sb.Append(",\"evt\":\"").Append(V410EscCore(win.StructureEvent ?? "STRUCT257_NONE")).Append('"')
                  .Append(",\"evt_side\":").Append(win.StructureSide.ToString(la))
                  .Append(",\"evt_score\":").Append(V410N(Math.Round(win.StructureScore, 1)))
                  .Append(",\"variant\":\"").Append(V410EscCore(win.StructureVariant ?? "STRUCT257_NONE")).Append('"')
                  .Append(",\"level\":").Append((win.StructureSide != 0 && breakOk)
                      ? V410N(v257LastBreakLevel) : "null")
                  .Append(",\"bias\":").Append(win.StructureBias.ToString(la))
                  .Append(",\"retest_side\":").Append(win.BreakRetestSide.ToString(la))
                  .Append(",\"new_swing\":").Append(win.NewSwingConfirmed ? "true" : "false")
                  .Append(",\"sweep_side\":").Append(win.StructureSweepSide.ToString(la))
                  .Append(",\"sweep_price\":").Append(win.StructureSweepSide != 0
                      ? V410N(win.StructureSweepPrice) : "null")
                  .Append(",\"int_side\":").Append(win.InternalStructureSide.ToString(la))
                  .Append(",\"int_evt\":\"").Append(V410EscCore(win.InternalStructureEvent ?? "INTERNAL_NONE")).Append('"')
                  .Append(",\"ph\":").Append(V410N(win.ProtectedHigh))
                  .Append(",\"pl\":").Append(V410N(win.ProtectedLow))
                  .Append(",\"disp\":{\"side\":")
                  .Append((win.DisplacementScore >= 65.0 ? win.DisplacementSide : 0).ToString(la))
                  .Append(",\"raw_side\":").Append(win.DisplacementSide.ToString(la))
                  .Append(",\"score\":").Append(V410N(Math.Round(win.DisplacementScore, 1)))
                  .Append(",\"event\":\"").Append(dispEvt).Append("\"}");
                if (breakOk)
                    sb.Append(",\"last_break\":{\"side\":").Append(v257LastBreakSide.ToString(la))
                      .Append(",\"evt\":\"").Append(V410EscCore(v257LastBreakEvent ?? "NONE")).Append('"')
                      .Append(",\"level\":").Append(V410N(v257LastBreakLevel))
                      .Append(",\"age\":").Append(breakAge.ToString(la))
                      .Append(",\"retested\":").Append(v257LastBreakRetested ? "true" : "false")
                      .Append('}');
                else
                    sb.Append(",\"last_break\":null");
            }
            // Without a feature snapshot the N-structure keys are still written, as nulls, so the
            // key set stays fixed.
            if (f != null)
                sb.Append(",\"n_side\":").Append(f.V252NStructureSide.ToString(la))
                  .Append(",\"n_score\":").Append(V410N(Math.Round(f.V252NStructureScore, 1)))
                  .Append(",\"n_age\":").Append(f.V252NStructureAge.ToString(la))
                  .Append(",\"n_tag\":\"").Append(V410EscCore(f.V252NStructureTag ?? "N_NONE")).Append('"');
            else
                sb.Append(",\"n_side\":null,\"n_score\":null,\"n_age\":null,\"n_tag\":null");
            sb.Append(",\"v114_state\":")
              .Append(c == null ? "null" : "\"" + V410EscCore(c.V114StructureState ?? "NONE") + "\"")
              .Append('}');
        }

        /// <summary>
        /// Returns the yyyyMMdd trading day of a primary bar: the time is moved back one minute,
        /// converted to Eastern, then pushed six hours forward, so a bar stamped after 18:00
        /// Eastern belongs to the next date. Example: 18:01 Eastern becomes 18:00, then 00:00 the
        /// next day; 18:00 becomes 17:59 and stays on the same date. Non-UTC times go through
        /// ToUniversalTime, and any exception gives null.
        /// </summary>
        private string V410D21TradingDayOfBar(int barIdx)
        {
            try
            {
                if (barIdx < 0 || BarsArray == null || BarsArray.Length == 0 || BarsArray[0] == null
                    || barIdx >= BarsArray[0].Count) return null;
                DateTime barTime = BarsArray[0].GetTime(barIdx);
                DateTime utc = barTime.Kind == DateTimeKind.Utc ? barTime : barTime.ToUniversalTime();
                DateTime et = TimeZoneInfo.ConvertTimeFromUtc(utc.AddMinutes(-1.0), V356GEasternTimeZone());
                return et.AddHours(6.0).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        #endregion
    }
}
