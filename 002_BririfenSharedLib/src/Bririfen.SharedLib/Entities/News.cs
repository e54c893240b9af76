/*
 * News item that is both a row in a SQLite table and an object read from JSON. The JSON gives a
 * Unix timestamp, uid, title, thumbnail URL and short text. Id, Language, TimeStamp and IsRead are
 * kept only locally. UnixTimeStamp is never stored, so ConvertTimestamp must run after reading
 * JSON and before saving to fill TimeStamp.
 */
using System;
using SQLite;
using Newtonsoft.Json;

namespace Bririfen.SharedLib.Entities
{
    [Table(nameof(News))]
    public class News
    {
        public News()
        {
        }

        [PrimaryKey]
        [AutoIncrement]
        [JsonIgnore]
        public int Id { get; set; }

        /// <summary>
        /// The column holds at most two characters.
        /// </summary>
        [MaxLength(2)]
        [JsonIgnore]
        public String Language { get; set; }

        [JsonIgnore]
        public DateTime TimeStamp { get; set; }

        [JsonProperty(PropertyName = "timestamp")]
        [Ignore]
        public Int64 UnixTimeStamp { get; set; }

        [JsonProperty(PropertyName = "uid")]
        public String NewsUid { get; set; }

        [JsonProperty(PropertyName = "title")]
        public String Title { get; set; }

        [JsonProperty(PropertyName = "thumbnail_url")]
        public String ThumbnailURL { get; set; }

        [JsonProperty(PropertyName = "text_plain_short")]
        public String Content { get; set; }

        [JsonIgnore]
        public bool IsRead { get; set; }

        public void ConvertTimestamp()
        {
            // Unix timestamps count seconds from this UTC start point.
            DateTime utcTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime time = utcTime.AddSeconds(UnixTimeStamp).ToLocalTime();

            // Moves to midnight of the next local day, e.g. 1970-01-01 13:00 local becomes
            // 1970-01-02 00:00.
            time = time.AddDays(1).Date;
            TimeStamp = time.ToLocalTime();
        }
    }
}
