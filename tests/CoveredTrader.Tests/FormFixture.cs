/*
 * Starts one CoveredTrader on a background STA thread that runs its message loop, and waits until
 * its log shows the start line. It gives the tests helpers that reach the form's non-public fields
 * and methods by reflection and run code on the UI thread through Invoke. The Form collection
 * hands this one instance to every test class that names it. Parallel test runs are turned off for
 * the whole assembly, so no two tests drive the form at once.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoveredTrader.Tests
{
    /// <summary>
    /// 以程式本身的方式啟動表單 (STA 執行緒上的 Application.Run)，整個測試共用一個表單。
    /// </summary>
    public class FormFixture : IDisposable
    {
        /// <summary>
        /// Set on the form's own thread, so it is null until that thread has run; WaitLog checks
        /// for that.
        /// </summary>
        public CoveredTrader Form;

        public FormFixture()
        {
            var thread = new Thread(() =>
            {
                Form = new CoveredTrader();
                Application.Run(Form);
            });
            // Windows Forms needs a single-threaded apartment, and a background thread lets the
            // test process exit although the form is never closed.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // Allows 60 seconds for the form to load and log its start line.
            Assert.True(WaitLog("Start CoveredTrader", 60), "表單未完成載入");
            // 委託回報與庫存頁如使用者一樣各開一次：頁上的表格有了視窗代碼，回報與庫存的工作執行緒才把每列交給 UI 執行緒
            Ui(() =>
            {
                foreach (string page in new[] { "tpReport", "tpHold", "tpLog" }) Get<TabControl>("tcViewer").SelectedTab = Get<TabPage>(page);
            });
            Assert.True(Ui(() => Get<DataGridView>("orderReportGridView").IsHandleCreated && Get<DataGridView>("holdStatusGridView").IsHandleCreated), "委託回報與庫存表格未建立");
        }

        /// <summary>
        /// Invoke blocks until the action has run on the UI thread and rethrows its exceptions in
        /// the test.
        /// </summary>
        public void Ui(Action action) => Form.Invoke(action);

        public T Ui<T>(Func<T> func) => (T)Form.Invoke(func);

        /// <summary>
        /// Works for instance and static fields of any visibility; a name that is not a field gives
        /// a NullReferenceException.
        /// </summary>
        public T Get<T>(string name) => (T)Member(name).GetValue(Form);

        public void Set(string name, object value) => Member(name).SetValue(Form, value);

        /// <summary>
        /// Any visibility, instance or static; an overloaded name makes GetMethod throw
        /// AmbiguousMatchException, and exceptions from the method arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        public object Call(string name, params object[] args) =>
            typeof(CoveredTrader).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(Form, args);

        public string[] Logs() => Ui(() => Get<ListBox>("logBox").Items.Cast<string>().ToArray());

        /// <summary>等待記錄中出現含有 text 的一行。</summary>
        public bool WaitLog(string text, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                // The log is read only once the form has a window handle, which Invoke needs.
                if (Form != null && Form.IsHandleCreated && Logs().Any(l => l.Contains(text))) return true;
                Thread.Sleep(200);
            }
            return false;
        }

        public bool WaitFor(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                // The condition runs on the UI thread, so it may read controls directly.
                if (Ui(condition)) return true;
                Thread.Sleep(200);
            }
            return false;
        }

        static readonly FieldInfo SorClient = typeof(LANMEVIKProcess).GetField("SorClient_", BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>
        /// 斷線 (disLink) 已做完：畫面已還原，最後一步的券商用戶端斷線也已回報 Disconnect()
        /// (每日結束已釋放用戶端時沒有這一步)。logged 是開始斷線前的記錄行數；在 UI 執行緒上呼叫 (WaitFor 內)。
        /// </summary>
        public bool Disconnected(int logged) =>
            !Get<bool>("is_Link") && Get<Button>("btnLink").Enabled && Get<RadioButton>("rbMainIp").Enabled
            && (SorClient.GetValue(null) == null || Logs().Skip(logged).Any(l => l.Contains("Disconnect()")));

        static FieldInfo Member(string name) =>
            typeof(CoveredTrader).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Nothing is torn down: the form lives until the test process ends, taking its background
        /// thread with it.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Test classes marked [Collection("Form")] get the one FormFixture instance through their
    /// constructor.
    /// </summary>
    [CollectionDefinition("Form")]
    public class FormCollection : ICollectionFixture<FormFixture>
    {
    }
}
