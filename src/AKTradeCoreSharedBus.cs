/*
 * Process-wide store through which producers publish context, book and runtime-status snapshots
 * and consumers read them back by transport key. Every key passes through Key, which trims and
 * upper-cases it, and lookups that miss fall back to an UNKNOWN-connection twin sharing the first
 * two key parts. Historical contexts are also kept in one bounded queue per key, reset whenever
 * the producer run changes, and GetHistoricalContexts merges, deduplicates and orders them for
 * warmup. Runtime statuses keep a short per-key history for GetRuntimeStatusesAfter. Each publish,
 * and each Retire with a run id, bumps a shared stamp.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.Indicators
{
    public static class AKTradeCoreSharedBus
    {
        /// <summary>
        /// Latest snapshot per normalized key, replaced on each publish. Retire removes an entry
        /// only while it still belongs to the retiring run.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AKTradeCoreContextSnapshot> contexts =
            new ConcurrentDictionary<string, AKTradeCoreContextSnapshot>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, AKTradeCoreBookSnapshot> books =
            new ConcurrentDictionary<string, AKTradeCoreBookSnapshot>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, AKTradeCoreRuntimeStatusSnapshot> runtimeStatuses =
            new ConcurrentDictionary<string, AKTradeCoreRuntimeStatusSnapshot>(StringComparer.Ordinal);

        // Consumer-demand-driven Historical retention. Requests are clamped to the maximum; the shared
        // retention is the MAX over live requester entries, so removing requesters shrinks it back to the
        // no-Bridge size. The retention queue itself is allocated lazily per transport key at first publish.
        private const int HistoricalContextCapacityDefault = 12000;
        private const int HistoricalContextCapacityMax = 200000;
        // Per-requester registry (key = requester id). A 64-entry cap plus an "__OVERFLOW__" entry bounds
        // memory under pathological churn.
        private const int HistoricalContextCapacityNoBridge = 500;
        private const int HistoricalContextHeadroom = 2000;
        private const int HistoricalRequestRegistryMax = 64;
        /// <summary>
        /// Starts at the 500 floor and is rewritten only by RecomputeHistoricalCapacityLocked.
        /// Publishers read it with a volatile read when trimming queues.
        /// </summary>
        private static int historicalContextCapacity = HistoricalContextCapacityNoBridge;
        /// <summary>
        /// Guarded by historicalRequestSync. The reserved ids __ENSURE__ and __OVERFLOW__ live in
        /// the same table as requester ids, and __ENSURE__ occupies one of the 64 slots.
        /// </summary>
        private static readonly Dictionary<string, int> historicalRequests = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly object historicalRequestSync = new object();

        // Retained contiguous Historical contexts per transport key for consumer warmup.
        private static readonly ConcurrentDictionary<string, ConcurrentQueue<AKTradeCoreContextSnapshot>> historicalContexts =
            new ConcurrentDictionary<string, ConcurrentQueue<AKTradeCoreContextSnapshot>>(StringComparer.Ordinal);
        /// <summary>
        /// Run id that each key's retained queue belongs to. It is empty when the producer had
        /// none, which turns off the run filter in GetHistoricalContexts.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> historicalProducerRuns =
            new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Serializes queue reset, enqueue and trim against the snapshotting in
        /// GetHistoricalContexts, so a snapshot sees a queue either before or after a run switch,
        /// not midway.
        /// </summary>
        private static readonly object historicalSync = new object();

        // Monotonic publish stamp; readers can compare it before and after taking views.
        private static long busPublishStamp;
        // Key memo: a repeated read of the same key string collapses to a reference compare
        // instead of rebuilding the normalized key.
        private static readonly KeyMemo[] keyMemos = new KeyMemo[4];
        /// <summary>
        /// Write cursor for the memo ring. The incremented value masked with Length - 1 picks the
        /// slot, which works because the ring size of 4 is a power of two.
        /// </summary>
        private static int keyMemoNext;
        /// <summary>
        /// Immutable pair, so a reader that loads a slot sees a matching input and output even
        /// while another thread replaces that slot.
        /// </summary>
        private sealed class KeyMemo
        {
            public readonly string In;
            public readonly string Out;
            public KeyMemo(string input, string output) { In = input; Out = output; }
        }

        public static void EnsureHistoricalContextCapacity(int requestedBars)
        {
            // Clamps to the range 12,000 to 200,000 bars: 5,000 becomes 12,000 and 300,000 becomes
            // 200,000.
            int requested = Math.Max(HistoricalContextCapacityDefault, Math.Min(HistoricalContextCapacityMax, requestedBars));
            lock (historicalRequestSync)
            {
                int existing;
                // The shared __ENSURE__ entry only grows; a smaller later request leaves the
                // earlier larger one in place.
                if (historicalRequests.TryGetValue("__ENSURE__", out existing) && existing > requested) { requested = existing; }
                historicalRequests["__ENSURE__"] = requested;
                RecomputeHistoricalCapacityLocked();
            }
        }

        public static void RegisterHistoricalRequest(string requesterId, int requestedBars)
        {
            if (string.IsNullOrEmpty(requesterId)) { return; }
            int span = Math.Max(0, Math.Min(HistoricalContextCapacityMax, requestedBars));
            // Adds up to 2,000 bars of headroom, but only up to the 12,000 default: 3,000 becomes
            // 5,000, 11,000 becomes 12,000, and 50,000 stays 50,000.
            int requested = Math.Max(span, Math.Min(span + HistoricalContextHeadroom, HistoricalContextCapacityDefault));
            lock (historicalRequestSync)
            {
                // A new id arriving when 64 entries exist folds into __OVERFLOW__, which keeps the
                // largest request routed there. Unregistering such an id later finds no entry of
                // its own.
                if (!historicalRequests.ContainsKey(requesterId) && historicalRequests.Count >= HistoricalRequestRegistryMax)
                {
                    requesterId = "__OVERFLOW__";
                    int existing;
                    if (historicalRequests.TryGetValue(requesterId, out existing) && existing > requested) { requested = existing; }
                }
                historicalRequests[requesterId] = requested;
                RecomputeHistoricalCapacityLocked();
            }
        }

        public static void UnregisterHistoricalRequest(string requesterId)
        {
            if (string.IsNullOrEmpty(requesterId)) { return; }
            lock (historicalRequestSync)
            {
                // Capacity is recomputed only when an entry was actually removed.
                if (historicalRequests.Remove(requesterId)) { RecomputeHistoricalCapacityLocked(); }
            }
        }

        private static void RecomputeHistoricalCapacityLocked()
        {
            // The result is the largest live request, never below the 500 floor and never above
            // 200,000. With no entries it falls back to 500.
            int capacity = HistoricalContextCapacityNoBridge;
            foreach (KeyValuePair<string, int> item in historicalRequests)
            {
                if (item.Value > capacity) { capacity = item.Value; }
            }
            // Queues are not trimmed here; a lowered capacity takes effect on each key's next
            // historical publish.
            System.Threading.Volatile.Write(ref historicalContextCapacity, Math.Min(HistoricalContextCapacityMax, capacity));
        }

        public static int HistoricalCapacity
        {
            get { return System.Threading.Volatile.Read(ref historicalContextCapacity); }
        }

        public static long PublishStamp
        {
            get { return System.Threading.Interlocked.Read(ref busPublishStamp); }
        }

        private static string Key(string value)
        {
            // Memo lookup is by reference, so only the very same string instance hits. An equal
            // string from elsewhere is normalized again.
            if (value != null)
            {
                for (int i = 0; i < keyMemos.Length; i++)
                {
                    KeyMemo memo = System.Threading.Volatile.Read(ref keyMemos[i]);
                    if (memo != null && object.ReferenceEquals(memo.In, value)) { return memo.Out; }
                }
            }
            // Null, empty and blank keys all map to UNKNOWN|UNKNOWN|UNKNOWN, so such publishers
            // share one slot.
            string normalized = string.IsNullOrWhiteSpace(value) ? "UNKNOWN|UNKNOWN|UNKNOWN" : value.Trim().ToUpperInvariant();
            // Null is never memoized; a blank non-null string is memoized with the UNKNOWN result.
            if (value != null)
            {
                System.Threading.Volatile.Write(
                    ref keyMemos[System.Threading.Interlocked.Increment(ref keyMemoNext) & (keyMemos.Length - 1)],
                    new KeyMemo(value, normalized));
            }
            return normalized;
        }

        public static void PublishContext(AKTradeCoreContextSnapshot value)
        {
            if (value == null) { return; }
            string key = Key(value.TransportKey);
            contexts[key] = value;
            // Also becomes the key-independent latest context returned by Context.
            System.Threading.Volatile.Write(ref context, value);
            System.Threading.Interlocked.Increment(ref busPublishStamp);
            if (!value.IsHistorical) { return; }
            lock (historicalSync)
            {
                string current;
                // A first-seen or different producer run discards the key's whole retained queue
                // before the new run's first context is added.
                if (!historicalProducerRuns.TryGetValue(key, out current) ||
                    !string.Equals(current, value.ProducerRunId, StringComparison.Ordinal))
                {
                    ConcurrentQueue<AKTradeCoreContextSnapshot> previous;
                    historicalContexts.TryRemove(key, out previous);
                    historicalProducerRuns[key] = value.ProducerRunId ?? string.Empty;
                }
                ConcurrentQueue<AKTradeCoreContextSnapshot> queue = historicalContexts.GetOrAdd(
                    key, ignored => new ConcurrentQueue<AKTradeCoreContextSnapshot>());
                queue.Enqueue(value);
                AKTradeCoreContextSnapshot ignoredValue;
                // Trims the oldest entries until the queue fits the capacity read now, so one
                // publish can drop many entries after capacity has shrunk.
                while (queue.Count > System.Threading.Volatile.Read(ref historicalContextCapacity) && queue.TryDequeue(out ignoredValue)) { }
            }
        }

        /// <summary>
        /// Compares keys after normalization. Example: A|B|UNKNOWN is a twin of A|B|LIVE, but
        /// A|C|UNKNOWN is not, and a key is never its own twin.
        /// </summary>
        private static bool IsUnknownConnectionTwin(string candidateKey, string exactKey)
        {
            // Some bar types still expose UNKNOWN as ConnectionName. The first two key parts
            // must still match exactly.
            if (string.Equals(candidateKey, exactKey, StringComparison.Ordinal)) { return false; }
            string[] candidate = candidateKey.Split('|');
            string[] exact = exactKey.Split('|');
            return candidate.Length >= 3 && exact.Length >= 2
                && candidate[0] == exact[0]
                && candidate[1] == exact[1]
                && string.Equals(candidate[2], "UNKNOWN", StringComparison.OrdinalIgnoreCase);
        }

        private static string MarketPrefix(string transportKey)
        {
            string normalized = Key(transportKey);
            string[] parts = normalized.Split('|');
            // A|B|C gives A|B|, and a key with no bar gives itself followed by one bar.
            return parts.Length < 2 ? normalized + "|" : parts[0] + "|" + parts[1] + "|";
        }

        // Historical context reads allocate a small snapshot.
        public static AKTradeCoreContextSnapshot[] GetHistoricalContexts(string transportKey, int maxCount)
        {
            // A non-positive request returns an empty array without taking the lock.
            if (maxCount <= 0) { return new AKTradeCoreContextSnapshot[0]; }
            string key = Key(transportKey);
            Dictionary<long, AKTradeCoreContextSnapshot> bySource = new Dictionary<long, AKTradeCoreContextSnapshot>();
            List<AKTradeCoreContextSnapshot[]> historySnapshots = new List<AKTradeCoreContextSnapshot[]>(2);
            List<string> producerRuns = new List<string>(2);
            lock (historicalSync)
            {
                // First pass: if the exact key has a non-empty queue, twins are ignored entirely.
                bool exactRunnableKey = false;
                foreach (KeyValuePair<string, ConcurrentQueue<AKTradeCoreContextSnapshot>> item in historicalContexts)
                {
                    if (string.Equals(Key(item.Key), key, StringComparison.Ordinal) &&
                        item.Value != null && item.Value.Count > 0)
                    {
                        exactRunnableKey = true;
                        break;
                    }
                }
                foreach (KeyValuePair<string, ConcurrentQueue<AKTradeCoreContextSnapshot>> item in historicalContexts)
                {
                    string candidateKey = Key(item.Key);
                    if (!string.Equals(candidateKey, key, StringComparison.Ordinal) &&
                        (exactRunnableKey || !IsUnknownConnectionTwin(candidateKey, key))) { continue; }
                    ConcurrentQueue<AKTradeCoreContextSnapshot> queue = item.Value;
                    if (queue == null) { continue; }
                    string producerRun;
                    historicalProducerRuns.TryGetValue(candidateKey, out producerRun);
                    // Queues are copied with ToArray under the lock; all filtering and merging
                    // below run on those copies outside it.
                    historySnapshots.Add(queue.ToArray());
                    producerRuns.Add(producerRun);
                }
            }
            for (int index = 0; index < historySnapshots.Count; index++)
            {
                AKTradeCoreContextSnapshot[] values = historySnapshots[index];
                string producerRun = producerRuns[index];
                for (int j = 0; j < values.Length; j++)
                {
                    AKTradeCoreContextSnapshot candidate = values[j];
                    if (candidate == null || !candidate.IsHistorical || candidate.BarIndex < 0) { continue; }
                    // Entries from a run other than the key's recorded run are skipped; an empty
                    // recorded run admits all of them.
                    if (!string.IsNullOrEmpty(producerRun) &&
                        !string.Equals(candidate.ProducerRunId, producerRun, StringComparison.Ordinal)) { continue; }
                    // Without a source timestamp the bar index serves as a negative replay key.
                    long replayKey = candidate.SourceUtcNs != 0 ? candidate.SourceUtcNs : -(long)candidate.BarIndex - 1;
                    AKTradeCoreContextSnapshot previous;
                    // For each replay key the latest publish wins, and ties go to the higher
                    // producer sequence. Example: bar 5 without a source time keys as -6, and of
                    // two copies published at the same instant, the one with sequence 9 beats
                    // sequence 8.
                    if (!bySource.TryGetValue(replayKey, out previous) ||
                        candidate.PublishUtcNs > previous.PublishUtcNs ||
                        (candidate.PublishUtcNs == previous.PublishUtcNs && candidate.ProducerSequence > previous.ProducerSequence))
                    {
                        bySource[replayKey] = candidate;
                    }
                }
            }
            List<AKTradeCoreContextSnapshot> historical = new List<AKTradeCoreContextSnapshot>(bySource.Values);
            // Ascending by source time, then by bar index, so the result runs from oldest to
            // newest.
            historical.Sort((a, b) =>
            {
                int byTime = a.SourceUtcNs.CompareTo(b.SourceUtcNs);
                return byTime != 0 ? byTime : a.BarIndex.CompareTo(b.BarIndex);
            });
            int take = Math.Min(maxCount, historical.Count);
            AKTradeCoreContextSnapshot[] result = new AKTradeCoreContextSnapshot[take];
            // Keeps the newest maxCount entries: with 10 merged and maxCount 3, indices 7, 8 and 9
            // are returned in that order.
            int start = historical.Count - take;
            for (int i = 0; i < take; i++) { result[i] = historical[start + i]; }
            return result;
        }

        public static void PublishBook(AKTradeCoreBookSnapshot value)
        {
            if (value == null) { return; }
            // Books keep only the latest per key plus a global latest; no history is retained.
            books[Key(value.TransportKey)] = value;
            System.Threading.Volatile.Write(ref book, value);
            System.Threading.Interlocked.Increment(ref busPublishStamp);
        }

        public static void PublishRuntimeStatus(AKTradeCoreRuntimeStatusSnapshot value)
        {
            if (value == null) { return; }
            string key = Key(value.TransportKey);
            ConcurrentQueue<AKTradeCoreRuntimeStatusSnapshot> queue;
            // An existing queue always receives the status. A new key gets a queue only while
            // fewer than 32 keys have one; otherwise only the latest-status map below is updated.
            // The != null test just lets the GetOrAdd assignment sit inside the condition.
            if (runtimeStatusQueues.TryGetValue(key, out queue) ||
                (runtimeStatusQueues.Count < RuntimeStatusQueueKeysMax &&
                 (queue = runtimeStatusQueues.GetOrAdd(key, newRuntimeStatusQueue)) != null))
            {
                queue.Enqueue(value);
                AKTradeCoreRuntimeStatusSnapshot discarded;
                // Oldest statuses beyond 64 per key are dropped.
                while (queue.Count > RuntimeStatusQueueCap && queue.TryDequeue(out discarded)) { }
            }
            runtimeStatuses[key] = value;
            System.Threading.Interlocked.Increment(ref busPublishStamp);
        }

        public static AKTradeCoreRuntimeStatusSnapshot[] GetRuntimeStatusesAfter(
            AKTradeCoreRuntimeStatusSnapshot latest, long afterVersion)
        {
            // Without a latest status there is no key to look up, so the result is empty.
            if (latest == null) { return new AKTradeCoreRuntimeStatusSnapshot[0]; }
            ConcurrentQueue<AKTradeCoreRuntimeStatusSnapshot> queue;
            AKTradeCoreRuntimeStatusSnapshot[] values =
                runtimeStatusQueues.TryGetValue(Key(latest.TransportKey), out queue) && queue != null
                    ? queue.ToArray() : new AKTradeCoreRuntimeStatusSnapshot[0];
            List<AKTradeCoreRuntimeStatusSnapshot> result =
                new List<AKTradeCoreRuntimeStatusSnapshot>(Math.Min(values.Length + 1, RuntimeStatusQueueCap + 1));
            bool hasLatest = false;
            for (int i = 0; i < values.Length; i++)
            {
                AKTradeCoreRuntimeStatusSnapshot value = values[i];
                if (value == null) { continue; }
                // Reference identity, not version, decides whether latest is already in the queue
                // copy.
                if (object.ReferenceEquals(value, latest)) { hasLatest = true; }
                if (value.Version > afterVersion) { result.Add(value); }
            }
            // Latest is appended last when the queue lacks it, such as for a key that never got a
            // queue. Example: queue versions 3, 4, 5 with afterVersion 4 give [5]; with no queue
            // and a latest of version 6, the result is [6].
            if (!hasLatest && latest.Version > afterVersion) { result.Add(latest); }
            return result.ToArray();
        }

        public static void Retire(string transportKey, string runId)
        {
            // An empty run id does nothing, not even a stamp bump.
            if (string.IsNullOrEmpty(runId)) { return; }
            string key = Key(transportKey);
            AKTradeCoreContextSnapshot removedContext;
            // Each of the three maps is checked on its own, and only an entry whose run matches is
            // removed. Removing the KeyValuePair through ICollection deletes the entry only if it
            // still holds the value just read, so a snapshot published by a new run in between
            // survives.
            if (contexts.TryGetValue(key, out removedContext) && removedContext != null &&
                string.Equals(removedContext.ProducerRunId, runId, StringComparison.Ordinal))
            {
                ((ICollection<KeyValuePair<string, AKTradeCoreContextSnapshot>>)contexts).Remove(
                    new KeyValuePair<string, AKTradeCoreContextSnapshot>(key, removedContext));
            }
            AKTradeCoreBookSnapshot removedBook;
            if (books.TryGetValue(key, out removedBook) && removedBook != null &&
                string.Equals(removedBook.ProducerRunId, runId, StringComparison.Ordinal))
            {
                ((ICollection<KeyValuePair<string, AKTradeCoreBookSnapshot>>)books).Remove(
                    new KeyValuePair<string, AKTradeCoreBookSnapshot>(key, removedBook));
            }
            AKTradeCoreRuntimeStatusSnapshot removedStatus;
            if (runtimeStatuses.TryGetValue(key, out removedStatus) && removedStatus != null &&
                string.Equals(removedStatus.ProducerRunId, runId, StringComparison.Ordinal))
            {
                ((ICollection<KeyValuePair<string, AKTradeCoreRuntimeStatusSnapshot>>)runtimeStatuses).Remove(
                    new KeyValuePair<string, AKTradeCoreRuntimeStatusSnapshot>(key, removedStatus));
            }
            // Historical queues, runtime-status queues and the global Context and Book values are
            // left untouched.
            System.Threading.Interlocked.Increment(ref busPublishStamp);
        }

        // Most recently published bridge build marker.
        private static string lastBuildTag;
        public static string LastBuildTag { get { return System.Threading.Volatile.Read(ref lastBuildTag); } }
        public static void PublishBuildTag(string tag) { System.Threading.Volatile.Write(ref lastBuildTag, tag); }
        /// <summary>
        /// Raw UTC DateTime ticks, read through LastBridgeHeartbeatUtc; zero or below reads as
        /// DateTime.MinValue.
        /// </summary>
        public static long LastBridgeHeartbeatUtcTicks;

        // Current Historical producer run bound to a key, falling back to an UNKNOWN-connection twin.
        public static string HistoricalProducerRunOf(string transportKey)
        {
            string key = Key(transportKey);
            string run;
            // An empty recorded run counts as absent, so the twin search also runs then.
            if (historicalProducerRuns.TryGetValue(key, out run) && !string.IsNullOrEmpty(run)) { return run; }
            // The first twin with a run wins; when there are several, the choice follows
            // dictionary enumeration order.
            foreach (KeyValuePair<string, string> item in historicalProducerRuns)
            {
                if (!string.IsNullOrEmpty(item.Value) &&
                    IsUnknownConnectionTwin(Key(item.Key), key)) { return item.Value; }
            }
            return string.Empty;
        }

        public static bool TryGetContext(string transportKey, out AKTradeCoreContextSnapshot value)
        {
            string key = Key(transportKey);
            AKTradeCoreContextSnapshot exact;
            if (contexts.TryGetValue(key, out exact) && exact != null) { value = exact; return true; }
            exact = null;
            // On an exact miss, the twin with the greatest PublishUtcNs is chosen; on a tie, the
            // first one enumerated stays.
            foreach (KeyValuePair<string, AKTradeCoreContextSnapshot> item in contexts)
            {
                if (item.Value != null && IsUnknownConnectionTwin(Key(item.Key), key) &&
                    (exact == null || item.Value.PublishUtcNs > exact.PublishUtcNs)) { exact = item.Value; }
            }
            value = exact;
            return exact != null;
        }
        public static bool TryGetBook(string transportKey, out AKTradeCoreBookSnapshot value)
        {
            string key = Key(transportKey);
            AKTradeCoreBookSnapshot exact;
            if (books.TryGetValue(key, out exact) && exact != null) { value = exact; return true; }
            exact = null;
            // Same exact-then-twin fallback as TryGetContext, also ranked by PublishUtcNs.
            foreach (KeyValuePair<string, AKTradeCoreBookSnapshot> item in books)
            {
                if (item.Value != null && IsUnknownConnectionTwin(Key(item.Key), key) &&
                    (exact == null || item.Value.PublishUtcNs > exact.PublishUtcNs)) { exact = item.Value; }
            }
            value = exact;
            return exact != null;
        }
        public static bool TryGetRuntimeStatus(string transportKey, out AKTradeCoreRuntimeStatusSnapshot value)
        {
            string key = Key(transportKey);
            AKTradeCoreRuntimeStatusSnapshot exact;
            if (runtimeStatuses.TryGetValue(key, out exact) && exact != null) { value = exact; return true; }
            exact = null;
            // Twins are ranked here by SourceUtcNs rather than PublishUtcNs.
            foreach (KeyValuePair<string, AKTradeCoreRuntimeStatusSnapshot> item in runtimeStatuses)
            {
                if (item.Value != null && IsUnknownConnectionTwin(Key(item.Key), key) &&
                    (exact == null || item.Value.SourceUtcNs > exact.SourceUtcNs)) { exact = item.Value; }
            }
            value = exact;
            return exact != null;
        }
        // Market prefix (first two key parts) for one transport key.
        public static string MarketPrefixOf(string transportKey) { return MarketPrefix(transportKey); }

        // Diagnostic probes.
        public static int HistoricalContextCountTotal()
        {
            // Any exception while summing returns -1, so a negative result marks a failed probe
            // rather than a count.
            try
            {
                int totalCount = 0;
                foreach (KeyValuePair<string, ConcurrentQueue<AKTradeCoreContextSnapshot>> historyItem in historicalContexts)
                {
                    if (historyItem.Value != null)
                    {
                        totalCount += historyItem.Value.Count;
                    }
                }
                // The measured retained depth, not the capacity limit.
                return totalCount;
            }
            catch { return -1; }
        }
        public static int HistoricalContextCapacityNow()
        {
            return System.Threading.Volatile.Read(ref historicalContextCapacity);
        }
        public static string DumpDiag()
        {
            var sb = new System.Text.StringBuilder();
            // 621355968000000000 is the DateTime tick count at the Unix epoch, so this turns now
            // into Unix nanoseconds for subtraction from PublishUtcNs.
            long nowNs = (DateTime.UtcNow.Ticks - 621355968000000000L) * 100L;
            foreach (KeyValuePair<string, AKTradeCoreContextSnapshot> item in contexts)
            {
                var v = item.Value;
                if (v == null) { continue; }
                // Run ids print truncated to 8 chars, and ages print in whole milliseconds.
                sb.Append("CTX[").Append(item.Key).Append("] run=")
                  .Append((v.ProducerRunId ?? "").Length > 8 ? v.ProducerRunId.Substring(0, 8) : v.ProducerRunId)
                  .Append(" hist=").Append(v.IsHistorical ? 1 : 0)
                  .Append(" seq=").Append(v.ProducerSequence)
                  .Append(" bar=").Append(v.BarIndex)
                  .Append(" age_ms=").Append((nowNs - v.PublishUtcNs) / 1000000L)
                  .Append("; ");
            }
            foreach (KeyValuePair<string, AKTradeCoreBookSnapshot> item in books)
            {
                var v = item.Value;
                if (v == null) { continue; }
                // A null Levels array prints as -1.
                sb.Append("BOOK[").Append(item.Key).Append("] run=")
                  .Append((v.ProducerRunId ?? "").Length > 8 ? v.ProducerRunId.Substring(0, 8) : v.ProducerRunId)
                  .Append(" seq=").Append(v.ProducerSequence)
                  .Append(" ver=").Append(v.Version)
                  .Append(" levels=").Append(v.Levels == null ? -1 : v.Levels.Length)
                  .Append(" age_ms=").Append((nowNs - v.PublishUtcNs) / 1000000L)
                  .Append("; ");
            }
            return sb.ToString();
        }

        // Latest published snapshot regardless of key.
        public static AKTradeCoreContextSnapshot Context
        {
            // Key-independent latest values. Retire never clears them, so they can still point at
            // a retired run's snapshot.
            get { return System.Threading.Volatile.Read(ref context); }
        }

        public static AKTradeCoreBookSnapshot Book
        {
            get { return System.Threading.Volatile.Read(ref book); }
        }

        public static DateTime LastBridgeHeartbeatUtc
        {
            get
            {
                long ticks = System.Threading.Interlocked.Read(ref LastBridgeHeartbeatUtcTicks);
                return ticks <= 0 ? DateTime.MinValue : new DateTime(ticks, DateTimeKind.Utc);
            }
        }

        private static AKTradeCoreContextSnapshot context;
        private static AKTradeCoreBookSnapshot book;
        /// <summary>
        /// Per-key runtime status history length, used by PublishRuntimeStatus and to size the
        /// results of GetRuntimeStatusesAfter.
        /// </summary>
        private const int RuntimeStatusQueueCap = 64;
        // Bounded number of per-key runtime status queues.
        private const int RuntimeStatusQueueKeysMax = 32;
        private static readonly ConcurrentDictionary<string, ConcurrentQueue<AKTradeCoreRuntimeStatusSnapshot>> runtimeStatusQueues =
            new ConcurrentDictionary<string, ConcurrentQueue<AKTradeCoreRuntimeStatusSnapshot>>(StringComparer.Ordinal);
        /// <summary>
        /// One shared factory delegate passed to GetOrAdd, so no new lambda is allocated per
        /// publish.
        /// </summary>
        private static readonly Func<string, ConcurrentQueue<AKTradeCoreRuntimeStatusSnapshot>> newRuntimeStatusQueue =
            ignored => new ConcurrentQueue<AKTradeCoreRuntimeStatusSnapshot>();
    }
}
