/*
 * Tests browser privacy cleaning against Chrome and Firefox profiles that Profiles writes into the
 * sandbox. Privacy.Build turns a local and a roaming folder into keyed items, Measure adds up an
 * item's bytes, and Clear deletes its files and returns CleanStats. Both tests call Profiles
 * first, because the static paths it sets are read by every step after it.
 */
using System.IO;
using System.Linq;
using Belrerex.SupportTool.Core;
using Xunit;

namespace Belrerex.SupportTool.Tests
{
    public class PrivacyTests : SandboxTest
    {
        /// <summary>
        /// Profiles sets these fields, and each call points them at new sandbox folders.
        /// </summary>
        static string local, roaming, chrome, firefox;

        static void Profiles()
        {
            string user = Sandbox.Folder("user");
            local = Path.Combine(user, "Local");
            roaming = Path.Combine(user, "Roaming");
            chrome = Path.Combine(local, "Google", "Chrome", "User Data");
            firefox = Path.Combine(roaming, "Mozilla", "Firefox", "Profiles", "x1.default");
            // The sizes are picked so that each sum shows which files an item counts. Chrome
            // history is Default History 100 + Profile 1 History 50 + Session_1 30 = 180. System
            // Profile's 70 is not counted, and Login Data and Bookmarks must survive.
            Sandbox.Write(Path.Combine(chrome, "Default", "History"), new string('h', 100));
            Sandbox.Write(Path.Combine(chrome, "Default", "Sessions", "Session_1"), new string('s', 30));
            Sandbox.Write(Path.Combine(chrome, "Default", "Network", "Cookies"), new string('c', 40));
            Sandbox.Write(Path.Combine(chrome, "Default", "Login Data"), "passwords");
            Sandbox.Write(Path.Combine(chrome, "Default", "Bookmarks"), "bookmarks");
            Sandbox.Write(Path.Combine(chrome, "Profile 1", "History"), new string('h', 50));
            Sandbox.Write(Path.Combine(chrome, "System Profile", "History"), new string('h', 70));
            // In Firefox, cookies.sqlite (60) makes up the cookie item and formhistory.sqlite (20)
            // the history item, while places.sqlite and logins.json must stay.
            Sandbox.Write(Path.Combine(firefox, "cookies.sqlite"), new string('c', 60));
            Sandbox.Write(Path.Combine(firefox, "places.sqlite"), "bookmarks and history");
            Sandbox.Write(Path.Combine(firefox, "formhistory.sqlite"), new string('f', 20));
            Sandbox.Write(Path.Combine(firefox, "logins.json"), "passwords");
        }

        [Fact]
        public void HistoryAndCookiesAreClearedButPasswordsAndBookmarksStay()
        {
            Profiles();
            var items = Privacy.Build(local, roaming);
            // Build returns the items in this order, so items[0] to items[2] are Chrome history,
            // Chrome cookies and Firefox history. Only cookies carry a warning.
            Assert.Equal(new[] { "chrome.history", "chrome.cookies", "firefox.history", "firefox.cookies" }, items.Select(i => i.Key));
            Assert.Equal("", items[0].Warning);
            Assert.NotEqual("", items[1].Warning);

            var history = items[0];
            Assert.Equal(180, Privacy.Measure(history));
            CleanStats stats = Privacy.Clear(history);
            Assert.Equal(180, stats.Freed);
            // Measuring again gives 0, and the System Profile history and the cookie file, which
            // lie outside this item, still exist.
            Assert.Equal(0, Privacy.Measure(history));
            Assert.True(File.Exists(Path.Combine(chrome, "System Profile", "History")));
            Assert.True(File.Exists(Path.Combine(chrome, "Default", "Network", "Cookies")));

            Assert.Equal(40, Privacy.Clear(items[1]).Freed);
            Assert.True(File.Exists(Path.Combine(chrome, "Default", "Login Data")));
            Assert.True(File.Exists(Path.Combine(chrome, "Default", "Bookmarks")));

            // Firefox keeps its history with the bookmarks in places.sqlite, so that file stays.
            Assert.Equal(20, Privacy.Clear(items[2]).Freed);
            Assert.True(File.Exists(Path.Combine(firefox, "places.sqlite")));
        }

        [Fact]
        public void AFileInUseIsSkippedAndAMissingBrowserGivesNoItem()
        {
            Profiles();
            var cookies = Privacy.Build(local, roaming).Single(i => i.Key == "firefox.cookies");
            string file = Path.Combine(firefox, "cookies.sqlite");
            // Lock sets the immutable flag, so the delete fails. Clear counts the file as skipped
            // rather than throwing, and the flag is cleared when the using block ends.
            using (Sandbox.Lock(file))
            {
                CleanStats stats = Privacy.Clear(cookies);
                Assert.Equal(1, stats.Skipped);
                Assert.Equal(0, stats.Removed);
            }
            Assert.True(File.Exists(file));
            // No Edge profile was written, so there is no Edge item. A local folder that does not
            // exist, with a null roaming folder, yields no items at all.
            Assert.DoesNotContain(Privacy.Build(local, roaming), i => i.Browser == "Edge");
            Assert.Empty(Privacy.Build(Path.Combine(local, "nobody"), null));
        }
    }
}
