/*
 * Picks the strongest big trade in a bar snapshot and encodes it as one pipe-delimited text. V205
 * helpers then read such texts, along with liquidity, magnet, acceptance and effort-versus-result
 * texts, to build class labels, discovery buckets, discovery keys and 0–100 rank scores. The core
 * turns tape prints into scored candidates and picks the best one. If no print qualifies and the
 * fallback is enabled, it adds the largest buy and sell volume-at-price nodes with a score
 * penalty. Any result starting with "NO_A" means no big trade, and every V205 reader checks for
 * that prefix first. Also here: an adaptive size threshold, shutdown of the two research log
 * writers, and CSV field escaping.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

// This namespace holds Indicators in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		#region V354 Zero-interference profitability scorecard
		#endregion

		#region V74 AK Production POI GIANT consolidated core

		/// <summary>
		/// Starts as "NONE". CloseV75ResearchLog overwrites it with a text naming the exception
		/// type when closing a writer fails.
		/// </summary>
		private string lastEventText = "NONE";
		#endregion

		#region V75 AK TAPE CORE A + TRUE PRINT LOG + LOSS AUTOPSY

		#endregion

		#region V125 Precision-on-chop stability unlock

		#endregion

		#region V1P BIG TRADE / DOM SUPPORT OVERRIDE

		/// <summary>
		/// Constrained to 1–1000. V1PCanonicalBigTradeCore uses it directly as the minimum print
		/// size, floored at 1. V201AdaptiveBigTradeThreshold uses it only as an upper cap on its
		/// starting floor.
		/// </summary>
		[NinjaScriptProperty]
		[Range(1, 1000)]
		[Display(Name = "V201 Big Trade Min Volume", Description = "Sets the base big trade / aggressive prints minimum volume. V239.2 surfaces the matching A threshold in SIGNAL_READY and SIGNAL_ARMED-VERIFY_MISSING comments; V1F runs sub-A verification telemetry separately.", Order = 1, GroupName = "00_PRO/COMPACT LIVE READOUT")]
		public int BigTradeMinVolume { get; set; }

		#endregion

		#region V201 UNIFIED BIG TRADE CORE




		#endregion

		#region V61 AGGRESSION PERSISTENCE / R3 TIERED ENTRY UPGRADE


		#endregion

		#region V356 DOM ABSORPTION + EDGE TACTICAL V608.3 EXPORTED KPI RECOVERY


		#endregion

		#region V368D 2.1 BIGTRADE TAPE A + LEVEL FALLBACK COMPATIBILITY PATCH


		#endregion

		#region V201 UNIFIED MARKET CONTEXT SHADOW LAYER


		#endregion

		#region V201 ADVANCED BIG TRADE FLOW / METAFISICA / RISK TELEMETRY
		/// <summary>
		/// Checks run top to bottom and the first match wins. A setup class containing BIGTRADE, or
		/// a quality score of 65 or more, gives BT_DNA even if the liquidity state also contains
		/// LIQ.
		/// </summary>
		private string V205DiscoveryBucket(string setupClass, string seq, string bt, string lq, string ac, string evr, string entry)
		{
			if (setupClass.IndexOf("BIGTRADE", StringComparison.OrdinalIgnoreCase) >= 0 || V205BigTradeQualityScore(bt) >= 65.0) return "BT_DNA";
			if (setupClass.IndexOf("LIQUIDITY", StringComparison.OrdinalIgnoreCase) >= 0 || V202Field(lq, "State").IndexOf("LIQ", StringComparison.OrdinalIgnoreCase) >= 0) return "LIQ_DNA";
			if (seq.IndexOf("Effort", StringComparison.OrdinalIgnoreCase) >= 0 || evr.IndexOf("NO_RESULT", StringComparison.OrdinalIgnoreCase) >= 0) return "EVR_DNA";
			if (ac.IndexOf("AC_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0 || ac.IndexOf("FAILED_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0) return "ACCEPTANCE_DNA";
			if (entry == "PULLBACK") return "PULLBACK_DNA";
			return "GENERAL_DNA";
		}

		/// <summary>
		/// Worked example: setupScore 60 and btQuality 80 give +8; entryR 5 gives min(12, 15) = 12;
		/// a non-baseline sequence adds 8, for 88. A magnet conflict subtracts 8, giving 80. The
		/// result is clamped to 0–100, so a negative setupScore ends at 0.
		/// </summary>
		private double V205SetupRankScore(double setupScore, double btQuality, double entryR, string lq, string mg, string ac, string evr, string seq)
		{
			double r = setupScore;
			r += Math.Min(10.0, btQuality * 0.10);
			r += Math.Min(12.0, entryR * 3.0);
			if (seq != "BaselineContext") r += 8.0;
			if (ac.IndexOf("FAILED_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0) r += 8.0;
			if (evr.IndexOf("NO_RESULT", StringComparison.OrdinalIgnoreCase) >= 0 || evr.IndexOf("OPPOSITE", StringComparison.OrdinalIgnoreCase) >= 0) r += 8.0;
			if (mg.IndexOf("MAGNET_CONFLICT", StringComparison.OrdinalIgnoreCase) >= 0) r -= 8.0;
			return Math.Max(0.0, Math.Min(100.0, r));
		}

		/// <summary>
		/// Keeps only the text before the first '|' and then before the first '@'. It cuts the
		/// result to 40 characters and turns commas and spaces into underscores, so the piece can
		/// sit inside a pipe-delimited key or a CSV cell. For example, "LIQ_SWEEP|Pool=PDH" becomes
		/// "LIQ_SWEEP". Null or empty input gives "NA".
		/// </summary>
		private string V205Short(string value)
		{
			if (string.IsNullOrEmpty(value)) return "NA";
			string s = value;
			int p = s.IndexOf('|'); if (p >= 0) s = s.Substring(0, p);
			p = s.IndexOf('@'); if (p >= 0) s = s.Substring(0, p);
			if (s.Length > 40) s = s.Substring(0, 40);
			s = s.Replace(',', '_').Replace(' ', '_');
			return s;
		}

		/// <summary>
		/// The root name has a priority order: parent and cluster together, then cluster, then
		/// consistent bid/ask, then parent, else DETECTED. Suffixes are appended in a fixed order.
		/// For example, cluster flags with liquidity state LIQ_SWEEP and a NO_RESULT effort text
		/// give "BT_CLUSTER_EDGE_ABSORBED".
		/// </summary>
		private string V205BTAdvancedClass(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap, string bt, string lq, string mg, string ac, string evr, string seq)
		{
			if (string.IsNullOrEmpty(bt) || bt.StartsWith("NO_A", StringComparison.OrdinalIgnoreCase)) return "BT_NONE";
			string cls = V202Field(bt, "Class");
			string src = V202Field(bt, "Src");
			string f = V205BigTradeFlags(bt);
			bool isCluster = f.IndexOf("CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0 || cls.IndexOf("CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0;
			bool isCBA = f.IndexOf("CBA", StringComparison.OrdinalIgnoreCase) >= 0 || src.IndexOf("CONSISTENT", StringComparison.OrdinalIgnoreCase) >= 0;
			bool parent = f.IndexOf("PARENT", StringComparison.OrdinalIgnoreCase) >= 0 || src.IndexOf("PARENT", StringComparison.OrdinalIgnoreCase) >= 0;
			// The liquidity states are compared by exact, case-sensitive equality. Only LIQ_SWEEP
			// and LIQ_TEST count as edge here; LIQ_POOL does not.
			bool edge = f.IndexOf("EDGE", StringComparison.OrdinalIgnoreCase) >= 0 || cls.IndexOf("EDGE", StringComparison.OrdinalIgnoreCase) >= 0 || V202Field(lq, "State") == "LIQ_SWEEP" || V202Field(lq, "State") == "LIQ_TEST";
			bool absorbed = f.IndexOf("ABSORBED", StringComparison.OrdinalIgnoreCase) >= 0 || evr.IndexOf("NO_RESULT", StringComparison.OrdinalIgnoreCase) >= 0 || evr.IndexOf("OPPOSITE", StringComparison.OrdinalIgnoreCase) >= 0;
			bool flip = f.IndexOf("FLIP", StringComparison.OrdinalIgnoreCase) >= 0 || seq.IndexOf("Flip", StringComparison.OrdinalIgnoreCase) >= 0;
			bool failed = ac.IndexOf("FAILED_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0;
			bool conflict = mg.IndexOf("CONFLICT", StringComparison.OrdinalIgnoreCase) >= 0;
			string root = "BT";
			if (parent && isCluster) root += "_PARENT_CLUSTER"; else if (isCluster) root += "_CLUSTER"; else if (isCBA) root += "_CONSISTENT_BA"; else if (parent) root += "_PARENT"; else root += "_DETECTED";
			if (edge) root += "_EDGE";
			if (absorbed) root += "_ABSORBED";
			if (flip) root += "_FLIP";
			if (failed) root += "_FAILED_ACCEPT";
			if (conflict) root += "_MAGNET_CONFLICT";
			return root;
		}

		/// <summary>
		/// Adds bonuses to the base quality score by scanning the label from V205BTAdvancedClass.
		/// PARENT_CLUSTER is tested first, so it earns 16 and not 16 plus 10. Example: quality 50
		/// with "BT_CLUSTER_EDGE_ABSORBED" gives 50 + 10 + 12 + 14 = 86. The total is clamped to
		/// 100.
		/// </summary>
		private double V205BigTradeAdvancedScore(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap, string bt, string lq, string mg, string ac, string evr, string seq)
		{
			if (string.IsNullOrEmpty(bt) || bt.StartsWith("NO_A", StringComparison.OrdinalIgnoreCase)) return 0.0;
			double s = V205BigTradeQualityScore(bt);
			string cls = V205BTAdvancedClass(snap, bt, lq, mg, ac, evr, seq);
			if (cls.IndexOf("PARENT_CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0) s += 16.0;
			else if (cls.IndexOf("CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0) s += 10.0;
			if (cls.IndexOf("EDGE", StringComparison.OrdinalIgnoreCase) >= 0) s += 12.0;
			if (cls.IndexOf("ABSORBED", StringComparison.OrdinalIgnoreCase) >= 0) s += 14.0;
			if (cls.IndexOf("FLIP", StringComparison.OrdinalIgnoreCase) >= 0) s += 12.0;
			if (cls.IndexOf("FAILED_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0) s += 8.0;
			if (cls.IndexOf("MAGNET_CONFLICT", StringComparison.OrdinalIgnoreCase) >= 0) s += 4.0;
			return Math.Max(0.0, Math.Min(100.0, s));
		}

		/// <summary>
		/// A zero or negative penalty gives FLOW_OK. Otherwise each matching cause is appended
		/// after a '+' in fixed order, for example "FLOW_PENALTY+NO_BT+AT_LIQ".
		/// </summary>
		private string V205FlowPenaltyReason(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap, double flowPenalty, string bt, string lq, string ac, string evr)
		{
			if (flowPenalty <= 0.0) return "FLOW_OK";
			string r = "FLOW_PENALTY";
			if (string.IsNullOrEmpty(bt) || bt.StartsWith("NO_A", StringComparison.OrdinalIgnoreCase)) r += "+NO_BT";
			if (evr.IndexOf("NO_RESULT", StringComparison.OrdinalIgnoreCase) >= 0 || evr.IndexOf("OPPOSITE", StringComparison.OrdinalIgnoreCase) >= 0) r += "+EVR_FAIL";
			if (ac.IndexOf("FAILED_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0) r += "+FAILED_ACCEPT";
			string st = V202Field(lq, "State");
			if (st == "LIQ_SWEEP" || st == "LIQ_TEST" || st == "LIQ_POOL") r += "+AT_LIQ";
			return r;
		}

		/// <summary>
		/// Tests the more specific patterns first, such as absorbed-at-edge or flip in the advanced
		/// label, exact sequence names and VWAP or value setups. Only when none match does it fall
		/// through to the older V205DiscoveryBucket rules.
		/// </summary>
		private string V205DiscoveryBucketV2(string setupClass, string seq, string bt, string lq, string mg, string ac, string evr, string entry, string btAdv)
		{
			if (btAdv.IndexOf("ABSORBED", StringComparison.OrdinalIgnoreCase) >= 0 && btAdv.IndexOf("EDGE", StringComparison.OrdinalIgnoreCase) >= 0) return "BT_ABS_EDGE_DNA";
			if (btAdv.IndexOf("FLIP", StringComparison.OrdinalIgnoreCase) >= 0) return "BT_FLIP_DNA";
			if (seq == "PoolFailedAcceptance" || ac.IndexOf("FAILED_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0) return "FAILED_ACCEPT_DNA";
			if (seq == "EffortFailReaction" || evr.IndexOf("NO_RESULT", StringComparison.OrdinalIgnoreCase) >= 0) return "EVR_FAIL_DNA";
			if (setupClass.IndexOf("VWAP", StringComparison.OrdinalIgnoreCase) >= 0) return "VWAP_ENTRY_DNA";
			if (setupClass.IndexOf("VALUE_AREA", StringComparison.OrdinalIgnoreCase) >= 0 || setupClass.IndexOf("POC", StringComparison.OrdinalIgnoreCase) >= 0) return "VALUE_DNA";
			if (V202Field(lq, "State") == "LIQ_SWEEP") return "SWEEP_DNA";
			if (entry == "PULLBACK") return "PULLBACK_DNA";
			return V205DiscoveryBucket(setupClass, seq, bt, lq, ac, evr, entry);
		}

		private string V205DiscoveryKeyV2(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap, int side, string setupClass, string btAdv, string lq, string mg, string ac, string evr, string seq, string entry)
		{
			var compactBt = btAdv; // V354 discovery/longitudinal: never drag raw top-N BT lists into key DNA.
			// The edge name comes from the first available source: the liquidity Pool field when
			// it is neither empty nor "NONE"; else the magnet Main field; if that is empty, the
			// unified context EdgeTag; else NO_EDGE. A magnet Main of "NONE" is kept as is.
			string edge = V202Field(lq, "Pool"); if (string.IsNullOrEmpty(edge) || edge == "NONE") edge = V202Field(mg, "Main"); if (string.IsNullOrEmpty(edge)) edge = unifiedContext == null ? "NO_EDGE" : (unifiedContext.EdgeTag ?? "NO_EDGE");
			string magnet = V202Field(mg, "State");
			string sideS = side > 0 ? "LONG" : "SHORT";
			// Builds ten pipe-separated fields. Most pass through V205Short so they cannot add
			// extra pipes. The liquidity state and the entry are inserted unshortened.
			return sideS + "|" + V205Short(setupClass) + "|" + V205Short(edge) + "|" + V202Field(lq, "State") + "|" + V205Short(ac) + "|" + V205Short(evr) + "|" + V205Short(seq) + "|" + V205Short(compactBt) + "|" + V205Short(magnet) + "|" + entry;
		}

		/// <summary>
		/// Worked example: baseRank 70 and btAdvancedScore 90 add min(12, 10.8) = 10.8. entryR 3.5
		/// adds 5 and sequence SweepFade adds 8. A flowPenalty of 40 subtracts 4, giving 89.8, then
		/// clamped to 0–100.
		/// </summary>
		private double V205SetupRankScoreV2(double baseRank, double btAdvancedScore, double flowPenalty, double entryR, string lq, string mg, string ac, string evr, string seq)
		{
			double r = baseRank;
			r += Math.Min(12.0, btAdvancedScore * 0.12);
			if (entryR >= 4.0) r += 8.0; else if (entryR >= 3.0) r += 5.0;
			if (ac.IndexOf("FAILED_ACCEPT", StringComparison.OrdinalIgnoreCase) >= 0) r += 7.0;
			if (evr.IndexOf("NO_RESULT", StringComparison.OrdinalIgnoreCase) >= 0 || evr.IndexOf("OPPOSITE", StringComparison.OrdinalIgnoreCase) >= 0) r += 7.0;
			if (seq == "SweepFade" || seq == "PoolFailedAcceptance" || seq == "EffortFailReaction" || seq == "EdgeBigTradeAbsorption") r += 8.0;
			if (V202Field(mg, "Conflict").IndexOf("HARD", StringComparison.OrdinalIgnoreCase) >= 0) r -= 6.0;
			if (flowPenalty >= 60.0) r -= 8.0; else if (flowPenalty >= 35.0) r -= 4.0;
			return Math.Max(0.0, Math.Min(100.0, r));
		}
		#endregion

		#region V201 RISK / ORDERFLOW COMBINED ADVISOR

		/// <summary>
		/// Begins with a floor thr: the smaller of BigTradeMinVolume and V354LowImpact, but at
		/// least 1. It then averages all positive buy and sell level volumes and scales the average
		/// by 1.55, never going below thr. Next it caps the result at 0.62 of the largest level,
		/// again not below thr. Example: thr 20, average 40, max 80 gives 62, which is capped to
		/// 49.6. The cap is finally raised to V410BtMinLots if that is larger.
		/// </summary>
		private double V201AdaptiveBigTradeThreshold(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			// V410.1 OFFLINE BigTrade floor: alpha only >=20 lots; do not create low-sample 10 BT floors.
			double thr = Math.Max(1.0, Math.Min((double)BigTradeMinVolume, V354LowImpact));
			if (snap == null) return thr;
			double sum = 0.0;
			int n = 0;
			double maxLvl = 0.0;
			if (snap.BuyByPrice != null) foreach (var kv in snap.BuyByPrice) { if (kv.Value <= 0.0) continue; sum += kv.Value; n++; if (kv.Value > maxLvl) maxLvl = kv.Value; }
			if (snap.SellByPrice != null) foreach (var kv in snap.SellByPrice) { if (kv.Value <= 0.0) continue; sum += kv.Value; n++; if (kv.Value > maxLvl) maxLvl = kv.Value; }
			double avgLvl = n > 0 ? sum / (double)n : 0.0;
			double adaptive = Math.Max(thr, avgLvl * 1.55);
			if (maxLvl > 0.0) adaptive = Math.Min(adaptive, Math.Max(thr, maxLvl * 0.62));
			return Math.Max(V410BtMinLots, adaptive);
		}

		/// <summary>
		/// Delegates wholesale to the canonical V1P engine, so both names always return the same
		/// text.
		/// </summary>
		private string V201UnifiedBigTradeCore(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			return V1PCanonicalBigTradeCore(snap);
		}

		#region V1P CANONICAL BIGTRADE ENGINE

		/// <summary>
		/// Returns "NO_A|..." when there is no snapshot or no valid tick size, when no candidate
		/// exists, or when no candidate reaches the threshold. Otherwise it returns a tag followed
		/// by key=value fields that other code reads by name.
		/// </summary>
		private string V1PCanonicalBigTradeCore(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			if (snap == null || TickSize <= 0.0) return "NO_A|Src=NO_SNAP";

			// Uses the raw property floored at 1, not V201AdaptiveBigTradeThreshold. The cluster
			// threshold below is never lower than this value.
			double threshold = Math.Max(1.0, BigTradeMinVolume);
			double clusterThreshold = Math.Max(threshold, V1PMinClusterVolume);
			var candidates = new List<V1PBigTradeCandidate>();

			// 1) Preferred source: true tape prints only.
			if (snap.TapeEvents != null && snap.TapeEvents.Count > 0)
			{
				foreach (TapeEvent ev in snap.TapeEvents)
				{
					if (ev == null || ev.Side == 0 || ev.Volume <= 0.0) continue;
					// A print with Sequence > 0 passes this gate even below threshold and still
					// gets scored. The selection loop later drops any candidate under threshold,
					// so such a print can never become the result.
					bool clusterLike = ev.Volume >= clusterThreshold || ev.Sequence > 0;
					if (ev.Volume < threshold && !clusterLike) continue;
					V1PBigTradeCandidate c = new V1PBigTradeCandidate();
					c.Side = ev.Side;
					c.Key = ev.Key;
					c.Volume = ev.Volume;
					// Sequence counts the extra prints, so Sequence 3 means 4 prints. Zero or
					// negative means a single print.
					c.Prints = Math.Max(1, ev.Sequence <= 0 ? 1 : ev.Sequence + 1);
					c.Source = ev.Volume >= clusterThreshold ? "TAPE_CLUSTER" : "TAPE_PRINT";
					// The source is TAPE_CLUSTER only by volume, while IsCluster is also true for
					// multi-print events. A multi-print event under the cluster threshold is
					// therefore labeled TAPE_PRINT but tagged A_TAPE_CLUSTER.
					c.IsCluster = ev.Volume >= clusterThreshold || c.Prints > 1;
					c.IsFallback = false;
					V1PScoreBigTradeCandidate(snap, c, threshold, clusterThreshold);
					candidates.Add(c);
				}
			}

			// 2) Secondary fallback: historical volumetric VAP/Heatmap nodes are allowed only as labeled fallback.
			if (candidates.Count == 0 && V1PUseVolumetricFallback)
			{
				// The fallback minimum is threshold times V250RobustVe15, clamped between
				// threshold and clusterThreshold. For example, threshold 20, cluster 60 and factor
				// 1.5 give 30.
				double fallbackThreshold = Math.Max(threshold, Math.Min(clusterThreshold, threshold * V250RobustVe15));
				// Adds at most one node per side, so the fallback contributes zero, one or two
				// candidates.
				V1PAddBestVapFallbackCandidate(snap, candidates, 1, fallbackThreshold, threshold, clusterThreshold);
				V1PAddBestVapFallbackCandidate(snap, candidates, -1, fallbackThreshold, threshold, clusterThreshold);
			}

			if (candidates.Count == 0)
				return "NO_A|Src=NONE|Thr=" + Math.Round(threshold, 0) + "|Mode=V1P_TAPE_ONLY";

			V1PBigTradeCandidate best = null;
			// The highest score wins. When scores differ by less than 0.01, the larger volume
			// wins. Candidates below threshold are skipped.
			for (int i = 0; i < candidates.Count; i++)
			{
				V1PBigTradeCandidate c = candidates[i];
				if (c == null || c.Volume < threshold) continue;
				if (best == null || c.Score > best.Score ||
				    (Math.Abs(c.Score - best.Score) < 0.01 && c.Volume > best.Volume))
					best = c;
			}

			if (best == null || best.Side == 0 || best.Volume < threshold)
				return "NO_A|Src=NONE|Thr=" + Math.Round(threshold, 0) + "|Mode=V1P_NO_VALID_BT";

			string sideS = best.Side > 0 ? "BUY" : "SELL";
			// The base tag shows where the trade came from: a volume node, a tape cluster or a
			// single true print. Suffixes record aggression, edge context and an impact of at
			// least 4 ticks.
			string tag = best.IsFallback ? "LARGE_VAP_NODE" : (best.IsCluster ? "A_TAPE_CLUSTER" : "A_TRUE_PRINT");
			if (best.DeltaAligned) tag += "+BT_AGGRESSIVE";
			if (best.AtEdge) tag += "+BT_EDGE_CONTEXT";
			if (best.ImpactTicks >= 4.0) tag += "+BT_IMPACT";

			// Volume and threshold are rounded to whole units, the price to 2 decimals, score and
			// impact to 1 decimal. Prints are reported as at least 1.
			return tag +
			       "|Side=" + sideS +
			       "|Vol=" + Math.Round(best.Volume, 0) +
			       "|Px=" + Math.Round(KeyToPrice(best.Key), 2) +
			       "|Thr=" + Math.Round(threshold, 0) +
			       "|Score=" + Math.Round(best.Score, 1) +
			       "|Impact=" + Math.Round(best.ImpactTicks, 1) +
			       "|Prints=" + Math.Max(1, best.Prints) +
			       "|Src=" + best.Source +
			       "|AtEdge=" + (best.AtEdge ? "1" : "0") +
			       "|Mode=V1P_CANONICAL";
		}

		/// <summary>
		/// Fills the candidate's impact, edge and aggression flags, then a score clamped to 0–100.
		/// The raw maximum is 40 + 20 + 15 + 12 + 18 + 8 = 113.
		/// </summary>
		private void V1PScoreBigTradeCandidate(
			RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap,
			V1PBigTradeCandidate c,
			double threshold,
			double clusterThreshold)
		{
			if (snap == null || c == null || TickSize <= 0.0) return;
			double price = KeyToPrice(c.Key);
			// Impact is how many ticks the close has moved past the print in the trade's
			// direction. A buy at 100.00 with close 101.00 and tick 0.25 gives 4, which earns the
			// impact bonus.
			c.ImpactTicks = c.Side > 0 ? (snap.Close - price) / TickSize : (price - snap.Close) / TickSize;
			double edgeDist = V203RecoveredEdgeDistance(snap);
			c.AtEdge = edgeDist <= Math.Max(10.0, V61EdgeNearTicks);
			// Aggression requires the bar delta's sign to match the side and its size to be at
			// least the larger of 35 and half the threshold.
			c.DeltaAligned = (Math.Sign(snap.Delta) == c.Side && Math.Abs(snap.Delta) >= Math.Max(35.0, threshold * 0.50));

			double raw = 0.0;
			// Volume earns up to 40 points, scaled against twice the cluster threshold. With
			// cluster 60, volume 90 gives 30 and volume 120 or more gives the full 40.
			raw += Math.Min(40.0, 40.0 * c.Volume / Math.Max(1.0, clusterThreshold * 2.0));
			if (c.IsCluster) raw += 20.0;
			// Two prints earn 8, three earn 12, and four or more hit the 15 cap.
			if (c.Prints >= 2) raw += Math.Min(15.0, c.Prints * 4.0);
			if (c.DeltaAligned) raw += 12.0;
			if (c.AtEdge) raw += 18.0;
			if (c.ImpactTicks >= 4.0) raw += 8.0;
			if (c.IsFallback) raw -= 30.0; // VAP/Heatmap can confirm, but cannot become the primary directional BT anchor.
			c.Score = Math.Max(0.0, Math.Min(100.0, raw));
		}

		/// <summary>
		/// Scans one side's price-to-volume map for its largest level. On equal volumes, the level
		/// seen first in enumeration order is kept.
		/// </summary>
		private void V1PAddBestVapFallbackCandidate(
			RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap,
			List<V1PBigTradeCandidate> candidates,
			int side,
			double fallbackThreshold,
			double threshold,
			double clusterThreshold)
		{
			if (snap == null || candidates == null || side == 0) return;
			Dictionary<int, double> dict = side > 0 ? snap.BuyByPrice : snap.SellByPrice;
			if (dict == null || dict.Count == 0) return;
			int bestKey = 0;
			double bestVol = 0.0;
			foreach (KeyValuePair<int, double> kv in dict)
			{
				if (kv.Value > bestVol)
				{
					bestVol = kv.Value;
					bestKey = kv.Key;
				}
			}
			// A key of 0 doubles as "nothing found", so a level keyed 0 is never used. Volumes
			// below the fallback minimum are also ignored.
			if (bestVol < fallbackThreshold || bestKey == 0) return;

			V1PBigTradeCandidate c = new V1PBigTradeCandidate();
			c.Side = side;
			c.Key = bestKey;
			c.Volume = bestVol;
			c.Prints = 1;
			c.Source = "LARGE_VAP_NODE";
			// Marked both cluster and fallback, so scoring adds 20 and then subtracts 30.
			c.IsCluster = true;
			c.IsFallback = true;
			V1PScoreBigTradeCandidate(snap, c, threshold, clusterThreshold);
			candidates.Add(c);
		}
		#endregion

		#endregion

		#region HOTFIX V4 - SAFE V75/V77 LOGGING
		/// <summary>
		/// Each writer is flushed, closed, disposed and set to null, so a later call skips writers
		/// that are already closed. On failure, the exception type goes into lastEventText and the
		/// details are printed. An exception from Print itself is swallowed.
		/// </summary>
		private void CloseV75ResearchLog()
		{
			// Never let replay/report exceptions disrupt strategy/indicator runtime.
			try
			{
				if (v75LogWriter != null)
				{
					v75LogWriter.Flush();
					v75LogWriter.Close();
					v75LogWriter.Dispose();
					v75LogWriter = null;
				}
				if (v188ResearchWriter != null)
				{
					v188ResearchWriter.Flush();
					v188ResearchWriter.Close();
					v188ResearchWriter.Dispose();
					v188ResearchWriter = null;
				}
			}
			catch (Exception ex)
			{
				lastEventText = "V75_MASTER_LOG_ERROR_" + ex.GetType().Name;
				try { Print("AK V203.1 Master log error: " + ex.ToString()); } catch {}
			}
		}
		#endregion


		/// <summary>
		/// Null becomes an empty cell. Line breaks become " | " so each record stays on one line. A
		/// value containing a comma or quote is wrapped in quotes with inner quotes doubled, so a,b
		/// becomes "a,b".
		/// </summary>
		private string CsvSafe(object value)
		{
			if (value == null) return "";
			string s = value.ToString();
			s = s.Replace("\r\n", " | ").Replace("\r", " | ").Replace("\n", " | ");
			if (s.IndexOf(',') >= 0 || s.IndexOf('"') >= 0)
				return "\"" + s.Replace("\"", "\"\"") + "\"";
			return s;
		}
	}
}
