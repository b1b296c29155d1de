/*
 * Destroys user files for good and decides which files and folders may be destroyed at all.
 * Describe normalises a path, records its drive kind and fills Refusal with the first reason it
 * finds: missing, system folder, own folder, link, read-only, or not openable for writing.
 * ExpandFolder turns a chosen folder into a file list after refusing drive roots and folders that
 * contain or lie inside protected ones. Shred accepts only an item whose CanShred is true; it
 * overwrites the item with random bytes, hides, empties and deletes it, and words its result by
 * the drive kind KindOf read from Windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Belrerex.SupportTool.Core
{
    /// <summary>One file on the shred list.</summary>
    public class ShredItem : Bindable
    {
        private string _state = "";
        private bool _done;
        public string Path { get; set; }
        public string Name { get; set; }
        public long Bytes { get; set; }
        public DriveKind Kind { get; set; }
        /// <summary>"" when the file may be shredded, else the short reason shown on its row.</summary>
        public string Refusal { get; set; }
        /// <summary>
        /// Shredding needs Refusal to be exactly "". Describe always starts it at "", but a Refusal
        /// left null also reads as refused.
        /// </summary>
        public bool CanShred { get { return Refusal == "" && !Done; } }
        /// <summary>
        /// State and Done raise change notifications so a bound row updates while shredding goes
        /// on; the other properties are set once by Describe.
        /// </summary>
        public string State { get { return _state; } set { _state = value; Raise("State"); } }
        public bool Done { get { return _done; } set { _done = value; Raise("Done"); } }
    }

    /// <summary>
    /// Destroys files for good: overwrites every byte, then removes the name as well. Never
    /// Windows, installed programs, or this tool's and the connector's own folders.
    /// </summary>
    public static class Shredder
    {
        static string Special(Environment.SpecialFolder f) { return Environment.GetFolderPath(f); }

        /// <summary>Windows and installed programs: nothing is shredded from them.</summary>
        static IEnumerable<string> SystemFolders()
        {
            // Blank entries are dropped because GetFolderPath returns an empty string for a folder
            // the system does not have, and GetFullPath would throw on it.
            return new[] { Special(Environment.SpecialFolder.Windows), Special(Environment.SpecialFolder.ProgramFiles),
                           Special(Environment.SpecialFolder.ProgramFilesX86) }.Where(p => !string.IsNullOrWhiteSpace(p));
        }

        /// <summary>This tool's and the connector's own folders.</summary>
        static IEnumerable<string> OwnFolders()
        {
            // The last entry is a folder under Programs in the directory that holds DataRoot.
            // These folders are blocked both for single files and for folder expansion.
            return new[] { AppPaths.AppHome, AppPaths.DataRoot, AppPaths.RoamingRoot,
                           System.IO.Path.Combine(System.IO.Path.GetDirectoryName(AppPaths.DataRoot), "Programs", "Dream Connector") };
        }

        static IEnumerable<string> Untouchable() { return SystemFolders().Concat(OwnFolders()); }

        /// <summary>
        /// Yields the full path with trailing separators removed, so C:\Temp\ and C:\Temp compare
        /// equal.
        /// </summary>
        static string Norm(string p) { return System.IO.Path.GetFullPath(p).TrimEnd('\\', '/'); }

        /// <summary>
        /// True for the folder itself or anything inside it, ignoring case. Adding the separator to
        /// the prefix stops C:\Windows2 from counting as under C:\Windows.
        /// </summary>
        static bool IsUnder(string path, string parent)
        {
            string p = Norm(path), q = Norm(parent);
            return p.Equals(q, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(q + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Never throws: any error while checking becomes a "Cannot be read" refusal. Bytes is
        /// filled only when every folder check passed, so it stays 0 for files refused earlier.
        /// </summary>
        public static ShredItem Describe(string path)
        {
            var item = new ShredItem { Path = path, Name = System.IO.Path.GetFileName(path), Kind = DriveKind.Unknown, Refusal = "" };
            try
            {
                item.Path = Norm(path);
                item.Kind = KindOf(System.IO.Path.GetPathRoot(item.Path));
                if (!File.Exists(item.Path)) item.Refusal = "This file is no longer there.";
                else if (SystemFolders().Any(d => IsUnder(item.Path, d))) item.Refusal = "Part of Windows or an installed program: never shredded.";
                else if (OwnFolders().Any(d => IsUnder(item.Path, d))) item.Refusal = "Belongs to this tool or the Belrerex connector: never shredded.";
                else
                {
                    var fi = new FileInfo(item.Path);
                    item.Bytes = fi.Length;
                    // Links are refused before the write test, which would otherwise open whatever
                    // the link points to.
                    if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) item.Refusal = "A link to another file: never shredded.";
                    else if ((fi.Attributes & FileAttributes.ReadOnly) != 0) item.Refusal = "Read-only: it cannot be opened for writing.";
                    else
                        try { using (new FileStream(item.Path, FileMode.Open, FileAccess.Write, FileShare.None)) { } }
                        catch { item.Refusal = "In use or protected: it cannot be opened for writing."; }
                }
            }
            catch (Exception ex) { item.Refusal = "Cannot be read: " + ex.Message; }
            return item;
        }

        /// <summary>Every file under a folder, or an error for a folder that must not be emptied as a whole.</summary>
        public static List<string> ExpandFolder(string folder, out string error)
        {
            var files = new List<string>();
            error = null;
            try
            {
                string full = System.IO.Path.GetFullPath(folder);
                var whole = Untouchable().Concat(new[] { AppPaths.UserProfile, Special(Environment.SpecialFolder.UserProfile) })
                                         .Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
                if (!Directory.Exists(full)) error = "That folder is no longer there.";
                else if (System.IO.Path.GetPathRoot(full) == full)
                    error = "A whole drive cannot be shredded. Choose a folder inside it.";
                else if (Untouchable().Any(d => IsUnder(full, d)) || whole.Any(d => IsUnder(d, full)))
                    error = "This folder holds Windows, installed programs, a user's whole profile, or the Belrerex tools, so it cannot be shredded as a whole.";
                else Collect(new DirectoryInfo(full), files);
            }
            catch (Exception ex) { error = "That folder could not be read: " + ex.Message; }
            return files;
        }

        /// <summary>
        /// Goes depth first: a folder's files, then its subfolders. An unreadable folder throws out
        /// to ExpandFolder's catch.
        /// </summary>
        static void Collect(DirectoryInfo dir, List<string> into)
        {
            foreach (var f in dir.GetFiles()) into.Add(f.FullName);
            foreach (var d in dir.GetDirectories())
                if ((d.Attributes & FileAttributes.ReparsePoint) == 0) Collect(d, into);   // never into a link
        }

        /// <summary>
        /// Overwrites the file passes times, flushing each pass to disk, then renames it, shortens
        /// it to nothing and deletes it. Returns what was achieved on that kind of drive.
        /// </summary>
        public static string Shred(ShredItem item, int passes, CancellationToken ct)
        {
            // Refused or already-shredded items throw instead of being shredded, and a pass count
            // below 1 is raised to 1.
            if (!item.CanShred) throw new InvalidOperationException(item.Refusal != "" ? item.Refusal : "Already shredded.");
            passes = Math.Max(1, passes);
            // The 1 MiB buffer is refilled with fresh random bytes for every chunk, and the last
            // chunk writes only the remainder. For example, a 2.5 MiB file is written as chunks of
            // 1, 1 and 0.5 MiB in each pass.
            var buf = new byte[1024 * 1024];
            using (var rng = RandomNumberGenerator.Create())
            using (var fs = new FileStream(item.Path, FileMode.Open, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                // The length is read once, and every pass overwrites the file in place up to that
                // length without growing it.
                long length = fs.Length;
                for (int pass = 0; pass < passes; pass++)
                {
                    fs.Seek(0, SeekOrigin.Begin);
                    for (long left = length; left > 0;)
                    {
                        // Checked once per chunk. A cancel throws and leaves the file partly
                        // overwritten, still under its own name and length.
                        ct.ThrowIfCancellationRequested();
                        int n = (int)Math.Min(buf.Length, left);
                        rng.GetBytes(buf);
                        fs.Write(buf, 0, n);
                        left -= n;
                    }
                    fs.Flush(true);
                }
            }

            // The name goes too: a random name, no length, then gone.
            string hidden = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(item.Path), Guid.NewGuid().ToString("N"));
            // The new name is in the same folder, so the move is only a rename. Truncating to zero
            // before deleting leaves no length recorded under the file's name.
            File.Move(item.Path, hidden);
            using (var fs = new FileStream(hidden, FileMode.Truncate, FileAccess.Write)) fs.Flush(true);
            File.Delete(hidden);
            // The log records the pass count, drive kind and size, but not the file's name.
            Log.Write("shred: " + passes + " pass(es) " + item.Kind + " " + Files.Size(item.Bytes));

            string done = "Shredded: overwritten " + (passes == 1 ? "once" : passes + " times") + " and removed.";
            // The wording depends on the kind KindOf reported: only a spinning hard disk is told
            // the file cannot be brought back.
            switch (item.Kind)
            {
                case DriveKind.HardDisk: return done + " It cannot be brought back.";
                case DriveKind.Network: return done + " Copies the file server keeps (snapshots, backups) are not reached.";
                case DriveKind.Ssd: return done + " This is an SSD: copies kept inside the drive cannot be ruled out.";
                case DriveKind.Removable: return done + " This is a USB drive: copies kept inside the drive cannot be ruled out.";
                default: return done + " The drive type is unknown: copies kept inside the drive cannot be ruled out.";
            }
        }

        /// <summary>Removes the folder's empty subfolders, and the folder itself once empty.</summary>
        public static void RemoveEmptyDirs(string folder)
        {
            // Works bottom up, so a parent whose only content was empty folders is removed as
            // well. A folder that is a link is neither entered nor deleted, and Delete(false)
            // removes a folder only when it is empty. A failure is logged inside its own call, so
            // the caller's loop carries on.
            try
            {
                var dir = new DirectoryInfo(folder);
                if (!dir.Exists || (dir.Attributes & FileAttributes.ReparsePoint) != 0) return;
                foreach (var sub in dir.GetDirectories()) RemoveEmptyDirs(sub.FullName);
                if (!dir.EnumerateFileSystemInfos().Any()) dir.Delete(false);
            }
            catch (Exception ex) { Log.Write("shred: folder not removed: " + ex.Message); }
        }

        // ---- what Windows reports about a drive ----

        [StructLayout(LayoutKind.Sequential)]
        struct PropertyQuery { public int PropertyId; public int QueryType; public int Extra; }

        /// <summary>
        /// Receives the seek-penalty answer; the bool is marshalled as a single byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SeekPenalty { public int Version; public int Size; [MarshalAs(UnmanagedType.U1)] public bool IncursSeekPenalty; }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr sec, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle h, uint code, ref PropertyQuery inBuf, int inSize, out SeekPenalty outBuf, int outSize, out int returned, IntPtr overlapped);

        /// <summary>HardDisk, Ssd, Removable, Network or Unknown for a drive root such as "C:\".</summary>
        public static DriveKind KindOf(string root)
        {
            // Any failure, and any drive that is not removable, network or fixed, reads as
            // Unknown. Shred words Unknown as a drive that may keep copies.
            try
            {
                var d = new DriveInfo(root);
                if (d.DriveType == DriveType.Removable) return DriveKind.Removable;
                if (d.DriveType == DriveType.Network) return DriveKind.Network;
                if (d.DriveType != DriveType.Fixed) return DriveKind.Unknown;

                // A fixed drive: Windows' seek-penalty property tells a spinning disk from an SSD.
                using (var h = CreateFileW(@"\\.\" + d.Name.TrimEnd('\\'), 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
                {
                    if (h.IsInvalid) return DriveKind.Unknown;
                    var q = new PropertyQuery { PropertyId = 7 };   // StorageDeviceSeekPenaltyProperty, standard query
                    SeekPenalty sp;
                    int got;
                    const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
                    // A failed query gives Unknown rather than a guess between hard disk and SSD.
                    if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, ref q, Marshal.SizeOf(q), out sp, Marshal.SizeOf(typeof(SeekPenalty)), out got, IntPtr.Zero))
                        return DriveKind.Unknown;
                    // A seek penalty marks a spinning disk; no seek penalty marks an SSD.
                    return sp.IncursSeekPenalty ? DriveKind.HardDisk : DriveKind.Ssd;
                }
            }
            catch { return DriveKind.Unknown; }
        }
    }
}
