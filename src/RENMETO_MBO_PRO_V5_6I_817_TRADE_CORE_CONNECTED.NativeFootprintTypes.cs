/*
 * Plain data records for order-flow analysis. One record is a footprint row at one price level,
 * with buy/sell volume, delta and imbalance or absorption flags. A per-bar footprint summary holds
 * the bar's POCs, value area, imbalance stacks, event tags and its own row and zone lists.
 * Separate records hold a footprint zone, the runtime touch and break lifecycle of a zone, a
 * per-bar trade-tape summary and a profile's side and delta nodes. The types have no behaviour;
 * other parts of the indicator fill them and read them.
 */
#region Using declarations
using System;
using System.Collections.Generic;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // AK native footprint / tape / profile records kept per bar on BarOfSnapshot.
        private sealed class AKNativeFootprintRowEx
        {
            public int Key;
            public double Price;
            public double Buy;
            public double Sell;
            public double Total;
            public double Delta;
            public double AbsDelta;
            public double DeltaPct;
            /// <summary>
            /// Per-level flags. The footprint layer counts BuyAbsorption and SellAbsorption rows
            /// and uses the largest flagged row as the absorption price.
            /// </summary>
            public bool BuyImbalance;
            public bool SellImbalance;
            public bool BuyAbsorption;
            public bool SellAbsorption;
            public bool UnfinishedExtreme;
        }

        /// <summary>
        /// A zone as recorded on the bar that created it. StartKey and EndKey bound its span of
        /// level keys, and Price is a single representative price.
        /// </summary>
        private sealed class AKNativeFootprintZone
        {
            public string ZoneId;
            public string ZoneType;
            public int Side;
            public int StartKey;
            public int EndKey;
            public double Price;
            public double Strength;
            public double Volume;
            public double Delta;
            public int Levels;
            public int CreatedBar;
            public bool AtHigh;
            public bool AtLow;
            public string State;
        }

        /// <summary>
        /// The mutable lifecycle copy of a zone. It carries identity and geometry from the zone
        /// record, plus the bars on which it was touched, mitigated, broken or reclaimed.
        /// </summary>
        private sealed class AKNativeFootprintZoneRuntime
        {
            public string ZoneId;
            public string ZoneType;
            public int Side;
            public int StartKey;
            public int EndKey;
            public double Price;
            public double Strength;
            public int CreatedBar;
            /// <summary>
            /// Each lifecycle bar starts at -1, meaning that event has not happened yet. Check for
            /// -1 before using one as a bar index.
            /// </summary>
            public int FirstTouchBar = -1;
            public int LastTouchBar = -1;
            public int MitigationBar = -1;
            public int BreakBar = -1;
            public int ReclaimBar = -1;
            /// <summary>
            /// New runtime zones start in the "FRESH" state.
            /// </summary>
            public string State = "FRESH";
        }

        /// <summary>
        /// Bar-level footprint summary stored on BarOfSnapshot.NativeFootprint. The order-flow
        /// layer reads PrimaryEvent, the bar POC, the imbalance counts and stacks, the imbalance
        /// zone price and the absorption side and price from it.
        /// </summary>
        private sealed class AKNativeFootprintBarEx
        {
            public int Bar;
            public DateTime Time;
            public double Open;
            public double High;
            public double Low;
            public double Close;
            public double Buy;
            public double Sell;
            public double Total;
            public double Delta;
            public double DeltaOpen;
            public double DeltaHigh;
            public double DeltaLow;
            public double DeltaClose;
            public double DeltaBody;
            public double DeltaUpperWick;
            public double DeltaLowerWick;
            public int BarPocKey;
            public double BarPocPrice;
            public double BarPocVolume;
            public int BarVahKey;
            public double BarVahPrice;
            public int BarValKey;
            public double BarValPrice;
            public int BuyPocKey;
            public double BuyPocPrice;
            public double BuyPocVolume;
            public int SellPocKey;
            public double SellPocPrice;
            public double SellPocVolume;
            public int DeltaPocKey;
            public double DeltaPocPrice;
            public double DeltaPocValue;
            public string POCBodyLocation;
            public double POCPositionInCandle;
            public int BuyImbalanceLevels;
            public int SellImbalanceLevels;
            /// <summary>
            /// MaxBuyImbalanceStack and MaxSellImbalanceStack are compared with 2 to emit the
            /// stacked-imbalance tokens.
            /// </summary>
            public int MaxBuyImbalanceStack;
            public int MaxSellImbalanceStack;
            public string ImbalanceTag;
            public int ImbalanceZoneSide;
            public double ImbalanceZonePrice;
            public double ImbalanceZoneStrength;
            public int AbsorptionSide;
            public double AbsorptionPrice;
            public double AbsorptionScore;
            public string AbsorptionTag;
            public int ExtremeFailureSide;
            public double ExtremeFailureScore;
            public string ExtremeFailureTag;
            public int UnfinishedAuctionHigh;
            public int UnfinishedAuctionLow;
            public string PrimaryEvent;
            public string Quality;
            /// <summary>
            /// Rows and Zones start as empty lists, so a freshly built summary never holds null
            /// collections. Readers still guard Rows against null.
            /// </summary>
            public List<AKNativeFootprintRowEx> Rows = new List<AKNativeFootprintRowEx>();
            public List<AKNativeFootprintZone> Zones = new List<AKNativeFootprintZone>();
        }

        /// <summary>
        /// Per-bar trade-tape summary: aggressor volumes, the largest prints, the block count, the
        /// price span, and sequence or handoff verdicts with side, score and tag.
        /// </summary>
        private sealed class AKNativeTradeTapeBarEx
        {
            public int Bar;
            public double BuyVolume;
            public double SellVolume;
            public double TotalVolume;
            public double LargestBuy;
            public double LargestSell;
            public double LargestTrade;
            public int TradeBlocks;
            public int SpanTicks;
            /// <summary>
            /// TradePocPrice starts as NaN rather than 0. A bar with no tape POC cannot be mistaken
            /// for one at price zero.
            /// </summary>
            public double TradePocPrice = double.NaN;
            public double TradePocVolume;
            public int SequenceSide;
            public double SequenceScore;
            public string SequenceTag;
            public int HandoffSide;
            public double HandoffScore;
            public double HandoffVolume;
            public string HandoffTag;
            public bool BigBuyThenBigSellAtTop;
            public bool BigSellThenBigBuyAtBottom;
        }

        /// <summary>
        /// Profile nodes of one bar: the buy, sell and delta POCs, the strongest positive and
        /// negative delta nodes, and a signed delta-skew verdict.
        /// </summary>
        private sealed class AKNativeProfileSideDeltaNodes
        {
            public int Bar;
            public double BuyPocPrice;
            public double BuyPocVolume;
            public double SellPocPrice;
            public double SellPocVolume;
            public double DeltaPocPrice;
            public double DeltaPocValue;
            public double PositiveDeltaNodePrice;
            public double PositiveDeltaNodeValue;
            public double NegativeDeltaNodePrice;
            public double NegativeDeltaNodeValue;
            public int DeltaSkewSide;
            public double DeltaSkewScore;
            public string DeltaNodeTag;
        }
    }
}
