/*
 * Tracks orders that have left the live order map while their lifecycle entry still exists, bounds
 * the lifecycle map and its side stores, counts trapped-iceberg "TI" events per minute, and writes
 * a diagnostics JSON fragment. V412H2Pump is the driver: it drains due pending ids through
 * V412H2Classify into either v412H2Shadow (lifecycle kept) or v412H2Store (lifecycle removed),
 * notes newly trapped shadow entries, runs V412H2Sweep on an interval and publishes gauges with
 * volatile writes. V412H2TrimMap and V412H2TrimStore evict by tier and age, and evictions are
 * recorded through V412H2NoteLost. V412H2DiagPart reads the published gauges, plus the minute ring
 * and census under v412H2RingLock. The S20 helpers at the end feed closed primary-series bars to
 * S20Bar in order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// One maintenance pass at time now, which must use the same units as DueTicks,
        /// V412H2DelayTicks and the sweep interval; protectId names an order that is never
        /// classified here. The steps run in this order: flush the shadow map when detaching is on,
        /// drain due pending ids, note shadow entries that became trapped, sweep if due, then
        /// publish counts.
        /// </summary>
        private void V412H2Pump(long now, string protectId)
        {
            // Start time for the microsecond duration that feeds the pump_us high-water mark at
            // the end of the pass.
            long b = System.Diagnostics.Stopwatch.GetTimestamp();
            // The flag is read once so that the shadow flush and every pending classification in
            // this pass use the same mode.
            bool det = v412H2DetachOn;
            if (det && v412H2Shadow.Count > 0)
            {
                // Keys are copied to scratch and the shadow map is cleared first, so each id can
                // be reclassified with on=true without changing the dictionary while it is
                // enumerated. Still-working ids move to the store; the rest are only counted.
                v412H2Scratch.Clear();
                foreach (var kv in v412H2Shadow) v412H2Scratch.Add(kv.Key);
                v412H2Shadow.Clear();
                for (int i = 0; i < v412H2Scratch.Count; i++) V412H2Classify(v412H2Scratch[i], now, true, protectId);
                v412H2Scratch.Clear();
            }

            // Up to 20000 entries are handled per pass. The loop stops at the first head entry
            // that is not yet due, so any due entries queued behind it wait for a later pass.
            int n = 0;
            while (v412H2Pend.Count > 0 && n < 20000 && v412H2Pend.Peek().DueTicks <= now)
            {
                V412H2PendItem pp = v412H2Pend.Dequeue();
                n++;
                // Null ids still use up one of the 20000 slots.
                if (pp.Id == null) continue;
                // The id is live again or protected, so it is counted as back and dropped. Its
                // v412H2LeftAt record stays until Sweep removes it as an orphan.
                if (v281MboOrders.ContainsKey(pp.Id) || (protectId != null && string.Equals(pp.Id, protectId, System.StringComparison.Ordinal)))
                {
                    System.Threading.Interlocked.Increment(ref v412H2Back);
                    continue;
                }
                long lt;
                // A pending entry acts only if the id has a left-at time that is at least
                // V412H2DelayTicks old. For example, with left-at 1000, delay 500 and now 1300,
                // the entry is counted stale and discarded, not requeued.
                if (!v412H2LeftAt.TryGetValue(pp.Id, out lt) || (now - lt) < V412H2DelayTicks)
                {
                    System.Threading.Interlocked.Increment(ref v412H2Stale);
                    continue;
                }
                // The record is removed before classifying, so a second pending entry for the same
                // id finds no record and counts as stale.
                v412H2LeftAt.Remove(pp.Id);
                V412H2Classify(pp.Id, now, det, protectId);
            }

            // dn counts shadow entries that could still become TI: flagged possible, not yet
            // counted and not yet trapped. Entries whose lifecycle is now trapped are marked
            // counted once and logged to the TI ring.
            int dn = 0;
            if (v412H2Shadow.Count > 0)
            {
                foreach (var kv in v412H2Shadow)
                {
                    V412H2Ghost gs = kv.Value;
                    if (gs == null || gs.Life == null || !gs.TiPossible || gs.TiCounted) continue;
                    if (gs.Life.IsTrapped) { gs.TiCounted = true; V412H2NoteGhostTi(kv.Key, now); continue; }
                    dn++;
                }
            }

            // The next deadline is set before sweeping, so sweeps run at most once per
            // V412H2SweepTicks.
            if (now >= v412H2NextSweep) { v412H2NextSweep = now + V412H2SweepTicks; V412H2Sweep(now); }

            // These gauges are published with volatile writes for V412H2DiagPart; LifeMax holds
            // the largest lifecycle count seen.
            int ln = v291MboLifecycle.Count;
            System.Threading.Volatile.Write(ref v412H2LifeN, ln);
            if (ln > System.Threading.Volatile.Read(ref v412H2LifeMax)) System.Threading.Volatile.Write(ref v412H2LifeMax, ln);
            System.Threading.Volatile.Write(ref v412H2GhostN, v412H2Shadow.Count);
            System.Threading.Volatile.Write(ref v412H2GhostIceN, dn);
            System.Threading.Volatile.Write(ref v412H2StoreN, v412H2Store.Count);
            System.Threading.Volatile.Write(ref v412H2PendN, v412H2Pend.Count);
            // Converts elapsed Stopwatch ticks to microseconds, and Max(1, …) prevents division by
            // zero. For example, 30000 ticks at a frequency of 10,000,000 gives 3000 µs.
            long mu = (System.Diagnostics.Stopwatch.GetTimestamp() - b) * 1000000L / System.Math.Max(1L, System.Diagnostics.Stopwatch.Frequency);
            if (mu > System.Threading.Interlocked.Read(ref v412H2PumpUsMax)) System.Threading.Interlocked.Exchange(ref v412H2PumpUsMax, mu);
        }

        /// <summary>
        /// Checks in order: live or protected counts as back, a missing or null lifecycle counts as
        /// gone, a finished lifecycle counts as done, otherwise the entry is a working ghost. With
        /// on=true the lifecycle is taken out of v291MboLifecycle and kept in v412H2Store. With
        /// on=false it stays in the map and is mirrored into v412H2Shadow. TiPossible is set only
        /// for untrapped lifecycles with an iceberg flag.
        /// </summary>
        private void V412H2Classify(string id, long now, bool on, string protectId)
        {
            if (id == null) return;
            if (v281MboOrders.ContainsKey(id) || (protectId != null && string.Equals(id, protectId, System.StringComparison.Ordinal)))
            {
                System.Threading.Interlocked.Increment(ref v412H2Back);
                return;
            }
            V292MboLifecycleState s;
            if (!v291MboLifecycle.TryGetValue(id, out s) || s == null)
            {
                System.Threading.Interlocked.Increment(ref v412H2Gone);
                return;
            }
            if (!s.IsWorking)
            {
                System.Threading.Interlocked.Increment(ref v412H2Done);
                return;
            }
            bool pot = !s.IsTrapped && (s.IsExactRefillIceberg || s.IsAggressiveIceberg || s.IsSyntheticIceberg);
            if (on)
            {
                // Trimming comes before insertion; at 20000 entries TrimStore cuts the store back
                // to 18000.
                if (v412H2Store.Count >= 20000) V412H2TrimStore(now);
                v291MboLifecycle.Remove(id);
                // The indexer replaces any earlier store entry for this id with a new one, which
                // has Parked false and a fresh SinceTicks.
                v412H2Store[id] = new V412H2Ghost { Life = s, SinceTicks = now, TiPossible = pot };
                System.Threading.Interlocked.Increment(ref v412H2Det);
                if (pot) System.Threading.Interlocked.Increment(ref v412H2DetIce);
            }
            else
            {
                // An id already shadowed keeps its original SinceTicks and TiPossible.
                if (v412H2Shadow.ContainsKey(id)) return;
                if (v412H2Shadow.Count >= V412H2ShadowMax)
                {
                    System.Threading.Interlocked.Increment(ref v412H2ShadowFull);
                    return;
                }
                // The lifecycle stays in v291MboLifecycle. Sweep drops this entry once that map no
                // longer holds the same object or it stops working.
                v412H2Shadow[id] = new V412H2Ghost { Life = s, SinceTicks = now, TiPossible = pot };
                System.Threading.Interlocked.Increment(ref v412H2Shadowed);
                if (pot) System.Threading.Interlocked.Increment(ref v412H2ShadowedIce);
            }
        }

        /// <summary>
        /// Uses the timestamp of the last "TI" pulse for the id in v291MboPulses, in enumeration
        /// order. If none is found it counts ti_nf and falls back to now. The time is turned into a
        /// minute count and a second-of-minute from V412H2UnixEpochTicks, then tallied in a 16-slot
        /// ring indexed by minute &amp; 15.
        /// </summary>
        private void V412H2NoteGhostTi(string id, long now)
        {
            long ety = 0;
            foreach (V292MboPulse pp in v291MboPulses)
            {
                if (pp != null && pp.Code == "TI" && string.Equals(pp.OrderId, id, System.StringComparison.Ordinal)) ety = pp.TimeUtc.Ticks;
            }
            if (ety <= 0) { System.Threading.Interlocked.Increment(ref v412H2TiNf); ety = now; }
            long pmin = (ety - V412H2UnixEpochTicks) / TimeSpan.TicksPerMinute;
            int ssec = (int)(((ety - V412H2UnixEpochTicks) / TimeSpan.TicksPerSecond) % 60L);
            System.Threading.Interlocked.Increment(ref v412H2Ti);
            lock (v412H2RingLock)
            {
                // A slot that holds an older minute is reset before counting. For example, pmin
                // 1000 maps to slot 8 (1000 = 62·16 + 8), so minute 984 in that slot is
                // overwritten.
                int s = (int)(pmin & 15L);
                if (v412H2RingMin[s] != pmin) { v412H2RingMin[s] = pmin; v412H2RingN[s] = 0; v412H2RingSec[s] = -1; }
                v412H2RingN[s]++;
                // The slot keeps the latest second seen within its minute, starting from the -1
                // sentinel.
                if (ssec > v412H2RingSec[s]) v412H2RingSec[s] = ssec;
            }
            // ti_min counts changes of minute between successive TI notes, not distinct minutes
            // overall.
            if (pmin != v412H2TiCurMin)
            {
                v412H2TiCurMin = pmin;
                System.Threading.Interlocked.Increment(ref v412H2TiMin);
            }
            // Stored atomically for the diagnostics reader, which prints null while the value is
            // negative.
            System.Threading.Interlocked.Exchange(ref v412H2TiLastMin, pmin);
        }

        /// <summary>
        /// Three prunings share the scratch list, and it is cleared after each. First, shadow
        /// entries whose lifecycle is missing, replaced, finished or live again. Second, store
        /// entries older than V412H2StoreTtlTicks, removed through StoreDropAt so parked ones are
        /// recorded as lost. Third, left-at records older than V412H2LeftOrphanTicks.
        /// </summary>
        private void V412H2Sweep(long now)
        {
            v412H2Scratch.Clear();
            foreach (KeyValuePair<string, V412H2Ghost> kv in v412H2Shadow)
            {
                V292MboLifecycleState s;
                // ReferenceEquals catches a lifecycle that was recreated under the same id, so a
                // newer episode is not kept under an old ghost.
                if (kv.Value == null || !v291MboLifecycle.TryGetValue(kv.Key, out s) || !object.ReferenceEquals(s, kv.Value.Life) ||
                    s == null || !s.IsWorking || v281MboOrders.ContainsKey(kv.Key)) v412H2Scratch.Add(kv.Key);
            }
            for (int i = 0; i < v412H2Scratch.Count; i++) v412H2Shadow.Remove(v412H2Scratch[i]);
            v412H2Scratch.Clear();

            // For example, with now 10000 and a TTL of 3000, old is 7000: SinceTicks 6999 is
            // dropped and 7000 is kept.
            long old = now - V412H2StoreTtlTicks;
            foreach (KeyValuePair<string, V412H2Ghost> kv in v412H2Store)
            {
                if (kv.Value == null || kv.Value.SinceTicks < old) v412H2Scratch.Add(kv.Key);
            }
            for (int i = 0; i < v412H2Scratch.Count; i++) V412H2StoreDropAt(v412H2Scratch[i]);
            if (v412H2Scratch.Count > 0) System.Threading.Interlocked.Add(ref v412H2StoreDrop, v412H2Scratch.Count);
            v412H2Scratch.Clear();

            if (v412H2LeftAt.Count > 0)
            {
                long lo = now - V412H2LeftOrphanTicks;
                foreach (KeyValuePair<string, long> kv in v412H2LeftAt)
                    if (kv.Value < lo) v412H2Scratch.Add(kv.Key);
                for (int i = 0; i < v412H2Scratch.Count; i++) v412H2LeftAt.Remove(v412H2Scratch[i]);
                v412H2Scratch.Clear();
            }
            // If scratch grew beyond V410MboOrdCap its buffer is cut to 256 entries; this is valid
            // only because the list is empty here.
            if (v412H2Scratch.Capacity > V410MboOrdCap) v412H2Scratch.Capacity = 256;
            // The census runs only when cap trimming is off, so the tiers are then only observed,
            // not acted on.
            if (!v412H2CapOn) V412H2CapCensus();
        }

        /// <summary>
        /// Above 20000 lifecycles, counts entries per tier with the same tiering as TrimMap. Tier 0
        /// is finished, 2 is finished iceberg, 1 and 3 are shadowed working, 4 and 5 are unshadowed
        /// working, and 6 is live; null states count as tier 0. It then finds the tier that
        /// eviction down to 18000 would reach.
        /// </summary>
        private void V412H2CapCensus()
        {
            int n = v291MboLifecycle.Count;
            if (n <= 20000) return;
            long wc = System.Diagnostics.Stopwatch.GetTimestamp();
            int[] cen = v412H2Cen;
            System.Array.Clear(cen, 0, cen.Length);
            foreach (KeyValuePair<string, V292MboLifecycleState> kv in v291MboLifecycle)
            {
                V292MboLifecycleState s = kv.Value;
                int t = 0;
                if (s != null)
                {
                    bool ice = V308IsIceEpisode(s);
                    if (!s.IsWorking) t = ice ? 2 : 0;
                    else if (v281MboOrders.ContainsKey(kv.Key)) t = 6;
                    else
                    {
                        V412H2Ghost gs;
                        if (v412H2Shadow.Count > 0 && v412H2Shadow.TryGetValue(kv.Key, out gs) && gs != null && object.ReferenceEquals(gs.Life, s)) t = ice ? 3 : 1;
                        else t = ice ? 5 : 4;
                    }
                }
                cen[t]++;
            }
            int excess = n - 18000;
            int acc = 0;
            int w = 6;
            // Adds tier counts in index order until they cover the excess. For example, with n
            // 20500 the excess is 2500, and cen 1000, 1000, 800 gives 1000, 2000, 2800, so w is 2.
            for (int i = 0; i < cen.Length; i++) { acc += cen[i]; if (acc >= excess) { w = i; break; } }
            System.Threading.Interlocked.Increment(ref v412H2Over);
            // A negative WFirst means unset, so it keeps the first census result, while WTier
            // keeps the highest.
            if (System.Threading.Volatile.Read(ref v412H2WFirst) < 0) System.Threading.Volatile.Write(ref v412H2WFirst, w);
            if (w > System.Threading.Volatile.Read(ref v412H2WTier)) System.Threading.Volatile.Write(ref v412H2WTier, w);
            // The copy is made under the ring lock so the diagnostics reader sees all seven counts
            // from one census.
            lock (v412H2RingLock) System.Array.Copy(cen, v412H2CenPub, cen.Length);
            long mu = (System.Diagnostics.Stopwatch.GetTimestamp() - wc) * 1000000L / System.Math.Max(1L, System.Diagnostics.Stopwatch.Frequency);
            if (mu > System.Threading.Interlocked.Read(ref v412H2CenUsMax)) System.Threading.Interlocked.Exchange(ref v412H2CenUsMax, mu);
        }

        /// <summary>
        /// Removes one store entry. Entries parked by TrimMap no longer have a lifecycle entry, so
        /// their removal is recorded as lost with no expiry.
        /// </summary>
        private void V412H2StoreDropAt(string id)
        {
            V412H2Ghost gs;
            if (id == null || !v412H2Store.TryGetValue(id, out gs)) return;
            v412H2Store.Remove(id);
            if (gs != null && gs.Parked)
            {
                System.Threading.Interlocked.Increment(ref v412H2EvLost);
                V412H2NoteLost(id, long.MaxValue);
            }
        }

        /// <summary>
        /// Records the id in v412H2Lost with a new sequence number and adds an (id, seq) reference
        /// to a FIFO capped at 50000. When an old reference is evicted, the map entry is removed
        /// only if its sequence still matches. For example, if A was noted at seq 5 and again at
        /// seq 9, evicting (A,5) keeps the seq-9 record.
        /// </summary>
        private void V412H2NoteLost(string id, long untilTicks)
        {
            if (id == null) return;
            while (v412H2LostFifo.Count >= 50000)
            {
                V412H2LostRef old = v412H2LostFifo.Dequeue();
                V412H2LostItem it;
                if (old.Id != null && v412H2Lost.TryGetValue(old.Id, out it) && it.Seq == old.Seq) v412H2Lost.Remove(old.Id);
            }
            long sq = ++v412H2LostSeq;
            V412H2LostItem li;
            li.Seq = sq; li.UntilTicks = untilTicks;
            v412H2Lost[id] = li;
            V412H2LostRef r;
            r.Id = id;
            r.Seq = sq;
            v412H2LostFifo.Enqueue(r);
        }

        /// <summary>
        /// Grows the sort buffers with 25% headroom plus 16, discarding their contents. For
        /// example, n 20001 gives 25017.
        /// </summary>
        private void V412H2EnsureSort(int n)
        {
            if (v412H2SortKeys.Length >= n) return;
            int cap = n + (n >> 2) + 16;
            v412H2SortKeys = new long[cap];
            v412H2SortIds = new string[cap];
        }

        /// <summary>
        /// Above 20000 lifecycles, evicts entries down to 18000, skipping protectId. Keys sort
        /// lowest tier first, then oldest LastUpdateUtc. Shadowed working entries (tiers 1 and 3)
        /// move to the store as parked. Every other evicted id is recorded lost, expiring after its
        /// completion time plus retention if finished, or never if still working.
        /// </summary>
        private void V412H2TrimMap(string protectId, long now)
        {
            int n = v291MboLifecycle.Count;
            if (n <= 20000) return;
            V412H2EnsureSort(n);
            int m = 0;
            foreach (KeyValuePair<string, V292MboLifecycleState> kv in v291MboLifecycle)
            {
                // Stops if the map yields more entries than the buffer that was sized from its
                // count.
                if (m >= v412H2SortKeys.Length) break;
                if (protectId != null && string.Equals(kv.Key, protectId, System.StringComparison.Ordinal)) continue;
                V292MboLifecycleState s = kv.Value;
                long t = 0;
                long l = 0;
                if (s != null)
                {
                    bool ice = V308IsIceEpisode(s);
                    if (!s.IsWorking) t = ice ? 2 : 0;
                    else if (v281MboOrders.ContainsKey(kv.Key)) t = 6;
                    else
                    {
                        V412H2Ghost gs;
                        if (v412H2Shadow.Count > 0 && v412H2Shadow.TryGetValue(kv.Key, out gs) && gs != null && object.ReferenceEquals(gs.Life, s)) t = ice ? 3 : 1;
                        else t = ice ? 5 : 4;
                    }
                    // Masking to 2^60−1 keeps the update time below the tier bits. Present-day
                    // DateTime tick values, around 6.4×10^17, lie below 2^60 and pass unchanged.
                    l = s.LastUpdateUtc.Ticks & 1152921504606846975L;
                }
                // The tier is at most 6, so tier<<60 stays below 2^63 and the keys stay positive.
                // A tier-0 key always sorts before a tier-4 key whatever their times.
                v412H2SortKeys[m] = (t << 60) | l;
                v412H2SortIds[m] = kv.Key;
                m++;
            }
            System.Array.Sort(v412H2SortKeys, v412H2SortIds, 0, m);
            // Min(m, …) applies because skipping protectId can leave m below n. For example, n
            // 20300 evicts 2300 entries.
            int excess = System.Math.Min(m, n - 18000);
            // Retention is at least 10 seconds, expressed in ticks.
            long retTk = System.Math.Max(10, V292LifecycleRetentionSeconds) * TimeSpan.TicksPerSecond;
            for (int i = 0; i < excess; i++)
            {
                long tier = v412H2SortKeys[i] >> 60;
                string id = v412H2SortIds[i];
                bool parked = false;
                if (tier == 1 || tier == 3)
                {
                    V412H2Ghost go;
                    if (v412H2Shadow.TryGetValue(id, out go) && go != null)
                    {
                        v412H2Shadow.Remove(id);
                        if (v412H2Store.Count >= 20000) V412H2TrimStore(now);
                        go.SinceTicks = now; go.Parked = true;
                        v412H2Store[id] = go;
                        System.Threading.Interlocked.Increment(ref v412H2EvPark);
                        parked = true;
                    }
                }
                if (!parked)
                {
                    long until = long.MaxValue;
                    V292MboLifecycleState dr;
                    if (v291MboLifecycle.TryGetValue(id, out dr) && dr != null && !dr.IsWorking)
                        until = (dr.CompletedUtc == System.DateTime.MinValue ? now : dr.CompletedUtc.Ticks) + retTk;
                    V412H2NoteLost(id, until);
                }
                // Parked entries are removed from the lifecycle map too; their state object lives
                // on in the store with Parked set.
                v291MboLifecycle.Remove(id);
                System.Threading.Interlocked.Increment(ref v412H2Ev);
                if (tier == 2 || tier == 3 || tier == 5) System.Threading.Interlocked.Increment(ref v412H2EvIce);
                if (tier >= 4) System.Threading.Interlocked.Increment(ref v412H2EvWork);
            }
            // Clears the id references so the reused buffer does not keep strings alive.
            System.Array.Clear(v412H2SortIds, 0, m);
            System.Threading.Interlocked.Increment(ref v412H2Trims);
        }

        /// <summary>
        /// When the store reaches 20000 entries, sorts them by SinceTicks and drops the oldest down
        /// to 18000 through StoreDropAt. Null values sort first via long.MinValue, so they go
        /// first; for example, n 20000 drops 2000.
        /// </summary>
        private void V412H2TrimStore(long now)
        {
            int n = v412H2Store.Count;
            if (n < 20000) return;
            if (v412H2StoreSortKeys.Length < n) { int cap = n + (n >> 2) + 16; v412H2StoreSortKeys = new long[cap]; v412H2StoreSortIds = new string[cap]; }
            int m = 0;
            foreach (KeyValuePair<string, V412H2Ghost> kv in v412H2Store)
            {
                if (m >= v412H2StoreSortKeys.Length) break;
                v412H2StoreSortKeys[m] = kv.Value == null ? long.MinValue : kv.Value.SinceTicks;
                v412H2StoreSortIds[m] = kv.Key;
                m++;
            }
            System.Array.Sort(v412H2StoreSortKeys, v412H2StoreSortIds, 0, m);
            int excess = System.Math.Min(m, n - 18000);
            for (int i = 0; i < excess; i++) V412H2StoreDropAt(v412H2StoreSortIds[i]);
            if (excess > 0) System.Threading.Interlocked.Add(ref v412H2StoreDrop, excess);
            System.Array.Clear(v412H2StoreSortIds, 0, m);
        }

        /// <summary>
        /// Counts every error but prints only the first; a failure while printing is swallowed.
        /// </summary>
        private void V412H2Error(System.Exception ex)
        {
            if (System.Threading.Interlocked.Increment(ref v412H2Errors) != 1) return;
            try { Print("H2_MBO_LIFE_ERROR|" + (ex == null ? "?" : ex.GetType().Name + ": " + ex.Message)); }
            catch { }
        }

        /// <summary>
        /// Appends an "h2" object to k.Sb. TI counts come from the two completed minutes before
        /// k.Minute, and a slot counts only if it still holds that minute, otherwise 0. The full
        /// field set is written only on minutes divisible by 10. On any exception the builder is
        /// cut back to its starting length so no partial JSON is left.
        /// </summary>
        private void V412H2DiagPart(V410Ctx k)
        {
            if (k == null || k.Sb == null) return;
            StringBuilder sb = k.Sb;
            int saveLen = sb.Length;
            try
            {
                System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
                long m0 = k.Minute - 1;
                long m1 = k.Minute - 2;
                long ti_bar = 0;
                long ti_prev = 0;
                int ti_s = -1;
                int ti_prev_s = -1;
                lock (v412H2RingLock)
                {
                    int s = (int)(m0 & 15L);
                    if (v412H2RingMin[s] == m0) { ti_bar = v412H2RingN[s]; ti_s = v412H2RingSec[s]; }
                    s = (int)(m1 & 15L);
                    if (v412H2RingMin[s] == m1) { ti_prev = v412H2RingN[s]; ti_prev_s = v412H2RingSec[s]; }
                }
                long la = System.Threading.Interlocked.Read(ref v412H2TiLastMin);
                sb.Append(",\"h2\":{\"det_on\":").Append(v412H2DetachOn ? "true" : "false")
                    .Append(",\"cap_on\":").Append(v412H2CapOn ? "true" : "false")
                    .Append(",\"life\":").Append(System.Threading.Volatile.Read(ref v412H2LifeN).ToString(ci))
                    .Append(",\"ghost\":").Append(System.Threading.Volatile.Read(ref v412H2GhostN).ToString(ci))
                    .Append(",\"store\":").Append(System.Threading.Volatile.Read(ref v412H2StoreN).ToString(ci))
                    .Append(",\"ti\":").Append(System.Threading.Interlocked.Read(ref v412H2Ti).ToString(ci))
                    .Append(",\"ti_bar\":").Append(ti_bar.ToString(ci)).Append(",\"ti_prev\":").Append(ti_prev.ToString(ci));
                // The second-of-minute is written only when the minute had events; otherwise it
                // would be the -1 sentinel.
                if (ti_bar > 0) sb.Append(",\"ti_s\":").Append(ti_s.ToString(ci));
                if (ti_prev > 0) sb.Append(",\"ti_prev_s\":").Append(ti_prev_s.ToString(ci));
                sb.Append(",\"ev\":").Append(System.Threading.Interlocked.Read(ref v412H2Ev).ToString(ci))
                  .Append(",\"ev_lost\":").Append(System.Threading.Interlocked.Read(ref v412H2EvLost).ToString(ci))
                  .Append(",\"ev_back\":").Append(System.Threading.Interlocked.Read(ref v412H2EvBack).ToString(ci))
                  .Append(",\"err\":").Append(System.Threading.Interlocked.Read(ref v412H2Errors).ToString(ci));
                // For example, minute 1230 writes the full set, while 1231 closes the short object
                // here.
                bool full = (k.Minute % 10L == 0L);
                if (!full) { sb.Append('}'); return; }
                sb.Append(",\"full\":true")
                  .Append(",\"cap\":").Append(20000.ToString(ci))
                  .Append(",\"life_max\":").Append(System.Threading.Volatile.Read(ref v412H2LifeMax).ToString(ci))
                  .Append(",\"ghost_ice\":").Append(System.Threading.Volatile.Read(ref v412H2GhostIceN).ToString(ci))
                  .Append(",\"pend\":").Append(System.Threading.Volatile.Read(ref v412H2PendN).ToString(ci))
                  .Append(",\"q_mv\":").Append(System.Threading.Interlocked.Read(ref v412H2QMove).ToString(ci))
                  .Append(",\"q_pg\":").Append(System.Threading.Interlocked.Read(ref v412H2QPurge).ToString(ci))
                  .Append(",\"back\":").Append(System.Threading.Interlocked.Read(ref v412H2Back).ToString(ci))
                  .Append(",\"gone\":").Append(System.Threading.Interlocked.Read(ref v412H2Gone).ToString(ci))
                  .Append(",\"done\":").Append(System.Threading.Interlocked.Read(ref v412H2Done).ToString(ci))
                  .Append(",\"sh\":").Append(System.Threading.Interlocked.Read(ref v412H2Shadowed).ToString(ci))
                  .Append(",\"sh_ice\":").Append(System.Threading.Interlocked.Read(ref v412H2ShadowedIce).ToString(ci))
                  .Append(",\"det\":").Append(System.Threading.Interlocked.Read(ref v412H2Det).ToString(ci))
                  .Append(",\"det_ice\":").Append(System.Threading.Interlocked.Read(ref v412H2DetIce).ToString(ci))
                  .Append(",\"rev\":").Append(System.Threading.Interlocked.Read(ref v412H2Rev).ToString(ci))
                  .Append(",\"rev_sh\":").Append(System.Threading.Interlocked.Read(ref v412H2RevShadow).ToString(ci))
                  .Append(",\"rev_cf\":").Append(System.Threading.Interlocked.Read(ref v412H2RevConflict).ToString(ci))
                  .Append(",\"ti_nf\":").Append(System.Threading.Interlocked.Read(ref v412H2TiNf).ToString(ci))
                  .Append(",\"ti_min\":").Append(System.Threading.Interlocked.Read(ref v412H2TiMin).ToString(ci))
                  .Append(",\"ti_last\":").Append(la < 0 ? "null" : la.ToString(ci))
                  .Append(",\"ev_ice\":").Append(System.Threading.Interlocked.Read(ref v412H2EvIce).ToString(ci))
                  .Append(",\"ev_work\":").Append(System.Threading.Interlocked.Read(ref v412H2EvWork).ToString(ci))
                  .Append(",\"ev_park\":").Append(System.Threading.Interlocked.Read(ref v412H2EvPark).ToString(ci))
                  .Append(",\"ev_rev\":").Append(System.Threading.Interlocked.Read(ref v412H2EvRev).ToString(ci))
                  .Append(",\"stale\":").Append(System.Threading.Interlocked.Read(ref v412H2Stale).ToString(ci))
                  .Append(",\"trims\":").Append(System.Threading.Interlocked.Read(ref v412H2Trims).ToString(ci))
                  .Append(",\"drop\":").Append((System.Threading.Interlocked.Read(ref v412H2QDrop) + System.Threading.Interlocked.Read(ref v412H2ShadowFull) + System.Threading.Interlocked.Read(ref v412H2StoreDrop)).ToString(ci))
                  .Append(",\"reset\":").Append(System.Threading.Interlocked.Read(ref v412H2Reset).ToString(ci))
                  .Append(",\"pump_us\":").Append(System.Threading.Interlocked.Read(ref v412H2PumpUsMax).ToString(ci));
                // The census is copied under the lock and printed in tier index order 0 through 6.
                int c3, c2, c1, c0, e3, e2, e1;
                lock (v412H2RingLock)
                { c3 = v412H2CenPub[0]; c2 = v412H2CenPub[1]; c1 = v412H2CenPub[2]; c0 = v412H2CenPub[3]; e3 = v412H2CenPub[4]; e2 = v412H2CenPub[5]; e1 = v412H2CenPub[6]; }
                sb.Append(",\"over\":").Append(System.Threading.Interlocked.Read(ref v412H2Over).ToString(ci))
                  .Append(",\"w_first\":").Append(System.Threading.Volatile.Read(ref v412H2WFirst).ToString(ci))
                  .Append(",\"w_tier\":").Append(System.Threading.Volatile.Read(ref v412H2WTier).ToString(ci))
                  .Append(",\"cen\":[").Append(c3.ToString(ci)).Append(',').Append(c2.ToString(ci)).Append(',').Append(c1.ToString(ci)).Append(',').Append(c0.ToString(ci)).Append(',').Append(e3.ToString(ci)).Append(',').Append(e2.ToString(ci)).Append(',').Append(e1.ToString(ci)).Append(']')
                  .Append(",\"cen_us\":").Append(System.Threading.Interlocked.Read(ref v412H2CenUsMax).ToString(ci))
                  .Append('}');
            }
            catch (System.Exception ex)
            {
                if (sb.Length > saveLen) sb.Length = saveLen;
                V412H2Error(ex);
            }
        }

        /// <summary>
        /// Counts errors and prints only the first three.
        /// </summary>
        private void S20Err(Exception ex)
        {
            s20Errors++;
            if (s20Errors <= 3) try { Print("AK FLOWBOOK structure error: " + ex); } catch { }
        }
        /// <summary>
        /// Converts a price to a whole number of ticks. For example, 4500.25 with TickSize 0.25
        /// gives 18001.
        /// </summary>
        private int S20T(double d) { return (int)Math.Round(d / TickSize); }
        /// <summary>
        /// Shifts a three-slot history left and appends v as the newest value.
        /// </summary>
        private static void S20Push(bool[] r, bool v) { r[0] = r[1]; r[1] = r[2]; r[2] = v; }
        /// <summary>
        /// Floor division for positive b. For example, −7/2 gives −((7+1)/2) = −4, and 7/2 gives 3.
        /// </summary>
        private static long S20FloorDiv(long a, long b) { return a < 0 ? -((-a + b - 1) / b) : a / b; }
        /// <summary>
        /// Keeps the last cap items by removing the oldest from the front.
        /// </summary>
        private static void S20Cap<T>(List<T> l, int cap) { if (l.Count > cap) l.RemoveRange(0, l.Count - cap); }
        /// <summary>
        /// S21Tick runs on every call with its own try, so its errors do not stop bar processing.
        /// On the primary series each bar index after s20Done up to CurrentBar−1 is passed to
        /// S20Bar in order. For example, s20Done 10 and CurrentBar 14 process bars 11, 12 and 13.
        /// </summary>
        private void S20OnBarUpdate()
        {
            try
            {
                if (TickSize <= 0d) return;
                try { S21Tick(); }
                catch (Exception tx) { S20Err(tx); }
                if (BarsInProgress != 0) return;
                int last = CurrentBar - 1;
                if (last <= s20Done) return;
                lock (s20Lock)
                {
                    for (int b = s20Done + 1; b <= last; b++) S20Bar(b);
                    s20Done = last;
                }
            }
            catch (Exception x) { S20Err(x); }
        }
        /// <summary>
        /// These read the primary series by absolute bar index, the same indexes S20Bar receives.
        /// </summary>
        private double S20O(int b) { return BarsArray[0].GetOpen(b); }
        private double S20H(int b) { return BarsArray[0].GetHigh(b); }
        private double S20L(int b) { return BarsArray[0].GetLow(b); }
        private double S20C(int b) { return BarsArray[0].GetClose(b); }
    }
}
