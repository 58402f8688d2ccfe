// Stand-in for the market-data client (MdcCSApi) that MdcDetail and MySession (PlatformData.cs) use:
// instead of a quote server it serves a plain quote data file, MdcQuote.csv beside the program or
// the file named by the environment variable MDC_QUOTE_FILE (the file's head describes its lines).
// Like a network client it raises every callback from one background thread of its own.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace MdcCSApi
{
    public enum ConnectionState { Verified, Error, Userclose }

    [Flags]
    public enum QuotationState { Changed = 1, Updated = 2 }

    public enum QuotationType { ALL }

    public class Commodity
    {
        public string Code;
        public string Name;
        public DateTime SettlementDate;
    }

    public class CommodityResponse
    {
        public int ErrorCode;
        public string ErrorMessage;
        public Commodity[] Commoditys;
    }

    public class QuotationResponse
    {
        public Mdcs_Quotation[] Quotations;
    }

    public class QuotationFlag
    {
        public int Exist;
        public int Update;
    }

    public class QuotationBasic
    {
        public double PreSettlementPrice;
        public double UpperLimitPrice;
        public double LowerLimitPrice;
    }

    public class QuotationDeal
    {
        public QuotationFlag _flag;
        public double LastPrice;
        public double HighestPrice;
        public double LowestPrice;
        public uint Volume;
    }

    /// <summary>
    /// Five levels around the last price: level n bids last - n * step and asks last + n * step,
    /// each holding n * volume lots; a bid that would not be positive is left 0.
    /// </summary>
    public class QuotationDepth
    {
        public QuotationFlag _flag;
        public double BidPrice1, BidPrice2, BidPrice3, BidPrice4, BidPrice5;
        public double AskPrice1, AskPrice2, AskPrice3, AskPrice4, AskPrice5;
        public uint BidVolume1, BidVolume2, BidVolume3, BidVolume4, BidVolume5;
        public uint AskVolume1, AskVolume2, AskVolume3, AskVolume4, AskVolume5;

        internal QuotationDepth(double last, double step, uint volume)
        {
            double[] bid = Enumerable.Range(1, 5).Select(n => Math.Max(Math.Round(last - n * step, 1), 0)).ToArray();
            double[] ask = Enumerable.Range(1, 5).Select(n => Math.Round(last + n * step, 1)).ToArray();
            uint[] lots = Enumerable.Range(1, 5).Select(n => (uint)n * volume).ToArray();

            BidPrice1 = bid[0]; BidPrice2 = bid[1]; BidPrice3 = bid[2]; BidPrice4 = bid[3]; BidPrice5 = bid[4];
            AskPrice1 = ask[0]; AskPrice2 = ask[1]; AskPrice3 = ask[2]; AskPrice4 = ask[3]; AskPrice5 = ask[4];
            BidVolume1 = AskVolume1 = lots[0]; BidVolume2 = AskVolume2 = lots[1]; BidVolume3 = AskVolume3 = lots[2];
            BidVolume4 = AskVolume4 = lots[3]; BidVolume5 = AskVolume5 = lots[4];
        }
    }

    public class Mdcs_Quotation
    {
        public string Commodity;
        public QuotationBasic Basic;
        public QuotationDeal Deal;
        public QuotationDepth Depth;
    }

    public abstract class MdcSession
    {
        /// <summary>
        /// Last replayed price of each subscribed code, for the broker stand-in.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, double> LastPrices = new ConcurrentDictionary<string, double>();

        /// <summary>
        /// One commodity of the data file. An option has Futures set and takes its price from it.
        /// </summary>
        private class Item
        {
            public string Code;
            public string Name;
            public DateTime Settlement;
            public double PreSettlement;
            public Item Futures;
            public double Strike;
            public double TimeValue;
            public bool IsCall;
            public List<double> Prices = new List<double>();
            public List<uint> Volumes = new List<uint>();
            // First subscription of a futures code; its ticks are replayed from then on.
            public DateTime Started;

            public double PriceAt(int pos)
            {
                if (Futures != null)
                    return OptionPrice(Futures.PriceAt(pos));
                return Prices.Count == 0 ? PreSettlement : Prices[pos];
            }

            public double OptionPrice(double futuresPrice)
            {
                double price = Math.Max(IsCall ? futuresPrice - Strike : Strike - futuresPrice, 0)
                    + TimeValue * Math.Exp(-Math.Abs(futuresPrice - Strike) / (2 * TimeValue));
                return Math.Round(price, price >= 10 ? 0 : 1);
            }
        }

        // Every request only queues its work here with the time its answer is due; the feed
        // thread runs it, so the fields below are touched by that thread alone.
        private readonly BlockingCollection<Tuple<DateTime, Action>> events = new BlockingCollection<Tuple<DateTime, Action>>();
        private Dictionary<string, Item> items = new Dictionary<string, Item>();
        // Subscribed codes with the tick position last sent for each.
        private readonly Dictionary<string, int> subscribed = new Dictionary<string, int>();
        private int interval = 1000;

        protected MdcSession(bool flag1, bool flag2)
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void Start(string server, string id, string pw, object reserved)
        {
            ConnectionState state = string.IsNullOrEmpty(id) ? ConnectionState.Error : ConnectionState.Verified;
            Post(() => OnConnectionState(state, state.ToString()));
        }

        public void CommodityRequest(uint requestId, object reserved1, object reserved2, object reserved3)
        {
            Post(() =>
            {
                CommodityResponse response = new CommodityResponse() { Commoditys = new Commodity[0] };
                try
                {
                    // The file is read once a session; Close lets the next session read it again.
                    if (items.Count == 0)
                        items = Load();
                    response.Commoditys = items.Values.Select(p => new Commodity() { Code = p.Code, Name = p.Name, SettlementDate = p.Settlement }).ToArray();
                }
                catch (Exception ex)
                {
                    response.ErrorCode = 1;
                    response.ErrorMessage = ex.Message;
                }
                OnCommodityResponse(requestId, response);
            });
        }

        public void QuotationRequest(uint requestId, string exchange, string[] commodities)
        {
            Post(() => OnQuotationResponse(requestId, new QuotationResponse()
            {
                Quotations = commodities.Where(items.ContainsKey).Select(p => Quote(items[p], Position(items[p]))).ToArray()
            }));
        }

        public void QuotationSubscribe(string exchange, string[] commodities, QuotationType type)
        {
            Post(() =>
            {
                foreach (string code in commodities.Where(items.ContainsKey))
                {
                    Item futures = items[code].Futures ?? items[code];
                    if (futures.Started == default(DateTime))
                        futures.Started = DateTime.Now;

                    subscribed[code] = Position(items[code]);
                    Send(items[code], QuotationState.Changed);
                }
            });
        }

        public void QuotationUnsubscribe(string exchange, string[] commodities, QuotationType type)
        {
            Post(() =>
            {
                foreach (string code in commodities)
                    subscribed.Remove(code);
            });
        }

        public void Close()
        {
            Post(() =>
            {
                subscribed.Clear();
                items = new Dictionary<string, Item>();
                OnConnectionState(ConnectionState.Userclose, ConnectionState.Userclose.ToString());
            });
        }

        protected virtual void OnConnectionState(ConnectionState state, string description) { }

        protected virtual void OnCommodityResponse(uint RequestId, CommodityResponse Response) { }

        protected virtual void OnQuotationResponse(uint RequestId, QuotationResponse Response) { }

        protected virtual void OnQuotationChange(Mdcs_Quotation Quotation, QuotationState State) { }

        /// <summary>
        /// Queues a request; like an answer over the network it comes 50 ms later, never before
        /// the call that asked for it has returned.
        /// </summary>
        private void Post(Action action)
        {
            events.Add(Tuple.Create(DateTime.Now.AddMilliseconds(50), action));
        }

        /// <summary>
        /// Feed thread: runs the queued requests when due and, once per interval, sends every
        /// subscribed code whose tick position has moved.
        /// </summary>
        private void Run()
        {
            DateTime next = DateTime.Now;
            while (true)
            {
                Tuple<DateTime, Action> request;
                if (events.TryTake(out request, (int)Math.Max((next - DateTime.Now).TotalMilliseconds, 0)))
                {
                    Thread.Sleep((int)Math.Max((request.Item1 - DateTime.Now).TotalMilliseconds, 0));
                    Raise(request.Item2);
                    continue;
                }

                Raise(() =>
                {
                    foreach (string code in subscribed.Keys.ToList())
                    {
                        if (Position(items[code]) != subscribed[code])
                        {
                            subscribed[code] = Position(items[code]);
                            Send(items[code], QuotationState.Updated);
                        }
                    }
                });
                next = DateTime.Now.AddMilliseconds(interval);
            }
        }

        private static void Raise(Action action)
        {
            // A callback that throws must not stop the feed thread.
            try { action(); }
            catch (Exception ex) { Console.Error.WriteLine("MdcSession: " + ex); }
        }

        private void Send(Item item, QuotationState state)
        {
            Mdcs_Quotation quotation = Quote(item, subscribed[item.Code]);
            LastPrices[item.Code] = quotation.Deal.LastPrice;
            OnQuotationChange(quotation, state);
        }

        /// <summary>
        /// Tick position of an item: one more per interval since its futures' first subscription,
        /// then the last tick held.
        /// </summary>
        private int Position(Item item)
        {
            Item futures = item.Futures ?? item;
            if (futures.Started == default(DateTime) || futures.Prices.Count == 0)
                return 0;
            return (int)Math.Min((DateTime.Now - futures.Started).TotalMilliseconds / interval, futures.Prices.Count - 1);
        }

        private static Mdcs_Quotation Quote(Item item, int pos)
        {
            Item futures = item.Futures ?? item;
            List<double> prices = Enumerable.Range(0, pos + 1).Select(item.PriceAt).ToList();
            double last = prices[pos];
            // Limits are 10 % of the futures' previous settlement either side of the item's own.
            double limit = Math.Round(futures.PreSettlement * 0.1);
            QuotationFlag flag = new QuotationFlag() { Exist = 1, Update = 1 };

            return new Mdcs_Quotation()
            {
                Commodity = item.Code,
                Basic = new QuotationBasic()
                {
                    PreSettlementPrice = item.PreSettlement,
                    UpperLimitPrice = item.PreSettlement + limit,
                    LowerLimitPrice = Math.Max(item.PreSettlement - limit, 0),
                },
                Deal = new QuotationDeal()
                {
                    _flag = flag,
                    LastPrice = last,
                    HighestPrice = prices.Max(),
                    LowestPrice = prices.Min(),
                    Volume = (uint)futures.Volumes.Take(pos + 1).Sum(p => p),
                },
                Depth = new QuotationDepth(last, last >= 10 ? 1 : 0.1, futures.Volumes.Count == 0 ? 0 : futures.Volumes[pos]) { _flag = flag },
            };
        }

        private Dictionary<string, Item> Load()
        {
            string path = Environment.GetEnvironmentVariable("MDC_QUOTE_FILE");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MdcQuote.csv");

            Dictionary<string, Item> list = new Dictionary<string, Item>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split(',').Select(p => p.Trim()).ToArray();
                switch (f[0])
                {
                    case "interval":
                        interval = int.Parse(f[1]);
                        break;
                    case "future":
                        list[f[1]] = new Item() { Code = f[1], Name = f[2], Settlement = Date(f[3]), PreSettlement = Number(f[4]) };
                        break;
                    case "option":
                        // ROOT.YYMM gives ROOT.STRIKE.YYMM.C and .P for every strike of the range.
                        string[] rootMonth = f[1].Split('.');
                        for (int strike = int.Parse(f[5]); strike <= int.Parse(f[6]); strike += int.Parse(f[7]))
                        {
                            foreach (string cp in new[] { "C", "P" })
                            {
                                Item option = new Item() { Code = $"{rootMonth[0]}.{strike}.{rootMonth[1]}.{cp}", Name = f[2], Settlement = Date(f[3]), Futures = list[f[4]], Strike = strike, TimeValue = Number(f[8]), IsCall = cp == "C" };
                                option.PreSettlement = option.OptionPrice(option.Futures.PreSettlement);
                                list[option.Code] = option;
                            }
                        }
                        break;
                    case "tick":
                        list[f[1]].Prices.Add(Number(f[2]));
                        list[f[1]].Volumes.Add(uint.Parse(f[3]));
                        break;
                }
            }
            return list;
        }

        private static DateTime Date(string text) => DateTime.ParseExact(text, "yyyy/MM/dd", CultureInfo.InvariantCulture);

        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    }
}
