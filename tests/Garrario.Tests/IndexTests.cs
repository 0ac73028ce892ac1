/*
 * 색인 핵심 시험. 임시 폴더를 Scanner 로 훑어 Search 로 찾고(한글 일부·초성·별표·물음표·확장자·해, 빼기,
 * AppData 뒤로, 빈 검색 = 최근 파일), 실시간 Indexer 가 만들기·이름 바꾸기·바꾸기·지우기를 몇 초 안에
 * 반영하는지, 저장·불러오기와 정리·드라이브 붙이기 뒤에도 결과가 같은지 본다. 끝으로 그 밑의 규칙
 * (Excludes, FolderStats·Dupes, Propagate, Indexer.Find 의 경로 찾기)을 묶어 본다.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Garrario;
using Xunit;

public class IndexTests : IDisposable
{
    /// <summary>
    /// A unique root per test instance keeps parallel tests apart; dirs collects sibling folders
    /// that Dispose also removes.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "czx_" + Guid.NewGuid().ToString("N").Substring(0, 8));
    readonly List<string> dirs = new List<string>();
    string P(params string[] a) => Path.Combine(new[] { root }.Concat(a).ToArray());
    /// <summary>
    /// Creates missing parent folders, so any depth can be written in one call.
    /// </summary>
    void W(string text, params string[] a) { Directory.CreateDirectory(Path.GetDirectoryName(P(a))); File.WriteAllText(P(a), text); }

    public IndexTests()
    {
        W("class A{}", "프로젝트", "코드", "main.cs");
        // Two dup.txt files with the same four bytes give the one duplicate pair; node_modules is
        // in the default excludes and must stay unfound.
        W("same", "프로젝트", "dup.txt");
        W("same", "dup.txt");
        W("x", "node_modules", "pkg", "index.js");
        W("a", "보고서_최종.hwp");
        W("bb", "Report Final.PDF");
        W("c", "사진1.jpg");
        // Stored in NFD form so that queries typed in NFC must still match it.
        W("nfd", "한글NFD문서.txt".Normalize(NormalizationForm.FormD));
        // 캐시 쪽이 더 새 파일이어도 AppData 속이라 아래로 가야 한다.
        W("x", "AppData", "Local", "보고서_캐시.tmp");
        // Backdating the report makes the cache file newer, so the order at the first Find comes
        // from the AppData rule, not from recency.
        File.SetLastWriteTimeUtc(P("보고서_최종.hwp"), DateTime.UtcNow.AddHours(-1));
    }
    public void Dispose() { foreach (var d in dirs.Concat(new[] { root })) try { Directory.Delete(d, true); } catch { } }

    static Store Scan(string r, Excludes ex)
    {
        var st = new Store(64, 1024);
        var sc = new Scanner(st, ex);
        // The root is registered first and its id is passed with the path to the scan.
        sc.Run(new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(sc.AddRoot(r), r) }, 4);
        return st;
    }
    Store Scan() => Scan(root, new Excludes(Settings.DefaultExcludes));
    /// <summary>
    /// The cancel callback always returns false, so a search never stops early.
    /// </summary>
    static Result Q(Snap s, string q, string type = "") => Search.Run(s, Query.Parse(q, type, 0, true), () => false, null);
    static List<string> Find(Store st, string q, string type = "")
    {
        Snap s = st.Snapshot(); Result r = Q(s, q, type);
        // A null result becomes an empty list; only the first count indexes are real hits.
        return r == null ? new List<string>() : r.idx.Take(r.count).Select(i => Store.Name(s, i)).ToList();
    }
    static bool Wait(Func<bool> f)
    {
        var sw = Stopwatch.StartNew();
        // Polls every 100 ms for up to 8 seconds, then checks once more.
        while (sw.ElapsedMilliseconds < 8000) { if (f()) return true; Thread.Sleep(100); }
        return f();
    }
    int Idx(Store st, string q, string type = "") { Snap s = st.Snapshot(); return Q(s, q, type).idx[0]; }

    [Fact]
    public void ScannedTreeIsFoundByName()
    {
        Store st = Scan();
        Assert.Equal(new[] { "보고서_최종.hwp", "보고서_캐시.tmp" }, Find(st, "보고서"));
        // Initial consonants ㅂㄱㅅ match both 보고서 names.
        Assert.Equal(2, Find(st, "ㅂㄱㅅ").Count);
        Assert.Equal(new[] { "Report Final.PDF" }, Find(st, "*.pdf"));
        Assert.Equal(new[] { "사진1.jpg" }, Find(st, "사진?.jpg"));
        // 네 자리 해는 그해, 1601년 전으로 가는 말은 이름 낱말
        Assert.Contains("사진1.jpg", Find(st, DateTime.Now.Year + "년"));
        // 500년 is before 1601, so it is treated as a name word, and no name contains it.
        Assert.Empty(Find(st, "500년"));
        Assert.Equal(new[] { "보고서_최종.hwp" }, Find(st, "ext:hwp"));
        // A path fragment with a backslash finds main.cs under 코드.
        Assert.Equal(new[] { "main.cs" }, Find(st, "코드\\main"));
        Assert.Empty(Find(st, "index.js"));
        Snap s = st.Snapshot(); Result r = Q(s, "한글nfd");
        Assert.Equal(1, r.count);
        // An NFC query finds the NFD entry, and its full path leads to the real file.
        Assert.True(File.Exists(Store.FullPath(s, r.idx[0])));
    }

    [Fact]
    public void EmptyQueryGivesRecentFiles()
    {
        Store st = Scan();
        Result r = Q(st.Snapshot(), "");
        Assert.True(r.recent);
        Assert.Equal(7, r.count);   // 파일 8개 중 AppData 속 하나 빼고
        // 뿌리 이름은 경로 전체라 경로에 AppData 가 들어 있어도 뿌리는 덜 중요한 폴더가 아니다.
        Assert.Equal(1, Q(Scan(P("AppData"), new Excludes(null)).Snapshot(), "").count);
    }

    [Fact]
    public void LiveIndexerFollowsChanges()
    {
        // Kept outside root so the index file does not show up in the scanned tree.
        string data = root + "_data"; dirs.Add(data);
        var ix = new Indexer(Path.Combine(data, "index.bin"));
        ix.rootsFn = () => new List<string> { root };
        ix.excludesFn = () => new List<string>(Settings.DefaultExcludes);
        ix.Start();
        try
        {
            Assert.True(Wait(() => ix.ready && !ix.scanning && ix.store.count > 5), "live 1");
            W("n", "새로운파일.txt");
            Assert.True(Wait(() => Find(ix.store, "새로운파일").Count == 1), "live 2");
            File.Move(P("새로운파일.txt"), P("이름바꾼파일.txt"));
            Assert.True(Wait(() => Find(ix.store, "이름바꾼파일").Count == 1 && Find(ix.store, "새로운파일").Count == 0), "live 3");
            File.WriteAllBytes(P("이름바꾼파일.txt"), new byte[1234]);
            // A content change must update the stored size, not just keep the name.
            Assert.True(Wait(() => { Snap s = ix.store.Snapshot(); Result r = Q(s, "이름바꾼파일"); return r.count == 1 && s.size[r.idx[0]] == 1234; }), "live 4");
            File.Delete(P("이름바꾼파일.txt"));
            Assert.True(Wait(() => Find(ix.store, "이름바꾼파일").Count == 0), "live 5");
            // 폴더 이름을 바꾸면 같은 항목이 새 이름을 갖고, 속 파일 경로도 따라간다. 모노의 감시는 새 폴더를
            // 알아챈 뒤에야 그 속을 보므로 폴더가 목록에 든 다음에 파일을 만든다.
            Directory.CreateDirectory(P("새폴더"));
            Assert.True(Wait(() => Find(ix.store, "새폴더", "folder").Count == 1), "live 6");
            W("d", "새폴더", "깊은파일.txt");
            Assert.True(Wait(() => Find(ix.store, "깊은파일").Count == 1), "live 7");
            Directory.Move(P("새폴더"), P("옮긴폴더"));
            // The file keeps its entry, and its full path follows the renamed folder.
            Assert.True(Wait(() => { Snap s = ix.store.Snapshot(); Result r = Q(s, "깊은파일"); return r.count == 1 && Store.FullPath(s, r.idx[0]) == root + "\\옮긴폴더\\깊은파일.txt"; }), "live 8");
        }
        finally { ix.Stop(); }
    }

    [Fact]
    public void SavedIndexLoadsWithSameResults()
    {
        Store st = Scan();
        string f = P("_cache.bin");
        Cache.Save(st, f, new List<string> { root });
        List<string> roots;
        Store ld = Cache.Load(f, out roots);
        Assert.Equal(st.count, ld.count);
        Assert.Equal(new[] { root }, roots);
        foreach (string q in new[] { "보고서", "ㅂㄱㅅ", "main", "한글nfd" }) Assert.Equal(Find(st, q), Find(ld, q));
        Assert.True(File.Exists(Store.FullPath(ld.Snapshot(), Idx(ld, "한글nfd"))));
        // No temporary save file may be left next to the cache.
        Assert.False(File.Exists(f + ".tmp"));
        // 저장된 목록으로 켜서 기다리는 동안 들어온 다시 훑기 요청은 그 기다림 뒤 첫 훑기를 앞지르지 않는다.
        var ix = new Indexer(f) { bootDelaySec = 3, rootsFn = () => new List<string> { root } };
        ix.Start(); ix.RequestRescan();
        try
        {
            Assert.True(Wait(() => ix.ready));
            Thread.Sleep(1500);
            // 1.5 s after ready with a 3 s boot delay, the rescan requested at start must not have
            // run yet.
            Assert.Equal(default(DateTime), ix.lastScanDone);
            Assert.True(Wait(() => ix.lastScanDone != default(DateTime)));
        }
        finally { ix.Stop(); }
        File.WriteAllText(f, "not an index, not an index");
        // Garbage in the cache file gives null rather than an exception.
        Assert.Null(Cache.Load(f, out roots));
    }

    [Fact]
    public void CompactionAndAppendedDriveKeepResults()
    {
        Store st = Scan();
        int proj = Idx(st, "프로젝트", "folder");
        Store c;
        // Deleting, propagating and compacting are done under the store lock. Dropping 프로젝트
        // removes four entries: the folder, 코드, main.cs and its dup.txt.
        lock (st.lk) { st.MarkDeleted(proj); st.Propagate(); c = st.Compacted(); }
        Assert.Equal(st.count - 4, c.count);
        Assert.Empty(Find(c, "main"));
        Assert.Equal(Find(st, "보고서"), Find(c, "보고서"));
        Assert.True(File.Exists(Store.FullPath(c.Snapshot(), Idx(c, "사진1"))));
        string d = root + "_drv"; dirs.Add(d);
        Directory.CreateDirectory(d); File.WriteAllText(Path.Combine(d, "붙인파일.txt"), "x");
        Store sd = Scan(d, new Excludes(null));
        lock (c.lk) c.Append(sd);
        // Appending a separately scanned store adds its root next to the first one, and earlier
        // results stay the same.
        Assert.Equal(2, c.roots.Count);
        Assert.True(File.Exists(Store.FullPath(c.Snapshot(), Idx(c, "붙인파일"))));
        Assert.Equal(Find(st, "보고서"), Find(c, "보고서"));
    }

    [Fact]
    public void ExcludesMatchNamesAnywhereAndPathsOnlyThere()
    {
        // The padded name must still match after trimming, and the empty entry must exclude
        // nothing.
        var ex = new Excludes(new[] { " node_modules ", @"C:\Windows\", "/srv/data", "" });
        Assert.True(ex.Skip(@"D:\a\b", "NODE_MODULES"));
        // A parent of C: with name windows makes the path C:\Windows, which matches the path entry
        // regardless of case.
        Assert.True(ex.Skip("C:", "windows"));
        // A path entry matches only at its own location, not wherever a folder with that name
        // appears.
        Assert.False(ex.Skip(@"D:\x", "Windows"));
        // The /srv/data entry matches \srv\data, so separators are compared as equal.
        Assert.True(ex.Skip(@"\srv", "data"));
        Assert.True(ex.SkipEvent("/home/u/node_modules/pkg/a.js"));
        Assert.True(ex.SkipEvent(@"c:\windows\system32\x.dll"));
        // WindowsApps and database share only a prefix with an excluded path, so a whole path
        // component must match.
        Assert.False(ex.SkipEvent(@"C:\WindowsApps\x"));
        Assert.False(ex.SkipEvent("/srv/database/x"));
        Assert.False(new Excludes(null).Skip("C:", "Windows"));
    }

    [Fact]
    public void FolderStatsSumSubtreesAndDupesMarkSameNameAndSize()
    {
        Store st = Scan();
        Snap s = st.Snapshot();
        int proj = Idx(st, "프로젝트", "folder"), code = Idx(st, "코드", "folder");
        FolderStats fs = FolderStats.Get(s);
        // main.cs holds 9 bytes (class A{}) and dup.txt 4 (same), so the total is 13; the two
        // direct children are 코드 and dup.txt.
        Assert.Equal(9 + 4, fs.size[proj]);
        Assert.Equal(2, fs.kids[proj]);
        Assert.Equal(new[] { "dup.txt", "dup.txt" }, Find(st, "dupe:"));
        lock (st.lk) { st.MarkDeleted(code); st.Propagate(); }
        // Once 코드 is deleted and propagated, only dup.txt's 4 bytes remain.
        Assert.Equal(4, FolderStats.Get(st.Snapshot()).size[proj]);
    }

    [Fact]
    public void PropagateMarksWholeSubtreeOnce()
    {
        Store st = Scan();
        int proj = Idx(st, "프로젝트", "folder");
        int v = st.version;
        // Marking the same entry twice counts once and defers the subtree to Propagate.
        lock (st.lk) { st.MarkDeleted(proj); st.MarkDeleted(proj); }
        Assert.True(st.needProp);
        Assert.Equal(1, st.delCount);
        lock (st.lk) st.Propagate();
        Assert.False(st.needProp);
        // Propagate extends the one mark to the folder's whole subtree of four entries, clears the
        // pending flag and raises the version.
        Assert.Equal(4, st.delCount);
        Assert.True(st.version > v);
        Snap s = st.Snapshot();
        // Flag bit 2 must be set on exactly the entries whose path contains 프로젝트.
        for (int i = 0; i < s.count; i++) Assert.Equal((s.fl[i] & 2) != 0, Store.FullPath(s, i).Contains("프로젝트"));
    }

    [Fact]
    public void FindResolvesPathsWithEitherSeparator()
    {
        Store st = Scan();
        var ix = new Indexer(Path.Combine(root, "x.bin"));
        int main = Idx(st, "main");
        // The lookup ignores case and accepts backslashes as well as the platform separator.
        Assert.Equal(main, ix.Find(st, root + "\\프로젝트\\코드\\MAIN.cs"));
        Assert.Equal(main, ix.Find(st, P("프로젝트", "코드", "main.cs")));
        // A trailing separator on the root resolves to the root entry itself.
        Assert.Equal(st.roots[0], ix.Find(st, root + "\\"));
        // A path that only starts with the root's text is not inside it and gives -1, as a missing
        // name does.
        Assert.Equal(-1, ix.Find(st, root + "base"));
        Assert.Equal(-1, ix.Find(st, P("프로젝트", "없음")));
        // An NFC path resolves to the entry stored in NFD form.
        Assert.Equal(Idx(st, "한글nfd"), ix.Find(st, P("한글NFD문서.txt")));
    }
}
