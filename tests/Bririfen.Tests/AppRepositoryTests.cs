/*
 * Tests AppRepository against its real SQLite database: settings defaults and persistence, the
 * latest news per language with read state, and device configurations looked up by name and type.
 * The constructor and Dispose both delete every Settings row and clear the static settings cache
 * through reflection, so each test starts as on a first install and leaves no settings behind. The
 * news and configuration tests remove their own rows in finally blocks. The "App" collection keeps
 * xUnit from running these alongside the other tests that use the same database.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Bririfen.SharedLib.Data;
using Bririfen.SharedLib.Entities;
using SQLite;
using Xunit;

namespace Bririfen.Tests
{
    [Collection("App")]
    public class AppRepositoryTests : IDisposable
    {
        public AppRepositoryTests()
        {
            new AppRepository().InitDatabase();
            ClearSettings();
        }

        public void Dispose()
        {
            ClearSettings();
        }

        // The settings row stays cached in a static field while the app runs; clearing the cache stands for a restart.
        private static void RestartApp()
        {
            // GetField returns null if the private static field "settings" is renamed, and
            // SetValue then throws, failing every test here.
            typeof(AppRepository).GetField("settings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        private static void ClearSettings()
        {
            // The path comes from a private instance field of a fresh repository, so the rows are
            // deleted from the same file the repository reads.
            string path = (string)typeof(AppRepository).GetField("pathToDatabase", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(new AppRepository());
            using (var conn = new SQLiteConnection(path))
            {
                conn.DeleteAll<Settings>();
            }
            // Without clearing the cache, GetSettings would keep answering with the row just
            // deleted.
            RestartApp();
        }

        [Fact]
        public async Task Settings_DefaultsOnFirstStart_UpdateSurvivesRestart()
        {
            var settings = new AppRepository().GetSettings();
            // Settings come back as strings: the default is "false", not a bool, and a key never
            // set gives null.
            Assert.Equal("false", settings.GetAppSetting(Settings.PRIVACY_POPUP_SHOWN));
            Assert.Null(settings.GetAppSetting(Settings.LAST_NEWS_UPDATE));

            await new AppRepository().UpdateSettingsAsync(Settings.PRIVACY_POPUP_SHOWN, "true");
            // Without this the cached row would answer, and the test would not show that the
            // update reached the database.
            RestartApp();

            settings = new AppRepository().GetSettings();
            Assert.Equal("true", settings.GetAppSetting(Settings.PRIVACY_POPUP_SHOWN));
            Assert.Null(settings.GetAppSetting(Settings.LAST_NEWS_UPDATE));
        }

        [Fact]
        public void News_LatestByLanguageAndDate_ReadStateAndUnreadCount()
        {
            var repository = new AppRepository();
            // Later than any other news in the database, so these eleven hold the ten latest.
            var day = new DateTime(2999, 1, 1);
            // Even indexes are English and odd ones German: en gets 0, 2, 4, 6, 8, 10 and de gets
            // 1, 3, 5, 7, 9, dated day+0 to day+10.
            var news = Enumerable.Range(0, 11)
                .Select(i => new News { NewsUid = "repo-test-" + i, Language = i % 2 == 0 ? "en" : "de", TimeStamp = day.AddDays(i), Title = "News " + i })
                .ToList();
            try
            {
                news.ForEach(n => Assert.True(repository.InsertNews(n)));

                var latest = repository.GetLatestNews("en", day.AddDays(5));
                // Only English entries after day+5 come back, newest first: day+10, +8, +6.
                Assert.Equal(new[] { "repo-test-10", "repo-test-8", "repo-test-6" }, latest.Select(n => n.NewsUid));
                // Eleven entries were inserted unread, yet the count is 10, so the unread count
                // stops at ten.
                Assert.Equal(10, repository.GetUnreadNews());

                Assert.True(repository.UpdateNews("repo-test-8"));
                Assert.True(repository.UpdateNews("repo-test-0"));

                // Read state of test-10, test-8 and test-6 in that order; test-0 is read too but
                // is older than the date given, so it is not listed.
                Assert.Equal(new[] { false, true, false }, repository.GetLatestNews("en", day.AddDays(5)).Select(n => n.IsRead));
                Assert.Equal(9, repository.GetUnreadNews());
            }
            finally
            {
                // Runs even when an assert fails, so these far-future entries do not stay the
                // newest news for later tests.
                news.ForEach(n => repository.DeleteNews(n));
            }
        }

        [Fact]
        public void DeviceConfigs_InsertFindByNameAndType_UpdateDelete()
        {
            var repository = new AppRepository();
            // The device type "repo-test" keeps these rows apart from any other configurations in
            // the database.
            var first = new DeviceConfig { ConfigName = "Press Line", DeviceType = "repo-test", DeviceVariant = "A", TimeStamp = DateTime.UtcNow, Config = "[]" };
            var second = new DeviceConfig { ConfigName = "Saw", DeviceType = "repo-test", DeviceVariant = "I", TimeStamp = DateTime.UtcNow, Config = "[]" };
            Assert.True(repository.InsertDeviceConfig(first));
            Assert.True(repository.InsertDeviceConfig(second));
            try
            {
                // Id is filled in by the insert; the name lookup ignores case, as "press line"
                // finds "Press Line".
                Assert.Equal(first.Id, repository.GetDeviceConfig("press line", "repo-test").Id);
                // The same name under another device type is not found.
                Assert.Null(repository.GetDeviceConfig("Press Line", "repo-other"));
                // The second config inserted comes first in the list.
                Assert.Equal(new[] { "Saw", "Press Line" }, repository.GetDeviceConfigs("repo-test").Select(c => c.ConfigName));

                first.Config = "[{\"uuid\":\"4e0a6c74-c9ad-4a7e-9038-d2c798e9b587\",\"value\":\"800\"}]";
                Assert.True(repository.UpdateDeviceConfig(first));
                // The update is read back with the name in upper case, which again matches.
                Assert.Equal(first.Config, repository.GetDeviceConfig("PRESS LINE", "repo-test").Config);
            }
            finally
            {
                Assert.True(repository.DeleteDeviceConfig(first));
                Assert.True(repository.DeleteDeviceConfig(second));
            }
            // After both deletes the lookup gives null.
            Assert.Null(repository.GetDeviceConfig("Press Line", "repo-test"));
        }
    }
}
