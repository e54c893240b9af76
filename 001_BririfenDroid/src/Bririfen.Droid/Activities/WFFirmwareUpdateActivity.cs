/*
 * Runs the firmware update screen for the currently connected Bluetooth LE device: it asks the
 * update server for firmware builds, picks the highest eligible version, and lets the user
 * download and install it. OnCreate wires up the views and starts CheckForUpdates. The state field
 * drives everything shown, because RedrawView derives each panel's visibility from it alone. The
 * update button starts DownloadUpdates, which fetches and stores two firmware files and then
 * passes both byte arrays to DoUpdate. Work after each await changes state and views only inside
 * RunOnUiThread, and each such change ends with RedrawView.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidHUD;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.Content.Resources;
using AndroidX.Core.Graphics;
using Bririfen.Droid.Infrastructure;
using Bririfen.SharedLib.Enums;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Xamarin.Essentials;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Bririfen.Droid.Activities
{
    /// <summary>
    /// Orientation and ScreenSize changes are handled without recreating the activity, so the
    /// state, the found update and any running async method stay bound to this same instance across
    /// a rotation.
    /// </summary>
    [Activity(Theme = "@style/AppTheme.NoActionBar", NoHistory = false, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class WFFirmwareUpdateActivity : WFDeviceConnectedActivityBase
    {
        private RelativeLayout searchingContainer;
        private TextView searchingText;
        private RelativeLayout okFoundContainer;
        private TextView okFoundText;
        private TextView okFoundDescription;
        private RelativeLayout nokFoundContainer;
        private TextView nokFoundText;
        private AppCompatButton updateButton;
        private RelativeLayout okContainer;
        private TextView okText;
        private RelativeLayout nokContainer;
        private TextView nokText;
        private Toolbar toolbar;

        /// <summary>
        /// RedrawView reads only this field. In the code here it is assigned only inside
        /// RunOnUiThread callbacks, and each assignment is followed by a redraw.
        /// </summary>
        private EFirmwareUpdateState state;
        /// <summary>
        /// Null means no eligible update was found. DownloadUpdates dereferences it, and the update
        /// button that starts it becomes visible only in UPDATEFOUND or UPDATEFAILED, which are
        /// reached only after this field has been set.
        /// </summary>
        private WFUpdateInfo updateInfo;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Xamarin.Essentials must be initialised before DeviceDisplay and AppInfo are used,
            // including the AppInfo.Version read in CheckForUpdates.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            // Keeps the display awake while this screen is running, so the device does not sleep
            // during a check or an install.
            Xamarin.Essentials.DeviceDisplay.KeepScreenOn = true;

            SetContentView(Resource.Layout.wfFirmwareUpdateLayout);

            #region Toolbar
            toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(true);

            toolbar.SetBackgroundColor(Color.ParseColor("#0D0D0D"));
            toolbar.SetTitleTextColor(Color.ParseColor("#FFFFFF"));
            // The plain title is cleared and the formatted title is set instead, so only the
            // formatted text appears.
            toolbar.Title = null;
            var title = ToolbarTitleFormatter.Format(LocalizedString.GetString("SettingFirmwareUpdate"));
            SupportActionBar.TitleFormatted = ToolbarTitleFormatter.HtmlFormat(title);

            var navImage = ResourcesCompat.GetDrawable(Resources, Resource.Drawable.arrowLeftIcon, null);
            navImage.SetColorFilter(BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Color.ParseColor("#FFFFFF"), BlendModeCompat.SrcAtop));
            SupportActionBar.SetHomeAsUpIndicator(navImage);
            #endregion

            #region contentLayout

            deviceIcon = FindViewById<ImageView>(Resource.Id.DeviceIconImageView);

            deviceName = FindViewById<TextView>(Resource.Id.DeviceNameTextView);
            deviceName.Text = BTLEDeviceService.CurrentDevice.DisplayName;

            deviceStatusLabel = FindViewById<TextView>(Resource.Id.DeviceStatusLabelTextView);
            deviceStatusLabel.Text = LocalizedString.GetString("Device") + ":";

            deviceStatus = FindViewById<TextView>(Resource.Id.DeviceStatusTextView);

            statusStatusLabel = FindViewById<TextView>(Resource.Id.StatusStatusLabelTextView);
            statusStatusLabel.Text = LocalizedString.GetString("State") + ":";

            statusStatus = FindViewById<TextView>(Resource.Id.StatusStatusTextView);

            searchingContainer = FindViewById<RelativeLayout>(Resource.Id.searchingContainer);

            searchingText = FindViewById<TextView>(Resource.Id.searchingText);
            searchingText.Text = LocalizedString.GetString("SearchForUpdates");
            searchingText.SetTextColor(Color.ParseColor("#0D0D0D"));

            okFoundContainer = FindViewById<RelativeLayout>(Resource.Id.okFoundContainer);

            okFoundText = FindViewById<TextView>(Resource.Id.okFoundText);
            okFoundText.Text = LocalizedString.GetString("UpdatesFound");
            okFoundText.SetTextColor(Color.ParseColor("#0D0D0D"));

            okFoundDescription = FindViewById<TextView>(Resource.Id.okFoundDescription);
            // A single space stands in until CheckForUpdates fills in the found update's
            // description.
            okFoundDescription.Text = " ";
            okFoundDescription.SetTextColor(Color.ParseColor("#0D0D0D"));

            nokFoundContainer = FindViewById<RelativeLayout>(Resource.Id.nokFoundContainer);

            nokFoundText = FindViewById<TextView>(Resource.Id.nokFoundText);
            nokFoundText.Text = LocalizedString.GetString("NoUpdatesFound");
            nokFoundText.SetTextColor(Color.ParseColor("#0D0D0D"));

            updateButton = FindViewById<AppCompatButton>(Resource.Id.updateButton);
            updateButton.Gravity = GravityFlags.Center;
            updateButton.Text = LocalizedString.GetString("InstallUpdate");
            updateButton.SetTextColor(Color.ParseColor("#FFFFFF"));
            updateButton.SetBackgroundResource(Resource.Color.wfOrangeColor);
            updateButton.SetTextSize(ComplexUnitType.Sp, buttonFontSize);
            updateButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
            // Setting the minimum, exact and maximum heights together pins the button to exactly
            // buttonHeight.
            updateButton.SetMinimumHeight(buttonHeight);
            updateButton.SetMinHeight(buttonHeight);
            updateButton.SetHeight(buttonHeight);
            updateButton.SetMaxHeight(buttonHeight);
            updateButton.Click += (s, e) =>
            {
                DownloadUpdates();
            };

            okContainer = FindViewById<RelativeLayout>(Resource.Id.okContainer);

            okText = FindViewById<TextView>(Resource.Id.okText);
            okText.Text = LocalizedString.GetString("UpdateSuccess");
            okText.SetTextColor(Color.ParseColor("#0D0D0D"));

            nokContainer = FindViewById<RelativeLayout>(Resource.Id.nokContainer);

            nokText = FindViewById<TextView>(Resource.Id.nokText);
            nokText.Text = LocalizedString.GetString("UpdateError");
            nokText.SetTextColor(Color.ParseColor("#0D0D0D"));

            // The first redraw hides every panel that does not match the initial state before the
            // asynchronous check begins.
            RedrawView();
            #endregion

            CheckForUpdates();
        }

        public void ReportProgress(string progressInfo)
        {
           
        }

        private void RedrawView()
        {
           
            // Everything is hidden first, and then only the panels for the current state are
            // shown. A state not matched below leaves the content area empty.
            searchingContainer.Visibility = ViewStates.Gone;
            okFoundContainer.Visibility = ViewStates.Gone;
            okFoundDescription.Visibility = ViewStates.Gone;
            nokFoundContainer.Visibility = ViewStates.Gone;
            updateButton.Visibility = ViewStates.Gone;
            okContainer.Visibility = ViewStates.Gone;
            nokContainer.Visibility = ViewStates.Gone;

            if (state == EFirmwareUpdateState.CHECKING)
            {
                searchingContainer.Visibility = ViewStates.Visible;
            }
            if (state == EFirmwareUpdateState.NOUPDATE)
            {
                nokFoundContainer.Visibility = ViewStates.Visible;
            }
            if (state == EFirmwareUpdateState.UPDATEFOUND)
            {
                okFoundContainer.Visibility = ViewStates.Visible;
                okFoundDescription.Visibility = ViewStates.Visible;
                updateButton.Visibility = ViewStates.Visible;
            }
            if (state == EFirmwareUpdateState.UPDATEOK)
            {
                okContainer.Visibility = ViewStates.Visible;
            }
            if (state == EFirmwareUpdateState.UPDATENOK)
            {
                nokContainer.Visibility = ViewStates.Visible;
            }
            // A failed download reuses the error panel but keeps the install button visible, so
            // pressing it calls DownloadUpdates again. UPDATENOK shows the same panel without the
            // button.
            if (state == EFirmwareUpdateState.UPDATEFAILED)
            {
                nokContainer.Visibility = ViewStates.Visible;
                updateButton.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Every exception, including a version string that cannot be parsed, falls to the catch
        /// and shows the no-update panel. As an async void method, it reports nothing back to
        /// OnCreate.
        /// </summary>
        private async void CheckForUpdates()
        {
            try
            {
                updateInfo = null;

                RunOnUiThread(() =>
                {
                    state = EFirmwareUpdateState.CHECKING;
                    RedrawView();
                });

                // Waits one second before the server request, so the searching panel stays up for
                // at least that long.
                await System.Threading.Tasks.Task.Delay(1000);

                var updateInfos = await new UpdateService().GetUpdateInfos(BTLEDeviceService.CurrentDevice.DeviceType.ToLower(), UpdateService.UpdateType.Firmware);
                if (updateInfos != null)
                {
                    // Reads the device's firmware version from the configuration property mapped
                    // to this GATT characteristic UUID. If the string is not a valid version, the
                    // Version constructor throws, and the result is NOUPDATE.
                    Version firmwareVersionOnDevice = new Version(BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue(BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition("00002a26-0000-1000-8000-00805f9b34fb").PropertyName));
                    var currentAppVersion = AppInfo.Version;
                    // Keeps only builds strictly newer than the device firmware that also pass
                    // UpdateService.CompareVersions against the app version with argument 2, then
                    // takes the highest. Example: with device firmware 1.2.0 and builds 1.2.0,
                    // 1.3.0 and 1.4.1, the build 1.2.0 is dropped, and 1.4.1 is chosen if it
                    // passes the second test. An empty or null list leaves the field null.
                    updateInfo = updateInfos
                        .Where((u) => { return u.Version > firmwareVersionOnDevice && UpdateService.CompareVersions(currentAppVersion, u.Version, 2) >= 0; })
                        .OrderByDescending((u) => { return u.Version; }).FirstOrDefault();
                }

                RunOnUiThread(() =>
                 {
                     if (updateInfo == null)
                     {
                         state = EFirmwareUpdateState.NOUPDATE;
                     }
                     else
                     {
                         state = EFirmwareUpdateState.UPDATEFOUND;
                         // Appends the chosen version to the heading. With 1.4.1 it reads as the
                         // localized "updates found" text followed by "(Version 1.4.1)".
                         okFoundText.Text = LocalizedString.GetString("UpdatesFound") + " (" + LocalizedString.GetString("Version") + " " + updateInfo.Version.ToString() + ")";
                         okFoundDescription.Text = LocalizedString.GetString("UpdateDescription") + ": " + updateInfo.UpdateDescription;
                     }
                     RedrawView();
                 });
            }
            catch
            {
                RunOnUiThread(() =>
                 {
                     state = EFirmwareUpdateState.NOUPDATE;
                     RedrawView();
                 });
            }
        }

        private async void DownloadUpdates()
        {
            try
            {
                var downloadOK = false;
                AndHUD.Shared.Show(this, LocalizedString.GetString("InstallingUpdates"), -1, MaskType.Black, null, null, true);

                // For version 1.4.1, versionStr is "1_4_1_" and versionFolder is "1_4/". The
                // remote paths become "1_4/1_4_1_apploader.gbl" and "1_4/1_4_1_application.gbl",
                // and the local names drop the folder.
                var versionStr = updateInfo.Version.ToString().Replace(".", "_") + "_";
                var versionFolder = updateInfo.Version.Major.ToString() + "_" + updateInfo.Version.Minor.ToString() + "/";

                var updateService = new UpdateService();

                var appLoaderFile = await updateService.DownloadFileAsync(
                    BTLEDeviceService.CurrentDevice.DeviceType.ToLower(), UpdateService.UpdateType.Firmware, versionFolder + versionStr + "apploader.gbl");
                // An empty or missing apploader does not stop the update. It is simply not
                // written, and the null or empty array is still passed to DoUpdate.
                if (appLoaderFile != null && appLoaderFile.Length > 0)
                {
                    updateService.CreateRootFolder();
                    updateService.WriteFile(versionStr + "apploader.gbl", appLoaderFile);
                }
                var applicationFile = await updateService.DownloadFileAsync(
                    BTLEDeviceService.CurrentDevice.DeviceType.ToLower(), UpdateService.UpdateType.Firmware, versionFolder + versionStr + "application.gbl");
                if (applicationFile != null && applicationFile.Length > 0)
                {
                    updateService.CreateRootFolder();
                    // Only a successful write of the application file marks the download as good.
                    if (updateService.WriteFile(versionStr + "application.gbl", applicationFile))
                        downloadOK = true;
                }

                RunOnUiThread(() =>
                {
                    // The progress overlay is removed before either outcome is shown.
                    AndHUD.Shared.Dismiss(this);

                    if (downloadOK)
                    {
                        // On success the state is not changed here, so the RedrawView below
                        // repeats the current panel. DoUpdate returns at its first await, and it
                        // changes the screen only if the install fails.
                        DoUpdate(appLoaderFile, applicationFile);
                    }
                    else
                    {
                        AndHUD.Shared.Dismiss(this);
                        state = EFirmwareUpdateState.UPDATEFAILED;
                        Toaster.ShowToast(LocalizedString.GetString("UpdateError"));
                    }
                    RedrawView();
                });
            }
            catch
            {
                // Any exception during download or file writing ends in UPDATEFAILED, which keeps
                // the install button available.
                RunOnUiThread(() =>
                {
                    AndHUD.Shared.Dismiss(this);
                    state = EFirmwareUpdateState.UPDATEFAILED;
                    Toaster.ShowToast(LocalizedString.GetString("UpdateError"));
                    RedrawView();
                });
            }
        }

        private async void DoUpdate(byte[] appLoaderFile, byte[] applicationFile)
        {
            try
            {
                // A false result is turned into an exception, so both a refused install and a
                // thrown error end in UPDATENOK, which hides the install button. A true result
                // leaves the screen as it is.
                if (!await BTLEDeviceService.InitDeviceUpdateAsync(appLoaderFile, applicationFile, false))
                {
                    throw new Exception();
                }
            }
            catch
            {
                RunOnUiThread(() =>
                {
                    state = EFirmwareUpdateState.UPDATENOK;
                    RedrawView();
                });
            }
        }
    }
}
