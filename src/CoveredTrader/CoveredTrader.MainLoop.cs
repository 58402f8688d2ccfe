/*
 * Background work for the form runs in one endless half-second loop started by the timer tick.
 * Each pass turns the clock into an HHmmss integer and compares it with the previous pass to
 * detect crossings of the 08:40–08:45 and 14:55–15:00 windows and of initalExitTime. It acts
 * through form fields: it reconnects when isReset is set, restores the futures and option
 * selections once isContract or isSubscribe turn true, runs calculateSrv on 15-second marks, logs
 * in, runs or cancels the profit check, and refreshes due dates every tenth pass. Blocking calls
 * go through awaited Task.Run, so the steps of a pass stay in order.
 */
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Interactions;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoveredTrader
{
    //*************************************************************************************
    //* Program   :       選週WW程式                                                       *
    //* Obj.      :  主程式                                                               *
    //*************************************************************************************

    public partial class CoveredTrader : Form
    {
        public delegate void DoGetReport();

        /// <summary>
        /// Its signature matches SetDepthGrid(double), which the loop calls directly with preClose.
        /// </summary>
        private delegate void DoSetDepthGrid(double cp);

        /// <summary>
        /// Runs as an endless loop on the UI thread after the first tick; each pass waits 500 ms,
        /// so timecount advances about twice per second and every per-tick rule below is counted in
        /// half-second steps.
        /// </summary>
        private async void tmTimer_Tick(object sender, EventArgs e)
        {
            // Holds the previous pass's time as HHmmss, e.g. 08:44:59 → 84459, for the window
            // test. Later in a pass it briefly holds only the seconds for the 15-second trigger,
            // and the end of the pass sets it back to the full time.
            int nTime;
            int nCurrTime;
            // Latch for the 15-second trigger. The loop passes twice per second, so a second such
            // as :15 is seen twice. The latch lets only the first of those passes call
            // calculateSrv and re-arms once the seconds move off a multiple of 15.
            bool isSrvReady = true;

            //前次時間
            DateTime nOldTime = currentDateTime;
            // The previous time is seeded from currentDateTime as it stood before the loop began,
            // so the first pass has something to compare against.
            nTime = int.Parse(nOldTime.ToString("HHmmss"));

            while (true)
            {
                //現在時間
                currentDateTime = DateTime.Now;
                this.Text = string.Format("週週選_v3.1.0     {0}        到期日 {1}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), dueDate);
                // For example, 13:45:30 gives 134530. isRunTime below is false strictly between
                // 50000 and 84500 and strictly between 134500 and 150000, and true at every other
                // time, including those boundaries.
                nCurrTime = int.Parse(currentDateTime.ToString("HHmmss"));         //取得時間 HHmmss(24小時: HH, 12小時:hh)

                //盤中時間重置
                isRunTime = !((nCurrTime > 50000 && nCurrTime < 84500) || (nCurrTime > 134500 && nCurrTime < 150000));

                //開盤前時間重置
                TimeSpan timeDiff = currentDateTime - loginDateTime;
                // The condition reduces to (current > 84000 and previous < 84500) or (current >
                // 145500 and previous < 150000). It must also be linked, logged in and more than
                // 300 s past loginDateTime. E.g. previous 84130 and current 84131 qualify, but
                // once the previous pass reaches 84500 it stops. Otherwise the else branch re-arms
                // isReset.
                if (is_Link && is_Login && !((nCurrTime <= 84000 || nTime >= 84500)
                          && (nCurrTime <= 145500 || nTime >= 150000))
                          && timeDiff.TotalSeconds > 300)
                {
                    if (isReset)
                    {
                        // If the session link fails, isReset stays true and the next pass tries
                        // again. Either way, both follow-up flags are cleared below.
                        if (MdcDetail.MdcSessLink())
                        {
                            isReset = false;

                            // The request runs on a worker thread and is awaited, so the UI thread
                            // keeps pumping while it runs.
                            await Task.Run(() =>
                            {
                                MdcDetail.MdcCommodityRequest();
                            });

                            Log("重新下載交易商品中");
                        }

                        isContract = false;
                        isSubscribe = false;
                    }

                    //1.期貨商品列表更新，且訂閱期貨資訊
                    if (!isReset && isContract)
                    {
                        // The futures view and label are cleared first, so they stay blank when
                        // futKey is empty or no longer listed.
                        clearFuturesView();
                        lbFuturesCode.Text = string.Empty;

                        //以執行代碼策略檢查是否需重新訂閱                    
                        if (!futKey.Equals(string.Empty))
                        {
                            // The subscription happens only while futKey is still a listed
                            // contract.
                            if (contractList.Exists(p => p.ContractCode.Equals(futKey)))
                            {
                                for (int index = 0; index < contractList.Count; index++)
                                {
                                    if (contractList[index].ContractCode.Equals(futKey))
                                    {
                                        cbFutures.Text = string.Format("{0} {1}", contractList[index].CommodityCode, contractList[index].CommodityName);
                                        // cbFutYM gets the part after the dot, and the label ends
                                        // with the key's last two characters.
                                        cbFutYM.Text = futKey.Split('.')[1];
                                        lbFuturesCode.Text = string.Format("{0} {1}", contractList[index].CommodityName, futKey.Substring((futKey.Length - 2)));
                                    }
                                }

                                clearPriceDivView();

                                await Task.Run(() =>
                                {
                                    //訂閱期貨report
                                    MdcDetail.MdcFutQuotation(futKey);
                                });

                            }
                        }
                        // Clearing the flag makes this block run once for each time isContract
                        // turns true.
                        isContract = false;
                    }

                    //2.選擇權商品列表更新，且訂閱選擇權資訊 
                    if (!isReset && isSubscribe)
                    {
                        clearOptionView();
                        lbOptionCode.Text = string.Empty;

                        //以執行代碼策略檢查是否需重新訂閱
                        if (!optKey.Equals(string.Empty))
                        {
                            // -1 means no four-part option code matched optKey.
                            int index = -1;

                            for (int idx = 0; idx < contractList.Count; idx++)
                            {
                                string[] strCodes = contractList[idx].ContractCode.Split('.');

                                if (strCodes.Length == 4)
                                {
                                    // A code a.b.c.d becomes "a.c" for comparison with optKey. The
                                    // break keeps the first match.
                                    string strCode = string.Format("{0}.{1}", strCodes[0], strCodes[2]);

                                    if (strCode.Equals(optKey))
                                    {
                                        index = idx;
                                        break;
                                    }
                                }
                            }

                            // When found, the combo boxes, label and depth grid are rebuilt with
                            // no quote request. When not found, any pending optSubList is sent to
                            // MdcOptQuotation, and the list is then replaced by a new empty one.
                            if (index != -1)
                            {
                                string strOptionCommCode = string.Format("{0} {1}", contractList[index].CommodityCode, contractList[index].CommodityName);
                                // FindStringExact returns -1 for text not in the list, which
                                // leaves the combo with no selection.
                                cbOption.SelectedIndex = cbOption.FindStringExact(strOptionCommCode);

                                if (cbOptYM.Items.Count > 0) { cbOptYM.Items.Clear(); }
                                cbOptYM.Text = string.Empty;

                                // Collects the distinct third parts of four-part codes whose first
                                // part equals the first word of cbOption.Text.
                                List<string> yearMonths = new List<string>();
                                for (int i = 0; i < contractList.Count; i++)
                                {
                                    if (contractList[i].ContractCode.Split('.').Length == 4
                                        && contractList[i].ContractCode.Split('.')[0].Trim().Equals(cbOption.Text.Split(' ')[0].Trim()))
                                    {
                                        if (!yearMonths.Exists(p => p.Equals(contractList[i].ContractCode.Split('.')[2].Trim())))
                                        {
                                            yearMonths.Add(contractList[i].ContractCode.Split('.')[2].Trim());
                                        }
                                    }
                                }

                                // A string sort puts values of equal digit length in numeric
                                // order.
                                yearMonths.Sort();
                                cbOptYM.Items.AddRange(yearMonths.ToArray());
                                // optKey is "first.third", so its second part has the same form as
                                // the month values just added.
                                cbOptYM.SelectedIndex = cbOptYM.FindStringExact(optKey.Split('.')[1]);
                                lbOptionCode.Text = string.Format("{0} {1}", contractList[index].CommodityName, optKey.Substring((optKey.Length - 2)));

                                // is_Depth is cleared before the grid is rebuilt around preClose.
                                is_Depth = false;
                                SetDepthGrid(preClose);
                            }
                            else
                            {
                                if (optSubList.Count > 0)
                                {
                                    await Task.Run(() =>
                                    {
                                        //訂閱選擇權report
                                        MdcDetail.MdcOptQuotation(optSubList, true);

                                    });
                                }

                                optSubList = new List<string>();
                            }
                        }
                        isSubscribe = false;
                    }
                }
                else
                {
                    // Outside the window, when not linked or logged in, or within 300 s of login,
                    // isReset is re-armed so the next window reconnects, and any pending list or
                    // subscribe signal is dropped.
                    isReset = true;
                    isContract = false;         //重置下載商品資訊
                    isSubscribe = false;        //重置訂閱商品
                }

                //檢查系統時間，若超過執行時間則退出
                if (DateTime.Compare(outDateTime, currentDateTime) < 0)
                {
                    // Exit is flagged and passed to LANMEVIKProcess through setExit. While is_Exit
                    // stays true, disLink below runs on every pass.
                    is_Exit = true;
                    is_Link = false;
                    LANMEVIKProcess.setExit(is_Exit);
                }
                else if ((DateTime.Compare(nOldTime, initalExitTime) < 0 &&
                    DateTime.Compare(currentDateTime, initalExitTime) >= 0) ||
                    (DateTime.Compare(nOldTime, initalExitTime) <= 0 &&
                    DateTime.Compare(currentDateTime, initalExitTime) > 0))
                {
                    // Fires only on the pass that crosses initalExitTime, e.g. exit 13:50:00,
                    // previous 13:49:59.8, current 13:50:00.3. A pass that starts already past the
                    // exit time, with no crossing, does not trigger it.
                    is_Exit = true;
                    is_Link = false;
                    LANMEVIKProcess.setExit(is_Exit);
                }

                //計算VIX值
                if (isRunTime && !optKey.Equals(string.Empty) && rateList.Count == 20)
                {
                    // Only runs in run time, with an optKey and exactly 20 rates. It keeps only
                    // the seconds: 90715 → "090715" → "15" → 15. The padding covers hours before
                    // 10, which give five digits.
                    nTime = int.Parse(nCurrTime.ToString().PadLeft(6, '0').Substring(4));

                    //啟動旗標
                    if (isSrvReady && (nTime % 15) == 0)
                    {
                        // The loop waits for calculateSrv to finish, so a slow calculation delays
                        // every later step and the next pass.
                        isSrvReady = false;
                        await calculateSrv();
                    }

                    //重置恢復15s計算
                    if (!isSrvReady && (nTime % 15) != 0)
                    {
                        isSrvReady = true;
                    }
                }

                if (is_Exit)        //結束之前清除連線
                {
                    // Runs on each pass while is_Exit is set.
                    await Task.Run(() =>
                    {
                        disLink();
                    });
                }

                //自動登入 (需先選擇交易帳號)
                if (is_Link && timecount % 6 == 0 && chkAutoLogin.Checked && !is_Login && logincount == 0)
                {
                    // Runs on every sixth pass (about every 3 s), e.g. timecount 0, 6, 12, and
                    // only while logincount is zero.
                    login();
                }

                // The profit check runs only when all four flags hold. Otherwise, once contracts
                // and executed contracts exist, the grid is relabelled and isExecute is set.
                if (isRunTime && is_Login && isExecute && is_RunPrtLos)
                {
                    //執行成交商品損益檢查
                    await Task.Run(() =>
                    {
                        runPrtLos();
                    });
                }
                else
                {
                    //取消已執行商品損益
                    if (contractList.Count > 0 && executeContractList.Count > 0)
                    {
                        // BeginInvoke queues the update on the UI thread without waiting, so
                        // isExecute below is set before the rows are relabelled.
                        coveredGridView.BeginInvoke(new Action(delegate ()
                        {
                            foreach (DataGridViewRow row in coveredGridView.Rows)
                            {
                                // A contract or dealtime cell that was never set counts as empty.
                                if (!string.IsNullOrEmpty(row.Cells["contract"].Value?.ToString().Trim()))
                                {
                                    row.Cells["execute"].Style.ForeColor = Color.Gray;
                                    // Value is non-null here because the check above found a
                                    // non-empty contract.
                                    if (contractList.Exists(p => p.ContractCode.Equals(row.Cells["contract"].Value.ToString().Trim())))
                                    {
                                        //已成交過執行交易內容
                                        if (!string.IsNullOrEmpty(row.Cells["dealtime"].Value?.ToString().Trim()))
                                        {
                                            row.Cells["execute"].Value = "已執行";
                                        }
                                        else
                                        {
                                            row.Cells["execute"].Value = "等待";
                                        }
                                    }
                                    else
                                    {
                                        //已到期無須執行交易
                                        row.Cells["execute"].Value = "到期";
                                    }
                                }
                            }
                        }));

                        // Afterwards, the profit check runs instead on the next pass that meets
                        // the other three conditions.
                        isExecute = true;
                    }
                }

                // Runs every tenth pass, about every 5 s.
                if ((timecount % 10) == 0)
                {
                    if (coveredStrategyList.Count > 0)
                    {
                        await Task.Run(() =>
                        {
                            string strfut = string.Empty;
                            string stropt = string.Empty;

                            //設定索引存取之到期年月 (第一列futureCode;第二列optionCode)
                            for (int index = 0; index < coveredStrategyList.Count; index++)
                            {
                                // The loop does not break, so the last two-part code and the last
                                // four-part code win.
                                string[] strCodes = coveredStrategyList[index].ContractCode.Split('.');
                                if (strCodes.Length == 2)
                                {
                                    strfut = coveredStrategyList[index].ContractCode;
                                }
                                if (strCodes.Length == 4)
                                {
                                    stropt = coveredStrategyList[index].ContractCode;
                                }
                            }

                            if (!string.IsNullOrEmpty(strfut) && !string.IsNullOrEmpty(stropt))
                            {
                                // A code missing from contractList leaves the default DateTime,
                                // and that default is what gets stored.
                                DateTime futDate = new DateTime();
                                DateTime optDate = new DateTime();

                                for (int index = 0; index < contractList.Count; index++)
                                {
                                    if (contractList[index].ContractCode.Equals(strfut))
                                    {
                                        futDate = contractList[index].SettlementDate;
                                    }
                                    if (contractList[index].ContractCode.Equals(stropt))
                                    {
                                        optDate = contractList[index].SettlementDate;
                                    }
                                }

                                if (futDueDataTime != futDate)
                                {
                                    futDueDataTime = futDate;
                                }
                                if (optDueDataTime != optDate)
                                {
                                    optDueDataTime = optDate;
                                }
                            }
                            else
                            {
                                Log("執行之期貨或選擇權代碼有誤");
                            }
                        });
                    }
                    else
                    {
                        // With no strategies, both due dates reset to the default DateTime.
                        futDueDataTime = new DateTime();
                        optDueDataTime = new DateTime();
                    }
                }

                //重新計時
                timecount++;
                // Carries this pass's time into the next pass for the window and exit-time
                // crossing tests.
                nOldTime = currentDateTime;
                nTime = nCurrTime;

                // The half second between passes is awaited, so the UI thread keeps handling messages.
                await Task.Delay(500);  //0.5秒              
            }
        }
    }
}
