/*
 * Each test builds a fresh nested object through R, feeds it small inputs whose results can be
 * worked out by hand, and compares floating results at a stated decimal precision. No instance is
 * shared between tests. The static helpers are checked for repeatable output and for fixed
 * reference values.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace AKFlowBook.Tests
{
    // V259..V271 research statistics: rolling/period VWAP, online mean/variance, reservoir percentiles,
    // volume-at-price profile engines and the stable hashes / t-test the labs rely on.
    public class ResearchVwapProfileStatsTests
    {
        [Fact]
        public void V259RollingVwap_KeepsLastNBarsAndSlopeOverLookback()
        {
            // The window holds three bars, and the last Add argument is the slope lookback of two
            // bars.
            object w = R.New("V259RollingVwap", 3);
            Assert.True(double.IsNaN((double)R.Get(w, "Vwap")));             // no bar yet: V259Z gives NaN
            R.Call(w, "Add", 0, 10.0, 1.0, 2);
            R.Call(w, "Add", 1, 12.0, 1.0, 2);
            R.Call(w, "Add", 2, 14.0, 2.0, 2);                                // vwap 12.5
            R.Call(w, "Add", 3, 16.0, 1.0, 2);                                // first bar leaves the window
            Assert.Equal(14.0, (double)R.Get(w, "Vwap"), 9);                  // (12 + 28 + 16) / 4
            // The deviations from 14 are -2, 0 and +2 with volumes 1, 2 and 1, so the weighted
            // variance is (4 + 0 + 4) / 4 = 2.
            Assert.Equal(Math.Sqrt(2.0), (double)R.Get(w, "StdDev"), 9);      // volume-weighted
            // The earlier value is the VWAP at bar 1, when the window held 10 and 12 with equal
            // volume, giving 11.
            Assert.Equal(1.5, (double)R.Get(w, "SlopePricePerBar"), 9);       // (14 - 11) / 2 bars
        }

        [Fact]
        public void V259PeriodVwap_RestartsPerPeriodAndGatesCoverage()
        {
            object q = R.New("V259PeriodVwap");
            DateTime q1 = new DateTime(2026, 1, 1);
            // The last two arguments act as the bar count Ready needs (two) and the coverage
            // window in days (seven), as the asserts that follow show.
            R.Call(q, "Add", q1, new DateTime(2026, 1, 2), 0, 100.0, 1.0, 2, 7);
            Assert.True((bool)R.Get(q, "CoverageComplete"));                  // data from the quarter's first week
            Assert.False((bool)R.Get(q, "Ready"));
            R.Call(q, "Add", q1, new DateTime(2026, 1, 2), 1, 102.0, 1.0, 2, 7);
            // Two bars at 100 and 102 with equal volume give a VWAP of 101.
            Assert.True((bool)R.Get(q, "Ready"));
            Assert.Equal(101.0, (double)R.Get(q, "Vwap"), 9);
            DateTime q2 = new DateTime(2026, 4, 1);
            // A new period start discards the earlier accumulation, so the VWAP equals this bar's
            // price whatever its volume.
            R.Call(q, "Add", q2, new DateTime(2026, 4, 20), 2, 90.0, 3.0, 2, 7);
            Assert.False((bool)R.Get(q, "CoverageComplete"));                 // first seen 19 days into the quarter
            Assert.Equal(90.0, (double)R.Get(q, "Vwap"), 9);                  // restarted
        }

        [Fact]
        public void V260OnlineStat_MeanAndSampleVariance()
        {
            object s = R.New("V260OnlineStat");
            // The variance divides by n - 1: the squared deviations from 2.5 sum to 5, and 5 / 3
            // is the expected value.
            foreach (double x in new[] { 1.0, 2.0, 3.0, 4.0 }) R.Call(s, "Add", x);
            Assert.Equal(4, (int)R.Get(s, "N"));
            Assert.Equal(2.5, (double)R.Get(s, "Mean"), 12);
            Assert.Equal(5.0 / 3.0, (double)R.Get(s, "Variance"), 12);
        }

        [Fact]
        public void V271Reservoir_WarmupRankMedianAndCapacity()
        {
            object r = R.New("V271Reservoir");
            for (int i = 1; i <= 19; i++) R.Call(r, "Add", (double)i);
            Assert.Equal(-1.0, (double)R.Call(r, "Rank", 5.0));               // WARMUP below 20 values
            R.Call(r, "Add", 20.0);
            // Rank is a percentage, so 5 / 20 * 100 = 25.
            Assert.Equal(25.0, (double)R.Call(r, "Rank", 5.0));               // 5 of 20 values <= 5
            // With an even count the median averages the two middle values, 10 and 11.
            Assert.Equal(10.5, (double)R.Call(r, "Median"), 12);
            for (int i = 21; i <= 5000; i++) R.Call(r, "Add", (double)i);
            // After 5000 additions only 256 values are stored, so the reservoir keeps a capped
            // sample instead of every value.
            Assert.Equal(256, ((List<double>)R.Get(r, "Values")).Count);
        }

        [Fact]
        public void V261ProfileEngines_RollAndReset()
        {
            // The window is two slices, so adding a third subtracts the oldest slice's volumes
            // from Nodes.
            object roll = R.New("V261RollingProfileEngine", 2);
            // Nodes is read once and checked after later Adds, so the engine must update this same
            // dictionary in place.
            var nodes = (Dictionary<int, double>)R.Get(roll, "Nodes");
            R.Call(roll, "Add", new Dictionary<int, double> { { 10, 5.0 }, { 11, 1.0 } });
            R.Call(roll, "Add", new Dictionary<int, double> { { 11, 2.0 } });
            R.Call(roll, "Add", new Dictionary<int, double> { { 12, 4.0 } });   // first slice drops out
            Assert.False(nodes.ContainsKey(10));
            // Tick 11 received 1 and then 2; once the first slice leaves, only the second slice's
            // 2 remains.
            Assert.Equal(2.0, nodes[11], 12);
            Assert.Equal(4.0, nodes[12], 12);
            // Zero-volume slices at one tick: the first eviction removes the node, the second must not throw.
            R.Call(roll, "Add", new Dictionary<int, double> { { 20, 0.0 } });
            R.Call(roll, "Add", new Dictionary<int, double> { { 20, 0.0 } });
            R.Call(roll, "Add", new Dictionary<int, double> { { 21, 1.0 } });
            // These two slices push both zero-volume slices out of the window, leaving 1 + 1 = 2
            // at tick 21.
            R.Call(roll, "Add", new Dictionary<int, double> { { 21, 1.0 } });
            Assert.False(nodes.ContainsKey(20));
            Assert.Equal(2.0, nodes[21], 12);

            object period = R.New("V261PeriodProfileEngine");
            R.Call(period, "Add", new Dictionary<int, double> { { 1, 3.0 } });
            R.Call(period, "Add", new Dictionary<int, double> { { 1, 2.0 } });
            // The period engine keeps summing without eviction: 3 + 2 = 5 at tick 1.
            Assert.Equal(5.0, ((Dictionary<int, double>)R.Get(period, "Nodes"))[1], 12);
            // Reset with a day-profile kind empties Nodes.
            R.Call(period, "Reset", "DAY_PROFILE", DateTime.MinValue, -1, false);
            Assert.Empty((Dictionary<int, double>)R.Get(period, "Nodes"));
        }

        [Fact]
        public void StaticStatistics_HashAndStudentT()
        {
            // The same input must give the same non-negative int on each call, and a changed
            // suffix must give a different value.
            int h = (int)R.CallStatic("", "V266StableHash", "V267|seed");
            Assert.Equal(h, (int)R.CallStatic("", "V266StableHash", "V267|seed"));
            Assert.True(h >= 0);
            Assert.NotEqual(h, (int)R.CallStatic("", "V266StableHash", "V267|seed2"));
            Assert.Equal(0xcbf29ce484222325UL, (ulong)R.CallStatic("", "V268Hash64", ""));   // FNV-1a 64 offset basis
            Assert.Equal(0.036694, (double)R.CallStatic("", "V266StudentUpperTail", 2.0, 10), 5);   // P(T10 > 2)
            // The t distribution is symmetric, so half of its mass lies above zero; this is
            // checked with 7 degrees of freedom.
            Assert.Equal(0.5, (double)R.CallStatic("", "V266StudentUpperTail", 0.0, 7), 9);
        }
    }
}
