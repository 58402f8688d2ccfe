/*
 * Plain data-holder classes with only auto-properties and no behaviour. They describe contracts
 * and commodities, quote depth, strategy and execution records, order requests and inquiry
 * results. The main loop keeps Contract entries in contractList and splits ContractCode on '.':
 * two parts mark a futures contract and four parts an option. SettlementDate supplies the due
 * dates, and CoveredStrategy.ContractCode is split the same way. The order and inquiry classes
 * hold every value, prices and quantities included, as strings, so numbers must be formatted by
 * whoever fills them and parsed by whoever reads them.
 */
using System;
using System.Collections.Generic;

namespace CoveredTrader
{
    //交易商類別
    public class Contract
    {
        /// <summary>
        /// The main loop fills the futures and option combo boxes with the text "CommodityCode
        /// CommodityName" and selects a commodity by matching that exact text.
        /// </summary>
        public string CommodityCode { get; set; }

        /// <summary>
        /// The name also starts the futures and option labels, followed by the last two characters
        /// of the selected key.
        /// </summary>
        public string CommodityName { get; set; }

        public string YearMonth { get; set; }

        /// <summary>
        /// Dot-separated key that every lookup in the main loop compares against. A futures code
        /// has two parts, and the second becomes the futures year-month text. An option code has
        /// four parts, and parts 0 and 2 joined by a dot form the key matched against optKey. So a
        /// code a.b.c.d is found by the key a.c and adds c to the option month list.
        /// </summary>
        public string ContractCode { get; set; }

        /// <summary>
        /// On every tenth pass of the main loop this is copied into futDueDataTime or
        /// optDueDataTime for the strategy's contracts. When no contract matches, the due date
        /// falls back to the default DateTime.
        /// </summary>
        public DateTime SettlementDate { get; set; }
    }

    //交易商品代碼
    public class CommodityExgRoot
    {
        public string ExgCode { get; set; }

        public string CommRoot { get; set; }

        public string CommName { get; set; }
    }

    //期貨資訊
    public class BasicPrice
    {
        /// <summary>
        /// Prices here are doubles, while the order classes below carry prices as strings.
        /// </summary>
        public double PreClose { get; set; }

        public double PreUpper { get; set; }

        public double PreLower { get; set; }
    }

    //行情Depth資料回傳類別
    public class JsonDepth
    {
        public string Commodity { get; set; }
        public double LastPrice { get; set; }
        /// <summary>
        /// Volume is an unsigned 64-bit total, wider than the unsigned 32-bit volumes of each
        /// BidAsk level, and neither can hold a negative count.
        /// </summary>
        public ulong Volume { get; set; }
        public double HighestPrice { get; set; }
        public double LowestPrice { get; set; }
        /// <summary>
        /// One BidAsk per depth level, each pairing a bid with an ask. This class never creates the
        /// list, so it stays null until a caller assigns it.
        /// </summary>
        public List<BidAsk> BidAskList { get; set; }
    }

    public class BidAsk
    {
        public double BidPrice { get; set; }
        public uint BidVolume { get; set; }
        public double AskPrice { get; set; }
        public uint AskVolume { get; set; }
    }

    public class PriceDiv
    {
        /// <summary>
        /// Price, Div and Percent are text, so numDiv is the only member that can be compared or
        /// summed without parsing.
        /// </summary>
        public string Price { get; set; }

        public string Div { get; set; }

        public string Percent { get; set; }

        public double numDiv { get; set; }
    }

    //交易指示:繪製列表 (型態、商品名稱、委託/成交價、市價)
    public class ViewExecute
    {
        /// <summary>
        /// Side is an int here but a string in the order classes, so a value passed between them
        /// needs a conversion.
        /// </summary>
        public int Side { get; set; }
        public string ExecuteContract { get; set; }
        public double EntrustDeal { get; set; }
        public double MarketPrice { get; set; }

    }

    //交易指示狀況 (週週選擇權專用檔)
    public class ExecuteStatus
    {
        //nDate	成交日期
        //nTime	成交時間
        //nCoveredCode	交易指示代碼
        //nReleaseTime	最後發送時間
        //nMemo	備註
        public string nDate { get; set; }

        /// <summary>
        /// Every status member, dates and times included, is a string, so any ordering or
        /// arithmetic on them needs parsing first.
        /// </summary>
        public string nTime { get; set; }

        public string nCoveredCode { get; set; }

        public string nReleaseTime { get; set; }

        public string nMemo { get; set; }
    }

    //交易指示 (週週選擇權專用檔)
    public class CoveredStrategy
    {
        public string CoveredCode { get; set; }

        /// <summary>
        /// Split on '.' on every tenth pass of the main loop. The last entry with two parts is
        /// taken as the futures code and the last with four parts as the option code. If either is
        /// absent, the loop logs an error instead of updating the due dates.
        /// </summary>
        public string ContractCode { get; set; }

        public int Side { get; set; }

        public double EntrustDeal { get; set; }

        public string Guid { get; set; }

        public string DealTime { get; set; }

        /// <summary>
        /// SetupProfit and SetupLoss are whole numbers, unlike the double EntrustDeal, so
        /// fractional thresholds cannot be stored.
        /// </summary>
        public int SetupProfit { get; set; }

        public int SetupLoss { get; set; }
    }

    //成交損益 (週週選擇權專用檔)
    public class RunProfitLoss
    {
        public string ContractCode { get; set; }

        //交易方向 1:Buy 2:Sell
        public int Side { get; set; }

        /// <summary>
        /// EntrustDeal and MarketPrice are doubles, so an exact equality test between them is
        /// subject to floating-point rounding.
        /// </summary>
        public double EntrustDeal { get; set; }

        public double MarketPrice { get; set; }

        public string Guid { get; set; }

        public string DealTime { get; set; }
    }

    //vix
    public class QuoteData
    {
        /// <summary>
        /// One entry per strike. All three members are doubles, and nothing here checks their order
        /// or sign.
        /// </summary>
        public double Strike { get; set; }
        public double DeltaK { get; set; }
        public double QuoteK { get; set; }
    }

    //整股委託 (Ord/TwsNew)
    public class TwsNew
    {
        /// <summary>
        /// Every member, price and quantity included, is a string, so numbers travel as text
        /// exactly as the caller formats them.
        /// </summary>
        public string Src { get; set; }             //委託來源
        public string ExchgMkt { get; set; }        //交易所
        public string SegMkt { get; set; }          //市場別
        public string ClOrdID { get; set; }         //唯一性識別碼
        public string UsrDef { get; set; }          //使用者定義資料
        public string BrkNo { get; set; }           //分公司代碼
        public string IvacNo { get; set; }          //客户帳號
        public string SubacNo { get; set; }         //二級帳號
        public string Side { get; set; }            //買賣別:1:Buy;2:Sell
        public string Symbol { get; set; }          //交易代碼
        public string PriType { get; set; }          //價格別
        public string Price { get; set; }           //委託價格
        public string TIF { get; set; }             //委託條件:(0:ROD, 1:IOC, 2:FOK)
        public string Qty { get; set; }             //委託量
        public string OType { get; set; }           //盤別
        public string DayTradeFlag { get; set; }     //當沖註記
        /// <summary>
        /// The one member without a note; like the rest it is free text.
        /// </summary>
        public string BasketTradeTime { get; set; }
        public string DigSgn { get; set; }         //錯單稽核碼
    }

    //國內期貨委託 (Ord/TwfNew)
    public class TwfNew
    {
        /// <summary>
        /// Shares the account, side, symbol, price type, price, TIF and quantity members of TwsNew.
        /// It drops Src, ExchgMkt, SegMkt, OType, DayTradeFlag and BasketTradeTime, and adds
        /// PosEff.
        /// </summary>
        public string ClOrdID { get; set; }
        public string UsrDef { get; set; }
        public string BrkNo { get; set; }
        public string IvacNo { get; set; }
        public string SubacNo { get; set; }
        public string Side { get; set; }
        public string Symbol { get; set; }
        public string TIF { get; set; }
        public string PriType { get; set; }
        public string Price { get; set; }
        public string Qty { get; set; }
        public string PosEff { get; set; }
        public string DigSgn { get; set; }
    }

    //國外期貨/選擇權委託 (Ord/FrfNew)
    public class FrfNew
    {
        /// <summary>
        /// Has every TwfNew member plus Price2, SalesNo, SegMkt, ExchgMkt, ExchgID and
        /// GTDateYYYYMMDD. The classes share no base type, so each must be filled separately.
        /// </summary>
        public string ClOrdID { get; set; }
        public string UsrDef { get; set; }
        public string BrkNo { get; set; }
        public string IvacNo { get; set; }
        public string SubacNo { get; set; }
        public string Side { get; set; }
        public string Symbol { get; set; }
        public string TIF { get; set; }
        public string PriType { get; set; }
        public string Price { get; set; }
        public string Price2 { get; set; }
        public string Qty { get; set; }
        public string PosEff { get; set; }
        public string SalesNo { get; set; }
        public string SegMkt { get; set; }
        public string ExchgMkt { get; set; }
        public string ExchgID { get; set; }
        public string GTDateYYYYMMDD { get; set; }
        public string DigSgn { get; set; }
    }

    //國內期貨營業員委託 (Ord/TwfNewB2b)
    public class TwfNewB2b
    {
        /// <summary>
        /// Same members as TwfNew, with FromUID and Src added before DigSgn.
        /// </summary>
        public string ClOrdID { get; set; }
        public string UsrDef { get; set; }
        public string BrkNo { get; set; }
        public string IvacNo { get; set; }
        public string SubacNo { get; set; }
        public string Side { get; set; }
        public string Symbol { get; set; }
        public string TIF { get; set; }
        public string PriType { get; set; }
        public string Price { get; set; }
        public string Qty { get; set; }
        public string PosEff { get; set; }
        public string FromUID { get; set; }
        public string Src { get; set; }
        public string DigSgn { get; set; }
    }

    //國外期貨選擇權營業員委託 (Ord/FrfNewB2b)
    public class FrfNewB2b
    {
        /// <summary>
        /// Same members as FrfNew, with FromUID and Src added before DigSgn.
        /// </summary>
        public string ClOrdID { get; set; }
        public string UsrDef { get; set; }
        public string BrkNo { get; set; }
        public string IvacNo { get; set; }
        public string SubacNo { get; set; }
        public string Side { get; set; }
        public string Symbol { get; set; }
        public string TIF { get; set; }
        public string PriType { get; set; }
        public string Price { get; set; }
        public string Price2 { get; set; }
        public string Qty { get; set; }
        public string PosEff { get; set; }
        public string SalesNo { get; set; }
        public string SegMkt { get; set; }
        public string ExchgMkt { get; set; }
        public string ExchgID { get; set; }
        public string GTDateYYYYMMDD { get; set; }
        public string FromUID { get; set; }
        public string Src { get; set; }      
        public string DigSgn { get; set; }
    }

    //*************************************************
    //* Page-Inquiry Statement Strings                *
    //*************************************************
    public class UnRealPrtlosSum
    {
        /// <summary>
        /// Each inquiry row class from here on keeps every column as a string, quantities, costs
        /// and ratios included, so totals or sorting need parsing first.
        /// </summary>
        public string No { get; set; }
        public string Ttype { get; set; }
        public string Ttypename { get; set; }
        public string Stock { get; set; }
        public string Stocknm { get; set; }
        public string Real_qty { get; set; }
        public string Qty { get; set; }
        public string Bqty { get; set; }
        public string Sqty { get; set; }
        public string Cost { get; set; }
        public string Avgprice { get; set; }
        public string Nowamt { get; set; }
        public string Unreal { get; set; }
        public string Urratio { get; set; }
        public string Lastprice { get; set; }
        public string Holdingpercent { get; set; }
        public string Bcramt { get; set; }
        public string Bdnamt { get; set; }
        public string Bgtamt { get; set; }
        public string Interest { get; set; }
        public string AD { get; set; }
        public string ADR { get; set; }
        public string Currency { get; set; }
        public string Currnm { get; set; }
    }

    //Inquiry-Market price info (QINV)
    public class QINV
    {
        /// <summary>
        /// A text-only row like the others; TASKID also appears in QINVF.
        /// </summary>
        public string BKNO { get; set; }
        public string TDATE { get; set; }
        public string BARGAIN { get; set; }
        public string DNO { get; set; }
        public string ACNO { get; set; }
        public string SYMB { get; set; }
        public string SIDE { get; set; }
        public string DQTY { get; set; }
        public string OQTY { get; set; }
        public string TPRI { get; set; }
        public string DTYPE { get; set; }
        public string FUTEAMT { get; set; }
        public string MSG { get; set; }
        public string OTAMT { get; set; }
        public string MTAMT { get; set; }
        public string TASKID { get; set; }
    }

    //Inquiry-futures / options profit and loss QINVF
    public class QINVF
    {
        public string BKNO { get; set; }
        public string ACNO { get; set; }
        public string EXG { get; set; }
        public string CURRENCY { get; set; }
        public string COMTYPE { get; set; }
        public string COMNO { get; set; }
        public string COMYM { get; set; }
        public string STKPRC { get; set; }
        public string CALLPUT { get; set; }
        public string MKTPRE1 { get; set; }
        public string BORDQTY { get; set; }
        public string SORDQTY { get; set; }
        public string BCOPTQTY { get; set; }
        public string SCOPTQTY { get; set; }
        public string OSPRTLOS { get; set; }
        public string TRDPRC1 { get; set; }
        public string PRTPRC { get; set; }
        public string PRTLOS { get; set; }
        public string QTIME { get; set; }
        public string PDATE { get; set; }
        public string TASKID { get; set; }
    }

    //Inquiry-profit and loss summary information
    public class SummarisePrtlos
    {
        /// <summary>
        /// All summary figures are strings too, including Tnetamt, T1netamt, T2netamt and Tday,
        /// T1day, T2day.
        /// </summary>
        public string Total_profit_tdy { get; set; }
        public string Unreal_tdy { get; set; }
        public string Profit_tdy { get; set; }
        public string Total_profit_amass { get; set; }
        public string Unreal_amass { get; set; }
        public string Profit_amass { get; set; }
        public string Avacapital { get; set; }
        public string Capital { get; set; }
        public string Hiscapital { get; set; }
        public string Tnetamt { get; set; }
        public string T1netamt { get; set; }
        public string T2netamt { get; set; }
        public string Tday { get; set; }
        public string T1day { get; set; }
        public string T2day { get; set; }
        public string Currency { get; set; }
        public string Currnm { get; set; }
    }

    public class RealPrtlosSum
    {
        /// <summary>
        /// Unlike UnRealPrtlosSum it carries Tdate, Dseq, Seqno, Bcost and Scost, but it still has
        /// no numeric types.
        /// </summary>
        public string No { get; set; }
        public string Tdate { get; set; }
        public string Dseq { get; set; }
        public string Ttype { get; set; }
        public string Ttypename { get; set; }
        public string Stock { get; set; }
        public string Stocknm { get; set; }
        public string Cqty { get; set; }
        public string Price { get; set; }
        public string Bcost { get; set; }
        public string Scost { get; set; }
        public string Profit { get; set; }
        public string Prratio { get; set; }
        public string Seqno { get; set; }
        public string Currency { get; set; }
        public string Currnm { get; set; }
    }
}
