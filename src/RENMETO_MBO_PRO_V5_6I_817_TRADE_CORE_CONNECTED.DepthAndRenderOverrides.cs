/*
 * Implements the NinjaTrader callbacks for market depth, chart rendering and render-target
 * changes. Once the license checks pass, each depth event goes to a probe. Only on the primary
 * series does it then update the last-depth time and, unless that module is disabled, feed the
 * book module and snapshot pump. Rendering draws each layer in its own try block, so a failing
 * layer is counted and the rest still draw; the V400 blocks after the frame run only if the frame
 * returned true, and each render's duration is recorded when performance health is on. A
 * render-target change disposes the DirectX text and stroke objects and rebuilds them for the new
 * target.
 */
#region Using declarations
using System;
using System.Diagnostics;
using System.Threading;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		protected override void OnMarketDepth(MarketDepthEventArgs e)
		{
			if (!akLicOk || !RenmeToLicense.Ok)
				return;

			try
			{
				// Paired with V410XExitSafe(2) in the finally block, which runs even on the early
				// return below or an exception.
				V410XEnterSafe(2);
				// The probe sees every fan-out copy (one per added series); the book is fed once.
				V428DepthProbe(e);
				// Series other than the primary return here, so the book is fed once per depth
				// change.
				if (BarsInProgress != 0)
					return;

				// An atomic store, since another thread may read this 64-bit value; it comes
				// before the disable check, so the time still moves while the module is off.
				Interlocked.Exchange(ref v214LastDepthUtcTicks, DateTime.UtcNow.Ticks);
				if (Volatile.Read(ref v53DepthModuleDisabled) == 0)
				{
					V53OnMarketDepthCore(e);
					V214ScheduleDepthSnapshotPump();
				}
			}
			catch (Exception ex)
			{
				// Exceptions do not leave the callback; they are counted and recorded under
				// category 9.
				Interlocked.Increment(ref v53OnDepthErrors);
				V53RecordCallbackError("ON_MARKET_DEPTH", ex);
				V410CountError(9, ex);
			}
			finally
			{
				V410XExitSafe(2);
			}
		}

		protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
			if (!akLicOk || !RenmeToLicense.Ok)
				return;

			// Taken before the try so the finally block times the whole render, failed layers
			// included.
			long start = Stopwatch.GetTimestamp();
			try
			{
				// Drawn first, so the custom layers paint over the base output.
				base.OnRender(chartControl, chartScale);

				try { V41RenderLayers(chartControl, chartScale); }
				catch (Exception exLayers) { V410CountError(10, exLayers); }
				try { V370RenderVolumeFilters(chartControl, chartScale); }
				catch (Exception exVolFilters) { V410CountError(10, exVolFilters); }
				try { S20Render(chartControl, chartScale); }
				catch (Exception exS20) { V410CountError(10, exS20); }
				try { V6IMapD42NoteMarks(); if (V400ShowDom) V53RenderFlowBook(chartScale); }
				catch (Exception exBook) { V410CountError(10, exBook); }
				try { V56HRenderMarketContextPanel(); }
				catch (Exception exContextPanel) { V410CountError(10, exContextPanel); }

				bool v400Frame = false; // V400RenderBlocks, one v400RenderErr slot each: frame 0, sessions 1, separator 2, confirm 3, live_delta 4, info 5 (under the health row 6)
				// If the frame throws, v400Frame stays false and every later V400 block that
				// checks it is skipped.
				try { v400Frame = V400RenderFrame(chartControl, chartScale); } catch (Exception exFrame) { Interlocked.Increment(ref v400RenderErr[0]); V410CountError(12, exFrame); }
				if (v400Frame) try { V400RenderSessions(chartControl, chartScale); } catch (Exception exSess) { Interlocked.Increment(ref v400RenderErr[1]); V410CountError(12, exSess); }
				if (v400Frame) try { V400RenderSeparator(chartControl); } catch (Exception exSep) { Interlocked.Increment(ref v400RenderErr[2]); V410CountError(12, exSep); }
				if (v400Frame) try { V400RenderConfirm(chartControl, chartScale); } catch (Exception exConf) { Interlocked.Increment(ref v400RenderErr[3]); V410CountError(12, exConf); }
				if (v400Frame) try { V400RenderLiveDelta(chartControl, chartScale); } catch (Exception exLive) { Interlocked.Increment(ref v400RenderErr[4]); V410CountError(12, exLive); }
				// The health row does not depend on the frame result, only on health or pace being
				// shown and on a panel and render target existing.
				if ((v400ShowHealth || v400ShowPace) && ChartPanel != null && RenderTarget != null)
				{
					try
					{
						// With no chart bars the count passed is 0.
						int cnt = ChartBars != null && ChartBars.Bars != null ? ChartBars.Bars.Count : 0;
						V400RenderHealthRow(cnt, ChartPanel.X, ChartPanel.X + ChartPanel.W, ChartPanel.Y + 2f);
					}
					catch (Exception exHealth)
					{
						Interlocked.Increment(ref v400RenderErr[6]); // V400RenderBlocks[6] = "health"
						V410CountError(12, exHealth);
					}
				}
				if (v400Frame) try { V400RenderInfo(); } catch (Exception exInfo) { Interlocked.Increment(ref v400RenderErr[5]); V410CountError(12, exInfo); }
			}
			finally
			{
				if (CustomerShowPerformanceHealth)
				{
					long dt = Stopwatch.GetTimestamp() - start;
					// Converts Stopwatch ticks to milliseconds: at a frequency of 10,000,000 per
					// second, 25,000 ticks give 2.5 ms.
					double ms = dt * 1000.0 / Stopwatch.Frequency;
					Interlocked.Increment(ref v362RenderCountTotal);
					Interlocked.Exchange(ref v362LastRenderStopwatchTicks, dt);
					V428Max(ref v362MaxRenderStopwatchTicks, dt);
					v362LastRenderMilliseconds = ms;
					if (ms > v362PeakRenderMilliseconds)
						v362PeakRenderMilliseconds = ms;
				}
			}
		}

		public override void OnRenderTargetChanged()
		{
			v223RenderTargetChanges++;
			// Each cached resource is disposed and set to null first, so nothing from the old
			// target survives even when no new target exists.
			if (dashStroke != null)
			{
				dashStroke.Dispose();
				dashStroke = null;
			}
			if (v400TfInfo != null)
			{
				v400TfInfo.Dispose();
				v400TfInfo = null;
			}
			if (v400TfLabel != null) { v400TfLabel.Dispose(); v400TfLabel = null; }
			if (v400TfSmall != null) { v400TfSmall.Dispose(); v400TfSmall = null; }
			if (v400TfLive != null) { v400TfLive.Dispose(); v400TfLive = null; }
			v400D40CharW = 0f;
			V53DisposeDxCaches();
			// With no render target the objects stay null, so drawing code must allow for null
			// until the next change.
			if (RenderTarget == null)
				return;

			dashStroke = new StrokeStyle(RenderTarget.Factory, new StrokeStyleProperties { DashStyle = SharpDX.Direct2D1.DashStyle.Dash });
			v400TfInfo = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", 11f);
			// The label size is clamped to 8–24 points: a setting of 30 gives 24 and 5 gives 8.
			v400TfLabelSize = Math.Max(8f, Math.Min(24f, (float)CustomerLevelLabelFontSize));
			v400TfLabel = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", v400TfLabelSize) { WordWrapping = WordWrapping.NoWrap };
			v400TfSmall = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", 9f) { WordWrapping = WordWrapping.NoWrap };
			v400TfLive = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", FontWeight.Bold, FontStyle.Normal, 12f) { WordWrapping = WordWrapping.NoWrap };
			// textFormat is built only when null and is not disposed above, so it keeps the font
			// size in force when it was first created.
			if (textFormat == null)
				textFormat = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Arial", Math.Max(8f, Math.Min(24f, (float)CustomerLevelLabelFontSize)));
		}
	}
}
