using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelveNex
{
    // 설정: Config.Dir/config.json
    internal sealed class Config
    {
        public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelveNex");
        private static string FilePath => Path.Combine(Dir, "config.json");

        public string Name { get; set; } = Environment.MachineName;
        public string Key { get; set; } = NewKey();
        public string PcId { get; set; } = NewKey()[..10];
        public bool AllowClaude { get; set; }
        public bool FirstRunDone { get; set; }
        // 중계 서버 주소
        public string Server { get; set; } = "http://localhost:8787";

        [JsonIgnore] public string Link => Server + "/#" + PcId + "." + Key;

        public static Config Load()
        {
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath))!;
            // 첫 실행: 새 키와 PC ID로 바로 저장
            var c = new Config();
            c.Save();
            return c;
        }

        public void Save()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }

        // URL에 그대로 쓸 수 있는 무작위 키
        public static string NewKey()
        {
            var b = new byte[18];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_');
        }
    }

    // 기록: Config.Dir/log.txt
    internal static class Log
    {
        private static readonly object _lock = new();

        public static void W(string s)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Config.Dir);
                    File.AppendAllText(Path.Combine(Config.Dir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
