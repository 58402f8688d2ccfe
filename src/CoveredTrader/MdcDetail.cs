/*
 * Wraps one market-data session that is shared through static state. MdcStart opens the session;
 * LogonStatus marks it live on "Complete" and asks for the contract list, which MdcCommodity then
 * receives. Futures and option quotes are first requested; MdcRunExecute then stores the reference
 * price it is given and subscribes the key according to how many dot-separated parts it has.
 * MdcDealDepth keeps the latest depth per key and passes the key to coveredMethod.DealDepthStatus
 * on a task, and CalculateVar reads those cached depths across a strike list to produce a variance
 * figure. The unsubscribe methods and SessClose drop subscriptions and cached entries, and errors
 * are reported or logged rather than thrown.
 */
using static CoveredTrader.CoveredTrader;
using MdcCSApi;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;

namespace CoveredTrader
{
    class MdcDetail
    {
        /// <summary>
        /// Host and port passed to the session's Start in MdcStart.
        /// </summary>
        static string server_domain = "mdc.sinotrade.com.tw:443";
        /// <summary>
        /// The single session used for every request, subscription and close; it is only assigned
        /// here, so every method works on the same instance.
        /// </summary>
        static MySession sess = new MySession();
        /// <summary>
        /// Set true only by a "Complete" logon status and false only by SessClose; MdcStart,
        /// MdcCommodityRequest, MdcExecuteSubscribe and SessClose check it before using the
        /// session.
        /// </summary>
        static bool chkSessLink = false;
        /// <summary>
        /// Counter added to 1000 to form the first argument of each option QuotationRequest; it is
        /// pre-incremented, so the first call passes 1002, the next 1003, and so on.
        /// </summary>
        static uint querycount = 1;

        /// <summary>
        /// Contracts copied in by MdcCommodity; getContract hands out this same list object.
        /// </summary>
        static List<Contract> contractList = new List<Contract>();

        /// <summary>
        /// The futures contract last requested by MdcFutQuotation, or empty when there is none; a
        /// new request unsubscribes this one first.
        /// </summary>
        static string futKey = String.Empty;
        /// <summary>
        /// Keys subscribed by MdcRunExecute: two-part keys go to futSubList and four-part keys to
        /// optSubList, and each list holds a key only once.
        /// </summary>
        static List<string> futSubList = new List<string>();
        static List<string> optSubList = new List<string>();
        /// <summary>
        /// Keys subscribed through MdcExecuteSubscribe, kept without duplicates and emptied by both
        /// unsubscribe methods.
        /// </summary>
        static List<string> executeList = new List<string>();

        /// <summary>
        /// Latest BasicPrice per key as stored by MdcRunExecute and returned by MdcGetPreClose.
        /// </summary>
        static Dictionary<string, BasicPrice> dicPreClose = new Dictionary<string, BasicPrice>();

        /// <summary>
        /// Latest depth per key as stored by MdcDealDepth; CalculateVar and MdcGetDepth read it.
        /// </summary>
        static ConcurrentDictionary<string, JsonDepth> dicDealDepth = new ConcurrentDictionary<string, JsonDepth>();

        public static void MdcStart(string idNum, string pwNum)
        {
            // A second call while the link is live does nothing, but until a "Complete" status
            // sets chkSessLink, another call starts the session again.
            if (!chkSessLink)
                sess.Start(server_domain, idNum, pwNum, null);
        }

        public static bool MdcSessLink()
        {
            return chkSessLink;
        }

        /// <summary>
        /// 報價登入狀態
        /// </summary>
        /// <param name="status">登入狀態</param>
        public static void LogonStatus(string status)
        {
            try
            {
                // Only a "Complete" status marks the link live, clears the price and depth caches
                // and the subscribed lists, and asks for the contract list. Other statuses are
                // only reported.
                if(status == "Complete")
                {
                    chkSessLink = true;
                    dicPreClose = new Dictionary<string, BasicPrice>();
                    dicDealDepth = new ConcurrentDictionary<string, JsonDepth>();
                    futSubList.Clear();
                    optSubList.Clear();
                    coveredMethod.MdcProcess(status);

                    // futKey and executeList survive a reconnect, so the futures contract
                    // requested before it is still unsubscribed by the next MdcFutQuotation call.
                    MdcCommodityRequest();
                }
                else
                {
                    coveredMethod.MdcProcess(status);
                }
            }
            catch(Exception ex)
            {
                coveredMethod.MdcProcess(string.Format("LogonStatus: {0}", ex.Message));
            }
        }

        /// <summary>
        /// 報價商品清單要求
        /// </summary>
        public static void MdcCommodityRequest()
        {
            try
            {
                // Skipped silently when the link is not live, so a call made before logon
                // completes has no effect.
                if (chkSessLink)
                    sess.CommodityRequest(500, null, null, null);
            }
            catch(Exception ex)
            {
                coveredMethod.Log("MdcCommodityRequest: " + ex.ToString());
            }
        }

        /// <summary>
        /// 報價商品清單
        /// </summary>
        /// <param name="initalContractList">契約List</param>
        public static void MdcCommodity(List<Contract> initalContractList)
        {
            try
            {
                // The list is replaced, not appended to, so each delivery fully supersedes the
                // previous contracts; only the five fields below are copied into fresh Contract
                // objects.
                contractList = new List<Contract>();
                for (int i = 0; i < initalContractList.Count; i++)
                {
                    Contract contract = new Contract()
                    {
                        CommodityCode = initalContractList[i].CommodityCode,
                        CommodityName = initalContractList[i].CommodityName,
                        YearMonth = initalContractList[i].YearMonth,
                        ContractCode = initalContractList[i].ContractCode,
                        SettlementDate = initalContractList[i].SettlementDate,
                    };

                    contractList.Add(contract);
                }
                
                // Sent only after every item has been copied; if the input is null or an item
                // throws, the error is logged, no "Contract" status is sent, and contractList
                // keeps whatever was copied so far.
                coveredMethod.MdcProcess("Contract");
            }
            catch(Exception ex)
            {
                coveredMethod.Log("MdcCommodity: " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns the stored list itself rather than a copy, so a caller's changes land in the
        /// shared list, and a later MdcCommodity or SessClose swaps in a new list that the caller
        /// sees only by calling again.
        /// </summary>
        public static List<Contract> getContract()
        {
            return contractList;
        }

        /// <summary>
        /// 期貨報價訂閱
        /// </summary>
        /// <param name="subFut">期貨契約</param>
        public static void MdcFutQuotation(string subFut)
        {
            try
            {
                // A null subFut throws here, and the exception message is reported through
                // MdcProcess.
                if(!subFut.Equals(String.Empty))
                {
                    // The previous contract is unsubscribed and its cached price and depth dropped
                    // even when subFut equals it, so the same key is simply requested afresh.
                    if(!futKey.Equals(String.Empty))
                    {
                        sess.QuotationUnsubscribe("TAIFEX", new string[1] { futKey}, QuotationType.ALL);

                        futSubList.Remove(futKey);
                        if (dicPreClose.ContainsKey(futKey))
                            dicPreClose.Remove(futKey);

                        if (dicDealDepth.ContainsKey(futKey))
                            dicDealDepth.TryRemove(futKey, out _);
                    }

                    // This only requests the quote; the subscription itself happens in
                    // MdcRunExecute once a BasicPrice for the key is passed in, and matching
                    // futKey is what makes that call report "Subscribe".
                    sess.QuotationRequest(1000, "TAIFEX", new string[1] { subFut });

                    futKey = subFut;
                }
                else
                {
                    coveredMethod.MdcProcess("期貨契約為空字串");
                }
            }
            catch(Exception ex)
            {
                coveredMethod.MdcProcess(ex.Message);
            }
        }

        /// <summary>
        /// 選擇權報價訂閱
        /// 全部起訂閱 + 訂閱全部執行價
        /// OptKey: Commodity.Expire.StrikePrice.C/P
        /// </summary>
        public static void MdcOptQuotation(List<string> optList,bool isUnsub)
        {
            try
            {
                // Unsubscribing removes each key from optSubList and both caches; an exception
                // stops the loop and leaves the later keys as they were.
                if (isUnsub)
                {
                    for(int i = 0; i < optList.Count; i++)
                    {
                        sess.QuotationUnsubscribe("TAIFEX", new string[1] { optList[i] }, QuotationType.ALL);
                        optSubList.Remove(optList[i]);
                        if(dicPreClose.ContainsKey(optList[i]))
                            dicPreClose.Remove(optList[i]);

                        if (dicDealDepth.ContainsKey(optList[i]))
                            dicDealDepth.TryRemove(optList[i], out _);
                    }
                }
                else
                {
                    for (int i = 0; i < optList.Count; i++)
                    {
                        // Each key is only requested here; as with futures, MdcRunExecute
                        // subscribes it and adds it to optSubList once its BasicPrice is passed
                        // in.
                        sess.QuotationRequest(++querycount + 1000, "TAIFEX", new string[1] { optList[i] });
                    }
                }
            }
            catch(Exception ex)
            {
                coveredMethod.MdcProcess(ex.Message);
            }
        }

        /// <summary>
        /// OPT 執行價量計算
        /// </summary>
        /// <param name="Key">契約Key值</param>
        /// <param name="Value">參考價 list</param>
        public static void MdcRunExecute(string Key,BasicPrice Value)
        {   
            try
            {
                // An empty key or a null price is ignored entirely, so neither the cache nor any
                // subscription changes.
                if(!string.IsNullOrEmpty(Key) && Value != null)
                {
                    // The price is stored for every key whatever its shape; only two-part and
                    // four-part keys also lead to a subscription.
                    if (dicPreClose.ContainsKey(Key))
                    {
                        dicPreClose[Key] = Value;
                    }
                    else
                    {
                        dicPreClose.Add(Key, Value);
                    }

                    // Two dot-separated parts mark a futures key. It is subscribed only once, but
                    // "Subscribe" is reported on every call for the current futKey, repeats
                    // included.
                    if (Key.Split('.').Count() == 2)
                    {
                        if (!futSubList.Exists(p => p.Equals(Key)))
                        {
                            sess.QuotationSubscribe("TAIFEX", new string[1] { Key }, QuotationType.ALL);
                            futSubList.Add(Key);
                        }

                        if (Key.Equals(futKey))
                        {
                            coveredMethod.MdcProcess("Subscribe");
                        }

                    }

                    // OPT 商品(eg.TXO.202202.14000.C)
                    if (Key.Split('.').Count() == 4)
                    {
                        // Option keys are subscribed once and never reported; keys with any other
                        // number of parts only update the price cache.
                        if (!optSubList.Exists(p => p.Equals(Key)))
                        {
                            sess.QuotationSubscribe("TAIFEX", new string[1] { Key }, QuotationType.ALL);
                            optSubList.Add(Key);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                coveredMethod.Log("MdcRunExecute: " + ex.ToString());
            }
        }

        /// <summary>
        /// 主動訂閱
        /// </summary>
        /// <param name="executeContractList">契約List</param>
        public static void MdcExecuteSubscribe(List<string> executeContractList)
        {
            // An empty list returns at once; a null list throws here, outside the try block, so
            // that exception reaches the caller.
            if(executeContractList.Count != 0)
            {
                try
                {
                    if(chkSessLink)
                    {
                        // 訂閱
                        for (int i = 0; i < executeContractList.Count; i++)
                        {
                            // Every key is subscribed on each call, even one already in
                            // executeList, and only the bookkeeping list avoids duplicates. No
                            // quotation request comes first, unlike the futures and option paths.
                            sess.QuotationSubscribe("TAIFEX", new string[1] { executeContractList[i] }, QuotationType.ALL);

                            if (!executeList.Exists(p => p.Equals(executeContractList[i])))
                            {
                                executeList.Add(executeContractList[i]);
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    coveredMethod.Log("MdcExecuteSubscribe: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// 即時委買傳回 Depth
        /// 期貨單一指令下 Pos = 0不做其他判斷
        /// </summary>
        /// <param name="Key">Symbol</param>
        /// <param name="Value">Depth Data</param>
        public static void MdcDealDepth(string Key, JsonDepth Value)
        {
            try
            {
                if (!string.IsNullOrEmpty(Key) && Value != null)
                {
                    // The newest depth for a key replaces the old one whole.
                    dicDealDepth.AddOrUpdate(Key, Value, (k, oldValue) => Value);
                    // DealDepthStatus runs on a thread-pool task that is not awaited, so several
                    // may run at once and finish in any order; an exception inside it is not
                    // caught by this try block.
                    Task.Run(() => { coveredMethod.DealDepthStatus(Key); });
                }
            }
            catch(Exception ex)
            {
                coveredMethod.Log(string.Format("MdcDealDepth Error: {0}",ex.Message));
            }
        }

        /// <summary>
        /// 計算 VIX
        /// </summary>
        /// <param name="rate">無風險利率</param>
        /// <param name="ts">剩餘秒數</param>
        /// <param name="optKey">選擇權契約Key值</param>
        /// <param name="evenprice">最近一得履約價</param>
        /// <param name="viewStrikeList">履約價列表</param>
        /// <returns>Var</returns>
        public static double CalculateVar(double rate, int ts, string optKey, string evenprice,List<int> viewStrikeList)
        {
            // Stays 0 when evenprice is not found in viewStrikeList, when either depth at that
            // strike is missing, or when an exception is logged.
            double Var = 0;

            try
            {
                // Only the first two dot-separated parts of optKey are used; every depth key below
                // is built as part0.strike.part1 followed by .C or .P.
                string[] spOpt = optKey.Split('.');

                List<QuoteData> ls = new List<QuoteData>();

                // evenprice 在 viewStrikeList 位置
                int basePos = -1;

                // Strikes are compared as decimal strings, so evenprice must match exactly:
                // "17000" matches, "17000.0" does not.
                for (int i = 0; i < viewStrikeList.Count; i++)
                {
                    if (viewStrikeList[i].ToString().Equals(evenprice))
                    {
                        basePos = i;
                        break;
                    }
                }

                string callOpt = String.Format("{0}.{1}.{2}.C", spOpt[0], evenprice, spOpt[1]);
                string putOpt = String.Format("{0}.{1}.{2}.P", spOpt[0], evenprice, spOpt[1]);

                JsonDepth callDepth = dicDealDepth.ContainsKey(callOpt) ? dicDealDepth[callOpt] : null;
                JsonDepth putDepth = dicDealDepth.ContainsKey(putOpt) ? dicDealDepth[putOpt] : null;

                // Every quote below reads only the first BidAskList entry of each depth.
                if(basePos != -1 && callDepth != null && putDepth != null)
                {
                    // 當前 strike call put bid / ask
                    double baseCb = callDepth.BidAskList[0].BidPrice;
                    double baseCa = callDepth.BidAskList[0].AskPrice;
                    double basePb = putDepth.BidAskList[0].BidPrice;
                    double basePa = putDepth.BidAskList[0].AskPrice;

                    // 預設 pos 為 basePos
                    int pos = basePos;

                    // 預設為當前 strike 報價
                    double upCb = baseCb;
                    double upCa = baseCa;
                    double upPb = basePb;
                    double upPa = basePa;

                    // 非最大履約價 
                    if (basePos != viewStrikeList.Count - 1)
                    {
                        // The next higher strike supplies the up quotes; at the top of the list
                        // pos stays basePos and the up quotes equal the base quotes.
                        pos = basePos + 1;

                        string upCallOpt = String.Format("{0}.{1}.{2}.C", spOpt[0], viewStrikeList[pos], spOpt[1]);
                        string upPutOpt = String.Format("{0}.{1}.{2}.P", spOpt[0], viewStrikeList[pos], spOpt[1]);

                        JsonDepth UpcallDepth = dicDealDepth.ContainsKey(upCallOpt) ? dicDealDepth[upCallOpt] : null;
                        JsonDepth UpputDepth = dicDealDepth.ContainsKey(upPutOpt) ? dicDealDepth[upPutOpt] : null;

                        // If either up depth is missing, the up values keep the base quotes even
                        // though pos has already moved up one strike.
                        if (UpcallDepth != null && UpputDepth != null)
                        {
                            upCb = UpcallDepth.BidAskList[0].BidPrice;
                            upCa = UpcallDepth.BidAskList[0].AskPrice;
                            upPb = UpputDepth.BidAskList[0].BidPrice;
                            upPa = UpputDepth.BidAskList[0].AskPrice;
                        }
                    }

                    // Each of F2 and K1 equals the absolute gap between call mid and put mid at
                    // its strike; call 100/102 with put 40/42 gives |202 − 82| / 2 = 60.
                    double F2 = Math.Abs((upCb + upCa) - (upPb + upPa)) / 2;
                    double K1 = Math.Abs((baseCb + baseCa) - (basePb + basePa)) / 2;
                    // F1 moves from the base strike toward the up strike by the fraction K1 / (F2
                    // + K1) and is divided by the base strike; strikes 17000 and 17100 with K1 =
                    // 30 and F2 = 70 give (17000 + 100 × 0.3) / 17000 ≈ 1.00176, and at the top
                    // strike the gap is zero, so F1 is exactly 1.
                    double F1 = ((viewStrikeList[basePos] + ((viewStrikeList[pos] - viewStrikeList[basePos]) * (K1 / (F2 + K1)))) / viewStrikeList[basePos]);

                    // 下方 
                    for (int i = 0; i < basePos; i++)
                    {
                        // Strikes below the base use put quotes; a strike with no cached depth is
                        // skipped, and any check that counts against it drops it.
                        int exceptOpt = 0;
                       
                        string putOpt_s = String.Format("{0}.{1}.{2}.P", spOpt[0], viewStrikeList[i], spOpt[1]);
                       
                        JsonDepth putDepth_s = dicDealDepth.ContainsKey(putOpt_s) ? dicDealDepth[putOpt_s] : null;

                        // A put is dropped when its bid or ask is zero, when its bid is below 15
                        // with a spread over 4 (bid 10 and ask 15 fail), or, more than five
                        // strikes from the base, when its bid or ask exceeds the base put's.
                        if(putDepth_s != null)
                        {
                            // 特例 1
                            if (putDepth_s.BidAskList[0].BidPrice == 0 || putDepth_s.BidAskList[0].AskPrice == 0)
                                exceptOpt++;
                            // 特例 2
                            if (putDepth_s.BidAskList[0].BidPrice < 15 && Math.Abs(putDepth_s.BidAskList[0].AskPrice - putDepth_s.BidAskList[0].BidPrice) > 4)
                                exceptOpt++;
                            // 市場報價正常 
                            if (Math.Abs(i - basePos) > 5)
                            {
                                if (putDepth_s.BidAskList[0].BidPrice > basePb || putDepth_s.BidAskList[0].AskPrice > basePa)
                                    exceptOpt++;
                            }

                            if(exceptOpt == 0)
                            {
                                double DeltaK;
                                // The lowest strike uses the gap to its upper neighbour, and the
                                // others use half the distance between their neighbours (16900,
                                // 17000, 17100 give 100); i + 1 always exists because i stays
                                // below basePos.
                                if (i == 0)
                                    DeltaK = viewStrikeList[i + 1] - viewStrikeList[i];
                                else
                                    DeltaK = 1.0 * (viewStrikeList[i + 1] - viewStrikeList[i - 1]) / 2;

                                double QuoteK = (putDepth_s.BidAskList[0].BidPrice + putDepth_s.BidAskList[0].AskPrice) / 2.0;

                                QuoteData new_q = new QuoteData()
                                {
                                    Strike = viewStrikeList[i],
                                    DeltaK = DeltaK,
                                    QuoteK = QuoteK
                                };

                                ls.Add(new_q);
                            }
                        }
                    }

                    // The base strike's quote is the mean of the call and put bids and asks, e.g.
                    // (100 + 102 + 40 + 42) / 4 = 71.
                    double q_avg = (baseCb + baseCa + basePb + basePa) / 4.0;

                    // 共同履約價
                    // At either end of the list DeltaK is the one-sided gap, as for the other
                    // strikes.
                    QuoteData base_q = new QuoteData()
                    {
                        Strike = viewStrikeList[basePos],
                        DeltaK = basePos == 0 ? 1.0 * (viewStrikeList[1] - viewStrikeList[0]) :
                            basePos == viewStrikeList.Count - 1 ? 1.0 * (viewStrikeList[basePos] - viewStrikeList[basePos - 1]) :
                            1.0 * (viewStrikeList[basePos + 1] - viewStrikeList[basePos - 1]) / 2,
                        QuoteK = q_avg
                    };

                    // A strike list with one entry throws at viewStrikeList[1] above, so the
                    // exception is logged and 0 returned.
                    ls.Add(base_q);

                    // 上方
                    for (int i = basePos + 1; i < viewStrikeList.Count; i++)
                    {
                        // Strikes above the base mirror the lower loop with call quotes checked
                        // against the base call; the top strike uses the gap to its lower
                        // neighbour, and i − 1 always exists since i starts above basePos.
                        int exceptOpt = 0;

                        string key_c = String.Format("{0}.{1}.{2}.C", spOpt[0], viewStrikeList[i], spOpt[1]);
                       
                        JsonDepth callDepth_b = dicDealDepth.ContainsKey(key_c) ? dicDealDepth[key_c] : null;

                        if (callDepth_b != null)
                        {
                            // 特例 1
                            if (callDepth_b.BidAskList[0].BidPrice == 0 || callDepth_b.BidAskList[0].AskPrice == 0)
                                exceptOpt++;
                            // 特例 2
                            if (callDepth_b.BidAskList[0].BidPrice < 15 && Math.Abs(callDepth_b.BidAskList[0].AskPrice - callDepth_b.BidAskList[0].BidPrice) > 4)
                                exceptOpt++;
                            // 市場報價正常 
                            if (Math.Abs(i - basePos) > 5)
                            {
                                if (callDepth_b.BidAskList[0].BidPrice > baseCb || callDepth_b.BidAskList[0].AskPrice > baseCa)
                                    exceptOpt++;
                            }

                            if (exceptOpt == 0)
                            {
                                double DeltaK;
                                if (i == (viewStrikeList.Count - 1))
                                    DeltaK = viewStrikeList[i] - viewStrikeList[i - 1];
                                else
                                    DeltaK = 1.0 * (viewStrikeList[i + 1] - viewStrikeList[i - 1]) / 2;

                                double QuoteK = (callDepth_b.BidAskList[0].BidPrice + callDepth_b.BidAskList[0].AskPrice) / 2.0;

                                QuoteData new_q = new QuoteData()
                                {
                                    Strike = viewStrikeList[i],
                                    DeltaK = DeltaK,
                                    QuoteK = QuoteK
                                };

                                ls.Add(new_q);

                            }
                        }
                    }

                    if (ls.Count != 0)
                    {
                        // Seconds become years on a 365-day year: 86,400 seconds give 1/365 ≈
                        // 0.00274. A ts of 0 makes this zero, and the double divisions below then
                        // yield Infinity or NaN rather than an exception.
                        double T_YR = ts * 1.0 / 3600 / 365 / 24;
                        double sum = 0;

                        for (int i = 0; i < ls.Count; i++)
                        {
                            // Each strike adds DeltaK / Strike² × e^(rate × T_YR) × QuoteK; DeltaK
                            // 100, strike 17000, quote 71 and a zero rate add 100 / 289,000,000 ×
                            // 71 ≈ 0.0000246. Var is then 2 / T_YR × sum minus (F1 − 1)² / T_YR.
                            sum += ls[i].DeltaK / Math.Pow(ls[i].Strike, 2) * Math.Exp(rate * T_YR) * ls[i].QuoteK;
                        }

                        //Tai var
                        Var = 2 / T_YR * sum - 1 / T_YR * (F1 - 1) * (F1 - 1);
                    }
                }
                
            }
            catch(Exception ex)
            {
                coveredMethod.Log(ex.ToString());
            }

            return Var;
        }

        /// <summary>
        /// 取得參考價
        /// </summary>
        /// <param name="Key"></param>
        /// <returns></returns>
        public static BasicPrice MdcGetPreClose(string Key)
        {
            // A null Key makes ContainsKey throw ArgumentNullException, which is not caught here.
            if (!dicPreClose.ContainsKey(Key))
                return null;
            return dicPreClose[Key];
        }

        /// <summary>
        /// 取得深度報價
        /// </summary>
        /// <param name="Key">檔位</param>
        /// <returns></returns>
        public static JsonDepth MdcGetDepth(string Key)
        {
            // As with the price lookup, a null Key throws ArgumentNullException and an absent key
            // returns null.
            if (!dicDealDepth.ContainsKey(Key))
                return null;
            return dicDealDepth[Key];
        }

        /// <summary>
        /// Unsubscribe 協訂
        /// </summary>
        /// <param name="unsubExchange">交易所代碼</param>
        /// <param name="unsubCommodity">欲取消訂閱的商品代碼</param>
        public static void MdcUnsubscribe(string unsubExchange,string[] unsubCommodity)
        {
            try
            {
                // The exchange and array go to the session unchanged; executeList is then emptied
                // whole, even of keys not in the array, while futKey and the two subscribed-key
                // lists stay as they are.
                sess.QuotationUnsubscribe(unsubExchange, unsubCommodity, QuotationType.ALL);

                executeList.Clear();
                
                // Only the listed keys lose their cached price and depth.
                for (int i = 0; i < unsubCommodity.Length; i++)
                {
                    if (dicPreClose.ContainsKey(unsubCommodity[i]))
                        dicPreClose.Remove(unsubCommodity[i]);

                    if (dicDealDepth.ContainsKey(unsubCommodity[i]))
                        dicDealDepth.TryRemove(unsubCommodity[i], out _);
                }
            }
            catch(Exception ex)
            {
                coveredMethod.MdcProcess(ex.Message);
            }
        }

        /// <summary>
        /// Unsubscribe All
        /// </summary>
        /// <param name="unsubExchange">交易所代碼</param>
        /// <param name="unsubCommodity">欲取消訂閱的商品代碼</param>
        public static void MdcUnsubscribeAll(string unsubExchange, string[] unsubCommodity)
        {
            try
            {
                sess.QuotationUnsubscribe(unsubExchange, unsubCommodity, QuotationType.ALL);
                
                // 取消訂閱清單包含期貨 key 時，才清除期貨 key
                if(unsubCommodity.Contains(futKey))
                {
                    futSubList.Remove(futKey);
                    futKey = String.Empty;
                }

                // The option list, executeList and both caches are emptied whatever the array
                // holds, whereas futSubList loses only futKey.
                optSubList.Clear();
                executeList.Clear();

                dicPreClose.Clear();
                dicDealDepth.Clear();
            }
            catch(Exception ex)
            {
                coveredMethod.MdcProcess(ex.Message);
            }
        }

        /// <summary>
        /// Close報價
        /// </summary>
        public static void SessClose()
        {
            try
            {
                // Close is called only while linked, but the flag, contracts, futKey and caches
                // are reset either way. futSubList and optSubList are cleared later by the next
                // "Complete" logon, and executeList by neither.
                if (chkSessLink)
                    sess.Close();

                chkSessLink = false;

                contractList = new List<Contract>();

                futKey = String.Empty;

                dicPreClose = new Dictionary<string, BasicPrice>();

                dicDealDepth = new ConcurrentDictionary<string, JsonDepth>();
            }
            catch(Exception ex)
            {
                coveredMethod.MdcProcess(ex.Message);
            }
        }
    }
}
