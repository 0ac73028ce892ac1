/*
 * The built-in modes as their user runs them: the built program with its switch under Mono (or
 * directly on Windows), in a fresh CZ_DATA folder, with broadcasts kept on this machine. Each test
 * reads the mode's own log: every check passes but the ones that need a Windows host (the .lnk
 * and Recent-folder checks of --uitest, the WMI check of --nettest), or the mode left its
 * pictures, samples or answers. One more checks that a settings file that cannot be read is kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace Garrario.Tests
{
    [Collection("stubs")]
    public class ModeTests : IDisposable
    {
        readonly Stubs fx;
        readonly string tmp = Path.Combine(Path.GetTempPath(), "czmode_" + Guid.NewGuid().ToString("N").Substring(0, 6));
        public ModeTests(Stubs fx) { this.fx = fx; Directory.CreateDirectory(tmp); }
        public void Dispose() { try { Directory.Delete(tmp, true); } catch { } }

        // 프로그램을 스위치와 함께 켜고 끝날 때까지 기다린다 (CZ_DATA 는 이 시험의 폴더).
        Process Start(string args, params string[] env)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Garrario.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            var si = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + args) { UseShellExecute = false, WorkingDirectory = tmp };
            si.EnvironmentVariables["MONO_IOMAP"] = "all";
            si.EnvironmentVariables["CZ_BROADCAST"] = "127.0.0.1";
            si.EnvironmentVariables["CZ_DATA"] = Path.Combine(tmp, "data");
            si.EnvironmentVariables["CZ_RELAY"] = fx.relay;
            si.EnvironmentVariables["CZ_UPDATE"] = fx.feed;
            for (int i = 0; i + 1 < env.Length; i += 2) si.EnvironmentVariables[env[i]] = env[i + 1];
            return Process.Start(si);
        }
        string Run(string sw, int minutes, params string[] env)
        {
            string log = Path.Combine(tmp, sw + ".txt");
            using (var p = Start("--" + sw + " \"" + log + "\"", env))
                if (!p.WaitForExit(minutes * 60000)) { p.Kill(); Assert.Fail(sw + " 가 끝나지 않음"); }
            Assert.True(File.Exists(log), sw + " 기록 없음");
            return File.ReadAllText(log);
        }
        // 합계 줄이 있고, 실패는 윈도우 PC 에서만 되는 것뿐
        static void AllPass(string log, params string[] hostBound)
        {
            Assert.Contains("합계 통과", log);
            var bad = log.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("실패")).Where(l => !hostBound.Any(h => l.StartsWith("실패 " + h))).ToList();
            Assert.True(bad.Count == 0, string.Join("\n", bad) + "\n---\n" + log);
        }

        [Fact] public void SelfTest() { AllPass(Run("selftest", 5)); }
        [Fact] public void UiTest() { AllPass(Run("uitest", 8), "바로 가기 대상 읽기", "최근에 연 파일 recent:", "이 PC 의 실제 최근 항목 읽기"); }
        [Fact] public void NetTest() { AllPass(Run("nettest", 5), "공용 네트워크 알아보기"); }

        [Fact]
        public void UpdTest()
        {
            string home = Path.Combine(tmp, "home"); Directory.CreateDirectory(home);
            File.WriteAllText(Path.Combine(home, "run.ps1"), "# 옛 판");
            AllPass(Run("updtest", 3, "CZ_TESTHOME", home));
        }

        [Fact]
        public void Shot()
        {
            string dir = Path.Combine(tmp, "shots");
            using (var p = Start("--shot \"" + dir + "\"")) Assert.True(p.WaitForExit(8 * 60000));
            Assert.Equal(14, Directory.GetFiles(dir, "*.png").Length);
        }

        [Fact]
        public void Serve()
        {
            // 미리 둔 설정 파일의 포트·암호·내용 폴더로 켜져서 검색에 답하고, 검색이 준 경로의 파일을 내주고,
            // 내용 폴더의 글을 찾아야 한다. 감시할 수 없는 "/" 는 한 번만 훑는다 (드라이브 더함 없음).
            int port; { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
            string docs = Path.Combine(tmp, "docs"); Directory.CreateDirectory(docs);
            File.WriteAllText(Path.Combine(docs, "메모.txt"), "코끼리 예산");
            Directory.CreateDirectory(Path.Combine(tmp, "data"));
            File.WriteAllText(Path.Combine(tmp, "data", "settings.json"), "{\"port\":" + port + ",\"pin\":\"246810\",\"web\":true,\"publicBlock\":false,\"contentDirs\":["
                + new JavaScriptSerializer().Serialize(docs) + "]}");
            string api = "http://127.0.0.1:" + port + "/api/", body = null, file = null;
            Func<string, string> get = u => { var r = NetTests.Http("GET", api + u, NetTests.Pin("246810")); return r.code == 200 ? r.Text : null; };
            using (var p = Start("--serve 25"))
            {
                var sw = Stopwatch.StartNew();
                while ((body == null || file == null) && sw.Elapsed.TotalSeconds < 24)
                {
                    string b = get("search?q=Garrario&all=0"), c = get("search?all=0&c=1&q=" + Uri.EscapeDataString("코끼리"));
                    if (b != null && b.Contains("Garrario.exe")) body = b;
                    var it = c == null ? null : ((ArrayList)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(c)["items"])
                        .Cast<Dictionary<string, object>>().Select(Item.FromJson).FirstOrDefault(x => x.n == "메모.txt");
                    if (it != null) file = get("file?p=" + Uri.EscapeDataString(it.Full));
                    Thread.Sleep(500);
                }
                Assert.True(p.WaitForExit(60000));
            }
            Assert.NotNull(body);
            Assert.Equal("코끼리 예산", file);
            Assert.DoesNotContain("드라이브 더함", File.ReadAllText(Path.Combine(tmp, "data", "log.txt")));
        }

        [Fact]
        public void UnreadableSettingsFileIsKept()
        {
            // 값이 틀린 설정 파일은 새 설정을 저장하기 전에 settings.json.bad 로 남는다.
            Settings.Dir = Path.Combine(tmp, "data"); Directory.CreateDirectory(Settings.Dir);
            string f = Path.Combine(Settings.Dir, "settings.json"), text = "{\"id\":\"abcd\",\"port\":\"여덟\",\"firstRunDone\":true}";
            File.WriteAllText(f, text);
            Settings.Load().Save();
            Assert.Equal(text, File.ReadAllText(f + ".bad"));
        }

        [Fact]
        public void Soak()
        {
            string log = Run("soak", 5, "CZ_SOAKMIN", "1");
            Assert.Contains("메모리 ", log);
            Assert.Contains("끝: 시험 폴더 지운 뒤", log);
        }

        [Fact]
        public void Bench()
        {
            string log = Run("bench", 6);
            Assert.Contains("검색 [readme]", log);
            Assert.Contains("목록 불러오기", log);
        }

        [Fact]
        public void UseTest()
        {
            var lines = Run("usetest", 4).Split('\n');
            Assert.Equal(6, lines.Count(l => l.Contains("메모리") && l.Contains("CPU") && l.Contains("스레드")));
            Assert.EndsWith("끝", lines.Last(l => l.Trim().Length > 0).Trim());
        }
    }
}
