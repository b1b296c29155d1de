/*
 * Runs the health checker, its safe auto-fix and the bundle upload against scripted loopback
 * servers and connector folders in the sandbox. Run fills one check per area, an overall level and
 * a verdict, then writes a report plus a zip bundle whose log tail is redacted. Send posts that
 * bundle with the agent's sign-in headers. The fix test puts a scripted ipconfig first on PATH to
 * control the DNS flush outcome, and uses the fake-running variable to show the lock file is kept
 * while the connector runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Belrerex.SupportTool.Core;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class HealthTests : SandboxTest
    {
        [Fact]
        public void ConnectionCheckJudgesThePairedConnectorAndWritesReportAndBundle()
        {
            // Only the version endpoint returns data; the server reports 2.0.0, newer than the
            // 1.5.0 recorded in the freshness file.
            using (var server = new LoopbackServer(r => LoopbackServer.Answer(200, r.Path == "/api/connector/version" ? "{\"version\":\"2.0.0\"}" : "{}")))
            {
                Sandbox.Connector(
                    "config.json", "{\"dream_url\":\"" + server.Url + "\",\"device_id\":\"dev-1\",\"firm_id\":\"firm-1\",\"node_label\":\"Front desk\"}",
                    "identity.json", "{\"agent_id\":\"a-1\",\"agent_token\":\"tok-secret\"}",
                    "connector_freshness.json", "{\"connector_version\":\"1.5.0\"}",
                    "connector.log", "2026-01-01 10:00:00 INFO login token=abc123 ok\n");
                HealthResult r = null;
                // Marking the connector as running keeps the Connector check from failing, so the
                // version gap is the only issue left.
                Sandbox.WithEnv("BELREREX_FAKE_RUNNING", "1", () => r = HealthRunner.Run(null));

                Func<string, string> status = area => r.Checks.First(c => c.Area == area).Status;
                Assert.Equal("OK", status("Pairing"));
                Assert.Equal("OK", status("Server"));
                Assert.Equal("OK", status("Clock"));
                Assert.Equal("WARN", status("Version"));
                Assert.Equal("Support will fix", r.Checks.First(c => c.Area == "Version").OwnerText);
                // A version lag alone is a WARN that support owns, so the overall level is WARN
                // and the verdict tells the user that no action is needed.
                Assert.Equal("WARN", r.Level);
                Assert.Equal("Working. There is a technical note for support; nothing for you to do.", r.Verdict);

                Assert.Contains("VERDICT   : " + r.Verdict, File.ReadAllText(r.ReportPath));
                using (var zip = ZipFile.OpenRead(r.BundlePath))
                {
                    Assert.NotNull(zip.GetEntry(Path.GetFileName(r.ReportPath)));
                    Assert.NotNull(zip.GetEntry("config.json"));
                    // The bundled log tail must have the token value masked.
                    string log = new StreamReader(zip.GetEntry("tail_connector.log").Open()).ReadToEnd();
                    Assert.Contains("token=***", log);
                    Assert.DoesNotContain("abc123", log);
                }
            }
        }

        [Fact]
        public void AStoppedUnsignedConnectorAServerErrorAndLoggedErrorsAreReported()
        {
            using (var server = new LoopbackServer(r => LoopbackServer.Answer(500, "{}")))
            {
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // An empty identity means no pairing credentials, so Pairing fails. The log holds
                // one sign-in error and five queue-full errors stamped now.
                Sandbox.Connector(
                    "config.json", "{\"dream_url\":\"" + server.Url + "\",\"device_id\":\"dev-1\",\"firm_id\":\"firm-1\"}",
                    "identity.json", "{}",
                    "connector.log", now + " ERROR 401 Unauthorized\n" + string.Concat(Enumerable.Repeat(now + " ERROR upload queue full\n", 5)),
                    // The supervisor's log comes later in the scan but holds an older hit.
                    "connector-supervisor.log", DateTime.Now.AddDays(-5).ToString("yyyy-MM-dd HH:mm:ss") + " ERROR 401 Unauthorized\n");
                // Without the fake-running variable the connector counts as stopped, which gives
                // the Connector FAIL; the 500 answer gives a Server WARN.
                HealthResult r = HealthRunner.Run(null);

                Func<string, string> status = area => r.Checks.First(c => c.Area == area).Status;
                Assert.Equal("FAIL", status("Pairing"));
                Assert.Equal("FAIL", status("Connector"));
                Assert.Equal("WARN", status("Server"));
                var logged = r.Checks.Where(c => c.Area == "Activity log" && c.Status == "WARN").ToList();
                Assert.Contains(logged, c => c.Detail.Contains("sign-in"));
                Assert.Contains(logged, c => c.Detail.Contains("upload queue full"));
                // Any FAIL makes the overall level FAIL.
                Assert.Equal("FAIL", r.Level);
            }
        }

        [Fact]
        public void FixSafeProblemsClearsAStaleLockOnlyWhileTheConnectorIsStoppedAndReportsTheDnsAnswer()
        {
            // The only input is an Internet FAIL check, and both runs below attempt the DNS flush.
            var failed = new HealthResult();
            failed.Checks.Add(new Check { Area = "Internet", Status = "FAIL" });
            // ipconfig here is a script that gives the answer the test writes into it.
            string bin = Sandbox.Folder("bin"), ipconfig = Path.Combine(bin, "ipconfig.exe");
            Func<string, List<string>> fix = answer =>
            {
                // The script is rewritten and made executable before each run, so each call sees
                // only its own answer.
                File.WriteAllText(ipconfig, "#!/bin/sh\n" + answer + "\n");
                Process.Start("chmod", "+x \"" + ipconfig + "\"").WaitForExit();
                return HealthRunner.AutoFixSafe(failed, CancellationToken.None);
            };
            Sandbox.Outside(() => Sandbox.WithEnv("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"), () =>
            {
                Sandbox.Connector("config.json", "{}");
                string lockFile = Sandbox.Write(Path.Combine(AppPaths.RoamingRoot, "connector.lock"), "");
                List<string> log = null;
                // While the connector runs, the lock file stays. The flush exits 1, so the log
                // reports it as skipped and quotes the script's output.
                Sandbox.WithEnv("BELREREX_FAKE_RUNNING", "1", () => log = fix("echo Could not flush the DNS Resolver Cache; exit 1"));
                Assert.True(File.Exists(lockFile));
                Assert.Equal(new[] { "DNS flush skipped (Could not flush the DNS Resolver Cache)." }, log);

                // The connector is stopped now, so the lock is cleared, and the successful flush
                // is the first log entry.
                log = fix("echo Successfully flushed");
                Assert.False(File.Exists(lockFile));
                Assert.Equal("Refreshed DNS resolver cache.", log[0]);
                Assert.Contains("Cleared stale connector lock file.", log);
            }));
        }

        static HealthResult Bundle()
        {
            // A small file under the bundle name that Send is expected to upload as the multipart
            // filename.
            string zip = Path.Combine(Sandbox.Folder("bundle"), "belrerex_support_bundle_1.zip");
            File.WriteAllBytes(zip, new byte[] { 0x50, 0x4B, 5, 6 });
            return new HealthResult { BundlePath = zip, Verdict = "Working.", Fails = 0, Warns = 1 };
        }

        static void PairedWith(string url)
        {
            Sandbox.Connector(
                "config.json", "{\"dream_url\":\"" + url + "\",\"device_id\":\"dev-1\",\"firm_id\":\"f\"}",
                "identity.json", "{\"agent_id\":\"a-1\",\"agent_token\":\"tok-secret\"}");
        }

        [Fact]
        public void SendPostsTheBundleWithTheAgentsSignInAndReportsTheTicket()
        {
            string answer = "{\"bundle_id\":\"3f9a1c2e-0000\",\"ticket_id\":\"T-77\"}";
            using (var server = new LoopbackServer(r => LoopbackServer.Answer(200, answer)))
            {
                PairedWith(server.Url);
                SendResult sent = HealthRunner.Send(Bundle());
                Assert.True(sent.Ok);
                Assert.Equal("T-77", sent.TicketId);
                // There must be exactly one request, the bundle post. It carries the agent id and
                // token from identity.json as headers, and device_id from config.json as a
                // multipart field.
                var req = server.Requests.Single();
                Assert.Equal("/api/support/diagnostic-bundle", req.Path);
                Assert.Equal("a-1", req.Headers["X-Agent-Id"]);
                Assert.Equal("tok-secret", req.Headers["X-Dream-Agent-Token"]);
                string body = System.Text.Encoding.UTF8.GetString(req.Body);
                Assert.Contains("filename=belrerex_support_bundle_1.zip", body);
                Assert.Contains("name=device_id", body);
                Assert.Contains("dev-1", body);

                // Without a ticket id the ticket is made from the bundle id.
                answer = "{\"bundle_id\":\"3f9a1c2e-0000\"}";
                // The fallback ticket is SUP- plus the bundle id's first six characters in upper
                // case: 3f9a1c becomes 3F9A1C.
                Assert.Equal("SUP-3F9A1C", HealthRunner.Send(Bundle()).TicketId);
            }
        }

        [Fact]
        public void SendRefusesWithoutSignInOverPlainHttpAndWhenTheServerRejects()
        {
            using (var server = new LoopbackServer(r => LoopbackServer.Answer(401, "{}")))
            {
                Sandbox.Connector("config.json", "{\"dream_url\":\"" + server.Url + "\"}");
                // With a config but no identity, Send stops before making any request.
                Assert.Contains("not signed in", HealthRunner.Send(Bundle()).Message);

                PairedWith(server.Url);
                // An http support URL taken from the environment is refused, and the assertion
                // after it shows neither refusal reached the server.
                Sandbox.WithEnv("BELREREX_SUPPORT_URL", "http://support.invalid", () =>
                    Assert.Contains("not secure (https)", HealthRunner.Send(Bundle()).Message));
                Assert.Empty(server.Requests);

                // With sign-in present, the server's 401 answer is reported as the server not
                // accepting this computer's sign-in.
                SendResult refused = HealthRunner.Send(Bundle());
                Assert.False(refused.Ok);
                Assert.Contains("did not accept this computer's sign-in", refused.Message);
            }
        }
    }
}
