/*
 * Builds and shows a preview of a covered trade and then freezes it for execution. The preview
 * pairs a short option leg with five futures orders. viewCoveredExecute polls once a second while
 * the connection, login and preview flags hold and execution has not started. Each pass picks a
 * strike near the last futures price and reads that option's quotes through MdcDetail.MdcGetDepth.
 * It then builds a list of ViewExecute legs and stores it in the shared executeItems field.
 * viewExecuteItems writes that list into coveredGridView, moves the strike highlight in
 * optionGridView and totals the profit and loss figures. runExecute stops the preview by setting
 * isExecute, locks the setup controls and rewrites the grid from coveredStrategyList.
 * unDisplayCovered clears everything and ends the polling loop.
 */
using MdcCSApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CoveredTrader
{
    public partial class CoveredTrader : Form
    {
        /// <summary>
        /// Preview polling loop. Each pass either rebuilds the leg list and hands it to
        /// viewExecuteItems, or calls unDisplayCovered and shows a message. Because
        /// unDisplayCovered clears is_ViewExecute, every failure path, including a caught
        /// exception, ends the loop after the one-second delay. Passes that stop early on a missing
        /// quote (depth == null), or on an unmatched coveredStatus, keep the loop running.
        /// </summary>
        private async void viewCoveredExecute()
        {
            // The conditions are rechecked only between passes. runExecute setting isExecute, or
            // anything clearing is_ViewExecute, takes effect at most one delay later.
            while (is_Link && is_Login && is_ViewExecute && !isExecute)
            {
                try
                {
                    // Both a futures key and an option key must be set. optKey is later split on
                    // '.', and its first two parts are used to build option codes.
                    if (!futKey.Equals(string.Empty) && !optKey.Equals(string.Empty))
                    {
                        // A lastPrice of zero is treated as "no price yet", and the preview is
                        // torn down rather than built on a zero base.
                        if (lastPrice != 0)
                        {
                            JsonDepth depth = null;
                            List<ViewExecute> viewExecutes = new List<ViewExecute>();
                            ViewExecute viewExecute;

                            // The lot count comes from the quantity control. Option legs use its
                            // negative as Side; futures legs use it with the sign each case
                            // assigns.
                            int tempQty = int.Parse(numExecutePlus.Value.ToString());
                            int tempCallExercise = 0;
                            int tempPutExercise = 0;
                            string tempCallCode = string.Empty;
                            string tempPutCode = string.Empty;
                            double tempSCallPrice = 0;
                            double tempBCallPrice = 0;
                            double tempSPutPrice = 0;
                            double tempBPutPrice = 0;
                            double tempPrice = 0;
                            // A touch price of zero means "use the live quote": lastAsk for the
                            // long futures ladders and lastBid for the short ones. Any other value
                            // replaces that quote as the ladder's base.
                            double touchPrice = double.Parse(numTouchPrice.Value.ToString());

                            if (tempQty != 0)
                            {
                                // coveredStatus chooses the shape. CL is a call plus long futures,
                                // CS is short futures plus a put, and ZL and ZS add both options
                                // around long or short futures. Any other value matches default
                                // and builds nothing, but the loop keeps polling.
                                switch (coveredStatus)
                                {
                                    case "CL":
                                        tempPrice = lastPrice;
                                        // The call strike is rounded up onto the strike grid above
                                        // price plus gap. For example, lastPrice 17234, gap 100
                                        // and level 50 give Ceiling(17334 / 50) = 347, so the
                                        // strike is 347 × 50 = 17350.
                                        tempCallExercise = (int)Math.Ceiling((tempPrice + setupOptionGap) / setupExeLevel) * setupExeLevel;

                                        // Tries up to three strikes moving away from price (17350,
                                        // 17400, 17450 in the example). The search stops at the
                                        // first one whose first quote bid reaches setupMinCharge.
                                        for (int clflag = 0; clflag < 3; clflag++)
                                        {
                                            // Compares against the last entry of viewStrikeList,
                                            // so that list must be non-empty and sorted upward.
                                            // The break leaves only this for loop. The rest of the
                                            // case still runs with whatever depth was read before.
                                            if (tempCallExercise + (clflag * setupExeLevel) > viewStrikeList[viewStrikeList.Count - 1])
                                            {
                                                ShowMessage("超過選擇權最高履約價");
                                                is_ViewExecute = false;
                                                break;
                                            }

                                            // When isCallModify is set, the fixed modifyCall code
                                            // is queried on every try, while the bound check above
                                            // still uses the computed strike. Otherwise the code
                                            // is the first optKey part, the strike, the second
                                            // optKey part and "C", joined by dots.
                                            tempCallCode = isCallModify ?
                                                modifyCall :
                                                string.Format("{0}.{1}.{2}.C", optKey.Split('.')[0], tempCallExercise + (clflag * setupExeLevel), optKey.Split('.')[1]);

                                            // The depth request runs on the thread pool, so a
                                            // blocking call does not stall the thread running this
                                            // loop.
                                            depth = await System.Threading.Tasks.Task.Run(() => MdcDetail.MdcGetDepth(tempCallCode));

                                            // A strike is accepted only if a depth came back with
                                            // at least one entry and is_Depth is set. Its first
                                            // bid must also be at least the minimum charge. The
                                            // bid becomes the leg's order price and the ask its
                                            // market price.
                                            if (is_Depth && depth != null && depth.BidAskList.Count != 0 && depth.BidAskList[0] != null && depth.BidAskList[0].BidPrice >= setupMinCharge)
                                            {
                                                tempSCallPrice = depth.BidAskList[0].BidPrice;
                                                tempBCallPrice = depth.BidAskList[0].AskPrice;
                                                // Setting the counter to 2 makes the loop's own
                                                // increment end the search after this strike.
                                                clflag = 2;
                                            }
                                        }

                                        // depth stays null when the first strike was already out
                                        // of range or the quote request returned null. This break
                                        // leaves the switch without touching the grid, so the
                                        // previous preview stays on screen.
                                        if (depth == null)
                                        {
                                            break;
                                        }

                                        // A zero bid price means no strike passed the
                                        // minimum-charge test, so no preview is built.
                                        if (tempSCallPrice != 0)
                                        {
                                            // The option is the first row, sold (negative Side) at
                                            // the accepted bid.
                                            viewExecute = new ViewExecute
                                            {
                                                Side = tempQty * -1,
                                                ExecuteContract = tempCallCode,
                                                EntrustDeal = tempSCallPrice,
                                                MarketPrice = tempBCallPrice
                                            };
                                            viewExecutes.Add(viewExecute);

                                            // Five long futures orders ladder down to the base.
                                            // With lastAsk 17240 and a futures gap of 2, y = 0 to
                                            // 4 gives 17248, 17246, 17244, 17242 and 17240, each
                                            // with the last price as market price.
                                            for (int y = 0; y < 5; y++)
                                            {
                                                viewExecute = new ViewExecute
                                                {
                                                    Side = tempQty,
                                                    ExecuteContract = futKey,
                                                    EntrustDeal = touchPrice == 0 ?
                                                        lastAsk + ((4 - y) * setupFuturesGap) :
                                                        touchPrice + ((4 - y) * setupFuturesGap),
                                                    MarketPrice = tempPrice
                                                };
                                                viewExecutes.Add(viewExecute);
                                            }

                                            // executeItems is the shared field handed to the grid
                                            // writer. The lambda below reads the field, not the
                                            // local list, when it runs later on the UI thread.
                                            executeItems = viewExecutes;

                                            // Grid updates must happen on the control's thread.
                                            // From another thread the write is queued without
                                            // waiting; otherwise it runs inline.
                                            if (coveredGridView.InvokeRequired)
                                            {
                                                coveredGridView.BeginInvoke(new Action(() =>
                                                {
                                                    viewExecuteItems(executeItems);
                                                }));
                                            }
                                            else
                                                viewExecuteItems(executeItems);
                                        }
                                        else
                                        {
                                            // Clears the preview and ends the polling loop, then
                                            // explains why through ShowMessage.
                                            unDisplayCovered();
                                            ShowMessage($"選擇權收取點數不足 {setupMinCharge}點，不建議執行");
                                        }
                                        break;
                                    case "CS":
                                        tempPrice = lastPrice;
                                        // The put strike is rounded down onto the grid below price
                                        // minus gap. For example, 17234 − 100 = 17134, and
                                        // Floor(17134 / 50) × 50 = 17100.
                                        tempPutExercise = (int)Math.Floor((tempPrice - setupOptionGap) / setupExeLevel) * setupExeLevel;

                                        // Walks downward through up to three strikes (17100,
                                        // 17050, 17000), bounded below by the first entry of
                                        // viewStrikeList.
                                        for (int csflag = 0; csflag < 3; csflag++)
                                        {
                                            if (tempPutExercise - (csflag * setupExeLevel) < viewStrikeList[0])
                                            {
                                                ShowMessage("不足選擇權最低履約價");
                                                is_ViewExecute = false;
                                                break;
                                            }

                                            tempPutCode = isPutModify ?
                                                modifyPut :
                                                string.Format("{0}.{1}.{2}.P", optKey.Split('.')[0], tempPutExercise - (csflag * setupExeLevel), optKey.Split('.')[1]);

                                            depth = await System.Threading.Tasks.Task.Run(() => MdcDetail.MdcGetDepth(tempPutCode));

                                            // Same acceptance rule as for the call: the first bid
                                            // must reach setupMinCharge.
                                            if (is_Depth && depth != null && depth.BidAskList.Count != 0 && depth.BidAskList[0] != null && depth.BidAskList[0].BidPrice >= setupMinCharge)
                                            {
                                                tempSPutPrice = depth.BidAskList[0].BidPrice;
                                                tempBPutPrice = depth.BidAskList[0].AskPrice;
                                                csflag = 2;
                                            }
                                        }

                                        if (depth == null)
                                        {
                                            break;
                                        }

                                        // A zero bid price means no put strike qualified.
                                        if (tempSPutPrice != 0)
                                        {
                                            // Five short futures orders ladder down from the base.
                                            // With lastBid 17230 and gap 2, they are 17230, 17228,
                                            // 17226, 17224 and 17222.
                                            for (int y = 0; y < 5; y++)
                                            {
                                                viewExecute = new ViewExecute
                                                {
                                                    Side = tempQty * -1,
                                                    ExecuteContract = futKey,
                                                    EntrustDeal = touchPrice == 0 ?
                                                        lastBid - (y * setupFuturesGap) :
                                                        touchPrice - (y * setupFuturesGap),
                                                    MarketPrice = tempPrice
                                                };
                                                viewExecutes.Add(viewExecute);
                                            }

                                            // The put leg is added after the futures rows, so the
                                            // list order is futures first, then the put.
                                            viewExecute = new ViewExecute
                                            {
                                                Side = tempQty * -1,
                                                ExecuteContract = tempPutCode,
                                                EntrustDeal = tempSPutPrice,
                                                MarketPrice = tempBPutPrice
                                            };
                                            viewExecutes.Add(viewExecute);

                                            executeItems = viewExecutes;

                                            if (coveredGridView.InvokeRequired)
                                            {
                                                coveredGridView.BeginInvoke(new Action(() =>
                                                {
                                                    viewExecuteItems(executeItems);
                                                }));
                                            }
                                            else
                                                viewExecuteItems(executeItems);
                                        }
                                        else
                                        {
                                            unDisplayCovered();
                                            ShowMessage($"選擇權收取點數不足 {setupMinCharge}點，不建議執行");
                                        }
                                        break;
                                    case "ZL":
                                        tempPrice = lastPrice;
                                        tempCallExercise = (int)Math.Ceiling((tempPrice + setupOptionGap) / setupExeLevel) * setupExeLevel;
                                        // Both strikes are computed from the same price, one
                                        // rounded up past the gap and one rounded down past it.
                                        tempPutExercise = (int)Math.Floor((tempPrice - setupOptionGap) / setupExeLevel) * setupExeLevel;

                                        for (int zlcflag = 0; zlcflag < 3; zlcflag++)
                                        {
                                            if (tempCallExercise + (zlcflag * setupExeLevel) > viewStrikeList[viewStrikeList.Count - 1])
                                            {
                                                ShowMessage("超過選擇權最高履約價");
                                                is_ViewExecute = false;
                                                break;
                                            }

                                            tempCallCode = isCallModify ?
                                                modifyCall :
                                                string.Format("{0}.{1}.{2}.C", optKey.Split('.')[0], tempCallExercise + (zlcflag * setupExeLevel), optKey.Split('.')[1]);

                                            depth = await System.Threading.Tasks.Task.Run(() => MdcDetail.MdcGetDepth(tempCallCode));

                                            // Unlike CL and CS, no per-leg minimum applies here.
                                            // The first strike with any quote is taken, and the
                                            // charge is checked on the sum of both bids below.
                                            if (is_Depth && depth != null && depth.BidAskList.Count != 0 && depth.BidAskList[0] != null)
                                            {
                                                tempSCallPrice = depth.BidAskList[0].BidPrice;
                                                tempBCallPrice = depth.BidAskList[0].AskPrice;
                                                zlcflag = 2;
                                            }
                                        }

                                        for (int zlpflag = 0; zlpflag < 3; zlpflag++)
                                        {
                                            if (tempPutExercise - (zlpflag * setupExeLevel) < viewStrikeList[0])
                                            {
                                                ShowMessage("不足選擇權最低履約價");
                                                is_ViewExecute = false;
                                                break;
                                            }

                                            tempPutCode = isPutModify ?
                                                modifyPut :
                                                string.Format("{0}.{1}.{2}.P", optKey.Split('.')[0], tempPutExercise - (zlpflag * setupExeLevel), optKey.Split('.')[1]);

                                            // depth is reassigned by the put search. The null test
                                            // that follows therefore reflects only the put side.
                                            depth = await System.Threading.Tasks.Task.Run(() => MdcDetail.MdcGetDepth(tempPutCode));

                                            if (is_Depth && depth != null && depth.BidAskList.Count != 0 && depth.BidAskList[0] != null)
                                            {
                                                tempSPutPrice = depth.BidAskList[0].BidPrice;
                                                tempBPutPrice = depth.BidAskList[0].AskPrice;
                                                zlpflag = 2;
                                            }
                                        }

                                        // Leaves the switch and keeps the current grid when the
                                        // put side got no quote or was out of range at its first
                                        // strike.
                                        if (depth == null)
                                        {
                                            break;
                                        }

                                        // The two bids together must reach the minimum. For
                                        // example, a call bid of 35 and a put bid of 40 give 75,
                                        // which passes a minimum of 60 even though neither bid
                                        // reaches it alone. A leg with no quote adds 0 to the sum.
                                        if ((tempSCallPrice + tempSPutPrice) >= setupMinCharge)
                                        {
                                            viewExecute = new ViewExecute
                                            {
                                                Side = tempQty * -1,
                                                ExecuteContract = tempCallCode,
                                                EntrustDeal = tempSCallPrice,
                                                MarketPrice = tempBCallPrice
                                            };
                                            viewExecutes.Add(viewExecute);

                                            // Same long futures ladder as CL, built from lastAsk
                                            // or the touch price.
                                            for (int y = 0; y < 5; y++)
                                            {
                                                viewExecute = new ViewExecute
                                                {
                                                    Side = tempQty,
                                                    ExecuteContract = futKey,
                                                    EntrustDeal = touchPrice == 0 ?
                                                        lastAsk + ((4 - y) * setupFuturesGap) :
                                                        touchPrice + ((4 - y) * setupFuturesGap),
                                                    MarketPrice = tempPrice
                                                };
                                                viewExecutes.Add(viewExecute);
                                            }

                                            // The list order is call, five futures, then put,
                                            // which viewExecuteItems writes into rows 0 to 6.
                                            viewExecute = new ViewExecute
                                            {
                                                Side = tempQty * -1,
                                                ExecuteContract = tempPutCode,
                                                EntrustDeal = tempSPutPrice,
                                                MarketPrice = tempBPutPrice
                                            };
                                            viewExecutes.Add(viewExecute);

                                            executeItems = viewExecutes;

                                            if (coveredGridView.InvokeRequired)
                                            {
                                                coveredGridView.BeginInvoke(new Action(() =>
                                                {
                                                    viewExecuteItems(executeItems);
                                                }));
                                            }
                                            else
                                                viewExecuteItems(executeItems);
                                        }
                                        else
                                        {
                                            unDisplayCovered();
                                            ShowMessage($"選擇權收取點數不足 {setupMinCharge}點，不建議執行");
                                        }
                                        break;
                                    case "ZS":
                                        tempPrice = lastPrice;
                                        // Same strike rounding as ZL; only the futures direction
                                        // differs.
                                        tempCallExercise = (int)Math.Ceiling((tempPrice + setupOptionGap) / setupExeLevel) * setupExeLevel;
                                        tempPutExercise = (int)Math.Floor((tempPrice - setupOptionGap) / setupExeLevel) * setupExeLevel;

                                        for (int zscflag = 0; zscflag < 3; zscflag++)
                                        {
                                            if (tempCallExercise + (zscflag * setupExeLevel) > viewStrikeList[viewStrikeList.Count - 1])
                                            {
                                                ShowMessage("超過選擇權最高履約價");
                                                is_ViewExecute = false;
                                                break;
                                            }

                                            tempCallCode = isCallModify ?
                                                modifyCall :
                                                string.Format("{0}.{1}.{2}.C", optKey.Split('.')[0], tempCallExercise + (zscflag * setupExeLevel), optKey.Split('.')[1]);

                                            depth = await System.Threading.Tasks.Task.Run(() => MdcDetail.MdcGetDepth(tempCallCode));

                                            if (is_Depth && depth != null && depth.BidAskList.Count != 0 && depth.BidAskList[0] != null)
                                            {
                                                tempSCallPrice = depth.BidAskList[0].BidPrice;
                                                tempBCallPrice = depth.BidAskList[0].AskPrice;
                                                zscflag = 2;
                                            }
                                        }

                                        for (int zspflag = 0; zspflag < 3; zspflag++)
                                        {
                                            if (tempPutExercise - (zspflag * setupExeLevel) < viewStrikeList[0])
                                            {
                                                ShowMessage("不足選擇權最低履約價");
                                                is_ViewExecute = false;
                                                break;
                                            }

                                            tempPutCode = isPutModify ?
                                                modifyPut :
                                                string.Format("{0}.{1}.{2}.P", optKey.Split('.')[0], tempPutExercise - (zspflag * setupExeLevel), optKey.Split('.')[1]);

                                            depth = await System.Threading.Tasks.Task.Run(() => MdcDetail.MdcGetDepth(tempPutCode));

                                            if (is_Depth && depth != null && depth.BidAskList.Count != 0 && depth.BidAskList[0] != null)
                                            {
                                                tempSPutPrice = depth.BidAskList[0].BidPrice;
                                                tempBPutPrice = depth.BidAskList[0].AskPrice;
                                                zspflag = 2;
                                            }
                                        }

                                        if (depth == null)
                                        {
                                            break;
                                        }

                                        if ((tempSCallPrice + tempSPutPrice) >= setupMinCharge)
                                        {
                                            viewExecute = new ViewExecute
                                            {
                                                Side = tempQty * -1,
                                                ExecuteContract = tempCallCode,
                                                EntrustDeal = tempSCallPrice,
                                                MarketPrice = tempBCallPrice
                                            };
                                            viewExecutes.Add(viewExecute);

                                            // Here the futures are short (negative Side) and
                                            // ladder down from lastBid or the touch price, as in
                                            // CS.
                                            for (int y = 0; y < 5; y++)
                                            {
                                                viewExecute = new ViewExecute
                                                {
                                                    Side = tempQty * -1,
                                                    ExecuteContract = futKey,
                                                    EntrustDeal = touchPrice == 0 ?
                                                        lastBid - (y * setupFuturesGap) :
                                                        touchPrice - (y * setupFuturesGap),
                                                    MarketPrice = tempPrice
                                                };
                                                viewExecutes.Add(viewExecute);
                                            }

                                            viewExecute = new ViewExecute
                                            {
                                                Side = tempQty * -1,
                                                ExecuteContract = tempPutCode,
                                                EntrustDeal = tempSPutPrice,
                                                MarketPrice = tempBPutPrice
                                            };
                                            viewExecutes.Add(viewExecute);

                                            executeItems = viewExecutes;

                                            if (coveredGridView.InvokeRequired)
                                            {
                                                coveredGridView.BeginInvoke(new Action(() =>
                                                {
                                                    viewExecuteItems(executeItems);
                                                }));
                                            }
                                            else
                                                viewExecuteItems(executeItems);
                                        }
                                        else
                                        {
                                            unDisplayCovered();
                                            ShowMessage($"選擇權收取點數不足 {setupMinCharge}點，不建議執行");
                                        }
                                        break;
                                    // An unrecognised status builds nothing; the loop keeps
                                    // polling and shows no message.
                                    default:
                                        break;
                                }
                            }
                            else
                            {
                                // A quantity of zero clears the preview and stops the loop.
                                unDisplayCovered();
                                ShowMessage("請選擇交易口數");
                            }
                        }
                        else
                        {
                            // No last price is available, so the preview is cleared and the loop
                            // stops.
                            unDisplayCovered();
                            ShowMessage($"無法取得 {futKey} 之當前價格");
                        }
                    }
                    else
                    {
                        // The futures or option key is not set, so the preview is cleared and the
                        // loop stops.
                        unDisplayCovered();
                        ShowMessage("請確認已選擇期貨及選擇權標的");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the pass, such as a bad optKey split or an empty
                    // viewStrikeList, clears the preview. Because that also clears is_ViewExecute,
                    // the loop ends.
                    unDisplayCovered();
                    ShowMessage("viewCoveredExecute: " + ex.Message);
                }

                // One second between passes, without holding a thread.
                await System.Threading.Tasks.Task.Delay(1000);
            }
        }

        /// <summary>
        /// Clears the preview flag first, on whatever thread calls it, so the polling loop sees the
        /// change. It then does the visible clearing on the UI thread.
        /// </summary>
        private void unDisplayCovered()
        {
            is_ViewExecute = false;
            // The polling loop calls this from a pool thread; the grid's rows are cleared on the
            // UI thread, which may be writing them at the same time.
            if (coveredGridView.InvokeRequired)
            {
                // Invoke blocks until the UI thread has run this method again. On that second call
                // InvokeRequired is false, so the text boxes and grid are cleared there, and the
                // return skips a duplicate clear here.
                coveredGridView.Invoke(new MethodInvoker(unDisplayCovered));
                return;
            }
            // Blank profit and loss boxes mark that no preview is active.
            txProfit.Text = string.Empty;
            txLoss.Text = string.Empty;
            clearCoveredView();
        }

        /// <summary>
        /// Writes a leg list into coveredGridView and moves the strike highlight in optionGridView.
        /// It also computes the profit and loss totals shown in txProfit and txLoss. Any exception
        /// is only logged, so a failed pass leaves the grid partly updated.
        /// </summary>
        private async void viewExecuteItems(List<ViewExecute> executeItems)
        {
            try
            {
                int tempCallLevel = 0;
                int tempPutLevel = 0;

                // Contracts with four dot-separated parts are treated as options. Their second
                // part is the strike and their fourth part is C or P. If several calls or puts
                // appear, the last one wins. Other contracts leave both levels at zero.
                for (int i = 0; i < executeItems.Count; i++)
                {
                    string[] tempStr = executeItems[i].ExecuteContract.Split('.');
                    if (tempStr.Length == 4)
                    {
                        if (tempStr[3].Equals("C"))
                            tempCallLevel = int.Parse(tempStr[1]);
                        if (tempStr[3].Equals("P"))
                            tempPutLevel = int.Parse(tempStr[1]);
                        // levelCode takes the first part of the last option code seen.
                        if (tempStr[3].Equals("C") || tempStr[3].Equals("P"))
                            levelCode = tempStr[0];
                    }
                }

                // The highlight moves only when the call strike has changed since the previous
                // pass, so unchanged passes do not repaint.
                if (callLevel != tempCallLevel)
                {
                    int disCall = -1;
                    int enCall = -1;
                    // Finds the row of the old strike and the row of the new one. Both stay −1
                    // when no row's strikeprice cell matches, for example when a level is 0.
                    foreach (DataGridViewRow row in optionGridView.Rows)
                    {
                        if (int.Parse(row.Cells["strikeprice"].Value.ToString()).Equals(callLevel))
                            disCall = row.Index;
                        if (int.Parse(row.Cells["strikeprice"].Value.ToString()).Equals(tempCallLevel))
                            enCall = row.Index;
                    }
                    // Row indices are found first, and the repaint is queued to the grid's thread.
                    // The old row goes back to its base colours and the new row is tinted.
                    optionGridView.BeginInvoke(new Action(() =>
                    {
                        if (disCall != -1)
                        {
                            optionGridView.Rows[disCall].Cells["callbuyvolume"].Style.BackColor = Color.LavenderBlush;
                            optionGridView.Rows[disCall].Cells["callbuyprice"].Style.BackColor = Color.LavenderBlush;
                            optionGridView.Rows[disCall].Cells["callsellprice"].Style.BackColor = Color.LavenderBlush;
                            optionGridView.Rows[disCall].Cells["callsellvolume"].Style.BackColor = Color.LavenderBlush;
                            optionGridView.Rows[disCall].Cells["calldealprice"].Style.BackColor = Color.White;
                        }
                        if (enCall != -1)
                        {
                            optionGridView.Rows[enCall].Cells["callbuyvolume"].Style.BackColor = Color.LightPink;
                            optionGridView.Rows[enCall].Cells["callbuyprice"].Style.BackColor = Color.LightPink;
                            optionGridView.Rows[enCall].Cells["callsellprice"].Style.BackColor = Color.LightPink;
                            optionGridView.Rows[enCall].Cells["callsellvolume"].Style.BackColor = Color.LightPink;
                            optionGridView.Rows[enCall].Cells["calldealprice"].Style.BackColor = Color.LightPink;
                        }
                    }));
                    // Remembers the strike now highlighted, so the next pass can restore its row.
                    callLevel = tempCallLevel;
                }

                // The same highlight move for the put strike, using the put columns.
                if (putLevel != tempPutLevel)
                {
                    int disPut = -1;
                    int enPut = -1;
                    foreach (DataGridViewRow row in optionGridView.Rows)
                    {
                        if (int.Parse(row.Cells["strikeprice"].Value.ToString()).Equals(putLevel))
                            disPut = row.Index;
                        if (int.Parse(row.Cells["strikeprice"].Value.ToString()).Equals(tempPutLevel))
                            enPut = row.Index;
                    }
                    optionGridView.BeginInvoke(new Action(() =>
                    {
                        if (disPut != -1)
                        {
                            optionGridView.Rows[disPut].Cells["putdealprice"].Style.BackColor = Color.White;
                            optionGridView.Rows[disPut].Cells["putbuyvolume"].Style.BackColor = Color.MintCream;
                            optionGridView.Rows[disPut].Cells["putbuyprice"].Style.BackColor = Color.MintCream;
                            optionGridView.Rows[disPut].Cells["putsellprice"].Style.BackColor = Color.MintCream;
                            optionGridView.Rows[disPut].Cells["putsellvolume"].Style.BackColor = Color.MintCream;
                        }
                        if (enPut != -1)
                        {
                            optionGridView.Rows[enPut].Cells["putdealprice"].Style.BackColor = Color.PaleTurquoise;
                            optionGridView.Rows[enPut].Cells["putbuyvolume"].Style.BackColor = Color.PaleTurquoise;
                            optionGridView.Rows[enPut].Cells["putbuyprice"].Style.BackColor = Color.PaleTurquoise;
                            optionGridView.Rows[enPut].Cells["putsellprice"].Style.BackColor = Color.PaleTurquoise;
                            optionGridView.Rows[enPut].Cells["putsellvolume"].Style.BackColor = Color.PaleTurquoise;
                        }
                    }));
                    putLevel = tempPutLevel;
                }

                // minLoss sums only the option legs. maxProfit adds, for each futures leg, its
                // distance to the opposite strike.
                double minLoss = 0;
                double maxProfit = 0;
                for (int i = 0; i < coveredGridView.Rows.Count; i++)
                {
                    if (i < executeItems.Count)
                    {
                        if (executeItems[i].ExecuteContract.Split('.').Length == 4)
                        {
                            // Each option leg's price adds −50 times that price to minLoss and +50
                            // times that price to maxProfit. A call sold at 60 gives −3000 and
                            // +3000.
                            minLoss += executeItems[i].EntrustDeal * -50;
                            maxProfit += executeItems[i].EntrustDeal * 50;
                        }
                        else
                        {
                            // A long futures leg counts against the call strike and a short one
                            // against the put strike, scaled by 10. For example, a call at 17350
                            // and longs at 17248 to 17240 give (102 + 104 + 106 + 108 + 110) × 10
                            // = 5300. Adding the option's 3000 gives a maxProfit of 8300.
                            if (executeItems[i].Side > 0 && tempCallLevel != 0)
                                maxProfit += (tempCallLevel - executeItems[i].EntrustDeal) * 10;
                            if (executeItems[i].Side < 0 && tempPutLevel != 0)
                                maxProfit += (executeItems[i].EntrustDeal - tempPutLevel) * 10;
                        }

                        // Row i shows item i. Items beyond the grid's row count are not shown, and
                        // they are not counted in either total.
                        coveredGridView.Rows[i].Cells["execute"].Value = "等待";
                        coveredGridView.Rows[i].Cells["execute"].Style.ForeColor = Color.Gray;
                        coveredGridView.Rows[i].Cells["side"].Value = executeItems[i].Side;
                        // Positive sides are shown red, negative sides green, and zero black.
                        coveredGridView.Rows[i].Cells["side"].Style.ForeColor = executeItems[i].Side > 0 ? Color.Red : executeItems[i].Side < 0 ? Color.Green : Color.Black;
                        coveredGridView.Rows[i].Cells["contract"].Value = executeItems[i].ExecuteContract;
                        coveredGridView.Rows[i].Cells["entrustdeal"].Value = executeItems[i].EntrustDeal;
                        coveredGridView.Rows[i].Cells["marketprice"].Value = executeItems[i].MarketPrice;
                        // Each row gets a new GUID on every pass, so the ids change once a second
                        // while the preview runs.
                        coveredGridView.Rows[i].Cells["guid"].Value = Guid.NewGuid().ToString("N");
                        coveredGridView.Rows[i].Cells["dealtime"].Value = string.Empty;
                    }
                    else
                    {
                        // Rows past the end of the list are blanked, so a shorter list does not
                        // leave old legs showing.
                        coveredGridView.Rows[i].Cells["execute"].Value = string.Empty;
                        coveredGridView.Rows[i].Cells["side"].Value = string.Empty;
                        coveredGridView.Rows[i].Cells["contract"].Value = string.Empty;
                        coveredGridView.Rows[i].Cells["entrustdeal"].Value = string.Empty;
                        coveredGridView.Rows[i].Cells["marketprice"].Value = string.Empty;
                        coveredGridView.Rows[i].Cells["guid"].Value = string.Empty;
                        coveredGridView.Rows[i].Cells["dealtime"].Value = string.Empty;
                    }
                }
                // Totals are shown only when there is at least one leg. Otherwise the boxes are
                // emptied.
                if (executeItems.Count > 0)
                {
                    txProfit.Text = Math.Round(maxProfit).ToString();
                    txLoss.Text = Math.Round(minLoss).ToString();
                    // initalMinLoss holds the rounded option-only loss. runExecute overwrites it
                    // with its own figure.
                    initalMinLoss = Math.Round(minLoss);
                }
                else
                {
                    txProfit.Text = string.Empty;
                    txLoss.Text = string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged here; the polling loop is not stopped.
                Log(string.Format("viewExecuteItems: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Switches from preview to execution. It locks the setup controls, sets isExecute so the
        /// polling loop ends, and rebuilds the grid from coveredStrategyList in the order call,
        /// futures, put.
        /// </summary>
        private void runExecute()
        {
            // Runs only for one to seven stored entries; otherwise it does nothing. The grid
            // therefore needs up to seven rows.
            if (coveredStrategyList.Count != 0 && coveredStrategyList.Count < 8)
            {
                is_ViewExecute = false;
                isExecute = true;
                this.numMinCharge.Enabled = false;
                this.numOptionGap.Enabled = false;
                this.numFuturesGap.Enabled = false;
                this.cbCoveredType.Enabled = false;
                this.cbZoneLS.Enabled = false;
                this.numTouchPrice.Enabled = false;
                // Quantity is forced back to 1 before its control is disabled.
                this.numExecutePlus.Value = 1;
                this.numExecutePlus.Enabled = false;
                // After the quantity reset, whose handler enables the button again.
                this.btnCoveredExecute.Enabled = false;
                this.btnCoveredExecute.ForeColor = Color.Black;

                double tempMinLoss = 0;
                double tempMaxProfit = 0;
                double tempMinLossALL = 0;

                CoveredStrategy csc = null;
                CoveredStrategy csp = null;
                List<CoveredStrategy> csList = new List<CoveredStrategy>();
                // Entries are sorted by the number of dot-separated parts in their contract code.
                // Four parts means an option and two parts means futures. Entries with any other
                // count are skipped.
                for (int i = 0; i < coveredStrategyList.Count; i++)
                {
                    // The first entry's SetupProfit and SetupLoss supply the displayed totals for
                    // the whole strategy.
                    if (i == 0)
                    {
                        tempMaxProfit = coveredStrategyList[i].SetupProfit;
                        tempMinLossALL = coveredStrategyList[i].SetupLoss;
                    }

                    // If several call or put entries exist, the last one of each kind is kept,
                    // while every option entry adds to the loss sum.
                    if (coveredStrategyList[i].ContractCode.Split('.').Length == 4)
                    {
                        if (coveredStrategyList[i].ContractCode.Split('.')[3].Equals("C"))
                        {
                            csc = new CoveredStrategy
                            {
                                CoveredCode = coveredStrategyList[i].CoveredCode,
                                ContractCode = coveredStrategyList[i].ContractCode,
                                Side = coveredStrategyList[i].Side,
                                EntrustDeal = coveredStrategyList[i].EntrustDeal,
                                Guid = coveredStrategyList[i].Guid,
                                DealTime = coveredStrategyList[i].DealTime
                            };
                            // Uses the same −50 scaling as viewExecuteItems. Only option entries
                            // add to this figure.
                            tempMinLoss += coveredStrategyList[i].EntrustDeal * -50;
                        }
                        if (coveredStrategyList[i].ContractCode.Split('.')[3].Equals("P"))
                        {
                            csp = new CoveredStrategy
                            {
                                CoveredCode = coveredStrategyList[i].CoveredCode,
                                ContractCode = coveredStrategyList[i].ContractCode,
                                Side = coveredStrategyList[i].Side,
                                EntrustDeal = coveredStrategyList[i].EntrustDeal,
                                Guid = coveredStrategyList[i].Guid,
                                DealTime = coveredStrategyList[i].DealTime
                            };
                            tempMinLoss += coveredStrategyList[i].EntrustDeal * -50;
                        }
                    }
                    // Each futures entry is copied, so sorting csList does not reorder
                    // coveredStrategyList.
                    if (coveredStrategyList[i].ContractCode.Split('.').Length == 2)
                    {
                        CoveredStrategy cs = new CoveredStrategy
                        {
                            CoveredCode = coveredStrategyList[i].CoveredCode,
                            ContractCode = coveredStrategyList[i].ContractCode,
                            Side = coveredStrategyList[i].Side,
                            EntrustDeal = coveredStrategyList[i].EntrustDeal,
                            Guid = coveredStrategyList[i].Guid,
                            DealTime = coveredStrategyList[i].DealTime
                        };
                        csList.Add(cs);
                    }
                }

                // Negating the comparison sorts futures by price from highest to lowest. For
                // example, 17240, 17248 and 17244 become 17248, 17244 and 17240.
                csList.Sort((x, y) => -1 * x.EntrustDeal.CompareTo(y.EntrustDeal));

                // Replaces the figure left by the preview with the one computed from the stored
                // strategy.
                initalMinLoss = Math.Round(tempMinLoss);

                // Rows are filled from the top: the call if present, then the sorted futures, then
                // the put. Rows below those keep whatever they held before.
                int row = 0;
                if (csc != null)
                {
                    coveredGridView.Rows[row].Cells["execute"].Value = "等待";
                    coveredGridView.Rows[row].Cells["side"].Value = csc.Side;
                    coveredGridView.Rows[row].Cells["contract"].Value = csc.ContractCode;
                    coveredGridView.Rows[row].Cells["entrustdeal"].Value = csc.EntrustDeal;
                    coveredGridView.Rows[row].Cells["marketprice"].Value = string.Empty;
                    coveredGridView.Rows[row].Cells["guid"].Value = csc.Guid;
                    coveredGridView.Rows[row].Cells["dealtime"].Value = csc.DealTime;
                    row += 1;
                }
                for (int i = 0; i < csList.Count; i++)
                {
                    coveredGridView.Rows[row].Cells["execute"].Value = "等待";
                    coveredGridView.Rows[row].Cells["side"].Value = csList[i].Side;
                    coveredGridView.Rows[row].Cells["contract"].Value = csList[i].ContractCode;
                    coveredGridView.Rows[row].Cells["entrustdeal"].Value = csList[i].EntrustDeal;
                    coveredGridView.Rows[row].Cells["marketprice"].Value = string.Empty;
                    coveredGridView.Rows[row].Cells["guid"].Value = csList[i].Guid;
                    coveredGridView.Rows[row].Cells["dealtime"].Value = csList[i].DealTime;
                    row += 1;
                }
                if (csp != null)
                {
                    coveredGridView.Rows[row].Cells["execute"].Value = "等待";
                    coveredGridView.Rows[row].Cells["side"].Value = csp.Side;
                    coveredGridView.Rows[row].Cells["contract"].Value = csp.ContractCode;
                    coveredGridView.Rows[row].Cells["entrustdeal"].Value = csp.EntrustDeal;
                    coveredGridView.Rows[row].Cells["marketprice"].Value = string.Empty;
                    coveredGridView.Rows[row].Cells["guid"].Value = csp.Guid;
                    coveredGridView.Rows[row].Cells["dealtime"].Value = csp.DealTime;
                }

                // These show the stored first-entry totals, not the option-only loss computed
                // above.
                txProfit.Text = Math.Round(tempMaxProfit).ToString();
                txLoss.Text = Math.Round(tempMinLossALL).ToString();

                // Rebuilt from the grid with each non-empty contract listed once. It relies on
                // every row's contract and side cells holding a value, including the blank strings
                // the preview writes.
                executeContractList.Clear();
                foreach (DataGridViewRow dgvrow in coveredGridView.Rows)
                {
                    if (!string.IsNullOrEmpty(dgvrow.Cells["contract"].Value.ToString()))
                    {
                        if (!executeContractList.Exists((p) => p.Equals(dgvrow.Cells["contract"].Value.ToString())))
                            executeContractList.Add(dgvrow.Cells["contract"].Value.ToString());
                        dgvrow.Cells["execute"].Style.ForeColor = Color.Gray;
                    }
                    if (!string.IsNullOrEmpty(dgvrow.Cells["side"].Value.ToString()))
                    {
                        // Same colouring as the preview: red for positive sides, green for
                        // negative and black for zero.
                        dgvrow.Cells["side"].Style.ForeColor = int.Parse(dgvrow.Cells["side"].Value.ToString()) > 0 ?
                            Color.Red :
                            (int.Parse(dgvrow.Cells["side"].Value.ToString()) < 0 ? Color.Green : Color.Black);
                    }
                }

                // The run/stop button label follows is_RunPrtLos.
                btnRunStop.Text = is_RunPrtLos ? "暫停" : "重啟";
            }
        }

        /// <summary>
        /// CheckedChanged fires both when a radio button is checked and when it is unchecked. The
        /// Checked test means only the newly selected button switches the order endpoint.
        /// </summary>
        private void rbMainIp_CheckedChanged(object sender, EventArgs e)
        {
            if (rbMainIp.Checked)
            {
                LANMEVIKProcess.setOrderIp("203.0.113.10:6003");
                Log("連線切換至主援");
            }
        }

        /// <summary>
        /// Same pattern for the backup endpoint. The two buttons together fire once per switch for
        /// each side, and only the checked one acts.
        /// </summary>
        private void rbBackupIp_CheckedChanged(object sender, EventArgs e)
        {
            if (rbBackupIp.Checked)
            {
                LANMEVIKProcess.setOrderIp("203.0.113.11:6003");
                Log("連線切換至備援");
            }
        }

        /// <summary>
        /// Empties the log list box.
        /// </summary>
        private void btnClearLog_Click(object sender, EventArgs e)
        {
            logBox.Items.Clear();
        }

        /// <summary>
        /// Appends two lines per srvList entry: element 0, then an indented line with elements 1
        /// and 2. Items are added rather than replaced, so repeated clicks append the list again
        /// until the clear button is used.
        /// </summary>
        private void btnViewSRV_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < srvList.Count; i++)
            {
                srvBox.Items.Add(srvList[i][0]);
                srvBox.Items.Add(string.Format("  {0} S/RV: {1}", srvList[i][1], srvList[i][2]));
                // Scrolls so the newest line is visible.
                srvBox.TopIndex = srvBox.Items.Count - 1;
            }
        }

        /// <summary>
        /// Empties the list box that the view button fills.
        /// </summary>
        private void btnClearSrv_Click(object sender, EventArgs e)
        {
            srvBox.Items.Clear();
        }
    }
}
