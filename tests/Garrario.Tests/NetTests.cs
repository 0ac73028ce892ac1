/*
 * Net through the program's own classes: the LAN server (search, file, upload), the relay path with
 * a phone key, two copies pairing, finding and fetching each other's files through the relay, and Wake (the
 * updater against the feed stand-in runs as --updtest in ModeTests). The stand-ins in stubs/ run as
 * python3 processes on free loopback ports, one pair for every class of the "stubs" collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Garrario.Tests
{
    public sealed class Stubs : IDisposable
    {
        /// <summary>
        /// relay ends in /cz, and remote test URLs are built by appending /d/{relayId}/ to it, so
        /// the relay cookie path checked later starts with /cz/d/.
        /// </summary>
        public readonly string relay, feed;
        readonly List<Process> ps = new List<Process>();
        public Stubs()
        {
            relay = "http://127.0.0.1:" + Run("relay.py") + "/cz";
            feed = "http://127.0.0.1:" + Run("feed.py") + "/garrario.json";
            Environment.SetEnvironmentVariable("CZ_RELAY", relay);   // Relay.Base 가 처음 읽기 전에
            Environment.SetEnvironmentVariable("CZ_BROADCAST", "127.0.0.1");
        }
        /// <summary>
        /// Launches one stub script with python3 and returns the first line it writes to standard
        /// output, which is used as the port number in the URLs above.
        /// </summary>
        string Run(string f)
        {
            // Walks up from the test binary folder until a directory with a stubs folder is found;
            // if none exists, GetDirectoryName eventually yields null and Path.Combine throws,
            // failing the fixture.
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/', '\\'));
            // The script path is quoted so folders with spaces survive, and 0 is passed as its
            // only argument; stdout is redirected so the port line can be read back.
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(d, "stubs", f) + "\" 0") { UseShellExecute = false, RedirectStandardOutput = true });
            ps.Add(p);
            // ReadLine blocks until the stub prints its first line; if the process exits silently
            // it returns null and Trim throws.
            return p.StandardOutput.ReadLine().Trim();
        }
        /// <summary>
        /// Kills every started stub and waits up to three seconds for each; errors are swallowed
        /// because a stub may already have exited.
        /// </summary>
        public void Dispose() { foreach (var p in ps) try { p.Kill(); p.WaitForExit(3000); } catch { } }
    }

    // 중계·업데이트 대역은 한 벌만 띄워 이 시험과 ModeTests 가 같이 쓴다 (CZ_RELAY 는 프로세스에 하나)
    [CollectionDefinition("stubs")] public class StubsUser : ICollectionFixture<Stubs> { }

    [Collection("stubs")]
    public class NetTests : IDisposable
    {
        readonly Stubs fx;
        /// <summary>
        /// xUnit builds a new NetTests instance per test, so each test gets its own temp folder
        /// named with six hex characters of a fresh GUID.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "cznt_" + Guid.NewGuid().ToString("N").Substring(0, 6));
        readonly List<App> apps = new List<App>();
        public NetTests(Stubs fx) { this.fx = fx; Directory.CreateDirectory(tmp); }
        public void Dispose()
        {
            // One try block per app: if an earlier Stop throws, that app's later stops are
            // skipped, but the loop still moves on to the next app.
            foreach (var a in apps) { try { a.relay.Stop(); a.net.Stop(); if (a.idx != null) a.idx.Stop(); } catch { } }
            // The directory is deleted only after a short pause following the stops, and a failed
            // delete is ignored.
            Thread.Sleep(300);
            try { Directory.Delete(tmp, true); } catch { }
        }

        /// <summary>
        /// Binding port 0 makes the OS choose an unused loopback port, which is read back and
        /// released so an App can listen on it.
        /// </summary>
        static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

        // NetTest.MakeApp 과 같은 차림: 고정 암호, 자동 찾기 끔, root 가 있으면 색인
        App Make(string root, bool relayOn)
        {
            // Settings.Dir is static, so it must be set to this app's own folder before
            // Settings.Load and the index path read it; the next Make call repoints it.
            int port = FreePort();
            Settings.Dir = Path.Combine(tmp, "data" + port);
            Directory.CreateDirectory(Settings.Dir);
            var a = new App();
            a.cfg = Settings.Load();
            // Every app gets PIN 345678, which the tests send through Pin() or ?pin= to pass
            // authentication.
            a.cfg.port = port; a.cfg.pin = "345678"; a.cfg.web = true; a.cfg.publicBlock = false; a.cfg.relayOn = relayOn;
            a.cfg.manualPeers = new List<string>(); a.cfg.name = "시험 " + port;
            if (root != null)
            {
                a.idx = new Indexer(Path.Combine(Settings.Dir, "index.bin"));
                a.idx.rootsFn = delegate { return new List<string> { root }; };
                a.idx.excludesFn = delegate { return new List<string>(Settings.DefaultExcludes); };
                a.idx.Start();
            }
            // UDP is off by default so apps only find each other through manual peers or the
            // relay; UdpBeaconFindsPeer restarts one app with it on.
            a.net = new Net(a) { noUdp = true };
            a.relay = new Relay(a);
            apps.Add(a);
            a.net.Start();
            // The relay is applied only after the LAN server has started, and only for apps
            // created with relayOn.
            if (relayOn) a.relay.Apply();
            return a;
        }
        string Dir(string name) { string d = Path.Combine(tmp, name); Directory.CreateDirectory(d); return d; }
        /// <summary>
        /// Polls every 100 ms until the deadline, then checks once more, so a condition that turns
        /// true just at the deadline still counts.
        /// </summary>
        static bool Wait(Func<bool> f, int ms) { var sw = Stopwatch.StartNew(); while (sw.ElapsedMilliseconds < ms) { if (f()) return true; Thread.Sleep(100); } return f(); }
        static string Lan(App a) { return "http://127.0.0.1:" + a.cfg.port + "/"; }
        /// <summary>
        /// Builds the X-CZ-Key header the server checks; a wrong or missing value gets 401.
        /// </summary>
        internal static Dictionary<string, string> Pin(string p) { return new Dictionary<string, string> { { "X-CZ-Key", p } }; }

        /// <summary>
        /// body defaults to an empty array so Text still works on the code -1 result when no
        /// response arrived.
        /// </summary>
        internal sealed class Resp { public int code; public byte[] body = new byte[0]; public WebHeaderCollection h; public string Text { get { return Encoding.UTF8.GetString(body); } } }
        internal static Resp Http(string method, string url, Dictionary<string, string> hs = null, byte[] body = null, CookieContainer jar = null, long[] range = null)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            // Redirects are not followed so a 302 and its Set-Cookie can be asserted; the proxy is
            // disabled so requests go straight to loopback.
            r.Method = method; r.Proxy = null; r.Timeout = 20000; r.ReadWriteTimeout = 20000; r.AllowAutoRedirect = false; r.CookieContainer = jar;
            if (hs != null) foreach (var kv in hs) r.Headers[kv.Key] = kv.Value;
            // AddRange bounds are inclusive, so {1000, 1999} asks for exactly 1000 bytes.
            if (range != null) r.AddRange(range[0], range[1]);
            if (body != null) { r.ContentLength = body.Length; using (var s = r.GetRequestStream()) s.Write(body, 0, body.Length); }
            HttpWebResponse res;
            // HttpWebRequest throws on 4xx and 5xx, so the status is taken from the exception's
            // response; a timeout or refused connection has no response and becomes code -1.
            try { res = (HttpWebResponse)r.GetResponse(); } catch (WebException e) { res = (HttpWebResponse)e.Response; }
            if (res == null) return new Resp { code = -1 };
            using (res) using (var s = res.GetResponseStream()) { var ms = new MemoryStream(); s.CopyTo(ms); return new Resp { code = (int)res.StatusCode, body = ms.ToArray(), h = res.Headers }; }
        }

        [Fact]
        public void LanSearchNeedsPin()
        {
            string root = Dir("pc");
            File.WriteAllText(Path.Combine(root, "보고서_최종.hwp"), "x");
            var a = Make(root, false);
            // Searching before the first scan finishes would miss the file, so the test waits
            // until the index is ready and idle.
            Assert.True(Wait(() => a.idx.ready && !a.idx.scanning, 15000));
            // The query is the initial consonants of the first three syllables of the file name,
            // so a match shows the search handles that kind of query.
            string q = Lan(a) + "api/search?q=" + Uri.EscapeDataString("ㅂㄱㅅ") + "&all=0";
            Assert.Contains("보고서_최종.hwp", Http("GET", q, Pin("345678")).Text);
            Assert.Equal(401, Http("GET", q).code);
            Assert.Equal(401, Http("GET", q, Pin("111111")).code);
        }

        [Fact]
        public void LanLoginAndPage()
        {
            var a = Make(null, false);
            var jar = new CookieContainer();
            var page = Http("GET", Lan(a));
            // The start page loads without a PIN and must not contain a quoted "/api string.
            Assert.True(page.code == 200 && page.Text.Contains("찾아줌") && !page.Text.Contains("\"/api"));
            Assert.Equal(401, Http("GET", Lan(a) + "api/login?pin=111111", null, null, jar).code);
            Assert.Equal(401, Http("GET", Lan(a) + "api/info", null, null, jar).code);
            // A correct ?pin= login stores a cookie in jar, and the next api/info passes with that
            // cookie alone.
            Assert.Equal(200, Http("GET", Lan(a) + "api/login?pin=345678", null, null, jar).code);
            Assert.Equal(200, Http("GET", Lan(a) + "api/info", null, null, jar).code);   // 로그인 쿠키
            Assert.Equal(200, Http("GET", Lan(a) + "api/info?k=345678").code);            // 재생기용 ?k=
            a.cfg.pin = "999999";
            Assert.Equal(401, Http("GET", Lan(a) + "api/info", null, null, jar).code);   // 암호를 바꾸면 다시 로그인
        }

        [Fact]
        public void LanFileWholeAndRange()
        {
            string root = Dir("files");
            // A fixed seed keeps the 300000 random bytes the same on every run.
            byte[] big = new byte[300000]; new Random(3).NextBytes(big);
            string f = Path.Combine(root, "큰파일.bin"); File.WriteAllBytes(f, big);
            var a = Make(null, false);
            string u = Lan(a) + "api/file?p=" + Uri.EscapeDataString(f);
            var whole = Http("GET", u, Pin("345678"));
            Assert.Equal(200, whole.code); Assert.Equal(big, whole.body);
            var part = Http("GET", u, Pin("345678"), null, null, new long[] { 1000, 1999 });
            Assert.Equal(206, part.code); Assert.Equal(1000, part.body.Length); Assert.Equal(big[1000], part.body[0]); Assert.Equal(big[1999], part.body[999]);
            // For bytes 1000 to 1999 of a 300000-byte file the server must answer with exactly
            // this Content-Range.
            Assert.Equal("bytes 1000-1999/300000", part.h["Content-Range"]);
            Assert.Equal(404, Http("GET", Lan(a) + "api/file?p=" + Uri.EscapeDataString(@"C:\없는\파일.txt"), Pin("345678")).code);
            // The path contains .. and resolves to the same existing file, yet the server must
            // still answer 404.
            Assert.Equal(404, Http("GET", Lan(a) + "api/file?p=" + Uri.EscapeDataString(root + @"\..\files\큰파일.bin"), Pin("345678")).code);
        }

        [Fact]
        public void LanUpload()
        {
            string up = Dir("upload");
            // CZ_UPLOAD is set before Make so the new app stores uploads in this test's folder.
            Environment.SetEnvironmentVariable("CZ_UPLOAD", up);
            var a = Make(null, false);
            byte[] data = new byte[300000]; new Random(9).NextBytes(data);
            // The name begins with ..\, yet the file must land directly in the upload folder as
            // lan.bin.
            var r = Http("POST", Lan(a) + "api/upload?name=" + Uri.EscapeDataString(@"..\lan.bin"), Pin("345678"), data);
            Assert.Equal(200, r.code);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(up, "lan.bin")));
            Assert.Equal(200, Http("POST", Lan(a) + "api/upload?name=lan.bin", Pin("345678"), new byte[] { 1 }).code);
            Assert.True(File.Exists(Path.Combine(up, "lan (2).bin")));                   // 같은 이름은 덮어쓰지 않음
        }

        [Fact]
        public void RelayKeyBecomesSession()
        {
            string root = Dir("pcA");
            byte[] big = new byte[700000]; new Random(3).NextBytes(big);
            string f = Path.Combine(root, "영상흉내.bin"); File.WriteAllBytes(f, big);
            var a = Make(null, true);
            Assert.True(Wait(() => a.relay.status == "바깥 연결됨", 15000), a.relay.status);
            // NewRemoteKey returns the key a phone would use; the remote base goes through the
            // relay stub to this app's relayId.
            string key = a.NewRemoteKey("시험 휴대폰", null), remote = fx.relay + "/d/" + a.cfg.relayId + "/";
            var jar = new CookieContainer();
            Assert.Contains("찾아줌", Http("GET", remote, null, null, jar).Text);
            Assert.Equal(401, Http("GET", remote + "api/info", null, null, jar).code);
            // Through the relay neither ?pin= login nor the PIN header is accepted; only the
            // remote key opens a session.
            Assert.Equal(401, Http("GET", remote + "api/login?pin=345678", null, null, jar).code);
            Assert.Equal(401, Http("GET", remote + "api/info", Pin("345678"), null, jar).code);
            // A ?k= key answers 302 and sets a session cookie scoped to this device's relay path,
            // which the jar then carries.
            var mid = Http("GET", remote + "?k=" + key, null, null, jar);
            Assert.Equal(302, mid.code);
            Assert.Contains("Path=/cz/d/" + a.cfg.relayId + "/", mid.h["Set-Cookie"]);
            Assert.Contains("\"remote\":true", Http("GET", remote + "api/info", null, null, jar).Text);
            // Range requests also pass through the relay: bytes 100000 to 199999 must return
            // 100000 bytes starting at big[100000].
            var part = Http("GET", remote + "api/file?p=" + Uri.EscapeDataString(f), null, null, jar, new long[] { 100000, 199999 });
            Assert.Equal(206, part.code); Assert.Equal(100000, part.body.Length); Assert.Equal(big[100000], part.body[0]);
            // Removing the key also ends the cookie session made from it.
            a.RemoveRemoteKey(key);
            Assert.Equal(401, Http("GET", remote + "api/info", null, null, jar).code);
            // 끈 뒤에 기다리던 요청이 일을 받아 돌아와도 꺼짐 그대로
            a.cfg.relayOn = false; a.relay.Apply();
            ThreadPool.QueueUserWorkItem(_ => { try { Http("GET", remote + "api/info"); } catch { } });
            // Wait returning false means the status stayed at its off value for the whole three
            // seconds.
            Assert.False(Wait(() => a.relay.status != "꺼짐", 3000), a.relay.status);
        }

        [Fact]
        public void TwoCopiesPairAndFindThroughRelay()
        {
            string rootB = Dir("laptopB");
            File.WriteAllText(Path.Combine(rootB, "노트북에만있는파일.txt"), "B");
            var b = Make(rootB, true);
            var a = Make(null, true);
            // B must be indexed and both apps connected to the relay before pairing starts.
            Assert.True(Wait(() => b.idx.ready && !b.idx.scanning && a.relay.status == "바깥 연결됨" && b.relay.status == "바깥 연결됨", 15000));
            a.cfg.manualPeers = new List<string> { "127.0.0.1:" + b.cfg.port };
            // Pairing through B's LAN port is done once A has recorded a relay entry for B, stored
            // as B's id followed by a tab.
            Assert.True(Wait(() => a.cfg.peerRelays.Exists(e => e.StartsWith(b.cfg.id + "\t")), 30000));
            // Clearing manual peers, together with the next step, leaves the relay as A's only way
            // to reach B.
            a.cfg.manualPeers.Clear();
            // 같은 와이파이의 흔적을 지워 B 가 밖에 있는 것처럼
            lock (a.net.peers) foreach (Peer x in a.net.peers.Values) { x.online = false; x.seen = DateTime.Now.AddHours(-1); x.port = 0; }
            // Even with every LAN trace gone, B must stay linked and be marked as reached via the
            // relay.
            Assert.Contains(a.net.Linked(), p => p.id == b.cfg.id && p.viaRelay);
            var rs = a.net.AskPeers("노트북에만", "", 0, 100, null, false);
            Assert.Contains(rs, r => r.error == null && r.items.Exists(it => it.n == "노트북에만있는파일.txt"));
            string got = a.net.Download(new Item { n = "노트북에만있는파일.txt", p = rootB, dv = b.cfg.id }, Path.Combine(tmp, "dl"), null);
            Assert.Equal("B", File.ReadAllText(got));
            // 중계로 짝지은 기기의 사진도 그 기기의 열쇠로 받는다 (미리보기·크게 보기)
            byte[] pic = { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
            File.WriteAllBytes(Path.Combine(rootB, "사진.jpg"), pic);
            // The static App.I is pointed at A for the Media calls that follow.
            App.I = a;
            Assert.Equal(pic, Media.Fetch(Media.PeerUrl(new Item { n = "사진.jpg", p = rootB, dv = b.cfg.id }, "/api/file"), 15000));
            // Download returns null instead of throwing when the device id is unknown.
            Assert.Null(a.net.Download(new Item { n = "x", p = rootB, dv = "없는기기" }, Path.Combine(tmp, "dl"), null));
            // After Unpair, B must no longer appear among A's linked peers.
            a.net.Unpair(b.cfg.id);
            Assert.DoesNotContain(a.net.Linked(), p => p.id == b.cfg.id);
        }

        [Fact]
        public void UdpBeaconFindsPeer()
        {
            var b = Make(null, false);
            var a = Make(null, false);
            // Net is stopped and restarted so the changed noUdp value takes effect for A.
            a.net.Stop(); a.net.noUdp = false; a.net.Start();
            // B's PIN is made to differ from A's so the beacon alone must not link them.
            b.cfg.pin = "111111";
            // A hand-built beacon with B's id and port is sent to loopback; A must list B as
            // online with a MAC.
            byte[] beacon = Encoding.UTF8.GetBytes("{\"id\":\"" + b.cfg.id + "\",\"name\":\"B\",\"port\":" + b.cfg.port + ",\"relayOn\":false,\"count\":0,\"mac\":\"001122334455\"}");
            using (var u = new UdpClient()) u.Send(beacon, beacon.Length, "127.0.0.1", 7978);
            // 알림으로 안 뒤에는 B 에게 직접 물어 MAC 도 B 의 진짜 것으로 바뀔 수 있다
            Assert.True(Wait(() => a.net.All().Exists(p => p.id == b.cfg.id && p.online && !string.IsNullOrEmpty(p.mac)), 5000));
            Assert.DoesNotContain(a.net.Linked(), p => p.id == b.cfg.id);                // 암호가 다르면 묻지 않음
            b.cfg.pin = "345678";
            // Once the PINs match again, A links B directly, not through the relay.
            Assert.True(Wait(() => a.net.Linked().Exists(p => p.id == b.cfg.id && !p.viaRelay), 8000));
        }

        [Fact]
        public void WakeToLoopback()
        {
            // Wake accepts twelve hex digits with or without colons, and returns false for null or
            // a ten-digit value.
            Assert.True(Net.Wake("001122334455"));
            Assert.True(Net.Wake("00:11:22:33:44:55"));
            Assert.False(Net.Wake(null));
            Assert.False(Net.Wake("0011223344"));
        }
    }
}
