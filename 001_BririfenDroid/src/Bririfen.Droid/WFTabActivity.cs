/*
 * Runs the per-device screen: three bottom-bar pages shown by ShowFragment, with the Bluetooth
 * state watched through a WFConfigViewModel. Adapter power-off or loss of authorisation, a
 * disconnect, a Back press, any toolbar option, and a missing or disconnected device found in
 * OnResume all go through BackToDeviceList. BackToDeviceList sets FirstViewIndex to 1, starts
 * WFDrawerActivity and finishes this activity, at most once per instance. View model subscriptions
 * are added in OnCreate and OnResume and removed in OnPause and OnDestroy. OnPause clears
 * BTLEDeviceService's device unless DoNotDisconnect was called after the latest OnResume;
 * OnDestroy always clears it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using FFImageLoading;
using Google.Android.Material.BottomNavigation;
using Plugin.BluetoothLE;
using Bririfen.Droid.Fragments;
using Bririfen.Droid.Infrastructure;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Bririfen.SharedLib.ViewModels;
using Xamarin.Essentials;
using Color = Android.Graphics.Color;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using Resource = Bririfen.Droid.Resource;

namespace Bririfen.Droid
{
    /// <summary>
    /// Because of these configuration changes, rotation keeps this instance, its device
    /// subscriptions and its current page instead of recreating the activity.
    /// </summary>
    [Activity(NoHistory = false, Theme = "@style/AppTheme.NoActionBar", Icon = "@mipmap/ic_launcher", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class WFTabActivity : AppCompatActivity
    {
        BottomNavigationView bottomNavigationView;
        RelativeLayout layoutContainer;
        Toolbar toolbar;

        List<WFNavigationItem> navigationItems;
        WFConfigViewModel viewModel;
        /// <summary>
        /// OnResume resets this flag to true and DoNotDisconnect sets it to false, letting only the
        /// next OnPause keep the current device.
        /// </summary>
        private bool doDisconnect = true;
        /// <summary>
        /// This flag makes the first trigger of BackToDeviceList the only one that acts, so a
        /// status event arriving alongside a Back press cannot start two drawer activities; it is
        /// never reset because the activity finishes.
        /// </summary>
        private bool backToDeviceListInitiated = false;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            Xamarin.Essentials.Platform.Init(this, bundle);
            DeviceDisplay.KeepScreenOn = true;

            // Subscriptions start before the views exist; the handler only ever calls
            // BackToDeviceList, which uses no views, so early events are harmless.
            viewModel = new WFConfigViewModel();
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            viewModel.SubscribeToAdapterStatusChanges();
            viewModel.SubscribeToConnectionStatusChanges();

            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(Color.ParseColor("#0D0D0D"));
                Window.SetNavigationBarColor(Color.ParseColor("#484F54"));
            }

            SetContentView(Resource.Layout.activity_tab);

            bottomNavigationView = FindViewById<BottomNavigationView>(Resource.Id.bottomNavigationView);
            toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            layoutContainer = FindViewById<RelativeLayout>(Resource.Id.fragmentContainerView);

            navigationItems = new List<WFNavigationItem>
            {
                new WFNavigationItem { Title = LocalizedString.GetString("NavDashboard"), Icon = "dashboard", Identifier = "DASHBOARD" },
                new WFNavigationItem { Title = LocalizedString.GetString("NavParameter"), Icon = "parameter", Identifier = "PARAMETER" },
                new WFNavigationItem { Title = LocalizedString.GetString("NavSettings"), Icon = "settings", Identifier = "SETTINGS" }
            };

            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
            // The home button shows a chevron and, through OnOptionsItemSelected, leads back to
            // the device list.
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.baseline_chevron_left_white_24);
            SupportActionBar.Title = navigationItems.ElementAt(0).Title;

            toolbar.SetBackgroundColor(Color.ParseColor("#0D0D0D"));
            toolbar.SetTitleTextColor(Color.ParseColor("#FFFFFF"));

            bottomNavigationView.SetBackgroundColor(Color.ParseColor("#0090BF"));
            bottomNavigationView.NavigationItemSelected += BottomNavigationView_NavigationItemSelected;
            bottomNavigationView.ItemIconTintList = null; // this will avoid default coloring

            var counter = 0;
            bottomNavigationView.Menu.Clear();

            // Icons come from asset files named Icon plus ".png"; item ids 0 to 2 equal list
            // positions and all items share group 0.
            navigationItems.ForEach(navigationItem =>
            {
                var disabledInfo = new SpannableString(navigationItem.Title);
                disabledInfo.SetSpan(new ForegroundColorSpan(Color.ParseColor("#FFFFFF")), 0, disabledInfo.Length(), 0);

                try
                {
                    using (var stream = Assets.Open(navigationItem.Icon + ".png"))
                    using (var drawable = new BitmapDrawable(Resources, stream))
                    {
                        var color = Color.ParseColor("#FFFFFF");
                        drawable.SetColorFilter(AndroidX.Core.Graphics.BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(color, AndroidX.Core.Graphics.BlendModeCompat.SrcAtop));

                        bottomNavigationView.Menu.Add(0, counter, counter, disabledInfo).SetIcon(drawable);
                    }
                }
                catch
                {
                    bottomNavigationView.Menu.Add(0, counter, counter, disabledInfo);
                }

                counter++;
            });

            // All items share group 0, so exclusive checking keeps only one bottom item checked at
            // a time.
            bottomNavigationView.Menu.SetGroupCheckable(0, true, true);

            // The first page is always index 0, the dashboard.
            ShowFragment(0);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Android.App.Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Unlike the drawer activity, every result code is forwarded to the first fragment.
            if (SupportFragmentManager != null && SupportFragmentManager.Fragments != null)
            {
                var fragment = SupportFragmentManager.Fragments.FirstOrDefault();

                if (fragment != null)
                {
                    fragment.OnActivityResult(requestCode, (int)resultCode, data);
                }
            }
        }


        public override void OnBackPressed()
        {
            // Back never returns through the task stack; it always replaces this screen with the
            // device list.
            BackToDeviceList();
        }

        protected override void OnResume()
        {
            base.OnResume();
            doDisconnect = true;
            // Seit Android 10 wird bei Zugriff auf CurrentDevice.Device (Geräteeigenschaft) die App geschlossen obwohl Exception Handling eingebaut ist
            // Nun wird überprüft ob das Device noch verbunden ist und falls nein, statt CurrentDevice.Device zu prüfen, wird das CurrentDevice überprüft.
            if (BTLEDeviceService.CurrentDevice == null || (BTLEDeviceService.CurrentDevice != null && BTLEDeviceService.CurrentDevice.Device != null && !BTLEDeviceService.CurrentDevice.Device.IsConnected()))
            {
                // Reached when there is no current device, or when its Device is non-null and
                // reports not connected; a current device whose Device is null stays on this
                // screen. Returning skips resubscribing because the activity is finishing.
                BackToDeviceList();
                return;
            }

            // Removing before adding avoids a second handler on the first resume, since OnCreate
            // already attached one.
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            viewModel.SubscribeToAdapterStatusChanges();
            viewModel.SubscribeToConnectionStatusChanges();
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Unsubscribing while paused keeps status events from triggering BackToDeviceList in
            // the background.
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            viewModel.UnsubscribeFromAdapterStatusChanges();
            viewModel.UnsubscribeFromConnectionStatusChanges();
            if (doDisconnect)
            {
                BTLEDeviceService.ClearDevice();
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Every options item, including the home button, is treated as leaving for the device
            // list; returning true consumes the selection.
            BackToDeviceList();
            return true;
        }

        public override void OnTrimMemory([GeneratedEnum] TrimMemory level)
        {
            // Every trim level clears the image loader's memory cache and forces a full blocking
            // collection before the base handling runs.
            ImageService.Instance.InvalidateMemoryCache();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            base.OnTrimMemory(level);
        }

        protected override void OnDestroy()
        {
            // Cleanup runs before the base call, and the device is cleared here whatever
            // doDisconnect says.
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            viewModel.UnsubscribeFromAdapterStatusChanges();
            viewModel.UnsubscribeFromConnectionStatusChanges();
            BTLEDeviceService.ClearDevice();
            base.OnDestroy();
        }

        public void DoNotDisconnect()
        {
            doDisconnect = false;
        }

        void BottomNavigationView_NavigationItemSelected(object sender, BottomNavigationView.NavigationItemSelectedEventArgs e)
        {
            // Item ids were assigned equal to list positions, so the id is used as the index.
            ShowFragment(e.Item.ItemId);
        }

        void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // All handling runs on the UI thread, so the handler may be called from any thread.
            RunOnUiThread(() =>
            {
                if (e.PropertyName == "AdapterStatus")
                {
                    // Only power-off and loss of authorisation leave; other adapter states keep
                    // the screen.
                    if (viewModel.AdapterStatus == Plugin.BluetoothLE.AdapterStatus.PoweredOff || viewModel.AdapterStatus == Plugin.BluetoothLE.AdapterStatus.Unauthorized)
                    {
                        BackToDeviceList();
                    }
                }

                if (e.PropertyName == "ConnectionStatus")
                {
                    // Disconnecting counts as well, so leaving starts as soon as a disconnect
                    // begins; LostConnectionToDevice is set only on this path, not for adapter
                    // changes or Back.
                    if (viewModel.ConnectionStatus == Plugin.BluetoothLE.ConnectionStatus.Disconnecting || viewModel.ConnectionStatus == Plugin.BluetoothLE.ConnectionStatus.Disconnected)
                    {
                        WFApplicationState.LostConnectionToDevice = true;
                        BackToDeviceList();
                    }
                }
            });
        }

        /// <summary>
        /// Shows the fragment.
        /// </summary>
        /// <param name="index">Index.</param>
        void ShowFragment(int index)
        {
            // The container is scrolled to the top so a new page does not keep the previous page's
            // scroll position.
            layoutContainer.ScrollTo(0, 0);
            WFFragmentBase fragment = null;

            // An index outside 0 to 2 makes ElementAt throw.
            var title = ToolbarTitleFormatter.Format(navigationItems.ElementAt(index).Title);
            toolbar.TitleFormatted = ToolbarTitleFormatter.HtmlFormat(title);

            // An unmatched Identifier leaves fragment null, so only the title changes.
            switch (navigationItems.ElementAt(index).Identifier)
            {
                case "DASHBOARD":
                    fragment = new WFDashboardFragment();
                    break;
                case "PARAMETER":
                    fragment = new WFParameterFragment();
                    break;
                case "SETTINGS":
                    fragment = new WFDeviceSettingsFragment();
                    break;
            }

            if (fragment != null)
            {
                // Replace with no back stack entry means Back here is always handled by
                // OnBackPressed.
                SupportFragmentManager.BeginTransaction()
                   .Replace(Resource.Id.fragmentContainerView, fragment)
                   .Commit();
            }
        }

        void BackToDeviceList()
        {
            // Only the first call acts; later calls during the same finish are ignored.
            if (!backToDeviceListInitiated)
            {
                backToDeviceListInitiated = true;
                // Index 1 makes the new drawer activity open the configurator page with its drawer
                // closed.
                WFApplicationState.FirstViewIndex = 1;
                StartActivity(new Android.Content.Intent(Application.Context, typeof(WFDrawerActivity)));
                // destroy current activity
                Finish();
            }
        }
    }
}
