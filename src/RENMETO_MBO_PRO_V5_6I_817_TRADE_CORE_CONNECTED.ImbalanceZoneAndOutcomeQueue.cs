/*
 * Draws a small imbalance-zone marker on chart bars and queues bar snapshots so their research log
 * entries are written only once 30 later bars exist. Snapshots are held in a sorted map keyed by
 * bar index. In research mode, a copy of the shared market context is kept for each bar and
 * swapped in while that bar's log entry is written.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.Indicators
{
public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
{
	private void DrawV166ImbalanceZoneLine(int barIndex, int barsAgo, BarOfSnapshot snap)
	{
		if(V227HeadlessHistoricalResearch()) return;
		if(unifiedContext == null || snap == null) return;
		int side = 0;
		double score = 0;
		// A stacked imbalance of 3 or more levels takes precedence, and the cluster path is then
		// skipped; for example, 4 levels times 10 lots gives 40, which is below 55, so nothing is
		// drawn.
		if(unifiedContext.V79StackedImbalanceSide != 0 && unifiedContext.V79StackedImbalanceLevels >= 3)
		{ side = unifiedContext.V79StackedImbalanceSide; score = unifiedContext.V79StackedImbalanceLevels * V410BtMinLots; }
		else if(unifiedContext.V114ImbalanceClusterSide == "BUY" || unifiedContext.V114ImbalanceClusterSide == "SELL")
		{ if(unifiedContext.V114ImbalanceClusterScore >= 55) { side = unifiedContext.V114ImbalanceClusterSide == "BUY" ? 1 : -1; score = unifiedContext.V114ImbalanceClusterScore; } }
		if(side == 0 || score < 55) return;
		// The marker sits one tick inside the bar, above the low for buying and below the high for
		// selling.
		double price = side > 0 ? snap.Low + 1 * TickSize : snap.High - 1 * TickSize;
		Brush col = side > 0 ? Brushes.MediumSpringGreen : Brushes.IndianRed;
		// Tagging by bar index means redrawing the same bar replaces its rectangle instead of
		// adding another.
		Draw.Rectangle(this, "AK_V168_IMBZ_" + barIndex.ToString(), false, barsAgo + 3, price + 0.5 * TickSize, barsAgo, price - 0.5 * TickSize, col, col, 16);
	}
	private void V135QueueOutcomeLog(BarOfSnapshot snap)
	{
		if(snap == null) return;
		if(v135PendingOutcomeLogs == null) v135PendingOutcomeLogs = new SortedDictionary<int, BarOfSnapshot>();
		// A second snapshot for the same bar overwrites the first.
		if(!v135PendingOutcomeLogs.ContainsKey(snap.BarIndex)) v135PendingOutcomeLogs.Add(snap.BarIndex, snap);
		else v135PendingOutcomeLogs[snap.BarIndex] = snap;
		if(EnableResearchMode && unifiedContext != null)
			v221FrozenContextByBar[snap.BarIndex] = unifiedContext.CloneForResearch();
	}
	private void V135FlushOutcomeLogs(bool forceFlush)
	{
		if(v135PendingOutcomeLogs == null || v135PendingOutcomeLogs.Count == 0) return;
		// Keys are gathered first because removing entries while enumerating the dictionary would
		// throw.
		List<int> ready = new List<int>();
		foreach(KeyValuePair<int, BarOfSnapshot> kv in v135PendingOutcomeLogs)
		{
			int b = kv.Key;
			bool hasFuture30 = snapshots != null && snapshots.ContainsKey(b + 30);
			bool barClosedEnough = CurrentBar >= b + 30;
			// For example, bar 100 becomes ready once bar 130 has a snapshot or CurrentBar reaches
			// 130.
			if(forceFlush || hasFuture30 || barClosedEnough) ready.Add(b);
		}
		foreach(int b in ready)
		{
			BarOfSnapshot s;
			if(v135PendingOutcomeLogs.TryGetValue(b, out s) && s != null)
			{
				UnifiedMarketContext currentCtx = this.unifiedContext;
				UnifiedMarketContext frozenCtx;
				if(v221FrozenContextByBar.TryGetValue(b, out frozenCtx) && frozenCtx != null)
					this.unifiedContext = frozenCtx;
				// The finally block restores the live context even if writing throws; the entry
				// then stays queued.
				try { WriteV75ResearchLog(s); }
				finally { this.unifiedContext = currentCtx; }
				v135PendingOutcomeLogs.Remove(b);
				v221FrozenContextByBar.Remove(b);
			}
		}
	}
}
}
