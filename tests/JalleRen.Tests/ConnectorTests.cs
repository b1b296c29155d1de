/*
 * Covers the connector data folder operations: reading status from its JSON files, backing up only
 * the data files to a zip, resetting the pairing, restoring it from the last backup, and the path
 * guard they share. The Installed helper lays out a paired folder with data, program and log
 * files, plus a lock file in the roaming root, so each test starts from the same state. Setting
 * the fake-running environment variable to 1 makes Reset refuse as if the connector were running.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Belrerex.SupportTool.Core;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class ConnectorTests : SandboxTest
    {
        static string Installed()
        {
            // Pairs of relative path and content. Config, identity, key, state queue, freshness
            // and health snapshot are the data a backup must keep; the program, its runtime folder
            // and the log must stay out of it.
            string root = Sandbox.Connector(
                "config.json", "{\"device_id\":\"dev-1\",\"firm_id\":\"firm-1\",\"node_label\":\"Front desk\"}",
                "identity.json", "{\"agent_id\":\"a-1\",\"agent_token\":\"t\"}",
                "master.key", "key-bytes",
                "state/queue.db", "rows",
                "connector_freshness.json", "{\"connector_version\":\"3.1.0\"}",
                "health_snapshot.json", "{\"active_company\":\"Sharma Traders\"}",
                "DreamConnector.exe", "program",
                "_internal/python.dll", "runtime",
                "connector.log", "log line");
            // Empty lock file in the roaming root, which Reset is later expected to remove.
            Sandbox.Write(Path.Combine(AppPaths.RoamingRoot, "connector.lock"), "");
            return root;
        }

        [Fact]
        public void StatusReadsPairingVersionAndCompany()
        {
            Installed();
            ConnectorStatus st = ConnectorOps.GetStatus();
            Assert.True(st.Installed && st.Paired && st.HasCredentials);
            // The lock file by itself does not make the connector count as running.
            Assert.False(st.Running);
            Assert.Equal("Front desk", st.NodeLabel);
            Assert.Equal("3.1.0", st.Version);
            Assert.Equal("Sharma Traders", st.ActiveCompany);
        }

        [Fact]
        public void BackupResetAndRestoreRoundTripThePairing()
        {
            string root = Installed();
            var pairedOn = new DateTime(2023, 11, 20, 8, 15, 0);
            // Stamping a known write time on identity.json lets the round trip prove that Restore
            // brings back the original time.
            File.SetLastWriteTime(Path.Combine(root, "identity.json"), pairedOn);
            string zip = ConnectorOps.Backup();
            using (var z = ZipFile.OpenRead(zip))
            {
                var names = z.Entries.Select(e => e.FullName).ToList();
                Assert.Contains("config.json", names);
                Assert.Contains("master.key", names);
                Assert.Contains("state/queue.db", names);
                Assert.DoesNotContain("DreamConnector.exe", names);
                Assert.DoesNotContain("connector.log", names);
                Assert.DoesNotContain(names, n => n.StartsWith("_internal"));
            }

            // Refused while the connector runs, and nothing is touched.
            Sandbox.WithEnv("BELREREX_FAKE_RUNNING", "1", () =>
                Assert.Throws<InvalidOperationException>(() => ConnectorOps.Reset()));
            Assert.True(File.Exists(Path.Combine(root, "identity.json")));

            // Reset deletes the pairing and state data but leaves the program and runtime files,
            // and it empties the roaming root, lock file included.
            ResetResult reset = ConnectorOps.Reset();
            Assert.Empty(reset.Failed);
            Assert.False(File.Exists(Path.Combine(root, "identity.json")));
            Assert.False(Directory.Exists(Path.Combine(root, "state")));
            Assert.True(File.Exists(Path.Combine(root, "DreamConnector.exe")));
            Assert.True(File.Exists(Path.Combine(root, "_internal", "python.dll")));
            Assert.Empty(Directory.GetFileSystemEntries(AppPaths.RoamingRoot));

            // LastBackup must find the zip made above, and Restore reads it back.
            Assert.Equal(zip, ConnectorOps.LastBackup());
            ConnectorOps.Restore(ConnectorOps.LastBackup());
            Assert.Equal("key-bytes", File.ReadAllText(Path.Combine(root, "master.key")));
            Assert.Equal("rows", File.ReadAllText(Path.Combine(root, "state", "queue.db")));
            Assert.True(ConnectorOps.GetStatus().Paired);
            Assert.Equal(pairedOn, File.GetLastWriteTime(Path.Combine(root, "identity.json")));
        }

        [Fact]
        public void ASecondBackupInTheSameSecondKeepsTheFirst()
        {
            Installed();
            while (DateTime.Now.Millisecond > 300) Thread.Sleep(10);
            // The wait above starts inside the first 300 ms of a second, so both Backup calls fall
            // in one clock second and would get the same name. The second call must throw
            // IOException instead of overwriting the first zip.
            string first = ConnectorOps.Backup();
            Assert.Throws<IOException>(() => ConnectorOps.Backup());
            Assert.True(File.Exists(first));
            Assert.Equal(first, ConnectorOps.LastBackup());
        }

        [Fact]
        public void BackupOfAFolderWithoutDataIsRefusedAndLeavesNoZip()
        {
            // A folder holding only the program and a log has nothing to back up, so Backup
            // refuses and leaves no zip for LastBackup to find.
            Sandbox.Connector("DreamConnector.exe", "program", "connector.log", "x");
            Assert.Throws<InvalidOperationException>(() => ConnectorOps.Backup());
            Assert.Null(ConnectorOps.LastBackup());
        }

        [Fact]
        public void RestoreRefusesABackupWithoutPairing()
        {
            Installed();
            // The zip is named like a backup but has no pairing file, so Restore must refuse
            // before it extracts anything into the data root.
            string zip = Path.Combine(Sandbox.Folder("zips"), "belrerex_identity_x.zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) z.CreateEntry("other.json");
            Assert.Throws<InvalidOperationException>(() => ConnectorOps.Restore(zip));
            Assert.False(File.Exists(Path.Combine(AppPaths.DataRoot, "other.json")));
        }

        [Fact]
        public void AssertSafePathRefusesAnythingButADeepDreamConnectorFolder()
        {
            // Empty input, an ordinary folder and a connector-named folder directly under the
            // filesystem root are all refused. The accepted case shows that a trailing separator
            // is trimmed and the data root itself is returned.
            Assert.Throws<InvalidOperationException>(() => ConnectorOps.AssertSafePath(""));
            Assert.Throws<InvalidOperationException>(() => ConnectorOps.AssertSafePath(Path.Combine(Sandbox.Root, "Documents")));
            Assert.Throws<InvalidOperationException>(() => ConnectorOps.AssertSafePath("/DreamConnector"));
            Assert.Equal(AppPaths.DataRoot, ConnectorOps.AssertSafePath(AppPaths.DataRoot + "/"));
        }
    }
}
