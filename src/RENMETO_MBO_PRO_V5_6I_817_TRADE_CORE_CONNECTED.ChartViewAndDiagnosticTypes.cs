/*
 * Small records for the chart view, the order-book lifecycle and diagnostics, plus one delegate
 * type. V400PaceWinFn has the same out-parameter shape as V410PaceWindow, which fills in pace
 * state, ten-second volume and ratio, quiet seconds and the time of the last print. V41RefEq is
 * the only member with logic: an identity comparer for collections of draw objects.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // ---- V400 / V41 chart view ----
        private delegate bool V400PaceWinFn(out int state, out double vol10, out double ratio10, out int quietS, out long chipTicks);

        private sealed class V400ErrKey
        {
            public long N;
            public long Suppressed;
            public long LastLogTicks;
        }

        // Observer health as last read from the observer status file.
        private sealed class V400ObsRec
        {
            /// <summary>
            /// False when the status file was absent or unreadable at the last refresh; the other
            /// fields then keep their defaults.
            /// </summary>
            public bool ObsFileSeen;
            public DateTime ObsMtimeUtc;
            /// <summary>
            /// Default stale limit in seconds. V400RefreshFiles replaces it only with a positive
            /// stale_after_s value.
            /// </summary>
            public double ObsStaleAfterS = 120.0;
            /// <summary>
            /// The first non-empty line of the status file that is not a setting, cut to 40
            /// characters. It stays null when the file has no such line.
            /// </summary>
            public string BmState;
        }

        // Session level of the chart view (held in v400Levels / v400RsLv).
        private sealed class V400SessLevel
        {
            public string Id;
            public double Price = double.NaN;
            public float Y;
        }

        // Per draw-object state of the D41 visibility pass.
        private sealed class V41Obj
        {
            public byte G;
            public bool IsText;
            public bool DeltaFix2;
            public bool OrderFlow;
            public string Base;
            public string Text;
            public bool Eval;
            public bool Shown;
            public bool Small;
            public bool Confirm;
            public int Gen;
            public DateTime At;
            public double Ap;
        }

        // Draw objects are keyed by identity, never by their own Equals.
        private sealed class V41RefEq : IEqualityComparer<object>
        {
            /// <summary>
            /// new hides the inherited static object.Equals(object, object); this instance method
            /// is the IEqualityComparer member.
            /// </summary>
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            /// <summary>
            /// The runtime identity hash agrees with ReferenceEquals even when a draw object
            /// overrides GetHashCode. Null hashes to 0.
            /// </summary>
            public int GetHashCode(object o) { return o == null ? 0 : RuntimeHelpers.GetHashCode(o); }
        }

        // ---- V412H MBO lifecycle H2 ----
        private struct V412H2LostRef
        {
            public string Id;
            public long Seq;
        }

        private struct V412H2LostItem
        {
            public long Seq;
            public long UntilTicks;
        }

        private sealed class V412H2PendItem
        {
            public string Id;
            public long DueTicks;
        }

        // ---- V428 diagnostics ----
        private sealed class V428Counts
        {
            public int Bar;
            public long UtcTicks;
            public int[] N;
            public int[] Bars;
        }

        private sealed class V428LogItem
        {
            public string Text;
            public bool Proc;
            public bool V400;
        }
    }
}
