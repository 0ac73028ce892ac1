/*
 * Exercises the file-finder end to end in three modes. Run builds throwaway folders under the temp
 * path, scans them into fresh stores, and checks search, compaction, drive appending, cache round
 * trips, the live indexer and the web server. Results are tallied into the shared counters and
 * log, which are written to logPath at the end. Shots starts the real app and saves PNG pictures
 * of forms that are never shown on screen. Bench times scanning, searching and live updates on
 * real drives, rewriting its own log after every line. Every search first takes a Snap from a
 * Store, and result indexes are read back against that same Snap.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Garrario
{
    internal static class SelfTest
    {
        /// <summary>
        /// Shared pass and fail tallies that are never reset. A second Run in the same process adds
        /// to the earlier totals, and Run also adds one to bad when an exception escapes the
        /// checks.
        /// </summary>
        private static int ok, bad;
        /// <summary>
        /// Counts one outcome and appends a line made of the pass or fail word and the label, so
        /// the log lists checks in the order they ran.
        /// </summary>
        private static void Check(bool cond, string what)
        {
            if (cond) ok++; else bad++;
            log.AppendLine((cond ? "통과 " : "실패 ") + what);
        }
        /// <summary>
        /// Reads the first r.count indexes of r.idx against the snapshot the search used and
        /// returns the names in result order. A null result gives an empty list, so any check that
        /// expects a name or a count then fails instead of throwing.
        /// </summary>
        private static List<string> Names(Snap s, Result r)
        {
            var a = new List<string>();
            if (r == null) return a;
            for (int i = 0; i < r.count; i++) a.Add(Store.Name(s, r.idx[i]));
            return a;
        }
        /// <summary>
        /// Always searches a fresh snapshot with a never-cancel callback and no previous result, so
        /// each call starts from scratch rather than narrowing an earlier result.
        /// </summary>
        private static Result Q(Store st, string text, string type, int days)
        {
            Snap s = st.Snapshot();
            return Search.Run(s, Query.Parse(text, type, days, true), () => false, null);
        }
        /// <summary>
        /// True when name is null or among the results, and expectCount is negative or equals the
        /// result count. For example, Has(store, "index.js", "", null, 0) passes only when nothing
        /// matches, while a name with -1 checks presence alone.
        /// </summary>
        private static bool Has(Store st, string text, string type, string name, int expectCount)
        {
            Snap s = st.Snapshot();
            Result r = Search.Run(s, Query.Parse(text, type, 0, true), () => false, null);
            var names = Names(s, r);
            return (name == null || names.Contains(name)) && (expectCount < 0 || names.Count == expectCount);
        }
        /// <summary>
        /// Polls f every 100 ms until it is true or ms has elapsed, then calls it once more. A
        /// condition that turns true right at the deadline still passes, and the worst wait is
        /// about ms plus one sleep.
        /// </summary>
        private static bool Wait(Func<bool> f, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { if (f()) return true; Thread.Sleep(100); }
            return f();
        }

        /// <summary>
        /// All checks share one try, so an exception skips every later check. The finally deletes
        /// the temp root and appends the totals before the log is saved.
        /// </summary>
        public static void Run(string logPath)
        {
            // An eight-hex-digit suffix from a new Guid keeps this run's folder apart from other
            // runs and leftovers.
            string root = Path.Combine(Path.GetTempPath(), "czt_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "프로젝트\\코드"));
                // node_modules and AppData are both created so the default excludes can be seen to
                // drop the first, while the second stays indexed and only ranks lower.
                Directory.CreateDirectory(Path.Combine(root, "node_modules\\pkg"));
                Directory.CreateDirectory(Path.Combine(root, "AppData\\Local"));
                File.WriteAllText(Path.Combine(root, "보고서_최종.hwp"), "a");
                File.WriteAllText(Path.Combine(root, "Report Final.PDF"), "bb");
                File.WriteAllText(Path.Combine(root, "사진1.jpg"), "c");
                File.WriteAllText(Path.Combine(root, "프로젝트\\코드\\main.cs"), "class A{}");
                File.WriteAllText(Path.Combine(root, "node_modules\\pkg\\index.js"), "x");
                File.WriteAllText(Path.Combine(root, "AppData\\Local\\보고서_캐시.tmp"), "x");
                // 맥 쪽 방식(NFD)으로 저장된 파일 이름
                string nfd = "한글NFD문서.txt".Normalize(NormalizationForm.FormD);
                // The name is stored in decomposed form. Later checks must still find it by the
                // composed spelling 한글nfd and rebuild a path that exists on disk.
                File.WriteAllText(Path.Combine(root, nfd), "nfd");
                // Random(5) makes the 300000 bytes repeatable. The size lies above the 200kb bound
                // and inside 100kb..1mb used by the size checks, and the bytes are compared after
                // download.
                byte[] big = new byte[300000]; new Random(5).NextBytes(big);
                File.WriteAllBytes(Path.Combine(root, "큰파일.bin"), big);

                Store store = new Store(1024, 65536);
                Scanner sc = new Scanner(store, new Excludes(Settings.DefaultExcludes));
                // AddRoot returns an id that Run receives paired with the same root path; the last
                // argument to Run is the number of scanning threads.
                int did = sc.AddRoot(root);
                sc.Run(new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(did, root) }, 4);
                // Only a lower bound is checked; the exact count depends on which folders and
                // roots the scanner records.
                Check(store.count >= 9, "훑기 개수 " + store.count);
                Check(Has(store, "index.js", "", null, 0), "node_modules 빼기");
                // Two hits are expected: the top-level report and the copy under AppData\Local.
                // This shows AppData is searched rather than excluded.
                Check(Has(store, "보고서", "", "보고서_최종.hwp", 2), "한글 부분 검색(캐시 폴더 것도 나옴)");
                Result rr = Q(store, "보고서", "", 0);
                Snap s = store.Snapshot();
                // The same query again, checking the order: the file outside AppData must be the
                // first index.
                Check(rr != null && rr.count == 2 && Store.Name(s, rr.idx[0]) == "보고서_최종.hwp", "내 파일이 AppData 보다 위");
                Check(Has(store, "report final", "", "Report Final.PDF", 1), "영어 대소문자·두 낱말");
                // Initial consonants ㅂㄱㅅ must match both 보고서 files, just as the full word does.
                Check(Has(store, "ㅂㄱㅅ", "", "보고서_최종.hwp", 2), "초성 ㅂㄱㅅ");
                Check(Has(store, "ㅅㅈ", "", "사진1.jpg", 1), "초성 ㅅㅈ");
                Check(Has(store, "*.pdf", "", "Report Final.PDF", 1), "별표 *.pdf");
                Check(Has(store, "보고서*.hwp", "", "보고서_최종.hwp", 1), "보고서*.hwp");
                Check(Has(store, "ext:hwp;jpg", "", null, 2), "ext:hwp;jpg");
                // The ! term removes names containing 최종, leaving only the cache file out of the
                // two 보고서 hits.
                Check(Has(store, "보고서 !최종", "", "보고서_캐시.tmp", 1), "!빼기");
                Check(Has(store, "코드\\main", "", "main.cs", 1), "폴더\\이름");
                Check(Has(store, "", "pic", "사진1.jpg", 1), "사진 종류");
                // With -1 only presence is checked, since the folder type may match several
                // folders.
                Check(Has(store, "", "folder", "코드", -1), "폴더 종류");
                Check(Has(store, "한글nfd", "", null, 1), "맥 방식(NFD) 이름 찾기");
                Snap sn = store.Snapshot();
                Result rn = Q(store, "한글nfd", "", 0);
                // File.Exists is true only when the path rebuilt from the index points at the real
                // file written under the decomposed name.
                Check(rn != null && rn.count == 1 && File.Exists(Store.FullPath(sn, rn.idx[0])), "NFD 원래 경로로 열림");
                Result empty = Q(store, "", "", 0);
                // An empty query returns recent files, marked by the recent flag, and at least
                // five are expected.
                Check(empty != null && empty.recent && empty.count >= 5, "빈 검색 = 최근 파일 " + (empty == null ? 0 : empty.count));
                Snap s4 = store.Snapshot();
                Query qa = Query.Parse("보", "", 0, true);
                Result prefixHits = Search.Run(s4, qa, () => false, null);
                Query qb = Query.Parse("보고서_최", "", 0, true);
                // prefixHits, the result for 보, is passed as the previous result for the longer
                // text. The narrowed search must still find exactly the one name starting 보고서_최.
                Result narrowed = Search.Run(s4, qb, () => false, prefixHits);
                Check(narrowed != null && narrowed.count == 1, "이어 치기 좁히기");

                // 동의어 + 종류/날짜 말로 찾기
                string root2 = Path.Combine(Path.GetTempPath(), "czc_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(Path.Combine(root2, "카카오톡 받은 파일"));
                Directory.CreateDirectory(Path.Combine(root2, "자료"));
                string[] more = { "주간 보고서.hwp", "견적서_가나.xlsx", "엑셀정리법.png",
                                  "카카오톡 받은 파일\\KakaoTalk_20261101_1.jpg",
                                  "자료\\계약서.pdf", "스크린샷 2026-11-01 1.png", "견본 사진 모음.png",
                                  "견본.png" };
                foreach (string m in more) File.WriteAllText(Path.Combine(root2, m), "x");
                Store st2 = new Store(256, 16384);
                Scanner sc2 = new Scanner(st2, new Excludes(Settings.DefaultExcludes));
                int did2 = sc2.AddRoot(root2);
                sc2.Run(new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(did2, root2) }, 2);
                Snap sq = st2.Snapshot();
                // Closes over sq, so every names call in this block searches the same snapshot of
                // st2.
                Func<string, List<string>> names = qq => Names(sq, Search.Run(sq, Query.Parse(qq, "", 0, true), () => false, null));
                Check(names("주간보고서").Contains("주간 보고서.hwp"), "띄어쓰기 없이 쳐도 (주간보고서 → 주간 보고서)");
                Check(names("주간_보고서").Contains("주간 보고서.hwp"), "다른 구분 기호 (주간_보고서)");
                List<string> excelQuote = names("엑셀 견적서");
                // 엑셀 acts as a type word here. Together with 견적서, only the xlsx file matches, not
                // the png whose name contains 엑셀.
                Check(excelQuote.Count == 1 && excelQuote[0] == "견적서_가나.xlsx", "종류 말 + 낱말 (엑셀 견적서) " + string.Join(",", excelQuote));
                List<string> excel = names("엑셀");
                // 엑셀 alone returns both files, with the real spreadsheet ahead of the picture that
                // merely has the word in its name.
                Check(excel.Count == 2 && excel[0] == "견적서_가나.xlsx", "「엑셀」 = 엑셀 파일 먼저, 이름에 엑셀 있는 것도 " + string.Join(",", excel));
                Check(names("오늘 견적서").Contains("견적서_가나.xlsx"), "날짜 말 (오늘 견적서)");
                List<string> todayExcel = names("오늘 엑셀");
                Check(todayExcel.Count == 2 && todayExcel[0] == "견적서_가나.xlsx", "날짜 말 + 종류 말 = 진짜 엑셀 먼저 (오늘 엑셀) " + string.Join(",", todayExcel));
                // 작년 is a date word that excludes everything here, since the files were all just
                // written.
                Check(names("작년 견적서").Count == 0, "날짜 말이 틀리면 안 나옴 (작년 견적서)");
                Check(names("자료 계약서").Contains("계약서.pdf"), "폴더 이름 + 낱말 (자료 계약서)");
                Check(names("카톡 사진").Contains("KakaoTalk_20261101_1.jpg"), "카톡 사진 → 카톡 받은 사진(동의어·폴더)");
                // One missing letter must still match, but the typo matching must not invent hits,
                // as the zzqq check below shows.
                Check(names("스크리샷").Contains("스크린샷 2026-11-01 1.png"), "글자 하나 틀려도 (스크리샷)");
                Check(names("스크린샷.png").Contains("스크린샷 2026-11-01 1.png"), "확장자 붙여 쳐도 (스크린샷.png)");
                List<string> sample = names("견본");
                // Two names contain 견본; the one that equals the query apart from its extension
                // must rank first.
                Check(sample.Count == 2 && sample[0] == "견본.png", "이름이 딱 같은 것이 맨 위 (견본) " + string.Join(",", sample));
                Check(names("zzqq없는것").Count == 0, "없는 것은 오타 찾기로도 안 나옴");
                // Cleanup failures are ignored so they cannot add a failure.
                try { Directory.Delete(root2, true); } catch { }

                // 정확도·새 찾는 법. 글자 바꾸기·폴더 이름 일부·또는·크기·날짜·정규식·빈 폴더·중복
                File.WriteAllText(Path.Combine(root, "house.txt"), "h");
                File.WriteAllText(Path.Combine(root, "dup.txt"), "same");
                File.WriteAllText(Path.Combine(root, "프로젝트\\dup.txt"), "same");
                Directory.CreateDirectory(Path.Combine(root, "빈폴더"));
                Store st = new Store(1024, 65536);
                Scanner sc3 = new Scanner(st, new Excludes(Settings.DefaultExcludes));
                int did3 = sc3.AddRoot(root);
                sc3.Run(new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(did3, root) }, 2);

                // EngToKor maps keys typed on the English layout to Korean syllables. qhrhtj gives
                // ㅂㅗ ㄱㅗ ㅅㅓ = 보고서, and rhkdtjr gives ㄱ ㅗ+ㅏ=ㅘ ㅇ then ㅅ ㅓ ㄱ = 광석, which exercises
                // compound vowels and final consonants.
                Check(Hangul.EngToKor("qhrhtj", true) == "보고서"
                   && Hangul.EngToKor("dkssudgktpdy", true) == "안녕하세요"
                   && Hangul.EngToKor("rhkdtjr", true) == "광석"
                   && Hangul.EngToKor("dlfrdmf", true) == "읽을", "한영 바꾸기(받침·겹받침·겹모음)");
                // KorToEng goes the other way: the jamo ㅗㅐㅕㄴㄷ sit on the keys h o u s e.
                Check(Hangul.KorToEng("ㅗㅐㅕㄴㄷ") == "house" && Hangul.KorToEng("보고서") == "qhrhtj", "영한 바꾸기");
                Check(Has(st, "qhrhtj", "", "보고서_최종.hwp", 2), "한영 오타 qhrhtj → 보고서");
                Check(Has(st, "ㅗㅐㅕㄴㄷ", "", "house.txt", 1), "영한 오타 ㅗㅐㅕㄴㄷ → house");
                // Full syllables and bare initials can be mixed in one term, in either position.
                Check(Has(st, "보ㄱㅅ", "", "보고서_최종.hwp", 2) && Has(st, "ㅂ고ㅅ", "", "보고서_최종.hwp", 2), "섞인 초성 보ㄱㅅ·ㅂ고ㅅ");
                Check(Has(st, "프로\\main", "", "main.cs", 1) && Has(st, "코\\main", "", "main.cs", 1)
                   && Has(st, "프로\\코\\main", "", "main.cs", 1), "폴더 이름 일부 프로\\main");
                // | joins alternatives, with or without surrounding spaces; the report pdf and the
                // 사진 jpg give two hits.
                Check(Has(st, "report|사진", "", null, 2) && Has(st, "report | 사진", "", null, 2), "또는 |");
                // Sizes accept a comparison or a .. range, under the English or Korean keyword.
                Check(Has(st, "size:>200kb", "", "큰파일.bin", 1) && Has(st, "크기:100kb..1mb", "", "큰파일.bin", 1), "크기 조건");
                // date:2001 must match nothing because every file was just written; the 오늘 check
                // only needs the query to run without failing.
                Check(Has(st, "date:오늘 ext:txt", "", null, -1)
                   && Has(st, "date:2001", "", null, 0) && Has(st, "날짜:7일 보고서", "", null, 2), "날짜 조건");
                Check(Has(st, "regex:^report.*pdf$", "", "Report Final.PDF", 1), "정규식");
                // empty: matches the folder with no children, and must not match 프로젝트, which holds
                // 코드 and a dup.txt.
                Check(Has(st, "empty:", "", "빈폴더", -1) && !Has(st, "empty:", "", "프로젝트", -1), "빈 폴더");
                // Both dup.txt files hold the same four bytes, so the duplicate filter must return
                // exactly those two.
                Check(Has(st, "dupe:", "", "dup.txt", 2), "중복 파일");
                Check(Has(st, "path:코드", "", "main.cs", 1), "path: 경로");
                // 폴더 크기. '프로젝트' 아래 '코드' 폴더의 파일은 main.cs 하나.
                Snap sfs = st.Snapshot();
                FolderStats fs = FolderStats.Get(sfs);
                Result rfc = Q(st, "프로젝트", "folder", 0);
                // The expected size is main.cs plus 4, the bytes of 프로젝트\dup.txt ("same"), so
                // folder sizes must sum files in subfolders too. main.cs holds the 9 bytes of
                // "class A{}", giving 13.
                long proj = new FileInfo(Path.Combine(root, "프로젝트\\코드\\main.cs")).Length + 4;
                Check(rfc != null && rfc.count == 1 && fs.size[rfc.idx[0]] == proj,
                    "폴더 크기 " + (rfc != null && rfc.count == 1 ? fs.size[rfc.idx[0]] : -1) + "/" + proj);

                // 한영 바꾼 말로 이어 치기 좁히기
                Snap ss = st.Snapshot();
                // Narrowing also has to work when both terms are keyboard-converted: the qh result
                // feeds the qhrhtj search, which must still give the two 보고서 files.
                Result ra = Search.Run(ss, Query.Parse("qh", "", 0, true), () => false, null);
                Result rb = Search.Run(ss, Query.Parse("qhrhtj", "", 0, true), () => false, ra);
                Check(rb != null && rb.count == 2, "한영 이어 치기 좁히기 " + (rb == null ? -1 : rb.count));

                // 지운 기록 정리
                Result dr = Q(st, "프로젝트", "folder", 0);
                // Marking and propagating happen together under st.lk. The checks below expect the
                // folder's contents to be gone after Compacted, so the deletion must reach its
                // descendants.
                lock (st.lk) { st.MarkDeleted(dr.idx[0]); st.Propagate(); }
                Store st1; lock (st.lk) { st1 = st.Compacted(); }
                // The compacted copy must be smaller, lose main.cs, keep the 보고서 files, and still
                // rebuild a real path for 사진1.jpg after its entries are reindexed.
                bool compacted = st1.count < st.count
                    && Has(st1, "main", "", null, 0)                       // 지운 폴더의 안쪽은 남지 않음
                    && Has(st1, "보고서", "", "보고서_최종.hwp", 2)        // 그 밖은 그대로
                    && File.Exists(Store.FullPath(st1.Snapshot(), Q(st1, "사진1", "", 0).idx[0]));
                Check(compacted, "지운 기록 정리 " + st.count + "→" + st1.count);

                // 드라이브 붙이기 뒤에도 경로가 그대로 찾아지는지
                string droot = Path.Combine(Path.GetTempPath(), "czt2_" + Guid.NewGuid().ToString("N").Substring(0, 6));
                Directory.CreateDirectory(droot);
                File.WriteAllText(Path.Combine(droot, "붙인드라이브파일.txt"), "x");
                Store stDrive = new Store(64, 4096);
                Scanner scDrive = new Scanner(stDrive, new Excludes(null));
                int did4 = scDrive.AddRoot(droot);
                scDrive.Run(new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(did4, droot) }, 1);
                // Append runs under st1's lock. Afterwards the appended file must resolve to an
                // existing path, and the old 보고서 hits must still count two.
                lock (st1.lk) { st1.Append(stDrive); }
                Result rdr = Q(st1, "붙인드라이브", "", 0);
                Snap sdr = st1.Snapshot();
                Check(rdr != null && rdr.count == 1 && File.Exists(Store.FullPath(sdr, rdr.idx[0]))
                   && Has(st1, "보고서", "", null, 2), "드라이브 붙이기");
                try { Directory.Delete(droot, true); } catch { }

                string cache = Path.Combine(root, "_cache.bin");
                // The first store is saved with its single root; the file sits inside root and is
                // removed with it at the end.
                Cache.Save(store, cache, new List<string> { root });
                List<string> rootsBack;
                Store loaded = Cache.Load(cache, out rootsBack);
                // The loaded store must have the same entry count and give back the one root that
                // was saved.
                Check(loaded != null && loaded.count == store.count && rootsBack.Count == 1, "목록 저장·불러오기");
                Check(loaded != null && Has(loaded, "ㅂㄱㅅ", "", "보고서_최종.hwp", 2)
                      && Has(loaded, "한글nfd", "", null, 1), "불러온 목록 검색");

                // -- 색인기 --------------------------------------------------
                string data = Path.Combine(Path.GetTempPath(), "czt_data_" + Guid.NewGuid().ToString("N").Substring(0, 6));
                Directory.CreateDirectory(data);
                Indexer ix = new Indexer(Path.Combine(data, "index.bin"));
                // rootsFn and excludesFn are set before Start, which is the first call that uses
                // them.
                ix.rootsFn = () => new List<string> { root };
                ix.excludesFn = () => new List<string>(Settings.DefaultExcludes);
                ix.Start();
                // Start returns before indexing ends, so readiness is polled for up to 10 seconds.
                Check(Wait(() => ix.ready && !ix.scanning && ix.store != null && ix.store.count > 5, 10000), "색인기 시작");
                File.WriteAllText(Path.Combine(root, "새로운파일.txt"), "n");
                // Each live change is given 5 seconds to show up through the indexer's file
                // watching, with a fresh snapshot on every poll.
                Check(Wait(() => Has(ix.store, "새로운파일", "", "새로운파일.txt", 1), 5000), "새 파일 바로 반영");
                File.Move(Path.Combine(root, "새로운파일.txt"), Path.Combine(root, "이름바꾼파일.txt"));
                Check(Wait(() => Has(ix.store, "이름바꾼", "", "이름바꾼파일.txt", 1)
                              && Has(ix.store, "새로운파일", "", null, 0), 5000), "이름 바꾸기 반영");
                Directory.CreateDirectory(Path.Combine(root, "새폴더\\안쪽"));
                File.WriteAllText(Path.Combine(root, "새폴더\\안쪽\\깊은파일.txt"), "d");
                Check(Wait(() => Has(ix.store, "깊은파일", "", "깊은파일.txt", 1), 5000), "새 폴더 속 파일 반영");
                Directory.Move(Path.Combine(root, "새폴더"), Path.Combine(root, "옮긴폴더"));
                // After the folder move, the single hit must carry the new folder name in its
                // rebuilt path, not just still be found.
                Check(Wait(() => {
                        Snap sA = ix.store.Snapshot();
                        Result rA = Search.Run(sA, Query.Parse("깊은파일", "", 0, true), () => false, null);
                        return rA != null && rA.count == 1 && Store.FullPath(sA, rA.idx[0]).Contains("옮긴폴더");
                    }, 5000), "폴더 이름 바꾸면 속 경로도");
                File.Delete(Path.Combine(root, "이름바꾼파일.txt"));
                Check(Wait(() => Has(ix.store, "이름바꾼", "", null, 0), 5000), "지우기 반영");
                Directory.Delete(Path.Combine(root, "옮긴폴더"), true);
                Check(Wait(() => Has(ix.store, "깊은파일", "", null, 0), 5000), "폴더 지우면 속 파일도");
                // Rewriting with 1234 zero bytes keeps the name but changes the size, which the
                // snapshot's size array must then report.
                File.WriteAllBytes(Path.Combine(root, "사진1.jpg"), new byte[1234]);
                Check(Wait(() => {
                        Snap sB = ix.store.Snapshot();
                        Result rB = Search.Run(sB, Query.Parse("사진1", "", 0, true), () => false, null);
                        return rB != null && rB.count == 1 && sB.size[rB.idx[0]] == 1234;
                    }, 5000), "크기 바뀜 반영");
                // SaveNow writes to the path given to the constructor, which the next check looks
                // for.
                ix.SaveNow(new List<string> { root });
                Check(File.Exists(Path.Combine(data, "index.bin")), "색인기 저장");
                ix.Stop();

                // -- 웹 서버 -------------------------------------------------
                Settings.Dir = data;
                App app = new App();
                App.I = app;
                app.cfg = Settings.Load();
                // A fixed port and PIN are set after loading so the requests below know both; the
                // test fails if the port is already taken.
                app.cfg.port = 17979;
                app.cfg.pin = "234567";
                app.idx = ix;
                app.net = new Net(app);
                app.net.Start();
                // Start is followed by a short pause before the first request is sent.
                Thread.Sleep(300);
                string baseUrl = "http://127.0.0.1:17979";
                Check(HttpCode(baseUrl + "/", null) == 200, "웹 첫 화면");
                // Requests without the X-CZ-Key header get 401, and so does a login with the wrong
                // PIN.
                Check(HttpCode(baseUrl + "/api/search?q=a", null) == 401, "암호 없이 막힘");
                Check(HttpCode(baseUrl + "/api/login?pin=111111", null) == 401, "틀린 암호 막힘");
                Check(HttpCode(baseUrl + "/api/login?pin=234567", null) == 200, "맞는 암호");
                // The PIN travels in the X-CZ-Key header that Req adds, and the initials search
                // must return the report name in the body.
                string body = HttpText(baseUrl + "/api/search?q=" + Uri.EscapeDataString("ㅂㄱㅅ") + "&all=0", "234567");
                Check(body.Contains("보고서_최종.hwp"), "웹 검색(초성)");
                string bigp = Path.Combine(root, "큰파일.bin");
                byte[] dlBody = HttpBytes(baseUrl + "/api/file?p=" + Uri.EscapeDataString(bigp), "234567", null);
                Check(dlBody != null && dlBody.Length == big.Length && dlBody[1000] == big[1000], "파일 받기");
                // AddRange bounds are inclusive, so 1000..1999 is 1000 bytes whose first and last
                // equal big[1000] and big[1999].
                byte[] range = HttpBytes(baseUrl + "/api/file?p=" + Uri.EscapeDataString(bigp), "234567", new long[] { 1000, 1999 });
                Check(range != null && range.Length == 1000 && range[0] == big[1000] && range[999] == big[1999], "이어 받기(영상 넘기기)");
                Check(HttpCode(baseUrl + "/api/file?p=" + Uri.EscapeDataString(@"C:\없는\파일.txt"), "234567") == 404, "없는 파일 404");
                // A path that climbs out of root with .. must be refused with 404, the same answer
                // as a missing file.
                Check(HttpCode(baseUrl + "/api/file?p=" + Uri.EscapeDataString(root + @"\..\x"), "234567") == 404, "경로 거슬러 오르기 막힘");
                app.net.Stop();

                // The QR picture is saved next to the log file rather than in the temp folders
                // that are deleted.
                string pngPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(logPath)), "selftest-qr.png");
                // A sample URL carrying the PIN as k is drawn at size 400, and the test only
                // checks that the PNG was written.
                using (Bitmap qrb = Qr.Draw("http://172.30.1.92:7979/?k=234567", 400)) qrb.Save(pngPath, ImageFormat.Png);
                Check(File.Exists(pngPath), "QR 그림 " + pngPath);
                try { Directory.Delete(data, true); } catch { }
            }
            catch (Exception ex) { bad++; log.AppendLine("실패 예외: " + ex); }
            finally { try { Directory.Delete(root, true); } catch { } log.AppendLine("합계 통과 " + ok + " / 실패 " + bad); }
            // The log is written after the finally, so it already includes the exception line and
            // the totals.
            File.WriteAllText(logPath, log.ToString(), Encoding.UTF8);
        }

        // 창을 화면에 띄우지 않고 PNG 로 저장
        private static void Force(Control c)
        {
            // Reading Handle creates the window handle without showing the form; recursing does
            // the same for every child, so DrawToBitmap can paint controls that are never shown.
            IntPtr h = c.Handle;
            foreach (Control x in c.Controls) Force(x);
        }
        /// <summary>
        /// Runs DoEvents every 15 ms for ms milliseconds, letting queued messages and UI timers run
        /// while the screenshot code waits.
        /// </summary>
        private static void Pump(int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(15);
            }
        }
        private static void SaveShot(Control f, string path)
        {
            // 한 번 그려 배치를 끝낸 뒤, 잠시 기다렸다가 다시 그려 저장한다.
            using (Bitmap sized = new Bitmap(f.Width, f.Height))
                f.DrawToBitmap(sized, new Rectangle(0, 0, f.Width, f.Height));
            // 3.5 seconds of message pumping between the two draws lets work queued by the first
            // draw finish before the saved one.
            Pump(3500);
            using (Bitmap b = new Bitmap(f.Width, f.Height))
            {
                f.DrawToBitmap(b, new Rectangle(0, 0, f.Width, f.Height));
                b.Save(path, ImageFormat.Png);
            }
        }
        /// <summary>
        /// Uses the app's real settings and index, on port 17981 so it does not collide with the
        /// self-test server.
        /// </summary>
        public static void Shots(string dir)
        {
            Directory.CreateDirectory(dir);
            App app = new App();
            App.I = app;
            app.Init();
            app.cfg.firstRunDone = true;
            app.cfg.port = 17981;
            app.cfg.contentOn = false;
            // The theme comes from CZ_THEME and falls back to light when the variable is unset.
            T.ApplyTheme(Environment.GetEnvironmentVariable("CZ_THEME") ?? "light");

            app.idx.Start();
            app.net.Start();
            // Waits up to two minutes for more than 1000 entries. The result is ignored, so the
            // screenshots are taken even if indexing is slower.
            Wait(() => app.idx.ready && app.idx.store != null && app.idx.store.count > 1000, 120000);

            MainForm f = new MainForm(app, false);
            app.form = f;
            Force(f);
            f.PerformLayout();
            Pump(800);
            // 15.6" 모니터를 그대로 분수로 옮긴 크기(숨김 상태라 DPI 비율대로 잰다)
            f.Size = new Size((int)(1340 * T.D(96) / 96f), (int)(860 * T.D(96) / 96f));
            f.PerformLayout();
            Pump(300);
            f.TestRun("", 0);
            Pump(800);
            SaveShot(f, Path.Combine(dir, "main-idle.png"));
            // 갱신 알림 띠도 한 컷
            f.TestUpdBar("9.9.9");
            Pump(300);
            SaveShot(f, Path.Combine(dir, "main-update.png"));
            f.TestUpdHide();
            // Each row holds the query text, a number parsed and passed to TestRun, and the suffix
            // of the PNG name.
            string[][] queries = {
                new[] { "house", "3", "grid-house" },
                new[] { "mp4", "4", "grid-video" },
                new[] { "보고서", "0", "word" },
                new[] { "zzqq없는파일", "0", "none" },
                new[] { "스크리샷", "0", "fuzzy" },
                new[] { "카톡 사진", "0", "kakao" },
                new[] { "어제 엑셀", "0", "yesterday" }
            };
            foreach (string[] q in queries)
            {
                f.TestRun(q[0], int.Parse(q[1]));
                Pump(3000);
                // Each query waits 3 seconds before selecting row 1 and 3 more before the picture.
                f.TestSelect(1);
                Pump(3000);
                SaveShot(f, Path.Combine(dir, "main-" + q[2] + ".png"));
            }
            // 큰 목록 보기와 큰 칸 보기
            f.TestRun("house", 0);
            Pump(1200);
            f.TestView(false, 72);
            f.TestSelect(2);
            Pump(4000);
            SaveShot(f, Path.Combine(dir, "main-list-big.png"));
            f.TestView(true, 300);
            Pump(4000);
            SaveShot(f, Path.Combine(dir, "main-grid-300.png"));
            f.TestRun("house", 3);
            Pump(1500);
            f.TestSelect(0);
            Pump(800);
            // The viewer is disposed at the end of the using block after its picture is saved; the
            // connect and settings forms below work the same way.
            using (ViewerForm v = f.TestViewer())
            {
                Force(v);
                v.TestLoad();
                Pump(4000);
                SaveShot(v, Path.Combine(dir, "viewer.png"));
            }
            using (ConnectForm c = new ConnectForm(app))
            {
                Force(c);
                Pump(600);
                SaveShot(c, Path.Combine(dir, "connect.png"));
            }
            using (SettingsForm s = new SettingsForm(app))
            {
                Force(s);
                Pump(300);
                SaveShot(s, Path.Combine(dir, "settings.png"));
            }
            // The indexer and server started at the top are stopped here.
            app.idx.Stop();
            app.net.Stop();
        }

        // 실제 드라이브에서 훑기·검색 속도를 재어 logPath 에 적는다.
        public static void Bench(string logPath)
        {
            StringBuilder l = new StringBuilder();
            // Every line rewrites the whole log file, so partial timings survive if a long run is
            // killed.
            Action<string> w = s => { l.AppendLine(s); File.WriteAllText(logPath, l.ToString(), Encoding.UTF8); };
            try
            {
                // CZ_SCANONLY=1 이면 고정 드라이브 전부를 두 번 훑는 속도만 잰다.
                if (Environment.GetEnvironmentVariable("CZ_SCANONLY") == "1")
                {
                    for (int run = 0; run < 2; run++)
                    {
                        // A fresh store is built on each of the two runs, so the second run also
                        // starts empty and measures a repeat scan.
                        Store store = new Store(1 << 20, 1 << 25);
                        Scanner scanner = new Scanner(store, new Excludes(Settings.DefaultExcludes));
                        List<KeyValuePair<int, string>> sources = new List<KeyValuePair<int, string>>();
                        // One source per fixed drive, each paired with the id AddRoot returns.
                        foreach (string dr in Indexer.FixedDrives()) sources.Add(new KeyValuePair<int, string>(scanner.AddRoot(dr), dr));
                        Stopwatch bw = Stopwatch.StartNew();
                        scanner.Run(sources, 12);
                        Snap bsn = store.Snapshot();
                        Result br = Search.Run(bsn, Query.Parse("a", "", 0, false), () => false, null);
                        long bfiles = 0;
                        // Entries with flag bit 1 clear are counted as files.
                        for (int i = 0; i < bsn.count; i++) if ((bsn.fl[i] & 1) == 0) bfiles++;
                        w("훑기만 " + run + ": " + bsn.count.ToString("N0") + "개 (파일 " + bfiles.ToString("N0")
                          + ", 폴더 훑음 " + scanner.dirs.ToString("N0") + ", 'a' " + br.count.ToString("N0") + ") "
                          + bw.Elapsed.TotalSeconds.ToString("0.0") + "초");
                    }
                    // Returning here skips the indexer timing, so scan-only mode writes only the
                    // two lines above.
                    return;
                }

                // Uses the real index.bin under Settings.Dir. had records whether it existed
                // before Start, and that decides whether the load-time line is written.
                string cache = Path.Combine(Settings.Dir, "index.bin");
                bool had = File.Exists(cache);
                Indexer ix = new Indexer(cache);
                ix.excludesFn = () => new List<string>(Settings.DefaultExcludes);
                ix.log = msg => w("  [색인] " + msg);
                Stopwatch t = Stopwatch.StartNew();
                ix.Start();
                if (had)
                {
                    Wait(() => ix.ready, 60000);
                    w("저장된 목록으로 검색 가능까지 " + t.ElapsedMilliseconds + "ms");
                }
                Wait(() => ix.ready && ix.store != null, 60000);
                w("처음 검색 가능까지 " + t.ElapsedMilliseconds + "ms (목록 " + (had ? "있음" : "없음") + ")");
                Thread.Sleep(1500);
                // Waits up to 30 minutes for scanning to end, then up to a minute for a cache
                // written in the last 600 seconds with no .tmp file beside it.
                Wait(() => !ix.scanning, 1800000);
                Wait(() => File.Exists(cache) && (DateTime.Now - File.GetLastWriteTime(cache)).TotalSeconds < 600
                          && !File.Exists(cache + ".tmp"), 60000);
                Thread.Sleep(500);
                w("훑기 끝 " + t.Elapsed.TotalSeconds.ToString("0.0") + "초, 개수 " + ix.store.count.ToString("N0"));

                // 겹치는 항목
                Snap s = ix.store.Snapshot();
                var seen = new HashSet<string>();
                int dup = 0, live = 0;
                for (int i = 0; i < s.count; i++)
                {
                    if ((s.fl[i] & 2) != 0) continue;
                    live++;
                    string key = s.par[i] + "|" + Encoding.UTF8.GetString(s.nb, s.off[i], s.len[i]).ToLowerInvariant();
                    if (!seen.Add(key)) dup++;
                }
                w("살아 있는 항목 " + live.ToString("N0") + "개, 겹친 항목 " + dup.ToString("N0") + "개");
                // Collecting, finalizing and collecting again before GetTotalMemory(true) keeps
                // garbage out of the heap figure.
                GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                w("메모리 " + (GC.GetTotalMemory(true) / (1024 * 1024)) + "MB (관리 힙), 프로세스 "
                  + (Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024)) + "MB");
                w("저장 파일 " + (new FileInfo(cache).Length / (1024 * 1024)) + "MB");

                // 검색 시간 (첫 번째 = 차가운 상태, 두 번째 = 따뜻한 상태)
                Store st = ix.store;
                // Each query runs twice on the same snapshot; the first time includes any
                // cold-start cost, the second shows the warm cost.
                string[] qs = { "", "a", "보고서", "ㅂㄱㅅ", "찾아줌", "*.pdf", "ext:jpg;png", "프로젝트\\코드", "readme", "zzzzqqq없는" };
                foreach (string q in qs)
                {
                    Snap s0 = st.Snapshot();
                    Query qq = Query.Parse(q, "", 0, true);
                    Stopwatch a = Stopwatch.StartNew();
                    Result r = Search.Run(s0, qq, () => false, null);
                    a.Stop();
                    Stopwatch b = Stopwatch.StartNew();
                    r = Search.Run(s0, qq, () => false, null);
                    b.Stop();
                    string first = r != null && r.count > 0 ? Store.FullPath(s0, r.idx[0]) : "-";
                    w("검색 [" + q + "] " + (r == null ? 0 : r.count).ToString("N0") + "개  첫 "
                      + a.ElapsedMilliseconds + "ms / 두번째 " + b.ElapsedMilliseconds + "ms  1등: " + first);
                }
                // 계속 입력하며 좁히기
                string typed = "garrario"; Result narrow = null;
                Stopwatch all = Stopwatch.StartNew();
                List<string> steps = new List<string>();
                for (int i = 1; i <= typed.Length; i++)
                {
                    Snap s0 = st.Snapshot();
                    Stopwatch a = Stopwatch.StartNew();
                    narrow = Search.Run(s0, Query.Parse(typed.Substring(0, i), "", 0, true), () => false, narrow);
                    steps.Add(typed.Substring(0, i) + "=" + a.ElapsedMilliseconds + "ms/" + narrow.count);
                }
                w("이어 치기: " + string.Join(", ", steps));
                // 살아 있는 반영: 새 파일을 하나 만들어 몇 ms 만에 검색에 잡히는지
                string probe = Path.Combine(Path.GetTempPath(), "찾아줌_실시간시험_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt");
                Stopwatch rfl = Stopwatch.StartNew();
                File.WriteAllText(probe, "x");
                bool visible = Wait(() =>
                {
                    Snap s0 = ix.store.Snapshot();
                    Result r = Search.Run(s0, Query.Parse(Path.GetFileNameWithoutExtension(probe), "", 0, true), () => false, null);
                    return r != null && r.count == 1;
                }, 10000);
                w("새 파일 반영 " + (visible ? rfl.ElapsedMilliseconds + "ms" : "실패"));
                File.Delete(probe);
                ix.Stop();

                // 목록 불러오기 다시
                Stopwatch ld = Stopwatch.StartNew();
                List<string> back;
                Store stl = Cache.Load(cache, out back);
                w("목록 불러오기 " + ld.ElapsedMilliseconds + "ms, " + (stl == null ? 0 : stl.count).ToString("N0") + "개");
            }
            catch (Exception ex) { w("예외: " + ex); }
        }

        /// <summary>
        /// One builder shared by Check and Run. Run writes it out but never clears it, so repeated
        /// runs write earlier lines again.
        /// </summary>
        private static StringBuilder log = new StringBuilder();

        /// <summary>
        /// No proxy, an 8-second timeout, and no redirect following, so a redirect's own status
        /// code is what the checks see.
        /// </summary>
        private static HttpWebRequest Req(string url, string key)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Proxy = null; r.Timeout = 8000; r.AllowAutoRedirect = false;
            if (key != null) r.Headers["X-CZ-Key"] = key;
            return r;
        }
        /// <summary>
        /// Error statuses arrive as a WebException and are read from its response. -1 means no
        /// response at all, such as a refused connection or a timeout.
        /// </summary>
        private static int HttpCode(string url, string key)
        {
            try { using (HttpWebResponse r = (HttpWebResponse)Req(url, key).GetResponse()) return (int)r.StatusCode; }
            catch (WebException ex) { using (HttpWebResponse h = ex.Response as HttpWebResponse) return h == null ? -1 : (int)h.StatusCode; }
        }
        /// <summary>
        /// Any failure becomes text starting with ERR, so a Contains check fails instead of
        /// throwing out of Run.
        /// </summary>
        private static string HttpText(string url, string key)
        {
            try
            {
                using (WebResponse r = Req(url, key).GetResponse())
                using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
            }
            catch (Exception ex) { return "ERR " + ex.Message; }
        }
        /// <summary>
        /// range holds inclusive first and last byte positions for AddRange. Any failure returns
        /// null, which the callers treat as a failed check.
        /// </summary>
        private static byte[] HttpBytes(string url, string key, long[] range)
        {
            try
            {
                HttpWebRequest r = Req(url, key);
                if (range != null) r.AddRange(range[0], range[1]);
                using (WebResponse resp = r.GetResponse())
                using (Stream s = resp.GetResponseStream())
                {
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch { return null; }
        }
    }
}
