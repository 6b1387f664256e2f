/*
 * Publishes lifecycle status lines and keeps the shared BT2/SWP2 marks and the per-minute
 * order-flow data that go into the context JSON. A pushed mark goes into a capped per-kind list
 * and into a persist queue under v410MarkLock, and each push republishes an immutable snapshot
 * that V410MarksView reads without the lock. The journal writer empties the queue through
 * V410DrainMarksToPersist. Print groups are filed per minute under v410Lock, and
 * V410D10PublishLocked writes that minute's block, flushes late orders, advances the published
 * minute and prunes old minutes. V410FinishContextJson then appends the remaining parts, applies
 * the size cap and checks the structure.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // ==================== v410 lifecycle markers (helpers) ====================
        private static readonly string[] V410LifeStatuses = new string[]
        {
            "FLOWBOOK_LOADING", "FLOWBOOK_REPLAY_PROGRESS", "FLOWBOOK_HISTORY_DONE",
            "FLOWBOOK_REALTIME_READY", "FLOWBOOK_CATCHUP_DONE", "FLOWBOOK_TERMINATED"
        };

        // Lifecycle markers are published in every state; other statuses only in realtime.
        private bool V410IsLifecycleStatus(string status)
        {
            // Null or empty never matches; otherwise the status must equal one of the six names
            // exactly, by ordinal comparison.
            if (string.IsNullOrEmpty(status)) return false;
            for (int i = 0; i < V410LifeStatuses.Length; i++)
                if (string.Equals(status, V410LifeStatuses[i], StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// The sent counter rises before publishing, so it counts attempts, including publishes
        /// that throw and are counted as error 6.
        /// </summary>
        private void V410LifeSend(string status, int bar, string detail)
        {
            if (!V410LifeStatusesOn) return;
            Interlocked.Increment(ref v410LifeSent);
            try { V2957PublishRuntimeStatus(status, bar, detail); }
            catch (Exception ex) { V410CountError(6, ex); }
            // A failing Print is swallowed so the echo can never stop the caller.
            try { Print("AK V410 LIFE|" + status + "|BAR=" + V410LifeInt(bar) + "," + detail); } catch { }
        }

        // First published context of the run: the loading phase is over.
        private void V410LifeLoading(int bar, string start)
        {
            // The clock starts here only if the Historical transition has not already set it.
            if (v410LifeT0Ticks == 0) v410LifeT0Ticks = DateTime.UtcNow.Ticks;
            v410LifeLoadingPending = false;
            // The phase only rises: Historical lifts it to 1, this lifts it to 2, and a later
            // phase is left alone.
            if (v410LifePhase < 2) v410LifePhase = 2;
            // Detail example: START=NONE,FIRST_CONTEXT_BAR=120,BARS=5000,ELAPSED_S=3,RUN= followed
            // by at most eight characters of the run id.
            V410LifeSend("FLOWBOOK_LOADING", bar,
                "START=" + (start ?? "NONE")
                + ",FIRST_CONTEXT_BAR=" + V410LifeInt(bar)
                + ",BARS=" + V410LifeInt(V410LifePrimaryCount())
                + ",ELAPSED_S=" + V410LifeInt(V410LifeElapsedS())
                + ",RUN=" + V410LifeShortRun(v410LifeRun));
        }

        private int V410LifePrimaryCount()
        {
            // Any exception while reading the series gives 0, the same as having no primary
            // series.
            try { return BarsArray != null && BarsArray.Length > 0 && BarsArray[0] != null ? BarsArray[0].Count : 0; }
            catch { return 0; }
        }

        private long V410LifeElapsedS()
        {
            long t0 = v410LifeT0Ticks;
            // Returns -1 when the clock was never started; otherwise whole seconds floored at 0,
            // so 25,000,000 elapsed ticks give 2.
            return t0 > 0 ? Math.Max(0L, (DateTime.UtcNow.Ticks - t0) / TimeSpan.TicksPerSecond) : -1L;
        }

        private static string V410LifeInt(long v) { return v.ToString(CultureInfo.InvariantCulture); }

        private static string V410LifeShortRun(string run)
        {
            if (string.IsNullOrEmpty(run)) return "NONE";
            // A longer run id keeps only its first eight characters; null or empty becomes NONE.
            return run.Length > 8 ? run.Substring(0, 8) : run;
        }

        // ==================== v410 callback guards / perf probes ====================
        // Slot 0 = OnBarUpdate, 1 = OnMarketData, 2 = OnMarketDepth (V428 overlap/nesting counters).
        private void V410XEnterSafe(int slot)
        {
            // With the probe off these guards do nothing, and probe errors are counted instead of
            // being thrown into the calling callback.
            if (!V428ProbeOn) return;
            try { V428Enter(slot); } catch (Exception ex) { V428CountErr(ex); }
        }

        private void V410XExitSafe(int slot)
        {
            if (!V428ProbeOn) return;
            try { V428Exit(slot); } catch (Exception ex) { V428CountErr(ex); }
        }

        private long V410PerfStartSafe()
        {
            // Returns 0 when the probe is off, which V410PerfStopSafe takes as nothing to stop.
            return V428ProbeOn ? Stopwatch.GetTimestamp() : 0L;
        }

        private void V410PerfStopSafe(long start)
        {
            if (start <= 0) return;
            try { V428PerfStop(start); } catch (Exception ex) { V428CountErr(ex); }
        }

        // ==================== v410 time zones ====================
        private bool V410TzKnownBad(string id)
        {
            // Takes the same lock that V410TzFailed uses to add ids, so a lookup never runs during
            // an add.
            lock (v410TzFailIds) return id != null && v410TzFailIds.Contains(id);
        }

        private void V410TzFailed(string id, Exception ex)
        {
            lock (v410TzFailIds)
            {
                // An id is stored only once and null is never stored, but it still becomes the
                // last failed id and counts as error 4.
                if (id != null && !v410TzFailIds.Contains(id)) v410TzFailIds.Add(id);
            }
            v410TzFail = id;
            V410CountError(4, ex);
        }

        private TimeZoneInfo V410D20UkZone()
        {
            // The lookup runs at most once: a zone that is found is cached, and a failure sets a
            // flag so later calls return null without retrying.
            if (v410D20UkTz != null) return v410D20UkTz;
            if (v410D20UkTzFail) return null;
            try { v410D20UkTz = TimeZoneInfo.FindSystemTimeZoneById("GMT Standard Time"); }
            catch { v410D20UkTzFail = true; v410D20UkTz = null; }
            return v410D20UkTz;
        }

        private static string V410D20Num(double v, string format)
        {
            // NaN and infinities become the JSON literal null because JSON has no form for them;
            // the invariant culture keeps the decimal point a dot.
            return (double.IsNaN(v) || double.IsInfinity(v)) ? "null" : v.ToString(format, CultureInfo.InvariantCulture);
        }

        // ==================== v410 marks (BT2 / SWP2) ====================
        private void V410PushMark(V410Mark m)
        {
            if (m == null) return;
            lock (v410MarkLock)
            {
                // Any Kind other than BT2 goes to the SWP2 list.
                List<V410Mark> list = m.Kind == "BT2" ? v410Bt2Marks : v410Swp2Marks;
                list.Add(m);
                // Drops the oldest entries so that each kind holds at most V410MarkCap marks.
                if (list.Count > V410MarkCap) list.RemoveRange(0, list.Count - V410MarkCap);
                v410MarksPersist.Add(m);
                // The persist queue is capped at 8192 and the oldest overflow is dropped and
                // counted; for example, 8200 queued marks lose 8 and add 8 to the dropped total.
                if (v410MarksPersist.Count > 8192)
                {
                    v410MarksPersistDropped += v410MarksPersist.Count - 8192;
                    v410MarksPersist.RemoveRange(0, v410MarksPersist.Count - 8192);
                }
                v410MarksVersion++;
                // Every push builds new arrays and publishes them with a volatile write, so
                // readers get a consistent copy that later pushes do not change.
                Volatile.Write(ref v410MarksView, new V410MarksSnapshot { Bt2 = v410Bt2Marks.ToArray(), Swp2 = v410Swp2Marks.ToArray() });
                v410MarksViewVersion = v410MarksVersion;
                v410MarksViewTicks = DateTime.UtcNow.Ticks;
            }
        }

        private V410MarksSnapshot V410MarksView()
        {
            return Volatile.Read(ref v410MarksView);
        }

        // Moves the marks waiting for the journal into the writer's batch.
        private void V410DrainMarksToPersist(List<V410Mark> into)
        {
            if (into == null) return;
            lock (v410MarkLock)
            {
                // The queue is moved and cleared under one lock, so a mark cannot be taken twice
                // or lost between the copy and the clear.
                if (v410MarksPersist.Count == 0) return;
                into.AddRange(v410MarksPersist);
                v410MarksPersist.Clear();
            }
        }

        // One journal file per instrument and UTC event day.
        private string V410MarksFilePath(DateTime dayUtc)
        {
            string key = v410MarksInstrKey;
            // The key is built once and then cached; a missing instrument, or a lookup that
            // throws, passes null to V400D40Safe.
            if (key == null)
            {
                string inst = null;
                try { inst = Instrument != null ? Instrument.FullName : null; } catch { inst = null; }
                key = V400D40Safe(inst);
                v410MarksInstrKey = key;
            }
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RENMETO_V410_marks");
            // Directory.CreateDirectory does nothing when the folder already exists, so calling it
            // on every path request costs no state.
            System.IO.Directory.CreateDirectory(dir);
            // The file name is the instrument key, an underscore and the UTC day as yyyyMMdd, with
            // the jsonl extension.
            return System.IO.Path.Combine(dir, key + "_" + dayUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".jsonl");
        }

        private static V410DomMinute[] V410DomNewSlots()
        {
            V410DomMinute[] a = new V410DomMinute[4];
            // Each of the four slots is created up front so callers never meet a null slot.
            for (int i = 0; i < a.Length; i++) a[i] = new V410DomMinute();
            return a;
        }

        // ==================== v410 D10: BT2 groups, OFI, per-minute publish ====================
        // Called under v410Lock when a same-side print group closes with >= V410BtMinLots.
        private void V410D10FileGroup()
        {
            // The group is filed under the close minute of its first print time.
            long minute = V410CloseMinute(new DateTime(v410GFirst, DateTimeKind.Utc));
            V410Bt2Order o = new V410Bt2Order
            {
                Minute = minute, Side = v410GSide, P0 = v410GP0, P1 = v410GP1, Vol = v410GVol, Largest = v410GLargest,
                Prints = v410GPrints, FirstTicks = v410GFirst, LastTicks = v410GLast, Live = State == State.Realtime
            };
            // When a minute has already been published, its group goes to the late list, which is
            // emitted once with the next publish; past V410Bt2LateCap the group is only counted.
            if (minute <= v410Bt2PubMin)
            {
                if (v410Bt2Late.Count < V410Bt2LateCap) v410Bt2Late.Add(o); else v410Bt2LateDropped++;
            }
            else
            {
                V410Bt2Min bm;
                if (!v410Bt2ByMin.TryGetValue(minute, out bm)) { bm = new V410Bt2Min(); v410Bt2ByMin[minute] = bm; }
                bm.Orders.Add(o);
                // Beyond V410Bt2Keep orders, the one with the smallest volume is removed; when
                // volumes tie, the lowest index goes.
                if (bm.Orders.Count > V410Bt2Keep)
                {
                    int weakest = 0;
                    for (int i = 1; i < bm.Orders.Count; i++) if (bm.Orders[i].Vol < bm.Orders[weakest].Vol) weakest = i;
                    bm.Orders.RemoveAt(weakest);
                }
                // A strict greater-than means that, among equal volumes, the first order keeps
                // MaxSide.
                if (o.Vol > bm.MaxVol) { bm.MaxVol = o.Vol; bm.MaxSide = o.Side; }
            }
            // Every filed group, late or not, also becomes a BT2 mark; TMs is Unix-epoch
            // milliseconds of the first print, A1 the print count and A2 the largest print.
            V410PushMark(new V410Mark
            {
                Kind = "BT2", Minute = minute, Bar = CurrentBars != null && CurrentBars.Length > 0 ? CurrentBars[0] : CurrentBar,
                Side = o.Side, P0 = o.P0, P1 = o.P1, Vol = o.Vol, Live = o.Live,
                TMs = (o.FirstTicks - V412H2UnixEpochTicks) / TimeSpan.TicksPerMillisecond, A1 = o.Prints, A2 = o.Largest
            });
        }

        private static string V410Bt2OrderJson(V410Bt2Order o)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            // ms is the span from first to last print in whole milliseconds; for example,
            // 3,456,789 ticks give 345.
            return "{\"s\":" + o.Side.ToString(c) + ",\"v\":" + V410N(o.Vol) + ",\"p0\":" + V410N(o.P0) + ",\"p1\":" + V410N(o.P1)
                + ",\"n\":" + o.Prints.ToString(c) + ",\"max\":" + V410N(o.Largest)
                + ",\"ms\":" + ((o.LastTicks - o.FirstTicks) / TimeSpan.TicksPerMillisecond).ToString(c) + "}";
        }

        private bool V410D10Bt2Max(long minute, out double vol, out int side)
        {
            lock (v410Lock)
            {
                V410Bt2Min bm;
                // Reports a maximum only when the minute exists and holds at least one order;
                // otherwise vol and side come back as 0 and the result is false.
                if (v410Bt2ByMin.TryGetValue(minute, out bm) && bm.Orders.Count > 0)
                {
                    vol = bm.MaxVol; side = bm.MaxSide;
                    return true;
                }
            }
            vol = 0; side = 0;
            return false;
        }

        private string V410D10OfiText()
        {
            double s;
            long last;
            // Sum and last event time are copied together under the lock so they describe the same
            // moment.
            lock (v410Lock) { s = v410Ofi60Sum; last = v410Ofi60LastEvtTicks; }
            if (last <= 0) return "OFI60 ?";
            // The rounded sum is signed: 12.6 gives +13 and -7.2 gives -7.
            return "OFI60 " + Math.Round(s).ToString("+0;-0;0", CultureInfo.InvariantCulture);
        }

        // Per-minute order-flow block of the context JSON; runs under v410Lock.
        private void V410D10PublishLocked(V410Ctx k, long minute, bool live)
        {
            StringBuilder s = k.Sb;
            CultureInfo c = CultureInfo.InvariantCulture;
            double ofi; int ofiN, prints;
            // A missing minute leaves ofiN and prints at 0, but a missing OFI is written as null,
            // so no data stays distinct from zero.
            bool haveOfi = v410OfiByMin.TryGetValue(minute, out ofi);
            v410OfiNByMin.TryGetValue(minute, out ofiN);
            v410PrintsByMin.TryGetValue(minute, out prints);
            // s60 is written only for a live publish after at least one OFI event.
            s.Append(",\"ofi\":{\"m1\":").Append(haveOfi ? V410N(ofi) : "null")
             .Append(",\"n\":").Append(ofiN.ToString(c))
             .Append(",\"s60\":").Append(live && v410Ofi60LastEvtTicks > 0 ? V410N(v410Ofi60Sum) : "null").Append('}');
            s.Append(",\"prints\":").Append(prints.ToString(c));
            V410Bt2Min bm;
            s.Append(",\"bt2\":");
            if (!v410Bt2ByMin.TryGetValue(minute, out bm) || bm.Orders.Count == 0) s.Append("null");
            else
            {
                // Orders are written largest first, so the tail that the cap may drop holds the
                // smallest.
                List<V410Bt2Order> ord = bm.Orders.OrderByDescending(x => x.Vol).ToList();
                s.Append("{\"max\":").Append(V410N(bm.MaxVol)).Append(",\"side\":").Append(bm.MaxSide.ToString(c))
                 .Append(",\"n\":").Append(ord.Count.ToString(c)).Append(",\"orders\":[");
                int from = -1;
                for (int i = 0; i < ord.Count; i++)
                {
                    if (i > 0) s.Append(',');
                    // from marks where order V410Bt2OptKeep begins; from - 1 takes in its leading
                    // comma, so the dropped tail leaves a valid list. With fewer orders, from
                    // stays -1 and nothing becomes optional.
                    if (i == V410Bt2OptKeep) from = s.Length;
                    s.Append(V410Bt2OrderJson(ord[i]));
                }
                if (from > 0) k.OptRange(V410DROP_BT2_ORDERS, "bt2_orders", from - 1, s.Length, "");
                s.Append("]}");
            }
            s.Append(",\"bt2_late\":[");
            for (int i = 0; i < v410Bt2Late.Count; i++)
            {
                if (i > 0) s.Append(',');
                V410Bt2Order o = v410Bt2Late[i];
                s.Append("{\"m\":").Append(o.Minute.ToString(c)).Append(",\"o\":").Append(V410Bt2OrderJson(o)).Append('}');
            }
            s.Append("],\"bt2_late_dropped\":").Append(v410Bt2LateDropped.ToString(c));
            // Late orders are emitted once and then cleared.
            v410Bt2Late.Clear();
            // The published minute only moves forward; later groups for this minute or older ones
            // are filed as late.
            if (minute > v410Bt2PubMin) v410Bt2PubMin = minute;
            V410D10Prune(minute);
        }

        // Bounded prune of the per-minute maps (older than two hours).
        private void V410D10Prune(long minute)
        {
            // For example, minute 1000 prunes keys below 880.
            long cut = minute - 120;
            // The cursor holds the last cut that was fully pruned, so a publish with no newer cut
            // does no work.
            if (cut <= v410PruneCursor) return;
            v410PruneScratch.Clear();
            // At most V410PruneStepCap keys are gathered per call across the three maps, which
            // bounds the time spent under the lock; a key found in several maps may repeat, which
            // Remove tolerates.
            foreach (long m in v410OfiByMin.Keys) if (m < cut && v410PruneScratch.Count < V410PruneStepCap) v410PruneScratch.Add(m);
            foreach (long m in v410PrintsByMin.Keys) if (m < cut && v410PruneScratch.Count < V410PruneStepCap) v410PruneScratch.Add(m);
            foreach (long m in v410Bt2ByMin.Keys) if (m < cut && v410PruneScratch.Count < V410PruneStepCap) v410PruneScratch.Add(m);
            for (int i = 0; i < v410PruneScratch.Count; i++)
            {
                long m = v410PruneScratch[i];
                // OFI counts are removed with the other maps even though their keys are not
                // scanned.
                v410OfiByMin.Remove(m); v410OfiNByMin.Remove(m); v410PrintsByMin.Remove(m);
                v410Bt2ByMin.Remove(m);
            }
            // The cursor advances only when the step cap was not reached, so the next publish
            // carries on with the rest.
            if (v410PruneScratch.Count < V410PruneStepCap) v410PruneCursor = cut;
            v410PruneScratch.Clear();
        }

        // Remaining blocks (D20 cvd/src/bt_repeat/macro, D21 edge/struct/naked, D22 build/pub/clock/cfg),
        // closing brace, size cap and final structural check.
        private string V410FinishContextJson(V410Ctx k)
        {
            StringBuilder sb = k.Sb;
            // The four D20 parts are appended only when V410D20On is set.
            if (V410D20On)
            {
                V410FinishPart(k, "cvd", V410D20Cvd);
                V410FinishPart(k, "src", V410D20Src);
                V410FinishPart(k, "bt_repeat", V410D20BtRepeat);
                V410FinishPart(k, "macro_meta", V410D20MacroMeta);
            }
            V410FinishPart(k, "edge", V410D21Edge);
            V410FinishPart(k, "d22", V410D22Build);
            // h2 and diag are registered together as one optional range named diag.
            int diag0 = sb.Length;
            V410FinishPart(k, "h2", V412H2DiagPart);
            V410FinishPart(k, "diag", V428Diag);
            k.OptRange(V410DROP_DIAG, "diag", diag0, sb.Length, "");
            sb.Append('}');
            // When the cap reports dropped names, the final brace is removed, a dropped array is
            // appended, the object is closed again and the truncation counter rises.
            string dropped = V410ApplyCap(sb, k.O, V410MaxAk410Chars, 32);   // 32: room for the "dropped" list
            if (dropped != null)
            {
                sb.Length = sb.Length - 1;
                sb.Append(",\"dropped\":[").Append(dropped).Append("]}");
                Interlocked.Increment(ref v410TruncN);
            }
            // Records the final length in characters after any cap.
            v410LastBytes = sb.Length;
            // A failed structure check counts error 13 and returns an error document instead of
            // the built text.
            if (!V410JsonOk(sb, 0, false))
            {
                V410CountError(13, null);
                return V410ErrorJson(null, "json");
            }
            return sb.ToString();
        }

        private void V410FinishPart(V410Ctx k, string key, Action<V410Ctx> part)
        {
            // The start length lets V410D22Fail handle a part that throws from where it began,
            // instead of aborting the whole JSON.
            int s0 = k.Sb.Length;
            try { part(k); }
            catch (Exception ex) { V410D22Fail(k, s0, key, ex); }
        }

        // ==================== v410 structure JSON extras (98.cs V410StructJson) ====================
        private void V410SessExtraJson(StringBuilder s, string barDay, int etMin, DateTime etT, TimeZoneInfo uk, TimeZoneInfo et)
        {
            // pd_partial and pny_partial are true only when a prior day exists and its bar count
            // is below the normal count; both depend on v410PdDay.
            CultureInfo c = CultureInfo.InvariantCulture;
            s.Append(",\"et_min\":").Append(etMin.ToString(c))
             .Append(",\"et_date\":\"").Append(etT.ToString("yyyy-MM-dd", c)).Append('"')
             .Append(",\"on\":[").Append(V410N(v410OnH)).Append(',').Append(V410N(v410OnL)).Append(']')
             .Append(",\"day_key\":\"").Append(V410Esc(barDay)).Append('"')
             .Append(",\"pd_day\":").Append(v410PdDay == null ? "null" : "\"" + V410Esc(v410PdDay) + "\"")
             .Append(",\"pd_bars\":").Append(v410PdBars.ToString(c))
             .Append(",\"pd_partial\":").Append(v410PdDay != null && v410PdBars < V410PdNormalBars ? "true" : "false")
             .Append(",\"pny_bars\":").Append(v410PnyBars.ToString(c))
             .Append(",\"pny_partial\":").Append(v410PdDay != null && v410PnyBars < V410PnyNormalBars ? "true" : "false")
             .Append(",\"tz\":{\"uk\":\"").Append(V410Esc(uk.Id)).Append("\",\"et\":\"").Append(V410Esc(et.Id)).Append("\"}");
        }

        private void V410IbExtraJson(StringBuilder s, string ibState, string barDay, double close, double tick)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            s.Append(",\"state\":\"").Append(ibState).Append('"')
             .Append(",\"bars\":").Append(v410IbBars.ToString(c))
             .Append(",\"day\":\"").Append(V410Esc(barDay)).Append('"');
            string pos = "null";
            double ext = double.NaN;
            // Position is given only for a COMPLETE IB with a real close and a positive tick. For
            // example, close 4510.25, IB high 4509.50 and tick 0.25 give ABOVE with 3.0. Otherwise
            // pos stays null and the NaN extension is written as null.
            if (ibState == "COMPLETE" && !double.IsNaN(close) && tick > 0)
            {
                if (close > v410IbH) { pos = "\"ABOVE\""; ext = Math.Round((close - v410IbH) / tick, 1); }
                else if (close < v410IbL) { pos = "\"BELOW\""; ext = Math.Round((v410IbL - close) / tick, 1); }
                else { pos = "\"INSIDE\""; ext = 0; }
            }
            s.Append(",\"pos\":").Append(pos).Append(",\"ext_ticks\":").Append(V410N(ext));
            if (v410IbPriorDay == null) s.Append(",\"prior\":null");
            else s.Append(",\"prior\":{\"day\":\"").Append(V410Esc(v410IbPriorDay)).Append("\",\"h\":").Append(V410N(v410IbPriorH))
                  .Append(",\"l\":").Append(V410N(v410IbPriorL)).Append(",\"bars\":").Append(v410IbPriorBars.ToString(c)).Append('}');
        }

        // Session-level touches: same rule as the level touches (one tick after five ticks away),
        // per level slot of V410SessLevels; a slot whose price changed starts over.
        private void V410SessTouchJson(StringBuilder s, double lo, double hi, double tick, int ukMin, int etMin, bool ibComplete)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            double[] lv = V410SessLevels();
            // 4.999 rather than 5 lets a distance a hair under five ticks, from rounding, still
            // count as five.
            const double rearm = 4.999; // ticks
            var started = new List<string>();
            var counts = new StringBuilder();
            // Slots 6 and 7 are skipped. Slots 0 to 5 start at UK minute 480, 780 or 1260 by pair.
            // Slots 12 and 13 wait for a complete IB, and invalid prices are skipped.
            for (int i = 0; i < 14; i++)
            {
                if (i == 6 || i == 7) continue;
                if (i < 6)
                {
                    int okf = i < 2 ? 8 * 60 : (i < 4 ? 13 * 60 : 21 * 60);
                    if (ukMin < okf) continue;
                }
                if (i >= 12 && !ibComplete) continue;
                double p = lv[i];
                if (!V410D21Px(p)) continue;
                // The negated equality is also true for the NaN left by a reset, so the first
                // valid price starts the slot fresh.
                if (!(v410STouchP[i] == p)) { v410STouchP[i] = p; v410STouchN[i] = 0; v410STouchOpen[i] = false; v410STouchArmed[i] = false; }
                double d = V410D21RangeDist(p, lo, hi, tick);
                if (!v410STouchOpen[i])
                {
                    // A touch needs arming: the range must first be at least about five ticks
                    // away, then reach distance 0. That counts one touch and opens the slot, which
                    // re-arms only after moving away again.
                    if (d >= rearm) v410STouchArmed[i] = true;
                    if (v410STouchArmed[i] && d == 0)
                    {
                        v410STouchN[i]++; v410STouchOpen[i] = true; v410STouchArmed[i] = false;
                        started.Add("\"" + V410D21SessCode(i) + "\"");
                    }
                }
                else if (d >= rearm) { v410STouchOpen[i] = false; v410STouchArmed[i] = true; }
                // Every slot that passed the filters is listed, including those with zero touches.
                if (counts.Length > 0) counts.Append(',');
                counts.Append('"').Append(V410D21SessCode(i)).Append("\":").Append(v410STouchN[i].ToString(c));
            }
            s.Append(",\"sess_touch\":{\"rule\":\"1tick_after_5ticks_away_per_day\",\"n\":{").Append(counts.ToString())
             .Append("},\"started\":[").Append(string.Join(",", started)).Append("]}");
        }

        private void V410STouchReset()
        {
            // Prices go back to NaN so that the next valid price at each slot starts counting from
            // zero.
            for (int i = 0; i < v410STouchN.Length; i++)
            {
                v410STouchN[i] = 0;
                v410STouchArmed[i] = false;
                v410STouchOpen[i] = false;
                v410STouchP[i] = double.NaN;
            }
        }
    }
}
