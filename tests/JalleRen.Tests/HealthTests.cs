using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Belrerex.SupportTool.Core;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class HealthTests : SandboxTest
    {
        [Fact]
        public void ConnectionCheckJudgesThePairedConnectorAndWritesReportAndBundle()
        {
            using (var server = new LoopbackServer(r => LoopbackServer.Answer(200, r.Path == "/api/connector/version" ? "{\"version\":\"2.0.0\"}" : "{}")))
            {
                Sandbox.Connector(
                    "config.json", "{\"dream_url\":\"" + server.Url + "\",\"device_id\":\"dev-1\",\"firm_id\":\"firm-1\",\"node_label\":\"Front desk\"}",
                    "identity.json", "{\"agent_id\":\"a-1\",\"agent_token\":\"tok-secret\"}",
                    "connector_freshness.json", "{\"connector_version\":\"1.5.0\"}",
                    "connector.log", "2026-01-01 10:00:00 INFO login token=abc123 ok\n");
                HealthResult r = null;
                Sandbox.WithEnv("BELREREX_FAKE_RUNNING", "1", () => r = HealthRunner.Run(null));

                Func<string, string> status = area => r.Checks.First(c => c.Area == area).Status;
                Assert.Equal("OK", status("Pairing"));
                Assert.Equal("OK", status("Server"));
                Assert.Equal("OK", status("Clock"));
                Assert.Equal("WARN", status("Version"));
                Assert.Equal("Support will fix", r.Checks.First(c => c.Area == "Version").OwnerText);
                Assert.Equal("WARN", r.Level);
                Assert.Equal("Working. There is a technical note for support; nothing for you to do.", r.Verdict);

                Assert.Contains("VERDICT   : " + r.Verdict, File.ReadAllText(r.ReportPath));
                using (var zip = ZipFile.OpenRead(r.BundlePath))
                {
                    Assert.NotNull(zip.GetEntry(Path.GetFileName(r.ReportPath)));
                    Assert.NotNull(zip.GetEntry("config.json"));
                    string log = new StreamReader(zip.GetEntry("tail_connector.log").Open()).ReadToEnd();
                    Assert.Contains("token=***", log);
                    Assert.DoesNotContain("abc123", log);
                }
            }
        }

        static HealthResult Bundle()
        {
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
                Assert.Equal("SUP-3F9A1C", HealthRunner.Send(Bundle()).TicketId);
            }
        }

        [Fact]
        public void SendRefusesWithoutSignInOverPlainHttpAndWhenTheServerRejects()
        {
            using (var server = new LoopbackServer(r => LoopbackServer.Answer(401, "{}")))
            {
                Sandbox.Connector("config.json", "{\"dream_url\":\"" + server.Url + "\"}");
                Assert.Contains("not signed in", HealthRunner.Send(Bundle()).Message);

                PairedWith(server.Url);
                Sandbox.WithEnv("BELREREX_SUPPORT_URL", "http://support.example.com", () =>
                    Assert.Contains("not secure (https)", HealthRunner.Send(Bundle()).Message));
                Assert.Empty(server.Requests);

                SendResult refused = HealthRunner.Send(Bundle());
                Assert.False(refused.Ok);
                Assert.Contains("did not accept this computer's sign-in", refused.Message);
            }
        }
    }
}
