using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Belrerex.SupportTool.Core;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class HealthTests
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
    }
}
