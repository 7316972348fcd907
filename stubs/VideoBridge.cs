// 대체 구현(stand-in): 화면 캡처·인코딩·WebRTC 영상 연결은 다시 만들지 않는다.
// 신호만 받는다: offer에 answer로 답해 연결을 열고, bye에 닫고, 열린 연결의 data는 입력으로 넘긴다.
using System.Text.Json;

namespace TelveNex
{
    internal sealed class VideoBridge
    {
        private readonly Control _ui;
        private readonly Action<string, string> _signalOut;
        private readonly Action<string> _rxFromVideo;
        private readonly HashSet<string> _links = new();

        public static VideoBridge Instance { get; private set; } = null!;
        // 열린 영상 연결 수 (UI 스레드에서)
        public event Action<int>? StateChanged;

        private VideoBridge(Control ui, Action<string, string> signalOut, Action<string> rxFromVideo)
        {
            _ui = ui; _signalOut = signalOut; _rxFromVideo = rxFromVideo;
        }

        public static void Start(Control ui, Action<string, string> signalOut, Action<string> rxFromVideo) =>
            Instance = new VideoBridge(ui, signalOut, rxFromVideo);

        public void OnSignal(string from, JsonElement m)
        {
            int n;
            lock (_links)
            {
                switch (m.GetProperty("type").GetString())
                {
                    case "offer": _links.Add(from); _signalOut(from, "{\"type\":\"answer\"}"); break;
                    case "bye": if (!_links.Remove(from)) return; break;
                    case "data": if (_links.Contains(from)) _rxFromVideo(m.GetProperty("data").GetRawText()); return;
                    default: return;
                }
                n = _links.Count;
            }
            _ui.BeginInvoke(new Action(() => StateChanged?.Invoke(n)));
        }
    }
}
