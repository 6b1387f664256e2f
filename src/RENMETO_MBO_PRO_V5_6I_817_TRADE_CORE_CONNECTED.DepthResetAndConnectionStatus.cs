/*
 * Resets and reports depth-derived state and tracks which connection feeds the indicator. On a
 * connection status event, OnConnectionStatusUpdate first runs the external handler. It then
 * resolves a connection name by reflection and, when the name changes, updates the transport key,
 * starting a new run in some states. Finally, under v355dDepthSync, a change in price status
 * resets the native depth state, and the MBO source is told after the lock is released. Other
 * helpers set the shared depth context to neutral values, trim the per-bar quote-impact
 * dictionary, format a depth audit line, apply fixed display settings and draw a licence notice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Puts every depth-derived field of the shared context back to a neutral "no depth" state.
        /// Numbers become zero, side flags become 0, tags become abstain, "DEPTH_NOT_READY" or
        /// "NONE", and the DOM bias becomes "BAL". It takes no lock of its own. A null or empty
        /// reason becomes "DEPTH_NOT_READY" in the three fields that carry the reason.
        /// </summary>
        private void V355DClearUnifiedDepthContextUnsafe(string reason)
        {
            // With no context allocated there is nothing to clear, so the call does nothing.
            if (unifiedContext == null)
                return;

            unifiedContext.BestPassiveBidVolume = 0.0;
            unifiedContext.BestPassiveAskVolume = 0.0;
            unifiedContext.BestPassiveBidPrice = 0.0;
            unifiedContext.BestPassiveAskPrice = 0.0;
            unifiedContext.PassiveImbalance = 0.0;
            unifiedContext.OrderBookSide = 0;
            unifiedContext.OrderBookTag = "DOM_ABSTAIN";

            unifiedContext.V99BidWallPrice = 0.0;
            unifiedContext.V99BidWallVolume = 0.0;
            unifiedContext.V99BidWallAgeSeconds = 0.0;
            unifiedContext.V99BidWallQuality = 0.0;
            unifiedContext.V99AskWallPrice = 0.0;
            unifiedContext.V99AskWallVolume = 0.0;
            unifiedContext.V99AskWallAgeSeconds = 0.0;
            unifiedContext.V99AskWallQuality = 0.0;
            unifiedContext.V99BookImbalance = 0.0;
            unifiedContext.V99StackBid = 0.0;
            unifiedContext.V99StackAsk = 0.0;
            unifiedContext.V99PullBid = 0.0;
            unifiedContext.V99PullAsk = 0.0;
            unifiedContext.V99OrderBookSide = 0;
            unifiedContext.V99OrderBookTag = "DOM_ABSTAIN";
            unifiedContext.V99OrderBookReason = string.IsNullOrEmpty(reason) ? "DEPTH_NOT_READY" : reason;

            unifiedContext.DomBidVolume = 0.0;
            unifiedContext.DomAskVolume = 0.0;
            unifiedContext.DomHistogramImbalance = 0.0;
            unifiedContext.StackingBidVolume = 0.0;
            unifiedContext.StackingAskVolume = 0.0;
            unifiedContext.PullingBidVolume = 0.0;
            unifiedContext.PullingAskVolume = 0.0;
            unifiedContext.PullStackSide = 0;
            unifiedContext.PullStackTag = "DOM_ABSTAIN";
            unifiedContext.LiquidityWallBidPrice = 0.0;
            unifiedContext.LiquidityWallAskPrice = 0.0;
            unifiedContext.LiquidityWallBidVolume = 0.0;
            unifiedContext.LiquidityWallAskVolume = 0.0;
            unifiedContext.DOMBidVol = 0.0;
            unifiedContext.DOMAskVol = 0.0;
            unifiedContext.V97DomQualified = false;
            unifiedContext.V97DomFilterTag = "DEPTH_NOT_READY";
            unifiedContext.V100BookLadderRows = 0;
            unifiedContext.V100BookLadderSummary = "DEPTH_NOT_READY";
            unifiedContext.V101Depth10Rows = 0;
            unifiedContext.V101DepthMode = "DEPTH_NOT_READY";
            unifiedContext.V106BestBidQuality = 0.0;
            unifiedContext.V106BestAskQuality = 0.0;
            unifiedContext.V106BestBidClass = "NONE";
            unifiedContext.V106BestAskClass = "NONE";
            unifiedContext.V106BestBidVolume = 0;
            unifiedContext.V106BestAskVolume = 0;
            unifiedContext.V106BestBidAge = 0.0;
            unifiedContext.V106BestAskAge = 0.0;
            unifiedContext.V106DomBias = "BAL";
            unifiedContext.V106DomBiasScore = 0.0;
            unifiedContext.V106SpoofRiskBid = 0.0;
            unifiedContext.V106SpoofRiskAsk = 0.0;
            unifiedContext.V106ReloadBid = 0.0;
            unifiedContext.V106ReloadAsk = 0.0;
            unifiedContext.V106PullStackBias = 0.0;
            unifiedContext.V106DomSummary = "DEPTH_NOT_READY";
            unifiedContext.V110BestBidWallScore = 0.0;
            unifiedContext.V110BestAskWallScore = 0.0;
            unifiedContext.V110BestBidWallState = "NONE";
            unifiedContext.V110BestAskWallState = "NONE";
            unifiedContext.V110BestBidWallHits = 0;
            unifiedContext.V110BestAskWallHits = 0;
            unifiedContext.V110WallSummary = "DEPTH_NOT_READY";
            unifiedContext.V111BidLevelsTotal = 0;
            unifiedContext.V111AskLevelsTotal = 0;
            unifiedContext.V111BidLevelsNear = 0;
            unifiedContext.V111AskLevelsNear = 0;
            unifiedContext.V111BidWalls = 0;
            unifiedContext.V111AskWalls = 0;
            unifiedContext.V111StickyWalls = 0;
            unifiedContext.V111ReloadWalls = 0;
            unifiedContext.V111SpoofRiskWalls = 0;
            unifiedContext.V111InfraStatus = "DEPTH_NOT_READY";
            unifiedContext.V111InfraWarnings = string.IsNullOrEmpty(reason) ? "DEPTH_NOT_READY" : reason;
            // Event and tape counters are zeroed too, so after a clear the context shows counts
            // only from that point on.
            unifiedContext.V113DepthEventCount = 0L;
            unifiedContext.V113DepthBidEvents = 0L;
            unifiedContext.V113DepthAskEvents = 0L;
            unifiedContext.V113DepthAddEvents = 0L;
            unifiedContext.V113DepthUpdateEvents = 0L;
            unifiedContext.V113DepthRemoveEvents = 0L;
            unifiedContext.V113PastBidDomCount = 0;
            unifiedContext.V113PastAskDomCount = 0;
            unifiedContext.V113BestPastBidQuality = 0.0;
            unifiedContext.V113BestPastAskQuality = 0.0;
            unifiedContext.V113BestPastBidPrice = 0.0;
            unifiedContext.V113BestPastAskPrice = 0.0;
            unifiedContext.V113TapeAtBidCount = 0L;
            unifiedContext.V113TapeAtAskCount = 0L;
            unifiedContext.V113TapeAtBidVolume = 0.0;
            unifiedContext.V113TapeAtAskVolume = 0.0;
            unifiedContext.V113CoreStatus = string.IsNullOrEmpty(reason) ? "DEPTH_NOT_READY" : reason;
            unifiedContext.V237DomBuyPressure250Ms = 0.0;
            unifiedContext.V237DomSellPressure250Ms = 0.0;
            unifiedContext.V237DomBuyPressure1S = 0.0;
            unifiedContext.V237DomSellPressure1S = 0.0;
            unifiedContext.V237DomBuyPressure3S = 0.0;
            unifiedContext.V237DomSellPressure3S = 0.0;
            unifiedContext.V237DomFlowSide = 0;
            unifiedContext.V237DomFlowScore = 0.0;
            unifiedContext.V237DomFlowQuality = "Q0_DEPTH_NOT_READY";
            unifiedContext.V237DomFlowTag = "DOM_FLOW_ABSTAIN";
            unifiedContext.V128DomQuality = 0.0;
            unifiedContext.V132DomStatus = "DEPTH_NOT_READY";
        }

        /// <summary>
        /// Trims akQuoteImpactByBar to a window of recent bars. For example, at bar 5000 with 3000
        /// entries and research mode off, the cutoff is 5000 - 2000 = 3000, so every key below 3000
        /// is removed. At bar 5001 nothing happens, because 5001 % 250 is not 0.
        /// </summary>
        private void V355DPruneQuoteImpactByBarUnsafe(int currentBar)
        {
            // Bounded prune: keep a rolling window of recent bars, not the full chart history.
            // Runs only every 250 bars.
            if (currentBar < 0 || (currentBar % 250) != 0)
                return;
            // Under 2500 entries the dictionary is left as it is, even on a pruning bar.
            if (akQuoteImpactByBar.Count < 2500)
                return;

            // Research mode keeps a wider window, 5000 bars against 2000.
            int keepWindow = EnableResearchMode ? 5000 : 2000;
            int cutoff = currentBar - keepWindow;
            // The keys are copied into a list first, because removing entries from a Dictionary
            // while enumerating its Keys throws.
            List<int> removeKeys = akQuoteImpactByBar.Keys.Where(x => x < cutoff).ToList();
            for (int i = 0; i < removeKeys.Count; i++)
                akQuoteImpactByBar.Remove(removeKeys[i]);
        }

        /// <summary>
        /// Builds a pipe-separated key=value snapshot of the depth reset counters and status.
        /// Reading all fields under v355dDepthSync keeps them consistent with each other against
        /// writers that take the same lock.
        /// </summary>
        private string V355DDepthAuditSummary()
        {
            lock (v355dDepthSync)
            {
                return "epoch=" + v355dDepthEpoch.ToString()
                    + "|ready=" + (v355dDepthReady ? "1" : "0")
                    + "|status=" + v355dDepthIntegrityStatus
                    + "|reason=" + v355dDepthResetReason
                    + "|priceStatus=" + v355dLastPriceStatus.ToString()
                    + "|events=" + v355dDepthEventsSinceReset.ToString()
                    + "|bidEvents=" + v355dDepthBidEventsSinceReset.ToString()
                    + "|askEvents=" + v355dDepthAskEventsSinceReset.ToString()
                    + "|totalResets=" + v355dTotalDepthResetCount.ToString()
                    + "|connectionResets=" + v355dConnectionStatusResetCount.ToString();
            }
        }

        /// <summary>
        /// Turns any text into a key segment. Null or blank text becomes "UNKNOWN". Other text is
        /// trimmed, uppercased with the invariant culture and has "|" replaced by "_", so it cannot
        /// split the pipe-delimited transport key. For example, " abc|def " becomes "ABC_DEF".
        /// </summary>
        private static string V218NormalizeKeyPart(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "UNKNOWN";
            return value.Trim().ToUpperInvariant().Replace("|", "_");
        }

        private string V218ResolveBarsPeriodKey()
        {
            try
            {
                // Uses the primary series' period from BarsPeriods[0], and falls back to
                // BarsPeriod when the array is null, empty or holds null at index 0.
                BarsPeriod bp = BarsPeriods != null && BarsPeriods.Length > 0 && BarsPeriods[0] != null
                    ? BarsPeriods[0]
                    : BarsPeriod;
                if (bp == null)
                    return "UNKNOWN";
                // Gives a type:value pair such as "MINUTE:5". The value is formatted with the
                // invariant culture, so the key does not change with the machine's locale.
                return V218NormalizeKeyPart(bp.BarsPeriodType.ToString()) + ":" + bp.Value.ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                // Any exception while reading the period gives "UNKNOWN" instead of propagating to
                // the caller.
                return "UNKNOWN";
            }
        }

        /// <summary>
        /// Reads a connection's display name by reflection, so any object can be passed in.
        /// Options.Name is tried first, then a Name property on the object itself, and each must be
        /// non-blank to count. Missing properties, null values and exceptions all end in "UNKNOWN".
        /// </summary>
        private static string V218ResolveConnectionName(object connection)
        {
            if (connection == null)
                return "UNKNOWN";

            try
            {
                object opts = connection.GetType().GetProperty("Options") == null
                    ? null
                    : connection.GetType().GetProperty("Options").GetValue(connection, null);
                object optName = opts == null || opts.GetType().GetProperty("Name") == null
                    ? null
                    : opts.GetType().GetProperty("Name").GetValue(opts, null);
                if (optName != null && !string.IsNullOrWhiteSpace(optName.ToString()))
                    return V218NormalizeKeyPart(optName.ToString());

                object directName = connection.GetType().GetProperty("Name") == null
                    ? null
                    : connection.GetType().GetProperty("Name").GetValue(connection, null);
                if (directName != null && !string.IsNullOrWhiteSpace(directName.ToString()))
                    return V218NormalizeKeyPart(directName.ToString());
            }
            catch { }
            return "UNKNOWN";
        }

        /// <summary>
        /// Resolves a connection key from a status event by reflection. It tries the name of the
        /// event's Connection property first, then a ConnectionName property on the event itself.
        /// </summary>
        private static string V218ResolveConnectionKey(object statusEvent)
        {
            if (statusEvent == null)
                return "UNKNOWN";

            try
            {
                object conn = statusEvent.GetType().GetProperty("Connection") == null
                    ? null
                    : statusEvent.GetType().GetProperty("Connection").GetValue(statusEvent, null);
                string key = V218ResolveConnectionName(conn);
                // "UNKNOWN" serves as the "not resolved" sentinel. A connection actually named
                // "unknown" normalizes to the same string and is treated as unresolved.
                if (key != "UNKNOWN")
                    return key;

                object connectionName = statusEvent.GetType().GetProperty("ConnectionName") == null
                    ? null
                    : statusEvent.GetType().GetProperty("ConnectionName").GetValue(statusEvent, null);
                if (connectionName != null && !string.IsNullOrWhiteSpace(connectionName.ToString()))
                    return V218NormalizeKeyPart(connectionName.ToString());
            }
            catch { }
            return "UNKNOWN";
        }

        private static string V218ResolveActiveConnectionKey()
        {
            // Conservative fallback only. It intentionally returns UNKNOWN unless exactly one
            // NT8 connection is currently Connected; this prevents a guessed dual-account ID.
            try
            {
                string bestKey = "UNKNOWN";
                int count = 0;
                // The Connections collection is enumerated while locked on the collection itself.
                lock (Connection.Connections)
                {
                    foreach (Connection c in Connection.Connections)
                    {
                        if (c == null)
                            continue;
                        if (c.PriceStatus != ConnectionStatus.Connected)
                            continue;
                        string key = V218ResolveConnectionName(c);
                        if (key == "UNKNOWN")
                            continue;
                        bestKey = key;
                        // Only connected connections whose name resolves are counted. A connected
                        // connection with no readable name does not count toward the total.
                        count++;
                    }
                }
                // For example, two named connections that are both Connected give a count of 2 and
                // return "UNKNOWN", and so do zero such connections.
                return count == 1 ? bestKey : "UNKNOWN";
            }
            catch
            {
                return "UNKNOWN";
            }
        }

        /// <summary>
        /// Starts a new transport epoch. It creates a fresh run id (32 hex digits with no hyphens,
        /// from the "N" format), recomputes the instrument and period keys, rebuilds the transport
        /// key and restarts both sequence counters at 0. The connection segment is not resolved
        /// here; it uses whatever v218TransportConnectionKey holds, so the caller must set that
        /// first.
        /// </summary>
        private void V218ResetTransportEpoch(string reason)
        {
            lock (v218TransportSync)
            {
                v218TransportRunId = System.Guid.NewGuid().ToString("N");
                v218TransportInstrumentKey = V218NormalizeKeyPart(Instrument == null ? "UNKNOWN" : Instrument.FullName);
                v218TransportBarsPeriodKey = V218ResolveBarsPeriodKey();
                // The key has the form instrument|period|connection, for example
                // "INSTR|MINUTE:5|CONN".
                v218TransportKey = v218TransportInstrumentKey + "|" + v218TransportBarsPeriodKey + "|" + v218TransportConnectionKey;
                v218ContextSequence = 0L;
                v218BookSequence = 0L;
            }
        }

        /// <summary>
        /// The steps run in a fixed order: the external handler, then the connection key update,
        /// then the depth reset on a price-status change, then the MBO notification.
        /// </summary>
        protected override void OnConnectionStatusUpdate(ConnectionStatusEventArgs connectionStatusUpdate)
        {
            if (connectionStatusUpdate == null)
                return;

            // v4.10: external connection-status handling runs before the normal status handling.
            try { V410OnConnectionExt(connectionStatusUpdate); } catch (Exception x) { V410CountError(7, x); }
            string newKey = V218ResolveConnectionKey(connectionStatusUpdate);
            // An event whose connection name cannot be resolved leaves the stored key untouched,
            // so an unreadable event cannot overwrite a known key.
            if (newKey != "UNKNOWN")
            {
                bool transportEpochChange = false;
                lock (v218TransportSync)
                {
                    if (!string.Equals(newKey, v218TransportConnectionKey, StringComparison.Ordinal))
                    {
                        v218TransportConnectionKey = newKey;
                        State state = base.State;
                        // In Realtime a key change always starts a new epoch. In Historical it
                        // starts one unless D61KeepRunIdDuringHistory is set. In any other state
                        // only the stored key changes, with neither a new epoch nor a rekey.
                        transportEpochChange = state == State.Realtime
                            || (state == State.Historical && !D61KeepRunIdDuringHistory);
                        // v1.06P: by default historical connection changes start a new run.
                        // If D61KeepRunIdDuringHistory is enabled, rekey while preserving the run id.
                        if (state == State.Historical && D61KeepRunIdDuringHistory)
                            D61RekeyTransportKeepRunUnsafe();
                    }
                }
                // V218ResetTransportEpoch takes v218TransportSync itself, so it is called after
                // this block has released the lock.
                if (transportEpochChange)
                    V218ResetTransportEpoch("CONNECTION_KEY_CHANGE");
            }

            // v3.55D: price-status changes can invalidate the native passive-depth state,
            // so it is reset whenever the status changes.
            ConnectionStatus status = connectionStatusUpdate.PriceStatus;
            bool statusChanged = false;
            lock (v355dDepthSync)
            {
                // Only a change against the last price status seen triggers a reset, so repeated
                // reports of the same status leave the depth state alone.
                if (status != v355dLastPriceStatus)
                {
                    v355dLastPriceStatus = status;
                    v355dConnectionStatusResetCount++;
                    // The reason is built from the status name. For example, Connected gives
                    // "PRICE_STATUS_CONNECTED".
                    V355DResetNativeDepthStateUnsafe("PRICE_STATUS_" + status.ToString().ToUpperInvariant());
                    // This flag lets the MBO notification run after v355dDepthSync has been
                    // released, not while the lock is held.
                    statusChanged = true;
                }
            }

            // v3.56: notify the MBO source on actual price-status changes.
            if (statusChanged)
                V356MboOnConnectionStatus(status);
        }

        /// <summary>
        /// Runs one cleanup action. Any exception is recorded under the stage name with a
        /// "TERMINATE_" prefix instead of propagating to the caller. A null action is skipped.
        /// </summary>
        private void V53SafeCleanup(string stage, Action action)
        {
            try
            {
                if (action != null)
                    action();
            }
            catch (Exception x)
            {
                V53RecordCallbackError("TERMINATE_" + stage, x);
            }
        }

        /// <summary>
        /// Overwrites these display and behaviour properties with fixed values, whatever was set
        /// before. The clamps here apply to constants, so each gives a fixed number: Math.Max(2,
        /// Math.Min(4, 4)) = 4, the radius is 1, the cell gap is 1 and the cooldown is 6.
        /// </summary>
        private void V54ApplyHiddenCommercialSafetyDefaults()
        {
            V283OrderBookMaxWallLabels = Math.Max(2, Math.Min(4, 4));
            V285RemoteEdgeRadiusTicks = Math.Max(1, Math.Min(40, 1));
            V285ShowOrderFlowChange = true;
            V292RemoteImportantLevelsPerSide = 2;
            V292ShowOrderIdSuffix = false;
            V292ShowRemoteImportantLevels = true;
            V303SuppressClusterStickyBadges = true;
            V304MinimumBookLocationLead = 8.0;
            V306HighlightLargeProminentOrders = true;
            V306ShowProminentBadgeInCompressedView = false;
            V306ShowProminentOrderCountSuffix = false;
            V307AdaptiveBreakdownCellWidth = true;
            V307BreakdownCellGapPixels = Math.Max(0, Math.Min(8, 1));
            V307ShowBreakdownOverflowCount = true;
            V307UseLargeQuantityTextInCells = true;
            V309AWriteHybridManifest = false;
            V313DDisplayDpNearPocOnly = true;
            V313JStwCooldownBars = Math.Max(2, Math.Min(30, 6));
            V313OShowDpOnChart = false;
            V313PDeltaBuyBelowSellAbove = false;
        }

        #region v54 SERIAL
        /// <summary>
        /// Shown as the first setting in the "0. Licence" group of the property grid.
        /// </summary>
        [Display(Name = "Licence key",
                 Description = "Your AK FlowBook serial (AKFB-XXXXX-XXXXX-XXXXX-XXXXX). One serial works on up to 2 computers. Get or manage it at licence-portal.example",
                 GroupName = "0. Licence", Order = 0)]
        public string AkLicenceKey {
            get; set;
        }

        /// <summary>
        /// Draws the licence state as fixed centred text, only on the primary series and only once
        /// a bar exists. If RenmeToLicense reports Ok while akLicOk is still false, it asks for a
        /// chart reload. Otherwise it shows RenmeToLicense.Message, or a fixed expired-or-offline
        /// text when that message is empty.
        /// </summary>
        private void AkLicNotice()
        {
            if (BarsInProgress != 0 || CurrentBar < 0) return;
            string msg;
            if (RenmeToLicense.Ok && !akLicOk) {
                msg = "AK FlowBook: licence active. Reload the chart (F5) to start.";
            } else {
                msg = RenmeToLicense.Message;
            }
            if (string.IsNullOrEmpty(msg))
                msg = "AK FlowBook: your licence has expired, or this computer has been offline for more than 7 days. Connect to the internet or renew at licence-portal.example";
            // akLicShown holds the last text drawn, so repeated calls with the same message skip
            // the draw.
            if (msg == akLicShown) return;
            akLicShown = msg;
            try {
                // The fixed tag "AKFB_LICENCE" makes each new message replace the previous one on
                // the chart. Drawing exceptions are swallowed.
                Draw.TextFixed(this, "AKFB_LICENCE", msg,
                    NinjaTrader.NinjaScript.DrawingTools.TextPosition.Center);
            } catch { }
        }
        #endregion
    }
}
