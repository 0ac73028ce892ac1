/*
 * Shows a preview of the selected row in a side panel. ShowRow first tears down the previous
 * preview and fills in the name, folder, size, date and button states. It then picks one view
 * inside the shared media panel: the image canvas, a read-only text box, a generated ListView
 * table, a player, or a PreviewHost. Slow work such as text extraction and media info runs off the
 * UI thread and posts back with BeginInvoke. A token counter, bumped on every change of row, lets
 * results meant for an earlier row be dropped. Late thumbnails arrive through ThumbCache.Ready,
 * which re-runs Refill, and the buttons only raise events for the owner to handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Garrario {
    /// <summary>선택한 파일의 큰 미리보기 + 정보 + 받기/열기 버튼.</summary>
    sealed class PreviewPane : Panel {
        readonly ImageCanvas canvas = new ImageCanvas();
        /// <summary>
        /// wmp is created on the first audio or video row. wmpBroken is set once any play attempt
        /// throws, and after that playback is never tried again for the life of the pane.
        /// </summary>
        WmpHost wmp; bool wmpBroken;
        readonly Label title = new Label(), sub = new Label(), info = new Label(), hint = new Label();
        readonly LinkLabel realLink = new LinkLabel();
        readonly Button bOpen = new Button(), bFolder = new Button(), bBig = new Button();
        readonly Panel media = new Panel();
        readonly TextBox txt;
        PreviewHost host;
        /// <summary>
        /// cur is the row being shown, or null after Clear; ShowRow compares its full path and
        /// device to skip reloading the same row.
        /// </summary>
        RowData cur;
        /// <summary>
        /// token is a generation counter bumped by Clear and by each ShowRow. Background callbacks
        /// capture its value and do nothing once it has moved on.
        /// </summary>
        int token;
        /// <summary>
        /// snippetFn is optional and maps a local full path to matched text; it is never called for
        /// remote rows.
        /// </summary>
        public Func<string, string> snippetFn;
        bool textShown;
        public event Action OpenReq, FolderReq, BigReq;
        /// <summary>
        /// ShownText returns null until text has been loaded for the current row, so callers can
        /// tell "no text" apart from an empty text.
        /// </summary>
        public string ShownText { get { return textShown ? txt.Text : null; } }
        public string InfoText { get { return info.Text; } }
        /// <summary>
        /// row and col index the ListView directly, where column 0 holds the row number, so data
        /// cells start at col 1. The method returns null when there is no sheet or the index is
        /// past the end.
        /// </summary>
        public string SheetCell(int row, int col) {
            if (sheet == null || row >= sheet.Items.Count || col >= sheet.Items[row].SubItems.Count) return null;
            return sheet.Items[row].SubItems[col].Text;
        }

        public PreviewPane() {
            BackColor = T.Bg;
            Padding = new Padding(T.D(14), T.D(10), T.D(16), T.D(12));

            media.BackColor = T.Soft;
            canvas.BackColor = T.Soft;
            canvas.Dock = DockStyle.Fill;
            media.Controls.Add(canvas);
            txt = new TextBox();
            txt.Multiline = true; txt.ReadOnly = true; txt.ScrollBars = ScrollBars.Vertical;
            txt.WordWrap = true; txt.Dock = DockStyle.Fill; txt.Visible = false;
            txt.BorderStyle = BorderStyle.None; txt.BackColor = T.Dark ? T.Soft : Color.White;
            txt.ForeColor = T.Fg; txt.Font = T.F(9.5f);
            media.Controls.Add(txt);
            // Clicking the canvas raises BigReq only while a row is shown.
            canvas.Clicked += () => { if (cur != null && BigReq != null) BigReq(); };
            canvas.Cursor = Cursors.Hand;

            title.Font = T.F(11f, true); title.ForeColor = T.Fg; title.AutoEllipsis = true; title.UseMnemonic = false;
            sub.Font = T.Small; sub.ForeColor = T.Sub; sub.AutoEllipsis = true; sub.UseMnemonic = false;
            info.Font = T.Small; info.ForeColor = T.Fg; info.UseMnemonic = false; info.AutoEllipsis = true;
            hint.Font = T.Small; hint.ForeColor = T.Sub;
            hint.Text = "Enter 열기 · Ctrl+Enter 폴더 · Space 크게 · 끌어서 카톡에";

            realLink.Font = T.F(9f, true);
            realLink.Text = "원래 모양으로 보기 ›";
            realLink.LinkColor = T.Acc; realLink.ActiveLinkColor = T.Acc;
            realLink.AutoSize = true; realLink.Visible = false;
            realLink.LinkBehavior = LinkBehavior.HoverUnderline;
            realLink.LinkClicked += (s, e) => ShowReal();

            bOpen.Text = "열기"; MainForm.StyleBtn(bOpen, true);
            bOpen.Click += (s, e) => { if (OpenReq != null) OpenReq(); };
            bFolder.Text = "폴더 열기"; MainForm.StyleBtn(bFolder, false);
            bFolder.Click += (s, e) => { if (FolderReq != null) FolderReq(); };
            bBig.Text = "크게 보기"; MainForm.StyleBtn(bBig, false);
            bBig.Click += (s, e) => { if (BigReq != null) BigReq(); };

            Controls.AddRange(new Control[] { media, title, sub, info, hint, realLink, bOpen, bFolder, bBig });
            Resize += (s, e) => Lay();
            // Ready may fire from any thread. The handler marshals Refill to the UI thread only
            // when a row is shown, the handle exists, the canvas has no image yet and no text is
            // showing. Exceptions, such as a handle destroyed between the check and the call, are
            // swallowed.
            var onThumb = new Action(() => { try { if (cur != null && IsHandleCreated && canvas.img == null && !txt.Visible) BeginInvoke(new Action(Refill)); } catch { } });
            ThumbCache.Ready += onThumb;
            // Unsubscribing from the static event keeps it from holding the pane and calling into
            // a disposed control.
            Disposed += (s, e) => ThumbCache.Ready -= onThumb;
            Clear();
        }
        void Lay() {
            int x = Padding.Left, w = Width - Padding.Left - Padding.Right;
            int y = Padding.Top;
            // The media area is square but leaves T.D(250) below it, with T.D(120) as the floor.
            // If T.D(n) is n, width 300 gives 300 at height 700, 250 at height 500, and 120 at
            // height 300.
            int mh = Math.Max(T.D(120), Math.Min(w, Height - T.D(250)));
            media.Bounds = new Rectangle(x, y, w, mh);
            y += mh + T.D(12);
            title.Bounds = new Rectangle(x, y, w, T.D(26)); y += T.D(26);
            sub.Bounds = new Rectangle(x, y, w, T.D(20)); y += T.D(22);
            info.Bounds = new Rectangle(x, y, w, T.D(58)); y += T.D(62);
            // The three buttons share the width minus two T.D(8) gaps. For example, w = 316 with
            // T.D(16) = 16 gives bw = 100, placing buttons at x, x+108 and x+216.
            int bw = (w - T.D(16)) / 3;
            bOpen.Bounds = new Rectangle(x, y, bw, T.D(36));
            bFolder.Bounds = new Rectangle(x + bw + T.D(8), y, bw, T.D(36));
            bBig.Bounds = new Rectangle(x + (bw + T.D(8)) * 2, y, bw, T.D(36));
            y += T.D(44);
            hint.Bounds = new Rectangle(x, y, w, T.D(20));
            // realLink sits right-aligned on the hint row using its AutoSize width, so ShowRow
            // calls Lay again after changing its visibility.
            realLink.Location = new Point(x + w - realLink.Width, y);
        }

        public void Clear() {
            StopVideo(); Unhost(); DropSheet();
            // Bumping token makes any pending background result for the old row ignore itself.
            cur = null; token++;
            txt.Visible = false; textShown = false; txt.Text = "";
            realLink.Visible = false;
            canvas.playBadge = false;
            canvas.SetImage(null, false);
            canvas.empty = "파일을 고르면 여기에\n미리보기가 나와요";
            title.Text = "";
            sub.Text = ""; info.Text = "";
            bOpen.Enabled = bFolder.Enabled = bBig.Enabled = false;
            canvas.Invalidate();
        }
        /// <summary>재생을 멈추고 플레이어를 숨긴다.</summary>
        public void StopVideo() { if (wmp != null) { wmp.StopPlay(); wmp.Visible = false; } }
        /// <summary>
        /// The host is only hidden so it can be reused; errors from Unload are ignored.
        /// </summary>
        void Unhost() { if (host != null) { try { host.Unload(); } catch { } host.Visible = false; } }
        /// <summary>
        /// A sheet is built fresh for each file, so it is removed and disposed rather than hidden.
        /// </summary>
        void DropSheet() {
            if (sheet != null) { media.Controls.Remove(sheet); sheet.Dispose(); sheet = null; }
        }
        /// <summary>xlsx/csv — 탭·쉼표로 나뉜 글을 표로 그린다.</summary>
        public static ListView MakeSheet(string text, bool csv, bool dark) {
            var lv = new ListView();
            lv.View = View.Details; lv.FullRowSelect = true; lv.GridLines = true;
            lv.Dock = DockStyle.Fill; lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lv.Font = T.F(9f); lv.BorderStyle = BorderStyle.None;
            lv.BackColor = dark ? Color.FromArgb(28, 30, 36) : (T.Dark ? T.Soft : Color.White);
            lv.ForeColor = dark ? Color.FromArgb(230, 230, 235) : T.Fg;
            var rows = new List<string[]>();
            var lines = text.Replace("\r\n", "\n").Split('\n');
            int cols = 1;
            foreach (var ln in lines) {
                if (rows.Count >= 2000) break;
                string[] c;
                // A tab-free line wrapped in brackets becomes a one-cell heading row prefixed "■
                // ", which is drawn bold further down.
                if (ln.StartsWith("[") && ln.EndsWith("]") && ln.IndexOf('\t') < 0) c = new[] { "■ " + ln.Trim('[', ']') };
                else c = csv ? SplitCsv(ln) : ln.Split('\t');
                // An empty line splits into one empty string and is skipped.
                if (c.Length == 1 && c[0].Length == 0) continue;
                rows.Add(c); cols = Math.Max(cols, Math.Min(60, c.Length));
            }
            // The first unnamed column holds the 1-based row number.
            lv.Columns.Add("", T.D(44));
            for (int i = 0; i < cols; i++) lv.Columns.Add(ColName(i), T.D(110));
            lv.BeginUpdate();
            int n = 0;
            foreach (var c in rows) {
                var sub = new string[cols + 1];
                sub[0] = (++n).ToString();
                // Short rows are padded with empty cells up to cols.
                for (int j = 0; j < cols; j++) sub[j + 1] = j < c.Length ? c[j] : "";
                var li = new ListViewItem(sub);
                if (c.Length == 1 && c[0].StartsWith("■ ")) li.Font = T.F(9f, true);
                lv.Items.Add(li);
            }
            lv.EndUpdate();
            return lv;
        }
        /// <summary>
        /// Turns a zero-based index into column letters in bijective base 26: 0 gives A, 25 gives
        /// Z, 26 gives AA. Trace for 26: c becomes 27, r = 0 gives A, c = 1, r = 0 gives A again,
        /// then c = 0, so the result is "AA".
        /// </summary>
        static string ColName(int c) {
            string s = "";
            for (c++; c > 0; c = (c - 1) / 26) { int r = (c - 1) % 26; s = (char)('A' + r) + s; }
            return s;
        }
        /// <summary>
        /// Tracks whether it is inside quotes. A doubled quote inside quotes becomes one literal
        /// quote, and commas inside quotes stay in the field. For example, a,"b,""c""",d yields a,
        /// b,"c" and d.
        /// </summary>
        static string[] SplitCsv(string ln) {
            var list = new List<string>(); var sb = new StringBuilder(); bool q = false;
            for (int i = 0; i < ln.Length; i++) {
                char ch = ln[i];
                if (q) {
                    if (ch == '"') { if (i + 1 < ln.Length && ln[i + 1] == '"') { sb.Append('"'); i++; } else q = false; }
                    else sb.Append(ch);
                } else if (ch == '"') q = true;
                else if (ch == ',') { list.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(ch);
            }
            // The last field is always added, so a trailing comma yields a trailing empty field.
            list.Add(sb.ToString());
            return list.ToArray();
        }
        static bool IsExcel(string ext) { return ext == ".xlsx" || ext == ".xls" || ext == ".xlsm" || ext == ".xlsb" || ext == ".csv" || ext == ".ods"; }
        ListView sheet;
        /// <summary>
        /// IsDoc requires a non-empty extension that is not image, video or audio, and is either
        /// .zip or supported by TextExtract.
        /// </summary>
        public static bool IsDoc(string ext) { return ext.Length > 0 && !Media.IsImg(ext) && !Media.IsVid(ext) && !Media.IsAud(ext) && (ext == ".zip" || TextExtract.Supports(ext)); }
        /// <summary>원래 모양(글꼴·여백) 그대로 미리보기 창에 연다.</summary>
        void ShowReal() {
            // Does nothing when no row is shown or the row is remote.
            if (cur == null || cur.remote != null) return;
            try {
                if (host == null) { host = new PreviewHost(); host.Dock = DockStyle.Fill; media.Controls.Add(host); }
                host.Visible = true; host.BringToFront();
                Cursor = Cursors.WaitCursor;
                // Open runs synchronously on the UI thread, so the wait cursor covers it.
                bool ok = host.Open(cur.full);
                Cursor = Cursors.Default;
                // On failure the link stays disabled with a message until the next ShowRow
                // restores its text and Enabled.
                if (!ok) { host.Visible = false; realLink.Text = "원래 모양을 열 수 없어요"; realLink.Enabled = false; }
                else realLink.Visible = false;
            } catch { Cursor = Cursors.Default; if (host != null) host.Visible = false; }
        }

        public void ShowRow(RowData d) {
            if (d == null) { Clear(); return; }
            // The same file on the same device is not reloaded, so playback is not restarted.
            if (cur != null && cur.full == d.full && cur.dev == d.dev) return;
            cur = d; int my = ++token;
            StopVideo();
            Unhost();
            DropSheet();
            txt.Visible = false; textShown = false; txt.Text = "";
            realLink.Visible = false; realLink.Enabled = true;
            hint.Text = "Enter 열기 · Ctrl+Enter 폴더 · Space 크게 · 끌어서 카톡에";
            realLink.Text = "원래 모양으로 보기 ›";
            Lay();
            title.Text = d.name;
            // For remote rows, the device name is appended after the folder.
            sub.Text = d.dir + (d.remote != null ? "   (" + d.dev + ")" : "");
            info.Text = (d.isDir ? "폴더" : T.Size(d.size)) + "  ·  " + T.When(d.time);
            string snip = snippetFn != null && d.remote == null ? snippetFn(d.full) : null;
            if (snip != null) info.Text += "\n찾은 글: " + snip;
            bOpen.Enabled = bFolder.Enabled = true;
            bBig.Enabled = !d.isDir;
            // Remote files are downloaded before opening, so the label changes.
            bOpen.Text = d.remote != null && !d.isDir ? "받아서 열기" : "열기";
            canvas.playBadge = false;
            var ext = d.Ext;
            bool doc = !d.isDir && IsDoc(ext);
            // The placeholder depends on whether the row is a folder, a document, a
            // thumbnail-capable file, or anything else.
            canvas.empty = d.isDir ? "폴더" : (doc ? "글 읽는 중…" : (Media.CanThumb(ext) ? "불러오는 중…" : "미리보기가 없는 종류예요"));
            canvas.SetImage(null, false);
            if (doc) {
                // The file icon stays on screen while text loads and remains as the fallback.
                canvas.SetImage(Icons.Get(d.name, d.remote == null ? d.full : null, false, true), false);
                // Remote documents are not extracted; only the icon and a message are shown.
                if (d.remote != null) { canvas.empty = "다른 기기 문서는 ‘받아서 열기’ 로 볼 수 있어요"; return; }
                // The original-layout link is offered only for non-spreadsheet types with a
                // handler. The hint is shortened so the link fits, and Lay repositions it.
                if (!IsExcel(ext) && PreviewHost.HasHandler(ext)) {
                    realLink.Visible = true;
                    hint.Text = "Enter 열기 · Ctrl+Enter 폴더 · Space 크게";
                    Lay();
                }
                // The worker uses copies rather than cur, which may change while it runs.
                string path = d.full;
                var w = new Thread(() => {
                    byte[] img = null; string text = null; string why = null;
                    try {
                        // For these types a preview image is tried first, and text is extracted
                        // only when none is returned.
                        if (ext == ".hwp" || ext == ".hwpx") img = TextExtract.HwpPreviewImage(path);
                        if (img == null) {
                            if (ext == ".zip") text = TextExtract.ZipListing(path, 400);
                            else text = TextExtract.Extract(path, 30000, out why);
                        }
                    } catch { }
                    // BeginInvoke throws if the handle is gone, and that exception is swallowed.
                    try { BeginInvoke(new Action(() => {
                        if (my != token) return;
                        // If decoding fails, control falls through; text is null in that case, so
                        // the message branch runs.
                        if (img != null) { try { canvas.SetImage(Media.FromBytes(img, 1600), false); return; } catch { } }
                        // Spreadsheet text becomes a table in front of the canvas. txt stays
                        // hidden but holds the text so ShownText still works.
                        if (!string.IsNullOrEmpty(text) && IsExcel(ext)) {
                            if (sheet != null) { media.Controls.Remove(sheet); sheet.Dispose(); }
                            sheet = MakeSheet(text, ext == ".csv", false);
                            media.Controls.Add(sheet); sheet.BringToFront(); txt.Text = text; textShown = true;
                        } else if (!string.IsNullOrEmpty(text)) {
                            if (ext == ".zip") text = "압축 안의 파일\r\n\r\n" + text.Replace("\t", "    ");
                            // Newlines are normalised to CRLF because a multiline TextBox breaks
                            // lines only on \r\n.
                            txt.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
                            txt.Visible = true; textShown = true; txt.BringToFront();
                            // Scrolls to the top of the text.
                            txt.SelectionStart = 0; txt.ScrollToCaret();
                        } else {
                            canvas.empty = why != null ? (why + "라 안의 글을 볼 수 없어요") : "안의 글을 읽을 수 없는 파일이에요";
                        }
                        canvas.Invalidate();
                    })); } catch { }
                });
                // SetApartmentState must be called before Start.
                w.IsBackground = true; w.SetApartmentState(ApartmentState.STA); w.Start();
                return;
            }
            // Puts the cached thumbnail or an icon on the canvas; a player shown below covers it.
            Refill();
            if (Media.IsAud(ext) && !wmpBroken && WmpHost.Available) {
                // Remote media plays through a local proxy URL; a null URL skips playback.
                string path = d.remote != null ? App.I.LocalProxyUrl(d.remote) : d.full;
                if (path != null) try {
                        if (wmp == null) { wmp = new WmpHost(); wmp.BeginInit(); wmp.Dock = DockStyle.Fill; media.Controls.Add(wmp); wmp.EndInit(); }
                        wmp.Visible = true; wmp.BringToFront(); wmp.Play(path, false, true, false, false);
                    } catch { wmpBroken = true; if (wmp != null) wmp.Visible = false; }
            }
            if (Media.IsVid(ext) && !wmpBroken && WmpHost.Available) {
                string path = d.remote != null ? App.I.LocalProxyUrl(d.remote) : d.full;
                if (path != null) try {
                        if (wmp == null) { wmp = new WmpHost(); wmp.BeginInit(); wmp.Dock = DockStyle.Fill; media.Controls.Add(wmp); wmp.EndInit(); }
                        wmp.Visible = true; wmp.BringToFront(); wmp.Play(path, true, false, true);
                    } catch { wmpBroken = true; if (wmp != null) wmp.Visible = false; }
            } else if (Media.IsVid(ext)) canvas.playBadge = true;
            // Extra media info is read only for local files. An empty result is ignored, and a
            // non-empty one is appended only if the row is still current.
            if (d.remote == null && !d.isDir) {
                if (Media.IsImg(ext) || Media.IsVid(ext) || Media.IsAud(ext)) {
                    string path = d.full;
                    Media.Sta(() => {
                        string more = Media.Info(path);
                        if (more.Length == 0) return;
                        try { BeginInvoke(new Action(() => { if (my == token) info.Text = info.Text + "\n" + more; })); } catch { }
                    });
                }
            }
        }
        /// <summary>
        /// Can run several times per row through ThumbCache.Ready and skips folders and documents.
        /// If the thumbnail is neither cached nor failed, nothing changes and the loading
        /// placeholder stays until Ready fires again.
        /// </summary>
        void Refill() {
            if (cur == null || cur.isDir || IsDoc(cur.Ext)) return;
            if (!Media.CanThumb(cur.Ext)) { canvas.SetImage(Icons.Get(cur.name, cur.remote == null ? cur.full : null, false, true), false); return; }
            var t = ThumbCache.Get(cur.full, cur.remote, 512);
            if (t != null) {
                canvas.SetImage(t, false);
                // The badge is shown only when the player is not visible.
                if (Media.IsVid(cur.Ext) && (wmp == null || !wmp.Visible)) canvas.playBadge = true;
            }
            else { if (ThumbCache.HasFailed(cur.full, cur.remote)) { canvas.empty = "미리보기를 만들 수 없는 파일이에요"; canvas.SetImage(Icons.Get(cur.name, cur.remote == null ? cur.full : null, false, true), false); } }
        }
        /// <summary>
        /// Stops and disposes the player and host, ignoring errors, before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (wmp != null) { try { wmp.StopPlay(); wmp.Dispose(); } catch { } }
                if (host != null) { try { host.Dispose(); } catch { } }
            }
            base.Dispose(disposing);
        }
    }
}
