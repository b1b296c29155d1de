/*
 * Tests Shredder, which overwrites files before removing them. Describe checks a path and returns
 * a ShredItem with CanShred, Bytes and Refusal, and ExpandFolder lists a folder's files or reports
 * why it refuses. Shred overwrites and removes one item using a pass count and a token, and
 * RemoveEmptyDirs then clears the emptied folders. The hard link and chattr steps use Linux tools.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Belrerex.SupportTool.Core;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class ShredderTests : SandboxTest
    {
        [Fact]
        public void AShreddedFolderLeavesNeitherContentNorNames()
        {
            string folder = Sandbox.Folder("secret");
            // The file is 3 × 1024 × 1024 + 5 = 3145733 bytes, and Describe must report that size
            // exactly.
            string file = Sandbox.Write(Path.Combine(folder, "salaries", "march.xlsx"), new string('s', 3 * 1024 * 1024 + 5));
            // A second name for the same bytes shows what became of them.
            string witness = Path.Combine(Sandbox.Folder("witness"), "link");
            // ln without -s makes a hard link. witness and file share the same data, so overwrites
            // and truncation done through file show up in witness.
            Process.Start("ln", "\"" + file + "\" \"" + witness + "\"").WaitForExit();

            var files = Shredder.ExpandFolder(folder, out string error);
            Assert.Null(error);
            ShredItem item = Shredder.Describe(files.Single());
            Assert.True(item.CanShred);
            Assert.Equal(3 * 1024 * 1024 + 5, item.Bytes);

            // While the folder takes no new names the shred stops before the name goes: by then
            // the link sees overwritten bytes, not the original ones.
            using (Sandbox.Lock(Path.GetDirectoryName(file)))
                Assert.ThrowsAny<Exception>(() => Shredder.Shred(item, 3, CancellationToken.None));
            // After the interrupted shred, fewer than 1% of the bytes (under 31457) may still be
            // 's'.
            Assert.True(File.ReadAllBytes(witness).Count(b => b == 's') < item.Bytes / 100);

            string line = Shredder.Shred(item, 3, CancellationToken.None);
            item.Done = true;
            Assert.StartsWith("Shredded: overwritten 3 times and removed.", line);
            // witness now has length 0, so the data was cut to nothing before the name went. The
            // folder holds no files, and an item marked Done can no longer be shredded.
            Assert.Equal(0, new FileInfo(witness).Length);
            Assert.Empty(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
            Assert.False(item.CanShred);

            // Removes the now-empty salaries folder and then folder itself.
            Shredder.RemoveEmptyDirs(folder);
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void AStoppedShredThrowsAndKeepsTheFile()
        {
            string file = Sandbox.Write(Path.Combine(Sandbox.Folder("stop"), "a.pdf"), "x");
            var cts = new CancellationTokenSource();
            cts.Cancel();
            // Because the token is already cancelled, Shred throws OperationCanceledException and
            // the one-byte file stays.
            Assert.Throws<OperationCanceledException>(() => Shredder.Shred(Shredder.Describe(file), 1, cts.Token));
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void OwnFilesMissingFilesAndReadOnlyFilesAreRefused()
        {
            // A missing path, a file in the connector's DataRoot and a file in AppHome each get
            // their own refusal text. A read-only file is not shreddable, and Shred throws
            // InvalidOperationException and leaves it in place.
            Assert.Contains("no longer there", Shredder.Describe(Path.Combine(Sandbox.Root, "none.txt")).Refusal);
            Assert.Contains("Belrerex connector", Shredder.Describe(Sandbox.Write(Path.Combine(AppPaths.DataRoot, "identity.json"), "{}")).Refusal);
            Assert.Contains("this tool", Shredder.Describe(Sandbox.Write(Path.Combine(AppPaths.AppHome, "x.log"), "")).Refusal);
            string ro = Sandbox.Write(Path.Combine(Sandbox.Folder("ro"), "a.txt"), "x");
            File.SetAttributes(ro, FileAttributes.ReadOnly);
            var item = Shredder.Describe(ro);
            Assert.False(item.CanShred);
            Assert.Throws<InvalidOperationException>(() => Shredder.Shred(item, 1, CancellationToken.None));
            Assert.True(File.Exists(ro));
        }

        [Fact]
        public void FoldersThatHoldProtectedPlacesCannotBeEmptiedWhole()
        {
            // ExpandFolder refuses the file-system root, the user profile, the folder that holds
            // DataRoot and a folder inside DataRoot, reporting each through the out error.
            Shredder.ExpandFolder("/", out string error);
            Assert.Contains("whole drive", error);
            Shredder.ExpandFolder(AppPaths.UserProfile, out error);
            Assert.Contains("cannot be shredded as a whole", error);
            Shredder.ExpandFolder(Path.GetDirectoryName(AppPaths.DataRoot), out error);
            Assert.NotNull(error);
            Shredder.ExpandFolder(Path.Combine(AppPaths.DataRoot, "logs"), out error);
            Assert.NotNull(error);
        }

        [Fact]
        public void RemoveEmptyDirsKeepsAFolderThatStillHoldsSomething()
        {
            string folder = Sandbox.Folder("half");
            // empty/deeper holds nothing, so both folders go. kept holds a.txt, so kept and folder
            // stay.
            Directory.CreateDirectory(Path.Combine(folder, "empty", "deeper"));
            string kept = Sandbox.Write(Path.Combine(folder, "kept", "a.txt"), "x");
            Shredder.RemoveEmptyDirs(folder);
            Assert.False(Directory.Exists(Path.Combine(folder, "empty")));
            Assert.True(File.Exists(kept));
        }
    }
}
