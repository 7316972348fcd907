using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TelveNex
{
    // 중계 서버 연결: 휴대폰·Claude의 신호와 입력을 받아 이 PC에 적용
    internal sealed class RemoteHost
    {
        private readonly Config _cfg;
        private readonly SemaphoreSlim _sending = new(1, 1);
        private ClientWebSocket? _ws;
        private volatile bool _connected, _reconnect;
        private volatile string _state = "서버에 연결하는 중";
        private int _viewers;

        public event Action? StatusChanged;
        public bool Connected => _connected;
        public int Viewers => _viewers;
        public string Status => _connected && _viewers > 0 ? _viewers + "명 보는 중" : _state;

        public RemoteHost(Config cfg)
        {
            _cfg = cfg;
            Task.Run(Loop);
        }

        // 지금 연결을 끊고 저장된 이름·키로 바로 다시 연결
        public void Reconnect()
        {
            _reconnect = true;
            _ws?.Abort();
        }

        public void OnVideoState(int links)
        {
            _viewers = links;
            StatusChanged?.Invoke();
        }

        public async void SignalOut(string to, string m) => await Send("{\"to\":" + JsonSerializer.Serialize(to) + ",\"m\":" + m + "}");

        public void RxFromVideo(string input)
        {
            using var d = JsonDocument.Parse(input);
            Apply(d.RootElement);
        }

        private async Task Loop()
        {
            while (true)
            {
                _reconnect = false;
                using (var ws = new ClientWebSocket())
                {
                    _ws = ws;
                    try
                    {
                        SetState("서버에 연결하는 중", false);
                        await ws.ConnectAsync(new Uri("ws" + _cfg.Server.Substring(4).TrimEnd('/') + "/host"), CancellationToken.None);
                        await Send(JsonSerializer.Serialize(new { t = "hello", id = _cfg.PcId, key = _cfg.Key, name = _cfg.Name }));
                        SetState("연결됨 · 휴대폰 접속 기다리는 중", true);
                        while (await Receive(ws) is string frame)
                        {
                            try { OnFrame(frame); } catch (Exception ex) { Log.W("frame: " + ex.Message); }
                        }
                    }
                    catch (Exception ex) { Log.W("host: " + ex.Message); }
                }
                if (_reconnect) continue;
                SetState("연결 끊김 · 잠시 후 다시 연결해요", false);
                for (int i = 0; i < 30 && !_reconnect; i++) await Task.Delay(100);
            }
        }

        private void SetState(string s, bool connected)
        {
            _state = s; _connected = connected;
            StatusChanged?.Invoke();
        }

        private void OnFrame(string frame)
        {
            using var d = JsonDocument.Parse(frame);
            var r = d.RootElement;
            string from = r.GetProperty("from").GetString()!;
            var m = r.GetProperty("m");
            switch (r.GetProperty("t").GetString())
            {
                case "signal": VideoBridge.Instance.OnSignal(from, m); break;
                case "claude":
                    // Claude 원격 명령은 허용했을 때만
                    bool ok = _cfg.AllowClaude && Apply(m);
                    SignalOut(from, ok ? "{\"ok\":true}" : "{\"ok\":false}");
                    break;
            }
        }

        private static bool Apply(JsonElement m)
        {
            // PC 앞 사람이 쓰는 중이면 원격 입력은 무시
            if (InputWatch.Busy) return false;
            uint f = m.GetProperty("f").GetUInt32();
            switch (m.GetProperty("t").GetString())
            {
                case "mouse":
                    Native.mouse_event(f | Native.MOUSEEVENTF_MOVE | Native.MOUSEEVENTF_ABSOLUTE, m.GetProperty("x").GetInt32(), m.GetProperty("y").GetInt32(), 0, UIntPtr.Zero);
                    return true;
                case "key":
                    Native.keybd_event(m.GetProperty("vk").GetByte(), 0, f, UIntPtr.Zero);
                    return true;
            }
            return false;
        }

        // 한 번에 하나씩 보냄
        private async Task Send(string text)
        {
            await _sending.WaitAsync();
            try { await _ws!.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception ex) { Log.W("send: " + ex.Message); }
            finally { _sending.Release(); }
        }

        private static async Task<string?> Receive(ClientWebSocket ws)
        {
            var buf = new byte[8192];
            using var ms = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }
}
