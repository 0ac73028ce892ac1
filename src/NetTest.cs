/*
 * Runs two self-test suites that each write a pass/fail log to the given path. Upd drives the
 * updater against a test package feed. Run starts two app instances on local ports and attaches
 * them to the relay, then exercises remote keys, search, full and ranged downloads, uploads, image
 * conversion, peer pairing, peer search and download through the relay, public-network detection
 * and wake sending. Every assertion goes through Check, which feeds the shared ok, bad and log
 * fields, so each suite ends by writing the totals and the whole log. MakeApp sets the globals
 * Settings.Dir and App.I for each new instance, so they point at the last instance built until the
 * code switches them back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Garrario {
    // 인터넷 중계를 거치는 기능을 시험합니다.
    internal static class NetTest {
        /// <summary>
        /// Shared by both suites and never reset, so a log holds every line and count recorded so
        /// far in the process.
        /// </summary>
        static readonly StringBuilder log = new StringBuilder();
        static int ok, bad;

        /// <summary>
        /// Counts one assertion and appends it with a pass or fail prefix; the descriptions often
        /// embed the observed status or code so a failing line shows what came back.
        /// </summary>
        static void Check(bool c, string what) {
            if (c) ok++; else bad++;
            log.AppendLine((c ? "통과 " : "실패 ") + what);
        }

        /// <summary>
        /// Polls f every 100 ms until it returns true or ms milliseconds pass, then calls f once
        /// more so a condition that became true during the last sleep still counts; with ms 15000
        /// that is about 150 polls plus the final call.
        /// </summary>
        static bool Wait(Func<bool> f, int ms) {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) {
                if (f()) return true;
                Thread.Sleep(100);
            }
            return f();
        }

        /// <summary>
        /// Result of one HTTP exchange: code is -1 when no response arrived at all, and Text
        /// decodes the body as UTF-8, giving an empty string when body is null.
        /// </summary>
        class Resp { public int code; public byte[] body; public WebHeaderCollection h;
                     public string Text { get { return body == null ? "" : Encoding.UTF8.GetString(body); } } }

        // 프록시와 자동 넘김 없이 요청하고, 오류 응답도 그대로 돌려줍니다.
        static Resp Http(string method, string url, Dictionary<string, string> headers, byte[] body,
                         CookieContainer jar, long[] range) {
            // The cookie jar is how the session cookie set from a remote key is carried to later
            // calls; redirects are not followed so the test can see the 302 and its Set-Cookie
            // header itself.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = method;
            r.Proxy = null;
            r.Timeout = 20000;
            r.ReadWriteTimeout = 20000;
            r.AllowAutoRedirect = false;
            if (jar != null) r.CookieContainer = jar;
            if (headers != null)
                foreach (KeyValuePair<string, string> kv in headers) r.Headers[kv.Key] = kv.Value;
            // AddRange sends an inclusive byte range, so {100000, 199999} asks for exactly 100000
            // bytes.
            if (range != null) r.AddRange(range[0], range[1]);
            if (body != null) {
                // Content-Length has to be set before the request stream is opened and written.
                r.ContentLength = body.Length;
                try { using (Stream s = r.GetRequestStream()) s.Write(body, 0, body.Length); }
                catch (WebException) { return new Resp { code = -1 }; }
            }
            using (HttpWebResponse res = OpenOrError(r)) {
                // Null means no HTTP response came back at all, such as a timeout or refused
                // connection.
                if (res == null) return new Resp { code = -1 };
                using (Stream s = res.GetResponseStream()) {
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    return new Resp { code = (int)res.StatusCode, body = ms.ToArray(), h = res.Headers };
                }
            }
        }
        /// <summary>
        /// GetResponse throws WebException for error statuses, but the exception's Response still
        /// carries the status and body, which lets the 401 checks read them instead of failing.
        /// </summary>
        static HttpWebResponse OpenOrError(HttpWebRequest r) {
            try { return (HttpWebResponse)r.GetResponse(); }
            catch (WebException e) { return e.Response as HttpWebResponse; }
        }

        /// <summary>
        /// Settings.Dir is set before Settings.Load so each instance reads and writes its own data
        /// folder. The loaded settings are then overridden so the test doesn't depend on saved
        /// choices: fixed port and pin, web on, no public-network block, default excludes, and no
        /// manual peers.
        /// </summary>
        static App MakeApp(string root, string data, int port, bool relayOn) {
            Settings.Dir = data;
            Directory.CreateDirectory(data);
            App app = new App();
            App.I = app;
            app.cfg = Settings.Load();
            app.cfg.port = port;
            app.cfg.pin = "345678";
            app.cfg.relayOn = relayOn;
            app.cfg.web = true;
            app.cfg.publicBlock = false;
            app.cfg.excludes = new List<string>(Settings.DefaultExcludes);
            app.cfg.manualPeers = new List<string>();
            // The indexer asks these delegates for its roots and excludes, so only the given root
            // is scanned.
            app.idx = new Indexer(Path.Combine(data, "index.bin"));
            app.idx.rootsFn = delegate { return new List<string> { root }; };
            app.idx.excludesFn = delegate { return new List<string>(Settings.DefaultExcludes); };
            app.net = new Net(app);
            app.net.noUdp = true;            // 자동 찾기가 실제 네트워크를 돌아다니지 않게
            app.relay = new Relay(app);
            // The port in the name tells the two instances apart.
            app.cfg.name = "찾아줌 시험 " + port;
            app.relayStatus = delegate { return app.relay.status; };
            return app;
        }

        // ---------- 바꿔 끼우기: 시험용 묶음으로 받기·풀기 ----------
        public static void Upd(string logPath) {
            try {
            // CZ_TESTHOME names the folder used as the install home, where the checks below expect
            // the new files to appear.
            string home = Environment.GetEnvironmentVariable("CZ_TESTHOME");
            // A fresh temp settings folder keeps the test from reading or changing the user's own
            // settings.
            Settings.Dir = Path.Combine(Path.GetTempPath(), "czupd_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(Settings.Dir);
            App app = new App();
            App.I = app;
            app.cfg = Settings.Load();
            app.home = home;
            Updater up = new Updater(app);
            Check(!up.DevCopy, "설치 폴더는 업데이트 대상 (" + home + ")");
            // ready is read right after this call, so the check, download and file swap must all
            // finish before it returns.
            up.Check(true);
            Check(up.ready == "9.9.9", "새 판 받아서 바꿈: " + up.status);
            Check(File.Exists(Path.Combine(home, "업데이트표시.txt"))
                && File.Exists(Path.Combine(home, @"bin\Garrario.exe"))
                && File.Exists(Path.Combine(home, "run.ps1")),
                "파일이 새 것으로 바뀜");
            // Per the check's message, files with this suffix are leftovers of the swap, and none
            // may remain.
            Check(Directory.GetFiles(home, "*.새판", SearchOption.AllDirectories).Length == 0, "바꾸다 남은 파일 없음");

            // 해시가 틀린 묶음은 받지 않고 끊습니다
            Environment.SetEnvironmentVariable("CZ_UPDATE_BAD", "1");
            // Feed is static, so setting it through reflection changes the feed for every later
            // Updater in the process. The marker file is deleted first so that its absence
            // afterwards shows nothing was installed.
            Updater up2 = new Updater(app);
            typeof(Updater).GetField("Feed").SetValue(null, Updater.Feed.Replace("garrario.json", "bad.json"));
            File.Delete(Path.Combine(home, "업데이트표시.txt"));
            up2.Check(true);
            Check(up2.ready == null && !File.Exists(Path.Combine(home, "업데이트표시.txt")),
                "해시 틀린 묶음 거부: " + up2.status);

            // The asserted cases require numeric comparison per part, with 10 above 9, and missing
            // trailing parts equal to zero, so 1.2 equals 1.2.0.
            Check(Updater.Cmp("1.10.0", "1.9.9") > 0 && Updater.Cmp("1.2.0", "1.2") == 0 && Updater.Cmp("1.2.0", "1.2.1") < 0,
                "판 번호 비교");
            // 정리합니다
                try { Directory.Delete(Settings.Dir, true); } catch { }
            } catch (Exception e) {
                // Any exception counts as one failure; the totals and log are still written below.
                bad++;
                log.AppendLine("실패 예외: " + e);
            }
            log.AppendLine("합계 통과 " + ok + " / 실패 " + bad);
            File.WriteAllText(logPath, log.ToString(), Encoding.UTF8);
        }

        public static void Run(string logPath) {
            // All files and both instances' data live under this random temp folder, which finally
            // removes.
            string scratch = Path.Combine(Path.GetTempPath(), "cznet_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            string rootA = Path.Combine(scratch, "pcA");
            string rootB = Path.Combine(scratch, "laptopB");
            string upload = Path.Combine(scratch, "upload");
            App appA = null, appB = null;
            try {
                Directory.CreateDirectory(rootA);
                Directory.CreateDirectory(rootB);
                Directory.CreateDirectory(upload);
                // CZ_UPLOAD sets where received uploads are saved; both the relay and LAN upload
                // checks look in this folder.
                Environment.SetEnvironmentVariable("CZ_UPLOAD", upload);

                // 견적서는 작은 글, 영상 대용은 700KB
                File.WriteAllText(Path.Combine(rootA, "회사견적서.txt"), "견적 금액 1000");
                // The seeded Random gives the same bytes every run, so a failing byte position
                // repeats.
                byte[] big = new byte[700000];
                new Random(3).NextBytes(big);
                File.WriteAllBytes(Path.Combine(rootA, "영상흉내.bin"), big);
                // 브라우저가 바로 보여 주지 못하는 TIFF 그림
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(64, 48)) {
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(System.Drawing.Color.Orange);
                    bmp.Save(Path.Combine(rootA, "사진.tif"), System.Drawing.Imaging.ImageFormat.Tiff);
                }
                File.WriteAllText(Path.Combine(rootB, "노트북에만있는파일.txt"), "B");

                string baseUrl = Relay.Base;
                Check(baseUrl.StartsWith("http"), "중계 주소 " + baseUrl);
                // The relay must answer /health with exactly "ok" before anything else is tried.
                Check(Http("GET", baseUrl + "/health", null, null, null, null).Text == "ok", "중계 살아 있음");

                // A(집 PC)
                appA = MakeApp(rootA, Path.Combine(scratch, "dataA"), 17987, true);
                // Indexing, networking and the relay start separately; relay readiness is judged
                // only by the status text checked below.
                appA.idx.Start();
                appA.net.Start();
                appA.relay.Apply();
                Check(Wait(delegate { return appA.idx.ready && !appA.idx.scanning; }, 15000), "A 색인");
                Check(Wait(delegate { return appA.relay.status == "바깥 연결됨"; }, 15000), "A 중계 붙음: " + appA.relay.status);
                // The returned key is the secret a phone would be given; access is tried without
                // it, with a wrong one, and with it.
                string key = appA.NewRemoteKey("시험 휴대폰", null);

                string remote = baseUrl + "/d/" + appA.cfg.relayId + "/";
                CookieContainer jar = new CookieContainer();
                Resp first = Http("GET", remote, null, null, jar, null);
                Check(first.code == 200 && first.Text.Contains("찾아줌"), "바깥 첫 화면 " + first.code);
                Check(Http("GET", remote + "api/info", null, null, jar, null).code == 401, "열쇠 없이 막힘");
                Check(Http("GET", remote + "api/login?pin=345678", null, null, jar, null).code == 401, "바깥에서 6자리 암호는 안 받음");
                // A wrong key still gets the 200 start page but no session, so api/info stays at
                // 401.
                Check(Http("GET", remote + "?k=틀린열쇠틀린열쇠틀린열쇠틀린열쇠", null, null, jar, null).code == 200
                    && Http("GET", remote + "api/info", null, null, jar, null).code == 401, "틀린 열쇠 막힘");
                // A valid key answers 302 and sets the czr cookie, scoped to this device's path,
                // which the jar then sends on the following calls.
                Resp mid = Http("GET", remote + "?k=" + key, null, null, jar, null);
                string cookie = mid.h != null ? mid.h["Set-Cookie"] : null;
                Check(mid.code == 302 && cookie != null && cookie.Contains("czr=") && cookie.Contains("Path=/cz/d/" + appA.cfg.relayId + "/"),
                    "QR 열쇠 → 쿠키(이 기기 경로만)");
                Resp withCookie = Http("GET", remote + "api/info", null, null, jar, null);
                Check(withCookie.code == 200 && withCookie.Text.Contains("\"remote\":true"), "열쇠로 들어감 " + withCookie.code);

                Resp find = Http("GET", remote + "api/search?q=" + Uri.EscapeDataString("견적서") + "&all=0", null, null, jar, null);
                Check(find.Text.Contains("회사견적서.txt"), "바깥에서 검색");
                string bigPath = Path.Combine(rootA, "영상흉내.bin");
                Resp full = Http("GET", remote + "api/file?p=" + Uri.EscapeDataString(bigPath), null, null, jar, null);
                // Compares the length and one sampled byte rather than the whole array.
                Check(full.code == 200 && full.body.Length == big.Length && full.body[12345] == big[12345], "바깥에서 파일 받기 700KB");
                // Bytes 100000 through 199999 must come back as 206 with exactly 100000 bytes
                // starting at byte 100000, as a player seeking in a video would request.
                Resp part = Http("GET", remote + "api/file?p=" + Uri.EscapeDataString(bigPath), null, null, jar, new[] { 100000L, 199999L });
                Check(part.code == 206 && part.body.Length == 100000 && part.body[0] == big[100000], "바깥에서 이어 받기(영상 넘기기)");

                // 휴대폰 → PC 보내기
                byte[] phoneText = Encoding.UTF8.GetBytes("휴대폰에서 보낸 글");
                // The raw body is the file content; the name comes only from the query string.
                Resp up = Http("POST", remote + "api/upload?name=" + Uri.EscapeDataString("폰사진.txt"), null, phoneText, jar, null);
                Check(up.code == 200 && File.Exists(Path.Combine(upload, "폰사진.txt"))
                    && File.ReadAllText(Path.Combine(upload, "폰사진.txt"), Encoding.UTF8) == "휴대폰에서 보낸 글",
                    "바깥에서 휴대폰 → PC 보내기 " + up.code + " " + up.Text);

                // TIFF → JPEG 로 바꿔 보기
                Resp asJpg = Http("GET", remote + "api/file?as=jpg&p=" + Uri.EscapeDataString(Path.Combine(rootA, "사진.tif")), null, null, jar, null);
                // 0xFF 0xD8 is the JPEG start-of-image marker, so the TIFF must have been
                // converted rather than sent as is.
                Check(asJpg.code == 200 && asJpg.body.Length > 100 && asJpg.body[0] == 0xFF && asJpg.body[1] == 0xD8,
                    "TIFF·HEIC → JPG 로 보기");

                // 열쇠 끊기
                appA.RemoveRemoteKey(key);
                // The cookie from the revoked key is still in the jar, so this 401 shows that
                // removing a key also ends sessions made with it.
                Check(Http("GET", remote + "api/info", null, null, jar, null).code == 401, "끊은 열쇠는 막힘");

                // 끊은 뒤 새 열쇠를 만듭니다.
                key = appA.NewRemoteKey("시험 휴대폰2", null);

                // 같은 와이파이의 휴대폰이 올리는 큰 파일 300KB
                byte[] lanData = new byte[300000];
                new Random(9).NextBytes(lanData);
                // Direct request to A's local port, authenticated with the pin in the X-CZ-Key
                // header instead of a relay key.
                Resp lanUp = Http("POST", "http://127.0.0.1:17987/api/upload?name=lan.bin",
                    new Dictionary<string, string> { { "X-CZ-Key", appA.cfg.pin } }, lanData, null, null);
                // A missing file becomes an empty array; the length comparison then fails first
                // and stops the indexed reads from running.
                byte[] lanGot = File.Exists(Path.Combine(upload, "lan.bin")) ? File.ReadAllBytes(Path.Combine(upload, "lan.bin")) : new byte[0];
                Check(lanUp.code == 200 && lanGot.Length == lanData.Length && lanGot[299999] == lanData[299999] && lanGot[0] == lanData[0],
                    "같은 와이파이 휴대폰 → PC 300KB");

                {
                // B(노트북)
                appB = MakeApp(rootB, Path.Combine(scratch, "dataB"), 17988, true);
                // B uses its own port and data folder, so both instances can run side by side.
                appB.idx.Start();
                appB.net.Start();
                appB.relay.Apply();
                Check(Wait(delegate { return appB.idx.ready && !appB.idx.scanning && appB.relay.status == "바깥 연결됨"; }, 15000), "B 준비·중계 붙음");

                // 집 안: 한 번 같은 와이파이에서 짝을 맺습니다
                App.I = appA;            // AskEveryone 이 읽는 전역(App.I)도 A 로
                // A manual address lets A reach B directly; pairing counts as done once A's
                // peerRelays holds an entry that starts with B's id and a tab.
                appA.cfg.manualPeers = new List<string> { "127.0.0.1:17988" };
                Check(Wait(delegate {
                    return appA.cfg.peerRelays.Exists(delegate (string e) { return e.StartsWith(appB.cfg.id + "\t"); });
                }, 30000), "같은 와이파이에서 바깥 짝 맺기");
                // 짝을 맺었으니 직접 넣은 주소는 치웁니다.
                appA.cfg.manualPeers.Clear();

                // 밖 시험: 모두 127.0.0.1에서 돌므로, 같은 와이파이에 있다는 흔적을 지워
                // B 가 밖에 있는 것처럼 만듭니다
                lock (appA.net.peers) { foreach (Peer x in appA.net.peers.Values) { x.online = false; x.seen = DateTime.Now.AddHours(-1); x.port = 0; } }
                // With every LAN trace of the peers wiped just above (offline, last seen an hour
                // ago, no port), Linked must still list B, now marked as reachable through the
                // relay.
                List<Peer> common = appA.net.Linked();
                Check(common.Exists(delegate (Peer p) { return p.id == appB.cfg.id && p.viaRelay; }), "밖에 있는 B 를 중계로 찾음");
                // Asks peers for text only B holds; a PeerResult with an error is skipped, and
                // only items of the rest are searched.
                List<Net.PeerResult> rs = appA.net.AskPeers("노트북에만", "", 0, 100, null, false);
                bool found = false;
                foreach (Net.PeerResult r in rs) if (r.error == null) foreach (Item it in r.items) if (it.n == "노트북에만있는파일.txt") found = true;
                Check(found, "A 에서 밖의 노트북 파일 찾기 (중계)");
                // dv names B's device, so the download must reach B through the relay.
                Item target = new Item { n = "노트북에만있는파일.txt", p = rootB, dv = appB.cfg.id };
                // Download returns the path of the saved file under scratch's dl folder.
                string got = appA.net.Download(target, Path.Combine(scratch, "dl"), null);
                Check(File.Exists(got) && File.ReadAllText(got) == "B", "밖의 노트북 파일 받기 (중계)");
                }

                // 공용 와이파이에 있는지 알아보기
                bool refreshOk = true;
                // Only the absence of an exception is asserted; the detected state is just logged.
                try { PublicNet.Refresh(); }
                catch (Exception e) { refreshOk = false; log.AppendLine("  " + e.Message); }
                Check(refreshOk, "공용 네트워크 알아보기 (지금: " + (PublicNet.describe.Length > 0 ? PublicNet.describe : "공용 아님") + ")");

                // 깨우기 신호: 받는 쪽은 같은 컴퓨터라 보이지 않을 수 있으므로 보낸 것만 확인합니다
                Check(Net.Wake("001122334455"), "깨우기 신호 보내기");
            } catch (Exception e) {
                bad++;
                log.AppendLine("실패 예외: " + e);
            } finally {
                // Each instance is stopped in its own try so a failure in A still lets B stop;
                // relay, network and indexer stop in that order.
                try { if (appA != null) { appA.relay.Stop(); appA.net.Stop(); appA.idx.Stop(); } } catch {}
                try { if (appB != null) { appB.relay.Stop(); appB.net.Stop(); appB.idx.Stop(); } } catch {}
                // Gives the stopped components a moment to let go of files before the scratch
                // folder is deleted.
                Thread.Sleep(500);
                try { Directory.Delete(scratch, true); } catch {}
            }
            log.AppendLine("합계 통과 " + ok + " / 실패 " + bad);
            File.WriteAllText(logPath, log.ToString(), Encoding.UTF8);
        }
    }
}
