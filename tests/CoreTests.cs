using System;
using System.Collections;
using System.Collections.Generic;
using Xunit;

namespace AKFlowBook.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Enum.ToObject is needed because the constructor takes the nested ProfileKind enum, which
        /// the test cannot name directly.
        /// </summary>
        private static object Kind(int value) { return Enum.ToObject(R.T("ProfileKind"), value); }

        // ProfileBucket: volume per tick, POC (tie-break middle / first), value area expanded from the POC
        // (classic: two rows per step, adaptive: one row), value migration against the previous period, HVN/LVN nodes.
        [Fact]
        public void ProfileBucket_LevelsMigrationAndNodes()
        {
            object p = R.New("ProfileBucket", Kind(0), new DateTime(2026, 1, 5), 10);
            // Ticks 100..106 with 110 contracts in total, so a 70% value area must hold at least
            // 77.
            int[] vols = { 5, 10, 20, 40, 20, 10, 5 };
            for (int i = 0; i < vols.Length; i++) R.Call(p, "Add", 100 + i, (long)vols[i], 10 + i);
            Assert.Equal(110.0, (double)R.Get(p, "TotalVolume"));
            // EndBar is the bar index of the last Add, 10 + 6.
            Assert.Equal(16, (int)R.Get(p, "EndBar"));

            R.Call(p, "Calculate", 0.70, 0, 0);
            Assert.True((bool)R.Get(p, "HasLevels"));
            Assert.Equal(103, (int)R.Get(p, "PocTick"));
            // Classic expansion stops at 101..105, which holds 10 + 20 + 40 + 20 + 10 = 100.
            Assert.Equal(105, (int)R.Get(p, "VahTick"));
            Assert.Equal(101, (int)R.Get(p, "ValTick"));
            // The largest single row is the POC row at tick 103.
            Assert.Equal(40.0, (double)R.Get(p, "MaxNodeVolume"));

            // Adaptive expansion adds one row per step: 40, then 60, then 80, which reaches 77 at
            // 102..104.
            R.Call(p, "Calculate", 0.70, 1, 0);
            Assert.Equal(104, (int)R.Get(p, "VahTick"));
            Assert.Equal(102, (int)R.Get(p, "ValTick"));

            object tie = R.New("ProfileBucket", Kind(0), DateTime.Today, 0);
            // Three equal rows leave the POC to the tie-break argument: 0 picks the middle tick
            // and 1 picks the first.
            for (int t = 10; t <= 12; t++) R.Call(tie, "Add", t, 5L, 0);
            R.Call(tie, "Calculate", 0.70, 0, 0);
            Assert.Equal(11, (int)R.Get(tie, "PocTick"));
            R.Call(tie, "Calculate", 0.70, 0, 1);
            Assert.Equal(10, (int)R.Get(tie, "PocTick"));

            object prev = R.New("ProfileBucket", Kind(0), DateTime.Today.AddDays(-1), 0);
            // The previous area sits around 50..52, wholly below p's area, so p is HIGHER_VALUE
            // and prev is LOWER_VALUE.
            R.Call(prev, "Add", 50, 10L, 0); R.Call(prev, "Add", 51, 20L, 0); R.Call(prev, "Add", 52, 10L, 0);
            R.Call(prev, "Calculate", 0.70, 0, 0);
            R.Call(p, "CalculateValueMigration", prev);
            Assert.Equal("HIGHER_VALUE", (string)R.Get(p, "ValueMigration"));
            R.Call(prev, "CalculateValueMigration", p);
            Assert.Equal("LOWER_VALUE", (string)R.Get(prev, "ValueMigration"));

            object n = R.New("ProfileBucket", Kind(0), DateTime.Today, 0);
            int[] v2 = { 5, 30, 60, 30, 5, 1, 5, 30, 100, 30, 5 };
            for (int i = 0; i < v2.Length; i++) R.Call(n, "Add", 200 + i, (long)v2[i], 0);
            R.Call(n, "Calculate", 0.70, 0, 0);
            // There are two peaks, 202 (60) and the POC 208 (100). Only 202 comes back as an HVN,
            // and the one-contract trough at 205 is the LVN.
            R.Call(n, "DetectNodes", 0.48, 0.08, 3, 3, 80, 2, true, 1);
            Assert.Equal(208, (int)R.Get(n, "PocTick"));
            Assert.Equal(new List<int> { 202 }, (List<int>)R.Get(n, "HvnTicks"));
            Assert.Equal(new List<int> { 205 }, (List<int>)R.Get(n, "LvnTicks"));
        }

        // Candle volume-filter tiers (V370ResolveTier, for the cached marks and the chart's re-tier against the display
        // thresholds): a threshold <= 0 is a disabled tier ("Set 0 to disable this tier"), the highest threshold met wins,
        // and below the first active threshold there is no mark.
        [Fact]
        public void V370ResolveTier_SkipsDisabledTiers()
        {
            // 600 meets 30, 50, 100 and 200, and the fifth tier is 0 (disabled), so the result is
            // tier 4.
            Assert.Equal(4, (int)R.CallStatic("", "V370ResolveTier", 600.0, new[] { 30, 50, 100, 200, 0 }));
            // 40 meets only the first threshold, and the disabled 0 in slot two is skipped.
            Assert.Equal(1, (int)R.CallStatic("", "V370ResolveTier", 40.0, new[] { 30, 0, 100, 200, 300 }));
            // 20 is below the first active threshold (30), so there is no mark.
            Assert.Equal(0, (int)R.CallStatic("", "V370ResolveTier", 20.0, new[] { 0, 30, 100, 200, 300 }));
            Assert.Equal(0, (int)R.CallStatic("", "V370ResolveTier", 999.0, new[] { 0, 0, 0, 0, 0 }));
        }

        // VwapBucket: volume-weighted price and standard deviation, sigma bands, one path point per bar.
        [Fact]
        public void VwapBucket_VwapBandsAndPath()
        {
            object b = R.New("VwapBucket", Kind(0), DateTime.Today, 3);
            Assert.False((bool)R.Get(b, "HasValue"));
            R.Call(b, "Add", 100.0, 10.0, 3);
            R.Call(b, "Add", 102.0, 10.0, 4);
            // (100·10 + 102·10) / 20 = 101. Each price is 1 away from it, so the standard
            // deviation is 1.
            Assert.Equal(101.0, (double)R.Get(b, "Vwap"), 9);
            Assert.Equal(1.0, (double)R.Get(b, "StdDev"), 9);
            R.Call(b, "UpdateBands", 1.0, 2.0);
            Assert.Equal(102.0, (double)R.Get(b, "Upper1"), 9);
            Assert.Equal(100.0, (double)R.Get(b, "Lower1"), 9);
            Assert.Equal(103.0, (double)R.Get(b, "Upper2"), 9);
            Assert.Equal(99.0, (double)R.Get(b, "Lower2"), 9);
            R.Call(b, "UpdatePoint", 4);
            // A second UpdatePoint on the same bar must not add a second point.
            R.Call(b, "UpdatePoint", 4);
            R.Call(b, "Add", 104.0, 20.0, 5);
            R.Call(b, "UpdatePoint", 5);
            Assert.Equal(2, ((IList)R.Get(b, "Points")).Count);
            // (1000 + 1020 + 2080) / 40 = 102.5.
            Assert.Equal(102.5, (double)R.Get(b, "Vwap"), 9);
            Assert.Equal(5, (int)R.Get(b, "EndBar"));
        }

        // V30LifeView: enumerates the first `count` lifecycle states of the lent scratch buffer, then clears them
        // and releases the scratch (Busy back to 0); a view without scratch (fallback copy) releases nothing.
        [Fact]
        public void V30LifeView_EnumeratesAndReleasesScratch()
        {
            Type stateType = R.T("V292MboLifecycleState");
            Array items = Array.CreateInstance(stateType, 4);
            for (int i = 0; i < 3; i++) items.SetValue(R.New("V292MboLifecycleState"), i);
            object scratch = R.New("V30LifeScratch");
            R.Set(scratch, "Items", items);
            R.Set(scratch, "Busy", 1);

            // Only the first 2 of the 4 slots are enumerated.
            object view = R.New("V30LifeView", items, 2, scratch);
            object e = R.Call(view, "GetEnumerator");
            int seen = 0;
            while ((bool)R.Call(e, "MoveNext")) { Assert.Same(items.GetValue(seen), R.Get(e, "Current")); seen++; }
            R.Call(e, "Dispose");
            Assert.Equal(2, seen);
            Assert.Equal(0, (int)R.Get(scratch, "Busy"));
            Assert.Null(items.GetValue(0));
            // Clearing stops at count, so slot 2 keeps its state.
            Assert.NotNull(items.GetValue(2));

            // With no scratch, Dispose clears nothing and releases nothing.
            object copyView = R.New("V30LifeView", items, 3, null);
            object e2 = R.Call(copyView, "GetEnumerator");
            R.Call(e2, "Dispose");
            Assert.NotNull(items.GetValue(2));
        }
    }
}
