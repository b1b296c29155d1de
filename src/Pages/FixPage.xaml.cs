/*
 * Offers three fixes, each sent through Run. Run uses the _busy flag to ignore a second click,
 * disables all three buttons, runs the fix on a worker thread and shows its answer. A fix returns
 * null when it worked, so Run shows the caller's success text. Any other string is shown as a
 * failure, and an exception's message is logged and shown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belrerex.SupportTool.Core;

namespace Belrerex.SupportTool.Pages
{
    /// <summary>Start or restart the connector, and refresh the computer's internet address cache.</summary>
    public partial class FixPage : UserControl
    {
        /// <summary>
        /// Set only inside Run, so a second click while a fix is running is ignored.
        /// </summary>
        private bool _busy;

        public FixPage() { InitializeComponent(); }

        /// <summary>
        /// Nothing is loaded or refreshed when the page is shown.
        /// </summary>
        public void Activate() { }

        /// <summary>Runs one fix off the UI thread and shows its answer: null means it worked.</summary>
        private async void Run(Func<string> fix, string done)
        {
            if (_busy) return;
            _busy = true;
            BtnStart.IsEnabled = BtnRestart.IsEnabled = BtnDns.IsEnabled = false;
            Busy.Visibility = Visibility.Visible;
            Message.Visibility = Visibility.Collapsed;
            try
            {
                string err = await Task.Run(fix);
                // For example, a null answer shows done as success, while a returned text such as
                // "The connector did not close..." is shown as a failure.
                Ui.Say(Message, err ?? done, err == null);
            }
            catch (Exception ex)
            {
                Log.Write("fix page: " + ex.Message);
                Ui.Say(Message, ex.Message, false);
            }
            finally
            {
                _busy = false;
                BtnStart.IsEnabled = BtnRestart.IsEnabled = BtnDns.IsEnabled = true;
                Busy.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            Run(ConnectorOps.Start, "The connector is running.");
        }

        private void BtnRestart_Click(object sender, RoutedEventArgs e)
        {
            // Start is tried only when Stop reports that the connector closed; otherwise the
            // failure text is returned without starting.
            Run(() => ConnectorOps.Stop() ? ConnectorOps.Start()
                    : "The connector did not close. Restart the computer instead.",
                "The connector was restarted and is running.");
        }

        private void BtnDns_Click(object sender, RoutedEventArgs e)
        {
            Run(() =>
            {
                ToolOutput o = WinTools.FlushDns(CancellationToken.None);
                // An exit code of zero counts as success; any other code is shown together with
                // the tool's output text.
                return o.ExitCode == 0 ? null : "The internet address could not be refreshed: " + o.Text;
            }, "The internet address was refreshed. Run the connection check again.");
        }
    }
}
