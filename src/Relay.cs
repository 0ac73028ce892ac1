/*
 * Keeps this PC reachable from outside through a relay and shows the window where phones and other
 * devices get connected. Apply creates the relay id and secret if they are missing, then starts a
 * one-off probe and four long-poll threads that share a generation number. Stop makes that number
 * stale so the threads leave after their current poll. Each job a poll returns becomes a Net.Req;
 * Serve fetches its body lazily from the relay and streams the answer back chunked while
 * app.net.HandleRemote writes it. ConnectForm reads the relay status, the keys in config and the
 * peer list, and redraws them every 1.5 seconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Garrario
{
    // ── 바깥 연결(중계): 이 PC 에서 보는 한 쪽 ──────────────────────────────────
    // 집 공유기에 포트를 뚫지 않아도 중계를 거쳐 밖에서 들어오게 해 줍니다.
    // - 이 PC 가 중계에 "나 있어" 라고 계속 붙어 있고(긴 요청),
    // - 휴대폰이 중계의 /d/<이 PC 표시> 으로 요청하면
    // - 중계는 그것을 이 PC 의 연결로 보내고, 응답이 돌아오면 휴대폰에 전해 줍니다.
    // 주고받는 길은 HTTPS 로 암호화되며, 휴대폰은 이 PC 가 준 열쇠가 있어야 들어옵니다.
    // 이 PC 가 켜져 있는 동안만 동작합니다.
    internal sealed class Relay
    {
        /// <summary>
        /// The CZ_RELAY environment variable overrides the built-in address. Trailing slashes are
        /// trimmed because every path is appended as Base + "/...", so a value ending in "/" would
        /// otherwise give a double slash.
        /// </summary>
        public static readonly string Base = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CZ_RELAY"))
            ? "https://relay.example/cz" : Environment.GetEnvironmentVariable("CZ_RELAY").TrimEnd('/');

        readonly App app;
        /// <summary>
        /// Job JSON is capped at 1 &lt;&lt; 20 = 1,048,576 characters. A longer body throws in
        /// Loop, which reports an error status and then backs off.
        /// </summary>
        readonly JavaScriptSerializer js = new JavaScriptSerializer();
        /// <summary>
        /// Volatile so the poll threads see Stop without delay. gen is bumped on every start and
        /// every stop, and each thread compares it with the value it captured.
        /// </summary>
        volatile bool on;
        int gen;
        /// <summary>
        /// Counts jobs whose reply reached the relay. It is raised only through
        /// Interlocked.Increment.
        /// </summary>
        public volatile int served;
        public volatile string status = "꺼짐";
        /// <summary>
        /// Set by both the probe and the poll loop whenever the relay answers at all.
        /// </summary>
        public DateTime lastOk = DateTime.MinValue;
        public Relay(App app) { this.app = app; js.MaxJsonLength = 1 << 20; }

        /// <summary>
        /// Base64url without padding. For example, 32 bytes give 44 Base64 characters ending in one
        /// '=', which leaves 43 characters once the padding is trimmed.
        /// </summary>
        public static string NewSecret(int bytes)
        {
            byte[] b = new byte[bytes];
            using (var r = System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(b);
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        // 중계 주소에 들어가는 표시(공개). 이것만으로는 들어오지 못하고 열쇠가 더 필요합니다.
        public static string NewId()
        {
            // 12 random bytes are written as 24 lowercase hex characters.
            byte[] b = new byte[12];
            using (var r = System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(b);
            var s = new StringBuilder(); foreach (var x in b) s.Append(x.ToString("x2"));
            return s.ToString();
        }

        /// <summary>
        /// Can be called any number of times. When relayOn is off it only stops. Id and secret are
        /// generated once, and config is saved only if one of them was created. If the threads are
        /// already on, it returns after that step, so repeated clicks never add more pollers.
        /// </summary>
        public void Apply()
        {
            if (!app.cfg.relayOn) { Stop(); return; }
            bool changed = false;
            if (string.IsNullOrEmpty(app.cfg.relayId)) { app.cfg.relayId = NewId(); changed = true; }
            if (string.IsNullOrEmpty(app.cfg.relaySecret)) { app.cfg.relaySecret = NewSecret(32); changed = true; }
            if (changed) app.cfg.Save();
            if (on) return;
            on = true;
            // The incremented value is captured by the probe and the loops. A later Stop or
            // restart makes g != gen, and the old threads then quit.
            int g = System.Threading.Interlocked.Increment(ref gen);
            status = "중계에 붙는 중…";
            // 처음에 한 번 중계를 두드려 보고, 그 결과를 바로 받아 보여 줍니다.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // The probe is an empty POST marked with X-CZ-Hello that waits at most 15 s and
                // ignores the body. Success updates status only if this start is still current,
                // and exceptions other than WebException are ignored.
                try
                {
                    var hello = Make(Base + "/pc/poll", "POST");
                    hello.ContentLength = 0; hello.Timeout = 15000;
                    hello.Headers["X-CZ-Hello"] = "1";
                    using (hello.GetResponse()) { }
                    if (!on || g != gen) return;
                    status = "바깥 연결됨"; lastOk = DateTime.Now;
                }
                catch (WebException we)
                {
                    // A 403 means the relay rejected the id/secret pair. Any other failure,
                    // including a timeout with no response, shows the reconnecting message.
                    var resp = we.Response as HttpWebResponse;
                    status = resp != null && resp.StatusCode == HttpStatusCode.Forbidden
                        ? "중계가 이 기기를 받지 않아요 (열쇠가 맞지 않음)" : "중계에 닿지 않아요 — 다시 붙는 중";
                }
                catch { }
            });
            // 동시에 기다는 수를 늘려, 한쪽이 답을 늦게 줘도 다른 쪽이 잇습니다.
            for (int i = 0; i < 4; i++) { var th = new System.Threading.Thread(delegate() { Loop(g); }); th.IsBackground = true; th.Name = "찾아줌-바깥" + i; th.Start(); }
        }
        public void Stop()
        {
            // Threads are not aborted. Each one notices the new generation only after its blocking
            // poll returns, up to 45 s later, and jobs already queued to Serve still run.
            on = false; System.Threading.Interlocked.Increment(ref gen);
            status = "꺼짐";
        }

        /// <summary>
        /// The public address a phone opens. The id alone does not grant entry, so the phone's key
        /// is added as ?k= by the caller.
        /// </summary>
        public string Url { get { return Base + "/d/" + app.cfg.relayId + "/"; } }

        /// <summary>
        /// Every relay request carries the id and the secret in headers. The per-host connection
        /// limit is raised to at least 64, because the .NET Framework default would otherwise
        /// serialize the four polls together with the concurrent body and reply transfers.
        /// </summary>
        HttpWebRequest Make(string url, string method)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.KeepAlive = true;
            req.UserAgent = "Garrario/" + App.Version;
            try { if (req.ServicePoint.ConnectionLimit < 64) req.ServicePoint.ConnectionLimit = 64; } catch { }
            req.Headers["X-CZ-Id"] = app.cfg.relayId;
            req.Headers["X-CZ-Secret"] = app.cfg.relaySecret;
            return req;
        }

        // pc/poll 이 200 을 줄 때만 요청을 처리하고, 그 밖에는 그대로 다시 기다립니다.
        void Loop(int g)
        {
            // Wait after a failure doubles up to 30 s: 1, 2, 4, 8, 16, 30, 30… seconds. Any
            // response that arrives resets it to 1 s.
            int backoff = 1000;
            while (on && g == gen)
            {
                try
                {
                    var req = Make(Base + "/pc/poll", "POST");
                    // The poll waits up to 45 s. A success code other than 200 leaves body null,
                    // and the loop polls again at once without sleeping.
                    req.ContentLength = 0; req.Timeout = 45000; req.ReadWriteTimeout = 45000;
                    string body = null;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        if (resp.StatusCode == HttpStatusCode.OK)
                            using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) body = rd.ReadToEnd();
                    }
                    lastOk = DateTime.Now; if (on && g == gen) status = "바깥 연결됨"; backoff = 1000;
                    // The generation is checked again after the blocking call, so a job that
                    // arrives just after Stop is dropped instead of served.
                    if (body == null || !on || g != gen) continue;
                    var job = js.Deserialize<Dictionary<string, object>>(body);
                    // The job is served on the thread pool so this thread can go straight back to
                    // polling.
                    System.Threading.ThreadPool.QueueUserWorkItem(delegate { Serve(job); });
                }
                catch (WebException we)
                {
                    var resp = we.Response as HttpWebResponse;
                    if (resp != null && resp.StatusCode == HttpStatusCode.Forbidden)
                    {
                        status = "중계가 이 기기를 받지 않아요 (열쇠가 맞지 않음)";
                        // Every rejected poll is logged, so a wrong key adds a log line on each
                        // retry.
                        app.Log("중계 거부 403");
                    }
                    else status = "중계에 닿지 않아요 — 다시 붙는 중 (" + we.Status + ")";
                    System.Threading.Thread.Sleep(backoff); backoff = Math.Min(backoff * 2, 30000);
                }
                catch (Exception ex) { status = "바깥 연결 오류: " + ex.Message; System.Threading.Thread.Sleep(backoff); backoff = Math.Min(backoff * 2, 30000); }
            }
        }

        void Serve(Dictionary<string, object> job)
        {
            // Jobs arrive as JSON with the keys rid, method, path, query, headers, ip and base.
            // Inside the try, a missing key throws and the job is only logged.
            try
            {
                string rid = Convert.ToString(job["rid"]);
                var r = new Net.Req { remote = true };
                r.method = Convert.ToString(job["method"]).ToUpperInvariant();
                string path = Convert.ToString(job["path"]);
                // A path with malformed percent escapes is kept as received rather than failing
                // the job.
                try { path = Uri.UnescapeDataString(path); } catch { }
                r.path = path;
                r.query = Convert.ToString(job["query"]);
                Net.Req.ParseQuery(r);
                var hs = job["headers"] as Dictionary<string, object>;
                // Relay headers overwrite any existing entry with the same name in r.h.
                if (hs != null) foreach (var kv in hs) r.h[kv.Key] = Convert.ToString(kv.Value);
                r.ip = "바깥:" + Convert.ToString(job["ip"]);           // 집 네트워크가 아님을 표시
                r.basePath = Convert.ToString(job["base"]);             // 휴대폰에서 들어온 주소 기준 경로
                // The request body is pulled from the relay only if the handler invokes bodyFn. It
                // allows 30 s to connect and a 10-minute read timeout for large uploads.
                r.bodyFn = delegate { var q = Make(Base + "/pc/body/" + rid, "GET"); q.Timeout = 30000; q.ReadWriteTimeout = 600000; return q.GetResponse().GetResponseStream(); };

                var reply = Make(Base + "/pc/reply/" + rid, "POST");
                reply.SendChunked = true;                               // 길이를 모른 채 흘려 보냅니다
                reply.AllowWriteStreamBuffering = false;                // 메모리에 쌓지 않고 곧바로 보냅니다
                reply.ContentType = "application/octet-stream";
                // The one-hour ReadWriteTimeout lets a long download stream through without being
                // cut off.
                reply.Timeout = 30000; reply.ReadWriteTimeout = 3600000;
                using (var o = reply.GetRequestStream())
                {
                    // Whatever HandleRemote writes to r.s goes straight to the relay as the reply
                    // body for this rid. Closing the stream at the end of the using finishes the
                    // chunked upload.
                    r.s = o;
                    app.net.HandleRemote(r);
                }
                // The relay's answer is read only after the stream is closed. Served is counted
                // only if that succeeds, and a failed reply is logged, not retried.
                using (reply.GetResponse()) { }
                System.Threading.Interlocked.Increment(ref served);
            }
            catch (Exception ex) { app.Log("바깥 요청 처리 실패: " + ex.Message); }
        }
    }

    // ── 연결 마법사 ───────────────────────────────────────────────────────────────
    // 세 칸으로 나뉩니다: 같은 와이파이 / 바깥에서 / 내 다른 기기.
    internal sealed class ConnectForm : Form
    {
        readonly App app;
        readonly TabControl tabs;
        PictureBox lanQr, outQr;
        Label lanAddr, lanWarn, outState, outHint;
        ListBox keys;
        Button outOn, newKey, cutKey;
        ListView devs;
        Button wake, unpair;
        Timer t;
        /// <summary>
        /// The last LAN address drawn as a QR, so the code is redrawn only when the address, port
        /// or PIN changes.
        /// </summary>
        string lastLan;
        /// <summary>
        /// Dialog width after DPI scaling. All horizontal layout is derived from it.
        /// </summary>
        int W;

        /// <summary>
        /// Opens on the same-Wi-Fi tab.
        /// </summary>
        public ConnectForm(App app) : this(app, 0) { }
        // 0 = 같은 와이파이, 1 = 바깥에서, 2 = 내 다른 기기
        public ConnectForm(App app, int startTab)
        {
            this.app = app;
            Text = "휴대폰·노트북 연결";
            Icon = app.AppIcon();
            BackColor = T.Bg; ForeColor = T.Fg; Font = T.Body;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            W = T.D(760);
            tabs = new TabControl(); tabs.Bounds = new Rectangle(T.D(12), T.D(12), W - T.D(24), T.D(470)); tabs.Padding = new Point(T.D(14), T.D(6));
            Controls.Add(tabs); T.ThemeTabs(tabs);
            // Call order decides tab order, and it must match the 0/1/2 meaning of startTab.
            BuildLan(); BuildOut(); BuildDevs();
            tabs.SelectedIndex = Math.Max(0, Math.Min(2, startTab));
            var close = new Button(); close.Text = "닫기"; MainForm.StyleBtn(close, true);
            close.Location = new Point(W - T.D(24) - close.Width, tabs.Bottom + T.D(12));
            close.DialogResult = DialogResult.OK;
            // Enter and Esc both press the close button, which ends the dialog with OK.
            Controls.Add(close); AcceptButton = close; CancelButton = close;
            ClientSize = new Size(W, close.Bottom + T.D(16));
            HandleCreated += delegate { T.DarkTitle(this); T.Paint(this); };
            // Runs once before the timer so the labels and QR codes are filled before the first
            // show. It needs every control from the three Build methods, including trustBtn and
            // winBtn.
            RefreshAll();
            t = new Timer(); t.Interval = 1500; t.Tick += delegate { RefreshAll(); }; t.Start();
            // The timer runs on the UI thread and is disposed together with the window.
            FormClosed += delegate { t.Stop(); t.Dispose(); };
        }

        TabPage Page(string title)
        {
            var p = new TabPage(title); p.BackColor = T.Bg; p.ForeColor = T.Fg;
            tabs.TabPages.Add(p); return p;
        }
        /// <summary>
        /// Fixed-size label, added to parent and returned so it can be updated later. UseMnemonic
        /// is off so an '&amp;' in text such as a device name shows literally.
        /// </summary>
        Label Lab(Control parent, string s, Font f, Color c, Rectangle r) { var l = new Label(); l.Text = s; l.Font = f; l.ForeColor = c; l.AutoSize = false; l.Bounds = r; l.UseMnemonic = false; parent.Controls.Add(l); return l; }

        void BuildLan()
        {
            var p = Page("같은 와이파이");
            int pad = T.D(18), top = T.D(18), qr = T.D(230);
            lanQr = new PictureBox(); lanQr.Bounds = new Rectangle(pad, top, qr, qr); lanQr.SizeMode = PictureBoxSizeMode.Zoom; lanQr.BackColor = Color.White; p.Controls.Add(lanQr);
            int rx = pad + qr + T.D(24), rw = tabs.Width - rx - T.D(30), ry = top;
            Lab(p, "휴대폰", T.Title, T.Fg, new Rectangle(rx, ry, rw, T.D(30))); ry += T.D(32);
            Lab(p, "휴대폰 카메라로 왼쪽 QR 을 찍으면 바로 열려요.\n휴대폰과 이 PC 가 같은 와이파이에 있어야 해요.\n열린 화면에서 ‘홈 화면에 추가’ 하면 앱처럼 써요.\n휴대폰 사진을 PC 로 보내는 ‘PC 로 보내기’ 도 있어요.", T.Body, T.Fg, new Rectangle(rx, ry, rw, T.D(92))); ry += T.D(96);
            Lab(p, "주소 (직접 칠 때)", T.Small, T.Sub, new Rectangle(rx, ry, rw, T.D(20))); ry += T.D(20);
            lanAddr = Lab(p, "", T.F(12f, true), T.Acc, new Rectangle(rx, ry, rw, T.D(28))); ry += T.D(30);
            Lab(p, "연결 암호", T.Small, T.Sub, new Rectangle(rx, ry, rw, T.D(20))); ry += T.D(20);
            // The PIN is read once when the window is built, so a change made while it is open is
            // not shown here.
            Lab(p, app.cfg.pin, T.Pin, T.Fg, new Rectangle(rx, ry, rw, T.D(50)));
            lanWarn = Lab(p, "", T.Body, T.Warn, new Rectangle(pad, top + qr + T.D(10), tabs.Width - pad * 2 - T.D(10), T.D(64)));

            int rowY = lanWarn.Bottom + T.D(4);
            trustBtn = new Button(); trustBtn.Text = "이 와이파이는 우리 집이에요 (허용)"; MainForm.StyleBtn(trustBtn, true); trustBtn.Size = new Size(T.D(270), T.D(36));
            trustBtn.Location = new Point(pad, rowY);
            // Marks every network currently blocked as trusted, skipping names already in the
            // list. It then saves, makes PublicNet recheck at once and redraws, and RefreshAll
            // hides the button afterwards.
            trustBtn.Click += delegate
            {
                foreach (string n in PublicNet.blockedNames) if (!app.cfg.trustedNets.Contains(n)) app.cfg.trustedNets.Add(n);
                app.cfg.Save(); PublicNet.RefreshNow(); RefreshAll();
            };
            winBtn = new Button(); winBtn.Text = "윈도우에서 ‘개인 네트워크’ 로 바꾸기"; MainForm.StyleBtn(winBtn, false); winBtn.Size = new Size(T.D(280), T.D(36));
            winBtn.Location = new Point(trustBtn.Right + T.D(10), rowY);
            winBtn.Click += delegate
            {
                // Opens the Windows network settings page, where the network type can be changed.
                // A failure to launch it is ignored.
                try { System.Diagnostics.Process.Start("ms-settings:network-status"); } catch { }
            };
            p.Controls.Add(trustBtn); p.Controls.Add(winBtn);
        }
        Button trustBtn, winBtn;

        void BuildOut()
        {
            var p = Page("바깥에서 (LTE·회사)");
            int pad = T.D(18), top = T.D(18), qr = T.D(210);
            outQr = new PictureBox(); outQr.Bounds = new Rectangle(pad, top, qr, qr); outQr.SizeMode = PictureBoxSizeMode.Zoom; outQr.BackColor = T.Soft; p.Controls.Add(outQr);
            int rx = pad + qr + T.D(24), rw = tabs.Width - rx - T.D(30), ry = top;
            Lab(p, "바깥에서도 휴대폰으로 찾기", T.Title, T.Fg, new Rectangle(rx, ry, rw, T.D(30))); ry += T.D(32);
            outHint = Lab(p, "", T.Body, T.Fg, new Rectangle(rx, ry, rw, T.D(110))); ry += T.D(112);
            outState = Lab(p, "", T.Small, T.Sub, new Rectangle(rx, ry, rw, T.D(22))); ry += T.D(26);
            outOn = new Button(); outOn.Text = "바깥 연결 켜기"; MainForm.StyleBtn(outOn, true); outOn.Size = new Size(T.D(170), T.D(36));
            outOn.Location = new Point(rx, ry);
            outOn.Click += delegate
            {
                // Flips relayOn, saves it, then calls Apply, which either starts the pollers or
                // stops them.
                app.cfg.relayOn = !app.cfg.relayOn; app.cfg.Save(); app.relay.Apply(); RefreshAll();
            };
            newKey = new Button(); newKey.Text = "새 휴대폰 연결 (QR)"; MainForm.StyleBtn(newKey, false); newKey.Size = new Size(T.D(190), T.D(36));
            newKey.Location = new Point(rx + T.D(180), ry);
            newKey.Click += delegate
            {
                // Each phone gets its own key, labelled with the current month-day and time. The
                // key appears only inside this QR, while the list below shows labels.
                string k = app.NewRemoteKey("휴대폰 " + DateTime.Now.ToString("MM-dd HH:mm"), null);
                string url = app.relay.Url + "?k=" + k;
                ShowOutQr(url);
                RefreshKeys();
            };
            p.Controls.Add(outOn); p.Controls.Add(newKey);

            int ky = top + qr + T.D(16);
            Lab(p, "연결된 휴대폰·기기 (끊으면 그 열쇠로는 다시 못 들어와요)", T.Small, T.Sub, new Rectangle(pad, ky, tabs.Width - pad * 2, T.D(20))); ky += T.D(22);
            keys = new ListBox(); keys.Bounds = new Rectangle(pad, ky, tabs.Width - pad * 2 - T.D(150), T.D(120)); keys.Font = T.Body; keys.IntegralHeight = false; p.Controls.Add(keys);
            cutKey = new Button(); cutKey.Text = "고른 것 끊기"; MainForm.StyleBtn(cutKey, false); cutKey.Size = new Size(T.D(130), T.D(36));
            cutKey.Location = new Point(keys.Right + T.D(10), ky);
            cutKey.Click += delegate
            {
                int i = keys.SelectedIndex;
                // The list rows are built in the same order as cfg.remoteKeys, so the selected
                // index also indexes that list. Field 0 of an entry is the key itself.
                if (i < 0 || i >= app.cfg.remoteKeys.Count) return;
                string key = app.cfg.remoteKeys[i].Split('\t')[0];
                if (MessageBox.Show(this, "‘" + keys.Items[i] + "’ 연결을 끊을까요?", "찾아줌", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                app.RemoveRemoteKey(key);
                // The QR is cleared because it may encode the key that was just removed.
                outQr.Image = null;
                RefreshKeys();
            };
            p.Controls.Add(cutKey);
        }

        void BuildDevs()
        {
            var p = Page("내 다른 기기");
            int pad = T.D(18), ty = T.D(16);
            Lab(p, "노트북·다른 PC 에도 찾아줌을 깔고 ⚙ 설정 → 연결의 ‘연결 암호’ 를 이 PC 와 같은 " + app.cfg.pin +
                " 로 맞추면 같은 와이파이에서 저절로 이어져요.\n두 기기 모두 ‘바깥 연결’ 을 켜 두면, 노트북을 들고 나가도 이 PC 에서 노트북 파일을 찾을 수 있어요(같은 와이파이에서 한 번 만나면 짝이 맺어져요).",
                T.Small, T.Sub, new Rectangle(pad, ty, tabs.Width - pad * 2 - T.D(10), T.D(72))); ty += T.D(78);
            devs = new ListView(); devs.View = View.Details; devs.FullRowSelect = true; devs.HideSelection = false;
            devs.Bounds = new Rectangle(pad, ty, tabs.Width - pad * 2 - T.D(10), T.D(250));
            devs.Columns.Add("기기", T.D(220)); devs.Columns.Add("상태", T.D(250)); devs.Columns.Add("주소", T.D(130)); devs.Columns.Add("바깥", T.D(60));
            devs.BackColor = T.Dark ? T.Soft : Color.White; devs.ForeColor = T.Fg;
            p.Controls.Add(devs); ty += T.D(258);
            wake = new Button(); wake.Text = "고른 기기 깨우기"; MainForm.StyleBtn(wake, false); wake.Size = new Size(T.D(170), T.D(36));
            wake.Location = new Point(pad, ty);
            wake.Click += delegate
            {
                if (devs.SelectedItems.Count == 0) return;
                var pr = devs.SelectedItems[0].Tag as Peer;
                // A row with no Peer tag, or a peer without a MAC that Wake accepts, gives the "no
                // wake information" message.
                bool ok = pr != null && Net.Wake(pr.mac);
                MessageBox.Show(this, ok ? "깨우기 신호를 보냈어요. 그 기기와 공유기에서 ‘Wake-on-LAN’ 이 켜져 있어야 깨어나요(1분쯤 걸려요)." : "이 기기는 깨우기 정보가 없어요. 한 번 켜진 상태에서 만나야 알 수 있어요.", "찾아줌");
            };
            unpair = new Button(); unpair.Text = "바깥 짝 끊기"; MainForm.StyleBtn(unpair, false); unpair.Size = new Size(T.D(150), T.D(36));
            unpair.Location = new Point(wake.Right + T.D(10), ty);
            unpair.Click += delegate
            {
                if (devs.SelectedItems.Count == 0) return;
                var pr = devs.SelectedItems[0].Tag as Peer;
                // Placeholder rows have no Tag, so clicking on one does nothing.
                if (pr != null) { app.net.Unpair(pr.id); RefreshDevs(); }
            };
            p.Controls.Add(wake); p.Controls.Add(unpair);
        }

        void ShowOutQr(string url)
        {
            // The new image is set before the old one is disposed. If drawing fails, the previous
            // QR stays.
            try { var old = outQr.Image; outQr.Image = Qr.Draw(url, T.D(210)); if (old != null) old.Dispose(); } catch { }
        }

        /// <summary>
        /// Entries are tab-separated: key, label, extra text. The key is never displayed, so
        /// "k\tPhone\tnote" shows as "Phone   ·   note" and a missing label shows "?". Selection is
        /// restored by index.
        /// </summary>
        void RefreshKeys()
        {
            keys.BeginUpdate();
            int sel = keys.SelectedIndex;
            keys.Items.Clear();
            foreach (string r in app.cfg.remoteKeys.ToArray())
            {
                var a = r.Split('\t');
                keys.Items.Add((a.Length > 1 ? a[1] : "?") + "   ·   " + (a.Length > 2 ? a[2] : ""));
            }
            if (sel >= 0 && sel < keys.Items.Count) keys.SelectedIndex = sel;
            keys.EndUpdate();
        }
        void RefreshDevs()
        {
            // The list is rebuilt on every tick, so the selection is remembered by peer id and
            // restored.
            var selPeer = devs.SelectedItems.Count > 0 ? devs.SelectedItems[0].Tag as Peer : null;
            string selId = selPeer != null ? selPeer.id : null;
            devs.BeginUpdate(); devs.Items.Clear();
            var shown = new HashSet<string>();
            foreach (var pe in app.net.All())
            {
                shown.Add(pe.id);
                // A peer counts as paired outside when a peerRelays entry starts with its id
                // followed by a tab.
                bool rmt = app.cfg.peerRelays.Exists(delegate(string r) { return r.StartsWith(pe.id + "\t"); });
                // Online and matching PIN shows the file count. Online with another PIN asks to
                // set this PC's PIN. Offline shows paired-outside or off.
                string stt = pe.online
                    ? (pe.match ? "✔ 연결됨 · 파일 " + pe.count.ToString("N0") + "개" : "연결 암호가 달라요 → 그 기기 암호를 " + app.cfg.pin + " 로")
                    : (rmt ? "밖에 있거나 꺼짐 — 바깥으로 찾기" : "꺼져 있음");
                // Fourth column shows paired, relay available on that device, or "-".
                var it = new ListViewItem(new string[] { pe.name, stt, pe.ip ?? "", rmt ? "짝" : (pe.relayOn ? "가능" : "-") });
                it.Tag = pe;
                devs.Items.Add(it);
                if (pe.id == selId) it.Selected = true;
            }
            // 방금은 못 찾았지만 바깥 짝이 있는 기기
            foreach (string r in app.cfg.peerRelays.ToArray())
            {
                var a = r.Split('\t');
                // Paired devices not found on the network still get a row. Entries with fewer than
                // four fields are skipped, and field 3 is the name.
                if (a.Length < 4 || shown.Contains(a[0])) continue;
                // This Peer has only an id and a name, so waking it always reports missing
                // information.
                var pe = new Peer { id = a[0], name = a[3] };
                var it = new ListViewItem(new string[] { a[3], "밖에 있음 — 바깥으로 찾기", "", "짝" });
                it.Tag = pe; devs.Items.Add(it);
            }
            if (devs.Items.Count == 0) devs.Items.Add(new ListViewItem(new string[] { "아직 찾은 기기가 없어요", "처음 켤 때 방화벽 창이 뜨면 ‘허용’", "", "" }));
            devs.EndUpdate();
        }

        void RefreshAll()
        {
            string ip = Net.MainIp();
            // No Wi-Fi is assumed only when some network is blocked and the main address fell back
            // to loopback.
            bool nowifi = PublicNet.AnyBlocked && ip == "127.0.0.1";
            string url = "http://" + ip + ":" + app.net.boundPort + "/";
            if (app.net.httpError != null)
            {
                lanAddr.Text = "연결이 꺼져 있어요 — " + app.net.httpError;
                lanAddr.ForeColor = T.Warn;
            }
            else { lanAddr.Text = url; lanAddr.ForeColor = T.Acc; }
            string lanUrl = url + "?k=" + app.cfg.pin;
            if (lanUrl != lastLan)
            {
                lastLan = lanUrl;
                try { var old = lanQr.Image; lanQr.Image = Qr.Draw(lanUrl, T.D(230)); if (old != null) old.Dispose(); } catch { }
            }
            bool blocked = PublicNet.AnyBlocked;
            // Warning priority: a blocked network first, then a network Windows marks public, then
            // no Wi-Fi at all.
            bool pubish = PublicNet.publicNames.Count > 0;
            if (blocked) lanWarn.Text = "윈도우가 지금 와이파이(" + string.Join(", ", PublicNet.blockedNames.ToArray()) + ")를 ‘공용’ 으로 알고 있어서 휴대폰 연결을 막아 두었어요. 집·회사 와이파이면 아래 단추를 눌러 주세요.";
            else if (pubish) lanWarn.Text = "윈도우가 이 와이파이를 ‘공용’ 으로 알고 있어서, 윈도우 방화벽이 휴대폰 연결을 막을 수 있어요. 안 열리면 오른쪽 단추로 ‘개인 네트워크’ 로 바꿔 주세요.";
            else lanWarn.Text = nowifi ? "와이파이에 연결돼 있지 않아요." : "";
            trustBtn.Visible = blocked;
            winBtn.Visible = blocked || pubish;
            // When trustBtn is hidden, winBtn moves into its place on the left.
            winBtn.Left = blocked ? trustBtn.Right + T.D(10) : trustBtn.Left;

            bool onR = app.cfg.relayOn;
            outOn.Text = onR ? "바깥 연결 끄기" : "바깥 연결 켜기";
            // The button is restyled as primary while the relay is off. Its size is set again
            // after each restyle so the layout holds.
            MainForm.StyleBtn(outOn, !onR); outOn.Size = new Size(T.D(170), T.D(36));
            newKey.Enabled = onR;
            outHint.Text = onR
                ? "‘새 휴대폰 연결’ 을 누르면 그 휴대폰 전용 QR 이 생겨요. 휴대폰 카메라로 찍으면 LTE·회사에서도 이 PC 파일을 찾고 열 수 있어요.\n열쇠는 휴대폰마다 따로라 잃어버리면 아래에서 그 휴대폰만 끊으면 돼요."
                : "켜면 relay.example 중계를 거쳐 밖에서도 휴대폰으로 이 PC 를 찾을 수 있어요. 주고받는 길은 암호화(https)되고, 이 PC 가 준 열쇠가 있는 휴대폰만 들어와요.\n이 PC 가 켜져 있어야 해요.";
            outState.Text = "상태: " + app.relayStatus();
            // Keys are rebuilt only when the count differs, so the selection is not reset on each
            // tick. newKey and cutKey refresh the list themselves.
            if (keys.Items.Count != app.cfg.remoteKeys.Count) RefreshKeys();
            RefreshDevs();
        }
    }
}
