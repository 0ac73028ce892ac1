/*
 * Checks a JSON version feed for a newer build, downloads its zip, checks it against the feed's
 * SHA-256, and copies the unpacked files over the install folder so they take effect on the next
 * start. Start wires the App's update delegates and a timer, and all of them end up in Check on
 * thread-pool threads. The busy flag makes a new check return at once while another is running.
 * The fields ready and status carry the result back to the settings UI. Apply runs only after the
 * hash matches, and it finishes by rewriting the uninstall entry through Register.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

namespace Garrario {
    // 자동으로 새 판 받기 — 업데이트 json 을 보고.
    //  - 시작 30초 뒤에 한 번, 또 세 시간마다.
    //  - 받은 뒤 파일을 바꿔 두고 "다시 켜면 바뀌어요"로 둠.
    //  - 받은 것은 SHA-256 으로 맞춰 봄.
    //  - 지금 판이 새 것과 같거나 앞서 있으면(버전 비교) 받지 않음.
    internal sealed class Updater {
        /// <summary>
        /// The feed address comes from CZ_UPDATE when that variable is set and non-empty, otherwise
        /// from the built-in address; as a static initializer it is evaluated once.
        /// </summary>
        public static string Feed = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CZ_UPDATE"))
            ? "https://maker.example/files/garrario.json" : Environment.GetEnvironmentVariable("CZ_UPDATE");
        /// <summary>
        /// busy is set and cleared only by Check, and Now polls it; ready holds the version already
        /// copied in for the next start, or null.
        /// </summary>
        readonly App app; Timer timer; volatile bool busy;
        /// <summary>
        /// These are written on pool threads and read by the UI thread, hence volatile.
        /// </summary>
        public volatile string ready; public volatile string status = "";

        public Updater(App app) { this.app = app; }
        // 코드 폴더 — 그 아래(\코드)거나 run.ps1 이 없는 곳. 그때는 새 판을 저절로 바꾸지 않음 (개발 중에 자기가 자기를 바꾸지 않음).
        public bool DevCopy { get { return string.IsNullOrEmpty(app.home) || app.home.IndexOf("\\코드", StringComparison.Ordinal) >= 0 || !File.Exists(Path.Combine(app.home, "run.ps1")); } }

        public void Start() {
            // Manual checks and the install-now action go onto the thread pool, so the UI thread
            // never waits on the network.
            app.checkUpdate = manual => ThreadPool.QueueUserWorkItem(_ => Check(manual));
            app.updateStatus = () => "지금 판 " + App.Version + (status.Length > 0 ? " · " + status : "");
            app.updateNow = fail => ThreadPool.QueueUserWorkItem(_ => Now(fail));
            // The first check runs after 30000 ms (30 seconds) and then every 10800000 ms (three
            // hours); these checks pass manual=false, so an error clears status instead of showing
            // it.
            timer = new Timer(_ => Check(false), null, 30000, 10800000);
        }
        // 설정 창의 "지금 받기" — 받아 둔 것이 없으면 곧장 받고, 받아 둔 것이 있으면 다시 켬.
        void Now(Action<string> fail) {
            // Waits up to 600 × 200 ms = 120 seconds for a running check; if one is still busy
            // after that, the Check below returns at once and the failure path reports the current
            // status.
            for (int i = 0; busy && i < 600; i++) Thread.Sleep(200);
            // Passes apply=true, so the download happens even when automatic updates are off.
            if (ready == null) Check(true, true);
            if (ready == null) { fail(status.Length > 0 ? status : "업데이트하지 못했어요"); return; }
            // Restart is run on the form's thread via BeginInvoke; any exception from that call is
            // swallowed.
            try { app.form.BeginInvoke(new Action(delegate { app.Restart(); })); } catch { }
        }
        // a 가 b 보다 낮은 판이면 음수.
        public static int Cmp(string a, string b) {
            // Compares dot-separated numeric parts from the left, with a missing or unparseable
            // part counted as 0. For example, "1.3.10" against "1.3.2" compares 10 with 2 and
            // returns a positive value, "1.3" against "1.3.0" returns 0, and null counts as "0".
            string[] x = (a ?? "0").Split('.'), y = (b ?? "0").Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
                int p = 0, q = 0;
                if (i < x.Length) int.TryParse(x[i], out p);
                if (i < y.Length) int.TryParse(y[i], out q);
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }
        /// <summary>
        /// With auto-update on, every check applies; with it off, only manual checks do.
        /// </summary>
        public void Check(bool manual) { Check(manual, app.cfg.autoUpdate || manual); }
        public void Check(bool manual, bool apply) {
            lock (this) { if (busy) return; busy = true; }
            try {
                status = "새 판 확인 중…";
                var js = new JavaScriptSerializer();
                // The ticks query value makes each request URL different, so a cache along the way
                // cannot return an old feed.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Feed + "?t=" + DateTime.Now.Ticks);
                req.Timeout = 15000; req.UserAgent = "Garrario/" + App.Version;
                Dictionary<string, object> d;
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                    d = js.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                // The feed must have version, url and sha256 keys; a missing key throws and lands
                // in the catch below. The hash is lowercased to match the lowercase hex computed
                // later.
                string ver = Convert.ToString(d["version"]), url = Convert.ToString(d["url"]), sha = Convert.ToString(d["sha256"]).ToLowerInvariant();
                // The feed version is compared against the running version, App.Version, and an
                // equal or older version ends the check here.
                if (Cmp(ver, App.Version) <= 0) { status = "최신 판이에요 (" + DateTime.Now.ToString("HH:mm") + " 확인)"; return; }
                // This version was already copied in during this run, so it is not downloaded
                // again.
                if (ready == ver) { status = "새 판 " + ver + " 준비됨 — 다시 켜면 바뀌어요"; return; }
                // The notice is raised even when apply is false, but never for a development copy.
                if (!DevCopy) app.updateFound = ver;            // 알림
                if (!apply) { status = "새 판 " + ver + " 있음"; return; }
                if (DevCopy) { status = "새 판 " + ver + " 있음 (개발 폴더라 저절로 바꾸지 않음)"; return; }
                status = "새 판 " + ver + " 받는 중…";
                // A url starting with "/" is resolved against the feed's own host.
                if (url.StartsWith("/")) url = new Uri(new Uri(Feed), url).ToString();
                string dir = Path.Combine(Settings.Dir, "update"); Directory.CreateDirectory(dir);
                // The file name depends only on the version, so a new download of the same version
                // overwrites an earlier one.
                string zip = Path.Combine(dir, "garrario-" + ver + ".zip");
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
                rq.Timeout = 30000; rq.ReadWriteTimeout = 120000; rq.UserAgent = "Garrario/" + App.Version;
                using (WebResponse resp = rq.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (FileStream f = File.Create(zip)) s.CopyTo(f);
                string got;
                using (SHA256 h = SHA256.Create())
                using (FileStream f = File.OpenRead(zip)) got = BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
                // On a mismatch the zip is deleted before anything is unpacked, and both hashes go
                // to the log.
                if (got != sha) { File.Delete(zip); status = "받은 새 판이 맞지 않아 버렸어요 (다음에 다시)"; app.Log("업데이트 해시 다름 " + got + " / " + sha); return; }
                Apply(zip, ver);
            } catch (Exception ex) {
                // Timer checks clear status on error, while manual checks show the exception
                // message.
                status = manual ? "확인하지 못했어요: " + ex.Message : "";
                app.Log("업데이트 확인 실패: " + ex.Message);
            } finally { busy = false; }
        }
        void Apply(string zip, string ver) {
            // 묶음은 저장 폴더 아래 update 에서 풂. 묶음 안에 찾아줌 폴더가 따로 있으면 그것을 씀.
            string stage = Path.Combine(Path.GetDirectoryName(zip), "stage-" + ver);
            // Leftovers from an earlier attempt are removed, because ExtractToDirectory throws
            // when a target file already exists.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            ZipFile.ExtractToDirectory(zip, stage);
            // If the archive holds a 찾아줌 folder, that folder's contents are the new tree;
            // otherwise the archive root is.
            string src = Directory.Exists(Path.Combine(stage, "찾아줌")) ? Path.Combine(stage, "찾아줌") : stage;
            // An archive without bin\Garrario.exe or run.ps1 is rejected before anything in home
            // is touched, and its stage folder and zip stay on disk.
            if (!File.Exists(Path.Combine(src, "bin\\Garrario.exe")) || !File.Exists(Path.Combine(src, "run.ps1"))) { status = "새 판 묶음이 이상해요"; return; }
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories)) {
                // rel is the path below src, so src\bin\Garrario.exe lands at
                // home\bin\Garrario.exe.
                string rel = f.Substring(src.Length).TrimStart('\\', Path.DirectorySeparatorChar); string dst = Path.Combine(app.home, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                // Each file is first copied to a .새판 sibling and then swapped in with
                // File.Replace, or moved if it is new. Files in home that are not in the archive
                // are left in place.
                string tmp = dst + ".새판"; File.Copy(f, tmp, true);
                if (File.Exists(dst)) File.Replace(tmp, dst, null, true); else File.Move(tmp, dst);
            }
            // A failed cleanup is ignored, since the files are already in place.
            try { Directory.Delete(stage, true); File.Delete(zip); } catch { }
            ready = ver; status = "새 판 " + ver + " 준비됨 — 다시 켜면 바뀌어요"; app.Log("업데이트 받음: " + ver);
            Register(app.home, ver);   // 더한 파일까지 포함한 크기로 다시 적음
        }

        // 윈도우의 "프로그램 추가/제거"에 나오게 적음 (지우기는 install.ps1 -Remove 로).
        // CZ_NOREG=1 이거나 개발 폴더(\코드)에서는 하지 않음.
        public static void Register(string home, string ver) {
            try {
                // Returns without writing anything for an empty home, a path containing \코드, or
                // CZ_NOREG=1.
                if (string.IsNullOrEmpty(home) || home.IndexOf("\\코드", StringComparison.Ordinal) >= 0 || Environment.GetEnvironmentVariable("CZ_NOREG") == "1") return;
                // The key goes under HKEY_CURRENT_USER, so the entry belongs to the current user
                // only.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Garrario")) {
                    string ps = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
                    k.SetValue("DisplayName", "찾아줌");
                    k.SetValue("DisplayVersion", ver);
                    k.SetValue("Publisher", "만든이 (maker.example)");
                    k.SetValue("DisplayIcon", Path.Combine(home, "app.ico"));
                    k.SetValue("InstallLocation", home);
                    k.SetValue("URLInfoAbout", "https://maker.example/");
                    // The uninstall command runs install.ps1 -Remove through the system
                    // PowerShell, without the profile and with the execution policy bypassed for
                    // that run.
                    k.SetValue("UninstallString", "\"" + ps + "\" -NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(home, "install.ps1") + "\" -Remove");
                    // NoModify and NoRepair tell Windows not to offer change or repair for this
                    // entry.
                    k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    long size = 0;
                    // An unreadable folder ends the size count early, leaving a partial total.
                    try { foreach (string f in Directory.GetFiles(home, "*", SearchOption.AllDirectories)) size += new FileInfo(f).Length; } catch { }
                    // EstimatedSize is in KB, so the byte total is divided by 1024; for example,
                    // 52,428,800 bytes is stored as 51,200.
                    k.SetValue("EstimatedSize", (int)(size / 1024), Microsoft.Win32.RegistryValueKind.DWord);
                }
            } catch { /* 실패해도 실행에는 영향 없음 */ }
        }
    }
}
