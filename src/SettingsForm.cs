/*
 * Builds a four-tab settings dialog. Its controls are filled from app.cfg when the form is
 * constructed, and the values are written back only when Save runs. The nested Page helper places
 * controls top to bottom on each tab by moving a y cursor down, so the order of calls inside each
 * Build method fixes the layout. While the dialog is open, a one-second timer keeps three status
 * labels current by calling status delegates on app. Save first checks the pin and port, then
 * notes which groups of settings differ from the stored ones, stores everything, and restarts only
 * the affected parts.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Garrario {
    // 개인 설정 창 — 기본/찾기/연결/정보 네 판으로 나눠요.
    // 창이 짧고 길어지지 않고, 판만 바꿔서 큰 창 없이 골라요.
    internal sealed class SettingsForm : Form {
        readonly App app;
        TextBox name, pin, port, excl, manual, hot, cdirs;
        CheckBox autostart, hotkeyOn, web, hidden, usb, net, content, pubBlock, relay, autoUpd;
        ComboBox theme;
        Label contentSt, relaySt, updSt;
        /// <summary>
        /// Hold the hotkey being edited. They start from the stored values and reach app.cfg only
        /// in Save, so closing without saving drops any change.
        /// </summary>
        int hotMods, hotKey;
        readonly TabControl tabs = new TabControl();

        public SettingsForm(App app) {
            this.app = app;
            Text = "찾아줌 설정"; Icon = app.AppIcon();
            BackColor = T.Bg; ForeColor = T.Fg; Font = T.Body;
            // Sizes come from T.D calls rather than Windows Forms auto scaling.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            W = T.D(640);
            hotMods = app.cfg.hotMods; hotKey = app.cfg.hotKey;

            // The tab control has a fixed height of 560 units, and each page scrolls through
            // AutoScroll when its content runs longer.
            tabs.Bounds = new Rectangle(T.D(12), T.D(12), W - T.D(24), T.D(560));
            tabs.Font = T.Body; tabs.Padding = new Point(T.D(14), T.D(6));
            Controls.Add(tabs);
            T.ThemeTabs(tabs);

            // Build order sets the tab order, and Save relies on the connection tab being index 2
            // when it jumps there to show an error.
            BuildBasic(); BuildFind(); BuildNet(); BuildInfo();

            var save = new Button { Text = "저장" }; MainForm.StyleBtn(save, true);
            // The buttons are placed from the right edge and below the tabs, and the client height
            // is taken from the save button, so moving the tabs moves everything under them.
            save.Location = new Point(W - T.D(24) - save.Width, tabs.Bottom + T.D(12));
            var cancel = new Button { Text = "닫기" }; MainForm.StyleBtn(cancel, false);
            cancel.Location = new Point(save.Left - T.D(10) - cancel.Width, save.Top);
            cancel.DialogResult = DialogResult.Cancel;
            save.Click += (s, e) => Save();
            Controls.Add(save); Controls.Add(cancel);
            // Cancel carries DialogResult.Cancel and is the CancelButton, so Escape closes the
            // dialog without touching any setting.
            CancelButton = cancel;
            ClientSize = new Size(W, save.Bottom + T.D(16));

            HandleCreated += (s, e) => { T.DarkTitle(this); T.Paint(this); };

            // 켜진 채로 지키고 있을 때 — 지금 바뀌는 상태가 멈춰 보이지 않게
            var tick = new Timer { Interval = 1000 };
            // Ticks on the UI thread, and it is stopped and disposed when the form closes, so it
            // never ticks against a closed form.
            tick.Tick += (s, e) => RefreshStatus();
            tick.Start();
            FormClosed += delegate { tick.Stop(); tick.Dispose(); };
            // Called once right away, so the labels are filled before the first tick a second
            // later.
            RefreshStatus();
        }

        // ---------- 판 만들기 도우미 ----------
        int W;
        /// <summary>
        /// Wraps one TabPage with a layout cursor: x is the left margin, y the top of the next row,
        /// and cw is the width used by notes and boxes, which is the page width minus both margins
        /// and another 30 units. Each helper adds its control at (x, y) and moves y down by a fixed
        /// height, so callers only choose the order.
        /// </summary>
        sealed class Page {
            public TabPage p; public int y, x, cw;
            public Page(TabControl t, string title, int width) {
                p = new TabPage(title); p.BackColor = T.Bg; p.ForeColor = T.Fg; p.AutoScroll = true;
                t.TabPages.Add(p);
                x = T.D(16); y = T.D(16); cw = width - x * 2 - T.D(30);
            }
            public Label Head(string s) {
                var l = new Label { Text = s, Font = T.Title, ForeColor = T.Fg, AutoSize = true };
                l.Location = new Point(x, y); p.Controls.Add(l); y += T.D(32); return l;
            }
            public Label Note(string s, int lines) {
                var l = new Label { Text = s, Font = T.Small, ForeColor = T.Sub,
                    AutoSize = false, Location = new Point(x, y), Size = new Size(cw, T.D(18 * lines + 4)) };
                l.UseMnemonic = false; p.Controls.Add(l);
                y += T.D(18 * lines + 8); return l;
            }
            public CheckBox Check(string s, bool v) {
                var c = new CheckBox { Text = s, Checked = v, AutoSize = true, ForeColor = T.Fg, Location = new Point(x, y) };
                p.Controls.Add(c); y += T.D(30); return c;
            }
            /// <summary>
            /// The label sits 5 units lower to line up with the text box, which starts 140 units
            /// right of the margin; BuildBasic repeats these offsets by hand for the theme list.
            /// </summary>
            public TextBox Field(string label, int w, string v) {
                var l = new Label { Text = label, AutoSize = true, ForeColor = T.Fg, Location = new Point(x, y + T.D(5)) };
                p.Controls.Add(l);
                var t = new TextBox { Location = new Point(x + T.D(140), y), Width = w, Text = v };
                p.Controls.Add(t); y += T.D(38); return t;
            }
            public TextBox Box(int h, string v) {
                var t = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical,
                    Location = new Point(x, y), Size = new Size(cw, h), Text = v };
                p.Controls.Add(t); y += h + T.D(6); return t;
            }
            public Button Btn(string s, int w, EventHandler click) {
                var b = new Button { Text = s }; MainForm.StyleBtn(b, false);
                b.Size = new Size(w, T.D(32)); b.Location = new Point(x, y);
                b.Click += click; p.Controls.Add(b); y += T.D(40); return b;
            }
            public void Gap(int g) { y += T.D(g); }
        }

        void BuildBasic() {
            var pg = new Page(tabs, "기본", W);
            pg.Head("이 기기");
            name = pg.Field("기기 이름", T.D(300), app.cfg.name);
            autostart = pg.Check("윈도우 켤 때 같이 켜기 (새 파일도 바로 찾게 지켜봄)", app.cfg.autostart);

            pg.Gap(6);
            pg.Head("부르는 단축키");
            hotkeyOn = pg.Check("단축키로 어디서든 부르기", app.cfg.hotkey);
            hot = pg.Field("단축키", T.D(200), MainForm.HotkeyText(hotMods, hotKey));
            hot.ReadOnly = true; hot.BackColor = T.Dark ? T.Soft : Color.White; hot.Cursor = Cursors.Hand;
            // Captures a key combination instead of typing. SuppressKeyPress keeps the key from
            // being handled as input, and a press of a modifier alone is ignored until a real key
            // comes with it.
            hot.KeyDown += (s, e) => {
                e.SuppressKeyPress = true;
                Keys k = e.KeyCode;
                if (k == Keys.ControlKey || k == Keys.Menu || k == Keys.ShiftKey || k == Keys.LWin || k == Keys.RWin) return;
                // Modifier bits are Ctrl 2, Alt 1 and Shift 4. Ctrl+Shift+Space gives 6 and is
                // accepted; Shift+F gives 4 and is refused below, as is a key with no modifier.
                int m = (e.Control ? 2 : 0) | (e.Alt ? 1 : 0) | (e.Shift ? 4 : 0);
                if (m == 0 || m == 4) {                       // 기호 키만으로는 잡히지 않게 — Ctrl·Alt가 들어가야 해요
                    hot.Text = "Ctrl·Alt 와 함께 눌러 주세요";
                    return;
                }
                // Only an accepted combination overwrites hotMods and hotKey, so after a refused
                // press the earlier choice is kept, even though the box shows the hint.
                hotMods = m; hotKey = (int)k;
                hot.Text = MainForm.HotkeyText(hotMods, hotKey);
            };
            pg.Note("칸을 누르고 원하는 키를 함께 누르세요 (예: Ctrl+Alt+F, Ctrl+Shift+Space). 다른 프로그램이 쓰는 키면 저장할 때 알려 드려요.", 2);

            pg.Gap(6);
            pg.Head("화면");
            var tl = new Label { Text = "화면 색", AutoSize = true, ForeColor = T.Fg, Location = new Point(pg.x, pg.y + T.D(5)) };
            pg.p.Controls.Add(tl);
            // Built by hand because Page has no helper for a list, so pg.y has to be moved on
            // manually afterwards.
            theme = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(pg.x + T.D(140), pg.y), Width = T.D(200) };
            theme.Items.AddRange(new object[] { "윈도우 설정 따라", "밝게", "어둡게" });
            // Maps the stored theme text to the list: "light" is 1, "dark" is 2, and any other
            // value, including "auto", selects following Windows.
            theme.SelectedIndex = app.cfg.theme == "light" ? 1 : app.cfg.theme == "dark" ? 2 : 0;
            pg.p.Controls.Add(theme);
            pg.y += T.D(38);
            hidden = pg.Check("숨김·시스템 파일도 보이기", app.cfg.showHidden);
        }

        void BuildFind() {
            var pg = new Page(tabs, "찾기", W);
            pg.Head("찾을 드라이브");
            pg.Note("내 PC 의 모든 하드(C·D 등)는 늘 찾아요.", 1);
            usb = pg.Check("USB·외장 하드도 찾기 (꽂으면 바로 더하고, 빼면 바로 빼요)", app.cfg.usbDrives);
            net = pg.Check("네트워크 드라이브(NAS·공유 폴더)도 찾기 — 처음 목록 만들 때 느릴 수 있어요", app.cfg.netDrives);

            pg.Gap(6);
            pg.Head("빼고 찾을 폴더");
            // Shown one folder per line and read back through Lines, which trims and drops blank
            // and repeated lines.
            excl = pg.Box(T.D(96), string.Join("\r\n", app.cfg.excludes));
            pg.Note("한 줄에 하나. 이름만 쓰면(node_modules) 어디에 있든 빼고, 경로(C:\\Windows)는 그 폴더만 빼요. 바꾸면 목록을 다시 만들어요.", 2);
            // Asks the indexer for a rescan at once, independent of Save, and disables itself; it
            // stays disabled while this dialog is open.
            pg.Btn("목록 지금 다시 만들기", T.D(190), delegate(object s, EventArgs e) {
                app.idx.RequestRescan(); ((Button)s).Text = "다시 만드는 중…"; ((Button)s).Enabled = false;
            });
            pg.Gap(4);
            pg.Head("문서 내용까지 찾기");
            content = pg.Check("아래 폴더의 문서는 안의 글까지 찾기 (한글·워드·엑셀·PPT·PDF·글 파일)", app.cfg.contentOn);
            cdirs = pg.Box(T.D(76), string.Join("\r\n", app.cfg.contentDirs));
            pg.Note("한 줄에 폴더 하나. 검색 칸에 ‘내용:견적서’ 처럼 쓰거나, 아래쪽 ‘내용까지’ 를 켜면 이름과 내용을 함께 찾아요.", 2);
            // Left empty here and filled by RefreshStatus; relaySt and updSt work the same way.
            contentSt = pg.Note("", 1);
        }

        void BuildNet() {
            var pg = new Page(tabs, "연결", W);
            pg.Head("같은 와이파이 (휴대폰·노트북)");
            web = pg.Check("연결 켜기", app.cfg.web);
            pubBlock = pg.Check("카페·공항 같은 공용 와이파이에서는 저절로 막기", app.cfg.publicBlock);
            pin = pg.Field("연결 암호", T.D(120), app.cfg.pin);
            pin.MaxLength = 6; pin.Font = T.F(12, true);
            var np = new Button { Text = "새로 만들기" }; MainForm.StyleBtn(np, false);
            np.Size = new Size(T.D(110), T.D(30)); np.Location = new Point(pin.Right + T.D(10), pin.Top - T.D(1));
            // Changes only the text box; the new pin is checked and stored only by Save.
            np.Click += (s, e) => pin.Text = Settings.NewPin();
            pg.p.Controls.Add(np);
            pg.Note("모든 기기의 연결 암호를 똑같이 맞추면 서로 저절로 이어져요. 바꾸면 휴대폰은 다시 연결해야 해요.", 2);
            port = pg.Field("포트", T.D(80), app.cfg.port.ToString());
            manual = pg.Field("주소로 연결", T.D(300), string.Join(", ", app.cfg.manualPeers));
            pg.Note("저절로 안 보이는 PC 는 그 PC 의 주소(예: 192.168.0.12)를 쉼표로 넣어 주세요.", 1);

            pg.Gap(6);
            pg.Head("바깥에서 연결 (LTE·회사·카페)");
            relay = pg.Check("바깥에서도 휴대폰으로 이 PC 찾기 (relay.example 중계, 주고받는 길은 암호화)", app.cfg.relayOn);
            pg.Note("켜면 ‘휴대폰·노트북 연결’ 창에 바깥용 QR 이 생겨요. 바깥용 열쇠는 기기마다 따로이고 언제든 끊을 수 있어요.", 2);
            relaySt = pg.Note("", 1);
        }

        void BuildInfo() {
            var pg = new Page(tabs, "정보", W);
            pg.Head("찾아줌 " + App.Version);
            autoUpd = pg.Check("새 버전이 나오면 미리 받아 두기 (누르면 바로 바뀌고, 안 눌러도 다음에 켤 때 바뀌어요)", app.cfg.autoUpdate);
            pg.Btn("지금 새 판 확인", T.D(160), delegate(object s, EventArgs e) {
                // Passes true to the update check delegate when one is set, otherwise the button
                // does nothing; progress shows in updSt through the timer.
                if (app.checkUpdate != null) app.checkUpdate(true);
            });
            updSt = pg.Note("", 2);

            pg.Gap(6);
            pg.Head("기록");
            pg.Btn("최근 검색 기록 지우기", T.D(190), delegate(object s, EventArgs e) {
                // Clears and saves at once, without waiting for Save, so leaving with Cancel still
                // keeps the history cleared.
                app.cfg.history.Clear(); app.cfg.Save(); ((Button)s).Text = "지웠어요";
            });
            pg.Btn("문제 기록(log) 폴더 열기", T.D(190), delegate {
                // The folder path is quoted so spaces survive, and any failure starting explorer
                // is ignored.
                try { Process.Start("explorer.exe", "\"" + Settings.Dir + "\""); } catch { }
            });
            pg.Gap(6);
            pg.Note("설정·목록 위치: " + Settings.Dir, 1);
            pg.Note("프로그램 위치: " + (app.home ?? ""), 1);
        }

        void RefreshStatus() {
            // Each label is updated only when both the label and its delegate exist; a missing
            // delegate leaves the label empty.
            if (contentSt != null && app.contentStatus != null) contentSt.Text = app.contentStatus();
            if (relaySt != null && app.relayStatus != null) relaySt.Text = app.relayStatus();
            if (updSt != null && app.updateStatus != null) updSt.Text = app.updateStatus();
        }

        void Save() {
            string newPin = pin.Text.Trim();
            // The pin must be exactly six characters between '0' and '9'. IsDigits checks only
            // that ASCII range, so full-width digits are refused.
            if (newPin.Length != 6 || !IsDigits(newPin)) {
                tabs.SelectedIndex = 2; MessageBox.Show(this, "연결 암호는 숫자 6자리로 넣어 주세요.", "찾아줌"); return;
            }
            int newPort;
            // "80" parses but is below 1024 and is refused, while "8080" passes. On either error
            // the dialog switches to the connection tab and stays open.
            if (!int.TryParse(port.Text.Trim(), out newPort) || newPort < 1024 || newPort > 65535) {
                tabs.SelectedIndex = 2; MessageBox.Show(this, "포트는 1024~65535 사이 숫자예요.", "찾아줌"); return;
            }
            Settings c = app.cfg;
            // Every change flag is computed before any field of c is overwritten, because each one
            // compares the form with the stored values. Computed after the assignments, all of
            // them would be false.
            bool netChanged = c.web != web.Checked || c.port != newPort || c.pin != newPin;
            var newEx = Lines(excl.Text);
            // Lists are compared by joining them with "|", so reordering lines also counts as a
            // change.
            bool exChanged = string.Join("|", newEx) != string.Join("|", c.excludes);
            bool driveChanged = c.usbDrives != usb.Checked || c.netDrives != net.Checked;
            var newCd = Lines(cdirs.Text);
            bool contentChanged = c.contentOn != content.Checked || string.Join("|", newCd) != string.Join("|", c.contentDirs);
            bool relayChanged = c.relayOn != relay.Checked;
            string newTheme = theme.SelectedIndex == 1 ? "light" : theme.SelectedIndex == 2 ? "dark" : "auto";
            bool themeChanged = newTheme != c.theme;

            // A blank name keeps the old one.
            c.name = name.Text.Trim().Length > 0 ? name.Text.Trim() : c.name;
            c.pin = newPin; c.port = newPort; c.web = web.Checked;
            c.autostart = autostart.Checked;
            c.hotkey = hotkeyOn.Checked; c.hotMods = hotMods; c.hotKey = hotKey;
            c.showHidden = hidden.Checked;
            c.excludes = newEx;
            c.usbDrives = usb.Checked; c.netDrives = net.Checked;
            c.contentOn = content.Checked; c.contentDirs = newCd;
            c.publicBlock = pubBlock.Checked;
            c.relayOn = relay.Checked;
            c.autoUpdate = autoUpd.Checked;
            c.theme = newTheme;
            c.manualPeers = new List<string>();
            // Peers may be split by commas, spaces or semicolons. Empty pieces are dropped, but
            // repeats are kept.
            foreach (string m in manual.Text.Split(new[] { ',', ' ', ';' })) if (m.Trim().Length > 0) c.manualPeers.Add(m.Trim());
            // Saved before any restart below, so app.Restart never runs with the new values held
            // only in memory.
            c.Save();
            app.ApplyAutostart();
            Indexer.IncludeRemovable = c.usbDrives;
            Indexer.IncludeNetwork = c.netDrives;
            if (netChanged) app.net.RestartHttp();
            // Rescans when the exclusions change, or when a drive option changes and network
            // drives are now on. Changing only the USB option, or turning network drives off, does
            // not rescan here, although the Indexer flags above are already set.
            if (exChanged || (driveChanged && c.netDrives)) app.idx.RequestRescan();
            if (contentChanged && app.contentChanged != null) app.contentChanged();
            if (relayChanged && app.relayChanged != null) app.relayChanged();
            if (app.form != null) {
                // Registers the hotkey again on every save, changed or not, and warns when
                // app.form.hotkeyOk is false afterwards.
                app.form.ReHotkey();
                if (!app.form.hotkeyOk)
                    MessageBox.Show(this, MainForm.HotkeyText(hotMods, hotKey) + " 는 다른 프로그램이 쓰고 있어요. 다른 키로 바꿔 주세요.", "찾아줌");
            }

            // The theme takes effect only after a restart; answering No keeps the new value saved
            // for the next start.
            if (themeChanged && MessageBox.Show(this, "화면 색은 찾아줌을 다시 켜면 바뀌어요. 지금 다시 켤까요?", "찾아줌",
                    MessageBoxButtons.YesNo) == DialogResult.Yes) {
                // The dialog is closed before app.Restart is called.
                DialogResult = DialogResult.OK; Close(); app.Restart(); return;
            }
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// Splits on CRLF or LF, trims each line, skips empty ones and keeps only the first of
        /// repeated lines: "a\r\n a\n\nb\na" gives [a, b]. The repeat check is case-sensitive, so
        /// "A" and "a" both stay.
        /// </summary>
        static List<string> Lines(string s) {
            var outL = new List<string>();
            foreach (string line in s.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)) {
                string t = line.Trim(); if (t.Length > 0 && !outL.Contains(t)) outL.Add(t);
            }
            return outL;
        }
        static bool IsDigits(string s) { foreach (char ch in s) if (ch < '0' || ch > '9') return false; return true; }
    }
}
