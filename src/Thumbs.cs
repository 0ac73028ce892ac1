/*
 * Renders preview images of files through the Windows shell thumbnail engine and returns them as
 * JPEG bytes. Get builds a key from size, path and last-write time and checks a bounded cache. On
 * a miss it queues a Job for a single background STA worker that is started on first use, then
 * waits up to eight seconds for the result. Loop runs each job through Make, which gets a shell
 * bitmap from Shell, scales it to fit the size on white and encodes it. Jpeg is separate: it
 * starts its own STA thread for each call and uses Media.LoadFull instead of the shell engine.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Garrario {
    // IShellItemImageFactory 기반 썸네일 — Windows 대화상자와 같은 엔진.
    internal static class Thumbs {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHCreateItemFromParsingName(string path, IntPtr pbc,
            ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);
        [DllImport("gdi32.dll")] static extern int GetObject(IntPtr h, int size, ref BITMAP bm);
        [DllImport("gdi32.dll")] static extern int GetDIBits(IntPtr dc, IntPtr hb, uint start,
            uint lines, [Out] byte[] bits, ref BITMAPINFOHEADER bi, uint usage);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr h, IntPtr dc);

        /// <summary>
        /// The caller fills in path and size. The worker writes result and then sets done, so the
        /// caller reads result only after done is signalled.
        /// </summary>
        class Job { public string path; public int size; public byte[] result;
            public ManualResetEvent done = new ManualResetEvent(false); }
        /// <summary>
        /// Guarded by lock(jobs). The worker is created inside the same lock, so at most one worker
        /// thread is ever started.
        /// </summary>
        static readonly Queue<Job> jobs = new Queue<Job>();
        /// <summary>
        /// An AutoResetEvent stays signalled until a wait consumes it. A Set that arrives while the
        /// worker is busy therefore still wakes it later, and the worker drains the queue before it
        /// waits again.
        /// </summary>
        static readonly AutoResetEvent sig = new AutoResetEvent(false);
        static Thread worker;
        /// <summary>
        /// The key includes the file's last-write ticks, so a modified file misses the cache and
        /// its old entry only ages out through order.
        /// </summary>
        static readonly Dictionary<string, byte[]> cache = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Records keys in the order they were stored, so eviction is first-in-first-out. Cache
        /// hits do not move a key to the back.
        /// </summary>
        static readonly Queue<string> order = new Queue<string>();

        public static byte[] Get(string path, int size) {
            // For size 96 and path C:\a.jpg the key is 96|C:\a.jpg| followed by the ticks. An
            // unreadable timestamp gives 0 from SafeTime.
            string key = size + "|" + path + "|" + SafeTime(path);
            // A stored null result also counts as a hit.
            lock (cache) { byte[] v; if (cache.TryGetValue(key, out v)) return v; }
            var job = new Job { path = path, size = size };
            lock (jobs) {
                if (worker == null) {
                    worker = new Thread(Loop);
                    worker.IsBackground = true;
                    worker.SetApartmentState(ApartmentState.STA);
                    worker.Name = "찾아줌-미리보기";
                    worker.Start();
                }
                // 99%에서 멈춘 미리보기가 그 뒤의 모든 미리보기를 굶기지 않도록 한도
                if (jobs.Count > 64) return null;
                jobs.Enqueue(job);
            }
            sig.Set();
            // On timeout the job stays queued or in progress. The worker still finishes it, but
            // its result is neither returned nor cached.
            if (!job.done.WaitOne(8000)) return null;
            lock (cache) {
                cache[key] = job.result;
                // When more than 600 keys are queued, the oldest keys are removed from the cache.
                order.Enqueue(key);
                while (order.Count > 600) cache.Remove(order.Dequeue());
            }
            return job.result;
        }
        static long SafeTime(string p) { try { return File.GetLastWriteTimeUtc(p).Ticks; } catch { return 0; } }
        // 임시 STA 스레드에서 원본을 읽어 훨씬 큰 JPEG 미리보기를 만든다.
        public static byte[] Jpeg(string path, int max) {
            byte[] result = null;
            var done = new ManualResetEvent(false);
            // The lambda writes the captured result and then sets done. Any exception leaves
            // result null.
            var th = new Thread(() => {
                try {
                    using (Bitmap full = Media.LoadFull(path, max)) {
                        if (full != null) {
                            // Drawing onto a white canvas turns transparent areas white before
                            // JPEG encoding.
                            using (Bitmap flat = new Bitmap(full.Width, full.Height)) {
                                using (Graphics g = Graphics.FromImage(flat)) {
                                    g.Clear(Color.White);
                                    g.DrawImage(full, 0, 0, full.Width, full.Height);
                                }
                                ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(),
                                    c => c.MimeType == "image/jpeg");
                                var prm = new EncoderParameters(1);
                                prm.Param[0] = new EncoderParameter(Encoder.Quality, 88L);
                                using (var ms = new MemoryStream()) {
                                    flat.Save(ms, jpeg, prm);
                                    result = ms.ToArray();
                                }
                            }
                        }
                    }
                } catch { result = null; }
                done.Set();
            });
            th.IsBackground = true; th.SetApartmentState(ApartmentState.STA); th.Start();
            // After 30 seconds this returns whatever result holds at that moment, which is null
            // unless the thread has already finished.
            done.WaitOne(30000);
            return result;
        }
        /// <summary>
        /// Never returns. Catching every exception from Make makes sure done is always set, so a
        /// waiting Get is always released.
        /// </summary>
        static void Loop() {
            for (;;) {
                Job j = null;
                lock (jobs) { if (jobs.Count > 0) j = jobs.Dequeue(); }
                if (j == null) { sig.WaitOne(); continue; }
                try { j.result = Make(j.path, j.size); } catch { j.result = null; }
                j.done.Set();
            }
        }
        // 호버 미리보기와 판 안 미리보기가 같은 엔진을 쓴다(캐시·STA 스레드 공유)
        public static Bitmap Shell(string path, int size) {
            var guid = typeof(IShellItemImageFactory).GUID;
            IShellItemImageFactory f;
            // A nonzero HRESULT or a null interface yields null.
            if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref guid, out f) != 0 || f == null) return null;
            try {
                var sz = new SIZE { cx = size, cy = size };
                IntPtr hbmp;
                int hr = f.GetImage(sz, 0x09 /*THUMBNAILONLY|BIGGERSIZEOK*/, out hbmp);
                if (hr != 0 || hbmp == IntPtr.Zero) return null;
                try {
                    var bm = new BITMAP();
                    // Sizes outside 1 to 4096 are rejected, which caps the pixel buffer at
                    // 4096*4096*4 = 67,108,864 bytes.
                    if (GetObject(hbmp, Marshal.SizeOf(typeof(BITMAP)), ref bm) == 0
                        || bm.bmWidth <= 0 || bm.bmHeight <= 0 || bm.bmWidth > 4096 || bm.bmHeight > 4096)
                        return null;
                    int w = bm.bmWidth, h = bm.bmHeight;
                    var bi = new BITMAPINFOHEADER();
                    // The header is 40 bytes. A negative height asks for top-down rows, so row 0
                    // is the top, which matches the copy loop below.
                    bi.biSize = 40; bi.biWidth = w; bi.biHeight = -h; bi.biPlanes = 1; bi.biBitCount = 32;
                    // Four bytes per pixel with no padding, because 32-bit rows always end on a
                    // four-byte boundary.
                    var pix = new byte[w * h * 4];
                    IntPtr dc = GetDC(IntPtr.Zero);
                    int got;
                    try { got = GetDIBits(dc, hbmp, 0, (uint)h, pix, ref bi, 0); }
                    finally { ReleaseDC(IntPtr.Zero, dc); }
                    // got is the number of scan lines copied. Zero or an error gives null.
                    if (got <= 0) return null;
                    // 알파가 없는 경우 불투명으로 간주
                    bool anyAlpha = false;
                    // The alpha byte is at offset 3 of each four-byte pixel. The scan stops at the
                    // first nonzero alpha.
                    for (int p = 3; p < pix.Length; p += 4) if (pix[p] != 0) { anyAlpha = true; break; }
                    // If every alpha byte is zero, all are set to 255 so the image is not fully
                    // transparent.
                    if (!anyAlpha) for (int p = 3; p < pix.Length; p += 4) pix[p] = 255;
                    var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
                    var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
                    try {
                        // Rows are copied one at a time because the Bitmap's Stride may differ
                        // from w*4. The address is computed in long.
                        for (int y = 0; y < h; y++) Marshal.Copy(pix, y * w * 4, new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), w * 4);
                    } finally { bmp.UnlockBits(data); }
                    // The Bitmap holds its own copy of the pixels, so the finally below can delete
                    // the HBITMAP. The caller disposes the returned Bitmap.
                    return bmp;
                } finally { DeleteObject(hbmp); }
            } finally { Marshal.ReleaseComObject(f); }
        }
        static byte[] Make(string path, int size) {
            using (Bitmap src = Shell(path, size)) {
                if (src == null) return null;
                int w = src.Width, h = src.Height;
                // Only shrinks. For size 96 and a 400x300 source, ratio is 0.24, which gives
                // 96x72. A 50x40 source keeps ratio 1 and stays 50x40.
                double ratio = Math.Min(1.0, (double)size / Math.Max(w, h));
                // Max(1, ...) keeps a very thin image from getting a zero width or height.
                int nw = Math.Max(1, (int)(w * ratio)), nh = Math.Max(1, (int)(h * ratio));
                using (Bitmap outBmp = new Bitmap(nw, nh)) {
                    using (Graphics g = Graphics.FromImage(outBmp)) {
                        g.Clear(Color.White);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, 0, 0, nw, nh);
                    }
                    ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.MimeType == "image/jpeg");
                    EncoderParameters prm = new EncoderParameters(1);
                    prm.Param[0] = new EncoderParameter(Encoder.Quality, 82L);
                    using (var ms = new MemoryStream()) { outBmp.Save(ms, jpeg, prm); return ms.ToArray(); }
                }
            }
        }

        /// <summary>
        /// Declares only GetImage. PreserveSig makes it return the HRESULT instead of throwing.
        /// </summary>
        [ComImport]
        [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItemImageFactory {
            [PreserveSig] int GetImage(SIZE size, int flags, out IntPtr phbm);
        }
        [StructLayout(LayoutKind.Sequential)] struct SIZE { public int cx, cy; }
        [StructLayout(LayoutKind.Sequential)]
        struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public IntPtr bmBits; }
        [StructLayout(LayoutKind.Sequential)]
        struct BITMAPINFOHEADER {
            public int biSize, biWidth, biHeight; public short biPlanes, biBitCount;
            public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
        }
    }
}
