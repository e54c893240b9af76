/*
 * Maps a news item from JSON through Newtonsoft.Json attributes, using snake_case names such as
 * text_plain_short and thumbnail_url. The time arrives in UnixTimeStamp as milliseconds since the
 * Unix epoch, and TimeStampNew turns it into a local calendar date on each read. Loaded, IsUnread
 * and TimeStamp are marked JsonIgnore, so they hold only app-side state.
 */
namespace Bririfen.SharedLib.Models
{
    using Newtonsoft.Json;
    using System;

    public class WFNews
    {
        [JsonProperty(PropertyName = "uid")]
        public string NewsUid { get; set; }

        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }

        [JsonProperty(PropertyName = "subtitle")]
        public string SubTitle { get; set; }

        [JsonProperty(PropertyName = "text_plain_short")]
        public string Content { get; set; }

        /// <summary>
        /// Property to warp the UnixTimeStamp to local time.
        /// </summary>
        [JsonIgnore]
        public DateTime TimeStampNew
        {
            // Adds the milliseconds to the Unix epoch in UTC, converts the result to the local
            // time zone, and drops the time of day. A value of 86400000 is exactly one day after
            // the epoch, and a time near midnight UTC can land on a different date depending on
            // the zone.
            get
            {
                DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
                dtDateTime = dtDateTime.AddMilliseconds(UnixTimeStamp);
                dtDateTime = dtDateTime.ToLocalTime();
                return dtDateTime.Date;
            }
        }

        // Have to annotate the TimeStamp property with the JsonIgnore attribute
        // to prevent the serializer from trying to serialize both the TimeStamp and TimeStampNew properties.
        [JsonIgnore]
        public DateTime TimeStamp { get; set; }

        [JsonProperty(PropertyName = "timestamp")]
        public long UnixTimeStamp { get; set; }

        [JsonProperty(PropertyName = "thumbnail_url")]
        public string ThumbnailURL { get; set; }

        [JsonProperty(PropertyName = "image_url")]
        public string ImageURL { get; set; }

        [JsonProperty(PropertyName = "video_id")]
        public string YouTubeVideoId { get; set; }

        [JsonProperty(PropertyName = "video_url")]
        public string YouTubeVideoURL { get; set; }

        [JsonProperty(PropertyName = "video_thumbnail")]
        public string YouTubeThumbnailURL { get; set; }

        [JsonProperty(PropertyName = "text_formated")]
        public string ContentFull { get; set; }

        [JsonIgnore]
        public bool Loaded { get; set; }

        [JsonIgnore]
        public bool IsUnread { get; set; }
    }
}
