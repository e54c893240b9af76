/*
 * Runs a software update for the connected device in two activities: the update screen and the
 * launch splash. WFSoftwareUpdateActivity moves through states that RedrawView maps onto panels.
 * CheckForUpdates finds a version the device accepts and picks the newest. The user may then need
 * to enter an access code through CheckAccessCode. DownloadUpdates fetches and saves the firmware
 * file, and DoUpdate flashes it while ReportProgress drives the HUD. SplashActivity fixes the UI
 * culture, prepares the database and then opens the drawer activity.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using AndroidX.AppCompat.Widget;
using Android.Content;
using Android.Runtime;
using Android.Widget;
using Android.Views;
using Xamarin.Essentials;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using Bririfen.SharedLib.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using Bririfen.Droid.Infrastructure;
using System.Threading.Tasks;
using AndroidHUD;
using Bririfen.SharedLib.Services;
using Bririfen.SharedLib.Enums;
using Android.Graphics;
using Android.Graphics.Drawables;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib;
using Bririfen.SharedLib.Data;
using System.Globalization;

namespace Bririfen.Droid.Activities
{
    /// <summary>
    /// Declaring orientation and screen size changes as handled keeps Android from recreating the
    /// activity on rotation, so a running check or install is not restarted and the fields keep
    /// their values.
    /// </summary>
    [Activity(Theme = "@style/AppTheme.NoActionBar", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class WFSoftwareUpdateActivity : WFDeviceConnectedActivityBase, SharedLib.Interfaces.IReportProgress
    {
        /// <summary>
        /// Binds every view, sets its localized text and styling, wires both buttons, and then
        /// starts the update check at once.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Keeping the screen on stops the display from sleeping during a long update.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            // set the screen to be always on
            Xamarin.Essentials.DeviceDisplay.KeepScreenOn = true;
            SetContentView(Resource.Layout.wfsoftwareupdateactivity);

            // get the toolbar
            toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.wfsoftwareupdateactivity_toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(true);
            // toolbar back color, icon color and title color
            toolbar.SetBackgroundColor(Color.ParseColor("#0D0D0D"));
            toolbar.SetTitleTextColor(Color.ParseColor("#FFFFFF"));
            // The plain title is cleared so that only the HTML-formatted title set next is shown.
            toolbar.Title = null;
            String title = ToolbarTitleFormatter.Format(LocalizedString.GetString("SettingSoftwareUpdate"));
            SupportActionBar.TitleFormatted = ToolbarTitleFormatter.HtmlFormat(title);
            // back button icon color
            Drawable upIndicator = AndroidX.Core.Content.Resources.ResourcesCompat.GetDrawable(Resources, Resource.Drawable.ic_menu_back, null);
            upIndicator.SetColorFilter(AndroidX.Core.Graphics.BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Color.ParseColor("#FFFFFF"), AndroidX.Core.Graphics.BlendModeCompat.SrcAtop));
            SupportActionBar.SetHomeAsUpIndicator(upIndicator);

            // device info
            deviceIcon = FindViewById<ImageView>(Resource.Id.wfdeviceinfoview_deviceicon);
            deviceName = FindViewById<TextView>(Resource.Id.wfdeviceinfoview_devicename);
            deviceName.Text = BTLEDeviceService.CurrentDevice.DisplayName;
            deviceStatusLabel = FindViewById<TextView>(Resource.Id.wfdeviceinfoview_devicestatuslabel);
            deviceStatusLabel.Text = LocalizedString.GetString("Device") + ":";
            deviceStatus = FindViewById<TextView>(Resource.Id.wfdeviceinfoview_devicestatus);
            statusStatusLabel = FindViewById<TextView>(Resource.Id.wfdeviceinfoview_appstatuslabel);
            statusStatusLabel.Text = LocalizedString.GetString("State") + ":";
            statusStatus = FindViewById<TextView>(Resource.Id.wfdeviceinfoview_appstatus);

            // software information
            searchingContainer = FindViewById<RelativeLayout>(Resource.Id.wfsoftwareupdateactivity_searchingcontainer);
            searchingText = FindViewById<TextView>(Resource.Id.wfsoftwareupdateactivity_searchingtext);
            searchingText.Text = LocalizedString.GetString("SearchForUpdates");
            searchingText.SetTextColor(Color.ParseColor("#0D0D0D"));

            okFoundContainer = FindViewById<RelativeLayout>(Resource.Id.wfsoftwareupdateactivity_okfoundcontainer);
            okFoundText = FindViewById<TextView>(Resource.Id.wfsoftwareupdateactivity_okfoundtext);
            okFoundText.Text = LocalizedString.GetString("UpdatesFound");
            okFoundText.SetTextColor(Color.ParseColor("#0D0D0D"));
            okFoundDescription = FindViewById<TextView>(Resource.Id.wfsoftwareupdateactivity_okfounddescription);
            okFoundDescription.Text = " ";
            okFoundDescription.SetTextColor(Color.ParseColor("#0D0D0D"));

            nokFoundContainer = FindViewById<RelativeLayout>(Resource.Id.wfsoftwareupdateactivity_nokfoundcontainer);
            nokFoundText = FindViewById<TextView>(Resource.Id.wfsoftwareupdateactivity_nokfoundtext);
            nokFoundText.Text = LocalizedString.GetString("NoUpdatesFound");
            nokFoundText.SetTextColor(Color.ParseColor("#0D0D0D"));

            updateButton = FindViewById<AppCompatButton>(Resource.Id.wfsoftwareupdateactivity_updatebutton);
            updateButton.Gravity = GravityFlags.Center;
            updateButton.Text = LocalizedString.GetString("InstallUpdate");
            updateButton.SetTextColor(Color.ParseColor("#FFFFFF"));
            updateButton.SetBackgroundResource(Resource.Drawable.buttondrawable);
            updateButton.SetTextSize(Android.Util.ComplexUnitType.Dip, buttonFontSize);
            updateButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
            updateButton.SetMinimumHeight(buttonHeight);
            updateButton.SetMinHeight(buttonHeight);
            updateButton.SetHeight(buttonHeight);
            updateButton.SetMaxHeight(buttonHeight);
            // Starts the download and install of the update chosen by CheckForUpdates, which is
            // held in updateInfo.
            updateButton.Click += delegate
            {
                DownloadUpdates();
            };

            okContainer = FindViewById<RelativeLayout>(Resource.Id.wfsoftwareupdateactivity_okcontainer);
            okText = FindViewById<TextView>(Resource.Id.wfsoftwareupdateactivity_oktext);
            okText.Text = LocalizedString.GetString("UpdateSuccess");
            okText.SetTextColor(Color.ParseColor("#0D0D0D"));

            nokContainer = FindViewById<RelativeLayout>(Resource.Id.wfsoftwareupdateactivity_nokcontainer);
            nokText = FindViewById<TextView>(Resource.Id.wfsoftwareupdateactivity_noktext);
            nokText.Text = LocalizedString.GetString("UpdateError");
            nokText.SetTextColor(Color.ParseColor("#0D0D0D"));

            accessCodeContainer = FindViewById<LinearLayout>(Resource.Id.wfsoftwareupdateactivity_accesscodecontainer);
            accessCodeInfoText = FindViewById<TextView>(Resource.Id.wfsoftwareupdateactivity_accesscodeinfotext);
            accessCodeInfoText.Text = LocalizedString.GetString("AccessCodeInfo");
            accessCodeInfoText.SetTextColor(Color.ParseColor("#0D0D0D"));
            accessCodeHeaderText = FindViewById<TextView>(Resource.Id.wfsoftwareupdateactivity_accesscodeheadertext);
            accessCodeHeaderText.Text = LocalizedString.GetString("AccessCode");
            accessCodeHeaderText.SetTextColor(Color.ParseColor("#0D0D0D"));
            accessCodeEdit = FindViewById<EditText>(Resource.Id.wfsoftwareupdateactivity_accesscodeedit);
            accessCodeEdit.Hint = LocalizedString.GetString("AccessCodeHint");
            accessCodeButton = FindViewById<AppCompatButton>(Resource.Id.wfsoftwareupdateactivity_accesscodebutton);
            accessCodeButton.Gravity = GravityFlags.Center;
            accessCodeButton.Text = LocalizedString.GetString("AccessCodeValidate");
            accessCodeButton.SetTextColor(Color.ParseColor("#FFFFFF"));
            accessCodeButton.SetBackgroundResource(Resource.Drawable.buttondrawable);
            accessCodeButton.SetTextSize(Android.Util.ComplexUnitType.Dip, buttonFontSize);
            accessCodeButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
            accessCodeButton.SetMinimumHeight(buttonHeight);
            accessCodeButton.SetMinHeight(buttonHeight);
            accessCodeButton.SetHeight(buttonHeight);
            accessCodeButton.SetMaxHeight(buttonHeight);
            // Compares the typed code with the code of the update found, without downloading
            // anything.
            accessCodeButton.Click += delegate
            {
                CheckAccessCode();
            };

            // RedrawView first shows the panels for the initial state, and CheckForUpdates then
            // switches the screen to Search.
            RedrawView();
            CheckForUpdates();
        }

        /// <summary>
        /// Hides every panel first and then shows only those that match state, so earlier states
        /// leave no panels behind. The states are mutually exclusive, so at most one branch runs.
        /// ShowDownloadFail shows the install button again next to the error panel, so the user can
        /// retry the download.
        /// </summary>
        private void RedrawView()
        {
            searchingContainer.Visibility = ViewStates.Gone;
            okFoundContainer.Visibility = ViewStates.Gone;
            okFoundDescription.Visibility = ViewStates.Gone;
            nokFoundContainer.Visibility = ViewStates.Gone;
            updateButton.Visibility = ViewStates.Gone;
            okContainer.Visibility = ViewStates.Gone;
            nokContainer.Visibility = ViewStates.Gone;
            accessCodeContainer.Visibility = ViewStates.Gone;

            if (state == ESoftwareUpdateState.Search)
            {
                searchingContainer.Visibility = ViewStates.Visible;
            }
            if (state == ESoftwareUpdateState.ShowUpdateNoneFound)
            {
                nokFoundContainer.Visibility = ViewStates.Visible;
            }
            if (state == ESoftwareUpdateState.ShowUpdateNoAccessCode)
            {
                okFoundContainer.Visibility = ViewStates.Visible;
                okFoundDescription.Visibility = ViewStates.Visible;
                updateButton.Visibility = ViewStates.Visible;
            }
            // An update that needs an access code shows the not-found panel together with the code
            // entry form until a correct code is typed.
            if (state == ESoftwareUpdateState.ShowUpdateFound)
            {
                nokFoundContainer.Visibility = ViewStates.Visible;
                accessCodeContainer.Visibility = ViewStates.Visible;
            }
            if (state == ESoftwareUpdateState.ShowUpdateSuccess)
            {
                okContainer.Visibility = ViewStates.Visible;
            }
            if (state == ESoftwareUpdateState.ShowUpdateFail)
            {
                nokContainer.Visibility = ViewStates.Visible;
            }
            if (state == ESoftwareUpdateState.ShowDownloadFail)
            {
                nokContainer.Visibility = ViewStates.Visible;
                updateButton.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Shows the searching panel for one second, then checks the text in the edit box against
        /// the access code of updateInfo. An exact match (C# string equality, case-sensitive)
        /// switches to ShowUpdateNoAccessCode, which shows the install button. A wrong code, or no
        /// update held, shows none found.
        /// </summary>
        private async void CheckAccessCode()
        {
            RunOnUiThread(() =>
            {
                state = ESoftwareUpdateState.Search;
                RedrawView();
            });
            await Task.Delay(1000);
            RunOnUiThread(() =>
            {
                if (updateInfo != null)
                {
                    if (updateInfo.AccessCode == accessCodeEdit.Text)
                    {
                        state = ESoftwareUpdateState.ShowUpdateNoAccessCode;
                    }
                    else
                    {
                        state = ESoftwareUpdateState.ShowUpdateNoneFound;
                    }
                }
                else
                {
                    state = ESoftwareUpdateState.ShowUpdateNoneFound;
                }
                RedrawView();
            });
        }

        /// <summary>
        /// Asks the update service for firmware updates of this device type and filters them
        /// against what the device reports. It then splits them by whether they need an access code
        /// and stores the newest usable one in updateInfo. Any exception, including a device
        /// version string that Version cannot parse, shows the none-found state.
        /// </summary>
        private async void CheckForUpdates()
        {
            try
            {
                // Clearing the previous choice means an earlier result is never installed after a
                // new search fails.
                updateInfo = null;
                RunOnUiThread(() =>
                {
                    state = ESoftwareUpdateState.Search;
                    RedrawView();
                });
                await Task.Delay(1000);
                // The device type is lowercased before the service call; DownloadUpdates sends it
                // to the service the same way.
                List<WFUpdateInfo> updateInfos = await new UpdateService().GetUpdateInfos(BTLEDeviceService.CurrentDevice.DeviceType.ToLower(), UpdateService.UpdateType.MCUFirmware);
                if (updateInfos != null)
                {
                    // The values read through these characteristic UUIDs are parsed with new
                    // Version, which throws on a malformed string and sends control to the catch
                    // block.
                    var firmwareVersionOnDevice = new Version(BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue(BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition("00002a26-0000-1000-8000-00805f9b34fb").PropertyName));
                    var softwareVersionOnDevice = new Version(BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue(BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition("00002a28-0000-1000-8000-00805f9b34fb").PropertyName));
                    var variantOnDevice = BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue(BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition("378f36ad-dd6a-4323-b3dc-88391cff27ff").PropertyName);
                    // Only a variant property that equals the localized Bus text maps to IO-Link.
                    // Any other value, including an empty one, maps to Analog.
                    var variant = (variantOnDevice == LocalizedString.GetString("Bus")) ? "IO-Link" : "Analog";
                    updateInfos = updateInfos.Where(u => u.Variants != null && u.Variants.Contains(variant)).ToList();
                    // Keeps updates the device can accept. Example: a device on firmware 2.0 and
                    // software 1.3 keeps an update that requires firmware 1.5 and software 1.2 and
                    // has version 1.4. An update with version 1.3 is dropped by the last filter,
                    // because it is not newer than the software already on the device.
                    updateInfos = updateInfos.Where(u => u.RequiredFirmwareVersion <= firmwareVersionOnDevice).ToList();
                    updateInfos = updateInfos.Where(u => u.RequiredSoftwareVersion <= softwareVersionOnDevice).ToList();
                    updateInfos = updateInfos.Where(u => u.Version > softwareVersionOnDevice).ToList();
                }
                // Updates with a non-blank access code are held apart; they are offered only when
                // no update without a code remains.
                var updateInfosWithAccessCode = updateInfos.Where(u => !String.IsNullOrWhiteSpace(u.AccessCode)).ToList();
                updateInfos = updateInfos.Where(u => String.IsNullOrWhiteSpace(u.AccessCode)).ToList();
                RunOnUiThread(() =>
                {
                    if (updateInfos != null && updateInfos.Count > 0)
                    {
                        // The highest version wins. Its number and description fill the found
                        // panel that ShowUpdateNoAccessCode shows with the install button.
                        updateInfo = updateInfos.OrderByDescending(u => u.Version).FirstOrDefault();
                        state = ESoftwareUpdateState.ShowUpdateNoAccessCode;
                        okFoundText.Text = LocalizedString.GetString("UpdatesFound") + " (" + LocalizedString.GetString("Version") + " " + updateInfo.Version.ToString() + ")";
                        okFoundDescription.Text = LocalizedString.GetString("UpdateDescription") + ": " + updateInfo.UpdateDescription;
                    }
                    else
                    {
                        if (updateInfosWithAccessCode != null && updateInfosWithAccessCode.Count > 0)
                        {
                            // The newest code-protected update is stored so that CheckAccessCode
                            // can compare against its code and DownloadUpdates can fetch it after
                            // a match.
                            updateInfo = updateInfosWithAccessCode.OrderByDescending(u => u.Version).FirstOrDefault();
                            state = ESoftwareUpdateState.ShowUpdateFound;
                            okFoundDescription.Text = LocalizedString.GetString("UpdatesFound") + " (" + LocalizedString.GetString("Version") + " " + updateInfo.Version.ToString() + ")";
                        }
                        else
                        {
                            state = ESoftwareUpdateState.ShowUpdateNoneFound;
                        }
                    }
                    RedrawView();
                });
            }
            catch
            {
                RunOnUiThread(() =>
                {
                    state = ESoftwareUpdateState.ShowUpdateNoneFound;
                    RedrawView();
                });
            }
        }

        /// <summary>
        /// Builds the remote path from updateInfo, downloads the file and writes it locally, and
        /// then hands the file name to DoUpdate. The HUD opened here stays up on success so that
        /// progress reports can update it. Any failure dismisses it and shows the download-failed
        /// state with the retry button.
        /// </summary>
        private async void DownloadUpdates()
        {
            try
            {
                var downloadOK = false;
                AndHUD.Shared.Show(this, LocalizedString.GetString("InstallingUpdates"), -1, MaskType.Black);
                // Example: version 1.4.2 on a bus device with binary output gives the file
                // 1_4_2_GESO_IOL.bin in directory 1_4/. The request path is
                // 1_4/1_4_2_GESO_IOL.bin.
                var versionStringInFileName = updateInfo.Version.ToString().Replace(".", "_") + "_";
                var directoryName = updateInfo.Version.Major.ToString() + "_" + updateInfo.Version.Minor.ToString() + "/";
                var variantCode = BTLEDeviceService.CurrentDeviceConfig.IsBus ? "IOL" : "A";
                var outputType = BTLEDeviceService.UseBin4SWUpdate ? ".bin" : ".mhx";
                var updateFileName = versionStringInFileName + "GESO_" + variantCode + outputType;
                UpdateService updateService = new UpdateService();
                var result = await updateService.DownloadFileAsync(BTLEDeviceService.CurrentDevice.DeviceType.ToLower(), UpdateService.UpdateType.MCUFirmware, directoryName + updateFileName);
                // A null or empty download counts as a failure. The root folder is created before
                // writing, and only a successful write marks the download as good.
                if (result != null && result.Length > 0)
                {
                    updateService.CreateRootFolder();
                    // The local copy is saved under the bare file name without the version
                    // directory, and DoUpdate receives that same name.
                    if (updateService.WriteFile(updateFileName, result))
                    {
                        downloadOK = true;
                    }
                }
                RunOnUiThread(() =>
                {
                    if (downloadOK)
                    {
                        // The HUD is left open here because DoUpdate and ReportProgress take it
                        // over. RedrawView below then runs with the state left unchanged.
                        DoUpdate(updateFileName);
                    }
                    else
                    {
                        AndHUD.Shared.Dismiss(this);
                        state = ESoftwareUpdateState.ShowDownloadFail;
                        Toaster.ShowToast(LocalizedString.GetString("UpdateError"), true);
                    }
                    RedrawView();
                });
            }
            catch
            {
                RunOnUiThread(() =>
                {
                    AndHUD.Shared.Dismiss(this);
                    state = ESoftwareUpdateState.ShowDownloadFail;
                    RedrawView();
                });
            }
        }

        /// <summary>
        /// Flashes the downloaded file through the device service and passes this activity as the
        /// progress receiver. The HUD is dismissed and the device cleared whenever MCUUpdate
        /// returns, whatever the result. A result other than NONE is raised as an exception so that
        /// it shares the catch path to ShowUpdateFail. A successful result changes no state here.
        /// </summary>
        private async void DoUpdate(String fileName)
        {
            try
            {
                var result = await BTLEDeviceService.MCUUpdate(fileName, this);
                AndHUD.Shared.Dismiss(this);
                BTLEDeviceService.ClearDevice();
                if (result != BTLEMCUErrors.NONE)
                {
                    throw new Exception();
                }
            }
            catch
            {
                RunOnUiThread(() =>
                {
                    AndHUD.Shared.Dismiss(this);
                    state = ESoftwareUpdateState.ShowUpdateFail;
                    RedrawView();
                });
            }
        }

        /// <summary>
        /// Called by the device service during MCUUpdate. The float is truncated to int for the two
        /// end checks, so 100.7 counts as 100 and -1.5 as -1, and either value closes the HUD. Any
        /// other value is shown as progress times 100 with one decimal in invariant culture.
        /// Example: 0.4567 shows 45.7 % with a bar value of 45.
        /// </summary>
        public void ReportProgress(float progress)
        {
            if ((int)progress == 100)
            {
                AndHUD.Shared.Dismiss(this);
                return;
            }
            if ((int)progress == -1)
            {
                AndHUD.Shared.Dismiss(this);
                return;
            }
            // Show is called again on each report, which replaces the HUD text and bar value with
            // the new progress.
            AndHUD.Shared.Show(this, LocalizedString.GetString("InstallingUpdates") + "\n " + (progress * 100f).ToString("F1", CultureInfo.InvariantCulture) + " %", (int)(progress * 100f), MaskType.Black);
        }

        /// <summary>
        /// View references bound once in OnCreate; RedrawView switches only their visibility.
        /// </summary>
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
        private LinearLayout accessCodeContainer;
        private TextView accessCodeInfoText;
        private TextView accessCodeHeaderText;
        private EditText accessCodeEdit;
        private AppCompatButton accessCodeButton;
        private AndroidX.AppCompat.Widget.Toolbar toolbar;
        /// <summary>
        /// Current screen phase. It is written by the check, code, download and update methods and
        /// read only by RedrawView.
        /// </summary>
        private ESoftwareUpdateState state;
        /// <summary>
        /// Update chosen by CheckForUpdates. CheckAccessCode reads its code, and DownloadUpdates
        /// reads its version to build the file path.
        /// </summary>
        private WFUpdateInfo updateInfo;
    }

    /// <summary>
    /// MainLauncher makes this the entry screen. NoHistory removes it from the back stack once it
    /// is left, so pressing back from the drawer does not return here.
    /// </summary>
    [Activity(Theme = "@style/MyTheme.Splash", MainLauncher = true, NoHistory = true, Icon = "@mipmap/ic_launcher", ScreenOrientation = ScreenOrientation.Unspecified)]
    public class SplashActivity : AndroidX.AppCompat.App.AppCompatActivity
    {

        /// <summary>
        /// Sets the app culture from the thread's two-letter language code, and any language other
        /// than en, de or fr falls back to en (for example es becomes en). It then creates and
        /// upgrades the database before any other screen can use it.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            // set culture info
            WFApplicationState.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLower();
            switch (WFApplicationState.CurrentCulture)
            {
                case "en":
                case "de":
                case "fr":
                    break;
                default:
                    WFApplicationState.CurrentCulture = "en";
                    break;
            }
            WFApplicationState.CurrentPlatform = "Android";
            // init database
            AppRepository repository = new AppRepository();
            // The database is initialized first and then upgraded, so the upgrade always runs
            // against an existing database.
            repository.InitDatabase();
            repository.UpdateDatabase();
        }

        /// <summary>
        /// Opening the drawer activity from OnResume instead of OnCreate means the setup in
        /// OnCreate has already finished when the next screen starts.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            StartActivity(new Intent(Application.Context, typeof(WFDrawerActivity)));
        }
    }
}
