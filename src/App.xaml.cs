/*
 * Starts the WPF application. Two command-line switches, --selftest and --health, end the process
 * with an exit code before any window appears. Otherwise it installs handlers that log crashes and
 * claims a named per-session mutex so only one instance runs. If the mutex is taken, it brings the
 * other instance's window forward and exits. The static mutex is shared with two public methods
 * that let other code drop the single-instance claim and take it back later.
 */
using System;
using System.Windows;
using Belrerex.SupportTool.Core;
using System.Threading;
using System.Runtime.InteropServices;

namespace Belrerex.SupportTool
{
    public partial class App : Application
    {
        /// <summary>
        /// Holds the owned single-instance mutex, or null when it was released or never acquired.
        /// </summary>
        static Mutex _single;

        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int c);

        protected override void OnStartup(StartupEventArgs e)
        {
            AppPaths.Init(e.Args);
            string st = AppPaths.Arg(e.Args, "--selftest");
            // The self-test result becomes the process exit code, and the UI is never built.
            if (st != null) { Shutdown(SelfTest.Run(st)); return; }
            string hp = AppPaths.Arg(e.Args, "--health");
            if (hp != null)
            {
                var hr = HealthRunner.Run(null);
                // Copies the health report to the requested path, overwriting any file there. If
                // the copy fails, the error text is written there instead, so the path always ends
                // up holding something.
                try { System.IO.File.Copy(hr.ReportPath, hp, true); }
                catch (Exception ex) { System.IO.File.WriteAllText(hp, "report failed: " + ex.Message); }
                // Exit code 2 signals at least one failed check; 0 means all passed.
                Shutdown(hr.Fails > 0 ? 2 : 0); return;
            }
            // Last-chance guards: keep the wizard alive and log the details.
            DispatcherUnhandledException += (s, a) =>
            {
                Log.Write("CRASH (ui): " + a.Exception);
                MessageBox.Show("Something went wrong inside the Support Tool. Nothing on this computer was changed by the error.\n\n"
                    + a.Exception.Message + "\n\nThe details were saved for support.",
                    "JalleRen", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Marking the exception handled keeps the dispatcher running instead of ending the
                // app.
                a.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (s, a) => Log.Write("CRASH: " + a.ExceptionObject);

            // Single instance. When a start page was requested, retry for ~3 s,
            // then surface the running instance and exit cleanly.
            bool created = false;
            // Makes up to 10 attempts 300 ms apart only when a start page was requested; otherwise
            // it stops after the first failed attempt.
            for (int i = 0; i < 10 && !created; i++)
            {
                _single = new Mutex(true, @"Local\JalleRen.SingleInstance", out created);
                if (!created)
                {
                    _single.Dispose(); _single = null;
                    if (AppPaths.StartPage == null) break;
                    Thread.Sleep(300);
                }
            }
            if (!created)
            {
                try {
                    using (var me = System.Diagnostics.Process.GetCurrentProcess())
                    {
                        foreach (var p in System.Diagnostics.Process.GetProcessesByName(me.ProcessName))
                            try { if (p.Id != me.Id && p.MainWindowHandle != IntPtr.Zero) { ShowWindow(p.MainWindowHandle, 9); SetForegroundWindow(p.MainWindowHandle); } }
                            finally { p.Dispose(); }
                    }
                } catch { }
                Shutdown(0); return;
            }
            Log.Write("start v" + AppInfo.Version + " admin=" + AppInfo.IsAdmin + " sandbox=" + AppPaths.IsSandbox);
            base.OnStartup(e);
            new MainWindow().Show();
        }

        public static void ReleaseSingleInstance()
        {
            try { if (_single != null) { _single.ReleaseMutex(); _single.Dispose(); _single = null; } }
            catch { }
        }

        public static void ReacquireSingleInstance()
        {
            try
            {
                if (_single != null) return;
                bool created;
                Mutex candidate = new Mutex(true, @"Local\JalleRen.SingleInstance", out created);
                // If another process already holds the mutex, the candidate is discarded and
                // _single stays null.
                if (created) _single = candidate; else candidate.Dispose(); // another instance grabbed it; carry on without
            }
            catch { }
        }
    }
}
