/*
 * Builds a research log of trade-setup candidates and rebuilds an order-book depth map from
 * passive book levels. AKVNextRegisterCandidate takes a snapshot of magnet, acceptance, big-trade
 * and order-book state into a new candidate. It then fills remaining gaps through the big-trade
 * and depth bridges, adds the candidate to akvNextPendingCandidates and writes a CANDIDATE row.
 * AKVNextUpdatePendingOutcomes tracks each pending candidate's excursions bar by bar and writes an
 * OUTCOME row 30 bars after entry. Rows go to one CSV writer, created lazily, whose header must
 * stay in step with the column order in AKVNextWriteResearchRow. The DOM methods work under
 * v355dDepthSync and turn prices or depth events into integer book keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		/// <summary>
		/// Fills order-book and DOM fields on an existing candidate without discarding what it
		/// already holds. Each AKVNextSafeNonZero chain is nested with the candidate's own value
		/// first, then the live akvNext fields, then the unifiedContext alternatives. After that
		/// the AKOF snapshot for the entry bar offers further values. Any exception is recorded
		/// under DEPTH_BRIDGE_CANDIDATE and leaves the candidate partly filled.
		/// </summary>
		private void AKVNextBridgeDepthIntoCandidate(AKVNextCandidate c)
		{
			if (c == null) return;
			try
			{
				// The depth summary is refreshed before the bridge check so OB_HasDepth reflects
				// the current state. It may be widened further down.
				AKVNextRefreshDepthSummary();
				bool bridgedDepth = AKVNextHasAnyDepthBridge();
				c.OB_HasDepth = bridgedDepth;

				if (unifiedContext != null)
				{
					// The book total is floored at 1 so the division below cannot be by zero.
					double totalBook = Math.Max(1.0, unifiedContext.DOMBidVol + unifiedContext.DOMAskVol);
					// Signed imbalance in the range -1 to 1. For example, bid 300 and ask 100 give
					// (300 - 100) / 400 = 0.5. An empty book gives 0.
					double unifiedQueueImb = (unifiedContext.DOMBidVol + unifiedContext.DOMAskVol) > 0.0 ? ((unifiedContext.DOMBidVol - unifiedContext.DOMAskVol) / totalBook) : 0.0;
					// A near-zero queue imbalance falls back first to V99BookImbalance, then, if
					// that is also near zero, to PassiveImbalance.
					if (Math.Abs(unifiedQueueImb) < 0.000001 && Math.Abs(unifiedContext.V99BookImbalance) > 0.000001) unifiedQueueImb = unifiedContext.V99BookImbalance;
					if (Math.Abs(unifiedQueueImb) < 0.000001 && Math.Abs(unifiedContext.PassiveImbalance) > 0.000001) unifiedQueueImb = unifiedContext.PassiveImbalance;
					c.OB_QueueImbalance = AKVNextSafeNonZero(c.OB_QueueImbalance, AKVNextSafeNonZero(akvNextQueueImbalance, unifiedQueueImb));
					c.OB_OFI = AKVNextSafeNonZero(c.OB_OFI, AKVNextSafeNonZero(akvNextLastOfiRaw, unifiedContext.V106DomBiasScore));
					c.OB_OFIWindow = AKVNextSafeNonZero(c.OB_OFIWindow, AKVNextSafeNonZero(akvNextOfiWindow, unifiedContext.V106DomBiasScore));
					c.OB_WallBidPx = AKVNextSafeNonZero(c.OB_WallBidPx, AKVNextSafeNonZero(akvNextWallBidPrice, AKVNextSafeNonZero(unifiedContext.V99BidWallPrice, unifiedContext.BestPassiveBidPrice)));
					c.OB_WallAskPx = AKVNextSafeNonZero(c.OB_WallAskPx, AKVNextSafeNonZero(akvNextWallAskPrice, AKVNextSafeNonZero(unifiedContext.V99AskWallPrice, unifiedContext.BestPassiveAskPrice)));
					// Wall volumes are longs, so the outermost call uses the long variant while
					// the inner chain stays in double.
					c.OB_WallBidVol = AKVNextSafeNonZeroLong(c.OB_WallBidVol, AKVNextSafeNonZero(akvNextWallBidVolume, AKVNextSafeNonZero(unifiedContext.V106BestBidVolume, AKVNextSafeNonZero(unifiedContext.V99BidWallVolume, unifiedContext.BestPassiveBidVolume))));
					c.OB_WallAskVol = AKVNextSafeNonZeroLong(c.OB_WallAskVol, AKVNextSafeNonZero(akvNextWallAskVolume, AKVNextSafeNonZero(unifiedContext.V106BestAskVolume, AKVNextSafeNonZero(unifiedContext.V99AskWallVolume, unifiedContext.BestPassiveAskVolume))));
					c.OB_WallBidScore = AKVNextSafeNonZero(c.OB_WallBidScore, AKVNextSafeNonZero(akvNextWallBidScore, AKVNextSafeNonZero(unifiedContext.V110BestBidWallScore, unifiedContext.V106BestBidQuality)));
					c.OB_WallAskScore = AKVNextSafeNonZero(c.OB_WallAskScore, AKVNextSafeNonZero(akvNextWallAskScore, AKVNextSafeNonZero(unifiedContext.V110BestAskWallScore, unifiedContext.V106BestAskQuality)));
					c.OB_PullBid = AKVNextSafeNonZero(c.OB_PullBid, AKVNextSafeNonZero(akvNextPullBid, AKVNextSafeNonZero(unifiedContext.V99PullBid, unifiedContext.PullingBidVolume)));
					c.OB_PullAsk = AKVNextSafeNonZero(c.OB_PullAsk, AKVNextSafeNonZero(akvNextPullAsk, AKVNextSafeNonZero(unifiedContext.V99PullAsk, unifiedContext.PullingAskVolume)));
					c.OB_StackBid = AKVNextSafeNonZero(c.OB_StackBid, AKVNextSafeNonZero(akvNextStackBid, AKVNextSafeNonZero(unifiedContext.V99StackBid, unifiedContext.StackingBidVolume)));
					c.OB_StackAsk = AKVNextSafeNonZero(c.OB_StackAsk, AKVNextSafeNonZero(akvNextStackAsk, AKVNextSafeNonZero(unifiedContext.V99StackAsk, unifiedContext.StackingAskVolume)));
					c.OB_ReloadBid = AKVNextSafeNonZero(c.OB_ReloadBid, AKVNextSafeNonZero(akvNextReloadBid, unifiedContext.V106ReloadBid));
					c.OB_ReloadAsk = AKVNextSafeNonZero(c.OB_ReloadAsk, AKVNextSafeNonZero(akvNextReloadAsk, unifiedContext.V106ReloadAsk));
					c.OB_SpoofBid = AKVNextSafeNonZero(c.OB_SpoofBid, AKVNextSafeNonZero(akvNextSpoofRiskBid, unifiedContext.V106SpoofRiskBid));
					c.OB_SpoofAsk = AKVNextSafeNonZero(c.OB_SpoofAsk, AKVNextSafeNonZero(akvNextSpoofRiskAsk, unifiedContext.V106SpoofRiskAsk));
				}

				int akofAge;
				// akofAge receives how many bars old the resolved snapshot is relative to the
				// entry bar. It is stored only when a snapshot is found.
				AKOFDomLiveSnapshot akofSnap = AKOFResolveDomSnapshotForBar(c.EntryBar, out akofAge);
				if (akofSnap != null)
				{
					c.DOM_SnapshotAgeBars = akofAge;
					// Depth event counts take the larger of the two values instead of the first
					// non-zero one.
					c.DOM_DepthEvents = Math.Max(c.DOM_DepthEvents, akofSnap.DepthEvents);
					c.DOM_AddedBid = AKVNextSafeNonZero(c.DOM_AddedBid, akofSnap.AddedBid);
					c.DOM_AddedAsk = AKVNextSafeNonZero(c.DOM_AddedAsk, akofSnap.AddedAsk);
					c.DOM_RemovedBid = AKVNextSafeNonZero(c.DOM_RemovedBid, akofSnap.RemovedBid);
					c.DOM_RemovedAsk = AKVNextSafeNonZero(c.DOM_RemovedAsk, akofSnap.RemovedAsk);
					// The migration tag is replaced only when it is empty or the placeholder
					// "LQM_NA"; any other existing tag is kept.
					c.DOM_LiquidityMigration = (string.IsNullOrEmpty(c.DOM_LiquidityMigration) || c.DOM_LiquidityMigration == "LQM_NA") ? akofSnap.MigrationTag : c.DOM_LiquidityMigration;
					c.DOM_LiquidityMigrationScore = AKVNextSafeNonZero(c.DOM_LiquidityMigrationScore, akofSnap.MigrationScore);
					c.DOM_SupportVolume = AKVNextSafeNonZero(c.DOM_SupportVolume, akofSnap.SupportVolume);
					c.DOM_PressureVolume = AKVNextSafeNonZero(c.DOM_PressureVolume, akofSnap.PressureVolume);
					c.OB_QueueImbalance = AKVNextSafeNonZero(c.OB_QueueImbalance, akofSnap.QueueImbalance);
					c.OB_OFI = AKVNextSafeNonZero(c.OB_OFI, akofSnap.OFI);
					c.OB_OFIWindow = AKVNextSafeNonZero(c.OB_OFIWindow, akofSnap.OFIWindow);
					c.OB_WallBidPx = AKVNextSafeNonZero(c.OB_WallBidPx, akofSnap.WallBidPrice);
					c.OB_WallBidVol = AKVNextSafeNonZeroLong(c.OB_WallBidVol, akofSnap.WallBidVolume);
					c.OB_WallBidScore = AKVNextSafeNonZero(c.OB_WallBidScore, akofSnap.WallBidScore);
					c.OB_WallAskPx = AKVNextSafeNonZero(c.OB_WallAskPx, akofSnap.WallAskPrice);
					c.OB_WallAskVol = AKVNextSafeNonZeroLong(c.OB_WallAskVol, akofSnap.WallAskVolume);
					c.OB_WallAskScore = AKVNextSafeNonZero(c.OB_WallAskScore, akofSnap.WallAskScore);
					c.OB_PullBid = AKVNextSafeNonZero(c.OB_PullBid, akofSnap.PullBid);
					c.OB_PullAsk = AKVNextSafeNonZero(c.OB_PullAsk, akofSnap.PullAsk);
					c.OB_StackBid = AKVNextSafeNonZero(c.OB_StackBid, akofSnap.StackBid);
					c.OB_StackAsk = AKVNextSafeNonZero(c.OB_StackAsk, akofSnap.StackAsk);
					c.OB_ReloadBid = AKVNextSafeNonZero(c.OB_ReloadBid, akofSnap.ReloadBid);
					c.OB_ReloadAsk = AKVNextSafeNonZero(c.OB_ReloadAsk, akofSnap.ReloadAsk);
					c.OB_SpoofBid = AKVNextSafeNonZero(c.OB_SpoofBid, akofSnap.SpoofBid);
					c.OB_SpoofAsk = AKVNextSafeNonZero(c.OB_SpoofAsk, akofSnap.SpoofAsk);
					// Depth is marked present if it already was, or if the snapshot saw events or
					// either wall has volume. It is never cleared here.
					c.OB_HasDepth = c.OB_HasDepth || akofSnap.DepthEvents > 0 || akofSnap.WallBidVolume > 0 || akofSnap.WallAskVolume > 0;
				}
				// Without a live depth bridge, any non-zero wall volume, queue imbalance, OFI or
				// depth event count still counts as depth being present.
				if (!bridgedDepth && (c.OB_WallBidVol > 0 || c.OB_WallAskVol > 0 || Math.Abs(c.OB_QueueImbalance) > 0.000001 || Math.Abs(c.OB_OFI) > 0.000001 || c.DOM_DepthEvents > 0)) c.OB_HasDepth = true;
			}
			catch (Exception ex) { V237RecordModuleError("DEPTH_BRIDGE_CANDIDATE", ex); }
		}

		/// <summary>
		/// Returns true for null or empty classes, for "NONE" and "NO_A", and for any class
		/// containing PROXY, FALLBACK, LARGE_VAP_NODE, VAP_CLUSTER, BT_VAP or VAP_ONLY. The
		/// comparison is case-insensitive.
		/// </summary>
		private bool AKVNextIsProxyBtClass(string cls)
		{
			if (string.IsNullOrEmpty(cls)) return true;
			string x = cls.ToUpperInvariant();
			return x == "NONE" || x == "NO_A" || x.IndexOf("PROXY", StringComparison.OrdinalIgnoreCase) >= 0 || x.IndexOf("FALLBACK", StringComparison.OrdinalIgnoreCase) >= 0 || x.IndexOf("LARGE_VAP_NODE", StringComparison.OrdinalIgnoreCase) >= 0 || x.IndexOf("VAP_CLUSTER", StringComparison.OrdinalIgnoreCase) >= 0 || x.IndexOf("BT_VAP", StringComparison.OrdinalIgnoreCase) >= 0 || x.IndexOf("VAP_ONLY", StringComparison.OrdinalIgnoreCase) >= 0;
		}
	
		/// <summary>
		/// Swaps a proxy big-trade classification for the last real big trade. It acts only when
		/// the candidate's class is a proxy and the last trade is a recent, large enough non-proxy.
		/// At bar 100, a trade from bar 98 qualifies (gap 2) and one from bar 97 does not. The
		/// volume must reach BigTradeMinVolume, floored at 1. All four BT fields are copied
		/// together.
		/// </summary>
		private void AKVNextBridgeBigTradeIntoCandidate(AKVNextCandidate c)
		{
			if (c == null) return;
			try
			{
				if (!AKVNextIsProxyBtClass(c.BT_FinalClass)) return;
				if (akvNextLastBT != null && (CurrentBar - akvNextLastBT.Bar) <= 2 && akvNextLastBT.Volume >= Math.Max(1, BigTradeMinVolume) && !AKVNextIsProxyBtClass(akvNextLastBT.FinalClass))
				{
					c.BT_FinalClass = akvNextLastBT.FinalClass;
					c.BT_Side = akvNextLastBT.Side;
					c.BT_Volume = akvNextLastBT.Volume;
					c.BT_Score = akvNextLastBT.Score;
				}
			}
			catch (Exception ex) { V237RecordModuleError("AKVNEXT_A_BRIDGE", ex); }
		}

		/// <summary>
		/// Creates at most one candidate per setup, side and nearest-edge combination within 8
		/// bars. A key last used at bar 50 blocks new entries until bar 58.
		/// </summary>
		private void AKVNextRegisterCandidate(string setup, int side, double score)
		{
			string edgeKey = string.IsNullOrEmpty(akvNextNearestEdgeTag) ? "NO_EDGE" : akvNextNearestEdgeTag;
			string key = setup + "|" + side + "|" + edgeKey;
			int lastBar;
			if (akvNextLastSetupBarByKey.TryGetValue(key, out lastBar) && (CurrentBar - lastBar) < 8) return;
			// Independently of side and edge, a second unfinalized candidate with the same setup
			// on the current bar is refused.
			if (akvNextPendingCandidates.Any(x => !x.Finalized && x.EntryBar == CurrentBar && x.Setup == setup)) return;
			AKVNextCandidate c = new AKVNextCandidate();
			c.EntryBar = CurrentBar;
			c.EntryTime = Times[0][0];
			// The id combines the bar timestamp, bar index, setup and side. For example, setup "X"
			// long at bar 42 gives "yyyyMMddHHmmss_42_X_1".
			c.CandidateId = Times[0][0].ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "_" + CurrentBar + "_" + setup + "_" + side;
			c.Setup = setup;
			c.Side = side;
			c.EntryPrice = Close[0];
			// Any side other than positive is treated as short. With TickSize 0.25, a long bar
			// with low 100 and close 101 gets stop 98.00 and target 105.00. That is 8 ticks beyond
			// the bar extreme and 16 ticks from the close.
			c.StopPrice = side > 0 ? (Low[0] - 8 * TickSize) : (High[0] + 8 * TickSize);
			c.TargetPrice = side > 0 ? (Close[0] + 16 * TickSize) : (Close[0] - 16 * TickSize);
			c.Score = score;
			c.MAE = 0; c.MFE = 0;
			c.MG_NearestEdge = akvNextNearestEdgeTag;
			c.MG_NearestDist = akvNextNearestEdgeDistanceTicks;
			c.MG_MainMagnet = akvNextMainMagnet;
			c.MG_Above = akvNextMagnetAbove;
			c.MG_AboveDist = akvNextMagnetAboveDist;
			c.MG_Below = akvNextMagnetBelow;
			c.MG_BelowDist = akvNextMagnetBelowDist;
			c.MG_Conflict = akvNextMagnetConflict;
			c.AC_State = akvNextAcceptanceState;
			c.EVR_Class10 = akvNextEvrClass10;
			c.SEQ_Primary = akvNextSequencePrimary;
			c.BT_FinalClass = akvNextLastBTClass;
			c.BT_Side = akvNextLastBTSide;
			c.BT_Volume = akvNextLastBTVolume;
			c.BT_Score = akvNextLastBTScore;
			c.OB_HasDepth = AKVNextHasAnyDepthBridge();
			c.OB_QueueImbalance = akvNextQueueImbalance;
			c.OB_OFI = akvNextLastOfiRaw;
			c.OB_OFIWindow = akvNextOfiWindow;
			c.OB_WallBidPx = akvNextWallBidPrice;
			c.OB_WallBidVol = akvNextWallBidVolume;
			c.OB_WallBidScore = akvNextWallBidScore;
			c.OB_WallAskPx = akvNextWallAskPrice;
			c.OB_WallAskVol = akvNextWallAskVolume;
			c.OB_WallAskScore = akvNextWallAskScore;
			c.OB_PullBid = akvNextPullBid;
			c.OB_PullAsk = akvNextPullAsk;
			c.OB_StackBid = akvNextStackBid;
			c.OB_StackAsk = akvNextStackAsk;
			c.OB_ReloadBid = akvNextReloadBid;
			c.OB_ReloadAsk = akvNextReloadAsk;
			c.OB_SpoofBid = akvNextSpoofRiskBid;
			c.OB_SpoofAsk = akvNextSpoofRiskAsk;
			// The bridges run after the raw snapshot, so they only fill fields the snapshot left
			// at zero or proxy values. The cooldown key is stamped only once the candidate is
			// actually added.
			AKVNextBridgeBigTradeIntoCandidate(c);
			AKVNextBridgeDepthIntoCandidate(c);
			AKOFAttachResearchFields(c);
			akvNextPendingCandidates.Add(c);
			akvNextLastSetupBarByKey[key] = CurrentBar;
			AKVNextWriteResearchRow("CANDIDATE", c, 0, 0, 0);
		}

		/// <summary>
		/// Walks the pending list and updates running excursions in ticks from the current bar's
		/// high and low, starting on the entry bar itself. Because MFE and MAE start at 0 and use
		/// Math.Max, they never go negative.
		/// </summary>
		private void AKVNextUpdatePendingOutcomes()
		{
			for (int i = akvNextPendingCandidates.Count - 1; i >= 0; i--)
			{
				AKVNextCandidate c = akvNextPendingCandidates[i];
				if (c.Finalized) continue;
				double favorable = c.Side > 0 ? (High[0] - c.EntryPrice) : (c.EntryPrice - Low[0]);
				double adverse = c.Side > 0 ? (c.EntryPrice - Low[0]) : (High[0] - c.EntryPrice);
				c.MFE = Math.Max(c.MFE, favorable / TickSize);
				c.MAE = Math.Max(c.MAE, adverse / TickSize);
				// At 30 bars the result is the close-to-entry distance in ticks. A long entered at
				// 100 and closing at 102 with TickSize 0.25 gives r = 8. The candidate is then
				// finalized, and later passes skip it.
				if ((CurrentBar - c.EntryBar) >= 30)
				{
					double r = c.Side > 0 ? (Close[0] - c.EntryPrice) / TickSize : (c.EntryPrice - Close[0]) / TickSize;
					c.Finalized = true;
					AKVNextWriteResearchRow("OUTCOME", c, r, c.MAE, c.MFE);
				}
			}
			// Finalized candidates stay in the list until their age exceeds V410MboN bars.
			// Unfinalized ones are never removed here.
			akvNextPendingCandidates.RemoveAll(x => x.Finalized && (CurrentBar - x.EntryBar) > V410MboN);
		}

		/// <summary>
		/// Appends one CSV row, only when research mode is on and the writer exists. Non-OUTCOME
		/// rows re-run both bridges so late data can fill gaps. OUTCOME rows keep the values
		/// already on the candidate, apart from AKOFAttachResearchFields, which always runs.
		/// Failures are recorded under AKVNEXT_RESEARCH_WRITE.
		/// </summary>
		private void AKVNextWriteResearchRow(string rowType, AKVNextCandidate c, double rTicks, double maeTicks, double mfeTicks)
		{
			try
			{
				if (!EnableResearchMode) return;
				EnsureAKVNextResearchLog();
				if (akvNextWriter == null || c == null) return;
				if (rowType != "OUTCOME")
				{
					AKVNextBridgeBigTradeIntoCandidate(c);
					AKVNextBridgeDepthIntoCandidate(c);
				}
				AKOFAttachResearchFields(c);
				List<string> row = new List<string>();
				row.Add(rowType);
				row.Add(c.CandidateId);
				row.Add(c.EntryTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
				// OutcomeTime is the current bar time for OUTCOME rows and empty for every other
				// row type.
				row.Add(rowType == "OUTCOME" ? Times[0][0].ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : string.Empty);
				row.Add(c.EntryBar.ToString());
				row.Add(CurrentBar.ToString());
				row.Add(c.Setup);
				row.Add(c.Side.ToString());
				row.Add(AKVNextFmt(c.EntryPrice));
				row.Add(AKVNextFmt(c.Score));
				row.Add(c.MG_NearestEdge);
				row.Add(AKVNextFmt(c.MG_NearestDist));
				row.Add(c.MG_MainMagnet);
				row.Add(c.MG_Above);
				row.Add(AKVNextFmt(c.MG_AboveDist));
				row.Add(c.MG_Below);
				row.Add(AKVNextFmt(c.MG_BelowDist));
				row.Add(c.MG_Conflict);
				row.Add(c.AC_State);
				row.Add(c.EVR_Class10);
				row.Add(c.SEQ_Primary);
				row.Add(c.BT_FinalClass);
				row.Add(c.BT_Side.ToString());
				row.Add(AKVNextFmt(c.BT_Volume));
				row.Add(AKVNextFmt(c.BT_Score));
				// The OB_DepthStatus column holds DEPTH_OK or NO_DEPTH, not a boolean.
				row.Add(c.OB_HasDepth ? "DEPTH_OK" : "NO_DEPTH");
				row.Add(AKVNextFmt(c.OB_QueueImbalance));
				row.Add(AKVNextFmt(c.OB_OFI));
				row.Add(AKVNextFmt(c.OB_OFIWindow));
				row.Add(AKVNextFmt(c.OB_WallBidPx));
				row.Add(c.OB_WallBidVol.ToString());
				row.Add(AKVNextFmt(c.OB_WallBidScore));
				row.Add(AKVNextFmt(c.OB_WallAskPx));
				row.Add(c.OB_WallAskVol.ToString());
				row.Add(AKVNextFmt(c.OB_WallAskScore));
				row.Add(AKVNextFmt(c.OB_PullBid));
				row.Add(AKVNextFmt(c.OB_PullAsk));
				row.Add(AKVNextFmt(c.OB_StackBid));
				row.Add(AKVNextFmt(c.OB_StackAsk));
				row.Add(AKVNextFmt(c.OB_ReloadBid));
				row.Add(AKVNextFmt(c.OB_ReloadAsk));
				row.Add(AKVNextFmt(c.OB_SpoofBid));
				row.Add(AKVNextFmt(c.OB_SpoofAsk));
				row.Add(AKVNextFmt(c.FP_HasVol50));
				row.Add(c.FP_Vol50Side.ToString());
				row.Add(AKVNextFmt(c.FP_Vol50Price));
				row.Add(AKVNextFmt(c.FP_Vol50Volume));
				row.Add(AKVNextFmt(c.FP_Vol50Delta));
				row.Add(AKVNextFmt(c.FP_Vol50NearEdge));
				row.Add(AKVNextFmt(c.FP_HasVol100));
				row.Add(AKVNextFmt(c.FP_HasVol200));
				row.Add(AKVNextFmt(c.FP_BarPOCPrice));
				row.Add(AKVNextFmt(c.FP_BarPOCVolume));
				row.Add(c.FP_StackedImbBuy.ToString()); row.Add(c.FP_StackedImbSell.ToString()); row.Add(c.FP_ImbBuyLevels.ToString()); row.Add(c.FP_ImbSellLevels.ToString()); row.Add(c.FP_AbsBuyLevel.ToString()); row.Add(c.FP_AbsSellLevel.ToString()); row.Add(AKVNextFmt(c.FP_AbsPrice)); row.Add(AKVNextFmt(c.FP_AbsVolume)); row.Add(c.ICE_BuyProxy.ToString()); row.Add(c.ICE_SellProxy.ToString());
					row.Add(c.DOM_DepthEvents.ToString()); row.Add(AKVNextFmt(c.DOM_AddedBid)); row.Add(AKVNextFmt(c.DOM_AddedAsk)); row.Add(AKVNextFmt(c.DOM_RemovedBid)); row.Add(AKVNextFmt(c.DOM_RemovedAsk)); row.Add(c.DOM_LiquidityMigration); row.Add(AKVNextFmt(c.DOM_LiquidityMigrationScore)); row.Add(AKVNextFmt(c.DOM_SupportVolume)); row.Add(AKVNextFmt(c.DOM_PressureVolume));
					// The last three columns are the R, MAE and MFE in ticks passed in by the
					// caller. CANDIDATE rows pass zeros.
					row.Add(c.AK_PrimaryFpEvent); row.Add(c.IMB_ZoneSide.ToString()); row.Add(AKVNextFmt(c.IMB_ZonePrice)); row.Add(AKVNextFmt(c.IMB_ZoneStrength)); row.Add(c.ABS_ZoneSide.ToString()); row.Add(AKVNextFmt(c.ABS_ZonePrice)); row.Add(AKVNextFmt(c.ABS_ZoneStrength)); row.Add(AKVNextFmt(c.ICE_ProxyScore)); row.Add(c.DOM_SnapshotAgeBars.ToString()); row.Add(AKVNextFmt(rTicks)); row.Add(AKVNextFmt(maeTicks)); row.Add(AKVNextFmt(mfeTicks));
				// Every field is escaped before joining. The stream is flushed only after OUTCOME
				// rows, so CANDIDATE rows may sit in the buffer until then.
				akvNextWriter.WriteLine(string.Join(",", row.Select(AKVNextCsv).ToArray())); if (rowType=="OUTCOME") akvNextWriter.Flush();
			}
			catch (Exception ex) { V237RecordModuleError("AKVNEXT_RESEARCH_WRITE", ex); }
		}

		/// <summary>
		/// Opens the log once per instance. Later calls return while the writer is set. The file
		/// name uses the instrument's full name, with spaces and slashes turned into underscores,
		/// plus the local start time, so each start writes a new file. The header columns must
		/// match the order of row.Add calls in AKVNextWriteResearchRow.
		/// </summary>
		private void EnsureAKVNextResearchLog()
		{
			if (!EnableResearchMode) return;
			if (akvNextWriter != null) return;
			string folder = Path.Combine(Globals.UserDataDir, "AK_GC_Research");
			if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
			akvNextLogPath = Path.Combine(folder, "AK_GC_VNEXT_FIX7B_COMPACT84_AK_" + Instrument.FullName.Replace(' ', '_').Replace('/', '_') + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv");
		akvNextWriter = new StreamWriter(akvNextLogPath, false);
		akvNextWriter.WriteLine("RowType,CandidateId,EntryTime,OutcomeTime,EntryBar,CurrentBar,Setup,Side,EntryPrice,Score,MG_NearestEdge,MG_NearestDist,MG_MainMagnet,MG_Above,MG_AboveDist,MG_Below,MG_BelowDist,MG_Conflict,AC_State,EVR_Class10,SEQ_Primary,BT_FinalClass,BT_Side,BT_Volume,BT_Score,OB_DepthStatus,OB_QueueImbalance,OB_OFI,OB_OFIWindow,OB_WallBidPx,OB_WallBidVol,OB_WallBidScore,OB_WallAskPx,OB_WallAskVol,OB_WallAskScore,OB_PullBid,OB_PullAsk,OB_StackBid,OB_StackAsk,OB_ReloadBid,OB_ReloadAsk,OB_SpoofBid,OB_SpoofAsk,FP_HasVol50,FP_Vol50Side,FP_Vol50Price,FP_Vol50Volume,FP_Vol50Delta,FP_Vol50NearEdge,FP_HasVol100,FP_HasVol200,FP_BarPOCPrice,FP_BarPOCVolume,FP_StackedImbBuy,FP_StackedImbSell,FP_ImbBuyLevels,FP_ImbSellLevels,FP_AbsBuyLevel,FP_AbsSellLevel,FP_AbsPrice,FP_AbsVolume,ICE_BuyProxy,ICE_SellProxy,DOM_DepthEvents,DOM_AddedBid,DOM_AddedAsk,DOM_RemovedBid,DOM_RemovedAsk,DOM_LiquidityMigration,DOM_LiquidityMigrationScore,DOM_SupportVolume,DOM_PressureVolume,AK_PrimaryFpEvent,IMB_ZoneSide,IMB_ZonePrice,IMB_ZoneStrength,ABS_ZoneSide,ABS_ZonePrice,ABS_ZoneStrength,ICE_ProxyScore,DOM_SnapshotAgeBars,OUT_R30Ticks,OUT_MAE30Ticks,OUT_MFE30Ticks");	}

		/// <summary>
		/// NaN and infinities become "NA". Other values use invariant culture with at most four
		/// decimals and no trailing zeros, so 1.23456 gives "1.2346" and 2.0 gives "2".
		/// </summary>
		private string AKVNextFmt(double value)
		{
			if (double.IsNaN(value) || double.IsInfinity(value)) return "NA";
			return value.ToString("0.####", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Quotes a field when it contains a comma, quote or line break, and doubles inner quotes.
		/// For example, a"b,c becomes "a""b,c". Null becomes an empty field.
		/// </summary>
		private string AKVNextCsv(string value)
		{
			if (value == null) return string.Empty;
			if (value.IndexOf(',') >= 0 || value.IndexOf('"') >= 0 || value.IndexOf('\n') >= 0 || value.IndexOf('\r') >= 0) return "\"" + value.Replace("\"", "\"\"") + "\"";
			return value;
		}

		// v206 passive-book bidirectional DOM reconstruction.
		private void AKV206RebuildDomFromPassiveBooks(string reason)
		{
			// Copies every positive passive bid and ask level into the AK depth books under the
			// depth lock. Existing entries are overwritten, and entries at keys absent from the
			// passive books are left as they are. Errors are printed with the reason and also
			// recorded.
			lock (v355dDepthSync)
			{
				try
				{
					if (TickSize <= 0) return;
					// In realtime the rebuild waits until depth is flagged ready; historical
					// processing proceeds without that flag.
					if (State == State.Realtime && !v355dDepthReady) return;
					if (passiveBidBook != null && passiveBidBook.Count > 0)
					{
						foreach (KeyValuePair<int, PassiveBookLevel> kv in passiveBidBook)
						{
							PassiveBookLevel lvl = kv.Value;
							if (lvl == null || lvl.Volume <= 0) continue;
							// A dictionary key of 0 is treated as unset, so the key is derived
							// from the level's price instead.
							int key = kv.Key != 0 ? kv.Key : PriceToKey(lvl.Price);
							akOfBidDepthBook[key] = Convert.ToInt64(Math.Max(0L, lvl.Volume));
						}
					}
					if (passiveAskBook != null && passiveAskBook.Count > 0)
					{
						foreach (KeyValuePair<int, PassiveBookLevel> kv in passiveAskBook)
						{
							PassiveBookLevel lvl = kv.Value;
							if (lvl == null || lvl.Volume <= 0) continue;
							int key = kv.Key != 0 ? kv.Key : PriceToKey(lvl.Price);
							akOfAskDepthBook[key] = Convert.ToInt64(Math.Max(0L, lvl.Volume));
						}
					}
					// The DOM snapshot is refreshed only when at least one book has entries.
					if ((akOfBidDepthBook.Count > 0 || akOfAskDepthBook.Count > 0)) AKOFRefreshDomSnapshot();
				}
				catch (Exception ex)
				{
					// The print sits in its own try, so a failing print cannot prevent the
					// original error from being recorded.
					try { Print("AK V206 passive DOM bridge error [" + reason + "]: " + ex.Message); } catch (Exception printEx) { V237RecordModuleError("DOM_REBUILD_PASSIVE_PRINT", printEx); }
					V237RecordModuleError("DOM_REBUILD_PASSIVE", ex);
				}
			}
		}

		/// <summary>
		/// Returns 0 as a "no key" result for a null event, a non-positive TickSize, an unusable
		/// reference price or any exception. A positive event price is used directly. Otherwise the
		/// price is inferred from the current bid or ask, or the stored best price, moved outward
		/// by Position ticks. A bid reference of 100.00 at position 3 with TickSize 0.25 gives
		/// 99.25.
		/// </summary>
		private int AKV206DepthKeyFromEvent(MarketDepthEventArgs md)
		{
			try
			{
				if (md == null || TickSize <= 0) return 0;
				if (md.Price > 0)
				{
					return PriceToKey(md.Price);
				}

				double refPrice = md.MarketDataType == MarketDataType.Bid ? GetCurrentBid() : GetCurrentAsk();
				if (refPrice <= 0 || double.IsNaN(refPrice)) refPrice = md.MarketDataType == MarketDataType.Bid ? akvNextBestBidPrice : akvNextBestAskPrice;
				if (refPrice <= 0 || double.IsNaN(refPrice)) return 0;

				// Negative positions are clamped to 0, so the inferred price never moves inside
				// the reference.
				int offset = Math.Max(0, md.Position);
				double inferred = md.MarketDataType == MarketDataType.Bid ? (refPrice - offset * TickSize) : (refPrice + offset * TickSize);
				return PriceToKey(inferred);
			}
			catch { return 0; }
		}
	}
}
