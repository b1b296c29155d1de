/*
 * Reads JSON objects from text or shared files and pulls typed values out of them, then masks
 * secrets in text before it leaves the machine. ReadFile goes through Files.ReadShared and then
 * Parse, and the Str and Num getters build on Get, so a null at any step simply passes on as null.
 * Redact.Text applies three regex passes in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Belrerex.SupportTool.Core
{
    /// <summary>
    /// Small JSON helpers over the framework's serializer. A missing file, bad text or a null
    /// object gives null, never a throw.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// A new serializer is built on each call, with the default length limit lifted so large
        /// documents do not throw.
        /// </summary>
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        public static Dictionary<string, object> ReadFile(string path)
        {
            // Reads at most 16 MB, so a file the connector holds open can still be read; if the
            // text is cut short and is no longer a whole object, the result is null.
            try { return File.Exists(path) ? Parse(Belrerex.SupportTool.Files.ReadShared(path, 16 * 1024 * 1024)) : null; }
            catch { return null; }
        }

        /// <summary>The JSON object in the text, or null when the text is not one.</summary>
        public static Dictionary<string, object> Parse(string text)
        {
            // A top-level array or a single value fails the cast to a dictionary, so it also gives
            // null.
            try { return string.IsNullOrWhiteSpace(text) ? null : Serializer().DeserializeObject(text.Trim('\uFEFF', ' ', '\r', '\n', '\t')) as Dictionary<string, object>; }
            catch { return null; }
        }

        public static string Write(object value) { return Serializer().Serialize(value); }

        public static object Get(Dictionary<string, object> obj, string key)
        {
            object v;
            return obj != null && key != null && obj.TryGetValue(key, out v) ? v : null;
        }

        public static string Str(Dictionary<string, object> obj, string key)
        {
            object v = Get(obj, key);
            // Non-string values are formatted with the invariant culture, so 1.5 becomes "1.5" in
            // every locale.
            return v == null ? null : v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>A number, following further keys into nested objects: Num(o, "a", "b") reads o.a.b.</summary>
        public static double? Num(Dictionary<string, object> obj, string key, params string[] more)
        {
            object v = Get(obj, key);
            // If a step is not an object, v becomes null, and every later step stays null.
            foreach (string k in more) v = Get(v as Dictionary<string, object>, k);
            double d;
            // For {"a":{"b":"2.5"}}, Num(o,"a","b") gives 2.5.
            if (v is string) return double.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : (double?)null;
            // Booleans are left out so that true does not read as 1.
            try { return v is IConvertible && !(v is bool) ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : (double?)null; }
            catch { return null; }
        }
    }

    /// <summary>Masks secrets before text leaves the computer, keeping the rest readable.</summary>
    public static class Redact
    {
        const string Secret = @"(?:token|secret|passw(?:or)?d|pwd|key|auth\w*|credential|cookie|session)";
        static readonly Regex JsonValue = new Regex("(\"[^\"]*" + Secret + "[^\"]*\"\\s*:\\s*)(\"(?:[^\"\\\\]|\\\\.)*\"|[^,}\\s]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static readonly Regex Assignment = new Regex(@"\b([\w.-]*" + Secret + @"[\w.-]*\s*[=:]\s*)(?![""\s])([^\s,;&]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static readonly Regex Bearer = new Regex(@"\b(Bearer|Basic)\s+[A-Za-z0-9._~+/=-]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string Text(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // The JSON pass puts in a quoted "***", and the Assignment lookahead skips values that
            // start with a quote, so those values are not masked a second time.
            string s = JsonValue.Replace(text, "$1\"***\"");
            s = Bearer.Replace(s, "$1 ***");
            return Assignment.Replace(s, "$1***");
        }
    }
}
