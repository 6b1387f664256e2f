/*
 * Defines research cells and tests candidates against them. Hypothesis, veto, path-rule and route
 * records hold string patterns that default to "ANY". V267MatchHypothesis and V267MatchVeto pass a
 * candidate and one entry-model view through V267FieldMatch one dimension at a time. On the way
 * they derive side, score, touch, quality, HTF and event buckets. Touch and quality are read from
 * the per-bar feature snapshots in v238FeatureByBar. V267BuildVetos and V267BuildRoutes supply
 * definitions, with routes taken from the non-shadow entries of v251RouteRegistry. The stat
 * records hold counts, R sums and day and month breakdowns per id.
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
        /// One entry model's view of a candidate, of which the match methods here read only Model.
        /// EntryBar starts at -1 and EntryPrice at NaN, so an unset entry differs from bar 0 or a
        /// real price.
        /// </summary>
        private sealed class V267ModelView
        {
            public string Model;
            public bool Triggered;
            public int EntryBar = -1;
            public double EntryPrice = double.NaN;
            public string Status = "OPEN";
            public double Mfe60;
            public double Mae60;
        }

        /// <summary>
        /// Every string field from Family to ScoreBucket is a V267FieldMatch pattern. The "ANY"
        /// default leaves that dimension open, so a definition that sets only Family and Side
        /// matches every session, regime and bucket. V267MatchHypothesis does not read the
        /// Development* and Min* fields.
        /// </summary>
        private sealed class V267HypothesisDefinition
        {
            public string Id;
            public string Label;
            public string Family = "ANY";
            public string EntryModel = "ANY";
            public string Side = "ANY";
            public string Session = "ANY";
            public string Regime = "ANY";
            public string EdgeTF = "ANY";
            public string EdgeLevel = "ANY";
            public string EdgeState = "ANY";
            public string Touch = "ANY";
            public string Htf = "ANY";
            public string EventBucket = "ANY";
            public string Quality = "ANY";
            public string ScoreBucket = "ANY";
            public int DevelopmentN;
            public double DevelopmentMeanR;
            public string DevelopmentEvidence = "NOT_RECORDED";
            public int MinN;
            public int MinDays;
            public int MinMonths;
        }

        /// <summary>
        /// Uses the same thirteen pattern fields and "ANY" defaults as a hypothesis and is tested
        /// by V267MatchVeto. It carries development figures but no minimum-sample thresholds.
        /// </summary>
        private sealed class V267VetoDefinition
        {
            public string Id;
            public string Label;
            public string Family = "ANY";
            public string EntryModel = "ANY";
            public string Side = "ANY";
            public string Session = "ANY";
            public string Regime = "ANY";
            public string EdgeTF = "ANY";
            public string EdgeLevel = "ANY";
            public string EdgeState = "ANY";
            public string Touch = "ANY";
            public string Htf = "ANY";
            public string EventBucket = "ANY";
            public string Quality = "ANY";
            public string ScoreBucket = "ANY";
            public int DevelopmentN;
            public double DevelopmentMeanR;
        }

        private sealed class V267PathRule
        {
            public string Id;
            public string Label;
            public string Family = "ANY";
            public string EntryModel = "ANY";
            public string Archetype = "ANY";
            public string RequiredClusterRole = "ANY";
            public string RequiredScoreBucket = "ANY";
            public int DevelopmentN;
            public double DevelopmentIncrementalR;
        }

        /// <summary>
        /// V267BuildRoutes fills only Code and Label, so the three development figures stay 0 for
        /// routes built there.
        /// </summary>
        private sealed class V267RouteDefinition
        {
            public string Code;
            public string Label;
            public int DevelopmentN;
            public double DevelopmentRealisticR;
            public double DevelopmentStressR;
        }

        /// <summary>
        /// The day and month maps compare keys ordinally, so the same day or month must be
        /// formatted identically to land in one entry. The maps are readonly references whose
        /// contents still change.
        /// </summary>
        private sealed class V267FrozenStat
        {
            public string Id;
            public string Label;
            public int N, TP, SL, Time, VetoN, PathRuleN;
            public double SumRealistic, SumStress, SumMfe, SumMae;
            public readonly Dictionary<string, int> DayN = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> DayNetR = new Dictionary<string, double>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> MonthN = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> MonthNetR = new Dictionary<string, double>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Same tally as V267FrozenStat, without excursion sums or the veto and path-rule counts.
        /// </summary>
        private sealed class V267VetoStat
        {
            public string Id;
            public string Label;
            public int N, TP, SL, Time;
            public double SumRealistic, SumStress;
            public readonly Dictionary<string, int> DayN = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> DayNetR = new Dictionary<string, double>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> MonthN = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> MonthNetR = new Dictionary<string, double>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Path-rule tally kept per day only, with no month maps.
        /// </summary>
        private sealed class V267PathRuleStat
        {
            public string Id;
            public string Label;
            public int N, TP, SL, Time;
            public double SumRealistic, SumStress;
            public readonly Dictionary<string, int> DayN = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> DayNetR = new Dictionary<string, double>(StringComparer.Ordinal);
        }

        // Frozen hypothesis catalogue of the development window (V267DevelopmentStart..End). The catalogue
        // itself (the discovered cells and their development statistics) is not part of the sources.
        private static List<V267HypothesisDefinition> V267BuildHypotheses()
        {
            return new List<V267HypothesisDefinition>();
        }

        // Context vetos: the same rules the live router applies (V270ResolveVetoIds / V270ResolveOptionAuditOnlyVetoIds / V271CandidateVetoIds).
        private static List<V267VetoDefinition> V267BuildVetos()
        {
            // Each call builds a new list. The three A2 rows share family, side, session and
            // regime and differ only in the entry-model pattern. "*NY_LATE*" accepts any TimePhase
            // containing NY_LATE, while the '|' list in A2_MODEL_AUDIT accepts only those three
            // exact model names.
            return new List<V267VetoDefinition>
            {
                new V267VetoDefinition { Id = "A1_SOFT", Label = "IAU kijun long, after hours, rotation (soft, audit only)", Family = "IAU_FLAT_KIJUN_REACTION", Side = "LONG", Session = "*AFTER_HOURS*", Regime = "*ROTATION*" },
                new V267VetoDefinition { Id = "A2_NEXT_OPEN", Label = "Order block short, NY late, rotation, next-open entry", Family = "ORDER_BLOCK_FIRST_MITIGATION", Side = "SHORT", Session = "*NY_LATE*", Regime = "*ROTATION*", EntryModel = "*NEXT_OPEN*" },
                new V267VetoDefinition { Id = "A2_MP8_WATCH", Label = "Order block short, NY late, rotation, micro pullback 8T (watch)", Family = "ORDER_BLOCK_FIRST_MITIGATION", Side = "SHORT", Session = "*NY_LATE*", Regime = "*ROTATION*", EntryModel = "*MICRO_PULLBACK_8T*" },
                new V267VetoDefinition { Id = "A2_MODEL_AUDIT", Label = "Order block short, NY late, rotation, other entry models (audit)", Family = "ORDER_BLOCK_FIRST_MITIGATION", Side = "SHORT", Session = "*NY_LATE*", Regime = "*ROTATION*", EntryModel = "MICRO_PULLBACK_3T|MICRO_PULLBACK_5T|EDGE_RECLAIM_HALFBACK" },
                new V267VetoDefinition { Id = "A35", Label = "HTF VWAP retest long, after hours, rotation", Family = "HTF_VWAP_REACTION_RETEST", Side = "LONG", Session = "*AFTER_HOURS*", Regime = "*ROTATION*" },
                new V267VetoDefinition { Id = "A4_WATCH", Label = "Delta structure pullback long, NY mid, rotation, next-open entry (watch)", Family = "DELTA_STRUCTURE_PULLBACK", Side = "LONG", Session = "*NY_MID*", Regime = "*ROTATION*", EntryModel = "*NEXT_OPEN*" }
            };
        }

        // Frozen path rules of the development window: not part of the sources.
        private static List<V267PathRule> V267BuildPathRules()
        {
            return new List<V267PathRule>();
        }

        // Frozen routes: the executable (non-shadow) routes of the V251 route registry.
        private static List<V267RouteDefinition> V267BuildRoutes()
        {
            // Skips null and shadow-only routes, then sorts by Code ordinally so the order does
            // not follow the registry's enumeration. Example label: Tier T1, Family OB, EntryModel
            // NEXT_OPEN and DirectionMode BOTH give "T1|OB|NEXT_OPEN|BOTH".
            return v251RouteRegistry.Values.Where(x => x != null && !x.ShadowOnly).OrderBy(x => x.Code, StringComparer.Ordinal)
                .Select(x => new V267RouteDefinition { Code = x.Code, Label = x.Tier + "|" + x.Family + "|" + x.EntryModel + "|" + x.DirectionMode }).ToList();
        }

        // Pattern match: null, empty, "ANY" or "*" match everything; '|' separates alternatives;
        // a leading or trailing '*' matches by suffix, prefix or substring. Case-insensitive.
        private bool V267FieldMatch(string value, string pattern)
        {
            // Only the exact whole pattern "ANY" is caught here. "any" or "ANY|X" goes on to the
            // loop, where ANY is compared as a literal value.
            if (string.IsNullOrEmpty(pattern) || pattern == "ANY" || pattern == "*") return true;
            // A null value becomes empty, so it matches only alternatives whose core is empty
            // after the '*' are trimmed.
            string v = (value ?? "").ToUpperInvariant();
            foreach (string alt in pattern.ToUpperInvariant().Split('|'))
            {
                // A lone "*" sets head but not tail, so it reaches EndsWith with an empty core and
                // matches anything. Trim strips every leading and trailing '*', so "**X*" behaves
                // like "*X*".
                bool head = alt.StartsWith("*"), tail = alt.EndsWith("*") && alt.Length > 1;
                string core = alt.Trim('*');
                // Example: "NY_LATE_RTH" against "*NY_LATE*" takes the Contains branch and
                // matches. "micro_pullback_5t" against "MICRO_PULLBACK_3T|MICRO_PULLBACK_5T" fails
                // the first alternative and equals the second after uppercasing.
                if (head && tail ? v.Contains(core) : head ? v.EndsWith(core) : tail ? v.StartsWith(core) : v == core) return true;
            }
            return false;
        }

        /// <summary>
        /// &amp;&amp; stops at the first mismatch, so the later feature lookups for touch and
        /// quality run only for candidates that got that far. Side and score are bucketed first, so
        /// definitions must name buckets, not raw values. A null argument gives false even against
        /// an all-"ANY" definition.
        /// </summary>
        private bool V267MatchHypothesis(V225ResearchCandidate c, V267ModelView m, V267HypothesisDefinition h)
        {
            if (c == null || m == null || h == null) return false;
            return V267FieldMatch(c.Family, h.Family) && V267FieldMatch(m.Model, h.EntryModel) && V267FieldMatch(V292M2SSideBucket(c.Side), h.Side)
                && V267FieldMatch(c.TimePhase, h.Session) && V267FieldMatch(c.AuctionRegime, h.Regime) && V267FieldMatch(c.EdgeTf, h.EdgeTF)
                && V267FieldMatch(c.EdgeLevel, h.EdgeLevel) && V267FieldMatch(c.EdgeState, h.EdgeState) && V267FieldMatch(V267Touch(c), h.Touch)
                && V267FieldMatch(V255HtfBucket(c), h.Htf) && V267FieldMatch(V255EventBucket(c), h.EventBucket) && V267FieldMatch(V267Quality(c), h.Quality)
                && V267FieldMatch(V255ScoreBucket(c.Score), h.ScoreBucket);
        }

        /// <summary>
        /// Same thirteen checks in the same order as V267MatchHypothesis, so a dimension added to
        /// one definition type must be added to both methods.
        /// </summary>
        private bool V267MatchVeto(V225ResearchCandidate c, V267ModelView m, V267VetoDefinition v)
        {
            if (c == null || m == null || v == null) return false;
            return V267FieldMatch(c.Family, v.Family) && V267FieldMatch(m.Model, v.EntryModel) && V267FieldMatch(V292M2SSideBucket(c.Side), v.Side)
                && V267FieldMatch(c.TimePhase, v.Session) && V267FieldMatch(c.AuctionRegime, v.Regime) && V267FieldMatch(c.EdgeTf, v.EdgeTF)
                && V267FieldMatch(c.EdgeLevel, v.EdgeLevel) && V267FieldMatch(c.EdgeState, v.EdgeState) && V267FieldMatch(V267Touch(c), v.Touch)
                && V267FieldMatch(V255HtfBucket(c), v.Htf) && V267FieldMatch(V255EventBucket(c), v.EventBucket) && V267FieldMatch(V267Quality(c), v.Quality)
                && V267FieldMatch(V255ScoreBucket(c.Score), v.ScoreBucket);
        }

        // Source quality of the candidate's bar, aligned to its side (as the veto audit reports it).
        private string V267Quality(V225ResearchCandidate c)
        {
            // When c is null, f stays null and the ternary returns before c.Side is read. A bar
            // without a snapshot reports Q0_UNAVAILABLE.
            V238ResearchFeatureSnapshot f = null;
            if (c != null) v238FeatureByBar.TryGetValue(c.CreatedBar, out f);
            return f == null ? "Q0_UNAVAILABLE" : V238ResolveAlignedSourceQuality(f, c.Side);
        }

        // First touch of the canonical confluence level at the candidate's bar, or a retest.
        private string V267Touch(V225ResearchCandidate c)
        {
            V238ResearchFeatureSnapshot f = null;
            // Without a snapshot for CreatedBar the result is TOUCH_NA, which a Touch pattern of
            // "ANY" still accepts.
            if (c != null) v238FeatureByBar.TryGetValue(c.CreatedBar, out f);
            return f == null ? "TOUCH_NA" : (f.ConfluenceCanonicalFirstTouch ? "FIRST_TOUCH" : "RETEST");
        }
    }
}
