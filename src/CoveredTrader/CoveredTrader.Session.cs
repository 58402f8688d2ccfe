/*
 * Holds the WinForms handlers that query stored strategy records, show broker order reports and
 * holdings, store gap settings, connect and tear down the broker and quote sessions, and close out
 * a covered strategy. Blocking calls into DataCollation, MdcDetail and LANMEVIKProcess run through
 * Task.Run, while grid and control updates happen on the UI thread, sometimes through Invoke or
 * BeginInvoke. The flags, subscription lists and grids are shared with the rest of the partial
 * class and are reset as a group by disLink and ReleaseStrategy. AllCoverExecute reads the covered
 * grid, sends one closing order per filled row, and then calls ReleaseStrategy.
 */
using HtmlAgilityPack;
using Newtonsoft.Json;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using RemoteEncrypt;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebSocket4Net;

namespace CoveredTrader
{
    public partial class CoveredTrader : Form
    {
        /// <summary>
        /// Loads execute-status records between the two pickers' dates and then rebuilds the
        /// covered-code combo box from the codes found in them.
        /// </summary>
        private async void btnStatusSerch_Click(object sender, EventArgs e)
        {
            // Formatting as yyyyMMdd and parsing gives an eight-digit integer, so later dates
            // compare as larger numbers in the query.
            int sBeginDate = int.Parse(dtStatusBegin.Value.ToString("yyyyMMdd"));
            int sFinalDate = int.Parse(dtStatusFinal.Value.ToString("yyyyMMdd"));
            // The query runs on a pool thread; the await resumes on the UI thread, so the grid is
            // cleared directly.
            var statusList = await Task.Run(() => { return DataCollation.SerchExecuteStatus(sBeginDate, sFinalDate); });
            statusGridView.Rows.Clear();
            // BeginInvoke only queues the fill, so the code list below can be built while the rows
            // are still being added.
            statusGridView.BeginInvoke(new Action(() =>
            {
                for (int i = 0; i < statusList.Count; i++)
                {
                    int rowInt = statusGridView.Rows.Add();
                    DataGridViewRow row = statusGridView.Rows[rowInt];
                    row.Cells["date"].Value = statusList[i].nDate;
                    row.Cells["time"].Value = statusList[i].nTime;
                    row.Cells["coveredcode"].Value = statusList[i].nCoveredCode;
                    row.Cells["releasetime"].Value = statusList[i].nReleaseTime;
                    row.Cells["memo"].Value = statusList[i].nMemo;
                }

                statusGridView.ClearSelection();
            }));

            // The combo list always starts with a fixed first entry, and each code appears once
            // after it, in the order it is first met in statusList.
            var executeList = await Task.Run(() =>
            {
                List<string> codeList = new List<string>();

                codeList.Add("全部");
                for (int i = 0; i < statusList.Count; i++)
                {
                    // A linear Exists check per record keeps duplicates out, so the cost grows
                    // with records times distinct codes.
                    if (!codeList.Exists(p => p.Equals(statusList[i].nCoveredCode)))
                    {
                        codeList.Add(statusList[i].nCoveredCode);
                    }
                }

                return codeList;
            });

            cbCoveredCode.Items.Clear();
            cbCoveredCode.Items.AddRange(executeList.ToArray());
            // Selecting index 0 makes the fixed first entry the default, which
            // btnCoveredSerch_Click treats as every code.
            cbCoveredCode.SelectedIndex = 0;
        }

        private void cbCoveredCode_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Clearing ActiveControl takes focus away from the combo box once a choice is made.
            this.ActiveControl = null;
        }

        /// <summary>
        /// Queries stored covered-strategy records for one chosen code, or for every listed code,
        /// and fills recordGridView with them.
        /// </summary>
        private async void btnCoveredSerch_Click(object sender, EventArgs e)
        {
            // Only the text before the first '(' is tested, so an empty or blank combo text stops
            // the search with a message.
            if ((cbCoveredCode?.Text.Trim() ?? string.Empty).Split(new char[] { '(' })[0].Equals(string.Empty)) { ShowMessage("請確認選擇之執行代碼"); return; }
            List<string> serchCodeList = new List<string>();
            for (int i = 0; i < cbCoveredCode.Items.Count; i++)
            {
                // With index 0 selected, every item except the first is searched; otherwise only
                // the selected item is. For items [first, A, B], index 0 gives [A, B] and index 2
                // gives [B].
                if (cbCoveredCode.SelectedIndex == 0) { if (i != 0) { serchCodeList.Add(cbCoveredCode.Items[i].ToString().Trim()); } }
                else { if (i == cbCoveredCode.SelectedIndex) { serchCodeList.Add(cbCoveredCode.Items[i].ToString().Trim()); } }
            }

            var coveredList = await Task.Run(() => { return DataCollation.SerchCoveredStrategy(serchCodeList); });
            recordGridView.Rows.Clear();
            // As in the status search, the rows are filled through a queued BeginInvoke after the
            // grid is cleared.
            recordGridView.BeginInvoke(new Action(() =>
            {
                for (int i = 0; i < coveredList.Count; i++)
                {
                    int rowInt = recordGridView.Rows.Add();
                    DataGridViewRow row = recordGridView.Rows[rowInt];
                    row.Cells["coveredcode"].Value = coveredList[i].CoveredCode;
                    row.Cells["contractcode"].Value = coveredList[i].ContractCode;
                    row.Cells["side"].Value = coveredList[i].Side;
                    row.Cells["entrustdeal"].Value = coveredList[i].EntrustDeal;
                    row.Cells["guid"].Value = coveredList[i].Guid;
                    row.Cells["dealTime"].Value = coveredList[i].DealTime;
                    row.Cells["setupprofit"].Value = coveredList[i].SetupProfit;
                    row.Cells["setuploss"].Value = coveredList[i].SetupLoss;
                }

                recordGridView.ClearSelection();
            }));
        }

        private void btnClearStatus_Click(object sender, EventArgs e)
        {
            statusGridView.Rows.Clear();
        }

        private void btnClearCovered_Click(object sender, EventArgs e)
        {
            recordGridView.Rows.Clear();
        }

        private void btnReport_Click(object sender, EventArgs e)
        {
            GetReport();
        }

        /// <summary>
        /// Starts a report request without blocking the caller; off the UI thread the work is
        /// marshalled through Invoke, and on it the work goes to a pool thread.
        /// </summary>
        private void GetReport()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new DoGetReport(getReport));
            }
            else
            {
                Task.Run(() => { getReport(); });
            }
        }

        private void getReport()
        {
            // getReport hands the broker call to another pool task, so neither caller path waits
            // for the report itself.
            Task.Run(() => { LANMEVIKProcess.getReport(); });
        }

        private void cbReportId_SelectedIndexChanged(object sender, EventArgs e)
        {
            reviewOrderReport();
        }

        private void chkSecReport_CheckedChanged(object sender, EventArgs e)
        {
            reviewOrderReport();
        }

        private void chkFutReport_CheckedChanged(object sender, EventArgs e)
        {
            reviewOrderReport();
        }

        /// <summary>
        /// Rebuilds the order-report grid from dicOrderReport; the two checkbox handlers and the
        /// report-id combo all call it. Any exception is logged, and the grid may then be partly
        /// filled.
        /// </summary>
        private void reviewOrderReport()
        {
            try
            {
                orderReportGridView.Rows.Clear();
                foreach (var o in dicOrderReport)
                {
                    int entrustQty = 0;
                    // A missing or non-numeric quantity leaves the value at 0 because TryParse
                    // fails.
                    int.TryParse(o.Value?.EntrustQty, out entrustQty);

                    int dealQty = 0;
                    int.TryParse(o.Value?.DealQty, out dealQty);

                    // A row can be cancelled only if some quantity is still unfilled, it has an
                    // order number, and its status text holds both "新單" and "OK". For example,
                    // entrust 3 and deal 1 gives 2 left, so the first test passes.
                    bool isCancel =
                        entrustQty - dealQty > 0
                        && !string.IsNullOrEmpty(o.Value?.OrdNo)
                        && !string.IsNullOrEmpty(o.Value?.ExecuteStatus) && o.Value.ExecuteStatus.Contains("新單") && o.Value.ExecuteStatus.Contains("OK");

                    int rowInt = orderReportGridView.Rows.Add();

                    DataGridViewRow row = orderReportGridView.Rows[rowInt];
                    // Side "B" rows get one tint, "S" rows another, and any other side stays
                    // white. Unlike the cells below, Side is read here without a null check.
                    row.DefaultCellStyle.BackColor = o.Value.Side.Equals("B") ? Color.MistyRose : o.Value.Side.Equals("S") ? Color.MintCream : Color.White;
                    // Every row gets the cancel button text; isCancel only changes its colours and
                    // whether the cancel code is shown.
                    row.Cells["cancel"].Value = "刪";
                    row.Cells["orderaccount"].Value = o.Value.OrderAccount;

                    if (!string.IsNullOrEmpty(o.Value.CommodityCode)) { row.Cells["commoditycode"].Value = o.Value.CommodityCode; }
                    if (!string.IsNullOrEmpty(o.Value.Side)) { row.Cells["side"].Value = o.Value.Side; }
                    if (!string.IsNullOrEmpty(o.Value.EntrustpPrice)) { row.Cells["entrustprice"].Value = o.Value.EntrustpPrice; }
                    if (!string.IsNullOrEmpty(o.Value.EntrustQty)) { row.Cells["entrustqty"].Value = o.Value.EntrustQty; }
                    if (!string.IsNullOrEmpty(o.Value.DealPrice)) { row.Cells["dealprice"].Value = o.Value.DealPrice; }
                    if (!string.IsNullOrEmpty(o.Value.DealQty)) { row.Cells["dealqty"].Value = o.Value.DealQty; }
                    if (!string.IsNullOrEmpty(o.Value.ExecuteStatus)) { row.Cells["executestatus"].Value = o.Value.ExecuteStatus; }
                    // A cancel code is written only for a cancellable row; otherwise the cell gets
                    // an empty string.
                    if (!string.IsNullOrEmpty(o.Value.CancelCode)) { row.Cells["cancelcode"].Value = isCancel ? o.Value.CancelCode : string.Empty; }
                    if (!string.IsNullOrEmpty(o.Value.Guid)) { row.Cells["guid"].Value = o.Value.Guid; }
                    if (!string.IsNullOrEmpty(o.Value.OrdNo)) { row.Cells["ordno"].Value = o.Value.OrdNo; }

                    // The cast expects the "cancel" column to be a button column.
                    DataGridViewButtonCell cancelCell = (DataGridViewButtonCell)row.Cells["cancel"];
                    cancelCell.FlatStyle = FlatStyle.Flat;
                    cancelCell.Style.ForeColor = isCancel ? Color.Green : Color.Gray;
                    cancelCell.Style.BackColor = isCancel ? Color.MintCream : Color.White;

                    // Scrolls so the newest row sits at the bottom of the panel. With a height of
                    // 300 and rowheight of 25, 12 rows fit, so adding row 20 makes row 9 the first
                    // one shown.
                    orderReportGridView.FirstDisplayedScrollingRowIndex = Math.Max(0, rowInt - (plOrderReport.Height / rowheight - 1));
                }

                orderReportGridView.ClearSelection();
            }
            catch (Exception ex)
            {
                Log($"reviewOrderReport Error: {ex.Message}");
            }
        }

        private void btnReHold_Click(object sender, EventArgs e)
        {
            GetReHold();
        }

        /// <summary>
        /// Async void wrapper, so callers cannot await the holdings refresh and do not see its
        /// exceptions.
        /// </summary>
        public async void GetReHold()
        {
            await Task.Run(() => { getReHold(); });
        }

        private void getReHold()
        {
            // Both the grid and the list are emptied before the new holdings are requested, so
            // that old rows do not mix with the reply. This runs on a pool thread, so the grid is
            // cleared on the UI thread.
            holdStatusGridView.Invoke(new MethodInvoker(() => holdStatusGridView.Rows.Clear()));
            // holdStatusList is cleared from the pool thread, while other code may read it at the
            // same time.
            holdStatusList.Clear();
            Task.Run(() => { LANMEVIKProcess.getHoldStatus(isSorTWSE, isSorTWF, isSorFRF); });
        }

        /// <summary>
        /// Stores the minimum charge in setupMinCharge and saves it to app settings under
        /// "SetupMinCharge".
        /// </summary>
        private void numMinCharge_ValueChanged(object sender, EventArgs e)
        {
            // int.Parse on the decimal's text works only when the control holds a whole number.
            setupMinCharge = int.Parse(numMinCharge.Value.ToString());
            updateAppSettings("SetupMinCharge", numMinCharge.Value.ToString());
        }

        /// <summary>
        /// Saves the futures gap and enforces the rule that the option gap is at least five times
        /// the futures gap.
        /// </summary>
        private void numFuturesGap_ValueChanged(object sender, EventArgs e)
        {
            setupFuturesGap = int.Parse(numFuturesGap.Value.ToString());

            // For example, a futures gap of 30 needs an option gap of at least 150; a smaller one
            // is raised to 150.
            if (setupOptionGap < setupFuturesGap * 5)
            {
                ShowMessage("選擇權價外間距不得小於期貨鋪單間距 5 倍");
                // Setting numOptionGap.Value raises numOptionGap_ValueChanged, which now finds the
                // rule met and saves the new option gap.
                setupOptionGap = setupFuturesGap * 5;
                numOptionGap.Value = setupOptionGap;
            }

            updateAppSettings("SetupFuturesGap", numFuturesGap.Value.ToString());

            // Any pending call or put modify state is dropped after a gap change.
            isCallModify = false;
            isPutModify = false;
            modifyCall = string.Empty;
            modifyPut = string.Empty;
        }

        /// <summary>
        /// Saves the option gap and, when it breaks the five-times rule, lowers the futures gap to
        /// fit.
        /// </summary>
        private void numOptionGap_ValueChanged(object sender, EventArgs e)
        {
            setupOptionGap = int.Parse(numOptionGap.Value.ToString());

            if (setupOptionGap < setupFuturesGap * 5)
            {
                ShowMessage("選擇權價外間距不得小於期貨鋪單間距 5 倍");
                // The futures gap becomes a multiple of 10 at most a fifth of the option gap. For
                // 120, floor(120 / 50.0) = 2 gives 20, and 20 × 5 = 100 ≤ 120.
                setupFuturesGap = (int)Math.Floor(setupOptionGap / 50.0) * 10;
                numFuturesGap.Value = setupFuturesGap;
            }

            updateAppSettings("SetupOptionGap", numOptionGap.Value.ToString());

            // As with a futures gap change, the modify state for both sides is reset.
            isCallModify = false;
            isPutModify = false;
            modifyCall = string.Empty;
            modifyPut = string.Empty;
        }

        /// <summary>
        /// Starts the broker connection with the trimmed id and password and locks the credential
        /// fields.
        /// </summary>
        private void link()
        {
            // A blank id or password only logs a message; no connection is tried and the controls
            // stay as they are.
            if (txId.Text.Trim().Equals(string.Empty) || txPw.Text.Trim().Equals(string.Empty)) { Log("請確認連線之身分密碼"); return; }
            LANMEVIKProcess.Connect(txId.Text.Trim(), txPw.Text.Trim());
            disableUserSetup();
        }

        /// <summary>
        /// Tears down the whole session in a fixed order: saves settings, resets the connection
        /// flags, drops the websocket, unsubscribes quotes, closes the quote session, clears every
        /// view and list, and finally disconnects the broker. Any exception is logged, and the
        /// steps after it are skipped.
        /// </summary>
        private async void disLink()
        {
            try
            {
                // Settings are written first, while the state to be saved is still present.
                await Task.Run(() => { iniFiles_Write(); });

                // These flags are cleared before the socket is disposed, so code that checks them
                // sees the link as down during the teardown.
                is_Link = false;
                is_ReLink = false;
                is_Login = false;
                is_Depth = false;
                logincount = 0;
                if (webSocket4Net != null)
                {
                    await Task.Run(() =>
                    {
                        // The handlers are detached before Dispose, so no open, error, close or
                        // message event from this socket reaches the form afterwards.
                        webSocket4Net.Opened -= new EventHandler(WebSocket4Net_Opened);
                        webSocket4Net.Error -= new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(websocket_Error);
                        webSocket4Net.Closed -= new EventHandler(websocket_Closed);
                        webSocket4Net.MessageReceived -= new EventHandler<MessageReceivedEventArgs>(WebSocket4Net_MessageReceived);
                        webSocket4Net.Dispose();
                        webSocket4Net = null;
                    });
                }

                // The futures key and every execute contract are added to optSubList, skipping
                // execute contracts already in it, so one call can unsubscribe them all.
                if (!futKey.Equals(string.Empty)) { optSubList.Add(futKey); }
                if (executeContractList.Count != 0)
                {
                    for (int i = 0; i < executeContractList.Count; i++)
                    {
                        if (!optSubList.Exists(p => p.Equals(executeContractList[i]))) { optSubList.Add(executeContractList[i]); }
                    }
                }

                if (optSubList.Count != 0)
                {
                    // Every collected contract is unsubscribed under the "TAIFEX" argument in one
                    // call.
                    await Task.Run(() => { MdcDetail.MdcUnsubscribeAll("TAIFEX", optSubList.ToArray()); });
                }

                // The subscription lists are emptied only after the unsubscribe, because that call
                // reads optSubList.
                futKey = string.Empty;
                executeContractList.Clear();
                optSubList.Clear();
                viewStrikeList.Clear();

                // The quote session is closed before the UI is reset and before the broker
                // disconnects.
                await Task.Run(() => { MdcDetail.SessClose(); });

                // These grid and control updates run directly after the awaits, which assumes
                // disLink was started on the UI thread.
                orderReportGridView.Rows.Clear();
                dicOrderReport.Clear();
                holdStatusGridView.Rows.Clear();
                holdStatusList.Clear();
                receiveHoldList.Clear();
                profitLossList.Clear();
                sumProfitLossList.Clear();

                fixprice = string.Empty;
                evenprice = string.Empty;

                cbFutures.Text = string.Empty;
                cbFutures.Items.Clear();
                cbFutures.SelectedIndex = -1;
                cbFutYM.Text = string.Empty;
                cbFutYM.Items.Clear();
                cbFutYM.SelectedIndex = -1;
                cbFutures.Enabled = false;
                cbFutYM.Enabled = false;

                lbFuturesCode.Text = string.Empty;

                clearFuturesView();

                cbOption.Text = string.Empty;
                cbOption.Items.Clear();
                cbOption.SelectedIndex = -1;
                cbOptYM.Text = string.Empty;
                cbOptYM.Items.Clear();
                cbOptYM.SelectedIndex = -1;
                cbOption.Enabled = false;
                cbOptYM.Enabled = false;

                optKey = string.Empty;

                lbOptionCode.Text = string.Empty;
                srv = 0;
                lbSRV.Text = "--";

                clearOptionView();

                clearCoveredView();

                txProfit.Text = string.Empty;
                txLoss.Text = string.Empty;
                txProLos.Text = string.Empty;

                btnReport.Enabled = false;
                btnReHold.Enabled = false;

                futuresAccount = string.Empty;
                faccNo = string.Empty;

                disableAccountSetup();
                enableUserSetup();

                clearPriceDivView();

                rbMainIp.Enabled = true;
                rbBackupIp.Enabled = true;

                // The broker is disconnected last, after the quote session is closed and the UI is
                // reset. The log writer stops after it when the program is exiting.
                await Task.Run(() => { LANMEVIKProcess.disconnect(); });

                // _logWritter is stopped only when the program is exiting, so a plain disconnect
                // keeps logging.
                if (is_Exit) _logWritter.Stop();
            }
            catch (Exception ex)
            {
                Log($"disLink: {ex.ToString()}");
            }
        }

        /// <summary>
        /// Starts the quote login: it records the time, locks the login button, and then uses the
        /// websocket path or the MdcDetail path depending on chkAuthorization.
        /// </summary>
        private void login()
        {
            loginDateTime = DateTime.Now;

            btnLogin.Enabled = false;
            btnLogin.ForeColor = Color.Gray;

            // A missing futures account is only logged; the login still goes ahead.
            if (futuresAccount.Equals(string.Empty)) { Log("請確認已選擇期貨帳號"); }

            // logincount is set to 1 on the websocket path and 0 on the direct path; disLink sets
            // it back to 0.
            if (chkAuthorization)
            {
                logincount = 1;
                websocketCreateLink();
            }
            else
            {
                logincount = 0;
                // The direct path passes the same trimmed credentials that link used.
                MdcDetail.MdcStart(txId.Text.Trim(), txPw.Text.Trim());
            }
        }

        /// <summary>
        /// This method and disableUserSetup are opposite states: exactly one of btnLink and
        /// btnDislink is enabled, and the enabled one is coloured.
        /// </summary>
        private void enableUserSetup()
        {
            txId.Enabled = true;
            txPw.Enabled = true;
            btnLink.Enabled = true;
            btnLink.ForeColor = Color.Red;
            btnDislink.Enabled = false;
            btnDislink.ForeColor = Color.Gray;
        }

        private void disableUserSetup()
        {
            txId.Enabled = false;
            txPw.Enabled = false;
            btnLink.Enabled = false;
            btnLink.ForeColor = Color.Gray;
            btnDislink.Enabled = true;
            btnDislink.ForeColor = Color.Green;
        }

        private void enableAccountSetup()
        {
            cbFuturesAccount.Enabled = true;
            btnLogin.Enabled = true;
            btnLogin.ForeColor = Color.Red;
        }

        private void disableAccountSetup()
        {
            cbFuturesAccount.Enabled = false;
            btnLogin.Enabled = false;
            btnLogin.ForeColor = Color.Gray;
        }

        /// <summary>
        /// Blanks each cell of the price, div and percent columns, but keeps the rows themselves so
        /// the grid layout stays.
        /// </summary>
        private void clearPriceDivView()
        {
            foreach (DataGridViewRow row in pricedivGridView.Rows)
            {
                row.Cells["price"].Value = string.Empty;
                row.Cells["div"].Value = string.Empty;
                row.Cells["percent"].Value = string.Empty;
            }
        }

        private void clearFuturesView()
        {
            foreach (DataGridViewRow row in futuresGridView.Rows)
            {
                row.Cells["bidvolume"].Value = string.Empty;
                row.Cells["bidprice"].Value = string.Empty;
                row.Cells["askprice"].Value = string.Empty;
                row.Cells["askvolume"].Value = string.Empty;
            }
        }

        /// <summary>
        /// Blanks every quote and strike cell but keeps the rows, and resets the strike background
        /// by is_PriceRoll.
        /// </summary>
        private void clearOptionView()
        {
            foreach (DataGridViewRow row in optionGridView.Rows)
            {
                row.Cells["callbuyvolume"].Value = string.Empty;
                row.Cells["callbuyprice"].Value = string.Empty;
                row.Cells["callsellprice"].Value = string.Empty;
                row.Cells["callsellvolume"].Value = string.Empty;
                row.Cells["calldealprice"].Value = string.Empty;

                row.Cells["strikeprice"].Value = string.Empty;

                row.Cells["putdealprice"].Value = string.Empty;
                row.Cells["putbuyvolume"].Value = string.Empty;
                row.Cells["putbuyprice"].Value = string.Empty;
                row.Cells["putsellprice"].Value = string.Empty;
                row.Cells["putsellvolume"].Value = string.Empty;

                // The strike colour is set here so the view matches the current is_PriceRoll value
                // even while empty.
                row.Cells["strikeprice"].Style.BackColor = is_PriceRoll ? Color.Ivory : Color.WhiteSmoke;
            }
        }

        /// <summary>
        /// Empties each covered row's cells; AllCoverExecute later skips rows whose contract cell
        /// is blank.
        /// </summary>
        private void clearCoveredView()
        {
            foreach (DataGridViewRow row in coveredGridView.Rows)
            {
                row.Cells["execute"].Value = string.Empty;
                row.Cells["side"].Value = string.Empty;
                row.Cells["contract"].Value = string.Empty;
                row.Cells["entrustdeal"].Value = string.Empty;
                row.Cells["marketprice"].Value = string.Empty;
                row.Cells["guid"].Value = string.Empty;
                row.Cells["dealtime"].Value = string.Empty;
            }
        }

        /// <summary>
        /// Closes every position shown in the covered grid with one order per row, then always
        /// calls ReleaseStrategy. Orders are sent one after another, each awaited before the next.
        /// </summary>
        private async Task AllCoverExecute()
        {
            List<RunProfitLoss> runProfitLossList = new List<RunProfitLoss>();
            // The grid is read through Invoke on a pool thread, so the snapshot is complete before
            // any order is built.
            await Task.Run(() =>
            {
                coveredGridView.Invoke(new Action(() =>
                {
                    foreach (DataGridViewRow row in coveredGridView.Rows)
                    {
                        // Only rows with a contract are taken; a contract cell never set is
                        // skipped. The other cells are parsed with int.Parse and double.Parse, so
                        // a filled contract with an empty or non-numeric side, price or deal cell
                        // throws.
                        if (!string.IsNullOrEmpty(row.Cells["contract"].Value?.ToString().Trim()))
                        {
                            RunProfitLoss runProfitLoss = new RunProfitLoss()
                            {
                                ContractCode = row.Cells["contract"].Value.ToString(),
                                Side = int.Parse(row.Cells["side"].Value.ToString()),
                                EntrustDeal = double.Parse(row.Cells["entrustdeal"].Value.ToString()),
                                MarketPrice = double.Parse(row.Cells["marketprice"].Value.ToString()),
                                Guid = row.Cells["guid"].Value.ToString(),
                                DealTime = row.Cells["dealtime"].Value.ToString()
                            };
                            runProfitLossList.Add(runProfitLoss);
                        }
                    }
                }));
            });

            // A row also needs a deal time; rows without one are skipped.
            foreach (RunProfitLoss runProfitLoss in runProfitLossList)
            {
                if (!string.IsNullOrEmpty(runProfitLoss?.ContractCode))
                {
                    if (!string.IsNullOrEmpty(runProfitLoss?.DealTime))
                    {
                        // A fresh id is made per order; it replaces the id read from the grid and
                        // becomes the order's ClOrdID.
                        runProfitLoss.Guid = Guid.NewGuid().ToString("N");

                        // The number of dot-separated parts decides the symbol form: two parts for
                        // the first form, four for the second, and any other count builds no
                        // order.
                        string[] orderSymbolArray = runProfitLoss.ContractCode.Split('.');
                        string orderGuid = runProfitLoss.Guid;
                        int orderSide = runProfitLoss.Side;

                        TwfNew twfNew = null;
                        // In both forms the side's sign gives the direction: a negative Side gives
                        // "B", a positive one "S", zero an empty string. The quantity is its
                        // absolute value, so -2 becomes a "B" order for 2.
                        switch (orderSymbolArray.Length)
                        {
                            // For "AB.2406" the symbol is "AB" + callCodeArray[6 − 1] + "4":
                            // characters from index 2 pick the array entry, and the character at
                            // index 1 is appended.
                            case 2:
                                twfNew = new TwfNew()
                                {
                                    ClOrdID = orderGuid,
                                    UsrDef = null,
                                    BrkNo = null,
                                    IvacNo = null,
                                    SubacNo = null,
                                    Side = orderSide < 0 ? "B" : orderSide > 0 ? "S" : string.Empty,
                                    Symbol = $"{orderSymbolArray[0]}{callCodeArray[int.Parse(orderSymbolArray[1].Substring(2)) - 1]}{orderSymbolArray[1].Substring(1, 1)}",
                                    TIF = "I",
                                    PriType = "M",
                                    Price = "0",
                                    Qty = $"{Math.Abs(orderSide)}",
                                    PosEff = "C",
                                    DigSgn = null
                                };
                                break;
                            case 4:
                                // The fourth part picks callCodeArray for "C" or putCodeArray for
                                // "P", using the same index rule on the third part; any other
                                // letter gives an empty code. For "AB.1700.2406.C", "1700" is
                                // padded to "01700", so the symbol is "AB01700" + callCodeArray[5]
                                // + "4".
                                string putCall = orderSymbolArray[3].Equals("C") ? callCodeArray[int.Parse(orderSymbolArray[2].Substring(2)) - 1] : orderSymbolArray[3].Equals("P") ? putCodeArray[int.Parse(orderSymbolArray[2].Substring(2)) - 1] : string.Empty;
                                twfNew = new TwfNew()
                                {
                                    ClOrdID = orderGuid,
                                    UsrDef = null,
                                    BrkNo = null,
                                    IvacNo = null,
                                    SubacNo = null,
                                    Side = orderSide < 0 ? "B" : orderSide > 0 ? "S" : string.Empty,
                                    Symbol = $"{orderSymbolArray[0]}{orderSymbolArray[1].PadLeft(5, '0')}{putCall}{orderSymbolArray[2].Substring(1, 1)}",
                                    TIF = "I",
                                    PriType = "M",
                                    Price = "0",
                                    Qty = $"{Math.Abs(orderSide)}",
                                    PosEff = "C",
                                    DigSgn = null
                                };
                                break;
                            default:
                                break;
                        }

                        // A null twfNew, from an unsupported symbol form, sends nothing.
                        if (!string.IsNullOrEmpty(twfNew?.ToString()))
                        {
                            // With the test box checked, the order is only logged as JSON without
                            // nulls and never reaches LANMEVIKProcess.
                            if (!chkExecuteTest.Checked)
                            {
                                await LANMEVIKProcess.ExecuteTwfOrder(twfNew);
                            }
                            else
                            {
                                Log($"測試--{JsonConvert.SerializeObject(twfNew, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore })}");
                            }
                        }
                    }
                }
            }

            // The strategy is released even when no row produced an order.
            await ReleaseStrategy();
        }

        /// <summary>
        /// Stops the running strategy, marks each distinct covered code through DataCollation,
        /// unsubscribes contracts no other view needs, and unlocks the strategy controls.
        /// </summary>
        private async Task ReleaseStrategy()
        {
            // Clearing is_RunPrtLos and the release box stops the profit and loss run before the
            // lists below are emptied.
            chkRelease.Checked = false;
            is_RunPrtLos = false;
            // The text comes from the flag just cleared, so it always shows the restart label
            // here.
            btnRunStop.Text = is_RunPrtLos ? "暫停" : "重啟";

            // The codes are trimmed and deduplicated so each covered code is revised once, with
            // the false flag and empty status and strategy arguments.
            if (coveredStrategyList.Count != 0)
            {
                List<string> coveredCodeList = new List<string>();
                for (int i = 0; i < coveredStrategyList.Count; i++)
                {
                    if (!coveredCodeList.Exists(p => p.Equals(coveredStrategyList[i].CoveredCode.Trim()))) { coveredCodeList.Add(coveredStrategyList[i].CoveredCode.Trim()); }
                }

                if (coveredCodeList.Count != 0)
                {
                    await Task.Run(() => { DataCollation.ReviseCoveredStrategy(false, new ExecuteStatus(), new List<CoveredStrategy>(), coveredCodeList); });
                }

                coveredCodeList.Clear();
            }

            // A contract is unsubscribed only if it is neither the futures key nor in optSubList,
            // so quotes the futures and option views still use stay subscribed.
            List<string> releaseContract = new List<string>();
            for (int i = 0; i < executeContractList.Count; i++)
            {
                if (!executeContractList[i].Equals(futKey) && !optSubList.Exists(p => p.Equals(executeContractList[i])))
                {
                    releaseContract.Add(executeContractList[i]);
                }
            }

            if (releaseContract.Count != 0)
            {
                await Task.Run(() => { MdcDetail.MdcUnsubscribe("TAIFEX", releaseContract.ToArray()); });
            }

            // These lists are cleared only after the unsubscribe list is built from
            // executeContractList.
            executeContractList.Clear();
            coveredStrategyList.Clear();
            clearCoveredView();

            numMinCharge.Enabled = true;
            numOptionGap.Enabled = true;
            numFuturesGap.Enabled = true;

            cbCoveredType.Enabled = true;
            // cbZoneLS is enabled only when covered type index 2 is selected.
            cbZoneLS.Enabled = cbCoveredType.SelectedIndex == 2;
            numTouchPrice.Enabled = true;
            numExecutePlus.Enabled = true;
            btnCoveredExecute.Enabled = true;

            setExecuteColor();

            txProfit.Text = string.Empty;
            txLoss.Text = string.Empty;
            txProLos.Text = string.Empty;

            // These flags return the form to its state with no strategy running.
            is_ViewExecute = true;
            isExecute = false;
            isExistStrategy = false;
        }

        /// <summary>
        /// Routes quote-session messages by the text before the first ':'. The handled prefixes
        /// update contracts, subscription state or logs, and anything else is logged unless it
        /// contains "MA002".
        /// </summary>
        public void MdcProcess(string msg)
        {
            string[] msgParts = msg.Split(':');
            switch (msgParts[0])
            {
                case "Complete":
                    Log("下載交易商品中");
                    break;

                case "Contract":
                    // The contract list is sorted by settlement date first, so both combo lists
                    // keep the order of the earliest settlement for each commodity.
                    contractList = MdcDetail.getContract();
                    contractList.Sort((Contract x, Contract y) => x.SettlementDate.CompareTo(y.SettlementDate));

                    List<string> fut = new List<string>();
                    List<string> opt = new List<string>();
                    for (int i = 0; i < contractList.Count; i++)
                    {
                        // A contract with a YearMonth counts as a futures entry and one without as
                        // an option entry; each "code name" pair is added once.
                        if (!contractList[i].YearMonth.Equals(string.Empty) && !fut.Exists(p => p.Equals($"{contractList[i].CommodityCode} {contractList[i].CommodityName}")))
                        {
                            fut.Add($"{contractList[i].CommodityCode} {contractList[i].CommodityName}");
                        }

                        if (contractList[i].YearMonth.Equals(string.Empty) && !opt.Exists(p => p.Equals($"{contractList[i].CommodityCode} {contractList[i].CommodityName}")))
                        {
                            opt.Add($"{contractList[i].CommodityCode} {contractList[i].CommodityName}");
                        }
                    }

                    cbFutures.Text = string.Empty;
                    cbFutYM.Text = string.Empty;

                    cbFutures.Items.Clear();
                    cbFutures.Items.AddRange(fut.ToArray());
                    cbFutures.Enabled = true;
                    cbFutYM.Enabled = true;
                    // The futures combo is enabled only while its first entry is selected, so that
                    // choice is made and then locked.
                    cbFutures.SelectedIndex = 0;
                    cbFutures.Enabled = false;

                    cbOption.Text = string.Empty;
                    cbOptYM.Text = string.Empty;

                    cbOption.Items.Clear();
                    cbOptYM.Items.Clear();
                    cbOption.Items.AddRange(opt.ToArray());
                    // Options are listed but left unselected and disabled until the "Subscribe"
                    // message enables them.
                    cbOption.SelectedIndex = -1;
                    cbOptYM.SelectedIndex = -1;

                    btnReport.Enabled = true;
                    btnReHold.Enabled = true;

                    // isContract marks that the contract lists are filled.
                    isContract = true;

                    Log("交易商品下載完成");
                    break;

                case "Subscribe":
                    // The base prices are read for the current futKey; this also seeds the last
                    // bid, ask and price before any live quote arrives.
                    BasicPrice basicPrice = MdcDetail.MdcGetPreClose(futKey);

                    preClose = basicPrice.PreClose;
                    lastBid = basicPrice.PreUpper;
                    lastAsk = basicPrice.PreLower;
                    lastPrice = basicPrice.PreClose;
                    cbOption.Enabled = true;
                    cbOptYM.Enabled = true;
                    isSubscribe = true;
                    break;

                case "OnQuotationResponse":
                    // Only the text after the first "OnQuotationResponse:" is written; any later
                    // colons are kept.
                    WriteLog(msg.Substring(msgParts[0].Length + 1));
                    break;

                default:
                    if (!msg.Contains("MA002")) { Log(msg); }
                    break;
            }
        }

        /// <summary>
        /// Async void: loads the depth for key on a pool thread and processes it on another; a null
        /// result is dropped, and the caller cannot await or catch either step.
        /// </summary>
        public async void DealDepthStatus(string key)
        {
            JsonDepth js = await Task.Run(() => { return MdcDetail.MdcGetDepth(key); });
            if (js != null)
            {
                await Task.Run(() => { ProcessDepth(js); });
            }
        }
    }
}
