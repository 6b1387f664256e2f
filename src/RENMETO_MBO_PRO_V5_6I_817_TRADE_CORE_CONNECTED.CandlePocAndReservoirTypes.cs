/*
 * Data holders for candle POC levels, plus a bounded sampler that gives ranks and medians.
 * V271Reservoir keeps a fixed-size random sample and answers rank and median queries from it.
 * V271CandlePocAccumulator gathers one candle window's OHLC, volume, delta and per-price maps.
 * V271CandlePocLevel has Source*, ObservedBars and ExpectedBars fields that mirror such a window,
 * next to its touch, arming and activity state. V271EdgeIdentity and V272EventStep are plain
 * records, and the reservoir is the only type here with behaviour.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // Online reservoir of past values (ONLINE_RESERVOIR_256|PAST_ONLY): keeps a uniform sample of at most
        // 256 of the values added (Vitter's algorithm R, deterministic LCG). Rank is the percentile of a value
        // among the sample (-1 while fewer than 20 values are held: WARMUP); Median is the sample median.
        private sealed class V271Reservoir
        {
            private const int Capacity = 256;
            private const int MinRankSamples = 20;
            /// <summary>
            /// Counts every value ever passed to Add, including values that were not kept. It sets
            /// the odds of replacement.
            /// </summary>
            private long seen;
            /// <summary>
            /// Fixed seed, so the same input sequence always yields the same sample.
            /// </summary>
            private uint rng = 2463534242u;
            public readonly List<double> Values = new List<double>();

            public void Add(double value)
            {
                seen++;
                // The first 256 values fill the sample directly. No random step is taken until the
                // sample is full.
                if (Values.Count < Capacity) { Values.Add(value); return; }
                // One 32-bit LCG step; unchecked makes the wrap modulo 2^32 explicit.
                rng = unchecked(1664525u * rng + 1013904223u);
                // Scales rng / 2^32 onto [0, seen), so j < 256 with probability 256 / seen.
                // Example: on the 512th value, about half of the draws land inside the sample and
                // overwrite slot j.
                long j = (long)(((ulong)rng * (ulong)seen) >> 32);
                if (j < Capacity) Values[(int)j] = value;
            }

            public double Rank(double value)
            {
                // Below 20 samples the rank is -1, so callers can tell warm-up apart from a real
                // 0th percentile.
                if (Values.Count < MinRankSamples) return -1.0;
                int below = 0;
                // Ties count as below, so a value equal to or above every sample ranks 100.
                // Example: 40 samples with 10 of them <= value give 25.0.
                for (int i = 0; i < Values.Count; i++) if (Values[i] <= value) below++;
                return 100.0 * below / Values.Count;
            }

            public double Median()
            {
                // An empty sample yields 0.0, not NaN.
                if (Values.Count == 0) return 0.0;
                // Sorts a copy, so Values itself keeps its slot order.
                List<double> s = new List<double>(Values);
                s.Sort();
                int n = s.Count;
                // An even count averages the two middle values: n = 4 gives 0.5 * (s[1] + s[2]).
                return (n % 2 == 1) ? s[n / 2] : 0.5 * (s[n / 2 - 1] + s[n / 2]);
            }
        }

        private sealed class V271CandlePocAccumulator
        {
            public string Tf;
            public string AnchorType;
            public DateTime Key;
            public DateTime Start;
            public DateTime End;
            public int ExpectedBars;
            public DateTime ObservedStart;
            public DateTime ObservedEnd;
            public int Bars;
            public double Open;
            /// <summary>
            /// High and Low start at opposite extremes and stay at MinValue and MaxValue until a
            /// price is folded in.
            /// </summary>
            public double High = double.MinValue;
            public double Low = double.MaxValue;
            public double Close;
            public double TotalVolume;
            public double Delta;
            public readonly Dictionary<int, double> TotalByPrice = new Dictionary<int, double>();
            public readonly Dictionary<int, double> DeltaByPrice = new Dictionary<int, double>();
            public readonly Dictionary<int, double> OneSideByPrice = new Dictionary<int, double>();
            public readonly Dictionary<int, double> BigTradeByPrice = new Dictionary<int, double>();
        }

        private sealed class V271CandlePocLevel
        {
            public string Id;
            public string Tf;
            public string AnchorType;
            public DateTime SourceStart;
            public DateTime SourceEnd;
            public DateTime CreatedTime;
            /// <summary>
            /// -1 and DateTime.MinValue mark bars and times that have not happened yet. Price and
            /// the two concentration prices stay NaN until they are set.
            /// </summary>
            public int CreatedBar = -1;
            public double Price = double.NaN;
            public double PocVolume;
            public double DeltaPocPrice = double.NaN;
            public double DeltaPocValue;
            public double BigTradeConcentrationPrice = double.NaN;
            public double BigTradeConcentrationValue;
            public double Position;
            public double SourceVolume;
            public double SourceDelta;
            public double SourceOpen;
            public double SourceHigh;
            public double SourceLow;
            public double SourceClose;
            public int ObservedBars;
            public int ExpectedBars;
            public double CoveragePct;
            /// <summary>
            /// A new level starts as Q0_INCOMPLETE, active, NAKED and not armed.
            /// </summary>
            public string Quality = "Q0_INCOMPLETE";
            public bool Active = true;
            public string State = "NAKED";
            public bool Armed;
            public int ArmedBar = -1;
            public DateTime ArmedTime = DateTime.MinValue;
            public int Touches;
            public int ImmediateInteractions;
            public int LastTouchBar = -1;
            public int FirstTouchBar = -1;
            public DateTime FirstTouchTime = DateTime.MinValue;
            public int ApproachSide;
            public int ConsecutiveThrough;
            public int InactiveBar = -1;
            public DateTime InactiveTime = DateTime.MinValue;
        }

        private sealed class V271EdgeIdentity
        {
            /// <summary>
            /// Every field starts at a NONE-style marker rather than null.
            /// </summary>
            public string Tag = "NO_EDGE";
            public string Tf = "TF_NONE";
            public string Level = "LVL_NONE";
            public string State = "STATE_NONE";
            public string Band = "NONE";
        }

        private sealed class V272EventStep
        {
            public int Bar;
            public DateTime Time;
            public string Code;
            public int Side;
            public double Score;
            public bool Proxy;
        }
    }
}
