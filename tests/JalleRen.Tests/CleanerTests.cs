/*
 * Exercises the cleaner against sandbox folders: a built-in target's roots are scanned and cleaned
 * by file age, unsafe roots yield nothing, and the saved selection decides which targets start
 * ticked. Each test writes its files through the sandbox helpers of the base class, so the byte
 * counts asserted come only from files the test itself created.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Belrerex.SupportTool.Core;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class CleanerTests : SandboxTest
    {
        [Fact]
        public void CleanRemovesOnlyOldFilesInTheSandboxCleanroots()
        {
            // The temp target must resolve to exactly one root, and the next line checks that this
            // root lies under the cleanroots folder beside the data root's parent before anything
            // is deleted.
            CleanTarget temp = Cleaner.BuildTargets().Single(t => t.Key == "temp");
            string root = temp.Roots().Single();
            Assert.StartsWith(Path.Combine(Path.GetDirectoryName(AppPaths.DataRoot), "cleanroots"), root);
            // Leftovers from an earlier run are cleared so the totals below count only the four
            // files written here.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            var old = DateTime.Now.AddDays(-3);
            string a = Sandbox.Write(Path.Combine(root, "setup.tmp"), new string('a', 1000), old);
            string b = Sandbox.Write(Path.Combine(root, "sub", "cache.bin"), new string('b', 500), old);
            string young = Sandbox.Write(Path.Combine(root, "today.tmp"), new string('c', 300));
            string locked = Sandbox.Write(Path.Combine(root, "inuse.tmp"), new string('d', 200), old);

            // Scan counts only files older than the age cutoff: 1000 + 500 + 200 = 1700. The
            // 300-byte file written today is left out, while the locked file still counts because
            // it is old.
            Assert.Equal(1700, Cleaner.Scan(temp, CancellationToken.None));
            CleanStats stats;
            // Holding the lock during Clean makes inuse.tmp fail to delete, so it counts in
            // Skipped rather than Removed, and its 200 bytes stay out of Freed.
            using (Sandbox.Lock(locked))
                stats = Cleaner.Clean(temp, CancellationToken.None);

            Assert.Equal(1500, stats.Freed);
            Assert.Equal(2, stats.Removed);
            Assert.Equal(1, stats.Skipped);
            // The emptied sub folder must be removed as well, not just the file inside it.
            Assert.False(File.Exists(a) || File.Exists(b) || Directory.Exists(Path.GetDirectoryName(b)));
            Assert.True(File.Exists(young) && File.Exists(locked));
        }

        [Fact]
        public void UnsafeRootsAreNeverMeasuredOrCleaned()
        {
            string mine = Sandbox.Write(Path.Combine(AppPaths.AppHome, "keep.txt"), "x", DateTime.Now.AddDays(-9));
            // One root is the program's own home and the other does not exist; both must
            // contribute zero bytes and zero removals.
            var target = new CleanTarget { Key = "t", Roots = () => new[] { AppPaths.AppHome, Path.Combine(Sandbox.Root, "missing") } };
            Assert.False(Cleaner.IsSafeRoot(AppPaths.DataRoot));
            Assert.False(Cleaner.IsSafeRoot("/tmp"));
            Assert.Equal(0, Cleaner.Scan(target, CancellationToken.None));
            Assert.Equal(0, Cleaner.Clean(target, CancellationToken.None).Removed);
            Assert.True(File.Exists(mine));
        }

        [Fact]
        public void TheSavedSelectionIsUsedAndTheRecycleBinIsNeverPreselected()
        {
            // The recycle key is saved as selected but must still come back unticked; the setting
            // is cleared in finally so it cannot leak into other tests.
            Settings.Set("clean.selected", "thumbs,recycle");
            try
            {
                var targets = Cleaner.BuildTargets();
                Assert.Equal(new[] { "thumbs" }, targets.Where(t => t.Selected).Select(t => t.Key));
            }
            finally { Settings.Set("clean.selected", null); }
        }
    }
}
