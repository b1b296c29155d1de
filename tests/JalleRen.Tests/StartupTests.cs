/*
 * Checks that StartupOps can turn a current-user Run entry off and on without changing its
 * command. The value name has a random suffix so List finds only this test's entry. Dispose
 * removes that name from both Run and StartupApproved\Run, and DeleteValue with false ignores a
 * value that is not there.
 */
using System;
using System.Linq;
using Belrerex.SupportTool.Core;
using Microsoft.Win32;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class StartupTests : SandboxTest, IDisposable
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        readonly string name = "JR Test " + Guid.NewGuid().ToString("N").Substring(0, 8);

        public void Dispose()
        {
            foreach (var key in new[] { Run, Approved })
                using (var k = Registry.CurrentUser.OpenSubKey(key, true))
                    if (k != null) k.DeleteValue(name, false);
        }

        StartupEntry Listed() { return StartupOps.List().Single(e => e.Name == name); }

        [Fact]
        public void TurningAnEntryOffAndOnKeepsItsRunValue()
        {
            // Because the entry is written under the current user, it lists as enabled and not
            // needing admin.
            using (var k = Registry.CurrentUser.CreateSubKey(Run)) k.SetValue(name, @"""C:\Apps\tray.exe"" /min");
            StartupEntry e = Listed();
            Assert.True(e.Enabled);
            Assert.False(e.NeedsAdmin);

            // Disabling updates the passed entry and a fresh listing, but the Run value keeps its
            // quoted path and /min argument.
            StartupOps.SetEnabled(e, false);
            Assert.False(e.Enabled);
            Assert.False(Listed().Enabled);
            using (var k = Registry.CurrentUser.OpenSubKey(Run)) Assert.Equal(@"""C:\Apps\tray.exe"" /min", k.GetValue(name));

            StartupOps.SetEnabled(e, true);
            Assert.True(Listed().Enabled);
        }
    }
}
