/*
 * Stores app settings as one SQLite row whose AppSettings column holds a JSON string-to-string
 * dictionary, with AppSettingsDict as its unmapped in-memory form. GetAppSetting and SetAppSetting
 * deserialize the column on first use when the dictionary is still null. SetAppSetting
 * reserializes after every write, so the column always reflects the dictionary before the row is
 * saved. LAST_NEWS_UPDATE and PRIVACY_POPUP_SHOWN are key names whose value equals their own
 * identifier.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace Bririfen.SharedLib.Entities
{
    public class Settings
    {
        #region Settings

        public const String LAST_NEWS_UPDATE = nameof(LAST_NEWS_UPDATE);
        public const String PRIVACY_POPUP_SHOWN = nameof(PRIVACY_POPUP_SHOWN);

        #endregion


        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }

        public int AppVersion { get; set; }

        public String AppSettings { get; set; }

        [Ignore]
        public Dictionary<string, string> AppSettingsDict { get; set; }

        public void Serialize()
        {
            // The column is cleared first, so a null or empty dictionary is stored as null rather
            // than as "{}".
            AppSettings = null;
            if (AppSettingsDict != null && AppSettingsDict.Count > 0)
                AppSettings = Newtonsoft.Json.JsonConvert.SerializeObject(AppSettingsDict);
        }
        public void Deserialize()
        {
            // A null column leaves AppSettingsDict unchanged.
            if (AppSettings != null)
                AppSettingsDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(AppSettings);
        }

        public string GetAppSetting(string key)
        {
            String value = null;

            if (AppSettingsDict == null && AppSettings != null) Deserialize();

            // A missing key returns null.
            if (AppSettingsDict != null && AppSettingsDict.ContainsKey(key)) value = AppSettingsDict[key];

            return value;
        }

        public void SetAppSetting(string key, string value)
        {
            if (AppSettingsDict == null && AppSettings != null) Deserialize();

            if (AppSettingsDict == null) AppSettingsDict = new Dictionary<string, string>();

            if (AppSettingsDict.ContainsKey(key))
            {
                AppSettingsDict[key] = value;
            }
            else
            {
                AppSettingsDict.Add(key, value);
            }
            Serialize();
        }
    }
}
