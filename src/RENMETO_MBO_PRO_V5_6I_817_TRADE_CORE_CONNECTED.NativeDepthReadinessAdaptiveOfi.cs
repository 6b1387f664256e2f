/*
 * Gates native market-depth data behind a readiness check and turns each bar's quote-impact, force
 * and research features into a scored order-flow-imbalance snapshot. Readiness depends on warmup
 * time, event counts per side and book levels. A reset bumps the depth epoch, so later snapshots
 * never line up with ones taken before it. The snapshot builder looks back through v355OfiByBar
 * for persistence and side changes, comparing only snapshots with the same provenance and the same
 * epoch. Methods marked Unsafe expect the caller to hold v355dDepthSync, and the locking wrappers
 * take it for them. The rest closes out open force candidates into research rows, rates incoming
 * events for a storm guard, places adaptive iceberg marks and provides small helpers.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V355D native depth readiness and adaptive OFI
        // Caller holds v355dDepthSync.
        private void V355DUpdateDepthReadinessUnsafe()
        {
            DateTime now = DateTime.UtcNow;
            // The warmup start is set lazily on the first check; after that only a reset moves it.
            if (v355dDepthWarmupStartUtc == DateTime.MinValue) v355dDepthWarmupStartUtc = now;
            // Once ready, re-evaluation is throttled to one check per
            // V55DepthReadinessRecheckTicks; while not ready, every call re-evaluates.
            if (v355dDepthReady && now.Ticks - v55LastDepthReadinessCheckUtcTicks < V55DepthReadinessRecheckTicks) return;
            v55LastDepthReadinessCheckUtcTicks = now.Ticks;
            // A null book counts as zero levels, so it fails at DEPTH_TOO_FEW_LEVELS once the
            // earlier gates pass.
            int bidLevels = passiveBidBook == null ? 0 : passiveBidBook.Count;
            int askLevels = passiveAskBook == null ? 0 : passiveAskBook.Count;
            string status;
            // The first failing gate names the status. For example, with warmup elapsed and enough
            // total events but no ask events, the status is DEPTH_ONE_SIDED_EVENTS, even if both
            // books also lack levels.
            if ((now - v355dDepthWarmupStartUtc).TotalMilliseconds < V355DDepthWarmupMilliseconds) status = "DEPTH_WARMUP";
            else if (v355dDepthEventsSinceReset < V355DDepthMinEvents) status = "DEPTH_TOO_FEW_EVENTS";
            else if (v355dDepthBidEventsSinceReset < V355DDepthMinEventsPerSide || v355dDepthAskEventsSinceReset < V355DDepthMinEventsPerSide) status = "DEPTH_ONE_SIDED_EVENTS";
            else if (bidLevels < V355DDepthMinLevelsPerSide || askLevels < V355DDepthMinLevelsPerSide) status = "DEPTH_TOO_FEW_LEVELS";
            else status = "DEPTH_READY";
            v355dDepthIntegrityStatus = status;
            // Readiness comes only from the status string, so only the exact text DEPTH_READY
            // counts as ready.
            v355dDepthReady = status == "DEPTH_READY";
        }

        private bool V355DNativeDepthUsable()
        {
            // The readiness update and the read of the flag happen under one lock, so a concurrent
            // reset cannot slip between them.
            lock (v355dDepthSync)
            {
                V355DUpdateDepthReadinessUnsafe();
                return v355dDepthReady;
            }
        }

        // A research transaction on a closed bar freezes the live depth context until it completes.
        private bool V355DIsFrozenPriorBarContextUnsafe()
        {
            return v356fResearchTransactionActive;
        }

        private void V355DResetNativeDepthState(string reason)
        {
            lock (v355dDepthSync) V355DResetNativeDepthStateUnsafe(reason);
        }

        // Caller holds v355dDepthSync.
        private void V355DResetNativeDepthStateUnsafe(string reason)
        {
            // Bumping the epoch makes native snapshots taken before the reset incompatible with
            // later ones in V355DCompatibleDepthObservation.
            v355dDepthEpoch++;
            v355dDepthReady = false;
            // A null or empty reason becomes RESET, which gives the status DEPTH_RESET_RESET.
            v355dDepthResetReason = string.IsNullOrEmpty(reason) ? "RESET" : reason;
            v355dDepthIntegrityStatus = "DEPTH_RESET_" + v355dDepthResetReason;
            // Restarting warmup and zeroing the counters means readiness needs a full warmup
            // window and fresh per-side events again.
            v355dDepthWarmupStartUtc = DateTime.UtcNow;
            v355dDepthEventsSinceReset = 0;
            v355dDepthBidEventsSinceReset = 0;
            v355dDepthAskEventsSinceReset = 0;
            v55LastDepthReadinessCheckUtcTicks = 0;
            v355dTotalDepthResetCount++;
            if (passiveBidBook != null) passiveBidBook.Clear();
            if (passiveAskBook != null) passiveAskBook.Clear();
            // The unified depth context is cleared after the books are emptied, and the new reset
            // status is passed to it.
            V355DClearUnifiedDepthContextUnsafe(v355dDepthIntegrityStatus);
        }

        /// <summary>
        /// A partial reset drops the per-bar OFI history, the episode throttle memory and the
        /// trading-day marker. A full reset also discards candidates, restarts candidate ids at 1
        /// and zeroes the row counters.
        /// </summary>
        private void V355DResetAdaptiveOfiState(bool full)
        {
            v355OfiByBar.Clear();
            v355LastEpisodeBarByKey.Clear();
            v355LastEpisodePriceByKey.Clear();
            v355LastTradingDay = DateTime.MinValue;
            if (!full) return;
            v355OfiCandidates.Clear();
            v355NextCandidateId = 1;
            v355EnvironmentRows = 0;
            v355OfiStateRows = 0;
            v355OfiSetupRows = 0;
        }

        private bool V355DAllowEpisode(V355DOfiSnapshot x, string family, int side, double price)
        {
            if (x == null || side == 0 || TickSize <= 0) return false;
            // The throttle key is family and side, with a null family mapped to NONE; for example,
            // family EDGE with side -1 gives EDGE|-1.
            string key = (family ?? "NONE") + "|" + side;
            int lastBar; double lastPrice;
            if (v355LastEpisodeBarByKey.TryGetValue(key, out lastBar) && v355LastEpisodePriceByKey.TryGetValue(key, out lastPrice))
            {
                // A repeat is suppressed only when it falls within both the bar window and the
                // tick window. For example, with a last accepted bar of 100 at 5000.00, a TickSize
                // of 0.25, and windows of 5 bars and 4 ticks, bar 103 at 5000.75 is rejected and
                // bar 103 at 5002.00 is accepted. Rejected calls do not move the stored anchor.
                if (x.BarIndex - lastBar <= V355DEpisodeBars && Math.Abs(price - lastPrice) / TickSize <= V355DEpisodeTicks) return false;
            }
            v355LastEpisodeBarByKey[key] = x.BarIndex;
            v355LastEpisodePriceByKey[key] = price;
            return true;
        }

        // Two snapshots can be compared only within one depth epoch and one provenance.
        private bool V355DCompatibleDepthObservation(V355DOfiSnapshot current, V355DOfiSnapshot other)
        {
            // A null snapshot on either side is treated as incompatible.
            if (current == null || other == null) return false;
            if (!string.Equals(current.Provenance, other.Provenance, StringComparison.Ordinal)) return false;
            if (current.NativeDepthReady != other.NativeDepthReady) return false;
            // Proxy snapshots compare across epochs; native ones compare only within the same
            // epoch.
            return !current.NativeDepthReady || current.DepthEpoch == other.DepthEpoch;
        }

        private V355DOfiSnapshot V355DBuildOfiSnapshot(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, V354ForceSnapshot fs)
        {
            // Returns null for a null bar snapshot, and callers must handle that.
            if (snap == null) return null;
            V355DOfiSnapshot x = new V355DOfiSnapshot();
            x.BarIndex = snap.BarIndex;
            x.Time = snap.Time;
            x.Session = V304SessionPhase(snap.Time);
            AKQuoteImpactFrame q = snap.QuoteImpact;
            if (q != null)
            {
                bool native = q.DepthReady;
                x.NativeDepthReady = native;
                x.Provenance = native ? "NATIVE_QUOTE_OFI" : "HISTORICAL_PROXY_OFI";
                x.DepthEpoch = q.DepthEpoch;
                x.DepthMode = q.DepthMode ?? "NONE";
                x.SourceQuality = q.OFISourceQuality ?? "Q0_NO_OFI";
                x.DepthIntegrityStatus = q.DepthIntegrityStatus ?? "DEPTH_NA";
                // Native depth uses the best bid/ask OFI and its z-score, otherwise the historical
                // proxy, so the scale of OfiZ depends on provenance.
                x.OfiRaw = native ? q.OFIBestBidAsk : q.HistoricalProxyOFI;
                x.OfiZ = native ? q.OFIBestBidAskZ : q.HistoricalProxyOFIZ;
                x.OfiDepthAdjusted = q.DepthAdjustedOFI;
                x.OfiMl3 = q.OFIMultiLevel3; x.OfiMl5 = q.OFIMultiLevel5; x.OfiMl10 = q.OFIMultiLevel10;
                x.QueueBest = q.QueueImbalanceBest; x.Queue5 = q.QueueImbalance5L;
                x.MicroPricePremiumTicks = q.MicroPricePremiumTicks;
                x.DepthBestBid = q.DepthBestBid; x.DepthBestAsk = q.DepthBestAsk;
                x.DepthNearBid5 = q.DepthNearBid5; x.DepthNearAsk5 = q.DepthNearAsk5;
                x.BidReload = q.BidReloadScore; x.AskReload = q.AskReloadScore;
                x.BidPull = q.BidPullScore; x.AskPull = q.AskPullScore;
                x.BookThinness = q.BookThinnessScore;
                x.ExpectedImpactTicks = q.ExpectedImpactTicks; x.ActualImpactTicks = q.ActualImpactTicks; x.ImpactResidualTicks = q.ImpactResidualTicks;
                x.DeltaAgreement = q.OFIDeltaAgreement; x.PriceDivergence = q.OFIPriceDivergence; x.Shock = q.OFIShockAtEdge; x.FailAtEdge = q.OFIFailAtEdge;
                x.MechanismHint = q.OFISetupHint ?? "NONE";
            }
            else x.AbstainReason = "NO_QUOTE_IMPACT_FRAME";

            double z = x.OfiZ;
            // Side needs an absolute z of at least 1, and the score is 30 times the absolute z,
            // capped at 100. For example, z=2.5 gives side 1 and score 75, while z=-0.8 gives side
            // 0 and score 24.
            x.OfiSide = z >= 1.0 ? 1 : z <= -1.0 ? -1 : 0;
            x.OfiScore = Math.Min(100.0, Math.Abs(z) * 30.0);
            x.State = x.OfiSide > 0 ? (x.OfiScore >= V355DStrongOfiScore ? "OFI_STRONG_BUY" : "OFI_BUY") : x.OfiSide < 0 ? (x.OfiScore >= V355DStrongOfiScore ? "OFI_STRONG_SELL" : "OFI_SELL") : "OFI_BALANCED";

            int persist = 0; int prevSide = 0;
            // Scans up to V355DOfiPersistenceBars earlier bars, skipping bars that are missing,
            // null or incompatible.
            for (int b = snap.BarIndex - 1; b >= snap.BarIndex - V355DOfiPersistenceBars; b--)
            {
                V355DOfiSnapshot p;
                if (!v355OfiByBar.TryGetValue(b, out p) || p == null || !V355DCompatibleDepthObservation(x, p)) continue;
                // prevSide is taken only from the immediately preceding bar; if that bar is absent
                // or incompatible, prevSide stays 0 and no side change is flagged.
                if (b == snap.BarIndex - 1) prevSide = p.OfiSide;
                if (x.OfiSide != 0 && p.OfiSide == x.OfiSide) persist++;
            }
            // Two or more matching bars are needed. For example, with 5 lookback bars and 3
            // earlier bars on the same side, persist is 3, so PersistenceSide is the OFI side and
            // PersistenceScore is 60.
            x.PersistenceSide = persist >= 2 ? x.OfiSide : 0;
            x.PersistenceScore = Math.Min(100.0, persist * 100.0 / Math.Max(1, V355DOfiPersistenceBars));
            // A flip against the previous compatible bar adds 20 to the OFI score, capped at 100;
            // for example, 75 becomes 95.
            x.ChangeSide = x.OfiSide != 0 && prevSide == -x.OfiSide ? x.OfiSide : 0;
            x.ChangeScore = x.ChangeSide != 0 ? Math.Min(100.0, x.OfiScore + 20.0) : 0.0;

            double residual = x.ImpactResidualTicks;
            // Price impact counts toward a side only from one full tick of actual movement.
            x.ImpactSide = Math.Abs(x.ActualImpactTicks) >= 1.0 ? Math.Sign(x.ActualImpactTicks) : 0;
            x.ImpactScore = Math.Min(100.0, Math.Abs(x.ActualImpactTicks) * 10.0);
            // Absorption means OFI pushed one way, price did not follow and the residual is at
            // least a tick, so the absorbing side opposes the OFI. For example, an OFI score of
            // 75, a residual of 2 and a top reload of 50 give 45+16+10=71.
            if (x.OfiSide != 0 && x.ImpactSide != x.OfiSide && Math.Abs(residual) >= 1.0)
            {
                x.AbsorptionSide = -x.OfiSide;
                x.AbsorptionScore = Math.Min(100.0, x.OfiScore * 0.6 + Math.Abs(residual) * 8.0 + Math.Max(x.BidReload, x.AskReload) * 0.2);
            }
            // A vacuum takes the side of price impact when the book is thin enough, scored as 0.7
            // times thinness plus 5 per impact tick.
            if (x.BookThinness >= V355DVacuumThinness && x.ImpactSide != 0)
            {
                x.VacuumSide = x.ImpactSide;
                x.VacuumScore = Math.Min(100.0, x.BookThinness * 0.7 + Math.Abs(x.ActualImpactTicks) * 5.0);
            }
            int deltaSide = Math.Sign(snap.Delta);
            // Divergence keeps the OFI side when bar delta opposes it, and the delta term is
            // capped at 30; for example, a delta of -400 contributes 30, not 40.
            if (x.OfiSide != 0 && deltaSide == -x.OfiSide)
            {
                x.DivergenceSide = x.OfiSide;
                x.DivergenceScore = Math.Min(100.0, x.OfiScore * 0.8 + Math.Min(30.0, Math.Abs(snap.Delta) / 10.0));
            }
            if (fs != null)
            {
                x.MacroSide = fs.MacroSide; x.MacroStrength = fs.MacroStrength; x.MacroRegime = fs.MacroRegime;
                x.EffectiveSide = fs.EffectiveSide; x.EffectiveStrength = fs.EffectiveStrength; x.EffectiveRegime = fs.EffectiveRegime;
                x.HtfSide = fs.HtfSide; x.HtfStrength = fs.HtfStrength; x.HtfStructure = fs.HtfStructure;
                x.ForceSide = fs.DominantSide; x.ForceGap = fs.NetForce; x.ForceState = fs.State; x.ForceClass = fs.ForceClass;
                x.EdgeTag = fs.EdgeTag; x.EdgeFamily = fs.EdgeFamily; x.EdgeState = fs.EdgeState; x.EdgeDistanceTicks = fs.EdgeDistanceTicks;
                x.FirstTouch = fs.FirstTouch; x.RelSide = fs.RelSide;
                // A handoff is recorded only when it is confirmed with a nonzero side, and its
                // score is the force confidence capped at 100.
                if (fs.HandoffConfirmed && fs.HandoffSide != 0) { x.HandoffSide = fs.HandoffSide; x.HandoffScore = Math.Min(100.0, fs.Confidence); }
            }
            if (f != null)
            {
                x.StructureSide = f.V257StructureSide;
                x.DisplacementSide = f.V257DisplacementSide;
                // The V257 break-retest side is preferred, falling back to V252 when it is zero.
                x.BreakRetestSide = f.V257BreakRetestSide != 0 ? f.V257BreakRetestSide : f.V252BreakRetestSide;
                x.EventDNA = V324EventDna(f);
            }
            int breakSide = 0;
            BarOfSnapshot prev;
            // A pivot break is a close beyond the previous bar's high or low, and nothing is set
            // when that snapshot is unavailable.
            if (V332TryGetSnap(snap.BarIndex - 1, out prev))
                breakSide = snap.Close > prev.High ? 1 : snap.Close < prev.Low ? -1 : 0;
            if (breakSide != 0) { x.PivotBreakSide = breakSide; x.PivotBreakBar = snap.BarIndex; }
            // Confidence is the best of the OFI, absorption and vacuum scores, cut by a quarter
            // for proxy data; for example, 80 becomes 60.
            x.Confidence = Math.Max(x.OfiScore, Math.Max(x.AbsorptionScore, x.VacuumScore)) * (x.NativeDepthReady ? 1.0 : 0.75);
            // The bar range in ticks sets the bucket: at least 25 is high and at most 8 is low.
            // For example, a 3.00 range at a 0.25 tick is 12 ticks, which gives VOL_MID.
            x.VolatilityBucket = TickSize > 0 ? ((snap.High - snap.Low) / TickSize >= 25.0 ? "VOL_HIGH" : (snap.High - snap.Low) / TickSize <= 8.0 ? "VOL_LOW" : "VOL_MID") : "VOL_NA";
            // A thin book takes priority over native readiness in the liquidity bucket.
            x.LiquidityBucket = x.BookThinness >= V355DVacuumThinness ? "LIQ_THIN" : x.NativeDepthReady ? "LIQ_NORMAL" : "LIQ_NA";
            x.OutOfDistribution = Math.Abs(x.OfiZ) >= 6.0;
            // This replaces only an abstain reason equal to NONE, so NO_QUOTE_IMPACT_FRAME is
            // kept.
            if (x.OutOfDistribution && x.AbstainReason == "NONE") x.AbstainReason = "OFI_Z_OUT_OF_DISTRIBUTION";
            x.ContextKey = x.Session + "|" + x.EffectiveRegime + "|" + x.EdgeFamily + "|" + x.VolatilityBucket;
            x.ControlMatchKey = x.Session + "|" + x.EdgeFamily + "|" + x.LiquidityBucket;
            return x;
        }
        #endregion

        #region V354 force candidate finalization
        /// <summary>
        /// Finalizes every non-null, unfinalized candidate with reason CENSORED_END_OF_DATA;
        /// censorOpen only sets the Censored flag. Finalization happens even when no writer exists.
        /// </summary>
        private void V354FinalizeForceCandidates(int lastBar, bool censorOpen)
        {
            for (int i = 0; i < v354ForceCandidates.Count; i++)
            {
                V354ForceCandidate c = v354ForceCandidates[i];
                if (c == null || c.Finalized) continue;
                c.Finalized = true; c.Censored = censorOpen; c.FinalizeReason = "CENSORED_END_OF_DATA";
                // BarsHeld is clamped at 0 when the entry bar lies after lastBar.
                c.BarsHeld = Math.Max(0, lastBar - c.EntryBar);
                // Outcome labels still OPEN become CENSORED, and resolved labels are left alone.
                if (c.P25T50 == "OPEN") c.P25T50 = "CENSORED";
                if (c.P30T60 == "OPEN") c.P30T60 = "CENSORED";
                if (c.P40T80 == "OPEN") c.P40T80 = "CENSORED";
                if (v354ForceSetupWriter == null) continue;
                // Column order must match the setup header, whose count is passed to V225WriteRow,
                // and a fixed tag column closes each row.
                var v = new List<string>{
                    V225ResearchSchemaVersion, v225ResearchRunId, V225I(c.Id), c.Key, c.Family, V225I(c.Side), V225T(c.SignalTime), V225D(c.SignalTime), V225I(c.SignalBar), V225F(c.SignalPrice),
                    V225I(c.EntryBar), V225F(c.EntryPrice), c.Session, c.Provenance, c.ForceState, V225F(c.BuyerForce), V225F(c.SellerForce), V225F(c.NetForce), V225F(c.Confidence),
                    c.MacroRegime, V225I(c.MacroSide), V225F(c.MacroStrength), c.EffectiveRegime, V225I(c.EffectiveSide), V225F(c.EffectiveStrength), c.RelSide,
                    c.EdgeTag, c.EdgeFamily, c.EdgeState, V225F(c.EdgeDistanceTicks), V225B(c.FirstTouch), c.TriggerReason, V225F(c.BuyerAggression), V225F(c.SellerAggression),
                    V225F(c.BuyerDefense), V225F(c.SellerDefense), V225F(c.BuyImpact), V225F(c.SellImpact), V225F(c.BuyerStructure), V225F(c.SellerStructure),
                    V225F(c.BuyerPersistence), V225F(c.SellerPersistence), c.ForceClass, V225I(c.IncumbentSide), V225I(c.ChallengeSide), V225B(c.HandoffCandidate),
                    V225B(c.HandoffConfirmed), V225I(c.HtfSide), V225F(c.HtfStrength), c.HtfStructure, V225I(c.BigTradeSide), V225F(c.BigTradeVolume), V225B(c.BigTradeReal), V225B(c.BigTradeProxy),
                    c.EventDNA, c.EpisodeKey, c.ControlMatchKey, V225I(c.ChallengeBar), V225I(c.IncumbentFailureBar), V225I(c.HandoffBar), V225I(c.PivotBreakSide), V225I(c.PivotBreakBar),
                    V225B(c.AcceptanceFlag), V225I(c.AcceptanceBar), V225I(c.RetestSide), V225I(c.RetestBar), V225I(c.StructureSide), V225I(c.DisplacementSide), V225I(c.BreakRetestSide),
                    V225I(c.BarsHeld), V225F(c.MfeTicks), V225F(c.MaeTicks), V225I(c.First20Bar), V225I(c.First40Bar), V225I(c.First60Bar), V225I(c.First80Bar), V225I(c.First120Bar),
                    c.P25T50, c.P30T60, c.P40T80, V225B(c.AmbiguousOutcome), V225B(c.Censored), c.FinalizeReason,
                    "V354_SHADOW_ONLY|NEXT_OPEN|PESSIMISTIC|FORCE_DOMINANCE"
                };
                V225WriteRow(v354ForceSetupWriter, v, v354ForceSetupHeaderCount, "V354_FORCE_SETUP_SHADOW");
                // Counts written rows only, not finalized candidates.
                v354ForceSetupRows++;
            }
        }
        #endregion

        #region V395 fast-market guard
        private void V395NoteEvent()
        {
            // Disabling the guard forces the storm flag off on every event.
            if (!V395StormGuardEnabled) { v395StormActive = false; return; }
            long now = DateTime.UtcNow.Ticks;
            long start = System.Threading.Interlocked.Read(ref v395WinStartTicks);
            // The first event only opens a window, and later events increment the count until a
            // full second has passed.
            if (start == 0 || now - start >= TimeSpan.TicksPerSecond)
            {
                // Exchanging the count to 1 counts the current event as the first of the new
                // window.
                long count = System.Threading.Interlocked.Exchange(ref v395EvCount, 1);
                System.Threading.Interlocked.Exchange(ref v395WinStartTicks, now);
                // The rate is the count per second over the elapsed span, with the span floored at
                // one second. For example, 900 events over 1.5 s is 600/s, which meets a threshold
                // of 500, so the storm starts and its timestamp refreshes.
                if (start != 0 && count * TimeSpan.TicksPerSecond / Math.Max(TimeSpan.TicksPerSecond, now - start) >= Math.Max(1, V395StormEventsPerSec))
                {
                    System.Threading.Interlocked.Exchange(ref v395StormSinceTicks, now);
                    v395StormActive = true;
                }
                else if (v395StormActive && now - System.Threading.Interlocked.Read(ref v395StormSinceTicks) >= Math.Max(1, V395StormHoldSeconds) * TimeSpan.TicksPerSecond)
                    v395StormActive = false;
                return;
            }
            System.Threading.Interlocked.Increment(ref v395EvCount);
        }
        #endregion

        #region V399 adaptive iceberg marks
        /// <summary>
        /// Keeps the last 500 samples and returns mean plus V399SdMultiplier population standard
        /// deviations. For example, a mean of 40, a deviation of 10 and a multiplier of 2 give 60.
        /// Below 20 samples it returns MaxValue, so nothing qualifies.
        /// </summary>
        private double V399AdaptiveIcebergBar(double sample)
        {
            lock (v399Sync)
            {
                v399VolWin.Enqueue(sample);
                while (v399VolWin.Count > 500) v399VolWin.Dequeue();
                if (v399VolWin.Count < 20) return double.MaxValue;
                double mean = v399VolWin.Average();
                double var = v399VolWin.Sum(v => (v - mean) * (v - mean)) / v399VolWin.Count;
                return mean + V399SdMultiplier * Math.Sqrt(var);
            }
        }

        private void V399FlagIceberg(double price, int side, double refills, double volume)
        {
            if (side == 0 || TickSize <= 0 || CurrentBar < 0) return;
            // The key is the tick index signed by side, so bid and ask marks at one price differ;
            // for example, 5000.25 at a 0.25 tick gives 20001 for a bid and -20001 for an ask.
            int key = (int)Math.Round(price / TickSize) * (side > 0 ? 1 : -1);
            lock (v399Sync)
            {
                // Each key is drawn once. Past 5000 keys the set is emptied, and earlier prices
                // can then be marked again under the same tag.
                if (!v399DrawnKeys.Add(key)) return;
                if (v399DrawnKeys.Count > 5000) v399DrawnKeys.Clear();
            }
            string tag = "AK_V399_ICE_" + key.ToString();
            Brush b = side > 0 ? Brushes.Aqua : Brushes.Magenta;
            // Drawn on the current bar, and drawing exceptions are swallowed so marking never
            // interrupts the caller.
            try { Draw.Text(this, tag, false, "◆", 0, price, 0, b, smallFont, System.Windows.TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0); } catch { }
        }
        #endregion

        #region V380 / V383 / V301 / V356G small helpers
        private string V380FirstStackFrame(Exception ex)
        {
            if (ex == null || string.IsNullOrEmpty(ex.StackTrace)) return "NO_STACK";
            // Takes the first non-empty stack line, then trims it and replaces semicolons with
            // commas.
            string line = ex.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            return string.IsNullOrEmpty(line) ? "NO_STACK" : line.Trim().Replace(";", ",");
        }

        private bool V383HasExactFootprint(BarOfSnapshot snap)
        {
            if (snap == null) return false;
            if (snap.NativeFootprint != null) return true;
            // Without a native footprint, the bar counts as exact only when both price maps exist,
            // at least one has entries and coverage is at least 99 percent.
            return snap.BuyByPrice != null && snap.SellByPrice != null && (snap.BuyByPrice.Count > 0 || snap.SellByPrice.Count > 0) && snap.VapCoveragePct >= 99.0;
        }

        private bool V301ShouldRenderLiveVisual(BarOfSnapshot snap)
        {
            // Headless historical research paints nothing; every other state renders completed flow.
            return snap != null && !V227HeadlessHistoricalResearch();
        }

        private string V356GResolveAlertSoundPath(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return string.Empty;
            // Rooted paths pass through unchanged, and relative names resolve under the sounds
            // folder of the install directory. If combining throws, the bare name is returned.
            if (Path.IsPathRooted(fileName)) return fileName;
            try { return Path.Combine(NinjaTrader.Core.Globals.InstallDir, "sounds", fileName); }
            catch { return fileName; }
        }
        #endregion
    }
}
