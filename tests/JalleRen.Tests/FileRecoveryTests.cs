/*
 * Drives the recovery parsers and the copy step with hand-built inputs: recycle bin info records
 * of both versions, shadow copy listing text, NTFS data runs and deleted MFT records. It then
 * checks header rating, name filters, destination safety and unique naming. RecycleInfo and
 * MftRecord build the binary layouts byte by byte so each parser can be tested without a real
 * disk. The recovery test mixes an MFT record with resident data and recycle bin copies to show
 * that one failure does not stop the others.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Belrerex.SupportTool.Core;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class FileRecoveryTests : SandboxTest
    {
        /// <summary>
        /// Writes the version, size 1234 and deletion time as 64-bit values, then the path as
        /// UTF-16 with a terminator. Version 2 puts the character count, terminator included,
        /// before the path; version 1 pads the path to a fixed 520 bytes.
        /// </summary>
        static byte[] RecycleInfo(long version, string path)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(version);
            w.Write(1234L);
            w.Write(new DateTime(2024, 3, 1, 10, 0, 0, DateTimeKind.Utc).ToFileTimeUtc());
            if (version == 2) w.Write(path.Length + 1);
            w.Write(Encoding.Unicode.GetBytes(path + "\0"));
            if (version == 1) w.Write(new byte[520 - (path.Length + 1) * 2]);
            return ms.ToArray();
        }

        [Fact]
        public void RecycleBinInfoFilesOfBothVersionsParse()
        {
            foreach (long v in new[] { 1L, 2L })
            {
                Assert.True(FileRecovery.ParseRecycleBinInfo(RecycleInfo(v, @"C:\Users\ca\Desktop\GST.xlsx"), out long size, out DateTime? deleted, out string path));
                Assert.Equal(1234, size);
                Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0, DateTimeKind.Utc), deleted.Value.ToUniversalTime());
                Assert.Equal(@"C:\Users\ca\Desktop\GST.xlsx", path);
            }
            // Version 3 and a 10-byte buffer too short for the header are both rejected.
            Assert.False(FileRecovery.ParseRecycleBinInfo(RecycleInfo(3, "x"), out _, out _, out _));
            Assert.False(FileRecovery.ParseRecycleBinInfo(new byte[10], out _, out _, out _));
        }

        [Fact]
        public void VssListingGivesOneShadowPerVolume()
        {
            // Two shadow sets, the second without a Shadow Copy ID line, show that each set still
            // yields one entry, taken from its volume and device lines.
            string text = string.Join("\r\n",
                "Contents of shadow copy set ID: {1}",
                "   Contained 1 shadow copies at creation time: 05-01-2024 10:00:00",
                "      Shadow Copy ID: {a}",
                @"         Original Volume: (C:)\\?\Volume{c}\",
                @"         Shadow Copy Volume: \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy3",
                "Contents of shadow copy set ID: {2}",
                "   Contained 1 shadow copies at creation time: 06-01-2024 11:00:00",
                @"         Original Volume: (D:)\\?\Volume{d}\",
                @"         Shadow Copy Volume: \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy4");
            var list = FileRecovery.ParseVssListOutput(text);
            Assert.Equal(2, list.Count);
            Assert.Equal("C:", list[0].OriginalVolume);
            Assert.Equal("05-01-2024 10:00:00", list[0].CreationTime);
            Assert.Equal(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy4", list[1].DeviceObject);
            // The no-items message parses to an empty list.
            Assert.Empty(FileRecovery.ParseVssListOutput("No items found that satisfy the query."));
        }

        [Fact]
        public void DataRunsDecodeSparseAndBackwardRuns()
        {
            byte[] buf = { 0x21, 0x10, 0x00, 0x10, 0x01, 0x05, 0x11, 0x08, 0xF0, 0x00 };
            // Expected runs: 16 clusters at 4096; a sparse run of 5, marked by offset -1, that
            // does not move the running position; then 8 clusters at 4080, reached by a negative
            // offset relative to 4096.
            var runs = FileRecovery.DecodeDataRuns(buf, 0, buf.Length);
            Assert.Equal(new[] { 4096L, -1L, 4080L }, runs.Select(r => r.ClusterOffset));
            Assert.Equal(new[] { 16L, 5L, 8L }, runs.Select(r => r.ClusterCount));
        }

        /// <summary>A deleted 1 KB MFT record as it lies on disk, with the update sequence in place.</summary>
        static byte[] MftRecord(string name, byte[] data)
        {
            var rec = new byte[1024];
            // Header: FILE signature, an update sequence array at offset 48 with 3 entries (the
            // sequence value plus one per 512-byte sector), and the first attribute at offset 56.
            Encoding.ASCII.GetBytes("FILE").CopyTo(rec, 0);
            BitConverter.GetBytes((ushort)48).CopyTo(rec, 4);
            BitConverter.GetBytes((ushort)3).CopyTo(rec, 6);
            BitConverter.GetBytes((ushort)56).CopyTo(rec, 20);
            int a = 56;
            // Resident FILE_NAME attribute (type 0x30): a 24-byte header, 66 fixed bytes before
            // the name, then the UTF-16 name, rounded up to 8. For a.txt that is 24 + 66 + 10 =
            // 100, stored as 104.
            int nameAttr = (24 + 66 + name.Length * 2 + 7) / 8 * 8;
            BitConverter.GetBytes(0x30u).CopyTo(rec, a);
            BitConverter.GetBytes(nameAttr).CopyTo(rec, a + 4);
            BitConverter.GetBytes(66 + name.Length * 2).CopyTo(rec, a + 16);
            BitConverter.GetBytes((ushort)24).CopyTo(rec, a + 20);
            // The time sits 16 bytes into the FILE_NAME body; byte 64 holds the name length in
            // characters and byte 65 the namespace.
            BitConverter.GetBytes(new DateTime(2024, 4, 2, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc()).CopyTo(rec, a + 24 + 16);
            rec[a + 24 + 64] = (byte)name.Length;
            rec[a + 24 + 65] = 1;
            Encoding.Unicode.GetBytes(name).CopyTo(rec, a + 24 + 66);
            a += nameAttr;
            // Resident DATA attribute (type 0x80), sized the same way: 7 data bytes give 24 + 7 =
            // 31, rounded to 32. It is followed by the 0xFFFFFFFF end marker.
            int dataAttr = (24 + data.Length + 7) / 8 * 8;
            BitConverter.GetBytes(0x80u).CopyTo(rec, a);
            BitConverter.GetBytes(dataAttr).CopyTo(rec, a + 4);
            BitConverter.GetBytes(data.Length).CopyTo(rec, a + 16);
            BitConverter.GetBytes((ushort)24).CopyTo(rec, a + 20);
            data.CopyTo(rec, a + 24);
            BitConverter.GetBytes(0xFFFFFFFFu).CopyTo(rec, a + dataAttr);
            // Update sequence 0xABCD at the end of both sectors; the saved originals are 0x1122 and 0x3344.
            rec[48] = 0xAB; rec[49] = 0xCD; rec[50] = 0x11; rec[51] = 0x22; rec[52] = 0x33; rec[53] = 0x44;
            rec[510] = rec[1022] = 0xAB; rec[511] = rec[1023] = 0xCD;
            return rec;
        }

        [Fact]
        public void UpdateSequenceFixupRestoresSectorsAndRefusesATornRecord()
        {
            var rec = MftRecord("a.txt", new byte[] { 1 });
            // Fixup checks that both sector ends hold the sequence value, then puts the saved
            // original bytes back.
            Assert.True(FileRecovery.ApplyUsaFixup(rec, 0, 1024));
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, new[] { rec[510], rec[511], rec[1022], rec[1023] });

            var torn = MftRecord("a.txt", new byte[] { 1 });
            // Breaking the second sector's tail makes the record torn, so fixup fails and the
            // parser returns null instead of reading the record.
            torn[1022] = 0;
            Assert.False(FileRecovery.ApplyUsaFixup(torn, 0, 1024));
            Assert.Null(FileRecovery.ParseDeletedMftRecord(torn, 0, 1024, 7, 4096, @"\\.\C:", "C:"));
        }

        [Fact]
        public void ADeletedRecordWithResidentDataIsRecoveredWithARecycleBinItem()
        {
            // The data is resident, so it is read straight from the record: the chance is High and
            // the size is its 7 bytes.
            var found = FileRecovery.ParseDeletedMftRecord(MftRecord("ledger.csv", Encoding.ASCII.GetBytes("a,b\n1,2")), 0, 1024, 7, 4096, @"\\.\C:", "C:");
            Assert.Equal("ledger.csv", found.Name);
            Assert.Equal("High", found.Chance);
            Assert.Equal(7, found.SizeBytes);
            Assert.Equal(new DateTime(2024, 4, 2, 0, 0, 0, DateTimeKind.Utc), found.Timestamp.Value.ToUniversalTime());

            string binCopy = Sandbox.Write(Path.Combine(Sandbox.Folder("bin"), "$RAB12.pdf"), "%PDF-1.4");
            var fromBin = new RecoverableFile { Layer = "Recycle Bin", Name = "bill.pdf", SourcePath = binCopy, SizeBytes = 8 };
            // The path points at a file that does not exist, to force exactly one failure.
            var gone = new RecoverableFile { Layer = "Recycle Bin", Name = "gone.pdf", SourcePath = binCopy + ".missing" };
            found.Selected = fromBin.Selected = gone.Selected = true;

            string dest = Path.Combine(Sandbox.Folder("dest"), "Recovered");
            RecoveryResult res = FileRecovery.RecoverFiles(new[] { found, fromBin, gone }, dest, null, CancellationToken.None);

            // Two items succeed and one fails; the bytes are 7 from the record plus 8 from the bin
            // copy, 15 in all.
            Assert.Equal(2, res.Recovered);
            Assert.Equal(1, res.Failed);
            Assert.Equal(15, res.BytesRecovered);
            Assert.Equal("a,b\n1,2", File.ReadAllText(Path.Combine(dest, "ledger.csv")));
            Assert.Equal("%PDF-1.4", File.ReadAllText(Path.Combine(dest, "bill.pdf")));
            Assert.Equal("Recovered -> bill.pdf", fromBin.State);
            // A recovered item is unticked, while a failed one stays ticked and carries the error
            // in State.
            Assert.False(found.Selected);
            Assert.True(gone.Selected);
            Assert.StartsWith("Could not recover:", gone.State);
        }

        [Fact]
        public void DeletedMftRecordsOfLiveFilesDirectoriesAndMetafilesAreSkipped()
        {
            var live = MftRecord("a.txt", new byte[] { 1 });
            // Byte 22 holds the record flags; setting the in-use bit marks a live file, which is
            // not a deleted file to recover.
            live[22] = 1;
            Assert.Null(FileRecovery.ParseDeletedMftRecord(live, 0, 1024, 1, 4096, "v", "C:"));
            // A name starting with $ is a filesystem metafile and is skipped as well.
            Assert.Null(FileRecovery.ParseDeletedMftRecord(MftRecord("$LogFile", new byte[] { 1 }), 0, 1024, 1, 4096, "v", "C:"));
        }

        [Fact]
        public void HeaderMagicRatesTheFirstCluster()
        {
            // A first cluster that matches the extension's signature rates High, mismatched
            // content rates Medium, and an all-zero cluster rates Low with a note that it was
            // zeroed.
            FileRecovery.CheckHeaderMagic("a.pdf", Encoding.ASCII.GetBytes("%PDF-1.7"), out string chance, out _);
            Assert.Equal("High", chance);
            FileRecovery.CheckHeaderMagic("a.pdf", Encoding.ASCII.GetBytes("garbage"), out chance, out _);
            Assert.Equal("Medium", chance);
            FileRecovery.CheckHeaderMagic("a.xlsx", new byte[4096], out chance, out string detail);
            Assert.Equal("Low", chance);
            Assert.Contains("zeroed", detail);
        }

        [Fact]
        public void FiltersMatchCategoryAndQuery()
        {
            // Matching ignores case and trims the query. A null category matches nothing, All
            // Files matches any non-empty name, and the numbered company file falls in the
            // accounting category.
            Assert.True(FileRecovery.MatchesFilter("Sales_2023.XLSX", "Excel & CSV", " sales "));
            Assert.False(FileRecovery.MatchesFilter("Sales_2023.xlsx", "Excel & CSV", "purchase"));
            Assert.False(FileRecovery.MatchesFilter("setup.exe", null, null));
            Assert.True(FileRecovery.MatchesFilter("setup.exe", "All Files", null));
            Assert.True(FileRecovery.MatchesFilter("Company.900", "Tally & Accounting", ""));
            Assert.False(FileRecovery.MatchesFilter("", "All Files", null));
        }

        [Fact]
        public void DestinationsAreSafeAndNamesNeverClash()
        {
            // An empty path, the filesystem root and the program's own home are all refused.
            Assert.False(FileRecovery.IsSafeRecoveryDestination("", out _));
            Assert.False(FileRecovery.IsSafeRecoveryDestination("/", out _));
            Assert.False(FileRecovery.IsSafeRecoveryDestination(AppPaths.AppHome, out string refusal));
            Assert.Contains("Belrerex program folders", refusal);

            string dest = Sandbox.Folder("unique");
            Assert.True(FileRecovery.IsSafeRecoveryDestination(dest, out _));
            File.WriteAllText(Path.Combine(dest, "a.xlsx"), "");
            // An existing name gets a counter before the extension. Path parts are stripped so the
            // file stays inside dest, and a null name falls back to recovered_file.
            Assert.Equal(Path.Combine(dest, "a (1).xlsx"), FileRecovery.UniqueDestPath(dest, "a.xlsx"));
            Assert.Equal(Path.Combine(dest, "evil.txt"), FileRecovery.UniqueDestPath(dest, "../../evil.txt"));
            Assert.Equal(Path.Combine(dest, "recovered_file"), FileRecovery.UniqueDestPath(dest, null));
        }
    }
}
