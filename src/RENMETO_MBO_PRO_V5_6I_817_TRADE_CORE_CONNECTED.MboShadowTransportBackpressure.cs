/*
 * Captures market-by-order book events by finding the data connection's adapter, engine and
 * market-data connection through reflection, then installing a Harmony postfix on the engine's
 * order-book callback methods. The static postfix hands each recognized payload to the indicator
 * that subscribed, or to every started instance whose exchange and ticker match, and that instance
 * pushes a raw event onto a shared queue with depth counters. A background timer retries startup,
 * wakes the indicator thread through TriggerCustomEvent when raw, trade or pending-decrease work
 * is waiting, and reconciles subscriptions. Backpressure logic marks the feed degraded when queue
 * depth or the oldest event's age crosses a limit, and drops incremental events at a hard limit.
 * After a stable recovery window it requests an exact book rebuild before returning to normal.
 * Level 2 and Level 1 handlers keep best bid/ask and a per-tick depth mirror, and classify trades
 * by aggressor side into a separate inbox.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NinjaTrader.Core;
using NinjaTrader.Data;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Creates at most one background timer per instance. During termination it only notes the
        /// late call. It does nothing if a timer already exists or the shadow feature is off.
        /// </summary>
        private void V281MboStartTimer()
        {
            // The termination check comes before any other work, so a call arriving after shutdown
            // never creates a new timer.
            if (v53Terminating || State == State.Terminated) { V30NoteLateMbo(); return; }
            if (v281MboTimer != null || !EnableV281MboShadow) return;
            V30NoteMboTimerStart();
            try
            {
                // The callback runs on a thread-pool thread, so it reads the shared counters with
                // Volatile and touches indicator state only through TriggerCustomEvent. The first
                // tick comes after V224OrderBookSnapshotThrottleMs and later ticks every
                // V410LifeRetireDelayMs.
                v281MboTimer = new System.Threading.Timer(state =>
                {
                    // Interlocked.Exchange works as a non-reentrant gate. If the previous tick is
                    // still running on another pool thread, this tick is skipped instead of
                    // overlapping it, and the finally block reopens the gate.
                    if (System.Threading.Interlocked.Exchange(ref v281MboTimerBusy, 1) != 0) return;
                    try
                    {
                        // Checked inside the gate so a tick that fires while shutdown is in
                        // progress does no further work.
                        if (v53Terminating) return;
                        // The indicator thread is woken only when one of the three counters shows
                        // pending work, so idle ticks raise no custom event. The drain batch is
                        // clamped to 64..256: a V298MaximumEventsPerDrain of 1000 gives 256, and
                        // 10 gives 64.
                        if (System.Threading.Volatile.Read(ref v298MboRawQueueDepth) > 0 || System.Threading.Volatile.Read(ref v281MboTradeInboxDepth) > 0 || System.Threading.Volatile.Read(ref v281MboPendingDecreaseCount) > 0)
                        {
                            // Wake the indicator thread so queued events are drained during a quote/trade burst.
                            try { TriggerCustomEvent(o => V281MboDrainQueue(Math.Min(256, Math.Max(64, V298MaximumEventsPerDrain))), null); } catch { }
                        }
                        // Startup is retried from the timer as well as from the market-data
                        // callbacks. V281MboTryStart throttles itself to one attempt per 600 ms,
                        // so the two sources do not compete.
                        if (!v281MboStarted) V281MboTryStart("Timer");
                        if (v281MboStarted)
                        {
                            // Once capture is running, each tick reconciles subscriptions and
                            // emits a heartbeat.
                            V281MboReconcileSubscriptions(true);
                            V281MboHeartbeat();
                        }
                    }
                    catch (Exception ex) { V281MboDiag("V285_MBO_TIMER_ERROR|" + V281MboRootError(ex), true); }
                    finally { System.Threading.Volatile.Write(ref v281MboTimerBusy, 0); }
                }, null, V224OrderBookSnapshotThrottleMs, V410LifeRetireDelayMs);
            }
            catch (Exception ex)
            {
                // If the timer cannot be created the error is logged and v281MboTimer stays null,
                // so a later call can try again.
                V281MboDiag("V285_MBO_TIMER_START_ERROR|" + V281MboRootError(ex), true);
            }
        }

        /// <summary>
        /// Wires up capture in this order: locate the objects by reflection, resolve the symbol and
        /// methods, install the transport patch, mark started, then reconcile subscriptions. Any
        /// failed step returns with v281MboStarted still false, so a later call retries.
        /// </summary>
        private void V281MboTryStart(string reason)
        {
            // v53MboStartBusy keeps the timer and the market-data callbacks from running startup
            // at the same time. A caller that loses the exchange returns at once instead of
            // waiting.
            if (!EnableV281MboShadow || v281MboStarted || v53Terminating || System.Threading.Interlocked.Exchange(ref v53MboStartBusy, 1) != 0) return;
            try
            {
                DateTime now = DateTime.UtcNow;
                // A call within 600 ms of the previous attempt returns without counting as an
                // attempt. For example, calls at 0 ms and 400 ms run only the first, while a call
                // at 700 ms runs again.
                if (v281MboLastStartTryUtc != DateTime.MinValue && (now - v281MboLastStartTryUtc).TotalMilliseconds < 600.0) return;
                v281MboLastStartTryUtc = now;
                v281MboStartAttempts++;
                // Each lookup tries several candidate member names. A null adapter makes the
                // engine null and a null engine makes the connection null, so the single check
                // below covers all three.
                v281MboAdapter = V281MboFindRithmicAdapter();
                v281MboEngine = V281MboGetMember(v281MboAdapter, "engine", "Engine", "PRI_oEngine", "PRO_oEngine");
                v281MboMdConn = V281MboGetMember(v281MboEngine, "PRI_oMdConn", "PRO_oMdConn", "MdConn");
                if (v281MboAdapter == null || v281MboEngine == null || v281MboMdConn == null)
                {
                    // While the connection is not ready, wait diagnostics are logged for attempts
                    // 1 to 10 and then only on every 20th attempt (20, 40, ...) to keep the log
                    // short.
                    if (v281MboStartAttempts <= 10 || (v281MboStartAttempts % 20) == 0) V281MboDiag("V285_MBO_WAIT|reason=" + reason + "|attempt=" + v281MboStartAttempts, false);
                    return;
                }
                V281MboResolveProviderSymbol();
                V281MboResolveMethods();
                // Capture cannot start without the subscribe and rebuild methods, while
                // unsubscribe is optional here. The snapshot records why, so the display can show
                // the feed as unavailable.
                if (v281MboSubscribeMethod == null || v281MboRebuildMethod == null)
                {
                    v281MboLatestSnapshot.State = "MBO_API_UNAVAILABLE";
                    v281MboLatestSnapshot.Quality = "Q0_UNAVAILABLE";
                    V281MboDiag("V285_MBO_API_UNAVAILABLE|NT=" + Globals.ProductVersion + "|adapter=" + V281MboTypeName(v281MboAdapter), true);
                    return;
                }
                // The patch is what delivers callbacks into this code. Without it, subscriptions
                // would produce no events, so startup stops before marking the feed started.
                if (!V281MboInstallTransportPatch())
                {
                    v281MboLatestSnapshot.State = "MBO_CAPTURE_UNAVAILABLE";
                    V281MboDiag("V285_MBO_CAPTURE_UNAVAILABLE|transport patch failed", true);
                    return;
                }
                // The started flag is set only after every prerequisite has succeeded. It gates
                // reconciliation, the heartbeat and matching of payloads to instruments.
                v281MboStarted = true;
                v281MboLatestSnapshot.Available = true;
                v281MboLatestSnapshot.State = "MBO_STARTING";
                V281MboDiag("V285_MBO_ACTIVE|reason=" + reason + "|exchange=" + v281MboProviderExchange + "|ticker=" + v281MboProviderTicker + "|tickSize=" + TickSize.ToString("0.########"), true);
                V281MboReconcileSubscriptions(true);
            }
            catch (Exception ex) { V53RecordCallbackError("MBO_START", ex); }
            finally { System.Threading.Volatile.Write(ref v53MboStartBusy, 0); }
        }

        /// <summary>
        /// Asks the adapter for the provider's exchange and ticker names for the chart instrument.
        /// If the exchange comes back empty, it falls back to an Exchange member on the instrument
        /// or on its master instrument. If the ticker is empty, it falls back to the master
        /// instrument name or the instrument's full name.
        /// </summary>
        private void V281MboResolveProviderSymbol()
        {
            v281MboProviderExchange = V281MboInvokeStringMethod(v281MboAdapter, "ToProviderExchange", Instrument);
            v281MboProviderTicker = V281MboInvokeStringMethod(v281MboAdapter, "ToProviderName", Instrument);
            if (string.IsNullOrEmpty(v281MboProviderExchange))
            {
                object ex = V281MboGetMember(Instrument, "Exchange");
                if (ex == null && Instrument != null) ex = V281MboGetMember(Instrument.MasterInstrument, "Exchange");
                v281MboProviderExchange = ex == null ? string.Empty : ex.ToString();
            }
            if (string.IsNullOrEmpty(v281MboProviderTicker)) v281MboProviderTicker = Instrument == null ? string.Empty : (Instrument.MasterInstrument == null ? Instrument.FullName : Instrument.MasterInstrument.Name);
        }

        /// <summary>
        /// Finds the connection's subscribe, unsubscribe and rebuild methods by name with four
        /// parameters each. It also finds the adapter's ToAdapterThread(Action), used to run calls
        /// on the adapter's own thread. Any of these can stay null, and callers check before use.
        /// </summary>
        private void V281MboResolveMethods()
        {
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            Type conn = v281MboMdConn == null ? null : v281MboMdConn.GetType();
            if (conn != null)
            {
                v281MboSubscribeMethod = V281MboFindMethod(conn, "subscribeDbo", 4);
                v281MboUnsubscribeMethod = V281MboFindMethod(conn, "unsubscribeDbo", 4);
                v281MboRebuildMethod = V281MboFindMethod(conn, "rebuildDboBook", 4);
            }
            if (v281MboAdapter != null) v281MboAdapterThreadMethod = v281MboAdapter.GetType().GetMethod("ToAdapterThread", flags, null, new[] { typeof(Action) }, null);
        }

        /// <summary>
        /// Installs one Harmony postfix that all instances share, under v281MboTransportPatchSync.
        /// If it is already installed, this instance registers as a user once, so
        /// V281MboReleaseTransportPatchUser can count down to the last user.
        /// </summary>
        private bool V281MboInstallTransportPatch()
        {
            lock (v281MboTransportPatchSync)
            {
            if (v281MboTransportPatchInstalled)
            {
                if (!v281MboPatchUserRegistered) { v281MboTransportPatchUsers++; v281MboPatchUserRegistered = true; }
                return true;
            }
            try
            {
                Assembly harmony = null;
                // Harmony is looked up among the loaded assemblies under either assembly name, and
                // then loaded by name if not found. All later access goes through reflection, so
                // there is no compile-time reference to it.
                foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string n = loaded.GetName().Name;
                    if (n == "0Harmony" || n == "HarmonyLib") { harmony = loaded; break; }
                }
                if (harmony == null) { try { harmony = Assembly.Load("0Harmony"); } catch { } }
                if (harmony == null) return false;
                Type harmonyType = harmony.GetType("HarmonyLib.Harmony");
                Type methodType = harmony.GetType("HarmonyLib.HarmonyMethod");
                if (harmonyType == null || methodType == null || v281MboEngine == null) return false;
                // The Harmony instance is created with a fixed id, and
                // V281MboReleaseTransportPatchUser passes the same id to UnpatchAll.
                v281MboTransportPatchInstance = Activator.CreateInstance(harmonyType, "ak.flowbook.mbo.transport.v55");
                // The postfix must be public and static to be found here. Harmony fills its __args
                // parameter with the patched method's arguments.
                System.Reflection.MethodInfo post = typeof(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED).GetMethod("V281MboTransportPostfix", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                // Takes the first public Patch overload that has at least three parameters and a
                // first parameter that accepts a MethodBase.
                System.Reflection.MethodInfo patch = harmonyType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).FirstOrDefault(x => x.Name == "Patch" && x.GetParameters().Length >= 3 && typeof(System.Reflection.MethodBase).IsAssignableFrom(x.GetParameters()[0].ParameterType));
                if (post == null || patch == null) return false;
                // DeclaredOnly plus the body check limit the targets to concrete methods with the
                // two callback names that are declared on the engine type itself.
                var targets = v281MboEngine.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)
                    .Where(x => (x.Name == "invokeDboCb" || x.Name == "invokeDboBookRebuildCb") && !x.IsAbstract && V281MboHasBody(x)).ToArray();
                int installedNow = 0;
                foreach (System.Reflection.MethodInfo target in targets)
                {
                    // The key is the module version id plus the metadata token. A method already
                    // patched is skipped, because a second postfix on it would enqueue each
                    // payload twice.
                    string tk = target.Module.ModuleVersionId.ToString() + "|" + target.MetadataToken;
                    if (v281MboTransportPatchTargetKeys.Contains(tk)) continue;
                    object methodWrapper = Activator.CreateInstance(methodType, post);
                    var pars = patch.GetParameters();
                    object[] args = new object[pars.Length];
                    args[0] = target;
                    // Arguments are filled by parameter name: only the parameter named postfix
                    // gets the HarmonyMethod wrapper, and prefix, transpiler and the rest get
                    // null.
                    for (int i = 1; i < args.Length; i++) args[i] = string.Equals(pars[i].Name, "postfix", StringComparison.OrdinalIgnoreCase) ? methodWrapper : null;
                    patch.Invoke(v281MboTransportPatchInstance, args);
                    v281MboTransportPatchTargetKeys.Add(tk);
                    installedNow++;
                }
                // The installed flag and the first user registration are set only when this call
                // patched at least one target.
                v281MboTransportPatchInstalled = installedNow > 0;
                if (v281MboTransportPatchInstalled) { v281MboTransportPatchUsers = 1; v281MboPatchUserRegistered = true; }
                V281MboDiag("V285_MBO_TRANSPORT|installed=" + v281MboTransportPatchInstalled + "|patched=" + installedNow, true);
                return v281MboTransportPatchInstalled;
            }
            catch (Exception ex) { V281MboDiag("V285_MBO_TRANSPORT_ERROR|" + V281MboRootError(ex), true); return false; }
            }
        }

        /// <summary>
        /// Releases this instance's share of the patch; a second call without a registration does
        /// nothing. Only the last user removes the patches, using UnpatchAll with this patch's own
        /// id, and then resets the instance and target keys so a later install starts fresh.
        /// </summary>
        private void V281MboReleaseTransportPatchUser()
        {
            lock (v281MboTransportPatchSync)
            {
                if (!v281MboPatchUserRegistered) return;
                v281MboPatchUserRegistered = false;
                // Math.Max keeps the user count from going below zero.
                v281MboTransportPatchUsers = Math.Max(0, v281MboTransportPatchUsers - 1);
                if (v281MboTransportPatchUsers > 0 || v281MboTransportPatchInstance == null) return;
                try
                {
                    System.Reflection.MethodInfo unpatchAll = v281MboTransportPatchInstance.GetType().GetMethod("UnpatchAll", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (unpatchAll != null) unpatchAll.Invoke(v281MboTransportPatchInstance, new object[] { "ak.flowbook.mbo.transport.v55" });
                }
                catch { }
                v281MboTransportPatchInstalled = false;
                v281MboTransportPatchInstance = null;
                v281MboTransportPatchTargetKeys.Clear();
            }
        }

        /// <summary>
        /// The feed counts as degraded only while anti-lag is enabled. The flag is an int so
        /// threads can set and read it atomically.
        /// </summary>
        private bool V298IsMboDegraded()
        {
            return V298EnableMboAntiLag && System.Threading.Volatile.Read(ref v298MboDegraded) != 0;
        }

        /// <summary>
        /// Raises target to value without a lock, using a compare-and-swap loop. For example:
        /// target is 5 and this call wants 9; another thread sets 7 first, so CompareExchange
        /// returns 7; the loop retries and writes 9. If value is not larger, nothing is written.
        /// </summary>
        private void V298Peak(ref int target, int value)
        {
            int observed = System.Threading.Volatile.Read(ref target);
            while (value > observed)
            {
                int previous = System.Threading.Interlocked.CompareExchange(ref target, value, observed);
                if (previous == observed) break;
                observed = previous;
            }
        }

        /// <summary>
        /// Works the same way as the int overload. Interlocked.Read avoids a torn 64-bit read in a
        /// 32-bit process.
        /// </summary>
        private void V298Peak(ref long target, long value)
        {
            long observed = System.Threading.Interlocked.Read(ref target);
            while (value > observed)
            {
                long previous = System.Threading.Interlocked.CompareExchange(ref target, value, observed);
                if (previous == observed) break;
                observed = previous;
            }
        }

        /// <summary>
        /// Sets degraded and clears the recovery timer, so recovery has to be observed again from
        /// the start. The resync request stays set until V298RefreshBackpressure clears it when it
        /// starts a rebuild.
        /// </summary>
        private void V298EnterMboDegraded(string reason, bool resync)
        {
            if (!V298EnableMboAntiLag) return;
            System.Threading.Interlocked.Exchange(ref v298MboDegraded, 1);
            System.Threading.Interlocked.Exchange(ref v298RecoveryStableSinceTicks, 0L);
            if (resync) System.Threading.Interlocked.Exchange(ref v298MboResyncRequired, 1);
            v298BackpressureReason = string.IsNullOrEmpty(reason) ? "DEGRADED" : reason;
        }

        /// <summary>
        /// Adds a raw event to the shared queue and keeps the depth counter and its peak in step.
        /// Returns false for a null event or a dropped one.
        /// </summary>
        private bool V298EnqueueMboRaw(V281MboRawEvent e)
        {
            if (e == null) return false;
            // Rebuild markers and acknowledgements are always queued; incremental
            // events are dropped at the hard limit and force an exact resync.
            bool rebuildSnapshot = e.Kind != "DBO";
            int depth = System.Threading.Volatile.Read(ref v298MboRawQueueDepth);
            // The hard limit is the larger of V410PruneMapCap and V298HardQueueLimit. Dropping an
            // incremental event leaves the local book inconsistent, so degraded is entered with a
            // resync request.
            if (V298EnableMboAntiLag && !rebuildSnapshot && depth >= Math.Max(V410PruneMapCap, V298HardQueueLimit))
            {
                System.Threading.Interlocked.Increment(ref v298BackpressureDrops);
                System.Threading.Interlocked.Increment(ref v281MboDroppedRawEvents);
                V298EnterMboDegraded("HARD_QUEUE_LIMIT", true);
                return false;
            }
            v281MboRawQueue.Enqueue(e);
            // The value returned by the increment is this event's depth, and it feeds both the
            // peak and the soft-limit check.
            depth = System.Threading.Interlocked.Increment(ref v298MboRawQueueDepth);
            V298Peak(ref v298MboRawQueuePeak, depth);
            // Crossing the soft limit (at least 500) marks the feed degraded without a resync,
            // because no event has been lost.
            if (V298EnableMboAntiLag && depth >= Math.Max(500, V298SoftQueueLimit)) V298EnterMboDegraded("QUEUE_HIGH", false);
            return true;
        }

        /// <summary>
        /// Returns the age of the event at the head of the queue. It is 0 when the queue is empty
        /// or the head has no time, and never negative. For example, a head stamped 120 ms ago
        /// returns 120.
        /// </summary>
        private long V298OldestLagMs(DateTime now)
        {
            V281MboRawEvent oldest;
            if (!v281MboRawQueue.TryPeek(out oldest) || oldest == null || oldest.TimeUtc == DateTime.MinValue) return 0;
            return Math.Max(0L, (long)(now - oldest.TimeUtc).TotalMilliseconds);
        }

        /// <summary>
        /// Requests a fresh book for each current subscription. The subscriptions are copied under
        /// v281MboSync so the adapter thread works on a snapshot. v298MboResyncBusy allows one pass
        /// at a time and is cleared only in the finally block that runs on the adapter thread.
        /// </summary>
        private void V298RequestExactMboRebuild()
        {
            if (!V298AutoRebuildAfterDrops || v281MboRebuildMethod == null || v281MboMdConn == null) return;
            if (System.Threading.Interlocked.Exchange(ref v298MboResyncBusy, 1) != 0) return;
            List<V281MboSubscription> subs;
            lock (v281MboSync) subs = v281MboSubscriptions.Values.ToList();
            // The request time is recorded so V298RefreshBackpressure keeps the feed degraded for
            // 3.5 s after it.
            System.Threading.Interlocked.Exchange(ref v298LastResyncTicks, DateTime.UtcNow.Ticks);
            v298BackpressureReason = "RESYNCING_EXACT_BOOK";
            V281MboRunOnAdapterThread(() => {
                try
                {
                    foreach (V281MboSubscription sub in subs)
                    {
                        if (sub == null) continue;
                        // Queues a BUILD_START marker with the subscription's tick key and
                        // generation just before its rebuild call. Because its kind is not DBO, it
                        // passes even at the hard limit.
                        V298EnqueueMboRaw(new V281MboRawEvent { Kind = "BUILD_START", ContextTick = sub.TickKey, Generation = sub.Generation, WatchReason = sub.Reason, TimeUtc = DateTime.UtcNow });
                        v281MboRebuildMethod.Invoke(v281MboMdConn, new object[] { v281MboProviderExchange, v281MboProviderTicker, sub.Price, sub.Context });
                    }
                }
                catch (Exception ex) { V281MboDiag("V298_MBO_RESYNC_ERROR|" + V281MboRootError(ex), true); }
                finally { System.Threading.Volatile.Write(ref v298MboResyncBusy, 0); }
            });
        }

        /// <summary>
        /// A state machine evaluated against the current time. High depth or lag enters degraded.
        /// Once degraded, depth and lag must stay within the recovery bounds for a stable window.
        /// After that, a pending resync starts a rebuild; otherwise, once any rebuild has settled,
        /// degraded is cleared.
        /// </summary>
        private void V298RefreshBackpressure(DateTime now)
        {
            if (!V298EnableMboAntiLag) return;
            int depth = Math.Max(0, System.Threading.Volatile.Read(ref v298MboRawQueueDepth));
            long lag = V298OldestLagMs(now);
            System.Threading.Interlocked.Exchange(ref v298CurrentQueueLagMs, lag);
            V298Peak(ref v298PeakQueueLagMs, lag);
            // Each threshold has a floor. For example, a soft limit of 200 gives 500, and a lag
            // limit of 50 ms gives 100 ms.
            if (depth >= Math.Max(500, V298SoftQueueLimit)) { V298EnterMboDegraded("QUEUE_HIGH", false); return; }
            if (lag >= Math.Max(100, V298MaximumSignalLagMilliseconds)) { V298EnterMboDegraded("QUEUE_LAG", false); return; }
            if (!V298IsMboDegraded()) return;
            // Recovery needs depth at most V298RecoveryQueueLimit and lag at most the larger of
            // V410DROP_DIAG and half the signal lag limit. Exceeding either one restarts the
            // stability window.
            if (depth > Math.Max(0, V298RecoveryQueueLimit) || lag > Math.Max(V410DROP_DIAG, V298MaximumSignalLagMilliseconds / 2)) { System.Threading.Interlocked.Exchange(ref v298RecoveryStableSinceTicks, 0L); return; }
            long stableTicks = System.Threading.Interlocked.Read(ref v298RecoveryStableSinceTicks);
            // The first call that qualifies only starts the window. CompareExchange keeps a start
            // time that another thread may already have written.
            if (stableTicks == 0L) { System.Threading.Interlocked.CompareExchange(ref v298RecoveryStableSinceTicks, now.Ticks, 0L); return; }
            // The window is at least 250 ms. For example, a 1000 ms setting gives 10,000,000
            // ticks.
            long stableThreshold = (long)Math.Max(250, V298RecoveryStableMilliseconds) * TimeSpan.TicksPerMillisecond;
            if ((now.Ticks - stableTicks) < stableThreshold) return;
            if (System.Threading.Volatile.Read(ref v298MboResyncRequired) != 0)
            {
                // With auto rebuild off, the feed stays degraded with the reason shown, because
                // events were dropped and the book cannot be restored automatically.
                if (!V298AutoRebuildAfterDrops) { v298BackpressureReason = "RESYNC_REQUIRED"; return; }
                // The resync flag and the window are cleared before the request, so leaving
                // degraded needs a fresh stable window after the rebuild.
                System.Threading.Interlocked.Exchange(ref v298MboResyncRequired, 0);
                System.Threading.Interlocked.Exchange(ref v298RecoveryStableSinceTicks, 0L);
                V298RequestExactMboRebuild();
                return;
            }
            // Leave DEGRADED only after an explicit rebuild completes its stability window.
            long resyncTicks = System.Threading.Interlocked.Read(ref v298LastResyncTicks);
            // Exit waits while a rebuild is in progress and for 3.5 s after the last rebuild
            // request. A resyncTicks of 0 means no rebuild has been requested yet.
            if (System.Threading.Volatile.Read(ref v298MboResyncBusy) != 0 || (resyncTicks > 0L && (now.Ticks - resyncTicks) < TimeSpan.TicksPerMillisecond * 3500L)) return;
            System.Threading.Interlocked.Exchange(ref v298MboDegraded, 0);
            System.Threading.Interlocked.Exchange(ref v298RecoveryStableSinceTicks, 0L);
            v298BackpressureReason = "NORMAL";
        }

        /// <summary>
        /// Harmony postfix that runs on the provider's callback thread after each patched engine
        /// method. Each argument's type is classified once by its name and cached: DboInfo is 1 (an
        /// incremental event), DboBookRebuildInfo is 2 (an acknowledgement), and any other type is
        /// 0 and ignored.
        /// </summary>
        public static void V281MboTransportPostfix(object[] __args)
        {
            if (__args == null) return;
            foreach (object payload in __args)
            {
                if (payload == null) continue;
                Type payloadType = payload.GetType();
                int payloadKind = v53MboPayloadKindCache.GetOrAdd(payloadType, t =>
                {
                    string typeName = t.FullName ?? t.Name;
                    if (typeName.EndsWith(".DboInfo", StringComparison.Ordinal) || typeName == "DboInfo") return 1;
                    if (typeName.EndsWith(".DboBookRebuildInfo", StringComparison.Ordinal) || typeName == "DboBookRebuildInfo") return 2;
                    return 0;
                });
                bool isAck = payloadKind == 2;
                if (payloadKind != 0)
                {
                    // The subscription context holds a weak reference to the indicator that
                    // subscribed. This lets the static postfix reach that indicator without
                    // keeping a removed one alive.
                    V281MboSubscriptionContext ctx = V281MboStaticGetMember(payload, "Context", "PRI_oUserCtx", "UserContext") as V281MboSubscriptionContext;
                    RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED owner = ctx != null && ctx.Owner != null && ctx.Owner.IsAlive ? ctx.Owner.Target as RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : null;
                    if (owner != null)
                    {
                        owner.V281MboEnqueuePayload(payload, isAck, ctx);
                    }
                    else
                    {
                        // Without a live subscription context, route the payload to every
                        // live consumer whose instrument matches it.
                        List<System.WeakReference> consumers;
                        // The consumer list is copied under the lock so that the enqueue work
                        // happens outside it.
                        lock (v281MboTransportPatchSync) consumers = v281MboConsumers.ToList();
                        foreach (System.WeakReference wr in consumers)
                        {
                            RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED consumer = wr.Target as RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED;
                            if (consumer != null && consumer.V281MboPayloadMatchesInstrument(payload))
                                consumer.V281MboEnqueuePayload(payload, isAck, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when this instance has started and both the payload's exchange and
        /// symbol equal the resolved provider names, ignoring case.
        /// </summary>
        private bool V281MboPayloadMatchesInstrument(object payload)
        {
            string exchange = V281MboToString(V281MboGetMember(payload, "Exchange", "PRI_sExchange"));
            string symbol = V281MboToString(V281MboGetMember(payload, "Symbol", "PRI_sSymbol"));
            return v281MboStarted && string.Equals(exchange, v281MboProviderExchange, StringComparison.OrdinalIgnoreCase) && string.Equals(symbol, v281MboProviderTicker, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns one payload into a V281MboRawEvent and queues it. Validation failures and
        /// exceptions are counted as dropped raw events instead of propagating back into the
        /// provider's callback thread.
        /// </summary>
        private void V281MboEnqueuePayload(object payload, bool isAck, V281MboSubscriptionContext suppliedContext)
        {
            try
            {
                V281MboSubscriptionContext ctx = suppliedContext ?? (V281MboGetMember(payload, "Context", "PRI_oUserCtx", "UserContext") as V281MboSubscriptionContext);
                DateTime received = DateTime.UtcNow;
                // TimeUtc and ReceiveTimeUtc both hold the local receive time, and TimeUtc is what
                // V298OldestLagMs measures. SourceTimeUtc stays unknown unless the source
                // timestamp below is valid.
                V281MboRawEvent e = new V281MboRawEvent { Kind = isAck ? "ACK" : "DBO", ContextTick = ctx == null ? 0 : ctx.TickKey, Generation = ctx == null ? 0L : ctx.Generation, WatchReason = ctx == null ? "UNKNOWN" : ctx.Reason, ReceiveTimeUtc = received, TimeUtc = received, SourceTimeUtc = DateTime.MinValue };
                if (!isAck)
                {
                    e.OrderId = V281MboToString(V281MboGetMember(payload, "ExchOrdId", "PRI_sExchOrdId")).Trim();
                    e.RawAction = V281MboToString(V281MboGetMember(payload, "DboUpdateType", "PRI_eDboUpdateType"));
                    e.CallbackType = V281MboToString(V281MboGetMember(payload, "CallbackType", "PRI_eCallbackType"));
                    e.Side = V281MboNormalizeSide(V281MboToString(V281MboGetMember(payload, "Side", "PRI_sSide")));
                    V281MboTryDouble(V281MboGetMember(payload, "Price", "PRI_dPrice"), out e.Price);
                    if (!V281MboTryDouble(V281MboGetMember(payload, "PreviousPrice", "PRI_dPreviousPrice"), out e.PreviousPrice)) e.PreviousPrice = double.NaN;
                    object sizeFlag = V281MboGetMember(payload, "SizeFlag", "PRI_bSize");
                    // Quantity counts as present unless the flag is a bool false, so a missing
                    // flag means present.
                    e.HasQuantity = !(sizeFlag is bool) || (bool)sizeFlag;
                    if (!V281MboTryLong(V281MboGetMember(payload, "Size", "PRI_lSize"), out e.Quantity)) { e.Quantity = 0; e.HasQuantity = false; }
                    V281MboTryLong(V281MboGetMember(payload, "Priority", "PRI_sPriority"), out e.Priority);
                    long ssboe = 0, jopNs = 0;
                    V281MboTryLong(V281MboGetMember(payload, "SourceSsboe", "PRI_iSourceSsboe", "Ssboe", "PRI_iSsboe"), out ssboe);
                    V281MboTryLong(V281MboGetMember(payload, "SourceNsecs", "PRI_iSourceNsecs", "JopNsecs", "PRI_iJopNsecs"), out jopNs);
                    // Only positive seconds below 9,000,000,000 are used. Nanoseconds are clamped
                    // to 0..999,999,999, and the source time adds them at 100 ns resolution; for
                    // example, 1,234,567 ns adds 12,345 ticks.
                    if (ssboe > 0 && ssboe < 9000000000L)
                    {
                        // Source ordering key built from the provider's seconds and nanoseconds.
                        try
                        {
                            long ns = Math.Max(0L, Math.Min(999999999L, jopNs));
                            e.Sequence = checked(ssboe * V410NanosecondsPerSecond + ns);
                            e.SourceTimeUtc = DateTimeOffset.FromUnixTimeSeconds(ssboe).UtcDateTime.AddTicks(ns / 100L);
                        }
                        catch { e.Sequence = ssboe; e.SourceTimeUtc = DateTime.MinValue; }
                    }
                    // An incremental event needs an order id, a positive price and a normalized
                    // side. Otherwise it is counted as dropped and not queued.
                    if (string.IsNullOrEmpty(e.OrderId) || e.Price <= 0.0 || string.IsNullOrEmpty(e.Side)) { System.Threading.Interlocked.Increment(ref v281MboDroppedRawEvents); return; }
                    System.Threading.Interlocked.Increment(ref v281MboCallbacks);
                }
                else System.Threading.Interlocked.Increment(ref v281MboAckCallbacks);
                // Recorded for both acknowledgements and incremental events, so either kind shows
                // the feed is delivering.
                v281MboLastPayloadUtc = e.TimeUtc;
                System.Threading.Volatile.Write(ref v281MboLastRecvUtcTicks, DateTime.UtcNow.Ticks);
                V298EnqueueMboRaw(e);
            }
            catch { System.Threading.Interlocked.Increment(ref v281MboDroppedRawEvents); }
        }

        /// <summary>
        /// Level 2 handler. On first use it may initialize and try to start capture, unless a
        /// reconnect is pending. It then mirrors bid and ask sizes by tick index under
        /// v281MboL2MirrorSync.
        /// </summary>
        private void V281MboOnMarketDepth(MarketDepthEventArgs e)
        {
            if (v53Terminating || State == State.Terminated) { V30NoteLateMbo(); return; }
            if (!EnableV281MboShadow || e == null || TickSize <= 0) return;
            if (!v281MboInitialized) V281MboInitialize();
            // While a reconnect is pending, startup is left to other paths.
            if (!v281MboStarted && System.Threading.Volatile.Read(ref v356MboReconnectPending) == 0) V281MboTryStart("OnMarketDepth");
            if (e.MarketDataType == MarketDataType.Bid || e.MarketDataType == MarketDataType.Ask)
            {
            if (e.Price > 0.0)
            {
                int tick = PriceToTickIndex(e.Price);
                long vol = Convert.ToInt64(Math.Round((double)e.Volume, MidpointRounding.AwayFromZero));
                lock (v281MboL2MirrorSync)
                {
                    Dictionary<int, V356GL2MirrorEntry> side = e.MarketDataType == MarketDataType.Bid ? v281MboL2BidByTick : v281MboL2AskByTick;
                    // A Remove operation or a non-positive rounded volume deletes the tick.
                    // Otherwise the entry is replaced with the new volume and time stamp.
                    if (e.Operation == Cbi.Operation.Remove || vol <= 0) side.Remove(tick);
                    else side[tick] = new V356GL2MirrorEntry { Volume = vol, TicksUtc = DateTime.UtcNow.Ticks };
                }
                // Only position 0 updates the best price. A removal at position 0 keeps the last
                // known best.
                if (e.Position == 0 && e.Operation != Cbi.Operation.Remove)
                {
                    if (e.MarketDataType == MarketDataType.Bid) v281MboBestBid = e.Price; else v281MboBestAsk = e.Price;
                }
                return;
            }
            }
        }

        /// <summary>
        /// Level 1 handler. Bid and ask updates refresh the best prices, and trades are classified
        /// against them.
        /// </summary>
        private void V281MboOnMarketData(MarketDataEventArgs e)
        {
            if (v53Terminating || State == State.Terminated) { V30NoteLateMbo(); return; }
            if (!EnableV281MboShadow || e == null) return;
            if (!v281MboInitialized) V281MboInitialize();
            if (!v281MboStarted && System.Threading.Volatile.Read(ref v356MboReconnectPending) == 0) V281MboTryStart("OnMarketData");
            if (e.MarketDataType == MarketDataType.Bid && e.Price > 0.0) { v281MboBestBid = e.Price; return; }
            if (e.MarketDataType == MarketDataType.Ask && e.Price > 0.0) { v281MboBestAsk = e.Price; return; }
            if (e.MarketDataType == MarketDataType.Last && e.Price > 0.0 && e.Volume > 0)
            {
                // A trade at or above the best ask is a buyer aggressor (1), and at or below the
                // best bid a seller (-1). A trade between them, or with no quotes yet, is 0 and is
                // ignored. For example, with bid 100.00 and ask 100.25, a trade at 100.25 gives 1
                // and one at 100.10 gives 0.
                int side = v281MboBestAsk > 0.0 && e.Price >= v281MboBestAsk ? 1 : (v281MboBestBid > 0.0 && e.Price <= v281MboBestBid ? -1 : 0);
                if (side != 0)
                {
                    DateTime now = DateTime.UtcNow;
                    DateTime sourceTimeUtc = DateTime.MinValue;
                    try
                    {
                        // A provider time that is not already UTC goes through ToUniversalTime,
                        // which treats an Unspecified kind as local. A MinValue time leaves the
                        // source time unknown.
                        DateTime providerTime = e.Time;
                        if (providerTime != DateTime.MinValue)
                            sourceTimeUtc = providerTime.Kind == DateTimeKind.Utc ? providerTime : providerTime.ToUniversalTime();
                    }
                    catch { sourceTimeUtc = DateTime.MinValue; }
                    // Volume is rounded away from zero, and RemainingVolume starts equal to it.
                    long volume = Convert.ToInt64(Math.Round((double)e.Volume, MidpointRounding.AwayFromZero));
                    V281MboTradePrint p = new V281MboTradePrint { TimeUtc = now, ReceiveTimeUtc = now, SourceTimeUtc = sourceTimeUtc, Price = e.Price, AggressorSide = side, Volume = volume, RemainingVolume = volume };
                    // Lock-free handoff to the indicator thread.
                    v281MboTradeInbox.Enqueue(p);
                    // The timer reads this depth counter to decide whether to wake the indicator
                    // thread for trades.
                    int depth = System.Threading.Interlocked.Increment(ref v281MboTradeInboxDepth);
                    V298Peak(ref v281MboTradeInboxPeak, depth);
                }
            }
        }
    }
}
