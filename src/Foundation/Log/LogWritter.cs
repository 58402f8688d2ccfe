/*
 * Buffers log lines from any thread and writes them to a dated file from one background thread.
 * AppendLog records the time and calling thread, then hands formatting to a task that enqueues the
 * line and pulses the queue. WriteLog drains the queue in batches and writes under a separate file
 * lock, so producers never wait on file I/O. Start sets the directory, starts the thread and opens
 * the file; until it runs, lines only collect in the queue. Each instance joins a static set so
 * StopAll can stop them together, and static helpers parse file-name dates and delete old logs.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Globalization;

namespace Foundation.Log
{
    /// <summary>
    /// 异步日志记录器
    /// 注 : AsyncLogWritter不能变为tString类型的,因为可能回调至其他tString, 然后导致栈溢出
    /// </summary>
    internal class LogWritter
    {
        /// <summary>
        /// Adds the new instance to the static set, which keeps it referenced until Stop removes
        /// it.
        /// </summary>
        public LogWritter(string logFileTail = LogFileTail)
        {
            _logFileTail = logFileTail;

            lock (_bagWritters)
            {
                _bagWritters.Add(this);
            }
        }

        public void Start(string tradingDate, string logDirectory)
        {
            _logDirectory = logDirectory;
            // A writer started again after Stop writes again.
            _shouldStop = false;

            if (!Directory.Exists(_logDirectory))
            {
                Directory.CreateDirectory(_logDirectory);
            }
            // WriteLog sets _trdWrite back to null when it exits, so calling Start after Stop
            // launches a fresh thread.
            if (_trdWrite == null)
            {
                _trdWrite = new Thread(WriteLog);
                _trdWrite.Name = "LogWritter";
                _trdWrite.Start();
            }

            CreateWritter(tradingDate);
        }

        public void Stop()
        {
            _shouldStop = true;

            // 线程会长时间在Pulse等待
            lock (_logQueue)
            {
                // Wakes WriteLog from Monitor.Wait so it sees the stop flag at once instead of at
                // its one-second timeout.
                Monitor.Pulse(_logQueue);
            }

            // 从附加的Writters中移除
            lock (_bagWritters)
            {
                if (_bagWritters.Contains(this))
                    _bagWritters.Remove(this);
            }
        }

        public static void StopAll()
        {
            // Iterates over a snapshot because Stop removes each writer from the set, and changing
            // a HashSet while enumerating it throws.
            foreach (LogWritter wri in _bagWritters.ToArray())
            {
                wri.Stop(); // 停止所有其他线程使用本Writter
            }
        }

        public void CreateWritter(string tradingDate)
        {
            // Any failure while opening is swallowed and leaves _writter null, so WriteLog
            // discards lines until a later call succeeds.
            try
            {
                // The writer thread writes under the same lock, so the file is not closed under it.
                lock (_writterLock) // 应由其他线程调用
                {
                    if (_writter != null)
                    {
                        _writter.Close();
                        _writter = null;
                    }

                    _logDate = tradingDate;

                    // For a tradingDate of "D" and the default tail, the file is
                    // "D_coveredLog.log" inside _logDirectory, opened for append so an existing
                    // day's log is extended.
                    FileStream fs = new System.IO.FileStream(Path.Combine(_logDirectory, _logDate + _logFileTail), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    _writter = new StreamWriter(fs);
                    _writter.AutoFlush = true;
                }
            }
            catch (Exception)
            {
            }
        }

        public void SetMainThreadID(int id)
        {
            // Lines logged from the thread with this ID are labelled "Main"; the default is the
            // thread that constructed the instance.
            _mainThreadID = id;
        }

        public void AppendExceptionLog(Exception ex, string category = "")
        {
            AppendLog("Exception : " + ex.Message + Environment.NewLine + ex.StackTrace, category);

            if (ex.InnerException != null)
            {
                // Only one level of InnerException is logged.
                AppendLog("InnerException : " + ex.InnerException.Message + ex.InnerException.StackTrace, category);
            }
        }
        
        public void AppendLog(string log, string category = "")
        {
            AppendLog(log, DateTime.Now, category);
        }

        public void AppendLog(string log, DateTime dt, string category = "") // 增加线程ID和时间戳
        {
            string hhmmss = dt.ToString("HH:mm:ss.ffffff");
            // Captured here because inside the task CurrentThread would be a thread-pool thread,
            // not the caller.
            int threadID = Thread.CurrentThread.ManagedThreadId;
            string threadName = Thread.CurrentThread.Name;

            // Lines reach the queue in the order the tasks run, which need not be the call order;
            // the timestamp taken above still reflects the call time.
            Task.Factory.StartNew(
                new Action(  // Action包围是为了获取threadID
                () =>
                {
                    // A call from an unnamed thread with ID 7 and category "Net" gives
                    // "09:30:01.123456\t[7]\t[Net]\tmsg" followed by a newline.
                    string strTID = "[" + (threadID == _mainThreadID ? "Main" : (string.IsNullOrWhiteSpace(threadName) ? threadID.ToString() : threadName)) + "]";
                    string logTxt = hhmmss + "\t"
                        + strTID + "\t"
                        + (string.IsNullOrWhiteSpace(category) ? string.Empty : "[" + category + "]\t")
                        + log + Environment.NewLine;

                    lock (_logQueue)
                    {
                        _logQueue.Enqueue(logTxt);
                        Monitor.Pulse(_logQueue);
                    }
                }));
        }

        private void WriteLog()
        {
            while(!_shouldStop)
            {
                string[] logs;

                lock (_logQueue)
                {
                    if (_logQueue.Count == 0)
                    {
                        // Wakes on a Pulse or after one second, so the stop flag is rechecked at
                        // least once a second even with no traffic.
                        Monitor.Wait(_logQueue, 1000);
                    }

                    // Takes the whole batch and clears the queue while holding the lock only
                    // briefly; the file writes below happen after the queue lock is released.
                    logs = _logQueue.ToArray();
                    _logQueue.Clear();
                }

                lock (_writterLock)
                {
                    foreach (string log in logs)
                    {
                        if (_writter != null)
                        {
                            try
                            {
                                _writter.Write(log);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                }
            }

            // Runs once the loop ends after Stop, closing the file under the same lock
            // CreateWritter uses.
            lock (_writterLock)
            {
                if(_writter!=null)
                {
                    _writter.Close();
                    _writter = null;
                }
            }
            _trdWrite = null;
        }


        private const string LogFileTail = "_coveredLog.log";
       
        private StreamWriter _writter;
        private readonly object _writterLock = new object();
        private int _mainThreadID = Thread.CurrentThread.ManagedThreadId;
        private Thread _trdWrite;
        private Queue<string> _logQueue = new Queue<string>();
        private string _logDirectory = Path.Combine(Application.StartupPath, "Log");
        private string _logFileTail = LogFileTail;
        private string _logDate;
        private bool _shouldStop = false;
        public string LogDate {get { return _logDate;} }
        public string LogDirectory {get {return _logDirectory;} }

        static private HashSet<LogWritter> _bagWritters = new HashSet<LogWritter>();
        /// <summary>
        /// Static initializers run in text order, so _bagWritters already exists when this
        /// constructor adds to it.
        /// </summary>
        static public LogWritter DefaultWritter = new LogWritter();

        public static DateTime ParseYYYYMMDD(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                // DateTime.MaxValue marks "no date", letting callers skip the entry with one
                // comparison.
                return DateTime.MaxValue;
            }

            if (!DateTime.TryParseExact(str, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
            {
                return DateTime.MaxValue;
            }

            return dt;
        }

        public static void DeleteExpiredLogs(string logDirectory, int keeps)
        {
            if (keeps <= 0)
            {
                return;
            }

            // The outer catch covers a missing or unreadable directory; the inner one lets a
            // single failing file be skipped without stopping the rest.
            try
            {
                DateTime dt;
                DateTime today = DateTime.Today;

                foreach (string fn in Directory.GetFiles(logDirectory))
                {
                    try
                    {
                        // Strips the directory prefix so the first eight characters of the bare
                        // file name are tested as yyyyMMdd.
                        string filename = fn.Replace(logDirectory + "\\", "");
                        if (filename.Length < 8)
                        {
                            continue;
                        }

                        dt = ParseYYYYMMDD(filename.Substring(0, 8));
                        if (dt == DateTime.MaxValue)
                        {
                            continue;
                        }

                        // With keeps 7, a file dated 8 days before today gives 8 > 7 and is
                        // deleted, while one dated 7 days before is kept.
                        if ((today - dt).Days > keeps)
                        {
                            File.Delete(fn);
                        }                       
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }            
        }
    }
}
