/*
 * Keeps research-mode output repeatable across runs. Once bar time reaches the resolved warmup
 * start, it wipes the per-bar feature, setup, episode and candidate stores and the last-trigger
 * bar markers a single time. Before that, it resets the location seed once: profiles, VWAPs,
 * levels and edge states. V281TryEarlyDeterministicReset drives both resets from whichever series
 * counts as primary, running the seed reset first because the research reset refuses to proceed
 * until the seed flag is set. Setup options and candidates are folded into running 64-bit text
 * hashes and counts, split into BASE and ADDITIVE lanes. A frozen copy of profile, VWAP and regime
 * values is stored on each bar snapshot, and the V251 accessors prefer it over live values.
 */
#region Using declarations
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Globalization;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Script.Serialization;
using System.Windows;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Cbi;
using SharpDX;
using SharpDX.Direct2D1;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.Data;
using NinjaTrader.Core.FloatingPoint;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region v2.5.4 deterministic research state, warmup control and compact candidate lifecycle
        /// <summary>
        /// Performs the research-state wipe; the done flag set near the end makes every later call
        /// return at the first guard while it stays set.
        /// </summary>
        private void V254ResetDeterministicResearchState(BarOfSnapshot snap)
        {
            if (snap == null || v254WarmupStateResetDone || !EnableResearchMode)
                return;
            V254ResolveDeterministicWarmupWindow();
            // Waits until the warmup window is resolved, the bar's day key has reached the warmup
            // start date and the location seed reset has already run. A bar one day short of the
            // start date returns here, and the wipe is retried on a later bar.
            if (!v254WarmupWindowResolved || v254ResolvedWarmupStart == DateTime.MinValue || GetDayKey(snap.Time) < v254ResolvedWarmupStart.Date || !v281CanonicalLocationSeedResetDone)
                return;
            v238FeatureByBar.Clear();
            v238SetupAuditByBar.Clear();
            v238SetupOptionsByBar.Clear();
            v254BaseSetupOptionsByBar.Clear();
            v254AdditiveSetupOptionsByBar.Clear();
            v238EpisodeLastBar.Clear();
            v238EpisodeStartBar.Clear();
            v238EpisodeSerial.Clear();
            v229EpisodeLastBar.Clear();
            v229EpisodeSerial.Clear();
            v225CandidateKeys.Clear();
            v225EventKeys.Clear();
            v226CandidateLinkMap.Clear();
            v250LastConfluenceMarkBarByKey.Clear();
            v250ExecutedCanonicalIds.Clear();
            v250ExecutedEpisodeKeys.Clear();
            v254EmittedTimeCandidateKeys.Clear();
            v254EmittedNPhaseCandidateKeys.Clear();
            v254TimeAnchorByPattern.Clear();
            v252IauByBar.Clear();
            v252IauLevels.Clear();
            v252TimeAnchors.Clear();
            v252Pivots.Clear();
            // Level and anchor ids restart at 1, so objects rebuilt after the reset get the same
            // ids as in any run that resets at this bar.
            v252NextLevelId = 1;
            v252NextAnchorId = 1;
            // The -1000000 sentinel sits far below any real bar index, so distances from a current
            // bar to these "last" markers stay huge until a real event sets them.
            v252LastTkCrossBar = -1000000;
            v252LastCloudSwitchBar = -1000000;
            v252LastNBullPullbackBar = -1000000;
            v252LastNBearPullbackBar = -1000000;
            v252LastNBar = -1000000;
            v252LastNSide = 0;
            v252LastNScore = 0.0;
            v252LastNTag = "N_NONE";
            v252OfiEma = 0.0;
            v252OfiEmaReady = false;
            v252OfiSessionKey = DateTime.MinValue;
            v252OpeningRangeDate = DateTime.MinValue;
            v252OpeningRangeHigh = double.NaN;
            v252OpeningRangeLow = double.NaN;
            v254Vwap2TouchSession = DateTime.MinValue;
            v254Vwap2UpperTouched = false;
            v254Vwap2LowerTouched = false;
            // V257 state is cleared through its own reset method, in the same pass as the fields
            // here.
            V257ResetAllState();
            v221LastSweepTriggerBar = -1000000;
            v221LastRejectionTriggerBar = -1000000;
            v221LastAbsorptionTriggerBar = -1000000;
            v221LastAcceptanceTriggerBar = -1000000;
            v221LastBigTradeTriggerBar = -1000000;
            v221LastThreeDriveTouchBar = -1000000;
            v221LastStructureEventBar = -1000000;
            v58LastAbsorptionBar = -1000000;
            v58LastSweepHighBar = -1000000;
            v58LastSweepLowBar = -1000000;
            v58LastIcebergBar = -1000000;
            // These markers use -100000 rather than -1000000, which is still far below any real
            // bar index.
            v92LastAbsBar = v92LastDladBar = v92LastIceBar = v92LastPsBar = -100000;
            v92LastTrBar = v92LastFpBar = v92LastFusBar = -100000;
            v254WarmupStateResetDone = true;
            v254StateResetBar = snap.BarIndex;
            v254StateResetTime = snap.Time;
            // Minutes from the warmup start date to the bar's day key, floored at 0; a day key
            // exactly one day later gives 1440. The MinValue branch gives -1, but the guard above
            // has already returned on MinValue.
            v281WarmupResetLagMinutes = v254ResolvedWarmupStart == DateTime.MinValue ? -1 : Math.Max(0, (int)Math.Round((GetDayKey(snap.Time) - v254ResolvedWarmupStart.Date).TotalMinutes));
        }

        /// <summary>
        /// Called repeatedly and does nothing once both the research reset and the location seed
        /// reset are done.
        /// </summary>
        private void V281TryEarlyDeterministicReset()
        {
            if (!EnableResearchMode || (v254WarmupStateResetDone && v281CanonicalLocationSeedResetDone) || CurrentBars == null)
                return;
            // Only the primary series, the tick series in AccuracyMode 2, or the native volumetric
            // series may trigger the reset, so each bar event counts once.
            bool primaryState = BarsInProgress == 0 || (AccuracyMode == 2 && hasTickSeries && BarsInProgress == 1) || (UseNativeVolumetricHistory && ofVolumetricBip > 0 && BarsInProgress == ofVolumetricBip);
            // Bounds and data checks prevent indexing CurrentBars or Times for a series that is
            // out of range or has no bar yet.
            if (!primaryState || BarsInProgress < 0 || BarsInProgress >= CurrentBars.Length || CurrentBars[BarsInProgress] < 0)
                return;
            try
            {
                V254ResolveDeterministicWarmupWindow();
                if (!v254WarmupWindowResolved)
                    return;
                DateTime t = Times[BarsInProgress][0];
                // A secondary series maps its bar time to a primary bar index. If the lookup
                // fails, it falls back to CurrentBar of the calling series.
                int primaryBar = BarsInProgress == 0 ? CurrentBar : GetPrimaryBarIndexByTime(t);
                if (primaryBar < 0)
                    primaryBar = CurrentBar;
                var snap = new BarOfSnapshot();
                snap.BarIndex = Math.Max(0, primaryBar);
                snap.Time = t;
                // The seed reset runs first, only when a seed start is set and the day has been
                // reached; the research reset below then sees the seed flag it requires.
                if (!v281CanonicalLocationSeedResetDone && v281CanonicalLocationSeedStart != DateTime.MinValue && GetDayKey(t) >= v281CanonicalLocationSeedStart.Date)
                    V281ResetCanonicalLocationSeed(snap);
                V254ResetDeterministicResearchState(snap);
            }
            catch (Exception ex) { V237RecordModuleError("V281_EARLY_WARMUP_RESET", ex); }
        }

        /// <summary>
        /// Guarded by its own flag, this clears the current and final profiles, VWAPs, level
        /// collections and edge states so location history rebuilds from this bar.
        /// </summary>
        private void V281ResetCanonicalLocationSeed(BarOfSnapshot snap)
        {
            if (v281CanonicalLocationSeedResetDone)
                return;
            currentDay = null; currentWeek = null; currentMonth = null;
            lastFinalDay = null; lastFinalWeek = null; lastFinalMonth = null;
            currentDayVwap = null; currentWeekVwap = null; currentMonthVwap = null;
            finalLevels.Clear(); nakedLevels.Clear(); previousVwaps.Clear(); nakedVwaps.Clear(); finalizedVwaps.Clear(); edgeStates.Clear();
            strongestEdgeState = null;
            V223RemoveManagedEdgeTags();
            // Dropping the cache and bumping its version invalidates anything rendered from the
            // old levels.
            v222RenderCache = null; v222LastPublishedRenderBar = -1000000; v222RenderCacheVersion++;
            V261ResetAuctionMemory();
            v281CanonicalLocationSeedResetDone = true;
            v281CanonicalLocationSeedResetBar = snap == null ? -1 : snap.BarIndex;
            v281CanonicalLocationSeedResetTime = snap == null ? DateTime.MinValue : snap.Time;
            // Lag in whole days from the seed start date to the bar's day key; -1 when there is no
            // snapshot or no seed start.
            v281LocationSeedResetLagDays = snap == null || v281CanonicalLocationSeedStart == DateTime.MinValue ? -1 : Math.Max(0, (GetDayKey(snap.Time) - v281CanonicalLocationSeedStart.Date).Days);
        }

        /// <summary>
        /// Folds each UTF-16 char as two bytes, low then high, each with xor-then-multiply in
        /// unchecked arithmetic so overflow wraps. A null or empty value leaves the hash unchanged.
        /// </summary>
        private void V254HashAppend(ref ulong hash, string value)
        {
            string s = value ?? string.Empty;
            for (int i = 0; i < s.Length; i++)
            {
                unchecked
                {
                    hash ^= (byte)(s[i] & 0xFF); hash *= 1099511628211UL;
                    hash ^= (byte)((s[i] >> 8) & 0xFF); hash *= 1099511628211UL;
                }
            }
        }
        /// <summary>
        /// Formats the hash as 16 zero-padded uppercase hex digits, independent of culture.
        /// </summary>
        private string V254HashText(ulong hash) { return hash.ToString("X16", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Only the exact lane "BASE" updates the base counters; any other lane text goes to the
        /// additive ones.
        /// </summary>
        private void V254RegisterOptionSnapshot(int barIndex, List<V238SetupOption> options, string lane)
        {
            if (options == null) return;
            bool useBase = string.Equals(lane, "BASE", StringComparison.Ordinal);
            // Sorting by side, family and code makes the hash independent of the list's order. For
            // example, bar 120, side 1, null family, code "X" and score 0.1234567 give the row
            // "120|1|NONE|X|0.123457".
            foreach (var option in options.Where(x => x != null).OrderBy(x => x.Side).ThenBy(x => x.Family).ThenBy(x => x.Code))
            {
                string row = barIndex + "|" + option.Side + "|" + (option.Family ?? "NONE") + "|" + (option.Code ?? "NONE") + "|" + Math.Round(option.Score, 6).ToString(CultureInfo.InvariantCulture);
                if (useBase) { v254BaseOptionCount++; V254HashAppend(ref v254BaseOptionSemanticHash, row); }
                else { v254AdditiveOptionCount++; V254HashAppend(ref v254AdditiveOptionSemanticHash, row); }
            }
        }
        /// <summary>
        /// BASE is checked first, so a side and family listed in both maps for that bar count as
        /// BASE; a missing or empty list falls through to "OTHER".
        /// </summary>
        private string V254ResolveCandidateLane(int barIndex, int side, string family)
        {
            List<V238SetupOption> options;
            if (v254BaseSetupOptionsByBar.TryGetValue(barIndex, out options) && options != null && options.Any(x => x != null && x.Side == side && string.Equals(x.Family, family, StringComparison.Ordinal))) return "BASE";
            if (v254AdditiveSetupOptionsByBar.TryGetValue(barIndex, out options) && options != null && options.Any(x => x != null && x.Side == side && string.Equals(x.Family, family, StringComparison.Ordinal))) return "ADDITIVE";
            return "OTHER";
        }
        /// <summary>
        /// Candidates are keyed by creation time to the millisecond, side and family, with a "C|"
        /// prefix. Candidates in the OTHER lane are neither counted nor hashed.
        /// </summary>
        private void V254RegisterCandidateSemantic(V225ResearchCandidate candidate)
        {
            if (candidate == null) return;
            string lane = V254ResolveCandidateLane(candidate.CreatedBar, candidate.Side, candidate.Family);
            string row = candidate.CreatedTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "|" + candidate.Side + "|" + (candidate.Family ?? "NONE");
            if (lane == "BASE") { v254BaseCandidateCount++; V254HashAppend(ref v254BaseCandidateSemanticHash, "C|" + row); }
            else if (lane == "ADDITIVE") { v254AdditiveCandidateCount++; V254HashAppend(ref v254AdditiveCandidateSemanticHash, "C|" + row); }
        }
        #endregion

        #region V251 frozen causal BarsAgo context helpers
        /// <summary>
        /// Freezes the bar's context at capture time so research code processing this snapshot
        /// later reads the same values. Unified context and strongest edge are cloned; missing
        /// states fall back to fixed tags such as "NA" or "NO_TRADE".
        /// </summary>
        private void V251CaptureSnapshotResearchContext(BarOfSnapshot snap)
        {
            if (snap == null) return;
            V251FrozenBarContext ctx = new V251FrozenBarContext();
            ctx.Core = unifiedContext == null ? null : unifiedContext.CloneForResearch();
            ctx.StrongestEdge = strongestEdgeState == null ? null : strongestEdgeState.CloneForResearch();
            ctx.Htf15Ready = v221Htf15Ready;
            ctx.Htf15Side = v221Htf15TrendSide;
            ctx.Htf15Score = v221Htf15TrendScore;
            ctx.Htf15Structure = v221Htf15Structure ?? "HTF15_NA";
            ctx.AuctionRegime = auctionRegimeState ?? "NA";
            ctx.Acceptance = acceptanceState ?? "NA";
            ctx.Inventory = inventoryState ?? "NA";
            ctx.Initiative = initiativeState ?? "NA";
            ctx.TradeBias = tradeBias ?? "NO_TRADE";
            ctx.DayValueMigration = currentDay == null ? "NA" : currentDay.ValueMigration;
            ctx.WeekValueMigration = currentWeek == null ? "NA" : currentWeek.ValueMigration;
            ctx.MonthValueMigration = currentMonth == null ? "NA" : currentMonth.ValueMigration;
            ctx.VolumeImpactTag = lastVolumeImpactTag ?? "NORMAL";
            ctx.VolumeImpactScore = lastVolumeImpactScore;
            ctx.VolumeImpactDirection = lastVolumeImpactDirection;
            ctx.VolumeImpactContinuation = lastVolumeImpactContinuation;
            ctx.VolumeImpactReversalRisk = lastVolumeImpactReversalRisk;
            ctx.DayPoc = V225ProfilePrice(currentDay, "POC"); ctx.DayVah = V225ProfilePrice(currentDay, "VAH"); ctx.DayVal = V225ProfilePrice(currentDay, "VAL");
            ctx.WeekPoc = V225ProfilePrice(currentWeek, "POC"); ctx.WeekVah = V225ProfilePrice(currentWeek, "VAH"); ctx.WeekVal = V225ProfilePrice(currentWeek, "VAL");
            ctx.MonthPoc = V225ProfilePrice(currentMonth, "POC"); ctx.MonthVah = V225ProfilePrice(currentMonth, "VAH"); ctx.MonthVal = V225ProfilePrice(currentMonth, "VAL");
            // VWAP bands use offsets 0, ±1 and ±2 for the day, but only 0 and ±1 for week and
            // month.
            ctx.DayVwap = V225VwapPrice(currentDayVwap, 0); ctx.DayVwapUpper1 = V225VwapPrice(currentDayVwap, 1); ctx.DayVwapLower1 = V225VwapPrice(currentDayVwap, -1);
            ctx.DayVwapUpper2 = V225VwapPrice(currentDayVwap, 2); ctx.DayVwapLower2 = V225VwapPrice(currentDayVwap, -2);
            ctx.WeekVwap = V225VwapPrice(currentWeekVwap, 0); ctx.WeekVwapUpper1 = V225VwapPrice(currentWeekVwap, 1); ctx.WeekVwapLower1 = V225VwapPrice(currentWeekVwap, -1);
            ctx.MonthVwap = V225VwapPrice(currentMonthVwap, 0); ctx.MonthVwapUpper1 = V225VwapPrice(currentMonthVwap, 1); ctx.MonthVwapLower1 = V225VwapPrice(currentMonthVwap, -1);
            snap.FrozenResearchContext = ctx;
        }

        /// <summary>
        /// Returns the frozen value only while v251ProcessingSnapshot carries a frozen context.
        /// With no context, or a key not listed here, the live value passed in is returned.
        /// </summary>
        private string V251FrozenMetric(string key, string liveValue)
        {
            V251FrozenBarContext ctx = v251ProcessingSnapshot == null ? null : v251ProcessingSnapshot.FrozenResearchContext;
            if (ctx == null) return liveValue;
            if (key == "DAY_POC") return ctx.DayPoc; if (key == "DAY_VAH") return ctx.DayVah; if (key == "DAY_VAL") return ctx.DayVal;
            if (key == "WEEK_POC") return ctx.WeekPoc; if (key == "WEEK_VAH") return ctx.WeekVah; if (key == "WEEK_VAL") return ctx.WeekVal;
            if (key == "MONTH_POC") return ctx.MonthPoc; if (key == "MONTH_VAH") return ctx.MonthVah; if (key == "MONTH_VAL") return ctx.MonthVal;
            if (key == "DAY_VWAP") return ctx.DayVwap; if (key == "DAY_VWAP_U1") return ctx.DayVwapUpper1; if (key == "DAY_VWAP_L1") return ctx.DayVwapLower1;
            if (key == "DAY_VWAP_U2") return ctx.DayVwapUpper2; if (key == "DAY_VWAP_L2") return ctx.DayVwapLower2;
            if (key == "WEEK_VWAP") return ctx.WeekVwap; if (key == "WEEK_VWAP_U1") return ctx.WeekVwapUpper1; if (key == "WEEK_VWAP_L1") return ctx.WeekVwapLower1;
            if (key == "MONTH_VWAP") return ctx.MonthVwap; if (key == "MONTH_VWAP_U1") return ctx.MonthVwapUpper1; if (key == "MONTH_VWAP_L1") return ctx.MonthVwapLower1;
            return liveValue;
        }
        /// <summary>
        /// These three accessors prefer the frozen snapshot's migration text, then the live unified
        /// context, and return "NA" when neither exists.
        /// </summary>
        private string V251DayValueMigration() { V251FrozenBarContext ctx = v251ProcessingSnapshot == null ? null : v251ProcessingSnapshot.FrozenResearchContext; return ctx != null ? ctx.DayValueMigration : unifiedContext == null ? "NA" : unifiedContext.V251DayValueMigration; }
        private string V251WeekValueMigration() { V251FrozenBarContext ctx = v251ProcessingSnapshot == null ? null : v251ProcessingSnapshot.FrozenResearchContext; return ctx != null ? ctx.WeekValueMigration : unifiedContext == null ? "NA" : unifiedContext.V251WeekValueMigration; }
        private string V251MonthValueMigration() { V251FrozenBarContext ctx = v251ProcessingSnapshot == null ? null : v251ProcessingSnapshot.FrozenResearchContext; return ctx != null ? ctx.MonthValueMigration : unifiedContext == null ? "NA" : unifiedContext.V251MonthValueMigration; }
        #endregion

    }
}
