/*
 * Holds the form's shared static state and two routines that use it. Settings are read from the
 * application config when the type initializes, alongside flags, market and order caches, and the
 * column name, header and width arrays for each grid. calculateSrv finds the option key's
 * settlement date in contractList and interpolates a rate from the day/rate pairs in rateList. It
 * then passes that rate, the time left, evenprice and viewStrikeList to MdcDetail.CalculateVar and
 * posts the result to lbSRV, srvList and srvBox. SetupCoveredGrid takes the futures and option
 * codes from coveredStrategyList and copies their settlement dates from contractList into
 * futDueDataTime and optDueDataTime.
 */
using HtmlAgilityPack;
using MdcCSApi;
using Newtonsoft.Json;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using RemoteEncrypt;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebSocket4Net;

namespace CoveredTrader
{
    public partial class CoveredTrader : Form
    {

        //----- 系統相關 -----
        private static string systemCode = "CoveredTrader_v3.1.0";
        /// <summary>
        /// Computed once, when the type initializes, from the location of the running assembly.
        /// </summary>
        private static string FileDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); //取得執行檔案所在的目錄
        /// <summary>
        /// The ini file is expected in the same folder as the executable.
        /// </summary>
        private static string userSetup = string.Format(@"{0}\userSetup.ini", FileDir);
        /// <summary>
        /// AppSettings.Get returns null for a missing key, so this key and the others read below
        /// must exist in the config. Otherwise ToUpper throws during type initialization. Only the
        /// text TRUE, in any case, turns the flag on.
        /// </summary>
        private static bool chkSavingTime = ConfigurationManager.AppSettings.Get("ChkSavingTime").ToUpper().Equals("TRUE");
        /// <summary>
        /// Unlike ChkSavingTime, this value is trimmed first, so surrounding spaces around TRUE
        /// still count.
        /// </summary>
        private static bool autoProcess = ConfigurationManager.AppSettings.Get("AutoProcess").Trim().ToUpper().Equals("TRUE");
        //詢價設定
        private static int setupGridRow = int.Parse(ConfigurationManager.AppSettings.Get("SetupGridRow").Trim()),
            setupMinCharge = int.Parse(ConfigurationManager.AppSettings.Get("SetupMinCharge").Trim()),
            setupOptionGap = int.Parse(ConfigurationManager.AppSettings.Get("SetupOptionGap").Trim()),
            setupFuturesGap = int.Parse(ConfigurationManager.AppSettings.Get("SetupFuturesGap").Trim()),
            setupShortTerm = int.Parse(ConfigurationManager.AppSettings.Get("SetupShortTerm").Trim()),
            setupLongTerm = int.Parse(ConfigurationManager.AppSettings.Get("SetupLongTerm").Trim());
        //SRV Text
        private static string initalRateText = ConfigurationManager.AppSettings.Get("RateText").Trim();
        //停損時間
        private static int initalHour = 6;

        //----- Strategy 針對策略 -----
        private static string strategyDate = string.Empty;
        /// <summary>
        /// These DateTime fields all start at the moment the type initializes, not at zero.
        /// </summary>
        private static DateTime currentDateTime = DateTime.Now; //當前時間
        private static DateTime initalExitTime = DateTime.Now;  //系統登出時間
        private static DateTime outDateTime = DateTime.Now;
        private static DateTime loginDateTime = DateTime.Now; //初始化登入時間
        /// <summary>
        /// Read with Trim, so this key must be present or type initialization fails.
        /// </summary>
        private static string authorizationIP = ConfigurationManager.AppSettings.Get("AuthorizationIP").Trim();
        private static WebSocket webSocket4Net = null;
        private static string dueDate = string.Empty;
        private static bool chkAuthorization = true;
        private static string encryptText = string.Empty;
        /// <summary>
        /// Starts true before any VIX data has been sorted.
        /// </summary>
        private static bool initSortVix = true;
        /// <summary>
        /// calculateSrv reads only the last entry of this list, for the " / vix" suffix.
        /// </summary>
        private static List<VixData> vixDataList = new List<VixData>();
        //統計SRV
        private static List<Double> rateList = new List<double>();
        /// <summary>
        /// Holds the latest SRV as a percentage rounded to two decimals, set by calculateSrv.
        /// </summary>
        private static Double srv = 0.00;
        /// <summary>
        /// Each entry holds three strings from calculateSrv: the timestamp, the option key with the
        /// exe level, and the displayed SRV text.
        /// </summary>
        private static List<List<string>> srvList = new List<List<string>>();
        /// <summary>
        /// Shown in brackets after optKey in each SRV history entry.
        /// </summary>
        private static int setupExeLevel = 50;

        //商品代碼暨到期日
        private static List<Contract> contractList = new List<Contract>();
        /// <summary>
        /// Futures key for the current subscription.
        /// </summary>
        private static string futKey = string.Empty;
        /// <summary>
        /// Dot-separated option key; calculateSrv matches its first part to a contract's first part
        /// and its second part to a contract's third part.
        /// </summary>
        private static string optKey = string.Empty;
        private static List<string> optSubList = new List<string>();
        private static List<int> depthViewList = new List<int>();
        /// <summary>
        /// Passed unchanged to MdcDetail.CalculateVar as the strikes to include.
        /// </summary>
        private static List<int> viewStrikeList = new List<int>();
        private static DateTime modifyFixTime = DateTime.Now;
        private static int modifyFixRun = 0;
        private static double preClose = 0.00;
        private static double lastBid = 0.00;
        private static double lastAsk = 0.00;
        private static double lastPrice = 0.00;
        private static bool isSorTWSE = false;
        private static bool isSorTWF = true;
        private static bool isSorFRF = false;

        //帳號等相關資訊
        private static string futuresAccount = string.Empty;
        private static string faccNo = string.Empty;

        //委託回報
        private static Dictionary<string, OrderReport> dicOrderReport = new Dictionary<string, OrderReport>();
        private static List<HoldStatus> holdStatusList = new List<HoldStatus>();
        private static List<ProfitLoss> profitLossList = new List<ProfitLoss>();
        private static List<ProfitLoss> sumProfitLossList = new List<ProfitLoss>();
        private static List<HoldStatus> receiveHoldList = new List<HoldStatus>();
        private static int rowheight = 20;
        private static int halfRow = 0;
        private static string fixprice = string.Empty;
        /// <summary>
        /// Passed to MdcDetail.CalculateVar together with optKey.
        /// </summary>
        private static string evenprice = string.Empty;
        private static bool is_PriceRoll = true;
        
        //pricedivGridInit Setup
        public static DataGridView pricedivGridView = new DataGridView();
        /// <summary>
        /// The Name, Text and Width arrays for each grid line up index by index, one column per
        /// index, and every trio below has equal counts.
        /// </summary>
        private static string[] pricedivGridName = { "price", "div", "percent" };
        private static string[] pricedivGridText = { "價格", "漲跌", "漲跌幅" };
        private static int[] pricedivGridWidth = { 65, 65, 65 };

        //futuresGrid resource
        public static DataGridView futuresGridView = new DataGridView();
        private static string[] futuresGridName = { "bidvolume", "bidprice", "askprice", "askvolume" };
        private static string[] futuresGridText = { "委買", "買價", "賣價", "委賣" };
        private static int[] futuresGridWidth = {51, 75, 75, 51};

        //coveredGrid resource
        public static DataGridView coveredGridView = new DataGridView();
        private static string[] coveredGridName = { "execute", "side", "contract", "entrustdeal", "marketprice", "guid", "dealtime" };
        private static string[] coveredGridText = { "狀態", "買賣", "標的契約", "委成價", "現價" ,"Guid", "執行時間" };        
        private static int[] coveredGridWidth = { 50, 40, 124, 54, 50,120,140};

        //optionGrid resource
        public static DataGridView optionGridView = new DataGridView();        
        /// <summary>
        /// Call columns sit left of the strike price column and put columns sit right of it, with
        /// the put side reordered to volume first.
        /// </summary>
        private static string[] optionGridName = { "callbuyvolume", "callbuyprice", "callsellprice", "callsellvolume", "calldealprice", "strikeprice", "putdealprice", "putbuyvolume", "putbuyprice", "putsellprice", "putsellvolume" };
        private static string[] optionGridText = { "委買", "買價", "賣價", "委賣", "成價", "履約價", "成價", "委買", "買價", "賣價" ,"委賣"};
        private static int[] optionGridWidth = { 40, 55, 55, 40, 55, 75, 55, 40, 55, 55, 40 };

        //statusGrid resource
        public static DataGridView statusGridView = new DataGridView();
        private static string[] statusGridName = { "date", "time", "coveredcode", "releasetime", "memo","memo1","memo2", "memo3", "memo4", "memo5", "memo6" };
        private static string[] statusGridText = { "日期", "時間", "執行代碼", "解除時間", "備註", "", "","", "", "","" };
        private static int[] statusGridWidth = { 80, 80, 250, 140, 100,100, 100, 100, 100, 100, 100 };

        //recordGrid resource
        public static DataGridView recordGridView = new DataGridView();
        private static string[] recordGridName = { "coveredcode", "contractcode", "side", "entrustdeal","guid", "dealTime", "setupprofit", "setuploss", "memo1", "memo2", "memo3", "memo4" };
        private static string[] recordGridText = { "執行代碼", "標的代碼", "買賣", "委成價", "GUID", "執行時間", "停利", "停損","","","","" };
        private static int[] recordGridWidth = { 250, 120, 50, 70, 250, 140, 70, 70, 100, 100, 100, 100 };

        //下單回報查詢 TabControl-Style
        public static DataGridView orderReportGridView = new DataGridView();
        private static string[] orderReportGridName = { "cancel","orderaccount", "commoditycode", "side", "entrustprice", "entrustqty", "dealprice","dealqty", "executestatus", "cancelcode", "guid", "ordno" , "memo1" , "memo2" , "memo3" , "memo4" };
        private static string[] orderReportGridText = { "", "下單帳號", "標的代碼", "買賣", "委價", "委量", "成價", "成量", "執行狀態", "刪單代碼", "Guid", "OrdNo" ,"","","",""};
        private static int[] orderReportGridWidth = { 25, 120, 120, 50, 100, 50, 100, 50, 160, 130, 100, 100, 100,100,100,100 };

        //庫存查詢 TabControl-Style
        public static DataGridView holdStatusGridView = new DataGridView();
        private static string[] holdStatusGridName = { "cover", "orderaccount", "commoditycode", "side", "qty", "dealprice", "profit", "transaction", "memo0", "memo1", "memo2", "memo3", "memo4" };
        private static string[] holdStatusGridText = { "", "下單帳號", "標的代碼", "買賣", "成量", "均價", "損益", "異動時間", "", "", "", "", "" };
        private static int[] holdStatusGridWidth = { 25, 120, 120, 70, 70, 100, 100, 130, 100, 100, 100, 100, 100 };

        //call and put code
        private static string[] callCodeArray = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L" };
        /// <summary>
        /// Twelve letters each; the call and put arrays share no letter.
        /// </summary>
        private static string[] putCodeArray = { "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X" };

        //timer                
        private static bool isRunTime = false;
        private static int timecount = 0;
        private static int logincount = 0;
        private static bool isReset = true;
        private static bool isContract = false;
        private static bool isSubscribe = false;
        private static bool is_Exit = false;
        private static bool is_Link = false;
        private static bool is_ReLink = false;
        private static bool is_Login = false;
        private static bool is_Depth = false;
        private static int rhcount = 0;
        private static int rwcount = 0;

        private static string coveredStatus = string.Empty;
        private static bool canExecute = false;
        private static bool is_ViewExecute = false;
        private static bool isExecute = false;
        private static List<ViewExecute> executeItems = new List<ViewExecute>();
        private static List<string> executeContractList = new List<string>();
        /// <summary>
        /// Stays default until SetupCoveredGrid finds the strategy's futures code in contractList.
        /// </summary>
        private static DateTime futDueDataTime = default;
        /// <summary>
        /// Stays default until SetupCoveredGrid finds the strategy's option code in contractList.
        /// </summary>
        private static DateTime optDueDataTime = default;
        private static bool isCallModify = false;
        private static bool isPutModify = false;
        private static string modifyCall = string.Empty;
        private static string modifyPut = string.Empty;

        private static string levelCode = string.Empty;
        private static int callLevel = 0;
        private static int putLevel = 0;
        private static double initalMinLoss = 0.00;
        private static bool is_RunPrtLos = false;

        //策略列表
        private static bool isExistStrategy = false;
        /// <summary>
        /// SetupCoveredGrid reads it: a two-part code is taken as the futures leg and a four-part
        /// code as the option leg.
        /// </summary>
        private static List<CoveredStrategy> coveredStrategyList = new List<CoveredStrategy>();
        /// <summary>
        /// Thin wrapper that only calls disLink.
        /// </summary>
        private void UpdateSubscribe()
        {
            disLink();
        }

        /// <summary>
        /// Thin wrapper that only calls runPrtLos.
        /// </summary>
        private void RunPrtLos()
        {
            runPrtLos();
        }

        /// <summary>
        /// Any exception, including one from a contract code with fewer than three dot-separated
        /// parts, is caught and only logged.
        /// </summary>
        private async Task calculateSrv()
        {
            try
            {
                DateTime settlementDate = default;
                for (int i = 0; i < contractList.Count; i++)
                {
                    // The first contract that matches supplies the settlement date, and the search
                    // stops there.
                    if (contractList[i].ContractCode.Split('.')[0].Equals(optKey.Split('.')[0]) && contractList[i].ContractCode.Split('.')[2].Equals(optKey.Split('.')[1]))
                    {
                        settlementDate = contractList[i].SettlementDate;
                        break;
                    }
                }
                // If no contract matched, the date stays default and nothing is calculated or
                // shown.
                if (settlementDate.Equals(default(DateTime)))
                    return;

                DateTime now = DateTime.Now;
                TimeSpan ts = settlementDate - now;
                // Finds the first pair whose day count is greater than the days left. A month
                // already settled (below 0 days) finds none.
                int index = 0;
                for (int i = 0; i < rateList.Count; i += 2)
                {
                    if (ts.TotalDays < rateList[i])
                    {
                        index = i;
                        break;
                    }
                }
                // index is always even. Zero means either no pair was found or the first pair
                // already matched, and with no lower pair there is nothing to interpolate from.
                if (index <= 1)
                    return;

                //依到期天數內插利率
                double startSeconds = rateList[index - 2] * 86400.0;
                double startRate = rateList[index - 1];
                double endSeconds = rateList[index] * 86400.0;
                double endRate = rateList[index + 1];
                // Linear interpolation in seconds between the two bracketing pairs; the offset is
                // clamped at zero so the rate never drops below startRate.
                double duerate = startRate + (endRate - startRate) / (endSeconds - startSeconds) * Math.Max(ts.TotalSeconds + 1.0 - startSeconds, 0.0);

                // Runs the variance calculation on a thread-pool thread, with the rate rounded to
                // five decimals and the seconds left floored at zero.
                double variance = await Task.Run(() => MdcDetail.CalculateVar(Math.Round(duerate, 5), Math.Max((int)ts.TotalSeconds + 1, 0), optKey, evenprice, viewStrikeList));
                // Converts variance to a percentage: a variance of 0.04 gives a square root of
                // 0.2, shown as 20.
                srv = Math.Round(Math.Sqrt(variance) * 100.0, 2);

                string vix;
                if (vixDataList.Count == 0)
                    vix = string.Empty;
                else
                    vix = vixDataList[vixDataList.Count - 1]?.Vix.ToString() ?? string.Empty;
                // The VIX suffix is added only when a value exists, giving text such as "20 /
                // 18.5".
                string vixText = !vix.Equals(string.Empty) ? string.Format(" / {0}", vix) : string.Empty;
                string srvText = string.Format("{0}{1}", srv, vixText);

                List<string> srvItem = new List<string>();
                srvItem.Add(now.ToString("yyyy/MM/dd HH:mm:ss"));
                srvItem.Add(string.Format("{0}({1})", optKey, setupExeLevel));
                srvItem.Add(srvText);
                srvList.Add(srvItem);

                // Marshals the label update to the UI thread when called from another thread.
                if (lbSRV.InvokeRequired)
                    lbSRV.BeginInvoke(new MethodInvoker(() => lbSRV.Text = srvText));
                else
                    lbSRV.Text = srvText;

                // Adds two rows per calculation, the timestamp and then an indented key, level and
                // value line. It then scrolls so the newest row is visible.
                srvBox.Items.Add(srvList[srvList.Count - 1][0]);
                srvBox.Items.Add(string.Format("  {0} {1}", srvList[srvList.Count - 1][1], srvList[srvList.Count - 1][2]));
                srvBox.TopIndex = srvBox.Items.Count - 1;
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }

        private void SetupCoveredGrid()
        {
            string contract = String.Empty;
            string option = String.Empty;

            // Scans the whole list, so if several codes have the same part count, the last one
            // wins.
            for (int i = 0; i < coveredStrategyList.Count; i++)
            {
                string[] item = coveredStrategyList[i].ContractCode.Split('.');
                if (item.Length == 2)
                {
                    contract = coveredStrategyList[i].ContractCode;
                }
                if (item.Length == 4)
                {
                    option = coveredStrategyList[i].ContractCode;
                }
            }

            // Both legs must be present; otherwise the due dates keep their earlier values and
            // only a log line is written.
            if (!String.IsNullOrEmpty(contract) && !String.IsNullOrEmpty(option))
            {
                // If a code is not found in contractList, its due date is reset to the default
                // value.
                DateTime futuresDateTime = new DateTime();
                DateTime optionDateTime = new DateTime();
                for (int i = 0; i < contractList.Count; i++)
                {
                    if (contractList[i].ContractCode.Equals(contract))
                        futuresDateTime = contractList[i].SettlementDate;
                    if (contractList[i].ContractCode.Equals(option))
                        optionDateTime = contractList[i].SettlementDate;
                }

                if (futDueDataTime != futuresDateTime)
                {
                    futDueDataTime = futuresDateTime;
                }

                if (optDueDataTime != optionDateTime)
                {
                    optDueDataTime = optionDateTime;
                }
            }
            else
            {
                Log("執行之期貨或選擇權代碼有誤");
            }
        }
    }
}
