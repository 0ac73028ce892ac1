/*
 * Measures resource use at rest, without windows (--usetest LOG). It starts what --serve starts
 * (the index, the network with automatic discovery on, and the content index) on the CZ_DATA
 * folder, then every 10 seconds for one minute logs the working set, managed memory, the CPU share
 * since the previous sample and the thread count. The log is rewritten after every line, as Soak
 * does, so a run that is cut short still leaves one. At the end the network and the index stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Garrario {
    // 가만히 켜 둘 때 얼마나 쓰는지 — 창 없이 1분 동안 10초마다 적는다.
    internal static class Usage {
        public static void Run(string logPath) {
            StringBuilder L = new StringBuilder();
            Action<string> w = delegate(string s) { L.AppendLine(DateTime.Now.ToString("HH:mm:ss ") + s); try { File.WriteAllText(logPath, L.ToString(), Encoding.UTF8); } catch {} };
            var a = new App(); App.I = a; a.Init();
            a.idx.Start(); a.net.Start(); a.content.Start();
            w("시작: 색인·연결·내용 색인 (" + Settings.Dir + ")");
            Process proc = Process.GetCurrentProcess();
            TimeSpan cpu0 = proc.TotalProcessorTime; Stopwatch sw = Stopwatch.StartNew(); double t0 = 0;
            for (int i = 1; i <= 6; i++) {
                Thread.Sleep(10000);
                proc.Refresh();
                TimeSpan cpu = proc.TotalProcessorTime; double t = sw.Elapsed.TotalSeconds;
                // 지난 표본 이후 CPU 시간 ÷ (흐른 시간 × 코어 수)
                double share = (cpu - cpu0).TotalSeconds / Math.Max(0.001, (t - t0) * Environment.ProcessorCount) * 100;
                cpu0 = cpu; t0 = t;
                var st = a.idx.store;
                w(string.Format("{0,3}초  메모리 {1:N0}MB  관리 메모리 {2:N0}MB  CPU {3:0.0}%  스레드 {4}  색인 {5:N0}개 ({6})",
                    (int)t, proc.WorkingSet64 >> 20, GC.GetTotalMemory(false) >> 20, share, proc.Threads.Count,
                    st == null ? 0 : st.count, a.idx.phase));
            }
            a.net.Stop(); a.idx.Stop();
            w("끝");
        }
    }
}
