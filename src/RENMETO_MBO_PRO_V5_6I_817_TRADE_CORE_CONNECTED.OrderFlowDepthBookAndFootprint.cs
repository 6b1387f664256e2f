/*
 * Maintains the order-flow depth layer and derives per-bar footprint and research context. Bid and
 * ask depth events update integer-keyed books and per-bar added and removed counters. A refresh
 * summarises the books into a live DOM snapshot, which can be copied per bar and looked up later
 * with a short fallback. Depth books, counters and snapshot maps are read and written under
 * v355dDepthSync. The footprint pass turns a bar's native footprint into a cached per-bar record,
 * live fields and optional tokens that later enrich research candidates. The closed-bar routine
 * updates edge, magnet, acceptance and sequence state and registers candidates near an edge.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // Bar whose depth counters (added/removed/events) are being accumulated.
        private int akOfDomCounterBar = -1;
        // Latest depth summary of the AK order-flow layer (AKOFRefreshDomSnapshot).
        private AKOFDomLiveSnapshot akOfDomLive;

        // ==================== AK vNext helpers ====================
        // The current value when it is a real non-zero number, else the fallback (0 when that is not finite).
        private static double AKVNextSafeNonZero(double value, double fallback)
        {
            // Magnitudes of 1e-6 or less count as zero. For example, (0, NaN) returns 0 and (0, 5)
            // returns 5.
            if (!double.IsNaN(value) && !double.IsInfinity(value) && Math.Abs(value) > 0.000001) return value;
            return double.IsNaN(fallback) || double.IsInfinity(fallback) ? 0.0 : fallback;
        }

        private static long AKVNextSafeNonZeroLong(long value, double fallback)
        {
            if (value != 0) return value;
            // A zero value falls back to the fallback rounded to the nearest long. For example,
            // (0, 12.6) returns 13.
            return double.IsNaN(fallback) || double.IsInfinity(fallback) ? 0L : (long)Math.Round(fallback);
        }

        // True when any depth source (AK book, position book, passive books) holds content.
        private bool AKVNextHasAnyDepthBridge()
        {
            // In realtime this reports no depth until v355dDepthReady is set, even when books
            // already hold levels.
            if (State == State.Realtime && !v355dDepthReady) return false;
            lock (v355dDepthSync)
            {
                return akOfBidDepthBook.Count > 0 || akOfAskDepthBook.Count > 0
                    || akV207BidDepthByPosition.Count > 0 || akV207AskDepthByPosition.Count > 0
                    || (passiveBidBook != null && passiveBidBook.Count > 0)
                    || (passiveAskBook != null && passiveAskBook.Count > 0);
            }
        }

        private void AKVNextAddToken(string name, int side, double price)
        {
            if (string.IsNullOrEmpty(name)) return;
            // Tokens carry the current bar and wall-clock time. The queue keeps only the 200
            // newest.
            akvNextTokens.Enqueue(new AKVNextToken { Name = name, Side = side, Price = price, Bar = CurrentBar, Time = Globals.Now });
            while (akvNextTokens.Count > 200) akvNextTokens.Dequeue();
        }

        // Once per closed primary bar: edge, magnets, acceptance, effort/result and sequence context of
        // the bar (the V202 classifiers), candidate registration and the pending 30-bar outcomes.
        private void AKVNextOnPrimaryBarClosed()
        {
            // Runs once per bar. The last-logged bar is recorded before any work, so a bar whose
            // processing throws is not retried.
            if (!akvNextResearchEnabled || CurrentBar < 0 || CurrentBar == akvNextLastLoggedBar) return;
            akvNextLastLoggedBar = CurrentBar;
            try
            {
                BarOfSnapshot snap = null;
                if (snapshots != null) snapshots.TryGetValue(CurrentBar, out snap);
                // Bar states form a rolling window of the newest 500 bars.
                akvNextBarStates.Enqueue(new AKVNextBarState { Bar = CurrentBar, Open = Open[0], High = High[0], Low = Low[0], Close = Close[0], Volume = Volume[0] });
                while (akvNextBarStates.Count > 500) akvNextBarStates.Dequeue();

                // The edge comes from the unified context only when its tag is a real edge.
                // Otherwise the tag is NO_EDGE and price and distance are NaN.
                if (unifiedContext != null && !V203IsNoEdgeTag(unifiedContext.EdgeTag ?? "NO_EDGE"))
                {
                    akvNextNearestEdgeTag = unifiedContext.EdgeTag;
                    akvNextNearestEdgePrice = unifiedContext.EdgePrice;
                    akvNextNearestEdgeDistanceTicks = Math.Abs(unifiedContext.EdgeDistanceTicks);
                }
                else
                {
                    akvNextNearestEdgeTag = "NO_EDGE";
                    akvNextNearestEdgePrice = double.NaN;
                    akvNextNearestEdgeDistanceTicks = double.NaN;
                }
                // Without a snapshot only the pending outcomes advance. Magnet, acceptance and
                // sequence fields keep the values of an earlier bar.
                if (snap == null) { AKVNextUpdatePendingOutcomes(); return; }

                string mg = V202MagnetMapFull(snap);
                akvNextMainMagnet = V202Field(mg, "Main");
                akvNextMagnetConflict = V202Field(mg, "Conflict");
                string next = V194NextMagnet(snap);
                AKVNextMagnetSplit(V202Field(next, "Above"), out akvNextMagnetAbove, out akvNextMagnetAboveDist);
                AKVNextMagnetSplit(V202Field(next, "Below"), out akvNextMagnetBelow, out akvNextMagnetBelowDist);

                string ac = V202AcceptanceState(snap);
                string evr = V202EffortResultClass(snap);
                string bt = V202BigTradeFinal(snap);
                string lq = V202LiquidityMapFull(snap);
                // The side follows delta and falls back to candle direction. It stays 0 on a flat
                // bar with zero delta.
                int side = Math.Sign(snap.Delta);
                if (side == 0) side = Math.Sign(snap.Close - snap.Open);
                akvNextAcceptanceState = ac;
                akvNextEvrClass10 = evr;
                string seq = V202SequencePrimary(snap, side, bt, lq, ac, evr);
                akvNextSequencePrimary = seq == "BaselineContext" ? "NONE" : seq;

                string edgeKey = akvNextNearestEdgeTag;
                AKVNextEdgeRuntime rt;
                // One runtime per edge tag, NO_EDGE included. Count is the run of consecutive
                // updates in the same acceptance state, so ACCEPT, ACCEPT, REJECT gives 1, 2, then
                // 1.
                if (!akvNextAcceptance.TryGetValue(edgeKey, out rt)) { rt = new AKVNextEdgeRuntime { Tag = edgeKey }; akvNextAcceptance[edgeKey] = rt; }
                rt.Price = akvNextNearestEdgePrice;
                rt.Count = rt.State == ac ? rt.Count + 1 : 1;
                rt.State = ac;
                rt.LastBar = CurrentBar;
                // Pruning starts above 200 tags. It drops tags not updated for more than 500 bars.
                if (akvNextAcceptance.Count > 200)
                    foreach (string k in akvNextAcceptance.Where(x => CurrentBar - x.Value.LastBar > 500).Select(x => x.Key).ToList()) akvNextAcceptance.Remove(k);

                // A sequence at a workable edge becomes a research candidate in the direction it implies.
                bool nearEdge = !double.IsNaN(akvNextNearestEdgeDistanceTicks) && akvNextNearestEdgeDistanceTicks <= 8.0;
                if (akvNextSequencePrimary != "NONE" && nearEdge)
                {
                    // A direction of 0 (no flow side on a plain sequence) registers nothing. The
                    // edge score is clamped to 0..100, or is 0 without context.
                    int dir = AKVNextSequenceSide(seq, ac, side);
                    if (dir != 0)
                        AKVNextRegisterCandidate(akvNextSequencePrimary, dir, unifiedContext != null ? Math.Max(0.0, Math.Min(100.0, unifiedContext.EdgeScore)) : 0.0);
                }
                AKVNextUpdatePendingOutcomes();
            }
            catch (Exception ex) { V237RecordModuleError("AKVNEXT_PRIMARY_BAR", ex); }
        }

        // Fades trade against the attempted direction, continuations with it.
        private static int AKVNextSequenceSide(string seq, string acState, int flowSide)
        {
            // Only the part before '@' is read.
            int at = acState.IndexOf('@');
            string ac = at >= 0 ? acState.Substring(0, at) : acState;
            bool up = ac.IndexOf("_UP", StringComparison.Ordinal) >= 0;
            bool down = ac.IndexOf("_DOWN", StringComparison.Ordinal) >= 0;
            // An explicit _UP/_DOWN in the acceptance state takes priority over the sequence name,
            // and _UP wins if both appear. FAILED flips it, so a state containing _DOWN and FAILED
            // yields +1.
            if (up || down)
            {
                int dir = up ? 1 : -1; // REJECT_UP / REJECT_DOWN name the side the rejection leaves (V202AcceptanceState)
                return ac.IndexOf("FAILED", StringComparison.Ordinal) >= 0 ? -dir : dir;
            }
            // Otherwise sequence names containing Reversal, Fade, Flip or Rejection trade against
            // the flow side, and any other name trades with it.
            bool reversal = seq.IndexOf("Reversal", StringComparison.Ordinal) >= 0 || seq.IndexOf("Fade", StringComparison.Ordinal) >= 0
                || seq.IndexOf("Flip", StringComparison.Ordinal) >= 0 || seq.IndexOf("Rejection", StringComparison.Ordinal) >= 0;
            return reversal ? -flowSide : flowSide;
        }

        // "TAG:12.5" (V194NextMagnet) -> tag and distance in ticks; none found = NONE / NaN.
        private static void AKVNextMagnetSplit(string value, out string tag, out double distTicks)
        {
            tag = "NONE"; distTicks = double.NaN;
            if (string.IsNullOrEmpty(value)) return;
            int c = value.LastIndexOf(':');
            double d;
            // Splits at the last colon. No colon, an empty tag, an unparsable number or a distance
            // of 999999 or more leaves NONE/NaN. For example, "X:999999" yields NONE.
            if (c <= 0 || !double.TryParse(value.Substring(c + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out d) || d >= 999999.0) return;
            tag = value.Substring(0, c);
            distTicks = d;
        }

        // ==================== AK order-flow depth book ====================
        private void AKOFUpdateDepthBook(MarketDepthEventArgs md)
        {
            if (md == null || TickSize <= 0) return;
            // Only bid and ask depth updates are tracked. A zero key is ignored.
            if (md.MarketDataType != MarketDataType.Bid && md.MarketDataType != MarketDataType.Ask) return;
            int key = AKV206DepthKeyFromEvent(md);
            if (key == 0) return;
            lock (v355dDepthSync)
            {
                // Counters are rolled before the change is applied, so the first event of a new
                // bar counts toward that bar.
                AKOFRollDomCounters();
                bool bid = md.MarketDataType == MarketDataType.Bid;
                Dictionary<int, long> book = bid ? akOfBidDepthBook : akOfAskDepthBook;
                long old;
                book.TryGetValue(key, out old);
                // A Remove sets the level to 0, and negative sizes clamp to 0. A level at 0 is
                // deleted rather than stored.
                long now = md.Operation == Operation.Remove ? 0L : Math.Max(0L, md.Volume);
                if (now > 0) book[key] = now; else book.Remove(key);
                // Only the change is counted. For example, old 50 and new 30 add 20 to removed and
                // 0 to added.
                double added = Math.Max(0L, now - old), removed = Math.Max(0L, old - now);
                if (bid) { akOfDomAddedBid += added; akOfDomRemovedBid += removed; }
                else { akOfDomAddedAsk += added; akOfDomRemovedAsk += removed; }
                akOfDomDepthEvents++;
                // Past 400 levels the book is cut back to the 300 best: the highest bid keys or
                // the lowest ask keys.
                if (book.Count > 400)
                {
                    // keep the levels nearest to the inside of the book
                    List<int> keys = bid ? book.Keys.OrderByDescending(k => k).Skip(300).ToList() : book.Keys.OrderBy(k => k).Skip(300).ToList();
                    foreach (int k in keys) book.Remove(k);
                }
                // The best bid and ask are recomputed after every event while the lock is still
                // held.
                AKOFBestOfBook(akOfBidDepthBook, true, out akvNextBestBidPrice, out akvNextBestBidVolume);
                AKOFBestOfBook(akOfAskDepthBook, false, out akvNextBestAskPrice, out akvNextBestAskVolume);
            }
        }

        private void AKOFBestOfBook(Dictionary<int, long> book, bool bid, out double price, out long volume)
        {
            // The best level is the highest positive bid key or the lowest positive ask key. The
            // price is key times TickSize. An empty book gives NaN and 0.
            price = double.NaN; volume = 0;
            bool any = false;
            int best = 0;
            foreach (KeyValuePair<int, long> kv in book)
            {
                if (kv.Value <= 0) continue;
                if (!any || (bid ? kv.Key > best : kv.Key < best)) { best = kv.Key; volume = kv.Value; any = true; }
            }
            if (any) price = best * TickSize;
        }

        // Depth counters accumulate per primary bar.
        private void AKOFRollDomCounters()
        {
            // A negative CurrentBar is clamped to 0. Counters reset only when an event or a
            // refresh first arrives on a new bar.
            int bar = Math.Max(0, CurrentBar);
            if (bar == akOfDomCounterBar) return;
            akOfDomCounterBar = bar;
            akOfDomAddedBid = akOfDomAddedAsk = akOfDomRemovedBid = akOfDomRemovedAsk = 0.0;
            akOfDomDepthEvents = 0;
        }

        // Summary of the AK depth book: top-10 support/pressure, walls, queue imbalance and the
        // liquidity migration of the bar (where resting size was added or pulled).
        private void AKOFRefreshDomSnapshot()
        {
            lock (v355dDepthSync)
            {
                AKOFRollDomCounters();
                // AKOFTop fills shared scratch arrays, so the bid totals must be read before the
                // ask call overwrites them. The wall is the largest size among the top levels, and
                // on ties the first found, the better price, is kept.
                int nb = AKOFTop(akOfBidDepthBook, true);
                double bidDepth = 0, wallBid = 0; int wallBidKey = 0;
                for (int i = 0; i < nb; i++) { bidDepth += akOfTopVolScratch[i]; if (akOfTopVolScratch[i] > wallBid) { wallBid = akOfTopVolScratch[i]; wallBidKey = akOfTopKeyScratch[i]; } }
                int na = AKOFTop(akOfAskDepthBook, false);
                double askDepth = 0, wallAsk = 0; int wallAskKey = 0;
                for (int i = 0; i < na; i++) { askDepth += akOfTopVolScratch[i]; if (akOfTopVolScratch[i] > wallAsk) { wallAsk = akOfTopVolScratch[i]; wallAskKey = akOfTopKeyScratch[i]; } }

                akOfDomSupportVolume = bidDepth;
                akOfDomPressureVolume = askDepth;
                // The migration score is net bid change minus net ask change, as a percentage of
                // all flow. For example, bid +300/-100 and ask +50/-150 give 200 - (-100) = 300
                // over 600, which is 50, tagged LQM_BID_BUILD.
                double netBid = akOfDomAddedBid - akOfDomRemovedBid, netAsk = akOfDomAddedAsk - akOfDomRemovedAsk;
                double flow = akOfDomAddedBid + akOfDomRemovedBid + akOfDomAddedAsk + akOfDomRemovedAsk;
                double mig = netBid - netAsk;
                akOfDomMigrationScore = flow > 0 ? Math.Round(100.0 * mig / flow, 2) : 0.0;
                // At 20 or more the tag is a bid build when net bid grew, else an ask pull. At -20
                // or less it is an ask build when net ask grew, else a bid pull. Bars with no flow
                // get LQM_NA.
                akOfDomMigrationTag = flow <= 0 ? "LQM_NA"
                    : akOfDomMigrationScore >= 20.0 ? (netBid > 0 ? "LQM_BID_BUILD" : "LQM_ASK_PULL")
                    : akOfDomMigrationScore <= -20.0 ? (netAsk > 0 ? "LQM_ASK_BUILD" : "LQM_BID_PULL")
                    : "LQM_BALANCED";

                AKOFDomLiveSnapshot s = new AKOFDomLiveSnapshot();
                s.Bar = Math.Max(0, CurrentBar);
                s.Time = Globals.Now;
                s.DepthEvents = akOfDomDepthEvents;
                s.AddedBid = akOfDomAddedBid; s.AddedAsk = akOfDomAddedAsk;
                s.RemovedBid = akOfDomRemovedBid; s.RemovedAsk = akOfDomRemovedAsk;
                s.MigrationTag = akOfDomMigrationTag; s.MigrationScore = akOfDomMigrationScore;
                s.SupportVolume = bidDepth; s.PressureVolume = askDepth;
                // Queue imbalance runs from -1 (all ask) to +1 (all bid), and is 0 when both sides
                // are empty.
                s.QueueImbalance = bidDepth + askDepth > 0 ? (bidDepth - askDepth) / (bidDepth + askDepth) : 0.0;
                s.OFI = akvNextLastOfiRaw; s.OFIWindow = akvNextOfiWindow;
                s.WallBidPrice = wallBid > 0 ? wallBidKey * TickSize : double.NaN;
                s.WallBidVolume = wallBid;
                // The wall score is 10 times the wall size over the average top-level size. A wall
                // equal to the average scores 10, and one ten times the average scores 100. It is
                // not capped.
                s.WallBidScore = nb > 0 && bidDepth > 0 ? Math.Round(100.0 * wallBid * nb / bidDepth / 10.0, 2) : 0.0;
                s.WallAskPrice = wallAsk > 0 ? wallAskKey * TickSize : double.NaN;
                s.WallAskVolume = wallAsk;
                s.WallAskScore = na > 0 && askDepth > 0 ? Math.Round(100.0 * wallAsk * na / askDepth / 10.0, 2) : 0.0;
                s.PullBid = akOfDomRemovedBid; s.PullAsk = akOfDomRemovedAsk;
                s.StackBid = akOfDomAddedBid; s.StackAsk = akOfDomAddedAsk;
                if (unifiedContext != null)
                {
                    // Reload and spoof fields are filled only when a unified context exists.
                    // Otherwise they keep their defaults.
                    s.ReloadBid = unifiedContext.V106ReloadBid; s.ReloadAsk = unifiedContext.V106ReloadAsk;
                    s.SpoofBid = unifiedContext.V106SpoofRiskBid; s.SpoofAsk = unifiedContext.V106SpoofRiskAsk;
                }
                akOfDomLive = s;
                // The timed history keeps the newest 600 summaries.
                akOfDomSnapshotByTime.Enqueue(s);
                while (akOfDomSnapshotByTime.Count > 600) akOfDomSnapshotByTime.Dequeue();
            }
        }

        // Ten best levels of a side into the scratch arrays (best first); returns the count.
        private int AKOFTop(Dictionary<int, long> book, bool bid)
        {
            int n = 0;
            foreach (KeyValuePair<int, long> kv in book)
            {
                if (kv.Value <= 0) continue;
                // Insertion sort into fixed scratch arrays. pos moves up past every worse kept
                // level, so a level worse than all kept ones on a full array lands past the end
                // and is skipped.
                int pos = n;
                while (pos > 0 && (bid ? kv.Key > akOfTopKeyScratch[pos - 1] : kv.Key < akOfTopKeyScratch[pos - 1])) pos--;
                if (pos >= akOfTopKeyScratch.Length) continue;
                int last = Math.Min(n, akOfTopKeyScratch.Length - 1);
                // Shifts worse entries down one slot and drops the last when the array is full.
                // The count grows only up to the scratch length.
                for (int i = last; i > pos; i--) { akOfTopKeyScratch[i] = akOfTopKeyScratch[i - 1]; akOfTopVolScratch[i] = akOfTopVolScratch[i - 1]; }
                akOfTopKeyScratch[pos] = kv.Key; akOfTopVolScratch[pos] = kv.Value;
                if (n < akOfTopKeyScratch.Length) n++;
            }
            return n;
        }

        // Keeps the latest depth summary as the bar's snapshot (caller holds v355dDepthSync).
        private void AKOFStoreDomSnapshotForBar(int bar)
        {
            AKOFDomLiveSnapshot live = akOfDomLive;
            if (live == null || bar < 0) return;
            // Stores a copy, so later refreshes of the live summary do not change this bar's
            // record. Above 3000 entries, records older than 2000 bars are pruned.
            AKOFDomLiveSnapshot s = live.Copy();
            s.Bar = bar;
            akOfDomSnapshotByBar[bar] = s;
            if (akOfDomSnapshotByBar.Count > 3000)
                foreach (int k in akOfDomSnapshotByBar.Keys.Where(k => k < bar - 2000).ToList()) akOfDomSnapshotByBar.Remove(k);
        }

        // The bar's own depth snapshot, else the nearest earlier one within 5 bars (age = bars back),
        // else the latest live summary when it belongs to this bar; null otherwise.
        private AKOFDomLiveSnapshot AKOFResolveDomSnapshotForBar(int bar, out int ageBars)
        {
            ageBars = -1;
            lock (v355dDepthSync)
            {
                AKOFDomLiveSnapshot s;
                // Checks the bar itself, then up to 5 bars back. ageBars reports how far back the
                // hit was.
                for (int back = 0; back <= 5; back++)
                {
                    if (akOfDomSnapshotByBar.TryGetValue(bar - back, out s) && s != null) { ageBars = back; return s; }
                }
                s = akOfDomLive;
                // The live summary is used only when it was produced on this same bar.
                if (s != null && s.Bar == bar) { ageBars = 0; return s; }
            }
            return null;
        }

        // ==================== AK order-flow footprint intelligence ====================
        private void AKOFUpdateFootprintIntelligenceForBar(int barIndex, bool addFootprintTokens)
        {
            BarOfSnapshot snap;
            if (snapshots == null || !snapshots.TryGetValue(barIndex, out snap) || snap == null) return;
            // Uses the bar's stored native footprint, or builds one when the snapshot has none.
            AKNativeFootprintBarEx fp = snap.NativeFootprint ?? AKNBuildFootprintBarEx(snap, "AKOF");
            AKOFFootprintDomSnapshot o = new AKOFFootprintDomSnapshot();
            o.Bar = barIndex;
            o.SourceBar = snap.BarIndex;
            o.AK_PrimaryFpEvent = string.IsNullOrEmpty(fp.PrimaryEvent) ? "NONE" : fp.PrimaryEvent;
            o.FP_BarPOCPrice = fp.BarPocPrice;
            o.FP_BarPOCVolume = fp.BarPocVolume;
            o.FP_StackedImbBuy = fp.MaxBuyImbalanceStack;
            o.FP_StackedImbSell = fp.MaxSellImbalanceStack;
            o.FP_ImbBuyLevels = fp.BuyImbalanceLevels;
            o.FP_ImbSellLevels = fp.SellImbalanceLevels;
            o.FP_AbsPrice = double.NaN;
            AKNativeFootprintRowEx big = null, absRow = null;
            if (fp.Rows != null)
                foreach (AKNativeFootprintRowEx r in fp.Rows)
                {
                    if (r == null) continue;
                    // FP_HasVol100 and FP_HasVol200 flag any row reaching those totals. big is the
                    // largest row of at least 50, and absRow the largest absorption row; both keep
                    // the earlier row on ties.
                    if (r.Total >= 100) o.FP_HasVol100 = 1.0;
                    if (r.Total >= 200) o.FP_HasVol200 = 1.0;
                    if (r.Total >= 50 && (big == null || r.Total > big.Total)) big = r;
                    if (r.BuyAbsorption) o.FP_AbsBuyLevel++;
                    if (r.SellAbsorption) o.FP_AbsSellLevel++;
                    if ((r.BuyAbsorption || r.SellAbsorption) && (absRow == null || r.Total > absRow.Total)) absRow = r;
                    // A row counts as an iceberg proxy only when it is an absorption row with a
                    // total of at least 50.
                    if (r.BuyAbsorption && r.Total >= 50) o.ICE_BuyProxy++;
                    if (r.SellAbsorption && r.Total >= 50) o.ICE_SellProxy++;
                }
            if (big != null)
            {
                o.FP_HasVol50 = 1.0;
                o.FP_Vol50Side = Math.Sign(big.Delta);
                o.FP_Vol50Price = big.Price;
                o.FP_Vol50Volume = big.Total;
                o.FP_Vol50Delta = big.Delta;
                // The big-volume row is near the edge when it lies within two ticks of the bar's
                // high or low. A tiny epsilon absorbs float error.
                o.FP_Vol50NearEdge = TickSize > 0 && (Math.Abs(fp.High - big.Price) <= 2 * TickSize + 1e-9 || Math.Abs(big.Price - fp.Low) <= 2 * TickSize + 1e-9) ? 1.0 : 0.0;
            }
            else o.FP_Vol50Price = double.NaN;
            if (absRow != null) { o.FP_AbsPrice = absRow.Price; o.FP_AbsVolume = absRow.Total; }

            // The per-bar cache keeps roughly the last 2000 bars once it exceeds 3000.
            akOfSnapshotByBar[barIndex] = o;
            if (akOfSnapshotByBar.Count > 3000)
                foreach (int k in akOfSnapshotByBar.Keys.Where(k => k < barIndex - 2000).ToList()) akOfSnapshotByBar.Remove(k);

            // The live footprint fields mirror whichever bar was processed last. The on-demand
            // call from AKOFAttachResearchFields for an entry bar also overwrites them.
            akOfFpHasVol50 = o.FP_HasVol50; akOfFpVol50Side = o.FP_Vol50Side; akOfFpVol50Price = o.FP_Vol50Price;
            akOfFpVol50Volume = o.FP_Vol50Volume; akOfFpVol50Delta = o.FP_Vol50Delta; akOfFpVol50NearEdge = o.FP_Vol50NearEdge;
            akOfFpHasVol100 = o.FP_HasVol100; akOfFpHasVol200 = o.FP_HasVol200;
            akOfFpBarPocPrice = o.FP_BarPOCPrice; akOfFpBarPocVolume = o.FP_BarPOCVolume;
            akOfFpStackedImbBuy = o.FP_StackedImbBuy; akOfFpStackedImbSell = o.FP_StackedImbSell;
            akOfFpImbBuyLevels = o.FP_ImbBuyLevels; akOfFpImbSellLevels = o.FP_ImbSellLevels;
            akOfFpAbsBuyLevel = o.FP_AbsBuyLevel; akOfFpAbsSellLevel = o.FP_AbsSellLevel;
            akOfFpAbsPrice = o.FP_AbsPrice; akOfFpAbsVolume = o.FP_AbsVolume;
            akOfIceBuyProxy = o.ICE_BuyProxy; akOfIceSellProxy = o.ICE_SellProxy;
            akOfPrimaryFpEvent = o.AK_PrimaryFpEvent;

            if (addFootprintTokens)
            {
                // Tokens are added only when requested. Stacked imbalances need a stack of at
                // least 2, and the absorption token uses the footprint's absorption side.
                if (o.FP_HasVol50 > 0) AKVNextAddToken(o.FP_Vol50Side >= 0 ? "FP_VOL50_BUY" : "FP_VOL50_SELL", o.FP_Vol50Side, o.FP_Vol50Price);
                if (o.FP_StackedImbBuy >= 2) AKVNextAddToken("FP_STACKED_IMB_BUY", 1, fp.ImbalanceZonePrice);
                if (o.FP_StackedImbSell >= 2) AKVNextAddToken("FP_STACKED_IMB_SELL", -1, fp.ImbalanceZonePrice);
                if (o.FP_AbsBuyLevel > 0 || o.FP_AbsSellLevel > 0) AKVNextAddToken("FP_ABSORPTION", fp.AbsorptionSide, o.FP_AbsPrice);
            }
        }

        // Footprint, zone and iceberg-proxy fields of the candidate's entry bar.
        private void AKOFAttachResearchFields(AKVNextCandidate c)
        {
            if (c == null) return;
            AKOFFootprintDomSnapshot o;
            // A missing cache entry is computed on demand without tokens. If the bar has no
            // snapshot, o stays null and the candidate's footprint fields are left unchanged.
            if (!akOfSnapshotByBar.TryGetValue(c.EntryBar, out o) || o == null)
            {
                AKOFUpdateFootprintIntelligenceForBar(c.EntryBar, false);
                akOfSnapshotByBar.TryGetValue(c.EntryBar, out o);
            }
            if (o != null)
            {
                c.FP_HasVol50 = o.FP_HasVol50; c.FP_Vol50Side = o.FP_Vol50Side; c.FP_Vol50Price = o.FP_Vol50Price;
                c.FP_Vol50Volume = o.FP_Vol50Volume; c.FP_Vol50Delta = o.FP_Vol50Delta; c.FP_Vol50NearEdge = o.FP_Vol50NearEdge;
                c.FP_HasVol100 = o.FP_HasVol100; c.FP_HasVol200 = o.FP_HasVol200;
                c.FP_BarPOCPrice = o.FP_BarPOCPrice; c.FP_BarPOCVolume = o.FP_BarPOCVolume;
                c.FP_StackedImbBuy = o.FP_StackedImbBuy; c.FP_StackedImbSell = o.FP_StackedImbSell;
                c.FP_ImbBuyLevels = o.FP_ImbBuyLevels; c.FP_ImbSellLevels = o.FP_ImbSellLevels;
                c.FP_AbsBuyLevel = o.FP_AbsBuyLevel; c.FP_AbsSellLevel = o.FP_AbsSellLevel;
                c.FP_AbsPrice = o.FP_AbsPrice; c.FP_AbsVolume = o.FP_AbsVolume;
                c.ICE_BuyProxy = o.ICE_BuyProxy; c.ICE_SellProxy = o.ICE_SellProxy;
                c.AK_PrimaryFpEvent = o.AK_PrimaryFpEvent;
            }
            BarOfSnapshot snap;
            // Zone fields come only from a stored native footprint. A footprint built on the fly
            // is not consulted here.
            AKNativeFootprintBarEx fp = snapshots != null && snapshots.TryGetValue(c.EntryBar, out snap) && snap != null ? snap.NativeFootprint : null;
            if (fp != null)
            {
                c.IMB_ZoneSide = fp.ImbalanceZoneSide; c.IMB_ZonePrice = fp.ImbalanceZonePrice; c.IMB_ZoneStrength = fp.ImbalanceZoneStrength;
                c.ABS_ZoneSide = fp.AbsorptionSide; c.ABS_ZonePrice = fp.AbsorptionPrice; c.ABS_ZoneStrength = fp.AbsorptionScore;
            }
            // The iceberg proxy score gives 20 per proxy level plus the absorption volume divided
            // by 5, capped at 40, with the total capped at 100. For example, 2 buy and 1 sell
            // proxy levels give 60, and an absorption volume of 250 adds 40, for a score of 100.
            c.ICE_ProxyScore = Math.Min(100.0, (c.ICE_BuyProxy + c.ICE_SellProxy) * 20.0 + (c.FP_AbsVolume > 0 ? Math.Min(40.0, c.FP_AbsVolume / 5.0) : 0.0));
        }
    }
}
