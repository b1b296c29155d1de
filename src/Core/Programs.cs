using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Belrerex.SupportTool.Core
{
    /// <summary>A program Windows lists as installed.</summary>
    public class InstalledProgram
    {
        public string Name { get; set; }
        public string Publisher { get; set; }
        public long SizeBytes { get; set; }
        /// <summary>"" or the short warning shown before removal.</summary>
        public string Caution { get; set; }
        public RegistryHive Hive { get; set; }
        public RegistryView View { get; set; }
        /// <summary>Its Uninstall entry under the hive.</summary>
        public string KeyPath { get; set; }
        public string UninstallCommand { get; set; }
        public string InstallLocation { get; set; }
    }

    /// <summary>Lists installed programs, starts their own uninstallers, and finds what they leave behind.</summary>
    public static class Programs
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        static readonly string[] Runtimes = { "visual c++", ".net", "java", "webview2", "directx", "redistributable", "runtime" };
        static readonly string[] Security = { "antivirus", "anti-virus", "internet security", "total security", "defender", "quick heal",
            "k7", "norton", "mcafee", "kaspersky", "eset", "avast", "avg", "bitdefender", "sophos", "trend micro", "malwarebytes" };

        public static List<InstalledProgram> List()
        {
            var found = new List<InstalledProgram>();
            foreach (var place in new[] {
                Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry64),
                Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry32),
                Tuple.Create(RegistryHive.CurrentUser, RegistryView.Default) })
            {
                try
                {
                    using (var hive = RegistryKey.OpenBaseKey(place.Item1, place.Item2))
                    using (var root = hive.OpenSubKey(UninstallKey))
                    {
                        if (root == null) continue;
                        foreach (string sub in root.GetSubKeyNames())
                            try
                            {
                                using (var k = root.OpenSubKey(sub))
                                {
                                    var p = Read(k, place.Item1, place.Item2, UninstallKey + "\\" + sub);
                                    if (p != null) found.Add(p);
                                }
                            }
                            catch { }
                    }
                }
                catch (Exception ex) { Log.Write("programs: " + place.Item1 + " unreadable: " + ex.Message); }
            }
            // A program listed in both views, or for the machine and the user, is one row.
            return found.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                        .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        static InstalledProgram Read(RegistryKey k, RegistryHive hive, RegistryView view, string path)
        {
            string name = ((k.GetValue("DisplayName") as string) ?? "").Trim();
            string cmd = ((k.GetValue("UninstallString") as string) ?? "").Trim();
            string release = (k.GetValue("ReleaseType") as string) ?? "";
            // System components, updates and entries without a name or an uninstaller are not programs to remove.
            if (name == "" || cmd == "" || Convert.ToInt32(k.GetValue("SystemComponent") ?? 0) == 1
                || !string.IsNullOrEmpty(k.GetValue("ParentKeyName") as string)
                || release.IndexOf("update", StringComparison.OrdinalIgnoreCase) >= 0 || release.IndexOf("hotfix", StringComparison.OrdinalIgnoreCase) >= 0)
                return null;
            string publisher = ((k.GetValue("Publisher") as string) ?? "").Trim();
            return new InstalledProgram
            {
                Name = name, Publisher = publisher,
                SizeBytes = Convert.ToInt64(k.GetValue("EstimatedSize") ?? 0) * 1024,
                Caution = CautionFor(name, publisher),
                Hive = hive, View = view, KeyPath = path, UninstallCommand = cmd,
                InstallLocation = ((k.GetValue("InstallLocation") as string) ?? "").Trim().Trim('"'),
            };
        }

        static string CautionFor(string name, string publisher)
        {
            string s = (name + " " + publisher).ToLowerInvariant();
            if (s.Contains("belrerex") || s.Contains("dream connector"))
                return "this is the Belrerex connector; without it Tally stops syncing";
            if (Security.Any(w => s.Contains(w)))
                return "this is security software; removing it leaves the computer unprotected";
            if (Runtimes.Any(w => s.Contains(w)))
                return "other programs may need this to run";
            return "";
        }

        /// <summary>Starts the program's own uninstaller and returns null, or a plain reason when it cannot be started.</summary>
        public static string StartUninstall(InstalledProgram p)
        {
            string cmd = (p.UninstallCommand ?? "").Trim();
            if (cmd == "") return "\"" + p.Name + "\" has no uninstaller registered. Remove it from Windows Settings > Apps instead.";
            try
            {
                string exe, args;
                if (cmd.StartsWith("\""))
                {
                    int end = cmd.IndexOf('"', 1);
                    exe = end > 0 ? cmd.Substring(1, end - 1) : cmd.Trim('"');
                    args = end > 0 ? cmd.Substring(end + 1).Trim() : "";
                }
                else
                {
                    int exeEnd = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    int split = exeEnd >= 0 ? exeEnd + 4 : cmd.IndexOf(' ');
                    exe = split > 0 && split < cmd.Length ? cmd.Substring(0, split) : cmd;
                    args = split > 0 && split < cmd.Length ? cmd.Substring(split).Trim() : "";
                }
                // Windows Installer entries often say /I (change); removal is /X.
                if (Path.GetFileName(exe).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase) || exe.Equals("msiexec", StringComparison.OrdinalIgnoreCase))
                    args = System.Text.RegularExpressions.Regex.Replace(args, @"(^|\s)/I", "$1/X", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                using (Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true })) { }
                Log.Write("programs: uninstaller started for " + p.Name);
                return null;
            }
            catch (Exception ex)
            {
                Log.Write("programs: uninstaller failed for " + p.Name + ": " + ex.Message);
                return "The uninstaller of \"" + p.Name + "\" could not be started: " + ex.Message;
            }
        }

        /// <summary>Whether its Uninstall entry is still there.</summary>
        public static bool StillInstalled(InstalledProgram p)
        {
            try
            {
                using (var hive = RegistryKey.OpenBaseKey(p.Hive, p.View))
                using (var k = hive.OpenSubKey(p.KeyPath))
                    return k != null;
            }
            catch { return true; }
        }

        /// <summary>
        /// The folders of the program that remain after removal: its install folder, and its name
        /// under each of roots (null: Program Files, ProgramData and the user's AppData). Never a
        /// shared or system folder.
        /// </summary>
        public static List<string> FindLeftovers(InstalledProgram p, IEnumerable<string> roots)
        {
            roots = roots ?? new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppPaths.UserLocal, AppPaths.UserRoaming };
            var protect = new[] {
                Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolder.CommonProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.Personal, Environment.SpecialFolder.Desktop }
                .Select(Environment.GetFolderPath)
                .Concat(new[] { AppPaths.UserProfile, AppPaths.UserLocal, AppPaths.UserRoaming, AppPaths.AppHome, AppPaths.DataRoot, AppPaths.RoamingRoot })
                .Where(s => !string.IsNullOrWhiteSpace(s)).Select(Norm).ToList();
            var shared = new[] { "common files", "microsoft", "windows", "microsoft.net", "temp", "packages", "windowsapps", "programs" };

            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(p.InstallLocation)) candidates.Add(p.InstallLocation);
            foreach (var root in roots.Where(r => !string.IsNullOrWhiteSpace(r)))
                try { candidates.Add(Path.Combine(root, p.Name)); } catch { }   // a name Windows cannot use as a folder

            var left = new List<string>();
            foreach (var c in candidates)
            {
                try
                {
                    string full = Norm(c);
                    if (!Directory.Exists(full) || Path.GetPathRoot(full).TrimEnd('\\', '/') == full) continue;
                    if (shared.Contains(Path.GetFileName(full).ToLowerInvariant())) continue;
                    // A protected folder itself, or one that holds a protected folder, is never offered.
                    if (protect.Any(s => s.Equals(full, StringComparison.OrdinalIgnoreCase)
                                      || s.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) continue;
                    if (!left.Contains(full, StringComparer.OrdinalIgnoreCase)) left.Add(full);
                }
                catch { }
            }
            return left;
        }

        static string Norm(string p) { return Path.GetFullPath(p).TrimEnd('\\', '/'); }
    }
}
