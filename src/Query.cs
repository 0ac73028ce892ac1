/*
 * Turns one line of search text into a Query whose lists and flags are matched against file names
 * later. Parse splits the text with Tokens, then sends each token down one path. Prefixed tokens
 * (ext:, size:, date:, regex:, path:, type:, content:) set filters. Loose Korean or English words
 * become Soft type or date hints. Initial-consonant strings become cho patterns, drives and
 * backslash paths become path limits, and wildcards become globs. Other words go through AddTerm,
 * which adds keyboard-layout conversions, synonyms, and separator-free and one-letter-off
 * variants. Text is stored as pre-normalized UTF-8 bytes, and size and time bounds are stored as
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Garrario
{
    // 한 줄 검색식을 파서가 큐로 바꾼다. 매칭마다 문자열을 만들지 않게 바이트로 미리 바꿔 둔다.
    internal sealed class Query
    {
        /// <summary>
        /// raw is the trimmed input. filterKey is built at the end of Parse from the type, days,
        /// hidden flag and every token used as a filter; plain name words and initial-consonant
        /// patterns add nothing to it.
        /// </summary>
        public string raw = "", type = "", filterKey = "";
        public int days;
        public bool alsoContent;
        public List<byte[][]> inc = new List<byte[][]>();   // 단어마다 동의어. 하나만 맞아도 된다.
        public List<byte[]> exc = new List<byte[]>();       // 이 글자가 이름에 있으면 빠진다.
        /// <summary>
        /// Tokens containing * or ? are kept whole as bytes here; excGlob holds the same for tokens
        /// written with a leading !.
        /// </summary>
        public List<byte[]> glob = new List<byte[]>();
        public List<byte[]> excGlob = new List<byte[]>();
        public List<int[]> cho = new List<int[]>();         // 초성 묶음
        public List<string> pathIn = new List<string>();    // 이 단어가 들어 있는 경로 안에서만
        /// <summary>
        /// Index-aligned with pathIn: true when the entry starts with a drive ("d:" alone or
        /// "c:\work"), false for a folder name that may sit anywhere in a path.
        /// </summary>
        public List<bool> pathExact = new List<bool>();
        public List<Regex> regex = new List<Regex>();       // 정규식은 따로 건다
        public List<string> content = new List<string>();   // 파일 안의 글자
        public List<string> hl = new List<string>();        // 결과에 표시할 단어
        public List<string> notes = new List<string>();     // 영타 바꿔침 같은 말
        public List<string> errors = new List<string>();

        /// <summary>
        /// Keys packed by ExtKey; null means no extension limit, and Empty treats it that way.
        /// </summary>
        public HashSet<ulong> exts;
        public bool dirsOnly, filesOnly, emptyOnly, dupeOnly, recentOnly;
        public bool noHidden = true;
        /// <summary>
        /// 0 and uint.MaxValue mean no bound, so every place that sets a real lower bound raises 0
        /// to 1. Values come from U or Nat.Now, which share one scale.
        /// </summary>
        public uint minTime, maxTime = uint.MaxValue;
        /// <summary>
        /// -1 marks "no lower size bound"; SizeFilter and Empty test exactly these two sentinels.
        /// </summary>
        public long minSize = -1L, maxSize = long.MaxValue;

        // 말로 적은 종류·날짜
        public sealed class Soft { public byte[] word; public HashSet<ulong> exts; public uint minT; public uint maxT = uint.MaxValue; public string label; }
        /// <summary>
        /// Each entry comes from a loose word in Parse: either an extension set from SoftType (time
        /// left open) or a time range from SoftDate (exts left null), plus the token's bytes and a
        /// label.
        /// </summary>
        public List<Soft> soft = new List<Soft>();
        /// <summary>
        /// Holds one entry per successful AddTerm call, so it stays index-aligned with inc; an
        /// entry is null in Classic mode or when no alternative keeps two or more characters.
        /// </summary>
        public List<byte[][]> loose = new List<byte[][]>();        // 구분 글자를 뗀 것
        /// <summary>
        /// Also index-aligned with inc; each int[] holds the character codes of one alternative,
        /// and the entry is null when none qualifies.
        /// </summary>
        public List<int[][]> fuzzy = new List<int[][]>();          // 글자 한 개 틀린 것까지
        /// <summary>
        /// Filled in the same loop as fuzzy, with two halves per fuzzy array, so its length is
        /// always twice that entry's fuzzy length.
        /// </summary>
        public List<byte[][]> fuzzyHalf = new List<byte[][]>();     // 글자 한 개 틀린 것을 찾을 때 쓰는 반쪽
        public List<string> info = new List<string>();     // 찾은 말의 설명

        /// <summary>
        /// TypeKeys and TypeNames are index-aligned. Index 0 means everything and 1 means folders;
        /// neither has a TypeExt entry, which is why ChipOfExt starts at 2.
        /// </summary>
        public static readonly string[] TypeKeys = { "", "folder", "doc", "pic", "video", "music", "zip", "app" };
        public static readonly string[] TypeNames = { "전체", "폴더", "문서", "사진", "영상", "음악", "압축", "프로그램" };
        // 종류마다 확장자
        private static readonly Dictionary<string, string> TypeExt = new Dictionary<string, string>
        {
            {"doc","txt pdf hwp hwpx hwt doc docx docm dot dotx xls xlsx xlsm xlsb csv ppt pptx pptm pps ppsx rtf odt ods odp md cell show nxl key pages numbers epub"},
            {"pic","jpg jpeg png gif bmp webp heic heif tif tiff svg ico raw cr2 cr3 nef arw dng orf rw2 psd ai avif jfif"},
            {"video","mp4 mkv avi mov wmv flv webm m4v ts mts m2ts mpg mpeg 3gp vob"},
            {"music","mp3 wav flac aac m4a ogg wma opus mid midi aiff ape"},
            {"zip","zip rar 7z alz egg tar gz tgz bz2 xz iso cab zst"},
            {"app","exe msi bat cmd ps1 lnk apk appx msix msixbundle jar com scr"},
        };
        // "종류:" 뒤에 쓰는 이름
        private static readonly Dictionary<string, string> TypeAlias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"문서","doc"},{"doc","doc"},{"사진","pic"},{"그림","pic"},{"pic","pic"},{"image","pic"},
            {"영상","video"},{"동영상","video"},{"video","video"},{"음악","music"},{"소리","music"},{"music","music"},{"audio","music"},
            {"압축","zip"},{"zip","zip"},{"프로그램","app"},{"app","app"},{"폴더","folder"},{"folder","folder"},{"파일","file"},{"file","file"}
        };

        // 쓰고 붙이는 말. 이런 낱말이 섞여 있어도 파일 찾기가 된다
        private static readonly Dictionary<string, string> SoftType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"사진","@pic"},{"그림","@pic"},{"이미지","@pic"},{"영상","@video"},{"동영상","@video"},{"비디오","@video"},
            {"음악","@music"},{"노래","@music"},{"음성","@music"},{"녹음","@music"},{"문서","@doc"},{"압축","@zip"},{"설치","@app"},{"프로그램","@app"},
            {"엑셀","xls xlsx xlsm xlsb csv cell"},{"excel","xls xlsx xlsm xlsb csv"},
            {"한글","hwp hwpx hwt"},{"한컴","hwp hwpx hwt cell show"},{"hwp","hwp hwpx"},
            {"워드","doc docx docm rtf"},{"word","doc docx docm"},
            {"피피티","ppt pptx pptm pps ppsx show"},{"파워포인트","ppt pptx pptm pps ppsx"},{"ppt","ppt pptx pptm pps ppsx"},
            {"피디에프","pdf"},{"pdf","pdf"},{"메모","txt md"},{"텍스트","txt md"},{"txt","txt"},
            {"jpg","jpg jpeg jfif"},{"jpeg","jpg jpeg jfif"},{"mp4","mp4"},{"mp3","mp3"},{"png","png"},{"zip","zip"},
            {"아이폰사진","heic heif jpg jpeg"},{"heic","heic heif"},
        };
        // 있어 봐야 보탬이 안 되는 낱말
        private static readonly HashSet<string> Filler = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "파일", "file", "files", "파일들", "자료들" };
        // 같은 말끼리. 검색이 이름 글자만 봐서 의미가 같은 다른 이름(kakaotalk으로 받은 카톡 파일)은 직접 건네 줘야 한다.
        // "문서"·"파일" 같은 흔한 낱말은 넣지 않는다 — 있는 파일 전부가 돼 버린다.
        private static readonly Dictionary<string, string[]> Syn = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            {"카톡",new[]{"kakaotalk","카카오톡"}},{"카카오톡",new[]{"kakaotalk","카톡"}},{"kakao",new[]{"카카오"}},
            {"스샷",new[]{"스크린샷","screenshot","캡처"}},{"스크린샷",new[]{"screenshot"}},{"screenshot",new[]{"스크린샷"}},
            {"캡처",new[]{"캡쳐","capture"}},{"캡쳐",new[]{"캡처","capture"}},{"다운로드",new[]{"downloads","download"}},
            {"바탕화면",new[]{"desktop","바탕 화면"}},{"내문서",new[]{"documents"}},
        };

        /// <summary>
        /// Counts only word-like parts; extension, size, time and flag filters are checked
        /// separately in Empty.
        /// </summary>
        public bool HasText => inc.Count + exc.Count + glob.Count + excGlob.Count + cho.Count + pathIn.Count + regex.Count + content.Count + soft.Count > 0;
        public bool Empty => !HasText && exts == null && !dirsOnly && !filesOnly && minTime == 0 && maxTime == uint.MaxValue
            && minSize < 0 && maxSize == long.MaxValue && !emptyOnly && !dupeOnly && !recentOnly;
        /// <summary>
        /// True when ParseSize set either end; a filter of exactly 0..0 still counts because
        /// minSize becomes 0.
        /// </summary>
        public bool SizeFilter { get { return minSize >= 0 || maxSize != long.MaxValue; } }

        // 확장자 → 종류 칸. 여러 종류에 든 확장자는 먼저 적힌 종류로 센다
        private static Dictionary<ulong, int> chipOfExt;
        /// <summary>
        /// Returns the TypeKeys index whose extension list contains key k, or 0 when none does;
        /// because 0 is the "everything" slot, callers treat 0 as "no type".
        /// </summary>
        public static int ChipOfExt(ulong k)
        {
            Dictionary<ulong, int> m = chipOfExt;
            // The map is built once on first use and then reused through the static field.
            if (m == null)
            {
                m = new Dictionary<ulong, int>();
                for (int t = 2; t < TypeKeys.Length; t++)
                {
                    string[] xs = TypeExt[TypeKeys[t]].Split(' ');
                    // Only the first type to claim an extension keeps it (ContainsKey check), so a
                    // later list cannot move an extension to another slot.
                    foreach (string x in xs) { ulong q = ExtKey(x); if (q != 0 && !m.ContainsKey(q)) m[q] = t; }
                }
                chipOfExt = m;
            }
            int got; return m.TryGetValue(k, out got) ? got : 0;
        }

        // 파일 수를 종류 칸마다 센다. 모르는 확장자는 세지 않고, 폴더는 폴더 칸에만 센다
        public static int[] CountTypes(Result r)
        {
            // Slot i counts results for TypeKeys[i]; slot 0 is the full count, slot 1 folders.
            int[] counts = new int[TypeKeys.Length];
            // A null result gives all zeros rather than failing.
            if (r == null) return counts;
            counts[0] = r.count;
            // At most 3,000,000 results are examined, but slot 0 still reports the full r.count,
            // so the type slots can add up to less than it.
            Snap s = r.snap; int n = Math.Min(r.count, 3000000);
            for (int i = 0; i < n; i++)
            {
                int id = r.idx[i];
                // An entry with bit 1 set in fl goes only to slot 1 and never to an extension
                // slot.
                if ((s.fl[id] & 1) != 0) { counts[1]++; continue; }
                // Extensions unknown to ChipOfExt give 0 and are counted in no slot.
                int c = ChipOfExt(Search.ExtOf(s.nb, s.off[id], s.len[id]));
                if (c > 0) counts[c]++;
            }
            return counts;
        }

        private static HashSet<ulong> SoftExts(string v)
        {
            HashSet<ulong> s = new HashSet<ulong>();
            string[] xs = (v[0] == '@' ? TypeExt[v.Substring(1)] : v).Split(' ');
            foreach (string x in xs) s.Add(ExtKey(x));
            return s;
        }

        /// <summary>
        /// Accepts only date-like words and returns an inclusive [lo, hi] range; false means the
        /// word stays a name word.
        /// </summary>
        private static bool SoftDate(string t, out uint lo, out uint hi)
        {
            lo = 0; hi = uint.MaxValue;
            // One-character words are never taken as dates.
            if (t.Length < 2) return false;
            // A word starting with a digit counts only if it ends in 년 or 월, so "2024" or "3d"
            // alone stay name words.
            if (char.IsDigit(t[0]) && !t.EndsWith("년") && !t.EndsWith("월")) return false;
            // Non-digit words must start with a precomposed Hangul syllable, except the two
            // English words today and yesterday.
            if (!char.IsDigit(t[0]) && (t[0] < '가' || t[0] > '힣') && t != "today" && t != "yesterday") return false;
            DateTime from, to; DateTime now = DateTime.Today;
            try
            {
                switch (t)
                {
                    // From the start of two days ago to the start of yesterday, so only that one
                    // day.
                    case "그제": case "그저께": from = now.AddDays(-2); to = now.AddDays(-1); break;
                    // From three days ago up to the start of today, so today is not included.
                    case "엊그제": from = now.AddDays(-3); to = now; break;
                    case "최근": case "요즘": from = now.AddDays(-30); to = now.AddDays(1); break;
                    // From the start of yesterday to the end of today.
                    case "아까": case "방금": from = now.AddDays(-1); to = now.AddDays(1); break;
                    default:
                        // DateRange handles the fixed words (오늘, 어제, 이번주 and so on) and
                        // number-plus-unit spans; a four-digit year and the words it rejects
                        // reach the 년 and 월 patterns.
                        if (Regex.IsMatch(t, @"^\d{4}년$") || !DateRange(t, out from, out to))
                        {
                            Match y = Regex.Match(t, @"^(\d{4})년$");
                            if (y.Success) { int yr = int.Parse(y.Groups[1].Value); if (yr < 1980 || yr > 2100) return false; from = new DateTime(yr, 1, 1); to = from.AddYears(1); }
                            else
                            { Match m = Regex.Match(t, @"^(\d{1,2})월$"); if (!m.Success) return false; int k = int.Parse(m.Groups[1].Value); if (k < 1 || k > 12) return false;
                                // A month later in the year than the current one is read as last
                                // year's. Asked in March, "5월" gives 1 May of last year up to 1
                                // June; "3월" gives this year's March.
                                int yr = k > now.Month ? now.Year - 1 : now.Year; from = new DateTime(yr, k, 1); to = from.AddMonths(1); }
                        }
                        break;
                }
                // Subtracting 1 makes the half-open end inclusive. lo is raised to 1 because 0 means
                // "no bound". A start before 1601 throws here and the word stays a name word.
                lo = U(from); hi = U(to) - 1; if (lo == 0) lo = 1;
            }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// Packs each lower-cased character into one byte, first character highest. For example,
        /// "Jpg" gives 0x6A7067. Digits are kept ("7z"), and 0 means "not usable" for empty, longer
        /// than 8, or non-ASCII input.
        /// </summary>
        public static ulong ExtKey(string e)     // 확장자를 한 수로(8글자까지, 영문만)
        {
            if (e.Length == 0 || e.Length > 8) return 0;
            ulong k = 0;
            foreach (char ch0 in e)
            {
                char ch = ch0;
                if (ch > 127) return 0;
                if (ch >= 'A' && ch <= 'Z') ch = (char)(ch + 32);
                // Eight one-byte shifts fill the 64-bit key exactly, which is why length is capped
                // at 8.
                k = (k << 8) | (byte)ch;
            }
            return k;
        }

        /// <summary>
        /// Splits on whitespace outside double quotes. The quote characters are dropped, so "my
        /// file" stays one token and an empty pair adds nothing.
        /// </summary>
        private static List<string> Tokens(string s)
        {
            List<string> t = new List<string>();
            StringBuilder b = new StringBuilder();
            bool q = false;
            foreach (char c in s)
            {
                if (c == '"') { q = !q; continue; }
                if (!q && char.IsWhiteSpace(c)) { if (b.Length > 0) { t.Add(b.ToString()); b.Clear(); } continue; }
                b.Append(c);
            }
            if (b.Length > 0) t.Add(b.ToString());
            // 따로 적은 | 나 "또는" 은 앞뒤 낱말을 | 로 잇는다
            for (int i = 1; i + 1 < t.Count; i++)
                if (t[i] == "|" || t[i] == "또는") { t[i - 1] = t[i - 1] + "|" + t[i + 1]; t.RemoveAt(i + 1); t.RemoveAt(i); i--; }
            // A "|" left at either end has no neighbour to join and is dropped.
            t.RemoveAll(x => x == "|");
            return t;
        }

        /// <summary>
        /// True only when every character has a non-negative Hangul.ChoIndex; an empty string is
        /// false.
        /// </summary>
        public static bool IsCho(string t)
        {
            if (t.Length == 0) return false;
            foreach (char c in t) if (Hangul.ChoIndex(c) < 0) return false;
            return true;
        }

        // 매칭마다 할당하지 않게 여기서 바꿔 둔다
        private static byte[] B(string s) { return Encoding.UTF8.GetBytes(Search.AsciiLower(Batch.Nfc(s))); }

        /// <summary>
        /// Returns the text before a colon at positions 1 to 11 and sets rest to what follows. For
        /// example, "size:&gt;10mb" gives "size" and "&gt;10mb"; without such a colon both are
        /// null.
        /// </summary>
        private static string Prefix(string tl, out string rest)
        {
            int c = tl.IndexOf(':');
            if (c > 0 && c < 12) { rest = tl.Substring(c + 1); return tl.Substring(0, c); }
            rest = null; return null;
        }

        /// <summary>
        /// The token loop builds the Query; after it, the type and extension sets are combined and
        /// the days default is applied. Errors are collected in q.errors rather than thrown.
        /// </summary>
        public static Query Parse(string text, string type, int days, bool noHidden)
        {
            Query q = new Query();
            q.raw = (text ?? "").Trim();
            q.type = type ?? "";
            q.days = days;
            q.noHidden = noHidden;
            HashSet<ulong> exts = null;
            string kind = null;
            StringBuilder fk = new StringBuilder();
            // The key starts with the arguments and grows with each filter token, so two queries
            // with the same filters share a key even when their name words differ.
            fk.Append(q.type).Append('|').Append(days).Append('|').Append(noHidden).Append('|');

            List<string> ts = Tokens(q.raw);
            int total = ts.Count;
            foreach (string tok in ts)
            {
                string tl = tok;
                bool neg = false;
                // A lone "!" is not a negation and is searched as text.
                if (tl.Length > 1 && tl[0] == '!') { neg = true; tl = tl.Substring(1); }
                string lc = tl.ToLowerInvariant(), rest = null, pre;
                // "c:" or "c:\..." is a drive path, so its colon must not be read as a prefix.
                bool drive = tl.Length >= 2 && tl[1] == ':' && (tl.Length == 2 || tl[2] == '\\');
                if (tl.Length > 2 && !drive) pre = Prefix(lc, out rest); else pre = null;
                // A negated prefix such as "!ext:tmp" is not a filter; it falls through and
                // excludes names containing that text.
                if (pre != null && !neg)
                {
                    // v keeps the original case for messages, regex and content; rest comes from
                    // the lower-cased token.
                    string v = tl.Substring(tl.IndexOf(':') + 1);
                    bool done = true;
                    switch (pre)
                    {
                        case "ext": case "확장자":
                            if (exts == null) exts = new HashSet<ulong>();
                            foreach (string e in v.Split(new[] { ';', ',', '|' }))
                            {
                                // Accepts ".jpg", "*.jpg" or "jpg" separated by ; , or |; entries
                                // ExtKey rejects are skipped silently.
                                ulong k = ExtKey(e.Trim().TrimStart('.', '*'));
                                if (k != 0) exts.Add(k);
                            }
                            break;
                        case "size": case "크기":
                            if (!ParseSize(rest, q)) q.errors.Add("크기 읽기 실패: " + v); break;
                        case "date": case "날짜": case "dm":
                            if (!ParseDate(rest, q)) q.errors.Add("날짜 읽기 실패: " + v); break;
                        case "regex": case "정규식":
                            // The 50 ms timeout bounds each match later. A pattern that fails to
                            // compile is reported in errors and adds nothing.
                            try { q.regex.Add(new Regex(v, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50))); }
                            catch (Exception ex) { q.errors.Add("정규식 오류: " + ex.Message); }
                            break;
                        case "path": case "경로": case "폴더안":
                            // Stored lower-cased, NFC-normalized and without trailing backslashes;
                            // an empty value adds no path.
                            if (rest.Length > 0) { q.pathIn.Add(Batch.Nfc(rest).TrimEnd('\\')); q.pathExact.Add(false); } break;
                        case "type": case "종류":
                            {
                                string k;
                                // A type: value replaces the type argument when the type and
                                // extension filters are resolved after the loop.
                                if (TypeAlias.TryGetValue(rest, out k)) kind = k; else q.errors.Add("모르는 종류: " + v);
                                break;
                            }
                        case "empty": case "빈폴더": q.emptyOnly = true; q.dirsOnly = true; break;
                        case "dupe": case "중복": q.dupeOnly = true; q.filesOnly = true; break;
                        case "content": case "내용":
                            if (v.Length > 0) q.content.Add(v);
                            break;
                        default: done = false; break;
                    }
                    // Unknown prefixes set done to false and continue as ordinary tokens.
                    if (done) { fk.Append(lc).Append('|'); continue; }
                }
                // 콜론으로 끝나는 말(empty: 같은)도 받는다
                if (lc == "empty:" || lc == "빈폴더:") { q.emptyOnly = true; q.dirsOnly = true; fk.Append(lc).Append('|'); }
                else if (lc == "dupe:" || lc == "중복:") { q.dupeOnly = true; q.filesOnly = true; fk.Append(lc).Append('|'); }
                else if (lc == "recent:" || lc == "최근연:" || lc == "최근:") { q.recentOnly = true; fk.Append(lc).Append('|'); }
                else
                {
                    // 틀 없는 검색만 — 빼기나 | · * · ? · \ · : 를 썼으면 건드리지 않는다
                    if (!Search.Classic && !neg && tl.IndexOf('|') < 0 && tl.IndexOf('*') < 0 && tl.IndexOf('?') < 0 && tl.IndexOf('\\') < 0 && tl.IndexOf(':') < 0)
                    {
                        // Filler words are dropped only when other tokens exist; a lone "파일" is
                        // still searched as a name.
                        if (Filler.Contains(tl) && total > 1) { fk.Append("f:").Append(lc).Append('|'); continue; }
                        string bare = tl;
                        // "엑셀파일" is looked up as "엑셀"; the length check keeps "파일" itself from
                        // becoming empty.
                        if (bare.Length > 2 && bare.EndsWith("파일")) bare = bare.Substring(0, bare.Length - 2);
                        string tv;
                        // The Soft entry keeps the full token's bytes, with the extension set
                        // found for the trimmed word.
                        if (SoftType.TryGetValue(bare, out tv))
                        { Soft sf = new Soft(); sf.word = B(tl); sf.exts = SoftExts(tv); sf.label = bare; q.soft.Add(sf); q.hl.Add(tl); q.info.Add(bare + " 파일"); fk.Append("s:").Append(lc).Append('|'); continue; }
                        uint blo, bhi;
                        // SoftDate gets the lower-cased token.
                        if (SoftDate(lc, out blo, out bhi))
                        { Soft sf = new Soft(); sf.word = B(tl); sf.minT = blo; sf.maxT = bhi; sf.label = tl; q.soft.Add(sf); q.hl.Add(tl); q.info.Add(tl + " 바뀐 것"); fk.Append("s:").Append(lc).Append('|'); continue; }
                        int dot = tl.LastIndexOf('.');
                        // Only endings of 1 to 5 characters after the last dot are considered.
                        if (dot > 0 && dot < tl.Length - 1 && tl.Length - dot - 1 <= 5)
                        {
                            string ending = tl.Substring(dot + 1);
                            bool letters = true, hasLetter = false;
                            foreach (char c2 in ending) { if (c2 > 127 || !char.IsLetterOrDigit(c2)) letters = false; if (char.IsLetter(c2)) hasLetter = true; }
                            // "report.pdf" becomes two terms, "report" and ".pdf". Endings without
                            // letters ("v1.2") or after a double dot stay one word.
                            if (letters && hasLetter && tl[dot - 1] != '.') { AddTerm(q, tl.Substring(0, dot)); AddTerm(q, tl.Substring(dot)); continue; }
                        }
                    }
                    // A token made only of initial consonants becomes a pattern of ChoIndex values
                    // instead of a name word.
                    if (!neg && IsCho(tl))
                    {
                        int[] pc = new int[tl.Length];
                        for (int k = 0; k < tl.Length; k++) pc[k] = Hangul.ChoIndex(tl[k]);
                        q.cho.Add(pc);
                    }
                    else
                    {
                        // When Hangul.Pattern returns a pattern, the token is used only as that
                        // pattern and never as a plain word.
                        if (!neg && tl.IndexOf('|') < 0) { int[] cp = Hangul.Pattern(tl); if (cp != null) { q.cho.Add(cp); continue; } }
                        // 드라이브만 적으면 그 드라이브 안에서만
                        if (!neg && drive && tl.TrimEnd('\\').Length == 2) { q.pathIn.Add(lc.Substring(0, 2)); q.pathExact.Add(true); fk.Append("p:").Append(lc).Append('|'); continue; }
                        // Wildcard tokens are never split at a backslash.
                        if (tl.IndexOf('*') >= 0 || tl.IndexOf('?') >= 0)
                        {
                            (neg ? q.excGlob : q.glob).Add(B(tl));
                            fk.Append(neg ? "!g:" : "g:").Append(lc).Append('|');
                        }
                        else
                        {
                            int cut = tl.LastIndexOf('\\');
                            if (!neg && cut >= 0)
                            {
                                // "proj\report" limits the search to paths containing "proj" and
                                // searches "report". "proj\" adds only the path, and "\abc" adds
                                // only the word.
                                string dir = tl.Substring(0, cut).TrimEnd('\\'), b = tl.Substring(cut + 1);
                                if (dir.Length > 0)
                                {
                                    // A directory starting with a drive letter is matched exactly
                                    // rather than anywhere in the path.
                                    bool exact = dir.Length >= 2 && dir[1] == ':';
                                    q.pathIn.Add(Batch.Nfc(dir).ToLowerInvariant());
                                    q.pathExact.Add(exact);
                                    fk.Append("p:").Append(dir.ToLowerInvariant()).Append('|');
                                }
                                if (b.Length > 0) AddTerm(q, b);
                            }
                            else if (neg)
                            {
                                // 빼기는 | 로 이은 낱말마다 따로 건다
                                foreach (string w in tl.Split('|')) if (w.Length > 0) q.exc.Add(B(w));
                                fk.Append("!").Append(lc).Append('|');
                            }
                            else AddTerm(q, tl);
                        }
                    }
                }
            }

            // The type argument applies only when no type: token was given.
            string typeKey = kind ?? q.type;
            if (typeKey == "folder") q.dirsOnly = true;
            else if (typeKey == "file") q.filesOnly = true;
            else if (typeKey.Length > 0 && TypeExt.ContainsKey(typeKey))
            {
                q.filesOnly = true;
                HashSet<ulong> set = new HashSet<ulong>();
                foreach (string x in TypeExt[typeKey].Split(' ')) set.Add(ExtKey(x));
                // A type and explicit extensions are intersected: type pic with ext:png;txt keeps
                // only png. When nothing is shared, the set gets the single key 1 instead of being
                // left empty.
                if (exts != null) { set.IntersectWith(exts); if (set.Count == 0) set.Add(1); }
                q.exts = set;
            }
            else if (exts != null) { q.exts = exts; q.filesOnly = true; }

            // 기간을 골랐고 날짜를 따로 적지 않았으면 그 기간 안에 바뀐 것만
            if (days > 0 && q.minTime == 0)
            {
                uint nw = Nat.Now();
                // For days = 7, minTime is 604,800 below Nat.Now(), and it is clamped to 1 so it
                // never becomes 0 (unbounded).
                q.minTime = nw > (uint)(days * 86400) ? nw - (uint)(days * 86400) : 1;
            }
            // The kind from a type: token is added last; words handed to AddTerm are not part of
            // the key.
            q.filterKey = fk.ToString() + (kind ?? "");
            return q;
        }

        // 낱말 하나에 그 영타·한타 바꿈과 동의어를 붙여 더한다
        private static void AddTerm(Query q, string t)
        {
            // Each "|" alternative and its conversions and synonyms go into one byte[][], so any
            // one of them matching satisfies the term; duplicates are skipped.
            List<string> words = new List<string>();
            foreach (string p in t.Split('|'))
            {
                string seg = p.Trim();
                if (seg.Length == 0) continue;
                if (!words.Contains(seg)) words.Add(seg);
                bool ascii = true;
                foreach (char c in seg) if (!(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z')) { ascii = false; break; }
                // Only strings of two or more Latin letters are converted; each conversion is also
                // recorded in notes.
                if (ascii && seg.Length >= 2)
                {
                    string kor = Hangul.EngToKor(seg, true);
                    if (kor != null && !words.Contains(kor)) { words.Add(kor); q.notes.Add(seg + " → " + kor); }
                }
                else
                {
                    // Text with Hangul syllables or compatibility jamo gets its KorToEng form when
                    // that form has at least two characters.
                    bool hangul = false; foreach (char c in seg) if ((c >= 0xAC00 && c <= 0xD7A3) || (c >= 0x3131 && c <= 0x3163)) { hangul = true; break; }
                    if (hangul)
                    {
                        string eng = Hangul.KorToEng(seg);
                        if (eng != null && eng.Length >= 2 && !words.Contains(eng)) words.Add(eng);
                    }
                }
            }
            // Looking up synonyms over a snapshot expands only one level. "카톡" adds kakaotalk and
            // 카카오톡, but 카카오톡's own synonyms are not looked up.
            if (!Search.Classic) foreach (string word in words.ToArray())
                {
                    string[] extra;
                    if (Syn.TryGetValue(word, out extra)) foreach (string s in extra) if (!words.Contains(s)) words.Add(s);
                }
            // Returning before adding anything keeps inc, loose, fuzzy and fuzzyHalf
            // index-aligned.
            if (words.Count == 0) return;
            byte[][] syns = new byte[words.Count][];
            for (int i = 0; i < words.Count; i++) { syns[i] = B(words[i]); q.hl.Add(words[i]); }
            q.inc.Add(syns);
            // Classic mode still adds nulls so the four lists keep the same indexes.
            if (Search.Classic) { q.loose.Add(null); q.fuzzy.Add(null); q.fuzzyHalf.Add(null); return; }
            List<byte[]> ls = new List<byte[]>();
            // "my_file-v2" becomes "myfilev2"; variants shorter than two characters are left out.
            foreach (string w in words) { string v = StripSep(w); if (v.Length >= 2) ls.Add(B(v)); }
            q.loose.Add(ls.Count > 0 ? ls.ToArray() : null);
            List<int[]> fz = new List<int[]>();
            List<byte[]> fh = new List<byte[]>();
            foreach (string w in words)
            {
                string vl = Search.AsciiLower(Batch.Nfc(StripSep(w)));       // 대문자가 섞여도 같게
                bool hangul = false;
                foreach (char c in vl) if (c >= 0xAC00 && c <= 0xD7A3) { hangul = true; break; }
                // Codes come from the normalized, ASCII-lower-cased, separator-free form, so case
                // and separators don't count as differences.
                if (vl.Length > 31) continue;        // 짧은 것만(길면 비싸다)
                // For example, "report" (6) qualifies, "CHN" does not, and a 3-syllable Hangul
                // word does.
                if (vl.Length < (hangul ? 3 : 4)) continue;   // 짧은 말(CHN·123 따위)의 낱자 하나가 틀려도 엉뚱한 이름이 걸린다
                int[] arr = new int[vl.Length];
                for (int k = 0; k < vl.Length; k++) arr[k] = vl[k];
                fz.Add(arr);
                // "report" splits into "rep" and "ort"; an odd length gives the extra character to
                // the second half. One wrong letter can change only one half.
                int h = vl.Length / 2;
                fh.Add(Encoding.UTF8.GetBytes(vl.Substring(0, h)));
                fh.Add(Encoding.UTF8.GetBytes(vl.Substring(h)));
            }
            q.fuzzy.Add(fz.Count > 0 ? fz.ToArray() : null);
            q.fuzzyHalf.Add(fz.Count > 0 ? fh.ToArray() : null);
        }

        /// <summary>
        /// The characters StripSep removes when building loose and fuzzy variants.
        /// </summary>
        public static bool IsSep(char c) { return c == ' ' || c == '_' || c == '-' || c == '.' || c == '(' || c == ')' || c == '[' || c == ']' || c == ',' || c == '+' || c == '~'; }
        private static string StripSep(string s) { StringBuilder b = new StringBuilder(s.Length); foreach (char c in s) if (!IsSep(c)) b.Append(c); return b.ToString(); }

        public static long ParseBytes(string s)
        {
            // Commas are removed first, so "1,024kb" parses; the unit is optional and means bytes
            // when left out.
            s = s.Trim().ToLowerInvariant().Replace(",", "");
            Match m = Regex.Match(s, @"^([0-9]+(?:\.[0-9]+)?)\s*(b|byte|bytes|바이트|k|kb|킬로|m|mb|메가|g|gb|기가|t|tb|테라)?$");
            if (!m.Success) return -1;
            double n = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            string u = m.Groups[2].Value; double b = 1;
            if (u == "k" || u == "kb" || u == "킬로") b = 1024;
            else if (u == "m" || u == "mb" || u == "메가") b = 1024.0 * 1024;
            else if (u == "g" || u == "gb" || u == "기가") b = 1024.0 * 1024 * 1024;
            else if (u == "t" || u == "tb" || u == "테라") b = 1099511627776.0;
            // Units are binary. For example, "1.5mb" is 1.5 × 1,048,576 = 1,572,864 bytes. Text
            // that does not match gives -1.
            return (long)(n * b);
        }

        /// <summary>
        /// Every accepted form also sets filesOnly, because sizes apply to files.
        /// </summary>
        private static bool ParseSize(string s, Query q)
        {
            switch (s)
            {
                // "0" means exactly zero bytes, both bounds 0.
                case "empty": case "0": case "빈": q.minSize = 0; q.maxSize = 0; q.filesOnly = true; return true;
                case "tiny": case "아주작은": q.maxSize = 10 * 1024; q.filesOnly = true; return true;
                case "small": case "작은": q.maxSize = 1024 * 1024; q.filesOnly = true; return true;
                case "big": case "큰": q.minSize = 100 * 1024 * 1024; q.filesOnly = true; return true;
                case "huge": case "아주큰": q.minSize = 1024L * 1024 * 1024; q.filesOnly = true; return true;
            }
            // r > 0 means a leading ".." is not a range and then fails in ParseBytes.
            int r = s.IndexOf("..", StringComparison.Ordinal);
            if (r > 0)
            {
                long a = ParseBytes(s.Substring(0, r)), b = ParseBytes(s.Substring(r + 2));
                // Both ends are inclusive; "1mb..5mb" keeps 1,048,576 through 5,242,880 bytes.
                if (a < 0 || b < 0) return false; q.minSize = a; q.maxSize = b; q.filesOnly = true; return true;
            }
            Match m = Cmp.Match(s);
            if (!m.Success) return false;
            long n = ParseBytes(m.Groups[2].Value);
            if (n < 0) return false;
            string o = m.Groups[1].Value;
            // Strict comparisons move by one byte, so ">1kb" means at least 1,025 bytes.
            if (o == ">") q.minSize = n + 1;
            else if (o == ">=") q.minSize = n;
            else if (o == "<") q.maxSize = n - 1;
            else if (o == "<=") q.maxSize = n;
            else { q.minSize = (long)(n * 0.9); q.maxSize = (long)(n * 1.1); }
            q.filesOnly = true;
            return true;
        }

        /// <summary>
        /// Converts local time to UTC file time and then through Nat.Unix, the scale stored in
        /// minTime and maxTime.
        /// </summary>
        private static uint U(DateTime local) { return Nat.Unix(local.ToUniversalTime().ToFileTimeUtc()); }

        /// <summary>
        /// Returns a half-open [a, b) span in local time, built from a fixed word, a number with a
        /// unit, or a year, month or day. An invalid month or day throws, and callers catch it.
        /// </summary>
        private static bool DateRange(string s, out DateTime a, out DateTime b)
        {
            DateTime n = DateTime.Today;
            a = n; b = n;
            // today·yesterday 따위 틀에 맞춘 말만 날짜로 잡는다. 닥치는 대로 받으면 파일 이름(전체·최근·이번 주)이 기간 검색이 된다
            switch (s)
            {
                case "today": case "오늘": a = n; b = n.AddDays(1); return true;
                case "yesterday": case "어제": a = n.AddDays(-1); b = n; return true;
                // Weeks start on Monday: ((DayOfWeek + 6) % 7) is 0 on Monday and 6 on Sunday. On
                // a Wednesday, d is 2.
                case "thisweek": case "이번주": { int d = ((int)n.DayOfWeek + 6) % 7; a = n.AddDays(-d); b = a.AddDays(7); return true; }
                case "lastweek": case "지난주": { int d = ((int)n.DayOfWeek + 6) % 7; b = n.AddDays(-d); a = b.AddDays(-7); return true; }
                case "thismonth": case "이번달": a = new DateTime(n.Year, n.Month, 1); b = a.AddMonths(1); return true;
                case "lastmonth": case "지난달": b = new DateTime(n.Year, n.Month, 1); a = b.AddMonths(-1); return true;
                case "thisyear": case "올해": a = new DateTime(n.Year, 1, 1); b = a.AddYears(1); return true;
                case "lastyear": case "작년": b = new DateTime(n.Year, 1, 1); a = b.AddYears(-1); return true;
            }
            // Number-plus-unit spans count back from now; the month units (mo, 달, 개월) use the
            // final branch.
            Match m = Regex.Match(s, @"^(\d+)(d|w|mo|y|일|주|달|개월|년)$");
            if (m.Success)
            {
                int k = int.Parse(m.Groups[1].Value);
                string u = m.Groups[2].Value;
                DateTime now = DateTime.Now;
                // The end is a minute past now, so files changed just now still fall inside.
                b = now.AddMinutes(1);
                // Days count today as the first day ("3d" starts at midnight two days ago); weeks,
                // months and years count back from midnight today.
                a = u == "d" || u == "일" ? n.AddDays(-k + 1) : u == "w" || u == "주" ? n.AddDays(-7 * k) : u == "y" || u == "년" ? n.AddYears(-k) : n.AddMonths(-k);
                return true;
            }
            m = Regex.Match(s, @"^(\d{4})(?:[-./](\d{1,2})(?:[-./](\d{1,2}))?)?$");
            if (m.Success)
            {
                int y = int.Parse(m.Groups[1].Value);
                // The year is checked before building a DateTime, so an out-of-range year returns
                // false instead of throwing.
                if (y < 1980 || y > 2100) return false;     // 다른 날짜들이 ‘값이 나빠’ 실패하니 범위는 먼저 본다
                // "2023.5.7" is that one day, "2023-05" that month and "2023" that year.
                if (m.Groups[3].Success) { a = new DateTime(y, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value)); b = a.AddDays(1); }
                else if (m.Groups[2].Success) { a = new DateTime(y, int.Parse(m.Groups[2].Value), 1); b = a.AddMonths(1); }
                else { a = new DateTime(y, 1, 1); b = a.AddYears(1); }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Two-character operators come first, so "&gt;=" is not read as "&gt;" followed by
        /// "=10mb". A missing operator leaves group 1 empty.
        /// </summary>
        private static readonly Regex Cmp = new Regex("^(>=|<=|>|<|=)?(.+)$");

        /// <summary>
        /// Returns false on any failure, including exceptions from invalid dates, and leaves bounds
        /// set by earlier tokens unchanged.
        /// </summary>
        private static bool ParseDate(string s, Query q)
        {
            try
            {
                int d = s.IndexOf("..", StringComparison.Ordinal);
                if (d > 0)
                {
                    DateTime a0, b0, a1, b1;
                    if (!DateRange(s.Substring(0, d), out a0, out b0) || !DateRange(s.Substring(d + 2), out a1, out b1)) return false;
                    // A range runs from the start of the first span to the end of the second:
                    // "2023..2024" covers all of both years.
                    q.minTime = U(a0); q.maxTime = U(b1) - 1; return true;
                }
                Match m = Cmp.Match(s);
                if (!m.Success) return false;
                DateTime a, b;
                if (!DateRange(m.Groups[2].Value, out a, out b)) return false;
                string o = m.Groups[1].Value;
                // ">" starts after the whole span: "date:>2023" keeps times from 1 January 2024
                // on. "<" ends just before the span begins.
                if (o == ">") q.minTime = U(b);
                else if (o == ">=") q.minTime = U(a);
                else if (o == "<") q.maxTime = U(a) - 1;
                else if (o == "<=") q.maxTime = U(b) - 1;
                else { q.minTime = U(a); q.maxTime = U(b) - 1; }
                // Keeps a real lower bound from looking like "no bound" (0).
                if (q.minTime == 0) q.minTime = 1;
                return true;
            }
            catch { return false; }
        }
    }
}
