/*
 * Writes research CSV rows for move episodes, veto outcomes, candle-POC destinations and per-bar
 * actor states, and keeps a rolling buffer of per-bar event steps that the sequence and
 * recent-step queries read. Each writer method returns early when its writer is null, sends a
 * field list through V225WriteRow with a header count and a row label, then bumps that file's row
 * counter. V271WriteActorSequence feeds the step buffer through V272CaptureEventSteps before it
 * queries it, so a bar's steps are in place before any trap or sequence test for that bar. Hash
 * sets of composite string keys keep duplicates out of the veto, destination and event-step data.
 */
#region Using declarations
using System;
using System.Xml.Serialization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using SharpDX;
using SharpDX.Direct2D1;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Core;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.Strategies;

#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		private void V271WriteMoveTruth(V258MoveEpisode e)
		{
			if (e == null || v271MoveTruthWriter == null)
				return;

			string pathLabel = V271MoveTruthLabel(e);
			// A path score from efficiency, reward-to-risk and adverse excursion. With
			// PathEfficiency 0.6 and MfeMaeRatio 2.5 it is 60 + 25, minus the smaller of
			// V354LowImpact and MaeTicks. A ratio of 4 or more hits the 30 cap.
			double pathRecord = e.PathEfficiency * 100.0 + Math.Min(30.0, e.MfeMaeRatio * 10.0) - Math.Min(V354LowImpact, e.MaeTicks);
			// A dirty two-sided move is pinned at the maximum of 100. Otherwise pullback plus
			// giveback is used, so 12 + 5 gives 17, and the sum is capped at 100.
			double maeComplexity = e.DirtyTwoSided ? 100.0 : Math.Min(100.0, e.MaxPullbackTicks + e.PostExtremeGivebackTicks);
			// Field order must line up with the move-truth header. The constant last field records
			// the labelling rules the row was built under.
			var fields = new List<string>
			{
				V225ResearchSchemaVersion,v225ResearchRunId,V225I(e.Id),e.Key,V225T(e.SourceTime),V225D(e.SourceTime),V225I(e.Side),
				V225I(e.SourceBar),V225I(e.OriginBar),V225I(e.LaunchBar),V225I(e.EndBar),V225T(e.OriginTime),V225T(e.LaunchTime),
				V225F(e.SourcePrice),V225F(e.OriginPrice),V225F(e.LaunchPrice),V225F(e.ExtremePrice),pathLabel,e.MoveType,e.MoveObjectiveClass,
				V225F(e.MfeTicks),V225F(e.MaeTicks),V225I(e.BarsTo20),V225I(e.BarsTo30),V225I(e.BarsTo60),V225I(e.BarsTo120),
				V225F(e.AdverseBefore20),V225F(e.AdverseBefore30),V225F(e.AdverseBefore60),V225F(e.AdverseBefore120),
				V225F(e.PathEfficiency),V225F(e.PathSmoothness),V225F(pathRecord),V225F(maeComplexity),
				e.TradableEntryModel,V225I(e.TradableEntryBar),V225F(e.TradableEntryPrice),V225B(e.TradableEntryCausal),
				e.TradableEntryReason,V225F(e.KnownLaunchImpulseTicks),V225I(e.EntryDelayBars),e.Session,e.Regime,
				e.EdgeFamily,V348MoveMacroRegime(e),V225F(V348MoveMacroStrength(e)),V225I(V348MoveMacroSide(e)),V348MoveRelSide(e),
				"MUTUALLY_EXCLUSIVE_CHRONOLOGICAL_LABEL|ENTRY_USES_ORIGIN_TO_LAUNCH_ONLY|NO_FUTURE_EXTREME_ENTRY|V348_REGIME_AWARE"
			};
			V225WriteRow(v271MoveTruthWriter, fields, v271MoveTruthHeaderCount, "V272_MOVE_TRUTH");
			v271MoveTruthRows++;
		}

		/// <summary>
		/// Returns the veto ids whose family, side, time phase and rotation-regime conditions all
		/// match, or "NONE" when the candidate is null or nothing matches. Each rule needs a
		/// different exact family, so at most one id is produced. Family, model and phase go
		/// through V270Upper before comparison.
		/// </summary>
		private string V271CandidateVetoIds(V225ResearchCandidate c, string model)
		{
			if (c == null) return "NONE";
			string family = V270Upper(c.Family), m = V270Upper(model), phase = V270Upper(c.TimePhase);
			bool rotation = V270Upper(c.AuctionRegime).Contains("ROTATION");
			var ids = new List<string>();
			if (family == "IAU_FLAT_KIJUN_REACTION" && c.Side > 0 && phase.Contains("AFTER_HOURS") && rotation) ids.Add("A1_SOFT");
			// This branch always adds exactly one id. A model containing NEXT_OPEN is tested
			// before MICRO_PULLBACK_8T, and any other model falls to the audit id.
			if (family == "ORDER_BLOCK_FIRST_MITIGATION" && c.Side < 0 && phase.Contains("NY_LATE") && rotation)
			{
				if (m.Contains("NEXT_OPEN")) ids.Add("A2_NEXT_OPEN");
				else if (m.Contains("MICRO_PULLBACK_8T")) ids.Add("A2_MP8_WATCH");
				else ids.Add("A2_MODEL_AUDIT");
			}
			if (family == "HTF_VWAP_REACTION_RETEST" && c.Side > 0 && phase.Contains("AFTER_HOURS") && rotation) ids.Add("A35");
			if (family == "DELTA_STRUCTURE_PULLBACK" && c.Side > 0 && phase.Contains("NY_MID") && rotation && m.Contains("NEXT_OPEN")) ids.Add("A4_WATCH");
			return ids.Count == 0 ? "NONE" : string.Join(";", ids);
		}

		/// <summary>
		/// Emits one outcome row per triggered model view that carries a veto id. Untriggered or
		/// null views and "NONE" ids are skipped.
		/// </summary>
		private void V271ObserveVetoOutcomes(V225ResearchCandidate c)
		{
			if (c == null || v271VetoOutcomeWriter == null) return;
			foreach (var view in V267Models(c))
			{
				if (view == null || !view.Triggered) continue;
				string ids = V271CandidateVetoIds(c, view.Model);
				if (ids == "NONE") continue;
				// Falls back to the candidate Key when no episode key exists, so a candidate
				// without an episode still dedups per model.
				string key = ids + "|" + (c.EpisodeKey ?? c.Key) + "|" + view.Model;
				// HashSet.Add returns false for a key already seen, so repeated calls for the same
				// episode and model write nothing.
				if (!v271VetoOutcomeKeys.Add(key)) continue;
				double raw = V267NetR(c, view.Status, false);
				double neutral = V267NetR(c, view.Status, true);
				// Only the A2_NEXT_OPEN and A35 ids are treated as real blocks. Other ids stay
				// audit-only with falseBlockR 0. For example, a raw result of +1.5R under a block
				// is recorded as -1.5.
				bool blockAudit = ids.Contains("A2_NEXT_OPEN") || ids.Contains("A35");
				double falseBlockR = blockAudit ? -raw : 0.0; // A missed winner is stored as its LOST raw-R opportunity cost.
				var fields = new List<string>
				{
					V225ResearchSchemaVersion,v225ResearchRunId,ids,c.EpisodeKey ?? "NONE",V225T(V267EntryTime(c,view)),V225D(V267EntryTime(c,view)),
					c.Family,view.Model,V225I(c.Side),c.TimePhase,c.AuctionRegime,view.Status,V225F(raw),V225F(neutral),
					V225B(blockAudit),V225F(falseBlockR),blockAudit && view.Status=="TP" ? "FALSE_BLOCK_TP" : blockAudit ? "AVOIDED_OR_NEUTRAL" : "AUDIT_ONLY",
					"EPISODE_MODEL_DEDUP"
				};
				V225WriteRow(v271VetoOutcomeWriter, fields, v271VetoOutcomeHeaderCount, "V272_VETO_OUTCOME");
				v271VetoOutcomeRows++;
			}
		}

		/// <summary>
		/// Bar fields below 0 mean the event has not happened. A touch or deactivation on the entry
		/// bar itself disqualifies the level: FirstTouchBar 100 with entryBar 100 returns false.
		/// </summary>
		private bool V272CandlePocEligibleAt(V271CandlePocLevel x, int entryBar, DateTime entryTime)
		{
			if (x == null || double.IsNaN(x.Price) || x.CreatedBar < 0 || x.CreatedBar > entryBar || x.CreatedTime > entryTime)
				return false; // MANDATORY: no future-created CandlePOC in T
			if (x.ArmedBar < 0 || x.ArmedBar > entryBar || x.ArmedTime > entryTime)
				return false; // physical creation is not an armed, active reservoir
			if (x.FirstTouchBar >= 0 && x.FirstTouchBar <= entryBar)
				return false; // MANDATORY: no touched CandlePOC as ACTIVE_NAKED_MAGNET
			if (x.InactiveBar >= 0 && x.InactiveBar <= entryBar)
				return false; // inactive POCs are forbidden substitutes
			return true;
		}

		private V271CandlePocLevel V271NearestCandlePoc(double price, int side, int entryBar, DateTime entryTime)
		{
			// Picks the closest eligible level strictly beyond price in the trade direction, above
			// for side > 0 and below otherwise. Returns null when none qualify; equal distances
			// keep list order.
			return v271CandlePocLevels.Where(x => V272CandlePocEligibleAt(x, entryBar, entryTime) && (side > 0 ? x.Price > price : x.Price < price))
				.OrderBy(x => Math.Abs(x.Price - price)).FirstOrDefault();
		}

		/// <summary>
		/// Writes one destination row per triggered view, pairing the entry path profile with the
		/// nearest active naked candle POC at entry time.
		/// </summary>
		private void V271WriteDestinationJourney(V225ResearchCandidate c)
		{
			if (c == null || v271DestinationWriter == null) return;
			foreach (var view in V267Models(c))
			{
				if (view == null || !view.Triggered) continue;
				// Unlike the veto key, this key includes the family.
				string key = (c.EpisodeKey ?? c.Key) + "|" + c.Family + "|" + view.Model;
				if (!v271DestinationKeys.Add(key)) continue;
				var entryTime = V267EntryTime(c, view);
				var path = V263EntryPathForBar(view.EntryBar, view.EntryPrice, c.Side, c.CreatedBar, 60, c.Family, view.Model);
				var dest = V271NearestCandlePoc(view.EntryPrice, c.Side, view.EntryBar, entryTime);
				// Counts entries that found no eligible destination separately from those that
				// found one.
				if (dest == null) v272StaleDestinationBlocks++; else v272ActiveDestinationSelections++;
				// Distance in ticks, NaN when there is no destination or TickSize is not positive.
				// For example, a destination at 4510.25 against an entry at 4505.00 with a 0.25
				// tick gives 21.
				double ticksFromEntry = dest == null || TickSize <= 0.0 ? double.NaN : Math.Abs(dest.Price - view.EntryPrice) / TickSize;
				string state = dest == null ? "NONE" : "ACTIVE_NAKED_MAGNET";
				var fields = new List<string>
				{
					V225ResearchSchemaVersion,v225ResearchRunId,V225T(entryTime),V225D(entryTime),V225I(c.Id),c.EpisodeKey,c.Family,view.Model,V225I(c.Side),V225F(view.EntryPrice),
					c.EdgeTag,c.EdgeTf,c.EdgeLevel,c.EdgeState,V225F(c.EdgePrice),path.CorridorTargetRelation,V225F(path.CorridorDestinationTicks),V225F(path.DestinationMagnetStrength),
					V225F(path.HardOpposingEdgeStrength),V225F(path.TargetObstacleStrength),V225F(path.EntryExtensionTicks),V225F(path.EntryExtensionRiskScore),V225F(path.MoveConsumedBeforeEntryTicks),
					dest == null ? "NONE" : dest.Id,dest == null ? "NONE" : dest.Tf,dest == null ? "NONE" : dest.AnchorType,V225F(dest == null ? double.NaN : dest.Price),V225F(ticksFromEntry),state,V225B(dest != null),
					V225I(dest == null ? -1 : dest.CreatedBar),V225I(dest == null ? -1 : dest.ArmedBar),V225I(dest == null ? -1 : dest.FirstTouchBar),V225I(dest == null ? -1 : dest.InactiveBar),
					view.Status,V225F(V267NetR(c,view.Status,false)),"POINT_IN_TIME_ACTIVE_ONLY|CREATED_AND_ARMED_BEFORE_ENTRY|UNTOUCHED_AND_NOT_INACTIVE_AT_ENTRY"
				};
				V225WriteRow(v271DestinationWriter, fields, v271DestinationHeaderCount, "V272_DESTINATION");
				v271DestinationRows++;
			}
		}

		private void V272AddEventStep(BarOfSnapshot snap, string code, int side, double score, bool proxy)
		{
			// Ignores steps with side 0, a non-positive score or an empty code. The bar|code|side
			// key keeps only the first step for a given bar, code and side.
			if (snap == null || side == 0 || score <= 0.0 || string.IsNullOrEmpty(code)) return;
			string key = snap.BarIndex.ToString() + "|" + code + "|" + side.ToString();
			if (!v272EventStepKeys.Add(key)) return;
			v272RecentEventSteps.Add(new V272EventStep { Bar = snap.BarIndex, Time = snap.Time, Code = code, Side = side, Score = score, Proxy = proxy });
		}

		private void V272CaptureEventSteps(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
		{
			if (snap == null || f == null) return;
			V272AddEventStep(snap, "SWP", f.SweepSide, f.SweepScore, false);
			V272AddEventStep(snap, "ABS", f.AbsorptionSide, f.AbsorptionScore, f.AbsorptionIsProxy);
			V272AddEventStep(snap, "AF", f.AggressionFailureSide, f.AggressionFailureScore, false);
			V272AddEventStep(snap, "REJ", f.RejectionSide, f.RejectionScore, false);
			V272AddEventStep(snap, "DB", f.DeltaBarSide, f.DeltaBarScore, false);
			V272AddEventStep(snap, "DL", f.DeltaLadderSide, f.DeltaLadderScore, false);
			V272AddEventStep(snap, "CVD", f.CvdDivergenceSide, f.CvdDivergenceScore, false);
			V272AddEventStep(snap, "EXH", f.ExhaustionSide, f.ExhaustionScore, false);
			V272AddEventStep(snap, "TRAP", f.TrapSide, f.TrapScore, false);
			// Real big trades are logged as BT only when not flagged proxy. Proxy volume goes
			// under the separate BT~ code with Proxy set, so later queries can exclude it.
			if (f.BigTradeVolume > 0.0 && !f.BigTradeIsProxy) V272AddEventStep(snap, "BT", f.BigTradeSide, f.BigTradeVolume, false);
			if (f.LegacyBigTradeProxyVolume > 0.0) V272AddEventStep(snap, "BT~", f.LegacyBigTradeProxySide, f.LegacyBigTradeProxyVolume, true); // PROXY only
			// Drops steps older than V410MB_NEWDELID bars before the current bar, keeping the
			// buffer to the sequence window.
			int min = snap.BarIndex - V410MB_NEWDELID;
			v272RecentEventSteps.RemoveAll(x => x == null || x.Bar < min);
			// Rebuilds the key set from the surviving steps so it tracks the pruned buffer instead
			// of growing without bound.
			v272EventStepKeys.Clear();
			foreach (var x in v272RecentEventSteps.Where(x => x != null)) v272EventStepKeys.Add(x.Bar.ToString() + "|" + x.Code + "|" + x.Side.ToString());
		}

		private string V272TemporalSequence(int currentBar, out string sequenceId, out int stepCount, out int spanBars)
		{
			// Takes steps inside the window, ordered by bar and, within a bar, by higher score
			// first.
			var steps = v272RecentEventSteps.Where(x => x != null && x.Bar >= currentBar - V410MB_NEWDELID && x.Bar <= currentBar)
				.OrderBy(x => x.Bar).ThenByDescending(x => x.Score).ToList();
			stepCount = steps.Count;
			// Span is the bar distance between the earliest and latest step, and 0 when there are
			// none.
			spanBars = steps.Count == 0 ? 0 : steps.Max(x => x.Bar) - steps.Min(x => x.Bar);
			if (steps.Count == 0) { sequenceId = "SEQ_NONE"; return "NONE"; }
			var parts = new List<string>();
			// Only the first ten steps are encoded. Offsets are relative to the current bar, e.g.
			// "B-2:SWP:S>B0:ABS:L~", where ~ marks a proxy step.
			foreach (var s in steps.Take(10)) parts.Add("B" + (s.Bar - currentBar).ToString() + ":" + s.Code + ":" + (s.Side > 0 ? "L" : "S") + (s.Proxy ? "~" : ""));
			string seq = string.Join(">", parts);
			// The id is the absolute hash of the sequence text in eight hex digits, so identical
			// sequences share an id.
			sequenceId = "SEQ_" + Math.Abs(seq.GetHashCode()).ToString("X8");
			// Only sequences of two or more steps count toward the temporal-sequence total.
			if (steps.Count >= 2) v272TemporalSequenceCount++;
			return seq;
		}

		private bool V272RecentStep(string code, int side, int currentBar, int age)
		{
			// True when any buffered step with this code and side lies within age bars up to the
			// current bar.
			return v272RecentEventSteps.Any(x => x != null && x.Code == code && x.Side == side && x.Bar >= currentBar - age && x.Bar <= currentBar);
		}

		private int V347RecentStepBar(string code, int side, int currentBar, int age, int minBar, bool allowProxy)
		{
			// Returns the earliest qualifying step bar at or after minBar, or -1. Proxy steps
			// count only when allowProxy is set.
			var x = v272RecentEventSteps.Where(q => q != null && q.Code == code && q.Side == side && q.Bar >= currentBar - age && q.Bar <= currentBar && q.Bar >= minBar && (allowProxy || !q.Proxy)).OrderBy(q => q.Bar).ThenByDescending(q => q.Score).FirstOrDefault();
			return x == null ? -1 : x.Bar;
		}

		private int V347LatestStepBar(string code, int side, int currentBar, int age, bool allowProxy)
		{
			// Same filter without minBar, but returns the most recent qualifying bar, or -1.
			var x = v272RecentEventSteps.Where(q => q != null && q.Code == code && q.Side == side && q.Bar >= currentBar - age && q.Bar <= currentBar && (allowProxy || !q.Proxy)).OrderByDescending(q => q.Bar).ThenByDescending(q => q.Score).FirstOrDefault();
			return x == null ? -1 : x.Bar;
		}

		private void V271WriteActorSequence(BarOfSnapshot snap)
		{
			if (snap == null || v271ActorSequenceWriter == null) return;
			V238ResearchFeatureSnapshot f = null;
			v238FeatureByBar.TryGetValue(snap.BarIndex, out f);
			if (f == null) return;
			// Steps are captured before the compact-mode skip, so the buffer stays current on bars
			// that write no row.
			V272CaptureEventSteps(snap, f);
			// In compact long runs, only every tenth bar or bars with a true event or a setup are
			// written.
			if (V261CompactLongRunActive() && snap.BarIndex % 10 != 0 && f.TrueEventCount == 0 && f.SetupSide == 0) return;
			// Bar body in ticks: an open of 100.00 and a close of 101.00 with a 0.25 tick give 4.
			double barMove = TickSize <= 0.0 ? 0.0 : (snap.Close - snap.Open) / TickSize;
			double absDelta = Math.Abs(snap.Delta);
			string phase = V192SessionPhase(snap) ?? "TIME_NA";
			// Percentile-style rank of this bar's absolute delta within the reservoir kept for the
			// current session phase.
			double deltaRank = V271ReservoirFor("DELTA_BAR|S|" + phase).Rank(absDelta);
			string state = "NEUTRAL_AUCTION";
			int actorSide = 0;
			double score = 0.0;
			// A buy-side trap needs recent buying (big trade within 3 bars or delta bar within 2)
			// followed by sell-side rejection, failure or trap within 2 bars. Sellers trapped
			// mirrors this.
			bool buyTrapPrior = V272RecentStep("BT", 1, snap.BarIndex, 3) || V272RecentStep("BT~", 1, snap.BarIndex, 3) || V272RecentStep("DB", 1, snap.BarIndex, 2);
			bool sellTrapPrior = V272RecentStep("BT", -1, snap.BarIndex, 3) || V272RecentStep("BT~", -1, snap.BarIndex, 3) || V272RecentStep("DB", -1, snap.BarIndex, 2);
			bool sellTrapNow = V272RecentStep("REJ", -1, snap.BarIndex, 2) || V272RecentStep("AF", -1, snap.BarIndex, 2) || V272RecentStep("TRAP", -1, snap.BarIndex, 2);
			bool buyTrapNow = V272RecentStep("REJ", 1, snap.BarIndex, 2) || V272RecentStep("AF", 1, snap.BarIndex, 2) || V272RecentStep("TRAP", 1, snap.BarIndex, 2);
			// The first matching branch wins, so trap states override passive and aggressive ones.
			// A trap with absDelta 200 scores 65 + 20 = 85. An aggressive state with barMove 5 and
			// rank 90 scores 30 + 25 + 5 = 60.
			if (buyTrapPrior && sellTrapNow && barMove <= 0.0)
			{ state = "BUYERS_TRAPPED"; actorSide = -1; score = Math.Min(100.0, 65.0 + Math.Min(30.0, absDelta / 10.0)); }
			else if (sellTrapPrior && buyTrapNow && barMove >= 0.0)
			{ state = "SELLERS_TRAPPED"; actorSide = 1; score = Math.Min(100.0, 65.0 + Math.Min(30.0, absDelta / 10.0)); }
			else if (snap.Delta < 0.0 && barMove > -2.0 && (f.AbsorptionSide > 0 || f.AggressionFailureSide > 0))
			{ state = "PASSIVE_BUY_ACCUMULATION"; actorSide = 1; score = Math.Min(100.0, V354LowImpact + Math.Abs(snap.Delta) / 5.0 + f.AbsorptionScore * V354AggressionWeight); }
			else if (snap.Delta > 0.0 && barMove < 2.0 && (f.AbsorptionSide < 0 || f.AggressionFailureSide < 0))
			{ state = "PASSIVE_SELL_DISTRIBUTION"; actorSide = -1; score = Math.Min(100.0, V354LowImpact + Math.Abs(snap.Delta) / 5.0 + f.AbsorptionScore * V354AggressionWeight); }
			else if (snap.Delta > 0.0 && barMove >= 4.0 && deltaRank >= 85.0)
			{ state = "AGGRESSIVE_BUY_ACCEPTANCE"; actorSide = 1; score = Math.Min(100.0, 30.0 + barMove * 5.0 + (deltaRank - 85.0)); }
			else if (snap.Delta < 0.0 && barMove <= -4.0 && deltaRank >= 85.0)
			{ state = "AGGRESSIVE_SELL_ACCEPTANCE"; actorSide = -1; score = Math.Min(100.0, 30.0 + Math.Abs(barMove) * 5.0 + (deltaRank - 85.0)); }
			string sequenceId; int stepCount, span;
			string trapSequence = V272TemporalSequence(snap.BarIndex, out sequenceId, out stepCount, out span);
			// Compares the inferred actor side with the setup side. Either side being 0 gives the
			// neutral label.
			string align = actorSide == 0 || f.SetupSide == 0 ? "NO_SETUP_OR_NEUTRAL" : actorSide == f.SetupSide ? "ACTOR_SETUP_ALIGNED" : "ACTOR_SETUP_CONFLICT";
			var edge = V271CurrentEdgeIdentity();
			var fields = new List<string>
			{
				V225ResearchSchemaVersion,v225ResearchRunId,V225T(snap.Time),V225D(snap.Time),V225I(snap.BarIndex),state,V225I(actorSide),V225F(score),V225F(snap.Delta),V225F(deltaRank),V225F(barMove),
				sequenceId,trapSequence,V225I(stepCount),V225I(span),f.DominantEventCode ?? "NONE",V225I(f.DominantEventSide),V225F(f.DominantEventScore),V225I(f.TrueEventCount),V225I(f.ProxyEventCount),V225B(V238QualityAtLeast(f.DomFlowQuality,2)),
				align,edge.Tf,edge.Level,edge.State,"TEMPORAL_8_BAR_SEQUENCE|TRAP_FIRST_PRIORITY|ABNORMAL_DELTA_REQUIRED_FOR_AGGRESSIVE_STATE|INFERENCE_NOT_IDENTITY_CLAIM"
			};
			V225WriteRow(v271ActorSequenceWriter, fields, v271ActorSequenceHeaderCount, "V272_ACTOR_SEQUENCE");
			v271ActorSequenceRows++;
			// Both counters rise together because each actor row also carries the temporal
			// sequence.
			v272TemporalSequenceRows++;
		}

		/// <summary>
		/// Promotion needs the requested coverage to be complete and both effective and total
		/// calendar coverage to reach 480 days.
		/// </summary>
		private bool V269PromotionCoverageValid()
		{
			return v269RequestedCoverageComplete && v269EffectiveCoverageDays >= 480 && !(v268TotalCalendarDays < 480);
		}
	}
}
