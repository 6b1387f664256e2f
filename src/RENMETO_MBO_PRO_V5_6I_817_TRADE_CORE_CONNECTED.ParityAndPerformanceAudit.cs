/*
 * Times work in milliseconds, fingerprints a bar's decision context into a hash, writes per-bar
 * parity and performance audit rows, and ranks portfolio route matches. V251ComputeFeatureHash
 * joins snapshot, state and optional feature fields with '|' and hands the text to V251Fnv1a. The
 * two audit writers act only inside the research window, and rows their V261 filters reject are
 * counted as suppressed instead of written. V250AddPortfolioMatch checks a candidate option
 * against the route registry, veto rules and direction rules, then scores it and appends one
 * routed match. The methods share class-level counters, sets and writers rather than returning
 * status.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using System.Windows;
using System.Web.Script.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.SuperDomColumns;
using SharpDX;
using SharpDX.Direct2D1;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Turns a Stopwatch tick difference into milliseconds. For example, with a Frequency of
        /// 10,000,000 ticks per second, a delta of 25,000 ticks gives 25,000 * 1000 / 10,000,000 =
        /// 2.5 ms.
        /// </summary>
        private double V251ElapsedMs(long startTimestamp)
        {
            long delta = Stopwatch.GetTimestamp() - startTimestamp;
            // A start value at or after the current reading returns 0 rather than a negative
            // duration.
            if (delta <= 0) return 0;
            return delta * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Builds one fixed-order text line from the bar and its context, then hashes it, so
        /// identical inputs give the same text to hash. Null snapshot or state returns the literal
        /// "NONE" instead of a hash. Null strings become sentinel tokens so the field positions
        /// stay fixed, which means a null field and a field holding that same token produce
        /// identical text.
        /// </summary>
        private string V251ComputeFeatureHash(
            BarOfSnapshot snap,
            V216QBarState state,
            V238ResearchFeatureSnapshot feature)
        {
            if (snap == null || state == null) return "NONE";
            // 512 is only the starting capacity; the builder grows when the joined fields are
            // longer.
            StringBuilder sb = new StringBuilder(512);
            sb.Append(state.BarIndex).Append('|').Append(snap.Time.Ticks).Append('|')
              .Append(V225F(snap.Open)).Append('|').Append(V225F(snap.High)).Append('|').Append(V225F(snap.Low)).Append('|').Append(V225F(snap.Close)).Append('|')
              .Append(V225F(snap.Buy)).Append('|').Append(V225F(snap.Sell)).Append('|').Append(V225F(snap.Delta)).Append('|')
              .Append(state.EdgeTag ?? "NO_EDGE").Append('|').Append(V225F(state.EdgePrice)).Append('|').Append(V225F(state.EdgeDistanceTicks)).Append('|')
              .Append(state.EdgeState ?? "STATE_NONE").Append('|')
              .Append(state.DayValueMigration ?? "NA").Append('|').Append(state.WeekValueMigration ?? "NA").Append('|').Append(state.MonthValueMigration ?? "NA").Append('|')
              .Append(state.CandidateSide).Append('|').Append(V225F(state.CanonicalScore)).Append('|')
              .Append(state.Htf15Side).Append('|').Append(state.MomentumSide).Append('|').Append(state.FlowSide).Append('|')
              .Append(state.StructureState ?? "STRUCT_NA").Append('|').Append(state.EventStack ?? "NO_STACK");
            // Feature fields are appended only when a feature snapshot exists, so a bar with no
            // feature hashes a shorter string than any bar that has one.
            if (feature != null)
            {
                sb.Append('|').Append(feature.SetupFamily ?? "NONE").Append('|').Append(feature.SetupCode ?? "NONE").Append('|')
                  .Append(feature.SetupSide).Append('|').Append(V225F(feature.SetupScore)).Append('|')
                  .Append(feature.TrueEventCount).Append('|').Append(feature.ProxyEventCount).Append('|').Append(feature.EventStack ?? "NONE").Append('|')
                  .Append(feature.ConfluenceEligible ? '1' : '0').Append('|').Append(feature.ConfluenceSide).Append('|').Append(V225F(feature.ConfluenceScore)).Append('|')
                  .Append(feature.V252IauReady ? '1' : '0').Append('|').Append(V225F(feature.V252Kijun)).Append('|').Append(V225F(feature.V252SpanB)).Append('|')
                  .Append(feature.V252TkCrossSide).Append('|').Append(feature.V252CloudSwitchSide).Append('|')
                  .Append(feature.V252NearestLevelId ?? "NONE").Append('|').Append(feature.V252NearestLevelState ?? "LEVEL_NA").Append('|')
                  .Append(feature.V252NearestAnchorId ?? "NONE").Append('|').Append(feature.V252TimeWindow ?? "TIME_NONE").Append('|')
                  .Append(feature.V252NStructureSide).Append('|').Append(feature.V252Vwap2FirstTouch ? '1' : '0').Append('|')
                  .Append(feature.V252StrategyTags ?? "NONE")
                  .Append('|').Append(feature.V257InternalStructureEvent ?? "INTERNAL_NONE")
                  .Append('|').Append(feature.V257StructureEvent ?? "STRUCT257_NONE")
                  .Append('|').Append(feature.V257StructureVariant ?? "STRUCT257_NONE")
                  .Append('|').Append(V225F(feature.V257DisplacementScore))
                  .Append('|').Append(feature.V257NearestFvgState ?? "FVG_NA")
                  .Append('|').Append(feature.V257NearestObState ?? "OB_NA")
                  .Append('|').Append(feature.V257TrendlineState ?? "TL_NA")
                  .Append('|').Append(feature.V257NearestMidasState ?? "MIDAS_NA")
                  .Append('|').Append(feature.V257VwapDayType ?? "DAYTYPE_NA")
                  .Append('|').Append(feature.V262AuctionMemoryReady ? '1' : '0')
                  .Append('|').Append(V225F(feature.V262ClusterPercentile))
                  .Append('|').Append(V225F(feature.V262ClusterAuthority))
                  .Append('|').Append(feature.V262LongPathTag ?? "PATH_NA")
                  .Append('|').Append(feature.V262ShortPathTag ?? "PATH_NA")
                  .Append('|').Append(feature.V262AcceptanceState ?? "ACCEPT_NA")
                  .Append('|').Append(feature.V262RotationLifecycleState ?? "ROTATION_IDLE");
            }
            // Field order above is part of the hash: reordering or inserting a field changes every
            // hash computed afterwards.
            return V251Fnv1a(sb.ToString());
        }
        /// <summary>
        /// Writes one parity row per accepted bar. The hash column is copied from state.FeatureHash
        /// as stored, not recomputed here.
        /// </summary>
        private void V251WriteParityAudit(
            BarOfSnapshot snap,
            V216QBarState state,
            V238ResearchFeatureSnapshot feature)
        {
            // A null writer means parity auditing is switched off; null snapshot or state also
            // skips the row without counting it.
            if (v251ParityAuditWriter == null || snap == null || state == null) return;
            if (!V250InsideResearchWindow(snap.Time)) return;

            // Rows the compact filter rejects are tallied so the number of skipped rows stays
            // visible next to the written count.
            if (!V261ShouldWriteParity(snap, feature))
            {
                v261CompactParityRowsSuppressed++;
                return;
            }

            // When feature is null each feature column gets its sentinel or a neutral number. The
            // macro column picks the widest eligible set: quarter, YTD and prior-year all eligible
            // gives "Q_YTD_PY"; quarter and YTD gives "Q_YTD"; quarter alone gives "Q_ONLY"; no
            // quarter eligibility gives "MACRO_DIAGNOSTIC_ONLY", even if YTD or prior-year is set.
            // The 53 and the tag are passed to V225WriteRow with the values.
            V225WriteRow(v251ParityAuditWriter, new List<string> {
                V225ResearchSchemaVersion, v225ResearchRunId, V225T(snap.Time), V225D(snap.Time), V225I(snap.BarIndex),
                State.ToString(), state.FeatureHash ?? "NONE",
                V225F(snap.Close), V225F(snap.Delta), state.EdgeTag ?? "NO_EDGE", V225F(state.EdgePrice), V225F(state.EdgeDistanceTicks),
                state.EdgeState ?? "STATE_NONE", state.DayValueMigration ?? "NA", state.WeekValueMigration ?? "NA", state.MonthValueMigration ?? "NA",
                V225I(state.Htf15Side), V225I(state.MomentumSide), V225I(state.FlowSide), state.StructureState ?? "STRUCT_NA", V225I(state.CandidateSide),
                V225F(state.CanonicalScore), feature == null ? "NONE" : feature.SetupFamily, feature == null ? "NONE" : feature.SetupCode,
                V225B(feature != null && feature.ConfluenceEligible), V225B(feature != null && feature.V252IauReady),
                V225F(feature == null ? double.NaN : feature.V252Kijun), V225F(feature == null ? double.NaN : feature.V252SpanB),
                V225I(feature == null ? 0 : feature.V252TkCrossSide), V225I(feature == null ? 0 : feature.V252CloudSwitchSide),
                feature == null ? "NONE" : feature.V252NearestLevelId, feature == null ? "NONE" : feature.V252NearestAnchorId,
                feature == null ? "TIME_NONE" : feature.V252TimeWindow, V225I(feature == null ? 0 : feature.V252NStructureSide),
                feature == null ? "NONE" : feature.V252StrategyTags,
                // V257 structure-depth additive columns.
                feature == null ? "INTERNAL_NONE" : feature.V257InternalStructureEvent,
                feature == null ? "STRUCT257_NONE" : feature.V257StructureEvent,
                feature == null ? "STRUCT257_NONE" : feature.V257StructureVariant,
                feature == null ? "FVG_NA" : feature.V257NearestFvgState,
                feature == null ? "OB_NA" : feature.V257NearestObState,
                feature == null ? "TL_NA" : feature.V257TrendlineState,
                feature == null ? "MIDAS_NA" : feature.V257NearestMidasState,
                feature == null ? "DAYTYPE_NA" : feature.V257VwapDayType,
                // V262 5m Auction Memory additive/diagnostic columns. Appended only: earlier parity columns remain index-stable.
                feature == null ? "NONE" : feature.V257SetupTags,
                V225B(feature != null && feature.V262AuctionMemoryReady),
                V225F(feature == null ? 0.0 : feature.V262ClusterPercentile),
                V225F(feature == null ? 0.0 : feature.V262ClusterAuthority),
                feature == null ? "PATH_NA" : feature.V262LongPathTag,
                feature == null ? "PATH_NA" : feature.V262ShortPathTag,
                feature == null ? "ACCEPT_NA" : feature.V262AcceptanceState,
                feature == null ? "ROTATION_IDLE" : feature.V262RotationLifecycleState,
                feature == null ? "MACRO_NA" : ((feature.V262QuarterDecisionEligible && feature.V262YtdDecisionEligible && feature.V262PriorYearDecisionEligible) ? "Q_YTD_PY" : (feature.V262QuarterDecisionEligible && feature.V262YtdDecisionEligible ? "Q_YTD" : (feature.V262QuarterDecisionEligible ? "Q_ONLY" : "MACRO_DIAGNOSTIC_ONLY"))),
                // V263a Source Quality Ladder compact metadata.
                V225DataQuality() }, 53, "V262_PARITY");
            // Counts only rows that reached V225WriteRow; early returns above leave it unchanged.
            v251ParityAuditRows++;
        }

        /// <summary>
        /// Takes the per-stage timings for one snapshot in milliseconds and reports them to the
        /// slow-path check and, optionally, to the performance CSV.
        /// </summary>
        private void V251WritePerformanceAudit(
            BarOfSnapshot snap,
            double coreMs,
            double iauTaeMs,
            double eventMs,
            double candidateMs,
            double confluenceMs,
            double routerMs,
            double researchMs,
            double totalMs)
        {
            // Outside the research window nothing is reported, including the slow-path check.
            if (snap == null || !V250InsideResearchWindow(snap.Time)) return;

            // Slow snapshot processing is reported even if the optional audit CSV is disabled.
            V267WriteSlowPath(snap, coreMs, iauTaeMs, eventMs, candidateMs, confluenceMs, routerMs, researchMs, totalMs);

            // The writer is checked only after the slow-path call, so disabling the CSV does not
            // silence slow-path reporting.
            if (v251PerformanceAuditWriter == null) return;

            // The filter sees totalMs, so its decision can depend on how long the snapshot took.
            if (!V261ShouldWritePerformance(snap, totalMs))
            {
                v261CompactPerformanceRowsSuppressed++;
                return;
            }

            // The 18 values are schema version, run id, time and bar index, the eight timings,
            // then six queue or map sizes. A null snapshots list is written as 0.
            V225WriteRow(v251PerformanceAuditWriter, new List<string> {
                V225ResearchSchemaVersion, v225ResearchRunId, V225T(snap.Time), V225I(snap.BarIndex),
                V225F(coreMs), V225F(iauTaeMs), V225F(eventMs), V225F(candidateMs), V225F(confluenceMs), V225F(routerMs), V225F(researchMs), V225F(totalMs),
                V225I(v225PendingCandidates.Count), V225I(v250PortfolioPendingRoutes.Count), V225I(snapshots == null ? 0 : snapshots.Count),
                V225I(v251FrozenDecisionContextByBar.Count), V225I(v238FeatureByBar.Count), V225I(v237ModuleErrorCount) }, 18, "V252_PERFORMANCE");
            // Incremented only when a performance row was actually written.
            v251PerformanceAuditRows++;
        }

        /// <summary>
        /// Validates one candidate option against a registered route, applies veto and direction
        /// gates, computes a priority and appends a routed match. Every rejection returns silently
        /// after updating counters or audit rows.
        /// </summary>
        private void V250AddPortfolioMatch(List<V216QRuleMatch> matches, V216QBarState state, V238ResearchFeatureSnapshot feature, V238SetupOption option, string entryModel, string routeTier, string routeCode, int basePriority, int fillWindow, string routeReason, bool shadowOnly)
        {
            // A side of 0 carries no direction, so such an option is dropped before any counter
            // changes.
            if (matches == null || state == null || feature == null || option == null || option.Side == 0) return;
            V251RouteSpec spec;
            // Unknown or empty route codes are counted as registry mismatches and leave a module
            // error; a null code is recorded as "V251_UNREGISTERED_ROUTE_NULL".
            if (string.IsNullOrEmpty(routeCode) || !v251RouteRegistry.TryGetValue(routeCode, out spec) || spec == null)
            {
                v251RouteRegistryMismatchCount++;
                v237LastModuleError = "V251_UNREGISTERED_ROUTE_" + (routeCode ?? "NULL");
                return;
            }
            // Compares the caller's family, entry model, tier, priority, fill window and shadow
            // flag with the registry entry. A difference is counted and flagged in the reason text
            // but does not stop the match; the match below takes these values from the registry
            // entry, not from the arguments.
            bool registryMismatch = !string.Equals(spec.Family, option.Family ?? "NONE", StringComparison.Ordinal) || !string.Equals(spec.EntryModel, entryModel ?? "NONE", StringComparison.Ordinal) || !string.Equals(spec.Tier, routeTier ?? "NONE", StringComparison.Ordinal) || spec.BasePriority != basePriority || spec.FillWindowBars != fillWindow || spec.ShadowOnly != shadowOnly;
            if (registryMismatch)
            {
                v251RouteRegistryMismatchCount++;
            }

            // Any veto id other than "NONE" blocks the route outright.
            string vIds = V270ResolveVetoIds(state, option.Family, entryModel, option.Side);
            if (vIds != "NONE")
            {
                // The key joins bar, route, side and veto ids, so a repeated identical block on
                // the same bar is counted and audited once, while every repeat still returns
                // without a match.
                string vKey = state.BarIndex.ToString() + "|" + (routeCode ?? "NONE") + "|" + option.Side.ToString() + "|" + vIds;
                if (v270VetoRouteBlockKeys.Add(vKey))
                {
                    v269VetoBlocks++;
                    // Veto ids are ';'-separated and each is tallied on its own; for "A;B", counts
                    // for A and B each rise by one.
                    foreach (string vId in vIds.Split(new char[]{';'}))
                    {
                        int cur = 0;
                        v269VetoCounts.TryGetValue(vId, out cur);
                        v269VetoCounts[vId] = cur + 1;
                    }
                    V270WriteSetupVetoAudit("ROUTE_VETO_BLOCK", state, option.Family, entryModel, option.Side, option.Score, vIds, routeCode, "BLOCK_VALIDATED_ANTI_CONTEXT", feature);
                }
                return;
            }
            // The aligned event count and source quality feed both the direction gate and the
            // priority bonuses below.
            int alignedEventCount = V238CountAlignedTrueEvents(feature, option.Side);
            string alignedQuality = V238ResolveAlignedSourceQuality(feature, option.Side);
            string directionReason;
            // Direction rejections are counted for all families, but only EVENT_OBSERVATION_EXH
            // writes an audit row with the reason.
            if (!V250DirectionAllowed(state, feature, option, alignedQuality, alignedEventCount, spec.DirectionMode, out directionReason))
            {
                v250PortfolioDirectionBlocks++;
                if (string.Equals(option.Family, "EVENT_OBSERVATION_EXH", StringComparison.Ordinal))
                    V270WriteSetupVetoAudit("EHR_ROUTE_DIRECTION_REJECT", state, option.Family, entryModel, option.Side, option.Score, "NONE", routeCode, directionReason, feature);
                return;
            }
            int dirVotes = V250DirectionVotes(state, option.Side);
            bool balanced = feature.ConfluenceCanonicalFirstTouch || state.FirstTouch;
            bool clusterAligned = feature.ConfluenceClusterAligned;
            bool mediumQuality = V238QualityAtLeast(alignedQuality, 3);
            // Priority starts at the registry base. Example: base 50, 3 direction votes (+12),
            // first touch (+12), cluster aligned (+10), quality at level 3 or above (+6), 5
            // aligned events ((5-2)*2 = 6, cap 6) gives 96. Votes stop adding after 5 (cap 20) and
            // events after 5.
            int priority = spec.BasePriority;
            priority += Math.Min(20, dirVotes * 4);
            if (balanced) priority += 12;
            if (clusterAligned) priority += 10;
            if (mediumQuality) priority += 6;
            priority += Math.Min(6, Math.Max(0, alignedEventCount - 2) * 2);
            // A1_SOFT_VETO_SOFT_AUDIT_ONLY: context veto may lower ranking,
            // but direct proven route quality must remain observable for replay matching.
            string _a1SoftAudit = V270ResolveOptionAuditOnlyVetoIds(state, option.Family, option.Side);
            // A null result counts as "NONE". Any id text containing "A1_SOFT" lowers priority by
            // V410MboN but never below 1, so the route stays listed at a lower rank.
            if ((_a1SoftAudit ?? "NONE").Contains("A1_SOFT")) { priority = Math.Max(1, priority - V410MboN); }
            // The fill window is clamped to 4..16 bars, so a registry value of 2 becomes 4 and 20
            // becomes 16. The reason string records the gate outcomes, including the mismatch flag
            // and soft-audit ids.
            V216QRuleMatch m = V237MakeRoutedMatch(option.Family, option.Side, spec.EntryModel, 30, 60, 60, option.Score, Math.Min(16, Math.Max(4, spec.FillWindowBars)), "V251_REGISTRY|V281_COVERAGE_COMPACT_AUDIT_MASTER_R10|" + routeReason + "|" + directionReason + "|FT=" + V225B(balanced) + "|CL=" + V225B(clusterAligned) + "|RM_DIAG=" + V225B(feature.ConfluenceRegimeMatch) + "|REGISTRY_MISMATCH=" + V225B(registryMismatch) + "|SOFT_AUDIT=" + _a1SoftAudit + "|" + option.Reason);
            m.RouteTier = spec.Tier;
            m.RouteCode = spec.Code;
            m.RoutePriority = priority;
            m.ShadowOnly = spec.ShadowOnly;
            m.VariantGroup = option.Code ?? "NONE";
            // Records which route codes were reached, split by shadow and executable, for later
            // reporting.
            if (spec.ShadowOnly)
                v251EncounteredShadowRoutes.Add(spec.Code);
            else
                v251EncounteredExecutableRoutes.Add(spec.Code);
            // Routes whose code starts with "EHR_" are also counted and get a ROUTE_QUEUED audit
            // row.
            if ((spec.Code ?? "").StartsWith("EHR_", StringComparison.Ordinal)) { v269ExhaustionRouteQueued++; V270WriteSetupVetoAudit("ROUTE_QUEUED", state, option.Family, entryModel, option.Side, option.Score, "NONE", spec.Code, "ROBUST_EXH_SHADOW_ROUTE", feature); }
            // The match is appended only after every gate has passed and all counters have been
            // updated.
            matches.Add(m);
        }

    }
}
