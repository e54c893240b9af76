/*
 * Shows the connected device's name, its status and its error state above a fixed list of eight
 * settings, and opens the editor activity for the tapped setting. While the view exists and the
 * device is connected, the fragment listens to PropertyChanged on the shared current device config
 * to keep the status labels, the parameter refresh and the login requirement up to date; it stops
 * listening when the view is destroyed and right before an editor is launched. Taps go from the
 * adapter to OnItemClick and then EditValue, which first requires the device to be in the Disabled
 * status and, when the device reports an active password, a successful Login before any item other
 * than saving the configuration is opened. RefreshParameters shows a notice and reloads parameters
 * whenever the application-wide update-via-bus flag is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Plugin.BluetoothLE;
using Bririfen.Droid.Activities;
using Bririfen.Droid.Adapters;
using Bririfen.Droid.Infrastructure;
using Bririfen.Droid.Interfaces;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Interfaces;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;

namespace Bririfen.Droid.Fragments
{
    public class WFDeviceSettingsFragment : WFFragmentBase, IEditValue, IDialogInterfaceOnClickListener
    {
        #region Protected Properties

        protected RecyclerView recyclerView;
        protected RecyclerView.LayoutManager layoutManager;

        protected ImageView deviceIcon;
        protected TextView deviceName;
        protected TextView deviceStatusLabel;
        protected TextView deviceStatus;
        protected TextView statusStatusLabel;
        protected TextView statusStatus;

        protected DeviceSettingsListAdapter adapter;
        /// <summary>
        /// The list order is the adapter position order, and EditValue uses the clicked position as
        /// an index into this list to find the item's Identifier.
        /// </summary>
        protected List<Bririfen.SharedLib.Models.Generic> items;

        /// <summary>
        /// Set only by the PasswordState handler when the device reports 1, and cleared only by a
        /// successful Login.
        /// </summary>
        protected bool needsLoginToEdit = false;

        #endregion

        #region Constructors

        public WFDeviceSettingsFragment() { }

        #endregion

        #region Overridden Methods

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater,
            ViewGroup container, Bundle savedInstanceState)
        {
            // Load the list of options
            items = new List<Bririfen.SharedLib.Models.Generic>();

            // Each Identifier must match a case in EditValue's switch, and each Icon must be a
            // drawable resource name that the adapter resolves by reflection.
            items.Add(new Bririfen.SharedLib.Models.Generic()
            {
                Master = LocalizedString.GetString("SettingChangePassword"),
                Icon = "change_password",
                HasAccessory = true,
                Identifier = "CHANGE_PASSWORD"
            });
            items.Add(new Bririfen.SharedLib.Models.Generic()
            {
                Master = LocalizedString.GetString("ChangeDeviceName"),
                Icon = "change_device_name",
                HasAccessory = true,
                Identifier = "CHANGE_DEVICE_NAME"
            });
            items.Add(new Bririfen.SharedLib.Models.Generic()
            {
                Master = LocalizedString.GetString("SettingSaveDeviceConfig"),
                Icon = "config_save",
                HasAccessory = true,
                Identifier = "SAVE_CONFIGURATION"
            });
            items.Add(new Bririfen.SharedLib.Models.Generic()
            {
                Master = LocalizedString.GetString("SettingRestoreDeviceConfig"),
                Icon = "config_restore",
                HasAccessory = true,
                Identifier = "RESTORE_CONFIGURATION"
            });
            items.Add(new Bririfen.SharedLib.Models.Generic()
            {
                Master = LocalizedString.GetString("SettingSetSwitch"),
                Icon = "doorbell",
                HasAccessory = true,
                Identifier = "SET_SWITCH"
            });
            items.Add(new Bririfen.SharedLib.Models.Generic()
            {
                Master = LocalizedString.GetString("SettingSoftwareUpdate"),
                Icon = "software_update",
                HasAccessory = true,
                Identifier = "SOFTWARE_UPDATE"
            });
            items.Add(new Bririfen.SharedLib.Models.Generic()
            {
                Master = LocalizedString.GetString("SettingFirmwareUpdate"),
                Icon = "firmware_update",
                HasAccessory = true,
                Identifier = "FIRMWARE_UPDATE"
            });
            items.Add(new Bririfen.SharedLib.Models.Generic()
            {
                Master = LocalizedString.GetString("FactorySettings"),
                Icon = "factorysetting",
                HasAccessory = true,
                Identifier = "FACTORY_SETTINGS"
            });

            // The list is built before inflation because the adapter created below is given this
            // same list instance.
            var view = inflater.Inflate(Resource.Layout.activity_device_settings, container, false);

            view.SetBackgroundColor(Android.Graphics.Color.White);

            // All UI elements should be initialized at this point
            deviceIcon = view.FindViewById<ImageView>(Resource.Id.device_icon);
            deviceName = view.FindViewById<TextView>(Resource.Id.device_name);
            // CurrentDevice is read here without a null check, so the fragment expects a current
            // device to be set whenever its view is created.
            deviceName.Text = BTLEDeviceService.CurrentDevice.DisplayName;

            deviceStatusLabel = view.FindViewById<TextView>(Resource.Id.device_status_label);
            deviceStatusLabel.Text = LocalizedString.GetString("Device") + ":";
            deviceStatus = view.FindViewById<TextView>(Resource.Id.device_status);

            statusStatusLabel = view.FindViewById<TextView>(Resource.Id.state_status_label);
            statusStatusLabel.Text = LocalizedString.GetString("State") + ":";
            statusStatus = view.FindViewById<TextView>(Resource.Id.state_status);

            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.recyclerView);
            recyclerView.HorizontalScrollBarEnabled = false;
            recyclerView.VerticalScrollBarEnabled = false;
            recyclerView.NestedScrollingEnabled = false;
            // Turning off change animations stops the item animator from cross-fading a row when
            // it is rebound.
            recyclerView.SetBackgroundColor(Android.Graphics.Color.ParseColor("#FFFFFF"));
            ((SimpleItemAnimator)recyclerView.GetItemAnimator()).SupportsChangeAnimations = false;

            // Create the adapter
            adapter = new DeviceSettingsListAdapter(items, this.Activity, this);
            // Row taps reach EditValue through this handler, and the position passed along is the
            // index into items.
            adapter.ItemClick += OnItemClick;

            // Attach the adapter to listview
            recyclerView.SetAdapter(adapter);

            // A vertical linear layout shows the eight settings as a single column.
            layoutManager = new LinearLayoutManager(this.Activity);
            recyclerView.SetLayoutManager(layoutManager);

            return view;
        }

        /// <summary>
        /// Runs once per created view; the whole setup is skipped when there is no device or it is
        /// not connected, leaving the status labels empty until OnResume or a property change fills
        /// them.
        /// </summary>
        public override async void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // Processing for first Parameters Activity creation, when connection is still alive
            if (BTLEDeviceService.CurrentDevice != null
                && BTLEDeviceService.CurrentDevice.Device != null
                && BTLEDeviceService.CurrentDevice.Device.IsConnected())
            {
                // DeviceStatus is stored as a numeric string and parsed to a byte before being
                // compared with the EDeviceStatus values.
                SetDeviceState(byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceStatus));
                SetStateState(BTLEDeviceService.CurrentDeviceConfig.ErrorState);

                // Add a listener to the current device config
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
                // Removing the handler just before adding it keeps a single subscription, since
                // both this method and OnResume run this sequence and a second += would call the
                // handler twice for each change.
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged += CurrentDeviceConfig_PropertyChanged;

                // Awaited first so that RefreshParameters runs only after the password state
                // request has completed.
                await BTLEDeviceService.CurrentDeviceConfig.GetPasswordStateAsync();

                // Note: -Check if current parameter update is set to "Update via bus"
                //       -This flag is set when "Update via bus" is selected
                //       -And is resetted here
                RefreshParameters();
            }
        }

        // called when activity is shown (onSaveStateInstance is skipped in this case)
        public override async void OnResume()
        {
            // Also runs right after OnViewCreated on first display and again each time an editor
            // activity started from EditValue returns, which is where the listener removed in
            // EditValue is added back.
            base.OnResume();

            // Processing whenever parameter is coming back to stack
            if (BTLEDeviceService.CurrentDevice != null
                && BTLEDeviceService.CurrentDevice.Device != null
                && BTLEDeviceService.CurrentDevice.Device.IsConnected())
            {
                // Re-read on every resume instead of only once in OnCreateView.
                deviceName.Text = BTLEDeviceService.CurrentDevice.DisplayName;

                SetDeviceState(byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceStatus));
                SetStateState(BTLEDeviceService.CurrentDeviceConfig.ErrorState);

                // Add a listener to the current device config
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged += CurrentDeviceConfig_PropertyChanged;

                await BTLEDeviceService.CurrentDeviceConfig.GetPasswordStateAsync();

                // Note: -Check if current parameter update is set to "Update via bus"
                //       -This flag is set when "Update via bus" is selected
                //       -And is resetted here
                RefreshParameters();
            }
        }

        public override void OnDestroyView()
        {
            // The device config is shared and outlives this view, so the handler is removed here;
            // otherwise it would keep a reference to this fragment and keep updating views that no
            // longer exist.
            base.OnDestroyView();

            // Explicitly remove all the listeners
            if (BTLEDeviceService.CurrentDeviceConfig != null)
            {
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
            }
        }
#endregion

        #region Public Properties

        public bool IsDeviceDisabled
        {
            get
            {
                // True when there is no device, it is not connected, or its status string is "1";
                // the adapter shows every chevron only in this case. Example: connected with
                // status "1" gives true; connected with status "2" gives false.
                return BTLEDeviceService.CurrentDevice == null ||
                    BTLEDeviceService.CurrentDevice.Device == null ||
                    !BTLEDeviceService.CurrentDevice.Device.IsConnected() ||
                    BTLEDeviceService.CurrentDeviceConfig.DeviceStatus == "1";
            }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Checks run in a fixed order: the device status must equal Disabled, otherwise a toast is
        /// shown and nothing opens; then, if a login is required and the item is not
        /// SAVE_CONFIGURATION, the login dialog is shown and nothing opens. After a successful
        /// login the user has to tap the item again.
        /// </summary>
        public void EditValue(int index)
        {
            if (byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceStatus) != (int)WFDeviceConfig.EDeviceStatus.Disabled)
            {
                Toaster.ShowToast(LocalizedString.GetString("DeviceSettingsEditingInfo"), false, ToastLength.Long);
                return;
            }
            // Saving the configuration is the only item that can be opened while the device still
            // requires the password.
            if (needsLoginToEdit && items.ElementAt(index).Identifier != "SAVE_CONFIGURATION")
            {
                Login();
                return;
            }

            // Explicitly remove all the listeners
            if (BTLEDeviceService.CurrentDeviceConfig != null)
            {
                // Property changes are not handled while the editor activity is in front; OnResume
                // subscribes again when the fragment comes back.
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
            }

            /// Necessary to disbale disconnection on resume from editing of values
            ((WFTabActivity)Activity).DoNotDisconnect();

            // The Identifier, not the position, chooses the activity, so reordering items does not
            // change which editor each row opens.
            switch (items.ElementAt(index).Identifier)
            {
                case "CHANGE_PASSWORD":
                    // The intent is built with the application context but started through the
                    // fragment's Context.
                    Context.StartActivity(new Intent(Android.App.Application.Context, typeof(WFChangePasswordActivity)));
                    break;
                case "CHANGE_DEVICE_NAME":
                    Context.StartActivity(new Intent(Android.App.Application.Context, typeof(WFChangeDeviceNameActivity)));
                    break;
                case "SAVE_CONFIGURATION":
                    Context.StartActivity(new Intent(Android.App.Application.Context, typeof(WFSaveConfigurationActivity)));
                    break;
                case "RESTORE_CONFIGURATION":
                    Context.StartActivity(new Intent(Android.App.Application.Context, typeof(WFRestoreConfigurationActivity)));
                    break;
                case "SET_SWITCH":
                    Context.StartActivity(new Intent(Android.App.Application.Context, typeof(WFSetSwitchActivity)));
                    break;
                case "SOFTWARE_UPDATE":
                    Context.StartActivity(new Intent(Android.App.Application.Context, typeof(WFSoftwareUpdateActivity)));
                    break;
                case "FIRMWARE_UPDATE":
                    Context.StartActivity(new Intent(Android.App.Application.Context, typeof(WFFirmwareUpdateActivity)));
                    break;
                case "FACTORY_SETTINGS":
                    Context.StartActivity(new Intent(Android.App.Application.Context, typeof(WFRestoreFactorySettingActivity)));
                    break;
            }
        }
        #endregion

        #region Private Methods

        // Checking property changes of device config
        void CurrentDeviceConfig_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
			// Checking device state changes in realtime
			// Update it in UI thread
			if (e.PropertyName == "DeviceStatus")
			{
				// The event can be raised outside the UI thread, so every view update is posted to
				// it.
				Activity.RunOnUiThread(() =>
				{
					SetDeviceState(byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceStatus));
				});
				// Each recognised property name is handled and then returns, so at most one branch
				// runs per event.
				return;
			}
			if (e.PropertyName == "State")
			{
				Activity.RunOnUiThread(() =>
				{
					// ErrorState is re-read from the config instead of being taken from the event
					// arguments.
					SetStateState(BTLEDeviceService.CurrentDeviceConfig.ErrorState);
				});
				return;
			}
			if (e.PropertyName == "System")
			{
				// Get all the system parameters from System Command
				RefreshParameters();
				return;
			}

            if (e.PropertyName == "PasswordState")
            {
                try
                {
                    // The value arrives as a string; a parse failure is swallowed and leaves the
                    // flag unchanged, and a value other than 1 does not clear it.
                    if (int.Parse(BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue("PasswordState")) == 1)
                    {
                        needsLoginToEdit = true;
                    }
                }
                catch
                {
                }
            }
        }

        protected void OnItemClick(object sender, int position)
        {
            // Thin bridge from the adapter's ItemClick event to EditValue, passing the row
            // position unchanged.
            EditValue(position);
        }

        /// <summary>
        /// Only the four EDeviceStatus values change the label; any other value leaves the previous
        /// text and color in place.
        /// </summary>
        void SetDeviceState(int deviceState)
        {
            if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Init)
            {
                deviceStatus.Text = LocalizedString.GetString("DeviceStateInit");
                deviceStatus.SetTextColor(Android.Graphics.Color.ParseColor("#AC162C"));
            }
            else if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Disabled)
            {
                deviceStatus.Text = LocalizedString.GetString("DeviceStateDisabled");
                deviceStatus.SetTextColor(Android.Graphics.Color.ParseColor("#AC162C"));
            }
            else if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Hold)
            {
                // Yellow
                deviceStatus.Text = LocalizedString.GetString("DeviceStateHold");
                deviceStatus.SetTextColor(Android.Graphics.Color.Rgb(224, 187, 0));
            }
            else if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Active)
            {
                // Green
                deviceStatus.Text = LocalizedString.GetString("DeviceStateActive");
                deviceStatus.SetTextColor(Android.Graphics.Color.Rgb(0, 85, 0));
            }
        }

        void SetStateState(string stateState)
        {
            // ErrorState is compared with the localized ready text, so it must hold text in the
            // same language for a match. A match shows that text in green; anything else,
            // including null, shows the literal "Error" in red.
            if (stateState == LocalizedString.GetString("DeviceErrorStateReady"))
            {
                statusStatus.Text = stateState;
                statusStatus.SetTextColor(Android.Graphics.Color.Rgb(0, 85, 0));
            }
            else
            {
                statusStatus.Text = "Error";
                statusStatus.SetTextColor(Android.Graphics.Color.ParseColor("#AC162C"));
            }
        }

        /// <summary>
        /// Acts only when the application-wide bus flag is set, and resets it first so later calls
        /// from OnResume or a "System" property change do not show the notice or start the reload
        /// again.
        /// </summary>
        void RefreshParameters()
        {
            // If there is a change in parameters from Bus
            if (WFApplicationState.ParameterUpdateViaBus)
            {
                // Reset the flag
                WFApplicationState.ParameterUpdateViaBus = false;
                // Posted to the UI thread because this method is also called from the
                // PropertyChanged handler.
                Activity.RunOnUiThread(() =>
                {
                    var alertDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(Activity);
                    alertDialog.SetTitle("Bririfen");
                    alertDialog.SetMessage(LocalizedString.GetString("ParameterChangeViaBus"));
                    alertDialog.SetPositiveButton(LocalizedString.GetString("OK"), (senderAlert, args) =>
                    {
                        alertDialog.Dispose();
                    });
                    alertDialog.Show();
                });

                // The reload starts on the thread pool and is not awaited, so it runs while the
                // notice is on screen and this method returns at once.
                Task.Factory.StartNew(async () =>
                {
                    await BTLEDeviceService.CurrentDeviceConfig.RefreshParameters();
                });
            }
        }

        void Login()
        {
            // Builds a password prompt; the Apply handler checks the password against the device,
            // and Cancel only closes the dialog.
            var alertDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(Context);
            alertDialog.SetTitle(LocalizedString.GetString("AccessProtection"));
            alertDialog.SetMessage(LocalizedString.GetString("PasswordEnter"));

            EditText passwordEditText = new EditText(Context);
            passwordEditText.Hint = LocalizedString.GetString("PasswordEnter");
            // Combining the text class with the password variation hides the typed characters.
            passwordEditText.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword;
            alertDialog.SetView(passwordEditText);

            alertDialog.SetPositiveButton(LocalizedString.GetString("Apply"), async (senderAlert, args) =>
            {
                alertDialog.Dispose();

                try
                {
                    var inputMethodManager = (InputMethodManager)Activity.GetSystemService(Android.Content.Context.InputMethodService);
                    // Hiding the keyboard is best effort: CurrentFocus can be null, and any
                    // exception from this step is swallowed so the login still goes ahead.
                    inputMethodManager.HideSoftInputFromWindow(Activity.CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
                }
                catch { }

                AndroidHUD.AndHUD.Shared.Show(Context, LocalizedString.GetString("LoginInProgress"), -1, AndroidHUD.MaskType.Black);
                // The second argument is passed as true on this call; the result tells whether the
                // device accepted the password.
                var validPasswordEntered = await BTLEDeviceService.CurrentDeviceConfig.SetPasswordAsync(passwordEditText.Text, true);

                Activity.RunOnUiThread(() =>
                {
                    // The progress overlay is dismissed on both outcomes, and only a successful
                    // login clears the login requirement.
                    AndroidHUD.AndHUD.Shared.Dismiss(Context);
                    if (validPasswordEntered)
                    {
                        needsLoginToEdit = false;
                        Toaster.ShowToast(LocalizedString.GetString("AccessGranted"), false, ToastLength.Long);
                    }
                    else
                    {
                        Toaster.ShowToast(LocalizedString.GetString("LoginFailed"), true, ToastLength.Long);
                    }
                });
            });

            alertDialog.SetNegativeButton(LocalizedString.GetString("Cancel"), (senderAlert, args) =>
            {
                alertDialog.Dispose();
            });

            alertDialog.Show();
        }
        #endregion

        /// <summary>
        /// Handler for dialogs that pass this fragment as their click listener: it cancels and
        /// disposes the dialog whichever button was pressed.
        /// </summary>
        public void OnClick(IDialogInterface dialog, int which)
        {
            dialog.Cancel();
            dialog.Dispose();
        }
    }
}
