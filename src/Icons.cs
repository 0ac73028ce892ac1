/*
 * Turns Windows shell icons into cached bitmaps for file and folder entries. The cache key is the
 * extension for most files, so every ".txt" shares one entry. Programs, shortcuts and icon files
 * instead use their full path, and large icons get an "L|" prefix. On a miss, SHGetFileInfo is
 * called on the real file or on a made-up name. The returned icon handle is copied into a Bitmap
 * and then destroyed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Garrario {
    // 파일에 딸린 아이콘 (탐색기 아이콘)
    internal static class Icons {
        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr SHGetFileInfo(string path, uint attr, ref SHFILEINFO fi, uint cb, uint flags);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr h);
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        private struct SHFILEINFO { public IntPtr hIcon; public int iIcon; public uint attr;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst=260)] public string name;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst=80)] public string type; }
        /// <summary>
        /// Keys ignore case. A lookup that yields no icon is stored as null and returned as null
        /// later, without asking the shell again.
        /// </summary>
        static readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> own = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".exe", ".lnk", ".ico", ".url", ".appref-ms", ".msc", ".scr" };
        public static Bitmap Get(string name, string fullPath, bool dir) { return Get(name, fullPath, dir, false); }
        public static Bitmap Get(string name, string fullPath, bool dir, bool big) {
            string ext = dir ? "<dir>" : Path.GetExtension(name);
            // 실행 파일, 바로 가기, 아이콘 파일은 저마다 제 아이콘을 쓴다
            bool ownIcon = !dir && fullPath != null && own.Contains(ext);
            // For example, "a.exe" at "C:\x\a.exe" as a large icon gives "L|C:\x\a.exe", and
            // "b.txt" as a small icon gives ".txt".
            string key = (big ? "L|" : "") + (ownIcon ? fullPath : ext);
            Bitmap b;
            if (cache.TryGetValue(key, out b)) return b;
            // Beyond 3000 entries the whole cache is emptied instead of trimmed.
            if (cache.Count > 3000) cache.Clear();
            var fi = new SHFILEINFO();
            uint flags = (uint)(big ? 0x100 : 0x101); // 큰 것 또는 작은 것
            // An own-icon file that no longer exists falls through to the extension lookup below.
            if (ownIcon && File.Exists(fullPath)) SHGetFileInfo(fullPath, 0, ref fi, (uint)System.Runtime.InteropServices.Marshal.SizeOf(fi), flags);
            else SHGetFileInfo(dir ? "folder" : "x" + ext, dir ? 0x10u : 0x80u, ref fi, (uint)System.Runtime.InteropServices.Marshal.SizeOf(fi), flags | 0x10);
            if (fi.hIcon != IntPtr.Zero) {
                // ToBitmap makes a copy, which is why the handle can be destroyed right after.
                try { using (var ic = Icon.FromHandle(fi.hIcon)) b = ic.ToBitmap(); } catch { b = null; }
                DestroyIcon(fi.hIcon);
            }
            cache[key] = b;
            return b;
        }
    }
}
