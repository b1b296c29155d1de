using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Belrerex.SupportTool.Core
{
    /// <summary>Where the space is going, and which copies of a file are really the same file.</summary>
    public static class DiskScan
    {
        //  space  =============================================================

        /// <summary>Every built-in drive on the machine.</summary>
        public static List<SpaceItem> Drives()
        {
            var result = new List<SpaceItem>();
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // IsReady and the size properties can throw on a drive that goes away. The try
                    // around this skips that drive instead of failing the list.
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? "Local disk" : d.VolumeLabel;
                    result.Add(new SpaceItem
                    {
                        // the label first, then the drive letter
                        Name   = label + " (" + d.Name.TrimEnd('\\') + ")",
                        Path   = d.RootDirectory.FullName,
                        IsFolder = true,
                        IsDrive  = true,
                        Bytes  = d.TotalSize - d.TotalFreeSpace,
                        FreeBytes = d.TotalFreeSpace,
                        Bar    = d.TotalSize > 0 ? 100.0 * (d.TotalSize - d.TotalFreeSpace) / d.TotalSize : 0,
                    });
                }
                catch { }
            }
            return result;
        }

        /// <summary>The folders and files directly under a folder, biggest first.
        /// A folder's size includes everything under it, files included. Runs in parallel and reports
        /// progress, so a shop with 200 GB in a folder still gets an answer.</summary>
        public static List<SpaceItem> Children(string path, CancellationToken ct, Action<long> progress)
        {
            var items = new ConcurrentBag<SpaceItem>();
            long counted = 0;
            var di = new DirectoryInfo(path);

            // a folder that cannot be read lists nothing
            DirectoryInfo[] dirs = Array.Empty<DirectoryInfo>();
            FileInfo[] fileInfos = Array.Empty<FileInfo>();
            // Two separate tries, so a failure listing subfolders still lets the files be listed,
            // and the other way round.
            try { dirs  = di.GetDirectories(); } catch { }
            try { fileInfos = di.GetFiles(); } catch { }

            // Cancelling makes Parallel.ForEach throw OperationCanceledException to the caller; no
            // partial list is returned.
            Parallel.ForEach(dirs, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, d =>
            {
                // A junction is skipped entirely, so it is not counted and does not get a row.
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0) return;  // not into a junction
                long size = SizeOf(d, ct, n =>
                {
                    long now = Interlocked.Add(ref counted, n);
                    // Fires only when this addition steps over a multiple of 2000 files. For
                    // example, 1990 counted plus 30 gives 2020, and 2020 % 2000 = 20 is less than
                    // 30, so it reports; the next small addition does not.
                    if (progress != null && now % 2000 < n) progress(now);
                });
                items.Add(new SpaceItem { Name = d.Name, Path = d.FullName, Bytes = size, IsFolder = true });
            });

            // the smaller files at this level are grouped to "N other files"
            long looseBytes = 0; int looseCount = 0;

            // size every loose file first: "other files" has to know the total before it can weigh one against it
            long totalExtras = 0;
            foreach (var f in fileInfos) { try { totalExtras += f.Length; } catch { } }
            // At this point items holds only the subfolders, so this adds up the subfolder sizes
            // and every loose file at this level. Each Share below is measured against this
            // figure.
            long denominator = items.Sum(i => i.Bytes) + totalExtras;

            var looseFiles = fileInfos.OrderByDescending(SafeLength).ToList();
            int named = 0;
            for (int i = 0; i < looseFiles.Count; i++)
            {
                var f = looseFiles[i];
                long len = SafeLength(f);
                // shown by name only while it is a real share of the folder AND we have not listed plenty already
                bool worth = i < 200 && named < 12 && (denominator == 0 || len >= denominator / 200);
                if (worth)
                {
                    items.Add(new SpaceItem { Name = f.Name, Path = f.FullName, Bytes = len });
                    named++;
                }
                else { looseBytes += len; looseCount++; }
            }
            if (looseCount > 0)
                items.Add(new SpaceItem { Name = looseCount + " other file" + (looseCount == 1 ? "" : "s") + " in this folder", Bytes = looseBytes });

            var ordered = items.OrderByDescending(i => i.Bytes).ToList();
            // Bars are scaled to the biggest row, which fills 100%, not to the folder total.
            // Max(1, …) keeps an all-zero listing from dividing by zero.
            long largest = ordered.Count > 0 ? Math.Max(1, ordered[0].Bytes) : 1;
            foreach (var it in ordered)
            {
                it.Bar = 100.0 * it.Bytes / largest;
                it.Share = denominator > 0 ? (100.0 * it.Bytes / denominator).ToString("0.#") + "% of this folder" : "";
            }
            return ordered;
        }

        static long SafeLength(FileInfo f)
        {
            try { return f.Length; } catch { return 0; }
        }

        static long SizeOf(DirectoryInfo dir, CancellationToken ct, Action<int> counted)
        {
            long total = 0; int n = 0;
            try
            {
                foreach (var item in dir.EnumerateFileSystemInfos())
                {
                    // Cancellation is rethrown past the catch-alls below, so it ends the whole
                    // walk instead of being swallowed as an unreadable entry.
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        if ((item.Attributes & FileAttributes.ReparsePoint) != 0) continue;  // not into a junction
                        var sub = item as DirectoryInfo;
                        if (sub != null) total += SizeOf(sub, ct, counted);
                        else { total += ((FileInfo)item).Length; n++; }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { }   // one unreadable entry does not end the folder
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }
            // Each call reports only the files directly in its own folder, once, after its entries
            // are walked. Nested folders report for themselves.
            if (n > 0) counted(n);
            return total;
        }

        //  duplicates  ========================================================

        /// <summary>Folders that are always cluttered and always produce false "duplicates".</summary>
        static readonly string[] SkipDirNames =
        {
            "$recycle.bin", "system volume information", "windows", "program files", "program files (x86)",
            "programdata", "appdata", "node_modules", "$windows.~bt", "$windows.~ws", "recovery",
        };

        /// <summary>Where people actually keep their own files. A whole drive is far too big to hash.</summary>
        public static List<string> DefaultRoots()
        {
            var roots = new List<string>();
            if (AppPaths.IsForeignProfile)
            {
                // under a different account's profile
                foreach (var f in new[] { "Desktop", "Documents", "Downloads", "Pictures", "Videos", "Music" })
                    roots.Add(Path.Combine(AppPaths.UserProfile, f));
            }
            else
            {
                roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.Personal));     // Documents
                roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
                roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
                roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
                roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
            }
            // Empty paths and folders that do not exist are dropped. The same folder reached
            // twice, differing only in case, is kept once.
            return roots.Where(r => !string.IsNullOrEmpty(r) && Directory.Exists(r)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // data files of accounting software and databases: a folder holding one is that software's data,
        // not the customer's loose copies, so its files are left out.
        static readonly string[] AccountingExt = { ".900", ".1800", ".tsf", ".tbk", ".tbk900", ".bds", ".mdf", ".ldf" };

        static void Collect(DirectoryInfo dir, long minBytes, List<FileInfo> into, CancellationToken ct, Action<long> progress, ref long seen, bool isRoot)
        {
            ct.ThrowIfCancellationRequested();
            // Lowercased so it can match the lowercase skip list and name checks.
            string name = dir.Name.ToLowerInvariant();

            // accounting software, whatever its folder is called (TallyPrime, BusyWin, a branded Marg)
            if (name.Contains("tally") || name.Contains("busywin") || name.Contains("marg")) return;
            if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) return;
            // A root given by the caller is walked even if its name is on the skip list or starts
            // with a dot.
            if (!isRoot && (Array.IndexOf(SkipDirNames, name) >= 0 || name.StartsWith("."))) return;
            if (IsUnder(dir.FullName, AppPaths.DataRoot) || IsUnder(dir.FullName, AppPaths.AppHome)) return;

            // a folder holding accounting or database data files is left out; its subfolders are still walked
            FileInfo[] fs;
            DirectoryInfo[] subs;
            try { fs = dir.GetFiles(); subs = dir.GetDirectories(); }
            catch { return; }   // cannot read it: skip, do not stop the walk

            // When this folder holds an accounting or database data file, none of its files are
            // collected or counted toward progress, but the recursion below still runs.
            if (!Array.Exists(fs, f => Array.Exists(AccountingExt, e => e == f.Extension.ToLowerInvariant())))
            {
                foreach (var f in fs)
                {
                    try
                    {
                        // System files and reparse-point files are never offered, whatever their
                        // size.
                        if ((f.Attributes & (FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                        if (f.Length >= minBytes) into.Add(f);
                    }
                    catch { }
                }
                seen += fs.Length;
                if (progress != null) progress(seen);
            }

            foreach (var sub in subs) Collect(sub, minBytes, into, ct, progress, ref seen, false);
        }

        static bool IsUnder(string path, string parent)
        {
            // With no parent set, nothing is excluded.
            if (string.IsNullOrEmpty(parent)) return false;
            // Trimming the trailing backslash and requiring "\" after the parent keeps "C:\Data2"
            // from counting as under "C:\Data".
            string p = Path.GetFullPath(parent).TrimEnd('\\'), f = Path.GetFullPath(path).TrimEnd('\\');
            return f.Equals(p, StringComparison.OrdinalIgnoreCase) || f.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase);
        }

        static List<FileInfo> CollectAll(IEnumerable<string> roots, long minBytes, CancellationToken ct, Action<long> progress)
        {
            var files = new List<FileInfo>();
            long seen = 0;
            foreach (var root in roots)
            {
                if (!Directory.Exists(root)) continue;
                Collect(new DirectoryInfo(root), minBytes, files, ct, progress, ref seen, true);
            }
            // the same file reached twice is still one file on disk
            return files.GroupBy(f => f.FullName, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        }

        static FoundFile ToFound(FileInfo f)
        {
            return new FoundFile
            {
                Path = f.FullName, Name = f.Name, Folder = f.DirectoryName,
                Bytes = f.Length, Modified = f.LastWriteTime, GroupTitle = "",
            };
        }

        /// <summary>The biggest single files, most space first.</summary>
        public static List<FoundFile> Largest(IEnumerable<string> roots, long minBytes, int max, CancellationToken ct, Action<long> progress)
        {
            var biggest = CollectAll(roots, minBytes, ct, progress).OrderByDescending(f => f.Length).Take(max);
            return biggest.Select(ToFound).ToList();
        }

        /// <summary>
        /// Files that are byte-for-byte the same file, found three ways: by size (cheap, eliminates almost
        /// everything), then by a hash of the first and last 64 KB, then by a hash of all of it. That is what makes
        /// ten gigabytes of video and installers tractable without reading the whole drive.
        /// </summary>
        public static List<List<FoundFile>> Duplicates(IEnumerable<string> roots, long minBytes, CancellationToken ct, Action<long> progress, Action<string> stage)
        {
            if (stage != null) stage("Looking through folders...");
            var candidates = CollectAll(roots, minBytes, ct, progress);

            var groups = new List<List<FoundFile>>();

            // size first - an unrelated file of the same size just means a few extra quick hashes
            var bySize = candidates.GroupBy(f => f.Length).Where(g => g.Count() > 1).ToList();

            if (stage != null) stage("Comparing files that are the same size...");
            foreach (var bucket in bySize)
            {
                ct.ThrowIfCancellationRequested();
                // The quick hash runs only inside a same-size bucket, and the full hash only
                // inside a quick-hash match. Most files are never read in full.
                var quick = bucket.GroupBy(f => HashOf(f, true, ct)).Where(g => g.Key != null && g.Count() > 1);
                foreach (var q in quick)
                {
                    var full = q.GroupBy(f => HashOf(f, false, ct)).Where(g => g.Key != null && g.Count() > 1);
                    foreach (var g in full)
                        groups.Add(g.OrderBy(f => f.LastWriteTimeUtc).Select(ToFound).ToList());
                }
            }

            groups = groups.OrderByDescending(g => g[0].Bytes * (g.Count - 1)).ToList();
            for (int i = 0; i < groups.Count; i++)
            {
                foreach (var f in groups[i]) f.Group = i;
                groups[i][0].GroupTitle = groups[i].Count + " identical copies  ·  " + Files.Size(groups[i][0].Bytes)
                    + " each  ·  " + Files.Size(groups[i][0].Bytes * (groups[i].Count - 1)) + " wasted";
            }
            return groups;
        }

        static string HashOf(FileInfo f, bool quick, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var stream = new FileStream(f.FullName, FileMode.Open, FileAccess.Read,
                                                   FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan))
                {
                    // The full pass, and any file of 128 KB or less, hashes the whole stream. This
                    // also makes sure a quick-hashed file is longer than 128 KB, so the head and
                    // tail do not overlap and seeking back 64 KB from the end is valid.
                    if (!quick || stream.Length <= 128 * 1024)
                        return BitConverter.ToString(sha.ComputeHash(stream));

                    // first 64 KB and last 64 KB: enough to tell two same-sized files apart
                    var buf = new byte[128 * 1024];
                    int n = ReadFully(stream, buf, 0, 64 * 1024);
                    stream.Seek(-64 * 1024, SeekOrigin.End);
                    int m = ReadFully(stream, buf, 64 * 1024, 64 * 1024);
                    // Only the bytes actually read are hashed. A short read gives a shorter input
                    // rather than one padded with zeros.
                    return BitConverter.ToString(sha.ComputeHash(buf, 0, n + m));
                }
            }
            catch { return null; }   // unreadable (locked) - not treated as a duplicate of anything
        }

        static int ReadFully(Stream s, byte[] buf, int offset, int count)
        {
            int got = 0;
            while (got < count)
            {
                // Read may return fewer bytes than asked for. The loop goes on until count is
                // reached or the stream ends (0).
                int n = s.Read(buf, offset + got, count - got);
                if (n <= 0) break;
                got += n;
            }
            return got;
        }

        //  Safety: do not silently delete a customer's only copy of a file  ===

        /// <summary>The group in which every copy is selected for deletion, or -1 when there is none.</summary>
        public static int GroupLosingEverything(IEnumerable<FoundFile> all)
        {
            foreach (var g in all.GroupBy(f => f.Group))
                if (g.All(f => f.Selected)) return g.Key;
            return -1;
        }

        //  Recycle Bin  =======================================================

        /// <summary>Only a file on a built-in drive can go to the Recycle Bin.</summary>
        public static bool CanRecycle(string path)
        {
            try
            {
                var di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
                // Network, removable and other drive types return false, and so does a path whose
                // root cannot be resolved.
                return di.DriveType == DriveType.Fixed;   // not a network share, not removable
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null on success, otherwise a short reason to show the user.
        /// </summary>
        public static string Recycle(string path)
        {
            try
            {
                // A file removed since the scan is reported, not treated as an error.
                if (!File.Exists(path)) return "no longer there";
                if (!CanRecycle(path)) return "not on a built-in drive, so it cannot go to the Recycle Bin";
                // In the sandbox the file is deleted permanently and cannot be recovered from the
                // Recycle Bin.
                if (AppPaths.IsSandbox)
                {
                    // sandbox: deleted outright, the Recycle Bin is left alone
                    File.Delete(path);
                    return null;
                }
                // Only error dialogs can appear here. A failure throws, and its message is
                // returned to the caller as the reason.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                Log.Write("disk: recycled " + path);
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }
    }

    public class DreamAppItem
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public bool Installed { get; set; }
        public string InstalledVersion { get; set; }
        public string LatestVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string LocalExe { get; set; }
        public bool IsUpdateAvailable { get; set; }
        public string StatusText { get; set; }
        public string StatusLevel { get; set; }
        public string ActionLabel { get; set; }
    }

    public class CallReadinessResult
    {
        public double AvgLatencyMs;
        public double JitterMs;
        public double SpeedMbps;
        public string NetworkRating;
        public string Summary;
        public bool HasMic;
        public bool HasSpeakers;
        public bool HasCamera;
    }

    public class AppListingInfo
    {
        public string Key;
        public string Version;
        public string Url;
    }
}
