/*
 * Lists the GATT characteristic values of one value group (input, functions or output) of the
 * current Bluetooth LE device and lets the user open an editor for one of them. The group comes
 * from the "deviceValueGroup" intent extra. OnCreate builds the toolbar, header rows and a
 * RecyclerView whose adapter receives the shared items list. OnResume refills that list from
 * BTLEDeviceService.CurrentDeviceConfig and subscribes to its PropertyChanged event, which then
 * keeps single rows, device status, enable state, error state and the login requirement current.
 * Editing is gated in this order: device status must be Disabled (unless the item is always
 * editable), then the item must not be locked or blocked, then no login may be pending. The
 * device-enable row opens a single-choice dialog whose selection OnClick writes to the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views.InputMethods;
using Android.Widget;

using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;

using FFImageLoading;
using FFImageLoading.Transformations;

using Plugin.BluetoothLE;

using Bririfen.Droid.Adapters;
using Bririfen.Droid.Infrastructure;

using Bririfen.SharedLib.Enums;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Bririfen.SharedLib.Infrastructure;

namespace Bririfen.Droid.Activities
{
    /// <summary>
    /// Declaring orientation and screen-size changes keeps rotation from recreating the activity,
    /// so the fields and the PropertyChanged subscription survive it.
    /// </summary>
    [Activity(Theme = "@style/AppTheme.NoActionBar", NoHistory = false, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class WFGATTCharacteristicActivity : WFDeviceConnectedActivityBase, Bririfen.Droid.Interfaces.IEditValue, IDialogInterfaceOnClickListener
    {
        private RecyclerView recyclerView;
        private RecyclerView.LayoutManager layoutManager;
        private CharacteristicListAdapter adapter;
        /// <summary>
        /// The adapter receives this instance in OnCreate, and OnResume clears and refills the same
        /// list instead of assigning a new one before notifying the adapter.
        /// </summary>
        private List<GATTCharacteristicCellValue> items;

        private AndroidX.AppCompat.Widget.Toolbar toolbar;

        /// <summary>
        /// Parsed once in OnCreate; it picks both the toolbar title and which characteristic list
        /// OnResume loads.
        /// </summary>
        private EDeviceValueGroup eDeviceValueGroup;

        private TextView deviceStatusInfo;
        private TextView deviceEnabledLabel;
        private TextView deviceEnabled;
        private RelativeLayout deviceEnabledContainer;
        /// <summary>
        /// Becomes true only when the PasswordState property reads 1 and becomes false only after a
        /// successful login in Login; nothing else resets it.
        /// </summary>
        private bool needsLoginToEdit;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);

            Xamarin.Essentials.DeviceDisplay.KeepScreenOn = true;

            string eDeviceValueGroupStr = this.Intent.GetStringExtra("deviceValueGroup");
            // A missing extra or a string that names no member makes Enum.Parse throw, so the
            // starting intent must carry a member name such as Input.
            eDeviceValueGroup = (EDeviceValueGroup)Enum.Parse(typeof(EDeviceValueGroup), eDeviceValueGroupStr);

            SetContentView(Resource.Layout.activity_device_detail);

            toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(this.toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(true);
            this.toolbar.SetBackgroundColor(Android.Graphics.Color.ParseColor("#0D0D0D"));
            this.toolbar.SetTitleTextColor(Android.Graphics.Color.ParseColor("#FFFFFF"));
            // The plain title is cleared because the formatted title is set through
            // SupportActionBar further down.
            this.toolbar.Title = null;
            // Stays the default when there is no device config or the group matches none of the
            // switch cases.
            string toolbarTitle = "Bririfen";

           
            var upArrow = AndroidX.Core.Content.Resources.ResourcesCompat.GetDrawable(this.Resources, Resource.Drawable.ic_arrow_back_black_24dp, null);
            // SrcAtop tints only the drawable's visible pixels, turning the back arrow white on
            // the dark toolbar.
            upArrow.SetColorFilter(AndroidX.Core.Graphics.BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Android.Graphics.Color.ParseColor("#FFFFFF"), AndroidX.Core.Graphics.BlendModeCompat.SrcAtop));
            SupportActionBar.SetHomeAsUpIndicator(upArrow);

            this.items = new List<GATTCharacteristicCellValue>();

            if (BTLEDeviceService.CurrentDeviceConfig != null)
            {
                switch (this.eDeviceValueGroup)
                {
                    case EDeviceValueGroup.Input:
                        toolbarTitle = ToolbarTitleFormatter.Format(LocalizedString.GetString("Input"));
                        break;
                    case EDeviceValueGroup.Functions:
                        toolbarTitle = ToolbarTitleFormatter.Format(LocalizedString.GetString("Functions"));
                        break;
                    case EDeviceValueGroup.Output:
                        toolbarTitle = ToolbarTitleFormatter.Format(LocalizedString.GetString("Output"));
                        break;
                }
            }

            SupportActionBar.TitleFormatted = ToolbarTitleFormatter.HtmlFormat(toolbarTitle);

            this.deviceIcon = FindViewById<ImageView>(Resource.Id.device_image);
            this.deviceName = FindViewById<TextView>(Resource.Id.device_name);
            // CurrentDevice is read without a null check here, so the activity expects a selected
            // device when it starts.
            this.deviceName.Text = BTLEDeviceService.CurrentDevice.DisplayName;

            this.deviceStatusLabel = FindViewById<TextView>(Resource.Id.device_status_label);
            this.deviceStatusLabel.Text = LocalizedString.GetString("Device") + ":";
            this.deviceStatus = FindViewById<TextView>(Resource.Id.device_status);

            this.statusStatusLabel = FindViewById<TextView>(Resource.Id.state_status_label);
            this.statusStatusLabel.Text = LocalizedString.GetString("State") + ":";
            this.statusStatus = FindViewById<TextView>(Resource.Id.state_status);

            this.deviceStatusInfo = FindViewById<TextView>(Resource.Id.device_status_info);
            this.deviceStatusInfo.Text = LocalizedString.GetString("EditingInfo");

            this.deviceEnabledContainer = FindViewById<RelativeLayout>(Resource.Id.device_enabled_container);
            // Unsubscribed again in OnDestroy.
            this.deviceEnabledContainer.Click += DeviceEnabled_Click;

            this.deviceEnabledLabel = FindViewById<TextView>(Resource.Id.device_enabled_label);
            this.deviceEnabledLabel.Text = LocalizedString.GetString("DeviceEnabled");
            this.deviceEnabled = FindViewById<TextView>(Resource.Id.device_enabled);

            recyclerView = FindViewById<RecyclerView>(Resource.Id.value_list);
            recyclerView.HorizontalScrollBarEnabled = false;
            recyclerView.VerticalScrollBarEnabled = false;
            recyclerView.NestedScrollingEnabled = false;
            this.recyclerView.SetBackgroundColor(Android.Graphics.Color.ParseColor("#FFFFFF"));
            ((SimpleItemAnimator)this.recyclerView.GetItemAnimator()).SupportsChangeAnimations = false;
            // Passing this as the second argument gives the adapter the IEditValue implementation,
            // and ItemClick routes taps to EditValue with the row position.
            this.adapter = new CharacteristicListAdapter(this.items, this);
            this.adapter.ItemClick += this.OnItemClick;
            recyclerView.SetAdapter(this.adapter);
            this.layoutManager = new LinearLayoutManager(this);
            recyclerView.SetLayoutManager(this.layoutManager);
        }

        protected override async void OnResume()
        {
            base.OnResume();

            // Cleared on every resume so returning from the editor rebuilds the rows; without a
            // device config the list stays empty.
            this.items.Clear();
            if (BTLEDeviceService.CurrentDeviceConfig != null)
            {
                List<WFGATTCharacteristic> characteristicList = null;

                switch (this.eDeviceValueGroup)
                {
                    case EDeviceValueGroup.Input:
                        characteristicList = BTLEDeviceService.CurrentDeviceConfig.GetInputCharacteristics();
                        break;
                    case EDeviceValueGroup.Functions:
                        // The Functions group is backed by the ramp generator characteristics.
                        characteristicList = BTLEDeviceService.CurrentDeviceConfig.GetRampGeneratorCharacteristics();
                        break;
                    case EDeviceValueGroup.Output:
                        characteristicList = BTLEDeviceService.CurrentDeviceConfig.GetOutputCharacteristics();
                        break;
                }

                if (characteristicList != null)
                {
                    characteristicList.ForEach(c=> {
                        // Each cell copies the characteristic's current fields; PropertyName is
                        // later used to match PropertyChanged events to rows, and the UUID string
                        // becomes the editor's intent extra.
                        this.items.Add(new GATTCharacteristicCellValue()
                        {
                            Characteristic = c.DisplayName,
                            CurrentValue = c.CurrentValue,
                            IsNotifying = c.Notify,
                            IsLocked = c.IsLocked,
                            IsBlocked = c.IsBlocked,
                            IsAlwaysEditable = c.IsAlwaysEditable,
                            PropertyName = c.PropertyName,
                            GATTUuid = c.Uuid.ToString()
                        });
                    });
                }
            }

            this.adapter.NotifyDataSetChanged();

            // Live values, enable state and status are read only while the underlying device
            // reports a connection; otherwise the rows keep the values copied from the
            // characteristics.
            if (BTLEDeviceService.CurrentDevice != null && BTLEDeviceService.CurrentDevice.Device != null && BTLEDeviceService.CurrentDevice.Device.IsConnected())
            {
                this.items.ForEach(item => item.CurrentValue = BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue(item.PropertyName));
                // byte.Parse throws if DeviceEnableState or DeviceStatus is not a number from 0 to
                // 255.
                this.SetDeviceEnabledState(byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceEnableState));
                this.SetDeviceState(byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceStatus));

                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
                // Removing before adding means repeated resumes leave exactly one subscription;
                // removing a handler that is not attached does nothing.
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged += this.CurrentDeviceConfig_PropertyChanged;
                // Shows the bus-change notice at most once per set flag; see RefreshParameters.
                this.RefreshParameters();

                // The returned value is not used; needsLoginToEdit is set only in the
                // PasswordState branch of the handler subscribed above.
                await BTLEDeviceService.CurrentDeviceConfig.GetPasswordStateAsync();
            }
        }

        /// <summary>
        /// The subscription added in OnResume lasts until here, so the handler keeps running while
        /// the editor or another activity is in front.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (BTLEDeviceService.CurrentDeviceConfig != null)
            {
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
            }

            if (this.deviceEnabledContainer != null)
            {
                this.deviceEnabledContainer.Click -= DeviceEnabled_Click;
            }
        }

        public bool IsDeviceDisabled
        {
            get
            {
                // True when there is no device, no underlying device, no connection, or the status
                // string is exactly "1"; the config is only read once the connection checks have
                // passed.
                return BTLEDeviceService.CurrentDevice == null || BTLEDeviceService.CurrentDevice.Device == null || !BTLEDeviceService.CurrentDevice.Device.IsConnected() || BTLEDeviceService.CurrentDeviceConfig.DeviceStatus == "1";
            }
        }

        public void EditValue(int index)
        {
            // The locked and blocked checks are reached only when this first test fails, that is
            // when the status is Disabled or the item is always editable. Example: status Active
            // and IsAlwaysEditable false gives the flash and toast; the same item with status
            // Disabled and IsLocked true gives the DitherEditInfo toast instead. ElementAt throws
            // for an index outside the list.
            if (byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceStatus) != (int)WFDeviceConfig.EDeviceStatus.Disabled && !this.items.ElementAt(index).IsAlwaysEditable)
            {
                AnimateDeviceEnable();

                Toaster.ShowToast(LocalizedString.GetString("EditingInfo"), false, ToastLength.Long);

                return;
            }
            else if (this.items.ElementAt(index).IsLocked)
            {
                Toaster.ShowToast(LocalizedString.GetString("DitherEditInfo"), false, ToastLength.Long);
                return;
            }
            else if(this.items.ElementAt(index).IsBlocked)
            {
                // Blocked items are refused without any message.
                return;
            }

            // Check if password state is ready
            if(this.needsLoginToEdit)
            {
                // The tap that triggered the login is not replayed; the user has to tap the row
                // again after access is granted.
                Login();
                return;
            }

            // Clears the doDisconnect field inherited from the base activity just before the
            // editor is started.
            DoNotDisconnect();

            // The editor receives only the characteristic UUID string under the "gattUuid" key.
            StartActivity(new Intent(Android.App.Application.Context, typeof(WFEditValuesActivity)).PutExtra("gattUuid", this.items.ElementAt(index).GATTUuid));
        }

        private void OnItemClick(object sender, int position)
        {
            this.EditValue(position);
        }

        // draws the eye to the device-enable row: values can be edited only while the device is disabled
        private async void AnimateDeviceEnable()
        {
            // Dims the row to 30% for 300 ms; as an async void method it returns at the await, so
            // EditValue goes on to its toast without waiting.
            this.deviceEnabledContainer.Alpha = 0.3f;
            await Task.Delay(300);
            this.deviceEnabledContainer.Alpha = 1f;
        }

        private void DeviceEnabled_Click(object sender, EventArgs e)
        {
            // Check if login is neccessary
            if(this.needsLoginToEdit)
            {
                // Changing the enable state needs the same login as editing a value.
                this.Login();
                return;
            }

            var isSignalTypeBus = false;
            // SignalType is compared with the localized word for Bus, so this test depends on the
            // config storing that text in the current language.
            if (BTLEDeviceService.CurrentDeviceConfig != null && BTLEDeviceService.CurrentDeviceConfig.SignalType == LocalizedString.GetString("Bus"))
            {
                isSignalTypeBus = true;
            }

            string[] deviceEnableStates = null;

            if (isSignalTypeBus)
            {
                // Bus devices get three choices: off, on and bus.
                deviceEnableStates = new string[] {
                    LocalizedString.GetString("DeviceEnabledConditionOff"),
                    LocalizedString.GetString("DeviceEnabledConditionOn"),
                    LocalizedString.GetString("DeviceEnabledConditionBus")
                };
            }
            else 
            {
                // All other devices get four choices: off, on, digital input and inverted digital
                // input; OnClick relies on these positions.
                deviceEnableStates = new string[] {
                LocalizedString.GetString("DeviceEnabledConditionOff"),
                LocalizedString.GetString("DeviceEnabledConditionOn"),
                LocalizedString.GetString("DeviceEnabledConditionDigitalInput"),
                LocalizedString.GetString("DeviceEnabledConditionDigitalInputInverted")
            };
            }

            

            var alertDialog = new AlertDialog.Builder(this);
            alertDialog.SetTitle(LocalizedString.GetString("DeviceEnabledInfo"));
            // -1 preselects no entry, and passing this makes OnClick receive the tapped position.
            alertDialog.SetSingleChoiceItems(deviceEnableStates, -1, this);
            alertDialog.Create().Show();
        }

        /// <summary>
        /// The event may be raised off the UI thread, so every branch that touches views posts its
        /// work through RunOnUiThread. The named branches handle header and status properties; any
        /// other name is looked up among the rows.
        /// </summary>
        private void CurrentDeviceConfig_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "DeviceEnableState")
            {
                RunOnUiThread(new Action(() =>
                {
                    this.SetDeviceEnabledState(byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceEnableState));
                }));
            }
            else if (e.PropertyName == "DeviceStatus")
            {
                RunOnUiThread(new Action(() =>
                {
                    this.SetDeviceState(byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceStatus));
                    // A status change can change which rows are editable, so all rows are rebound,
                    // not only the header.
                    this.adapter.NotifyDataSetChanged();
                }));
            }
            else if (e.PropertyName == "State")
            {
                RunOnUiThread(new Action(() =>
                {
                    this.SetStateState(BTLEDeviceService.CurrentDeviceConfig.ErrorState);
                }));
            }
            else if (e.PropertyName == "System")
            {
                // No UI-thread post is needed here because RefreshParameters posts its own dialog.
                this.RefreshParameters();
            }
            else if (e.PropertyName == "PasswordState")
            {
                RunOnUiThread(new Action(() =>
                {
                    try
                    {
                        // Only a value of 1 sets the flag; other values leave it as it was, and
                        // parse failures or a missing config are swallowed.
                        if (int.Parse(BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue("PasswordState")) == 1)
                        {
                            this.needsLoginToEdit = true;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }));
            }
            else
            {
                // -1 and null mean no matching row; both must be set for the update below to run.
                int index = -1;
                string value = null;

                bool wasNotifying = false;

                // Properties with no row in this group are ignored, and a null value from the
                // config leaves the row unchanged.
                var item = items.FirstOrDefault(i => i.PropertyName == e.PropertyName);

                if (item != null)
                {
                    index = this.items.IndexOf(item);
                    wasNotifying = item.IsNotifying;
                    value = BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue(e.PropertyName);
                }

                if (index >= 0 && value != null)
                {
                    // The model is updated on the calling thread, and only the redraw of that
                    // single row is posted to the UI thread.
                    this.items[index].CurrentValue = value;
                    this.items[index].IsNotifying = wasNotifying;

                    this.RunOnUiThread(new Action(() =>
                    {
                        try
                        {
                            // Exceptions from the notify call are swallowed so a late or stale
                            // update cannot crash the activity.
                            this.adapter.NotifyItemChanged(index);
                        }
                        catch
                        {
                            // ignored
                        }
                    }));

                }
            }
        }

        private void SetDeviceEnabledState(int enabledState)
        {
            // A value that matches none of the five enable states leaves the label text unchanged.
            if (enabledState == (int)WFDeviceConfig.EDeviceEnableState.Off)
            {
                this.deviceEnabled.Text = LocalizedString.GetString("DeviceEnabledConditionOff");
            }
            else if (enabledState == (int)WFDeviceConfig.EDeviceEnableState.On)
            {
                this.deviceEnabled.Text = LocalizedString.GetString("DeviceEnabledConditionOn");
            }
            else if (enabledState == (int)WFDeviceConfig.EDeviceEnableState.Bus)
            {
                this.deviceEnabled.Text = LocalizedString.GetString("DeviceEnabledConditionBus");
            }
            else if (enabledState == (int)WFDeviceConfig.EDeviceEnableState.DigitalInput)
            {
                this.deviceEnabled.Text = LocalizedString.GetString("DeviceEnabledConditionDigitalInput");
            }
            else if (enabledState == (int)WFDeviceConfig.EDeviceEnableState.DigitalInputInverted)
            {
                this.deviceEnabled.Text = LocalizedString.GetString("DeviceEnabledConditionDigitalInputInverted");
            }
        }

        private void SetDeviceState(int deviceState)
        {
            // Init and Disabled share one text color while Hold and Active each get their own; an
            // unknown status leaves the label as it was.
            if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Init)
            {
                this.deviceStatus.Text = LocalizedString.GetString("DeviceStateInit");
                this.deviceStatus.SetTextColor(Android.Graphics.Color.ParseColor("#AC162C"));
            }
            else if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Disabled)
            {
                this.deviceStatus.Text = LocalizedString.GetString("DeviceStateDisabled");
                this.deviceStatus.SetTextColor(Android.Graphics.Color.ParseColor("#AC162C"));
            }
            else if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Hold)
            {
                this.deviceStatus.Text = LocalizedString.GetString("DeviceStateHold");
                this.deviceStatus.SetTextColor(Android.Graphics.Color.Rgb(224, 187, 0));
            }
            else if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Active)
            {
                this.deviceStatus.Text = LocalizedString.GetString("DeviceStateActive");
                this.deviceStatus.SetTextColor(Android.Graphics.Color.Rgb(0, 85, 0));
            }
        }

        private void SetStateState(string stateState)
        {
            // Compared with the localized Ready text, so a config that reports it in another
            // language falls into the error branch.
            if (stateState == LocalizedString.GetString("DeviceErrorStateReady"))
            {
                this.statusStatus.Text = stateState;
                this.statusStatus.SetTextColor(Android.Graphics.Color.Rgb(0, 85, 0));
            }
            else
            {
                // Every state other than Ready shows the literal text "Error" instead of the state
                // string itself.
                this.statusStatus.Text = "Error";
                this.statusStatus.SetTextColor(Android.Graphics.Color.ParseColor("#AC162C"));
            }
        }

        private void RefreshParameters()
        {
            // The flag is cleared before the dialog is posted so a second event cannot show the
            // notice again.
            if (WFApplicationState.ParameterUpdateViaBus == true)
            {
                WFApplicationState.ParameterUpdateViaBus = false;
                RunOnUiThread(new Action(() =>
                {
                    AndroidX.AppCompat.App.AlertDialog.Builder alertDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
                    alertDialog.SetTitle("Bririfen");
                    alertDialog.SetMessage(LocalizedString.GetString("ParameterChangeViaBus"));
                    alertDialog.SetPositiveButton(LocalizedString.GetString("OK"), (senderAlert, args) =>
                    {
                        alertDialog.Dispose();
                    });
                    alertDialog.Show();
                }));

                // Runs the config's parameter reload on a background task that nothing awaits, so
                // its completion and any exception are not observed here.
                Task.Factory.StartNew(async () => await BTLEDeviceService.CurrentDeviceConfig.RefreshParameters());
            }
        }

        private void DoNotDisconnect()
        {
            // Only sets the inherited flag to false; nothing in this class sets it back to true.
            this.doDisconnect = false;
        }

        /**
         * Dialog to enter password and log in
         */
        private void Login()
        {
            // The password dialog is the only place needsLoginToEdit returns to false, and only
            // when SetPasswordAsync reports success.
            var alertDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
            alertDialog.SetTitle(LocalizedString.GetString("AccessProtection"));
            alertDialog.SetMessage(LocalizedString.GetString("PasswordEnter"));

            var passwordEditText = new EditText(this);
            passwordEditText.Hint = LocalizedString.GetString("PasswordEnter");
            // The password input type masks the typed characters.
            passwordEditText.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword;
            alertDialog.SetView(passwordEditText);

            alertDialog.SetPositiveButton(LocalizedString.GetString("Apply"), async (senderAlert, args) =>
            {
                alertDialog.Dispose();

                // Hide keyboard
                try
                {
                    InputMethodManager imm = (InputMethodManager)this.GetSystemService(Context.InputMethodService);
                    // CurrentFocus can be null once the dialog closes; any resulting exception is
                    // swallowed by the catch.
                    imm.HideSoftInputFromWindow(this.CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
                }
                catch
                {
                    // Ignored
                }

                // -1 is passed as the progress value and the black mask covers the screen until
                // the result arrives.
                AndroidHUD.AndHUD.Shared.Show(this, LocalizedString.GetString("LoginInProgress"), -1, AndroidHUD.MaskType.Black);

                // The typed text is passed as entered, with no empty check, and true as the second
                // argument.
                bool result = await BTLEDeviceService.CurrentDeviceConfig.SetPasswordAsync(passwordEditText.Text, true);

                // The result is handled on the UI thread because it dismisses the HUD, changes the
                // flag and shows a toast.
                this.RunOnUiThread(new Action(() =>
                {
                    AndroidHUD.AndHUD.Shared.Dismiss(this);
                    if(result)
                {
                        needsLoginToEdit = false;
                        Toaster.ShowToast(LocalizedString.GetString("AccessGranted"), false, ToastLength.Long);
                    }
                    else
                    {
                        Toaster.ShowToast(LocalizedString.GetString("LoginFailed"), true, ToastLength.Long);
                    }
                }));

            });
            alertDialog.SetNegativeButton(LocalizedString.GetString("Cancel"), (senderAlert, args) =>
            {
                alertDialog.Dispose();
            });

            alertDialog.Show();
        }

        // Callback for "Device enabled" dialog
        public async void OnClick(IDialogInterface dialog, int which)
        {

            // close dialog
            dialog.Dismiss();

            // The bus test repeats the one in DeviceEnabled_Click so the tapped index can be read
            // against the list that was shown.
            var isSignalTypeBus = false;
            if (BTLEDeviceService.CurrentDeviceConfig != null && BTLEDeviceService.CurrentDeviceConfig.SignalType == LocalizedString.GetString("Bus"))
            {
                isSignalTypeBus = true;
            }

            // In the three-entry bus list only position 2 exceeds On, and it is mapped to the Bus
            // value. Example: which = 2 becomes EDeviceEnableState.Bus. In the four-entry list the
            // position is sent unchanged, so positions 2 and 3 are taken directly as enable-state
            // values.
            if (isSignalTypeBus && (which > (int)WFDeviceConfig.EDeviceEnableState.On))
            {
                which = (int)WFDeviceConfig.EDeviceEnableState.Bus;
            }
                

            // send it to device
            await BTLEDeviceService.CurrentDeviceConfig.SetDeviceEnabledStateAsync((byte)which);

            // The label is refreshed from the config once the write has completed, besides any
            // DeviceEnableState change the handler receives.
            this.SetDeviceEnabledState(byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceEnableState));
        }
    }
}
