/*
 * Builds a once-per-minute structure-context JSON fragment for the indicator, covering a 12-bar
 * liquidity sweep check, 15-minute swing structure, UK-clock session ranges with prior-day
 * carry-over, and the ET Initial Balance. Rolling bar lists, session arrays and a per-minute
 * result cache are held in fields and changed only under v410Lock. The helpers that follow keep
 * atomic per-category error counters and track which thread is running bar processing. They also
 * escape text for JSON, check generated JSON with a small state machine, and trim oversized
 * payloads by splicing out registered optional ranges. Sweep marks are written to and read from
 * one-line JSON. V410AppendTouchAndStruct joins the touch block and this fragment into a payload
 * builder, registering the touch "started" array as trimmable.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using System.Globalization;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using NinjaTrader.NinjaScript.Indicators;
#endregion

namespace NinjaTrader.NinjaScript.Indicators {
public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator {


// ------------------------------------------------------------------
// v4.1.0 - UK/ET cross-market context. The structure JSON is computed
// once per minute (memoised) and reused by later callers.
// ------------------------------------------------------------------



// Session group indices: 0/1 ASIA (00:00-08:00 UK), 2/3 LONDON
// (08:00-13:00), 4/5 NY (13:00-21:00).
// Slots 6..11: day + prior-day.












// ------------------------------------------------------------------
// Period structure (v4.1.1 context) - computed ONCE per minute and
// memoised, so repeated callers get the same fragment.
// ------------------------------------------------------------------
private string V410StructJson(AKTradeCoreContextSnapshot x, long minute) {
    // The lock covers the cache, the minute guard and all rolling state below, so two callers can
    // never append the same bar twice or interleave session updates.
    lock (v410Lock) {
        string memo;
        // The cache is checked before the time guard. A repeat call for a minute already built
        // gets the identical text, while an unbuilt minute at or before the last built one returns
        // null and leaves every field untouched.
        if (v410StructJsonByMin.TryGetValue(minute, out memo)) return memo; // replay/confirm reuse
        if (minute <= v410StructLastMin) return null;                       // time guard (non-memoised callers)
        // The minute is recorded before the price check below, so a bar rejected for NaN or
        // non-positive prices still counts as consumed for this guard.
        v410StructLastMin = minute;
        double o = x.Open, hi = x.High, lo = x.Low, c = x.Close;
        if (Double.IsNaN(hi) || Double.IsNaN(lo) || hi <= 0) return null;
        // Tick size comes from the snapshot, then the instrument's TickSize, then
        // V354PersistenceWeight; every tick-based figure in the fragment divides by this value.
        double tk = (x.TickSizeValue > 0) ? x.TickSizeValue : (TickSize > 0 ? TickSize : V354PersistenceWeight);
        var s = new System.Text.StringBuilder(1600);

        // ---- sweep detector (all data available at the bar's close) ----
        string barDay = x.TradingDay ?? x.SessionKey ?? "";
        // v410BarDaySeq increments on each change of trading day, and each stored bar keeps it in
        // slot 5 so the sweep window can tell whether it crosses a day.
        if (barDay != v410BarDay) { v410BarDay = barDay; v410BarDaySeq++; }
        // v410Bars still holds only earlier bars here, because the current candle is appended
        // after the sweep check, so the window never includes the bar being tested.
        int discipline = v410Bars.Count; // lookback bars before this candle
        // sweep.level direction convention: side=-1 = UPSIDE sweep (pen = excess
        // ABOVE, reclaim = close back BELOW); side=+1 = DOWNSIDE sweep.
        string sweepJson = "null";
        // A sweep needs 12 earlier bars. Their highest high and lowest low are the levels, and
        // penetration is measured in ticks beyond them; 0.999 absorbs rounding so one full tick
        // qualifies.
        if (discipline >= 12) {
            double prevHi = Double.MinValue, prevLo = Double.MaxValue;
            for (int i = discipline - 12; i < discipline; i++) { prevHi = Math.Max(prevHi, v410Bars[i][2]); prevLo = Math.Min(prevLo, v410Bars[i][3]); }
            double pUp = (hi - prevHi) / tk, pDn = (prevLo - lo) / tk;
            // Example: prevHi 100.00, tick 0.25, hi 100.50, close 99.75 gives pUp 2 with the close
            // back below the level, so up is true with reclaim (100.00 - 99.75) / 0.25 = 1.
            bool up = pUp >= 0.999 && c < prevHi, dn = pDn >= 0.999 && c > prevLo;
            int side = 0; double level = Double.NaN, pen = 0, rec = 0;
            // When both sides qualify, the larger penetration wins; if they are exactly equal,
            // neither branch matches and side stays 0, so no sweep is reported.
            if (up && (!dn || pUp > pDn)) { side = -1; level = prevHi; pen = pUp; rec = (prevHi - c) / tk; }
            else if (dn && (!up || pDn > pUp)) { side = 1; level = prevLo; pen = pDn; rec = (c - prevLo) / tk; }
            if (side != 0) {
                double[] firstBar = v410Bars[discipline - 12];
                // span is the minute distance from the oldest window bar to now, and gap is the
                // widest step between consecutive window bars or from the newest to now; a window
                // with no missing minutes spans 12.
                long span = minute - (long)firstBar[0];
                long gap = minute - (long)v410Bars[discipline - 1][0];
                for (int i = discipline - 12; i < discipline - 1; i++) gap = Math.Max(gap, (long)v410Bars[i + 1][0] - (long)v410Bars[i][0]);
                // the prev-12 window spans a session reopen or another session day
                bool warmReopen = span > 30 || (firstBar.Length > 5 && firstBar[5] != v410BarDaySeq);
                // Each number goes through V410N and integers use the invariant culture, so the
                // text does not depend on the machine's locale.
                sweepJson = "{\"side\":" + side.ToString(CultureInfo.InvariantCulture) + ",\"level\":" + V410N(level)
                    + ",\"pen_ticks\":" + V410N(Math.Round(pen, 1))
                    + ",\"reclaim_ticks\":" + V410N(Math.Round(rec, 1)) + ",\"lookback\":12"
                    + ",\"edge_ticks\":" + V410N(Double.IsNaN(x.EdgeDistanceTicks) ? Double.NaN : Math.Round(Math.Abs(x.EdgeDistanceTicks), 1))
                    + ",\"span_min\":" + span.ToString(CultureInfo.InvariantCulture) + ",\"gap_min\":" + gap.ToString(CultureInfo.InvariantCulture)
                    + ",\"reopen\":" + (warmReopen ? "true" : "false") + "}";
                // Every detected sweep is also pushed as an SWP2 mark carrying the level, the
                // close, and the rounded penetration and reclaim. It is flagged live only in
                // realtime state.
                V410PushMark(new V410Mark { Minute = minute, Bar = x.BarIndex, Side = side, P0 = level, P1 = c, Vol = 0, Kind = "SWP2", Live = (State == State.Realtime), TMs = minute * V410MboMinuteMs, A1 = Math.Round(pen, 1), A2 = Math.Round(rec, 1) });
            }
        }
        // The fragment starts with a bare "sweep" key and no leading comma or braces; callers add
        // the separator and place it inside their own object.
        s.Append("\"sweep\":").Append(sweepJson);
        // Stored bar layout is [minute, open, high, low, close, day sequence]. Only the newest 60
        // are kept, which is more than the 12 the sweep reads.
        v410Bars.Add(new double[] { minute, o, hi, lo, c, v410BarDaySeq });
        if (v410Bars.Count > 60) v410Bars.RemoveRange(0, v410Bars.Count - 60);

        // ---- M15 close-confirmed structure (swing pivots + labels) ----
        long bucket = (minute - 1) / 15;
        // Minute stamps are treated as bar-end times: (minute - 1) / 15 puts minutes 16..30 in
        // bucket 1 with end stamp 30. A new bucket opens a fresh candle, first pushing any
        // unfinished one as closed when its closing minute never arrived.
        if (bucket != v410HtfBucket) {
            if (v410HtfCur != null) { v410HtfClosed.Add(v410HtfCur); if (v410HtfClosed.Count > 8) v410HtfClosed.RemoveAt(0); }
            v410HtfBucket = bucket;
            v410HtfCur = new double[] { (bucket + 1) * 15, o, hi, lo, c };
        } else if (v410HtfCur != null) {
            v410HtfCur[2] = Math.Max(v410HtfCur[2], hi);
            v410HtfCur[3] = Math.Min(v410HtfCur[3], lo);
            v410HtfCur[4] = c;
        }
        // A bar ending on a multiple of 15 completes its bucket. For minute 30, the candle with
        // end 30 is closed and cleared, so the next bar always opens a new one.
        if (v410HtfCur != null && (minute % 15) == 0) {
            v410HtfClosed.Add(v410HtfCur); if (v410HtfClosed.Count > 8) v410HtfClosed.RemoveAt(0);
            v410HtfCur = null;
        }
        // Only closed 15-minute candles are reported, with a history of up to 8. side is the sign
        // of close minus open of the newest one.
        if (v410HtfClosed.Count > 0) {
            double[] cur = v410HtfClosed[v410HtfClosed.Count - 1];
            int dir = Math.Sign(cur[4] - cur[1]);
            int st = 0;
            // structure3 is 1 when the last three closed candles make strictly higher highs and
            // higher lows, -1 for strictly lower highs and lower lows, and 0 otherwise, including
            // with fewer than three.
            if (v410HtfClosed.Count >= 3) {
                double[] a = v410HtfClosed[v410HtfClosed.Count - 3], b2 = v410HtfClosed[v410HtfClosed.Count - 2];
                if (b2[2] > a[2] && cur[2] > b2[2] && b2[3] > a[3] && cur[3] > b2[3]) st = 1;
                else if (b2[2] < a[2] && cur[2] < b2[2] && b2[3] < a[3] && cur[3] < b2[3]) st = -1;
            }
            // gap is true when the two newest closed candles' end stamps are not 15 minutes apart,
            // meaning a bucket was skipped or cut short.
            bool gap = v410HtfClosed.Count >= 2 && ((long)cur[0] - (long)v410HtfClosed[v410HtfClosed.Count - 2][0]) != 15;
            s.Append(",\"htf15\":{\"o\":").Append(V410N(cur[1])).Append(",\"h\":").Append(V410N(cur[2]))
             .Append(",\"l\":").Append(V410N(cur[3])).Append(",\"c\":").Append(V410N(cur[4]))
             .Append(",\"side\":").Append(dir.ToString(CultureInfo.InvariantCulture)).Append(",\"structure3\":").Append(st.ToString(CultureInfo.InvariantCulture))
             .Append(",\"age_min\":").Append((minute - (long)cur[0]).ToString(CultureInfo.InvariantCulture))
             .Append(",\"gap\":").Append(gap ? "true" : "false").Append('}');
        } else s.Append(",\"htf15\":null"); // nothing completed yet after warm-up/reset

        // ---- UK/ET session context + Initial Balance ----
        DateTime utc = new DateTime(V412H2UnixEpochTicks + ((minute - 1) * V410MboMinuteMs) * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
        // Both zones are looked up through V410Tz by their Windows IDs. If either is unavailable,
        // the session, IB and touch keys are all written as null, together with an escaped error
        // text.
        TimeZoneInfo uk = V410Tz(ref v410UkTz, "GMT Standard Time"), et = V410Tz(ref v410EtTz, "Eastern Standard Time");
        if (uk == null || et == null) {
            s.Append(",\"sess\":null,\"ib\":null,\"sess_touch\":null,\"tz_error\":\"")
             .Append(V410Esc((v410TzFail ?? (uk == null ? "GMT Standard Time" : "Eastern Standard Time")))).Append('"');
        } else
        {
            // Minute of day (0..1439) is taken on both clocks from the bar start, so UK sessions
            // and ET windows each follow their own daylight-saving rules.
            DateTime ukT = TimeZoneInfo.ConvertTimeFromUtc(utc, uk);
            int ukMin = ukT.Hour * 60 + ukT.Minute;
            DateTime etT = TimeZoneInfo.ConvertTimeFromUtc(utc, et);
            int etMin = etT.Hour * 60 + etT.Minute;

            // On a new trading day, today's day range (slots 6/7) and NY range (4/5) become
            // prior-day and prior-NY ranges, with the matching bar counts. On the very first day
            // the prior slots are cleared instead.
            if (barDay != v410SessDay) {
                if (v410SessDay != null) { // day changed: today -> prior day
                    v410Sess[8] = v410Sess[6]; v410Sess[9] = v410Sess[7];
                    v410Sess[10] = v410Sess[4]; v410Sess[11] = v410Sess[5];
                    v410PdBars = v410SessN[3]; v410PnyBars = v410SessN[2];
                    v410PdDay = v410SessDay;
                } else { for (int i = 8; i < 12; i++) v410Sess[i] = Double.NaN; v410PdBars = 0; v410PnyBars = 0; v410PdDay = null; }
                for (int i = 0; i < 8; i++) v410Sess[i] = Double.NaN;
                for (int i = 0; i < 4; i++) v410SessN[i] = 0;
                v410OnH = Double.NaN; v410OnL = Double.NaN;
                // Touch state must be reset in the same step as the session bounds are cleared, so
                // touches are judged against the new day's ranges only.
                V410STouchReset(); // touch state tracks the new day's v410Sess bounds
                v410SessDay = barDay;
            }
            // extend(k) writes a high into slot k and a low into k+1, seeding from the first bar's
            // values while the slot is NaN.
            Action<int> extend = k => { v410Sess[k]   = Double.IsNaN(v410Sess[k])   ? hi : Math.Max(v410Sess[k], hi);
                                        v410Sess[k+1] = Double.IsNaN(v410Sess[k+1]) ? lo : Math.Min(v410Sess[k+1], lo); };
            extend(6);                                   // day = every bar of the day
            v410SessN[3]++;
            // UK minutes 0..479 are Asia, 480..779 London and 780..1259 NY. Bars from 21:00 UK
            // onward extend only the day range; v410SessN counts Asia, London, NY and day in slots
            // 0..3.
            if (ukMin < 480) { extend(0); v410SessN[0]++; }          // ASIA
            else if (ukMin < 780) { extend(2); v410SessN[1]++; }     // LONDON
            else if (ukMin < 1260) { extend(4); v410SessN[2]++; }    // NY
            // ET minute 1080 and later (from 18:00), or before 500 (08:20), counts as overnight,
            // and these bars feed a separate high/low pair.
            if (etMin >= 1080 || etMin < 500) { // overnight range (ET)
                v410OnH = Double.IsNaN(v410OnH) ? hi : Math.Max(v410OnH, hi);
                v410OnL = Double.IsNaN(v410OnL) ? lo : Math.Min(v410OnL, lo);
            }
            s.Append(",\"sess\":{\"clock\":\"UK\",\"asia\":[").Append(V410N(v410Sess[0])).Append(',').Append(V410N(v410Sess[1]))
             .Append("],\"london\":[").Append(V410N(v410Sess[2])).Append(',').Append(V410N(v410Sess[3]))
             .Append("],\"ny\":[").Append(V410N(v410Sess[4])).Append(',').Append(V410N(v410Sess[5]))
             .Append("],\"day\":[").Append(V410N(v410Sess[6])).Append(',').Append(V410N(v410Sess[7]))
             .Append("],\"pd\":[").Append(V410N(v410Sess[8])).Append(',').Append(V410N(v410Sess[9]))
             .Append("],\"pny\":[").Append(V410N(v410Sess[10])).Append(',').Append(V410N(v410Sess[11]))
             .Append("],\"uk_min\":").Append(ukMin.ToString(CultureInfo.InvariantCulture));
            V410SessExtraJson(s, barDay, etMin, etT, uk, et);
            s.Append('}');

            // The IB keeps its own day marker. On a day change, the finished day's IB high, low
            // and bar count are kept as prior values before the fresh IB starts from NaN.
            if (barDay != v410IbDay) {
                if (v410IbDay != null) { // the previous day has ended: freeze ITS IB
                    v410IbPriorDay = v410IbDay;
                    v410IbPriorH = v410IbH; v410IbPriorL = v410IbL; v410IbPriorBars = v410IbBars;
                }
                v410IbDay = barDay; v410IbH = Double.NaN; v410IbL = Double.NaN; v410IbBars = 0; // new day: fresh IB
            }
            // ET minutes 500..559 are bar starts 08:20 through 09:19, matching the advertised
            // window; each such bar widens the IB and is counted.
            if (etMin >= 500 && etMin < 560) {
                v410IbH = Double.IsNaN(v410IbH) ? hi : Math.Max(v410IbH, hi);
                v410IbL = Double.IsNaN(v410IbL) ? lo : Math.Min(v410IbL, lo);
                v410IbBars++;
            }
            // The state is FORMING inside the window and NONE overnight. Otherwise it is COMPLETE
            // when enough IB bars were seen (V410DROP_DIAG) and both bounds exist, and PARTIAL
            // when, for example, bars in the window were missing.
            bool ibForm = etMin >= 500 && etMin < 560;
            string ibState = ibForm ? "FORMING" : ((etMin >= 1080 || etMin < 500) ? "NONE" :
                ((v410IbBars >= V410DROP_DIAG && !Double.IsNaN(v410IbH) && !Double.IsNaN(v410IbL)) ? "COMPLETE" : "PARTIAL"));
            bool ibCpl = ibState == "COMPLETE";
            s.Append(",\"ib\":{\"window_et\":\"08:20-09:20\",\"h\":").Append(V410N(v410IbH)).Append(",\"l\":").Append(V410N(v410IbL))
             .Append(",\"complete\":").Append(ibCpl ? "true" : "false");
            V410IbExtraJson(s, ibState, barDay, c, tk);
            s.Append('}');
            V410SessTouchJson(s, lo, hi, tk, ukMin, etMin, ibCpl);
        }

        // Every newly built minute is cached, including a timezone-error fragment, so later calls
        // for the same minute return exactly this text.
        string json = s.ToString();
        v410StructJsonByMin[minute] = json;
        // Past 400 entries, those more than 300 minutes older than the current one are dropped.
        // Pruning is checked on every insert once the count is high.
        if (v410StructJsonByMin.Count > 400) {
            foreach (long k in v410StructJsonByMin.Keys.Where(k => k < minute - 300).ToList()) v410StructJsonByMin.Remove(k);
        }
        return json;
    }
}
// v4.4.0 (I1) - intrabar cadence gate for the struct/enrichment path:
// due on a new bar, otherwise at most once per 250 ms.
private bool V420EnrichDue(int bar) {
    // DateTime ticks are 100 ns, so 2,500,000 ticks is 250 ms. A change of bar index always
    // passes, and both the bar and the time restart the wait.
    long now = DateTime.UtcNow.Ticks;
    if (bar != v420EnrichBar || (now - v420EnrichTicks) >= 2500000L) {
        v420EnrichBar = bar; v420EnrichTicks = now; return true;
    }
    return false;
}

// --- v4.0.0 error counters: atomic, first three texts kept per category ---
private void V410CountError(int idx, Exception ex) {
    try {
        // There are 15 counter slots. Any out-of-range index is folded into slot 5 rather than
        // rejected.
        if (idx < 0 || idx >= 15) idx = 5;
        // Interlocked.Increment gives each caller a distinct count, so exactly the calls that see
        // 1, 2 and 3 store a text, in slots idx*3 + 0..2, and later ones only count.
        long n = Interlocked.Increment(ref v410Err[idx]);
        if (n <= 3) {
            string txt = ex == null ? "(no exception)" : ex.ToString();
            // Texts are cut to 2,000 characters. Both the print and the whole method swallow their
            // own exceptions, so error reporting cannot throw into the caller.
            if (txt.Length > 2000) txt = txt.Substring(0, 2000);
            Volatile.Write(ref v410ErrText[idx * 3 + (int)n - 1], txt);
            try { Print("AK V410 ERR|" + V410ErrNames[idx] + "|" + n.ToString(CultureInfo.InvariantCulture)
                + "|" + (ex == null ? "-" : ex.GetType().Name + ":" + ex.Message)); } catch { }
        }
    } catch { }
}

private long V410ErrCount(int idx) { return (idx >= 0 && idx < 15) ? Interlocked.Read(ref v410Err[idx]) : 0L; }

/// <summary>
/// Each counter is read atomically but separately, so the total is not a single snapshot while
/// other threads are still counting.
/// </summary>
private long V410ErrSum() {
    long t = 0;
    for (int i = 0; i < 15; i++) t += Interlocked.Read(ref v410Err[i]);
    return t;
}

/// <summary>
/// Returns the k-th stored text (k 0..2) for a category, or null when out of range or when fewer
/// than k+1 errors have occurred.
/// </summary>
private string V410ErrFirstText(int idx, int k) {
    if (idx < 0 || idx >= 15 || k < 0 || k > 2) return null;
    return Volatile.Read(ref v410ErrText[idx * 3 + k]);
}

/// <summary>
/// Only the exception type name and the stage are embedded, both escaped. If building still fails,
/// a fixed object with stage "build" is returned.
/// </summary>
private string V410ErrorJson(Exception ex, string stage) {
    try {
        return "{\"v\":3,\"error\":\"" + V410EscCore(ex == null ? "Unknown" : ex.GetType().Name)
            + "\",\"stage\":\"" + V410EscCore(stage ?? "") + "\"}";
    } catch { return "{\"v\":3,\"error\":\"Unknown\",\"stage\":\"build\"}"; }
}

/// <summary>
/// Marks the calling thread as the bar thread and returns the previous owner, which the caller must
/// pass back to V410BarExit.
/// </summary>
private int V410BarEnter() { return Interlocked.Exchange(ref v410BarThreadId, Thread.CurrentThread.ManagedThreadId); }

/// <summary>
/// When the previous owner was this same thread (a nested entry), the mark is kept. Otherwise it is
/// cleared to -1, but only if this thread still holds it, so a newer owner is never erased.
/// </summary>
private void V410BarExit(int prev) {
    int cur = Thread.CurrentThread.ManagedThreadId;
    if (prev != cur) Interlocked.CompareExchange(ref v410BarThreadId, -1, cur);
}

/// <summary>
/// True only on the thread most recently registered by V410BarEnter and not yet released.
/// </summary>
private bool V410OnBarThread() { return Volatile.Read(ref v410BarThreadId) == Thread.CurrentThread.ManagedThreadId; }

private void V410CountOffThread() { Interlocked.Increment(ref v410OffThreadReads); }

private bool V410Bt2Max(long minute, out double vol, out int side) { return V410D10Bt2Max(minute, out vol, out side); }

private double V410ProcMs() { return V428ProcMs(); }

private string V410RollBanner() { return Volatile.Read(ref v410RollBannerText); }

// v4.1.1: bar->snapshot alignment uses the closed confirm event time only - never current-time alignment.
private int V400ConfirmBarIndex(DateTime t) {
    int idx;
    // The map reference is read with a volatile read and then looked up; -1 means there is no map
    // or no entry for that exact time.
    var m = Volatile.Read(ref v41ConfirmIdx);
    return (m != null && m.TryGetValue(t, out idx)) ? idx : -1;
}

private void V410RetireBus() { V410LifeRetireBus(); }

// ET minute of day (0..1439) of the bar start: the source time (ns since the
// Unix epoch) minus one minute, in US Eastern time. -1 on invalid input.
private int V410EtMinuteOfBarStart(long sourceUtcNs) {
    // Nanoseconds become DateTime ticks by dividing by 100, added to the V412H2UnixEpochTicks
    // offset. Conversion failures and non-positive input both return -1.
    if (sourceUtcNs <= 0) return -1;
    try {
        DateTime wall = TimeZoneInfo.ConvertTimeFromUtc(
            new DateTime(V412H2UnixEpochTicks + (sourceUtcNs / 100) - V410MboMinuteMs * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc), V356GEasternTimeZone());
        return wall.Hour * 60 + wall.Minute;
    } catch { return -1; }
}

// JSON string escape for embedded text. Control characters without a
// short escape here are encoded as \uXXXX: raw control chars are invalid JSON.
private static string V410EscCore(string s) {
    if (String.IsNullOrEmpty(s)) return "";
    // Scans for the first quote, backslash or control character; a string with none is returned as
    // the same instance without allocating.
    int first = 0;                     // fast path: nothing to escape
    while (first < s.Length) {
        char c = s[first];
        if (c == '"' || c == '\\' || c < ' ') break;
        first++;
    }
    if (first == s.Length) return s;
    var sb = new System.Text.StringBuilder(s.Length + 16);
    // Example: for a"b the clean prefix "a" is copied at once, then the quote becomes \" and b
    // follows, giving a\"b.
    sb.Append(s, 0, first);            // reuse the clean prefix in one append
    for (int i = first; i < s.Length; i++) {
        char c = s[i];
        switch (c) {
            case '"':  sb.Append("\\\""); break;
            case '\\': sb.Append("\\\\"); break;
            case '\n': sb.Append("\\n"); break;
            case '\r': sb.Append("\\r"); break;
            case '\t': sb.Append("\\t"); break;
            case '\b':
            case '\f':
            default:
                if (c < ' ') { // remaining controls U+0000..U+001F
                    sb.Append("\\u"); sb.Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                } else sb.Append(c);
                break;
        }
    }
    return sb.ToString();
}

// --- v4.3.0 structural JSON validator ---
// Checks sb[start..]: with fragment, a run of ,"key":value pairs (empty is
// accepted); otherwise exactly one object. Only ' ' is skipped between
// tokens and nesting is limited to 60 levels. false = not valid.
private static bool V410JsonOk(StringBuilder sb, int start, bool fragment) {
    // Rejects a null builder or a start beyond the end. For a whole object at least two characters
    // are required, and the first must be '{'.
    if (sb == null || start < 0 || start > sb.Length) return false;
    int n = sb.Length;
    if (fragment) {
        if (n == start) return true;
        if (sb[start] != ',') return false;
    } else if (n - start < 2 || sb[start] != '{') return false;
    // states: 0 value, 1 value or ']', 2 key, 3 key or '}', 4 ':', 5 ',' or close, 6 done
    int st = fragment ? 5 : 0, depth = 0, i = start;
    // Depth is capped at 60, so the object/array bit stack always fits in the 64-bit mask.
    ulong objBits = 0;                 // one bit per open level: 1 = object, 0 = array
    while (i < n) {
        char ch = sb[i];
        // Only spaces are skipped; a tab or newline between tokens reaches a state check and
        // fails.
        if (ch == ' ') { i++; continue; }
        if (st == 6) return false;     // content after the closed object
        if (ch == '}' || ch == ']') {
            bool obj = ch == '}';
            // A closer must match the innermost opener. It is allowed after a value (5), on an
            // empty object (3) or on an empty array (1), so [1,] is rejected because after the
            // comma the state is 0.
            if (depth == 0 || ((objBits & 1UL) == 1UL) != obj) return false;
            if (st != 5 && !(obj && st == 3) && !(!obj && st == 1)) return false;
            objBits >>= 1; depth--; i++;
            // Closing the outermost level of a whole object moves to state 6, where any further
            // non-space character fails; inside a fragment, pairs may continue.
            st = (depth == 0 && !fragment) ? 6 : 5;
            continue;
        }
        switch (st) {
            case 4:
                if (ch != ':') return false;
                st = 0; i++;
                break;
            case 5:
                if (ch != ',') return false;
                // A comma at depth 0 exists only in fragments. Inside an object it leads to a key,
                // and inside an array to a value.
                if (depth == 0) { if (!fragment) return false; st = 2; }
                else st = (objBits & 1UL) == 1UL ? 2 : 0;
                i++;
                break;
            case 2:
            case 3:
                if (ch != '"') return false;
                // Keys go through the same string scan as values, then require a colon.
                i = V410JsonStrEnd(sb, i, n);
                if (i < 0) return false;
                st = 4;
                break;
            default:
                if (ch == '"') {
                    i = V410JsonStrEnd(sb, i, n);
                    if (i < 0) return false;
                    st = 5;
                } else if (ch == '{' || ch == '[') {
                    if (depth >= 60) return false;
                    objBits = (objBits << 1) | (ch == '{' ? 1UL : 0UL);
                    depth++; i++;
                    st = ch == '{' ? 3 : 1;
                } else if (ch == 't') {
                    if (!V410JsonLit(sb, i, n, "true")) return false;
                    i += 4; st = 5;
                } else if (ch == 'f') {
                    if (!V410JsonLit(sb, i, n, "false")) return false;
                    i += 5; st = 5;
                } else if (ch == 'n') {
                    if (!V410JsonLit(sb, i, n, "null")) return false;
                    i += 4; st = 5;
                } else if (ch == '-' || (ch >= '0' && ch <= '9')) {
                    // The number scan returns -1 for forms such as a lone minus, "1." or "1e". A
                    // leading-zero form like 01 ends after the 0, and the leftover 1 then fails
                    // the state-5 check.
                    i = V410JsonNumEnd(sb, i, n);
                    if (i < 0) return false;
                    st = 5;
                } else return false;
                break;
        }
    }
    // A fragment must end at depth 0 after a value or be empty; a whole object must have been
    // closed exactly once.
    return depth == 0 && st == (fragment ? 5 : 6);
}

// Index just past the string starting at the quote at i, or -1 if malformed.
private static int V410JsonStrEnd(StringBuilder sb, int i, int n) {
    for (int p = i + 1; p < n; p++) {
        char ch = sb[p];
        if (ch == '"') return p + 1;
        if (ch < ' ') return -1;
        if (ch != '\\') continue;
        if (++p >= n) return -1;
        ch = sb[p];
        if (ch == 'u') {
            // The four hex digits sit at p+1..p+4, and p+4 must also leave room for the closing
            // quote.
            if (p + 4 >= n) return -1;
            for (int h = 1; h <= 4; h++) {
                char x = sb[p + h];
                bool hex = (x >= '0' && x <= '9') || (x >= 'a' && x <= 'f') || (x >= 'A' && x <= 'F');
                if (!hex) return -1;
            }
            p += 4;
        } else if ("\"\\/bfnrt".IndexOf(ch) < 0) return -1;
    }
    return -1;
}

// Index just past the JSON number starting at i, or -1 if malformed.
private static int V410JsonNumEnd(StringBuilder sb, int i, int n) {
    int p = i;
    if (sb[p] == '-' && ++p >= n) return -1;
    // Follows the JSON grammar: an optional minus, then 0 or a digit run starting 1..9, an
    // optional fraction and an optional signed exponent, each needing at least one digit.
    if (sb[p] == '0') p++;
    else if (sb[p] >= '1' && sb[p] <= '9') {
        p++;
        while (p < n && sb[p] >= '0' && sb[p] <= '9') p++;
    } else return -1;
    if (p < n && sb[p] == '.') {
        p++;
        if (p >= n || sb[p] < '0' || sb[p] > '9') return -1;   // a fraction needs a digit
        while (p < n && sb[p] >= '0' && sb[p] <= '9') p++;
    }
    if (p < n && (sb[p] == 'e' || sb[p] == 'E')) {
        p++;
        if (p < n && (sb[p] == '+' || sb[p] == '-')) p++;
        if (p >= n || sb[p] < '0' || sb[p] > '9') return -1;   // an exponent needs a digit
        while (p < n && sb[p] >= '0' && sb[p] <= '9') p++;
    }
    return p;
}

private static bool V410JsonLit(StringBuilder sb, int i, int n, string lit) {
    // Matches the literal characters only; a following letter, as in trueX, is rejected later by
    // the caller's state check.
    if (i + lit.Length > n) return false;
    for (int p = 0; p < lit.Length; p++)
        if (sb[i + p] != lit[p]) return false;
    return true;
}

// v4.3.0 cap: when sb (plus reserve) exceeds maxChars, optional ranges are
// replaced - highest priority first, the later range on ties - until the
// overflow is gone. Returns the quoted, comma-joined names of the dropped
// blocks, or null when nothing was dropped.
private static string V410ApplyCap(StringBuilder sb, V410Opt o, int maxChars, int reserve) {
    if (sb == null || o == null || o.N == 0) return null;
    // excess is how far the text plus reserve runs past maxChars. Nothing is changed when it is
    // zero or below.
    int excess = sb.Length + reserve - maxChars;
    if (excess <= 0) return null;
    var chosen = new bool[o.N];
    int chosenCount = 0;
    var names = new StringBuilder();
    while (excess > 0) {
        int pick = -1;
        for (int r = 0; r < o.N; r++) {
            // Eligible ranges are unchosen, lie inside the current text and actually shrink it,
            // meaning they are longer than their replacement.
            if (chosen[r] || o.End[r] > sb.Length || o.End[r] - o.Start[r] <= o.Repl[r].Length) continue;
            if (pick < 0 || o.Pri[r] > o.Pri[pick] || (o.Pri[r] == o.Pri[pick] && o.Start[r] > o.Start[pick])) pick = r;
        }
        // Without candidates the loop stops even if excess remains, so the result can still be
        // over maxChars.
        if (pick < 0) break;
        chosen[pick] = true; chosenCount++;
        // Each dropped range lowers excess by its saving, but each new distinct name raises it by
        // the quoted name plus one comma. Example: excess 40, a 60-character range with empty
        // replacement gives -20, then "touch_started" adds 16, leaving -4.
        excess -= o.End[pick] - o.Start[pick] - o.Repl[pick].Length;
        string tag = "\"" + V410EscCore(o.Name[pick]) + "\"";
        if (names.ToString().IndexOf(tag, StringComparison.Ordinal) < 0) {
            if (names.Length > 0) names.Append(',');
            names.Append(tag);
            excess += tag.Length + 1;   // the name list is emitted as well
        }
    }
    if (chosenCount == 0) return null;
    // splice back to front so the earlier offsets stay valid
    for (int done = 0; done < chosenCount; done++) {
        int last = -1;
        for (int r = 0; r < o.N; r++)
            if (chosen[r] && (last < 0 || o.Start[r] > o.Start[last])) last = r;
        sb.Remove(o.Start[last], o.End[last] - o.Start[last]);
        if (o.Repl[last].Length > 0) sb.Insert(o.Start[last], o.Repl[last]);
        chosen[last] = false;
    }
    // The registrations are cleared after splicing because their offsets no longer match the
    // edited text.
    o.N = 0;
    return names.ToString();
}

// ---- v4.4.0 Part B - mark line writer/reader helpers ----
private static string V410MarkNum(double v) {
    // NaN and infinity become null. Otherwise the round-trip "R" format with the invariant culture
    // lets V410LineNum parse the same double back.
    return (Double.IsNaN(v) || Double.IsInfinity(v))
        ? "null" : v.ToString("R", CultureInfo.InvariantCulture);
}

private static string V410MarkToLine(V410Mark m) {
    // Only BT2 and SWP2 marks are written; any other kind returns null. Keys are always written in
    // the same order.
    if (m == null || (m.Kind != "BT2" && m.Kind != "SWP2")) return null;
    CultureInfo c = CultureInfo.InvariantCulture;
    return "{\"k\":\"" + m.Kind + "\",\"m\":" + m.Minute.ToString(c) + ",\"s\":" + m.Side.ToString(c)
         + ",\"p0\":" + V410MarkNum(m.P0) + ",\"p1\":" + V410MarkNum(m.P1) + ",\"v\":" + V410MarkNum(m.Vol)
         + ",\"t\":" + m.TMs.ToString(c) + ",\"a1\":" + V410MarkNum(m.A1) + ",\"a2\":" + V410MarkNum(m.A2)
         + ",\"live\":" + (m.Live ? "true" : "false") + "}";
}

// Reads the number right after key in a mark line; NaN if absent or unparsable.
private static double V410LineNum(string s, string key) {
    // Uses the first occurrence of key. A null value starts with 'n', which is outside the
    // accepted characters, so it reads as NaN.
    int p = s.IndexOf(key, StringComparison.Ordinal);
    if (p < 0) return Double.NaN;
    p += key.Length;
    int e = p;
    while (e < s.Length && ((s[e] >= '0' && s[e] <= '9') || s[e] == '-' || s[e] == '+'
        || s[e] == '.' || s[e] == 'e' || s[e] == 'E')) e++;
    double v;
    return (e > p && Double.TryParse(s.Substring(p, e - p), NumberStyles.Float,
        CultureInfo.InvariantCulture, out v)) ? v : Double.NaN;
}

private static V410Mark V410MarkFromLine(string s) {
    // Lines longer than V410PruneMapCap, not starting with '{', or whose kind is not exactly BT2
    // or SWP2 at the start are ignored.
    if (String.IsNullOrEmpty(s) || s.Length > V410PruneMapCap || s[0] != '{') return null;
    string kind = s.StartsWith("{\"k\":\"BT2\"", StringComparison.Ordinal) ? "BT2"
        : s.StartsWith("{\"k\":\"SWP2\"", StringComparison.Ordinal) ? "SWP2" : null;
    if (kind == null) return null;
    double m = V410LineNum(s, "\"m\":"), sd = V410LineNum(s, "\"s\":"), p0 = V410LineNum(s, "\"p0\":");
    // Minute and p0 must be positive and the side must parse; p1 and vol may be NaN, as when they
    // were written as null.
    if (Double.IsNaN(m) || m <= 0 || Double.IsNaN(sd) || Double.IsNaN(p0) || p0 <= 0) return null; // corrupt line
    var q = new V410Mark { Kind = kind, Minute = (long)m, Side = (int)sd, P0 = p0,
        P1 = V410LineNum(s, "\"p1\":"), Vol = V410LineNum(s, "\"v\":") };
    // A missing t reads as 0, missing a1/a2 stay NaN, and live is true only when the exact text
    // "live":true is present.
    double tm = V410LineNum(s, "\"t\":"); q.TMs = Double.IsNaN(tm) ? 0 : (long)tm; // optional
    q.A1 = V410LineNum(s, "\"a1\":"); q.A2 = V410LineNum(s, "\"a2\":"); // optional
    q.Live = s.IndexOf("\"live\":true", StringComparison.Ordinal) >= 0;
    return q;
}
// ---- v4.4.0: per-payload build context ----
private V410Ctx V410NewCtx(StringBuilder sb, AKTradeCoreContextSnapshot x, BarOfSnapshot snap,
    UnifiedMarketContext c, V238ResearchFeatureSnapshot f, long minute, bool live) {
    // Tick size uses the same three-step fallback as the structure builder. OnBarThread is
    // captured once, on the calling thread, when the context is created.
    return new V410Ctx { Sb = sb, X = x, Snap = snap, C = c, F = f, Minute = minute, Live = live,
        Tick = (x != null && x.TickSizeValue > 0) ? x.TickSizeValue : (TickSize > 0 ? TickSize : V354PersistenceWeight),
        OnBarThread = V410OnBarThread() };
}

// touch + struct blocks; the touch block's trailing "started" array is registered as an optional cap range.
private void V410AppendTouchAndStruct(V410Ctx k) {
    StringBuilder s = k.Sb; AKTradeCoreContextSnapshot x = k.X; long minute = k.Minute;
    string touch = null; Exception touchEx = null;
    // Touch failures are counted in error category 3 and written as an object holding only the
    // exception type name; a null result is written as JSON null.
    try { touch = V410TouchJson(x, minute); } catch (Exception ex) { touchEx = ex; V410CountError(3, ex); }
    s.Append(",\"touch\":");
    if (touchEx != null) s.Append("{\"error\":\"").Append(V410EscCore(touchEx.GetType().Name)).Append("\"}");
    else if (touch == null) s.Append("null");
    else { // sub-ops for the cap: the "touch" block + its trailing "started" array
        // Offsets are taken from the builder length before appending, so they point at the touch
        // text inside the whole payload.
        int start = s.Length; s.Append(touch);
        int st = touch.LastIndexOf(",\"started\":[", StringComparison.Ordinal);
        // The optional range is registered only for a non-empty trailing started array. It spans
        // the elements between the brackets, with priority 10 and an empty replacement, so the cap
        // can turn it into "started":[].
        if (st >= 0 && touch.EndsWith("]}", StringComparison.Ordinal)) {
            int arrStart = start + st + ",\"started\":[".Length, arrEnd = start + touch.Length - 2;
            if (arrEnd > arrStart) k.OptRange(10, "touch_started", arrStart, arrEnd, "");
        }
    }
    string structJson = null;
    // A structure failure is counted in category 4 and replaced by a single escaped key-value
    // pair, keeping the appended text a valid fragment.
    try { structJson = V410StructJson(x, minute); } catch (Exception ex) { V410CountError(4, ex); structJson = "\"struct_error\":\"" + V410EscCore(ex.GetType().Name) + "\""; }
    // A null result, meaning a minute already passed or bad prices, adds nothing, so the structure
    // keys are simply absent from that payload.
    if (!String.IsNullOrEmpty(structJson)) s.Append(',').Append(structJson);
}
}
}
