/*
 * Lets the user scan one drive for deleted files in up to three layers (Recycle Bin, shadow
 * copies, NTFS deleted records) through FileRecovery, list the results, and copy chosen ones to a
 * folder. Activate fills the drive list once, and picking a drive updates a hint for that drive
 * type. A scan runs on a background task, sorts the results into _items and binds them to Rows;
 * ticking rows, Select High-Chance and SetBusy all funnel into UpdateSummary. Recovery picks and
 * checks a destination, then runs FileRecovery.RecoverFiles on a background task. Scan and
 * recovery share _busy and one _cts, so Stop cancels whichever of them is running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Belrerex.SupportTool.Core;

namespace Belrerex.SupportTool.Pages
{
    public partial class RecoveryPage : UserControl
    {
        /// <summary>
        /// Results of the latest scan; replaced by an empty list when a scan starts, so a cancelled
        /// or failed scan leaves nothing to select or recover.
        /// </summary>
        private List<RecoverableFile> _items = new List<RecoverableFile>();
        /// <summary>
        /// One token source shared by scan and recovery; it is disposed and replaced before each
        /// new run.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// _busy blocks re-entry into scan, recover and Select High-Chance while work runs;
        /// _loadedOnce limits drive enumeration to the first activation.
        /// </summary>
        private bool _busy, _loadedOnce;
        /// <summary>
        /// Set only after RecoverFiles returns, for the open-folder button.
        /// </summary>
        private string _lastDestDir;

        public RecoveryPage()
        {
            InitializeComponent();
            CmbCategory.ItemsSource = FileRecovery.Categories;
            CmbCategory.SelectedIndex = 0;
            ApplyLanguage();
        }

        public void Activate()
        {
            ApplyLanguage();
            AdminBanner.Visibility = AppInfo.IsAdmin ? Visibility.Collapsed : Visibility.Visible;
            // Non-admins can still tick layers 2 and 3; the scan then asks for confirmation, and
            // the background task skips both layers because each needs AppInfo.IsAdmin.
            if (!AppInfo.IsAdmin)
            {
                ChkLayer2.IsEnabled = true;
                ChkLayer3.IsEnabled = true;
            }
            // Later activations keep the existing drive list and its selection.
            if (!_loadedOnce)
            {
                _loadedOnce = true;
                PopulateDrives();
            }
        }

        public void ApplyLanguage()
        {
            RecEyebrow.Text = Strings.T("rec.eyebrow", "THIS COMPUTER  ·  3-LAYER RECOVERY");
            RecTitle.Text = Strings.T("rec.title", "Recover deleted files");
            RecSub.Text = Strings.T("rec.sub", "Searches Recycle Bin (Layer 1), Windows Shadow Copies (Layer 2), and NTFS deleted file records directly on disk (Layer 3). Scans strictly read-only.");
            BtnScan.Content = Strings.T("rec.btn.scan", "Scan for deleted files");
            BtnSelectHigh.Content = Strings.T("rec.btn.select_high", "Select High-Chance");
            BtnRecover.Content = Strings.T("rec.btn.recover", "Recover selected...");
        }

        private void PopulateDrives()
        {
            var items = new List<string>();
            try
            {
                foreach (var d in System.IO.DriveInfo.GetDrives())
                {
                    if (!d.IsReady) continue;
                    if (d.DriveType != System.IO.DriveType.Fixed && d.DriveType != System.IO.DriveType.Removable) continue;
                    string label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? d.DriveType.ToString() : d.VolumeLabel;
                    // Each entry starts with the two characters of the drive letter and colon, for
                    // example "D:  (Data, <size> free)", which SelectedDriveLetter relies on.
                    items.Add(d.Name.TrimEnd('\\') + "  (" + label + ", " + Files.Size(d.AvailableFreeSpace) + " free)");
                }
            }
            catch { }

            // Used when enumeration throws or finds no ready fixed or removable drive, so index 0
            // always exists.
            if (items.Count == 0) items.Add("C:  (System)");
            CmbDrive.ItemsSource = items;
            CmbDrive.SelectedIndex = 0;
        }

        private string SelectedDriveLetter()
        {
            string sel = CmbDrive.SelectedItem as string;
            // With no selection or a string shorter than two characters, falls back to "C:".
            if (string.IsNullOrWhiteSpace(sel) || sel.Length < 2) return "C:";
            return FileRecovery.NormalizeDriveLetter(sel.Substring(0, 2));
        }

        private void CmbDrive_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string drive = SelectedDriveLetter();
            // KindOf gets the root path, for example "D:\".
            DriveKind kind = Shredder.KindOf(drive + "\\");
            if (kind == DriveKind.Ssd)
            {
                DriveHintText.Text = drive + " is an SSD. Windows TRIM clears raw blocks quickly after permanent deletion, so Layer 1 (Recycle Bin) and Layer 2 (Shadow Copies) give the best chance here.";
            }
            else if (kind == DriveKind.HardDisk || kind == DriveKind.Removable)
            {
                DriveHintText.Text = drive + " is a " + (kind == DriveKind.Removable ? "USB / removable drive" : "Hard Disk") + ". Deep NTFS Scan (Layer 3) works well here — avoid saving new files onto " + drive + " until recovery finishes.";
            }
            else
            {
                DriveHintText.Text = "Stop saving new files onto " + drive + " while scanning. Always recover found files onto a DIFFERENT drive or USB when possible.";
            }
        }

        private void BtnElevate_Click(object sender, RoutedEventArgs e) { Ui.OfferElevate(this, "recovery"); }

        /// <summary>
        /// BtnRecover is disabled here, but it is re-enabled only through UpdateSummary when busy
        /// ends, so its state always matches the current selection.
        /// </summary>
        private void SetBusy(bool on)
        {
            _busy = on;
            BusyBar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            BtnStop.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            BtnScan.IsEnabled = !on;
            CmbDrive.IsEnabled = !on;
            CmbCategory.IsEnabled = !on;
            if (on) { BtnRecover.IsEnabled = false; }
            else { UpdateSummary(); }
        }

        private async void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            bool l1 = ChkLayer1.IsChecked == true;
            bool l2 = ChkLayer2.IsChecked == true;
            bool l3 = ChkLayer3.IsChecked == true;
            // No layer ticked means nothing to scan, so the user is told and nothing starts.
            if (!l1 && !l2 && !l3) { Ui.Info(this, "Tick at least one recovery layer to scan."); return; }

            // The prompt is skipped when already admin or in the sandbox. Choosing to continue
            // keeps every ticked layer, but layers 2 and 3 are skipped later because of the
            // IsAdmin checks inside the task.
            if ((l2 || l3) && !AppInfo.IsAdmin && !AppPaths.IsSandbox &&
                !Ui.Confirm(this, "Layers 2 (Shadow Copies) and 3 (Deep NTFS Scan) require administrator rights.\n\nContinue scanning Layer 1 (Recycle Bin) only, or cancel and click 'Restart as administrator'?"))
                return;

            string drive = SelectedDriveLetter();
            string category = CmbCategory.SelectedItem as string ?? "CA & Office";
            string query = TxtQuery.Text ?? "";

            // Disposal errors are ignored, since only a fresh source is needed.
            if (_cts != null) { try { _cts.Dispose(); } catch { } }
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            _items = new List<RecoverableFile>();
            Rows.ItemsSource = null;
            EmptyText.Text = "Scanning " + drive + " (read-only)...";
            EmptyText.Visibility = Visibility.Visible;
            SetBusy(true);
            BarTitle.Text = "Scanning " + drive + "...";
            BarSub.Text = "Read-only scan in progress.";

            try
            {
                // The scan runs off the UI thread; every status text is posted back through
                // Dispatcher.BeginInvoke.
                _items = await System.Threading.Tasks.Task.Run(() =>
                {
                    var all = new List<RecoverableFile>();
                    // Each layer checks for cancellation before it starts. If a layer returns
                    // normally after cancellation, its partial results are still sorted and shown.
                    if (l1 && !ct.IsCancellationRequested)
                    {
                        Dispatcher.BeginInvoke(new Action(() => BarSub.Text = "Layer 1: Scanning Recycle Bin on " + drive + "..."));
                        all.AddRange(FileRecovery.ScanRecycleBin(drive, category, query, ct));
                    }
                    if (l2 && AppInfo.IsAdmin && !ct.IsCancellationRequested)
                    {
                        all.AddRange(FileRecovery.ScanShadowCopies(drive, category, query, false, 300, msg => Dispatcher.BeginInvoke(new Action(() => BarSub.Text = msg)), ct));
                    }
                    if (l3 && AppInfo.IsAdmin && !ct.IsCancellationRequested)
                    {
                        all.AddRange(FileRecovery.ScanNtfsDeleted(drive, category, query, 350, msg => Dispatcher.BeginInvoke(new Action(() => BarSub.Text = msg)), ct));
                    }
                    // Sort order is chance (High, Medium, then anything else), then layer (Recycle
                    // Bin, Shadow Copy, then others), then newest first, with missing timestamps
                    // last. For example, two High items, Shadow Copy at 10:00 and Recycle Bin at
                    // 09:00, list the Recycle Bin one first.
                    return all.OrderBy(x => x.Chance == "High" ? 0 : x.Chance == "Medium" ? 1 : 2)
                              .ThenBy(x => x.Layer == "Recycle Bin" ? 0 : x.Layer == "Shadow Copy" ? 1 : 2)
                              .ThenByDescending(x => x.Timestamp == null ? DateTime.MinValue : x.Timestamp.Value)
                              .ToList();
                });

                Rows.ItemsSource = _items;
                EmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (_items.Count == 0)
                    EmptyText.Text = "No matching deleted files found on " + drive + (AppInfo.IsAdmin ? "." : " (restart as administrator to scan Shadow Copies and NTFS MFT).");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Log.Write("recovery scan failed: " + ex);
                Ui.Problem(this, "Scan stopped: " + ex.Message);
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Does nothing if no scan or recovery has ever started.
        /// </summary>
        private void BtnStop_Click(object sender, RoutedEventArgs e) { if (_cts != null) _cts.Cancel(); }

        private void RowCheck_Click(object sender, RoutedEventArgs e) { UpdateSummary(); }

        /// <summary>
        /// Only adds High items whose State is empty; it never clears existing ticks.
        /// </summary>
        private void BtnSelectHigh_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _items.Count == 0) return;
            foreach (var it in _items)
            {
                if (it.Chance != "High" || !string.IsNullOrEmpty(it.State)) continue;
                it.Selected = true;
            }
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            // Reads the Selected flags straight from _items, so it reflects the row checkboxes
            // after RowCheck_Click.
            var sel = _items.Where(x => x.Selected).ToList();
            BtnRecover.IsEnabled = !_busy && sel.Count > 0;

            if (_items.Count == 0)
            {
                BarTitle.Text = "Ready to scan";
                BarSub.Text = "Read-only scan. Choose a drive and press Scan for deleted files.";
                return;
            }

            int high = _items.Count(x => x.Chance == "High");
            // With 3 of 10 ticked the title reads "3 selected · <sum of sizes>"; with none it
            // reads "10 recoverable file(s) found (4 High-Chance)" when 4 are High.
            BarTitle.Text = sel.Count > 0
                ? sel.Count + " selected  ·  " + Files.Size(sel.Sum(x => x.SizeBytes))
                : _items.Count + " recoverable file(s) found (" + high + " High-Chance)";
            BarSub.Text = "Select files to restore. Always save recovered files to a safe folder (ideally a different drive).";
        }

        /// <summary>
        /// Suggests the first ready fixed or removable drive, in GetDrives order, that is not the
        /// source and has more than 50 MB free. Otherwise it falls back to a folder on the Desktop.
        /// </summary>
        private string DefaultSafeFolder(string srcDrive)
        {
            try
            {
                foreach (var d in System.IO.DriveInfo.GetDrives())
                {
                    if (!d.IsReady) continue;
                    string letter = FileRecovery.NormalizeDriveLetter(d.Name);
                    if (letter.Equals(srcDrive, StringComparison.OrdinalIgnoreCase)) continue;
                    if (d.DriveType != System.IO.DriveType.Fixed && d.DriveType != System.IO.DriveType.Removable) continue;
                    if (d.AvailableFreeSpace <= 50L * 1024 * 1024) continue; // need more than 50 MB free
                    return letter + "\\Belrerex_Recovered";
                }
            }
            catch { }
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Belrerex_Recovered");
        }

        private async void BtnRecover_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var sel = _items.Where(x => x.Selected).ToList();
            if (sel.Count == 0) { Ui.Info(this, "Tick at least one file to recover."); return; }

            string srcDrive = SelectedDriveLetter();
            string initial = DefaultSafeFolder(srcDrive);

            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Choose where to save the recovered files (ideally on a DIFFERENT drive than " + srcDrive + "):";
                // The suggested folder may not exist yet, so in that case the dialog opens on the
                // Desktop instead.
                dlg.SelectedPath = System.IO.Directory.Exists(initial) ? initial : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                string destDir = dlg.SelectedPath;
                // A folder on the source drive gets a Belrerex_Recovered subfolder unless its own
                // name already contains "Recovered" in any case, so files land in a dedicated
                // folder rather than loose in the chosen one.
                if (System.IO.Path.GetFileName(destDir).IndexOf("Recovered", StringComparison.OrdinalIgnoreCase) < 0 &&
                    FileRecovery.NormalizeDriveLetter(destDir).Equals(srcDrive, StringComparison.OrdinalIgnoreCase))
                {
                    destDir = System.IO.Path.Combine(destDir, "Belrerex_Recovered");
                }

                string err;
                // The destination must pass FileRecovery's check; its reason is shown and nothing
                // is written.
                if (!FileRecovery.IsSafeRecoveryDestination(destDir, out err))
                {
                    Ui.Problem(this, err);
                    return;
                }

                // The same-drive warning only applies to NTFS Deep items whose own drive letter
                // matches the destination's; other layers are not asked about.
                if (sel.Any(x => x.Layer == "NTFS Deep" && FileRecovery.NormalizeDriveLetter(destDir).Equals(x.DriveLetter, StringComparison.OrdinalIgnoreCase)) &&
                    !Ui.Confirm(this, "You chose a folder on the SAME drive (" + srcDrive + ") for Deep NTFS recovery.\n\nWriting to the same drive can overwrite other deleted files. Continue anyway, or click No to pick a USB / another drive?"))
                    return;

                if (_cts != null) { try { _cts.Dispose(); } catch { } }
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                // From here on, Stop cancels this recovery through ct.
                SetBusy(true);
                BarTitle.Text = "Recovering " + sel.Count + " file(s)...";
                BarSub.Text = "Saving to " + destDir;

                try
                {
                    // The callback runs on the worker thread for each file and only posts a title
                    // update, for example "Recovering 2 of 5...".
                    var result = await System.Threading.Tasks.Task.Run(() => FileRecovery.RecoverFiles(sel, destDir, (it, idx, total) =>
                    {
                        Dispatcher.BeginInvoke(new Action(() => BarTitle.Text = "Recovering " + idx + " of " + total + "..."));
                    }, ct));

                    _lastDestDir = destDir;
                    // The button appears only if the destination folder now exists.
                    BtnOpenRecovered.Visibility = System.IO.Directory.Exists(destDir) ? Visibility.Visible : Visibility.Collapsed;
                    // For example: "Recovered 4 file(s) (<size>), 1 failed (<last error>)",
                    // followed by the folder path.
                    Ui.Info(this, "Recovered " + result.Recovered + " file(s) (" + Files.Size(result.BytesRecovered) + ")" +
                        (result.Failed > 0 ? ", " + result.Failed + " failed (" + result.LastError + ")" : "") +
                        "\n\nSaved to:\n" + destDir);
                }
                catch (Exception ex)
                {
                    // Every exception, including cancellation, ends here with its message;
                    // _lastDestDir keeps its previous value.
                    Ui.Problem(this, "Recovery stopped: " + ex.Message);
                }
                finally { SetBusy(false); }
            }
        }

        private void BtnOpenRecovered_Click(object sender, RoutedEventArgs e)
        {
            // Re-checks the folder, since it may have been removed after the recovery.
            if (!string.IsNullOrWhiteSpace(_lastDestDir) && System.IO.Directory.Exists(_lastDestDir))
                WinTools.OpenFolder(_lastDestDir);
        }
    }
}
