/*
 * Holds the process-wide state of the application in one instance, reachable through I. Init loads
 * the settings and creates the index, network, relay, updater and content index, wiring them to
 * the settings and to each other through delegates. SearchForWeb runs a local search on the
 * current snapshot while a background thread asks the other PCs, then sorts everything by rank key
 * and cuts one page. The class also keeps the remote key list, a rotating log, embedded resources
 * loaded on first use, and the launcher commands for restarting and for starting with Windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Garrario
{
    internal sealed class App
    {
        public const string Version = "1.3.2";
        public static App I;

        public Action<bool> checkUpdate;              // (silent), set later
        public volatile string updateFound;
        public Action<Action<string>> updateNow;       // 지금 바로 업데이트: (err) ... 나중에 알려줌
        public Action contentChanged;                     // 내용 캐시가 바뀜 (설정 화면 숫자 갱신)
        public Action relayChanged;                     // 중계 설정이 바뀜
        public Func<string> contentStatus;
        public Func<string> relayStatus;
        public Func<string> updateStatus;

        public Settings cfg;
        private readonly object logLk = new object();

        /// <summary>
        /// Each remote key entry is one tab-separated string: secret, label, creation time, peer
        /// id. When a peer id is given, any earlier key for that peer is dropped first, so a peer
        /// holds at most one key. Tabs in the label become spaces so they cannot shift the fields.
        /// The list is edited under a lock on cfg, and Save runs after the lock is released.
        /// </summary>
        public string NewRemoteKey(string label, string peerId)
        {
            string k = Relay.NewSecret(24);
            lock (cfg)
            {
                if (!string.IsNullOrEmpty(peerId))
                    cfg.remoteKeys.RemoveAll(e =>
                    {
                        // Entries with fewer than four fields have no peer id and are always kept.
                        string[] f = e.Split('\t');
                        return f.Length >= 4 && f[3] == peerId;
                    });
                cfg.remoteKeys.Add(k + "\t" + (label ?? "").Replace("\t", " ") + "\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\t" + (peerId ?? ""));
            }
            cfg.Save();
            return k;
        }
        public void RemoveRemoteKey(string key)
        {
            // Matching on the key plus a tab requires the whole first field to equal the key, so
            // removing "ab" leaves an entry for "abc" alone.
            lock (cfg) cfg.remoteKeys.RemoveAll(e => e.StartsWith(key + "\t"));
            cfg.Save();
        }
        public Indexer idx;
        public Net net;
        public MainForm form;
        public Relay relay;
        public Updater updater;
        public ContentIndex content;
        public string home;    // 이 pc의 찾아줌 폴더
        public string launcher;

        /// <summary>
        /// Errors are swallowed so logging never throws into the caller. Once log.txt is larger
        /// than 2 MB it is renamed to log.txt.1, replacing the previous copy, so at most two log
        /// files exist.
        /// </summary>
        public void Log(string s)
        {
            try
            {
                lock (logLk)
                {
                    string p = Path.Combine(Settings.Dir, "log.txt");
                    if (File.Exists(p) && new FileInfo(p).Length > 2 * 1024 * 1024)
                    {
                        string old = p + ".1";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(p, old);
                    }
                    File.AppendAllText(p, DateTime.Now.ToString("MM-dd HH:mm:ss ") + s + "\r\n", Encoding.UTF8);
                }
            }
            catch { }
        }

        private byte[] webPage;
        private byte[] iconPng;
        private Icon icon;

        /// <summary>
        /// A missing resource yields an empty array instead of null, and AppIcon relies on that to
        /// fall back to the system icon.
        /// </summary>
        private static byte[] Res(string name)
        {
            using (var st = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (st == null) return new byte[0];
                var ms = new MemoryStream();
                st.CopyTo(ms);
                return ms.ToArray();
            }
        }
        public byte[] WebPage()
        {
            if (webPage == null) webPage = Res("web.html");
            return webPage;
        }
        public byte[] IconPng()
        {
            if (iconPng == null) iconPng = Res("icon.png");
            return iconPng;
        }
        public Icon AppIcon()
        {
            if (icon == null)
            {
                byte[] b = Res("app.ico");
                icon = b.Length > 0 ? new Icon(new MemoryStream(b)) : SystemIcons.Application;
            }
            return icon;
        }

        /// <summary>
        /// cfg must be loaded first because the following lines read it. Nothing is started here;
        /// each part is started separately after Init returns.
        /// </summary>
        public void Init()
        {
            cfg = Settings.Load();
            idx = new Indexer(Path.Combine(Settings.Dir, "index.bin"));
            idx.log = Log;
            Indexer.IncludeRemovable = cfg.usbDrives;
            Indexer.IncludeNetwork = cfg.netDrives;
            Search.RecentLookup = RecentLookup;
            idx.excludesFn = delegate () { return new List<string>(cfg.excludes); }; // 제외 폴더, 쓸 때마다 거름
            net = new Net(this);
            relay = new Relay(this);
            updater = new Updater(this);
            content = new ContentIndex(this);
            relayChanged = delegate () { relay.Apply(); };
            // With the relay on, a status of "x" and 3 requests served reads "x · 처리 3건"; with
            // nothing served the count is left off.
            relayStatus = delegate ()
            {
                if (!cfg.relayOn) return "꺼져 있어요";
                return relay.status + (relay.served > 0 ? " · 처리 " + relay.served + "건" : "");
            };
        }

        /// <summary>
        /// The recent-file map belongs to one store object and version. A snapshot of another store
        /// or version, or a cache older than 30 seconds, forces a rebuild.
        /// </summary>
        private Dictionary<int, uint> recentCache;
        private Store recentStore;
        private int recentVer;
        private DateTime recentAt;
        private readonly object recentLk = new object();

        // 최근에 연 파일의 줄 번호 → 연 시간 (.lnk에서 읽음, 30초 캐시)
        private Dictionary<int, uint> RecentLookup(Snap s)
        {
            lock (recentLk)
            {
                if (recentCache != null && ReferenceEquals(recentStore, s.st) && recentVer == s.version
                    && (DateTime.Now - recentAt).TotalSeconds < 30) return recentCache;
                var map = new Dictionary<int, uint>();
                foreach (var kv in Lnk.Recent())
                {
                    // Paths missing from the index, or rows beyond this snapshot's count, are
                    // dropped. When several links resolve to the same row, the first one read
                    // keeps its time.
                    int i = idx.Find(s.st, kv.Key);
                    if (i >= 0 && i < s.count && !map.ContainsKey(i)) map[i] = kv.Value;
                }
                recentCache = map; recentStore = s.st; recentVer = s.version; recentAt = DateTime.Now;
                return map;
            }
        }

        // 웹/중계 검색 (이 pc와 다른 pc를 함께, 다른 pc는 6초까지 기다림)
        public Dictionary<string, object> SearchForWeb(string text, string type, int days, int off, int n, bool all, string onlyDev, bool alsoContent = false)
        {
            var outp = new Dictionary<string, object>();
            var merged = new List<Item>();
            int total = 0;
            var dinfo = new List<object>();
            var sw = Stopwatch.StartNew();
            // localOk is false only when onlyDev names another device. When onlyDev is this PC's
            // id, the peer thread is never started.
            bool localOk = onlyDev == null || onlyDev == cfg.id;

            Net.PeerResult[] remote = new Net.PeerResult[0];
            System.Threading.Thread rt = null;
            // Every source is asked for off + n results because the page is cut only after
            // merging. For example, with off 20 and n 10, each source supplies up to 30 items, so
            // results 21 to 30 overall can come from any PC.
            if (all && (onlyDev == null || onlyDev != cfg.id))
            {
                rt = new System.Threading.Thread(delegate ()
                {
                    remote = net.AskPeers(text, type, days, off + n, onlyDev, alsoContent).ToArray();
                });
                rt.IsBackground = true; rt.Start();
            }

            if (localOk)
            {
                var s = idx.store;
                if (s != null)
                {
                    var q = Query.Parse(text, type, days, !cfg.showHidden);
                    if (alsoContent && cfg.contentOn && q.HasText) q.alsoContent = true;
                    // The cancel callback always returns false, so the local search always runs to
                    // the end.
                    var r = Search.Run(s.Snapshot(), q, delegate () { return false; }, null);
                    if (r != null)
                    {
                        total += r.count;
                        int take = Math.Min(r.count, off + n);
                        for (int i = 0; i < take; i++) merged.Add(ItemOf(r.snap, r.idx[i], r.key[i]));
                    }
                }
                dinfo.Add(new Dictionary<string, object>() { { "id", cfg.id }, { "name", cfg.name }, { "ok", true } });
            }

            // If the peers have not answered within the wait, remote still holds the empty array,
            // and no peer entries are added to devices or items.
            if (rt != null) rt.Join(6000);
            foreach (var pr in remote)
            {
                // A failed peer is still listed in devices, with ok false, but adds no count and
                // no items.
                dinfo.Add(new Dictionary<string, object>() { { "id", pr.peer.id }, { "name", pr.peer.name }, { "ok", pr.error == null } });
                if (pr.error != null) continue;
                total += pr.total;
                merged.AddRange(pr.items);
            }

            merged.Sort(delegate (Item a, Item b) { return a.k.CompareTo(b.k); }); // k가 이미 순위
            var arr = new List<object>();
            for (int i = off; i < Math.Min(merged.Count, off + n); i++) arr.Add(merged[i].ToJson());

            outp["items"] = arr;
            outp["total"] = total;
            outp["devices"] = dinfo;
            outp["ms"] = (int)sw.ElapsedMilliseconds;
            // For example, total 50 with off 0 and n 20 gives more true only if at least 20 items
            // were actually merged.
            outp["more"] = total > off + n && !(merged.Count < off + n);
            return outp;
        }

        // 파일을 받을 주소 (이 pc의 파일 서버를 거침)
        public string LocalProxyUrl(Item it)
        {
            // Returns null when the local HTTP server reported an error or has no bound port. The
            // URL passes the device id, full path and pin as query parameters.
            if (net.httpError != null || net.boundPort == 0) return null;
            return "http://127.0.0.1:" + net.boundPort + "/api/file?dv=" + Uri.EscapeDataString(it.dv)
                + "&p=" + Uri.EscapeDataString(it.Full) + "&k=" + cfg.pin;
        }

        /// <summary>
        /// Bit value 1 of fl marks a directory, and a directory's size is reported as -1. The rank
        /// key and this PC's id and name are attached so that merged results can be sorted and
        /// attributed.
        /// </summary>
        public Item ItemOf(Snap s, int i, long key)
        {
            Item it = new Item();
            it.n = Store.Name(s, i);
            it.p = Store.DirOf(s, i);
            it.d = (s.fl[i] & 1) != 0;
            it.s = it.d ? -1 : s.size[i];
            it.t = s.time[i];
            it.k = key;
            it.dv = cfg.id;
            it.dn = cfg.name;
            return it;
        }

        // 런처 ps1을 다시 실행하고 이 프로세스는 끝냄 (업데이트, 백그라운드)
        public void Restart()
        {
            try
            {
                if (string.IsNullOrEmpty(launcher)) return;
                // --after <이 프로세스 번호>: 진짜로 사라진 다음 설치해야 파일을 덮어써도 됨
                var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "conhost.exe"),
                    "--headless \"" + Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe")
                    + "\" -NoProfile -STA -WindowStyle Hidden -ExecutionPolicy Bypass -File \""
                    + launcher + "\" -after " + Process.GetCurrentProcess().Id);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                Process.Start(psi);
                // The form exits only after the launch succeeded. If starting fails, the exception
                // skips this line and the process stays up.
                if (form != null) form.ReallyExit();
            }
            catch (Exception e) { Log("다시 켜기 실패: " + e.Message); }
        }

        /// <summary>
        /// Writes the per-user Run value so Windows starts the launcher hidden with -tray. The
        /// value is removed when autostart is off or no launcher path is known. Errors are only
        /// logged.
        /// </summary>
        public void ApplyAutostart()
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (cfg.autostart && !string.IsNullOrEmpty(launcher))
                        k.SetValue("찾아줌", "\"" + Path.Combine(Environment.SystemDirectory, "conhost.exe") + "\" --headless \""
                              + Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe") + "\" -NoProfile -STA -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + launcher + "\" -tray");
                    else if (k.GetValue("찾아줌") != null) k.DeleteValue("찾아줌");
                }
            }
            catch (Exception e) { Log("자동 시작 설정 실패: " + e.Message); }
        }
    }
}
