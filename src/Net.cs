/*
 * The network side of one running copy. A small HTTP/1.1 server on a TcpListener answers phones and
 * other copies on the same network; HandleRemote answers the same requests when they come through
 * the relay, with one handler for both. On the LAN the PIN lets a caller in (header, query or the
 * czr cookie set by login); through the relay only a remote key from cfg.remoteKeys does, so a
 * removed key is refused at once. A peer loop finds other copies by UDP beacons and cfg.manualPeers,
 * asks each for its details, and pairs with copies whose relay is on, so they can still be asked
 * through the relay after they leave the network. AskPeers and Download are the client side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Garrario
{
    /// <summary>
    /// One instance per App. Start runs the listener, the UDP reader and the peer loop on
    /// background threads, and Stop clears on so they end. The peers table is locked on itself, and
    /// every cfg list it reads or changes is locked on app.cfg.
    /// </summary>
    internal sealed class Net
    {
        readonly App app;
        /// <summary>
        /// StartHttp sets this to null together with a real boundPort, or to a message while
        /// boundPort is 0.
        /// </summary>
        public volatile string httpError;       // null = 집 안 서버 정상
        /// <summary>
        /// Sent in beacons and in the hello reply; a peer that reports 0 is marked offline by
        /// Listen.
        /// </summary>
        public volatile int boundPort;
        /// <summary>
        /// Read only by Start. When it is true no UDP socket exists, so Loop sends no beacons and
        /// peers come only from manualPeers and Hello.
        /// </summary>
        public bool noUdp;
        /// <summary>
        /// Filled by Listen from beacons and by Hello; Loop and AskPeers work on snapshots taken by
        /// All or Linked.
        /// </summary>
        public readonly Dictionary<string, Peer> peers = new Dictionary<string, Peer>();   // 키 = 기기 id, 잠금 대상
        TcpListener tcp;
        UdpClient udp;
        /// <summary>
        /// Polled by the Listen and Loop threads, so it is volatile; Stop clears it to end both
        /// loops.
        /// </summary>
        volatile bool on;
        /// <summary>
        /// Beacons are both bound and sent on this port, so every copy hears the others.
        /// </summary>
        const int UdpPort = 7978;                // 자동 찾기 알림이 오가는 포트
        // 자동 찾기·깨우기 신호를 보낼 곳 (시험에서는 127.0.0.1)
        static string Bcast { get { return Environment.GetEnvironmentVariable("CZ_BROADCAST") ?? "255.255.255.255"; } }

        public Net(App app) { this.app = app; }

        /// <summary>
        /// One request from either source. remote is true for relay traffic; s receives the whole
        /// response; basePath is used as the redirect target and cookie path. Header names match
        /// case-insensitively, while query keys match exactly.
        /// </summary>
        public sealed class Req
        {
            public bool remote;
            public string method, path, query, ip, basePath;
            public Dictionary<string, string> h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> q = new Dictionary<string, string>();
            /// <summary>
            /// The body is reached through this delegate so that "100 Continue" is written only
            /// when a handler actually reads the body, as Upload does.
            /// </summary>
            public Func<Stream> bodyFn;
            public Stream s;

            // "a=1&b=%ED%95%9C" → q (UTF-8, + 는 빈칸)
            public static void ParseQuery(Req r)
            {
                // A leading '?' is dropped and pairs are split on '&'. Example:
                // "name=my+file.jpg&x" gives name → "my file.jpg" and x → "". A repeated key keeps
                // its last value.
                foreach (string kv in (r.query ?? "").TrimStart('?').Split('&'))
                {
                    // Empty pieces from "&&" or a trailing '&' are skipped.
                    if (kv.Length == 0) continue;
                    int i = kv.IndexOf('=');
                    string k = i < 0 ? kv : kv.Substring(0, i), v = i < 0 ? "" : kv.Substring(i + 1);
                    // '+' becomes a space before unescaping, so "a=1+2" gives "1 2" while
                    // "a=1%2B2" gives "1+2". A pair whose unescaping throws is dropped.
                    try { r.q[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' ')); } catch { }
                }
            }
        }

        /// <summary>
        /// One per asked peer. When error is set, items are cleared and total is left at 0.
        /// </summary>
        public sealed class PeerResult
        {
            public Peer peer;
            public string error;
            public int total;
            public List<Item> items = new List<Item>();
        }

        // ---------- 켜고 끄기 ----------
        public void Start()
        {
            // Set before any thread starts, so Listen and Loop do not exit at once.
            on = true;
            // A bind failure is stored in httpError rather than thrown, so discovery still starts.
            StartHttp();
            if (!noUdp)
            {
                try
                {
                    udp = new UdpClient();
                    // Address reuse must be set before Bind so that more than one process can
                    // share UdpPort.
                    udp.ExclusiveAddressUse = false;
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    udp.Client.Bind(new IPEndPoint(IPAddress.Any, UdpPort));
                    udp.EnableBroadcast = true;
                    Bg(Listen);
                }
                catch (Exception e) { app.Log("자동 찾기 못 켬: " + e.Message); }
            }
            // Loop runs even without UDP, because it also asks manual peers and known peers.
            Bg(Loop);
        }
        public void Stop()
        {
            // Cleared first, so the SocketException that Close causes in Listen ends that loop
            // instead of letting it retry.
            on = false;
            StopHttp();
            try { if (udp != null) udp.Close(); } catch { }
            udp = null;
        }
        // 설정에서 포트·암호·켜기를 바꾼 뒤 (암호로 든 휴대폰은 다시 로그인)
        public void RestartHttp()
        {
            // A listener is created again only while the network is on; StartHttp reads the
            // current cfg.web and cfg.port.
            StopHttp();
            if (on) StartHttp();
        }
        void StartHttp()
        {
            // When the web setting is off, nothing listens and boundPort stays 0, which peers see
            // in beacons.
            if (!app.cfg.web) { httpError = "설정에서 꺼 두었어요"; boundPort = 0; return; }
            try
            {
                // Binds to every adapter; Conn then refuses connections from blocked networks.
                var l = new TcpListener(IPAddress.Any, app.cfg.port);
                l.Start();
                tcp = l; boundPort = app.cfg.port; httpError = null;
                // Accept receives the local listener, not the field, so a restart that replaces
                // tcp leaves the old loop tied to its own listener until that listener is stopped.
                Bg(delegate { Accept(l); });
            }
            catch (Exception e) { boundPort = 0; httpError = "포트 " + app.cfg.port + " 를 쓸 수 없어요 (" + e.Message + ")"; }
        }
        void StopHttp()
        {
            // Stopping the listener makes AcceptTcpClient throw, which ends Accept.
            try { if (tcp != null) tcp.Stop(); } catch { }
            tcp = null; boundPort = 0;
        }
        /// <summary>
        /// Background threads do not keep the process alive.
        /// </summary>
        static void Bg(ThreadStart f) { var t = new Thread(f); t.IsBackground = true; t.Start(); }

        // ---------- 집 안 서버 ----------
        void Accept(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); } catch { return; }   // Stop 하면 여기서 끝
                // Each connection is served on the thread pool and carries exactly one request,
                // since every reply says "Connection: close".
                ThreadPool.QueueUserWorkItem(delegate { Conn(c); });
            }
        }
        void Conn(TcpClient c)
        {
            using (c)
            {
                try
                {
                    var rip = ((IPEndPoint)c.Client.RemoteEndPoint).Address;
                    // 공용 와이파이에서 오는 연결은 받지 않음
                    if (PublicNet.FromBlocked(rip) || PublicNet.Blocked(((IPEndPoint)c.Client.LocalEndPoint).Address)) return;
                    // A client that stops sending for 30 s makes the read throw, and the catch
                    // below closes the connection.
                    c.ReceiveTimeout = 30000;
                    var ns = c.GetStream();
                    // The body must also be read from bs, because bytes after the headers may
                    // already sit in its buffer.
                    var bs = new BufferedStream(ns);         // 읽기만 여기로, 쓰기는 ns 로
                    // Example: "GET /api/file?p=x HTTP/1.1" splits into three parts. Anything
                    // shorter closes the connection without a reply.
                    string[] first = (Line(bs) ?? "").Split(' ');
                    if (first.Length < 3) return;
                    // Replies go straight to the socket stream; basePath is "/" on the LAN.
                    var r = new Req { method = first[0].ToUpperInvariant(), ip = rip.ToString(), basePath = "/", s = ns };
                    int qi = first[1].IndexOf('?');
                    // The path is unescaped here, while the raw query is left for ParseQuery.
                    r.path = Uri.UnescapeDataString(qi < 0 ? first[1] : first[1].Substring(0, qi));
                    r.query = qi < 0 ? "" : first[1].Substring(qi + 1);
                    Req.ParseQuery(r);
                    // Headers are read until a blank line, end of stream or an overlong line.
                    // Lines without a colon, or with the colon first, are ignored, and a repeated
                    // header keeps its last value.
                    for (string h; !string.IsNullOrEmpty(h = Line(bs));)
                    {
                        int i = h.IndexOf(':');
                        if (i > 0) r.h[h.Substring(0, i).Trim()] = h.Substring(i + 1).Trim();
                    }
                    r.bodyFn = delegate
                    {
                        if (string.Equals(H(r, "Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
                        { byte[] b = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"); ns.Write(b, 0, b.Length); }
                        return bs;
                    };
                    Handle(r);
                    ns.Flush();
                }
                catch { }
            }
        }
        /// <summary>
        /// Reads one line up to '\n'. It returns null once a line passes 16385 bytes, and returns
        /// what it has at end of stream, which is "" when nothing was read, so the header loop also
        /// stops there.
        /// </summary>
        static string Line(Stream s)
        {
            var b = new List<byte>();
            for (int x; (x = s.ReadByte()) >= 0 && x != '\n';) { if (b.Count > 16384) return null; b.Add((byte)x); }
            // The trailing '\r' is removed, so both CRLF and bare LF endings work.
            return Encoding.UTF8.GetString(b.ToArray()).TrimEnd('\r');
        }

        // 중계로 온 요청: 응답 전체(상태 줄·머리·몸)를 r.s 에 씀
        public void HandleRemote(Req r)
        {
            // The relay caller fills in r, including s and bodyFn. Handle already answers errors
            // with 500, so this only logs what escapes that.
            try { Handle(r); } catch (Exception e) { app.Log("바깥 요청 오류: " + e.Message); }
        }

        // ---------- 요청 하나 (집 안·바깥 공통) ----------
        void Handle(Req r)
        {
            var cfg = app.cfg;
            // Leading slashes are removed, so "//api/info" is handled like "api/info".
            string p = (r.path ?? "/").TrimStart('/');
            try
            {
                if (p == "" || p == "index.html")
                {
                    // QR 의 ?k= 가 맞으면 쿠키로 바꾸고 주소에서 지움
                    string k = Q(r, "k");
                    // With a valid key, the 302 moves it from the address into an HttpOnly cookie
                    // scoped to basePath. Otherwise the page itself is sent without any
                    // credential; the API below checks one.
                    if (Cred(r, k)) Send(r, 302, null, null, "Location: " + r.basePath, "Set-Cookie: czr=" + k + "; Path=" + r.basePath + "; HttpOnly");
                    else Send(r, 200, "text/html; charset=utf-8", app.WebPage());
                    return;
                }
                // An empty icon gives 404 with an empty body.
                if (p == "icon.png") { byte[] b = app.IconPng(); Send(r, b.Length > 0 ? 200 : 404, "image/png", b); return; }
                if (p == "api/login")
                {
                    // 바깥에서는 6자리 암호를 받지 않음
                    string pin = Q(r, "pin");
                    // Through the relay this always answers 401, so a PIN is accepted only on the
                    // LAN, and the cookie then holds the PIN.
                    if (!r.remote && Cred(r, pin)) Send(r, 200, "application/json", Utf("{\"ok\":true}"), "Set-Cookie: czr=" + pin + "; Path=/; HttpOnly");
                    else Send(r, 401, "text/plain", Utf("암호가 맞지 않아요"));
                    return;
                }
                // Needs no credential, and reports only whether the caller's X-CZ-Key equals this
                // PIN. Hello uses that flag for Linked and for pairing. Through the relay this
                // path falls to the credential check and then to 404.
                if (p == "api/hello" && !r.remote)
                {
                    // 같은 망의 다른 찾아줌이 물어봄: 암호 없이 누구인지, 암호가 맞는지
                    Json(r, new Dictionary<string, object> { { "id", cfg.id }, { "name", cfg.name }, { "port", boundPort }, { "relayOn", RelayOn() },
                        { "count", Count() }, { "mac", Mac() }, { "match", H(r, "X-CZ-Key") == cfg.pin } });
                    return;
                }
                string ck = null;
                // When several czr cookies are sent, the last one wins.
                foreach (string c in (H(r, "Cookie") ?? "").Split(';'))
                    if (c.Trim().StartsWith("czr=")) ck = c.Trim().Substring(4);
                // Relay requests pass with X-CZ-RKey or the cookie, matched as remote keys. LAN
                // requests pass with X-CZ-Key, ?k= or the cookie, matched against the PIN.
                if (!(r.remote ? Cred(r, H(r, "X-CZ-RKey")) || Cred(r, ck) : Cred(r, H(r, "X-CZ-Key")) || Cred(r, Q(r, "k")) || Cred(r, ck)))
                { Send(r, 401, "text/plain", Utf("열쇠가 필요해요")); return; }

                string dv = Q(r, "dv"), fp = Q(r, "p");
                // dv empty or equal to this id means this PC; any other dv sends file and thumb
                // requests on to that peer.
                bool other = !string.IsNullOrEmpty(dv) && dv != cfg.id;
                switch (p)
                {
                    case "api/info":
                        Json(r, new Dictionary<string, object> { { "id", cfg.id }, { "name", cfg.name }, { "remote", r.remote } });
                        return;
                    case "api/search":
                        // Defaults are days 0, off 0 and n 50. all counts as true unless it is
                        // exactly "0", and content search only when c is "1".
                        Json(r, app.SearchForWeb(Q(r, "q") ?? "", Q(r, "type") ?? "", Int(Q(r, "days"), 0), Int(Q(r, "off"), 0), Int(Q(r, "n"), 50),
                            Q(r, "all") != "0", string.IsNullOrEmpty(dv) ? null : dv, Q(r, "c") == "1"));
                        return;
                    case "api/file":
                    case "api/thumb":
                        if (other) { Proxy(r, p, dv, fp); return; }
                        // fp is a full local path. It is refused when empty, when any segment
                        // split on either separator is "..", or when no such file exists.
                        if (string.IsNullOrEmpty(fp) || Array.IndexOf(fp.Split('\\', '/'), "..") >= 0 || !File.Exists(fp)) { Send(r, 404, "text/plain", Utf("파일이 없어요")); return; }
                        if (p == "api/thumb" || Q(r, "as") == "jpg")
                        {
                            // Thumbnails are asked for at 512 px and ?as=jpg at 2560 px. A null
                            // result gives 404 with an empty body.
                            byte[] j = p == "api/thumb" ? Thumbs.Get(fp, 512) : Thumbs.Jpeg(fp, 2560);
                            Send(r, j != null ? 200 : 404, "image/jpeg", j);
                            return;
                        }
                        // Everything else is sent as raw bytes, with Range support.
                        SendFile(r, fp);
                        return;
                    case "api/upload":
                        Upload(r);
                        return;
                    case "api/pair":
                        // 같은 와이파이에서 만난 기기에게 바깥용 열쇠를 줌 (중계가 켜져 있을 때만)
                        if (r.remote || !RelayOn() || string.IsNullOrEmpty(Q(r, "id"))) break;
                        // The key comes from app.NewRemoteKey. Cred later matches the first tab
                        // field of remoteKeys entries, and Unpair matches the fourth field against
                        // the peer id.
                        Json(r, new Dictionary<string, object> { { "id", cfg.id }, { "name", cfg.name }, { "relayId", cfg.relayId },
                            { "key", app.NewRemoteKey(Q(r, "name"), Q(r, "id")) } });
                        return;
                }
                // Also reached by remote hello and remote pair requests.
                Send(r, 404, "text/plain", Utf("없는 주소예요"));
            }
            catch (Exception e)
            {
                app.Log("요청 처리 실패 " + p + ": " + e.Message);
                // If writing the 500 fails too, for example on a closed socket, that failure is
                // ignored.
                try { Send(r, 500, "text/plain", Utf(e.Message)); } catch { }
            }
        }

        // 바깥에서는 열쇠 목록의 열쇠, 집 안에서는 연결 암호
        bool Cred(Req r, string k)
        {
            // A missing or empty credential is refused before any comparison.
            if (string.IsNullOrEmpty(k)) return false;
            if (!r.remote) return k == app.cfg.pin;
            // The tab after k forces a whole first-field match: entry "abc\t…" accepts "abc" but
            // not "ab". The cfg lock is shared with Unpair, so a removed key stops working at
            // once.
            lock (app.cfg) return app.cfg.remoteKeys.Exists(e => e.StartsWith(k + "\t"));
        }
        /// <summary>
        /// The relay counts as on only when it is enabled and has a non-empty relayId.
        /// </summary>
        bool RelayOn() { return app.cfg.relayOn && !string.IsNullOrEmpty(app.cfg.relayId); }
        /// <summary>
        /// Gives 0 while no index or store exists.
        /// </summary>
        int Count() { var s = app.idx != null ? app.idx.store : null; return s != null ? s.count : 0; }
        static string Q(Req r, string k) { string v; return r.q.TryGetValue(k, out v) ? v : null; }
        static string H(Req r, string k) { string v; return r.h.TryGetValue(k, out v) ? v : null; }
        /// <summary>
        /// null or non-numeric text gives the default: Int("x", 50) is 50.
        /// </summary>
        static int Int(string s, int d) { int v; return int.TryParse(s, out v) ? v : d; }
        static byte[] Utf(string s) { return Encoding.UTF8.GetBytes(s); }
        /// <summary>
        /// The length limit is lifted so large search results still serialize.
        /// </summary>
        static JavaScriptSerializer Js() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }
        static void Json(Req r, object o) { Send(r, 200, "application/json; charset=utf-8", Utf(Js().Serialize(o))); }

        static void Head(Req r, int code, string type, long len, string[] hs)
        {
            // The reason text is the enum name, e.g. 206 gives "PartialContent".
            var sb = new StringBuilder("HTTP/1.1 " + code + " " + ((HttpStatusCode)code).ToString() + "\r\n");
            if (type != null) sb.Append("Content-Type: " + type + "\r\n");
            foreach (string h in hs) sb.Append(h + "\r\n");
            // A negative len leaves out Content-Length, which Proxy relies on when the peer sent
            // none.
            if (len >= 0) sb.Append("Content-Length: " + len + "\r\n");
            sb.Append("Connection: close\r\n\r\n");
            byte[] b = Encoding.UTF8.GetBytes(sb.ToString());
            r.s.Write(b, 0, b.Length);
        }
        static void Send(Req r, int code, string type, byte[] body, params string[] hs)
        {
            // A null body is sent as Content-Length 0.
            body = body ?? new byte[0];
            Head(r, code, type, body.Length, hs);
            // HEAD gets the real length header but no body.
            if (r.method != "HEAD") r.s.Write(body, 0, body.Length);
        }
        static void Copy(Stream from, Stream to, long n)
        {
            byte[] buf = new byte[65536];
            // Stops after n bytes or at end of stream; long.MaxValue copies to the end. Example n
            // = 100000: one read of 65536, then one of 34464.
            for (int k; n > 0 && (k = from.Read(buf, 0, (int)Math.Min(buf.Length, n))) > 0; n -= k) to.Write(buf, 0, k);
        }

        /// <summary>
        /// Any extension not listed is sent as application/octet-stream.
        /// </summary>
        static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { ".txt", "text/plain; charset=utf-8" }, { ".html", "text/html; charset=utf-8" }, { ".pdf", "application/pdf" },
            { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" }, { ".gif", "image/gif" }, { ".webp", "image/webp" },
            { ".mp4", "video/mp4" }, { ".mov", "video/quicktime" }, { ".webm", "video/webm" }, { ".mp3", "audio/mpeg" }, { ".m4a", "audio/mp4" } };

        // 파일 한 개, Range 가 있으면 그 부분만 (206)
        static void SendFile(Req r, string path)
        {
            // The sharing flags let a file that another program holds open still be read, and
            // still be renamed or deleted while it is sent.
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // The default is the whole file. An empty file gives b = -1 and a length of 0.
                long len = f.Length, a = 0, b = len - 1;
                string type; if (!Types.TryGetValue(Path.GetExtension(path), out type)) type = "application/octet-stream";
                var m = Regex.Match(H(r, "Range") ?? "", @"^bytes=(\d*)-(\d*)");
                // Only the first range is used, and a bare "bytes=-" counts as no range, so 200 is
                // sent.
                bool part = m.Success && m.Groups[1].Length + m.Groups[2].Length > 0;
                if (part)
                {
                    // Suffix form: "bytes=-500" on 2000 bytes gives a = 1500 and b = 1999. A
                    // suffix longer than the file starts at 0.
                    if (m.Groups[1].Length == 0) a = Math.Max(0, len - long.Parse(m.Groups[2].Value));
                    else { a = long.Parse(m.Groups[1].Value); if (m.Groups[2].Length > 0) b = Math.Min(b, long.Parse(m.Groups[2].Value)); }
                    // A start past the end gives 416; "bytes=3000-" on 2000 bytes has a = 3000 > b
                    // = 1999. Any range on an empty file also gives 416.
                    if (a > b) { Send(r, 416, null, null, "Content-Range: bytes */" + len); return; }
                }
                Head(r, part ? 206 : 200, type, b - a + 1, part ? new[] { "Accept-Ranges: bytes", "Content-Range: bytes " + a + "-" + b + "/" + len } : new[] { "Accept-Ranges: bytes" });
                if (r.method == "HEAD") return;
                // The stream is positioned at the range start before copying exactly b - a + 1
                // bytes.
                f.Position = a;
                Copy(f, r.s, b - a + 1);
            }
        }

        // 휴대폰 → PC: 몸 그대로 CZ_UPLOAD (없으면 내려받기 폴더) 에 저장, 같은 이름이 있으면 "이름 (2)"
        void Upload(Req r)
        {
            // Backslashes are turned into '/' so that GetFileName removes folders in either form:
            // "a\b\c.jpg" becomes "c.jpg".
            string name = Path.GetFileName((Q(r, "name") ?? "").Replace('\\', '/'));
            if (r.method != "POST" || name.Length == 0) { Send(r, 400, "text/plain", Utf("이름이 없어요")); return; }
            string dir = Environment.GetEnvironmentVariable("CZ_UPLOAD");
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(dir);
            string f = Path.Combine(dir, name);
            // Example: when "photo.jpg" exists, "photo (2).jpg" is tried, then "photo (3).jpg",
            // and so on.
            for (int i = 2; File.Exists(f); i++) f = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (" + i + ")" + Path.GetExtension(name));
            // Without a usable Content-Length, the body is copied until the stream ends.
            long n; if (!long.TryParse(H(r, "Content-Length"), out n)) n = long.MaxValue;
            // Calling bodyFn first sends "100 Continue" when the client asked for it.
            Stream src = r.bodyFn();
            try { using (var o = File.Create(f)) Copy(src, o, n); }
            finally { if (r.remote) src.Close(); }   // 집 안에서는 연결 자체라 닫지 않음
            app.Log("받은 파일: " + f + " (" + r.ip + ")");
            // The stored name is returned because numbering may have changed it.
            Json(r, new Dictionary<string, object> { { "ok", true }, { "name", Path.GetFileName(f) } });
        }

        // 다른 기기의 파일·미리보기를 이 PC 를 거쳐 전해 줌
        void Proxy(Req r, string api, string dv, string fp)
        {
            // Find looks only among Linked peers, so an unmatched LAN device or an unpaired one is
            // unknown here.
            Peer pe = Find(dv);
            if (pe == null) { Send(r, 404, "text/plain", Utf("모르는 기기예요")); return; }
            // Only dv, p and as are passed on; the request has a 30 s connect timeout.
            var rq = Ask(pe, "/" + api + "?dv=" + Uri.EscapeDataString(dv) + "&p=" + Uri.EscapeDataString(fp ?? "") + (Q(r, "as") == "jpg" ? "&as=jpg" : ""), 30000);
            // Reading may take up to one hour, for long transfers.
            rq.ReadWriteTimeout = 3600000;
            string rg = H(r, "Range");
            // Forwarding Range lets seeking reach the far file.
            if (rg != null) rq.Headers[HttpRequestHeader.Range] = rg;
            HttpWebResponse res;
            try { res = (HttpWebResponse)rq.GetResponse(); }
            catch (WebException we) { res = we.Response as HttpWebResponse; if (res == null) { Send(r, 502, "text/plain", Utf("그 기기에 닿지 않아요")); return; } }
            using (res)
            using (var st = res.GetResponseStream())
            {
                var hs = new List<string>();
                // Besides type and length, only Content-Range and Accept-Ranges are copied from
                // the peer's reply.
                foreach (string h in new[] { "Content-Range", "Accept-Ranges" }) if (res.Headers[h] != null) hs.Add(h + ": " + res.Headers[h]);
                Head(r, (int)res.StatusCode, string.IsNullOrEmpty(res.ContentType) ? null : res.ContentType, res.ContentLength, hs.ToArray());
                // An unknown length (-1) copies until the peer closes.
                Copy(st, r.s, res.ContentLength >= 0 ? res.ContentLength : long.MaxValue);
            }
        }

        // ---------- 다른 기기 ----------
        HttpWebRequest Ask(Peer pe, string pathQuery, int timeout)
        {
            var rq = (HttpWebRequest)WebRequest.Create(pe.Base + pathQuery);
            // The same value serves as connect and read timeout; pe.Auth then adds its part to the
            // request using app.
            rq.Timeout = timeout; rq.ReadWriteTimeout = timeout;
            pe.Auth(rq, app);
            return rq;
        }
        static Dictionary<string, object> GetJson(HttpWebRequest rq)
        {
            // Reads the whole reply as UTF-8 JSON into a dictionary; a non-success status throws
            // from GetResponse.
            using (var res = rq.GetResponse())
            using (var rd = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                return Js().Deserialize<Dictionary<string, object>>(rd.ReadToEnd());
        }

        // 같은 망에서 본 기기 전부 (꺼진 것·암호 다른 것 포함)
        public List<Peer> All()
        {
            // A copy taken under the lock, so callers can loop over it without holding the lock.
            lock (peers) return new List<Peer>(peers.Values);
        }
        // 지금 물어볼 수 있는 기기: 같은 망의 암호 맞는 기기, 그 밖의 짝은 중계로
        public List<Peer> Linked()
        {
            var L = new List<Peer>();
            // A LAN peer counts only while online, PIN-matched and listening on a nonzero port.
            lock (peers) foreach (Peer p in peers.Values) if (p.online && p.match && p.port != 0) L.Add(p);
            // Copied under the cfg lock, because Hello and Unpair change this list.
            string[] prs; lock (app.cfg) prs = app.cfg.peerRelays.ToArray();
            foreach (string e in prs)
            {
                string[] a = e.Split('\t');
                // Entries read "id\trelayId\trkey\tname" as Hello writes them. Entries with fewer
                // than four fields are skipped, and a LAN peer with the same id wins over its
                // relay entry.
                if (a.Length >= 4 && !L.Exists(p => p.id == a[0]))
                    L.Add(new Peer { id = a[0], relayId = a[1], rkey = a[2], name = a[3], viaRelay = true });
            }
            return L;
        }
        public Peer Find(string dv)
        {
            // A null dv gives null.
            return dv == null ? null : Linked().Find(p => p.id == dv);
        }
        public void Unpair(string id)
        {
            lock (app.cfg)
            {
                app.cfg.peerRelays.RemoveAll(e => e.StartsWith(id + "\t"));
                // Removes both directions for one device: entries it gave us (first field) and
                // keys we gave it (fourth field). Save runs after the lock is released.
                app.cfg.remoteKeys.RemoveAll(e => { string[] f = e.Split('\t'); return f.Length >= 4 && f[3] == id; });
            }
            app.cfg.Save();
        }

        // 모든 기기에 한꺼번에 묻고 5초 안에 돌아옴 (늦은 기기는 error)
        public List<PeerResult> AskPeers(string text, string type, int days, int n, string onlyDev, bool alsoContent)
        {
            // onlyDev null asks every linked peer.
            var ps = Linked().FindAll(p => onlyDev == null || p.id == onlyDev);
            // Results are stored by position, so the list order follows ps.
            var got = new PeerResult[ps.Count];
            var ths = new List<Thread>();
            for (int i = 0; i < ps.Count; i++)
            {
                // A per-iteration copy, so each thread keeps its own index.
                int k = i;
                var t = new Thread(delegate ()
                {
                    var pr = new PeerResult { peer = ps[k] };
                    try
                    {
                        var d = GetJson(Ask(ps[k], "/api/search?q=" + Uri.EscapeDataString(text ?? "") + "&type=" + Uri.EscapeDataString(type ?? "")
                            + "&days=" + days + "&n=" + n + "&all=0" + (alsoContent ? "&c=1" : ""), 5000));
                        foreach (object o in (System.Collections.ArrayList)d["items"]) pr.items.Add(Item.FromJson((Dictionary<string, object>)o));
                        pr.total = Convert.ToInt32(d["total"]);
                    }
                    catch (Exception e) { pr.error = e.Message; pr.items.Clear(); }
                    got[k] = pr;
                });
                t.IsBackground = true; t.Start(); ths.Add(t);
            }
            DateTime end = DateTime.Now.AddSeconds(5);
            // The deadline is shared: with three peers the first Join may wait the full 5 s and
            // the others then wait 0, so the whole call takes about 5 s at most.
            foreach (Thread t in ths) t.Join(Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds));
            var L = new List<PeerResult>();
            // A peer that has not finished by then appears with the no-answer error; its later
            // result is not returned.
            for (int i = 0; i < ps.Count; i++) L.Add(got[i] ?? new PeerResult { peer = ps[i], error = "응답이 없어요" });
            return L;
        }

        // 다른 기기의 파일을 dir 에 받아 그 경로를 돌려줌 (실패하면 null). progress(받은, 전체)
        public string Download(Item it, string dir, Action<long, long> progress)
        {
            try
            {
                Peer pe = Find(it.dv);
                if (pe == null) return null;
                var rq = Ask(pe, "/api/file?dv=" + Uri.EscapeDataString(it.dv) + "&p=" + Uri.EscapeDataString(it.Full), 30000);
                // The read timeout is 10 minutes per read.
                rq.ReadWriteTimeout = 600000;
                Directory.CreateDirectory(dir);
                // Saved under the item's name in dir; File.Create replaces an existing file of
                // that name.
                string f = Path.Combine(dir, it.n);
                using (var res = rq.GetResponse())
                using (var st = res.GetResponseStream())
                using (var o = File.Create(f))
                {
                    byte[] buf = new byte[65536]; long done = 0;
                    for (int k; (k = st.Read(buf, 0, buf.Length)) > 0;)
                    {
                        o.Write(buf, 0, k); done += k;
                        // Called after each chunk; the total is -1 when the peer sent no length.
                        if (progress != null) progress(done, res.ContentLength);
                    }
                }
                return f;
            }
            catch (Exception e) { app.Log("받기 실패 " + it.n + ": " + e.Message); return null; }
        }

        // ---------- 자동 찾기 ----------
        // 알림: {id, name, port, relayOn, count, mac} 를 5초마다 CZ_BROADCAST 로
        void Listen()
        {
            // A local copy, so Stop setting udp to null does not affect this loop. Close makes
            // Receive throw ObjectDisposedException, which ends it.
            var u = udp;
            while (on && u != null)
            {
                try
                {
                    var ep = new IPEndPoint(IPAddress.Any, 0);
                    byte[] b = u.Receive(ref ep);
                    if (PublicNet.FromBlocked(ep.Address)) continue;
                    var d = Js().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(b));
                    string id = Convert.ToString(d["id"]);
                    // Own beacons come back through the broadcast and are ignored here.
                    if (id == app.cfg.id) continue;
                    lock (peers)
                    {
                        Peer p;
                        if (!peers.TryGetValue(id, out p)) peers[id] = p = new Peer { id = id };
                        p.name = Convert.ToString(d["name"]); p.ip = ep.Address.ToString(); p.port = Convert.ToInt32(d["port"]);
                        p.relayOn = Convert.ToBoolean(d["relayOn"]); p.count = Convert.ToInt32(d["count"]); p.mac = Convert.ToString(d["mac"]);
                        // Beacons never set match, so a peer heard only this way stays out of
                        // Linked until Hello confirms the PIN.
                        p.online = p.port != 0; p.seen = DateTime.Now;
                    }
                }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { if (!on) return; }
                catch { }
            }
        }

        // 3초마다: 알림 보내기, 알려진 기기·직접 넣은 주소에 묻기, 오래 안 보인 기기는 꺼짐으로
        void Loop()
        {
            // Each pass lasts about 3 s plus the time its work takes; beacons go out on even
            // passes, about every 6 s.
            for (int pass = 0; on; pass++)
            {
                try
                {
                    if (udp != null && pass % 2 == 0)
                    {
                        byte[] b = Utf(Js().Serialize(new Dictionary<string, object> { { "id", app.cfg.id }, { "name", app.cfg.name }, { "port", boundPort },
                            { "relayOn", RelayOn() }, { "count", Count() }, { "mac", Mac() } }));
                        // The target is read again on each send, so a CZ_BROADCAST change is
                        // picked up.
                        udp.Send(b, b.Length, new IPEndPoint(IPAddress.Parse(Bcast), UdpPort));
                    }
                    foreach (string m in app.cfg.manualPeers.ToArray())
                    {
                        int i = m.LastIndexOf(':'), port;
                        if (i > 0 && int.TryParse(m.Substring(i + 1), out port)) Hello(m.Substring(0, i), port, m);
                        else Hello(m, app.cfg.port, m);
                    }
                    foreach (Peer p in All())
                    {
                        // Only peers seen within 20 s are asked, and each answer refreshes seen.
                        // Manual peers are skipped here because the loop above already asks them.
                        if (!p.manual && p.port != 0 && (DateTime.Now - p.seen).TotalSeconds < 20) Hello(p.ip, p.port, null);
                        // Peers unseen for more than 20 s are marked offline.
                        if ((DateTime.Now - p.seen).TotalSeconds > 20) p.online = false;
                    }
                }
                catch (Exception e) { app.Log("기기 찾기 오류: " + e.Message); }
                // The wait is sliced into 100 ms steps, so Stop ends the loop quickly.
                for (int i = 0; i < 30 && on; i++) Thread.Sleep(100);
            }
        }

        // 그 기기에 누구인지 묻고 표에 넣음. 둘 다 중계가 켜져 있고 아직 짝이 아니면 짝을 맺음
        void Hello(string host, int port, string manual)
        {
            var cfg = app.cfg;
            Peer p;
            try
            {
                var rq = (HttpWebRequest)WebRequest.Create("http://" + host + ":" + port + "/api/hello");
                rq.Proxy = null; rq.Timeout = 3000; rq.ReadWriteTimeout = 3000;
                // Sending the PIN is what makes the peer report match.
                rq.Headers["X-CZ-Key"] = cfg.pin;
                var d = GetJson(rq);
                string id = Convert.ToString(d["id"]);
                // A manual address that points at this copy is ignored.
                if (id == cfg.id) return;
                lock (peers)
                {
                    // 묻는 사이에 직접 넣은 주소가 치워졌으면 되살리지 않음
                    if (manual != null && !cfg.manualPeers.Contains(manual)) return;
                    if (!peers.TryGetValue(id, out p)) peers[id] = p = new Peer { id = id };
                    // ip and port come from the address asked, not from a beacon.
                    p.name = Convert.ToString(d["name"]); p.ip = host; p.port = port; p.match = Convert.ToBoolean(d["match"]);
                    p.relayOn = Convert.ToBoolean(d["relayOn"]); p.count = Convert.ToInt32(d["count"]); p.mac = Convert.ToString(d["mac"]);
                    // Once a peer has been reached by a manual address it stays marked manual.
                    p.online = true; p.seen = DateTime.Now; p.manual |= manual != null;
                }
            }
            catch { return; }
            // p is always set here, since every failure above has already returned.
            bool paired; lock (cfg) paired = cfg.peerRelays.Exists(e => e.StartsWith(p.id + "\t"));
            // Pairing needs the PIN to match, both relays to be on, and no existing entry.
            if (paired || !p.match || !p.relayOn || !RelayOn()) return;
            try
            {
                // Sends this copy's id and name, so the peer's api/pair can issue a key tied to
                // this id.
                var rq = (HttpWebRequest)WebRequest.Create("http://" + host + ":" + port + "/api/pair?id=" + Uri.EscapeDataString(cfg.id) + "&name=" + Uri.EscapeDataString(cfg.name ?? ""));
                rq.Proxy = null; rq.Timeout = 5000;
                rq.Headers["X-CZ-Key"] = cfg.pin;
                var d = GetJson(rq);
                // Tabs in the name become spaces, so Linked still splits exactly four fields.
                string entry = p.id + "\t" + d["relayId"] + "\t" + d["key"] + "\t" + Convert.ToString(d["name"]).Replace("\t", " ");
                // Any older entry for the same id is replaced, not duplicated.
                lock (cfg) { cfg.peerRelays.RemoveAll(e => e.StartsWith(p.id + "\t")); cfg.peerRelays.Add(entry); }
                cfg.Save();
                app.Log("바깥 짝 맺음: " + p.name);
            }
            catch (Exception e) { app.Log("짝 맺기 실패 " + p.name + ": " + e.Message); }
        }

        // 이 PC 의 주된 IPv4 (공용으로 막힌 어댑터는 건너뜀), 없으면 127.0.0.1
        public static string MainIp()
        {
            string best = null;
            foreach (var a in Adapters())
            {
                foreach (var u in a.GetIPProperties().UnicastAddresses)
                {
                    if (u.Address.AddressFamily != AddressFamily.InterNetwork || PublicNet.Blocked(u.Address)) continue;
                    // The first IPv4 on an adapter with a gateway wins at once; otherwise the
                    // first IPv4 seen is used, and blocked addresses are skipped.
                    if (a.GetIPProperties().GatewayAddresses.Count > 0) return u.Address.ToString();   // 공유기로 나가는 어댑터 먼저
                    if (best == null) best = u.Address.ToString();
                }
            }
            return best ?? "127.0.0.1";
        }
        static List<NetworkInterface> Adapters()
        {
            var L = new List<NetworkInterface>();
            try
            {
                foreach (var a in NetworkInterface.GetAllNetworkInterfaces())
                    if (a.OperationalStatus == OperationalStatus.Up && a.NetworkInterfaceType != NetworkInterfaceType.Loopback) L.Add(a);
            }
            catch { }
            return L;
        }
        // 깨우기에 쓸 이 PC 의 MAC (알림에 실어 보냄)
        static string Mac()
        {
            // Takes the first adapter whose address is 12 hex digits (6 bytes), and "" when there
            // is none.
            foreach (var a in Adapters()) { string m = a.GetPhysicalAddress().ToString(); if (m.Length == 12) return m; }
            return "";
        }

        // Wake-on-LAN: FF×6 + MAC×16 을 CZ_BROADCAST 로. MAC 이 없거나 틀리면 false
        public static bool Wake(string mac)
        {
            // "AA:BB:CC:DD:EE:FF" and "AA-BB-CC-DD-EE-FF" both become "AABBCCDDEEFF".
            string h = (mac ?? "").Replace(":", "").Replace("-", "");
            if (!Regex.IsMatch(h, "^[0-9A-Fa-f]{12}$")) return false;
            byte[] pk = new byte[102];
            for (int i = 0; i < 6; i++) pk[i] = 0xFF;
            // 102 = 6 + 16 × 6. Byte 6 takes hex pair 0 and byte 11 takes pair 5, then byte 12
            // starts over at pair 0.
            for (int i = 6; i < 102; i++) pk[i] = Convert.ToByte(h.Substring((i - 6) % 6 * 2, 2), 16);
            try
            {
                using (var u = new UdpClient())
                {
                    u.EnableBroadcast = true;
                    // Sent to UDP port 9 at the broadcast address.
                    u.Send(pk, pk.Length, new IPEndPoint(IPAddress.Parse(Bcast), 9));
                }
                return true;
            }
            catch { return false; }
        }
    }
}
