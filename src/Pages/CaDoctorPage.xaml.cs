/*
 * Runs the CA Doctor checks on a background thread and shows the results. Two repair buttons
 * restart emSigner and flush the Windows DNS cache. All three button handlers share the _busy
 * flag, so only one operation runs at a time. Each handler sets the flag on entry and clears it in
 * a finally block. Activate starts the first scan on its own the first time the page is shown, and
 * ApplyLanguage refreshes the localized labels at construction and on each activation.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belrerex.SupportTool.Core;

namespace Belrerex.SupportTool.Pages
{
    public partial class CaDoctorPage : UserControl
    {
        /// <summary>
        /// Set once the automatic first scan has started, so later activations do not run it again.
        /// </summary>
        private bool _loadedOnce;
        private bool _busy;
        /// <summary>
        /// Replaced on every scan; the previous instance is disposed when the next scan begins.
        /// </summary>
        private CancellationTokenSource _cts;

        public CaDoctorPage()
        {
            InitializeComponent();
            ApplyLanguage();
        }

        public void Activate()
        {
            ApplyLanguage();
            // Passing null sender and args works because the handler reads neither. If a job is
            // still busy, _loadedOnce stays false, so a later Activate tries the scan again.
            if (!_loadedOnce && !_busy) { _loadedOnce = true; BtnRunCaDoctor_Click(null, null); }
        }

        public void ApplyLanguage()
        {
            CaEyebrow.Text = Strings.T("ca.eyebrow", "CA OFFICE  ·  TALLY & TAX DOCTOR");
            CaTitle.Text = Strings.T("ca.title", "CA, Tally & DSC Doctor");
            CaSub.Text = Strings.T("ca.sub", "Read-only check of Tally Port 9000, OneDrive lock risk, backup freshness, USB DSC / emSigner, and GST / Income Tax / MCA / TRACES portals. Never modifies accounting files.");
            BtnRunCaDoctor.Content = Strings.T("ca.btn.run", "Run CA Doctor");
            BtnRestartEmSigner.Content = Strings.T("ca.btn.emsigner", "Restart emSigner");
            BtnFlushPortalDns.Content = Strings.T("ca.btn.dns", "Flush Portal DNS");
        }

        private async void BtnRunCaDoctor_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _busy = true;
            // Any exception from disposing the old source is swallowed, so a new scan can always
            // start.
            if (_cts != null)
            {
                try { _cts.Dispose(); }
                catch { }
            }
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            BtnRunCaDoctor.IsEnabled = false;
            BusyPanel.Visibility = Visibility.Visible;
            ActionStatus.Visibility = Visibility.Collapsed;
            CaHeroTitle.Text = "Inspecting Tally, DSC & portals...";
            CaHeroText.Text = "This takes a few seconds.";

            try
            {
                // RunAll runs on the thread pool. Its progress callback hands each message to the
                // dispatcher, because BusyText may only be changed on the UI thread.
                CaDoctorReport report = await Task.Run(() => CaDoctor.RunAll(msg =>
                {
                    Dispatcher.BeginInvoke(new Action(() => BusyText.Text = msg));
                }, ct));

                // Sort keys are FAIL 0, WARN 1 and anything else 2, so failures list first.
                // OrderBy is stable, so items keep RunAll's order within each group.
                ChecksList.ItemsSource = report.Checks.OrderBy(c => c.Status == "FAIL" ? 0 : c.Status == "WARN" ? 1 : 2).ToList();
                ResultsCard.Visibility = Visibility.Visible;

                int fails = report.Checks.Count(c => c.Status == "FAIL");
                int warns = report.Checks.Count(c => c.Status == "WARN");
                // Any failure wins over warnings. For example, 0 fails and 2 warns gives "Ready,
                // with 2 advisory note(s)".
                CaHeroTitle.Text = fails > 0 ? "Action needed for Tally / DSC" : warns > 0 ? "Ready, with " + warns + " advisory note(s)" : "Tally, DSC & portals look healthy";
                CaHeroText.Text = "Checked at " + report.CheckedAt.ToString("HH:mm") + "  ·  " + report.Checks.Count + " items inspected";
            }
            catch (Exception ex)
            {
                Log.Write("ca doctor ui failed: " + ex);
                CaHeroTitle.Text = "CA Doctor could not finish";
                CaHeroText.Text = ex.Message;
            }
            finally
            {
                BusyPanel.Visibility = Visibility.Collapsed;
                BtnRunCaDoctor.IsEnabled = true;
                // Cleared in finally so a thrown scan still unlocks the page for the other
                // buttons.
                _busy = false;
            }
        }

        private async void BtnRestartEmSigner_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _busy = true;
            BtnRestartEmSigner.IsEnabled = false;
            BusyPanel.Visibility = Visibility.Visible;
            BusyText.Text = "Restarting emSigner...";

            try
            {
                string result = await Task.Run(() => CaDoctor.RestartEmSigner());
                // A null return counts as success: the default message is shown and true is
                // passed. Any returned string is shown instead, with false.
                Ui.Say(ActionStatus, result ?? "emSigner was restarted. Wait 5 seconds, then try your GST / IT portal DSC signing again.", result == null);
            }
            finally
            {
                BusyPanel.Visibility = Visibility.Collapsed;
                BtnRestartEmSigner.IsEnabled = true;
                _busy = false;
            }
        }

        private async void BtnFlushPortalDns_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _busy = true;
            BtnFlushPortalDns.IsEnabled = false;
            BusyPanel.Visibility = Visibility.Visible;
            BusyText.Text = "Refreshing DNS for tax portals...";

            try
            {
                ToolOutput result = await Task.Run(() => WinTools.FlushDns(CancellationToken.None));
                // Exit code 0 counts as success and shows a fixed message. Any other code shows
                // the tool's own output text instead.
                Ui.Say(ActionStatus, result.ExitCode == 0 ? "Windows DNS cache refreshed for gst.gov.in, incometax.gov.in & Belrerex." : result.Text, result.ExitCode == 0);
            }
            finally
            {
                BusyPanel.Visibility = Visibility.Collapsed;
                BtnFlushPortalDns.IsEnabled = true;
                _busy = false;
            }
        }
    }
}
