/*
 * Loads images into ImageViews through the FFImageLoading singleton, which a static constructor
 * configures once with its own HttpClient. Two methods load from a URL, with or without corners
 * rounded to 10 dp. The third loads a file from the application bundle with rounding. The URL
 * methods can first evict the URL from every cache. All three can show a bundled placeholder while
 * loading. Each method swallows all exceptions, so callers are never told that a load failed.
 */
using Android.Widget;
using FFImageLoading;
using FFImageLoading.Cache;
using FFImageLoading.Config;
using FFImageLoading.Transformations;
using FFImageLoading.Work;
using System.Threading.Tasks;
using System.Net.Http;
using Bririfen.Droid.Infrastructure;

namespace Bririfen.Droid.Services
{
    /// <summary>
    /// Utility class to serve a preconfigured image loading implementation.
    /// </summary>
    public class ImageLoaderService
    {
        /// <summary>
        /// Runs once, before the first static member is used, so Initialize always happens before
        /// any load call below.
        /// </summary>
        static ImageLoaderService()
        {
            var config = new Configuration() { HttpClient = new HttpClient() };
            ImageService.Instance.Initialize(config);
        }

        /// <summary>
        /// The awaited task covers both the optional cache eviction and the load into target, so
        /// the image is in place when the task completes.
        /// </summary>
        public static async Task LoadImageToViewAsync(string imageURL, ImageView target, bool showLoadingPlaceHolder, bool reloadFromWeb)
        {
            try
            {

                if (reloadFromWeb)
                {
                    // CacheType.All evicts the URL from the memory and disk caches, so the load
                    // below has to fetch it again.
                    await ImageService.Instance.InvalidateCacheEntryAsync(imageURL, CacheType.All, false); //if we have, clear it
                }

                if (showLoadingPlaceHolder)
                {
                    // The radius is 10 dp converted to pixels on each call. For example, at 320
                    // dpi the conversion is 10 * (320 / 160) = 20 px.
                    await ImageService.Instance.LoadUrl(imageURL)
                                                .LoadingPlaceholder("placeholder.jpg", ImageSource.ApplicationBundle)
                                                .Transform(new CornersTransformation(Platform.ConvertDpToPixel(10), CornerTransformType.AllRounded))
                                                .IntoAsync(target);

                }
                else
                {
                    await ImageService.Instance.LoadUrl(imageURL)
                                    .Transform(new CornersTransformation(Platform.ConvertDpToPixel(10), CornerTransformType.AllRounded))
                                    .IntoAsync(target);
                }
            }
            catch { }
        }

        // This loader does not apply any rounded corners = no Transform was applied
        public static async Task LoadImageToViewNoRoundingAsync(string imageURL, ImageView target, bool showLoadingPlaceHolder, bool reloadFromWeb)
        {
            try
            {
                // Load from Web?
                if (reloadFromWeb)
                {
                    await ImageService.Instance.InvalidateCacheEntryAsync(imageURL, CacheType.All, false); //if we have, clear it
                }

                if (showLoadingPlaceHolder)
                {
                    await ImageService.Instance.LoadUrl(imageURL)
                                                .LoadingPlaceholder("placeholder.jpg", ImageSource.ApplicationBundle)
                                                .IntoAsync(target);

                }
                else
                {
                    await ImageService.Instance.LoadUrl(imageURL)
                                               .IntoAsync(target);
                }
            }
            catch { }
        }

        /// <summary>
        /// This method is async void, so callers cannot await it or see when it finishes.
        /// Exceptions are caught inside it.
        /// </summary>
        public static async void LoadImageAssetToView(string imagePath, ImageView target, bool showLoadingPlaceHolder)
        {
            try
            {
                if (showLoadingPlaceHolder)
                {
                    // imagePath is resolved from the application bundle, the same source the
                    // placeholder comes from.
                    await ImageService.Instance.LoadFileFromApplicationBundle(imagePath)
                                                .LoadingPlaceholder("placeholder.jpg", ImageSource.ApplicationBundle)
                                                .Transform(new CornersTransformation(Platform.ConvertDpToPixel(10), CornerTransformType.AllRounded))
                                                .IntoAsync(target);

                }
                else
                {
                    await ImageService.Instance.LoadFileFromApplicationBundle(imagePath)
                                    .Transform(new CornersTransformation(Platform.ConvertDpToPixel(10), CornerTransformType.AllRounded))
                                    .IntoAsync(target);
                }
            }
            catch { }
        }
    }
}
