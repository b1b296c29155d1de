using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Belrerex.SupportTool;

namespace Belrerex.SupportTool.Core
{
    /// <summary>
    /// Manages Dream Connector, the on-premise background agent.
    /// It must ONLY ever touch the connector's own folder, never anywhere else.
    /// </summary>
    public static class ConnectorOps
    {
        /// <summary>The connector's process image name (also the name of its data folder).</summary>
        public const string ProcName = "DreamConnector";

        static string P(string name) { return Path.Combine(AppPaths.DataRoot, name); }

        public static int RunningCount()
        {
            // Sandbox simulation hook: lets the harness be tested with the connector
            // shown as running, without touching a real process.
            if (Environment.GetEnvironmentVariable("BELREREX_FAKE_RUNNING") == "1") return 1;

            if (AppPaths.IsSandbox) return 0;   // never inspect real processes in sandbox
            try
            {
                var procs = Process.GetProcessesByName(ProcName);
                int n = procs.Length;
                // Process objects hold handles, so they are disposed once counted.
                foreach (var p in procs) p.Dispose();
                return n;
            }
            catch { return 0; }
        }

        public static bool IsRunning() { return RunningCount() > 0; }

        /// <summary>Stop the connector and wait for it to exit. Returns true if it is no longer running.</summary>
        public static bool Stop()
        {
            if (!IsRunning()) return true;
            // In sandbox nothing real can be stopped, so a simulated running connector reports
            // failure.
            if (AppPaths.IsSandbox) return false;

            Log.Write("connector: stopping process(es)");
            try
            {
                var psi = new ProcessStartInfo("taskkill.exe", "/F /T /IM DreamConnector.exe")
                { CreateNoWindow = true, UseShellExecute = false };
                // taskkill /T also ends child processes; the 15 s wait only bounds taskkill
                // itself, not the exit of the connector.
                using (var p = Process.Start(psi)) p.WaitForExit(15000);
            }
            catch (Exception ex) { Log.Write("connector: taskkill failed: " + ex.Message); }

            // Then wait — possibly for a few processes to drain.
            for (int i = 0; i < 20; i++)
            {
                // Up to 20 × 600 ms, about 12 s, for the processes to vanish after the kill.
                Thread.Sleep(600);
                if (!IsRunning()) return true;
            }
            return false;
        }

        /// <summary>Locate the connector executable: freshness manifest first, then the known install locations.</summary>
        public static string FindExe()
        {
            var candidates = new List<string>();
            var manifest = Json.ReadFile(P("connector_freshness.json"));
            string fromManifest = Json.Str(manifest, "executable");
            if (!string.IsNullOrWhiteSpace(fromManifest)) candidates.Add(fromManifest);

            // DataRoot's parent is expected to hold Programs\Dream Connector; if DataRoot has no
            // parent the empty root makes that candidate a relative path.
            string root = Path.GetDirectoryName(AppPaths.DataRoot) ?? "";
            candidates.Add(Path.Combine(root, "Programs", "Dream Connector", "DreamConnector.exe"));
            candidates.Add(P("DreamConnector.exe"));

            // The order of candidates is the priority order; the manifest path wins whenever that
            // file exists.
            return candidates.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Start the connector the normal way, confirm it stayed up,
        /// and return null on success or a plain-English reason on failure.
        /// </summary>
        public static string Start()
        {
            if (AppPaths.IsSandbox) return "Sandbox mode: not starting anything.";

            // Must be started as the desktop user, not as an administrator.
            if (AppInfo.IsAdmin)
                return "This window is running as administrator. Starting the connector from here would run it under the wrong account. Close this window, open the Support Tool normally, and try again.";

            // Already running counts as success, so Start is safe to call twice.
            if (IsRunning()) return null;

            string exe = FindExe();
            if (exe == null) return "The connector program was not found on this computer. Install it from belrerex.online first.";

            try
            {
                // Shell execute with the exe's own folder as working directory matches a normal
                // double-click launch.
                var psi = new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) };
                Process.Start(psi);
                Log.Write("connector: started " + exe);

                // It is slow to launch — give it a good, honest wait.
                for (int i = 0; i < 20; i++)
                {
                    // Up to 20 × 500 ms, about 10 s, before reporting that it did not stay open.
                    Thread.Sleep(500);
                    if (IsRunning()) return null;
                }
                return "The connector was launched but did not stay open. Restart the computer and try again.";
            }
            catch (Exception ex)
            {
                return "Could not start the connector: " + ex.Message;
            }
        }

        public static ConnectorStatus GetStatus()
        {
            var s = new ConnectorStatus();
            s.ProcessCount = RunningCount();
            s.Running      = s.ProcessCount > 0;

            // Without the data folder everything beyond process count stays at its defaults.
            if (!Directory.Exists(AppPaths.DataRoot)) return s;      // not installed
            s.Installed = true;
            s.ExePath   = FindExe();

            // ---- pairing: config.json is the source of truth --------------------
            var cfg = Json.ReadFile(P("config.json"));
            s.DeviceId  = Json.Str(cfg, "device_id");
            s.FirmId    = Json.Str(cfg, "firm_id");
            s.NodeLabel = Json.Str(cfg, "node_label");
            s.ServerUrl = Json.Str(cfg, "dream_url");
            // Pairing needs both ids; either one blank means unpaired.
            s.Paired    = !string.IsNullOrWhiteSpace(s.DeviceId) && !string.IsNullOrWhiteSpace(s.FirmId);

            var id = Json.ReadFile(P("identity.json"));
            s.HasCredentials = !string.IsNullOrWhiteSpace(Json.Str(id, "agent_id"))
                            && !string.IsNullOrWhiteSpace(Json.Str(id, "agent_token"));

            try
            {
                // The identity file's last write time stands in for the pairing date.
                if (File.Exists(P("identity.json")))
                    s.PairedOn = File.GetLastWriteTime(P("identity.json")).ToString("dd MMM yyyy, HH:mm");
            }
            catch { }

            // ---- version: freshness manifest, else the tray file ----------------
            s.Version = Json.Str(Json.ReadFile(P("connector_freshness.json")), "connector_version")
                     ?? Json.Str(Json.ReadFile(P("health-tray.json")), "version")
                     ?? Json.Str(Json.ReadFile(P("run_marker.json")), "version");

            s.ActiveCompany = Json.Str(Json.ReadFile(P("health_snapshot.json")), "active_company");
            return s;
        }

        // =================================================================
        //  Mutating operations — these actually change things on the computer.
        //  They only ever act on DreamConnector paths.
        // =================================================================

        /// <summary>Throws unless the path is a proper DreamConnector folder. The last line of defence.</summary>
        public static string AssertSafePath(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) throw new InvalidOperationException("connector path is empty");
            // Trailing separators are trimmed so that Path.GetFileName returns the last folder
            // name rather than an empty string.
            string full = Path.GetFullPath(p).TrimEnd('\\', '/');

            // Must literally be a DreamConnector directory…
            if (!string.Equals(Path.GetFileName(full), ProcName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("refusing: '" + full + "' is not a " + ProcName + " folder");

            // …and must be deep enough that we can't have been handed the drive or a top-level folder itself.
            var parts = full.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // With "C:" counted as a part, "C:\DreamConnector" has two parts and is refused;
            // "C:\Users\DreamConnector" has three and passes.
            if (parts.Length < 3)
                throw new InvalidOperationException("refusing: path too shallow: " + full);

            return full;
        }

        /// <summary>The connector's own .exe is never part of a backup — it is the application, not data.</summary>
        static bool IsAppFile(string name)
        {
            // Matches ".exe" anywhere in the name, so "DreamConnector.exe.manifest" also counts as
            // an app file and is kept by reset and left out of backup.
            return name.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static bool SkipInBackup(string topLevelName)
        {
            string n = topLevelName.ToLowerInvariant();
            return IsAppFile(n) ||                 // the program itself, and its file manifest
                   n == "_internal" ||             // Python runtime + the app's private DLLs
                   n == "installers" ||
                   n == "updates" ||
                   n.EndsWith(".log") ||           // logs can grow large and would bloat the backup
                   n.Contains(".log.") ||
                   n.EndsWith(".lock") ||
                   n.Contains(".tmp");             // transient writer files, locked and mid-write
        }

        /// <summary>
        /// Create a zip of the identity-critical connector files SAFELY:
        ///     1. verify we are inside DreamConnector   (assert)
        ///     2. verify the files exist                (discover)
        ///     3. zip them                              (backup, verified)
        ///     4. only then ever discuss deleting.      (reset asserts again)
        /// Returns the zip path. Throws on any failure — and if the backup did not verify,
        /// the partial file is deleted rather than left as a false sense of safety.
        /// </summary>
        public static string Backup()
        {
            string root = AssertSafePath(AppPaths.DataRoot);
            if (!Directory.Exists(root))
                throw new InvalidOperationException("Nothing to back up: the connector folder does not exist.");

            Directory.CreateDirectory(AppPaths.BackupDir);
            string zip = Path.Combine(AppPaths.BackupDir,
                "belrerex_identity_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");

            int n = 0;
            bool created = false;
            try
            {
                // CreateNew fails rather than overwrite when two backups land in the same second,
                // since the name only carries seconds.
                using (var fs = new FileStream(zip, FileMode.CreateNew))
                using (var za = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    created = true;
                    foreach (var e in new DirectoryInfo(root).GetFileSystemInfos())
                    {
                        if (SkipInBackup(e.Name)) continue;
                        // Links at the top are skipped so the backup cannot pull in files from
                        // outside the connector folder.
                        if ((e.Attributes & FileAttributes.ReparsePoint) != 0) continue;   // never follow links
                        if (e is DirectoryInfo) n += AddDir(za, (DirectoryInfo)e, e.Name);
                        else { AddFile(za, e.FullName, e.Name); n++; }
                    }
                }
                // Thrown inside the try so the empty archive is deleted by the catch below.
                if (n == 0) throw new InvalidOperationException("The connector folder has no data files to back up.");

                // ---- verify the archive actually contains what it should ----
                using (var chk = ZipFile.OpenRead(zip))
                {
                    var names = new HashSet<string>(chk.Entries.Select(e => e.FullName), StringComparer.OrdinalIgnoreCase);
                    foreach (var must in new[] { "config.json", "identity.json", "master.key" })
                    {
                        // Only files present on disk are required; a folder lacking master.key
                        // still produces a valid backup.
                        if (!File.Exists(Path.Combine(root, must))) continue;
                        if (!names.Contains(must))
                            throw new InvalidOperationException("Backup check failed: " + must + " is missing from the backup.");
                        var entry = chk.GetEntry(must);
                        // A size match is the whole check; content is not compared, and a file
                        // growing while the connector writes to it can fail this.
                        if (entry.Length != new FileInfo(Path.Combine(root, must)).Length)
                            throw new InvalidOperationException("Backup check failed: " + must + " has the wrong size in the backup.");
                    }
                }
            }
            catch
            {
                // Deletion errors are swallowed so the original exception is the one rethrown.
                // Only a file this call created is removed: an earlier backup of the same name stays.
                try { if (created && File.Exists(zip)) File.Delete(zip); } catch { }   // never leave an unverified "backup" behind
                throw;
            }

            Log.Write("connector: backup verified at " + zip + " (" + n + " files)");
            return zip;
        }

        static int AddDir(ZipArchive za, DirectoryInfo dir, string rel)
        {
            int n = 0;
            foreach (var e in dir.GetFileSystemInfos())
            {
                if ((e.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                string entry = rel + "/" + e.Name;
                if (e is DirectoryInfo) n += AddDir(za, (DirectoryInfo)e, entry);
                else { AddFile(za, e.FullName, entry); n++; }
            }
            return n;
        }

        static void AddFile(ZipArchive za, string path, string entryName)
        {
            // FileShare.ReadWrite|Delete: the connector is usually still running while we back up.
            var entry = za.CreateEntry(entryName, CompressionLevel.Optimal);
            entry.LastWriteTime = File.GetLastWriteTime(path);   // a restore puts each file's own date back
            // FileShare.ReadWrite and Delete let the copy open files the running connector still
            // has open for writing.
            using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var dst = entry.Open())
                src.CopyTo(dst);
        }

        /// <summary>
        /// Delete a connector-owned folder WITHOUT following reparse points.
        /// Directory.Delete(path, recursive:true) can descend into a junction or symlink
        /// and remove the TARGET's contents too; here a link is only ever removed itself.
        /// </summary>
        static void SafeDeleteDir(DirectoryInfo dir)
        {
            if (dir == null || !dir.Exists) return;

            // The entry itself is a reparse point: remove the LINK, never its target.
            if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) { dir.Delete(false); return; }

            foreach (var e in dir.GetFileSystemInfos())
            {
                if ((e.Attributes & FileAttributes.ReparsePoint) != 0)   // link → remove, don't follow
                {
                    if (e is DirectoryInfo) ((DirectoryInfo)e).Delete(false);
                    else e.Delete();
                }
                else if (e is DirectoryInfo) SafeDeleteDir((DirectoryInfo)e);
                else
                {
                    e.Attributes = FileAttributes.Normal;               // clear ReadOnly so the delete can proceed
                    e.Delete();
                }
            }
            // Every child has been removed above, so a non-recursive delete is enough, and it
            // throws rather than silently leaving content if anything reappeared.
            dir.Delete(false);                                 // now empty; never recursive
        }

        /// <summary>
        /// Delete the connector's machine identity so it re-registers from scratch on the
        /// next open. Removes everything in the connector folder except the program files
        /// (.exe files and _internal).
        /// </summary>
        public static ResetResult Reset()
        {
            string root = AssertSafePath(AppPaths.DataRoot);          // nothing happens if this fails

            // Deleting while the connector runs would hit locked files and let it rewrite identity
            // mid-reset.
            if (IsRunning())
                throw new InvalidOperationException("The connector is still running - refusing to reset.");

            var result = new ResetResult();
            var top = new DirectoryInfo(root);

            foreach (var entry in top.GetFileSystemInfos())
            {
                // _internal holds the Python runtime the connector executes from, so it is kept.
                if (IsAppFile(entry.Name) || string.Equals(entry.Name, "_internal", StringComparison.OrdinalIgnoreCase))
                {
                    result.Kept++;
                    continue;
                }

                try
                {
                    // A top-level link, even to a directory, goes to the branch below and is
                    // removed as an entry, never walked.
                    if (entry is DirectoryInfo && (entry.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        SafeDeleteDir((DirectoryInfo)entry);
                    }
                    else
                    {
                        // Attributes are reset only on real files; writing attributes through a
                        // link would change the target's attributes.
                        if ((entry.Attributes & FileAttributes.ReparsePoint) == 0) entry.Attributes = FileAttributes.Normal;
                        entry.Delete();
                    }
                    result.Removed++;
                }
                catch
                {
                    result.Failed.Add(entry.Name);
                }
            }

            // The roaming folder holds machine identity that would otherwise survive the reset.
            try
            {
                if (Directory.Exists(AppPaths.RoamingRoot))
                    foreach (var e in new DirectoryInfo(AppPaths.RoamingRoot).GetFileSystemInfos())
                    {
                        // This pass does not skip reparse points at top level for files, and any
                        // single failure abandons the rest of the roaming folder, reported as one
                        // "roaming-lock" entry.
                        if (e is DirectoryInfo) SafeDeleteDir((DirectoryInfo)e); else e.Delete();
                    }
            }
            catch { result.Failed.Add("roaming-lock"); }

            // If pairing files are still on disk, the reset did NOT do what it says it did.
            // Say so plainly now, while we can, instead of reassuring the user afterwards.
            foreach (var must in new[] { "identity.json", "config.json", "master.key" })
            {
                // Deletion failures are collected instead of thrown above, so this is the point
                // where a reset that left pairing files behind is turned into an error.
                if (File.Exists(Path.Combine(root, must)))
                    throw new InvalidOperationException("Reset incomplete: " + must + " could not be removed. Use Restore to go back.");
            }

            Log.Write("connector: reset done - removed " + result.Removed + ", kept " + result.Kept
                      + ", failed: " + string.Join(", ", result.Failed));
            return result;
        }

        /// <summary>Most recent backup zip, or null.</summary>
        public static string LastBackup()
        {
            try
            {
                if (!Directory.Exists(AppPaths.BackupDir)) return null;
                // Newest is picked by last write time, not by the timestamp in the file name.
                return new DirectoryInfo(AppPaths.BackupDir).GetFiles("belrerex_identity_*.zip")
                    .OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName).FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>Restore a backup zip. Only ever writes inside DreamConnector.</summary>
        public static void Restore(string zip)
        {
            string root = AssertSafePath(AppPaths.DataRoot);
            if (zip == null || !File.Exists(zip)) throw new InvalidOperationException("Backup not found.");
            if (IsRunning()) throw new InvalidOperationException("The connector is still running - refusing to restore.");

            Directory.CreateDirectory(root);
            // The trailing separator is what makes the prefix check exact: without it
            // "C:\x\DreamConnector2\a" would start with "C:\x\DreamConnector".
            string normRoot = root + Path.DirectorySeparatorChar;

            using (var za = ZipFile.OpenRead(zip))
            {
                // A backup without the pairing file is refused outright.
                bool hasConfig = za.GetEntry("config.json") != null;
                // Refused before any file is written, so a bad archive leaves the folder as it
                // was.
                if (!hasConfig) throw new InvalidOperationException("This backup has no pairing inside it.");

                foreach (var entry in za.Entries)
                {
                    // Combining with a rooted or ".." entry name can land outside the data folder,
                    // so the full path is compared against the root plus a separator; the
                    // separator also stops a sibling such as "DreamConnectorX" from passing the
                    // prefix test.
                    string dest = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!dest.StartsWith(normRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Backup contains an unsafe path: " + entry.FullName);
                    // Entries ending in "/" are directory records with no data; extracting them as
                    // files would throw.
                    if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(dest); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Overwrite is on, so files already in the folder with the same name are
                    // replaced by the backup's copy.
                    entry.ExtractToFile(dest, true);
                }
            }

            // Confirms the pairing file really landed on disk after extraction.
            if (!File.Exists(Path.Combine(root, "config.json")))
                throw new InvalidOperationException("Restore check failed: the pairing file is missing after restore.");

            Log.Write("connector: restored from " + zip);
        }
    }

    // ---------- view models ----------

    public class SpaceItem
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public long Bytes { get; set; }
        public long FreeBytes { get; set; }
        public bool IsFolder { get; set; }
        public bool IsDrive { get; set; }
        public string SizeText { get { return Belrerex.SupportTool.Files.Size(Bytes); } }
        public double Bar { get; set; }
        public string Share { get; set; }
        public bool CanOpen { get { return IsFolder && Path != null; } }
        public string Detail
        {
            // For drives, Bytes is used space, so used plus free gives the total; e.g. 40 GB used
            // and 60 GB free shows "60 GB free of 100 GB".
            get { return IsDrive ? Belrerex.SupportTool.Files.Size(FreeBytes) + " free of " + Belrerex.SupportTool.Files.Size(Bytes + FreeBytes) : Share; }
        }
    }

    public class FoundFile : Bindable
    {
        private bool _selected;
        public string Path { get; set; }
        public string Name { get; set; }
        public string Folder { get; set; }
        public long Bytes { get; set; }
        public DateTime Modified { get; set; }
        public int Group { get; set; }
        public string GroupTitle { get; set; }
        /// <summary>
        /// Raise fires on every set, even when the value is unchanged.
        /// </summary>
        public bool Selected { get { return _selected; } set { _selected = value; Raise("Selected"); } }
        public string SizeText { get { return Files.Size(Bytes); } }
        public string Detail { get { return Folder + "   ·   changed " + Modified.ToString("dd MMM yyyy"); } }
    }
}
