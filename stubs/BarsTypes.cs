// Stand-in for NinjaTrader 8 (NinjaTrader.NinjaScript.BarsTypes: Order Flow volumetric bars).
// The host fills each bar's volumetric data with AddTrade (NinjaTrader builds it from the tick stream).
using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.BarsTypes
{
    public enum VolumetricDeltaType { BidAsk, UpDownTick }

    public class VolumetricBarsType : NinjaTrader.NinjaScript.BarsType
    {
        private readonly double levelSize;
        private VolumetricData[] volumes = new VolumetricData[0];

        /// <summary>
        /// deltaType is ignored here: each trade's side comes from AddTrade's atAsk argument. In
        /// NinjaTrader the delta type decides how trades are classed, by bid/ask or by up/down
        /// tick.
        /// </summary>
        public VolumetricBarsType(double tickSize, int ticksPerLevel, VolumetricDeltaType deltaType)
        {
            levelSize = tickSize * Math.Max(1, ticksPerLevel);
        }

        // One entry per bar of the series.
        public VolumetricData[] Volumes { get { return volumes; } }

        internal override void OnBarAdded(NinjaTrader.Data.Bars bars)
        {
            int n = volumes.Length;
            Array.Resize(ref volumes, bars.Count);
            for (int i = n; i < volumes.Length; i++)
                volumes[i] = new VolumetricData(levelSize);
        }
    }

    public class VolumetricData
    {
        private readonly double levelSize;
        private readonly Dictionary<long, long> askVolume = new Dictionary<long, long>();
        private readonly Dictionary<long, long> bidVolume = new Dictionary<long, long>();

        public VolumetricData(double levelSize) { this.levelSize = levelSize; }

        public long TotalBuyingVolume { get; private set; }
        public long TotalSellingVolume { get; private set; }
        public long TotalVolume { get { return TotalBuyingVolume + TotalSellingVolume; } }
        public long BarDelta { get { return TotalBuyingVolume - TotalSellingVolume; } }

        public long GetAskVolumeForPrice(double price) { long v; return askVolume.TryGetValue(Level(price), out v) ? v : 0; }
        public long GetBidVolumeForPrice(double price) { long v; return bidVolume.TryGetValue(Level(price), out v) ? v : 0; }

        // A trade of this bar: at the ask (buying) or at the bid (selling).
        public void AddTrade(double price, long volume, bool atAsk)
        {
            Dictionary<long, long> side = atAsk ? askVolume : bidVolume;
            long key = Level(price), v;
            side.TryGetValue(key, out v);
            side[key] = v + volume;
            if (atAsk) TotalBuyingVolume += volume; else TotalSellingVolume += volume;
        }

        private long Level(double price) { return (long)Math.Round(price / levelSize); }
    }
}
