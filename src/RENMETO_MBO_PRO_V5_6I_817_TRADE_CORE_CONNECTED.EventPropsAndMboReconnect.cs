/*
 * Holds the indicator's hidden and visible settings and the MBO connection-reset path. A
 * connection status change bumps a shared connection epoch, clears subscriptions, queues a
 * CONNECTION_RESET raw event, drops adapter and engine references, enters degraded mode and
 * publishes an unavailable snapshot. On Connected it also arms a pending restart for that epoch.
 * V356ApplyMboConnectionResetOnOwnerThread wipes book, flow and marker state and records the epoch
 * as applied. V356TryRestartMboAfterConnectionReset restarts only once the applied epoch has
 * caught up with the pending one, so the restart waits for that wipe. V356MboAuditSummary formats
 * the snapshot and epoch counters into one line.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Threading;
using System.Linq;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Core;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using SharpDX;
using SharpDX.Direct2D1;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// The HAF and STW settings are NinjaScriptProperty values hidden from the property grid by
        /// Browsable(false). Their Range attributes bound accepted values; for example, prior push
        /// bars must fall between 2 and 12.
        /// </summary>
        [NinjaScriptProperty, Display(Name = "HAF Prior Push Bars", GroupName = "13.5 V313J HAF STW", Order = 7), Range(2, 12), Browsable(false)] public int V313JHafPriorPushBars {get;set;}
        [NinjaScriptProperty, Display(Name = "HAF Require Edge Or MBO Or Event", GroupName = "13.5 V313J HAF STW", Order = 12, Description = "Prevents HAF from printing on random mid-air micro turns."), Browsable(false)] public bool V313JHafRequireEdgeOrMboOrEvent {get;set;}
        [NinjaScriptProperty, Display(Name = "Show HAF On Chart", GroupName = "13.5 V313J HAF STW", Order = 1, Description = "Show confirmed Hidden Absorption Failure markers. Chart-display only."), Browsable(false)] public bool V313JShowHafOnChart {get;set;}
        [NinjaScriptProperty, Display(Name = "Show STW On Chart", GroupName = "13.5 V313J HAF STW", Order = 2, Description = "Show Silent Turn Watch markers. Off by default to avoid noise."), Browsable(false)] public bool V313JShowStwOnChart {get;set;}
        [NinjaScriptProperty, Display(Name = "STW Cooldown Bars", GroupName = "13.5 V313J HAF STW", Order = 6), Range(0, 30), Browsable(false)] public int V313JStwCooldownBars {get;set;}
        [NinjaScriptProperty, Display(Name = "STW Watch Score", GroupName = "13.5 V313J HAF STW", Order = 4), Range(50, 100.0), Browsable(false)] public double V313JStwWatchScore {get;set;}
        /// <summary>
        /// HAF episode guard settings, also hidden. Tick and bar counts are bounded by their Range
        /// attributes, for example 1 to 20 duplicate price ticks and 1 to 30 duplicate bars.
        /// </summary>
        [NinjaScriptProperty, Display(Name = "HAF Duplicate Price Ticks", GroupName = "13.6 V313L HAF Episode", Order = 2), Range(1, 20), Browsable(false)] public int V313LHafDuplicatePriceTicks {get;set;}
        [NinjaScriptProperty, Display(Name = "HAF Max Duplicate Bars", GroupName = "13.6 V313L HAF Episode", Order = 5), Range(1, 30), Browsable(false)] public int V313LHafMaxDuplicateBars {get;set;}
        [NinjaScriptProperty, Display(Name = "HAF Min Score Upgrade", GroupName = "13.6 V313L HAF Episode", Order = 3), Range(1, 30.0), Browsable(false)] public double V313LHafMinScoreUpgrade {get;set;}
        [NinjaScriptProperty, Display(Name = "HAF New Push Ticks", GroupName = "13.6 V313L HAF Episode", Order = 4), Range(1, 40), Browsable(false)] public int V313LHafNewPushTicks {get;set;}
        [NinjaScriptProperty, Display(Name = "Use HAF Episode Guard", GroupName = "13.6 V313L HAF Episode", Order = 1, Description = "Suppresses only true duplicate HAF markers, not nearby important HAF episodes."), Browsable(false)] public bool V313LUseHafEpisodeGuard {get;set;}
        /// <summary>
        /// Event balance score thresholds are doubles with lower bounds of 40 or 50 and an upper
        /// bound of 100.
        /// </summary>
        [NinjaScriptProperty, Display(Name = "AF Mid-Air Min Score", GroupName = "13.7 V313M Event Balance", Order = 5), Range(50, 100.0), Browsable(false)] public double V313MAfMidAirMinScore {get;set;}
        [NinjaScriptProperty, Display(Name = "Context Only Min Score", GroupName = "13.7 V313M Event Balance", Order = 6), Range(40, 100.0), Browsable(false)] public double V313MContextOnlyMinScore {get;set;}
        [NinjaScriptProperty, Display(Name = "Event Confirm Min Score", GroupName = "13.7 V313M Event Balance", Order = 3), Range(40, 100.0), Browsable(false)] public double V313MEventConfirmMinScore {get;set;}
        [NinjaScriptProperty, Display(Name = "REJ Strong Score", GroupName = "13.7 V313M Event Balance", Order = 4), Range(50, 100.0), Browsable(false)] public double V313MRejectionStrongScore {get;set;}
        [NinjaScriptProperty, Display(Name = "Show One Main One Confirm", GroupName = "13.7 V313M Event Balance", Order = 2), Browsable(false)] public bool V313MShowOneMainOneConfirm {get;set;}
        [NinjaScriptProperty, Display(Name = "Use Event Balance Preset", GroupName = "13.7 V313M Event Balance", Order = 1, Description = "Shows one main event plus one confirmation instead of dumping every eligible event."), Browsable(false)] public bool V313MUseEventBalancePreset {get;set;}
        /// <summary>
        /// Display settings for delta text placement. The offset is limited to 1 to 20 ticks.
        /// </summary>
        [NinjaScriptProperty, Display(Name = "Delta Text Offset Ticks", GroupName = "21 V313O Clean Event Display", Order = 5), Range(1, 20), Browsable(false)] public int V313ODeltaOffsetTicks {get;set;}
        [NinjaScriptProperty, Display(Name = "Show DP On Chart", GroupName = "21 V313O Clean Event Display", Order = 3, Description = "DP is context-only and is OFF by default for live clean chart."), Browsable(false)] public bool V313OShowDpOnChart {get;set;}
        [NinjaScriptProperty, Display(Name = "Delta Candle Placement", GroupName = "21 V313O Clean Event Display", Order = 4, Description = "Positive/buy delta below candle, negative/sell delta above candle."), Browsable(false)] public bool V313PDeltaBuyBelowSellAbove {get;set;}
        /// <summary>
        /// Takes a connection status and tears down live MBO state for a new epoch. Every status,
        /// not only disconnects, forces a full reset.
        /// </summary>
        private void V356MboOnConnectionStatus(Cbi.ConnectionStatus status)
        {
            // With the MBO shadow disabled nothing is touched, including the epoch counter.
            if(!EnableV281MboShadow) return;
            // The atomic increment gives each status change a unique, rising epoch even if calls
            // overlap. For example, a previous epoch of 4 yields 5.
            int epoch=Interlocked.Increment(ref v356MboConnectionEpoch);
            string reason="CONNECTION_"+status.ToString().ToUpperInvariant();
            // Subscriptions are cleared under v281MboSync, the same lock that guards that
            // collection elsewhere.
            lock(v281MboSync){v281MboSubscriptions.Clear();}
            // The reset travels through the raw MBO queue as an event stamped with the epoch and
            // reason. It is ordered with the payloads already queued, not applied here directly.
            V298EnqueueMboRaw(new V281MboRawEvent{Kind="CONNECTION_RESET",Generation=epoch,WatchReason=reason,TimeUtc=DateTime.UtcNow});
            v281MboStarted=false;
            v281MboLastStartTryUtc=DateTime.MinValue;
            v281MboLastReconcileUtc=DateTime.MinValue;
            // Dropping the stored method handles and the adapter, engine and connection references
            // means the next start has to resolve them again.
            v281MboSubscribeMethod=null;
            v281MboUnsubscribeMethod=null;
            v281MboRebuildMethod=null;
            v281MboAdapterThreadMethod=null;
            v281MboAdapter=null;
            v281MboEngine=null;
            v281MboMdConn=null;
            // Degraded mode is entered with the same reason string, so the degraded state names
            // the status that caused it.
            V298EnterMboDegraded(reason,true);
            // Publishes a snapshot that is unavailable, unhealthy and not decision-eligible. For
            // epoch 5 and Disconnected, State is "MBO_CONNECTION_DISCONNECTED_E5" and Quality is
            // "Q0_CONNECTION". For Connected, Quality is "Q0_REBUILD_PENDING".
            v281MboLatestSnapshot=new V281MboSnapshot{State="MBO_"+reason+"_E"+epoch,Quality=status==ConnectionStatus.Connected?"Q0_REBUILD_PENDING":"Q0_CONNECTION",Available=false,Healthy=false,DecisionEligible=false};
            // Only Connected arms a restart, storing its epoch as pending. Any other status stores
            // 0, which cancels a restart armed by an earlier Connected that has not yet run.
            if(status==ConnectionStatus.Connected) Interlocked.Exchange(ref v356MboReconnectPending,epoch);
            else Interlocked.Exchange(ref v356MboReconnectPending,0);
        }

        /// <summary>
        /// Clears every MBO book, flow, tape, pulse and marker collection and resets the related
        /// scalars. It then records the epoch as applied, which is what lets
        /// V356TryRestartMboAfterConnectionReset proceed.
        /// </summary>
        private void V356ApplyMboConnectionResetOnOwnerThread(int epoch,string reason)
        {
            AkrIceReset();
            v281MboOrders.Clear(); v281MboLevels.Clear();
            // The L2 bid and ask mirrors are the only collections here cleared under their own
            // lock, v281MboL2MirrorSync.
            lock(v281MboL2MirrorSync){v281MboL2BidByTick.Clear();v281MboL2AskByTick.Clear();}
            v281MboBuilds.Clear(); v281MboFlowWindow.Clear(); v281MboRecentTrades.Clear();
            // The trade inbox is drained with TryDequeue until it is empty. The depth counter is
            // then zeroed to match.
            V281MboTradePrint dummyTrade; while(v281MboTradeInbox.TryDequeue(out dummyTrade)){}
            Interlocked.Exchange(ref v281MboTradeInboxDepth,0);
            // The pending-decrease list and its separate counter are cleared together, so the
            // count does not disagree with the list.
            v281MboPendingDecreases.Clear(); Interlocked.Exchange(ref v281MboPendingDecreaseCount,0);
            v281MboDedupTicks.Clear(); v291MboLifecycle.Clear(); v291SyntheticLevels.Clear(); v291HeatTrails.Clear();
            v291MboPulses.Clear(); v291TapeWindow.Clear(); v54HftBuyWindow.Clear(); v54HftSellWindow.Clear(); v54SweepBuyWindow.Clear(); v54SweepSellWindow.Clear(); v291PulseDedup.Clear(); v308StopChains.Clear();
            v281MboBestBid=0.0; v281MboBestAsk=0.0; v281MboEdgeWatchPrice=double.NaN; v281MboEdgeWatchTag="NO_EDGE";
            v281MboLastPayloadUtc=DateTime.MinValue; v281MboLastHeartbeatUtc=DateTime.MinValue; v281MboLastSummaryBar=-1;
            // All last-event bar fields are set to the same large negative value. The elite marker
            // side, score and response are set to 0, the driver tier to 9, and the texts to NONE
            // or MBO_NONE.
            v283LastMboEventBar.Clear(); v283LastSmartMboBullBar=-536870912; v283LastSmartMboBearBar=-536870912;
            v296LastImpactBullBar=-536870912; v296LastImpactBearBar=-536870912;
            v356dLastEliteMboBar=-536870912; v356dLastEliteMboSide=0; v356dLastEliteMboPrice=double.NaN;
            v356dLastEliteMboScore=0.0; v356dLastEliteMboResponseTicks=0.0; v356dLastEliteMboDriverTier=9; v356dLastEliteMboDriver="NONE"; v356dLastEliteMboCode="MBO_NONE";
            v356dLastValidMboParityUtc=DateTime.MinValue; v356dLastValidMboParityScore=0.0;
            // The applied epoch only moves forward. If applied is already 6 and epoch 5 is applied
            // late, it stays 6.
            Interlocked.Exchange(ref v356MboAppliedConnectionEpoch,Math.Max(epoch,Volatile.Read(ref v356MboAppliedConnectionEpoch)));
            // Replaces the snapshot with an owner-reset state such as "MBO_OWNER_RESET_E5". It
            // stays non-eligible until MBO data rebuilds it.
            v281MboLatestSnapshot=new V281MboSnapshot{State="MBO_OWNER_RESET_E"+epoch,Quality="Q0_REBUILD_PENDING",Available=false,Healthy=false,DecisionEligible=false};
            // A null reason is logged as NONE.
            V281MboDiag("V356_MBO_CONNECTION_RESET|epoch="+epoch+"|reason="+(reason??"NONE"),true);
        }
        /// <summary>
        /// Restarts MBO after a Connected reset, but only when the owner-side reset for that epoch
        /// has been applied.
        /// </summary>
        private void V356TryRestartMboAfterConnectionReset()
        {
            // Nothing is pending when the value is 0. If pending is 5 and applied is still 4, the
            // method returns and retries on a later call.
            int pending=Volatile.Read(ref v356MboReconnectPending);
            if(pending<=0 || Volatile.Read(ref v356MboAppliedConnectionEpoch)<pending) return;
            // The compare-exchange clears pending only if it still holds the value read above. A
            // newer Connected epoch, or a 0 from a non-connected status, makes this call quit.
            // Only one caller can claim a given epoch.
            if(Interlocked.CompareExchange(ref v356MboReconnectPending,0,pending)!=pending) return;
            // Clearing the started flag and the last start time means V281MboTryStart sees no
            // prior attempt. The start reason carries the epoch, for example "ConnectionEpoch5".
            v281MboStarted=false; v281MboLastStartTryUtc=DateTime.MinValue; V281MboTryStart("ConnectionEpoch"+pending);
            // An exact rebuild is requested only if the start succeeded. A failed start leaves
            // pending at 0, so this method will not retry it.
            if(v281MboStarted) V298RequestExactMboRebuild();
        }
        /// <summary>
        /// Builds a pipe-separated key=value line from the latest snapshot, marker counts, queue
        /// depth, drop count, degraded flag, epochs and delta-alert error state.
        /// </summary>
        private string V356MboAuditSummary()
        {
            // A null snapshot is replaced by a default one, so the string can still be built.
            V281MboSnapshot s=v281MboLatestSnapshot??new V281MboSnapshot();
            // Booleans print as 1 or 0 and null text fields fall back to NONE, or Q0 for quality.
            // Parity is fixed at three decimals with the invariant culture. A fresh reset might
            // read
            // "available=0|healthy=0|eligible=0|state=MBO_OWNER_RESET_E5|quality=Q0_REBUILD_PENDING|...".
            return "available="+(s.Available?"1":"0")
                +"|healthy="+(s.Healthy?"1":"0")
                +"|eligible="+(s.DecisionEligible?"1":"0")
                +"|state="+(s.State??"NONE")
                +"|quality="+(s.Quality??"Q0")
                +"|ageMs="+s.AgeMs.ToString("0")
                +"|coverage="+s.CoverageLevels.ToString()
                +"|parity="+s.ParityScore.ToString("0.000",CultureInfo.InvariantCulture)
                +"|eliteShown="+v356dEliteMboMarkersShown.ToString()
                +"|eliteSuppressed="+v356dEliteMboMarkersSuppressed.ToString()
                +"|queue="+Volatile.Read(ref v298MboRawQueueDepth).ToString()
                +"|drops="+Interlocked.Read(ref v298BackpressureDrops).ToString()
                +"|degraded="+(V298IsMboDegraded()?"1":"0")
                +"|connectionEpoch="+Volatile.Read(ref v356MboConnectionEpoch).ToString()
                +"|appliedEpoch="+Volatile.Read(ref v356MboAppliedConnectionEpoch).ToString()
                +"|restartPending="+Volatile.Read(ref v356MboReconnectPending).ToString()
                +"|deltaAlertErrors="+v356fDeltaAlertErrorCount
                +"|lastDeltaAlertError="+(v356fLastDeltaAlertError??"NONE");
        }

        /// <summary>
        /// The price map settings have no Browsable(false), so unlike the hidden blocks they appear
        /// in the property grid.
        /// </summary>
        [Display(Name="Show MBO Price Map", GroupName="04B MBO Price Map", Order=1, Description="Master toggle. Draws the price-synchronized MBO order book map on the right side of the chart.")] public bool CustomerShowMboPriceMap {get;set;}
        /// <summary>
        /// Width is limited to 280 to 1200 pixels by its Range attribute.
        /// </summary>
        [Range(280,1200), Display(Name="Map Width Pixels", GroupName="04B MBO Price Map", Order=2, Description="Maximum width of the map area in pixels (default 620). Real width is also limited by the chart-fraction cap.")] public int MapWidthPixels {get;set;}
        [Range(0,60), Display(Name="Map Right Gap Pixels", GroupName="04B MBO Price Map", Order=3, Description="Gap between the map and the right edge of the chart canvas.")] public int MapRightGapPixels {get;set;}
        [Display(Name="Replace Legacy FlowBook Ladder", GroupName="04B MBO Price Map", Order=4, Description="ON (default): the old right-dock FlowBook ladder is hidden and the price map docks flush against the right edge. Display-only — all MBO engines, events, snapshots and strategy exports keep running. OFF: both panels are shown side by side.")] public bool MapReplaceLegacyFlowBook {get;set;}
        /// <summary>
        /// Hidden parity setting, bounded to 2 to 20 samples.
        /// </summary>
        [NinjaScriptProperty, Range(2,20), Display(Name="Minimum MBO Parity Samples", GroupName="20 V299 FlowBook Pro", Order=99, Description="Minimum synchronized exact-MBO/L2 levels required before parity can make MBO decision-eligible."), Browsable(false)] public int V356GMinimumParitySamples {get;set;}
        /// <summary>
        /// Alert settings are hidden NinjaScriptProperty values. The threshold accepts 1 to 100000
        /// and the rearm delay accepts 0 to 3600 seconds.
        /// </summary>
        [NinjaScriptProperty, Display(Name="Enable Alert System", GroupName="22 V356G Alerts", Order=1, Description="Master switch for lightweight live alerts. Does not change setup or research logic."), Browsable(false)] public bool V356GEnableAlertSystem {get;set;}
        [NinjaScriptProperty, Display(Name="Alerts Realtime Only", GroupName="22 V356G Alerts", Order=2), Browsable(false)] public bool V356GAlertsRealtimeOnly {get;set;}
        [NinjaScriptProperty, Display(Name="Enable Delta Alert", GroupName="22 V356G Alerts", Order=3), Browsable(false)] public bool V356GEnableDeltaAlert {get;set;}
        [NinjaScriptProperty, Range(1,100000), Display(Name="Delta Alert Threshold", GroupName="22 V356G Alerts", Order=4), Browsable(false)] public int V356GDeltaAlertThreshold {get;set;}
        [NinjaScriptProperty, Display(Name="Delta Alert Buy", GroupName="22 V356G Alerts", Order=5), Browsable(false)] public bool V356GDeltaAlertBuy {get;set;}
        [NinjaScriptProperty, Display(Name="Delta Alert Sell", GroupName="22 V356G Alerts", Order=6), Browsable(false)] public bool V356GDeltaAlertSell {get;set;}
        [NinjaScriptProperty, Display(Name="Delta Alert Once Per Bar", GroupName="22 V356G Alerts", Order=7), Browsable(false)] public bool V356GDeltaAlertOncePerBar {get;set;}
        [NinjaScriptProperty, Display(Name="Require Reliable Delta", GroupName="22 V356G Alerts", Order=8, Description="Default ON: suppresses alerts from partial VAP or tape-proxy delta."), Browsable(false)] public bool V356GDeltaAlertRequireReliable {get;set;}
        [NinjaScriptProperty, Range(0,3600), Display(Name="Delta Alert Rearm Seconds", GroupName="22 V356G Alerts", Order=9), Browsable(false)] public int V356GDeltaAlertRearmSeconds {get;set;}
        /// <summary>
        /// Free-form string with no Range attribute, holding either a sound filename or a full
        /// path.
        /// </summary>
        [NinjaScriptProperty, Display(Name="Delta Alert Sound", GroupName="22 V356G Alerts", Order=10, Description="Sound filename inside NinjaTrader sounds folder, e.g. Alert1.wav, or full path."), Browsable(false)] public string V356GDeltaAlertSound {get;set;}
        /// <summary>
        /// Hidden toggle for the determinism audit row.
        /// </summary>
        [NinjaScriptProperty, Display(Name="Enable Determinism Audit", GroupName="23 V356G Determinism", Order=1, Description="Writes one lightweight closed-bar realtime row with canonical Eastern time, MFT/MCS/S-ER candidate reasons, arbiter winner, MBO state, and snapshot hash for cross-machine comparison."), Browsable(false)] public bool V356GEnableDeterminismAudit {get;set;}
        /// <summary>
        /// Research-integrity settings are hidden. Distances and penetrations are in ticks,
        /// horizons and cooldowns are in bars, and each value is bounded by its Range attribute.
        /// </summary>
        [NinjaScriptProperty, Display(Name="Enable Ordered Mechanism Discovery", GroupName="24 V357C Research Integrity", Order=1, Description="Research-integrity validation for separated ODT branches, DNF_E1, ESRR_NY_STRICT and optional BAR/ODT frequency research. Every qualified proposal receives an independent outcome; portfolio winner is logged separately. Never changes production routing or chart markers."), Browsable(false)] public bool V357BEnableMechanismDiscovery {get;set;}
        [NinjaScriptProperty, Display(Name="Historical Discovery", GroupName="24 V357C Research Integrity", Order=2), Browsable(false)] public bool V357BEnableHistoricalDiscovery {get;set;}
        [NinjaScriptProperty, Display(Name="Realtime Discovery", GroupName="24 V357C Research Integrity", Order=3), Browsable(false)] public bool V357BEnableRealtimeDiscovery {get;set;}
        [NinjaScriptProperty, Range(2,80), Display(Name="Locked Edge Max Distance Ticks", GroupName="24 V357C Research Integrity", Order=4, Description="Maximum absolute distance from the actual locked edge for strict base mechanisms."), Browsable(false)] public int V357BNearEdgeTicks {get;set;}
        [NinjaScriptProperty, Range(1,20), Display(Name="Sweep Minimum Ticks", GroupName="24 V357C Research Integrity", Order=5), Browsable(false)] public int V357BSweepMinTicks {get;set;}
        [NinjaScriptProperty, Range(0,12), Display(Name="Retest Tolerance Ticks", GroupName="24 V357C Research Integrity", Order=6), Browsable(false)] public int V357BRetestToleranceTicks {get;set;}
        [NinjaScriptProperty, Range(20,1000), Display(Name="Delta Extreme Threshold", GroupName="24 V357C Research Integrity", Order=7), Browsable(false)] public int V357BDeltaExtremeThreshold {get;set;}
        [NinjaScriptProperty, Range(10,1000), Display(Name="Delta Flip Threshold", GroupName="24 V357C Research Integrity", Order=8), Browsable(false)] public int V357BDeltaFlipThreshold {get;set;}
        [NinjaScriptProperty, Range(5,120), Display(Name="Outcome Horizon Bars", GroupName="24 V357C Research Integrity", Order=9), Browsable(false)] public int V357BOutcomeHorizonBars {get;set;}
        [NinjaScriptProperty, Range(5,100), Display(Name="Outcome Stop Ticks", GroupName="24 V357C Research Integrity", Order=10), Browsable(false)] public int V357BStopTicks {get;set;}
        [NinjaScriptProperty, Range(0,20), Display(Name="Previous Bar Edge Interaction Ticks", GroupName="24 V357C Research Integrity", Order=11, Description="The previous extreme-delta bar must touch or approach the same locked edge within this distance."), Browsable(false)] public int V357CPreviousEdgeInteractionTicks {get;set;}
        [NinjaScriptProperty, Range(0,20), Display(Name="Maximum Previous Edge Penetration Ticks", GroupName="24 V357C Research Integrity", Order=12), Browsable(false)] public int V357CMaxEdgePenetrationTicks {get;set;}
        [NinjaScriptProperty, Range(0,20), Display(Name="Maximum Retest Penetration Ticks", GroupName="24 V357C Research Integrity", Order=13), Browsable(false)] public int V357CRetestMaxPenetrationTicks {get;set;}
        [NinjaScriptProperty, Range(1,20), Display(Name="ESRR Maximum Sweep Ticks", GroupName="24 V357C Research Integrity", Order=14), Browsable(false)] public int V357CEsrrMaxSweepTicks {get;set;}
        [NinjaScriptProperty, Range(3,240), Display(Name="ESRR Episode Cooldown Bars", GroupName="24 V357C Research Integrity", Order=15), Browsable(false)] public int V357CEsrrEpisodeCooldownBars {get;set;}
        [NinjaScriptProperty, Display(Name="Enable ODT Frequency Shadow", GroupName="24 V357C Research Integrity", Order=16, Description="Default OFF. Keeps the weak broad ODT frequency branch out of normal research runs."), Browsable(false)] public bool V357CEnableFrequencyShadow {get;set;}
        [NinjaScriptProperty, Display(Name="Enable BAR Research", GroupName="24 V357C Research Integrity", Order=17, Description="Default OFF because broad BAR was negative after collision-inclusive analysis."), Browsable(false)] public bool V357CEnableBarResearch {get;set;}
        /// <summary>
        /// Chooses between the fixed split boundaries below and dynamically tagged ones.
        /// </summary>
        [NinjaScriptProperty, Display(Name="Use Fixed Frozen Split Dates", GroupName="24 V357C Research Integrity", Order=18, Description="When ON, discovery/validation boundaries below are fixed before the run. When OFF, tags are explicitly marked dynamic and not frozen."), Browsable(false)] public bool V357CUseFixedSplitDates {get;set;}
        /// <summary>
        /// The discovery and validation ends are stored as plain integers in YYYYMMDD form. Range
        /// only bounds the number to 0 through 99991231 and does not check that it is a valid
        /// calendar date.
        /// </summary>
        [NinjaScriptProperty, Range(0,99991231), Display(Name="Fixed Discovery End YYYYMMDD", GroupName="24 V357C Research Integrity", Order=19), Browsable(false)] public int V357CFixedDiscoveryEndYmd {get;set;}
        [NinjaScriptProperty, Range(0,99991231), Display(Name="Fixed Validation End YYYYMMDD", GroupName="24 V357C Research Integrity", Order=20), Browsable(false)] public int V357CFixedValidationEndYmd {get;set;}
    }
}
