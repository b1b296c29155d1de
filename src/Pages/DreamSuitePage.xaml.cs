/*
 * Lists the user's desktop apps with install and update state, and runs a pre-call network and
 * device check. A scan runs on a background thread and fills the app list. Each row's button
 * launches the app, starts the shell's self-update, or opens a download page in the browser. The
 * call check also runs on a background thread and fills the summary and status chips. Each long
 * operation has a busy flag that keeps it from running twice at once, and Activate starts the
 * first scan only once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belrerex.SupportTool.Core;

namespace Belrerex.SupportTool.Pages
{
    /// <summary>
    /// DREAM Suite: My DREAM Apps installer/updater + Pre-Call Readiness
    /// (latency, jitter, speed, mic, speakers, camera).
    /// </summary>
    public partial class DreamSuitePage : UserControl
    {
        /// <summary>
        /// Lets Activate start the scan only the first time the page is shown; later scans come
        /// from the Refresh button.
        /// </summary>
        private bool _loadedOnce;
        /// <summary>
        /// Set on the UI thread before the first await and cleared in finally, so a second click
        /// during a scan or test returns at once.
        /// </summary>
        private bool _appsBusy;
        private bool _callBusy;

        /// <summary>Invoked so the shell can check the self-updater.</summary>
        public Action TriggerSelfUpdate;

        public DreamSuitePage()
        {
            InitializeComponent();
            // Applied here and again on every Activate, so the text picks up a language change
            // made while the page was hidden.
            ApplyLanguage();
        }

        public void Activate()
        {
            ApplyLanguage();
            // If a scan is already running, _loadedOnce stays false, so a later Activate can still
            // start the first scan.
            if (!_loadedOnce && !_appsBusy)
            {
                _loadedOnce = true;
                RefreshApps();
            }
        }

        public void ApplyLanguage()
        {
            SuiteEyebrow.Text = Strings.T("suite.eyebrow", "DREAM SUITE  ·  APPS & CALLS");
            SuiteTitle.Text = Strings.T("suite.title", "My DREAM Apps & Call Check");
            SuiteSub.Text = Strings.T("suite.sub", "Check installed versions of every DREAM desktop app, install or update in one click, and verify your mic, camera, and internet before a DREAM Meet or Remote Help call.");
            AppsHeading.Text = Strings.T("suite.apps.title", "My DREAM Apps");
            BtnRefreshApps.Content = Strings.T("suite.apps.refresh", "Refresh");
            CallHeading.Text = Strings.T("suite.call.title", "Pre-Call Speed, Mic & Camera Check");
            BtnCallTest.Content = Strings.T("suite.call.run", "Test Call Readiness");
        }

        // ---- My DREAM Apps ---------------------------------------------------------

        private async void RefreshApps()
        {
            // This method is async void, so any failure after the await has to be caught here; on
            // failure the previous list stays in place.
            if (_appsBusy) return;
            _appsBusy = true;
            BtnRefreshApps.IsEnabled = false;
            AppsBusy.Visibility = Visibility.Visible;
            try
            {
                // ScanApps runs on the thread pool, and the assignment after the await runs back
                // on the UI thread.
                AppsList.ItemsSource = await Task.Run(() => DreamSuite.ScanApps());
            }
            catch (Exception ex)
            {
                Log.Write("dream suite scan failed: " + ex.Message);
            }
            finally
            {
                AppsBusy.Visibility = Visibility.Collapsed;
                BtnRefreshApps.IsEnabled = true;
                _appsBusy = false;
            }
        }

        private void BtnRefreshApps_Click(object sender, RoutedEventArgs e) { RefreshApps(); }

        private void AppAction_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // The row's button carries its DreamAppItem in Tag; any other sender does nothing.
            var item = btn == null ? null : btn.Tag as DreamAppItem;
            if (item == null) return;

            if (item.Key == "support_tool")
            {
                // The self-update only runs when an update is flagged and the shell has set the
                // delegate; otherwise the current version is shown.
                if (item.IsUpdateAvailable && TriggerSelfUpdate != null)
                    TriggerSelfUpdate();
                else
                    Ui.Info(this, "You are already running the latest JalleRen (v" + AppInfo.Version + ").");
                return;
            }

            // Installed and current: just launch it.
            if (item.Installed && !item.IsUpdateAvailable && !string.IsNullOrEmpty(item.LocalExe) && File.Exists(item.LocalExe))
            {
                // If the start throws, the error is logged and the code goes on to open a download
                // page.
                try { Process.Start(new ProcessStartInfo(item.LocalExe) { UseShellExecute = true }); return; }
                catch (Exception ex) { Log.Write("launch app failed: " + ex.Message); }
            }

            // Not installed or out of date: get the installer.
            if (DreamSuite.IsTrustedUrl(item.DownloadUrl))
            {
                WinTools.OpenUrl(item.DownloadUrl);
            }
            else
            {
                WinTools.OpenUrl("https://belrerex.example/apps/");
            }
        }

        // ---- Pre-Call Readiness ----------------------------------------------------

        private async void BtnCallTest_Click(object sender, RoutedEventArgs e)
        {
            if (_callBusy) return;
            _callBusy = true;
            BtnCallTest.IsEnabled = false;
            CallBusy.Visibility = Visibility.Visible;
            CallSummary.Text = "Running latency, jitter, throughput, and device checks...";
            try
            {
                // CancellationToken.None means the test can't be cancelled once it starts; the
                // disabled button is the only guard.
                var r = await Task.Run(() => DreamSuite.RunCallReadiness(CancellationToken.None));
                CallSummary.Text = r.Summary;
                // "0" rounds to whole milliseconds, so 23.6 shows as "24"; "N1" keeps one decimal
                // with group separators, so 1234.56 shows as "1,234.6" in en-US.
                ChipLatency.Text = "Latency: " + r.AvgLatencyMs.ToString("0") + " ms";
                ChipJitter.Text = "Jitter: " + r.JitterMs.ToString("0") + " ms";
                ChipSpeed.Text = "Speed: " + r.SpeedMbps.ToString("N1") + " Mbps";
                ChipMic.Text = r.HasMic ? "Mic: Ready" : "Mic: Not found";
                ChipSpeaker.Text = r.HasSpeakers ? "Audio: Ready" : "Audio: Not found";
                ChipCam.Text = r.HasCamera ? "Camera: Ready" : "Camera: None / Virtual";
                // The chips are only made visible after a successful run; on failure only the
                // summary text changes.
                CallChips.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                CallSummary.Text = "Could not complete call readiness test: " + ex.Message;
            }
            finally
            {
                CallBusy.Visibility = Visibility.Collapsed;
                BtnCallTest.IsEnabled = true;
                _callBusy = false;
            }
        }

        private void BtnOpenMeet_Click(object sender, RoutedEventArgs e)
        {
            WinTools.OpenUrl("https://app.belrerex.example/meet");
        }

        private void BtnOpenRemoteHelp_Click(object sender, RoutedEventArgs e)
        {
            // The lookup may return null; a null or missing path, or a start that throws, falls
            // back to the apps page.
            var exe = DreamSuite.FindRemoteHelpExe();
            if (exe != null && File.Exists(exe))
            {
                try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); return; }
                catch { }
            }
            WinTools.OpenUrl("https://belrerex.example/apps/");
        }
    }
}
