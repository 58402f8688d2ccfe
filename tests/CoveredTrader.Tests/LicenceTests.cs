using CoveredTrader;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WebSocket4Net;
using Xunit;

namespace CoveredTrader.Tests
{
    /// <summary>
    /// Licence login (job 4): the program's own websocket login against the licence server
    /// stand-in, which always refuses, and the receive rules the login rests on. Each test starts
    /// the stand-in itself on the port of AuthorizationIP.
    /// </summary>
    [Collection("Form")]
    public class LicenceTests : IDisposable
    {
        private static readonly Type formType = typeof(global::CoveredTrader.CoveredTrader);
        private readonly int port = new Uri(ConfigurationManager.AppSettings.Get("AuthorizationIP")).Port;
        private LicenceServer.LicenceServer server;
        private readonly global::CoveredTrader.CoveredTrader form;

        public LicenceTests()
        {
            form = FormHost.Create();
        }

        public void Dispose()
        {
            server?.Stop();
            FormHost.Close(form);
        }

        [Fact]
        public void Login_IsRefusedByTheLicenceServer_AndDisconnects()
        {
            server = LicenceServer.LicenceServer.Start(port);
            FormHost.LinkAndChooseAccount(form);

            form.Invoke(new Action(() => get<Button>("btnLogin").PerformClick()));

            Assert.True(waitFor(() => !get<bool>("is_Link") && logged().Any(p => p.Contains(LicenceServer.LicenceServer.RefusedStatus))));
            var lines = logged();
            Assert.True(lines.FindIndex(p => p.Contains("登入驗證")) < lines.FindIndex(p => p.Contains(LicenceServer.LicenceServer.RefusedStatus)));
            Assert.False(get<bool>("is_Login"));
            Assert.Null(get<WebSocket>("webSocket4Net"));
            Assert.True(waitFor(() => get<Button>("btnLink").Enabled));
        }

        [Fact]
        public void Login_WithoutLicenceServer_KeepsReconnecting()
        {
            set("is_Link", true);

            form.Invoke(new Action(() => get<Button>("btnLogin").PerformClick()));
            var first = get<WebSocket>("webSocket4Net");

            Assert.True(waitFor(() => get<WebSocket>("webSocket4Net") != first));
            Assert.True(get<bool>("is_Link"));
            Assert.False(get<bool>("is_Login"));
            set("is_Link", false);
        }

        [Fact]
        public void UnparsableMessage_IsOnlyLogged()
        {
            set("is_Link", true);
            int before = logged().Count;

            invoke("WebSocket4Net_MessageReceived", null, new MessageReceivedEventArgs("{ExecuteItem: InitalPlatform"));

            Thread.Sleep(500);
            Assert.Equal(before, logged().Count);
            Assert.True(get<bool>("is_Link"));
            set("is_Link", false);
        }

        [Fact]
        public void RefusedInitalPlatform_LogsItsStatus_AndDisconnects_EvenWithADueDate()
        {
            set("is_Link", true);

            form.ReceiveProcess(new JnReceive { ExecuteItem = "InitalPlatform", jnInitalPlatform = new JnInitalPlatform { Pass = false, CertificateStatus = "授權已到期", DueDate = "20991231" } });

            Assert.True(waitFor(() => !get<bool>("is_Link") && logged().Contains("授權已到期")));
            Assert.False(get<bool>("is_Login"));
            Assert.Equal(string.Empty, get<string>("dueDate"));
        }

        private List<string> logged()
        {
            var lines = new List<string>();
            form.Invoke(new Action(() =>
            {
                foreach (var item in get<ListBox>("logBox").Items) lines.Add(item.ToString());
            }));
            lock (get<List<string>>("_lstLogs")) lines.AddRange(get<List<string>>("_lstLogs"));
            return lines.Select(p => p.Length > 24 ? p.Substring(24) : p).ToList();
        }

        private T get<T>(string name)
        {
            var field = formType.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return (T)field.GetValue(field.IsStatic ? null : form);
        }

        private void set(string name, object value)
        {
            formType.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        }

        private void invoke(string name, params object[] args)
        {
            formType.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
        }

        private static bool waitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
            return done();
        }
    }
}
