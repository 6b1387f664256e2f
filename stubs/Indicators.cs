// Stand-in for NinjaTrader 8's system indicators MAX and MIN (highest / lowest value of the input over Period bars)
// and their NinjaScript-generated factory methods, which the indicator calls as MAX(High, 2)[1] and MIN(Low, 2)[1].
using System;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;

namespace NinjaTrader.NinjaScript.Indicators
{
    public class MAX : Indicator
    {
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = "The Maximum shows the maximum of the last n bars.";
                Name = "MAX";
                IsOverlay = true;
                IsSuspendedWhileInactive = true;
                Period = 14;
                AddPlot(Brushes.DarkCyan, "MAX");
            }
        }

        protected override void OnBarUpdate()
        {
            double max = Input[0];
            for (int i = 1; i < Math.Min(CurrentBar + 1, Period); i++)
                max = Math.Max(max, Input[i]);
            Value[0] = max;
        }

        [Range(1, int.MaxValue), NinjaScriptProperty]
        public int Period { get; set; }
    }

    public class MIN : Indicator
    {
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = "The Minimum shows the minimum of the last n bars.";
                Name = "MIN";
                IsOverlay = true;
                IsSuspendedWhileInactive = true;
                Period = 14;
                AddPlot(Brushes.DarkCyan, "MIN");
            }
        }

        protected override void OnBarUpdate()
        {
            double min = Input[0];
            for (int i = 1; i < Math.Min(CurrentBar + 1, Period); i++)
                min = Math.Min(min, Input[i]);
            Value[0] = min;
        }

        [Range(1, int.MaxValue), NinjaScriptProperty]
        public int Period { get; set; }
    }

    public partial class Indicator : NinjaTrader.Gui.NinjaScript.IndicatorRenderBase
    {
        private MAX[] cacheMAX;
        private MIN[] cacheMIN;

        public MAX MAX(ISeries<double> input, int period)
        {
            if (cacheMAX != null)
                for (int idx = 0; idx < cacheMAX.Length; idx++)
                    if (cacheMAX[idx] != null && cacheMAX[idx].Period == period && cacheMAX[idx].EqualsInput(input))
                        return cacheMAX[idx];
            return CacheIndicator<MAX>(new MAX() { Period = period }, input, ref cacheMAX);
        }

        public MIN MIN(ISeries<double> input, int period)
        {
            if (cacheMIN != null)
                for (int idx = 0; idx < cacheMIN.Length; idx++)
                    if (cacheMIN[idx] != null && cacheMIN[idx].Period == period && cacheMIN[idx].EqualsInput(input))
                        return cacheMIN[idx];
            return CacheIndicator<MIN>(new MIN() { Period = period }, input, ref cacheMIN);
        }
    }
}
