/*
 * Loads news for the current culture into NewsList, first from the local repository and then from
 * the news service, and publishes progress through NewsState and property changes. GetNewsAsync
 * merges fetched items into the list and the repository, stores the update time as a setting, and
 * pushes the unread count to the news service. It also tracks connectivity changes through an
 * event handler that is attached on construction and detached in Dispose.
 */
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bririfen.SharedLib.Data;
using Bririfen.SharedLib.Entities;
using Bririfen.SharedLib.Enums;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Services;

namespace Bririfen.SharedLib.ViewModels
{
    public class WFNewsViewModel : WFViewModelBase
    {
        public WFNewsViewModel()
        {
            NewsList = new List<News>();
            // Culture "en" adds no path segment; another culture, such as "de", adds "de/" before
            // "news".
            string lang = (WFApplicationState.CurrentCulture == "en") ? string.Empty : WFApplicationState.CurrentCulture + "/";
            Bririfen_URL = "https://www.company.example/" + lang + "news";
            Task.Factory.StartNew(() =>
            {
                // Removing before adding keeps this instance's handler registered only once.
                CrossConnectivity.Current.ConnectivityChanged -= Current_ConnectivityChanged;
                CrossConnectivity.Current.ConnectivityChanged += Current_ConnectivityChanged;
            });
        }

        public bool IsConnected { get; set; }
        public bool IsGettingNews { get; set; }
        public ENewsState NewsState { get; set; }
        public List<News> NewsList { get; set; }
        public string Bririfen_URL { get; set; }

        /// <summary>
        /// IsGettingNews makes an overlapping call return at once; any exception is turned into
        /// NewsError by the catch below.
        /// </summary>
        public async void GetNewsAsync(bool forceRefresh)
        {
            if (IsGettingNews) return;
            IsGettingNews = true;
            // A normal load clears the list and shows up to 180 days of stored news; a forced
            // refresh keeps the current list and merges into it.
            if (!forceRefresh)
            {
                NewsList.Clear();
            }
            try
			{
				AppRepository repository = new AppRepository();
				if (!forceRefresh)
				{
					NewsList = repository.GetLatestNews(WFApplicationState.CurrentCulture, DateTime.UtcNow.AddDays(-180d));
					if (NewsList.Count > 0)
					{
						NewsService.Instance().UnreadNews = NewsList.Where(n => n.IsRead == false).Count();
                        NewsService.Instance().UnreadNewsChanged();
					}
					OnPropertyChanged(nameof(NewsList));
					// Yields once after publishing the stored list and before the network fetch
					// starts.
					await Task.Delay(1);
				}
                // Fetches when nothing is stored, when no fetch has succeeded yet in this
                // application run, or when forced.
                if ((NewsList.Count == 0 || !WFApplicationState.NewsUpdateChecked) || forceRefresh)
                {
                    DateTime lastNewsUpdate = DateTime.UtcNow.AddDays(-180d);
                    string lastNewsUpdateSetting = repository.GetSettings().GetAppSetting(Settings.LAST_NEWS_UPDATE);
                    // The stored value is file time and is only used when news is already listed;
                    // with an empty list the fetch goes back 180 days.
                    if (!string.IsNullOrWhiteSpace(lastNewsUpdateSetting) && NewsList.Count > 0)
                    {
                        lastNewsUpdate = DateTime.FromFileTimeUtc(long.Parse(lastNewsUpdateSetting));
                    }
                    List<News> getNews = await NewsService.Instance().GetNewsSinceAsync(lastNewsUpdate);
                    if (getNews != null)
                    {
						WFApplicationState.NewsUpdateChecked = true;
						if (getNews.Count > 0)
						{
							getNews.ForEach(r =>
							{
								r.ConvertTimestamp();
								r.Language = WFApplicationState.CurrentCulture;
								if (string.IsNullOrWhiteSpace(r.ThumbnailURL)) r.ThumbnailURL = "https://www.company.example/fileadmin/static/public/images/rte-default-image.jpg";
								// On a first load with an empty list, items older than 30 days
								// come in already read; an item from 45 days ago is marked read,
								// one from 10 days ago is not.
								if (NewsList.Count == 0)
								{
									if (r.TimeStamp < DateTime.UtcNow.AddDays(-30d))
									{
										r.IsRead = true;
									}
								}
							});
							// Items are taken oldest first and each is inserted at index 0, so the
							// newest ends up on top; an item whose uid and language are already
							// listed is skipped.
							getNews.OrderBy(r => r.TimeStamp).ToList().ForEach(r =>
							{
								if (NewsList.FirstOrDefault(n => n.NewsUid == r.NewsUid && n.Language == r.Language) == null)
								{
									repository.InsertNews(r);
									NewsList.Insert(0, r);
								}
							});
							// The update time is saved only when new items arrived, so an empty
							// result fetches from the same point next time.
							await repository.UpdateSettingsAsync(Settings.LAST_NEWS_UPDATE, DateTime.UtcNow.ToFileTimeUtc().ToString());
							OnPropertyChanged(nameof(NewsList));
                            NewsState = ENewsState.WeGotNews;
                            OnPropertyChanged(nameof(NewsState));
						}
						else if (forceRefresh)
						{
							NewsState = ENewsState.UpToDate;
							OnPropertyChanged(nameof(NewsState));
						}
                    }
                    else if (forceRefresh || NewsList.Count == 0)
                    {
                        NewsState = ENewsState.NewsError;
                        OnPropertyChanged(nameof(NewsState));
                    }
                }
				// Recomputes the unread count from the final list, whichever path was taken.
				NewsService.Instance().UnreadNews = NewsList.Where(n => n.IsRead == false).Count();
				NewsService.Instance().UnreadNewsChanged();
			}
			catch
			{
				NewsState = ENewsState.NewsError;
				OnPropertyChanged(nameof(NewsState));
			}
			finally
            {
                // Releases the guard even after an exception, so a later call can fetch again.
                IsGettingNews = false;
            }
        }

        public override void Dispose()
        {
            CrossConnectivity.Current.ConnectivityChanged -= Current_ConnectivityChanged;
            base.Dispose();
        }

        private void Current_ConnectivityChanged(object sender, Plugin.Connectivity.Abstractions.ConnectivityChangedEventArgs e)
        {
            // Only a change to connected raises a notification.
            if (e.IsConnected)
            {
                IsConnected = true;
                OnPropertyChanged(nameof(IsConnected));
            }
            else
            {
                IsConnected = false;
            }
        }


    }
}
