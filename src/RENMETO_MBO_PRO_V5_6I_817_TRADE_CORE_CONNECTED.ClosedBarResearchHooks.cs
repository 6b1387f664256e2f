#region Using declarations
using System;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		// Closed primary bar, after the V238 features of the bar and its point-in-time context, before the research rows:
		// order-flow sides of the V259 auction context (its auction-context columns), V355D adaptive OFI state
		// (reset at Transition/DataLoaded) and the V357B discovery engine (own gates and files).
		private void V228OnPrimaryBarClosed(BarOfSnapshot snap)
		{
			// Not wrapped in a guard: an exception here escapes and skips both modules below for
			// this bar.
			V259EnrichAuctionContextWithOrderFlow(snap, V353FeatureAtBar(snap.BarIndex));
			// Each module has its own guard, so a V355D failure is recorded under its name and
			// V357B still runs.
			try { V355DUpdateAdaptiveOfiMarketPolicy(snap); }
			catch (Exception ex) { V237RecordModuleError("V355D_ADAPTIVE_OFI", ex); }
			try { V357BProcessCompletedBar(snap); }
			catch (Exception ex) { V237RecordModuleError("V357B_DISCOVERY", ex); }
		}

		// End of the research run, before the writers close: the causal all-bar shadow pass (v301CausalShadowFinalized)
		// and the summaries whose files the research start opens (V311 causal shadow / filter impact / entry gap / parity).
		private void V228FinalizeCausalShadowResearch()
		{
			V301RunCausalEntryModelShadows();
			V301WriteCausalShadowSummary();
			V304WriteCausalFilterImpactSummary();
			V301WriteEntryGapSummary();
			V301WriteEntryGapToCausalParity();
		}
	}
}
