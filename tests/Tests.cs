using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelveNex.Tests
{
    public class TrayTests
    {
        [Fact]
        public void SettingsSurviveSaveAndLoad()
        {
            var c = Config.Load();
            c.Name = "거실 PC"; c.AllowClaude = true; c.Key = Config.NewKey(); c.Save();
            var l = Config.Load();
            Assert.Equal(("거실 PC", true, c.Key, c.PcId), (l.Name, l.AllowClaude, l.Key, l.PcId));
            Assert.Equal(l.Server + "/#" + l.PcId + "." + l.Key, l.Link);
        }

        [Fact]
        public void AutoStartTurnsOnAndOff()
        {
            AutoStart.Set(true);
            Assert.True(AutoStart.Get());
            Assert.EndsWith("\" --tray", (string)Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!.GetValue("TelveNex"));
            AutoStart.Set(false);
            Assert.False(AutoStart.Get());
        }

        [Fact]
        public void SecureSetupInstallsTheTaskUnlessCancelled()
        {
            Environment.SetEnvironmentVariable("STUB_UAC", "cancel");
            Assert.False(SecureSetup.RequestInstall());
            Assert.False(SecureSetup.Installed());
            Environment.SetEnvironmentVariable("STUB_UAC", null);
            Assert.True(SecureSetup.RequestInstall());
            Assert.True(SecureSetup.Installed());
        }

        [Fact]
        public void WindowShowsNamePcIdAndQr()
        {
            var c = new Config { Name = "서재 PC" };
            using var f = new MainForm(c);
            var all = f.Controls.Cast<Control>().SelectMany(x => x.Controls.Cast<Control>().Append(x)).ToList();
            Assert.Contains(all, x => x.Text == "서재 PC");
            Assert.Contains(all, x => x.Text == "Claude용 PC ID: " + c.PcId);
            Assert.NotNull(all.OfType<PictureBox>().Single().Image);
        }

        [Fact]
        public void ShowingTheWindowSavesFirstRunDone()
        {
            var c = new Config { Server = "http://localhost:1" };
            RemoteTests.Close(new TrayApp(c, new RemoteHost(c), true));
            Assert.True(Config.Load().FirstRunDone);
        }
    }

    public class RemoteTests : IDisposable
    {
        private readonly int _port;
        private readonly Process _relay;
        private readonly Config _cfg;
        private readonly RemoteHost _host;
        private TrayApp? _app;

        public RemoteTests()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); _port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            _relay = Process.Start(new ProcessStartInfo("dotnet", Environment.GetEnvironmentVariable("RELAY") + " " + _port) { UseShellExecute = false })!;
            _cfg = new Config { Server = "http://localhost:" + _port };
            _host = new RemoteHost(_cfg);
        }

        public void Dispose()
        {
            if (_app != null) Close(_app);
            if (!_relay.HasExited) _relay.Kill();
        }

        // 트레이 아이콘을 치워 둔다 (프로그램은 종료 메뉴에서 치움)
        internal static void Close(TrayApp app) =>
            ((NotifyIcon)typeof(TrayApp).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app)).Dispose();

        // TrayApp이 잇는 대로 RemoteHost와 VideoBridge를 잇고 연결될 때까지
        private void Start()
        {
            _app = new TrayApp(_cfg, _host, false);
            Until(() => _host.Connected);
        }

        private static void Until(Func<bool> ok)
        {
            var end = DateTime.Now.AddSeconds(20);
            while (!ok())
            {
                if (DateTime.Now > end) throw new TimeoutException();
                Application.DoEvents(); Thread.Sleep(20);
            }
        }

        // 호스트가 연결됨이어도 중계 서버가 hello를 읽기 전이면 거절되니 잠깐 다시 시도
        private ClientWebSocket Join(string path, int tries = 30)
        {
            for (int i = 1; ; i++)
                try
                {
                    var ws = new ClientWebSocket();
                    ws.ConnectAsync(new Uri("ws://localhost:" + _port + path), default).Wait();
                    return ws;
                }
                catch when (i < tries) { Thread.Sleep(100); }
        }

        private static string Say(ClientWebSocket ws, string frame)
        {
            ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)), WebSocketMessageType.Text, true, default).Wait();
            return Hear(ws);
        }

        private static string Hear(ClientWebSocket ws)
        {
            var b = new byte[4096];
            var r = ws.ReceiveAsync(new ArraySegment<byte>(b), default);
            Until(() => r.IsCompleted);
            return Encoding.UTF8.GetString(b, 0, r.Result.Count);
        }

        [Fact]
        public void PhoneWatchesUntilTheKeyIsRenewed()
        {
            Start();
            Assert.StartsWith("연결됨", _host.Status);
            var view = "/view?id=" + _cfg.PcId + "&key=";
            var phone = Join(view + _cfg.Key);
            Assert.ThrowsAny<Exception>(() => Join(view + "wrong", 1));
            Assert.Contains("\"name\"", Hear(phone));
            Assert.Equal("{\"type\":\"answer\"}", Say(phone, "{\"type\":\"offer\"}"));
            Until(() => _host.Viewers == 1);
            Assert.Equal("1명 보는 중", _host.Status);

            string old = _cfg.Key;
            _cfg.Key = Config.NewKey(); _cfg.Save();
            _host.Reconnect();
            Until(() => _host.Viewers == 0 && _host.Connected);
            Join(view + _cfg.Key);
            Assert.ThrowsAny<Exception>(() => Join(view + old, 1));
        }

        [Fact]
        public void ClaudeIsAnsweredOnlyWhenAllowed()
        {
            Start();
            var claude = Join("/claude?id=" + _cfg.PcId);
            const string click = "{\"t\":\"mouse\",\"x\":100,\"y\":200,\"f\":2}";
            Assert.Equal("{\"ok\":false}", Say(claude, click));
            _cfg.AllowClaude = true;
            Assert.Equal("{\"ok\":true}", Say(claude, click));
        }

        [Fact]
        public void StatusShowsTheRelayGoingAway()
        {
            Start();
            _relay.Kill();
            Until(() => !_host.Connected);
            Assert.Contains("끊김", _host.Status);
        }
    }
}
