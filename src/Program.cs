/*
 * Entry point. It reads the command-line switches; most of them run a test or benchmark mode with
 * its own data folder and return. Otherwise it sets the networking defaults and the data folder,
 * then starts the tray application. A session-local mutex allows one instance: a second launch
 * only signals a named event, and a thread in the first instance turns that signal into bringing
 * its window forward. When the form closes, indexing and networking stop and the index is saved.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Garrario
{
    internal static class Program
    {
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

        [STAThread]
        public static void Main(string[] args)
        {
            string test = null;
            bool tray = false;
            // Switches are read in order, and a mode switch returns at once, so any switch after
            // it is ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--tray") tray = true;
                // Waits up to 20 seconds for the given process to exit, so the old instance is
                // gone before this one continues. A bad id or a process that has already ended is
                // ignored.
                if (args[i] == "--after" && i + 1 < args.Length)
                {
                    int ppid; if (int.TryParse(args[++i], out ppid))
                    {
                        try { Process.GetProcessById(ppid).WaitForExit(20000); } catch { }
                    }
                }
                if (args[i] == "--selftest" && i + 1 < args.Length) test = args[++i];
                if (args[i] == "--serve" && i + 1 < args.Length) // 테스트용: 화면 없이 켜서 잠시 있음
                {
                    int sec = int.Parse(args[++i]);
                    // These modes take the folder only from CZ_DATA, with no fallback. If it is
                    // unset, CreateDirectory throws.
                    Settings.Dir = Environment.GetEnvironmentVariable("CZ_DATA");
                    Directory.CreateDirectory(Settings.Dir);
                    var a = new App(); App.I = a; a.Init();
                    a.idx.Start(); a.net.Start(); a.content.Start();
                    System.Threading.Thread.Sleep(sec * 1000);
                    a.net.Stop(); a.idx.Stop();
                    return;
                }
                if (args[i] == "--soak" && i + 1 < args.Length)
                {
                    Settings.Dir = Environment.GetEnvironmentVariable("CZ_DATA");
                    Directory.CreateDirectory(Settings.Dir);
                    Soak.Run(args[++i]);
                    return;
                }
                if (args[i] == "--updtest" && i + 1 < args.Length) { NetTest.Upd(args[++i]); return; }
                if (args[i] == "--nettest" && i + 1 < args.Length)
                {
                    // The network and UI tests use the temp folder instead.
                    Settings.Dir = Path.GetTempPath();
                    NetTest.Run(args[++i]); return;
                }
                if (args[i] == "--uitest" && i + 1 < args.Length)
                {
                    Settings.Dir = Path.GetTempPath();
                    try { SetProcessDPIAware(); } catch { }
                    Application.EnableVisualStyles();
                    UiTest.Run(args[++i]); return;
                }
                if (args[i] == "--shot" && i + 1 < args.Length)
                {
                    Settings.Dir = Environment.GetEnvironmentVariable("CZ_DATA");
                    Directory.CreateDirectory(Settings.Dir);
                    try { SetProcessDPIAware(); } catch { }
                    Application.EnableVisualStyles();
                    SelfTest.Shots(args[++i]); return;
                }
                if (args[i] == "--usetest" && i + 1 < args.Length)
                {
                    Settings.Dir = Environment.GetEnvironmentVariable("CZ_DATA");
                    Directory.CreateDirectory(Settings.Dir);
                    Usage.Run(args[++i]); return;
                }
                if (args[i] == "--bench" && i + 1 < args.Length)
                {
                    Settings.Dir = Environment.GetEnvironmentVariable("CZ_DATA");
                    Directory.CreateDirectory(Settings.Dir);
                    SelfTest.Bench(args[++i]); return;
                }
            }
            // OR-ing keeps the protocols already enabled and adds TLS 1.2, which .NET Framework
            // 4.5 does not enable by default.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            ServicePointManager.DefaultConnectionLimit = 64; // 다른 PC에 동시에 요청할 수 있도록 (기본값은 PC당 2개 → 여러 대에 보낼 때 겹치지 않고 줄을 섬)
            // Request bodies are sent at once instead of waiting for a 100 Continue reply first.
            ServicePointManager.Expect100Continue = false;

            // CZ_DATA overrides the data folder. When it is empty or missing, a folder under local
            // application data is used.
            Settings.Dir = Environment.GetEnvironmentVariable("CZ_DATA");
            if (string.IsNullOrEmpty(Settings.Dir))
                Settings.Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "찾아줌");
            Directory.CreateDirectory(Settings.Dir);

            // A self-test runs after the data folder is set but before the single-instance check,
            // so it can run beside a live instance.
            if (test != null) { SelfTest.Run(test); return; }

            bool created;
            // The Local prefix scopes the mutex and the event to the current session. created is
            // false when another instance there already owns the mutex.
            var mu = new Mutex(true, @"Local\Garrario.App", out created);
            var showEv = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Garrario.Show");
            if (!created)
            {
                if (!tray) showEv.Set(); // 이미 켜져 있으면 앞으로 가져옴
                return;
            }
            // The finally block releases the mutex however the application ends.
            try
            {
                try { SetProcessDPIAware(); } catch { }
                Application.EnableVisualStyles();
                try { Application.SetCompatibleTextRenderingDefault(false); } catch { }

                var app = new App();
                App.I = app;
                app.home = Environment.GetEnvironmentVariable("CZ_HOME") ?? "";
                app.launcher = Environment.GetEnvironmentVariable("CZ_LAUNCHER") ?? "";
                app.Init();
                T.ApplyTheme(app.cfg.theme); // 폼을 만들기 전에
                Application.ThreadException += delegate (object s, ThreadExceptionEventArgs e) { app.Log("화면 오류: " + e.Exception); };
                AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e) { app.Log("오류: " + e.ExceptionObject); };
                app.ApplyAutostart();
                if (tray) app.idx.bootDelaySec = 90;
                app.idx.Start();
                app.net.Start();
                app.relay.Apply();
                app.updater.Start();
                app.content.Start();
                Updater.Register(app.home, App.Version);

                var form = new MainForm(app, tray);
                app.form = form;

                // 이미 켜져 있는 창이 앞으로 나오게 (런처)
                var th = new Thread(delegate ()
                {
                    // The event is auto-reset, so each Set wakes this loop exactly once.
                    // BeginInvoke runs ShowFront on the UI thread, and failures, such as a form
                    // that is already disposed, are ignored.
                    while (true)
                    {
                        showEv.WaitOne();
                        try { form.BeginInvoke((Action)form.ShowFront); } catch { }
                    }
                });
                th.IsBackground = true; th.Start();

                // Blocks until the main form closes. Shutdown then stops the indexer and the
                // network and saves the index.
                Application.Run(form);

                app.idx.Stop();
                app.net.Stop();
                app.idx.SaveNow(null);
            }
            finally { mu.ReleaseMutex(); }
        }
    }
}
