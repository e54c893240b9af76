/*
 * Shows the connected Bluetooth LE device's name, device status, error state and enable condition,
 * and lets the user change the enable condition or open the input, function and output parameter
 * screens. Values come from BTLEDeviceService.CurrentDeviceConfig. They are read when the view is
 * created or resumed, then kept current through its PropertyChanged event, whose handler moves
 * label updates onto the UI thread. Tapping the enable row opens a single-choice dialog; the
 * answer reaches OnClick and is written back to the device, and when the device reports password
 * protection the tap opens a password prompt instead. Each navigation button unhooks the change
 * handler before starting WFGATTCharacteristicActivity, and OnResume hooks it again on return.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Plugin.BluetoothLE;
using Bririfen.Droid.Activities;
using Bririfen.Droid.Adapters;
using Bririfen.Droid.Infrastructure;
using Bririfen.SharedLib.Enums;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace Bririfen.Droid.Fragments
{
    /// <summary>
    /// Implementing the dialog click listener lets DeviceEnabled_Click pass this fragment as the
    /// listener of its choice dialog, so the chosen index arrives in OnClick.
    /// </summary>
    public class WFParameterFragment : WFFragmentBase, IDialogInterfaceOnClickListener
    {
        AppCompatButton inputButton;
        AppCompatButton rampButton;
        AppCompatButton outputButton;

        ImageView deviceIcon;
        TextView deviceName;
        TextView deviceStatusLabel;
        TextView deviceStatus;
        TextView deviceStatusInfo;
        TextView deviceEnabledLabel;
        TextView deviceEnabled;
        TextView statusStatusLabel;
        TextView statusStatus;
        RelativeLayout deviceEnabledContainer;

        /// <summary>
        /// Becomes true when the device reports a PasswordState of 1, and only a successful Login
        /// sets it back to false. While it is true, tapping the enable row asks for a password
        /// instead of showing the choices.
        /// </summary>
        private bool needsLoginToEdit = false;

        // ---------------------------------------------------------------------
        // Initialization
        // ---------------------------------------------------------------------
        public WFParameterFragment()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            
            // attachToRoot is false because the fragment manager attaches the returned view
            // itself.
            var view = inflater.Inflate(Resource.Layout.layoutWFParameters, container, false);
            view.SetBackgroundColor(Color.White);

            // Get components
            deviceIcon = view.FindViewById<ImageView>(Resource.Id.deviceIcon);

            // Device name & device status
            deviceName = view.FindViewById<TextView>(Resource.Id.deviceName);
            // CurrentDevice is used here without a null check, so a current device must already be
            // set when this view is built.
            deviceName.Text = BTLEDeviceService.CurrentDevice.DisplayName;

            // Device Status
            deviceStatusLabel = view.FindViewById<TextView>(Resource.Id.deviceStatusLabel);
            // Labels are built from localized text once, at creation, so they follow the language
            // active when the view is inflated.
            deviceStatusLabel.Text = LocalizedString.GetString("Device") + ":";
            deviceStatus = view.FindViewById<TextView>(Resource.Id.deviceStatus);

            // Status
            statusStatusLabel = view.FindViewById<TextView>(Resource.Id.statusStatusLabel);
            statusStatusLabel.Text = LocalizedString.GetString("State") + ":";
            statusStatus = view.FindViewById<TextView>(Resource.Id.statusStatus);

            deviceStatusInfo = view.FindViewById<TextView>(Resource.Id.deviceStatusInfo);
            deviceStatusInfo.Text = LocalizedString.GetString("EditingInfo");

            // Device Enabled
            deviceEnabledContainer = view.FindViewById<RelativeLayout>(Resource.Id.deviceEnabledContainer);
            // This subscription is removed again in OnDestroyView.
            deviceEnabledContainer.Click += DeviceEnabled_Click;
            deviceEnabledLabel = view.FindViewById<TextView>(Resource.Id.deviceEnabledLabel);
            deviceEnabledLabel.Text = LocalizedString.GetString("DeviceEnabled");
            deviceEnabled = view.FindViewById<TextView>(Resource.Id.deviceEnabled);

            // Bindings
            inputButton = view.FindViewById<AppCompatButton>(Resource.Id.buttonInput);
            // All three buttons get identical styling. The four height calls set the minimum,
            // exact and maximum height to the same buttonHeight so the button keeps that height
            // whatever its text.
            inputButton.Text = LocalizedString.GetString("Input");
            inputButton.SetTextColor(Color.ParseColor("#FFFFFF"));
            inputButton.SetBackgroundResource(Resource.Color.bririfenBlue);
            inputButton.SetTextSize(ComplexUnitType.Dip, buttonFontSize);
            inputButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
            inputButton.SetMinimumHeight(buttonHeight);
            inputButton.SetMinHeight(buttonHeight);
            inputButton.SetHeight(buttonHeight);
            inputButton.SetMaxHeight(buttonHeight);
            inputButton.Click += InputButton_Click;

            // This button uses the buttonFkt layout id and the Functions label, and its click
            // opens the Ramp value group.
            rampButton = view.FindViewById<AppCompatButton>(Resource.Id.buttonFkt);
            rampButton.Text = LocalizedString.GetString("Functions");
            rampButton.SetTextColor(Color.ParseColor("#FFFFFF"));
            rampButton.SetBackgroundResource(Resource.Color.bririfenBlue);
            rampButton.SetTextSize(ComplexUnitType.Dip, buttonFontSize);
            rampButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
            rampButton.SetMinimumHeight(buttonHeight);
            rampButton.SetMinHeight(buttonHeight);
            rampButton.SetHeight(buttonHeight);
            rampButton.SetMaxHeight(buttonHeight);
            rampButton.Click += RampButton_Click;

            outputButton = view.FindViewById<AppCompatButton>(Resource.Id.buttonOutput);
            outputButton.Text = LocalizedString.GetString("Output");
            outputButton.SetTextColor(Color.ParseColor("#FFFFFF"));
            outputButton.SetBackgroundResource(Resource.Color.bririfenBlue);
            outputButton.SetTextSize(ComplexUnitType.Dip, buttonFontSize);
            outputButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
            outputButton.SetMinimumHeight(buttonHeight);
            outputButton.SetMinHeight(buttonHeight);
            outputButton.SetHeight(buttonHeight);
            outputButton.SetMaxHeight(buttonHeight);
            outputButton.Click += OutputButton_Click;

            return view;
        }

        public async override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            // The config is read only when a device is present and connected. Otherwise the labels
            // keep their layout defaults and no handler is registered.
            if (BTLEDeviceService.CurrentDevice != null && BTLEDeviceService.CurrentDevice.Device != null && BTLEDeviceService.CurrentDevice.Device.IsConnected())
               {
                // Byte.Parse accepts only a string holding a number from 0 to 255. Any other value
                // throws from this async void method.
                SetDeviceEnabledState(Byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceEnableState));
                SetDeviceState(Byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceStatus));
                // ErrorState is passed on as text; SetStateState compares it with localized text.
                SetStateState(BTLEDeviceService.CurrentDeviceConfig.ErrorState);


                // Register property changed handler
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
                // Removing the handler before adding it keeps exactly one subscription. Both
                // OnViewCreated and OnResume run when the fragment first appears, and OnResume
                // runs again on each return.
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged += CurrentDeviceConfig_PropertyChanged;
                // These calls come after the handler is attached, so any System or PasswordState
                // notification raised while they run reaches CurrentDeviceConfig_PropertyChanged.
                RefreshParameters();
                await BTLEDeviceService.CurrentDeviceConfig.GetPasswordStateAsync();
            }
        }

        public async override void OnResume()
        {
            base.OnResume();
            // Same sequence as OnViewCreated. Here it restores the subscription that the
            // navigation buttons removed before opening WFGATTCharacteristicActivity.
            if (BTLEDeviceService.CurrentDevice != null && BTLEDeviceService.CurrentDevice.Device != null && BTLEDeviceService.CurrentDevice.Device.IsConnected())
            {
                SetDeviceEnabledState(Byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceEnableState));
                SetDeviceState(Byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceStatus));
                SetStateState(BTLEDeviceService.CurrentDeviceConfig.ErrorState);

                // Register property changed handler
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged += CurrentDeviceConfig_PropertyChanged;
                RefreshParameters();
                await BTLEDeviceService.CurrentDeviceConfig.GetPasswordStateAsync();
            }
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
            // The config is reached through the service and outlives this view, so the handler is
            // detached here to stop it from updating released views.
            if (BTLEDeviceService.CurrentDeviceConfig != null)
            {
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
            }
            if (deviceEnabledContainer != null)
            {
                deviceEnabledContainer.Click -= DeviceEnabled_Click;
            }
        }

        private void DeviceEnabled_Click(object sender, EventArgs e)
        {
            // While protection is active the tap only opens the login dialog. After a successful
            // login the user must tap again to see the choices.
            if (needsLoginToEdit)
            {
                Login();
                return;
            }
            bool busSignalType = false;
            // Bus mode is detected by comparing SignalType with the localized word for Bus, so
            // both must be in the same language.
            if (BTLEDeviceService.CurrentDeviceConfig != null && BTLEDeviceService.CurrentDeviceConfig.SignalType == LocalizedString.GetString("Bus"))
            {
                busSignalType = true;
            }
            string[] choices = null;
            if (busSignalType)
            {
                // In bus mode the third entry is Bus, and OnClick maps its index to the Bus state.
                // In the other mode OnClick sends the four indexes unchanged, so their order must
                // match the EDeviceEnableState numbering.
                choices = new string[]
                {
                            LocalizedString.GetString("DeviceEnabledConditionOff"),
                            LocalizedString.GetString("DeviceEnabledConditionOn"),
                            LocalizedString.GetString("DeviceEnabledConditionBus"),
                };
            }
            else
            {
                choices = new string[]
                {
                            LocalizedString.GetString("DeviceEnabledConditionOff"),
                            LocalizedString.GetString("DeviceEnabledConditionOn"),
                            LocalizedString.GetString("DeviceEnabledConditionDigitalInput"),
                            LocalizedString.GetString("DeviceEnabledConditionDigitalInputInverted"),
                };
            }




            Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(this.Context);
            builder.SetTitle(LocalizedString.GetString("DeviceEnabledInfo"));
            // A checked item of -1 leaves no entry preselected. Passing this sends the selection
            // to OnClick, which also closes the dialog.
            builder.SetSingleChoiceItems(choices, -1, this);
            var dialog = builder.Create();
            dialog.Show();
        }

        private void CurrentDeviceConfig_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            
            // Property names are matched as plain strings, and names not listed here are ignored.
            // Label updates go through RunOnUiThread so they work whichever thread raises the
            // event.
            if (e.PropertyName == "DeviceEnableState")
            {
                this.Activity.RunOnUiThread(() =>
                {
                    SetDeviceEnabledState(Byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceEnableState));
                });
            }
            else if (e.PropertyName == "DeviceStatus")
            {
                this.Activity.RunOnUiThread(() =>
                {
                    SetDeviceState(Byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceStatus));
                });
            }
            else if (e.PropertyName == "State")
            {
                this.Activity.RunOnUiThread(() =>
                {
                    SetStateState(BTLEDeviceService.CurrentDeviceConfig.ErrorState);
                });
            }
            else if (e.PropertyName == "System")
            {
                // This call is not wrapped in RunOnUiThread because RefreshParameters moves its
                // own dialog to the UI thread and runs the reload as a task.
                RefreshParameters();
            }
            else if (e.PropertyName == "PasswordState")
            {
                try
                {
                    // Only the value 1 turns protection on; other numbers leave the flag
                    // unchanged. A missing or non-numeric value makes int.Parse throw, and the
                    // catch swallows it.
                    if (int.Parse(BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue("PasswordState")) == 1)
                    {
                        needsLoginToEdit = true;
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        private void InputButton_Click(object sender, EventArgs e)
        {
            if (BTLEDeviceService.CurrentDeviceConfig != null)
            {
                // Detaching before navigating stops label updates while the characteristic screen
                // is in front; OnResume attaches the handler again on return. The cast below
                // requires the host activity to be a WFTabActivity.
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
            }
            ((WFTabActivity)this.Activity).DoNotDisconnect();
            var intent = new Intent(Android.App.Application.Context, typeof(WFGATTCharacteristicActivity));
            // The value group travels as the enum name string under the deviceValueGroup key.
            intent.PutExtra("deviceValueGroup", EDeviceValueGroup.Input.ToString());
            this.Context.StartActivity(intent);
        }

        private void RampButton_Click(object sender, EventArgs e)
        {
            if (BTLEDeviceService.CurrentDeviceConfig != null)
            {
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
            }
            ((WFTabActivity)this.Activity).DoNotDisconnect();
            var intent = new Intent(Android.App.Application.Context, typeof(WFGATTCharacteristicActivity));
            // Same flow as InputButton_Click, but with the Ramp group.
            intent.PutExtra("deviceValueGroup", EDeviceValueGroup.Ramp.ToString());
            this.Context.StartActivity(intent);
        }

        private void OutputButton_Click(object sender, EventArgs e)
        {
            if (BTLEDeviceService.CurrentDeviceConfig != null)
            {
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
            }
            ((WFTabActivity)this.Activity).DoNotDisconnect();
            var intent = new Intent(Android.App.Application.Context, typeof(WFGATTCharacteristicActivity));
            // Same flow as InputButton_Click, but with the Output group.
            intent.PutExtra("deviceValueGroup", EDeviceValueGroup.Output.ToString());
            this.Context.StartActivity(intent);
        }

        private void SetDeviceEnabledState(int enabledState)
        {
            // Each branch compares against an enum value cast to int. A value matching none of the
            // five leaves the previous text in place.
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
            // Init is tested by its own if, separate from the else-if chain that follows. Init and
            // Disabled share the color that SetStateState uses for errors, and Active shares the
            // ready color. A value matching none leaves the label unchanged.
            if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Init)
            {
                this.deviceStatus.Text = LocalizedString.GetString("DeviceStateInit");
                this.deviceStatus.SetTextColor(Color.ParseColor("#AC162C"));
            }
            if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Disabled)
            {
                this.deviceStatus.Text = LocalizedString.GetString("DeviceStateDisabled");
                this.deviceStatus.SetTextColor(Color.ParseColor("#AC162C"));
            }
            else if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Hold)
            {
                this.deviceStatus.Text = LocalizedString.GetString("DeviceStateHold");
                this.deviceStatus.SetTextColor(Color.Rgb(224, 187, 0));
            }
            else if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Active)
            {
                this.deviceStatus.Text = LocalizedString.GetString("DeviceStateActive");
                this.deviceStatus.SetTextColor(Color.Rgb(0, 85, 0));
            }
        }

        private void SetStateState(string stateState)
        {
            // The state is compared with the localized ready text, so ErrorState must already be
            // localized. Any other string, including null, shows the literal Error.
            if (stateState == LocalizedString.GetString("DeviceErrorStateReady"))
            {
                this.statusStatus.Text = stateState;
                this.statusStatus.SetTextColor(Color.Rgb(0, 85, 0));
            }
            else
            {
                this.statusStatus.Text = "Error";
                this.statusStatus.SetTextColor(Color.ParseColor("#AC162C"));
            }
        }

        private void RefreshParameters()
        {
            // The method acts only when WFApplicationState.ParameterUpdateViaBus is set. Clearing
            // the flag first means later System notifications or resumes do not show the message
            // again until something sets it anew.
            if (WFApplicationState.ParameterUpdateViaBus)
            {
                WFApplicationState.ParameterUpdateViaBus = false;

                // The dialog is built on the UI thread because this method is also reached from
                // the PropertyChanged handler.
                this.Activity.RunOnUiThread(() =>
                {
                    AlertDialog.Builder alertDialog = new AlertDialog.Builder(this.Activity);
                    alertDialog.SetTitle("Bririfen");
                    alertDialog.SetMessage(LocalizedString.GetString("ParameterChangeViaBus"));
                    alertDialog.SetPositiveButton(LocalizedString.GetString("OK"), (senderAlert, args) =>
                    {
                        alertDialog.Dispose();
                    });
                    alertDialog.Show();
                });

                // Update parameters
                Task.Factory.StartNew(async () =>
                {
                    // StartNew with an async lambda returns a task that wraps the inner task, and
                    // neither is awaited. The reload therefore runs in the background, and its
                    // exceptions are not observed here.
                    await BTLEDeviceService.CurrentDeviceConfig.RefreshParameters();
                });
               
            }
        }

        private void Login()
        {

            // Builds a password prompt. The EditText combines the text class with the password
            // variation so the typed characters are masked.
            AlertDialog.Builder alertDialog = new AlertDialog.Builder(this.Context);
            alertDialog.SetTitle(LocalizedString.GetString("AccessProtection"));
            alertDialog.SetMessage(LocalizedString.GetString("PasswordEnter"));
            EditText passwordEditText = new EditText(this.Context);
            passwordEditText.Hint = LocalizedString.GetString("PasswordEnter");
            passwordEditText.InputType = InputTypes.TextVariationPassword | InputTypes.ClassText;
            alertDialog.SetView(passwordEditText);

            alertDialog.SetPositiveButton(LocalizedString.GetString("Apply"), async (senderAlert, args) =>
            {
                alertDialog.Dispose();
                // Hiding the keyboard can throw, for example when CurrentFocus is null. Such
                // failures are ignored so the login still proceeds.
                try
                {
                    ((Android.Views.InputMethods.InputMethodManager)this.Activity
                    .GetSystemService(Android.Content.Context.InputMethodService)).HideSoftInputFromWindow(this.Activity
                    .CurrentFocus.WindowToken, Android.Views.InputMethods.HideSoftInputFlags.NotAlways);
                }
                catch
                {
                    // ignored
                }
                

            // The HUD is shown before the awaited call, and the UI-thread block below dismisses it
            // whether or not the login succeeds.
            AndroidHUD.AndHUD.Shared.Show(this.Context, LocalizedString.GetString("LoginInProgress"), -1, AndroidHUD.MaskType.Black);
                   // The awaited result decides the outcome: only a true result unlocks editing.
                   var success = await BTLEDeviceService.CurrentDeviceConfig.SetPasswordAsync(passwordEditText.Text, true);
                this.Activity.RunOnUiThread(() =>
                {
                    AndroidHUD.AndHUD.Shared.Dismiss(this.Context);
                    if (success)
                    {
                        // Clearing the flag lets the next tap on the enable row open the choices
                        // directly.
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

        public async void OnClick(IDialogInterface dialog, int which)
        {
            // The dialog is closed first; then the chosen index is turned into a state value and
            // written.
            dialog.Dismiss();
            bool busSignalType = false;
            if (BTLEDeviceService.CurrentDeviceConfig != null && BTLEDeviceService.CurrentDeviceConfig.SignalType == LocalizedString.GetString("Bus"))
            {
                busSignalType = true;
            }
            // In bus mode the list is Off, On, Bus, so any index above On's value is replaced by
            // the Bus state. In the other mode the index is sent as is; for example, index 3
            // becomes state byte 3.
            if (busSignalType && which > (int)WFDeviceConfig.EDeviceEnableState.On)
            {
                which = (int)WFDeviceConfig.EDeviceEnableState.Bus;
            }
            await BTLEDeviceService.CurrentDeviceConfig.SetDeviceEnabledStateAsync((byte)which);
            // The label is refreshed from DeviceEnableState after the write completes, so it shows
            // the value the config holds at that moment rather than the raw choice.
            SetDeviceEnabledState(Byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceEnableState));
        }
    }
}
