// Stand-in for the broker's order client library and the order server behind it (SorApi).
// Plain and in-process: users and accounts come from SorAccounts.txt beside the exe (or the file
// named by SORAPI_ACCOUNTS); orders, fills, cancels, report recovery and holdings are worked out
// from the requests the program sends, and market orders fill at the last price that the
// market-data stand-in (MdcCSApi.MdcSession.LastPrices) holds for the contract.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SorApi
{
    /// <summary>
    /// The native handle of the real library; here only the type that sor.cs names.
    /// </summary>
    internal struct TImpl { }

    public class SorClient
    {
        public OnSorConnectEvent OnSorConnectEvent;
        public OnSorApReadyEvent OnSorApReadyEvent;
        public OnSorReportEvent OnSorReportEvent;
        public OnSorTaskResultEvent OnSorTaskResultEvent;

        public SorTaskResult SgnResult { get; private set; }

        // Request layouts of the sign-on result ("REQ:" + name); their "ID" property is the name.
        static readonly Dictionary<string, string[]> Layouts = new Dictionary<string, string[]>
        {
            ["TwsNew"] = new[] { "Src", "ExchgMkt", "SegMkt", "ClOrdID", "UsrDef", "BrkNo", "IvacNo", "SubacNo", "Side", "Symbol", "PriType", "Price", "TIF", "Qty", "OType", "DayTradeFlag", "BasketTradeTime", "DigSgn" },
            ["TwfNew"] = new[] { "ClOrdID", "UsrDef", "BrkNo", "IvacNo", "SubacNo", "Side", "Symbol", "TIF", "PriType", "Price", "Qty", "PosEff", "DigSgn" },
            ["FrfNew"] = new[] { "ClOrdID", "UsrDef", "BrkNo", "IvacNo", "SubacNo", "Side", "Symbol", "TIF", "PriType", "Price", "Price2", "Qty", "PosEff", "SalesNo", "SegMkt", "ExchgMkt", "ExchgID", "GTDateYYYYMMDD", "DigSgn" },
            ["TwfChgQty"] = new[] { "OrdID", "Qty", "DigSgn" },
        };
        static readonly string[] QinvFields = { "BKNO", "TDATE", "BARGAIN", "DNO", "ACNO", "SYMB", "SIDE", "DQTY", "OQTY", "TPRI", "DTYPE", "FUTEAMT", "MSG", "OTAMT", "MTAMT", "TASKID", "QNAME" };

        class Order
        {
            public string Rid, ClOrdID, BrkNo, IvacNo, Side, Symbol, PriType, Price, OrdNo, Code = "0", Status;
            public int Qty, DealQty;
            public double DealAmt;
            public DateTime Day = DateTime.Today;
        }

        // The broker's order book outlives the client: positions stay across relinks and days.
        static readonly List<Order> book_ = new List<Order>();
        // Rows of the data file for the signed-on user: user, password, 證券/期貨, branch, account.
        List<string[]> accounts_ = null;
        // Events leave one at a time from a background task, in the order they were raised; the
        // book is only touched there.
        static Task events_ = Task.FromResult(0);

        public SorClient(bool isEventOnMessageLoop)
        {
            // The program passes false: events come from the client's own thread.
        }

        // Each answer comes back after a network round trip, never before the call that asked
        // for it has returned.
        void Raise(Action a)
        {
            lock (book_) events_ = events_.ContinueWith(t => { Thread.Sleep(50); a(); }, TaskScheduler.Default);
        }

        public void Connect(string server, string sysid, string user, string pass)
        {
            // In-process: server and sysid name no link to open.
            string err = string.Empty;
            List<string[]> rows = null;
            try
            {
                string file = Environment.GetEnvironmentVariable("SORAPI_ACCOUNTS")
                    ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SorAccounts.txt");
                rows = File.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
                    .Select(l => l.Split(',').Select(s => s.Trim()).ToArray()).Where(r => r.Length > 4 && r[0] == user).ToList();
                if (rows.Count == 0) err = $"查無使用者 {user}";
                else if (rows[0][1] != pass) err = "密碼錯誤";
            }
            catch (Exception ex) { err = $"帳號檔讀取失敗 {ex.Message}"; }

            Raise(() => OnSorConnectEvent?.Invoke(this, err));
            if (err.Length > 0) return;

            accounts_ = rows;
            // sgnact 1: requests are signed with the account's certificate. The stand-in has no
            // certificate store, so every account's certificate counts as loaded.
            var tables = new List<SorTable>
            {
                new SorTable("head", new[] { "user", "sgnact" }, new[] { user, "1" }),
                new SorTable("Accs", new[] { "kind", "brkno", "ivacno" }, rows.Select(r => new[] { r[2], r[3], r[4] }).ToArray()),
            };
            tables.AddRange(Layouts.Select(l => new SorTable("REQ:" + l.Key, l.Value) { Properties = { ["ID"] = l.Key } }));
            SgnResult = new SorTaskResult(tables);
            Raise(() => OnSorApReadyEvent?.Invoke(this));
        }

        public void Disconnect()
        {
            accounts_ = null;
            Raise(() => OnSorConnectEvent?.Invoke(this, "Disconnect()"));
        }

        /// <summary>
        /// req is "-----" then the fields joined by \x01: for orders and changes the sequence
        /// number and the layout ID come first, for queries the qid and the query name.
        /// </summary>
        public void SendSorRequest(uint code, string req)
        {
            var acc = accounts_;
            if (acc == null) return;
            string[] f = req.Substring(5).Split('\x01');
            Raise(() =>
            {
                switch (code)
                {
                    case 128: OnSorTaskResultEvent?.Invoke(this, Query(acc, f)); break;
                    case 129: if (f[1] == "TwfNew") NewOrder(acc, Fields(f)); break;  // Taiwan futures and options only
                    case 131: Recover(acc); break;
                    case 132: ChangeQty(Fields(f)); break;
                }
            });
        }

        static Dictionary<string, string> Fields(string[] f)
        {
            var r = Layouts[f[1]].Select((n, i) => new { n, v = i + 2 < f.Length ? f[i + 2] : string.Empty }).ToDictionary(p => p.n, p => p.v);
            r["Seq"] = f[0];
            return r;
        }

        static bool Mine(List<string[]> acc, string brkNo, string ivacNo) =>
            acc.Any(a => a[2] == "期貨" && a[3] == brkNo && a[4] == ivacNo);

        static string Row(int count, params (int i, string v)[] cells)
        {
            var f = new string[count];
            foreach (var c in cells) f[c.i] = c.v;
            return string.Join("\x01", f);
        }

        // A TwfOrd row: entrust fields and the cumulative deal quantity (24) and amount (25).
        static string OrdRow(Order o) => Row(32, (0, o.Rid), (1, o.ClOrdID), (8, o.BrkNo), (9, o.IvacNo), (11, o.Side), (12, o.Symbol),
            (15, o.Price), (16, o.Qty.ToString()), (18, o.OrdNo), (24, o.DealQty.ToString()), (25, o.DealAmt.ToString()), (30, o.Code), (31, o.Status));

        void Report(string kind, string row) => OnSorReportEvent?.Invoke(this, $"TwfOrd\x01{kind}\n{row}");

        void NewOrder(List<string[]> acc, Dictionary<string, string> r)
        {
            var o = new Order { Rid = r["Seq"], ClOrdID = r["ClOrdID"], BrkNo = r["BrkNo"], IvacNo = r["IvacNo"], Side = r["Side"], Symbol = r["Symbol"], PriType = r["PriType"], Price = r["Price"] };
            bool valid = int.TryParse(r["Qty"], out o.Qty) && o.Qty > 0 && double.TryParse(o.Price, out _) && (o.Side == "B" || o.Side == "S") && o.Symbol.Length > 3;
            string why = !Mine(acc, o.BrkNo, o.IvacNo) || r["DigSgn"] != $"{o.BrkNo}-{o.IvacNo}" ? "帳號或簽章不符" : !valid ? "委託資料有誤" : null;
            if (why != null)
            {
                // A refused order gets no order number; status 99 carries the reason.
                o.Code = "99";
                o.Status = $"新單 失敗 {why}";
                Report("TwfNew", OrdRow(o));
                return;
            }
            o.OrdNo = (book_.Count + 1).ToString("00000");
            o.Status = "新單 OK";
            book_.Add(o);
            Report("TwfNew", OrdRow(o));

            // A market order fills at once at the contract's last price; without one it stays working.
            string contract = ContractCode(o.Symbol);
            if (o.PriType == "M" && contract != null && MdcCSApi.MdcSession.LastPrices.TryGetValue(contract, out double last))
            {
                o.DealQty = o.Qty;
                o.DealAmt = last * o.Qty;
                o.Status = "全部成交";
                Report("TwfDeal", Row(22, (12, o.OrdNo), (14, o.DealQty.ToString()), (15, o.DealAmt.ToString()), (21, o.Status)));
            }
        }

        /// <summary>
        /// OrdID is "branch-ordno-rid" as the reports gave it; Qty is the quantity left working
        /// (0 cancels). 90 at field 21 marks a change that was made.
        /// </summary>
        void ChangeQty(Dictionary<string, string> r)
        {
            string[] id = r["OrdID"].Split('-');
            var o = book_.Find(b => id.Length > 1 && b.BrkNo == id[0] && b.OrdNo == id[1] && r["DigSgn"] == $"{b.BrkNo}-{b.IvacNo}");
            int leaves = -1;
            bool done = o != null && int.TryParse(r["Qty"], out leaves) && leaves >= 0 && leaves < o.Qty - o.DealQty;
            if (done)
            {
                o.Qty = o.DealQty + leaves;
                o.Status = o.Qty == o.DealQty ? "刪單 OK" : "改量 OK";
            }
            Report("TwfChg", Row(22, (13, id.Length > 1 ? id[1] : string.Empty), (17, o?.Qty.ToString()),
                (20, done ? o.Status : "刪單 失敗 查無可刪委託"), (21, done ? "90" : "99")));
        }

        // 131: the day's orders of the user's accounts again, as full rows.
        void Recover(List<string[]> acc)
        {
            var rows = book_.Where(o => o.Day == DateTime.Today && Mine(acc, o.BrkNo, o.IvacNo)).Select(o => "TwfOrd\n" + OrdRow(o)).ToList();
            if (rows.Count > 0) OnSorReportEvent?.Invoke(this, string.Join("\n", rows));
        }

        /// <summary>
        /// QINV: one group per open position of the account, netted from its fills, with the
        /// average price of the open lots and the profit in points against the last price. Other
        /// queries answer with no groups.
        /// </summary>
        SorTaskResult Query(List<string[]> acc, string[] f)
        {
            var args = f.Skip(2).Select(a => a.Split('=')).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1]);
            var records = new List<string[]>();
            if (f[1] == "QINV" && args.TryGetValue("bkno", out string bkno) && args.TryGetValue("ivac", out string ivac) && Mine(acc, bkno, ivac))
            {
                var pos = new Dictionary<string, (int n, double avg, string ordNo)>();
                foreach (var o in book_.Where(b => b.BrkNo == bkno && b.IvacNo == ivac && b.DealQty > 0))
                {
                    pos.TryGetValue(o.Symbol, out var p);
                    int q = o.Side == "B" ? o.DealQty : -o.DealQty;
                    double price = o.DealAmt / o.DealQty;
                    if (p.n == 0 || Math.Sign(p.n) == Math.Sign(q)) p.avg = (p.avg * Math.Abs(p.n) + price * Math.Abs(q)) / (Math.Abs(p.n) + Math.Abs(q));
                    else if (Math.Abs(q) > Math.Abs(p.n)) p.avg = price;
                    pos[o.Symbol] = (p.n + q, p.avg, o.OrdNo);
                }
                foreach (var p in pos.Where(p => p.Value.n != 0))
                {
                    string contract = ContractCode(p.Key);
                    double last = contract != null && MdcCSApi.MdcSession.LastPrices.TryGetValue(contract, out double l) ? l : p.Value.avg;
                    string qty = Math.Abs(p.Value.n).ToString();
                    records.Add(new[] { bkno, DateTime.Now.ToString("yyyyMMdd"), string.Empty, p.Value.ordNo, ivac, p.Key, p.Value.n > 0 ? "B" : "S", qty, qty,
                        Math.Round(p.Value.avg, 2).ToString(), string.Empty, Math.Round((last - p.Value.avg) * p.Value.n, 2).ToString(), string.Empty, string.Empty, string.Empty, f[0], "QINV" });
                }
            }
            return new SorTaskResult(new List<SorTable> { new SorTable(f[1], QinvFields, records.ToArray()) });
        }

        /// <summary>
        /// The contract code of the market-data stand-in whose order symbol, made the way the
        /// program makes it with its own month-letter tables, is this broker symbol.
        /// </summary>
        static string ContractCode(string symbol)
        {
            var form = typeof(CoveredTrader.CoveredTrader);
            var call = (string[])form.GetField("callCodeArray", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var put = (string[])form.GetField("putCodeArray", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (string code in MdcCSApi.MdcSession.LastPrices.Keys)
            {
                // Futures ROOT.YYMM, options ROOT.STRIKE.YYMM.C/P.
                string[] c = code.Split('.');
                string ym = c.Length == 2 ? c[1] : c.Length == 4 ? c[2] : string.Empty;
                if (ym.Length != 4 || !int.TryParse(ym.Substring(2), out int m) || m < 1 || m > 12) continue;
                string sym = c.Length == 2 ? $"{c[0]}{call[m - 1]}{ym[1]}"
                    : c[3] == "C" || c[3] == "P" ? $"{c[0]}{c[1].PadLeft(5, '0')}{(c[3] == "C" ? call : put)[m - 1]}{ym[1]}" : null;
                if (sym == symbol) return code;
            }
            return null;
        }
    }

    public class SorTaskResult
    {
        readonly List<SorTable> tables_;

        public SorTaskResult(List<SorTable> tables) { tables_ = tables; }

        public uint TablesCount => (uint)tables_.Count;

        public SorTable IndexTable(uint index) => index < tables_.Count ? tables_[(int)index] : new SorTable(null, null);

        public SorTable NameTable(string name) => tables_.Find(t => t.Name == name) ?? new SorTable(null, null);
    }

    public class SorTable
    {
        readonly string[][] records_;

        public SorTable(string name, string[] fields, params string[][] records)
        {
            Name = name;
            Fields = new SorFields(fields ?? new string[0]);
            IsInvalid = fields == null;
            records_ = records;
        }

        public string Name { get; }
        public bool IsInvalid { get; }
        public SorFields Fields { get; }
        public SorProperties Properties { get; } = new SorProperties();
        public uint RecordsCount => (uint)records_.Length;

        public string RecordIndexField(uint record, uint field) =>
            record < records_.Length && field < records_[record].Length ? records_[record][field] : string.Empty;

        public string RecordField(uint record, uint field) => RecordIndexField(record, field);
    }

    public class SorFields
    {
        readonly string[] names_;

        public SorFields(string[] names) { names_ = names; }

        public uint Count => (uint)names_.Length;

        /// <summary>
        /// uint.MaxValue when the table has no such field.
        /// </summary>
        public uint NameFieldIndex(string name) => (uint)Array.IndexOf(names_, name);

        public uint NameField(string name) => NameFieldIndex(name);
    }

    public class SorProperties : Dictionary<string, string>
    {
        public string Get(string key) => TryGetValue(key, out string v) ? v : string.Empty;
    }

    public class Acc
    {
        public string Kind, BrkNo, IvacNo;
        public CAErrCode CAErrCode;

        /// <summary>
        /// "期貨-branch-account" or "證券-branch-account".
        /// </summary>
        public override string ToString() => $"{Kind}-{BrkNo}-{IvacNo}";
    }

    /// <summary>
    /// Signed-on accounts keyed "branch-account".
    /// </summary>
    public class Accs : Dictionary<string, Acc>
    {
        public void SorTableParser(SorTable table, string caDllName, int sgnact)
        {
            Clear();
            for (uint r = 0; r < table.RecordsCount; r++)
            {
                var acc = new Acc
                {
                    Kind = table.RecordField(r, table.Fields.NameField("kind")),
                    BrkNo = table.RecordField(r, table.Fields.NameField("brkno")),
                    IvacNo = table.RecordField(r, table.Fields.NameField("ivacno")),
                    CAErrCode = CAErrCode.ERR_Success,
                };
                this[$"{acc.BrkNo}-{acc.IvacNo}"] = acc;
            }
        }
    }

    public static class OrdTable
    {
        /// <summary>
        /// "\x01ID\x01field\x01field...", with the digital sign field set to the signing
        /// account ("branch-account"), left empty when no account signs.
        /// </summary>
        public static string MakeRequestString(string[] fields, string id, Acc acc, uint digSgnIndex)
        {
            fields[digSgnIndex] = acc == null ? string.Empty : $"{acc.BrkNo}-{acc.IvacNo}";
            return $"\x01{id}\x01{string.Join("\x01", fields)}";
        }
    }

    public class RptTableBase
    {
        public RptTableBase(SorTable table, DataGridViewColumnCollection cols) { }

        public string GetValue(string[] flds, uint index) => index < flds.Length ? flds[index] : string.Empty;
    }
}
