/*
 * Hosts a system preview handler inside this control. Open finds the handler's CLSID in the
 * registry for the file's extension, creates the handler, and tries file, item and stream
 * initialization until one works, then sets the window and rectangle and calls DoPreview. Every
 * COM call made during Open and during release runs under a timer that cancels the pending call on
 * the UI thread when it overruns, and a cancelled Unload marks the handler so it is skipped for
 * the rest of the process. After a clean Unload the handler object is held in a warm table until a
 * timer releases it. The registry lookups, the working initialization methods and the skipped
 * handlers are kept in static tables shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Garrario
{
    /// <summary>
    /// 윈도우의 문서 미리보기 처리기(IPreviewHandler)로 파일 내용을 보여준다.
    ///
    /// 탐색기가 파일 하나씩 만들어 그 안에서 되게 하는 방식은, 미리보기 처리기가 처리 단위를 버리지 않는 까닭에 선택한 파일이
    /// 커질수록 메모리가 쌓이고, 오래 품을수록 속도가 떨어지며, 여럿에서 처리기가 잘못되어 탐색기 자체가 멈추기까지 했다.
    /// 그래서 탐색기에 기대지 않고 우리가 직접 처리기를 만들고 품고 놓는다. 처리기마다 처리 단위를 버리는 방식이 다를 수
    /// 있으나, 고용량 CSV처럼 도구에 따라 진행 표시 창을 띄우는 경우엔 글 보기로 내리는 쪽이 옳다.
    /// </summary>
    internal sealed class PreviewHost : Control
    {
        /// <summary>
        /// Registry subkey under which an extension, ProgID or association key names its preview
        /// handler CLSID; its GUID part equals IID_IPreviewHandler below.
        /// </summary>
        private const string ShellexKey = @"shellex\{8895b1c6-b41f-4c1c-a562-0d564250836f}";
        private const uint CLSCTX_INPROC_SERVER = 0x1;
        private const uint CLSCTX_LOCAL_SERVER = 0x4;
        /// <summary>
        /// Read-only stream that still lets other processes open, read and write the file while it
        /// is previewed.
        /// </summary>
        private const uint STGM_READ = 0x00000000;
        private const uint STGM_SHARE_DENY_NONE = 0x00000040;
        /// <summary>
        /// HRESULT a call returns after CoCancelCall interrupts it; every check for it turns into
        /// result -2 or a stuck entry.
        /// </summary>
        private const int RPC_E_CALL_CANCELED = unchecked((int)0x80010002);

        // 미리보기를 만들어 주지 않았으나 응답은 하던 처리기들. 다시 시도하지 않는다.
        private static readonly HashSet<Guid> stuck = new HashSet<Guid>();

        // 처리기별로 작동한 초기화 방법. 0=파일, 1=항목, 2=스트림.
        private static readonly Dictionary<Guid, int> goodMethod = new Dictionary<Guid, int>();

        /// <summary>
        /// Milliseconds Open allows before the first cancel; the timer then repeats the cancel
        /// every second until the call returns.
        /// </summary>
        public int TimeoutMs = 8000;
        /// <summary>
        /// Empty after a successful Open; otherwise it holds the text set by the step that failed
        /// last.
        /// </summary>
        public string LastError = "";

        public PreviewHost()
        {
            BackColor = Color.White;
            // Selectable so the control can take focus, which OnGotFocus passes on to the handler.
            SetStyle(ControlStyles.Selectable, true);
        }

        private static void Tr(string s)
        {
            // Trace is copied to a local so a null set by another thread between check and call
            // cannot throw; exceptions from the sink are swallowed.
            Action<string> t = Trace;
            if (t != null) { try { t(s); } catch { } }
        }

        /// <summary>등록된 보기 방식 처리기만 쓰도록 한다. 기본 보기기는 글 보기로 내린다.</summary>
        public static bool HasHandler(string ext) { return Lookup(ext) != Guid.Empty; }

        /// <summary>
        /// Replaces whatever is shown with a preview of path and returns true on success; on false,
        /// LastError holds the reason and nothing stays loaded. The timer cancels calls on the
        /// thread that runs Open, so it must be the thread that owns the control's handle.
        /// </summary>
        public bool Open(string path)
        {
            // Only one handler is ever loaded; the previous one goes through the guarded release
            // before anything new is created.
            Unload();
            LastError = "";
            if (string.IsNullOrEmpty(path)) { LastError = "경로 없음"; return false; }
            Guid clsid;
            try
            {
                if (!File.Exists(path)) { LastError = "파일 없음"; return false; }
                clsid = Lookup(Path.GetExtension(path));
            }
            catch (Exception e) { LastError = e.Message; return false; }
            if (clsid == Guid.Empty) { LastError = "처리기 없음"; return false; }
            // A handler whose Unload was cancelled earlier in this process is not created again,
            // so one hung handler costs at most one timeout.
            lock (stuck) { if (stuck.Contains(clsid)) { LastError = "처리기 응답 없음(이번 실행에서 건너뜀)"; return false; } }
            // Set before creation so ReleaseHandler knows which CLSID to mark stuck or to key the
            // warm table by.
            curClsid = clsid;
            IntPtr hwnd;
            // Reading Handle creates the window if it does not exist yet; the handler is parented
            // to it.
            try { hwnd = Handle; } catch (Exception e) { LastError = e.Message; return false; }
            uiThread = GetCurrentThreadId();
            bool guard = false;
            // If cancellation cannot be enabled on this thread, no timer is started and the calls
            // run without a time limit.
            try { guard = CoEnableCallCancellation(IntPtr.Zero) >= 0; } catch { }
            // Each guarded section takes a new gen value and bumps it again when it ends, so a
            // callback from an earlier timer sees gen != my and does nothing.
            int my = Interlocked.Increment(ref gen);
            System.Threading.Timer timeout = null;
            bool opened = false;
            try
            {
                inCall = true;
                if (guard)
                {
                    uint tid = uiThread;
                    // Runs on a pool thread: after TimeoutMs and then every second, it cancels the
                    // UI thread's pending outgoing call while this Open is still inside the
                    // handler.
                    timeout = new System.Threading.Timer(delegate
                    {
                        if (gen != my || !inCall) return;
                        try { CoCancelCall(tid, 0); } catch { }
                    }, null, TimeoutMs, 1000);
                }
                opened = OpenCore(clsid, path, hwnd);
            }
            catch (Exception e) { LastError = e.Message; opened = false; }
            finally
            {
                // Cleared before the timer is disposed, so a callback already running does not
                // cancel a later, unrelated call.
                inCall = false;
                Interlocked.Increment(ref gen);
                if (timeout != null) timeout.Dispose();
                if (guard) { try { CoDisableCallCancellation(IntPtr.Zero); } catch { } }
            }
            // A failed Open releases any half-built handler through the guarded path; if that
            // Unload is cancelled, the CLSID lands in stuck.
            if (!opened) Unload();
            return opened;
        }

        /// <summary>
        /// Tries the method cached for this CLSID first, then 0, 1 and 2 in order, skipping the one
        /// already tried. With method 2 cached the order is 2, 0, 1; with nothing cached, step -1
        /// is skipped and the order is 0, 1, 2. A success stores the method for the next file of
        /// the same handler.
        /// </summary>
        private bool OpenCore(Guid clsid, string path, IntPtr hwnd)
        {
            int method = -1;
            lock (goodMethod) { int g; if (goodMethod.TryGetValue(clsid, out g)) method = g; }
            for (int step = -1; step < 3; step++)
            {
                int m = step < 0 ? method : step;
                if (m < 0 || step >= 0 && step == method) continue;
                int r = Attempt(clsid, path, hwnd, m);
                if (r == 1)
                {
                    lock (goodMethod) { goodMethod[clsid] = m; }
                    return true;
                }
                if (r == -2) return false;          // 응답 없음. 방법을 바꾸어 보아도 소용없다.
                // The release sets handler to null, so the next Attempt creates a fresh instance
                // before trying another method.
                if (r == -1) ReleaseHandler(false);  // 초기화만 않으면 아직 아무 문도 열리지 않아 다른 방법으로 이어 본다
            }
            // Keeps the error from the last failed attempt; the generic text appears only when
            // every method returned 0 without setting one.
            if (LastError.Length == 0) LastError = "초기화 방법 없음";
            // Result 0 leaves the created handler in place for the next method, so the last one
            // must be released here.
            ReleaseHandler(false);
            return false;
        }

        // 1=됨, 0=준비 미달(다른 초기화 방법으로 이어 본다), -1=이 파일에서 실패, -2=응답 없음(건너뜀 등록)
        private int Attempt(Guid clsid, string path, IntPtr hwnd, int method)
        {
            int hr;
            // The object survives a 0 result, so creation happens only on the first attempt or
            // after a -1 released it.
            if (handler == null)
            {
                Guid iid = IID_IPreviewHandler;
                Tr("만들기 " + clsid);
                // Out-of-process server first, so calls into the handler cross processes and
                // CoCancelCall can interrupt them; in-process only if that fails.
                hr = CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_LOCAL_SERVER, ref iid, out IntPtr pUnk);
                if (hr == RPC_E_CALL_CANCELED) { LastError = "시간 넘김(만들기)"; return -2; }
                if (hr < 0 || pUnk == IntPtr.Zero)
                    hr = CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_INPROC_SERVER, ref iid, out pUnk);
                if (hr < 0 || pUnk == IntPtr.Zero) { LastError = "만들기 실패 0x" + hr.ToString("X8"); return -2; }
                // The runtime wrapper takes its own reference, so the raw pointer from
                // CoCreateInstance is released at once.
                try { handler = Marshal.GetObjectForIUnknown(pUnk); }
                finally { Marshal.Release(pUnk); }
                ph = handler as IPreviewHandlerSh;
                if (ph == null) { LastError = "IPreviewHandler 없음"; return -2; }
            }

            string how;
            if (method == 0)
            {
                var fh = handler as IInitializeWithFileSh;
                // A handler lacking this interface gives 0, which moves on to the next method
                // without discarding the instance.
                if (fh == null) return 0;
                how = "파일"; hr = fh.Initialize(path, 0);
            }
            else if (method == 1)
            {
                var fh = handler as IInitializeWithItemSh;
                if (fh == null) return 0;
                Guid iidItem = IID_IShellItem;
                // A path the shell cannot parse into an item also counts as 0.
                if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iidItem, out IntPtr item) < 0 || item == IntPtr.Zero) return 0;
                how = "항목";
                try { hr = fh.Initialize(item, 0); } finally { Marshal.Release(item); }
            }
            else
            {
                var sh = handler as IInitializeWithStreamSh;
                if (sh == null) return 0;
                if (SHCreateStreamOnFileEx(path, STGM_READ | STGM_SHARE_DENY_NONE, 0, false, IntPtr.Zero, out IStream st) < 0 || st == null)
                { LastError = "파일 열기 실패"; return 0; }
                // Kept in a field so ReleaseHandler frees the stream only after the handler's
                // Unload.
                stream = st;
                how = "스트림"; hr = sh.Initialize(st, 0);
            }
            if (hr == RPC_E_CALL_CANCELED) { LastError = "시간 넘김(초기화)"; return -2; }
            // A handler that rejects this file through this method gives -1, and OpenCore moves on
            // with a new instance.
            if (hr < 0) { LastError = how + " 초기화 0x" + hr.ToString("X8"); return -1; }
            Tr("초기화 끝(" + how + ")");

            var visuals = handler as IPreviewHandlerVisualsSh;
            if (visuals != null)
            {
                // Colours are cosmetic; failures here do not stop the preview.
                try { visuals.SetBackgroundColor(ToColorRef(BackColor)); visuals.SetTextColor(ToColorRef(Color.Black)); } catch { }
            }

            RECTSh rc = Rc();
            // SetWindow, SetRect and DoPreview go in this order: the handler gets its parent
            // window and area before it draws.
            hr = ph.SetWindow(hwnd, ref rc);
            if (hr == RPC_E_CALL_CANCELED) { LastError = "시간 넘김(SetWindow)"; return -2; }
            if (hr < 0) { LastError = "SetWindow 0x" + hr.ToString("X8"); return -1; }
            ph.SetRect(ref rc);
            Tr("DoPreview");
            hr = ph.DoPreview();
            Tr("DoPreview 끝 0x" + hr.ToString("X8"));
            if (hr == RPC_E_CALL_CANCELED) { LastError = "시간 넘김(DoPreview)"; return -2; }
            if (hr < 0) { LastError = how + " DoPreview 0x" + hr.ToString("X8"); return -1; }
            LastError = "";
            return 1;
        }

        /// <summary>
        /// Public release, guarded by a 3-second cancel window, then a repaint of the empty
        /// control; with nothing loaded it only repaints.
        /// </summary>
        public void Unload()
        {
            ReleaseHandler(true);
            if (IsHandleCreated) Invalidate();
        }

        /// <summary>
        /// 처리기를 놓는다. DLL을 풀어내는 곳(Unload 호출)과 개체 해제(Release)를 따로 부른다.
        /// 응답하지 않는 처리기에서 Unload가 보류됐다면 안에서 다시 부르지 않는다.
        /// </summary>
        private void ReleaseHandler(bool guard)
        {
            // Fields are cleared before any COM call, so IsLoaded, OnResize and the warm timer see
            // nothing loaded even if the release hangs or throws.
            IPreviewHandlerSh oldPh = ph;
            object oldHandler = handler;
            IStream oldStream = stream;
            ph = null; handler = null; stream = null;
            if (oldPh == null && oldHandler == null && oldStream == null) return;
            // cls keys both the stuck set and the warm table.
            Guid cls = curClsid;
            Action act = delegate
            {
                bool keep = true;   // 처리기에서 완전히 빠져나왔는지. 응답하지 않으면 Unload가 보류되어 사라지는 것을 확인하지 못한다.
                if (oldPh != null)
                {
                    Tr("Unload");
                    int u = 0;
                    try { u = oldPh.Unload(); } catch { keep = false; }
                    Tr("Unload 끝 0x" + u.ToString("X8"));
                    // A cancelled Unload means the handler never returned; its CLSID is skipped
                    // for the rest of the process and the object is released instead of kept.
                    if (u == RPC_E_CALL_CANCELED) { keep = false; lock (stuck) { stuck.Add(cls); } }
                }
                // The stream is freed after Unload, so it is not gone while the handler is still
                // shutting down.
                if (oldStream != null) { try { Marshal.FinalReleaseComObject(oldStream); } catch { } }
                if (oldHandler != null)
                {
                    if (keep)
                    {
                        // 예열본은 여럿을 한 번에 품지 않는다. 마지막 것만 붙잡는다.
                        // Whatever the table held before, of any CLSID, is released after the new
                        // one takes its place.
                        List<object> prev = new List<object>(warm.Values);
                        warm.Clear();
                        warm[cls] = oldHandler;
                        foreach (object o in prev) { try { Marshal.FinalReleaseComObject(o); } catch { } }
                        StartWarmTimer();
                        Tr("붙잡아 둠");
                        return;
                    }
                    try { Marshal.FinalReleaseComObject(oldHandler); } catch { }
                    Tr("해제 끝");
                }
            };
            // guard is false when called from OpenCore, which already runs inside Open's own
            // cancel window.
            if (guard) Guarded(3000, act); else { try { act(); } catch { } }
        }

        // ---------- 처리기별로 품기 ----------

        /// <summary>응답하지 않는 처리기를 내려놓는 제한 시간. 넘기면 밀어서 내리고 품는 것을 포기한다.</summary>
        private void Guarded(int ms, Action act)
        {
            bool guard = false;
            System.Threading.Timer timeout = null;
            try
            {
                // Uses the same gen and inCall as Open, so starting here makes any Open timer
                // still pending do nothing.
                try { guard = CoEnableCallCancellation(IntPtr.Zero) >= 0; } catch { }
                if (guard)
                {
                    int my = Interlocked.Increment(ref gen);
                    uint tid = GetCurrentThreadId();
                    inCall = true;
                    // After ms, then every 500 ms, cancels the calling thread's pending outgoing
                    // call until the section ends; exceptions from act are swallowed.
                    timeout = new System.Threading.Timer(delegate
                    {
                        if (gen != my || !inCall) return;
                        try { CoCancelCall(tid, 0); } catch { }
                    }, null, ms, 500);
                }
                act();
            }
            catch { }
            finally
            {
                inCall = false;
                Interlocked.Increment(ref gen);
                if (timeout != null) timeout.Dispose();
                if (guard) { try { CoDisableCallCancellation(IntPtr.Zero); } catch { } }
            }
        }

        // 마지막 미리보기 뒤에 묵혀 둔다. 한때 여럿을 한꺼번에 품었으나 처리기 하나가 잘못되어 프로세스까지
        // 무거워지는 일이 있어 마지막 것만 품는 것으로 되돌림. 품지 않으면 프로세스가 가벼운 것은 scan_ms가 한결같아
        // 확인했고, 품지 않은 파일에선 다시 만들 때(180~230ms)만큼 읽기가 늦다. 그때는 글 보기가 대신한다(TextPreview).
        private readonly Dictionary<Guid, object> warm = new Dictionary<Guid, object>();
        /// <summary>
        /// Milliseconds a released handler stays held; zero or less releases it at once.
        /// </summary>
        public int KeepWarmMs = 20000;

        /// <summary>다른 미리보기를 닫음 = 선택을 옮김. 곧 돌아오면 묵혀 둔 처리기로 만든 시간을 아끼고, 오지 않으면 놓는다.</summary>
        private void StartWarmTimer()
        {
            if (KeepWarmMs <= 0) { ReleaseWarm(); return; }
            if (warmTimer == null)
            {
                // A WinForms timer, so Tick runs on the UI thread where the handler fields are
                // read and written.
                warmTimer = new System.Windows.Forms.Timer();
                warmTimer.Tick += delegate
                {
                    warmTimer.Stop();
                    // 다시 연 창을 닫을 때 타이머는 예약되고, 연 쪽은 이미 처리기를 붙잡고 있다. 닫기 순서가 바뀌면 방금 연 것을 날리게 된다.
                    if (ph == null) ReleaseWarm(); else StartWarmTimer();
                };
            }
            // Stopping and then starting restarts the countdown, so each release pushes the
            // deadline a full KeepWarmMs out.
            warmTimer.Stop();
            warmTimer.Interval = KeepWarmMs;
            warmTimer.Start();
        }

        /// <summary>
        /// True while a handler is attached; ReleaseHandler clears ph first thing.
        /// </summary>
        public bool IsLoaded { get { return ph != null; } }

        /// <summary>프로그램을 끝낼 때 품고 있던 것을 놓는다. 마지막에 DLL을 꺼내면 그때 해제가 실행되지 않아 프로세스가 남는다.</summary>
        private void ReleaseWarm()
        {
            if (warmTimer != null) warmTimer.Stop();
            if (warm.Count == 0) return;
            // The table is copied and cleared before any release, so its entries are gone even if
            // a release hangs and is cancelled.
            List<object> list = new List<object>(warm.Values);
            warm.Clear();
            Guarded(3000, delegate
            {
                foreach (object o in list)
                {
                    try { Marshal.FinalReleaseComObject(o); } catch { }
                }
                Tr("붙잡은 것 놓음 " + list.Count);
            });
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (ph != null)
            {
                // Keeps the handler's area equal to the client rectangle; errors from a handler
                // that is going away are ignored.
                try { RECTSh rc = Rc(); ph.SetRect(ref rc); } catch { }
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // Focus given to this control is passed on to the handler's own window.
            if (ph != null) { try { ph.SetFocus(); } catch { } }
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Released before the base call, while the window the handler was parented to still
            // exists.
            Unload();
            ReleaseWarm();
            base.OnHandleDestroyed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Also runs when Dispose comes from the finalizer, with every error swallowed; the
            // timer object is disposed only on the explicit path.
            try { Unload(); ReleaseWarm(); } catch { }
            if (disposing && warmTimer != null) { warmTimer.Dispose(); warmTimer = null; }
            base.Dispose(disposing);
        }

        private RECTSh Rc()
        {
            Rectangle r = ClientRectangle;
            // Client area in the control's own coordinates, the area the handler fills inside
            // hwnd.
            return new RECTSh { left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom };
        }

        /// <summary>
        /// Packs as 0x00BBGGRR: R=0x12, G=0x34, B=0x56 gives 0x00563412, and white gives
        /// 0x00FFFFFF.
        /// </summary>
        private static uint ToColorRef(Color c) { return (uint)(c.R | (c.G << 8) | (c.B << 16)); }

        // ---------- 처리되는 길 (shellex 한 곳만이 아니다. 실제 파일을 대조해 바로잡았다) ----------

        private static readonly Dictionary<string, Guid> cache = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Checks, in order, the extension's own key, its ProgID, SystemFileAssociations for the
        /// extension and then for its PerceivedType; the first GUID found wins. Results, including
        /// Guid.Empty, are cached per extension without regard to case, so a later registry change
        /// is not seen in this process.
        /// </summary>
        private static Guid Lookup(string ext)
        {
            if (string.IsNullOrEmpty(ext)) return Guid.Empty;
            // Accepts "csv" or ".csv"; both become ".csv" and share one cache entry.
            if (!ext.StartsWith(".")) ext = "." + ext;
            lock (cache) { Guid hit; if (cache.TryGetValue(ext, out hit)) return hit; }
            Guid g = Guid.Empty;
            try
            {
                g = Read(ext + "\\" + ShellexKey);
                if (g == Guid.Empty)
                {
                    string progId = null, perceived = null;
                    using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(ext))
                    {
                        if (k != null)
                        {
                            progId = k.GetValue("") as string;
                            perceived = k.GetValue("PerceivedType") as string;   // text/plain, text/xml, text/csv
                        }
                    }
                    // The extension key's default value names its ProgID.
                    if (!string.IsNullOrEmpty(progId)) g = Read(progId + "\\" + ShellexKey);
                    if (g == Guid.Empty) g = Read(@"SystemFileAssociations\" + ext + "\\" + ShellexKey);
                    if (g == Guid.Empty && !string.IsNullOrEmpty(perceived))
                        g = Read(@"SystemFileAssociations\" + perceived + "\\" + ShellexKey);
                }
            }
            catch { g = Guid.Empty; }
            lock (cache) { cache[ext] = g; }
            return g;
        }

        /// <summary>
        /// Reads the default value of a subkey under HKEY_CLASSES_ROOT and parses it as a GUID
        /// after trimming; a missing key, a non-string value or text that is not a GUID all give
        /// Guid.Empty.
        /// </summary>
        private static Guid Read(string sub)
        {
            try
            {
                using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(sub))
                {
                    if (k == null) return Guid.Empty;
                    string v = k.GetValue("") as string;
                    Guid g;
                    if (!string.IsNullOrEmpty(v) && Guid.TryParse(v.Trim(), out g)) return g;
                }
            }
            catch { }
            return Guid.Empty;
        }

        private static readonly Guid IID_IPreviewHandler = new Guid("8895b1c6-b41f-4c1c-a562-0d564250836f");
        private static readonly Guid IID_IShellItem = new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe");

        /// <summary>
        /// Optional diagnostic sink called through Tr; null turns tracing off.
        /// </summary>
        internal static Action<string> Trace = null;

        /// <summary>
        /// handler is the runtime wrapper for the COM object; ph, its IPreviewHandler view, is null
        /// whenever nothing is attached.
        /// </summary>
        private object handler;
        private IPreviewHandlerSh ph;
        private IStream stream;
        private Guid curClsid;
        /// <summary>
        /// gen and inCall are shared by Open and Guarded and read by timer callbacks on pool
        /// threads, hence volatile for inCall and Interlocked for gen.
        /// </summary>
        private int gen;
        private volatile bool inCall;
        private uint uiThread;
        private System.Windows.Forms.Timer warmTimer;

        /// <summary>
        /// Each HRESULT-returning import hands back the raw value; negative means failure.
        /// </summary>
        [DllImport("ole32.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CoCreateInstance(ref Guid rclsid, IntPtr pUnkOuter, uint dwClsContext, ref Guid riid, out IntPtr ppv);
        [DllImport("ole32.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CoEnableCallCancellation(IntPtr reserved);
        [DllImport("ole32.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CoDisableCallCancellation(IntPtr reserved);
        [DllImport("ole32.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CoCancelCall(uint dwThreadId, uint ulTimeout);
        [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern uint GetCurrentThreadId();
        [DllImport("shell32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, out IntPtr ppv);
        [DllImport("shlwapi.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int SHCreateStreamOnFileEx(string pszFile, uint grfMode, uint dwAttributes,
            [MarshalAs(UnmanagedType.Bool)] bool fCreate, IntPtr pstmTemplate, out IStream ppstm);

        /// <summary>
        /// Methods are declared in vtable order, and PreserveSig returns each HRESULT instead of
        /// throwing, which the RPC_E_CALL_CANCELED checks rely on.
        /// </summary>
        [ComImport, Guid("7f73be3f-fb79-493c-a6c7-7ee14e245841"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IInitializeWithItemSh
        {
            [PreserveSig] int Initialize(IntPtr psi, uint grfMode);
        }

        [ComImport, Guid("b7d14566-0509-4cce-a71f-0a554233bd9b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IInitializeWithFileSh
        {
            [PreserveSig] int Initialize([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, uint grfMode);
        }

        [ComImport, Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IInitializeWithStreamSh
        {
            [PreserveSig] int Initialize(IStream pstream, uint grfMode);
        }

        [ComImport, Guid("8895b1c6-b41f-4c1c-a562-0d564250836f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPreviewHandlerSh
        {
            [PreserveSig] int SetWindow(IntPtr hwnd, ref RECTSh prc);
            [PreserveSig] int SetRect(ref RECTSh prc);
            [PreserveSig] int DoPreview();
            [PreserveSig] int Unload();
            [PreserveSig] int SetFocus();
            [PreserveSig] int QueryFocus(out IntPtr phwnd);
            [PreserveSig] int TranslateAccelerator(ref MSGSh pmsg);
        }

        [ComImport, Guid("196bf9a5-b346-4ef0-aa1e-5dcdb76768b1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPreviewHandlerVisualsSh
        {
            [PreserveSig] int SetBackgroundColor(uint color);
            [PreserveSig] int SetFont(IntPtr plf);
            [PreserveSig] int SetTextColor(uint color);
        }

        /// <summary>
        /// Field order matches the Win32 RECT layout of four 32-bit ints.
        /// </summary>
        private struct RECTSh
        {
            public int left, top, right, bottom;
        }

        /// <summary>
        /// Mirrors the Win32 MSG layout, with the POINT split into ptX and ptY.
        /// </summary>
        private struct MSGSh
        {
            public IntPtr hwnd;
            public int message;
            public IntPtr wParam, lParam;
            public int time;
            public int ptX, ptY;
        }
    }
}
