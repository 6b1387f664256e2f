/*
 * Declares the nested data holders of the context JSON builder and the chart marks. These cover
 * BT2 and sweep marks with their render snapshot, optional payload ranges for the size cap, the
 * per-payload build context, and small records for the D20 CVD windows, D21 nearest-level
 * ordering, BT2 order grouping and live pace. Most of them are plain field bags. V410Opt, V410Ctx
 * and the D21 comparer carry logic. V410Ctx.OptRange feeds V410Opt.Add, and DropFrom prunes those
 * ranges when text is cut.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Text;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // v4.1 chart marks: BT2 (single aggressive order) and SWP2 (sweep v2).
        private sealed class V410Mark
        {
            public string Kind;
            public long Minute;
            /// <summary>
            /// -1 means no bar has been assigned to the mark yet.
            /// </summary>
            public int Bar = -1;
            public int Side;
            public double P0;
            public double P1;
            public double Vol;
            public bool Live;
            public long TMs;
            public double A1;
            public double A2;
        }

        // Immutable view of the marks handed to the render thread.
        private sealed class V410MarksSnapshot
        {
            public V410Mark[] Bt2;
            public V410Mark[] Swp2;
        }

        // Optional ranges of a payload that the cap may replace (V410ApplyCap).
        private sealed class V410Opt
        {
            /// <summary>
            /// N is the number of live ranges. The lists can hold more entries than N, because
            /// entries past N are kept and reused rather than removed.
            /// </summary>
            public int N;
            public readonly List<int> Start = new List<int>();
            public readonly List<int> End = new List<int>();
            public readonly List<double> Pri = new List<double>();
            public readonly List<string> Name = new List<string>();
            public readonly List<string> Repl = new List<string>();

            /// <summary>
            /// A slot at index N is overwritten in place when one exists, and only appended
            /// otherwise. This lets cleared range lists be refilled without growing the lists. A
            /// null replacement is stored as an empty string.
            /// </summary>
            public void Add(double pri, string name, int start, int end, string repl)
            {
                if (N < Start.Count)
                {
                    Start[N] = start; End[N] = end; Pri[N] = pri; Name[N] = name; Repl[N] = repl ?? "";
                }
                else
                {
                    Start.Add(start); End.Add(end); Pri.Add(pri); Name.Add(name); Repl.Add(repl ?? "");
                }
                N++;
            }

            // Forgets every range that reaches into text at or after pos (that text was cut).
            public void DropFrom(int pos)
            {
                // Compacts the surviving ranges toward the front while keeping their order. A
                // range survives only if it ends at or before pos. For example, with pos 100,
                // [40,100) survives, while [90,120) and [100,110) are dropped.
                int w = 0;
                for (int r = 0; r < N; r++)
                {
                    if (End[r] > pos || Start[r] >= pos) continue;
                    Start[w] = Start[r]; End[w] = End[r]; Pri[w] = Pri[r]; Name[w] = Name[r]; Repl[w] = Repl[r];
                    w++;
                }
                N = w;
            }
        }

        // Per-payload build context of the v4.1 context JSON.
        private sealed class V410Ctx
        {
            public StringBuilder Sb;
            public AKTradeCoreContextSnapshot X;
            public BarOfSnapshot Snap;
            public UnifiedMarketContext C;
            public V238ResearchFeatureSnapshot F;
            public long Minute;
            public bool Live;
            public double Tick;
            public bool OnBarThread;
            public V410Opt O;

            /// <summary>
            /// Empty or inverted spans are ignored. V410Opt is created on the first real range, so
            /// a payload without optional parts never allocates one.
            /// </summary>
            public void OptRange(int pri, string name, int start, int end, string repl)
            {
                if (end <= start) return;
                if (O == null) O = new V410Opt();
                O.Add(pri, name, start, end, repl);
            }
        }

        private sealed class V410Touch
        {
            public int N;
            public bool Open;
            public bool Armed;
        }

        // D20 time-boxed CVD window (UK Asia/London/NY, ET NY day).
        private sealed class V410D20Win
        {
            /// <summary>
            /// int.MinValue marks that no day has been assigned yet. Last stays NaN until a value
            /// is stored.
            /// </summary>
            public int Day = int.MinValue;
            public string Td;
            public double Anchor;
            public double Carry;
            public double Last = double.NaN;
            public bool Partial;
        }

        private sealed class V410D21Item
        {
            public double Dist;
            public int Ord;
            public object Ref;
        }

        // Nearest first; equal distances keep the list order (levels before VWAPs).
        private sealed class V410D21ItemCmp : IComparer<V410D21Item>
        {
            public int Compare(V410D21Item a, V410D21Item b)
            {
                // Null items sort after all real items.
                if (ReferenceEquals(a, b)) return 0;
                if (a == null) return 1;
                if (b == null) return -1;
                // double.CompareTo places NaN before every number, so a NaN distance sorts first.
                int c = a.Dist.CompareTo(b.Dist);
                // On equal distances, Ord decides, which fixes the tie order whatever the
                // stability of the sort that uses this comparer.
                return c != 0 ? c : a.Ord.CompareTo(b.Ord);
            }
        }

        private sealed class V410D21Cache
        {
            public int Bar;
            public long Minute;
            public string Text;
            public int NakedFrom;
            public int NakedTo;
        }

        // BT2: one aggressive order (burst group) of a minute.
        private sealed class V410Bt2Order
        {
            public long Minute;
            public int Side;
            public double P0;
            public double P1;
            public double Vol;
            public double Largest;
            public int Prints;
            public long FirstTicks;
            public long LastTicks;
            public bool Live;
        }

        private sealed class V410Bt2Min
        {
            /// <summary>
            /// The list starts with capacity 4. MaxVol and MaxSide sit beside the list of orders.
            /// </summary>
            public readonly List<V410Bt2Order> Orders = new List<V410Bt2Order>(4);
            public double MaxVol;
            public int MaxSide;
        }

        private sealed class V410MboFillEv { }
        private sealed class V410MboDn { }
        private sealed class V410MboOrdMark { }
        private sealed class V410DomMinute { }
        private sealed class V410RollInfo { }
        // Published state of the D23 live pace window (V410PaceLiveOnPrint -> V410PaceWindow).
        private sealed class V410PaceLiveSnap
        {
            public long LastPrintTicks;
            public double Vol10;
            public bool Burst;
        }
        private sealed class V410PaceMinRec { }
    }
}
