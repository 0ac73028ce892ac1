/*
 * Holds one result-row type and static media helpers for previews. Extension sets classify files,
 * bitmaps are resized and turned upright by their EXIF tag, bytes are fetched from a paired device
 * over HTTP, and size, length and camera details are read through the Windows shell. LoadFull
 * chooses between decoding the file itself and the shell preview, and both paths end in Fit, which
 * may dispose the bitmap it receives. Remote fetches take the peer address from App.I.net and send
 * the connection pin from App.I.cfg as a header.
 */
using System;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace Garrario {
    // 보기판용 행 하나 — 이 PC 파일이면 full, 휴대폰이면 remote 에 Item 이 들어가요.
    internal sealed class RowData {
        public string name, dir, full, dev;
        public bool isDir;
        public long size, time;
        public Item remote;
        /// <summary>
        /// Lower-cased and empty for folders, so it can be looked up directly in the Media sets.
        /// </summary>
        public string Ext { get { return isDir ? "" : Path.GetExtension(name).ToLowerInvariant(); } }
    }

    // 미리보기가 아는 종류와 품질 조절.
    internal static class Media {
        /// <summary>
        /// Splits on single spaces into a case-insensitive set, so ".JPG" and ".jpg" match the same
        /// entry.
        /// </summary>
        static HashSet<string> Set(string s) {
            return new HashSet<string>(s.Split(' '), StringComparer.OrdinalIgnoreCase);
        }
        public static readonly HashSet<string> Img = Set(".jpg .jpeg .jfif .png .gif .bmp .webp .heic .heif .tif .tiff .ico " +
            ".avif .psd " + ".raw .cr2 .cr3 .nef .arw .dng .orf .rw2 " + ".svg");
        public static readonly HashSet<string> Vid = Set(".mp4 .mkv .avi .mov .wmv .flv .webm .m4v .ts .mts .m2ts " +
            ".mpg .mpeg .3gp .vob");
        public static readonly HashSet<string> Extra = Set(".ai");
        public static readonly HashSet<string> Aud = Set(".mp3 .m4a .aac .wav .flac .ogg .opus .wma .mid .midi .aiff .ape");
        /// <summary>
        /// Only these are decoded straight from the file by LoadFull; every other type goes through
        /// the shell preview.
        /// </summary>
        public static readonly HashSet<string> Gdi = Set(".jpg .jpeg .jfif .png .gif .bmp .tif .tiff .ico"); // .NET 이 바로 그리는 것

        public static bool IsAud(string ext) { return Aud.Contains(ext); }
        public static bool IsImg(string ext) { return Img.Contains(ext); }
        public static bool IsVid(string ext) { return Vid.Contains(ext); }
        /// <summary>
        /// Extra adds types that get thumbnails without counting as images or videos.
        /// </summary>
        public static bool CanThumb(string ext) { return Img.Contains(ext) || Vid.Contains(ext) || Extra.Contains(ext); }

        // 최대 크기로 줄이기 — 더 클 때만 줄이고, 줄이면 원본은 버려요
        public static Bitmap Fit(Bitmap src, int max) {
            // If the image already fits, it is returned as is; otherwise src is disposed and a new
            // bitmap is returned, so callers must use only the return value. Example: 4000×3000
            // with max 1000 gives k = 0.25 and 1000×750.
            if (src == null) return null;
            int w = src.Width, h = src.Height;
            if (Math.Max(w, h) <= max) return src;
            double k = (double)max / Math.Max(w, h);
            // Math.Max(1, …) keeps a very thin image from reaching zero: 5000×2 with max 100 would
            // give a height of 0.04, which becomes 1.
            var b = new Bitmap(Math.Max(1, (int)(w * k)), Math.Max(1, (int)(h * k)), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(b)) {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(src, 0, 0, b.Width, b.Height);
            }
            src.Dispose();
            return b;
        }

        // 찍은 방향(EXIF)대로 돌림 — 휴대폰 사진이 옆으로 눕는 일을 막아요
        static void Orient(Image img) {
            // Turns the image in place by the standard EXIF orientation tag, reading only the
            // first byte of its value. 6 rotates it 90 degrees, 3 by 180 and 8 by 270, and the
            // other values add a mirror. A missing tag or any error leaves the image unchanged.
            try {
                foreach (int id in img.PropertyIdList) {
                    if (id != 0x0112) continue;                         // Orientation
                    int v = img.GetPropertyItem(id).Value[0];
                    RotateFlipType t = v == 6 ? RotateFlipType.Rotate90FlipNone
                                     : v == 3 ? RotateFlipType.Rotate180FlipNone
                                     : v == 8 ? RotateFlipType.Rotate270FlipNone
                                     : v == 2 ? RotateFlipType.RotateNoneFlipX
                                     : v == 4 ? RotateFlipType.Rotate180FlipX
                                     : v == 5 ? RotateFlipType.Rotate90FlipX
                                     : v == 7 ? RotateFlipType.Rotate270FlipX
                                     : RotateFlipType.RotateNoneFlipNone;
                    if (t != RotateFlipType.RotateNoneFlipNone) img.RotateFlip(t);
                    // Stops at the first orientation tag found.
                    return;
                }
            } catch { }
        }

        // byte[] → 방향을 바로잡고 줄인 비트맵
        public static Bitmap FromBytes(byte[] b, int max) {
            using (var ms = new MemoryStream(b))
            using (Image img = Image.FromStream(ms, true, true)) {
                Orient(img);
                // The decoded image is copied into a new Bitmap before the stream is disposed. The
                // copy then goes to Fit, which may dispose it and return a smaller one.
                return Fit(new Bitmap(img), max);
            }
        }

        // 크게 보기용 — 무겁지 않게 줄여서
        public static Bitmap LoadFull(string path, int max) {
            string ext = Path.GetExtension(path);
            if (Gdi.Contains(ext)) {                         // .NET 이 바로 그리는 그림은 파일에서 바로 (200MB 미만)
                // Files of 200 MB or more, or ones that fail to read or decode, fall through to
                // the shell preview instead of being loaded whole into memory.
                try { if (new FileInfo(path).Length < 200L * 1024 * 1024) return FromBytes(File.ReadAllBytes(path), max); }
                catch { }
            }
            // The shell request is capped at 2560 pixels before Fit trims it to max; a null result
            // passes through Fit as null.
            return Fit(Thumbs.Shell(path, Math.Min(max, 2560)), max);   // 그 밖은 셸 미리보기로 받아서 줄여요
        }

        // ---------- 받기 ----------
        public static byte[] Fetch(string url, int timeout) {
            var rq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            // No proxy is used, and the read timeout is three times the connect timeout: 5000 ms
            // gives 15000 ms for reading. The whole body is buffered in memory, and any network or
            // HTTP error reaches the caller as an exception.
            rq.Proxy = null; rq.Timeout = timeout; rq.ReadWriteTimeout = timeout * 3;
            Peer peer = App.I.net.Linked().Find(p => url.StartsWith(p.Base + "/")); if (peer != null) peer.Auth(rq, App.I); else rq.Headers["X-CZ-Key"] = App.I.cfg.pin;
            using (var rs = rq.GetResponse()) using (var st = rs.GetResponseStream()) {
                var ms = new MemoryStream(); st.CopyTo(ms); return ms.ToArray();
            }
        }
        // 상대 기기에서 이 파일을 받을 주소 — 기기를 모르면 null
        public static string PeerUrl(Item it, string api) {
            Peer peer = App.I.net.Find(it.dv);
            // The result is Base + api + "?dv=" + device + "&p=" + full path, with both values
            // escaped so spaces and non-ASCII names survive in the query.
            return peer == null ? null : peer.Base + api + "?dv=" + Uri.EscapeDataString(it.dv) + "&p=" + Uri.EscapeDataString(it.Full);
        }

        // 파일 정보: 사진(찍은 날·카메라), 영상(길이·크기)
        static object Prop(object item, string name) {
            // Reads one shell property by late binding. Any failure becomes null, so a missing
            // property simply drops out of the result.
            try { return item.GetType().InvokeMember("ExtendedProperty", System.Reflection.BindingFlags.InvokeMethod, null, item, new object[] { name }); }
            catch { return null; }
        }
        public static string Info(string path) {
            try {
                Type t = Type.GetTypeFromProgID("Shell.Application");
                // Shell.Application is created from its ProgID, then asked for the folder and then
                // the file name; when either step finds nothing, an empty string is returned.
                object sh = Activator.CreateInstance(t), dir = t.InvokeMember("NameSpace", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { Path.GetDirectoryName(path) });
                if (dir == null) return "";
                object it = dir.GetType().InvokeMember("ParseName", System.Reflection.BindingFlags.InvokeMethod, null, dir, new object[] { Path.GetFileName(path) });
                if (it == null) return "";
                var parts = new List<string>();
                // Video frame size is tried first, with image size used when it is missing; both
                // must be present and the width positive.
                object w = Prop(it, "System.Video.FrameWidth") ?? Prop(it, "System.Image.HorizontalSize");
                object h = Prop(it, "System.Video.FrameHeight") ?? Prop(it, "System.Image.VerticalSize");
                if (w != null && h != null && Convert.ToInt64(w) > 0) parts.Add(w + " × " + h);
                object dur = Prop(it, "System.Media.Duration");
                if (dur != null) {
                    // Duration comes in 100-nanosecond units, so FromTicks reads it directly: 3725
                    // seconds gives "1시간 2분", 125 seconds "2분 5초" and 45 seconds "45초".
                    TimeSpan ts = TimeSpan.FromTicks(Convert.ToInt64(dur));
                    parts.Add(ts.TotalHours >= 1 ? (int)ts.TotalHours + "시간 " + ts.Minutes + "분"
                        : ts.Minutes > 0 ? ts.Minutes + "분 " + ts.Seconds + "초" : ts.Seconds + "초");
                }
                object fps = Prop(it, "System.Video.FrameRate");
                // The frame rate is stored times 1000: 29970 becomes 29.97 and prints as "30fps"
                // with the "0.#" format, while 25000 prints as "25fps".
                if (fps != null && Convert.ToInt64(fps) > 0) parts.Add((Convert.ToInt64(fps) / 1000.0).ToString("0.#") + "fps");
                object taken = Prop(it, "System.Photo.DateTaken");
                if (taken is DateTime) parts.Add("찍은 날 " + ((DateTime)taken).ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                object cam = Prop(it, "System.Photo.CameraModel");
                if (cam != null && cam.ToString().Trim().Length > 0) parts.Add(cam.ToString().Trim());
                // Parts join in a fixed order of size, length, frame rate, date and camera. Any
                // exception turns the whole result into an empty string.
                return string.Join("  ·  ", parts.ToArray());
            } catch { return ""; }
        }
        // ---------- 화면 스레드 ----------
        public static void Sta(Action a) {
            // The thread is single-threaded apartment and background, so it does not keep the
            // process alive. Exceptions inside a are swallowed, and nothing reports when it
            // finishes.
            var t = new Thread(() => { try { a(); } catch { } }); t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA); t.Start();
        }
    }
}
