/*
 * Checks the disk scanner's folder breakdown, largest-file list, duplicate finder and recycle call
 * against small trees written into the sandbox. The sizes are chosen so each expected order and
 * percentage can be worked out by hand, and the duplicate test separates files that agree on size,
 * head and tail but not on every byte.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Belrerex.SupportTool.Core;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class DiskTests : SandboxTest
    {
        [Fact]
        public void ChildrenSizesFoldersWithEverythingUnderThemBiggestFirst()
        {
            string dir = Sandbox.Folder("space");
            Sandbox.Write(Path.Combine(dir, "Photos", "a.jpg"), new string('a', 4000));
            Sandbox.Write(Path.Combine(dir, "Photos", "2024", "b.jpg"), new string('b', 2000));
            Sandbox.Write(Path.Combine(dir, "Bills", "c.pdf"), new string('c', 1000));
            Sandbox.Write(Path.Combine(dir, "big.zip"), new string('d', 3000));

            // Photos totals 4000 + 2000 = 6000 including its nested folder, ahead of big.zip at
            // 3000 and Bills at 1000. Out of 10000 bytes that is 60%, and the largest row gets the
            // full bar of 100.
            var rows = DiskScan.Children(dir, CancellationToken.None, null);
            Assert.Equal(new[] { "Photos", "big.zip", "Bills" }, rows.Select(r => r.Name));
            Assert.Equal(6000, rows[0].Bytes);
            Assert.Equal(100, rows[0].Bar);
            // The expected share is formatted with the current culture, so the decimal separator
            // matches whatever the scanner produces.
            Assert.Equal((60.0).ToString("0.#") + "% of this folder", rows[0].Share);
            Assert.True(rows[0].CanOpen);
        }

        [Fact]
        public void LargestListsBigFilesAndSkipsSoftwareDataFolders()
        {
            string dir = Sandbox.Folder("largest");
            Sandbox.Write(Path.Combine(dir, "one.bin"), new string('a', 5000));
            Sandbox.Write(Path.Combine(dir, "two.bin"), new string('b', 7000));
            Sandbox.Write(Path.Combine(dir, "small.bin"), new string('c', 10));
            Sandbox.Write(Path.Combine(dir, "TallyPrime", "huge.bin"), new string('d', 9000));
            Sandbox.Write(Path.Combine(dir, "books", "Company.900"), "x");
            Sandbox.Write(Path.Combine(dir, "books", "beside-data.bin"), new string('e', 8000));

            // With a 1000-byte minimum, small.bin is dropped. Neither huge.bin nor beside-data.bin
            // may appear: the first lies in an accounting program's folder, and the second sits in
            // a folder that holds a company data file, so the whole folder is skipped, not just
            // that file.
            var big = DiskScan.Largest(new[] { dir }, 1000, 10, CancellationToken.None, null);
            Assert.Equal(new[] { "two.bin", "one.bin" }, big.Select(f => f.Name));
        }

        [Fact]
        public void DuplicatesAreSameContentNotJustSameSize()
        {
            string dir = Sandbox.Folder("dups");
            string same = new string('x', 200 * 1024) + "tail";
            Sandbox.Write(Path.Combine(dir, "a", "report.xlsx"), same, DateTime.Now.AddDays(-2));
            Sandbox.Write(Path.Combine(dir, "b", "report copy.xlsx"), same);
            Sandbox.Write(Path.Combine(dir, "c", "other.xlsx"), new string('x', 200 * 1024) + "TAIL");
            // Same size, head and tail; only the middle differs.
            Sandbox.Write(Path.Combine(dir, "d", "middle.xlsx"), new string('x', 100 * 1024) + "M" + new string('x', 100 * 1024 - 1) + "tail");

            // Only files of at least 1024 bytes are compared. other.xlsx differs at the tail and
            // middle.xlsx only in the middle, so just the two report copies form a group, with the
            // older copy listed first.
            var groups = DiskScan.Duplicates(new[] { dir }, 1024, CancellationToken.None, null, null);
            var g = Assert.Single(groups);
            Assert.Equal(new[] { "report.xlsx", "report copy.xlsx" }, g.Select(f => f.Name));
            Assert.StartsWith("2 identical copies", g[0].GroupTitle);

            // Ticking every copy of a group is caught; keeping one is fine.
            g[1].Selected = true;
            // With one copy ticked, a copy still survives, so no group is flagged (-1); ticking
            // both copies returns that group's number.
            Assert.Equal(-1, DiskScan.GroupLosingEverything(g));
            g[0].Selected = true;
            Assert.Equal(g[0].Group, DiskScan.GroupLosingEverything(g));
        }

        [Fact]
        public void RecycleInTheSandboxDeletesOutright()
        {
            string f = Sandbox.Write(Path.Combine(Sandbox.Folder("recycle"), "old.iso"), "x");
            // A null result means the file was removed; the same path a second time reports that
            // it is no longer there.
            Assert.Null(DiskScan.Recycle(f));
            Assert.False(File.Exists(f));
            Assert.Equal("no longer there", DiskScan.Recycle(f));
        }
    }
}
