/*
 * Long stress test: starts an indexer from the saved settings, then a background worker keeps
 * creating, renaming and deleting thousands of small files in a temp folder while the main thread
 * samples every 30 seconds. Each sample logs working set, managed memory, CPU share since the
 * previous sample, index counts, and how long a freshly written file takes to show up in search.
 * When the CZ_SOAKMIN minutes are up, the worker is stopped and its folder deleted, and the index
 * is polled until no test files are found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Garrario {
    // 오래 돌리는 시험: 만들기·지우기·바꾸기 일꾼과 함께 색인을 돌리며
    // 메모리·CPU·새 파일 반영 시간을 보고, 끝에 시험 폴더를 지운 뒤 색인에서도 빠지는지 봅니다.
    internal static class Soak {
        public static void Run(string logPath) {
            StringBuilder L = new StringBuilder();
            // Stamps each line with the time and rewrites the whole log, ignoring write errors, so
            // a usable log exists even if the run is cut short. The indexer, the worker and the
            // sampler write from their own threads, one at a time.
            Action<string> w = delegate(string s) { lock (L) { L.AppendLine(DateTime.Now.ToString("HH:mm:ss ") + s); try { File.WriteAllText(logPath, L.ToString(), Encoding.UTF8); } catch {} } };
            long peakMB = 0; double peakMS = 0; int missed = 0;
            int minutes = 15;
            // If CZ_SOAKMIN is set but isn't a number, TryParse leaves minutes at 0 and sampling
            // ends at once; if it is unset, 15 is used.
            int.TryParse(Environment.GetEnvironmentVariable("CZ_SOAKMIN") ?? "15", out minutes);
            // 일꾼이 파일을 만들고 지우는 시험 폴더
            string churn = Path.Combine(Path.GetTempPath(), "찾아줌_오래시험_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(churn);
            App app = new App();
            App.I = app;
            app.cfg = Settings.Load();
            app.cfg.contentOn = false;
            // Uses the index file in the current settings folder, not a temp copy.
            Indexer idx = new Indexer(Path.Combine(Settings.Dir, "index.bin"));
            idx.excludesFn = delegate { return new System.Collections.Generic.List<string>(Settings.DefaultExcludes); };
            idx.log = delegate(string s) { w("  [색인] " + s); };
            app.idx = idx;
            Store.Diag = delegate(string m) { w("!! " + m); };
            idx.Start();
            Stopwatch warm = Stopwatch.StartNew();
            // Waits up to 5 minutes for the first scan to finish, checking twice a second.
            while (!idx.ready || idx.scanning || idx.store == null) { if (warm.Elapsed.TotalMinutes >= 5) break; Thread.Sleep(500); }
            // With no list at all there is nothing to sample; the empty test folder goes at once.
            if (idx.store == null) { w("색인 준비 안 됨 " + warm.Elapsed.TotalSeconds.ToString("0") + "초"); idx.Stop(); Directory.Delete(churn, true); return; }
            w("색인 준비 " + warm.Elapsed.TotalSeconds.ToString("0") + "초, " + idx.store.count.ToString("N0") + "개");

            Process proc = Process.GetCurrentProcess();
            bool stop = false;
            // Written only by the worker thread; the sampler reads them just for logging.
            long made = 0, removed = 0, renamed = 0;
            // 만들기·지우기·바꾸기 일꾼
            Thread crew = new Thread(delegate() {
                Random rnd = new Random(7);
                int cycle = 0;
                while (!stop) {
                    cycle++;
                    string folder = Path.Combine(churn, "묶음" + cycle);
                    try {
                        Directory.CreateDirectory(folder);
                        for (int i = 0; i < 2000 && !stop; i++) {
                            string f = Path.Combine(folder, "폴더" + (i % 20));
                            Directory.CreateDirectory(f);
                            File.WriteAllText(Path.Combine(f, "파일_" + cycle + "_" + i + ".txt"), "x");
                            made++;
                        }
                        Thread.Sleep(2000);
                        // 셋에 하나쯤의 이름을 바꿔 봅니다
                        foreach (string f in Directory.GetFiles(folder, "*.txt", SearchOption.AllDirectories)) {
                            if (rnd.Next(3) == 0) { File.Move(f, f + ".bak"); renamed++; }
                        }
                        Thread.Sleep(2000);
                        // 두 바퀴 전 폴더를 지웁니다
                        if (cycle > 2) {
                            string old = Path.Combine(churn, "묶음" + (cycle - 2));
                            if (Directory.Exists(old)) { removed += Directory.GetFiles(old, "*", SearchOption.AllDirectories).Length; Directory.Delete(old, true); }
                        }
                    } catch (Exception e) { w("  일꾼 오류: " + e.Message); }
                    // The pause also runs after an error, so a failing cycle doesn't loop without
                    // a break.
                    Thread.Sleep(3000);
                }
            });
            // A background thread won't keep the process alive if the main thread exits.
            crew.IsBackground = true;
            crew.Start();

            // 확인자: 30초마다 메모리와 CPU를 봅니다
            DateTime begin = DateTime.Now;
            TimeSpan cpuBase = proc.TotalProcessorTime;
            DateTime cpuStarted = DateTime.Now;
            while ((DateTime.Now - begin).TotalMinutes < minutes) {
                Thread.Sleep(30000);
                proc.Refresh();
                DateTime sampleAt = DateTime.Now;
                TimeSpan cpuNow = proc.TotalProcessorTime;
                // Processor time over wall time, split across all cores: 3000 ms of CPU in a 30000
                // ms window on 4 cores gives 3000 / 30000 / 4 × 100 = 2.5%.
                double cpuPct = (cpuNow - cpuBase).TotalMilliseconds / (sampleAt - cpuStarted).TotalMilliseconds / Environment.ProcessorCount * 100;
                cpuBase = cpuNow; cpuStarted = sampleAt;
                // 새 파일이 검색에 나타나기까지 걸린 시간을 잽니다
                string path = Path.Combine(churn, "확인용_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
                Stopwatch sw = Stopwatch.StartNew();
                File.WriteAllText(path, "p");
                double ms = -1;
                // Polls every 50 ms for up to 20 seconds. The probe name is unique, so exactly one
                // hit means it is indexed, and ms stays -1 for a miss.
                while (sw.ElapsedMilliseconds < 20000) {
                    Snap s = idx.store.Snapshot();
                    Result r = Search.Run(s, Query.Parse(Path.GetFileNameWithoutExtension(path), "", 0, true), delegate { return false; }, null);
                    if (r != null && r.count == 1) { ms = sw.Elapsed.TotalMilliseconds; break; }
                    Thread.Sleep(50);
                }
                File.Delete(path);
                Snap snap = idx.store.Snapshot();
                // 흔한 글로 검색도 해 봅니다
                Result hot = Search.Run(snap, Query.Parse("파일_1_ !bak", "", 0, true), delegate { return false; }, null);
                long ws = proc.WorkingSet64 / 1048576;
                long mg = GC.GetTotalMemory(false) / 1048576;
                peakMB = Math.Max(peakMB, ws);
                if (ms > peakMS) peakMS = ms;
                if (ms < 0) missed++;
                w("메모리 " + ws + "MB(관리 " + mg + "MB) · CPU " + cpuPct.ToString("0.0") + "% · 항목 " + snap.count.ToString("N0") + " (지운 표시 " + idx.store.delCount.ToString("N0") + ") · 새 파일 반영 " + (ms < 0 ? "실패" : ms.ToString("0") + "ms") + " · 만든 " + made + " 바꾼 " + renamed + " 지운 " + removed + " · 첫 묶음 남은 " + (hot == null ? -1 : hot.count));
            }
            stop = true;
            // Gives the worker time to notice stop before its folder is deleted from under it.
            Thread.Sleep(1500);
            // 시험 폴더를 지웁니다(실패하면 몇 번 다시)
            for (int z = 0; z < 5 && Directory.Exists(churn); z++) {
                try { Directory.Delete(churn, true); }
                catch (Exception e) { w("  시험 폴더 지우기 실패(다시): " + e.Message); Thread.Sleep(1000); }
            }
            // 지운 뒤에는 색인에도 시험 파일이 남지 않아야 합니다
            Stopwatch gone = Stopwatch.StartNew();
            Snap after = null; Result afterR = null;
            // Polls every 500 ms for up to 20 seconds until a search for the shared file prefix
            // finds nothing.
            do {
                Thread.Sleep(500);
                after = idx.store.Snapshot();
                afterR = Search.Run(after, Query.Parse("파일_", "", 0, true), delegate { return false; }, null);
            } while (afterR != null && afterR.count > 0 && gone.ElapsedMilliseconds < 20000);
            w("시험 폴더 지운 뒤 " + gone.ElapsedMilliseconds + "ms 확인, 폴더 " + (Directory.Exists(churn) ? "남아 있음" : "없어짐"));
            if (afterR != null) {
                // Up to five leftover hits are resolved to full paths and checked on disk, which
                // tells a stale index entry apart from a file that really still exists.
                for (int n = 0; n < Math.Min(5, afterR.count); n++) {
                    string left = Store.FullPath(after, afterR.idx[n]);
                    w("  남은 것: " + left + " (실제로 " + (File.Exists(left) ? "있음" : "없음") + ")");
                }
            }
            w("끝: 시험 폴더 지운 뒤 남은 시험 파일 " + (afterR == null ? -1 : afterR.count) + "개 · 가장 큰 메모리 " + peakMB + "MB · 가장 늦은 반영 " + peakMS.ToString("0") + "ms · 반영 실패 " + missed + "번");
            idx.Stop();
        }
    }
}
