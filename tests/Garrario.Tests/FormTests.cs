// 검색 창(MainForm)의 일을 프로그램이 잇는 그대로 돌려 본다: 임시 폴더 색인 + 숨긴 창 + 시험용 단추.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Garrario;
using Xunit;

// 창이 App 을 만들면 Relay 가 CZ_RELAY 를 한 번 읽으니, 그 전에 대역을 띄우는 묶음에 든다.
[Collection("stubs")]
public class FormTests
{
    /// <summary>
    /// Pumps the message loop with DoEvents so that the form's timers and posted calls on this STA
    /// thread run while waiting. It checks once more after the timeout, and Wait(() =&gt; false,
    /// ms) serves as a pumped sleep.
    /// </summary>
    static bool Wait(Func<bool> f, int ms = 8000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); if (f()) return true; Thread.Sleep(20); }
        return f();
    }

    /// <summary>
    /// Reading Handle creates each window handle; the form is never shown, so without this the
    /// controls would have none.
    /// </summary>
    static void Force(Control c) { var h = c.Handle; foreach (Control k in c.Controls) Force(k); }

    // 시험 자료를 만들고 색인이 다 되면 창을 만들어 body 를 STA 스레드에서 돌린다.
    static void Run(Action<MainForm, App, string> body, bool content = false)
    {
        // An exception on the worker thread would never reach xUnit, so it is stored and rethrown
        // after Join with the original as inner exception.
        Exception err = null;
        var th = new Thread(() =>
        {
            string root = Path.Combine(Path.GetTempPath(), "czft_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            App app = null; MainForm f = null;
            try
            {
                // There are three 견적서 files: two text files and one 5000-byte .bin for the size
                // sort. 받는폴더 is the paste target, 바꿀이름 is renamed and 회의록 holds text found only by
                // content search.
                Directory.CreateDirectory(Path.Combine(root, "받는폴더"));
                string d = Path.Combine(root, "자료"); Directory.CreateDirectory(d);
                File.WriteAllText(Path.Combine(d, "견적서_가.txt"), "가나다");
                File.WriteAllText(Path.Combine(d, "견적서_나.txt"), "가나다라마바사");
                File.WriteAllBytes(Path.Combine(d, "견적서_다.bin"), new byte[5000]);
                File.WriteAllText(Path.Combine(d, "바꿀이름.txt"), "x");
                File.WriteAllText(Path.Combine(d, "회의록.txt"), "오늘 무지개사과 납품 일정을 정했다.", Encoding.UTF8);
                // Settings.Dir is static, so it is set before Load to keep settings and the index
                // inside the temp root.
                Settings.Dir = Path.Combine(root, "_data"); Directory.CreateDirectory(Settings.Dir);
                app = new App(); App.I = app;
                app.cfg = Settings.Load();
                app.cfg.firstRunDone = true; app.cfg.paneOn = true;
                // Adding _data keeps the index file's own folder out of the results.
                app.cfg.excludes = new List<string>(Settings.DefaultExcludes) { "_data" };
                app.cfg.contentOn = content; app.cfg.contentDirs = new List<string> { root };
                app.idx = new Indexer(Path.Combine(Settings.Dir, "index.bin"));
                app.idx.rootsFn = () => new List<string> { root };
                app.idx.excludesFn = () => new List<string>(app.cfg.excludes);
                app.net = new Net(app);
                app.content = new ContentIndex(app);
                app.idx.Start();
                if (content) { app.content.Start(); app.content.Kick(); }
                // The form is built only after a finished scan holds at least six entries, so the
                // first search already sees the fixture.
                Assert.True(Wait(() => app.idx.ready && !app.idx.scanning && app.idx.store != null && app.idx.store.count >= 6, 15000), "색인");
                f = new MainForm(app, false); app.form = f; f.testMode = true;
                // The 100 ms pumped wait lets layout and startup messages settle before body runs.
                Force(f); f.PerformLayout(); Wait(() => false, 100);
                body(f, app, root);
            }
            catch (Exception e) { err = e; }
            finally
            {
                try { if (f != null) { f.Close(); f.Dispose(); } } catch { }
                try { if (app != null) app.idx.Stop(); } catch { }
                // The content lookup is static and is cleared so later tests in the process do not
                // reach this app's content index.
                Search.ContentLookup = null;
                Thread.Sleep(100);
                try { Directory.Delete(root, true); } catch { }
            }
        });
        // STA is required for WinForms and for the Clipboard calls used by the copy test.
        th.SetApartmentState(ApartmentState.STA);
        th.Start(); th.Join();
        if (err != null) throw new Exception(err.Message, err);
    }

    /// <summary>
    /// Paths are written with backslashes and converted, so they also work where the separator is
    /// /.
    /// </summary>
    static string P(string root, string rel) { return Path.Combine(root, rel.Replace('\\', Path.DirectorySeparatorChar)); }

    [Fact]
    public void SearchShowsRowsTypeCountsAndSelectsTop() => Run((f, app, root) =>
    {
        f.TestRun("견적서", 0);
        Assert.True(Wait(() => f.TestRows() == 3));
        var c = f.TestCounts();
        // Of the three matches, two are .txt and one is .bin, giving counts 3, 2 and 0 at indexes
        // 0, 2 and 3.
        Assert.Equal(new[] { 3, 2, 0 }, new[] { c[0], c[2], c[3] });
        Assert.Equal(new List<int> { 0 }, f.TestSelected());
        // On an English layout, 견적서 is typed r-u-s, w-j-r, t-j, which is this string.
        f.TestRun("ruswjrtj", 0);   // 한영 오타도 같은 결과
        Assert.True(Wait(() => f.TestRows() == 3));
    });

    [Fact]
    public void StartScreenTileRunsTodaysFiles() => Run((f, app, root) =>
    {
        f.TestRun("", 0);
        // An empty query shows the tile panel with no rows and no pane.
        Assert.True(f.TestQuickOn() && f.TestRows() == 0 && !f.TestPaneShown() && f.TestQuick().tiles.Count >= 6);
        Assert.True(f.TestQuick().TestClick(f.TestQuick().tiles.FindIndex(t => t.title == "오늘 바뀐 파일")));
        Assert.True(Wait(() => f.TestRows() >= 6));
        Assert.True(f.TestPaneShown() && !f.TestQuickOn());
    });

    [Fact]
    public void HeaderSortOrdersBySizeAndName() => Run((f, app, root) =>
    {
        f.TestRun("견적서", 0); Assert.True(Wait(() => f.TestRows() == 3));
        // With true on column 2 the largest file comes first; false on column 0 orders names
        // ascending, 가 first and 다 last.
        f.TestSort(2, true);
        Assert.Equal("견적서_다.bin", f.TestRow(0).name);
        f.TestSort(0, false);
        Assert.Equal("견적서_가.txt", f.TestRow(0).name);
        Assert.Equal("견적서_다.bin", f.TestRow(2).name);
    });

    static int Effect()
    {
        // Reads the first four bytes of the shell's Preferred DropEffect as an int. Copy, move and
        // link are 1, 2 and 4, so a copy is expected as 5 and a cut as 2.
        var ms = Clipboard.GetData("Preferred DropEffect") as MemoryStream;
        var b = new byte[4]; ms.Position = 0; ms.Read(b, 0, 4); return BitConverter.ToInt32(b, 0);
    }

    [Fact]
    public void CopyPastesIntoSelectedFolderAndCutMoves() => Run((f, app, root) =>
    {
        f.TestRun("견적서_가", 0); Assert.True(Wait(() => f.TestRows() == 1));
        f.TestCopy(false);
        Assert.EndsWith("견적서_가.txt", Clipboard.GetFileDropList()[0]);
        Assert.Equal(5, Effect());
        f.TestRun("받는폴더", 1); Assert.True(Wait(() => f.TestRows() == 1 && f.TestRow(0).isDir));
        f.TestPaste();
        Assert.True(File.Exists(P(root, "받는폴더\\견적서_가.txt")) && File.Exists(P(root, "자료\\견적서_가.txt")), f.TestStatus());
        // The second paste meets the file from the first one and must pick the (2) name instead of
        // overwriting.
        f.TestPaste();   // 같은 이름이 있으면 새 이름으로
        Assert.True(File.Exists(P(root, "받는폴더\\견적서_가 (2).txt")), f.TestStatus());

        f.TestRun("견적서_나", 0); Assert.True(Wait(() => f.TestRows() == 1 && f.TestRow(0).name == "견적서_나.txt"));   // 앞 검색도 한 줄이라 이름까지
        f.TestCopy(true);
        Assert.Equal(2, Effect());
        f.TestRun("받는폴더", 1); Assert.True(Wait(() => f.TestRows() == 1 && f.TestRow(0).isDir));
        f.TestPaste();
        Assert.True(File.Exists(P(root, "받는폴더\\견적서_나.txt")) && !File.Exists(P(root, "자료\\견적서_나.txt")), f.TestStatus());
    });

    [Fact]
    public void RenameRefusesBadCharsAndExistingNamesButAllowsCaseOnly() => Run((f, app, root) =>
    {
        f.TestRun("바꿀이름", 0); Assert.True(Wait(() => f.TestRows() == 1));
        string target = f.TestRow(0).full, renamed = P(root, "자료\\새이름이다.txt");
        Assert.True(f.DoRename(target, "새이름이다.txt"));
        Assert.True(File.Exists(renamed) && !File.Exists(target));
        f.TestRun("새이름이다", 0);   // 바꾼 이름이 바로 찾아진다
        Assert.True(Wait(() => f.TestRows() == 1 && f.TestRow(0).name == "새이름이다.txt"));
        // The colon is refused, as is an existing name, but a change of case alone is allowed and
        // shows on disk.
        Assert.False(f.DoRename(renamed, "나쁜:이름.txt"));
        Assert.False(f.DoRename(renamed, "견적서_나.txt"));
        Assert.True(f.DoRename(renamed, "새이름이다.TXT"));
        Assert.Contains("새이름이다.TXT", Directory.GetFiles(P(root, "자료")).Select(Path.GetFileName));
    });

    [Fact]
    public void ExportWritesCsvWithBomAndHeader() => Run((f, app, root) =>
    {
        f.TestRun("견적서", 0); Assert.True(Wait(() => f.TestRows() == 3));
        string csv = Path.Combine(root, "out.csv");
        f.TestExport(csv);
        var b = File.ReadAllBytes(csv); var lines = File.ReadAllLines(csv, Encoding.UTF8);
        Assert.True(b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF);
        // Header plus three rows. The name is quoted and the size is written as a plain number.
        Assert.Equal(4, lines.Length);
        Assert.StartsWith("이름,위치", lines[0]);
        Assert.Contains(lines, l => l.StartsWith("\"견적서_다.bin\"") && l.Contains(",5000,"));
    });

    [Fact]
    public void HistoryRecordsUsedSearchAndApplyEntryRerunsIt() => Run((f, app, root) =>
    {
        f.TestRun("견적서", 0); Assert.True(Wait(() => f.TestRows() == 3));
        f.TestHistoryAdd();
        // A history entry is the query followed by two tab-separated fields, both 0 for this
        // search.
        Assert.Equal("견적서\t0\t0", app.cfg.history[0]);
        f.ApplyEntry("견적서_나\t0\t0");
        Assert.True(Wait(() => f.TestRows() == 1));
        f.TestRun("", 0);   // 단추판의 최근 검색 칩 = ApplyEntry
        Assert.Equal("견적서", f.TestQuick().recents[0].text);
    });

    [Fact]
    public void ContentToggleFindsInsideDocumentsAndPaneShowsSnippet() => Run((f, app, root) =>
    {
        Assert.True(Wait(() => app.content.Count >= 1, 30000));
        f.TestRun("무지개", 0);
        // The pause lets any late result arrive before asserting that a name search alone finds
        // nothing.
        Wait(() => false, 800);
        Assert.Equal(0, f.TestRows());
        f.TestContent(true);
        f.TestRun("무지개", 0);
        Assert.True(Wait(() => f.TestRows() == 1 && f.TestRow(0).name == "회의록.txt"));
        f.TestSelect(0);
        // Selecting the row must bring the matched text into the pane.
        Assert.True(Wait(() => f.TestPane().InfoText.Contains("무지개사과"), 3000));
    }, content: true);

    [Fact]
    public void LiveRefreshAddsNewMatchWithOneRedrawAndIgnoresOthers() => Run((f, app, root) =>
    {
        f.TestRun("견적서", 0); Assert.True(Wait(() => f.TestRows() == 3));
        Wait(() => false, 800);
        // Baseline taken after things settle. Eight non-matching files, each followed by a poll,
        // must not redraw; the one match must redraw exactly once.
        int r0 = f.TestRedraws();
        for (int i = 0; i < 8; i++) { File.WriteAllText(P(root, "자료\\잡동사니_" + i + ".log"), "x"); f.TestPoll(); Wait(() => false, 250); }
        Assert.Equal(r0, f.TestRedraws());
        File.WriteAllText(P(root, "자료\\견적서_라.txt"), "new");
        Assert.True(Wait(() => { f.TestPoll(); return f.TestRows() == 4; }));
        Wait(() => false, 1000);
        Assert.Equal(r0 + 1, f.TestRedraws());
    });

    [Fact]
    public void ViewSwitchKeepsSelectionAndSecondWindowClosesCleanly() => Run((f, app, root) =>
    {
        f.TestRun("견적서", 0); Assert.True(Wait(() => f.TestRows() == 3));
        f.TestSelect(2);
        // Switching to the grid at zoom 200 stores the zoom in settings and keeps row 2 selected,
        // as does switching back.
        f.TestView(true, 200);
        Assert.Equal(200, app.cfg.gridZoom);
        Assert.Equal(new List<int> { 2 }, f.TestSelected());
        f.TestView(false, 60);
        Assert.Equal(new List<int> { 2 }, f.TestSelected());
        using (var v = f.TestViewer()) Assert.NotNull(v);
        f.TestNewWindowClose();
        // Closing a second window must leave app.form pointing to the first.
        Assert.Same(f, app.form);
        // 목록이 줄어든 뒤 Shift 로 고르는 범위는 남은 칸 안에서만
        var g = new ThumbGrid(); g.Reset(10); g.Select(8); g.SetCount(3);
        // OnKeyDown is protected, so reflection sends Shift+Home. With the anchor 8 beyond the new
        // count 3, the range is limited to 0–2.
        typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(g, new object[] { new KeyEventArgs(Keys.Shift | Keys.Home) });
        Assert.Equal(new[] { 0, 1, 2 }, g.sel);
    });
}
