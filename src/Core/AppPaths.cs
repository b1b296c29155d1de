using System;
using System.IO;
using System.Security.Principal;

namespace Belrerex.SupportTool.Core
{
    /// <summary>
    /// Every folder the tool works in, worked out once from the command line by Init.
    /// --page NAME opens a page, --profile PATH works on another account's profile (an elevated
    /// restart under another administrator), --selftest FILE runs inside a throwaway sandbox,
    /// which --sandbox DIR can place.
    /// </summary>
    public static class AppPaths
    {
        public static bool IsSandbox { get; private set; }
        public static string StartPage { get; private set; }
        public static string UserProfile { get; private set; }
        public static string UserLocal { get; private set; }
        public static string UserRoaming { get; private set; }
        public static bool IsForeignProfile { get; private set; }
        /// <summary>The connector's data folder; its parent holds Programs\Dream Connector.</summary>
        public static string DataRoot { get; private set; }
        /// <summary>The connector's roaming folder (connector.lock).</summary>
        public static string RoamingRoot { get; private set; }
        /// <summary>This tool's own folder: settings.json and its log.</summary>
        public static string AppHome { get; private set; }
        public static string ReportsDir { get { return Path.Combine(AppHome, "reports"); } }
        public static string BackupDir { get { return Path.Combine(AppHome, "backups"); } }

        static AppPaths() { Init(new string[0]); }

        public static void Init(string[] args)
        {
            StartPage = Arg(args, "--page");
            IsSandbox = Arg(args, "--selftest") != null;
            string own = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string profile = Arg(args, "--profile");
            if (IsSandbox)
                profile = Path.Combine(Arg(args, "--sandbox") ?? Path.Combine(Path.GetTempPath(), "JalleRen_selftest"), "profile");
            IsForeignProfile = !IsSandbox && !string.IsNullOrWhiteSpace(profile)
                && !string.Equals(Path.GetFullPath(profile).TrimEnd('\\', '/'), own.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

            if (IsSandbox || IsForeignProfile)
            {
                UserProfile = Path.GetFullPath(profile);
                UserLocal = Path.Combine(UserProfile, "AppData", "Local");
                UserRoaming = Path.Combine(UserProfile, "AppData", "Roaming");
            }
            else
            {
                UserProfile = own;
                UserLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                UserRoaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            DataRoot = Path.Combine(UserLocal, ConnectorOps.ProcName);
            RoamingRoot = Path.Combine(UserRoaming, ConnectorOps.ProcName);
            AppHome = Path.Combine(UserLocal, "JalleRen");
        }

        /// <summary>The value after a switch such as "--page", or null when it is not given.</summary>
        public static string Arg(string[] args, string name)
        {
            if (args == null) return null;
            int i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
    }

    public static class AppInfo
    {
        public static bool IsAdmin
        {
            get
            {
                try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
                catch { return false; }
            }
        }

        public static string Version { get { return typeof(AppInfo).Assembly.GetName().Version.ToString(3); } }
    }

    public static class Log
    {
        static readonly object Gate = new object();

        /// <summary>Appends one time-stamped line to JalleRen.log under AppHome; never throws.</summary>
        public static void Write(string text)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(AppPaths.AppHome);
                    File.AppendAllText(Path.Combine(AppPaths.AppHome, "JalleRen.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
