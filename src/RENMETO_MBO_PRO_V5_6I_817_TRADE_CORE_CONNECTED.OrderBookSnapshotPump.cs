/*
 * Throttles rebuilding the order-book snapshot. The scheduler posts at most one pump every 250 ms
 * through TriggerCustomEvent and never more than one at a time. The pump builds only when the
 * snapshot has been marked dirty or does not exist yet, at most every 500 ms, and then asks for a
 * render refresh.
 */
#region Using declarations
using System;
using System.Linq;
using System.Threading;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        private void V214ScheduleDepthSnapshotPump()
        {
            if (State != State.Realtime) return;
            var now = DateTime.UtcNow.Ticks;
            var prev = Interlocked.Read(ref v214LastDepthSnapshotDispatchTicks);
            // Requests that arrive within 250 ms of the last dispatch are dropped.
            if (prev > 0 && (now - prev) / TimeSpan.TicksPerMillisecond < 250) return;
            // The pending flag ensures only one custom event is queued at a time. It is cleared
            // when the event finishes, or when posting the event throws.
            if (Interlocked.Exchange(ref v214DepthSnapshotDispatchPending, 1) != 0) return;
            Interlocked.Exchange(ref v214LastDepthSnapshotDispatchTicks, now);
            try
            {
                // The pump runs through TriggerCustomEvent, not directly on the calling thread.
                TriggerCustomEvent(_ =>
                {
                    try { V356EPumpOrderBookSnapshot(); }
                    finally { Interlocked.Exchange(ref v214DepthSnapshotDispatchPending, 0); }
                }, null);
            }
            catch { Interlocked.Exchange(ref v214DepthSnapshotDispatchPending, 0); }
        }

        /// <summary>
        /// Returns true and records the current time if at least intervalMs has passed since the
        /// last claim, with a minimum interval of 1 ms. Otherwise it returns false and leaves the
        /// stored time unchanged.
        /// </summary>
        private bool V356ETryClaimPump(ref long lastTicks, int intervalMs)
        {
            long now = DateTime.UtcNow.Ticks;
            long prev = Interlocked.Read(ref lastTicks);
            if (prev > 0 && (now - prev) / TimeSpan.TicksPerMillisecond < Math.Max(1, intervalMs)) return false;
            Interlocked.Exchange(ref lastTicks, now);
            return true;
        }

        private void V356EMarkOrderBookSnapshotDirty()
        {
            Interlocked.Exchange(ref v356eOrderBookSnapshotPending, 1);
        }

        private void V356EPumpOrderBookSnapshot()
        {
            if (State != State.Realtime) return;
            // A clean flag skips the build only once a snapshot exists, so the first build happens
            // even if nothing was marked dirty.
            if (Volatile.Read(ref v356eOrderBookSnapshotPending) == 0 && v223OrderBookSnapshot != null) return;
            if (!V356ETryClaimPump(ref v356eLastOrderBookPumpTicks, 500)) return;
            // The flag is cleared before building, so a mark that arrives during the build
            // triggers another build later.
            Interlocked.Exchange(ref v356eOrderBookSnapshotPending, 0);
            V224TryBuildOrderBookSnapshot(false);
            RequestV172OrderBookRenderRefresh();
        }
    }
}
