using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Belrerex.SupportTool.Core;
using Xunit;

// AppPaths and Settings are static: the tests of a run share one sandbox and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belrerex.SupportTool.Tests
{
    /// <summary>The self-test sandbox every test works in, with a fresh connector folder on demand.</summary>
    public static class Sandbox
    {
        /// <summary>A folder of this run's own, so two runs on one machine never share files; removed when the run ends.</summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "jalleren-tests-" + Guid.NewGuid().ToString("N"));

        static readonly string[] Args = { "--selftest", Path.Combine(Root, "selftest.txt"), "--sandbox", Root };

        static Sandbox()
        {
            AppDomain.CurrentDomain.DomainUnload += (s, e) => { try { Directory.Delete(Root, true); } catch { } };
        }

        /// <summary>Puts AppPaths in the sandbox; every test starts with it.</summary>
        public static void Enter() { AppPaths.Init(Args); }

        /// <summary>Runs the body outside the sandbox, on a made-up profile inside it, then goes back.</summary>
        public static void Outside(Action body)
        {
            AppPaths.Init(new[] { "--profile", Path.Combine(Root, "outside") });
            try { body(); } finally { Enter(); }
        }

        /// <summary>Makes a file impossible to delete (even for root) until the returned handle is disposed.</summary>
        public static IDisposable Lock(string path)
        {
            Chattr("+i", path);
            return new Unlock(() => Chattr("-i", path));
        }

        static void Chattr(string flag, string path)
        {
            using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chattr", flag + " \"" + path + "\"") { UseShellExecute = false }))
                p.WaitForExit();
        }

        sealed class Unlock : IDisposable
        {
            readonly Action _a;
            public Unlock(Action a) { _a = a; }
            public void Dispose() { _a(); }
        }

        /// <summary>Empties the connector's folders and writes the given files into its data folder.</summary>
        public static string Connector(params string[] nameThenText)
        {
            foreach (var d in new[] { AppPaths.DataRoot, AppPaths.RoamingRoot, AppPaths.BackupDir })
                if (Directory.Exists(d)) Directory.Delete(d, true);
            Directory.CreateDirectory(AppPaths.DataRoot);
            for (int i = 0; i + 1 < nameThenText.Length; i += 2)
            {
                string p = Path.Combine(AppPaths.DataRoot, nameThenText[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, nameThenText[i + 1]);
            }
            return AppPaths.DataRoot;
        }

        /// <summary>A new empty folder inside the sandbox.</summary>
        public static string Folder(string name)
        {
            string p = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(p);
            return p;
        }

        public static string Write(string path, string text, DateTime? modified = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            if (modified != null) File.SetLastWriteTime(path, modified.Value);
            return path;
        }

        /// <summary>Runs the body with an environment variable set, restoring it afterwards.</summary>
        public static void WithEnv(string name, string value, Action body)
        {
            string old = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
            try { body(); } finally { Environment.SetEnvironmentVariable(name, old); }
        }
    }

    public abstract class SandboxTest
    {
        protected SandboxTest() { Sandbox.Enter(); }
    }

    /// <summary>An HTTP server on 127.0.0.1 that answers through the test's handler and keeps what it was sent.</summary>
    public sealed class LoopbackServer : IDisposable
    {
        public sealed class Request
        {
            public string Method, Path;
            public byte[] Body;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        readonly HttpListener _listener = new HttpListener();
        readonly Func<Request, Tuple<int, string>> _handler;
        public readonly List<Request> Requests = new List<Request>();
        public readonly string Url;

        public LoopbackServer(Func<Request, Tuple<int, string>> handler)
        {
            _handler = handler;
            Url = "http://127.0.0.1:" + FreePort();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext c;
                try { c = _listener.GetContext(); } catch { return; }
                var r = new Request { Method = c.Request.HttpMethod, Path = c.Request.Url.AbsolutePath };
                foreach (string k in c.Request.Headers.AllKeys) r.Headers[k] = c.Request.Headers[k];
                using (var ms = new MemoryStream()) { c.Request.InputStream.CopyTo(ms); r.Body = ms.ToArray(); }
                lock (Requests) Requests.Add(r);
                var answer = _handler(r);
                byte[] body = Encoding.UTF8.GetBytes(answer.Item2 ?? "");
                c.Response.StatusCode = answer.Item1;
                c.Response.ContentType = "application/json";
                c.Response.ContentLength64 = body.Length;
                try { c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close(); } catch { }
            }
        }

        public static Tuple<int, string> Answer(int code, string body) { return Tuple.Create(code, body); }

        public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
    }
}
