/*
 * Watches a grid of futures and option legs against live market depth, works out the running
 * profit or loss, and sends market orders through LANMEVIKProcess to open legs, to close
 * everything at stop thresholds, or to close futures legs when the options have expired. runPrtLos
 * does one monitoring pass and shares its state with the rest of the form through
 * executeContractList, contractList, coveredGridView and is_RunPrtLos. OrderProcess reacts to
 * status strings from the order API, and the futures account is picked from its certificate list.
 * A WebSocket link handles login, platform setup and VIX data, and reconnects itself. Log buffers
 * its messages and pushes them to the UI thread and a file.
 */
using RemoteEncrypt;
using HtmlAgilityPack;
using MdcCSApi;
using Newtonsoft.Json;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using SuperSocket.ClientEngine;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebSocket4Net;

namespace CoveredTrader
{
    public partial class CoveredTrader : Form
    {
        /// <summary>
        /// One monitoring pass. It marks row status, fetches depth, builds a snapshot of the grid,
        /// sums profit or loss, then either closes everything, closes futures legs when options
        /// have expired, or opens legs whose entry conditions are met. It is async void, so callers
        /// cannot await it and exceptions only reach the catch below.
        /// </summary>
        private async void runPrtLos()
        {
            // is_RunPrtLos is false while the pass runs and becomes true again only at the normal
            // end or at the expiry return. If an exception is caught, it stays false.
            is_RunPrtLos = false;
            try
            {
                // With no contracts to watch, the pass does nothing except set the flag back to
                // true.
                if (executeContractList.Count != 0)
                {
                    await Task.Run(() =>
                    {
                        // The status labels are written on the UI thread. Rows with a blank
                        // contract are skipped, and every other row's execute cell is reset to
                        // gray before it is recoloured.
                        coveredGridView.BeginInvoke(new Action(() =>
                        {
                            foreach (DataGridViewRow row in coveredGridView.Rows)
                            {
                                if (!string.IsNullOrEmpty(row.Cells["contract"].Value.ToString().Trim()))
                                {
                                    row.Cells["execute"].Style.ForeColor = Color.Gray;
                                    // A contract still in contractList shows "已執行" once it has a
                                    // deal time and "執行中" before that. A contract that has left
                                    // contractList shows "到期".
                                    if (contractList.Exists(p => p.ContractCode.Equals(row.Cells["contract"].Value.ToString().Trim())))
                                    {
                                        if (!string.IsNullOrEmpty(row.Cells["dealtime"].Value.ToString().Trim()))
                                        {
                                            row.Cells["execute"].Value = "已執行";
                                        }
                                        else
                                        {
                                            row.Cells["execute"].Value = "執行中";
                                            int intSide = int.Parse(row.Cells["side"].Value.ToString());
                                            // Colour follows the sign of the side: red for a
                                            // positive quantity, green for a negative one, black
                                            // for zero.
                                            row.Cells["execute"].Style.ForeColor = (intSide > 0 ? Color.Red : (intSide < 0 ? Color.Green : Color.Black));
                                        }
                                    }
                                    else
                                    {
                                        row.Cells["execute"].Value = "到期";
                                    }
                                }
                            }
                        }));
                    });

                    // Depth is fetched once per contract. If a contract appears twice in the list,
                    // the later fetch overwrites the earlier entry, so each key maps to one depth.
                    var dicExecuteDepth = new Dictionary<string, JsonDepth>();
                    for (int i = 0; i < executeContractList.Count; i++)
                    {
                        var jsonDepth = MdcDetail.MdcGetDepth(executeContractList[i]);

                        if (dicExecuteDepth.ContainsKey(executeContractList[i])) dicExecuteDepth[executeContractList[i]] = jsonDepth;
                        else dicExecuteDepth.Add(executeContractList[i], jsonDepth);
                    }

                    // Contracts with no depth yet (a null result) are collected. Pricing is
                    // skipped for the whole pass while any of them is missing.
                    var noExecuteList = new List<string>();
                    foreach (var kvp in dicExecuteDepth)
                    {
                        if (kvp.Value == null) noExecuteList.Add(kvp.Key);
                    }

                    if (noExecuteList.Count != 0)
                    {
                        for (int i = 0; i < noExecuteList.Count; i++)
                        {
                            if (!executeContractList.Exists(p => p.Equals(noExecuteList[i])))
                                executeContractList.Add(noExecuteList[i]);
                        }

                        if (contractList.Count != 0)
                        {
                            // Missing contracts are subscribed in one call, but only when
                            // contractList is non-empty. A later pass then finds depth for them.
                            await Task.Run(() => { MdcDetail.MdcExecuteSubscribe(noExecuteList); });
                        }
                    }
                    else
                    {
                        // A snapshot of every non-blank row is taken on the UI thread with a
                        // synchronous Invoke, so the list is complete before any calculation
                        // starts.
                        var runProfitLossList = new List<RunProfitLoss>();
                        await Task.Run(() =>
                        {
                            coveredGridView.Invoke(new Action(() =>
                            {
                                foreach (DataGridViewRow row in coveredGridView.Rows)
                                {
                                    string executeContract = row.Cells["contract"]?.Value.ToString().Trim();
                                    if (!string.IsNullOrEmpty(executeContract))
                                    {
                                        // The market price written to the grid is the depth's
                                        // LastPrice, or 0 when the contract has no depth entry. It
                                        // is then parsed back into the snapshot, so a missing
                                        // price shows up as 0 below.
                                        row.Cells["marketprice"].Value = dicExecuteDepth.ContainsKey(executeContract) ? dicExecuteDepth[executeContract].LastPrice : 0;

                                        var runProfitLoss = new RunProfitLoss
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

                        double setupProfit = 0, setupLoss = 0;
                        // If a threshold box fails to parse, its value stays 0. With both at 0,
                        // any result triggers the close-all branch below, because every value is
                        // either >= 0 or <= 0.
                        double.TryParse(txProfit.Text, out setupProfit);
                        double.TryParse(txLoss.Text, out setupLoss);

                        if (runProfitLossList.Count != 0)
                        {
                            // zerocount counts rows priced at 0, filledFuturesCount counts filled futures
                            // legs, and tempMinLoss sums the premium paid on filled option legs.
                            int zerocount = 0, filledFuturesCount = 0;
                            double tempMinLoss = 0;
                            double profitLoss = await Task.Run(() =>
                            {
                                double sumProfitLoss = 0;
                                foreach (var runProfitLoss in runProfitLossList)
                                {
                                    // A row priced at 0 on either side counts here. Any such row
                                    // stops this pass from updating the P/L box or placing orders.
                                    if (runProfitLoss.EntrustDeal.ToString().Equals("0") || runProfitLoss.MarketPrice.ToString().Equals("0")) zerocount++;

                                    if (!string.IsNullOrEmpty(runProfitLoss?.ContractCode))
                                    {
                                        // Only filled legs, those with a deal time, add to profit
                                        // or loss.
                                        if (!string.IsNullOrEmpty(runProfitLoss?.DealTime))
                                        {
                                            // Worked example: market 16510, entry 16500, side 1
                                            // gives a disparity of 10. A futures leg adds
                                            // 10*10=100. For an option leg with market 60, entry
                                            // 50 and side -1, the disparity is -10, the leg adds
                                            // -10*50=-500, and tempMinLoss gains 50*-50=-2500.
                                            double priceDisparity = (runProfitLoss.MarketPrice - runProfitLoss.EntrustDeal) * runProfitLoss.Side;

                                            // The number of dot-separated parts tells the leg
                                            // type: two parts for a futures leg, four for an
                                            // option leg. Codes with any other part count add
                                            // nothing.
                                            if (runProfitLoss.ContractCode.Split('.').Length == 2) //單式 期貨
                                            {
                                                sumProfitLoss = sumProfitLoss + (priceDisparity * 10);
                                                filledFuturesCount++;
                                            }

                                            if (runProfitLoss.ContractCode.Split('.').Length == 4) //單式 選擇權
                                            {
                                                sumProfitLoss = sumProfitLoss + (priceDisparity * 50);
                                                tempMinLoss = tempMinLoss + (runProfitLoss.EntrustDeal * -50);
                                            }
                                        }
                                    }
                                }
                                // The sum is rounded to a whole number before it is compared with
                                // the thresholds.
                                return Math.Round(sumProfitLoss);
                            });

                            if (zerocount == 0)
                            {
                                // initalMinLoss is refreshed only on passes where every row has
                                // non-zero prices.
                                initalMinLoss = Math.Round(tempMinLoss);
                                txProLos.Text = Math.Round(profitLoss).ToString();
                                txProLos.ForeColor = (profitLoss > 0 ? Color.Red : (profitLoss < 0 ? Color.Green : Color.Black));

                                if (profitLoss >= setupProfit || profitLoss <= setupLoss)
                                {
                                    // When both thresholds are crossed, the profit label wins
                                    // because it is tested first.
                                    var releaseType = profitLoss >= setupProfit ? "停利" : (profitLoss <= setupLoss ? "停損" : string.Empty);

                                    var covStrategyCode = string.Empty;
                                    // The loop leaves covStrategyCode set to the last strategy's
                                    // code, or empty when the list is empty.
                                    for (int i = 0; i < coveredStrategyList.Count; i++)
                                    {
                                        covStrategyCode = coveredStrategyList[i].CoveredCode.Trim();
                                    }

                                    var executeStatus = new ExecuteStatus
                                    {
                                        nDate = string.Empty,
                                        nTime = string.Empty,
                                        nCoveredCode = covStrategyCode,
                                        nReleaseTime = string.Empty,
                                        nMemo = releaseType
                                    };
                                    // The strategy is marked stopped before the positions are
                                    // closed.
                                    await Task.Run(() => { DataCollation.StopCoveredStrategy(executeStatus); });

                                    await AllCoverExecute();
                                }
                                else
                                {
                                    if (chkDueOut.Checked)
                                    {
                                        // The expiry close needs both expiry times to have been
                                        // set, which means neither is still default(DateTime).
                                        if (futDueDataTime != default(DateTime) && optDueDataTime != default(DateTime))
                                        {
                                            // This runs only when the options have expired but the
                                            // futures have not.
                                            if (DateTime.Compare(optDueDataTime, DateTime.Now) < 0 && DateTime.Compare(futDueDataTime, DateTime.Now) > 0) //選擇權到期，期貨尚未到期
                                            {
                                                var covStrategyCode = string.Empty;
                                                for (int i = 0; i < coveredStrategyList.Count; i++)
                                                {
                                                    covStrategyCode = coveredStrategyList[i].CoveredCode.Trim();
                                                }

                                                var executeStatus = new ExecuteStatus
                                                {
                                                    nDate = string.Empty,
                                                    nTime = string.Empty,
                                                    nCoveredCode = covStrategyCode,
                                                    nReleaseTime = string.Empty,
                                                    nMemo = "到期"
                                                };
                                                await Task.Run(() => { DataCollation.StopCoveredStrategy(executeStatus); });

                                                // Only filled legs are closed. Each one gets a new
                                                // 32-hex-digit ClOrdID, so the closing order does
                                                // not reuse the opening order's id.
                                                foreach (var runProfitLoss in runProfitLossList)
                                                {
                                                    if (!string.IsNullOrEmpty(runProfitLoss?.ContractCode))
                                                    {
                                                        if (!string.IsNullOrEmpty(runProfitLoss?.DealTime))
                                                        {
                                                            runProfitLoss.Guid = Guid.NewGuid().ToString("N");
                                                            string[] contractArray = runProfitLoss.ContractCode.Split('.');
                                                            string guid = runProfitLoss.Guid;
                                                            int side = runProfitLoss.Side;

                                                            TwfNew twfOrder = null;
                                                            // Only futures legs get a closing order here. For
                                                            // four-part option codes twfOrder stays null and
                                                            // nothing is sent.
                                                            if (contractArray.Length == 2) //單式 期貨
                                                            {
                                                                // The side is reversed from the held side (positive
                                                                // sends "S", negative sends "B") and PosEff is "C".
                                                                // This is a market order ("M", price 0) for the
                                                                // absolute quantity. For the symbol, the digits from
                                                                // the third character of the second part pick a
                                                                // 1-based entry of callCodeArray, and the second
                                                                // character of that part is appended after it.
                                                                twfOrder = new TwfNew
                                                                {
                                                                    ClOrdID = guid,
                                                                    UsrDef = null,
                                                                    BrkNo = null,
                                                                    IvacNo = null,
                                                                    SubacNo = null,
                                                                    Side = (side < 0 ? "B" : (side > 0 ? "S" : string.Empty)),
                                                                    Symbol = string.Format("{0}{1}{2}", contractArray[0], callCodeArray[int.Parse(contractArray[1].Substring(2)) - 1], contractArray[1].Substring(1, 1)),
                                                                    TIF = "I",
                                                                    PriType = "M",
                                                                    Price = "0",
                                                                    Qty = Math.Abs(side).ToString(),
                                                                    PosEff = "C",
                                                                    DigSgn = null
                                                                };
                                                            }

                                                            if (!string.IsNullOrEmpty(twfOrder?.ToString()))
                                                            {
                                                                // In test mode the order is logged as JSON with
                                                                // nulls left out instead of being sent.
                                                                if (!chkExecuteTest.Checked)
                                                                {
                                                                    await LANMEVIKProcess.ExecuteTwfOrder(twfOrder);
                                                                }
                                                                else
                                                                {
                                                                    Log("測試--" + JsonConvert.SerializeObject(twfOrder, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                // The strategy is released and the pass returns
                                                // early, so the entry loop below does not run after
                                                // an expiry close.
                                                await ReleaseStrategy();
                                                is_RunPrtLos = true;
                                                return;
                                            }
                                        }
                                    }

                                    // Entry phase. Only legs with no deal time yet are considered,
                                    // and each may produce at most one opening order.
                                    foreach (var runProfitLoss in runProfitLossList)
                                    {
                                        if (!string.IsNullOrEmpty(runProfitLoss?.ContractCode))
                                        {
                                            if (string.IsNullOrEmpty(runProfitLoss?.DealTime))
                                            {
                                                // The deal time is taken from the local clock when
                                                // the entry condition is met, not from an exchange
                                                // fill.
                                                var dealtime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                                string[] contractArray = runProfitLoss.ContractCode.Split('.');
                                                string guid = runProfitLoss.Guid;
                                                int side = runProfitLoss.Side;
                                                double marketPrice = runProfitLoss.MarketPrice;
                                                double entrustDeal = runProfitLoss.EntrustDeal;

                                                TwfNew twfOrder = null;
                                                switch (contractArray.Length)
                                                {
                                                    case 2: //單式 期貨
                                                        {
                                                            // A long futures leg opens once the market is at or
                                                            // above the entry price, and a short one once it is
                                                            // at or below. For example, side 1 with entry 16500
                                                            // opens at 16510, and side -1 with entry 16500 waits
                                                            // at 16510.
                                                            if ((side > 0 && marketPrice >= entrustDeal) || (side < 0 && marketPrice <= entrustDeal))
                                                            {
                                                                if (coveredGridView.InvokeRequired)
                                                                {
                                                                    // The recorded entry price becomes the observed
                                                                    // market price. The grid update is marshalled to the
                                                                    // UI thread when needed.
                                                                    coveredGridView.BeginInvoke(new Action(() => { replaceCoveredGrid(marketPrice, dealtime, guid); }));
                                                                }
                                                                else
                                                                {
                                                                    replaceCoveredGrid(marketPrice, dealtime, guid);
                                                                }

                                                                // This opening order uses the held side directly
                                                                // (positive sends "B") and PosEff "O". The symbol is
                                                                // built the same way as in the closing order.
                                                                twfOrder = new TwfNew
                                                                {
                                                                    ClOrdID = guid,
                                                                    UsrDef = null,
                                                                    BrkNo = null,
                                                                    IvacNo = null,
                                                                    SubacNo = null,
                                                                    Side = (side > 0 ? "B" : (side < 0 ? "S" : string.Empty)),
                                                                    Symbol = string.Format("{0}{1}{2}", contractArray[0], callCodeArray[int.Parse(contractArray[1].Substring(2)) - 1], contractArray[1].Substring(1, 1)),
                                                                    TIF = "I",
                                                                    PriType = "M",
                                                                    Price = "0",
                                                                    Qty = Math.Abs(side).ToString(),
                                                                    PosEff = "O",
                                                                    DigSgn = null
                                                                };
                                                            }
                                                        }
                                                        break;
                                                    // Option legs open only after at least one futures
                                                    // leg has filled in this pass, since filledFuturesCount counts
                                                    // filled futures rows.
                                                    case 4: //單式 選擇權
                                                        {
                                                            // filledFuturesCount comes from the P/L sum above,
                                                            // so it counts only futures rows that were filled
                                                            // before this loop started. A futures leg that opens
                                                            // in this same loop does not count until the next
                                                            // pass.
                                                            if (filledFuturesCount != 0)
                                                            {
                                                                // numTouchPrice is reset to 0 when an option leg
                                                                // opens.
                                                                numTouchPrice.Value = 0;
                                                                if (coveredGridView.InvokeRequired)
                                                                {
                                                                    coveredGridView.BeginInvoke(new Action(() => { replaceCoveredGrid(marketPrice, dealtime, guid); }));
                                                                }
                                                                else
                                                                {
                                                                    replaceCoveredGrid(marketPrice, dealtime, guid);
                                                                }

                                                                // The fourth part picks the table: "C" selects
                                                                // callCodeArray and "P" selects putCodeArray, using
                                                                // the 1-based number taken from the third character
                                                                // onward of the third part. Any other letter gives
                                                                // an empty code.
                                                                var callPutCode = contractArray[3].Equals("C") ? callCodeArray[int.Parse(contractArray[2].Substring(2)) - 1] : (contractArray[3].Equals("P") ? putCodeArray[int.Parse(contractArray[2].Substring(2)) - 1] : string.Empty);

                                                                twfOrder = new TwfNew
                                                                {
                                                                    ClOrdID = guid,
                                                                    UsrDef = null,
                                                                    BrkNo = null,
                                                                    IvacNo = null,
                                                                    SubacNo = null,
                                                                    Side = (side > 0 ? "B" : (side < 0 ? "S" : string.Empty)),
                                                                    Symbol = string.Format("{0}{1}{2}{3}", contractArray[0], contractArray[1].PadLeft(5, '0'), callPutCode, contractArray[2].Substring(1, 1)),
                                                                    TIF = "I",
                                                                    PriType = "M",
                                                                    Price = "0",
                                                                    Qty = Math.Abs(side).ToString(),
                                                                    PosEff = "O",
                                                                    DigSgn = null
                                                                };
                                                            }
                                                        }
                                                        break;
                                                }

                                                // twfOrder?.ToString() is null when no order was
                                                // built, so a leg that did not meet its condition
                                                // sends nothing.
                                                if (!string.IsNullOrEmpty(twfOrder?.ToString()))
                                                {
                                                    if (!chkExecuteTest.Checked)
                                                    {
                                                        await LANMEVIKProcess.ExecuteTwfOrder(twfOrder);
                                                    }
                                                    else
                                                    {
                                                        Log("測試--" + JsonConvert.SerializeObject(twfOrder, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                is_RunPrtLos = true;
            }
            catch (Exception ex)
            {
                Log(string.Format("runPrtLos: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Writes the fill price and deal time into the grid row whose guid matches, then saves the
        /// same values through DataCollation on a background task. If no row matches, the grid is
        /// unchanged but the save still runs.
        /// </summary>
        private async void replaceCoveredGrid(double entrustdeal, string dealtime, string guid)
        {
            foreach (DataGridViewRow row in coveredGridView.Rows)
            {
                // A null guid cell is treated as empty, and those rows are skipped.
                string thisGuid = row.Cells["guid"].Value != null ? row.Cells["guid"].Value.ToString().Trim() : string.Empty;

                if (!string.IsNullOrEmpty(thisGuid))
                {
                    if (thisGuid.Equals(guid))
                    {
                        row.Cells["entrustdeal"].Value = entrustdeal;
                        row.Cells["dealtime"].Value = dealtime;
                    }
                }
            }

            await Task.Run(() => { DataCollation.ReplaceEntrustDeal(entrustdeal, dealtime, guid); });
        }

        /// <summary>
        /// Handles status messages from the order API. The text before the first colon picks the
        /// action, and anything it does not recognise goes only to the file log.
        /// </summary>
        public void OrderProcess(string msg)
        {
            string[] strArray = msg.Split(':');

            switch (strArray[0])
            {
                case "LinkMsg":
                    // Only the text between the first and second colon is logged.
                    Log(strArray[1]);
                    // On a relink, the first-connection setup of the user controls is skipped.
                    if (!is_ReLink)
                    {
                        enableUserSetup();
                    }
                    break;
                case "LinkSuccess":
                    if (!is_ReLink)
                    {
                        btnDislink.Enabled = true;
                        btnDislink.ForeColor = Color.Green;
                    }
                    // Each successful link starts execution again, including relinks. The server
                    // selection radio buttons are then locked.
                    runExecute();
                    Log("連線成功");
                    rbMainIp.Enabled = false;
                    rbBackupIp.Enabled = false;
                    break;
                case "CASuccess":
                    if (!is_ReLink)
                    {
                        // The account list is loaded only on the first connection. is_Link, which
                        // lets the WebSocket handlers reconnect, is set on every CASuccess.
                        initalAccount();
                        enableAccountSetup();
                    }
                    Log("取得帳號成功");
                    is_Link = true;
                    break;
                case "IsReLink":
                    if (webSocket4Net != null)
                    {
                        // The handlers are removed before Dispose so the old socket's Closed or
                        // Error events cannot start a reconnect. The field is cleared so it cannot
                        // be used again.
                        webSocket4Net.Opened -= WebSocket4Net_Opened;
                        webSocket4Net.Error -= websocket_Error;
                        webSocket4Net.Closed -= websocket_Closed;
                        webSocket4Net.MessageReceived -= WebSocket4Net_MessageReceived;
                        webSocket4Net.Dispose();
                        webSocket4Net = null;
                    }

                    // This blocks the calling thread for one second before the relink flag is set.
                    Thread.Sleep(1000);

                    is_ReLink = true;
                    Log("重連下單API");
                    break;
                case "Timeup End CoveredTrader":
                    {
                        Log("終止週週選");
                        // Ends the whole process with the current exit code.
                        Environment.Exit(Environment.ExitCode);
                    }
                    break;
                default:
                    WriteLog(currentDateTime.ToString("yyyy/MM/dd HH:mm:ss.fff"));
                    WriteLog(msg);
                    break;
            }
        }

        /// <summary>
        /// Fills the futures account box from the certificate entries that contain "期". It selects
        /// the account saved in the ini file under UserSetup/edfuturesAccount only if that account
        /// is in the list.
        /// </summary>
        private void initalAccount()
        {
            futuresAccount = initSetup.IniReadValue("UserSetup", "edfuturesAccount");
            cbFuturesAccount.Text = futuresAccount;

            var listFuturesAcc = new List<string>();
            List<string> caMsgList = LANMEVIKProcess.getCAMsg();
            for (int i = 0; i < caMsgList.Count; i++)
            {
                if (caMsgList[i].Contains("期")) listFuturesAcc.Add(caMsgList[i]);
            }

            cbFuturesAccount.Items.Clear();
            cbFuturesAccount.Items.AddRange(listFuturesAcc.ToArray());
            caMsgList.Clear();

            if (listFuturesAcc.Exists(p => p.Equals(futuresAccount)))
            {
                // The account text is split on '-'. The second field is the branch and the third
                // is the account, so "a-b-c" gives faccNo "b-c". A matched entry with fewer than
                // three fields would throw here.
                string[] accFields = futuresAccount.Split('-');
                string branch_no = accFields[1];
                string account = accFields[2];
                faccNo = string.Format("{0}-{1}", branch_no, account);

                cbFuturesAccount.Text = futuresAccount;
                LANMEVIKProcess.setFuturesAccount(branch_no, account, faccNo);
            }
            else
            {
                // An empty saved account clears the box without a log message. An account that was
                // saved but not found is logged before the box is cleared.
                if (!futuresAccount.Equals(string.Empty)) Log(string.Format("查無 {0} 之帳號，請重新選擇。", futuresAccount));
                cbFuturesAccount.Text = string.Empty;
            }

            listFuturesAcc.Clear();
        }

        /// <summary>
        /// Applies the user's choice. Text with fewer than three '-' fields is rejected with a log
        /// message and the previous account setting is kept.
        /// </summary>
        private void cbFuturesAccount_SelectedIndexChanged(object sender, EventArgs e)
        {
            futuresAccount = cbFuturesAccount.Text;
            string[] accFields = futuresAccount.Split('-');
            if (accFields.Length > 2)
            {
                string branch_no = accFields[1];
                string account = accFields[2];
                faccNo = string.Format("{0}-{1}", branch_no, account);
                LANMEVIKProcess.setFuturesAccount(branch_no, account, faccNo);
            }
            else
            {
                Log("請確認選擇之期貨下單帳號");
            }
        }

        public void websocketCreateLink()
        {
            // Connects to authorizationIP with the library's default protocol version and no
            // explicit SSL protocol. The handlers are attached before Open so no early event is
            // lost.
            webSocket4Net = new WebSocket4Net.WebSocket(authorizationIP, "", null, null, "", "", WebSocketVersion.None, null, SslProtocols.None, 0);
            webSocket4Net.Opened += WebSocket4Net_Opened;
            webSocket4Net.Error += websocket_Error;
            webSocket4Net.Closed += websocket_Closed;
            webSocket4Net.MessageReceived += WebSocket4Net_MessageReceived;
            webSocket4Net.Open();
        }

        private void WebSocket4Net_Opened(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// This reconnects only when the socket is neither open nor connecting. It clears the login
        /// flag, unhooks and disposes the socket, waits one second on the event thread, and opens a
        /// new link if is_Link is set.
        /// </summary>
        private void websocket_Error(object sender, EventArgs e)
        {
            if (webSocket4Net.State != WebSocketState.Open && webSocket4Net.State !=  WebSocketState.Connecting)
            {
                is_Login = false;
                if (webSocket4Net != null)
                {
                    webSocket4Net.Opened -= WebSocket4Net_Opened;
                    webSocket4Net.Error -= websocket_Error;
                    webSocket4Net.Closed -= websocket_Closed;
                    webSocket4Net.MessageReceived -= WebSocket4Net_MessageReceived;
                    webSocket4Net.Dispose();
                }
                Thread.Sleep(1000);
                if (is_Link) websocketCreateLink();
            }
        }

        /// <summary>
        /// Uses the same reconnect sequence as the error handler, so either event alone is enough
        /// to rebuild the link.
        /// </summary>
        private void websocket_Closed(object sender, EventArgs e)
        {
            if (webSocket4Net.State != WebSocketState.Open && webSocket4Net.State != WebSocketState.Connecting)
            {
                is_Login = false;
                if (webSocket4Net != null)
                {
                    webSocket4Net.Opened -= WebSocket4Net_Opened;
                    webSocket4Net.Error -= websocket_Error;
                    webSocket4Net.Closed -= websocket_Closed;
                    webSocket4Net.MessageReceived -= WebSocket4Net_MessageReceived;
                    webSocket4Net.Dispose();
                }
                Thread.Sleep(1000);
                if (is_Link) websocketCreateLink();
            }
        }

        /// <summary>
        /// A plain "true" starts the login step. Any other message is treated as a JSON payload.
        /// </summary>
        private async void WebSocket4Net_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            if (e.Message.Equals("true"))
            {
                // The encrypted login text comes from RemoteEncrypt using the entered id and
                // systemCode. An empty result stops the login.
                var getText = await new RemoteEncrypt.RemoteEncrypt().Remote(txId.Text.Trim(), systemCode);
                encryptText = getText;
                if (encryptText.Equals(string.Empty))
                {
                    Log("無法取得加密字串");
                    return;
                }

                Log("登入驗證");
                // "//" in the encrypted text is sent as "%%". Incoming compressed payloads reverse
                // this with "%%" back to "//".
                var extMessage = new JnSend { ExecuteItem = "Certificate", certificate = new Certificate { Id = encryptText.Replace("//", "%%"), PlatformCode = systemCode } };
                webSocket4Net.Send(JsonConvert.SerializeObject(extMessage, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));
                WriteLog(string.Format("{0} Send Certificate: {1}", currentDateTime.ToString("yyyy/MM/dd HH:mm:ss"), JsonConvert.SerializeObject(extMessage, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore })));
            }
            else
            {
                // Several character sequences are removed from the text before parsing, so a
                // payload that needs them will not deserialize the same way.
                string readText = e.Message.Replace("//", string.Empty).Replace("..", string.Empty).Replace("'", string.Empty).Replace(";", string.Empty).Replace("--", string.Empty);
                try
                {
                    bool analysisSuccess = true;
                    JnReceive jnReceive = null;
                    try
                    {
                        jnReceive = JsonConvert.DeserializeObject<JnReceive>(readText);
                    }
                    catch (Exception ex)
                    {
                        // A payload that fails to parse goes only to the file log, and it is
                        // dropped.
                        WriteLog(string.Format("{0} {1}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), ex.Message));
                        analysisSuccess = false;
                    }

                    if (analysisSuccess)
                        ReceiveProcess(jnReceive);
                }
                catch (Exception ex)
                {
                    Log(string.Format("netReceived: {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// Moves the dispatch off the calling thread. receiveProcess is async void, so the task
        /// finishes when that method reaches its first await, not when it completes.
        /// </summary>
        public async void ReceiveProcess(JnReceive jnReceive)
        {
            await Task.Run(() =>
            {
                receiveProcess(jnReceive);
            });
        }

        /// <summary>
        /// Dispatches on ExecuteItem. Items it does not recognise are ignored, and any exception is
        /// logged rather than thrown.
        /// </summary>
        private async void receiveProcess(JnReceive jnReceive)
        {
            try
            {
                switch (jnReceive.ExecuteItem)
                {
                    case "InitalPlatform":
                        if (jnReceive.jnInitalPlatform.Pass)
                        {
                            is_Login = true;
                            // Only an eight-character due date is reformatted, from yyyyMMdd to
                            // yyyy/MM/dd. Any other length leaves dueDate unchanged.
                            if (jnReceive.jnInitalPlatform.DueDate.Length == 8)
                            {
                                dueDate = string.Format("{0}/{1}/{2}",
                                    jnReceive.jnInitalPlatform.DueDate.Substring(0, 4),
                                    jnReceive.jnInitalPlatform.DueDate.Substring(4, 2),
                                    jnReceive.jnInitalPlatform.DueDate.Substring(6, 2));
                            }

                            if (!jnReceive.jnInitalPlatform.CertificateStatus.Equals(string.Empty))
                            {
                                Log(jnReceive.jnInitalPlatform.CertificateStatus);
                            }

                            if (!initalRateText.Equals(string.Empty))
                            {
                                var rateArray = initalRateText.Split(',');
                                // The saved rate text is used only if it has exactly 20
                                // comma-separated values that all parse and none of which equals
                                // -1. Otherwise rateList keeps its current contents.
                                if (rateArray.Length == 20)
                                {
                                    var lstDouble = new List<double>();
                                    for (int i = 0; i < rateArray.Length; i++)
                                    {
                                        double douRow = -1;
                                        if (double.TryParse(rateArray[i], out douRow))
                                        {
                                            if (douRow != -1) lstDouble.Add(douRow);
                                        }
                                    }

                                    if (lstDouble.Count == 20)
                                    {
                                        rateList = new List<double>(lstDouble);
                                    }
                                }
                            }

                            // The rate crawl finishes before market data is started with the
                            // entered id and password.
                            await Task.Run(() =>
                            {
                                crawlerRate();
                            });

                            await Task.Run(() =>
                            {
                                MdcDetail.MdcStart(txId.Text.Trim(), txPw.Text.Trim());
                            });
                        }
                        else
                        {
                            Log(jnReceive.jnInitalPlatform.CertificateStatus);
                            // A failed platform check logs the status and drops the link.
                            disLink();
                        }
                        break;
                    case "InitRuntimeVix":
                        if (!string.IsNullOrEmpty(jnReceive.jnVixDataList))
                        {
                            // The payload reverses the "%%" substitution, is decompressed, and is
                            // merged into vixDataList with Union. initSortVix then makes the next
                            // live tick sort the merged list once.
                            var jnVixDataList = JsonConvert.DeserializeObject<JnVixDataList>(Decompress(jnReceive.jnVixDataList.Replace("%%", "//")));
                            vixDataList = vixDataList.Union(jnVixDataList.jnVixDataList).ToList();
                            initSortVix = true;
                        }
                        break;
                    case "RuntimeVix":
                        if (!string.IsNullOrEmpty(jnReceive.VixData.DateTime))
                        {
                            if (initSortVix)
                            {
                                // The merged history is sorted by time on the first tick after a
                                // bulk load, so the index-from-end reads below see the latest
                                // values.
                                vixDataList.Sort((x, y) => Convert.ToDateTime(x.DateTime).CompareTo(Convert.ToDateTime(y.DateTime)));
                                initSortVix = false;
                            }

                            // A tick is appended only if no entry has the same DateTime text,
                            // which keeps duplicates out.
                            if (!vixDataList.Exists(p => p.DateTime.Equals(jnReceive.VixData.DateTime)))
                            {
                                vixDataList.Add(jnReceive.VixData);
                            }

                            // Nothing is shown or computed until srv is non-zero.
                            if (srv != 0)
                            {
                                var srvText = string.Format("{0} / {1}", srv, jnReceive.VixData.Vix);
                                if (lbSRV.InvokeRequired)
                                {
                                    lbSRV.BeginInvoke(new MethodInvoker(() => { lbSRV.Text = srvText; }));
                                }
                                else
                                {
                                    lbSRV.Text = srvText;
                                }

                                await Task.Run(() =>
                                {
                                    // Both moving averages use four entries per unit of term, and
                                    // five extra units of history are required. For example, a
                                    // short term of 5 and a long term of 20 need at least 100
                                    // entries. They average the last 20 and the last 80 values,
                                    // and those include the tick just appended.
                                    if (vixDataList.Count >= (setupLongTerm + 5) * 4)
                                    {
                                        double shortVIX = 0, longVIX = 0, shortMA, longMA;
                                        // The short sum is collected inside the long loop. This
                                        // covers the full short window only when the short term is
                                        // no longer than the long term.
                                        for (int i = 0; i < setupLongTerm * 4; i++)
                                        {
                                            if (i < setupShortTerm * 4) shortVIX += vixDataList[vixDataList.Count - 1 - i].Vix;
                                            longVIX += vixDataList[vixDataList.Count - 1 - i].Vix;
                                        }

                                        shortMA = shortVIX / (setupShortTerm * 4);
                                        longMA = longVIX / (setupLongTerm * 4);

                                        // The signal is 1 (red) when the current VIX is below a
                                        // short average that is at or below the long average. It
                                        // is -1 (green) when the current VIX is above a short
                                        // average that is at or above the long average. Otherwise
                                        // it is 0 (black).
                                        int vixSignal = ((jnReceive.VixData.Vix < shortMA) && (shortMA <= longMA)) ? 1 : ((jnReceive.VixData.Vix > shortMA) && (shortMA >= longMA)) ? -1 : 0;

                                        if (lbSRV.InvokeRequired)
                                        {
                                            lbSRV.BeginInvoke(new MethodInvoker(() =>
                                            {
                                                lbSRV.ForeColor = vixSignal == 1 ? Color.Red : (vixSignal == -1 ? Color.Green : Color.Black);
                                            }));
                                        }
                                        else
                                        {
                                            lbSRV.ForeColor = vixSignal == 1 ? Color.Red : (vixSignal == -1 ? Color.Green : Color.Black);
                                        }
                                    }
                                });
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Log(string.Format("receiveProcess: {0}", ex.Message));
            }
        }

        private void WriteLog(string msg)
        {
            _logWritter.AppendLog(msg, "");
        }

        /// <summary>
        /// The timestamped line goes into the shared buffer under its lock. The untimestamped text
        /// goes to the file, and the UI is then asked to drain the buffer.
        /// </summary>
        public void Log(string msg)
        {
            lock (_lstLogs)
            {
                _lstLogs.Add(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " " + msg);
            }

            WriteLog(msg);

            UpdateLogUI();
        }

        private void UpdateLogUI()
        {
            try
            {
                // An empty buffer returns at once. This happens to queued calls that run after an
                // earlier call has already drained the lines they added.
                if (_lstLogs.Count == 0)
                    return;

                if (InvokeRequired)
                {
                    // Off the UI thread, the method re-queues itself only while the form has a
                    // live handle. Otherwise the lines wait in the buffer for a later call.
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new MethodInvoker(() => { UpdateLogUI(); }));
                    return;
                }

                string[] logs;
                lock (_lstLogs)
                {
                    // The buffer is copied and cleared under the lock, so lines added meanwhile
                    // are kept for the next drain.
                    logs = _lstLogs.ToArray();
                    _lstLogs.Clear();
                }

                logBox.Items.AddRange(logs);
                // The list scrolls so the newest line is visible.
                logBox.TopIndex = logBox.Items.Count - 1;
            }
            catch (Exception ex)
            {
                // A failure here goes only to the file log, since Log would call this method again.
                WriteLog(ex.Message);
            }
        }

        private void ShowMessage(string messText)
        {
            // Invoke is synchronous and the box is modal, so the caller blocks until the user
            // closes the message.
            this.Invoke(new MethodInvoker(() => { MessageBox.Show(messText, "提示", MessageBoxButtons.OK); }));
        }

        /// <summary>
        /// Turns the text into UTF-8 bytes, gzips them and returns Base64. On any failure it logs
        /// and returns an empty string.
        /// </summary>
        public string Compress(string value)
        {
            string strResult = string.Empty;
            try
            {
                byte[] bytData = Encoding.UTF8.GetBytes(value);
                using (var outFile = new MemoryStream())
                {
                    // The gzip stream is disposed before the buffer is read so the compressed data
                    // is fully flushed. The memory buffer can still be read after that.
                    using (var gZipStream = new GZipStream(outFile, CompressionMode.Compress))
                    {
                        gZipStream.Write(bytData, 0, bytData.Length);
                    }
                    strResult = Convert.ToBase64String(outFile.ToArray());
                }
            }
            catch (Exception ex)
            {
                Log("Compress Error: " + ex.ToString());
            }

            return strResult;
        }
    }
}
