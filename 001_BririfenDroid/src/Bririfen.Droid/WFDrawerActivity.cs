/*
 * Runs the drawer-based start screen. OnCreate builds a three-entry navigation menu in which each
 * item's id, group and order equal its position in navigationItems, so ShowFragment can take a
 * menu id as a list index. That index picks the toolbar title and the fragment that replaces the
 * content of fragmentContainerView. The starting entry comes from
 * WFApplicationState.FirstViewIndex, and the drawer opens only when that index is 0. OnResume
 * shows a privacy dialog while the PRIVACY_POPUP_SHOWN setting reads "false". A handler on the
 * NewsService singleton keeps the unread-news badge on menu item 0 current from OnCreate until
 * OnDestroy.
 */
using AndroidX.AppCompat.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Google.Android.Material.Navigation;
using Android.Views;
using System.Collections.Generic;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Infrastructure;
using AndroidX.Core.Content;
using AndroidX.Core.Content.Resources;
using AndroidX.Core.View;
using Android.Graphics.Drawables;
using Android.Content.PM;
using System.Linq;
using Bririfen.Droid.Fragments;
using AndroidX.Fragment.App;
using System;
using AndroidX.DrawerLayout.Widget;
using FFImageLoading;
using Android.App;
using Android.Runtime;
using Bririfen.SharedLib.ViewModels;
using System.ComponentModel;
using Bririfen.SharedLib.Services;
using Android.Text;
using Android.Text.Style;
using Color = Android.Graphics.Color;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using Bririfen.Droid.Activities;
using Plugin.Connectivity;
using Bririfen.Droid.Infrastructure;
using Bririfen.SharedLib.Data;
using Bririfen.SharedLib.Entities;
using Xamarin.Essentials;
using Resource = Bririfen.Droid.Resource;

namespace Bririfen.Droid
{
    /// <summary>
    /// Declaring ScreenSize and Orientation here means rotation does not recreate the activity, so
    /// OnCreate does not run again and the built menu and shown fragment stay as they are.
    /// </summary>
    [Activity(Label = "@string/app_name", NoHistory = false, Theme = "@style/AppTheme.NoActionBar", Icon = "@mipmap/ic_launcher", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class WFDrawerActivity : AppCompatActivity, NavigationView.IOnNavigationItemSelectedListener
    {
        DrawerLayout drawerLayout;
        NavigationView navigationView;
        RelativeLayout fragmentContainerView;
        Toolbar toolbar;

        /// <summary>
        /// Position in this list doubles as menu item id, group and order, and ShowFragment and the
        /// toolbar title read entries by that index, so reordering entries changes which menu id
        /// opens which fragment.
        /// </summary>
        List<WFNavigationItem> navigationItems;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Essentials must be initialised before its APIs are used, as
            // DeviceDisplay.KeepScreenOn is on the next line.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            DeviceDisplay.KeepScreenOn = true;

            // The window bar colour setters exist only from API 21; older devices keep the system
            // default bars.
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                // Without DrawsSystemBarBackgrounds the window does not paint the status and
                // navigation bars, and the two colour calls would have no visible effect.
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(Color.ParseColor("#0D0D0D"));
                Window.SetNavigationBarColor(Color.ParseColor("#484F54"));
            }

            // The FindViewById lookups below depend on this layout being set first; before it they
            // find nothing.
            SetContentView(Resource.Layout.activity_drawer);

            drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
            navigationView = FindViewById<NavigationView>(Resource.Id.nav_view);
            toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            fragmentContainerView = FindViewById<RelativeLayout>(Resource.Id.fragmentContainerView);

            // SupportActionBar is only available after the toolbar is registered here, so this
            // call must precede the three lines that use it.
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);

            // The toggle links the toolbar's home button to the drawer; the two strings are the
            // accessibility descriptions for opening and closing it.
            var toggle = new ActionBarDrawerToggle(
                this, drawerLayout, toolbar,
                Resource.String.action_open,
                Resource.String.action_close
            );

            drawerLayout.AddDrawerListener(toggle);
            // SyncState makes the toggle's icon match whether the drawer is currently open or
            // closed.
            toggle.SyncState();

            toolbar.SetBackgroundColor(Color.ParseColor("#0D0D0D"));
            toolbar.SetTitleTextColor(Color.ParseColor("#FFFFFF"));
            toggle.DrawerArrowDrawable.Color = Color.ParseColor("#FFFFFF");

            int[] colors = { Color.ParseColor("#0D0D0D"), Color.ParseColor("#0D0D0D"), Color.ParseColor("#0D0D0D"), Color.ParseColor("#484F54") };
            // GetHeaderView(0) assumes the layout declares at least one navigation header.
            using (var gradientDrawable = new GradientDrawable(GradientDrawable.Orientation.TopBottom, colors))
            {
                gradientDrawable.SetGradientType(GradientType.LinearGradient);
                gradientDrawable.SetCornerRadius(0f);
                navigationView.GetHeaderView(0).Background = gradientDrawable;
            }
            // Flags 0 requests no extra package details; only VersionName is used, appended to the
            // localised "Version" label.
            var packageInfo = this.PackageManager.GetPackageInfo(this.PackageName, 0);
            var versionTextView = navigationView.GetHeaderView(0).FindViewById<TextView>(Resource.Id.versionTextView);
            versionTextView.Text = LocalizedString.GetString("Version") + " " + packageInfo.VersionName;
            versionTextView.SetTextColor(Color.ParseColor("#FFFFFF"));
            navigationView.SetBackgroundColor(Color.ParseColor("#FFFFFF"));

            navigationView.SetNavigationItemSelectedListener(this);
            navigationView.ItemIconTintList = null; // this will avoid default coloring

            // Each Icon must be the name of a field in Resource.Drawable, because it is looked up
            // by reflection below; each Identifier selects a fragment in ShowFragment.
            navigationItems = new List<WFNavigationItem>()
            {
                new WFNavigationItem { Title = LocalizedString.GetString("NavNews"), Icon = "news", Identifier = "BRIRIFEN_NEWS" },
                new WFNavigationItem { Title = LocalizedString.GetString("NavDeviceConfig"), Icon = "config", Identifier = "DEVICE_CONFIGURATOR"},
                new WFNavigationItem { Title = LocalizedString.GetString("NavAboutTheApp"), Icon = "info", Identifier = "ABOUT_THE_APP" },
            };

            // The counter gives every item its own group and an id equal to its list position:
            // news 0, configurator 1, about 2.
            var counter = 0;
            navigationView.Menu.Clear();
            navigationItems.ForEach(navigationItem =>
            {
                var disabledInfo = new SpannableString(navigationItem.Title);
                // The span colours the whole title, from character 0 to its full length.
                disabledInfo.SetSpan(new ForegroundColorSpan(Color.ParseColor("#0D0D0D")), 0, disabledInfo.Length(), 0);
                
                // The drawable id is read by reflection from the field named by Icon; a name with
                // no matching drawable field makes this lookup throw and stops OnCreate.
                using (var drawable = ResourcesCompat.GetDrawable(Resources, (int) typeof(Resource.Drawable)
                    .GetField(navigationItem.Icon)
                    .GetValue(null), null))
                {
                    var color = Color.ParseColor("#0090BF");
                    // With ItemIconTintList cleared, this SrcAtop filter is what colours the icon:
                    // every visible pixel takes the one colour while the icon's transparency is
                    // kept.
                    drawable.SetColorFilter(AndroidX.Core.Graphics.BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(color, AndroidX.Core.Graphics.BlendModeCompat.SrcAtop));

                    // Only the news item gets the badge action view; UpdateNewsBadge finds it as
                    // item id 0, so the news entry must stay first in the list.
                    if (navigationItem.Icon == "news")
                    {
                        navigationView.Menu.Add(counter, counter, counter, disabledInfo)
                       .SetIcon(drawable)
                       .SetActionView(Resource.Layout.badge_layout);
                    }
                    else
                    {
                        navigationView.Menu.Add(counter, counter, counter, disabledInfo)
                       .SetIcon(drawable);
                    }
                }

                
                // Each item sits in its own group, so each group is made checkable for
                // SetCheckedItem to be able to highlight that item.
                navigationView.Menu.SetGroupCheckable(counter, true, true);

                counter++;
            });

            // Item 0 is checked here, and ShowFragment then checks the item of the actual starting
            // index.
            navigationView.SetCheckedItem(navigationView.Menu.GetItem(0).ItemId);

            // A StateListDrawable uses the first state set that matches, so the checked entry must
            // come before the empty set, which matches every state.
            using (var stateListDrawable = new StateListDrawable())
            {
                stateListDrawable.SetExitFadeDuration(400);
                // Alpha 45 out of 255 keeps the checked highlight faint; the 400 ms exit fade
                // softens the change when an item loses its checked state.
                stateListDrawable.Alpha = 45;
                stateListDrawable.AddState(new[] { Android.Resource.Attribute.StateChecked }, new ColorDrawable(Color.ParseColor("#EDEDED")));
                stateListDrawable.AddState(new int[0], new ColorDrawable(Color.Transparent));
                navigationView.ItemBackground = stateListDrawable;
            }

            // ShowFragment below immediately replaces this with the formatted title of the
            // starting entry.
            SupportActionBar.Title = navigationItems.ElementAt(0).Title;

            // WFTabActivity sets FirstViewIndex to 1 before returning here, so coming back from a
            // device shows the configurator page with the drawer closed, while index 0 shows news
            // with the drawer open.
            ShowFragment(WFApplicationState.FirstViewIndex);
            if (WFApplicationState.FirstViewIndex == 0)
            {
                drawerLayout.OpenDrawer(GravityCompat.Start);
            }

            // The badge starts hidden (count 0) until NewsService reports unread news.
            UpdateNewsBadge(0);
            // Removing before adding keeps the long-lived singleton from holding two copies of
            // this handler, which would update the badge twice per change.
            NewsService.Instance().PropertyChanged -= NewsService_PropertyChanged;
            NewsService.Instance().PropertyChanged += NewsService_PropertyChanged;
        }
        protected override void OnResume()
        {
            base.OnResume();

            var repository = new AppRepository();
            // Only the exact value "false" shows the dialog; any other value, including a missing
            // setting, skips it, and the check repeats on every resume.
            if (repository.GetSettings().GetAppSetting(Settings.PRIVACY_POPUP_SHOWN) == "false") {
            AlertDialog.Builder alertDialog = new AlertDialog.Builder(this);
            alertDialog.SetTitle(LocalizedString.GetString("AboutPrivacy"));
            alertDialog.SetMessage(LocalizedString.GetString("AboutPrivacyText"));
            // The positive and negative buttons both store "true", so the dialog does not come
            // back after either of them.
            alertDialog.SetPositiveButton(LocalizedString.GetString("AboutPrivacyButtonPos"), async (senderAlert, args) => {
                alertDialog.Dispose();
                await repository.UpdateSettingsAsync(Settings.PRIVACY_POPUP_SHOWN, "true");
            });
            // The neutral button leaves the setting at "false", so the dialog appears again on the
            // next resume, for example after returning from the privacy document.
            alertDialog.SetNeutralButton(LocalizedString.GetString("AboutPrivacyButton"), (senderAlert, args) => {
                alertDialog.Dispose();
                // The document is only opened when a connection is reported; it is passed to
                // WFPDFActivity as the "documentPath" extra.
                if (CrossConnectivity.Current.IsConnected)
                {
                    var viewModel = new WFAboutTheAppViewModel();
                    StartActivity(new Intent(Android.App.Application.Context, typeof(WFPDFActivity)).PutExtra("documentPath", viewModel.Bririfen_Privacy_URL));
                }
                else
                {
                    Toaster.ShowToast(LocalizedString.GetString("NoInternetConnection"), true, ToastLength.Long);
                }
            });
            alertDialog.SetNegativeButton(LocalizedString.GetString("AboutPrivacyButtonNeg"), async (senderAlert, args) => {
                alertDialog.Dispose();
                await repository.UpdateSettingsAsync(Settings.PRIVACY_POPUP_SHOWN, "true");
            });
            alertDialog.Show();
            }
        }

        public override void OnBackPressed()
        {
            // While the drawer is open, Back only closes it.
            if (drawerLayout.IsDrawerOpen(GravityCompat.Start))
            {
                drawerLayout.CloseDrawer(GravityCompat.Start);
            }
            else
            {
                // instead of OnBackPressed() we moved app in background to keep our configurations like communication logbook and import state
                MoveTaskToBack(true);
            }
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Android.App.Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Only Ok results are passed on; all other result codes stop here.
            if (resultCode == Result.Ok && SupportFragmentManager != null && SupportFragmentManager.Fragments != null)
            {
                // ShowFragment keeps a single fragment in the container through Replace, so the
                // first fragment listed is normally the page it last showed.
                var fragment = SupportFragmentManager.Fragments.FirstOrDefault();

                if (fragment != null)
                {
                    fragment.OnActivityResult(requestCode, (int)resultCode, data);
                }
            }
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
            base.OnDestroy();
            // Detaching here stops the NewsService singleton from calling into this destroyed
            // activity's views.
            NewsService.Instance().PropertyChanged -= NewsService_PropertyChanged;
        }

        public bool OnNavigationItemSelected(IMenuItem item)
        {
            drawerLayout.CloseDrawer(GravityCompat.Start);
            // Item ids equal list positions, so the id can serve directly as the index; returning
            // true marks the item as selected.
            ShowFragment(item.ItemId);

            return true;
        }

        public void NavigateToDevice()
        {
            // Finishing removes this activity, so WFTabActivity's return path starts a fresh
            // WFDrawerActivity whose OnCreate reads FirstViewIndex again.
            StartActivity(new Android.Content.Intent(Android.App.Application.Context, typeof(WFTabActivity)));
            Finish();
        }

        void ShowFragment(int index)
        {
            // The index is used as a menu id here, which holds because ids were assigned 0 to 2;
            // an index outside that range makes ElementAt throw.
            navigationView.SetCheckedItem(index);

            var title = ToolbarTitleFormatter.Format(navigationItems.ElementAt(index).Title);
            toolbar.TitleFormatted = ToolbarTitleFormatter.HtmlFormat(title);

            // The container is scrolled to the top so the new page does not open at the previous
            // page's scroll position.
            fragmentContainerView.ScrollTo(0, 0);
            WFFragmentBase fragment = null;

            // An Identifier not matched here leaves fragment null, so only the title and the
            // checked item change.
            switch (navigationItems.ElementAt(index).Identifier)
            {
                case "BRIRIFEN_NEWS":
                    fragment = new WFNewsFragment();
                    break;
                case "DEVICE_CONFIGURATOR":
                    fragment = new WFScanFragment();
                    break;
                case "ABOUT_THE_APP":
                    fragment = new WFAboutTheAppFragment();
                    break;
            }

            if (fragment != null)
            {
                // Replace swaps out the current page with no back stack entry, so Back never
                // returns to an earlier page.
                SupportFragmentManager.BeginTransaction()
                   .Replace(Resource.Id.fragmentContainerView, fragment)
                   .Commit();
            }
        }

        private void NewsService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to other properties are ignored; UpdateNewsBadge moves its work onto the UI
            // thread, so this handler may be called from any thread.
            if (e.PropertyName == "UnreadNews")
            {
                UpdateNewsBadge(NewsService.Instance().UnreadNews);
            }
        }

        private void UpdateNewsBadge(int numberOfNews)
        {
            RunOnUiThread(() =>
            {
                // Item 0 is the news entry, the only one given the badge layout; any other item at
                // id 0 would have no action view.
                TextView textView = navigationView.Menu.FindItem(0).ActionView.FindViewById<TextView>(Resource.Id.badgeTextView);
                // The count is padded with spaces, so 3 appears as " 3 "; zero or a negative count
                // hides the badge.
                textView.Text = " " + numberOfNews.ToString() + " ";

                if (numberOfNews > 0)
                {
                    textView.Visibility = ViewStates.Visible;
                }
                else
                {
                    textView.Visibility = ViewStates.Gone;
                }
            });
        }
    }
}
