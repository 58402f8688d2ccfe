/*
 * xUnit tests that drive the shared form from FormFixture: they set its controls, call its private
 * handlers by reflection, and then poll the grids and the log until the expected rows or lines
 * appear. Linked brings the form to one linked state that most tests reuse. Order, Report and
 * Process feed orders, raw report lines and query answers straight to LANMEVIKProcess. Rows are
 * read as maps from column name to cell text, so an empty cell compares as an empty string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MdcCSApi;
using Xunit;

namespace CoveredTrader.Tests
{
    // Link, accounts, orders, reports, cancels and holdings through LANMEVIKProcess and the form,
    // against the broker stand-in and its SorAccounts.txt.
    [Collection("Form")]
    public class BrokerTests
    {
        readonly FormFixture f;

        public BrokerTests(FormFixture fixture) { f = fixture; }

        /// <summary>
        /// Reads a form field by name through the fixture's reflection, whatever its visibility; it
        /// does not switch threads, so control reads go inside f.Ui or WaitFor.
        /// </summary>
        T Get<T>(string name) => f.Get<T>(name);

        /// <summary>
        /// Calls the named private handler on the UI thread with the form as sender and empty event
        /// args, as a click on the button would.
        /// </summary>
        void Click(string handler) => f.Ui(() => f.Call(handler, f.Form, EventArgs.Empty));

        bool WaitFor(Func<bool> done) => f.WaitFor(done, 10);

        /// <summary>
        /// Tests clear the log before a check because Logged also matches lines left by earlier
        /// steps or tests.
        /// </summary>
        void ClearLog() => f.Ui(() => Get<ListBox>("logBox").Items.Clear());

        bool Logged(string text) => f.WaitLog(text, 10);

        /// <summary>
        /// Returns the first matching row as a map from column name to cell text, waiting up to 10
        /// seconds; it gives null when none appears in time, so a chained indexer then throws
        /// instead of failing an assertion.
        /// </summary>
        Dictionary<string, string> Row(string grid, string column, string value, Func<Dictionary<string, string>, bool> when = null)
        {
            Dictionary<string, string> found = null;
            WaitFor(() =>
            {
                // the program also clears the grids from its own threads: then look again
                try
                {
                    found = Get<DataGridView>(grid).Rows.Cast<DataGridViewRow>()
                        .Select(r => r.Cells.Cast<DataGridViewCell>().ToDictionary(c => c.OwningColumn.Name, c => c.Value?.ToString() ?? string.Empty))
                        .FirstOrDefault(r => r[column] == value && (when == null || when(r)));
                }
                catch (InvalidOperationException) { }
                return found != null;
            });
            return found;
        }

        /// <summary>
        /// Unlike Row it neither waits nor returns null: First throws when no row matches, and it
        /// reads the grid directly, so it is only called inside f.Ui.
        /// </summary>
        DataGridViewRow GridRow(string grid, string column, string value) =>
            Get<DataGridView>(grid).Rows.Cast<DataGridViewRow>().First(r => r.Cells[column].Value?.ToString() == value);

        // Linked as B123456789 on its first futures account, with the contracts the reports and
        // holdings are checked against.
        void Linked()
        {
            // All tests share one form, so a form still on the first account from an earlier test
            // is reused as it is; the contract list is loaded only on the call that actually
            // links.
            if (f.Ui(() => Get<ComboBox>("cbFuturesAccount").Enabled && Get<ComboBox>("cbFuturesAccount").Text == "期貨-F002000-2345678")) return;
            ClearLog();
            f.Ui(() => { Get<TextBox>("txId").Text = "B123456789"; Get<TextBox>("txPw").Text = "5678"; });
            Click("btnLink_Click");
            Assert.True(Logged("取得帳號成功"));
            // Index 0 is the first account, the one the early return above checks for.
            f.Ui(() => Get<ComboBox>("cbFuturesAccount").SelectedIndex = 0);
            // Gives the market data a futures contract and a put option, both settling a year from
            // today.
            f.Ui(() => MdcDetail.MdcCommodity(new List<Contract>
            {
                new Contract { CommodityCode = "TMF", CommodityName = "微型臺指", YearMonth = "2612", ContractCode = "TMF.2612", SettlementDate = DateTime.Today.AddYears(1) },
                new Contract { CommodityCode = "TX1", CommodityName = "臺指選擇權", YearMonth = string.Empty, ContractCode = "TX1.22000.2703.P", SettlementDate = DateTime.Today.AddYears(1) },
            }));
        }

        /// <summary>
        /// Sends one opening order with fixed TIF I, PriType M and Price 0 and blocks until the
        /// send task ends; the returned ClOrdID is what the guid column of the report grid holds.
        /// </summary>
        static string Order(string side, string symbol, string qty)
        {
            string guid = Guid.NewGuid().ToString("N");
            LANMEVIKProcess.ExecuteTwfOrder(new TwfNew { ClOrdID = guid, Side = side, Symbol = symbol, TIF = "I", PriType = "M", Price = "0", Qty = qty, PosEff = "O" }).Wait();
            return guid;
        }

        [Fact]
        public void LinkRefusesBlankOrWrongPasswordAndListsTheUsersFuturesAccounts()
        {
            ClearLog();
            f.Ui(() => { Get<TextBox>("txId").Text = string.Empty; Get<TextBox>("txPw").Text = "5678"; });
            Click("btnLink_Click");
            Assert.True(Logged("請確認連線之身分密碼"));

            f.Ui(() => { Get<TextBox>("txId").Text = "B123456789"; Get<TextBox>("txPw").Text = "0000"; });
            Click("btnLink_Click");
            Assert.True(Logged("密碼錯誤"));
            // A refused link gives the link button back for another try.
            Assert.True(WaitFor(() => Get<Button>("btnLink").Enabled));

            ClearLog();
            f.Ui(() => Get<TextBox>("txPw").Text = "5678");
            Click("btnLink_Click");
            Assert.True(Logged("連線成功"));
            Assert.True(Logged("取得帳號成功"));
            Assert.Equal(new[] { "期貨-F002000-2345678", "期貨-F002000-2345679" }, f.Ui(() => Get<ComboBox>("cbFuturesAccount").Items.Cast<string>().ToArray()));
            Assert.True(f.Ui(() => Get<Button>("btnLogin").Enabled));
            // While linked, neither server address can be chosen.
            Assert.False(f.Ui(() => Get<RadioButton>("rbMainIp").Enabled || Get<RadioButton>("rbBackupIp").Enabled));
        }

        [Fact]
        public void ChosenFuturesAccountPlacesTheOrdersAndAMalformedOneIsRefused()
        {
            Linked();
            f.Ui(() => Get<ComboBox>("cbFuturesAccount").SelectedIndex = 1);
            string guid = Order("B", "TMFA9", "1");
            // The report grid shows the account without the 期貨- prefix.
            Assert.Equal("F002000-2345679", Row("orderReportGridView", "guid", guid)?["orderaccount"]);

            ClearLog();
            // an emptied choice (the list is refilled on a relink) is no account
            f.Ui(() => Get<ComboBox>("cbFuturesAccount").SelectedIndex = -1);
            // The empty choice is refused in the log, and the next order still goes out on the
            // account chosen before.
            Assert.True(Logged("請確認選擇之期貨下單帳號"));
            Assert.Equal("F002000-2345679", Row("orderReportGridView", "guid", Order("B", "TMFA9", "1"))?["orderaccount"]);
            // Restores the first account so the early return in Linked matches for the tests that
            // follow.
            f.Ui(() => Get<ComboBox>("cbFuturesAccount").SelectedIndex = 0);
        }

        [Fact]
        public void MarketOrderFillsAtTheLastPriceAndShowsInHoldings()
        {
            Linked();
            // The fill price comes from this last price, so it is set before ordering.
            MdcSession.LastPrices["TMF.2612"] = 23000;
            string guid = Order("B", "TMFL6", "2");

            // Waits for dealqty 2 so that a row shown before the fill is reported does not end the
            // wait.
            var report = Row("orderReportGridView", "guid", guid, r => r["dealqty"] == "2");
            Assert.Equal(new[] { "F002000-2345678", "TMFL6", "B", "2", "23000", "全部成交" },
                new[] { report["orderaccount"], report["commoditycode"], report["side"], report["entrustqty"], report["dealprice"], report["executestatus"] });

            var hold = Row("holdStatusGridView", "commoditycode", "TMFL6");
            Assert.Equal(new[] { "B", "2", "23000", "0" }, new[] { hold["side"], hold["qty"], hold["dealprice"], hold["profit"] });
        }

        [Fact]
        public void OrderWithoutAPriceStaysWorkingAndTheDeleteButtonCancelsIt()
        {
            Linked();
            // No last price is set for this order, and it is expected to stay working at 新單 OK.
            string guid = Order("S", "TMFA7", "1");

            var working = Row("orderReportGridView", "guid", guid, r => r["executestatus"] == "新單 OK");
            // The cancel code starts with F002000 and the order number, as in F002000-T0001-7 in
            // the report test below.
            Assert.StartsWith($"F002000-{working["ordno"]}-", working["cancelcode"]);

            // A click on column 0 of the order's row asks for the cancel; its entrusted quantity
            // then reads 0.
            f.Ui(() => f.Call("orderReportGridView_CellClick", f.Form, new DataGridViewCellEventArgs(0, GridRow("orderReportGridView", "guid", guid).Index)));
            var cancelled = Row("orderReportGridView", "guid", guid, r => r["executestatus"] == "刪單 OK");
            Assert.Equal("0", cancelled["entrustqty"]);
        }

        [Fact]
        public void ReportRecoveryRebuildsTheDaysOrdersFromFullRows()
        {
            Linked();
            // Gives the sell a fractional fill price, which the recovered row must carry as
            // 22000.5.
            MdcSession.LastPrices["TMF.2702"] = 22000.5;
            string filled = Order("S", "TMFB7", "3");
            string working = Order("B", "TMFD8", "1");
            Assert.NotNull(Row("orderReportGridView", "guid", working));
            Assert.NotNull(Row("orderReportGridView", "guid", filled, r => r["dealqty"] == "3"));

            // Empties both the grid and dicOrderReport, so every row checked next can only come
            // from the report request.
            f.Ui(() => { Get<DataGridView>("orderReportGridView").Rows.Clear(); Get<Dictionary<string, OrderReport>>("dicOrderReport").Clear(); });
            Click("btnReport_Click");

            var d = Row("orderReportGridView", "guid", filled);
            // A fully filled order keeps its deal cells but offers no cancel code.
            Assert.Equal(new[] { "TMFB7", "S", "3", "22000.5", "3", "全部成交", "" },
                new[] { d["commoditycode"], d["side"], d["entrustqty"], d["dealprice"], d["dealqty"], d["executestatus"], d["cancelcode"] });
            var w = Row("orderReportGridView", "guid", working);
            // The working order has no deal cells yet but still has a cancel code.
            Assert.Equal(new[] { "", "", "新單 OK" }, new[] { w["dealprice"], w["dealqty"], w["executestatus"] });
            Assert.NotEqual(string.Empty, w["cancelcode"]);
        }

        /// <summary>
        /// Invokes a private static handler of LANMEVIKProcess by name, with null as its first
        /// argument ahead of the given ones.
        /// </summary>
        static void Process(string handler, params object[] args) =>
            typeof(LANMEVIKProcess).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null }.Concat(args).ToArray());

        // Report lines as the broker sends them: a head line, then its record line.
        void Report(string head, int count, params (int i, string v)[] cells)
        {
            // Unset fields stay null and are joined as empty: count 4 with (1, "x") gives
            // "\x01x\x01\x01", which goes after the head line and a newline.
            var fields = new string[count];
            foreach (var c in cells) fields[c.i] = c.v;
            Process("OnSorReportEvent", $"{head}\n{string.Join("\x01", fields)}");
        }

        /// <summary>
        /// Fore colour of the cancel cell on the row with that order number: green while a cancel
        /// is offered, gray once it is not.
        /// </summary>
        Color CancelColour(string ordNo) => f.Ui(() => GridRow("orderReportGridView", "ordno", ordNo).Cells["cancel"].Style.ForeColor);

        [Fact]
        public void ReportsAreSkippedParsedAndMergedByOrderNumber()
        {
            Linked();
            // blank order number and a status other than 99: skipped
            Report("TwfOrd\x01TwfNew", 32, (0, "7"), (1, "skip"), (8, "F002000"), (9, "2345678"), (11, "B"), (12, "TMFE7"), (15, "0"), (16, "3"), (18, " "), (30, "0"), (31, "新單 OK"));
            Report("TwfOrd\x01TwfNew", 32, (0, "7"), (1, "merge"), (8, "F002000"), (9, "2345678"), (11, "B"), (12, "TMFE7"), (15, "0"), (16, "3"), (18, "T0001"), (30, "0"), (31, "新單 OK"));
            // The cancel code joins field 8, the order number in field 18 and field 0:
            // F002000-T0001-7.
            Assert.Equal("F002000-T0001-7", Row("orderReportGridView", "ordno", "T0001")["cancelcode"]);
            Assert.Null(f.Ui(() => Get<DataGridView>("orderReportGridView").Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Cells["guid"].Value?.ToString() == "skip")));
            Assert.Equal(Color.Green, CancelColour("T0001"));

            // amount / quantity is the deal price; a status that is no longer 新單 OK ends the cancel offer
            Report("TwfOrd\x01TwfDeal", 22, (12, "T0001"), (14, "2"), (15, "46001"), (21, "部分成交"));
            // 46001 / 2 = 23000.5 gives the deal price, while the entrusted quantity stays 3.
            Assert.NotNull(Row("orderReportGridView", "ordno", "T0001", r => r["dealprice"] == "23000.5" && r["dealqty"] == "2" && r["entrustqty"] == "3"));
            Assert.Equal(Color.Gray, CancelColour("T0001"));

            // only a change marked 90 counts
            Report("TwfOrd\x01TwfChg", 22, (13, "T0001"), (17, "1"), (20, "改量 失敗"), (21, "99"));
            // The change marked 90 sets the entrusted quantity to its field 17, 2, and the 99
            // change before it leaves no trace.
            Report("TwfOrd\x01TwfChg", 22, (13, "T0001"), (17, "2"), (20, "刪單 OK"), (21, "90"));
            var merged = Row("orderReportGridView", "ordno", "T0001", r => r["executestatus"] == "刪單 OK");
            // Commodity, side and deal values from the earlier reports for T0001 survive the
            // merge.
            Assert.Equal(new[] { "TMFE7", "B", "2", "23000.5", "2" }, new[] { merged["commoditycode"], merged["side"], merged["entrustqty"], merged["dealprice"], merged["dealqty"] });

            // a full row without deals leaves the deal cells empty
            Report("TwfOrd", 32, (0, "8"), (1, "full"), (8, "F002000"), (9, "2345678"), (11, "S"), (12, "TMFE7"), (15, "0"), (16, "1"), (18, "T0002"), (24, "0"), (25, "0"), (30, "0"), (31, "新單 OK"));
            var full = Row("orderReportGridView", "ordno", "T0002");
            Assert.Equal(new[] { "", "", "F002000-T0002-8" }, new[] { full["dealprice"], full["dealqty"], full["cancelcode"] });

            // a code too short to name a commodity is logged, and the reports after it are still shown
            Report("TwfOrd\x01TwfNew", 32, (0, "9"), (1, "short"), (8, "F002000"), (9, "2345678"), (11, "B"), (12, "TM"), (15, "0"), (16, "1"), (18, "T0003"), (30, "0"), (31, "新單 OK"));
            Report("TwfOrd\x01TwfNew", 32, (0, "9"), (1, "after"), (8, "F002000"), (9, "2345678"), (11, "B"), (12, "TMFE7"), (15, "0"), (16, "1"), (18, "T0004"), (30, "0"), (31, "新單 OK"));
            Assert.NotNull(Row("orderReportGridView", "ordno", "T0004"));
        }

        [Fact]
        public void HoldingsAreGroupedByTheirQinvMarkerAndBlankDealNumbersSkipped()
        {
            Linked();
            // one record holding two groups and a tail that no marker closes
            string[] a = { "F002000", "20270101", "", "00001", "2345678", "TMFF7", "S", "2", "2", "21000", "", "-300", "", "", "", "qid9", "QINV" };
            string[] b = { "F002000", "20270101", "", "", "2345678", "TMFG7", "B", "1", "1", "21000", "", "0", "", "", "", "qid9", "QINV" };
            string[] rec = a.Concat(b).Concat(new[] { "F002000", "TMFH7" }).ToArray();
            // The column names are only f0, f1 and so on; only the positions and the markers
            // matter to this test.
            var table = new SorApi.SorTable("QINV", rec.Select((v, i) => $"f{i}").ToArray(), rec);
            Process("OnSorTaskResultEvent", new SorApi.SorTaskResult(new List<SorApi.SorTable> { table }));

            var hold = Row("holdStatusGridView", "commoditycode", "TMFF7");
            Assert.Equal(new[] { "F002000-2345678", "S", "2", "21000", "-300" }, new[] { hold["orderaccount"], hold["side"], hold["qty"], hold["dealprice"], hold["profit"] });
            Assert.False(f.Ui(() => Get<DataGridView>("holdStatusGridView").Rows.Cast<DataGridViewRow>().Any(r => r.Cells["commoditycode"].Value?.ToString() == "TMFG7")));
        }

        [Fact]
        public void CoverRebuildsTheOtherHoldingsWithTheirLatestValues_AndClosesASideWithASuffix()
        {
            Linked();
            // One 17-field QINV group with deal number 00001, the quantity twice and the profit in
            // field 11.
            string[] Hold(string symbol, string side, string qty, string profit) =>
                new[] { "F002000", "20270101", "", "00001", "2345678", symbol, side, qty, qty, "21000", "", profit, "", "", "", "qid9", "QINV" };
            void Answer(params string[][] holds)
            {
                string[] rec = holds.SelectMany(h => h).ToArray();
                Process("OnSorTaskResultEvent", new SorApi.SorTaskResult(new List<SorApi.SorTable> { new SorApi.SorTable("QINV", rec.Select((v, i) => $"f{i}").ToArray(), rec) }));
            }

            // a side shown with a suffix, and a position that a later answer updates
            Answer(Hold("TMFJ7", "S(當沖)", "1", "-100"), Hold("TMFK7", "B", "1", "0"));
            // A second answer for TMFK7 alone changes it to 3 lots and a profit of 600.
            Answer(Hold("TMFK7", "B", "3", "600"));
            Assert.NotNull(Row("holdStatusGridView", "commoditycode", "TMFK7", r => r["qty"] == "3"));

            // Clicking column 0 of TMFJ7 covers it; the grid is rebuilt, and TMFK7 must keep the
            // values of the latest answer, not those of the first.
            f.Ui(() => f.Call("holdStatusGrid_CellClick", f.Form, new DataGridViewCellEventArgs(0, GridRow("holdStatusGridView", "commoditycode", "TMFJ7").Index)));
            var rebuilt = Row("holdStatusGridView", "commoditycode", "TMFK7");
            Assert.Equal(new[] { "3", "600" }, new[] { rebuilt["qty"], rebuilt["profit"] });
            // The cover of the S(當沖) position is a buy of 1, so the suffix is dropped when the
            // side is reversed.
            Assert.NotNull(Row("orderReportGridView", "commoditycode", "TMFJ7", r => r["side"] == "B" && r["entrustqty"] == "1"));
        }

        [Fact]
        public void StockOrderIsSignedWithTheStockAccount()
        {
            Linked();
            LANMEVIKProcess.setSecurityAccount("9A95", "0054321", "9A95-0054321");
            string guid = Guid.NewGuid().ToString("N");
            LANMEVIKProcess.ExecuteTwsOrder(new TwsNew { ClOrdID = guid, Side = "B", Symbol = "2330", PriType = "L", Price = "600", TIF = "R", Qty = "1" }).Wait();

            // the request as sent, in the day's log file: its digital sign field names the signing account
            string log = Path.Combine(Path.GetDirectoryName(typeof(CoveredTrader).Assembly.Location), "CoveredLogFile", DateTime.Today.ToString("yyyyMMdd") + "_coveredLog.txt");
            string sent = null;
            // Polls the day's log for the record line that carries this order's ClOrdID.
            Assert.True(WaitFor(() => (sent = RatesTests.ReadShared(log).Split('\n').FirstOrDefault(l => l.Contains("TwsOrder Record") && l.Contains(guid))) != null));
            // Written as two literals because "\x019A95" would read \x019A as one four-digit
            // escape.
            Assert.Contains("\x01" + "9A95-0054321", sent);
        }

        [Fact]
        public void CoverButtonClosesThePositionAtMarket()
        {
            Linked();
            // Sells the put at 150 and covers at a last price of 120, so the cover's deal price
            // shows which price it used.
            MdcSession.LastPrices["TX1.22000.2703.P"] = 150;
            Order("S", "TX122000O7", "1");
            Assert.NotNull(Row("holdStatusGridView", "commoditycode", "TX122000O7", r => r["side"] == "S" && r["qty"] == "1"));

            MdcSession.LastPrices["TX1.22000.2703.P"] = 120;
            f.Ui(() => f.Call("holdStatusGrid_CellClick", f.Form, new DataGridViewCellEventArgs(0, GridRow("holdStatusGridView", "commoditycode", "TX122000O7").Index)));

            var cover = Row("orderReportGridView", "commoditycode", "TX122000O7", r => r["side"] == "B" && r["dealqty"] == "1");
            Assert.Equal("120", cover["dealprice"]);
            Click("btnReHold_Click");
            // A missing row gives nothing to wait for, so a fixed second lets the reloaded
            // holdings arrive first.
            Thread.Sleep(1000);
            Assert.False(f.Ui(() => Get<DataGridView>("holdStatusGridView").Rows.Cast<DataGridViewRow>().Any(r => r.Cells["commoditycode"].Value?.ToString() == "TX122000O7")));
        }

        [Fact]
        public void DisconnectResetsTheFormAndEndsTheBrokerLink()
        {
            Linked();
            ClearLog();
            Click("btnDislink_Click");
            Assert.True(Logged("Disconnect()"));
            // Disconnecting gives back the link button and the IP choice and locks the account
            // list.
            Assert.True(WaitFor(() => Get<Button>("btnLink").Enabled && !Get<ComboBox>("cbFuturesAccount").Enabled && Get<RadioButton>("rbMainIp").Enabled));
            Assert.Equal(0, f.Ui(() => Get<DataGridView>("orderReportGridView").Rows.Count));

            // the link is gone: a report request gets no answer
            LANMEVIKProcess.getReport();
            Thread.Sleep(1000);
            Assert.Equal(0, f.Ui(() => Get<DataGridView>("orderReportGridView").Rows.Count));
        }
    }
}
