/*
 * Tests of the licence login, each starting from the shared form. One runs a real login against
 * LicenceServer, started on the port of the AuthorizationIP setting. The others put the form into
 * a linked state directly and then call login, the message handler or ReceiveProcess. Dispose
 * stops any server and, when a test left the form linked, calls disLink and waits for
 * Disconnected, so the next test starts unlinked.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WebSocket4Net;
using Xunit;

namespace CoveredTrader.Tests
{
    /// <summary>
    /// 授權登入：程式自己的 websocket 登入對上一律拒絕的授權伺服器替身，以及登入所依的接收規則。
    /// 替身由測試自己在 AuthorizationIP 的埠上啟動。
    /// </summary>
    [Collection("Form")]
    public class LicenceTests : IDisposable
    {
        readonly FormFixture f;
        readonly int port = new Uri(ConfigurationManager.AppSettings.Get("AuthorizationIP")).Port;
        LicenceServer.LicenceServer server;

        public LicenceTests(FormFixture fixture) { f = fixture; }

        public void Dispose()
        {
            server?.Stop();
            if (!f.Get<bool>("is_Link")) return;
            // The log is counted first so that Disconnected looks only at lines written by this
            // disconnect.
            int logged = f.Logs().Length;
            f.Ui(() => f.Call("disLink"));
            f.WaitFor(() => f.Disconnected(logged), 10);
        }

        /// <summary>連線後的狀態 (link 與 CASuccess 所設)，不經券商替身。</summary>
        void linked()
        {
            // Locks the user setup as a link would and marks the form linked, without going
            // through the broker.
            f.Ui(() => f.Call("disableUserSetup"));
            f.Set("is_Link", true);
        }

        [Fact]
        public void Login_IsRefusedByTheLicenceServer_AndDisconnects()
        {
            server = LicenceServer.LicenceServer.Start(port);
            f.Ui(() => { f.Get<TextBox>("txId").Text = "A123456789"; f.Get<TextBox>("txPw").Text = "1234"; f.Get<Button>("btnLink").PerformClick(); });
            Assert.True(f.WaitFor(() => f.Get<bool>("is_Link") && f.Get<ComboBox>("cbFuturesAccount").Items.Count > 0, 20));
            f.Ui(() => f.Get<ComboBox>("cbFuturesAccount").SelectedIndex = 0);
            int logged = f.Logs().Length;

            f.Ui(() => f.Get<Button>("btnLogin").PerformClick());

            Assert.True(f.WaitLog(LicenceServer.LicenceServer.RefusedStatus, 20));
            Assert.True(f.WaitFor(() => f.Disconnected(logged), 10));
            var logs = f.Logs().ToList();
            // The login's 登入驗證 line must come before the refusal.
            Assert.True(logs.FindIndex(l => l.Contains("登入驗證")) < logs.FindIndex(l => l.Contains(LicenceServer.LicenceServer.RefusedStatus)));
            Assert.False(f.Get<bool>("is_Login"));
            // A refused login leaves no websocket behind.
            Assert.Null(f.Get<WebSocket>("webSocket4Net"));
        }

        [Fact]
        public void Login_WithoutLicenceServer_KeepsReconnecting()
        {
            linked();

            f.Ui(() => f.Call("login"));
            var first = f.Get<WebSocket>("webSocket4Net");

            // With nothing listening, the websocket field is replaced by a new attempt within 10
            // seconds, while the form stays linked and not logged in.
            Assert.True(f.WaitFor(() => f.Get<WebSocket>("webSocket4Net") != first, 10));
            Assert.True(f.Get<bool>("is_Link"));
            Assert.False(f.Get<bool>("is_Login"));
        }

        [Fact]
        public void UnparsableMessage_IsOnlyLogged()
        {
            linked();
            int lines = f.Logs().Length;

            // JSON missing its closing brace, passed straight to the handler from the test thread.
            f.Call("WebSocket4Net_MessageReceived", null, new MessageReceivedEventArgs("{\"ExecuteItem\":\"InitalPlatform\""));

            // There is nothing to wait for, so a fixed second gives any log line time to appear.
            Thread.Sleep(1000);
            Assert.Equal(lines, f.Logs().Length);
            Assert.True(f.Get<bool>("is_Link"));
        }

        [Fact]
        public void RefusedInitalPlatform_LogsItsStatus_AndDisconnects_WhateverItsDueDate()
        {
            linked();
            int logged = f.Logs().Length;

            // Called on the test thread with a due date far ahead; Pass false still refuses, and
            // dueDate is left empty.
            f.Form.ReceiveProcess(new JnReceive { ExecuteItem = "InitalPlatform", jnInitalPlatform = new JnInitalPlatform { Pass = false, CertificateStatus = "授權已到期", DueDate = "20991231" } });

            Assert.True(f.WaitLog("授權已到期", 10));
            Assert.True(f.WaitFor(() => f.Disconnected(logged), 10));
            Assert.False(f.Get<bool>("is_Login"));
            Assert.Equal(string.Empty, f.Get<string>("dueDate"));
        }
    }
}
