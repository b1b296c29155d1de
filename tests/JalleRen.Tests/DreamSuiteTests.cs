/*
 * Tests the suite's app list, download URL check and call-readiness measurement against a local
 * loopback HTTP server whose answers each test scripts. PairedWith writes a connector config
 * pointing at that server and places an installed connector program, so the scan finds both a
 * server and an installed version without outside network access. The rating test pins each
 * threshold by pushing one figure just across it while the other figures stay inside.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Belrerex.SupportTool.Core;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class DreamSuiteTests : SandboxTest
    {
        static void PairedWith(string url)
        {
            // The installed connector version, 2.0.0, comes from the freshness file; the listing
            // below offers 2.1.0.
            Sandbox.Connector("config.json", "{\"dream_url\":\"" + url + "\"}", "connector_freshness.json", "{\"connector_version\":\"2.0.0\"}");
            // The program is placed under the Programs folder beside the data root's parent, where
            // the app scan is expected to detect the installed connector.
            Sandbox.Write(Path.Combine(Path.GetDirectoryName(AppPaths.DataRoot), "Programs", "Dream Connector", "DreamConnector.exe"), "program");
        }

        [Fact]
        public void AppsAreListedWithUpdatesFromThePairedServersListing()
        {
            string listing = "{\"apps\":[{\"key\":\"support_tool\",\"version\":\"0.9.0\",\"url\":\"https://belrerex.example/apps/tool.exe\"}," +
                             "{\"key\":\"dream_connector\",\"version\":\"2.1.0\",\"url\":\"https://belrerex.example/apps/connector.exe\"}]}";
            using (var server = new LoopbackServer(r => LoopbackServer.Answer(r.Path == "/api/apps" ? 200 : 404, listing)))
            {
                PairedWith(server.Url);
                var apps = DreamSuite.ScanApps();
                // The order comes from the suite, not from the listing, and the third app appears
                // even though the server does not list it.
                Assert.Equal(new[] { "support_tool", "dream_connector", "remote_help" }, apps.Select(a => a.Key));

                var tool = apps[0];
                // The tool reports its own build version, and the listing's 0.9.0 does not make it
                // show an update.
                Assert.Equal(AppInfo.Version, tool.InstalledVersion);
                Assert.False(tool.IsUpdateAvailable);
                Assert.Equal("OK", tool.StatusLevel);

                var connector = apps[1];
                Assert.True(connector.Installed);
                Assert.Equal("2.0.0", connector.InstalledVersion);
                Assert.Equal("2.1.0", connector.LatestVersion);
                Assert.True(connector.IsUpdateAvailable);
                Assert.Equal("Update", connector.ActionLabel);
                Assert.Equal("https://belrerex.example/apps/connector.exe", connector.DownloadUrl);

                // Remote Help is not installed and not in the listing.
                var remote = apps[2];
                Assert.False(remote.Installed || remote.IsUpdateAvailable);
                Assert.Null(remote.LatestVersion);
                Assert.Equal("Install", remote.ActionLabel);
            }
        }

        [Fact]
        public void AnUnknownVersionIsNotUpToDateAndMissingPartsCountAsZero()
        {
            // The tool's listed version is its own version with an extra .0, which must compare as
            // equal because missing parts count as zero; for example, 1.2 against 1.2.0.
            string listing = "{\"apps\":[{\"key\":\"support_tool\",\"version\":\"" + AppInfo.Version + ".0\"}," +
                             "{\"key\":\"dream_connector\",\"version\":\"3.1.0\"}]}";
            using (var server = new LoopbackServer(r => LoopbackServer.Answer(200, listing)))
            {
                PairedWith(server.Url);
                // Without the freshness file the installed connector version is unknown, so even a
                // listed 3.1.0 yields no update, only a status saying it could not be checked.
                File.Delete(Path.Combine(AppPaths.DataRoot, "connector_freshness.json"));
                var apps = DreamSuite.ScanApps();
                Assert.False(apps[0].IsUpdateAvailable);
                Assert.StartsWith("Up to date", apps[0].StatusText);
                Assert.False(apps[1].IsUpdateAvailable);
                Assert.Contains("could not be checked", apps[1].StatusText);
            }
        }

        [Fact]
        public void WithTheServerDownTheInstalledAppsAreStillListed()
        {
            // FreePort gives a port nothing listens on, so the listing request fails, yet the
            // installed apps are still returned with no latest version.
            PairedWith("http://127.0.0.1:" + LoopbackServer.FreePort());
            var apps = DreamSuite.ScanApps();
            Assert.Equal(3, apps.Count);
            Assert.True(apps[1].Installed);
            Assert.All(apps, a => Assert.Null(a.LatestVersion));
            Assert.Contains("could not be checked", apps[1].StatusText);
        }

        [Fact]
        public void OnlyHttpsLinksOnTheProductsDomainsAreTrusted()
        {
            // Only https links on the product domains or their subdomains pass. Plain http, a
            // lookalike domain that merely starts with the trusted name, a domain sharing only a
            // suffix, and null are all refused.
            Assert.True(DreamSuite.IsTrustedUrl("https://belrerex.example/apps/x.exe"));
            Assert.True(DreamSuite.IsTrustedUrl("https://dl.syncdesk.example/x.exe"));
            Assert.False(DreamSuite.IsTrustedUrl("http://belrerex.example/apps/x.exe"));
            Assert.False(DreamSuite.IsTrustedUrl("https://belrerex.example.evil.test/x.exe"));
            Assert.False(DreamSuite.IsTrustedUrl("https://notbelrerex.example/x.exe"));
            Assert.False(DreamSuite.IsTrustedUrl(null));
        }

        [Fact]
        public void CallReadinessIsMeasuredAgainstThePairedServer()
        {
            // The 500000-byte body gives the speed test enough data to measure.
            var payload = new string('z', 500000);
            using (var server = new LoopbackServer(r => LoopbackServer.Answer(200, r.Path == "/api/speedtest" ? payload : "{}")))
            {
                PairedWith(server.Url);
                CallReadinessResult r = DreamSuite.RunCallReadiness(CancellationToken.None);
                // A readiness run makes six health requests for latency and jitter, and one speed
                // download.
                Assert.Equal(6, server.Requests.Count(q => q.Path == "/api/health"));
                Assert.Single(server.Requests, q => q.Path == "/api/speedtest");
                Assert.True(r.AvgLatencyMs > 0 && r.SpeedMbps > 0);
                // The stored rating must equal what Rate gives for the measured figures.
                Assert.Equal(DreamSuite.Rate(r.AvgLatencyMs, r.JitterMs, r.SpeedMbps), r.NetworkRating);
            }
            PairedWith("http://127.0.0.1:" + LoopbackServer.FreePort());
            // An unreachable server yields Offline rather than a rating based on figures.
            Assert.Equal("Offline", DreamSuite.RunCallReadiness(CancellationToken.None).NetworkRating);
        }

        [Fact]
        public void TheRatingFollowsTheWorstFigure()
        {
            // Each threshold, just inside and just outside.
            Assert.Equal("Excellent", DreamSuite.Rate(79, 19, 5));
            // Read together, the cases give these bands. Excellent needs latency under 80 ms,
            // jitter under 20 ms and at least 5 Mbps. Good needs under 150, under 40 and at least
            // 2. Fair needs under 300, under 80 and at least 1. Anything else is Poor, and a
            // single figure past its bound is enough to drop the rating.
            Assert.Equal("Good", DreamSuite.Rate(80, 19, 5));
            Assert.Equal("Good", DreamSuite.Rate(79, 20, 5));
            Assert.Equal("Good", DreamSuite.Rate(79, 19, 4.9));
            Assert.Equal("Good", DreamSuite.Rate(149, 39, 2));
            Assert.Equal("Fair", DreamSuite.Rate(150, 39, 2));
            Assert.Equal("Fair", DreamSuite.Rate(149, 40, 2));
            Assert.Equal("Fair", DreamSuite.Rate(149, 39, 1.9));
            Assert.Equal("Fair", DreamSuite.Rate(299, 79, 1));
            Assert.Equal("Poor", DreamSuite.Rate(300, 79, 1));
            Assert.Equal("Poor", DreamSuite.Rate(299, 80, 1));
            Assert.Equal("Poor", DreamSuite.Rate(299, 79, 0.9));
        }
    }
}
