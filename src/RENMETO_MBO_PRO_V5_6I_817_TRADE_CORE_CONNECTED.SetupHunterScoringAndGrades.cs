/*
 * Grades one bar snapshot at a time with three rule sets layered on shared helpers, by upper-cased
 * substring or prefix tests on its reaction, event-stack key, recovered-edge tag and setup names.
 * The first set adds points to a 0–100 score and turns it into a grade, marker text, action and
 * reason string. The second names the setup through an ordered chain of checks, then scores and
 * grades that name and picks an entry model. The third does the same with its own classes, weights
 * and sweep and efficiency terms. Grade, action and marker methods call the score and name methods
 * again, so each recomputes from the snapshot rather than sharing cached state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
using SharpDX.Direct2D1;

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		#region Trader v1.5.44 Good Setup Score
		/// <summary>
		/// Returns 0 for a null snapshot or any blocker other than "OK", otherwise sums independent
		/// bonuses and clamps to 0–100. Each reaction test is its own if, so a reaction holding
		/// several tags collects each bonus. Example: a named setup (25), REJECT_DIRTY_RETEST (32),
		/// ABS_MEDIUM (20) and STACK_STRONG (16) give 93.
		/// </summary>
		private double V154GoodSetupScore(BarOfSnapshot snap)
		{
			if (snap == null)
				return 0.0;

			if (V154ExecutionBlocker(snap) != "OK")
				return 0.0;

			double score = 0.0;

			string setup = V154GoodSetupName(snap);
			string reaction = V153ReactionV3(snap).ToUpperInvariant();
			string ev = V153EventStackKey(snap).ToUpperInvariant();
			string rk = V154RecoveredEdgeTag(snap).ToUpperInvariant();

			if (setup.IndexOf("NO_SETUP") < 0)
				score += 25.0;

			if (reaction.IndexOf("REJECT_CLEAN") >= 0)
				score += 28.0;

			if (reaction.IndexOf("REJECT_DIRTY_RETEST") >= 0)
				score += 32.0;

			if (reaction.IndexOf("REJECT_FLOW_DELTA") >= 0)
				score += 24.0;

			// These are substring tests, so plain "ABS" also matches "ABS_ELITE"; the else-if
			// keeps the 12-point tier for keys that carry only the weaker form.
			if (ev.IndexOf("ABS_ELITE") >= 0 || ev.IndexOf("ABS_MEDIUM") >= 0)
				score += 20.0;
			else if (ev.IndexOf("ABS") >= 0)
				score += 12.0;

			if (ev.IndexOf("STACK_STRONG") >= 0 || ev.IndexOf("STACK_MEDIUM") >= 0 || ev.IndexOf("DLAD_STRONG") >= 0)
				score += 16.0;

			if (ev.IndexOf("A_ELITE") >= 0 || ev.IndexOf("A_STRONG") >= 0 || ev.IndexOf("A_MEDIUM") >= 0)
				score += 8.0;

			if (rk.StartsWith("NM_") || rk.StartsWith("NW_") || rk.StartsWith("M_") || rk.StartsWith("W_"))
				score += 12.0;

			if (V154MissingEdgeStatus(snap) == "EDGE_RECOVERED")
				score += 8.0;

			int tradeCount = V153FamilyEventTrades(snap);
			double win = V153FamilyEventWinRate(snap);
			double pf = V153FamilyEventPF(snap);

			// Family statistics count only once at least 30 trades exist, so a high win rate or
			// profit factor from a small sample adds nothing.
			if (tradeCount >= 30 && win >= 65.0)
				score += 10.0;

			if (tradeCount >= 30 && pf >= 1.35)
				score += 8.0;

			// Raw points can exceed 100 when many bonuses stack, so the clamp keeps the score in
			// the 0–100 range the grade thresholds expect.
			return Math.Max(0.0, Math.Min(100.0, score));
		}
		#endregion

		#region Trader v1.5.44 Good Setup Logic
		/// <summary>
		/// Null and blocked snapshots get their own grades before any scoring. After that the score
		/// bands are 85, 70, 55 and 35, so the 93 from the score example grades GRADE_A_PLUS and 40
		/// grades GRADE_C_RESEARCH.
		/// </summary>
		private string V154GoodSetupGrade(BarOfSnapshot snap)
		{
			if (snap == null)
				return "GRADE_NONE";

			if (V154ExecutionBlocker(snap) != "OK")
				return "GRADE_BLOCKED";

			double s = V154GoodSetupScore(snap);

			if (s >= 85.0)
				return "GRADE_A_PLUS";

			if (s >= 70.0)
				return "GRADE_A";

			if (s >= 55.0)
				return "GRADE_B_TEST";

			if (s >= 35.0)
				return "GRADE_C_RESEARCH";

			return "GRADE_IGNORE";
		}
		#endregion

		#region Trader v1.5.44 Chart Marker Text
		/// <summary>
		/// Returns an empty string when there is no snapshot or no setup; otherwise it builds "AK",
		/// a direction letter, a shortened setup name and the grade with its prefix removed.
		/// Example: "SETUP_VA_REJECTION_RETEST" on a short bar graded A_PLUS becomes "AK S
		/// VA_REJ_RT A_PLUS".
		/// </summary>
		private string V154SetupMarkerText(BarOfSnapshot snap)
		{
			if (snap == null)
				return "";

			string setup = V154GoodSetupName(snap);

			if (setup.IndexOf("NO_SETUP") >= 0)
				return "";

			// A positive research direction gives "L", a negative one "S", and zero gives "?".
			string dir = V153ResearchDirection(snap) > 0 ? "L" : V153ResearchDirection(snap) < 0 ? "S" : "?";

			string short0 = setup;
			short0 = short0.Replace("SETUP_", "");
			short0 = short0.Replace("REJECTION", "REJ");
			short0 = short0.Replace("REVERSION", "REV");
			short0 = short0.Replace("REACTION", "RX");
			short0 = short0.Replace("RETEST", "RT");

			// The shortened name is cut to 22 characters to bound the marker width; the grade
			// suffix is appended after the cut and is never truncated.
			if (short0.Length > 22)
				short0 = short0.Substring(0, 22);

			return "AK " + dir + " " + short0 + " " + V154GoodSetupGrade(snap).Replace("GRADE_", "");
		}
		#endregion

		#region Trader v1.5.44 Chart Ready
		/// <summary>
		/// Only grades A_PLUS, A and B_TEST count as ready. A null snapshot grades GRADE_NONE, so
		/// it returns false.
		/// </summary>
		private bool V154ChartReady(BarOfSnapshot snap)
		{
			string g = V154GoodSetupGrade(snap);
			return g == "GRADE_A_PLUS" || g == "GRADE_A" || g == "GRADE_B_TEST";
		}
		#endregion

		#region Trader v1.5.44 Action Tag
		/// <summary>
		/// A non-"OK" blocker is passed through with a "V154_" prefix before any grading, so the
		/// blocker value itself names the action.
		/// </summary>
		private string V154Action(BarOfSnapshot snap)
		{
			string blocker = V154ExecutionBlocker(snap);
			if (blocker != "OK")
				return "V154_" + blocker;

			string grade = V154GoodSetupGrade(snap);

			if (grade == "GRADE_A_PLUS")
				return "V154_FORWARD_A_PLUS_MARK";

			if (grade == "GRADE_A")
				return "V154_FORWARD_A_MARK";

			if (grade == "GRADE_B_TEST")
				return "V154_TEST_B_MARK";

			if (grade == "GRADE_C_RESEARCH")
				return "V154_RESEARCH_COLLECT";

			return "V154_IGNORE";
		}
		#endregion

		#region Trader v1.5.44 Reason String
		/// <summary>
		/// Builds a pipe-separated key=value trace of every first-set input and output. The tag and
		/// marker pass through CsvSafe; the other fields are appended as they are.
		/// </summary>
		private string V154Reason(BarOfSnapshot snap)
		{
			if (snap == null)
				return "NO_SNAP";

			// Dist and Score are rounded to one decimal place before conversion to text.
			return
				"RecoveredEdge=" + CsvSafe(V154RecoveredEdgeTag(snap)) +
				"|Dist=" + Math.Round(V154RecoveredEdgeDistance(snap), 1).ToString() +
				"|Status=" + V154MissingEdgeStatus(snap) +
				"|Blocker=" + V154ExecutionBlocker(snap) +
				"|Setup=" + V154GoodSetupName(snap) +
				"|Grade=" + V154GoodSetupGrade(snap) +
				"|Score=" + Math.Round(V154GoodSetupScore(snap), 1).ToString() +
				"|Marker=" + CsvSafe(V154SetupMarkerText(snap)) +
				"|V153Rank=" + V153Rank(snap) +
				"|V153Action=" + V153Action(snap);
		}
		#endregion

		#region Trader v1.5.55 Setup Hunter Logic
		/// <summary>
		/// Any reaction containing ACCEPT_OR_BREAK_FAIL counts as bad; the second-set score returns
		/// 0 for it before looking at the name.
		/// </summary>
		private bool V155IsBadReaction(BarOfSnapshot snap)
		{
			string r = V153ReactionV3(snap).ToUpperInvariant();
			return r.IndexOf("ACCEPT_OR_BREAK_FAIL") >= 0;
		}
		#endregion

		#region Trader v1.5.55 Flow Check
		/// <summary>
		/// Flow counts as present when any one listed token appears anywhere in the event key. "A_"
		/// is a substring test, so it matches wherever those two characters occur in the key.
		/// </summary>
		private bool V155HasGoodFlow(BarOfSnapshot snap)
		{
			string ev = V153EventStackKey(snap).ToUpperInvariant();

			if (ev.IndexOf("ABS") >= 0)
				return true;

			if (ev.IndexOf("STACK") >= 0)
				return true;

			if (ev.IndexOf("DLAD") >= 0)
				return true;

			if (ev.IndexOf("AGG_FAIL") >= 0)
				return true;

			if (ev.IndexOf("A_") >= 0 || ev.IndexOf("A+") >= 0)
				return true;

			return false;
		}
		#endregion

		#region Trader v1.5.55 Core Family Check
		/// <summary>
		/// True when the first-set setup name contains any core auction family. Each test returns
		/// at once, so the order does not change the result.
		/// </summary>
		private bool V155HasCoreAuctionFamily(BarOfSnapshot snap)
		{
			string g = V154GoodSetupName(snap).ToUpperInvariant();

			if (g.IndexOf("POC_REVERSION") >= 0)
				return true;

			if (g.IndexOf("VA_REJECTION") >= 0)
				return true;

			if (g.IndexOf("HTF_VWAP_REACTION") >= 0)
				return true;

			if (g.IndexOf("VWAP_REACTION") >= 0)
				return true;

			if (g.IndexOf("HVN_BOUNCE") >= 0)
				return true;

			if (g.IndexOf("RECOVERED_EDGE") >= 0)
				return true;

			if (g.IndexOf("3DRIVE") >= 0)
				return true;

			return false;
		}
		#endregion

		#region Trader v1.5.55 HTF Recovered Edge Check
		/// <summary>
		/// A recovered status or a monthly, weekly, N-prefixed or PRE_ prefixed tag counts.
		/// StartsWith is used, so "NM_" and "NW_" need their own tests because they do not begin
		/// with "M_" or "W_".
		/// </summary>
		private bool V155IsHtfOrRecoveredEdge(BarOfSnapshot snap)
		{
			string rk = V154RecoveredEdgeTag(snap).ToUpperInvariant();

			if (V154MissingEdgeStatus(snap).ToUpperInvariant() == "EDGE_RECOVERED")
				return true;

			if (rk.StartsWith("M_") || rk.StartsWith("W_") || rk.StartsWith("NM_") || rk.StartsWith("NW_"))
				return true;

			if (rk.StartsWith("PRE_M") || rk.StartsWith("PRE_W"))
				return true;

			return false;
		}
		#endregion

		#region Trader v1.5.55 Setup Hunter Name
		/// <summary>
		/// Returns the first matching name in a fixed order: three blocker substrings, then missing
		/// flow, then family-plus-retest pairs, then the 3DRIVE and auction-reject cases, and
		/// finally a generic retest or research-only name. Blocker values other than those three
		/// continue on to classification.
		/// </summary>
		private string V155SetupHunterName(BarOfSnapshot snap)
		{
			if (snap == null)
				return "HUNTER_NO_SNAP";

			string blocker = V154ExecutionBlocker(snap).ToUpperInvariant();

			if (blocker.IndexOf("ACCEPT_OR_BREAK_FAIL") >= 0)
				return "HUNTER_BLOCK_ACCEPT_BREAK";

			if (blocker.IndexOf("VALUE_AREA_BREAKOUT") >= 0)
				return "HUNTER_RESEARCH_VALUE_BREAKOUT";

			if (blocker.IndexOf("NO_FLOW") >= 0)
				return "HUNTER_BLOCK_NO_FLOW";

			string good = V154GoodSetupName(snap).ToUpperInvariant();
			string reaction = V153ReactionV3(snap).ToUpperInvariant();

			// "RETEST" is a substring test, so REJECT_DIRTY_RETEST also counts as a retest here.
			bool retest = reaction.IndexOf("RETEST") >= 0;
			bool clean = reaction.IndexOf("REJECT_CLEAN") >= 0;
			bool delta = reaction.IndexOf("REJECT_FLOW_DELTA") >= 0;
			bool flowOk = V155HasGoodFlow(snap);
			bool auctionOk = V155HasCoreAuctionFamily(snap);
			bool htfOk = V155IsHtfOrRecoveredEdge(snap);

			// Every later branch needs flow, so none of the family names can be returned without
			// it.
			if (!flowOk)
				return "HUNTER_RESEARCH_NEEDS_FLOW";

			if (good.IndexOf("POC_REVERSION") >= 0 && retest)
			{
				if (!htfOk) return "HUNTER_POC_REVERSION_RETEST";
				return "HUNTER_POC_REVERSION_HTF_RETEST";
			}

			if (good.IndexOf("VA_REJECTION") >= 0 && retest)
			{
				if (!htfOk) return "HUNTER_VA_REJECTION_RETEST";
				return "HUNTER_VA_REJECTION_HTF_RETEST";
			}

			// HTF_VWAP_REACTION must be tested before VWAP_REACTION, because the shorter tag is a
			// substring of the longer one and would claim those setups first.
			if (good.IndexOf("HTF_VWAP_REACTION") >= 0 && retest)
				return "HUNTER_HTF_VWAP_REACTION_RETEST";

			if (good.IndexOf("VWAP_REACTION") >= 0 && retest)
			{
				if (!htfOk) return "HUNTER_VWAP_REACTION_RETEST";
				return "HUNTER_VWAP_REACTION_HTF_RETEST";
			}

			if (good.IndexOf("HVN_BOUNCE") >= 0 && retest)
			{
				if (!htfOk) return "HUNTER_HVN_BOUNCE_RETEST";
				return "HUNTER_HVN_BOUNCE_HTF_RETEST";
			}

			if (good.IndexOf("RECOVERED_EDGE") >= 0 && retest)
				return "HUNTER_RECOVERED_EDGE_RETEST";

			if (good.IndexOf("3DRIVE") >= 0 && (retest || clean || delta))
				return "HUNTER_3DRIVE_PRZ_FLOW_REACTION";

			if (auctionOk && clean)
				return "HUNTER_CLEAN_REJECT_RESEARCH";

			if (auctionOk && delta)
				return "HUNTER_FLOW_DELTA_REJECT_RESEARCH";

			if (retest && flowOk)
			{
				if (!htfOk) return "HUNTER_GENERIC_RETEST";
				return "HUNTER_GENERIC_HTF_RETEST";
			}

			return "HUNTER_RESEARCH_ONLY";
		}
		#endregion

		#region Trader v1.5.55 Setup Hunter Score
		/// <summary>
		/// Returns 0 for a null snapshot, a bad reaction or a blocked name; otherwise it adds
		/// bonuses, subtracts penalties and clamps to 0–100. Example: an HTF VA rejection retest
		/// name (20), REJECT_DIRTY_RETEST (34), ABS_ELITE (26), STACK_STRONG (18) and an HTF edge
		/// (12) total 110, which clamps to 100.
		/// </summary>
		private double V155SetupHunterScore(BarOfSnapshot snap)
		{
			if (snap == null)
				return 0.0;

			if (V155IsBadReaction(snap))
				return 0.0;

			string name = V155SetupHunterName(snap).ToUpperInvariant();

			if (name.IndexOf("BLOCK") >= 0)
				return 0.0;

			double s = 0.0;

			string reaction = V153ReactionV3(snap).ToUpperInvariant();
			string ev = V153EventStackKey(snap).ToUpperInvariant();
			string rk = V154RecoveredEdgeTag(snap).ToUpperInvariant();
			string good = V154GoodSetupName(snap).ToUpperInvariant();

			// Every non-null name starts with "HUNTER_", so this grants 20 to each name except
			// HUNTER_RESEARCH_ONLY.
			if (name.IndexOf("HUNTER_") == 0 && name.IndexOf("RESEARCH_ONLY") < 0)
				s += 20.0;

			if (reaction.IndexOf("REJECT_DIRTY_RETEST") >= 0)
				s += 34.0;

			if (reaction.IndexOf("REJECT_CLEAN") >= 0)
				s += 18.0;

			if (reaction.IndexOf("REJECT_FLOW_DELTA") >= 0)
				s += 20.0;

			if (ev.IndexOf("ABS_ELITE") >= 0)
				s += 26.0;
			else if (ev.IndexOf("ABS_MEDIUM") >= 0 || ev.IndexOf("ABS_STRONG") >= 0)
				s += 22.0;
			else if (ev.IndexOf("ABS") >= 0)
				s += 14.0;

			if (ev.IndexOf("STACK_STRONG") >= 0 || ev.IndexOf("STACK_MEDIUM") >= 0)
				s += 18.0;

			if (ev.IndexOf("DLAD_STRONG") >= 0)
				s += 12.0;

			if (ev.IndexOf("AGG_FAIL") >= 0)
				s += 12.0;

			if (ev.IndexOf("A_") >= 0 || ev.IndexOf("A+") >= 0)
				s += 7.0;

			if (V155IsHtfOrRecoveredEdge(snap))
				s += 12.0;

			if (rk.IndexOf("POC") >= 0 || rk.IndexOf("VAL") >= 0 || rk.IndexOf("VAH") >= 0)
				s += 8.0;

			// The value-breakout penalty looks at the first-set setup name, not at the blocker.
			if (good.IndexOf("VALUE_AREA_BREAKOUT") >= 0)
				s -= 35.0;

			// Any name containing RESEARCH loses 15, including the clean-reject and flow-delta
			// research names, the needs-flow name and the value-breakout name.
			if (name.IndexOf("RESEARCH") >= 0)
				s -= 15.0;

			return Math.Max(0.0, Math.Min(100.0, s));
		}
		#endregion

		#region Trader v1.5.55 Setup Hunter Grade
		/// <summary>
		/// Blocked names and the value-breakout name are graded before scoring, so their score
		/// never matters. Other names use bands of 88, 74, 60 and 45.
		/// </summary>
		private string V155SetupHunterGrade(BarOfSnapshot snap)
		{
			if (snap == null)
				return "HUNTER_GRADE_NONE";

			string name = V155SetupHunterName(snap).ToUpperInvariant();

			if (name.IndexOf("BLOCK") >= 0)
				return "HUNTER_BLOCKED";

			if (name.IndexOf("RESEARCH_VALUE_BREAKOUT") >= 0)
				return "HUNTER_RESEARCH_ONLY";

			double s = V155SetupHunterScore(snap);

			if (s >= 88.0)
				return "HUNTER_A_PLUS";

			if (s >= 74.0)
				return "HUNTER_A";

			if (s >= 60.0)
				return "HUNTER_B_FORWARD";

			if (s >= 45.0)
				return "HUNTER_C_RESEARCH";

			return "HUNTER_IGNORE";
		}
		#endregion

		#region Trader v1.5.55 Entry Model
		/// <summary>
		/// Only A_PLUS and A grades pick a waiting entry. A retest is checked before REJECT_CLEAN,
		/// so a reaction holding both waits for retest confirmation.
		/// </summary>
		private string V155EntryModel(BarOfSnapshot snap)
		{
			if (snap == null)
				return "ENTRY_NONE";

			string g = V155SetupHunterGrade(snap);
			string r = V153ReactionV3(snap).ToUpperInvariant();

			if (g == "HUNTER_A_PLUS" || g == "HUNTER_A")
			{
				if (r.IndexOf("RETEST") >= 0)
					return "ENTRY_WAIT_RETEST_CONFIRM";

				if (r.IndexOf("REJECT_CLEAN") >= 0)
					return "ENTRY_WAIT_MICRO_PULLBACK";

				return "ENTRY_WAIT_FLOW_CONFIRM";
			}

			if (g == "HUNTER_B_FORWARD")
				return "ENTRY_FORWARD_TEST_ONLY";

			return "ENTRY_RESEARCH_ONLY";
		}
		#endregion

		#region Trader v1.5.55 Marker Text
		/// <summary>
		/// Markers are produced only for A_PLUS, A and B_FORWARD grades. Example:
		/// HUNTER_VA_REJECTION_HTF_RETEST graded A on a long bar becomes "AK L VA_REJ_HTF_RT A".
		/// </summary>
		private string V155MarkerText(BarOfSnapshot snap)
		{
			if (snap == null)
				return "";

			string g = V155SetupHunterGrade(snap);

			if (g != "HUNTER_A_PLUS" && g != "HUNTER_A" && g != "HUNTER_B_FORWARD")
				return "";

			string dir = V153ResearchDirection(snap) > 0 ? "L" : V153ResearchDirection(snap) < 0 ? "S" : "?";

			string short0 = V155SetupHunterName(snap);
			short0 = short0.Replace("HUNTER_", "");
			short0 = short0.Replace("REVERSION", "REV");
			short0 = short0.Replace("REJECTION", "REJ");
			short0 = short0.Replace("REACTION", "RX");
			short0 = short0.Replace("RETEST", "RT");

			// The shortened name is capped at 20 characters before the grade is appended.
			if (short0.Length > 20)
				short0 = short0.Substring(0, 20);

			string mg = g.Replace("HUNTER_", "");

			return "AK " + dir + " " + short0 + " " + mg;
		}
		#endregion

		#region Trader v1.5.55 Action
		/// <summary>
		/// Maps each second-set grade to a fixed action; HUNTER_IGNORE and any unlisted grade fall
		/// to V155_IGNORE.
		/// </summary>
		private string V155Action(BarOfSnapshot snap)
		{
			string g = V155SetupHunterGrade(snap);

			if (g == "HUNTER_A_PLUS")
				return "V155_MARK_A_PLUS";

			if (g == "HUNTER_A")
				return "V155_MARK_A";

			if (g == "HUNTER_B_FORWARD")
				return "V155_FORWARD_TEST_B";

			if (g == "HUNTER_C_RESEARCH")
				return "V155_COLLECT_RESEARCH";

			if (g == "HUNTER_RESEARCH_ONLY")
				return "V155_RESEARCH_ONLY";

			if (g == "HUNTER_BLOCKED")
				return "V155_BLOCK";

			return "V155_IGNORE";
		}
		#endregion

		#region Trader v1.5.55 Reason
		/// <summary>
		/// The trace runs every second-set output and its raw inputs through CsvSafe, except the
		/// rounded score.
		/// </summary>
		private string V155Reason(BarOfSnapshot snap)
		{
			if (snap == null)
				return "NO_SNAP";

			return
				"Name=" + CsvSafe(V155SetupHunterName(snap)) +
				"|Grade=" + CsvSafe(V155SetupHunterGrade(snap)) +
				"|Score=" + Math.Round(V155SetupHunterScore(snap), 1).ToString() +
				"|Entry=" + CsvSafe(V155EntryModel(snap)) +
				"|Marker=" + CsvSafe(V155MarkerText(snap)) +
				"|V154=" + CsvSafe(V154GoodSetupName(snap)) +
				"|Rx=" + CsvSafe(V153ReactionV3(snap)) +
				"|Event=" + CsvSafe(V153EventStackKey(snap)) +
				"|Edge=" + CsvSafe(V154RecoveredEdgeTag(snap));
		}
		#endregion

		#region Trader v1.5.56 Only Sweep Guard
		/// <summary>
		/// True only when the key holds "SWP" and none of the tokens that V155HasGoodFlow also
		/// accepts.
		/// </summary>
		private bool V156IsOnlySweepFlow(BarOfSnapshot snap)
		{
			string ev = V153EventStackKey(snap).ToUpperInvariant();

			bool stacked =
				ev.IndexOf("ABS") >= 0 ||
				ev.IndexOf("STACK") >= 0 ||
				ev.IndexOf("DLAD") >= 0 ||
				ev.IndexOf("A_") >= 0 ||
				ev.IndexOf("A+") >= 0 ||
				ev.IndexOf("AGG_FAIL") >= 0;

			return ev.IndexOf("SWP") >= 0 && !stacked;
		}
		#endregion

		#region Trader v1.5.56 Setup Class
		/// <summary>
		/// Follows the same order as the second-set naming, with two differences. A NO_FLOW blocker
		/// yields a collect class rather than a block, and the older family name can also produce
		/// the flow-reject and 3DRIVE classes.
		/// </summary>
		private string V156SetupClass(BarOfSnapshot snap)
		{
			if (snap == null)
				return "V156_NO_SNAP";

			string blocker = V154ExecutionBlocker(snap).ToUpperInvariant();

			if (blocker.IndexOf("ACCEPT_OR_BREAK_FAIL") >= 0)
				return "V156_BLOCK_ACCEPT_BREAK";

			if (blocker.IndexOf("VALUE_AREA_BREAKOUT") >= 0)
				return "V156_RESEARCH_VALUE_BREAKOUT_ONLY";

			if (blocker.IndexOf("NO_FLOW") >= 0)
				return "V156_COLLECT_NEEDS_FLOW";

			string good = V154GoodSetupName(snap).ToUpperInvariant();
			string old = V150SetupFamilyV2(snap).ToUpperInvariant();
			string reaction = V153ReactionV3(snap).ToUpperInvariant();

			bool retest = reaction.IndexOf("RETEST") >= 0;
			bool clean = reaction.IndexOf("REJECT_CLEAN") >= 0;
			bool delta = reaction.IndexOf("REJECT_FLOW_DELTA") >= 0;

			bool flowOk = V155HasGoodFlow(snap);
			bool auctionOk = V155HasCoreAuctionFamily(snap);
			bool htfOk = V155IsHtfOrRecoveredEdge(snap);

			if (!flowOk)
				return "V156_COLLECT_NEEDS_FLOW";

			if (good.IndexOf("POC_REVERSION") >= 0 && retest)
				return "V156_POC_REVERSION_RETEST";

			if (good.IndexOf("VA_REJECTION") >= 0 && retest)
				return "V156_VA_REJECTION_RETEST";

			if (good.IndexOf("HTF_VWAP_REACTION") >= 0 && retest)
				return "V156_HTF_VWAP_REACTION_RETEST";

			if (good.IndexOf("VWAP_REACTION") >= 0 && retest)
				return "V156_VWAP_REACTION_RETEST";

			if (good.IndexOf("HVN_BOUNCE") >= 0 && retest)
				return "V156_HVN_BOUNCE_RETEST";

			// A FLOW_REJECT_RETEST setup qualifies without a retest; a FLOW_REACTION_NO_EDGE
			// family qualifies only with one.
			if (good.IndexOf("FLOW_REJECT_RETEST") >= 0 || (old.IndexOf("FLOW_REACTION_NO_EDGE") >= 0 && retest))
				return "V156_FLOW_REJECT_RETEST";

			if ((good.IndexOf("3DRIVE") >= 0 || old.IndexOf("3DRIVE") >= 0) && (retest || clean || delta))
				return "V156_3DRIVE_PRZ_REACTION";

			if (clean && auctionOk)
				return "V156_CLEAN_REJECT_SCALP";

			if (delta && auctionOk)
				return "V156_FLOW_DELTA_REJECT";

			if (retest)
			{
				if (!htfOk)
					return "V156_GENERIC_RETEST";

				return "V156_GENERIC_HTF_RETEST";
			}

			return "V156_COLLECT_RESEARCH";
		}
		#endregion

		#region Trader v1.5.56 Setup Score
		/// <summary>
		/// Block classes score 0 and value-breakout classes a fixed 5. All others sum ladders where
		/// only the first matching tier counts, add the sweep, efficiency and edge terms, and
		/// clamp. Example: REJECT_CLEAN (30), a VA rejection class (20), ABS_STRONG (21) and
		/// STACK_MEDIUM (18) total 89.
		/// </summary>
		private double V156SetupScore(BarOfSnapshot snap)
		{
			if (snap == null)
				return 0.0;

			string cls = V156SetupClass(snap).ToUpperInvariant();

			if (cls.IndexOf("BLOCK") >= 0)
				return 0.0;

			if (cls.IndexOf("VALUE_BREAKOUT") >= 0)
				return 5.0;

			string reaction   = V153ReactionV3(snap).ToUpperInvariant();
			string ev         = V153EventStackKey(snap).ToUpperInvariant();
			string eff        = V151DeltaEfficiencyClass(snap).ToUpperInvariant();
			string rk         = V154RecoveredEdgeTag(snap).ToUpperInvariant();
			string missingEdge = V154MissingEdgeStatus(snap).ToUpperInvariant();

			double s = 0.0;

			// ── Reaction ──────────────────────────────────────────────────────────────
			if      (reaction.IndexOf("REJECT_DIRTY_RETEST") >= 0) s += 34.0;
			else if (reaction.IndexOf("REJECT_CLEAN")       >= 0) s += 30.0;
			else if (reaction.IndexOf("REJECT_FLOW_DELTA")  >= 0) s += 26.0;
			else if (reaction.IndexOf("FLOW_WATCH")         >= 0) s += 10.0;

			// ── Setup class ───────────────────────────────────────────────────────────
			if      (cls.IndexOf("HTF_VWAP")       >= 0) s += 22.0;
			else if (cls.IndexOf("VA_REJECTION")   >= 0) s += 20.0;
			else if (cls.IndexOf("POC_REVERSION")  >= 0) s += 18.0;
			else if (cls.IndexOf("VWAP_REACTION")  >= 0) s += 17.0;
			else if (cls.IndexOf("3DRIVE")         >= 0) s += 17.0;
			else if (cls.IndexOf("HVN_BOUNCE")     >= 0) s += 15.0;
			else if (cls.IndexOf("FLOW_REJECT")    >= 0) s += 13.0;
			else if (cls.IndexOf("GENERIC_HTF")    >= 0) s += 10.0;
			else if (cls.IndexOf("GENERIC")        >= 0) s +=  7.0;

			// ── MBO event strength ────────────────────────────────────────────────────
			// ABS ladder
			if      (ev.IndexOf("ABS_ELITE")  >= 0) s += 25.0;
			else if (ev.IndexOf("ABS_STRONG") >= 0 || ev.IndexOf("ABS_MEDIUM") >= 0) s += 21.0;
			else if (ev.IndexOf("ABS_WEAK")   >= 0 || ev.IndexOf("ABS") >= 0) s += 15.0;

			// STACK
			if      (ev.IndexOf("STACK_STRONG") >= 0) s += 22.0;
			else if (ev.IndexOf("STACK_MEDIUM") >= 0) s += 18.0;
			else if (ev.IndexOf("STACK")        >= 0) s += 12.0;

			// DELTA LADDER
			if      (ev.IndexOf("DLAD_STRONG") >= 0) s += 13.0;
			else if (ev.IndexOf("DLAD_MEDIUM") >= 0) s += 8.0;

			// A aggression
			if      (ev.IndexOf("A_ELITE") >= 0 || ev.IndexOf("A_STRONG") >= 0) s += 12.0;
			else if (ev.IndexOf("A_MEDIUM") >= 0 || ev.IndexOf("A_WEAK") >= 0 || ev.IndexOf("A_") >= 0 || ev.IndexOf("A+") >= 0) s += 8.0;

			// ICE bonus
			if      (ev.IndexOf("ICE_STRONG") >= 0) s += 7.0;
			else if (ev.IndexOf("ICE")        >= 0) s += 4.0;

			// ── Anti-sweep guard ──────────────────────────────────────────────────────
			if (V156IsOnlySweepFlow(snap)) s -= 18.0;
			// This stacks with the only-sweep penalty, so a SWP_STRONG key with no other flow
			// token loses 28 in total.
			if (ev.IndexOf("SWP_STRONG") >= 0 && ev.IndexOf("ABS") < 0 && ev.IndexOf("STACK") < 0) s -= 10.0;

			// ── Efficiency ────────────────────────────────────────────────────────────
			if      (eff.IndexOf("REVERSAL_CONFIRM_STRONG")     >= 0) s += 12.0;
			else if (eff.IndexOf("CONTINUATION_CONFIRM_STRONG") >= 0) s += 10.0;
			else if (eff.IndexOf("AGGRESSION_FAILED_ELITE")     >= 0) s += 10.0;
			else if (eff.IndexOf("AGGRESSION_FAILED")           >= 0) s +=  7.0;
			else if (eff.IndexOf("LOW_EFFORT_RESULT")           >= 0) s +=  5.0;
			else if (eff.IndexOf("LIGHT")                       >= 0) s -=  3.0;

			// ── HTF / Recovered edge ──────────────────────────────────────────────────
			if (V155IsHtfOrRecoveredEdge(snap)) s += 10.0;
			// Monthly-style prefixes take precedence over weekly ones, and this adds to the 10
			// points already given for any HTF or recovered edge.
			if (rk.StartsWith("M_") || rk.StartsWith("NM_") || rk.StartsWith("PRE_M")) s += 8.0;
			else if (rk.StartsWith("W_") || rk.StartsWith("NW_") || rk.StartsWith("PRE_W")) s += 6.0;
			// POC, VAL and VAH are substring tests on the tag, so they add 6 wherever they appear
			// in it.
			if (rk.IndexOf("POC") >= 0 || rk.IndexOf("VAL") >= 0 || rk.IndexOf("VAH") >= 0) s += 6.0;
			// This compares the exact status, so only the exact EDGE_MISSING_AUDIT value is
			// penalised.
			if (missingEdge == "EDGE_MISSING_AUDIT") s -= 8.0;

			return Math.Max(0.0, Math.Min(100.0, s));
		}
		#endregion

		#region Trader v1.5.56 Setup Grade
		/// <summary>
		/// Block, value-breakout and needs-flow classes are graded before the score is read. Other
		/// classes use bands of 88, 76, 64 and 50, so the 89 from the score example grades
		/// V156_A_PLUS.
		/// </summary>
		private string V156SetupGrade(BarOfSnapshot snap)
		{
			if (snap == null) return "V156_NONE";
			string cls = V156SetupClass(snap).ToUpperInvariant();
			if (cls.IndexOf("BLOCK")       >= 0) return "V156_BLOCK";
			if (cls.IndexOf("VALUE_BREAKOUT") >= 0) return "V156_RESEARCH_ONLY";
			if (cls.IndexOf("NEEDS_FLOW") >= 0) return "V156_COLLECT_FLOW";
			double s = V156SetupScore(snap);
			if (s >= 88.0) return "V156_A_PLUS";
			if (s >= 76.0) return "V156_A";
			if (s >= 64.0) return "V156_B_FORWARD";
			if (s >= 50.0) return "V156_C_LAB";
			return "V156_IGNORE";
		}
		#endregion

		#region Trader v1.5.56 Entry Model
		/// <summary>
		/// An A or A_PLUS grade whose reaction has none of the three listed tags falls through the
		/// B and C checks and returns ENTRY_NONE.
		/// </summary>
		private string V156EntryModel(BarOfSnapshot snap)
		{
			string g  = V156SetupGrade(snap);
			string r  = V153ReactionV3(snap).ToUpperInvariant();

			if (g == "V156_A_PLUS" || g == "V156_A")
			{
				if (r.IndexOf("RETEST") >= 0) return "ENTRY_RETEST_CONFIRM_ONLY";
				if (r.IndexOf("REJECT_CLEAN") >= 0) return "ENTRY_MICRO_PULLBACK_ONLY";
				if (r.IndexOf("REJECT_FLOW_DELTA") >= 0) return "ENTRY_FLOW_DELTA_CONFIRM";
			}

			if (g == "V156_B_FORWARD") return "ENTRY_FORWARD_TEST_ONLY";
			if (g == "V156_C_LAB") return "ENTRY_LAB_ONLY";
			return "ENTRY_NONE";
		}
		#endregion

		#region Trader v1.5.56 Short Setup Code
		/// <summary>
		/// A null class is treated as empty and returns "SETUP". HTF_VWAP is tested before
		/// VWAP_REACTION and GENERIC_HTF before GENERIC, so the longer class names get their own
		/// codes.
		/// </summary>
		private string V160ShortSetupCode(string setupClass)
		{
			string s = (setupClass ?? string.Empty).ToUpperInvariant();
			if (s.IndexOf("POC_REVERSION") >= 0) return "POC-RT";
			if (s.IndexOf("VA_REJECTION") >= 0) return "VA-RT";
			if (s.IndexOf("HTF_VWAP") >= 0) return "HVW-RT";
			if (s.IndexOf("VWAP_REACTION") >= 0) return "VW-RT";
			if (s.IndexOf("FLOW_REJECT") >= 0) return "FL-RT";
			if (s.IndexOf("HVN_BOUNCE") >= 0) return "HVN-RT";
			if (s.IndexOf("3DRIVE") >= 0) return "3D-PRZ";
			if (s.IndexOf("CLEAN_REJECT") >= 0) return "CLN-RJ";
			if (s.IndexOf("FLOW_DELTA") >= 0) return "FD-RJ";
			if (s.IndexOf("GENERIC_HTF") >= 0) return "HTF-RT";
			if (s.IndexOf("GENERIC") >= 0) return "GEN-RT";
			return "SETUP";
		}
		/// <summary>
		/// Builds one code per ladder in a fixed order, each with a leading "+"; within each ladder
		/// the first tier listed wins. Example: ABS_STRONG with DLAD_STRONG builds "+ABSs+DLADs".
		/// </summary>
		private string V160ShortEventCode(BarOfSnapshot snap)
		{
			string ev = V153EventStackKey(snap).ToUpperInvariant();
			string x = string.Empty;

			// ABS ladder
			if      (ev.IndexOf("ABS_ELITE")  >= 0) x += "+ABSe";
			else if (ev.IndexOf("ABS_STRONG") >= 0) x += "+ABSs";
			else if (ev.IndexOf("ABS_MEDIUM") >= 0) x += "+ABSm";

			// STACK
			if      (ev.IndexOf("STACK_STRONG") >= 0) x += "+STKs";
			else if (ev.IndexOf("STACK_MEDIUM") >= 0) x += "+STKm";
			else if (ev.IndexOf("STACK_ELITE")  >= 0) x += "+STKe";

			// DELTA LADDER
			if (ev.IndexOf("DLAD_STRONG") >= 0) x += "+DLADs";

			// A aggression
			if      (ev.IndexOf("A_ELITE")  >= 0) x += "+Ae";
			else if (ev.IndexOf("A_STRONG") >= 0) x += "+As";
			else if (ev.IndexOf("A_MEDIUM") >= 0) x += "+Am";

			// The leading "+" is dropped, giving "ABSs+DLADs" for the example, and a key with none
			// of the listed tiers returns "FLOW".
			return x.Length > 0 ? x.Substring(1) : "FLOW";
		}
		#endregion
	}
}
