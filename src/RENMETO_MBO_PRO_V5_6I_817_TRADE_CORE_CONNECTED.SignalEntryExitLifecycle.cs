/*
 * Turns a pending trade candidate into a simulated entry, tracks that single open signal bar by
 * bar until stop, target or time exit, and books the result into per-setup, per-tier and per-route
 * statistics and a bar-keyed audit map. The shared fields v216QPendingCandidate and
 * v216QActiveSignal hold at most one candidate and one open trade; a pending candidate is only
 * processed while no signal is active, and finalizing clears the active slot. v216QLastDecision
 * receives a status string at each decision point. In research mode, entries must link to a
 * canonical research candidate and can be blocked by bar/price parity and duplicate-execution
 * checks. The trailing predicates decide how densely research rows are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Called per completed bar; fills, waits on or cancels the pending candidate. Every early
        /// return leaves a WAIT_ or CANCEL_ reason in v216QLastDecision, and only CANCEL paths and
        /// a fill clear v216QPendingCandidate.
        /// </summary>
        private void V237ProcessPendingEntry(BarOfSnapshot snap)
        {
            V216QPendingCandidate pending = v216QPendingCandidate;
            // An open signal blocks any new fill, so entries never overlap; the pending candidate
            // simply waits.
            if (pending == null || snap == null || v216QActiveSignal != null || TickSize <= 0.0)
                return;
            // The fill can only happen on a bar strictly after the confirm bar, never on the
            // confirm bar itself.
            if (snap.BarIndex <= pending.ConfirmBar)
                return;
            // Expiry is inclusive: with ExpireBar 120, bar 120 can still fill and bar 121 cancels.
            if (snap.BarIndex > pending.ExpireBar)
            {
                v216QLastDecision = "CANCEL_PENDING_EXPIRED_" + pending.EntryModel;
                v216QPendingCandidate = null;
                return;
            }

            double entry = double.NaN;
            bool ok = false;
            // In research mode the fill comes only from the canonical candidate's recorded model
            // execution, and the non-research branches below are not used.
            if (EnableResearchMode)
            {
                int canonicalEntryId;
                string canonicalEntryKey;
                V225ResearchCandidate canonicalForEntry = V250FindCanonicalCandidate(pending.CandidateBar,
                    pending.Side, pending.Setup, pending.Frozen, out canonicalEntryId, out canonicalEntryKey);
                bool executableModel;
                int canonicalBar;
                double canonicalPrice;
                // An unsupported model name, such as NEXT_OPEN_CONFIRM, makes the lookup fail, so
                // the candidate keeps waiting here until it expires.
                if (canonicalForEntry == null ||
                    !V250TryGetCanonicalModelExecution(canonicalForEntry, pending.EntryModel, out executableModel, out canonicalBar, out canonicalPrice))
                {
                    v216QLastDecision = "WAIT_CANONICAL_MODEL_LINK_" + pending.EntryModel;
                    return;
                }
                if (!executableModel)
                {
                    v216QLastDecision = "WAIT_CANONICAL_MODEL_TRIGGER_" + pending.EntryModel;
                    return;
                }
                // A canonical fill on an earlier bar has already been missed and the candidate is
                // dropped; a canonical fill on a later bar leaves ok false, so the code falls
                // through to WAIT_PENDING_FILL.
                if (canonicalBar < snap.BarIndex)
                {
                    v216QLastDecision = "CANCEL_STALE_CANONICAL_FILL_" + pending.EntryModel;
                    v216QPendingCandidate = null;
                    return;
                }
                if (canonicalBar == snap.BarIndex && !double.IsNaN(canonicalPrice) && canonicalPrice > 0.0)
                {
                    entry = canonicalPrice;
                    ok = true;
                }
            }
            else if (pending.EntryModel == "BREAK_RETEST_CONFIRM_NEXT_OPEN" ||
                pending.EntryModel == "NEXT_OPEN_CONFIRM")
            {
                // Gap is the open's distance from the confirm close in ticks, for example open
                // 4500.50, confirm close 4500.00, TickSize 0.25 gives 2.0; a missing confirm close
                // counts as no gap.
                double gap = double.IsNaN(pending.ConfirmClose) ? 0.0 : Math.Abs(snap.Open - pending.ConfirmClose) / TickSize;
                // Only a gap strictly above 12 ticks cancels; 12.0 exactly still fills at the
                // open.
                if (gap > 12.0)
                {
                    v216QLastDecision = "CANCEL_PENDING_GAP_" + V225F(Math.Round(gap, 1));
                    v216QPendingCandidate = null;
                    return;
                }
                entry = snap.Open;
                ok = true;
            }
            else if (!double.IsNaN(pending.LimitPrice))
            {
                // A limit is touched when the bar's range includes it, inclusive at both ends.
                bool touched = snap.Low <= pending.LimitPrice && snap.High >= pending.LimitPrice;
                double edgePrice = pending.Frozen == null ? double.NaN : pending.Frozen.EdgePrice;
                // The edge check runs before the touch check, so a bar that touches the limit but
                // closes more than 12 ticks beyond the frozen edge against the side cancels
                // instead of filling. For a long with edge 4500 and TickSize 0.25, a close below
                // 4497 cancels.
                if (!double.IsNaN(edgePrice) &&
                    (pending.Side > 0
                        ? (snap.Close < edgePrice - 12.0 * TickSize)
                        : (snap.Close > edgePrice + 12.0 * TickSize)))
                {
                    v216QLastDecision = "CANCEL_PENDING_EDGE_INVALIDATED";
                    v216QPendingCandidate = null;
                    return;
                }
                if (touched)
                {
                    entry = pending.LimitPrice;
                    ok = true;
                }
            }

            if (!ok)
            {
                v216QLastDecision = "WAIT_PENDING_FILL_" + pending.EntryModel;
                return;
            }

            // Copies the pending candidate into a rule match; the reason is tagged ACTUAL_FILL,
            // and missing route strings default to NONE.
            V216QRuleMatch m = new V216QRuleMatch();
            m.Setup = pending.Setup;
            m.EntryModel = pending.EntryModel;
            m.FillWindowBars = pending.FillWindowBars;
            m.Side = pending.Side;
            m.StopTicks = pending.StopTicks;
            m.TargetTicks = pending.TargetTicks;
            m.HorizonBars = pending.HorizonBars;
            m.DisplayScore = pending.DisplayScore;
            m.Reason = pending.Reason + "|ACTUAL_FILL";
            m.RouteTier = pending.RouteTier ?? "NONE";
            m.RouteCode = pending.RouteCode ?? "NONE";
            m.RoutePriority = pending.RoutePriority;
            m.RouteKey = pending.RouteKey ?? "NONE";
            m.ShadowOnly = false;
            m.VariantGroup = pending.VariantGroup ?? "NONE";
            // The frozen context is cloned so that the entered signal does not share the pending
            // candidate's object.
            m.Frozen = V224CloneFrozenSetup(pending.Frozen);
            int candidateBar = pending.CandidateBar;
            // The pending slot is cleared before entering, so the candidate is consumed even if
            // V216QEnterSignal later blocks the entry.
            v216QPendingCandidate = null;
            V216QEnterSignal(m, candidateBar, snap.BarIndex, entry, snap);
        }
        /// <summary>
        /// Looks up the candidate link map for the setup's canonical family and side at each
        /// related bar: the candidate bar, the frozen trigger bar, a non-negative confirm bar and a
        /// non-negative feature-snapshot bar. The out values are filled from the first entry that
        /// parses even when the method then returns false.
        /// </summary>
        private bool V250HasExactCandidateLink(int candidateBar, int side, string setup, V224FrozenSetupContext frozen,
            out int candidateId, out string candidateKey)
        {
            candidateId = -1;
            candidateKey = "NO_CANDIDATE_LINK";
            string family = V229CanonicalSetupFamily(setup);
            // A setup that maps to family NONE, or side 0, can never link.
            if (family == "NONE" || side == 0)
                return false;

            List<int> barCandidates = new List<int>();
            barCandidates.Add(candidateBar);
            if (frozen != null)
            {
                barCandidates.Add(frozen.TriggerBar);
                if (frozen.ConfirmBar >= 0)
                    barCandidates.Add(frozen.ConfirmBar);
                if (frozen.V238 != null && frozen.V238.BarIndex >= 0)
                    barCandidates.Add(frozen.V238.BarIndex);
            }

            foreach (int barCandidate in barCandidates.Distinct())
            {
                string linked;
                if (!v226CandidateLinkMap.TryGetValue(V227CandidateLinkKey(barCandidate, side, family), out linked))
                    continue;
                if (string.IsNullOrEmpty(linked))
                    continue;
                // Link values are stored as "id|key"; "12|ABC" yields id 12 and key ABC. An empty
                // id (split 0), a missing separator or a non-numeric id skips to the next bar.
                int split = linked.IndexOf('|');
                int parsedCandidateId;
                if (split <= 0 || !int.TryParse(linked.Substring(0, split), out parsedCandidateId))
                    continue;
                candidateId = parsedCandidateId;
                candidateKey = linked.Substring(split + 1);
                // The first parseable link decides the result; no later bar is tried even if this
                // key's family does not match.
                return V229FamilyFromCandidateKey(candidateKey) == family;
            }
            return false;
        }

        /// <summary>
        /// Returns null unless an exact link exists. It then prefers the pending research candidate
        /// with the same id and key, compared ordinally, and otherwise falls back to the nearest
        /// candidate by created bar.
        /// </summary>
        private V225ResearchCandidate V250FindCanonicalCandidate(int candidateBar, int side, string setup, V224FrozenSetupContext frozen,
            out int candidateId, out string candidateKey)
        {
            candidateId = -1;
            candidateKey = "NO_CANDIDATE_LINK";
            if (!V250HasExactCandidateLink(candidateBar, side, setup, frozen, out candidateId, out candidateKey))
                return null;

            V225ResearchCandidate exact = null;
            for (int i = 0; i < v225PendingCandidates.Count; i++)
            {
                V225ResearchCandidate c = v225PendingCandidates[i];
                if (c == null || c.Id != candidateId || !string.Equals(c.Key, candidateKey, StringComparison.Ordinal))
                    continue;
                exact = c;
                break;
            }
            if (exact != null)
                return exact;

            // The fallback ignores id and key and matches only side and canonical family; ties on
            // distance go to the later created bar, for example candidateBar 100 with candidates
            // created at 98 and 102 picks 102.
            string family = V229CanonicalSetupFamily(setup);
            V225ResearchCandidate best = null;
            int bestDist = int.MaxValue;
            int bestCreated = int.MinValue;
            for (int i = 0; i < v225PendingCandidates.Count; i++)
            {
                V225ResearchCandidate c = v225PendingCandidates[i];
                if (c == null) continue;
                if (c.Side != side) continue;
                if (V229CanonicalSetupFamily(c.Family) != family) continue;
                int dist = Math.Abs(c.CreatedBar - candidateBar);
                if (best == null || dist < bestDist || (dist == bestDist && c.CreatedBar > bestCreated))
                {
                    best = c;
                    bestDist = dist;
                    bestCreated = c.CreatedBar;
                }
            }
            return best;
        }

        /// <summary>
        /// Maps an entry model name, case-insensitively, to the trigger flag, entry bar and entry
        /// price the research candidate recorded for that model. Nine names are supported; any
        /// other name, a null model or a null candidate returns false with the defaults false, -1
        /// and NaN.
        /// </summary>
        private bool V250TryGetCanonicalModelExecution(V225ResearchCandidate c, string entryModel,
            out bool triggered, out int modelEntryBar, out double modelEntryPrice)
        {
            triggered = false;
            modelEntryBar = -1;
            modelEntryPrice = double.NaN;
            if (c == null)
                return false;
            string model = (entryModel ?? "NONE").ToUpperInvariant();
            if (model == "MICRO_PULLBACK_8T")
            {
                triggered = c.MicroPullback8Triggered;
                modelEntryBar = c.MicroPullback8EntryBar;
                modelEntryPrice = c.MicroPullback8EntryPrice;
            }
            else if (model == "EDGE_RECLAIM_HALFBACK")
            {
                triggered = c.ReclaimHalfbackTriggered;
                modelEntryBar = c.ReclaimHalfbackEntryBar;
                modelEntryPrice = c.ReclaimHalfbackEntryPrice;
            }
            else if (model == "MICRO_PULLBACK_5T")
            {
                triggered = c.MicroPullback5Triggered;
                modelEntryBar = c.MicroPullback5EntryBar;
                modelEntryPrice = c.MicroPullback5EntryPrice;
            }
            else if (model == "MICRO_PULLBACK_3T")
            {
                triggered = c.MicroPullback3Triggered;
                modelEntryBar = c.MicroPullback3EntryBar;
                modelEntryPrice = c.MicroPullback3EntryPrice;
            }
            else if (model == "BREAK_RETEST_CONFIRM_NEXT_OPEN")
            {
                triggered = c.BreakRetestNextOpenTriggered;
                modelEntryBar = c.BreakRetestNextOpenEntryBar;
                modelEntryPrice = c.BreakRetestNextOpenEntryPrice;
            }
            else if (model == "EDGE_RECLAIM_NEXT_OPEN")
            {
                triggered = c.EdgeReclaimNextOpenTriggered;
                modelEntryBar = c.EdgeReclaimNextOpenEntryBar;
                modelEntryPrice = c.EdgeReclaimNextOpenEntryPrice;
            }
            else if (model == "BREAK_RETEST_LIMIT_ACTUAL")
            {
                triggered = c.BreakRetestTriggered;
                modelEntryBar = c.BreakRetestEntryBar;
                modelEntryPrice = c.BreakRetestEntryPrice;
            }
            else if (model == "EDGE_TOUCH_LIMIT_ACTUAL")
            {
                triggered = c.RetestTriggered;
                modelEntryBar = c.RetestEntryBar;
                modelEntryPrice = c.RetestEntryPrice;
            }
            else if (model == "CONFIRM_BREAK_1T")
            {
                triggered = c.BreakTriggered;
                modelEntryBar = c.BreakEntryBar;
                modelEntryPrice = c.BreakEntryPrice;
            }
            else
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Builds the dedupe key episode|model|Bbar|Pticks, using the candidate key when there is
        /// no episode key. For example, episode E, model MICRO_PULLBACK_5T, bar 120 and price
        /// 4500.25 with TickSize 0.25 give E|MICRO_PULLBACK_5T|B120|P18001.
        /// </summary>
        private string V250CanonicalExecutionId(V225ResearchCandidate c, string entryModel, int entryBar, double entryPrice)
        {
            if (c == null)
                return "NONE";
            // The price is rounded to whole ticks, half away from zero, so prices that differ by
            // less than half a tick share an id; a NaN price or a non-positive TickSize becomes
            // long.MinValue.
            long priceTicks = TickSize > 0.0 && !double.IsNaN(entryPrice)
                ? (long)Math.Round(entryPrice / TickSize, MidpointRounding.AwayFromZero)
                : long.MinValue;
            return (c.EpisodeKey ?? c.Key ?? "NO_EPISODE") + "|" + (entryModel ?? "NONE") + "|B" + entryBar.ToString() +
                "|P" + priceTicks.ToString();
        }
        /// <summary>
        /// Compares an actual entry with the canonical model execution. It returns true only when
        /// the bar matches exactly, the price is within tolerance, and neither the execution id nor
        /// the episode+side key has been executed before. Status names the first failing check, in
        /// that order.
        /// </summary>
        private bool V250ResolveEntryParity(V216QRuleMatch match, int candidateBar, int entryBar, double entry,
            out int candidateId, out string candidateKey, out string executionId,
            out bool modelTriggered, out int modelEntryBar, out double modelEntryPrice,
            out bool barParity, out bool priceParity, out string status)
        {
            candidateId = -1;
            candidateKey = "NO_CANDIDATE_LINK";
            executionId = "NONE";
            modelTriggered = false;
            modelEntryBar = -1;
            modelEntryPrice = double.NaN;
            barParity = false;
            priceParity = false;
            status = "NO_CANDIDATE";

            V225ResearchCandidate canonical = V250FindCanonicalCandidate(candidateBar, match.Side, match.Setup, match.Frozen,
                out candidateId, out candidateKey);
            if (canonical == null)
                return false;
            if (!V250TryGetCanonicalModelExecution(canonical, match.EntryModel, out modelTriggered, out modelEntryBar, out modelEntryPrice))
            {
                status = "MODEL_NOT_SUPPORTED";
                return false;
            }
            if (!modelTriggered)
            {
                status = "MODEL_NOT_TRIGGERED";
                return false;
            }

            barParity = entryBar == modelEntryBar;
            // Price parity is measured in ticks against V250EntryPriceParityToleranceTicks; with
            // tolerance 1 and TickSize 0.25, an entry of 4500.25 against a model price of 4500.00
            // is 1 tick and passes.
            priceParity = TickSize > 0.0 && !double.IsNaN(modelEntryPrice) &&
                Math.Abs(entry - modelEntryPrice) / TickSize <= V250EntryPriceParityToleranceTicks;
            // The id is built from the model's bar and price, not the actual fill, so executions
            // that match within tolerance dedupe to the same id.
            executionId = V250CanonicalExecutionId(canonical, match.EntryModel, modelEntryBar, modelEntryPrice);
            // This key must equal the one V216QEnterSignal derives from the execution id, or
            // episode dedupe will not match.
            string episodeSideKey = (canonical.EpisodeKey ?? canonical.Key ?? "NO_EPISODE") + "|" + canonical.Side.ToString();
            if (!barParity)
                status = "ENTRY_BAR_MISMATCH";
            else if (!priceParity)
                status = "ENTRY_PRICE_MISMATCH";
            else if (v250ExecutedCanonicalIds.Contains(executionId))
                status = "DUPLICATE_CANONICAL_EXECUTION";
            else if (v250ExecutedEpisodeKeys.Contains(episodeSideKey))
                status = "DUPLICATE_EPISODE_EXECUTION";
            else
                status = "EXACT_MODEL_PARITY";

            return barParity && priceParity && !v250ExecutedCanonicalIds.Contains(executionId) &&
                !v250ExecutedEpisodeKeys.Contains(episodeSideKey);
        }
        /// <summary>
        /// Opens the single active signal. It rejects a null match, side 0, a non-positive entry or
        /// TickSize; in research mode it also applies quality, link and parity gates. It then
        /// builds the record, audits the ENTRY and draws the panel marker.
        /// </summary>
        private void V216QEnterSignal(V216QRuleMatch match, int candidateBar, int entryBar, double entry, BarOfSnapshot entrySnap)
        {
            if (match == null || match.Side == 0 || entry <= 0.0 || TickSize <= 0.0)
                return;

            int candidateId = -1;
            string candidateKey = "NO_CANDIDATE_LINK";
            string executionId = "NONE";
            bool modelTriggered = false;
            int modelEntryBar = -1;
            double modelEntryPrice = double.NaN;
            bool barParity = false;
            bool priceParity = false;
            string parityStatus = "NOT_CHECKED";
            if (EnableResearchMode)
            {
                V238ResearchFeatureSnapshot feature = match.Frozen == null ? null : match.Frozen.V238;
                // Research entries need the frozen feature snapshot to report aligned source
                // quality of at least 2 and at least one aligned true event.
                if (feature == null || !V238QualityAtLeast(feature.AlignedSourceQuality, 2) ||
                    feature.AlignedTrueEventCount <= 0)
                {
                    v216QLastDecision = "V250_BLOCK_ENTRY_Q0_OR_PROXY_ONLY";
                    return;
                }
                int entryLinkId;
                string entryLinkKey;
                if (!V250HasExactCandidateLink(candidateBar, match.Side, match.Setup, match.Frozen, out entryLinkId, out entryLinkKey))
                {
                    v216QLastDecision = "V250_BLOCK_ENTRY_NO_EXACT_CANDIDATE_LINK";
                    return;
                }
                bool parityOk = V250ResolveEntryParity(match, candidateBar, entryBar, entry,
                    out candidateId, out candidateKey, out executionId, out modelTriggered,
                    out modelEntryBar, out modelEntryPrice, out barParity, out priceParity, out parityStatus);
                // When V250RequireCanonicalParity is off, a failed parity check does not block:
                // the entry proceeds with its status recorded, and nothing is added to the dedupe
                // sets.
                if (V250RequireCanonicalParity && !parityOk)
                {
                    v250EntryParityBlock++;
                    v216QLastDecision = "V250_BLOCK_" + parityStatus;
                    return;
                }
                if (parityOk)
                {
                    v250EntryParityPass++;
                    // Recording the execution id here makes later entries with the same canonical
                    // execution fail parity as duplicates.
                    v250ExecutedCanonicalIds.Add(executionId);
                    string episodeSideKey = executionId;
                    // Rebuilds the episode+side key by cutting the execution id at "|model|B" and
                    // appending the side, so E|MODEL|B120|P18001 with side 1 becomes E|1, the same
                    // form V250ResolveEntryParity checks. If the marker is not found after
                    // position 0, the whole execution id is stored.
                    int markerIndex = episodeSideKey.IndexOf("|" + (match.EntryModel ?? "NONE") + "|B", StringComparison.Ordinal);
                    if (markerIndex > 0)
                        episodeSideKey = episodeSideKey.Substring(0, markerIndex) + "|" + match.Side.ToString();
                    v250ExecutedEpisodeKeys.Add(episodeSideKey);
                }
            }

            V301LiveSignalRecord r = new V301LiveSignalRecord();
            // Signal ids come from a running counter, incremented after each assignment.
            r.SignalId = v223NextSignalId++;
            r.BarIndex = entryBar;
            r.CandidateBar = candidateBar;
            r.EntryBar = entryBar;
            r.Side = match.Side;
            r.Setup = match.Setup;
            r.EntryModel = match.EntryModel ?? "NONE";
            r.RouteTier = match.RouteTier ?? "LEGACY";
            r.RouteCode = match.RouteCode ?? "NONE";
            r.RoutePriority = match.RoutePriority;
            r.RouteKey = match.RouteKey ?? "NONE";
            r.EntryPrice = entry;
            r.StopTicks = match.StopTicks;
            r.TargetTicks = match.TargetTicks;
            r.HorizonBars = match.HorizonBars;
            // A fixed cost of 4 ticks per trade is charged later in R as 4 divided by StopTicks.
            r.CostTicks = 4;
            r.Score = match.DisplayScore;
            r.Reason = match.Reason;
            r.CanonicalCandidateId = candidateId;
            r.CanonicalCandidateKey = candidateKey;
            r.CanonicalExecutionId = executionId;
            r.ModelTriggered = modelTriggered;
            r.ModelEntryBar = modelEntryBar;
            r.ModelEntryPrice = modelEntryPrice;
            r.EntryBarParity = barParity;
            r.EntryPriceParity = priceParity;
            r.EntryParityStatus = parityStatus;
            r.Frozen = V224CloneFrozenSetup(match.Frozen);
            V263AssignTradeEntryPath(r);
            r.Resolved = false;
            // From here the trade is live; V216QResolveActiveOnCompletedBar manages it until
            // V216QFinalizeSignal clears this field.
            v216QActiveSignal = r;
            V224RecordSignalAudit(r, "ENTRY", entryBar);
            v216QEntryCount++;
            // Counts open trades per setup; V216QFinalizeSignal decrements it, floored at zero.
            if (!v301OpenBySetup.ContainsKey(r.Setup)) v301OpenBySetup[r.Setup] = 0;
            v301OpenBySetup[r.Setup]++;

            // Stop and target are placed on opposite sides according to Side; a long at 4500 with
            // 8 stop ticks, 16 target ticks and TickSize 0.25 has its stop at 4498 and its target
            // at 4504.
            double stop = entry - r.Side * r.StopTicks * TickSize;
            double target = entry + r.Side * r.TargetTicks * TickSize;
            BarOfSnapshot entrySnapForPanel = entrySnap;
            // When no entry bar snapshot is passed in, it is looked up by bar index, and drawing
            // is skipped if none is found.
            if (entrySnapForPanel == null)
                entrySnapForPanel = V301GetSnapshot(entryBar);
            if (v301ShowLiveSignals && entrySnapForPanel != null)
                V301DrawLiveSignal(entrySnapForPanel, r.Side, r.Setup, r.EntryModel, entry, stop, target, r.Score, r.StopTicks, r.TargetTicks);
            v216QLastDecision = "OPEN_" + V301ShortSetup(r.Setup) + "_" + r.EntryModel;
        }
        /// <summary>
        /// Called per completed bar from the entry bar onward. It updates the maximum favorable and
        /// adverse excursion in ticks, then exits on stop, target or holding horizon.
        /// </summary>
        private void V216QResolveActiveOnCompletedBar(BarOfSnapshot snap)
        {
            V301LiveSignalRecord r = v216QActiveSignal;
            if (r == null || r.Resolved || snap == null || snap.BarIndex < r.EntryBar || TickSize <= 0.0)
                return;
            double favorable, adverse;
            if (r.Side > 0)
            {
                favorable = (snap.High - r.EntryPrice) / TickSize;
                adverse = (r.EntryPrice - snap.Low) / TickSize;
            }
            else
            {
                favorable = (r.EntryPrice - snap.Low) / TickSize;
                adverse = (snap.High - r.EntryPrice) / TickSize;
            }
            // Excursions are clamped at zero and kept as running maxima, so a bar that moves only
            // favorably leaves the adverse figure unchanged.
            r.MaxFavorableTicks = Math.Max(r.MaxFavorableTicks, Math.Max(0.0, favorable));
            r.MaxAdverseTicks = Math.Max(r.MaxAdverseTicks, Math.Max(0.0, adverse));
            // The entry bar counts as bar 1, so the bar after entry gives heldBars 2 and a
            // HorizonBars of 2 exits there by time.
            int heldBars = snap.BarIndex - r.EntryBar + 1;

            bool stopHit = V237StopHit(r.Side, r.EntryPrice, r.StopTicks, snap);
            bool targetHit = V237TargetHit(r.Side, r.EntryPrice, r.TargetTicks, snap);
            // The stop is tested first, so a bar that reaches both stop and target is booked as a
            // stop at -1R; a target pays TargetTicks/StopTicks R, for example 16/8 = 2.0.
            if (stopHit)
                V216QFinalizeSignal(r, snap.BarIndex, heldBars, "SL", -1.0);
            else if (targetHit)
                V216QFinalizeSignal(r, snap.BarIndex, heldBars, "TP", r.TargetTicks / (double)Math.Max(1, r.StopTicks));
            else if (heldBars >= r.HorizonBars)
            {
                // A time exit marks the trade at the close in R. For a long from 100 closing at
                // 101 with TickSize 0.25 and 8 stop ticks, that is 4 ticks, or 0.5R, clamped to
                // the range -1R up to the target's R.
                double timeR = r.Side * (snap.Close - r.EntryPrice) / TickSize / Math.Max(1, r.StopTicks);
                timeR = Math.Max(-1.0, Math.Min(r.TargetTicks / (double)Math.Max(1, r.StopTicks), timeR));
                V216QFinalizeSignal(r, snap.BarIndex, heldBars, "TIME", timeR);
            }
        }
        /// <summary>
        /// Books a finished trade. It derives net R, updates wins and losses per setup, trades and
        /// net R per setup, quality or frequency tier totals and per-route counters, then audits
        /// the EXIT and frees the active slot.
        /// </summary>
        private void V216QFinalizeSignal(V301LiveSignalRecord r, int exitBar, int heldBars, string status, double grossR)
        {
            if (r == null) return;
            // The cost is converted into R using the stop size: 4 cost ticks over an 8-tick stop
            // is 0.5R, so a 2.0R target nets 1.5R. A stop of 0 or less is treated as 1 tick.
            double costR = r.CostTicks / (double)Math.Max(1, r.StopTicks);
            double netR = grossR - costR;
            r.ExitBar = exitBar;
            r.HeldBars = heldBars;
            r.ExitStatus = status;
            r.GrossR = grossR;
            r.NetR = netR;
            r.Resolved = true;
            if (!v301WinsBySetup.ContainsKey(r.Setup)) v301WinsBySetup[r.Setup] = 0;
            if (!v301LossesBySetup.ContainsKey(r.Setup)) v301LossesBySetup[r.Setup] = 0;
            // Wins and losses are decided on gross R, so a small positive time exit counts as a
            // win even when net R is negative, and exactly 0 counts as a loss.
            if (grossR > 0.0) v301WinsBySetup[r.Setup]++;
            else v301LossesBySetup[r.Setup]++;
            if (!v216QTradesBySetup.ContainsKey(r.Setup)) v216QTradesBySetup[r.Setup] = 0;
            if (!v216QNetRBySetup.ContainsKey(r.Setup)) v216QNetRBySetup[r.Setup] = 0.0;
            v216QTradesBySetup[r.Setup]++;
            v216QNetRBySetup[r.Setup] += netR;
            // Tier totals are kept only for QUALITY and FREQUENCY, matched case-insensitively;
            // other tiers are counted per route only.
            if (string.Equals(r.RouteTier, "QUALITY", StringComparison.OrdinalIgnoreCase))
            {
                v250QualityCompletedTrades++;
                if (grossR > 0.0) v250QualityWinningTrades++;
                v250QualityNetR += netR;
            }
            else if (string.Equals(r.RouteTier, "FREQUENCY", StringComparison.OrdinalIgnoreCase))
            {
                v250FrequencyCompletedTrades++;
                if (grossR > 0.0) v250FrequencyWinningTrades++;
                v250FrequencyNetR += netR;
            }
            string routeCode = string.IsNullOrEmpty(r.RouteCode) ? "NONE" : r.RouteCode;
            V250IncrementRouteCounter(v250RouteCompletedCounts, routeCode);
            if (grossR > 0.0)
                V250IncrementRouteCounter(v250RouteWinningCounts, routeCode);
            double routeNetR;
            // TryGetValue leaves 0 for a route not yet seen, so the first trade on a route starts
            // its sum from zero.
            v250RouteNetR.TryGetValue(routeCode, out routeNetR);
            v250RouteNetR[routeCode] = routeNetR + netR;
            if (v301OpenBySetup.ContainsKey(r.Setup)) v301OpenBySetup[r.Setup] = Math.Max(0, v301OpenBySetup[r.Setup] - 1);
            v216QLastExitBar = exitBar;
            V224RecordSignalAudit(r, "EXIT", exitBar);
            v216QLastDecision = "EXIT_" + V301ShortSetup(r.Setup) + "_" + status + "_R" + V225F(Math.Round(netR, 2));
            // Clearing the active signal lets the next pending candidate fill on a later bar.
            v216QActiveSignal = null;
        }
        /// <summary>
        /// Builds an audit row for an ENTRY or EXIT event and stores it by event bar, overwriting
        /// any earlier row on that bar. ENTRY rows also go to a separate entry map and can draw a
        /// marker; research mode writes the trade event too. The bar map is pruned once it grows
        /// past a limit.
        /// </summary>
        private void V224RecordSignalAudit(V301LiveSignalRecord r, string eventType, int eventBar)
        {
            if (r == null || eventBar < 0)
                return;
            V224SignalAudit a = new V224SignalAudit();
            a.SignalId = r.SignalId;
            a.EventType = eventType ?? "NONE";
            a.EventBar = eventBar;
            a.CandidateBar = r.CandidateBar;
            a.EntryBar = r.EntryBar;
            a.ExitBar = r.ExitBar;
            a.Side = r.Side;
            a.Setup = r.Setup ?? "NONE";
            a.EntryModel = r.EntryModel ?? "NONE";
            a.Score = r.Score;
            a.EntryPrice = r.EntryPrice;
            a.StopTicks = r.StopTicks;
            a.TargetTicks = r.TargetTicks;
            // Until the trade is resolved, the exit status reads OPEN regardless of any stored
            // value.
            a.ExitStatus = r.Resolved ? (r.ExitStatus ?? "UNKNOWN") : "OPEN";
            a.HeldBars = r.HeldBars;
            a.GrossR = r.GrossR;
            a.NetR = r.NetR;
            a.Reason = r.Reason ?? "NONE";
            if (r.Frozen != null)
            {
                a.FrozenEdgeTag = r.Frozen.EdgeTag ?? "NO_EDGE";
                a.FrozenEdgePrice = r.Frozen.EdgePrice;
                a.FrozenHtfSide = r.Frozen.Htf15Side;
                a.FrozenHtfScore = r.Frozen.Htf15Score;
                a.FrozenMomentumSide = r.Frozen.MomentumSide;
                a.FrozenMomentumScore = r.Frozen.MomentumScore;
                a.FrozenStructure = r.Frozen.StructureState ?? "STRUCT_NA";
            }
            BarOfSnapshot anchor = V301GetSnapshot(eventBar);
            if (anchor != null)
            {
                a.AnchorHigh = anchor.High;
                a.AnchorLow = anchor.Low;
                a.AnchorTime = anchor.Time;
            }
            else
            {
                // Without a snapshot for the event bar, the anchor is set to two units either side
                // of the entry price, each unit being the larger of TickSize and
                // V354PersistenceWeight.
                a.AnchorHigh = a.EntryPrice + 2.0 * Math.Max(TickSize, V354PersistenceWeight);
                a.AnchorLow = a.EntryPrice - 2.0 * Math.Max(TickSize, V354PersistenceWeight);
            }
            v223SignalAuditByBar[eventBar] = a;
            if (string.Equals(a.EventType, "ENTRY", StringComparison.OrdinalIgnoreCase))
            {
                // Entry rows are matched against a ready audit and kept in v235EntryAuditByBar,
                // which survives a same-bar EXIT overwriting the shared map.
                V237ConsumeMatchingReadyAudit(a, eventBar);
                v235EntryAuditByBar[eventBar] = a;
                // Production markers are drawn only outside research mode and only when the event
                // bar maps to a non-negative primary bars-ago index.
                if (!EnableResearchMode && V281ShowBestValidatedEntryMarkers)
                {
                    int entryPrimaryBar = V237PrimaryBarsAgo(eventBar);
                    if (entryPrimaryBar >= 0)
                        DrawV237ProductionAuditMarker(a, eventBar, entryPrimaryBar);
                }
            }
            if (EnableResearchMode)
                V225WriteTradeEvent(r, eventType, eventBar);

            // Pruning runs only after the map size exceeds the trigger count. It then removes
            // every key older than the event bar minus the keep window, with different limits for
            // research and production. Keys are collected first because a Dictionary cannot be
            // modified while it is being enumerated.
            int pruneBelow = eventBar - (EnableResearchMode ? D32LiveResearchMapKeepBars : V410PruneMapCap);
            if (v223SignalAuditByBar.Count > (EnableResearchMode ? D32LiveResearchMapTriggerCount : AKR_MBO_PULSE_MAX_COUNT))
            {
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, V224SignalAudit> kv in v223SignalAuditByBar)
                    if (kv.Key < pruneBelow)
                        stale.Add(kv.Key);
                for (int i = 0; i < stale.Count; i++)
                    v223SignalAuditByBar.Remove(stale[i]);
            }
        }
        private bool V227DeepArchiveEnabled()
        {
            // Deep archiving requires research run mode 2 or higher and compact logging switched
            // off.
            return ResearchRunMode >= 2 && !V281CompactResearchLogging;
        }
        private bool V227HeadlessHistoricalResearch()
        {
            // True only for research mode while the script is processing historical bars.
            return EnableResearchMode && State == State.Historical;
        }
        /// <summary>
        /// Run modes 2 and above report DEEP, 1 reports STANDARD, and anything else, including
        /// negatives, reports OFF.
        /// </summary>
        private string V227ResearchModeName()
        {
            if (ResearchRunMode >= 2)
                return "DEEP";
            if (ResearchRunMode == 1)
                return "STANDARD";
            return "OFF";
        }
        private bool V261CompactLongRunActive()
        {
            // Compact logging applies only to research windows of at least 30 calendar days.
            return V281CompactResearchLogging && ResearchRunMode >= 1 && !(ResearchWindowCalendarDays < 30);
        }
        private bool V281LongRunLeanActive()
        {
            // Lean logging needs a window of at least 180 days; it narrows the sampling intervals
            // used by the write predicates below.
            return V281LongRunLeanLogging && ResearchRunMode >= 1 && !(ResearchWindowCalendarDays < 180);
        }
        /// <summary>
        /// Outside compact long runs every core bar is written; inside them only bars whose index
        /// is a multiple of 10, or of V410MB_DELNEW when lean mode is on.
        /// </summary>
        private bool V261ShouldWriteCoreBar(BarOfSnapshot snap)
        {
            if (!V261CompactLongRunActive() || snap == null)
                return true;
            return snap.BarIndex % (V281LongRunLeanActive() ? V410MB_DELNEW : 10) == 0;
        }
        /// <summary>
        /// Parity rows are always written for structural bars, meaning a setup side, confluence
        /// eligibility or a setup code other than NONE, and on any bar once a module error has been
        /// counted. Other bars are sampled every 100, or every 250 in lean mode.
        /// </summary>
        private bool V261ShouldWriteParity(BarOfSnapshot snap, V238ResearchFeatureSnapshot feature)
        {
            if (!V261CompactLongRunActive() || snap == null)
                return true;
            bool structuralRow = feature != null && (feature.SetupSide != 0 || feature.ConfluenceEligible ||
                !string.Equals(feature.SetupCode ?? "NONE", "NONE", StringComparison.Ordinal));
            return structuralRow || snap.BarIndex % (V281LongRunLeanActive() ? 250 : 100) == 0 || v237ModuleErrorCount > 0;
        }
        /// <summary>
        /// Performance rows are kept for sampled bars, for any bar taking 100 ms or more, and
        /// whenever module errors exist.
        /// </summary>
        private bool V261ShouldWritePerformance(BarOfSnapshot snap, double totalMs)
        {
            if (!V261CompactLongRunActive() || snap == null)
                return true;
            return snap.BarIndex % (V281LongRunLeanActive() ? 250 : 100) == 0 || totalMs >= 100.0 || v237ModuleErrorCount > 0;
        }
        /// <summary>
        /// Dense state rows are written for bars whose stored feature shows activity, including
        /// true events, and otherwise follow the core-bar sampling interval; a bar with no stored
        /// feature counts as inactive.
        /// </summary>
        private bool V281ShouldWriteDenseResearchState(BarOfSnapshot snap)
        {
            if (!V261CompactLongRunActive() || snap == null)
                return true;
            V238ResearchFeatureSnapshot feature = null;
            v238FeatureByBar.TryGetValue(snap.BarIndex, out feature);
            bool activeRow = feature != null && (feature.SetupSide != 0 || feature.TrueEventCount > 0 ||
                feature.ConfluenceEligible || !string.Equals(feature.SetupCode ?? "NONE", "NONE", StringComparison.Ordinal));
            return activeRow || snap.BarIndex % (V281LongRunLeanActive() ? V410MB_DELNEW : 10) == 0 || v237ModuleErrorCount > 0;
        }
    }
}
