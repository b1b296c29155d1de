/*
 * Lists the programs that start with Windows and switches them on or off through Explorer's
 * StartupApproved values, so no entry is ever deleted. List reads the current user's Run key, the
 * machine's 64-bit and 32-bit Run keys, and the user's and all users' Startup folders. Make builds
 * each entry with the StartupApproved key and value name that belong to its source, and reads the
 * current state from them. SetEnabled writes to that same key and value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Belrerex.SupportTool.Core
{
    /// <summary>A program that starts with Windows.</summary>
    public class StartupEntry
    {
        public string Name { get; set; }
        public string Command { get; set; }
        public bool Enabled { get; set; }
        /// <summary>A machine-wide entry while the tool is not elevated.</summary>
        public bool NeedsAdmin { get; set; }
        /// <summary>Where Windows keeps its on/off state: Explorer\StartupApproved.</summary>
        public RegistryHive ApprovedHive { get; set; }
        /// <summary>
        /// ApprovedKey is the StartupApproved path followed by Run, Run32 or StartupFolder.
        /// ApprovedValue is the Run value's name, or the startup file's name with its extension.
        /// </summary>
        public string ApprovedKey { get; set; }
        public string ApprovedValue { get; set; }
    }

    /// <summary>
    /// The programs that start with Windows for the account the tool runs under, turned on and off
    /// the way Windows itself does (its StartupApproved values), so nothing is deleted.
    /// </summary>
    public static class StartupOps
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        public static List<StartupEntry> List()
        {
            var list = new List<StartupEntry>();
            // The user's entries and the 64-bit machine entries use the Run subkey, the 32-bit
            // ones Run32, and folder items StartupFolder. The combined list is sorted by name,
            // ignoring case.
            FromRun(list, RegistryHive.CurrentUser, RegistryView.Default, "Run");
            FromRun(list, RegistryHive.LocalMachine, RegistryView.Registry64, "Run");
            FromRun(list, RegistryHive.LocalMachine, RegistryView.Registry32, "Run32");
            FromFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), RegistryHive.CurrentUser);
            FromFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), RegistryHive.LocalMachine);
            return list.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// A source that cannot be read is logged and skipped so the other sources still list, and
        /// a missing Run key adds nothing.
        /// </summary>
        static void FromRun(List<StartupEntry> list, RegistryHive hive, RegistryView view, string approvedName)
        {
            try
            {
                using (var b = RegistryKey.OpenBaseKey(hive, view))
                using (var run = b.OpenSubKey(RunKey))
                {
                    if (run == null) return;
                    // The unnamed default value is skipped, and data that is not a string is
                    // turned into text by Convert.ToString.
                    foreach (string v in run.GetValueNames().Where(v => v != ""))
                        list.Add(Make(v, Convert.ToString(run.GetValue(v)), hive, approvedName, v));
                }
            }
            catch (Exception ex) { Log.Write("startup: " + hive + " Run unreadable: " + ex.Message); }
        }

        static void FromFolder(List<StartupEntry> list, string folder, RegistryHive hive)
        {
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                // desktop.ini holds Explorer's settings for the folder and is not a startup
                // program. The listed name drops the extension, but the approved value keeps the
                // full file name.
                foreach (var f in new DirectoryInfo(folder).GetFiles().Where(f => !f.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                    list.Add(Make(Path.GetFileNameWithoutExtension(f.Name), f.FullName, hive, "StartupFolder", f.Name));
            }
            catch (Exception ex) { Log.Write("startup: folder unreadable: " + ex.Message); }
        }

        /// <summary>
        /// An entry starts as enabled and stays so when the approved key or value is missing or
        /// cannot be read, because the empty catch keeps the default. Machine-wide entries need
        /// admin unless the tool is already elevated.
        /// </summary>
        static StartupEntry Make(string name, string command, RegistryHive hive, string approvedName, string approvedValue)
        {
            var e = new StartupEntry
            {
                Name = name, Command = command, ApprovedHive = hive, ApprovedKey = Approved + approvedName, ApprovedValue = approvedValue,
                NeedsAdmin = hive == RegistryHive.LocalMachine && !AppInfo.IsAdmin, Enabled = true,
            };
            try
            {
                using (var b = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (var k = b.OpenSubKey(e.ApprovedKey))
                {
                    // No value means on; an odd first byte (03) means Windows has it turned off.
                    var state = k == null ? null : k.GetValue(approvedValue) as byte[];
                    // For example, a value starting 03 gives 3 & 1 = 1 and reads as off, while one
                    // starting 02 gives 0 and reads as on; an empty array also reads as on.
                    e.Enabled = state == null || state.Length == 0 || (state[0] & 1) == 0;
                }
            }
            catch { }
            return e;
        }

        /// <summary>Turns an entry on or off by its StartupApproved value; the entry itself stays.</summary>
        public static void SetEnabled(StartupEntry entry, bool enable)
        {
            // Machine-wide entries are refused before any write when the tool is not elevated.
            // entry.Enabled changes only after the registry write succeeds, so a failed write
            // leaves the row as it was.
            if (entry.NeedsAdmin)
                throw new InvalidOperationException("\"" + entry.Name + "\" starts for every user of this computer, so changing it needs administrator rights. Use 'Restart as administrator' first.");
            // The value is twelve bytes: byte 0 is 2 for on or 3 for off, and when turning off,
            // bytes 4 to 11 hold the current UTC time as a file time.
            var state = new byte[12];
            state[0] = (byte)(enable ? 2 : 3);
            // A turned-off entry also records when it was turned off, as Windows does.
            if (!enable) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(state, 4);
            try
            {
                // CreateSubKey opens the key, or creates it when it has never been written.
                using (var b = RegistryKey.OpenBaseKey(entry.ApprovedHive, RegistryView.Default))
                using (var k = b.CreateSubKey(entry.ApprovedKey))
                    k.SetValue(entry.ApprovedValue, state, RegistryValueKind.Binary);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                throw new InvalidOperationException("Windows did not allow changing \"" + entry.Name + "\". Restart the Support Tool as administrator and try again.");
            }
            entry.Enabled = enable;
            Log.Write("startup: " + entry.Name + (enable ? " turned on" : " turned off"));
        }
    }
}
