/*
 * Runs the form's rate crawler, calculateSrv and VIX handling against prepared data, always by
 * replacing private state on the shared form through f.Set or reflection, running the method, and
 * putting every replaced value back in finally. CrawlerRate runs the async void crawlerRate under
 * AsyncVoidContext, so the test can wait for it and see what it throws. RunSrv seeds the
 * contracts, a fixed quote ladder in MdcDetail's dicDealDepth, a rate table and empty result
 * lists, then waits for the Task from calculateSrv and reads lbSRV, srvList and srvBox. The VIX
 * test feeds ReceiveProcess a compressed bulk list followed by live points and watches lbSRV's
 * text and colour.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Newtonsoft.Json;
using Xunit;

namespace CoveredTrader.Tests
{
    // Rates and SRV: the rate crawler (CrawlerData in headless Chromium, the stand-in page
    // stubs/RatePage), calculateSrv's rate interpolation and expiry, the VIX colouring of lbSRV.
    [Collection("Form")]
    public class RatesTests
    {
        /// <summary>
        /// The collection is shared with the other form tests, so every form field changed here is
        /// restored before the test ends.
        /// </summary>
        readonly FormFixture f;

        public RatesTests(FormFixture fixture) { f = fixture; }

        /// <summary>
        /// The folder of the program's assembly, under which the day's log folder is looked up.
        /// </summary>
        static readonly string Dir = Path.GetDirectoryName(typeof(CoveredTrader).Assembly.Location);

        /// <summary>
        /// Reads the field each time it is used, so after f.Set it returns the newly set list.
        /// </summary>
        List<double> Rates => f.Get<List<double>>("rateList");

        /// <summary>
        /// Runs the form's async void crawlerRate and waits until it has finished; a throw inside
        /// it comes back here instead of ending the test run.
        /// </summary>
        void CrawlerRate()
        {
            // When crawlerRate starts, the async void builder registers with the current context
            // through OperationStarted, so it has to be installed before the call.
            var context = new AsyncVoidContext();
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            // The call returns at the method's first await; its continuations are posted to the
            // context and run on the pool.
            try { f.Call("crawlerRate"); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
            Assert.True(context.Wait(90), "crawlerRate 未結束");
            // A throw from crawlerRate is rethrown here, wrapped, so the test fails instead of the
            // process.
            if (context.Error != null) throw new Exception("crawlerRate", context.Error);
        }

        [Fact]
        public void Crawler_ReadsTaiborTableIntoTwentyRatesSavedAsRateText()
        {
            // the file the form's settings are read from at start
            string config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // Reads the RateText entry from the settings file on disk, so it checks what was
            // saved, not just what is in memory; an entry without a value reads as empty.
            string RateText() => (string)XDocument.Load(config).Descendants("add").First(a => (string)a.Attribute("key") == "RateText").Attribute("value") ?? string.Empty;
            string before = RateText();
            var rates = Rates;
            try
            {
                // An empty list means the result holds only what this crawl read.
                f.Set("rateList", new List<double>());
                CrawlerRate();

                // Day/rate pairs: 0 days → 0, 1 → 1.52, up to 360 → 1.902, ten pairs in all.
                var expected = new double[] { 0, 0, 1, 1.52, 7, 1.561, 14, 1.593, 30, 1.627, 60, 1.684, 90, 1.722, 180, 1.803, 270, 1.851, 360, 1.902 };
                Assert.Equal(expected, Rates);
                string text = string.Join(",", expected);
                Assert.Equal(text, RateText());
                // the day's log file
                string log = Path.Combine(Dir, "CoveredLogFile", DateTime.Today.ToString("yyyyMMdd") + "_coveredLog.txt");
                // The log may be written after crawlerRate returns, so the file is polled for up
                // to 10 seconds.
                var watch = Stopwatch.StartNew();
                while (!(File.Exists(log) && ReadShared(log).Contains(text)) && watch.Elapsed.TotalSeconds < 10) Thread.Sleep(200);
                Assert.Contains(text, ReadShared(log));
            }
            finally
            {
                // The list object and the saved setting are both put back through the form's own
                // updateAppSettings.
                f.Set("rateList", rates);
                f.Call("updateAppSettings", "RateText", before);
            }
        }

        [Fact]
        public void Crawler_PageWithoutTaiborTableKeepsRates()
        {
            // ratePath is a private static field of CrawlerData that holds the address the crawler
            // loads.
            var field = typeof(CrawlerData).GetField("ratePath", BindingFlags.Static | BindingFlags.NonPublic);
            string ratePath = (string)field.GetValue(null);
            // A unique file name keeps parallel or repeated runs from sharing a page.
            string page = Path.Combine(Path.GetTempPath(), "NoTaibor" + Guid.NewGuid().ToString("N") + ".html");
            // The page has a single table row, and none of the rows the crawler takes rates from.
            File.WriteAllText(page, "<html><body><table><tbody><tr><td>商業本票 30天</td><td>2026/12/14</td><td>1.650</td></tr></tbody></table></body></html>");
            var rates = new List<double> { 0, 0, 1, 1.1, 7, 1.2, 14, 1.3, 30, 1.4, 60, 1.5, 90, 1.6, 180, 1.7, 270, 1.8, 360, 1.9 };
            var saved = Rates;
            try
            {
                // A file URI lets the crawler load the local page.
                field.SetValue(null, new Uri(page).AbsoluteUri);
                f.Set("rateList", rates);
                CrawlerRate();

                // Same, not just Equal: the crawler must keep the very list object when the page
                // yields no rates.
                Assert.Same(rates, Rates);
                Assert.Equal(20, Rates.Count);
            }
            finally
            {
                field.SetValue(null, ratePath);
                f.Set("rateList", saved);
                File.Delete(page);
            }
        }

        // ---- calculateSrv ----

        const string OptKey = "TXO.202612W3";
        /// <summary>
        /// Five strikes 100 apart with 17000 in the middle, matching the ladder below.
        /// </summary>
        static readonly List<int> Strikes = new List<int> { 16800, 16900, 17000, 17100, 17200 };

        /// <summary>
        /// The private static quote dictionary that MdcDetail.CalculateVar reads quotes from.
        /// </summary>
        static readonly FieldInfo DealDepth = typeof(MdcDetail).GetField("dicDealDepth", BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>
        /// One level each, with 5 lots on both sides.
        /// </summary>
        static JsonDepth Depth(double bid, double ask) =>
            new JsonDepth { BidAskList = new List<BidAsk> { new BidAsk { BidPrice = bid, BidVolume = 5, AskPrice = ask, AskVolume = 5 } } };

        // the ladder's quotes around 17000: puts below, calls above, both at 17000 and 17100
        static ConcurrentDictionary<string, JsonDepth> Ladder() => new ConcurrentDictionary<string, JsonDepth>
        {
            ["TXO.16800.202612W3.P"] = Depth(40, 42),
            ["TXO.16900.202612W3.P"] = Depth(65, 67),
            ["TXO.17000.202612W3.C"] = Depth(120, 122),
            ["TXO.17000.202612W3.P"] = Depth(100, 102),
            ["TXO.17100.202612W3.C"] = Depth(70, 72),
            ["TXO.17100.202612W3.P"] = Depth(150, 152),
            ["TXO.17200.202612W3.C"] = Depth(38, 40),
        };

        /// <summary>
        /// An option month settling `left` from now, its ladder quoted around 17000, the rates
        /// given, then calculateSrv started as the main loop starts it: on the UI thread, which
        /// stays free to run its continuation while the test thread waits.
        /// </summary>
        (string label, List<List<string>> srvList, int boxLines) RunSrv(TimeSpan left, List<double> rates)
        {
            // The eight values are saved in the order the finally block restores them by index;
            // keep both lists in step when adding one.
            var saved = new object[] { DealDepth.GetValue(null), f.Get<List<Contract>>("contractList"), f.Get<string>("optKey"), f.Get<string>("evenprice"), f.Get<List<int>>("viewStrikeList"), Rates, f.Get<List<VixData>>("vixDataList"), f.Get<List<List<string>>>("srvList") };
            try
            {
                DealDepth.SetValue(null, Ladder());
                // The futures month settles in 30 days; the option contract's settlement time, now
                // plus left, is the expiry being tested.
                f.Set("contractList", new List<Contract>
                {
                    new Contract { CommodityCode = "TXF", ContractCode = "TXF.202612", YearMonth = "202612", SettlementDate = DateTime.Now.AddDays(30) },
                    new Contract { CommodityCode = "TXO", ContractCode = "TXO.17000.202612W3.C", YearMonth = string.Empty, SettlementDate = DateTime.Now + left },
                });
                f.Set("optKey", OptKey);
                // evenprice names the at-the-money strike, here the centre of the ladder.
                f.Set("evenprice", "17000");
                f.Set("viewStrikeList", Strikes);
                f.Set("rateList", rates);
                f.Set("vixDataList", new List<VixData>());
                f.Set("srvList", new List<List<string>>());
                // "--" and an empty box are the state left when calculateSrv produces nothing.
                f.Ui(() => { f.Get<Label>("lbSRV").Text = "--"; f.Get<ListBox>("srvBox").Items.Clear(); });

                // The Task is started on the UI thread and waited for here for up to 30 seconds.
                Assert.True(f.Ui(() => (Task)f.Call("calculateSrv")).Wait(30000));
                // lbSRV is set through BeginInvoke: a round trip through the UI thread lets it land
                return (f.Ui(() => f.Get<Label>("lbSRV").Text), f.Get<List<List<string>>>("srvList"), f.Ui(() => f.Get<ListBox>("srvBox").Items.Count));
            }
            finally
            {
                DealDepth.SetValue(null, saved[0]);
                f.Set("contractList", saved[1]);
                f.Set("optKey", saved[2]);
                f.Set("evenprice", saved[3]);
                f.Set("viewStrikeList", saved[4]);
                f.Set("rateList", saved[5]);
                f.Set("vixDataList", saved[6]);
                f.Set("srvList", saved[7]);
            }
        }

        /// <summary>
        /// Day/rate pairs, steep between 30 days (1.0) and 60 days (3.0), so a wrong interpolation
        /// shows clearly.
        /// </summary>
        static readonly List<double> SteepRates = new List<double> { 0, 0, 1, 0.5, 7, 0.6, 14, 0.7, 30, 1.0, 60, 3.0, 90, 3.5, 180, 4.0, 270, 4.5, 360, 5.0 };

        [Fact]
        public void Srv_InterpolatesRateBetweenTheTermsAroundExpiry()
        {
            var left = TimeSpan.FromDays(45.5);
            var (label, srvList, boxLines) = RunSrv(left, SteepRates);

            // 45.5 days lies between the 30-day (1.0) and 60-day (3.0) rates
            double rate = Math.Round(1.0 + (3.0 - 1.0) * (45.5 - 30) / 30, 5);
            // 1.0 + 2.0 × 15.5 / 30 = 2.03333; the expected S/RV is √var × 100 rounded to 2
            // places, checked within ±0.01.
            double expected = Math.Round(Math.Sqrt(CalculateVar(rate, (int)left.TotalSeconds)) * 100, 2);
            Assert.InRange(double.Parse(label), expected - 0.01, expected + 0.01);
            // Entry index 1 holds the key with a bracketed suffix, and index 2 holds the shown
            // value.
            Assert.Equal(label, srvList.Single()[2]);
            Assert.StartsWith(OptKey + "(", srvList.Single()[1]);
            // srvBox gets two lines per entry: the time and the indented key with its value.
            Assert.Equal(2, boxLines);
        }

        double CalculateVar(double rate, int seconds)
        {
            // CalculateVar reads dicDealDepth, so the ladder is swapped in only for the call.
            var saved = DealDepth.GetValue(null);
            try
            {
                DealDepth.SetValue(null, Ladder());
                return MdcDetail.CalculateVar(rate, seconds, OptKey, "17000", Strikes);
            }
            finally { DealDepth.SetValue(null, saved); }
        }

        [Theory]
        [InlineData(-2.0 / 24, false)]  // settled two hours ago, the month still listed
        [InlineData(6.0 / 24, true)]    // settles in six hours: between 0 days and overnight
        [InlineData(400, false)]        // beyond the rate table's year
        public void Srv_ShownOnlyWhenExpiryFallsWithinTheRateTable(double days, bool shown)
        {
            var (label, srvList, boxLines) = RunSrv(TimeSpan.FromDays(days), SteepRates);

            if (shown)
            {
                // The value must parse and be positive and finite.
                Assert.True(double.TryParse(label, out double srv) && srv > 0 && !double.IsInfinity(srv), label);
                Assert.Single(srvList);
            }
            else
            {
                // Nothing is written: the label stays "--" and both lists stay empty.
                Assert.Equal("--", label);
                Assert.Empty(srvList);
                Assert.Equal(0, boxLines);
            }
        }

        // ---- VIX ----

        static string Compress(string text)
        {
            using (var output = new MemoryStream())
            {
                // The gzip stream is disposed before output.ToArray, which writes its final block;
                // reading earlier would return truncated data.
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    gzip.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray()).Replace("//", "%%");
            }
        }

        /// <summary>
        /// Point i is stamped 9:00 today plus 15 × i seconds.
        /// </summary>
        static VixData Vix(int i, double vix) =>
            new VixData { DateTime = DateTime.Today.AddHours(9).AddSeconds(15 * i).ToString("yyyy/MM/dd HH:mm:ss"), Vix = vix };

        [Theory]
        [InlineData(-0.1, "Red")]     // falling: the last point under a short average under the long one
        [InlineData(0.1, "Green")]    // rising: the reverse
        [InlineData(0.0, "Black")]    // flat
        public void Vix_ColoursSrvByShortAndLongAverages(double step, string colour)
        {
            // The list, srv and both term settings are saved and restored because the form keeps
            // them.
            var saved = new object[] { f.Get<List<VixData>>("vixDataList"), f.Get<double>("srv"), f.Get<int>("setupShortTerm"), f.Get<int>("setupLongTerm") };
            try
            {
                f.Set("vixDataList", new List<VixData>());
                // srv 21.5 is the first half of the "21.5 / vix" text.
                f.Set("srv", 21.5);
                // 4 points a period: 4 short, 8 long, (2 + 5) * 4 = 28 points needed
                f.Set("setupShortTerm", 1);
                f.Set("setupLongTerm", 2);
                // Blue is a colour the test never expects, so a change from it shows the colouring
                // ran.
                f.Ui(() => { f.Get<Label>("lbSRV").Text = "--"; f.Get<Label>("lbSRV").ForeColor = Color.Blue; });

                // 26 points from the platform's list (sent newest first), then two live points
                var points = Enumerable.Range(0, 28).Select(i => Vix(i, Math.Round(20 + step * i, 2))).ToList();
                // The 26 points are reversed, arriving newest first.
                var list = new JnVixDataList { jnVixDataList = points.Take(26).Reverse().ToList() };
                f.Form.ReceiveProcess(new JnReceive { ExecuteItem = "InitRuntimeVix", jnVixDataList = Compress(JsonConvert.SerializeObject(list)) });
                // Waits up to 10 seconds for the bulk list to be stored.
                Assert.True(SpinWait.SpinUntil(() => f.Get<List<VixData>>("vixDataList").Count == 26, 10000));

                // one short of the points needed: " / vix" shown, colour untouched
                f.Form.ReceiveProcess(new JnReceive { ExecuteItem = "RuntimeVix", VixData = points[26] });
                // For a step of −0.1, point 26 is 20 − 2.6 = 17.4, so the label reads "21.5 /
                // 17.4".
                Assert.True(f.WaitFor(() => f.Get<Label>("lbSRV").Text == $"21.5 / {points[26].Vix}", 10));
                // The pause gives a colour change time to appear, so the Blue check is not made
                // too early.
                Thread.Sleep(500);
                Assert.Equal(Color.Blue, f.Ui(() => f.Get<Label>("lbSRV").ForeColor));

                // The 28th point reaches the 28 needed, so the colour is now set.
                f.Form.ReceiveProcess(new JnReceive { ExecuteItem = "RuntimeVix", VixData = points[27] });
                Assert.True(f.WaitFor(() => f.Get<Label>("lbSRV").ForeColor != Color.Blue, 10));
                Assert.Equal(Color.FromName(colour), f.Ui(() => f.Get<Label>("lbSRV").ForeColor));
                Assert.Equal($"21.5 / {points[27].Vix}", f.Ui(() => f.Get<Label>("lbSRV").Text));
                // the bulk list came newest first and was sorted by time before the live points
                Assert.Equal(points.Select(p => p.DateTime), f.Get<List<VixData>>("vixDataList").Select(p => p.DateTime));
            }
            finally
            {
                f.Set("vixDataList", saved[0]);
                f.Set("srv", saved[1]);
                f.Set("setupShortTerm", saved[2]);
                f.Set("setupLongTerm", saved[3]);
                // The label is reset to "--" in Black rather than to values read before the test.
                f.Ui(() => { f.Get<Label>("lbSRV").Text = "--"; f.Get<Label>("lbSRV").ForeColor = Color.Black; });
            }
        }

        [Fact]
        public void SrvButtons_ListTheHistoryAndClearIt()
        {
            // The list is restored in finally because the form keeps it.
            var saved = f.Get<List<List<string>>>("srvList");
            try
            {
                f.Set("srvList", new List<List<string>>
                {
                    new List<string> { "2026/12/14 09:00:00", "TXO.202612W3(50)", "18.25" },
                    new List<string> { "2026/12/14 09:00:15", "TXO.202612W3(50)", "18.31 / 17.9" },
                });
                var box = f.Get<ListBox>("srvBox");
                f.Ui(() => box.Items.Clear());

                // Each entry is listed as its time, followed by "  key S/RV: value".
                f.Ui(() => f.Get<Button>("btnViewSRV").PerformClick());
                Assert.Equal(new[] { "2026/12/14 09:00:00", "  TXO.202612W3(50) S/RV: 18.25", "2026/12/14 09:00:15", "  TXO.202612W3(50) S/RV: 18.31 / 17.9" },
                    f.Ui(() => box.Items.Cast<string>().ToArray()));

                f.Ui(() => f.Get<Button>("btnClearSrv").PerformClick());
                Assert.Equal(0, f.Ui(() => box.Items.Count));
            }
            finally { f.Set("srvList", saved); }
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be opened while another writer still holds it open.
        /// </summary>
        internal static string ReadShared(string file)
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Counts the async void methods started under it (OperationStarted/OperationCompleted)
        /// and runs their continuations on the pool, keeping what they throw.
        /// </summary>
        class AsyncVoidContext : SynchronizationContext
        {
            /// <summary>
            /// Started minus completed async void methods; zero means all have finished.
            /// </summary>
            int pending;
            /// <summary>
            /// Keeps the last exception from a posted callback; an async void method's exception
            /// reaches Post this way.
            /// </summary>
            public Exception Error;

            public override void OperationStarted() => Interlocked.Increment(ref pending);

            public override void OperationCompleted() => Interlocked.Decrement(ref pending);

            public override void Post(SendOrPostCallback d, object state) =>
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // Setting this context on the pool thread makes further awaits post back here,
                    // and nested async void methods get counted too.
                    SetSynchronizationContext(this);
                    try { d(state); }
                    catch (Exception ex) { Error = ex; }
                });

            /// <summary>
            /// True once all have finished or one has thrown; false when the time runs out first.
            /// </summary>
            public bool Wait(int seconds) => SpinWait.SpinUntil(() => Volatile.Read(ref pending) == 0 || Error != null, seconds * 1000);
        }
    }
}
