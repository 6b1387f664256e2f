/*
 * Finishes the research bookkeeping and controls how a long research run is split into passes,
 * resumed and checkpointed. At the end, expired routes collected per candidate id are written to
 * the route audit ledger in ascending id order, and then the map is cleared. Critical coverage
 * joins four candidate id sets and counts the ids that have no full audit. A resume date parsed
 * once from the settings suppresses rows of trading days already written. V286MaybeCheckpoint
 * counts trading-day changes and calls V286WriteCheckpoint every N days, while the emergency path
 * writes a single final marker.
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
        // v281 research finalization: expired routes and critical full-audit coverage.
        private void V281FinalizeExpiredRouteAudits()
        {
            // Sorting by candidate id gives the audit rows a stable order that does not depend on
            // dictionary insertion order.
            foreach (KeyValuePair<int, List<V216QPendingCandidate>> kv in v281ExpiredRoutesByCandidateId.OrderBy(x => x.Key))
            {
                if (kv.Value == null) continue;
                foreach (V216QPendingCandidate pending in kv.Value)
                {
                    if (pending == null) continue;
                    // The state is resolved with endOfData false, so open windows are labelled
                    // FILL_WINDOW_OPEN or WAITING_CONFIRM rather than CENSORED_*, and the row is
                    // written as not selected with no competing route.
                    V250WriteRouteAudit("FINALIZE_EXPIRED_ROUTE", pending, null, "EXPIRED|" + V281ResolveExpiredRouteState(pending, false), false, "NONE");
                }
            }
            // Clearing after the writes means a repeated call writes nothing a second time.
            v281ExpiredRoutesByCandidateId.Clear();
        }

        /// <summary>
        /// Tests run in order against the last research bar, and a negative bar skips its test.
        /// Example: with ExpireBar 100 and ConfirmBar 95, last bar 101 gives EXPIRED_NO_FILL. Last
        /// bar 100 does not pass the strictly-greater expiry test but meets 100 &gt;= 95, so it
        /// gives FILL_WINDOW_OPEN.
        /// </summary>
        private string V281ResolveExpiredRouteState(V216QPendingCandidate pending, bool endOfData)
        {
            if (pending == null) return "NONE";
            int last = v225LastResearchBar;
            if (pending.ExpireBar >= 0 && last > pending.ExpireBar) return "EXPIRED_NO_FILL";
            if (pending.ConfirmBar >= 0 && last >= pending.ConfirmBar) return endOfData ? "CENSORED_FILL_WINDOW_OPEN" : "FILL_WINDOW_OPEN";
            return endOfData ? "CENSORED_BEFORE_CONFIRM" : "WAITING_CONFIRM";
        }

        private void V281FinalizeCriticalFullAuditCoverage()
        {
            // The set union removes duplicates, so a candidate that appears in several sources
            // counts once.
            HashSet<int> critical = new HashSet<int>(v281RouteLinkedCandidateIds);
            critical.UnionWith(v281ModelTriggeredCandidateIds);
            critical.UnionWith(v281ShadowTriggeredCandidateIds);
            critical.UnionWith(v281ProductionFillCandidateIds);
            // The audited figure in the status is the size of the whole audited set, which may
            // include non-critical ids, so it need not equal critical minus missing, as in
            // "MISSING_3|critical=10|audited=12".
            int missing = critical.Count(id => !v281FullAuditedCandidateIds.Contains(id));
            v281CriticalFullAuditCoverageOk = missing == 0;
            v281CriticalFullAuditCoverageStatus = (missing == 0 ? "COMPLETE" : "MISSING_" + missing.ToString(CultureInfo.InvariantCulture))
                + "|critical=" + critical.Count.ToString(CultureInfo.InvariantCulture)
                + "|audited=" + v281FullAuditedCandidateIds.Count.ToString(CultureInfo.InvariantCulture);
        }

        // v286 research passes: 0 = discovery, 1 = validation, 2 = full diagnostic (discovery/validation/OOS split by trading day).
        private bool V286DiscoveryPassActive() { return V286ResearchPassMode == 0; }
        private bool V286ValidationPassActive() { return V286ResearchPassMode == 1; }
        /// <summary>
        /// Any mode of 2 or above counts as full diagnostic.
        /// </summary>
        private bool V286FullDiagnosticPassActive() { return V286ResearchPassMode >= 2; }

        private string V286ResearchPassName()
        {
            // A negative mode makes none of the three predicates true but is still named
            // FULL_DIAGNOSTIC here.
            return V286DiscoveryPassActive() ? "DISCOVERY" : V286ValidationPassActive() ? "VALIDATION" : "FULL_DIAGNOSTIC";
        }

        // Resume: rows of trading days up to V286ResumeWriteAfterTradingDay were written by an earlier run.
        private void V286ResolveResumeDate()
        {
            DateTime d;
            // A null, empty or "NONE" value (in any case), or a value that matches neither
            // yyyy-MM-dd nor yyyyMMdd, leaves MinValue, which turns resume suppression off.
            string raw = (V286ResumeWriteAfterTradingDay ?? "").Trim();
            v285ResumeWriteAfterDate = raw.Length > 0 && !string.Equals(raw, "NONE", StringComparison.OrdinalIgnoreCase)
                && DateTime.TryParseExact(raw, new[] { "yyyy-MM-dd", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                ? d.Date : DateTime.MinValue;
        }

        private bool V286SuppressRowForResume()
        {
            // Suppression needs both dates set, and it covers the resume day itself and every
            // earlier day. The first later trading day writes again.
            return v285ResumeWriteAfterDate != DateTime.MinValue && v281LastResearchTradingDay != DateTime.MinValue
                && v281LastResearchTradingDay.Date <= v285ResumeWriteAfterDate;
        }

        // Lean long runs keep only the core, trade, route, discovery and M2S outputs.
        private bool V286ShouldPersistWriter(string fileName)
        {
            // Outside lean long-run mode, or when no file name is given, every writer is kept.
            if (!V281LongRunLeanActive() || string.IsNullOrEmpty(fileName)) return true;
            // The full audit is excluded before the keep list is checked, because names that carry
            // it can also contain the "_CANDIDATE_" key.
            if (fileName.IndexOf("CANDIDATE_FULL_AUDIT", StringComparison.Ordinal) >= 0) return false;
            string[] keep = { "CORE_BAR", "_TRADE_", "READINESS", "ROUTE_AUDIT", "_CANDIDATE_", "SETUP_DISCOVERY_SUMMARY", "M2S", "DATASET_MANIFEST", "SEGMENT_CONSISTENCY", "LEARNED" };
            // Matching is an ordinal, case-sensitive substring test against any of the keep keys.
            return keep.Any(k => fileName.IndexOf(k, StringComparison.Ordinal) >= 0);
        }

        private void V286MaybeCheckpoint()
        {
            if (!EnableResearchMode || !V286EnablePeriodicCheckpoints) return;
            DateTime day = v281LastResearchTradingDay;
            // The method acts once per new trading day, and later calls in the same day return
            // early.
            if (day == DateTime.MinValue || day == v285LastCheckpointTradingDay) return;
            bool first = v285LastCheckpointTradingDay == DateTime.MinValue;
            // The first day only sets the baseline and is not counted.
            if (first) { v285LastCheckpointTradingDay = day; return; }
            v285CheckpointTradingDayCount++;
            // Math.Max keeps a zero or negative interval from causing a modulo by zero. With an
            // interval of 5, checkpoints fall on counts 5, 10 and so on.
            if (v285CheckpointTradingDayCount % Math.Max(1, V286CheckpointEveryTradingDays) == 0)
                V286WriteCheckpoint("PERIODIC_" + v285CheckpointTradingDayCount.ToString(CultureInfo.InvariantCulture) + "_TRADING_DAYS", false);
            // This is updated after the write, so a periodic checkpoint records the previous day,
            // the last fully processed one, as its resume day.
            v285LastCheckpointTradingDay = day;
        }

        // Flushes the research writers and writes a resumable state marker beside them.
        private void V286WriteCheckpoint(string reason, bool final)
        {
            if (string.IsNullOrEmpty(v225ResearchDirectory)) return;
            try
            {
                // Flushing first means the marker describes data already on disk, and the outcome
                // is recorded as WritersFlushed.
                bool flushed = V227FlushAllWriters();
                // A final checkpoint can resume after the current day, while a periodic one only
                // after the last completed day.
                DateTime resumeDay = final ? v281LastResearchTradingDay : v285LastCheckpointTradingDay;
                v285CheckpointSequence++;
                // The path depends only on the run id and the file is overwritten, so only the
                // latest checkpoint survives, and Sequence shows how many have been written.
                v285CheckpointPath = Path.Combine(v225ResearchDirectory, "AK_GC_V286_CHECKPOINT_" + v225ResearchRunId + ".txt");
                using (StreamWriter w = new StreamWriter(v285CheckpointPath, false))
                {
                    w.WriteLine("RunId=" + v225ResearchRunId);
                    w.WriteLine("Reason=" + (reason ?? "NONE"));
                    w.WriteLine("Final=" + (final ? "1" : "0"));
                    w.WriteLine("Sequence=" + v285CheckpointSequence.ToString(CultureInfo.InvariantCulture));
                    // This is local wall-clock time, not bar time.
                    w.WriteLine("WrittenLocal=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    w.WriteLine("ResearchPass=" + V286ResearchPassName());
                    w.WriteLine("LastResearchBar=" + v225LastResearchBar.ToString(CultureInfo.InvariantCulture));
                    w.WriteLine("LastResearchTradingDay=" + (v281LastResearchTradingDay == DateTime.MinValue ? "NONE" : v281LastResearchTradingDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                    w.WriteLine("ResumeWriteAfterTradingDay=" + (resumeDay == DateTime.MinValue ? "NONE" : resumeDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                    w.WriteLine("CheckpointTradingDays=" + v285CheckpointTradingDayCount.ToString(CultureInfo.InvariantCulture));
                    w.WriteLine("DiscoveryKeys=" + v255DiscoveryStats.Count.ToString(CultureInfo.InvariantCulture));
                    w.WriteLine("M2SSourceBars=" + v286M2SSourceBars.ToString(CultureInfo.InvariantCulture));
                    w.WriteLine("M2SLedgerRows=" + v286M2SLedgerRows.ToString(CultureInfo.InvariantCulture));
                    w.WriteLine("M2SRulesFrozen=" + (v292M2SRulesFrozen ? "1" : "0"));
                    w.WriteLine("WritersFlushed=" + (flushed ? "1" : "0"));
                }
            }
            catch (Exception ex) { v225LastReadinessStatus = "CHECKPOINT_ERROR_" + ex.GetType().Name; }
        }

        private void V286WriteEmergencyPartialState(string reason)
        {
            if (v285EmergencyPartialMarkerWritten || string.IsNullOrEmpty(v225ResearchDirectory)) return;
            // The flag is set before writing, so a failed emergency write is not tried again.
            v285EmergencyPartialMarkerWritten = true;
            V286WriteCheckpoint("EMERGENCY_PARTIAL|" + (reason ?? "UNKNOWN"), true);
        }
    }
}
