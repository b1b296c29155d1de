using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Belrerex.SupportTool.Core
{
    /// <summary>One browser's history or cookies, as one tick box on the privacy page.</summary>
    public class PrivacyItem : Bindable
    {
        private bool _selected;
        private long _size = -1;
        private string _state = "";
        public string Key { get; set; }
        /// <summary>The browser's name, as rows and messages show it.</summary>
        public string Browser { get; set; }
        /// <summary>"" except on a cookies item, whose clearing signs the user out of websites.</summary>
        public string Warning { get; set; }
        public List<string> FilePaths { get; set; }
        public List<string> FolderPaths { get; set; }
        public bool Selected { get { return _selected; } set { _selected = value; Raise("Selected"); } }
        public long SizeBytes { get { return _size; } set { _size = value; Raise("SizeBytes"); } }
        public string State { get { return _state; } set { _state = value; Raise("State"); } }
    }

    /// <summary>
    /// Browsing history and cookies of Chrome, Edge, Brave and Firefox. Saved passwords and
    /// bookmarks are never part of an item.
    /// </summary>
    public static class Privacy
    {
        static readonly string[] ChromiumHistory = { "History", "History-journal", "Visited Links", "Top Sites", "Top Sites-journal", "Shortcuts", "Shortcuts-journal" };
        static readonly string[] ChromiumCookies = { "Cookies", "Cookies-journal", Path.Combine("Network", "Cookies"), Path.Combine("Network", "Cookies-journal") };
        // places.sqlite holds the bookmarks as well as the history, so Firefox keeps it.
        static readonly string[] FirefoxHistory = { "formhistory.sqlite", "sessionstore.jsonlz4" };
        static readonly string[] FirefoxCookies = { "cookies.sqlite", "cookies.sqlite-wal", "cookies.sqlite-shm" };

        static readonly Dictionary<string, string> ProcessOf = new Dictionary<string, string>
        {
            { "Chrome", "chrome" }, { "Edge", "msedge" }, { "Brave", "brave" }, { "Firefox", "firefox" }
        };

        const string CookieWarning = "Clearing cookies signs you out of every website in this browser.";

        public static List<PrivacyItem> Build(string userLocal, string userRoaming)
        {
            var items = new List<PrivacyItem>();
            foreach (var b in new[] {
                new[] { "Chrome", Path.Combine(userLocal ?? "", "Google", "Chrome", "User Data") },
                new[] { "Edge", Path.Combine(userLocal ?? "", "Microsoft", "Edge", "User Data") },
                new[] { "Brave", Path.Combine(userLocal ?? "", "BraveSoftware", "Brave-Browser", "User Data") } })
            {
                // The same profiles the cache clean-up picks: "Default" and "Profile N".
                var profiles = Subfolders(b[1]).Where(p =>
                {
                    string n = Path.GetFileName(p);
                    return n == "Default" || n.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase);
                }).ToList();
                AddPair(items, b[0], profiles, ChromiumHistory, new[] { "Sessions" }, ChromiumCookies);
            }
            AddPair(items, "Firefox", Subfolders(Path.Combine(userRoaming ?? "", "Mozilla", "Firefox", "Profiles")),
                    FirefoxHistory, new[] { "sessionstore-backups" }, FirefoxCookies);
            return items;
        }

        static List<string> Subfolders(string dir)
        {
            try { return Directory.Exists(dir) ? Directory.GetDirectories(dir).ToList() : new List<string>(); }
            catch { return new List<string>(); }
        }

        static void AddPair(List<PrivacyItem> items, string browser, List<string> profiles, string[] history, string[] historyDirs, string[] cookies)
        {
            if (profiles.Count == 0) return;
            string key = browser.ToLowerInvariant();
            items.Add(new PrivacyItem
            {
                Key = key + ".history", Browser = browser, Warning = "",
                FilePaths = profiles.SelectMany(p => history.Select(f => Path.Combine(p, f))).ToList(),
                FolderPaths = profiles.SelectMany(p => historyDirs.Select(f => Path.Combine(p, f))).ToList(),
            });
            items.Add(new PrivacyItem
            {
                Key = key + ".cookies", Browser = browser, Warning = CookieWarning,
                FilePaths = profiles.SelectMany(p => cookies.Select(f => Path.Combine(p, f))).ToList(),
                FolderPaths = new List<string>(),
            });
        }

        /// <summary>The bytes the item would clear.</summary>
        public static long Measure(PrivacyItem item)
        {
            long total = 0;
            foreach (var f in item.FilePaths)
                try { if (File.Exists(f) && Cleaner.IsSafeRoot(Path.GetDirectoryName(f))) total += new FileInfo(f).Length; } catch { }
            foreach (var d in item.FolderPaths) total += Cleaner.MeasureTree(d);
            return total;
        }

        /// <summary>Removes the item's files; a file in use stays and counts as skipped.</summary>
        public static CleanStats Clear(PrivacyItem item)
        {
            var stats = new CleanStats();
            foreach (var f in item.FilePaths)
            {
                try
                {
                    if (!File.Exists(f) || !Cleaner.IsSafeRoot(Path.GetDirectoryName(f))) continue;
                    long len = new FileInfo(f).Length;
                    File.Delete(f);
                    stats.Freed += len;
                    stats.Removed++;
                }
                catch { stats.Skipped++; }
            }
            foreach (var d in item.FolderPaths) Cleaner.DeleteTree(d, stats);
            Log.Write("privacy: " + item.Key + " freed " + Files.Size(stats.Freed) + ", skipped " + stats.Skipped);
            return stats;
        }

        public static bool BrowserRunning(PrivacyItem item)
        {
            string name;
            if (item == null || !ProcessOf.TryGetValue(item.Browser, out name)) return false;
            try
            {
                var procs = Process.GetProcessesByName(name);
                foreach (var p in procs) p.Dispose();
                return procs.Length > 0;
            }
            catch { return false; }
        }
    }
}
