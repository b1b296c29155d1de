/*
 * Measures and cleans the targets that Cleaner builds. Activate builds the target list once, binds
 * it to the Rows list, saves the ticked keys whenever a tick changes, and shows the admin banner
 * when a target needs rights this process lacks. Every activation then measures again. Measure and
 * BtnClean_Click share the _busy flag through SetBusy, so while one of them runs the other returns
 * at once instead of waiting. Scans and cleans run on the thread pool one target at a time, and
 * their results are written back to the target objects after each await, on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belrerex.SupportTool.Core;

namespace Belrerex.SupportTool.Pages
{
    /// <summary>Safe clean-up: every target measured when the page opens, the ticked ones cleaned on request.</summary>
    public partial class CleanPage : UserControl
    {
        /// <summary>
        /// Null until the first Activate, then kept, so later activations measure the same objects
        /// again and keep their ticks.
        /// </summary>
        private List<CleanTarget> _targets;
        /// <summary>
        /// Set while a measure or clean runs; both of them check it and return at once instead of
        /// queuing.
        /// </summary>
        private bool _busy;

        public CleanPage() { InitializeComponent(); }

        public void Activate()
        {
            if (_targets == null)
            {
                _targets = Cleaner.BuildTargets();
                // The ticks are remembered for next time (clean.selected, which BuildTargets reads).
                foreach (var t in _targets)
                    t.PropertyChanged += (s, e) =>
                    {
                        // Every tick or untick saves the whole selection again. For example,
                        // ticked targets with keys a and c save "a,c". Changes to other properties
                        // are ignored.
                        if (e.PropertyName == "Selected")
                            Settings.Set("clean.selected", string.Join(",", _targets.Where(x => x.Selected).Select(x => x.Key)));
                    };
                Rows.ItemsSource = _targets;
                // Shown if at least one target needs admin rights and the process is not running
                // as admin; this is decided only when the list is first built.
                AdminBanner.Visibility = _targets.Any(t => t.NeedsAdmin && !AppInfo.IsAdmin) ? Visibility.Visible : Visibility.Collapsed;
            }
            // Runs on every activation, the first one included, so sizes show what changed while
            // the page was away.
            Measure();
        }

        private void SetBusy(bool on)
        {
            _busy = on;
            Busy.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            BtnClean.IsEnabled = !on;
            // Rows is disabled too, so ticks cannot change while the work runs.
            Rows.IsEnabled = !on;
        }

        private async void Measure()
        {
            if (_busy) return;
            SetBusy(true);
            try
            {
                // Targets that are not Available keep their old SizeBytes. A scan that throws ends
                // the whole loop: the catch logs it, and the targets after it are left unmeasured.
                foreach (var t in _targets.Where(x => x.Available))
                {
                    var target = t;
                    // The token is None, so nothing on this page can cancel a scan.
                    target.SizeBytes = await Task.Run(() => Cleaner.Scan(target, CancellationToken.None));
                }
            }
            catch (Exception ex) { Log.Write("clean page: measure failed: " + ex.Message); }
            finally { SetBusy(false); }
        }

        private async void BtnClean_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // The ticked targets are copied here, so the loop below works on a fixed list.
            var chosen = _targets.Where(t => t.Selected).ToList();
            if (chosen.Count == 0) { Ui.Info(this, "Tick what you want cleaned first."); return; }
            // Only the Recycle Bin asks for an extra confirmation. Declining it cancels the whole
            // clean, not only the bin.
            var bin = chosen.FirstOrDefault(t => t.IsRecycleBin);
            if (bin != null && !Ui.Confirm(this, "Empty the Recycle Bin? " + bin.Warning + ": the files in it are removed for good."))
                return;

            SetBusy(true);
            // A running total of freed bytes; a target that throws adds nothing to it.
            long freed = 0;
            try
            {
                foreach (var t in chosen)
                {
                    var target = t;
                    // Active marks the row that is being worked on. It is cleared below after
                    // success and after failure, because the catch does not rethrow.
                    target.Active = true;
                    target.State = "Cleaning...";
                    try
                    {
                        CleanStats stats = await Task.Run(() => Cleaner.Clean(target, CancellationToken.None));
                        freed += stats.Freed;
                        target.State = "Freed " + Files.Size(stats.Freed)
                            + (stats.Skipped > 0 ? "; " + stats.Skipped + " item(s) in use were left alone." : ".");
                        // Scanned again after cleaning, so the row shows what is left, such as
                        // skipped items that were in use.
                        target.SizeBytes = await Task.Run(() => Cleaner.Scan(target, CancellationToken.None));
                    }
                    catch (Exception ex)
                    {
                        // A failure is shown on its own row and logged, and the loop goes on to
                        // the next target.
                        target.State = "Could not clean: " + ex.Message;
                        Log.Write("clean page: " + target.Key + " failed: " + ex.Message);
                    }
                    target.Active = false;
                }
                // The total counts only targets that finished; failed targets show their error on
                // their own rows.
                Ui.Say(Message, "Done. " + Files.Size(freed) + " freed.", true);
            }
            finally { SetBusy(false); }
        }

        private void BtnElevate_Click(object sender, RoutedEventArgs e) { Ui.OfferElevate(this, "clean"); }
    }
}
