// Stand-in for libvideo (not served): looks a video up on its YouTube watch page and lists the streams the page names.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace libvideo.YouTube
{
    public class YouTubeClient
    {
        private const string playerResponseMarker = "ytInitialPlayerResponse = ";

        private static readonly HttpClient httpClient = new HttpClient();

        public static YouTubeClient Default { get; } = new YouTubeClient();

        public async Task<IEnumerable<YouTubeVideo>> GetAllVideosAsync(string videoUri)
        {
            string page = await httpClient.GetStringAsync(videoUri);
            int start = page.IndexOf(playerResponseMarker, StringComparison.Ordinal);
            if (start < 0)
            {
                throw new InvalidOperationException("The page names no video.");
            }
            Utf8JsonReader reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(page.Substring(start + playerResponseMarker.Length)));
            using (JsonDocument playerResponse = JsonDocument.ParseValue(ref reader))
            {
                List<YouTubeVideo> videos = new List<YouTubeVideo>();
                // Only the "formats" list is read, and each entry must carry a plain "url";
                // libvideo also lists the adaptive audio-only and video-only streams.
                if (playerResponse.RootElement.TryGetProperty("streamingData", out JsonElement streamingData)
                    && streamingData.TryGetProperty("formats", out JsonElement formats))
                {
                    foreach (JsonElement format in formats.EnumerateArray())
                    {
                        videos.Add(new YouTubeVideo
                        {
                            Uri = format.GetProperty("url").GetString(),
                            Resolution = format.TryGetProperty("height", out JsonElement height) ? height.GetInt32() : -1
                        });
                    }
                }
                return videos;
            }
        }
    }

    public class YouTubeVideo
    {
        public string Uri { get; set; }

        public int Resolution { get; set; }
    }
}
