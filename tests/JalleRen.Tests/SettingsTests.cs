using System.IO;
using Belrerex.SupportTool.Core;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class SettingsTests : SandboxTest
    {
        [Fact]
        public void SettingsAreSavedToDisk()
        {
            Settings.Set("vault.daily", true);
            Settings.Set("vault.dir", @"D:\DREAM_Tally_Vault");
            Assert.True(Settings.GetBool("vault.daily", false));
            Assert.False(Settings.GetBool("vault.dir", false));
            Assert.Null(Settings.GetString("no.such.key"));
            var saved = Json.ReadFile(Path.Combine(AppPaths.AppHome, "settings.json"));
            Assert.Equal(true, Json.Get(saved, "vault.daily"));
            Assert.Equal(@"D:\DREAM_Tally_Vault", Json.Str(saved, "vault.dir"));
        }

        [Fact]
        public void TheLanguageChoiceIsKeptAndMissingTextsFallBackToEnglish()
        {
            Strings.CurrentLang = "en";
            Strings.Toggle();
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
