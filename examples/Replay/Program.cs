// Replay: does NinjaTrader 8's part for AK FlowBook through the stand-in host (stubs/). It reads market events from a CSV,
// walks the indicator through its states, forms the bars of every series it adds, sends ticks, depth and the connection
// status, and prints what the indicator produced. The last session in the file is replayed as realtime, earlier ones as history.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.BarsTypes;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;

namespace AKFlowBook.Replay
{
    // One CSV row: a trade (T,time,price,size,bid,ask) or a depth change (D,time,side,position,operation,price,size).
    class Ev
    {
        /// <summary>
        /// Only "D" in the first field marks a depth row; any other value is read as a trade. Bid
        /// and Ask are filled only on trades, and Side, Op and Position only on depth rows.
        /// </summary>
        public bool Depth;
        public DateTime Time;
        public double Price, Bid, Ask;
        public long Size;
        public string Side, Op;
        public int Position;
    }

    /// <summary>
    /// One finished historical bar of one series, with the trades that formed it. The trades are
    /// kept so they can be replayed into the volumetric order flow after the host has added the
    /// bar.
    /// </summary>
    class Bar
    {
        /// <summary>
        /// Index into the indicator's BarsArray, and the tiebreak when bars of two series have the
        /// same time stamp.
        /// </summary>
        public int Series;
        public DateTime Time;
        public double O, H, L, C;
        public long V;
        public List<Ev> Trades = new List<Ev>();
    }

    // Forms the bars of one series from trades, as NinjaTrader does for tick, volume, second, minute and day bars.
    class Feed
    {
        /// <summary>
        /// The period that decides where bars are cut. A volumetric series is cut like its base
        /// bars, so its base period is used.
        /// </summary>
        public readonly BarsPeriodType Type;
        public readonly int Value;
        /// <summary>
        /// Time stamp of the current time-based bar. It starts at DateTime.MinValue, so the first
        /// trade always opens a bar.
        /// </summary>
        private DateTime end;
        /// <summary>
        /// Trades seen so far, and the volume of the current volume bar. Both carry over from the
        /// historical pass into the realtime pass, because the same Feed objects serve both.
        /// </summary>
        private long count, volume;

        public Feed(BarsPeriod p)
        {
            Type = p.BarsPeriodType == BarsPeriodType.Volumetric ? p.BaseBarsPeriodType : p.BarsPeriodType;
            // Math.Max keeps Value at least 1, so a zero or negative period never divides by zero
            // in the tick modulo and never gives a zero time span.
            Value = Math.Max(1, p.BarsPeriodType == BarsPeriodType.Volumetric ? p.BaseBarsPeriodValue : p.Value);
        }

        /// <summary>
        /// Relies on the declared order of BarsPeriodType: every type up to Volume, plus Second
        /// through Day. Series of other types get no bars at all.
        /// </summary>
        public bool Supported { get { return Type <= BarsPeriodType.Volume || (Type >= BarsPeriodType.Second && Type <= BarsPeriodType.Day); } }

        // True when the trade opens a new bar; time is the bar's time stamp (its close time for time-based bars).
        public bool Next(Ev t, out DateTime time)
        {
            bool isNew;
            time = t.Time;
            // Every Value-th trade opens a bar. With Value 3, the trades counted 0, 3 and 6 open
            // bars, so each bar holds three trades.
            if (Type == BarsPeriodType.Tick)
                isNew = count % Value == 0;
            else if (Type == BarsPeriodType.Volume)
            {
                // A volume bar closes only after it has reached Value, so the trade that crosses
                // the limit stays in it. With Value 100 and sizes 60, 50 and 10, the first bar
                // holds 110 and the third trade opens a new bar holding 10.
                isNew = count == 0 || volume >= Value;
                volume = (isNew ? 0 : volume) + t.Size;
            }
            else
            {
                // Only Second and Minute use span; Day bars take the date below.
                long span = (Type == BarsPeriodType.Second ? TimeSpan.TicksPerSecond : TimeSpan.TicksPerMinute) * Value;
                // Rounds the trade time up to the next multiple of span, counted from
                // DateTime.MinValue, so the bar is stamped with its end. For 1-minute bars,
                // 09:30:00.001 gives 09:31:00, while a trade at exactly 09:30:00.000 gives
                // 09:30:00 and closes the earlier bar. Day bars get midnight of the trade's date
                // and ignore SessionEndTime.
                time = Type == BarsPeriodType.Day ? t.Time.Date : new DateTime(((t.Time.Ticks - 1) / span + 1) * span);
                isNew = time != end;
                end = time;
            }
            // Counted after the test, so the tick modulo sees only the trades before this one.
            count++;
            return isNew;
        }
    }

    static class Program
    {
        static readonly TextWriter Out = Console.Out;

        static int Main(string[] args)
        {
            // With no argument, the CSV is looked for next to the executable.
            string csv = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "events.csv");
            List<Ev> events = Read(csv);
            // Sessions are the distinct calendar days of the events. They come out in time order
            // because Read sorts the rows.
            Out.WriteLine("read {0}: {1} trades, {2} depth rows, sessions {3}", csv, events.Count(e => !e.Depth), events.Count(e => e.Depth),
                string.Join(", ", events.Select(e => e.Time.ToString("yyyy-MM-dd")).Distinct()));
            object indicator;
            try
            {
                indicator = Create();
            }
            catch (Exception e)
            {
                // Only a type or assembly load failure counts as missing WPF. Any other exception
                // is rethrown with its stack.
                string why = WpfReason(e);
                if (why == null)
                    throw;
                Console.Error.WriteLine("the indicator needs WPF (PresentationCore, PresentationFramework), which this runtime lacks: " + why);
                // Exit codes: 2 when the indicator's class cannot load, 1 when it throws while
                // running, 0 otherwise.
                return 2;
            }
            try
            {
                Run(indicator, events);
                return 0;
            }
            catch (Exception e)
            {
                // Run has redirected Console.Out into a buffer. It is put back so that later
                // console output is not lost there.
                Console.SetOut(Out);
                Console.Error.WriteLine("the indicator failed: " + e);
                return 1;
            }
        }

        // The first touch of the indicator's class (kept out of Main so that a runtime without WPF fails here, catchably).
        static object Create() { return new RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED(); }

        static string WpfReason(Exception e)
        {
            // Finds the first load failure in the chain of inner exceptions, then goes to the
            // innermost exception below it. Null means no load failure anywhere in the chain.
            for (Exception x = e; x != null; x = x.InnerException)
                if (x is TypeLoadException || x is FileNotFoundException || x is FileLoadException)
                {
                    while (x.InnerException != null)
                        x = x.InnerException;
                    string m = x.Message.Replace(Environment.NewLine, " ").Replace("\n", " ");
                    return m.Contains(" assembly:") ? m.Substring(0, m.IndexOf(" assembly:")) : m;   // Mono appends assembly:/type:/member: details
                }
            return null;
        }

        static List<Ev> Read(string path)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            List<Ev> list = new List<Ev>();
            foreach (string line in File.ReadAllLines(path))
            {
                // Rows are split on plain commas with no quoting. A row with too few fields throws
                // IndexOutOfRangeException.
                if (line.Length == 0 || line[0] == '#')
                    continue;
                string[] f = line.Split(',');
                // The time must match this format exactly, milliseconds included, or ParseExact
                // throws FormatException. All parses use the invariant culture, so '.' is the
                // decimal point.
                Ev e = new Ev { Depth = f[0] == "D", Time = DateTime.ParseExact(f[1], "yyyy-MM-dd HH:mm:ss.fff", c) };
                if (e.Depth)
                {
                    e.Side = f[2]; e.Position = int.Parse(f[3], c); e.Op = f[4]; e.Price = double.Parse(f[5], c); e.Size = long.Parse(f[6], c);
                }
                else
                {
                    e.Price = double.Parse(f[2], c); e.Size = long.Parse(f[3], c); e.Bid = double.Parse(f[4], c); e.Ask = double.Parse(f[5], c);
                }
                list.Add(e);
            }
            // OrderBy is stable, so rows with equal times keep their file order. For example, a
            // depth change written before a trade at the same millisecond is also sent first.
            return list.OrderBy(e => e.Time).ToList();
        }

        static void Run(object o, List<Ev> events)
        {
            // The cast is done here, so Main never names the indicator's type.
            RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED ind = (RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED)o;
            Instrument instrument = new Instrument("ES 03-26", new MasterInstrument("ES", 0.25));
            Connection connection = new Connection("Replay") { Status = ConnectionStatus.Connected, PriceStatus = ConnectionStatus.Connected };
            Connection.Connections.Add(connection);
            // The user data folder is pointed at a temporary folder before the indicator starts.
            // Files the indicator writes then land there and can be compared with the snapshot
            // taken next.
            string userData = NinjaTrader.Core.Globals.UserDataDir = Path.Combine(Path.GetTempPath(), "AKFlowBookReplay") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(userData);   // NinjaTrader's user data folder always exists
            Dictionary<string, DateTime> filesBefore = Files(userData);
            // Events on this day form the realtime pass and all earlier ones form the history. An
            // empty event list makes Max throw, and Main then reports an indicator failure.
            DateTime lastDay = events.Max(e => e.Time.Date);
            StringWriter printed = new StringWriter();
            // The program's own lines go to Out, captured at startup. In the stub, the indicator's
            // prints go through Output.Process to Console, which now writes into printed.
            Console.SetOut(printed);   // what the indicator Prints

            ind.SetState(State.SetDefaults);
            Out.WriteLine("SetDefaults: {0}, Calculate {1}, {2} plots", ind.Name, ind.Calculate, ind.Plots.Length);

            // The primary series has to exist before Configure. The feeds array is sized only
            // after Configure, so it also covers any series added during Configure.
            ind.SetPrimaryBars(new Bars(instrument, new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 }) { SessionEndTime = TimeSpan.FromHours(16) });
            ind.SetState(State.Configure);
            Feed[] feeds = new Feed[ind.BarsArray.Length];
            for (int i = 0; i < feeds.Length; i++)
            {
                BarsPeriod p = ind.BarsPeriods[i];
                // Feed never reads SessionEndTime, so this value does not move where the replay
                // cuts bars.
                ind.BarsArray[i].SessionEndTime = TimeSpan.FromHours(16);
                feeds[i] = new Feed(p);
                Out.WriteLine("Configure: series {0}: {1} {2}{3}{4}", i, ind.BarsArray[i].Instrument, p,
                    p.BarsPeriodType == BarsPeriodType.Volumetric ? " on " + p.BaseBarsPeriodValue + " " + p.BaseBarsPeriodType : "",
                    feeds[i].Supported ? "" : " (not formed by this replay)");
            }

            ind.SetState(State.DataLoaded);
            Out.WriteLine("DataLoaded");

            // Historical: the bars of every series from the earlier sessions, in time order (primary first on equal times).
            ind.SetState(State.Historical);
            List<Bar> bars = new List<Bar>();
            for (int i = 0; i < feeds.Length; i++)
            {
                if (!feeds[i].Supported)
                    continue;
                Bar bar = null;
                // Each series forms its bars separately here, and they are merged below. A file
                // with only one session gives no history.
                foreach (Ev t in events.Where(e => !e.Depth && e.Time.Date < lastDay))
                {
                    DateTime time;
                    // The first call always returns true, so bar is assigned before it is used.
                    if (feeds[i].Next(t, out time))
                        bars.Add(bar = new Bar { Series = i, Time = time, O = t.Price, H = t.Price, L = t.Price, C = t.Price });
                    // Setting Time on every trade makes tick and volume bars carry the time of
                    // their last trade. Time-based stamps do not change within a bar.
                    bar.H = Math.Max(bar.H, t.Price); bar.L = Math.Min(bar.L, t.Price); bar.C = t.Price; bar.V += t.Size; bar.Time = time;
                    bar.Trades.Add(t);
                }
            }
            // Bars are merged by time, then by series, so when stamps are equal the primary series
            // 0 goes first. Each historical bar is passed complete, with a single BarUpdate.
            foreach (Bar b in bars.OrderBy(b => b.Time).ThenBy(b => b.Series))
            {
                ind.AddBar(b.Series, b.Time, b.O, b.H, b.L, b.C, b.V);
                // These trades must come after AddBar, because AddVolumetricTrade writes to the
                // last bar of the series.
                foreach (Ev t in b.Trades)
                    AddVolumetricTrade(ind.BarsArray[b.Series], t);
                ind.BarUpdate(b.Series);
            }
            Out.WriteLine("Historical: {0} bars ({1})", bars.Count, string.Join(", ", Enumerable.Range(0, feeds.Length).Select(i => "series " + i + ": " + ind.BarsArray[i].Count)));

            ind.SetState(State.Transition);
            Out.WriteLine("Transition");

            // Realtime: the last session tick by tick: quotes and the trade to OnMarketData, the bars as they form, depth rows.
            ind.SetState(State.Realtime);
            ind.SendConnectionStatus(new ConnectionStatusEventArgs(connection, ConnectionStatus.Connected, ConnectionStatus.Connected));
            // The last quotes sent. Because they start at 0, the first trade sends both quotes.
            double bid = 0, ask = 0;
            int ticks = 0, depth = 0;
            foreach (Ev e in events.Where(e => e.Time.Date == lastDay))
            {
                if (e.Depth)
                {
                    // Any side other than "Ask" is sent as Bid. Enum.Parse throws
                    // ArgumentException for an operation name that Operation does not define.
                    ind.SendMarketDepth(new MarketDepthEventArgs
                    {
                        Instrument = instrument, MarketDataType = e.Side == "Ask" ? MarketDataType.Ask : MarketDataType.Bid,
                        Operation = (Operation)Enum.Parse(typeof(Operation), e.Op), Position = e.Position, Price = e.Price, Volume = e.Size, Time = e.Time
                    });
                    depth++;
                    continue;
                }
                // A quote is sent only when it changes, and always before the trade's Last event.
                if (e.Bid != bid)
                    ind.SendMarketData(new MarketDataEventArgs { Instrument = instrument, MarketDataType = MarketDataType.Bid, Price = bid = e.Bid, Time = e.Time });
                if (e.Ask != ask)
                    ind.SendMarketData(new MarketDataEventArgs { Instrument = instrument, MarketDataType = MarketDataType.Ask, Price = ask = e.Ask, Time = e.Time });
                ind.SendMarketData(new MarketDataEventArgs { Instrument = instrument, MarketDataType = MarketDataType.Last, Price = e.Price, Volume = e.Size, Bid = e.Bid, Ask = e.Ask, Time = e.Time });
                // The feeds continue from the history. A tick or volume bar left open there keeps
                // filling, while time-based feeds open a new bar because the day has changed.
                for (int i = 0; i < feeds.Length; i++)
                {
                    if (!feeds[i].Supported)
                        continue;
                    DateTime time;
                    if (feeds[i].Next(e, out time))
                    {
                        // A new realtime bar starts with this trade's price as open, high, low and
                        // close, and its size as volume.
                        ind.AddBar(i, time, e.Price, e.Price, e.Price, e.Price, e.Size);
                        AddVolumetricTrade(ind.BarsArray[i], e);
                        ind.BarUpdate(i);
                    }
                    else
                    {
                        // The trade enters the order flow before UpdateLastBar, just as in the
                        // new-bar branch it is in place before BarUpdate.
                        AddVolumetricTrade(ind.BarsArray[i], e);
                        ind.UpdateLastBar(i, time, e.Price, e.Size);
                    }
                }
                ticks++;
            }
            Out.WriteLine("Realtime: connection status Connected, {0} trades, {1} depth rows", ticks, depth);

            // Terminated is set before the console is restored, so anything printed during
            // termination still lands in printed.
            ind.SetState(State.Terminated);
            Out.WriteLine("Terminated");
            Console.SetOut(Out);

            Bars primary = ind.BarsArray[0];
            Out.WriteLine();
            Out.WriteLine("plots ({0}), values at the last 3 primary bars:", ind.Plots.Length);
            for (int p = 0; p < ind.Plots.Length; p++)
                Out.WriteLine("  {0}: {1}", ind.Plots[p].Name, string.Join("  ", Enumerable.Range(Math.Max(0, primary.Count - 3), Math.Min(3, primary.Count))
                    .Select(i => primary.GetTime(i).ToString("HH:mm") + "=" + ind.Values[p].GetValueAt(i).ToString(CultureInfo.InvariantCulture))));
            Out.WriteLine("draw objects ({0}):", ind.DrawObjects.Count);
            foreach (IDrawingTool d in ind.DrawObjects)
                Out.WriteLine("  {0}: {1}{2}", d.Tag, d.GetType().Name, d is Text ? " \"" + ((Text)d).DisplayText + "\"" : "");
            Out.WriteLine("alerts ({0}):", ind.Alerts.Count);
            foreach (string a in ind.Alerts)
                Out.WriteLine("  " + a);
            string[] lines = printed.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // Each printed line ends in a newline, so Split leaves a trailing empty string that is
            // not counted. With no output the count is 0.
            int count = lines.Length - 1;
            Out.WriteLine("lines printed ({0}):", count);
            for (int i = 0; i < Math.Min(count, 40); i++)
                Out.WriteLine("  " + lines[i]);
            if (count > 40)
                Out.WriteLine("  ... {0} more", count - 40);
            Dictionary<string, DateTime> filesAfter = Files(userData);
            // A file counts as written if it is new, or if its UTC last write time changed since
            // the snapshot.
            List<string> written = filesAfter.Where(f => !filesBefore.ContainsKey(f.Key) || filesBefore[f.Key] != f.Value).Select(f => f.Key).OrderBy(f => f).ToList();
            Out.WriteLine("files written under {0} ({1}):", userData, written.Count);
            foreach (string f in written)
                Out.WriteLine("  {0} ({1} bytes)", f.Substring(userData.Length), new FileInfo(f).Length);
        }

        // Volumetric bars: the trade goes into the last bar's order flow, at the ask (buying) or at the bid (selling).
        static void AddVolumetricTrade(Bars bars, Ev t)
        {
            VolumetricBarsType v = bars.BarsType as VolumetricBarsType;
            if (v != null)
                v.Volumes[bars.Count - 1].AddTrade(t.Price, t.Size, t.Price >= t.Ask);
        }

        static Dictionary<string, DateTime> Files(string dir)
        {
            // Maps each file in the folder and its subfolders to its UTC last write time. A
            // missing folder gives an empty map.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.GetLastWriteTimeUtc) : new Dictionary<string, DateTime>();
        }
    }
}
