/*
 * Declares the tunable thresholds and on/off switches for the indicator's live chart events,
 * research event gates, setup and confluence engines, research discovery and validation router.
 * They are plain auto-properties on the partial indicator class. Each is marked as a NinjaScript
 * parameter, and its Display attribute places it by GroupName and Order. The Range attributes
 * declare allowed spans, but the auto-properties do not enforce them: a value assigned in code
 * outside its range is stored as given. With no logic in the accessors, readers always see the
 * last value assigned.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Web.Script.Serialization;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		#region Properties

		/// <summary>
		/// Chart-tier minimum for the V239 exhaustion score, declared on a 0 to 100 scale.
		/// Browsable(false), as on nearly every property here, keeps it out of the property grid
		/// while NinjaScriptProperty still keeps it a parameter.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="Exhaustion Score - Chart", Order=67, GroupName="11 Live Event Thresholds")]
		public int V239ExhaustionChartMinScore { get; set; }

		/// <summary>
		/// Several V239 event kinds below repeat a three-tier pattern with separate Detection,
		/// Research and Chart values. Detection and Research sit in group 18, while Chart sits in
		/// group 11. The tiers are independent properties, and nothing here forces any ordering
		/// among them. This delta POC shift is counted in ticks, and its range admits zero.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="Delta POC Shift Ticks - Detection", Order=68, GroupName="18 Advanced Research Event Gates")]
		public int V239DeltaPocDetectionMinTicks { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="Delta POC Shift Ticks - Research", Order=69, GroupName="18 Advanced Research Event Gates")]
		public int V239DeltaPocResearchMinTicks { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="Delta POC Shift Ticks - Chart", Order=70, GroupName="11 Live Event Thresholds")]
		public int V239DeltaPocChartMinTicks { get; set; }

		/// <summary>
		/// Trap score tiers follow the same 0 to 100 range as the exhaustion score. Order continues
		/// 71 to 73 across both groups, but Order only sorts within one GroupName.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="Trap Score - Detection", Order=71, GroupName="18 Advanced Research Event Gates")]
		public int V239TrapDetectionMinScore { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="Trap Score - Research", Order=72, GroupName="18 Advanced Research Event Gates")]
		public int V239TrapResearchMinScore { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="Trap Score - Chart", Order=73, GroupName="11 Live Event Thresholds")]
		public int V239TrapChartMinScore { get; set; }

		/// <summary>
		/// Large VAP volume tiers use a range of 1 to 100000, so unlike the score and tick
		/// thresholds above, zero falls outside the declared span.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 100000)]
		[Display(Name="Large VAP Volume - Detection", Order=74, GroupName="18 Advanced Research Event Gates")]
		public int V239LargeVapDetectionMinVolume { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 100000)]
		[Display(Name="Large VAP Volume - Research", Order=75, GroupName="18 Advanced Research Event Gates")]
		public int V239LargeVapResearchMinVolume { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 100000)]
		[Display(Name="Large VAP Volume - Chart", Order=76, GroupName="11 Live Event Thresholds")]
		public int V239LargeVapChartMinVolume { get; set; }


		/// <summary>
		/// Order restarts at low numbers here because group 10 is sorted on its own; the 67 to 76
		/// values above belong to other groups.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Key Events Near Edge Only", Order=2, GroupName="10 Live Chart Events")]
		public bool ChartKeyEventsNearEdgeOnly { get; set; }

		/// <summary>
		/// Distance in ticks used by the near-edge options, declared from 1 to 100 so the range
		/// excludes a zero distance.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 100)]
		[Display(Name="Near Edge Distance Ticks", Order=3, GroupName="10 Live Chart Events")]
		public int ChartEventNearEdgeTicks { get; set; }

		/// <summary>
		/// Cap per side per bar, declared from 1 to 8.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 8)]
		[Display(Name="Max Events Per Side Per Bar", Order=4, GroupName="10 Live Chart Events")]
		public int ChartEventMaxPerSidePerBar { get; set; }

		/// <summary>
		/// Font size is bounded to 8 through 28.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(8, 28)]
		[Display(Name="Event Font Size", Order=5, GroupName="10 Live Chart Events")]
		public int ChartEventFontSize { get; set; }

		/// <summary>
		/// Offset in ticks, declared from 2 to 30, so the declared minimum is never zero.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(2, 30)]
		[Display(Name="Event Offset Ticks", Order=6, GroupName="10 Live Chart Events")]
		public int ChartEventOffsetTicks { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Show Event Values", Order=7, GroupName="10 Live Chart Events")]
		public bool ChartShowEventValues { get; set; }


		/// <summary>
		/// The Description text is what the grid would show as this setting's help. The range
		/// starts at 1, so the declared span excludes zero.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 100000)]
		[Display(Name="Delta Bar Min Abs Delta", Order=12, GroupName="10 Live Chart Events", Description="Always-visible Delta Bar threshold. Default 50; independent of edge, session and setup filters.")]
		public int ChartDeltaBarMinAbsDelta { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Delta Bar Near Edge Only", Order=13, GroupName="10 Live Chart Events")]
		public bool ChartDeltaBarNearEdgeOnly { get; set; }

		/// <summary>
		/// Most chart event families in this group pair a quality, size or delta threshold with a
		/// cooldown in bars. Each cooldown is declared from 0 to 100, so zero is within range.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="Delta Bar Cooldown Bars", Order=14, GroupName="10 Live Chart Events")]
		public int ChartDeltaBarCooldownBars { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Delta Bar Numeric Only", Order=15, GroupName="10 Live Chart Events")]
		public bool ChartDeltaBarNumericOnly { get; set; }

		/// <summary>
		/// Delta ladder settings take Order 71 to 75, which places them after FAC at 61 to 62 and
		/// before ICE at 81 to 82 within this group. The same numbers in group 18 do not clash,
		/// because sorting is per group.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 100000)]
		[Display(Name="Delta Ladder Level Delta", Order=71, GroupName="10 Live Chart Events")]
		public int DeltaLadderLevelDeltaThreshold { get; set; }

		/// <summary>
		/// Count of stacked levels, declared from 1 to 20.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 20)]
		[Display(Name="Delta Ladder Stacked Levels", Order=72, GroupName="10 Live Chart Events")]
		public int DeltaLadderStackedLevelsThreshold { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="Delta Ladder Min Quality", Order=73, GroupName="10 Live Chart Events")]
		public int ChartDeltaLadderMinQuality { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Delta Ladder Near Edge Only", Order=74, GroupName="10 Live Chart Events")]
		public bool ChartDeltaLadderNearEdgeOnly { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="Delta Ladder Cooldown Bars", Order=75, GroupName="10 Live Chart Events")]
		public int ChartDeltaLadderCooldownBars { get; set; }

		/// <summary>
		/// Order 11 puts this ahead of the Delta Bar settings at 12 to 15. The other BigTrade
		/// settings follow at 16 to 20, so this family is split in display order.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 100000)]
		[Display(Name="BigTrade Display Min Volume", Order=11, GroupName="10 Live Chart Events")]
		public int ChartBigTradeMinVolume { get; set; }


		/// <summary>
		/// Unlike every other property in this file, this one has no Browsable(false), so it is the
		/// only one that can appear in the property grid.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name="BigTrade Near Edge Only", Order=17, GroupName="10 Live Chart Events")]
		public bool ChartBigTradeNearEdgeOnly { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="BigTrade Cooldown Bars", Order=18, GroupName="10 Live Chart Events")]
		public int ChartBigTradeCooldownBars { get; set; }

		/// <summary>
		/// Opacity is declared on a 0 to 100 scale.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="BigTrade Box Opacity", Order=19, GroupName="10 Live Chart Events")]
		public int ChartBigTradeBoxOpacity { get; set; }

		/// <summary>
		/// Box height is declared in ticks from 2 to 20.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(2, 20)]
		[Display(Name="BigTrade Box Height Ticks", Order=20, GroupName="10 Live Chart Events")]
		public int ChartBigTradeBoxHeightTicks { get; set; }

		/// <summary>
		/// Width in bars, declared from 1 to 5. Order 16 places it before the near-edge option at
		/// 17, though it is declared after the opacity and height settings.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 5)]
		[Display(Name="BigTrade Box Width Bars", Order=16, GroupName="10 Live Chart Events")]
		public int ChartBigTradeBoxWidthBars { get; set; }

		/// <summary>
		/// ABS quality gate on the 0 to 100 scale shared by the other Min Quality settings in this
		/// group.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="ABS Min Quality", Order=26, GroupName="10 Live Chart Events")]
		public int ChartAbsorptionMinQuality { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="ABS Cooldown Bars", Order=27, GroupName="10 Live Chart Events")]
		public int ChartAbsorptionCooldownBars { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="REJ Min Quality", Order=31, GroupName="10 Live Chart Events")]
		public int ChartRejectionMinQuality { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="REJ Cooldown Bars", Order=32, GroupName="10 Live Chart Events")]
		public int ChartRejectionCooldownBars { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="EVR Min Quality", Order=41, GroupName="10 Live Chart Events")]
		public int ChartEvrMinQuality { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="EVR Cooldown Bars", Order=42, GroupName="10 Live Chart Events")]
		public int ChartEvrCooldownBars { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="SWP Min Quality", Order=51, GroupName="10 Live Chart Events")]
		public int ChartSweepMinQuality { get; set; }

		/// <summary>
		/// SWP and FAC absolute-delta thresholds start their range at 0, while the Delta Bar
		/// threshold starts at 1.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100000)]
		[Display(Name="SWP Min Abs Delta", Order=52, GroupName="10 Live Chart Events")]
		public int ChartSweepMinAbsDelta { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="SWP Cooldown Bars", Order=53, GroupName="10 Live Chart Events")]
		public int ChartSweepCooldownBars { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100000)]
		[Display(Name="FAC Min Abs Delta", Order=61, GroupName="10 Live Chart Events")]
		public int ChartFailedAcceptMinAbsDelta { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="FAC Cooldown Bars", Order=62, GroupName="10 Live Chart Events")]
		public int ChartFailedAcceptCooldownBars { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="ICE Min Quality", Order=81, GroupName="10 Live Chart Events")]
		public int ChartIcebergMinQuality { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="ICE Cooldown Bars", Order=82, GroupName="10 Live Chart Events")]
		public int ChartIcebergCooldownBars { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="IMB Min Quality", Order=91, GroupName="10 Live Chart Events")]
		public int ChartImbalanceMinQuality { get; set; }

		/// <summary>
		/// Minimum level count for IMB, declared from 1 to 20, the same span as the delta ladder
		/// stacked levels.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 20)]
		[Display(Name="IMB Min Levels", Order=92, GroupName="10 Live Chart Events")]
		public int ChartImbalanceMinLevels { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="IMB Cooldown Bars", Order=93, GroupName="10 Live Chart Events")]
		public int ChartImbalanceCooldownBars { get; set; }

		/// <summary>
		/// TR gate and cooldown use the common 0 to 100 ranges.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="TR Min Quality", Order=101, GroupName="10 Live Chart Events")]
		public int ChartTapeMinQuality { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="TR Cooldown Bars", Order=102, GroupName="10 Live Chart Events")]
		public int ChartTapeCooldownBars { get; set; }

		/// <summary>
		/// PS pair is the last family in group 10, at Order 111 to 112.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="PS Min Quality", Order=111, GroupName="10 Live Chart Events")]
		public int ChartPullStackMinQuality { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="PS Cooldown Bars", Order=112, GroupName="10 Live Chart Events")]
		public int ChartPullStackCooldownBars { get; set; }


		/// <summary>
		/// Group 06 switches and scores. MasterSetupMinScore is declared at the end of the file,
		/// but its Order 4 displays it between the engine switch at 3 and the labels switch at 9.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Enable Context Scoring", Order=1, GroupName="06 Setup Engine")]
		public bool EnableContextScoring { get; set; }

		/// <summary>
		/// Declared minimum is 1, not 0, so the range excludes a zero score.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 100)]
		[Display(Name="Context Min Score For Setup", Order=2, GroupName="06 Setup Engine")]
		public int ContextMinScoreForSetup { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Enable Master Setup Engine", Order=3, GroupName="06 Setup Engine")]
		public bool EnableMasterSetupEngine { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Show Master Setup Labels", Order=9, GroupName="06 Setup Engine")]
		public bool ShowMasterSetupLabels { get; set; }

		/// <summary>
		/// Group 07B collects the confluence engine switches, thresholds and V250 execution
		/// options, ordered 1 through 13.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Enable Canonical Confluence", Order=1, GroupName="07B Research Confluence")]
		public bool EnableConfluenceEngine { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Show Confluence Markers", Order=2, GroupName="07B Research Confluence")]
		public bool ShowConfluenceMarkers { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Show Elite Confluence Arrows", Order=3, GroupName="07B Research Confluence")]
		public bool ShowConfluenceArrows { get; set; }

		/// <summary>
		/// Layer count is declared from 2 to 7, so a single layer is below the declared minimum.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(2, 7)]
		[Display(Name="Confluence Min Layers", Order=4, GroupName="07B Research Confluence")]
		public int ConfluenceMinLayers { get; set; }

		/// <summary>
		/// Confluence scores are double, unlike the integer thresholds elsewhere, so fractional
		/// values such as 72.5 fit the 0 to 100 range.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="Confluence Min Score", Order=5, GroupName="07B Research Confluence")]
		public double ConfluenceMinScore { get; set; }

		/// <summary>
		/// Elite score is a separate value from the minimum score above. Nothing here requires it
		/// to be the higher of the two.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(Name="Confluence Elite Score", Order=6, GroupName="07B Research Confluence")]
		public double ConfluenceEliteScore { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Direction-aware Regime Filter", Order=7, GroupName="07B Research Confluence")]
		public bool ConfluenceRegimeFilter { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Strict True-event/First-touch Gate", Order=8, GroupName="07B Research Confluence")]
		public bool ConfluenceStrictGating { get; set; }

		/// <summary>
		/// Cooldown range is 0 to 60, narrower than the 0 to 100 used by the chart event cooldowns.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(0, 60)]
		[Display(Name="Confluence Cooldown Bars", Order=9, GroupName="07B Research Confluence")]
		public int ConfluenceCooldownBars { get; set; }

		/// <summary>
		/// V250 execution switches, each an independent bool.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Execute Canonical MP8", Order=10, GroupName="07B Research Confluence")]
		public bool V250EnableMicroPullback8Execution { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Execute Canonical Halfback (research first)", Order=11, GroupName="07B Research Confluence")]
		public bool V250EnableHalfbackExecution { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Require Exact Entry-model Parity", Order=12, GroupName="07B Research Confluence")]
		public bool V250RequireCanonicalParity { get; set; }

		/// <summary>
		/// Count declared from 1 to 6.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 6)]
		[Display(Name="Minimum True Events", Order=13, GroupName="07B Research Confluence")]
		public int V250MinimumTrueEvents { get; set; }



		/// <summary>
		/// Group 12 holds the trend pullback discovery settings: one switch, two bounds and an
		/// alignment flag.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Enable Trend Pullback Discovery", Order=1, GroupName="12 Research Discovery")]
		public bool EnableTrendPullbackDiscovery { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 100)]
		[Display(Name="Trend Pullback Min Score", Order=2, GroupName="12 Research Discovery")]
		public int TrendPullbackDiscoveryMinScore { get; set; }

		/// <summary>
		/// Edge distance in ticks, declared from 1 to 40.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 40)]
		[Display(Name="Trend Pullback Max Edge Ticks", Order=3, GroupName="12 Research Discovery")]
		public int TrendPullbackDiscoveryMaxEdgeTicks { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Trend Pullback Require HTF Alignment", Order=4, GroupName="12 Research Discovery")]
		public bool TrendPullbackRequireHtfAlignment { get; set; }


		/// <summary>
		/// Group 14 router settings are all bools, one per lane or validation. Each can be set
		/// without regard to the others.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Enable HVB Production Lane", Order=1, GroupName="14 Validation Router")]
		public bool V237EnableHvbProduction { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Enable Selective ABR Production", Order=2, GroupName="14 Validation Router")]
		public bool V237EnableAbrSelectiveProduction { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Enable HWR NY Open Validation", Order=3, GroupName="14 Validation Router")]
		public bool V237EnableHwrNyOpenValidation { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Enable Selected-Edge 3DP Validation", Order=4, GroupName="14 Validation Router")]
		public bool V237Enable3dpSelectedEdgeValidation { get; set; }

		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Enable TPC After Hours Validation", Order=5, GroupName="14 Validation Router")]
		public bool V237EnableTpcAfterHoursValidation { get; set; }

		/// <summary>
		/// Last router switch, Order 6.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Display(Name="Use Adaptive Impact Thresholds", Order=6, GroupName="14 Validation Router")]
		public bool V237UseAdaptiveImpactThresholds { get; set; }

		/// <summary>
		/// Declared here but shown in group 06 at Order 4. Its 1 to 100 range matches
		/// ContextMinScoreForSetup.
		/// </summary>
		[Browsable(false)]
		[NinjaScriptProperty]
		[Range(1, 100)]
		[Display(Name="Master Setup Min Score", Order=4, GroupName="06 Setup Engine")]
		public int MasterSetupMinScore { get; set; }

		#endregion
	}
}
