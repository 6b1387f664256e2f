/*
 * Declares the plain data records of the AK vNext and AK order-flow layers: trade prints,
 * aggregated parent orders, big-trade events, sequence tokens, closed-bar OHLCV, edge acceptance
 * runtime, research candidates, and per-bar depth and footprint snapshots. Apart from the depth
 * snapshot's Copy, they have no behaviour. Other code fills and reads their public fields. The
 * candidate record flattens several layers into one row, with field-name prefixes grouping the
 * source (MG_, AC_, BT_, OB_, FP_, ICE_, DOM_, IMB_, ABS_). Its FP_ and ICE_ fields mirror the
 * footprint snapshot, and its OB_ and DOM_ fields mirror the depth snapshot.
 */
#region Using declarations
using System;
using System.Collections.Generic;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// One trade print, holding the bar it fell in, its price, side and volume, and the bid and
        /// ask stored with it.
        /// </summary>
        private sealed class AKVNextTradePrint
        {
            public DateTime Time;
            public int Bar;
            public double Price;
            public int Side;
            public double Volume;
            public double Bid;
            public double Ask;
        }

        /// <summary>
        /// Spans several prints with first and last time, tick and price, plus total volume and
        /// print count. The tick fields let a price span be measured in whole ticks.
        /// </summary>
        private sealed class AKVNextParentOrder
        {
            public DateTime StartTime;
            public DateTime LastTime;
            public int Side;
            public int FirstTick;
            public int LastTick;
            public double FirstPrice;
            public double LastPrice;
            public double Volume;
            public int PrintCount;
        }

        /// <summary>
        /// A classified big trade. The boolean flags record which kind of source produced it (true
        /// print, tape cluster, parent reconstruction or proxy), alongside the free-text
        /// SourceLayer, FinalClass and DataQuality.
        /// </summary>
        private sealed class AKVNextBigTradeEvent
        {
            public int Bar;
            public DateTime Time;
            public int Side;
            public double Price;
            public double Volume;
            public int PrintCount;
            public int SpanTicks;
            public string SourceLayer;
            public string FinalClass;
            public double Score;
            public bool IsAtEdge;
            public bool IsAbsorbed;
            public bool IsFlip;
            public bool IsTruePrint;
            public bool IsTapeCluster;
            public bool IsParentReconstruction;
            public bool IsProxy;
            public string DataQuality;
        }

        // Sequence token (A_BUY, A_SELL, A_ABSORB_*) of the AK vNext research layer.
        private sealed class AKVNextToken
        {
            public string Name;
            public int Side;
            public double Price;
            public int Bar;
            public DateTime Time;
        }

        // Closed primary bar as seen by the AK vNext layer.
        private sealed class AKVNextBarState
        {
            public int Bar;
            public double Open;
            public double High;
            public double Low;
            public double Close;
            public double Volume;
        }

        // Last acceptance state seen at one edge and how many closed bars in a row it held.
        private sealed class AKVNextEdgeRuntime
        {
            public string Tag;
            public double Price;
            /// <summary>
            /// A fresh runtime reads as state "NONE" with a count of 0 and no bar seen, because
            /// LastBar starts at -1, below any bar index.
            /// </summary>
            public string State = "NONE";
            public int Count;
            public int LastBar = -1;
        }

        /// <summary>
        /// One research candidate with entry, stop, target, score and MAE/MFE tracking, plus a flat
        /// copy of the context from each layer. Finalized marks the record as complete.
        /// </summary>
        private sealed class AKVNextCandidate
        {
            public string CandidateId;
            public int EntryBar;
            public DateTime EntryTime;
            public string Setup;
            public int Side;
            public double EntryPrice;
            public double StopPrice;
            public double TargetPrice;
            public double Score;
            public double MAE;
            public double MFE;
            public bool Finalized;
            public string MG_NearestEdge;
            public double MG_NearestDist;
            public string MG_MainMagnet;
            public string MG_Above;
            public double MG_AboveDist;
            public string MG_Below;
            public double MG_BelowDist;
            public string MG_Conflict;
            public string AC_State;
            public string EVR_Class10;
            public string SEQ_Primary;
            public string BT_FinalClass;
            public int BT_Side;
            public double BT_Volume;
            public double BT_Score;
            public bool OB_HasDepth;
            public double OB_QueueImbalance;
            public double OB_OFI;
            public double OB_OFIWindow;
            public double OB_WallBidPx;
            /// <summary>
            /// The wall volumes are long here but double in AKOFDomLiveSnapshot. Copying from that
            /// snapshot therefore needs an explicit cast, which drops any fractional part.
            /// </summary>
            public long OB_WallBidVol;
            public double OB_WallBidScore;
            public double OB_WallAskPx;
            public long OB_WallAskVol;
            public double OB_WallAskScore;
            public double OB_PullBid;
            public double OB_PullAsk;
            public double OB_StackBid;
            public double OB_StackAsk;
            public double OB_ReloadBid;
            public double OB_ReloadAsk;
            public double OB_SpoofBid;
            public double OB_SpoofAsk;
            /// <summary>
            /// The FP_HasVol* fields are stored as doubles, not bools, in both this record and
            /// AKOFFootprintDomSnapshot.
            /// </summary>
            public double FP_HasVol50;
            public int FP_Vol50Side;
            public double FP_Vol50Price;
            public double FP_Vol50Volume;
            public double FP_Vol50Delta;
            public double FP_Vol50NearEdge;
            public double FP_HasVol100;
            public double FP_HasVol200;
            public double FP_BarPOCPrice;
            public double FP_BarPOCVolume;
            public int FP_StackedImbBuy;
            public int FP_StackedImbSell;
            public int FP_ImbBuyLevels;
            public int FP_ImbSellLevels;
            public int FP_AbsBuyLevel;
            public int FP_AbsSellLevel;
            public double FP_AbsPrice;
            public double FP_AbsVolume;
            public int ICE_BuyProxy;
            public int ICE_SellProxy;
            public double ICE_ProxyScore;
            public int DOM_DepthEvents;
            public double DOM_AddedBid;
            public double DOM_AddedAsk;
            public double DOM_RemovedBid;
            public double DOM_RemovedAsk;
            public string DOM_LiquidityMigration;
            public double DOM_LiquidityMigrationScore;
            public double DOM_SupportVolume;
            public double DOM_PressureVolume;
            public int DOM_SnapshotAgeBars;
            public string AK_PrimaryFpEvent;
            public int IMB_ZoneSide;
            public double IMB_ZonePrice;
            public double IMB_ZoneStrength;
            public int ABS_ZoneSide;
            public double ABS_ZonePrice;
            public double ABS_ZoneStrength;
        }

        // Depth state of the AK order-flow layer, stored per primary bar.
        private sealed class AKOFDomLiveSnapshot
        {
            public int Bar;
            public DateTime Time;
            public int DepthEvents;
            public double AddedBid;
            public double AddedAsk;
            public double RemovedBid;
            public double RemovedAsk;
            public string MigrationTag;
            public double MigrationScore;
            public double SupportVolume;
            public double PressureVolume;
            public double QueueImbalance;
            public double OFI;
            public double OFIWindow;
            public double WallBidPrice;
            public double WallBidVolume;
            public double WallBidScore;
            public double WallAskPrice;
            public double WallAskVolume;
            public double WallAskScore;
            public double PullBid;
            public double PullAsk;
            public double StackBid;
            public double StackAsk;
            public double ReloadBid;
            public double ReloadAsk;
            public double SpoofBid;
            public double SpoofAsk;

            /// <summary>
            /// Every field is a value type or an immutable string, so the shallow MemberwiseClone
            /// gives a fully independent copy that can be changed without touching the stored
            /// snapshot.
            /// </summary>
            public AKOFDomLiveSnapshot Copy() { return (AKOFDomLiveSnapshot)MemberwiseClone(); }
        }

        // Footprint intelligence of one bar (AKOFUpdateFootprintIntelligenceForBar).
        private sealed class AKOFFootprintDomSnapshot
        {
            public int Bar;
            /// <summary>
            /// Keeps a SourceBar separate from Bar, so the two can differ.
            /// </summary>
            public int SourceBar;
            public double FP_HasVol50;
            public int FP_Vol50Side;
            public double FP_Vol50Price;
            public double FP_Vol50Volume;
            public double FP_Vol50Delta;
            public double FP_Vol50NearEdge;
            public double FP_HasVol100;
            public double FP_HasVol200;
            public double FP_BarPOCPrice;
            public double FP_BarPOCVolume;
            public int FP_StackedImbBuy;
            public int FP_StackedImbSell;
            public int FP_ImbBuyLevels;
            public int FP_ImbSellLevels;
            public int FP_AbsBuyLevel;
            public int FP_AbsSellLevel;
            public double FP_AbsPrice;
            public double FP_AbsVolume;
            public int ICE_BuyProxy;
            public int ICE_SellProxy;
            public string AK_PrimaryFpEvent;
        }
    }
}
