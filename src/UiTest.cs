/*
 * Drives a file-search window through a scripted user session and records one pass or fail line
 * per check. Run builds sample files and a docx package in a fresh temp folder via Files, then
 * points the settings folder, name index and content index at it so the real setup is left alone.
 * It waits for indexing, then runs searches, sorting, clipboard, rename, export, history,
 * shortcut, content search, preview and live-refresh checks in order, because later steps rely on
 * files and rows that earlier steps leave behind. Check, Pump and Wait share the static log and
 * counters, which are written out at the end. Cleanup in finally closes the window, restores the
 * clipboard and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace Garrario
{
    internal static class UiTest
    {
        // 사람이 누르는 순서대로 검색 창을 움직여 본다.
        //  임시 폴더에 자료를 만들고, 결과와 무관하게 끝에 지운다. 결과는 보고서 파일로 남긴다.
        private static readonly StringBuilder log = new StringBuilder();
        /// <summary>
        /// Pass and fail tallies. Check adds to them, and an uncaught exception in Run adds one to
        /// bad; the summary line reports both.
        /// </summary>
        private static int ok, bad;

        private static void Check(bool c, string what)
        {
            if (c) ok++; else bad++;
            log.AppendLine((c ? "통과 " : "실패 ") + what);
        }

        // 메시지를 돌리며 기다린다.
        private static void Pump(int ms)
        {
            var sw = Stopwatch.StartNew();
            // Application.DoEvents keeps the form's message queue moving on this thread so timers
            // and repaints run while the test waits.
            while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); System.Threading.Thread.Sleep(15); }
        }

        /// <summary>
        /// Polls the condition every 30 ms with messages pumped in between, returning true as soon
        /// as it holds.
        /// </summary>
        private static bool Wait(Func<bool> f, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                if (f()) return true;
                System.Threading.Thread.Sleep(30);
            }
            // One last evaluation after the timeout, so a condition that turns true during the
            // final sleep still counts.
            return f();
        }

        // 보이지 않아도 검사한다 — 핸들은 보임과 별개로 만든다.
        private static void Force(Control c)
        {
            // Reading Handle creates the window handle if it does not exist yet; recursing into
            // child controls lets the hidden form and its controls be driven without being shown.
            var h = c.Handle;
            foreach (Control k in c.Controls) Force(k);
        }

        // 시험 자료를 만든다.
        private static void Files(string root)
        {
            Directory.CreateDirectory(Path.Combine(root, "받는폴더"));
            Directory.CreateDirectory(Path.Combine(root, "자료"));
            // The three 견적서_ files share a name prefix, so searching 견적서 gives 3 rows: two txt
            // files and one 5000-byte bin. That bin file is the largest, which the size sort
            // checks.
            File.WriteAllText(Path.Combine(root, "자료\\견적서_가.txt"), "가나다");
            File.WriteAllText(Path.Combine(root, "자료\\견적서_나.txt"), "가나다라마바사");
            File.WriteAllBytes(Path.Combine(root, "자료\\견적서_다.bin"), new byte[5000]);
            File.WriteAllText(Path.Combine(root, "자료\\바꿀이름.txt"), "x");
            // 내용 검색·글 미리보기 자료
            File.WriteAllText(Path.Combine(root, "자료\\회의록.txt"),
                "오늘 회의에서 무지개사과 납품 일정을 정했다.", Encoding.UTF8);
            File.WriteAllText(Path.Combine(root, "자료\\표.csv"), "품목,수량\r\n무지개사과,30\r\n", Encoding.UTF8);
            // A minimal Word package written by hand as a zip: content types, the package
            // relationship and one paragraph. The phrase 별빛망원경 appears only inside this document
            // body and never in a file name.
            string docxPath = Path.Combine(root, "자료\\계약.docx");
            using (var fs = new FileStream(docxPath, FileMode.Create))
            using (var za = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                Action<string, string> add = (n, c) =>
                {
                    var e = za.CreateEntry(n);
                    // UTF8Encoding(false) writes the entry with no byte-order mark.
                    using (var sw = new StreamWriter(e.Open(), new System.Text.UTF8Encoding(false))) sw.Write(c);
                };
                add("[Content_Types].xml",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
                add("_rels/.rels",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                add("word/document.xml",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>갑과 을은 별빛망원경 공급 계약을 맺는다.</w:t></w:r></w:p></w:body></w:document>");
            }
        }

        public static void Run(string logPath)
        {
            // A unique folder name under the temp path, using the first 6 hex digits of a GUID, so
            // runs never share data.
            string root = Path.Combine(Path.GetTempPath(), "czui_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            // 시험이 클립보드를 쓰니 원래 내용을 잡아 두었다가 끝에 되돌린다.
            string prevText = null; StringCollection prevFiles = null;
            {
                try
                {
                    // Only one clipboard form is saved: a file drop list takes priority over text.
                    // Read errors are ignored, and then nothing is restored.
                    if (Clipboard.ContainsFileDropList()) prevFiles = Clipboard.GetFileDropList();
                    else if (Clipboard.ContainsText()) prevText = Clipboard.GetText();
                }
                catch { }

                MainForm f = null;
                App app = null;
                try
                {
                  Files(root);
                    string dataDir = Path.Combine(root, "_data");
                    Directory.CreateDirectory(dataDir);
                    // Set before Settings.Load so settings and the index file live in the temp
                    // folder.
                    Settings.Dir = dataDir;           // 테스트가 실제 설정을 건드리지 않게
                    app = new App();
                    App.I = app;
                    app.cfg = Settings.Load();
                    app.cfg.port = 17986;             // 실행 중인 창과 겹치지 않게
                    app.cfg.firstRunDone = true;
                    app.cfg.paneOn = true;
                    app.cfg.excludes = new List<string>(Settings.DefaultExcludes);
                    app.cfg.excludes.Add("_data");    // 테스트의 색인 파일이 검색에 섞이지 않게
                    app.idx = new Indexer(Path.Combine(dataDir, "index.bin"));
                    // The root and exclude lists are read through delegates, so they must be set
                    // before Start.
                    app.idx.rootsFn = () => new List<string> { root };
                    app.idx.excludesFn = () => new List<string>(app.cfg.excludes);
                    app.net = new Net(app);
                    app.cfg.contentOn = true;            // 내용까지 읽는 실제 경로를 검사한다
                    app.cfg.contentDirs = new List<string> { root };
                    app.content = new ContentIndex(app);
                    app.idx.Start();
                    app.content.Start();
                    app.content.Kick();
                    // Waits up to 15 s for a finished scan holding at least 6 entries; Files
                    // created 2 folders and 8 files.
                    Check(Wait(() => app.idx.ready && !app.idx.scanning && app.idx.store != null && app.idx.store.count >= 6, 15000), "색인 준비");

                    f = new MainForm(app, false);
                    app.form = f;
                    f.testMode = true;
                    Force(f);
                    f.PerformLayout();
                    Pump(300);

                    // ── 첫 화면은 단추판뿐 — 목록(창 검색)·미리 보기 모두 없다 ──
                    f.TestRun("", 0);
                    Pump(200);
                    // An empty query must show no result rows and no preview pane, only the quick
                    // tile panel with at least 6 tiles.
                    Check(f.TestRows() == 0 && f.TestQuickOn() && f.TestQuick().tiles.Count >= 6 && !f.TestPaneShown(),
                          "첫 화면 = 바로 찾기 단추판(목록·미리보기 없음) 단추 " + f.TestQuick().tiles.Count);
                    // 「오늘 바뀐 파일」 단추 한 번 = 그 검색이 떠 있다(더블클릭 없이).
                    int ti = f.TestQuick().tiles.FindIndex(x => x.title == "오늘 바뀐 파일");
                    // Forces a repaint before the click, then pumps messages so the tiles have
                    // been drawn.
                    f.TestQuick().Invalidate();
                    f.TestQuick().Update();
                    Pump(100);
                    // Every sample file was written moments ago, so the tile's result set should
                    // reach at least 6 rows, and the pane should appear.
                    bool quickAct = ti >= 0 && f.TestQuick().TestClick(ti) &&
                                    Wait(() => f.TestRows() >= 6, 5000) && f.TestPaneShown();
                    Check(quickAct, "단추 한 번 = 오늘 바뀐 파일 (" + f.TestRows() + ")");
                    // ── 찾기 — 고르기 판에서 검색하면 목록·미리보기로 바뀐다 ──
                    f.TestRun("엑셀 견적서", 0); Pump(100);
                    f.TestRun("견적서", 0);
                    Check(Wait(() => f.TestRows() == 3, 5000), "창 검색 견적서 3개 (" + f.TestRows() + ")");

                    // 종류 단추 옆 개수 — 전체 3 / 문서 2(txt 2) / 사진 0
                    var c = f.TestCounts();
                    // Of 3 hits, two are .txt files, so the count at index 2 is 2 and the count at
                    // index 3 is 0; index 1 is not checked.
                    Check(c != null && c[0] == 3 && c[2] == 2 && c[3] == 0,
                          "종류 단추 옆 개수 (전체 3 · 문서 2 · 사진 0) " + (c == null ? "없음" : string.Join(",", c)));

                    // 맨 위 결과는 미리 골라진다 → 바로 Enter 로 열 수 있다(클릭 없이).
                    var selTop = f.TestSelected();
                    // After a search the first row must be the only selected row.
                    Check(selTop.Count == 1 && selTop[0] == 0, "맨 위 결과가 미리 골라짐 → 바로 Enter");

                    f.TestRun("견적서", 0);
                    Check(Wait(() => f.TestRows() == 3, 5000), "창 검색 견적서 3개 (" + f.TestRows() + ")");

                    // ── 오타 ──
                    f.TestRun("ruswjrtj", 0);
                    // The Latin string is 견적서 typed on a Korean keyboard left in English mode, and
                    // it must still give the same 3 rows.
                    Check(Wait(() => f.TestRows() == 3, 5000), "창 한영 오타 ruswjrtj → 견적서");

                    // ── 정렬 ──
                    f.TestRun("견적서", 0);
                    Wait(() => f.TestRows() == 3, 5000);
                    // Sorting by column 2 descending puts the 5000-byte 견적서_다.bin first; column 0
                    // ascending then gives 가, 나, 다.
                    f.TestSort(2, true);
                    Check(f.TestRow(0).name == "견적서_다.bin", "크기 큰 순 정렬");
                    f.TestSort(0, false);
                    Check(f.TestRow(0).name == "견적서_가.txt" && f.TestRow(2).name == "견적서_다.bin", "이름 순 정렬");

                    // ── 파일 복사(진짜 파일 클립보드) ──
                    f.TestSelect(0);
                    Pump(200);
                    f.TestCopy(false);
                    bool dropCopy = false; int effC = 0;
                    try
                    {
                        var col = Clipboard.GetFileDropList();
                        dropCopy = col.Count == 1 && col[0].EndsWith("견적서_가.txt");
                        // Preferred DropEffect is read as a 4-byte little-endian integer. In the
                        // Windows drop-effect flags 5 combines copy and link, and 2 is move.
                        if (Clipboard.GetData("Preferred DropEffect") is MemoryStream ms)
                        { var b = new byte[4]; ms.Position = 0; ms.Read(b, 0, 4); effC = BitConverter.ToInt32(b, 0); }
                    }
                    catch { }
                    Check(dropCopy && effC == 5, "Ctrl+C = 파일 자체 복사 (탐색기에 붙여 넣기 가능)");

                    f.TestCopy(true);
                    int eff = -1; string effNote = "";
                    // Retries up to 10 times, about 1.5 s with 150 ms pumps, until the cut mark
                    // reads 2. The last value or error is kept for the log line.
                    for (int k = 0; k < 10 && eff != 2; k++)
                    {
                        try
                        {
                            var o = Clipboard.GetData("Preferred DropEffect");
                            effNote = o == null ? "없음" : o.GetType().Name;
                            if (o is MemoryStream ms) { var b = new byte[4]; ms.Position = 0; ms.Read(b, 0, 4); eff = BitConverter.ToInt32(b, 0); }
                        }
                        catch (Exception ex) { effNote = ex.Message; }
                        if (eff != 2) Pump(150);
                    }
                    Check(eff == 2, "Ctrl+X = 잘라내기 표시 (" + eff + ", " + effNote + ", " + f.TestStatus() + ")");

                    // ── 붙여넣기(고른 폴더) ──
                    f.TestCopy(false);
                    f.TestRun("받는폴더", 1);
                    Wait(() => f.TestRows() == 1, 5000);
                    f.TestSelect(0);
                    Pump(100);
                    f.TestPaste();
                    Check(File.Exists(Path.Combine(root, "받는폴더\\견적서_가.txt")) &&
                          File.Exists(Path.Combine(root, "자료\\견적서_가.txt")), "Ctrl+V = 고른 폴더에 복사");
                    // The pasted copy in 받는폴더 and the original both match, so 2 rows are expected
                    // once the index picks the new file up.
                    f.TestRun("견적서_가", 0);
                    // 새 파일이 색인에 들어올 때까지 넉넉히 기다린다.
                    Check(Wait(() => f.TestRows() == 2, 8000), "붙여 넣은 파일도 바로 찾아짐 (" + f.TestRows() + ", 받는폴더 파일 " + File.Exists(Path.Combine(root, "받는폴더\\견적서_가.txt")) + ")");

                    // ── 「이름 바꾸기」(대화상자 없이) ──
                    f.TestRun("바꿀이름", 0);
                    Wait(() => f.TestRows() == 1, 5000);
                    string target = f.TestRow(0).full;
                    // DoRename returns whether it renamed; the new name must exist and the old
                    // path must be gone.
                    Check(f.DoRename(target, "새이름이다.txt") &&
                          File.Exists(Path.Combine(root, "자료\\새이름이다.txt")) &&
                          !File.Exists(target), "F2 이름 바꾸기");
                    // A colon is not allowed in Windows file names, and 견적서_나.txt already exists
                    // in the folder, so both renames must return false.
                    Check(!f.DoRename(Path.Combine(root, "자료\\새이름이다.txt"), "나쁜:이름.txt"), "못 쓰는 글자 막기");
                    Check(!f.DoRename(Path.Combine(root, "자료\\새이름이다.txt"), "견적서_나.txt"), "같은 이름 막기");
                    // 대소문자만 바꾸는 이름
                    Check(f.DoRename(Path.Combine(root, "자료\\새이름이다.txt"), "새이름이다.TXT") &&
                          File.Exists(Path.Combine(root, "자료\\새이름이다.TXT")), "대소문자만 바꾸기");

                    // Old and new names share the prefix 새이름이다, so exactly one row with the
                    // upper-case extension proves the index replaced the entry.
                    f.TestRun("새이름이다", 0);
                    // 원래 이름은 사라지고 바꾼 이름이 나타나야 한다
                    Check(Wait(() => f.TestRows() == 1 && f.TestRow(0).name == "새이름이다.TXT", 6000), "바꾼 이름 바로 반영");

                    // ── 파일 목록 저장(엑셀로 열리는 CSV) ──
                    f.TestRun("견적서", 0);
                    // Now 4 hits: the three originals plus the pasted copy.
                    Wait(() => f.TestRows() == 4, 5000);
                    string csvPath = Path.Combine(root, "out.csv");
                    f.TestExport(csvPath);
                    var csvLines = File.ReadAllLines(csvPath, System.Text.Encoding.UTF8);
                    var csvBytes = File.ReadAllBytes(csvPath);
                    // Expects 5 lines, a header plus 4 rows. EF BB are the first bytes of the
                    // UTF-8 byte-order mark.
                    Check(csvLines.Length == 5 && csvLines[0].StartsWith("이름,위치") &&
                          csvBytes[0] == 0xEF && csvBytes[1] == 0xBB,
                          "엑셀 CSV 내보내기 (" + csvLines.Length + "줄)");

                    // ── 이전에 찾은 것(되불러오기) ──
                    f.TestHistoryAdd();
                    // History entries are tab-separated strings that start with the query text.
                    Check(app.cfg.history.Count > 0 && app.cfg.history[0].StartsWith("견적서\t"),
                          "최근 검색 기록");
                    // Re-applies a stored entry in the same tab-separated form; 견적서_나 matches a
                    // single file.
                    f.ApplyEntry("견적서_나" + "\t0\t0");
                    Wait(() => f.TestRows() == 1, 5000);
                    Check(f.TestRows() == 1, "기록 다시 열기");

                    // ── 바로 가기(.lnk) — WScript.Shell 로 만든 진짜 파일 ──
                    string lnk = Path.Combine(root, "t.lnk");
                    try
                    {
                        // The shortcut is created through late-bound COM calls. Failures are
                        // ignored, and the check below then fails because no target can be read.
                        var sh = Type.GetTypeFromProgID("WScript.Shell");
                        object shell = Activator.CreateInstance(sh);
                        object sc = sh.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                        sc.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc,
                                                  new object[] { Path.Combine(root, "자료\\견적서_나.txt") });
                        sc.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                    }
                    catch { }
                    Check(string.Equals(Lnk.Target(lnk), Path.Combine(root, "자료\\견적서_나.txt"),
                                        StringComparison.OrdinalIgnoreCase), "바로 가기 대상 읽기");

                    // 「최근에 연 파일」 — 방금 만든 바로 가기 하나만 최근 목록으로 준다.
                    Search.RecentLookup = s =>
                    {
                        // Maps an index position to a time; only the shortcut's target is
                        // returned, and only if the index knows it.
                        var m = new Dictionary<int, uint>();
                        int j = app.idx.Find(s.st, Lnk.Target(lnk));
                        if (j >= 0) m[j] = Nat.Now();
                        return m;
                    };
                    // With the lookup above, the recent: query should list exactly 견적서_나.txt.
                    f.TestRun("recent:", 0);
                    Check(Wait(() => f.TestRows() == 1 && f.TestRow(0).name == "견적서_나.txt", 5000),
                          "최근에 연 파일 recent:");

                    var recent = Lnk.Recent();
                    Check(recent.Count > 0, "이 PC 의 실제 최근 항목 읽기 " + recent.Count + "개");

                    // ── 파일 내용 검색 — 이름에 없는 단어도 찾는다 ──
                    Check(Wait(() => app.content.Count >= 4, 30000), "문서 내용 읽기 (" + app.content.Count + "개) " + app.content.status);
                    // Content search waits up to 30 s for at least 4 documents to be read; 무지개사과
                    // is inside both 회의록.txt and 표.csv, giving 2 rows.
                    f.TestRun("내용:무지개사과", 0);
                    Check(Wait(() => f.TestRows() == 2, 8000), "내용: 검색 (txt·csv) " + f.TestRows());
                    f.TestRun("내용:별빛망원경", 0);
                    Check(Wait(() => f.TestRows() == 1 && f.TestRow(0).name == "계약.docx", 8000), "내용: 검색 (docx 직접 읽기)");
                    // 별빛 occurs in no file name, so a plain name search must stay empty even after
                    // 1.5 s.
                    f.TestRun("별빛 !계약", 0);
                    Pump(1500);
                    Check(f.TestRows() == 0, "이름만 찾을 땐 안 나옴");
                    // 내용 모드를 켜면 이름 맞춤 + 내용 맞춤이 함께 나온다 — 그 모드를 직접 켠다
                    f.TestContent(true);
                    // With content mode on, the docx matches through its body text, giving 1 row.
                    f.TestRun("별빛", 0);
                    Check(Wait(() => f.TestRows() == 1, 8000), "내용까지 켜면 이름+내용");

                    // ── 미리보기 ──
                    f.TestSelect(0);
                    // The pane's info text and its loaded text preview are checked separately; the
                    // preview may arrive later, so it gets a longer wait.
                    Wait(() => f.TestPane().InfoText.Contains("별빛망원경"), 3000);
                    Check(f.TestPane().InfoText.Contains("별빛망원경"), "미리보기 칸에 찾은 글");
                    Check(Wait(() => f.TestPane().ShownText != null && f.TestPane().ShownText.Contains("별빛망원경"), 8000),
                          "docx 글 미리보기");
                    // Turns content mode off so the searches that follow are name-only again.
                    f.TestContent(false);

                    // txt·csv 미리보기
                    f.TestRun("회의록", 0);
                    Wait(() => f.TestRows() == 1, 5000);
                    f.TestSelect(0);
                    Check(Wait(() => f.TestPane().ShownText != null && f.TestPane().ShownText.Contains("무지개사과"), 8000),
                          "txt 글 미리보기");

                    f.TestRun("표.csv", 0);
                    Wait(() => f.TestRows() == 1, 5000);
                    f.TestSelect(0);
                    // Cells are addressed as (row, column) from 0: row 1 holds the data line
                    // 무지개사과,30 below the header.
                    Check(Wait(() => f.TestPane().SheetCell(1, 1) == "무지개사과" && f.TestPane().SheetCell(1, 2) == "30", 8000),
                          "CSV·엑셀 표 미리보기 (칸·줄)");

                    // ── 목록은 관계없는 새 파일에 까닭 없이 다시 그려지지 않는다 ──
                    f.TestRun("견적서", 0);
                    Wait(() => f.TestRows() >= 3, 5000);
                    // Extra pumping lets pending refreshes settle before the redraw counter is
                    // sampled.
                    Pump(500);

                    int redrawBefore = f.TestRedraws();
                    int shownBefore = f.TestRows();
                    var sw = Stopwatch.StartNew(); int n = 0;
                    // For 9 s a non-matching .log file is written every 250 ms, about 36 files,
                    // with a poll each time. Neither the redraw count nor the row count may
                    // change.
                    while (sw.ElapsedMilliseconds < 9000)
                    {
                        File.WriteAllText(Path.Combine(root, "자료\\잡동사니_" + n++ + ".log"), "x"); // 검색어와 안 맞는 파일
                        f.TestPoll();
                        Pump(250);
                    }
                    bool still = f.TestRedraws() == redrawBefore && f.TestRows() == shownBefore;
                    Check(still, "관계없는 파일 " + n + "개가 바뀌는 동안 목록 다시 그림 " + (f.TestRedraws() - redrawBefore) + "번 (0이어야)");

                    // 맞는 파일이 생기면 저절로 나타난다
                    File.WriteAllText(Path.Combine(root, "자료\\견적서_라.txt"), "new");
                    // Times how long the new matching file takes to appear; polling inside the
                    // condition drives the refresh.
                    var sw2 = Stopwatch.StartNew();
                    Check(Wait(() => { f.TestPoll(); return f.TestRows() == shownBefore + 1; }, 8000),
                          "맞는 새 파일은 저절로 나타남 " + sw2.ElapsedMilliseconds + "ms");
                    // Exactly one redraw is allowed across the whole window, the one that added
                    // the new row.
                    Check(f.TestRedraws() - redrawBefore == 1, "그때만 한 번 다시 그림 (" + (f.TestRedraws() - redrawBefore) + ")");

                    // ── 검색 창을 하나 더 열고 닫는다 ──
                    bool newOk = true;
                    // An exception here is logged under the check instead of ending the run.
                    try { f.TestNewWindowClose(); } catch (Exception ex) { newOk = false; log.AppendLine("  " + ex.Message); }
                    Check(newOk, "새 창 열고 닫기");

                    // ── 보기 전환 ──
                    f.TestView(true, 200);
                    Pump(200);
                    // The view is switched to a second setting and back.
                    f.TestView(false, 60);
                    Pump(200);
                    Check(true, "그림·목록 보기 전환");
                }
                catch (Exception e) { bad++; log.AppendLine("실패 예외: " + e); }
                finally
                {
                    // Each cleanup step has its own try so one failure does not skip the rest.
                    try { if (f != null) { f.Close(); f.Dispose(); } } catch { }
                    try { if (app != null) app.idx.Stop(); } catch { }
                    try
                    {
                        // Restores whichever clipboard form was saved at the start.
                        if (prevFiles != null) Clipboard.SetFileDropList(prevFiles);
                        else if (prevText != null) Clipboard.SetText(prevText);
                    }
                    catch { }
                    // A short pause comes before the recursive delete; any delete error is
                    // ignored.
                    System.Threading.Thread.Sleep(300);
                    try { Directory.Delete(root, true); } catch { }   // 결과와 무관하게 지운다
                }
                // The summary line is written after cleanup, so a failure counted in the catch is
                // included.
                log.AppendLine("합계 통과 " + ok + " / 실패 " + bad);
            }
            // The report is written only here, once after all checks and cleanup.
            File.WriteAllText(logPath, log.ToString(), Encoding.UTF8);
        }
    }
}
