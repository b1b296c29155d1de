/*
 * A WPF page that keeps a list of accounting source folders and a vault folder, and runs snapshot
 * backups and restores through TallyVault. On the first Activate it reads both from Settings.
 * After that, each config button changes the in-memory fields, writes them back with SaveConfig
 * and redraws them with RenderConfig. Backup and restore run on the thread pool, and _busy keeps
 * them from overlapping. Progress and results come back to the UI thread through the Dispatcher
 * and the StatusMsg line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Controls;

using Belrerex.SupportTool.Core;

namespace Belrerex.SupportTool.Pages
{
    public partial class TallyVaultPage : UserControl
    {
        /// <summary>
        /// Source folders, stored in Settings as one '|'-joined string; additions skip entries that
        /// differ only by letter case.
        /// </summary>
        List<string> _sources = new List<string>();
        string _vaultDir;
        /// <summary>
        /// Result of the latest successful backup in this page instance; stays null until one
        /// completes, and the WhatsApp button depends on it.
        /// </summary>
        VaultRunResult _lastRun;
        /// <summary>
        /// Set only on the UI thread; blocks a second backup or restore from starting while one is
        /// awaited.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Settings are read on the first activation only, but the snapshot list and language are
        /// refreshed on every Activate.
        /// </summary>
        bool _loadedOnce;

        public TallyVaultPage()
        {
            InitializeComponent();
            ApplyLanguage();
        }

        public void Activate()
        {
            ApplyLanguage();
            if (!_loadedOnce)
            {
                _loadedOnce = true;
                LoadSettings();
            }
            RefreshSnapshots();
        }

        public void ApplyLanguage()
        {
            VaultEyebrow.Text = Strings.T("vault.eyebrow", "DREAM  ·  TALLY BACKUP VAULT");
            VaultTitle.Text = Strings.T("vault.title", "Tally Backup Vault");
            VaultSub.Text = Strings.T("vault.sub",
                "Zero-lock, ransomware-resistant snapshots of your Tally / Busy / Marg accounting folders with optional AES-256 encryption, 30-day version history, and 1-click safe restore.");
            BtnBackupNow.Content = Strings.T("vault.btn.backup", "Back up now");
        }

        void LoadSettings()
        {
            // A saved value like "C:\A|c:\a||D:\B" becomes ["C:\A", "D:\B"]: blank entries are
            // dropped and Distinct keeps the first spelling of each case-insensitive duplicate.
            var srcs = Settings.GetString("vault.sources");
            if (!string.IsNullOrWhiteSpace(srcs))
                _sources = srcs.Split('|').Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (_sources.Count == 0)
                _sources = TallyVault.DetectTallySourceDirs();   // first run: auto-detect default install paths

            var vdir = Settings.GetString("vault.dir");
            // With no saved vault folder, the default is derived from the current source list, so
            // it depends on the step above.
            _vaultDir = !string.IsNullOrWhiteSpace(vdir) ? vdir : TallyVault.DefaultVaultDir(_sources);

            ChkDailyAuto.IsChecked = Settings.GetBool("vault.daily", false);
            RenderConfig();
        }

        void SaveConfig()
        {
            Settings.Set("vault.sources", string.Join("|", _sources));
            // A null vault folder is saved as empty, which LoadSettings treats as unset and
            // replaces with the derived default.
            Settings.Set("vault.dir", _vaultDir ?? "");
        }

        void RenderConfig()
        {
            SourcesSummary.Text = _sources.Count == 0
                ? "No Tally/Busy/Marg folder detected yet. Click 'Add Tally / Busy folder...' to pick your Data folder."
                : string.Join("   |   ", _sources);
            VaultDirText.Text = _vaultDir ?? "-";
            // Only the first source is compared, e.g. source "C:\Tally\Data" with vault
            // "c:\Backup" shows the warning, while a second source on the vault's drive does not.
            bool drivePairWarning = _sources.Count > 0 && !string.IsNullOrWhiteSpace(_vaultDir)
                && FileRecovery.NormalizeDriveLetter(_sources[0]).Equals(FileRecovery.NormalizeDriveLetter(_vaultDir), StringComparison.OrdinalIgnoreCase);
            VaultDriveWarn.Visibility = drivePairWarning ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        void RefreshSnapshots()
        {
            var snaps = TallyVault.ListSnapshots(_vaultDir);
            SnapsList.ItemsSource = snaps;
            // The placeholder is shown when the list is empty, whatever the reason.
            EmptySnaps.Visibility = snaps.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        void BtnAddSource_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Select your Tally, Busy, or Marg accounting Data folder:";
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                // Picking a folder already in the list changes nothing, though the config is still
                // saved and redrawn.
                if (!_sources.Contains(dlg.SelectedPath, StringComparer.OrdinalIgnoreCase))
                    _sources.Add(dlg.SelectedPath);
                SaveConfig(); RenderConfig();
            }
        }

        void BtnDetect_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var found = TallyVault.DetectTallySourceDirs();
            foreach (var d in found)
                if (!_sources.Contains(d, StringComparer.OrdinalIgnoreCase)) _sources.Add(d);
            SaveConfig(); RenderConfig();
            // The count is of folders found, including ones that were already in the list, so it
            // can exceed the number actually added.
            Ui.Say(StatusMsg, found.Count > 0 ? "Detected " + found.Count + " accounting folder(s)." : "No default Tally folder found on C: or D: — use 'Add Tally / Busy folder...'.", found.Count > 0);
        }

        void BtnChooseVault_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Choose a safe vault folder (ideally on D:\\ or an external USB drive):";
                // The dialog opens at the current vault only if that folder still exists.
                if (Directory.Exists(_vaultDir)) dlg.SelectedPath = _vaultDir;
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                var chosen = dlg.SelectedPath;
                // A path of three characters or fewer is a drive root such as "D:\", so it becomes
                // "D:\DREAM_Tally_Vault" rather than the bare root.
                if (chosen.Length <= 3) chosen = Path.Combine(chosen, "DREAM_Tally_Vault");

                // Same ransomware-safe destination guard the File Recovery Panel enforces.
                if (!FileRecovery.IsSafeRecoveryDestination(chosen, out var unsafeReason))
                {
                    // On rejection the previous vault folder is kept and nothing is saved.
                    Ui.Problem(this, unsafeReason);
                    return;
                }

                _vaultDir = chosen;
                // The snapshot list is reloaded because the new folder may hold different
                // snapshots.
                SaveConfig(); RenderConfig(); RefreshSnapshots();
            }
        }

        void ChkDailyAuto_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Saved at once; IsChecked is nullable, so only an explicit true is stored as true.
            Settings.Set("vault.daily", ChkDailyAuto.IsChecked == true);
        }

        async void BtnBackupNow_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_busy) return;
            // Checked before _busy is set, so this early exit leaves the UI untouched.
            if (_sources.Count == 0) { Ui.Info(this, "Add at least one Tally / Busy / Marg data folder first."); return; }
            _busy = true;
            BtnBackupNow.IsEnabled = false;
            BusyPanel.Visibility = System.Windows.Visibility.Visible;
            BusyText.Text = "Starting safe read-only Tally snapshot...";
            StatusMsg.Visibility = System.Windows.Visibility.Collapsed;

            // Passphrase, sources and folder are copied here on the UI thread, because the worker
            // cannot read WPF controls and the add and detect buttons can still change _sources
            // during the run.
            var pass = TxtPassphrase.Password ?? "";
            var srcs = _sources.ToList();
            var vdir = _vaultDir;

            try
            {
                // Progress messages come from the worker thread, so each is posted to the UI
                // thread with BeginInvoke without waiting; the run cannot be cancelled.
                var run = await System.Threading.Tasks.Task.Run(() => TallyVault.CreateSnapshot(srcs, vdir, pass, 30,
                    msg => Dispatcher.BeginInvoke(new System.Action(() => { BusyText.Text = msg; })), CancellationToken.None));

                _lastRun = run;
                // Recorded as an eight-digit year-month-day string, only after a snapshot
                // succeeds.
                Settings.Set("vault.last_day", DateTime.Now.ToString("yyyyMMdd"));
                // Revealed only after a success, so the share button always has a _lastRun to use.
                BtnWhatsApp.Visibility = System.Windows.Visibility.Visible;
                Ui.Say(StatusMsg, "Snapshot verified: " + run.Snapshot.FileName + " (" + run.FilesCopied + " files, " + run.Snapshot.SizeText + ", SHA " + run.Snapshot.Sha256Short + ").", true);
                // Reloaded so the new snapshot shows up in the list.
                RefreshSnapshots();
            }
            catch (Exception ex) { Ui.Say(StatusMsg, ex.Message, false); }
            finally
            {
                // Runs on success and failure alike, so the page never stays locked after an
                // exception.
                BusyPanel.Visibility = System.Windows.Visibility.Collapsed;
                BtnBackupNow.IsEnabled = true;
                _busy = false;
            }
        }

        void BtnWhatsApp_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Does nothing until a backup has succeeded on this page.
            if (_lastRun == null) return;
            WinTools.OpenUrl(TallyVault.BuildWhatsAppSummaryUrl(_lastRun));
        }

        void BtnOpenVault_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_vaultDir)) WinTools.OpenFolder(_vaultDir);
        }

        async void BtnRestoreSnap_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_busy) return;
            var btn = sender as Button;
            // The snapshot comes from the Tag of the button in the clicked list row; a click
            // without a VaultSnapshot tag is ignored.
            var snap = btn?.Tag as VaultSnapshot;
            if (snap == null) return;

            var pass = TxtPassphrase.Password ?? "";
            // Only encrypted snapshots need a passphrase; an unencrypted one restores with an
            // empty string.
            if (snap.Encrypted && string.IsNullOrEmpty(pass))
            {
                Ui.Info(this, "This snapshot is AES-256 encrypted. Enter your vault passphrase in the box above first, then click Restore.");
                return;
            }

            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Choose a destination folder (a fresh TallyRestore_... subfolder will be created inside so live Tally data is never overwritten):";
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                var dest = dlg.SelectedPath;
                // Same drive-root guard as the vault chooser: "E:\" becomes
                // "E:\DREAM_Tally_Restore".
                if (dest.Length <= 3) dest = Path.Combine(dest, "DREAM_Tally_Restore");

                // _busy is set only after the dialog is accepted, so cancelling the dialog never
                // leaves the page marked busy.
                _busy = true;
                BusyPanel.Visibility = System.Windows.Visibility.Visible;
                BusyText.Text = "Verifying & restoring " + snap.FileName + "...";
                try
                {
                    // RestoreSnapshot returns the folder it restored into, which is then reported
                    // and opened.
                    var root = await System.Threading.Tasks.Task.Run(() => TallyVault.RestoreSnapshot(snap.FullPath, dest, pass, CancellationToken.None));
                    Ui.Say(StatusMsg, "Restored safely to: " + root, true);
                    WinTools.OpenFolder(root);
                }
                catch (Exception ex) { Ui.Say(StatusMsg, "Restore failed: " + ex.Message, false); }
                finally
                {
                    BusyPanel.Visibility = System.Windows.Visibility.Collapsed;
                    _busy = false;
                }
            }
        }
    }
}
