/*
 * Runs the tool's built-in self-test into a report file, then checks the exit code and the report
 * lines, both inside the sandbox and outside it.
 */
using System.IO;
using System.Linq;
using Belrerex.SupportTool.Core;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class SelfTestTests : SandboxTest
    {
        [Fact]
        public void EveryStepOfTheSelfTestPassesInsideTheSandbox()
        {
            string report = Path.Combine(Sandbox.Folder("selftest"), "report.txt");
            // Run returns 0 on success. The report becomes the failure message, and the test
            // expects 11 PASS lines ending with ALL PASSED.
            int code = SelfTest.Run(report);
            var lines = File.ReadAllLines(report);
            Assert.True(code == 0, string.Join("\n", lines));
            Assert.Equal(11, lines.Count(l => l.StartsWith("PASS")));
            Assert.Equal("ALL PASSED", lines.Last());
        }

        [Fact]
        public void OutsideTheSandboxNothingIsRun()
        {
            string report = Path.Combine(Sandbox.Folder("selftest"), "report.txt");
            int code = 0;
            // Outside the sandbox, Run returns 2 and the second line of the report names the
            // failed sandbox check.
            Sandbox.Outside(() => code = SelfTest.Run(report));
            Assert.Equal(2, code);
            Assert.StartsWith("FAIL  sandbox", File.ReadAllLines(report)[1]);
        }
    }
}
