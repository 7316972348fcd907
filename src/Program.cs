namespace TelveNex
{
    internal static class Program
    {
        private static Mutex? _mutex;

        [STAThread]
        private static void Main(string[] args)
        {
            _mutex = new Mutex(true, "TelveNex_Single_v1", out bool first);
            if (!first)
            {
                // 이미 실행 중: 그쪽 창을 띄우고 끝냄
                try { EventWaitHandle.OpenExisting("TelveNex_Show_v1").Set(); } catch { }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var cfg = Config.Load();
            var host = new RemoteHost(cfg);
            Application.Run(new TrayApp(cfg, host, !args.Contains("--tray") || !cfg.FirstRunDone));
        }

        // 관리자 권한으로 새로 띄운 쪽이 뮤텍스를 가질 수 있게
        public static void ReleaseMutex()
        {
            try { _mutex?.ReleaseMutex(); } catch { }
            _mutex?.Dispose();
            _mutex = null;
        }
    }
}
