using Xunit;

namespace AKFlowBook.Tests
{
    public class SetupLabTests
    {
        // V151PerfBucket: one key of the V151..V153 research labs; its numbers feed the CSV columns
        // (trades, win rate %, profit factor, expectancy in R, average MAE/MFE in ticks) and the rank/upgrade rules.
        [Fact]
        public void V151PerfBucket_AccumulatesShadowOutcomes()
        {
            object b = R.New("V151PerfBucket");
            Assert.Equal(0.0, (double)R.Get(b, "WinRate"));
            Assert.Equal(0.0, (double)R.Get(b, "ProfitFactor"));
            Assert.Equal(0.0, (double)R.Get(b, "Expectancy"));

            // Add takes the result in R, the MAE in ticks and the MFE in ticks. The MAE values sum
            // to 30 and the MFE values to 55.
            R.Call(b, "Add", 2.0, 4.0, 22.0);   // TP first: +2R
            Assert.Equal(99.0, (double)R.Get(b, "ProfitFactor")); // no loss yet: capped

            R.Call(b, "Add", -1.0, 10.0, 3.0);  // SL first
            R.Call(b, "Add", 2.0, 2.0, 25.0);
            R.Call(b, "Add", -0.5, 8.0, 5.0);   // negative timeout counts as a loss
            R.Call(b, "Add", 0.0, 6.0, 0.0);    // flat timeout: a trade, not a win

            Assert.Equal(5, (int)R.Get(b, "Trades"));
            Assert.Equal(2, (int)R.Get(b, "Wins"));
            Assert.Equal(40.0, (double)R.Get(b, "WinRate"), 6);
            // Gross wins are 2 + 2 = 4 and gross losses are 1 + 0.5 = 1.5. The net of 2.5 R over 5
            // trades gives the expectancy.
            Assert.Equal(4.0 / 1.5, (double)R.Get(b, "ProfitFactor"), 6);
            Assert.Equal(2.5 / 5.0, (double)R.Get(b, "Expectancy"), 6);
            Assert.Equal(30.0 / 5.0, (double)R.Get(b, "AvgMae"), 6);
            Assert.Equal(55.0 / 5.0, (double)R.Get(b, "AvgMfe"), 6);
        }
    }
}
