/*
 * Runs a series of local diagnostics for a sync connector and turns them into a list of checks, a
 * verdict, a text report and a zip bundle, and can upload that bundle. Run reads the connector
 * status once and reuses it across every later check. It then checks install and pairing, name
 * lookup and the server's health endpoint, clock skew, the program CheckTally looks for, the
 * connector's own state files, disk space, two optional endpoints and recent log lines. Every
 * result goes through one add delegate, so the list keeps the order the checks ran in. WriteReport
 * fills ReportPath and BundlePath, which Send then requires, and AutoFixSafe acts on a finished
 * HealthResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Belrerex.SupportTool.Core
{
    public static class HealthRunner
    {
        /// <summary>
        /// Builds an HttpClient whose Timeout is the given number of seconds and whose User-Agent
        /// is the tool name plus AppInfo.Version. Callers here also pass their own shorter
        /// cancellation tokens, and whichever limit is reached first ends the request.
        /// </summary>
        public static HttpClient CreateSharedHttp(int timeoutSeconds = 10)
        {
            // If adding TLS 1.3 to the process-wide protocol set throws, the catch retries with
            // TLS 1.2 alone. A failure there is ignored too, so a client is still returned.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { } }
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("JalleRen/" + AppInfo.Version);
            return c;
        }
        /// <summary>
        /// One client is shared by every request in this class. Its 60-second timeout only matters
        /// for the upload in Send, which uses a 45-second token; the quick checks cancel themselves
        /// sooner.
        /// </summary>
        private static readonly HttpClient Http = CreateHttp();

        // Longer timeout for diagnostic uploads.
        private static HttpClient CreateHttp() { return CreateSharedHttp(60); }

        /// <summary>
        /// Resolves a bare file name against AppPaths.DataRoot, where the connector's state files
        /// and logs are read from. For example, P("tally_port.json") becomes DataRoot combined with
        /// that name.
        /// </summary>
        static string P(string name) { return Path.Combine(AppPaths.DataRoot, name); }

        /// <summary>The server checked when the connector has no server address saved.</summary>
        public const string DefaultServer = "https://api.syncdesk.example";

        /// <summary>Where DREAM Remote Help is installed.</summary>
        public static string[] RemoteHelpPaths()
        {
            // These are candidate install locations for the remote help program, two under Program
            // Files and one under the 32-bit Program Files. Run treats the program as installed if
            // any one of them exists.
            return new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DREAM Remote Help", "DreamRemoteHelp.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DreamRemoteHelp", "DreamRemoteHelp.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "DREAM Remote Help", "DreamRemoteHelp.exe"),
            };
        }

        // ------------------------------------------------------------------ quick checks
        public static bool TestPort(string host, int port, int ms)
        {
            // Every failure returns false instead of throwing: a host that cannot be resolved, a
            // refused connection and a timeout all count as a closed port.
            try
            {
                using (var c = new TcpClient())
                {
                    // The connect attempt is asynchronous so the wait can be capped at ms
                    // milliseconds. On timeout the method returns false and the using block
                    // disposes the client, which abandons the attempt still in progress.
                    IAsyncResult ar = c.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(ms)) return false;
                    // EndConnect rethrows a refusal or socket error from the attempt. That lands
                    // in the catch below and yields false.
                    c.EndConnect(ar);
                    return c.Connected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Tells apart "the program is closed" from "the program is open but its port is shut" when
        /// no port answered in CheckTally. Names are lowercased before the comparison, so
        /// "TallyPrime" matches "tallyprime".
        /// </summary>
        static bool TallyProcessOpen()
        {
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        // Reading ProcessName can throw for a process that has just exited. Such a
                        // throw reaches the outer catch and the method returns false.
                        var n = p.ProcessName.ToLowerInvariant();
                        if (n == "tally" || n == "tallyprime" || n == "tally9" || n == "tallyerp9") return true;
                    }
                    finally { p.Dispose(); }
                }
            }
            catch { }
            // This is also the result when listing processes fails entirely, so an error reads as
            // "not open".
            return false;
        }

        // ------------------------------------------------------------------ the full check
        public static HealthResult Run(Action<string> progress)
        {
            // A null callback is replaced with one that does nothing, so the many progress calls
            // below need no null checks.
            if (progress == null) progress = delegate(string s) { };
            var r = new HealthResult();
            // Every check is appended to r.Checks in the order it runs. That order decides the
            // report layout and which failure's Detail becomes the verdict when no named area
            // applies.
            Action<string, string, string, string> add = delegate(string area, string status, string detail, string owner)
            {
                r.Checks.Add(new Check { Area = area, Status = status, Detail = detail, Owner = owner });
            };

            // --- the connector and its pairing
            progress("Looking at the connector...");
            // The status is read once and reused by every later block, so a connector that starts
            // or stops during the run is not noticed until the next run.
            ConnectorStatus st = ConnectorOps.GetStatus();
            string server = string.IsNullOrWhiteSpace(st.ServerUrl) ? DefaultServer : st.ServerUrl.Trim().TrimEnd('/');
            // When the connector is not installed, only this Install row is added here. The
            // pairing, Tally, heartbeat, version and log blocks further down are skipped as well,
            // because they are gated on st.Installed.
            if (!st.Installed)
                add("Install", "FAIL",
                    "The Belrerex connector is not set up for this Windows user. Install it from syncdesk.example and sign in. " +
                    "(If it is installed under another Windows user, open this tool while signed in as that user.)", "CLIENT");
            else
            {
                // Three outcomes: paired with stored credentials is OK, paired without credentials
                // is a failure, and not paired is a failure. The label is quoted only when one is
                // saved.
                if (st.Paired && st.HasCredentials)
                    add("Pairing", "OK", "This computer is paired" +
                        (string.IsNullOrWhiteSpace(st.NodeLabel) ? "." : " as \"" + st.NodeLabel + "\"."), null);
                else if (st.Paired)
                    add("Pairing", "FAIL", "This computer is paired but its sign-in details are missing. Open the connector and sign in again.", "CLIENT");
                else
                    add("Pairing", "FAIL", "This computer is not paired. Open the connector and sign in.", "CLIENT");

                // The Connector area is what the verdict looks at for "not running". The WARN that
                // the last-error block may add later to this same area does not count, because Has
                // only looks for FAIL.
                if (st.Running) add("Connector", "OK", "The connector is running.", null);
                else add("Connector", "FAIL", "The connector is not running. Use 'Start connector' on the Fix page, or restart the computer.", "CLIENT");
            }

            // --- internet, then the Belrerex server
            progress("Checking the internet connection...");
            // These four locals carry the network outcome to later blocks. serverReached gates the
            // version and meeting probes, and serverDate gates the clock row.
            Uri srv = null;
            // A relative or malformed address makes the Uri constructor throw, so srv stays null
            // and the Server FAIL below is added with no network probing at all.
            try { srv = new Uri(server); } catch { }
            bool dns = false;
            bool serverReached = false;
            DateTimeOffset? serverDate = null;
            if (srv == null)
                add("Server", "FAIL", "The server address saved on this computer is not valid. Support needs to re-pair this computer.", "ADMIN");
            else
            {
                // Any lookup exception is treated the same as an empty result: the host is not
                // resolvable.
                try { dns = Dns.GetHostAddresses(srv.Host).Length > 0; } catch { }
                if (!dns)
                {
                    // Probes two well-known public addresses on port 443 to tell a name-lookup
                    // failure from no connectivity at all. Because || short-circuits, the second
                    // probe only runs when the first fails, so this costs at most about 5 seconds.
                    bool anyNet = TestPort("1.1.1.1", 443, 2500) || TestPort("8.8.8.8", 443, 2500);
                    if (anyNet)
                        add("Internet", "FAIL", "The internet works, but this computer cannot find the Belrerex server by name. Use 'Refresh internet address' on the Fix page, then check again.", "CLIENT");
                    else
                        add("Internet", "FAIL", "This computer is not connected to the internet. Check the Wi-Fi or network cable.", "CLIENT");
                }
                else
                {
                    // Name resolution succeeding is taken as "internet working"; the server itself
                    // is contacted next.
                    add("Internet", "OK", "The internet connection is working.", null);
                    progress("Contacting the Belrerex server...");
                    try
                    {
                        // The elapsed time covers the request up to the response headers, which is
                        // the figure shown in the OK message.
                        var sw = Stopwatch.StartNew();
                        // A 12-second token bounds this request, well inside the shared client's
                        // 60-second timeout. ResponseHeadersRead returns as soon as the headers
                        // arrive, since only the status code and the Date header are used.
                        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
                        using (HttpResponseMessage hr = Http.GetAsync(server + "/api/health", HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult())
                        {
                            sw.Stop();
                            // Any HTTP response at all, even a 5xx, counts as reaching the server.
                            // That is enough for the version and meeting probes to run later.
                            serverReached = true;
                            // The server's Date header is kept for the clock comparison. It is
                            // null when the server sends no Date header.
                            serverDate = hr.Headers.Date;
                            int code = (int)hr.StatusCode;
                            // Only 5xx codes become a WARN owned by ADMIN. A 4xx still means the
                            // server answered, so it is reported as reachable.
                            if (code >= 500)
                                add("Server", "WARN",
                                    "The Belrerex server answered with an error (" + code + "). This is on the server side; nothing to fix on this computer.", "ADMIN");
                            else
                                add("Server", "OK", "The Belrerex server is reachable (" + srv.Host + " · " + sw.ElapsedMilliseconds + " ms).", null);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Flatten joins the whole chain of inner exceptions, so a TLS or
                        // certificate reason held in an inner exception still matches the keyword
                        // test below. A timeout from the token usually matches no keyword and gets
                        // the "did not answer" message.
                        string msg = Flatten(ex);
                        if (msg.IndexOf("SSL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            msg.IndexOf("TLS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            msg.IndexOf("certificate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            msg.IndexOf("trust", StringComparison.OrdinalIgnoreCase) >= 0)
                            add("Server", "FAIL", "A secure connection to the Belrerex server could not be made. Check that the date and time on this computer are right; an antivirus or office firewall may also be blocking it.", "CLIENT");
                        else
                            add("Server", "FAIL", "The Belrerex server did not answer. The office firewall or antivirus may be blocking " + srv.Host + ", or the internet is very slow.", "CLIENT");
                        // The flattened text goes to the log so the exact cause is kept even
                        // though the user sees a simplified message.
                        Log.Write("health: server check failed: " + msg);
                    }
                }
            }

            // --- clock.
            if (serverDate != null)
            {
                // The skew is the absolute gap in minutes in either direction. For example, a
                // server Date of 10:00 UTC against a local 10:07 UTC gives 7, which is over 5 and
                // produces a WARN. With no Date header, no clock row is added at all.
                double skew = Math.Abs((DateTimeOffset.UtcNow - serverDate.Value).TotalMinutes);
                if (skew > 5)
                    add("Clock", "WARN", "The clock on this computer is wrong by about " + skew.ToString("N0") +
                        " minutes. Set the date and time to automatic in Windows settings; a wrong clock breaks secure connections.", "CLIENT");
                else add("Clock", "OK", "The date and time on this computer are correct.", null);
            }

            // --- Tally, as the connector itself sees it (it runs as this user, so this is real, not a guess)
            if (st.Installed)
            {
                // A crash inside CheckTally is turned into a WARN, not a FAIL. So it never
                // triggers the Tally branch of the verdict.
                progress("Checking Tally...");
                try { CheckTally(st, add); }
                catch (Exception ex) { add("Tally", "WARN", "The Tally check could not finish: " + ex.Message, null); }

                // heartbeat: how long since the connector last got an answer from the server
                try
                {
                    // The heartbeat is only judged while the connector runs, since a stopped
                    // connector already has its own FAIL row.
                    if (st.Running)
                    {
                        // The heartbeat_success_at timestamp is preferred. Failing that, the last
                        // write time of connector_freshness.json is used. If neither is available,
                        // mins stays null and no Heartbeat row is added.
                        var hb = Json.ReadFile(P("health-tray.json"));
                        DateTimeOffset t;
                        double? mins = null;
                        if (DateTimeOffset.TryParse(Json.Str(hb, "heartbeat_success_at"), out t))
                            mins = (DateTimeOffset.UtcNow - t).TotalMinutes;
                        else if (File.Exists(P("connector_freshness.json")))
                            mins = (DateTime.Now - File.GetLastWriteTime(P("connector_freshness.json"))).TotalMinutes;
                        // With mins = 20 this gives a WARN, and with mins = 3 an OK. Math.Max
                        // clamps a negative age, which a timestamp ahead of the local clock can
                        // produce, so the message shows "0 minute(s)".
                        if (mins != null)
                        {
                            if (mins > 15) add("Heartbeat", "WARN", "The connector is open but last reached the server " + mins.Value.ToString("N0") + " minutes ago. It may be stuck; use 'Restart connector' on the Fix page.", "CLIENT");
                            else add("Heartbeat", "OK", "The connector reached the server " + Math.Max(0, mins.Value).ToString("N0") + " minute(s) ago.", null);
                        }
                    }
                }
                catch { }

                // last error the connector recorded for itself
                try
                {
                    // The connector's own last_error is shown only while it is running, clipped to
                    // 160 characters. It is owned by ADMIN, so it feeds the "technical note for
                    // support" verdicts.
                    var snap = Json.ReadFile(P("health_snapshot.json"));
                    string le = Json.Str(snap, "last_error");
                    if (st.Running && !string.IsNullOrWhiteSpace(le))
                        add("Connector", "WARN", "The connector reports a problem: " + Clip(le, 160), "ADMIN");
                }
                catch { }

                // Tally circuit breaker. A paused connector is a real reason
                // for "Tally changes are arriving late".
                try
                {
                    // Two sources can signal a pause: the circuit state "OPEN" (any case), or a
                    // global open_until in Unix seconds that is still in the future. For example,
                    // an open_until that is 120 seconds past nowSec keeps this WARN for the next
                    // two minutes.
                    var circ = Json.ReadFile(P("tally_circuit.json"));
                    var state = Json.Str(circ, "state");
                    var gb = Json.ReadFile(P("tally_global_breaker.json"));
                    var gbUntil = Json.Num(gb, "open_until");
                    var nowSec = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    if (string.Equals(state, "OPEN", StringComparison.OrdinalIgnoreCase)
                        || (gbUntil.HasValue && gbUntil.Value > nowSec))
                        add("Tally link", "WARN", "The connector has paused its Tally requests after repeated failures. Once Tally is open and responding it resumes by itself.", "CLIENT");
                }
                catch { }

                // version vs what the server offers
                progress("Checking the connector version...");
                try
                {
                    // No Version row is added when the installed version is unknown.
                    if (!string.IsNullOrWhiteSpace(st.Version))
                    {
                        // The latest version is only requested when the health probe got a
                        // response, so an unreachable server does not cost another 10-second wait.
                        string latest = null;
                        if (serverReached)
                        {
                            try
                            {
                                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                                using (HttpResponseMessage hr = Http.GetAsync(server + "/api/connector/version", cts.Token).GetAwaiter().GetResult())
                                    if (hr.IsSuccessStatusCode)
                                        latest = Json.Str(Json.Parse(hr.Content.ReadAsStringAsync().GetAwaiter().GetResult()), "version");
                            }
                            catch { }
                        }
                        Version cur, lat;
                        // Both strings must parse as System.Version before they are compared. For
                        // example, "1.4.2" against "1.5.0" gives a WARN. A parse failure or a
                        // missing latest falls to OK, and "(up to date)" is only added when the
                        // server supplied a version.
                        if (latest != null && Version.TryParse(st.Version, out cur) && Version.TryParse(latest, out lat) && cur < lat)
                            add("Version", "WARN", "Connector version " + st.Version + " is installed; " + latest + " is available. It normally updates by itself. If this is still shown tomorrow, tell support.", "ADMIN");
                        else add("Version", "OK", "Connector version " + st.Version + (latest != null ? " (up to date)." : "."), null);
                    }
                }
                catch { }
            }

            // --- disk space on the system drive (a full disk fails everything)
            try
            {
                // The system drive is the root of the Windows system directory, for example "C:\".
                string drive = Path.GetPathRoot(Environment.SystemDirectory);
                var di = new DriveInfo(drive);
                // Bytes are divided by 1024³ to get GB. For example, 0.8 GB free is a FAIL, 3.2 GB
                // is a WARN, and 5 GB or more is OK.
                double freeGb = di.AvailableFreeSpace / 1073741824.0;
                if (freeGb < 1.0)
                    add("Disk space", "FAIL", "Drive " + drive + " is almost full (" + freeGb.ToString("N1") + " GB free). Use the Clean up page now; Windows and Tally can fail when the disk is full.", "CLIENT");
                else if (freeGb < 5.0)
                    add("Disk space", "WARN", "Only " + freeGb.ToString("N1") + " GB is free on drive " + drive + ". Use the Clean up page.", "CLIENT");
                else add("Disk space", "OK", freeGb.ToString("N0") + " GB free on drive " + drive + ".", null);
            }
            catch { }

            // --- optional: DREAM Remote Help + relay (port 21116). Skipped in sandbox.
            try
            {
                // In sandbox mode an OK row is added in place of the probe, so the list still
                // shows the area.
                if (AppPaths.IsSandbox) add("Remote Help", "OK", "Sandbox: Remote Help relay check skipped.", null);
                else
                {
                    // The relay port is probed whether or not the program is installed. A missing
                    // install is still reported as OK, because the program is optional.
                    bool rhInstalled = RemoteHelpPaths().Any(File.Exists);
                    // The 2-second limit here is the "2 s" quoted in the WARN message.
                    bool relayTcp = TestPort("api.syncdesk.example", 21116, 2000);
                    if (rhInstalled && relayTcp)
                        add("Remote Help", "OK", "DREAM Remote Help is installed and relay (21116) is reachable.", null);
                    else if (!rhInstalled)
                        add("Remote Help", "OK", "DREAM Remote Help is optional; install from syncdesk.example/apps/ for instant screen sharing + video calls.", null);
                    else
                        add("Remote Help", "WARN", "DREAM Remote Help is installed, but port 21116 did not respond within 2 s. Office firewall may block remote sessions.", "CLIENT");
                }
            }
            catch { }

            // --- optional: DREAM Meet (HTTPS probe). Skipped in sandbox.
            try
            {
                // Only runs when the health probe got a response, so a failed server check does
                // not add a second, redundant network warning.
                if (!AppPaths.IsSandbox && serverReached)
                {
                    // Any status below 500, including a 4xx, counts as reachable. A timeout or
                    // exception leaves meetOk false and gives a WARN.
                    bool meetOk = false;
                    try
                    {
                        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                        using (HttpResponseMessage hr = Http.GetAsync("https://app.syncdesk.example/meet", HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult())
                            meetOk = (int)hr.StatusCode < 500;
                    }
                    catch { }
                    if (meetOk)
                        add("DREAM Meet", "OK", "Video & voice calling (app.syncdesk.example/meet) is reachable.", null);
                    else
                        add("DREAM Meet", "WARN", "Could not reach DREAM Meet (app.syncdesk.example/meet). Check firewall or internet.", "CLIENT");
                }
            }
            catch { }

            // --- what the connector has been complaining about
            if (st.Installed)
            {
                // A read error from ScanLogs becomes a WARN row, so the rest of the verdict and
                // report still run.
                progress("Reading the connector's recent activity...");
                try { ScanLogs(add); } catch (Exception ex) { add("Activity log", "WARN", "The activity log could not be read: " + ex.Message, null); }
            }

            // --- verdict (the first failure is the one to act on; fixing things in order matters)
            Func<string, bool> Has = delegate(string area) { return r.Checks.Any(delegate(Check c) { return c.Area == area && c.Status == "FAIL"; }); };
            r.Fails = r.Checks.Count(delegate(Check c) { return c.Status == "FAIL"; });
            r.Warns = r.Checks.Count(delegate(Check c) { return c.Status == "WARN"; });
            // The first non-OK row owned by ADMIN, used only to choose between the "Working"
            // verdict wordings.
            Check adminNote = r.Checks.FirstOrDefault(delegate(Check c) { return c.Owner == "ADMIN" && c.Status != "OK"; });
            // Areas are tested in dependency order, so the root cause wins. For example, with both
            // Internet and Tally failing, the verdict names the internet. A failure outside these
            // areas, such as Disk space, falls through to the first failing row's Detail.
            if (Has("Install")) r.Verdict = "The connector is not set up on this computer. Install it and sign in first.";
            else if (Has("Pairing")) r.Verdict = "The connector is installed but not signed in. Open it and sign in; everything else follows from this.";
            else if (Has("Connector")) r.Verdict = "The connector is not running. Start it from the Fix page.";
            else if (Has("Internet")) r.Verdict = "This computer has an internet problem. Nothing can sync until it is fixed.";
            else if (Has("Server")) r.Verdict = "This computer cannot reach the Belrerex server. Check the firewall or antivirus.";
            else if (Has("Tally")) r.Verdict = "Tally is closed or not answering. Open Tally and keep it running.";
            else if (r.Fails > 0)
                r.Verdict = r.Checks.First(delegate(Check c) { return c.Status == "FAIL"; }).Detail;
            else if (adminNote != null && r.Checks.Any(delegate(Check c) { return c.Owner == "CLIENT" && c.Status != "OK"; }))
                r.Verdict = "Working. There are small warnings below, and a technical note for support.";
            else if (adminNote != null) r.Verdict = "Working. There is a technical note for support; nothing for you to do.";
            else if (r.Warns > 0) r.Verdict = "Working, with small warnings. See the list below.";
            else r.Verdict = "Everything is working. Nothing to do.";
            // The overall level is FAIL if any row failed, otherwise WARN if any warned, otherwise
            // OK.
            r.Level = r.Fails > 0 ? "FAIL" : (r.Warns > 0 ? "WARN" : "OK");

            // --- report
            progress("Writing the report...");
            // WriteReport sets ReportPath and BundlePath on r. If writing fails it only logs, so
            // both can stay null, and Send then refuses with "no report".
            WriteReport(r, st);
            Log.Write("health: " + r.Level + " fails=" + r.Fails + " warns=" + r.Warns + " | " + r.Verdict);
            return r;
        }

        // ------------------------------------------------------------------ Tally
        // If the connector's own snapshot is fresh, we use it; otherwise we probe the known
        // Tally ports.
        static void CheckTally(ConnectorStatus st, Action<string, string, string, string> add)
        {
            // Sandbox: Tally is not probed.
            if (AppPaths.IsSandbox)
            {
                // Sandbox mode returns a fixed OK without touching the snapshot, ports or process
                // list.
                add("Tally", "OK", "Sandbox: Tally is not probed.", null);
                return;
            }
            var snap = Json.ReadFile(P("health_snapshot.json"));
            DateTime upd;
            object reach = Json.Get(snap, "tally_reachable");
            // The connector's snapshot is trusted only when the connector runs, tally_reachable is
            // a real bool, and updated_at is within 5 minutes of now in either direction. A
            // reachable snapshot ends the check; an unreachable or stale one falls through to the
            // port probes.
            if (st.Running && reach is bool && DateTime.TryParse(Json.Str(snap, "updated_at"), out upd) &&
                Math.Abs((DateTime.Now - upd).TotalMinutes) < 5)
            {
                if ((bool)reach)
                {
                    string co = Json.Str(snap, "active_company");
                    add("Tally", "OK", "Tally is open and answering" + (string.IsNullOrWhiteSpace(co) ? "." : " (company: " + co + ")."), null);
                    return;
                }
            }
            // Ports are tried in priority order: the saved port, then the one in the snapshot read
            // through Json.Num with the two keys, then 9000.
            var ports = new List<int>();
            var savedPort = Json.Num(Json.ReadFile(P("tally_port.json")), "port");
            var gatekeeperPort = Json.Num(snap, "tally_gatekeeper", "tally_port");
            // The double from Json.Num is truncated to int by the cast.
            if (savedPort.HasValue) ports.Add((int)savedPort.Value);
            if (gatekeeperPort.HasValue) ports.Add((int)gatekeeperPort.Value);
            ports.Add(9000); // stock TallyPrime
            // Out-of-range values are dropped, and Distinct keeps the first occurrence in order.
            // So if the saved port and the snapshot port are both 9000, only one probe runs. Each
            // probe waits up to 1.5 seconds, so at most 4.5 seconds are spent here.
            foreach (int port in ports.Where(delegate(int x) { return x > 0 && x < 65536; }).Distinct())
                if (TestPort("127.0.0.1", port, 1500))
                {
                    add("Tally", "OK", "Tally's connection port (" + port + ") is open.", null);
                    return;
                }
            // No port answered, so the process list decides which failure message is shown.
            if (TallyProcessOpen()) add("Tally", "FAIL", "Tally is open but is not accepting connections. In Tally, check that the connection port is enabled (F1 > Settings > Connectivity), then restart Tally.", "CLIENT");
            else add("Tally", "FAIL", "Tally is not open on this computer. Open Tally and load the company.", "CLIENT");
        }

        // ------------------------------------------------------------------ logs
        static readonly string[][] Signatures = new[]
        {
            new[] { "FOREIGN_COMPANY_SERVED", "ADMIN", "This computer served a company that belongs to a different firm. Support must review the company mapping." },
            new[] { "COMMAND_LOOP_STUCK", "ADMIN", "The connector's work loop stalled. This usually means an old connector version; support should push an update." },
            new[] { "WRONGTYPE", "ADMIN", "A server-side storage error. Nothing is wrong on this computer." },
            new[] { "Unauthorized", "ADMIN", "The server is not accepting this connector's sign-in. Support can repair this remotely; no re-install needed." },
            new[] { " 403 ", "ADMIN", "The server refused this connector (403). This is a pairing problem for support." },
            new[] { "database disk image is malformed", "ADMIN", "The connector's local database is damaged. Support should guide a reset of the sync data." },
            new[] { "actively refused", "CLIENT", "Tally is closed or its connection port is off. Open Tally and keep it running." },
            new[] { "10061", "CLIENT", "Tally refused the connection. Open Tally with the correct company loaded." },
            new[] { "getaddrinfo failed", "CLIENT", "This computer lost its internet connection at times. Check the internet; 'Refresh internet address' on the Fix page can help." },
            new[] { "Cannot acquire lock", "CLIENT", "Two copies of the connector tried to run together. Restart the computer and start it only once." },
            new[] { "sharing violation", "CLIENT", "Another program is holding the connector's files. Restarting the computer usually clears it." },
        };

        /// <summary>
        /// Captures a leading "yyyy-MM-dd HH:mm:ss" timestamp. Anything after the seconds, such as
        /// milliseconds, is outside the group and ignored.
        /// </summary>
        static readonly Regex LineTime = new Regex(@"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})", RegexOptions.Compiled);
        /// <summary>
        /// Matches "[ERROR]" or ERROR as a whole word. Matching is case-sensitive, so "error" in
        /// lowercase does not count.
        /// </summary>
        static readonly Regex ErrorLine = new Regex(@"\[ERROR\]|\bERROR\b", RegexOptions.Compiled);

        /// <summary>
        /// Each Signatures entry is a match substring, an owner and a user message. Known patterns
        /// are reported first, in the array's order, and then the most frequent unknown error lines
        /// are reported.
        /// </summary>
        static void ScanLogs(Action<string, string, string, string> add)
        {
            var all = new List<string>();
            // Both logs are merged into one list with no time ordering, so the newest hit for a
            // signature is found by its timestamp, not by its place in this list.
            foreach (string f in new[] { "connector.log", "connector-supervisor.log" })
                all.AddRange(Files.Tail(P(f), 3000, 2 * 1024 * 1024));
            // With no lines at all, no Activity log rows are added.
            if (all.Count == 0) return;

            foreach (string[] sig in Signatures)
            {
                // The match is a case-insensitive substring test. One line can match several
                // signatures, for example both "actively refused" and "10061", and is then counted
                // under each of them.
                var hits = all.Where(delegate(string l) { return l.IndexOf(sig[0], StringComparison.OrdinalIgnoreCase) >= 0; }).ToList();
                if (hits.Count == 0) continue;
                // When the last hit in the list has no leading timestamp, it counts as recent, so it
                // is reported as a WARN, never as an old issue.
                DateTime? when = TimeOf(hits[hits.Count - 1]).HasValue ? hits.Max(delegate(string l) { return TimeOf(l); }) : null;
                // For example, a signature last seen 50 hours ago gives an OK "old issue" row with
                // no owner, so it affects neither the counts nor the support section.
                if (when.HasValue && (DateTime.Now - when.Value).TotalHours > 48)
                {
                    add("Activity log", "OK", "Old issue, already past (last seen " + when.Value.ToString("dd MMM HH:mm") + "): " + sig[2], null);
                    continue; // a resolved, old problem is not a current warning
                }
                // The count covers hits from both logs. A hit without a time is shown as
                // "recently".
                add("Activity log", "WARN", sig[2] + " (" + hits.Count + " time(s), " + (when.HasValue ? "last at " + when.Value.ToString("dd MMM HH:mm") : "recently") + ")", sig[1]);
            }

            // Anything else that keeps repeating (not a known signature) is shown once, for support.
            var counts = new Dictionary<string, Tuple<int, DateTime?>>();
            foreach (string ln in all)
            {
                if (!ErrorLine.IsMatch(ln)) continue;
                // Lines already covered by a signature are skipped, so nothing is reported twice.
                if (Signatures.Any(delegate(string[] s) { return ln.IndexOf(s[0], StringComparison.OrdinalIgnoreCase) >= 0; })) continue;
                DateTime? when = TimeOf(ln);
                // The leading timestamp, an optional comma or dot with fraction digits, and the
                // following spaces are all stripped. This lets the same message logged at
                // different times share one key.
                string key = Regex.Replace(ln, @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}[,\.]?\d*\s*", "");
                // Clipping to 90 characters also groups messages that differ only after that
                // point, for example a changing id at the end of the line.
                key = Clip(key, 90);
                Tuple<int, DateTime?> v;
                // Repeats add one to the count. The stored time moves forward only to a newer
                // non-null time, so an undated repeat never erases a known time.
                if (counts.TryGetValue(key, out v)) counts[key] = Tuple.Create(v.Item1 + 1, (when.HasValue && (v.Item2 == null || when.Value > v.Item2)) ? when : v.Item2);
                else counts[key] = Tuple.Create(1, when);
            }
            // Only messages seen at least 5 times are considered, and at most the 3 most frequent
            // are shown.
            foreach (var kv in counts.Where(delegate(KeyValuePair<string, Tuple<int, DateTime?>> k) { return k.Value.Item1 >= 5; })
                                     .OrderByDescending(delegate(KeyValuePair<string, Tuple<int, DateTime?>> k) { return k.Value.Item1; }).Take(3))
            {
                // Unlike the signature pass, a repeated message with no known time is still
                // reported as a current WARN.
                if (kv.Value.Item2.HasValue && (DateTime.Now - kv.Value.Item2.Value).TotalHours > 48)
                {
                    add("Activity log", "OK", "Old issue, already past (" + kv.Value.Item1 + " time(s), last " + kv.Value.Item2.Value.ToString("dd MMM") + "): " + kv.Key, null);
                    continue;
                }
                add("Activity log", "WARN", "A repeated technical message for support (" + kv.Value.Item1 + " time(s)): " + kv.Key, "ADMIN");
            }
        }

        /// <summary>
        /// Returns null when the line has no leading timestamp or its fields do not form a real
        /// date, for example month 13. The result has no time zone and is compared with local
        /// DateTime.Now by the callers.
        /// </summary>
        static DateTime? TimeOf(string line)
        {
            Match m = LineTime.Match(line);
            DateTime d;
            if (m.Success && DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            return null;
        }

        /// <summary>
        /// A null string becomes "". A longer string is cut to n characters plus "...", so the
        /// result can reach n + 3 characters; for example, Clip("abcdef", 4) gives "abcd...".
        /// </summary>
        static string Clip(string s, int n) { return s == null ? "" : (s.Length <= n ? s : s.Substring(0, n) + "..."); }

        /// <summary>
        /// The outermost exception comes first, then each inner one, each as "TypeName: message |
        /// ", so the text always ends with the separator.
        /// </summary>
        static string Flatten(Exception ex)
        {
            var sb = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException) sb.Append(e.GetType().Name).Append(": ").Append(e.Message).Append(" | ");
            return sb.ToString();
        }

        // ------------------------------------------------------------------ report + bundle
        static void WriteReport(HealthResult r, ConnectorStatus st)
        {
            try
            {
                // Old files are pruned before the new report is written, so up to 21 reports and
                // 21 bundles can exist right after a run.
                Directory.CreateDirectory(AppPaths.ReportsDir);
                PruneReports();
                // The stamp has one-second resolution. Two runs in the same second share a name
                // and the later one overwrites the earlier files.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

                var sb = new List<string>();
                sb.Add("BELREREX CONNECTOR HEALTH REPORT");
                sb.Add("Generated : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " by JalleRen v" + AppInfo.Version);
                sb.Add("Computer  : " + Environment.MachineName + " / " + Environment.UserName);
                sb.Add("Windows   : " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (64-bit)" : " (32-bit)") + SystemSummary());
                // Missing connector fields are shown as "-", and a missing version as "unknown
                // version", so the line is never broken by nulls.
                sb.Add("Connector : " + (st.Version ?? "unknown version") + " | device " + (st.DeviceId ?? "-") + " | firm " + (st.FirmId ?? "-") + " | label " + (st.NodeLabel ?? "-"));
                sb.Add("");
                sb.Add("VERDICT   : " + r.Verdict);
                sb.Add("");
                sb.Add("== CHECKS ==");
                // The status is padded to 4 characters and the area to 13, which keeps the columns
                // aligned, for example "[OK  ] Disk space    ...".
                foreach (Check c in r.Checks) sb.Add(string.Format("[{0,-4}] {1,-13} {2}", c.Status, c.Area, c.Detail));
                sb.Add("");
                // Rows with no owner never appear in either section, even when they are WARN. The
                // Tally WARN from a failed check is one such case.
                var fixable = r.Checks.Where(delegate(Check c) { return c.Owner == "CLIENT" && c.Status != "OK"; }).ToList();
                var forSupport = r.Checks.Where(delegate(Check c) { return c.Owner == "ADMIN" && c.Status != "OK"; }).ToList();
                if (fixable.Count > 0) { sb.Add("== YOU CAN FIX THESE YOURSELF =="); foreach (Check c in fixable) sb.Add(" - " + c.Detail); sb.Add(""); }
                if (forSupport.Count > 0) { sb.Add("== FOR BELREREX SUPPORT =="); foreach (Check c in forSupport) sb.Add(" - " + c.Detail); sb.Add(""); }
                if (fixable.Count == 0 && forSupport.Count == 0) sb.Add("== NO PROBLEMS DETECTED ==");

                // ReportPath is set before the write, so if the write throws, ReportPath can point
                // to a file that does not exist while BundlePath stays null.
                r.ReportPath = Path.Combine(AppPaths.ReportsDir, "belrerex_health_" + stamp + ".txt");
                File.WriteAllLines(r.ReportPath, sb, Encoding.UTF8);
                // The bundle reads the report back from disk, so it has to be built after the
                // write above.
                r.BundlePath = BuildBundle(r.ReportPath, stamp);
            }
            catch (Exception ex) { Log.Write("health: report write failed: " + ex.Message); }
        }

        static void PruneReports()
        {
            try
            {
                // Each pattern is handled separately: the 20 newest files by last write time are
                // kept and the rest are deleted. A file that cannot be deleted is skipped and does
                // not stop the others.
                var di = new DirectoryInfo(AppPaths.ReportsDir);
                foreach (string pat in new[] { "belrerex_health_*.txt", "belrerex_support_bundle_*.zip" })
                    foreach (FileInfo f in di.GetFiles(pat).OrderByDescending(delegate(FileInfo x) { return x.LastWriteTimeUtc; }).Skip(20))
                    {
                        try { f.Delete(); } catch { }
                    }
            }
            catch { }
        }

        // A zip the client can hand to support: the text report plus redacted recent logs and state.
        // If the zip cannot be built we return null and the client gets the .txt only.
        static string BuildBundle(string reportPath, string stamp)
        {
            // The zip shares its stamp with the text report, which pairs the two in the reports
            // folder.
            string zip = Path.Combine(AppPaths.ReportsDir, "belrerex_support_bundle_" + stamp + ".zip");
            try
            {
                // FileMode.Create replaces any zip with the same name.
                using (FileStream fs = new FileStream(zip, FileMode.Create))
                using (ZipArchive za = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    AddText(za, Path.GetFileName(reportPath), File.ReadAllText(reportPath, Encoding.UTF8));
                    // Each state file is read through Files.ReadShared with a 512 KiB limit and
                    // passed through Redact.Text. A missing file is skipped, and a failing one is
                    // logged and skipped without aborting the bundle.
                    foreach (string f in new[] { "config.json", "connector_freshness.json", "health_snapshot.json", "health-tray.json",
                                                 "health-supervisor.json", "thread_health.json", "tally_circuit.json", "tally_global_breaker.json",
                                                 "tally_port.json", "supervisor_state.json", "current_op.json", "last_op.json",
                                                 "run_marker.json", "connector_stopped.json", "thread_dump.txt" })
                        try { if (File.Exists(P(f))) AddText(za, f, Redact.Text(Files.ReadShared(P(f), 512 * 1024))); }
                        catch (Exception ex) { Log.Write("bundle: skipped " + f + ": " + ex.Message); }
                    // Recent logs only: full logs can be hundreds of MB and support reads the tail anyway.
                    foreach (string f in new[] { "connector.log", "connector-supervisor.log" })
                    {
                        // Each log's tail is passed with 1500 and 2 MiB as limits, joined with
                        // CRLF, redacted and stored with a "tail_" prefix.
                        var tail = Files.Tail(P(f), 1500, 2 * 1024 * 1024);
                        if (tail.Count > 0) AddText(za, "tail_" + f, Redact.Text(string.Join("\r\n", tail)));
                    }
                }
                // The path is returned only after the archive and stream are disposed, which is
                // when the zip is finished on disk.
                return zip;
            }
            catch (Exception ex)
            {
                Log.Write("bundle: build failed: " + ex.Message);
                // A partial zip from a failed build is removed so that PruneReports and Send never
                // see it.
                try { if (File.Exists(zip)) File.Delete(zip); } catch { }
                return null;
            }
        }

        static void AddText(ZipArchive za, string name, string text)
        {
            var e = za.CreateEntry(name, CompressionLevel.Optimal);
            // The text is written as UTF-8 without a byte order mark. Disposing the writer closes
            // the entry's stream, which the archive needs before it can create another entry.
            using (var w = new StreamWriter(e.Open(), new UTF8Encoding(false))) w.Write(text);
        }

        // ------------------------------------------------------------------ send to support
        public static SendResult Send(HealthResult r)
        {
            try
            {
                // Requires a bundle that still exists on disk; a pruned or failed bundle gives the
                // "run the check first" message.
                if (r == null || r.BundlePath == null || !File.Exists(r.BundlePath))
                    return new SendResult { Message = "There is no report to send yet. Run the check first." };

                // The agent id and token come from identity.json, while the device fields and the
                // fallback address come from config.json.
                var id = Json.ReadFile(P("identity.json"));
                var cfg = Json.ReadFile(P("config.json"));
                string agentId = Json.Str(id, "agent_id");
                string agentToken = Json.Str(id, "agent_token");
                if (string.IsNullOrWhiteSpace(agentId) || string.IsNullOrWhiteSpace(agentToken))
                    return new SendResult { Message = "This computer is not signed in to Belrerex, so the report could not be sent automatically. You can still send the report file yourself: use 'Open reports folder'." };

                // An environment variable, when set, takes priority over the address saved in
                // config.json.
                string server = Environment.GetEnvironmentVariable("BELREREX_SUPPORT_URL");
                if (string.IsNullOrWhiteSpace(server)) server = Json.Str(cfg, "dream_url");
                if (string.IsNullOrWhiteSpace(server)) return new SendResult { Message = "No server address is saved on this computer. You can still send the report file yourself: use 'Open reports folder'." };
                // A malformed address makes the Uri constructor throw, which reaches the outer
                // catch and gives the "could not be reached" message.
                Uri target = new Uri(server.Trim().TrimEnd('/') + "/api/support/diagnostic-bundle");
                // A token must never leave the machine over plain HTTP (except a local loopback test).
                if (target.Scheme != Uri.UriSchemeHttps && !target.IsLoopback)
                    return new SendResult { Message = "The saved server address is not secure (https), so the report was not sent. You can still send the report file yourself: use 'Open reports folder'." };

                using (var req = new HttpRequestMessage(HttpMethod.Post, target))
                using (var form = new MultipartFormDataContent())
                {
                    // The token is sent as a header, which is why the https check above must come
                    // before any request is built.
                    req.Headers.Add("X-Agent-Id", agentId);
                    req.Headers.Add("X-Dream-Agent-Token", agentToken);
                    // The whole zip is read into memory before the upload.
                    var fileContent = new ByteArrayContent(File.ReadAllBytes(r.BundlePath));
                    fileContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/zip");
                    form.Add(fileContent, "file", Path.GetFileName(r.BundlePath));
                    // The verdict is clipped to 480 characters plus "...", and the counts are sent
                    // as plain decimal strings.
                    form.Add(new StringContent(Clip(r.Verdict, 480)), "verdict");
                    form.Add(new StringContent(r.Fails.ToString()), "fails");
                    form.Add(new StringContent(r.Warns.ToString()), "warns");
                    form.Add(new StringContent(Json.Str(cfg, "device_id") ?? ""), "device_id");
                    form.Add(new StringContent(Json.Str(cfg, "node_label") ?? ""), "node_label");
                    form.Add(new StringContent(AppInfo.Version), "tool_version");
                    req.Content = form;

                    // The 45-second token ends the upload before the client's 60-second timeout
                    // would.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
                    using (HttpResponseMessage res = Http.SendAsync(req, cts.Token).GetAwaiter().GetResult())
                    {
                        // The body is read for both outcomes: it is parsed on success and clipped
                        // into the log on failure.
                        string body = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (res.IsSuccessStatusCode)
                        {
                            var jo = Json.Parse(body);
                            string bid = Json.Str(jo, "bundle_id") ?? "";
                            string ticket = Json.Str(jo, "ticket_id");
                            // When the server returns no ticket but does return a bundle id, a
                            // ticket is built from the id. Its hyphens are removed, and if at
                            // least 6 characters remain, the first 6 are upper-cased and added
                            // after "SUP-".
                            if (string.IsNullOrWhiteSpace(ticket) && !string.IsNullOrWhiteSpace(bid))
                            {
                                var bh = bid.Replace("-", "");
                                if (bh.Length >= 6) ticket = "SUP-" + bh.Substring(0, 6).ToUpperInvariant();
                            }
                            Log.Write("send: bundle sent (ref " + bid + " ticket " + (ticket ?? "-") + ")");
                            // The message shows the ticket if there is one. Otherwise it shows the
                            // first 8 characters of the bundle id if the id is at least 8 long,
                            // and otherwise nothing extra.
                            return new SendResult { Ok = true, TicketId = ticket, Message = "Report sent to Belrerex support." +
                                (!string.IsNullOrWhiteSpace(ticket) ? " Ticket: " + ticket : (bid.Length >= 8 ? " Reference: " + bid.Substring(0, 8) : "")) };
                        }
                        int code = (int)res.StatusCode;
                        Log.Write("send: HTTP " + code + ": " + Clip(body, 300));
                        // 401, 403 and 422 are reported as a sign-in rejection. Every other
                        // failing code gets the generic "could not take the report" message.
                        if (code == 401 || code == 403 || code == 422)
                            return new SendResult { Message = "The server did not accept this computer's sign-in, so the report was not sent (code " + code + "). You can still send the report file yourself: use 'Open reports folder'." };
                        return new SendResult { Message = "The server could not take the report right now (code " + code + "). You can still send the report file yourself: use 'Open reports folder'." };
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("send: failed: " + Flatten(ex));
                return new SendResult { Message = "The report could not be sent because the server could not be reached. You can still send the report file yourself: use 'Open reports folder'." };
            }
        }

        static string SystemSummary()
        {
            try
            {
                // ComputerInfo from the Visual Basic runtime supplies the physical memory figures,
                // which are converted to GB the same way as disk space.
                var ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
                double freeGb = ci.AvailablePhysicalMemory / 1073741824.0;
                double totGb = ci.TotalPhysicalMemory / 1073741824.0;
                // Masking with int.MaxValue clears the sign bit of the tick count, so the value is
                // never negative. Hours are truncated, so 90 minutes shows as "1h".
                TimeSpan up = TimeSpan.FromMilliseconds(Math.Max(0, Environment.TickCount & int.MaxValue));
                // Any failure returns an empty string, so the Windows line of the report is still
                // written without the memory and uptime part.
                return " | RAM " + freeGb.ToString("N1") + "/" + totGb.ToString("N1") + " GB free | Uptime " + (int)up.TotalHours + "h";
            }
            catch { return ""; }
        }

        // Safe, no business-data changes: DNS flush, stale lock removal and connector start. No Tally restart.
        public static List<string> AutoFixSafe(HealthResult r, CancellationToken ct)
        {
            // The list holds one line per action taken. It stays empty when r is null or when
            // nothing applies.
            var log = new List<string>();
            if (r == null) return log;
            // Only flush when a check we care about actually failed.
            if (r.Checks.Any(delegate(Check c) { return (c.Area == "Internet" || c.Area == "Server" || c.Area == "DREAM Meet") && c.Status != "OK"; }))
            {
                // An exit code of 0 counts as success. Any other code logs the tool's output,
                // clipped to 80 characters.
                ToolOutput o = WinTools.FlushDns(ct);
                log.Add(o.ExitCode == 0 ? "Refreshed DNS resolver cache." : "DNS flush skipped (" + Clip(o.Text, 80) + ").");
            }
            // Status is read again, not taken from r, because the connector may have started or
            // stopped since the check ran.
            var st = ConnectorOps.GetStatus();
            // The lock file is removed only while the connector is not running and not in sandbox
            // mode. A failed delete adds no log line.
            if (!st.Running && File.Exists(Path.Combine(AppPaths.RoamingRoot, "connector.lock")) && !AppPaths.IsSandbox)
            {
                try { File.Delete(Path.Combine(AppPaths.RoamingRoot, "connector.lock")); log.Add("Cleared stale connector lock file."); }
                catch { }
            }
            // The start is attempted only for an installed, stopped connector, outside sandbox
            // mode and when AppInfo.IsAdmin is false.
            if (st.Installed && !st.Running && !AppPaths.IsSandbox && !AppInfo.IsAdmin)
            {
                string err = ConnectorOps.Start();
                // ConnectorOps.Start returns null on success, or otherwise an error text that is
                // logged as given.
                log.Add(err == null ? "Started Dream Connector." : "Connector start: " + err);
            }
            return log;
        }
    }
}
