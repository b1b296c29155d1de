/*
 * Tests how CaDoctor judges the Tally data folder, and its Tally checks, on top of the SandboxTest
 * base. The first two tests give AnalyzeTallyDataPath a path, a free-space value and a last-backup
 * time directly, then read each check's status by its area name. The port test opens a real
 * loopback listener, writes its port to tally_port.json inside Sandbox.Outside, and expects
 * RunTallyChecks to find and report that port. The last test shows that without Outside, the Tally
 * probing is skipped.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Belrerex.SupportTool.Core;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class CaDoctorTests : SandboxTest
    {
        static string StatusOf(System.Collections.Generic.List<CaCheck> checks, string area)
        {
            // Single throws when an area is missing or appears twice, so each lookup also asserts
            // there is exactly one check for that area.
            return checks.Single(c => c.Area == area).Status;
        }

        [Fact]
        public void FreeSpaceThresholds()
        {
            // The warning boundary is at 5.0: 4.9 warns and 5.0 passes. 0.5 fails, so the failure
            // cut-off lies somewhere between 0.5 and 4.9.
            Assert.Equal("FAIL", StatusOf(CaDoctor.AnalyzeTallyDataPath(null, 0.5, null), "Drive Headroom"));
            Assert.Equal("WARN", StatusOf(CaDoctor.AnalyzeTallyDataPath(null, 4.9, null), "Drive Headroom"));
            Assert.Equal("OK", StatusOf(CaDoctor.AnalyzeTallyDataPath(null, 5.0, null), "Drive Headroom"));
            // Without a data folder nothing else is judged.
            Assert.Single(CaDoctor.AnalyzeTallyDataPath(null, 50, null));
        }

        [Fact]
        public void CloudFoldersAndStaleBackupsWarn()
        {
            // A path under OneDrive gets the cloud warning, while a backup two days old passes.
            var cloud = CaDoctor.AnalyzeTallyDataPath(@"C:\Users\ca\OneDrive\Tally\Data", 50, DateTime.UtcNow.AddDays(-2));
            Assert.Equal("WARN", StatusOf(cloud, "Cloud Lock Risk"));
            Assert.Equal("OK", StatusOf(cloud, "Tally Backup"));

            // A backup 15 days old warns, so the age limit lies between 2 and 15 days. A null
            // backup time reports that no .TBK was found.
            var local = CaDoctor.AnalyzeTallyDataPath(@"D:\TallyData", 50, DateTime.UtcNow.AddDays(-15));
            Assert.Equal("OK", StatusOf(local, "Data Folder"));
            Assert.Equal("WARN", StatusOf(local, "Tally Backup"));
            Assert.Contains("No .TBK", CaDoctor.AnalyzeTallyDataPath(@"D:\TallyData", 50, null).Single(c => c.Area == "Tally Backup").Detail);
        }

        [Fact]
        public void TallyChecksFindThePortSavedByTheConnector()
        {
            // Port 0 lets the operating system pick a free port, so the test does not clash with a
            // port already in use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var rep = new CaDoctorReport();
                Sandbox.Outside(() =>
                {
                    Sandbox.Write(Path.Combine(AppPaths.DataRoot, "tally_port.json"), "{\"port\":" + port + "}");
                    CaDoctor.RunTallyChecks(rep);
                });
                Assert.Equal(port, rep.TallyPort);
                // The check keeps the area name Port 9000 even when another port is found; its
                // detail carries the real number.
                var portCheck = rep.Checks.Single(c => c.Area == "Port 9000");
                Assert.Equal("OK", portCheck.Status);
                Assert.Contains(port.ToString(), portCheck.Detail);
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void TheSandboxNeverProbesTally()
        {
            var rep = new CaDoctorReport();
            CaDoctor.RunTallyChecks(rep);
            // A port of 0 means nothing was read or probed, and the only check left carries the
            // skip notice.
            Assert.Equal(0, rep.TallyPort);
            Assert.Equal("Sandbox: Tally binary and port probing skipped.", rep.Checks.Single().Detail);
        }
    }
}
