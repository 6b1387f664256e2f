/*
 * Builds string columns of the master research row. A DOM diagnostics block reads the depth books
 * under the depth lock together with the bar's DOM snapshot. Fixed header lists name the research
 * DNA and discovery columns. A knowledge-rule block decides whether a bar's setup may go live, and
 * if not, gives the first reason that blocks it. A discovery block turns the bar's evidence into a
 * grouping key. The value methods emit their values in a fixed order, and the discovery values
 * follow AKV216Columns position for position, so moving or adding a value means changing the
 * matching header too.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // ==================== AKV205 DOM diagnostics (columns AK_V207_* / AK_V208_* of the master row) ====================
        private List<string> AKV205DomDiagnosticValues(AKOFDomLiveSnapshot ds)
        {
            // Exactly 34 values are added, matching the capacity: 21 diagnostics followed by 13
            // depth-source fields.
            List<string> v = new List<string>(34);
            int bidN, askN, pbN, paN;
            double top5B = 0, top5A = 0, top10B = 0, top10A = 0;
            // Book counts and top-of-book sums are read inside v355dDepthSync, because both sides
            // use the one shared akOfTopVolScratch buffer.
            lock (v355dDepthSync)
            {
                bidN = akOfBidDepthBook.Count; askN = akOfAskDepthBook.Count;
                pbN = passiveBidBook != null ? passiveBidBook.Count : 0;
                paN = passiveAskBook != null ? passiveAskBook.Count : 0;
                // AKOFTop returns a count nb, and the loop reads the first nb scratch entries: the
                // first five go into the top-5 sum and all of them into the wider sum. The ask
                // call then overwrites the same buffer, so the bid sums must be finished first.
                int nb = AKOFTop(akOfBidDepthBook, true);
                for (int i = 0; i < nb; i++) { top10B += akOfTopVolScratch[i]; if (i < 5) top5B += akOfTopVolScratch[i]; }
                int na = AKOFTop(akOfAskDepthBook, false);
                for (int i = 0; i < na; i++) { top10A += akOfTopVolScratch[i]; if (i < 5) top5A += akOfTopVolScratch[i]; }
            }
            // Queue imbalance is (bid - ask) / (bid + ask): top-five bids of 300 against asks of
            // 100 give (300 - 100) / 400 = 0.5. An empty total gives 0 instead of dividing by
            // zero.
            double qi5 = top5B + top5A > 0 ? (top5B - top5A) / (top5B + top5A) : 0.0;
            double qi10 = top10B + top10A > 0 ? (top10B - top10A) / (top10B + top10A) : 0.0;
            // Snapshot age in milliseconds is floored at 0 if its time is ahead of now. It is NaN
            // with no snapshot or an unset time, and NaN fails the 5000 ms test below, so such a
            // snapshot can never count as DOM_OK.
            double ageMs = ds != null && ds.Time != DateTime.MinValue ? Math.Max(0.0, (NinjaTrader.Core.Globals.Now - ds.Time).TotalMilliseconds) : double.NaN;
            // The snapshot has content if it saw any depth event or a bid or ask wall volume.
            bool content = ds != null && (ds.DepthEvents > 0 || ds.WallBidVolume > 0 || ds.WallAskVolume > 0);
            bool books = bidN > 0 || askN > 0;
            // Content no older than 5000 ms is DOM_OK and older content is DOM_STALE. Without
            // content, any entry in the AKOF or passive books gives BOOK_ONLY, otherwise
            // DOM_EMPTY.
            string health = content ? (ageMs <= 5000 ? "DOM_OK" : "DOM_STALE") : (books || pbN > 0 || paN > 0 ? "BOOK_ONLY" : "DOM_EMPTY");
            v.Add(bidN.ToString(CultureInfo.InvariantCulture));
            v.Add(askN.ToString(CultureInfo.InvariantCulture));
            v.Add(pbN.ToString(CultureInfo.InvariantCulture));
            v.Add(paN.ToString(CultureInfo.InvariantCulture));
            v.Add(AKVNextFmt(top5B)); v.Add(AKVNextFmt(top5A));
            v.Add(AKVNextFmt(top10B)); v.Add(AKVNextFmt(top10A));
            v.Add(AKVNextFmt(qi5)); v.Add(AKVNextFmt(qi10));
            v.Add(AKVNextFmt(akvNextBestBidPrice)); v.Add(AKVNextFmt(akvNextBestAskPrice));
            v.Add(AKVNextFmt(ageMs));
            v.Add(v355dDepthEventsSinceReset.ToString(CultureInfo.InvariantCulture));
            v.Add(ds == null ? "0" : ds.DepthEvents.ToString(CultureInfo.InvariantCulture));
            v.Add(AKVNextFmt(ds == null ? 0.0 : ds.AddedBid + ds.AddedAsk));
            v.Add(AKVNextFmt(ds == null ? 0.0 : ds.RemovedBid + ds.RemovedAsk));
            v.Add(AKVNextFmt(ds == null ? 0.0 : ds.ReloadBid + ds.ReloadAsk));
            // Iceberg proxies are scaled by 25 and capped at 100, so a proxy of 4 or more shows as
            // 100.
            v.Add(AKVNextFmt(Math.Min(100.0, akOfIceBuyProxy * 25.0)));
            v.Add(AKVNextFmt(Math.Min(100.0, akOfIceSellProxy * 25.0)));
            v.Add(health);
            // V208: where the depth of this row comes from.
            string source = content ? "AKOF_BAR_SNAPSHOT" : books ? "AKOF_BOOK" : (pbN > 0 || paN > 0) ? "PASSIVE_BOOK" : "NONE";
            bool realtime = State == State.Realtime;
            v.Add(State.ToString().ToUpperInvariant());
            v.Add(source);
            v.Add(content ? "1" : "0");
            v.Add(content ? "BAR" : books ? "LIVE_BOOK" : "NONE");
            // Reason for missing depth: in realtime it splits on whether depth is ready, and every
            // non-realtime state is labelled historical.
            v.Add(content ? "DEPTH_EVENTS_IN_BAR" : realtime ? (v355dDepthReady ? "NO_DEPTH_EVENT_IN_BAR" : "DEPTH_NOT_READY") : "HISTORICAL_NO_DEPTH");
            v.Add(AKVNextFmt(ageMs));
            v.Add(akOfDomSnapshotByTime.Count.ToString(CultureInfo.InvariantCulture));
            v.Add(akOfDomSnapshotByBar.Count.ToString(CultureInfo.InvariantCulture));
            v.Add(realtime ? "REALTIME_ONLY" : "HISTORICAL_NONE");
            v.Add(akOfDomDepthEvents.ToString(CultureInfo.InvariantCulture));
            // Two flags follow: realtime with depth ready, and non-realtime rows without bar
            // content.
            v.Add(realtime && v355dDepthReady ? "1" : "0");
            v.Add(!realtime && !content ? "1" : "0");
            v.Add(v355dDepthReady ? "1" : "0");
            return v;
        }

        // ==================== AKV214 research DNA header (matches AKV214ResearchDnaValues) ====================
        private static readonly string[] AKV214DnaColumns = new string[]
        {
            "AK_V214_DNA_Version", "AK_V214_SetupFamily", "AK_V214_SetupTierHint", "AK_V214_CandidateDirection",
            "AK_V214_EdgeTag", "AK_V214_EdgeClass", "AK_V214_EdgeTier", "AK_V214_EdgeDistanceBucket",
            "AK_V214_ConfluenceCount", "AK_V214_ConfluenceScore", "AK_V214_LocationFlowClass", "AK_V214_LocationFlowScore",
            "AK_V214_BTBucket", "AK_V214_BTDirection", "AK_V214_BTType", "AK_V214_BTVol200",
            "AK_V214_FpHasVol50", "AK_V214_ImbDominantDirection", "AK_V214_ImbDominantLevels", "AK_V214_HasAbsorption",
            "AK_V214_DomState", "AK_V214_DomOk", "AK_V214_TimePhase", "AK_V214_DayName",
            "AK_V214_MonthPhase", "AK_V214_WeekPhase", "AK_V214_EntryQualityBucket", "AK_V214_SetupScoreBucket",
            "AK_V214_TouchNearWorkable", "AK_V214_DecisionCandidate", "AK_V214_ArmKeyThin", "AK_V214_ArmKeyContext",
            "AK_V214_ArmKeyPriceOnly", "AK_V214_DeferredLabelDue", "AK_V214_VerificationState", "AK_V214_Reserved"
        };

        /// <summary>
        /// A new list copied from the static array is returned, so a caller can extend the header
        /// without changing AKV214DnaColumns.
        /// </summary>
        private List<string> AKV214ResearchDnaHeader()
        {
            return new List<string>(AKV214DnaColumns);
        }

        // ==================== AKV215 knowledge values (columns of AKV215KnowledgeHeader) ====================
        // Rule layer over the bar's setup: core families (tier-A research hint) at a workable edge with an
        // A/A+ elite quality may go live; everything else stays in research with the first blocking reason.
        private List<string> AKV215KnowledgeValues(BarOfSnapshot snap, string setupClass, double setupScore, double eliteQ, int family,
            double paceQ, double iceQuality, string iceTier, double btVol, int btSide, string btClass, double vol50,
            int imbBuy, int imbSell, double absVol, bool hasDepth)
        {
            // Exactly 40 values are added below, in the order of the knowledge header columns.
            List<string> v = new List<string>(40);
            string setup = string.IsNullOrEmpty(setupClass) ? "NONE" : setupClass;
            string fam = AKV214SetupFamily(setup);
            string hint = AKV214SetupTierHint(setup);
            // Elite quality bands: 80 and up is A_PLUS, 65 up to 80 is A, and 50 up to 65 is B.
            // Anything lower, including NaN (which fails every comparison), is RESEARCH_ONLY.
            string tier = eliteQ >= 80.0 ? "A_PLUS" : eliteQ >= 65.0 ? "A" : eliteQ >= 50.0 ? "B" : "RESEARCH_ONLY";
            bool core = hint == "TIER_A_RESEARCH";
            bool blockedFamily = hint == "DISABLED_RESEARCH" || hint == "COLLECT_ONLY";
            string edge = string.IsNullOrEmpty(akvNextNearestEdgeTag) ? "NO_EDGE" : akvNextNearestEdgeTag;
            // An edge is near only with a real tag and a distance of at most 10 ticks; a NaN
            // distance fails the test and leaves the bar mid-air.
            bool edgeNear = edge != "NO_EDGE" && edge != "NA" && akvNextNearestEdgeDistanceTicks <= 10.0;
            int dir = 0;
            // Any exception from the direction lookup becomes "no direction", so the row is still
            // written.
            try { dir = V138CandidateDirection(snap); } catch { dir = 0; }
            // Big-trade volume counts as true evidence only when its class is not a proxy class.
            bool btTrue = btVol > 0 && !AKVNextIsProxyBtClass(btClass);

            // The first failing check names the block, in this order: no setup, blocked family,
            // not a core family, not at an edge, tier below A. For example, a core setup 4 ticks
            // from an edge with eliteQ 70 passes every check and is live; the same bar with eliteQ
            // 60 is blocked as LOW_TIER.
            string block = fam == "NONE" ? "NO_SETUP" : blockedFamily ? "BLOCKED_FAMILY" : !core ? "NOT_CORE_FAMILY"
                : !edgeNear ? "MID_AIR" : (tier != "A_PLUS" && tier != "A") ? "LOW_TIER" : "NONE";
            bool live = block == "NONE";

            var boosts = new List<string>();
            // A true big trade boosts when no direction is known or when it is on the direction's
            // side; on the opposite side it becomes the BT_OPPOSITE penalty instead.
            if (btTrue && (dir == 0 || btSide == dir)) boosts.Add("BT");
            if (vol50 > 0) boosts.Add("VOL50");
            if (Math.Max(imbBuy, imbSell) >= 2) boosts.Add("IMB");
            if (absVol > 0) boosts.Add("ABS");
            if (hasDepth) boosts.Add("DOM");
            if (iceTier == "ELITE" || iceTier == "GOOD") boosts.Add("ICE_" + iceTier);
            var pens = new List<string>();
            if (!edgeNear) pens.Add("MID_AIR");
            if (btTrue && dir != 0 && btSide == -dir) pens.Add("BT_OPPOSITE");
            if (!hasDepth) pens.Add("NO_DEPTH");
            // Each boost adds 5 and each penalty takes 10, clamped to 0..100. eliteQ 70 with BT
            // and DOM boosts and a MID_AIR penalty gives 70 + 10 - 10 = 70.
            double finalScore = Math.Max(0.0, Math.Min(100.0, eliteQ + 5.0 * boosts.Count - 10.0 * pens.Count));

            double close = snap != null ? snap.Close : double.NaN;
            double slTicks = double.NaN, tpTicks = 16.0;
            if (snap != null && TickSize > 0 && dir != 0)
                slTicks = Math.Round((dir > 0 ? close - snap.Low : snap.High - close) / TickSize) + 8.0;
            // Reward to risk uses the fixed 16-tick target. The 10-tick stop above gives 1.6,
            // which is RR_1_2; a stop of 8 ticks or fewer gives RR_2PLUS.
            string rr = double.IsNaN(slTicks) || slTicks <= 0 ? "RR_NA" : tpTicks / slTicks >= 2.0 ? "RR_2PLUS" : tpTicks / slTicks >= 1.0 ? "RR_1_2" : "RR_LT1";
            string ruleId = "KB_" + fam + "_" + tier;

            // Several of the following values are fixed policy text, not per-bar data; their
            // position in the list is their column.
            v.Add("V215_KB_V1");
            v.Add(tier);
            v.Add(live ? "LIVE_ELIGIBLE" : core ? "CORE_RESEARCH" : blockedFamily ? "BLOCKED" : fam == "NONE" ? "NO_SETUP" : "OPEN_RESEARCH");
            v.Add(live ? "1" : "0");
            v.Add(ruleId);
            v.Add(block);
            v.Add(boosts.Count == 0 ? "NONE" : string.Join("+", boosts));
            v.Add(pens.Count == 0 ? "NONE" : string.Join("+", pens));
            v.Add(AKVNextFmt(finalScore));
            v.Add(live ? "LIVE_CANDIDATE" : fam == "NONE" ? "NO_CANDIDATE" : "RESEARCH_CANDIDATE");
            v.Add(core ? fam : "UNVERIFIED");
            v.Add(blockedFamily ? "1" : "0");
            v.Add(fam == "CLEAN_REJECT" ? "1" : "0");
            v.Add(fam == "THREE_DRIVE" ? "1" : "0");
            v.Add(fam == "VWAP_REACTION" ? "1" : "0");
            v.Add(core ? "0" : "1");
            v.Add(btVol <= 0 ? "BT_NOT_REQUIRED" : btTrue ? "BT_TRUE_CONFIRMS" : "BT_PROXY_CONTEXT_ONLY");
            v.Add(edgeNear ? "EDGE_REQUIRED_MET" : "EDGE_REQUIRED_MISSING");
            v.Add(core ? "CLOSE_CONFIRM_AT_EDGE" : "NO_LIVE_ENTRY");
            v.Add("ELITE_Q_GE_65");
            v.Add(edgeNear ? "NONE" : setupScore >= 50.0 ? "HIGH" : "LOW");
            v.Add(!edgeNear && (vol50 > 0 || absVol > 0) ? "1" : "0");
            v.Add(core ? "1" : "0");
            v.Add(hasDepth ? "DOM_CONTEXT_ONLY" : "DOM_NOT_AVAILABLE");
            v.Add("BAR_EXTREME_PLUS_8T");
            v.Add(AKVNextFmt(slTicks));
            v.Add(AKVNextFmt(tpTicks));
            v.Add(rr);
            v.Add(live ? "RENDER_LIVE" : "RENDER_RESEARCH_ONLY");
            v.Add("RESEARCH_" + fam);
            v.Add(live ? "TRADE_" + tier : "NO_TRADE");
            v.Add(live ? "RULES_MET" : block);
            v.Add(string.IsNullOrEmpty(akvNextAcceptanceState) ? "NA" : akvNextAcceptanceState);
            v.Add("1");
            v.Add(core ? "1" : "0");
            // Compact key of family, edge class, big-trade bucket and iceberg tier, joined by '|'.
            v.Add(fam + "|" + AKV214EdgeClass(edge) + "|" + AKV214BTBucket(btVol) + "|" + (iceTier ?? "NA"));
            v.Add(ruleId + ":" + (live ? "ALLOW" : "BLOCK_" + block));
            v.Add(live ? "LIVE" : core ? "FORWARD_TEST" : "DISCOVERY");
            v.Add("V214_DNA");
            v.Add("NO_DATA");
            return v;
        }

        // ==================== AKV216 discovery block ====================
        private static readonly string[] AKV216Columns = new string[]
        {
            "AK_V216_Version", "AK_V216_FamilyCount", "AK_V216_PaceQuality", "AK_V216_IceQuality", "AK_V216_IceTier",
            "AK_V216_EliteQuality", "AK_V216_Evidence", "AK_V216_BTClass", "AK_V216_BTSide", "AK_V216_BTVolume",
            "AK_V216_Vol50", "AK_V216_ImbBuyLevels", "AK_V216_ImbSellLevels", "AK_V216_AbsVolume", "AK_V216_HasDepth",
            "AK_V216_DiscoveryKey", "AK_V216_DiscoveryLane"
        };

        /// <summary>
        /// A fresh copy of AKV216Columns, in the same way as the DNA header.
        /// </summary>
        private List<string> AKV216DiscoveryHeader()
        {
            return new List<string>(AKV216Columns);
        }

        // The bar's evidence families as a key for discovering setups that no rule names yet.
        private List<string> AKV216DiscoveryValues(BarOfSnapshot snap, string setupClass, double setupScore, double eliteQ, int family,
            double paceQ, double iceQuality, string iceTier, double btVol, int btSide, string btClass, double vol50,
            int imbBuy, int imbSell, double absVol, bool hasDepth)
        {
            // Evidence tags are added in a fixed order, so the same evidence always gives the same
            // key string. A proxy big trade is tagged BTP to keep it apart from a true one.
            var ev = new List<string>();
            if (btVol > 0) ev.Add(AKVNextIsProxyBtClass(btClass) ? "BTP" : "BT");
            if (vol50 > 0) ev.Add("V50");
            // Any imbalance level adds a single tag, and a tie goes to the buy side.
            if (Math.Max(imbBuy, imbSell) > 0) ev.Add(imbBuy >= imbSell ? "IMB_B" : "IMB_S");
            if (absVol > 0) ev.Add("ABS");
            if (hasDepth) ev.Add("DOM");
            string evidence = ev.Count == 0 ? "NONE" : string.Join("+", ev);
            string fam = AKV214SetupFamily(string.IsNullOrEmpty(setupClass) ? "NONE" : setupClass);
            string edgeClass = AKV214EdgeClass(string.IsNullOrEmpty(akvNextNearestEdgeTag) ? "NO_EDGE" : akvNextNearestEdgeTag);
            // The lane depends on the evidence family count. With 3 or more and no named setup it
            // is UNNAMED_CONFLUENCE, and with 3 or more and a named setup it is NAMED_CONFLUENCE.
            // A count of 1 or 2 is SPARSE_EVIDENCE, and 0 or below is NO_EVIDENCE.
            string lane = family >= 3 && fam == "NONE" ? "UNNAMED_CONFLUENCE" : family >= 3 ? "NAMED_CONFLUENCE" : family > 0 ? "SPARSE_EVIDENCE" : "NO_EVIDENCE";
            // One value for each AKV216Columns entry, in the same order.
            List<string> v = new List<string>(AKV216Columns.Length);
            v.Add("V216_DISCOVERY_V1");
            v.Add(family.ToString(CultureInfo.InvariantCulture));
            v.Add(AKVNextFmt(paceQ));
            v.Add(AKVNextFmt(iceQuality));
            v.Add(string.IsNullOrEmpty(iceTier) ? "NA" : iceTier);
            v.Add(AKVNextFmt(eliteQ));
            v.Add(evidence);
            v.Add(string.IsNullOrEmpty(btClass) ? "NONE" : btClass);
            v.Add(btSide.ToString(CultureInfo.InvariantCulture));
            v.Add(AKVNextFmt(btVol));
            v.Add(AKVNextFmt(vol50));
            v.Add(imbBuy.ToString(CultureInfo.InvariantCulture));
            v.Add(imbSell.ToString(CultureInfo.InvariantCulture));
            v.Add(AKVNextFmt(absVol));
            v.Add(hasDepth ? "1" : "0");
            // The discovery key joins evidence, edge class and setup-score bucket with '|', so
            // bars with matching evidence at the same kind of edge share a key.
            v.Add(evidence + "|" + edgeClass + "|" + AKV214ScoreBucket(setupScore));
            v.Add(lane);
            return v;
        }
    }
}
