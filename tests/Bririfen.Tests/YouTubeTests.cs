/*
 * Asks the video service for a stream address. For a known id, it checks the exact address and
 * downloads it to confirm it is an MP4 file. For an unknown id, it expects null.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Bririfen.SharedLib.Services;
using Xunit;

namespace Bririfen.Tests
{
    public class YouTubeTests
    {
        [Fact]
        public async Task GetVideoURL_GivesAPlayableStreamOfAKnownVideo()
        {
            Uri videoURL = await new YouTubeURIService().GetVideoURL("wagPD3demo1");

            Assert.Equal("https://www.youtube.com/videoplayback/wagPD3demo1/720.mp4", videoURL.OriginalString);
            using (HttpClient client = new HttpClient())
            {
                byte[] video = await client.GetByteArrayAsync(videoURL);
                // In an MP4 file, bytes 4 to 7 hold the type of the first box, which is "ftyp".
                Assert.Equal("ftyp", Encoding.ASCII.GetString(video, 4, 4));
            }
        }

        [Fact]
        public async Task GetVideoURL_GivesNoneForAnUnknownVideo()
        {
            Assert.Null(await new YouTubeURIService().GetVideoURL("unknownVid1"));
        }
    }
}
