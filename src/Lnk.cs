/*
 * Resolves shortcut files to local target paths by parsing the binary shell link layout, and lists
 * the targets found in the recent-items folder. Target reads the whole file, checks the header,
 * skips the optional ID list and reads the local base path and common suffix from the LinkInfo
 * block, through U16 or Ansi depending on its header size. Recent sorts the links newest first and
 * resolves each through Target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Garrario
{
    /// <summary>
    /// 바로가기(.lnk) 대상 경로를 읽고 '최근 항목' 폴더를 훑는다. 셸의 COM 개체 모델을 쓰지 않고
    /// .lnk 구조를 직접 읽는다.
    ///
    /// .lnk 파일들은 다른 스레드나 explorer가 쓰는 중일 수 있으니 FileShare.ReadWrite로 연다.
    /// 손상된 파일·접근 거부는 건너뛴다.
    /// </summary>
    internal static class Lnk
    {
        /// <summary>
        /// .lnk 단일 파일의 로컬 대상 경로. 읽을 수 없거나 로컬 파일 대상이 아니면 null이다.
        /// MS-SHLLINK의 LinkInfo에 있는 로컬 기본 경로에 공통 경로 접미사를 잇는다.
        /// </summary>
        public static string Target(string lnkPath)
        {
            try
            {
                byte[] b;
                using (FileStream fs = new FileStream(lnkPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    // 76 bytes is the fixed header size checked below; anything over 1 MiB is
                    // rejected before the buffer is allocated.
                    if (fs.Length < 76 || fs.Length > 1 << 20)
                    {
                        return null;
                    }
                    b = new byte[fs.Length];
                    int off = 0;
                    // Read may return fewer bytes than asked, so this loops; if the stream ends
                    // early the rest of the buffer stays zero.
                    while (off < b.Length)
                    {
                        int n = fs.Read(b, off, b.Length - off);
                        if (n <= 0)
                        {
                            break;
                        }
                        off += n;
                    }
                }
                if (BitConverter.ToInt32(b, 0) != 0x4C) // HeaderSize는 0x4C여야 한다
                {
                    return null;
                }
                uint flags = BitConverter.ToUInt32(b, 0x14);
                int at = 0x4C;
                if ((flags & 0x1) != 0) // HasLinkTargetIDList — IDList를 건너뛴다
                {
                    // The 2-byte size counts only the list itself, hence the extra 2.
                    at += 2 + BitConverter.ToUInt16(b, at);
                }
                // The 0x1C bound covers the LinkInfo fields read next; a later read past the
                // buffer makes BitConverter throw, and the catch returns null.
                if ((flags & 0x2) == 0 || at + 0x1C > b.Length) // HasLinkInfo
                {
                    return null;
                }
                int li = at;
                int liSize = BitConverter.ToInt32(b, li + 0x04);
                uint lif = BitConverter.ToUInt32(b, li + 0x08);
                if ((lif & 0x1) == 0) // 로컬 볼륨의 대상만 다룬다
                {
                    return null;
                }
                string baseStr, suffix;
                if (liSize >= 0x24)
                {
                    // LinkInfoHeaderSize 0x24 이상: Unicode 오프셋이 유효하다. 0x1C인 구형 링크는
                    // 유니코드 오프셋 필드 자리가 비어 있으니 ANSI만 쓴다.
                    int locBase = BitConverter.ToInt32(b, li + 0x1C);
                    int locSuf = BitConverter.ToInt32(b, li + 0x20);
                    // Locations are relative to the start of LinkInfo, so li is added; U16 and
                    // Ansi return null for a position outside the buffer.
                    baseStr = U16(b, li + locBase);
                    suffix = U16(b, li + locSuf);
                }
                else
                {
                    int locBase = BitConverter.ToInt32(b, li + 0x10);
                    int locSuf = BitConverter.ToInt32(b, li + 0x18);
                    Encoding enc = Encoding.Default; // 레거시 링크는 ANSI 코드페이지로 쓰인다
                    baseStr = Ansi(b, li + locBase, enc);
                    suffix = Ansi(b, li + locSuf, enc);
                }
                if (string.IsNullOrEmpty(baseStr))
                {
                    return null; // 로컬 파일이 아닌 대상
                }
                if (string.IsNullOrEmpty(suffix))
                {
                    return baseStr;
                }
                // Joins with one backslash: "C:\" with "a.txt" gives "C:\a.txt", and "C:\d" with
                // "a.txt" gives "C:\d\a.txt".
                return baseStr.EndsWith("\\") ? baseStr + suffix : baseStr + "\\" + suffix;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>UTF-16LE, NUL 종료. at이 파일 밖이면 null이다.</summary>
        private static string U16(byte[] b, int at)
        {
            if (at <= 0 || at >= b.Length)
            {
                return null;
            }
            int e = at;
            // Scans two bytes at a time for a 00 00 pair; without one the string runs to the last
            // whole character.
            while (e + 1 < b.Length && (b[e] != 0 || b[e + 1] != 0))
            {
                e += 2;
            }
            return Encoding.Unicode.GetString(b, at, e - at);
        }

        /// <summary>ANSI 코드페이지, NUL 종료.</summary>
        private static string Ansi(byte[] b, int at, Encoding enc)
        {
            if (at <= 0 || at >= b.Length)
            {
                return null;
            }
            int e = at;
            while (e < b.Length && b[e] != 0)
            {
                e++;
            }
            return enc.GetString(b, at, e - at);
        }

        /// <summary>
        /// '최근 항목' 폴더의 .lnk를 대상 경로와 수정 시각으로 바꿔 돌려준다.
        /// 최근 것이 먼저 오고, 이미 있는 경로는 건너뛴다(첫 항목이 우선). 최대 500개이다.
        /// </summary>
        public static List<KeyValuePair<string, uint>> Recent()
        {
            List<KeyValuePair<string, uint>> added = new List<KeyValuePair<string, uint>>();
            try
            {
                string recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
                // Paths are compared ignoring case, so links to "C:\A.txt" and "c:\a.txt" yield
                // one entry, the newer one because of the sort.
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                FileInfo[] links = new DirectoryInfo(recent).GetFiles("*.lnk");
                // 최근에 연 항목이 먼저 오게 수정 시각 역순으로 정렬한다.
                Array.Sort(links, delegate(FileInfo p, FileInfo q)
                {
                    return q.LastWriteTimeUtc.CompareTo(p.LastWriteTimeUtc);
                });
                foreach (FileInfo lk in links)
                {
                    string t = Target(lk.FullName);
                    if (t != null && seen.Add(t))
                    {
                        // The second value is Nat.Unix applied to the link file's own UTC write
                        // time, not to the target's.
                        added.Add(new KeyValuePair<string, uint>(t, Nat.Unix(lk.LastWriteTimeUtc.ToFileTimeUtc())));
                        if (added.Count >= 500)
                        {
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            // A failure in the folder lookup or enumeration is swallowed, and the entries gathered
            // so far, possibly none, are returned.
            return added;
        }
    }
}
