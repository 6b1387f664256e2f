/*
 * Flattens each bar's auction-memory snapshot into one research row per bar and supplies the bar
 * helpers that go with it. V261AuctionMemoryHeader fixes the column order, and
 * V261WriteAuctionMemory builds its values in that same order, so adding or moving a field means
 * changing both lists together. Profile summaries are turned into strings through
 * V262ProfileAuditValues and V261ProfilePrice. The V259 helpers cover per-bar volume, calendar
 * quarter and year keys, band z-scores and zones, and period-side votes. V259ResetTradingDay
 * clears the per-day RTH-open and rotation state and reloads the prior day's value area.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// The rolling R15, R60 and R240 blocks are 13 columns each, in the same order that
        /// V262ProfileAuditValues returns its values.
        /// </summary>
        private List<string> V261AuctionMemoryHeader()
        { return new List<string>{"SchemaVersion","RunId","Time","TradingDay","BarIndex","SourceQuality","ActiveSession","SessionAuctionTag","RollingProfileStack","CompositeBalanceTag","MacroProfileTag","StructuralBiasSide","StructuralBiasScore","StructuralBiasTag","FullMacroUsable","QuarterDecisionEligible","YtdDecisionEligible","PriorYearDecisionEligible","MacroExcludedLevelCount","RotationLifecycleState","RotationLifecycleSide","RotationLifecycleAgeBars","R15Ready","R15POC","R15VAH","R15VAL","R15Entropy","R15PocDominance","R15EntropyZ","R15PocDominanceZ","R15BimodalityZ","R15MigrationZ","R15ShapeConfidence","R15ShapeMethod","R15Shape","R60Ready","R60POC","R60VAH","R60VAL","R60Entropy","R60PocDominance","R60EntropyZ","R60PocDominanceZ","R60BimodalityZ","R60MigrationZ","R60ShapeConfidence","R60ShapeMethod","R60Shape","R240Ready","R240POC","R240VAH","R240VAL","R240Entropy","R240PocDominance","R240EntropyZ","R240PocDominanceZ","R240BimodalityZ","R240MigrationZ","R240ShapeConfidence","R240ShapeMethod","R240Shape","SessionReady","SessionPOC","SessionVAH","SessionVAL","SessionShape","OvernightReady","OvernightPOC","OvernightVAH","OvernightVAL","OvernightShape","RthReady","RthPOC","RthVAH","RthVAL","RthShape","DayReady","DayPOC","DayVAH","DayVAL","DayShape","DayShapeMethod","WeekReady","WeekPOC","WeekVAH","WeekVAL","WeekShape","WeekShapeMethod","MonthReady","MonthPOC","MonthVAH","MonthVAL","MonthShape","MonthShapeMethod","QuarterReady","QuarterCoverageComplete","QuarterPOC","QuarterVAH","QuarterVAL","QuarterShape","YtdReady","YtdCoverageComplete","YtdPOC","YtdVAH","YtdVAL","YtdShape","PriorYearAvailable","PriorYearPOC","PriorYearVAH","PriorYearVAL","PriorYearShape","Composite5Ready","Composite5POC","Composite5VAH","Composite5VAL","Composite5Shape","Composite20Ready","Composite20POC","Composite20VAH","Composite20VAL","Composite20Shape","DominantClusterPrice","DominantClusterRawStrength","DominantClusterPopulationPercentile","DominantClusterHistoryPercentile","DominantClusterPercentile","DominantClusterAuthority","DominantClusterWithinBarRank","DominantClusterMarginVsSecond","DominantClusterMembers","DominantClusterFamilies","DominantClusterHorizons","DominantClusterTypes","DominantClusterRole","DominantClusterTag","LongClearPathTicks","LongObstacleCount","LongObstacleStrength","LongCorridorTicks","LongCorridorState","LongPathTag","ShortClearPathTicks","ShortObstacleCount","ShortObstacleStrength","ShortCorridorTicks","ShortCorridorState","ShortPathTag","AcceptanceKey","AcceptanceState","AcceptanceTouchEpisodes","AcceptanceClosesAbove","AcceptanceClosesBelow","AcceptanceVolumeAbove","AcceptanceVolumeBelow","AcceptanceDeltaAbove","AcceptanceDeltaBelow","AcceptanceFailedReclaims","AcceptanceMaxAboveTicks","AcceptanceMaxBelowTicks","Policy"}; }
        /// <summary>
        /// A kind of 0 picks the POC tick, any positive kind picks VAH and any negative kind picks
        /// VAL; a null or not-Ready summary gives formatted NaN instead of a price.
        /// </summary>
        private string V261ProfilePrice(V261ProfileSummary p, int kind)
        { if (p == null || !p.Ready) return V225F(double.NaN); return V225F(TickIndexToPrice(kind == 0 ? p.PocTick : (kind > 0 ? p.VahTick : p.ValTick))); }
        /// <summary>
        /// A null summary is swapped for a default instance, so the row still gets its 13 columns;
        /// a missing ShapeMethod or Shape is written as the NA marker instead.
        /// </summary>
        private List<string> V262ProfileAuditValues(V261ProfileSummary p)
        { p = p ?? new V261ProfileSummary(); return new List<string>{V225B(p.Ready),V261ProfilePrice(p,0),V261ProfilePrice(p,1),V261ProfilePrice(p,-1),V225F(p.Entropy),V225F(p.PocDominance),V225F(p.EntropyZ),V225F(p.PocDominanceZ),V225F(p.BimodalityZ),V225F(p.MigrationZ),V225F(p.ShapeConfidence),p.ShapeMethod??"SHAPE_METHOD_NA",p.Shape??"PROFILE_NA"}; }
        /// <summary>
        /// Nothing is written and the row counter is left alone when there is no writer, no
        /// snapshot, no auction-memory context, or the bar time falls outside the research window.
        /// </summary>
        private void V261WriteAuctionMemory(BarOfSnapshot snap)
        { if (v261AuctionMemoryWriter == null || snap == null || snap.V261AuctionMemoryContext == null || !V250InsideResearchWindow(snap.Time)) return;
          // A missing dominant cluster becomes a default cluster so the cluster columns are still
          // filled.
          V261AuctionMemorySnapshot m=snap.V261AuctionMemoryContext; V261LevelCluster c=m.DominantCluster ?? new V261LevelCluster();
          // These 22 values line up with the header from SchemaVersion to
          // RotationLifecycleAgeBars; both Time and TradingDay are formatted from m.Time.
          List<string> vals=new List<string>{V225ResearchSchemaVersion,v225ResearchRunId,V225T(m.Time),V225D(m.Time),V225I(m.BarIndex),m.SourceQuality,m.ActiveSession,m.SessionAuctionTag,m.RollingProfileStack,m.CompositeBalanceTag,m.MacroProfileTag,V225I(m.StructuralBiasSide),V225F(m.StructuralBiasScore),m.StructuralBiasTag,V225B(m.FullMacroUsable),V225B(m.QuarterDecisionEligible),V225B(m.YtdDecisionEligible),V225B(m.PriorYearDecisionEligible),V225I(m.MacroExcludedLevelCount),m.RotationLifecycleState,V225I(m.RotationLifecycleSide),V225I(m.RotationLifecycleAgeBars)};
          // The three rolling windows are added in R15, R60, R240 order, matching the header.
          vals.AddRange(V262ProfileAuditValues(m.Rolling15)); vals.AddRange(V262ProfileAuditValues(m.Rolling60)); vals.AddRange(V262ProfileAuditValues(m.Rolling240));
          // These profile summaries must be non-null, since Ready, Shape and ShapeMethod are read
          // from them directly. Day, Week and Month add a ShapeMethod column; Quarter and Ytd put
          // a coverage flag right after Ready; PriorYear uses PriorYearAvailable in place of
          // Ready. The corridor columns come from the LowVolumeCorridor fields, and the last value
          // is the fixed Policy tag.
          vals.AddRange(new string[]{V225B(m.ActiveSessionProfile.Ready),V261ProfilePrice(m.ActiveSessionProfile,0),V261ProfilePrice(m.ActiveSessionProfile,1),V261ProfilePrice(m.ActiveSessionProfile,-1),m.ActiveSessionProfile.Shape,V225B(m.OvernightProfile.Ready),V261ProfilePrice(m.OvernightProfile,0),V261ProfilePrice(m.OvernightProfile,1),V261ProfilePrice(m.OvernightProfile,-1),m.OvernightProfile.Shape,V225B(m.RthProfile.Ready),V261ProfilePrice(m.RthProfile,0),V261ProfilePrice(m.RthProfile,1),V261ProfilePrice(m.RthProfile,-1),m.RthProfile.Shape,V225B(m.DayProfile.Ready),V261ProfilePrice(m.DayProfile,0),V261ProfilePrice(m.DayProfile,1),V261ProfilePrice(m.DayProfile,-1),m.DayProfile.Shape,m.DayProfile.ShapeMethod,V225B(m.WeekProfile.Ready),V261ProfilePrice(m.WeekProfile,0),V261ProfilePrice(m.WeekProfile,1),V261ProfilePrice(m.WeekProfile,-1),m.WeekProfile.Shape,m.WeekProfile.ShapeMethod,V225B(m.MonthProfile.Ready),V261ProfilePrice(m.MonthProfile,0),V261ProfilePrice(m.MonthProfile,1),V261ProfilePrice(m.MonthProfile,-1),m.MonthProfile.Shape,m.MonthProfile.ShapeMethod,V225B(m.QuarterProfile.Ready),V225B(m.QuarterCoverageComplete),V261ProfilePrice(m.QuarterProfile,0),V261ProfilePrice(m.QuarterProfile,1),V261ProfilePrice(m.QuarterProfile,-1),m.QuarterProfile.Shape,V225B(m.YtdProfile.Ready),V225B(m.YtdCoverageComplete),V261ProfilePrice(m.YtdProfile,0),V261ProfilePrice(m.YtdProfile,1),V261ProfilePrice(m.YtdProfile,-1),m.YtdProfile.Shape,V225B(m.PriorYearAvailable),V261ProfilePrice(m.PriorYearProfile,0),V261ProfilePrice(m.PriorYearProfile,1),V261ProfilePrice(m.PriorYearProfile,-1),m.PriorYearProfile.Shape,V225B(m.Composite5.Ready),V261ProfilePrice(m.Composite5,0),V261ProfilePrice(m.Composite5,1),V261ProfilePrice(m.Composite5,-1),m.Composite5.Shape,V225B(m.Composite20.Ready),V261ProfilePrice(m.Composite20,0),V261ProfilePrice(m.Composite20,1),V261ProfilePrice(m.Composite20,-1),m.Composite20.Shape,V225F(c.Price),V225F(c.RawStrength),V225F(c.PopulationPercentile),V225F(c.DominantHistoryPercentile),V225F(c.Percentile),V225F(c.Authority),V225I(c.WithinBarRank),V225F(c.DominanceMarginVsSecond),V225I(c.MemberCount),c.Families,c.Horizons,c.Types,c.Role,m.DominantClusterTag,V225F(m.LongClearPathTicks),V225I(m.LongObstacleCount),V225F(m.LongObstacleStrength),V225F(m.LongLowVolumeCorridorTicks),m.LongCorridorState,m.LongPathTag,V225F(m.ShortClearPathTicks),V225I(m.ShortObstacleCount),V225F(m.ShortObstacleStrength),V225F(m.ShortLowVolumeCorridorTicks),m.ShortCorridorState,m.ShortPathTag,m.AcceptanceKey,m.AcceptanceState,V225I(m.AcceptanceTouchEpisodes),V225I(m.AcceptanceClosesAbove),V225I(m.AcceptanceClosesBelow),V225F(m.AcceptanceVolumeAbove),V225F(m.AcceptanceVolumeBelow),V225F(m.AcceptanceDeltaAbove),V225F(m.AcceptanceDeltaBelow),V225I(m.AcceptanceFailedReclaims),V225F(m.AcceptanceMaxAboveTicks),V225F(m.AcceptanceMaxBelowTicks),"RESEARCH_ONLY|NO_CHART|NO_PRODUCTION_ROUTE|INCOMPLETE_MACRO_EXCLUDED|DOMINANT_HISTORY_CLUSTER|COVERAGE_AWARE_LVN|ENTRY_MODEL_PATH|ROTATION_FSM"});
          // The header count and the tag go to V225WriteRow with the values, and the row counter
          // goes up only after that call.
          V225WriteRow(v261AuctionMemoryWriter,vals,v261AuctionMemoryHeaderCount,"V263_AUCTION_MEMORY"); v261AuctionMemoryRows++; }
        private double V259BarVolume(BarOfSnapshot snap)
        {
            // A null snapshot counts as volume 1, the same floor that the last line applies.
            if (snap == null) return 1.0;
            // Traded buy plus sell volume comes first; the lines after it are used only while the
            // total is still zero or negative.
            double v=snap.Buy+snap.Sell;
            // The per-price buy sum is added only when Buy+Sell was not positive.
            if (v<=0.0 && snap.BuyByPrice!=null) v+=snap.BuyByPrice.Values.Sum();
            // The sell-side sum is reached only if the buy-side sum also left v nonpositive; with
            // Buy=Sell=0 and buy-by-price summing to 5, the result is 5 and the sell map is never
            // read.
            if (v<=0.0 && snap.SellByPrice!=null) v+=snap.SellByPrice.Values.Sum();
            // The POC volume is the last fallback when every other source gave no positive volume.
            if (v<=0.0) v=snap.PocVolume;
            // The result is at least 1.0, so 0.4 or a negative value comes back as 1.0.
            return Math.Max(1.0, v);
        }
        private DateTime V259QuarterKey(DateTime tradingDay)
        {
            DateTime d=tradingDay.Date;
            // Integer division maps each month to the first month of its quarter: August gives
            // (7/3)*3+1 = 7, so July 1; March gives (2/3)*3+1 = 1, so January 1.
            int qm=((d.Month-1)/3)*3+1;
            return new DateTime(d.Year,qm,1);
        }
        /// <summary>
        /// All days of the same calendar year share the key January 1.
        /// </summary>
        private DateTime V259YearKey(DateTime tradingDay) { return new DateTime(tradingDay.Date.Year,1,1); }
        private double V259Z(double price,double vwap,double std)
        {
            // Any NaN input, or a std below the larger of TickSize and 1e-7, gives NaN instead of
            // dividing by a near-zero spread. Example: price 101, vwap 100, std 0.5 gives z = 2.
            if (double.IsNaN(price) || double.IsNaN(vwap) || double.IsNaN(std) || std < Math.Max(TickSize, 0.0000001)) return double.NaN;
            return (price-vwap)/std;
        }
        private string V259BandZone(string prefix,double z)
        {
            // Each band includes its upper edge: z of -0.5 falls in L1_LH, exactly 0 falls in
            // HALF_POS, 2.0 falls in U1_U2 and 2.01 falls in ABOVE_U2. Infinity counts as NA here.
            if (double.IsNaN(z) || double.IsInfinity(z)) return prefix+"_NA";
            if (z <= -2.0) return prefix+"_BELOW_L2";
            if (z <= -1.0) return prefix+"_L2_L1";
            if (z <= -0.5) return prefix+"_L1_LH";
            if (z < 0.0) return prefix+"_HALF_NEG";
            if (z <= 0.5) return prefix+"_HALF_POS";
            if (z <= 1.0) return prefix+"_UH_U1";
            if (z <= 2.0) return prefix+"_U1_U2";
            return prefix+"_ABOVE_U2";
        }
        private int V259ResolvePeriodSide(double z,double slopeTicks)
        {
            if (double.IsNaN(z)) return 0;
            // The long test runs first and wins any overlap. A slope of 0.03 ticks with z -0.8
            // gives 1, and z 0.7 gives 1 even when the slope is -0.05.
            if ((slopeTicks >= 0.02 && z >= -1.0) || z >= 0.65) return 1;
            // This is the mirror short rule; it is reached only when the long rule failed.
            if ((slopeTicks <= -0.02 && z <= 1.0) || z <= -0.65) return -1;
            return 0;
        }
        private double V259SlopeTicks(double priceSlope)
        {
            // A nonpositive TickSize gives a slope of 0, which leaves V259ResolvePeriodSide to
            // decide from the ±0.65 z thresholds alone.
            if (TickSize <= 0.0) return 0.0;
            return priceSlope/TickSize;
        }
        private bool V259Inside(double price,double low,double high)
        {
            // The order of the bounds does not matter and both edges count as inside; any NaN
            // gives false.
            return !double.IsNaN(price) && !double.IsNaN(low) && !double.IsNaN(high) && price >= Math.Min(low,high) && price <= Math.Max(low,high);
        }
        private void V259ResetTradingDay(DateTime day)
        {
            // This resets all per-day RTH-open and rotation state for the new trading day.
            v259TradingDay=day;
            v259RthOpenCaptured=false;
            v259RthOpenInsidePriorValue=false;
            v259RthOpenPrice=double.NaN;
            // The prior day's VAH and VAL come from lastFinalDay only when it has levels;
            // otherwise they are NaN, and V259Inside then reports false against them.
            v259PriorDayVah=(lastFinalDay!=null && lastFinalDay.HasLevels)?TickIndexToPrice(lastFinalDay.VahTick):double.NaN;
            v259PriorDayVal=(lastFinalDay!=null && lastFinalDay.HasLevels)?TickIndexToPrice(lastFinalDay.ValTick):double.NaN;
            v259RotationArmed=false;
            v259RotationArmedBar=-1;
            v259RotationHigh=double.NaN;
            v259RotationLow=double.NaN;
            v259RotationFailureSide=0;
            // The lifecycle goes back to idle, and -1 marks the confirm and failure bars as not
            // yet set.
            v262RotationLifecycleState="ROTATION_IDLE";
            v262RotationConfirmBar=-1;
            v262RotationFailureBar=-1;
            v262RotationBreakCandidateSide=0;
            v262RotationBreakConfirmCount=0;
            v262RotationEnvelopeFrozen=false;
        }
    }
}
