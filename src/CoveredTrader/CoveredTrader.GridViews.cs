/*
 * Drives the form's grids for a covered-option combination. setDepthGrid builds a strike ladder
 * from contractList for the series named by optKey, keeps optSubList in step with the visible
 * strikes and highlights the strike nearest below lastPrice. Clicks on the ladder then swap a
 * strike into the call or put code shown in coveredGridView, within bounds taken from the futures
 * rows' prices. Order reports and holdings arrive through ViewReportGrid and ViewHoldGrid, which
 * queue them for a background worker; the worker merges them into dicOrderReport or holdStatusList
 * and marshals the grid update to the UI thread. Buttons in those grids send a cancel or an
 * offsetting cover order through LANMEVIKProcess.
 */
using OpenQA.Selenium;
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Threading.Tasks;
using HtmlAgilityPack;
using System.Data.SQLite;
using WebSocket4Net;
using Newtonsoft.Json;

namespace CoveredTrader
{
    public partial class CoveredTrader : Form
    {
        #region ESC局部方法
        /// <summary>
        /// Rebuilds the option strike ladder around cp. It collects the distinct strikes of
        /// contracts in the selected series, picks a window of up to 2 * halfRow of them and writes
        /// them into the grid, highest first. It then brings optSubList in line with the window and
        /// highlights the strike nearest below lastPrice. fixprice is left holding that strike for
        /// the header click handler.
        /// </summary>
        private void setDepthGrid(double cp)
        {
            clearOptionView();
            // depthViewList is rebuilt from scratch on every call, so strikes from an earlier
            // series do not linger.
            depthViewList = new List<int>();
            for (int i = 0; i < contractList.Count; i++)
            {
                string[] splitContent = contractList[i].ContractCode.Split('.');

                // A code qualifies when it has four dot-separated parts, its first part equals the
                // first part of optKey, its third part equals the second part of optKey, and its
                // strike is a multiple of setupExeLevel. For example, with optKey "A.M" and
                // setupExeLevel 100, "A.17000.M.C" qualifies and "A.17050.M.C" does not, since
                // 17050 % 100 is 50.
                if (splitContent.Length == 4 &&
                splitContent[0].Equals(optKey.Split('.')[0]) &&
                splitContent[2].Equals(optKey.Split('.')[1]) && (int.Parse(splitContent[1]) % setupExeLevel) == 0)
                {
                    int strike = 0;
                    int.TryParse(contractList[i].ContractCode.Split('.')[1], out strike);
                    // Calls and puts share strikes, so the Exists check keeps each strike once; a
                    // strike of 0 or one that fails to parse is skipped.
                    if (strike != 0 && !depthViewList.Exists(p => p.Equals(strike)))
                    {
                        depthViewList.Add(strike);
                    }
                }
            }
            // Sorted ascending, so the search below can compare each strike with its lower
            // neighbour.
            depthViewList.Sort();
            int atm = -1;
            // Starts at 1 and looks for the first strike at or above cp whose lower neighbour is
            // below it. If cp is at or below the lowest strike or above the highest, atm stays -1,
            // viewStrikeList stays empty and no ladder rows are written. Example: strikes 16900,
            // 17000, 17100 and cp 16950 give atm 1.
            for (int j = 1; j < depthViewList.Count; j++)
            {
                if (depthViewList[j] >= cp && depthViewList[j - 1] < cp)
                {
                    atm = j;
                    break;
                }
            }
            // viewStrikeList is replaced on each call; when it stays empty the highlight block
            // further down is skipped.
            viewStrikeList = new List<int>();
            if (atm != -1)
            {
                // The window covers halfRow strikes below the first strike at or above cp and
                // halfRow - 1 above it. When cp lies within halfRow strikes of either end, the
                // window is moved inside the list, so it still fills the ladder if it can.
                int firstRow = Math.Max(0, Math.Min(atm - halfRow, depthViewList.Count - 2 * halfRow));
                // Worked example with halfRow 5 and 30 strikes: atm 3 gives firstRow max(0,
                // min(-2, 20)) = 0, rows 0 to 9; atm 28 gives min(23, 20) = 20, rows 20 to 29; atm
                // 12 gives 7, rows 7 to 16. With fewer than 2 * halfRow strikes, firstRow is 0 and
                // the Math.Min bound stops at the end of the list.
                for (int k = firstRow; k < Math.Min(depthViewList.Count, firstRow + 2 * halfRow); k++)
                {
                    viewStrikeList.Add(depthViewList[k]);
                    // The inner scan runs after each strike is added, so it adds to optSubList
                    // every call and put in the series whose strike is already in the window;
                    // codes already present are not added twice.
                    for (int y = 0; y < contractList.Count; y++)
                    {
                        if (contractList[y].ContractCode.Split('.').Length == 4 &&
                        contractList[y].ContractCode.Split('.')[0].Equals(optKey.Split('.')[0]) &&
                        contractList[y].ContractCode.Split('.')[2].Equals(optKey.Split('.')[1]) &&
                        viewStrikeList.Exists(p => p.Equals(int.Parse(contractList[y].ContractCode.Split('.')[1]))) &&
                        !optSubList.Exists(p => p.Equals(contractList[y].ContractCode)))
                        {
                            optSubList.Add(contractList[y].ContractCode);
                        }
                    }
                }
            }
            // Row 0 gets the highest strike and the last filled row the lowest, so higher strikes
            // sit at the top. The grid must already have at least viewStrikeList.Count rows.
            for (int l = 0; l < viewStrikeList.Count; l++)
            {
                optionGridView.Rows[l].Cells["strikeprice"].Value = viewStrikeList[viewStrikeList.Count - 1 - l];
            }
            // Skipped when optSubList is empty, so no quotation call is made for an empty list.
            if (optSubList.Count != 0)
            {
                List<string> tempUnsubList = new List<string>();
                for (int l = 0; l < optSubList.Count; l++)
                {
                    // Codes from the same series whose strike has left the window move to
                    // tempUnsubList. Codes of other series are kept in optSubList.
                    if (optSubList[l].Split('.').Length == 4 &&
                        optSubList[l].Split('.')[0].Equals(optKey.Split('.')[0]) &&
                        optSubList[l].Split('.')[2].Equals(optKey.Split('.')[1]) &&
                        !viewStrikeList.Exists(p => p.Equals(int.Parse(optSubList[l].Split('.')[1]))))
                    {
                        tempUnsubList.Add(optSubList[l]);
                        optSubList.Remove(optSubList[l]);
                        // Removing shifts the next element into index l, so l is stepped back to
                        // test that element too.
                        l--;
                    }
                }
                if (tempUnsubList.Count != 0)
                {
                    // Dropped codes are passed with true and the remaining list with false. Both
                    // calls run on pool threads and are not awaited, so the highlighting below
                    // does not wait for them.
                    Task.Run(() => MdcDetail.MdcOptQuotation(tempUnsubList, true));
                }
                Task.Run(() => MdcDetail.MdcOptQuotation(optSubList, false));
            }

            if (viewStrikeList.Count != 0)
            {
                // atmx and vatm default to the lowest shown strike, which stays chosen when
                // lastPrice is below every strike in the window.
                int atmx = 0;
                string vatm = viewStrikeList[0].ToString();
                for (int l = 0; l < viewStrikeList.Count; l++)
                {
                    // Picks the last strike at or below lastPrice: either the next strike is above
                    // it, or this is the highest one. The window was placed around cp, while this
                    // choice uses lastPrice. Example: strikes 16900, 17000, 17100 and lastPrice
                    // 17050 give atmx 1 and vatm "17000".
                    if (viewStrikeList[l] <= lastPrice && (l == viewStrikeList.Count - 1 || viewStrikeList[l + 1] > lastPrice))
                    {
                        atmx = l;
                        vatm = viewStrikeList[l].ToString();
                        break;
                    }
                }

                // Compared as text against vatm; the matching row turns Wheat, and the rest take
                // the background for the current is_PriceRoll mode.
                foreach (DataGridViewRow dgv in optionGridView.Rows)
                {
                    if (dgv.Cells["strikeprice"].Value.ToString().Equals(vatm))
                    {
                        dgv.Cells["strikeprice"].Style.BackColor = Color.Wheat;
                        if (is_PriceRoll)
                        {
                            // pageScrollingRowIndex is the number of rows that fit in the panel
                            // after 30 pixels are set aside, rounded up. Example: panel height 255
                            // and rowheight 25 give ceiling(225 / 25) = 9.
                            int pageScrollingRowIndex = (int)Math.Ceiling((plOptionGrid.Height - 30) * 1d / rowheight);
                            // The first visible row is setupGridRow - atmx - half a page, kept
                            // between 0 and setupGridRow - page - 1. Example: setupGridRow 20,
                            // atmx 7 and 9 visible rows give max(0, 20 - 7 - 4) = 9, then min(9,
                            // 10) = 9, then max(9, 0) = 9.
                            optionGridView.FirstDisplayedScrollingRowIndex = Math.Max(Math.Min(Math.Max(0, setupGridRow - atmx - ((int)(pageScrollingRowIndex * 0.5))), setupGridRow - pageScrollingRowIndex - 1), 0);
                        }
                    }
                    else
                    {
                        dgv.Cells["strikeprice"].Style.BackColor = is_PriceRoll ? Color.Ivory : Color.WhiteSmoke;
                    }
                }
                // fixprice keeps the highlighted strike so optionGridView_ColumnHeaderMouseClick
                // can repaint it after the colour mode changes.
                fixprice = vatm;
            }
            optionGridView.ClearSelection();
            is_Depth = true;
        }
        #endregion

        #region Grid局部方法
        /// <summary>
        /// Clicks on these grids only clear the selection, so no row stays highlighted.
        /// </summary>
        private void futuresGridView_CellClick(object sender, DataGridViewCellEventArgs e) 
            => futuresGridView.ClearSelection();
        private void coveredGridView_CellClick(object sender, DataGridViewCellEventArgs e) 
            => coveredGridView.ClearSelection();

        /// <summary>
        /// The column 5 header toggles is_PriceRoll. That flag decides whether setDepthGrid scrolls
        /// to the highlighted strike and which background the other strike cells use. The Wheat row
        /// is found again through fixprice, so it keeps its colour after the toggle.
        /// </summary>
        private void optionGridView_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex == 5)
            {
                is_PriceRoll = !is_PriceRoll;
                optionGridView.Columns[e.ColumnIndex].HeaderCell.Style.BackColor = is_PriceRoll ? Color.Ivory : Color.WhiteSmoke;
                foreach (DataGridViewRow dgv in optionGridView.Rows)
                {
                    if (dgv.Cells["strikeprice"].Value.ToString().Equals(fixprice))
                    {
                        dgv.Cells["strikeprice"].Style.BackColor = Color.Wheat;
                    }
                    else
                    {
                        dgv.Cells["strikeprice"].Style.BackColor = is_PriceRoll ? Color.Ivory : Color.WhiteSmoke;
                    }
                }
            }
            optionGridView.ClearSelection();
        }

        /// <summary>
        /// Clicking the call or put cell of a ladder row swaps that strike into the covered
        /// combination's call or put code. Nothing changes while isExecute is set or when optKey is
        /// empty; both cases show a message instead.
        /// </summary>
        private void optionGridView_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks arrive with RowIndex -1; they skip all checks and only clear the
            // selection.
            if (e.RowIndex != -1)
            {
                if (!isExecute)
                {
                    if (!optKey.Equals(string.Empty))
                    {
                        if (e.ColumnIndex == 4)// call
                        {
                            // Uses the first covered row whose code has four parts and ends in
                            // "C"; without such a row, the click does nothing.
                            int callRowIndex = -1;
                            string[] callCodeParts = null;
                            for (int i = 0; i < coveredGridView.Rows.Count; i++)
                            {
                                string code = coveredGridView.Rows[i].Cells["contract"].Value.ToString();
                                if (code.Split('.').Length == 4 && code.Split('.')[3].Equals("C"))
                                {
                                    callRowIndex = i;
                                    callCodeParts = coveredGridView.Rows[i].Cells["contract"].Value.ToString().Split('.');
                                    break;
                                }
                            }
                            if (callRowIndex != -1 && callCodeParts != null)
                            {
                                // max_fut stays 0 when no futures row has a price that parses, and
                                // then any strike is accepted. Example: a price of 17012 with
                                // setupFuturesGap 100 and setupExeLevel 50 gives ceiling(17112 /
                                // 50) = 343, times 50 = 17150.
                                int max_fut = 0;
                                foreach (DataGridViewRow dgv in coveredGridView.Rows)
                                {
                                    // Two-part codes are futures rows. The floor is the highest
                                    // of their rounded prices.
                                    if (dgv.Cells["contract"].Value != null && dgv.Cells["contract"].Value.ToString().Split('.').Length == 2)
                                    {
                                        double fut = 0;
                                        if (double.TryParse(dgv.Cells["entrustdeal"].Value.ToString(), out fut))
                                        {
                                            max_fut = Math.Max(max_fut, (int)Math.Ceiling((fut + setupFuturesGap) / setupExeLevel) * setupExeLevel);
                                        }
                                    }
                                }
                                // The strike is read from the clicked row's strikeprice cell, so
                                // that cell must hold an integer.
                                int callstrike = int.Parse(optionGridView.Rows[e.RowIndex].Cells["strikeprice"].Value.ToString());
                                if (callstrike < max_fut)
                                {
                                    ShowMessage(string.Format("選取買權履約價不得小於 {0}", max_fut));
                                }
                                else
                                {
                                    // The new code keeps the first, third and fourth parts of the
                                    // current call code and puts the clicked strike in the second.
                                    // isCallModify and modifyCall record the change alongside the
                                    // grid cell. Example: "A.17000.M.C" with strike 17200 gives
                                    // "A.17200.M.C".
                                    isCallModify = true;
                                    modifyCall = string.Format("{0}.{1}.{2}.{3}", callCodeParts[0], callstrike, callCodeParts[2], callCodeParts[3]);
                                    coveredGridView.Rows[callRowIndex].Cells["contract"].Value = modifyCall;
                                }

                            }
                        }
                        if (e.ColumnIndex == 6)// put
                        {

                            // Same search as the call branch, but for the first four-part code
                            // ending in "P".
                            int putRowIndex = -1;
                            string[] putCodeParts = null;
                            for (int i = 0; i < coveredGridView.Rows.Count; i++)
                            {
                                string code = coveredGridView.Rows[i].Cells["contract"].Value.ToString();
                                if (code.Split('.').Length == 4 && code.Split('.')[3].Equals("P"))
                                {
                                    putRowIndex = i;
                                    putCodeParts = coveredGridView.Rows[i].Cells["contract"].Value.ToString().Split('.');
                                    break;
                                }
                            }

                            if (putRowIndex != -1 && putCodeParts != null)
                            {
                                // Starts from a large value so the first futures row always sets
                                // the cap; the cap is the lowest of their rounded prices.
                                int min_fut = 9999999;
                                // Example: a price of 17012 with setupFuturesGap 100 and
                                // setupExeLevel 50 gives floor(16912 / 50) = 338, times 50 =
                                // 16900. If no price parses, the cap keeps its start value and any
                                // strike passes.
                                foreach (DataGridViewRow dgv in coveredGridView.Rows)
                                {
                                    if (dgv.Cells["contract"].Value != null && dgv.Cells["contract"].Value.ToString().Split('.').Length == 2)
                                    {
                                        double fut = 0;
                                        if (double.TryParse(dgv.Cells["entrustdeal"].Value.ToString(), out fut))
                                        {
                                            min_fut = Math.Min(min_fut, (int)Math.Floor((fut - setupFuturesGap) / setupExeLevel) * setupExeLevel);
                                        }
                                    }
                                }
                                int putstrike = int.Parse(optionGridView.Rows[e.RowIndex].Cells["strikeprice"].Value.ToString());
                                if (putstrike > min_fut)
                                {
                                    ShowMessage(string.Format("選取賣權履約價不得大於 {0}", min_fut));
                                }
                                else
                                {
                                    // Mirrors the call branch: only the strike part of the put
                                    // code changes, and isPutModify and modifyPut record it.
                                    isPutModify = true;
                                    modifyPut = string.Format("{0}.{1}.{2}.{3}", putCodeParts[0], putstrike, putCodeParts[2], putCodeParts[3]);
                                    coveredGridView.Rows[putRowIndex].Cells["contract"].Value = modifyPut;
                                }
                            }
                        }
                    }
                    else
                    {
                        ShowMessage("請確認選擇權契約");
                    }
                }
                else
                {
                    ShowMessage("已有執行中之交易組合，無法調整");
                }
            }
            optionGridView.ClearSelection();
        }

        /// <summary>
        /// Selecting a status row selects the combo item whose text equals the row's trimmed
        /// coveredcode. An empty code, or one with no exact match in cbCoveredCode, leaves the
        /// combo selection as it is.
        /// </summary>
        private void statusGridView_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex != -1)
            {
                string selectedCoveredCode = statusGridView.Rows[e.RowIndex].Cells["coveredcode"].Value?.ToString().Trim() ?? string.Empty;
                if (!string.IsNullOrEmpty(selectedCoveredCode))
                {
                    int comboIndex = cbCoveredCode.FindStringExact(selectedCoveredCode);
                    if (comboIndex >= 0)
                    {
                        cbCoveredCode.SelectedIndex = comboIndex;

                    }
                }
            }
            statusGridView.ClearSelection();
        }

        #endregion

        #region Report ViewData process
        /// <summary>
        /// Queues a report and makes sure a worker is draining the queue. _isreportProcessing is
        /// checked and set under _reportsemaphore, so two callers cannot both start a worker. The
        /// returned task finishes once the report is queued, not when it is shown.
        /// </summary>
        public async Task ViewReportGrid(OrderReport orderReport)
        {
            _reportqueue.Enqueue(orderReport);

            await _reportsemaphore.WaitAsync();
            try
            {
                if (!_isreportProcessing)
                {
                    _isreportProcessing = true;
                    // The worker is started without awaiting, so the semaphore is released at
                    // once.
                    _ = Task.Run(ProcessReportQueueAsync);
                }
            }
            finally
            {
                _reportsemaphore.Release();
            }
        }

        /// <summary>
        /// Takes reports in queue order. Each report is merged on a pool thread by ProcessReport
        /// and then shown on the UI thread. Reports without an OrdNo are dropped.
        /// </summary>
        private async Task ProcessReportQueueAsync()
        {
            while (_reportqueue.TryDequeue(out var orderReport))
            {
                if (!string.IsNullOrEmpty(orderReport?.OrdNo))
                {
                    try
                    {
                        // isUpdate tells whether OrdNo was already known, which decides between
                        // editing existing rows and adding a new one.
                        bool isUpdate = await Task.Run(() => ProcessReport(orderReport));

                        // Uses the merged entry, whose CommodityCode may come from an earlier
                        // report. The first three characters must match a known commodity,
                        // otherwise the merged report is never shown.
                        if (contractList.Exists(p => p.CommodityCode.Equals(dicOrderReport[orderReport.OrdNo].CommodityCode.Substring(0, 3))))
                        {
                            // Only reports with a deal price change the covered grid. BeginInvoke
                            // does not wait, so that update may land after the report grid refresh
                            // below; it takes this report's price and Guid with it.
                            if (dicOrderReport[orderReport.OrdNo].DealPrice != null && !dicOrderReport[orderReport.OrdNo].DealPrice.Equals(string.Empty))
                            {
                                // double.Parse throws on a non-numeric deal price; the catch below
                                // then logs it, and the report grid is not updated for this
                                // report.
                                double dealPrice = double.Parse(dicOrderReport[orderReport.OrdNo].DealPrice);
                                string dealGuid = dicOrderReport[orderReport.OrdNo].Guid;
                                _ = coveredGridView.BeginInvoke(new Action
                                (() => replaceCoveredGrid(dealPrice, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), dealGuid)));
                            }

                            // Invoke blocks the worker until the grid update has run, so reports
                            // reach the grid one at a time and in order.
                            if (orderReportGridView.InvokeRequired)
                            {
                                orderReportGridView.Invoke((MethodInvoker)(() => UpdateReportGrid(isUpdate, dicOrderReport[orderReport.OrdNo])));
                            }
                            else
                            {
                                UpdateReportGrid(isUpdate, dicOrderReport[orderReport.OrdNo]);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A report that cannot be shown (a missing or short commodity code) is
                        // logged, and the worker goes on with the next one.
                        Log($"viewReportGrid Error: {orderReport.OrdNo} - {ex.Message}");
                    }
                }
            }

            // The flag is cleared under the lock ViewReportGrid checks it with. A report queued
            // after the last TryDequeue starts the worker again.
            await _reportsemaphore.WaitAsync();
            try
            {
                _isreportProcessing = !_reportqueue.IsEmpty;
                if (_isreportProcessing) _ = Task.Run(ProcessReportQueueAsync);
            }
            finally
            {
                _reportsemaphore.Release();
            }
        }

        /// <summary>
        /// Merges a report into dicOrderReport keyed by OrdNo and returns true if an entry already
        /// existed. A first report is stored as the same object, so later merges change that object
        /// in place. An exception is logged, and the method returns false.
        /// </summary>
        private bool ProcessReport(OrderReport orderReport)
        {
            bool isUpdate = false;
            try
            {
                // A missing or non-numeric quantity counts as 0. showCancel needs entrust above
                // deal and an ExecuteStatus containing both 新單 and OK. Example: entrust "3", deal
                // "1" and such a status give true.
                _ = int.TryParse(orderReport?.EntrustQty, out int entrust);
                _ = int.TryParse(orderReport?.DealQty, out int deal);

                bool showCancel = (entrust - deal) > 0 && !string.IsNullOrEmpty(orderReport?.ExecuteStatus) && orderReport.ExecuteStatus.Contains("新單") && orderReport.ExecuteStatus.Contains("OK");

                if (dicOrderReport.ContainsKey(orderReport.OrdNo))
                {
                    // Only non-empty incoming fields overwrite the stored ones, so a partial
                    // report keeps earlier values such as the commodity code.
                    if (!string.IsNullOrEmpty(orderReport.CommodityCode)) dicOrderReport[orderReport.OrdNo].CommodityCode = orderReport.CommodityCode;
                    if (!string.IsNullOrEmpty(orderReport.Side)) dicOrderReport[orderReport.OrdNo].Side = orderReport.Side;
                    if (!string.IsNullOrEmpty(orderReport.EntrustpPrice)) dicOrderReport[orderReport.OrdNo].EntrustpPrice = orderReport.EntrustpPrice;
                    if (!string.IsNullOrEmpty(orderReport.EntrustQty)) dicOrderReport[orderReport.OrdNo].EntrustQty = orderReport.EntrustQty;
                    if (!string.IsNullOrEmpty(orderReport.DealPrice)) dicOrderReport[orderReport.OrdNo].DealPrice = orderReport.DealPrice;
                    if (!string.IsNullOrEmpty(orderReport.DealQty)) dicOrderReport[orderReport.OrdNo].DealQty = orderReport.DealQty;
                    if (!string.IsNullOrEmpty(orderReport.ExecuteStatus)) dicOrderReport[orderReport.OrdNo].ExecuteStatus = orderReport.ExecuteStatus;
                    // The cancel code is judged on this report's own quantities and status, not on
                    // the merged ones. A non-empty code is kept only when showCancel holds, and
                    // the stored code is cleared otherwise. An empty incoming code leaves the
                    // stored one unchanged.
                    if (!string.IsNullOrEmpty(orderReport.CancelCode)) dicOrderReport[orderReport.OrdNo].CancelCode = showCancel ? orderReport.CancelCode : string.Empty;
                    if (!string.IsNullOrEmpty(orderReport.Guid)) dicOrderReport[orderReport.OrdNo].Guid = orderReport.Guid;
                    if (!string.IsNullOrEmpty(orderReport.OrdNo)) dicOrderReport[orderReport.OrdNo].OrdNo = orderReport.OrdNo;
                    isUpdate = true;
                }
                else
                {
                    dicOrderReport.Add(orderReport.OrdNo, orderReport);
                    isUpdate = false;
                }
            }
            catch (Exception ex)
            {
                Log($"viewReportGrid Error: {orderReport.OrderAccount} - {ex.Message}");
            }
            return isUpdate;
        }

        /// <summary>
        /// Shows a report on the UI thread. An update rewrites every row whose trimmed ordno
        /// matches; a new report appends a row. Exceptions are logged, and the selection is cleared
        /// either way.
        /// </summary>
        private void UpdateReportGrid(bool isUpdate, OrderReport orderReport)
        {
            try
            {
                _ = int.TryParse(orderReport?.EntrustQty, out int entrust);
                _ = int.TryParse(orderReport?.DealQty, out int deal);

                // Computed from the merged entry passed in. It sets the cancel cell colours and,
                // on new rows, whether the cancel code is shown.
                bool showCancel = (entrust - deal) > 0 && !string.IsNullOrEmpty(orderReport?.ExecuteStatus) && orderReport.ExecuteStatus.Contains("新單") && orderReport.ExecuteStatus.Contains("OK");

                if (isUpdate)
                {
                    foreach (DataGridViewRow dgv in orderReportGridView.Rows)
                    {
                        if (dgv.Cells["ordno"].Value != null && dgv.Cells["ordno"].Value.ToString().Trim().Equals(orderReport.OrdNo))
                        {
                            dgv.Cells["orderaccount"].Value = orderReport.OrderAccount ?? string.Empty;
                            dgv.Cells["commoditycode"].Value = orderReport.CommodityCode ?? string.Empty;
                            dgv.Cells["side"].Value = orderReport.Side ?? string.Empty;
                            dgv.Cells["entrustprice"].Value = orderReport.EntrustpPrice ?? string.Empty;
                            dgv.Cells["entrustqty"].Value = orderReport.EntrustQty ?? string.Empty;
                            dgv.Cells["dealprice"].Value = orderReport.DealPrice ?? string.Empty;
                            dgv.Cells["dealqty"].Value = orderReport.DealQty ?? string.Empty;
                            dgv.Cells["executestatus"].Value = orderReport.ExecuteStatus ?? string.Empty;
                            dgv.Cells["cancelcode"].Value = orderReport.CancelCode ?? string.Empty;
                            dgv.Cells["guid"].Value = orderReport.Guid ?? string.Empty;
                            dgv.Cells["ordno"].Value = orderReport.OrdNo ?? string.Empty;
                            // The cancel cell is green on MintCream when a cancel can be sent, and
                            // grey on White otherwise.
                            if (dgv.Cells["cancel"] is DataGridViewButtonCell cancelCell)
                            {
                                cancelCell.FlatStyle = FlatStyle.Flat;
                                cancelCell.Style.ForeColor = showCancel ? Color.Green : Color.Gray;
                                cancelCell.Style.BackColor =  showCancel ? Color.MintCream : Color.White;
                            }
                        }
                    }
                }
                else
                {
                    int i = orderReportGridView.Rows.Add();
                    DataGridViewRow row = orderReportGridView.Rows[i];
                    // Side "B" gives MistyRose, "S" gives MintCream, and any other side or no side
                    // gives White.
                    row.DefaultCellStyle.BackColor = !string.IsNullOrEmpty(orderReport?.Side) ? orderReport.Side.Equals("B") ? Color.MistyRose : orderReport.Side.Equals("S") ? Color.MintCream : Color.White : Color.White; 
                    row.Cells["cancel"].Value = "刪";
                    row.Cells["orderaccount"].Value = orderReport.OrderAccount ?? string.Empty;
                    row.Cells["commoditycode"].Value = orderReport?.CommodityCode ?? string.Empty;
                    row.Cells["side"].Value = orderReport.Side ?? string.Empty;
                    row.Cells["entrustprice"].Value = orderReport.EntrustpPrice ?? string.Empty;
                    row.Cells["entrustqty"].Value = orderReport.EntrustQty ?? string.Empty;
                    row.Cells["dealprice"].Value = orderReport.DealPrice ?? string.Empty;
                    row.Cells["dealqty"].Value = orderReport.DealQty ?? string.Empty;
                    row.Cells["executestatus"].Value = orderReport.ExecuteStatus ?? string.Empty;
                    // A new row shows the cancel code only when showCancel holds. Otherwise a
                    // click on its cancel button only logs a message; see
                    // orderReportGridView_CellClick.
                    row.Cells["cancelcode"].Value = showCancel ? orderReport.CancelCode ?? string.Empty : string.Empty;
                    row.Cells["guid"].Value = orderReport.Guid ?? string.Empty;
                    row.Cells["ordno"].Value = orderReport.OrdNo ?? string.Empty;
                    if (row.Cells["cancel"] is DataGridViewButtonCell cancelCell)
                    {
                        cancelCell.FlatStyle = FlatStyle.Flat;
                        cancelCell.Style.ForeColor = showCancel ? Color.Green : Color.Gray;
                        cancelCell.Style.BackColor = showCancel ? Color.MintCream : Color.White;
                    }
                    // Scrolls so the new row is the last one that fits in plOrderReport. Example:
                    // height 200 and rowheight 25 fit 8 rows, so row 20 gives first row 20 - 7 =
                    // 13.
                    orderReportGridView.FirstDisplayedScrollingRowIndex = Math.Max(0, i - ((plOrderReport.Height / rowheight) - 1));
                }
            }
            catch (Exception ex)
            {
                Log($"UpdateReportGrid Error: {ex}");
            }
            orderReportGridView.ClearSelection();
        }

        /// <summary>
        /// Column 0 is the cancel button. A cancel is sent only when the row has a non-empty cancel
        /// code and an entrust quantity that parses to a non-zero number. An empty cancel code is
        /// only logged, and a zero quantity does nothing.
        /// </summary>
        private async void orderReportGridView_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex != -1 && e.ColumnIndex == 0)
            {
                if (orderReportGridView.Rows[e.RowIndex].Cells["cancelcode"].Value != null
                && !orderReportGridView.Rows[e.RowIndex].Cells["cancelcode"].Value.ToString().Trim().Equals(string.Empty))
                {
                    int entrust = 0;
                    if (orderReportGridView.Rows[e.RowIndex].Cells["entrustqty"].Value != null
                        && !orderReportGridView.Rows[e.RowIndex].Cells["entrustqty"].Value.ToString().Trim().Equals(string.Empty))
                    {
                        int.TryParse(orderReportGridView.Rows[e.RowIndex].Cells["entrustqty"].Value.ToString(), out entrust);
                    }

                    if (entrust != 0)
                    {
                        // The cancel call runs on a pool thread and logs its own errors. The
                        // handler awaits it, so the selection is cleared after it returns.
                        await Task.Run(() =>
                        {
                            try
                            {
                                LANMEVIKProcess.CancelOrder(orderReportGridView.Rows[e.RowIndex].Cells["cancelcode"].Value.ToString().Trim());
                            }
                            catch (Exception ex)
                            {
                                Log($"CancelClick Error: {ex.Message}");
                            }
                        });
                    }
                }
                else
                {
                    Log($"orderReportGridView.Rows {e.RowIndex}: IsNullorEmpty");
                }
            }
            orderReportGridView.ClearSelection();
        }
        #endregion

        #region Hold ViewData process
        /// <summary>
        /// Uses the same queue-and-worker pattern as ViewReportGrid, with its own queue, semaphore
        /// and flag.
        /// </summary>
        public async Task ViewHoldGrid(HoldStatus holdStatus)
        {
            _holdqueue.Enqueue(holdStatus);
            await _holdsemaphore.WaitAsync();
            try
            {
                if (!_isholdProcessing)
                {
                    _isholdProcessing = true;
                    _ = Task.Run(ProcessHoldQueueAsync);
                }
            }
            finally
            {
                _holdsemaphore.Release();
            }
        }

        /// <summary>
        /// Drops holds whose commodity code's first three characters match no contractList entry,
        /// and holds with an empty account. Each remaining hold is stored by ProcessHold on a pool
        /// thread and shown on the UI thread. The flag is set false once the queue is found empty.
        /// </summary>
        private async Task ProcessHoldQueueAsync()
        {
            while (_holdqueue.TryDequeue(out var holdStatus))
            {
                if (contractList.Exists(p => p.CommodityCode.Equals(holdStatus.CommodityCode.Substring(0, 3))))
                {
                    if (!string.IsNullOrEmpty(holdStatus?.OrderAccount))
                    {
                        bool isUpdate = await Task.Run(() => ProcessHold(holdStatus));

                        if (holdStatusGridView.InvokeRequired)
                        {
                            // Invoke waits for the row update, as in the report worker, so holds
                            // reach the grid in queue order.
                            holdStatusGridView.Invoke((MethodInvoker)(() => UpdateHoldGrid(isUpdate, holdStatus)));
                        }
                        else
                        {
                            UpdateHoldGrid(isUpdate, holdStatus);
                        }
                    }
                }
            }

            _isholdProcessing = false;
        }

        /// <summary>
        /// Returns true when an entry with the same account and commodity existed. It returns false
        /// for a new entry, for an empty account (which is not stored) and when an exception is
        /// logged.
        /// </summary>
        private bool ProcessHold(HoldStatus holdStatus)
        {
            bool isUpdate = false;
            try
            {
                // A hold is matched on account and commodity; a match updates the row and takes
                // the place of the stored object, so a rebuild from holdStatusList shows it.
                int holdIndex = holdStatusList.FindIndex(p => p.OrderAccount.Equals(holdStatus.OrderAccount) && p.CommodityCode.Equals(holdStatus.CommodityCode));
                if (holdIndex != -1)
                {
                    holdStatusList[holdIndex] = holdStatus;
                    isUpdate = true;
                }
                else if (!string.IsNullOrEmpty(holdStatus.OrderAccount))
                {
                    holdStatusList.Add(holdStatus);
                    isUpdate = false;
                }
            }
            catch (Exception ex)
            {
                Log($"viewHoldGrid Error: {ex.Message}");
            }
            return isUpdate;
        }

        /// <summary>
        /// An update rewrites each row whose account matches and whose commodity cell text, up to
        /// the first space, equals the hold's code. A new hold appends a row and scrolls to it, as
        /// UpdateReportGrid does. Errors are logged, and the selection is cleared.
        /// </summary>
        private void UpdateHoldGrid(bool isUpdate, HoldStatus holdStatus)
        {
            try
            {
                if (isUpdate)
                {
                    foreach (DataGridViewRow dgvr in holdStatusGridView.Rows)
                    {
                        if (dgvr.Cells["orderaccount"].Value != null
                            && dgvr.Cells["commoditycode"].Value != null
                            && dgvr.Cells["orderaccount"].Value.ToString().Equals(holdStatus.OrderAccount)
                            && !string.IsNullOrEmpty(dgvr.Cells["commoditycode"].Value.ToString())
                            && dgvr.Cells["commoditycode"].Value.ToString().Split(' ')[0].Equals(holdStatus.CommodityCode))
                        {
                            dgvr.Cells["side"].Value = holdStatus.Side ?? string.Empty;
                            dgvr.Cells["qty"].Value = holdStatus.Qty.ToString();
                            dgvr.Cells["dealprice"].Value = holdStatus.DealPrice.ToString();
                            dgvr.Cells["profit"].Value = holdStatus.Profit.ToString();
                            // The transaction cell gets the local time of display, not a time
                            // carried by the hold.
                            dgvr.Cells["transaction"].Value = DateTime.Now.ToString("HH:mm:ss");
                            if (dgvr.Cells["cover"] is DataGridViewButtonCell coverCell)
                            {
                                coverCell.FlatStyle = FlatStyle.Flat;
                                coverCell.Style.ForeColor = Color.Blue;
                            }
                        }
                    }
                }
                else
                {
                    int i = holdStatusGridView.Rows.Add();
                    DataGridViewRow row = holdStatusGridView.Rows[i];
                    // Only a side whose text before '(' is "S" gives MintCream; every other side,
                    // empty included, gives MistyRose.
                    row.DefaultCellStyle.BackColor = !string.IsNullOrEmpty(holdStatus?.Side) && holdStatus.Side.Split('(')[0].Equals("S") ? Color.MintCream : Color.MistyRose;
                    row.Cells["cover"].Value = "平";
                    row.Cells["orderaccount"].Value = holdStatus.OrderAccount ?? string.Empty;
                    row.Cells["commoditycode"].Value = holdStatus?.CommodityCode ?? string.Empty;
                    row.Cells["side"].Value = holdStatus.Side ?? string.Empty;
                    row.Cells["qty"].Value = holdStatus.Qty.ToString();
                    row.Cells["dealprice"].Value = holdStatus.DealPrice.ToString();
                    row.Cells["profit"].Value = holdStatus.Profit.ToString();
                    row.Cells["transaction"].Value = DateTime.Now.ToString("HH:mm:ss");
                    if (row.Cells["cover"] is DataGridViewButtonCell coverCell)
                    {
                        coverCell.FlatStyle = FlatStyle.Flat;
                        coverCell.Style.ForeColor = Color.Blue;
                    }
                    holdStatusGridView.FirstDisplayedScrollingRowIndex = Math.Max(0, i - ((plHoldStatus.Height / rowheight) - 1));
                }
            }
            catch (Exception ex)
            {
                Log($"UpdateHoldGrid Error: {ex}");
            }
            holdStatusGridView.ClearSelection();
        }

        /// <summary>
        /// Column 0 is the cover button. The clicked row is copied into a CoverHold with trimmed
        /// values, and the first holdStatusList entry with the same account, commodity and side is
        /// looked up. With no match, only a message is logged.
        /// </summary>
        private async void holdStatusGrid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex != -1)
            {
                if (e.ColumnIndex == 0)
                {
                    CoverHold coverHold = new CoverHold
                    {
                        OrderAccount = holdStatusGridView.Rows[e.RowIndex].Cells["orderaccount"]?.Value?.ToString().Trim() ?? string.Empty,
                        CommodityCode = holdStatusGridView.Rows[e.RowIndex].Cells["commoditycode"]?.Value?.ToString().Trim() ?? string.Empty,
                        Side = holdStatusGridView.Rows[e.RowIndex].Cells["side"]?.Value?.ToString().Trim() ?? string.Empty,
                        Qty = holdStatusGridView.Rows[e.RowIndex].Cells["qty"]?.Value?.ToString().Trim() ?? string.Empty,
                    };

                    int holdIndex = -1;
                    for (int i = 0; i < holdStatusList.Count; i++)
                    {
                        if (holdStatusList[i].OrderAccount.Trim().Equals(coverHold.OrderAccount)
                        && holdStatusList[i].CommodityCode.Trim().Equals(coverHold.CommodityCode)
                        && holdStatusList[i].Side.Trim().Equals(coverHold.Side))
                        {
                            holdIndex = i;
                            break;
                        }
                    }

                    if (holdIndex != -1)
                    {
                        // The grid and list are rebuilt from every other entry. Because
                        // holdStatusList is cleared first, ProcessHold finds no match for each
                        // re-fed entry that passes the worker's filters, so UpdateHoldGrid adds a
                        // fresh row for it.
                        List<HoldStatus> modifyHoldStatusList = new List<HoldStatus>();
                        for (int i = 0; i < holdStatusList.Count; i++)
                        {
                            if (i != holdIndex)
                            {
                                modifyHoldStatusList.Add(holdStatusList[i]);
                            }
                        }

                        holdStatusGridView.Rows.Clear();
                        holdStatusList.Clear();
                        for (int i = 0; i < modifyHoldStatusList.Count; i++)
                        {
                            // Each await returns once the hold is queued and the worker started,
                            // not after its row is drawn, so the order below can be sent before
                            // the grid is complete.
                            await ViewHoldGrid(modifyHoldStatusList[i]);
                        }
                        modifyHoldStatusList.Clear();

                        // The cover order is sent only after the hold has left holdStatusList and
                        // the grid has been cleared.
                        await Task.Run(() =>
                        {
                            try
                            {
                                ExecuteCoverHold(coverHold);
                            }
                            catch (Exception ex)
                            {
                                Log($"CoverHold failed: {ex.Message}");
                            }
                        });
                    }
                    else
                    {
                        Log($"持倉數據有誤");
                    }
                }
            }            
        }

        /// <summary>
        /// Sends one order that offsets the hold: a side whose text before '(' is "B" becomes "S",
        /// "S" becomes "B", and anything else becomes "E". Symbol and quantity come from the hold
        /// as shown in the grid; the remaining fields are fixed values or null. An empty account
        /// sends nothing and logs a message, and errors are logged.
        /// </summary>
        private async void ExecuteCoverHold(CoverHold coverHold)
        {
            try
            {
                if (!coverHold.OrderAccount.Equals(string.Empty))
                {
                    await LANMEVIKProcess.ExecuteTwfOrder(new TwfNew
                    {
                        ClOrdID = null,
                        UsrDef = null,
                        BrkNo = null,
                        IvacNo = null,
                        SubacNo = null,
                        // The side text may carry a parenthesised suffix, as the hold grid shows it.
                        Side = coverHold.Side.Split('(')[0].Equals("B") ? "S" : coverHold.Side.Split('(')[0].Equals("S") ? "B" : "E",
                        Symbol = coverHold.CommodityCode,
                        TIF = "I",
                        PriType = "M",
                        Price = "0",
                        Qty = coverHold.Qty,
                        PosEff = "C",
                        DigSgn = null
                    });
                }
                else
                {
                    Log("平倉參數有誤");
                }
            }
            catch (Exception ex)
            {
                Log($"ExecuteCoverHold: {ex.Message}");
            }
        }

        /// <summary>
        /// Switching to the tab at index 2 calls GetReHold; other tabs do nothing here.
        /// </summary>
        private void tcViewer_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (tcViewer.SelectedIndex == 2)
            {
                GetReHold();
            }
        }

        #endregion

        #region ChkBox process
        /// <summary>
        /// Saves the checkbox state under AutoProcess as the text of the bool, "True" or "False",
        /// each time it changes.
        /// </summary>
        private void chkAutoProcess_CheckedChanged(object sender, EventArgs e)
        {
            updateAppSettings("AutoProcess", chkAutoProcess.Checked.ToString());
        }
        #endregion
    }
}
