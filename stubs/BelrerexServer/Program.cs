// Stand-in for the Belrerex server (the real one cannot be had here). It serves, on a loopback
// address only, what JalleRen asks of the server:
//   GET  /api/health                     any answer counts as reachable; its Date header is the clock check
//   GET  /api/connector/version          {"version": ...} from --connector-version
//   GET  /api/apps                       {"apps": [{"key","version","url"}]} from --app
//   GET  /api/speedtest                  --download-bytes random bytes, for the call check
//   POST /api/support/diagnostic-bundle  a multipart form from a known agent (X-Agent-Id and
//                                        X-Dream-Agent-Token); stores it, answers bundle_id and ticket_id
// Usage: dotnet run --project stubs/BelrerexServer -- --listen 127.0.0.1:8080 --agent ID:TOKEN
//        [--agent ID:TOKEN ...] [--store DIR] [--connector-version V] [--app KEY=VERSION=URL ...]
//        [--download-bytes N]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Belrerex.Stubs
{
    public static class Program
    {
        static readonly Dictionary<string, string> Agents = new Dictionary<string, string>();
        static readonly List<Dictionary<string, string>> Apps = new List<Dictionary<string, string>>();
        static string _store = "bundles", _connectorVersion;
        static int _downloadBytes = 1000000, _tickets;

        public static int Main(string[] args)
        {
            string listen = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--listen": listen = v; break;
                    case "--agent": var a = v.Split(':', 2); Agents[a[0]] = a.Length > 1 ? a[1] : ""; break;
                    case "--store": _store = v; break;
                    case "--connector-version": _connectorVersion = v; break;
                    case "--download-bytes": _downloadBytes = int.Parse(v); break;
                    case "--app":
                        var p = v.Split('=', 3);
                        Apps.Add(new Dictionary<string, string> { { "key", p[0] }, { "version", p.Length > 1 ? p[1] : "" }, { "url", p.Length > 2 ? p[2] : "" } });
                        break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            IPEndPoint ep;
            if (listen == null || !IPEndPoint.TryParse(listen, out ep) || !IPAddress.IsLoopback(ep.Address))
            {
                Console.Error.WriteLine("--listen needs a loopback address and port, such as 127.0.0.1:8080");
                return 2;
            }

            var http = new HttpListener();
            http.Prefixes.Add("http://" + listen + "/");
            http.Start();
            Console.WriteLine("Belrerex server stand-in on http://" + listen + ", " + Agents.Count + " agent(s), bundles in " + Path.GetFullPath(_store));
            while (true)
            {
                var c = http.GetContext();
                try { Handle(c); }
                catch (Exception ex) { Reply(c, 500, new { error = ex.Message }); }
            }
        }

        static void Handle(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath.TrimEnd('/');
            Console.WriteLine(c.Request.HttpMethod + " " + path);
            if (c.Request.HttpMethod == "GET" && path == "/api/health") Reply(c, 200, new { status = "ok" });
            else if (c.Request.HttpMethod == "GET" && path == "/api/connector/version")
            {
                if (_connectorVersion == null) Reply(c, 404, new { error = "no connector version was given" });
                else Reply(c, 200, new { version = _connectorVersion });
            }
            else if (c.Request.HttpMethod == "GET" && path == "/api/apps") Reply(c, 200, new { apps = Apps });
            else if (c.Request.HttpMethod == "GET" && path == "/api/speedtest")
            {
                var bytes = RandomNumberGenerator.GetBytes(_downloadBytes);
                c.Response.ContentType = "application/octet-stream";
                c.Response.ContentLength64 = bytes.Length;
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
            else if (c.Request.HttpMethod == "POST" && path == "/api/support/diagnostic-bundle") TakeBundle(c);
            else Reply(c, 404, new { error = "not found" });
        }

        static void TakeBundle(HttpListenerContext c)
        {
            string id = c.Request.Headers["X-Agent-Id"] ?? "", token = c.Request.Headers["X-Dream-Agent-Token"] ?? "";
            string known;
            if (!Agents.TryGetValue(id, out known) || known != token || token == "") { Reply(c, 401, new { error = "unknown agent" }); return; }

            string boundary = (c.Request.ContentType ?? "").Split(';').Select(s => s.Trim())
                .Where(s => s.StartsWith("boundary=")).Select(s => s.Substring(9).Trim('"')).FirstOrDefault();
            if (boundary == null) { Reply(c, 422, new { error = "a multipart form is expected" }); return; }
            byte[] body;
            using (var ms = new MemoryStream()) { c.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }

            string bundleId = Guid.NewGuid().ToString();
            string dir = Path.Combine(_store, bundleId);
            Directory.CreateDirectory(dir);
            var fields = new Dictionary<string, string> { { "agent_id", id }, { "received_at", DateTime.UtcNow.ToString("o") } };
            bool gotFile = false;
            foreach (var part in Parts(body, Encoding.ASCII.GetBytes("--" + boundary)))
            {
                string name = Attr(part.Item1, "name"), file = Attr(part.Item1, "filename");
                if (file != null) { File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(file)), part.Item2); gotFile = true; }
                else if (name != null) fields[name] = Encoding.UTF8.GetString(part.Item2);
            }
            if (!gotFile) { Directory.Delete(dir, true); Reply(c, 422, new { error = "the form has no file" }); return; }
            string ticket = "SUP-" + (++_tickets).ToString("D4");
            fields["ticket_id"] = ticket;
            File.WriteAllText(Path.Combine(dir, "fields.json"), JsonSerializer.Serialize(fields, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine("bundle " + bundleId + " from " + id + " stored as " + ticket);
            Reply(c, 200, new { bundle_id = bundleId, ticket_id = ticket });
        }

        /// <summary>The parts of a multipart body: their header text and their bytes.</summary>
        static IEnumerable<Tuple<string, byte[]>> Parts(byte[] body, byte[] boundary)
        {
            int at = IndexOf(body, boundary, 0);
            while (at >= 0)
            {
                int start = at + boundary.Length;
                if (start + 2 > body.Length || (body[start] == '-' && body[start + 1] == '-')) yield break;
                int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                int next = IndexOf(body, boundary, start);
                if (headEnd < 0 || next < 0) yield break;
                string head = Encoding.UTF8.GetString(body, start, headEnd - start);
                int dataStart = headEnd + 4, dataEnd = next - 2;   // the CRLF before the boundary is not data
                yield return Tuple.Create(head, body.Skip(dataStart).Take(Math.Max(0, dataEnd - dataStart)).ToArray());
                at = next;
            }
        }

        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        static string Attr(string head, string name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(head, @"[;\s]" + name + @"=(""([^""]*)""|([^;\s]+))");
            return m.Success ? (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value) : null;
        }

        static void Reply(HttpListenerContext c, int code, object value)
        {
            byte[] b = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value));
            c.Response.StatusCode = code;
            c.Response.ContentType = "application/json";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }
    }
}
