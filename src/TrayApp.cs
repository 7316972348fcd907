using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace TelveNex
{
    internal sealed class TrayApp : ApplicationContext
    {
        private readonly Config _cfg;
        private readonly RemoteHost _host;
        private readonly NotifyIcon _icon;
        private readonly ToolStripMenuItem _miStatus;
        private readonly ToolStripMenuItem _miClaude;
        private readonly ToolStripMenuItem _miAuto;
        private readonly System.Windows.Forms.Timer _timer;
        private readonly Control _ui = new Control();
        private readonly EventWaitHandle _showEv;
        private MainForm? _form;

        public TrayApp(Config cfg, RemoteHost host, bool showWindow)
        {
            _cfg = cfg;
            _host = host;
            // Forcing the handle binds _ui to this UI thread, so BeginInvoke from other threads
            // runs here; BeginInvoke throws until a handle exists.
            _ = _ui.Handle;                       // UI 스레드 핸들 생성
            Extras.Ui = _ui;
            InputWatch.Start();
            VideoBridge.Start(_ui, host.SignalOut, host.RxFromVideo);
            VideoBridge.Instance.StateChanged += host.OnVideoState;

            var menu = new ContextMenuStrip { ShowImageMargin = false };
            _miStatus = new ToolStripMenuItem("상태 확인 중") { Enabled = false };
            menu.Items.Add(_miStatus);
            menu.Items.Add(new ToolStripSeparator());

            menu.Items.Add("휴대폰 연결 (QR 보기)", null, (_, _) => ShowForm());
            menu.Items.Add("접속 링크 복사", null, (_, _) => { Clipboard.SetText(_cfg.Link); Tip("접속 링크를 복사했어요"); });
            menu.Items.Add("PC 이름 바꾸기…", null, (_, _) => Rename());
            menu.Items.Add(new ToolStripSeparator());

            _miClaude = new ToolStripMenuItem("Claude 원격 명령 허용") { Checked = _cfg.AllowClaude, CheckOnClick = true };
            // Every toggle is persisted immediately.
            _miClaude.CheckedChanged += (_, _) => { _cfg.AllowClaude = _miClaude.Checked; _cfg.Save(); };
            menu.Items.Add(_miClaude);

            _miAuto = new ToolStripMenuItem("윈도우 시작 시 자동 실행") { Checked = AutoStart.Get(), CheckOnClick = true };
            _miAuto.CheckedChanged += (_, _) => AutoStart.Set(_miAuto.Checked);
            menu.Items.Add(_miAuto);

            menu.Items.Add(SecureSetup.Installed() ? "관리자 승인 창 원격 조작: 켜짐 (다시 설치)" : "관리자 승인 창도 원격으로 보기 (한 번 설치)", null, (s, _) =>
            {
                bool ok = SecureSetup.RequestInstall();
                ((ToolStripItem)s!).Text = ok ? "관리자 승인 창 원격 조작: 켜짐 (다시 설치)" : "관리자 승인 창도 원격으로 보기 (한 번 설치)";
                Tip(ok ? "설치 완료 · 이제 관리자 승인 창·잠금 화면도 휴대폰에서 보여요" : "설치가 취소됐어요");
            });
            menu.Items.Add("관리자 권한으로 다시 실행", null, (_, _) => RunAsAdmin());
            menu.Items.Add("접속 키 새로 만들기 (기존 링크 끊기)", null, (_, _) => NewKey());
            menu.Items.Add("기록 폴더 열기", null, (_, _) =>
            {
                try { Process.Start("explorer.exe", Config.Dir); } catch { }
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("종료", null, (_, _) => Quit());

            _icon = new NotifyIcon
            {
                Icon = AppIcon.Get(),
                Text = "TelveNex",
                Visible = true,
                ContextMenuStrip = menu
            };
            _icon.DoubleClick += (_, _) => ShowForm();

            // StatusChanged can fire off the UI thread, so it is marshalled; the catch covers
            // calls that arrive after the handle is gone during exit.
            _host.StatusChanged += () => { try { _ui.BeginInvoke(new Action(UpdateStatus)); } catch { } };

            // 이미 실행 중인 인스턴스가 있으면 창을 띄우도록 신호를 주고 종료할 때 쓰는 이벤트
            _showEv = new EventWaitHandle(false, EventResetMode.AutoReset, "TelveNex_Show_v1");
            // Each Set on the named event from a second launch shows the window once (AutoReset).
            // As a background thread, this loop never keeps the process alive.
            new Thread(() =>
            {
                while (true)
                {
                    _showEv.WaitOne();
                    try { _ui.BeginInvoke(new Action(ShowForm)); } catch { }
                }
            }) {
                IsBackground = true
            }.Start();

            _timer = new System.Windows.Forms.Timer { Interval = 2000 };
            // ES_CONTINUOUS holds the state until the next call. Re-asserting every 2 s means the
            // display flag drops within about 2 s after the last viewer leaves.
            _timer.Tick += (_, _) =>
            {
                // 항상 잠자기 방지, 원격으로 보는 사람이 있으면 화면도 켜진 채 유지
                uint flags = Native.ES_CONTINUOUS | Native.ES_SYSTEM_REQUIRED;
                if (_host.Viewers > 0) flags |= Native.ES_DISPLAY_REQUIRED;
                Native.SetThreadExecutionState(flags);
                UpdateStatus();
            };
            _timer.Start();

            // FirstRunDone is set only when the window is actually shown.
            if (showWindow) { ShowForm(); _cfg.FirstRunDone = true; _cfg.Save(); }
            else Tip("TelveNex 실행 중 · 휴대폰에서 바로 접속할 수 있어요");
        }

        private void Tip(string s)
        {
            try { _icon.ShowBalloonTip(2500, "TelveNex", s, ToolTipIcon.None); } catch { }
        }

        private void UpdateStatus()
        {
            string s = _host.Status;
            _miStatus.Text = "● " + s;
            var t = "TelveNex · " + s;
            // Tray text is capped at 63 characters; a 70-character string keeps its first 63.
            _icon.Text = t.Length > 63 ? t[..63] : t;
            _form?.SetStatus(s, _host.Connected);
        }

        private void ShowForm()
        {
            if (_form == null || _form.IsDisposed)
            {
                _form = new MainForm(_cfg);
                // The reference is cleared only on a real close; a hidden form is reused by
                // ShowForm.
                _form.FormClosed += (_, _) => _form = null;
            }
            _form.Show();
            // Show alone does not restore a minimized window.
            _form.WindowState = FormWindowState.Normal;
            _form.Activate();
            UpdateStatus();
        }

        private void Rename()
        {
            var v = InputBox.Show("PC 이름", "휴대폰에 표시될 PC 이름", _cfg.Name);
            // Null (cancelled) or blank input leaves the name unchanged.
            if (string.IsNullOrWhiteSpace(v)) return;
            _cfg.Name = v.Trim(); _cfg.Save();
            // Reconnect so phones see the new name.
            _host.Reconnect();
            _form?.Refresh(_cfg);
        }

        private void NewKey()
        {
            var r = MessageBox.Show("새 접속 키를 만들면 지금까지 등록한 휴대폰은 다시 QR을 찍어야 해요.\n계속할까요?",
                "TelveNex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return;
            // The key is saved before Reconnect so the host connects with the new key.
            _cfg.Key = Config.NewKey(); _cfg.Save();
            _host.Reconnect();
            // A newly created form already draws the new link; Refresh covers a form that already
            // existed.
            ShowForm(); _form?.Refresh(_cfg);
        }

        private void RunAsAdmin()
        {
            try
            {
                // The single-instance mutex is released first so the elevated copy can take it.
                Program.ReleaseMutex();
                var psi = new ProcessStartInfo(Application.ExecutablePath, "--tray --noinstall")
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                Process.Start(psi);
                Quit();
            }
            catch { Tip("관리자 실행이 취소됐어요"); Application.Restart(); }
        }

        private void Quit()
        {
            // The display is restored and the icon hidden before Environment.Exit, which also ends
            // the waiting background thread.
            Display.Restore();
            // The icon is hidden before disposal so no stale tray icon is left behind.
            _icon.Visible = false;
            _icon.Dispose();
            Environment.Exit(0);
        }
    }

    // ───────── 안내/설정 창 ─────────
    internal sealed class MainForm : Form
    {
        private Config _cfg;
        private readonly PictureBox _qr = new();
        private readonly Label _name = new();
        private readonly Label _status = new();
        private readonly Label _link = new();
        private readonly Label _pcid = new();
        private readonly Label _hint = new();
        private readonly Panel _dot = new();

        static readonly Color Bg = Color.FromArgb(0, 0, 0);
        static readonly Color Panel2 = Color.FromArgb(18, 18, 22);
        static readonly Color Dim = Color.FromArgb(140, 140, 150);

        public MainForm(Config cfg)
        {
            _cfg = cfg;
            Text = "TelveNex";
            Icon = AppIcon.Get();
            BackColor = Bg; ForeColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(420, 640);
            Font = new Font("맑은 고딕", 10f);

            // 헤더
            var title = new Label { Text = "TelveNex", Font = new Font("맑은 고딕", 18f, FontStyle.Bold), AutoSize = true, Location = new Point(28, 24) };
            var sub = new Label { Text = "휴대폰 카메라로 QR을 찍으면 바로 연결돼요", ForeColor = Dim, AutoSize = true, Location = new Point(30, 66) };
            _dot.Size = new Size(10, 10); _dot.Location = new Point(30, 104);
            _dot.BackColor = Color.Gray;
            _status.AutoSize = true; _status.Location = new Point(46, 98);
            _status.ForeColor = Color.FromArgb(220, 220, 226);

            // QR 영역 (흰 배경 + 패딩 — 스마트폰 카메라 인식 안정)
            var qrPanel = new Panel { BackColor = Color.White, Size = new Size(300, 300), Location = new Point(60, 136) };
            _qr.SizeMode = PictureBoxSizeMode.Zoom;
            _qr.Dock = DockStyle.Fill; _qr.BackColor = Color.White;
            qrPanel.Padding = new Padding(10);
            qrPanel.Controls.Add(_qr);

            _name.Font = new Font("맑은 고딕", 13f, FontStyle.Bold);
            _name.AutoSize = false; _name.TextAlign = ContentAlignment.MiddleCenter;
            _name.Size = new Size(420, 30); _name.Location = new Point(0, 448);
            _pcid.ForeColor = Dim; _pcid.AutoSize = false; _pcid.TextAlign = ContentAlignment.MiddleCenter;
            _pcid.Size = new Size(420, 22); _pcid.Location = new Point(0, 478);
            _pcid.Font = new Font("맑은 고딕", 9f);

            var copyBtn = MakeBtn("접속 링크 복사", true);
            copyBtn.Location = new Point(30, 512); copyBtn.Size = new Size(176, 46);
            copyBtn.Click += (_, _) => { Clipboard.SetText(_cfg.Link); copyBtn.Text = "복사했어요 ✓"; };
            var closeBtn = MakeBtn("창 닫기 (계속 실행)", false);
            closeBtn.Location = new Point(214, 512); closeBtn.Size = new Size(176, 46);
            closeBtn.Click += (_, _) => Hide();

            _hint.Text = "창을 닫아도 오른쪽 아래 작업표시줄에서 계속 실행돼요.\n접속 링크는 비밀번호와 같으니 다른 사람에게 보내지 마세요.";
            _hint.ForeColor = Color.FromArgb(95, 95, 104); _hint.Font = new Font("맑은 고딕", 8.5f);
            _hint.AutoSize = false; _hint.Size = new Size(380, 44); _hint.Location = new Point(20, 576);
            _hint.TextAlign = ContentAlignment.TopCenter;

            Controls.AddRange(new Control[] { title, sub, _dot, _status, qrPanel, _name, _pcid, copyBtn, closeBtn, _hint });

            Refresh(cfg);

            // 창 닫기(X)는 숨기기로 처리 — 앱은 트레이에서 계속 실행
            FormClosing += (_, e) =>
            {
                // Only a user close is turned into Hide. Shutdown or Application exit still closes
                // the form, which fires FormClosed and clears _form.
                if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
            };
        }

        private static Button MakeBtn(string t, bool primary)
        {
            var b = new Button { Text = t, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            b.BackColor = primary ? Color.White : Color.FromArgb(22, 22, 26);
            b.ForeColor = primary ? Color.Black : Color.White;
            b.Font = new Font("맑은 고딕", 10f, FontStyle.Bold);
            b.FlatAppearance.BorderSize = primary ? 0 : 1;
            b.FlatAppearance.BorderColor = Color.FromArgb(50, 50, 58);
            return b;
        }

        public void Refresh(Config cfg)
        {
            _cfg = cfg;
            _name.Text = cfg.Name;
            _pcid.Text = "Claude용 PC ID: " + cfg.PcId;
            try
            {
                using var gen = new QRCoder.QRCodeGenerator();
                using var data = gen.CreateQrCode(cfg.Link, QRCoder.QRCodeGenerator.ECCLevel.M);
                var png = new QRCoder.PngByteQRCode(data);
                // 10 pixels per module, with the quiet zone drawn. The panel's padding adds a
                // further white margin for camera scanning.
                byte[] bytes = png.GetGraphic(10, true);
                // The previous QR image is disposed before it is replaced, so each refresh does
                // not leak one.
                _qr.Image?.Dispose();
                // The stream is left open because an Image loaded from a stream needs it for the
                // image's whole lifetime.
                var ms = new MemoryStream(bytes);
                _qr.Image = Image.FromStream(ms);
            }
            catch (Exception ex) { Log.W("qr: " + ex.Message); }
        }

        public void SetStatus(string s, bool connected)
        {
            // Guards status updates that reach a form which has already been disposed.
            if (IsDisposed) return;
            _status.Text = s;
            // Green when connected, amber otherwise.
            _dot.BackColor = connected ? Color.FromArgb(47, 212, 122) : Color.FromArgb(255, 176, 32);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // 상태 점 둥글게
            using var p = new GraphicsPath();
            // The Region clips the panel to a circle and is rebuilt on each paint from the dot's
            // current size.
            p.AddEllipse(0, 0, _dot.Width, _dot.Height);
            _dot.Region = new Region(p);
        }
    }

    internal static class InputBox
    {
        public static string? Show(string title, string prompt, string value)
        {
            using var f = new Form
            {
                Text = title, BackColor = Color.Black, ForeColor = Color.White,
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(360, 150), MaximizeBox = false, MinimizeBox = false,
                Font = new Font("맑은 고딕", 10f), AutoScaleMode = AutoScaleMode.Dpi
            };
            var lbl = new Label { Text = prompt, AutoSize = true, Location = new Point(16, 16) };
            var tb = new TextBox { Text = value, Location = new Point(16, 44), Width = 328,
                BackColor = Color.FromArgb(20, 20, 24), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            var ok = new Button { Text = "확인", DialogResult = DialogResult.OK, Location = new Point(164, 96), Size = new Size(86, 36), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.Black };
            var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Location = new Point(258, 96), Size = new Size(86, 36), FlatStyle = FlatStyle.Flat };
            f.Controls.AddRange(new Control[] { lbl, tb, ok, cancel });
            f.AcceptButton = ok; f.CancelButton = cancel;
            // Returns null on Cancel, Esc or closing the dialog; otherwise the raw, untrimmed
            // text.
            return f.ShowDialog() == DialogResult.OK ? tb.Text : null;
        }
    }

    internal static class AppIcon
    {
        private static Icon? _icon;
        public static Icon Get()
        {
            if (_icon != null) return _icon;
            try
            {
                var asm = typeof(AppIcon).Assembly;
                using var s = asm.GetManifestResourceStream("TelveNex.app.ico");
                if (s != null) _icon = new Icon(s);
            }
            catch { }
            // Both the loaded icon and the fallback are cached, so a missing or unreadable
            // resource is only tried once.
            return _icon ??= SystemIcons.Application;
        }
    }
}
