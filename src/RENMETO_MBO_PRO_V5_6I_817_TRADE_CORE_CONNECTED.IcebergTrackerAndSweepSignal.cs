/*
 * Holds two independent pieces. The iceberg tracker turns the cumulative execution sizes of
 * iceberg episodes in v291MboLifecycle into per-bar buy and sell fill totals. Once per new primary
 * bar, AkrIceOnBarUpdate feeds every episode into akrIce, closes the finished bar into
 * akrIceLastBar, then drops orders that stopped working. The S21 path queues each S20 sweep mark
 * in s21Pend. Under s20Lock, S21Tick confirms a pending signal once S21FindBt2 finds a BT2 mark on
 * its side, sets entry, stop and targets, and follows it in s21Conf until stop or second target.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // ==================== Akr iceberg tracker ====================
        // Per-bar totals of iceberg executions seen on the MBO lifecycle: an order's executed size is
        // cumulative, so only its growth since the last observation is counted in the current bar.
        private sealed class AkrIcebergTracker
        {
            /// <summary>
            /// MaxFilled, MaxPrice and MaxSide describe the order with the largest cumulative
            /// executed size seen in the bar, not the largest growth. Bar stays -1 until Close
            /// stamps it.
            /// </summary>
            public sealed class BarStats
            {
                public int Bar = -1;
                public int Orders;
                public long BuyFilled;
                public long SellFilled;
                public long MaxFilled;
                public double MaxPrice = double.NaN;
                public int MaxSide;
            }

            /// <summary>
            /// Last cumulative executed size per order id. It outlives bar closes, so growth that
            /// spans bars is split correctly between them.
            /// </summary>
            private readonly Dictionary<string, long> executed = new Dictionary<string, long>(StringComparer.Ordinal);
            private readonly HashSet<string> inBar = new HashSet<string>(StringComparer.Ordinal);
            private BarStats cur = new BarStats();

            public void Observe(string orderId, int side, double price, long executedTotal)
            {
                // Only growth counts. An order reported at 30 and then 50 adds 30 and then 20, a
                // repeated 50 adds nothing, and a lower figure is ignored. Side above 0 counts as
                // buy, below 0 as sell.
                if (orderId == null || side == 0 || executedTotal <= 0) return;
                long before;
                executed.TryGetValue(orderId, out before);
                if (executedTotal <= before) return;
                executed[orderId] = executedTotal;
                long add = executedTotal - before;
                if (side > 0) cur.BuyFilled += add; else cur.SellFilled += add;
                if (inBar.Add(orderId)) cur.Orders++;
                if (executedTotal > cur.MaxFilled) { cur.MaxFilled = executedTotal; cur.MaxPrice = price; cur.MaxSide = side; }
            }

            // Ends the bar: returns its totals and starts the next one.
            public BarStats Close(int bar)
            {
                // The returned object is the one just detached, not a copy, and the tracker starts
                // a fresh one for the next bar.
                BarStats done = cur;
                done.Bar = bar;
                cur = new BarStats();
                inBar.Clear();
                return done;
            }

            /// <summary>
            /// After Forget, an id seen again is counted from 0, so its whole cumulative size is
            /// added once more.
            /// </summary>
            public void Forget(string orderId) { if (orderId != null) executed.Remove(orderId); }

            public void Reset()
            {
                executed.Clear();
                inBar.Clear();
                cur = new BarStats();
            }
        }

        // Setup armed by the Akr ice layer (kept per setup key).
        private sealed class AkrArmed { }

        private int akrIceClosedBar = -1;

        // Once per new primary bar: feeds the iceberg episodes of the MBO lifecycle into the tracker
        // and closes the previous bar's totals.
        private void AkrIceOnBarUpdate()
        {
            // Runs on the first primary update of a new bar and assigns everything observed so far
            // to the bar just finished. Comparing with akrIceClosedBar stops later updates of that
            // bar from closing it twice.
            if (BarsInProgress != 0 || CurrentBar < 1 || CurrentBar - 1 == akrIceClosedBar) return;
            int closed = CurrentBar - 1;
            try
            {
                List<string> gone = null;
                foreach (KeyValuePair<string, V292MboLifecycleState> kv in v291MboLifecycle)
                {
                    V292MboLifecycleState s = kv.Value;
                    if (s == null || !V308IsIceEpisode(s)) continue;
                    // Executed size is the larger of the two estimates. The price falls back to
                    // OriginPrice when CurrentPrice is not positive.
                    long exec = Math.Max(s.EstimatedExecuted, s.ConsumedVolume);
                    akrIce.Observe(kv.Key, s.Side, s.CurrentPrice > 0 ? s.CurrentPrice : s.OriginPrice, exec);
                    // DateTime.MinValue means no executed iceberg has been seen yet. The field is
                    // set once, from the wall clock.
                    if (exec > 0 && akrIceFirstOrderUtc == DateTime.MinValue) akrIceFirstOrderUtc = DateTime.UtcNow;
                    if (!s.IsWorking)
                    {
                        if (gone == null) gone = new List<string>();
                        gone.Add(kv.Key);
                    }
                }
                akrIceLastBar = akrIce.Close(closed);
                // Orders that stopped working are forgotten only after Close, so their final
                // growth still counts in the closed bar.
                if (gone != null) foreach (string id in gone) akrIce.Forget(id);
                akrIceLastFlushUtc = DateTime.UtcNow;
            }
            catch (Exception ex) { V237RecordModuleError("AKR_ICE_BAR", ex); }
            // Set outside the try, so a bar whose processing threw is still marked closed and is
            // not retried.
            akrIceClosedBar = closed;
        }

        private void AkrIceReset()
        {
            akrIce.Reset();
            akrIceLastBar = null;
            akrIceClosedBar = -1;
            akrIceFirstOrderUtc = DateTime.MinValue;
            akrIceClusterTags.Clear();
            akrIceClusterTagsNow.Clear();
        }

        // ==================== S21: SWP-S confirmed by BT2 ====================
        // A structure sweep (S20 SWP-S) becomes a signal when a BT2 order on the sweep's side prints
        // from its minute up to three minutes after its close; stop beyond the swept extreme, targets 1R/2R.
        private void S21OnSwpS(S20Mark m)
        {
            if (m == null || m.Side == 0) return;
            int b = m.Bar;
            DateTime close = V356GCanonicalUtc(BarsArray[0].GetTime(b));
            S21Sig s = new S21Sig();
            s.Bar = b; s.Side = m.Side; s.Cls = m.Cls; s.LevelPx = m.Px;
            s.Hi = S20H(b); s.Lo = S20L(b);
            // The swept extreme is the bar low for a buy sweep and the high for a sell sweep.
            s.Ext = m.Side > 0 ? s.Lo : s.Hi;
            s.CloseMs = (long)(close - S21Epoch).TotalMilliseconds;
            // Example: with the last long alignment at bar 100, a buy sweep at bar 112 qualifies,
            // but one at bar 116 does not.
            s.StructOk = s20PrevAlign == m.Side || (s20LastAlignSide == m.Side && s20LastAlignBar >= 0 && b - s20LastAlignBar <= 15);
            // Any state other than Realtime marks the signal historical, which suppresses its
            // alert.
            s.Hist = State != State.Realtime;
            // The id combines side and close time, so two sweeps on the same side and bar share an
            // id.
            s.Id = (m.Side > 0 ? "B" : "S") + ":" + s.CloseMs.ToString(System.Globalization.CultureInfo.InvariantCulture);
            s21Pend.Add(s);
            S20Cap(s21Pend, 32);
        }

        private void S21Tick()
        {
            if (BarsArray == null || BarsArray.Length == 0 || BarsArray[0] == null || BarsArray[0].Count == 0) return;
            long nowMs = (long)(DateTime.UtcNow - S21Epoch).TotalMilliseconds;
            // Throttled on the wall clock to at most one pass every 250 ms.
            if (nowMs - s21LastTickMs < 250) return;
            s21LastTickMs = nowMs;
            int last = BarsArray[0].Count - 1;
            lock (s20Lock)
            {
                // Walks backwards so RemoveAt does not shift entries still to be visited.
                for (int i = s21Pend.Count - 1; i >= 0; i--)
                {
                    S21Sig s = s21Pend[i];
                    // Without a BT2, a signal expires 4 minutes after its close by the wall clock
                    // or after more than 4 bars. A historical close lies far behind the wall
                    // clock, so such a signal drops out on its first pass.
                    V410Mark bt = S21FindBt2(s);
                    if (bt != null)
                    {
                        s.ConfMs = bt.TMs; s.Bt2Vol = bt.Vol;
                        // Entry is the latest bar's close when the BT2 is found. Example: a buy
                        // with Lo 2000.0, TickSize 0.1 and entry 2001.0 gives stop 1999.9, risk
                        // 1.1, T1 2002.1 and T2 2003.2. Risk is floored at one tick.
                        s.Entry = BarsArray[0].GetClose(last);
                        s.Stop = s.Ext - s.Side * TickSize;
                        double risk = Math.Abs(s.Entry - s.Stop);
                        if (risk < TickSize) risk = TickSize;
                        s.T1 = s.Entry + s.Side * risk;
                        s.T2 = s.Entry + s.Side * 2.0 * risk;
                        s.EntryBar = last;
                        s.EntryUtcTicks = DateTime.UtcNow.Ticks;
                        s21Pend.RemoveAt(i);
                        s21Conf.Add(s); S20Cap(s21Conf, 50);
                        s21Hist.Add(s); S20Cap(s21Hist, 400);
                        s21HistDirty = true;
                        if (s21Alert && !s.Hist && State == State.Realtime)
                        {
                            try
                            {
                                Alert("AK_S21_" + s.Id, Priority.High, "SS " + (s.Side > 0 ? "BUY" : "SELL") + (s.StructOk ? "*" : "")
                                    + " swept " + s.LevelPx.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                                    + " BT2 " + s.Bt2Vol.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
                                    V356GResolveAlertSoundPath("Alert2.wav"), 0, Brushes.Black, s.Side > 0 ? Brushes.LimeGreen : Brushes.OrangeRed);
                            }
                            catch (Exception ex) { S20Err(ex); }
                        }
                    }
                    else if (nowMs - s.CloseMs > 4 * 60000L || last - s.Bar > 4) s21Pend.RemoveAt(i);
                }
                for (int i = s21Conf.Count - 1; i >= 0; i--)
                {
                    S21Sig s = s21Conf[i];
                    // Each pass checks only the last two bars and never starts before the entry
                    // bar, whose whole range counts. A stop or T2 ends the signal, and T1 can be
                    // marked in the same bar as the stop.
                    for (int b = Math.Max(Math.Max(s.EntryBar, 0), last - 1); b <= last && !s.Done; b++)
                    {
                        double h = BarsArray[0].GetHigh(b), l = BarsArray[0].GetLow(b);
                        bool stop = s.Side > 0 ? l <= s.Stop : h >= s.Stop;
                        bool t1 = s.Side > 0 ? h >= s.T1 : l <= s.T1;
                        bool t2 = s.Side > 0 ? h >= s.T2 : l <= s.T2;
                        if (t1) s.T1Hit = true;
                        if (stop || t2) s.Done = true;
                    }
                    // A finished signal leaves s21Conf, but the same object stays in s21Hist, so
                    // its Done and T1Hit flags show there.
                    if (s.Done) { s21Conf.RemoveAt(i); s21HistDirty = true; }
                }
            }
        }

        // Largest BT2 on the signal's side from the sweep minute to three minutes after the bar close.
        private V410Mark S21FindBt2(S21Sig s)
        {
            V410MarksSnapshot view = V410MarksView();
            if (view == null || view.Bt2 == null) return null;
            V410Mark best = null;
            // Example: a close at 10:05:00 accepts BT2 marks from 10:04:00 through 10:08:00.
            long from = s.CloseMs - 60000L, to = s.CloseMs + 3 * 60000L;
            for (int i = view.Bt2.Length - 1; i >= 0; i--)
            {
                V410Mark m = view.Bt2[i];
                if (m == null || m.Side != s.Side || m.TMs < from || m.TMs > to) continue;
                // Strict > keeps the first of equal volumes met, which is the later one in the
                // array because the scan runs backwards.
                if (best == null || m.Vol > best.Vol) best = m;
            }
            return best;
        }
    }
}
