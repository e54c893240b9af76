using Android.App;

namespace Bririfen.Droid.Infrastructure
{
    static class Platform
    {

        /// <summary>
        /// Convert DP (device independent pixel) To device pixel. Use ConvertPixelsToDp(float px) for the reverse usage.
        /// </summary>
        /// <param name="dp"></param>
        /// <returns></returns>
        internal static int ConvertDpToPixel(float dp)
        {
            var metrics = Application.Context.Resources.DisplayMetrics;
            // DensityDpi divided by 160 is the scale factor. For example, 480 dpi gives 3.0, so 3
            // dp becomes 9 px; the int cast truncates.
            return (int)(dp * ((int)metrics.DensityDpi / 160f));// 160 = NexusOne Standard
        }

        internal static int ConvertPixelsToDp(float px)
        {
            var metrics = Application.Context.Resources.DisplayMetrics;
            return (int)(px / ((int)metrics.DensityDpi / 160f)); // 160 = NexusOne Standard
        }
    }
}
