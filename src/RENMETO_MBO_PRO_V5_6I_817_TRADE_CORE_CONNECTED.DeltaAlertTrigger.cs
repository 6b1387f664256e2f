/*
 * Raises a platform alert when a bar's delta reaches the configured size on an enabled side. It
 * first passes master, realtime, bar-age and reliability gates and can be limited to once per bar
 * per side. Alert failures are counted and kept as text instead of propagating.
 */
#region Using declarations
using System;
using System.Windows.Media;
using NinjaTrader.Cbi;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V356G delta alert
        // Behind the alert master switch (realtime only when "Alerts Realtime Only"), for the bar the volume-filter
        // alert sees: |delta| >= threshold on an enabled side.
        private void V356GTryFireDeltaAlert(BarOfSnapshot snap)
        {
            // The bar-index test lets only the current or the previous bar through, so older
            // snapshots cannot fire alerts.
            if (!V356GEnableAlertSystem || !V356GEnableDeltaAlert || (V356GAlertsRealtimeOnly && State != State.Realtime) || snap == null || snap.BarIndex < CurrentBar - 1) return;
            if (V356GDeltaAlertRequireReliable && !snap.DeltaReliable) return;
            if (Math.Abs(snap.Delta) < V356GDeltaAlertThreshold) return;
            bool buy = snap.Delta > 0;
            if (buy ? !V356GDeltaAlertBuy : !V356GDeltaAlertSell) return;
            if (V356GDeltaAlertOncePerBar)
            {
                // Buy and sell keep separate last-fired bars, so one bar can raise one buy and one
                // sell alert but not two of either.
                if ((buy ? v356fLastDeltaBuyAlertBar : v356fLastDeltaSellAlertBar) == snap.BarIndex) return;
                if (buy) v356fLastDeltaBuyAlertBar = snap.BarIndex;
                else v356fLastDeltaSellAlertBar = snap.BarIndex;
            }
            string sideName = buy ? "BUY" : "SELL";
            // "+0;-0" prints the delta rounded with an explicit sign; for example, 412.6 becomes
            // "+413".
            string text = "Delta " + sideName + " " + snap.Delta.ToString("+0;-0") + " (threshold " + V356GDeltaAlertThreshold.ToString() + ") @ " + snap.Close.ToString("0.0");
            // The alert id differs per side; a negative rearm time is clamped to 0.
            try { Alert("AK_V356G_DELTA_" + sideName, Priority.High, text, V356GResolveAlertSoundPath(V356GDeltaAlertSound), Math.Max(0, V356GDeltaAlertRearmSeconds), Brushes.Black, buy ? Brushes.LimeGreen : Brushes.OrangeRed); }
            catch (Exception ex) { v356fDeltaAlertErrorCount++; v356fLastDeltaAlertError = ex.GetType().Name + ":" + ex.Message; }
        }
        #endregion
    }
}
