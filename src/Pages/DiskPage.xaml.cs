/*
 * Lets the user see what fills a drive and find big or duplicate files, then move ticked files to
 * the Recycle Bin. The space tab walks down folders one at a time: LoadPath measures a folder's
 * children on a worker thread through DiskScan.Children, and BtnUp_Click and LookIn_Click move up
 * and down. The files tab runs DiskScan.Largest or DiskScan.Duplicates over Roots, keeps each
 * tab's result in its own list, and BtnRecycle_Click removes ticked rows from that same list. Only
 * one scan or recycle runs at a time, guarded by the shared _busy flag, and Stop cancels whichever
 * one owns _cts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Belrerex.SupportTool.Core;

namespace Belrerex.SupportTool.Pages
{
    /// <summary>
    /// Disk: what is filling the drive, the biggest files, and duplicates. Everything it removes goes to
    /// the Recycle Bin, so the worst case for a mistake is that someone has to go and restore a file.
    /// </summary>
    public partial class DiskPage : UserControl
    {
        /// <summary>
        /// 20 MB is 20,971,520 bytes, the smallest file the biggest-files search reports.
        /// </summary>
        const long BigFileMin = 20L * 1024 * 1024;
        /// <summary>
        /// Files under 1 MB (1,048,576 bytes) are not considered for duplicates.
        /// </summary>
        const long DupFileMin = 1024 * 1024;
        /// <summary>
        /// Caps how many duplicate rows are put on screen, counted in whole sets.
        /// </summary>
        const int MaxRows = 1500;

        string _path;                   // null while showing the list of drives
        List<string> _customRoots;
        /// <summary>
        /// Each tab keeps its own result; null until a search finishes, and cleared again when the
        /// roots change.
        /// </summary>
        List<FoundFile> _big, _dup;
        /// <summary>
        /// Shared by the space scan, both file searches and recycling, so Stop cancels whichever of
        /// them started last.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// _busy is shared by both tabs, so a scan on one tab blocks starting work on the other.
        /// </summary>
        bool _busy, _started;

        public DiskPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Which tab of the files panel is selected decides which list (_dup or _big) the buttons
        /// act on.
        /// </summary>
        bool DupMode => TabDup.IsChecked == true;
        /// <summary>
        /// A null _customRoots means the default folders from DiskScan.DefaultRoots, read afresh
        /// each time.
        /// </summary>
        List<string> Roots => _customRoots ?? DiskScan.DefaultRoots();

        /// <summary>
        /// Runs its body only the first time; later calls return straight away.
        /// </summary>
        public void Activate()
        {
            if (_started) return;
            // Set before any tab is touched, because Tab_Checked ignores changes while this is
            // false.
            _started = true;
            // BELREREX_DISK_DEMO names a folder to look for duplicates in straight away.
            string demo = Environment.GetEnvironmentVariable("BELREREX_DISK_DEMO");
            if (!string.IsNullOrWhiteSpace(demo) && Directory.Exists(demo))
            {
                _customRoots = new List<string> { demo };
                TabDup.IsChecked = true;
                // The find handler is called directly with null arguments; it reads neither of
                // them.
                BtnFind_Click(null, null);
                return;
            }
            TabSpace.IsChecked = true;
        }

        // ================= first tab, what uses space ====================
        void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // Ignores calls before the panels exist or before Activate has run.
            if (PanelSpace == null || !_started) return;
            // Switching tabs cancels a running scan or search.
            if (_busy && _cts != null) _cts.Cancel();
            bool space = TabSpace.IsChecked == true;
            PanelSpace.Visibility = space ? Visibility.Visible : Visibility.Collapsed;
            PanelFiles.Visibility = space ? Visibility.Collapsed : Visibility.Visible;
            if (space)
            {
                FilesFooter.Visibility = Visibility.Collapsed;
                // The drive list is only built the first time; coming back to the tab keeps the
                // folder last shown.
                if (SpaceRows.ItemsSource == null) ShowDrives();
            }
            else RefreshFilesPanel();
        }

        // How often we update the "N files counted" line while scanning. Creating a dispatcher call for
        // every one of hundreds of thousands of files would lock the screen up.
        Action<long> Throttled(Action<long> show)
        {
            var sw = Stopwatch.StartNew();
            object gate = new object();
            return n =>
            {
                // The lock is needed because the callback is called from the worker thread, and it
                // keeps two calls from both passing the 200 ms check.
                lock (gate) { if (sw.ElapsedMilliseconds < 200) return; sw.Restart(); }
                Dispatcher.BeginInvoke(new Action(() => show(n)));
            };
        }

        void Stop_Click(object s, RoutedEventArgs e) { if (_cts != null) _cts.Cancel(); }

        void ShowDrives()
        {
            _path = null;
            Crumb.Text = "This computer";
            SpaceRows.ItemsSource = DiskScan.Drives();
            BtnUp.IsEnabled = BtnOpenHere.IsEnabled = false;
            SpaceNote.Text = "Press Look in on a drive to see what is inside. " +
                             "A whole drive can take a minute or two to measure.";
        }

        async void LoadPath(string path)
        {
            // A second Look in or Up while measuring is ignored rather than queued.
            if (_busy) return;
            _busy = true;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            Crumb.Text = path;
            // Saved so a stopped or failed scan can restore the rows that were on screen.
            var shown = SpaceRows.ItemsSource;   // put back when this folder is not measured
            SpaceRows.ItemsSource = null;
            SpaceBusy.Visibility = BtnSpaceStop.Visibility = Visibility.Visible;
            BtnUp.IsEnabled = BtnOpenHere.IsEnabled = false;
            SpaceNote.Text = "Measuring...";
            try
            {
                Action<long> progress = Throttled(n => SpaceNote.Text = "Measuring... " + n.ToString("N0") + " files counted");
                List<SpaceItem> items = await Task.Run(() => DiskScan.Children(path, ct, progress));
                // _path only changes after a successful measure, so Up and Open here always refer
                // to the folder whose rows are shown.
                _path = path;
                SpaceRows.ItemsSource = items;
                SpaceNote.Text = items.Count == 0 ? "This folder is empty, or Windows does not allow it to be read."
                    : Files.Size(items.Sum(i => i.Bytes)) + " in this folder." +
                      (AppInfo.IsAdmin ? ""
                          : " Folders Windows protects are counted as empty unless this tool runs as administrator.");
            }
            catch (OperationCanceledException)
            {
                SpaceNote.Text = "Stopped.";
                // When stopping the very first look-in from the drive list there is no folder to
                // return to, so the drive list is built again; otherwise the last folder shown
                // comes back with its rows.
                if (_path == null) ShowDrives(); else { Crumb.Text = _path; SpaceRows.ItemsSource = shown; }
            }
            catch (Exception ex)
            {
                Log.Write("space scan failed: " + ex);
                SpaceNote.Text = "This folder could not be measured: " + ex.Message;
                if (_path != null) { Crumb.Text = _path; SpaceRows.ItemsSource = shown; }
            }
            finally
            {
                _busy = false;
                SpaceBusy.Visibility = BtnSpaceStop.Visibility = Visibility.Collapsed;
                // Up and Open here stay disabled while the drive list is showing.
                BtnUp.IsEnabled = BtnOpenHere.IsEnabled = _path != null;
            }
        }

        void LookIn_Click(object sender, RoutedEventArgs e)
        {
            // Rows without a Path cannot be opened and are ignored.
            if ((sender as Button)?.DataContext is SpaceItem item && item.Path != null) LoadPath(item.Path);
        }

        /// <summary>
        /// A drive root has no parent, so Up from there goes back to the drive list.
        /// </summary>
        void BtnUp_Click(object s, RoutedEventArgs e)
        {
            if (_busy || _path == null) return;
            DirectoryInfo parent = null;
            try { parent = Directory.GetParent(_path.TrimEnd('\\') + "\\x") == null ? null : new DirectoryInfo(_path).Parent; }
            catch (Exception) { /* no parent; go back to the list of drives */ }
            // A null parent, or an exception while finding it, leads back to the drive list.
            if (parent == null) ShowDrives(); else LoadPath(parent.FullName);
        }

        void BtnOpenHere_Click(object s, RoutedEventArgs e) { if (_path != null) WinTools.OpenFolder(_path); }

        // ================= second tab, the files themselves ====================
        void RefreshFilesPanel()
        {
            FilesIntro.Text = DupMode
                ? "Finds files with exactly the same content saved in more than one place (1 MB or larger). Keep one copy, remove the rest."
                : "Lists the largest files (20 MB or larger), biggest first.";
            BtnFind.Content = DupMode ? "Find duplicate files" : "Find the biggest files";
            Scope.Text = "Looking in: " + (_customRoots != null ? string.Join(", ", _customRoots)
                         : "your Desktop, Documents, Downloads, Pictures, Videos and Music") +
                         ".  Tally data, program folders and Windows are always left out.";
            BtnDefault.Visibility = _customRoots != null ? Visibility.Visible : Visibility.Collapsed;
            BtnTickExtras.Visibility = DupMode ? Visibility.Visible : Visibility.Collapsed;
            FilesNote.Text = "";
            // Shows whatever result this tab already holds, or an empty panel if it has none.
            ShowFiles(DupMode ? _dup : _big);
        }

        void ShowFiles(List<FoundFile> list)
        {
            // Setting the same list again would not redraw rows whose contents changed, so the
            // source is cleared first.
            FileRows.ItemsSource = null;          // force the rows to redraw
            FileRows.ItemsSource = list;
            bool any = list != null && list.Count > 0;
            FilesCard.Visibility = FilesFooter.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            UpdateFilesTotal();
        }

        /// <summary>
        /// Totals only the ticked files of the visible tab's list, for example two ticked files of
        /// 30 MB and 50 MB give "2 files ticked · 80 MB".
        /// </summary>
        void UpdateFilesTotal()
        {
            var list = DupMode ? _dup : _big;
            if (list == null) { FilesTotal.Text = ""; return; }
            var ticked = list.Where(f => f.Selected).ToList();
            FilesTotal.Text = ticked.Count == 0 ? "Nothing ticked"
                : ticked.Count + " file" + (ticked.Count == 1 ? "" : "s") + " ticked  ·  " + Files.Size(ticked.Sum(f => f.Bytes));
        }

        void SetFilesBusy(bool on)
        {
            _busy = on;
            FilesBusy.Visibility = BtnFilesStop.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            BtnFind.IsEnabled = BtnChoose.IsEnabled = BtnDefault.IsEnabled = BtnRecycle.IsEnabled = BtnTickExtras.IsEnabled = !on;
            // The rows are disabled too, so ticks cannot change while a search or recycle is using
            // the list.
            FileRows.IsEnabled = !on;
        }

        async void BtnFind_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            List<string> roots = Roots;
            if (roots.Count == 0)
            {
                Ui.Info(this, "None of your usual folders were found. Use 'Look in another folder'.");
                return;
            }
            // Captured so the result goes to the tab that started the search even if the user
            // switches tabs meanwhile.
            bool dup = DupMode;
            SetFilesBusy(true);
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            FilesNote.Text = "Looking through folders...";
            try
            {
                Action<long> progress = Throttled(n =>
                    FilesNote.Text = FilesNote.Text.Split('(')[0].TrimEnd() + "  (" + n.ToString("N0") + " files looked at)");
                List<FoundFile> list;
                if (dup)
                {
                    // The stage callback is called from the worker thread, so the text is set
                    // through the dispatcher.
                    Action<string> stage = s => Dispatcher.BeginInvoke(new Action(() => FilesNote.Text = s));
                    List<List<FoundFile>> groups = await Task.Run(() => DiskScan.Duplicates(roots, DupFileMin, ct, progress, stage));
                    list = new List<FoundFile>();
                    foreach (var g in groups)
                    {
                        // Sets are added whole in the order returned; with 1,490 rows already
                        // taken, a set of 20 stops the loop, so no later set is added either.
                        if (list.Count + g.Count > MaxRows) break;
                        list.AddRange(g);
                    }
                    // Every copy but one in a set is waste: a set of three 10 MB files saves 20
                    // MB.
                    long saving = groups.Sum(g => g[0].Bytes * (g.Count - 1));
                    _dup = list;
                    FilesNote.Text = groups.Count == 0 ? "No duplicate files were found."
                        : groups.Count + " set" + (groups.Count == 1 ? "" : "s") + " of identical files. " +
                          "Keeping one copy of each would free " + Files.Size(saving) + "." +
                          (list.Count < groups.Sum(g => g.Count) ? " Showing the biggest ones first." : "");
                }
                else
                {
                    list = await Task.Run(() => DiskScan.Largest(roots, BigFileMin, 200, ct, progress));
                    _big = list;
                    FilesNote.Text = list.Count == 0 ? "No files of 20 MB or more were found."
                        : list.Count + " big file" + (list.Count == 1 ? "" : "s") + ", " + Files.Size(list.Sum(f => f.Bytes)) + " in total.";
                }
                // Ticking or unticking any row refreshes the total at once.
                foreach (FoundFile f in list) f.PropertyChanged += (s, a) => UpdateFilesTotal();
                // If the tab was switched during the search, the result is kept in _big or _dup
                // and shown when the user returns.
                if (dup == DupMode) ShowFiles(list);     // do not show a previous tab's result over this one
            }
            catch (OperationCanceledException)
            {
                FilesNote.Text = "Stopped.";
            }
            catch (Exception ex)
            {
                Log.Write("file search failed: " + ex);
                FilesNote.Text = "The search could not finish: " + ex.Message;
            }
            finally { SetFilesBusy(false); }
        }

        /// <summary>
        /// Ignored while busy, since a running search is still using the current roots.
        /// </summary>
        void BtnChoose_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Choose the folder to look in",
                ShowNewFolderButton = false
            })
            {
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath)) return;
                _customRoots = new List<string> { dlg.SelectedPath };
            }
            // Old results belong to the old folders, so both tabs start again empty.
            _big = _dup = null;
            RefreshFilesPanel();
        }

        void BtnDefault_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _customRoots = null;
            _big = _dup = null;
            RefreshFilesPanel();
        }

        void ShowFile_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is FoundFile f) Ui.ShowInFolder(f.Path);
        }

        // Every set of duplicates has copies in at least two places; tick all of those except the first
        // one listed, which is left as the copy to keep.
        void BtnTickExtras_Click(object sender, RoutedEventArgs e)
        {
            if (_dup == null) return;
            // GroupBy keeps the order in which each Group first appears in _dup, so "first" means
            // first on screen.
            foreach (var g in _dup.GroupBy(f => f.Group))
            {
                bool kept = true;
                foreach (FoundFile f in g) { f.Selected = !kept; kept = false; }
            }
        }

        async void BtnRecycle_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            bool dup = DupMode;
            var list = dup ? _dup : _big;
            if (list == null) return;
            // A separate list, so removing recycled files from list inside the loop below does not
            // disturb the loop.
            var chosen = list.Where(f => f.Selected).ToList();
            if (chosen.Count == 0) { Ui.Info(this, "Tick the files you want to remove first."); return; }
            // Checked over the whole list before anything is moved; any result of zero or more
            // stops the run with the message below.
            if (dup && DiskScan.GroupLosingEverything(list) >= 0)
            {
                Ui.Problem(this, "You have ticked every copy of at least one file, which would remove it completely.\n\n" +
                                 "Leave one copy unticked in each set. 'Tick the extra copies' does this for you.");
                return;
            }
            // Files on USB keys or on another PC have no Recycle Bin; asking for those to be recycled
            // just fails, so stop and say so before anything is removed.
            var unrecyclable = chosen.Where(f => !DiskScan.CanRecycle(f.Path)).ToList();
            // Every ticked file is checked first, so one unrecyclable file stops the whole run
            // before any file is moved.
            if (unrecyclable.Count > 0)
            {
                Ui.Problem(this, unrecyclable.Count + " ticked file(s) are on a USB or network drive, where there is no Recycle Bin. " +
                                 "Untick them, or delete them yourself using 'Show'.");
                return;
            }
            if (!Ui.Confirm(this, "Move " + chosen.Count + " file" + (chosen.Count == 1 ? "" : "s") + " (" +
                                  Files.Size(chosen.Sum(f => f.Bytes)) + ") to the Recycle Bin?\n\n" +
                                  "You can put them back from the Recycle Bin if you change your mind."))
                return;
            SetFilesBusy(true);
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            long freed = 0;
            int failed = 0;
            string firstError = null;
            try
            {
                // Files are recycled one at a time, each on a worker thread, so Stop can take
                // effect between files.
                foreach (FoundFile file in chosen)
                {
                    // Stop ends the run between files; the files not reached stay ticked.
                    if (ct.IsCancellationRequested) break;
                    string err = await Task.Run(() => DiskScan.Recycle(file.Path));
                    if (err == null)
                    {
                        freed += file.Bytes;
                        // Removing from list changes _dup or _big itself, so the stored result
                        // matches what is left on disk.
                        list.Remove(file);
                    }
                    else
                    {
                        failed++;
                        if (firstError == null) firstError = file.Name + ": " + err;
                        // A file that failed is unticked so running Recycle again does not try it
                        // again.
                        file.Selected = false;
                    }
                }
                if (dup)
                {
                    // Any set left holding a single copy is no longer worth showing.
                    foreach (var g in list.GroupBy(f => f.Group).ToList())
                    {
                        var left = g.ToList();
                        // A set of three with two copies recycled has one left and is dropped from
                        // the list altogether.
                        if (left.Count < 2) { foreach (FoundFile f in left) list.Remove(f); continue; }
                        // The title sits only on the first row of a set; four 5 MB copies with one
                        // removed read "3 identical copies · 5 MB each · 10 MB wasted".
                        for (int k = 0; k < left.Count; k++)
                            left[k].GroupTitle = k == 0 ? left.Count + " identical copies  ·  " + Files.Size(left[0].Bytes) +
                                                          " each  ·  " + Files.Size(left[0].Bytes * (left.Count - 1)) + " wasted" : "";
                    }
                }
            }
            finally
            {
                // Runs even when stopped part way, so the rows and the freed total show what was
                // actually moved.
                SetFilesBusy(false);
                ShowFiles(list);
                FilesNote.Text = Files.Size(freed) + " moved to the Recycle Bin." +
                                 (failed > 0 ? " " + failed + " file(s) could not be moved (" + firstError + ")." : "");
            }
        }
    }
}
