/*
 * Builds JSON fragments for a per-bar snapshot and keeps the diagnostics that feed them. One part
 * lists untouched naked levels and VWAPs nearest the close, the ones touched since the previous
 * call, and eviction and clear counters. It carries the previous call's items, last bar and
 * running totals between calls, so bars must arrive in non-decreasing order. Another part records
 * publish attempts per bar, samples market-data clock jitter per minute in four-minute rings, and
 * builds a configuration JSON with FNV hashes. The config is marked dirty in Configure and
 * Realtime and rebuilt in DataLoaded and whenever a refresh is due.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using SharpDX;
using SharpDX.DirectWrite;
using SharpDX.Direct2D1;
using TextFormat = SharpDX.DirectWrite.TextFormat;

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		// D21: naked levels and VWAPs, listed and hit since the previous bar.
		private void V410D21AppendItem(StringBuilder sb, object o, bool hit)
		{
			var IC = System.Globalization.CultureInfo.InvariantCulture;
			string kind, day;
			double pr;
			int tb;
			// The object must be a RenderLevel or a RenderVwap; any other type throws at the cast
			// in the else branch.
			var lv = o as RenderLevel;
			if (lv != null)
			{
				int k = (int)lv.Kind, lp = (int)lv.Level;
				// The name table is kind-major with three levels per kind: Kind 1 and Level 2 give
				// index 1*3+2 = 5, and any value outside 0..2 falls back to "LV".
				kind = (k >= 0 && k < 3 && lp >= 0 && lp < 3) ? V410D21LvNames[k * 3 + lp] : "LV";
				// The origin day is cached per object; once the cache reaches V410MboFillSize
				// entries it is emptied entirely rather than trimmed, which keeps it bounded.
				if (!v410D21DayCache.TryGetValue(lv, out day))
				{
					// A set SourceKey is formatted as yyyyMMdd in invariant culture; otherwise the
					// day comes from the level's start bar.
					day = lv.SourceKey != DateTime.MinValue
						? lv.SourceKey.ToString("yyyyMMdd", IC) : V410D21TradingDayOfBar(lv.StartBar);
					if (v410D21DayCache.Count >= V410MboFillSize) v410D21DayCache.Clear();
					v410D21DayCache[lv] = day;
				}
				pr = lv.Price; tb = lv.TouchBar;
			}
			else
			{
				var vw = (RenderVwap)o;
				int k = (int)vw.Kind;
				kind = (k >= 0 && k < 3) ? V410D21VwNames[k] : "VWAP";
				if (!v410D21DayCache.TryGetValue(vw, out day))
				{
					day = V410D21TradingDayOfBar(vw.StartBar);
					if (v410D21DayCache.Count >= V410MboFillSize) v410D21DayCache.Clear();
					v410D21DayCache[vw] = day;
				}
				pr = vw.Price; tb = vw.TouchBar;
			}
			// Writes one JSON object; origin_day becomes a JSON null when no day was found, and
			// touch_bar is added only for entries in the hit list.
			sb.Append("{\"kind\":\"").Append(kind).Append("\",\"price\":").Append(V410N(pr))
				.Append(",\"origin_day\":").Append(day == null ? "null" : "\"" + day + "\"");
			if (hit) sb.Append(",\"touch_bar\":").Append(tb.ToString(IC));
			sb.Append('}');
		}

		/// <summary>
		/// A touch counts only if it happened at or before the given bar: with touchBar 12,
		/// evaluating bar 10 returns false and bar 12 returns true.
		/// </summary>
		private static bool V410D21TouchedAsOf(bool isTouched, int touchBar, int bar)
		{ return isTouched && !(touchBar > bar); }

		/// <summary>
		/// Appends naked, naked_hit, naked_evicted_untouched and naked_meta to k.Sb; nf and nt are
		/// the builder offsets just inside the naked array brackets, left at -1 when the bar is
		/// refused.
		/// </summary>
		private bool V410D21AppendNaked(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.V410Ctx k, int bar,
			out int nf, out int nt)
		{
			nf = -1; nt = -1;
			var IC = System.Globalization.CultureInfo.InvariantCulture;
			var sb = k.Sb;
			// A bar earlier than the last processed one gets only an out_of_order marker and
			// changes no carried state, so the previous-list comparison below stays consistent.
			if (bar < v410D21LastBar)
			{
				sb.Append(",\"naked_meta\":{\"state\":\"out_of_order\"}");
				return false;
			}
			double c = k.X.Close;
			int levelsTotal = nakedLevels.Count, vwapsTotal = nakedVwaps.Count;
			int untouchedLv = 0, untouchedVw = 0, pending = 0;
			// v410D21Cur collects every non-null current level and VWAP, so items from the
			// previous call can be told apart as still present or removed.
			v410D21Cur.Clear(); v410D21Items.Clear();
			for (int i = 0; i < levelsTotal; i++)
			{
				var lv = nakedLevels[i];
				if (lv == null) continue;
				v410D21Cur.Add(lv);
				// Items whose EndBar is at or after this bar are still forming; they are counted
				// as pending but neither listed nor carried to the next call.
				if (lv.EndBar >= bar) { pending++; continue; }
				if (V410D21TouchedAsOf(lv.IsTouched, lv.TouchBar, bar)) continue;
				// Items whose price fails V410D21Px are skipped. When the close fails it, every
				// distance is 0.0.
				if (!V410D21Px(lv.Price)) continue;
				untouchedLv++;
				v410D21Items.Add(new RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.V410D21Item
					{ Dist = V410D21Px(c) ? Math.Abs(lv.Price - c) : 0.0, Ord = i, Ref = lv });
			}
			// VWAP ordinals are offset by 1000000 so they stay distinct from level ordinals while
			// there are fewer than a million levels.
			int ord0 = 1000000;
			for (int i = 0; i < vwapsTotal; i++)
			{
				var vw = nakedVwaps[i];
				if (vw == null) continue;
				v410D21Cur.Add(vw);
				if (vw.EndBar >= bar) { pending++; continue; }
				if (V410D21TouchedAsOf(vw.IsTouched, vw.TouchBar, bar)) continue;
				if (!V410D21Px(vw.Price)) continue;
				untouchedVw++;
				v410D21Items.Add(new RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.V410D21Item
					{ Dist = V410D21Px(c) ? Math.Abs(vw.Price - c) : 0.0, Ord = ord0 + i, Ref = vw });
			}
			v410D21Items.Sort(V410D21Cmp);
			// At most 20 items are written, while untouched_lv and untouched_vw count every
			// qualifying item.
			int listed = Math.Min(20, v410D21Items.Count);
			sb.Append(",\"naked\":[");
			nf = sb.Length;
			for (int i = 0; i < listed; i++)
			{
				if (i > 0) sb.Append(',');
				V410D21AppendItem(sb, v410D21Items[i].Ref, false);
			}
			nt = sb.Length;
			sb.Append(']');
			int hits = 0, evictedBar = 0, cleared = 0;
			// A maximum of zero or less means no cap. When a list is at its cap, an untouched item
			// that vanished is counted as evicted; otherwise it is counted as cleared.
			bool lvAtMax = MaxNakedLevels > 0 && levelsTotal >= MaxNakedLevels;
			bool vwAtMax = MaxNakedVWAPs > 0 && vwapsTotal >= MaxNakedVWAPs;
			sb.Append(",\"naked_hit\":[");
			// Hits are computed only once a previous call exists; on the first call naked_hit is
			// empty and meta reports first as true.
			if (v410D21HavePrev)
			{
				// The previous lists hold every untouched item from the last call, not just the 20
				// listed. Each one now touched is a hit; one no longer present is evicted or
				// cleared. Output stops at 40 hits, but the count keeps going.
				for (int q = 0; q < v410D21PrevLv.Count; q++)
				{
					var pl = v410D21PrevLv[q];
					if (V410D21TouchedAsOf(pl.IsTouched, pl.TouchBar, bar))
					{
						if (hits < 40) { if (hits > 0) sb.Append(','); V410D21AppendItem(sb, pl, true); }
						hits++;
					}
					else if (!v410D21Cur.Contains(pl))
					{ if (lvAtMax) evictedBar++; else cleared++; }
				}
				for (int q = 0; q < v410D21PrevVw.Count; q++)
				{
					var pv = v410D21PrevVw[q];
					if (V410D21TouchedAsOf(pv.IsTouched, pv.TouchBar, bar))
					{
						if (hits < 40) { if (hits > 0) sb.Append(','); V410D21AppendItem(sb, pv, true); }
						hits++;
					}
					else if (!v410D21Cur.Contains(pv))
					{ if (vwAtMax) evictedBar++; else cleared++; }
				}
				// This pass catches items that finished forming after the last call (EndBar at or
				// after v410D21LastBar but before this bar) and were touched after it. Their
				// EndBar rules them out of the previous list, which only held items whose EndBar
				// was below the last bar, so no item is reported twice.
				for (int q = 0; q < levelsTotal; q++)
				{
					var lv = nakedLevels[q];
					if (lv == null || lv.EndBar >= bar || lv.EndBar < v410D21LastBar) continue;
					if (!V410D21TouchedAsOf(lv.IsTouched, lv.TouchBar, bar)) continue;
					if (lv.TouchBar <= v410D21LastBar) continue;
					if (hits < 40) { if (hits > 0) sb.Append(','); V410D21AppendItem(sb, lv, true); }
					hits++;
				}
				for (int q = 0; q < vwapsTotal; q++)
				{
					var vw = nakedVwaps[q];
					if (vw == null || vw.EndBar >= bar || vw.EndBar < v410D21LastBar) continue;
					if (!V410D21TouchedAsOf(vw.IsTouched, vw.TouchBar, bar)) continue;
					if (vw.TouchBar <= v410D21LastBar) continue;
					if (hits < 40) { if (hits > 0) sb.Append(','); V410D21AppendItem(sb, vw, true); }
					hits++;
				}
			}
			sb.Append(']');
			// Evicted and cleared totals accumulate across calls. evicted_bar and hits cover this
			// call only, and the meta field cleared carries the cumulative total.
			long evicted2 = v410D21EvictedUntouched + evictedBar;
			long cleared2 = v410D21Cleared + cleared;
			sb.Append(",\"naked_evicted_untouched\":").Append(evicted2.ToString(IC))
				.Append(",\"naked_meta\":{\"state\":\"ok\",\"untouched_lv\":").Append(untouchedLv.ToString(IC))
				.Append(",\"untouched_vw\":").Append(untouchedVw.ToString(IC))
				.Append(",\"listed\":").Append(listed.ToString(IC))
				.Append(",\"cap\":").Append(20.ToString(IC))
				.Append(",\"lv_n\":").Append(levelsTotal.ToString(IC))
				.Append(",\"lv_max\":").Append(MaxNakedLevels.ToString(IC))
				.Append(",\"vw_n\":").Append(vwapsTotal.ToString(IC))
				.Append(",\"vw_max\":").Append(MaxNakedVWAPs.ToString(IC))
				.Append(",\"pending\":").Append(pending.ToString(IC))
				.Append(",\"hits\":").Append(hits.ToString(IC))
				.Append(",\"evicted_bar\":").Append(evictedBar.ToString(IC))
				.Append(",\"cleared\":").Append(cleared2.ToString(IC))
				.Append(",\"first\":").Append(v410D21HavePrev ? "false" : "true")
				.Append('}');
			v410D21EvictedUntouched = evicted2; v410D21Cleared = cleared2;
			// The previous lists are replaced with all of this call's untouched items, and the
			// last bar is recorded so the next call can diff against them.
			v410D21PrevLv.Clear(); v410D21PrevVw.Clear();
			for (int i = 0; i < v410D21Items.Count; i++)
			{
				var o = v410D21Items[i].Ref;
				var lv = o as RenderLevel;
				if (lv != null) v410D21PrevLv.Add(lv);
				else v410D21PrevVw.Add((RenderVwap)o);
			}
			v410D21HavePrev = true; v410D21LastBar = bar;
			v410D21Cur.Clear(); v410D21Items.Clear();
			return true;
		}

		// D22: publish notes + feed jitter + cfg/build + tz.
		private static int[] V410D22Fill(int n, int v)
		{ var a = new int[n]; for (int i = 0; i < n; i++) a[i] = v; return a; }

		/// <summary>
		/// Each known path gets its own bit; a path matching none of the first Length-1 entries
		/// maps to the last bit. With four entries, a match at index 1 gives 2 and an unmatched
		/// path gives 8.
		/// </summary>
		private static int V410D22PathBit(string p)
		{
			for (int i = 0; i < V410D22Paths.Length - 1; i++)
				if (string.Equals(p, V410D22Paths[i], StringComparison.Ordinal)) return 1 << i;
			return 1 << (V410D22Paths.Length - 1);
		}

		/// <summary>
		/// Records publish attempts for a bar in a 64-slot ring: an attempt count, a mask of path
		/// bits, the last path and the first-attempt time. A bar equal to v301LastEvaluatedBar is
		/// ignored, and any exception is swallowed.
		/// </summary>
		private void V410PubNote(BarOfSnapshot snap, string path)
		{
			try
			{
				if (snap == null || snap.BarIndex < 0) return;
				int bi = snap.BarIndex;
				if (bi == v301LastEvaluatedBar) return;
				string p = string.IsNullOrEmpty(path) ? "OTHER" : path;
				long nowT = DateTime.UtcNow.Ticks;
				t410D22Instance = v410D22Instance; t410D22Bar = bi; t410D22Path = p;
				// Volatile.Write makes the latest path visible to readers on other threads without
				// taking the lock.
				Volatile.Write(ref v410PubPath, p);
				lock (v410D22PubLock)
				{
					// Bars 6 and 70 share slot 6. When the slot holds a different bar, its
					// counters restart, so each slot reflects only the most recent bar mapped to
					// it.
					int slot = bi & 63;
					if (v410D22PubBar[slot] != bi)
					{
						v410D22PubBar[slot] = bi;
						v410D22PubAttempts[slot] = 0; v410D22PubMask[slot] = 0;
						v410D22PubFirstTicks[slot] = nowT;
					}
					v410D22PubAttempts[slot]++;
					v410D22PubMask[slot] |= V410D22PathBit(p);
					v410D22PubLast[slot] = p;
				}
			}
			catch { }
		}

		private void V410D22MdClock(MarketDataEventArgs e, DateTime utc, long minute)
		{
			if (e == null || minute <= 0L) return;
			var mdt = e.MarketDataType;
			if (mdt != MarketDataType.Last && mdt != MarketDataType.Bid && mdt != MarketDataType.Ask) return;
			long eT = utc.Ticks;
			// Jitter is local UTC now minus the event's UTC time, in milliseconds: a 250000-tick
			// difference gives 25.0.
			double jit = (DateTime.UtcNow.Ticks - eT) / 10000.0;
			lock (v410D22ClkLock)
			{
				// Four minute slots are chosen by minute & 3. An event whose minute is older than
				// the one already in its slot is dropped instead of resetting it.
				int s = (int)(minute & 3L);
				if (v410D22ClkMin[s] != minute)
				{
					if (minute < v410D22ClkMin[s]) return;
					v410D22ClkMin[s] = minute; v410D22ClkN[s] = 0;
					v410D22ClkMax[s] = double.NegativeInfinity; v410D22ClkGap[s] = 0d;
				}
				int n = v410D22ClkN[s];
				// Reservoir sampling: the first 128 samples fill the slot, then a xorshift draw j
				// in 0..n replaces sample j when j < 128. The event at n = 199 is kept with
				// probability 128/200.
				if (n < 128) v410D22ClkSamp[s * 128 + n] = jit;
				else
				{
					ulong x = v410D22ClkRng;
					x ^= x << 13; x ^= x >> 7; x ^= x << 17;
					v410D22ClkRng = x;
					ulong j = x % (ulong)(n + 1);
					if (j < 128UL) v410D22ClkSamp[s * 128 + (int)j] = jit;
				}
				// The count saturates at int.MaxValue instead of wrapping.
				if (n < int.MaxValue) v410D22ClkN[s] = n + 1;
				if (jit > v410D22ClkMax[s]) v410D22ClkMax[s] = jit;
				// The gap is the widest spacing between successive events of any of the three
				// types. The last-event time is shared by all slots and only moves forward, so
				// out-of-order events add no gap.
				long last = v410D22ClkLastEvt;
				if (last > 0L && eT > last)
				{ double gg = (eT - last) / 10000.0; if (gg > v410D22ClkGap[s]) v410D22ClkGap[s] = gg; }
				if (eT > last) v410D22ClkLastEvt = eT;
			}
		}

		/// <summary>
		/// Returns false with NaN outputs when the slot holds another minute or no events.
		/// Otherwise the reservoir is copied to scratch before sorting, leaving the stored samples
		/// in place.
		/// </summary>
		private bool V410D22FeedStats(long minute, out int n, out double p50, out double p95,
			out double max, out double gap)
		{
			n = 0; p50 = p95 = max = gap = double.NaN;
			lock (v410D22ClkLock)
			{
				int s = (int)(minute & 3L);
				if (v410D22ClkMin[s] != minute || v410D22ClkN[s] <= 0) return false;
				n = v410D22ClkN[s];
				int k = Math.Min(n, 128);
				System.Array.Copy(v410D22ClkSamp, s * 128, v410D22ClkScratch, 0, k);
				System.Array.Sort(v410D22ClkScratch, 0, k);
				// Nearest-rank percentiles: with 128 samples p50 takes index ceil(64)-1 = 63 and
				// p95 takes ceil(121.6)-1 = 121; with one sample both take index 0.
				p50 = v410D22ClkScratch[Math.Max(0, (int)Math.Ceiling(0.50 * k) - 1)];
				p95 = v410D22ClkScratch[Math.Max(0, (int)Math.Ceiling(0.95 * k) - 1)];
				max = v410D22ClkMax[s]; gap = v410D22ClkGap[s];
				return true;
			}
		}

		private void V410D22InitZones()
		{
			TimeZoneInfo nt = null, win = null, uk = null, et = null;
			string etid = null;
			// Each lookup is isolated so a zone that is missing or throws leaves only that entry
			// null; all results are then published together under the lock.
			try { nt = NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo; } catch { nt = null; }
			try { win = TimeZoneInfo.Local; } catch { win = null; }
			try { uk = TimeZoneInfo.FindSystemTimeZoneById("GMT Standard Time"); } catch { uk = null; }
			try { et = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); } catch { et = null; }
			try { TimeZoneInfo t = V356GEasternTimeZone(); etid = t == null ? null : t.Id; }
			catch { etid = null; }
			lock (v410D22Lock)
			{
				v410D22NtTz = nt; v410D22WinTz = win; v410D22UkTz = uk;
				v410D22EtTz = et; v410D22EtLegacyId = etid;
				v410D22ZonesDone = true;
			}
		}

		/// <summary>
		/// NaN and infinities become JSON null. Num uses round-trip formatting, and Ms rounds to a
		/// whole number first.
		/// </summary>
		private static string V410D22Num(double v)
		{ return (double.IsNaN(v) || double.IsInfinity(v)) ? "null" : v.ToString("R", CultureInfo.InvariantCulture); }
		private static string V410D22Ms(double v)
		{ return (double.IsNaN(v) || double.IsInfinity(v)) ? "null" : Math.Round(v).ToString("0", CultureInfo.InvariantCulture); }

		private static void V410D22Key(StringBuilder sb, string key)
		{
			// Adds a comma unless the previous character opens an object or array; the builder
			// must already be non-empty, because reading its last character fails otherwise.
			char c = sb[sb.Length - 1];
			if (c != '{' && c != '[') sb.Append(',');
			sb.Append('"').Append(key).Append("\":");
		}
		private static void V410D22KD(StringBuilder sb, string key, double v)
		{ V410D22Key(sb, key); sb.Append(V410D22Num(v)); }
		private static void V410D22KI(StringBuilder sb, string key, long v)
		{ V410D22Key(sb, key); sb.Append(v.ToString(CultureInfo.InvariantCulture)); }
		private static void V410D22KB(StringBuilder sb, string key, bool v)
		{ V410D22Key(sb, key); sb.Append(v ? "true" : "false"); }
		private static void V410D22KS(StringBuilder sb, string key, string v)
		{ V410D22Key(sb, key); if (v == null) sb.Append("null"); else sb.Append('"').Append(V410EscCore(v)).Append('"'); }

		/// <summary>
		/// 32-bit FNV-1a over UTF-16 code units, written as eight lowercase hex digits; null hashes
		/// the same as an empty string.
		/// </summary>
		private static string V410D22Hash(string s)
		{
			uint h = unchecked((uint)2166136261);
			if (s != null) for (int i = 0; i < s.Length; i++)
				unchecked { h ^= s[i]; h *= 16777619; }
			return h.ToString("x8", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The lane2 object is built and hashed first, then embedded under "lane2" in the full
		/// config, so any lane2 change also changes cfgHash.
		/// </summary>
		private string V410D22BuildCfg(out string cfgHash, out string lane2Hash)
		{
			var l2 = new StringBuilder(1400);
			l2.Append('{');
			V410D22KB(l2, "V283ShowMboEventsOnChart", V283ShowMboEventsOnChart);
			V410D22KI(l2, "V283MboCandleDisplayMode", V283MboCandleDisplayMode);
			V410D22KB(l2, "V296UseImpactQualifiedMbo", V296UseImpactQualifiedMbo);
			V410D22KB(l2, "EnableLiveRenderWindow", EnableLiveRenderWindow);
			V410D22KI(l2, "RenderEventsLastDays", RenderEventsLastDays);
			V410D22KB(l2, "ShowV238NewEventsOnChart", ShowV238NewEventsOnChart);
			V410D22KI(l2, "CustomerEventNearEdgeTicks", CustomerEventNearEdgeTicks);
			V410D22KI(l2, "CustomerProfileNodesPerPeriod", CustomerProfileNodesPerPeriod);
			V410D22KI(l2, "MaxNodesPerProfile", MaxNodesPerProfile);
			V410D22KI(l2, "CustomerSignalSensitivity", CustomerSignalSensitivity);
			V410D22KI(l2, "CustomerEventValidationMode", CustomerEventValidationMode);
			V410D22KB(l2, "V284UseTested180DEventFilters", V284UseTested180DEventFilters);
			V410D22KB(l2, "V284ShowRawResearchEvents", V284ShowRawResearchEvents);
			V410D22KI(l2, "V284TestedEventNearEdgeTicks", V284TestedEventNearEdgeTicks);
			V410D22KB(l2, "V239ShowProxyEventsOnChart", V239ShowProxyEventsOnChart);
			V410D22KB(l2, "V239AllowProxyEventsInResearch", V239AllowProxyEventsInResearch);
			V410D22KB(l2, "V239AllowHistoricalTapeTiming", V239AllowHistoricalTapeTiming);
			V410D22KB(l2, "EnableResearchMode", EnableResearchMode);
			V410D22KB(l2, "EnableBacktestVisualMode", EnableBacktestVisualMode);
			V410D22KD(l2, "V283MboEventMinScore", V283MboEventMinScore);
			V410D22KD(l2, "V283MboCandleMinScore", V283MboCandleMinScore);
			V410D22KD(l2, "V296MinimumImpactScore", V296MinimumImpactScore);
			V410D22KD(l2, "V304MinimumLiveMboScoreFloor", V304MinimumLiveMboScoreFloor);
			V410D22KB(l2, "CustomerUseManualEventScoreOverrides", CustomerUseManualEventScoreOverrides);
			V410D22KI(l2, "MBO_customer_score", V56EffectiveCustomerEventScore("MBO"));
			V410D22KS(l2, "thr_cols", "detect,research,chart,customer_score,research_on");
			V410D22Key(l2, "thr");
			l2.Append('{');
			// Each event code maps to an array in thr_cols order: three thresholds, the effective
			// customer score, and 1 or 0 for research enabled.
			for (int i = 0; i < V410D22Codes.Length; i++)
			{
				string code = V410D22Codes[i];
				V410D22Key(l2, code);
				l2.Append('[').Append(V410D22Num(V239EventThreshold(code, 0))).Append(',')
					.Append(V410D22Num(V239EventThreshold(code, 1))).Append(',')
					.Append(V410D22Num(V239EventThreshold(code, 2))).Append(',')
					.Append(V56EffectiveCustomerEventScore(code).ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(V239ResearchEnabledForEvent(code) ? '1' : '0').Append(']');
			}
			// Closes the thr object and then the lane2 object.
			l2.Append("}}");
			string lane2 = l2.ToString();
			lane2Hash = V410D22Hash(lane2);
			var cfg = new StringBuilder(2400);
			cfg.Append('{');
			V410D22KD(cfg, "VWAPSigma1", VWAPSigma1);
			V410D22KD(cfg, "VWAPSigma2", VWAPSigma2);
			V410D22KI(cfg, "EdgeTouchToleranceTicks", EdgeTouchToleranceTicks);
			V410D22KI(cfg, "EdgeRejectTicks", EdgeRejectTicks);
			V410D22KI(cfg, "EdgeAcceptanceTicks", EdgeAcceptanceTicks);
			V410D22KI(cfg, "EdgeAcceptanceBars", EdgeAcceptanceBars);
			V410D22KI(cfg, "EdgeBrokenTicks", EdgeBrokenTicks);
			V410D22KD(cfg, "ValueAreaPercent", ValueAreaPercent);
			V410D22KI(cfg, "PriceMode", PriceMode);
			V410D22KI(cfg, "BigTradeMinVolume", BigTradeMinVolume);
			V410D22KI(cfg, "CustomerBigTradeMaxBlocksPerBar", CustomerBigTradeMaxBlocksPerBar);
			V410D22KI(cfg, "CustomerBigTradeMinimumLots", CustomerBigTradeMinimumLots);
			V410D22KI(cfg, "CustomerDeltaMinimumAbs", CustomerDeltaMinimumAbs);
			V410D22KI(cfg, "TapeMergeWindowMs", TapeMergeWindowMs);
			V410D22KI(cfg, "AKVNextParentMergeMs", 125L);
			V410D22KD(cfg, "V99StackPullMinDelta", V99StackPullMinDelta);
			V410D22KI(cfg, "V60IcebergRepeatVolume", V60IcebergRepeatVolume);
			V410D22KI(cfg, "V60IcebergRepeatPrints", V60IcebergRepeatPrints);
			V410D22KD(cfg, "AbsorptionMinDelta", AbsorptionMinDelta);
			V410D22KB(cfg, "ShowLiveOrderBookPanel", ShowLiveOrderBookPanel);
			V410D22KB(cfg, "CustomerEventsNearImportantLevelsOnly", CustomerEventsNearImportantLevelsOnly);
			V410D22KI(cfg, "CustomerMboEventNearEdgeTicks", CustomerMboEventNearEdgeTicks);
			V410D22KB(cfg, "V296RequireImportantLocation", V296RequireImportantLocation);
			V410D22KI(cfg, "V283MboEventNearEdgeTicks", V283MboEventNearEdgeTicks);
			V410D22KD(cfg, "ValueProximityTicks", ValueProximityTicks);
			V410D22KD(cfg, "EdgeConfluenceTicks", EdgeConfluenceTicks);
			V410D22KI(cfg, "V94SweepMode", V94SweepMode);
			V410D22KB(cfg, "UseNativeVolumetricHistory", UseNativeVolumetricHistory);
			V410D22KI(cfg, "CustomerRenderRecentDays", CustomerRenderRecentDays);
			V410D22KB(cfg, "CustomerShowHistoricalLargeVolumeBlocks", CustomerShowHistoricalLargeVolumeBlocks);
			V410D22KI(cfg, "V298MaximumSignalLagMilliseconds", V298MaximumSignalLagMilliseconds);
			V410D22KI(cfg, "BarsRequiredToPlot", BarsRequiredToPlot);
			V410D22KI(cfg, "AccuracyMode", AccuracyMode);
			V410D22KI(cfg, "DeltaMinVolume", DeltaMinVolume);
			V410D22KI(cfg, "CustomerPerformanceMode", CustomerPerformanceMode);
			V410D22KI(cfg, "V281MboCoreLevelsPerSide", V281MboCoreLevelsPerSide);
			V410D22KI(cfg, "V281MboMaxPriceSubscriptions", V281MboMaxPriceSubscriptions);
			V410D22KS(cfg, "Calculate", Calculate.ToString());
			bool tr = false;
			try { tr = AKNIsTickReplayActive(); } catch { tr = false; }
			V410D22KB(cfg, "TickReplay", tr);
			V410D22Key(cfg, "lane2");
			cfg.Append(lane2);
			cfg.Append('}');
			string j = cfg.ToString();
			cfgHash = V410D22Hash(j);
			return j;
		}

		private void V410D22RefreshCfg(long minute, bool live, bool force)
		{
			bool due;
			object lk = v410D22Lock;
			// A refresh is due when forced, dirty, never built, live, or at a minute divisible by
			// 60 not yet computed. minute 120 qualifies once, then not again for 120.
			lock (lk) { due = force || v410D22CfgDirty || v410D22CfgJson == null
				|| live || (minute % 60L == 0L && minute != v410D22CfgComputedMin); }
			if (!due) return;
			string h, l2;
			// The config is built outside the lock; only the swap of the results is locked.
			string j = V410D22BuildCfg(out h, out l2);
			bool print = false;
			lock (lk)
			{
				// A change is counted only when a previous hash exists and differs, so the first
				// build adds nothing.
				if (v410D22CfgHash != null && !string.Equals(v410D22CfgHash, h, StringComparison.Ordinal))
					v410D22CfgChanges++;
				v410D22CfgJson = j; v410D22CfgHash = h; v410D22Lane2Hash = l2;
				v410D22CfgDirty = false; v410D22CfgComputedMin = minute;
				if (!string.Equals(v410D22CfgPrintedHash, h, StringComparison.Ordinal))
				{ v410D22CfgPrintedHash = h; print = true; }
			}
			// The config is printed once per distinct hash, compared with the last hash printed
			// rather than the last one computed.
			if (print) try { Print("AK V410 CFG|" + h + "|lane2=" + l2 + "|" + j); } catch { }
		}

		private void V410D22StateCfg()
		{
			var st = State;
			object lk;
			if (st == State.Configure)
			{
				V410D22InitZones();
				lk = v410D22Lock;
				lock (lk) { v410D22CfgDirty = true; }
			}
			else if (st == State.DataLoaded)
			{
				// Forced refresh at DataLoaded; long.MinValue serves as the minute because no bar
				// minute is available yet.
				V410D22RefreshCfg(long.MinValue, false, true);
				lk = v410D22Lock;
				string h, l2, j;
				lock (lk) { h = v410D22CfgHash; l2 = v410D22Lane2Hash; j = v410D22CfgJson; }
				try { V400Note("D22 CFG hash=" + h + " lane2=" + l2 + " " + j); } catch { }
			}
			else if (st == State.Realtime)
			{
				lk = v410D22Lock;
				lock (lk) { v410D22CfgDirty = true; }
			}
		}

		private void V410D22Build(V410Ctx k)
		{
			if (k == null || k.Sb == null || k.X == null) return;
			var sb = k.Sb;
			int s0 = sb.Length;
			// Refresh failures are only counted; each append section sits in its own try so one
			// failure leaves the others intact.
			try { V410D22RefreshCfg(k.Minute, k.Live, false); }
			catch (Exception ex) { V410CountError(5, ex); }
			try { V410D22AppendBuild(k); }
			catch (Exception ex) { V410D22Fail(k, s0, "build", ex); }
			s0 = sb.Length;
			try { V410D22AppendPub(k); }
			catch (Exception ex) { V410D22Fail(k, s0, "pub", ex); }
			s0 = sb.Length;
			try { V410D22AppendClock(k); }
			catch (Exception ex) { V410D22Fail(k, s0, "clock", ex); }
			s0 = sb.Length;
			try { V410D22AppendCfg(k); }
			catch (Exception ex) { V410D22Fail(k, s0, "cfg", ex); }
		}

		/// <summary>
		/// Cuts the builder, and k.O when present, back to the section's start offset, then writes
		/// an error object carrying the exception type name so the surrounding JSON stays well
		/// formed.
		/// </summary>
		private void V410D22Fail(V410Ctx k, int s0, string key, Exception ex)
		{
			if (k.Sb.Length > s0) k.Sb.Length = s0;
			if (k.O != null) k.O.DropFrom(s0);
			V410CountError(5, ex);
			k.Sb.Append(",\"").Append(key).Append("\":{\"error\":\"")
				.Append(V410EscCore(ex == null ? "Unknown" : ex.GetType().Name)).Append("\"}");
		}

		private void V410D22AppendBuild(V410Ctx k)
		{
			string h, l2; int ch;
			lock (v410D22Lock) { h = v410D22CfgHash; l2 = v410D22Lane2Hash; ch = v410D22CfgChanges; }
			var sb = k.Sb;
			sb.Append(",\"build\":{");
			V410D22KS(sb, "stage", "D");
			V410D22KS(sb, "base", V410D22Base);
			V410D22KI(sb, "ak410_v", 3L);
			// A stamp list that still begins with "__" is reported as "unstamped".
			V410D22KS(sb, "wp", V410D22WpList.StartsWith("__", StringComparison.Ordinal) ? "unstamped" : V410D22WpList);
			V410D22KS(sb, "cfg_hash", h);
			V410D22KS(sb, "lane2_hash", l2);
			V410D22KI(sb, "cfg_changes", ch);
			sb.Append('}');
		}

		/// <summary>
		/// Plain substring search directly on the builder, avoiding a ToString copy; needle must be
		/// non-empty, because needle[0] is read for every position.
		/// </summary>
		private static bool V410D22SbHas(StringBuilder sb, string needle)
		{
			int n = sb.Length, m = needle.Length;
			for (int i = 0; i + m <= n; i++)
			{
				if (sb[i] != needle[0]) continue;
				int j = 1;
				for (; j < m && sb[i + j] == needle[j]; j++) { }
				if (j == m) return true;
			}
			return false;
		}
	}
}
