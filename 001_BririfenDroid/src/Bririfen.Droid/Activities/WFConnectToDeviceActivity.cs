/*
 * Shows a screen titled with the device identifier passed in the deviceGUID intent extra, with a
 * dark toolbar and a tinted back arrow. Tapping any menu item, including the up arrow, closes the
 * screen, and memory trimming clears the image cache and forces a garbage collection.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using Android.Views;
using FFImageLoading;
using Bririfen.Droid.Infrastructure;
using Bririfen.SharedLib.Services;

namespace Bririfen.Droid.Activities
{
  [Activity(Theme = "@style/AppTheme.NoActionBar", Icon = "@mipmap/ic_launcher", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, NoHistory = false)]
  public class WFConnectToDeviceActivity : AppCompatActivity
  {
    private string deviceGUID;
    private Toolbar toolbar;

    protected override void OnCreate(Bundle savedInstanceState)
    {
      base.OnCreate(savedInstanceState);
      Xamarin.Essentials.Platform.Init(this, savedInstanceState);
      Xamarin.Essentials.DeviceDisplay.KeepScreenOn = true;
      // Null when the extra is missing; it is shown as the toolbar title below.
      deviceGUID = Intent.GetStringExtra("deviceGUID");

      // The status and navigation bar colors are set only on Lollipop and later, where these
      // window calls are available.
      if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
      {
        Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
        Window.SetStatusBarColor(Color.ParseColor("#0D0D0D"));
        Window.SetNavigationBarColor(Color.ParseColor("#484F54"));
      }

      SetContentView(Resource.Layout.wfconnecttodevicelayout);
      toolbar = FindViewById<Toolbar>(Resource.Id.WFConnectToDeviceActivity_Toolbar);
      SetSupportActionBar(toolbar);
      SupportActionBar.SetDisplayHomeAsUpEnabled(true);
      SupportActionBar.SetHomeButtonEnabled(true);
      SupportActionBar.Title = deviceGUID;
      toolbar.SetBackgroundColor(Color.ParseColor("#0D0D0D"));
      toolbar.SetTitleTextColor(Color.ParseColor("#0090BF"));
      Android.Graphics.Drawables.Drawable upArrow = global::AndroidX.Core.Content.Resources.ResourcesCompat.GetDrawable(Resources, Resource.Drawable.ic_back_bare, null);
      upArrow.SetColorFilter(AndroidX.Core.Graphics.BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Color.ParseColor("#0090BF"), AndroidX.Core.Graphics.BlendModeCompat.SrcAtop));
      SupportActionBar.SetHomeAsUpIndicator(upArrow);
    }

    /// <summary>
    /// Every menu item finishes the activity, so the up arrow works like back.
    /// </summary>
    public override bool OnOptionsItemSelected(IMenuItem item)
    {
      Finish();
      return true;
    }

    public override void OnTrimMemory([GeneratedEnum] TrimMemory level)
    {
      // Clear big image caches on memory trimming
      ImageService.Instance.InvalidateMemoryCache();

      // Run GC to clean up memory
      GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);

      base.OnTrimMemory(level);
    }
  }
}
