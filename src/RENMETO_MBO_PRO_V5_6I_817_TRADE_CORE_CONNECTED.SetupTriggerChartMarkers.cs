/*
 * Turns per-bar snapshots into chart annotations: setup-trigger triangles with a grade and setup
 * label, a realtime preview label, flow-event codes, large delta values, big-trade prints and an
 * absorption-zone rectangle. Setup detection merges grades and names from several helper families
 * into a short setup code, a letter grade and a side. V174BuildConfirmedSetup packages these into
 * a V174ConfirmedSetup and can check v174ConfirmedSetups for a recent setup with the same key to
 * suppress repeats. DrawV166SetupOnlyMarker reuses the cached setup for a bar or builds and stores
 * one, so a bar keeps the same marker across redraws. Each draw method returns early when
 * V227HeadlessHistoricalResearch is true, and tags embed the bar index so redrawing a bar updates
 * its objects instead of adding new ones.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Linq;

using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX;
using SharpDX.DirectWrite;


#endregion

//This namespace holds Indicators in this folder and is required. Do not change it. 
namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE
    /// FlowBook / MBO / Orderflow Pro V5.6i Trade Core + Connected.
    /// V156 UPGRADE: delta efficiency, recovered-edge scoring, entry trigger, DLAD decay, active-edge display.
    /// </summary>
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Returns an empty string unless the V156 grade is A+, A or B-forward. Otherwise it builds
        /// "AK dir setup grade cause score"; for example, grade V156_A with a negative research
        /// direction and a score of 81.6 gives "AK S &lt;setup&gt; A &lt;cause&gt; 82". A zero
        /// direction prints "?".
        /// </summary>
        private string V156MarkerText(BarOfSnapshot snap)
        {
            string grade = V156SetupGrade(snap);
            if (grade != "V156_A_PLUS" && grade != "V156_A" && grade != "V156_B_FORWARD") return "";
            string dir = V153ResearchDirection(snap) > 0 ? "L" : V153ResearchDirection(snap) < 0 ? "S" : "?";
            string setup = V160ShortSetupCode(V156SetupClass(snap));
            string g = grade == "V156_A_PLUS" ? "A+" : grade == "V156_A" ? "A" : "B";
            // Math.Round uses round-half-to-even by default, so a score of 82.5 shows as 82 and
            // 83.5 shows as 84.
            int score = (int)Math.Round((double)V156SetupScore(snap));
            string cause = V160ShortEventCode(snap);
            return "AK " + dir + " " + setup + " " + g + " " + cause + " " + score.ToString();
        }

        /// <summary>
        /// Maps the V156 grade to an action string, and any unrecognised grade becomes V156_IGNORE.
        /// V162HasTradableSetup searches this result for "MARK" or "FORWARD", so A+, A and
        /// B-forward grades count toward a tradable setup there.
        /// </summary>
        private string V156Action(BarOfSnapshot snap)
        {
            string grade = V156SetupGrade(snap);
            if (grade == "V156_A_PLUS") return "V156_MARK_A_PLUS";
            if (grade == "V156_A") return "V156_MARK_A";
            if (grade == "V156_B_FORWARD") return "V156_FORWARD_TEST_B";
            if (grade == "V156_C_LAB") return "V156_COLLECT_LAB";
            if (grade == "V156_RESEARCH_ONLY") return "V156_RESEARCH_ONLY";
            if (grade == "V156_COLLECT_FLOW") return "V156_COLLECT_NEEDS_FLOW";
            if (grade == "V156_BLOCK") return "V156_BLOCK";
            return "V156_IGNORE";
        }

        /// <summary>
        /// Builds a pipe-delimited diagnostic record and passes each text field through CsvSafe.
        /// The score is rounded to one decimal, and a null snapshot yields only NO_SNAP.
        /// </summary>
        private string V156Reason(BarOfSnapshot snap)
        {
            if (snap == null) return "NO_SNAP";
            return "Class=" + CsvSafe(V156SetupClass(snap))
                + "|Grade=" + CsvSafe(V156SetupGrade(snap))
                + "|Score=" + Math.Round(V156SetupScore(snap), 1).ToString()
                + "|Entry=" + CsvSafe(V156EntryModel(snap))
                + "|Marker=" + CsvSafe(V156MarkerText(snap))
                + "|Rx=" + CsvSafe(V153ReactionV3(snap))
                + "|Event=" + CsvSafe(V153EventStackKey(snap))
                + "|Delta=" + CsvSafe(V151DeltaEfficiencyClass(snap))
                + "|Edge=" + CsvSafe(V154RecoveredEdgeTag(snap))
                + "|Missing=" + CsvSafe(V154MissingEdgeStatus(snap));
        }

        // The chart mark is a setup trigger marker, not a generic
        // structure touch marker.

        private int V162TradeSide(BarOfSnapshot snap)
        {
            // The research direction wins when it is nonzero. Otherwise the sign of delta decides,
            // and a delta of exactly zero counts as long, so a non-null snapshot always gets a
            // side of +1 or -1.
            if (snap == null) return 0;
            int research = V153ResearchDirection(snap);
            if (research != 0) return research;
            return snap.Delta >= 0 ? 1 : -1;
        }

        private string V162SetupCode(BarOfSnapshot snap)
        {
            if (snap == null) return "";
            // Joins the setup class, hunter name, good-setup name and V150 family into one
            // uppercased string, so a code found in any of the four names matches.
            string txt = (V156SetupClass(snap) + "|"
                + V155SetupHunterName(snap) + "|"
                + V154GoodSetupName(snap) + "|"
                + V150SetupFamilyV2(snap)).ToUpperInvariant();

            // The checks run in a fixed order and the first match wins. For example, text holding
            // both "HTF_VWAP" and "VWAP_REACTION" returns "HVW-RT" because the HTF test comes
            // first. "VAL_REJECTION" does not contain "VA_REJECTION", which is why it has its own
            // test.
            if (txt.IndexOf("POC_REVERSION") >= 0) return "POC-RT";
            if (txt.IndexOf("VA_REJECTION") >= 0 || txt.IndexOf("VAL_REJECTION") >= 0 || txt.IndexOf("VAH_REJECTION") >= 0) return "VA-RT";
            if (txt.IndexOf("HTF_VWAP") >= 0) return "HVW-RT";
            if (txt.IndexOf("VWAP_REACTION") >= 0) return "VW-RT";
            if (txt.IndexOf("FLOW_REJECT") >= 0 || txt.IndexOf("FLOW_REACTION_NO_EDGE") >= 0 || txt.IndexOf("RECOVERED_EDGE") >= 0) return "FL-RT";
            if (txt.IndexOf("HVN_BOUNCE") >= 0) return "HVN-RT";
            if (txt.IndexOf("3DRIVE") >= 0) return "3D-PRZ";
            if (txt.IndexOf("CLEAN_REJECT") >= 0) return "CLN-RJ";
            if (txt.IndexOf("FLOW_DELTA") >= 0) return "FD-RJ";
            return "";
        }

        /// <summary>
        /// Tries the V156 grade first, then the hunter grade, then the good-setup grade, and the
        /// first recognised value sets the letter. An empty result means no family produced A+, A
        /// or B.
        /// </summary>
        private string V162SetupGrade(BarOfSnapshot snap)
        {
            if (snap == null) return "";
            string g1 = V156SetupGrade(snap).ToUpperInvariant();
            if (g1 == "V156_A_PLUS") return "A+";
            if (g1 == "V156_A") return "A";
            if (g1 == "V156_B_FORWARD") return "B";
            string g2 = V155SetupHunterGrade(snap).ToUpperInvariant();
            if (g2 == "HUNTER_A_PLUS") return "A+";
            if (g2 == "HUNTER_A") return "A";
            if (g2 == "HUNTER_B_FORWARD") return "B";
            string g3 = V154GoodSetupGrade(snap).ToUpperInvariant();
            if (g3 == "GRADE_A_PLUS") return "A+";
            if (g3 == "GRADE_A") return "A";
            if (g3 == "GRADE_B_TEST") return "B";
            return "";
        }

        private bool V162HasTradableSetup(BarOfSnapshot snap)
        {
            // Returns false for a null snapshot, and the checks after this one each reject the
            // setup in turn.
            if (snap == null) return false;
            // Very important: Accept/Break-Fail rejection nakte eventaj nie su setup.
            if (V153ReactionV3(snap).ToUpperInvariant().IndexOf("ACCEPT_OR_BREAK_FAIL") >= 0) return false;
            // Without a recognised setup code there is nothing to label, so the setup is rejected
            // regardless of grade.
            if (string.IsNullOrEmpty(V162SetupCode(snap))) return false;

            // The V150 family is left out of this text, so VALUE_BREAKOUT or BLOCK in the family
            // name alone does not reject the setup. Any name containing "BLOCK" anywhere as a
            // substring does reject it.
            string txt = (V156SetupClass(snap) + "|" + V155SetupHunterName(snap) + "|" + V154GoodSetupName(snap)).ToUpperInvariant();
            if (txt.IndexOf("VALUE_BREAKOUT") >= 0 || txt.IndexOf("BLOCK") >= 0) return false;
            // Any letter grade is enough. Without a grade, the setup needs a chart-ready flag or a
            // MARK or FORWARD action from the V155 or V156 action mappers.
            if (!string.IsNullOrEmpty(V162SetupGrade(snap))) return true;
            return V154ChartReady(snap) || V155Action(snap).IndexOf("MARK") >= 0 || V156Action(snap).IndexOf("MARK") >= 0 || V156Action(snap).IndexOf("FORWARD") >= 0;
        }

        private void DrawV164SetupTriangle(int barIndex, int barsAgo, BarOfSnapshot snap, int side)
        {
			if (V227HeadlessHistoricalResearch()) return;
            if (snap == null || TickSize <= 0 || side == 0) return;
            // Draws three triangles stacked 0.8 tick apart, starting one tick beyond the bar's
            // extreme. For example, with TickSize 0.25 and Low 100.00, the up-triangles sit at
            // 99.75, 99.55 and 99.35. The _A/_B/_C suffixes let all three coexist under one bar's
            // tag.
            string baseName = "AK_V168_TRI_" + barIndex.ToString();
            if (side > 0)
            {
                double y = snap.Low - 1.0 * TickSize;
                Draw.TriangleUp(this, baseName + "_A", false, barsAgo, y, Brushes.DeepSkyBlue);
                Draw.TriangleUp(this, baseName + "_B", false, barsAgo, y - 0.8 * TickSize, Brushes.DodgerBlue);
                Draw.TriangleUp(this, baseName + "_C", false, barsAgo, y - 1.6 * TickSize, Brushes.Blue);
            }
            else
            {
                double y = snap.High + 1.0 * TickSize;
                Draw.TriangleDown(this, baseName + "_A", false, barsAgo, y, Brushes.OrangeRed);
                Draw.TriangleDown(this, baseName + "_B", false, barsAgo, y + 0.8 * TickSize, Brushes.Red);
                Draw.TriangleDown(this, baseName + "_C", false, barsAgo, y + 1.6 * TickSize, Brushes.DarkRed);
            }
        }
        private void DrawV165TradeVisualStack(int barIndex, int barsAgo, BarOfSnapshot snap)
        {
        }

        /// <summary>
        /// The key joins setup code, side and uppercased edge source, for example "VW-RT_1_NOEDGE"
        /// when the edge source is empty or the snapshot is null. Setups match for cooldown only
        /// when all three parts agree.
        /// </summary>
        private string V168SetupCooldownKey(string setup, int side, BarOfSnapshot snap)
        {
            string edge = snap == null ? "NOEDGE" : V143EdgeSource(snap);
            if (string.IsNullOrEmpty(edge)) edge = "NOEDGE";
            return setup + "_" + side.ToString() + "_" + edge.ToUpperInvariant();
        }

        private bool V174ShouldSuppressConfirmedSetup(string setupKey, int barIndex, double currentScore, string currentGrade)
        {
            // Scans every stored setup because entries are keyed by bar index, not by cooldown
            // key.
            if (string.IsNullOrEmpty(setupKey) || v174ConfirmedSetups == null || v174ConfirmedSetups.Count == 0) return false;

            int previousBar = int.MinValue;
            double previousScore = 0.0;
            foreach (var kv in v174ConfirmedSetups)
            {
                V174ConfirmedSetup previous = kv.Value;
                if (previous == null) continue;
                if (string.IsNullOrEmpty(previous.CooldownKey)) continue;
                if (previous.CooldownKey != setupKey) continue;
                if (previous.BarIndex >= barIndex) continue;
                // Keeps only the latest earlier bar with this key, whatever order the dictionary
                // yields its entries in.
                if (previous.BarIndex <= previousBar) continue;
                previousBar = previous.BarIndex;
                previousScore = previous.Score;
            }

            // previousBar stays at int.MinValue when nothing matched, so a negative value means
            // there is no earlier setup to cool down from.
            if (previousBar < 0) return false;
            int age = barIndex - previousBar;
            if (age < 0 || age >= V167SameSetupCooldownBars) return false;

            // Inside the cooldown window a repeat is suppressed unless it is A+ or scores at least
            // 88 after a previous setup below 82, or it beats the previous score by 8 or more. For
            // example, a previous score of 80 followed by a current A at 85 is suppressed, while a
            // current 89 is allowed.
            bool currentStrongEnough = currentGrade == "A+" || currentScore >= 88.0;
            bool previousWasStrong = previousScore >= 82.0;

            // Keep same-setup repeats under control. A new A+ can break the cooldown,
            // but B/noisy repeats near the previous confirmed setup are suppressed.
            if (currentStrongEnough && !previousWasStrong) return false;
            if (currentScore >= previousScore + 8.0) return false;
            return true;
        }

        private V174ConfirmedSetup V174BuildConfirmedSetup(int barIndex, BarOfSnapshot snap, bool applyConfirmedCooldown)
        {
            if (snap == null || TickSize <= 0) return null;
            if (!V162HasTradableSetup(snap)) return null;

            int side = V162TradeSide(snap);
            if (side == 0) side = snap.Delta >= 0 ? 1 : -1;
            string setup = V162SetupCode(snap);
            if (string.IsNullOrEmpty(setup)) return null;
            string grade = V162SetupGrade(snap);
            // Takes the higher of the V156 and hunter scores. When no family supplied a grade, the
            // score sets it: 88 or more gives A+, 76 or more gives A, otherwise B, so a score of
            // 80 becomes "A".
            double score = Math.Max(V156SetupScore(snap), V155SetupHunterScore(snap));
            if (string.IsNullOrEmpty(grade)) grade = score >= 88 ? "A+" : score >= 76 ? "A" : "B";

            string key = V168SetupCooldownKey(setup, side, snap);
            // Cooldown suppression runs only when the caller asks for it. Both callers in this
            // file pass false.
            if (applyConfirmedCooldown && V174ShouldSuppressConfirmedSetup(key, barIndex, score, grade)) return null;

            bool bull = side > 0;
            // Price records the bar low for a long setup and the bar high for a short one.
            return new V174ConfirmedSetup()
            {
                BarIndex = barIndex,
                Side = side,
                Score = score,
                Grade = grade,
                Setup = setup,
                CooldownKey = key,
                Price = bull ? snap.Low : snap.High
            };
        }

        private void DrawV166SetupOnlyMarker(int barIndex, int barsAgo, BarOfSnapshot snap)
        {
			if (V227HeadlessHistoricalResearch()) return;
            if (snap == null || TickSize <= 0) return;

            V174ConfirmedSetup confirmedSetup = null;
            // A bar already confirmed keeps its stored setup, so later changes to the snapshot's
            // grades do not relabel it.
            if (v174ConfirmedSetups != null) v174ConfirmedSetups.TryGetValue(barIndex, out confirmedSetup);
            if (confirmedSetup == null)
            {
                confirmedSetup = V174BuildConfirmedSetup(barIndex, snap, false);
                if (confirmedSetup == null) return;
                // Caches the newly built setup under its bar index, and
                // V174ShouldSuppressConfirmedSetup scans these same entries.
                if (v174ConfirmedSetups != null) v174ConfirmedSetups[barIndex] = confirmedSetup;
            }

            DrawV164SetupTriangle(barIndex, barsAgo, snap, confirmedSetup.Side);

            string txt = confirmedSetup.Grade + " " + confirmedSetup.Setup;
            // The score is appended only when it is 50 or more, so "A VW-RT 77" shows a score
            // while a score of 40 shows only the grade and code.
            if (confirmedSetup.Score >= 50) txt += " " + Math.Round(confirmedSetup.Score, 0).ToString("0");
            bool bull = confirmedSetup.Side > 0;
            // The label sits 9 ticks beyond the extreme, clear of the triangle stack, whose
            // farthest triangle is 2.6 ticks out.
            double y = bull ? snap.Low - 9.0 * TickSize : snap.High + 9.0 * TickSize;
            Brush col = bull ? Brushes.DeepSkyBlue : Brushes.OrangeRed;
            // Only A+ labels get a dark fill at opacity 18, and the others use a transparent fill
            // with opacity 0.
            Brush a = confirmedSetup.Grade == "A+" ? (bull ? Brushes.DarkSlateBlue : Brushes.DarkRed) : Brushes.Transparent;
            int op = confirmedSetup.Grade == "A+" ? 18 : 0;
            Draw.Text(this, "AK_V174_SETUP_" + barIndex.ToString(), false, txt, barsAgo, y, 0, col, smallFont, System.Windows.TextAlignment.Center, a, a, op);
        }

        private void DrawV175LiveSetupPreview(int barIndex, int barsAgo, BarOfSnapshot snap)
        {
			if (V227HeadlessHistoricalResearch()) return;
            // The preview runs only in realtime on the forming bar (barsAgo 0) and only when
            // ShowV175LiveSetupPreview is on.
            if (!ShowV175LiveSetupPreview || snap == null || TickSize <= 0 || State != State.Realtime || barsAgo != 0) return;
            V174ConfirmedSetup preview = V174BuildConfirmedSetup(barIndex, snap, false);
            string baseName = "AK_V175_PREVIEW_" + barIndex.ToString();
            // When the forming bar stops qualifying, the earlier preview text under this tag is
            // removed so it does not linger.
            if (preview == null)
            {
                RemoveDrawObject(baseName);
                return;
            }
            bool bull = preview.Side > 0;
            // Placed 13 ticks out, beyond the 9-tick confirmed label, so a preview and a confirmed
            // label on the same bar do not overlap.
            double y = bull ? snap.Low - 13.0 * TickSize : snap.High + 13.0 * TickSize;
            Brush col = bull ? Brushes.DeepSkyBlue : Brushes.OrangeRed;
            string txt = "PRE " + preview.Grade + " " + preview.Setup;
            if (preview.Score >= 50) txt += " " + Math.Round(preview.Score, 0).ToString("0");
            Draw.Text(this, baseName, false, txt, barsAgo, y, 0, col, smallFont, System.Windows.TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);
        }

        private string V166FlowNoA(BarOfSnapshot snap)
        {
            if (snap == null) return "";
            // Each family (absorption, stacking, DLAD) adds at most one code, and the else-if
            // chains pick its strongest tier. For example, a stack key containing ABS_STRONG and
            // DLAD_MEDIUM yields "ABs DLm".
            string stack = V153EventStackKey(snap).ToUpperInvariant();
            List<string> parts = new List<string>();
            if (stack.IndexOf("ABS_ELITE") >= 0) parts.Add("ABe");
            else if (stack.IndexOf("ABS_STRONG") >= 0) parts.Add("ABs");
            else if (stack.IndexOf("ABS_MEDIUM") >= 0) parts.Add("ABm");
            if (stack.IndexOf("STACK_ELITE") >= 0) parts.Add("SKe");
            else if (stack.IndexOf("STACK_STRONG") >= 0) parts.Add("SKs");
            else if (stack.IndexOf("STACK_MEDIUM") >= 0) parts.Add("SKm");
            if (stack.IndexOf("DLAD_STRONG") >= 0) parts.Add("DLs");
            else if (stack.IndexOf("DLAD_MEDIUM") >= 0) parts.Add("DLm");
            if (parts.Count == 0) return "";
            if (parts.Count > 3) parts = parts.Take(3).ToList();
            return string.Join(" ", parts);
        }

        private bool V166FlowIsWorthDrawing(string flow)
        {
            if (string.IsNullOrEmpty(flow)) return false;
            string u = flow.ToUpperInvariant();
            // The letter check runs on the uppercased codes. A lone "DLm" becomes "DLM" with one
            // code and neither letter, so it is not drawn, while "ABm DLm" passes on its count of
            // two.
            int codeCount = u.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
            if (u.IndexOf("E") >= 0 || u.IndexOf("S") >= 0) return true;
            if (codeCount >= 2) return true;
            return false;
        }

        private void DrawV166FlowOnlyMarker(int barIndex, int barsAgo, BarOfSnapshot snap)
        {
			if (V227HeadlessHistoricalResearch()) return;
            if (snap == null || TickSize <= 0) return;
            string flow = V166FlowNoA(snap);
            if (!V166FlowIsWorthDrawing(flow)) return;
            int side = V162TradeSide(snap);
            if (side == 0) side = snap.Delta >= 0 ? 1 : -1;
            bool bull = side > 0;
            // Flow text sits 5 ticks beyond the extreme, between the triangles and the setup
            // label, with the side from V162TradeSide.
            double y = bull ? snap.Low - 5.0 * TickSize : snap.High + 5.0 * TickSize;
            Brush col = bull ? Brushes.LightGreen : Brushes.LightCoral;
            Draw.Text(this, "AK_V168_FLOW_" + barIndex.ToString(), false, flow, barsAgo, y, 0, col, smallFont, System.Windows.TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);
        }
        private void DrawV166DeltaOnlyMarker(int barIndex, int barsAgo, BarOfSnapshot snap)
        {
			if (V227HeadlessHistoricalResearch()) return;
            if (snap == null || TickSize <= 0) return;
            double delta = snap.Delta;
            // The threshold is never below 50. With DeltaNormalMin at 30, a delta of -63 passes
            // and prints "-63" two ticks below the low, while positive values print above the
            // high.
            if (Math.Abs(delta) < Math.Max(50.0, (double)DeltaNormalMin)) return;
            string txt = delta >= 0 ? "+" + Math.Round(delta, 0).ToString("0") : Math.Round(delta, 0).ToString("0");
            Brush col = delta >= 0 ? Brushes.LimeGreen : Brushes.OrangeRed;
            double y = delta >= 0 ? snap.High + 2.0 * TickSize : snap.Low - 2.0 * TickSize;
            Draw.Text(this, "AK_V210_DELTA_" + barIndex.ToString(), false, txt, barsAgo, y, 0, col, smallFont, System.Windows.TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);
        }
        private void DrawV166BigTradeOnlyMarkers(int barIndex, int barsAgo, BarOfSnapshot snap)
        {
			if (V227HeadlessHistoricalResearch()) return;
            if (snap == null || TickSize <= 0) return;

            // Only prints within one tick beyond the bar's range are eligible.
            double lowZone = snap.Low - 1.0 * TickSize;
            double highZone = snap.High + 1.0 * TickSize;

            List<OfLevel> candidates = new List<OfLevel>();
            HashSet<int> used = new HashSet<int>();

            int drawn = 0;
            int maxBigTradesPerBar = 2;
            // At most two prints per bar are drawn, each with volume of at least the larger of 50
            // and BigTradeMinVolume.
            double effectiveMin = Math.Max(50.0, (double)BigTradeMinVolume);

            // 1) Primary source: raw tape events. These carry real aggressive side.
            if (PreferTapeEventsForBigTrades && snap.TapeEvents != null && snap.TapeEvents.Count > 0)
            {
                // Sorted by volume, so the loop keeps the two largest qualifying tape prints
                // inside the zone.
                var tapeBest = snap.TapeEvents
                    .OrderByDescending(x => x.Volume)
                    .ToList();

                foreach (var e in tapeBest)
                {
                    if (e == null) continue;
                    if (e.Volume < effectiveMin) continue;
                    double px = KeyToPrice(e.Key);
                    if (px < lowZone || px > highZone) continue;
                    candidates.Add(new OfLevel(e.Key, e.Side, e.Volume));
                    if (candidates.Count >= maxBigTradesPerBar) break;
                }
            }

            // 2) Fallback source for old replay lines: side-specific buy/sell volume.
            if (candidates.Count == 0)
            {
                // Used only when the tape produced no candidate. Buy volume is tagged +1 and sell
                // volume -1 before both sides are ranked together.
                if (snap.BuyByPrice != null)
                {
                    foreach (var kv in snap.BuyByPrice)
                    {
                        double vol = kv.Value;
                        double px = KeyToPrice(kv.Key);
                        if (vol >= effectiveMin && px >= lowZone && px <= highZone)
                            candidates.Add(new OfLevel(kv.Key, +1, vol));
                    }
                }

                if (snap.SellByPrice != null)
                {
                    foreach (var kv in snap.SellByPrice)
                    {
                        double vol = kv.Value;
                        double px = KeyToPrice(kv.Key);
                        if (vol >= effectiveMin && px >= lowZone && px <= highZone)
                            candidates.Add(new OfLevel(kv.Key, -1, vol));
                    }
                }

                // Ranks by volume, and equal volumes go to the level nearer the close, keeping the
                // top two.
                candidates = candidates
                    .OrderByDescending(x => x.Volume)
                    .ThenBy(x => Math.Abs(KeyToPrice(x.Key) - snap.Close))
                    .Take(maxBigTradesPerBar)
                    .ToList();
            }

            foreach (var c in candidates)
            {
                // A price key is drawn once per bar, so when buy and sell prints share a level
                // only the first in ranked order appears.
                if (used.Contains(c.Key)) continue;
                used.Add(c.Key);

                double y = KeyToPrice(c.Key);
                if (y < lowZone || y > highZone) continue;

                // The grade comes from the configured volume tiers. With Large at 100 and Extreme
                // at 200, a 120-lot prints "BT-S120".
                string grade = c.Volume >= BigTradeExtremeVolume ? "E" : c.Volume >= BigTradeLargeVolume ? "S" : "M";
                string txt = "BT-" + grade + Math.Round(c.Volume, 0).ToString("0");
                Brush col = c.Side > 0 ? Brushes.Gold : Brushes.Orange;
                string name = "AK_V189_BT_" + barIndex.ToString() + "_" + drawn.ToString();
                Draw.Text(this, name, false, txt, barsAgo, y, 0, col, smallFont, System.Windows.TextAlignment.Center, Brushes.Transparent, Brushes.Transparent, 0);
                // The optional dashed line spans from the previous bar to this one at the print's
                // price.
                if (ShowBigTradeLine)
					Draw.Line(this, name + "_L", false, barsAgo + 1, y, barsAgo, y, col, DashStyleHelper.Dash, 1);

                drawn++;
                if (drawn >= maxBigTradesPerBar) break;
            }
        }
        private void DrawV166AbsorptionZoneLine(int barIndex, int barsAgo, BarOfSnapshot snap)
        {
			if (V227HeadlessHistoricalResearch()) return;
            // The zone comes from the shared unifiedContext, not from the snapshot, so each bar
            // draws the current zone.
            if (unifiedContext == null) return;
            // A side of zero or a non-positive price means no zone is active.
            if (unifiedContext.AbsorptionZoneSide == 0 || unifiedContext.AbsorptionZonePrice <= 0.0) return;
            // Either absorption score at 55 or more is enough to draw the zone.
            if (unifiedContext.V77AbsorptionQuality < 55.0 && unifiedContext.V114AKAbsorptionScore < 55.0) return;
            int side = unifiedContext.AbsorptionZoneSide;
            double y = unifiedContext.AbsorptionZonePrice;
            var col = side > 0 ? Brushes.DeepSkyBlue : Brushes.Magenta;
            // The rectangle spans four bars back to this bar, one tick tall and centred on the
            // zone price, at opacity 18.
            Draw.Rectangle(this, "AK_V168_ABSZ_" + barIndex.ToString(), false, barsAgo + 4, y + 0.5 * TickSize, barsAgo, y - 0.5 * TickSize, col, col, 18);
        }
    }
}
