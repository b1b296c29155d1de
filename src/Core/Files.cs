using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Belrerex.SupportTool
{
    /// <summary>File helpers that never disturb the program that holds a file open.</summary>
    public static class Files
    {
        /// <summary>A size as short text, such as "812 bytes", "640 KB" or "1.4 GB".</summary>
        public static string Size(long bytes)
        {
            string[] units = { "KB", "MB", "GB", "TB" };
            if (Math.Abs(bytes) < 1024) return bytes + " bytes";
            double v = bytes;
            int u = -1;
            while (Math.Abs(v) >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return v.ToString(Math.Abs(v) < 10 ? "0.#" : "0") + " " + units[u];
        }

        /// <summary>The text of a file another program may hold open, at most maxBytes of it.</summary>
        public static string ReadShared(string path, int maxBytes)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var buf = new byte[(int)Math.Min(fs.Length, maxBytes)];
                int got = 0, n;
                while (got < buf.Length && (n = fs.Read(buf, got, buf.Length - got)) > 0) got += n;
                return new UTF8Encoding(false).GetString(buf, 0, got).TrimStart('\uFEFF');
            }
        }

        /// <summary>The last lines of a possibly huge log, reading at most its last maxBytes; empty when it is missing.</summary>
        public static List<string> Tail(string path, int maxLines, int maxBytes)
        {
            try
            {
                if (!File.Exists(path)) return new List<string>();
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long start = Math.Max(0, fs.Length - maxBytes);
                    fs.Seek(start, SeekOrigin.Begin);
                    var buf = new byte[fs.Length - start];
                    int got = 0, n;
                    while (got < buf.Length && (n = fs.Read(buf, got, buf.Length - got)) > 0) got += n;
                    var lines = Encoding.UTF8.GetString(buf, 0, got).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
                    // A read that starts mid-file starts mid-line: that first piece is dropped.
                    if (start > 0 && lines.Count > 0) lines.RemoveAt(0);
                    if (lines.Count > 0 && lines[lines.Count - 1] == "") lines.RemoveAt(lines.Count - 1);
                    return lines.Skip(Math.Max(0, lines.Count - maxLines)).ToList();
                }
            }
            catch { return new List<string>(); }
        }
    }
}
