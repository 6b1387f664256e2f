// Stand-in for NinjaTrader 8 (NinjaTrader.Data: Bars, BarsPeriod, market data / depth event args, SessionIterator).
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
    public enum BarsPeriodType { Tick, Volume, Range, Second, Minute, Day, Week, Month, Year, Volumetric }

    public enum MarketDataType { Ask, Bid, Last, DailyHigh, DailyLow, DailyVolume, LastClose, Opening, OpenInterest, Settlement, Unknown }

    public class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }
        public BarsPeriodType BaseBarsPeriodType { get; set; }
        public int BaseBarsPeriodValue { get; set; }

        public override string ToString() { return Value + " " + BarsPeriodType; }
    }

    // One series of bars: Time/Open/High/Low/Close/Volume per bar, index 0 the oldest.
    public class Bars
    {
        private readonly List<DateTime> times = new List<DateTime>();
        private readonly List<double> opens = new List<double>(), highs = new List<double>(), lows = new List<double>(), closes = new List<double>();
        private readonly List<long> volumes = new List<long>();

        public Bars(Instrument instrument, BarsPeriod barsPeriod) : this(instrument, barsPeriod, null) { }

        public Bars(Instrument instrument, BarsPeriod barsPeriod, NinjaTrader.NinjaScript.BarsType barsType)
        {
            Instrument = instrument;
            BarsPeriod = barsPeriod;
            BarsType = barsType;
        }

        public Instrument Instrument { get; private set; }
        public BarsPeriod BarsPeriod { get; private set; }
        public NinjaTrader.NinjaScript.BarsType BarsType { get; private set; }
        public bool IsTickReplay { get; set; }
        // Time of day the trading session ends (stand-in for the bars' trading hours; zero = midnight).
        public TimeSpan SessionEndTime { get; set; }
        public int Count { get { return times.Count; } }
        internal int Revision { get; private set; }

        public DateTime GetTime(int index) { return times[index]; }
        public double GetOpen(int index) { return opens[index]; }
        public double GetHigh(int index) { return highs[index]; }
        public double GetLow(int index) { return lows[index]; }
        public double GetClose(int index) { return closes[index]; }
        public long GetVolume(int index) { return volumes[index]; }

        // Index of the first bar whose time is at or after the given time; the last bar if none is.
        public int GetBar(DateTime time)
        {
            int lo = 0, hi = times.Count - 1;
            if (hi < 0) return -1;
            if (times[hi] < time) return hi;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (times[mid] < time) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        internal void Add(DateTime time, double open, double high, double low, double close, long volume)
        {
            times.Add(time);
            opens.Add(open);
            highs.Add(high);
            lows.Add(low);
            closes.Add(close);
            volumes.Add(volume);
            Revision++;
            if (BarsType != null)
                BarsType.OnBarAdded(this);
        }

        internal void UpdateLast(DateTime time, double price, long volume)
        {
            int i = times.Count - 1;
            times[i] = time;
            if (price > highs[i]) highs[i] = price;
            if (price < lows[i]) lows[i] = price;
            closes[i] = price;
            volumes[i] += volume;
            Revision++;
        }
    }

    public class MarketDataEventArgs : EventArgs
    {
        public Instrument Instrument { get; set; }
        public MarketDataType MarketDataType { get; set; }
        public double Price { get; set; }
        public long Volume { get; set; }
        public double Bid { get; set; }
        public double Ask { get; set; }
        public DateTime Time { get; set; }
    }

    public class MarketDepthEventArgs : EventArgs
    {
        public Instrument Instrument { get; set; }
        public MarketDataType MarketDataType { get; set; }
        public Operation Operation { get; set; }
        public int Position { get; set; }
        public double Price { get; set; }
        public long Volume { get; set; }
        public DateTime Time { get; set; }
    }

    public class SessionIterator
    {
        private readonly Bars bars;

        public SessionIterator(Bars bars) { this.bars = bars; }

        // The trading day a time belongs to: a session ends at bars.SessionEndTime (midnight: calendar days);
        // a time after the end belongs to the next day's session.
        public DateTime GetTradingDay(DateTime time)
        {
            TimeSpan end = bars.SessionEndTime;
            // NinjaTrader uses the bars' trading hours; this stub uses one fixed end time and does
            // not skip weekends or holidays. With end 17:00, 18:00 Tuesday gives Wednesday. 17:00
            // Tuesday gives Tuesday, because the subtracted tick keeps the end inside its own day.
            // With a midnight end, 00:00 Tuesday gives Monday.
            return (time - end - TimeSpan.FromTicks(1)).Date.AddDays(end > TimeSpan.Zero ? 1 : 0);
        }
    }
}
