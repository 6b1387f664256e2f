/*
 * Turns one V238ResearchFeatureSnapshot into an ordered list of strings, one entry per feature
 * column. The method reads the snapshot field by field in a fixed sequence. Numeric and boolean
 * fields pass through the V225I, V225F or V225B helpers to become strings, and string fields are
 * added as they are. Every step adds exactly one entry on both the null and the non-null branch,
 * so a null snapshot still yields a row of the same width, filled with typed defaults. No state is
 * kept between calls, and each call builds a fresh list.
 */
#region Using declarations
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Script.Serialization;
using System.Windows;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V238 resilient research decision features (817-trade diagnostics)

        /// <summary>
        /// The result is positional: an entry means something only through its index, so adding,
        /// removing or reordering any Add shifts every later entry by one place. A null f is
        /// accepted and gives a full row of defaults instead of throwing.
        /// </summary>
        private List<string> V238ResearchFeatureValues(V238ResearchFeatureSnapshot f)
        {
            // A new list is built on each call, so the caller owns the result and can change it
            // without affecting later calls.
            var v = new List<string>();

            // Numeric entries use the form f == null ? default : member, so the member is read
            // only when f is non-null. For a null snapshot this entry is V225I(0).
            v.Add(V225I(f == null ? 0 : f.SetupSide));
            // A non-null snapshot contributes its string field unchanged. The sentinel text, here
            // NONE, is used only when the whole snapshot is null, not when the field itself is
            // null or empty.
            v.Add(f == null ? "NONE" : f.SetupFamily);
            v.Add(f == null ? "NONE" : f.SetupCode);
            v.Add(V225F(f == null ? 0.0 : f.SetupScore));
            v.Add(f == null ? "NONE" : f.SetupReason);
            // Boolean columns use f != null && member. The && stops at a null snapshot, so the
            // member is never read and false is formatted; otherwise the stored flag is used.
            v.Add(V225B(f != null && f.SetupChartConfirmed));
            v.Add(f == null ? "NONE" : f.SetupLane);
            v.Add(f == null ? "NONE" : f.SetupConfirmation);
            v.Add(V225I(f == null ? 0 : f.SetupOptionCount));
            v.Add(f == null ? "NONE" : f.SetupAlternatives);

            // This group is side, score and code, with null defaults 0, 0.0 and NONE.
            v.Add(V225I(f == null ? 0 : f.DominantEventSide));
            v.Add(V225F(f == null ? 0.0 : f.DominantEventScore));
            v.Add(f == null ? "NONE" : f.DominantEventCode);

            v.Add(f == null ? "NONE" : f.EpisodeKey);
            // The age defaults to -1 rather than 0, so a null snapshot does not produce the same
            // text as an age of zero bars.
            v.Add(V225I(f == null ? -1 : f.EpisodeAgeBars));

            // Three aligned counts come before their quality label. A null snapshot gives 0, 0, 0
            // and Q0_UNAVAILABLE.
            v.Add(V225I(f == null ? 0 : f.AlignedEventCount));
            v.Add(V225I(f == null ? 0 : f.AlignedTrueEventCount));
            v.Add(V225I(f == null ? 0 : f.AlignedProxyEventCount));
            // Most quality columns in this method default to Q0_UNAVAILABLE. V263DataQualityTag
            // near the end uses DATA_Q0 instead.
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.AlignedSourceQuality);

            // These counts and EventStack are separate fields from the Aligned ones above, and
            // this method does not check any relation between the two groups.
            v.Add(V225I(f == null ? 0 : f.TrueEventCount));
            v.Add(V225I(f == null ? 0 : f.ProxyEventCount));
            v.Add(f == null ? "NONE" : f.EventStack);
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.SourceQuality);

            // The footprint source defaults to NONE, its quality to Q0_UNAVAILABLE, and
            // FootprintExact to false.
            v.Add(f == null ? "NONE" : f.FootprintSource);
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.FootprintQuality);
            v.Add(V225B(f != null && f.FootprintExact));

            // From here on, most event families follow the same pattern: a side as an integer,
            // then prices, scores, a tag and a quality, each with its own null default.
            v.Add(V225I(f == null ? 0 : f.RejectionSide));
            // Price columns default to double.NaN while scores default to 0.0. So for a null
            // snapshot, V225F receives NaN here and 0.0 on the next line.
            v.Add(V225F(f == null ? double.NaN : f.RejectionPrice));
            v.Add(V225F(f == null ? 0.0 : f.RejectionScore));
            // Tag defaults are specific to each family, such as REJ_NONE here and SWP_NONE below,
            // so a null row keeps a distinct token in each tag column.
            v.Add(f == null ? "REJ_NONE" : f.RejectionTag);
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.RejectionQuality);

            v.Add(V225I(f == null ? 0 : f.SweepSide));
            v.Add(V225F(f == null ? double.NaN : f.SweepPrice));
            v.Add(V225F(f == null ? 0.0 : f.SweepScore));
            v.Add(f == null ? "SWP_NONE" : f.SweepTag);
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.SweepQuality);

            // The two eligible counts come first, and the two event lists they go with follow
            // them.
            v.Add(V225I(f == null ? 0 : f.ResearchEligibleEventCount));
            v.Add(V225I(f == null ? 0 : f.ChartEligibleEventCount));
            v.Add(f == null ? "NONE" : f.ResearchEligibleEvents);
            v.Add(f == null ? "NONE" : f.ChartEligibleEvents);

            // In this group the quality column comes before the tag, the reverse of the Rejection
            // and Sweep groups. Readers that rely on position must keep that order.
            v.Add(V225I(f == null ? 0 : f.DeltaBarSide));
            v.Add(V225F(f == null ? 0.0 : f.DeltaBarValue));
            v.Add(V225F(f == null ? 0.0 : f.DeltaBarScore));
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.DeltaBarQuality);
            v.Add(f == null ? "DELTA_BAR_NONE" : f.DeltaBarTag);

            // Absorption adds an IsProxy flag after its quality column. It is false for a null
            // snapshot because of the short-circuiting &&.
            v.Add(V225I(f == null ? 0 : f.AbsorptionSide));
            v.Add(V225F(f == null ? double.NaN : f.AbsorptionPrice));
            v.Add(V225F(f == null ? 0.0 : f.AbsorptionScore));
            v.Add(f == null ? "ABS_NONE" : f.AbsorptionTag);
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.AbsorptionQuality);
            v.Add(V225B(f != null && f.AbsorptionIsProxy));

            // DeltaEfficiency sits inside the AggressionFailure group, between its score and its
            // tag.
            v.Add(V225I(f == null ? 0 : f.AggressionFailureSide));
            v.Add(V225F(f == null ? 0.0 : f.AggressionFailureScore));
            v.Add(V225F(f == null ? 0.0 : f.DeltaEfficiency));
            v.Add(f == null ? "AGG_FAIL_NONE" : f.AggressionFailureTag);
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.AggressionFailureQuality);

            // The PullStack group carries two separate volumes, stack first and then pull. Both
            // default to 0.0.
            v.Add(V225I(f == null ? 0 : f.PullStackSide));
            v.Add(V225F(f == null ? 0.0 : f.PullStackScore));
            v.Add(V225F(f == null ? 0.0 : f.PullStackStackVolume));
            v.Add(V225F(f == null ? 0.0 : f.PullStackPullVolume));
            v.Add(f == null ? "PULL_STACK_NONE" : f.PullStackTag);
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.PullStackQuality);
            v.Add(V225B(f != null && f.PullStackIsProxy));

            // The CVD divergence group has four columns and no proxy flag.
            v.Add(V225I(f == null ? 0 : f.CvdDivergenceSide));
            v.Add(V225F(f == null ? 0.0 : f.CvdDivergenceScore));
            v.Add(f == null ? "CVD_DIV_NONE" : f.CvdDivergenceTag);
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.CvdDivergenceQuality);

            // The LiquidityVacuum group ends with its own IsProxy flag, like Absorption and
            // PullStack.
            v.Add(V225I(f == null ? 0 : f.LiquidityVacuumSide));
            v.Add(V225F(f == null ? 0.0 : f.LiquidityVacuumScore));
            v.Add(f == null ? "VACUUM_NONE" : f.LiquidityVacuumTag);
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.LiquidityVacuumQuality);
            v.Add(V225B(f != null && f.LiquidityVacuumIsProxy));

            // MarketSpeed has no side column. It starts with its score, and its tag defaults to
            // SPEED_NA rather than a _NONE token.
            v.Add(V225F(f == null ? 0.0 : f.MarketSpeedScore));
            v.Add(V225F(f == null ? 0.0 : f.MarketSpeedPrints));
            v.Add(V225F(f == null ? 0.0 : f.MarketSpeedVolume));
            v.Add(f == null ? "SPEED_NA" : f.MarketSpeedTag);
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.MarketSpeedQuality);

            // The DeltaLadder layout is side, level count, volume, start price, end price, score
            // and tag. The level count goes through V225I and both prices default to NaN.
            v.Add(V225I(f == null ? 0 : f.DeltaLadderSide));
            v.Add(V225I(f == null ? 0 : f.DeltaLadderLevels));
            v.Add(V225F(f == null ? 0.0 : f.DeltaLadderVolume));
            v.Add(V225F(f == null ? double.NaN : f.DeltaLadderStartPrice));
            v.Add(V225F(f == null ? double.NaN : f.DeltaLadderEndPrice));
            v.Add(V225F(f == null ? 0.0 : f.DeltaLadderScore));
            v.Add(f == null ? "DL_CONSEC_NONE" : f.DeltaLadderTag);

            // Diagonal uses the same seven-column layout as DeltaLadder, so the two groups line up
            // column for column.
            v.Add(V225I(f == null ? 0 : f.DiagonalSide));
            v.Add(V225I(f == null ? 0 : f.DiagonalLevels));
            v.Add(V225F(f == null ? 0.0 : f.DiagonalVolume));
            v.Add(V225F(f == null ? double.NaN : f.DiagonalStartPrice));
            v.Add(V225F(f == null ? double.NaN : f.DiagonalEndPrice));
            v.Add(V225F(f == null ? 0.0 : f.DiagonalScore));
            v.Add(f == null ? "DIAG_IMB_NONE" : f.DiagonalTag);

            // TapeSweep extends that layout with DurationMs before its score, and ends with
            // source, quality and tag in that order.
            v.Add(V225I(f == null ? 0 : f.TapeSweepSide));
            v.Add(V225I(f == null ? 0 : f.TapeSweepLevels));
            v.Add(V225F(f == null ? 0.0 : f.TapeSweepVolume));
            v.Add(V225F(f == null ? double.NaN : f.TapeSweepStartPrice));
            v.Add(V225F(f == null ? double.NaN : f.TapeSweepEndPrice));
            v.Add(V225F(f == null ? 0.0 : f.TapeSweepDurationMs));
            v.Add(V225F(f == null ? 0.0 : f.TapeSweepScore));
            v.Add(f == null ? "NONE" : f.TapeSweepSource);
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.TapeSweepQuality);
            v.Add(f == null ? "TAPE_SWEEP_NONE" : f.TapeSweepTag);

            // Iceberg has nine columns. It uses a class field in the tag position, and ends with
            // two volumes and a reload count formatted by V225I.
            v.Add(V225I(f == null ? 0 : f.IcebergSide));
            v.Add(V225F(f == null ? double.NaN : f.IcebergPrice));
            v.Add(V225F(f == null ? 0.0 : f.IcebergScore));
            v.Add(f == null ? "ICE_NONE" : f.IcebergClass);
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.IcebergQuality);
            v.Add(V225B(f != null && f.IcebergIsProxy));
            v.Add(V225F(f == null ? 0.0 : f.IcebergConsumedVolume));
            v.Add(V225F(f == null ? 0.0 : f.IcebergDisplayedVolume));
            v.Add(V225I(f == null ? 0 : f.IcebergReloadCount));

            // BigTrade lists volume before price, while LargeVap below lists price before volume.
            // Truth defaults to A_NONE.
            v.Add(V225I(f == null ? 0 : f.BigTradeSide));
            v.Add(V225F(f == null ? 0.0 : f.BigTradeVolume));
            v.Add(V225F(f == null ? double.NaN : f.BigTradePrice));
            v.Add(f == null ? "A_NONE" : f.BigTradeTruth);
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.BigTradeQuality);
            v.Add(V225B(f != null && f.BigTradeIsProxy));

            // LargeVap has no quality column. Its tag defaults to VAP_NODE_NONE.
            v.Add(V225I(f == null ? 0 : f.LargeVapSide));
            v.Add(V225F(f == null ? double.NaN : f.LargeVapPrice));
            v.Add(V225F(f == null ? 0.0 : f.LargeVapVolume));
            v.Add(V225F(f == null ? 0.0 : f.LargeVapScore));
            v.Add(f == null ? "VAP_NODE_NONE" : f.LargeVapTag);

            // In DomFlow, as in DeltaBar, quality comes before tag.
            v.Add(V225I(f == null ? 0 : f.DomFlowSide));
            v.Add(V225F(f == null ? 0.0 : f.DomFlowScore));
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.DomFlowQuality);
            v.Add(f == null ? "DOM_FLOW_NONE" : f.DomFlowTag);
            // Six windowed values follow in buy/sell pairs for the 250Ms, 1S and 3S windows, each
            // 0.0 when the snapshot is null.
            v.Add(V225F(f == null ? 0.0 : f.DomBuy250Ms));
            v.Add(V225F(f == null ? 0.0 : f.DomSell250Ms));
            v.Add(V225F(f == null ? 0.0 : f.DomBuy1S));
            v.Add(V225F(f == null ? 0.0 : f.DomSell1S));
            v.Add(V225F(f == null ? 0.0 : f.DomBuy3S));
            v.Add(V225F(f == null ? 0.0 : f.DomSell3S));

            // UnfinishedAuction and Exhaustion below share one shape: side, price (NaN default),
            // score and tag.
            v.Add(V225I(f == null ? 0 : f.UnfinishedAuctionSide));
            v.Add(V225F(f == null ? double.NaN : f.UnfinishedAuctionPrice));
            v.Add(V225F(f == null ? 0.0 : f.UnfinishedAuctionScore));
            v.Add(f == null ? "UA_NONE" : f.UnfinishedAuctionTag);

            v.Add(V225I(f == null ? 0 : f.ExhaustionSide));
            v.Add(V225F(f == null ? double.NaN : f.ExhaustionPrice));
            v.Add(V225F(f == null ? 0.0 : f.ExhaustionScore));
            v.Add(f == null ? "EXHAUST_NONE" : f.ExhaustionTag);

            // In the DeltaPoc group, the shift in ticks goes through V225F, so it is formatted as
            // a double even though it counts ticks.
            v.Add(V225I(f == null ? 0 : f.DeltaPocSide));
            v.Add(V225F(f == null ? double.NaN : f.DeltaPocPrice));
            v.Add(V225F(f == null ? 0.0 : f.DeltaPocShiftTicks));
            v.Add(f == null ? "DPOC_NONE" : f.DeltaPocTag);

            // Trap has only side, score and tag, with no price or quality column.
            v.Add(V225I(f == null ? 0 : f.TrapSide));
            v.Add(V225F(f == null ? 0.0 : f.TrapScore));
            v.Add(f == null ? "TRAP_NONE" : f.TrapTag);

            // Confluence puts its four numeric columns first, then tag, kind and regime, then five
            // flags.
            v.Add(V225I(f == null ? 0 : f.ConfluenceSide));
            v.Add(V225F(f == null ? 0.0 : f.ConfluenceScore));
            v.Add(V225I(f == null ? 0 : f.ConfluenceLayers));
            v.Add(V225I(f == null ? 0 : f.ConfluenceAgreeingTrueEvents));
            v.Add(f == null ? "CONF_NONE" : f.ConfluenceTag);
            v.Add(f == null ? "KIND_NA" : f.ConfluenceKind);
            v.Add(f == null ? "REG_NA" : f.ConfluenceRegime);
            // Each of these five flags is false for a null snapshot. A non-null snapshot
            // contributes its own value for each one.
            v.Add(V225B(f != null && f.ConfluenceRegimeMatch));
            v.Add(V225B(f != null && f.ConfluenceAtEdge));
            v.Add(V225B(f != null && f.ConfluenceCanonicalFirstTouch));
            v.Add(V225B(f != null && f.ConfluenceClusterAligned));
            v.Add(V225B(f != null && f.ConfluenceEligible));

            // The V252 columns start with a readiness flag. The values after it are still written
            // when it is false, because nothing here checks it.
            v.Add(V225B(f != null && f.V252IauReady));
            // The four line values default to NaN, like the other price-like columns.
            v.Add(V225F(f == null ? double.NaN : f.V252Tenkan));
            v.Add(V225F(f == null ? double.NaN : f.V252Kijun));
            v.Add(V225F(f == null ? double.NaN : f.V252SpanA));
            v.Add(V225F(f == null ? double.NaN : f.V252SpanB));
            v.Add(V225I(f == null ? 0 : f.V252CloudSide));
            v.Add(V225F(f == null ? 0.0 : f.V252CloudThicknessTicks));
            v.Add(V225I(f == null ? 0 : f.V252TkCrossSide));
            // Cross ages default to 999 rather than -1; for a null snapshot this entry is
            // V225I(999). The flat ages a few lines below default to 0.
            v.Add(V225I(f == null ? 999 : f.V252TkCrossAge));
            v.Add(V225B(f != null && f.V252PerfectCross));
            v.Add(V225B(f != null && f.V252EqualCross));
            v.Add(V225I(f == null ? 0 : f.V252CloudSwitchSide));
            v.Add(V225I(f == null ? 999 : f.V252CloudSwitchAge));
            v.Add(V225I(f == null ? 0 : f.V252KijunFlatAge));
            v.Add(V225I(f == null ? 0 : f.V252SpanBFlatAge));
            // There are twelve box columns: high, low and mid for each of the 9, 26, 52 and 78
            // windows, all NaN when the snapshot is null. The two Box52 ratio columns after them
            // default to 0.0 instead.
            v.Add(V225F(f == null ? double.NaN : f.V252Box9High));
            v.Add(V225F(f == null ? double.NaN : f.V252Box9Low));
            v.Add(V225F(f == null ? double.NaN : f.V252Box9Mid));
            v.Add(V225F(f == null ? double.NaN : f.V252Box26High));
            v.Add(V225F(f == null ? double.NaN : f.V252Box26Low));
            v.Add(V225F(f == null ? double.NaN : f.V252Box26Mid));
            v.Add(V225F(f == null ? double.NaN : f.V252Box52High));
            v.Add(V225F(f == null ? double.NaN : f.V252Box52Low));
            v.Add(V225F(f == null ? double.NaN : f.V252Box52Mid));
            v.Add(V225F(f == null ? double.NaN : f.V252Box78High));
            v.Add(V225F(f == null ? double.NaN : f.V252Box78Low));
            v.Add(V225F(f == null ? double.NaN : f.V252Box78Mid));
            v.Add(V225F(f == null ? 0.0 : f.V252Box52WidthTicks));
            v.Add(V225F(f == null ? 0.0 : f.V252Box52AtrRatio));
            // Both couple sides and the pressure side and agreement go through V225I. Only the
            // pressure strength is a double.
            v.Add(V225I(f == null ? 0 : f.V252Couple926Side));
            v.Add(V225I(f == null ? 0 : f.V252Couple2652Side));
            v.Add(V225I(f == null ? 0 : f.V252PressureSide));
            v.Add(V225F(f == null ? 0.0 : f.V252PressureStrength));
            v.Add(V225I(f == null ? 0 : f.V252PressureAgreement));
            // Nearest-level columns: id and type default to NONE, price and distance to NaN, state
            // to LEVEL_NA, age to -1 and touches to 0.
            v.Add(f == null ? "NONE" : f.V252NearestLevelId);
            v.Add(f == null ? "NONE" : f.V252NearestLevelType);
            v.Add(V225F(f == null ? double.NaN : f.V252NearestLevelPrice));
            v.Add(V225F(f == null ? double.NaN : f.V252NearestLevelDistanceTicks));
            v.Add(f == null ? "LEVEL_NA" : f.V252NearestLevelState);
            v.Add(V225I(f == null ? -1 : f.V252NearestLevelAge));
            v.Add(V225I(f == null ? 0 : f.V252NearestLevelTouches));
            v.Add(V225B(f != null && f.V252NearestLevelFirstTouch));
            v.Add(V225I(f == null ? 0 : f.V252NearestLevelReactionSide));
            // The anchor group follows the same rule, with NONE for its ids and -1 for its age.
            v.Add(f == null ? "NONE" : f.V252NearestAnchorId);
            v.Add(f == null ? "NONE" : f.V252NearestAnchorSource);
            v.Add(V225I(f == null ? 0 : f.V252NearestAnchorSide));
            v.Add(V225I(f == null ? -1 : f.V252NearestAnchorAge));
            // The time window label is followed by two flags for specific windows, both false for
            // a null snapshot.
            v.Add(f == null ? "TIME_NONE" : f.V252TimeWindow);
            v.Add(V225B(f != null && f.V252T26Window));
            v.Add(V225B(f != null && f.V252T52Window));
            // NStructure age defaults to 999, like the cross and cloud-switch ages. The phase
            // defaults to N_PHASE_NONE.
            v.Add(V225I(f == null ? 0 : f.V252NStructureSide));
            v.Add(V225F(f == null ? 0.0 : f.V252NStructureScore));
            v.Add(V225I(f == null ? 999 : f.V252NStructureAge));
            v.Add(f == null ? "N_NONE" : f.V252NStructureTag);
            v.Add(f == null ? "N_PHASE_NONE" : f.V252NPhase);
            // Both Ofi values default to 0.0, and the source defaults to OFI_NONE.
            v.Add(V225F(f == null ? 0.0 : f.V252OfiProxy));
            v.Add(V225F(f == null ? 0.0 : f.V252OfiEma));
            v.Add(f == null ? "OFI_NONE" : f.V252OfiSource);
            v.Add(V225I(f == null ? 0 : f.V252OfiBreakoutSide));
            v.Add(V225F(f == null ? 0.0 : f.V252OfiBreakoutScore));
            // The opening range has NaN bounds and a false ready flag for a null snapshot.
            v.Add(V225F(f == null ? double.NaN : f.V252OpeningRangeHigh));
            v.Add(V225F(f == null ? double.NaN : f.V252OpeningRangeLow));
            v.Add(V225B(f != null && f.V252OpeningRangeReady));
            // Six side/score pairs follow, each side 0 and each score 0.0 when the snapshot is
            // null.
            v.Add(V225I(f == null ? 0 : f.V252Vwap2ReversionSide));
            v.Add(V225F(f == null ? 0.0 : f.V252Vwap2ReversionScore));
            v.Add(V225B(f != null && f.V252Vwap2FirstTouch));
            v.Add(V225I(f == null ? 0 : f.V252BreakRetestSide));
            v.Add(V225F(f == null ? 0.0 : f.V252BreakRetestScore));
            v.Add(V225I(f == null ? 0 : f.V252OpeningDriveSide));
            v.Add(V225F(f == null ? 0.0 : f.V252OpeningDriveScore));
            v.Add(V225I(f == null ? 0 : f.V252LvnContinuationSide));
            v.Add(V225F(f == null ? 0.0 : f.V252LvnContinuationScore));
            v.Add(V225I(f == null ? 0 : f.V252StackedImbalanceSide));
            v.Add(V225F(f == null ? 0.0 : f.V252StackedImbalanceScore));
            v.Add(V225I(f == null ? 0 : f.V252NyFailedAuctionSide));
            v.Add(V225F(f == null ? 0.0 : f.V252NyFailedAuctionScore));
            // A count and a tag list close the V252 block.
            v.Add(V225I(f == null ? 0 : f.V252StrategyCount));
            v.Add(f == null ? "NONE" : f.V252StrategyTags);

            // The V257 block also opens with its own readiness flag.
            v.Add(V225B(f != null && f.V257Ready));
            v.Add(V225I(f == null ? 0 : f.V257InternalStructureSide));
            // Here the event string sits between side and score, unlike the side, score, code
            // order of DominantEvent.
            v.Add(f == null ? "INTERNAL_NONE" : f.V257InternalStructureEvent);
            v.Add(V225F(f == null ? 0.0 : f.V257InternalStructureScore));
            v.Add(V225I(f == null ? 0 : f.V257StructureBias));
            v.Add(V225I(f == null ? 0 : f.V257StructureSide));
            v.Add(f == null ? "STRUCT257_NONE" : f.V257StructureEvent);
            v.Add(f == null ? "STRUCT257_NONE" : f.V257StructureVariant);
            v.Add(V225F(f == null ? 0.0 : f.V257StructureScore));
            // The protected high and low are prices and so default to NaN.
            v.Add(V225F(f == null ? double.NaN : f.V257ProtectedHigh));
            v.Add(V225F(f == null ? double.NaN : f.V257ProtectedLow));
            v.Add(V225I(f == null ? 0 : f.V257StructureSweepSide));
            v.Add(V225F(f == null ? double.NaN : f.V257StructureSweepPrice));
            v.Add(f == null ? "NONE" : f.V257StructureSweepSource);
            v.Add(V225I(f == null ? 0 : f.V257DisplacementSide));
            v.Add(V225F(f == null ? 0.0 : f.V257DisplacementScore));
            v.Add(V225I(f == null ? 0 : f.V257BreakRetestSide));
            v.Add(V225B(f != null && f.V257NewSwingConfirmed));
            v.Add(V225I(f == null ? 0 : f.V257LiquiditySweepSide));
            // The pool group has no side column: id, type, price, distance, state and a
            // first-touch flag.
            v.Add(f == null ? "NONE" : f.V257NearestPoolId);
            v.Add(f == null ? "NONE" : f.V257NearestPoolType);
            v.Add(V225F(f == null ? double.NaN : f.V257NearestPoolPrice));
            v.Add(V225F(f == null ? double.NaN : f.V257NearestPoolDistanceTicks));
            v.Add(f == null ? "POOL_NA" : f.V257NearestPoolState);
            v.Add(V225B(f != null && f.V257NearestPoolFirstTouch));
            // The Fvg group is id, side, low, high, distance, state, first touch and overlap. The
            // Ob group below mirrors it position for position.
            v.Add(f == null ? "NONE" : f.V257NearestFvgId);
            v.Add(V225I(f == null ? 0 : f.V257NearestFvgSide));
            v.Add(V225F(f == null ? double.NaN : f.V257NearestFvgLow));
            v.Add(V225F(f == null ? double.NaN : f.V257NearestFvgHigh));
            v.Add(V225F(f == null ? double.NaN : f.V257NearestFvgDistanceTicks));
            v.Add(f == null ? "FVG_NA" : f.V257NearestFvgState);
            v.Add(V225B(f != null && f.V257NearestFvgFirstTouch));
            v.Add(f == null ? "NONE" : f.V257NearestFvgOverlap);
            v.Add(f == null ? "NONE" : f.V257NearestObId);
            v.Add(V225I(f == null ? 0 : f.V257NearestObSide));
            v.Add(V225F(f == null ? double.NaN : f.V257NearestObLow));
            v.Add(V225F(f == null ? double.NaN : f.V257NearestObHigh));
            v.Add(V225F(f == null ? double.NaN : f.V257NearestObDistanceTicks));
            v.Add(f == null ? "OB_NA" : f.V257NearestObState);
            v.Add(V225B(f != null && f.V257NearestObFirstTouch));
            v.Add(f == null ? "NONE" : f.V257NearestObOverlap);
            // Trendline and channel columns mix sides, states with _NA defaults, and NaN-defaulted
            // prices, positions and widths.
            v.Add(V225I(f == null ? 0 : f.V257TrendlineSide));
            v.Add(f == null ? "TL_NA" : f.V257TrendlineState);
            v.Add(V225F(f == null ? double.NaN : f.V257TrendlinePrice));
            v.Add(V225F(f == null ? double.NaN : f.V257TrendlineDistanceTicks));
            v.Add(f == null ? "CHANNEL_NA" : f.V257ChannelState);
            v.Add(V225F(f == null ? double.NaN : f.V257ChannelPosition));
            v.Add(V225F(f == null ? double.NaN : f.V257ChannelWidthTicks));
            // The Midas group ends with a cluster count that defaults to 0.
            v.Add(f == null ? "NONE" : f.V257NearestMidasId);
            v.Add(f == null ? "NONE" : f.V257NearestMidasSource);
            v.Add(V225I(f == null ? 0 : f.V257NearestMidasSide));
            v.Add(V225F(f == null ? double.NaN : f.V257NearestMidasVwap));
            v.Add(V225F(f == null ? double.NaN : f.V257NearestMidasDistanceTicks));
            v.Add(f == null ? "MIDAS_NA" : f.V257NearestMidasState);
            v.Add(V225B(f != null && f.V257NearestMidasFirstTouch));
            v.Add(V225I(f == null ? 0 : f.V257MidasClusterCount));
            // The day type label defaults to DAYTYPE_NA, the same token V294AuctionDayType uses
            // further down.
            v.Add(f == null ? "DAYTYPE_NA" : f.V257VwapDayType);
            v.Add(V225F(f == null ? 0.0 : f.V257VwapDayTypeScore));
            v.Add(V225F(f == null ? 0.0 : f.V257VwapSlopeTicksPerBar));
            v.Add(V225I(f == null ? 0 : f.V257VwapCrossCount));
            v.Add(f == null ? "NONE" : f.V257SetupTags);

            // The V262 block opens with four flags and an excluded-level count.
            v.Add(V225B(f != null && f.V262AuctionMemoryReady));
            v.Add(V225B(f != null && f.V262QuarterDecisionEligible));
            v.Add(V225B(f != null && f.V262YtdDecisionEligible));
            v.Add(V225B(f != null && f.V262PriorYearDecisionEligible));
            v.Add(V225I(f == null ? 0 : f.V262MacroExcludedLevelCount));
            // V263 cluster columns are interleaved inside the V262 cluster group. A column's
            // position follows this listing, not its prefix.
            v.Add(V225F(f == null ? double.NaN : f.V262ClusterPrice));
            v.Add(V225F(f == null ? 0.0 : f.V262ClusterRawStrength));
            v.Add(V225F(f == null ? 0.0 : f.V263ClusterPopulationPercentile));
            v.Add(V225F(f == null ? 0.0 : f.V263ClusterDominantHistoryPercentile));
            v.Add(V225I(f == null ? 0 : f.V263ClusterWithinBarRank));
            v.Add(V225F(f == null ? 0.0 : f.V263ClusterDominanceMarginVsSecond));
            v.Add(V225F(f == null ? 0.0 : f.V262ClusterPercentile));
            v.Add(V225F(f == null ? 0.0 : f.V262ClusterAuthority));
            v.Add(V225I(f == null ? 0 : f.V262ClusterFamilyCount));
            v.Add(V225I(f == null ? 0 : f.V262ClusterHorizonCount));
            v.Add(f == null ? "CLUSTER_NA" : f.V262ClusterRole);
            // The long path has five columns (clear path, obstacle count, obstacle strength,
            // corridor and tag). The short path at the next five entries mirrors it.
            v.Add(V225F(f == null ? 0.0 : f.V262LongClearPathTicks));
            v.Add(V225I(f == null ? 0 : f.V262LongObstacleCount));
            v.Add(V225F(f == null ? 0.0 : f.V262LongObstacleStrength));
            v.Add(V225F(f == null ? 0.0 : f.V262LongCorridorTicks));
            v.Add(f == null ? "PATH_NA" : f.V262LongPathTag);
            v.Add(V225F(f == null ? 0.0 : f.V262ShortClearPathTicks));
            v.Add(V225I(f == null ? 0 : f.V262ShortObstacleCount));
            v.Add(V225F(f == null ? 0.0 : f.V262ShortObstacleStrength));
            v.Add(V225F(f == null ? 0.0 : f.V262ShortCorridorTicks));
            v.Add(f == null ? "PATH_NA" : f.V262ShortPathTag);
            v.Add(f == null ? "ACCEPT_NA" : f.V262AcceptanceState);
            // The rotation state defaults to ROTATION_IDLE, a named state rather than an _NA
            // token.
            v.Add(f == null ? "ROTATION_IDLE" : f.V262RotationLifecycleState);
            v.Add(V225I(f == null ? 0 : f.V262RotationLifecycleSide));
            v.Add(V225I(f == null ? 0 : f.V262RotationLifecycleAgeBars));
            // The V263 sequence and response columns follow. The response age defaults to 999 and
            // the response state to RESP_NONE.
            v.Add(f == null ? "SEQ_NONE" : f.V263SequenceTag);
            v.Add(V225I(f == null ? 0 : f.V263SequenceSide));
            v.Add(V225F(f == null ? 0.0 : f.V263SequenceScore));
            v.Add(f == null ? "NONE" : f.V263LastResponseEventCode);
            v.Add(V225I(f == null ? 0 : f.V263LastResponseSide));
            v.Add(V225I(f == null ? 999 : f.V263LastResponseAgeBars));
            v.Add(f == null ? "RESP_NONE" : f.V263LastResponseState);
            v.Add(V225F(f == null ? 0.0 : f.V263LastResponseDeficitTicks));
            // The surprise state defaults to SURPRISE_NA, and the trap tag to TRAPINV_NONE, which
            // is distinct from the TRAP_NONE default used earlier.
            v.Add(f == null ? "SURPRISE_NA" : f.V263SurpriseState);
            v.Add(f == null ? "TRAPINV_NONE" : f.V263TrapTag);
            v.Add(V225I(f == null ? 0 : f.V263TrapSide));
            v.Add(V225B(f != null && f.V263TrapConfirmed));
            // The confirmation delay defaults to -1, so a null snapshot does not read as a
            // zero-bar delay.
            v.Add(V225I(f == null ? -1 : f.V263TrapConfirmDelayBars));
            v.Add(V225F(f == null ? 0.0 : f.V263TrapMoveBeforeConfirmationTicks));
            v.Add(f == null ? "EDGEDECAY_NA" : f.V263EdgeDecayTag);
            v.Add(f == null ? "EXEC_NA" : f.V263ExecutionQualityTag);
            // Data confidence defaults to 0.0, and its quality tag to DATA_Q0.
            v.Add(V225F(f == null ? 0.0 : f.V263DataConfidenceScore));
            v.Add(f == null ? "DATA_Q0" : f.V263DataQualityTag);
            // V294 columns follow without a readiness flag of their own.
            v.Add(V225I(f == null ? 0 : f.V294FpQualitySide));
            v.Add(V225F(f == null ? 0.0 : f.V294FpQualityScore));
            v.Add(f == null ? "FPQ_NONE" : f.V294FpQualityTag);
            v.Add(V225F(f == null ? 0.0 : f.V294MaxRowDelta));
            // The price of the maximum row delta defaults to NaN, while the delta and its
            // percentages default to 0.0.
            v.Add(V225F(f == null ? double.NaN : f.V294MaxRowDeltaPrice));
            v.Add(V225F(f == null ? 0.0 : f.V294MaxRowDeltaPct));
            v.Add(V225F(f == null ? 0.0 : f.V294ExtremeRowDeltaPct));
            v.Add(V225I(f == null ? 0 : f.V294ExtremeFailureSide));
            v.Add(V225F(f == null ? 0.0 : f.V294ExtremeFailureScore));
            v.Add(f == null ? "FP_EXTREME_NONE" : f.V294ExtremeFailureTag);
            // These V294 stacked-imbalance columns are separate from the V252 ones earlier and
            // occupy their own positions.
            v.Add(V225I(f == null ? 0 : f.V294StackedImbalanceSide));
            v.Add(V225I(f == null ? 0 : f.V294StackedImbalanceLevels));
            v.Add(V225F(f == null ? 0.0 : f.V294StackedImbalanceScore));
            v.Add(f == null ? "FP_STACK_NONE" : f.V294StackedImbalanceTag);
            // The tape sequence group mixes doubles, a block count through V225I and a handoff
            // side, and ends with its quality label.
            v.Add(V225I(f == null ? 0 : f.V294TapeSequenceSide));
            v.Add(V225F(f == null ? 0.0 : f.V294TapeSequenceScore));
            v.Add(f == null ? "TSEQ_NONE" : f.V294TapeSequenceTag);
            v.Add(V225F(f == null ? 0.0 : f.V294TapeSequenceVolume));
            v.Add(V225I(f == null ? 0 : f.V294TapeSequenceBlocks));
            v.Add(V225F(f == null ? 0.0 : f.V294TapeAvgTradeSizeProxy));
            v.Add(V225I(f == null ? 0 : f.V294TapeHandoffSide));
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.V294TapeQuality);
            v.Add(V225I(f == null ? 0 : f.V294AuctionSide));
            v.Add(V225F(f == null ? 0.0 : f.V294AuctionScore));
            v.Add(f == null ? "AUCT294_NONE" : f.V294AuctionTag);
            // The InitialBalance high, low and mid default to NaN, and the ready flag is false for
            // a null snapshot.
            v.Add(V225F(f == null ? double.NaN : f.V294InitialBalanceHigh));
            v.Add(V225F(f == null ? double.NaN : f.V294InitialBalanceLow));
            v.Add(V225F(f == null ? double.NaN : f.V294InitialBalanceMid));
            v.Add(V225B(f != null && f.V294InitialBalanceReady));
            v.Add(f == null ? "DAYTYPE_NA" : f.V294AuctionDayType);
            v.Add(f == null ? "Q0_UNAVAILABLE" : f.V294AuctionQuality);

            // Every Add above runs on both branches, so the list has the same length for null and
            // non-null input.
            return v;
        }
        #endregion
    }
}
