using System;
using System.Linq;
using System.Threading.Tasks;
using Bririfen.SharedLib.Entities;
using SQLite;
using System.Collections.Generic;
using System.IO;

namespace Bririfen.SharedLib.Data
{
    public class AppRepository
    {
        /// <summary>
        /// One cached Settings object is shared by every instance; once loaded it is never reread
        /// from the database.
        /// </summary>
        static Settings settings = null;

        static String dbName = "Bririfen.db3";
        /// <summary>
        /// Computed when an instance is constructed, so it uses whatever dbName holds at that
        /// moment.
        /// </summary>
        String pathToDatabase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), dbName);

        /// <summary>
        /// Has an effect only if called before an AppRepository is created; instances built earlier
        /// keep the old file name.
        /// </summary>
        public static void PreInit()
        {
            dbName = ".Bririfen.db3";
        }

        /// <summary>
        /// Must run before the other methods, because their queries fail without the tables.
        /// CreateTable leaves existing tables and rows in place.
        /// </summary>
        public void InitDatabase()
        {
            using (var conn = new SQLiteConnection(pathToDatabase))
            {
                conn.CreateTable<Settings>();
                conn.CreateTable<DeviceConfig>();
                conn.CreateTable<DeviceAccess>();

                conn.CreateTable<News>();
            }
        }

        public void UpdateDatabase()
        {
            GetSettings();
        }


        #region Settings

        /// <summary>
        /// Only the first Settings row is used. If the table is empty, a row with defaults is
        /// inserted, so later calls always find one.
        /// </summary>
        public Settings GetSettings()
        {
            if (settings == null)
            {
                using (var conn = new SQLiteConnection(pathToDatabase))
                {
                    settings = conn.Table<Settings>().FirstOrDefault();
                    if (settings == null)
                    {
                        settings = new Settings();
                        settings.SetAppSetting(nameof(Settings.LAST_NEWS_UPDATE), null);
                        settings.SetAppSetting(Settings.PRIVACY_POPUP_SHOWN, "false");
                        conn.Insert(settings);
                    }
                }
            }
            return settings;
        }


        /// <summary>
        /// Needs GetSettings to have run first; otherwise settings is null and the update is
        /// dropped without notice. The cached value changes before the write, so it keeps the new
        /// value even if the write fails.
        /// </summary>
        public async Task UpdateSettingsAsync(String key, String value)
        {
            try
            {
                var db = new SQLiteAsyncConnection(pathToDatabase);

                settings.SetAppSetting(key, value);
                await db.UpdateAsync(settings);
            }
            catch (Exception ex)
            {

            }
        }
        #endregion

        #region News

        /// <summary>
        /// Newest first. Null means the query failed, while an empty list means nothing matched.
        /// </summary>
        public List<News> GetLatestNews(string language, DateTime dateSince)
        {
            try
            {
                using (var conn = new SQLiteConnection(pathToDatabase))
                {
                    return conn.Table<News>().Where(n => n.Language == language && n.TimeStamp >= dateSince).OrderByDescending(n => n.TimeStamp).ToList();
                }
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Counts unread items among the 10 newest only, so the result is 0 to 10. It also returns
        /// 0 when the query fails.
        /// </summary>
        public int GetUnreadNews()
        {
            try
            {
                using (var conn = new SQLiteConnection(pathToDatabase))
                {
                    return conn.Table<News>().OrderByDescending(n => n.TimeStamp).Take(10).ToList().Count(n => n.IsRead == false);
                }
            }
            catch (Exception e)
            {
                return 0;
            }
        }


        public bool InsertNews(News news)
        {
            try
            {
                using (var conn = new SQLiteConnection(pathToDatabase))
                {
                    conn.Insert(news);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true even when no item has this uid. Only the first match is marked as read.
        /// </summary>
        public bool UpdateNews(string newsUid)
        {
            try
            {
                using (var conn = new SQLiteConnection(pathToDatabase))
                {
                    var news = conn.Table<News>().FirstOrDefault(n => n.NewsUid == newsUid);
                    if (news != null)
                    {
                        news.IsRead = true;
                        conn.Update(news);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool DeleteNews(News news)
        {
            try
            {
                using (var conn = new SQLiteConnection(pathToDatabase))
                {
                    conn.Delete(news);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        #endregion


        #region DeviceConfig

        public List<DeviceConfig> GetDeviceConfigs(string deviceType)
        {
            try
            {
                using (var conn = new SQLiteConnection(pathToDatabase))
                {
                    // Sorted by ConfigName in descending order. Null means the query failed.
                    return conn.Table<DeviceConfig>().Where(d => d.DeviceType == deviceType).OrderByDescending(n => n.ConfigName).ToList();
                }
            }
            catch (Exception e)
            {
                return null;
            }
        }

        public DeviceConfig GetDeviceConfig(string configName, string deviceType)
        {
            try
            {
                using (var conn = new SQLiteConnection(pathToDatabase))
                {
                    // Name compare ignores case but the device type must match exactly. A null
                    // configName or failed query yields null, like a miss.
                    return conn.Table<DeviceConfig>().FirstOrDefault(d => d.ConfigName.ToLower() == configName.ToLower() && d.DeviceType == deviceType);
                }
            }
            catch (Exception e)
            {
                return null;
            }
        }

        public bool InsertDeviceConfig(DeviceConfig deviceConfig)
        {
            try
            {
                using (var conn = new SQLiteConnection(pathToDatabase))
                {
                    conn.Insert(deviceConfig);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool UpdateDeviceConfig(DeviceConfig deviceConfig)
        {
            try
            {
                using (var conn = new SQLiteConnection(pathToDatabase))
                {
                    conn.Update(deviceConfig);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool DeleteDeviceConfig(DeviceConfig deviceConfig)
        {
            try
            {
                using (var conn = new SQLiteConnection(pathToDatabase))
                {
                    conn.Delete(deviceConfig);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        #endregion


        #region DeviceAccess

        public DeviceAccess GetDeviceAccess(string deviceToken)
        {
            try
            {
                using (var conn = new SQLiteConnection(pathToDatabase))
                {
                    // Null covers both "no such token" and a failed query.
                    return conn.Table<DeviceAccess>().FirstOrDefault(d => d.DeviceToken == deviceToken);
                }
            }
            catch (Exception e)
            {
                return null;
            }
        }

        public bool InsertDeviceAccess(DeviceAccess deviceAccess)
        {
            try
            {
                using (var conn = new SQLiteConnection(pathToDatabase))
                {
                    conn.Insert(deviceAccess);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool UpdateDeviceAccess(DeviceAccess deviceAccess)
        {
            try
            {
                using (var conn = new SQLiteConnection(pathToDatabase))
                {
                    conn.Update(deviceAccess);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool DeleteDeviceAccess(DeviceAccess deviceAccess)
        {
            try
            {
                using (var conn = new SQLiteConnection(pathToDatabase))
                {
                    conn.Delete(deviceAccess);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        #endregion

    }
}
