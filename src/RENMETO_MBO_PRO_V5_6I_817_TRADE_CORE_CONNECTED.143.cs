#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        private sealed class V225ResearchCandidate
        {
            public int Id;
            public string Key = "NONE";
            public string EpisodeKey = "NONE";
            public int CreatedBar = -1;
            public DateTime CreatedTime = DateTime.MinValue;
            public int Side;
            public string Family = "NONE";
            public string DecisionSetup = "NONE";
            public double Score;
            public bool SelectorMatch;
            public string TimePhase = "TIME_NA";
            public string AuctionRegime = "NA";
            public string EdgeTag = "NO_EDGE";
            public string EdgeTf = "TF_NONE";
            public string EdgeLevel = "LVL_NONE";
            public string EdgeState = "STATE_NONE";
            public double EdgePrice = double.NaN;

            public bool EntryReady;
            public bool EntryConfirmed;
            public int EntryBar = -1;
            public double EntryPrice = double.NaN;
            public double Mfe60;
            public double Mae60;
            public string P20T40 = "OPEN";
            public string P30T60 = "OPEN";
            public string P40T80 = "OPEN";

            public bool RetestTriggered;
            public int RetestEntryBar = -1;
            public double RetestEntryPrice = double.NaN;
            public bool BreakTriggered;
            public int BreakEntryBar = -1;
            public double BreakEntryPrice = double.NaN;
            public bool BreakRetestTriggered;
            public int BreakRetestEntryBar = -1;
            public double BreakRetestEntryPrice = double.NaN;

            public bool BreakRetestNextOpenTriggered;
            public int BreakRetestNextOpenEntryBar = -1;
            public double BreakRetestNextOpenEntryPrice = double.NaN;
            public double BreakRetestNextOpenMfe60;
            public double BreakRetestNextOpenMae60;
            public string BreakRetestNextOpenP30T60 = "OPEN";

            public bool EdgeReclaimNextOpenTriggered;
            public int EdgeReclaimNextOpenEntryBar = -1;
            public double EdgeReclaimNextOpenEntryPrice = double.NaN;
            public double EdgeReclaimNextOpenMfe60;
            public double EdgeReclaimNextOpenMae60;
            public string EdgeReclaimNextOpenP30T60 = "OPEN";

            public bool MicroPullback3Triggered;
            public int MicroPullback3EntryBar = -1;
            public double MicroPullback3EntryPrice = double.NaN;
            public double MicroPullback3Mfe60;
            public double MicroPullback3Mae60;
            public string MicroPullback3P30T60 = "OPEN";

            public bool MicroPullback5Triggered;
            public int MicroPullback5EntryBar = -1;
            public double MicroPullback5EntryPrice = double.NaN;
            public double MicroPullback5Mfe60;
            public double MicroPullback5Mae60;
            public string MicroPullback5P30T60 = "OPEN";

            public bool MicroPullback8Triggered;
            public int MicroPullback8EntryBar = -1;
            public double MicroPullback8EntryPrice = double.NaN;
            public double MicroPullback8Mfe60;
            public double MicroPullback8Mae60;
            public string MicroPullback8P30T60 = "OPEN";

            public bool ReclaimHalfbackTriggered;
            public int ReclaimHalfbackEntryBar = -1;
            public double ReclaimHalfbackEntryPrice = double.NaN;
            public double ReclaimHalfbackMfe60;
            public double ReclaimHalfbackMae60;
            public string ReclaimHalfbackP30T60 = "OPEN";

            public string V348MacroRegime = "MACRO_UNKNOWN";
            public int V348MacroSide;
            public double V348MacroStrength;
            public string V348RegimeReason = "NONE";
            public string V348RelSide = "NEUTRAL";
            public int V348DayDriftN;
            public double V348DayDriftR;
            public double V348ExcessR;
            public string V350EffectiveRegime = "UNKNOWN";
            public int V350EffectiveSide;
            public double V350EffectiveStrength;
            public string V350RegimeSource = "NONE";
            public string V350RelSide = "NEUTRAL";
            public bool V350Transition;
        }
    }
}
