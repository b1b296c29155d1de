using System.Threading;
using Belrerex.SupportTool.Core;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class WinToolsTests : SandboxTest
    {
        [Fact]
        public void ToolsAreRunHiddenAndStoppedWhenTheyHang()
        {
            ToolOutput done = WinTools.Run("sh", "-c \"echo flushed; echo warning >&2; exit 3\"", 10, null, CancellationToken.None);
            Assert.Equal(3, done.ExitCode);
            Assert.Contains("flushed", done.Text);
            Assert.Contains("warning", done.Text);
            Assert.False(done.TimedOut);

            ToolOutput hung = WinTools.Run("sleep", "30", 1, null, CancellationToken.None);
            Assert.True(hung.TimedOut);
            Assert.NotEqual(0, hung.ExitCode);

            ToolOutput missing = WinTools.Run("no-such-tool.exe", "", 5, null, CancellationToken.None);
            Assert.Equal(-1, missing.ExitCode);
            Assert.NotEqual("", missing.Text);
        }
    }
}
