/*
 * Builds one snapshot of context from a closed bar and hands it to AKTradeCoreSharedBus. Transport
 * identity and a new sequence number are read together under v218TransportSync. The edge fields
 * come from the unified market context, taken under v355dDepthSync, and the event settings and
 * feature-snapshot fields are copied next. A trading day and a JSON payload are attached last.
 * Only after the publish call does the method record the bar in v2957LastPublishedContextBar and
 * count historical publishes.
 */
#region Using declarations
using System;
using System.Threading;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		// Closed-bar context for other scripts (AKTradeCoreSharedBus), once per evaluated bar, synchronously:
		// the callers check v2957LastPublishedContextBar right after V301ProcessReadySnapshot returns.
		private void V56HPublishTradeCoreContext(BarOfSnapshot snap)
		{
			AKTradeCoreContextSnapshot x = new AKTradeCoreContextSnapshot();
			// The run id, keys and incremented sequence are read in one lock, so a snapshot never
			// pairs the identity of one transport state with a sequence number taken under
			// another.
			lock (v218TransportSync)
			{
				x.ProducerRunId = v218TransportRunId;
				x.ProducerSequence = ++v218ContextSequence;
				x.TransportKey = v218TransportKey;
				x.InstrumentKey = v218TransportInstrumentKey;
				x.BarsPeriodKey = v218TransportBarsPeriodKey;
				x.ConnectionKey = v218TransportConnectionKey;
				x.TransportContractVersion = "TRANSPORT_EPOCH_V1";
			}
			x.IsHistorical = State != State.Realtime;
			x.BarIndex = snap.BarIndex;
			// DateTime ticks are 100 ns units, so the tick difference from V412H2UnixEpochTicks
			// times 100 gives nanoseconds. For example, a difference of 10,000,000 ticks (one
			// second) becomes 1,000,000,000 ns.
			x.SourceUtcNs = (V356GCanonicalUtc(snap.Time).Ticks - V412H2UnixEpochTicks) * 100L;   // bar close
			x.PublishUtcNs = (DateTime.UtcNow.Ticks - V412H2UnixEpochTicks) * 100L;
			x.Open = snap.Open;
			x.High = snap.High;
			x.Low = snap.Low;
			x.Close = snap.Close;
			x.TickSizeValue = TickSize;

			UnifiedMarketContext c;
			// Only the reference is taken under the depth lock. The fields are read afterwards,
			// and a null context leaves the four edge fields at their defaults.
			lock (v355dDepthSync) { c = unifiedContext; }
			if (c != null)
			{
				x.EdgeTag = c.EdgeTag;
				x.EdgePrice = c.EdgePrice;
				x.EdgeDistanceTicks = c.EdgeDistanceTicks;
				x.EdgeScore = c.EdgeScore;
			}
			x.EventNearEdgeTicks = CustomerEventNearEdgeTicks;
			x.EventSensitivity = CustomerSignalSensitivity;
			x.EventValidationMode = CustomerEventValidationMode;
			x.EventsNearImportantLevelsOnly = CustomerEventsNearImportantLevelsOnly;

			V238ResearchFeatureSnapshot f = V238GetOrCaptureFeatureSnapshot(snap.BarIndex, 0);
			if (f != null)
			{
				x.BigTradeSide = f.BigTradeSide;
				x.BigTradeVolume = f.BigTradeVolume;
				x.BigTradeQuality = f.BigTradeQuality;
				x.BigTradeIsProxy = f.BigTradeIsProxy;
				x.IcebergSide = f.IcebergSide;
				x.IcebergQuality = f.IcebergQuality;
			}
			x.TradingDay = V410D21TradingDayOfBar(snap.BarIndex);

			// If building the JSON throws, the error is counted and the snapshot is still
			// published, with Ak410Json left unset.
			try { x.Ak410Json = V410BuildContextJson(x, snap, c, f); }
			catch (Exception ex) { V410CountError(2, ex); }

			AKTradeCoreSharedBus.PublishContext(x);
			// The bar index is written after PublishContext returns, so a caller that reads this
			// bar back knows the publish call has finished.
			Volatile.Write(ref v2957LastPublishedContextBar, snap.BarIndex);
			if (x.IsHistorical) Interlocked.Increment(ref v384HistoricalPublishedContextCount);
		}
	}
}
