/*
 * Keeps settings in one dictionary that is loaded from settings.json under AppPaths.AppHome on
 * first access and rewritten whole by each Set. Every read and write takes the Gate lock, so the
 * lazy load and the saves run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Belrerex.SupportTool.Core
{
    /// <summary>
    /// Tiny key/value store, one small JSON file under app_home.
    /// </summary>
    public static class Settings
    {
        private static Dictionary<string, object> _data;

        private static string PathName { get { return Path.Combine(AppPaths.AppHome, "settings.json"); } }

        private static Dictionary<string, object> Data
        {
            get
            {
                // Monitor locks are re-entrant, so callers already holding Gate can still read
                // Data here.
                lock (Gate)
                {
                    if (_data == null) _data = Json.ReadFile(PathName) ?? new Dictionary<string, object>();
                    return _data;
                }
            }
        }

        public static bool GetBool(string key, bool fallback)
        {
            // A stored value that is not a bool, such as the string "true", yields fallback.
            lock (Gate)
                return Data.TryGetValue(key, out var v) && v is bool b ? b : fallback;
        }

        public static string GetString(string key)
        {
            lock (Gate)
                return Data.TryGetValue(key, out var v) ? v as string : null;
        }

        /// <summary>
        /// Persists immediately.
        /// </summary>
        public static void Set(string key, object value)
        {
            lock (Gate)
            {
                // The value is set in memory before saving, so a failed save still keeps it for
                // this process.
                Data[key] = value;
                try
                {
                    Directory.CreateDirectory(AppPaths.AppHome);
                    // Temp-then-move: a config file truncated mid-write reads back
                    // as "no settings".
                    string tmp = PathName + ".tmp-" + Guid.NewGuid().ToString("N");
                    File.WriteAllText(tmp, Json.Write(Data), System.Text.Encoding.UTF8);
                    // File.Move throws when the destination exists, hence the delete first.
                    if (File.Exists(PathName)) File.Delete(PathName);
                    File.Move(tmp, PathName);
                }
                catch (Exception ex)
                {
                    Log.Write("settings save failed: " + ex.Message);
                }
            }
        }

        private static readonly object Gate = new object();
    }
}
