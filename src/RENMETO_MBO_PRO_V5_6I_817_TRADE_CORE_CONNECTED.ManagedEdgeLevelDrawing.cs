/*
 * Keeps the chart's level drawings in step with a render cache. Each call redraws the
 * current-period POC/VAH/VAL and HVN/LVN levels, final and naked levels, and VWAPs as tagged line
 * and text objects, and collects every tag drawn in this pass. Tags left over from earlier passes
 * and not redrawn are then removed. V230Edge and V230Label both record their tag in the per-call
 * keep set and in v223ManagedEdgeTags, so the closing sweep depends on every draw going through
 * them.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        // Draws the published levels and VWAPs as managed AK_V224_EDGE_ objects (LEVELS layer): each line runs from its
        // period's start bar to this bar; objects whose level left the cache are removed.
        private void V230DrawManagedEdges(V222RenderCache c)
        {
            // keep holds only this pass's tags, and anything managed but missing from it is
            // deleted at the end.
            HashSet<string> keep = new HashSet<string>();
            SimpleFont font = new SimpleFont("Arial", CustomerLevelLabelFontSize);
            foreach (ProfileBucket p in new[] { c.CurrentDay, c.CurrentWeek, c.CurrentMonth })
            {
                if (p == null || !p.HasLevels) continue;
                string code = ProfileKindCode(p.Kind);
                if (ShowDevelopingLevels)
                    foreach (LevelKind lk in new[] { LevelKind.POC, LevelKind.VAH, LevelKind.VAL })
                    {
                        double price = ProfileLevelPrice(p, lk);
                        // Substring(1) drops the first character of the built label.
                        string text = ShowLabels && CustomerShowCurrentProfileLabels ? BuildLevelLabel(p.Kind, lk, price, false).Substring(1) : null;
                        if (lk == LevelKind.POC && ShowValueMigrationLabels && p.ValueMigration != "NA")
                            text = (text == null ? "" : text + " ") + p.ValueMigration;
                        bool poc = lk == LevelKind.POC;
                        V230Edge(keep, font, "CUR_" + code + "_" + lk, p.Kind, p.StartBar, price, poc ? CustomerPocLineStyle : CustomerProfileLineStyle, poc ? PocLineWidth : LineWidth, text);
                    }
                if (ShowHVNLVN)
                    for (int i = 0; i < p.HvnTicks.Count + p.LvnTicks.Count; i++)
                    {
                        bool hvn = i < p.HvnTicks.Count;
                        string name = code + (hvn ? "_HVN" : "_LVN");
                        double price = TickIndexToPrice(hvn ? p.HvnTicks[i] : p.LvnTicks[i - p.HvnTicks.Count]);
                        V230Edge(keep, font, "CUR_" + name + i, p.Kind, p.StartBar, price, CustomerHvnLvnLineStyle, CustomerHvnLvnLineWidth, ShowLabels && CustomerShowHvnLvnLabels ? name : null);
                    }
            }
            // Final levels: the last finished week and month, and for days PD (previous) and P2D (second previous).
            // Their naked copies (same kind, start bar and price; AddFinalLevel/FinalizeVWAP) are not drawn twice.
            HashSet<string> finals = new HashSet<string>();
            // Levels are identified by kind|level|start bar|tick index, so two prices on the same
            // tick compare equal.
            Func<ProfileKind, string, int, double, string> at = (k, l, b, price) => k + "|" + l + "|" + b + "|" + PriceToTickIndex(price);
            if (ShowFinalPeriodSegments)
                foreach (IGrouping<ProfileKind, RenderLevel> g in c.FinalLevels.GroupBy(l => l.Kind))
                {
                    // Only the newest distinct source keys are kept: two for days, one for weeks
                    // and months.
                    List<DateTime> keys = g.Select(l => l.SourceKey).Distinct().OrderByDescending(k => k).Take(g.Key == ProfileKind.Day ? 2 : 1).ToList();
                    foreach (RenderLevel lv in g)
                    {
                        int rank = keys.IndexOf(lv.SourceKey);
                        // Rank 0 is the previous day and rank 1 the second previous day, each
                        // behind its own setting. Weeks and months only ever reach rank 0.
                        if (rank < 0 || (g.Key == ProfileKind.Day && !(rank == 0 ? CustomerShowPreviousDayProfileLevels : CustomerShowSecondPreviousDayProfileLevels))) continue;
                        // For the second previous day, the first two characters of the label are
                        // replaced by "P2D".
                        string name = rank == 1 ? "P2D" + lv.Label.Substring(2) : lv.Label;
                        bool poc = lv.Level == LevelKind.POC;
                        V230Edge(keep, font, name, lv.Kind, lv.StartBar, lv.Price, poc ? CustomerPocLineStyle : CustomerProfileLineStyle, poc ? PocLineWidth : LineWidth, ShowLabels ? name : null);
                        finals.Add(at(lv.Kind, lv.Level.ToString(), lv.StartBar, lv.Price));
                    }
                }
            if (ShowNakedLevels)
                foreach (RenderLevel lv in c.NakedLevels.Where(l => !l.IsTouched && !finals.Contains(at(l.Kind, l.Level.ToString(), l.StartBar, l.Price))))
                    V230Edge(keep, font, lv.Label + "_" + lv.StartBar, lv.Kind, lv.StartBar, lv.Price, CustomerNakedLevelLineStyle, NakedLineWidth, ShowLabels && CustomerShowNakedLevelLabels ? lv.Label : null);
            bool vwapLabels = ShowLabels && CustomerShowVwapLabels;
            foreach (VwapBucket v in new[] { c.CurrentDayVwap, c.CurrentWeekVwap, c.CurrentMonthVwap })
                if (ShowVWAP && vwapLabels && v != null && v.HasValue)
                    V230Label(keep, font, "CUR_" + ProfileKindCode(v.Kind) + "_VWAP", V230Brush(v.Kind), v.Vwap, BuildVwapLabel(v.Kind, v.Vwap, false).Substring(1));
            if (ShowPreviousVWAP)
                foreach (VwapBucket v in c.FinalizedVwaps.GroupBy(b => b.Kind).Select(g => g.Last()))
                {
                    string label = BuildVwapLabel(v.Kind, v.Vwap, false);
                    V230Edge(keep, font, label, v.Kind, v.StartBar, v.Vwap, CustomerProfileLineStyle, VWAPLineWidth, vwapLabels ? label : null);
                    finals.Add(at(v.Kind, "VWAP", v.StartBar, v.Vwap));
                }
            if (ShowNakedVWAP)
                foreach (RenderVwap v in c.NakedVwaps.Where(x => !x.IsTouched && !finals.Contains(at(x.Kind, "VWAP", x.StartBar, x.Price))))
                    V230Edge(keep, font, v.Label + "_" + v.StartBar, v.Kind, v.StartBar, v.Price, CustomerNakedLevelLineStyle, VWAPLineWidth, vwapLabels ? v.Label : null);
            // ToList takes a snapshot, so removing tags from the set inside the loop is allowed.
            foreach (string tag in v223ManagedEdgeTags.Where(t => !keep.Contains(t)).ToList())
            {
                RemoveDrawObject(tag);
                v223ManagedEdgeTags.Remove(tag);
            }
        }

        // Colour of the period: DailyBrush, WeeklyBrush, MonthlyBrush (SetDefaults).
        private Brush V230Brush(ProfileKind kind)
        {
            // Any kind other than Month or Week uses DailyBrush.
            return kind == ProfileKind.Month ? MonthlyBrush : kind == ProfileKind.Week ? WeeklyBrush : DailyBrush;
        }

        // style: 0 Solid / 1 Dash / 2 Dot / 3 DashDot / 4 DashDotDot (the Customer*LineStyle settings).
        private void V230Edge(HashSet<string> keep, SimpleFont font, string key, ProfileKind kind, int startBar, double price, int style, int width, string text)
        {
            string tag = "AK_V224_EDGE_" + key;
            // Values outside 1..4 fall back to Solid.
            DashStyleHelper dash = style == 1 ? DashStyleHelper.Dash : style == 2 ? DashStyleHelper.Dot : style == 3 ? DashStyleHelper.DashDot : style == 4 ? DashStyleHelper.DashDotDot : DashStyleHelper.Solid;
            // The line runs from CurrentBar - startBar bars ago to the current bar at a constant
            // price. For example, CurrentBar 500 and startBar 420 draw from 80 bars ago.
            Draw.Line(this, tag, false, CurrentBar - startBar, price, 0, price, V230Brush(kind), dash, width);
            keep.Add(tag);
            v223ManagedEdgeTags.Add(tag);
            if (text != null)
                V230Label(keep, font, key, V230Brush(kind), price, text);
        }

        private void V230Label(HashSet<string> keep, SimpleFont font, string key, Brush brush, double price, string text)
        {
            // The _TXT suffix keeps a label from overwriting the line drawn under the same key.
            string tag = "AK_V224_EDGE_" + key + "_TXT";
            Draw.Text(this, tag, false, text, 0, price, 0, brush, font, TextAlignment.Left, Brushes.Transparent, Brushes.Transparent, 0);
            keep.Add(tag);
            v223ManagedEdgeTags.Add(tag);
        }
    }
}
