/*
 * Drives the chart view through the indicator's lifecycle and the live data stream.
 * V400OnStateChange configures, loads settings, binds the pace source, starts the timer and adds
 * the toolbar in state order, then tears all of it down on Terminated. V400OnBarUpdate and
 * V400OnMarketData act only on the primary series in realtime. They feed trades to the pace and
 * info code and run per-bar upkeep when a new live bar appears. The toolbar is built on the
 * chart's dispatcher, and v400Terminated stops a late queued build from running after teardown.
 */
#region Using declarations
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
	{
		// V400 chart view: settings, toolbar, drain timer and live pace, per State.
		private void V400OnStateChange()
		{
			if (State == State.Configure)
			{
				V400D40Configure();
			}
			else if (State == State.DataLoaded)
			{
				// The timer is started last, after every load and the pace binding.
				V400LoadSettings();
				V400D40LoadOwnSettings();
				V41LoadSettingsOnce();
				V6IMapD42Load();
				V400D40BindPace();
				V400D40StartTimer();
			}
			else if (State == State.Historical)
			{
				// Display filters are applied on entering Historical, so the FlowBook thresholds
				// they capture are the values resolved in DataLoaded.
				V400ApplyDisplayFilters();
				V400AddToolbar();
			}
			else if (State == State.Realtime)
			{
				// The Interlocked write keeps the 64-bit tick value whole for threads that read it
				// concurrently.
				Interlocked.Exchange(ref v400RtEntryUtcTicks, DateTime.UtcNow.Ticks);
				// Index of the first realtime bar of the primary series.
				v400FirstRtBar = CurrentBars[0];
				V400ApplyDrawVisibility();
			}
			else if (State == State.Terminated)
			{
				// Set before anything is torn down. A toolbar build still queued on the dispatcher
				// checks this flag and returns.
				v400Terminated = true;
				V400D40StopTimer();
				ChartControl cc = ChartControl;
				// WPF elements belong to the chart's UI thread, so the layers and the toolbar are
				// removed there. Without a chart control, only the toolbar removal runs, on the
				// current thread.
				if (cc != null)
					cc.Dispatcher.InvokeAsync(() => { V41CloseLayers(); V400RemoveToolbar(); });
				else
					V400RemoveToolbar();
				// Each disposable is nulled after Dispose, so a repeated Terminated pass skips it.
				if (v400TfInfo != null) { v400TfInfo.Dispose(); v400TfInfo = null; }
				if (v400TfLabel != null) { v400TfLabel.Dispose(); v400TfLabel = null; }
				if (v400TfSmall != null) { v400TfSmall.Dispose(); v400TfSmall = null; }
				if (v400TfLive != null) { v400TfLive.Dispose(); v400TfLive = null; }
				if (v41Tf != null) { v41Tf.Dispose(); v41Tf = null; }
				if (v41TfBanner != null) { v41TfBanner.Dispose(); v41TfBanner = null; }
				S20DisposeFormats();
			}
		}

		private void V400OnBarUpdate()
		{
			// Historical bars and secondary series are ignored here.
			if (BarsInProgress != 0 || State != State.Realtime)
				return;
			// A new live bar shows up as V400D40RealtimeBar moving v400D40LastBar. While it stays
			// the same, none of the upkeep below runs.
			int lastBar = v400D40LastBar;
			V400D40RealtimeBar();
			if (v400D40LastBar == lastBar)
				return;
			// New live primary bar: visibility of the new objects, pending completed-flow renders, live memory bounds.
			V400ApplyDrawVisibility();
			V400Vol5Step();
			V216QFlushPendingCompletedFlowSnapshots();
			D32TrimCompletedFlowRenderedBars(CurrentBar);
			D32PruneResearchMapsLive(CurrentBar);
		}

		private void V400OnMarketData(MarketDataEventArgs e)
		{
			if (e == null || BarsInProgress != 0 || State != State.Realtime)
				return;
			// Bid and ask are cached from every quote. Only Last prints reach the pace and info
			// code.
			if (e.MarketDataType == MarketDataType.Bid) v400Bid = e.Price;
			else if (e.MarketDataType == MarketDataType.Ask) v400Ask = e.Price;
			if (e.MarketDataType != MarketDataType.Last)
				return;
			V400D40OnTrade(e.Volume);
			V400InfoOnTrade(e.Price, e.Time);
		}

		// Toolbar on the chart window's main menu, built on the chart's dispatcher.
		private void V400AddToolbar()
		{
			ChartControl cc = ChartControl;
			// v400Toolbar is checked again inside the queued action, because two calls can both
			// pass this check before either build runs.
			if (cc == null || v400Toolbar != null)
				return;
			cc.Dispatcher.InvokeAsync(() =>
			{
				// Exceptions are logged under "toolbar" rather than escaping into the dispatcher.
				try
				{
					if (v400Toolbar != null || v400Terminated)
						return;
					// Only a window that is a Chart gets a toolbar. Otherwise nothing is added and
					// v400Toolbar stays null, so a later call can try again.
					Chart win = Window.GetWindow(cc.Parent) as Chart;
					if (win == null)
						return;
					v400ChartWindow = win;
					v400Toolbar = new StackPanel { Orientation = Orientation.Horizontal };
					win.MainMenu.Add(v400Toolbar);

					// Each toggle is bound to one switch through a getter and a setter lambda. The
					// fifth argument is a tooltip or null.
					V41AddToggle("LEVELS", "LEVELS", () => V400ShowLevels, v => V400ShowLevels = v, null);
					V41AddToggle("SESS", "SESS", () => V400ShowSessions, v => V400ShowSessions = v, null);
					V41AddToggle("ICE", "ICE", () => V400ShowIce, v => V400ShowIce = v, null);
					V41AddToggle("BIG", "BIG", () => V400ShowBig, v => V400ShowBig = v, null);
					V41AddToggle("DELTA", "DELTA", () => V400ShowDelta, v => V400ShowDelta = v, null);
					V41AddToggle("SETUP", "SETUP", () => V400ShowSetups, v => V400ShowSetups = v, null);
					V41AddToggle("EVT", "EVT", () => V400ShowEvents, v => V400ShowEvents = v, null);
					V41AddToggle("VOL", "VOL", () => V400ShowVolFilter, v => V400ShowVolFilter = v, null);
					V41AddToggle("PROFILE", "PROFILE", () => V400ShowProfile, v => V400ShowProfile = v, null);
					V41AddToggle("DOM", "DOM", () => V400ShowDom, v => V400ShowDom = v, null);
					V41AddToggle("PANELS", "PANELS", () => V400ShowOldPanels, v => V400ShowOldPanels = v, null);
					V41AddToggle("INFO", "INFO", () => V400ShowInfoLine, v => V400ShowInfoLine = v, null);
					V41AddToggle("LIVE", "LIVE", () => V400LiveOnlyLabels, v => V400LiveOnlyLabels = v, "order-flow labels of the live session only");
					V41AddToggle("@C", "@C", () => V400ShowConfirmMarks, v => V400ShowConfirmMarks = v, null);
					V41AddToggle("BT2", "BT2", () => v41ShowBt2, v => v41ShowBt2 = v, null);
					V41AddToggle("SWP2", "SWP2", () => v41ShowSwp2, v => v41ShowSwp2 = v, null);
					V41AddToggle("VALID", "VALID", () => v41ShowValid, v => v41ShowValid = v, null);
					V41AddToggle("ROLL", "ROLL", () => v41ShowRoll, v => v41ShowRoll = v, null);

					Button filters = new Button { Content = "FILTERS", Margin = new Thickness(3, 0, 1, 0), Padding = new Thickness(4, 0, 4, 0), FontSize = 10, ToolTip = "display thresholds: delta, big trade, volume tiers" };
					filters.Click += delegate { V400OpenFilters(); };
					v400Toolbar.Children.Add(filters);
					V41AddLayersButton();
					V400D40AddButtons();
				}
				catch (Exception ex) { V400Log("toolbar", ex); }
			});
		}
	}
}
