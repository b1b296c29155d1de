/*
 * Tests Programs, which lists installed programs from the current user's Uninstall registry key,
 * by writing throwaway entries there. Every key name starts with an 8-character random tag for
 * this test instance, and every display name ends with it. List results can then be filtered down
 * to this test's entries, and Dispose deletes exactly those keys afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Belrerex.SupportTool.Core;
using Microsoft.Win32;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class ProgramsTests : SandboxTest, IDisposable
    {
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        public void Dispose()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Uninstall, true))
                if (k != null) foreach (var n in k.GetSubKeyNames().Where(n => n.StartsWith(tag))) k.DeleteSubKeyTree(n);
        }

        /// <summary>
        /// Creates Uninstall\&lt;tag&gt;&lt;key&gt; and sets name/value pairs from the alternating
        /// arguments. The i + 1 bound skips a trailing name that has no value. Returns the key name
        /// relative to Uninstall.
        /// </summary>
        string Entry(string key, params object[] nameThenValue)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Uninstall + tag + key))
                for (int i = 0; i + 1 < nameThenValue.Length; i += 2) k.SetValue((string)nameThenValue[i], nameThenValue[i + 1]);
            return tag + key;
        }

        [Fact]
        public void TheListSkipsComponentsUpdatesAndNamelessEntries()
        {
            // Only a, b, g and h should be listed. c is marked SystemComponent, d has no
            // UninstallString, e has a ParentKeyName and f has no DisplayName.
            Entry("a", "DisplayName", "Zeta Accounts " + tag, "UninstallString", "zeta.exe /u", "Publisher", "Zeta", "EstimatedSize", 2048);
            Entry("b", "DisplayName", "Alpha Runtime " + tag, "UninstallString", "MsiExec.exe /I{1}");
            Entry("c", "DisplayName", "Hidden " + tag, "UninstallString", "x.exe", "SystemComponent", 1);
            Entry("d", "DisplayName", "No uninstaller " + tag);
            Entry("e", "DisplayName", "KB123 for Zeta " + tag, "UninstallString", "x.exe", "ParentKeyName", "a");
            Entry("f", "UninstallString", "x.exe");
            Entry("g", "DisplayName", "Dream Connector " + tag, "UninstallString", "unins000.exe");
            Entry("h", "DisplayName", "Guard " + tag, "Publisher", "Quick Heal", "UninstallString", "qh.exe");

            var mine = Programs.List().Where(p => p.Name.EndsWith(tag)).ToList();
            // The list is sorted by name, so Zeta is mine[3]. EstimatedSize is read as kilobytes,
            // so 2048 becomes 2048 * 1024 bytes.
            Assert.Equal(new[] { "Alpha Runtime " + tag, "Dream Connector " + tag, "Guard " + tag, "Zeta Accounts " + tag }, mine.Select(p => p.Name));
            Assert.Equal(2048 * 1024, mine[3].SizeBytes);
            Assert.Equal("", mine[3].Caution);
            Assert.Contains("other programs", mine[0].Caution);
            Assert.Contains("Belrerex connector", mine[1].Caution);
            Assert.Contains("security software", mine[2].Caution);
        }

        [Fact]
        public void TheUninstallerRunsAndTheProgramIsGoneOnceItsEntryIs()
        {
            // A shell script named MsiExec.exe writes the arguments it receives into the marker
            // file, and chmod makes it runnable.
            string dir = Sandbox.Folder("uninst");
            string marker = Path.Combine(dir, "ran");
            string script = Sandbox.Write(Path.Combine(dir, "MsiExec.exe"), "#!/bin/sh\necho \"$@\" > \"" + marker + "\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            string key = Entry("u", "DisplayName", "Ledger Pro " + tag, "UninstallString", "\"" + script + "\" /I{4A2B} /quiet");

            var p = Programs.List().Single(x => x.Name == "Ledger Pro " + tag);
            Assert.True(Programs.StillInstalled(p));
            // StartUninstall returns null when it launches the command. The loop then waits up to
            // 50 × 100 ms = 5 s for the marker to appear.
            Assert.Null(Programs.StartUninstall(p));
            for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
            Assert.Equal("/X{4A2B} /quiet", File.ReadAllText(marker).Trim());   // Windows Installer removes with /X

            // StillInstalled follows the registry: once the key is gone it reports false. An empty
            // UninstallCommand makes StartUninstall return a message instead of null.
            Registry.CurrentUser.DeleteSubKeyTree(Uninstall + key);
            Assert.False(Programs.StillInstalled(p));
            p.UninstallCommand = "";
            Assert.Contains("no uninstaller", Programs.StartUninstall(p));
        }

        [Fact]
        public void LeftoversAreTheProgramsOwnFoldersNeverSystemOnes()
        {
            // Leftovers are the install folder and a roaming folder named after the program, in
            // that order.
            string install = Sandbox.Folder("Ledger");
            Directory.CreateDirectory(Path.Combine(AppPaths.UserRoaming, "Ledger Pro " + tag));
            var p = new InstalledProgram { Name = "Ledger Pro " + tag, InstallLocation = install };
            var left = Programs.FindLeftovers(p, null);
            Assert.Equal(new[] { install, Path.Combine(AppPaths.UserRoaming, "Ledger Pro " + tag) }, left);

            // Given the profile, the local folder or the folder above the profile as the install
            // location, FindLeftovers returns nothing.
            foreach (var system in new[] { AppPaths.UserProfile, AppPaths.UserLocal, Path.GetDirectoryName(AppPaths.UserProfile) })
                Assert.Empty(Programs.FindLeftovers(new InstalledProgram { Name = "Nothing " + tag, InstallLocation = system }, null));
        }
    }
}
