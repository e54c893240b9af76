/*
 * Provides one shared object that loads news entries over HTTP for the current culture and keeps a
 * count of unread stored entries. Both fetch methods return the parsed JSON, or null on any
 * exception, so a network error and bad JSON look the same to callers. MarkNewsEntryAsRead writes
 * the read flag through the local repository, then recounts unread entries and raises
 * PropertyChanged for UnreadNews so that bound views can update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Bririfen.SharedLib.Data;
using Bririfen.SharedLib.Entities;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Models;
using Newtonsoft.Json;

namespace Bririfen.SharedLib.Services
{
    public class NewsService : INotifyPropertyChanged
    {
        private const string newsURL = "https://www.company.example/api/news/";

        private static readonly HttpClient httpClient = new HttpClient();
        private static readonly NewsService instance = new NewsService();

        public static NewsService Instance()
        {
            return instance;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public int UnreadNews { get; set; }

        public WFNews CurrentNewsEntry { get; set; }

        /// <summary>
        /// Raised by hand because the UnreadNews setter does not raise the event; anyone who sets
        /// UnreadNews directly must call this afterwards.
        /// </summary>
        public void UnreadNewsChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnreadNews)));
        }

        public async Task<List<News>> GetNewsSinceAsync(DateTime since)
        {
            try
            {
                // A local time is first turned into UTC, so the same instant gives the same
                // Unix-seconds value in every time zone.
                long unixTime = new DateTimeOffset(since.ToUniversalTime()).ToUnixTimeSeconds();
                string json = await httpClient.GetStringAsync(newsURL + WFApplicationState.CurrentCulture + "?since=" + unixTime);
                return JsonConvert.DeserializeObject<List<News>>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<WFNews> GetSingleNewsAsync(string newsUid)
        {
            try
            {
                // The id is escaped so that characters such as / or ? stay inside one path
                // segment.
                string json = await httpClient.GetStringAsync(newsURL + WFApplicationState.CurrentCulture + "/" + Uri.EscapeDataString(newsUid));
                return JsonConvert.DeserializeObject<WFNews>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void MarkNewsEntryAsRead(string newsUid)
        {
            AppRepository repository = new AppRepository();
            // When the repository reports false, nothing is recounted and no event is raised.
            if (repository.UpdateNews(newsUid))
            {
                // Only entries of the last 180 days are counted, so an older entry that is still
                // unread no longer adds to UnreadNews.
                List<News> newsList = repository.GetLatestNews(WFApplicationState.CurrentCulture, DateTime.UtcNow.AddDays(-180d));
                if (newsList != null)
                {
                    UnreadNews = newsList.Count(n => n.IsRead == false);
                    UnreadNewsChanged();
                }
            }
        }
    }
}
