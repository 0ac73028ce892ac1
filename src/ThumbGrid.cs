/*
 * Shows a grid of file thumbnails whose images come from a shared, size-bucketed bitmap cache that
 * three background threads fill. ThumbGrid paints only the cells near the viewport and asks
 * ThumbCache for a bitmap for each one. Get returns whatever size is already cached and queues the
 * wanted size. A worker then builds the bitmap, stores it and raises Ready, which is the cue to
 * repaint. All cache state lives behind one lock, and the grid keeps selection, focus, anchor and
 * scroll offset itself, reporting changes through events. WmpHost wraps an ActiveX player driven
 * by late-bound property and method calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Garrario {
    // 원격 썸네일도 같은 캐시로 넣는다 — 그리드가 get을 부르면 자동으로 채워진다
    internal static class ThumbCache {
        /// <summary>
        /// Guards every collection and the pixel tally below; workers wait and are pulsed on this
        /// same object.
        /// </summary>
        private static readonly object lk = new object();
        /// <summary>
        /// Keyed by base key plus "|" plus bucket size, so one file can hold up to four cached
        /// sizes at once.
        /// </summary>
        private static readonly Dictionary<string,Bitmap> map = new Dictionary<string,Bitmap>();
        /// <summary>
        /// Least recently used key first; eviction takes from the front and Touch moves a hit to
        /// the back.
        /// </summary>
        private static readonly LinkedList<string> lru = new LinkedList<string>();
        /// <summary>
        /// Lets Touch find a key's list node directly instead of scanning the list.
        /// </summary>
        private static readonly Dictionary<string,LinkedListNode<string>> nodes = new Dictionary<string,LinkedListNode<string>>();
        /// <summary>
        /// Keys already queued or being built, so repaints asking again do not queue duplicates.
        /// </summary>
        private static readonly HashSet<string> pending = new HashSet<string>();
        /// <summary>
        /// Holds base keys, not sized keys, so one failed build stops requests for every size of
        /// that file.
        /// </summary>
        private static readonly HashSet<string> failed = new HashSet<string>();
        /// <summary>
        /// Used as a LIFO, so the cells requested last (the ones just painted) are built first.
        /// </summary>
        private static readonly List<Req> stack = new List<Req>();
        /// <summary>
        /// Limit on total cached pixels: a 512x512 bitmap counts 262,144, so about 171 of them fit.
        /// </summary>
        private const long Budget = 45 * 1000 * 1000L;
        private static long pixels;
        private static readonly int[] Buckets = { 64, 128, 256, 512 };
        private static Thread[] workers;
        private sealed class Req { public string key, baseKey, path; public int size; public Item remote; }
        public static event Action Ready;
        /// <summary>
        /// Picks the smallest bucket within 10% of the request: 140 px gives 128 (128*1.1 = 140.8),
        /// 600 px gives 512 because nothing larger exists.
        /// </summary>
        public static int Bucket(int px) { foreach (int b in Buckets) if (px <= b * 1.1) return b; return Buckets[Buckets.Length - 1]; }
        /// <summary>
        /// The "r|" prefix with dv and Full keeps remote keys apart from local paths; a null local
        /// path becomes an empty key.
        /// </summary>
        private static string BaseKey(string path, Item remote) { return remote == null ? (path ?? "") : "r|" + remote.dv + "|" + remote.Full; }
        public static bool HasFailed(string path, Item remote) { lock (lk) return failed.Contains(BaseKey(path, remote)); }

        // 요청하지 않고 캐시만 본다 — 큰 걸 부르다 작은 게 보이는 shim 동안 칸이 빈 채로 남지 않게
        public static Bitmap Peek(string path, Item remote, int px) {
            string baseKey = BaseKey(path, remote);
            lock (lk) {
                Bitmap b;
                int want = Bucket(px);
                // Exact size first, then the largest cached size, so a cell zoomed larger still
                // shows a smaller image.
                if (map.TryGetValue(baseKey + "|" + want, out b)) return b;
                for (int i = Buckets.Length - 1; i >= 0; i--) if (map.TryGetValue(baseKey + "|" + Buckets[i], out b)) return b;
                return null;
            }
        }

        /// <summary>
        /// Returns the cached bitmap for the bucket, or queues it and returns any other cached size
        /// or null; callers repaint on Ready.
        /// </summary>
        public static Bitmap Get(string path, Item remote, int px) {
            int b = Bucket(px);
            string baseKey = BaseKey(path, remote);
            string key = baseKey + "|" + b;
            lock (lk) {
                Bitmap bmp;
                if (map.TryGetValue(key, out bmp)) { Touch(key); return bmp; }
                if (failed.Contains(baseKey)) return null;                          // 망가진 파일은 부를 때마다 안 뜬다
                if (!pending.Contains(key)) {
                    pending.Add(key);
                    stack.Add(new Req { key = key, baseKey = baseKey, path = path, size = b, remote = remote });
                    // Past 300 queued requests the oldest is dropped and unmarked as pending, so a
                    // later Get can queue it again.
                    if (stack.Count > 300) { pending.Remove(stack[0].key); stack.RemoveAt(0); }
                    Monitor.PulseAll(lk);
                }
                // Runs after queueing, so a cell shows a cached size of another bucket while the
                // wanted one is built.
                for (int i = Buckets.Length - 1; i >= 0; i--) if (map.TryGetValue(baseKey + "|" + Buckets[i], out bmp)) return bmp;
            }
            // Called outside the lock; Start takes the lock itself before creating threads.
            Start();
            return null;
        }
        private static void Touch(string key) { LinkedListNode<string> n; if (nodes.TryGetValue(key, out n)) { lru.Remove(n); lru.AddLast(n); } }
        private static void Start() {
            if (workers != null) return;
            // Threads are background so they never keep the process alive, and STA so the build
            // code runs in a single-threaded apartment.
            lock (lk) { if (workers != null) return; workers = new Thread[3]; for (int i = 0; i < workers.Length; i++) { var t = new Thread(Loop); t.IsBackground = true; t.SetApartmentState(ApartmentState.STA); t.Name = "찾아줌-썸네일" + i; t.Start(); workers[i] = t; } }
        }
        private static void Loop() { while (true) {
            // Waits until a request arrives, then takes the newest one from the end of the list.
            Req r; lock (lk) { while (stack.Count == 0) Monitor.Wait(lk); r = stack[stack.Count - 1]; stack.RemoveAt(stack.Count - 1); }
            Bitmap bmp = null;
            // Any exception counts as a failure, the same as a null result.
            try { bmp = Make(r); } catch { bmp = null; }
            lock (lk) {
                pending.Remove(r.key);
                if (bmp == null) { failed.Add(r.baseKey); }
                else {
                    if (!map.ContainsKey(r.key)) { map[r.key] = bmp; nodes[r.key] = lru.AddLast(r.key); pixels += (long)bmp.Width * bmp.Height;
                        // Stops evicting once 50 entries remain even if still over budget, and
                        // subtracts only pixels of entries actually in the map.
                        while (pixels > Budget && lru.Count > 50) { string k = lru.First.Value; lru.RemoveFirst(); nodes.Remove(k); Bitmap gone; if (map.TryGetValue(k, out gone)) { pixels -= (long)gone.Width * gone.Height; map.Remove(k); } }
                    }
                }
            }
            // Raised on the worker thread with no lock held, so handlers run off the UI thread;
            // their exceptions are swallowed to keep the worker alive.
            Action h = Ready; if (h != null) { try { h(); } catch { } }
        } }
        private static Bitmap Make(Req r) {
            // Remote items are fetched from the peer's thumbnail endpoint; no peer URL means
            // failure.
            if (r.remote != null) { string u = Media.PeerUrl(r.remote, "/api/thumb"); if (u == null) return null; return Media.FromBytes(Media.Fetch(u, 6000), r.size); }
            Bitmap s = Thumbs.Shell(r.path, r.size);
            // Only if no shell thumbnail came back, and only for extensions in Media.Gdi and files
            // under 80 MiB, is the whole file read into memory and decoded.
            if (s == null && Media.Gdi.Contains(Path.GetExtension(r.path))) { var fi = new FileInfo(r.path); if (fi.Exists && fi.Length < 80 * 1024 * 1024) s = Media.FromBytes(File.ReadAllBytes(r.path), r.size); }
            return Media.Fit(s, r.size);
        }
    }

    /// <summary>
    /// Hosts an ActiveX control chosen by class id; all control access below is late-bound through
    /// reflection.
    /// </summary>
    internal sealed class WmpHost : AxHost {
        /// <summary>
        /// Passes the class id to AxHost's constructor.
        /// </summary>
        public WmpHost() : base("6bf52a52-394a-11d3-b153-00c04f79faa6") { }
        // COM 등록과 wmp.dll을 확인한다
        public static bool Available {
            get {
                try {
                    return Type.GetTypeFromCLSID(new Guid("6BF52A52-394A-11d3-B153-00C04F79FAA6")) != null
                        && File.Exists(Path.Combine(Environment.SystemDirectory, "wmp.dll"));
                } catch { return false; }
            }
        }
        // 늦게 생성될 수 있다 — 매번 새로 뽑는다
        private object Ocx { get { return GetOcx(); } }
        /// <summary>
        /// GetProp reads a property, SetProp sets one and Call invokes a method, each by name on
        /// whatever object the control returns.
        /// </summary>
        private static object GetProp(object o, string n) { return o.GetType().InvokeMember(n, System.Reflection.BindingFlags.GetProperty, null, o, null); }
        private static void SetProp(object o, string n, object v) { o.GetType().InvokeMember(n, System.Reflection.BindingFlags.SetProperty, null, o, new object[] { v }); }
        private static void Call(object o, string n, params object[] a) { o.GetType().InvokeMember(n, System.Reflection.BindingFlags.InvokeMethod, null, o, a); }
        public void Play(string url, bool mute, bool controls, bool loop) { Play(url, mute, controls, loop, true); }
        /// <summary>
        /// Sets display and settings before URL so mute, autoStart and loop are in force when
        /// loading begins; any COM error is swallowed and nothing plays.
        /// </summary>
        public void Play(string url, bool mute, bool controls, bool loop, bool auto) {
            try {
                object o = Ocx; if (o == null) return;
                SetProp(o, "uiMode", controls ? "full" : "none");
                SetProp(o, "stretchToFit", true);
                SetProp(o, "enableContextMenu", false);
                object s = GetProp(o, "settings");
                SetProp(s, "mute", mute); SetProp(s, "autoStart", auto);
                Call(s, "setMode", "loop", loop);
                // Volume is set only when not muted.
                if (!mute) SetProp(s, "volume", 70);
                SetProp(o, "URL", url);
            } catch { }
        }
        /// <summary>
        /// Stops through the controls object, then clears URL; failures are ignored.
        /// </summary>
        public void StopPlay() { try { object o = Ocx; if (o != null) { Call(GetProp(o, "controls"), "stop"); SetProp(o, "URL", ""); } } catch { } }
    }
    // "글자"가 아니라 "사진 상자" — 열·행을 계산하고 보이는 칸만 그린다
    internal sealed class ThumbGrid : Control {
        /// <summary>
        /// Number of items; item data is pulled on demand through get by index.
        /// </summary>
        public int count;
        public int cell = 160;
        public Func<int,RowData> get;
        /// <summary>
        /// Sorted indexes of selected items; focus is the keyboard cursor and anchor is where a
        /// Shift range starts, both -1 when unset.
        /// </summary>
        public readonly SortedSet<int> sel = new SortedSet<int>();
        public int focus = -1;
        private int anchor = -1;
        private int scrollY;
        private readonly VScrollBar sb = new VScrollBar();
        public event Action<int> Activate, Zoom;
        public event Action SelChanged, DragOut;
        public event Action<Point> MenuAt;
        public Func<string[]> Highlights;

        public ThumbGrid() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = T.Bg;
            sb.Dock = DockStyle.Right; Controls.Add(sb);
            // Both events copy the bar value into scrollY, which is the offset every cell
            // rectangle subtracts.
            sb.Scroll += delegate { scrollY = sb.Value; Invalidate(); };
            sb.ValueChanged += delegate { scrollY = sb.Value; Invalidate(); };
        }
        private int Pad { get { return T.D(14); } }
        private int Gap { get { return T.D(10); } }
        private int CellW { get { return cell + T.D(16); } }
        private int CellH { get { return cell + T.D(58); } }
        /// <summary>
        /// Adds one Gap back because n cells need only n-1 gaps: with 765 px free, Pad 14, Gap 10
        /// and CellW 176, (765-28+10)/186 gives 4 columns; never less than 1.
        /// </summary>
        public int Cols { get { return Math.Max(1, (Width - sb.Width - Pad * 2 + Gap) / (CellW + Gap)); } }
        /// <summary>
        /// Ceiling division, so 9 items in 4 columns need 3 rows; zero items need none.
        /// </summary>
        private int Rows { get { return (count + Cols - 1) / Cols; } }
        private int TotalH { get { return Pad * 2 + Rows * (CellH + Gap); } }
        private Rectangle CellRect(int i) {
            int c = i % Cols, r = i / Cols;
            int totalW = Cols * (CellW + Gap) - Gap;
            // Centres the block of columns but never starts closer than Pad to the left edge.
            int x0 = Math.Max(Pad, (Width - sb.Width - totalW) / 2);
            return new Rectangle(x0 + c * (CellW + Gap), Pad + r * (CellH + Gap) - scrollY, CellW, CellH);
        }
        private void UpdateScroll() {
            int view = Math.Max(1, Height);
            int max = Math.Max(0, TotalH - view);
            sb.Minimum = 0;
            sb.LargeChange = view;                       // .NET은 Maximum - LargeChange + 1까지 스크롤한다
            sb.SmallChange = CellH / 3 + 1;
            // With LargeChange = view the highest reachable value is max+view-1-view+1 = max, the
            // top of the last screen.
            sb.Maximum = max + view - 1;
            // Clamps after a resize or count change may have shrunk the content.
            if (scrollY > max) scrollY = max; if (scrollY < 0) scrollY = 0;
            if (sb.Value != scrollY) sb.Value = scrollY;
            // Disabled when everything fits.
            sb.Enabled = max > 0;
        }
        protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateScroll(); Invalidate(); }

        /// <summary>
        /// Use for a new result set; SetCount keeps selection and scroll for a list that grew or
        /// shrank.
        /// </summary>
        public void Reset(int n) { count = n; sel.Clear(); focus = -1; anchor = -1; scrollY = 0; UpdateScroll(); Invalidate(); }
        public void SetCount(int n) {
            // Drops selected indexes past the new end and pulls focus and anchor back inside;
            // with n = 0 both become -1.
            count = n; sel.RemoveWhere(delegate(int x) { return x >= n; });
            if (focus >= n) focus = n - 1;
            if (anchor >= n) anchor = n - 1;
            UpdateScroll(); Invalidate();
        }
        public void SetCell(int px) {
            // Remembers the focused item, or the top visible one, and centres it after the cell
            // size changes; TopIndex gives -1 when empty, which skips this.
            int keep = focus >= 0 ? focus : TopIndex();
            cell = px; UpdateScroll();
            if (keep >= 0) EnsureVisible(keep, true);
            Invalidate();
        }
        public int TopIndex() { int r = Math.Max(0, (scrollY - Pad) / (CellH + Gap)); return Math.Min(count - 1, r * Cols); }
        public void EnsureVisible(int i, bool center) {
            if (i < 0 || i >= count) return;
            var rr = CellRect(i);
            // Centring puts the cell mid-view; otherwise it scrolls just enough to show it with a
            // Gap margin, and UpdateScroll clamps the result.
            if (center) scrollY += rr.Top - (Height - CellH) / 2;
            else if (rr.Top < 0) scrollY += rr.Top - Gap;
            else if (rr.Bottom > Height) scrollY += rr.Bottom - Height + Gap;
            UpdateScroll(); Invalidate();
        }
        public int HitTest(Point p) {
            int firstRow = Math.Max(0, (scrollY - Pad) / (CellH + Gap));
            // Tests only cells from the first visible row through a few rows past the viewport
            // height.
            for (int i = firstRow * Cols; i < count && i < firstRow * Cols + Cols * ((Height / (CellH + Gap)) + 3); i++)
                if (CellRect(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.Clear(BackColor);
            if (count == 0 || get == null) return;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            int cols = Cols;
            int firstRow = Math.Max(0, (scrollY - Pad) / (CellH + Gap));
            // Covers the visible rows plus up to three more, so cells just below the view are
            // requested early.
            for (int i = firstRow * cols; i < Math.Min(count, ((scrollY + Height) / (CellH + Gap) + 3) * cols); i++) {
                RowData d = get(i); if (d == null) continue;
                var rr = CellRect(i);
                // 화면 밖은 부르지 않는다 — 채워지면 다시 그린다
                bool onScreen = rr.Bottom >= 0 && rr.Top <= Height;
                // Cells outside the viewport only request their thumbnail and are not drawn.
                if (!onScreen) { if (Media.CanThumb(d.Ext)) ThumbCache.Get(d.full, d.remote, cell); continue; }
                bool isSel = sel.Contains(i);
                if (isSel || i == focus) {
                    using (var p = T.Round(rr, T.D(10))) {
                        // Selection fill is stronger while the grid has focus; the focus outline
                        // appears only when focused, hence the repaint in the focus events.
                        if (isSel) using (var b = new SolidBrush(Focused ? T.AccSel : T.AccSoft)) g.FillPath(b, p);
                        if (i == focus && Focused) using (var pen = new Pen(T.Acc, T.D(1.5f))) g.DrawPath(pen, p);
                    }
                }
                var box = new Rectangle(rr.X + T.D(8), rr.Y + T.D(8), cell, cell);
                DrawThumb(g, d, box, cell);
                var tr = new Rectangle(rr.X + T.D(4), box.Bottom + T.D(6), rr.Width - T.D(8), T.D(40));
                TextRenderer.DrawText(g, d.name, T.Small, tr, T.Fg, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }
        }
        // 상자 안 가운데에 맞춘다
        public static void DrawThumb(Graphics g, RowData d, Rectangle box, int px) {
            // Files Media.CanThumb rejects go straight to the icon below.
            Bitmap bmp = Media.CanThumb(d.Ext) ? ThumbCache.Get(d.full, d.remote, px) : null;
            if (bmp != null) {
                // 키우기도 한다 — 작은 원본은 두 배까지만
                double sc = Math.Min((double)box.Width / bmp.Width, (double)box.Height / bmp.Height);
                // Small bitmaps are capped at double size: px 256 and a 100x80 bitmap in a 256 box
                // give 2.56, cut to 2, so 200x160.
                if (sc > 1 && bmp.Width < px / 2) sc = Math.Min(sc, 2.0);
                int dw = Math.Max(1, (int)(bmp.Width * sc)), dh = Math.Max(1, (int)(bmp.Height * sc));
                var rr = new Rectangle(box.X + (box.Width - dw) / 2, box.Y + (box.Height - dh) / 2, dw, dh);
                try {
                    // A faint shadow one pixel right and two down, then the image and a thin
                    // border.
                    using (var sh = new SolidBrush(Color.FromArgb(18, 0, 0, 0))) g.FillRectangle(sh, rr.X + 1, rr.Y + 2, rr.Width, rr.Height);
                    g.DrawImage(bmp, rr);
                    using (var pn = new Pen(Color.FromArgb(30, 0, 0, 0))) g.DrawRectangle(pn, rr.X, rr.Y, rr.Width - 1, rr.Height - 1);
                } catch { }
                if (Media.IsVid(d.Ext) && box.Width >= 40) PlayBadge(g, rr);
                return;
            }
            // 대체 아이콘
            Bitmap ic = Icons.Get(d.name, d.remote == null ? d.full : null, d.isDir, true);
            if (ic != null) {
                int sz = Math.Min(Math.Max(16, box.Width / 2), T.D(64));   // 아이콘은 파일 종류를 보일 뿐이라 칸을 채우지 않는다
                if (box.Width < 40) sz = Math.Min(box.Width, T.D(16));   // 작은 칸에서는 칸에 맞춰 줄인다
                g.DrawImage(ic, new Rectangle(box.X + (box.Width - sz) / 2, box.Y + (box.Height - sz) / 2, sz, sz));
            }
            if (Media.IsVid(d.Ext) && box.Width >= 40) PlayBadge(g, box);
        }
        // 반투명 원 위에 재생 삼각형
        private static void PlayBadge(Graphics g, Rectangle rr) {
            // Diameter is a quarter of the shorter side, kept between T.D(16) and T.D(40).
            int d = Math.Max(T.D(16), Math.Min(T.D(40), Math.Min(rr.Width, rr.Height) / 4));
            var c = new Rectangle(rr.X + (rr.Width - d) / 2, rr.Y + (rr.Height - d) / 2, d, d);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(Color.FromArgb(150, 0, 0, 0))) g.FillEllipse(b, c);
            // Triangle points are fractions of the circle's size, so it scales with the badge.
            var pts = new PointF[] { new PointF(c.X + d * 0.40f, c.Y + d * 0.30f), new PointF(c.X + d * 0.40f, c.Y + d * 0.70f), new PointF(c.X + d * 0.72f, c.Y + d * 0.50f) };
            g.FillPolygon(Brushes.White, pts);
        }

        // Ctrl+휠은 줌, 그 밖에는 스크롤
        protected override void OnMouseWheel(MouseEventArgs e) {
            // Zoom receives +1 or -1; the grid leaves the size change to its handler.
            if ((ModifierKeys & Keys.Control) != 0) { var z = Zoom; if (z != null) z(e.Delta > 0 ? 1 : -1); return; }
            // One standard wheel notch of 120 scrolls half a row.
            scrollY -= e.Delta * (CellH + Gap) / 240;
            UpdateScroll(); Invalidate();
        }

        /// <summary>
        /// Claims arrow, Home, End and paging keys so they reach OnKeyDown instead of moving focus
        /// to another control.
        /// </summary>
        protected override bool IsInputKey(Keys k) {
            switch (k & Keys.KeyCode) {
                case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: case Keys.Home: case Keys.End:
                case Keys.Prior: case Keys.Next: return true;
                default: return base.IsInputKey(k);
            }
        }
        private void MoveTo(int i, bool shift, bool ctrl) {
            if (count == 0) return;
            i = Math.Max(0, Math.Min(count - 1, i));
            // Shift with an anchor replaces the selection with the whole range and keeps the
            // anchor; a plain move selects one item and resets the anchor.
            if (shift && anchor >= 0) { sel.Clear(); for (int k = Math.Min(anchor, i); k <= Math.Max(anchor, i); k++) sel.Add(k); }
            else if (!ctrl) { sel.Clear(); sel.Add(i); anchor = i; }
            focus = i; EnsureVisible(i, false); Invalidate();
            // Raised even when nothing changed.
            var h = SelChanged; if (h != null) h();
        }
        // 바깥에서 고른 자리를 선택하고 보이는 칸에 올린다
        public void Select(int i) { MoveTo(i, false, false); }
        protected override void OnKeyDown(KeyEventArgs e) {
            // A page is the number of whole visible rows times the columns, at least one row.
            int f = focus < 0 ? 0 : focus, cols = Cols, page = Math.Max(1, Height / (CellH + Gap)) * cols;
            switch (e.KeyCode) {
                case Keys.Left: MoveTo(focus < 0 ? 0 : f - 1, e.Shift, false); e.Handled = true; break;
                case Keys.Right: MoveTo(focus < 0 ? 0 : f + 1, e.Shift, false); e.Handled = true; break;
                // With no focus, Up and Page Up go negative and MoveTo clamps them to 0; Left,
                // Right and Down start at 0.
                case Keys.Up: MoveTo(f - cols, e.Shift, false); e.Handled = true; break;
                case Keys.Down: MoveTo(focus < 0 ? 0 : f + cols, e.Shift, false); e.Handled = true; break;
                case Keys.Prior: MoveTo(f - page, e.Shift, false); e.Handled = true; break;
                case Keys.Next: MoveTo(f + page, e.Shift, false); e.Handled = true; break;
                case Keys.Home: MoveTo(0, e.Shift, false); e.Handled = true; break;
                case Keys.End: MoveTo(count - 1, e.Shift, false); e.Handled = true; break;
            }
            base.OnKeyDown(e);
        }
        private Point down;
        private bool dragArmed;
        protected override void OnMouseDown(MouseEventArgs e) {
            Focus();
            int i = HitTest(e.Location);
            if (e.Button == MouseButtons.Left) {
                // Clicking empty space clears the selection unless Control is held.
                if (i < 0) { if (!ModifierKeys.HasFlag(Keys.Control)) { sel.Clear(); Invalidate(); var h = SelChanged; if (h != null) h(); } return; }
                bool ctrl = (ModifierKeys & Keys.Control) != 0, shift = (ModifierKeys & Keys.Shift) != 0;
                // Control toggles one item and makes it the new anchor.
                if (ctrl) { if (!sel.Remove(i)) sel.Add(i); focus = i; anchor = i; Invalidate(); var h = SelChanged; if (h != null) h(); }
                else if (shift) MoveTo(i, true, false);
                else if (!sel.Contains(i)) MoveTo(i, false, false);
                else { focus = i; Invalidate(); var h = SelChanged; if (h != null) h(); }
                // Any left press on an item arms a drag, including one on an already selected
                // item, which keeps the multi-selection for dragging.
                down = e.Location; dragArmed = true;
            } else if (e.Button == MouseButtons.Right && i >= 0 && !sel.Contains(i)) MoveTo(i, false, false);
            base.OnMouseDown(e);
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            if (dragArmed && e.Button == MouseButtons.Left)
                if (Math.Abs(e.X - down.X) > SystemInformation.DragSize.Width || Math.Abs(e.Y - down.Y) > SystemInformation.DragSize.Height) {
                    dragArmed = false; var h = DragOut; if (h != null) h();
                }
            base.OnMouseMove(e);
        }
        /// <summary>
        /// The menu opens on release, and only over an item; a right press has already selected an
        /// unselected item.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { dragArmed = false; if (e.Button == MouseButtons.Right && MenuAt != null && HitTest(e.Location) >= 0) MenuAt(e.Location); base.OnMouseUp(e); }
        /// <summary>
        /// Double-click activates the item under the pointer, not the focused one.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e) { int i = HitTest(e.Location); if (i >= 0) { var h = Activate; if (h != null) h(i); } base.OnMouseDoubleClick(e); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    }
}
