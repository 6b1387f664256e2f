#region Using declarations
using System;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		// V410 lifecycle markers, V428 diagnostics, feed clock and MBO reconnect, per State and event.
		private void V410OnStateChangeExt()
		{
			V410D22StateCfg();
			if (State == State.DataLoaded)
			{
				V324DataLoaded();
				V356GOpenDeterminismWriter();
				V354ResetForceState(); // full reset, as V355DResetAdaptiveOfiState(true) in the DataLoaded body
			}
			else if (State == State.Historical)
			{
				// The phase only moves forward, so a later phase already set is kept.
				v410LifeT0Ticks = DateTime.UtcNow.Ticks;
				if (v410LifePhase < 1)
					v410LifePhase = 1;
				// After the DataLoaded body has set the OB run id.
				if (V322ObEnableModule && V322ObEnableCsvLog && v322ObLogWriter == null)
					V322ObOpenLog();
			}
			else if (State == State.Realtime)
			{
				// Interlocked writes the 64-bit tick count atomically for readers on other
				// threads.
				Interlocked.Exchange(ref v410RtEntryUtcTicks, DateTime.UtcNow.Ticks);
			}
			else if (State == State.Terminated)
			{
				V410LifeTerminate();
			}

			if (V428ProbeOn)
				V428StateDiag();
		}

		private void V410OnBarUpdateExt()
		{
			V410LifeOnBar();
			if (V428ProbeOn)
				V428BarDiag();
			// The pump and the trim run only in realtime. Historical bars stop after the lifecycle
			// and diagnostic hooks.
			if (State != State.Realtime)
				return;
			// The MBO drain (run by V53OnBarUpdateCore) applies a connection reset; restart once it is applied.
			V356TryRestartMboAfterConnectionReset();
			try
			{
				long now = DateTime.UtcNow.Ticks;
				V412H2Pump(now, null);
				if (v412H2CapOn)
					V412H2TrimMap(null, now);
			}
			catch (Exception ex) { V412H2Error(ex); }
		}

		private void V410OnMarketDataExt(MarketDataEventArgs e)
		{
			// Only primary-series data in realtime feeds the clock and pacing.
			if (e == null || BarsInProgress != 0 || State != State.Realtime)
				return;
			DateTime utc = V410Utc(e.Time);
			V410D22MdClock(e, utc, V410CloseMinute(utc));
			if (e.MarketDataType == MarketDataType.Last && e.Volume > 0)
				V410PaceLiveOnPrint(DateTime.UtcNow.Ticks, e.Volume);
		}

		private void V410OnConnectionExt(ConnectionStatusEventArgs e)
		{
			// Counts connection changes seen during history. The increment is atomic, so
			// concurrent counts are not lost.
			if (State == State.Historical)
				Interlocked.Increment(ref v410LifeConnHist);
		}
	}
}
