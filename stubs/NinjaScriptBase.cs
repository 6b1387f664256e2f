// Stand-in for NinjaTrader 8 (NinjaTrader.NinjaScript: NinjaScriptBase, series, states, attributes).
// NinjaTrader 8 is not available here; this holds only what the indicator code uses, with plain working bodies,
// plus a small host-driver surface (SetState, SetPrimaryBars, AddBar, BarUpdate, UpdateLastBar, SendMarketData,
// SendMarketDepth, SendConnectionStatus) through which a host program does NinjaTrader's part.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Configure, Active, DataLoaded, Historical, Transition, Realtime, Terminated, Finalized }

    public enum Calculate { OnBarClose, OnEachTick, OnPriceChange }

    public enum PrintTo { OutputTab1, OutputTab2 }

    [AttributeUsage(AttributeTargets.Property)]
    public class NinjaScriptPropertyAttribute : Attribute { }

    public interface ISeries<T>
    {
        T this[int barsAgo] { get; }
        int Count { get; }
        T GetValueAt(int barIndex);
    }

    // One value per bar of the owner's bars series (BarsIndex), indexed bars-ago from the owner's current bar there.
    public class Series<T> : ISeries<T>
    {
        private readonly List<T> values = new List<T>();
        internal readonly NinjaScriptBase Owner;
        internal readonly int BarsIndex;

        public Series(NinjaScriptBase ninjascriptObject) : this(ninjascriptObject, 0) { }

        internal Series(NinjaScriptBase owner, int barsIndex)
        {
            Owner = owner;
            BarsIndex = barsIndex;
        }

        internal int CurrentIndex { get { return Owner.CurrentBars[BarsIndex]; } }

        public int Count { get { return Owner.BarsArray[BarsIndex].Count; } }

        public T this[int barsAgo]
        {
            get { return GetValueAt(ToIndex(barsAgo)); }
            set { SetValueAt(ToIndex(barsAgo), value); }
        }

        private int ToIndex(int barsAgo)
        {
            int index = CurrentIndex - barsAgo;
            if (barsAgo < 0 || index < 0)
                throw new ArgumentOutOfRangeException("barsAgo", barsAgo, "bars ago " + barsAgo + " is invalid at bar " + CurrentIndex);
            return index;
        }

        public virtual T GetValueAt(int barIndex)
        {
            return barIndex >= 0 && barIndex < values.Count ? values[barIndex] : default(T);
        }

        internal virtual void SetValueAt(int barIndex, T value)
        {
            while (values.Count <= barIndex)
                values.Add(default(T));
            values[barIndex] = value;
        }
    }

    internal enum PriceField { Open, High, Low, Close, Volume }

    // Open/High/Low/Close of a bars series, read from the Bars object.
    public class PriceSeries : Series<double>
    {
        private readonly PriceField field;

        internal PriceSeries(NinjaScriptBase owner, int barsIndex, PriceField field) : base(owner, barsIndex) { this.field = field; }

        public override double GetValueAt(int barIndex)
        {
            Bars bars = Owner.BarsArray[BarsIndex];
            switch (field)
            {
                case PriceField.Open: return bars.GetOpen(barIndex);
                case PriceField.High: return bars.GetHigh(barIndex);
                case PriceField.Low: return bars.GetLow(barIndex);
                default: return bars.GetClose(barIndex);
            }
        }

        internal override void SetValueAt(int barIndex, double value) { throw new InvalidOperationException("price series are read-only"); }
    }

    public class VolumeSeries : Series<double>
    {
        internal VolumeSeries(NinjaScriptBase owner, int barsIndex) : base(owner, barsIndex) { }

        public override double GetValueAt(int barIndex) { return Owner.BarsArray[BarsIndex].GetVolume(barIndex); }

        internal override void SetValueAt(int barIndex, double value) { throw new InvalidOperationException("volume series are read-only"); }
    }

    public class TimeSeries : Series<DateTime>
    {
        internal TimeSeries(NinjaScriptBase owner, int barsIndex) : base(owner, barsIndex) { }

        public override DateTime GetValueAt(int barIndex) { return Owner.BarsArray[BarsIndex].GetTime(barIndex); }

        internal override void SetValueAt(int barIndex, DateTime value) { throw new InvalidOperationException("time series are read-only"); }
    }

    // A child indicator's Input: the caller's series, read at the child's own current bar (so a child catching up reads the right bar).
    internal class InputSeries : Series<double>
    {
        internal readonly ISeries<double> Source;

        internal InputSeries(NinjaScriptBase owner, ISeries<double> source) : base(owner, 0) { Source = source; }

        public override double GetValueAt(int barIndex)
        {
            Series<double> s = Source as Series<double>;
            IndicatorBase sourceIndicator = s != null ? s.Owner as IndicatorBase : null;
            if (sourceIndicator != null)
                sourceIndicator.Update();
            return Source.GetValueAt(barIndex);
        }

        internal override void SetValueAt(int barIndex, double value) { throw new InvalidOperationException("input series are read-only"); }
    }

    public abstract class BarsType
    {
        internal virtual void OnBarAdded(Bars bars) { }
    }

    public abstract class NinjaScriptBase
    {
        private readonly List<Bars> barsList = new List<Bars>();
        private Bars[] barsArray = new Bars[0];
        private int[] currentBars = new int[0];
        private BarsPeriod[] barsPeriods = new BarsPeriod[0];
        private PriceSeries[] opens = new PriceSeries[0], highs = new PriceSeries[0], lows = new PriceSeries[0], closes = new PriceSeries[0];
        private VolumeSeries[] volumes = new VolumeSeries[0];
        private TimeSeries[] times = new TimeSeries[0];
        private readonly List<Plot> plots = new List<Plot>();
        private readonly List<Series<double>> values = new List<Series<double>>();
        private Plot[] plotsArray = new Plot[0];
        private Series<double>[] valuesArray = new Series<double>[0];
        private readonly List<string> alerts = new List<string>();
        private double currentBid = double.NaN, currentAsk = double.NaN;
        internal readonly List<IndicatorBase> ChildIndicators = new List<IndicatorBase>();

        protected NinjaScriptBase()
        {
            DrawObjects = new DrawObjectCollection();
        }

        // ---- properties NinjaTrader sets or the script sets ----
        public string Name { get; set; }
        public string Description { get; set; }
        public State State { get; private set; }
        public Calculate Calculate { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }
        public int BarsRequiredToPlot { get; set; }
        public bool IsOverlay { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool DrawOnPricePanel { get; set; }
        public bool PaintPriceMarkers { get; set; }

        public Instrument Instrument { get; private set; }
        public double TickSize { get { return Instrument != null ? Instrument.MasterInstrument.TickSize : 0.0; } }

        // ---- bars ----
        public Bars[] BarsArray { get { return barsArray; } }
        public int[] CurrentBars { get { return currentBars; } }
        public int BarsInProgress { get; private set; }
        public int CurrentBar { get { return currentBars.Length > 0 ? currentBars[BarsInProgress] : -1; } }
        public Bars Bars { get { return barsArray.Length > 0 ? barsArray[BarsInProgress] : null; } }
        public BarsPeriod[] BarsPeriods { get { return barsPeriods; } }
        public BarsPeriod BarsPeriod { get { return barsPeriods.Length > 0 ? barsPeriods[BarsInProgress] : null; } }

        public PriceSeries[] Opens { get { return opens; } }
        public PriceSeries[] Highs { get { return highs; } }
        public PriceSeries[] Lows { get { return lows; } }
        public PriceSeries[] Closes { get { return closes; } }
        public VolumeSeries[] Volumes { get { return volumes; } }
        public TimeSeries[] Times { get { return times; } }
        public PriceSeries Open { get { return opens[BarsInProgress]; } }
        public PriceSeries High { get { return highs[BarsInProgress]; } }
        public PriceSeries Low { get { return lows[BarsInProgress]; } }
        public PriceSeries Close { get { return closes[BarsInProgress]; } }
        public VolumeSeries Volume { get { return volumes[BarsInProgress]; } }
        public TimeSeries Time { get { return times[BarsInProgress]; } }

        // The series the script is calculated on: the primary close, or the caller's series for a child indicator.
        public ISeries<double> Input { get { return InputOverride != null ? InputOverride : closes.Length > 0 ? (ISeries<double>)closes[0] : null; } }
        internal InputSeries InputOverride;

        // ---- plots ----
        public Plot[] Plots { get { return plotsArray; } }
        public Series<double>[] Values { get { return valuesArray; } }
        public Series<double> Value { get { return valuesArray[0]; } }

        public void AddPlot(Brush brush, string name)
        {
            plots.Add(new Plot(brush, name));
            values.Add(new Series<double>(this));
            plotsArray = plots.ToArray();
            valuesArray = values.ToArray();
        }

        // ---- added series ----
        public void AddDataSeries(BarsPeriodType periodType, int period)
        {
            AddBarsSeries(new Bars(Instrument, new BarsPeriod { BarsPeriodType = periodType, Value = period }));
        }

        public void AddVolumetric(string instrumentName, BarsPeriodType baseBarsPeriodType, int baseBarsPeriodValue, NinjaTrader.NinjaScript.BarsTypes.VolumetricDeltaType deltaType, int tickPerLevel)
        {
            Instrument instrument = Instrument != null && Instrument.FullName == instrumentName ? Instrument : new Instrument(instrumentName, Instrument != null ? Instrument.MasterInstrument : null);
            BarsPeriod period = new BarsPeriod { BarsPeriodType = BarsPeriodType.Volumetric, BaseBarsPeriodType = baseBarsPeriodType, BaseBarsPeriodValue = baseBarsPeriodValue, Value = baseBarsPeriodValue };
            AddBarsSeries(new Bars(instrument, period, new NinjaTrader.NinjaScript.BarsTypes.VolumetricBarsType(instrument.MasterInstrument.TickSize, tickPerLevel, deltaType)));
        }

        internal void AddBarsSeries(Bars bars)
        {
            int index = barsList.Count;
            barsList.Add(bars);
            barsArray = barsList.ToArray();
            Array.Resize(ref currentBars, index + 1);
            currentBars[index] = -1;
            Array.Resize(ref barsPeriods, index + 1);
            barsPeriods[index] = bars.BarsPeriod;
            Array.Resize(ref opens, index + 1); opens[index] = new PriceSeries(this, index, PriceField.Open);
            Array.Resize(ref highs, index + 1); highs[index] = new PriceSeries(this, index, PriceField.High);
            Array.Resize(ref lows, index + 1); lows[index] = new PriceSeries(this, index, PriceField.Low);
            Array.Resize(ref closes, index + 1); closes[index] = new PriceSeries(this, index, PriceField.Close);
            Array.Resize(ref volumes, index + 1); volumes[index] = new VolumeSeries(this, index);
            Array.Resize(ref times, index + 1); times[index] = new TimeSeries(this, index);
            if (index == 0)
                Instrument = bars.Instrument;
        }

        // ---- quotes ----
        public double GetCurrentBid() { return State == State.Realtime && !double.IsNaN(currentBid) ? currentBid : Close[0]; }
        public double GetCurrentAsk() { return State == State.Realtime && !double.IsNaN(currentAsk) ? currentAsk : Close[0]; }

        // ---- drawing objects, output, alerts ----
        public DrawObjectCollection DrawObjects { get; private set; }

        public void RemoveDrawObject(string tag) { DrawObjects.Remove(tag); }

        /// <summary>
        /// Here this writes the text to the console, unlike NinjaTrader, which writes it to the
        /// NinjaScript Output window.
        /// </summary>
        public void Print(object value) { Console.WriteLine(value == null ? string.Empty : value.ToString()); }

        // Each raised alert as "time|id|priority|message|sound|rearm seconds".
        public IList<string> Alerts { get { return alerts; } }

        /// <summary>
        /// In this stub an alert only adds a line to the Alerts list, and backBrush and foreBrush
        /// are ignored. NinjaTrader instead shows the alert in its Alerts window, plays the sound
        /// file, and suppresses a repeat of the same id until rearmSeconds have passed. Here every
        /// call with the same id is recorded again.
        /// </summary>
        public void Alert(string id, Priority priority, string message, string soundLocation, int rearmSeconds, Brush backBrush, Brush foreBrush)
        {
            alerts.Add(NinjaTrader.Core.Globals.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "|" + id + "|" + priority + "|" + message + "|" + soundLocation + "|" + rearmSeconds);
        }

        /// <summary>
        /// This stub calls the delegate at once on the caller's thread and leaves BarsInProgress
        /// and CurrentBars as they are. NinjaTrader's TriggerCustomEvent first brings the script's
        /// bar indexes and series into step before it runs the delegate.
        /// </summary>
        public void TriggerCustomEvent(Action<object> customEvent, object state) { customEvent(state); }

        // ---- callbacks NinjaTrader calls ----
        protected virtual void OnStateChange() { }
        protected virtual void OnBarUpdate() { }
        protected virtual void OnMarketData(MarketDataEventArgs marketDataUpdate) { }
        protected virtual void OnMarketDepth(MarketDepthEventArgs marketDepthUpdate) { }
        protected virtual void OnConnectionStatusUpdate(ConnectionStatusEventArgs connectionStatusUpdate) { }

        // ---- host driver: what NinjaTrader does ----

        // Sets State and calls OnStateChange; child indicators follow from DataLoaded on.
        public void SetState(State state)
        {
            State = state;
            OnStateChange();
            if (state > State.DataLoaded)
                foreach (IndicatorBase child in ChildIndicators.ToArray())
                    child.SetState(state);
        }

        // The chart's bars (series 0): instrument and period; set before Configure.
        public void SetPrimaryBars(Bars bars)
        {
            if (barsList.Count == 0)
                AddBarsSeries(bars);
        }

        // Appends a bar to series barsIndex (its order-flow data can then be filled before BarUpdate).
        public void AddBar(int barsIndex, DateTime time, double open, double high, double low, double close, long volume)
        {
            barsArray[barsIndex].Add(time, open, high, low, close, volume);
        }

        // Calls OnBarUpdate for the last bar of series barsIndex with BarsInProgress/CurrentBars set.
        public void BarUpdate(int barsIndex)
        {
            currentBars[barsIndex] = barsArray[barsIndex].Count - 1;
            BarsInProgress = barsIndex;
            OnBarUpdate();
        }

        // A tick into the last bar of series barsIndex (Calculate.OnEachTick): updates high/low/close/volume and calls OnBarUpdate.
        public void UpdateLastBar(int barsIndex, DateTime time, double price, long volume)
        {
            Bars bars = barsArray[barsIndex];
            bars.UpdateLast(time, price, volume);
            currentBars[barsIndex] = bars.Count - 1;
            BarsInProgress = barsIndex;
            OnBarUpdate();
        }

        public void SendMarketData(MarketDataEventArgs marketDataUpdate)
        {
            if (marketDataUpdate.MarketDataType == MarketDataType.Bid) currentBid = marketDataUpdate.Price;
            else if (marketDataUpdate.MarketDataType == MarketDataType.Ask) currentAsk = marketDataUpdate.Price;
            else if (marketDataUpdate.MarketDataType == MarketDataType.Last)
            {
                if (marketDataUpdate.Bid > 0) currentBid = marketDataUpdate.Bid;
                if (marketDataUpdate.Ask > 0) currentAsk = marketDataUpdate.Ask;
            }
            // NinjaTrader calls once per series of the instrument, with BarsInProgress set to it.
            for (int i = 0; i < barsArray.Length; i++)
            {
                BarsInProgress = i;
                OnMarketData(marketDataUpdate);
            }
        }

        public void SendMarketDepth(MarketDepthEventArgs marketDepthUpdate)
        {
            for (int i = 0; i < barsArray.Length; i++)
            {
                BarsInProgress = i;
                OnMarketDepth(marketDepthUpdate);
            }
        }

        public void SendConnectionStatus(ConnectionStatusEventArgs connectionStatusUpdate) { OnConnectionStatusUpdate(connectionStatusUpdate); }

        // ---- child indicators (used by IndicatorBase) ----
        internal void RunBarUpdate(int barIndex)
        {
            currentBars[0] = barIndex;
            BarsInProgress = 0;
            OnBarUpdate();
        }

        internal void CopyPrimaryFrom(NinjaScriptBase source, int barsIndex)
        {
            AddBarsSeries(source.barsArray[barsIndex]);
            Calculate = source.Calculate;
        }

        internal static PropertyInfo[] ScriptProperties(Type type)
        {
            List<PropertyInfo> list = new List<PropertyInfo>();
            foreach (PropertyInfo p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (p.CanRead && p.CanWrite && p.IsDefined(typeof(NinjaScriptPropertyAttribute), true))
                    list.Add(p);
            return list.ToArray();
        }
    }
}
