/*
 * Computes average true range per bar as a running mean of true range. Its window grows from one
 * bar up to Period. A generated factory reuses a cached instance when both the period and the
 * input match.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public class ATR : Indicator
	{
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description									= NinjaTrader.Custom.Resource.NinjaScriptIndicatorDescriptionATR;
				Name										= NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameATR;
				IsSuspendedWhileInactive					= true;
				Period										= 14;

				AddPlot(Brushes.DarkCyan, NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameATR);
			}
		}

		protected override void OnBarUpdate()
		{
			double currentHigh	= High[0];
			double currentLow	= Low[0];

			if (CurrentBar == 0)
			{ 
				// The first bar has no prior close, so its true range is just high minus low.
				Value[0] = currentHigh - currentLow;
				return;
			}

			double previousClose = Close[1];
			double trueRange	= Math.Max(Math.Abs(currentLow - previousClose), Math.Max(currentHigh - currentLow, Math.Abs(currentHigh - previousClose)));
			// The divisor is min(CurrentBar + 1, Period). With Period 14, bar 2 gives (2 x prev +
			// TR) / 3, the plain mean of the first three ranges; from bar 13 on it is (13 x prev +
			// TR) / 14.
			Value[0] = ((Math.Min(CurrentBar  + 1, Period) - 1) * Value[1] + trueRange) / Math.Min(CurrentBar  + 1, Period);
		}

		#region Properties
		[Range(1, int.MaxValue), NinjaScriptProperty]
		[Display(ResourceType = typeof(NinjaTrader.Custom.Resource), Name = "Period", GroupName = "NinjaScriptParameters", Order = 0)]
		public int Period
		{ get; set; }
		#endregion
	}
}

#region NinjaScript generated code. Neither change nor remove.

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class Indicator : NinjaTrader.Gui.NinjaScript.IndicatorRenderBase
	{
		private ATR[] cacheATR;
		public ATR ATR(int period)
		{
			return ATR(Input, period);
		}

		public ATR ATR(ISeries<double> input, int period)
		{
			// Linear scan of earlier instances; a match on both period and input is returned
			// instead of creating another.
			if (cacheATR != null)
				for (int idx = 0; idx < cacheATR.Length; idx++)
					if (cacheATR[idx] != null && cacheATR[idx].Period == period && cacheATR[idx].EqualsInput(input))
						return cacheATR[idx];
			return CacheIndicator<ATR>(new ATR(){ Period = period }, input, ref cacheATR);
		}
	}
}

#endregion
