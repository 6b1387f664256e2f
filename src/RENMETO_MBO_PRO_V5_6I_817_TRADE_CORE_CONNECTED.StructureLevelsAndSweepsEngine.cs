/*
 * Builds price-structure state from each primary bar and turns it into a text panel. S20Bar is the
 * per-bar entry point. It folds the bar into 5m, 15m and 4H aggregates, finds three-bar pivots on
 * the primary series and on closed 15m bars, and marks pivot levels as taken. Taken levels feed a
 * pending sweep tracker, and wick-at-level bars feed a second pending tracker (ELQ). S20Roles then
 * turns the shared s20 state into five buy and sell votes and, near the end of the series, writes
 * s20PanelText. Each step reads state written by earlier steps in the same call, so the call order
 * inside S20Bar matters.
 */
using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Bars before 5 are ignored, and the primary pivot test reads b-6, hence the second return
        /// at 6. The taken checks run before S20M1, so this bar is tested against the pivot known
        /// before it; S20M1 may then set a new pivot for later bars.
        /// </summary>
        private void S20Bar(int b)
        {
            if (b < 5) return;
            double o = S20O(b), h = S20H(b), l = S20L(b), c = S20C(b);
            DateTime bt = V356GCanonicalUtc(BarsArray[0].GetTime(b));
            // endMin is the bar time in whole minutes since S20Epoch; the aggregators treat it as
            // the bar's closing minute.
            long endMin = (long)Math.Round((bt - S20Epoch).TotalMinutes);
            // The day key is the date two hours ahead of the canonical time; a change closes any
            // open 5m or 15m bucket.
            string day = bt.AddHours(2.0).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            bool newDay = day != s20Day;
            if (newDay) s20Day = day;
            S20Agg(s20T5, 5, endMin, newDay, b, o, h, l, c);
            S20Agg(s20T15, 15, endMin, newDay, b, o, h, l, c);
            if (b < 6) return;
            // Each 15m candle closed above is passed to S20On15Closed exactly once, in order;
            // s20Seen15 counts those already handled.
            while (s20Seen15 < s20T15.Count)
            {
                S20On15Closed(s20Seen15);
                s20Seen15++;
            }
            for (int k = 0; k < 3; k++)
            {
                List<S20Level> lv = s20Lv[k];
                for (int i = 0; i < lv.Count; i++)
                {
                    S20Level z = lv[i];
                    // Only untaken levels confirmed on an earlier bar are checked, so a level
                    // cannot be taken on its own confirmation bar.
                    if (z.TakenBar >= 0 || z.ConfBar >= b) continue;
                    // A high level is taken when the high exceeds it by at least 1 S20T unit, a
                    // low level when the low undercuts it by that much; the pending sweep gets the
                    // opposite side.
                    bool bust = z.Kind > 0 ? S20T(h - z.Px) >= 1 : S20T(z.Px - l) >= 1;
                    if (bust) { z.TakenBar = b; s20TakenN[k]++; s20SwpPend.Add(new S20Pend { Bar = b, Side = -z.Kind, Cls = k, Px = z.Px }); }
                }
            }
            // Each primary pivot is swept at most once until S20M1 replaces it; Cls -1 separates
            // these from 15m classes 0 to 2.
            if (!double.IsNaN(s20P1Hi) && !s20P1HiSwept && S20T(h - s20P1Hi) >= 1) { s20P1HiSwept = true; s20SwpPend.Add(new S20Pend { Bar = b, Side = -1, Cls = -1, Px = s20P1Hi }); }
            if (!double.IsNaN(s20P1Lo) && !s20P1LoSwept && S20T(s20P1Lo - l) >= 1) { s20P1LoSwept = true; s20SwpPend.Add(new S20Pend { Bar = b, Side = 1, Cls = -1, Px = s20P1Lo }); }
            S20SwpStep(b, h, l, c);
            S20H4(endMin, o, c);
            S20M1(b);
            S20ElqStep(b, o, h, l, c);
            S20Roles(b, c);
        }
        /// <summary>
        /// Times are closing minutes, so endMin-1 is floored: with tf 15, minutes 1 to 15 fall in
        /// bucket 0. A bucket change or new day closes the open bucket at bar b-1. For example, tf
        /// 5 and endMin 10 give bucket 1, and since 10 % 5 == 0 the bucket closes at b at once.
        /// </summary>
        private void S20Agg(S20Tf T, int tf, long endMin, bool newDay, int b, double o, double h, double l, double c)
        {
            long bucket = S20FloorDiv(endMin - 1, tf);
            if (T.Open && (bucket != T.Bucket || newDay)) { S20Append(T, b - 1); T.Open = false; }
            if (!T.Open) { T.bo = o; T.bh = h; T.bl = l; T.bc = c; T.Bucket = bucket; T.Open = true; }
            else { T.bh = Math.Max(T.bh, h); T.bl = Math.Min(T.bl, l); T.bc = c; }
            // The double modulo keeps the remainder non-negative for negative endMin.
            if ((endMin % tf + tf) % tf == 0) { S20Append(T, b); T.Open = false; }
        }
        /// <summary>
        /// E stores the primary-bar index of each candle's last bar, parallel to O, H, L and C.
        /// </summary>
        private static void S20Append(S20Tf T, int e) { T.O.Add(T.bo); T.H.Add(T.bh); T.L.Add(T.bl); T.C.Add(T.bc); T.E.Add(e); }
        /// <summary>
        /// First records whether candle j traded beyond the current 15m pivots, then tests p = j-3.
        /// Its high must be strictly above the three highs before it and at least the three after
        /// it, mirrored for lows. For example, highs 10, 11, 12, 15, 14, 15, 13 confirm a pivot at
        /// index 3 when j is 6.
        /// </summary>
        private void S20On15Closed(int j)
        {
            List<double> H = s20T15.H, L = s20T15.L;
            S20Push(s20T15Up, !double.IsNaN(s20P15Hi) && S20T(H[j] - s20P15Hi) >= 1);
            S20Push(s20T15Dn, !double.IsNaN(s20P15Lo) && S20T(s20P15Lo - L[j]) >= 1);
            int p = j - 3;
            if (p < 3) return;
            double hp = H[p], lp = L[p];
            bool hOK = true, lOK = true;
            for (int k = p - 3; k < p; k++) { if (!(hp > H[k])) hOK = false; if (!(lp < L[k])) lOK = false; }
            for (int k = p + 1; k <= j; k++) { if (!(hp >= H[k])) hOK = false; if (!(lp <= L[k])) lOK = false; }
            if (hOK) { s20P15Hi = hp; s20P15N++; S20AddLevel(1, p, j, hp); }
            if (lOK) { s20P15Lo = lp; s20P15N++; S20AddLevel(-1, p, j, lp); }
        }
        /// <summary>
        /// True when none of the n 15m candles before p goes beyond px (ties allowed); false when
        /// fewer than n candles exist.
        /// </summary>
        private bool S20Extreme(int kind, int p, double px, int n)
        {
            if (n <= 0 || p - n < 0) return false;
            for (int i = p - n; i < p; i++)
            {
                double v = kind > 0 ? s20T15.H[i] : s20T15.L[i];
                if (kind > 0 ? v > px : v < px) return false;
            }
            return true;
        }
        private void S20AddLevel(int kind, int p, int j, double px)
        {
            // Class 2 means the pivot is the extreme of the prior 40 candles, class 1 of the prior
            // 20, otherwise class 0.
            int cls = S20Extreme(kind, p, px, 40) ? 2 : (S20Extreme(kind, p, px, 20) ? 1 : 0);
            // ConfBar is the primary bar that closed candle j; StartBar is the first primary bar
            // after candle p-1 ended.
            int conf = s20T15.E[j], start = p > 0 ? s20T15.E[p - 1] + 1 : s20T15.E[p];
            if (start > conf) start = conf;
            List<S20Level> L = s20Lv[cls];
            L.Add(new S20Level { Kind = kind, Cls = cls, P = p, ConfBar = conf, StartBar = start, Px = px });
            s20LvN[cls]++;
            S20Cap(L, 16);
        }
        /// <summary>
        /// Walks backward so RemoveAt leaves unvisited entries in place. Pen keeps the deepest push
        /// beyond the level. A close back across the level by at least 1 completes the sweep.
        /// Entries added this bar are checked now. Unresolved entries expire after two bars: one
        /// added at bar 50 is gone at 52.
        /// </summary>
        private void S20SwpStep(int b, double h, double l, double c)
        {
            S20Mark bestB = null, bestS = null;
            for (int i = s20SwpPend.Count - 1; i >= 0; i--)
            {
                S20Pend p = s20SwpPend[i];
                int down = p.Side < 0 ? S20T(h - p.Px) : S20T(p.Px - l);
                if (down > p.Pen) p.Pen = down;
                int rec = p.Side < 0 ? S20T(p.Px - c) : S20T(c - p.Px);
                if (rec >= 1)
                {
                    var m = new S20Mark { Type = 3, Bar = b, Bar0 = p.Bar, Side = p.Side, Cls = p.Cls, Pen = p.Pen, Rec = rec, Px = p.Px };
                    // Only the highest-class completion per side becomes a mark this bar; the
                    // other completions are removed without a mark.
                    if (p.Side > 0) { if (bestB == null || m.Cls > bestB.Cls) bestB = m; }
                    else { if (bestS == null || m.Cls > bestS.Cls) bestS = m; }
                    s20SwpPend.RemoveAt(i);
                }
                else if (b - p.Bar >= 2) s20SwpPend.RemoveAt(i);
            }
            if (bestB != null) { if (bestB.Cls >= 0) s20SwpB++; else s20SwpB1++; s20Swp.Add(bestB); S21OnSwpS(bestB); }
            if (bestS != null) { if (bestS.Cls >= 0) s20SwpS++; else s20SwpS1++; s20Swp.Add(bestS); S21OnSwpS(bestS); }
            S20Cap(s20Swp, 400);
            S20Cap(s20SwpPend, 32);
        }
        /// <summary>
        /// Builds 4H open and close values on a grid shifted 1260 minutes, closing like S20Agg
        /// except that a new day does not close the candle.
        /// </summary>
        private void S20H4(long endMin, double o, double c)
        {
            const long session = 1260;
            long bucket = S20FloorDiv(endMin - 1 - session, 240);
            if (s20H4Open && bucket != s20H4Bucket) S20H4Close();
            if (!s20H4Open) { s20H4O = o; s20H4C = c; s20H4Bucket = bucket; s20H4Open = true; }
            else s20H4C = c;
            if (((endMin - session) % 240 + 240) % 240 == 0) S20H4Close();
        }
        /// <summary>
        /// Index 2 always holds the newest close-minus-open; s20H4N counts filled slots, up to 3.
        /// </summary>
        private void S20H4Close()
        {
            s20H4Body[0] = s20H4Body[1]; s20H4Body[1] = s20H4Body[2];
            s20H4Body[2] = s20H4C - s20H4O;
            if (s20H4N < 3) s20H4N++;
            s20H4Total++;
            s20H4Open = false;
        }
        /// <summary>
        /// Records whether bar b went beyond the current primary pivots, then tests b-3 with the
        /// same strict-left, inclusive-right rule; a new pivot re-arms its swept flag.
        /// </summary>
        private void S20M1(int b)
        {
            S20Push(s20T1Up, !double.IsNaN(s20P1Hi) && S20T(S20H(b) - s20P1Hi) >= 1);
            S20Push(s20T1Dn, !double.IsNaN(s20P1Lo) && S20T(s20P1Lo - S20L(b)) >= 1);
            double hp = S20H(b - 3), lp = S20L(b - 3);
            if (hp > S20H(b - 4) && hp > S20H(b - 5) && hp > S20H(b - 6) && hp >= S20H(b - 2) && hp >= S20H(b - 1) && hp >= S20H(b))
            { s20P1Hi = hp; s20P1N++; s20P1HiSwept = false; }
            if (lp < S20L(b - 4) && lp < S20L(b - 5) && lp < S20L(b - 6) && lp <= S20L(b - 2) && lp <= S20L(b - 1) && lp <= S20L(b))
            { s20P1Lo = lp; s20P1N++; s20P1LoSwept = false; }
        }
        /// <summary>
        /// A candidate is confirmed when a later close clears its bar's high (Side 1) or low (Side
        /// -1) by at least 1. It is dropped on a close beyond the opposite extreme or after three
        /// bars. k &lt;= 0 skips candidates made on this bar.
        /// </summary>
        private void S20ElqStep(int b, double o, double h, double l, double c)
        {
            for (int i = s20ElqPend.Count - 1; i >= 0; i--)
            {
                S20Pend p = s20ElqPend[i];
                int k = b - p.Bar;
                if (k <= 0) continue;
                bool conf = p.Side > 0 ? S20T(c - p.Hi) >= 1 : S20T(p.Lo - c) >= 1;
                bool opp = p.Side > 0 ? S20T(p.Lo - c) >= 1 : S20T(c - p.Hi) >= 1;
                if (conf)
                {
                    if (p.Side > 0) { if (p.Cls >= 0) s20ElqB++; else s20ElqB1++; }
                    else { if (p.Cls >= 0) s20ElqS++; else s20ElqS1++; }
                    s20Elq.Add(new S20Mark { Type = 2, Bar = b, Bar0 = p.Bar, Side = p.Side, Cls = p.Cls, Px = p.Px, Hi = p.Hi, Lo = p.Lo });
                    S20Cap(s20Elq, 400);
                    s20ElqPend.RemoveAt(i);
                }
                else if (opp || k >= 3) s20ElqPend.RemoveAt(i);
            }
            double tp = Math.Max(o, c), bb = Math.Min(o, c);
            int rng = S20T(h - l);
            // Bars with a range under 5 S20T units start no candidate.
            if (rng < 5) return;
            int up = S20T(h - tp), dn = S20T(bb - l);
            // One wick must be at least half the range and longer than the other: a range of 8
            // with an upper wick of 4 and a lower wick of 1 gives zone 1.
            double th = 0.5 * rng;
            int zone = 0;
            if (up >= th && up > dn) zone = 1;
            else if (dn >= th && dn > up) zone = -1;
            if (zone == 0) return;
            int side = zone > 0 ? 1 : -1;
            int bestK = -2; double bestPx = double.NaN;
            // Scans classes 2 down to 0, newest level first, stopping at the first same-side level
            // that was confirmed earlier, is untaken or taken this bar, and lies in the wick.
            for (int cls = 2; cls >= 0 && bestK < -1; cls--)
            {
                List<S20Level> D = s20Lv[cls];
                for (int i = D.Count - 1; i >= 0; i--)
                {
                    S20Level z = D[i];
                    if (z.Kind != side || z.ConfBar >= b) continue;
                    if (z.TakenBar >= 0 && z.TakenBar != b) continue;
                    if (!S20AtLevel(zone, z.Px, h, l, tp, bb)) continue;
                    bestK = cls; bestPx = z.Px;
                    break;
                }
            }
            // With no 15m level found, the primary pivot on that side is used with class -1.
            if (bestK < -1)
            {
                double riv = zone > 0 ? s20P1Hi : s20P1Lo;
                if (!double.IsNaN(riv) && S20AtLevel(zone, riv, h, l, tp, bb)) { bestK = -1; bestPx = riv; }
            }
            if (bestK < -1) return;
            s20ElqPend.Add(new S20Pend { Bar = b, Side = zone, Cls = bestK, Px = bestPx, Hi = h, Lo = l });
            S20Cap(s20ElqPend, 16);
        }
        /// <summary>
        /// The level must lie between the body edge and the bar extreme on the wick side, with each
        /// bound widened by 3 S20T units.
        /// </summary>
        private bool S20AtLevel(int side, double lv, double h, double l, double bTop, double bBot)
        {
            if (side > 0) return S20T(h - lv) >= -3 && S20T(lv - bTop) >= -3;
            return S20T(lv - l) >= -3 && S20T(bBot - lv) >= -3;
        }
        private void S20Roles(int b, double cl)
        {
            // Until at least four 15m, 5m and 4H candles have closed, no alignment or four-vote
            // mark is made.
            bool warm = s20T15.Count >= 4 && s20T5.Count >= 4 && s20H4Total >= 4;
            bool hUp = s20T15Up[0] || s20T15Up[1] || s20T15Up[2];
            bool hDn = s20T15Dn[0] || s20T15Dn[1] || s20T15Dn[2];
            // d15 is +1 when a 15m taken-high slot is set and no taken-low slot is, -1 for the
            // reverse, and otherwise 0, or 0 when there are fewer than two 15m pivots; taking lows
            // is a buy vote.
            int d15 = s20P15N < 2 || hUp == hDn ? 0 : (hUp ? 1 : -1);
            int fc15 = s20T15.Open ? Math.Sign(S20T(s20T15.bc - s20T15.bo)) : 0;
            double bodyNow = s20T15.Open ? s20T15.bc - s20T15.bo : 0;
            int hcount = s20T5.Count;
            double body5 = 0;
            if (hcount >= 3) for (int i = hcount - 3; i < hcount; i++) body5 += s20T5.C[i] - s20T5.O[i];
            int d5 = hcount >= 3 ? Math.Sign(S20T(body5)) : 0;
            bool uUp = s20T1Up[0] || s20T1Up[1] || s20T1Up[2];
            bool uDn = s20T1Dn[0] || s20T1Dn[1] || s20T1Dn[2];
            int du = s20P1N < 2 || uUp == uDn ? 0 : (uUp ? 1 : -1);
            bool hasRiv = !double.IsNaN(s20P1Hi) && !double.IsNaN(s20P1Lo);
            // Gives the sign of the close against the pivot midpoint, computed as twice the offset
            // in ticks and rounded, so an offset of a quarter tick or less counts as 0.
            int tl1 = hasRiv ? Math.Sign((int)Math.Round((2d * cl - s20P1Hi - s20P1Lo) / base.TickSize)) : 0;
            double netH4 = 0;
            for (int i = 3 - s20H4N; i < 3; i++) netH4 += s20H4Body[i];
            int h4d = s20H4N >= 3 ? Math.Sign(S20T(netH4)) : 0;
            int buyP = (d15 < 0 ? 1 : 0) + (fc15 > 0 ? 1 : 0) + (d5 > 0 ? 1 : 0) + (du > 0 ? 1 : 0) + (tl1 > 0 ? 1 : 0);
            int sellP = (d15 > 0 ? 1 : 0) + (fc15 < 0 ? 1 : 0) + (d5 < 0 ? 1 : 0) + (du < 0 ? 1 : 0) + (tl1 < 0 ? 1 : 0);
            // A mark is added only when a five-of-five vote appears and differs from the previous
            // bar's align.
            int align = !warm ? 0 : (buyP == 5 ? 1 : (sellP == 5 ? -1 : 0));
            if (align != 0 && align != s20PrevAlign)
            {
                if (align > 0) s20AlignB++; else s20AlignS++;
                s20LastAlignSide = align; s20LastAlignBar = b;
                s20Align.Add(new S20Mark { Type = 1, Bar = b, Bar0 = b, Side = align });
                S20Cap(s20Align, 400);
            }
            s20PrevAlign = align;
            // Four or more votes on one side with none on the other mark once on the rising edge,
            // skipped when this bar fully aligned on that side.
            int b4 = warm && buyP >= 4 && sellP == 0 ? 1 : 0, s4 = warm && sellP >= 4 && buyP == 0 ? 1 : 0;
            if (b4 == 1 && s20PrevB4 == 0 && align <= 0) { s20Four.Add(new S20Mark { Type = 4, Bar = b, Bar0 = b, Side = 1 }); S20Cap(s20Four, 400); }
            if (s4 == 1 && s20PrevS4 == 0 && align >= 0) { s20Four.Add(new S20Mark { Type = 4, Bar = b, Bar0 = b, Side = -1 }); S20Cap(s20Four, 400); }
            s20PrevB4 = b4; s20PrevS4 = s4;
            // The panel text is rebuilt only for the last three bars of the series.
            if (b < BarsArray[0].Count - 3) return;
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(V259LateMinute);
            sb.Append("Structure (FlowBook)  ").Append(BarsArray[0].GetTime(b).ToString("HH:mm", ci)).Append(warm ? "" : "  warming up");
            sb.Append("\n4H last3:");
            if (s20H4N == 0) sb.Append(" -");
            else for (int i = 3 - s20H4N; i < 3; i++) sb.Append(' ').Append(s20H4Body[i] > 0 ? '+' : (s20H4Body[i] < 0 ? '-' : '='));
            sb.Append("  net ").Append(netH4.ToString("+0.0;-0.0;0.0", ci)).Append(s20H4N < 3 ? " (n<3)" : (h4d > 0 ? " UP" : (h4d < 0 ? " DOWN" : " FLAT")));
            sb.Append("\n15m took: highs ").Append(hUp ? "yes" : "no").Append(" lows ").Append(hDn ? "yes" : "no").Append(d15 < 0 ? " -> SSL (buy side)" : (d15 > 0 ? " -> BSL (sell side)" : ""));
            sb.Append("\n15m forming ").Append(fc15 > 0 ? "UP " : (fc15 < 0 ? "DOWN " : "flat ")).Append(bodyNow.ToString("+0.0;-0.0;0.0", ci)).Append(" | 5m last3 ").Append(body5.ToString("+0.0;-0.0;0.0", ci));
            sb.Append("\n1m took ").Append(du > 0 ? "high" : (du < 0 ? "low" : "none/both")).Append(" | 50% ").Append(hasRiv ? ((s20P1Hi + s20P1Lo) * 0.5).ToString("0.00", ci) : "-").Append(tl1 > 0 ? " above" : (tl1 < 0 ? " below" : ""));
            sb.Append("\nBUY  ").Append(buyP).Append("/5  SELL ").Append(sellP).Append("/5").Append(align > 0 ? "  >> ALIGN BUY" : (align < 0 ? "  >> ALIGN SELL" : "")).Append(align != 0 && h4d == align ? " (4H agrees)" : "");
            // m6 takes the 5m direction when the primary taken vote or the midpoint vote agrees
            // with it.
            int m6 = d5 != 0 && (du == d5 || tl1 == d5) ? d5 : 0;
            sb.Append("\nTF: 4H ").Append(h4d > 0 ? "UP" : (h4d < 0 ? "DOWN" : "-")).Append(" | 5m+1m ").Append(m6 > 0 ? "UP" : (m6 < 0 ? "DOWN" : "mixed"))
              .Append(h4d != 0 && m6 == -h4d ? "  -> CONFLICT: 5m/1m move = elgha, scalp only" : (h4d != 0 && m6 == h4d ? "  -> aligned with 4H" : ""));
            // n5 is the count of closed 15m candles; the newest one is shown.
            int n5 = s20T15.Count;
            if (n5 > 0)
            {
                double body = s20T15.C[n5 - 1] - s20T15.O[n5 - 1];
                int sg = Math.Sign(S20T(body));
                sb.Append("\n15m last closed: ").Append(sg > 0 ? "UP " : (sg < 0 ? "DOWN " : "doji ")).Append(BarsArray[0].GetTime(s20T15.E[n5 - 1]).ToString("HH:mm", ci)).Append(" (").Append(body.ToString("+0.0;-0.0;0.0", ci)).Append(')');
            }
            sb.Append("\nALIGN B ").Append(s20AlignB).Append(" S ").Append(s20AlignS).Append(" | last ").Append(s20LastAlignSide == 0 ? "-" : ((s20LastAlignSide > 0 ? "B " : "S ") + BarsArray[0].GetTime(s20LastAlignBar).ToString("MM-dd HH:mm", ci)));
            // The 1m counters appear only when s20Use1m is set.
            sb.Append("\nSWP-S B ").Append(s20SwpB).Append(" S ").Append(s20SwpS).Append(" | ELQ B ").Append(s20ElqB).Append(" S ").Append(s20ElqS).Append(s20Use1m ? (" | 1m: SWP-S " + (s20SwpB1 + s20SwpS1) + " ELQ " + (s20ElqB1 + s20ElqS1)) : "");
            sb.Append("\n15m lv m/L2/MAJ ").Append(s20LvN[0]).Append('/').Append(s20LvN[1]).Append('/').Append(s20LvN[2]).Append(" taken ").Append(s20TakenN[0]).Append('/').Append(s20TakenN[1]).Append('/').Append(s20TakenN[2]);
            sb.Append("\nresearch aid, not a validated edge");
            if (s20Errors > 0) sb.Append("\nS20 errors ").Append(s20Errors);
            s20PanelText = sb.ToString();
        }
    }
}
