using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Bririfen.SharedLib.Data;
using Bririfen.SharedLib.Entities;
using Bririfen.SharedLib.Enums;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Bririfen.SharedLib.ViewModels;
using Xunit;

namespace Bririfen.Tests
{
    [Collection("App")]
    public class NewsTests
    {
        // GetNewsAsync is async void: wait until it is done.
        internal static async Task GetNewsAsync(WFNewsViewModel viewModel, bool forceRefresh)
        {
            viewModel.GetNewsAsync(forceRefresh);
            // Waits at most 500 × 20 ms, about 10 s.
            for (int i = 0; i < 500 && viewModel.IsGettingNews; i++)
            {
                await Task.Delay(20);
            }
            Assert.False(viewModel.IsGettingNews, "GetNewsAsync did not finish");
        }

        internal static AppRepository EmptyNewsDatabase(string language)
        {
            WFApplicationState.CurrentCulture = language;
            // Resets the check flag so the next GetNewsAsync asks the server again.
            WFApplicationState.NewsUpdateChecked = false;
            AppRepository repository = new AppRepository();
            repository.InitDatabase();
            // DateTime.MinValue selects every stored entry of the language, so all are deleted.
            repository.GetLatestNews(language, DateTime.MinValue).ForEach(n => repository.DeleteNews(n));
            return repository;
        }

        [Fact]
        public async Task GetNewsAsync_StoresNewsCountsUnreadAndRefreshes()
        {
            AppRepository repository = EmptyNewsDatabase("en");
            List<string> changes = new List<string>();
            PropertyChangedEventHandler onChanged = (s, e) => changes.Add(e.PropertyName);
            // NewsService is a single shared instance. The handler is removed in finally so it
            // does not outlive the test.
            NewsService.Instance().PropertyChanged += onChanged;
            using (WFNewsViewModel viewModel = new WFNewsViewModel())
            {
                try
                {
                    await GetNewsAsync(viewModel, false);

                    Assert.Equal(new[] { "1203", "1198", "1175" }, viewModel.NewsList.Select(n => n.NewsUid));
                    List<News> stored = repository.GetLatestNews("en", DateTime.UtcNow.AddDays(-180d));
                    // On the first fetch into an empty store, only 1175 ends up marked as read.
                    Assert.Equal(new[] { "1175" }, stored.Where(n => n.IsRead).Select(n => n.NewsUid));
                    // Entry 1175 gets the default image as its thumbnail.
                    Assert.Equal("https://www.company.example/fileadmin/static/public/images/rte-default-image.jpg", stored.Single(n => n.NewsUid == "1175").ThumbnailURL);
                    Assert.Equal(2, NewsService.Instance().UnreadNews);
                    Assert.Contains("UnreadNews", changes);

                    await GetNewsAsync(viewModel, true);
                    Assert.Equal(ENewsState.UpToDate, viewModel.NewsState);

                    // Moving the last update back 5 days makes the next forced refresh fetch
                    // again.
                    await repository.UpdateSettingsAsync("LAST_NEWS_UPDATE", DateTime.UtcNow.AddDays(-5d).ToFileTimeUtc().ToString());
                    await GetNewsAsync(viewModel, true);
                    Assert.Equal(ENewsState.WeGotNews, viewModel.NewsState);
                    Assert.Equal(3, repository.GetLatestNews("en", DateTime.UtcNow.AddDays(-180d)).Count);
                }
                finally
                {
                    NewsService.Instance().PropertyChanged -= onChanged;
                }
            }
        }

        [Fact]
        public async Task MarkNewsEntryAsRead_RecordsItAndLowersTheUnreadCount()
        {
            AppRepository repository = EmptyNewsDatabase("de");
            using (WFNewsViewModel viewModel = new WFNewsViewModel())
            {
                await GetNewsAsync(viewModel, false);
            }
            Assert.Equal(2, NewsService.Instance().UnreadNews);

            // "2198" is the German entry. The unread count drops from 2 to 1.
            NewsService.Instance().MarkNewsEntryAsRead("2198");

            Assert.True(repository.GetLatestNews("de", DateTime.UtcNow.AddDays(-180d)).Single(n => n.NewsUid == "2198").IsRead);
            Assert.Equal(1, NewsService.Instance().UnreadNews);
        }

        [Fact]
        public async Task GetNewsAsync_MarksOldNewsReadOnlyWhenNoNewsWereStored()
        {
            AppRepository repository = EmptyNewsDatabase("en");
            using (WFNewsViewModel viewModel = new WFNewsViewModel())
            {
                await GetNewsAsync(viewModel, false);
            }
            // Only 1203 is left and the last update is 60 days back. The store is not empty, so
            // nothing should be marked read.
            repository.GetLatestNews("en", DateTime.MinValue).Where(n => n.NewsUid != "1203").ToList().ForEach(n => repository.DeleteNews(n));
            await repository.UpdateSettingsAsync("LAST_NEWS_UPDATE", DateTime.UtcNow.AddDays(-60d).ToFileTimeUtc().ToString());
            WFApplicationState.NewsUpdateChecked = false;

            using (WFNewsViewModel viewModel = new WFNewsViewModel())
            {
                await GetNewsAsync(viewModel, false);
            }

            List<News> stored = repository.GetLatestNews("en", DateTime.UtcNow.AddDays(-180d));
            Assert.Equal(new[] { "1175", "1198", "1203" }, stored.Where(n => !n.IsRead).Select(n => n.NewsUid).OrderBy(u => u));
            Assert.Equal(3, NewsService.Instance().UnreadNews);
        }

        [Fact]
        public async Task GetSingleNewsAsync_ReturnsTheFullEntry()
        {
            WFApplicationState.CurrentCulture = "de";

            WFNews news = await NewsService.Instance().GetSingleNewsAsync("2198");
            WFNews unknown = await NewsService.Instance().GetSingleNewsAsync("9999");

            Assert.Equal("Video: der PD3 im Einsatz", news.Title);
            Assert.StartsWith("<p>", news.ContentFull);
            Assert.Equal("wagPD3demo1", news.YouTubeVideoId);
            Assert.Equal("https://www.company.example/fileadmin/user_upload/news/pd3-video.png", news.YouTubeThumbnailURL);
            // The server's entry is between 8 and 11 days old.
            Assert.InRange((DateTime.Now - news.TimeStampNew).TotalDays, 8d, 11d);
            Assert.Null(unknown);

            // the date where the phone is, in a time zone whose date differs from UTC's at that moment
            DateTime published = DateTimeOffset.FromUnixTimeMilliseconds(news.UnixTimeStamp).UtcDateTime;
            string zone = Environment.GetEnvironmentVariable("TZ");
            // Picks a zone that moves the local date. "Etc/GMT-14" is UTC+14, so 15:00 UTC is
            // 05:00 the next day. "Etc/GMT+12" is UTC-12, so 03:00 UTC is 15:00 the day before.
            Environment.SetEnvironmentVariable("TZ", published.Hour >= 12 ? "Etc/GMT-14" : "Etc/GMT+12");
            // Without clearing the cache, TimeZoneInfo.Local would keep the old zone.
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.NotEqual(published.Date, published.ToLocalTime().Date);
                Assert.Equal(published.ToLocalTime().Date, news.TimeStampNew);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }

    /// <summary>
    /// A collection with parallelization disabled runs alone, after the others.
    /// </summary>
    [CollectionDefinition("ServerStopped", DisableParallelization = true)]
    public class ServerStoppedCollection
    {
    }

    // Stops the server while it runs: alone, after the collections that run in parallel.
    [Collection("ServerStopped")]
    public class NewsServerStoppedTests
    {
        // runs the steps while the server is stopped (the stop file of run-with-server.sh), then starts it again
        internal static async Task WithServerStoppedAsync(Func<Task> steps)
        {
            string stopFile = Environment.GetEnvironmentVariable("BRIRIFEN_SERVER_STOP_FILE");
            Assert.False(stopFile == null, "run the tests with stubs/Server/run-with-server.sh");
            // The file's existence stops the server. The finally block deletes it even when the
            // steps fail, so the server starts again.
            File.WriteAllText(stopFile, string.Empty);
            try
            {
                await WaitForServerAsync(false);
                await steps();
            }
            finally
            {
                File.Delete(stopFile);
                await WaitForServerAsync(true);
            }
        }

        internal static async Task WaitForServerAsync(bool running)
        {
            using (HttpClient client = new HttpClient())
            {
                // Polls up to 150 times with 200 ms waits, about 30 s plus the request time.
                for (int i = 0; i < 150; i++)
                {
                    try
                    {
                        // Any HTTP response counts as running; only HttpRequestException counts as
                        // stopped.
                        await client.GetAsync("https://www.company.example/news");
                        if (running)
                        {
                            return;
                        }
                    }
                    catch (HttpRequestException)
                    {
                        if (!running)
                        {
                            return;
                        }
                    }
                    await Task.Delay(200);
                }
            }
            Assert.Fail("the server did not " + (running ? "start" : "stop"));
        }

        // stored news stay on the screen without an error unless the user asked for a refresh
        [Theory]
        [InlineData(true, ENewsState.NewsError)]
        [InlineData(false, ENewsState.Unknown)]
        public async Task GetNewsAsync_WithTheServerStopped_SetsTheErrorStateWhenAsked(bool forceRefresh, ENewsState expected)
        {
            WFApplicationState.CurrentCulture = "en";
            new AppRepository().InitDatabase();
            using (WFNewsViewModel viewModel = new WFNewsViewModel())
            {
                // Stores news while the server runs. Resetting the check flag then makes the next
                // view model try the stopped server.
                await NewsTests.GetNewsAsync(viewModel, false);
            }
            WFApplicationState.NewsUpdateChecked = false;
            await WithServerStoppedAsync(async () =>
            {
                using (WFNewsViewModel viewModel = new WFNewsViewModel())
                {
                    await NewsTests.GetNewsAsync(viewModel, forceRefresh);
                    Assert.Equal(expected, viewModel.NewsState);
                    // With a forced refresh the list is empty. Otherwise the stored news stay.
                    Assert.Equal(forceRefresh, viewModel.NewsList.Count == 0);
                }
            });
        }
    }
}
