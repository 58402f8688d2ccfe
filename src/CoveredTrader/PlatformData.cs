/*
 * Declares the data shapes the trader passes around, together with the request and reply envelopes
 * for the platform and a market-data session subclass. The data shapes are balance records held as
 * strings, order reports, holdings and profit records. The session turns library callbacks into
 * calls on MdcDetail and coveredMethod. Connection-state changes become short status strings for
 * MdcDetail.LogonStatus, and a commodity reply for request id 500 is filtered into a fresh
 * contract list for MdcDetail.MdcCommodity. Quotation replies yield a BasicPrice for
 * MdcDetail.MdcRunExecute, and quotation changes carrying deal or depth data are flattened into a
 * JsonDepth for MdcDetail.MdcDealDepth.
 */
using static CoveredTrader.CoveredTrader;
using MdcCSApi;
using Newtonsoft.Json;
using RemoteEncrypt;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;



namespace CoveredTrader
{
    #region 軒責變數
    /// <summary>
    /// Every field here, amounts and times included, is a string, so any arithmetic needs parsing
    /// by the caller first.
    /// </summary>
    public class QBal
    {
        public string BKNO { get; set; }
        public string ACNO { get; set; }
        public string MCODE { get; set; }
        public string TIME { get; set; }
        public string IMAM { get; set; }
        public string MMAMT { get; set; }
        public string ADAMT { get; set; }
        public string UNPL { get; set; }
        public string BALN { get; set; }
        public string EXAMT { get; set; }
        public string PNAMT { get; set; }
        public string PMAMT { get; set; }
        public string IOAMT { get; set; }
        public string FEE { get; set; }
        public string FAMT { get; set; }
        public string FTAX { get; set; }
        public string RPRL { get; set; }
        public string ACBAL { get; set; }
        public string BPMAMT { get; set; }
        public string BALV { get; set; }
        public string VPAMT { get; set; }
        public string PMORD { get; set; }
        public string ODATE { get; set; }
        public string QTIME { get; set; }
        public string YBALN { get; set; }
        public string WARNN { get; set; }
        public string WARNV { get; set; }
        public string GDAMT { get; set; }
        public string ORLPL { get; set; }
        public string EXRATE { get; set; }
        public string XGDAMT { get; set; }
        public string MUNET { get; set; }
        public string SPMAMT { get; set; }
        public string AXPS { get; set; }
        public string AXAMT { get; set; }
        public string YBALN2 { get; set; }
        public string TASKID { get; set; }
    }

    /// <summary>
    /// A second string-only balance record that carries CURRENCY where QBal carries MCODE; it
    /// shares QTIME and TASKID with QBal.
    /// </summary>
    public class QBalF
    {
        public string BKNO { get; set; }
        public string ACNO { get; set; }
        public string CURRENCY { get; set; }
        public string DBALNE { get; set; }
        public string DWARN { get; set; }
        public string DADAMT { get; set; }
        public string DBALNC { get; set; }
        public string DBALN { get; set; }
        public string DLBALN { get; set; }
        public string DPMAMT { get; set; }
        public string DTPLAMT { get; set; }
        public string DIMAMT { get; set; }
        public string DTUNPL { get; set; }
        public string DJUNPL { get; set; }
        public string DDUNPL { get; set; }
        public string DMFEEB { get; set; }
        public string DAPAMT { get; set; }
        public string DVPAMT { get; set; }
        public string DOIMMRG { get; set; }
        public string DTIMMRG { get; set; }
        public string DTMMMRG { get; set; }
        public string JPYMARGIN1 { get; set; }
        public string Outmoney { get; set; }
        public string JPYMARGIN2 { get; set; }
        public string DERATE { get; set; }
        public string QTIME { get; set; }
        public string TASKID { get; set; }
    }

    /// <summary>
    /// Prices and quantities arrive as strings here, unlike HoldStatus; JnReceive carries one of
    /// these in jnOrderReport.
    /// </summary>
    public class OrderReport
    {
        public string OrderAccount { get; set; }
        public string CommodityCode { get; set; }
        public string Side { get; set; }
        public string EntrustpPrice { get; set; }
        public string EntrustQty { get; set; }
        public string DealPrice { get; set; }
        public string DealQty { get; set; }
        public string ExecuteStatus { get; set; }
        public string CancelCode { get; set; }
        public string Guid { get; set; }
        public string OrdNo { get; set; }
    }

    /// <summary>
    /// Typed form of a holding, with Qty as an int and prices and Profit as doubles; JnReceive
    /// carries one in jnHoldStatus.
    /// </summary>
    public class HoldStatus
    {
        public string OrderAccount { get; set; }
        public string CommodityCode { get; set; }
        public string Side { get; set; }
        public int Qty { get; set; }
        public double DealPrice { get; set; }
        public double MarketPrice { get; set; }
        public double Profit { get; set; }
    }

    /// <summary>
    /// Same account, commodity and side fields as HoldStatus, but with Qty kept as a string and no
    /// prices.
    /// </summary>
    public class CoverHold
    {
        public string OrderAccount { get; set; }
        public string CommodityCode { get; set; }
        public string Side { get; set; }
        public string Qty { get; set; }
    }

    /// <summary>
    /// Realised and unrealised results split into security and futures parts as doubles;
    /// ProfitLossSum repeats the same fields as strings.
    /// </summary>
    public class ProfitLoss
    {
        public string Date { get; set; }
        public string ClientId { get; set; }
        public string ClientName { get; set; }
        public string SecurityAccount { get; set; }
        public string FuturesAccount { get; set; }
        public double SecurityReal { get; set; }
        public double FuturesReal { get; set; }
        public double SecurityUnreal { get; set; }
        public double FuturesUnreal { get; set; }
    }

    public class ProfitLossSum
    {
        public string Date { get; set; }
        public string ClientId { get; set; }
        public string ClientName { get; set; }
        public string SecurityAccount { get; set; }
        public string FuturesAccount { get; set; }
        public string SecurityReal { get; set; }
        public string FuturesReal { get; set; }
        public string SecurityUnreal { get; set; }
        public string FuturesUnreal { get; set; }
    }

    #endregion

    #region 平台通訊
    /// <summary>
    /// Outgoing envelope for the platform: ExecuteItem names the action, and the other members are
    /// payloads that stay null unless set.
    /// </summary>
    public class JnSend
    {
        public string ExecuteItem { get; set; }
        public Certificate certificate { get; set; }
        public bool AuthorStatus { get; set; }
        public List<Contract> ContractList { get; set; }
        public List<string> TickScaleList { get; set; }
        public TwsNew twsNew { get; set; }
        public TwfNew twfNew { get; set; }
        public FrfNew frfNew { get; set; }
    }
    public class Certificate
    {
        public string Id { get; set; }
        public string PlatformCode { get; set; }
    }

    /// <summary>
    /// Reply envelope in which ExecuteItem tells the reader which payload member to look at. The
    /// VIX series is held as a string in jnVixDataList, while VixData holds a single point.
    /// </summary>
    public class JnReceive
    {
        public string ExecuteItem { get; set; }
        public JnInitalPlatform jnInitalPlatform { get; set; }
        public JnAuthorization jnAuthorization { get; set; }
        public OrderReport jnOrderReport { get; set; }
        public HoldStatus jnHoldStatus { get; set; }
        public ProfitLoss jnProfitLoss { get; set; }
        public string jnVixDataList { get; set; }
        public VixData VixData { get; set; }

    }
    public class JnInitalPlatform
    {
        public bool Pass { get; set; }
        public string CertificateStatus { get; set; }
        public string DueDate { get; set; }
    }
    public class JnAuthorization
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SaccNo { get; set; }
        public string FaccNo { get; set; }
    }

    /// <summary>
    /// Wraps a list of VixData points under the property name jnVixDataList, the same name
    /// JnReceive uses for its string field.
    /// </summary>
    public class JnVixDataList
    {
        public List<VixData> jnVixDataList { get; set; }
    }

    /// <summary>
    /// One VIX reading, with DateTime kept as a string and Vix as a double.
    /// </summary>
    public class VixData
    {
        public string DateTime { get; set; }
        public double Vix { get; set; }
    }

    #endregion


    #region SimServer
    /// <summary>
    /// Receives the market-data library's callbacks and forwards their results to MdcDetail or
    /// coveredMethod.
    /// </summary>
    internal class MySession : MdcSession
    {
        public MySession() : base(true, true) { }

        #region 事件回呼函式 

        /// <summary>
        /// Only three states map to fixed words: Verified to Complete, Error to LogonFail and
        /// Userclose to UserClose. Every other state forwards the library's own description, so
        /// LogonStatus can receive free text.
        /// </summary>
        protected override void OnConnectionState(ConnectionState state, string description)
        {
            switch (state)
            {
                case ConnectionState.Verified: MdcDetail.LogonStatus("Complete"); break;
                case ConnectionState.Error: MdcDetail.LogonStatus("LogonFail"); break;
                case ConnectionState.Userclose: MdcDetail.LogonStatus("UserClose"); break;
                default: MdcDetail.LogonStatus(description); break;
            }
        }

        protected override void OnCommodityResponse(UInt32 RequestId, CommodityResponse Response)
        {
            // A non-zero ErrorCode is logged in hexadecimal with the request id and message, and
            // the reply is dropped without touching the contract list.
            if (Response.ErrorCode != 0)
            {
                MdcDetail.LogonStatus(string.Format("EVENT >> OnCommodityResponse({0}, {1:X}, {2}) Fail!",
                                                    RequestId, Response.ErrorCode, Response.ErrorMessage));
                return;
            }

            // Only request id 500 is handled; replies to any other id that pass the error check
            // are ignored.
            if (RequestId == 500)
            {
                // A new list replaces the static one instead of clearing it, so a list already
                // passed to MdcCommodity is not changed by this code on a later reply.
                initalContractList = new List<Contract>();


                for (int i = 0; i < Response.Commoditys.Length; i++)
                {
                    var commodityCode = Response.Commoditys[i].Code.Split('.');
                    // The settlement date is rebuilt from its year, month and day with the time
                    // fixed at 13:30, dropping any time the library supplied. A contract settling
                    // today stays in the list until 13:30 and is excluded after it.
                    var settlementDate = new DateTime(
                        int.Parse(Response.Commoditys[i].SettlementDate.ToString("yyyy")),
                        int.Parse(Response.Commoditys[i].SettlementDate.ToString("MM")),
                        int.Parse(Response.Commoditys[i].SettlementDate.ToString("dd")),
                        13, 30, 0); //還沒結算的合約



                    // Codes containing '/' are skipped, as are contracts whose 13:30 settlement
                    // moment has already passed.
                    if (Response.Commoditys[i].Code.Split('/').Length == 1 && DateTime.Compare(settlementDate, DateTime.Now) >= 0)
                    {
                        // Keeps codes whose first segment starts with TX or TM but not TXF. For a
                        // hypothetical code TMA.2501, the checks pass and the contract gets
                        // CommodityCode TMA, YearMonth 2501 and ContractCode TMA.2501.
                        if (commodityCode[0].Substring(0, 2).Equals("TX") || commodityCode[0].Substring(0, 2).Equals("TM"))
                        {
                            if (!commodityCode[0].Substring(0, 3).Equals("TXF"))
                            {
                                // YearMonth is the text after the dot only when the code has
                                // exactly one dot. A code with no dot, or with two or more dots,
                                // gets an empty string, while CommodityCode still takes the first
                                // segment.
                                var yearMonth = Response.Commoditys[i].Code.Split('.').Length == 2 ? Response.Commoditys[i].Code.Split('.')[1] : string.Empty;
                                var contract = new Contract()
                                {
                                    CommodityCode = Response.Commoditys[i].Code.Split('.')[0],
                                    CommodityName = Response.Commoditys[i].Name.Split('.')[0],
                                    YearMonth = yearMonth,
                                    ContractCode = Response.Commoditys[i].Code,
                                    SettlementDate = settlementDate,
                                };

                                initalContractList.Add(contract);
                            }
                        }

                    }
                }



                // The list is handed over even when no commodity qualified, so an empty list is a
                // normal outcome.
                MdcDetail.MdcCommodity(initalContractList);
            }
        }

        protected override void OnQuotationResponse(UInt32 RequestId, QuotationResponse Response)
        {

            // Only the first quotation in the reply is used, and an empty array falls to the null
            // branch below. RequestId is not consulted.
            var Quotation = Response.Quotations.Length > 0 ? Response.Quotations[0] : null;

            if (Quotation != null)
            {
                BasicPrice basicPrice = new BasicPrice()
                {
                    PreClose = Quotation.Basic.PreSettlementPrice,
                    PreUpper = Quotation.Basic.UpperLimitPrice,
                    PreLower = Quotation.Basic.LowerLimitPrice,
                };
            

                // The BasicPrice is forwarded before the zero check, so MdcRunExecute also
                // receives quotations whose previous settlement price is 0. The check below only
                // chooses the log text.
                MdcDetail.MdcRunExecute(Quotation.Commodity, basicPrice);

                if (Quotation.Basic.PreSettlementPrice != 0)
                {
                    // Null members are left out of the logged JSON.
                    coveredMethod.MdcProcess($"OnQuotationResponse:{JsonConvert.SerializeObject(basicPrice, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore })}");
                }
                else
                {
                    coveredMethod.MdcProcess($"OnQuotationResponse:{Quotation.Commodity} PreSettlementPrice is 0");
                }

            }
            else
            {
                coveredMethod.MdcProcess("OnQuotationResponse: Mdcs_Quotation is null");
            }
        }

        protected override void OnQuotationChange(Mdcs_Quotation Quotation, QuotationState State)
        {
            bool hasDeal;
            bool hasDepth;
            // When the Changed flag is set, the Exist flags decide whether deal or depth data is
            // present. For any other state the Update flags decide, so only the parts refreshed by
            // this event count.
            if ((State & QuotationState.Changed) == QuotationState.Changed)
            {
                hasDeal = Quotation.Deal._flag.Exist != 0;
                hasDepth = Quotation.Depth._flag.Exist != 0;
            }
            else
            {
                hasDeal = Quotation.Deal._flag.Update != 0;
                hasDepth = Quotation.Depth._flag.Update != 0;
            }

            if (hasDeal || hasDepth)//1檔報價變動+＋回報成交
            {
                // The snapshot is built inside the callback, while the library's quotation object
                // holds this update, and stored in arrival order; the work on it runs later on a
                // thread-pool task (MdcDealDepth).
                QuotationChange(Quotation);
            }
        }

        /// <summary>
        /// Shared by every session instance because it is static, and written only by the
        /// request-500 branch of OnCommodityResponse.
        /// </summary>
        private static List<Contract> initalContractList = new List<Contract>();
        /// <summary>
        /// 商品檔報價(FOR 交易介面)
        /// </summary>
        /// <param name="Quotation"></param>
        private static void QuotationChange(Mdcs_Quotation Quotation)
        {
            // Level 1 of the book is always included, and non-positive prices and volumes become
            // 0. Volumes are cast to uint only after the positive check, so a negative value never
            // wraps to a large number.
            List<BidAsk> bidAskList = new List<BidAsk>();

            var bidAsk = new BidAsk()
            {
                BidPrice = Quotation.Depth.BidPrice1 > 0 ? Quotation.Depth.BidPrice1 : 0,
                BidVolume = Quotation.Depth.BidVolume1 > 0 ? (uint)Quotation.Depth.BidVolume1 : 0,
                AskPrice = Quotation.Depth.AskPrice1 > 0 ? Quotation.Depth.AskPrice1 : 0,
                AskVolume = Quotation.Depth.AskVolume1 > 0 ? (uint)Quotation.Depth.AskVolume1 : 0,
            };
            bidAskList.Add(bidAsk);
            JsonDepth jsonDepth;
            // Levels 2 to 5 are added only when the commodity code has exactly one dot; any other
            // code yields a one-entry BidAskList.
            if (Quotation.Commodity.Split('.').Length == 2)
            {

                var bidAsk2 = new BidAsk()
                {
                    BidPrice = Quotation.Depth.BidPrice2 > 0 ? Quotation.Depth.BidPrice2 : 0,
                    BidVolume = Quotation.Depth.BidVolume2 > 0 ? (uint)Quotation.Depth.BidVolume2 : 0,
                    AskPrice = Quotation.Depth.AskPrice2 > 0 ? Quotation.Depth.AskPrice2 : 0,
                    AskVolume = Quotation.Depth.AskVolume2 > 0 ? (uint)Quotation.Depth.AskVolume2 : 0,
                };
                bidAskList.Add(bidAsk2);
                var bidAsk3 = new BidAsk()
                {
                    BidPrice = Quotation.Depth.BidPrice3 > 0 ? Quotation.Depth.BidPrice3 : 0,
                    BidVolume = Quotation.Depth.BidVolume3 > 0 ? (uint)Quotation.Depth.BidVolume3 : 0,
                    AskPrice = Quotation.Depth.AskPrice3 > 0 ? Quotation.Depth.AskPrice3 : 0,
                    AskVolume = Quotation.Depth.AskVolume3 > 0 ? (uint)Quotation.Depth.AskVolume3 : 0,
                };
                bidAskList.Add(bidAsk3);
                var bidAsk4 = new BidAsk()
                {
                    BidPrice = Quotation.Depth.BidPrice4 > 0 ? Quotation.Depth.BidPrice4 : 0,
                    BidVolume = Quotation.Depth.BidVolume4 > 0 ? (uint)Quotation.Depth.BidVolume4 : 0,
                    AskPrice = Quotation.Depth.AskPrice4 > 0 ? Quotation.Depth.AskPrice4 : 0,
                    AskVolume = Quotation.Depth.AskVolume4 > 0 ? (uint)Quotation.Depth.AskVolume4 : 0,
                };
                bidAskList.Add(bidAsk4);
                var bidAsk5 = new BidAsk()
                {
                    BidPrice = Quotation.Depth.BidPrice5 > 0 ? Quotation.Depth.BidPrice5 : 0,
                    BidVolume = Quotation.Depth.BidVolume5 > 0 ? (uint)Quotation.Depth.BidVolume5 : 0,
                    AskPrice = Quotation.Depth.AskPrice5 > 0 ? Quotation.Depth.AskPrice5 : 0,
                    AskVolume = Quotation.Depth.AskVolume5 > 0 ? (uint)Quotation.Depth.AskVolume5 : 0,
                };
                bidAskList.Add(bidAsk5);

            }


            // Deal fields are clamped to 0 the same way as the book levels.
            jsonDepth =
                new JsonDepth()
                {
                    Commodity = Quotation.Commodity,
                    LastPrice = Quotation.Deal.LastPrice > 0 ? Quotation.Deal.LastPrice : 0,
                    Volume = Quotation.Deal.Volume > 0 ? Quotation.Deal.Volume : 0,
                    HighestPrice = Quotation.Deal.HighestPrice > 0 ? Quotation.Deal.HighestPrice : 0,
                    LowestPrice = Quotation.Deal.LowestPrice > 0 ? Quotation.Deal.LowestPrice : 0,
                    BidAskList = bidAskList,
                };



            // The commodity code is passed separately, alongside the JsonDepth that also contains
            // it.
            MdcDetail.MdcDealDepth(jsonDepth.Commodity, jsonDepth);
        }

        #endregion
    }
    #endregion
}
