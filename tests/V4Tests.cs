using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace AKFlowBook.Tests
{
    public class V4Tests
    {
        // AkrIcebergTracker: executed size of an iceberg order is cumulative; each bar counts only its growth,
        // per resting side, and Close hands over the bar's totals and starts the next bar.
        [Fact]
        public void AkrIcebergTracker_CountsGrowthPerBar()
        {
            object t = R.New("AkrIcebergTracker");
            // Observe takes the order id, the side (1 or -1), the price and the cumulative
            // executed size.
            R.Call(t, "Observe", "A", 1, 100.25, 10L);
            R.Call(t, "Observe", "A", 1, 100.25, 10L);   // unchanged: nothing new
            R.Call(t, "Observe", "B", -1, 101.0, 25L);
            object b1 = R.Call(t, "Close", 7);
            Assert.Equal(7, (int)R.Get(b1, "Bar"));
            Assert.Equal(2, (int)R.Get(b1, "Orders"));
            Assert.Equal(10L, (long)R.Get(b1, "BuyFilled"));
            Assert.Equal(25L, (long)R.Get(b1, "SellFilled"));
            // The maximum is taken over the bar's growth: order B's 25 on the sell side at 101.
            Assert.Equal(25L, (long)R.Get(b1, "MaxFilled"));
            Assert.Equal(-1, (int)R.Get(b1, "MaxSide"));
            Assert.Equal(101.0, (double)R.Get(b1, "MaxPrice"));

            R.Call(t, "Observe", "A", 1, 100.25, 18L);   // +8 in the next bar
            object b2 = R.Call(t, "Close", 8);
            // Orders counts only the orders that grew in the bar, so B is not counted here.
            Assert.Equal(1, (int)R.Get(b2, "Orders"));
            Assert.Equal(8L, (long)R.Get(b2, "BuyFilled"));
            Assert.Equal(0L, (long)R.Get(b2, "SellFilled"));

            // Forget drops the order's baseline, so its next total counts in full.
            R.Call(t, "Forget", "A");
            R.Call(t, "Observe", "A", 1, 100.25, 18L);   // forgotten order starts from zero again
            Assert.Equal(18L, (long)R.Get(R.Call(t, "Close", 9), "BuyFilled"));

            R.Call(t, "Observe", "B", -1, 101.0, 30L);   // +5 in the open bar, dropped by Reset
            R.Call(t, "Reset");
            R.Call(t, "Observe", "A", 1, 100.25, 18L);   // Reset forgets executed totals: counted from zero
            object b4 = R.Call(t, "Close", 10);
            // B's +5 was discarded by Reset, so only A appears in bar 10.
            Assert.Equal(1, (int)R.Get(b4, "Orders"));
            Assert.Equal(18L, (long)R.Get(b4, "BuyFilled"));
            Assert.Equal(0L, (long)R.Get(b4, "SellFilled"));
        }

        // V410Ctx.OptRange registers the optional ranges of the ak410 payload (empty ranges ignored);
        // V410Opt.DropFrom forgets every range reaching into text cut at a position (V410D22Fail).
        [Fact]
        public void V410CtxOptRanges_RegisterAndDropFrom()
        {
            object k = R.New("V410Ctx");
            R.Set(k, "Sb", new StringBuilder("{\"v\":3}"));
            // The first argument is stored in Pri as a double, and the strings are the range name
            // and its extra text.
            R.Call(k, "OptRange", 10, "touch_started", 5, 9, "");
            R.Call(k, "OptRange", 30, "naked", 20, 20, "");   // empty: ignored
            R.Call(k, "OptRange", 30, "naked", 20, 40, "");
            R.Call(k, "OptRange", 40, "cfg", 50, 80, "{\"hash\":\"x\"}");
            object o = R.Get(k, "O");
            Assert.Equal(3, (int)R.Get(o, "N"));
            Assert.Equal(40.0, ((IList<double>)R.Get(o, "Pri"))[2]);

            R.Call(o, "DropFrom", 30);   // "naked" ends past 30, "cfg" starts past 30
            Assert.Equal(1, (int)R.Get(o, "N"));
            Assert.Equal("touch_started", ((IList<string>)R.Get(o, "Name"))[0]);

            R.Call(k, "OptRange", 20, "bt2_orders", 12, 18, "");   // slots are reused after a drop
            Assert.Equal(2, (int)R.Get(o, "N"));
            // Slot 1 is reused, so Start and Name at index 1 belong to the new range.
            Assert.Equal(12, ((IList<int>)R.Get(o, "Start"))[1]);
            Assert.Equal("bt2_orders", ((IList<string>)R.Get(o, "Name"))[1]);
        }

        // V410D21ItemCmp: naked levels/VWAPs listed nearest first; equal distances keep list order.
        [Fact]
        public void V410D21ItemCmp_NearestFirstThenListOrder()
        {
            Type itemT = R.T("V410D21Item");
            IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemT));
            Func<double, int, object> item = (d, ord) => { object x = R.New("V410D21Item"); R.Set(x, "Dist", d); R.Set(x, "Ord", ord); return x; };
            // List.Sort is not stable, so equal distances are ordered by Ord ascending. That is
            // why 4 sorts before 1000002 although it was added after it.
            list.Add(item(3.0, 1)); list.Add(item(1.0, 1000002)); list.Add(item(1.0, 4)); list.Add(item(0.5, 9));
            list.GetType().GetMethod("Sort", new[] { typeof(IComparer<>).MakeGenericType(itemT) }).Invoke(list, new[] { R.New("V410D21ItemCmp") });
            Assert.Equal(new[] { 9, 4, 1000002, 1 }, new[] { (int)R.Get(list[0], "Ord"), (int)R.Get(list[1], "Ord"), (int)R.Get(list[2], "Ord"), (int)R.Get(list[3], "Ord") });
        }
    }
}
