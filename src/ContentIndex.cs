/*
 * Keeps an in-memory map of each document's extracted text, NFC-normalised and ASCII-lowercased,
 * for files under the chosen content folders, so searches can match inside documents. A background
 * thread first loads the saved map from content.bin, then wakes every 1.5 seconds and calls Sync
 * when the file list has changed or Kick was called. Sync compares the file list with the map,
 * extracts only new or changed files, and saves along the way. Search calls Lookup to get the
 * indices of matching files, and Snippet cuts a line of context around a hit. The docs map and
 * bytes are read and changed only under lk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Garrario {
    // 문서 안의 글자를 찾는 옵션 — 파일 목록과 따로.
    //  - 백그라운드에서만 읽고, 1.5초마다 깨어나 "바뀌었나"만 봄. 결과는 파일째 압축해 두고 다음에 켤 때 씀.
    //  - 문서마다 100,000자까지만, 60MB 넘는 파일은 건너뜀, 전체 400MB까지. 크기·수정시각이 같은 문서는 다시 읽지 않음.
    internal sealed class ContentIndex {
        /// <summary>
        /// Budget caps the total stored text bytes at 400 MB, MaxFile skips source files over 60
        /// MB, and MaxChars is passed to TextExtract to cap each document's text.
        /// </summary>
        const long Budget = 400L << 20, MaxFile = 60L << 20; const int MaxChars = 100000;
        readonly App app; readonly string file;
        /// <summary>
        /// Keys compare case-insensitively. Load swaps in a whole new dictionary, so readers take
        /// lk and copy the values before using them.
        /// </summary>
        Dictionary<string, Doc> docs = new Dictionary<string, Doc>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// bytes is the sum of the text lengths in docs; each insert or removal under lk adjusts
        /// it.
        /// </summary>
        object lk = new object(); long bytes;
        /// <summary>
        /// left and failed track progress of the current Sync, and kick forces a sync on the next
        /// loop pass.
        /// </summary>
        public volatile string status = ""; volatile int left, failed; volatile bool kick;
        /// <summary>
        /// mtime and size are the file-list values at extraction time; Sync compares them to decide
        /// whether to read the document again.
        /// </summary>
        sealed class Doc { public string path; public uint mtime; public long size; public byte[] text; }

        public ContentIndex(App app) { this.app = app; file = Path.Combine(Settings.Dir, "content.bin"); }
        public int Count { get { lock (lk) return docs.Count; } }
        public void Kick() { kick = true; }

        public void Start() {
            app.contentStatus = delegate { return app.cfg.contentOn ? status : "꺼져 있어요"; };
            app.contentChanged = Kick;
            Search.ContentLookup = Lookup;
            // The thread is a background thread at below-normal priority, so it does not keep the
            // process alive and yields to other work.
            var th = new Thread(Loop) { IsBackground = true, Name = "찾아줌-내용", Priority = ThreadPriority.BelowNormal }; th.Start();
        }
        void Loop() {
            // If loading fails, docs stays empty and every document is read again.
            try { Load(); } catch (Exception e) { app.Log("내용 목록 읽기 실패: " + e.Message); }
            // last starts at MinValue, so the first change the loop sees triggers a sync at once.
            DateTime last = DateTime.MinValue; int ver = -1; Store seenStore = null;
            while (true) {
                Thread.Sleep(1500);
                try {
                    if (!app.cfg.contentOn) { status = "꺼져 있어요"; continue; }
                    Store store = app.idx.store;
                    if (store == null || !app.idx.ready || app.idx.scanning) { status = "파일 목록을 기다리는 중…"; continue; }
                    // A change means either a new Store object or a bumped version on the same
                    // one.
                    bool swapped = !ReferenceEquals(store, seenStore) || store.version != ver;
                    // Without a kick, a changed list syncs only when more than 30 seconds have
                    // passed since the last sync, and an unchanged list never resyncs. For
                    // example, after a sync at 0 s, a change at 10 s waits for the first pass
                    // after 30 s.
                    if (!kick && !(swapped && (DateTime.Now - last).TotalSeconds > 30)) continue;
                    kick = false; last = DateTime.Now; seenStore = store; ver = store.version;
                    Sync(store.Snapshot());
                } catch (Exception e) { app.Log("내용 읽기 오류: " + e.Message); }
            }
        }
        void Sync(Snap s) {
            var sw = Stopwatch.StartNew();
            var rootIdx = new HashSet<int>();
            // Each configured root is looked up in the file list without its trailing backslash,
            // and roots that are not found are skipped.
            foreach (string r in app.cfg.contentDirs.ToArray()) { int rx = app.idx.Find(s.st, r.TrimEnd('\\')); if (rx >= 0) rootIdx.Add(rx); }
            // 고른 폴더 아래인지 — 부모를 올라가며 보고, 본 것은 기억해 둠.
            var memo = new Dictionary<int, bool>();
            // under walks up parent indices until it reaches a root or a negative parent, and
            // caches each answer so shared ancestors are checked only once.
            Func<int, bool> under = null; under = delegate(int p) {
                if (p < 0) return false; bool v; if (memo.TryGetValue(p, out v)) return v;
                return memo[p] = rootIdx.Contains(p) || under(s.par[p]);
            };
            var want = new Dictionary<string, KeyValuePair<uint, long>>(StringComparer.OrdinalIgnoreCase);
            if (rootIdx.Count > 0)
                for (int i = 0; i < s.count; i++) {
                    byte fl = s.fl[i];
                    // Skips entries with either of the two low flag bits set, empty files, and
                    // files over MaxFile.
                    if ((fl & 3) != 0 || s.size[i] <= 0 || s.size[i] > MaxFile) continue;
                    string nm = Store.Name(s, i);
                    // Names starting with ~$ are skipped, as are extensions that TextExtract does
                    // not support.
                    if (nm.StartsWith("~$") || !TextExtract.Supports(Path.GetExtension(nm))) continue;
                    if (!under(s.par[i])) continue;
                    want[Store.FullPath(s, i)] = new KeyValuePair<uint, long>(s.time[i], s.size[i]);
                }
            List<string> todo;
            lock (lk) {
                var gone = new List<string>();
                // Documents that are no longer wanted are removed first, with bytes reduced to
                // match.
                foreach (var kv in docs) if (!want.ContainsKey(kv.Key)) gone.Add(kv.Key);
                foreach (string g in gone) { bytes -= docs[g].text.Length; docs.Remove(g); }
                todo = new List<string>();
                foreach (var kv in want) {
                    // A document counts as unchanged only when both mtime and size match; anything
                    // else is queued.
                    Doc d; if (docs.TryGetValue(kv.Key, out d) && d.mtime == kv.Value.Key && d.size == kv.Value.Value) continue;
                    todo.Add(kv.Key);
                }
            }
            // The diff runs under lk but extraction runs outside it, so Lookup is not held up by
            // slow reads.
            left = todo.Count; failed = 0;
            int done = 0; DateTime last = DateTime.Now; bool over = false;
            foreach (string p in todo) {
                if (!app.cfg.contentOn) break;
                if (Interlocked.Read(ref bytes) > Budget) { status = "문서가 너무 많아 일부만 읽었어요 (" + Count.ToString("N0") + "개)"; over = true; break; }
                status = "문서 내용 읽는 중… " + done.ToString("N0") + " / " + todo.Count.ToString("N0") + "  (읽은 문서 " + Count.ToString("N0") + "개)";
                // A failed extraction still stores an empty entry with the current time and size,
                // so the file is not retried until it changes; failed counts these.
                string txt = null; try { txt = TextExtract.Extract(p, MaxChars); } catch { }
                var mtSize = want[p];
                var d = new Doc { path = p, mtime = mtSize.Key, size = mtSize.Value,
                    text = Encoding.UTF8.GetBytes(Search.AsciiLower(Batch.Nfc(txt ?? ""))) };
                if (txt == null) failed++;
                // When an entry is replaced, its old length is subtracted before the new one is
                // added.
                lock (lk) { Doc old; if (docs.TryGetValue(p, out old)) bytes -= old.text.Length; docs[p] = d; bytes += d.text.Length; }
                done++; left = todo.Count - done;
                // During a long run the map is saved at most once a minute, so an interruption
                // loses little work.
                if ((DateTime.Now - last).TotalSeconds > 60) { Save(); last = DateTime.Now; }
                Thread.Sleep(3);
            }
            // Saves when anything was read or when no saved file exists yet.
            if (todo.Count > 0 || !File.Exists(file)) Save();
            left = 0;
            if (!over) status = "문서 " + Count.ToString("N0") + "개 내용까지 찾을 수 있어요" + (failed > 0 ? " (못 읽은 문서 " + failed + "개 — 암호·깨진 파일 등)" : "") + (rootIdx.Count == 0 ? " · 고른 폴더를 찾지 못했어요" : "");
            if (todo.Count > 0) app.Log("내용 읽기: " + todo.Count + "개, " + sw.Elapsed.TotalSeconds.ToString("0") + "초, 전체 " + Count);
        }
        void Save() {
            List<Doc> list;
            lock (lk) list = new List<Doc>(docs.Values);
            string tmp = file + ".tmp";
            try {
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                using (DeflateStream zs = new DeflateStream(fs, CompressionLevel.Fastest))
                using (BinaryWriter w = new BinaryWriter(zs, Encoding.UTF8)) {
                    // The header is a fixed marker, format version 1 and the record count; each
                    // record then holds path, mtime, size, text length and text bytes.
                    w.Write(0x43544E43); w.Write(1); w.Write(list.Count);
                    foreach (Doc d in list) { w.Write(d.path); w.Write(d.mtime); w.Write(d.size); w.Write(d.text.Length); w.Write(d.text); }
                }
                // The data is written to .tmp and then swapped in, so a failed write leaves the
                // previous file intact.
                if (File.Exists(file)) File.Replace(tmp, file, null, true); else File.Move(tmp, file);
            } catch (Exception e) { app.Log("내용 목록 저장 실패: " + e.Message); }
        }
        void Load() {
            if (!File.Exists(file)) return;
            var dict = new Dictionary<string, Doc>(StringComparer.OrdinalIgnoreCase); long b = 0;
            using (FileStream fs = File.OpenRead(file))
            using (DeflateStream zs = new DeflateStream(fs, CompressionMode.Decompress))
            using (BinaryReader r = new BinaryReader(zs, Encoding.UTF8)) {
                // A wrong marker or version means the file is ignored and docs stays empty.
                if (r.ReadInt32() != 0x43544E43 || r.ReadInt32() != 1) return;
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++) { var d = new Doc(); d.path = r.ReadString(); d.mtime = r.ReadUInt32(); d.size = r.ReadInt64(); int len = r.ReadInt32(); d.text = r.ReadBytes(len); dict[d.path] = d; b += len; }
            }
            // docs is replaced only after the whole file has been read; a truncated file throws
            // before this point and Loop logs it.
            lock (lk) { docs = dict; bytes = b; }
            status = "문서 " + dict.Count.ToString("N0") + "개 내용까지 찾을 수 있어요 (바뀐 것 확인 중)";
        }

        /// <summary>
        /// Each entry is a group of alternatives, and a document must contain at least one
        /// alternative from every group. Explicit content words become one-alternative groups;
        /// otherwise, when alsoContent is set, the inc groups are used as they are.
        /// </summary>
        static List<byte[][]> Terms(Query q) {
            var terms = new List<byte[][]>();
            if (q.content.Count > 0) foreach (string w in q.content) terms.Add(new byte[][] { Encoding.UTF8.GetBytes(Search.AsciiLower(Batch.Nfc(w))) });
            else if (q.alsoContent) terms.AddRange(q.inc);
            return terms;
        }
        HashSet<int> Lookup(Snap s, Query q, Func<bool> cancel) {
            var result = new HashSet<int>();
            if (!app.cfg.contentOn) return result;
            var terms = Terms(q);
            if (terms.Count == 0) return result;
            List<Doc> snapshot;
            lock (lk) snapshot = new List<Doc>(docs.Values);
            var hits = new ConcurrentBag<string>();
            // Documents are scanned in parallel from a copy taken under lk, and cancel stops the
            // loop early.
            Parallel.ForEach(snapshot, delegate(Doc d, ParallelLoopState state) {
                if (cancel()) { state.Stop(); return; }
                foreach (var variants in terms) {
                    bool found = false;
                    foreach (var variant in variants) { if (Search.IndexOfFold(d.text, 0, d.text.Length, variant) >= 0) { found = true; break; } }
                    // No alternative in this group matched, so the document is left out.
                    if (!found) return;
                }
                hits.Add(d.path);
            });
            foreach (string p in hits) {
                if (cancel()) break;
                // Hit paths are mapped back to indices in the caller's snapshot, and paths not
                // found there are dropped.
                int idx = app.idx.Find(s.st, p);
                if (idx >= 0 && idx < s.count) result.Add(idx);
            }
            return result;
        }
        // 결과 행의 설명줄용 — 찾은 글자 둘레를 잘라 한 줄로.
        public string Snippet(string path, Query q) {
            if (q == null || path == null) return null; Doc d;
            lock (lk) { if (!docs.TryGetValue(path, out d)) return null; }
            // The first alternative that occurs in the document decides the snippet.
            foreach (var variants in Terms(q)) foreach (var variant in variants) {
                int at = Search.IndexOfFold(d.text, 0, d.text.Length, variant);
                if (at < 0) continue;
                // Takes 60 bytes before the match and 90 after it. The loops below then push each
                // edge outward past UTF-8 continuation bytes (10xxxxxx), so no character is split;
                // a three-byte Hangul syllable stays whole.
                int a = Math.Max(0, at - 60), b = Math.Min(d.text.Length, at + variant.Length + 90);
                while (a > 0 && (d.text[a] & 0xC0) == 0x80) a--;
                while (b < d.text.Length && (d.text[b] & 0xC0) == 0x80) b++;
                // Line breaks and tabs become spaces so the snippet fits on one row.
                string text = Encoding.UTF8.GetString(d.text, a, b - a).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
                // An ellipsis marks each side where text was cut off.
                return (a > 0 ? "…" : "") + text.Trim() + (b < d.text.Length ? "…" : "");
            }
            return null;
        }
        public bool Has(string path) { lock (lk) return docs.ContainsKey(path); }
    }
}
