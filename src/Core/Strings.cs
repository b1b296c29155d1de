/*
 * Keeps the UI language choice and its Hinglish string table, and runs the accounting-data backup
 * vault. TallyVault finds Tally / Busy / Marg data folders and zips the allowed files into a
 * temporary archive inside the vault folder. It hashes that archive and then either renames it or
 * encrypts it into a ".cxvault" file. It writes a JSON sidecar next to the snapshot and prunes
 * older snapshots. ListSnapshots, RestoreSnapshot and PruneOldSnapshots share a naming rule: a
 * snapshot is "TallyVault_*" with a .zip or .cxvault extension. EncryptFile and DecryptFile share
 * one byte layout, with the VaultMagic header and the key split done by DeriveKeys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Belrerex.SupportTool.Core
{
    // ── Hinglish localization ───────────────────────────────────────────
    public static class Strings
    {
        // English is the default; "hi" switches to Hinglish. The choice is persisted in
        // settings ("ui.lang") so it survives restarts.
        private static string _lang;
        /// <summary>
        /// Null in the backing field means settings have not been read yet. The getter loads
        /// "ui.lang" once and caches it. Any stored value other than "hi" (null included) becomes
        /// "en".
        /// </summary>
        public static string CurrentLang
        {
            get
            {
                if (_lang != null) return _lang;
                string v = Settings.GetString("ui.lang");
                _lang = string.Equals(v, "hi", StringComparison.OrdinalIgnoreCase) ? "hi" : "en";
                return _lang;
            }
            // Normalises before caching and saving, so only "hi" or "en" is ever stored. For
            // example, "HI" is saved as "hi" and "fr" is saved as "en".
            set
            {
                string v = string.Equals(value, "hi", StringComparison.OrdinalIgnoreCase) ? "hi" : "en";
                _lang = v;
                Settings.Set("ui.lang", v);
            }
        }

        public static bool IsHindi { get { return CurrentLang == "hi"; } }

        public static void Toggle()
        {
            // Goes through the CurrentLang setter, so each toggle is also written to settings.
            CurrentLang = IsHindi ? "en" : "hi";
        }

        /// <summary>
        /// Returns the Hinglish text only in Hindi mode when the key is in the table. In every
        /// other case, including English mode, an empty key or an unknown key, the caller's English
        /// fallback is returned. For example, T("nav.disk", "Disk space") gives the table entry in
        /// Hindi mode and "Disk space" in English mode.
        /// </summary>
        public static string T(string key, string fallbackEn)
        {
            if (!IsHindi || string.IsNullOrEmpty(key)) return fallbackEn;
            string v;
            return Hi.TryGetValue(key, out v) ? v : fallbackEn;
        }

        // One Hinglish string table; new keys go here once.
        private static readonly Dictionary<string, string> Hi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // ── Nav ──────────────────────────────────────────────────────────
            { "nav.section.belrerex", "BELREREX" },
            { "nav.health",      "कनेक्शन जांच" },
            { "nav.cadoctor",    "CA और Tally डॉक्टर" },
            { "nav.vault",       "Tally बैकअप वॉल्ट" },
            { "nav.suite",       "DREAM ऐप्स और Meet" },
            { "nav.fix",         "समस्या ठीक करें" },
            { "nav.connector",   "कनेक्टर" },
            { "nav.section.pc",  "यह कंप्यूटर" },
            { "nav.clean",       "सफाई (Clean up)" },
            { "nav.disk",        "डिस्क स्पेस" },
            { "nav.startup",     "स्टार्टअप ऐप्स" },
            { "nav.programs",    "प्रोग्राम हटाएं" },
            { "nav.privacy",     "ब्राउज़र प्राइवेसी" },
            { "nav.recovery",    "डिलीट फ़ाइल रिकवरी" },
            { "nav.shred",       "फ़ाइल श्रेडर" },
            { "nav.about",       "जानकारी (About)" },

            // ── Footer ───────────────────────────────────────────────────────
            { "live.caption",    "लाइव सहायता" },
            { "live.remote",     "DREAM रिमोट हेल्प" },
            { "live.meet",       "वीडियो कॉल शुरू करें (Meet)" },

            // ── Connection check (Health page) ───────────────────────────────
            { "health.title",         "कनेक्शन जांच (Connection check)" },
            { "health.sub",           "एक क्लिक में Belrerex कनेक्शन, Tally, इंटरनेट, Remote Help और DREAM Meet की जांच करें।" },
            { "health.btn.check",     "अभी जांचें" },
            { "health.btn.check_again", "फिर से जांचें" },
            { "health.btn.autofix",   "सुरक्षित समस्याएं ठीक करें" },
            { "health.btn.send",      "रिपोर्ट भेजें" },
            { "health.btn.whatsapp",  "WhatsApp पर भेजें" },
            { "health.btn.open_report", "रिपोर्ट खोलें" },
            { "health.btn.open_folder", "रिपोर्ट फ़ोल्डर" },
            { "health.chk.autosend",  "हर जांच के बाद Belrerex सपोर्ट को रिपोर्ट अपने-आप भेजें" },

            // ── CA & Tally Doctor page ───────────────────────────────────────
            { "ca.eyebrow",     "CA ऑफिस  ·  TALLY और TAX डॉक्टर" },
            { "ca.title",       "CA, Tally और DSC डॉक्टर" },
            { "ca.sub",         "Tally Port 9000, डेटा फ़ोल्डर सुरक्षा, बैकअप चेतावनी, DSC टोकन / emSigner और GST / Income Tax / MCA पोर्टल की जांच (केवल पढ़ाई — Tally डेटा को हाथ नहीं लगाता)।" },
            { "ca.btn.run",     "CA डॉक्टर चलाएं" },
            { "ca.btn.emsigner","emSigner रीस्टार्ट करें" },
            { "ca.btn.dns",     "पोर्टल DNS रिफ्रेश करें" },

            // ── Tally Vault page ─────────────────────────────────────────────
            { "vault.eyebrow",  "DREAM  ·  TALLY बैकअप वॉल्ट" },
            { "vault.title",    "Tally बैकअप वॉल्ट" },
            { "vault.sub",      "आपके Tally / Busy / Marg डेटा फ़ोल्डर का सुरक्षित, रैंसमवेयर-प्रूफ और AES-256 एन्क्रिप्टेड स्नैपशॉट, 30-दिन की हिस्ट्री और 1-क्लिक रिस्टोर के साथ।" },
            { "vault.btn.backup","अभी बैकअप लें" },

            // ── DREAM Suite page ─────────────────────────────────────────────
            { "suite.eyebrow",     "DREAM सूट  ·  ऐप्स और कॉलिंग" },
            { "suite.title",       "मेरे DREAM ऐप्स और कॉल जांच" },
            { "suite.sub",         "आपके सभी Belrerex डेस्कटॉप ऐप्स एक जगह, और DREAM Meet या Remote Help से पहले ऑडियो/वीडियो स्पीड टेस्ट।" },
            { "suite.apps.title",  "इंस्टॉल किए गए DREAM ऐप्स" },
            { "suite.apps.refresh","ताज़ा करें" },
            { "suite.call.title",  "कॉल और वीडियो प्री-चेक (Meet / Remote Help)" },
            { "suite.call.run",    "कॉल स्पीड और माइक जांचें" },

            // ── About page — background guard ────────────────────────────────
            { "about.title",       "Belrerex सपोर्ट टूल" },
            { "about.tray.title",  "बैकग्राउंड हेल्थ गार्ड (System Tray)" },
            { "about.tray.chk",    "बंद करने पर सिस्टम ट्रे में चालू रखें और कनेक्टर बंद होने या डिस्क भरने पर अलर्ट दिखाएं" },

            // ── File recovery page ───────────────────────────────────────────
            { "rec.eyebrow",       "यह कंप्यूटर  ·  3-लेयर डेटा रिकवरी" },
            { "rec.title",         "डिलीट हुई फ़ाइलें वापस पाएं" },
            { "rec.sub",           "Recycle Bin (लेयर 1), Windows Shadow Copies (लेयर 2) और NTFS डिस्क रिकॉर्ड (लेयर 3) से डिलीट फ़ाइलें सुरक्षित तरीके से वापस लाएं।" },
            { "rec.btn.scan",      "डिलीट फ़ाइलें खोजें" },
            { "rec.btn.select_high","High-Chance चुनें" },
            { "rec.btn.recover",   "चुनी फ़ाइलें सेव करें..." },

            // ── Language toggle button ───────────────────────────────────────
            { "lang.toggle.en",  "हिंदी / HI" },
            { "lang.toggle.hi",  "English / EN" },
        };
    }

    // ── Tally Vault ─────────────────────────────────────────────────────
    public class VaultSnapshot
    {
        /// <summary>
        /// Plain data for one snapshot row. It is filled by CreateSnapshot for a new run and by
        /// ListSnapshots from files on disk, and the last three properties format it for display.
        /// </summary>
        public string FileName { get; set; }
        public string FullPath { get; set; }
        public DateTime CreatedAt { get; set; }
        public long SizeBytes { get; set; }
        public int FileCount { get; set; }
        public bool Encrypted { get; set; }
        public string Sha256Short { get; set; }
        /// <summary>
        /// Formatted by Files.Size. DateText uses day, short month name, four-digit year and
        /// 24-hour time in the current culture.
        /// </summary>
        public string SizeText { get { return Files.Size(SizeBytes); } }
        public string DateText { get { return CreatedAt.ToString("dd MMM yyyy, HH:mm"); } }
        public string ModeBadge { get { return Encrypted ? "AES-256 Encrypted" : "ZIP Snapshot"; } }
    }

    /// <summary>
    /// Result of one CreateSnapshot call. FilesCopied and BytesCopied count uncompressed source
    /// data; Snapshot.SizeBytes is the size of the final file on disk.
    /// </summary>
    public class VaultRunResult
    {
        public VaultSnapshot Snapshot;
        public int FilesCopied;
        public long BytesCopied;
        public string Sha256;
        public long DurationMs;
    }

    public static class TallyVault
    {
        public static List<string> DetectTallySourceDirs()
        {
            var dirs = new List<string>();
            // A sandboxed run reports no folders, so nothing on the real machine is scanned.
            if (AppPaths.IsSandbox) return dirs;

            // Tally install locations whose tally.ini may name the data folder. Folders found here
            // are listed before the fixed standard paths.
            var iniCandidates = new[]
            {
                @"C:\TallyPrime\tally.ini",
                @"C:\Tally.ERP9\tally.ini",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TallyPrime", "tally.ini"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tally.ERP9", "tally.ini"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Tally.ERP9", "tally.ini")
            };

            foreach (var ini in iniCandidates)
            {
                try
                {
                    // Each ini is handled in its own try, so one unreadable file does not stop the
                    // others.
                    if (!File.Exists(ini)) continue;
                    var content = Files.ReadShared(ini, 65536);
                    // Splitting on '\n' leaves '\r' on CRLF lines; the Trim in the match below
                    // removes it.
                    foreach (var line in content.Split('\n'))
                    {
                        // Matches lines such as Data = "C:\Users\Public\TallyPrime\Data" without
                        // regard to case. The captured value is trimmed and its quotes removed,
                        // giving C:\Users\Public\TallyPrime\Data.
                        var m = System.Text.RegularExpressions.Regex.Match(line.Trim(), @"^\s*Data\s*=\s*(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (m.Success)
                        {
                            var val = m.Groups[1].Value.Trim().Trim('"');
                            // Only existing folders are kept. Duplicates are dropped without
                            // regard to case, so the same folder named by two ini files appears
                            // once.
                            if (Directory.Exists(val) && !dirs.Contains(val, StringComparer.OrdinalIgnoreCase))
                                dirs.Add(val);
                        }
                    }
                }
                catch { }
            }

            // Common data locations for Tally, Busy and Marg. These are added when they exist and
            // were not already found through an ini.
            var standardPaths = new[]
            {
                @"C:\Users\Public\TallyPrime\Data",
                @"C:\Users\Public\Tally.ERP9\Data",
                @"D:\TallyData",
                @"C:\TallyData",
                @"C:\BusyWin\Data",
                @"C:\MargERP"
            };
            foreach (var p in standardPaths)
            {
                if (Directory.Exists(p) && !dirs.Contains(p, StringComparer.OrdinalIgnoreCase))
                    dirs.Add(p);
            }

            return dirs;
        }

        // The vault goes on a different drive than the one holding the first source folder.
        public static string DefaultVaultDir(IEnumerable<string> sourceDirs)
        {
            // "C:" is blocked when no usable source is given. Otherwise the drive of the first
            // non-blank source is blocked, in the form FileRecovery.NormalizeDriveLetter returns.
            string blockedRoot = "C:";
            string firstSource = sourceDirs != null ? sourceDirs.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) : null;
            if (!string.IsNullOrWhiteSpace(firstSource))
                blockedRoot = FileRecovery.NormalizeDriveLetter(firstSource);
            try
            {
                // The first drive in enumeration order that passes every check wins. It must be
                // ready, not the blocked drive, fixed or removable, and have more than 200 MB
                // (209,715,200 bytes) free.
                foreach (var d in DriveInfo.GetDrives())
                {
                    if (!d.IsReady) continue;
                    string normalized = FileRecovery.NormalizeDriveLetter(d.Name);
                    if (normalized.Equals(blockedRoot, StringComparison.OrdinalIgnoreCase)) continue;
                    if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;
                    if (d.AvailableFreeSpace > 200L * 1024 * 1024)
                        return normalized + "\\DREAM_Tally_Vault";
                }
            }
            catch { }
            // Reached when no drive qualifies or the drive enumeration throws. The vault then goes
            // into the user's Documents folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DREAM_Tally_Vault");
        }

        // Extensions we will ever store inside a vault snapshot. Anything else in a Tally data folder
        // (executables dropped by ransomware, scripts, unrelated files) is left out.
        private static readonly HashSet<string> AllowedExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".900", ".1800", ".tsf", ".tbk", ".tbk900", ".bds", ".xml", ".ini", ".dat", ".cfg", ".dbf", ".idx"
        };

        /// <summary>
        /// Eight ASCII bytes at the start of every encrypted snapshot. DecryptFile checks them
        /// first, and they are covered by the HMAC.
        /// </summary>
        private static readonly byte[] VaultMagic = System.Text.Encoding.ASCII.GetBytes("CXVAULT1");

        /// <summary>
        /// Order matters here. Validate the destination and sources, build the zip in a temporary
        /// file, hash it, then rename or encrypt it into its final name, write the sidecar and
        /// prune. Any failure removes the temporary zip and rethrows. A null progress callback is
        /// allowed and simply reports nothing.
        /// </summary>
        public static VaultRunResult CreateSnapshot(IEnumerable<string> sourceDirs, string vaultDir, string passphrase, int maxSnapshots, Action<string> progress, System.Threading.CancellationToken ct)
        {
            string safeDest;
            if (!FileRecovery.IsSafeRecoveryDestination(vaultDir, out safeDest))
                throw new InvalidOperationException("Vault folder unsafe: " + safeDest);

            // Sources are normalised to full paths without a trailing backslash and de-duplicated
            // without regard to case. Missing folders are dropped rather than reported.
            var srcList = (sourceDirs ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s) && Directory.Exists(s))
                .Select(s => Path.GetFullPath(s).TrimEnd('\\'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (srcList.Count == 0)
                throw new InvalidOperationException("Add at least one existing Tally / Busy / Marg data folder first.");

            Directory.CreateDirectory(vaultDir);
            string vaultFull = Path.GetFullPath(vaultDir).TrimEnd('\\');
            // The trailing backslash in the prefix test stops false matches. For example, vault
            // D:\TallyVault is allowed with source D:\Tally, while D:\Tally\vault or D:\Tally
            // itself is rejected.
            foreach (var src in srcList)
            {
                if (vaultFull.StartsWith(src + "\\", StringComparison.OrdinalIgnoreCase)
                    || vaultFull.Equals(src, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Vault folder cannot be inside the accounting source folder.");
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The temporary name starts with ".tmp_", which ListSnapshots' "TallyVault_*" pattern
            // ignores, so a half-written archive never shows as a snapshot. The GUID keeps
            // concurrent runs apart.
            string tempZip = Path.Combine(vaultDir, ".tmp_" + stamp + "_" + Guid.NewGuid().ToString("N") + ".zip");
            int filesCopied = 0;
            long bytesCopied = 0;

            try
            {
                // CreateNew fails instead of overwriting if the name somehow exists.
                using (var fs = new FileStream(tempZip, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var za = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
                {
                    int srcIdx = 0;
                    var usedRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var src in srcList)
                    {
                        srcIdx++;
                        // Each source becomes a top-level folder in the zip named after its last
                        // path segment. If that name is empty, "Data_<index>" is used instead.
                        // Characters outside letters, digits, '.', '_' and '-' become '_', so "My
                        // Data" becomes "My_Data".
                        string root = Path.GetFileName(src);
                        if (string.IsNullOrWhiteSpace(root)) root = "Data_" + srcIdx;
                        root = System.Text.RegularExpressions.Regex.Replace(root, @"[^A-Za-z0-9._-]", "_");
                        // Two sources named alike (TallyPrime\Data, Tally.ERP9\Data) each keep their own folder.
                        while (!usedRoots.Add(root)) root += "_" + srcIdx;
                        // Recursion starts at depth 0 with the source as both root and current
                        // folder, so entry paths are relative to the source.
                        AddDirRecursive(za, src, src, root, ref filesCopied, ref bytesCopied, progress, ct, 0);
                    }
                }

                // Checked after the archive is disposed, so the temporary file is closed and the
                // catch below can delete it.
                if (filesCopied == 0)
                    throw new InvalidOperationException("No accounting files (.900, .1800, .tsf, .tbk, .bds, .xml) were found in the selected folder(s).");

                // The hash is taken after the using block has closed the archive, so the zip is
                // complete. It covers the plain zip, not the encrypted output, even for .cxvault
                // snapshots.
                string sha256 = ComputeFileSha256(tempZip);
                // An empty or null passphrase means an unencrypted .zip. BackUpIfDue relies on
                // this by passing "".
                bool encrypted = !string.IsNullOrEmpty(passphrase);
                string finalName = "TallyVault_" + stamp + (encrypted ? ".cxvault" : ".zip");
                string finalPath = Path.Combine(vaultDir, finalName);
                int n = 1;
                // If a snapshot with the same second-resolution stamp exists, "_1", "_2" and so on
                // are appended until the name is free.
                while (File.Exists(finalPath))
                {
                    finalName = "TallyVault_" + stamp + "_" + n + (encrypted ? ".cxvault" : ".zip");
                    finalPath = Path.Combine(vaultDir, finalName);
                    n++;
                }
                if (encrypted)
                {
                    if (progress != null) progress("Encrypting snapshot with AES-256 + HMAC-SHA256...");
                    // EncryptFile creates finalPath with CreateNew, which the loop above has just
                    // checked is free. The temporary zip is deleted only after encryption
                    // succeeds.
                    EncryptFile(tempZip, finalPath, passphrase);
                    File.Delete(tempZip);
                }
                else
                {
                    File.Move(tempZip, finalPath);
                }

                var fi = new FileInfo(finalPath);
                var meta = new Dictionary<string, object>
                {
                    { "file", finalName },
                    { "sha256", sha256 },
                    { "file_count", filesCopied },
                    { "raw_bytes", bytesCopied },
                    { "encrypted", encrypted },
                    { "created_at", DateTime.UtcNow.ToString("o") }
                };
                // The sidecar is best effort. If it is missing, ListSnapshots shows the snapshot
                // without a file count or hash.
                try { File.WriteAllText(finalPath + ".meta.json", Json.Write(meta), System.Text.Encoding.UTF8); } catch { }

                // keep only last N
                PruneOldSnapshots(vaultDir, Math.Max(1, maxSnapshots));

                sw.Stop();
                return new VaultRunResult
                {
                    Snapshot = new VaultSnapshot
                    {
                        FileName = finalName,
                        FullPath = finalPath,
                        CreatedAt = fi.LastWriteTime,
                        SizeBytes = fi.Length,
                        FileCount = filesCopied,
                        Encrypted = encrypted,
                        Sha256Short = sha256.Substring(0, 12)
                    },
                    FilesCopied = filesCopied,
                    BytesCopied = bytesCopied,
                    Sha256 = sha256,
                    DurationMs = sw.ElapsedMilliseconds
                };
            }
            catch
            {
                // Cleans up only the temporary zip. An encrypted file already written under
                // finalPath is not touched here.
                try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
                throw;
            }
        }

        private static void AddDirRecursive(System.IO.Compression.ZipArchive za, string rootDir, string curDir, string rootTag, ref int fileCount, ref long rawBytes, Action<string> progress, System.Threading.CancellationToken ct, int depth)
        {
            // The source root is depth 0, so folders up to eight levels below it are read and
            // anything deeper is ignored.
            if (depth > 8) return;
            ct.ThrowIfCancellationRequested();
            var di = new DirectoryInfo(curDir);
            // A linked current folder is skipped entirely. Files and subfolders that are reparse
            // points are skipped below as well.
            if ((di.Attributes & FileAttributes.ReparsePoint) != 0) return;   // never follow link chains inside a vault
            foreach (var f in di.EnumerateFiles())
            {
                ct.ThrowIfCancellationRequested();
                if ((f.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                string ext = f.Extension.ToLowerInvariant();
                // Include allowed extensions OR files living in a numbered subfolder.
                bool inNumberedFolder = System.Text.RegularExpressions.Regex.IsMatch(di.Name, @"^\d{4,6}$");
                if (!AllowedExt.Contains(ext) && !inNumberedFolder) continue;   // never ship non-accounting files
                // Strips the source prefix and switches to '/'. For example, source D:\TallyData
                // with file D:\TallyData\10000\Company.900 and tag "TallyData" gives the entry
                // "TallyData/10000/Company.900".
                string rel = f.FullName.Substring(rootDir.Length).TrimStart('\\').Replace('\\', '/');
                string entryName = rootTag + "/" + rel;
                bool entryMade = false;
                try
                {
                    // Open with maximal share so Tally / Busy / Marg holding the file open does not skip it.
                    using (var src = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        var entry = za.CreateEntry(entryName, System.IO.Compression.CompressionLevel.Optimal);
                        // Set as soon as the entry exists. The filter below then lets a mid-copy
                        // failure escape and fail the whole snapshot, while a file that could not
                        // even be opened is only logged and skipped.
                        entryMade = true;
                        entry.LastWriteTime = f.LastWriteTime;
                        using (var dst = entry.Open()) src.CopyTo(dst);
                    }
                    fileCount++;
                    rawBytes += f.Length;
                    // Reports every 25 files, not per file, to keep callback traffic low.
                    if (progress != null && fileCount % 25 == 0)
                        progress("Snapshotting " + fileCount + " files (" + Files.Size(rawBytes) + ")...");
                }
                // A file that cannot be opened is skipped. One that fails partway already has a cut-off
                // entry in the archive, so the whole snapshot fails instead.
                catch (Exception ex) when (!entryMade) { Log.Write("vault: skipped " + f.Name + ": " + ex.Message); }
            }
            // Subfolders are read after all files of the current folder. They get the same root
            // and tag, one level deeper.
            foreach (var sub in di.EnumerateDirectories())
            {
                if ((sub.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                AddDirRecursive(za, rootDir, sub.FullName, rootTag, ref fileCount, ref rawBytes, progress, ct, depth + 1);
            }
        }

        public static List<VaultSnapshot> ListSnapshots(string vaultDir)
        {
            var list = new List<VaultSnapshot>();
            if (string.IsNullOrWhiteSpace(vaultDir) || !Directory.Exists(vaultDir)) return list;
            try
            {
                var di = new DirectoryInfo(vaultDir);
                // Lists newest first by last write time. PruneOldSnapshots depends on this order
                // to keep the newest N. Only .zip and .cxvault files matching the TallyVault_
                // prefix count, so sidecars and temporary zips are excluded.
                foreach (var f in di.GetFiles("TallyVault_*.*").Where(x => x.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase) || x.Extension.Equals(".cxvault", StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.LastWriteTimeUtc))
                {
                    var meta = Json.ReadFile(f.FullName + ".meta.json");
                    string sha = Json.Str(meta, "sha256") ?? "";
                    // A missing or non-numeric file_count shows as 0. A missing hash shows as "",
                    // and a hash shorter than 12 characters is shown whole.
                    int fc = Json.Num(meta, "file_count").HasValue ? (int)Json.Num(meta, "file_count").Value : 0;
                    list.Add(new VaultSnapshot
                    {
                        FileName = f.Name,
                        FullPath = f.FullName,
                        CreatedAt = f.LastWriteTime,
                        SizeBytes = f.Length,
                        FileCount = fc,
                        Encrypted = f.Extension.Equals(".cxvault", StringComparison.OrdinalIgnoreCase),
                        Sha256Short = sha.Length >= 12 ? sha.Substring(0, 12) : sha
                    });
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Restores into a new "TallyRestore_&lt;stamp&gt;" folder under destParentDir and returns
        /// its path. Existing data is never written over. Encrypted snapshots are first decrypted
        /// to a temporary zip, which the finally block always removes.
        /// </summary>
        public static string RestoreSnapshot(string snapshotPath, string destParentDir, string passphrase, System.Threading.CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(snapshotPath) || !File.Exists(snapshotPath))
                throw new FileNotFoundException("Snapshot file not found.");
            string safeParent;
            if (!FileRecovery.IsSafeRecoveryDestination(destParentDir, out safeParent))
                throw new InvalidOperationException(safeParent);
            bool isEnc = snapshotPath.EndsWith(".cxvault", StringComparison.OrdinalIgnoreCase);
            string zipPath = snapshotPath;
            string tmpZip = null;

            string restoreDir = Path.Combine(destParentDir, "TallyRestore_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            int n = 1;
            // If the folder name is taken, "_1", "_2" and so on are appended. The stamp is re-read
            // on each try.
            while (Directory.Exists(restoreDir))
            {
                restoreDir = Path.Combine(destParentDir, "TallyRestore_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + (n++));
            }

            try
            {
                if (isEnc)
                {
                    // Checked inside the try, so this case also goes through the cleanup path. The
                    // restore folder does not exist yet at this point.
                    if (string.IsNullOrEmpty(passphrase)) throw new InvalidOperationException("This snapshot is encrypted. Enter the vault passphrase to restore.");
                    tmpZip = Path.Combine(Path.GetTempPath(), "cx_restore_" + Guid.NewGuid().ToString("N") + ".zip");
                    // DecryptFile verifies the HMAC before writing anything. A wrong passphrase
                    // fails here with no zip produced.
                    DecryptFile(snapshotPath, tmpZip, passphrase);
                    zipPath = tmpZip;
                }

                Directory.CreateDirectory(restoreDir);
                // The trailing backslash makes the prefix test below reject siblings. For example,
                // "TallyRestore_x_1" does not pass as being inside "TallyRestore_x".
                string restoreFull = Path.GetFullPath(restoreDir).TrimEnd('\\') + "\\";
                using (var za = System.IO.Compression.ZipFile.OpenRead(zipPath))
                {
                    foreach (var entry in za.Entries)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Directory entries have an empty Name and create no file. Their folders
                        // are made when files inside them are extracted.
                        if (string.IsNullOrEmpty(entry.Name)) continue; // skip folder markers
                        string relName = entry.FullName.Replace('/', '\\');
                        // Rooted names and any name containing ".." are refused outright, before
                        // the full-path check below.
                        if (relName.StartsWith("\\") || relName.Contains("..")) throw new InvalidOperationException("Snapshot contains an unsafe archive path.");
                        string fullPath = Path.GetFullPath(Path.Combine(restoreDir, relName));
                        if (!fullPath.StartsWith(restoreFull, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("Snapshot entry escapes restore folder.");
                        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                        // Overwrite is off, so two entries with the same path make the restore
                        // fail rather than one replacing the other.
                        entry.ExtractToFile(fullPath, false);
                    }
                }
                return restoreDir;
            }
            catch
            {
                // A failed or cancelled restore removes the partly filled folder, so no half
                // restore is left behind.
                try { if (Directory.Exists(restoreDir)) Directory.Delete(restoreDir, true); } catch { }
                throw;
            }
            finally
            {
                if (tmpZip != null) { try { if (File.Exists(tmpZip)) File.Delete(tmpZip); } catch { } }
            }
        }

        /// <summary>
        /// The daily snapshot (vault.daily): once a day, with the saved sources and vault folder
        /// and no passphrase (none is stored), keeping 30 as the page does. Null when not due or failed.
        /// </summary>
        public static VaultRunResult BackUpIfDue()
        {
            // The day key uses local time and is saved only after a successful snapshot. A failed
            // run is therefore tried again on the next call that same day.
            string today = DateTime.Now.ToString("yyyyMMdd");
            if (!Settings.GetBool("vault.daily", false) || Settings.GetString("vault.last_day") == today) return null;
            try
            {
                // Saved sources are stored as one '|'-separated setting. Blanks and
                // case-insensitive duplicates are dropped.
                var sources = (Settings.GetString("vault.sources") ?? "").Split('|').Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (sources.Count == 0) sources = DetectTallySourceDirs();   // as the vault page does on a first run
                string dir = Settings.GetString("vault.dir");
                // An empty passphrase makes an unencrypted .zip, and 30 is passed as the snapshot
                // limit. Without a saved vault.dir the location comes from DefaultVaultDir for
                // these sources.
                var run = CreateSnapshot(sources, string.IsNullOrWhiteSpace(dir) ? DefaultVaultDir(sources) : dir, "", 30, null, System.Threading.CancellationToken.None);
                Settings.Set("vault.last_day", today);
                Log.Write("vault: daily snapshot " + run.Snapshot.FileName);
                return run;
            }
            catch (Exception ex)
            {
                Log.Write("vault: daily snapshot failed: " + ex.Message);
                return null;
            }
        }

        public static string BuildWhatsAppSummaryUrl(VaultRunResult res)
        {
            // With nothing to report, it returns the bare share link with no text.
            if (res == null || res.Snapshot == null) return "https://wa.me/";
            // The summary is passed through Redact.Text before it leaves the app.
            // Uri.EscapeDataString then encodes newlines and spaces for the query.
            string msg = Redact.Text(
                "DREAM Tally Backup Verified\n" +
                "Snapshot: " + res.Snapshot.FileName + "\n" +
                "Files: " + res.FilesCopied + " (" + Files.Size(res.BytesCopied) + ")\n" +
                "Mode: " + res.Snapshot.ModeBadge + "\n" +
                "SHA-256: " + (res.Sha256 != null && res.Sha256.Length >= 12 ? res.Sha256.Substring(0, 12) : "-") + "\n" +
                "Time: " + res.Snapshot.DateText);
            return "https://wa.me/?text=" + Uri.EscapeDataString(msg);
        }

        /// <summary>
        /// Deletes every snapshot after the first maxKeep in ListSnapshots' newest-first order,
        /// along with each sidecar. Each deletion is attempted on its own, so one locked file does
        /// not stop the rest.
        /// </summary>
        private static void PruneOldSnapshots(string vaultDir, int maxKeep)
        {
            try
            {
                var snaps = ListSnapshots(vaultDir);
                foreach (var old in snaps.Skip(maxKeep))
                {
                    try { File.Delete(old.FullPath); } catch { }
                    try { if (File.Exists(old.FullPath + ".meta.json")) File.Delete(old.FullPath + ".meta.json"); } catch { }
                }
            }
            catch { }
        }

        private static string ComputeFileSha256(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                var hash = sha.ComputeHash(fs);
                // Uppercase hex with the dashes removed: 32 bytes become 64 characters.
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        /// <summary>
        /// PBKDF2 with SHA-256 and 100,000 iterations over a per-file salt yields 64 bytes. Bytes
        /// 0–31 become the AES key and bytes 32–63 the HMAC key, so each key is independent of the
        /// other.
        /// </summary>
        private static void DeriveKeys(string passphrase, byte[] salt, out byte[] encKey, out byte[] macKey)
        {
            using (var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(passphrase, salt, 100000, System.Security.Cryptography.HashAlgorithmName.SHA256))
            {
                var keys = kdf.GetBytes(64);
                encKey = new byte[32];
                macKey = new byte[32];
                Buffer.BlockCopy(keys, 0, encKey, 0, 32);
                Buffer.BlockCopy(keys, 32, macKey, 0, 32);
            }
        }

        /// <summary>
        /// Writes magic(8) | salt(16) | IV(16) | ciphertext | HMAC(32). The whole zip is read into
        /// memory first. For example, a 1,000-byte zip pads to 1,008 bytes of CBC ciphertext,
        /// giving a 1,080-byte file.
        /// </summary>
        private static void EncryptFile(string srcPath, string dstPath, string passphrase)
        {
            byte[] salt = new byte[16];
            byte[] iv = new byte[16];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
                rng.GetBytes(iv);
            }

            byte[] encKey, macKey;
            DeriveKeys(passphrase, salt, out encKey, out macKey);

            byte[] plaintext = File.ReadAllBytes(srcPath);
            byte[] ciphertext;
            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                aes.Key = encKey;
                aes.IV = iv;
                using (var ms = new MemoryStream())
                using (var cs = new System.Security.Cryptography.CryptoStream(ms, aes.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
                {
                    cs.Write(plaintext, 0, plaintext.Length);
                    // Writes the final PKCS7-padded block before the buffer is read. Without this
                    // the ciphertext would be cut short.
                    cs.FlushFinalBlock();
                    ciphertext = ms.ToArray();
                }
            }

            byte[] hmac;
            using (var hmacSha = new System.Security.Cryptography.HMACSHA256(macKey))
            {
                // The HMAC covers the same bytes that precede the tag in the file, in order:
                // magic, salt, IV, then ciphertext. DecryptFile checks this by hashing one
                // contiguous span.
                hmacSha.TransformBlock(VaultMagic, 0, VaultMagic.Length, null, 0);
                hmacSha.TransformBlock(salt, 0, salt.Length, null, 0);
                hmacSha.TransformBlock(iv, 0, iv.Length, null, 0);
                hmacSha.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
                hmac = hmacSha.Hash;
            }

            using (var fs = new FileStream(dstPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(VaultMagic, 0, VaultMagic.Length);
                fs.Write(salt, 0, salt.Length);
                fs.Write(iv, 0, iv.Length);
                fs.Write(ciphertext, 0, ciphertext.Length);
                fs.Write(hmac, 0, hmac.Length);
            }
        }

        /// <summary>
        /// Reverses EncryptFile. It checks the length and the magic, splits out the salt, IV,
        /// ciphertext and tag, and verifies the HMAC. Only after that does it decrypt, then writes
        /// the zip to dstPath.
        /// </summary>
        private static void DecryptFile(string srcPath, string dstPath, string passphrase)
        {
            byte[] filedata = File.ReadAllBytes(srcPath);
            const int headerSize = 8 + 16 + 16;
            const int macSize = 32;
            // The file must be longer than 72 bytes (40 header plus 32 tag), so at least one
            // ciphertext byte exists.
            if (filedata.Length <= headerSize + macSize) throw new InvalidOperationException("Corrupted or truncated vault file.");

            for (int i = 0; i < VaultMagic.Length; i++)
            {
                if (filedata[i] != VaultMagic[i]) throw new InvalidOperationException("Not a valid DREAM Tally Vault file.");
            }

            byte[] salt = new byte[16];
            byte[] iv = new byte[16];
            Buffer.BlockCopy(filedata, VaultMagic.Length, salt, 0, 16);
            Buffer.BlockCopy(filedata, VaultMagic.Length + 16, iv, 0, 16);

            // Continuing the 1,080-byte example: 1,080 − 40 − 32 = 1,008 bytes of ciphertext,
            // followed by the 32-byte tag.
            int cipherLen = filedata.Length - headerSize - macSize;
            byte[] ciphertext = new byte[cipherLen];
            byte[] claimedMac = new byte[macSize];
            Buffer.BlockCopy(filedata, headerSize, ciphertext, 0, cipherLen);
            Buffer.BlockCopy(filedata, headerSize + cipherLen, claimedMac, 0, macSize);

            byte[] encKey, macKey;
            DeriveKeys(passphrase, salt, out encKey, out macKey);

            byte[] computedMac;
            using (var hmacSha = new System.Security.Cryptography.HMACSHA256(macKey))
            {
                // Hashes bytes 0 through headerSize+cipherLen, which is magic, salt, IV and
                // ciphertext. This matches the order the bytes were fed in during encryption.
                hmacSha.TransformBlock(filedata, 0, headerSize + cipherLen, null, 0);
                hmacSha.TransformFinalBlock(new byte[0], 0, 0);
                computedMac = hmacSha.Hash;
            }

            int diff = 0;
            // ORs together the XOR of all 32 byte pairs, so every byte is compared, and any
            // mismatch leaves diff non-zero.
            for (int i = 0; i < macSize; i++) diff |= claimedMac[i] ^ computedMac[i];
            // A wrong passphrase and a damaged file fail the same check, so one message covers
            // both.
            if (diff != 0) throw new InvalidOperationException("Incorrect vault passphrase or corrupted backup.");

            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                aes.Key = encKey;
                aes.IV = iv;
                using (var ms = new MemoryStream())
                using (var cs = new System.Security.Cryptography.CryptoStream(ms, aes.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
                {
                    cs.Write(ciphertext, 0, ciphertext.Length);
                    cs.FlushFinalBlock();
                    File.WriteAllBytes(dstPath, ms.ToArray());
                }
            }
        }
    }
    /// <summary>
    /// Carries an exit code, captured text and a timeout flag. ExitCode starts at -1 rather than 0,
    /// the usual success value.
    /// </summary>
    public class ToolOutput
    {
        public int ExitCode = -1;
        public string Text = "";
        public bool TimedOut = false;
    }
}
