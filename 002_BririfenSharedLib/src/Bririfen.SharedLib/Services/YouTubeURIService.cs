/*
 * Turns a YouTube video id into a direct stream address. It asks the libvideo client for every
 * stream of the watch page, then picks one by a fixed order of resolutions. Any exception, or a
 * page with no stream at a listed resolution, gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using libvideo.YouTube;

namespace Bririfen.SharedLib.Services
{
    public class YouTubeURIService
    {
        private const string watchURL = "https://www.youtube.com/watch?v=";

        // Up to 720p the best first, then the larger ones.
        private static readonly YouTubeQuality[] preferredQualities =
        {
            YouTubeQuality.Quality720P,
            YouTubeQuality.Quality520P,
            YouTubeQuality.Quality480P,
            YouTubeQuality.Quality360P,
            YouTubeQuality.Quality270P,
            YouTubeQuality.Quality240P,
            YouTubeQuality.Quality144P,
            YouTubeQuality.Quality1080P,
            YouTubeQuality.Quality2160P
        };

        public async Task<Uri> GetVideoURL(string videoId)
        {
            try
            {
                IEnumerable<YouTubeVideo> videos = await YouTubeClient.Default.GetAllVideosAsync(watchURL + Uri.EscapeDataString(videoId));
                foreach (YouTubeQuality quality in preferredQualities)
                {
                    // Qualities are tried in list order, so a 720p stream wins over a 1080p one
                    // when both exist. Streams whose height GetQuality maps to Unknown are never
                    // chosen.
                    YouTubeVideo video = videos.FirstOrDefault(v => GetQuality(v.Resolution) == quality);
                    if (video != null)
                    {
                        return new Uri(video.Uri);
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a pixel height to the enum by exact match; any other height, such as 1440, gives
        /// Unknown.
        /// </summary>
        private static YouTubeQuality GetQuality(int resolution)
        {
            switch (resolution)
            {
                case 144: return YouTubeQuality.Quality144P;
                case 240: return YouTubeQuality.Quality240P;
                case 270: return YouTubeQuality.Quality270P;
                case 360: return YouTubeQuality.Quality360P;
                case 480: return YouTubeQuality.Quality480P;
                case 520: return YouTubeQuality.Quality520P;
                case 720: return YouTubeQuality.Quality720P;
                case 1080: return YouTubeQuality.Quality1080P;
                case 2160: return YouTubeQuality.Quality2160P;
                default: return YouTubeQuality.Unknown;
            }
        }
    }
}
