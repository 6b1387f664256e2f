/*
 * Completes a context JSON line by appending two optional raw JSON bodies, akr and ak410. Each
 * body is kept only if it fits a byte cap and passes a bracket-framing check; otherwise it is
 * written as null. FinishContextJson derives the ak410 cap from the bytes the head and the
 * admitted akr body already take. SafeRawJson counts each drop in shared counters unless the
 * calling thread has set quiet. Pure decision helpers for sender polling and suppressed-envelope
 * rate limiting, and a JSON string escaper, sit alongside.
 */
using System;
using System.Text;
using System.Threading;

namespace NinjaTrader.NinjaScript.Indicators
{
    public static class AKTradeCoreBridgeGuard
    {
        public const int AkrMaxBytes = 8192;
        public const int Ak410MaxBytes = 16384;
        public const int LineBudgetBytes = 60000;
        public const int EnvelopeReserveBytes = 1024;
        // Kill-switch; never a runtime input.
        public static readonly bool Enabled = true;
        // Rejection counters; the guard rejects before appending only.
        public static long AkrRejected;
        public static long Ak410Rejected;
        public static long OversizeDropped;
        /// <summary>
        /// Per-thread, so one thread can silence the counters in SafeRawJson without affecting
        /// other threads.
        /// </summary>
        [ThreadStatic] private static bool quiet;
        public static void SetQuiet(bool value) { quiet = value; }

        public static string FinishContextJson(string head, string akrJson, string ak410Json)
        {
            if (!Enabled)
            {
                return head + ",\"akr\":" + (string.IsNullOrEmpty(akrJson) ? "null" : akrJson)
                    + ",\"ak410\":" + (string.IsNullOrEmpty(ak410Json) ? "null" : ak410Json) + "}";
            }
            string safeAkr = string.IsNullOrEmpty(akrJson) ? null : SafeRawJson(akrJson, AkrMaxBytes, ref AkrRejected);
            string safeAk410 = null;
            if (!string.IsNullOrEmpty(ak410Json))
            {
                // Bytes already used: the head, the admitted akr body or 4 for null, 17 for the
                // fixed ,"akr": and ,"ak410": text plus the closing brace, and the reserve.
                // Example: a 40,000-byte head with an 8,000-byte akr gives 49,041, which leaves
                // ak410 at most 10,959 bytes.
                long remaining = (long)Utf8Bytes(head) + (long)(safeAkr == null ? 4 : Utf8Bytes(safeAkr))
                    + 17 + EnvelopeReserveBytes;
                // Clamped at -1, so an over-budget line yields a non-positive cap, which
                // SafeRawJson treats as an oversize drop.
                int cap = (int)Math.Max(-1L, Math.Min((long)Ak410MaxBytes,
                    (long)LineBudgetBytes - remaining));
                safeAk410 = SafeRawJson(ak410Json, cap, ref Ak410Rejected);
            }
            return head + ",\"akr\":" + (safeAkr ?? "null") + ",\"ak410\":" + (safeAk410 ?? "null") + "}";
        }

        public static string SafeRawJson(string s, int cap, ref long rejects)
        {
            if (string.IsNullOrEmpty(s)) { return null; }
            // UTF-8 never yields fewer bytes than UTF-16 chars, so Length > cap rejects without
            // counting. Example: with cap 8192, a 3,000-char body needs an exact byte count but a
            // 2,000-char one does not, since 8192 / 3 is 2730.
            if (cap <= 0 || s.Length > cap || (s.Length > cap / 3 && Utf8Bytes(s) > cap))
            {
                if (!quiet) { Interlocked.Increment(ref OversizeDropped); }
                return null;
            }
            // Oversize drops go to OversizeDropped; only framing failures go to the caller's
            // counter.
            if (!IsSafeRawObject(s))
            {
                if (!quiet) { Interlocked.Increment(ref rejects); }
                return null;
            }
            return s;
        }

        // 3 bytes per char overestimates valid UTF-8 conservatively; exact count resolves the
        // narrow cap/3 boundary range, so counting never changes a legitimate body (including CJK).
        private static int Utf8Bytes(string s) { return string.IsNullOrEmpty(s) ? 0 : Encoding.UTF8.GetByteCount(s); }

        // Valid bounded JSON object: no control characters, structural bracket matching,
        // and no internal closing before the body ends.
        public static bool IsSafeRawObject(string s)
        {
            int n = s == null ? 0 : s.Length;
            if (n < 2 || s[0] != '{' || s[n - 1] != '}') { return false; }
            // Bit stack of open brackets, one bit per level, with 1 for '[' and 0 for '{'. The
            // depth limit of 60 keeps it within the 64 bits of the ulong.
            ulong brackets = 0; int depth = 0; bool inString = false, escape = false;
            for (int i = 0; i < n; i++)
            {
                char c = s[i];
                // Any char below 0x20 fails, inside or outside strings, so even a raw tab or
                // newline between tokens rejects the body.
                if (c < 0x20) { return false; }
                if (inString)
                {
                    if (escape) { escape = false; }
                    else if (c == '\\') { escape = true; }
                    else if (c == '"') { inString = false; }
                    continue;
                }
                if (c == '"') { inString = true; }
                else if (c == '[' || c == '{')
                {
                    if (depth >= 60) { return false; }
                    brackets = (brackets << 1) | (c == '[' ? 1UL : 0UL); depth++;
                }
                else if (c == ']' || c == '}')
                {
                    // A closing bracket must match the low bit pushed by its opener. For example,
                    // {[} fails here because the top bit records '['.
                    if (depth == 0 || ((brackets & 1UL) == 1UL) != (c == ']')) { return false; }
                    brackets >>= 1; depth--;
                    // Returning to depth 0 before the last char means a second top-level value
                    // follows, as in {}{}, which fails.
                    if (depth == 0 && i != n - 1) { return false; }
                }
            }
            return depth == 0 && !inString;
        }


        public static readonly bool SenderReplayGateOn = true;
        public static readonly bool SenderReplayGateBookOn = true;
        public static readonly bool SenderSuppressedRateLimitOn = true;
        public const long SenderSuppressedMinTicks = 50000000L;

        // Sender tick-skip decision. Only a HISTORICAL context may defer; a live context always polls.
        public static bool SenderPollWanted(bool contextHistorical, bool epochChanged, bool newRuntimeStatus, bool newSameRunBook)
        {
            if (!SenderReplayGateOn || !contextHistorical) { return true; }
            return epochChanged | newRuntimeStatus | newSameRunBook;
        }

        // True only when the book is same-run as the context and not already consumed.
        public static bool SenderGateBookIsNew(bool bookPresent, string bookRun, string contextRun, bool sameObjectAsLastSeen)
        {
            // A missing context run id never matches, so an empty run cannot make a book count as
            // new.
            if (!SenderReplayGateBookOn || !bookPresent || sameObjectAsLastSeen || string.IsNullOrEmpty(contextRun)) { return false; }
            return string.Equals(bookRun, contextRun, StringComparison.Ordinal);
        }

        // Coalesce identical suppressed envelopes within a bounded window. Emit immediately on envelope change
        // or clock regression.
        public static bool SenderSuppressedAllowed(bool sameRunAsLastSuppressed, long nowTicks, long lastSenderEmitTicks)
        {
            if (!SenderSuppressedRateLimitOn || !sameRunAsLastSuppressed || lastSenderEmitTicks <= 0) { return true; }
            // Example in ticks: with the last emit at 1,000, now 50,000,999 is still inside the
            // window and gives false. Now 50,001,000, or now 999 after the clock went back, gives
            // true.
            return nowTicks < lastSenderEmitTicks || !(nowTicks - lastSenderEmitTicks < SenderSuppressedMinTicks);
        }

        public static string EscapeWithControls(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length + 16);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); continue;
                    case '\\': sb.Append("\\\\"); continue;
                    case '\n': sb.Append("\\n"); continue;
                    case '\r': sb.Append("\\r"); continue;
                    case '\t': sb.Append("\\t"); continue;
                    case '\b': sb.Append("\\b"); continue;
                    case '\f': sb.Append("\\f"); continue;
                    default:
                        if (c < 0x20) { sb.Append("\\u00").Append(((int)c).ToString("X2", System.Globalization.CultureInfo.InvariantCulture)); }
                        else { sb.Append(c); }
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
