/*
 * Turns one bar snapshot into derived order-flow records and can append them to a CSV audit file;
 * it also exposes last-computed runtime values as read-only properties. The tape builder
 * summarises tape events, and the delta-node builder reads footprint rows. The zone lifecycle
 * keeps one runtime record per zone identity in a dictionary that persists between calls, so a
 * zone's state builds up over successive bars. The audit writer opens its file lazily on first
 * use, writes at most one row per bar index, and relies on CloseAKNativeExAuditLog to flush and
 * release the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using System.Globalization;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        /// <summary>
        /// Summarises the bar's tape events into volumes, extremes, a trade POC, the strongest
        /// opposite-side handoff and one sequence verdict. When snap is null the result carries Bar
        /// = -1, and when there are no events every other field keeps its default.
        /// </summary>
        private AKNativeTradeTapeBarEx AKNBuildTradeTapeBarEx(BarOfSnapshot snap, AKNativeFootprintBarEx fp)
        {
            AKNativeTradeTapeBarEx b = new AKNativeTradeTapeBarEx();
            b.Bar = snap == null ? -1 : snap.BarIndex;
            if (snap == null || snap.TapeEvents == null || snap.TapeEvents.Count == 0) return b;

            Dictionary<int, double> priceVol = new Dictionary<int, double>();
            TapeEvent prev = null;
            // Events are walked in Sequence order because the handoff check compares each event
            // with the one before it.
            foreach (TapeEvent e in snap.TapeEvents.OrderBy(x => x.Sequence))
            {
                // Events with no volume or no side are dropped entirely, so they are neither
                // counted as blocks nor treated as the previous event for a handoff.
                if (e == null || e.Volume <= 0.0 || e.Side == 0) continue;
                b.TradeBlocks++;
                if (e.Side > 0) { b.BuyVolume += e.Volume; b.LargestBuy = Math.Max(b.LargestBuy, e.Volume); }
                else { b.SellVolume += e.Volume; b.LargestSell = Math.Max(b.LargestSell, e.Volume); }
                b.LargestTrade = Math.Max(b.LargestTrade, e.Volume);
                // priceVol accumulates volume per price key; it feeds the trade POC and the key
                // span below.
                if (!priceVol.ContainsKey(e.Key)) priceVol[e.Key] = 0.0;
                priceVol[e.Key] += e.Volume;

                // A handoff is two consecutive kept events on opposite sides, and only the pair
                // with the largest combined volume is kept. Example: with BigTradeMinVolume 10, a
                // 12-lot buy followed by an 8-lot sell gives pair 20 and score 30 + 2 ×
                // V410BtMinLots, capped at 100.
                if (prev != null && prev.Side != e.Side)
                {
                    double pair = prev.Volume + e.Volume;
                    if (pair > b.HandoffVolume)
                    {
                        b.HandoffVolume = pair;
                        b.HandoffSide = e.Side;
                        b.HandoffScore = Math.Min(100.0, 30.0 + (pair / Math.Max(1.0, (double)BigTradeMinVolume)) * V410BtMinLots);
                        // The tag records the direction of the flip: buy then sell, or otherwise
                        // sell then buy.
                        b.HandoffTag = prev.Side > 0 && e.Side < 0 ? "BT_HANDOFF_BUY_TO_SELL" : "BT_HANDOFF_SELL_TO_BUY";
                    }
                }
                prev = e;
            }

            b.TotalVolume = b.BuyVolume + b.SellVolume;
            if (priceVol.Count > 0)
            {
                // The POC is the key with the most volume. On a tie, the key closest to the bar
                // close's key wins. Example: keys 40 and 44 both hold 15 lots and the close maps
                // to 43, so 44 is chosen.
                int pk = priceVol.OrderByDescending(kv => kv.Value).ThenBy(kv => Math.Abs(kv.Key - PriceToKey(snap.Close))).First().Key;
                b.TradePocPrice = KeyToPrice(pk);
                b.TradePocVolume = priceVol[pk];
                // The span is the distance in keys between the highest and lowest traded key, not
                // a price difference.
                b.SpanTicks = priceVol.Keys.Max() - priceVol.Keys.Min();
            }

            // The POC counts as near an extreme when it lies within at least one tick, or
            // AKNativeExTapeExtremeTicks ticks if that is larger, of the bar high or low. The NaN
            // check keeps a POC that was never set from matching either extreme.
            bool nearTop = !double.IsNaN(b.TradePocPrice) && b.TradePocPrice >= snap.High - Math.Max(1.0, (double)AKNativeExTapeExtremeTicks) * TickSize;
            bool nearBottom = !double.IsNaN(b.TradePocPrice) && b.TradePocPrice <= snap.Low + Math.Max(1.0, (double)AKNativeExTapeExtremeTicks) * TickSize;

            // A handoff becomes a reversal flag only when it happens at the matching extreme and
            // its score reaches 55.
            b.BigBuyThenBigSellAtTop = nearTop && b.HandoffTag == "BT_HANDOFF_BUY_TO_SELL" && b.HandoffScore >= 55.0;
            b.BigSellThenBigBuyAtBottom = nearBottom && b.HandoffTag == "BT_HANDOFF_SELL_TO_BUY" && b.HandoffScore >= 55.0;

            // Cases are tested in priority order: top handoff, bottom handoff, then buy pressure
            // and sell pressure. Handoff verdicts take the larger of the handoff score and
            // V354StrongDefense.
            if (b.BigBuyThenBigSellAtTop)
            {
                b.SequenceSide = -1; b.SequenceScore = Math.Max(b.HandoffScore, V354StrongDefense); b.SequenceTag = "TAPE_TOP_HANDOFF_SHORT";
            }
            else if (b.BigSellThenBigBuyAtBottom)
            {
                b.SequenceSide = 1; b.SequenceScore = Math.Max(b.HandoffScore, V354StrongDefense); b.SequenceTag = "TAPE_BOTTOM_HANDOFF_LONG";
            }
            else if (b.LargestBuy >= BigTradeMinVolume && b.BuyVolume > b.SellVolume * V250RobustVe15)
            {
                b.SequenceSide = 1; b.SequenceScore = Math.Min(100.0, 35.0 + (b.BuyVolume / Math.Max(1.0, (double)BigTradeMinVolume)) * 12.0); b.SequenceTag = "TAPE_BUY_PRESSURE";
            }
            else if (b.LargestSell >= BigTradeMinVolume && b.SellVolume > b.BuyVolume * V250RobustVe15)
            {
                b.SequenceSide = -1; b.SequenceScore = Math.Min(100.0, 35.0 + (b.SellVolume / Math.Max(1.0, (double)BigTradeMinVolume)) * 12.0); b.SequenceTag = "TAPE_SELL_PRESSURE";
            }
            return b;
        }

        /// <summary>
        /// Copies the footprint's buy, sell and delta POCs and finds the rows with the strongest
        /// positive and negative delta. The balance between those two rows becomes a skew side and
        /// score. If either input is null the defaults are returned and Bar is not set.
        /// </summary>
        private AKNativeProfileSideDeltaNodes AKNBuildProfileSideDeltaNodes(BarOfSnapshot snap, AKNativeFootprintBarEx fp)
        {
            AKNativeProfileSideDeltaNodes b = new AKNativeProfileSideDeltaNodes();
            if (snap == null || fp == null) return b;
            b.Bar = snap.BarIndex;
            b.BuyPocPrice = fp.BuyPocPrice; b.SellPocPrice = fp.SellPocPrice; b.DeltaPocPrice = fp.DeltaPocPrice;
            b.BuyPocVolume = fp.BuyPocVolume; b.SellPocVolume = fp.SellPocVolume; b.DeltaPocValue = fp.DeltaPocValue;

            // Among rows tied on delta, LINQ's stable ordering keeps the earliest row in fp.Rows.
            AKNativeFootprintRowEx dPos = fp.Rows.Where(r => r.Delta > 0.0).OrderByDescending(r => r.Delta).FirstOrDefault();
            AKNativeFootprintRowEx dNeg = fp.Rows.Where(r => r.Delta < 0.0).OrderBy(r => r.Delta).FirstOrDefault();
            if (dPos != null) { b.PositiveDeltaNodePrice = dPos.Price; b.PositiveDeltaNodeValue = dPos.Delta; }
            if (dNeg != null) { b.NegativeDeltaNodePrice = dNeg.Price; b.NegativeDeltaNodeValue = dNeg.Delta; }

            // The skew is (|pos| − |neg|) / max(1, |pos| + |neg|), so it stays within −1..1 and
            // tiny totals do not inflate it. Example: +60 against −20 gives 40/80 = 0.5, which is
            // side 1, score 50 and DPN_BUY_SKEW.
            double skewDen = Math.Max(1.0, Math.Abs(b.PositiveDeltaNodeValue) + Math.Abs(b.NegativeDeltaNodeValue));
            double skew = (Math.Abs(b.PositiveDeltaNodeValue) - Math.Abs(b.NegativeDeltaNodeValue)) / skewDen;
            // Skews within ±0.15 count as balanced.
            b.DeltaSkewSide = skew > 0.15 ? 1 : (skew < -0.15 ? -1 : 0);
            b.DeltaSkewScore = Math.Min(100.0, Math.Abs(skew) * 100.0);
            b.DeltaNodeTag = b.DeltaSkewSide > 0 ? "DPN_BUY_SKEW" : (b.DeltaSkewSide < 0 ? "DPN_SELL_SKEW" : "DPN_BALANCED");
            return b;
        }

        /// <summary>
        /// Registers each footprint zone under a stable id, creating its runtime record on first
        /// sight with the bar it appeared on. Each record's state is then advanced with this bar
        /// and copied back onto the zone object.
        /// </summary>
        private void AKNUpdateFootprintZoneLifecycle(BarOfSnapshot snap, AKNativeFootprintBarEx fp)
        {
            if (snap == null || fp == null || TickSize <= 0.0) return;
            foreach (AKNativeFootprintZone z in fp.Zones)
            {
                // A StartKey of 0 is treated as an unset zone and skipped.
                if (z == null || z.Side == 0 || z.StartKey == 0) continue;
                string zid = AKNZoneId(z);
                z.ZoneId = zid;
                AKNativeFootprintZoneRuntime rt;
                if (!akNativeExZoneRuntimeByKey.TryGetValue(zid, out rt) || rt == null)
                {
                    rt = new AKNativeFootprintZoneRuntime();
                    rt.ZoneId = zid; rt.ZoneType = z.ZoneType; rt.Side = z.Side;
                    // The key range is stored low-to-high so later band maths does not depend on
                    // the zone's orientation.
                    rt.StartKey = Math.Min(z.StartKey, z.EndKey); rt.EndKey = Math.Max(z.StartKey, z.EndKey);
                    rt.Price = z.Price; rt.Strength = z.Strength; rt.CreatedBar = snap.BarIndex;
                    akNativeExZoneRuntimeByKey[zid] = rt;
                }
                AKNRefreshZoneState(rt, snap);
                z.State = rt.State;
            }

            // Old zones are pruned beyond the cap.
            if (akNativeExZoneRuntimeByKey.Count > AKNativeExMaxZones)
            {
                // Pruning removes only null records and records created more than 5000 bars before
                // this one. If every stored zone is newer, the dictionary stays above
                // AKNativeExMaxZones.
                int minKeep = snap.BarIndex - 5000;
                foreach (string staleKey in akNativeExZoneRuntimeByKey.Where(kv => kv.Value == null || kv.Value.CreatedBar < minKeep).Select(kv => kv.Key).ToList())
                    akNativeExZoneRuntimeByKey.Remove(staleKey);
            }
        }

        /// <summary>
        /// Moves a zone through FRESH → FIRST_TOUCH and then BROKEN, RECLAIMED or MITIGATED, judged
        /// on this bar. The band is the zone's price range widened on both sides by TickSize ×
        /// V410PaceQuietSecFrac.
        /// </summary>
        private void AKNRefreshZoneState(AKNativeFootprintZoneRuntime rt, BarOfSnapshot snap)
        {
            if (rt == null || snap == null || TickSize <= 0.0) return;
            double low = KeyToPrice(Math.Min(rt.StartKey, rt.EndKey)) - TickSize * V410PaceQuietSecFrac;
            double high = KeyToPrice(Math.Max(rt.StartKey, rt.EndKey)) + TickSize * V410PaceQuietSecFrac;
            // A touch is any overlap between the bar's high-low range and the band. A negative
            // FirstTouchBar means the zone has not been touched yet.
            bool touchNow = snap.High >= low && snap.Low <= high;
            if (touchNow)
            {
                if (rt.FirstTouchBar < 0) rt.FirstTouchBar = snap.BarIndex;
                rt.LastTouchBar = snap.BarIndex;
                if (rt.State == "FRESH") rt.State = "FIRST_TOUCH";
            }

            // Worked example, ignoring padding: a buy-side zone spans 100.00–100.50 with a 0.25
            // tick. A close at 99.50 is below 99.75 and breaks it. A later close at 100.75 is
            // above 100.50 and reclaims it. Sell-side zones mirror this on the high side.
            bool broke = rt.Side > 0 ? snap.Close < low - TickSize : snap.Close > high + TickSize;
            bool reclaimed = rt.BreakBar >= 0 && (rt.Side > 0 ? snap.Close > high : snap.Close < low);
            // Mitigation means the bar touched the zone and closed beyond it in the zone's own
            // direction.
            bool mitigatedNow = touchNow && ((rt.Side > 0 && snap.Close > high) || (rt.Side < 0 && snap.Close < low));

            // The checks form an else-if chain. A break is recorded only once. Reclaim is tested
            // on every later bar, so ReclaimBar moves to the latest qualifying bar. Mitigation is
            // recorded once and only when neither a break nor a reclaim applies.
            if (broke && rt.BreakBar < 0)
            {
                rt.BreakBar = snap.BarIndex;
                rt.State = "BROKEN";
            }
            else if (reclaimed)
            {
                rt.ReclaimBar = snap.BarIndex;
                rt.State = "RECLAIMED";
            }
            else if (mitigatedNow && rt.MitigationBar < 0)
            {
                rt.MitigationBar = snap.BarIndex;
                rt.State = "MITIGATED";
            }
        }

        /// <summary>
        /// The id is type|side|lowKey|highKey, with "ZONE" used for a null type. Example: type IMB,
        /// side 1, keys 42 and 40 give "IMB|1|40|42". Zones that match on all four parts share one
        /// runtime record.
        /// </summary>
        private string AKNZoneId(AKNativeFootprintZone z)
        {
            if (z == null) return "ZONE_NONE";
            int k1 = Math.Min(z.StartKey, z.EndKey); int k2 = Math.Max(z.StartKey, z.EndKey);
            return (z.ZoneType ?? "ZONE") + "|" + z.Side.ToString() + "|" + k1.ToString() + "|" + k2.ToString();
        }

        /// <summary>
        /// Appends one CSV row per bar index. The order of cols must match the header written in
        /// EnsureAKNativeExAuditLog, column for column.
        /// </summary>
        private void AKNWriteNativeExAuditRow(BarOfSnapshot snap, AKNativeFootprintBarEx fp, AKNativeTradeTapeBarEx tape, AKNativeProfileSideDeltaNodes nodes, string source)
        {
            if (!EnableAKNativeExAuditLog || snap == null || fp == null) return;
            try
            {
                EnsureAKNativeExAuditLog();
                // The last-logged bar is updated before the row is built, so a later call for the
                // same bar is ignored even if this write fails.
                if (akNativeExWriter == null || akNativeExLastLoggedBar == snap.BarIndex) return;
                akNativeExLastLoggedBar = snap.BarIndex;
                List<string> cols = new List<string>();
                cols.Add(snap.BarIndex.ToString());
                cols.Add(snap.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                cols.Add(source ?? "NA");
                cols.Add(AKNFmt(snap.Open)); cols.Add(AKNFmt(snap.High)); cols.Add(AKNFmt(snap.Low)); cols.Add(AKNFmt(snap.Close));
                cols.Add(AKNFmt(fp.Buy)); cols.Add(AKNFmt(fp.Sell)); cols.Add(AKNFmt(fp.Total));
                cols.Add(AKNFmt(fp.Delta)); cols.Add(AKNFmt(fp.DeltaOpen)); cols.Add(AKNFmt(fp.DeltaHigh)); cols.Add(AKNFmt(fp.DeltaLow)); cols.Add(AKNFmt(fp.DeltaClose));
                cols.Add(AKNFmt(fp.DeltaUpperWick)); cols.Add(AKNFmt(fp.DeltaLowerWick)); cols.Add(AKNFmt(fp.DeltaBody));
                cols.Add(AKNFmt(fp.BarPocPrice)); cols.Add(AKNFmt(fp.BarPocVolume)); cols.Add(AKNFmt(fp.BarVahPrice)); cols.Add(AKNFmt(fp.BarValPrice));
                cols.Add(fp.POCBodyLocation); cols.Add(AKNFmt(fp.POCPositionInCandle));
                cols.Add(AKNFmt(fp.BuyPocPrice)); cols.Add(AKNFmt(fp.BuyPocVolume)); cols.Add(AKNFmt(fp.SellPocPrice)); cols.Add(AKNFmt(fp.SellPocVolume));
                cols.Add(AKNFmt(fp.DeltaPocPrice)); cols.Add(AKNFmt(fp.DeltaPocValue));
                cols.Add(fp.BuyImbalanceLevels.ToString()); cols.Add(fp.SellImbalanceLevels.ToString());
                cols.Add(fp.MaxBuyImbalanceStack.ToString()); cols.Add(fp.MaxSellImbalanceStack.ToString());
                cols.Add(fp.ImbalanceZoneSide.ToString()); cols.Add(AKNFmt(fp.ImbalanceZonePrice)); cols.Add(AKNFmt(fp.ImbalanceZoneStrength)); cols.Add(fp.ImbalanceTag);
                cols.Add(fp.AbsorptionSide.ToString()); cols.Add(AKNFmt(fp.AbsorptionPrice)); cols.Add(AKNFmt(fp.AbsorptionScore)); cols.Add(fp.AbsorptionTag);
                cols.Add(fp.UnfinishedAuctionHigh.ToString()); cols.Add(fp.UnfinishedAuctionLow.ToString());
                cols.Add(fp.ExtremeFailureSide.ToString()); cols.Add(AKNFmt(fp.ExtremeFailureScore)); cols.Add(fp.ExtremeFailureTag);
                cols.Add(fp.PrimaryEvent); cols.Add(fp.Quality);
                // A missing tape or node record is replaced with defaults so the row keeps the
                // same number of columns.
                if (tape == null) tape = new AKNativeTradeTapeBarEx();
                cols.Add(tape.TradeBlocks.ToString()); cols.Add(AKNFmt(tape.BuyVolume)); cols.Add(AKNFmt(tape.SellVolume)); cols.Add(AKNFmt(tape.LargestTrade));
                cols.Add(AKNFmt(tape.TradePocPrice)); cols.Add(AKNFmt(tape.TradePocVolume)); cols.Add(tape.SpanTicks.ToString());
                cols.Add(tape.HandoffSide.ToString()); cols.Add(AKNFmt(tape.HandoffScore)); cols.Add(tape.HandoffTag);
                cols.Add(tape.SequenceSide.ToString()); cols.Add(AKNFmt(tape.SequenceScore)); cols.Add(tape.SequenceTag);
                if (nodes == null) nodes = new AKNativeProfileSideDeltaNodes();
                cols.Add(nodes.DeltaSkewSide.ToString()); cols.Add(AKNFmt(nodes.DeltaSkewScore)); cols.Add(nodes.DeltaNodeTag);
                cols.Add(AKNFmt(nodes.PositiveDeltaNodePrice)); cols.Add(AKNFmt(nodes.PositiveDeltaNodeValue));
                cols.Add(AKNFmt(nodes.NegativeDeltaNodePrice)); cols.Add(AKNFmt(nodes.NegativeDeltaNodeValue));
                akNativeExWriter.WriteLine(string.Join(",", cols.Select(AKNCsv).ToArray()));
                // Outside termination the row stays in the StreamWriter buffer until a flush or
                // close.
                if (State == State.Terminated) akNativeExWriter.Flush();
            }
            catch (Exception ex) { V237RecordModuleError("AK_NATIVE_EX_LOG", ex); }
        }

        /// <summary>
        /// Opens the audit file once per writer lifetime under the user data folder's
        /// AK_GC_Research directory. The file is named from the instrument, with spaces and slashes
        /// turned into underscores, plus a local timestamp. It is created fresh rather than
        /// appended, and the header row is written immediately.
        /// </summary>
        private void EnsureAKNativeExAuditLog()
        {
            if (!EnableAKNativeExAuditLog || akNativeExWriter != null) return;
            string dir = System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "AK_GC_Research");
            if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
            string inst = Instrument == null ? "UNKNOWN" : Instrument.FullName.Replace(' ', '_').Replace('/', '_');
            akNativeExLogPath = System.IO.Path.Combine(dir, "AK_GC_V318J_NATIVE_OF_EX_" + inst + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv");
            akNativeExWriter = new System.IO.StreamWriter(akNativeExLogPath, false);
            akNativeExWriter.WriteLine("Bar,Time,Source,Open,High,Low,Close,Buy,Sell,Total,Delta,DeltaOpen,DeltaHigh,DeltaLow,DeltaClose,DeltaUpperWick,DeltaLowerWick,DeltaBody,BarPOCPrice,BarPOCVolume,BarVAHPrice,BarVALPrice,POCBodyLocation,POCPosition,BuyPOCPrice,BuyPOCVolume,SellPOCPrice,SellPOCVolume,DeltaPOCPrice,DeltaPOCValue,BuyImbLevels,SellImbLevels,MaxBuyImbStack,MaxSellImbStack,ImbZoneSide,ImbZonePrice,ImbZoneStrength,ImbTag,AbsSide,AbsPrice,AbsScore,AbsTag,UAHigh,UALow,ExtremeFailureSide,ExtremeFailureScore,ExtremeFailureTag,PrimaryEvent,Quality,TapeBlocks,TapeBuyVol,TapeSellVol,LargestTrade,TradePOCPrice,TradePOCVolume,TapeSpanTicks,HandoffSide,HandoffScore,HandoffTag,SequenceSide,SequenceScore,SequenceTag,DeltaSkewSide,DeltaSkewScore,DeltaNodeTag,PositiveDeltaNodePrice,PositiveDeltaNodeValue,NegativeDeltaNodePrice,NegativeDeltaNodeValue");
        }
        /// <summary>
        /// Flushes and closes the file and clears the writer, swallowing any error. A later audit
        /// write will then open a new timestamped file.
        /// </summary>
        private void CloseAKNativeExAuditLog() { try { if (akNativeExWriter != null) { akNativeExWriter.Flush(); akNativeExWriter.Close(); akNativeExWriter.Dispose(); akNativeExWriter = null; } } catch { } }
        /// <summary>
        /// Non-finite values become "NA". Others use invariant culture with up to four decimals, so
        /// 1.23456 becomes "1.2346" and 2.0 becomes "2".
        /// </summary>
        private string AKNFmt(double value) { return double.IsNaN(value) || double.IsInfinity(value) ? "NA" : value.ToString("0.####", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Standard CSV quoting: a value containing a comma, quote or line break is wrapped in
        /// quotes with inner quotes doubled, so a"b becomes "a""b". Null becomes an empty field.
        /// </summary>
        private string AKNCsv(string value) { if (value == null) return string.Empty; if (value.IndexOf(',') >= 0 || value.IndexOf('"') >= 0 || value.IndexOf('\n') >= 0 || value.IndexOf('\r') >= 0) return "\"" + value.Replace("\"", "\"\"") + "\""; return value; }

        // ------------------------------------------------------------
        // V80 UI/API context bridge
        // ------------------------------------------------------------
        // Safe surface: exposes final runtime state only. No trading logic,
        // no thresholds, no packet math, no data mutation.

        [Browsable(false)]
        [XmlIgnore]
        public double SessionCumulativeDelta { get { return sessionCumDelta; } }

        /// <summary>
        /// These properties are hidden from the property grid and excluded from XML serialisation,
        /// so they are never saved as indicator settings. Each one returns its backing field as
        /// last set elsewhere.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public string LastOrderFlowEvent { get { return lastEventText; } }

        [Browsable(false)]
        [XmlIgnore]
        public int LastDominantSide { get { return lastDominantSide; } }

        [Browsable(false)]
        [XmlIgnore]
        public double LastDominantVolume { get { return lastDominantVolume; } }

        [Browsable(false)]
        [XmlIgnore]
        public double LastDominantPrice { get { return lastDominantPrice; } }

        [Browsable(false)]
        [XmlIgnore]
        public double LastBarDelta { get { return lastBarDelta; } }

        [Browsable(false)]
        [XmlIgnore]
        public double LastOrderFlowScore { get { return lastOfScore; } }

        [Browsable(false)]
        [XmlIgnore]
        public string LastStrategyState { get { return lastStrategyState; } }

        [Browsable(false)]
        [XmlIgnore]
        public string LastContextTag { get { return lastContextTag; } }

        [Browsable(false)]
        [XmlIgnore]
        public double LastContextScore { get { return lastContextScore; } }

        [Browsable(false)]
        [XmlIgnore]
        public string LastSetupTag { get { return lastSetupTag; } }
        [Browsable(false)]
        [XmlIgnore]
        public string LastMasterSetupTag { get { return lastMasterSetupTag; } }

        [Browsable(false)]
        [XmlIgnore]
        public double LastMasterScore { get { return lastMasterScore; } }

        [Browsable(false)]
        [XmlIgnore]
        public string LastPressureTag { get { return lastPressureTag; } }

        /// <summary>
        /// Returns "CTX_NA" until unifiedContext exists. Otherwise it joins the context tags into
        /// one pipe-separated line. Scores are rounded with Math.Round's default to-even rule, so
        /// an authority of 72.5 shows as EA72.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public string V58UnifiedEventSummary
        {
            get
            {
                if (unifiedContext == null) return "CTX_NA";
                return unifiedContext.EdgeTag + " " + unifiedContext.EdgeQualityTag
                       + " EA" + ((int)Math.Round(unifiedContext.EdgeAuthorityScore))
                       + " | D " + ((int)Math.Round(unifiedContext.BarDelta))
                       + " | " + unifiedContext.LastBigTradeTag + " " + ((int)Math.Round(unifiedContext.LastBigTradeVolume))
                       + " | " + unifiedContext.AbsorptionTag
                       + " | " + unifiedContext.SweepTag
                       + " | " + unifiedContext.IcebergTag
                       + " | " + unifiedContext.OrderBookTag
                       + " | " + unifiedContext.DeltaLadderTag
                       + " | " + unifiedContext.TapeBurstTag
                       + " | " + unifiedContext.AdvancedEventTag;
            }
        }

        /// <summary>
        /// Both properties fall back to fixed values, 0 and "NO_EDGE", while no unified context
        /// exists.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public double V58BarDelta { get { return unifiedContext != null ? unifiedContext.BarDelta : 0.0; } }

        [Browsable(false)]
        [XmlIgnore]
        public string V58EdgeTag { get { return unifiedContext != null ? unifiedContext.EdgeTag : "NO_EDGE"; } }
    }
}
