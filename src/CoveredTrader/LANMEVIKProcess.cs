/*
 * Wraps one shared order-routing client for a securities account and a futures account, and turns
 * its callbacks into calls on coveredMethod. Callers set the account numbers with
 * setSecurityAccount and setFuturesAccount and then call Connect. The connect callback reports
 * link status and empties Accs_, and the ready callback reloads the signing accounts and checks
 * their certificates. Orders go through ExecuteTwsOrder, ExecuteTwfOrder or ExecuteFrfOrder: each
 * shows a pending row, stamps the broker and investor numbers, and hands off to a builder that
 * fills a signed request from the server's field layout. Query replies are split on query-name
 * markers in OnSorTaskResultEvent, and order reports arrive as head/record line pairs in
 * OnSorReportEvent. Every field is static, so all callers share one connection, one account set
 * and both sequence counters.
 */
using static CoveredTrader.CoveredTrader;
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace CoveredTrader
{
    /// <summary>
    /// The callbacks run on the client's internal thread, while order methods run on the caller's
    /// thread or on thread-pool threads, so these static fields are read from several threads.
    /// </summary>
    class LANMEVIKProcess
    {
        #region -- Client --- +
        /// <summary>
        /// Host and port that Connect reads each time it runs; setOrderIp replaces it, so a change
        /// only affects later Connect calls.
        /// </summary>
        static string server = "203.0.113.10:6003";
        /// <summary>
        /// System id passed to SorClient.Connect along with the user and password.
        /// </summary>
        static string sysid = "SINOPAC";
        /// <summary>
        /// Library path handed to Accs.SorTableParser in OnSorApReadyEvent when the signing
        /// accounts and their certificates are loaded.
        /// </summary>
        static string CaDllName_ = "./SinoPacSorApiCA.dll";
        /// <summary>
        /// Signing accounts, looked up with TryGetValue by saccNo or faccNo when orders and cancels
        /// are signed. It is emptied on every connect event and refilled when the ready event
        /// arrives.
        /// </summary>
        static SorApi.Accs Accs_ = new SorApi.Accs();
        // Orders and cancels are sent from several threads, so the number is raised with
        // Interlocked and sent as UInt32.
        static int ReqSeqNo_ = 0;
        /// <summary>
        /// Suffix for the qid tags of holding and profit queries. It is pre-incremented, so the
        /// first query of a run is tagged qid1, and each market flag that is set uses up one
        /// number.
        /// </summary>
        static int QuerySeqID_ = 0;
        /// <summary>
        /// Created lazily by Connect and set back to null by exitFutures. The order builders and
        /// query senders check it for null; getReport and CancelOrder use it directly.
        /// </summary>
        static SorApi.SorClient SorClient_ = null;

        /// <summary>
        /// Returns whichever Accs instance is current. InitializeSorClient replaces the instance,
        /// so a reference taken earlier no longer sees accounts loaded after a new client is built.
        /// </summary>
        public static SorApi.Accs Accs
        {
            get { return Accs_; }
        }
        #endregion
                
        /// <summary>
        /// One line per account from the certificate check in OnSorApReadyEvent. Lines are appended
        /// on each ready event, and getCAMsg hands out this same list object.
        /// </summary>
        static List<string> caMsg = new List<string>();
        /// <summary>
        /// Securities broker number. Together with sIvacNo it goes into Tws queries and orders, and
        /// ExecuteTwsOrder refuses to send while either of them is empty.
        /// </summary>
        static string sBrkNo = string.Empty;
        static string sIvacNo = string.Empty;
        /// <summary>
        /// Securities account string, shown as OrderAccount on Tws rows and used as the key that
        /// picks the signing certificate.
        /// </summary>
        static string saccNo = string.Empty;
        /// <summary>
        /// The futures broker, investor and account values serve both Twf and Frf: both query
        /// kinds, TwfOrder, FrfOrder and CancelOrder read them.
        /// </summary>
        static string fBrkNo = string.Empty;
        static string fIvacNo = string.Empty;
        static string faccNo = string.Empty;
        /// <summary>
        /// Set by setExit. While it is true, a "Disconnect()" message from the connect callback is
        /// reported as the end of the run instead of as a link message.
        /// </summary>
        static bool is_Exit = false;
        static List<string> contractList = new List<string>();
        static List<string> unuseMarketList = new List<string>();

        #region --- Client Process --- +

        /// <summary>
        /// Builds the client and attaches all four callbacks before Connect is called on it. The
        /// flag goes straight to the client constructor, and Connect passes false. A new Accs_ is
        /// created as well, which drops every signing account held by the previous instance.
        /// </summary>
        static void InitializeSorClient(bool isEventOnMessageLoop)
        {
            SorClient_ = new SorApi.SorClient(isEventOnMessageLoop);
            SorClient_.OnSorConnectEvent = OnSorConnectEvent;
            SorClient_.OnSorApReadyEvent = OnSorApReadyEvent;
            SorClient_.OnSorReportEvent = OnSorReportEvent;
            SorClient_.OnSorTaskResultEvent = OnSorTaskResultEvent;

            Accs_ = new SorApi.Accs();
        }

        /// <summary>
        /// Reuses the existing client when there is one, so repeated calls reconnect the same
        /// object with the same handlers. A new client is built only when SorClient_ is null, which
        /// is at first use or after exitFutures. The server address is read at call time.
        /// </summary>
        public static void Connect(string user, string pass)
        {
            if (SorClient_ == null)
                InitializeSorClient(false);
            SorClient_.Connect(server, sysid, user, pass);
        }

        /// <summary>
        /// Closes the link but keeps the client object, unlike exitFutures, so a later Connect
        /// reuses it. Exceptions from Disconnect are not caught here, unlike in the lowercase
        /// disconnect.
        /// </summary>
        public static void Disconnect()
        {
            if (SorClient_ != null)            
                SorClient_.Disconnect();            
        }

        /// <summary>
        /// Maps connect callbacks to status strings for OrderProcess. An empty message means the
        /// link is up and sends "LinkSuccess"; "disconnect" becomes "IsReLink"; "Disconnect()"
        /// while is_Exit is set becomes the end-of-run message; any other text is passed on with a
        /// LinkMsg prefix. The comparisons are exact and case-sensitive, so "Disconnect()" with
        /// is_Exit false falls through to the LinkMsg branch.
        /// </summary>
        static void OnSorConnectEvent(SorApi.SorClient sender, string errmsg)
        {
            if (!string.IsNullOrEmpty(errmsg))
            {
                if (is_Exit && errmsg.Equals("Disconnect()"))                
                    coveredMethod.OrderProcess("Timeup End CoveredTrader");                
                else
                {
                    if (errmsg.Equals("disconnect"))                    
                        coveredMethod.OrderProcess("IsReLink");
                    else                    
                        coveredMethod.OrderProcess($"LinkMsg: {errmsg}");                    
                }
            }
            else            
                coveredMethod.OrderProcess("LinkSuccess");            
            // Runs on every connect event, success or failure, so signing accounts from an earlier
            // session are not carried over; they are loaded again in OnSorApReadyEvent.
            Accs_.Clear();
        }

        /// <summary>
        /// Runs once the server has sent the sign-on result. It reads the sign action flag, loads
        /// the account table through the certificate library, checks each account's certificate
        /// status, and then reports either "CASuccess" or every collected message.
        /// </summary>
        static void OnSorApReadyEvent(SorApi.SorClient sender)
        {
            SorApi.SorTaskResult taskResult = sender.SgnResult;

            // The header table is looked up as "head" first, with "mod" as the fallback; sgnact is
            // read from its first record.
            SorApi.SorTable tmpTable = taskResult.NameTable("head");
            if (tmpTable.IsInvalid)
                tmpTable = taskResult.NameTable("mod");

            int sgnact = 0;
            // TryParse leaves sgnact at 0 when the field is missing or not a number, and that 0 is
            // what the parser receives.
            int.TryParse(tmpTable.RecordField(0, tmpTable.Fields.NameField("sgnact")), out sgnact);

            // Same fallback for the account table: "Accs" first, then "records".
            tmpTable = taskResult.NameTable("Accs");
            if (tmpTable.IsInvalid)
                tmpTable = taskResult.NameTable("records");

            // Fills Accs_, which the connect event emptied, from the table. Afterwards each
            // account carries a CAErrCode that says whether its certificate loaded.
            Accs_.SorTableParser(tmpTable, CaDllName_, sgnact);

            // Starts true, so an empty account table still counts as success and sends
            // "CASuccess".
            bool calSuccess = true;
            foreach (SorApi.Acc acc in Accs_.Values)
            {
                if (!acc.CAErrCode.Equals(SorApi.CAErrCode.ERR_Success))
                {
                    calSuccess = false;
                    // Failed accounts get a CA ERROR prefix, and good ones are added as plain
                    // text, so the list covers every account either way.
                    caMsg.Add($"[{acc}] CA ERROR: {acc.CAErrCode}");
                }
                else
                {
                    caMsg.Add($"{acc}");
                }
            }

            // On success only the single "CASuccess" status is sent, and the per-account lines
            // stay in caMsg for getCAMsg. On failure every line in caMsg is forwarded to
            // OrderProcess and also written to the log.
            if (calSuccess)
                coveredMethod.OrderProcess("CASuccess");
            else
                for (int i = 0; i < caMsg.Count; i++)
                {
                    coveredMethod.OrderProcess(caMsg[i]);
                    coveredMethod.Log(caMsg[i]);
                }
        }

        /// <summary>
        /// Sends one holdings query for each flag that is set: UnRealPrtlosSum for Tws, QINV for
        /// Twf and QINVF for Frf. Each body is qid, query name, then key=value parameters, joined
        /// with the 0x01 character and prefixed with five dashes. Replies are parsed in
        /// OnSorTaskResultEvent. Nothing is sent while SorClient_ is null.
        /// </summary>
        static void ExecuteHoldStatus(bool isSorTWSE, bool isSorTWF, bool isSorFRF)
        {
            if (SorClient_ != null)
            {
                // Tws queries use the securities numbers, and Twf and Frf queries use the futures
                // numbers.
                string symbol_head = $"bkno={sBrkNo}";
                string symbol_middle = $"ivac={sIvacNo}";

                string futures_head = $"bkno={fBrkNo}";
                string futures_middle = $"ivac={fIvacNo}";

                // OnSorReportEvent splits incoming report fields on this same 0x01 character.
                string sep = "\x01";

                if (isSorTWSE)
                {
                    string stock = "stock=";
                    string ttype = "ttype=A";
                    string action = "action=";
                    string ctype = "ctype=NTD";

                    // Example: with QuerySeqID_ at 0 this tag is qid1. The body is then qid1,
                    // UnRealPrtlosSum, bkno=…, ivac=…, stock=, ttype=A, action=, ctype=NTD joined
                    // by 0x01. Placeholder {0} in the format is the separator, so arguments {1} to
                    // {8} appear in order between separators.
                    var qid = $"qid{++QuerySeqID_}";

                    var params_string = string.Format("{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}{0}{7}{0}{8}", sep, qid, "UnRealPrtlosSum", symbol_head, symbol_middle, stock, ttype, action, ctype);
                    // Code 128 carries queries. Orders use 129, getReport uses 131 and cancels use
                    // 132.
                    SorClient_.SendSorRequest(128, $"-----{params_string}");
                }
                if (isSorTWF)
                {
                    var qid = $"qid{++QuerySeqID_}";
                    // QSUM=Y is the only parameter added after the broker and investor numbers.
                    var params_string = string.Format("{1}{0}{2}{0}{3}{0}{4}{0}{5}", sep, qid, "QINV", futures_head, futures_middle, "QSUM=Y");
                    SorClient_.SendSorRequest(128, $"-----{params_string}");
                }
                if (isSorFRF)
                {
                    var qid = $"qid{++QuerySeqID_}";
                    // QINVF takes only the broker and investor parameters.
                    var params_string = string.Format("{1}{0}{2}{0}{3}{0}{4}", sep, qid, "QINVF", futures_head, futures_middle);
                    SorClient_.SendSorRequest(128, $"-----{params_string}");
                }
            }
        }

        /// <summary>
        /// Same request layout as ExecuteHoldStatus, but it asks for profit summaries:
        /// SummarisePrtlos for Tws, QBal with MCODE=NTX for Twf, and QBalF with an empty CURRENCY
        /// value for Frf. OnSorTaskResultEvent parses the replies and turns them into ProfitLoss
        /// values.
        /// </summary>
        static void ExecuteProfitLoss(bool isSorTWSE, bool isSorTWF, bool isSorFRF)
        {
            if (SorClient_ != null)
            {
                string symbol_head = $"bkno={sBrkNo}";
                string symbol_middle = $"ivac={sIvacNo}";

                string futures_head = $"bkno={fBrkNo}";
                string futures_middle = $"ivac={fIvacNo}";

                string sep = "\x01";

                if (isSorTWSE)
                {
                    string action = "action=";
                    var qid = $"qid{++QuerySeqID_}";
                    // Five values after the format string: qid, query name, bkno, ivac and an
                    // empty action.
                    var params_string = string.Format("{1}{0}{2}{0}{3}{0}{4}{0}{5}", sep, qid, "SummarisePrtlos", symbol_head, symbol_middle, action);
                    SorClient_.SendSorRequest(128, $"-----{params_string}");
                }
                if (isSorTWF)
                {
                    string mcode = "MCODE=NTX";
                    var qid = $"qid{++QuerySeqID_}";
                    var params_string = string.Format("{1}{0}{2}{0}{3}{0}{4}{0}{5}", sep, qid, "QBal", futures_head, futures_middle, mcode);
                    SorClient_.SendSorRequest(128, $"-----{params_string}");
                }
                if (isSorFRF)
                {
                    string currency = "CURRENCY=";
                    var qid = $"qid{++QuerySeqID_}";
                    // CURRENCY= is sent with no value after the equals sign.
                    var params_string = string.Format("{1}{0}{2}{0}{3}{0}{4}{0}{5}", sep, qid, "QBalF", futures_head, futures_middle, currency);
                    SorClient_.SendSorRequest(128, $"-----{params_string}");
                }
            }
        }

        // Executed on internal thread
        static async void OnSorReportEvent(SorApi.SorClient sender, string result)
        {
            // Split lines
            string[] rs = result.Split('\n');
            // The report text is read as pairs of lines: a head line that names the message type,
            // then the record line after it. Text ending in a newline yields a trailing empty
            // element, which is counted here.
            int rcount = rs.Length;
            // Each pass consumes two lines. rs[i++] takes the head and leaves i on the record, and
            // the loop's own i++ then moves to the next head. With four lines the pairs are (0,1)
            // and (2,3). With an odd count the last head has no record line, so rs[i] throws
            // IndexOutOfRangeException and the catch logs it.
            for (int i = 0; i < rcount; i++)
            {
                // The try sits inside the loop, so a bad pair is logged and the remaining pairs
                // are still processed.
                try
                {
                    // Split fields
                    string[] head = rs[i++].Split('\x01');
                    // Everything below reads fixed positions in this array, and those positions
                    // differ by message type. A record that is too short throws, and that pair
                    // ends in the catch.
                    string[] record = rs[i].Split('\x01');
                    OrderReport orderReport = null;

                    // head[0] selects the kind: TwsOrd, TwfOrd or FrfOrd, and anything else is
                    // ignored. A head with exactly two fields carries an event sub-type in
                    // head[1]. Any other head length is read as a full order row that holds the
                    // entrust and the deal totals together.
                    switch (head[0])
                    {
                        case "TwsOrd":
                            if (head.Length == 2)
                            {
                                switch (head[1])
                                {
                                    case "TwsNew":
                                        // Skips the event when the order number in record[19] is
                                        // blank, unless record[26] is 99; record[26] is parsed
                                        // only when record[19] is blank. This break leaves only
                                        // the inner switch, so OrderProcess below still forwards
                                        // the raw text. A blank or non-numeric record[26] makes
                                        // int.Parse throw, and the pair ends in the catch.
                                        if (record[19].Trim().Equals(string.Empty) && int.Parse(record[26].Trim()) != 99)
                                            break;

                                        // Parsing and re-formatting normalises padded numbers
                                        // under the current culture; for example "0012.50" becomes
                                        // "12.5" and "0003" becomes "3".
                                        var entrust_price = double.Parse(record[15]).ToString();
                                        var entrust_qty = int.Parse(record[17]).ToString();
                                        // CancelCode joins record[8], the order number and
                                        // record[0] with dashes. For example, X, 12345 and Y give
                                        // "X-12345-Y".
                                        var cancel_code = string.Format("{0}-{1}-{2}",
                                            record[8].Trim(), record[19].Trim(), record[0].Trim());
                                        // The new-order row uses record[8]-record[9] as the
                                        // account, record[1] as Guid and record[19] as OrdNo.
                                        orderReport = new OrderReport()
                                        {
                                            OrderAccount = $"{record[8].Trim()}-{record[9].Trim()}",
                                            CommodityCode = record[12].Trim(),
                                            Side = record[11].Trim(),
                                            EntrustpPrice = entrust_price,
                                            EntrustQty = entrust_qty,
                                            ExecuteStatus = record[27].Trim(),
                                            CancelCode = cancel_code,
                                            Guid = record[1].Trim(),
                                            OrdNo = record[19].Trim()
                                        };
                                        // Each await finishes before the next pair is read, so
                                        // rows reach the grid in the order they arrived in this
                                        // text.
                                        await coveredMethod.ViewReportGrid(orderReport);
                                        break;

                                    case "TwsChg":
                                        int sChgCode = 0;
                                        // A change event is shown only when the code in record[15]
                                        // parses to 90. Other codes and unparsable text are
                                        // dropped without a message. The row carries just the
                                        // quantity, the status and the order number from
                                        // record[10].
                                        if (int.TryParse(record[15].Trim(), out sChgCode) && sChgCode.Equals(90))
                                        {
                                            var int_entrust = int.Parse(record[11].Trim());
                                            orderReport = new OrderReport
                                            {
                                                EntrustQty = int_entrust.ToString(),
                                                ExecuteStatus = record[14].Trim(),
                                                OrdNo = record[10].Trim(),

                                            };
                                            await coveredMethod.ViewReportGrid(orderReport);
                                        }
                                        break;

                                    case "TwsDeal":
                                        var real_price = double.Parse(record[5]);
                                        // Per-unit deal value is the amount in record[13] divided
                                        // by the quantity in record[12]. The int is promoted to
                                        // double, so a zero quantity gives Infinity instead of an
                                        // exception.
                                        var deal_total_price = double.Parse(record[13]) / int.Parse(record[12]);
                                        // price_fix checks whether the per-unit value is about
                                        // 1000 times the price in record[5]. The ratio divided by
                                        // 1000 is rounded with banker's rounding and then scaled
                                        // back. Example: price 50 and per-unit 50000 give 1, then
                                        // 1000 ≥ 800, so the shown price is 50000/1000 = 50.
                                        // Per-unit 50 gives 0.001, which rounds to 0, so price_fix
                                        // is 1. The divisor is 1000 exactly when the ratio exceeds
                                        // 0.5.
                                        var price_fix = (Math.Round((deal_total_price / real_price / 1000)) * 1000) >= 800 ? 1000 : 1;

                                        orderReport = new OrderReport
                                        {
                                            DealPrice = Math.Round(deal_total_price / price_fix, 2).ToString(),
                                            DealQty = int.Parse(record[12].Trim()).ToString(),
                                            ExecuteStatus = record[17].Trim(),
                                            OrdNo = record[10].Trim()
                                        };
                                        await coveredMethod.ViewReportGrid(orderReport);

                                        // After a fill, coveredMethod.GetReHold is called; the
                                        // new-order and change events do not call it.
                                        coveredMethod.GetReHold();
                                        break;

                                    default:
                                        break;
                                }
                                // Runs for every two-field TwsOrd head, including skipped and
                                // unknown sub-types. It forwards the whole report text, not just
                                // this pair.
                                coveredMethod.OrderProcess($"TwsOrd: {result}");
                            }
                            else
                            {
                                // In the full-row form the blank-order filter checks 99 at
                                // record[29]. Fills sit at record[25] (quantity) and record[26]
                                // (amount), and the status is at record[30]. This break leaves the
                                // outer case, so nothing is forwarded for the pair.
                                if (record[19].Trim().Equals(string.Empty) && int.Parse(record[29].Trim()) != 99)
                                    break;

                                var deal_amount = 0.0;
                                var deal_qty = 0;
                                // TryParse keeps 0 for blank values, so a row without fills shows
                                // an empty deal price and quantity instead of throwing.
                                double.TryParse(record[26].Trim(), out deal_amount);
                                int.TryParse(record[25].Trim(), out deal_qty);
                                var cancel_code = string.Format("{0}-{1}-{2}",
                                    record[8].Trim(), record[19].Trim(), record[0].Trim());
                                var real_price = double.Parse(record[20]);
                                // The zero check avoids dividing by a zero quantity. price_fix
                                // follows the same rule as TwsDeal, and with no fills the ratio is
                                // 0, so price_fix is 1.
                                var deal_total_price = deal_qty != 0 ? deal_amount / deal_qty : 0.0;
                                var price_fix = (Math.Round((deal_total_price / real_price / 1000)) * 1000) >= 800 ? 1000 : 1;
                                orderReport = new OrderReport()
                                {
                                    OrderAccount = $"{record[8].Trim()}-{record[9].Trim()}",
                                    CommodityCode = record[12].Trim(),
                                    Side = record[11].Trim(),
                                    EntrustpPrice = double.Parse(record[15]).ToString(),
                                    EntrustQty = int.Parse(record[17]).ToString(),
                                    DealPrice = deal_qty == 0 ? string.Empty : Math.Round(deal_total_price / price_fix, 2).ToString(),
                                    DealQty = deal_qty != 0 ? deal_qty.ToString() : string.Empty,
                                    ExecuteStatus = record[30].Trim(),
                                    CancelCode = cancel_code,
                                    Guid = record[1].Trim(),
                                    OrdNo = record[19].Trim()
                                };
                                await coveredMethod.ViewReportGrid(orderReport);
                            }
                            break;

                        // Twf reports follow the same pattern with their own positions: order
                        // number in record[18], the 99 check in record[30] and the status in
                        // record[31].
                        case "TwfOrd":
                            if (head.Length == 2)
                            {
                                switch (head[1])
                                {
                                    case "TwfNew":
                                        // record[30] is parsed only when record[18] is blank. As
                                        // with Tws, this break leaves just the inner switch, so
                                        // the raw text is still forwarded.
                                        if (record[18].Trim().Equals(string.Empty) && int.Parse(record[30].Trim()) != 99)
                                            break;
                                        var entrust_price = double.Parse(record[15].Trim()).ToString();
                                        var entrust_qty = int.Parse(record[16].Trim()).ToString();
                                        var cancel_code = string.Format("{0}-{1}-{2}",
                                            record[8].Trim(), record[18].Trim(), record[0].Trim());
                                        orderReport = new OrderReport()
                                        {
                                            OrderAccount = $"{record[8].Trim()}-{record[9].Trim()}",
                                            CommodityCode = record[12].Trim(),
                                            Side = record[11].Trim(),
                                            EntrustpPrice = entrust_price,
                                            EntrustQty = entrust_qty,
                                            ExecuteStatus = record[31].Trim(),
                                            CancelCode = cancel_code,
                                            Guid = record[1].Trim(),
                                            OrdNo = record[18].Trim()
                                        };
                                        await coveredMethod.ViewReportGrid(orderReport);
                                        break;

                                    case "TwfChg":
                                        int fChgCode = 0;
                                        // Twf change events read the code from record[21] and the
                                        // order number from record[13], and they are shown only
                                        // for code 90.
                                        if (int.TryParse(record[21].Trim(), out fChgCode) && fChgCode.Equals(90))
                                        {
                                            orderReport = new OrderReport
                                            {
                                                EntrustQty = int.Parse(record[17].Trim()).ToString(),
                                                ExecuteStatus = record[20].Trim(),
                                                OrdNo = record[13].Trim()
                                            };
                                            await coveredMethod.ViewReportGrid(orderReport);
                                        }
                                        break;

                                    case "TwfDeal":
                                        // A Twf fill price is the amount in record[15] over the
                                        // quantity in record[14], rounded to two decimals, with no
                                        // price_fix step. For example, 40050 over 2 gives 20025.
                                        orderReport = new OrderReport
                                        {
                                            DealPrice = Math.Round(double.Parse(record[15]) / int.Parse(record[14]), 2).ToString(),
                                            DealQty = int.Parse(record[14].Trim()).ToString(),
                                            ExecuteStatus = record[21].Trim(),
                                            OrdNo = record[12].Trim()
                                        };
                                        await coveredMethod.ViewReportGrid(orderReport);

                                        // As with Tws, only the fill event calls GetReHold.
                                        coveredMethod.GetReHold();
                                        break;

                                    default:
                                        break;
                                }
                                // Forwards the whole report text for every two-field TwfOrd head.
                                coveredMethod.OrderProcess($"TwfOrd: {result}");
                            }
                            else
                            {
                                // In the full Twf row, fills are at record[24] (quantity) and
                                // record[25] (amount), and the average is rounded to two decimals.
                                // For example, 12345 over 4 gives 3086.25.
                                if (record[18].Trim().Equals(string.Empty) && int.Parse(record[30].Trim()) != 99)
                                    break;
                                var deal_amount = 0.0;
                                var deal_qty = 0;
                                double.TryParse(record[25].Trim(), out deal_amount);
                                int.TryParse(record[24].Trim(), out deal_qty);
                                var cancel_code = string.Format("{0}-{1}-{2}",
                                    record[8].Trim(), record[18].Trim(), record[0].Trim());
                                orderReport = new OrderReport()
                                {
                                    OrderAccount = $"{record[8].Trim()}-{record[9].Trim()}",
                                    CommodityCode = record[12].Trim(),
                                    Side = record[11].Trim(),
                                    EntrustpPrice = double.Parse(record[15]).ToString(),
                                    EntrustQty = int.Parse(record[16]).ToString(),
                                    DealPrice = deal_qty == 0 ? string.Empty : Math.Round(deal_amount / deal_qty, 2).ToString(),
                                    DealQty = deal_qty != 0 ? deal_qty.ToString() : string.Empty,
                                    ExecuteStatus = record[31].Trim(),
                                    CancelCode = cancel_code,
                                    Guid = record[1].Trim(),
                                    OrdNo = record[18].Trim()
                                };
                                await coveredMethod.ViewReportGrid(orderReport);
                            }
                            break;

                        // Frf reports use record[23] for the order number, record[36] for the 99
                        // check and record[37] for the status.
                        case "FrfOrd":
                            if (head.Length == 2)
                            {
                                switch (head[1])
                                {
                                    case "FrfNew":
                                        // record[36] is parsed only when record[23] is blank, and
                                        // the break exits just the inner switch.
                                        if (record[23].Trim().Equals(string.Empty) && int.Parse(record[36].Trim()) != 99)
                                            break;
                                        var entrust_price = double.Parse(record[15].Trim()).ToString();
                                        var entrust_qty = int.Parse(record[17].Trim()).ToString();
                                        var cancel_code = string.Format("{0}-{1}-{2}",
                                            record[8].Trim(), record[23].Trim(), record[0].Trim());
                                        orderReport = new OrderReport()
                                        {
                                            OrderAccount = $"{record[8].Trim()}-{record[9].Trim()}",
                                            CommodityCode = record[12].Trim(),
                                            Side = record[11].Trim(),
                                            EntrustpPrice = entrust_price,
                                            EntrustQty = entrust_qty,
                                            ExecuteStatus = record[37].Trim(),
                                            CancelCode = cancel_code,
                                            Guid = record[1].Trim(),
                                            OrdNo = record[23].Trim()
                                        };
                                        await coveredMethod.ViewReportGrid(orderReport);
                                        break;

                                    case "FrfChg":
                                        int iChgCode = 0;
                                        // Frf change events read the code from record[21] and the
                                        // order number from record[12], and are shown only for
                                        // code 90.
                                        if (int.TryParse(record[21].Trim(), out iChgCode) && iChgCode.Equals(90))
                                        {
                                            orderReport = new OrderReport
                                            {
                                                EntrustQty = int.Parse(record[17].Trim()).ToString(),
                                                ExecuteStatus = record[20].Trim(),
                                                OrdNo = record[12].Trim()
                                            };
                                            await coveredMethod.ViewReportGrid(orderReport);
                                        }
                                        break;

                                    case "FrfDeal":
                                        // Frf fills use a shorter layout: amount in record[8],
                                        // quantity in record[7], status in record[14] and order
                                        // number in record[5].
                                        orderReport = new OrderReport
                                        {
                                            DealPrice = Math.Round(double.Parse(record[8]) / int.Parse(record[7]), 2).ToString(),
                                            DealQty = int.Parse(record[7].Trim()).ToString(),
                                            ExecuteStatus = record[14].Trim(),
                                            OrdNo = record[5].Trim()
                                        };
                                        await coveredMethod.ViewReportGrid(orderReport);

                                        // Only the fill event calls GetReHold.
                                        coveredMethod.GetReHold();
                                        break;

                                    default:
                                        break;
                                }
                                // Forwards the whole report text for every two-field FrfOrd head.
                                coveredMethod.OrderProcess($"FrfOrd: {result}");
                            }
                            else
                            {
                                // In the full Frf row, fills are at record[30] (quantity) and
                                // record[31] (amount).
                                if (record[23].Trim().Equals(string.Empty) && int.Parse(record[36].Trim()) != 99)
                                    break;
                                var deal_amount = 0.0;
                                var deal_qty = 0;
                                double.TryParse(record[31].Trim(), out deal_amount);
                                int.TryParse(record[30].Trim(), out deal_qty);
                                var cancel_code = string.Format("{0}-{1}-{2}",
                                    record[8].Trim(), record[23].Trim(), record[0].Trim());
                                orderReport = new OrderReport()
                                {
                                    OrderAccount = $"{record[8].Trim()}-{record[9].Trim()}",
                                    CommodityCode = record[12].Trim(),
                                    Side = record[11].Trim(),
                                    EntrustpPrice = double.Parse(record[15]).ToString(),
                                    EntrustQty = int.Parse(record[17]).ToString(),
                                    DealPrice = deal_qty == 0 ? string.Empty : Math.Round(deal_amount / deal_qty, 2).ToString(),
                                    DealQty = deal_qty != 0 ? deal_qty.ToString() : string.Empty,
                                    ExecuteStatus = record[37].Trim(),
                                    CancelCode = cancel_code,
                                    Guid = record[1].Trim(),
                                    OrdNo = record[23].Trim()
                                };
                                await coveredMethod.ViewReportGrid(orderReport);
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged; the pair is dropped and the loop moves on to the
                    // next head.
                    coveredMethod.Log($"OnSorReportEvent: {ex.Message}");
                }
            }
        }

        // Executed on internal thread        
        static async void OnSorTaskResultEvent(SorApi.SorClient sender, SorApi.SorTaskResult taskResult)
        {
            // A single try covers every table, so the first exception stops this whole result,
            // including tables not yet read.
            try
            {
                // Each table is handled on its own, and the working lists below are created fresh
                // for each table.
                UInt32 count = taskResult.TablesCount;
                for (UInt32 i = 0; i < count; i++)
                {
                    SorApi.SorTable tmpTable = taskResult.IndexTable(i);
                    // Field and record counts are UInt32 because the client reports them that way;
                    // the loops below use the same type.
                    UInt32 f, fNum = tmpTable.Fields.Count;
                    UInt32 r, rNum = tmpTable.RecordsCount;

                    // 依序儲存oTable內每筆Table
                    List<string> initReqList = new List<string>();
                    // 第一次分割
                    List<int> rspSplitIndex = new List<int>();
                    // 第二次分割
                    List<List<String>> tempReqList = new List<List<String>>();
                    // Every field of every record is flattened row by row into one list. Record
                    // boundaries are lost here and recovered below from the query-name markers.
                    for (r = 0; r < rNum; r++)
                    {
                        for (f = 0; f < fNum; f++)
                        {                            
                            initReqList.Add(tmpTable.RecordIndexField(r, f));
                        }
                    }

                    // 不同response 分開
                    if (initReqList.Count != 0)
                    {
                        // A position counts as a marker when its trimmed text is one of the seven
                        // query names. realprtlossum marks a boundary, but it has no case in the
                        // switch below, so its group is ignored.
                        for (int k = 0; k < initReqList.Count; k++)
                        {
                            if (initReqList[k].Trim().Equals("UnRealPrtlosSum") ||
                                initReqList[k].Trim().Equals("QINV") ||
                                initReqList[k].Trim().Equals("QINVF") ||
                                initReqList[k].Trim().Equals("realprtlossum") ||
                                initReqList[k].Trim().Equals("SummarisePrtlos") ||
                                initReqList[k].Trim().Equals("QBal") ||
                                initReqList[k].Trim().Equals("QBalF"))
                            {
                                rspSplitIndex.Add(k);
                            }
                        }

                        // Response分類
                        for (int j = 0; j < rspSplitIndex.Count; j++)
                        {
                            // Each group runs from just after the previous marker up to and
                            // including the current one, so a group ends with its marker. Example:
                            // [a, b, QINV, c, d, QINV] has markers at 2 and 5, giving [a, b, QINV]
                            // and [c, d, QINV]. Elements after the last marker fall into no group
                            // and are dropped.
                            if (j == 0)
                            {
                                List<string> group = new List<string>();
                                for (int id = 0; id <= rspSplitIndex[0]; id++)
                                {
                                    group.Add(initReqList[id]);
                                }
                                tempReqList.Add(group);
                            }
                            else
                            {
                                List<string> group = new List<string>();
                                for (int id = rspSplitIndex[j - 1] + 1; id <= rspSplitIndex[j]; id++)
                                {
                                    group.Add(initReqList[id]);
                                }
                                tempReqList.Add(group);
                            }
                        }

                        rspSplitIndex.Clear();

                        // 判斷response種類
                        List<UnRealPrtlosSum> unRealPrtlosSumList = new List<UnRealPrtlosSum>();
                        List<QINV> qINVList = new List<QINV>();
                        List<QINVF> qINVFList = new List<QINVF>();
                        List<SummarisePrtlos> summarisePrtlosList = new List<SummarisePrtlos>();
                        List<QBal> qBalList = new List<QBal>();
                        List<QBalF> qBalFList = new List<QBalF>();

                        for (int sep = 0; sep < tempReqList.Count; sep++)
                        {
                            // The group's last element is the marker text that names the query
                            // behind the group.
                            var task_head = tempReqList[sep][tempReqList[sep].Count - 1];

                            switch (task_head)
                            {
                                case "UnRealPrtlosSum":

                                    // A Tws holding is kept when the stock code at index 3 is
                                    // non-empty and the group has more than 23 elements, so that
                                    // indexes 0 to 23 exist.
                                    if (!string.IsNullOrEmpty(tempReqList[sep][3]) && tempReqList[sep].Count > 23)
                                    {
                                        UnRealPrtlosSum unRealPrtlosSum = new UnRealPrtlosSum
                                        {
                                            No = tempReqList[sep][0].Trim(),
                                            Ttype = tempReqList[sep][1].Trim(),
                                            Ttypename = tempReqList[sep][2].Trim(),
                                            Stock = tempReqList[sep][3].Trim(),
                                            Stocknm = tempReqList[sep][4].Trim(),
                                            Real_qty = tempReqList[sep][5].Trim(),
                                            Qty = tempReqList[sep][6].Trim(),
                                            Bqty = tempReqList[sep][7].Trim(),
                                            Sqty = tempReqList[sep][8].Trim(),
                                            Cost = tempReqList[sep][9].Trim(),
                                            Avgprice = tempReqList[sep][10].Trim(),
                                            Nowamt = tempReqList[sep][11].Trim(),
                                            Unreal = tempReqList[sep][12].Trim(),
                                            Urratio = tempReqList[sep][13].Trim(),
                                            Lastprice = tempReqList[sep][14].Trim(),
                                            Holdingpercent = tempReqList[sep][15].Trim(),
                                            Bcramt = tempReqList[sep][16].Trim(),
                                            Bdnamt = tempReqList[sep][17].Trim(),
                                            Bgtamt = tempReqList[sep][18].Trim(),
                                            Interest = tempReqList[sep][19].Trim(),
                                            AD = tempReqList[sep][20].Trim(),
                                            ADR = tempReqList[sep][21].Trim(),
                                            Currency = tempReqList[sep][22].Trim(),
                                            Currnm = tempReqList[sep][23].Trim(),
                                        };
                                        unRealPrtlosSumList.Add(unRealPrtlosSum);
                                    }
                                    break;
                                case "QINV":

                                    // A Twf holding is kept when DNO at index 3 is non-empty and
                                    // indexes 0 to 15 exist.
                                    if (!string.IsNullOrEmpty(tempReqList[sep][3]) && tempReqList[sep].Count > 15)
                                    {
                                        QINV qINV = new QINV
                                        {
                                            BKNO = tempReqList[sep][0].Trim(),
                                            TDATE = tempReqList[sep][1].Trim(),
                                            BARGAIN = tempReqList[sep][2].Trim(),
                                            DNO = tempReqList[sep][3].Trim(),
                                            ACNO = tempReqList[sep][4].Trim(),
                                            SYMB = tempReqList[sep][5].Trim(),
                                            SIDE = tempReqList[sep][6].Trim(),
                                            DQTY = tempReqList[sep][7].Trim(),
                                            OQTY = tempReqList[sep][8].Trim(),
                                            TPRI = tempReqList[sep][9].Trim(),
                                            DTYPE = tempReqList[sep][10].Trim(),
                                            FUTEAMT = tempReqList[sep][11].Trim(),
                                            MSG = tempReqList[sep][12].Trim(),
                                            OTAMT = tempReqList[sep][13].Trim(),
                                            MTAMT = tempReqList[sep][14].Trim(),
                                            TASKID = tempReqList[sep][15].Trim()
                                        };
                                        qINVList.Add(qINV);
                                    }
                                    break;
                                case "QINVF":

                                    // An Frf holding needs a commodity number at index 5 and
                                    // indexes 0 to 20.
                                    if (!string.IsNullOrEmpty(tempReqList[sep][5]) && tempReqList[sep].Count > 20)
                                    {
                                        QINVF qINVF = new QINVF
                                        {
                                            BKNO = tempReqList[sep][0].Trim(),
                                            ACNO = tempReqList[sep][1].Trim(),
                                            EXG = tempReqList[sep][2].Trim(),
                                            CURRENCY = tempReqList[sep][3].Trim(),
                                            COMTYPE = tempReqList[sep][4].Trim(),
                                            COMNO = tempReqList[sep][5].Trim(),
                                            COMYM = tempReqList[sep][6].Trim(),
                                            STKPRC = tempReqList[sep][7].Trim(),
                                            CALLPUT = tempReqList[sep][8].Trim(),
                                            MKTPRE1 = tempReqList[sep][9].Trim(),
                                            BORDQTY = tempReqList[sep][10].Trim(),
                                            SORDQTY = tempReqList[sep][11].Trim(),
                                            BCOPTQTY = tempReqList[sep][12].Trim(),
                                            SCOPTQTY = tempReqList[sep][13].Trim(),
                                            OSPRTLOS = tempReqList[sep][14].Trim(),
                                            TRDPRC1 = tempReqList[sep][15].Trim(),
                                            PRTPRC = tempReqList[sep][16].Trim(),
                                            PRTLOS = tempReqList[sep][17].Trim(),
                                            QTIME = tempReqList[sep][18].Trim(),
                                            PDATE = tempReqList[sep][19].Trim(),
                                            TASKID = tempReqList[sep][20].Trim()
                                        };
                                        qINVFList.Add(qINVF);
                                    }
                                    break;
                                case "SummarisePrtlos":
                                    // A Tws summary is skipped when its first three values all
                                    // parse to zero. double.Parse throws on blank or non-numeric
                                    // text, which ends the whole result through the outer catch.
                                    if (double.Parse(tempReqList[sep][0]).Equals(0) &&
                                        double.Parse(tempReqList[sep][1]).Equals(0) &&
                                        double.Parse(tempReqList[sep][2]).Equals(0))
                                    {
                                        break;
                                    }

                                    if (tempReqList[sep].Count > 16)
                                    {
                                        SummarisePrtlos summarisePrtlos = new SummarisePrtlos
                                        {
                                            Total_profit_tdy = tempReqList[sep][0].Trim(),
                                            Unreal_tdy = tempReqList[sep][1].Trim(),
                                            Profit_tdy = tempReqList[sep][2].Trim(),
                                            Total_profit_amass = tempReqList[sep][3].Trim(),
                                            Unreal_amass = tempReqList[sep][4].Trim(),
                                            Profit_amass = tempReqList[sep][5].Trim(),
                                            Avacapital = tempReqList[sep][6].Trim(),
                                            Capital = tempReqList[sep][7].Trim(),
                                            Hiscapital = tempReqList[sep][8].Trim(),
                                            Tnetamt = tempReqList[sep][9].Trim(),
                                            T1netamt = tempReqList[sep][10].Trim(),
                                            T2netamt = tempReqList[sep][11].Trim(),
                                            Tday = tempReqList[sep][12].Trim(),
                                            T1day = tempReqList[sep][13].Trim(),
                                            T2day = tempReqList[sep][14].Trim(),
                                            Currency = tempReqList[sep][15].Trim(),
                                            Currnm = tempReqList[sep][16].Trim(),
                                        };
                                        summarisePrtlosList.Add(summarisePrtlos);
                                    }
                                    break;
                                case "QBal":
                                    // A Twf balance row is skipped when both UNPL (index 7) and
                                    // RPRL (index 16) are zero; these are the two values the
                                    // ProfitLoss below uses.
                                    if (double.Parse(tempReqList[sep][7]).Equals(0) &&
                                        double.Parse(tempReqList[sep][16]).Equals(0))
                                        break;

                                    if (tempReqList[sep].Count > 36)
                                    {
                                        QBal qBal = new QBal
                                        {
                                            BKNO = tempReqList[sep][0].Trim(),
                                            ACNO = tempReqList[sep][1].Trim(),
                                            MCODE = tempReqList[sep][2].Trim(),
                                            TIME = tempReqList[sep][3].Trim(),
                                            IMAM = tempReqList[sep][4].Trim(),
                                            MMAMT = tempReqList[sep][5].Trim(),
                                            ADAMT = tempReqList[sep][6].Trim(),
                                            UNPL = tempReqList[sep][7].Trim(),
                                            BALN = tempReqList[sep][8].Trim(),
                                            EXAMT = tempReqList[sep][9].Trim(),
                                            PNAMT = tempReqList[sep][10].Trim(),
                                            PMAMT = tempReqList[sep][11].Trim(),
                                            IOAMT = tempReqList[sep][12].Trim(),
                                            FEE = tempReqList[sep][13].Trim(),
                                            FAMT = tempReqList[sep][14].Trim(),
                                            FTAX = tempReqList[sep][15].Trim(),
                                            RPRL = tempReqList[sep][16].Trim(),
                                            ACBAL = tempReqList[sep][17].Trim(),
                                            BPMAMT = tempReqList[sep][18].Trim(),
                                            BALV = tempReqList[sep][19].Trim(),
                                            VPAMT = tempReqList[sep][20].Trim(),
                                            PMORD = tempReqList[sep][21].Trim(),
                                            ODATE = tempReqList[sep][22].Trim(),
                                            QTIME = tempReqList[sep][23].Trim(),
                                            YBALN = tempReqList[sep][24].Trim(),
                                            WARNN = tempReqList[sep][25].Trim(),
                                            WARNV = tempReqList[sep][26].Trim(),
                                            GDAMT = tempReqList[sep][27].Trim(),
                                            ORLPL = tempReqList[sep][28].Trim(),
                                            EXRATE = tempReqList[sep][29].Trim(),
                                            XGDAMT = tempReqList[sep][30].Trim(),
                                            MUNET = tempReqList[sep][31].Trim(),
                                            SPMAMT = tempReqList[sep][32].Trim(),
                                            AXPS = tempReqList[sep][33].Trim(),
                                            AXAMT = tempReqList[sep][34].Trim(),
                                            YBALN2 = tempReqList[sep][35].Trim(),
                                            TASKID = tempReqList[sep][36].Trim()
                                        };
                                        qBalList.Add(qBal);
                                    }
                                    break;
                                case "QBalF":
                                    // An Frf balance row is skipped when both DTPLAMT (index 10)
                                    // and DJUNPL (index 13) are zero; these are the two values the
                                    // ProfitLoss below uses.
                                    if (double.Parse(tempReqList[sep][10]).Equals(0) &&
                                        double.Parse(tempReqList[sep][13]).Equals(0))
                                        break;

                                    if (tempReqList[sep].Count > 26)
                                    {
                                        QBalF qBalF = new QBalF
                                        {
                                            BKNO = tempReqList[sep][0].Trim(),
                                            ACNO = tempReqList[sep][1].Trim(),
                                            CURRENCY = tempReqList[sep][2].Trim(),
                                            DBALNE = tempReqList[sep][3].Trim(),
                                            DWARN = tempReqList[sep][4].Trim(),
                                            DADAMT = tempReqList[sep][5].Trim(),
                                            DBALNC = tempReqList[sep][6].Trim(),
                                            DBALN = tempReqList[sep][7].Trim(),
                                            DLBALN = tempReqList[sep][8].Trim(),
                                            DPMAMT = tempReqList[sep][9].Trim(),
                                            DTPLAMT = tempReqList[sep][10].Trim(),
                                            DIMAMT = tempReqList[sep][11].Trim(),
                                            DTUNPL = tempReqList[sep][12].Trim(),
                                            DJUNPL = tempReqList[sep][13].Trim(),
                                            DDUNPL = tempReqList[sep][14].Trim(),
                                            DMFEEB = tempReqList[sep][15].Trim(),
                                            DAPAMT = tempReqList[sep][16].Trim(),
                                            DVPAMT = tempReqList[sep][17].Trim(),
                                            DOIMMRG = tempReqList[sep][18].Trim(),
                                            DTIMMRG = tempReqList[sep][19].Trim(),
                                            DTMMMRG = tempReqList[sep][20].Trim(),
                                            JPYMARGIN1 = tempReqList[sep][21].Trim(),
                                            Outmoney = tempReqList[sep][22].Trim(),
                                            JPYMARGIN2 = tempReqList[sep][23].Trim(),
                                            DERATE = tempReqList[sep][24].Trim(),
                                            QTIME = tempReqList[sep][25].Trim(),
                                            TASKID = tempReqList[sep][26].Trim()
                                        };
                                        qBalFList.Add(qBalF);
                                    }
                                    break;
                            }
                        }

                        // Holdings go to the grid one at a time in the order Tws, Twf, Frf, and
                        // each one is awaited before the next.
                        HoldStatus holdStatus = null;
                        // TWSE
                        if (unRealPrtlosSumList.Count != 0)
                        {
                            for (int sl = 0; sl < unRealPrtlosSumList.Count; sl++)
                            {
                                // Tws values use Parse, so a blank or decimal Real_qty throws and
                                // stops the rest of the result. The row uses the securities
                                // account and an empty side.
                                var stock_qty = int.Parse(unRealPrtlosSumList[sl].Real_qty);
                                var stock_price = double.Parse(unRealPrtlosSumList[sl].Avgprice);
                                var tws_lastprice = double.Parse(unRealPrtlosSumList[sl].Lastprice);
                                var stock_profit = double.Parse(unRealPrtlosSumList[sl].Unreal);

                                holdStatus = new HoldStatus
                                {
                                    OrderAccount = saccNo,
                                    CommodityCode = unRealPrtlosSumList[sl].Stock,
                                    Side = string.Empty,
                                    Qty = stock_qty,
                                    DealPrice = stock_price,
                                    MarketPrice = tws_lastprice,
                                    Profit = stock_profit,
                                };
                                await coveredMethod.ViewHoldGrid(holdStatus);
                            }
                        }
                        // TWF
                        if (qINVList.Count != 0)
                        {
                            for (int iv = 0; iv < qINVList.Count; iv++)
                            {
                                // Twf values use TryParse, so blank fields become 0. Market price
                                // stays 0.0, and SIDE is copied as the server sent it.
                                var future_qty = 0;
                                int.TryParse(qINVList[iv].OQTY, out future_qty);
                                var future_price = 0.0;
                                double.TryParse(qINVList[iv].TPRI, out future_price);
                                var future_profit = 0.0;
                                double.TryParse(qINVList[iv].FUTEAMT, out future_profit);

                                holdStatus = new HoldStatus
                                {
                                    OrderAccount = faccNo,
                                    CommodityCode = qINVList[iv].SYMB,
                                    Side = qINVList[iv].SIDE,
                                    Qty = future_qty,
                                    DealPrice = future_price,
                                    MarketPrice = 0.0,
                                    Profit = future_profit,
                                };
                                await coveredMethod.ViewHoldGrid(holdStatus);
                            }
                        }
                        // FRF
                        if (qINVFList.Count != 0)
                        {
                            for (int ivf = 0; ivf < qINVFList.Count; ivf++)
                            {
                                // Frf net quantity is buy minus sell, with blank counts taken as
                                // 0. Example: 3 bought and 5 sold give -2, which is shown as side
                                // S with quantity 2. Equal counts give an empty side and 0.
                                var Bcoptqty = !qINVFList[ivf].BCOPTQTY.Equals(string.Empty) ? int.Parse(qINVFList[ivf].BCOPTQTY) : 0;
                                var Scoptqty = !qINVFList[ivf].SCOPTQTY.Equals(string.Empty) ? int.Parse(qINVFList[ivf].SCOPTQTY) : 0;
                                var future_qty = Bcoptqty - Scoptqty;

                                var future_price = 0.0;
                                // PRTPRC becomes the deal price, PRTLOS the profit and MKTPRE1 the
                                // market price; any value that does not parse stays 0.
                                double.TryParse(qINVFList[ivf].PRTPRC, out future_price);

                                var future_profit = 0.0;
                                double.TryParse(qINVFList[ivf].PRTLOS, out future_profit);

                                var future_marketprice = 0.0;
                                double.TryParse(qINVFList[ivf].MKTPRE1, out future_marketprice);

                                holdStatus = new HoldStatus
                                {
                                    OrderAccount = faccNo,
                                    CommodityCode = $"{qINVFList[ivf].COMNO}.{qINVFList[ivf].COMYM}",
                                    Side = (future_qty > 0) ? "B" : (future_qty < 0) ? "S" : "",
                                    Qty = Math.Abs(future_qty),
                                    DealPrice = future_price,
                                    MarketPrice = future_marketprice,
                                    Profit = future_profit,
                                };
                                await coveredMethod.ViewHoldGrid(holdStatus);
                            }
                        }
                                                
                        // 證券已實現、未實現
                        if (summarisePrtlosList.Count != 0)
                        {
                            for (int j = 0; j < summarisePrtlosList.Count; j++)
                            {
                                // A ProfitLoss is built for each Tws summary, with today's local
                                // date in yyyy/MM/dd form, the securities account, and the day's
                                // realised and unrealised values; the futures fields are zero.
                                new ProfitLoss()
                                {
                                    Date = DateTime.Now.ToString("yyyy/MM/dd"),
                                    ClientId = null,
                                    ClientName = null,
                                    SecurityAccount = saccNo,
                                    FuturesAccount = string.Empty,
                                    SecurityReal = double.Parse(summarisePrtlosList[j].Profit_tdy),
                                    FuturesReal = 0.0,
                                    SecurityUnreal = double.Parse(summarisePrtlosList[j].Unreal_tdy),
                                    FuturesUnreal = 0.0
                                };
                            }
                        }
                        // 期權已實現、未實現
                        if (qBalList.Count != 0)
                        {
                            for (int j = 0; j < qBalList.Count; j++)
                            {
                                var tax = 0.0;
                                var fee = 0.0;
                                double.TryParse(qBalList[j].FTAX, out tax);
                                double.TryParse(qBalList[j].FEE, out fee);

                                // Twf realised profit is RPRL less tax and fee, with a blank tax
                                // or fee counted as 0; for example, 1500 - 30 - 40 = 1430.
                                // Unrealised profit is UNPL unchanged.
                                new ProfitLoss()
                                {
                                    Date = DateTime.Now.ToString("yyyy/MM/dd"),
                                    ClientId = null,
                                    ClientName = null,
                                    SecurityAccount = string.Empty,
                                    FuturesAccount = faccNo,
                                    SecurityReal = 0.0,
                                    FuturesReal = double.Parse(qBalList[j].RPRL) - tax - fee,
                                    SecurityUnreal = 0.0,
                                    FuturesUnreal = double.Parse(qBalList[j].UNPL),
                                };
                            }
                        }
                        // 期貨已實現、未實現
                        if (qBalFList.Count != 0)
                        {
                            for (int j = 0; j < qBalFList.Count; j++)
                            {
                                var dmfeeb = 0.0;
                                double.TryParse(qBalFList[j].DMFEEB, out dmfeeb);

                                // Frf realised profit is DTPLAMT less DMFEEB; for example, 2000 -
                                // 25 = 1975. Unrealised profit is DJUNPL.
                                new ProfitLoss()
                                {
                                    Date = DateTime.Now.ToString("yyyy/MM/dd"),
                                    ClientId = null,
                                    ClientName = null,
                                    SecurityAccount = string.Empty,
                                    FuturesAccount = faccNo,
                                    SecurityReal = 0.0,
                                    FuturesReal = double.Parse(qBalFList[j].DTPLAMT) - dmfeeb,
                                    SecurityUnreal = 0.0,
                                    FuturesUnreal = double.Parse(qBalFList[j].DJUNPL),
                                };
                            }
                        }

                        unRealPrtlosSumList.Clear();
                        qINVList.Clear();
                        qINVFList.Clear();
                        summarisePrtlosList.Clear();
                        qBalList.Clear();
                        qBalFList.Clear();
                        tempReqList.Clear();
                    }
                    initReqList.Clear();
                }
            }
            catch (Exception ex) { coveredMethod.Log($"OnSorTaskResultEvent Error: {ex.Message}"); }
        }

        /// <summary>
        /// Checks, shows and sends a Tws order. It logs instead of sending when the securities
        /// broker or investor number is unset, or when twsNew is null or its ToString is empty.
        /// Otherwise a row with an empty status and ClOrdID as Guid goes to the report grid first,
        /// and the securities numbers are written into the order before TwsOrder runs.
        /// </summary>
        public static async Task ExecuteTwsOrder(TwsNew twsNew)
        {
            if (sBrkNo.Equals(string.Empty) || sIvacNo.Equals(string.Empty))
            {
                coveredMethod.Log($"下單帳號尚未設定");
            }
            else if (!string.IsNullOrEmpty(twsNew?.ToString()))
            {
                var orderReport = new OrderReport()
                {
                    OrderAccount = saccNo,
                    CommodityCode = twsNew.Symbol,
                    Side = twsNew.Side,
                    EntrustpPrice = twsNew.Price,
                    EntrustQty = twsNew.Qty,
                    ExecuteStatus = string.Empty,
                    Guid = twsNew.ClOrdID
                };
                await coveredMethod.ViewReportGrid(orderReport);

                // The order's own BrkNo and IvacNo are overwritten with the configured securities
                // numbers before the request is built.
                twsNew.BrkNo = sBrkNo;
                twsNew.IvacNo = sIvacNo;

                // Runs on the calling thread, unlike the Twf and Frf paths, which await Task.Run.
                // Errors are logged inside TwsOrder rather than thrown back here.
                TwsOrder(twsNew);
            }
            else
                coveredMethod.Log($"{twsNew} IsNullOrEmpty");
        }

        /// <summary>
        /// Twf version of ExecuteTwsOrder. It uses the futures account, and the request is built
        /// and sent on a thread-pool thread that is awaited.
        /// </summary>
        public static async Task ExecuteTwfOrder(TwfNew twfNew)
        {
            if (fBrkNo.Equals(string.Empty) || fIvacNo.Equals(string.Empty))
            {
                coveredMethod.Log($"下單帳號尚未設定");
            }
            else if (!string.IsNullOrEmpty(twfNew?.ToString()))
            {
                var orderReport = new OrderReport()
                {
                    OrderAccount = faccNo,
                    CommodityCode = twfNew.Symbol,
                    Side = twfNew.Side,
                    EntrustpPrice = twfNew.Price,
                    EntrustQty = twfNew.Qty,
                    ExecuteStatus = string.Empty,
                    Guid = twfNew.ClOrdID
                };
                await coveredMethod.ViewReportGrid(orderReport);

                twfNew.BrkNo = fBrkNo;
                twfNew.IvacNo = fIvacNo;

                await Task.Run(() => TwfOrder(twfNew));                              
            }
            else
                coveredMethod.Log($"{twfNew} IsNullOrEmpty");
        }

        /// <summary>
        /// Frf order path with the same checks and steps as ExecuteTwfOrder; FrfOrder builds the
        /// request.
        /// </summary>
        public static async Task ExecuteFrfOrder(FrfNew frfNew)
        {
            if (fBrkNo.Equals(string.Empty) || fIvacNo.Equals(string.Empty))
            {
                coveredMethod.Log($"下單帳號尚未設定");
            }
            else if (!string.IsNullOrEmpty(frfNew?.ToString()))
            {
                var orderReport = new OrderReport()
                {
                    OrderAccount = faccNo,
                    CommodityCode = frfNew.Symbol,
                    Side = frfNew.Side,
                    EntrustpPrice = frfNew.Price,
                    EntrustQty = frfNew.Qty,
                    ExecuteStatus = string.Empty,
                    Guid = frfNew.ClOrdID
                };
                await coveredMethod.ViewReportGrid(orderReport);

                frfNew.BrkNo = fBrkNo;
                frfNew.IvacNo = fIvacNo;

                await Task.Run(() => FrfOrder(frfNew));
            }
            else
                coveredMethod.Log($"{frfNew} IsNullOrEmpty");
        }

        /// <summary>
        /// Builds and sends a new Tws order. The field layout and request ID come from the
        /// REQ:TwsNew table in the sign-on result, so each value lands wherever the server placed
        /// that field. Fields not named here stay null in the array. The request is signed with the
        /// securities account and sent as code 129.
        /// </summary>
        static void TwsOrder(TwsNew twsNew)
        {
            if (SorClient_ != null)
            {
                try
                {
                    var oTable = SorClient_.SgnResult.NameTable("REQ:TwsNew");
                    var sID = oTable.Properties.Get("ID");

                    // Stock orders are signed with the stock account's certificate.
                    SorApi.Acc sgnAcc = null;
                    // TryGetValue leaves sgnAcc null when saccNo is not among the signed accounts.
                    Accs_.TryGetValue(saccNo, out sgnAcc);

                    // Make request string
                    string[] tmpStrList = new String[oTable.Fields.Count];
                    // Each value goes to the index the server gave its field name, so the order of
                    // these assignments does not matter.
                    tmpStrList[oTable.Fields.NameFieldIndex("Src")] = twsNew.Src;
                    tmpStrList[oTable.Fields.NameFieldIndex("ExchgMkt")] = twsNew.ExchgMkt;
                    tmpStrList[oTable.Fields.NameFieldIndex("SegMkt")] = twsNew.SegMkt;
                    tmpStrList[oTable.Fields.NameFieldIndex("ClOrdID")] = twsNew.ClOrdID;
                    tmpStrList[oTable.Fields.NameFieldIndex("UsrDef")] = twsNew.UsrDef;
                    tmpStrList[oTable.Fields.NameFieldIndex("BrkNo")] = twsNew.BrkNo;
                    tmpStrList[oTable.Fields.NameFieldIndex("IvacNo")] = twsNew.IvacNo;
                    tmpStrList[oTable.Fields.NameFieldIndex("SubacNo")] = twsNew.SubacNo;
                    tmpStrList[oTable.Fields.NameFieldIndex("Side")] = twsNew.Side;
                    tmpStrList[oTable.Fields.NameFieldIndex("Symbol")] = twsNew.Symbol;
                    tmpStrList[oTable.Fields.NameFieldIndex("PriType")] = twsNew.PriType;
                    tmpStrList[oTable.Fields.NameFieldIndex("Price")] = twsNew.Price;
                    tmpStrList[oTable.Fields.NameFieldIndex("TIF")] = twsNew.TIF;
                    tmpStrList[oTable.Fields.NameFieldIndex("Qty")] = twsNew.Qty;
                    tmpStrList[oTable.Fields.NameFieldIndex("OType")] = twsNew.OType;
                    tmpStrList[oTable.Fields.NameFieldIndex("DayTradeFlag")] = twsNew.DayTradeFlag;
                    tmpStrList[oTable.Fields.NameFieldIndex("BasketTradeTime")] = twsNew.BasketTradeTime;

                    // with digital sign
                    string requestString = SorApi.OrdTable.MakeRequestString(tmpStrList, sID, sgnAcc, oTable.Fields.NameFieldIndex("DigSgn"));
                    // The body is five dashes, then the next request number, then the signed
                    // string. Interlocked.Increment keeps the numbers unique across threads. The
                    // cast to uint turns the value after int.MaxValue, -2147483648, into
                    // 2147483648. Example: ReqSeqNo_ at 7 gives "-----8" followed by the request.
                    SorClient_.SendSorRequest(129, $"-----{(uint)System.Threading.Interlocked.Increment(ref ReqSeqNo_)}{requestString}");
                    // The signed request text is also passed to OrderProcess as a record line.
                    coveredMethod.OrderProcess($"TwsOrder Record: {requestString}");
                }
                catch (Exception ex)
                {
                    // Errors are only logged; no failure status goes back to the caller or the
                    // grid.
                    coveredMethod.Log($"TwsOrder Error: {ex.Message}");
                }
            }
            else
                coveredMethod.Log("SorClient_ Is Null");
        }

        /// <summary>
        /// Twf order builder on the REQ:TwfNew layout. It fills PosEff but has no market or basket
        /// fields, signs with the futures account and sends as code 129.
        /// </summary>
        static void TwfOrder(TwfNew twfNew)
        {
            if (SorClient_ != null)
            {
                try
                {
                    var oTable = SorClient_.SgnResult.NameTable("REQ:TwfNew");
                    var sID = oTable.Properties.Get("ID");

                    SorApi.Acc sgnAcc = null;
                    // TryGetValue leaves sgnAcc null when faccNo is not among the loaded accounts.
                    Accs_.TryGetValue(faccNo, out sgnAcc);

                    string[] tmpStrList = new String[oTable.Fields.Count];

                    tmpStrList[oTable.Fields.NameFieldIndex("ClOrdID")] = twfNew.ClOrdID;
                    tmpStrList[oTable.Fields.NameFieldIndex("UsrDef")] = twfNew.UsrDef;
                    tmpStrList[oTable.Fields.NameFieldIndex("BrkNo")] = twfNew.BrkNo;
                    tmpStrList[oTable.Fields.NameFieldIndex("IvacNo")] = twfNew.IvacNo;
                    tmpStrList[oTable.Fields.NameFieldIndex("SubacNo")] = twfNew.SubacNo;
                    tmpStrList[oTable.Fields.NameFieldIndex("Side")] = twfNew.Side;
                    tmpStrList[oTable.Fields.NameFieldIndex("Symbol")] = twfNew.Symbol;
                    tmpStrList[oTable.Fields.NameFieldIndex("TIF")] = twfNew.TIF;
                    tmpStrList[oTable.Fields.NameFieldIndex("PriType")] = twfNew.PriType;
                    tmpStrList[oTable.Fields.NameFieldIndex("Price")] = twfNew.Price;
                    tmpStrList[oTable.Fields.NameFieldIndex("Qty")] = twfNew.Qty;
                    tmpStrList[oTable.Fields.NameFieldIndex("PosEff")] = twfNew.PosEff;

                    // with digital sign
                    string requestString = SorApi.OrdTable.MakeRequestString(tmpStrList, sID, sgnAcc,
                        oTable.Fields.NameFieldIndex("DigSgn"));
                    // Twf orders draw from the same ReqSeqNo_ counter as Tws and Frf orders.
                    SorClient_.SendSorRequest(129, $"-----{(uint)System.Threading.Interlocked.Increment(ref ReqSeqNo_)}{requestString}");
                    coveredMethod.OrderProcess($"TwfOrder Record: {requestString}");
                }
                catch (Exception ex)
                {
                    coveredMethod.Log($"TwfOrder Error: {ex.Message}");
                }
            }
            else
                coveredMethod.Log("SorClient_ Is Null");
        }

        /// <summary>
        /// Frf order builder on the REQ:FrfNew layout. Besides the Twf fields it fills Price2,
        /// SalesNo, the exchange fields and GTDateYYYYMMDD, and it signs with the futures account.
        /// </summary>
        static void FrfOrder(FrfNew frfNew)
        {
            if (SorClient_ != null)
            {
                try
                {
                    var oTable = SorClient_.SgnResult.NameTable("REQ:FrfNew");
                    var sID = oTable.Properties.Get("ID");

                    SorApi.Acc sgnAcc = null;
                    Accs_.TryGetValue(faccNo, out sgnAcc);

                    // Make request string
                    string[] tmpStrList = new String[oTable.Fields.Count];
                    tmpStrList[oTable.Fields.NameFieldIndex("ClOrdID")] = frfNew.ClOrdID;
                    tmpStrList[oTable.Fields.NameFieldIndex("UsrDef")] = frfNew.UsrDef;
                    tmpStrList[oTable.Fields.NameFieldIndex("BrkNo")] = frfNew.BrkNo;
                    tmpStrList[oTable.Fields.NameFieldIndex("IvacNo")] = frfNew.IvacNo;
                    tmpStrList[oTable.Fields.NameFieldIndex("SubacNo")] = frfNew.SubacNo;
                    tmpStrList[oTable.Fields.NameFieldIndex("Side")] = frfNew.Side;
                    tmpStrList[oTable.Fields.NameFieldIndex("Symbol")] = frfNew.Symbol;
                    tmpStrList[oTable.Fields.NameFieldIndex("TIF")] = frfNew.TIF;
                    tmpStrList[oTable.Fields.NameFieldIndex("PriType")] = frfNew.PriType;
                    tmpStrList[oTable.Fields.NameFieldIndex("Price")] = frfNew.Price;
                    tmpStrList[oTable.Fields.NameFieldIndex("Price2")] = frfNew.Price2;
                    tmpStrList[oTable.Fields.NameFieldIndex("Qty")] = frfNew.Qty;
                    tmpStrList[oTable.Fields.NameFieldIndex("PosEff")] = frfNew.PosEff;
                    tmpStrList[oTable.Fields.NameFieldIndex("SalesNo")] = frfNew.SalesNo;
                    tmpStrList[oTable.Fields.NameFieldIndex("SegMkt")] = frfNew.SegMkt;
                    tmpStrList[oTable.Fields.NameFieldIndex("ExchgMkt")] = frfNew.ExchgMkt;
                    tmpStrList[oTable.Fields.NameFieldIndex("ExchgID")] = frfNew.ExchgID;
                    tmpStrList[oTable.Fields.NameFieldIndex("GTDateYYYYMMDD")] = frfNew.GTDateYYYYMMDD;

                    // with digital sign
                    string requestString = SorApi.OrdTable.MakeRequestString(tmpStrList, sID, sgnAcc,
                        oTable.Fields.NameFieldIndex("DigSgn"));
                    // Sent as code 129 with the shared request number, the same way as the other
                    // two builders.
                    SorClient_.SendSorRequest(129, $"-----{(uint)System.Threading.Interlocked.Increment(ref ReqSeqNo_)}{requestString}");
                    coveredMethod.OrderProcess($"FrfOrder Record: {requestString}");
                }
                catch (Exception ex)
                {
                    coveredMethod.Log($"FrfOrder Error: {ex.Message}");
                }
            }
            else
                coveredMethod.Log("SorClient_ Is Null");
        }

        /// <summary>
        /// Returns the shared list itself, not a copy, so later ready events add to what the caller
        /// already holds.
        /// </summary>
        public static List<string> getCAMsg()
        {
            return caMsg;
        }

        /// <summary>
        /// Securities numbers: broker, investor and the account string used for signing and
        /// display. Tws orders are refused until the first two are set, while Tws queries are still
        /// sent, with an empty bkno= and ivac=.
        /// </summary>
        public static void setSecurityAccount(string bNo, string iNo, string aNo)
        {
            sBrkNo = bNo;
            sIvacNo = iNo;
            saccNo = aNo;
        }

        /// <summary>
        /// Futures numbers, shared by Twf and Frf orders, their queries and CancelOrder.
        /// </summary>
        public static void setFuturesAccount(string bNo, string iNo, string aNo)
        {
            fBrkNo = bNo;
            fIvacNo = iNo;
            faccNo = aNo;
        }

        /// <summary>
        /// Empties the current list, then keeps the caller's list object itself, so changes the
        /// caller makes later are visible through contractList.
        /// </summary>
        public static void SetContractList(List<string> initalContract)
        {
            contractList.Clear();
            contractList = initalContract;
        }

        /// <summary>
        /// Set before the planned disconnect, so OnSorConnectEvent reports the end of the run
        /// rather than a link message.
        /// </summary>
        public static void setExit(bool set_Exit)
        {
            is_Exit = set_Exit;
        }

        /// <summary>
        /// Changes the host:port used by the next Connect; a link that is already open is not
        /// affected.
        /// </summary>
        public static void setOrderIp(string setIp)
        {
            server = setIp;
        }

        /// <summary>
        /// Sends a fixed request with code 131. SorClient_ is used without a null check or try, so
        /// Connect must have created the client first.
        /// </summary>
        public static void getReport()
        {
            SorClient_.SendSorRequest(131, "-----1\u0001D");
        }

        /// <summary>
        /// Public entry for the holdings queries; each flag that is true sends one query.
        /// </summary>
        public static void getHoldStatus(bool isSorTWSE, bool isSorTWF, bool isSorFRF)
        {
            ExecuteHoldStatus(isSorTWSE, isSorTWF, isSorFRF);
        }

        /// <summary>
        /// Public entry for the profit queries; each flag that is true sends one query.
        /// </summary>
        public static void getProfitLoss(bool isSorTWSE, bool isSorTWF, bool isSorFRF)
        {
            ExecuteProfitLoss(isSorTWSE, isSorTWF, isSorFRF);
        }

        /// <summary>
        /// Sends a quantity change to 0 for the order named by cancelcode, using the REQ:TwfChgQty
        /// layout, the futures signing account and request code 132. Only Qty and OrdID are filled.
        /// If there is no client, the NullReferenceException is caught and logged like any other
        /// failure.
        /// </summary>
        public static void CancelOrder(string cancelcode)
        {
            try
            {
                var oTable = SorClient_.SgnResult.NameTable("REQ:TwfChgQty");
                var sID = oTable.Properties.Get("ID");

                SorApi.Acc sgnAcc = null;
                Accs_.TryGetValue(faccNo, out sgnAcc);

                string[] tmpStrList = new String[oTable.Fields.Count];

                tmpStrList[oTable.Fields.NameFieldIndex("Qty")] = "0";
                tmpStrList[oTable.Fields.NameFieldIndex("OrdID")] = cancelcode;
                // with digital sign
                string tmpString = SorApi.OrdTable.MakeRequestString(tmpStrList, sID, sgnAcc,
                    oTable.Fields.NameFieldIndex("DigSgn"));
                // Uses ReqSeqNo_ too, so cancels and new orders share one number sequence.
                SorClient_.SendSorRequest(132, $"-----{(uint)System.Threading.Interlocked.Increment(ref ReqSeqNo_)}{tmpString}");
            }
            catch (Exception ex) { coveredMethod.Log($"CancelOrder Exception: {ex.Message}"); }
        }

        /// <summary>
        /// 每日結束時間: 結束下單用戶端，下次連線時重新建立。失敗時回傳 false。
        /// </summary>
        public static bool exitFutures()
        {
            // With no client it returns true without doing anything. SorClient_ is cleared only
            // after Disconnect returns, so if Disconnect throws, the old client is kept and false
            // is returned. Once the field is null, Connect runs InitializeSorClient again, which
            // also replaces Accs_.
            try
            {
                if (SorClient_ != null)
                {
                    SorClient_.Disconnect();
                    SorClient_ = null;
                }
                return true;
            }
            catch (Exception ex)
            {
                coveredMethod.Log($"exitFutures Exception: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Same as Disconnect, except exceptions are logged instead of thrown; the client object is
        /// kept, so a later Connect reuses it.
        /// </summary>
        public static void disconnect()
        {
            if (SorClient_ != null)
            {
                try
                {
                    SorClient_.Disconnect();
                }
                catch (Exception ex) { coveredMethod.Log($"Disconnect Exception: {ex.Message}"); }
            }
        }
        #endregion
    }
}
