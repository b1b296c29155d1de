/*
 * Runs the connection check through HealthRunner and shows its verdict and the list of checks. It
 * then lets the user apply the safe fixes or send the report, both based on the last finished
 * result. _last holds that result and _busy guards all three actions, and SetBusy keeps the fix
 * and send buttons off until a check has finished. Each long step runs on a worker thread, and the
 * check's progress text is passed back to the UI thread through the Dispatcher. Labels come from
 * Strings.T with an English fallback and are applied again on each activation and after each
 * check.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belrerex.SupportTool.Core;

namespace Belrerex.SupportTool.Pages
{
    /// <summary>The connection check: the verdict first, then every check, with safe fixes and sending the report.</summary>
    public partial class HealthPage : UserControl
    {
        /// <summary>
        /// Null until a check finishes; a check that throws leaves the previous result in place.
        /// </summary>
        private HealthResult _last;
        private bool _busy;

        public HealthPage()
        {
            InitializeComponent();
            ApplyLanguage();
        }

        public void Activate()
        {
            ApplyLanguage();
        }

        public void ApplyLanguage()
        {
            HealthTitle.Text = Strings.T("health.title", "Connection check");
            HealthSub.Text = Strings.T("health.sub", "One click checks the Belrerex connection, Tally, the internet, Remote Help and DREAM Meet.");
            // Once a result exists, the button reads as "Check again".
            BtnCheck.Content = _last == null ? Strings.T("health.btn.check", "Check now") : Strings.T("health.btn.check_again", "Check again");
            BtnAutoFix.Content = Strings.T("health.btn.autofix", "Fix safe problems");
            BtnSend.Content = Strings.T("health.btn.send", "Send report");
            BtnOpenFolder.Content = Strings.T("health.btn.open_folder", "Open reports folder");
        }

        private void SetBusy(bool on, string text)
        {
            _busy = on;
            BusyPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            BusyText.Text = text;
            BtnCheck.IsEnabled = !on;
            // Fixing and sending need a finished check.
            BtnAutoFix.IsEnabled = BtnSend.IsEnabled = !on && _last != null;
        }

        private void BtnCheck_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            Message.Visibility = Visibility.Collapsed;
            // Not awaited: RunCheck catches and reports its own errors, so the click handler
            // returns at once.
            RunCheck();
        }

        private async Task RunCheck()
        {
            // RunCheck does not test _busy itself; its callers do that before calling it.
            SetBusy(true, "Starting the check...");
            try
            {
                // Progress comes from the worker thread, so it is passed to the UI thread.
                var r = await Task.Run(() => HealthRunner.Run(msg => Dispatcher.BeginInvoke(new Action(() => BusyText.Text = msg))));
                _last = r;
                Verdict.Text = r.Verdict;
                // A FAIL level uses the Bad brush and OK uses Good; any other level uses Ink.
                Verdict.Foreground = Ui.B(r.Level == "FAIL" ? "Bad" : r.Level == "OK" ? "Good" : "Ink");
                ChecksList.ItemsSource = r.Checks;
                ResultCard.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                Log.Write("health page: check failed: " + ex);
                Ui.Say(Message, "The check could not finish: " + ex.Message, false);
            }
            finally
            {
                SetBusy(false, "");
                // Applied again so the check button changes to its "again" label once _last is
                // set.
                ApplyLanguage();
            }
        }

        private async void BtnAutoFix_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _last == null) return;
            SetBusy(true, "Fixing what is safe to fix...");
            // The result is captured, so the fixes use the check the user saw, even though
            // RunCheck replaces _last afterwards.
            var last = _last;
            try
            {
                var lines = await Task.Run(() => HealthRunner.AutoFixSafe(last, CancellationToken.None));
                // The busy state is cleared before RunCheck, which sets it again with its own
                // text. The fix lines are shown only after the fresh check has finished.
                SetBusy(false, "");
                // A fresh check shows what the fixes changed.
                await RunCheck();
                Ui.Say(Message, lines.Count == 0 ? "Nothing needed a fix that is safe to make automatically." : string.Join("\n", lines), true);
            }
            catch (Exception ex)
            {
                // Reached when AutoFixSafe throws. The SetBusy call after it was skipped, so the
                // busy state is cleared here.
                SetBusy(false, "");
                Ui.Say(Message, "The fixes could not finish: " + ex.Message, false);
            }
        }

        private async void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _last == null) return;
            SetBusy(true, "Sending the report to Belrerex support...");
            var last = _last;
            try
            {
                SendResult res = await Task.Run(() => HealthRunner.Send(last));
                // The shown text and its success flag both come from the SendResult.
                Ui.Say(Message, res.Message, res.Ok);
            }
            finally { SetBusy(false, ""); }
        }

        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // The folder is created first so it can be opened before any report exists. If
            // creating it fails, the error is ignored and opening is tried anyway.
            try { Directory.CreateDirectory(AppPaths.ReportsDir); } catch { }
            WinTools.OpenFolder(AppPaths.ReportsDir);
        }
    }
}
