#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        private sealed class V255DiscoveryStat
        {
            public string Key = "NONE";
            public string DimensionSet = "NONE";
            public string Family = "NONE";
            public string EntryModel = "NONE";
            public string Side = "NONE";
            public string Session = "NONE";
            public string Regime = "NONE";
            public string EdgeTf = "NONE";
            public string EdgeLevel = "NONE";
            public string EdgeState = "NONE";
            public string Touch = "NONE";
            public string Htf = "NONE";
            public string EventBucket = "NONE";
            public string Quality = "NONE";
            public string ScoreBucket = "NONE";

            public int N;
            public int Tp;
            public int Sl;
            public int Time;
            public int Censored;
            public double NetR;
            public double NetRSq;
            public int ExcursionN;
            public double SumMfe;
            public double SumMae;
            public int FirstHalfN;
            public double FirstHalfNetR;
            public int SecondHalfN;
            public double SecondHalfNetR;
            public Dictionary<string, int> DayN = new Dictionary<string, int>(StringComparer.Ordinal);
            public Dictionary<string, double> DayNetR = new Dictionary<string, double>(StringComparer.Ordinal);
            public Dictionary<string, int> MonthN = new Dictionary<string, int>(StringComparer.Ordinal);
            public Dictionary<string, double> MonthNetR = new Dictionary<string, double>(StringComparer.Ordinal);

            public string ParentKey = "NONE";
            public string ParentResolution = "NONE";
            public int ParentN;
            public double ParentExpectancy;
            public double IncrementalExpectancy;
            public double SupportRatio;
            public double PValue = 1d;
            public double QValue = 1d;
            public double DayClusterPValue = 1d;
            public double DayClusterQValue = 1d;
            public double HierarchicalDayClusterQValue = 1d;
            public int IndependentDays;
            public double BootstrapPositivePct;
            public double BootstrapP05;
            public double BootstrapP95;
            public int TrainDays;
            public int TestDays;
            public int EmbargoDays;
            public double PurgedTrainExpectancy;
            public double PurgedTestExpectancy;
            public string OosStatus = "NONE";
            public int NestedRank;
            public string DedupStatus = "NONE";
            public double PromotionScore;
            public string AntiContextVerdict = "NONE";
        }
    }
}
