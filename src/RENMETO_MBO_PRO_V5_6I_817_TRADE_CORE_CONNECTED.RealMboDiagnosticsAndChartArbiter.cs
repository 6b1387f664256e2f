/*
 * Records market-by-order book events that are reached through reflection on an existing Rithmic
 * connection's adapter, and decides which MBO interpretations may appear on the chart. Raw events
 * become CSV rows with rate-limited flushing, while heartbeat and diagnostic lines go to the
 * output window, gated by the echo setting and an admission check. Member reads on adapter objects
 * use a shared cache that compiles an IL getter per type and member name and falls back to plain
 * reflection. V283EvaluateMboSetup turns a feature snapshot into confirm, veto or neutral for one
 * side. The V356D methods filter the best impact result through a score, component and response
 * policy and an episode arbiter, which compares against the fields that V356DCommitMboChartEvent
 * sets.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.SuperDom;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX;
using SharpDX.Direct2D1;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;


namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V354 extreme-order-book statistical edge architecture

        // Classification-only weights.

        #endregion V354 extreme-order-book statistical edge architecture

        #region v323 Real-MBO Chart Diagnostics

        // v281/v285: Real MBO adapter bridge.
        //
        // Locates the Rithmic adapter of an existing connection through reflection
        // and records exchange/book events.


        [NinjaScriptProperty]
        [Display(Name="V281 MBO Echo Diagnostics", Order=1, GroupName="v281 Real MBO Adapter")]
        public bool V281MboEchoDiagnostics { get; set; }


        /// <summary>
        /// These settings carry no NinjaScriptProperty attribute here. The cooldown widens the
        /// episode arbiter's duplicate window, the candle and event minimums feed the adaptive
        /// chart floor, and the confirm and veto minimums together with the switch govern
        /// V283EvaluateMboSetup.
        /// </summary>
        public int V283MboCandleCooldownBars { get; set; }
        public double V283MboCandleMinScore { get; set; }
        public double V283MboEventMinScore { get; set; }
        public double V283MboSetupConfirmMinScore { get; set; }
        public double V283MboSetupVetoMinScore { get; set; }
        public bool V283UseMboSetupConfirmation { get; set; }

        

        // v296-v308 graph compiler settings (diagnostic arbitration only).


        // v356d elite chart-event arbiter. These settings make the chart show only
        // high-edge MBO interpretations and suppress same-episode duplicates.

        // v410 Queue Pace v2.

        // v313 chart architecture contracts.

        // v314 Universal Candidate Grammar / Unified Market Context.

        #region v342 Exchange Microstructure Enrichment

        // v342 reflective member-getter cache.

        #endregion v342 Exchange Microstructure Enrichment

        #region code with self explanation

        void V281MboWriteRaw(V281MboRawEvent e, string action, bool image) {
            // With no open writer nothing is written and the row counter stays unchanged, so the
            // flush cadence is not affected either.
            if (v281MboRawWriter == null || e == null) return;
            // The fields are in fixed column order. Receive and source times are left empty when
            // they equal DateTime.MinValue. Prices use the invariant culture, so the decimal
            // separator stays a dot and cannot collide with the comma delimiter. A NaN previous
            // price is written as the literal NaN, and the image flag is written as 1 or 0.
            List<string> f = new List<string> {
                e.TimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                e.ReceiveTimeUtc == DateTime.MinValue ? "" : e.ReceiveTimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
                e.SourceTimeUtc == DateTime.MinValue ? "" : e.SourceTimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
                e.OrderId,
                action,
                e.RawAction,
                e.CallbackType,
                e.Side,
                e.Price.ToString("0.########", CultureInfo.InvariantCulture),
                double.IsNaN(e.PreviousPrice) ? "NaN" : e.PreviousPrice.ToString("0.########", CultureInfo.InvariantCulture),
                e.Quantity.ToString(),
                e.Priority.ToString(),
                e.Sequence.ToString(),
                e.ContextTick.ToString(),
                e.Generation.ToString(),
                e.WatchReason,
                image ? "1" : "0"
            };
            // Every field goes through CsvSafe before the fields are joined with commas into one
            // line.
            v281MboRawWriter.WriteLine(string.Join(",", f.Select(CsvSafe)));
            // This counter is what V281MboFlushWriters tests against multiples of 500.
            v281MboRawRows++;
        }

        void V281MboFlushWriters(bool force) {
            DateTime now = DateTime.UtcNow;
            // The flush is skipped only when it is not forced, an earlier flush exists, less than
            // 3 seconds have passed, and the row count is not a multiple of 500. The first call
            // therefore always flushes. Example: 1 second after the last flush, 1000 rows flush
            // because 1000 % 500 == 0, while 1001 rows are skipped.
            if (!force && v281MboLastFlushUtc != DateTime.MinValue && (now - v281MboLastFlushUtc).TotalSeconds < 3.0 && (v281MboRawRows % 500L) != 0L) return;
            v281MboLastFlushUtc = now;
            // Each flush swallows its own exception, so a failing summary writer does not stop the
            // raw writer from flushing.
            try { if (v281MboSummaryWriter != null) v281MboSummaryWriter.Flush(); } catch { }
            try { if (v281MboRawWriter != null) v281MboRawWriter.Flush(); } catch { }
        }

        void V281MboCloseWriters() {
            // The forced flush runs first so buffered rows reach the file before disposal.
            V281MboFlushWriters(true);
            try { if (v281MboSummaryWriter != null) v281MboSummaryWriter.Dispose(); } catch { }
            try { if (v281MboRawWriter != null) v281MboRawWriter.Dispose(); } catch { }
            // Nulling both writers makes later V281MboWriteRaw calls return without writing.
            v281MboSummaryWriter = null;
            v281MboRawWriter = null;
        }

        void V281MboHeartbeat() {
            DateTime now = DateTime.UtcNow;
            // Runs at most once per 10 seconds. The timestamp is updated even when echo is off, so
            // turning echo on waits for the next window.
            if (v281MboLastHeartbeatUtc != DateTime.MinValue && (now - v281MboLastHeartbeatUtc).TotalSeconds < 10.0) return;
            v281MboLastHeartbeatUtc = now;
            if (!V281MboEchoDiagnostics) return;
            // An empty snapshot stands in until a first snapshot exists.
            V281MboSnapshot s = v281MboLatestSnapshot ?? new V281MboSnapshot();
            // The subscription count is read under the v281MboSync lock. The 64-bit counters are
            // read with Interlocked.Read, so the values are not torn while other threads update
            // them.
            int subCount; lock (v281MboSync) subCount = v281MboSubscriptions.Count;
            V281MboDiag("V285_MBO_HEARTBEAT|state=" + s.State + "|callbacks=" + Interlocked.Read(ref v281MboCallbacks) + "|ack=" + Interlocked.Read(ref v281MboAckCallbacks) + "|subscriptions=" + subCount + "|coverage=" + s.CoverageLevels + "|bidVol=" + s.BidVolume + "|askVol=" + s.AskVolume + "|parity=" + s.ParityScore.ToString("0.###") + "|dedup=" + Interlocked.Read(ref v281MboDeduplicated) + "|purges=" + Interlocked.Read(ref v281MboPurgeCount), false);
        }

        void V281MboDiag(string message, bool important) {
            // Non-important messages are dropped while echo is off. Important messages always go
            // on to the admission check.
            if (!V281MboEchoDiagnostics && !important) return;
            int v30AdmittedSequence;
            // V30DiagAdmit can still reject the message. The counter only counts admitted lines,
            // and the admitted sequence number is appended through V30DiagSuffix.
            if (!V30DiagAdmit(message, important, out v30AdmittedSequence)) return;
            Interlocked.Increment(ref v281MboDiagnosticLines);
            // Uses local time for the prefix. A failing Print is swallowed.
            try { Print(DateTime.Now.ToString("HH:mm:ss.fff") + " | " + message + V30DiagSuffix(v30AdmittedSequence)); } catch { }
        }

        /// <summary>
        /// Scans every connection and reads the Adapter member, or its auto-property backing field.
        /// The first adapter whose type name contains Rithmic, case-insensitively, wins. Returns
        /// null when no adapter matches or the scan throws.
        /// </summary>
        object V281MboFindRithmicAdapter() {
            try {
                foreach (Connection c in Connection.Connections) {
                    object a = V281MboGetMember(c, "Adapter", "<Adapter>k__BackingField");
                    if (a != null && V281MboTypeName(a).IndexOf("Rithmic", StringComparison.OrdinalIgnoreCase) >= 0) return a;
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// Uses the cached adapter-thread method when it is set. If that method is null or its
        /// invocation throws, the action is called directly on the current thread with its
        /// exceptions swallowed.
        /// </summary>
        void V281MboRunOnAdapterThread(Action action) {
            if (action == null) return;
            try {
                if (v281MboAdapterThreadMethod != null) { v281MboAdapterThreadMethod.Invoke(v281MboAdapter, new object[] { action }); return; }
            } catch { }
            try { action(); } catch { }
        }

        /// <summary>
        /// Matches the name case-insensitively with an exact parameter count, across public and
        /// non-public instance methods. GetMethods returns methods in no guaranteed order, so
        /// same-named overloads with equal arity can resolve either way.
        /// </summary>
        MethodInfo V281MboFindMethod(Type t, string name, int parameterCount) {
            if (t == null) return null;
            return t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) && x.GetParameters().Length == parameterCount);
        }

        /// <summary>
        /// Unlike V281MboFindMethod, this name match is case-sensitive and fixed at one parameter.
        /// An empty string stands for a null target or argument, a missing method, a null result or
        /// any exception.
        /// </summary>
        string V281MboInvokeStringMethod(object target, string name, object arg) {
            if (target == null || arg == null) return "";
            try {
                MethodInfo m = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 1);
                object r = m == null ? null : m.Invoke(target, new object[] { arg });
                return r == null ? "" : r.ToString();
            } catch { return ""; }
        }

        /// <summary>
        /// Emits a DynamicMethod that casts the object to the declaring type, loads the field or
        /// calls the getter, boxes value types and returns. Passing skipVisibility with rootType as
        /// owner lets it read private members. Returns null on failure so the caller keeps the
        /// MemberInfo.
        /// </summary>
        static Func<object, object> V53CompileMemberGetter(Type rootType, MemberInfo member) {
            try {
                Type declaring = member.DeclaringType ?? rootType;
                // Value-type declaring types are rejected because castclass on a boxed struct
                // would not give a usable reference for ldfld.
                if (declaring.IsValueType) return null;
                DynamicMethod method = new DynamicMethod("AKMBO_GET_" + member.Name, typeof(object), new Type[] { typeof(object) }, rootType, true);
                ILGenerator il = method.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Castclass, declaring);
                FieldInfo field = member as FieldInfo;
                if (field != null) {
                    il.Emit(OpCodes.Ldfld, field);
                    if (field.FieldType.IsValueType) il.Emit(OpCodes.Box, field.FieldType);
                } else {
                    PropertyInfo property = member as PropertyInfo;
                    MethodInfo getter = property == null ? null : property.GetGetMethod(true);
                    if (getter == null) return null;
                    // Virtual getters use callvirt so overrides on the runtime type are
                    // dispatched.
                    il.Emit(getter.IsVirtual ? OpCodes.Callvirt : OpCodes.Call, getter);
                    if (property.PropertyType.IsValueType) il.Emit(OpCodes.Box, property.PropertyType);
                }
                il.Emit(OpCodes.Ret);
                return (Func<object, object>)method.CreateDelegate(typeof(Func<object, object>));
            } catch { return null; }
        }

        /// <summary>
        /// Tries the names in order and returns the value of the first name that resolves and reads
        /// without throwing, even when that value is null. A read that throws moves the search on
        /// to the next name.
        /// </summary>
        static object V281MboStaticGetMember(object obj, params string[] names) {
            if (obj == null || names == null || names.Length == 0) return null;
            Type rootType = obj.GetType();
            // DeclaredOnly together with the BaseType walk below finds private members declared on
            // base classes.
            BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (string name in names) {
                if (string.IsNullOrEmpty(name)) continue;
                // The cache key is per root type and name, for example "<type full name>|Adapter",
                // so different concrete types cache separately.
                string cacheKey = rootType.FullName + "|" + name;
                // ConcurrentDictionary.GetOrAdd can run this factory more than once under
                // contention. Only one result is kept.
                object cached = v281MboMemberCache.GetOrAdd(cacheKey, delegate(string key) {
                    for (Type type = rootType; type != null; type = type.BaseType) {
                        MemberInfo candidate = null;
                        // Fields are tried before properties. A property must be readable and not
                        // indexed.
                        try { candidate = type.GetField(name, flags); } catch { }
                        if (candidate == null) {
                            try {
                                PropertyInfo p = type.GetProperty(name, flags);
                                if (p != null && p.CanRead && p.GetIndexParameters().Length == 0) candidate = p;
                            } catch { }
                        }
                        if (candidate != null) {
                            Func<object, object> typed = V53CompileMemberGetter(rootType, candidate);
                            // The cached entry is the compiled delegate, or the MemberInfo itself
                            // when compilation failed.
                            return typed ?? (object)candidate;
                        }
                    }
                    // Misses are cached as the sentinel, so repeated lookups of absent names skip
                    // reflection entirely.
                    return v281MboMissingMemberSentinel;
                });
                if (cached == v281MboMissingMemberSentinel) continue;
                try {
                    Func<object, object> typed = cached as Func<object, object>;
                    if (typed != null) return typed(obj);
                    FieldInfo field = cached as FieldInfo;
                    if (field != null) return field.GetValue(obj);
                    PropertyInfo property = cached as PropertyInfo;
                    if (property != null) return property.GetValue(obj, null);
                } catch { }
            }
            return null;
        }

        object V281MboGetMember(object obj, params string[] names) { return V281MboStaticGetMember(obj, names); }

        /// <summary>
        /// Returns false for null, for methods without IL such as abstract or extern ones, and when
        /// GetMethodBody throws.
        /// </summary>
        static bool V281MboHasBody(MethodInfo m) { try { return m != null && m.GetMethodBody() != null; } catch { return false; } }
        /// <summary>
        /// FullName can be null, for example for generic parameters, so Name is used as the
        /// fallback. A null object shows as NULL.
        /// </summary>
        string V281MboTypeName(object o) { return o == null ? "NULL" : (o.GetType().FullName ?? o.GetType().Name); }
        string V281MboToString(object o) { try { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); } catch { return ""; } }
        bool V281MboTryDouble(object o, out double v) {
            v = 0.0;
            try {
                v = Convert.ToDouble(o, CultureInfo.InvariantCulture);
                // On NaN or infinity this returns false, but v still holds that non-finite value.
                return !double.IsNaN(v) && !double.IsInfinity(v);
            } catch { return false; }
        }
        bool V281MboTryLong(object o, out long v) {
            v = 0L;
            try {
                v = Convert.ToInt64(o, CultureInfo.InvariantCulture);
                return true;
            } catch {
                double d;
                if (V281MboTryDouble(o, out d)) { v = (long)Math.Round(d); return true; }
                return false;
            }
        }
        string V281MboNormalizeSide(string raw) {
            string s = (raw ?? "").Trim();
            if (s.Length == 0) return "";
            // BID is tested before ASK, so any text containing both bid and ask, such as "BidAsk",
            // becomes BID.
            if (string.Equals(s, "b", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "bid", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "buy", StringComparison.OrdinalIgnoreCase) || s.IndexOf("bid", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("buy", StringComparison.OrdinalIgnoreCase) >= 0) return "BID";
            // The single letters a and s map to ASK, and substrings also match, so "SELL_SIDE"
            // gives ASK. Unmatched text returns an empty string.
            if (string.Equals(s, "a", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "s", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "ask", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "sell", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "offer", StringComparison.OrdinalIgnoreCase) || s.IndexOf("ask", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("sell", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("offer", StringComparison.OrdinalIgnoreCase) >= 0) return "ASK";
            return "";
        }
        string V281MboNormalizeAction(string raw) {
            string a = (raw ?? string.Empty).Trim();
            // Removal words win over addition words. Example: "Cancel" gives REMOVE, "OrderAdded"
            // gives ADD, and "Modify", empty text or null gives UPDATE. An image event counts as
            // ADD.
            if (a.IndexOf("delete", StringComparison.OrdinalIgnoreCase) >= 0 || a.IndexOf("remove", StringComparison.OrdinalIgnoreCase) >= 0 || a.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0 || a.IndexOf("clear", StringComparison.OrdinalIgnoreCase) >= 0) return "REMOVE";
            if (a.IndexOf("new", StringComparison.OrdinalIgnoreCase) >= 0 || a.IndexOf("insert", StringComparison.OrdinalIgnoreCase) >= 0 || a.IndexOf("add", StringComparison.OrdinalIgnoreCase) >= 0 || a.IndexOf("image", StringComparison.OrdinalIgnoreCase) >= 0) return "ADD";
            return "UPDATE";
        }
        string V281MboRootError(Exception ex) {
            Exception e = ex;
            while (e != null && e.InnerException != null) e = e.InnerException;
            return e == null ? "UNKNOWN" : e.GetType().Name + ": " + e.Message;
        }


        #endregion code with self explanation

        // v283 fail-closed MBO setup confirmation. This does not create an entry by
        // itself. It converts full-book evidence into a confirm/veto/neutral state that
        // chart/backtest labels can consume; if real-MBO health is not satisfied,
        // every MBO term is neutral.
        void V283EvaluateMboSetup(V238ResearchFeatureSnapshot f,
                                  int side,
                                  out bool confirmed,
                                  out bool veto,
                                  out double score,
                                  out double opposingScore,
                                  out string reason)
        {
            // These neutral defaults are what every early return hands back.
            confirmed = false;
            veto = false;
            score = 0.0;
            opposingScore = 0.0;
            reason = "MBO_NA";
            if (!V283UseMboSetupConfirmation || f == null || side == 0
                || !f.MboAvailable || !f.MboHealthy || !f.MboDecisionEligible)
                return; // v296 fail-closed: no diagnostic scoring without eligible MBO

            // With impact qualification off, a weighted tag sum decides. Otherwise the code after
            // this block evaluates impact for each side.
            if (!V296UseImpactQualifiedMbo)
            {
            double aligned = 0.0;
            double opposing = 0.0;
            List<string> tags = new List<string>();

            // Example for side +1: an imbalance of 0.25 adds min(18, 8) = 8 and the tag Q. An
            // imbalance of -0.5 adds min(22, 18) = 18 to opposing. Values between -0.12 and 0.08
            // add nothing.
            double qside = side * f.MboQueueImbalance;
            if (qside > 0.08) { aligned += Math.Min(18.0, qside * 32.0); tags.Add("Q"); }
            else if (qside < -0.12) opposing += Math.Min(22.0, (-qside) * 36.0);

            // A zero side or a non-positive score is ignored. Aligned events add score × weight
            // and their tag. Opposite events add score × (weight + 0.05) with no tag. Example:
            // score 50 at weight 0.24 gives 12 aligned or 14.5 opposing.
            Action<int, double, double, string> add = delegate(int eventSide, double eventScore, double weight, string tag) {
                if (eventSide == 0 || eventScore <= 0.0) return;
                if (eventSide == side) { aligned += eventScore * weight; tags.Add(tag); }
                else opposing += eventScore * (weight + 0.05);
            };

            add(f.MboPullStackSide, f.MboPullStackScore, 0.24, "PS");
            add(f.MboRefillSide, f.MboRefillScore, V354AggressionWeight, "RF");
            add(f.MboPassiveAbsorptionSide, f.MboPassiveAbsorptionScore, 0.32, "PA");
            add(f.MboVacuumSide, f.MboVacuumScore, V354ImpactWeight, "VC");
            add(f.MboWallBiasSide, f.MboWallBiasScore, V354DefenseWeight, "WL");
            add(f.MboEdgeWallSide, f.MboEdgeWallScore, 0.28, "EW");
            // The spoof side is negated, so spoofing on one side counts for the other side.
            add(-f.MboSpoofSide, f.MboSpoofScore, 0.13, "SF");
            add(f.MboAggressiveOrderSide, f.MboAggressiveOrderScore, 0.16, "AG");
            add(f.MboIcebergSide, f.MboIcebergScore, 0.34, "IB");
            add(f.MboAggressiveIcebergSide, f.MboAggressiveIcebergScore, 0.31, "AIB");
            add(f.MboTrappedIcebergSide, f.MboTrappedIcebergScore, V354AggressionWeight, "TI");
            // Episode drivers contribute only when this switch is on.
            if (V308UseEpisodeDriversInMboImpact)
            {
                add(f.MboIceLifecycleSide, f.MboIceLifecycleScore, 0.28, V308IceDriverTag(f.MboIceLifecycleCode));
                add(f.MboStopIntoIceSide, f.MboStopIntoIceScore, 0.36, "STI");
                add(f.MboStopHoldSide, f.MboStopHoldScore, 0.29, "SH");
                add(f.MboBrokenIceSide, f.MboBrokenIceScore, V354AggressionWeight, "BI");
                add(f.MboStopChainSide, f.MboStopChainScore, V354StructureWeight, "SC");
            }
            add(f.MboFrontRunSide, f.MboFrontRunScore, 0.29, "FR");
            add(f.MboQueueDepletionSide, f.MboQueueDepletionScore, 0.23, "QD");
            add(f.MboQueueSweepSide, f.MboQueueSweepScore, V410PaceQuietSecFrac, "QS");
            add(f.MboHftSide, f.MboHftScore, V354StructureWeight, "HT");
            add(f.MboBigTradeSide, f.MboBigTradeScore, V354ImpactWeight, "BT");
            add(f.MboFlipSide, f.MboFlipScore, V354StructureWeight, "FL");

            // Data-quality bonus is intentionally capped. A perfect coverage count
            // can support, never create, a setup.
            aligned += Math.Min(8.0, f.MboCoverageLevels * 0.8) + Math.Min(6.0, Math.Max(0.0, f.MboParityScore) * 6.0);

            // Opposing evidence is scaled by V354AggressionWeight before subtraction, while
            // opposingScore keeps it unscaled. Both are clamped to 0–100. A veto blocks
            // confirmation regardless of score.
            score = Math.Max(0.0, Math.Min(100.0, aligned - opposing * V354AggressionWeight));
            opposingScore = Math.Max(0.0, Math.Min(100.0, opposing));
            veto = opposingScore >= V283MboSetupVetoMinScore;
            confirmed = !veto && score >= V283MboSetupConfirmMinScore;
            // Tags are deduplicated and joined, for example "Q+PS+IB". With no aligned tag, the
            // reason is MBO_OPPOSING if vetoed and MBO_NO_ALIGNMENT otherwise.
            reason = tags.Count == 0 ? (veto ? "MBO_OPPOSING" : "MBO_NO_ALIGNMENT") : string.Join("+", tags.Distinct().ToArray());
            return;
            }

            // The impact path needs the bar snapshot. Both sides are evaluated with the same edge
            // flag.
            BarOfSnapshot snap = V301GetSnapshot(f.BarIndex);
            if (snap == null) { reason = "MBO_IMPACT_NO_SNAPSHOT"; return; }
            bool edge = V296NearImportantEdge();
            V296MboImpactResult same = V296EvaluateMboImpactSide(snap, f, side, edge);
            V296MboImpactResult opp = V296EvaluateMboImpactSide(snap, f, -side, edge);
            score = same.Score; opposingScore = opp.Score;
            double floor = V304EffectiveMboScoreFloor();
            // Both thresholds are raised to the effective floor, and a veto also requires the
            // opposite side to qualify.
            veto = opp.Qualified && opp.Score >= Math.Max(V283MboSetupVetoMinScore, floor);
            confirmed = same.Qualified && !veto && same.Score >= Math.Max(V283MboSetupConfirmMinScore, floor);
            // Ties go to the requested side. The dominant result is written back onto f, so f
            // afterwards can describe the opposite side.
            V296MboImpactResult dominant = same.Score >= opp.Score ? same : opp;
            f.MboImpactQualified = dominant.Qualified;
            f.MboImpactSide = dominant.Side;
            f.MboImpactScore = dominant.Score;
            f.MboImpactOpposingScore = dominant.OpposingScore;
            f.MboImpactComponents = dominant.Components;
            f.MboImpactResponseTicks = dominant.ResponseTicks;
            f.MboImpactCode = dominant.Code;
            f.MboImpactReason = dominant.Reason;
            reason = veto ? ("MBO_IMPACT_VETO|" + opp.Reason) : (confirmed ? ("MBO_IMPACT_CONFIRM|" + same.Reason) : ("MBO_IMPACT_NEUTRAL|" + same.Reason));
        }



        bool V356DIsEliteLifecycleDriver(string driver)
        {
            // Null maps to MBO and the comparison is case-insensitive, so a null or unknown driver
            // is not elite.
            string d = (driver ?? "MBO").ToUpperInvariant();
            return d == "IB" || d == "TI" || d == "AIB" || d == "STI" || d == "SH" || d == "BI" || d == "ID" || d == "IT";
        }

        double V356DAdaptiveMboChartFloor(V296MboImpactResult best)
        {
            // A floor of 101 cannot be met by a score of 100, which blocks null or unrecognised
            // drivers.
            if (best == null) return 101.0;
            string d = (best.PrimaryDriver ?? "MBO").ToUpperInvariant();
            // Example with a base floor of 70: elite 78, PA 80, QD 82, QS 88, tier 2 84. With 85:
            // elite 81, PA 85, QD 85, QS 91, tier 2 87. QS is checked before the tier test.
            double baseFloor = Math.Max(V283MboCandleMinScore, Math.Max(V283MboEventMinScore, Math.Max(V304EffectiveMboScoreFloor(), V56EffectiveCustomerEventScore("MBO"))));
            if (V356DIsEliteLifecycleDriver(d)) return Math.Max(78.0, baseFloor - 4.0);
            if (d == "PA") return Math.Max(80.0, baseFloor);
            if (d == "QD") return Math.Max(82.0, baseFloor);
            if (d == "QS") return Math.Max(88.0, baseFloor + 6.0);
            if (V305MboDriverTier(d) == 2) return Math.Max(84.0, baseFloor + 2.0);
            return 101.0;
        }

        bool V356DPassEliteMboChartPolicy(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V296MboImpactResult best, out string reason)
        {
            reason = "PASS";
            // Checks run in order, and the first failure names its reason.
            if (snap == null || f == null || best == null || !best.Qualified) { reason = "NOT_QUALIFIED"; return false; }
            string driver = (best.PrimaryDriver ?? "MBO").ToUpperInvariant();
            int tier = V305MboDriverTier(driver);
            if (tier > 2) { reason = "SUPPORT_ONLY_DRIVER_" + driver; return false; }
            double floor = V356DAdaptiveMboChartFloor(best);
            if (best.Score < floor) { reason = "BELOW_ADAPTIVE_FLOOR_" + floor.ToString("0", CultureInfo.InvariantCulture); return false; }
            bool elite = V356DIsEliteLifecycleDriver(driver);
            // Elite drivers at 90 or above need one component, others need two, and QS needs
            // three.
            int requiredComponents = (elite && best.Score >= 90.0) ? 1 : 2;
            if (driver == "QS") requiredComponents = 3;
            if (best.Components < requiredComponents) { reason = "COMPONENTS_" + best.Components.ToString() + "_LT_" + requiredComponents.ToString(); return false; }
            double minResponseTicks = driver == "QS" ? 4.0 : 3.0;
            if (best.ResponseTicks < minResponseTicks) { reason = "RESPONSE_TOO_SMALL"; return false; }
            double maxOpp = driver == "QS" ? 25.0 : 38.0;
            // Example: a score of 90 with opposing 37 passes (37 < 38 and 37 < 45). A score of 80
            // with opposing 40 fails both limits.
            if (best.OpposingScore > maxOpp || best.OpposingScore >= best.Score * 0.50) { reason = "OPPOSING_TOO_STRONG"; return false; }
            // A null unifiedContext counts as not a first touch.
            bool firstTouch = unifiedContext != null && unifiedContext.V88FirstTouch;
            if (best.Code == "MBO_C" && best.ResponseTicks > V356DMboContinuationMaxResponseTicks && !firstTouch && driver != "BI" && driver != "SH")
            { reason = "LATE_CONTINUATION_ALREADY_MOVED"; return false; }
            return true;
        }

        bool V356DPassMboEpisodeArbiter(BarOfSnapshot snap, V296MboImpactResult best, out string reason)
        {
            reason = "PASS";
            // This path returns false while reason still reads PASS.
            if (snap == null || best == null || base.TickSize <= 0.0) return false;
            // A last-bar value at or below int.MinValue / 8 means nothing is committed yet, so the
            // event passes.
            if (v356dLastEliteMboBar <= int.MinValue / 8) return true;
            int barsSince = snap.BarIndex - v356dLastEliteMboBar;
            // A bar earlier than the last commit is rejected without a reason code.
            if (barsSince < 0) return false;
            if (barsSince == 0) { reason = "ONE_PER_BAR"; return false; }
            int tier = V305MboDriverTier(best.PrimaryDriver);
            // With no stored price (NaN), the distance is maximal and price never marks the same
            // episode.
            double sameEpisodeTicks = double.IsNaN(v356dLastEliteMboPrice) ? double.MaxValue : Math.Abs(snap.Close - v356dLastEliteMboPrice) / base.TickSize;
            // Lower tier numbers are stronger drivers.
            bool strongerDriver = tier < v356dLastEliteMboDriverTier;
            bool scoreImproved = best.Score >= v356dLastEliteMboScore + 8.0;
            bool responseEvolved = best.ResponseTicks >= v356dLastEliteMboResponseTicks + 3.0;
            bool responseTransition = best.Code == "MBO_R" && v356dLastEliteMboCode != "MBO_R";
            // The window is at least 6 bars. Cooldowns of 4 and 10 give 10.
            int duplicateWindow = Math.Max(6, Math.Max(V283MboCandleCooldownBars, V296CompositeCooldownBars));
            // A rejection needs every escape condition to be false. Example: last score 82, same
            // side four bars later, near in price, same tier, code and response: 88 is a
            // duplicate, but 90 passes.
            if (best.Side == v356dLastEliteMboSide && barsSince <= duplicateWindow && sameEpisodeTicks <= V356DMboSameSideEpisodeTicks && !strongerDriver && !scoreImproved && !responseEvolved && !responseTransition)
            { reason = "SAME_SIDE_EPISODE_DUPLICATE"; return false; }
            // An opposite side within two bars passes only as an MBO_R tier-1 reversal scoring at
            // least 88.
            if (best.Side != v356dLastEliteMboSide && barsSince <= 2)
            {
                bool confirmedReversal = best.Code == "MBO_R" && tier == 1 && best.Score >= 88.0;
                if (!confirmedReversal) { reason = "FAST_OPPOSITE_NOISE"; return false; }
            }
            return true;
        }

        void V356DCommitMboChartEvent(BarOfSnapshot snap, V296MboImpactResult best)
        {
            // These fields are exactly what V356DPassMboEpisodeArbiter compares against. The tier
            // comes from the raw driver, and null driver and code are stored as MBO and MBO_NONE.
            v356dLastEliteMboBar = snap.BarIndex;
            v356dLastEliteMboSide = best.Side;
            v356dLastEliteMboPrice = snap.Close;
            v356dLastEliteMboScore = best.Score;
            v356dLastEliteMboResponseTicks = best.ResponseTicks;
            v356dLastEliteMboDriverTier = V305MboDriverTier(best.PrimaryDriver);
            v356dLastEliteMboDriver = best.PrimaryDriver ?? "MBO";
            v356dLastEliteMboCode = best.Code ?? "MBO_NONE";
            v356dEliteMboMarkersShown++;
        }

        #endregion v323 Real-MBO Chart Diagnostics
    }
}
