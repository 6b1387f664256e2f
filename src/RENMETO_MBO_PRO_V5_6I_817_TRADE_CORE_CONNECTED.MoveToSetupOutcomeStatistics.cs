/*
 * Resolves triggered setup entries bar by bar against their stop and target prices, labels the raw
 * move after a source bar, and assigns each bar time to a discovery, embargo, validation or final
 * segment by its trading-day position in the research window. Executable statistics come from
 * per-base observation lists: same-day, same-bar, same-side entries are collapsed, entries
 * overlapping an earlier episode plus cooldown are dropped, and the rest are summed into per-day
 * and per-month stress-R buckets. Those day buckets feed month qualification counts,
 * child-minus-remainder daily differences and a seeded circular block bootstrap. The segment
 * trading-day list is built once and then reused behind a ready flag.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
#endregion
namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        public int V286ComposerOutcomeBars { get; set; }
        public bool V286ComposerUseAtrNormalization { get; set; }
        public double V286ComposerMinAtrMove { get; set; }
        public int V292ComposerMinTradingDaysPerMonth { get; set; }
        public int V292ComposerEmpiricalRepetitions { get; set; }
        public int V292ComposerBlockLengthDays { get; set; }
        public int V292ComposerEpisodeCooldownBars { get; set; }
        public int ResearchWindowCalendarDays { get; set; }
        /// <summary>
        /// Fills the outcome fields of r and returns at once when r is not triggered or tick size
        /// is not positive. The outcome window ends at sourceBar plus the larger of 60 and
        /// V286ComposerOutcomeBars, capped at CurrentBar; for example sourceBar 100, setting 40 and
        /// CurrentBar 500 give outBar 160.
        /// </summary>
        private void V286M2SResolveOutcome(int sourceBar,V286M2SArchetype a,V286M2SEntryResult r)
        {
            if(a==null||r==null||!r.Triggered||TickSize<=0)return;
            int outBar=Math.Min(CurrentBar,sourceBar+Math.Max(60,V286ComposerOutcomeBars));
            // An INTRABAR_ entry leaves the order of touches on the entry bar unknown, so the scan
            // starts on the next bar and entry-bar touches only set ambiguity flags.
            bool entryBarRisk=r.EntryTiming.StartsWith("INTRABAR_",StringComparison.Ordinal);
            r.EntryBarAmbiguous=entryBarRisk;
            r.OutcomeStartBar=entryBarRisk?r.EntryBar+1:r.EntryBar;
            if(entryBarRisk)
            {
                double eO,eH,eL,eC; DateTime eT;
                if(V286M2STryBar(r.EntryBar,out eO,out eH,out eL,out eC,out eT))
                {
                    // A long (Side above zero) hits its stop when the low reaches StopPrice and
                    // its target when the high reaches DestinationPrice; a short mirrors this.
                    r.EntryBarStopTouched=a.Side>0?eL<=r.StopPrice:eH>=r.StopPrice;
                    r.EntryBarTargetTouched=a.Side>0?eH>=r.DestinationPrice:eL<=r.DestinationPrice;
                    if(r.EntryBarStopTouched&&r.EntryBarTargetTouched)r.AmbiguityStatus="AMBIGUOUS_ENTRY_BAR_BOTH_HIT";
                    else if(r.EntryBarStopTouched)r.AmbiguityStatus="AMBIGUOUS_ENTRY_BAR_STOP_TOUCH";
                    else if(r.EntryBarTargetTouched)r.AmbiguityStatus="AMBIGUOUS_ENTRY_BAR_TARGET_TOUCH";
                    else r.AmbiguityStatus="AMBIGUOUS_ENTRY_BAR_SEQUENCE";
                }
                // These counters move even when the entry bar cannot be read, in which case both
                // touch flags keep their prior values.
                v292M2SAmbiguousEntryBars++;
                if(r.EntryBarStopTouched)v292M2SEntryBarStopRisk++;
            }
            double mfe=0,mae=0;string oc="TIME";double outR=0;int realOutBar=outBar;
            r.Outcome="TIME";r.StressOutcome="TIME";r.OutcomeBar=outBar;
            double lastClose=r.EntryPrice;
            // An intrabar entry on the last available bar has no bar to scan, so the result is
            // censored with zero gross R, and stress R is -1 only when the entry bar touched the
            // stop; MFE and MAE are left unset on this path.
            if(r.OutcomeStartBar>outBar)
            {
                r.Outcome="CENSORED_NO_POST_ENTRY_BAR";
                r.StressOutcome=r.EntryBarStopTouched?"AMBIGUOUS_ENTRY_BAR_AS_SL":"CENSORED";
                r.GrossR=0.0;
                r.StressR=r.EntryBarStopTouched?-1.0:0.0;
                return;
            }
            // Excursions in ticks are measured from the entry price up to and including the exit
            // bar; the scan stops at the first stop or target hit or at the first bar that cannot
            // be read, and a bar hitting both books zero gross R while stress treats it as a stop.
            for(int i=r.OutcomeStartBar;i<=outBar;i++)
            {
                double o,h,l,c; DateTime tm;
                if(!V286M2STryBar(i,out o,out h,out l,out c,out tm))break;
                lastClose=c;
                double fav=a.Side>0?(h-r.EntryPrice)/TickSize:(r.EntryPrice-l)/TickSize;
                double adv=a.Side>0?(r.EntryPrice-l)/TickSize:(h-r.EntryPrice)/TickSize;
                mfe=Math.Max(mfe,fav);mae=Math.Max(mae,adv);
                bool stop=a.Side>0?l<=r.StopPrice:h>=r.StopPrice;
                bool target=a.Side>0?h>=r.DestinationPrice:l<=r.DestinationPrice;
                if(stop&&target)
                {
                    oc="AMBIGUOUS_BOTH_HIT";r.Outcome=oc;r.StressOutcome="AMBIGUOUS_BOTH_AS_SL";realOutBar=i;r.OutcomeBar=realOutBar;r.BothHitSameBar=true;r.GrossR=0.0;
                    v292M2SAmbiguousBothHits++;
                    break;
                }
                else if(stop)
                {
                    oc="SL";outR=-1.0;realOutBar=i;r.Outcome=oc;r.StressOutcome=oc;r.OutcomeBar=realOutBar;r.GrossR=outR;break;
                }
                else if(target)
                {
                    oc="TP";realOutBar=i;r.Outcome=oc;r.StressOutcome=oc;r.OutcomeBar=realOutBar;r.GrossR=r.PlannedRR;break;
                }
            }
            // A time exit is marked to the last close read, in stop units, clamped to between -1
            // and PlannedRR; a long entered at 100.00 with last close 100.50, tick 0.25 and
            // StopTicks 8 marks 2 ticks, which is 0.25R. If no bar was read, lastClose is still
            // the entry price and the mark is zero.
            if(oc=="TIME")
            {
                double mark=a.Side*(lastClose-r.EntryPrice)/TickSize;
                outR=Math.Max(-1.0,Math.Min(r.PlannedRR,mark/Math.Max(1,r.StopTicks)));
                r.GrossR=outR;
            }
            r.MfeTicks=mfe;r.MaeTicks=mae;
            // Stress deducts a fixed 2 ticks expressed in R; with StopTicks 8 that is 0.25R, so a
            // TP at PlannedRR 2 stresses to 1.75 and a stop or both-hit bar stresses to -1.25.
            double extra=2.0/Math.Max(1,r.StopTicks);
            // An entry-bar stop touch replaces the stress label and result even when the scan
            // later ended at TP.
            if(r.EntryBarStopTouched)r.StressOutcome="AMBIGUOUS_ENTRY_BAR_AS_SL";
            if(r.BothHitSameBar)r.StressR=-1.0-extra;
            else if(r.EntryBarStopTouched)r.StressR=-1.0-extra;
            else r.StressR=r.GrossR-extra;
        }
        /// <summary>
        /// Excursions are measured from the source bar close over the bars after it, with the same
        /// window cap as outcome resolution, and the first matching label wins. With normalization
        /// on, atrN is atrTicks times V286ComposerMinAtrMove but at least 1; with it off atrN is 0
        /// and only the fixed floors apply. With normalization off, mfe 50 and mae 30 gives 30
        /// above max(12, 22.5), so the label is DIRTY_TWO_SIDED when V410BtMinLots is at most 50.
        /// </summary>
        private void V286M2SMoveMetrics(int sourceBar,BarOfSnapshot source,int side,double atrTicks,out double mfe,out double mae,out string label)
        {
            mfe= 0;mae=0;label="NO_MOVE";
            int outBar=Math.Min(CurrentBar,sourceBar+Math.Max(60,V286ComposerOutcomeBars));
            for(int i=sourceBar+1;i<=outBar;i++)
            {
                double o,h,l,c;DateTime t;
                if(!V286M2STryBar(i,out o,out h,out l,out c,out t))break;
                mfe=Math.Max(mfe,side>0?(h-source.Close)/TickSize:(source.Close-l)/TickSize);
                mae=Math.Max(mae,side>0?(source.Close-l)/TickSize:(h-source.Close)/TickSize);
            }
            double atrN=V286ComposerUseAtrNormalization?Math.Max(1.0,atrTicks*V286ComposerMinAtrMove):0.0;
            if(mae>Math.Max(12.0,0.45*Math.Max(1,mfe))&&mfe>=Math.Max(V410BtMinLots,atrN))label="DIRTY_TWO_SIDED";
            else if(mfe>=Math.Max(120.0,atrN*2.0))label="CLEAN_TREND_120";
            else if(mfe>=Math.Max(V354ChallengeMinForce,atrN*1.35))label="CLEAN_TREND_60";
            else if(mfe>=Math.Max(30.0,atrN))label="CLEAN_SCALP_30";
            else if(mfe>=Math.Max(V410BtMinLots,atrN*0.75))label="CLEAN_SCALP_20";
            else label="FALSE_OR_NO_LAUNCH";
        }
        /// <summary>
        /// Uses GetDayKey when it succeeds and falls back to the calendar date when it throws,
        /// counting each fallback.
        /// </summary>
        private DateTime V292M2STradingDayDate(DateTime time)
        {
            DateTime d;
            try{d=GetDayKey(time);d=d.Date;}
            catch{v292M2SSegmentTradingDayFallbacks++;d=time.Date;}
            return d;
        }
        private bool V292M2SIsWeekdayTradingDay(DateTime d)
        {
            DayOfWeek w=d.DayOfWeek;
            return w!=DayOfWeek.Saturday&&w!=DayOfWeek.Sunday;
        }
        /// <summary>
        /// Collects the sorted distinct trading days of the loaded bars within the inclusive start
        /// and end days. Once the ready flag is set, this method returns at once, so a later call
        /// with a different window reuses the first list. If enumeration throws or finds no day,
        /// every Monday to Friday in the range is used, with no holiday exclusion.
        /// </summary>
        private void V292M2SPrepareExactSegmentTradingDays(DateTime startDay,DateTime endDay)
        {
            if(v292M2SSegmentMapReady)return;
            v292M2SSegmentTradingDays.Clear();
            HashSet<DateTime> seen=new HashSet<DateTime>();
            try
            {
                int count=Bars==null?0:Bars.Count;
                for(int i=0;i<count;i++)
                {
                    DateTime d=GetDayKey(Bars.GetTime(i)).Date;
                    if(d<startDay.Date||d>endDay.Date)continue;
                    if(seen.Add(d))v292M2SSegmentTradingDays.Add(d);
                }
                v292M2SSegmentTradingDays.Sort();
            }
            catch
            {
                v292M2SSegmentTradingDays.Clear();
                v292M2SSegmentTradingDayFallbacks++;
            }
            if(v292M2SSegmentTradingDays.Count==0)
            {
                for(DateTime d=startDay.Date;d<=endDay.Date;d=d.AddDays(1))
                    if(V292M2SIsWeekdayTradingDay(d))v292M2SSegmentTradingDays.Add(d);
                v292M2SSegmentTradingDayFallbacks++;
            }
            v292M2SSegmentTradingDayCount=v292M2SSegmentTradingDays.Count;
            v292M2SSegmentMapReady=true;
        }
        /// <summary>
        /// Returns a 1-based ordinal; a day not in the list maps to its insertion point clamped to
        /// between 1 and Count. With days Mar 4, Mar 5 and Mar 7, Mar 6 gets insertion index 2 and
        /// ordinal 3, the same as Mar 7, and an empty list yields 1.
        /// </summary>
        private int V292M2STradingDayOrdinal(DateTime day)
        {
            int ix=v292M2SSegmentTradingDays.BinarySearch(day.Date);
            if(ix>=0)return ix+1;
            ix=~ix;
            return Math.Max(1,Math.Min(v292M2SSegmentTradingDays.Count,ix+1));
        }
        private string V286M2SSegment(DateTime time)
        {
            if(V286DiscoveryPassActive())return "DISCOVERY";
            if(V286ValidationPassActive())return "VALIDATION";
            // Without an effective research start, the window reaches back
            // ResearchWindowCalendarDays days, counting the day of time itself. Without a resolved
            // or requested end, time itself is the end.
            DateTime startRaw=v269EffectiveResearchStart!=DateTime.MinValue?v269EffectiveResearchStart:time.AddDays(-Math.Max(1,ResearchWindowCalendarDays)+1);
            DateTime endDay=v275ResolvedResearchEndDate!=DateTime.MinValue?v275ResolvedResearchEndDate:(v281RequestedResearchEndTradingDay!=DateTime.MinValue?v281RequestedResearchEndTradingDay:time);
            DateTime startDay=startRaw.Date;
            V292M2SPrepareExactSegmentTradingDays(startDay,endDay.Date);

            DateTime day=V292M2STradingDayDate(time);
            int n=Math.Max(1,v292M2SSegmentTradingDays.Count);
            int ordinal=V292M2STradingDayOrdinal(day);
            // With n trading days and L as floor(n*V410PaceQuietSecFrac) but at least 1: for n
            // 100, ordinals 1 to 50 are DISCOVERY, 51 to 55 EMBARGO_1, the next L are VALIDATION,
            // the next 5 EMBARGO_2 and the rest FINAL_OOS. Each gap is n/20, limited to between 1
            // and 7 days.
            int discoveryEnd=Math.Max(1,(int)Math.Floor(n*0.50));
            int firstGap=Math.Min(7,Math.Max(1,n/20));
            int secondGap=Math.Min(7,Math.Max(1,n/20));
            int validationLength=Math.Max(1,(int)Math.Floor(n*V410PaceQuietSecFrac));
            if(ordinal<=discoveryEnd)return "DISCOVERY";
            if(ordinal<=discoveryEnd+firstGap)return "EMBARGO_1";
            if(ordinal<=discoveryEnd+firstGap+validationLength)return "VALIDATION";
            if(ordinal<=discoveryEnd+firstGap+validationLength+secondGap)return "EMBARGO_2";
            return "FINAL_OOS";
        }
        /// <summary>
        /// Null archetype or model becomes NONE, a null dimension becomes BASE, and a null or empty
        /// value becomes NA, so absent parts still give a stable key.
        /// </summary>
        private string V292M2SRuleId(string archetype,string model,string dimension,string value)
        {
            return (archetype??"NONE")+"|"+(model??"NONE")+"|"+(dimension??"BASE")+"|"+(string.IsNullOrEmpty(value)?"NA":value);
        }
        /// <summary>
        /// Resolves the day the same way as V292M2STradingDayDate but does not count fallbacks, and
        /// it returns a yyyy-MM-dd invariant string that sorts chronologically.
        /// </summary>
        private string V292M2STradingDayKey(DateTime time)
        {
            DateTime d=time.Date;
            try{d=GetDayKey(time).Date;}
            catch{d=time.Date;}
            return d.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
        }
        private string V292M2SMonthKeyFromTradingDay(string day)
        {
            DateTime d;
            // Keys that fail to parse all pool into the single MONTH_NA bucket.
            if(!DateTime.TryParseExact(day,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out d))
                return "MONTH_NA";
            return d.ToString("yyyy-MM",CultureInfo.InvariantCulture);
        }
        private Dictionary<string,int> V292M2SMonthTradingDays(V286M2SStat s)
        {
            Dictionary<string,int> months=new Dictionary<string,int>(StringComparer.Ordinal);
            if(s==null)return months;
            // Each DayN key is one trading day with at least one trade, so a month counts days
            // traded, not trades.
            foreach(string day in s.DayN.Keys)
            {
                string month=V292M2SMonthKeyFromTradingDay(day);
                int current;months.TryGetValue(month,out current);
                months[month]=current+1;
            }
            return months;
        }
        private int V292M2SQualifiedMonths(V286M2SStat s)
        {
            Dictionary<string,int> months=V292M2SMonthTradingDays(s);
            // A month qualifies with at least V292ComposerMinTradingDaysPerMonth traded days,
            // treating settings below 1 as 1; the positive count below also requires summed stress
            // R above zero.
            return months.Count(x=>x.Value>=Math.Max(1,V292ComposerMinTradingDaysPerMonth));
        }
        private int V292M2SPositiveQualifiedMonths(V286M2SStat s)
        {
            if(s==null)return 0;
            Dictionary<string,int> months=V292M2SMonthTradingDays(s);
            int count=0;
            foreach(KeyValuePair<string,int> kv in months)
            {
                double net=0.0;s.MonthNetR.TryGetValue(kv.Key,out net);
                if(kv.Value>=Math.Max(1,V292ComposerMinTradingDaysPerMonth)&&net>0.0)count++;
            }
            return count;
        }
        private double V292M2SMeanStress(V286M2SStat s)
        {
            return s!=null&&s.N>0?s.SumStressR/s.N:0.0;
        }
        /// <summary>
        /// Any outcome other than TP, SL or AMBIGUOUS_BOTH_HIT, including TIME, is counted as Time.
        /// The day and month buckets sum stress R rather than gross R, so later stability checks
        /// see cost-loaded results.
        /// </summary>
        private void V292M2SAddExecutableObservation(V286M2SStat s,V292M2SPortfolioObservation o,string episodeKey)
        {
            if(s==null||o==null)return;
            s.N++;
            if(o.Outcome=="TP")s.TP++;
            else if(o.Outcome=="SL")s.SL++;
            else if(o.Outcome=="AMBIGUOUS_BOTH_HIT")s.AmbiguousBothN++;
            else s.Time++;
            if(o.EntryBarAmbiguous)s.AmbiguousEntryN++;
            s.SumR+=o.GrossR;s.SumStressR+=o.StressR;s.SumMfe+=o.MfeTicks;s.SumMae+=o.MaeTicks;
            s.StressSequence.Add(o.StressR);s.EpisodeKeys.Add(episodeKey);
            string day=o.TradingDay;
            string month=V292M2SMonthKeyFromTradingDay(day);
            double oldDay;s.DayNetR.TryGetValue(day,out oldDay);s.DayNetR[day]=oldDay+o.StressR;
            int oldDayN;s.DayN.TryGetValue(day,out oldDayN);s.DayN[day]=oldDayN+1;
            double oldMonth;s.MonthNetR.TryGetValue(month,out oldMonth);s.MonthNetR[month]=oldMonth+o.StressR;
            int oldMonthN;s.MonthN.TryGetValue(month,out oldMonthN);s.MonthN[month]=oldMonthN+1;
        }
        /// <summary>
        /// Raw counts and means are copied before filtering, so even an empty result keeps them.
        /// For the BASE dimension the child takes every observation for the key and the remainder
        /// takes none; otherwise the child takes observations matching the rule and the remainder
        /// takes the rest.
        /// </summary>
        private V286M2SStat V292M2SBuildExecutableStat(V286M2SStat raw,bool remainder)
        {
            V286M2SStat s=new V286M2SStat();
            if(raw==null)return s;
            s.Segment=raw.Segment;s.Archetype=raw.Archetype;s.EntryModel=raw.EntryModel;
            s.FilterDimension=raw.FilterDimension;s.FilterValue=raw.FilterValue;
            s.RawN=raw.N;s.RawIndependentDays=raw.DayN.Count;s.RawMeanStressR=V292M2SMeanStress(raw);
            string key=raw.Segment+"|"+raw.Archetype+"|"+raw.EntryModel;
            List<V292M2SPortfolioObservation> all;
            if(!v292M2SObservationsByBase.TryGetValue(key,out all)||all==null||all.Count==0)return s;
            string rule=V292M2SRuleId(raw.Archetype,raw.EntryModel,raw.FilterDimension,raw.FilterValue);
            List<V292M2SPortfolioObservation> subset=all.Where(o=>o!=null&&
                (raw.FilterDimension=="BASE"?!remainder:(remainder?!V292M2SPortfolioRuleMatches(o,rule):V292M2SPortfolioRuleMatches(o,rule))))
                .ToList();
            if(subset.Count==0)return s;

            int exactDupBlocks=0;
            List<V292M2SPortfolioObservation> dedup=new List<V292M2SPortfolioObservation>();
            // Entries sharing trading day, entry bar and side collapse to one, chosen by highest
            // CauseScore, then earliest SourceBar, then ordinal CollisionGroup; the others count
            // as duplicate blocks.
            foreach(IGrouping<string,V292M2SPortfolioObservation> eg in subset.GroupBy(o=>o.TradingDay+"|"+o.EntryBar.ToString()+"|"+o.Side.ToString()))
            {
                var arr=eg.ToList();
                V292M2SPortfolioObservation winner=arr.OrderByDescending(x=>x.CauseScore).ThenBy(x=>x.SourceBar).ThenBy(x=>x.CollisionGroup,StringComparer.Ordinal).First();
                dedup.Add(winner);
                exactDupBlocks+=Math.Max(0,arr.Count-1);
            }
            // Chronological order is needed because the overlap filter below compares each entry
            // with the last accepted exit.
            dedup=dedup.OrderBy(o=>o.EntryBar).ThenBy(o=>o.SourceBar).ThenBy(o=>o.CollisionGroup,StringComparer.Ordinal).ToList();

            int overlapBlocks=0;
            int lastExitLike=-1;
            int ep=0;
            foreach(V292M2SPortfolioObservation o in dedup)
            {
                // An entry at or before the last accepted exit bar plus cooldown is skipped; with
                // outcome bar 120 and cooldown 3, entries up to bar 123 are blocked and bar 124
                // starts a new episode. Skipped entries do not push the exit bar forward.
                if(o.EntryBar<=lastExitLike+Math.Max(0,V292ComposerEpisodeCooldownBars)){overlapBlocks++;continue;}
                ep++;string episodeKey="EXEC_EP|"+raw.Segment+"|"+raw.Archetype+"|"+raw.EntryModel+"|"+ep.ToString(CultureInfo.InvariantCulture)+"|B"+o.EntryBar.ToString();
                V292M2SAddExecutableObservation(s,o,episodeKey);
                lastExitLike=Math.Max(o.EntryBar,o.OutcomeBar);
            }
            s.ExactEntryDedupBlocks=exactDupBlocks;s.OverlapExecutionBlocks=overlapBlocks;
            // Global totals move only for non-remainder builds, so building a remainder does not
            // count the same trades twice.
            if(!remainder){v292M2SExecutableExactDedupBlocks+=exactDupBlocks;v292M2SExecutableOverlapBlocks+=overlapBlocks;v292M2SExecutableTrades+=s.N;v292M2SRawInferenceObservations+=raw.N;}
            return s;
        }
        private Dictionary<string,double> V292M2SDayMeans(V286M2SStat s)
        {
            Dictionary<string,double> means=new Dictionary<string,double>(StringComparer.Ordinal);
            if(s==null)return means;
            foreach(KeyValuePair<string,int> kv in s.DayN)
            {
                double v=0.0;s.DayNetR.TryGetValue(kv.Key,out v);
                // Days with a zero count are left out, so no division by zero occurs.
                if(kv.Value>0)means[kv.Key]=v/kv.Value;
            }
            return means;
        }
        private Dictionary<string,double> V292M2SIncrementalDayDiff(V286M2SStat child,V286M2SStat remainder)
        {
            Dictionary<string,double> d=new Dictionary<string,double>(StringComparer.Ordinal);
            if(child==null||remainder==null)return d;
            // Only days traded by both sides are compared; a child with two trades netting 1.0
            // (mean 0.5) against a remainder with four netting -0.4 (mean -0.1) gives 0.6 for that
            // day.
            foreach(string day in child.DayN.Keys.Intersect(remainder.DayN.Keys).OrderBy(x=>x,StringComparer.Ordinal))
            {
                int cn=0,rn=0;double cs=0,rs=0;
                child.DayN.TryGetValue(day,out cn);remainder.DayN.TryGetValue(day,out rn);
                child.DayNetR.TryGetValue(day,out cs);remainder.DayNetR.TryGetValue(day,out rs);
                if(cn>0&&rn>0)d[day]=cs/cn-rs/rn;
            }
            return d;
        }
        private List<double> V292M2SOrderedValues(Dictionary<string,double> values)
        {
            if(values==null)return new List<double>();
            // Ordinal order of yyyy-MM-dd keys is chronological order, which the block bootstrap
            // depends on.
            return values.OrderBy(x=>x.Key,StringComparer.Ordinal).Select(x=>x.Value).ToList();
        }
        /// <summary>
        /// Each entry is the sum of bl consecutive values starting at its index, wrapping past the
        /// end; values 1, 2, 3, 4 with bl 2 give 3, 5, 7, 5.
        /// </summary>
        private double[] V292M2SCircularBlockSums(double[] values,int blockLength)
        {
            if(values==null||values.Length==0)return new double[0];
            int n=values.Length;int bl=Math.Min(Math.Max(1,blockLength),n);
            double[] sums=new double[n];double sum=0.0;
            for(int i=0;i<bl;i++)sum+=values[i%n];
            sums[0]=sum;
            for(int z=1;z<n;z++)sums[z]=sums[z-1]-values[z-1]+values[(z+bl-1)%n];
            return sums;
        }
        /// <summary>
        /// Fewer than six values leave all outputs at zero, and repetitions are clamped to between
        /// 499 and 999. Each resample draws n/bl full circular blocks plus one partial block of
        /// n%bl values, so it always holds n values; n 10 with bl 3 gives three blocks and one
        /// extra value. The generator is seeded from the hash of the seed key, so equal keys give
        /// equal results.
        /// </summary>
        private void V292M2SBootstrapValues(List<double> chronologicalValues,string seedKey,out double positivePct,out double p05,out double p95)
        {
            positivePct=p05=p95=0.0;
            if(chronologicalValues==null||chronologicalValues.Count<6)return;
            int reps=Math.Max(499,Math.Min(999,V292ComposerEmpiricalRepetitions));
            int n=chronologicalValues.Count;int bl=Math.Min(Math.Max(1,V292ComposerBlockLengthDays),n);
            double[] arr=chronologicalValues.ToArray();
            double[] sums=V292M2SCircularBlockSums(arr,bl);
            int blocks=n/bl;int remainder=n%bl;
            double[] boots=new double[reps];
            uint state=(uint)(V266StableHash("CI|"+seedKey)+1);int pos=0;
            for(int rep=0;rep<reps;rep++)
            {
                double sum=0.0;
                for(int b=0;b<blocks;b++)
                {
                    state=unchecked(1664525u*state+1013904223u);
                    int start=(int)(((state>>16)^state)%(uint)n);
                    sum+=sums[start];
                }
                if(remainder>0)
                {
                    state=unchecked(1664525u*state+1013904223u);
                    int start=(int)(((state>>16)^state)%(uint)n);
                    for(int z=0;z<remainder;z++)sum+=arr[(start+z)%n];
                }
                boots[rep]=sum/n;
                if(boots[rep]>0.0)pos++;
            }
            Array.Sort(boots);
            // Only strictly positive means count toward positivePct. With 999 repetitions the
            // percentiles come from sorted indices 49 and 948.
            positivePct=100.0*pos/reps;
            p05=boots[(int)Math.Floor((reps-1)*0.05)];
            p95=boots[(int)Math.Floor((reps-1)*0.95)];
        }
    }
}
