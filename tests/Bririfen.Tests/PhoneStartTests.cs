using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bririfen.SharedLib.Data;
using Bririfen.SharedLib.Entities;
using Bririfen.SharedLib.Infrastructure;
using Phone;
using SQLite;
using Xunit;

namespace Bririfen.Tests
{
    /// <summary>
    /// Shares the "App" collection so xUnit never runs these tests alongside others that start the
    /// phone host or touch the same database.
    /// </summary>
    [Collection("App")]
    public class PhoneStartTests
    {
        [Fact]
        public void SplashActivityOpensTheDrawerWithNewsDeviceConfigurationAndAbout()
        {
            // HOME points at the per-process folder set up by TestEnvironment.
            PhoneHost.Start(Environment.GetEnvironmentVariable("HOME"));

            // Trailing spaces are trimmed so padded screen lines still compare equal.
            string[] lines = PhoneHost.Screen.Split('\n').Select(l => l.TrimEnd()).ToArray();
            Assert.Null(PhoneHost.Crash);
            Assert.StartsWith("== WFDrawerActivity", lines[0]);
            // Drawer entries are the lines indented by five spaces under "   drawer:"; the first
            // of them is not checked.
            string[] drawer = lines.SkipWhile(l => l != "   drawer:").Skip(1).TakeWhile(l => l.StartsWith("     ", StringComparison.Ordinal)).ToArray();
            // Only News has to carry the "* " marker.
            Assert.StartsWith("* " + LocalizedString.GetString("NavNews"), drawer[1].Trim());
            Assert.Equal(LocalizedString.GetString("NavDeviceConfig"), drawer[2].Trim());
            Assert.Equal(LocalizedString.GetString("NavAboutTheApp"), drawer[3].Trim());
            // Exactly four lines, so an added or missing entry fails.
            Assert.Equal(4, drawer.Length);
        }

        [Theory]
        [InlineData("AboutPrivacyButtonPos")]
        [InlineData("AboutPrivacyButtonNeg")]
        public async Task PrivacyNotice_ShowsUntilAnswered_AndReadOpensThePolicy(string answer)
        {
            AppRepository repository = new AppRepository();
            repository.InitDatabase();
            repository.GetSettings();
            // The notice shows only while this setting is "false", so it is reset in case an
            // earlier run answered it.
            await repository.UpdateSettingsAsync(Settings.PRIVACY_POPUP_SHOWN, "false");
            string notice = "-- dialog: " + LocalizedString.GetString("AboutPrivacy");
            PhoneHost.Start(Environment.GetEnvironmentVariable("HOME"));
            Assert.Contains(notice, PhoneHost.Screen);

            // Reading the policy opens the PDF viewer without answering the notice, so going back
            // must show it again.
            Assert.True(NewsJobsTests.RunUntil("dialog " + LocalizedString.GetString("AboutPrivacyButton"), "[pdfViewer] pdf document"));
            Assert.Contains(notice, PhoneHost.Run("back"));
            // Either answer closes the notice and stores "true".
            Assert.DoesNotContain(notice, PhoneHost.Run("dialog " + LocalizedString.GetString(answer)));
            using (SQLiteConnection db = new SQLiteConnection(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Bririfen.db3")))
            {
                Assert.Equal("true", db.Table<Settings>().Single().GetAppSetting(Settings.PRIVACY_POPUP_SHOWN));
            }

            // After a restart the stored answer keeps the notice away.
            PhoneHost.Start(Environment.GetEnvironmentVariable("HOME"));
            Assert.DoesNotContain(notice, PhoneHost.Screen);
            Assert.Null(PhoneHost.Crash);
        }
    }
}
