using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TelveNex
{
    // Windows API ("kernel32"/"user32": Mono도 같은 이름으로 찾음)
    internal static class Native
    {
        public const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x1, ES_DISPLAY_REQUIRED = 0x2;
        public const uint MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_ABSOLUTE = 0x8000;

        public delegate IntPtr HookProc(int code, IntPtr w, IntPtr l);

        [DllImport("kernel32")] public static extern uint SetThreadExecutionState(uint flags);
        [DllImport("kernel32", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string? name);
        [DllImport("user32", EntryPoint = "ChangeDisplaySettingsW")] public static extern int ChangeDisplaySettings(IntPtr mode, uint flags);
        [DllImport("user32")] public static extern void mouse_event(uint flags, int x, int y, int data, UIntPtr extra);
        [DllImport("user32")] public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
        [DllImport("user32", EntryPoint = "SetWindowsHookExW")] public static extern IntPtr SetWindowsHookEx(int id, HookProc fn, IntPtr mod, uint thread);
        [DllImport("user32")] public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr w, IntPtr l);
    }

    internal static class Display
    {
        // 레지스트리에 저장된 원래 화면 모드로
        public static void Restore() => Native.ChangeDisplaySettings(IntPtr.Zero, 0);
    }

    // 윈도우 시작 시 자동 실행 (HKCU Run 키)
    internal static class AutoStart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool Get()
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            return k?.GetValue("TelveNex") != null;
        }

        public static void Set(bool on)
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) k.SetValue("TelveNex", "\"" + Application.ExecutablePath + "\" --tray");
            else k.DeleteValue("TelveNex", false);
        }
    }

    // 관리자 권한 시작 작업 (작업 스케줄러 "TelveNex")
    internal static class SecureSetup
    {
        public static bool Installed() => Schtasks("/Query /TN TelveNex", false);

        // 관리자 승인 창에서 취소하면 false
        public static bool RequestInstall() =>
            Schtasks("/Create /F /TN TelveNex /SC ONLOGON /RL HIGHEST /TR \"\\\"" + Application.ExecutablePath + "\\\" --tray\"", true);

        private static bool Schtasks(string args, bool elevated)
        {
            try
            {
                var psi = new ProcessStartInfo("schtasks", args) { UseShellExecute = elevated, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                if (elevated) psi.Verb = "runas";
                using var p = Process.Start(psi)!;
                p.WaitForExit();
                return p.ExitCode == 0;
            }
            catch { return false; }
        }
    }

    internal static class Extras
    {
        public static Control? Ui { get; set; }
    }

    // PC 앞 사람이 직접 키보드·마우스를 쓰는 중인지 (원격으로 넣은 입력은 빼고)
    internal static class InputWatch
    {
        private static Native.HookProc? _kb, _ms;   // GC되지 않게 보관
        private static long _last;

        public static bool Busy => DateTime.UtcNow.Ticks - Interlocked.Read(ref _last) < TimeSpan.TicksPerSecond;

        public static void Start()
        {
            // KBDLLHOOKSTRUCT.flags(8) LLKHF_INJECTED, MSLLHOOKSTRUCT.flags(12) LLMHF_INJECTED
            _kb = (c, w, l) => Hook(c, w, l, 8, 0x10);
            _ms = (c, w, l) => Hook(c, w, l, 12, 0x1);
            var mod = Native.GetModuleHandle(null);
            Native.SetWindowsHookEx(13, _kb, mod, 0);   // WH_KEYBOARD_LL
            Native.SetWindowsHookEx(14, _ms, mod, 0);   // WH_MOUSE_LL
        }

        private static IntPtr Hook(int code, IntPtr w, IntPtr l, int offset, int injected)
        {
            if (code >= 0 && (Marshal.ReadInt32(l, offset) & injected) == 0) Interlocked.Exchange(ref _last, DateTime.UtcNow.Ticks);
            return Native.CallNextHookEx(IntPtr.Zero, code, w, l);
        }
    }
}
