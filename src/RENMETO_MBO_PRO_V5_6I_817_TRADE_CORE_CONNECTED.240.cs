#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using NinjaTrader.Gui.Chart;
using SharpDX;
using SharpDX.Direct2D1;
using DxBrush = SharpDX.Direct2D1.Brush;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		#region V400 chart overlay render blocks (V400RenderBlocks; the health row is V400RenderHealthRow)
		// frame: the overlay's per-frame setup. The text formats are made in OnRenderTargetChanged; without a render
		// target, panel, bars or formats this frame draws no overlay block.
		private bool V400RenderFrame(ChartControl cc, ChartScale cs)
		{
			return RenderTarget != null && cc != null && cs != null && ChartPanel != null && ChartBars != null && ChartBars.Bars != null
				&& v400TfInfo != null && v400TfLabel != null && v400TfSmall != null && v400TfLive != null;
		}
		#endregion
	}
}
