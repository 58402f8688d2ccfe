/*
 * Turns market-depth snapshots for one futures contract and its option strikes into updates on
 * three grids. ProcessDepth routes each snapshot by its commodity code. A futures tick refreshes
 * the price-change row and the futures ladder. At most once per second it also runs modifyProcess
 * on a pool thread, and modifyFixPrice applies the resulting "even|fix|index" string to the option
 * grid. An option tick is mapped to a grid row and queued; ProcessUpdateOptQueue drains the queue
 * while is_Depth holds and posts ApplyOptDepth to the grid's thread. The code shares the fields
 * lastPrice, viewStrikeList, is_Depth, evenprice and fixprice.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CoveredTrader
{
    public partial class CoveredTrader : Form
    {
        /// <summary>
        /// Because this is async void, nothing awaits it, so every failure, including one after an
        /// await, is caught and logged here.
        /// </summary>
        private async void ProcessDepth(JsonDepth jsonDepth)
        {
            try
            {
                // The futures branch reads BidAskList[0] without a count check, so an empty ladder
                // throws and ends up in the log.
                if (jsonDepth.Commodity != null && jsonDepth.Commodity.Equals(futKey))
                {
                    lastPrice = jsonDepth.LastPrice;
                    lastBid = jsonDepth.BidAskList[0].BidPrice;
                    lastAsk = jsonDepth.BidAskList[0].AskPrice;

                    // Worked example: a last price of 18050 and a preClose of 18000 give numDiv
                    // 50. Then 50/18000 rounds to 0.0028, which gives a percentDiv of 0.28, shown
                    // as "+0.28 %".
                    double numDiv = Math.Round((jsonDepth.LastPrice - preClose), 2);
                    double percentDiv = Math.Round(numDiv / preClose, 4) * 100;

                    // A zero last price shows "--" in all three cells. A positive change gets an
                    // explicit "+", and a negative one keeps its own minus sign.
                    PriceDiv priceDiv = new PriceDiv
                    {
                        Price = lastPrice == 0 ? "--" : lastPrice.ToString(),
                        Div = lastPrice == 0 ? "--" : (numDiv > 0 ? $"+{numDiv}" : $"{numDiv}"),
                        Percent = lastPrice == 0 ? "--" : (numDiv > 0 ? $"+{percentDiv.ToString("0.00")} %" : $"{percentDiv.ToString("0.00")} %"),
                        numDiv = numDiv
                    };

                    // Both updates are posted to the UI thread, so they may run after the scan
                    // below has started.
                    UpdateUI(() => viewPriceDiv(priceDiv), pricedivGridView);
                    UpdateUI(() => viewFutDepth(jsonDepth), futuresGridView);

                    // This throttles the strike scan to at most once per second, because every
                    // call fetches depth for every strike. Depth ticks arrive on several threads,
                    // so a tick that comes while a scan runs skips it.
                    if (DateTime.Compare(DateTime.Now, modifyFixTime.AddSeconds(1)) > 0 && System.Threading.Interlocked.CompareExchange(ref modifyFixRun, 1, 0) == 0)
                    {
                        // modifyProcess returns an empty string when there are no strikes or when
                        // it fails, and in that case the option grid is left alone.
                        string modifyFlag = await Task.Run(() => modifyProcess(lastPrice));
                        if (!modifyFlag.Equals(string.Empty))
                            UpdateUI(() => modifyFixPrice(modifyFlag), optionGridView);

                        // The timestamp is taken after the scan ends, so the next scan starts at
                        // least one second after this one finishes, not after it began.
                        modifyFixTime = DateTime.Now;
                        modifyFixRun = 0;
                    }

                }
                else if (jsonDepth.Commodity != null && jsonDepth.Commodity.Split('.').Length == 4 && jsonDepth.Commodity.Split('.')[0].Equals(optKey.Split('.')[0]) && jsonDepth.Commodity.Split('.')[2].Equals(optKey.Split('.')[1]))
                {
                    // This branch takes four-part codes shaped like those modifyProcess builds:
                    // the optKey's first part, then a strike, then the optKey's second part, then
                    // C or P. If no base price is found, the tick is dropped.
                    BasicPrice basicPrice = MdcDetail.MdcGetPreClose(jsonDepth.Commodity);

                    if (is_Depth && jsonDepth.BidAskList.Count != 0 && basicPrice != null)
                    {
                        // viewStrikeList position i maps to grid row Count-1-i, so the grid is in
                        // reverse order. For example, with 5 strikes, i=1 lands on row 3. A strike
                        // part that is not an integer makes int.Parse throw, and that is logged.
                        int idx = -1;
                        string[] codeArray = new string[4];
                        await Task.Run(() =>
                        {
                            codeArray = jsonDepth.Commodity.Split('.');
                            for (int i = 0; i < viewStrikeList.Count; i++)
                                if (viewStrikeList[i].Equals(int.Parse(codeArray[1])))
                                {
                                    idx = viewStrikeList.Count - 1 - i;
                                    break;
                                }
                        });
                        // A strike that is not in viewStrikeList leaves idx at -1, and its tick is
                        // discarded.
                        if (idx != -1)
                            EnqueueOptDepth(idx, codeArray[3], basicPrice.PreClose, jsonDepth);
                    }
                }
            }
            catch (Exception ex) 
            {
                Log($"dealDepthStatus: {ex}"); 
            }
        }

        /// <summary>
        /// Off the UI thread, BeginInvoke posts the action and returns at once, so it runs later.
        /// On the UI thread the action runs inline.
        /// </summary>
        private void UpdateUI(Action action, Control control)
        {
            if (control.InvokeRequired) control.BeginInvoke(action);
            else action();
        }
        /// <summary>
        /// Writes the three texts into row 0 first, then gives all three cells one colour: gray
        /// when isRunTime is false, otherwise red, green or black for a positive, negative or zero
        /// change.
        /// </summary>
        private void viewPriceDiv(PriceDiv priceDiv)
        {
            try
            {
                pricedivGridView.Rows[0].Cells[0].Value = priceDiv.Price;
                pricedivGridView.Rows[0].Cells[1].Value = priceDiv.Div;
                pricedivGridView.Rows[0].Cells[2].Value = priceDiv.Percent;

                for (int i = 0; i < 3; i++)
                {
                    Color forecolor = !isRunTime ? Color.Gray : (priceDiv.numDiv > 0 ? Color.Red : (priceDiv.numDiv < 0 ? Color.Green : Color.Black));
                    // The value passed is the text just written, so SetCell only updates the
                    // colour here.
                    SetCell(pricedivGridView.Rows[0].Cells[i], pricedivGridView.Rows[0].Cells[i].Value?.ToString(), forecolor);
                }
            }
            catch (Exception ex) { Log($"viewPriceDiv: {ex.ToString()}"); }
        }
        /// <summary>
        /// Ladder levels beyond the grid's row count are skipped. Zero values show as blank, and
        /// prices are coloured against the futures preClose.
        /// </summary>
        private void viewFutDepth(JsonDepth jsonDepth)
        {
            try
            {
                for (int i = 0; i < jsonDepth.BidAskList.Count; i++)
                {
                    if (i < futuresGridView.Rows.Count)
                    {
                        SetCell(futuresGridView.Rows[i].Cells["bidvolume"],jsonDepth.BidAskList[i].BidVolume == 0 ? string.Empty : jsonDepth.BidAskList[i].BidVolume.ToString());
                        SetCell(futuresGridView.Rows[i].Cells["bidprice"],jsonDepth.BidAskList[i].BidPrice == 0 ? string.Empty : jsonDepth.BidAskList[i].BidPrice.ToString(),(jsonDepth.BidAskList[i].BidPrice != 0 && jsonDepth.BidAskList[i].BidPrice > preClose) ? Color.Red : (jsonDepth.BidAskList[i].BidPrice != 0 && jsonDepth.BidAskList[i].BidPrice < preClose) ? Color.Green : Color.Black);
                        SetCell(futuresGridView.Rows[i].Cells["askprice"],jsonDepth.BidAskList[i].AskPrice == 0 ? string.Empty : jsonDepth.BidAskList[i].AskPrice.ToString(),(jsonDepth.BidAskList[i].AskPrice != 0 && jsonDepth.BidAskList[i].AskPrice > preClose) ? Color.Red : (jsonDepth.BidAskList[i].AskPrice != 0 && jsonDepth.BidAskList[i].AskPrice < preClose) ? Color.Green : Color.Black);
                        SetCell(futuresGridView.Rows[i].Cells["askvolume"],jsonDepth.BidAskList[i].AskVolume == 0 ? string.Empty : jsonDepth.BidAskList[i].AskVolume.ToString());
                    }
                }
            }
            catch (Exception ex) { Log($"viewFutDepth: {ex.ToString()}"); }
        }
        /// <summary>
        /// Runs on a pool thread and finds two strikes. The fix strike brackets the last price. The
        /// even strike is the one whose call and put bid+ask sums are closest. The result is
        /// "even|fix|fixIdx", or empty when the strike list is empty or an exception occurs.
        /// </summary>
        private string modifyProcess(double depthLastPrice)
        {
            string modifyFlag = string.Empty;

            try
            {
                if (viewStrikeList.Count != 0)
                {
                    int fixIdx = 0;
                    // Defaults: the fix strike is the first strike at index 0, and the even strike
                    // is the last strike. The large priceDiff lets the first usable strike replace
                    // the even default.
                    string fixPrice = viewStrikeList[0].ToString();
                    int evenIdx = viewStrikeList.Count - 1;
                    string evenPrice = viewStrikeList[evenIdx].ToString();
                    double priceDiff = 9999999;

                    for (int i = 0; i < viewStrikeList.Count; i++)
                    {
                        // This matches when the last price lies in [strike i, strike i+1), or at
                        // or above the last strike. If the price is below the list, fixIdx stays
                        // 0 and fixPrice stays the first strike.
                        if (viewStrikeList[i] <= depthLastPrice && (i == viewStrikeList.Count - 1 || viewStrikeList[i + 1] > depthLastPrice))
                        {
                            fixIdx = i;
                            fixPrice = viewStrikeList[i].ToString();
                        }

                        // The call and put codes follow the same four-part pattern that
                        // ProcessDepth accepts for option ticks.
                        string callCode = $"{optKey.Split('.')[0]}.{viewStrikeList[i]}.{optKey.Split('.')[1]}.C";
                        string putCode = $"{optKey.Split('.')[0]}.{viewStrikeList[i]}.{optKey.Split('.')[1]}.P";

                        // Both snapshots must exist. Each is fetched again for every read, and
                        // each read uses only level 0.
                        if (MdcDetail.MdcGetDepth(callCode) != null && MdcDetail.MdcGetDepth(putCode) != null)
                        {
                            double callBidPrice = MdcDetail.MdcGetDepth(callCode).BidAskList[0].BidPrice;
                            double callAskPrice = MdcDetail.MdcGetDepth(callCode).BidAskList[0].AskPrice;
                            double putBidPrice = MdcDetail.MdcGetDepth(putCode).BidAskList[0].BidPrice;
                            double putAskPrice = MdcDetail.MdcGetDepth(putCode).BidAskList[0].AskPrice;

                            // A zero product means at least one of the four quotes is zero, and
                            // such one-sided strikes are ignored.
                            if (callBidPrice * callAskPrice * putBidPrice * putAskPrice != 0)
                            {
                                // The sums are twice the midpoints, so comparing them ranks
                                // strikes the same way. Example: call 12+14=26 and put 20+22=42
                                // differ by 16. Because the test is a strict <, a tie keeps the
                                // earlier strike.
                                double callCurPrice = (callBidPrice + callAskPrice);
                                double putCurPrice = (putBidPrice + putAskPrice);

                                if (Math.Abs(callCurPrice - putCurPrice) < priceDiff)
                                {
                                    evenIdx = i;
                                    evenPrice = viewStrikeList[i].ToString();
                                    priceDiff = Math.Abs(callCurPrice - putCurPrice);
                                }
                            }
                        }
                    }

                    // Once the last price comes within 10*setupExeLevel of either end strike,
                    // is_Depth is cleared and SetDepthGrid is called on this pool thread. For
                    // example, a top strike of 18500, a price of 18420 and a setupExeLevel of 10
                    // give 80 <= 100. While is_Depth is false, option ticks are not queued and the
                    // queue is not drained.
                    if (is_Depth && viewStrikeList.Count != 0)
                    {
                        if (fixPrice.Equals(string.Empty) || (viewStrikeList[viewStrikeList.Count - 1] - depthLastPrice <= (10 * setupExeLevel) || (depthLastPrice - viewStrikeList[0] <= (10 * setupExeLevel))))
                        {
                            is_Depth = false;
                            SetDepthGrid(depthLastPrice);
                        }
                    }

                    // Example result: "18000|17900|3" means the even strike is 18000, the fix
                    // strike is 17900, and 17900 is at list index 3.
                    modifyFlag = $"{evenPrice}|{fixPrice}|{fixIdx}";
                }
            }
            catch (Exception ex) { Log($"modifyProcess: {ex.ToString()}"); }

            return modifyFlag;
        }

        /// <summary>
        /// Runs on the grid's thread. Each half is applied only when it differs from the last
        /// applied evenprice or fixprice, so repeated identical results change nothing.
        /// </summary>
        private void modifyFixPrice(string modifyFlag)
        {
            try
            {
                string[] modifyFlags = modifyFlag.Split('|');
                if (modifyFlags.Length == 3)
                {
                    int fixIdx = int.Parse(modifyFlags[2]);

                    if (!modifyFlags[0].Equals(string.Empty) && !modifyFlags[0].Equals(evenprice))
                    {
                        // When levelCode matches optKey's first part, the rows whose strike equals
                        // callLevel or putLevel keep their pink or turquoise highlight over every
                        // other colour.
                        bool is_Level = !string.IsNullOrEmpty(levelCode) && (optKey ?? string.Empty).Split('.')[0].Equals(levelCode);

                        foreach (DataGridViewRow row in optionGridView.Rows)
                        {
                            // int.Parse runs on every row's strike cell, so a row with a
                            // non-integer strike throws and aborts the rest of the recolouring.
                            bool is_Call = is_Level && int.Parse(row.Cells["strikeprice"].Value.ToString()).Equals(callLevel);
                            bool is_Put = is_Level && int.Parse(row.Cells["strikeprice"].Value.ToString()).Equals(putLevel);

                            // The even strike row gets Gainsboro on both sides. Every other row is
                            // reset to the default call and put shades, which also clears the
                            // previous even row.
                            if (row.Cells["strikeprice"].Value.ToString().Equals(modifyFlags[0]))
                            {
                                row.Cells["callbuyvolume"].Style.BackColor = is_Call ? Color.LightPink : Color.Gainsboro;
                                row.Cells["callbuyprice"].Style.BackColor = is_Call ? Color.LightPink : Color.Gainsboro;
                                row.Cells["callsellprice"].Style.BackColor = is_Call ? Color.LightPink : Color.Gainsboro;
                                row.Cells["callsellvolume"].Style.BackColor = is_Call ? Color.LightPink : Color.Gainsboro;
                                row.Cells["calldealprice"].Style.BackColor = is_Call ? Color.LightPink : Color.Gainsboro;

                                row.Cells["putdealprice"].Style.BackColor = is_Put ? Color.PaleTurquoise : Color.Gainsboro;
                                row.Cells["putbuyvolume"].Style.BackColor = is_Put ? Color.PaleTurquoise : Color.Gainsboro;
                                row.Cells["putbuyprice"].Style.BackColor = is_Put ? Color.PaleTurquoise : Color.Gainsboro;
                                row.Cells["putsellprice"].Style.BackColor = is_Put ? Color.PaleTurquoise : Color.Gainsboro;
                                row.Cells["putsellvolume"].Style.BackColor = is_Put ? Color.PaleTurquoise : Color.Gainsboro;
                            }
                            else
                            {
                                row.Cells["callbuyvolume"].Style.BackColor = is_Call ? Color.LightPink : Color.LavenderBlush;
                                row.Cells["callbuyprice"].Style.BackColor = is_Call ? Color.LightPink : Color.LavenderBlush;
                                row.Cells["callsellprice"].Style.BackColor = is_Call ? Color.LightPink : Color.LavenderBlush;
                                row.Cells["callsellvolume"].Style.BackColor = is_Call ? Color.LightPink : Color.LavenderBlush;
                                row.Cells["calldealprice"].Style.BackColor = is_Call ? Color.LightPink : Color.White;

                                row.Cells["putdealprice"].Style.BackColor = is_Put ? Color.PaleTurquoise : Color.White;
                                row.Cells["putbuyvolume"].Style.BackColor = is_Put ? Color.PaleTurquoise : Color.MintCream;
                                row.Cells["putbuyprice"].Style.BackColor = is_Put ? Color.PaleTurquoise : Color.MintCream;
                                row.Cells["putsellprice"].Style.BackColor = is_Put ? Color.PaleTurquoise : Color.MintCream;
                                row.Cells["putsellvolume"].Style.BackColor = is_Put ? Color.PaleTurquoise : Color.MintCream;
                            }
                        }

                        // The value is stored only after the loop, so if the loop throws partway,
                        // the next identical result is applied again.
                        evenprice = modifyFlags[0];
                    }

                    if (!modifyFlags[1].Equals(string.Empty) && !modifyFlags[1].Equals(fixprice))
                    {
                        foreach (DataGridViewRow row in optionGridView.Rows)
                        {
                            // The fix row's strike cell is marked Wheat. When is_PriceRoll is set,
                            // the grid is also scrolled toward that row.
                            if (row.Cells["strikeprice"].Value.ToString().Equals(modifyFlags[1]))
                            {
                                row.Cells["strikeprice"].Style.BackColor = Color.Wheat;

                                if (is_PriceRoll)
                                {
                                    // viewRowCnt is the number of rows that fit in the panel. For
                                    // example, a height of 330 and a rowheight of 30 give
                                    // ceil(300/30)=10.
                                    int viewRowCnt = (int)Math.Ceiling((plOptionGrid.Height - 30) / (double)rowheight);

                                    // This scrolls so that row setupGridRow-fixIdx sits about
                                    // mid-view, clamped to [0, setupGridRow-viewRowCnt-1]. For
                                    // example, setupGridRow 40, fixIdx 10 and viewRowCnt 10 give
                                    // 40-10-5=25, then min(25, 29)=25.
                                    optionGridView.FirstDisplayedScrollingRowIndex = Math.Max(Math.Min(Math.Max(0, setupGridRow - fixIdx - (int)(viewRowCnt * 0.5)), (setupGridRow - viewRowCnt - 1)), 0);
                                }
                            }
                            else
                            {
                                // The background of the other strike cells depends on
                                // is_PriceRoll, which also marks that auto-scroll is on.
                                row.Cells["strikeprice"].Style.BackColor = is_PriceRoll ? Color.Ivory : Color.WhiteSmoke;
                            }
                        }

                        // As with evenprice, this is recorded only after every row has been
                        // restyled.
                        fixprice = modifyFlags[1];
                    }
                }
            }
            catch (Exception ex) { Log($"modifyFixPrice: {ex.ToString()}"); }
        }

        /// <summary>
        /// The queue holds the grid row, the side, the option's base price and the snapshot.
        /// ProcessDepth calls this from whatever thread delivered the tick.
        /// </summary>
        public void EnqueueOptDepth(int idx, string cp, double optPreClose, JsonDepth jsonDepth)
        {
            _updateOptQueue.Enqueue((idx, cp, optPreClose, jsonDepth));
        }

        /// <summary>
        /// Each dequeued item is posted separately through UpdateUI. If is_Depth goes false
        /// mid-drain, the loop stops and the remaining items stay queued.
        /// </summary>
        private void ProcessUpdateOptQueue()
        {
            while (is_Depth && _updateOptQueue.TryDequeue(out var item))
            {
                UpdateUI(() => ApplyOptDepth(item.Item1, item.Item2, item.Item3, item.Item4), optionGridView);
            }
        }

        /// <summary>
        /// Uses only level 0 of the ladder. "C" fills the call columns, "P" fills the put columns,
        /// and any other side is ignored. A zero shows as "--", and prices are coloured against the
        /// option's own base price rather than the futures preClose.
        /// </summary>
        private void ApplyOptDepth(int idx, string cp, double optPreClose, JsonDepth jsonDepth)
        {
            try
            {
                double bid_price = jsonDepth.BidAskList[0].BidPrice;
                double ask_price = jsonDepth.BidAskList[0].AskPrice;
                uint bid_vol = jsonDepth.BidAskList[0].BidVolume;
                uint ask_vol = jsonDepth.BidAskList[0].AskVolume;
                double last_price = jsonDepth.LastPrice;

                switch (cp)
                {
                    case "C":
                        SetCell(optionGridView.Rows[idx].Cells["callbuyvolume"], (bid_vol != 0) ? bid_vol.ToString() : "--");
                        SetCell(optionGridView.Rows[idx].Cells["callbuyprice"], (bid_price == 0) ? "--" : bid_price.ToString(), (bid_price > optPreClose) ? Color.Red : (bid_price < optPreClose) ? Color.Green : Color.Black);
                        SetCell(optionGridView.Rows[idx].Cells["callsellprice"], (ask_price == 0) ? "--" : ask_price.ToString(), (ask_price > optPreClose) ? Color.Red : (ask_price < optPreClose) ? Color.Green : Color.Black);
                        SetCell(optionGridView.Rows[idx].Cells["callsellvolume"], (ask_vol == 0) ? "--" : ask_vol.ToString());
                        SetCell(optionGridView.Rows[idx].Cells["calldealprice"], (last_price == 0) ? "--" : last_price.ToString(),(last_price > optPreClose) ? Color.Red : (last_price < optPreClose) ? Color.Green : Color.Black);
                        break;
                    case "P":
                        SetCell(optionGridView.Rows[idx].Cells["putbuyvolume"], (bid_vol != 0) ? bid_vol.ToString() : "--");
                        SetCell(optionGridView.Rows[idx].Cells["putbuyprice"], (bid_price == 0) ? "--" : bid_price.ToString(), (bid_price > optPreClose) ? Color.Red : (bid_price < optPreClose) ? Color.Green : Color.Black);
                        SetCell(optionGridView.Rows[idx].Cells["putsellprice"], (ask_price == 0) ? "--" : ask_price.ToString(), (ask_price > optPreClose) ? Color.Red : (ask_price < optPreClose) ? Color.Green : Color.Black);
                        SetCell(optionGridView.Rows[idx].Cells["putsellvolume"], (ask_vol == 0) ? "--" : ask_vol.ToString());
                        SetCell(optionGridView.Rows[idx].Cells["putdealprice"], (last_price == 0) ? "--" : last_price.ToString(), (last_price > optPreClose) ? Color.Red : (last_price < optPreClose) ? Color.Green : Color.Black);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex) { Log($"ApplyOptDepth: {ex}"); }
        }
        /// <summary>
        /// Values are compared as strings, so a cell is written only when its text changes, and its
        /// colour only when it differs. A null colour leaves ForeColor as it is.
        /// </summary>
        private void SetCell(DataGridViewCell cell, string newValue, Color? foreColor = null)
        {
            if (!Equals(cell.Value?.ToString(), newValue)) cell.Value = newValue;
            if (foreColor.HasValue && cell.Style.ForeColor != foreColor.Value) cell.Style.ForeColor = foreColor.Value;
        }
    }
}
