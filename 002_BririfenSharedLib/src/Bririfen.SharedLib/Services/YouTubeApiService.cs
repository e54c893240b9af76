/*
 * Declares YouTubeQuality, backed by short: fixed resolutions from 144p to 2160p, then Low, Medium
 * and High levels, plus NotAvailable and Unknown.
 */
using System.Net.Http;
using libvideo.YouTube;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;

namespace Bririfen.SharedLib.Services
{
    public enum YouTubeQuality : short
    {
        Quality144P,
        Quality240P,
        Quality270P,
        Quality360P,
        Quality480P,
        Quality520P,
        Quality720P,
        Quality1080P,
        Quality2160P,
        QualityLow,
        QualityMedium,
        QualityHigh,
        NotAvailable,
        Unknown
    }
}
