/*
 * Builds one research row for a bar snapshot and hands it to V225WriteRow together with
 * v225CoreHeaderCount and the label "CORE". The row draws on the snapshot, on the shared
 * unifiedContext object, and on the decision and signal audits stored per bar index. It also reads
 * the day, week and month profile and VWAP buckets and many indicator state fields. Missing
 * objects are replaced field by field with fixed placeholder values, so the row always has the
 * same number of columns. Two small helpers render profile levels and VWAP bands, and two more map
 * an event type string to a data-quality tag and a proxy flag.
 */
using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
		/// <summary>
		/// Called once per bar snapshot; each call that gets past the guard adds exactly one CORE
		/// row and bumps v225CoreRows.
		/// </summary>
		private void V225WriteCoreBar(BarOfSnapshot snap)
		{
			// Without a writer nothing is built or counted, so v225CoreRows stays in step with the
			// rows actually passed on for writing.
			if (v225CoreBarWriter == null || snap == null) return;
			V221DecisionAudit audit = null;
			// TryGetValue sets audit to null when this bar has no decision audit, and every
			// audit-based column below then falls back to its placeholder.
			v221DecisionAuditByBar.TryGetValue(snap.BarIndex, out audit);
			V224SignalAudit sig = null;
			// Same lookup for the signal audit; when a bar has no signal, the signal columns
			// become NONE, 0 or NaN.
			v223SignalAuditByBar.TryGetValue(snap.BarIndex, out sig);
			// Captured once so every context column in the row is read from the same object
			// reference.
			UnifiedMarketContext c = unifiedContext;
			// Setup class, score and grade are computed from the snapshot itself, so they are
			// filled even when audit or context is missing.
			string setup = V156SetupClass(snap);
			double setupScore = V156SetupScore(snap);
			string setupGrade = V156SetupGrade(snap);

			// Entry order is the column order, and inserting or removing any entry shifts every
			// later column, so keep it matched with whatever v225CoreHeaderCount describes.
			// Placeholders follow a fixed pattern: prices become NaN, sides and scores 0, ages
			// 999, bar indexes and retest ages -1, and tags take type-specific words such as
			// NO_AUDIT or Q0_UNAVAILABLE. One exception is the module error count and last module
			// error: with no context they fall back to the indicator's own v237 fields instead of
			// a constant.
			List<string> parts = new List<string>
			{
				V225ResearchSchemaVersion,
				v225ResearchRunId,
				Instrument == null ? "UNKNOWN" : Instrument.FullName,
				BarsPeriod == null ? "NA" : BarsPeriod.BarsPeriodType + "_" + BarsPeriod.Value,
				State.ToString(),
				V225T(snap.Time),
				V225D(snap.Time),
				V225I(snap.BarIndex),
				V225F(snap.Open), V225F(snap.High), V225F(snap.Low), V225F(snap.Close),
				V225F(snap.Buy + snap.Sell), V225F(snap.Buy), V225F(snap.Sell), V225F(snap.Delta), V225F(Math.Abs(snap.Delta)), V225F(snap.CumulativeDelta), V225F(snap.SessionCumulativeDelta),
				V225B(hasTickSeries), V225B(hasVolumetric), V225B(v221Htf15Ready), V225B(V225DomAvailable()), V225DataQuality(),
				V251FrozenMetric("DAY_POC", V225ProfilePrice(currentDay, "POC")), V251FrozenMetric("DAY_VAH", V225ProfilePrice(currentDay, "VAH")), V251FrozenMetric("DAY_VAL", V225ProfilePrice(currentDay, "VAL")),
				V251FrozenMetric("WEEK_POC", V225ProfilePrice(currentWeek, "POC")), V251FrozenMetric("WEEK_VAH", V225ProfilePrice(currentWeek, "VAH")), V251FrozenMetric("WEEK_VAL", V225ProfilePrice(currentWeek, "VAL")),
				V251FrozenMetric("MONTH_POC", V225ProfilePrice(currentMonth, "POC")), V251FrozenMetric("MONTH_VAH", V225ProfilePrice(currentMonth, "VAH")), V251FrozenMetric("MONTH_VAL", V225ProfilePrice(currentMonth, "VAL")),
				V251FrozenMetric("DAY_VWAP", V225VwapPrice(currentDayVwap, 0)), V251FrozenMetric("DAY_VWAP_U1", V225VwapPrice(currentDayVwap, 1)), V251FrozenMetric("DAY_VWAP_L1", V225VwapPrice(currentDayVwap, -1)),
				V251FrozenMetric("WEEK_VWAP", V225VwapPrice(currentWeekVwap, 0)), V251FrozenMetric("WEEK_VWAP_U1", V225VwapPrice(currentWeekVwap, 1)), V251FrozenMetric("WEEK_VWAP_L1", V225VwapPrice(currentWeekVwap, -1)),
				V251FrozenMetric("MONTH_VWAP", V225VwapPrice(currentMonthVwap, 0)), V251FrozenMetric("MONTH_VWAP_U1", V225VwapPrice(currentMonthVwap, 1)), V251FrozenMetric("MONTH_VWAP_L1", V225VwapPrice(currentMonthVwap, -1)),
				(c == null ? "NO_EDGE" : c.EdgeTag), V225F(c == null ? double.NaN : c.EdgePrice), V225F(c == null ? double.NaN : c.EdgeDistanceTicks), V225F(c == null ? 0 : c.EdgeScore),
				V225I(c == null ? 0 : c.EdgeClusterCount), (c == null ? "NO_EDGE" : c.EdgeQualityTag), V225B(c != null && c.EdgeIsNaked), V225B(c != null && c.V88FirstTouch), (c == null ? "NO_EDGE" : c.V132LocationClass),
				V225I(audit == null ? 0 : audit.LocationSide), V225B(audit != null && audit.LocationPassed),
				V225I(audit == null ? 0 : audit.FlowSide), V225F(audit == null ? 0 : audit.FlowScore),
				V225I(audit == null ? 0 : audit.MomentumSide), V225F(audit == null ? 0 : audit.MomentumScore), (audit == null ? "MOMENTUM_NA" : audit.MomentumTag),
				V225F(c == null ? 0 : c.V221RangeExpansion), V225F(c == null ? 0 : c.V221VolumeExpansion), V225I(audit == null ? 0 : audit.Htf15Side), V225F(audit == null ? 0 : audit.Htf15Score),
				(audit == null ? "HTF15_NA" : audit.Htf15Structure), (audit == null ? "STRUCT_NA" : audit.StructureState), (audit == null ? "NONE" : audit.StructureEvent),
				V148ThreeDriveState(snap), V225I(V148ThreeDriveDirection(snap)), V148ThreeDrivePRZ(snap), V225B(audit != null && audit.ThreeDriveConfirmed), V225B(audit != null && audit.ThreeDriveFirstTouch), V225B(audit != null && audit.ThreeDriveRetest),
				(audit == null ? "TIME_NA" : audit.TimePhase), (audit == null ? "TIME_NA" : audit.TimeEquilibrium), V225F(audit == null ? 0 : audit.TimeScore),
				(auctionRegimeState ?? "NA"), (acceptanceState ?? "NA"), (inventoryState ?? "NA"), (initiativeState ?? "NA"), (tradeBias ?? "NO_TRADE"),
				V251DayValueMigration(), V251WeekValueMigration(), V251MonthValueMigration(),
				V225I(strongestEdgeState == null ? 0 : strongestEdgeState.Touches), V225F(strongestEdgeState == null ? 0 : strongestEdgeState.FreshnessScore), V225F(strongestEdgeState == null ? 0 : strongestEdgeState.AverageReactionTicks), V225F(strongestEdgeState == null ? 0 : strongestEdgeState.MaxReactionTicks),
				V225F(c == null ? 0 : c.V114DeltaEfficiency), V225F(c == null ? 0 : c.V114AggressionFailureScore), (c == null ? "NONE" : c.V114AggressionFailureSide), (lastVolumeImpactTag ?? "NORMAL"), V225F(lastVolumeImpactScore), V225I(lastVolumeImpactDirection),
				(c == null ? "BTSEQ_NA" : c.V1XBTSequenceState), V225F(c == null ? 0 : c.V1XBTSequenceScore), V225I(c == null ? 0 : c.V1XBTSequenceSide), V225F(c == null ? 0 : c.V1XBTSequenceVolume),
				(c == null ? "ABSSEQ_NA" : c.V1XAbsSequenceState), V225F(c == null ? 0 : c.V1XAbsSequenceScore), V225I(c == null ? 0 : c.V1XAbsSequenceSide),
				(c == null ? "TRAP_NA" : c.V1XLiquidityTrapState), V225F(c == null ? 0 : c.V1XLiquidityTrapScore), V225I(c == null ? 0 : c.V1XLiquidityTrapSide),
				(c == null ? "AUCT_NA" : c.V1XAuctionRotationState), V225F(c == null ? 0 : c.V1XAuctionRotationScore), V225I(c == null ? 0 : c.V1XAuctionRotationSide),
				V225B(audit != null && audit.SweepTrigger), V225I(c == null ? 0 : c.SweepSide), V225F(c == null ? 0 : c.SweepScore), V225I(audit == null ? 999 : audit.SweepAgeBars),
				V225B(audit != null && audit.RejectionTrigger), V225I(c == null ? 0 : c.V88RejectionSide), V225F(c == null ? 0 : c.V88RejectionScore), V225I(audit == null ? 999 : audit.RejectionAgeBars),
				V225B(audit != null && audit.AbsorptionTrigger), V225I(audit == null ? 0 : audit.AbsorptionSide), V225F(audit == null ? 0 : audit.AbsorptionScore), V225I(audit == null ? 999 : audit.AbsorptionAgeBars),
				V225B(audit != null && audit.AcceptanceTrigger), V225I(audit == null ? 0 : audit.AcceptanceSide), V225F(audit == null ? 0 : audit.AcceptanceScore), V225I(audit == null ? 999 : audit.AcceptanceAgeBars), (audit == null ? "AC_NA" : audit.AcceptanceTag),
				V225B(audit != null && audit.BigTradeTrigger), V225I(audit == null ? 0 : audit.BigTradeEventSide), V225F(audit == null ? 0 : audit.BigTradeEventVolume), V225F(c == null ? double.NaN : c.LastBigTradePrice), (audit == null ? "NONE" : audit.BigTradeEventSource), V225I(audit == null ? 999 : audit.BigTradeAgeBars),
				V225I(c == null ? 0 : c.DeltaLadderSide), (c == null ? "NONE" : c.DeltaLadderTag), V225I(c == null ? 0 : c.V79ImbalanceSide), V225I(c == null ? 0 : c.V79ImbalanceLevels), V225I(c == null ? 0 : c.TapeBurstSide), (c == null ? "NONE" : c.TapeBurstTag), V225I(c == null ? 0 : c.IcebergSide), V225F(c == null ? 0 : c.IcebergScore), (c == null ? "NONE" : c.IcebergTag),
				V225F(c == null ? 0.0 : c.DOMBidVol), V225F(c == null ? 0.0 : c.DOMAskVol), V225F(c == null ? 0.0 : c.V99BookImbalance),
				V225F(c == null ? double.NaN : c.V99BidWallPrice), V225F(c == null ? 0 : c.V99BidWallVolume), V225F(c == null ? 0 : c.V99BidWallQuality),
				V225F(c == null ? double.NaN : c.V99AskWallPrice), V225F(c == null ? 0 : c.V99AskWallVolume), V225F(c == null ? 0 : c.V99AskWallQuality),
				V225L(v113DepthEventCount),
				setup, V225F(setupScore), setupGrade, V225I(audit == null ? 0 : audit.CandidateSide), V225F(audit == null ? 0 : audit.CandidateScore), V225I(audit == null ? 0 : audit.EventCount), V225I(audit == null ? 0 : audit.FreshTriggerCount), (audit == null ? "NO_AUDIT" : audit.Decision), (audit == null ? "NONE" : audit.Setup), (audit == null ? "NO_AUDIT" : audit.Reason), V225B(audit != null && audit.EventPassed), V225B(audit != null && audit.StructurePassed), V225B(audit != null && audit.MomentumPassed), V225B(audit != null && audit.HtfPassed), V225B(audit != null && audit.CooldownPassed),
				(audit == null ? "IDLE" : audit.V222RetestState), V225B(audit != null && audit.V222RetestArmActive), V225I(audit == null ? 0 : audit.V222RetestArmSide), (audit == null ? "NONE" : audit.V222RetestArmSetup), V225I(audit == null ? -1 : audit.V222RetestArmAgeBars), V225F(audit == null ? double.NaN : audit.V222RetestArmEdgePrice), V225B(audit != null && audit.V222RetestTouched), V225I(audit == null ? -1 : audit.V222RetestConfirmBar),
				V225I(audit == null ? -1 : audit.V227RetestTouchBar), V225I(audit == null ? -1 : audit.V227RetestTouchAgeBars), V225I(audit == null ? 0 : audit.V227RetestTouchCount), V225F(audit == null ? 0 : audit.V227RetestBestPenetrationTicks), V225I(audit == null ? -1 : audit.V227RetestExpireBar), V225B(audit != null && audit.V224FrozenAvailable), (audit == null ? "NONE" : audit.V224FrozenSetup), V225I(audit == null ? 0 : audit.V224FrozenSide), V225F(audit == null ? 0 : audit.V224FrozenScore), (audit == null ? "NO_EDGE" : audit.V224FrozenEdgeTag), V225F(audit == null ? double.NaN : audit.V224FrozenEdgePrice), V225I(audit == null ? -1 : audit.V224FrozenTriggerBar), V225I(audit == null ? -1 : audit.V224FrozenConfirmBar),
				(sig == null ? "NONE" : sig.EventType), V225I(sig == null ? 0 : sig.SignalId), (sig == null ? "NONE" : sig.Setup), V225I(sig == null ? 0 : sig.Side), V225F(sig == null ? double.NaN : sig.EntryPrice), (sig == null ? "NONE" : sig.ExitStatus), V225F(sig == null ? 0 : sig.GrossR), V225F(sig == null ? 0 : sig.NetR), V225I(v223RenderErrorTotal), (v223LastRenderErrorLayer ?? "NONE"), V225I(v223ManagedEdgeVersion), V225I(v223OrderBookSnapshotVersion), (c == null ? "NONE" : c.V237FootprintSource), (c == null ? "Q0_UNAVAILABLE" : c.V237FootprintQuality), V225B(c != null && c.V237FootprintExact), V225I(c == null ? -1 : c.V237FootprintSourceBar), V225I(c == null ? v237ModuleErrorCount : c.V237ModuleErrorCount), (c == null ? v237LastModuleError : c.V237LastModuleError),
				V225I(c == null ? 0 : c.V237DeltaLadderSide), V225I(c == null ? 0 : c.V237DeltaLadderLevels), V225F(c == null ? 0 : c.V237DeltaLadderVolume), V225F(c == null ? double.NaN : c.V237DeltaLadderStartPrice), V225F(c == null ? double.NaN : c.V237DeltaLadderEndPrice), V225F(c == null ? 0 : c.V237DeltaLadderScore), (c == null ? "DL_CONSEC_NONE" : c.V237DeltaLadderTag),
				V225I(c == null ? 0 : c.V237DiagonalImbalanceSide), V225I(c == null ? 0 : c.V237DiagonalImbalanceLevels), V225F(c == null ? 0 : c.V237DiagonalImbalanceVolume), V225F(c == null ? double.NaN : c.V237DiagonalImbalanceStartPrice), V225F(c == null ? double.NaN : c.V237DiagonalImbalanceEndPrice), V225F(c == null ? 0 : c.V237DiagonalImbalanceScore), (c == null ? "DIAG_IMB_NONE" : c.V237DiagonalImbalanceTag),
				V225I(c == null ? 0 : c.V237TapeSweepSide), V225I(c == null ? 0 : c.V237TapeSweepLevels), V225F(c == null ? 0 : c.V237TapeSweepVolume), V225F(c == null ? double.NaN : c.V237TapeSweepStartPrice), V225F(c == null ? double.NaN : c.V237TapeSweepEndPrice), V225F(c == null ? 0 : c.V237TapeSweepDurationMs), V225F(c == null ? 0 : c.V237TapeSweepScore), (c == null ? "NONE" : c.V237TapeSweepSource), (c == null ? "Q0_UNAVAILABLE" : c.V237TapeSweepQuality), (c == null ? "TAPE_SWEEP_NONE" : c.V237TapeSweepTag),
				(c == null ? "ICE_NONE" : c.V237IcebergClass), (c == null ? "Q0_UNAVAILABLE" : c.V237IcebergQuality), V225B(c != null && c.V237IcebergIsProxy), V225F(c == null ? 0 : c.V237IcebergConsumedVolume), V225F(c == null ? 0 : c.V237IcebergDisplayedVolume), V225I(c == null ? 0 : c.V237IcebergReloadCount),
				(c == null ? "A_NONE" : c.V237BigTradeTruth), (c == null ? "Q0_UNAVAILABLE" : c.V237BigTradeQuality), V225B(c != null && c.V237BigTradeIsProxy),
				V225I(c == null ? 0 : c.V237LargeVapNodeSide), V225F(c == null ? double.NaN : c.V237LargeVapNodePrice), V225F(c == null ? 0 : c.V237LargeVapNodeVolume), V225F(c == null ? 0 : c.V237LargeVapNodeScore), (c == null ? "VAP_NODE_NONE" : c.V237LargeVapNodeTag),
				V225F(c == null ? 0 : c.V237DomBuyPressure250Ms), V225F(c == null ? 0 : c.V237DomSellPressure250Ms), V225F(c == null ? 0 : c.V237DomBuyPressure1S), V225F(c == null ? 0 : c.V237DomSellPressure1S), V225F(c == null ? 0 : c.V237DomBuyPressure3S), V225F(c == null ? 0 : c.V237DomSellPressure3S), V225I(c == null ? 0 : c.V237DomFlowSide), V225F(c == null ? 0 : c.V237DomFlowScore), (c == null ? "Q0_UNAVAILABLE" : c.V237DomFlowQuality), (c == null ? "DOM_FLOW_NONE" : c.V237DomFlowTag),
				V225I(c == null ? 0 : c.V237UnfinishedAuctionSide), V225F(c == null ? double.NaN : c.V237UnfinishedAuctionPrice), (c == null ? "UA_NONE" : c.V237UnfinishedAuctionTag), V225I(c == null ? 0 : c.V237ExhaustionSide), V225F(c == null ? double.NaN : c.V237ExhaustionPrice), V225F(c == null ? 0 : c.V237ExhaustionScore), (c == null ? "EXHAUST_NONE" : c.V237ExhaustionTag),
				V225I(c == null ? 0 : c.V237DeltaPocShiftSide), V225F(c == null ? double.NaN : c.V237DeltaPocPrice), V225F(c == null ? 0 : c.V237DeltaPocShiftTicks), (c == null ? "DPOC_NONE" : c.V237DeltaPocTag),
				V225I(c == null ? 0 : c.V237TrapSide), V225F(c == null ? 0 : c.V237TrapScore), (c == null ? "TRAP_NONE" : c.V237TrapTag)
			};
			// Feature values go after all the fixed columns. The snapshot is keyed by bar index
			// and by the audit's candidate side, with 0 used as the side when there is no audit.
			parts.AddRange(V238ResearchFeatureValues(V238GetOrCaptureFeatureSnapshot(snap.BarIndex, audit == null ? 0 : audit.CandidateSide)));

			// The "CORE" label and the header count travel with the list, so the writer can tell
			// this row kind apart from others it handles.
			V225WriteRow(v225CoreBarWriter, parts, v225CoreHeaderCount, "CORE");
			// Incremented only after the row has been handed to V225WriteRow.
			v225CoreRows++;
		}

		/// <summary>
		/// Turns a profile bucket's stored tick key into a price string. Only "VAH" and "VAL" are
		/// matched explicitly; "POC" and any other string select the POC tick.
		/// </summary>
		private string V225ProfilePrice(ProfileBucket p, string level)
		{
			// A null bucket, or one without computed levels, yields the literal NA instead of a
			// price.
			if (p == null || !p.HasLevels) return "NA";
			// Example: level "VAL" picks ValTick, while a misspelled level such as "val" falls
			// through to PocTick.
			int tick = level == "VAH" ? p.VahTick : level == "VAL" ? p.ValTick : p.PocTick;
			// KeyToPrice converts the integer tick key back to a price before it is passed through
			// V225F.
			return V225F(KeyToPrice(tick));
		}

		/// <summary>
		/// Renders one line of a VWAP bucket chosen by a signed band number, with positive bands
		/// above the VWAP and negative bands below it.
		/// </summary>
		private string V225VwapPrice(VwapBucket b, int band)
		{
			// Empty or missing buckets give NA for every band, matching the profile helper.
			if (b == null || !b.HasValue) return "NA";
			// Bands are clamped: 2 or more gives Upper2, 1 gives Upper1, -1 gives Lower1, -2 or
			// less gives Lower2, and 0 gives Vwap. For example, band 5 yields Upper2 and band -3
			// yields Lower2. The CORE row only asks for 0, 1 and -1.
			double px = band >= 2 ? b.Upper2 : band == 1 ? b.Upper1 : band <= -2 ? b.Lower2 : band == -1 ? b.Lower1 : b.Vwap;
			return V225F(px);
		}

		/// <summary>
		/// Maps an event type name to a data-quality tag. Some types read the tag from the context,
		/// some use a fixed tag, and DELTA_BAR derives it from the available data series.
		/// </summary>
		private string V237EventSourceQuality(string type, UnifiedMarketContext c)
		{
			// A null context returns Q0_UNAVAILABLE for every type, even for types that otherwise
			// have a fixed tag.
			if (c == null) return "Q0_UNAVAILABLE";
			if (type == "BIGTRADE") return c.V237BigTradeQuality;
			// Example: with no volumetric series, no tick series and State Historical the result
			// is Q1_BAR_PROXY. The same setup in State.Realtime gives Q2_TICK_OR_LIVE. Any
			// volumetric series gives Q3_NATIVE_VOLUMETRIC.
			if (type == "DELTA_BAR") return (hasVolumetric ? "Q3_NATIVE_VOLUMETRIC" : ((!hasTickSeries && State != State.Realtime) ? "Q1_BAR_PROXY" : "Q2_TICK_OR_LIVE"));
			// Large VAP nodes always report the proxy tier whenever a context exists.
			if (type == "LARGE_VAP_NODE") return "Q1_VAP_PROXY";
			if (type == "TAPE_SWEEP") return c.V237TapeSweepQuality;
			if (type == "ICEBERG") return c.V237IcebergQuality;
			if (type == "DOM_FLOW") return c.V237DomFlowQuality;
			// All footprint-derived event types share the single footprint quality stored on the
			// context.
			if (type == "DELTA_LADDER" || type == "DIAGONAL_IMBALANCE" || type == "UNFINISHED_AUCTION" || type == "EXHAUSTION" || type == "DELTA_POC" || type == "TRAP") return c.V237FootprintQuality;
			// A confluence event gets a fixed tag rather than one taken from its member events.
			if (type == "V250_CANONICAL_CONFLUENCE") return "Q2_MULTI_TRUE_EVENT_CONFLUENCE";
			// Any type not listed here falls back to the general data-quality tag used in the CORE
			// row.
			return V225DataQuality();
		}

		/// <summary>
		/// Companion to V237EventSourceQuality that answers only whether an event type is a proxy.
		/// </summary>
		private bool V237EventIsProxy(string type, UnifiedMarketContext c)
		{
			// Unlike the quality helper, which returns Q0 here, a null context makes every type
			// report false.
			if (c == null) return false;
			// True for LARGE_VAP_NODE, which lines up with the fixed Q1_VAP_PROXY quality tag.
			if (type == "LARGE_VAP_NODE") return true;
			// The same condition as the Q1_BAR_PROXY branch in V237EventSourceQuality, so the flag
			// and the tag agree for DELTA_BAR.
			if (type == "DELTA_BAR") return (!hasVolumetric && !hasTickSeries && State != State.Realtime);
			// Iceberg and big-trade flags come straight from the context, alongside their quality
			// tags.
			if (type == "ICEBERG") return c.V237IcebergIsProxy;
			if (type == "BIGTRADE") return c.V237BigTradeIsProxy;
			// Every other type is reported as non-proxy, including tape sweep, DOM flow and the
			// footprint types, whose quality tags come from the context.
			return false;
		}
    }
}
