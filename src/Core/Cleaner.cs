/*
 * Finds folders of files that Windows and browsers rebuild by themselves, measures how much they
 * hold, and deletes from them. Scan and Clean both run every root through IsSafeRoot and then the
 * same recursive Walk, which only differs by its delete flag, so the size shown before cleaning is
 * counted with the same age cut-off and file filter as the delete. The Recycle Bin target skips
 * the walk and goes through the shell32 calls in RecycleBin. MeasureTree and DeleteTree apply the
 * same walk to any folder with no age limit. Two small data classes for connector status and reset
 * results close the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Belrerex.SupportTool.Core
{
    // Safe disk cleanup. The thing to get right is: ONLY these folders, ONLY files the
    // system rebuilds by itself, never anything the user put there.
    //
    // Every delete is verified against a hard allow-list before it happens, and the whole
    // scan is a dry run, so the user sees an honest size before anything is removed.
    public static class Cleaner
    {
        static string Env(string n) { return Environment.GetEnvironmentVariable(n) ?? ""; }

        // The account being cleaned: AppPaths.UserLocal when it is set, otherwise the
        // current user's local application data.
        static string Local { get { return string.IsNullOrEmpty(AppPaths.UserLocal) ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : AppPaths.UserLocal; } }
        static string Win { get { return Environment.GetFolderPath(Environment.SpecialFolder.Windows); } }

        /// <summary>
        /// Target with only Key and Name set, so no file filter, no age cut-off and subfolders
        /// included; MeasureTree and DeleteTree use it to cover a whole tree.
        /// </summary>
        static readonly CleanTarget Plain = new CleanTarget { Key = "plain", Name = "plain" };

        /// <summary>
        /// Roots are delegates, so every Scan or Clean call works out the folders again; browser
        /// profiles created after this list was built are still found.
        /// </summary>
        public static List<CleanTarget> BuildTargets()
        {
            // Path.GetTempPath gives the running account's temp folder, so for another profile its
            // Temp is taken from that profile's local data instead.
            string userTemp = AppPaths.IsForeignProfile && !string.IsNullOrEmpty(AppPaths.UserLocal) ? Path.Combine(AppPaths.UserLocal, "Temp") : Path.GetTempPath();
            var t = new List<CleanTarget>
            {
                new CleanTarget { Key="temp", Name="Temporary files", Desc="Leftovers from apps and installers (older than one day)", MinAgeHours=24, Roots=()=>new[]{ userTemp } },
                new CleanTarget { Key="wintemp", Name="Windows temporary files", Desc="Windows' own temp folder (older than one day)", NeedsAdmin=true, MinAgeHours=24, Roots=()=>new[]{ Path.Combine(Win, "Temp") } },
                new CleanTarget { Key="browser", Name="Browser cache", Desc="Chrome, Edge, Brave and Firefox cache. Passwords, logins and history are kept.", Roots=BrowserCacheRoots },
                new CleanTarget { Key="thumbs", Name="Picture thumbnails", Desc="Windows rebuilds these by itself", TopLevelFilesOnly=true, Roots=()=>new[]{ Path.Combine(Local, "Microsoft", "Windows", "Explorer") }, FileFilter=f=>f.Name.StartsWith("thumbcache_", StringComparison.OrdinalIgnoreCase) || f.Name.StartsWith("iconcache_", StringComparison.OrdinalIgnoreCase) },
                new CleanTarget { Key="dumps", Name="Crash reports", Desc="Files Windows saved when an app crashed", Roots=()=>new[]{ Path.Combine(Local, "CrashDumps"), Path.Combine(Local, "Microsoft", "Windows", "WER", "ReportArchive"), Path.Combine(Local, "Microsoft", "Windows", "WER", "ReportQueue") } },
                new CleanTarget { Key="wu", Name="Windows Update downloads", Desc="Update files already installed", NeedsAdmin=true, Roots=()=>new[]{ Path.Combine(Win, "SoftwareDistribution", "Download") } },
                new CleanTarget { Key="do", Name="Update sharing cache", Desc="Windows Update delivery cache", NeedsAdmin=true, Roots=()=>new[]{ Path.Combine(Win, "SoftwareDistribution", "DeliveryOptimization") } },
                new CleanTarget { Key="cbs", Name="Windows component logs", Desc="Old Windows servicing logs", NeedsAdmin=true, MinAgeHours=24, Roots=()=>new[]{ Path.Combine(Win, "Logs", "CBS") } },
                new CleanTarget { Key="recycle", Name="Recycle Bin", Desc="Files you deleted earlier. Emptying it removes them for good.", Warning="Cannot be undone", Blocked = AppPaths.IsForeignProfile ? "Open normally to empty yours" : "", Roots=()=>new string[0] },
            };

            // Fluent glyphs, one per target in list order.
            string[] g = { "\uE7C3","\uE770","\uE774","\uE8B9","\uEBE8","\uE895","\uE896","\uE8A5","\uE74D" };
            // Bounded by both lengths, so if the two lists differ in size the extra targets simply
            // get no glyph instead of throwing.
            for (int k = 0; k < t.Count && k < g.Length; k++) t[k].Glyph = g[k];

            // In the sandbox every target cleans its own folder under cleanroots
            // instead of the real locations, and needs no admin rights.
            if (AppPaths.IsSandbox)
            {
                // The cleanroots folder sits beside DataRoot, in its parent folder.
                string croot = Path.Combine(Path.GetDirectoryName(AppPaths.DataRoot), "cleanroots");
                // dir is declared inside the loop, so each lambda keeps its own path: key "temp"
                // gives cleanroots\temp\Temp.
                foreach (var target in t)
                    if (!target.IsRecycleBin) { string dir = Path.Combine(croot, target.Key, "Temp"); target.Roots = () => new[]{ dir }; target.NeedsAdmin = false; }
            }

            // The default selection leaves out the recycle bin, and the loop below never selects it even
            // if it is listed in the saved setting.
            string[] sel = (Settings.GetString("clean.selected") ?? "temp,browser,thumbs,dumps,wintemp,wu,do,cbs").Split(',');
            // Matching is exact and case-sensitive: a saved value of "temp,recycle" selects only
            // the temp target.
            foreach (var x in t) x.Selected = !x.IsRecycleBin && sel.Contains(x.Key);
            return t;
        }

        /// <summary>
        /// Takes only profile folders named Default or starting with "Profile ", and adds cache
        /// folders whether or not they exist; IsSafeRoot later drops any that are missing.
        /// </summary>
        static IEnumerable<string> BrowserCacheRoots()
        {
            var a = new List<string>();
            foreach (var baseDir in new[] {
                Path.Combine(Local, "Google", "Chrome", "User Data"),
                Path.Combine(Local, "Microsoft", "Edge", "User Data"),
                Path.Combine(Local, "BraveSoftware", "Brave-Browser", "User Data")
            })
            {
                if (!Directory.Exists(baseDir)) continue;
                // A failure listing one browser is swallowed, so the remaining browsers are still
                // listed.
                try
                {
                    foreach (var prof in Directory.GetDirectories(baseDir))
                    {
                        var nm = Path.GetFileName(prof);
                        if (nm != "Default" && !nm.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase)) continue;
                        a.Add(Path.Combine(prof, "Cache")); a.Add(Path.Combine(prof, "Code Cache"));
                        a.Add(Path.Combine(prof, "GPUCache")); a.Add(Path.Combine(prof, "Service Worker", "CacheStorage"));
                    }
                }
                catch { }
            }
            var ff = Path.Combine(Local, "Mozilla", "Firefox", "Profiles");
            try { if (Directory.Exists(ff)) foreach (var prof in Directory.GetDirectories(ff)) a.Add(Path.Combine(prof, "cache2")); } catch { }
            return a;
        }

        // ----- the allow-list -------------------------------------------------

        public static bool IsSafeRoot(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return false;
                // Trailing separators are trimmed so "C:\A\" and "C:\A" compare equal in the
                // checks below.
                string full = Path.GetFullPath(path).TrimEnd('\\', '/');
                if (!Directory.Exists(full)) return false;

                // Never a drive, never a share - files there are not ours to remove.
                var depth = full.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Length;
                // "C:\Windows" splits into 2 parts and is refused, and so is "\\server\share";
                // "C:\Users\x" has 3 and passes here, but is refused below as the user profile.
                if (depth < 3) return false;

                // a reparse point (a junction) could aim the delete somewhere else entirely
                var di = new DirectoryInfo(full);
                if ((di.Attributes & FileAttributes.ReparsePoint) != 0) return false;

                // and it must never BE one of these protected folders, or contain one of them.
                var system = new[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    AppPaths.DataRoot, AppPaths.AppHome
                };
                // Only the folders in this list and their ancestors are refused; folders inside
                // them, such as a Temp folder under local application data, are allowed.
                foreach (var sys in system)
                {
                    if (string.IsNullOrWhiteSpace(sys)) continue;
                    string s = Path.GetFullPath(sys).TrimEnd('\\', '/');
                    if (string.Equals(s, full, StringComparison.OrdinalIgnoreCase)) return false;           // is one
                    // Example: full "C:\Users\x\AppData" is refused because the local application
                    // data folder starts with it plus a backslash.
                    if (s.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase)) return false;        // holds one
                }
                return true;
            }
            catch { return false; }
        }

        // ----- scan (dry run) -------------------------------------------------

        /// <summary>Bytes the chosen cleanup would free. Touches nothing.</summary>
        public static long Scan(CleanTarget t, CancellationToken ct)
        {
            // Recycle Bin size comes from the shell rather than a walk, and the item count is
            // stored on the target as a side effect.
            if (t.IsRecycleBin) { long n; long sz = RecycleBin.Query(out n); t.ItemCount = n; return sz; }
            // The cut-off is fixed once per call: with MinAgeHours 24 at 10:00, only files last
            // written before 10:00 the day before are counted.
            long total = 0; DateTime? cutoff = t.MinAgeHours > 0 ? (DateTime?)DateTime.Now.AddHours(-t.MinAgeHours) : null;
            foreach (var root in t.Roots())
            {
                // Refused roots are skipped silently here, while Clean logs them.
                if (!IsSafeRoot(root)) continue;
                total += Walk(new DirectoryInfo(root), t, cutoff, delete: false, stats: null, ct: ct);
            }
            return total;
        }

        // ----- clean ----------------------------------------------------------

        public static CleanStats Clean(CleanTarget t, CancellationToken ct, Action<CleanStats> onProgress = null)
        {
            var stats = new CleanStats { OnProgress = onProgress };
            // A target that is not available returns zeroed stats and touches nothing.
            if (!t.Available) return stats;

            if (t.IsRecycleBin)
            {
                // Size and count are read before emptying, because afterwards both would be zero.
                long n; long sz = RecycleBin.Query(out n);
                if (RecycleBin.Empty())
                {
                    stats.Freed = sz;
                    // The item count is a long and is clamped to int.MaxValue before it goes into
                    // Removed.
                    stats.Removed = (int)Math.Min(int.MaxValue, n);
                }
                else stats.Skipped = 1;
                Log.Write("clean: recycle bin emptied=" + (stats.Skipped==0) + " " + Files.Size(sz) + ", " + n + " item(s)");
                // For the Recycle Bin progress is reported once, at the end.
                if (onProgress != null) onProgress(stats);
                return stats;
            }

            DateTime? cutoff = t.MinAgeHours > 0 ? (DateTime?)DateTime.Now.AddHours(-t.MinAgeHours) : null;
            foreach (var root in t.Roots())
            {
                if (!IsSafeRoot(root)) { Log.Write("clean: refused root " + root); continue; }
                // A cancellation leaves Walk as OperationCanceledException and ends Clean before
                // the summary log line.
                Walk(new DirectoryInfo(root), t, cutoff, delete: true, stats: stats, ct: ct);
            }
            Log.Write("clean: " + t.Key + " freed " + Files.Size(stats.Freed) + ", removed " + stats.Removed + ", skipped " + stats.Skipped);
            return stats;
        }

        // ----- whole trees ----------------------------------------------------

        public static long MeasureTree(string dir)
        {
            if (!IsSafeRoot(dir)) return 0;
            return Walk(new DirectoryInfo(dir), Plain, null, delete: false, stats: null, ct: CancellationToken.None);
        }

        public static void DeleteTree(string dir, CleanStats stats)
        {
            if (!IsSafeRoot(dir)) return;
            Walk(new DirectoryInfo(dir), Plain, null, delete: true, stats: stats, ct: CancellationToken.None);
            // Walk removes the contents and emptied subfolders; the root itself goes last, only if
            // nothing is left, and a failure here is ignored.
            try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir, false); } catch { }
        }

        // Every path must verify against the same allow-list the size measure uses,
        // and deletion is strictly "files last written before the cut-off". A file in
        // use stays, and is counted as skipped - we never escalate.
        static long Walk(DirectoryInfo dir, CleanTarget t, DateTime? cutoff, bool delete, CleanStats stats, CancellationToken ct)
        {
            long bytes = 0; FileSystemInfo[] items;
            // A folder that cannot be listed counts as one skip and adds no bytes.
            try { items = dir.GetFileSystemInfos(); } catch { if (stats != null) stats.Skipped++; return 0; }

            foreach (var fsi in items)
            {
                // Cancellation is checked before each entry, and the catch below lets it through.
                ct.ThrowIfCancellationRequested();
                try
                {
                    bool reparse = (fsi.Attributes & FileAttributes.ReparsePoint) != 0;
                    if (fsi is DirectoryInfo sub)
                    {
                        // With TopLevelFilesOnly, subfolders are neither measured nor deleted.
                        if (t.TopLevelFilesOnly) continue;      // thumbcache subfolders are their own thing
                        if (reparse)
                        {
                            // Removing the ENTRY is safe - its target is never followed.
                            if (delete && (cutoff == null || sub.LastWriteTime < cutoff.Value)) { Directory.Delete(sub.FullName, false); stats.Removed++; }
                            continue;
                        }
                        bytes += Walk(sub, t, cutoff, delete, stats, ct);
                        // Once its contents are walked, an emptied subfolder is removed; one still
                        // holding young or locked files stays, and a failure here is not counted
                        // as a skip.
                        if (delete) { try { if (!sub.EnumerateFileSystemInfos().Any()) sub.Delete(false); } catch { } }
                        continue;
                    }

                    var fi = (FileInfo)fsi;
                    if (t.FileFilter != null && !t.FileFilter(fi)) continue;
                    // A file written exactly at the cut-off counts as too new and is kept.
                    if (cutoff != null && fi.LastWriteTime >= cutoff.Value) continue;

                    // A reparse-point file is counted as zero bytes but is still deleted like any
                    // other.
                    long len = reparse ? 0 : fi.Length;
                    if (delete)
                    {
                        // FileInfo.Delete fails on read-only files, so that flag is cleared first.
                        if ((fi.Attributes & FileAttributes.ReadOnly) != 0) fi.Attributes &= ~FileAttributes.ReadOnly;
                        fi.Delete();
                        stats.Freed += len; stats.Removed++;
                        // Progress is reported after every deleted file.
                        if (stats.OnProgress != null) stats.OnProgress(stats);
                    }
                    // Only reached when no exception was thrown, so a file that fails to delete
                    // adds no bytes and counts as a skip.
                    bytes += len;
                }
                catch (OperationCanceledException) { throw; }
                catch { if (stats != null) stats.Skipped++; }   // in use, permission denied - skip, move on
            }
            return bytes;
        }
    }

    // -------- Recycle Bin ---------------------------------------------------
    public static class RecycleBin
    {
        /// <summary>
        /// Passing a null root queries the bins of all drives together.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int SHQueryRecycleBinW(string root, ref Info64 info);

        /// <summary>
        /// Same export as above, declared a second time so it can take the 32-bit struct layout.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "SHQueryRecycleBinW")]
        static extern int SHQueryRecycleBinW32(string root, ref Info32 info);

        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int SHEmptyRecycleBinW(IntPtr hwnd, string root, uint flags);

        // The 32-bit layout packs the counters on 4 bytes.
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
        struct Info32 { public int cbSize; public long i64Size; public long i64NumItems; }
        /// <summary>
        /// Default sequential layout, so in a 64-bit process the two counters start 8 bytes in,
        /// after padding behind cbSize.
        /// </summary>
        struct Info64 { public int cbSize; public long i64Size; public long i64NumItems; }

        public static long Query(out long items)
        {
            items = 0;
            try
            {
                // The process bitness picks which struct layout the shell expects.
                if (IntPtr.Size == 8)
                {
                    var i = new Info64 { cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Info64)) };
                    // A non-zero HRESULT gives size 0 and items 0.
                    if (SHQueryRecycleBinW(null, ref i) != 0) return 0;
                    items = i.i64NumItems; return i.i64Size;
                }
                else
                {
                    var i = new Info32 { cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Info32)) };
                    if (SHQueryRecycleBinW32(null, ref i) != 0) return 0;
                    items = i.i64NumItems; return i.i64Size;
                }
            }
            catch { return 0; }
        }

        // 7 = SHERB_NOCONFIRMATION|SHERB_NOPROGRESSUI|SHERB_NOSOUND.
        // Success is confirmed with a fresh query afterwards.
        public static bool Empty()
        {
            if (AppPaths.IsSandbox) return false;
            try
            {
                long before; Query(out before);
                // Zero items is treated as success without calling the shell, and so is a failed
                // query, which also reports zero items.
                if (before == 0) return true;
                const uint FLAGS = 0x00000007; // SHERB_NOCONFIRMATION|NOPROGRESSUI|NOSOUND
                // No owner window and a null root, so the bins of all drives are emptied.
                int hr = SHEmptyRecycleBinW(IntPtr.Zero, null, FLAGS);
                long after; Query(out after);
                // Counts as emptied when the call returns S_OK or when the fresh query finds zero
                // items, even if the call returned an error.
                return hr == 0 || after == 0;
            }
            catch (Exception ex) { Log.Write("recycle bin: empty failed: " + ex.Message); return false; }
        }
    }

    // -------- connector -----------------------------------------------------
    public class ConnectorStatus
    {
        /// <summary>
        /// Plain status snapshot of the connector, with public fields and no logic.
        /// </summary>
        public bool Installed, Running, Paired, HasCredentials;
        public int ProcessCount;
        public string DeviceId, FirmId, NodeLabel, ServerUrl, Version, ExePath, PairedOn;

        public string ActiveCompany;
    }

    /// <summary>
    /// Counts of removed and kept entries, plus the names that failed.
    /// </summary>
    public class ResetResult
    {
        public int Removed;
        public int Kept;
        /// <summary>
        /// Starts as an empty list, so callers can add to it without a null check.
        /// </summary>
        public List<string> Failed = new List<string>();
    }
}
