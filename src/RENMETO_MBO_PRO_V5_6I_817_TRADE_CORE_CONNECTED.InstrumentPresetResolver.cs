#region Using declarations
using System;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V56 instrument preset
        // DataLoaded, before the aliases: preset name (0 = auto detect) and the candle volume tiers.
        // The sources hold only GC's preset values (the v56Resolved* initial values); every preset uses them.
        private void V56ResolveInstrumentPreset()
        {
            int preset = CustomerInstrumentPreset > 0 ? CustomerInstrumentPreset : V56AutoInstrumentPreset();
            // Preset 1..8 picks the name in this order (1 = GC, 8 = Custom). A value outside 1..8
            // throws IndexOutOfRangeException.
            v56ResolvedInstrumentPreset = new[] { "GC", "MGC", "ES", "MES", "NQ", "MNQ", "CL", "Custom" }[preset - 1];
            // With preset thresholds on, the v56ResolvedVol* initial values stay as they are.
            if (CustomerVolumeFilterUsePresetThresholds) return;
            v56ResolvedVol1 = CustomerVolumeFilterTier1; v56ResolvedVol2 = CustomerVolumeFilterTier2; v56ResolvedVol3 = CustomerVolumeFilterTier3;
            v56ResolvedVol4 = CustomerVolumeFilterTier4; v56ResolvedVol5 = CustomerVolumeFilterTier5;
        }
        #endregion
    }
}
