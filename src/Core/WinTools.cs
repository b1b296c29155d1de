/*
 * Runs Windows command-line tools without a window and opens links and folders through the shell.
 * Run starts a process with both output streams feeding one buffer, polls until the process exits,
 * the deadline passes or a cancel arrives, and kills it in the last two cases. FlushDns calls Run
 * with a 20-second limit. The open helpers log failures instead of throwing, and Bindable lets
 * data rows tell bound views about changes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Belrerex.SupportTool.Core
{
    /// <summary>Windows' own tools, run hidden, and the shell.</summary>
    public static class WinTools
    {
        /// <summary>Runs a program hidden and collects what it prints; stops it after timeoutSeconds or on cancel.</summary>
        public static ToolOutput Run(string exe, string args, int timeoutSeconds, string workingDir, CancellationToken ct)
        {
            // Never throws: if the process cannot start, Text holds just the exception message.
            // ExitCode is set only for a process that ended by itself, not one that was killed or
            // cancelled.
            var o = new ToolOutput();
            try
            {
                var psi = new ProcessStartInfo(exe, args ?? "")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = workingDir ?? ""
                };
                var text = new StringBuilder();
                using (var p = new Process { StartInfo = psi })
                {
                    // Output and error lines arrive on other threads, so appends are locked, and
                    // the two streams mix in the order their lines arrive.
                    DataReceivedEventHandler take = (s, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
                    p.OutputDataReceived += take;
                    p.ErrorDataReceived += take;
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
                    // Polls every 200 ms so a cancel is noticed well before the timeout. On a
                    // cancel TimedOut stays false, which tells the two kinds of stop apart.
                    while (!p.WaitForExit(200))
                    {
                        if (DateTime.UtcNow < until && !ct.IsCancellationRequested) continue;
                        o.TimedOut = !ct.IsCancellationRequested;
                        try { p.Kill(); } catch { }
                        break;
                    }
                    // After a kill, waits up to 5 s. The parameterless WaitForExit then lets the
                    // asynchronous readers finish before the text is taken.
                    if (p.WaitForExit(5000)) { p.WaitForExit(); if (!o.TimedOut && !ct.IsCancellationRequested) o.ExitCode = p.ExitCode; }
                }
                lock (text) o.Text = text.ToString().Trim();
                // For example, a timed-out flush ends its text with "ipconfig.exe did not finish
                // within 20 s."
                if (o.TimedOut) o.Text = (o.Text + Environment.NewLine + exe + " did not finish within " + timeoutSeconds + " s.").Trim();
            }
            catch (Exception ex) { o.Text = ex.Message; }
            return o;
        }

        public static ToolOutput FlushDns(CancellationToken ct)
        {
            ToolOutput o = Run("ipconfig.exe", "/flushdns", 20, null, ct);
            Log.Write("flushdns: exit " + o.ExitCode);
            return o;
        }

        public static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Write("open url failed: " + ex.Message); }
        }

        public static void OpenFolder(string path)
        {
            // The path is quoted so a folder name with spaces reaches Explorer as one argument.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true }); }
            catch (Exception ex) { Log.Write("open folder failed: " + ex.Message); }
        }
    }

    /// <summary>Base of the rows the pages bind to: tells the view when a property changed.</summary>
    public abstract class Bindable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Raise(string name)
        {
            // Copying the handler first means a subscriber removed on another thread between the
            // check and the call cannot make the call hit null.
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }
}
