/*
 * Runs the covered strategy through the shared form. Each test links, quotes its own contracts,
 * saves legs through DataCollation, and then watches the orders, grid rows and SQLite rows that
 * follow. Test-mode orders are read back from the JSON after the 測試-- marker in the log, and only
 * log lines written after the test's constructor count. Every strategy code a test creates goes
 * into codes. Dispose releases any strategy still on the form, clears the checkboxes and message
 * boxes a test may have left, and deletes those codes' rows from both tables. Monitored also runs
 * a monitoring pass itself when the form's timer loop would not.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MdcCSApi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CoveredTrader.Tests
{
    // The covered strategy end to end through the form and DataCollation: execute, monitoring
    // (runPrtLos), limits, pause, release, restart, history, exit time and the daily exit clock.
    // Behind the licence as a passed check leaves it: is_Login set and MdcDetail.MdcStart run.
    // Monitoring tests quote contracts of their own (TMF.2709 and its TX1 options, which the
    // market-data stand-in does not serve) through MdcDetail.MdcDealDepth, the program's quote entry.
    [Collection("Form")]
    public class StrategyTests : IDisposable
    {
        readonly FormFixture f;
        /// <summary>
        /// Codes of the strategies this test created. Dispose deletes their rows from ExecuteStatus
        /// and CoveredStrategy.
        /// </summary>
        readonly List<string> codes = new List<string>();
        /// <summary>
        /// The log length when the test began. Lines skips these lines, so messages and orders from
        /// earlier tests are never counted.
        /// </summary>
        readonly int logged;

        public StrategyTests(FormFixture fixture)
        {
            f = fixture;
            // Taken in the constructor, before any step of the test, so every line the test causes
            // lies past this count.
            logged = f.Logs().Length;
        }

        public void Dispose()
        {
            // Also collects the codes of legs still in coveredStrategyList. This covers a strategy
            // started by the form's own execute button, which Run never saw.
            codes.AddRange(f.Ui(() => Get<List<CoveredStrategy>>("coveredStrategyList").Select(p => p.CoveredCode).Distinct().ToArray()));
            // Releases only when legs remain. The returned Task is awaited for up to ten seconds
            // so the release has written its rows before they are deleted.
            if (f.Ui(() => Get<List<CoveredStrategy>>("coveredStrategyList").Count) != 0)
                f.Ui(() => (Task)f.Call("ReleaseStrategy")).Wait(10000);
            f.Ui(() =>
            {
                // Unticks the test-mode, due-out and release boxes that tests tick, and closes any
                // message box still open.
                foreach (var chk in new[] { "chkExecuteTest", "chkDueOut", "chkRelease" }) Get<CheckBox>(chk).Checked = false;
                CloseMessages();
            });
            // Runs after the release so the rows the release wrote are removed too. Both DELETE
            // statements share the one $code parameter.
            foreach (string code in codes) Sql("DELETE FROM ExecuteStatus WHERE nCoveredCode = $code; DELETE FROM CoveredStrategy WHERE nCoveredCode = $code;", code);
            // Clears the licence flag that Linked sets.
            f.Set("is_Login", false);
        }

        /// <summary>
        /// The futures and the two options of the monitoring tests. Contracts registers them and
        /// Quote prices them.
        /// </summary>
        const string Fut = "TMF.2709", Call = "TX1.22500.2709.C", Put = "TX1.21500.2709.P";

        T Get<T>(string name) => f.Get<T>(name);

        /// <summary>
        /// Calls the handler on the UI thread and waits for it to return, so it is used only for
        /// handlers that open no modal box.
        /// </summary>
        void Click(string handler) => f.Ui(() => f.Call(handler, f.Form, EventArgs.Empty));

        // a click whose handler may open a modal message box on the UI thread
        void ClickLater(string handler, Action before = null) =>
            f.Form.BeginInvoke(new Action(() => { before?.Invoke(); f.Call(handler, f.Form, EventArgs.Empty); }));

        /// <summary>
        /// Setting DialogResult closes each open message box form. ToArray copies the list first,
        /// so the loop does not read Application.OpenForms while forms close.
        /// </summary>
        void CloseMessages(DialogResult result = DialogResult.OK)
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(p => p.GetType().Name == "MessageBoxForm").ToArray())
                box.DialogResult = result;
        }

        /// <summary>Waits for the message box, returns its text and closes it with the result.</summary>
        string Message(DialogResult result = DialogResult.OK)
        {
            string text = null;
            // The text is read by reflection from the box's private msgbox_text field. If no box
            // opens within ten seconds, WaitFor fails and the assert reports 沒有訊息視窗.
            Assert.True(f.WaitFor(() =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(p => p.GetType().Name == "MessageBoxForm");
                if (box == null) return false;
                text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                box.DialogResult = result;
                return true;
            }, 10), "沒有訊息視窗");
            return text;
        }

        // the log lines of this test
        string[] Lines() => f.Logs().Skip(logged).ToArray();

        /// <summary>
        /// Polls for up to ten seconds, since log lines may be written after the action that causes
        /// them returns.
        /// </summary>
        bool Logged(string text) => f.WaitFor(() => Lines().Any(p => p.Contains(text)), 10);

        // test mode orders: the log's 測試--{json} lines
        List<JObject> Orders() => Lines().Where(p => p.Contains("測試--")).Select(p => JObject.Parse(p.Substring(p.IndexOf("測試--") + 4))).ToList();

        /// <summary>
        /// Orders parses the JSON after the four-character 測試-- marker. This method turns each
        /// order into side, symbol, quantity and position effect, for example "B TMFI7 1 O" for the
        /// buy that opens the futures leg.
        /// </summary>
        static string Order(JObject o) => $"{o["Side"]} {o["Symbol"]} {o["Qty"]} {o["PosEff"]}";

        /// <summary>
        /// Reads every cell by column name into a dictionary on the UI thread. A null value becomes
        /// an empty string, so unused rows compare equal to string.Empty.
        /// </summary>
        Dictionary<string, string>[] Rows(string grid = "coveredGridView") => f.Ui(() => Get<DataGridView>(grid).Rows.Cast<DataGridViewRow>()
            .Select(r => r.Cells.Cast<DataGridViewCell>().ToDictionary(c => c.OwningColumn.Name, c => c.Value?.ToString() ?? string.Empty)).ToArray());

        /// <summary>
        /// First throws when no row holds that contract on that side.
        /// </summary>
        Dictionary<string, string> Row(string contract, int side) => Rows().First(r => r["contract"] == contract && r["side"] == side.ToString());

        /// <summary>
        /// The SQLite file beside the assembly, the same file StartTests checks for its tables.
        /// </summary>
        static readonly string Db = $"Data Source={Path.Combine(Path.GetDirectoryName(typeof(CoveredTrader).Assembly.Location), "SQLite.db")}";

        /// <summary>
        /// Runs sql with $code bound to code and returns every result row as strings. Statements
        /// with no result, like the DELETEs in Dispose, give an empty list.
        /// </summary>
        static List<string[]> Sql(string sql, string code)
        {
            var rows = new List<string[]>();
            using (var conn = new SQLiteConnection(Db))
            {
                conn.Open();
                var cmd = new SQLiteCommand(sql, conn);
                cmd.Parameters.AddWithValue("code", code);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader[i].ToString()).ToArray());
            }
            return rows;
        }

        /// <summary>
        /// Single fails unless the code has exactly one status row. Index 2 is the release time and
        /// index 3 the memo that the tests check.
        /// </summary>
        static string[] Status(string code) => Sql("SELECT nDate, nTime, nReleaseTime, nMemo FROM ExecuteStatus WHERE nCoveredCode = $code", code).Single();

        /// <summary>
        /// Columns by index: 0 contract, 1 side, 2 entrust price, 3 guid, 4 deal time, 5 profit
        /// limit, 6 loss limit.
        /// </summary>
        static List<string[]> Legs(string code) => Sql("SELECT nContractCode, nSide, nEntrustDeal, nGuid, nDealTime, nSetupProfit, nSetupLoss FROM CoveredStrategy WHERE nCoveredCode = $code", code);

        /// <summary>Linked to the broker stand-in with a futures account chosen, and behind the licence.</summary>
        void Linked()
        {
            // Links only when no account list is up yet, so a link left by an earlier test is
            // reused.
            if (!f.Ui(() => Get<ComboBox>("cbFuturesAccount").Enabled && Get<ComboBox>("cbFuturesAccount").Items.Count > 0))
            {
                f.Ui(() => { Get<TextBox>("txId").Text = "A123456789"; Get<TextBox>("txPw").Text = "1234"; });
                Click("btnLink_Click");
                Assert.True(f.WaitFor(() => Get<ComboBox>("cbFuturesAccount").Items.Count > 0, 10), "未取得帳號");
            }
            // The first account is picked every time, whether the link is new or was reused.
            f.Ui(() => Get<ComboBox>("cbFuturesAccount").SelectedIndex = 0);

            // what a passed licence check sets and runs
            f.Set("is_Login", true);
            // The quote session is started only when it is down. The wait needs one more 交易商品下載完成
            // line than was counted before the start.
            if (!MdcDetail.MdcSessLink())
            {
                int loaded = Lines().Count(p => p.Contains("交易商品下載完成"));
                MdcDetail.MdcStart(f.Ui(() => Get<TextBox>("txId").Text.Trim()), f.Ui(() => Get<TextBox>("txPw").Text.Trim()));
                Assert.True(f.WaitFor(() => Lines().Count(p => p.Contains("交易商品下載完成")) > loaded, 10), "未取得交易商品");
            }
        }

        /// <summary>Not linked: a link still up is ended with the button, and its disconnect waited for to the end.</summary>
        void Dislinked()
        {
            // Shadows the field: only lines from this point on count when waiting for the
            // disconnect.
            int logged = f.Logs().Length;
            bool linked = f.Ui(() => Get<Button>("btnDislink").Enabled);
            if (linked) Click("btnDislink_Click");
            // f.Disconnected is needed only when this call clicked the button. Otherwise an
            // enabled link button with the quote session down is enough.
            Assert.True(f.WaitFor(() => Get<Button>("btnLink").Enabled && !MdcDetail.MdcSessLink() && (!linked || f.Disconnected(logged)), 10));
        }

        /// <summary>The contracts of the monitoring tests; the option settles on optionSettles.</summary>
        void Contracts(DateTime? optionSettles = null)
        {
            // The futures, and the options unless a date is given, settle a year ahead, so expiry
            // plays no part in the other tests.
            var settles = DateTime.Today.AddYears(1);
            f.Ui(() => MdcDetail.MdcCommodity(new List<Contract>
            {
                new Contract { CommodityCode = "TMF", CommodityName = "微型臺指", YearMonth = "2709", ContractCode = Fut, SettlementDate = settles },
                new Contract { CommodityCode = "TX1", CommodityName = "臺指選擇權W1", YearMonth = string.Empty, ContractCode = Call, SettlementDate = optionSettles ?? settles },
                new Contract { CommodityCode = "TX1", CommodityName = "臺指選擇權W1", YearMonth = string.Empty, ContractCode = Put, SettlementDate = optionSettles ?? settles },
            }));
        }

        /// <summary>A quote as the market-data session hands it to the program (and the last price the broker stand-in fills at).</summary>
        static void Quote(string code, double price)
        {
            // Set before MdcDealDepth, so whatever the quote sets off already finds this price.
            // Each quote has a one-lot book one point either side: 22000 gives bid 21999 and ask
            // 22001.
            MdcSession.LastPrices[code] = price;
            MdcDetail.MdcDealDepth(code, new JsonDepth
            {
                Commodity = code,
                LastPrice = price,
                BidAskList = new List<BidAsk> { new BidAsk { BidPrice = price - 1, BidVolume = 1, AskPrice = price + 1, AskVolume = 1 } },
            });
        }

        /// <summary>
        /// What btnCoveredExecute does with a proposal that passes its checks: the legs saved under
        /// one code, then laid out by runExecute.
        /// </summary>
        string Run(int profit, int loss, params (string Contract, int Side, double Deal)[] legs)
        {
            // A fresh hex code for every run. It is registered at once, so Dispose cleans it up
            // even if a later step fails.
            string code = Guid.NewGuid().ToString("N");
            codes.Add(code);
            f.Ui(() =>
            {
                var list = Get<List<CoveredStrategy>>("coveredStrategyList");
                // Every leg shares the code and both limits, gets its own guid, and starts with an
                // empty deal time, which the tests read as not yet opened.
                foreach (var leg in legs)
                    list.Add(new CoveredStrategy { CoveredCode = code, ContractCode = leg.Contract, Side = leg.Side, EntrustDeal = leg.Deal, Guid = Guid.NewGuid().ToString("N"), DealTime = string.Empty, SetupProfit = profit, SetupLoss = loss });
                // Both flags are set before the legs are saved and laid out. Monitored starts a
                // pass only while is_RunPrtLos is true.
                f.Set("isExistStrategy", true);
                f.Set("is_RunPrtLos", true);
                // Passing true with an empty code list saves the status row and the legs. The
                // false form with a list of codes releases those codes, as the History and SQLite
                // tests use it.
                DataCollation.ReviseCoveredStrategy(true, new ExecuteStatus { nDate = DateTime.Now.ToString("yyyyMMdd"), nTime = DateTime.Now.ToString("HHmmss"), nCoveredCode = code, nReleaseTime = string.Empty, nMemo = string.Empty }, list, new List<string>());
                // Lays the saved legs out in coveredGridView and starts the execution.
                f.Call("runExecute");
            });
            return code;
        }

        /// <summary>
        /// Waits for done while the monitoring runs: the timer loop runs runPrtLos itself in market
        /// hours (isRunTime); outside them the test runs the loop's pass in its place.
        /// </summary>
        bool Monitored(Func<bool> done, int seconds = 15) => f.WaitFor(() =>
        {
            // A pass is started only when the timer loop would not run one, monitoring is on and
            // isExecute is set. Task.Run lets the test keep polling while the pass runs.
            if (!f.Get<bool>("isRunTime") && f.Get<bool>("is_RunPrtLos") && f.Get<bool>("isExecute"))
                Task.Run(() => f.Call("runPrtLos"));
            return done();
        }, seconds);

        [Fact]
        public void Execute_SavesTheProposalLaysItOutAndLocksTheSetup_OrRefuses()
        {
            // from a fresh link: no strike ladder yet
            Dislinked();
            Linked();
            f.Ui(() => Get<CheckBox>("chkExecuteTest").Checked = true);
            // isRunTime is set inside the posted action, so the market-hours check passes and only
            // the missing strike range stops the handler.
            ClickLater("btnCoveredExecute_Click", () => f.Set("isRunTime", true));
            Assert.Equal("選擇權履約價區間尚未讀取，無法執行", Message());

            // the stand-in's TMF.2706 and its TX1 2706 options, then a CL proposal of their quotes
            f.Ui(() => Get<ComboBox>("cbFutYM").SelectedItem = "2706");
            // Picking 2706 loads that month's futures. A filled bid price in row 0 shows quotes
            // are arriving.
            Assert.True(f.WaitFor(() => Get<DataGridView>("futuresGridView").Rows[0].Cells["bidprice"].Value.ToString() != string.Empty, 10), "沒有期貨報價");
            f.Ui(() =>
            {
                Get<ComboBox>("cbOption").SelectedIndex = Get<ComboBox>("cbOption").FindStringExact("TX1 臺指選擇權W1");
                Get<ComboBox>("cbOptYM").SelectedItem = "2706";
            });
            // More than ten strikes must show call prices before a proposal is awaited.
            Assert.True(f.WaitFor(() => Get<DataGridView>("optionGridView").Rows.Cast<DataGridViewRow>().Count(r => r.Cells["callbuyprice"].Value.ToString() != string.Empty) > 10, 10), "沒有選擇權報價");
            f.Ui(() =>
            {
                Get<ComboBox>("cbCoveredType").SelectedIndex = 0;
                Get<NumericUpDown>("numTouchPrice").Value = 0;
                // Flipping the quantity between 1 and 2 changes an input, so a new proposal is
                // built from the current quotes.
                Get<NumericUpDown>("numExecutePlus").Value = Get<NumericUpDown>("numExecutePlus").Value == 2 ? 1 : 2;
            });
            // The proposal counts as ready when both limit boxes are filled and row 5 holds the
            // TMF.2706 leg at a price above 20000.
            Func<bool> proposed = () => Get<TextBox>("txProfit").Text != string.Empty && Get<TextBox>("txLoss").Text != string.Empty && Get<DataGridView>("coveredGridView").Rows[5].Cells["contract"].Value.ToString() == "TMF.2706"
                && double.Parse(Get<DataGridView>("coveredGridView").Rows[5].Cells["entrustdeal"].Value.ToString()) > 20000;
            Assert.True(f.WaitFor(proposed, 15), "沒有組合建議");

            // Each refused click sets up one failing check inside the posted action, right before
            // the handler runs: the market closed, a touch price outside the strike range, then an
            // empty loss box.
            ClickLater("btnCoveredExecute_Click", () => f.Set("isRunTime", false));
            Assert.Equal("期交所尚未開盤，無法執行", Message());
            ClickLater("btnCoveredExecute_Click", () => { f.Set("isRunTime", true); Get<NumericUpDown>("numTouchPrice").Value = 1; });
            Assert.Equal("觸價價格設定不在當前選擇權履約價區間", Message());
            ClickLater("btnCoveredExecute_Click", () => { f.Set("isRunTime", true); Get<NumericUpDown>("numTouchPrice").Value = 0; Get<TextBox>("txLoss").Text = string.Empty; });
            Assert.Equal("組合策略之停損停利設定無效", Message());
            // None of the refused clicks saved a leg.
            Assert.Empty(f.Get<List<CoveredStrategy>>("coveredStrategyList"));
            // After txLoss was emptied, a full proposal must come back before the click that is
            // accepted.
            Assert.True(f.WaitFor(proposed, 5));

            Dictionary<string, string>[] proposal = null;
            // The rows are captured on the UI thread just before the handler runs, so the
            // comparison uses exactly what the handler saw.
            ClickLater("btnCoveredExecute_Click", () => { f.Set("isRunTime", true); proposal = Rows(); });
            // A disabled execute button and two entries in executeContractList mark the accepted
            // execute.
            Assert.True(f.WaitFor(() => !Get<Button>("btnCoveredExecute").Enabled && Get<List<string>>("executeContractList").Count == 2, 10));
            string code = f.Get<List<CoveredStrategy>>("coveredStrategyList")[0].CoveredCode;
            codes.Add(code);

            // saved: the status row and one leg per proposed row, laid out call then the futures ladder
            var status = Status(code);
            // nTime is left out because it is the clock time of saving. Release time and memo
            // start empty.
            Assert.Equal(new[] { DateTime.Now.ToString("yyyyMMdd"), string.Empty, string.Empty }, new[] { status[0], status[2], status[3] });
            var saved = Legs(code);
            // After laying out, the grid keeps the contract, side, price and guid of every
            // proposed row.
            Assert.Equal(proposal.Where(r => r["contract"] != string.Empty).Select(r => $"{r["contract"]} {r["side"]} {r["entrustdeal"]} {r["guid"]}"),
                Rows().Where(r => r["contract"] != string.Empty).Select(r => $"{r["contract"]} {r["side"]} {r["entrustdeal"]} {r["guid"]}"));
            // There is one saved leg per grid row with a contract, in grid order.
            Assert.Equal(Rows().Where(r => r["contract"] != string.Empty).Select(r => $"{r["contract"]} {r["side"]} {r["guid"]}"),
                saved.Select(l => $"{l[0]} {l[1]} {l[3]}"));
            Assert.EndsWith(".C", saved[0][0]);
            // After the call leg, the futures prices must already be sorted from highest to
            // lowest.
            Assert.Equal(saved.Skip(1).Select(l => double.Parse(l[2])).OrderByDescending(p => p), saved.Skip(1).Select(l => double.Parse(l[2])));
            // Every leg carries the profit and loss limits shown in the text boxes.
            Assert.All(saved, l => Assert.Equal(new[] { f.Ui(() => Get<TextBox>("txProfit").Text), f.Ui(() => Get<TextBox>("txLoss").Text) }, new[] { l[5], l[6] }));
            // The setup controls stay locked while the strategy runs.
            Assert.All(new[] { "numMinCharge", "numOptionGap", "numFuturesGap", "cbCoveredType", "numTouchPrice", "numExecutePlus" },
                c => Assert.False(f.Ui(() => Get<Control>(c).Enabled), c));
            Assert.True(f.WaitFor(() => f.Get<bool>("is_RunPrtLos"), 5));

            // A second execute while one strategy runs is refused.
            ClickLater("btnCoveredExecute_Click", () => f.Set("isRunTime", true));
            Assert.Equal("已有執行之組合交易，無法再新增執行", Message());
        }

        [Fact]
        public void Monitoring_OpensLegsOnTouchPerSide_OptionsAfterAFuturesFill_AndTakesProfit()
        {
            Linked();
            Contracts();
            f.Ui(() => Get<CheckBox>("chkExecuteTest").Checked = true);
            // Quotes come before Run, so the first pass already sees prices.
            Quote(Fut, 22000); Quote(Call, 60); Quote(Put, 40);
            // The legs: a call sold at 60, a futures buy level at 22100, a futures sell level at
            // 21900 and a put sold at 40. The profit limit is 1000 and the loss limit -5000.
            string code = Run(1000, -5000, (Call, -1, 60), (Fut, 1, 22100), (Fut, -1, 21900), (Put, -1, 40));

            // between the levels nothing opens: the rows wait
            Assert.True(Monitored(() => Rows().Where(r => r["contract"] != string.Empty).All(r => r["execute"] == "執行中") && Row(Fut, 1)["marketprice"] == "22000"));
            // At 22000 neither 22100 nor 21900 is reached, so no order has been sent.
            Assert.Empty(Orders());

            // a buy level opens at or above it, then the options on the next pass
            Quote(Fut, 22150);
            // Three orders: 22150 passes the buy level 22100, then both options open.
            Assert.True(Monitored(() => Orders().Count == 3));
            Assert.Equal(new[] { "B TMFI7 1 O", "S TX122500I7 1 O", "S TX121500U7 1 O" }, Orders().Select(Order));
            // The ClOrdID of the futures order is the guid of its grid row.
            Assert.Equal(Row(Fut, 1)["guid"], (string)Orders()[0]["ClOrdID"]);
            // The row's entrust price becomes the quote that touched it, 22150, not the level
            // 22100.
            Assert.Equal("22150", Row(Fut, 1)["entrustdeal"]);
            // The sell leg stays unopened.
            Assert.Equal(string.Empty, Row(Fut, -1)["dealtime"]);
            // The deal times of the three opened legs must reach the database.
            Assert.True(f.WaitFor(() => Legs(code).Count(l => l[4] != string.Empty) == 3, 5));
            var dealt = Legs(code).First(l => l[0] == Fut && l[1] == "1");
            Assert.Equal(new[] { "22150", Row(Fut, 1)["dealtime"] }, new[] { dealt[2], dealt[4] });

            // a sell level opens at or below it; (21900 - 22150) x 10 + (40 - 60) x -50 + (40 - 40) x -50
            Quote(Fut, 21900); Quote(Call, 40);
            // (21900 - 22150) x 10 = -2500 and (40 - 60) x -50 = +1000, which gives -1500.
            Assert.True(Monitored(() => Orders().Count == 4 && Get<TextBox>("txProLos").Text == "-1500" && Row(Fut, -1)["execute"] == "已執行"));
            // The fourth order opens the sell futures leg.
            Assert.Equal("S TMFI7 1 O", Order(Orders()[3]));

            // (22200 - 22150) x 10 + (22200 - 21900) x -10 + (20 - 60) x -50 + (10 - 40) x -50 = 1000: take profit, every leg closed
            Quote(Fut, 22200); Quote(Call, 20); Quote(Put, 10);
            // The profit 1000 reaches the limit of 1000, so four closing orders follow.
            Assert.True(Monitored(() => Orders().Count == 8));
            // Closing orders follow the grid's leg order and reverse each side: buy back the call,
            // sell the long futures, buy the short futures, buy back the put. The terms are 500,
            // -3000, +2000 and +1500.
            Assert.Equal(new[] { "B TX122500I7 1 C", "S TMFI7 1 C", "B TMFI7 1 C", "B TX121500U7 1 C" }, Orders().Skip(4).Select(Order));
            Assert.Equal("停利", Status(code)[3]);
            // The release time is written when the strategy closes.
            Assert.NotEqual(string.Empty, Status(code)[2]);
            // The grid is emptied and the execute button enabled again once every leg is closed.
            Assert.True(f.WaitFor(() => Get<DataGridView>("coveredGridView").Rows[0].Cells["contract"].Value.ToString() == string.Empty && Get<Button>("btnCoveredExecute").Enabled, 5));
        }

        [Fact]
        public void Monitoring_WithOrdersToTheBroker_StopsLossAndClosesOnlyTheFilledLegs()
        {
            // chkExecuteTest stays unticked, so orders go over the broker link and their fills
            // show in orderReportGridView.
            Linked();
            Contracts();
            Quote(Fut, 22000); Quote(Call, 30); Quote(Put, 20);
            // Two buy levels, 22100 and 22000, with a loss limit of -1000.
            string code = Run(9000, -1000, (Call, -1, 30), (Fut, 1, 22100), (Fut, 1, 22000));

            // the lower level fills at the broker stand-in at the last price, then the call
            int Filled() => Rows("orderReportGridView").Count(r => (r["commoditycode"] == "TMFI7" || r["commoditycode"] == "TX122500I7") && r["executestatus"] == "全部成交");
            // At 22000 only the lower buy level is reached. Two deal times mean it and the call
            // have opened. Filled counts full fills of these two symbols.
            Assert.True(Monitored(() => Rows().Count(r => r["dealtime"] != string.Empty) == 2));
            Assert.True(f.WaitFor(() => Filled() == 2, 10));
            // The futures bought at 22000, the last quote.
            Assert.Contains(Rows("orderReportGridView"), r => r["commoditycode"] == "TMFI7" && r["side"] == "B" && r["dealprice"] == "22000");
            Assert.Contains(Rows("orderReportGridView"), r => r["commoditycode"] == "TX122500I7" && r["side"] == "S" && r["dealprice"] == "30");

            // (21890 - 22000) x 10 = -1100: stop loss; the unfilled 22100 leg sends nothing
            Quote(Fut, 21890);
            // (21890 - 22000) x 10 = -1100 passes the limit of -1000.
            Assert.True(Monitored(() => Status(code)[3] == "停損"));
            // Four full fills: the two opens and their two closes.
            Assert.True(f.WaitFor(() => Filled() == 4, 10));
            Assert.Contains(Rows("orderReportGridView"), r => r["commoditycode"] == "TMFI7" && r["side"] == "S" && r["dealprice"] == "21890");
            Assert.Contains(Rows("orderReportGridView"), r => r["commoditycode"] == "TX122500I7" && r["side"] == "B");
            // Two reports per symbol. The 22100 level never opened, so no order was sent for it.
            Assert.Equal(new[] { 2, 2 }, new[] { "TMFI7", "TX122500I7" }.Select(s => Rows("orderReportGridView").Count(r => r["commoditycode"] == s)));
        }

        [Fact]
        public void Monitoring_AnExpiredOptionWithLiveFuturesRecords到期AndClosesTheFutures()
        {
            Linked();
            // The options settle yesterday, while the futures settle a year ahead.
            Contracts(DateTime.Today.AddDays(-1));
            f.Ui(() => Get<CheckBox>("chkExecuteTest").Checked = true);
            Quote(Fut, 22000); Quote(Call, 30);
            // Limits of 9000 and -9000 keep these quotes from closing anything through profit or
            // loss.
            string code = Run(9000, -9000, (Call, -1, 30), (Fut, 1, 22000), (Fut, 1, 22100));
            // At 22000 the 22000 buy level opens, then the call. The 22100 level stays shut.
            Assert.True(Monitored(() => Orders().Count == 2));

            // the timer loop reads the due dates of the running legs from the contracts
            f.Ui(() => Get<CheckBox>("chkDueOut").Checked = true);
            // The due date must first be read into optDueDataTime, equal to yesterday's
            // settlement.
            Assert.True(f.WaitFor(() => f.Get<DateTime>("optDueDataTime") == DateTime.Today.AddDays(-1), 10));
            Assert.True(Monitored(() => Status(code)[3] == "到期"));
            // Only the opened futures leg gets a closing order. The expired call gets none.
            Assert.Equal(new[] { "B TMFI7 1 O", "S TX122500I7 1 O", "S TMFI7 1 C" }, Orders().Select(Order));
        }

        [Fact]
        public void Limits_SetupProLosRules_AndTheInitLabels_AreSaved()
        {
            Linked();
            Contracts();
            f.Ui(() => Get<CheckBox>("chkExecuteTest").Checked = true);
            Quote(Fut, 21900); Quote(Call, 30);
            // The futures is quoted at 21900, under the buy level 22000, so nothing opens yet and
            // the first Setup finds no opened legs.
            string code = Run(9000, -9000, (Call, -1, 30), (Fut, 1, 22000));

            // the handler empties the input box when it is done
            void Setup(int kind, string value)
            {
                // Waiting for the box to be empty means each Setup starts only after the previous
                // click has finished.
                Assert.True(f.WaitFor(() => Get<TextBox>("txSetupProLos").Text == string.Empty, 5));
                ClickLater("btnSetupProLos_Click", () => { Get<ComboBox>("cbSetupProLos").SelectedIndex = kind; Get<TextBox>("txSetupProLos").Text = value; });
            }
            Setup(0, "5000");
            // A limit is refused while no leg has opened.
            Assert.Equal("尚未有已執行之組合交易", Message());

            // filled at 22050, then 22100: P&L 500
            Quote(Fut, 22050);
            // 22050 opens the futures at 22050 and then the call, so every row with a contract
            // gets a deal time.
            Assert.True(Monitored(() => Rows().All(r => r["contract"] == string.Empty || r["dealtime"] != string.Empty)));
            Quote(Fut, 22100);
            // (22100 - 22050) x 10 = 500. The call is still at 30, so it adds 0.
            Assert.True(Monitored(() => Get<TextBox>("txProLos").Text == "500"));

            Setup(0, "500");
            // A profit limit must be above the current 500.
            Assert.Equal("停利須設定大於當前損益之數字", Message());
            Setup(1, "500");
            // A loss limit must be below the current 500.
            Assert.Equal("停損須設定小於當前損益之數字", Message());
            Setup(1, "-1600");
            // -1600 is under the floor of -1500, the same 30 x -50 that lbInitL gives below.
            Assert.Equal("停損須設定不小於 -1500 之數字", Message());
            Setup(1, "止損");
            // Text that is not a whole number is refused.
            Assert.Equal("停損停利設定須為正負值整數", Message());
            Setup(0, "3000");
            // An accepted limit is saved on every leg.
            Assert.True(f.WaitFor(() => Legs(code).All(l => l[5] == "3000"), 5));
            Setup(1, "-1000");
            Assert.True(f.WaitFor(() => Legs(code).All(l => l[6] == "-1000"), 5));
            // The accepted limits also show in the profit and loss boxes.
            Assert.Equal(new[] { "3000", "-1000" }, f.Ui(() => new[] { Get<TextBox>("txProfit").Text, Get<TextBox>("txLoss").Text }));

            // from the grid: 30 x 50 + (22500 - 22050) x 10, and 30 x -50
            Click("lbInitP_Click");
            Click("lbInitL_Click");
            // 30 x 50 = 1500 plus (22500 - 22050) x 10 = 4500 gives 6000. The loss label gives 30
            // x -50 = -1500.
            Assert.Equal(new[] { "6000", "-1500" }, f.Ui(() => new[] { Get<TextBox>("txProfit").Text, Get<TextBox>("txLoss").Text }));
            Assert.True(f.WaitFor(() => Legs(code).All(l => l[5] == "6000" && l[6] == "-1500"), 5));
        }

        [Fact]
        public void RunStop_PausesAndResumesTheMonitoring()
        {
            // With no strategy running, the pause button is refused.
            ClickLater("btnRunStop_Click");
            Assert.Equal("尚無執行中之組合交易", Message());

            Linked();
            Contracts();
            f.Ui(() => Get<CheckBox>("chkExecuteTest").Checked = true);
            Quote(Fut, 21900); Quote(Call, 30);
            Run(9000, -9000, (Call, -1, 30), (Fut, 1, 22000));
            // clicked between two passes (a pass clears the flag while it runs)
            Assert.True(f.WaitFor(() => { if (!Get<bool>("is_RunPrtLos")) return false; f.Call("btnRunStop_Click", f.Form, EventArgs.Empty); return true; }, 5));
            // While paused the button offers 重啟.
            Assert.Equal("重啟", f.Ui(() => Get<Button>("btnRunStop").Text));
            // paused, the timer loop marks the legs waiting; a deal time cell never set counts as empty
            f.Ui(() =>
            {
                // Row 0's deal time is set to null and every execute cell emptied, so the 等待 marks
                // seen next can only come from the loop.
                Get<DataGridView>("coveredGridView").Rows[0].Cells["dealtime"].Value = null;
                foreach (DataGridViewRow row in Get<DataGridView>("coveredGridView").Rows) row.Cells["execute"].Value = string.Empty;
            });
            Assert.True(f.WaitFor(() => Row(Call, -1)["execute"] == "等待" && Row(Fut, 1)["execute"] == "等待", 5));
            // Row 0 gets back an empty deal time before monitoring resumes.
            f.Ui(() => Get<DataGridView>("coveredGridView").Rows[0].Cells["dealtime"].Value = string.Empty);

            Quote(Fut, 22000);
            // While paused, a quote at the buy level sends nothing within three seconds.
            Assert.False(Monitored(() => Orders().Count > 0, 3));
            Click("btnRunStop_Click");
            Assert.Equal("暫停", f.Ui(() => Get<Button>("btnRunStop").Text));
            // After resuming, the same level opens.
            Assert.True(Monitored(() => Orders().Count > 0));
        }

        [Fact]
        public void Release_IsConfirmedRecorded解除_ClosesTheFilledLegsAndUnlocks()
        {
            Linked();
            Contracts();
            f.Ui(() => Get<CheckBox>("chkExecuteTest").Checked = true);
            Quote(Fut, 22000); Quote(Call, 30);
            string code = Run(9000, -9000, (Call, -1, 30), (Fut, 1, 22000), (Fut, 1, 22100));
            Assert.True(Monitored(() => Orders().Count == 2));

            // btnRelease is enabled only by ticking chkRelease.
            Assert.False(f.Ui(() => Get<Button>("btnRelease").Enabled));
            f.Ui(() => Get<CheckBox>("chkRelease").Checked = true);
            Assert.True(f.Ui(() => Get<Button>("btnRelease").Enabled));
            ClickLater("btnRelease_Click");
            // Cancel in the confirmation leaves the strategy unreleased, and its memo stays empty.
            Assert.Equal("解除策略會將已執行之商品平倉", Message(DialogResult.Cancel));
            Assert.Equal(string.Empty, Status(code)[3]);

            // a contract cell never set is passed over
            f.Ui(() => Get<DataGridView>("coveredGridView").Rows.Cast<DataGridViewRow>().Last().Cells["contract"].Value = null);
            ClickLater("btnRelease_Click");
            Message();
            // Four orders: the two opens and the two closes from the release.
            Assert.True(f.WaitFor(() => Orders().Count == 4 && Get<Button>("btnCoveredExecute").Enabled, 10));
            // Only the opened legs close: the call is bought back and the 22000 futures sold. The
            // 22100 leg never opened.
            Assert.Equal(new[] { "B TX122500I7 1 C", "S TMFI7 1 C" }, Orders().Skip(2).Select(Order));
            Assert.Equal("解除", Status(code)[3]);
            Assert.NotEqual(string.Empty, Status(code)[2]);
            // The release empties the strategy list, unticks chkRelease and unlocks the setup
            // controls.
            Assert.Empty(f.Get<List<CoveredStrategy>>("coveredStrategyList"));
            Assert.False(f.Ui(() => Get<CheckBox>("chkRelease").Checked));
            Assert.All(new[] { "numMinCharge", "numOptionGap", "numFuturesGap", "cbCoveredType", "numTouchPrice", "numExecutePlus" },
                c => Assert.True(f.Ui(() => Get<Control>(c).Enabled), c));
        }

        [Fact]
        public void Restart_RestoresTheTypeAtStart_TheRowsOnceLinked_AndMonitoringGoesOn()
        {
            // an unreleased ZS strategy left by the last run
            string code = Guid.NewGuid().ToString("N");
            codes.Add(code);
            // Every leg is on the sell side, with a profit limit of 4000 and a loss limit of
            // -2500.
            var legs = new[] { (Call, -1, 30.0), (Fut, -1, 21900.0), (Fut, -1, 22000.0), (Put, -1, 20.0) }
                .Select(l => new CoveredStrategy { CoveredCode = code, ContractCode = l.Item1, Side = l.Item2, EntrustDeal = l.Item3, Guid = Guid.NewGuid().ToString("N"), DealTime = string.Empty, SetupProfit = 4000, SetupLoss = -2500 }).ToList();
            // Saved straight into the database as unreleased, before the form is started again.
            DataCollation.ReviseCoveredStrategy(true, new ExecuteStatus { nDate = DateTime.Now.ToString("yyyyMMdd"), nTime = "090000", nCoveredCode = code, nReleaseTime = string.Empty, nMemo = string.Empty }, legs, new List<string>());

            // Unlinked first, so the load starts from no link.
            Dislinked();
            // Auto execute is written to the ini so the load resumes. The type is set to 0 so that
            // a restored 2 can be seen.
            f.Ui(() => { Get<CheckBox>("chkAutoExecute").Checked = true; Get<ComboBox>("cbCoveredType").SelectedIndex = 0; f.Call("iniFiles_Write"); });

            // the start
            f.Ui(() => f.Call("CoveredTrader_Load", f.Form, EventArgs.Empty));
            Assert.True(f.WaitFor(() => Lines().Any(p => p.Contains("Start CoveredTrader")), 10));
            // The type and zone are restored from the saved strategy, over the 0 written to the
            // ini.
            Assert.Equal(new[] { 2, 1 }, f.Ui(() => new[] { Get<ComboBox>("cbCoveredType").SelectedIndex, Get<ComboBox>("cbZoneLS").SelectedIndex }));
            Assert.True(f.Get<bool>("is_RunPrtLos"));
            Assert.Equal("暫停", f.Ui(() => Get<Button>("btnRunStop").Text));
            // The rows stay empty until a link is up.
            Assert.Equal(string.Empty, Rows()[0]["contract"]);

            // linked: call, futures from the highest, put
            Linked();
            // The rows fill once linked, with the put in row 3.
            Assert.True(f.WaitFor(() => Get<DataGridView>("coveredGridView").Rows[3].Cells["contract"].Value.ToString() == Put, 10));
            // Futures rows also compare their price, highest first: 22000 then 21900. Option rows
            // compare only contract and side.
            Assert.Equal(new[] { $"{Call} -1", $"{Fut} -1 22000", $"{Fut} -1 21900", $"{Put} -1" },
                Rows().Take(4).Select(r => r["contract"].EndsWith("2709") ? $"{r["contract"]} {r["side"]} {r["entrustdeal"]}" : $"{r["contract"]} {r["side"]}"));
            Assert.Equal(new[] { "4000", "-2500" }, f.Ui(() => new[] { Get<TextBox>("txProfit").Text, Get<TextBox>("txLoss").Text }));
            // a quantity change does not bring the proposal back over the restored legs
            f.Ui(() => Get<NumericUpDown>("numExecutePlus").Value = Get<NumericUpDown>("numExecutePlus").Value == 2 ? 1 : 2);
            // is_ViewExecute must stay false after the change.
            Assert.False(f.Get<bool>("is_ViewExecute"));

            Contracts();
            f.Ui(() => Get<CheckBox>("chkExecuteTest").Checked = true);
            Quote(Fut, 22000); Quote(Call, 30); Quote(Put, 20);
            // At 22000 the sell level 22000 is reached, at or below it, and opens.
            Assert.True(Monitored(() => Orders().Any(o => Order(o) == "S TMFI7 1 O")));
            // Auto execute is cleared in the ini so later starts do not resume a strategy.
            f.Ui(() => { Get<CheckBox>("chkAutoExecute").Checked = false; f.Call("iniFiles_Write"); });
        }

        [Fact]
        public void History_StatusSearchByDates_RecordSearchByCode_ClearAndRowClick()
        {
            // three strategies of 2001/01/02, 01/03 and 01/05
            var days = new[] { "20010102", "20010103", "20010105" };
            // Each strategy is saved and released at once, so none stays running.
            foreach (string day in days)
            {
                string code = Guid.NewGuid().ToString("N");
                codes.Add(code);
                DataCollation.ReviseCoveredStrategy(true, new ExecuteStatus { nDate = day, nTime = "090000", nCoveredCode = code, nReleaseTime = string.Empty, nMemo = string.Empty },
                    new List<CoveredStrategy> { new CoveredStrategy { CoveredCode = code, ContractCode = Call, Side = -1, EntrustDeal = 30, Guid = Guid.NewGuid().ToString("N"), DealTime = string.Empty, SetupProfit = 1, SetupLoss = -1 },
                                                new CoveredStrategy { CoveredCode = code, ContractCode = Fut, Side = 1, EntrustDeal = 22000, Guid = Guid.NewGuid().ToString("N"), DealTime = string.Empty, SetupProfit = 1, SetupLoss = -1 } },
                    new List<string>());
                DataCollation.ReviseCoveredStrategy(false, null, null, new List<string> { code });
            }

            // The end at 23:00 on 01/03 takes in that day. 01/05 lies outside the range.
            f.Ui(() => { Get<DateTimePicker>("dtStatusBegin").Value = new DateTime(2001, 1, 2); Get<DateTimePicker>("dtStatusFinal").Value = new DateTime(2001, 1, 3, 23, 0, 0); });
            Click("btnStatusSerch_Click");
            Assert.True(f.WaitFor(() => Get<ComboBox>("cbCoveredCode").Items.Count == 3, 10));
            // Status rows come in date order: the first two codes.
            Assert.Equal(codes.Take(2), Rows("statusGridView").Select(r => r["coveredcode"]));
            // The combo lists 全部 and then the codes found, with 全部 selected.
            Assert.Equal(new[] { "全部", codes[0], codes[1] }, f.Ui(() => Get<ComboBox>("cbCoveredCode").Items.Cast<string>().ToArray()));
            Assert.Equal(0, f.Ui(() => Get<ComboBox>("cbCoveredCode").SelectedIndex));

            Click("btnCoveredSerch_Click");
            // With 全部 selected, the record search returns both legs of both strategies found: four
            // rows.
            Assert.True(f.WaitFor(() => Get<DataGridView>("recordGridView").Rows.Count == 4, 10));
            Assert.Equal(new[] { codes[0], codes[0], codes[1], codes[1] }, Rows("recordGridView").Select(r => r["coveredcode"]));

            // a status row picks its code for the record search
            f.Ui(() => f.Call("statusGridView_CellClick", f.Form, new DataGridViewCellEventArgs(0, 1)));
            Assert.Equal(codes[1], f.Ui(() => Get<ComboBox>("cbCoveredCode").Text));
            Click("btnCoveredSerch_Click");
            Assert.True(f.WaitFor(() => Get<DataGridView>("recordGridView").Rows.Count == 2, 10));
            // Its two legs as saved: the call sold at 30 and the futures bought at 22000.
            Assert.Equal(new[] { $"{codes[1]} {Call} -1 30", $"{codes[1]} {Fut} 1 22000" }, Rows("recordGridView").Select(r => $"{r["coveredcode"]} {r["contractcode"]} {r["side"]} {r["entrustdeal"]}"));

            Click("btnClearStatus_Click");
            Click("btnClearCovered_Click");
            // Each clear button empties its grid.
            Assert.Equal(new[] { 0, 0 }, f.Ui(() => new[] { Get<DataGridView>("statusGridView").Rows.Count, Get<DataGridView>("recordGridView").Rows.Count }));
        }

        [Fact]
        public void SQLite_OnlyASingleUnreleasedStrategyIsRestored()
        {
            // Saves a one-leg strategy under a new code and releases it when release is not null.
            string Add(string release)
            {
                string code = Guid.NewGuid().ToString("N");
                codes.Add(code);
                DataCollation.ReviseCoveredStrategy(true, new ExecuteStatus { nDate = "20010102", nTime = "090000", nCoveredCode = code, nReleaseTime = string.Empty, nMemo = string.Empty },
                    new List<CoveredStrategy> { new CoveredStrategy { CoveredCode = code, ContractCode = Fut, Side = 1, EntrustDeal = 22000, Guid = Guid.NewGuid().ToString("N"), DealTime = string.Empty, SetupProfit = 1, SetupLoss = -1 } },
                    new List<string>());
                if (release != null) DataCollation.ReviseCoveredStrategy(false, null, null, new List<string> { code });
                return code;
            }
            Add("released");
            string active = Add(null);
            // With one released and one unreleased strategy, only the unreleased one is returned.
            Assert.Equal(new[] { active }, DataCollation.InitalSQLite().Select(p => p.CoveredCode));

            Add(null);
            // A second unreleased strategy makes the restore return nothing and log the count 2.
            Assert.Empty(DataCollation.InitalSQLite());
            Assert.True(Logged("現存組合策略共 2組，無法執行"));
        }

        [Fact]
        public void ExitTime_PickedTimeRollsOverToTheNextMorning_AndPassingItDisconnects()
        {
            // The picked value, restored in the finally block.
            var picked = f.Ui(() => Get<DateTimePicker>("dtExitTime").Value);
            try
            {
                // the picker keeps whatever date it was given: only the clock time counts
                f.Ui(() => Get<DateTimePicker>("dtExitTime").Value = DateTime.Today.AddDays(1).AddHours(13.75));
                // A 13:45 pick dated tomorrow counts on today's date.
                Assert.Equal(DateTime.Today.AddHours(13.75), f.Get<DateTime>("initalExitTime"));
                f.Ui(() => Get<DateTimePicker>("dtExitTime").Value = DateTime.Today.AddHours(5));
                // A 05:00 pick is expected on the next day.
                Assert.Equal(DateTime.Today.AddDays(1).AddHours(5), f.Get<DateTime>("initalExitTime"));

                // the broker client is dropped first (as the daily exit does): with it the
                // disconnect would end the process (終止週週選), here the test host
                Linked();
                // The broker client is dropped before the exit is set off.
                LANMEVIKProcess.exitFutures();
                Assert.True(Logged("Disconnect()"));
                int logged = f.Logs().Length;
                // The exit time one second ahead, which sets off the daily exit.
                f.Set("initalExitTime", DateTime.Now.AddSeconds(1));
                // until the disconnect that the exit starts has finished (the quote session closed)
                Assert.True(f.WaitFor(() => f.Get<bool>("is_Exit") && !Get<Button>("btnDislink").Enabled && f.Disconnected(logged) && !MdcDetail.MdcSessLink(), 10));
                // The link flag is cleared by the exit.
                Assert.False(f.Get<bool>("is_Link"));
                Assert.False(MdcDetail.MdcSessLink());
            }
            finally
            {
                // cleared between two passes of the timer loop (UI thread): it starts no more
                // disconnects, and the one it started last has two passes to end
                f.Ui(() => f.Set("is_Exit", false));
                // timecount counts the loop's passes. Two more passes must follow after the flag
                // is cleared.
                int pass = f.Get<int>("timecount");
                Assert.True(f.WaitFor(() => f.Get<int>("timecount") >= pass + 2, 10));
                LANMEVIKProcess.setExit(false);
                // the exit stopped the file log: the shared form gets a new writer
                var writer = new Foundation.Log.LogWritter("_coveredLog.txt");
                writer.Start(DateTime.Today.ToString("yyyyMMdd"), $"{f.Get<string>("FileDir")}\\CoveredLogFile");
                f.Set("_logWritter", writer);
                // catchStrategyDate runs after the picker gets its value back.
                f.Ui(() => { Get<DateTimePicker>("dtExitTime").Value = picked; f.Call("catchStrategyDate"); });
            }
        }

        [Fact]
        public void DailyExitClock_ExitsTheFuturesClient_Disconnects_AndWithAutoProcessLinksAgain()
        {
            Linked();
            // the exit calls catchStrategyDate while the clock runs: it starts no second clock
            var clockThread = f.Get<Thread>("runCurrentTime");
            f.Ui(() => f.Call("catchStrategyDate"));
            Assert.Same(clockThread, f.Get<Thread>("runCurrentTime"));

            // autoProcess is saved for the finally block.
            var auto = f.Get<bool>("autoProcess");
            var outDate = f.Get<DateTime>("outDateTime");
            try
            {
                f.Set("autoProcess", true);
                f.Ui(() => Get<CheckBox>("chkAutoProcess").Checked = true);

                // the clock thread compares whole seconds, the timer loop the full time: the exit
                // clock is put at the end of a second so that the clock thread, which is due in it,
                // meets it first
                DateTime polled;
                do
                {
                    // Waits for the clock label to change, which marks a tick of the clock thread.
                    string clock = f.Ui(() => Get<Label>("lbCurrentTime").Text);
                    while (f.Ui(() => Get<Label>("lbCurrentTime").Text) == clock) Thread.Sleep(5);
                    polled = DateTime.Now;
                }
                while (polled.AddMilliseconds(980).Second != polled.AddMilliseconds(1030).Second);
                var next = polled.AddSeconds(1);
                int logged = f.Logs().Length;
                // The exit clock is put at .999 of the next second.
                f.Set("outDateTime", new DateTime(next.Year, next.Month, next.Day, next.Hour, next.Minute, next.Second, 999));

                Assert.True(Logged("Disconnect()"));
                // after the disconnect the clock thread rolls the exit clock over to the next day,
                // then starts again (啟動週週選) or tells that the order system is not up yet
                string started = null;
                // outDateTime more than an hour ahead shows the roll-over. started keeps the first
                // start line or not-yet-up line.
                Assert.True(f.WaitFor(() => Get<Button>("btnLink").Enabled && f.Get<DateTime>("outDateTime") > DateTime.Now.AddHours(1)
                    && (started = f.Logs().Skip(logged).FirstOrDefault(p => p.Contains("啟動週週選") || p.Contains("下單系統尚未啟動"))) != null, 10));
                // is_Exit must be cleared. After that, a not-yet-up line must carry its time as
                // the fourth space-separated token, later than now. Otherwise the link must come
                // back within 150 seconds.
                Assert.False(f.Get<bool>("is_Exit"));

                // linked again once the wait is over, unless the order system is not up yet (a
                // clock between the exit clock and the given time)
                if (started.Contains("下單系統尚未啟動"))
                    Assert.True(DateTime.Now.TimeOfDay < TimeSpan.Parse(started.Split(' ')[3]));
                else
                    Assert.True(f.WaitFor(() => Get<Button>("btnDislink").Enabled && Get<ComboBox>("cbFuturesAccount").Enabled, 150), "未重新連線");
            }
            finally
            {
                // autoProcess and the checkbox go back to their state from before the test.
                f.Set("autoProcess", auto);
                f.Ui(() => Get<CheckBox>("chkAutoProcess").Checked = false);
            }
        }
    }
}
