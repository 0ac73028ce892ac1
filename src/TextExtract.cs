/*
 * Reads the text of documents for the content index, the preview pane and the big viewer: plain
 * text and csv (BOM, else strict UTF-8, else CP949), the zip-based Office and 한글 formats
 * (docx, xlsx, pptx, hwpx) with ZipArchive and XmlReader, HWP 5 compound files with OpenMcdf and
 * PDF with PdfPig. Extract gives at most maxChars characters, "" for a document without text and
 * null when it can't be read, with a short reason where one is known. Also lists zip contents and
 * hands out the first-page picture a 한글 file carries. Keeps no shared state: any thread may call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using OpenMcdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Exceptions;

namespace Garrario {
    static class TextExtract {
        static readonly HashSet<string> kinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".txt", ".csv", ".docx", ".xlsx", ".pptx", ".hwp", ".hwpx", ".pdf" };
        const string Locked = "암호가 걸린 문서";

        public static bool Supports(string ext) { return ext != null && kinds.Contains(ext); }

        public static string Extract(string path, int maxChars) { string why; return Extract(path, maxChars, out why); }

        /// <summary>why: "…라 안의 글을 볼 수 없어요" 앞에 붙는 까닭, 따로 없으면 null.</summary>
        public static string Extract(string path, int maxChars, out string why) {
            why = null;
            var sb = new StringBuilder();
            try {
                using (var fs = Open(path)) {
                    string ext = Path.GetExtension(path).ToLowerInvariant();
                    if (ext == ".txt" || ext == ".csv") return Plain(fs, maxChars);
                    if (ext == ".pdf") {
                        try { Pdf(fs, sb, maxChars); } catch (PdfDocumentEncryptedException) { why = Locked; return null; }
                        if (sb.Length == 0) why = "글자 없이 그림만 있는 PDF";
                    } else if (ext == ".hwp") {
                        if (!Hwp(fs, sb, maxChars, out why)) return null;
                    } else if (ext == ".docx" || ext == ".xlsx" || ext == ".pptx" || ext == ".hwpx") {
                        // 암호를 건 Office 문서는 zip 이 아니라 복합 파일(D0 CF 11 E0)이다.
                        var sig = new byte[4]; fs.Read(sig, 0, 4); fs.Position = 0;
                        if (sig[0] == 0xD0 && sig[1] == 0xCF && sig[2] == 0x11 && sig[3] == 0xE0) { why = Locked; return null; }
                        using (var z = new ZipArchive(fs, ZipArchiveMode.Read)) {
                            if (ext == ".xlsx") Sheets(z, sb, maxChars);
                            else if (ext == ".docx") Xml(z.GetEntry("word/document.xml"), sb, maxChars);
                            else foreach (var e in Numbered(z, ext == ".pptx" ? @"^ppt/slides/slide(\d+)\.xml$" : @"^Contents/section(\d+)\.xml$"))
                                Xml(e, sb, maxChars);
                        }
                    } else return null;
                }
            } catch { return null; }
            return sb.Length > maxChars ? sb.ToString(0, maxChars) : sb.ToString();
        }

        static FileStream Open(string path) {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        // ---------- 글 파일 ----------

        static string Plain(Stream fs, int max) {
            // 한 글자는 많아야 3바이트(UTF-8), 그만큼만 읽는다.
            var b = new byte[(int)Math.Min(fs.Length, max * 3L + 4)];
            int n = 0, r;
            while (n < b.Length && (r = fs.Read(b, n, b.Length - n)) > 0) n += r;
            Encoding e; int skip = 0;
            if (n >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) { e = Encoding.UTF8; skip = 3; }
            else if (n >= 2 && b[0] == 0xFF && b[1] == 0xFE) { e = Encoding.Unicode; skip = 2; }
            else if (n >= 2 && b[0] == 0xFE && b[1] == 0xFF) { e = Encoding.BigEndianUnicode; skip = 2; }
            else {
                e = new UTF8Encoding(false, true);
                // 끝에서 잘린 글자는 틀린 것으로 치지 않는다 (flush 없이 센다).
                try { e.GetDecoder().GetCharCount(b, 0, n, false); } catch (DecoderFallbackException) { e = Encoding.GetEncoding(949); }
            }
            var c = new char[e.GetMaxCharCount(n)];
            int k = e.GetDecoder().GetChars(b, skip, n - skip, c, 0, false);
            return new string(c, 0, Math.Min(k, max));
        }

        // ---------- zip 안의 XML (docx, pptx, hwpx, xlsx) ----------

        static XmlReader Reader(ZipArchiveEntry e) {
            return XmlReader.Create(e.Open(), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, CloseInput = true });
        }

        /// <summary>이름 속 번호 순서 (slide2 가 slide10 보다 먼저).</summary>
        static IEnumerable<ZipArchiveEntry> Numbered(ZipArchive z, string pattern) {
            return z.Entries.Select(e => new { e, m = Regex.Match(e.FullName, pattern) }).Where(x => x.m.Success)
                .OrderBy(x => int.Parse(x.m.Groups[1].Value)).Select(x => x.e).ToList();
        }

        /// <summary>
        /// t 요소의 글, 문단(p) 끝마다 줄바꿈, 글자 묶음(r, run) 안의 tab 은 탭, br·cr·lineBreak 는 줄바꿈.
        /// 문단 속성의 탭 정의(tabs 안의 tab)는 글자 묶음 밖이라 세지 않는다.
        /// </summary>
        static void Xml(ZipArchiveEntry e, StringBuilder sb, int max) {
            if (e == null) return;
            using (var x = Reader(e)) {
                int inT = 0, inRun = 0;
                while (sb.Length < max && x.Read()) {
                    switch (x.NodeType) {
                        case XmlNodeType.Element:
                            if (x.IsEmptyElement) {
                                if (inRun > 0 && x.LocalName == "tab") sb.Append('\t');
                                else if (x.LocalName == "br" || x.LocalName == "cr" || x.LocalName == "lineBreak") sb.Append('\n');
                                else if (x.LocalName == "p") sb.Append('\n');
                            }
                            else if (x.LocalName == "t") inT++;
                            else if (x.LocalName == "r" || x.LocalName == "run") inRun++;
                            break;
                        case XmlNodeType.EndElement:
                            if (x.LocalName == "t") inT--;
                            else if (x.LocalName == "r" || x.LocalName == "run") inRun--;
                            else if (x.LocalName == "p") sb.Append('\n');
                            break;
                        case XmlNodeType.Text: case XmlNodeType.CDATA: case XmlNodeType.SignificantWhitespace: case XmlNodeType.Whitespace:
                            if (inT > 0) sb.Append(x.Value);
                            break;
                    }
                }
            }
        }

        /// <summary>시트마다 "[이름]" 한 줄, 그 밑에 행마다 한 줄 (칸은 탭, 빈 칸도 자리를 지킨다).</summary>
        static void Sheets(ZipArchive z, StringBuilder sb, int max) {
            var shared = new List<string>();
            var ss = z.GetEntry("xl/sharedStrings.xml");
            if (ss != null)
                using (var x = Reader(ss)) {
                    StringBuilder cur = null; int inT = 0, inPh = 0;
                    while (x.Read()) {
                        if (x.NodeType == XmlNodeType.Element && !x.IsEmptyElement) {
                            if (x.LocalName == "si") cur = new StringBuilder();
                            else if (x.LocalName == "t") inT++;
                            else if (x.LocalName == "rPh") inPh++;   // 읽는 법(후리가나)은 빼고
                        } else if (x.NodeType == XmlNodeType.Element && x.LocalName == "si") shared.Add("");
                        else if (x.NodeType == XmlNodeType.EndElement) {
                            if (x.LocalName == "si") { shared.Add(cur.ToString()); cur = null; }
                            else if (x.LocalName == "t") inT--;
                            else if (x.LocalName == "rPh") inPh--;
                        } else if (cur != null && inT > 0 && inPh == 0 && (x.NodeType == XmlNodeType.Text || x.NodeType == XmlNodeType.SignificantWhitespace || x.NodeType == XmlNodeType.Whitespace))
                            cur.Append(x.Value);
                    }
                }
            // 시트 이름과 순서는 workbook.xml, 파일 자리는 관계(rels)에서
            var rels = new Dictionary<string, string>();
            var re = z.GetEntry("xl/_rels/workbook.xml.rels");
            if (re != null)
                using (var x = Reader(re))
                    while (x.Read())
                        if (x.NodeType == XmlNodeType.Element && x.LocalName == "Relationship" && x.GetAttribute("Id") != null) {
                            string t = x.GetAttribute("Target") ?? "";
                            rels[x.GetAttribute("Id")] = t.StartsWith("/") ? t.Substring(1) : "xl/" + t;
                        }
            var sheets = new List<KeyValuePair<string, string>>();
            using (var x = Reader(z.GetEntry("xl/workbook.xml")))
                while (x.Read())
                    if (x.NodeType == XmlNodeType.Element && x.LocalName == "sheet") {
                        string id = x.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships"), p;
                        if (id == null || !rels.TryGetValue(id, out p)) p = "xl/worksheets/sheet" + (sheets.Count + 1) + ".xml";
                        sheets.Add(new KeyValuePair<string, string>(x.GetAttribute("name"), p));
                    }
            foreach (var s in sheets) {
                if (sb.Length >= max) return;
                var e = z.GetEntry(s.Value);
                if (e == null) continue;
                sb.Append('[').Append(s.Key).Append("]\n");
                using (var x = Reader(e)) {
                    var row = new List<string>(); int col = 0; string type = null; StringBuilder val = null;
                    while (sb.Length < max && x.Read()) {
                        if (x.NodeType == XmlNodeType.Element) {
                            if (x.LocalName == "row") { row.Clear(); if (x.IsEmptyElement) sb.Append('\n'); }
                            else if (x.LocalName == "c") { type = x.GetAttribute("t"); string r = x.GetAttribute("r"); col = r != null ? Col(r) : row.Count; }
                            else if ((x.LocalName == "v" || x.LocalName == "t") && !x.IsEmptyElement) val = new StringBuilder();
                        } else if (x.NodeType == XmlNodeType.EndElement) {
                            if ((x.LocalName == "v" || x.LocalName == "t") && val != null) {
                                string v = val.ToString(); int i; val = null;
                                if (type == "s") v = int.TryParse(v, out i) && i >= 0 && i < shared.Count ? shared[i] : "";
                                while (row.Count < col) row.Add("");
                                if (row.Count > col) row[col] += v; else row.Add(v);
                            } else if (x.LocalName == "row") sb.Append(string.Join("\t", row)).Append('\n');
                        } else if (val != null && (x.NodeType == XmlNodeType.Text || x.NodeType == XmlNodeType.SignificantWhitespace || x.NodeType == XmlNodeType.Whitespace))
                            val.Append(x.Value);
                    }
                }
            }
        }

        /// <summary>"C5" → 2 (A 가 0).</summary>
        static int Col(string r) {
            int c = 0;
            foreach (char ch in r) { if (ch < 'A' || ch > 'Z') break; c = c * 26 + ch - 'A' + 1; }
            return Math.Max(1, Math.Min(c, 16384)) - 1;
        }

        // ---------- 한글 (HWP 5, 복합 파일) ----------

        static bool Hwp(Stream fs, StringBuilder sb, int max, out string why) {
            why = null;
            using (var root = RootStorage.Open(fs, StorageModeFlags.LeaveOpen)) {
                var h = Bytes(root.OpenStream("FileHeader"));
                int flags = h.Length >= 40 ? BitConverter.ToInt32(h, 36) : 0;
                if ((flags & 2) != 0) { why = Locked; return false; }
                // 배포용 문서는 본문이 암호화된 ViewText 에 있다: 미리보기 글만 쓴다.
                if ((flags & 4) == 0) {
                    Storage body;
                    if (root.TryOpenStorage("BodyText", out body)) {
                        CfbStream s;
                        for (int i = 0; sb.Length < max && body.TryOpenStream("Section" + i, out s); i++)
                            using (s) Records((flags & 1) != 0 ? (Stream)new DeflateStream(s, CompressionMode.Decompress) : s, sb, max);
                    }
                }
                if (sb.Length == 0) {
                    CfbStream p;
                    if (root.TryOpenStream("PrvText", out p)) sb.Append(Encoding.Unicode.GetString(Bytes(p)).TrimEnd('\0'));
                    else if ((flags & 4) != 0) { why = "배포용 문서"; return false; }
                }
                return true;
            }
        }

        /// <summary>레코드 머리(32비트): 태그 0-9, 크기 20-31 (0xFFF 면 다음 4바이트). PARA_TEXT(67)만 읽는다.</summary>
        static void Records(Stream s, StringBuilder sb, int max) {
            var r = new BinaryReader(s);
            var hd = new byte[4];
            while (sb.Length < max && Fill(s, hd) == 4) {
                uint h = BitConverter.ToUInt32(hd, 0);
                int tag = (int)(h & 0x3FF); long size = h >> 20;
                if (size == 0xFFF) size = r.ReadUInt32();
                var d = new byte[size];
                if (Fill(s, d) < size) return;
                if (tag != 67) continue;
                for (int i = 0; i + 1 < d.Length; i += 2) {
                    char c = (char)(d[i] | d[i + 1] << 8);
                    if (c >= 32) sb.Append(c);
                    else if (c == 10 || c == 13) sb.Append('\n');
                    else if (c == 30 || c == 31) sb.Append(' ');              // 묶음·고정 폭 빈칸
                    else if (c == 0 || c >= 24) { }                           // 한 글자짜리 조종 글자
                    else { if (c == 9) sb.Append('\t'); i += 14; }            // 여덟 글자짜리 (코드, 6, 코드)
                }
            }
        }

        static int Fill(Stream s, byte[] b) {
            int n = 0, r;
            while (n < b.Length && (r = s.Read(b, n, b.Length - n)) > 0) n += r;
            return n;
        }

        static byte[] Bytes(Stream s) {
            using (s) using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        // ---------- PDF ----------

        static void Pdf(Stream fs, StringBuilder sb, int max) {
            using (var d = PdfDocument.Open(fs))
                foreach (var p in d.GetPages()) {
                    if (sb.Length >= max) return;
                    string t = ContentOrderTextExtractor.GetText(p).Trim();
                    if (t.Length > 0) sb.Append(t).Append("\n\n");
                }
        }

        // ---------- 압축 목록, 한글 첫 쪽 그림 ----------

        /// <summary>한 줄에 "이름\t크기". UTF-8 표시가 없는 이름은 CP949 로 읽는다.</summary>
        public static string ZipListing(string path, int max) {
            try {
                using (var fs = Open(path))
                using (var z = new ZipArchive(fs, ZipArchiveMode.Read, false, Encoding.GetEncoding(949)))
                    return string.Join("\n", z.Entries.Take(max).Select(e => e.FullName + "\t" + T.Size(e.Length)));
            } catch { return null; }
        }

        public static byte[] HwpPreviewImage(string path) {
            try {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                using (var fs = Open(path)) {
                    if (ext == ".hwp")
                        using (var root = RootStorage.Open(fs, StorageModeFlags.LeaveOpen)) {
                            CfbStream s;
                            return root.TryOpenStream("PrvImage", out s) ? Bytes(s) : null;
                        }
                    if (ext == ".hwpx")
                        using (var z = new ZipArchive(fs, ZipArchiveMode.Read)) {
                            var e = z.GetEntry("Preview/PrvImage.png");
                            return e == null ? null : Bytes(e.Open());
                        }
                }
            } catch { }
            return null;
        }
    }
}
