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
            Sandbox.Connector("config.json", "{\"dream_url\":\"" + url + "\"}", "connector_freshness.json", "{\"connector_version\":\"2.0.0\"}");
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
                Assert.Equal(new[] { "support_tool", "dream_connector", "remote_help" }, apps.Select(a => a.Key));

                var tool = apps[0];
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
            string listing = "{\"apps\":[{\"key\":\"support_tool\",\"version\":\"" + AppInfo.Version + ".0\"}," +
                             "{\"key\":\"dream_connector\",\"version\":\"3.1.0\"}]}";
            using (var server = new LoopbackServer(r => LoopbackServer.Answer(200, listing)))
            {
                PairedWith(server.Url);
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
            var payload = new string('z', 500000);
            using (var server = new LoopbackServer(r => LoopbackServer.Answer(200, r.Path == "/api/speedtest" ? payload : "{}")))
            {
                PairedWith(server.Url);
                CallReadinessResult r = DreamSuite.RunCallReadiness(CancellationToken.None);
                Assert.Equal(6, server.Requests.Count(q => q.Path == "/api/health"));
                Assert.Single(server.Requests, q => q.Path == "/api/speedtest");
                Assert.True(r.AvgLatencyMs > 0 && r.SpeedMbps > 0);
                Assert.Contains(r.NetworkRating, new[] { "Excellent", "Good", "Fair", "Poor" });
                Assert.False(string.IsNullOrEmpty(r.Summary));
            }
            PairedWith("http://127.0.0.1:" + LoopbackServer.FreePort());
            Assert.Equal("Offline", DreamSuite.RunCallReadiness(CancellationToken.None).NetworkRating);
        }

        [Fact]
        public void TheRatingFollowsTheWorstFigure()
        {
            Assert.Equal("Excellent", DreamSuite.Rate(40, 5, 20));
            Assert.Equal("Good", DreamSuite.Rate(40, 5, 3));
            Assert.Equal("Fair", DreamSuite.Rate(200, 5, 20));
            Assert.Equal("Poor", DreamSuite.Rate(40, 100, 20));
            Assert.Equal("Poor", DreamSuite.Rate(40, 5, 0.5));
        }
    }
}
