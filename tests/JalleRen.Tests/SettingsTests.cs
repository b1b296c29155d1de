/*
 * Checks the English/Hindi toggle in Strings, its persistence in Settings under ui.lang, and the
 * fallback text T returns for unknown keys.
 */
using Belrerex.SupportTool.Core;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class SettingsTests : SandboxTest
    {
        [Fact]
        public void TheLanguageChoiceIsKeptAndMissingTextsFallBackToEnglish()
        {
            Strings.CurrentLang = "en";
            Strings.Toggle();
            // The finally block toggles back so that later tests in the run, which share Settings,
            // see English again.
            try
            {
                Assert.True(Strings.IsHindi);
                Assert.Equal("hi", Settings.GetString("ui.lang"));
                Assert.Equal("English / EN", Strings.T("lang.toggle.hi", "x"));
                Assert.Equal("Clean up", Strings.T("no.such.key", "Clean up"));
            }
            finally { Strings.Toggle(); }
            Assert.Equal("en", Settings.GetString("ui.lang"));
            Assert.Equal("Clean up", Strings.T("nav.clean", "Clean up"));
        }
    }
}
