/*
 * Turns each bar's traded volume by price into trapped-buyer and trapped-seller evidence, tracks
 * one trap candidate across bars, and grades pending event responses against an expected move.
 * Trap state lives in instance fields that persist between calls, so
 * V260ComputeAggressiveInventory must see completed bars once each and in bar order.
 * V260FinalizeResponses adds graded outcomes to the same keyed online statistics that
 * V260ExpectedResponseTicks reads, so the expected move moves from a heuristic to learned means as
 * samples accumulate. Score and volatility buckets are part of those keys, so both methods must
 * build keys the same way.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Web.Script.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Sums buy and sell volume per price, derives average aggressor prices and trapped volume,
        /// then opens, extends or resolves a single persistent trap candidate and writes its state
        /// into c. A candidate opens on the first bar that shows a trap and is judged only on later
        /// bars.
        /// </summary>
        private void V260ComputeAggressiveInventory(BarOfSnapshot snap, V260CausalSnapshot c)
        {
            // The tick distances below divide by TickSize, so without a positive value nothing is
            // written to c.
            if (snap == null || c == null || TickSize <= 0) return;

            double callerVol = 0, sellerVol = 0, callerValue = 0, sellerValue = 0;
            double trappedCaller = 0, trappedSeller = 0;
            if (snap.BuyByPrice != null)
            {
                foreach (var kv in snap.BuyByPrice)
                {
                    // Negative volumes count as zero so they cannot reduce the totals.
                    double vol = Math.Max(0, kv.Value);
                    double px = TickIndexToPrice(kv.Key);
                    callerVol += vol;
                    callerValue += px * vol;
                    // Buys printed at least two ticks above the close count as trapped. Example
                    // with TickSize 0.25 and close 100.00: buys at 100.50 and higher count, buys
                    // at 100.25 do not.
                    if (px >= snap.Close + 2 * TickSize) trappedCaller += vol;
                }
            }
            if (snap.SellByPrice != null)
            {
                foreach (var kv in snap.SellByPrice)
                {
                    double vol = Math.Max(0, kv.Value);
                    double px = TickIndexToPrice(kv.Key);
                    sellerVol += vol;
                    sellerValue += px * vol;
                    // Sells at least two ticks below the close count as trapped sellers.
                    if (px <= snap.Close - 2 * TickSize) trappedSeller += vol;
                }
            }

            // NaN marks a side with no volume; the distance lines below test for it and use zero
            // ticks instead.
            c.AggressiveBuyerAveragePrice = callerVol <= 0 ? double.NaN : callerValue / callerVol;
            c.AggressiveSellerAveragePrice = sellerVol <= 0 ? double.NaN : sellerValue / sellerVol;
            c.TrappedBuyerVolume = trappedCaller;
            c.TrappedSellerVolume = trappedSeller;

            // Math.Max(1, ...) keeps the ratio defined when a side is empty. Example: 60 trapped
            // out of 200 bought gives 0.30, which passes the 0.28 gate below.
            double callerRatio = trappedCaller / Math.Max(1, callerVol);
            double sellerRatio = trappedSeller / Math.Max(1, sellerVol);
            // Positive when the average buy price sits above the close, so buyers are behind by
            // that many ticks on average; sellers are measured the mirror way.
            double callerDistTicks = double.IsNaN(c.AggressiveBuyerAveragePrice) ? 0 : (c.AggressiveBuyerAveragePrice - snap.Close) / TickSize;
            double sellerDistTicks = double.IsNaN(c.AggressiveSellerAveragePrice) ? 0 : (snap.Close - c.AggressiveSellerAveragePrice) / TickSize;
            // A buyer trap needs a large enough trapped share and volume, an average buy price at
            // least two ticks above the close, positive delta, a close not far above the open, and
            // either volume not well below normal or delta near the minimum size.
            bool longTrap = callerRatio >= 0.28
                         && callerDistTicks >= 2
                         && trappedCaller >= 50
                         && snap.Delta > 0
                         && snap.Close <= snap.Open + V250RobustVe15 * TickSize
                         && (c.VolumeSurpriseZ >= -0.5 || Math.Abs(snap.Delta) >= DeltaMinVolume * 0.8);
            bool shortTrap = sellerRatio >= 0.28
                          && sellerDistTicks >= 2
                          && trappedSeller >= 50
                          && snap.Delta < 0
                          && snap.Close >= snap.Open - V250RobustVe15 * TickSize
                          && (c.VolumeSurpriseZ >= -0.5 || Math.Abs(snap.Delta) >= DeltaMinVolume * 0.8);

            // Traps on both sides at once cancel out. Trapped buyers map to side -1 and trapped
            // sellers to +1; the side is the direction the reclaim and flow checks below look for.
            int currentTrapSide = longTrap && !shortTrap ? -1
                                : shortTrap && !longTrap ? 1
                                : 0;

            // V2.65: trapped-inventory as a lifecycle, not a one-bar side-effect.
            // BuyByPrice/SellByPrice here are trade-volume by price within the
            // source bar.
            double currentTrapRatio = currentTrapSide < 0 ? callerRatio
                                    : currentTrapSide > 0 ? sellerRatio
                                    : 0;
            double currentTrapDistanceTicks = currentTrapSide < 0 ? callerDistTicks
                                          : currentTrapSide > 0 ? sellerDistTicks
                                          : 0;
            double currentTrapVolume = currentTrapSide < 0 ? trappedCaller
                                     : currentTrapSide > 0 ? trappedSeller
                                     : 0;

            // Bars without a trap leave an open candidate untouched, so it can still confirm or
            // close below.
            if (currentTrapSide != 0)
            {
                // A first trap, or a trap on the opposite side, starts a fresh candidate; an open
                // opposite candidate is first logged as rejected with the move it made so far.
                if (v262TrapCandidateSide == 0 || v262TrapCandidateSide != currentTrapSide)
                {
                    if (v262TrapCandidateSide != 0)
                        V265WriteTrapReason(snap, "REJECTED", "INVENTORY_RECOVERED", v262TrapCandidateSide, v263TrapCandidateStartBar, v263TrapCandidateStartPrice, Math.Max(0, snap.BarIndex - v263TrapCandidateStartBar), v262TrapCandidateSide * (snap.Close - v263TrapCandidateStartPrice) / TickSize, false, false, v265TrapCandidatePeakRatio, v265TrapCandidatePeakDistance, v262TrapCandidateVolume);
                    V265ClearTrapCandidate();
                    v265TrapCandidateId++;
                    v262TrapCandidateSide = currentTrapSide;
                    v262TrapCandidateBars = 1;
                    v262TrapCandidateVolume = currentTrapVolume;
                    v262TrapCandidateDistanceTicks = currentTrapDistanceTicks;
                    // Start bar and start close are the reference for duration and move in every
                    // later evaluation of this candidate.
                    v263TrapCandidateStartBar = snap.BarIndex;
                    v263TrapCandidateStartPrice = snap.Close;
                    v265TrapCandidateLastEvidenceBar = snap.BarIndex;
                    v265TrapCandidatePeakRatio = currentTrapRatio;
                    v265TrapCandidatePeakDistance = currentTrapDistanceTicks;
                    V265WriteTrapReason(snap, "CANDIDATE_START", "CANDIDATE", currentTrapSide, v263TrapCandidateStartBar, v263TrapCandidateStartPrice, 0, 0, false, false, currentTrapRatio, currentTrapDistanceTicks, currentTrapVolume);
                }
                else
                {
                    // Same-side evidence extends the candidate: volume accumulates while distance
                    // and ratio keep their peaks, and the start bar and start price stay fixed.
                    v262TrapCandidateBars++;
                    v262TrapCandidateVolume += currentTrapVolume;
                    v262TrapCandidateDistanceTicks = Math.Max(v262TrapCandidateDistanceTicks, currentTrapDistanceTicks);
                    v265TrapCandidateLastEvidenceBar = snap.BarIndex;
                    v265TrapCandidatePeakRatio = Math.Max(v265TrapCandidatePeakRatio, currentTrapRatio);
                    v265TrapCandidatePeakDistance = Math.Max(v265TrapCandidatePeakDistance, currentTrapDistanceTicks);
                }
            }

            int side = v262TrapCandidateSide;
            // Zero on the start bar, so confirmation needs at least one later bar; -1 when there
            // is no candidate or no recorded start bar.
            int durationBars = side != 0 && v263TrapCandidateStartBar >= 0 ? snap.BarIndex - v263TrapCandidateStartBar : -1;
            // Signed ticks moved in the candidate's direction since its start close. Example: side
            // +1, start 100.00, close 100.75, TickSize 0.25 gives 3.
            double moveBeforeConfirm = side != 0 && !double.IsNaN(v263TrapCandidateStartPrice)
                                     ? side * (snap.Close - v263TrapCandidateStartPrice) / TickSize
                                     : 0;
            // A reclaim needs the close at least one tick past the start price in the candidate's
            // direction, and the bar itself closing that way (close at or beyond open).
            bool reclaim = side > 0
                         ? snap.Close >= v263TrapCandidateStartPrice + TickSize && snap.Close >= snap.Open
                         : side < 0
                           ? snap.Close <= v263TrapCandidateStartPrice - TickSize && snap.Close <= snap.Open
                           : false;
            // Uses the latest graded response only when it was on the candidate's side and at
            // least weak.
            bool oppositeResponse = side != 0
                                  && c.LastResponseEventSide == side
                                  && (c.LastResponseState == "STRONG_RESPONSE" || c.LastResponseState == "WEAK_RESPONSE");
            // Bar delta in the candidate's direction of at least the larger of V410BtMinLots and
            // 35% of DeltaMinVolume.
            bool oppositeFlow = side != 0 && Math.Sign(snap.Delta) == side && Math.Abs(snap.Delta) >= Math.Max(V410BtMinLots, DeltaMinVolume * 0.35);
            // Confirmation window: 1 to 6 bars after the start, 1 to 12 ticks of favourable move,
            // a reclaim, and either response or flow support or at least 3 ticks of move. In the
            // example above, 3 ticks with a reclaim is already enough.
            bool confirmed = side != 0
                           && durationBars >= 1
                           && durationBars <= 6
                           && moveBeforeConfirm >= 1
                           && moveBeforeConfirm <= 12
                           && reclaim
                           && (oppositeResponse || oppositeFlow || moveBeforeConfirm >= 3)
                           ;

            string trapReason = "TRAP_REASON_NA";
            bool trapClosed = false;
            // Reasons are tested in order: confirmed, more than 12 ticks already moved, more than
            // 6 ticks against, then past 6 bars; an open candidate otherwise gets a pending reason
            // naming the first unmet condition.
            if (confirmed) { trapReason = "CONFIRMED"; trapClosed = true; }
            else if (side != 0 && moveBeforeConfirm > 12) { trapReason = "PRICE_ALREADY_MOVED"; trapClosed = true; }
            else if (side != 0 && moveBeforeConfirm < -6) { trapReason = "INVENTORY_RECOVERED"; trapClosed = true; }
            else if (side != 0 && durationBars > 6) { trapReason = !reclaim ? "NO_RECLAIM" : !oppositeResponse && !oppositeFlow ? "NO_OPPOSITE_RESPONSE" : "EXPIRED"; trapClosed = true; }
            else if (side != 0) { trapReason = durationBars < 1 ? "INSUFFICIENT_DURATION" : !reclaim ? "NO_RECLAIM" : !oppositeResponse && !oppositeFlow && moveBeforeConfirm < 3 ? "NO_OPPOSITE_RESPONSE" : "PENDING"; }

            c.TrappedInventorySide = side;
            // The reported duration counts the start bar, so it is one more than durationBars.
            c.TrappedInventoryDurationBars = side == 0 ? 0 : durationBars + 1;
            c.TrappedInventoryDistanceTicks = side == 0 ? 0 : v265TrapCandidatePeakDistance;
            c.TrappedInventoryRatio = side == 0 ? 0 : v265TrapCandidatePeakRatio;
            c.TrappedInventoryConfirmed = confirmed;
            c.TrapCandidateBar = v263TrapCandidateStartBar;
            c.TrapConfirmBar = confirmed ? snap.BarIndex : -1;
            c.TrapConfirmDelayBars = confirmed ? durationBars : -1;
            c.TrapMoveBeforeConfirmationTicks = side == 0 ? 0 : moveBeforeConfirm;
            c.TrapResolutionReason = trapReason;
            c.TrapReclaimConfirmed = reclaim;
            c.TrapOppositeResponseConfirmed = oppositeResponse;
            // Example: peak ratio 0.40 (22), peak distance 4 ticks (8), duration 3 (9), reclaim
            // (8) and a matching response (12) sum to 59, then clamped to 0..100. Opposite flow
            // adds 6 only when no response matched.
            double score = c.TrappedInventoryRatio * 55.0
                         + Math.Min(20.0, c.TrappedInventoryDistanceTicks * 2.0)
                         + Math.Min(15.0, Math.Max(0, c.TrappedInventoryDurationBars) * 3.0)
                         + (reclaim ? 8.0 : 0.0)
                         + (oppositeResponse ? 12.0 : oppositeFlow ? 6.0 : 0.0);
            c.TrappedInventoryScore = side == 0 ? 0 : V260Clamp(score, 0, 100);
            if (confirmed)
            {
                c.TrappedInventoryTag = side < 0 ? "TRAPPED_BUYERS_CONFIRMED" : "TRAPPED_SELLERS_CONFIRMED";
                if (V250InsideResearchWindow(snap.Time)) v262ConfirmedTrapRows++;
                V265WriteTrapReason(snap, "CONFIRMED", trapReason, side, v263TrapCandidateStartBar, v263TrapCandidateStartPrice, durationBars, moveBeforeConfirm, reclaim, oppositeResponse, c.TrappedInventoryRatio, c.TrappedInventoryDistanceTicks, v262TrapCandidateVolume);
            }
            else if (side != 0)
                c.TrappedInventoryTag = side < 0 ? "TRAP_CANDIDATE_BUYERS" : "TRAP_CANDIDATE_SELLERS";
            else
                c.TrappedInventoryTag = "TRAPINV_NONE";

            // Rejections log here; a confirmation has already written its row above.
            if (trapClosed && !confirmed)
                V265WriteTrapReason(snap, "REJECTED", trapReason, side, v263TrapCandidateStartBar, v263TrapCandidateStartPrice, durationBars, moveBeforeConfirm, reclaim, oppositeResponse, c.TrappedInventoryRatio, c.TrappedInventoryDistanceTicks, v262TrapCandidateVolume);

            // Any closed candidate is cleared, so the next trap starts a new candidate instead of
            // extending this one.
            if (trapClosed) V265ClearTrapCandidate();
        }

        
        /// <summary>
        /// Get-or-create: a null or empty key shares the NONE entry, and a missing or null stat is
        /// replaced by a new empty one, so callers can add or read without checks.
        /// </summary>
        private V260OnlineStat V260GetStringStat(Dictionary<string,V260OnlineStat> map, string key)
        {
            key = string.IsNullOrEmpty(key) ? "NONE" : key;
            V260OnlineStat s;
            if (!map.TryGetValue(key, out s) || s == null)
            {
                s = new V260OnlineStat();
                map[key] = s;
            }
            return s;
        }

        /// <summary>
        /// Any score below 70, including below 65, falls in S65_69. These strings form part of the
        /// context keys, so changing them separates stored statistics from new ones.
        /// </summary>
        private string V262ResponseScoreBucket(double score)
        {
            if (score >= 90.0) return "S90_PLUS";
            if (score >= 80.0) return "S80_89";
            if (score >= 70.0) return "S70_79";
            return "S65_69";
        }

        /// <summary>
        /// Example: atrTicks 30 reaches 28 but not 40, giving VOL_HIGH.
        /// </summary>
        private string V262ResponseVolatilityBucket(double atrTicks)
        {
            if (atrTicks >= 40.0) return "VOL_EXTREME";
            if (atrTicks >= 28.0) return "VOL_HIGH";
            if (atrTicks >= 16.0) return "VOL_MEDIUM";
            return "VOL_LOW";
        }

        /// <summary>
        /// Returns the expected favourable move in ticks from the most specific online baseline
        /// that has enough samples, then broader baselines, then a heuristic; model and
        /// baselineSamples report which path was taken.
        /// </summary>
        private double V260ExpectedResponseTicks(string code, double score, string session, double atrTicks, out string model, out int baselineSamples, out string scoreBucket, out string volatilityBucket)
        {
            string key = (code ?? "NONE").ToUpperInvariant();
            string sess = string.IsNullOrEmpty(session) ? "TIME_NA" : session.ToUpperInvariant();
            scoreBucket = V262ResponseScoreBucket(score);
            volatilityBucket = V262ResponseVolatilityBucket(atrTicks);
            // This key must match the one V260FinalizeResponses adds samples under, or the context
            // baseline never fills.
            string contextKey = key + "|" + sess + "|" + scoreBucket + "|" + volatilityBucket;

            V260OnlineStat contextStat = V260GetStringStat(v262ExpectedMfeByContext, contextKey);
            V260OnlineStat eventSess = V260GetStringStat(v260ExpectedMfeByEventSession, key + "|" + sess);
            V260OnlineStat eventStat = V260GetStringStat(v260ExpectedMfeByEvent, key);
            double expected = 0.0;
            // Example at atrTicks 20: floor is max(3, 2.4) = 3 and the inner cap max(18, 25) = 25,
            // before the V354ChallengeMinForce limit.
            double floor = Math.Max(3.0, atrTicks * 0.12);
            double cap = Math.Min(V354ChallengeMinForce, Math.Max(18.0, atrTicks * 1.25));

            // The specific context needs 8 samples, the event-session pool 16 and the event pool
            // 24 before their means are used.
            if (contextStat.N >= 8)
            {
                model = "ONLINE_EVENT_SESSION_SCORE_VOL";
                baselineSamples = contextStat.N;
                expected = contextStat.Mean;
                return V260Clamp(expected, floor, cap);
            }

            if (eventSess.N >= 16)
            {
                model = "ONLINE_EVENT_SESSION_MEAN";
                baselineSamples = eventSess.N;
                expected = eventSess.Mean;
                return V260Clamp(expected, floor, cap);
            }

            if (eventStat.N >= 24)
            {
                model = "ONLINE_EVENT_MEAN";
                baselineSamples = eventStat.N;
                expected = eventStat.Mean;
                return V260Clamp(expected, floor, cap);
            }

            // Volatility-aware heuristic cold start. It is deliberately labelled
            // HEURISTIC; exports separate it from samples with true baseline.
            double typical = key.Contains("BIG") || key.Contains("A_") ? 8.0
                            : key.Contains("LADDER") || key.Contains("IMB") ? 8.0
                            : key.Contains("CVD") ? 7.0
                            : key.Contains("SWEEP") || key.Contains("ABS") || key.Contains("AGG") ? 6.0
                            : key.Contains("EXH") ? 5.0
                            : 6.0;
            // The substring tests above run in order and the first hit wins, so any key containing
            // A_ gets 8 even if it also names another family. volScale is atr/20 held to
            // 0.65..1.80; atrTicks 10 gives 0.65.
            double volScale = V260Clamp(atrTicks / 20.0, 0.65, 1.80);
            // Example: typical 7, score 75, atrTicks 20 gives (7 + 10 × V354PersistenceWeight) ×
            // 1.0, then clamped to floor and cap.
            expected = (typical + Math.Max(0.0, score - 65.0) * V354PersistenceWeight) * volScale;
            model = "HEURISTIC_SCORE_VOL_COLD_START";
            // Reports the largest sample count seen, even though none reached its threshold.
            baselineSamples = Math.Max(contextStat.N, Math.Max(eventSess.N, eventStat.N));
            return V260Clamp(expected, floor, cap);
        }

        /// <summary>
        /// Grades each pending response once its 10-bar horizon has passed, or at once when force
        /// is set, then removes it. The loop runs backward so RemoveAt does not skip entries.
        /// </summary>
        private void V260FinalizeResponses(int currentBar, bool force)
        {
            for (int i = v260PendingResponses.Count - 1; i >= 0; i--)
            {
                V260PendingResponse p = v260PendingResponses[i];
                if (p == null) { v260PendingResponses.RemoveAt(i); continue; }
                int age = currentBar - p.SourceBar;
                // Without force, responses younger than 10 bars wait for a later call.
                if (!force && age < 10) continue;
                // Under force a young response is graded on the bars that exist so far, never more
                // than 10.
                int usable = Math.Min(10, Math.Max(0, age));
                double h5 = 0, a5 = 0, g5 = 0, h10 = 0, a10 = 0, g10 = 0;
                double hd = 0, ad = 0, gd = 0;
                int sourceBarsSeen = 0;
                // Each later bar's high and low give favourable and adverse excursions from
                // SourcePrice in ticks, and its close gives the net move, all signed by Side;
                // missing snapshots are counted as gaps.
                for (int k = 1; k <= usable; k++)
                {
                    BarOfSnapshot s = V301GetSnapshot(p.SourceBar + k);
                    if (s == null) continue;
                    sourceBarsSeen++;
                    double favorable = p.Side > 0
                        ? (s.High - p.SourcePrice) / TickSize
                        : (p.SourcePrice - s.Low) / TickSize;
                    double adverse = p.Side > 0
                        ? (p.SourcePrice - s.Low) / TickSize
                        : (s.High - p.SourcePrice) / TickSize;
                    double net = p.Side * (s.Close - p.SourcePrice) / TickSize;
                    // h5/a5/g5 cover the first 3 bars, h10/a10/g10 the first 5, and hd/ad/gd every
                    // usable bar; each g value holds the net close of the last bar reached in its
                    // window.
                    if (k <= 3) { h5 = Math.Max(h5, favorable); a5 = Math.Max(a5, adverse); g5 = net; }
                    if (k <= 5) { h10 = Math.Max(h10, favorable); a10 = Math.Max(a10, adverse); g10 = net; }
                    hd = Math.Max(hd, favorable); ad = Math.Max(ad, adverse); gd = net;
                }
                // Positive deficit means the best favourable move in the first 5 bars fell short
                // of the expectation.
                double deficit = p.ExpectedTicks - h10;
                string state;
                // The first matching branch wins. Example with ExpectedTicks 8: h10 6 and a10 7
                // both reach 6, so TWO_SIDED_VOLATILE is chosen before any strong or failed test.
                if (usable < 10) state = "RESP_CENSORED";
                else if (sourceBarsSeen < usable) state = "RESP_DATA_GAP";
                else if (h10 >= p.ExpectedTicks * 0.75 && a10 >= p.ExpectedTicks * 0.75) state = "TWO_SIDED_VOLATILE";
                else if (a10 >= p.ExpectedTicks && g10 <= -Math.Max(2.0, p.ExpectedTicks * 0.35)) state = "OPPOSITE_RESPONSE";
                else if (h10 < p.ExpectedTicks * 0.5 && g10 <= -2) state = "FAILED_RESPONSE";
                else if (h10 >= p.ExpectedTicks && h10 >= a10 * 1.10 && g10 > 0) state = "STRONG_RESPONSE";
                else if (h10 >= p.ExpectedTicks * 0.5) state = "WEAK_RESPONSE";
                else state = "NO_RESPONSE";

                if (p.InResearchWindow)
                {
                    if (state == "NO_RESPONSE") v260NoResponseRows++;
                    else if (state == "OPPOSITE_RESPONSE") v260OppositeResponseRows++;
                    else if (state == "TWO_SIDED_VOLATILE") v260TwoSidedResponseRows++;
                    else if (state == "FAILED_RESPONSE") v260FailedResponseRows++;
                }
                // The latest graded bar wins; on ties, the entry processed later in this backward
                // loop overwrites.
                int stateBar = p.SourceBar + usable;
                if (stateBar >= v260LastResponseBar)
                {
                    v260LastResponseBar = stateBar;
                    v260LastResponseEventCode = p.EventCode;
                    v260LastResponseEventSide = p.Side;
                    v260LastResponseState = state;
                    v260LastResponseDeficit = deficit;
                }
                // Only complete, gap-free gradings feed the baselines, under keys built the same
                // way V260ExpectedResponseTicks reads them.
                if (state != "RESP_CENSORED" && state != "RESP_DATA_GAP")
                {
                    V260GetStringStat(v260ExpectedMfeByEvent, (p.EventCode ?? "NONE").ToUpperInvariant()).Add(h10);
                    V260GetStringStat(v260ExpectedMfeByEventSession, (p.EventCode ?? "NONE").ToUpperInvariant() + "|" + (p.Session ?? "TIME_NA").ToUpperInvariant()).Add(h10);
                    V260GetStringStat(v262ExpectedMfeByContext, (p.EventCode ?? "NONE").ToUpperInvariant() + "|" + (p.Session ?? "TIME_NA").ToUpperInvariant() + "|" + p.ScoreBucket + "|" + p.VolatilityBucket).Add(h10);
                }
                if (v260ResponseLedgerWriter != null && p.InResearchWindow)
                {
                    // Column order must line up with the ledger header; V225WriteRow receives the
                    // header count to check against.
                    List<string> v = new List<string> {
                        V225ResearchSchemaVersion, v225ResearchRunId, p.Key, p.EpisodeKey,
                        V225T(p.SourceTime), V225D(p.SourceTime), V225I(p.SourceBar), V225I(p.Side),
                        p.EventCode, V225F(p.EventScore), p.ScoreBucket, p.VolatilityBucket,
                        V225F(p.AtrTicks), V225F(p.ExpectedTicks), p.ExpectedModel, V225I(p.ExpectedBaselineSamples),
                        p.SourceQuality, p.Session, p.Regime, p.EdgeTag, p.SequenceTag,
                        V225I(usable), V225I(sourceBarsSeen), V225F(h5), V225F(a5), V225F(g5),
                        V225F(h10), V225F(a10), V225F(g10), V225F(hd), V225F(ad), V225F(gd), V225F(deficit),
                        state,
                        V225F(h10 - 1.0), V225F(h10 - 2.0), V225F(h10 - 4.0),
                        force && usable < 10 ? "TAIL_CENSORED" : "FULL_HORIZON"
                    };
                    V225WriteRow(v260ResponseLedgerWriter, v, v260ResponseLedgerHeaderCount, "V260_RESPONSE");
                    v260ResponseRows++;
                }
                else if (!p.InResearchWindow) v261ResponseOutsideWindowSuppressed++;
                // Every graded response is removed, whether or not a ledger row was written.
                v260PendingResponses.RemoveAt(i);
            }
        }

        private string V260PersistenceBucket(V260CausalSnapshot c)
        {
            if (c == null) return "PERSIST_NA";
            // The 5-bar run is tested before the 3-bar one so the stronger bucket wins; a run side
            // of zero or below reports SELL.
            if (c.DeltaRunLength >= 5 && c.DeltaPersistence5 >= 4) return c.DeltaRunSide > 0 ? "BUY_PERSIST_5P" : "SELL_PERSIST_5P";
            if (c.DeltaRunLength >= 3 && c.DeltaPersistence3 >= 3) return c.DeltaRunSide > 0 ? "BUY_PERSIST_3" : "SELL_PERSIST_3";
            return "FLOW_MIXED";
        }
    }
}
