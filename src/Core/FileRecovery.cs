using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Belrerex.SupportTool.Core;

/// <summary>
/// Multi-layer deleted-file recovery — layer 1 (Recycle Bin) + layer 2 (Shadow Copies) + layer 3 (NTFS MFT).
/// Layer 3 is the most reliable: it reads the file system's own deleted-file records directly off the volume
/// (raw \\.\X: access), independent of Recycle Bin state or whether a restore point still exists.
/// </summary>
public static class FileRecovery
{
    /// <summary>
    /// The category names MatchesFilter compares against, spelled exactly as its branches test
    /// them. "All Files" has no extension set and lets any extension through, and ScanRecycleBin
    /// compares against that exact string too.
    /// </summary>
    public static readonly string[] Categories =
    {
        "CA & Office", "All Files", "Excel & CSV", "PDF", "Tally & Accounting", "Word & Docs", "Images", "Archives"
    };

    /// <summary>
    /// Extension set for the default category. Lookups ignore case, so ".XLSX" and ".xlsx" both
    /// match. It holds every Excel and Tally extension below plus PDF, Word-type text formats,
    /// .json, .xml and .zip.
    /// </summary>
    private static readonly HashSet<string> CaOfficeExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xlsx", ".xls", ".xlsm", ".xlsb", ".csv", ".pdf", ".doc", ".docx", ".txt", ".rtf", ".json", ".xml",
        ".900", ".1800", ".tbk", ".tbk900", ".tsf", ".bds", ".zip"
    };

    private static readonly HashSet<string> ExcelExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xlsx", ".xls", ".xlsm", ".xlsb", ".csv"
    };

    private static readonly HashSet<string> TallyExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".900", ".1800", ".tbk", ".tbk900", ".tsf", ".bds"
    };

    private static readonly HashSet<string> WordExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".txt", ".rtf", ".odt"
    };

    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".webp"
    };

    private static readonly HashSet<string> ArchiveExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".rar", ".7z"
    };

    /// <summary>
    /// Returns true when the name's extension belongs to the category and, if a query is given, the
    /// trimmed query appears anywhere in the name, ignoring case. Example: "Sales_2023.xlsx" with
    /// "Excel &amp; CSV" and query " sales " passes, while the same name under "PDF" fails on the
    /// extension.
    /// </summary>
    public static bool MatchesFilter(string? fileName, string? category, string? query)
    {
        // A blank or missing name never matches, whatever the category.
        if (string.IsNullOrWhiteSpace(fileName))
            return false;

        // Path.GetExtension returns the last dot segment including the dot, or an empty string, so
        // names without an extension fail every set and pass only under "All Files" or an
        // unrecognised category.
        var ext = Path.GetExtension(fileName);
        // A blank category falls back to the default "CA & Office" set rather than letting
        // everything through.
        var cat = string.IsNullOrWhiteSpace(category) ? "CA & Office" : category;

        // Starts true, so any category string that none of the branches below matches, including
        // "All Files", accepts every extension.
        var extOk = true;
        if (cat == "CA & Office")
            extOk = CaOfficeExt.Contains(ext);
        else if (cat == "Excel & CSV")
            extOk = ExcelExt.Contains(ext);
        else if (cat == "PDF")
            extOk = ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        else if (cat == "Tally & Accounting")
            extOk = TallyExt.Contains(ext);
        else if (cat == "Word & Docs")
            extOk = WordExt.Contains(ext);
        else if (cat == "Images")
            extOk = ImageExt.Contains(ext);
        else if (cat == "Archives")
            extOk = ArchiveExt.Contains(ext);
        // "All Files" → any extension

        if (!extOk)
            return false;

        if (!string.IsNullOrWhiteSpace(query))
        {
            // Surrounding spaces in the query are ignored, so " invoice " matches
            // "Invoice_May.pdf".
            var q = query.Trim();
            if (fileName.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
        }

        return true;
    }

    // The Recycle Bin and Shadow Copy layers want to match on the full original path too (so searching
    // "Sales_2023" still finds files whose original folder happens to be named sales_2023, not just the file
    // itself), while still requiring the file's own extension to belong to the chosen category.
    private static bool MatchesPathOrNameFilter(string? name, string? fullPath, string? category, string? query)
    {
        // Passing an empty query makes MatchesFilter apply only the extension test, so the
        // name-or-path check below is the only text test.
        if (!MatchesFilter(name, category, ""))
            return false;
        if (string.IsNullOrWhiteSpace(query))
            return true;

        var q = query.Trim();
        // A hit in either the file name or the full original path is enough. A null path only
        // disables the second half.
        return (name != null && name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
            || (fullPath != null && fullPath.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    // ---------------- Layer 1: Recycle Bin ----------------

    public static string NormalizeDriveLetter(string? drive)
    {
        // Reduces any drive spec to an upper-case "X:" form and falls back to "C:" for blank or
        // unrecognisable input. Examples: "d" becomes "D:", "e:\" becomes "E:", " f:\data\ "
        // becomes "F:" by keeping the first two characters, and "12" becomes "C:".
        if (string.IsNullOrWhiteSpace(drive))
            return "C:";
        var d = drive.Trim().TrimEnd('\\').ToUpperInvariant();
        if (d.Length == 1 && char.IsLetter(d[0]))
            return d + ":";
        if (d.Length >= 2 && char.IsLetter(d[0]) && d[1] == ':')
            return d.Substring(0, 2);
        return "C:";
    }

    // Each Recycle Bin entry (all drives, across every user's SID folder) has a $I companion holding the
    // original full path, size, and delete time -- while the content itself sits under an identical path
    // with the single leading letter changed ('I' -> 'R') and the rest of the name preserved verbatim.
    public static bool ParseRecycleBinInfo(byte[] data, out long size, out DateTime? deletedLocal, out string? originalPath)
    {
        // The outputs are reset first, so callers see zero or null on every early false return.
        // The layout read here is an 8-byte version at 0, an 8-byte size at 8, an 8-byte FILETIME
        // at 16, then the path. 28 bytes is the smallest buffer accepted.
        size = 0;
        deletedLocal = null;
        originalPath = null;
        if (data is null || data.Length < 28)
            return false;

        var version = BitConverter.ToInt64(data, 0);
        // Negative sizes are clamped to 0. ScanRecycleBin treats 0 as unknown and reads the length
        // of the $R file instead.
        size = Math.Max(0, BitConverter.ToInt64(data, 8));
        var ft = BitConverter.ToInt64(data, 16);
        // FromFileTimeUtc throws for values outside DateTime's range, so a corrupt timestamp only
        // leaves deletedLocal null and does not reject the entry.
        try
        {
            if (ft > 0)
                deletedLocal = DateTime.FromFileTimeUtc(ft).ToLocalTime();
        }
        catch
        {
        }

        if (version == 1)
        {
            // Version 1 keeps the path in a fixed UTF-16 field from offset 24, read up to 520
            // bytes (260 characters) and cut at the first NUL. A truncated 100-byte buffer decodes
            // just its 76 remaining bytes.
            var len = Math.Min(520, data.Length - 24);
            var raw = Encoding.Unicode.GetString(data, 24, len);
            var nul = raw.IndexOf('\0');
            originalPath = (nul >= 0 ? raw.Substring(0, nul) : raw).Trim();
            return !string.IsNullOrEmpty(originalPath);
        }

        if (version == 2)
        {
            // Version 2 stores a character count at 24 and the path from 28. Example: nameLen 20
            // needs 28 + 40 = 68 bytes, so a 60-byte buffer takes the fallback branch below.
            var nameLen = BitConverter.ToInt32(data, 24);
            if (nameLen <= 0 || 28 + nameLen * 2 > data.Length)
            {
                // Some builds write version 2 without a reliable length -- just decode the remainder.
                var rest = data.Length - 28;
                // Clearing the low bit keeps the byte count even, so UTF-16 decoding sees whole
                // characters; 33 remaining bytes become 32.
                rest &= ~1;
                if (rest <= 0)
                    return false;
                var raw = Encoding.Unicode.GetString(data, 28, rest);
                var nul = raw.IndexOf('\0');
                originalPath = (nul >= 0 ? raw.Substring(0, nul) : raw).Trim();
                return !string.IsNullOrEmpty(originalPath);
            }

            // The counted text is still cut at the first NUL, so a count that includes a
            // terminator yields the same path.
            var text = Encoding.Unicode.GetString(data, 28, nameLen * 2);
            var nulIdx = text.IndexOf('\0');
            originalPath = (nulIdx >= 0 ? text.Substring(0, nulIdx) : text).Trim();
            return !string.IsNullOrEmpty(originalPath);
        }

        // Any other version number is rejected.
        return false;
    }

    public static List<RecoverableFile> ScanRecycleBin(string? driveLetter, string? category, string? query, CancellationToken ct)
    {
        var list = new List<RecoverableFile>();
        if (AppPaths.IsSandbox)
            return list;

        var drive = NormalizeDriveLetter(driveLetter);
        var binRoot = drive + "\\$Recycle.Bin";
        if (!Directory.Exists(binRoot))
            return list;

        string[] sidDirs;
        try
        {
            sidDirs = Directory.GetDirectories(binRoot);
        }
        catch
        {
            return list;
        }

        foreach (var sidDir in sidDirs)
        {
            if (ct.IsCancellationRequested) break;

            string[] infoFiles;
            try
            {
                infoFiles = Directory.GetFiles(sidDir, "$I*");
            }
            catch
            {
                continue;
            }

            foreach (var info in infoFiles)
            {
                if (ct.IsCancellationRequested) break;
                try
                {
                    var infoName = Path.GetFileName(info);
                    // A name shorter than three characters has nothing after the two-character
                    // "$I" prefix to pair with.
                    if (infoName.Length < 3) continue;

                    // Example: "$IAB12CD.xlsx" pairs with "$RAB12CD.xlsx" in the same folder.
                    var dataPath = Path.Combine(sidDir, "$R" + infoName.Substring(2));
                    var isFile = File.Exists(dataPath);
                    // A folder deleted to the bin leaves a $R directory, which is reported as one
                    // directory entry.
                    var isDir = !isFile && Directory.Exists(dataPath);
                    if (!isFile && !isDir) continue;

                    // Entries whose metadata fails to parse or holds an empty path are skipped
                    // even when the $R content exists.
                    if (!ParseRecycleBinInfo(File.ReadAllBytes(info), out var sz, out var deleted, out var origPath))
                        continue;

                    var displayName = Path.GetFileName(origPath);
                    if (string.IsNullOrWhiteSpace(displayName))
                        displayName = infoName;

                    // Files must pass the category's extension test and the query against either
                    // the name or the original path.
                    if (isFile && !MatchesPathOrNameFilter(displayName, origPath, category, query))
                        continue;
                    // Folders skip the extension test, and with a query only the original path is
                    // searched.
                    if (isDir && !string.IsNullOrWhiteSpace(query) && origPath!.IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    if (isDir && category != "All Files" && string.IsNullOrWhiteSpace(query))
                        continue; // Only list folders (with their contents) when searching by name or browsing everything.

                    // A recorded size of 0 (including clamped negatives) is replaced by the $R
                    // file's actual length when it can be read.
                    if (isFile && sz <= 0)
                    {
                        try
                        {
                            sz = new FileInfo(dataPath).Length;
                        }
                        catch
                        {
                        }
                    }

                    // The content still sits on disk, so these entries rate High, and SourcePath
                    // points at the $R copy that RecoverFile copies from.
                    list.Add(new RecoverableFile
                    {
                        Layer = "Recycle Bin",
                        Name = displayName,
                        OriginalPath = origPath,
                        SourcePath = dataPath,
                        DriveLetter = drive,
                        SizeBytes = sz,
                        Timestamp = deleted,
                        IsDirectory = isDir,
                        Chance = "High",
                        ChanceDetail = "Intact in Recycle Bin (100% recoverable)"
                    });
                }
                catch
                {
                }
            }
        }

        return list;
    }

    // ---------------- Layer 2: Shadow Copies / Previous Versions ----------------

    public static List<ShadowCopyInfo> ParseVssListOutput(string? text)
    {
        // Reads vssadmin "list shadows" text line by line as a small state machine. The current
        // original volume, creation time and device path build up until a set header or another
        // Original Volume line makes Flush emit them.
        var list = new List<ShadowCopyInfo>();
        if (string.IsNullOrWhiteSpace(text))
            return list;

        string? curOrig = null, curTime = null, curDev = null;
        void Flush()
        {
            // Only blocks with a device path become entries. A missing volume or time becomes an
            // empty string, which ScanShadowCopies treats as any volume and as no time.
            if (!string.IsNullOrWhiteSpace(curDev))
                list.Add(new ShadowCopyInfo { DeviceObject = curDev!, OriginalVolume = curOrig ?? "", CreationTime = curTime ?? "" });
            curOrig = null;
            curTime = null;
            curDev = null;
        }

        // Splitting on '\n' and trimming handles both LF and CRLF output, because Trim also drops
        // the trailing '\r'.
        foreach (var raw in text.Split('\n'))
        {
            var ln = raw.Trim();
            // A set header starts a new block, so pending data is flushed first. The header's own
            // "creation time:" tail, when present, becomes the block's time.
            if (ln.StartsWith("Contents of shadow copy set ID:", StringComparison.OrdinalIgnoreCase))
            {
                Flush();
                var g = Regex.Match(ln, @"creation time:\s*(.+)$", RegexOptions.IgnoreCase);
                if (g.Success) curTime = g.Groups[1].Value.Trim();
                continue;
            }

            // Picks up a creation time printed on a separate line, but never replaces one already
            // taken from the header.
            if (ln.IndexOf("creation time:", StringComparison.OrdinalIgnoreCase) >= 0 && curTime == null)
            {
                var g = Regex.Match(ln, @"creation time:\s*(.+)$", RegexOptions.IgnoreCase);
                if (g.Success) curTime = g.Groups[1].Value.Trim();
            }

            // The letter group is optional. "Original Volume: (D:)" yields "D:", and a line
            // without a parenthesised letter still counts as a volume line with no letter.
            var mo = Regex.Match(ln, @"Original Volume:\s*(?:\(([A-Za-z]:)\))?", RegexOptions.IgnoreCase);
            if (mo.Success)
            {
                // A second Original Volume line while a device is pending means another shadow
                // copy has begun, so the previous one is emitted. Flush also clears the creation
                // time at that point.
                if (!string.IsNullOrWhiteSpace(curDev))
                    Flush();
                if (mo.Groups[1].Success)
                    curOrig = mo.Groups[1].Value.ToUpperInvariant();
            }

            // Captures only the GLOBALROOT shadow device path, without any text that follows it.
            var mv = Regex.Match(
                ln,
                @"Shadow Copy Volume:\s*(\\\\\?\\GLOBALROOT\\Device\\HarddiskVolumeShadowCopy\d+)",
                RegexOptions.IgnoreCase);
            if (mv.Success)
                curDev = mv.Groups[1].Value.Trim();
        }

        // Emits the last block, since no later header will flush it.
        Flush();
        return list;
    }

    /// <summary>
    /// Lists files from the last three shadow copies vssadmin reports for the drive. A file missing
    /// on the live drive becomes a High entry. When includeExistingVersions is set, a differing
    /// older copy of a file that still exists becomes a Medium entry. Stops at maxResults entries
    /// or on cancellation.
    /// </summary>
    public static List<RecoverableFile> ScanShadowCopies(string? driveLetter, string? category, string? query, bool includeExistingVersions, int maxResults, Action<string>? progress, CancellationToken ct)
    {
        var results = new List<RecoverableFile>();
        if (AppPaths.IsSandbox || !AppInfo.IsAdmin)
            return results;

        var dl = NormalizeDriveLetter(driveLetter);
        progress?.Invoke($"Checking Windows Shadow Copies on {dl}...");

        var list = WinTools.Run("vssadmin.exe", "list shadows", 15, null, ct);
        // A non-zero exit is still parsed when it produced text. Only a failed run with no output
        // ends the scan.
        if (list.ExitCode != 0 && string.IsNullOrWhiteSpace(list.Text))
            return results;

        // Shadows whose original volume could not be read are kept rather than dropped, so an
        // unlabelled shadow of another drive may also be walked.
        var shadows = ParseVssListOutput(list.Text)
            .Where(s => string.IsNullOrEmpty(s.OriginalVolume) || s.OriginalVolume.Equals(dl, StringComparison.OrdinalIgnoreCase))
            .Reverse()     // vssadmin lists oldest first
            .Take(3)       // most-recent restore points only, keeps this bounded
            .ToList();

        if (shadows.Count == 0)
            return results;

        // Shared across all snapshots, so a deleted file is reported once, from the first (newest)
        // snapshot that holds it. Changed versions are keyed per snapshot time instead.
        var seenLive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var snap in shadows)
        {
            if (ct.IsCancellationRequested) break;
            if (results.Count >= maxResults) break;

            // Forces exactly one trailing backslash, so EnumShadowDir can cut relative paths off
            // by the root's length.
            var shadowRoot = snap.DeviceObject.TrimEnd('\\') + "\\";
            foreach (var scanRoot in GetShadowScanRoots(shadowRoot, dl))
            {
                if (ct.IsCancellationRequested) break;
                if (results.Count >= maxResults) break;
                EnumShadowDir(scanRoot, shadowRoot, dl, snap, category, query, includeExistingVersions, maxResults, seenLive, results, 0, ct);
            }
        }

        return results;
    }

    // Shadow copies retain snapshots of the whole volume for the same restore point, so there's no way to
    // enumerate *only* deleted files -- but we can narrow the walk to the folders where almost every real
    // office file tends to live (per-user profile folders + well-known accounting data folders) instead of
    // the entire disk. If none of those special folders exist (e.g. a non-standard drive root), fall back
    // to just the top-level folders directly on the shadow's root rather than recursing the whole volume.
    private static List<string> GetShadowScanRoots(string shadowRoot, string dl)
    {
        var roots = new List<string>();

        var usersDir = shadowRoot + "Users";
        if (Directory.Exists(usersDir))
        {
            try
            {
                foreach (var userDir in Directory.GetDirectories(usersDir))
                {
                    var name = Path.GetFileName(userDir);
                    // Template and alias profile folders hold no personal files and are skipped.
                    if (name.Equals("Default", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("Default User", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("All Users", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Only these five folders of each profile become roots, so other profile
                    // folders are never walked.
                    foreach (var folder in new[] { "Desktop", "Documents", "Downloads", "Pictures", "OneDrive" })
                    {
                        var p = Path.Combine(userDir, folder);
                        if (Directory.Exists(p))
                            roots.Add(p);
                    }

                    var tallyUserData = Path.Combine(userDir, "TallyPrime", "Data");
                    if (Directory.Exists(tallyUserData))
                        roots.Add(tallyUserData);
                }
            }
            catch
            {
                // Ignore and fall through to other candidates.
            }
        }

        // Accounting data folders at the volume root are added alongside the profile folders.
        foreach (var rel in new[] { @"TallyPrime\Data", @"Tally.ERP9\Data", @"TallyData" })
        {
            var p = shadowRoot + rel;
            if (Directory.Exists(p))
                roots.Add(p);
        }

        // The top-level fallback runs only when nothing was found and the drive is not the one
        // holding the Windows system folder. Example: with Windows on C:, a D: shadow without
        // these folders is walked from each top-level folder except "$"-prefixed ones, System
        // Volume Information and Windows.
        if (roots.Count == 0 && !dl.Equals(Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(shadowRoot))
                {
                    var name = Path.GetFileName(dir);
                    if (name.StartsWith("$") || name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("Windows", StringComparison.OrdinalIgnoreCase))
                        continue;
                    roots.Add(dir);
                }
            }
            catch
            {
            }
        }

        return roots;
    }

    /// <summary>
    /// Recursively walks one shadow folder, maps each file back to its live path and decides
    /// whether it was deleted, changed or unchanged. Depth 0 is a scan root, and folders more than
    /// 8 levels below it are ignored. An exception abandons the rest of that folder silently.
    /// </summary>
    private static void EnumShadowDir(string dir, string shadowRoot, string dl, ShadowCopyInfo snap, string? category, string? query, bool includeExistingVersions, int maxResults, HashSet<string> seenLive, List<RecoverableFile> found, int depth, CancellationToken ct)
    {
        if (depth > 8 || ct.IsCancellationRequested || found.Count >= maxResults)
            return;

        try
        {
            var di = new DirectoryInfo(dir);
            // Reparse points such as junctions and symbolic links are not followed, which keeps
            // the walk inside the snapshot and out of loops.
            if ((di.Attributes & FileAttributes.ReparsePoint) != 0)
                return;

            foreach (var fi in di.EnumerateFiles())
            {
                if (ct.IsCancellationRequested || found.Count >= maxResults) return;

                // Example: root "\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy3\" and a file
                // under it at "Users\a\Documents\x.xlsx" give live path
                // "C:\Users\a\Documents\x.xlsx".
                var rel = fi.FullName.Substring(shadowRoot.Length);
                var live = dl + "\\" + rel;

                // The query is tested against the rebuilt live path, so folder names along the way
                // count as hits.
                if (!MatchesPathOrNameFilter(fi.Name, live, category, query))
                    continue;

                // A file absent from the live drive was deleted or moved after the snapshot, and
                // either way it is reported as deleted.
                if (!File.Exists(live))
                {
                    // The "|DEL" key lets the first snapshot holding a deleted path win. Later
                    // snapshots with the same path are skipped.
                    if (!seenLive.Add(live + "|DEL"))
                        continue;
                    found.Add(new RecoverableFile
                    {
                        Layer = "Shadow Copy",
                        Name = fi.Name,
                        OriginalPath = live,
                        SourcePath = fi.FullName,
                        DriveLetter = dl,
                        SizeBytes = fi.Length,
                        Timestamp = fi.LastWriteTime,
                        Chance = "High",
                        ChanceDetail = "Deleted on drive — intact in Shadow Copy" + (string.IsNullOrEmpty(snap.CreationTime) ? "" : $" ({snap.CreationTime})")
                    });
                    continue;
                }

                // Files that still exist are compared only when older versions were requested.
                if (!includeExistingVersions)
                    continue;

                try
                {
                    var liveFile = new FileInfo(live);
                    // Equal length and last-write times within five minutes count as the same
                    // content. A 40 000-byte file written at 10:00 in the snapshot and 10:03 live
                    // is skipped.
                    if (liveFile.Length == fi.Length && Math.Abs((liveFile.LastWriteTimeUtc - fi.LastWriteTimeUtc).TotalMinutes) <= 5)
                        continue; // Identical to what's live now -- nothing recoverable here.
                    // Keying on the snapshot's creation time lets a live file appear once per
                    // snapshot holding a differing copy. Snapshots with the same or an empty time
                    // string collapse to one.
                    if (!seenLive.Add(live + "|" + snap.CreationTime))
                        continue;
                    found.Add(new RecoverableFile
                    {
                        Layer = "Shadow Copy",
                        Name = fi.Name,
                        OriginalPath = live,
                        SourcePath = fi.FullName,
                        DriveLetter = dl,
                        SizeBytes = fi.Length,
                        Timestamp = fi.LastWriteTime,
                        Chance = "Medium",
                        ChanceDetail = $"Older version from Shadow Copy ({snap.CreationTime})"
                    });
                }
                catch
                {
                }
            }

            // Subfolders are visited only after all files in this folder, and every depth skips
            // AppData and node_modules by name.
            foreach (var sub in di.EnumerateDirectories())
            {
                if (ct.IsCancellationRequested || found.Count >= maxResults) return;
                if ((sub.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                var n = sub.Name;
                if (n.Equals("AppData", StringComparison.OrdinalIgnoreCase)
                    || n.Equals("node_modules", StringComparison.OrdinalIgnoreCase))
                    continue;
                EnumShadowDir(sub.FullName, shadowRoot, dl, snap, category, query, includeExistingVersions, maxResults, seenLive, found, depth + 1, ct);
            }
        }
        catch
        {
        }
    }

    // ---------------- Layer 3: NTFS MFT raw scan (the "deep" recovery the user needs) ----------------

    public static bool ApplyUsaFixup(byte[] rec, int off, int recLen)
    {
        // NTFS overwrites the last two bytes of each 512-byte sector with a sequence number and
        // keeps the real bytes in an array. This checks each sector's tail against that number and
        // puts the real bytes back in place. rec is modified, so callers that still need the raw
        // bytes pass a copy.
        if (rec is null || off + 48 > rec.Length || off + recLen > rec.Length || recLen < 512)
            return false;

        var usaOff = BitConverter.ToUInt16(rec, off + 4);
        var usaCount = BitConverter.ToUInt16(rec, off + 6); // 1 update sequence number + one per 512-byte sector
        // Example: a 1024-byte record has usaCount 3, the number plus two saved words. The array
        // must fit inside the record, and offsets inside the first 42 header bytes are rejected.
        if (usaOff < 42 || usaCount < 2 || off + usaOff + usaCount * 2 > off + recLen)
            return false;

        var usn0 = rec[off + usaOff];
        var usn1 = rec[off + usaOff + 1];

        // The smaller of the array's entry count and the record's sector count is used, so neither
        // is indexed past its end. usaCount 3 with recLen 1024 gives min(2, 2) = 2 sectors.
        var sectors = Math.Min(usaCount - 1, recLen / 512);
        for (var s = 1; s <= sectors; s++)
        {
            // Sector s ends at byte s*512 - 1, so for s = 2 the checked word is bytes 1022 and
            // 1023.
            var lastWordOff = off + s * 512 - 2;
            if (rec[lastWordOff] != usn0 || rec[lastWordOff + 1] != usn1)
                return false; // Torn / partially-overwritten record — can't trust it.

            // The saved word for sector s sits at usaOff + 2s, because entry 0 holds the sequence
            // number itself.
            rec[lastWordOff] = rec[off + usaOff + s * 2];
            rec[lastWordOff + 1] = rec[off + usaOff + s * 2 + 1];
        }

        return true;
    }

    // NTFS data-run list: each run is <header byte><length bytes><offset bytes(signed, relative)> — a run
    // with a zero offset-size is a sparse/hole run (zeros, not read from disk).
    public static List<DataRun> DecodeDataRuns(byte[] buf, int start, int end)
    {
        // Returns each run with an absolute starting cluster, or -1 for a sparse run. A zero
        // header, an impossible size nibble or a run reaching past end stops decoding and keeps
        // the runs already read.
        var runs = new List<DataRun>();
        if (buf is null || start < 0 || end > buf.Length)
            return runs;

        var pos = start;
        long prevLcn = 0;
        while (pos < end)
        {
            var hdr = buf[pos++];
            if (hdr == 0)
                break;

            // The low nibble is the byte count of the run length and the high nibble the byte
            // count of the signed offset. Example: header 0x21 followed by 18 34 56 gives 0x18 =
            // 24 clusters at relative offset 0x5634 = 22068.
            var lenSize = hdr & 0x0F;
            var offSize = (hdr >> 4) & 0x0F;
            if (lenSize <= 0 || lenSize > 8 || offSize > 8 || pos + lenSize + offSize > end)
                break;

            long len = 0;
            for (var i = 0; i < lenSize; i++)
                len |= (long)buf[pos++] << (8 * i);

            // Lengths above 100 million clusters are treated as garbage and end the list.
            if (len <= 0 || len > 100000000) // Sanity-cap corrupt/garbage runs
                break;

            // A sparse run leaves prevLcn unchanged, so the next real run stays relative to the
            // last real one.
            if (offSize == 0)
            {
                runs.Add(new DataRun { ClusterOffset = -1, ClusterCount = len }); // sparse
                continue;
            }

            long off = 0;
            for (var i = 0; i < offSize; i++)
                off |= (long)buf[pos++] << (8 * i);
            // Example: a one-byte offset 0xF0 becomes 0xF0 | (-1 << 8) = -16, meaning 16 clusters
            // before the previous run. Eight-byte offsets already have full width.
            if (offSize < 8 && (buf[pos - 1] & 0x80) != 0)
                off |= -1L << (offSize * 8); // sign-extend

            // Offsets are relative to the previous run's start. A running total below zero means
            // the list is corrupt and decoding ends.
            prevLcn += off;
            if (prevLcn < 0)
                break;
            runs.Add(new DataRun { ClusterOffset = prevLcn, ClusterCount = len });
        }

        return runs;
    }

    public static RecoverableFile? ParseDeletedMftRecord(byte[] buf, int off, int recLen, long recordIndex, int bytesPerCluster, string volumeDevice, string driveLetter)
    {
        // Only records not marked in use and not directories get through here.
        return ParseMftRecordInternal(buf, off, recLen, recordIndex, bytesPerCluster, volumeDevice, driveLetter, requireDeleted: true);
    }

    private static RecoverableFile? ParseMftRecordInternal(byte[] buf, int off, int recLen, long recordIndex, int bytesPerCluster, string volumeDevice, string driveLetter, bool requireDeleted)
    {
        // Parses one MFT record at off into an item holding its best name, modified time, and
        // either resident content or the cluster runs of the unnamed $DATA stream. Returns null on
        // any bounds or format failure, a missing name or missing data. With requireDeleted it
        // also drops in-use records, directories and "$" names.
        if (buf is null || off < 0 || off + recLen > buf.Length || recLen < 512)
            return null;

        // Every valid record starts with the ASCII signature "FILE".
        if (buf[off] != (byte)'F' || buf[off + 1] != (byte)'I' || buf[off + 2] != (byte)'L' || buf[off + 3] != (byte)'E')
            return null;

        // In the header flags, bit 0 set means in use and bit 1 set means directory, so a deleted
        // file has bit 0 clear.
        var flags = BitConverter.ToUInt16(buf, off + 22);
        var isDeleted = (flags & 0x0001) == 0;
        var isDirectory = (flags & 0x0002) != 0;
        if (requireDeleted && (!isDeleted || isDirectory))
            return null;

        // ApplyUsaFixup rewrites bytes, so it runs on a private copy and the caller's chunk stays
        // raw for the records after this one.
        var rec = new byte[recLen];
        Buffer.BlockCopy(buf, off, rec, 0, recLen);
        // A failed ApplyUsaFixup is tolerated only when the record claims at most one array entry,
        // meaning there are no sectors to check. Otherwise the record is dropped.
        if (!ApplyUsaFixup(rec, 0, recLen) && BitConverter.ToUInt16(rec, 6) > 1)
            return null;

        // Offset 20 gives the first attribute. The check keeps it past the 42-byte header and
        // before the record's last 8 bytes.
        var firstAttr = BitConverter.ToUInt16(rec, 20);
        if (firstAttr < 42 || firstAttr >= recLen - 8)
            return null;

        string? bestName = null;
        var bestNamespace = -1;
        DateTime? modified = null;
        long dataSize = -1;
        byte[]? resident = null;
        List<DataRun>? runs = null;

        int a = firstAttr;
        // Attributes are walked by their own lengths until the end marker, a length under 16, or
        // one running past the record, so a broken chain ends the walk without throwing.
        while (a + 16 <= recLen)
        {
            var attrType = BitConverter.ToUInt32(rec, a);
            if (attrType == 0xFFFFFFFF)
                break;

            var attrLen = BitConverter.ToInt32(rec, a + 4);
            if (attrLen < 16 || a + attrLen > recLen)
                break;

            var nonResident = rec[a + 8];
            var nameLenForThisAttr = rec[a + 9];

            // Type 0x30 is $FILE_NAME. Inside its content the modified time sits at 16, the name
            // length in characters at 64, the namespace at 65 and the UTF-16 name from 66.
            if (attrType == 0x30 && nonResident == 0 && attrLen >= 24)
            {
                var contentOff = BitConverter.ToUInt16(rec, a + 20);
                var contentLen = BitConverter.ToInt32(rec, a + 16);
                var cBase = a + contentOff;
                if (contentLen >= 66 && cBase + 66 <= a + attrLen)
                {
                    var nameLen = rec[cBase + 64];
                    var ns = rec[cBase + 65];
                    if (nameLen > 0 && cBase + 66 + nameLen * 2 <= a + attrLen)
                    {
                        var nm = Encoding.Unicode.GetString(rec, cBase + 66, nameLen * 2);
                        // A file can carry several names. Win32 (1) and Win32+DOS (3) rank
                        // highest, POSIX (0) next, and DOS (2) or anything else lowest. Only a
                        // strictly higher rank replaces the pick, so the first of equal-ranked
                        // names wins, and the time comes from that name's attribute.
                        var nsRank = ns switch { 1 => 3, 3 => 3, 0 => 2, _ => 1 };
                        if (nsRank > bestNamespace)
                        {
                            bestNamespace = nsRank;
                            bestName = nm;
                            var mtime = BitConverter.ToInt64(rec, cBase + 16);
                            try
                            {
                                if (mtime > 0)
                                    modified = DateTime.FromFileTimeUtc(mtime).ToLocalTime();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            else if (attrType == 0x80 && nameLenForThisAttr == 0)
            {
                // Prefer the default, unnamed $DATA stream (alternate data streams share type 0x80).
                if (nonResident == 0 && attrLen >= 24)
                {
                    var contentLen = BitConverter.ToInt32(rec, a + 16);
                    var contentOff = BitConverter.ToUInt16(rec, a + 20);
                    // Resident content is copied out of the record here, so recovering it needs no
                    // further disk read.
                    if (contentLen > 0 && contentLen <= recLen && a + contentOff + contentLen <= a + attrLen)
                    {
                        resident = new byte[contentLen];
                        Buffer.BlockCopy(rec, a + contentOff, resident, 0, contentLen);
                        dataSize = contentLen;
                    }
                }
                else if (nonResident == 1 && attrLen >= 64)
                {
                    // In a non-resident header the run list offset is at 32 and the real size at
                    // 48. Data over 2 GiB is left unmapped, and the record is then rejected for
                    // lack of data.
                    var runOff = BitConverter.ToUInt16(rec, a + 32);
                    var realSize = BitConverter.ToInt64(rec, a + 48);
                    if (realSize > 0 && realSize <= 2L * 1024 * 1024 * 1024 && a + runOff < a + attrLen)
                    {
                        var decoded = DecodeDataRuns(rec, a + runOff, a + attrLen);
                        if (decoded.Count > 0)
                        {
                            dataSize = realSize;
                            runs = decoded;
                        }
                    }
                }
            }

            a += attrLen;
        }

        // "$" names are dropped only in deleted mode, so record 0 ($MFT) still parses when
        // ScanNtfsDeleted locates the MFT.
        if (string.IsNullOrWhiteSpace(bestName) || (requireDeleted && bestName!.StartsWith("$")))
            return null;

        // A record needs a positive size and either resident bytes or at least one run.
        if (dataSize <= 0 || (resident is null && (runs is null || runs.Count == 0)))
            return null;

        // The parent folder is not resolved, so OriginalPath shows only the drive, "..." and the
        // name.
        return new RecoverableFile
        {
            Layer = "NTFS Deep",
            Name = bestName!,
            OriginalPath = driveLetter + "\\...\\" + bestName,
            DriveLetter = driveLetter,
            SizeBytes = dataSize,
            Timestamp = modified,
            VolumeDevice = volumeDevice,
            MftRecordIndex = recordIndex,
            ResidentData = resident,
            DataRuns = runs,
            BytesPerCluster = bytesPerCluster,
            Chance = resident is not null ? "High" : "Medium",
            ChanceDetail = resident is not null
                ? "Stored inside NTFS MFT record (intact)"
                : "Data blocks mapped in MFT"
        };
    }

    public static void CheckHeaderMagic(string? fileName, byte[]? sample, out string chance, out string detail)
    {
        // Rates an NTFS item by the first bytes of its first cluster. A missing or all-zero sample
        // gives Low, a signature matching the extension gives High, and other non-zero data gives
        // Medium.
        if (sample is null || sample.Length == 0)
        {
            chance = "Low";
            detail = "Could not inspect first data cluster";
            return;
        }

        var allZero = true;
        for (var i = 0; i < sample.Length; i++)
        {
            if (sample[i] != 0)
            {
                allZero = false;
                break;
            }
        }

        if (allZero)
        {
            chance = "Low";
            detail = "Data blocks are zeroed (likely TRIM'd by SSD)";
            return;
        }

        // Each extension is checked only against its own leading-byte signature. Extensions with
        // no test here, such as .csv, .txt or the Tally ones, reach Medium at most.
        var ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        var ok = false;
        if (ext == ".pdf" && sample.Length >= 4 && sample[0] == 0x25 && sample[1] == 0x50 && sample[2] == 0x44 && sample[3] == 0x46)
            ok = true;
        else if ((ext == ".xlsx" || ext == ".xlsm" || ext == ".docx" || ext == ".zip") && sample.Length >= 4 && sample[0] == 0x50 && sample[1] == 0x4B && sample[2] == 0x03 && sample[3] == 0x04)
            ok = true;
        else if ((ext == ".xls" || ext == ".doc") && sample.Length >= 4 && sample[0] == 0xD0 && sample[1] == 0xCF && sample[2] == 0x11 && sample[3] == 0xE0)
            ok = true;
        else if ((ext == ".jpg" || ext == ".jpeg") && sample.Length >= 3 && sample[0] == 0xFF && sample[1] == 0xD8 && sample[2] == 0xFF)
            ok = true;
        else if (ext == ".png" && sample.Length >= 4 && sample[0] == 0x89 && sample[1] == 0x50 && sample[2] == 0x4E && sample[3] == 0x47)
            ok = true;
        else if (ext == ".rtf" && sample.Length >= 5 && sample[0] == 0x7B && sample[1] == 0x5C && sample[2] == 0x72 && sample[3] == 0x74 && sample[4] == 0x66)
            ok = true;
        else if (ext == ".xml" && sample.Length >= 5 && sample[0] == 0x3C && sample[1] == 0x3F)
            ok = true;

        if (ok)
        {
            chance = "High";
            detail = "File header verified intact on disk";
        }
        else
        {
            chance = "Medium";
            detail = "Non-zero data blocks found (recover to a different drive)";
        }
    }

    // ---------------- Raw volume I/O (kernel32, sector-aligned) ----------------

    private const uint GENERIC_READ = 0x80000000;
    /// <summary>
    /// Read, write and delete sharing are combined so the volume can be opened while the system is
    /// using it.
    /// </summary>
    private const uint FILE_SHARE_ALL = 0x00000001 | 0x00000002 | 0x00000004;
    private const uint OPEN_EXISTING = 3;

    /// <summary>
    /// Given a \\.\X: path, CreateFileW opens the raw volume. The SafeFileHandle closes it when
    /// disposed.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    /// <summary>
    /// Move method 0 positions from the start of the volume.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFilePointerEx(SafeFileHandle hFile, long liDistanceToMove, out long lpNewFilePointer, uint dwMoveMethod);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(SafeFileHandle hFile, [Out] byte[] lpBuffer, int nNumberOfBytesToRead, out int lpNumberOfBytesRead, IntPtr lpOverlapped);

    private static byte[]? ReadVolumeAligned(SafeFileHandle h, long offset, int length)
    {
        // Reads length bytes at any byte offset by widening the request to whole 512-byte sectors
        // and cutting the wanted bytes back out. Returns null when none of the requested bytes
        // arrived, and a shorter array when the read ends early.
        if (length <= 0 || offset < 0)
            return null;

        // Example: offset 1000 and length 100 give start 512, head 488 and total (488 + 100 + 511)
        // / 512 * 512 = 1024. Two sectors are read and bytes 488 to 587 are returned.
        var start = offset / 512 * 512;
        var head = (int)(offset - start);
        var total = (head + length + 511) / 512 * 512;
        var raw = new byte[total];
        if (!SetFilePointerEx(h, start, out _, 0))
            return null;

        var got = 0;
        byte[]? part = null;
        while (got < total)
        {
            // The first read fills raw directly. ReadFile always writes at the start of its buffer,
            // so a read after a short one lands in a spare buffer and is copied in after what
            // already arrived.
            var into = got == 0 ? raw : (part ??= new byte[total - got]);
            if (!ReadFile(h, into, total - got, out var n, IntPtr.Zero) || n <= 0)
                break;
            if (got > 0)
                Buffer.BlockCopy(part!, 0, raw, got, n);
            got += n;
            // Re-seeking after a short read keeps the volume position tied to how much actually
            // arrived.
            if (got < total && !SetFilePointerEx(h, start + got, out _, 0))
                break;
        }

        // If the read stopped within the head padding, none of the requested region exists.
        if (got <= head)
            return null;

        // Example: with head 488 and only 520 bytes read, want = min(100, 32) = 32, so a 32-byte
        // slice comes back.
        var want = Math.Min(length, got - head);
        if (want == length && head == 0 && total == length)
            return raw; // Already exactly aligned to the requested region.

        var slice = new byte[want];
        Buffer.BlockCopy(raw, head, slice, 0, want);
        return slice;
    }

    /// <summary>
    /// Raw-reads the volume's own Master File Table (\\.\X:) and returns files the file system marked as
    /// deleted but whose MFT entries still exist -- either fully intact (resident content) or with data
    /// blocks still sitting where they were written.
    /// </summary>
    public static List<RecoverableFile> ScanNtfsDeleted(string? driveLetter, string? category, string? query, int maxResults, Action<string>? progress, CancellationToken ct)
    {
        // Opens the volume, checks the boot sector, finds the MFT's own runs, then reads the MFT a
        // megabyte at a time and parses every record. Stops at maxResults matches, 1.5 million
        // records or cancellation. A read that falls short of one record abandons the rest of that
        // run.
        var results = new List<RecoverableFile>();
        if (AppPaths.IsSandbox || !AppInfo.IsAdmin)
            return results;

        var drive = NormalizeDriveLetter(driveLetter);
        var device = "\\\\.\\" + drive;

        using var h = CreateFileW(device, GENERIC_READ, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        // A failed open is logged with the Win32 error and yields an empty list rather than an
        // exception.
        if (h.IsInvalid)
        {
            Log.Write($"recovery: could not open volume read-only {device} win32={Marshal.GetLastWin32Error()}");
            return results;
        }

        var boot = ReadVolumeAligned(h, 0, 512);
        if (boot is null || boot.Length < 512)
            return results;

        // The file system name sits in the boot sector's eight bytes from offset 3.
        var fsName = Encoding.ASCII.GetString(boot, 3, 8).TrimEnd('\0', ' ');
        if (!fsName.StartsWith("NTFS", StringComparison.Ordinal))
            return results; // FAT/exFAT volumes don't have an MFT -- only the Recycle Bin layer applies.

        // Bytes per sector are at 11 and sectors per cluster at 13. A zero in either would make
        // every later offset zero.
        var bytesPerSector = BitConverter.ToUInt16(boot, 11);
        var sectorsPerCluster = boot[13];
        if (bytesPerSector <= 0 || sectorsPerCluster <= 0)
            return results;

        var bytesPerCluster = bytesPerSector * sectorsPerCluster;
        var mftLcn = BitConverter.ToInt64(boot, 48);
        var clustersPerRecord = (sbyte)boot[64];
        // Byte 64 is signed. A negative value n means 2^-n bytes, a positive one means that many
        // clusters. Example: 0xF6 is -10, giving 1 << 10 = 1024-byte records.
        var recordSize = clustersPerRecord < 0 ? (1 << -clustersPerRecord) : (clustersPerRecord * bytesPerCluster);
        if (recordSize < 512 || recordSize > 4096)
            recordSize = 1024; // Fall back to the common 1 KB record size.

        // Find where the MFT itself lives on disk: read its own entry (record 0) and decode its $DATA run list.
        long mftByteOff = mftLcn * bytesPerCluster;
        // Record 0 describes the MFT itself. It is parsed with requireDeleted false because it is
        // in use and its name starts with "$", and its runs list every MFT fragment.
        var rec0 = ReadVolumeAligned(h, mftByteOff, recordSize);
        var mftRuns = new List<DataRun>();
        if (rec0 is not null && rec0.Length == recordSize)
        {
            var mft0 = ParseMftRecordInternal(rec0, 0, recordSize, 0, bytesPerCluster, device, drive, requireDeleted: false);
            if (mft0 is not null && mft0.DataRuns is not null && mft0.DataRuns.Count > 0)
                mftRuns = mft0.DataRuns;
        }

        // The 65536-cluster length used below is a fixed span, not the MFT's real size. The loop
        // ends earlier at the record cap or on a short read.
        if (mftRuns.Count == 0)
        {
            // Fall back to the MFT start given in the boot sector.
            mftRuns.Add(new DataRun { ClusterOffset = mftLcn, ClusterCount = 65536 });
        }

        // Caps the records examined across all runs, so a very large MFT still gives a finite
        // scan.
        const long maxRecords = 1500000;
        long recordCounter = 0;
        const int bufSize = 1024 * 1024;

        foreach (var run in mftRuns)
        {
            if (ct.IsCancellationRequested || results.Count >= maxResults)
                break;
            if (recordCounter >= maxRecords)
                break;
            if (run.ClusterOffset < 0)
                continue; // Sparse run in the MFT itself -- no real records there.

            // Example: a run at cluster 786432 with 4096-byte clusters starts at byte 3 221 225
            // 472.
            var regionOff = run.ClusterOffset * bytesPerCluster;
            var regionLen = run.ClusterCount * bytesPerCluster;
            long pos = 0;
            while (pos < regionLen && !ct.IsCancellationRequested && results.Count < maxResults && recordCounter < maxRecords)
            {
                // Reads are 1 MiB, which holds 1024 records at the common record size.
                var toRead = (int)Math.Min(bufSize, regionLen - pos);
                var chunk = ReadVolumeAligned(h, regionOff + pos, toRead);
                if (chunk is null || chunk.Length < recordSize)
                    break;

                var chunkRecords = chunk.Length / recordSize;
                for (var i = 0; i < chunkRecords && !ct.IsCancellationRequested && results.Count < maxResults; i++)
                {
                    // The counter carries across runs in list order and goes up for skipped
                    // records too, so idx follows the MFT's record numbering.
                    var idx = recordCounter++;
                    if (idx < 24) // Reserved system metafiles ($MFT, $LogFile, ...) -- not user data.
                        continue;

                    var rec = ParseDeletedMftRecord(chunk, i * recordSize, recordSize, idx, bytesPerCluster, device, drive);
                    if (rec is not null && MatchesFilter(rec.Name, category, query))
                    {
                        // Only non-resident items whose first run starts at a real, non-zero
                        // cluster get a header check. Resident items keep the High rating from the
                        // parser.
                        if (rec.ResidentData is null && rec.DataRuns is not null && rec.DataRuns.Count > 0 && rec.DataRuns[0].ClusterOffset > 0)
                        {
                            // At most the first 4096 bytes of the first cluster are sampled.
                            var firstDataRead = ReadVolumeAligned(h, rec.DataRuns[0].ClusterOffset * bytesPerCluster, (int)Math.Min(bytesPerCluster, 4096));
                            CheckHeaderMagic(rec.Name, firstDataRead, out var confLabel, out var confDetail);
                            rec.Chance = confLabel;
                            rec.ChanceDetail = confDetail;
                        }

                        results.Add(rec);
                    }
                }

                // Reports about every 50 000 records, since the remainder falls below the chunk's
                // record count only just after a multiple is crossed. Example: 1024-record chunks
                // reaching 50 176 give 176 < 1024, so a message goes out.
                if (progress is not null && recordCounter % 50000 < chunkRecords)
                    progress($"Deep scanning {drive} MFT ({recordCounter:N0} records, {results.Count} matches)...");

                pos += toRead;
            }
        }

        return results;
    }

    // ---------------- Recovery (double-write safe: content already on its own drive) ----------------

    public static bool IsSafeRecoveryDestination(string? destDir, out string? refusal)
    {
        // Accepts only a folder that is non-blank, resolves to a full path, is not a drive root,
        // and lies outside Windows, both Program Files folders and the app's data and home
        // folders. Otherwise refusal carries the message to show.
        refusal = null;
        if (string.IsNullOrWhiteSpace(destDir))
        {
            refusal = "Choose a destination folder first.";
            return false;
        }

        string full;
        try
        {
            full = Path.GetFullPath(destDir).TrimEnd('\\');
        }
        catch (Exception ex)
        {
            refusal = "Invalid destination folder: " + ex.Message;
            return false;
        }

        // Example: "D:\" trims to "D:" and is refused, while "D:\Recovered" passes this test.
        if (full.Length <= 2 || full.Equals(Path.GetPathRoot(full)!.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            refusal = "Please pick or create a subfolder rather than saving directly to a drive root.";
            return false;
        }

        var blocked = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            AppPaths.DataRoot,
            AppPaths.AppHome
        };

        foreach (var b in blocked)
        {
            if (string.IsNullOrWhiteSpace(b))
                continue;
            var bf = Path.GetFullPath(b).TrimEnd('\\');
            // Comparing against the blocked folder plus a backslash blocks "C:\Windows\Temp" but
            // not a sibling such as "C:\WindowsBackup".
            if (full.Equals(bf, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(bf + "\\", StringComparison.OrdinalIgnoreCase))
            {
                refusal = "Cannot recover into Windows, Program Files, or Belrerex program folders.";
                return false;
            }
        }

        return true;
    }

    public static string UniqueDestPath(string destDir, string? rawFileName)
    {
        // Path.GetFileName drops any folder part of the stored name, and invalid file name
        // characters then become underscores.
        var name = Path.GetFileName(rawFileName ?? "recovered_file");
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        if (string.IsNullOrWhiteSpace(name))
            name = "recovered_file";

        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var path = Path.Combine(destDir, name);
        var n = 1;
        // Example: if "report.xlsx" and "report (1).xlsx" exist, the result is "report (2).xlsx".
        // A folder with the name also counts as taken.
        while (File.Exists(path) || Directory.Exists(path))
        {
            path = Path.Combine(destDir, $"{stem} ({n}){ext}");
            n++;
        }

        return path;
    }

    public static string RecoverFile(RecoverableFile item, string destDir, CancellationToken ct)
    {
        // Writes one item into destDir under a unique name and returns the path written. Refusals
        // and failures surface as exceptions, which RecoverFiles records per item.
        if (item is null)
            throw new ArgumentNullException(nameof(item));
        if (!IsSafeRecoveryDestination(destDir, out var refusal))
            throw new InvalidOperationException(refusal!);

        // The folder and its parents are created before a name is chosen, so the existence checks
        // run against the real folder.
        Directory.CreateDirectory(destDir);
        var destPath = UniqueDestPath(destDir, item.Name);

        if (item.Layer == "Recycle Bin" || item.Layer == "Shadow Copy")
        {
            if (item.IsDirectory)
            {
                // Recycle Bin folders are copied recursively from their $R directory.
                CopyDirSafe(item.SourcePath!, destPath, ct);
                return destPath;
            }

            if (string.IsNullOrEmpty(item.SourcePath) || !File.Exists(item.SourcePath))
                throw new FileNotFoundException("Source copy is no longer accessible.");
            // With overwrite false, a file that appears between the name check and the copy makes
            // this throw instead of being replaced.
            File.Copy(item.SourcePath!, destPath, false);
            return destPath;
        }

        if (item.Layer == "NTFS Deep")
        {
            if (item.ResidentData is not null)
            {
                File.WriteAllBytes(destPath, item.ResidentData);
                return destPath;
            }

            if (item.DataRuns is null || item.DataRuns.Count == 0 || item.BytesPerCluster <= 0)
                throw new InvalidOperationException("No recoverable data clusters were mapped.");

            // VolumeDevice is the \\.\X: path recorded by the scan. The volume is reopened here
            // because the scan's handle was disposed when the scan returned.
            using var h = CreateFileW(item.VolumeDevice!, GENERIC_READ, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (h.IsInvalid)
                throw new InvalidOperationException($"Could not open drive {item.DriveLetter} read-only (admin rights required).");

            // remaining trims the output to the recorded size, so slack after the file's end in
            // its last cluster is not written. Example: size 5000 with one 2-cluster run of
            // 4096-byte clusters gives runLen min(5000, 8192) = 5000.
            var remaining = item.SizeBytes;
            // The chunk size is at least 64 KiB, or one cluster if that is larger, and at most 1
            // MiB.
            var chunkSize = Math.Min(1024 * 1024, Math.Max(item.BytesPerCluster, 65536));
            byte[]? zeros = null;

            // CreateNew throws if another writer took the name after UniqueDestPath checked it.
            using var outFs = new FileStream(destPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            foreach (var run in item.DataRuns)
            {
                if (remaining <= 0)
                    break;
                ct.ThrowIfCancellationRequested();

                // The long cast keeps cluster count times cluster size from overflowing int on
                // large runs.
                var runLen = Math.Min(remaining, run.ClusterCount * (long)item.BytesPerCluster);
                if (run.ClusterOffset < 0)
                {
                    // Sparse hole -- zero-fill without touching the disk.
                    zeros ??= new byte[chunkSize];
                    var left = runLen;
                    while (left > 0)
                    {
                        var w = (int)Math.Min(chunkSize, left);
                        outFs.Write(zeros, 0, w);
                        left -= w;
                        remaining -= w;
                    }
                    continue;
                }

                var phys = run.ClusterOffset * item.BytesPerCluster;
                var toRead = runLen;
                while (toRead > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    var want = (int)Math.Min(chunkSize, toRead);
                    // Progress moves by the length actually returned, so a short read advances
                    // less and loops again. An empty read aborts with an IOException, leaving the
                    // bytes already written in the output file.
                    var chunk = ReadVolumeAligned(h, phys, want);
                    if (chunk is null || chunk.Length == 0)
                        throw new IOException("Read stopped early on volume " + item.DriveLetter);

                    outFs.Write(chunk, 0, chunk.Length);
                    phys += chunk.Length;
                    toRead -= chunk.Length;
                    remaining -= chunk.Length;
                }
            }

            return destPath;
        }

        throw new InvalidOperationException("Unknown recovery layer: " + item.Layer);
    }

    public static RecoveryResult RecoverFiles(IEnumerable<RecoverableFile> items, string destDir, Action<RecoverableFile, int, int>? onProgress, CancellationToken ct)
    {
        // Recovers items one at a time and keeps going after failures. Each item's State records
        // the outcome, successful items are deselected, and counts, bytes and the last error build
        // up in the result. onProgress gets each item with its 1-based position and the total.
        var res = new RecoveryResult();
        // A null sequence counts as empty, and ToList fixes the total before recovery starts.
        var list = items is null ? new List<RecoverableFile>() : items.ToList();

        for (var i = 0; i < list.Count; i++)
        {
            if (ct.IsCancellationRequested) break;
            var it = list[i];
            try
            {
                var outPath = RecoverFile(it, destDir, ct);
                it.State = "Recovered -> " + Path.GetFileName(outPath);
                it.Selected = false;
                res.Recovered++;
                // Adds each item's SizeBytes as recorded by its scan, not a count of bytes
                // written.
                res.BytesRecovered += it.SizeBytes;
            }
            catch (Exception ex)
            {
                // A cancellation thrown during a copy is caught here too and counted as a failure
                // before the loop's check stops further items.
                it.State = "Could not recover: " + ex.Message;
                res.Failed++;
                res.LastError = ex.Message;
            }

            onProgress?.Invoke(it, i + 1, list.Count);
        }

        return res;
    }

    private static void CopyDirSafe(string src, string dst, CancellationToken ct)
    {
        // The target folder is created before the reparse check, so a reparse-point source leaves
        // an empty folder and nothing is copied.
        Directory.CreateDirectory(dst);
        var di = new DirectoryInfo(src);
        if ((di.Attributes & FileAttributes.ReparsePoint) != 0)
            return;

        foreach (var f in di.EnumerateFiles())
        {
            ct.ThrowIfCancellationRequested();
            // Copying never overwrites, so an existing file of the same name in the target throws
            // and ends the whole folder copy.
            f.CopyTo(Path.Combine(dst, f.Name), false);
        }

        foreach (var d in di.EnumerateDirectories())
        {
            if ((d.Attributes & FileAttributes.ReparsePoint) != 0)
                continue;
            CopyDirSafe(d.FullName, Path.Combine(dst, d.Name), ct);
        }
    }
}
