/*
 * Tests TallyVault snapshots. CreateSnapshot zips the given source folders into a vault folder,
 * encrypts them when a passphrase is given, and prunes old snapshots down to a count.
 * ListSnapshots reads the snapshots back, RestoreSnapshot unpacks one into a folder, and
 * BackUpIfDue runs the daily backup using its Settings. Each test builds its sources with
 * TallyData, which gives fresh folders every call.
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
    public class TallyVaultTests : SandboxTest
    {
        /// <summary>
        /// Builds a Data folder holding one numbered company folder with three files, plus one
        /// loose executable. Every file in the numbered folder is kept whatever its extension,
        /// while dropped.exe must not be copied.
        /// </summary>
        static string TallyData()
        {
            string data = Path.Combine(Sandbox.Folder("Data"), "Data");
            Sandbox.Write(Path.Combine(data, "10000", "Company.900"), "ledger");
            Sandbox.Write(Path.Combine(data, "10000", "Tran.tsf"), "vouchers");
            Sandbox.Write(Path.Combine(data, "10000", "notes"), "numbered folder keeps all");
            Sandbox.Write(Path.Combine(data, "dropped.exe"), "not accounting");
            return data;
        }

        [Fact]
        public void SnapshotsHoldOnlyAccountingFilesAndAreListed()
        {
            string data = TallyData();
            string vault = Sandbox.Folder("vault");
            // The arguments are the sources, the vault folder, an empty passphrase for a plain
            // zip, and 30 as the number of snapshots kept.
            VaultRunResult run = TallyVault.CreateSnapshot(new[] { data }, vault, "", 30, null, CancellationToken.None);

            Assert.Equal(3, run.FilesCopied);
            // Ordinal order puts names beginning with a capital letter before notes.
            using (var z = ZipFile.OpenRead(run.Snapshot.FullPath))
                Assert.Equal(new[] { "Company.900", "Tran.tsf", "notes" }, z.Entries.Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal));
            var listed = TallyVault.ListSnapshots(vault).Single();
            Assert.Equal(run.Snapshot.FileName, listed.FileName);
            Assert.Equal(3, listed.FileCount);
            Assert.False(listed.Encrypted);
            // The listing carries the file count and the first 12 characters of the snapshot's
            // SHA-256.
            Assert.Equal(run.Sha256.Substring(0, 12), listed.Sha256Short);

            // Two sources named alike (TallyPrime\Data, Tally.ERP9\Data) keep a folder each.
            VaultRunResult twin = TallyVault.CreateSnapshot(new[] { data, TallyData() }, vault, "", 30, null, CancellationToken.None);
            // Both sources end in Data, so 3 + 3 = 6 distinct entry paths shows that neither
            // overwrote the other.
            using (var z = ZipFile.OpenRead(twin.Snapshot.FullPath))
                Assert.Equal(6, z.Entries.Select(e => e.FullName).Distinct().Count());
        }

        [Fact]
        public void EncryptedSnapshotsRefuseAWrongPassphrase()
        {
            string vault = Sandbox.Folder("vault");
            VaultRunResult run = TallyVault.CreateSnapshot(new[] { TallyData() }, vault, "correct horse", 30, null, CancellationToken.None);
            // A passphrase produces a .cxvault file whose first 8 ASCII bytes are CXVAULT1.
            Assert.True(run.Snapshot.Encrypted);
            Assert.EndsWith(".cxvault", run.Snapshot.FileName);
            Assert.Equal("CXVAULT1", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(run.Snapshot.FullPath), 0, 8));

            string dest = Sandbox.Folder("restore");
            var ex = Assert.Throws<InvalidOperationException>(() => TallyVault.RestoreSnapshot(run.Snapshot.FullPath, dest, "wrong", CancellationToken.None));
            Assert.Equal("Incorrect vault passphrase or corrupted backup.", ex.Message);
            // A wrong passphrase fails with that single message and writes nothing into dest. An
            // empty passphrase is refused as well.
            Assert.Empty(Directory.GetFileSystemEntries(dest));
            Assert.Throws<InvalidOperationException>(() => TallyVault.RestoreSnapshot(run.Snapshot.FullPath, dest, "", CancellationToken.None));
        }

        [Fact]
        public void OldSnapshotsArePrunedToTheLimit()
        {
            string data = TallyData(), vault = Sandbox.Folder("vault");
            // The limit is 2. The first snapshot is dated a day back so it is the oldest, and
            // after the third run it is removed together with its .meta.json sidecar, leaving two.
            string first = TallyVault.CreateSnapshot(new[] { data }, vault, "", 2, null, CancellationToken.None).Snapshot.FullPath;
            File.SetLastWriteTimeUtc(first, DateTime.UtcNow.AddDays(-1));
            TallyVault.CreateSnapshot(new[] { data }, vault, "", 2, null, CancellationToken.None);
            TallyVault.CreateSnapshot(new[] { data }, vault, "", 2, null, CancellationToken.None);

            Assert.Equal(2, TallyVault.ListSnapshots(vault).Count);
            Assert.False(File.Exists(first) || File.Exists(first + ".meta.json"));
        }

        [Fact]
        public void AVaultInsideTheSourceOrAnEmptySourceIsRefused()
        {
            string data = TallyData();
            // These are refused: a vault that is the source itself, a source with nothing to copy,
            // and a vault inside AppHome.
            Assert.Throws<InvalidOperationException>(() => TallyVault.CreateSnapshot(new[] { data }, data, "", 30, null, CancellationToken.None));
            Assert.Throws<InvalidOperationException>(() => TallyVault.CreateSnapshot(new[] { Sandbox.Folder("empty") }, Sandbox.Folder("vault"), "", 30, null, CancellationToken.None));
            Assert.Throws<InvalidOperationException>(() => TallyVault.CreateSnapshot(new[] { data }, AppPaths.AppHome, "", 30, null, CancellationToken.None));
        }

        [Fact]
        public void TheDailySnapshotRunsOnceADayWhenSwitchedOn()
        {
            string vault = Sandbox.Folder("daily"), cwd = Environment.CurrentDirectory;
            // BackUpIfDue reads its sources, vault folder and last day from Settings. Clearing
            // last_day makes today count as not yet done.
            Settings.Set("vault.sources", TallyData());
            Settings.Set("vault.dir", vault);
            Settings.Set("vault.last_day", null);
            // The finally block switches the daily backup off and restores the working directory,
            // both process-wide, even if an assertion fails.
            try
            {
                Settings.Set("vault.daily", false);
                // Switched off, BackUpIfDue returns null. Switched on, it makes one snapshot and
                // stores today's local date as yyyyMMdd, so a second call on the same day returns
                // null.
                Assert.Null(TallyVault.BackUpIfDue());
                Settings.Set("vault.daily", true);
                Assert.NotNull(TallyVault.BackUpIfDue());
                Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), Settings.GetString("vault.last_day"));
                Assert.Null(TallyVault.BackUpIfDue());
                Assert.Single(TallyVault.ListSnapshots(vault));

                // A first run saves no sources: the daily run finds Tally's data folder as the vault page does.
                Settings.Set("vault.sources", "");
                Settings.Set("vault.last_day", null);
                // With no saved sources, the working directory moves into the sandbox so the
                // relative file written next is created there. Outside then runs the backup away
                // from the sandbox paths.
                Environment.CurrentDirectory = Sandbox.Folder("drive");
                File.WriteAllText(@"C:\TallyPrime\tally.ini", "Data = " + TallyData());   // on Linux, a file of that name here
                Sandbox.Outside(() => Assert.NotNull(TallyVault.BackUpIfDue()));
                Assert.Equal(2, TallyVault.ListSnapshots(vault).Count);
            }
            finally { Settings.Set("vault.daily", false); Environment.CurrentDirectory = cwd; }
        }
    }
}
