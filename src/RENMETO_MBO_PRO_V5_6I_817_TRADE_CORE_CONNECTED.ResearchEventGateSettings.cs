/*
 * Declares part of the RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED indicator class: saved
 * parameters for order-flow event types. They are boolean switches for showing events, research
 * gates and per-event research use, plus integer thresholds for each event family at detection,
 * research and chart tiers. Each property is an auto-property marked Browsable(false) and
 * NinjaScriptProperty, so it is a NinjaScript parameter that the property grid does not list. No
 * code in this file reads the values, and the setters keep whatever is assigned without checking
 * the Range bounds.
 */
#region Using declarations

using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Charts;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.Gui.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;
using System.Drawing.Drawing2D;
using System.Diagnostics.Tracing;
using System.Web.UI;
using System.Security.Policy;
using System.Security.Cryptography;
using System.Media;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		// Proxy event display/legacy properties retained but hidden from the UI.
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name = "Legacy DL Proxy Score - Chart", Order = 26, GroupName = "19 Advanced Legacy Compatibility")]
		public int V240LegacyDeltaLadderProxyChartMinScore { get; set; }

		/// <summary>
		/// Plain boolean with no Range attribute. It sits at Order 30 in group 19, after the legacy
		/// proxy score at Order 26, so the two would be listed in that sequence if the group were
		/// made browsable. Nothing here ties its value to that score.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Allow Legacy Proxy To Confirm Setups", Order = 30, GroupName = "19 Advanced Legacy Compatibility")]
		public bool V240AllowLegacyProxyToConfirmSetups { get; set; }

		/// <summary>
		/// The Show flags take Orders 1 to 3 in group 11, ahead of that group's chart thresholds,
		/// which run from Order 22 to 64 in steps of three. If Browsable were set to true, these
		/// toggles would appear first in the group.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Show BigTrade A Text", Order = 1, GroupName = "11 Live Event Thresholds")]
		public bool ShowV239BigTradeEvent { get; set; }

		/// <summary>
		/// Same shape as the BigTrade flag above. It is a hidden boolean parameter whose Display
		/// metadata only matters if Browsable is switched on.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Show Rejection REJ Text", Order = 2, GroupName = "11 Live Event Thresholds")]
		public bool ShowV239RejectionEvent { get; set; }

		/// <summary>
		/// Third and last of the Show text flags in group 11. The chart thresholds in the same
		/// group start at Order 22.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Show Sweep SWP Text", Order = 3, GroupName = "11 Live Event Thresholds")]
		public bool ShowV239SweepEvent { get; set; }

		/// <summary>
		/// Orders 1 to 7 of group 18 hold the general research switches and counts, kept apart from
		/// the thresholds at 20 to 66 and the per-event use flags at 100 to 118.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Allow Proxy Events In Research", Order = 1, GroupName = "18 Advanced Research Event Gates")]
		public bool V239AllowProxyEventsInResearch { get; set; }

		/// <summary>
		/// Boolean gate kept separate from the research-side proxy flag above, so chart display and
		/// research use of proxy events can be set independently.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Show Proxy Events On Chart", Order = 2, GroupName = "18 Advanced Research Event Gates")]
		public bool V239ShowProxyEventsOnChart { get; set; }

		/// <summary>
		/// Boolean parameter with no bounds. Like every property here, its effect depends on code
		/// that reads it, and nothing in this file does.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Allow Historical Tape Timing", Order = 3, GroupName = "18 Advanced Research Event Gates")]
		public bool V239AllowHistoricalTapeTiming { get; set; }

		/// <summary>
		/// On/off switch that sits next to the two discovery counts that follow it, Threshold
		/// Outcome Bars and Observation Cooldown.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Enable Threshold Discovery", Order = 4, GroupName = "18 Advanced Research Event Gates")]
		public bool V239ThresholdDiscoveryEnabled { get; set; }

		/// <summary>
		/// The declared range is 10 to 240 bars. A value such as 5 falls outside it and would be
		/// flagged by an editor that applies the Range attribute, but code that assigns 5 directly
		/// is not stopped by this auto-property.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(10, 240)]
		[Display(Name = "Threshold Outcome Bars", Order = 5, GroupName = "18 Advanced Research Event Gates")]
		public int V239ThresholdOutcomeBars { get; set; }

		/// <summary>
		/// Unlike the outcome-bar count, the lower bound here is 0, so a zero cooldown is an
		/// accepted value within the declared range of 0 to 50 bars.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 50)]
		[Display(Name = "Threshold Observation Cooldown", Order = 6, GroupName = "18 Advanced Research Event Gates")]
		public int V239ThresholdObservationCooldownBars { get; set; }

		/// <summary>
		/// Declared in ticks, with a range of 2 to 20. For example, 4 means the labelled row
		/// spacing is four ticks, and 1 lies outside the range.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(2, 20)]
		[Display(Name = "Event Text Row Spacing Ticks", Order = 7, GroupName = "18 Advanced Research Event Gates")]
		public int V239EventTextRowTicks { get; set; }

		/// <summary>
		/// The per-event research switches begin here at Order 100 and run to 118, one for each of
		/// the nineteen event families in this block. The high Order values place them after all
		/// threshold entries in group 18.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use BigTrade In Research", Order = 100, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseBigTradeInResearch { get; set; }

		/// <summary>
		/// Pairs with the Delta Bar Abs thresholds further down, which are absolute values rather
		/// than 0 to 100 scores.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Delta Bar In Research", Order = 101, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseDeltaBarInResearch { get; set; }

		/// <summary>
		/// Each Use flag from here on has the same shape, a hidden boolean with consecutive Order
		/// values. A new event family would take the next free Order after 118.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Rejection In Research", Order = 102, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseRejectionInResearch { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Sweep In Research", Order = 103, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseSweepInResearch { get; set; }

		/// <summary>
		/// Absorption is one of the families that also has detection, research and chart score
		/// thresholds in the block below.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Absorption In Research", Order = 104, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseAbsorptionInResearch { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Aggression Failure In Research", Order = 105, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseAggressionFailureInResearch { get; set; }

		/// <summary>
		/// Boolean switch at Order 106; Pull Stack has its own three score thresholds further down.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Pull Stack In Research", Order = 106, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UsePullStackInResearch { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use CVD In Research", Order = 107, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseCvdInResearch { get; set; }

		/// <summary>
		/// Order 108. The Vacuum thresholds below use the same 0 to 100 score range as most other
		/// families.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Vacuum In Research", Order = 108, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseVacuumInResearch { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Delta Ladder In Research", Order = 109, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseDeltaLadderInResearch { get; set; }

		/// <summary>
		/// The display name says Diagonal Imbalance, while the matching thresholds below are
		/// labelled only Diagonal Score.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Diagonal Imbalance In Research", Order = 110, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseDiagonalInResearch { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Tape Sweep In Research", Order = 111, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseTapeSweepInResearch { get; set; }

		/// <summary>
		/// Order 112. Like the other Use flags, it has no Range attribute because it is a boolean.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Iceberg In Research", Order = 112, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseIcebergInResearch { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use DOM In Research", Order = 113, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseDomInResearch { get; set; }

		/// <summary>
		/// Order 114. The Unfinished Auction family also has detection, research and chart score
		/// thresholds below.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Unfinished Auction In Research", Order = 114, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseUnfinishedAuctionInResearch { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Exhaustion In Research", Order = 115, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseExhaustionInResearch { get; set; }

		/// <summary>
		/// Delta POC, Trap and Large VAP Node, at Orders 116 to 118, have use switches here but no
		/// threshold properties in this file.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Delta POC In Research", Order = 116, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseDeltaPocInResearch { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Trap In Research", Order = 117, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseTrapInResearch { get; set; }

		/// <summary>
		/// Last of the per-event use switches, at Order 118, the highest Order in group 18.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name = "Use Large VAP Node In Research", Order = 118, GroupName = "18 Advanced Research Event Gates")]
		public bool V239UseLargeVapInResearch { get; set; }

		// Threshold inputs are hidden from the UI but remain saved properties.
		[Browsable(false)][NinjaScriptProperty][Range(1, 100000)][Display(Name = "BigTrade Volume - Detection", Order = 20, GroupName = "18 Advanced Research Event Gates")]
		public int V239BigTradeDetectionMinVolume { get; set; }

		/// <summary>
		/// The thresholds come in triples per family: Detection, Research and Chart. BigTrade
		/// counts are volumes bounded from 1 to 100000, so zero is outside the declared range,
		/// unlike the score thresholds below.
		/// </summary>
		[Browsable(false)][NinjaScriptProperty][Range(1, 100000)][Display(Name = "BigTrade Volume - Research", Order = 21, GroupName = "18 Advanced Research Event Gates")]
		public int V239BigTradeResearchMinVolume { get; set; }

		/// <summary>
		/// Chart tiers belong to group 11 while their Order values continue the group 18 sequence.
		/// As a result, group 18 shows gaps at 22, 25, 28 and so on, and group 11 holds exactly
		/// those numbers.
		/// </summary>
		[Browsable(false)][NinjaScriptProperty][Range(1, 100000)][Display(Name = "BigTrade Volume - Chart", Order = 22, GroupName = "11 Live Event Thresholds")]
		public int V239BigTradeChartMinVolume { get; set; }

		/// <summary>
		/// Delta Bar thresholds reuse the 1 to 100000 bound of the BigTrade volumes, not the 0 to
		/// 100 score scale.
		/// </summary>
		[Browsable(false)][NinjaScriptProperty][Range(1, 100000)][Display(Name = "Delta Bar Abs - Detection", Order = 23, GroupName = "18 Advanced Research Event Gates")]
		public int V239DeltaBarDetectionMinAbs { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(1, 100000)][Display(Name = "Delta Bar Abs - Research", Order = 24, GroupName = "18 Advanced Research Event Gates")]
		public int V239DeltaBarResearchMinAbs { get; set; }

		/// <summary>
		/// Chart tier for Delta Bar, at Order 25 in group 11, following the same group split as the
		/// BigTrade chart volume.
		/// </summary>
		[Browsable(false)][NinjaScriptProperty][Range(1, 100000)][Display(Name = "Delta Bar Abs - Chart", Order = 25, GroupName = "11 Live Event Thresholds")]
		public int V239DeltaBarChartMinAbs { get; set; }

		/// <summary>
		/// From Rejection onward, the thresholds are scores bounded from 0 to 100. A value of 0 is
		/// permitted, and 101 would be flagged by a validating editor.
		/// </summary>
		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Rejection Score - Detection", Order = 26, GroupName = "18 Advanced Research Event Gates")]
		public int V239RejectionDetectionMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Rejection Score - Research", Order = 27, GroupName = "18 Advanced Research Event Gates")]
		public int V239RejectionResearchMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Rejection Score - Chart", Order = 28, GroupName = "11 Live Event Thresholds")]
		public int V239RejectionChartMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Sweep Score - Detection", Order = 29, GroupName = "18 Advanced Research Event Gates")]
		public int V239SweepDetectionMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Sweep Score - Research", Order = 30, GroupName = "18 Advanced Research Event Gates")]
		public int V239SweepResearchMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Sweep Score - Chart", Order = 31, GroupName = "11 Live Event Thresholds")]
		public int V239SweepChartMinScore { get; set; }

		/// <summary>
		/// Absorption follows the same Detection, Research, Chart triple at Orders 32, 33 and 34,
		/// with only the chart entry in group 11.
		/// </summary>
		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Absorption Score - Detection", Order = 32, GroupName = "18 Advanced Research Event Gates")]
		public int V239AbsorptionDetectionMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Absorption Score - Research", Order = 33, GroupName = "18 Advanced Research Event Gates")]
		public int V239AbsorptionResearchMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Absorption Score - Chart", Order = 34, GroupName = "11 Live Event Thresholds")]
		public int V239AbsorptionChartMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Aggression Failure Score - Detection", Order = 35, GroupName = "18 Advanced Research Event Gates")]
		public int V239AggressionFailureDetectionMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Aggression Failure Score - Research", Order = 36, GroupName = "18 Advanced Research Event Gates")]
		public int V239AggressionFailureResearchMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Aggression Failure Score - Chart", Order = 37, GroupName = "11 Live Event Thresholds")]
		public int V239AggressionFailureChartMinScore { get; set; }

		/// <summary>
		/// Pull Stack triple at Orders 38 to 40. Adding a family between existing ones would
		/// require shifting later Order values to keep the listing sequence.
		/// </summary>
		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Pull Stack Score - Detection", Order = 38, GroupName = "18 Advanced Research Event Gates")]
		public int V239PullStackDetectionMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Pull Stack Score - Research", Order = 39, GroupName = "18 Advanced Research Event Gates")]
		public int V239PullStackResearchMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Pull Stack Score - Chart", Order = 40, GroupName = "11 Live Event Thresholds")]
		public int V239PullStackChartMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "CVD Score - Detection", Order = 41, GroupName = "18 Advanced Research Event Gates")]
		public int V239CvdDetectionMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "CVD Score - Research", Order = 42, GroupName = "18 Advanced Research Event Gates")]
		public int V239CvdResearchMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "CVD Score - Chart", Order = 43, GroupName = "11 Live Event Thresholds")]
		public int V239CvdChartMinScore { get; set; }

		/// <summary>
		/// Vacuum triple at Orders 44 to 46, with the same 0 to 100 bounds as the other score
		/// families.
		/// </summary>
		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Vacuum Score - Detection", Order = 44, GroupName = "18 Advanced Research Event Gates")]
		public int V239VacuumDetectionMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Vacuum Score - Research", Order = 45, GroupName = "18 Advanced Research Event Gates")]
		public int V239VacuumResearchMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Vacuum Score - Chart", Order = 46, GroupName = "11 Live Event Thresholds")]
		public int V239VacuumChartMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Delta Ladder Score - Detection", Order = 47, GroupName = "18 Advanced Research Event Gates")]
		public int V239DeltaLadderDetectionMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Delta Ladder Score - Research", Order = 48, GroupName = "18 Advanced Research Event Gates")]
		public int V239DeltaLadderResearchMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Delta Ladder Score - Chart", Order = 49, GroupName = "11 Live Event Thresholds")]
		public int V239DeltaLadderChartMinScore { get; set; }

		/// <summary>
		/// Diagonal triple at Orders 50 to 52, matching the Diagonal Imbalance use switch above by
		/// family.
		/// </summary>
		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Diagonal Score - Detection", Order = 50, GroupName = "18 Advanced Research Event Gates")]
		public int V239DiagonalDetectionMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Diagonal Score - Research", Order = 51, GroupName = "18 Advanced Research Event Gates")]
		public int V239DiagonalResearchMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Diagonal Score - Chart", Order = 52, GroupName = "11 Live Event Thresholds")]
		public int V239DiagonalChartMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Tape Sweep Score - Detection", Order = 53, GroupName = "18 Advanced Research Event Gates")]
		public int V239TapeSweepDetectionMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Tape Sweep Score - Research", Order = 54, GroupName = "18 Advanced Research Event Gates")]
		public int V239TapeSweepResearchMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Tape Sweep Score - Chart", Order = 55, GroupName = "11 Live Event Thresholds")]
		public int V239TapeSweepChartMinScore { get; set; }

		/// <summary>
		/// Iceberg triple at Orders 56 to 58. Only the chart tier, at 58, sits in group 11.
		/// </summary>
		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Iceberg Score - Detection", Order = 56, GroupName = "18 Advanced Research Event Gates")]
		public int V239IcebergDetectionMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Iceberg Score - Research", Order = 57, GroupName = "18 Advanced Research Event Gates")]
		public int V239IcebergResearchMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Iceberg Score - Chart", Order = 58, GroupName = "11 Live Event Thresholds")]
		public int V239IcebergChartMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "DOM Score - Detection", Order = 59, GroupName = "18 Advanced Research Event Gates")]
		public int V239DomDetectionMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "DOM Score - Research", Order = 60, GroupName = "18 Advanced Research Event Gates")]
		public int V239DomResearchMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "DOM Score - Chart", Order = 61, GroupName = "11 Live Event Thresholds")]
		public int V239DomChartMinScore { get; set; }

		/// <summary>
		/// Unfinished Auction triple at Orders 62 to 64. Order 64 is the highest chart-tier Order
		/// in group 11.
		/// </summary>
		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Unfinished Auction Score - Detection", Order = 62, GroupName = "18 Advanced Research Event Gates")]
		public int V239UnfinishedAuctionDetectionMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Unfinished Auction Score - Research", Order = 63, GroupName = "18 Advanced Research Event Gates")]
		public int V239UnfinishedAuctionResearchMinScore { get; set; }

		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Unfinished Auction Score - Chart", Order = 64, GroupName = "11 Live Event Thresholds")]
		public int V239UnfinishedAuctionChartMinScore { get; set; }

		/// <summary>
		/// Exhaustion thresholds at Orders 65 and 66 are the last entries in the class part. Both
		/// are in group 18 and bounded from 0 to 100.
		/// </summary>
		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Exhaustion Score - Detection", Order = 65, GroupName = "18 Advanced Research Event Gates")]
		public int V239ExhaustionDetectionMinScore { get; set; }

		/// <summary>
		/// Research tier for Exhaustion, at Order 66, the highest threshold Order in group 18.
		/// </summary>
		[Browsable(false)][NinjaScriptProperty][Range(0, 100)][Display(Name = "Exhaustion Score - Research", Order = 66, GroupName = "18 Advanced Research Event Gates")]
		public int V239ExhaustionResearchMinScore { get; set; }
	}
}
