#region Using declarations
using System;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>Producer-owned event entry of a context snapshot (AKTradeCoreContextSnapshot.Events).</summary>
    public sealed class AKTradeCoreEventSnapshot
    {
    }

    /// <summary>Producer-owned level entry of a context snapshot (AKTradeCoreContextSnapshot.Levels).</summary>
    public sealed class AKTradeCoreLevelSnapshot
    {
        public string Code;                                    // ST
        public double Price;                                   // ST
        public string Timeframe;                               // ST
    }
}
