/*
 * Android screen that asks for Bluetooth and location permissions, scans for BLE devices through a
 * view model, lists them, and connects to the one the user taps. Property change events from the
 * view model drive the list and decide which of the button, spinner and hint views are visible.
 * Navigate runs the connection: it arms a 30-second watchdog timer, checks app and firmware
 * compatibility, may download and install firmware or device software, then authenticates and
 * reads startup values before it opens the device screen. Tokens in connectionAttempts let late
 * asynchronous steps tell whether their attempt was already aborted. OTA progress is shared
 * through static WFApplicationState flags, which ReportProgress resets or advances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using AndroidX.Fragment.App;

using AndroidHUD;

using Plugin.BluetoothLE;

using Java.Util;

using Bririfen.Droid.Adapters;
using Bririfen.Droid.Infrastructure;

using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Interfaces;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Bririfen.SharedLib.ViewModels;

using Xamarin.Essentials;

using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace Bririfen.Droid.Fragments
{
    /// <summary>
    /// Implements the dialog cancel listener so every dialog here can share OnCancel, and
    /// IReportProgress so the BLE service's upload and MCU update calls can push progress back
    /// through ReportProgress.
    /// </summary>
    public class WFScanFragment : WFFragmentBase, IDialogInterfaceOnCancelListener, IReportProgress
    {
        RecyclerView recyclerView;
        RecyclerView.LayoutManager layoutManager;
        AppCompatButton scanButton;
        ProgressBar indicatorProgressBar;
        ImageView noDeviceImageView;
        TextView noDeviceTextView;
        ImageView nearbyDevicesImageView;
        TextView nearbyDevicesTextView;
        DeviceListAdapter adapter;
        WFScanViewModel viewModel;

        /// <summary>
        /// Handed to the adapter when the view is built; it is cleared and refilled from the view
        /// model's list instead of being replaced, and each refill is followed by
        /// NotifyDataSetChanged.
        /// </summary>
        List<IWFDeviceConfig> deviceList;
        /// <summary>
        /// Stays false until StartScan runs; UpdateLayout and DisconnectedInfo return early while
        /// it is false, so the views hidden at the end of OnCreateView stay hidden before
        /// permissions are settled.
        /// </summary>
        bool permissionGranted;
        /// <summary>
        /// Keeps DisconnectedInfo from opening a second Bluetooth dialog while one is showing; both
        /// dialog buttons and OnCancel set it back to false.
        /// </summary>
        bool disconnectDisplayed;

        /// <summary>
        /// Guards Navigate against re-entry while a connection is under way; ConnectionError, the
        /// start of the OTA branch and the end of a successful startup set it back to false.
        /// </summary>
        bool isConnecting;
        /// <summary>
        /// Holds the tokens of attempts that are still live. Each connect callback captures the
        /// current token and checks that it is still in this list before it reports a failure, so
        /// once the watchdog or ConnectionError removes it, later failing steps of that attempt do
        /// not raise a second error.
        /// </summary>
        List<string> connectionAttempts;
        /// <summary>
        /// Token of the latest attempt, a new GUID string per Navigate call; null once the attempt
        /// has ended through the watchdog or ConnectionError.
        /// </summary>
        string currentConnectionAttempt;

        /// <summary>
        /// One-shot watchdog armed in Navigate; StopTimer disposes it and sets it to null, so a
        /// later StopTimer call does nothing.
        /// </summary>
        System.Threading.Timer timer;

        /// <summary>
        /// The view model and both lists are created once per fragment instance, before any view
        /// exists; OnCreateView hands deviceList to the adapter.
        /// </summary>
        public WFScanFragment()
        {
            deviceList = new List<IWFDeviceConfig>();
            viewModel = new WFScanViewModel();
            connectionAttempts = new List<string>();
        }

        /// <summary>
        /// Builds the layout, adding the scan button and its spinner to the button bar in code. The
        /// options menu is enabled only from API 23 (M) on, to match the location item in
        /// OnCreateOptionsMenu. The view is returned with every state view hidden; UpdateLayout
        /// shows the right ones once StartScan has run.
        /// </summary>
        public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            HasOptionsMenu = Build.VERSION.SdkInt >= BuildVersionCodes.M;

            Android.Views.View view = inflater.Inflate(Resource.Layout.WFScanLayout, container, false);
            view.SetBackgroundColor(Android.Graphics.Color.White);

            noDeviceImageView = view.FindViewById<ImageView>(Resource.Id.noDeviceImageView);
            noDeviceImageView.Visibility = ViewStates.Invisible;
            noDeviceTextView = view.FindViewById<TextView>(Resource.Id.noDeviceTextView);
            // The empty-list hint text is picked by API level, with one string for M and later and
            // another for older versions.
            noDeviceTextView.Text = Build.VERSION.SdkInt >= BuildVersionCodes.M ? LocalizedString.GetString("NoDeviceInfoM") : LocalizedString.GetString("NoDeviceInfo");
            noDeviceTextView.SetTextColor(Color.ParseColor("#484F54"));
            noDeviceTextView.Visibility = ViewStates.Invisible;
            nearbyDevicesImageView = view.FindViewById<ImageView>(Resource.Id.nearbyDevicesImageView);
            nearbyDevicesImageView.Visibility = ViewStates.Visible;
            nearbyDevicesTextView = view.FindViewById<TextView>(Resource.Id.nearbyDevicesTextView);
            nearbyDevicesTextView.Text = LocalizedString.GetString("NearbyDevicesInfo");
            nearbyDevicesTextView.SetTextColor(Color.ParseColor("#484F54"));
            nearbyDevicesTextView.Visibility = ViewStates.Visible;

            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.deviceListRecyclerView);
            recyclerView.HorizontalScrollBarEnabled = false;
            recyclerView.VerticalScrollBarEnabled = false;
            recyclerView.NestedScrollingEnabled = false;
            recyclerView.SetBackgroundColor(Color.ParseColor("#FFFFFF"));
            recyclerView.Visibility = ViewStates.Invisible;
            // Taps on list rows arrive in OnItemClick with the row position, which indexes
            // deviceList.
            adapter = new DeviceListAdapter(deviceList, Activity);
            adapter.ItemClick += OnItemClick;
            recyclerView.SetAdapter(adapter);
            layoutManager = new Bririfen.Droid.Infrastructure.WFLinearLayoutManager(Activity);
            recyclerView.SetLayoutManager(layoutManager);

            RelativeLayout buttonBar = view.FindViewById<RelativeLayout>(Resource.Id.buttonBar);
            buttonBar.SetBackgroundColor(Android.Graphics.Color.White);

            scanButton = new AppCompatButton(Activity);
            scanButton.LayoutParameters = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            scanButton.Text = LocalizedString.GetString("StartScan");
            scanButton.SetTextColor(Color.ParseColor("#FFFFFF"));
            scanButton.SetBackgroundResource(Resource.Drawable.wf_button);
            // Size, padding and height come from fields of WFFragmentBase; min, minimum, exact and
            // max height are all set to buttonHeight so the button keeps that height.
            scanButton.SetTextSize(ComplexUnitType.Dip, buttonFontSize);
            scanButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
            scanButton.SetMinimumHeight(buttonHeight);
            scanButton.SetMinHeight(buttonHeight);
            scanButton.SetHeight(buttonHeight);
            scanButton.SetMaxHeight(buttonHeight);
            scanButton.Click += ToggleScan;
            buttonBar.AddView(scanButton);

            indicatorProgressBar = new ProgressBar(Activity);
            // A square spinner with defaultPadding as its side, inset from the top-left of the
            // button bar; TranslationZ lifts it in z order so it draws above the button added to
            // the same bar before it.
            indicatorProgressBar.LayoutParameters = new RelativeLayout.LayoutParams(defaultPadding, defaultPadding) { LeftMargin = 2 * buttonPadding, TopMargin = buttonPadding };
            indicatorProgressBar.Indeterminate = true;
            indicatorProgressBar.TranslationZ = 42;
            // Tints the indeterminate drawable white with SrcAtop blending so the spinner stays
            // visible on the button background.
            indicatorProgressBar.IndeterminateDrawable.SetColorFilter(AndroidX.Core.Graphics.BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Color.ParseColor("#FFFFFF"), AndroidX.Core.Graphics.BlendModeCompat.SrcAtop));
            buttonBar.AddView(indicatorProgressBar);

            // Everything starts hidden; visibility is decided later by UpdateLayout only.
            scanButton.Visibility = ViewStates.Invisible;
            indicatorProgressBar.Visibility = ViewStates.Invisible;
            recyclerView.Visibility = ViewStates.Invisible;
            noDeviceImageView.Visibility = ViewStates.Invisible;
            noDeviceTextView.Visibility = ViewStates.Invisible;
            nearbyDevicesImageView.Visibility = ViewStates.Invisible;
            nearbyDevicesTextView.Visibility = ViewStates.Invisible;

            return view;
        }

        /// <summary>
        /// Defers the permission check by 50 ms on a background task and then returns to the UI
        /// thread, because CheckPermissions may show a dialog. With all permissions already held,
        /// scanning starts at once; otherwise it starts from OnRequestPermissionsResult after the
        /// user grants them.
        /// </summary>
        public override void OnViewCreated(Android.Views.View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            Task.Factory.StartNew(async () =>
            {
                await Task.Delay(50);
                Activity.RunOnUiThread(() =>
                {
                    if (CheckPermissions())
                        StartScan();
                });
            });
        }

        /// <summary>
        /// Detaches the click handler and the property handler and ends all three view model
        /// subscriptions before disposing it, so no more callbacks reach a fragment whose views are
        /// gone. viewModel is null afterwards.
        /// </summary>
        public override void OnDestroyView()
        {
            if (adapter != null)
                adapter.ItemClick -= OnItemClick;

            if (viewModel != null)
            {
                viewModel.PropertyChanged -= ViewModel_PropertyChanged;
                viewModel.UnsubscribeFromAdapterStatusChanges();
                viewModel.UnsubscribeFromConnectionStatusChanges();
                viewModel.UnsubscribeFromScanResults();
                viewModel.Dispose();
                viewModel = null;
            }

            base.OnDestroyView();
        }

        /// <summary>
        /// Request code 42 is the one CheckPermissions passes to RequestPermissions. Scanning
        /// starts only when exactly four results come back and each one is Granted, matching the
        /// four entries of requiredPermissions; any other outcome shows the declined toast and
        /// leaves scanning off.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            if (requestCode == 42)
            {
                if (grantResults.Length == 4 && grantResults[0] == Android.Content.PM.Permission.Granted && grantResults[1] == Android.Content.PM.Permission.Granted &&
                    grantResults[2] == Android.Content.PM.Permission.Granted && grantResults[3] == Android.Content.PM.Permission.Granted)
                {
                    Toaster.ShowToast(LocalizedString.GetString("AndroidRightsGranted"), false);
                    StartScan();
                }
                else
                {
                    Toaster.ShowToast(LocalizedString.GetString("AndroidRightsDeclined"), true);
                }
            }
            else
            {
                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }
        }

        /// <summary>
        /// Code 44 comes back from the location settings screen opened in OnOptionsItemSelected and
        /// toggles scanning; code 43 starts scanning. resultCode is not checked, so returning from
        /// settings by any route takes the same branch.
        /// </summary>
        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            switch (requestCode)
            {
                case 43:
                    StartScan();
                    break;
                case 44:
                    ToggleScan(null, null);
                    break;

                default:
                    base.OnActivityResult(requestCode, resultCode, data);
                    break;
            }
        }

        /// <summary>
        /// The menu is cleared first so repeated calls do not stack duplicate items. From API 23
        /// on, one white location item with id 4712 is added and always shown as an action icon.
        /// </summary>
        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            menu.Clear();

            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                SpannableString spannableLocationString = new SpannableString(LocalizedString.GetString("LocationSettings"));
                spannableLocationString.SetSpan(new ForegroundColorSpan(Color.ParseColor("#FFFFFF")), 0, spannableLocationString.Length(), 0);
                // The icon is looked up by reflection through the field named "location" on the
                // generated Resource.Drawable class; if that field were absent, GetField would
                // return null and GetValue would throw here.
                using (var locationDrawable = AndroidX.Core.Content.Resources.ResourcesCompat.GetDrawable(Resources, (int)typeof(Resource.Drawable).GetField("location").GetValue(null), null))
                {
                    locationDrawable.SetColorFilter(AndroidX.Core.Graphics.BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Color.ParseColor("#FFFFFF"), AndroidX.Core.Graphics.BlendModeCompat.SrcAtop));
                    var locationMenuItem = menu.Add(0, 4712, 1, spannableLocationString);
                    locationMenuItem.SetIcon(locationDrawable);
                    locationMenuItem.SetShowAsAction(ShowAsAction.Always);
                }
            }

            base.OnCreateOptionsMenu(menu, inflater);
        }

        /// <summary>
        /// Id 4712 is the location item added in OnCreateOptionsMenu. OK opens the system location
        /// settings with code 44, so OnActivityResult toggles scanning on return. The item counts
        /// as handled even below M, where no dialog is shown.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == 4712)
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    AlertDialog.Builder alertDialog = new AlertDialog.Builder(Activity);
                    alertDialog.SetTitle("Bririfen");
                    alertDialog.SetMessage(LocalizedString.GetString("AndroidLocationServiceDisabled"));
                    alertDialog.SetOnCancelListener(this);
                    alertDialog.SetPositiveButton(LocalizedString.GetString("OK"), (senderAlert, args) =>
                    {
                        alertDialog.Dispose();
                        Intent intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
                        StartActivityForResult(intent, 44);
                    });
                    alertDialog.SetNegativeButton(LocalizedString.GetString("Cancel"), (senderAlert, args) =>
                    {
                        alertDialog.Dispose();
                    });

                    alertDialog.Show();
                }

                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// The position is used directly as an index into deviceList; ElementAt throws if the list
        /// shrank after the tap.
        /// </summary>
        void OnItemClick(object sender, int position)
        {
            Navigate(deviceList.ElementAt(position));
        }

        /// <summary>
        /// Property change events may arrive off the UI thread, so the whole handler runs through
        /// RunOnUiThread before it touches views or lists.
        /// </summary>
        void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Activity.RunOnUiThread(() =>
            {
                if (e.PropertyName == "DeviceList")
                {
                    // Copies the view model's current list into the adapter-backed list, then
                    // refreshes layout and adapter.
                    deviceList.Clear();
                    foreach (IWFDeviceConfig d in viewModel.DeviceList)
                    {
                        deviceList.Add(d);
                    }
                    UpdateLayout();
                    adapter.NotifyDataSetChanged();

                    // Resumes an interrupted OTA update: while one is in progress, the device
                    // whose UUID equals OTADeviceUuid is connected automatically 200 ms after it
                    // shows up in the scan results, with no tap needed.
                    if (WFApplicationState.OTAUpdateInProgress)
                        if (deviceList.FirstOrDefault(d => d.Device.Uuid == WFApplicationState.OTADeviceUuid) is IWFDeviceConfig device)
                            Task.Factory.StartNew(async () => { await Task.Delay(200); Activity.RunOnUiThread(() => { Navigate(device); }); });
                }
                if (e.PropertyName == "AdapterStatus")
                {
                    // Only PoweredOn starts the scan subscription. Every other state stops
                    // scanning and empties the list, and only PoweredOff or Unauthorized also show
                    // the Bluetooth dialog.
                    if (viewModel.AdapterStatus == AdapterStatus.PoweredOn)
                    {
                        viewModel.SubscribeToScanResults();
                    }
                    else
                    {
                        if (viewModel.AdapterStatus == AdapterStatus.PoweredOff || viewModel.AdapterStatus == AdapterStatus.Unauthorized)
                            DisconnectedInfo();
                        viewModel.UnsubscribeFromScanResults();
                        viewModel.ClearDeviceList();
                    }
                    UpdateLayout();
                }
                if (e.PropertyName == "IsScanning")
                {
                    UpdateLayout();
                }
            });
        }

        /// <summary>
        /// Connects to the selected device and walks it through the startup checks. The BLE service
        /// calls the first lambda once connected and the second on a connection failure. Progress
        /// is shown in an AndHUD overlay, and every failure path ends in ConnectionError, which
        /// restarts scanning.
        /// </summary>
        void Navigate(IWFDeviceConfig deviceConfig)
        {
            // With the adapter not powered on, no attempt starts and the user only sees the
            // Bluetooth dialog.
            if (viewModel.AdapterStatus == AdapterStatus.PoweredOn)
            {
                // A second tap while an attempt is running is ignored.
                if (isConnecting)
                    return;

                isConnecting = true;

                // stop scan
                if (viewModel.IsScanning)
                    ToggleScan(null, null);

                // subscribe to disconnect event of device
                viewModel.UnsubscribeFromConnectionStatusChanges();
                // Unsubscribing right before subscribing keeps exactly one connection status
                // subscription across repeated attempts.
                viewModel.SubscribeToConnectionStatusChanges();

                // set current device and configuration
                BTLEDeviceService.CurrentDevice = deviceConfig.Device;
                // Every later step reads the device and its configuration from these static
                // properties of BTLEDeviceService.
                BTLEDeviceService.CurrentDeviceConfig = deviceConfig;

                // A device advertising an "OTA_" name while no update is marked as running counts
                // as an interrupted update: both the in-progress and retry flags are set, so the
                // OTA branch below parses the target version from the name.
                if (!WFApplicationState.OTAUpdateInProgress && BTLEDeviceService.CurrentDevice.Name.StartsWith("OTA_"))
                {
                    WFApplicationState.OTAUpdateRetry = true;
                    WFApplicationState.OTAUpdateInProgress = true;
                }

                // The second test is case-insensitive and needs no underscore, so a name such as
                // "ota..." also enters OTA mode, but without the retry flag. The OTA HUD is shown
                // with progress 1, the normal one with -1.
                if (WFApplicationState.OTAUpdateInProgress || BTLEDeviceService.CurrentDevice.Name.ToUpper().StartsWith("OTA"))
                {
                    WFApplicationState.OTAUpdateInProgress = true;
                    AndHUD.Shared.Show(Context, LocalizedString.GetString("InstallingUpdates"), 1, MaskType.Black);
                    CrossBleAdapter.AndroidConfiguration.RefreshServices = false;
                }
                else
                {
                    AndHUD.Shared.Show(Context, LocalizedString.GetString("ConnectingToDevice"), -1, MaskType.Black);
                    CrossBleAdapter.AndroidConfiguration.RefreshServices = false;
                }

                // The watchdog fires once after 30000 ms (period Infinite). It drops the current
                // token so the running steps stop reporting, resets OTA state and shows the error
                // HUD through ReportProgress(-1), clears the device and raises ConnectionError.
                // Each step that succeeds or fails first calls StopTimer to disarm it.
                timer = new System.Threading.Timer((state) =>
                {
                    connectionAttempts.Remove(currentConnectionAttempt);
                    currentConnectionAttempt = null;

                    ReportProgress(-1);

                    BTLEDeviceService.ClearDevice();

                    ConnectionError();

                    StopTimer();
                }, deviceConfig, 30000, System.Threading.Timeout.Infinite);

                // The token is created after the timer, and the connect callbacks read it from the
                // field when they start.
                currentConnectionAttempt = Guid.NewGuid().ToString();
                connectionAttempts.Add(currentConnectionAttempt);

                // connect to device
                BTLEDeviceService.ConnectToDevice(async (device) =>
                {
                    // In OTA mode the normal startup checks are skipped and the device is driven
                    // straight through begin, upload and end of the OTA transfer.
                    if (WFApplicationState.OTAUpdateInProgress)
                    {
                        // Cleared at once so that the reconnect that follows a finished first OTA
                        // stage is not blocked by the guard in Navigate.
                        isConnecting = false;

                        try
                        {
                            if (WFApplicationState.OTAUpdateRetry)
                            {
                                try
                                {
                                    // device name holds device type and firmware version after the OTA prefix
                                    var otaName = BTLEDeviceService.CurrentDevice.Name.Substring(4);
                                    // For a name "OTA_X_1.2.3", Substring(4) gives "X_1.2.3"; the
                                    // text before the first underscore is "X" and the text after
                                    // it is "1.2.3". A name with no further underscore makes
                                    // IndexOf return -1 and Substring throw, and a bad version
                                    // string makes the Version constructor throw; both land in the
                                    // catch below.
                                    var otaDeviceType = otaName.Substring(0, otaName.IndexOf("_", StringComparison.InvariantCulture));
                                    var otaFirmwareVersion = otaName.Substring(otaName.IndexOf("_", StringComparison.InvariantCulture) + 1);
                                    await FirmwareUpdate(new Version(otaFirmwareVersion), true);
                                }
                                catch
                                {
                                    // Any failure while preparing the retry, including the
                                    // exception thrown by FirmwareUpdate, clears the device,
                                    // resets OTA state with the error HUD and shows the
                                    // no-internet toast.
                                    BTLEDeviceService.ClearDevice();
                                    await Task.Delay(1000);
                                    ReportProgress(-1);
                                    Toaster.ShowToast(LocalizedString.GetString("NoInternetConnection"), true);
                                    return;
                                }
                            }
                            else
                            {
                                // Without a retry the files were already prepared, so the code
                                // only waits two seconds before talking to the device.
                                await Task.Delay(2000);
                            }

                            // Chunk size is the negotiated MTU less 3 bytes, capped at 488; an MTU
                            // of 247 gives 244 and an MTU of 512 gives 488.
                            int mtu = await BTLEDeviceService.InitMTUAsync();
                            BTLEDeviceService.InitChunks(mtu >= 488 ? 488 : mtu - 3);

                            // The watchdog is stopped as soon as OTA begin succeeds, so the
                            // 30-second limit does not cut off a long upload; progress then flows
                            // to ReportProgress through this fragment.
                            if (await BTLEDeviceService.OTABeginAsync())
                            {
                                StopTimer();

                                if (await BTLEDeviceService.OTAUploadAsync(this))
                                {
                                    if (await BTLEDeviceService.OTAEndAsync())
                                    {
                                        // Success clears the device and reports 100, and
                                        // ReportProgress then decides whether a second stage
                                        // follows or the update is done.
                                        BTLEDeviceService.ClearDevice();
                                        await Task.Delay(2000);
                                        ReportProgress(100);
                                        return;
                                    }
                                }
                            }

                            // A false result from begin, upload or end falls through to here and
                            // ends in the error state.
                            BTLEDeviceService.ClearDevice();
                            await Task.Delay(1000);
                            ReportProgress(-1);
                        }
                        catch (Exception)
                        {
                            BTLEDeviceService.ClearDevice();
                            await Task.Delay(1000);
                            ReportProgress(-1);
                        }
                        return;
                    }

                    try
                    {
                        // Captured before the first await so that every later check compares
                        // against this attempt and not a newer one.
                        string connectionAttempt = currentConnectionAttempt;

                        // A short pause before the first reads from the freshly connected device.
                        await Task.Delay(777);

                        // Check if firmware needs update
                        Version currentAppVersion = AppInfo.Version;
                        Version firmwareVersion = await BTLEDeviceService.CurrentDeviceConfig.GetFirmwareVersionAsync();

                        // CheckAppCompatibility has already opened the update dialog when it
                        // returns false; the attempt is aborted only if it is still live.
                        if (!CheckAppCompatibility(currentAppVersion, firmwareVersion) && connectionAttempts.Contains(connectionAttempt))
                        {
                            StopTimer();

                            BTLEDeviceService.ClearDevice();
                            await Task.Delay(1000);
                            ConnectionError();
                            return;
                        }

                        // Firmware older than the version this configuration requires (compared
                        // with depth 4) starts a firmware update. FirmwareUpdate throws on
                        // failure, which reaches the outer catch. After a successful return the
                        // connection is dropped and ConnectionError restarts scanning; with
                        // OTAUpdateInProgress set, the device is reconnected automatically when it
                        // reappears.
                        if (UpdateService.CompareVersions(firmwareVersion, BTLEDeviceService.CurrentDeviceConfig.AppRequiredFirmwareVersion, 4) < 0)
                        {
                            StopTimer();

                            // Firmware needs update
                            WFApplicationState.OTAUpdateInProgress = true;

                            await FirmwareUpdate(BTLEDeviceService.CurrentDeviceConfig.AppRequiredFirmwareVersion, false);

                            if (connectionAttempts.Contains(connectionAttempt))
                            {
                                StopTimer();
                                BTLEDeviceService.ClearDevice();
                                await Task.Delay(1000);
                                ConnectionError();
                                return;
                            }
                        }

                        // A false result with no last running software is fatal. A false result
                        // with a known last version goes on to reinstall that version through
                        // SoftwareUpdateRetry.
                        var (result, lastRunningSoftwareOnDevice) = await BTLEDeviceService.CurrentDeviceConfig.CheckIfSoftwareOKAsync();

                        if (!result && lastRunningSoftwareOnDevice == null && connectionAttempts.Contains(connectionAttempt))
                        {
                            StopTimer();

                            BTLEDeviceService.ClearDevice();
                            await Task.Delay(1000);
                            ConnectionError();
                            return;
                        }

                        // trigger update of device software
                        if (!result && connectionAttempts.Contains(connectionAttempt))
                        {
                            StopTimer();
                            Activity.RunOnUiThread(() => { AndHUD.Shared.Show(Context, LocalizedString.GetString("SearchForUpdates"), -1, MaskType.Black); });
                            // A failed reinstall raises ConnectionError here only if the attempt
                            // is still live, because SoftwareUpdateRetry may already have raised
                            // it itself.
                            if(!await SoftwareUpdateRetry(firmwareVersion, lastRunningSoftwareOnDevice))
                            {
                                if (connectionAttempts.Contains(connectionAttempt))
                                {
                                    BTLEDeviceService.ClearDevice();
                                    await Task.Delay(1000);
                                    ConnectionError();
                                }
                                return;
                            }
                        }

                        // auth
                        Activity.RunOnUiThread(() => { AndHUD.Shared.Show(Context, LocalizedString.GetString("AuthenticatingWithDevice"), -1, MaskType.Black); });
                        // result is reused for each startup step, so the background initialisation
                        // below starts from the last step's value, which is true on this path.
                        result = await BTLEDeviceService.CurrentDeviceConfig.GetStartupValuesAsync();
                        if (!result && connectionAttempts.Contains(connectionAttempt))
                        {
                            StopTimer();

                            BTLEDeviceService.ClearDevice();
                            await Task.Delay(1000);
                            ConnectionError();
                            return;
                        }

                        Activity.RunOnUiThread(() => { AndHUD.Shared.Show(Context, LocalizedString.GetString("ReadingValuesFromDevice"), -1, MaskType.Black); });
                        result = await BTLEDeviceService.CurrentDeviceConfig.InitDashboardAsync();
                        if (!result && connectionAttempts.Contains(connectionAttempt))
                        {
                            StopTimer();

                            BTLEDeviceService.ClearDevice();
                            await Task.Delay(1000);
                            ConnectionError();
                            return;
                        }

                        result = await BTLEDeviceService.CurrentDeviceConfig.StartNotifications();
                        if (!result && connectionAttempts.Contains(connectionAttempt))
                        {
                            StopTimer();

                            BTLEDeviceService.ClearDevice();
                            await Task.Delay(1000);
                            ConnectionError();
                            return;
                        }

                        // Reached only when every check above passed or its attempt had already
                        // been dropped.
                        isConnecting = false;

                        // On the UI thread the watchdog stops, the device screen opens and the HUD
                        // is dismissed at once. Input, ramp and output are then initialised in the
                        // background, in that order; each runs only if the step before it
                        // succeeded and the attempt is still live.
                        Activity.RunOnUiThread(() =>
                        {
                            StopTimer();

                            // asynchronous initialization of device configuration call drivers
                            Task.Factory.StartNew(async () => 
                            {
                                if (result && connectionAttempts.Contains(connectionAttempt))
                                    result = await BTLEDeviceService.CurrentDeviceConfig.InitInputAsync();
                                if (result && connectionAttempts.Contains(connectionAttempt))
                                    result = await BTLEDeviceService.CurrentDeviceConfig.InitRampAsync();
                                if (result && connectionAttempts.Contains(connectionAttempt))
                                    result = await BTLEDeviceService.CurrentDeviceConfig.InitOutputAsync();
                            });
                            AndHUD.Shared.Dismiss(Context);
                            (Activity as WFDrawerActivity).NavigateToDevice();
                        });
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the normal startup path clears the device and ends the
                        // attempt with the standard error.
                        StopTimer();

                        BTLEDeviceService.ClearDevice();
                        await Task.Delay(1000);
                        ConnectionError();
                    }
                }, (ex) =>
                {
                    // Failure callback of ConnectToDevice, for a connection that never got
                    // established.
                    StopTimer();

                    // fallback in case connection to device failes
                    BTLEDeviceService.ClearDevice();
                    ConnectionError();
                });
            }
            else
            {
                DisconnectedInfo();
            }
        }

        /// <summary>
        /// Returns false and opens the store dialog when the app version compares lower than the
        /// firmware version at depth 2; otherwise returns true with no UI. The dialog is posted to
        /// the UI thread, so the result returns before the user sees it.
        /// </summary>
        bool CheckAppCompatibility(Version appVersion, Version firmwareVersion)
        {
            // if App version is lower than the version the firmware supports, the user has to update the App
            if (UpdateService.CompareVersions(appVersion, firmwareVersion, 2) < 0)
            {
                Activity.RunOnUiThread(() =>
                {
                    AlertDialog.Builder alertDialog = new AlertDialog.Builder(Activity);
                    alertDialog.SetTitle("Update App");
                    alertDialog.SetMessage(LocalizedString.GetString("AppNotCompatibleWithDevice"));
                    alertDialog.SetOnCancelListener(this);
                    alertDialog.SetPositiveButton(LocalizedString.GetString("OK"), (senderAlert, args) =>
                    {
                        alertDialog.Dispose();

                        // open the device settings to check / update the app
                        Intent intent = new Intent(Intent.ActionView);
                        try
                        {
                            // The market scheme is tried first; when no installed app handles it,
                            // StartActivity throws and the web store page is opened instead.
                            StartActivity(intent.SetData(Android.Net.Uri.Parse("market://details?id=" + Xamarin.Essentials.AppInfo.PackageName)));
                        }
                        catch
                        {
                            StartActivity(intent.SetData(Android.Net.Uri.Parse("http://play.google.com/store/apps/details?id=" + Xamarin.Essentials.AppInfo.PackageName)));
                        }
                    });
                    alertDialog.Show();
                });
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Returns true only when all four Bluetooth and location permissions are held. Otherwise
        /// it shows an explanation dialog and returns false; OK requests the permissions with code
        /// 42, whose result is handled in OnRequestPermissionsResult, and Cancel shows the declined
        /// toast.
        /// </summary>
        bool CheckPermissions()
        {
            // Permissions required for Android 5 upwards
            if (ContextCompat.CheckSelfPermission(Context, Android.Manifest.Permission.Bluetooth) != Android.Content.PM.Permission.Granted ||
                ContextCompat.CheckSelfPermission(Context, Android.Manifest.Permission.BluetoothAdmin) != Android.Content.PM.Permission.Granted ||
                ContextCompat.CheckSelfPermission(Context, Android.Manifest.Permission.AccessCoarseLocation) != Android.Content.PM.Permission.Granted ||
                ContextCompat.CheckSelfPermission(Context, Android.Manifest.Permission.AccessFineLocation) != Android.Content.PM.Permission.Granted)
            {
                var requiredPermissions = new String[] { Android.Manifest.Permission.Bluetooth, Android.Manifest.Permission.BluetoothAdmin, Android.Manifest.Permission.AccessCoarseLocation, Android.Manifest.Permission.AccessFineLocation };
                AlertDialog.Builder alertDialog = new AlertDialog.Builder(Activity);
                alertDialog.SetTitle("Bririfen");
                alertDialog.SetMessage(LocalizedString.GetString("AndroidRightsExplanation"));
                alertDialog.SetOnCancelListener(this);
                alertDialog.SetPositiveButton(LocalizedString.GetString("OK"), (senderAlert, args) =>
                {
                    alertDialog.Dispose();
                    RequestPermissions(requiredPermissions, 42);
                });
                alertDialog.SetNegativeButton(LocalizedString.GetString("Cancel"), (senderAlert, args) =>
                {
                    alertDialog.Dispose();
                    Toaster.ShowToast(LocalizedString.GetString("AndroidRightsDeclined"), true);
                });

                alertDialog.Show();

                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true for every request code, so StartScan and ToggleScan take their scanning
        /// branch.
        /// </summary>
        bool CheckActiveLocationService(int requestCode)
        {
            return true;
        }

        /// <summary>
        /// Marks permissions as settled and, on the UI thread, empties the list and subscribes to
        /// view model changes and adapter status. Scan results are not subscribed here; that
        /// happens once the AdapterStatus change reports PoweredOn. The lost-connection flag is
        /// consumed once, and its toast is suppressed while an OTA update runs.
        /// </summary>
        void StartScan()
        {
            if (CheckActiveLocationService(43))
            {
                permissionGranted = true;
                UpdateLayout();
                Task.Factory.StartNew(() =>
                {
                    Activity.RunOnUiThread(() =>
                    {
                        deviceList.Clear();
                        UpdateLayout();
                        adapter.NotifyDataSetChanged();
                        viewModel.PropertyChanged += ViewModel_PropertyChanged;
                        viewModel.SubscribeToAdapterStatusChanges();

                        if (WFApplicationState.LostConnectionToDevice)
                        {
                            WFApplicationState.LostConnectionToDevice = false;
                            
                            if (!WFApplicationState.OTAUpdateInProgress)
                                Toaster.ShowToast(LocalizedString.GetString("DeviceConnectionLost"), true);
                        }
                    });
                });

            }
        }

        /// <summary>
        /// Starts scanning when stopped and the adapter is on, shows the Bluetooth dialog when the
        /// adapter is off, and stops scanning when running. It serves the button and also restarts
        /// scanning after connection errors, settings screens and finished updates.
        /// </summary>
        void ToggleScan(object sender, EventArgs e)
        {
            if (!viewModel.IsScanning)
            {
                if (CheckActiveLocationService(44))
                {
                    if (viewModel.AdapterStatus != AdapterStatus.PoweredOn)
                    {
                        DisconnectedInfo();
                    }
                    else
                    {
                        viewModel.SubscribeToScanResults();
                    }
                }
            }
            else
            {
                viewModel.UnsubscribeFromScanResults();
            }
        }

        /// <summary>
        /// Visibility rules: a non-empty list shows the list and hides both hints; an empty list
        /// shows the nearby hint while scanning and the no-device hint while idle. The spinner and
        /// the Stop label appear only while scanning.
        /// </summary>
        void UpdateLayout()
        {
            if (!permissionGranted)
                return;

            scanButton.Visibility = ViewStates.Visible;
            if (viewModel.IsScanning)
            {
                scanButton.Text = LocalizedString.GetString("StopScan");
                indicatorProgressBar.Indeterminate = true;
                indicatorProgressBar.Visibility = ViewStates.Visible;
            }
            else
            {
                scanButton.Text = LocalizedString.GetString("StartScan");
                indicatorProgressBar.Visibility = ViewStates.Gone;
            }

            if (viewModel.DeviceList.Count > 0)
                recyclerView.Visibility = ViewStates.Visible;
            else
                recyclerView.Visibility = ViewStates.Gone;
            if (!viewModel.IsScanning && viewModel.DeviceList.Count == 0)
            {
                noDeviceImageView.Visibility = ViewStates.Visible;
                noDeviceTextView.Visibility = ViewStates.Visible;
            }
            else
            {
                noDeviceImageView.Visibility = ViewStates.Gone;
                noDeviceTextView.Visibility = ViewStates.Gone;
            }
            if (viewModel.IsScanning && viewModel.DeviceList.Count == 0)
            {
                nearbyDevicesImageView.Visibility = ViewStates.Visible;
                nearbyDevicesTextView.Visibility = ViewStates.Visible;
            }
            else
            {
                nearbyDevicesImageView.Visibility = ViewStates.Gone;
                nearbyDevicesTextView.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Shows at most one Bluetooth dialog at a time, and none before permissions are settled.
        /// OK opens the Bluetooth settings after a 100 ms delay, back on the UI thread. Where the
        /// plugin cannot open settings, only a toast is shown.
        /// </summary>
        void DisconnectedInfo()
        {
            if (!permissionGranted || disconnectDisplayed)
                return;

            // fallback for both cases: user disabled Bluetooth from within the app and adapter cannot be enabled again and situation vice versa
            if (CrossBleAdapter.Current.CanOpenSettings())
            {
                disconnectDisplayed = true;

                 AlertDialog.Builder alertDialog = new AlertDialog.Builder(Activity);
                alertDialog.SetTitle("Bririfen");
                alertDialog.SetMessage(LocalizedString.GetString("BluetoothDeactivated") + " " + LocalizedString.GetString("OpenBluetoothSettings"));
                alertDialog.SetOnCancelListener(this);
                alertDialog.SetPositiveButton(LocalizedString.GetString("OK"), (senderAlert, args) =>
                {
                    disconnectDisplayed = false;

                    alertDialog.Dispose();

                    Task.Factory.StartNew(async () =>
                    {
                        await Task.Delay(100);
                        Activity.RunOnUiThread(() => { CrossBleAdapter.Current.OpenSettings(); });
                    });
                });
                alertDialog.SetNegativeButton(LocalizedString.GetString("Cancel"), (senderAlert, args) =>
                {
                    disconnectDisplayed = false;
                    alertDialog.Dispose();
                });

                alertDialog.Show();
            }
            else
            {
                Toaster.ShowToast(LocalizedString.GetString("BluetoothDeactivated"), true);
            }
        }

        #region Firmware Update

        /// <summary>
        /// Fetches the apploader and application files and hands them to the BLE service to start a
        /// device firmware update. Every failure is a thrown Exception, which the callers catch;
        /// true is the only return value. Among the server entries the newest one that is at least
        /// minimalFirmwareVersion and that the app version supports at depth 2 is chosen; with
        /// none, the bundled WFApplicationState.FirmwareUpdate is used.
        /// </summary>
        async Task<bool> FirmwareUpdate(Version minimalFirmwareVersion, bool retryOTAUpdate)
        {
            UpdateService updateService = new UpdateService();
            List<WFUpdateInfo> firmwareUpdateInfos = null;
            WFUpdateInfo updateInfo = null;

            // check if App can handle firmware
            Version currentAppVersion = AppInfo.Version;

            bool updateLocal = false;

            if (!CheckAppCompatibility(currentAppVersion, minimalFirmwareVersion))
            {
                throw new Exception();
            }

            // search for newer version
            firmwareUpdateInfos = await updateService.GetUpdateInfos(BTLEDeviceService.CurrentDevice.DeviceType, UpdateService.UpdateType.Firmware);

            if (firmwareUpdateInfos != null)
            {
                // take newest firmware update
                updateInfo = firmwareUpdateInfos
                    .Where(u => (u.Version >= minimalFirmwareVersion) && (UpdateService.CompareVersions(currentAppVersion, u.Version, 2) >= 0))
                    .OrderByDescending(u => u.Version)
                    .FirstOrDefault();
            }

            // search for local version
            if (updateInfo == null)
            {
                updateInfo = WFApplicationState.FirmwareUpdate;
                updateLocal = true;
            }

            // Version 1.2.3 gives the prefix "1_2_3_" and the folder "1_2/", so the files fetched
            // are "1_2/1_2_3_apploader.gbl" and "1_2/1_2_3_application.gbl".
            var version = updateInfo.Version.ToString().Replace(".", "_") + "_";

            byte[] appLoaderFile;
            byte[] applicationFile;

            if (updateLocal)
            {
                // The bundled firmware is first written out as files and then read back as byte
                // arrays.
                var (appLoaderFileName, applicationFileName) = LocalUpdate.WriteFirmwareUpdateAssetFileToDisc(updateInfo.Version);
                appLoaderFile = updateService.GetFileAsByteArray(appLoaderFileName);
                applicationFile = updateService.GetFileAsByteArray(applicationFileName);
            }
            else
            {
                var versionFolder = updateInfo.Version.Major.ToString() + "_" + updateInfo.Version.Minor.ToString() + "/";
                // download apploader
                appLoaderFile = await updateService.DownloadFileAsync(BTLEDeviceService.CurrentDevice.DeviceType.ToLower(), UpdateService.UpdateType.Firmware, versionFolder + version + "apploader.gbl");
                // A null or empty download is not saved, but it is still passed on to
                // InitDeviceUpdateAsync below; a failed save throws.
                if (appLoaderFile != null && appLoaderFile.Length > 0)
                {
                    updateService.CreateRootFolder();
                    if (!updateService.WriteFile(version + "apploader.gbl", appLoaderFile))
                    {
                        throw new System.Exception();
                    }
                }

                // download application
                applicationFile = await updateService.DownloadFileAsync(BTLEDeviceService.CurrentDevice.DeviceType.ToLower(), UpdateService.UpdateType.Firmware, versionFolder + version + "application.gbl");
                if (applicationFile != null && applicationFile.Length > 0)
                {
                    updateService.CreateRootFolder();
                    if (!updateService.WriteFile(version + "application.gbl", applicationFile))
                    {
                        throw new System.Exception();
                    }
                }
            }

            if (!await BTLEDeviceService.InitDeviceUpdateAsync(appLoaderFile, applicationFile, retryOTAUpdate))
            {
                throw new System.Exception();
            }

            return true;
        }

        /// <summary>
        /// Reinstalls the software version the device last ran. Server entries are kept only if
        /// they list the device variant ("IO-Link" for bus devices, "Analog" otherwise), need no
        /// newer firmware than the current one, and equal lastRunningSoftwareOnDevice. No match
        /// ends the attempt here with ConnectionError and returns false; a failed download or save
        /// returns false without raising it.
        /// </summary>
        async Task<bool> SoftwareUpdateRetry(Version currentFirmwareVersion, Version lastRunningSoftwareOnDevice)
        {
            UpdateService updateService = new UpdateService();

            List<WFUpdateInfo> updateInfos = await updateService.GetUpdateInfos(BTLEDeviceService.CurrentDevice.DeviceType.ToLower(), UpdateService.UpdateType.Software);
            WFUpdateInfo updateInfo = null; // the update we want to take
            if (updateInfos != null)
            {
                var variant = BTLEDeviceService.CurrentDeviceConfig.IsBus ? "IO-Link" : "Analog";
                updateInfos = updateInfos.Where(u => u.Variants != null && u.Variants.Contains(variant)).ToList();
                updateInfos = updateInfos.Where(u => u.RequiredFirmwareVersion <= currentFirmwareVersion).ToList();
                updateInfos = updateInfos.Where(u => u.Version == lastRunningSoftwareOnDevice).ToList();
            }

            if (updateInfos == null || updateInfos.Count <= 0)
            {
                BTLEDeviceService.ClearDevice();
                await Task.Delay(1000);
                ConnectionError();
                return false;
            }

            updateInfo = updateInfos.OrderByDescending(u => u.Version).FirstOrDefault();
            var version = updateInfo.Version.ToString().Replace(".", "_") + "_";
            var versionFolder = updateInfo.Version.Major.ToString() + "_" + updateInfo.Version.Minor.ToString() + "/";

            var v = BTLEDeviceService.CurrentDeviceConfig.IsBus ? "IOL" : "A";
            var fileEnding = BTLEDeviceService.UseBin4SWUpdate ? ".bin" : ".mhx";

            // Version 3.1.0 on a bus device using .bin files gives "3_1_0_GESO_IOL.bin",
            // downloaded from folder "3_1/"; an analog device with .mhx files gets
            // "3_1_0_GESO_A.mhx".
            var updateFileName = version + @"GESO_" + v + fileEnding;
            var updateFile = await updateService.DownloadFileAsync(BTLEDeviceService.CurrentDevice.DeviceType.ToLower(), UpdateService.UpdateType.Software, versionFolder + updateFileName);
            if (updateFile != null && updateFile.Length > 0)
            {
                updateService.CreateRootFolder();
                if (updateService.WriteFile(updateFileName, updateFile))
                {
                    // update device with file
                    try
                    {
                        Activity.RunOnUiThread(() => { AndHUD.Shared.Show(Context, LocalizedString.GetString("InstallingUpdates"), -1, MaskType.Black); });

                        // Any MCU result other than NONE is turned into an exception so it shares
                        // the catch below, which resets progress state and raises ConnectionError.
                        var updateResult = await BTLEDeviceService.MCUUpdate(updateFileName, this);
                        if (updateResult != BTLEMCUErrors.NONE)
                        {
                            throw new System.Exception();
                        }

                        BTLEDeviceService.ClearDevice();
                        await Task.Delay(1000);

                        // Reporting 100 runs the completion branch of ReportProgress, which shows
                        // success and restarts scanning.
                        ReportProgress(100f);

                        await Task.Delay(500);
                        Activity.RunOnUiThread(() =>
                        {
                            AndHUD.Shared.Dismiss();
                        });
                        return true;
                    }
                    catch 
                    {
                        ReportProgress(-1);

                        BTLEDeviceService.ClearDevice();
                        await Task.Delay(1000);
                        ConnectionError();
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Shared by every dialog registered with SetOnCancelListener; clearing disconnectDisplayed
        /// lets the Bluetooth dialog appear again after a back-press dismissal.
        /// </summary>
        public void OnCancel(IDialogInterface dialog)
        {
            dialog.Cancel();
            dialog.Dispose();
            disconnectDisplayed = false;
        }

        /// <summary>
        /// Three cases: -1 means failure and resets all OTA state, 100 means a stage is finished,
        /// and any other value is a fraction from 0 to 1 shown as a percentage. For 0.425 the HUD
        /// reads "42.5 %" and gets 42 as its progress value.
        /// </summary>
        public void ReportProgress(float progress)
        {
            if ((int)progress == 100)
            {
                // With both files still loaded during OTA, only the apploader stage has finished:
                // the apploader and retry flag are cleared and scanning restarts, so the device is
                // reconnected for the application stage.
                if (WFApplicationState.OTAUpdateInProgress && WFApplicationState.ApploaderFile != null && WFApplicationState.ApplicationFile != null)
                {
                    // reset previously loaded apploader bundle and start again to update with loaded application bundle
                    WFApplicationState.ApploaderFile = null;
                    WFApplicationState.OTAUpdateRetry = false;

                    Activity.RunOnUiThread(() => { ToggleScan(null, null); }); // restart scanning for device (have to change to app version of device)

                    return;
                }
                else
                {
                    // Final completion resets every OTA field, shows a two-second success HUD and
                    // restarts scanning.
                    WFApplicationState.OTAUpdateInProgress = false;
                    WFApplicationState.OTAUpdateRetry = false;
                    WFApplicationState.ApploaderFile = null;
                    WFApplicationState.ApplicationFile = null;
                    WFApplicationState.OTADeviceUuid = Guid.Empty;

                    AndHUD.Shared.ShowSuccess(Context, "OK", MaskType.Black, TimeSpan.FromSeconds(2.0));

                    Activity.RunOnUiThread(() => { ToggleScan(null, null); }); // restart scanning for device
                }
            }
            else if ((int)progress == -1)
            {
                WFApplicationState.OTAUpdateInProgress = false;
                WFApplicationState.OTAUpdateRetry = false;
                WFApplicationState.ApploaderFile = null;
                WFApplicationState.ApplicationFile = null;
                WFApplicationState.OTADeviceUuid = Guid.Empty;

                // Context is null once the fragment is detached, and the error HUD is skipped
                // then.
                if (Context != null)
                {
                    AndHUD.Shared.ShowError(Context, "Error", MaskType.Black, TimeSpan.FromSeconds(2.0));
                }
            }
            else if (Context != null)
            {
                AndHUD.Shared.Show(Context, LocalizedString.GetString("InstallingUpdates") + "\n " + (progress * 100f).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " %", (int)(progress * 100f), MaskType.Black);
            }
        }

        #endregion Firmware Update

        /// <summary>
        /// Ends the current attempt: clears the guard and drops the token so this attempt's later
        /// steps stay silent. On the UI thread it dismisses the HUD, shows the error toast and
        /// toggles scanning, which restarts it because Navigate stopped it.
        /// </summary>
        void ConnectionError()
        {
            isConnecting = false;

            connectionAttempts.Remove(currentConnectionAttempt);
            currentConnectionAttempt = null;

            Activity.RunOnUiThread(() =>
            {
                AndHUD.Shared.Dismiss(Context);
                Toaster.ShowToast(LocalizedString.GetString("DeviceConnectionError"), true);
                ToggleScan(null, null);    // restart scan
            });
        }

        /// <summary>
        /// Safe to call repeatedly and from the timer's own callback, since it checks for null and
        /// then clears the field.
        /// </summary>
        void StopTimer()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }
    }
}
