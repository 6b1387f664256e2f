/*
 * Turns each bar's snapshot into setup-veto audit rows, shadow exhaustion setup options,
 * edge-classifier parity rows and per-event percentile calibration rows. V270CaptureCurrentContext
 * freezes the snapshot and unifiedContext into a V216QBarState. The resolvers then match
 * hard-coded rules on family, side, session phase and auction regime to produce ";"-joined veto
 * IDs. The register methods deduplicate through the shared v270VetoDetectionKeys set, bump shared
 * counters and emit rows via V270WriteSetupVetoAudit, which deduplicates again on its own key.
 * Calibration ranks each raw value against past-only reservoirs before adding it.
 */
#region Using declarations
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations.Schema;
using System.Net.Sockets;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Core.FloatingPoint;
using SharpDX.Direct2D1;
using SharpDX;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using NinjaTrader.Gui.Chart;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Returns null when the snapshot or unifiedContext is missing, and every caller here stops
        /// on null. Missing text fields get fallback tags such as "TIME_NA". A NaN edge distance
        /// becomes 1e6 ticks so that distance tests treat it as far away, and a negative distance
        /// is made positive.
        /// </summary>
        private V216QBarState V270CaptureCurrentContext(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return null;
            return new V216QBarState
            {
                BarIndex = snap.BarIndex,
                Time = snap.Time,
                TimePhase = V192SessionPhase(snap) ?? "TIME_NA",
                AuctionRegime = auctionRegimeState ?? "NA",
                EdgeTag = unifiedContext.EdgeTag ?? "NO_EDGE",
                EdgeTF = V143EdgeTF(snap) ?? "TF_NONE",
                EdgeLevel = V143EdgeLevel(snap) ?? "LVL_NONE",
                EdgeState = V143EdgeState(snap) ?? "STATE_NONE",
                EdgeDistanceTicks = Double.IsNaN(unifiedContext.EdgeDistanceTicks) ? 1e6 : Math.Abs(unifiedContext.EdgeDistanceTicks),
                EdgePrice = unifiedContext.EdgePrice,
                EdgeScore = unifiedContext.EdgeScore,
                EdgeClusterCount = unifiedContext.EdgeClusterCount,
                FirstTouch = unifiedContext.V88FirstTouch,
                Htf15Ready = unifiedContext.V221Htf15Ready,
                Htf15Side = unifiedContext.V221Htf15Side,
                Htf15Score = unifiedContext.V221Htf15Score,
                Htf15Structure = unifiedContext.V221Htf15Structure ?? "HTF15_NA"
            };
        }

        /// <summary>
        /// Hard vetoes for a candidate that has an entry model. The family must match exactly after
        /// V270Upper, while phase and regime match by substring. Example: a short
        /// ORDER_BLOCK_FIRST_MITIGATION in a phase containing NY_LATE, in a ROTATION regime, with a
        /// NEXT_OPEN model, gives "A2_NEXT_OPEN". The two rules need different families, so at most
        /// one ID results.
        /// </summary>
        private string V270ResolveVetoIds(V216QBarState state, string family, string entryModel, int side)
        {
            // Side 0 means no direction, so no rule can apply.
            if (state == null || side == 0) return "NONE";
            string fam = V270Upper(family);
            string phase = V270Upper(state.TimePhase);
            bool rotation = V270Upper(state.AuctionRegime).Contains("ROTATION");
            List<string> ids = new List<string>();
            string model = V270Upper(entryModel);
            if (fam == "ORDER_BLOCK_FIRST_MITIGATION" && side < 0 && phase.Contains("NY_LATE") && rotation && model.Contains("NEXT_OPEN"))
                ids.Add("A2_NEXT_OPEN");
            if (fam == "HTF_VWAP_REACTION_RETEST" && side > 0 && phase.Contains("AFTER_HOURS") && rotation)
                ids.Add("A35");
            // "NONE" is the sentinel the register methods use to mean that nothing is logged.
            return ids.Count == 0 ? "NONE" : String.Join(";", ids);
        }

        /// <summary>
        /// Option-level hard veto: it takes no entry model and checks only the A35 rule, so
        /// A2_NEXT_OPEN never appears on a setup option.
        /// </summary>
        private string V270ResolveOptionVetoIds(V216QBarState state, string family, int side)
        {
            if (state == null || side == 0) return "NONE";
            string fam = V270Upper(family);
            string phase = V270Upper(state.TimePhase);
            bool rotation = V270Upper(state.AuctionRegime).Contains("ROTATION");
            if (fam == "HTF_VWAP_REACTION_RETEST" && side > 0 && phase.Contains("AFTER_HOURS") && rotation)
                return "A35";
            return "NONE";
        }

        /// <summary>
        /// IDs that are logged but never block. The three rules need different families, so one
        /// call yields at most one ID.
        /// </summary>
        private string V270ResolveOptionAuditOnlyVetoIds(V216QBarState state, string family, int side)
        {
            if (state == null || side == 0) return "NONE";
            string fam = V270Upper(family);
            string phase = V270Upper(state.TimePhase);
            bool rotation = V270Upper(state.AuctionRegime).Contains("ROTATION");
            List<string> ids = new List<string>();
            if (fam == "IAU_FLAT_KIJUN_REACTION" && side > 0 && phase.Contains("AFTER_HOURS") && rotation)
                ids.Add("A1_SOFT");
            if (fam == "ORDER_BLOCK_FIRST_MITIGATION" && side < 0 && phase.Contains("NY_LATE") && rotation)
                ids.Add("A2_MODEL_AUDIT");
            if (fam == "DELTA_STRUCTURE_PULLBACK" && side > 0 && phase.Contains("NY_MID") && rotation)
                ids.Add("A4_WATCH");
            return ids.Count == 0 ? "NONE" : String.Join(";", ids);
        }

        /// <summary>
        /// Writes one setup-veto row unless an identical row (same event, bar, family, model, side,
        /// veto IDs, route and decision) has already been written this run. The quality column
        /// comes from the passed feature or, failing that, the feature stored for the bar. It stays
        /// Q0_UNAVAILABLE when neither exists.
        /// </summary>
        private void V270WriteSetupVetoAudit(string eventType, V216QBarState state, string family, string entryModel, int side,
            double score, string vetoIds, string routeCode, string decision, V238ResearchFeatureSnapshot feature = null)
        {
            if (v269SetupVetoAuditWriter == null || state == null) return;
            string auditKey = (eventType ?? "NONE") + "|" + state.BarIndex.ToString() + "|" + (family ?? "NONE") + "|" + (entryModel ?? "NONE") + "|" +
                side.ToString() + "|" + (vetoIds ?? "NONE") + "|" + (routeCode ?? "NONE") + "|" + (decision ?? "NONE");
            // Add returning false means this exact combination was written before, so the row and
            // the row counter are both skipped.
            if (!v270AuditKeys.Add(auditKey)) return;
            string quality = "Q0_UNAVAILABLE";
            V238ResearchFeatureSnapshot source = feature;
            if (source == null) v238FeatureByBar.TryGetValue(state.BarIndex, out source);
            if (source != null) quality = V238ResolveAlignedSourceQuality(source, side);
            // Nineteen columns in a fixed order. Their position must line up with the audit file's
            // header.
            List<string> values = new List<string> { V225ResearchSchemaVersion, v225ResearchRunId, eventType, V225T(state.Time), V225D(state.Time),
                V225I(state.BarIndex), family ?? "NONE", entryModel ?? "NONE", V225I(side), state.TimePhase ?? "TIME_NA", state.AuctionRegime ?? "NA",
                state.EdgeTF ?? "TF_NONE", state.EdgeLevel ?? "LVL_NONE", quality, V225F(score), vetoIds ?? "NONE", routeCode ?? "NONE",
                decision ?? "NONE", "V272_CAUSAL_EDGE_EHR_VETO_AUDIT" };
            V225WriteRow(v269SetupVetoAuditWriter, values, v269SetupVetoAuditHeaderCount, "V272_SETUP_VETO_AUDIT");
            // Counts only rows that passed deduplication.
            v269SetupVetoAuditRows++;
        }

        /// <summary>
        /// The key has the form bar|side|family|ids with no suffix. A hard candidate detection uses
        /// the same format, so the same setup found as an option and as a candidate is counted and
        /// logged once.
        /// </summary>
        private void V270RegisterVetoDetection(V216QBarState state, V238ResearchFeatureSnapshot feature,
            V238SetupOption option, string vetoIds, string scope)
        {
            if (state == null || option == null || String.IsNullOrEmpty(vetoIds) || vetoIds == "NONE") return;
            string dedupeKey = state.BarIndex.ToString() + "|" + option.Side.ToString() + "|" + (option.Family ?? "NONE") + "|" + vetoIds;
            bool firstObservation = v270VetoDetectionKeys.Add(dedupeKey);
            if (!firstObservation)
                return;
            v270VetoDetections++;
            // Total detections rise once per key, but each ID in a joined list gets its own count.
            // For example, "A2_NEXT_OPEN;A35" adds one to both IDs.
            foreach (string vetoIdItem in vetoIds.Split(';'))
            {
                int old = 0;
                v270VetoDetectionCounts.TryGetValue(vetoIdItem, out old);
                v270VetoDetectionCounts[vetoIdItem] = old + 1;
            }
            // The scope string goes into the decision column, and the route is always NONE for
            // detections.
            V270WriteSetupVetoAudit("SETUP_VETO_DETECTED", state, option.Family, V270DefaultEntryModelForFamily(option.Family),
                option.Side, option.Score, vetoIds, "NONE", scope, feature);
        }

        private void V270RegisterCandidateVetoDetection(V216QBarState state, V238ResearchFeatureSnapshot feature,
            string family, int side, double score, string vetoIds, bool hardBlock)
        {
            if (state == null || side == 0 || String.IsNullOrEmpty(vetoIds) || vetoIds == "NONE") return;
            // The "|AUDIT_ONLY" suffix keeps audit-only keys apart from hard keys for the same
            // bar, side, family and IDs. It matches the key built inline in
            // V270ApplySetupOptionVetoes, so option and candidate audit-only detections also
            // collapse to one.
            string qBlockSuffix = hardBlock ? "" : "|AUDIT_ONLY";
            string dedupeKey = state.BarIndex.ToString() + "|" + side.ToString() + "|" + (family ?? "NONE") + "|" + vetoIds + qBlockSuffix;
            bool firstObservation = v270VetoDetectionKeys.Add(dedupeKey);
            if (!firstObservation)
                return;
            v270VetoDetections++;
            // Audit-only detections are counted both in the total and in their own counter.
            if (!hardBlock) v270VetoAuditOnlyDetections++;
            foreach (string vetoIdItem in vetoIds.Split(';'))
            {
                int old = 0;
                v270VetoDetectionCounts.TryGetValue(vetoIdItem, out old);
                v270VetoDetectionCounts[vetoIdItem] = old + 1;
            }
            // A hard block logs the family's default entry model. An audit-only hit is pinned to
            // NEXT_OPEN with a decision that marks it non-blocking.
            V270WriteSetupVetoAudit(hardBlock ? "CANDIDATE_VETO_DETECTED" : "CANDIDATE_VETO_ENTRY_MODEL_AUDIT", state, family,
                hardBlock ? V270DefaultEntryModelForFamily(family) : "NEXT_OPEN", side, score, vetoIds, "NONE",
                hardBlock ? "RESEARCH_ONLY|CHART_AND_ROUTE_BLOCKED" : "AUDIT_ONLY_UNTIL_EXACT_ENTRY_MODEL_EXISTS", feature);
        }

        /// <summary>
        /// Mutates the option objects in place. Each non-null, directional option gets its veto
        /// fields overwritten, so a repeat call resets them. Hard and audit-only checks are
        /// independent, so one option can produce both a hard detection and an audit-only row.
        /// </summary>
        private void V270ApplySetupOptionVetoes(BarOfSnapshot snap, V238ResearchFeatureSnapshot feature,
            List<V238SetupOption> options)
        {
            if (snap == null || options == null || options.Count == 0) return;

            // One context is captured for the whole list, so all options on the bar are judged
            // against the same phase and regime.
            V216QBarState rawState = V270CaptureCurrentContext(snap);
            if (rawState == null) return;

            foreach (V238SetupOption opt in options.Where(delegate(V238SetupOption x) { return x != null && x.Side != 0; }))
            {
                string optionVetoIds = V270ResolveOptionVetoIds(rawState, opt.Family, opt.Side);
                opt.V270VetoIds = optionVetoIds;
                opt.V270Vetoed = optionVetoIds != "NONE";
                // The scope is only a label. Blocking relies on V270Vetoed being read elsewhere.
                opt.V270VetoScope = opt.V270Vetoed ? "SETUP_OPTION_HARD" : "NONE";
                if (opt.V270Vetoed)
                {
                    V270RegisterVetoDetection(rawState, feature, opt, optionVetoIds, "RESEARCH_CANDIDATE_ONLY|CHART_AND_ROUTE_BLOCKED");
                }
                string optionAuditOnlyVetoIds = V270ResolveOptionAuditOnlyVetoIds(rawState, opt.Family, opt.Side);
                if (optionAuditOnlyVetoIds != "NONE")
                {
                    // Built by hand in the same bar|side|family|ids|AUDIT_ONLY format that
                    // V270RegisterCandidateVetoDetection uses, so both paths share deduplication.
                    string auditOnlyKey = rawState.BarIndex.ToString() + "|" + opt.Side.ToString() + "|" + (opt.Family ?? "NONE") + "|" + optionAuditOnlyVetoIds + "|AUDIT_ONLY";
                    if (v270VetoDetectionKeys.Add(auditOnlyKey))
                    {
                        v270VetoDetections++;
                        v270VetoAuditOnlyDetections++;
                        foreach (string auditItem in optionAuditOnlyVetoIds.Split(';'))
                        {
                            int old = 0;
                            v270VetoDetectionCounts.TryGetValue(auditItem, out old);
                            v270VetoDetectionCounts[auditItem] = old + 1;
                        }
                        V270WriteSetupVetoAudit("SETUP_VETO_ENTRY_MODEL_AUDIT", rawState, opt.Family, "NEXT_OPEN",
                            opt.Side, opt.Score, optionAuditOnlyVetoIds, "NONE", "AUDIT_ONLY_UNTIL_EXACT_ENTRY_MODEL_EXISTS", feature);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the options stored for a bar and collects the veto IDs of vetoed options with the
        /// same side and the exact, case-sensitive family. The result is flattened, blanks and NONE
        /// are dropped, duplicates are removed and the list is sorted. Example: two matches
        /// carrying "A35" and "A35;A2_NEXT_OPEN" give "A2_NEXT_OPEN;A35". A bar with no stored list
        /// gives "NONE".
        /// </summary>
        private string V270GetFrozenOptionVetoIds(int barIndex, string family, int side)
        {
            List<V238SetupOption> frozen = null;
            if (!v238SetupOptionsByBar.TryGetValue(barIndex, out frozen) || frozen == null)
                return "NONE";
            List<string> ids = frozen.Where(delegate(V238SetupOption x)
                {
                    return x != null && x.Side == side && x.V270Vetoed && String.Equals(x.Family, family, StringComparison.Ordinal);
                }).SelectMany(delegate(V238SetupOption x)
                {
                    return (x.V270VetoIds ?? "NONE").Split(';');
                }).Where(delegate(string x)
                {
                    return !String.IsNullOrWhiteSpace(x) && x != "NONE";
                }).Distinct().OrderBy(delegate(string x) { return x; }).ToList();
            return ids.Count == 0 ? "NONE" : String.Join(";", ids);
        }

        private void V271EhrReject(V216QBarState state, V238ResearchFeatureSnapshot f, int side, double score, string reason)
        {
            // Per-reason counter. The reason appears both in the event type and in the decision
            // column of the row.
            int old=0; v271EhrRejectCounts.TryGetValue(reason, out old); v271EhrRejectCounts[reason]=old+1;
            V270WriteSetupVetoAudit("EHR_REJECT_"+reason, state, "EVENT_OBSERVATION_EXH", "PARALLEL_MODELS", side, score, "NONE", "NONE", reason, f);
        }

        /// <summary>
        /// Distance from the bar's High–Low range to a price, in ticks, and 0 when the price lies
        /// inside the range. Example: Low 100.00, TickSize 0.25, price 99.50 gives 2. Invalid input
        /// returns Int32.MaxValue, so any distance limit rejects it.
        /// </summary>
        private int V272RangeDistanceTicks(BarOfSnapshot snap, double edgePrice)
        {
            if (snap == null || TickSize <= 0.0 || Double.IsNaN(edgePrice) || Double.IsInfinity(edgePrice)) return Int32.MaxValue;
            double d = edgePrice < snap.Low ? (snap.Low - edgePrice) / TickSize :
                (edgePrice > snap.High ? (edgePrice - snap.High) / TickSize : 0.0);
            // Rounding is away from zero, so 2.5 ticks counts as 3.
            return Math.Max(0, (int)Math.Round(d, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// A staged funnel that turns a dominant exhaustion event into a shadow setup option. Each
        /// stage that passes increments a run-wide counter and, inside the research window, a
        /// second counter. Each failure writes one EHR_REJECT row and stops, so the counters read
        /// as successive pass totals and the stage order matters.
        /// </summary>
        private void V270AddRobustExhaustionOption(BarOfSnapshot snap, V238ResearchFeatureSnapshot f)
        {
            if (snap == null || f == null) return;
            V216QBarState s = V270CaptureCurrentContext(snap);
            if (s == null) return;
            // Non-EXH events and directionless events leave silently, before any counter or row.
            if (V270Upper(f.DominantEventCode) != "EXH" || f.DominantEventSide == 0) return;
            bool inWindow = V250InsideResearchWindow(snap.Time);
            int side = f.DominantEventSide; double score = f.DominantEventScore;
            v270EhrDetected++; if(inWindow)v281EhrResearchDetected++;
            V270WriteSetupVetoAudit("EHR_STAGE_DOMINANT_EXH", s, "EVENT_OBSERVATION_EXH", "PARALLEL_MODELS", side, score, "NONE", "NONE", "STAGE_1", f);
            if (!V239EventEligible("EXH", f, 1)) { V271EhrReject(s,f,side,score,"EVENT_NOT_ELIGIBLE"); return; } v270EhrEligible++; if(inWindow)v281EhrResearchEligible++;
            // Any directional BASE-lane option with a family other than NONE blocks the event.
            // Options this method adds are ADDITIVE, so they never trigger this check.
            if (v238ActiveSetupOptions != null && v238ActiveSetupOptions.Any(
                delegate(V238SetupOption x) { return x != null && String.Equals(x.SourceLane, "BASE", StringComparison.Ordinal) && x.Side != 0 && x.Family != "NONE"; }))
            { V271EhrReject(s,f,side,score,"BASE_SETUP_PRESENT"); return; } v270EhrNoBasePassed++; if(inWindow)v281EhrResearchNoBasePassed++;
            if (!String.Equals(V238ResolveAlignedSourceQuality(f,side),"Q2_TRUE_ALIGNED")) { V271EhrReject(s,f,side,score,"NOT_EXACT_Q2"); return;} v270EhrQ2Passed++; if(inWindow)v281EhrResearchQ2Passed++;
            // Accepts scores from V354StrongDefense up to but not including 80.
            if (score < V354StrongDefense || score >= 80.0) { V271EhrReject(s,f,side,score,"SCORE_OUTSIDE_70_79"); return;} v270EhrScorePassed++; if(inWindow)v281EhrResearchScorePassed++;
            if (!V270Contains(s.AuctionRegime,"ROTATION")) { V271EhrReject(s,f,side,score,"NOT_ROTATION"); return;} v270EhrRotationPassed++; if(inWindow)v281EhrResearchRotationPassed++;
            V271EdgeIdentity edge = V271ClassifyEdge(s.EdgeTag, V138EdgeText());
            // The edge must be a daily, weekly or monthly VWAP U1/L1 level that is still naked and
            // untested. All three conditions are required.
            bool dwm = edge.Tf=="TF_DAILY" || edge.Tf=="TF_WEEKLY" || edge.Tf=="TF_MONTHLY";
            bool vwap = edge.Level=="LVL_VWAP_U1" || edge.Level=="LVL_VWAP_L1";
            bool naked = edge.State=="STATE_NAKED_UNTESTED";
            if (!dwm || !vwap || !naked) { V271EhrReject(s,f,side,score,"NOT_NAKED_DWM_VWAP_U1_L1"); return;}
            v270EhrVwapPassed++; if(inWindow)v281EhrResearchVwapPassed++;
            int distanceTicks = V272RangeDistanceTicks(snap, s.EdgePrice);
            // Also catches the Int32.MaxValue returned for a missing edge price.
            if (distanceTicks > 20) { V271EhrReject(s,f,side,score,"RANGE_DISTANCE_GT_20"); return; }
            v270EhrDistancePassed++; if(inWindow)v281EhrResearchDistancePassed++;
            bool firstTouch = s.FirstTouch;
            bool insideRange = distanceTicks == 0;
            // EXACT needs distance 0 together with a first touch. Because distances of 1–4 without
            // a first touch are rejected below, 1–4 with a first touch become NEAR, 5–12 are NEAR,
            // and 13–20 are FAR.
            string distance = distanceTicks <= 4 && firstTouch && insideRange ? "EXACT" :
                (distanceTicks <= 12 ? "NEAR" : "FAR");
            if (distanceTicks <= 4 && !firstTouch) { V271EhrReject(s,f,side,score,"TOUCH_NOT_FIRST_RETURN"); return; }
            // Monthly is the fallback because the earlier check already limited the timeframe to
            // daily, weekly or monthly.
            string band = edge.Tf=="TF_DAILY" ? "D" : (edge.Tf=="TF_WEEKLY" ? "W" : "M");
            string code = "EHR_"+band+"_"+distance;
            if(v238ActiveSetupOptions==null)v238ActiveSetupOptions=new List<V238SetupOption>();
            // The same family, side and code already present on this bar ends the call with no
            // row, after the stage counters have already been incremented.
            if (v238ActiveSetupOptions.Any(
                delegate(V238SetupOption x) { return x != null && String.Equals(x.Family,"EVENT_OBSERVATION_EXH",StringComparison.Ordinal) && x.Side==side && String.Equals(x.Code, code, StringComparison.Ordinal); }))
                return;
            V238SetupOption option=new V238SetupOption();
            option.Family="EVENT_OBSERVATION_EXH";
            option.Code=code;
            option.Side=side;
            option.Score=score;
            option.Reason="V272_EXH_ROTATION_"+band+"_NAKED_"+edge.Band+"_"+distance+"_Q2_S70_79";
            option.SourceLane="ADDITIVE";
            v238ActiveSetupOptions.Add(option);
            v269ExhaustionSetupOptions++; if(inWindow)v281EhrResearchOptions++;
            // The option code goes in the route column and the decision records SHADOW_ONLY plus
            // the distance label.
            V270WriteSetupVetoAudit("SETUP_OPTION_CREATED", s, option.Family, "PARALLEL_MODELS", side, score, "NONE", code, "SHADOW_ONLY|"+distance, f);
        }

        /// <summary>
        /// Checks that the captured context's TF, broad level and state equal the direct
        /// classifier's output. A row is written on every mismatch and also on every 100th bar
        /// (including bar 0) as a sample of matches.
        /// </summary>
        private void V271AuditEdgeParser(BarOfSnapshot snap)
        {
            if (snap == null || v271EdgeParityWriter == null) return;
            V271EdgeIdentity direct = V271CurrentEdgeIdentity();
            V216QBarState captured = V270CaptureCurrentContext(snap);
            if (captured == null) return;
            string directBroad = V271BroadEdgeLevel(direct);
            bool match = captured.EdgeTF == direct.Tf && captured.EdgeLevel == directBroad && captured.EdgeState == direct.State;
            if (!match) v271EdgeParityMismatches++;
            if (!match || snap.BarIndex % 100 == 0)
            {
                List<string> values = new List<string> { V225ResearchSchemaVersion,v225ResearchRunId,V225T(snap.Time),V225I(snap.BarIndex),direct.Tag,direct.Tf,direct.Level,direct.State,
                    captured.EdgeTF,captured.EdgeLevel,captured.EdgeState,V225B(match),"ONE_CANONICAL_CLASSIFIER" };
                V225WriteRow(v271EdgeParityWriter, values, v271EdgeParityHeaderCount, "V272_EDGE_PARITY");
                v271EdgeParityRows++;
            }
        }

        /// <summary>
        /// Reservoirs are created on first use for each key and then live for the whole run.
        /// </summary>
        private V271Reservoir V271ReservoirFor(string key)
        {
            V271Reservoir r; if(!v271CalibrationReservoirs.TryGetValue(key,out r))
            { r=new V271Reservoir(); v271CalibrationReservoirs[key]=r; } return r;
        }

        /// <summary>
        /// Negative percentiles are labelled WARMUP. Otherwise the value falls into upper-tail
        /// bands, for example 96 gives P95_99 and 80 gives LT_P85.
        /// </summary>
        private string V271PercentileBucket(double p)
        {
            if(p<0)return"WARMUP";
            if(p>=99)return"P99_PLUS";
            if(p>=95)return"P95_99";
            if(p>=90)return"P90_95";
            if(p>=85)return"P85_90";
            return"LT_P85";
        }

        /// <summary>
        /// Each event type is ranked in two reservoirs, one per session phase and one per half-hour
        /// of Eastern time. Example: 09:47 maps to "09:30", giving the key "DELTA_BAR|T|09:30".
        /// Non-positive raw values are ignored entirely.
        /// </summary>
        private void V271WriteCalibration(BarOfSnapshot snap,string eventType,double raw,bool proxy,int side)
        {
            if(v271EventCalibrationWriter==null||snap==null||raw<=0)return;
            string phase=V192SessionPhase(snap)??"TIME_NA";
            DateTime q=V356GCanonicalEastern(snap.Time);
            int minute=q.Minute<30?0:30;
            string timeBucket=q.ToString("HH")+":"+minute.ToString("00");
            string sessionKey=eventType+"|S|"+phase,todKey=eventType+"|T|"+timeBucket;
            V271Reservoir sr=V271ReservoirFor(sessionKey),tr=V271ReservoirFor(todKey);
            // The ranks and the median are taken before the current value is added, so they
            // describe past values only.
            double sessionPct=sr.Rank(raw),todPct=tr.Rank(raw),median=sr.Median();
            // Ratio to the session median, forced to 0 while the median is not yet positive.
            double session=median<=0?0:raw/median;
            // The range in ticks is floored at 1 so a zero-range bar does not divide by zero.
            // Example: High−Low 2.0 with TickSize 0.25 gives 8, so a raw value of 400 gives 50.
            double tickDenominator=TickSize<=0?0:Math.Max(1,(snap.High-snap.Low)/TickSize);
            double range=raw/tickDenominator;
            // V276 compact strategy-event stride: keep all online reservoirs/history; reduce only CSV
            // serialization volume during long-run soaks.
            if(!V261CompactLongRunActive()||(eventType!="DELTA_BAR"&&eventType!="CANDLE_VOLUME")||(snap.BarIndex%10)==0)
            {
                // The edge identity is only looked up when a row is actually written.
                V271EdgeIdentity identity=V271CurrentEdgeIdentity();
                List<string> values=new List<string>(){V225ResearchSchemaVersion,v225ResearchRunId,V225T(snap.Time),V225D(snap.Time),V225I(snap.BarIndex),eventType,V225I(side),
                    V225F(raw),phase,timeBucket,V225F(sessionPct),V225F(todPct),V225F(session),V225F(range),V271PercentileBucket(sessionPct),V225B(proxy),
                    identity.Tf,identity.Level,identity.State,"ONLINE_RESERVOIR_256|PAST_ONLY|COMPACT_EVENT_STRIDE_10"};
                V225WriteRow(v271EventCalibrationWriter,values,v271EventCalibrationHeaderCount,"V272_EVENT_CALIBRATION");
                v271EventCalibrationRows++;
            }
            // Both reservoirs are updated even when the stride skips the row, so later ranks see
            // every event.
            sr.Add(raw);tr.Add(raw);
        }

        /// <summary>
        /// Total traded volume at one price, from the snapshot's per-price buy and sell maps,
        /// looked up through PriceToKey. A side with no entry at that key adds 0, and a NaN price
        /// returns 0.
        /// </summary>
        private double V272VolumeAtPrice(BarOfSnapshot snap,double price)
        {
            if(snap==null||Double.IsNaN(price))return 0;
            int key=PriceToKey(price);double buy=0,sell=0;
            if(snap.BuyByPrice!=null)snap.BuyByPrice.TryGetValue(key,out buy);
            if(snap.SellByPrice!=null)snap.SellByPrice.TryGetValue(key,out sell);
            return buy+sell;
        }
    }
}
