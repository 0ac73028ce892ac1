/*
 * The main search window. The search box, the type chips (with counts), the period choice and the
 * "내용까지" toggle build a Query; Search.Run runs it on a snapshot of the index off the UI thread,
 * and a generation counter drops every result but the newest. Rows come lazily from the result's
 * own snapshot, merged by rank key with the files linked devices send back. An empty box shows the
 * QuickPanel start screen instead. Results show in a list or in the ThumbGrid, with the
 * PreviewPane on the right. The usual file actions (open, folder, big view, rename, copy, cut,
 * paste, drag out, CSV export) work on the selected rows. When the index changes the shown query
 * runs again and the rows are redrawn only if the result differs. The primary window also owns
 * the tray icon and the global hotkey; its close button only hides it, and ReallyExit ends the
 * program. The Test* members drive the same paths for the built-in UI test.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Garrario {
    /// <summary>
    /// The primary instance is built by the public two-argument constructor, and windows opened
    /// with Ctrl+N use the private three-argument one. Both read and write the shared app.cfg and
    /// subscribe to app.idx.Changed and ThumbCache.Ready. Search work runs on pool threads, and its
    /// results come back through BeginInvoke so that every field here is only changed on the UI
    /// thread.
    /// </summary>
    internal sealed class MainForm : Form {
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint key);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);

        readonly App app;
        /// <summary>
        /// primary is the window Program starts: it owns the tray icon and the hotkey. A window
        /// from Ctrl+N has neither and really closes.
        /// </summary>
        readonly bool primary;
        /// <summary>
        /// hideStart is consumed on the first SetVisibleCore call. exiting lets ReallyExit get past
        /// the hide-on-close rule in OnFormClosing. hotReg records whether hotkey id 1 is currently
        /// registered on this handle, so that only a registered key is unregistered.
        /// </summary>
        bool hideStart, exiting, hotReg;
        /// <summary>
        /// When testMode is set, Open, Launch, Big and Export skip anything that would start a
        /// process or show a dialog. NewWindow passes the flag on to the windows it opens.
        /// </summary>
        public bool testMode;
        /// <summary>
        /// This is true when the hotkey is turned off or when registration succeeded. It is false
        /// only when the user asked for a hotkey and RegisterHotKey failed or threw.
        /// </summary>
        public bool hotkeyOk = true;

        readonly TextBox box = new TextBox();
        readonly ComboBox daysBox = new ComboBox();
        readonly Button bView = new Button(), bPane = new Button(), bMenu = new Button();
        /// <summary>
        /// There is one chip per entry of Query.TypeKeys, and the chip's index is the value stored
        /// in type and passed to Query.Parse.
        /// </summary>
        readonly Button[] chips = new Button[Query.TypeKeys.Length];
        readonly Panel top = new Panel(), chipBar = new Panel(), bottom = new Panel(), body = new Panel(), upd = new Panel();
        readonly Label status = new Label(), updText = new Label();
        readonly CheckBox contentChk = new CheckBox();
        readonly QuickPanel quick = new QuickPanel();
        readonly ListView list = new ListView();
        readonly ThumbGrid grid = new ThumbGrid();
        readonly PreviewPane pane = new PreviewPane();
        readonly Splitter split = new Splitter();
        readonly ContextMenuStrip menu = new ContextMenuStrip();
        readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer();
        NotifyIcon icon;
        TextBox ren;

        /// <summary>
        /// DayVals and DayNames are parallel arrays. The combo box index picks the number of days,
        /// and 0 means no period limit.
        /// </summary>
        static readonly int[] DayVals = { 0, 1, 7, 30, 365 };
        static readonly string[] DayNames = { "언제든", "오늘", "일주일", "한 달", "일 년" };
        /// <summary>
        /// type is the selected chip index. days is the period value in days as taken from DayVals,
        /// not the combo box index.
        /// </summary>
        int type, days;
        /// <summary>
        /// noEvents is raised around any change made by code to the box, the combo box, the list
        /// size or the selection. The handlers check it and return, so those changes do not start a
        /// search or a pane refresh.
        /// </summary>
        bool quickOn, gridOn, paneShown, noEvents;
        /// <summary>
        /// lsel keeps a sorted copy of the list view's selected indices. Selected() can then read
        /// the selection without enumerating SelectedIndices on the virtual list each time.
        /// </summary>
        List<int> lsel = new List<int>();
        /// <summary>
        /// updSeen holds the last update version that showed the bar. The one-second tick therefore
        /// raises the bar once per version, and the bar stays hidden after "나중에".
        /// </summary>
        string updSeen;

        // ---------- 결과 ----------
        /// <summary>
        /// shown is the local result on screen and shownQ its query; order maps a display row to
        /// a result position (v >= 0) or to a linked device's item (-(v+1) in remote).
        /// </summary>
        Result shown; Query shownQ;
        /// <summary>
        /// While a result is applied, order starts as the identity 0..count-1. AskPeers may splice
        /// remote entries into it, and SortOrder may permute it.
        /// </summary>
        int[] order = new int[0];
        List<Item> remote = new List<Item>();
        /// <summary>
        /// gen increases on every Go, and any result or peer reply carrying an older number is
        /// dropped. redraws counts real row rebuilds, which the tests read. sortCol -1 means rank
        /// order. fresh marks a new search whose result has not been applied yet.
        /// </summary>
        int gen, redraws, sortCol = -1; bool sortDesc, fresh;
        /// <summary>
        /// lastSt and lastVer are the store and version of the snapshot the last search used. Live
        /// and TestPoll compare against them to skip re-runs when nothing changed. They are written
        /// from the worker thread.
        /// </summary>
        Store lastSt; int lastVer = -1;
        /// <summary>
        /// These handlers are kept in fields so that Dispose can unsubscribe exactly the same
        /// delegates from app.idx.Changed and the static ThumbCache.Ready.
        /// </summary>
        readonly Action onThumb, onIdx;

        public MainForm(App app, bool tray) : this(app, tray, true) { }

        /// <summary>
        /// The constructor builds the controls top to bottom, wires their events to Go, selection
        /// and action methods, and then subscribes to the index and thumbnail events. It ends on
        /// the QuickPanel start screen. tray becomes hideStart so the first show is suppressed.
        /// </summary>
        MainForm(App app, bool tray, bool primary) {
            this.app = app; this.primary = primary; hideStart = tray;
            Text = "찾아줌"; Icon = app.AppIcon();
            BackColor = T.Bg; ForeColor = T.Fg; Font = T.Body;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(T.D(1180), T.D(740)); MinimumSize = new Size(T.D(640), T.D(420));
            KeyPreview = true;

            // 위: 검색 칸, 기간, 보기 단추
            top.Dock = DockStyle.Top; top.Height = T.D(56); top.Padding = new Padding(T.D(14), T.D(12), T.D(14), T.D(6));
            box.Font = T.F(12f); box.BorderStyle = BorderStyle.FixedSingle;
            box.BackColor = T.Dark ? T.Soft : Color.White; box.ForeColor = T.Fg;
            // Every keystroke starts a new search. Earlier searches still in flight are not
            // cancelled one by one; the gen check drops them.
            box.TextChanged += (s, e) => { if (!noEvents) Go(false); };
            daysBox.DropDownStyle = ComboBoxStyle.DropDownList; daysBox.Items.AddRange(DayNames); daysBox.SelectedIndex = 0;
            // Math.Max guards against a SelectedIndex of -1 while the list is being refilled, so
            // DayVals is never indexed out of range.
            daysBox.SelectedIndexChanged += (s, e) => { days = DayVals[Math.Max(0, daysBox.SelectedIndex)]; if (!noEvents) Go(false); };
            bView.Text = "그림으로"; StyleBtn(bView, false); bView.Click += (s, e) => SetView(!gridOn);
            bPane.Text = "미리보기"; StyleBtn(bPane, false); bPane.Click += (s, e) => { app.cfg.paneOn = !app.cfg.paneOn; SaveCfg(); ShowPane(); };
            bMenu.Text = "⚙"; StyleBtn(bMenu, false); bMenu.Width = T.D(44);
            var winMenu = AppMenu(true); bMenu.Click += (s, e) => winMenu.Show(bMenu, new Point(0, bMenu.Height));
            top.Controls.AddRange(new Control[] { box, daysBox, bView, bPane, bMenu });
            top.Resize += (s, e) => LayTop();

            // 종류 단추 (개수는 결과와 함께)
            chipBar.Dock = DockStyle.Top; chipBar.Height = T.D(40);
            for (int i = 0; i < chips.Length; i++) {
                int k = i; var b = chips[i] = new Button(); b.Text = Query.TypeNames[i];
                StyleBtn(b, i == 0);
                b.Click += (s, e) => { SetType(k); Go(false); };
                chipBar.Controls.Add(b);
            }

            // 새 판 알림 띠
            upd.Dock = DockStyle.Top; upd.Height = T.D(44); upd.BackColor = T.AccSoft; upd.Visible = false;
            updText.ForeColor = T.Fg; updText.TextAlign = ContentAlignment.MiddleLeft; updText.Bounds = new Rectangle(T.D(14), 0, T.D(520), T.D(44));
            var bNow = new Button { Text = "지금 바꾸기" }; StyleBtn(bNow, true); bNow.Location = new Point(T.D(540), T.D(5));
            bNow.Click += (s, e) => UpdateNow();
            var bLater = new Button { Text = "나중에" }; StyleBtn(bLater, false); bLater.Location = new Point(bNow.Right + T.D(8), T.D(5));
            bLater.Click += (s, e) => HideUpd();
            upd.Controls.AddRange(new Control[] { updText, bNow, bLater });

            // 아래: 내용까지, 상태 줄
            bottom.Dock = DockStyle.Bottom; bottom.Height = T.D(30);
            contentChk.Text = "내용까지"; contentChk.AutoSize = true; contentChk.Dock = DockStyle.Left; contentChk.Padding = new Padding(T.D(14), 0, T.D(10), 0);
            contentChk.CheckedChanged += (s, e) => { if (!noEvents) Go(false); };
            status.ForeColor = T.Sub; status.Font = T.Small; status.AutoEllipsis = true; status.UseMnemonic = false;
            status.TextAlign = ContentAlignment.MiddleLeft; status.Dock = DockStyle.Fill;
            bottom.Controls.AddRange(new Control[] { status, contentChk });

            // 가운데: 단추판, 목록, 그림 칸
            body.Dock = DockStyle.Fill;
            quick.Dock = DockStyle.Fill; quick.BackColor = T.Bg;
            list.Dock = DockStyle.Fill; list.View = View.Details; list.VirtualMode = true; list.FullRowSelect = true;
            list.HideSelection = false; list.BorderStyle = BorderStyle.None; list.BackColor = T.Bg; list.ForeColor = T.Fg;
            list.Columns.Add("이름", T.D(300)); list.Columns.Add("위치", T.D(330));
            list.Columns.Add("크기", T.D(90), HorizontalAlignment.Right); list.Columns.Add("바뀐 날", T.D(130));
            // The image list holds no pictures. Its one-pixel-wide image size only sets the row
            // height, clamped to 16..256. TestView rebuilds it the same way when zooming.
            list.SmallImageList = new ImageList { ImageSize = new Size(1, Math.Max(16, Math.Min(256, app.cfg.listZoom))) };
            list.RetrieveVirtualItem += (s, e) => e.Item = Lvi(e.ItemIndex);
            // Clicking the sorted column again flips its direction. A new column starts ascending
            // for name and location (0, 1) and descending for size and date (2, 3).
            list.ColumnClick += (s, e) => Sort(e.Column, e.Column == sortCol ? !sortDesc : e.Column >= 2);
            list.SelectedIndexChanged += (s, e) => ListSel();
            list.VirtualItemsSelectionRangeChanged += (s, e) => ListSel();
            list.DoubleClick += (s, e) => Open(false);
            list.ItemDrag += (s, e) => DragFiles();
            list.MouseUp += (s, e) => { if (e.Button == MouseButtons.Right && Sel().Count > 0) menu.Show(list, e.Location); };
            // Ctrl plus wheel zooms by one step per notch in either direction, and ZoomBy clamps
            // the result.
            list.MouseWheel += (s, e) => { if ((ModifierKeys & Keys.Control) != 0) ZoomBy(e.Delta > 0 ? 1 : -1); };
            // The grid reads its cells through the same RowAt as the list view. Both therefore
            // follow order, including remote rows and the current sort.
            grid.Dock = DockStyle.Fill; grid.cell = app.cfg.gridZoom; grid.get = RowAt;
            grid.Highlights = () => shownQ == null ? new string[0] : shownQ.hl.ToArray();
            grid.Activate += i => Open(false);
            grid.SelChanged += SelChanged;
            grid.DragOut += DragFiles;
            grid.MenuAt += p => menu.Show(grid, p);
            grid.Zoom += ZoomBy;
            list.Visible = grid.Visible = false;
            body.Controls.AddRange(new Control[] { quick, list, grid });

            pane.Dock = DockStyle.Right; pane.Width = Math.Max(T.D(220), app.cfg.paneWidth);
            // A snippet is asked for only while a query is shown and the content search object
            // exists. Otherwise the pane receives null.
            pane.snippetFn = p => shownQ != null && app.content != null ? app.content.Snippet(p, shownQ) : null;
            pane.OpenReq += () => Open(false);
            pane.FolderReq += () => Open(true);
            pane.BigReq += () => Big();
            split.Dock = DockStyle.Right; split.Width = T.D(4); split.BackColor = T.Soft;
            // The pane width is saved on every splitter move, and it is read back at startup with
            // a floor of T.D(220).
            split.SplitterMoved += (s, e) => { app.cfg.paneWidth = pane.Width; SaveCfg(); };
            // Dock order: the last added control docks first.
            Controls.AddRange(new Control[] { body, split, pane, bottom, upd, chipBar, top });

            Add(menu, "열기", () => Open(false)); Add(menu, "폴더 열기", () => Open(true)); Add(menu, "크게 보기", Big);
            menu.Items.Add(new ToolStripSeparator());
            Add(menu, "복사", () => Copy(false)); Add(menu, "잘라내기", () => Copy(true)); Add(menu, "붙여넣기", Paste);
            Add(menu, "이름 바꾸기", StartRename); Add(menu, "경로 복사", CopyPath);
            menu.Items.Add(new ToolStripSeparator());
            Add(menu, "목록 내보내기", () => Export(null));

            // Only the primary window creates a tray icon. Its menu is built with window=false, so
            // it starts with an "열기" item that calls ShowFront.
            if (primary) {
                icon = new NotifyIcon { Icon = app.AppIcon(), Text = "찾아줌", ContextMenuStrip = AppMenu(false), Visible = true };
                icon.DoubleClick += (s, e) => ShowFront();
            }
            // 색인이 바뀌면(타이머 스레드) 화면 스레드에서 다시 찾는다 — 여기서 예외가 나면 색인 일이 멈춘다
            onIdx = () => { try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(Live)); } catch { } };
            // Thumbnail arrivals repaint the grid only while it is shown. The list view does not
            // draw thumbnails, so it ignores them.
            onThumb = () => { try { if (gridOn && !IsDisposed && IsHandleCreated) BeginInvoke(new Action(grid.Invalidate)); } catch { } };
            app.idx.Changed += onIdx;
            ThumbCache.Ready += onThumb;
            // Once a second, the timer polls app.updateFound for the update bar and rebuilds the
            // status line, so the index phase and count shown stay current.
            tick.Interval = 1000; tick.Tick += (s, e) => { CheckUpd(app.updateFound); ShowStatus(); }; tick.Start();
            LayTop();
            ShowQuick();
            // A tray start creates the handle right away, even though the window stays hidden.
            // OnHandleCreated then registers the hotkey, and the BeginInvoke calls from worker
            // threads have a target.
            if (hideStart) CreateHandle();
        }

        // ---------- 모양 ----------
        public static void StyleBtn(Button b, bool primary) {
            // StyleBtn restyles a button in place, and it is called again whenever a chip changes
            // between selected and unselected. The primary style has no border and uses the accent
            // fill.
            b.FlatStyle = FlatStyle.Flat; b.UseVisualStyleBackColor = false; b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderSize = primary ? 0 : 1; b.FlatAppearance.BorderColor = T.Line;
            b.BackColor = primary ? T.Acc : T.Bg; b.ForeColor = primary ? Color.White : T.Fg; b.Font = T.Body;
            // The width is the larger of T.D(88) and the text width plus T.D(28), so a short label
            // still gets a button of usable size.
            b.Size = new Size(Math.Max(T.D(88), TextRenderer.MeasureText(b.Text ?? "", T.Body).Width + T.D(28)), T.D(36));
        }

        public static string HotkeyText(int mods, int key) {
            var s = new List<string>();
            // The bits read here are Win32 hotkey modifier bits (1 Alt, 2 Ctrl, 4 Shift), but the
            // text lists them in Ctrl, Alt, Shift order. For example, mods 3 with Keys.F gives
            // "Ctrl+Alt+F".
            if ((mods & 2) != 0) s.Add("Ctrl"); if ((mods & 1) != 0) s.Add("Alt"); if ((mods & 4) != 0) s.Add("Shift");
            s.Add(((Keys)key).ToString());
            return string.Join("+", s);
        }

        static void Add(ContextMenuStrip m, string text, Action a) { m.Items.Add(text, null, (s, e) => a()); }

        // 알림 영역·⚙ 메뉴: 열기 / 연결 / 설정 / 끝내기
        ContextMenuStrip AppMenu(bool window) {
            var m = new ContextMenuStrip();
            // The ⚙ menu (window=true) leaves out "열기", because that window is already open.
            if (!window) Add(m, "열기", ShowFront);
            Add(m, "새 창", () => NewWindow());
            if (app.relay != null) Add(m, "연결", () => { using (var f = new ConnectForm(app)) f.ShowDialog(this); });
            // After the settings dialog closes with OK, the current query is run again, so changes
            // such as showHidden or contentOn take effect on screen.
            Add(m, "설정", () => { using (var f = new SettingsForm(app)) if (f.ShowDialog(this) == DialogResult.OK) Go(false); });
            // Only the primary window offers "끝내기". Secondary windows end through their normal
            // close button.
            if (primary) Add(m, "끝내기", ReallyExit);
            return m;
        }

        void LayTop() {
            // The top bar is laid out right to left from the right edge: menu, pane, view, period,
            // each with an 8 to 10 px gap. The search box takes whatever width is left, but never
            // less than T.D(100).
            int h = T.D(36), y = T.D(10), r = top.Width - T.D(14);
            bMenu.Bounds = new Rectangle(r - T.D(44), y, T.D(44), h); r = bMenu.Left - T.D(8);
            bPane.Location = new Point(r - bPane.Width, y); r = bPane.Left - T.D(8);
            bView.Location = new Point(r - bView.Width, y); r = bView.Left - T.D(8);
            daysBox.Bounds = new Rectangle(r - T.D(100), y + T.D(5), T.D(100), h); r = daysBox.Left - T.D(10);
            box.Bounds = new Rectangle(T.D(14), y + T.D(3), Math.Max(T.D(100), r - T.D(14)), h);
        }

        /// <summary>
        /// A failed save is logged and does not stop the UI. Callers save after every settings
        /// change, so a lost write is only the latest change.
        /// </summary>
        void SaveCfg() { try { app.cfg.Save(); } catch (Exception e) { app.Log("설정 저장 실패: " + e.Message); } }

        // ---------- 찾기 ----------
        void SetType(int k) {
            // Leaving photos or videos for any other chip switches back to the list view. Clicking
            // the chip that is already selected leaves the view as the user set it.
            if (k != type) SetView(k == 3 || k == 4);   // 사진·영상은 그림 칸으로
            type = k;
            for (int i = 0; i < chips.Length; i++) StyleBtn(chips[i], i == k);
            Chips();
        }

        /// <summary>
        /// Runs the query the box, chip, period and content toggle describe. live re-runs it after
        /// an index change: no narrowing, the selection stays, and nothing is redrawn if the result
        /// is the same. sync runs on this thread (TestPoll).
        /// </summary>
        void Go(bool live, bool sync = false) {
            // Taking a new generation number makes every earlier search and peer reply stale, even
            // before this one finishes.
            int my = ++gen;
            // 새 검색이 아직 안 나왔으면 다시 찾기도 새 검색으로 (맨 위 고르기·정렬 풀기)
            if (!live) fresh = true; else if (fresh) live = false;
            string text = box.Text;
            // An empty box with the "all" chip returns to the start screen without searching. An
            // empty box with any other chip still lists that type.
            if (text.Trim().Length == 0 && type == 0) { ShowQuick(); return; }
            var st = app.idx.store;
            if (st == null) { status.Text = "파일 목록을 만드는 중이에요 — 잠시 뒤 저절로 나와요"; return; }
            // Hidden files are excluded unless the showHidden setting is on.
            var q = Query.Parse(text, Query.TypeKeys[type], days, !app.cfg.showHidden);
            // The content search needs the checkbox, the global setting and some query text, all
            // three at once.
            if (contentChk.Checked && app.cfg.contentOn && q.HasText) q.alsoContent = true;
            // A typed search hands the previous result to Search.Run, but a live re-run passes
            // null so it works from the new snapshot alone.
            Result prev = live ? null : shown;
            Func<bool> cancel = () => my != gen;
            Action work = () => {
                Result r = null;
                // Both the snapshot and the type counts are taken on the worker thread. lastSt and
                // lastVer are written here before the result is applied, so Live skips duplicate
                // re-runs for the same version.
                try { var s = st.Snapshot(); lastSt = st; lastVer = s.version; r = Search.Run(s, q, cancel, prev); if (r != null) r.typeCounts = Query.CountTypes(r); }
                catch (Exception e) { app.Log("찾기 오류: " + e); }
                // A null result (cancelled, failed or empty return) changes nothing on screen.
                if (r == null) return;
                if (sync) Apply(r, live, my);
                else try { BeginInvoke(new Action(() => Apply(r, live, my))); } catch { }
            };
            // sync runs the whole search and Apply on the calling thread, so TestPoll sees the
            // result before it returns.
            if (sync) work(); else ThreadPool.QueueUserWorkItem(_ => work());
        }

        void Apply(Result r, bool live, int my) {
            // Results from an older generation or a closed window are dropped here, on the UI
            // thread, where gen cannot change under this check.
            if (my != gen || IsDisposed) return;
            if (!live) fresh = false;
            // An unchanged live result swaps in the new snapshot so that RowAt reads current data,
            // but it keeps order, remote and the selection, and it does not count a redraw.
            if (live && Same(r, shown)) { shown = r; return; }
            // The selection is remembered by full path, not by row, because row numbers change
            // between results.
            var keep = live && shown != null ? Selected().Select(i => RowAt(i).full).ToList() : null;
            shown = r; shownQ = r.q; remote = new List<Item>(); redraws++;
            order = Enumerable.Range(0, r.count).ToArray();
            // A live update that carries a selection keeps the user's sort and re-applies it. A
            // typed search clears it back to rank order.
            if (keep != null && sortCol >= 0) SortOrder(); else if (!live) sortCol = -1;
            quickOn = false;
            ShowRows(keep);
            AskPeers(r, my);
        }

        // 같은 결과인가 — 같은 목록이면 줄 번호로, 목록이 바뀌었으면 전체 경로로 비교한다
        static bool Same(Result a, Result b) {
            // The two results count as different when they have different lengths or when either
            // is null.
            if (a == null || b == null || a.count != b.count) return false;
            // Within one store, entry ids are stable, so ids are compared. Across stores, ids can
            // differ for the same file, so full paths are built for each row instead.
            bool sameStore = ReferenceEquals(a.snap.st, b.snap.st);
            for (int i = 0; i < a.count; i++)
                if (sameStore ? a.idx[i] != b.idx[i] : Store.FullPath(a.snap, a.idx[i]) != Store.FullPath(b.snap, b.idx[i])) return false;
            return true;
        }

        // 연결된 기기에도 같은 검색을 묻고, 순위 값(k)대로 섞는다
        void AskPeers(Result r, int my) {
            // Asking peers needs a net object and at least one linked peer. Errors while listing
            // peers count as none.
            var net = app.net; List<Peer> linked = null;
            try { linked = net == null ? null : net.Linked(); } catch { }
            if (linked == null || linked.Count == 0) return;
            var q = r.q;
            ThreadPool.QueueUserWorkItem(_ => {
                var got = new List<Item>();
                // Each peer is asked for up to 500 items with the same text, type, period and
                // content flag. A peer that returns an error or no items adds nothing.
                try { foreach (var pr in net.AskPeers(q.raw, q.type, q.days, 500, null, q.alsoContent)) if (pr.error == null && pr.items != null) got.AddRange(pr.items); } catch { }
                if (got.Count == 0) return;
                // Remote items are sorted by their rank key so that the merge below can walk both
                // lists in order.
                got.Sort((a, b) => a.k.CompareTo(b.k));
                try { BeginInvoke(new Action(() => {
                    // The merge is dropped if a newer search started or another result was applied
                    // meanwhile.
                    if (my != gen || shown != r) return;
                    remote = got;
                    var m = new List<int>(r.count + got.Count); int li = 0, ri = 0;
                    while (li < r.count || ri < got.Count)
                        if (ri >= got.Count || (li < r.count && r.key[li] <= got[ri].k)) m.Add(li++); else m.Add(-(++ri));
                    order = m.ToArray(); redraws++;
                    // An active column sort is re-applied after the merge, so the remote rows fall
                    // into place by that column.
                    if (sortCol >= 0) SortOrder();
                    // The rows are rebuilt while keeping the selection by path, so adding remote
                    // rows does not move the user's selected items.
                    ShowRows(Selected().Select(i => RowAt(i).full).ToList());
                })); } catch { }
            });
        }

        void Live() {
            var st = app.idx.store;
            // The re-run is skipped on the start screen, before the first index, and when the
            // store object and its version match the last search.
            if (quickOn || st == null || (shown != null && ReferenceEquals(st, lastSt) && st.version == lastVer)) return;
            Go(true);
        }

        // ---------- 행 ----------
        int RowCount { get { return quickOn ? 0 : order.Length; } }

        RowData RowAt(int i) {
            if (i < 0 || i >= order.Length) return null;
            int v = order[i];
            if (v < 0) {
                // The reverse of the mapping in AskPeers: v = -1 reads remote[0].
                var it = remote[-v - 1];
                return new RowData { name = it.n, dir = it.p, full = it.Full, dev = it.dn, isDir = it.d, size = it.s, time = it.t, remote = it };
            }
            Snap s = shown.snap; int id = shown.idx[v];
            bool dir = (s.fl[id] & 1) != 0;
            // A folder's size comes from FolderStats, which may not have it yet. In that case the
            // size is -1, and Export writes that as an empty cell.
            var fs = dir ? FolderStats.Peek(s) : null;
            return new RowData { name = Store.Name(s, id), dir = Store.DirOf(s, id), full = Store.FullPath(s, id), isDir = dir,
                size = dir ? (fs != null ? fs.size[id] : -1) : s.size[id], time = s.time[id] };
        }

        ListViewItem Lvi(int i) {
            // An index outside order yields an empty row rather than null, so the virtual list
            // always gets an item.
            var d = RowAt(i) ?? new RowData { name = "" };
            var it = new ListViewItem(d.name);
            // A remote row's location is prefixed with the device name.
            it.SubItems.Add(d.remote != null ? d.dev + " · " + d.dir : d.dir);
            it.SubItems.Add(T.Size(d.size));
            it.SubItems.Add(T.When(d.time));
            return it;
        }

        void ShowRows(List<string> keep) {
            int n = order.Length;
            quick.Visible = false;
            list.Visible = !gridOn; grid.Visible = gridOn;
            noEvents = true;
            // Typed searches reset the grid (scroll and focus), while live updates only change its
            // count. noEvents keeps the list from firing selection events during the resize.
            try { list.VirtualListSize = n; list.Invalidate(); if (keep == null) grid.Reset(n); else grid.SetCount(n); } finally { noEvents = false; }
            var sel = new List<int>();
            // The earlier paths are searched for only in the first 5000 rows, and the scan stops
            // once as many rows as paths have been found. A selected row further down is dropped.
            if (keep != null) for (int i = 0; i < Math.Min(n, 5000) && sel.Count < keep.Count; i++) if (keep.Contains(RowAt(i).full)) sel.Add(i);
            if (keep == null && n > 0) sel.Add(0);   // 맨 위 결과를 골라 두면 바로 Enter
            SelectRows(sel);
            Chips(); ShowPane(); ShowStatus();
        }

        void ShowQuick() {
            // Clearing shown and order here makes Selected, RowCount and Chips all report an empty
            // result while the start screen is up.
            quickOn = true; fresh = false; shown = null; shownQ = null; order = new int[0]; remote = new List<Item>();
            quick.tiles.Clear(); quick.examples.Clear(); quick.recents.Clear();
            Tile("\uE787", "오늘 바뀐 파일", "오늘 만들거나 고친 것", "오늘", 0);
            Tile("\uE8A5", "문서", "한글·워드·엑셀·PDF", "", 2);
            Tile("\uEB9F", "사진", "찍은 사진·그림", "", 3);
            Tile("\uE714", "영상", "동영상", "", 4);
            Tile("\uE896", "받은 파일", "다운로드 폴더", "path:downloads", 0);
            Tile("\uE81C", "최근에 연 파일", "요즘 열어 본 것", "recent:", 0);
            Tile("\uE8B7", "큰 파일", "100MB 넘는 것", "크기:큰", 0);
            Tile("\uEA35", "중복 파일", "이름·크기가 같은 것", "중복:", 0);
            // Each example becomes an entry of the form "text\t0\t0", which means the all chip and
            // no period.
            foreach (var x in new[] { "ㄱㅇㅅ", "어제 엑셀", "보고서 !초안", "rkrpqn" }) { var t = x; quick.examples.Add(new QuickPanel.Chip { text = t, go = () => ApplyEntry(t + "\t0\t0") }); }
            // At most the six newest history entries are shown. The label is the text before the
            // first tab, and clicking one replays the full entry.
            foreach (var h in app.cfg.history.Take(6)) { var e = h; quick.recents.Add(new QuickPanel.Chip { text = e.Split('\t')[0], go = () => ApplyEntry(e) }); }
            quick.Visible = true; list.Visible = grid.Visible = false;
            noEvents = true; try { list.VirtualListSize = 0; grid.Reset(0); lsel.Clear(); } finally { noEvents = false; }
            quick.Invalidate();
            Chips(); ShowPane(); ShowStatus();
        }

        void Tile(string glyph, string title, string sub, string text, int t) {
            // A tile replays its query through ApplyEntry with type t and no period. For example,
            // the photos tile sends "\t3\t0", an empty box with chip 3.
            quick.tiles.Add(new QuickPanel.Tile { glyph = glyph, title = title, sub = sub, go = () => ApplyEntry(text + "\t" + t + "\t0") });
        }

        void Chips() {
            var c = quickOn || shown == null ? null : shown.typeCounts;
            int x = T.D(14);
            for (int i = 0; i < chips.Length; i++) {
                // Counts are added only while a result is shown, and they are formatted with group
                // separators, such as "문서 1,234". Without a result, the bare type names are
                // restored.
                var b = chips[i]; b.Text = Query.TypeNames[i] + (c != null ? " " + c[i].ToString("N0") : "");
                // Chips are laid out left to right with a 6 px gap, and each one is sized to its
                // current text, so the layout changes as the counts change.
                b.Bounds = new Rectangle(x, T.D(4), TextRenderer.MeasureText(b.Text, T.Body).Width + T.D(24), T.D(30)); x = b.Right + T.D(6);
            }
        }

        void ShowPane() {
            // The pane is never shown over the start screen, even when the setting is on.
            paneShown = app.cfg.paneOn && !quickOn;
            pane.Visible = split.Visible = paneShown;
            // Hiding the pane stops any playing video and clears it, so nothing keeps playing out
            // of sight.
            if (!paneShown) { pane.StopVideo(); pane.Clear(); }
            else { var s = Selected(); pane.ShowRow(s.Count > 0 ? RowAt(s[0]) : null); }
        }

        void SetView(bool g) {
            // The selection is read before gridOn changes, because Selected() reads from whichever
            // view is active. SelectRows then copies it to the other view.
            var s = Selected();
            gridOn = g; bView.Text = g ? "목록으로" : "그림으로";
            if (!quickOn) { list.Visible = !g; grid.Visible = g; SelectRows(s); }
        }

        void ZoomBy(int d) {
            // A grid step is 20 px within 80..400, and a list step is 4 px within 20..120. For
            // example, listZoom 118 plus one step gives 122, which is clamped to 120.
            if (gridOn) TestView(true, Math.Max(80, Math.Min(400, grid.cell + d * 20)));
            else TestView(false, Math.Max(20, Math.Min(120, app.cfg.listZoom + d * 4)));
            SaveCfg();
        }

        // ---------- 고르기 ----------
        List<int> Selected() {
            if (quickOn) return new List<int>();
            // The grid keeps its own selection set, and the list selection is read from the lsel
            // copy.
            return gridOn ? grid.sel.ToList() : new List<int>(lsel);
        }
        void ListSel() {
            if (noEvents) return;
            // The list view's selection is copied and sorted, so lsel[0] is the topmost selected
            // row, which the pane and actions use.
            lsel = new List<int>(); foreach (int i in list.SelectedIndices) lsel.Add(i); lsel.Sort();
            SelChanged();
        }
        /// <summary>
        /// Rows that no longer exist are filtered out, so callers get only real rows.
        /// </summary>
        List<RowData> Sel() { return Selected().Select(RowAt).Where(d => d != null).ToList(); }

        void SelectRows(List<int> s) {
            noEvents = true;
            try {
                // The list and grid selections are both replaced together, so switching the view
                // keeps the same rows selected.
                list.SelectedIndices.Clear(); grid.sel.Clear(); lsel = new List<int>(s);
                // If adding a row to the list view fails, that row is skipped in the list view,
                // but the grid still gets it.
                foreach (int i in s) { try { list.SelectedIndices.Add(i); } catch { } grid.sel.Add(i); }
                // The first selected row gets the grid focus and is scrolled into view in both
                // views.
                if (s.Count > 0) { grid.focus = s[0]; grid.EnsureVisible(s[0], false); try { list.EnsureVisible(s[0]); } catch { } }
                grid.Invalidate();
            } finally { noEvents = false; }
            // SelChanged runs after noEvents is lowered, so the pane and status update exactly
            // once for the whole change.
            SelChanged();
        }

        void SelChanged() {
            if (noEvents) return;
            var s = Selected();
            // The pane shows the first selected row, or is cleared when nothing is selected.
            if (paneShown) pane.ShowRow(s.Count > 0 ? RowAt(s[0]) : null);
            ShowStatus();
        }

        // ---------- 정렬 ----------
        void Sort(int col, bool desc) {
            if (quickOn) return;
            // The selection is kept by path so it survives the reordering.
            var keep = Selected().Select(i => RowAt(i).full).ToList();
            sortCol = col; sortDesc = desc; SortOrder(); redraws++; ShowRows(keep);
        }

        void SortOrder() {
            // The comparison runs over a copy of order, with RowData built once per row, so the
            // sort does not call RowAt for every comparison.
            var rows = order.ToArray();
            var d = new RowData[rows.Length];
            for (int i = 0; i < d.Length; i++) d[i] = RowAt(i);
            Comparison<RowData> c;
            if (sortCol == 1) c = (a, b) => string.Compare(a.dir, b.dir, StringComparison.OrdinalIgnoreCase);
            else if (sortCol == 2) c = (a, b) => a.size.CompareTo(b.size);
            else if (sortCol == 3) c = (a, b) => a.time.CompareTo(b.time);
            else c = (a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase);
            var ix = Enumerable.Range(0, d.Length).ToArray();
            // Ties fall back to the row's previous position, so the sort is stable. Descending
            // flips only the column comparison, not that fallback.
            Array.Sort(ix, (x, y) => { int k = c(d[x], d[y]); if (sortDesc) k = -k; return k != 0 ? k : x.CompareTo(y); });
            // order is rebuilt from the sorted positions, so local and remote rows are sorted
            // together.
            order = ix.Select(i => rows[i]).ToArray();
        }

        // ---------- 동작 ----------
        void Open(bool folder) {
            // Only the first selected row is opened.
            var d = Sel().FirstOrDefault();
            if (d == null) return;
            // Opening counts as using the search, so the query is recorded in history before
            // anything is launched.
            AddHistory();
            if (d.remote != null) {
                if (testMode) return;
                status.Text = d.name + " 받는 중…";
                ThreadPool.QueueUserWorkItem(_ => {
                    string p = null;
                    // A remote file is first downloaded into a fixed folder under the temp path. A
                    // failed download leaves p null and shows a status message instead.
                    try { p = app.net.Download(d.remote, Path.Combine(Path.GetTempPath(), "찾아줌 받은 파일"), null); } catch { }
                    try { BeginInvoke(new Action(() => { if (p == null) status.Text = d.name + " 를 받지 못했어요"; else Launch(folder ? null : p, folder ? p : null); })); } catch { }
                });
                return;
            }
            Launch(folder ? null : d.full, folder ? d.full : null);
        }

        void Launch(string file, string select) {
            if (testMode) return;
            try {
                // Process.Start on a file path opens it with the program the shell associates with
                // it.
                if (file != null) Process.Start(file);
                else Process.Start("explorer.exe", "/select,\"" + select + "\"");
            } catch (Exception e) { status.Text = "열 수 없어요: " + e.Message; app.Log("열기 실패: " + e.Message); }
        }

        ViewerForm MakeViewer() {
            var s = Selected();
            // The viewer gets the row accessor and the row count as they are now, and it starts at
            // the first selected row or at 0.
            var v = new ViewerForm(RowAt, RowCount, s.Count > 0 ? s[0] : 0);
            // Opening from the viewer selects that row in this window first, so Open acts on it.
            v.OpenReq += i => { SelectRows(new List<int> { i }); Open(false); };
            return v;
        }

        void Big() {
            if (Sel().Count == 0) return;
            AddHistory();
            if (testMode) return;
            var v = MakeViewer();
            // The viewer is shown modeless, owned by this window, and disposes itself when it
            // closes.
            v.FormClosed += (s, e) => v.Dispose();
            v.Show(this);
        }

        /// <summary>
        /// Remote rows have no local file, so copying, cutting and dragging only use local rows.
        /// </summary>
        List<string> LocalPaths() { return Sel().Where(d => d.remote == null).Select(d => d.full).ToList(); }

        // 파일 자체를 클립보드에 — 탐색기·카톡에 바로 붙여 넣기. 5 = 복사, 2 = 잘라내기
        void Copy(bool cut) {
            var p = LocalPaths();
            if (p.Count == 0) return;
            var files = new StringCollection(); files.AddRange(p.ToArray());
            var d = new DataObject(); d.SetFileDropList(files);
            // The drop effect is written as the four bytes of the int in machine byte order, which
            // is the form Paste reads back.
            d.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(cut ? 2 : 5)));
            // If the clipboard is busy, an ExternalException is retried up to five times with 50
            // ms between tries. Any other error is logged and stops the retries.
            for (int k = 0; k < 5; k++)
                try { Clipboard.SetDataObject(d, true); break; } catch (ExternalException) { Thread.Sleep(50); } catch (Exception e) { app.Log("클립보드 실패: " + e.Message); break; }
            AddHistory();
            status.Text = p.Count + "개를 " + (cut ? "잘라냈어요" : "복사했어요") + " — 넣을 폴더를 고르고 Ctrl+V";
        }

        void CopyPath() {
            var p = Sel().Select(d => d.full).ToList();
            if (p.Count > 0) try { Clipboard.SetText(string.Join("\r\n", p)); } catch { }
        }

        // 고른 폴더(파일이면 그 폴더)에 붙여 넣기. 같은 이름이 있으면 "이름 (2)" 로.
        void Paste() {
            var d = Sel().FirstOrDefault(x => x.remote == null);
            if (d == null) return;
            // When a file is selected, the paste goes into the folder that holds it.
            string dest = d.isDir ? d.full : d.dir;
            StringCollection files; int eff = 5;
            try {
                if (!Clipboard.ContainsFileDropList()) return;
                files = Clipboard.GetFileDropList();
                // Without a "Preferred DropEffect" entry, eff stays 5 and the paste is a copy.
                if (Clipboard.GetData("Preferred DropEffect") is MemoryStream ms) { var b = new byte[4]; ms.Position = 0; ms.Read(b, 0, 4); eff = BitConverter.ToInt32(b, 0); }
            } catch { return; }
            // The paste moves only when bit 2 is set and bit 1 is clear. Effect 2 from a cut
            // moves, and 5 from a copy copies.
            bool move = (eff & 2) != 0 && (eff & 1) == 0;
            int n = 0;
            foreach (string f in files) {
                try {
                    string name = Path.GetFileName(f.TrimEnd('\\', '/')), to = Path.Combine(dest, name);
                    if (move && string.Equals(Norm(to), Norm(f), StringComparison.OrdinalIgnoreCase)) continue;   // 제자리로 옮기기
                    // Names are tried as "a (2).txt", then "a (3).txt" and so on until one is free
                    // in dest. A folder named "x.y" becomes "x (2).y".
                    for (int k = 2; File.Exists(to) || Directory.Exists(to); k++)
                        to = Path.Combine(dest, Path.GetFileNameWithoutExtension(name) + " (" + k + ")" + Path.GetExtension(name));
                    bool dir = Directory.Exists(f);
                    if (move) { if (dir) Directory.Move(f, to); else File.Move(f, to); }
                    else if (dir) CopyDir(f, to); else File.Copy(f, to);
                    n++;
                } catch (Exception e) { status.Text = "붙여 넣지 못했어요: " + e.Message; }
            }
            // After a move, the clipboard is cleared, because its paths now point at files that
            // are gone.
            if (move) try { Clipboard.Clear(); } catch { }
            if (n > 0) status.Text = n + "개를 " + dest + " 에 " + (move ? "옮겼어요" : "복사했어요");
        }

        /// <summary>
        /// The path is normalized so that a source written with different separators or relative
        /// parts still compares equal to the target.
        /// </summary>
        static string Norm(string p) { return Path.GetFullPath(p.Replace('\\', Path.DirectorySeparatorChar)); }

        /// <summary>
        /// The folder tree is copied recursively, files before subfolders. File.Copy throws on a
        /// file that already exists, and Paste reports that.
        /// </summary>
        static void CopyDir(string from, string to) {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        void DragFiles() {
            var p = LocalPaths();
            if (p.Count == 0) return;
            try { DoDragDrop(new DataObject(DataFormats.FileDrop, p.ToArray()), DragDropEffects.Copy); } catch { }
        }

        // F2: 줄 위에 이름 칸을 띄운다. Enter 로 바꾸고 Esc 로 그만둔다.
        void StartRename() {
            var s = Selected();
            // Remote rows cannot be renamed, and with no selection nothing happens.
            if (s.Count == 0 || RowAt(s[0]).remote != null) return;
            var d = RowAt(s[0]);
            // An edit box that is still open from an earlier F2 is discarded first.
            if (ren != null) ren.Dispose();
            ren = new TextBox { Text = d.name, Font = T.Body, BorderStyle = BorderStyle.FixedSingle };
            Rectangle r;
            // In grid view the box sits at a fixed spot near the top left. In list view it covers
            // the row, and if getting the row's rectangle fails it falls back to the origin.
            try { r = gridOn ? new Rectangle(T.D(14), T.D(14), T.D(320), T.D(28)) : list.GetItemRect(s[0]); } catch { r = new Rectangle(0, 0, T.D(320), T.D(28)); }
            ren.Bounds = new Rectangle(r.X, r.Y, Math.Max(T.D(240), Math.Min(r.Width, list.Columns[0].Width)), ren.PreferredHeight);
            var t = ren; t.KeyDown += (o, e) => {
                // Enter closes the box only if the rename succeeded. On failure the box stays open
                // so the name can be corrected.
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; if (DoRename(d.full, t.Text)) EndRename(); }
                else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; EndRename(); }
            };
            // Ending the rename is deferred with BeginInvoke, so the box is not disposed inside
            // its own focus event.
            t.LostFocus += (o, e) => BeginInvoke(new Action(EndRename));
            (gridOn ? (Control)grid : list).Controls.Add(t);
            // Only the name part is selected, not the extension. For "report.docx", the first six
            // characters are selected.
            t.Focus(); t.SelectionStart = 0; t.SelectionLength = Path.GetFileNameWithoutExtension(d.name).Length;
        }

        void EndRename() { if (ren != null) { var t = ren; ren = null; t.Dispose(); (gridOn ? (Control)grid : list).Focus(); } }

        static readonly char[] Bad = "\\/:*?\"<>|".ToCharArray();

        // 이름 바꾸기 — 못 쓰는 글자와 이미 있는 이름은 막고, 대소문자만 바꾸는 것은 된다
        public bool DoRename(string fullPath, string newName) {
            string why = null;
            newName = (newName ?? "").Trim();
            string dir = Path.GetDirectoryName(fullPath), to = Path.Combine(dir, newName);
            bool isDir = Directory.Exists(fullPath);
            // An empty name and the names "." and ".." are refused.
            if (newName.Length == 0 || newName == "." || newName == "..") why = "이름이 비었어요";
            else if (newName.IndexOfAny(Bad) >= 0 || newName.Any(ch => ch < 32)) why = "이름에 \\ / : * ? \" < > | 는 쓸 수 없어요";
            else if (!string.Equals(to, fullPath, StringComparison.OrdinalIgnoreCase) && (File.Exists(to) || Directory.Exists(to))) why = "같은 이름이 이미 있어요";
            // A name that is exactly unchanged counts as a success and moves nothing.
            if (why == null && to == fullPath) return true;
            if (why == null)
                try {
                    if (!isDir) File.Move(fullPath, to);
                    else if (string.Equals(to, fullPath, StringComparison.OrdinalIgnoreCase)) { string tmp = fullPath + ".~" + Guid.NewGuid().ToString("N").Substring(0, 6); Directory.Move(fullPath, tmp); Directory.Move(tmp, to); }
                    else Directory.Move(fullPath, to);
                    status.Text = "이름을 " + newName + " 로 바꿨어요";
                    return true;
                } catch (Exception e) { why = e.Message; }
            status.Text = "이름을 바꾸지 못했어요: " + why;
            // In test mode the dialog is skipped, and the reason goes only to the status line.
            if (!testMode) MessageBox.Show(this, why, "찾아줌");
            return false;
        }

        // 보이는 목록을 엑셀에서 열리는 CSV(UTF-8, BOM)로
        void Export(string path) {
            if (path == null) {
                if (testMode) return;
                using (var d = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "찾아줌 목록.csv" })
                    if (d.ShowDialog(this) == DialogResult.OK) path = d.FileName; else return;
            }
            // Every text field is quoted, with quotes inside doubled. For example, a"b becomes
            // "a""b".
            Func<string, string> q = s => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
            var sb = new StringBuilder("이름,위치,크기,바뀐 날,기기\r\n");
            for (int i = 0; i < RowCount; i++) {
                var d = RowAt(i);
                // The size is written as a bare byte count, and a negative size (a folder not yet
                // measured) leaves the cell empty.
                sb.Append(q(d.name)).Append(',').Append(q(d.dir)).Append(',').Append(d.size < 0 ? "" : d.size.ToString()).Append(',')
                  .Append(q(T.When(d.time))).Append(',')
                  .Append(q(d.remote != null ? d.dev : "")).Append("\r\n");
            }
            // The file is written as UTF-8 with a BOM. The status reports RowCount, which covers
            // remote rows as well.
            try { File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true)); status.Text = RowCount + "줄을 " + path + " 에 저장했어요"; }
            catch (Exception e) { status.Text = "저장하지 못했어요: " + e.Message; }
        }

        // ---------- 기록 ----------
        // 쓴 검색(열기·복사 등)을 기록 맨 앞에 "글\t종류\t기간" 으로
        void AddHistory() {
            string t = box.Text.Trim();
            // Empty queries are not recorded.
            if (t.Length == 0) return;
            string e = t + "\t" + type + "\t" + days;
            var h = app.cfg.history;
            // A repeated entry moves to the front instead of being added twice, and the list keeps
            // at most 20 entries. For example, reusing the entry at position 5 moves it to
            // position 0.
            h.Remove(e); h.Insert(0, e);
            if (h.Count > 20) h.RemoveRange(20, h.Count - 20);
            SaveCfg();
        }

        public void ApplyEntry(string entry) {
            // Missing or unreadable type and period fields default to 0.
            var f = (entry ?? "").Split('\t');
            int t = 0, dd = 0;
            if (f.Length > 1) int.TryParse(f[1], out t);
            if (f.Length > 2) int.TryParse(f[2], out dd);
            noEvents = true;
            try {
                box.Text = f[0];
                // A period value that is not in DayVals shows "언제든" in the combo box, but days
                // still keeps the given value for the search.
                int di = Array.IndexOf(DayVals, dd); daysBox.SelectedIndex = di < 0 ? 0 : di; days = dd;
            } finally { noEvents = false; }
            // SetType runs after noEvents is lowered and does not search, so the single Go below
            // is the only search this entry starts.
            SetType(t < 0 || t >= chips.Length ? 0 : t);
            Go(false);
        }

        // ---------- 상태 줄·새 판 ----------
        void ShowStatus() {
            var ix = app.idx; var st = ix.store;
            var sb = new StringBuilder(ix.phase);
            if (st != null) sb.Append(" · ").Append(st.count.ToString("N0")).Append("개");
            if (shown != null && !quickOn) {
                // The result count is RowCount, so it includes merged remote rows. The time shown
                // is the local search's time in milliseconds.
                sb.Append("   결과 ").Append(RowCount.ToString("N0")).Append("개 (").Append(shown.ms.ToString("0")).Append("ms)");
                if (shown.fuzzy) sb.Append(" · 비슷한 이름까지 찾았어요");
                // Parser notes, info and errors from the query are all appended, each set off by a
                // dot separator.
                foreach (var s in shown.q.notes.Concat(shown.q.info).Concat(shown.q.errors)) sb.Append(" · ").Append(s);
                int n = Selected().Count; if (n > 1) sb.Append(" · ").Append(n).Append("개 고름");
            }
            status.Text = sb.ToString();
        }

        void CheckUpd(string v) {
            // Each new version is shown once. Hiding the bar leaves updSeen set, so the same
            // version does not bring it back.
            if (string.IsNullOrEmpty(v) || v == updSeen) return;
            updSeen = v; updText.Text = "새 판 " + v + " 이 준비됐어요. 지금 바꾸면 찾아줌이 잠깐 다시 켜져요.";
            upd.Visible = true;
        }
        void HideUpd() { upd.Visible = false; }
        void UpdateNow() {
            if (app.updateNow == null) return;
            updText.Text = "바꾸는 중…";
            // app.updateNow reports failure through the callback, which may run off the UI thread,
            // so the message is marshalled back here.
            app.updateNow(err => { try { BeginInvoke(new Action(() => updText.Text = "바꾸지 못했어요: " + err)); } catch { } });
        }

        // ---------- 창·알림 영역·단축키 ----------
        protected override void SetVisibleCore(bool v) {
            // --tray 로 켜면 Application.Run 이 보이게 해도 숨은 채로 (핸들은 만든다)
            if (hideStart) { hideStart = false; if (!IsHandleCreated) CreateHandle(); v = false; }
            // After the first call, visibility requests pass through unchanged, so ShowFront can
            // show the window later.
            base.SetVisibleCore(v);
        }

        public void ShowFront() {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate(); BringToFront();
            // SetForegroundWindow is called after Activate so the window also comes forward when
            // another program has focus.
            try { SetForegroundWindow(Handle); } catch { }
            // The search text is selected, so typing replaces the last query right away.
            box.Focus(); box.SelectAll();
        }

        public void ReallyExit() { exiting = true; Close(); }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Only a user's close of the primary window is turned into a hide. Shutdown,
            // ReallyExit and secondary windows close for real.
            if (primary && !exiting && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true; Hide(); pane.StopVideo();
                // 처음 한 번만: 닫아도 알림 영역에서 계속 찾고 있다고 알려 준다
                if (!app.cfg.firstRunDone && !testMode && icon != null) {
                    // The balloon text names the hotkey only when one is enabled.
                    try { icon.ShowBalloonTip(5000, "찾아줌", "창을 닫아도 여기서 계속 켜져 있어요. " + (app.cfg.hotkey ? HotkeyText(app.cfg.hotMods, app.cfg.hotKey) + " 로 다시 불러요." : ""), ToolTipIcon.Info); } catch { }
                    // firstRunDone is set and saved, so the tip appears only once across runs.
                    app.cfg.firstRunDone = true; SaveCfg();
                }
                return;
            }
            base.OnFormClosing(e);
        }

        public void ReHotkey() {
            // Only the primary window registers a hotkey, and only after its handle exists,
            // because registration is tied to the handle.
            if (!primary || !IsHandleCreated) return;
            try { if (hotReg) UnregisterHotKey(Handle, 1); } catch { }
            // With the hotkey turned off, hotkeyOk becomes true, since nothing was expected to
            // register.
            hotReg = false; hotkeyOk = !app.cfg.hotkey;
            if (app.cfg.hotkey)
                try { hotkeyOk = hotReg = RegisterHotKey(Handle, 1, (uint)app.cfg.hotMods | 0x4000, (uint)app.cfg.hotKey); } catch { hotkeyOk = false; }
        }

        /// <summary>
        /// The handle is created again if the window is recreated, so the hotkey is registered
        /// again each time.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ReHotkey(); }
        protected override void OnHandleDestroyed(EventArgs e) {
            // The hotkey is unregistered while the old handle is still valid.
            try { if (hotReg) UnregisterHotKey(Handle, 1); } catch { }
            hotReg = false; base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message m) {
            // The hotkey message is consumed here and brings this window to the front.
            if (m.Msg == 0x0312) { ShowFront(); return; }   // WM_HOTKEY
            base.WndProc(ref m);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys k) {
            bool inBox = box.Focused, inRen = ren != null && ren.Focused;
            // While the rename box has focus, every key reaches it unchanged, including Enter and
            // Esc.
            if (inRen) return base.ProcessCmdKey(ref msg, k);
            switch (k) {
                case Keys.Enter: Open(false); return true;
                case Keys.Control | Keys.Enter: Open(true); return true;
                case Keys.F2: StartRename(); return true;
                case Keys.Control | Keys.N: NewWindow(); return true;
                // Space in the search box types a space, and elsewhere it opens the big view.
                case Keys.Space: if (inBox) break; Big(); return true;
                // Ctrl+C and Ctrl+X act on text when text is selected in the box, and on files
                // otherwise.
                case Keys.Control | Keys.C: if (inBox && box.SelectionLength > 0) break; Copy(false); return true;
                case Keys.Control | Keys.X: if (inBox && box.SelectionLength > 0) break; Copy(true); return true;
                // Ctrl+V in the box pastes text when the clipboard has text. Otherwise it pastes
                // files into the selected folder.
                case Keys.Control | Keys.V: if (inBox && Clipboard.ContainsText()) break; Paste(); return true;
                // Down moves focus from the box into the results, if there are any.
                case Keys.Down: if (!inBox || RowCount == 0) break; (gridOn ? (Control)grid : list).Focus(); return true;
            }
            return base.ProcessCmdKey(ref msg, k);
        }

        // Ctrl+N: 알림 영역·단축키·app.form 없이 검색 창 하나 더
        MainForm NewWindow() {
            // The new window is not primary, so it gets no tray icon or hotkey and really closes.
            // It inherits testMode.
            var w = new MainForm(app, false, false) { testMode = testMode };
            w.Show();
            return w;
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // The delegates stored in fields are removed. ThumbCache.Ready is static, and
                // without this it would keep this form reachable.
                try { app.idx.Changed -= onIdx; } catch { }
                ThumbCache.Ready -= onThumb;
                tick.Stop(); tick.Dispose();
                // The tray icon is hidden before it is disposed, so it leaves the notification
                // area.
                if (icon != null) { icon.Visible = false; icon.Dispose(); icon = null; }
            }
            base.Dispose(disposing);
        }

        // ---------- 시험용 (사람이 누르는 것과 같은 경로) ----------
        public void TestRun(string text, int type) {
            // The text is set without triggering a search, so SetType and the Go below start only
            // one search, as ApplyEntry does.
            noEvents = true; try { box.Text = text; } finally { noEvents = false; }
            SetType(type); Go(false);
        }
        public int TestRows() { return RowCount; }
        public bool TestQuickOn() { return quickOn; }
        public QuickPanel TestQuick() { return quick; }
        public bool TestPaneShown() { return paneShown; }
        public int[] TestCounts() { return quickOn || shown == null ? null : shown.typeCounts; }
        public List<int> TestSelected() { return Selected(); }
        public void TestSort(int column, bool descending) { Sort(column, descending); }
        public RowData TestRow(int i) { return RowAt(i); }
        public void TestSelect(int i) { if (i >= 0 && i < RowCount) SelectRows(new List<int> { i }); }
        public void TestCopy(bool cut) { Copy(cut); }
        public string TestStatus() { return status.Text; }
        public void TestPaste() { Paste(); }
        public void TestExport(string csvPath) { Export(csvPath); }
        public void TestHistoryAdd() { AddHistory(); }
        public void TestContent(bool on) { contentChk.Checked = on; }
        public PreviewPane TestPane() { return pane; }
        public int TestRedraws() { return redraws; }
        /// <summary>
        /// TestPoll is the same check as Live, but the search and Apply run synchronously on the
        /// calling thread.
        /// </summary>
        public void TestPoll() {
            var st = app.idx.store;
            if (!quickOn && shown != null && st != null && !(ReferenceEquals(st, lastSt) && st.version == lastVer)) Go(true, true);
        }
        public void TestNewWindowClose() {
            var w = NewWindow();
            // Messages are pumped for about 150 ms, so the new window finishes showing before it
            // is closed.
            for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(15); }
            w.Close(); w.Dispose();
        }
        public void TestView(bool grid, int size) {
            // ZoomBy also routes through this method, so the clamped size is stored in app.cfg and
            // applied the same way.
            if (grid) { app.cfg.gridZoom = size; this.grid.SetCell(size); }
            else { app.cfg.listZoom = size; list.SmallImageList = new ImageList { ImageSize = new Size(1, Math.Max(16, Math.Min(256, size))) }; }
            // Switching views copies the current selection to the view that becomes visible.
            SetView(grid);
        }
        public void TestUpdBar(string version) { CheckUpd(version); }
        public void TestUpdHide() { HideUpd(); }
        public ViewerForm TestViewer() { return MakeViewer(); }
    }
}
