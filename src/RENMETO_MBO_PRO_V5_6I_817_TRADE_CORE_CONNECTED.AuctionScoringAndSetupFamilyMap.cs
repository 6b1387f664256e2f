/*
 * Scores a bar snapshot as an auction trade setup and turns the scores into labels, trade plans
 * and pipe-separated diagnostic strings. V144 blends an edge weight with flow, delta and path
 * qualities into one 0–100 score and maps it to buckets and grades. V145 sizes stops and targets
 * from how far later bars actually moved from the snapshot's close, and adds reward-to-risk and
 * retest rules on top of the V144 score. V146 infers a direction when the candidate direction is
 * zero and names a setup family. Nothing is cached, so each label recomputes its inputs from the
 * snapshot, the snapshots dictionary and the shared unifiedContext.
 */
using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		#region V144 Auction Scoring

		/// <summary>
		/// Scores order-flow evidence by substring matches on the best event name and the event
		/// stack tag. Absorption tiers and aggression tiers are scored independently, so one name
		/// can earn both. The raw sum can reach 134 (38+26+22+12+10+8+18) before the clamp caps it
		/// at 100.
		/// </summary>
		private double V144AuctionFlowQuality(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			string ev = V138BestEventName(snap);
			string stack = V139EventStackTag(snap);
			double quality = 0d;

			// Within each tier chain only the first match counts, so a name holding both T1 and T2
			// tags earns just the T1 points.
			if (ev.IndexOf("ABS_T1") >= 0) quality += 38d;
			else if (ev.IndexOf("ABS_T2") >= 0) quality += 28d;
			else if (ev.IndexOf("ABS_T3") >= 0) quality += 14d;

			if (ev.IndexOf("A_T1") >= 0) quality += 26d;
			else if (ev.IndexOf("A_T2") >= 0) quality += 18d;
			else if (ev.IndexOf("A_T3") >= 0) quality += 8d;

			if (ev.IndexOf("SWP_STRICT") >= 0) quality += 22d;
			if (ev.IndexOf("ICE_EDGE") >= 0) quality += 12d;
			if (ev.IndexOf("IMB_STACK_EDGE") >= 0) quality += 10d;
			if (ev.IndexOf("TRECON_EDGE") >= 0) quality += 8d;

			// The stack bonus rewards two kinds of event together, and the else-if chain gives
			// only the strongest pairing: absorption plus aggression scores 18, ahead of
			// absorption plus sweep.
			bool stackAbs = stack.IndexOf("ABS") >= 0;
			bool stackAggr = stack.IndexOf("A_T") >= 0;
			bool stackSweep = stack.IndexOf("SWP") >= 0;
			if (stackAbs && stackAggr) quality += 18d;
			else if (stackAbs && stackSweep) quality += 14d;
			else if (stackAggr && stackSweep) quality += 10d;

			return V136Clamp(quality, 0d, 100d);
		}

		/// <summary>
		/// Combines the delta role label with the size of the bar's delta. For example,
		/// DELTA_FAILURE_FADE with a delta of -150 scores 34+16 = 50. A role outside the four
		/// listed with |delta| 30 scores -10, which the clamp raises to 0.
		/// </summary>
		private double V144AuctionDeltaQuality(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			string role = V139DeltaRole(snap);
			double absDelta = snap == null ? 0d : Math.Abs(snap.Delta);
			double quality = 0d;

			if (role == "DELTA_FAILURE_FADE") quality += 34d;
			else if (role == "DELTA_REVERSAL_CONFIRM") quality += 24d;
			else if (role == "DELTA_CONTINUATION_CONFIRM") quality += 18d;
			else if (role == "DELTA_LIGHT") quality += 4d;

			// The band from 50 up to 80 adds and removes nothing; only a delta under 50 is
			// penalised.
			if (absDelta >= 140d) quality += 16d;
			else if (absDelta >= 100d) quality += 10d;
			else if (absDelta >= 80d) quality += 5d;
			else if (absDelta < 50d) quality -= 10d;

			return V136Clamp(quality, 0d, 100d);
		}

		/// <summary>
		/// Rates the forward path label, the stop/target class and the 20-bar R multiple. Without a
		/// candidate direction it returns 0 before any label is read.
		/// </summary>
		private double V144AuctionPathQuality(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			if (V138CandidateDirection(snap) == 0) return 0d;

			string path = V140PathQuality(snap);
			string sltp = V143SLTPClass(snap);
			double r20 = V140RMultiple20(snap);
			double quality = 0d;

			if (path == "PATH_CLEAN_20") quality += 40d;
			else if (path == "PATH_CLEAN_10") quality += 34d;
			else if (path == "PATH_DIRTY_20") quality += 22d;
			else if (path == "PATH_DIRTY_10") quality += 16d;
			else if (path == "PATH_DEEP_PULLBACK_WIN") quality += 8d;
			else if (path == "PATH_BAD_ADVERSE_FIRST" || path == "PATH_NO_TP_ROOM") quality -= 18d;

			if (sltp == "SLTP_A_CLEAN") quality += 24d;
			else if (sltp == "SLTP_B_BALANCED") quality += 16d;
			else if (sltp == "SLTP_C_PULLBACK_OK") quality += 8d;
			else if (sltp == "SLTP_REJECT_NEG_R") quality -= 26d;

			// For example, PATH_CLEAN_10 (34), SLTP_B_BALANCED (16) and r20 = 1.2 (6) give 56. An
			// r20 from 0.75 up to 1 adds nothing.
			if (r20 >= 1.5) quality += 12d;
			else if (r20 >= 1d) quality += 6d;
			else if (r20 < 0.75) quality -= 12d;

			return V136Clamp(quality, 0d, 100d);
		}

		/// <summary>
		/// Overall V144 score. It returns 0 when the snapshot or unifiedContext is missing, which
		/// also shields the helpers from that case.
		/// </summary>
		private double V144AuctionScore(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			if (snap == null || unifiedContext == null) return 0d;

			double edgeWeight = V144AuctionEdgeWeight(snap);
			double flowQuality = V144AuctionFlowQuality(snap);
			double deltaQuality = V144AuctionDeltaQuality(snap);
			double pathQuality = V144AuctionPathQuality(snap);
			// The weights sum to 1.0, so four 0–100 inputs stay within 0–100 before the
			// adjustments. Example: edge 80, flow 60, delta 40, path 50 give 38.4+14.4+4.8+8 =
			// 65.6, and an elite edge class with flow ≥ 35 lifts this to 73.6.
			double score = edgeWeight * 0.48 + flowQuality * 0.24 + deltaQuality * 0.12 + pathQuality * 0.16;
			string edgeClass = V144AuctionEdgeClass(snap);

			if ((edgeClass == "EDGE_ELITE_UNTESTED_AUCTION" || edgeClass == "EDGE_ELITE_AUCTION") && flowQuality >= 35d)
				score += 8d;
			if (edgeClass == "EDGE_LOW_DAILY_VWAP")
				score -= 14d;
			// This penalty stacks with the path quality of 0 that a zero direction already
			// produces.
			if (V138CandidateDirection(snap) == 0)
				score -= 20d;

			return V136Clamp(score, 0d, 100d);
		}

		/// <summary>
		/// Maps the score to a bucket. A negative-R stop/target class rejects the setup before any
		/// score test, so even a score of 100 cannot rescue it.
		/// </summary>
		private string V144BacktestBucket(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			double score = V144AuctionScore(snap);
			string edgeClass = V144AuctionEdgeClass(snap);

			if (V143SLTPClass(snap) == "SLTP_REJECT_NEG_R") return "AUCT_REJECT_NEG_R";

			// The A-plus bucket needs both a score of at least 84 and one of three top edge
			// classes; a high score on another class drops to the lower checks.
			if (score >= 84d
			    && (edgeClass == "EDGE_ELITE_UNTESTED_AUCTION" || edgeClass == "EDGE_ELITE_AUCTION" || edgeClass == "EDGE_STRONG_UNTESTED_CORE"))
				return "AUCT_A_PLUS_EXECUTION";

			if (score >= 76d && edgeClass != "EDGE_LOW_DAILY_VWAP" && edgeClass != "EDGE_WEAK_OTHER") return "AUCT_A_TESTABLE";
			if (score >= 66d && edgeClass != "EDGE_LOW_DAILY_VWAP") return "AUCT_B_WATCH";

			return "AUCT_REJECT";
		}

		/// <summary>
		/// Builds an execution label from bucket, mode, side, timeframe and level. For example,
		/// AUCT_A_TESTABLE, a reversal event, a long direction, TF_DAILY and LVL_VAL give
		/// AUCT_A_TESTABLE_REV_LONG_DAILY_VAL.
		/// </summary>
		private string V144ExecutionCandidate(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			string bucket = V144BacktestBucket(snap);
			int dir = V138CandidateDirection(snap);
			if (dir == 0 || bucket == "AUCT_REJECT" || bucket == "AUCT_REJECT_NEG_R") return "NO_V144_EXEC";

			string side = dir > 0 ? "LONG" : "SHORT";
			string mode = V138IsReversalEvent(V138BestEventName(snap)) ? "REV" : "CONT";
			return bucket + "_" + mode + "_" + side + "_" + V143EdgeTF(snap).Replace("TF_", "") + "_" + V143EdgeLevel(snap).Replace("LVL_", "");
		}

		/// <summary>
		/// Grades from the bucket, with a stricter score of at least 88 for the top grade. An
		/// A-plus bucket scoring 84 to 87.9 is graded V144_EXEC_A.
		/// </summary>
		private string V144ExecutionGrade(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			double score = V144AuctionScore(snap);
			string bucket = V144BacktestBucket(snap);

			if (bucket == "AUCT_A_PLUS_EXECUTION" && score >= 88d) return "V144_EXEC_A_PLUS";
			if (bucket == "AUCT_A_PLUS_EXECUTION" || bucket == "AUCT_A_TESTABLE") return "V144_EXEC_A";
			if (bucket == "AUCT_B_WATCH") return "V144_EXEC_B_WATCH";
			return "V144_EXEC_REJECT";
		}

		/// <summary>
		/// Collects risk tags, each ending in ';'. The trailing separator is trimmed, so flags of
		/// negative R and weak flow read NEGATIVE_R;WEAK_FLOW. With no tags it returns RISK_OK.
		/// </summary>
		private string V144RiskFlags(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			string flags = "";

			if (V143EdgeTF(snap) == "TF_DAILY" && V143EdgeLevel(snap) == "LVL_VWAP_BAND") flags += "DAILY_BAND_NOISE;";
			if (V143SLTPClass(snap) == "SLTP_REJECT_NEG_R") flags += "NEGATIVE_R;";
			if (V140PathQuality(snap) == "PATH_DEEP_PULLBACK_WIN") flags += "DEEP_PULLBACK;";
			if (V144AuctionFlowQuality(snap) < 20d) flags += "WEAK_FLOW;";
			if (V144AuctionDeltaQuality(snap) < 15d) flags += "WEAK_DELTA;";

			return flags.Length == 0 ? "RISK_OK" : flags.TrimEnd(';');
		}

		/// <summary>
		/// Joins nine labels with '|' so that setups sharing every label yield the same string.
		/// </summary>
		private string V144SetupDNA(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			return V144AuctionEdgeClass(snap)
			    + "|" + V143EdgeTF(snap)
			    + "|" + V143EdgeLevel(snap)
			    + "|" + V143EdgeState(snap)
			    + "|" + V138BestEventName(snap)
			    + "|" + V139EventStackTag(snap)
			    + "|" + V139DeltaRole(snap)
			    + "|" + V140PathQuality(snap)
			    + "|" + V143SLTPClass(snap);
		}

		/// <summary>
		/// Formats side and V140 suggested tick sizes, for example LONG_SL8_TP16. Math.Round
		/// defaults to round-half-to-even, so 8.5 prints as 8.
		/// </summary>
		private string V144TradePlan(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			string bucket = V144BacktestBucket(snap);
			int dir = V138CandidateDirection(snap);
			if (dir == 0 || bucket == "AUCT_REJECT" || bucket == "AUCT_REJECT_NEG_R") return "NO_TRADE";

			double slTicks = V140SuggestedSLTicks(snap);
			double tpTicks = V140SuggestedTPTicks(snap);
			string side = dir > 0 ? "LONG" : "SHORT";
			return side + "_SL" + Math.Round(slTicks, 0) + "_TP" + Math.Round(tpTicks, 0);
		}

		/// <summary>
		/// Diagnostic string of every V144 value. Each call recomputes the scores, so the parts
		/// agree for one snapshot and one context.
		/// </summary>
		private string V144Reason(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			if (snap == null || unifiedContext == null) return "NO_CONTEXT";

			return "Class=" + V144AuctionEdgeClass(snap)
			    + "|EdgeW=" + Math.Round(V144AuctionEdgeWeight(snap), 1)
			    + "|FlowQ=" + Math.Round(V144AuctionFlowQuality(snap), 1)
			    + "|DeltaQ=" + Math.Round(V144AuctionDeltaQuality(snap), 1)
			    + "|PathQ=" + Math.Round(V144AuctionPathQuality(snap), 1)
			    + "|Score=" + Math.Round(V144AuctionScore(snap), 1)
			    + "|Bucket=" + V144BacktestBucket(snap)
			    + "|Exec=" + V144ExecutionCandidate(snap)
			    + "|Risk=" + V144RiskFlags(snap)
			    + "|DNA=" + CsvSafe(V144SetupDNA(snap));
		}

		#endregion

		#region V145 Smart Execution

		/// <summary>
		/// Returns a percentile of adverse excursion in ticks from the snapshot's close over the
		/// next maxBars bars. It looks at bars after the snapshot, so it needs those later
		/// snapshots to exist. For a long, each bar's excursion is entry minus its low; for a
		/// short, its high minus entry.
		/// </summary>
		private double V145PathAdversePercentile(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap, int direction, int maxBars, double percentile)
		{
			if (snap == null || snapshots == null || TickSize <= 0d || direction == 0 || maxBars <= 0) return 0d;

			List<double> excursions = new List<double>();
			double entry = snap.Close;
			for (int offset = 1; offset <= maxBars; offset++)
			{
				RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot next;
				// Missing or null bars are skipped, so the percentile may rest on fewer than
				// maxBars values. With none found the result is 0.
				if (!snapshots.TryGetValue(snap.BarIndex + offset, out next) || next == null) continue;

				double ticks = direction > 0 ? (entry - next.Low) / TickSize : (next.High - entry) / TickSize;
				// A bar that never traded against the entry counts as 0, not as a negative
				// excursion.
				excursions.Add(Math.Max(0d, ticks));
			}

			if (excursions.Count == 0) return 0d;

			excursions.Sort();
			double p = V136Clamp(percentile, 0d, 1d);
			// Nearest-rank selection: with 20 values and p = 0.8, (19 × 0.8) = 15.2 rounds to 15,
			// which selects the 16th smallest value.
			int index = (int)Math.Round((excursions.Count - 1) * p, 0);
			index = Math.Max(0, Math.Min(excursions.Count - 1, index));
			return excursions[index];
		}

		/// <summary>
		/// Mirror of the adverse percentile that measures movement in the trade's favour: high
		/// minus entry for a long, entry minus low for a short.
		/// </summary>
		private double V145PathFavorablePercentile(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap, int direction, int maxBars, double percentile)
		{
			if (snap == null || snapshots == null || TickSize <= 0d || direction == 0 || maxBars <= 0) return 0d;

			List<double> excursions = new List<double>();
			double entry = snap.Close;
			for (int offset = 1; offset <= maxBars; offset++)
			{
				RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot next;
				if (!snapshots.TryGetValue(snap.BarIndex + offset, out next) || next == null) continue;

				double ticks = direction > 0 ? (next.High - entry) / TickSize : (entry - next.Low) / TickSize;
				excursions.Add(Math.Max(0d, ticks));
			}

			if (excursions.Count == 0) return 0d;

			excursions.Sort();
			double p = V136Clamp(percentile, 0d, 1d);
			int index = (int)Math.Round((excursions.Count - 1) * p, 0);
			index = Math.Max(0, Math.Min(excursions.Count - 1, index));
			return excursions[index];
		}

		/// <summary>
		/// Sizes the stop from observed adverse movement. Example: P80 = 5, P90 = 9 and
		/// adverse-before-target 4 give max(7, min(10, 7)) = 7 ticks.
		/// </summary>
		private double V145RealisticSLTicks(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			int dir = V138CandidateDirection(snap);
			if (snap == null || dir == 0) return 0d;

			double adverseP80 = V145PathAdversePercentile(snap, dir, 20, 0.8);
			double adverseP90 = V145PathAdversePercentile(snap, dir, 20, 0.9);
			double adverseBeforeTarget = V140AdverseBeforeTarget(snap, dir, 10d, 20);
			double slTicks = Math.Max(adverseP80 + 2d, Math.Min(adverseP90 + 1d, adverseBeforeTarget + 3d));

			string edgeClass = V144AuctionEdgeClass(snap);
			// Elite edge classes get a stop of at least 8 ticks, and a deep-pullback path adds 2
			// more. The result is then rounded up and held within 6 to 24 ticks.
			if (edgeClass == "EDGE_ELITE_UNTESTED_AUCTION" || edgeClass == "EDGE_ELITE_AUCTION")
				slTicks = Math.Max(slTicks, 8d);
			if (V140PathQuality(snap) == "PATH_DEEP_PULLBACK_WIN")
				slTicks += 2d;

			return V136Clamp(Math.Ceiling(slTicks), 6d, 24d);
		}

		/// <summary>
		/// Picks a target tier from the 20-bar MFE and the P70 favourable excursion. The 30-, 24-
		/// and 18-tick tiers need both, while the 12- and 8-tick tiers need only MFE. A result of 0
		/// means no target.
		/// </summary>
		private double V145RealisticTPTicks(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			int dir = V138CandidateDirection(snap);
			if (snap == null || dir == 0) return 0d;

			double favorableP70 = V145PathFavorablePercentile(snap, dir, 20, 0.7);
			double mfe = V134OutcomeMfeTicks(snap, 20, dir);
			double slTicks = V145RealisticSLTicks(snap);
			double tpTicks = 0d;

			if (mfe >= 30d && favorableP70 >= 18d) tpTicks = 30d;
			else if (mfe >= 24d && favorableP70 >= 14d) tpTicks = 24d;
			else if (mfe >= 18d && favorableP70 >= 10d) tpTicks = 18d;
			else if (mfe >= 12d) tpTicks = 12d;
			else if (mfe >= 8d) tpTicks = 8d;

			// A target under 0.75 of the stop is dropped: a 12-tick target against an 18-tick stop
			// (0.67) becomes 0.
			if (tpTicks > 0d && slTicks > 0d && tpTicks / slTicks < 0.75) tpTicks = 0d;

			return tpTicks;
		}

		/// <summary>
		/// Target over stop rounded to two decimals, for example 18 / 12 = 1.5. It is 0 whenever
		/// either side is 0.
		/// </summary>
		private double V145RealisticR(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			double slTicks = V145RealisticSLTicks(snap);
			double tpTicks = V145RealisticTPTicks(snap);
			if (slTicks <= 0d || tpTicks <= 0d) return 0d;
			return Math.Round(tpTicks / slTicks, 2);
		}

		/// <summary>
		/// Chooses how to enter from the path label and the adverse excursion. The stop starts at
		/// P80 + 2 or more, and only its 24-tick cap can pull it lower. So WAIT_DEEPER_RETEST
		/// arises only when P80 is above 24 ticks.
		/// </summary>
		private string V145RetestMode(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			int dir = V138CandidateDirection(snap);
			if (snap == null || dir == 0) return "NO_RETEST_MODE";

			string path = V140PathQuality(snap);
			double adverseP80 = V145PathAdversePercentile(snap, dir, 20, 0.8);
			double slTicks = V145RealisticSLTicks(snap);
			string edgeClass = V144AuctionEdgeClass(snap);

			if (path == "PATH_CLEAN_20" || path == "PATH_CLEAN_10") return "EXEC_NOW_CLEAN";

			// A dirty or pullback path on the low daily VWAP class, or any other path label within
			// the stop, falls through to RESEARCH_ONLY_RETEST.
			if ((path == "PATH_DIRTY_20" || path == "PATH_DIRTY_10" || path == "PATH_DEEP_PULLBACK_WIN")
			    && adverseP80 <= slTicks && edgeClass != "EDGE_LOW_DAILY_VWAP")
				return "WAIT_RETEST";

			if (adverseP80 > slTicks) return "WAIT_DEEPER_RETEST";

			return "RESEARCH_ONLY_RETEST";
		}

		/// <summary>
		/// Explains a missing tradable edge by the context's edge distance. For example, 5 ticks
		/// gives EDGE_NEAR_BUT_NOT_TRADABLE and 12 gives NO_VALID_AUCTION_EDGE.
		/// </summary>
		private string V145MissingEdgeReason(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			if (snap == null || unifiedContext == null) return "NO_CONTEXT";
			if (V136HasTradableEdge(snap)) return "EDGE_OK";

			double distance = unifiedContext.EdgeDistanceTicks;
			if (double.IsNaN(distance)) return "NO_EDGE_DISTANCE";
			if (distance <= 3d) return "EDGE_TOO_STRICT_WITHIN_3T";
			if (distance <= 8d) return "EDGE_NEAR_BUT_NOT_TRADABLE";
			return "NO_VALID_AUCTION_EDGE";
		}

		/// <summary>
		/// Returns -1 for missing context or a NaN distance, so callers can tell it apart from a
		/// real distance of 0.
		/// </summary>
		private double V145NearestEdgeDistanceTicks(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			if (snap == null || unifiedContext == null || double.IsNaN(unifiedContext.EdgeDistanceTicks)) return -1d;
			return unifiedContext.EdgeDistanceTicks;
		}

		/// <summary>
		/// Adjusts the V144 score by realistic R, retest mode, elite absorption evidence and a
		/// missing edge, then clamps to 0–100.
		/// </summary>
		private double V145SmartAuctionScore(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			if (snap == null || unifiedContext == null) return 0d;

			double baseScore = V144AuctionScore(snap);
			double realisticR = V145RealisticR(snap);
			string retestMode = V145RetestMode(snap);
			string edgeClass = V144AuctionEdgeClass(snap);
			string ev = V138BestEventName(snap);
			string stack = V139EventStackTag(snap);
			double score = baseScore;

			// The target is zeroed below a 0.75 ratio, so realistic R is either 0 or at least
			// 0.75. The last two branches therefore split zero-R cases: -4 if the 20-bar MFE
			// reached 12 ticks, otherwise -8.
			if (realisticR >= 1.5) score += 10d;
			else if (realisticR >= 1d) score += 6d;
			else if (realisticR >= 0.75) score += 2d;
			else if (realisticR <= 0d && V134OutcomeMfeTicks(snap, 20, V138CandidateDirection(snap)) >= 12d) score -= 4d;
			else score -= 8d;

			if (retestMode == "EXEC_NOW_CLEAN") score += 6d;
			else if (retestMode == "WAIT_RETEST") score += 4d;
			else if (retestMode == "WAIT_DEEPER_RETEST") score -= 5d;

			bool elite = edgeClass == "EDGE_ELITE_UNTESTED_AUCTION" || edgeClass == "EDGE_ELITE_AUCTION";
			// An elite edge can collect both +8 bonuses, one for ABS_T1 in the event and one for
			// an absorption-plus-aggression stack.
			if (elite && ev.IndexOf("ABS_T1") >= 0) score += 8d;
			if (elite && stack.IndexOf("ABS") >= 0 && stack.IndexOf("A_T") >= 0) score += 8d;

			// No edge costs 18 points unless the nearest edge is within 3 ticks.
			if (edgeClass == "EDGE_NONE" && V145MissingEdgeReason(snap) != "EDGE_TOO_STRICT_WITHIN_3T") score -= 18d;

			return V136Clamp(score, 0d, 100d);
		}

		/// <summary>
		/// Classifies the V145 execution. A missing target is checked first, so it returns
		/// RESEARCH_ONLY_NO_TP whatever the score. The strong set adds EDGE_STRONG_CORE to the
		/// three classes the V144 A-plus bucket accepts.
		/// </summary>
		private string V145ExecutionClass(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			if (snap == null || V138CandidateDirection(snap) == 0) return "NO_V145_EXEC";

			double score = V145SmartAuctionScore(snap);
			double tpTicks = V145RealisticTPTicks(snap);
			string retestMode = V145RetestMode(snap);
			string edgeClass = V144AuctionEdgeClass(snap);
			bool strongEdge = edgeClass == "EDGE_ELITE_UNTESTED_AUCTION"
			    || edgeClass == "EDGE_ELITE_AUCTION"
			    || edgeClass == "EDGE_STRONG_UNTESTED_CORE"
			    || edgeClass == "EDGE_STRONG_CORE";

			if (tpTicks <= 0d) return "RESEARCH_ONLY_NO_TP";
			if (score >= 84d && strongEdge && retestMode == "EXEC_NOW_CLEAN") return "EXEC_A_NOW";
			// A clean path scoring from 78 to below 84 lands here rather than in EXEC_A_NOW.
			if (score >= 78d && strongEdge && (retestMode == "WAIT_RETEST" || retestMode == "EXEC_NOW_CLEAN")) return "EXEC_B_RETEST";
			if (score >= 70d && edgeClass != "EDGE_LOW_DAILY_VWAP" && edgeClass != "EDGE_WEAK_OTHER") return "RESEARCH_TESTABLE";
			return "RESEARCH_ONLY";
		}

		/// <summary>
		/// Formats the plan, for example SHORT_WAIT_RETEST_SL9_TP18. Classes that are not tradable
		/// return NO_TRADE_ followed by the class, such as NO_TRADE_RESEARCH_ONLY_NO_TP.
		/// </summary>
		private string V145TradePlan(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			int dir = V138CandidateDirection(snap);
			if (snap == null || dir == 0) return "NO_TRADE";

			string execClass = V145ExecutionClass(snap);
			string side = dir > 0 ? "LONG" : "SHORT";
			string ticks = "_SL" + Math.Round(V145RealisticSLTicks(snap), 0) + "_TP" + Math.Round(V145RealisticTPTicks(snap), 0);

			if (execClass == "EXEC_A_NOW") return side + "_NOW" + ticks;
			if (execClass == "EXEC_B_RETEST") return side + "_WAIT_RETEST" + ticks;
			if (execClass == "RESEARCH_TESTABLE") return side + "_TEST_ONLY" + ticks;
			return "NO_TRADE_" + execClass;
		}

		private string V145SetupDNA(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			return V143EdgeTF(snap)
			    + "|" + V143EdgeLevel(snap)
			    + "|" + V143EdgeState(snap)
			    + "|" + V144AuctionEdgeClass(snap)
			    + "|" + V138BestEventName(snap)
			    + "|" + V139EventStackTag(snap)
			    + "|" + V139DeltaRole(snap)
			    + "|" + V145RetestMode(snap)
			    + "|" + V145ExecutionClass(snap);
		}

		/// <summary>
		/// Extends the V144 risk flags with V145 checks.
		/// </summary>
		private string V145RiskFlags(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			string flags = V144RiskFlags(snap);
			// The RISK_OK placeholder is cleared so that it does not remain when new flags are
			// added. It comes back only if nothing is added.
			if (flags == "RISK_OK") flags = "";

			double realisticR = V145RealisticR(snap);
			if (realisticR > 0d && realisticR < 0.75) flags += "LOW_REALISTIC_R;";
			if (V145RetestMode(snap) == "WAIT_DEEPER_RETEST") flags += "DEEP_RETEST_REQUIRED;";
			if (V145MissingEdgeReason(snap) != "EDGE_OK") flags += V145MissingEdgeReason(snap) + ";";

			return flags.Length == 0 ? "RISK_OK" : flags.TrimEnd(';');
		}

		/// <summary>
		/// With a direction of 0 the percentile parts read 0, since the percentile helpers return 0
		/// for that case.
		/// </summary>
		private string V145Reason(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			if (snap == null || unifiedContext == null) return "NO_CONTEXT";

			int dir = V138CandidateDirection(snap);
			return "SmartScore=" + Math.Round(V145SmartAuctionScore(snap), 1)
			    + "|Exec=" + V145ExecutionClass(snap)
			    + "|Retest=" + V145RetestMode(snap)
			    + "|P80Adv=" + Math.Round(V145PathAdversePercentile(snap, dir, 20, 0.8), 1)
			    + "|P90Adv=" + Math.Round(V145PathAdversePercentile(snap, dir, 20, 0.9), 1)
			    + "|P70Fav=" + Math.Round(V145PathFavorablePercentile(snap, dir, 20, 0.7), 1)
			    + "|SL=" + Math.Round(V145RealisticSLTicks(snap), 0)
			    + "|TP=" + Math.Round(V145RealisticTPTicks(snap), 0)
			    + "|R=" + V145RealisticR(snap)
			    + "|MissingEdge=" + V145MissingEdgeReason(snap)
			    + "|DNA=" + CsvSafe(V145SetupDNA(snap));
		}

		#endregion

		#region V146 Setup Family Map Patch

		/// <summary>
		/// Substring test for aggression, imbalance or TRECON names. It is independent of the
		/// reversal test, so one name can count as both.
		/// </summary>
		private bool V146IsContinuationEvent(string ev)
		{
			if (string.IsNullOrEmpty(ev)) return false;
			return ev.IndexOf("A_T1") >= 0
			    || ev.IndexOf("A_T2") >= 0
			    || ev.IndexOf("IMB") >= 0
			    || ev.IndexOf("TRECON") >= 0;
		}

		private bool V146IsReversalEvent(string ev)
		{
			if (string.IsNullOrEmpty(ev)) return false;
			return ev.IndexOf("ABS") >= 0
			    || ev.IndexOf("SWP_STRICT") >= 0
			    || ev.IndexOf("ICE") >= 0
			    || ev.IndexOf("FAIL") >= 0;
		}

		/// <summary>
		/// Returns the candidate direction if it is set, and otherwise infers +1 (long) or -1
		/// (short) from the event name, then the delta role, then the position of the close against
		/// the edge. Each stage runs only while the direction is still 0, and 0 is returned when
		/// nothing decides.
		/// </summary>
		private int V146InferDirection(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			if (snap == null) return 0;

			int dir = V138CandidateDirection(snap);
			if (dir != 0) return dir;

			string ev = V138BestEventName(snap);
			string delta = V139DeltaRole(snap);
			string level = V143EdgeLevel(snap);
			double close = snap.Close;
			double edgePrice = unifiedContext == null ? 0.0 : unifiedContext.EdgePrice;

			if (!string.IsNullOrEmpty(ev))
			{
				if (ev.IndexOf("BUY") >= 0 || ev.IndexOf("LONG") >= 0) dir = 1;
				// This test runs after the BUY/LONG test, so a name holding both SELL and BUY
				// resolves short.
				if (ev.IndexOf("SELL") >= 0 || ev.IndexOf("SHORT") >= 0) dir = -1;
			}

			if (dir == 0 && !string.IsNullOrEmpty(delta))
			{
				if (delta.IndexOf("REVERSAL_CONFIRM") >= 0 || delta.IndexOf("FAILURE_FADE") >= 0)
				{
					// An edge price of 0 or below is treated as no edge, which leaves the reversal
					// roles undecided. Otherwise VAL reverses long, VAH reverses short, and any
					// other level fades the close, where a close at or above the edge gives short.
					if (edgePrice > 0.0)
					{
						if (level == "LVL_VAL") dir = 1;
						else if (level == "LVL_VAH") dir = -1;
						else dir = close >= edgePrice ? -1 : 1;
					}
				}
				else if (delta.IndexOf("CONTINUATION_CONFIRM") >= 0)
				{
					if (snap.Delta > 0d) dir = 1;
					else if (snap.Delta < 0d) dir = -1;
				}
			}

			// Final fallback by level and position. Unlike the reversal branch, a close exactly at
			// the edge price leaves the direction at 0.
			if (dir == 0 && edgePrice > 0.0)
			{
				if (level == "LVL_VAL") dir = 1;
				else if (level == "LVL_VAH") dir = -1;
				else if (close > edgePrice) dir = -1;
				else if (close < edgePrice) dir = 1;
			}

			return dir;
		}

		/// <summary>
		/// Names the setup family from edge level, timeframe, event type and inferred direction.
		/// Only weekly and monthly timeframes count as HTF; every other timeframe gets the DAILY
		/// suffix.
		/// </summary>
		private string V146SetupFamily(RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED.BarOfSnapshot snap)
		{
			if (snap == null || unifiedContext == null) return "FAMILY_NONE";

			string level = V143EdgeLevel(snap);
			string tf = V143EdgeTF(snap);
			string ev = V138BestEventName(snap);
			string delta = V139DeltaRole(snap);
			string edgeTag = unifiedContext.EdgeTag ?? "";
			int dir = V146InferDirection(snap);
			bool htf = tf == "TF_WEEKLY" || tf == "TF_MONTHLY";
			bool reversalEvent = V146IsReversalEvent(ev) || delta == "DELTA_FAILURE_FADE" || delta == "DELTA_REVERSAL_CONFIRM";
			bool continuationEvent = V146IsContinuationEvent(ev) || delta == "DELTA_CONTINUATION_CONFIRM";
			bool anyEvent = !string.IsNullOrEmpty(ev) && ev != "NO_EVENT" && ev != "NONE";

			// Without a level, one is taken from the edge tag in this order. POC wins over
			// everything, VAL is checked before VAH, and a tag with both VWAP and BAND maps to the
			// band before plain VWAP.
			if (level == "LVL_NONE" || string.IsNullOrEmpty(level))
			{
				if (edgeTag.IndexOf("POC") >= 0) level = "LVL_POC";
				else if (edgeTag.IndexOf("HVN") >= 0) level = "LVL_HVN";
				else if (edgeTag.IndexOf("LVN") >= 0) level = "LVL_LVN";
				else if (edgeTag.IndexOf("VAL") >= 0) level = "LVL_VAL";
				else if (edgeTag.IndexOf("VAH") >= 0) level = "LVL_VAH";
				else if (edgeTag.IndexOf("VWAP") >= 0 && edgeTag.IndexOf("BAND") >= 0) level = "LVL_VWAP_BAND";
				else if (edgeTag.IndexOf("VWAP") >= 0) level = "LVL_VWAP";
			}

			if (level == "LVL_NONE" || string.IsNullOrEmpty(level))
			{
				// With no level, a real event still yields FLOW_REACTION_NO_EDGE. Empty, NO_EVENT
				// and NONE are not counted as events.
				return anyEvent ? "FLOW_REACTION_NO_EDGE" : "FAMILY_NONE";
			}

			if (level == "LVL_POC")
			{
				// POC defaults to reversion; it is labelled acceptance only when there is a
				// continuation event and no reversal event.
				if (reversalEvent || !continuationEvent) return htf ? "POC_REVERSION_HTF" : "POC_REVERSION_DAILY";
				return htf ? "POC_ACCEPTANCE_HTF" : "POC_ACCEPTANCE_DAILY";
			}

			if (level == "LVL_HVN")
			{
				// Any nonzero inferred direction is enough for a bounce, so acceptance needs no
				// direction, no reversal and no absorption.
				if (reversalEvent || ev.IndexOf("ABS") >= 0 || dir != 0) return htf ? "HVN_BOUNCE_HTF" : "HVN_BOUNCE_DAILY";
				return htf ? "HVN_ACCEPTANCE_HTF" : "HVN_ACCEPTANCE_DAILY";
			}

			if (level == "LVL_LVN")
			{
				if (continuationEvent || ev.IndexOf("A_T") >= 0 || ev.IndexOf("IMB") >= 0 || ev.IndexOf("STACK") >= 0)
					return htf ? "LVN_BREAKOUT_HTF" : "LVN_BREAKOUT_DAILY";
				return htf ? "LVN_RETURN_HTF" : "LVN_RETURN_DAILY";
			}

			if (level == "LVL_VAL")
			{
				// VAL breaks out only on continuation with a short direction, and VAH below only
				// on continuation with a long direction; all other cases are labelled rejections.
				if (continuationEvent && dir < 0) return htf ? "VALUE_AREA_BREAKOUT_SHORT_HTF" : "VALUE_AREA_BREAKOUT_SHORT_DAILY";
				return htf ? "VAL_REJECTION_HTF" : "VAL_REJECTION_DAILY";
			}

			if (level == "LVL_VAH")
			{
				if (continuationEvent && dir > 0) return htf ? "VALUE_AREA_BREAKOUT_LONG_HTF" : "VALUE_AREA_BREAKOUT_LONG_DAILY";
				return htf ? "VAH_REJECTION_HTF" : "VAH_REJECTION_DAILY";
			}

			if (level == "LVL_VWAP") return htf ? "VWAP_REACTION_HTF" : "VWAP_REACTION_DAILY";
			if (level == "LVL_VWAP_BAND") return htf ? "VWAP_BAND_REACTION_HTF" : "VWAP_BAND_REACTION_DAILY";

			return "FAMILY_OTHER";
		}

		#endregion
	}
}
