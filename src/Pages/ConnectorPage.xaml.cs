/*
 * Shows the connector's status and runs its backup, reset and restore through ConnectorOps.
 * RefreshStatus reads the status on a worker thread and fills the two text blocks; it runs on each
 * Activate and after every action. Each action passes a step to Run, which uses the _busy flag to
 * stop overlapping steps, disables all three buttons, runs the step off the UI thread and shows
 * either the step's returned text or its exception message. Reset and restore both stop the
 * connector first and throw if it does not close, so nothing is backed up, reset or restored in
 * that case.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belrerex.SupportTool.Core;

namespace Belrerex.SupportTool.Pages
{
    /// <summary>The connector's status, its backup, a guarded reset and restoring the last backup.</summary>
    public partial class ConnectorPage : UserControl
    {
        /// <summary>
        /// Held by Run for the whole step. The reset and restore handlers also check it before
        /// asking the user anything, so no dialog opens while a step runs.
        /// </summary>
        private bool _busy;

        public ConnectorPage() { InitializeComponent(); }

        public void Activate() { RefreshStatus(); }

        private async void RefreshStatus()
        {
            // The status is read on a worker thread, and the text blocks are written after the
            // await, back on the UI thread.
            ConnectorStatus st = await Task.Run(() => ConnectorOps.GetStatus());
            if (!st.Installed)
            {
                StatusTitle.Text = "The connector is not set up for this Windows user.";
                // The detail text is cleared, so no older status stays on screen.
                StatusDetail.Text = "";
                return;
            }
            // For example, a running, paired connector with node label Desk-2 shows: Running  ·
            // Paired as "Desk-2". An empty or blank label leaves out the "as" part.
            StatusTitle.Text = (st.Running ? "Running" : "Not running") + "  ·  "
                + (st.Paired ? "Paired" + (string.IsNullOrWhiteSpace(st.NodeLabel) ? "" : " as \"" + st.NodeLabel + "\"") : "Not paired");
            // Version and PairedOn fall back only when they are null; ActiveCompany also falls
            // back to "-" when it is empty or whitespace.
            StatusDetail.Text = "Version: " + (st.Version ?? "unknown")
                + "\nPaired on: " + (st.PairedOn ?? "-")
                + "\nActive company: " + (string.IsNullOrWhiteSpace(st.ActiveCompany) ? "-" : st.ActiveCompany);
        }

        /// <summary>Runs one step off the UI thread; its answer is shown, or its error.</summary>
        private async void Run(Func<string> step)
        {
            if (_busy) return;
            _busy = true;
            BtnBackup.IsEnabled = BtnRestore.IsEnabled = BtnReset.IsEnabled = false;
            Busy.Visibility = Visibility.Visible;
            // The old message is hidden so a stale answer is not shown while the new step runs.
            Message.Visibility = Visibility.Collapsed;
            try
            {
                // The step's return value is the success text. Any exception goes to the catch and
                // its message is shown instead, including the InvalidOperationException that reset
                // and restore throw when the connector does not stop.
                Ui.Say(Message, await Task.Run(step), true);
            }
            catch (Exception ex)
            {
                Log.Write("connector page: " + ex.Message);
                Ui.Say(Message, ex.Message, false);
            }
            finally
            {
                _busy = false;
                BtnBackup.IsEnabled = BtnRestore.IsEnabled = BtnReset.IsEnabled = true;
                Busy.Visibility = Visibility.Collapsed;
                // The status is read again after every step, whether it worked or failed, because
                // any step may have changed the running or pairing state.
                RefreshStatus();
            }
        }

        private void BtnBackup_Click(object sender, RoutedEventArgs e)
        {
            // The text that Backup returns is appended to the message. In the reset step, the same
            // call's result is reported as the backup's location.
            Run(() => "Backup saved and checked: " + ConnectorOps.Backup());
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // If AskTyped returns false, nothing is stopped or changed.
            if (!Ui.AskTyped(this, "Reset the connector",
                "This closes the connector and removes its pairing, so it has to sign in again from scratch. " +
                "A checked backup is taken first, and Restore brings it back.\n\nType RESET to continue.", "RESET", "Reset")) return;
            Run(() =>
            {
                // The order matters: stop, then back up, then reset. The backup is taken from a
                // closed connector and exists before anything is removed, and if Backup throws,
                // Reset is never reached.
                if (!ConnectorOps.Stop()) throw new InvalidOperationException("The connector did not close, so nothing was reset. Restart the computer and try again.");
                string zip = ConnectorOps.Backup();
                ResetResult r = ConnectorOps.Reset();
                // Items that could not be removed are listed but do not fail the step. For
                // example, Removed 3 with two failures gives "(3 item(s) removed)" followed by
                // "Not removed: x, y.".
                return "The connector was reset (" + r.Removed + " item(s) removed). Its backup is at " + zip + ". Open the connector and sign in again."
                    + (r.Failed.Count > 0 ? " Not removed: " + string.Join(", ", r.Failed) + "." : "");
            });
        }

        private void BtnRestore_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Null means there is no backup. The path shown in the confirmation is the one
            // captured for the step, so the backup the user confirmed is the one restored.
            string zip = ConnectorOps.LastBackup();
            if (zip == null) { Ui.Info(this, "There is no backup yet. Use Back up first."); return; }
            if (!Ui.Confirm(this, "Put back the connector's pairing from this backup?\n\n" + zip)) return;
            Run(() =>
            {
                if (!ConnectorOps.Stop()) throw new InvalidOperationException("The connector did not close, so nothing was restored. Restart the computer and try again.");
                ConnectorOps.Restore(zip);
                // Restore does not start the connector, so the message sends the user to the Fix
                // page for that.
                return "The pairing was restored. Use 'Start connector' on the Fix page.";
            });
        }
    }
}
