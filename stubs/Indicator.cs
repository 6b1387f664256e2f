// Stand-in for NinjaTrader 8 (IndicatorBase, NinjaTrader.Gui.NinjaScript.IndicatorRenderBase, Indicator).
// Child indicators (the generated factories, e.g. ATR(14)) run SetDefaults/Configure/DataLoaded on creation and
// are brought up to the caller's current bar when read. No chart is attached: the chart members stay null.
using System;
using System.Reflection;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript
{
    public abstract class IndicatorBase : NinjaScriptBase
    {
        private Series<double> source;
        private ISeries<double> inputKey;
        private int lastRevision = -1;

        // Value bars-ago, after bringing a child indicator up to its caller's current bar.
        public double this[int barsAgo]
        {
            get
            {
                Update();
                return Value[barsAgo];
            }
        }

        // For a child indicator: run OnBarUpdate for each bar of its input not yet processed, and again for the
        // current bar when that bar has changed since (ticks into the last bar).
        public void Update()
        {
            if (source == null)
                return;
            IndicatorBase sourceIndicator = source.Owner as IndicatorBase;
            if (sourceIndicator != null)
                sourceIndicator.Update();
            int target = source.CurrentIndex;
            Bars bars = BarsArray[0];
            if (CurrentBars[0] >= 0 && CurrentBars[0] <= target && bars.Revision != lastRevision)
                RunBarUpdate(CurrentBars[0]);
            while (CurrentBars[0] < target)
                RunBarUpdate(CurrentBars[0] + 1);
            lastRevision = bars.Revision;
        }

        public bool EqualsInput(ISeries<double> input) { return ReferenceEquals(inputKey, input); }

        // Creates the child on the caller's input (NinjaScriptProperty values set by the caller survive SetDefaults),
        // brings it to the caller's state and keeps it in the cache.
        protected T CacheIndicator<T>(T indicator, ISeries<double> input, ref T[] cache) where T : IndicatorBase
        {
            Series<double> inputSeries = (Series<double>)input;
            PropertyInfo[] properties = ScriptProperties(typeof(T));
            object[] set = new object[properties.Length];
            for (int i = 0; i < properties.Length; i++)
                set[i] = properties[i].GetValue(indicator, null);
            indicator.SetState(State.SetDefaults);
            for (int i = 0; i < properties.Length; i++)
                properties[i].SetValue(indicator, set[i], null);
            indicator.CopyPrimaryFrom(inputSeries.Owner, inputSeries.BarsIndex);
            indicator.InputOverride = new InputSeries(indicator, input);
            indicator.source = inputSeries;
            indicator.inputKey = input;
            indicator.SetState(State.Configure);
            indicator.SetState(State.DataLoaded);
            foreach (State state in new[] { State.Historical, State.Transition, State.Realtime, State.Terminated })
                if (state <= State)
                    indicator.SetState(state);
            ChildIndicators.Add(indicator);
            int n = cache == null ? 0 : cache.Length;
            Array.Resize(ref cache, n + 1);
            cache[n] = indicator;
            return indicator;
        }
    }
}

namespace NinjaTrader.Gui.NinjaScript
{
    public abstract class IndicatorRenderBase : NinjaTrader.NinjaScript.IndicatorBase
    {
        public SharpDX.Direct2D1.RenderTarget RenderTarget { get; private set; }
        public ChartControl ChartControl { get; private set; }
        public ChartPanel ChartPanel { get; private set; }
        public ChartBars ChartBars { get; private set; }

        protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale) { }

        public virtual void OnRenderTargetChanged() { }

        public void ForceRefresh()
        {
            if (ChartControl != null)
                ChartControl.InvalidateVisual();
        }
    }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class Indicator : NinjaTrader.Gui.NinjaScript.IndicatorRenderBase
    {
    }
}
