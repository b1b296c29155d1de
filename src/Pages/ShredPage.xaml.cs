/*
 * Builds a list of files to destroy, then shreds them one at a time after the user types a
 * confirmation word. Paths from the file picker, the folder picker or a demo folder all go through
 * AddPaths, which skips paths already listed and describes each new one on a worker thread before
 * adding rows. Every change to the list reruns UpdateTotal, which rewrites the headline and
 * decides whether Shred is enabled. The shred loop checks a cancellation token that Stop trips,
 * and SetBusy locks the list-changing controls while adding or shredding runs. Folders picked
 * whole are remembered so they can be removed once emptied, but only after a run that was not
 * stopped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belrerex.SupportTool.Core;
using Microsoft.Win32;
// WinForms's FolderBrowserDialog lives in System.Windows.Forms; WPF has no
// folder picker, so the project already references that assembly for it.
using WinFormsDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsResult = System.Windows.Forms.DialogResult;

namespace Belrerex.SupportTool.Pages
{
    public partial class ShredPage : UserControl
    {
        // A ceiling, not a product limit: it keeps an accidental "add everything"
        // press from freezing the list.
        private const int MaxItems = 5000;

        /// <summary>
        /// Bound to Rows; its CollectionChanged fires on Add, Remove and Clear, and each of these
        /// reruns UpdateTotal.
        /// </summary>
        private readonly ObservableCollection<ShredItem> _items = new ObservableCollection<ShredItem>();
        /// <summary>
        /// Folders added whole, compared case-insensitively; cleared by Clear list and after a run
        /// that was not stopped.
        /// </summary>
        private readonly List<string> _folders = new List<string>();
        /// <summary>
        /// Replaced on each Shred press and null before the first one, which is why Stop uses ?.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// True while adding or shredding; the add, clear, take-off and shred handlers return early
        /// while it is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Makes Activate do its work only on the first call.
        /// </summary>
        private bool _started;

        public ShredPage()
        {
            InitializeComponent();
            Rows.ItemsSource = _items;
            _items.CollectionChanged += (s, e) => UpdateTotal();
            UpdateTotal();
        }

        // Runs once; fills the list from a demo folder when one is named.
        public void Activate()
        {
            if (_started) return;
            _started = true;
            // A demo folder is read recursively but never recorded in _folders, so its directories
            // are not removed after shredding.
            string demo = Environment.GetEnvironmentVariable("BELREREX_SHRED_DEMO");
            if (!string.IsNullOrWhiteSpace(demo) && Directory.Exists(demo))
                AddPaths(Directory.GetFiles(demo, "*", SearchOption.AllDirectories));
        }

        // ---------------- size + selection ----------------

        private void UpdateTotal()
        {
            Empty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // An item can be neither shreddable nor refused, so chosen plus cannot need not equal
            // the list count.
            var chosen = _items.Where(i => i.CanShred).ToList();
            int cannot = _items.Count(i => i.Refusal != "");
            // Resets the colour that the end of a shred run sets to Good or Bad, so the next list
            // change restores it.
            Total.Foreground = Ui.B("Ink");
            TotalSub.Text = "Nothing is destroyed until you press Shred and type the word.";
            // With 2 shreddable items and 1 refused, this reads "2 files ready · <size> · 1 cannot
            // be shredded".
            Total.Text = _items.Count == 0
                ? "Nothing on the list yet"
                : chosen.Count + " file" + (chosen.Count == 1 ? "" : "s") + " ready  ·  "
                  + Files.Size(chosen.Sum(i => i.Bytes))
                  + (cannot > 0 ? "  ·  " + cannot + " cannot be shredded" : "");
            BtnShred.IsEnabled = !_busy && chosen.Count > 0;
        }

        // ---------------- adding ----------------

        private async void AddPaths(IEnumerable<string> paths)
        {
            // Materialised once because the paths are counted here and then filtered on a worker
            // thread.
            var list = paths.ToList();
            if (list.Count == 0) return;
            // The limit is checked against the raw count before duplicates are dropped, so 4,990
            // listed plus 20 picked is refused even if 15 of them are already listed.
            if (_items.Count + list.Count > MaxItems)
            {
                Ui.Problem(this, "That is more than " + MaxItems.ToString("N0")
                    + " files at once. Add fewer files, or one sub-folder at a time.");
                return;
            }

            // Disables adding without showing Progress or Stop.
            SetBusy(true, false);
            try
            {
                // Built on the UI thread before Task.Run, so the worker never reads _items.
                var known = new HashSet<string>(_items.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
                List<ShredItem> made = await Task.Run(() => list
                    .Where(p => !known.Contains(Path.GetFullPath(p)))
                    .Select(Shredder.Describe).ToList());
                // Rows are added on the UI thread after the await, and each Add reruns
                // UpdateTotal.
                foreach (var item in made) _items.Add(item);
            }
            catch (Exception ex)
            {
                // ToList finishes before any Add, so if one path throws, nothing from the batch is
                // added.
                Log.Write("shred add failed: " + ex);
                Ui.Problem(this, "Those files could not be added: " + ex.Message);
            }
            finally
            {
                SetBusy(false, false);
            }
        }

        private void BtnAddFiles_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var dlg = new OpenFileDialog
            {
                Multiselect = true,
                Title = "Choose the files to shred",
                CheckFileExists = true,
                DereferenceLinks = false,      // pick the shortcut itself
            };
            // ShowDialog returns bool?, so only an explicit true counts as accepted.
            if (dlg.ShowDialog(Window.GetWindow(this)) == true) AddPaths(dlg.FileNames);
        }

        private void BtnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            string folder;
            // The WinForms dialog is disposed by using, so SelectedPath is copied out first.
            using (var dlg = new WinFormsDialog
            {
                Description = "Choose the folder to shred (everything inside it)",
                ShowNewFolderButton = false,
            })
            {
                if (dlg.ShowDialog() != WinFormsResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath)) return;
                folder = dlg.SelectedPath;
            }

            string err;
            // ExpandFolder reports a problem through err; any non-null value aborts before
            // anything is added.
            var files = Shredder.ExpandFolder(folder, out err);
            if (err != null) { Ui.Problem(this, err); return; }
            if (files.Count == 0) { Ui.Info(this, "That folder has no files in it."); return; }

            // Remembered so the folder can be removed once its files are gone
            // (Shredder.RemoveEmptyDirs).
            if (!_folders.Contains(folder, StringComparer.OrdinalIgnoreCase)) _folders.Add(folder);
            AddPaths(files);
        }

        private void BtnClearList_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Clearing the folders too keeps a later run from removing folders whose files are no
            // longer listed.
            _items.Clear();
            _folders.Clear();
        }

        private void TakeOff_Click(object sender, RoutedEventArgs e)
        {
            // The row's DataContext is its item; nothing is removed while busy.
            if ((sender as FrameworkElement)?.DataContext is ShredItem item && !_busy)
                _items.Remove(item);
        }

        // ---------------- shredding ----------------

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // Not guarded by _busy; the loop checks the token before each file, and the same token
            // is passed to Shredder.Shred.
            _cts?.Cancel();
        }

        private async void BtnShred_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Snapshot of the shreddable items, so the run works from a fixed set.
            var ready = _items.Where(i => i.CanShred).ToList();
            if (ready.Count == 0)
            {
                Ui.Info(this, "Nothing on the list can be shredded.");
                return;
            }

            // Unknown drives count as flash, so the extra warning shows whenever the kind is in
            // doubt.
            bool flashFiles = ready.Any(i => i.Kind == DriveKind.Ssd || i.Kind == DriveKind.Removable
                                          || i.Kind == DriveKind.Unknown);
            string warn = ready.Count + " file" + (ready.Count == 1 ? "" : "s")
                + " (" + Files.Size(ready.Sum(i => i.Bytes)) + ") will be destroyed.\n"
                + "\n"
                + "•  They do NOT go to the Recycle Bin. There is no undo.\n"
                + "•  Copies in the cloud, in e-mail or in backups are not touched.\n"
                + (flashFiles ? "•  Some are on an SSD or USB drive, where old copies inside the drive cannot be ruled out.\n" : "")
                + "\n"
                + "Type SHRED to continue.";
            if (!Ui.AskTyped(this, "Destroy these files for good", warn, "SHRED", "Shred")) return;

            // The pass count, 3 or 1, goes straight to Shredder.Shred.
            int passes = ChkThorough.IsChecked == true ? 3 : 1;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            Progress.Maximum = ready.Count;
            Progress.Value = 0;
            // The second true shows Progress and Stop.
            SetBusy(true, true);

            int done = 0, failed = 0;
            bool stopped = false;
            try
            {
                foreach (var item in ready)
                {
                    if (ct.IsCancellationRequested) { stopped = true; break; }
                    try
                    {
                        item.State = "Shredding...";
                        // After 2 successes and 1 failure this shows "file 4 of N".
                        Total.Text = "Shredding  ·  file " + (done + failed + 1) + " of " + ready.Count;
                        TotalSub.Text = item.Name;
                        // Runs on the thread pool; the await resumes on the UI thread, so item and
                        // control updates after it stay on that thread.
                        string result = await Task.Run(() => Shredder.Shred(item, passes, ct));
                        item.State = result;
                        item.Done = true;
                        done++;
                    }
                    catch (OperationCanceledException)
                    {
                        // A file cancelled midway may already be mangled; its slot
                        // stays in the list and says so, so nobody trusts it.
                        item.State = "Stopped before this file was finished. Shred it again to be sure.";
                        stopped = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // A failure does not end the loop; the item keeps the exception message as
                        // its state.
                        failed++;
                        item.State = ex.Message;
                    }
                    // Counts successes and failures; a cancelled file breaks out before this and
                    // is not counted.
                    Progress.Value++;
                }

                // After a stop, remembered folders are kept for a later run instead of being
                // removed.
                if (!stopped)
                {
                    // Only a folder that has actually been emptied goes away.
                    var folders = _folders.ToList();
                    await Task.Run(() => { foreach (var f in folders) Shredder.RemoveEmptyDirs(f); });
                    _folders.Clear();
                }
            }
            finally
            {
                SetBusy(false, false);
                Total.Text = (stopped ? "Stopped  ·  " : "Done  ·  ") + done + " file"
                    + (done == 1 ? "" : "s") + " shredded";
                // Bad if any file failed or the run was stopped, otherwise Good.
                Total.Foreground = Ui.B(failed > 0 || stopped ? "Bad" : "Good");
                TotalSub.Text = failed > 0
                    ? failed + " left untouched: see the note on each."
                    : "Each file's line says exactly what was achieved on its drive.";
            }
        }

        // ---------------- plumbing ----------------

        private void SetBusy(bool on, bool shredding)
        {
            _busy = on;
            BtnAddFiles.IsEnabled = BtnAddFolder.IsEnabled = BtnClearList.IsEnabled
                = ChkThorough.IsEnabled = !on;
            // Disabling Rows also disables each row's take-off button.
            Rows.IsEnabled = !on;
            Progress.Visibility = on && shredding ? Visibility.Visible : Visibility.Collapsed;
            BtnStop.Visibility = on && shredding ? Visibility.Visible : Visibility.Collapsed;
            // Reruns UpdateTotal so Shred is disabled while busy and re-enabled afterwards.
            UpdateTotal();
        }
    }
}
