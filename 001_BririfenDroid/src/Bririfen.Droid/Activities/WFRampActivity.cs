/*
 * Opens the ramp generator screen for a connected device on top of WFDeviceConnectedActivityBase,
 * keeping the display awake while it runs. OnCreate calls the base first, initializes
 * Xamarin.Essentials and then loads the shared device_connected layout. It styles the toolbar with
 * a localized HTML title and a tinted back arrow. The setup matches WFOutputActivity's except for
 * the title key.
 */
using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using AndroidX.Core.Content.Resources;
using AndroidX.Core.Graphics;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Plugin.BluetoothLE;
using Bririfen.Droid.Infrastructure;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Newtonsoft.Json;

using Xamarin.Essentials;
using AndroidX.AppCompat.Widget;
using Android.Content.PM;
using Android.Graphics;

namespace Bririfen.Droid.Activities
{
    [Activity(Theme = "@style/AppTheme.NoActionBar", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, NoHistory = false)]
    public class WFRampActivity : WFDeviceConnectedActivityBase
    {
 
        private AndroidX.AppCompat.Widget.Toolbar toolbar;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The base setup runs before the Essentials initialization and layout inflation below.
            base.OnCreate(savedInstanceState);
            // Xamarin.Essentials needs this activity before DeviceDisplay is used on the next
            // line.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Xamarin.Essentials.DeviceDisplay.KeepScreenOn = true;

            SetContentView(Resource.Layout.device_connected);
            this.toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.device_connected_toolbar);
            SetSupportActionBar(this.toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(true);
            this.toolbar.SetBackgroundColor(Android.Graphics.Color.ParseColor("#0D0D0D"));
            this.toolbar.SetTitleTextColor(Android.Graphics.Color.ParseColor("#FFFFFF"));
            // The plain title is cleared so that only the formatted title set through
            // TitleFormatted shows.
            this.toolbar.Title = null;
            string toolbarTitle = ToolbarTitleFormatter.Format(LocalizedString.GetString("RampGenerator"));
            SupportActionBar.TitleFormatted = ToolbarTitleFormatter.HtmlFormat(toolbarTitle);

            var backarrow = ResourcesCompat.GetDrawable(Resources, Resource.Drawable.arrow_back_24dp, null);
            // SrcAtop recolors only the arrow's drawn pixels.
            backarrow.SetColorFilter(BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Android.Graphics.Color.ParseColor("#FFFFFF"), BlendModeCompat.SrcAtop));
            SupportActionBar.SetHomeAsUpIndicator(backarrow);

        }
    }
}
