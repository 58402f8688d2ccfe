/*
 * Drives the main form against a quote file of known ticks and checks what its grids, combo boxes
 * and proposal fields show. The static constructor writes the file once, and Start points
 * MDC_QUOTE_FILE at it before calling MdcDetail.MdcStart. Every test that needs quotes calls
 * Start, which first runs Dispose, so a connection left by the previous test is closed before a
 * new login. The tests then poll through f.WaitFor until a cell reaches the value the ticks lead
 * to. All control access is marshalled through f.Ui, and prompts are closed through CloseMessages.
 * CalculateVar and the quote-callback test call MdcDetail directly and need no connection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CoveredTrader.Tests
{
    /// <summary>
    /// 報價：連線後設定授權通過的旗標並呼叫 MdcDetail.MdcStart，行情替身播放本測試的報價檔：
    /// TMF.2706 由 22010 每 300 毫秒漲 10 點到 22300，再以 22300 成交 10 筆後停住，TX1.2706 履約價 19000-25000。
    /// </summary>
    [Collection("Form")]
    public class MarketDataTests : IDisposable
    {
        /// <summary>
        /// The [Collection("Form")] attribute makes xUnit run these tests one at a time with the
        /// other classes of that collection, so the form state they change through this fixture is
        /// never touched concurrently.
        /// </summary>
        readonly FormFixture f;

        public MarketDataTests(FormFixture fixture) { f = fixture; }

        /// <summary>
        /// The path is fixed under the temp folder, so each run overwrites the previous file.
        /// </summary>
        static readonly string QuoteFile = Path.Combine(Path.GetTempPath(), "MarketDataTests.csv");

        /// <summary>
        /// Keeps settlement dates relative to the run day, e.g. Day(-1) gives yesterday and Day(0)
        /// today in yyyy/MM/dd form.
        /// </summary>
        static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy/MM/dd");

        /// <summary>
        /// Runs once, before the first test of the class, so the file exists before any Start sets
        /// MDC_QUOTE_FILE.
        /// </summary>
        static MarketDataTests()
        {
            // Tick i has price 22000 + 10 × min(i, 30): i = 1 gives 22010, i = 30 reaches 22300,
            // and i = 31 to 40 repeat 22300; its volume is i % 5 + 1, so i = 5 gives 1. TMF.2601
            // settles yesterday and TMF.2602 today, which is what the contract-list test relies
            // on.
            File.WriteAllLines(QuoteFile, new[]
            {
                "interval,300",
                "future,TMF.2706,微型臺指,2027/06/16,22000",
                "future,TXF.2706,臺股期貨,2027/06/16,22000",
                "future,MXF.2706,小型臺指,2027/06/16,22000",
                "future,TMF.2706/2707,微型臺指價差,2027/06/16,30",
                $"future,TMF.2601,微型臺指,{Day(-1)},22000",
                $"future,TMF.2602,微型臺指,{Day(0)},22000",
                "option,TX1.2706,臺指選擇權W1,2027/06/02,TMF.2706,19000,25000,50,150",
                "option,TX1.2707,臺指選擇權W1,2027/07/07,TMF.2706,19000,25000,50,150",
            }.Concat(Enumerable.Range(1, 40).Select(i => $"tick,TMF.2706,{22000 + 10 * Math.Min(i, 30)},{i % 5 + 1}")));
        }

        /// <summary>
        /// 斷線 (連線中才做) 並等它做完；仍在試算的迴圈會跳出提示，如使用者一樣按掉。
        /// </summary>
        public void Dispose()
        {
            // Cleared before the early return too, so the variable never outlives a test, even one
            // that never connected.
            Environment.SetEnvironmentVariable("MDC_QUOTE_FILE", null);
            // Nothing to disconnect when the form is not linked.
            if (!f.Get<bool>("is_Link"))
                return;
            // The log count taken before disconnecting is handed to f.Disconnected, so only lines
            // written afterwards are considered.
            int logged = f.Logs().Length;
            f.Ui(() => f.Call("btnDislink_Click", null, null));
            Assert.True(f.WaitFor(() =>
            {
                // Each poll closes the topmost visible window other than the main form, as a user
                // would, so a prompt raised by a loop that is still running cannot block the
                // disconnect.
                Application.OpenForms.Cast<Form>().LastOrDefault(p => p != f.Form && p.Visible)?.Close();
                return f.Disconnected(logged);
            }, 20));
            // Prompts may still appear just after the disconnect; any that show up within 2
            // seconds are closed.
            CloseMessages(2);
        }

        /// <summary>
        /// 以已知帳號連線，設定授權通過的旗標並啟動報價；months 時再選期貨與選擇權月份。
        /// </summary>
        void Start(bool months = true)
        {
            // Closes any connection and clears the quote-file variable left by an earlier test
            // before logging in again.
            Dispose();
            f.Ui(() =>
            {
                // Emptied so that earlier lines are gone before the account message is awaited.
                f.Get<ListBox>("logBox").Items.Clear();
                f.Get<TextBox>("txId").Text = "B123456789";
                f.Get<TextBox>("txPw").Text = "5678";
                f.Call("btnLink_Click", null, null);
            });
            // Waits up to 20 seconds for the log line reporting the account.
            Assert.True(f.WaitLog("取得帳號成功", 20));
            // 授權前清空組合選擇，之後每次選擇都會觸發試算。
            f.Ui(() =>
            {
                f.Get<ComboBox>("cbCoveredType").SelectedIndex = -1;
                f.Get<ComboBox>("cbZoneLS").SelectedIndex = -1;
                f.Get<NumericUpDown>("numTouchPrice").Value = 0;
            });

            // Must be set before MdcStart so that the quotes come from this test's file; Dispose
            // clears it again.
            Environment.SetEnvironmentVariable("MDC_QUOTE_FILE", QuoteFile);
            f.Set("is_Login", true);
            MdcDetail.MdcStart("B123456789", "5678");
            // Once this log line appears, the contract combo boxes are filled and can be selected.
            Assert.True(f.WaitLog("交易商品下載完成", 20));
            // The contract-list test stops here, so it sees the combo boxes before any month is
            // chosen.
            if (!months)
                return;

            // Selecting the futures month starts its quotes; the option combo box is only used
            // once a price is shown.
            f.Ui(() => f.Get<ComboBox>("cbFutYM").SelectedItem = "2706");
            // 如使用者，看到期貨報價後再選選擇權月份。
            Assert.True(f.WaitFor(() => f.Get<ComboBox>("cbOption").Enabled && Cell("pricedivGridView", 0, "price") != string.Empty, 20));
            f.Ui(() =>
            {
                f.Get<ComboBox>("cbOption").SelectedItem = "TX1 臺指選擇權W1";
                f.Get<ComboBox>("cbOptYM").SelectedItem = "2706";
            });
        }

        /// <summary>
        /// Returns the combo box items as strings, in display order.
        /// </summary>
        string[] Items(string comboBox) => f.Ui(() => f.Get<ComboBox>(comboBox).Items.Cast<string>().ToArray());

        /// <summary>
        /// Returns null when the cell has no value.
        /// </summary>
        string Cell(string grid, int row, string column) => f.Ui(() => f.Get<DataGridView>(grid).Rows[row].Cells[column].Value?.ToString());

        /// <summary>
        /// Returns null when the strike is not in the current ladder; callers use ?. where that can
        /// happen.
        /// </summary>
        DataGridViewRow Strike(int strike) => f.Ui(() => f.Get<DataGridView>("optionGridView").Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Cells["strikeprice"].Value?.ToString() == strike.ToString()));

        /// <summary>
        /// The row whose strike cell has the Wheat background is the highlighted row; null while no
        /// row is highlighted.
        /// </summary>
        string WheatStrike() => f.Ui(() => f.Get<DataGridView>("optionGridView").Rows.Cast<DataGridViewRow>()
            .FirstOrDefault(r => r.Cells["strikeprice"].Style.BackColor == Color.Wheat)?.Cells["strikeprice"].Value.ToString());

        /// <summary>
        /// 22300 is the last tick price, which the file repeats 10 times, so once it is shown the
        /// futures price no longer changes.
        /// </summary>
        void Settled() => Assert.True(f.WaitFor(() => Cell("pricedivGridView", 0, "price") == "22300", 30), "期貨未到 22300");

        /// <summary>
        /// 如使用者一樣按掉接著出現的提示 (每次最上層一個，直到 2 秒內不再出現)，傳回第一個的文字
        /// (Mono 的 MessageBoxForm 存於 msgbox_text)。
        /// </summary>
        string CloseMessages(int seconds)
        {
            // Only the first prompt's text is returned; null when no prompt appears within the
            // first wait.
            string text = null;
            Form box = null;
            while (f.WaitFor(() => (box = Application.OpenForms.Cast<Form>().LastOrDefault(p => p != f.Form && p.Visible)) != null, seconds))
            {
                // Reads the non-public msgbox_text field of the message box form; the ?? keeps the
                // first prompt's text while later ones are still closed.
                text = text ?? (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                f.Ui(() => box.Close());
                // The caller's wait applies only to the first prompt; each further prompt is
                // awaited for 2 seconds.
                seconds = 2;
            }
            return text;
        }

        /// <summary>在 UI 執行緒上排入 action，傳回它跳出的提示。</summary>
        string Message(Action action)
        {
            // BeginInvoke returns without waiting, so this thread stays free to close the modal
            // prompt the action opens on the UI thread.
            f.Form.BeginInvoke(action);
            return CloseMessages(20);
        }

        [Fact]
        public void Contracts_FillFuturesAndOptionLists_KeepingOnlyUnsettledSingleCodes()
        {
            // Months are not selected here, so the lists are checked as they were filled.
            Start(months: false);

            // Of the futures lines in the file, only TMF is expected in the list, and only TX1
            // among the options.
            Assert.Equal(new[] { "TMF 微型臺指" }, Items("cbFutures"));
            Assert.Equal(new[] { "TX1 臺指選擇權W1" }, Items("cbOption"));
            // 結算日當天 13:30 前仍列出，前一天結算的已不列出。
            Assert.Equal(DateTime.Now < DateTime.Today.AddHours(13.5) ? new[] { "2602", "2706" } : new[] { "2706" }, Items("cbFutYM"));
        }

        [Fact]
        public void FuturesMonth_ShowsPriceChangeAndFiveDepthLevels_FollowingTheTicks()
        {
            // Start selects futures and option month 2706.
            Start();

            Settled();
            // The change is taken from the previous settlement 22000 in the file: 22300 − 22000 =
            // +300, and 300 / 22000 = 1.3636 %, shown as +1.36 %.
            Assert.Equal("+300", Cell("pricedivGridView", 0, "div"));
            Assert.Equal("+1.36 %", Cell("pricedivGridView", 0, "percent"));
            for (int i = 0; i < 5; i++)
            {
                // Level i bids one point below 22300 less i and asks one point above plus i, so
                // level 0 is 22299 / 22301 and level 4 is 22295 / 22305.
                Assert.Equal((22299 - i).ToString(), Cell("futuresGridView", i, "bidprice"));
                Assert.Equal((22301 + i).ToString(), Cell("futuresGridView", i, "askprice"));
                Assert.Equal((1 * (i + 1)).ToString(), Cell("futuresGridView", i, "bidvolume"));
            }
            // 五檔只給期貨，選擇權只有最佳一檔。
            Assert.Equal(5, MdcDetail.MdcGetDepth("TMF.2706").BidAskList.Count);
            // Option depth is keyed as root.strike.month.C and may arrive after the futures price,
            // hence the wait.
            Assert.True(f.WaitFor(() => MdcDetail.MdcGetDepth("TX1.22300.2706.C") != null, 10));
            Assert.Single(MdcDetail.MdcGetDepth("TX1.22300.2706.C").BidAskList);
        }

        [Fact]
        public void OptionMonth_FillsTheLadderWithQuotes_AndTheHighlightFollowsThePrice()
        {
            Start();

            // The first highlighted strike is recorded before the price settles, so the later
            // NotEqual proves the highlight moved.
            Assert.True(f.WaitFor(() => WheatStrike() != null, 20));
            string first = WheatStrike();
            Settled();
            Assert.True(f.WaitFor(() => WheatStrike() == "22300", 10), $"highlight stayed at {WheatStrike()}");
            Assert.NotEqual("22300", first);

            // 以昨結算 22000 為中心：40 列，22950 到 21000。
            Assert.Equal("22950", Cell("optionGridView", 0, "strikeprice"));
            // The step is 50 with 19 rows above the centre and 20 below: 22000 + 19 × 50 = 22950
            // and 22000 − 20 × 50 = 21000.
            Assert.Equal("21000", Cell("optionGridView", 39, "strikeprice"));
            // 價平列 (買賣權價差最小) 灰底，22300 的買權與賣權都是 150，上一履約價 22350 的買權 127。
            Assert.True(f.WaitFor(() => Strike(22300).Cells["callbuyprice"].Style.BackColor == Color.Gainsboro, 10));
            Assert.Equal("150", Strike(22300).Cells["calldealprice"].Value);
            Assert.Equal("149", Strike(22300).Cells["putbuyprice"].Value);
            Assert.Equal("127", Strike(22350).Cells["calldealprice"].Value);

            // 換選擇權月份：舊月份的報價取消訂閱，不再保留。
            f.Ui(() => f.Get<ComboBox>("cbOptYM").SelectedItem = "2707");
            // Changing the month to 2707 first drops the 2706 quote, then the 2707 quote for the
            // same strike appears.
            Assert.True(f.WaitFor(() => MdcDetail.MdcGetDepth("TX1.22300.2706.C") == null, 10));
            Assert.True(f.WaitFor(() => MdcDetail.MdcGetDepth("TX1.22300.2707.C") != null, 10));
        }

        [Fact]
        public void QuoteCallback_KeepsTheQuotationAsItWasInTheCallback()
        {
            // 程式庫在回呼結束後可重用它的報價物件：存下的是回呼當下的內容。
            var flag = new MdcCSApi.QuotationFlag { Exist = 1, Update = 1 };
            // Exist and Update are set to 1 on both the deal and the depth; the depth is built
            // with (100, 1, 1), and the stored best bid is expected to be 99.
            var quotation = new MdcCSApi.Mdcs_Quotation { Commodity = "TST.2712", Basic = new MdcCSApi.QuotationBasic(), Deal = new MdcCSApi.QuotationDeal { _flag = flag, LastPrice = 100 }, Depth = new MdcCSApi.QuotationDepth(100, 1, 1) { _flag = flag } };
            // OnQuotationChange is non-public and is invoked by reflection on a new MySession, as
            // the library would call it.
            typeof(MySession).GetMethod("OnQuotationChange", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new MySession(), new object[] { quotation, MdcCSApi.QuotationState.Changed });
            // Changing the object after the call mimics the library reusing it; the stored values
            // must not follow.
            quotation.Deal.LastPrice = 101;
            quotation.Depth.BidPrice1 = 101;
            // The half-second pause gives any later processing of the callback time to run before
            // the stored values are read.
            System.Threading.Thread.Sleep(500);
            // The stored last price stays 100 and the best bid 99, even though the object now says
            // 101.
            Assert.Equal(new[] { 100.0, 99 }, new[] { MdcDetail.MdcGetDepth("TST.2712").LastPrice, MdcDetail.MdcGetDepth("TST.2712").BidAskList[0].BidPrice });
        }

        [Fact]
        public void StrikeSpacing_RebuildsTheLadderAroundThePrice()
        {
            // Settled makes the ladder centre on the current price 22300 rather than on the
            // previous settlement.
            Start();
            Settled();

            f.Ui(() => f.Get<RadioButton>("rbOpt100").Checked = true);
            // With a step of 100: 22300 + 19 × 100 = 24200 at the top and 22300 − 20 × 100 = 20300
            // at the bottom.
            Assert.Equal("24200", Cell("optionGridView", 0, "strikeprice"));
            Assert.Equal("20300", Cell("optionGridView", 39, "strikeprice"));
            // The rebuilt ladder gets its quotes after the rebuild, so the deep put at 20300 is
            // awaited.
            Assert.True(f.WaitFor(() => Strike(20300).Cells["putbuyprice"].Value?.ToString() == "0.1", 10));

            f.Ui(() => f.Get<RadioButton>("rbOpt50").Checked = true);
            // Back to a step of 50: 22300 + 950 = 23250 and 22300 − 1000 = 21300.
            Assert.Equal("23250", Cell("optionGridView", 0, "strikeprice"));
            Assert.Equal("21300", Cell("optionGridView", 39, "strikeprice"));

            // 距最高履約價 25000 不到半個視窗：視窗移入清單內，仍排滿 40 列。
            Assert.Equal(new[] { "25000", "23050" }, f.Ui(() =>
            {
                // Centred on 24900, the window would reach 25850, past the highest strike 25000,
                // so it starts at 25000 and ends 39 × 50 lower, at 23050.
                f.Call("setDepthGrid", 24900.0);
                var rows = f.Get<DataGridView>("optionGridView").Rows;
                return new[] { rows[0].Cells["strikeprice"].Value.ToString(), rows[39].Cells["strikeprice"].Value.ToString() };
            }));
        }

        [Fact]
        public void StrikeHeader_TogglesPriceRoll()
        {
            Start();
            Assert.True(f.WaitFor(() => WheatStrike() != null, 20));
            // The flag is read after the ladder has a highlight, so the toggle is checked against
            // its real starting state.
            bool roll = f.Get<bool>("is_PriceRoll");

            // Row index −1 marks a header click; column 5 is the strike column.
            f.Ui(() => f.Call("optionGridView_ColumnHeaderMouseClick", null, new DataGridViewCellMouseEventArgs(5, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0))));

            Assert.Equal(!roll, f.Get<bool>("is_PriceRoll"));
            // After the toggle the flag is !roll: turning it off gives WhiteSmoke and turning it
            // on gives Ivory. Row 21000, the bottom of the ladder, is far from the highlighted row
            // and so shows the plain colour.
            Color plain = roll ? Color.WhiteSmoke : Color.Ivory;
            Assert.Equal(plain, f.Ui(() => f.Get<DataGridView>("optionGridView").Columns[5].HeaderCell.Style.BackColor));
            Assert.Equal(plain, f.Ui(() => Strike(21000).Cells["strikeprice"].Style.BackColor));
        }

        [Theory]
        [InlineData(0, -1, 0, "-1 TX1.22800.2706.C 27|1 TMF.2706 22701|1 TMF.2706 22601|1 TMF.2706 22501|1 TMF.2706 22401|1 TMF.2706 22301", 16300, -1350)]
        [InlineData(1, -1, 22200, "-1 TMF.2706 22200|-1 TMF.2706 22100|-1 TMF.2706 22000|-1 TMF.2706 21900|-1 TMF.2706 21800|-1 TX1.21800.2706.P 27", 11350, -1350)]
        [InlineData(2, 0, 0, "-1 TX1.22800.2706.C 27|1 TMF.2706 22701|1 TMF.2706 22601|1 TMF.2706 22501|1 TMF.2706 22401|1 TMF.2706 22301|-1 TX1.21800.2706.P 27", 17650, -2700)]
        [InlineData(2, 1, 0, "-1 TX1.22800.2706.C 27|-1 TMF.2706 22299|-1 TMF.2706 22199|-1 TMF.2706 22099|-1 TMF.2706 21999|-1 TMF.2706 21899|-1 TX1.21800.2706.P 27", 17650, -2700)]
        public void Proposal_GivesTheLegsAndTheEstimatedProfitAndLoss(int type, int zone, int touch, string rows, int profit, int loss)
        {
            // The proposal needs the settled price and the 22800 call bid of 27, so both are
            // awaited first.
            Start();
            Settled();
            Assert.True(f.WaitFor(() => Strike(22800)?.Cells["callbuyprice"].Value?.ToString() == "27", 10));

            f.Ui(() =>
            {
                // The type is set last, so the last calculation these changes trigger sees the
                // touch price and the zone already in place.
                f.Get<NumericUpDown>("numTouchPrice").Value = touch;
                f.Get<ComboBox>("cbZoneLS").SelectedIndex = zone;
                f.Get<ComboBox>("cbCoveredType").SelectedIndex = type;
            });

            // On failure the assertion message shows the profit text actually displayed.
            Assert.True(f.WaitFor(() => f.Get<TextBox>("txProfit").Text == profit.ToString(), 10), f.Ui(() => f.Get<TextBox>("txProfit").Text));
            Assert.Equal(loss.ToString(), f.Ui(() => f.Get<TextBox>("txLoss").Text));
            // Builds "side contract price" for as many rows as the expected string lists and joins
            // them with |, so extra rows in the grid are not compared.
            Assert.Equal(rows, string.Join("|", Enumerable.Range(0, rows.Split('|').Length)
                .Select(i => $"{Cell("coveredGridView", i, "side")} {Cell("coveredGridView", i, "contract")} {Cell("coveredGridView", i, "entrustdeal")}")));
        }

        [Fact]
        public void Proposal_RefusesZeroLotsAndTooLittlePremium_AndKeepsTheGapRule()
        {
            Start();
            Settled();
            // A first proposal must exist before the lot count is set to zero, so that the cleared
            // profit can be checked.
            f.Ui(() => f.Get<ComboBox>("cbCoveredType").SelectedIndex = 0);
            Assert.True(f.WaitFor(() => f.Get<TextBox>("txProfit").Text != string.Empty, 10));

            // Setting the lot count to zero opens a modal prompt, so it goes through Message.
            Assert.Equal("請選擇交易口數", Message(() => f.Get<NumericUpDown>("numExecutePlus").Value = 0));
            Assert.Equal(string.Empty, f.Ui(() => f.Get<TextBox>("txProfit").Text));
            // One lot is restored so that the following checks reach the premium rule.
            f.Ui(() => f.Get<NumericUpDown>("numExecutePlus").Value = 1);

            // 設定會寫回設定檔，測試後還原 (先期貨間距再選擇權間距，不再觸發提示)。
            decimal minCharge = f.Ui(() => f.Get<NumericUpDown>("numMinCharge").Value);
            // The minimum charge and both gaps are written back in finally because the form saves
            // them to its settings file.
            try
            {
                f.Ui(() => f.Get<NumericUpDown>("numMinCharge").Value = 300);
                // With a minimum of 300 points, selecting type 1 opens the prompt that the premium
                // collected is too small.
                Assert.Equal("選擇權收取點數不足 300點，不建議執行", Message(() => f.Get<ComboBox>("cbCoveredType").SelectedIndex = 1));

                // 期貨間距 200 的 5 倍超過選擇權間距 500：選擇權間距調為 1000。
                Assert.Equal("選擇權價外間距不得小於期貨鋪單間距 5 倍", Message(() => f.Get<NumericUpDown>("numFuturesGap").Value = 200));
                // 200 × 5 = 1000 exceeds the option gap of 500, so the option gap is raised to
                // 1000.
                Assert.Equal(1000m, f.Ui(() => f.Get<NumericUpDown>("numOptionGap").Value));
            }
            finally
            {
                f.Ui(() =>
                {
                    f.Get<NumericUpDown>("numMinCharge").Value = minCharge;
                    // The gaps are reset to the fixed 100 and 500 that the other tests assume, not
                    // to values read before the test.
                    f.Get<NumericUpDown>("numFuturesGap").Value = 100;
                    f.Get<NumericUpDown>("numOptionGap").Value = 500;
                });
            }
        }

        [Fact]
        public void LadderClick_ReplacesTheCallStrike_OrShowsItsFloor()
        {
            Start();
            Settled();
            f.Ui(() => f.Get<ComboBox>("cbCoveredType").SelectedIndex = 0);
            Assert.True(f.WaitFor(() => Cell("coveredGridView", 0, "contract") == "TX1.22800.2706.C", 10));

            // 下限：最高期貨價 22701 加期貨間距 100，進位到 50 的倍數為 22850。
            int below = f.Ui(() => Strike(22800).Index);
            // Column 4 of the 22800 row lies below the 22850 floor, so the click only opens the
            // prompt and the leg stays unchanged.
            Assert.Equal("選取買權履約價不得小於 22850", Message(() => f.Call("optionGridView_CellClick", null, new DataGridViewCellEventArgs(4, below))));

            int floor = f.Ui(() => Strike(22850).Index);
            // Clicking the floor strike replaces the call leg, which is then priced at 23.
            f.Ui(() => f.Call("optionGridView_CellClick", null, new DataGridViewCellEventArgs(4, floor)));
            Assert.True(f.WaitFor(() => Cell("coveredGridView", 0, "contract") == "TX1.22850.2706.C" && Cell("coveredGridView", 0, "entrustdeal") == "23", 10));
        }

        [Fact]
        public void CalculateVar_OnASmallKnownLadder()
        {
            // Writes a one-level depth for the code straight into MdcDetail, with no connection
            // needed.
            void Quote(string code, double bid, double ask) =>
                MdcDetail.MdcDealDepth(code, new JsonDepth { Commodity = code, BidAskList = new List<BidAsk> { new BidAsk { BidPrice = bid, AskPrice = ask } } });
            // Strike 90 has only a put; 100 and 110 have both a call and a put.
            Quote("TST.90.2706.P", 1, 3);
            Quote("TST.100.2706.C", 6, 8);
            Quote("TST.100.2706.P", 5, 7);
            Quote("TST.110.2706.C", 2, 4);
            Quote("TST.110.2706.P", 11, 13);
            var strikes = new List<int> { 90, 100, 110 };

            // 一年 (365 × 86400 秒)、利率 0：F1 = (100 + 10 × 1 / (9 + 1)) / 100 = 1.01。
            double expected = 2 * (10 / 8100.0 * 2 + 10 / 10000.0 * 6.5 + 10 / 12100.0 * 3) - 0.01 * 0.01;
            // With base 100, puts count below it, calls above it, and both are averaged at the
            // base: put 90 mid (1 + 3) / 2 = 2, base (7 + 6) / 2 = 6.5, call 110 mid (2 + 4) / 2 =
            // 3; each ΔK is 10 and the match is to 12 decimals.
            Assert.Equal(expected, MdcDetail.CalculateVar(0, 31536000, "TST.2706", "100", strikes), 12);
            // 基準為最高履約價：它的 DeltaK 是與下一檔的間距 10，F1 = 1。
            Assert.Equal(2 * (10 / 8100.0 * 2 + 10 / 10000.0 * 6 + 10 / 12100.0 * 7.5), MdcDetail.CalculateVar(0, 31536000, "TST.2706", "110", strikes), 12);
            // 105 is not one of the listed strikes, so no variance is produced.
            Assert.Equal(0, MdcDetail.CalculateVar(0, 31536000, "TST.2706", "105", strikes));
        }
    }
}
