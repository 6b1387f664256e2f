/*
 * Turns the current bar snapshot and the shared unifiedContext into short status codes: an edge
 * status, an execution blocker and a setup name. The blocker and the setup name both reuse the
 * edge status. The edge tag and edge distance are handed straight to the V203 versions. Each of
 * the three classifiers returns a fixed code when the snapshot or the context is null.
 */
#region Using declarations
using System;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        #region V154 recovered edge, blocker and good setup name
        private string V154RecoveredEdgeTag(BarOfSnapshot snap)
        {
            return V203RecoveredEdgeTag(snap);
        }

        private double V154RecoveredEdgeDistance(BarOfSnapshot snap)
        {
            return V203RecoveredEdgeDistance(snap);
        }

        private string V154MissingEdgeStatus(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "EDGE_NA";
            // Checks run in order and the first match wins, so a recovered location or an
            // EDGE_RECOVERED quality tag outranks a valid edge. A valid edge counts as EDGE_OK
            // only within 80 ticks on either side: at -95 ticks it falls through to the
            // recovered-tag check.
            if (unifiedContext.V132LocationClass == "RECOVERED_AUCTION_EDGE" || (unifiedContext.EdgeQualityTag ?? "").StartsWith("EDGE_RECOVERED")) return "EDGE_RECOVERED";
            if (V191HasValidEdge() && Math.Abs(unifiedContext.EdgeDistanceTicks) <= 80.0) return "EDGE_OK";
            return V154RecoveredEdgeTag(snap) != "NO_EDGE" ? "EDGE_RECOVERED" : "EDGE_MISSING_AUDIT";
        }

        private string V154ExecutionBlocker(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "BLOCK_NO_SNAP";
            // Blockers are tested in priority order and only the first one is reported, so a bar
            // that fails both the reaction check and the flow check reads
            // BLOCK_ACCEPT_OR_BREAK_FAIL.
            if (V153ReactionV3(snap) == "ACCEPT_OR_BREAK_FAIL") return "BLOCK_ACCEPT_OR_BREAK_FAIL";
            if (V150SetupFamilyV2(snap).IndexOf("VALUE_AREA_BREAKOUT") >= 0) return "BLOCK_VALUE_AREA_BREAKOUT";
            if (V154MissingEdgeStatus(snap) == "EDGE_MISSING_AUDIT") return "BLOCK_NO_EDGE";
            if (!V155HasGoodFlow(snap)) return "BLOCK_NO_FLOW";
            int dir = V153ResearchDirection(snap);
            // This blocks only when flow opposes a nonzero direction with a magnitude of at least
            // 60. With dir 1, flow side -1 and score -65 it blocks; with score -55 it returns OK.
            if (dir != 0 && unifiedContext.V132FlowSide == -dir && Math.Abs(unifiedContext.V132FlowScore) >= 60.0) return "BLOCK_FLOW_AGAINST";
            return "OK";
        }

        private string V154GoodSetupName(BarOfSnapshot snap)
        {
            if (snap == null || unifiedContext == null) return "NO_SETUP";
            string family = V150SetupFamilyV2(snap).ToUpperInvariant();
            string rx = V153ReactionV3(snap);
            // Only rejection reactions name a setup. REJECT_DIRTY_RETEST gives _RETEST,
            // REJECT_CLEAN gives _CLEAN, and any other accepted REJECT code gives _DELTA.
            if (!rx.StartsWith("REJECT") || rx == "REJECT_AGAINST_DIRECTION" || rx == "REJECT_WEAK") return "NO_SETUP_WAIT_REACTION";
            string suffix = rx == "REJECT_DIRTY_RETEST" ? "_RETEST" : rx == "REJECT_CLEAN" ? "_CLEAN" : "_DELTA";
            string name;
            // Patterns are tried in order on the upper-cased family, so poc_reversion_val with
            // REJECT_CLEAN yields SETUP_POC_REVERSION_CLEAN. Unmatched families without a
            // recovered edge give NO_SETUP_ plus the family, except FLOW_REACTION_NO_EDGE on a
            // retest.
            if (family.IndexOf("VALUE_AREA_BREAKOUT") >= 0) name = "VALUE_AREA_BREAKOUT";
            else if (family.IndexOf("3DRIVE") >= 0) name = "3DRIVE_PRZ";
            else if (family.StartsWith("POC_REVERSION")) name = "POC_REVERSION";
            else if (family.StartsWith("VAL_REJECTION") || family.StartsWith("VAH_REJECTION")) name = "VA_REJECTION";
            else if (family == "HTF_VWAP_REACTION") name = "HTF_VWAP_REACTION";
            else if (family.StartsWith("VWAP_REACTION") || family.StartsWith("VWAP_BAND_REACTION")) name = "VWAP_REACTION";
            else if (family.StartsWith("HVN_BOUNCE")) name = "HVN_BOUNCE";
            else if (V154MissingEdgeStatus(snap) == "EDGE_RECOVERED") name = "RECOVERED_EDGE";
            else if (family == "FLOW_REACTION_NO_EDGE" && suffix == "_RETEST") return "SETUP_FLOW_REJECT_RETEST";
            else return "NO_SETUP_" + family;
            return "SETUP_" + name + suffix;
        }
        #endregion
    }
}
