/*
 * Builds rule candidates from causal archetypes and tests them with day-clustered statistics
 * across a discovery segment and later segments. Each qualifying cause becomes one archetype
 * candidate per episode, and that candidate is tagged with setup variants, event confirmations and
 * AVOID_* veto contexts. Observations keyed segment|archetype|model|dimension|value are turned
 * into executable stats, each paired with a remainder stat when it is conditional, then scored
 * with sign-flip p-values, bootstraps and a purged split. Discovery stats pass a support gate and
 * a hierarchical FDR, and the winners, or an external catalog, are frozen once. After that, other
 * segments test only the frozen rules, and V286M2SReset clears all of this shared state.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // v286 M2S bar/price helpers.
        private double V286M2SParsePrice(string raw)
        {
            double v;
            // Blank, unparseable, infinite, zero or negative input all give NaN.
            // NumberStyles.Float allows no thousands separators, so "4500.25" gives 4500.25 while
            // "4,500.25" gives NaN.
            if (string.IsNullOrWhiteSpace(raw) || !double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return double.NaN;
            return double.IsInfinity(v) || v <= 0 ? double.NaN : v;
        }

        private bool V286M2STryBar(int barIndex, out double open, out double high, out double low, out double close, out DateTime time)
        {
            // The outputs are set to NaN and MinValue first, so a caller that ignores the false
            // result reads sentinels rather than stale values.
            open = high = low = close = double.NaN; time = DateTime.MinValue;
            // The index must lie within 0..CurrentBar and below Bars.Count. A bar that is loaded
            // but not yet processed is therefore rejected.
            if (Bars == null || barIndex < 0 || barIndex > CurrentBar || barIndex >= Bars.Count) return false;
            open = Bars.GetOpen(barIndex); high = Bars.GetHigh(barIndex); low = Bars.GetLow(barIndex); close = Bars.GetClose(barIndex); time = Bars.GetTime(barIndex);
            // The outputs are filled even when this returns false, which happens when high or low
            // is not positive.
            return high > 0 && low > 0;
        }

        private double V286M2SAtrTicks(int barIndex, int period) { return V252AtrTicks(barIndex, period); }

        private double V286M2SBigTradeScore(V238ResearchFeatureSnapshot f, int side) { return V354BigTradeScore(f, side); }

        // Evidence quality of a cause, by side: MBO + true flow > true flow confluence > true flow > proxy only > none.
        private string V286M2SQuality(V238ResearchFeatureSnapshot f, int side)
        {
            if (f == null || side == 0) return "E0_NO_FEATURE";
            // A null SourceQuality counts as Q0, so that feature is true flow only if
            // FootprintExact is set.
            string src = f.SourceQuality ?? "Q0_UNAVAILABLE";
            bool trueFlow = f.FootprintExact || src.StartsWith("Q3", StringComparison.Ordinal) || src.StartsWith("Q2", StringComparison.Ordinal);
            // Aligned true events count only when the dominant event side equals the requested
            // side. For example, with side +1 and a dominant side of -1, the result is at best D
            // or E0.
            int alignedTrue = f.DominantEventSide == side ? f.AlignedTrueEventCount : 0;
            // The grades are checked strongest first. True flow with 2 aligned events but an
            // unhealthy MBO falls through to B_TRUE_FLOW_CONFLUENCE.
            if (trueFlow && alignedTrue >= 1 && f.MboAvailable && f.MboHealthy && f.MboDecisionEligible) return "A_MBO_TRUE_FLOW";
            if (trueFlow && alignedTrue >= 2) return "B_TRUE_FLOW_CONFLUENCE";
            if (trueFlow && alignedTrue >= 1) return "C_TRUE_FLOW";
            if (f.DominantEventSide == side && f.AlignedProxyEventCount > 0) return "D_PROXY_ONLY";
            return "E0_NO_ALIGNED_FLOW";
        }

        private void V286M2SReset()
        {
            v286M2SStats.Clear(); v292M2SPortfolioObservations.Clear(); v292M2SPortfolioObservationKeys.Clear(); v292M2SObservationsByBase.Clear();
            v292M2SExecutableStats.Clear(); v292M2SRemainderStats.Clear(); v292M2SEpisodeLastSourceBar.Clear(); v292M2SEpisodeSerial.Clear();
            v292M2SFrozenRules.Clear(); v292M2SSegmentTradingDays.Clear();
            v286M2SLastProcessedBar = -1;
            // v292M2SRulesFrozen must be false before the freeze call below, because
            // V292M2SFreezeDiscoveryRules returns immediately while it is true.
            v292M2SRulesFrozen = false; v292M2SRulesFrozenAt = DateTime.MinValue; v292M2SFreezeStatus = "NOT_FROZEN"; v292M2SFrozenRuleHash = "NONE";
            v292M2SInferencePrepared = false; v292M2SFreezeIntegrityOk = false; v292M2SSegmentMapReady = false;
            v286M2SSourceBars = v286M2SQualifiedCauses = v286M2SResponseConfirmed = v286M2SResponseRejected = 0;
            v286M2SEntryTriggered = v286M2SEntryNotTriggered = v286M2SStructuralPlanRejected = v286M2SLedgerRows = v286M2SSummaryRows = 0;
            v292M2SNonDiscoverySourceBars = v292M2SEpisodeDedupBlocks = v292M2SArchetypeCollisions = v292M2SArchetypeRows = 0;
            v292M2SMissingFrozenSnapshots = v292M2SMissingFrozenFeatures = v292M2SPlanSnapshotFallbacks = 0;
            v292M2SAmbiguousEntryBars = v292M2SAmbiguousBothHits = v292M2SEntryBarStopRisk = v292M2SCausalStopViolations = 0;
            v292M2SCollisionShadowInferenceBlocks = v292M2SFutureLabelObservationBlocks = v292M2SExternalCatalogRuleRejects = 0;
            v292M2SDiscoveryHypothesesTested = v292M2SDiscoveryHypothesesFdrPassed = v292M2SQualifiedDiscoveryMonths = 0;
            v292M2SEmpiricalPValueTests = v292M2SHierarchicalFamilyCount = v292M2SHierarchicalFamiliesSelected = 0;
            v292M2SSegmentTradingDayFallbacks = v292M2SSegmentTradingDayCount = v292M2SPreHfdrSupportBlocks = 0;
            v292M2SExactSignFlipTests = v292M2SMonteCarloSignFlipTests = 0;
            v292M2SExecutableExactDedupBlocks = v292M2SExecutableOverlapBlocks = v292M2SExecutableTrades = v292M2SRawInferenceObservations = 0;
            v292M2SPortfolioQaRows = v292M2SPortfolioQaRuleCount = v292M2SPortfolioRows = 0;
            // An external frozen catalog is loaded before any bar is seen (validation passes depend on it).
            if (!V292M2SAutoCatalog()) V292M2SFreezeDiscoveryRules(DateTime.Now);
        }

        private bool V292M2SAutoCatalog()
        {
            string c = (V292ComposerFrozenRuleCatalog ?? "").Trim();
            // Null, empty, AUTO or NONE (any case) select rules derived from discovery. Any other
            // value is treated as a catalog file path.
            return c.Length == 0 || string.Equals(c, "AUTO", StringComparison.OrdinalIgnoreCase) || string.Equals(c, "NONE", StringComparison.OrdinalIgnoreCase);
        }

        // v292 archetype candidates: one per causal archetype whose cause clears the composer floor, one per episode.
        private void V292M2SAddArchetype(List<V286M2SArchetype> list, int sourceBar, BarOfSnapshot snap, int side, string name, string causeTag, double causeScore,
            double edgePrice, string edgeTag, string edgeTf, string edgeLevel, string quality, string contextReason, string sequenceTag, double sequenceScore)
        {
            // NaN is rejected explicitly because a NaN score would fail every comparison and so
            // slip past the floor check.
            if (list == null || snap == null || side == 0 || double.IsNaN(causeScore) || causeScore < V286ComposerMinCauseScore) return;
            // The episode identity is side|name|edge|cause. The bar is not part of it, so repeats
            // of the same setup share one key.
            string episode = side.ToString(CultureInfo.InvariantCulture) + "|" + name + "|" + (edgeTag ?? "NO_EDGE") + "|" + (causeTag ?? "NA");
            int last;
            // Cooldown example: with a cooldown of 3 and a last bar of 100, bar 103 is blocked (3
            // <= 3). Because the last bar is updated on each block, a continuous run stays blocked
            // until a gap larger than the cooldown appears. A negative cooldown counts as 0, so a
            // repeat on the same bar is still blocked.
            if (v292M2SEpisodeLastSourceBar.TryGetValue(episode, out last) && sourceBar - last <= Math.Max(0, V292ComposerEpisodeCooldownBars))
            {
                v292M2SEpisodeLastSourceBar[episode] = sourceBar;
                v292M2SEpisodeDedupBlocks++;
                return;
            }
            v292M2SEpisodeLastSourceBar[episode] = sourceBar;
            // The serial counts opened episodes per key, so successive episodes get the suffixes
            // |E1, |E2, and so on.
            int serial; v292M2SEpisodeSerial.TryGetValue(episode, out serial); v292M2SEpisodeSerial[episode] = serial + 1;
            list.Add(new V286M2SArchetype
            {
                Name = name, Side = side, CauseTag = causeTag ?? "NA", CauseScore = Math.Max(0.0, Math.Min(100.0, causeScore)),
                EdgePrice = edgePrice, EdgeTag = edgeTag ?? "NO_EDGE", EdgeTF = string.IsNullOrEmpty(edgeTf) ? "TF_NA" : edgeTf, EdgeLevel = string.IsNullOrEmpty(edgeLevel) ? "LEVEL_NA" : edgeLevel,
                Quality = quality ?? "E0_NO_FEATURE", ContextReason = contextReason ?? "NA", SequenceTag = sequenceTag ?? "SEQ_NONE", SequenceScore = sequenceScore,
                EpisodeKey = episode + "|E" + (serial + 1).ToString(CultureInfo.InvariantCulture)
            });
        }

        private string V292M2SSideBucket(int side) { return side > 0 ? "LONG" : side < 0 ? "SHORT" : "FLAT"; }

        private string V292M2STimeSubPhase(DateTime time, string session)
        {
            // The hour comes from the canonical Eastern minute. For example, minute 615 gives hour
            // 10.
            int minute = V356GCanonicalEasternMinute(time);
            int hour = minute / 60;
            string s = string.IsNullOrEmpty(session) ? "NA" : session;
            // Only NY_LATE is split, using the configured hour window. Any other session becomes
            // its name without underscores plus a two-digit hour, so session "X_Y" at minute 615
            // gives "XY_H10".
            if (s == "NY_LATE") return hour >= V292NYLateEarlyStartHour && hour < V292NYLateEarlyEndHourExclusive ? "NYLATE_EARLY" : "NYLATE_LATE";
            return s.Replace("_", "") + "_H" + hour.ToString("00", CultureInfo.InvariantCulture);
        }

        private bool V292M2SSetContains(string set, string value)
        {
            if (string.IsNullOrEmpty(set) || string.IsNullOrEmpty(value)) return false;
            // The match is ordinal and exact per semicolon-separated item: "A;B" contains "B" but
            // not "b" or " B".
            return set.Split(';').Any(x => string.Equals(x, value, StringComparison.Ordinal));
        }

        // Flow events confirming the archetype side, each above its own floor.
        private List<string> V292M2SEventConfirmations(V238ResearchFeatureSnapshot f, V286M2SArchetype a, V286M2SEntryResult r)
        {
            List<string> list = new List<string>();
            // A null feature, a null archetype or a flat side gives an empty list, not null.
            if (f == null || a == null || a.Side == 0) return list;
            int side = a.Side;
            if (f.RejectionSide == side && f.RejectionScore >= V292MinRejectionScore) list.Add("REJECTION");
            if (f.ExhaustionSide == side && f.ExhaustionScore >= V292MinExhaustionScore) list.Add("EXHAUSTION");
            if (f.CvdDivergenceSide == side && f.CvdDivergenceScore >= V292MinCvdScore) list.Add("CVD_DIVERGENCE");
            // FIRST_TOUCH has no side test, and it uses the archetype's clamped cause score rather
            // than a feature score.
            if (f.ConfluenceCanonicalFirstTouch && a.CauseScore >= V292MinFirstTouchScore) list.Add("FIRST_TOUCH");
            if (f.DeltaBarSide == side && f.DeltaBarScore >= V292MinDeltaBarScore) list.Add("DELTA_BAR");
            if (f.SweepSide == side && f.SweepScore >= V292MinSweepScore) list.Add("SWEEP");
            // Absorption that comes from a proxy never confirms, however high its score.
            if (f.AbsorptionSide == side && !f.AbsorptionIsProxy && f.AbsorptionScore >= V292MinAbsorptionScore) list.Add("ABSORPTION");
            if (f.AggressionFailureSide == side && f.AggressionFailureScore >= V292MinAggressionFailureScore) list.Add("AGGRESSION_FAILURE");
            // An extreme-failure event on either side is recorded, labelled aligned or opposed,
            // and it shares the rejection floor.
            if (f.V294ExtremeFailureSide != 0 && f.V294ExtremeFailureScore >= V292MinRejectionScore)
                list.Add(f.V294ExtremeFailureSide == side ? "FOOTPRINT_EXTREME_FAIL_ALIGNED" : "FOOTPRINT_EXTREME_FAIL_OPPOSED");
            return list;
        }

        private static string V292M2SShortName(string name)
        {
            switch (name ?? "")
            {
                case "REVERSAL_AT_EDGE": return "REV";
                case "ACCEPTANCE_CONTINUATION": return "ACC";
                case "TREND_PULLBACK": return "TP";
                case "LIQUIDITY_VACUUM_EXPANSION": return "LVE";
                case "BALANCED_AUCTION_ROTATION": return "BAR";
                case "BREAK_HOLD_RETEST": return "BHRETEST";
                // Unknown names lose their underscores, and null becomes "NA". The same mapping
                // shortens entry-model names.
                default: return (name ?? "NA").Replace("_", "");
            }
        }

        // Focused setup variants: session/sub-phase x archetype x entry model, with side, rotation and confirmation refinements.
        private List<string> V292M2SSetupVariants(string session, string regime, string htf, string timeSubPhase, List<string> eventConfirmations, V286M2SArchetype a, string model)
        {
            List<string> list = new List<string>();
            if (a == null) return list;
            string sess = string.IsNullOrEmpty(session) ? "NA" : session.Replace("_", "");
            // The core is archetype plus model in short form. For example, REVERSAL_AT_EDGE with
            // model "M_1" gives "REV_M1".
            string core = V292M2SShortName(a.Name) + "_" + V292M2SShortName(model);
            string sideTag = V292M2SSideBucket(a.Side);
            // RAW and the side variant are always produced. For session "NY_LATE" and a long trade
            // they are "NYLATE_REV_M1_RAW" and "NYLATE_REV_M1_LONG".
            list.Add(sess + "_" + core + "_RAW");
            list.Add(sess + "_" + core + "_" + sideTag);
            if (timeSubPhase == "NYLATE_EARLY")
            {
                list.Add("NYLATE_EARLY_" + core);
                list.Add("NYLATE_EARLY_" + core + "_" + sideTag);
            }
            string rg = (regime ?? "").ToUpperInvariant();
            // A rotation variant needs both a regime containing ROT or BAL and an HTF value of
            // exactly "ALIGNED".
            if ((rg.Contains("ROT") || rg.Contains("BAL")) && htf == "ALIGNED")
                list.Add((timeSubPhase == "NYLATE_EARLY" ? "NYLATE_EARLY" : sess) + "_" + sideTag + "_ROTATION_ALIGNED_" + V292M2SShortName(model));
            // An opposed footprint failure on its own does not make a setup CONFIRMED. At least
            // one other confirmation is required.
            if (eventConfirmations != null && eventConfirmations.Any(x => !x.StartsWith("FOOTPRINT_EXTREME_FAIL_OPPOSED", StringComparison.Ordinal)))
                list.Add(sess + "_" + core + "_CONFIRMED");
            return list;
        }

        // Context firewall labels (AVOID_*): evaluated as vetoes, never as setups.
        private List<string> V292M2SBadContexts(string session, string regime, string htf, V238ResearchFeatureSnapshot f, V286M2SArchetype a)
        {
            List<string> list = new List<string>();
            if (a == null) return list;
            string rg = (regime ?? "").ToUpperInvariant();
            if (htf == "OPPOSED") list.Add("AVOID_HTF_OPPOSED");
            if ((a.Quality ?? "").StartsWith("E0", StringComparison.Ordinal)) list.Add("AVOID_Q0_QUALITY");
            if (session == "ASIA" || session == "AFTER_HOURS") list.Add("AVOID_THIN_SESSION_" + session);
            if ((a.Name == "ACCEPTANCE_CONTINUATION" || a.Name == "TREND_PULLBACK" || a.Name == "LIQUIDITY_VACUUM_EXPANSION") && (rg.Contains("ROT") || rg.Contains("BAL"))) list.Add("AVOID_CONTINUATION_IN_ROTATION");
            if ((a.Name == "REVERSAL_AT_EDGE" || a.Name == "BALANCED_AUCTION_ROTATION") && rg.Contains("TREND") && htf == "OPPOSED") list.Add("AVOID_REVERSAL_AGAINST_TREND");
            // An opposing dominant event vetoes only when its score reaches the rejection floor
            // and is at least 60.
            if (f != null && f.DominantEventSide == -a.Side && f.DominantEventScore >= Math.Max(V292MinRejectionScore, 60.0)) list.Add("AVOID_OPPOSING_DOMINANT_EVENT");
            return list;
        }

        private bool V292M2SAllowedRuleDimension(string dimension)
        {
            switch (dimension ?? "")
            {
                // These nine dimensions are always allowed. The four focused dimensions below each
                // need both the master switch and their own switch, and unknown names are refused.
                case "BASE": case "CAUSE": case "CAUSE_SEQUENCE": case "SESSION": case "REGIME": case "EDGE": case "QUALITY": case "HTF": case "BAD_CONTEXT":
                    return true;
                case "SIDE": return V292EnableFocusedSetupDimensions && V292EnableSideDimension;
                case "TIME_SUBPHASE": return V292EnableFocusedSetupDimensions && V292EnableTimeSubPhaseDimension;
                case "EVENT_CONFIRM": return V292EnableFocusedSetupDimensions && V292EnableEventConfirmationDimension;
                case "SETUP_VARIANT": return V292EnableFocusedSetupDimensions && V292EnableSetupVariantDimension;
                default: return false;
            }
        }

        private bool V292M2SRuleValueEligible(string dimension, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            // BASE accepts only the value ALL.
            if (dimension == "BASE") return value == "ALL";
            string v = value.ToUpperInvariant();
            // Other dimensions reject placeholders, ignoring case: NA, NONE, FLAT, SEQ_NONE,
            // anything ending in _NA, or anything starting with TF_NA. For example, "LEVEL_NA" and
            // a FLAT side are never observed.
            return v != "NA" && v != "NONE" && v != "FLAT" && v != "SEQ_NONE" && !v.EndsWith("_NA", StringComparison.Ordinal) && !v.StartsWith("TF_NA", StringComparison.Ordinal);
        }

        private bool V292M2SShouldObserve(string segment, string archetype, string model, string dimension, string value)
        {
            if (!V292M2SAllowedRuleDimension(dimension) || !V292M2SRuleValueEligible(dimension, value)) return false;
            string key = segment + "|" + archetype + "|" + model + "|" + dimension + "|" + value;
            // Once the stats table holds max(1000, V286MaxDiscoveryKeys) keys across all segments,
            // new non-BASE keys are pruned. Keys already present, and BASE rows, still pass.
            if (!v286M2SStats.ContainsKey(key) && dimension != "BASE" && v286M2SStats.Count >= Math.Max(1000, V286MaxDiscoveryKeys))
            {
                v285DiscoveryKeysPruned++;
                return false;
            }
            if (segment == "VALIDATION") v285ValidationCandidatesObserved++;
            return true;
        }

        // Day-clustered inference of one executable stat (conditional rules: incremental against the remainder).
        private void V292M2SEvaluateStat(V286M2SStat e, V286M2SStat remainder, string seed)
        {
            // Absolute results are per-day means of the stat itself, so trades on one day form a
            // single cluster.
            Dictionary<string, double> absDays = V292M2SDayMeans(e);
            // The key is used as the seed, and the |ABS and |INF suffixes give the two bootstraps
            // separate seeds.
            V292M2SBootstrapValues(V292M2SOrderedValues(absDays), seed + "|ABS", out e.AbsoluteBootstrapPositivePct, out e.AbsoluteBootstrapP05, out e.AbsoluteBootstrapP95);
            // For conditional rules, inference runs on the per-day difference from the remainder,
            // so it measures the increment over trades outside the filter. BASE stats are tested
            // on their own day means.
            Dictionary<string, double> infDays = remainder == null ? absDays : V292M2SIncrementalDayDiff(e, remainder);
            List<double> inf = V292M2SOrderedValues(infDays);
            e.InferenceDayCount = inf.Count;
            e.InferenceMeanR = inf.Count == 0 ? 0.0 : inf.Average();
            int blocks; double minP;
            e.InferencePValue = V292M2SExactOrMonteCarloBlockSignFlipPValue(inf, seed, out blocks, out minP);
            e.InferenceEffectiveBlocks = blocks; e.InferenceMinAttainableP = minP;
            V292M2SBootstrapValues(inf, seed + "|INF", out e.InferenceBootstrapPositivePct, out e.InferenceBootstrapP05, out e.InferenceBootstrapP95);
            // The purged split uses the absolute day means, not the incremental ones.
            V292M2SPurgedChronologicalSplit(absDays, out e.PurgedTrainDays, out e.PurgedTrainMean, out e.PurgedTestDays, out e.PurgedTestMean, out e.PurgedEmbargoDays);
            bool isBase = e.FilterDimension == "BASE";
            int minDays = isBase ? V292ComposerMinHfdrBaseDays : V292ComposerMinHfdrConditionalDays;
            int minTrades = isBase ? V292ComposerMinBaseExecutableTrades : V292ComposerMinConditionalExecutableTrades;
            // Days, trades and effective sign-flip blocks must each reach their configured
            // minimum, and each minimum is raised to at least 1.
            e.SupportGatePassed = e.DayN.Count >= Math.Max(1, minDays) && e.N >= Math.Max(1, minTrades) && e.InferenceEffectiveBlocks >= Math.Max(1, V292ComposerMinEffectiveBlocks);
            // The failure label is chosen in the order days, trades, blocks.
            e.SupportGateStatus = e.SupportGatePassed ? "PASS" : (e.DayN.Count < minDays ? "FEW_DAYS" : e.N < minTrades ? "FEW_TRADES" : "FEW_BLOCKS");
        }

        private List<V286M2SStat> V292M2SBuildSegmentStats(string segment)
        {
            List<V286M2SStat> rows = new List<V286M2SStat>();
            // The ordering makes row order, and therefore any order-dependent output downstream,
            // repeatable from run to run.
            foreach (V286M2SStat raw in v286M2SStats.Values.Where(x => x.Segment == segment).OrderBy(x => x.Archetype).ThenBy(x => x.EntryModel).ThenBy(x => x.FilterDimension).ThenBy(x => x.FilterValue))
            {
                if (!V292M2SAllowedRuleDimension(raw.FilterDimension) || !V292M2SRuleValueEligible(raw.FilterDimension, raw.FilterValue)) continue;
                string key = raw.Segment + "|" + raw.Archetype + "|" + raw.EntryModel + "|" + raw.FilterDimension + "|" + raw.FilterValue;
                V286M2SStat e = V292M2SBuildExecutableStat(raw, false);
                V286M2SStat rem = null;
                if (raw.FilterDimension != "BASE")
                {
                    // Only conditional rows get a remainder, built by the second argument true. It
                    // is stored under the same key as the executable stat.
                    rem = V292M2SBuildExecutableStat(raw, true);
                    v292M2SRemainderStats[key] = rem;
                    e.RemainderN = rem.N; e.RemainderDays = rem.DayN.Count;
                }
                v292M2SExecutableStats[key] = e;
                V292M2SEvaluateStat(e, rem, key);
                rows.Add(e);
            }
            return rows;
        }

        // Discovery: support gate, global BH, hierarchical (family Simes + BH, then within-family BH) FDR.
        private void V292M2SPrepareDiscoveryInference()
        {
            // The flag is set first, so V292M2SFreezeDiscoveryRules will not run this preparation
            // a second time.
            v292M2SInferencePrepared = true;
            List<V286M2SStat> all = V292M2SBuildSegmentStats("DISCOVERY");
            List<V286M2SStat> tested = new List<V286M2SStat>();
            foreach (V286M2SStat e in all)
            {
                // Stats that fail the support gate take part in no FDR correction. Their status
                // records the reason instead.
                if (e.SupportGatePassed) { tested.Add(e); continue; }
                v292M2SPreHfdrSupportBlocks++;
                e.InferenceStatus = "SUPPORT_GATE_BLOCKED_" + e.SupportGateStatus;
            }
            v292M2SDiscoveryHypothesesTested = tested.Count;
            V292M2SApplyBhQ(tested, x => x.InferencePValue, (x, q) => x.InferenceQGlobal = q);
            double alpha = Math.Max(0.0001, V292ComposerMaxFdrQ);
            var families = tested.GroupBy(x => x.Archetype + "|" + x.EntryModel).ToList();
            // Families are archetype|model. Each family's p is the Simes combination of its
            // members' p-values, and BH is then applied across families.
            Dictionary<string, double> familyP = families.ToDictionary(g => g.Key, g => V292M2SSimesP(g.Select(x => x.InferencePValue)), StringComparer.Ordinal);
            Dictionary<string, double> familyQ = V292M2SBhQByKey(familyP);
            v292M2SHierarchicalFamilyCount = families.Count;
            v292M2SHierarchicalFamiliesSelected = familyQ.Count(x => x.Value <= alpha);
            // The within-family threshold scales alpha by the share of families selected. For
            // example, with alpha 0.1 and 4 of 20 families selected, the threshold is 0.1 × 4/20 =
            // 0.02.
            double threshold = families.Count == 0 ? 0.0 : alpha * v292M2SHierarchicalFamiliesSelected / families.Count;
            int passed = 0;
            foreach (var g in families)
            {
                List<V286M2SStat> rows = g.ToList();
                V292M2SApplyBhQ(rows, x => x.InferencePValue, (x, q) => x.InferenceWithinFamilyRawQ = q);
                bool familySelected = familyQ[g.Key] <= alpha;
                foreach (V286M2SStat x in rows)
                {
                    x.InferenceFamilyGatePValue = familyP[g.Key];
                    x.InferenceQFamily = familyQ[g.Key];
                    x.InferenceHierarchicalThreshold = threshold;
                    // A row passes only if its family is selected, its within-family BH q is at or
                    // below the threshold, and its incremental mean R is positive.
                    x.InferenceHierarchicalPassed = familySelected && x.InferenceWithinFamilyRawQ <= threshold && x.InferenceMeanR > 0;
                    x.InferenceStatus = x.InferenceHierarchicalPassed ? "HFDR_PASS" : (familySelected ? "HFDR_WITHIN_FAMILY_FAIL" : "HFDR_FAMILY_NOT_SELECTED");
                    if (x.InferenceHierarchicalPassed) passed++;
                }
            }
            v292M2SDiscoveryHypothesesFdrPassed = passed;
            HashSet<string> days = new HashSet<string>(all.Where(x => x.FilterDimension == "BASE").SelectMany(x => x.DayN.Keys), StringComparer.Ordinal);
            // Months are counted from the distinct trading days of BASE stats. A month qualifies
            // only with at least the configured number of those days.
            v292M2SQualifiedDiscoveryMonths = days.GroupBy(V292M2SMonthKeyFromTradingDay).Count(g => g.Count() >= Math.Max(1, V292ComposerMinTradingDaysPerMonth));
        }

        // Validation / final OOS: descriptive inference; only frozen rules are tested (BH over the frozen set).
        private void V292M2SPrepareSegmentInference(string segment)
        {
            List<V286M2SStat> all = V292M2SBuildSegmentStats(segment);
            // Only rows whose rule id is in the frozen set are tested, so the multiple-testing
            // burden is the size of the frozen set and not everything observed.
            List<V286M2SStat> frozen = all.Where(x => v292M2SFrozenRules.Contains(V292M2SRuleId(x.Archetype, x.EntryModel, x.FilterDimension, x.FilterValue))).ToList();
            // One BH q over the frozen rows is written into all three q fields, so no family step
            // applies outside discovery.
            V292M2SApplyBhQ(frozen, x => x.InferencePValue, (x, q) => { x.InferenceQGlobal = q; x.InferenceQFamily = q; x.InferenceWithinFamilyRawQ = q; });
            double alpha = Math.Max(0.0001, V292ComposerMaxFdrQ);
            foreach (V286M2SStat x in all)
            {
                bool isFrozen = frozen.Contains(x);
                x.InferenceHierarchicalThreshold = alpha;
                x.InferenceHierarchicalPassed = isFrozen && x.SupportGatePassed && x.InferenceQGlobal <= alpha && x.InferenceMeanR > 0;
                // Rows that are not frozen keep their statistics for reporting but can never pass.
                // Frozen rows get a status such as "VALIDATION_FROZEN_RULE_SUPPORTED".
                x.InferenceStatus = !isFrozen ? "NOT_FROZEN_DESCRIPTIVE_ONLY" : x.InferenceHierarchicalPassed ? segment + "_FROZEN_RULE_SUPPORTED" : segment + "_FROZEN_RULE_NOT_SUPPORTED";
            }
        }

        // Freezes the rule set before any non-discovery outcome is observed: an external catalog, or the discovery HFDR winners.
        private void V292M2SFreezeDiscoveryRules(DateTime at)
        {
            // Once frozen, the rule set never changes until V286M2SReset.
            if (v292M2SRulesFrozen) return;
            v292M2SFrozenRules.Clear();
            if (!V292M2SAutoCatalog())
            {
                string path = V292ComposerFrozenRuleCatalog.Trim();
                // The path is tried as given, then relative to the research directory.
                if (!File.Exists(path) && !string.IsNullOrEmpty(v225ResearchDirectory)) path = Path.Combine(v225ResearchDirectory, path);
                // A missing file leaves the rules unfrozen with an empty set. A later call can
                // therefore try again.
                if (!File.Exists(path)) { v292M2SFreezeStatus = "EXTERNAL_CATALOG_MISSING"; return; }
                foreach (string line in File.ReadAllLines(path))
                {
                    string rule = (line ?? "").Trim();
                    if (rule.Length == 0 || rule.StartsWith("#", StringComparison.Ordinal)) continue;
                    string[] p = rule.Split('|');
                    // A catalog line needs exactly four pipe-separated fields: the second must be
                    // a known entry model, the third an allowed dimension other than BAD_CONTEXT,
                    // and the fourth an eligible value.
                    if (p.Length != 4 || !V286M2SEntryModels.Contains(p[1]) || !V292M2SAllowedRuleDimension(p[2]) || p[2] == "BAD_CONTEXT" || !V292M2SRuleValueEligible(p[2], p[3])) { v292M2SExternalCatalogRuleRejects++; continue; }
                    v292M2SFrozenRules.Add(rule);
                }
                v292M2SFreezeStatus = "FROZEN_EXTERNAL_CATALOG";
                // Integrity holds only when no catalog line was rejected. The reject counter is
                // cleared only by V286M2SReset.
                v292M2SFreezeIntegrityOk = v292M2SExternalCatalogRuleRejects == 0;
            }
            else
            {
                if (!v292M2SInferencePrepared) V292M2SPrepareDiscoveryInference();
                foreach (V286M2SStat e in v292M2SExecutableStats.Values.Where(x => x.Segment == "DISCOVERY" && x.FilterDimension != "BAD_CONTEXT"))
                {
                    // A discovery winner must also have a positive stressed mean, enough qualified
                    // months and independent days, and, when the switches are on, positive purged
                    // halves and a positive 5th bootstrap percentile.
                    bool ok = e.InferenceHierarchicalPassed
                        && V292M2SMeanStress(e) > 0
                        && V292M2SQualifiedMonths(e) >= Math.Max(1, V292ComposerMinQualifiedMonths)
                        && e.DayN.Count >= Math.Max(1, V292ComposerMinIndependentDays)
                        && (!V292ComposerRequirePositivePurgedHalves || (e.PurgedTrainMean > 0 && e.PurgedTestMean > 0))
                        && (!V292ComposerRequirePositiveAbsoluteBootstrap || e.AbsoluteBootstrapP05 > 0);
                    if (ok) v292M2SFrozenRules.Add(V292M2SRuleId(e.Archetype, e.EntryModel, e.FilterDimension, e.FilterValue));
                }
                v292M2SFreezeStatus = "FROZEN_AUTO_DISCOVERY";
                // An automatic freeze counts as sound only if no segment other than discovery has
                // been observed yet, that is, no later outcome was visible when the rules were
                // picked.
                v292M2SFreezeIntegrityOk = !v286M2SStats.Values.Any(x => x.Segment != "DISCOVERY");
            }
            v292M2SRulesFrozen = true;
            v292M2SRulesFrozenAt = at;
            v292M2SFrozenRuleHash = v292M2SFrozenRules.Count == 0 ? "EMPTY"
                : ((uint)V266StableHash(string.Join(";", v292M2SFrozenRules.OrderBy(x => x, StringComparer.Ordinal)))).ToString("X8", CultureInfo.InvariantCulture);
        }
    }
}
