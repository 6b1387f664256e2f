/*
 * Decides whether the current bar completes a delta-driven reversal for a given side, where a
 * prior bar's delta pushed against that side and later bars' delta turned back toward it. Each
 * rule reads earlier bars through V332TryGetSnap by bar index and returns true with a
 * pipe-delimited reason string. V334DtfAssistConfirmed, or the wider window check built on it,
 * supplies the near-edge and strong-event flags that loosen later thresholds.
 * V337DtrChartEpisodeAllowed and V353AllowGlobalSetupEpisode keep per-instance state, recording
 * each accepted bar so that later nearby candidates are suppressed. The remaining helpers gate
 * entries on edge distance and opposing flow, and map marker text to short labels and numeric
 * priorities.
 */
#region Using declarations
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.Data;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.DXGI;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		/// <summary>
		/// Looks back one or two bars for an opposing-delta bar, then requires same-side delta
		/// after it, limited extension past its extreme and a reclaim of its close or midpoint; the
		/// nearest qualifying bar wins.
		/// </summary>
		private bool V334DeltaTrapFlipStrict(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side, string session, string edgeFamily, string edgeTag, out string reason)
		{
			reason = "NONE";
			if (snap == null || side == 0 || TickSize <= 0) return false;
			// Rejects the bar outright when the features show opposite-side absorption at or above
			// a score of 82.
			if (!V329NoStrongOppositeAbs(f, side, 82.0)) return false;

			bool nearEdge; bool strongEvent; string assistReason;
			// The assist flags set here are reused below: strongEvent lets a larger extension and
			// a non-flipped candle pass, and nearEdge lowers the required returning force.
			if (!V334DtfAssistConfirmed(snap, f, side, edgeFamily, edgeTag, out nearEdge, out strongEvent, out assistReason)) return false;

			for (int lookback = 1; lookback <= 2; lookback++)
			{
				BarOfSnapshot bad;
				if (!V332TryGetSnap(snap.BarIndex - lookback, out bad)) continue;
				// impact is positive only when the earlier bar's delta opposed side, e.g. side +1
				// and Delta -120 gives 120.
				double impact = -side * bad.Delta;
				double minImpact = lookback == 1 ? 50.0 : V354ChallengeMinForce;
				// The window is [50, 240) for the previous bar and [V354ChallengeMinForce, 240)
				// for two bars back, so very large opposing bars are excluded as well as small
				// ones.
				if (impact < minImpact || impact >= 240.0) continue;

				int badSidePrints = 0;
				double oppositeForce = 0.0;
				double maxBelowBadLow = 0.0;
				// Scans every bar after the opposing bar up to and including the current one, so
				// with lookback 2 the current bar's own delta counts toward oppositeForce.
				for (int i = bad.BarIndex + 1; i <= snap.BarIndex; i++)
				{
					BarOfSnapshot mid;
					// A missing snapshot forces maxBelowBadLow to 999, which exceeds every later
					// extension limit and discards this lookback.
					if (!V332TryGetSnap(i, out mid)) { maxBelowBadLow = 999.0; break; }
					double midForce = side * mid.Delta;
					if (midForce > 0.0)
					{
						badSidePrints++;
						oppositeForce += midForce;
					}
					// Extension is measured in ticks past the opposing bar's low for longs or its
					// high for shorts, e.g. low 100.00, later low 99.50 and TickSize 0.25 gives 2
					// ticks.
					if (side > 0)
						maxBelowBadLow = Math.Max(maxBelowBadLow, (bad.Low - mid.Low) / TickSize);
					else
						maxBelowBadLow = Math.Max(maxBelowBadLow, (mid.High - bad.High) / TickSize);
				}
				// Returning force must reach V354StrongDefense after a one-bar gap or 95 after a
				// two-bar gap, e.g. later deltas +60 and +50 sum to 110 and pass the 95 test.
				double oppositeMin = lookback == 1 ? V354StrongDefense : 95.0;
				if (badSidePrints < 1 || oppositeForce < oppositeMin) continue;

				// Reclaim is met by closing at or beyond either the opposing bar's close or its
				// high-low midpoint.
				double mid0 = (bad.High + bad.Low) * 0.5;
				bool reclaimedBad = side > 0
					? snap.Close >= bad.Close || snap.Close >= mid0
					: snap.Close <= bad.Close || snap.Close <= mid0;
				// More than 5 ticks of extension is allowed only up to 8 ticks, and only with a
				// strong event and a reclaim.
				if (maxBelowBadLow > 5.0 && !(strongEvent && maxBelowBadLow <= 8.0 && reclaimedBad)) continue;
				// A local flip is a candle closed in the side's direction, or a close whose
				// distance from the low (for longs) is at least the larger of one tick and the
				// remaining distance to the high.
				bool flippedLocal = side > 0
					? snap.Close >= snap.Open || snap.Close - snap.Low >= Math.Max(TickSize, snap.High - snap.Close)
					: snap.Close <= snap.Open || snap.High - snap.Close >= Math.Max(TickSize, snap.Close - snap.Low);
				// Without a strong event the current candle itself must show the flip.
				if (!flippedLocal && !strongEvent) continue;
				// With neither assist flag the returning force must clear its minimum by a further
				// 35.
				if (!strongEvent && !nearEdge && oppositeForce < oppositeMin + 35.0) continue;
				// A missing reclaim can be excused only by a strong event plus force at least 30
				// above the minimum.
				if (!reclaimedBad && !(strongEvent && oppositeForce >= oppositeMin + 30.0)) continue;

				// The reason records which lookback matched, the opposing impact, the returning
				// force, the extension in ticks and the assist reason.
				reason = "DTF_V334_AFTER_" + lookback + "|IMP_" + V225F(impact) + "|FLIP_" + V225F(oppositeForce) + "|EXTV_" + V225F(maxBelowBadLow) + "|" + assistReason;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Widens the assist check to a window of earlier bars and returns true on the first source
		/// found: the current bar's own assist, an earlier bar's assist, an earlier bar's feature
		/// event, or finally edge proximity alone.
		/// </summary>
		private bool V340DtrWindowAssistConfirmed(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side, string edgeFamily, string edgeTag, int lookbackBars, out bool nearEdge, out bool strongEvent, out string assistReason)
		{
			nearEdge = false;
			strongEvent = false;
			assistReason = "NONE";
			if (snap == null || side == 0) return false;

			bool currentNear; bool currentStrong; string currentReason;
			// A current-bar assist returns immediately, so the window below is searched only when
			// the entry bar alone fails.
			if (V334DtfAssistConfirmed(snap, f, side, edgeFamily, edgeTag, out currentNear, out currentStrong, out currentReason))
			{
				nearEdge = currentNear;
				strongEvent = currentStrong;
				assistReason = "ENTRY_" + currentReason;
				return true;
			}

			// nearEdge is fixed before the window scan from either an actionable edge within 18 or
			// an edge tag naming a known level; a null tag counts as "NO_EDGE", which matches none
			// of the listed names.
			string currentEdge = (edgeTag ?? "NO_EDGE").ToUpperInvariant();
			nearEdge = V332NearActionableEdge(snap, edgeFamily, edgeTag, 18.0)
				|| V319ContainsAny(currentEdge, new string[] { "VWAP", "POC", "VAH", "VAL", "HVN", "LVN", "EQH", "EQL", "EQUAL_HIGH", "EQUAL_LOW" });

			// The window is clamped to 1 through 5 bars, so 0 becomes 1 and 9 becomes 5.
			int lb = Math.Max(1, Math.Min(5, lookbackBars));
			for (int lookback = 1; lookback <= lb; lookback++)
			{
				BarOfSnapshot vs;
				if (!V332TryGetSnap(snap.BarIndex - lookback, out vs) || vs == null) continue;
				// Features are fetched for each earlier bar with the same side, so the checks
				// below are scored for the requested direction.
				V238ResearchFeatureSnapshot vf = V238GetOrCaptureFeatureSnapshot(vs.BarIndex, side);

				bool vsNearEdge; bool vsStrongEvent; string vsReason;
				// An earlier bar's assist flags are OR-ed into the flags already set, and the
				// reason names how many bars back it was found.
				if (vf != null && V334DtfAssistConfirmed(vs, vf, side, edgeFamily, edgeTag, out vsNearEdge, out vsStrongEvent, out vsReason))
				{
					nearEdge = nearEdge || vsNearEdge;
					strongEvent = strongEvent || vsStrongEvent;
					assistReason = "WINDOW_" + lookback + "_" + vsReason;
					return true;
				}

				if (vf != null)
				{
					// Any same-side native event at its threshold counts; the footprint quality
					// event uses V355DMinNativeConfidence instead of a fixed score.
					bool native =
						(vf.RejectionSide == side && vf.RejectionScore >= 50.0)
						|| (vf.SweepSide == side && vf.SweepScore >= 50.0)
						|| (vf.AbsorptionSide == side && vf.AbsorptionScore >= 55.0)
						|| (vf.CvdDivergenceSide == side && vf.CvdDivergenceScore >= 50.0)
						|| (vf.V294ExtremeFailureSide == side && vf.V294ExtremeFailureScore >= 50.0)
						|| (vf.V294FpQualitySide == side && vf.V294FpQualityScore >= V355DMinNativeConfidence);
					// Counts opposite-side exhaustion or failure events, any exhaustion at 85 or
					// more, any rejection or sweep at V354StrongDefense, or two or more true
					// events with a dominant or setup side in either direction.
					bool oppExhaustionLike = (vf.ExhaustionSide == -side && vf.ExhaustionScore >= 55.0)
						|| vf.ExhaustionScore >= 85.0
						|| (vf.V294ExtremeFailureSide == -side && vf.V294ExtremeFailureScore >= 55.0)
						|| (vf.AggressionFailureSide == -side && vf.AggressionFailureScore >= 55.0)
						|| vf.RejectionScore >= V354StrongDefense || vf.SweepScore >= V354StrongDefense
						|| (vf.TrueEventCount >= 2
							&& (vf.DominantEventSide == side || vf.DominantEventSide == -side || vf.SetupSide == side || vf.SetupSide == -side));
					bool cvdStrong = (vf.CvdDivergenceSide == side && vf.CvdDivergenceScore >= V355DMinNativeConfidence)
						|| (vf.CvdDivergenceScore >= 80.0 && (vf.DominantEventSide == side || vf.SetupSide == side));

					// An event-based window match always sets strongEvent, while the EDGE_WINDOW
					// fallback below leaves it false.
					if (native || oppExhaustionLike || cvdStrong)
					{
						strongEvent = true;
						assistReason = "WINDOW_" + lookback + "_EVENT";
						return true;
					}
				}
			}

			// Reached only after no bar in the window qualified; nearEdge alone still confirms the
			// assist.
			if (nearEdge)
			{
				assistReason = "EDGE_WINDOW";
				return true;
			}
			return false;
		}
		// V342 DTR current strong confirm override.
		private bool V342DtrCurrentStrongConfirmOverride(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side, string session, string edgeFamily, string edgeTag, out string reason)
		{
			reason = "NONE";
			if (snap == null || side == 0 || TickSize <= 0) return false;
			if (!V329NoStrongOppositeAbs(f, side, 84.0)) return false;

			// The current bar must carry at least 100 of same-side delta, e.g. side -1 with Delta
			// -130 gives 130.
			double cur = side * snap.Delta;
			if (cur < 100.0) return false;

			bool nearEdge; bool strongEvent; string assistReason;
			if (!V340DtrWindowAssistConfirmed(snap, f, side, edgeFamily, edgeTag, 5, out nearEdge, out strongEvent, out assistReason)) return false;

			// A candle closed against side with current force below 120 is rejected before any
			// challenger search.
			bool favorableExhaustionConflict = side > 0
				? snap.Close < snap.Open && cur < 120.0
				: snap.Close > snap.Open && cur < 120.0;
			if (favorableExhaustionConflict) return false;

			bool explicitPositive = false;
			bool eventPositive = false;
			if (f != null)
			{
				// CVD evidence is either a same-side divergence at native confidence, a divergence
				// of 80 or more backed by the dominant or setup side, or, at force 120 or more, a
				// CVD tag in the event DNA.
				explicitPositive =
					(f.CvdDivergenceSide == side && f.CvdDivergenceScore >= V355DMinNativeConfidence)
					|| (f.CvdDivergenceScore >= 80.0 && (f.DominantEventSide == side || f.SetupSide == side))
					|| (cur >= 120.0 && V319ContainsAny(V324EventDna(f), new string[] { "CVD", "CVD+", "CVD-" }));
				eventPositive =
					(f.RejectionSide == side && f.RejectionScore >= 50.0)
					|| (f.SweepSide == side && f.SweepScore >= 50.0)
					|| (f.AbsorptionSide == side && f.AbsorptionScore >= 55.0)
					|| (f.V294ExtremeFailureSide == side && f.V294ExtremeFailureScore >= 50.0)
					|| (f.V294FpQualitySide == side && f.V294FpQualityScore >= V355DMinNativeConfidence)
					|| f.ExhaustionScore >= 85.0
					|| (f.TrueEventCount >= 2);
			}

			// At 120 or more, any of the four signals enables the bypass, which also makes every
			// challenger below count as reclaimed.
			bool boxStachMicroBypassOK = (cur >= 120.0) && (nearEdge || strongEvent || explicitPositive || eventPositive);
			if (!boxStachMicroBypassOK)
			{
				// Without the bypass, eventPositive alone is not enough; one of nearEdge,
				// strongEvent or explicitPositive is required.
				if (!(cur >= 100.0 && (nearEdge || strongEvent || explicitPositive)))
					return false;
			}

			// Searches up to five bars back for an opposing challenger bar, and the nearest one
			// that passes wins.
			for (int chLook = 1; chLook <= 5; chLook++)
			{
				BarOfSnapshot challenger;
				if (!V332TryGetSnap(snap.BarIndex - chLook, out challenger)) continue;
				if (challenger == null) continue;
				double chImp = -side * challenger.Delta;
				// The challenger's opposing delta must lie between V354ChallengeMinForce and 260
				// inclusive.
				if (chImp < V354ChallengeMinForce || chImp > 260.0) continue;

				double maxExt = 0.0;
				for (int i = challenger.BarIndex + 1; i <= snap.BarIndex; i++)
				{
					BarOfSnapshot mid;
					// A missing snapshot sets the extension to 999 so this challenger is skipped.
					if (!V332TryGetSnap(i, out mid) || mid == null) { maxExt = 999.0; break; }
					if (side > 0)
						maxExt = Math.Max(maxExt, (challenger.Low - mid.Low) / TickSize);
					else
						maxExt = Math.Max(maxExt, (mid.High - challenger.High) / TickSize);
				}
				// Assisted cases use the V356DMboSameSideEpisodeTicks limit on extension past the
				// challenger; others allow at most 8 ticks.
				double maxExtLimit = (nearEdge || strongEvent || explicitPositive) ? V356DMboSameSideEpisodeTicks : 8.0;
				if (maxExt > maxExtLimit) continue;

				double mid0 = (challenger.High + challenger.Low) * 0.5;
				// Because current force of 120 or more satisfies this test directly, the
				// close-versus-challenger check only matters for force between 100 and 120.
				bool reclaimedChallenger = (side > 0
					? snap.Close >= challenger.Close || snap.Close >= mid0 || cur >= 120.0
					: snap.Close <= challenger.Close || snap.Close <= mid0 || cur >= 120.0)
					|| boxStachMicroBypassOK;
				if (!reclaimedChallenger) continue;

				reason = "DTR_V342_CURRENT_STRONG_AFTER_" + chLook
					+ "|IMP_" + V225F(chImp)
					+ "|CUR_" + V225F(cur)
					+ "|EXTV_" + V225F(maxExt)
					+ "|CVD_" + V225B(explicitPositive)
					+ "|EV_" + V225B(eventPositive)
					+ "|" + assistReason;
				return true;
			}
			return false;
		}

		// DTR-only explicit rollover continuation.
		private bool V335DeltaTrapRolloverStrict(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side, string session, string edgeFamily, string edgeTag, out string reason)
		{
			reason = "NONE";
			if (snap == null || side == 0 || TickSize <= 0) return false;
			if (!V329NoStrongOppositeAbs(f, side, 84.0)) return false;

			bool nearEdge; bool strongEvent; string assistReason;
			// The rollover rule uses a three-bar assist window, against five for the
			// strong-current override.
			if (!V340DtrWindowAssistConfirmed(snap, f, side, edgeFamily, edgeTag, 3, out nearEdge, out strongEvent, out assistReason)) return false;

			// currentMedium lets force of 80 or more stand in for strong force when a strong event
			// was found.
			double cur = side * snap.Delta;
			bool currentStrong = cur >= 100.0;
			bool currentMedium = cur >= 80.0 && strongEvent;
			// Challengers three to five bars back are searched only when the current bar is strong
			// or medium.
			int maxSeqLookback = (currentStrong || currentMedium) ? 5 : 2;

			for (int lookback = 1; lookback <= maxSeqLookback; lookback++)
			{
				if (lookback > 2 && !currentStrong && !currentMedium) continue;
				// Deeper challengers also need an assist flag.
				if (lookback > 2 && !strongEvent && !nearEdge) continue;

				BarOfSnapshot challenger;
				if (!V332TryGetSnap(snap.BarIndex - lookback, out challenger)) continue;
				double impact = -side * challenger.Delta;
				if (impact < V354ChallengeMinForce || impact > 240.0) continue;

				// The challenger's range is in ticks with a floor of 1, e.g. high 101.00, low
				// 99.00, TickSize 0.25 gives 8; wick lengths are in ticks too.
				double range = Math.Max(1.0, (challenger.High - challenger.Low) / TickSize);
				double mid = (challenger.High + challenger.Low) * 0.5;
				double upperW = (challenger.High - Math.Max(challenger.Open, challenger.Close)) / TickSize;
				double lowerW = (Math.Min(challenger.Open, challenger.Close) - challenger.Low) / TickSize;
				// Trap shape means the challenger closed toward side, or left a wick on side's end
				// (lower for longs, upper for shorts) of at least the larger of 2 ticks and range
				// times V354AggressionWeight.
				bool aggressionSkew = side < 0
					? challenger.Close <= challenger.Open || upperW >= Math.Max(2.0, range * V354AggressionWeight)
					: challenger.Close >= challenger.Open || lowerW >= Math.Max(2.0, range * V354AggressionWeight);
				// Without an assist flag the challenger must show this trap shape.
				if (!strongEvent && !nearEdge && !aggressionSkew) continue;

				double oppositeAfter = 0.0;
				double afterMaxOpp = 0.0;
				int afterSidePrints = 0;
				double maxOppExt = 0.0;
				double followThrough = 0.0;

				for (int i = challenger.BarIndex + 1; i <= snap.BarIndex; i++)
				{
					BarOfSnapshot mid2;
					// A missing snapshot drives oppositeAfter negative so the check below discards
					// this challenger.
					if (!V332TryGetSnap(i, out mid2)) { oppositeAfter = -999999.0; break; }
					double afterForce = side * mid2.Delta;
					if (afterForce > 0.0)
					{
						afterSidePrints++;
						oppositeAfter += afterForce;
						afterMaxOpp = Math.Max(afterMaxOpp, afterForce);
					}

					if (side > 0)
					{
						maxOppExt = Math.Max(maxOppExt, (challenger.Low - mid2.Low) / TickSize);
						// followThrough is the best close beyond the challenger's close in ticks,
						// e.g. challenger close 100.00, later closes 100.50 and 100.75 with
						// TickSize 0.25 give 3.
						followThrough = Math.Max(followThrough, (mid2.Close - challenger.Close) / TickSize);
					}
					else
					{
						maxOppExt = Math.Max(maxOppExt, (mid2.High - challenger.High) / TickSize);
						followThrough = Math.Max(followThrough, (challenger.Close - mid2.Close) / TickSize);
					}
				}

				// At least one later bar must have delta toward side.
				if (oppositeAfter < 0.0 || afterSidePrints < 1) continue;

				// Returning flow qualifies through one strong bar, two or more bars totalling 100
				// with a peak of 50, or any assist with a total and a peak of 50.
				bool afterStrong = afterMaxOpp >= V354ChallengeMinForce;
				bool afterMulti = afterSidePrints >= 2 && oppositeAfter >= 100.0 && afterMaxOpp >= 50.0;
				bool afterAssisted = (strongEvent || nearEdge) && oppositeAfter >= 50.0 && afterMaxOpp >= 50.0;
				if (!afterStrong && !afterMulti && !afterAssisted) continue;

				bool reclaimedMid = side > 0 ? snap.Close >= mid : snap.Close <= mid;
				bool reclaimedClose = side > 0 ? snap.Close >= challenger.Close : snap.Close <= challenger.Close;
				bool flippedLocal = side > 0
					? snap.Close >= snap.Open || snap.Close - snap.Low >= Math.Max(TickSize, snap.High - snap.Close)
					: snap.Close <= snap.Open || snap.High - snap.Close >= Math.Max(TickSize, snap.Close - snap.Low);
				// Each follow-through tier applies to only one lookback depth: 2 ticks after one
				// bar, 3 after two, and 3 plus force and reclaim conditions for three or more.
				bool firstBarFollow = lookback == 1 && afterMaxOpp >= V354ChallengeMinForce && followThrough >= 2.0;
				bool secondBarFollow = lookback == 2 && (afterStrong || afterMulti) && followThrough >= 3.0;
				bool lateFollow = lookback >= 3 && (currentStrong || currentMedium) && afterMaxOpp >= 80.0 && followThrough >= 3.0
					&& (reclaimedMid || reclaimedClose || cur >= 120.0);
				if (!flippedLocal) continue;
				if (!reclaimedMid && !reclaimedClose && !firstBarFollow && !secondBarFollow && !lateFollow) continue;

				bool assisted = strongEvent || nearEdge;
				// Extension past the challenger is allowed in tiers: 4 ticks always, 7 with an
				// assist and a reclaim or 4 ticks of follow-through, and 12 for an assisted late
				// follow.
				bool extensionOK = maxOppExt <= 4.0
					|| (assisted && maxOppExt <= 7.0 && (reclaimedMid || reclaimedClose || followThrough >= 4.0))
					|| (lateFollow && maxOppExt <= 12.0 && assisted);
				if (!extensionOK) continue;

				// Even after all checks, the rule fires only near an edge or with a strong event
				// plus 4 ticks of follow-through and a reclaim or late follow.
				if (nearEdge || (strongEvent && followThrough >= 4.0 && (reclaimedMid || reclaimedClose || lateFollow)))
				{
					reason = "DTR_V341_AFTER_" + lookback + "|IMP_" + V225F(impact) + "|OPP_" + V225F(oppositeAfter)
						+ "|MAXOPP_" + V225F(afterMaxOpp) + "|FT_" + V225F(followThrough) + "|EXTV_" + V225F(maxOppExt)
						+ "|TRAPSHAPE_" + V225B(aggressionSkew) + "|" + assistReason;
					return true;
				}
			}
			return false;
		}

		// V337 DTR chart-episode dedupe allow-gate.
		// If multiple DTR children/late continuations land in one episode, keep the first
		// allowed DTR box and collapse the rest before chart drawing/export.
		private bool V337DtrChartEpisodeAllowed(BarOfSnapshot snap, int side, string edgeFamily)
		{
			// State is keyed by edge family, so boxes on different families never suppress each
			// other.
			if (snap == null || side == 0 || TickSize <= 0) return false;
			// Null and empty family both share the "NO_EDGE" key.
			string family = string.IsNullOrEmpty(edgeFamily) ? "NO_EDGE" : edgeFamily;
			// V340: make DTR a dedicated resolver, separate from all previous setup episodes.
			string key = "V340_DTR_RESOLVER|" + family;
			int prevBar;
			double prevPrice;
			double prevScore;
			// All three dictionaries are written together below, so an entry is used only when
			// bar, price and stored side all exist under the key.
			if (v318cLastChartBoxBarByEpisode.TryGetValue(key, out prevBar)
				&& v318cLastChartBoxPriceByEpisode.TryGetValue(key, out prevPrice)
				&& v318cLastChartBoxScoreByEpisode.TryGetValue(key, out prevScore))
			{
				int barDist = Math.Abs(snap.BarIndex - prevBar);
				double priceDiff = Math.Abs(snap.Close - prevPrice) / TickSize;
				// The score dictionary holds the stored side, so its sign gives the side of the
				// last box.
				int prevSide = prevScore >= 0.0 ? 1 : -1;
				// V340 DTR-only dedupe.
				// Guard: a same-side current_strong DTR close to the last box refreshes the chart case.
				double curImpDtf = side * snap.Delta;
				// A same-side box whose current delta is 100 or more is let through within 1 to 8
				// bars and 26 ticks, and it replaces the stored box.
				bool flipCurrentStrong = prevSide == side && curImpDtf >= 100.0;
				if (prevSide == side && flipCurrentStrong && barDist >= 1 && barDist <= 8 && priceDiff <= 26.0)
				{
					v318cLastChartBoxBarByEpisode[key] = snap.BarIndex;
					v318cLastChartBoxPriceByEpisode[key] = snap.Close;
					v318cLastChartBoxScoreByEpisode[key] = side;
					return true;
				}
				// Otherwise any box within 10 bars and 22 ticks is suppressed, e.g. last box at
				// bar 100, close 4500.00, and current bar 105, close 4503.00 with TickSize 0.25
				// gives 5 bars and 12 ticks.
				if (barDist <= 10 && priceDiff <= 22.0) return false;
				// An opposite-side box gets a wider suppression window of 14 bars and 30 ticks.
				if (prevSide == -side && barDist <= 14 && priceDiff <= 30.0) return false;
			}
			// Only allowed boxes are recorded, so suppression windows stay anchored to the last
			// box that was drawn.
			v318cLastChartBoxBarByEpisode[key] = snap.BarIndex;
			v318cLastChartBoxPriceByEpisode[key] = snap.Close;
			v318cLastChartBoxScoreByEpisode[key] = side;
			return true;
		}
		/// <summary>
		/// Unlike the trap-flip rule, this needs no assist up front; it checks edge, support event
		/// or large impact only after the price tests pass.
		/// </summary>
		private bool V332DeltaFlushFlipStrict(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side, string session, string edgeFamily, string edgeTag, out string reason)
		{
			reason = "NONE";
			if (snap == null || side == 0 || TickSize <= 0) return false;
			if (!V329NoStrongOppositeAbs(f, side, 82.0)) return false;

			for (int lookback = 1; lookback <= 2; lookback++)
			{
				BarOfSnapshot bad;
				if (!V332TryGetSnap(snap.BarIndex - lookback, out bad)) continue;
				double impact = -side * bad.Delta;
				// No upper cap applies, and two bars back the opposing delta must reach 150.
				double impactMin = lookback == 1 ? AKOFFootprintVol200 : 150.0;
				if (impact < impactMin) continue;

				int afterSidePrints = 0;
				double afterOpp = 0.0;
				// clean fails if a snapshot is missing, or if any later bar trades more than 2
				// ticks beyond the opposing bar's low for longs or its high for shorts.
				bool clean = true;
				for (int i = bad.BarIndex + 1; i <= snap.BarIndex; i++)
				{
					BarOfSnapshot after;
					if (!V332TryGetSnap(i, out after)) { clean = false; break; }
					double force = side * after.Delta;
					if (force > 0)
					{
						afterSidePrints++;
						afterOpp += force;
					}
					if (side > 0 && after.Low < bad.Low - 2 * TickSize) clean = false;
					if (side < 0 && after.High > bad.High + 2 * TickSize) clean = false;
				}
				if (!clean) continue;

				double minAfterOpp = lookback == 1 ? 100.0 : 150.0;
				// The number of later same-side bars must be at least the lookback, so a two-bar
				// gap needs both bars toward side.
				if (afterSidePrints < lookback || afterOpp < minAfterOpp) continue;

				// Here the close must reach the opposing bar's close; its midpoint does not count.
				bool inside = side > 0 ? snap.Close >= bad.Close : snap.Close <= bad.Close;
				if (!inside) continue;
				bool flip = side > 0
					? snap.Close >= snap.Open || snap.Close - snap.Low >= Math.Max(TickSize, snap.High - snap.Close)
					: snap.Close <= snap.Open || snap.High - snap.Close >= Math.Max(TickSize, snap.Close - snap.Low);
				if (!flip) continue;

				bool nearEdge = V332NearActionableEdge(snap, edgeFamily, edgeTag, 16.0);
				bool support = V332DffSupportEvent(snap, f, side);
				// An opposing impact of 250 or more with returning force of 150 or more qualifies
				// without edge or event support.
				bool impactReversal = impact >= 250.0 && afterOpp >= 150.0;
				if (!nearEdge && !support && !impactReversal) continue;

				reason = "DFF_AFTER_" + lookback + "|IMP_" + V225F(impact) + "|FLIP_" + V225F(afterOpp)
					+ "|" + (nearEdge ? "EDGE" : "NOEDGE") + "|" + (support ? "EVENT" : "NOEVENT");
				return true;
			}
			return false;
		}
		/// <summary>
		/// The edge price must be finite and positive, and tol turns a non-negative tick count into
		/// price, e.g. 2 ticks at 0.25 gives 0.50.
		/// </summary>
		private bool V321CloseReclaimedEdge(BarOfSnapshot snap, UnifiedMarketContext ctx, int side, int ticks)
		{
			if (snap == null || ctx == null || side == 0 || TickSize <= 0) return false;
			double edge = ctx.EdgePrice;
			if (double.IsNaN(edge) || double.IsInfinity(edge) || edge <= 0) return false;
			double tol = Math.Max(0, ticks) * TickSize;
			// A long needs a close at or above edge plus tolerance, e.g. edge 4500.00 needs
			// 4500.50; a short mirrors this below the edge.
			if (side >= 0) return snap.Close >= edge + tol;
			return snap.Close <= edge - tol;
		}
		/// <summary>
		/// Returns true on the first of seven same-side flow checks that passes.
		/// </summary>
		private bool V321HasStrongDirectionalFlow(V238ResearchFeatureSnapshot f, int side)
		{
			if (f == null || side == 0) return false;
			if (f.AggressionFailureSide == side && f.AggressionFailureScore >= V355DMinNativeConfidence) return true;
			if (f.CvdDivergenceSide == side && f.CvdDivergenceScore >= V354LowImpact) return true;
			// A delta POC shift of at least one tick in either direction counts once the shift
			// side matches.
			if (f.DeltaPocSide == side && Math.Abs(f.DeltaPocShiftTicks) >= 1.0) return true;
			if (f.V294ExtremeFailureSide == side && f.V294ExtremeFailureScore >= V355DMinNativeConfidence) return true;
			if (f.DeltaLadderSide == side && f.DeltaLadderScore >= V354ChallengeMinForce) return true;
			if (f.AbsorptionSide == side && f.AbsorptionScore >= V354ChallengeMinForce) return true;
			if (f.DiagonalSide == side && f.DiagonalScore >= V354ChallengeMinForce) return true;
			return false;
		}
		/// <summary>
		/// Passes unless one of three vetoes applies; null context and null features skip the
		/// vetoes that need them.
		/// </summary>
		private bool V319EntryQualityGate(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, UnifiedMarketContext ctx, int side, double maxEdgeDistanceTicks)
		{
			if (snap == null || side == 0) return false;
			// Distance is enforced only when a context exists, its tag is not exactly "NO_EDGE"
			// under ordinal comparison, and the limit is a positive number.
			if (ctx != null && !string.Equals(ctx.EdgeTag, "NO_EDGE", StringComparison.Ordinal) && !double.IsNaN(maxEdgeDistanceTicks) && maxEdgeDistanceTicks > 0)
			{
				double dist = Math.Abs(ctx.EdgeDistanceTicks);
				// A NaN distance does not veto.
				if (!double.IsNaN(dist) && dist > maxEdgeDistanceTicks) return false;
			}
			// The higher-timeframe veto needs the setting on, the context ready, its side opposite
			// and an absolute score of 65 or more.
			if (V319UseHtfSoftVeto && ctx != null && ctx.V221Htf15Ready && ctx.V221Htf15Side == -side && Math.Abs(ctx.V221Htf15Score) >= 65.0)
				return false;
			if (f != null && f.AbsorptionSide == -side && f.AbsorptionScore >= V319StrongOppositeAbsVetoScore)
				return false;
			return true;
		}
		/// <summary>
		/// Reduces marker, candidate and hint text to a label of at most 8 characters: short
		/// hyphenated marker text is kept, and box letters A, B, D and E map to fixed codes.
		/// </summary>
		private string V318KCompactBoxLabel(string markerText, string candidateId, string eventHint, int side)
		{
			string raw = string.IsNullOrEmpty(markerText) ? "" : markerText.Trim().ToUpperInvariant();
			// Keeps marker text that is 1 to 8 characters, has a hyphen after the first character
			// and lacks "BOX", e.g. "S-SAB" stays "S-SAB".
			if (raw.Length > 0 && raw.Length <= 8 && raw.IndexOf("-") > 0 && raw.IndexOf("BOX", StringComparison.Ordinal) < 0)
				return raw;
			// Subtypes are found by substring anywhere in the joined text, and within each box the
			// first listed match wins.
			string joined = (markerText + "|" + candidateId + "|" + eventHint).ToUpperInvariant();
			if (joined.IndexOf("BOX_A", StringComparison.Ordinal) >= 0 || joined.IndexOf("BOX A", StringComparison.Ordinal) >= 0)
			{
				if (joined.IndexOf("TSEQ", StringComparison.Ordinal) >= 0) return "A-TSEQ";
				if (joined.IndexOf("EXT", StringComparison.Ordinal) >= 0) return "A-EXT";
				if (joined.IndexOf("DP", StringComparison.Ordinal) >= 0 || joined.IndexOf("DELTA_POC", StringComparison.Ordinal) >= 0) return "A-DP";
				if (joined.IndexOf("FVG", StringComparison.Ordinal) >= 0 || joined.IndexOf("FP", StringComparison.Ordinal) >= 0) return "A-FP";
				return "A-ENT";
			}
			if (joined.IndexOf("BOX_B", StringComparison.Ordinal) >= 0 || joined.IndexOf("BOX B", StringComparison.Ordinal) >= 0)
			{
				if (joined.IndexOf("SWP", StringComparison.Ordinal) >= 0 || joined.IndexOf("SWEEP", StringComparison.Ordinal) >= 0) return "B-HSW";
				return "B-HRJ";
			}
			if (joined.IndexOf("BOX_D", StringComparison.Ordinal) >= 0 || joined.IndexOf("BOX D", StringComparison.Ordinal) >= 0)
			{
				// Box D starts from "D-L" when VWAP_L1 appears, else "D-P", e.g. "box_d vwap_l1
				// sweep" gives "D-LSW".
				string sp = (joined.IndexOf("VWAP_L1", StringComparison.Ordinal) >= 0 || joined.IndexOf("VWAPL1", StringComparison.Ordinal) >= 0) ? "D-L" : "D-P";
				if (joined.IndexOf("SWP", StringComparison.Ordinal) >= 0 || joined.IndexOf("SWEEP", StringComparison.Ordinal) >= 0) return sp + "SW";
				if (joined.IndexOf("FVG", StringComparison.Ordinal) >= 0 || joined.IndexOf("FP", StringComparison.Ordinal) >= 0) return sp + "FP";
				return sp + "RJ";
			}
			if (joined.IndexOf("BOX_E", StringComparison.Ordinal) >= 0 || joined.IndexOf("BOX E", StringComparison.Ordinal) >= 0)
			{
				if (joined.IndexOf("SWP", StringComparison.Ordinal) >= 0 || joined.IndexOf("SWEEP", StringComparison.Ordinal) >= 0) return "E-HSW";
				return "E-HRJ";
			}
			// Falls back to the trimmed marker text, or "AK-L" or "AK-S" by side, truncated to 8
			// characters.
			string compact = raw.Length > 0 ? raw : (side > 0 ? "AK-L" : "AK-S");
			return compact.Length > 8 ? compact.Substring(0, 8) : compact;
		}
		/// <summary>
		/// Maps setup codes found in the joined text and key prefix to a priority, checked from
		/// highest to lowest so the first match wins.
		/// </summary>
		private int V353SetupPriority(string text, string keyPrefix)
		{
			string u = ((text ?? string.Empty) + "|" + (keyPrefix ?? string.Empty)).ToUpperInvariant();
			if (u.IndexOf("R-SAB", StringComparison.Ordinal) >= 0 || u.IndexOf("RUN_SABR", StringComparison.Ordinal) >= 0) return 700;
			if (u.IndexOf("S-SAB", StringComparison.Ordinal) >= 0 || u.IndexOf("SCL_SABR", StringComparison.Ordinal) >= 0) return 650;
			if (u.IndexOf("R-TC", StringComparison.Ordinal) >= 0 || u.IndexOf("RUN_TREND", StringComparison.Ordinal) >= 0) return 600;
			// All these codes share 520, so a text holding both "DFF-" and "MFT-" gets 520, not
			// 360.
			if (u.IndexOf("DLC-", StringComparison.Ordinal) >= 0
				|| u.IndexOf("DBC-", StringComparison.Ordinal) >= 0
				|| u.IndexOf("CVD-S", StringComparison.Ordinal) >= 0
				|| u.IndexOf("IMR-L", StringComparison.Ordinal) >= 0
				|| u.IndexOf("L-WLF", StringComparison.Ordinal) >= 0
				|| u.IndexOf("VA-L", StringComparison.Ordinal) >= 0
				|| u.IndexOf("VL1-S", StringComparison.Ordinal) >= 0
				|| u.IndexOf("OBLV-S", StringComparison.Ordinal) >= 0
				|| u.IndexOf("POC-S", StringComparison.Ordinal) >= 0
				|| u.IndexOf("3D-", StringComparison.Ordinal) >= 0
				|| u.IndexOf("U1O-S", StringComparison.Ordinal) >= 0
				|| u.IndexOf("U1R-S", StringComparison.Ordinal) >= 0
				|| u.IndexOf("DFF-", StringComparison.Ordinal) >= 0
				|| u.IndexOf("DTR-", StringComparison.Ordinal) >= 0) return 520;
			if (u.IndexOf("S-ER", StringComparison.Ordinal) >= 0 || u.IndexOf("SCL_EDGE", StringComparison.Ordinal) >= 0) return 400;
			if (u.IndexOf("MFT-", StringComparison.Ordinal) >= 0 || u.IndexOf("MIDAS_FIRST_TOUCH", StringComparison.Ordinal) >= 0) return 360;
			if (u.IndexOf("MCS-", StringComparison.Ordinal) >= 0) return 340;
			return 300;
		}
		/// <summary>
		/// Allows a setup unless a recent nearby one of equal or higher standing exists, then
		/// records the allowed one as the latest.
		/// </summary>
		private bool V353AllowGlobalSetupEpisode(BarOfSnapshot entrySnap, int side, int priority, string compact)
		{
			if (entrySnap == null || side == 0 || TickSize <= 0) return false;
			// The bar sentinel check and a NaN price both mean no setup has been recorded yet, so
			// the first call always passes.
			if (v353LastGlobalSetupBar > -900000 && !double.IsNaN(v353LastGlobalSetupPrice))
			{
				int barDist = Math.Abs(entrySnap.BarIndex - v353LastGlobalSetupBar);
				double priceDiff = Math.Abs(entrySnap.Open - v353LastGlobalSetupPrice) / TickSize;
				// Distance uses the entry bar's open against the stored open.
				bool sameEpisode = side == v353LastGlobalSetupSide && barDist <= 8 && priceDiff <= 24.0;
				bool reversalWindow = side != v353LastGlobalSetupSide && barDist <= 12 && priceDiff <= 30.0;
				// A same-side setup in the episode needs priority more than 40 above the last one,
				// e.g. last 520: 600 passes and 540 is blocked; a reversal only needs to be
				// strictly higher.
				if (sameEpisode && priority <= v353LastGlobalSetupPriority + 40) return false;
				if (reversalWindow && priority <= v353LastGlobalSetupPriority) return false;
			}
			// Rejected calls leave this state unchanged, so the comparison is always against the
			// last allowed setup.
			v353LastGlobalSetupBar = entrySnap.BarIndex;
			v353LastGlobalSetupPrice = entrySnap.Open;
			v353LastGlobalSetupSide = side;
			v353LastGlobalSetupPriority = priority;
			v353LastGlobalSetupLabel = compact ?? "NONE";
			return true;
		}
	}
}
