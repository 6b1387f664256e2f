/*
 * Runs the validated route engine once per completed bar. V216QValidatedUpdate first resolves the
 * open trade and captures a bar state, which V216QCaptureBarState caches in v216QBarStates with
 * pruning. It then advances the routes queued on earlier bars, runs the pending entry, and finally
 * queues this bar's matched routes as pending candidates built by V216QMakePending.
 * V216QAdvancePortfolioRoutes triggers, expires or drops queued routes and promotes at most one to
 * v216QPendingCandidate. v250PortfolioPendingRoutes and v250PortfolioQueuedRouteKeys must stay in
 * step, so every removal goes through V216QDropRoute. Because advancing happens before queuing, a
 * route can trigger on the bar after its confirm bar at the earliest.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Router view of one bar. The defaults ("NA", "NO_EDGE", a distance of 1e6 and a NaN edge
        /// price) stand for values not yet filled.
        /// </summary>
        private sealed class V216QBarState
        {
            public int BarIndex = -1;
            public DateTime Time = DateTime.MinValue;
            public string TimePhase = "TIME_NA";
            public string AuctionRegime = "NA";
            public string EdgeTag = "NO_EDGE";
            public string EdgeTF = "TF_NONE";
            public string EdgeLevel = "LVL_NONE";
            public string EdgeState = "STATE_NONE";
            /// <summary>
            /// A huge default distance makes any "distance &lt;= N ticks" test fail unless a real
            /// distance was set.
            /// </summary>
            public double EdgeDistanceTicks = 1e6;
            public double EdgePrice = double.NaN;
            public double EdgeScore;
            public int EdgeClusterCount;
            public bool FirstTouch;
            public bool Htf15Ready;
            public int Htf15Side;
            public double Htf15Score;
            public string Htf15Structure = "HTF15_NA";
            public string DayValueMigration = "NA";
            public string WeekValueMigration = "NA";
            public string MonthValueMigration = "NA";
            public int CandidateSide;
            public double CanonicalScore;
            public int FlowSide;
            public int MomentumSide;
            public double VolumeExpansion;
            public string StructureState = "STRUCT_NA";
            public string EventStack = "NO_STACK";
            public string FeatureHash = "NONE";
        }

        /// <summary>
        /// One matched rule for a route option. RouteKey and Frozen are filled by
        /// V216QValidatedUpdate after V250BuildPortfolioMatches returns.
        /// </summary>
        private sealed class V216QRuleMatch
        {
            public string Setup = "NONE";
            public string EntryModel = "NONE";
            public int FillWindowBars = 1;
            public int Side;
            public int StopTicks;
            public int TargetTicks;
            public int HorizonBars;
            public double DisplayScore;
            public string Reason = "NONE";
            public string RouteTier = "NONE";
            public string RouteCode = "NONE";
            public int RoutePriority;
            public string RouteKey = "NONE";
            public bool ShadowOnly;
            public string VariantGroup = "NONE";
            public V224FrozenSetupContext Frozen;
        }

        /// <summary>
        /// A queued route: the match fields plus its bar schedule. The -1 bars and NaN prices mean
        /// unset until V216QMakePending fills them.
        /// </summary>
        private sealed class V216QPendingCandidate
        {
            public int CandidateBar = -1;
            public int ConfirmBar = -1;
            public int ExpireBar = -1;
            public double ConfirmClose = double.NaN;
            public double LimitPrice = double.NaN;
            public string Setup = "NONE";
            public string EntryModel = "NONE";
            public int FillWindowBars = 1;
            public int Side;
            public int StopTicks;
            public int TargetTicks;
            public int HorizonBars;
            public double DisplayScore;
            public string Reason = "NONE";
            public string RouteTier = "NONE";
            public string RouteCode = "NONE";
            public int RoutePriority;
            public string RouteKey = "NONE";
            public string VariantGroup = "NONE";
            public V224FrozenSetupContext Frozen;
        }

        // Bar state of the router: the canonical location context of the bar plus candidate, flow, momentum and structure.
        private V216QBarState V216QCaptureBarState(BarOfSnapshot snap)
        {
            // A null context state makes the caller stop processing this bar.
            V216QBarState s = V270CaptureCurrentContext(snap);
            if (s == null) return null;
            UnifiedMarketContext ctx = unifiedContext;
            V251FrozenBarContext frozen = snap.FrozenResearchContext;
            // Migration tags from the snapshot's frozen research context take precedence. Without
            // it, the live context is used, with "NA" standing in for null.
            s.DayValueMigration = frozen != null ? frozen.DayValueMigration : (ctx.V251DayValueMigration ?? "NA");
            s.WeekValueMigration = frozen != null ? frozen.WeekValueMigration : (ctx.V251WeekValueMigration ?? "NA");
            s.MonthValueMigration = frozen != null ? frozen.MonthValueMigration : (ctx.V251MonthValueMigration ?? "NA");
            V238ResearchFeatureSnapshot f;
            v238FeatureByBar.TryGetValue(snap.BarIndex, out f);
            V221DecisionAudit audit;
            v221DecisionAuditByBar.TryGetValue(snap.BarIndex, out audit);
            // The candidate source is chosen in order: a feature with a non-zero setup side, else
            // the bar's decision audit, else the context's setup direction. A feature whose side
            // is 0 falls through to the audit.
            if (f != null && f.SetupSide != 0) { s.CandidateSide = f.SetupSide; s.CanonicalScore = f.SetupScore; }
            else if (audit != null) { s.CandidateSide = audit.CandidateSide; s.CanonicalScore = audit.CandidateScore; }
            else { s.CandidateSide = ctx.V132SetupDirection; s.CanonicalScore = ctx.V132SetupScore; }
            s.FlowSide = ctx.V132FlowSide;
            s.MomentumSide = ctx.V221MomentumSide;
            s.VolumeExpansion = ctx.V221VolumeExpansion;
            // Uses the V1X structure state when it is non-empty, else V114, else "STRUCT_NA".
            s.StructureState = string.IsNullOrEmpty(ctx.V1XStructureState) ? (ctx.V114StructureState ?? "STRUCT_NA") : ctx.V1XStructureState;
            s.EventStack = f == null ? "NO_STACK" : (f.EventStack ?? "NO_STACK");
            s.FeatureHash = V251ComputeFeatureHash(snap, s, f);
            // Re-evaluating a bar overwrites its earlier state.
            v216QBarStates[snap.BarIndex] = s;
            // Pruning runs only once the cache exceeds twice the history length, which keeps it
            // off most bars. With a history of 100 at bar 500, keys below 400 are removed. ToList
            // is needed because removing from a dictionary while enumerating its Keys throws.
            if (v216QBarStates.Count > v216QHistoryBars * 2)
                foreach (int old in v216QBarStates.Keys.Where(k => k < snap.BarIndex - v216QHistoryBars).ToList())
                    v216QBarStates.Remove(old);
            return s;
        }

        // Completed-bar router: resolve the open trade, move queued routes (trigger/expire), fill, then queue this bar's routes.
        private void V216QValidatedUpdate(BarOfSnapshot snap)
        {
            if (!v216QEnableValidatedEngine || snap == null || TickSize <= 0.0) return;
            // The open trade is resolved against this bar before routes advance, so a trade that
            // exits here frees the position for this bar's route selection.
            V216QResolveActiveOnCompletedBar(snap);
            V216QBarState state = V216QCaptureBarState(snap);
            if (state == null) return;
            V238ResearchFeatureSnapshot feature = V238FeatureForSnapshot(snap);
            V251WriteParityAudit(snap, state, feature);

            V216QAdvancePortfolioRoutes(snap);
            // Keeps the reference so that a fill by V237ProcessPendingEntry can be detected by
            // reference inequality. A newly filled signal is then counted and resolved against
            // this same bar once more.
            V301LiveSignalRecord before = v216QActiveSignal;
            V237ProcessPendingEntry(snap);
            if (v216QActiveSignal != null && !ReferenceEquals(before, v216QActiveSignal))
            {
                V250IncrementRouteCounter(v250RouteFilledCounts, v216QActiveSignal.RouteCode);
                V216QResolveActiveOnCompletedBar(snap);
            }

            // Without a feature for the bar, no new routes are queued, but the advancing and
            // filling above have already run.
            if (feature == null) return;
            V221DecisionAudit audit = EnableResearchMode ? V238ResolveResearchDecisionAudit(snap) : null;
            V216QStampAudit(audit);
            int queuedThisBar = 0;
            // Options run from highest score down, so the best option of each side is the first to
            // set the side's last-candidate bar.
            foreach (V238SetupOption option in V254GetFinalizedRouteOptions(snap.BarIndex, feature).OrderByDescending(x => x.Score))
            {
                if (option == null || option.Side == 0 || string.IsNullOrEmpty(option.Family) || option.Family == "NONE") continue;
                int lastCandidate = option.Side > 0 ? v216QLastLongCandidateBar : v216QLastShortCandidateBar;
                // A raw candidate is blocked when the same side had one within the cooldown. With
                // a cooldown of 3 and a last long at bar 10, bar 12 is blocked and bar 13 passes.
                // The same bar is exempt, so several options of one side can all pass on one bar.
                if (snap.BarIndex != lastCandidate && snap.BarIndex - lastCandidate < v216QRawCandidateCooldownBars) { v216QBlockedRawCooldownCount++; continue; }
                v216QRawCandidateCount++;
                string episodeKey;
                V238ResearchFeatureSnapshot routeFeature = V250BuildRouteFeature(state, feature, option, option.SourceLane ?? "V250_ROUTE", out episodeKey);
                List<V216QRuleMatch> matches = V250BuildPortfolioMatches(state, routeFeature, option);
                if (matches.Count == 0) continue;
                // The cooldown only starts when an option produced at least one match.
                if (option.Side > 0) v216QLastLongCandidateBar = snap.BarIndex; else v216QLastShortCandidateBar = snap.BarIndex;
                v216QRuleMatchCount += matches.Count;
                // Matches are taken by descending RoutePriority, so when the pending cap is
                // reached, the higher-priority routes have already taken the slots.
                foreach (V216QRuleMatch m in matches.OrderByDescending(x => x.RoutePriority))
                {
                    v250PortfolioQualifiedRoutes++;
                    V250IncrementRouteCounter(v250RouteEligibleCounts, m.RouteCode);
                    // Freezing happens before the shadow, overlap and cap checks, so routes that
                    // are then skipped still stamp the bar's audit if they freeze first.
                    m.Frozen = V216QFreezeSetup(snap, state, routeFeature, m, audit);
                    // For example, CODE|B500|S1|LIMIT_EDGE. Because the bar is part of the key,
                    // the same route code, side and model can be queued only once per bar.
                    m.RouteKey = (m.RouteCode ?? "NONE") + "|B" + snap.BarIndex.ToString() + "|S" + m.Side.ToString() + "|" + (m.EntryModel ?? "NONE");
                    if (!V250EnableMultiRouteShadowPortfolio && m.ShadowOnly) { v250PortfolioSuppressedBeforeQueue++; continue; }
                    if (v250PortfolioQueuedRouteKeys.Contains(m.RouteKey)) { v250PortfolioOverlapBlocks++; continue; }
                    if (v250PortfolioPendingRoutes.Count >= V250PortfolioMaxPendingRoutes) { v250PortfolioSuppressedBeforeQueue++; continue; }
                    V216QPendingCandidate p = V216QMakePending(m, snap);
                    v250PortfolioPendingRoutes.Add(p);
                    v250PortfolioQueuedRouteKeys.Add(p.RouteKey);
                    v250PortfolioRoutesQueued++;
                    queuedThisBar++;
                    V250IncrementRouteCounter(v250RouteQueuedCounts, p.RouteCode);
                    if (string.Equals(p.RouteTier, "QUALITY", StringComparison.OrdinalIgnoreCase)) v250PortfolioQualitySelections++;
                    else if (string.Equals(p.RouteTier, "FREQUENCY", StringComparison.OrdinalIgnoreCase)) v250PortfolioFrequencySelections++;
                    if (EnableResearchMode) V250WriteRouteAudit("QUEUED", p, null, m.Reason, false, "NONE");
                }
            }
            // Counts a bar as multi-route only when two or more routes were actually queued, not
            // just matched.
            if (queuedThisBar > 1) v250PortfolioBarsWithMultipleRoutes++;
        }

        private V216QPendingCandidate V216QMakePending(V216QRuleMatch m, BarOfSnapshot snap)
        {
            // Clamps the fill window to between 1 and the portfolio maximum. A window of 0 becomes
            // 1, and 10 with a maximum of 5 becomes 5. If the maximum is below 1, the result is
            // still 1.
            int window = Math.Max(1, Math.Min(V250PortfolioMaxFillWindowBars, m.FillWindowBars));
            string model = (m.EntryModel ?? "NONE").ToUpperInvariant();
            double edge = m.Frozen == null ? double.NaN : m.Frozen.EdgePrice;
            // Limit of the entry model: N-tick pullback from the confirm close, half-way back to the edge, or the edge itself.
            double limit = double.NaN;
            // For MICRO_PULLBACK_2T, Substring(15) gives "2T" and TrimEnd gives 2 ticks. A long
            // with a close of 100.50 and a 0.25 tick gets 100.00, and a short gets 101.00. A model
            // whose number fails to parse leaves the limit as NaN.
            if (model.StartsWith("MICRO_PULLBACK_", StringComparison.Ordinal))
            {
                int ticks;
                if (int.TryParse(model.Substring(15).TrimEnd('T'), out ticks)) limit = snap.Close - m.Side * ticks * TickSize;
            }
            else if (model == "EDGE_RECLAIM_HALFBACK" && !double.IsNaN(edge)) limit = (edge + snap.Close) / 2.0;
            else if (model.Contains("LIMIT")) limit = edge;
            // Snaps the limit to the tick grid: 100.60 with a 0.25 tick gives 402.4 ticks, rounded
            // to 402, which is 100.50. Math.Round sends exact halves to the even tick.
            if (!double.IsNaN(limit)) limit = Math.Round(limit / TickSize) * TickSize;
            // Candidate and confirm bars are both this bar, and ExpireBar is the bar plus the
            // window. With a window of 2 at bar 500, the route can still trigger up to and
            // including bar 502.
            return new V216QPendingCandidate
            {
                CandidateBar = snap.BarIndex,
                ConfirmBar = snap.BarIndex,
                ExpireBar = snap.BarIndex + window,
                ConfirmClose = snap.Close,
                LimitPrice = limit,
                Setup = m.Setup,
                EntryModel = m.EntryModel,
                FillWindowBars = window,
                Side = m.Side,
                StopTicks = m.StopTicks,
                TargetTicks = m.TargetTicks,
                HorizonBars = m.HorizonBars,
                DisplayScore = m.DisplayScore,
                Reason = m.Reason,
                RouteTier = m.RouteTier,
                RouteCode = m.RouteCode,
                RoutePriority = m.RoutePriority,
                RouteKey = m.RouteKey,
                VariantGroup = m.VariantGroup,
                Frozen = m.Frozen
            };
        }

        // Queued routes: a route triggers when its canonical entry model triggers (research) or once its confirm bar
        // has closed (chart mode); shadow routes are only audited, one executable route may become the pending entry.
        private void V216QAdvancePortfolioRoutes(BarOfSnapshot snap)
        {
            if (v250PortfolioPendingRoutes.Count == 0) return;
            List<V216QPendingCandidate> ready = new List<V216QPendingCandidate>();
            // The loop walks backwards because V216QDropRoute removes at index i, which would
            // otherwise skip the next entry.
            for (int i = v250PortfolioPendingRoutes.Count - 1; i >= 0; i--)
            {
                V216QPendingCandidate p = v250PortfolioPendingRoutes[i];
                if (p == null) { v250PortfolioPendingRoutes.RemoveAt(i); continue; }
                // A route queued on this bar, or one whose confirm bar lies ahead, waits without
                // triggering or expiring.
                if (snap.BarIndex <= p.ConfirmBar) continue;
                // Outside research mode, any route past its confirm bar triggers at once.
                bool triggered = !EnableResearchMode;
                int modelBar = snap.BarIndex;
                double modelPrice = double.NaN;
                if (EnableResearchMode)
                {
                    int id; string key;
                    V225ResearchCandidate c = V250FindCanonicalCandidate(p.CandidateBar, p.Side, p.Setup, p.Frozen, out id, out key);
                    // If no canonical candidate is found, triggered stays false. The route waits
                    // and may later expire.
                    if (c == null) v250PortfolioNoLinkWaits++;
                    else V250TryGetCanonicalModelExecution(c, p.EntryModel, out triggered, out modelBar, out modelPrice);
                    // A canonical trigger on an earlier bar is stale, so the route is dropped
                    // instead of filling late.
                    if (triggered && modelBar < snap.BarIndex)
                    {
                        v250PortfolioRoutesStale++;
                        V216QDropRoute(i, p, "STALE_MODEL_TRIGGER", false, "NONE");
                        continue;
                    }
                    // Only a trigger on exactly this bar counts.
                    triggered = triggered && modelBar == snap.BarIndex;
                }
                if (triggered)
                {
                    v250PortfolioModelTriggers++;
                    V250IncrementRouteCounter(v250RouteTriggeredCounts, p.RouteCode);
                    // Shadow routes are audited and dropped when they trigger, so they never reach
                    // entry.
                    if (string.Equals(p.RouteTier, "SHADOW", StringComparison.OrdinalIgnoreCase))
                    {
                        v250PortfolioShadowTriggers++;
                        V216QDropRoute(i, p, "SHADOW_TRIGGERED", false, "NONE");
                    }
                    else
                        ready.Add(p);
                    continue;
                }
                // Expiry is checked only for routes that did not trigger. With an ExpireBar of
                // 502, the route is still live at bar 502 and dropped at 503.
                if (snap.BarIndex > p.ExpireBar)
                {
                    v250PortfolioRoutesExpired++;
                    V250IncrementRouteCounter(v250RouteExpiredCounts, p.RouteCode);
                    V216QDropRoute(i, p, "EXPIRED", false, "NONE");
                }
            }
            if (ready.Count == 0) return;
            // The winner has the highest priority, with display score breaking ties. Every other
            // ready route is dropped as a collision that names the winner.
            List<V216QPendingCandidate> ordered = ready.OrderByDescending(x => x.RoutePriority).ThenByDescending(x => x.DisplayScore).ToList();
            V216QPendingCandidate chosen = ordered[0];
            foreach (V216QPendingCandidate other in ordered.Skip(1))
            {
                v250PortfolioFillCollisions++;
                V250IncrementRouteCounter(v250RouteCollisionCounts, other.RouteCode);
                V216QDropRoute(v250PortfolioPendingRoutes.IndexOf(other), other, "FILL_COLLISION", false, chosen.RouteCode);
            }
            // An open trade or an already pending entry blocks the winner, which is dropped rather
            // than kept for later.
            if (v216QActiveSignal != null || v216QPendingCandidate != null)
            {
                v250PortfolioPositionBlocks++;
                v216QBlockedPositionCount++;
                V250IncrementRouteCounter(v250RoutePositionBlockCounts, chosen.RouteCode);
                V216QDropRoute(v250PortfolioPendingRoutes.IndexOf(chosen), chosen, "POSITION_BLOCK", false, v216QActiveSignal == null ? "PENDING" : v216QActiveSignal.RouteCode);
                return;
            }
            // With a cooldown of 5 and a last exit at bar 100, a winner at bar 103 is dropped and
            // one at bar 105 proceeds.
            if (snap.BarIndex - v216QLastExitBar < v216QPostExitCooldownBars)
            {
                v216QBlockedExitCooldownCount++;
                V216QDropRoute(v250PortfolioPendingRoutes.IndexOf(chosen), chosen, "EXIT_COOLDOWN", false, "NONE");
                return;
            }
            // Chart mode fills from the bar after confirmation; research mode fills on the canonical trigger bar.
            if (EnableResearchMode) chosen.ConfirmBar = snap.BarIndex - 1;
            // Raises the expiry to at least this bar, so a route selected on a late trigger is not
            // already past expiry when it becomes pending.
            chosen.ExpireBar = Math.Max(chosen.ExpireBar, snap.BarIndex);
            v216QPendingCandidate = chosen;
            // The audit price is the limit when one exists, otherwise this bar's close.
            V237RecordReadyAudit(chosen, snap.BarIndex, double.IsNaN(chosen.LimitPrice) ? snap.Close : chosen.LimitPrice);
            // Leaving the queue with selected set to true. The route now lives on only as
            // v216QPendingCandidate.
            V216QDropRoute(v250PortfolioPendingRoutes.IndexOf(chosen), chosen, "SELECTED_FOR_ENTRY", true, "NONE");
            v216QLastDecision = "READY_" + V301ShortSetup(chosen.Setup) + "_" + V237ShortEntryModel(chosen.EntryModel);
        }

        private void V216QDropRoute(int index, V216QPendingCandidate p, string auditEvent, bool selected, string competing)
        {
            // An out-of-range index, such as -1 from IndexOf, skips the removal, but the route key
            // is still released and the audit still written.
            if (index >= 0 && index < v250PortfolioPendingRoutes.Count) v250PortfolioPendingRoutes.RemoveAt(index);
            if (p == null) return;
            v250PortfolioQueuedRouteKeys.Remove(p.RouteKey ?? "NONE");
            if (EnableResearchMode) V250WriteRouteAudit(auditEvent, p, null, p.Reason, selected, competing);
        }

        // Freezes the decision context of a routed setup at its trigger bar.
        private V224FrozenSetupContext V216QFreezeSetup(BarOfSnapshot snap, V216QBarState s, V238ResearchFeatureSnapshot f, V216QRuleMatch m, V221DecisionAudit a)
        {
            // Prefers the point-in-time context for this bar, falling back to the live context. A
            // null result is handled below with neutral defaults.
            UnifiedMarketContext ctx = V238ResolvePointInTimeContext(snap, snap.BarIndex, true) ?? unifiedContext;
            V224FrozenSetupContext z = new V224FrozenSetupContext();
            z.TriggerBar = snap.BarIndex; z.ConfirmBar = snap.BarIndex; z.TriggerTime = snap.Time; z.ConfirmTime = snap.Time;
            z.Side = m.Side; z.Setup = m.Setup; z.Score = m.DisplayScore; z.EntryModel = m.EntryModel;
            z.EdgeTag = s.EdgeTag; z.EdgeTF = s.EdgeTF; z.EdgeLevel = s.EdgeLevel; z.EdgeState = s.EdgeState; z.EdgePrice = s.EdgePrice;
            z.EdgeScore = s.EdgeScore; z.EdgeClusterCount = s.EdgeClusterCount; z.EdgeDistanceTicks = s.EdgeDistanceTicks; z.FirstTouch = s.FirstTouch;
            // The near-edge limit is at least 1 tick. With a setting of 2, a distance of 2 is
            // AT_EDGE and 3 is AWAY_FROM_EDGE. With a setting of 0, the limit becomes 1.
            z.LocationClass = s.EdgeTag == "NO_EDGE" ? "NO_EDGE" : (s.EdgeDistanceTicks <= Math.Max(1, V238SetupNearEdgeTicks) ? "AT_EDGE" : "AWAY_FROM_EDGE");
            z.LocationSide = a != null ? a.LocationSide : V221ResolveLocationSide(snap);
            z.FlowSide = s.FlowSide; z.FlowScore = ctx == null ? 0.0 : ctx.V132FlowScore;
            z.VolumeExpansion = s.VolumeExpansion; z.RangeExpansion = ctx == null ? 0.0 : ctx.V221RangeExpansion;
            z.MomentumSide = s.MomentumSide; z.MomentumScore = ctx == null ? 0.0 : ctx.V221MomentumScore; z.MomentumTag = ctx == null ? "MOMENTUM_NA" : (ctx.V221MomentumTag ?? "MOMENTUM_NA");
            z.Htf15Ready = s.Htf15Ready; z.Htf15Side = s.Htf15Side; z.Htf15Score = s.Htf15Score; z.Htf15Structure = s.Htf15Structure;
            z.EventCount = f.ResearchEligibleEventCount; z.FreshTriggerCount = f.AlignedTrueEventCount;
            z.StructureState = s.StructureState; z.StructureEvent = f.V257StructureEvent ?? "NONE";
            // Each trigger flag is true only when that component's side equals the route side.
            z.SweepTrigger = f.SweepSide == m.Side; z.SweepSide = f.SweepSide; z.SweepScore = f.SweepScore;
            z.RejectionTrigger = f.RejectionSide == m.Side; z.RejectionSide = f.RejectionSide; z.RejectionScore = f.RejectionScore;
            z.AbsorptionTrigger = f.AbsorptionSide == m.Side; z.AbsorptionSide = f.AbsorptionSide; z.AbsorptionScore = f.AbsorptionScore;
            z.AcceptanceSide = ctx == null ? 0 : ctx.V88AcceptanceSide; z.AcceptanceScore = ctx == null ? 0.0 : ctx.V88AcceptanceScore; z.AcceptanceTrigger = z.AcceptanceSide == m.Side;
            z.BigTradeTrigger = f.BigTradeSide == m.Side; z.BigTradeSide = f.BigTradeSide; z.BigTradeVolume = f.BigTradeVolume; z.BigTradeSource = f.BigTradeTruth ?? "A_NONE";
            z.ThreeDriveConfirmed = f.ThreeDriveConfirmed; z.ThreeDriveFirstTouch = f.ThreeDriveFirstTouch; z.ThreeDriveRetest = f.ThreeDriveRetest; z.ThreeDriveDirection = f.ThreeDriveDirection;
            z.TimePhase = s.TimePhase; z.ConfirmVotes = V250DirectionVotes(s, m.Side);
            z.TriggerReason = m.Reason ?? "NONE"; z.ConfirmReason = f.SetupConfirmation ?? "NONE";
            // Distance from close to edge in ticks. A close of 101.00, an edge of 100.00 and a
            // 0.25 tick give 4. It is NaN when no edge price exists.
            z.EntryDistanceTicks = double.IsNaN(s.EdgePrice) ? double.NaN : Math.Abs(snap.Close - s.EdgePrice) / TickSize;
            z.V238 = f.Clone();
            // Only the first setup frozen for an audit writes the V224Frozen fields. Later matches
            // on the same bar leave them unchanged.
            if (a != null && !a.V224FrozenAvailable)
            {
                a.V224FrozenAvailable = true;
                a.V224FrozenTriggerBar = z.TriggerBar; a.V224FrozenTriggerTime = V225T(z.TriggerTime);
                a.V224FrozenConfirmBar = z.ConfirmBar; a.V224FrozenConfirmTime = V225T(z.ConfirmTime);
                a.V224FrozenSide = z.Side; a.V224FrozenSetup = z.Setup; a.V224FrozenScore = z.Score;
                a.V224FrozenEdgeTag = z.EdgeTag; a.V224FrozenEdgePrice = z.EdgePrice; a.V224FrozenEdgeState = z.EdgeState;
                a.V224FrozenLocationSide = z.LocationSide; a.V224FrozenFlowSide = z.FlowSide; a.V224FrozenFlowScore = z.FlowScore;
                a.V224FrozenMomentumSide = z.MomentumSide; a.V224FrozenMomentumScore = z.MomentumScore;
                a.V224FrozenHtfSide = z.Htf15Side; a.V224FrozenHtfScore = z.Htf15Score; a.V224FrozenStructure = z.StructureState;
                a.V224FrozenEventCount = z.EventCount; a.V224FrozenFreshTriggerCount = z.FreshTriggerCount;
                a.V224FrozenTriggerReason = z.TriggerReason; a.V224FrozenConfirmReason = z.ConfirmReason;
            }
            return z;
        }

        // Render-isolation and retest state at the bar, copied into the bar's decision audit.
        private void V216QStampAudit(V221DecisionAudit a)
        {
            // Outside research mode, the audit passed in is null and nothing is stamped.
            if (a == null) return;
            a.V222RenderCacheVersion = v222RenderCacheVersion;
            a.V222RenderPublishedBar = v222LastPublishedRenderBar;
            a.V222RetestState = v222RetestState ?? "IDLE";
            a.V222RetestTouched = v222RetestTouched;
            a.V222RetestConfirmBar = v222RetestConfirmBar;
            // The arm is read once into a local, so the null check and every field copy use the
            // same object.
            V222RetestArm arm = v222RetestArm;
            a.V222RetestArmActive = arm != null;
            if (arm != null)
            {
                a.V222RetestArmSide = arm.Side; a.V222RetestArmSetup = arm.Setup; a.V222RetestArmEdgePrice = arm.EdgePrice;
                // The age is clamped at 0 if the arm's trigger bar lies after the audit's bar.
                a.V222RetestArmAgeBars = Math.Max(0, a.BarIndex - arm.TriggerBar);
                a.V227RetestTouchBar = arm.TouchBar; a.V227RetestTouchAgeBars = arm.TouchAgeBars; a.V227RetestTouchCount = arm.TouchCount;
                a.V227RetestBestPenetrationTicks = arm.BestPenetrationTicks; a.V227RetestExpireBar = arm.ExpireBar;
            }
            a.V224RenderErrorTotal = v223RenderErrorTotal;
            a.V224RenderErrorLayer = v223LastRenderErrorLayer ?? "NONE";
            a.V224RenderErrorType = v223LastRenderErrorType ?? "NONE";
            a.V224ManagedEdgeVersion = v223ManagedEdgeVersion;
            a.V224OrderBookSnapshotVersion = v223OrderBookSnapshotVersion;
        }
    }
}
