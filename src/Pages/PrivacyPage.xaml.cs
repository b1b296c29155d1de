/*
 * Lists per-browser privacy items built from the user's local and roaming folders, measures their
 * disk size in the background, and clears the ticked ones. Each item raises PropertyChanged, and
 * the page uses that to keep the ticked total current. SetBusy locks the buttons and rows while
 * measuring or clearing, so the selection can't change mid-run. Clearing stops if a browser that
 * owns a chosen item is running, then asks for confirmation. It then clears the items one at a
 * time, unticks each one and measures it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belrerex.SupportTool.Core;

namespace Belrerex.SupportTool.Pages
{
    public partial class PrivacyPage : UserControl
    {
        /// <summary>
        /// Ensures the list is built and the change handlers are attached only once, so the
        /// handlers are never attached twice.
        /// </summary>
        private bool _loaded;
        private bool _busy;
        private List<PrivacyItem> _items = new List<PrivacyItem>();

        public PrivacyPage()
        {
            InitializeComponent();
        }

        public void Activate()
        {
            if (_loaded) return;
            _loaded = true;
            _items = Privacy.Build(AppPaths.UserLocal, AppPaths.UserRoaming);
            foreach (var i in _items)
            {
                i.PropertyChanged += (s, e) =>
                {
                    // Each size set by Measure, and each tick, recalculates the total, so the
                    // figure grows while measuring runs.
                    if (e.PropertyName == "Selected" || e.PropertyName == "SizeBytes") UpdateTotal();
                };
            }
            Rows.ItemsSource = _items;
            // With no items, the empty notice shows and both buttons stay disabled; Measure then
            // loops over nothing.
            Empty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            BtnClear.IsEnabled = BtnMeasure.IsEnabled = _items.Count > 0;

            Measure();
        }

        private void SetBusy(bool on)
        {
            _busy = on;
            Busy.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // The buttons come back only when the page is idle and there is at least one item.
            BtnClear.IsEnabled = BtnMeasure.IsEnabled = !on && _items.Count > 0;
            Rows.IsEnabled = !on;
        }

        private void UpdateTotal()
        {
            var sel = _items.Where(i => i.Selected).ToList();
            Total.Foreground = Ui.B("Ink");
            Total.Text = sel.Count == 0
                ? "Nothing is ticked"
                : sel.Count + " item" + (sel.Count == 1 ? "" : "s") + " ticked  ·  " +
                  Files.Size(sel.Where(i => i.SizeBytes > 0).Sum(i => i.SizeBytes));
            // An item with a non-empty Warning is treated as cookies that sign the user out.
            TotalSub.Text = sel.Any(i => i.Warning != "")
                ? "Cookies are ticked: you will be signed out of websites in that browser."
                : "Nothing is cleared until you press Clear selected.";
        }

        private async void Measure()
        {
            if (_busy) return;
            SetBusy(true);
            try
            {
                // Items are measured one after another, each on the thread pool; an exception
                // stops the remaining items, but finally still unlocks the page and updates the
                // total.
                foreach (var i in _items)
                    i.SizeBytes = await Task.Run(() => Privacy.Measure(i));
            }
            catch (Exception ex)
            {
                Log.Write("privacy measure failed: " + ex);
            }
            finally
            {
                SetBusy(false);
                UpdateTotal();
            }
        }

        private void BtnMeasure_Click(object sender, RoutedEventArgs e)
        {
            // Clears the notes left by an earlier Clear before measuring again.
            foreach (var i in _items) i.State = "";
            Measure();
        }

        private async void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var chosen = _items.Where(i => i.Selected).ToList();
            if (chosen.Count == 0)
            {
                Ui.Info(this, "Tick what you want cleared first.");
                return;
            }

            // If two chosen items belong to the same browser, its name appears once; two open
            // browsers give "A and B are open".
            var openBrowsers = chosen.Where(Privacy.BrowserRunning).Select(i => i.Browser).Distinct().ToList();
            if (openBrowsers.Count > 0)
            {
                Ui.Problem(this, string.Join(" and ", openBrowsers) + (openBrowsers.Count == 1 ? " is" : " are") +
                    " open.\n\nClose every window of " + string.Join(" and ", openBrowsers) +
                    " and try again. If it still says open, restart the computer first: some browsers keep " +
                    "running in the background.");
                return;
            }

            bool hasCookies = chosen.Any(i => i.Warning != "");
            string msg = "Clear " + chosen.Count + " selected item" + (chosen.Count == 1 ? "" : "s") + "? This cannot be undone.";
            if (hasCookies)
            {
                msg += "\n\nYou have selected cookies. You will be signed out of every website in " +
                       string.Join(", ", chosen.Where(i => i.Warning != "").Select(i => i.Browser).Distinct()) +
                       ", including the GST portal, Income Tax, TRACES, your bank and email. Make sure you know your passwords.";
            }
            // Nothing is deleted unless the user confirms.
            if (!Ui.Confirm(this, msg)) return;

            SetBusy(true);
            long freed = 0;
            int failed = 0;
            try
            {
                foreach (var i in chosen)
                {
                    try
                    {
                        // Each item has its own try, so one failure is counted and noted on that
                        // row, and the loop goes on to the rest.
                        var stats = await Task.Run(() => Privacy.Clear(i));
                        freed += stats.Freed;
                        i.State = stats.Skipped > 0
                            ? "Cleared, but " + stats.Skipped + " file(s) were in use and left alone."
                            : "Cleared.";
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        i.State = ex.Message;
                        Log.Write("privacy clear failed (" + i.Key + "): " + ex.Message);
                    }
                    // Unticking fires the handler, which redraws the total while the loop runs.
                    // The re-measure sits outside the inner try, so a failure there ends the loop,
                    // but finally still runs.
                    i.Selected = false;
                    i.SizeBytes = await Task.Run(() => Privacy.Measure(i));
                }
            }
            finally
            {
                SetBusy(false);
                // Replaces the running total with a summary; freed counts only items whose Clear
                // returned.
                Total.Text = "Done  ·  " + Files.Size(freed) + " cleared";
                TotalSub.Text = failed > 0
                    ? failed + " item(s) could not be cleared: see the note on each."
                    : "Saved passwords and bookmarks were kept.";
                Total.Foreground = Ui.B(failed > 0 ? "Bad" : "Good");
            }
        }
    }
}
