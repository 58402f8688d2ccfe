/*
 * Handles the trading form's control events: setting the exit time, connecting, choosing futures
 * and option contracts, picking a covered-strategy type, starting a strategy, changing its profit
 * and loss limits, and folding panels away. Contract choices come from contractList codes split on
 * '.': two-part codes are futures (commodity.month), and four-part codes are options, with the
 * strike at index 1, the month at index 2 and "C" or "P" at index 3. The handlers share form
 * fields such as futKey, optKey, optSubList, coveredStatus, canExecute, isExistStrategy,
 * is_RunPrtLos and coveredStrategyList. Slow work goes to MdcDetail and DataCollation through
 * Task.Run. btnCoveredExecute_Click fills coveredStrategyList, which the run/stop, release and
 * profit/loss handlers then work on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using System.Security.Policy;
using System.Security.Cryptography;
using HtmlAgilityPack;
using System.Runtime.Remoting.Channels;
using WebSocket4Net;
using Newtonsoft.Json;
using System.Data.SQLite;
using RemoteEncrypt;
using MdcCSApi;
using System.Runtime.InteropServices.ComTypes;
using System.Timers;

namespace CoveredTrader
{
    public partial class CoveredTrader : Form
    {
        #region Desginer

        #region Parameter
        #endregion Parameter

        #region Control Event

        /// <summary>
        /// Puts the picked time of day on currentDateTime's date and compares it with initalHour on
        /// that date. A time before the rollover goes to the next day. Example with initalHour 15:
        /// picking 05:00 gives tomorrow 05:00, and picking 15:30 stays today.
        /// </summary>
        private void dtExitTime_ValueChanged(object sender, EventArgs e)
        {
            DateTime pickedTime = currentDateTime.Date + dtExitTime.Value.TimeOfDay;
            DateTime rolloverTime = new DateTime(currentDateTime.Year, currentDateTime.Month, currentDateTime.Day, initalHour, 0, 0);

            initalExitTime = (DateTime.Compare(pickedTime, rolloverTime) < 0) ? pickedTime.AddDays(1) : pickedTime;
        }
        private void btnLink_Click(object sender, EventArgs e)
        {
            link();
        }
        private void btnLogin_Click(object sender, EventArgs e)
        {
            login();
        }
        private void btnDislink_Click(object sender, EventArgs e)
        {
            // Disabling the button first means it cannot be clicked again while disLink runs.
            btnDislink.Enabled = false;
            disLink();
        }
        /// <summary>
        /// CheckedChanged fires for the button being cleared as well as the one being set, so the
        /// Checked test lets only the newly chosen level act.
        /// </summary>
        private void rbOpt50_CheckedChanged(object sender, EventArgs e)
        {
            if (rbOpt50.Checked)
            {
                setupExeLevel = 50;
                // Clears fixprice and evenprice for the new level and redraws the depth grid
                // around lastPrice. The redraw happens only after contracts are loaded, because
                // SetDepthGrid is skipped while contractList is empty.
                fixprice = string.Empty;
                evenprice = string.Empty;
                if (contractList.Count != 0)
                {
                    SetDepthGrid(lastPrice);
                }
            }
        }
        private void rbOpt100_CheckedChanged(object sender, EventArgs e)
        {
            if (rbOpt100.Checked)
            {
                setupExeLevel = 100;
                fixprice = string.Empty;
                evenprice = string.Empty;
                if (contractList.Count != 0)
                {
                    SetDepthGrid(lastPrice);
                }
            }
        }
        /// <summary>
        /// Rebuilds the month list when no future is selected yet, or when the commodity in the
        /// combo text (before the first space) differs from the commodity in futKey (before the
        /// '.'). Re-picking the same commodity keeps the current month list.
        /// </summary>
        private void cbFutures_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (futKey.Equals(string.Empty) || !cbFutures.Text.Split(' ')[0].Trim().Equals(futKey.Split('.')[0]))
            {
                if (cbFutYM.Items.Count != 0)
                {
                    cbFutYM.Items.Clear();
                }
                cbFutYM.Text = string.Empty;

                // Only two-part codes whose commodity matches are used, and their month part is
                // collected. Example: the text "ABC xyz" and code "ABC.07" add "07". The months
                // are sorted as text before they are shown.
                List<string> list = new List<string>();
                for (int i = 0; i < contractList.Count; i++)
                {
                    if (contractList[i].ContractCode.Split('.').Length == 2)
                    {
                        if (contractList[i].ContractCode.Split('.')[0].Trim().Equals(cbFutures.Text.Split(' ')[0].Trim()))
                        {
                            list.Add(contractList[i].ContractCode.Split('.')[1].Trim());
                        }
                    }
                }
                list.Sort();
                cbFutYM.Items.AddRange(list.ToArray());
            }
            // Takes focus off the combo box, so later key presses do not go to it.
            this.ActiveControl = null;
        }
        private void cbFutYM_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Acts only when the commodity.month key built from both combos differs from futKey,
            // so choosing the same month again does nothing.
            if (!string.Format("{0}.{1}", cbFutures.Text.Split(' ')[0].Trim(), cbFutYM.Text.Trim()).Equals(futKey))
            {
                futKey = string.Format("{0}.{1}", cbFutures.Text.Split(' ')[0].Trim(), cbFutYM.Text.Trim());
                // An exact ContractCode match is needed. Without one, futKey is reset to empty, so
                // the next commodity change rebuilds the month list whatever its value.
                if (!futKey.Equals(string.Empty) && contractList.Exists(p => p.ContractCode.Equals(futKey)))
                {
                    for (int i = 0; i < contractList.Count; i++)
                    {
                        if (contractList[i].ContractCode.Equals(futKey))
                        {
                            // The label shows the commodity name followed by the last two
                            // characters of the key.
                            lbFuturesCode.Text = $"{contractList[i].CommodityName} {futKey.Substring(futKey.Length - 2)}";
                        }
                    }
                    // Both views are cleared before the new quotation request starts, so data from
                    // the previous contract does not stay on screen.
                    clearPriceDivView();
                    clearFuturesView();
                    // The quotation request runs on a thread-pool task so the UI thread is not
                    // held. The lambda reads the futKey field when the task runs.
                    Task.Run(() => MdcDetail.MdcFutQuotation(futKey));
                }
                else
                {
                    futKey = string.Empty;

                    Log("查無期貨商品契約");
                }
            }
            this.ActiveControl = null;
        }
        /// <summary>
        /// The SelectedIndex test skips events raised when the selection is cleared. When the
        /// option commodity changes, the month list is rebuilt in the same way as for futures.
        /// </summary>
        private void cbOption_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cbOption.SelectedIndex != -1)
            {
                if (optKey.Equals(string.Empty) || !cbOption.Text.Split(' ')[0].Trim().Equals(optKey.Split('.')[0]))
                {
                    if (cbOptYM.Items.Count != 0)
                    {
                        cbOptYM.Items.Clear();
                    }
                    cbOptYM.Text = string.Empty;

                    List<string> list = new List<string>();
                    for (int i = 0; i < contractList.Count; i++)
                    {
                        // Option codes have four parts. Every strike and every C/P side of a month
                        // gives its own code, so a month (index 2) is added only if it is not
                        // already in the list.
                        if (contractList[i].ContractCode.Split('.').Length == 4)
                        {
                            if (contractList[i].ContractCode.Split('.')[0].Trim().Equals(cbOption.Text.Split(' ')[0].Trim()))
                            {
                                if (!list.Exists(p => p.Equals(contractList[i].ContractCode.Split('.')[2].Trim())))
                                {
                                    list.Add(contractList[i].ContractCode.Split('.')[2].Trim());
                                }
                            }
                        }
                    }
                    list.Sort();
                    cbOptYM.Items.AddRange(list.ToArray());
                }
            }
            this.ActiveControl = null;
        }
        /// <summary>
        /// Acts only on a real selection that changes the commodity.month option key.
        /// </summary>
        private void cbOptYM_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cbOptYM.SelectedIndex != -1)
            {
                if (!string.Format("{0}.{1}", cbOption.Text.Split(' ')[0].Trim(), cbOptYM.Text.Trim()).Equals(optKey))
                {
                    optKey = string.Format("{0}.{1}", cbOption.Text.Split(' ')[0].Trim(), cbOptYM.Text.Trim());
                    // The label takes the name of the first contract whose commodity part matches,
                    // then stops. Its suffix is the last two characters of optKey.
                    for (int i = 0; i < contractList.Count; i++)
                    {
                        if (contractList[i].ContractCode.Split('.')[0].Equals(optKey.Split('.')[0]))
                        {
                            lbOptionCode.Text = $"{contractList[i].CommodityName} {optKey.Substring(optKey.Length - 2)}";
                            break;
                        }
                    }
                    // The old option list is handed to MdcOptQuotation, which runs after it is
                    // replaced by an empty list, so the task takes the old list with it.
                    if (optSubList.Count != 0)
                    {
                        List<string> oldSubList = optSubList;
                        Task.Run(() => MdcDetail.MdcOptQuotation(oldSubList, true));
                    }
                    // A fresh empty list is assigned, so later additions do not touch the list the
                    // task was given.
                    optSubList = new List<string>();

                    //清空評價價格
                    is_Depth = false;

                    // After is_Depth is cleared, the depth grid is redrawn around preClose, not
                    // lastPrice.
                    SetDepthGrid(preClose);

                    //清空SRV
                    srv = 0;
                    // srv goes back to 0 and its label to "--" until a value is computed for the
                    // new month.
                    lbSRV.Text = "--";
                }
            }
            this.ActiveControl = null;
        }
        private void numShortTerm_ValueChanged(object sender, EventArgs e)
        {
            // NumericUpDown.Value is a decimal, so it is turned to text and parsed as int. The
            // value is then passed to updateAppSettings under the key "SetupShortTerm".
            setupShortTerm = int.Parse(numShortTerm.Value.ToString());

            updateAppSettings("SetupShortTerm", setupShortTerm.ToString());
        }
        private void numLongTerm_ValueChanged(object sender, EventArgs e)
        {
            // Same as the short-term handler, with the key "SetupLongTerm".
            setupLongTerm = int.Parse(numLongTerm.Value.ToString());

            updateAppSettings("SetupLongTerm", setupLongTerm.ToString());
        }
        private void lbResizeHeight_Click(object sender, EventArgs e)
        {
            // Each click raises rhcount, and resizeHeight acts on its parity, so clicks switch
            // between the open and folded layouts.
            rhcount++;

            resizeHeight(true);
        }
        private void btnRunStop_Click(object sender, EventArgs e)
        {
            // Pause and restart only change is_RunPrtLos while a strategy exists. The button reads
            // "暫停" while it runs and "重啟" while it is paused.
            if(coveredStrategyList.Count != 0)
            {
                is_RunPrtLos = !is_RunPrtLos;
                btnRunStop.Text = is_RunPrtLos ? "暫停" : "重啟";
            }
            else
            {
                ShowMessage("尚無執行中之組合交易");
            }
        }
        private void chkRelease_CheckedChanged(object sender, EventArgs e)
        {
            // The release button is usable only while the checkbox is ticked. It gets a bold
            // white-on-dark-blue look when enabled and a plain grey look when not. Together with
            // the dialog in the click handler, this makes release a two-step action.
            btnRelease.Enabled = chkRelease.Checked;
            btnRelease.BackColor = btnRelease.Enabled ? Color.DarkBlue : Color.WhiteSmoke;
            btnRelease.ForeColor = btnRelease.Enabled ? Color.White : Color.Black;
            btnRelease.Font = btnRelease.Enabled ? new Font("微軟正黑體", 9, FontStyle.Bold) : new Font("微軟正黑體", 9);
        }
        private async void btnRelease_Click(object sender, EventArgs e)
        {
            // Nothing happens unless the dialog returns OK.
            if (MessageBox.Show("解除策略會將已執行之商品平倉", "解除策略", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                string coveredCode = string.Empty;
                // The loop leaves coveredCode set to the code of the last entry in
                // coveredStrategyList, or empty if the list is empty.
                for (int i = 0; i < coveredStrategyList.Count; i++)
                {
                    coveredCode = coveredStrategyList[i].CoveredCode.Trim();
                }
                // The status record has empty date and time fields and memo "解除".
                ExecuteStatus executeStatus = new ExecuteStatus() { nDate = string.Empty, nTime = string.Empty, nCoveredCode = coveredCode, nReleaseTime = string.Empty, nMemo = "解除" };
                // Both calls are awaited in turn, so AllCoverExecute starts only after
                // StopCoveredStrategy has returned.
                await Task.Run(() => DataCollation.StopCoveredStrategy(executeStatus));
                await AllCoverExecute();
            }
        }
        private void cbCoveredType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Maps the type index to a status code: 0 gives "CL", 1 gives "CS", and 2 gives "ZL"
            // or "ZS" from cbZoneLS. If no zone side is chosen it gives empty, which blocks
            // execution. Each type also gets its own panel colour.
            switch (cbCoveredType.SelectedIndex)
            {
                case 0:
                    coveredStatus = "CL";
                    plExecute.BackColor = Color.MistyRose;
                    break;
                case 1:
                    coveredStatus = "CS";
                    plExecute.BackColor = Color.Honeydew;
                    break;
                case 2:
                    coveredStatus = cbZoneLS.SelectedIndex == 0 ? "ZL" : cbZoneLS.SelectedIndex == 1 ? "ZS" : string.Empty;
                    plExecute.BackColor = Color.LightCyan;
                    break;
            }
            // Changing the type drops any pending call/put modification.
            isCallModify = false;
            isPutModify = false;
            modifyCall = string.Empty;
            modifyPut = string.Empty;

            setExecuteColor();

            // The preview refreshes only while no strategy exists. It runs in the background once
            // both link and login have succeeded.
            is_ViewExecute = !isExistStrategy;

            if (is_Link && is_Login)
            {
                Task.Run(() => { viewCoveredExecute(); });
            }

            // The zone side combo is usable only for type 2.
            cbZoneLS.Enabled = cbCoveredType.SelectedIndex == 2;

            // Execution needs a status code and a non-zero quantity. Example: type 0 with quantity
            // 0 leaves the button disabled.
            canExecute = !coveredStatus.Equals(string.Empty) && numExecutePlus.Value != 0;

            btnCoveredExecute.Enabled = canExecute;

            // Passing false recolours and lays out the width toggle for the new type without
            // changing the form size.
            resizeWidth(false);
        }
        private void cbZoneLS_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The status is derived from the zone side only when type 2 is active. Under the other
            // types, the modification reset and the canExecute check still run with the current
            // coveredStatus.
            if (cbCoveredType.SelectedIndex == 2)
            {
                coveredStatus = cbZoneLS.SelectedIndex == 0 ? "ZL" : cbZoneLS.SelectedIndex == 1 ? "ZS" : string.Empty;

                setExecuteColor();

                is_ViewExecute = !isExistStrategy;

                if (is_Link && is_Login)
                {
                    Task.Run(() => { viewCoveredExecute(); });
                }
            }
            isCallModify = false;
            isPutModify = false;
            modifyCall = string.Empty;
            modifyPut = string.Empty;

            canExecute = !coveredStatus.Equals(string.Empty) && numExecutePlus.Value != 0;

            btnCoveredExecute.Enabled = canExecute;
        }
        private void numExecutePlus_ValueChanged(object sender, EventArgs e)
        {

            // Quantity changes update the button and preview only after a type has produced a
            // status code. The modification fields are reset either way.
            if (!coveredStatus.Equals(string.Empty))
            {
                canExecute = !coveredStatus.Equals(string.Empty) && numExecutePlus.Value != 0;

                btnCoveredExecute.Enabled = canExecute;

                setExecuteColor();

                // The preview needs a type and is refreshed only when no strategy is running.
                is_ViewExecute = !coveredStatus.Equals(string.Empty) && !isExistStrategy;

                if (is_Link && is_Login)
                {
                    Task.Run(() => { viewCoveredExecute(); });
                }
            }
            isCallModify = false;
            isPutModify = false;
            modifyCall = string.Empty;
            modifyPut = string.Empty;
        }
        private void setExecuteColor()
        {
            // Styles the execute button from canExecute. Text is red for type 0, or type 2 with
            // zone index 0, and green for type 1, or type 2 with zone index 1. It is bold on white
            // when executable and plain black on light grey otherwise.
            btnCoveredExecute.BackColor = canExecute ? Color.White : Color.WhiteSmoke; 
            btnCoveredExecute.ForeColor = (canExecute && cbCoveredType.SelectedIndex == 0) ? Color.Red :
                                          (canExecute && cbCoveredType.SelectedIndex == 1) ? Color.Green :
                                          (canExecute && cbCoveredType.SelectedIndex == 2 && cbZoneLS.SelectedIndex == 0) ? Color.Red :
                                          (canExecute && cbCoveredType.SelectedIndex == 2 && cbZoneLS.SelectedIndex == 1) ? Color.Green : Color.Black;
            btnCoveredExecute.Font = canExecute ? new Font("微軟正黑體", 9, FontStyle.Bold) : new Font("微軟正黑體", 9);
        }
        private async void btnCoveredExecute_Click(object sender, EventArgs e)
        {
            // Checks in order: market running (isRunTime), no strategy already running, strikes
            // loaded, and then the touch price. Each failure shows its own message.
            if (isRunTime)
            {
                if (coveredStrategyList.Count == 0)
                {
                    if(viewStrikeList.Count != 0)
                    {
                        // A touch price of 0 skips the range check. Any other value must lie
                        // between the first and last entries of viewStrikeList. Example: strikes
                        // 20000 to 21000 accept 20500 and reject 19900.
                        if (int.Parse(numTouchPrice.Value.ToString()) == 0 || (int.Parse(numTouchPrice.Value.ToString()) >= viewStrikeList[0] && int.Parse(numTouchPrice.Value.ToString()) <= viewStrikeList[viewStrikeList.Count - 1]))
                        {
                            txProLos.Text = string.Empty;

                            // One GUID, as 32 hex digits with no hyphens, is shared by every row
                            // of this strategy.
                            string coveredCode = Guid.NewGuid().ToString("N");

                            int setupProfit = 0;
                            int setupLoss = 0;
                            // TryParse leaves 0 on bad text, so blank or non-numeric limits fail
                            // the check below. Profit must be positive and loss negative, e.g.
                            // 3000 and -2000.
                            int.TryParse(txProfit.Text, out setupProfit);
                            int.TryParse(txLoss.Text, out setupLoss);
                            if (setupProfit > 0 && setupLoss < 0)
                            {
                                foreach (DataGridViewRow row in coveredGridView.Rows)
                                {
                                    // Rows become strategy entries only when contract, side,
                                    // entrustdeal and guid are all set and the contract text is
                                    // not empty.
                                    if (row.Cells["contract"].Value != null && row.Cells["side"].Value != null && row.Cells["entrustdeal"].Value != null && row.Cells["guid"].Value != null)
                                    {
                                        if (!string.IsNullOrEmpty(row.Cells["contract"].Value.ToString()))
                                        {
                                            CoveredStrategy cs = new CoveredStrategy
                                            {
                                                CoveredCode = coveredCode,
                                                ContractCode = row.Cells["contract"].Value.ToString(),
                                                Side = int.Parse(row.Cells["side"].Value.ToString()),
                                                EntrustDeal = double.Parse(row.Cells["entrustdeal"].Value.ToString()),
                                                Guid = row.Cells["guid"].Value.ToString(),
                                                DealTime = string.Empty,
                                                SetupProfit = setupProfit,
                                                SetupLoss = setupLoss
                                            };
                                            coveredStrategyList.Add(cs);
                                        }
                                    }
                                }

                                if (coveredStrategyList.Count != 0)
                                {
                                    // isExistStrategy is set before the background work starts, so
                                    // later type and quantity changes stop refreshing the preview.
                                    isExistStrategy = true;

                                    // The start record takes its date as yyyyMMdd and its time as
                                    // HHmmss from currentDateTime.
                                    ExecuteStatus executeStatus = new ExecuteStatus() { nDate = currentDateTime.ToString("yyyyMMdd"), nTime = currentDateTime.ToString("HHmmss"), nCoveredCode = coveredCode, nReleaseTime = string.Empty, nMemo = string.Empty };

                                    is_RunPrtLos = true;

                                    // The local function keeps ReviseCoveredStrategy before
                                    // runExecute on the same background thread. The await resumes
                                    // this handler after both finish.
                                    void runExe()
                                    {
                                        DataCollation.ReviseCoveredStrategy(true, executeStatus, coveredStrategyList, new List<string>());

                                        runExecute();
                                    }
                                    await Task.Run(() => runExe());
                                }
                                else
                                {
                                    ShowMessage("查無選擇之組合策略");
                                }
                            }
                            else
                            {
                                ShowMessage("組合策略之停損停利設定無效");
                            }
                        }
                        else
                        {
                            ShowMessage("觸價價格設定不在當前選擇權履約價區間");
                        }
                    }
                    else
                    {
                        ShowMessage("選擇權履約價區間尚未讀取，無法執行");
                    }
                }
                else
                {
                    ShowMessage("已有執行之組合交易，無法再新增執行");
                }
            }
            else
            {
                ShowMessage("期交所尚未開盤，無法執行");
            }
        }
        private async void btnSetupProLos_Click(object sender, EventArgs e)
        {
            try
            {
                int executecount = 0;
                // Grid cells must be read on the UI thread, so the count runs inside Invoke even
                // though it is started from Task.Run.
                await Task.Run(() =>
                {
                    coveredGridView.Invoke(new Action(() =>
                    {
                        foreach (DataGridViewRow row in coveredGridView.Rows)
                        {
                            // A row counts as executed when its contract is non-empty, exists in
                            // contractList, and has a non-empty dealtime.
                            if (!string.IsNullOrEmpty(row.Cells["contract"].Value.ToString().Trim()) && contractList.Exists(p => p.ContractCode.Equals(row.Cells["contract"].Value.ToString().Trim()) && !string.IsNullOrEmpty(row.Cells["dealtime"].Value.ToString().Trim())))
                            {
                                executecount++;
                            }
                        }
                    }));
                });

                // Changing limits needs a strategy and at least one executed row. The current
                // profit or loss is read as an integer from txProLos.
                if (coveredStrategyList.Count == 0 || executecount == 0)
                {
                    ShowMessage("尚未有已執行之組合交易");
                }
                else
                {
                    int proloscount = 0;
                    if (int.TryParse(txProLos?.Text ?? string.Empty, out proloscount))
                    {
                        int setupProLos = 0;
                        if (int.TryParse(txSetupProLos?.Text ?? string.Empty, out setupProLos))
                        {
                            switch (cbSetupProLos.SelectedIndex)
                            {
                                case 0: //停利
                                    // Take-profit must be above the current result. Example: with
                                    // a current result of 300, 500 is accepted and 200 is
                                    // rejected.
                                    if (setupProLos <= proloscount)
                                    {
                                        ShowMessage("停利須設定大於當前損益之數字");
                                    }
                                    else
                                    {
                                        // The new value goes to the text box and to every strategy
                                        // entry, and then RunModifyStrategy is awaited in the
                                        // background.
                                        txProfit.Text = setupProLos.ToString();
                                        for (int i = 0; i < coveredStrategyList.Count; i++)
                                        {
                                            coveredStrategyList[i].SetupProfit = setupProLos;
                                        }
                                        await Task.Run(() => DataCollation.RunModifyStrategy(coveredStrategyList));
                                    }
                                    break;
                                case 1://停損
                                    // Stop-loss must be below the current result and not below
                                    // initalMinLoss. Example: current -100 and minimum -3000
                                    // accept -2000 and reject both 0 and -5000.
                                    if (setupProLos >= proloscount)
                                    {
                                        ShowMessage("停損須設定小於當前損益之數字");
                                    }
                                    else if (setupProLos < initalMinLoss)
                                    {
                                        ShowMessage($"停損須設定不小於 {initalMinLoss} 之數字");
                                    }
                                    else
                                    {
                                        txLoss.Text = setupProLos.ToString();
                                        for (int i = 0; i < coveredStrategyList.Count; i++)
                                        {
                                            coveredStrategyList[i].SetupLoss = setupProLos;
                                        }
                                        await Task.Run(() => DataCollation.RunModifyStrategy(coveredStrategyList));
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            ShowMessage("停損停利設定須為正負值整數");
                        }
                    }
                    else
                    {
                        ShowMessage("當前損益數值尚未產生，無法設定");
                    }
                }
                // The input box is cleared after every check, whether it passed or failed.
                // Exceptions are caught and logged with the handler's name.
                txSetupProLos.Text = string.Empty;
            }
            catch (Exception ex)
            {
                Log($"btnSetupProLos: {ex.Message}");
            }
        }
        private void lbInitP_Click(object sender, EventArgs e)
        {
            // The first pass finds the call and put strikes among the four-part option codes. A
            // later row overwrites an earlier one of the same side.
            double callStrike = 0;
            double putStrike = 0;
            for (int i = 0; i < coveredGridView.Rows.Count; i++)
            {
                if (!string.IsNullOrEmpty(coveredGridView.Rows[i].Cells["contract"].Value.ToString()))
                {
                    string[] codeParts = coveredGridView.Rows[i].Cells["contract"].Value.ToString().Split('.');
                    if (codeParts.Length == 4)
                    {
                        if (codeParts[3].Equals("C")) callStrike = double.Parse(codeParts[1]);
                        if (codeParts[3].Equals("P")) putStrike = double.Parse(codeParts[1]);
                    }
                }
            }

            double lossAdj = 0;
            double profitAdj = 0;
            // Each option row adds its entrustDeal times 50 to the profit figure. Each other row
            // with side above zero adds (callStrike minus price) times 10, and with side below
            // zero adds (price minus putStrike) times 10, if that strike was found. Example:
            // option at 80 plus long row at 19900 with call 20000 gives 4000 + 1000 = 5000.
            for (int i = 0; i < coveredGridView.Rows.Count; i++)
            {
                if (!string.IsNullOrEmpty(coveredGridView.Rows[i].Cells["contract"].Value.ToString()))
                {
                    string[] codeParts = coveredGridView.Rows[i].Cells["contract"].Value.ToString().Split('.');
                    double entrustDeal = double.Parse(coveredGridView.Rows[i].Cells["entrustDeal"].Value.ToString());
                    int side = int.Parse(coveredGridView.Rows[i].Cells["side"].Value.ToString());
                    if (codeParts.Length == 4)
                    {
                        lossAdj += entrustDeal * -50;
                        profitAdj += entrustDeal * 50;
                    }
                    else
                    {
                        if (side > 0 && callStrike != 0) profitAdj += (callStrike - entrustDeal) * 10;
                        if (side < 0 && putStrike != 0) profitAdj += (entrustDeal - putStrike) * 10;
                    }
                }
            }

            // A non-zero result is rounded into txProfit, copied to every strategy entry and sent
            // to RunModifyStrategy without waiting. A zero result clears the box.
            if (profitAdj != 0)
            {
                txProfit.Text = Math.Round(profitAdj).ToString();

                for (int i = 0; i < coveredStrategyList.Count; i++)
                {
                    coveredStrategyList[i].SetupProfit = int.Parse(txProfit.Text);
                }
                Task.Run(() => DataCollation.RunModifyStrategy(coveredStrategyList));
            }
            else
            {
                txProfit.Text = string.Empty;
            }
        }
        /// <summary>
        /// Uses the same two passes as lbInitP_Click, but applies the loss figure. Each option row
        /// adds its entrustDeal times -50, and the other rows do not change it. Example: options at
        /// 80 and 60 give -7000.
        /// </summary>
        private void lbInitL_Click(object sender, EventArgs e)
        {
            double callStrike = 0;
            double putStrike = 0;
            for (int i = 0; i < coveredGridView.Rows.Count; i++)
            {
                if (!string.IsNullOrEmpty(coveredGridView.Rows[i].Cells["contract"].Value.ToString()))
                {
                    string[] codeParts = coveredGridView.Rows[i].Cells["contract"].Value.ToString().Split('.');
                    if (codeParts.Length == 4)
                    {
                        if (codeParts[3].Equals("C")) callStrike = double.Parse(codeParts[1]);
                        if (codeParts[3].Equals("P")) putStrike = double.Parse(codeParts[1]);
                    }
                }
            }

            double lossAdj = 0;
            double profitAdj = 0;
            for (int i = 0; i < coveredGridView.Rows.Count; i++)
            {
                if (!string.IsNullOrEmpty(coveredGridView.Rows[i].Cells["contract"].Value.ToString()))
                {
                    string[] codeParts = coveredGridView.Rows[i].Cells["contract"].Value.ToString().Split('.');
                    double entrustDeal = double.Parse(coveredGridView.Rows[i].Cells["entrustDeal"].Value.ToString());
                    int side = int.Parse(coveredGridView.Rows[i].Cells["side"].Value.ToString());
                    if (codeParts.Length == 4)
                    {
                        lossAdj += entrustDeal * -50;
                        profitAdj += entrustDeal * 50;
                    }
                    else
                    {
                        if (side > 0 && callStrike != 0) profitAdj += (callStrike - entrustDeal) * 10;
                        if (side < 0 && putStrike != 0) profitAdj += (entrustDeal - putStrike) * 10;
                    }
                }
            }

            // A non-zero loss is rounded into txLoss, copied to every strategy entry and sent to
            // RunModifyStrategy in the background. Zero clears the box.
            if (lossAdj != 0)
            {
                txLoss.Text = Math.Round(lossAdj).ToString();

                for (int i = 0; i < coveredStrategyList.Count; i++)
                {
                    coveredStrategyList[i].SetupLoss = int.Parse(txLoss.Text);
                }
                
                Task.Run(() => DataCollation.RunModifyStrategy(coveredStrategyList));
            }
            else
            {
                txLoss.Text = string.Empty;
            }
        }
        private void lbResizeWidth_Click(object sender, EventArgs e)
        {
            // Raises rwcount, and resizeWidth acts on its parity, so each click switches the side
            // viewer between shown and hidden.
            rwcount++;

            resizeWidth(true);
        }
        private void resizeHeight(bool resize)
        {
            // An even count shows the option panel at its base height plus scaleY and the "▲"
            // arrow. An odd count folds it to zero height with "▼". When resize is true the form
            // size is also set, with a fixed height of 467 when folded.
            switch (rhcount % 2)
            {
                case 0:
                    lbResizeHeight.Text = "▲";
                    plOption.Height = (int)(plOptionHeight + scaleY);
                    if (resize)
                    {
                        Size = new Size((int)(scaleX + X), (int)Y);
                    }
                    break;
                case 1:
                    lbResizeHeight.Text = "▼";
                    plOption.Height = 0;
                    if (resize)
                    {
                        Size = new Size((int)(scaleX + X), 467);
                    }
                    break;
            }
        }
        private void resizeWidth(bool resize)
        {
            // An even count shows tcViewer at its base width plus scaleX and rotates the label to
            // 270. An odd count hides the viewer, rotates the label to 90, and fixes the form
            // width at 625 when resizing. The label's colour follows the covered type as the
            // execute panel does.
            switch (rwcount % 2)
            {
                case 0:
                    lbResizeWidth.RotateAngle = 270;
                    lbResizeWidth.Location = new Point(301, 20);
                    lbResizeWidth.BackColor = cbCoveredType.SelectedIndex == 0 ? Color.MistyRose :
                                    cbCoveredType.SelectedIndex == 1 ? Color.Honeydew :
                                    cbCoveredType.SelectedIndex == 2 ? Color.LightCyan : Color.LightGray;
                    tcViewer.Width = (int)(tcViewerWidth + scaleX);
                    if (resize)
                    {
                        Size = new Size((int)(X), (int)(scaleY + Y));
                    }
                    break;
                case 1:
                    lbResizeWidth.RotateAngle = 90;
                    lbResizeWidth.Location = new Point(295, 21);
                    lbResizeWidth.BackColor = cbCoveredType.SelectedIndex == 0 ? Color.MistyRose :
                                    cbCoveredType.SelectedIndex == 1 ? Color.Honeydew :
                                    cbCoveredType.SelectedIndex == 2 ? Color.LightCyan : Color.LightGray;
                    tcViewer.Width = 0;
                    if (resize)
                    {
                        Size = new Size(625, (int)(scaleY + Y));
                    }
                    break;
            }
            // Invalidate makes the label repaint with its new angle and colour.
            lbResizeWidth.Invalidate();
        }
        #endregion Control Event

        #endregion Desginer
    }
}
