/*
 * Shows a Toast on the application context and recolors its text and background when the OS major
 * version is 10 or lower. The isAlert flag only picks which background color string is used. Apart
 * from that color, both branches build, style and show the toast in the same way.
 */
using Android.App;
using Android.Graphics;
using Android.Widget;
using AndroidX.Core.Graphics;

namespace Bririfen.Droid.Infrastructure
{
    /// <summary>
    /// Bririfen Toaster Class to replace Xamarin Toast with custom design. 
    /// </summary>
    public static class Toaster
    {
        /// <summary>
        /// Shows a toast with basic print style.
        /// </summary>
        /// <param name="toastText">Text to display.</param>
        /// <param name="toastLength">Display duration.</param>
        public static void ShowToast(string toastText, bool isAlert = false, ToastLength toastLength = ToastLength.Long)
        {
            if (isAlert)
            {
                var toast = Toast.MakeText(Application.Context, toastText, toastLength);

                // The styling needs toast.View, so on newer major versions this branch is skipped
                // and the toast keeps the platform's default look.
                if (Xamarin.Essentials.DeviceInfo.Version.Major <= 10)
                {
                    var toastView = toast.View;
                    var toastMessage = (TextView)toastView.FindViewById(Android.Resource.Id.Message);
                    toastMessage.SetTextColor(Color.ParseColor("#FFFFFF"));
                    // SrcIn tints the existing background drawable with the color and keeps the
                    // drawable's shape.
                    toastView.Background.SetColorFilter(BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Color.ParseColor("#AC162C"), AndroidX.Core.Graphics.BlendModeCompat.SrcIn));
                }
                toast.Show();

            }
            else
            {
                // Same steps as the alert branch, with a different background color string.
                var toast = Toast.MakeText(Application.Context, toastText, toastLength);
                if (Xamarin.Essentials.DeviceInfo.Version.Major <= 10)
                {
                    var toastView = toast.View;
                    var toastMessage = (TextView)toastView.FindViewById(Android.Resource.Id.Message);
                    toastMessage.SetTextColor(Color.ParseColor("#FFFFFF"));
                    toastView.Background.SetColorFilter(BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Color.ParseColor("#0090BF"), AndroidX.Core.Graphics.BlendModeCompat.SrcIn));
                }

                toast.Show();
            }
        }
    }
}
