using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Bririfen.SharedLib.Data;
using Bririfen.SharedLib.Entities;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Services;
using Phone;
using Xunit;

namespace Bririfen.Tests
{
    /// <summary>
    /// Shares the "App" collection with the other app tests, so they run one at a time on the same
    /// phone host and database.
    /// </summary>
    [Collection("App")]
    public class NewsJobsTests
    {
        internal static readonly string Home = Environment.GetEnvironmentVariable("HOME");

        // the app opens on the news, the privacy notice answered, no news of the language stored
        internal static async Task<AppRepository> StartWithoutNewsAsync(string language)
        {
            // GetSettings loads the settings before PRIVACY_POPUP_SHOWN is set. With that set, the
            // privacy notice does not cover the news.
            AppRepository repository = NewsTests.EmptyNewsDatabase(language);
            repository.GetSettings();
            await repository.UpdateSettingsAsync(Settings.PRIVACY_POPUP_SHOWN, "true");
            // Index 0 makes the app open on the news.
            WFApplicationState.FirstViewIndex = 0;
            PhoneHost.Start(Home);
            return repository;
        }

        // runs the command; true when the text shows with it or soon after (a toast shows once)
        internal static bool RunUntil(string command, string text)
        {
            // If the text is not in the command's own output, "wait-for" waits for it. Output
            // starting with "!" means it never appeared.
            return PhoneHost.Run(command).Contains(text) || !PhoneHost.Run("wait-for " + text).StartsWith("!", StringComparison.Ordinal);
        }

        internal static string Line(string screen, string text)
        {
            // Single throws unless exactly one line contains the text, so the text must be unique
            // on the screen.
            return screen.Split('\n').Single(l => l.Contains(text));
        }

        [Fact]
        public async Task NewsList_ShowsTheNewsOfThePhonesLanguage_CountsTheUnread_Refreshes_AndOpensMoreNews()
        {
            PhoneHost.Start(Home);
            // The culture is read and set on the activity thread so the app sees it. The finally
            // block restores it for later tests.
            CultureInfo previous = ActivityThread.Invoke(() => CultureInfo.CurrentCulture);
            // the phone's language
            ActivityThread.Invoke(() => CultureInfo.CurrentCulture = new CultureInfo("de-DE"));
            try
            {
                AppRepository repository = await StartWithoutNewsAsync("de");
                Assert.True(RunUntil("back", "Besuchen Sie uns auf der Messe"));
                string screen = PhoneHost.Run("screen");
                Assert.Contains("[unReadNewsView] | image https://www.company.example/fileadmin/user_upload/news/pd3-firmware.jpg (", Line(screen, "\"PD3 Firmware 1.3.1 veröffentlicht\""));
                Assert.StartsWith("- [unReadNewsView] |", Line(screen, "\"Video: der PD3 im Einsatz\"").Trim());
                Assert.DoesNotContain("[unReadNewsView]", Line(screen, "\"Besuchen Sie uns auf der Messe\""));
                // The last line at list-item indentation must be the MoreNews button.
                Assert.EndsWith("button \"" + LocalizedString.GetString("MoreNews") + "\"", screen.Split('\n').Where(l => l.StartsWith("     - ")).Last().TrimEnd());

                string refresh = "menu " + LocalizedString.GetString("RefreshWAGNews");
                // The first refresh right after loading finds nothing new.
                Assert.True(RunUntil(refresh, LocalizedString.GetString("NewUpToDate")));
                // Moving the last update back 5 days makes the next refresh fetch again and report
                // new news.
                await repository.UpdateSettingsAsync(Settings.LAST_NEWS_UPDATE, DateTime.UtcNow.AddDays(-5d).ToFileTimeUtc().ToString());
                Assert.True(RunUntil(refresh, LocalizedString.GetString("NewNews")));
                Assert.Contains("list (4 items)", PhoneHost.Run("screen"));

                // The navigation entry shows the unread count, 2 here.
                Assert.Contains("* " + LocalizedString.GetString("NavNews") + "  (\" 2 \")", PhoneHost.Run("up"));
                PhoneHost.Run("back");
                Assert.StartsWith("== other app: browser https://www.company.example/de/news ", PhoneHost.Run("tap " + LocalizedString.GetString("MoreNews")));
                PhoneHost.Run("back");
                Assert.Null(PhoneHost.Crash);
            }
            finally
            {
                ActivityThread.Invoke(() => CultureInfo.CurrentCulture = previous);
            }
        }

        [Fact]
        public async Task NewsEntry_ShowsTheFullEntry_ClearsItsUnreadMarkForGood_AndPlaysItsVideo()
        {
            AppRepository repository = await StartWithoutNewsAsync("en");
            Assert.True(RunUntil("back", "Meet us at the trade fair"));
            Assert.Contains("[unReadNewsView]", Line(PhoneHost.Run("screen"), "\"PD3 firmware 1.3.1 released\""));

            PhoneHost.Run("tap PD3 firmware 1.3.1 released");
            Assert.True(RunUntil("screen", "[newsDetailImage] image https://www.company.example/fileadmin/user_upload/news/pd3-firmware.jpg ("));
            string screen = PhoneHost.Run("screen");
            // The date is expected in the current culture's short date format.
            string date = repository.GetLatestNews("en", DateTime.MinValue).Single(n => n.NewsUid == "1203").TimeStamp.Date.ToShortDateString();
            Assert.Contains("[newsDetailDate] \"" + date + "\"", screen);
            Assert.Contains("[newsDetailTitle] \"Faster start-up and a new switching threshold check\"", screen);
            Assert.Contains("[contentText] \"The new firmware for the PD3 valve amplifier is available in the app: connect to your device and open Firmware update.\\n\\nDetails are in the release notes. More on our news page.\" [link: release notes] [link: news page]", screen);

            PhoneHost.Run("back");
            // Restarting shows that the read mark was stored, not only held in memory. Only one
            // unread entry is left.
            PhoneHost.Start(Home);
            Assert.True(RunUntil("screen", "* " + LocalizedString.GetString("NavNews") + "  (\" 1 \")"));
            Assert.True(RunUntil("back", "Meet us at the trade fair"));
            screen = PhoneHost.Run("screen");
            Assert.DoesNotContain("[unReadNewsView]", Line(screen, "\"PD3 firmware 1.3.1 released\""));
            Assert.Contains("[unReadNewsView]", Line(screen, "\"Video: the PD3 in action\""));

            PhoneHost.Run("tap Video: the PD3 in action");
            Assert.True(RunUntil("screen", "[playVideo] image (tap)"));
            Assert.Contains("[newsDetailVideo] image https://www.company.example/fileadmin/user_upload/news/pd3-video.png (", PhoneHost.Run("screen"));
            // Resolves the stream the same way the app does, so the played URL can be compared.
            Uri stream = await new YouTubeURIService().GetVideoURL("wagPD3demo1");
            Assert.True(RunUntil("tap playVideo", "[videoView] video " + stream.OriginalString + " played to the end"));
            PhoneHost.Run("back");
            // Watching the video also clears its unread mark, and the count disappears from the
            // navigation.
            Assert.DoesNotContain("[unReadNewsView]", Line(PhoneHost.Run("back"), "\"Video: the PD3 in action\""));
            Assert.DoesNotContain("(\"", Line(PhoneHost.Run("up"), "* " + LocalizedString.GetString("NavNews")));
            Assert.Null(PhoneHost.Crash);
        }
    }

    // Stops the server: in the ServerStopped collection, which runs alone.
    [Collection("ServerStopped")]
    public class NewsJobsServerStoppedTests
    {
        [Fact]
        public async Task NewsList_WithTheServerStopped_ShowsTheErrorAndTheNoInternetText()
        {
            await NewsServerStoppedTests.WithServerStoppedAsync(async () =>
            {
                await NewsJobsTests.StartWithoutNewsAsync("en");

                // With no stored news and no server, the list is not shown; only the text asking
                // for internet appears.
                Assert.True(NewsJobsTests.RunUntil("back", LocalizedString.GetString("NewsNeedInternet")));
                Assert.DoesNotContain("list (", PhoneHost.Run("screen"));
                Assert.True(NewsJobsTests.RunUntil("menu " + LocalizedString.GetString("RefreshWAGNews"), "-- toast: \"" + LocalizedString.GetString("NewsError") + "\""));
                Assert.Null(PhoneHost.Crash);
            });
        }
    }
}
