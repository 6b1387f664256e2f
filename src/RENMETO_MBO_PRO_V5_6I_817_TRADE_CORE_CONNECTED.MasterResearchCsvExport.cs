/*
 * Builds one comma-separated research row per bar, together with its matching header. The row
 * joins footprint, depth-of-market, big-trade, magnet and outcome fields. AKMasterResearchOFValues
 * resolves a footprint snapshot for the target bar, then a DOM snapshot, then a same-bar big
 * trade, a candidate side and 30-bar outcomes in ticks. Each field falls back to live indicator
 * fields when no per-bar snapshot exists. The header and value builders must keep the same column
 * order and count. A failed row is replaced with one "ERR" per header column, so the CSV stays
 * aligned.
 */
#region Using declarations
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Windows;
using SharpDX;
using SharpDX.Direct2D1;
using System.Linq;
#endregion
namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V010 MASTER RESEARCH CSV EXPORT
        /// <summary>
        /// Column order here is the contract for AKMasterResearchOFValues: each name lines up with
        /// one vals.Add in the same position there. Adding, removing or moving a column in one
        /// place without the other shifts every later field. The count of names also sizes the
        /// error row.
        /// </summary>
        private string AKMasterResearchOFHeader()
        {
            // The extra and integrity headers are appended last, matching the AddRange calls that
            // close the value row.
            string header =
                "AK_RowType,AK_CandidateId,AK_EntryTime,AK_OutcomeTime,AK_EntryBar,AK_CurrentBar,AK_Setup,AK_Side,AK_EntryPrice,AK_Score," +
                "AK_MG_NearestEdge,AK_MG_NearestDist,AK_MG_MainMagnet,AK_MG_Above,AK_MG_AboveDist,AK_MG_Below,AK_MG_BelowDist,AK_MG_Conflict," +
                "AK_AC_State,AK_EVR_Class10,AK_SEQ_Primary,AK_BT_FinalClass,AK_BT_Side,AK_BT_Volume,AK_BT_Score," +
                "AK_OB_DepthStatus,AK_OB_QueueImbalance,AK_OB_OFI,AK_OB_OFIWindow,AK_OB_WallBidPx,AK_OB_WallBidVol,AK_OB_WallBidScore,AK_OB_WallAskPx,AK_OB_WallAskVol,AK_OB_WallAskScore,AK_OB_PullBid,AK_OB_PullAsk,AK_OB_StackBid,AK_OB_StackAsk,AK_OB_ReloadBid,AK_OB_ReloadAsk,AK_OB_SpoofBid,AK_OB_SpoofAsk," +
                "AK_FP_HasVol50,AK_FP_Vol50Side,AK_FP_Vol50Price,AK_FP_Vol50Volume,AK_FP_Vol50Delta,AK_FP_Vol50NearEdge,AK_FP_HasVol100,AK_FP_HasVol200,AK_FP_BarPOCPrice,AK_FP_BarPOCVolume,AK_FP_StackedImbBuy,AK_FP_StackedImbSell,AK_FP_ImbBuyLevels,AK_FP_ImbSellLevels,AK_FP_AbsBuyLevel,AK_FP_AbsSellLevel,AK_FP_AbsPrice,AK_FP_AbsVolume,AK_ICE_BuyProxy,AK_ICE_SellProxy," +
                "AK_DOM_DepthEvents,AK_DOM_AddedBid,AK_DOM_AddedAsk,AK_DOM_RemovedBid,AK_DOM_RemovedAsk,AK_DOM_LiquidityMigration,AK_DOM_LiquidityMigrationScore,AK_DOM_SupportVolume,AK_DOM_PressureVolume," +
                "AK_OF_PrimaryFpEvent,AK_IMB_ZoneSide,AK_IMB_ZonePrice,AK_IMB_ZoneStrength,AK_ABS_ZoneSide,AK_ABS_ZonePrice,AK_ABS_ZoneStrength,AK_ICE_ProxyScore,AK_DOM_SnapshotAgeBars," +
                "AK_OUT_R30Ticks,AK_OUT_MAE30Ticks,AK_OUT_MFE30Ticks," +
                AKMasterResearchExtraHeader() + "," + AKV237IntegrityHeader();
            return header;
        }

        private AKOFFootprintDomSnapshot AKMasterResolveFootprintSnapshot(int barIndex)
        {
            try
            {
                AKOFFootprintDomSnapshot snap;
                // A cached snapshot is accepted only when both Bar and SourceBar equal the
                // requested bar. A snapshot filed under this key but built from another bar's data
                // is rejected.
                if (akOfSnapshotByBar.TryGetValue(barIndex, out snap) && snap != null && snap.Bar == barIndex && snap.SourceBar == barIndex)
                    return snap;

                // Second attempt: recompute footprint intelligence for the bar, then re-read the
                // cache under the same strict test.
                AKOFUpdateFootprintIntelligenceForBar(barIndex, false);
                if (akOfSnapshotByBar.TryGetValue(barIndex, out snap) && snap != null && snap.Bar == barIndex && snap.SourceBar == barIndex)
                    return snap;

                // Counted only when both lookups fail; an exception is recorded as a module error
                // instead and is not counted here.
                v237FootprintMissingCount++;
            }
            catch (Exception err) { V237RecordModuleError("MASTER_FP_RESOLVE", err); }
            // Null tells callers to fall back to the live akOf* footprint fields.
            return null;
        }

        private double PriceFromKey(int key)
        {
            // Converts a tick-index key to a price, e.g. key 4012 with TickSize 0.25 gives 1003.0.
            // A non-positive TickSize or any exception yields 0 rather than an error.
            try { if (TickSize <= 0) return 0; return key * TickSize; } catch { return 0; }
        }

        /// <summary>
        /// Picks the direction used to score outcomes, by priority. A decision audit for the bar
        /// with a nonzero side wins. Next comes V138CandidateDirection, then V134PrimaryEventSide.
        /// Zero means no side.
        /// </summary>
        private int AKMasterOutcomeSide(BarOfSnapshot snap)
        {
            try
            {
                V221DecisionAudit audit;
                if (snap != null && v221DecisionAuditByBar.TryGetValue(snap.BarIndex, out audit) && audit != null && audit.CandidateSide != 0)
                    return audit.CandidateSide;

                int side = V138CandidateDirection(snap);
                if (side != 0) return side;
                side = V134PrimaryEventSide();
                if (side != 0) return side;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Signed close-to-close move in ticks, lookAheadBars after the snapshot's bar, positive
        /// when it favours the direction. Example: long, entry close 100.00, close 30 bars later
        /// 100.50, TickSize 0.25 gives +2.0. Short, same prices, gives -2.0.
        /// </summary>
        private double AKMasterOutcomeRCloseTicks(BarOfSnapshot snap, int lookAheadBars, int direction)
        {
            try
            {
                // Zero is returned, not NaN, for a null snapshot, a non-positive tick size or no
                // side. So these cases read the same as a flat outcome.
                if (snap == null || TickSize <= 0 || direction == 0) return 0;
                int nextIndex = snap.BarIndex + lookAheadBars;
                double entryPrice = snap.Close;
                BarOfSnapshot nextSnap;
                // The stored bar snapshot is preferred; the Bars series is only consulted when no
                // snapshot exists for the future index.
                if (snapshots != null && snapshots.TryGetValue(nextIndex, out nextSnap) && nextSnap != null)
                    return direction > 0 ? (nextSnap.Close - entryPrice) / TickSize : (entryPrice - nextSnap.Close) / TickSize;
                try
                {
                    // The index must exist in Bars; on a bar too recent for 30 bars to have
                    // printed, the result is 0.
                    if (this.Bars != null && nextIndex >= 0 && nextIndex < this.Bars.Count)
                    {
                        double nextClose = this.Bars.GetClose(nextIndex);
                        // Rejects NaN and non-positive closes so a missing price does not become a
                        // huge tick move.
                        if (!double.IsNaN(nextClose) && nextClose > 0)
                            return direction > 0 ? (nextClose - entryPrice) / TickSize : (entryPrice - nextClose) / TickSize;
                    }
                }
                catch { }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Finds a non-proxy big trade for exactly this bar through three sources in order. The
        /// first source that qualifies returns; null means none did.
        /// </summary>
        private AKVNextBigTradeEvent AKMasterCurrentBarBigTrade(BarOfSnapshot snap, int barIndex)
        {
            try
            {
                // First source, the last big trade seen. It must sit on this bar, meet
                // BigTradeMinVolume (floored at 1), and be marked non-proxy by both its flag and
                // its class.
                if (akvNextLastBT != null && akvNextLastBT.Bar == barIndex &&
                    akvNextLastBT.Volume >= Math.Max(1, BigTradeMinVolume) &&
                    !akvNextLastBT.IsProxy && !AKVNextIsProxyBtClass(akvNextLastBT.FinalClass))
                    return akvNextLastBT;

                // Second source, the bar's own tape prints. It takes the single largest print with
                // a known side that meets the minimum volume. On equal volumes, the earliest one
                // is kept because the comparison is strict.
                if (snap != null && snap.BarIndex == barIndex && snap.TapeEvents != null && snap.TapeEvents.Count > 0)
                {
                    TapeEvent best = null;
                    for (int i = 0; i < snap.TapeEvents.Count; i++)
                    {
                        TapeEvent t = snap.TapeEvents[i];
                        if (t == null || t.Volume < Math.Max(1, BigTradeMinVolume) || t.Side == 0) continue;
                        if (best == null || t.Volume > best.Volume) best = t;
                    }
                    if (best != null)
                    {
                        return new AKVNextBigTradeEvent
                        {
                            Bar = barIndex,
                            Time = snap.Time,
                            Side = best.Side,
                            Price = PriceFromKey(best.Key),
                            Volume = best.Volume,
                            PrintCount = 1,
                            SpanTicks = 0,
                            SourceLayer = "A_TRUE_PRINT_SAME_BAR",
                            FinalClass = (best.Side > 0 ? "A_TRUE_PRINT_BUY" : "A_TRUE_PRINT_SELL") + (akvNextNearestEdgeDistanceTicks <= 8.0 ? "+A_EDGE_CONTEXT" : ""),
                            Score = Math.Min(100.0, V355DMinNativeConfidence + (best.Volume / Math.Max(1.0, (double)BigTradeMinVolume)) * 25.0),
                            IsAtEdge = akvNextNearestEdgeDistanceTicks <= 8.0,
                            IsTruePrint = true,
                            IsTapeCluster = false,
                            IsParentReconstruction = false,
                            IsProxy = false,
                            DataQuality = "Q3_TRADE_PRINT"
                        };
                    }
                }

                // Third source, the unified context. It is used only when the context and snapshot
                // are for this bar and the trade is not a proxy. The quality tag must be one of
                // the three listed, and side and volume must qualify.
                if (snap != null && unifiedContext != null && unifiedContext.BarIndex == barIndex && snap.BarIndex == barIndex && !unifiedContext.V237BigTradeIsProxy &&
                    (unifiedContext.V237BigTradeQuality == "Q3_TRADE_PRINT" || unifiedContext.V237BigTradeQuality == "Q3_TRUE_TAPE_CLUSTER" || unifiedContext.V237BigTradeQuality == "Q2_TAPE_PARENT_RECON") &&
                    unifiedContext.LastBigTradeSide != 0 && unifiedContext.LastBigTradeVolume >= Math.Max(1, BigTradeMinVolume))
                {
                    double price = unifiedContext.LastBigTradePrice;
                    // A context price that is non-positive, NaN or more than two ticks outside the
                    // bar's high-low range returns null outright. The search does not continue.
                    // The IsNaN test is needed because NaN fails the <= 0 comparison.
                    if (price <= 0.0 || double.IsNaN(price) || price < snap.Low - 2.0 * TickSize || price > snap.High + 2.0 * TickSize)
                        return null;
                    return new AKVNextBigTradeEvent
                    {
                        Bar = barIndex,
                        Time = snap.Time,
                        Side = unifiedContext.LastBigTradeSide,
                        Price = price,
                        Volume = unifiedContext.LastBigTradeVolume,
                        PrintCount = Math.Max(1, unifiedContext.V117BigTradeClusterCount),
                        SpanTicks = 0,
                        SourceLayer = unifiedContext.V52BigTradeSource ?? "CANONICAL_CONTEXT",
                        FinalClass = unifiedContext.V117BigTradeReason ?? "A_CANONICAL_CONTEXT",
                        Score = Math.Max(0.0, Math.Min(100.0, unifiedContext.V117BigTradeScore)),
                        IsAtEdge = unifiedContext.V52BigTradeAtEdge,
                        IsTruePrint = unifiedContext.V237BigTradeTruth == "A_TRUE_PRINT",
                        IsTapeCluster = unifiedContext.V237BigTradeTruth == "A_TRUE_TAPE_CLUSTER",
                        IsParentReconstruction = unifiedContext.V237BigTradeTruth == "A_PARENT_RECON_TAPE",
                        IsProxy = false,
                        DataQuality = unifiedContext.V237BigTradeQuality
                    };
                }
            }
            catch (Exception err) { V237RecordModuleError("MASTER_A_RESOLVE", err); }
            return null;
        }

        /// <summary>
        /// Builds the data row for one bar, or for CurrentBar when snap is null. The result is one
        /// string with each field passed through CsvSafe.
        /// </summary>
        private string AKMasterResearchOFValues(BarOfSnapshot snap)
        {
            // The lock is held for the whole row. The DOM rebuild, the snapshot lookup and the
            // book counts below are read together with any other code that locks v355dDepthSync.
            lock (v355dDepthSync)
            {
                try
                {
                    int targetBar = snap != null ? snap.BarIndex : CurrentBar;
                    AKOFFootprintDomSnapshot fp = AKMasterResolveFootprintSnapshot(targetBar);
                    // The passive books are rebuilt before the DOM snapshot is resolved and before
                    // the book counts below are read.
                    AKV206RebuildDomFromPassiveBooks("master-row");
                    int age;
                    AKOFDomLiveSnapshot dom = AKOFResolveDomSnapshotForBar(targetBar, out age);
                    // In realtime, depth counts only once v355dDepthReady is set. Otherwise any
                    // non-empty book, or a DOM snapshot with a nonzero event, wall, imbalance or
                    // added/removed value, marks the row DEPTH_OK. Values within 0.000001 of zero
                    // count as empty.
                    bool hasDom = (State != State.Realtime || v355dDepthReady) &&
                        ((dom != null && (dom.DepthEvents > 0 || dom.WallBidVolume > 0 || dom.WallAskVolume > 0 || Math.Abs(dom.QueueImbalance) > 0.000001 || Math.Abs(dom.AddedBid) > 0.000001 || Math.Abs(dom.AddedAsk) > 0.000001 || Math.Abs(dom.RemovedBid) > 0.000001 || Math.Abs(dom.RemovedAsk) > 0.000001)) ||
                        akOfBidDepthBook.Count > 0 || akOfAskDepthBook.Count > 0 ||
                        akV207BidDepthByPosition.Count > 0 || akV207AskDepthByPosition.Count > 0 ||
                        (passiveBidBook != null && passiveBidBook.Count > 0) ||
                        (passiveAskBook != null && passiveAskBook.Count > 0));
                    AKVNextBigTradeEvent bt = AKMasterCurrentBarBigTrade(snap, targetBar);
                    string btClass = bt != null ? bt.FinalClass : "NONE";
                    int btSide = bt != null ? bt.Side : 0;
                    double btVol = bt != null ? bt.Volume : 0.0;
                    double btScore = bt != null ? bt.Score : 0.0;
                    // The outcome side can differ from the AK_Side column. AK_Side always uses
                    // V138CandidateDirection, while outcomes prefer the decision-audit side.
                    int pendingSide = AKMasterOutcomeSide(snap);
                    double r30 = AKMasterOutcomeRCloseTicks(snap, 30, pendingSide);
                    double mf = V134OutcomeMfeTicks(snap, 30, pendingSide);
                    double ma = V134OutcomeMaeTicks(snap, 30, pendingSide);

                    // Each footprint field comes from the per-bar snapshot when one was resolved.
                    // Otherwise the current live akOf* value is used, which may describe a
                    // different bar than targetBar.
                    double hasV50 = fp != null ? fp.FP_HasVol50 : akOfFpHasVol50;
                    int v50Side = fp != null ? fp.FP_Vol50Side : akOfFpVol50Side;
                    double v50Price = fp != null ? fp.FP_Vol50Price : akOfFpVol50Price;
                    double v50Vol = fp != null ? fp.FP_Vol50Volume : akOfFpVol50Volume;
                    double v50Delta = fp != null ? fp.FP_Vol50Delta : akOfFpVol50Delta;
                    double v50Edge = fp != null ? fp.FP_Vol50NearEdge : akOfFpVol50NearEdge;
                    double has100 = fp != null ? fp.FP_HasVol100 : akOfFpHasVol100;
                    double has200 = fp != null ? fp.FP_HasVol200 : akOfFpHasVol200;
                    double barPoc = fp != null ? fp.FP_BarPOCPrice : akOfFpBarPocPrice;
                    double barPocVol = fp != null ? fp.FP_BarPOCVolume : akOfFpBarPocVolume;
                    int stackedBuy = fp != null ? fp.FP_StackedImbBuy : akOfFpStackedImbBuy;
                    int stackedSell = fp != null ? fp.FP_StackedImbSell : akOfFpStackedImbSell;
                    int impBuyLvls = fp != null ? fp.FP_ImbBuyLevels : akOfFpImbBuyLevels;
                    int impSellLvls = fp != null ? fp.FP_ImbSellLevels : akOfFpImbSellLevels;
                    int absBuy = fp != null ? fp.FP_AbsBuyLevel : akOfFpAbsBuyLevel;
                    int absSell = fp != null ? fp.FP_AbsSellLevel : akOfFpAbsSellLevel;
                    double absPrice = fp != null ? fp.FP_AbsPrice : akOfFpAbsPrice;
                    double absVol = fp != null ? fp.FP_AbsVolume : akOfFpAbsVolume;
                    int iceBuy = fp != null ? fp.ICE_BuyProxy : akOfIceBuyProxy;
                    int iceSell = fp != null ? fp.ICE_SellProxy : akOfIceSellProxy;
                    string primFp = fp != null ? fp.AK_PrimaryFpEvent : akOfPrimaryFpEvent;

                    // A zone side needs at least three stacked imbalances. Buy is checked first,
                    // so it wins when both sides reach three.
                    int imbSide = stackedBuy >= 3 ? 1 : (stackedSell >= 3 ? -1 : 0);
                    // Zone price is the 50-volume price, or the bar POC when that price is NaN,
                    // and NaN when there is no zone side.
                    double imbPrice = imbSide != 0 ? (double.IsNaN(v50Price) ? barPoc : v50Price) : double.NaN;
                    // Example: stackedBuy 4, stackedSell 0, buy levels 2, sell levels 5 gives 4 ×
                    // 5 = 20. The level factor is floored at 1, so zero levels leave the stacked
                    // count unchanged.
                    double imbStrength = Math.Max(stackedBuy, stackedSell) * Math.Max(1.0, Math.Max(impBuyLvls, impSellLvls));
                    int absSide = absBuy > 0 ? 1 : (absSell > 0 ? -1 : 0);
                    double absZonePrice = absSide != 0 ? absPrice : double.NaN;
                    double absZoneStrength = absVol;
                    // The score is nonzero only when an iceberg proxy exists. It then rises with
                    // absorption volume at half weight, capped at 100. Example: absVol 60 gives
                    // V354LowImpact + 30.
                    double iceScore = Math.Max(iceBuy, iceSell) > 0 ? Math.Min(100.0, V354LowImpact + absVol / 2.0) : 0.0;

                    List<string> vals = new List<string>();
                    // BAR rows leave the candidate id and outcome time blank.
                    vals.Add("BAR");
                    vals.Add("");
                    // The bar time uses a fixed format and invariant culture, so the text does not
                    // depend on the machine's locale.
                    vals.Add(snap != null ? snap.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Times[0][0].ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    vals.Add("");
                    vals.Add(targetBar.ToString());
                    vals.Add(CurrentBar.ToString());
                    vals.Add(V156SetupClass(snap));
                    vals.Add(V134SideName(V138CandidateDirection(snap)));
                    vals.Add(AKVNextFmt(snap != null ? snap.Close : Close[0]));
                    vals.Add(AKVNextFmt(V156SetupScore(snap)));
                    vals.Add(akvNextNearestEdgeTag); vals.Add(AKVNextFmt(akvNextNearestEdgeDistanceTicks)); vals.Add(akvNextMainMagnet); vals.Add(akvNextMagnetAbove); vals.Add(AKVNextFmt(akvNextMagnetAboveDist)); vals.Add(akvNextMagnetBelow); vals.Add(AKVNextFmt(akvNextMagnetBelowDist)); vals.Add(akvNextMagnetConflict);
                    vals.Add(akvNextAcceptanceState);
                    vals.Add(akvNextEvrClass10);
                    vals.Add(akvNextSequencePrimary);
                    vals.Add(btClass); vals.Add(btSide.ToString()); vals.Add(AKVNextFmt(btVol)); vals.Add(AKVNextFmt(btScore));
                    // A DOM snapshot value wins for every depth column, and the live akvNext*
                    // fields fill in when none was resolved. Wall volumes are written with
                    // ToString rather than AKVNextFmt.
                    vals.Add(hasDom ? "DEPTH_OK" : "NO_DEPTH"); vals.Add(AKVNextFmt(dom != null ? dom.QueueImbalance : akvNextQueueImbalance)); vals.Add(AKVNextFmt(dom != null ? dom.OFI : akvNextLastOfiRaw)); vals.Add(AKVNextFmt(dom != null ? dom.OFIWindow : akvNextOfiWindow)); vals.Add(AKVNextFmt(dom != null ? dom.WallBidPrice : akvNextWallBidPrice)); vals.Add((dom != null ? dom.WallBidVolume : akvNextWallBidVolume).ToString()); vals.Add(AKVNextFmt(dom != null ? dom.WallBidScore : akvNextWallBidScore)); vals.Add(AKVNextFmt(dom != null ? dom.WallAskPrice : akvNextWallAskPrice)); vals.Add((dom != null ? dom.WallAskVolume : akvNextWallAskVolume).ToString()); vals.Add(AKVNextFmt(dom != null ? dom.WallAskScore : akvNextWallAskScore)); vals.Add(AKVNextFmt(dom != null ? dom.PullBid : akvNextPullBid)); vals.Add(AKVNextFmt(dom != null ? dom.PullAsk : akvNextPullAsk)); vals.Add(AKVNextFmt(dom != null ? dom.StackBid : akvNextStackBid)); vals.Add(AKVNextFmt(dom != null ? dom.StackAsk : akvNextStackAsk)); vals.Add(AKVNextFmt(dom != null ? dom.ReloadBid : akvNextReloadBid)); vals.Add(AKVNextFmt(dom != null ? dom.ReloadAsk : akvNextReloadAsk)); vals.Add(AKVNextFmt(dom != null ? dom.SpoofBid : akvNextSpoofRiskBid)); vals.Add(AKVNextFmt(dom != null ? dom.SpoofAsk : akvNextSpoofRiskAsk));
                    vals.Add(AKVNextFmt(hasV50)); vals.Add(v50Side.ToString()); vals.Add(AKVNextFmt(v50Price)); vals.Add(AKVNextFmt(v50Vol)); vals.Add(AKVNextFmt(v50Delta)); vals.Add(AKVNextFmt(v50Edge)); vals.Add(AKVNextFmt(has100)); vals.Add(AKVNextFmt(has200)); vals.Add(AKVNextFmt(barPoc)); vals.Add(AKVNextFmt(barPocVol)); vals.Add(stackedBuy.ToString()); vals.Add(stackedSell.ToString()); vals.Add(impBuyLvls.ToString()); vals.Add(impSellLvls.ToString()); vals.Add(absBuy.ToString()); vals.Add(absSell.ToString()); vals.Add(AKVNextFmt(absPrice)); vals.Add(AKVNextFmt(absVol)); vals.Add(iceBuy.ToString()); vals.Add(iceSell.ToString());
                    vals.Add((dom != null ? dom.DepthEvents : akOfDomDepthEvents).ToString()); vals.Add(AKVNextFmt(dom != null ? dom.AddedBid : akOfDomAddedBid)); vals.Add(AKVNextFmt(dom != null ? dom.AddedAsk : akOfDomAddedAsk)); vals.Add(AKVNextFmt(dom != null ? dom.RemovedBid : akOfDomRemovedBid)); vals.Add(AKVNextFmt(dom != null ? dom.RemovedAsk : akOfDomRemovedAsk)); vals.Add(dom != null ? dom.MigrationTag : akOfDomMigrationTag); vals.Add(AKVNextFmt(dom != null ? dom.MigrationScore : akOfDomMigrationScore)); vals.Add(AKVNextFmt(dom != null ? dom.SupportVolume : akOfDomSupportVolume)); vals.Add(AKVNextFmt(dom != null ? dom.PressureVolume : akOfDomPressureVolume));
                    // The snapshot age is written as 999999 when no DOM snapshot was found, so
                    // missing depth sorts as very old.
                    vals.Add(primFp); vals.Add(imbSide.ToString()); vals.Add(AKVNextFmt(imbPrice)); vals.Add(AKVNextFmt(imbStrength)); vals.Add(absSide.ToString()); vals.Add(AKVNextFmt(absZonePrice)); vals.Add(AKVNextFmt(absZoneStrength)); vals.Add(AKVNextFmt(iceScore)); vals.Add((dom != null ? age : 999999).ToString());
                    // MAE is written before MFE to match the AK_OUT_MAE30Ticks, AK_OUT_MFE30Ticks
                    // header order.
                    vals.Add(AKVNextFmt(r30)); vals.Add(AKVNextFmt(ma)); vals.Add(AKVNextFmt(mf));
                    vals.AddRange(AKMasterResearchExtraValues(snap, fp, dom, age, hasDom));
                    vals.AddRange(AKV237IntegrityValues(snap));
                    // Every field goes through CsvSafe before joining, so a value holding a comma
                    // or quote cannot split a column.
                    return string.Join(",", vals.Select(x => CsvSafe(x)).ToArray());
                }
                catch (Exception err)
                {
                    V237RecordModuleError("FULL_MASTER_VALUES", err);
                    // The error row is sized by counting the header's comma-separated names. This
                    // keeps the width equal to the header even when the failure happened part-way
                    // through vals.
                    int count = AKMasterResearchOFHeader().Split(',').Length;
                    return string.Join(",", Enumerable.Repeat("ERR", count).ToArray());
                }
            }
        }

        /// <summary>
        /// Returns a fixed count; the value is a literal here and is not derived from the extra
        /// header.
        /// </summary>
        private int AKMasterResearchExtraFieldCount() { return 347; }
        /// <summary>
        /// Integrity columns are a fixed name list followed by the V238 research feature names with
        /// the AK_V238_FULL_ prefix. They must stay in the same order as AKV237IntegrityValues,
        /// which fills the last columns of each row.
        /// </summary>
        private string AKV237IntegrityHeader() { return "AK_V238_FP_Source,AK_V238_FP_Quality,AK_V238_FP_Exact,AK_V238_FP_SourceBar,AK_V238_ModuleErrors,AK_V238_LastError,AK_V238_DB_Side,AK_V238_DB_Value,AK_V238_DB_Score,AK_V238_DB_Quality,AK_V238_DB_Tag,AK_V238_DL_Side,AK_V238_DL_Levels,AK_V238_DL_Volume,AK_V238_DL_Start,AK_V238_DL_End,AK_V238_DL_Score,AK_V238_DL_Tag,AK_V238_DIAG_Side,AK_V238_DIAG_Levels,AK_V238_DIAG_Volume,AK_V238_DIAG_Start,AK_V238_DIAG_End,AK_V238_DIAG_Score,AK_V238_DIAG_Tag,AK_V238_TapeSweepSide,AK_V238_TapeSweepLevels,AK_V238_TapeSweepVolume,AK_V238_TapeSweepStart,AK_V238_TapeSweepEnd,AK_V238_TapeSweepMs,AK_V238_TapeSweepScore,AK_V238_TapeSweepSource,AK_V238_TapeSweepQuality,AK_V238_TapeSweepTag,AK_V238_IceClass,AK_V238_IcePrice,AK_V238_IceQuality,AK_V238_IceProxy,AK_V238_IceConsumed,AK_V238_IceDisplayed,AK_V238_IceReloads,AK_V238_ATruth,AK_V238_AQuality,AK_V238_AProxy,AK_V238_VapNodeSide,AK_V238_VapNodePrice,AK_V238_VapNodeVolume,AK_V238_VapNodeScore,AK_V238_VapNodeTag,AK_V238_DomBuy250,AK_V238_DomSell250,AK_V238_DomBuy1S,AK_V238_DomSell1S,AK_V238_DomBuy3S,AK_V238_DomSell3S,AK_V238_DomSide,AK_V238_DomScore,AK_V238_DomQuality,AK_V238_DomTag,AK_V238_UASide,AK_V238_UAPrice,AK_V238_UATag,AK_V238_ExhaustSide,AK_V238_ExhaustPrice,AK_V238_ExhaustScore,AK_V238_ExhaustTag,AK_V238_DpocSide,AK_V238_DpocPrice,AK_V238_DpocShift,AK_V238_DpocTag,AK_V238_TrapSide,AK_V238_TrapScore,AK_V238_TrapTag,AK_V238_SetupSide,AK_V238_SetupFamily,AK_V238_SetupCode,AK_V238_SetupScore,AK_V238_SetupReason,AK_V238_SetupChartConfirmed,AK_V238_SetupLane,AK_V238_SetupConfirmation,AK_V238_SetupOptionCount,AK_V238_SetupAlternatives,AK_V238_DominantEventSide,AK_V238_DominantEventScore,AK_V238_DominantEventCode,AK_V238_EpisodeKey,AK_V238_EpisodeAgeBars,AK_V238_AlignedEventCount,AK_V238_AlignedTrueEventCount,AK_V238_AlignedProxyEventCount,AK_V238_AlignedSourceQuality,AK_V238_TrueEventCount,AK_V238_ProxyEventCount,AK_V238_EventStack,AK_V238_SourceQuality" + "," + string.Join(",", V238ResearchFeatureHeader("AK_V238_FULL_").ToArray()); }
        #endregion
    }
}
