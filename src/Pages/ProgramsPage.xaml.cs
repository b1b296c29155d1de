/*
 * Lists installed programs with a text filter and guides the user through removing one. The list
 * loads on a worker thread the first time the page is activated, is kept whole in _all, and is
 * filtered into the grid as the search text changes. A removal is confirmed first, then the
 * program's own uninstaller is started, and the page checks every two seconds for up to twenty
 * minutes until the program is gone or the user stops waiting. After that it shows any leftovers
 * and reloads the list; _waiting allows only one removal at a time.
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
    public partial class ProgramsPage : UserControl
    {
        /// <summary>
        /// Unfiltered result of the last load; ApplyFilter reads it and Reload replaces it.
        /// </summary>
        private List<InstalledProgram> _all = new List<InstalledProgram>();
        /// <summary>
        /// A new source is made for each removal; Stop waiting cancels it to end the polling loop.
        /// </summary>
        private CancellationTokenSource _waitCts;
        /// <summary>
        /// _loaded also keeps search typing from filtering before the first load; _waiting stays
        /// true from confirmation until polling ends.
        /// </summary>
        private bool _loaded, _waiting;

        public ProgramsPage() { InitializeComponent(); }

        public void Activate()
        {
            // Only the first activation loads the list; after that it is refreshed only after a
            // successful removal.
            if (!_loaded) { _loaded = true; Reload(); }
        }

        /// <summary>
        /// Because this is async void, failures are caught here; the busy indicator is hidden in
        /// finally even when listing fails.
        /// </summary>
        private async void Reload()
        {
            Busy.Visibility = Visibility.Visible;
            try
            {
                _all = await Task.Run(() => Programs.List());
                ApplyFilter();
            }
            catch (Exception ex)
            {
                Log.Write("programs list failed: " + ex);
                Show("The list of programs could not be read: " + ex.Message, false);
            }
            finally { Busy.Visibility = Visibility.Collapsed; }
        }

        private void ApplyFilter()
        {
            // Null text counts as empty, and an empty query shows every program along with the
            // hint.
            var q = (Search.Text ?? "").Trim();
            SearchHint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Case-insensitive substring match on name or publisher, with a null publisher treated
            // as empty, so "soft" matches a publisher containing "Soft".
            var shown = q.Length == 0 ? _all
                : _all.Where(p => p.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || (p.Publisher ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            Rows.ItemsSource = shown;
            // For example, two programs with sizes give "2 programs" plus the formatted total; the
            // size part is left out when the total is 0.
            long total = shown.Sum(p => p.SizeBytes);
            Count.Text = shown.Count + " program" + (shown.Count == 1 ? "" : "s")
                + (total > 0 ? "  ·  " + Files.Size(total) : "");
        }

        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loaded) ApplyFilter();
        }

        private void Show(string text, bool good)
        {
            StatusCard.Visibility = Visibility.Visible;
            StatusText.Text = text;
            StatusText.Foreground = Ui.B(good ? "Ink" : "Bad");
        }

        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its program as DataContext; anything else is ignored.
            var p = ((FrameworkElement)sender).DataContext as InstalledProgram;
            if (p == null) return;
            if (_waiting)
            {
                Ui.Info(this, "Another program is still being removed. Finish that one first, or press Stop waiting.");
                return;
            }
            string warn = "Remove \"" + p.Name + "\" from this computer?\n\nIts own uninstaller will open. Follow its steps to finish.";
            if (p.Caution != "") warn = "Careful: " + p.Caution + ".\n\n" + warn;
            if (p.Name.IndexOf("tally", StringComparison.OrdinalIgnoreCase) >= 0)
                warn += "\n\nRemoving Tally does not delete your company data, but take a Tally backup first to be safe.";
            if (!Ui.Confirm(this, warn)) return;

            // Clears leftovers shown for an earlier removal.
            Leftovers.ItemsSource = null;
            LeftoverTitle.Visibility = Visibility.Collapsed;
            // Set before the uninstaller starts, so a second Remove meanwhile is refused too.
            _waiting = true;
            string err = await Task.Run(() => Programs.StartUninstall(p));
            // StartUninstall returns null on success or a message to show; the flag is cleared so
            // the user can try again.
            if (err != null)
            {
                _waiting = false;
                Show(err, false);
                return;
            }

            _waitCts = new CancellationTokenSource();
            var ct = _waitCts.Token;
            Show("The uninstaller for \"" + p.Name + "\" has opened. Finish its steps; this page updates by itself.", true);
            Waiting.Visibility = Visibility.Visible;
            BtnStopWaiting.Visibility = Visibility.Visible;

            bool gone = false;
            try
            {
                // give the user up to 20 minutes to complete the wizard
                var until = DateTime.UtcNow.AddMinutes(20);
                while (DateTime.UtcNow < until && !ct.IsCancellationRequested)
                {
                    // A Stop waiting press is noticed at the next check, up to two seconds later.
                    await Task.Delay(2000);
                    if (!await Task.Run(() => Programs.StillInstalled(p)))
                    {
                        gone = true;
                        break;
                    }
                }
            }
            catch (Exception ex) { Log.Write("programs wait failed: " + ex.Message); }
            finally
            {
                // Runs even if a check throws, so the page never stays stuck refusing removals.
                _waiting = false;
                Waiting.Visibility = Visibility.Collapsed;
                BtnStopWaiting.Visibility = Visibility.Collapsed;
            }

            // Covers timeout, Stop waiting and a failed check alike.
            if (!gone)
            {
                Show("\"" + p.Name + "\" is still installed. If you cancelled its uninstaller, nothing was changed.", true);
                return;
            }

            Log.Write("programs: removed " + p.Name);
            var left = await Task.Run(() => Programs.FindLeftovers(p, null));
            Show("\"" + p.Name + "\" was removed." + (left.Count == 0 ? " Nothing was left behind." : ""), true);
            // Replaces the "Ink" brush that Show set with the success colour.
            StatusText.Foreground = Ui.B("Good");
            if (left.Count > 0)
            {
                LeftoverTitle.Visibility = Visibility.Visible;
                Leftovers.ItemsSource = left;
            }
            // Refreshes the list so the removed program drops out.
            Reload();
        }

        private void BtnStopWaiting_Click(object sender, RoutedEventArgs e)
        {
            if (_waitCts != null) _waitCts.Cancel();
        }

        private void OpenLeftover_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the folder path; a non-string Tag does nothing.
            if (((FrameworkElement)sender).Tag is string path)
                WinTools.OpenFolder(path);
        }
    }
}
