/*
 * Writes three members of the per-bar context JSON into the build context's StringBuilder: "pub",
 * "clock" and "cfg". Each begins with a leading comma, so an earlier member must already have been
 * written. "pub" reads one ring-buffer slot of publication records under v410D22PubLock. "clock"
 * and "cfg" share v410D22Lock and follow the same emission rule: the full block is written on the
 * first emission, on the first live emission, and whenever its content differs from the last block
 * written. Otherwise only a short "same" marker is written. The emitted flags are updated inside
 * the same lock as that decision.
 */
#region Using declarations
using System;
using System.Globalization;
using System.Text;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // D22 "pub": how this bar's context reached the bus (V410PubNote records per bar slot).
        private void V410D22AppendPub(V410Ctx k)
        {
            StringBuilder sb = k.Sb;
            // Uses the bar index from Snap when it is present, and otherwise the one from X.
            int bar = k.Snap != null ? k.Snap.BarIndex : k.X.BarIndex;
            int attempts = 0, mask = 0;
            string last = null;
            long first = 0;
            lock (v410D22PubLock)
            {
                // The mask equals bar modulo V410D22PubSlots when that count is a power of two.
                // For example, with 64 slots, bar 130 lands in slot 2.
                int slot = bar & (V410D22PubSlots - 1);
                // A slot can hold a record left by an older bar that shares the same index. Values
                // are read only when the stored bar matches, and a negative bar is never matched.
                // In both cases the output is 0 attempts, an empty path list and a null path.
                if (bar >= 0 && v410D22PubBar[slot] == bar)
                {
                    attempts = v410D22PubAttempts[slot]; mask = v410D22PubMask[slot];
                    last = v410D22PubLast[slot]; first = v410D22PubFirstTicks[slot];
                }
            }
            // If the t410D22 fields carry this instance and this bar, their path is reported in
            // place of the slot's last recorded path.
            bool sameThread = t410D22Instance == v410D22Instance && t410D22Bar == bar;
            sb.Append(",\"pub\":{");
            V410D22KS(sb, "path", sameThread ? t410D22Path : last);
            V410D22KI(sb, "attempts", attempts);
            V410D22Key(sb, "paths");
            sb.Append('[');
            bool firstName = true;
            for (int i = 0; i < V410D22Paths.Length; i++)
            {
                // Each bit i of the mask means path name i was used. Names are listed in
                // V410D22Paths order, not in the order they were used.
                if ((mask & (1 << i)) == 0) continue;
                if (!firstName) sb.Append(',');
                sb.Append('"').Append(V410EscCore(V410D22Paths[i])).Append('"');
                firstName = false;
            }
            sb.Append(']');
            // first holds DateTime ticks of 100 ns, so dividing by 10000 gives milliseconds. For
            // example, 25,000,000 ticks ago gives 2500 ms. A zero value means there is no record
            // and NaN is passed.
            V410D22KD(sb, "first_age_ms", first > 0 ? Math.Round((DateTime.UtcNow.Ticks - first) / 10000.0) : double.NaN);
            V410D22KB(sb, "same_thread", sameThread);
            V410D22KI(sb, "instance", v410D22Instance);
            sb.Append('}');
        }

        // D22 "clock": feed jitter of the minute (V410D22MdClock samples) plus the time zones,
        // the static zone part in full only when it changed or on the first (live) emission.
        private void V410D22AppendClock(V410Ctx k)
        {
            StringBuilder sb = k.Sb;
            int n; double p50, p95, max, gap;
            // When there are no feed samples for the minute, n is written as 0 and all four
            // latencies as JSON null.
            bool have = V410D22FeedStats(k.Minute, out n, out p50, out p95, out max, out gap);
            sb.Append(",\"clock\":{");
            V410D22KI(sb, "n", have ? n : 0);
            V410D22Key(sb, "p50_ms"); sb.Append(have ? V410D22Ms(p50) : "null");
            V410D22Key(sb, "p95_ms"); sb.Append(have ? V410D22Ms(p95) : "null");
            V410D22Key(sb, "max_ms"); sb.Append(have ? V410D22Ms(max) : "null");
            V410D22Key(sb, "gap_ms"); sb.Append(have ? V410D22Ms(gap) : "null");
            // The zone lookups are resolved lazily on the first clock emission, before the lock is
            // taken.
            if (!v410D22ZonesDone) V410D22InitZones();
            string stat;
            bool emit;
            lock (v410D22Lock)
            {
                // The static zone object is rebuilt only when there is none yet or the minute
                // changed. Repeated calls within one minute reuse the cached string.
                if (v410D22ClkStatic == null || k.Minute != v410D22ClkStaticMin)
                {
                    var z = new StringBuilder(256);
                    z.Append('{');
                    V410D22KS(z, "nt", v410D22NtTz == null ? null : v410D22NtTz.Id);
                    V410D22KS(z, "win", v410D22WinTz == null ? null : v410D22WinTz.Id);
                    V410D22KS(z, "uk", v410D22UkTz == null ? null : v410D22UkTz.Id);
                    V410D22KS(z, "et", v410D22EtTz == null ? null : v410D22EtTz.Id);
                    V410D22KS(z, "et_legacy", v410D22EtLegacyId);
                    z.Append('}');
                    v410D22ClkStatic = z.ToString();
                    // Authority is "NT" whenever the NinjaTrader zone resolved, and "WIN"
                    // otherwise.
                    v410D22ClkStaticAuthority = v410D22NtTz != null ? "NT" : "WIN";
                    v410D22ClkStaticMin = k.Minute;
                }
                stat = v410D22ClkStatic;
                // The comparison is by text, so rebuilding an identical zone object in a new
                // minute does not on its own force a full emission.
                emit = !v410D22ClkEmittedAny || (k.Live && !v410D22ClkEmittedLive)
                    || !string.Equals(stat, v410D22ClkEmittedStatic, StringComparison.Ordinal);
                if (emit)
                {
                    v410D22ClkEmittedAny = true;
                    if (k.Live) v410D22ClkEmittedLive = true;
                    v410D22ClkEmittedStatic = stat;
                }
            }
            V410D22KS(sb, "authority", v410D22ClkStaticAuthority);
            V410D22Key(sb, "tz");
            // The zone object is already JSON, so it is appended raw. The marker is the JSON
            // string "same".
            if (emit) sb.Append(stat); else sb.Append("\"same\"");
            sb.Append('}');
        }

        // D22 "cfg": the full settings JSON when its hash changed (or first / first live emission),
        // else only the hash. The full block is an optional range the size cap may reduce to the hash.
        private void V410D22AppendCfg(V410Ctx k)
        {
            StringBuilder sb = k.Sb;
            string h, j;
            bool emit;
            lock (v410D22Lock)
            {
                // Hash and JSON are read together under the lock, so they always come from the
                // same settings state.
                h = v410D22CfgHash; j = v410D22CfgJson;
                // With no settings JSON yet, nothing is emitted and the hash-only form is written,
                // even on the first or live emission.
                emit = j != null && (!v410D22CfgEmittedAny || (k.Live && !v410D22CfgEmittedLive)
                    || !string.Equals(h, v410D22CfgEmittedHash, StringComparison.Ordinal));
                if (emit)
                {
                    v410D22CfgEmittedAny = true;
                    if (k.Live) v410D22CfgEmittedLive = true;
                    v410D22CfgEmittedHash = h;
                }
            }
            sb.Append(",\"cfg\":");
            if (!emit)
            {
                // A null hash is written as JSON null, not as a string.
                sb.Append("{\"hash\":").Append(h == null ? "null" : "\"" + h + "\"").Append(",\"same\":true}");
                return;
            }
            // s0 marks where the full cfg object starts, so the whole object from s0 to the
            // current end becomes one optional range.
            int s0 = sb.Length;
            sb.Append("{\"hash\":\"").Append(h).Append("\",\"same\":false,\"v\":").Append(j).Append('}');
            // If the size cap removes this range, it becomes the same object with "v":null in
            // place of the settings.
            k.OptRange(V410DROP_CFG, "cfg", s0, sb.Length, "{\"hash\":\"" + h + "\",\"same\":false,\"v\":null}");
        }
    }
}
