/*
 * Scores the order book around a price, ranks book levels by a priority class, caps and filters
 * MBO scores, draws event triangles, and runs an inferred stop-chain and iceberg-lifecycle engine
 * that reports findings as pulses through V292AddPulse. Book scoring reads the shared
 * v223OrderBookSnapshot and feeds the qualified-location checks. The stop-chain methods share the
 * v308StopChains list and the v308 counters: V308UpdateStopChain runs per aggressive trade print
 * and can end in V308TryStopIntoIce, while V308UpdateStopChainOutcomes and V308UpdateBrokenIce
 * judge chains and icebergs against a close price. The HAF/STW evaluation combines push, reclaim,
 * edge, event and MBO support into one scored result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;

#region FlowBook MBO Pro

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {

        /// <summary>
        /// Splits the scoring book levels within 18 ticks of the price into aligned and opposing
        /// lists. Each list's top three scores are summed with weights 1.00, 0.35 and
        /// V354StructureWeight, and the sum is capped at 100. Example: aligned scores 60, 40 and 20
        /// with a structure weight of 0.2 give 60 + 14 + 4 = 78.
        /// </summary>
        private void V301GetBookContextScores(int side, double referencePrice, out double alignedScore,
            out double opposingScore, out string reason)
        {
            alignedScore = 0.0;
            opposingScore = 0.0;
            reason = "BOOK_NONE";
            // Disabled, side 0 or a bad tick size leaves both scores at zero with reason
            // BOOK_NONE.
            if (!V301UseUnifiedBookContextForMbo || side == 0 || TickSize <= 0) return;
            V224OrderBookSnapshot book = v223OrderBookSnapshot;
            // A degraded or unhealthy MBO feed reports BOOK_UNAVAILABLE rather than BOOK_NONE, so
            // callers can tell it apart from an empty neighbourhood.
            if (book == null || book.Levels == null || book.MboBackpressureDegraded || !book.MboHealthy)
            {
                reason = "BOOK_UNAVAILABLE";
                return;
            }

            // A non-positive reference price falls back to the book's last price; if that is also
            // non-positive, the method returns with BOOK_NONE.
            double px = referencePrice > 0 ? referencePrice : book.LastPrice;
            if (px <= 0) return;
            // Evaluates to a fixed radius of 18 ticks on each side of px.
            double radius = Math.Max(2, 18);
            List<V224BookLevelSnapshot> neighborhood = book.Levels
                .Where(x => x != null && x.Volume > 0 && Math.Abs(x.Price - px) / TickSize <= radius)
                .ToList();
            if (neighborhood.Count == 0) return;

            List<double> aligned = new List<double>();
            List<double> opposing = new List<double>();
            foreach (V224BookLevelSnapshot row in neighborhood)
            {
                // Prefers the score cached by V301PrepareUnifiedLevel and computes it only when
                // the cache holds zero or less.
                double score = row.UnifiedPriorityScore > 0 ? row.UnifiedPriorityScore : V301ComputeUnifiedLevelPriority(row);
                if (score <= 0) continue;
                bool qualified = row.HasQualifiedDisplayedOrder || row.DisplayedOrderCount > 0;
                bool active = V301HasDynamicLevelEvidence(row);
                // A static wall needs a wall flag, a score at or above the static-wall minimum,
                // and volume of at least max(1, V106WallVolume).
                bool staticWall = (row.IsWall || row.IsEdgeWall || row.IsLargeOrderWall)
                    && score >= V303MinimumStaticWallBookScore && !(row.Volume < Math.Max(1, V106WallVolume));
                // When evidence is required, a level passes with any one of three: a qualified
                // displayed order, dynamic evidence or a static wall.
                if (V303RequireQualifiedEvidenceForBookContext && !qualified && !active && !staticWall) continue;

                // For a long side (>0), bid levels are aligned. A vacuum on the opposite book side
                // also counts as aligned instead of opposing.
                bool sameSide = side > 0 ? row.IsBid : !row.IsBid;
                bool vacuumAhead = row.IsVacuum && (side > 0 ? !row.IsBid : row.IsBid);
                if (sameSide || vacuumAhead) aligned.Add(score);
                else opposing.Add(score);
            }
            alignedScore = aligned.Count == 0 ? 0 : Math.Min(100.0,
                aligned.OrderByDescending(x => x).Take(3).Select((x, i) => x * (i == 0 ? 1.00 : i == 1 ? 0.35 : V354StructureWeight)).Sum());
            opposingScore = opposing.Count == 0 ? 0 : Math.Min(100.0,
                opposing.OrderByDescending(x => x).Take(3).Select((x, i) => x * (i == 0 ? 1.00 : i == 1 ? 0.35 : V354StructureWeight)).Sum());
            // Reason is formatted with invariant culture, e.g. "BK=78/30".
            reason = "BK=" + alignedScore.ToString("0", CultureInfo.InvariantCulture) + "/" + opposingScore.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True when the level shows any reload, any iceberg count of any kind, a front-run score
        /// at the threshold, spoof risk or a vacuum.
        /// </summary>
        private bool V301HasDynamicLevelEvidence(V224BookLevelSnapshot row)
        {
            return row != null && (row.IsReload || row.IcebergOrderCount > 0 || row.AggressiveIcebergOrderCount > 0
                || row.TrappedIcebergOrderCount > 0 || row.SyntheticIcebergOrderCount > 0
                || row.FrontRunScore >= V292FrontRunMinScore || row.IsSpoofRisk || row.IsVacuum);
        }

        /// <summary>
        /// Fills a level's derived fields: the qualified-order flag, the largest displayed
        /// quantity, the cached priority score and one class code. The class is taken from the
        /// first matching rule, so trapped icebergs outrank aggressive ones, then plain or
        /// synthetic icebergs, reloads, edge walls, walls, qualified orders, vacuums and spoof
        /// risk.
        /// </summary>
        private void V301PrepareUnifiedLevel(V224BookLevelSnapshot row)
        {
            if (row == null) return;
            row.HasQualifiedDisplayedOrder = row.DisplayOrders != null && row.DisplayOrders.Count > 0;
            // Null order entries count as quantity 0 in the maximum.
            row.QualifiedLargestOrder = row.HasQualifiedDisplayedOrder
                ? row.DisplayOrders.Max(x => x == null ? 0 : x.Quantity)
                : 0;
            row.UnifiedPriorityScore = V301ComputeUnifiedLevelPriority(row);
            if (row.TrappedIcebergOrderCount > 0) row.UnifiedPriorityClass = "TI";
            else if (row.AggressiveIcebergOrderCount > 0) row.UnifiedPriorityClass = "AIB";
            else if (row.IcebergOrderCount > 0 || row.SyntheticIcebergOrderCount > 0) row.UnifiedPriorityClass = "IB";
            else if (row.IsReload) row.UnifiedPriorityClass = "RF";
            else if (row.IsEdgeWall) row.UnifiedPriorityClass = "EW";
            else if (row.IsWall || row.IsLargeOrderWall) row.UnifiedPriorityClass = "W";
            else if (row.HasQualifiedDisplayedOrder) row.UnifiedPriorityClass = "5+";
            else if (row.IsVacuum) row.UnifiedPriorityClass = "VQ";
            else if (row.IsSpoofRisk) row.UnifiedPriorityClass = "SP";
            else row.UnifiedPriorityClass = "NONE";
        }


        /// <summary>
        /// Floor is the larger of the two settings and never below 1; e.g. 60 and 65 give 65.
        /// </summary>
        private double V304EffectiveMboScoreFloor()
        {
            return Math.Max(1, Math.Max(V304MinimumLiveMboScoreFloor, V296MinimumImpactScore));
        }

        /// <summary>
        /// A traditional edge wins outright. Otherwise the book location is checked at the bar
        /// close, and the reason is prefixed with the outcome.
        /// </summary>
        private bool V304HasQualifiedMboLocation(BarOfSnapshot snap, int side, out string reason)
        {
            reason = "NO_LOCATION";
            if (snap == null || side == 0) return false;
            if (V296NearImportantEdge())
            {
                reason = "TRADITIONAL_EDGE";
                return true;
            }
            double alignedScore, opposingScore;
            string bookReason;
            bool bookLocation = V304ResolveQualifiedBookLocation(side, snap.Close, out alignedScore,
                out opposingScore, out bookReason);
            reason = bookLocation ? "QUALIFIED_BOOK_LOCATION|" + bookReason : "NO_QUALIFIED_LOCATION|" + bookReason;
            return bookLocation;
        }

        /// <summary>
        /// Qualifies only when the aligned score reaches 72 and leads the opposing score by the
        /// configured lead, with a negative lead treated as 0. Example: aligned 80 against opposing
        /// 5 with lead 10 qualifies; against opposing 75 it does not.
        /// </summary>
        private bool V304ResolveQualifiedBookLocation(int side, double referencePrice, out double alignedScore,
            out double opposingScore, out string reason)
        {
            alignedScore = 0.0;
            opposingScore = 0.0;
            reason = "BOOK_NONE";
            if (!V304AllowQualifiedBookLocationOnChart || side == 0) return false;
            V301GetBookContextScores(side, referencePrice, out alignedScore, out opposingScore, out reason);
            return alignedScore >= 72.0
                && alignedScore >= opposingScore + Math.Max(0, V304MinimumBookLocationLead);
        }

        /// <summary>
        /// With desaturation off, only a 0–100 clamp applies. Otherwise tier 1 may reach 100 only
        /// with at least 3 components, a response of at least 5 ticks and an opposing score no
        /// higher than V410BtMinLots; else it caps at 95. Tier 2 caps at 89 and any other tier at
        /// 84. Example: raw 97 at tier 2 returns 89.
        /// </summary>
        private double V305CapMboScore(double rawScore, int driverTier, int components,
            double responseTicks, double opposingScore)
        {
            if (!V305DesaturateMboScores) return V296Clamp(rawScore, 0, 100);
            double cap;
            if (driverTier == 1)
                cap = components >= 3 && responseTicks >= 5.0 && opposingScore <= V410BtMinLots ? 100.0 : 95.0;
            else if (driverTier == 2) cap = 89.0;
            else cap = 84.0;
            return V296Clamp(Math.Min(rawScore, cap), 0, 100);
        }

        /// <summary>
        /// Draws one triangle at baseY. When doubled, a second one goes a tick lower for bull or a
        /// tick higher for bear. Tags are built from the prefix, so drawing again with the same
        /// prefix replaces the earlier triangles.
        /// </summary>
        private void V305DrawEventFlash(string prefix, int barsAgo, double baseY, bool bull, Brush mainBrush)
        {
            if (!V305ShowNonMboEventTriangles || barsAgo < 0 || TickSize <= 0) return;

            Brush secondaryBrush = bull ? Brushes.White : Brushes.Gold;
            if (bull)
            {
                Draw.TriangleUp(this, prefix + "_FLASH_A", false, barsAgo, baseY, mainBrush);
                if (V305UseDoubleEventFlash)
                    Draw.TriangleUp(this, prefix + "_FLASH_B", false, barsAgo, baseY - TickSize, secondaryBrush);
            }
            else
            {
                Draw.TriangleDown(this, prefix + "_FLASH_A", false, barsAgo, baseY, mainBrush);
                if (V305UseDoubleEventFlash)
                    Draw.TriangleDown(this, prefix + "_FLASH_B", false, barsAgo, baseY + TickSize, secondaryBrush);
            }
        }

        /// <summary>
        /// A watch marker is for a result that is watch-qualified but not qualified, with a score
        /// in [max(68, watch floor), effective MBO floor). If the effective floor is 68 or lower,
        /// no score fits.
        /// </summary>
        private bool V305IsMboWatchCandidate(V296MboImpactResult r)
        {
            if (!V305ShowMboWatchMarkers || r == null || r.Qualified || !r.WatchQualified) return false;
            return r.Score >= Math.Max(68.0, V305MboWatchScoreFloor) && r.Score < V304EffectiveMboScoreFloor();
        }

        /// <summary>
        /// Maps a driver code to tier 1, 2, 3 or 9, case-insensitively; null becomes "MBO" and
        /// lands in tier 9. V305CapMboScore treats tiers 3 and 9 alike with the 84 cap.
        /// </summary>
        private int V305MboDriverTier(string driver)
        {
            string code = (driver ?? "MBO").ToUpperInvariant();
            if (code == "IB" || code == "TI" || code == "AIB" || code == "PA" || code == "QD" ||
                code == "ID" || code == "IT" || code == "STI" || code == "SH" || code == "BI") return 1;
            if (code == "RF" || code == "AG" || code == "PS" || code == "VQ" || code == "SF" ||
                code == "SC" || code == "QS" || code == "SIB" || code == "IE" || code == "IC") return 2;
            if (code == "FR" || code == "FL" || code == "HT" || code == "BT" || code == "EW" || code == "WB") return 3;
            return 9;
        }

        /// <summary>
        /// Emits one pulse for an iceberg lifecycle event. A non-positive score becomes 55, and
        /// then a per-tag minimum is applied; the score is capped at 100 and the volume floored at
        /// 1.
        /// </summary>
        private void V308EmitIceLifecyclePulse(V292MboLifecycleState life, string code, DateTime now, string reason)
        {
            if (!V308EnableMboEpisodeEngine || !V308EnableNativeIceLifecycle || !V308ShowIceLifecyclePulses || life == null || TickSize <= 0) return;
            string tag = (code ?? "").ToUpperInvariant();
            if (tag.Length == 0) return;
            int pulseSide = life.Side;
            // Exhaustion (IE) and consumption (IC) pulse on the side opposite the iceberg itself.
            if (tag == "IE" || tag == "IC") pulseSide = -life.Side;
            if (pulseSide == 0) return;
            double score = life.Score;
            if (score <= 0) score = 55.0;
            if (tag == "ID") score = Math.Max(score, 72.0);
            else if (tag == "IT") score = Math.Max(score, 74.0);
            else if (tag == "IE") score = Math.Max(score, V354StrongDefense);
            else if (tag == "IC") score = Math.Max(score, 68.0);
            V292AddPulse(tag, pulseSide, life.CurrentPrice, Math.Min(100.0, score), Math.Max(1, life.ConsumedVolume + life.EstimatedExecuted), life.OrderId, reason ?? "ICE_LIFECYCLE", now);
        }

        /// <summary>
        /// Picks the best fresh iceberg episode on the opposite side within maxDist of the chain's
        /// end price. The ranking is max(score, 50) + min(15, consumed × 0.45) + min(10, refills ×
        /// 2.5). Example: score 40, 20 consumed and 2 refills give 50 + 9 + 5 = 64.
        /// </summary>
        private bool V308FindOppositeIceNear(V308StopChainState chain, DateTime now, out V292MboLifecycleState best)
        {
            best = null;
            if (chain == null || TickSize <= 0 || chain.Side == 0) return false;
            int oppSide = -chain.Side;
            // Allows the configured ice-zone ticks, with negatives treated as 0, plus TickSize ×
            // V410PaceQuietSecFrac.
            double maxDist = Math.Max(0, V308StopIntoIceZoneTicks) * TickSize + TickSize * V410PaceQuietSecFrac;
            double ttl = Math.Max(500, V308EpisodeTtlMs);
            double bestScore = 0;
            foreach (V292MboLifecycleState x in V30LifeSnap(1))
            {
                if (x == null || x.Side != oppSide || !V308IsIceEpisode(x)) continue;
                // An entry whose LastUpdateUtc is still DateTime.MinValue skips the age check
                // entirely.
                if (x.LastUpdateUtc != DateTime.MinValue && (now - x.LastUpdateUtc).TotalMilliseconds > ttl) continue;
                if (Math.Abs(x.CurrentPrice - chain.EndPrice) > maxDist) continue;
                double candidateScore = Math.Max(x.Score, 50.0) + Math.Min(15.0, x.ConsumedVolume * 0.45) + Math.Min(10.0, x.RefillCount * 2.5);
                if (candidateScore > bestScore) { bestScore = candidateScore; best = x; }
            }
            return best != null;
        }

        /// <summary>
        /// Normalizes aliases to canonical ice tags; any unrecognized code, including empty or
        /// null, maps to IB.
        /// </summary>
        private string V308IceDriverTag(string code)
        {
            string tag = (code ?? "").ToUpperInvariant();
            if (tag == "ID" || tag == "ICE_D") return "ID";
            if (tag == "IT" || tag == "ICE_T") return "IT";
            if (tag == "IE" || tag == "ICE_E") return "IE";
            if (tag == "IC" || tag == "ICE_C") return "IC";
            if (tag == "SI" || tag == "SIB") return "SIB";
            if (tag == "AIB") return "AIB";
            if (tag == "TI" || tag == "TIB") return "TI";
            if (tag == "IB" || tag == "EIB") return "IB";
            return "IB";
        }

        private bool V308IsIceEpisode(V292MboLifecycleState life)
        {
            return life != null && (life.IsExactRefillIceberg || life.IsAggressiveIceberg || life.IsSyntheticIceberg || life.IsTrapped);
        }

        private bool V308IsIceLifecycleDriver(string code)
        {
            string tag = V308IceDriverTag(code);
            return tag == "ID" || tag == "IT" || tag == "IE" || tag == "IC";
        }

        /// <summary>
        /// ID, IT and all iceberg kinds vote reversal, but IE and IC do not. Unknown codes become
        /// IB and so also vote reversal.
        /// </summary>
        private bool V308LifecycleVoteIsReversal(string code)
        {
            string tag = V308IceDriverTag(code);
            return tag == "ID" || tag == "IT" || tag == "IB" || tag == "SIB" || tag == "AIB" || tag == "TI";
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries; null chains and chains idle beyond
        /// the TTL (at least 500 ms) are dropped.
        /// </summary>
        private void V308PruneStopChains(DateTime now)
        {
            if (v308StopChains.Count == 0) return;
            double ttl = Math.Max(500, V308EpisodeTtlMs);
            for (int i = v308StopChains.Count - 1; i >= 0; i--)
            {
                V308StopChainState st = v308StopChains[i];
                if (st == null || (now - st.LastUtc).TotalMilliseconds > ttl) v308StopChains.RemoveAt(i);
            }
        }

        /// <summary>
        /// Fires at most once per chain, only after confirmation and only when opposite ice is
        /// found. Score is 62 + min(18, vol × 0.45) + min(12, levels × 4) + min(16, ice score ×
        /// 0.16), capped at 100. Example: 30 lots, 3 levels and ice score 80 give 62 + 13.5 + 12 +
        /// 12.8, capped to 100.
        /// </summary>
        private void V308TryStopIntoIce(V308StopChainState chain, DateTime now)
        {
            if (chain == null || chain.StopIntoIcePulsed || !chain.Confirmed) return;
            V292MboLifecycleState ice;
            if (!V308FindOppositeIceNear(chain, now, out ice) || ice == null) return;
            // Setting this flag also makes V308UpdateStopChainOutcomes skip the chain, so a chain
            // ends as stop-into-ice or stop-hold, not both.
            chain.StopIntoIcePulsed = true;
            chain.State = "STOP_INTO_ICE";
            v308StopIntoIceDetected++;
            int struckSide = -chain.Side; // bid eaten by sells = sellers pushed into bid ice
            double sc = Math.Min(100.0, 62.0 + Math.Min(18.0, chain.TotalVolume * 0.45) + Math.Min(12.0, chain.LevelsTouched * 4.0) + Math.Min(16.0, ice.Score * 0.16));
            V292AddPulse("STI", struckSide, ice.CurrentPrice, sc, Math.Max(1, chain.TotalVolume + ice.ConsumedVolume), ice.OrderId, "STOP_CHAIN_INTO_ICEBERG", now);
        }

        /// <summary>
        /// A non-working iceberg episode counts as broken once the close passes through its price,
        /// against its side, by at least max(1, BreakTicks) ticks. It pulses once, on the opposite
        /// side, scored min(100, max(72, score) + min(10, consumed × V354ImpactWeight)).
        /// </summary>
        private void V308UpdateBrokenIce(V292MboLifecycleState life, DateTime now, double closePrice)
        {
            if (!V308EnableMboEpisodeEngine || life == null || life.V308BrokenIcePulsed || TickSize <= 0 || closePrice <= 0) return;
            if (!V308IsIceEpisode(life)) return;
            if (life.IsWorking) return;
            double breakDist = Math.Max(1, V308BrokenIceBreakTicks) * TickSize;
            // Bid ice (side > 0) breaks when the close is at or below price − dist, and ask ice
            // when the close is at or above price + dist; side 0 never breaks.
            bool broken = life.Side > 0 ? closePrice <= life.CurrentPrice - breakDist : life.Side < 0 && closePrice >= life.CurrentPrice + breakDist;
            if (!broken) return;
            life.V308BrokenIcePulsed = true;
            v308BrokenIceDetected++;
            int pulseSide = -life.Side;
            double sc = Math.Min(100.0, Math.Max(72.0, life.Score) + Math.Min(10.0, life.ConsumedVolume * V354ImpactWeight));
            V292AddPulse("BI", pulseSide, life.CurrentPrice, sc, Math.Max(1, life.ConsumedVolume), life.OrderId, life.Side > 0 ? "BID_ICE_BROKEN" : "ASK_ICE_BROKEN", now);
        }

        /// <summary>
        /// Extends the newest matching chain with each aggressive trade print, or starts a new one.
        /// Pruning first keeps an expired chain from being extended.
        /// </summary>
        private void V308UpdateStopChain(V281MboTradePrint tp)
        {
            if (!V308EnableMboEpisodeEngine || !V308EnableInferredStopChain || tp == null || tp.AggressorSide == 0 || TickSize <= 0 || tp.Price <= 0 || tp.Volume <= 0) return;
            DateTime now = tp.TimeUtc;
            V308PruneStopChains(now);
            int side = tp.AggressorSide;
            double gap = Math.Max(V410MB_DELNEW, V308StopChainWindowMs);
            V308StopChainState chain = null;
            // Searches newest first. A chain matches on the same aggressor side and an age within
            // the gap, with price no more than one tick back against the direction. Example: with
            // a buy chain ending at 100.00 and a tick of 0.25, a buy at 99.75 joins while one at
            // 99.50 starts a new chain.
            for (int i = v308StopChains.Count - 1; i >= 0; i--)
            {
                V308StopChainState st = v308StopChains[i];
                if (st == null || st.Side != side) continue;
                double age = (now - st.LastUtc).TotalMilliseconds;
                // A print stamped earlier than the chain's last update gives a negative age and is
                // not joined.
                if (age < 0 || age > gap) continue;
                // Preserve same-direction orientation; filter out deep opposite-side pulls.
                if (side > 0 && tp.Price < st.EndPrice - TickSize) continue;
                if (side < 0 && tp.Price > st.EndPrice + TickSize) continue;
                chain = st;
                break;
            }
            if (chain == null)
            {
                chain = new V308StopChainState
                {
                    Side = side,
                    StartPrice = tp.Price,
                    EndPrice = tp.Price,
                    LowPrice = tp.Price,
                    HighPrice = tp.Price,
                    FirstUtc = now,
                    FirstBar = CurrentBar
                };
                v308StopChains.Add(chain);
            }
            // End price follows the latest print while low and high only widen, so LevelsTouched
            // measures the full span.
            chain.EndPrice = tp.Price;
            chain.LowPrice = double.IsNaN(chain.LowPrice) ? tp.Price : Math.Min(chain.LowPrice, tp.Price);
            chain.HighPrice = double.IsNaN(chain.HighPrice) ? tp.Price : Math.Max(chain.HighPrice, tp.Price);
            chain.LastUtc = now;
            chain.LastBar = CurrentBar;
            chain.TotalVolume += Math.Max(0, tp.Volume);
            chain.VwapNumerator += tp.Price * Math.Max(0, tp.Volume);
            // Levels touched is the ticks spanned plus one; e.g. high 100.50, low 100.00 and tick
            // 0.25 give 3.
            chain.LevelsTouched = TickSize <= 0 ? 1 : Math.Max(1, 1 + (int)Math.Round(Math.Abs(chain.HighPrice - chain.LowPrice) / TickSize));
            // Score is 48 + min(V353SameSideEpisodeTicks, vol × 0.45) + min(18, levels × 5),
            // capped at 100.
            chain.Score = Math.Min(100.0, 48.0 + Math.Min(V353SameSideEpisodeTicks, chain.TotalVolume * 0.45) + Math.Min(18.0, chain.LevelsTouched * 5.0));
            // Confirmation happens once, when both the volume and level minimums (each at least 1)
            // are met, so the counter rises once per chain.
            if (!chain.Confirmed && chain.TotalVolume >= Math.Max(1, V308StopChainMinVolume) && chain.LevelsTouched >= Math.Max(1, V308StopChainMinLevels))
            {
                chain.Confirmed = true;
                chain.State = "STOP_CHAIN";
                v308StopChainsConfirmed++;
            }
            // The SC pulse fires once per chain with the score at confirmation; later prints
            // update the score but do not pulse again.
            if (chain.Confirmed && !chain.StopChainPulsed)
            {
                chain.StopChainPulsed = true;
                V292AddPulse("SC", chain.Side, chain.EndPrice, chain.Score, chain.TotalVolume, "", "INFERRED_STOP_CHAIN", now);
            }
            // Every later print on a confirmed chain retries the ice check until STI fires.
            if (chain.Confirmed) V308TryStopIntoIce(chain, now);
        }

        /// <summary>
        /// A confirmed chain with no hold or STI yet is marked held once the close moves at least
        /// max(1, HoldTicks) ticks beyond its end price in the chain's direction. It pulses SH with
        /// the chain score plus 8, capped at 100. Iterates over a copy of the list.
        /// </summary>
        private void V308UpdateStopChainOutcomes(DateTime now, double closePrice)
        {
            if (!V308EnableMboEpisodeEngine || !V308EnableInferredStopChain || TickSize <= 0 || closePrice <= 0) return;
            V308PruneStopChains(now);
            foreach (V308StopChainState chain in v308StopChains.ToList())
            {
                if (chain == null || !chain.Confirmed || chain.StopHoldPulsed || chain.StopIntoIcePulsed) continue;
                double holdDist = Math.Max(1, V308StopHoldConfirmTicks) * TickSize;
                bool held = chain.Side > 0 ? closePrice >= chain.EndPrice + holdDist : closePrice <= chain.EndPrice - holdDist;
                if (!held) continue;
                chain.StopHoldPulsed = true;
                chain.State = "STOP_HOLD";
                v308StopHoldDetected++;
                double sc = Math.Min(100.0, chain.Score + 8.0);
                V292AddPulse("SH", chain.Side, chain.EndPrice, sc, chain.TotalVolume, "", "STOP_CHAIN_HOLD", now);
            }
        }

        /// <summary>
        /// With the near-POC option off, DP display is allowed anywhere. Otherwise it needs a
        /// POC/VAH/VAL edge tag within max(2, V313DDpNearPocTicks) ticks, and a NaN distance or
        /// NO_EDGE fails.
        /// </summary>
        private bool V313DIsDpDisplayLocationOk()
        {
            if (!V313DDisplayDpNearPocOnly) return true;
            if (unifiedContext == null || unifiedContext.EdgeTag == "NO_EDGE" || double.IsNaN(unifiedContext.EdgeDistanceTicks)) return false;
            return V313DIsPocVaEdgeTag(unifiedContext.EdgeTag) && Math.Abs(unifiedContext.EdgeDistanceTicks) <= Math.Max(2, V313DDpNearPocTicks);
        }

        private bool V313DIsPocVaEdgeTag(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return false;
            string u = tag.ToUpperInvariant();
            // Case-insensitive substring test, so any tag containing POC, VAH or VAL matches.
            return u.Contains("POC") || u.Contains("VAH") || u.Contains("VAL");
        }
        /// <summary>
        /// Builds a HAF/STW result. Watch needs a prior push, a reclaim score of 26 or more, the
        /// edge/support gate and a score at the watch threshold. Confirmation further needs a
        /// higher score, a nearby edge, the confirm-support rule, and either MBO support or event
        /// support of at least 22. Code is HAF, STW or NONE.
        /// </summary>
        private V313JHafResult V313JEvaluateHafSide(BarOfSnapshot snap, V238ResearchFeatureSnapshot f, int side)
        {
            V313JHafResult r = new V313JHafResult();
            r.Side = side;
            if (snap == null || f == null || side == 0 || TickSize <= 0) { r.Reason = "NO_DATA"; return r; }
            string edgeTag; double edgeDist;
            r.NearEdge = V313JNearEdge(out edgeTag, out edgeDist);
            r.PriorPushTicks = V313JPriorPushTicks(snap, side);
            r.ReclaimScore = V313JReclaimScore(snap, side);
            bool priorPush = r.PriorPushTicks >= Math.Max(2, V313JHafMinPriorPushTicks);
            bool reclaim = r.ReclaimScore >= 26.0;
            string eventReason; double eventSupport = V313JEventSupportScore(f, side, out eventReason);
            string mboReason; double mboSupport = V313JMboSupportScore(snap, f, side, out mboReason);
            r.EventSupport = eventSupport >= 18.0;
            r.MboSupport = mboSupport >= 18.0;
            bool support = r.MboSupport || r.EventSupport || (eventSupport + mboSupport >= 28.0);
            // With the gate required, both a nearby edge and support are needed; with it off, the
            // gate always passes.
            bool edgeOrSupport = !V313JHafRequireEdgeOrMboOrEvent || (r.NearEdge && support);
            bool confirmMboOk = (r.MboSupport && mboSupport >= 18.0) || (r.EventSupport && eventSupport >= 18.0) || (eventSupport + mboSupport >= 32.0);
            // Push score is 1.65 per tick beyond the minimum, clamped between 0 and
            // V356DMboSameSideEpisodeTicks. Example: minimum 2 and a push of 8 give 9.9 before the
            // clamp.
            double pushScore = V296Clamp((r.PriorPushTicks - Math.Max(2, V313JHafMinPriorPushTicks)) * 1.65, 0, V356DMboSameSideEpisodeTicks);
            // Edge bonus falls 0.38 per unit of edge distance, at most 8 off, and never drops
            // below 6.
            double edgeBonus = r.NearEdge ? Math.Max(6.0, V356DMboSameSideEpisodeTicks - Math.Min(8.0, edgeDist * 0.38)) : 0.0;
            double baseScore = 10.0;
            // Total is base 10 plus push, weighted reclaim, edge bonus and both support scores,
            // clamped to 0–100.
            r.Score = V296Clamp(baseScore + pushScore + r.ReclaimScore * V354DefenseWeight + edgeBonus + eventSupport + mboSupport, 0, 100);
            r.Watch = priorPush && reclaim && edgeOrSupport && r.Score >= Math.Max(V354ChallengeMinForce, V313JStwWatchScore);
            r.Confirmed = r.Watch
                && r.Score >= Math.Max(V313JStwWatchScore, V313JHafConfirmScore)
                && r.NearEdge
                && confirmMboOk
                && (r.MboSupport || eventSupport >= 22.0);
            r.AnchorPrice = snap.Close;
            r.SupportSignature = (r.NearEdge ? edgeTag : "NO_EDGE") + "|" + eventReason + "|" + mboReason;
            r.Code = r.Confirmed ? "HAF" : (r.Watch ? "STW" : "NONE");
            r.Reason = r.Code
                + "|P=" + r.PriorPushTicks.ToString("0.0", CultureInfo.InvariantCulture)
                + "|R=" + r.ReclaimScore.ToString("0", CultureInfo.InvariantCulture)
                + "|E=" + (r.NearEdge ? edgeTag : "NO_EDGE")
                + "|EV=" + eventReason + "|MBO=" + mboReason;
            return r;
        }

        /// <summary>
        /// Adds each same-side event whose score meets the minimum, weighted and capped per term at
        /// V353SameSideEpisodeTicks, plus one delta term. The total is clamped to 34. Example:
        /// absorption 60 at weight 0.2 adds 12 and the tag ABS60.
        /// </summary>
        private double V313JEventSupportScore(V238ResearchFeatureSnapshot f, int side, out string reason)
        {
            reason = "EV_NONE";
            if (f == null || side == 0) return 0;
            double min = Math.Max(1.0, V313JHafEventSupportMinScore);
            double score = 0.0;
            List<string> tags = new List<string>();
            // The delegate updates the captured score and tags, so each call below adds to the
            // same running total.
            Action<string, int, double, double> add = delegate(string tag, int eventSide, double eventScore, double weight)
            {
                if (eventSide == side && eventScore >= min)
                {
                    score += Math.Min(V353SameSideEpisodeTicks, eventScore * weight);
                    tags.Add(tag + eventScore.ToString("0", CultureInfo.InvariantCulture));
                }
            };
            add("AF", f.AggressionFailureSide, f.AggressionFailureScore, V354DefenseWeight);
            add("ABS", f.AbsorptionSide, f.AbsorptionScore, V354ImpactWeight);
            add("REJ", f.RejectionSide, f.RejectionScore, V354StructureWeight);
            add("SWP", f.SweepSide, f.SweepScore, 0.16);
            add("EXH", f.ExhaustionSide, f.ExhaustionScore, V354StructureWeight);
            add("CVD", f.CvdDivergenceSide, f.CvdDivergenceScore, 0.16);
            add("UA", f.UnfinishedAuctionSide, f.UnfinishedAuctionScore, 0.12);
            double dAbs = Math.Abs(f.DeltaBarValue);
            // Delta on the opposite side with a magnitude of at least 50 adds min(16, |d| × 0.06),
            // tagged FD. Delta on the same side needs at least 75 and adds min(10, |d| × 0.04),
            // tagged DF. Only one of the two applies; e.g. 200 opposite adds 12.
            if (dAbs >= 50.0 && f.DeltaBarSide == -side) { score += Math.Min(16.0, dAbs * 0.06); tags.Add("FD" + dAbs.ToString("0", CultureInfo.InvariantCulture)); }
            else if (dAbs >= 75.0 && f.DeltaBarSide == side) { score += Math.Min(10.0, dAbs * 0.04); tags.Add("DF" + dAbs.ToString("0", CultureInfo.InvariantCulture)); }
            // Reason joins the distinct tags with "+", e.g. "ABS60+FD200"; with no tags it stays
            // EV_NONE.
            if (tags.Count > 0) reason = string.Join("+", tags.Distinct());
            return V296Clamp(score, 0, 34.0);
        }
    }
}
#endregion
