/*
 * Lets the user pick an advertising interval, or "off", for the connected Bluetooth LE device and
 * write it to the device. OnCreate wires up the views and then calls GetAdvertisingSettings. That
 * method builds the interval table, fills the spinner, subscribes to the device config's
 * PropertyChanged and asks the device for its current interval. When the config reports a "System"
 * change, the handler moves the spinner to the matching entry. The spinner position is kept in
 * selectedSetting; the save button calls WriteValues, which writes the chosen key and sets state,
 * and RedrawView shows the one container matching that state.
 */
using Android.App;
using Android.OS;
using Android.Widget;
using Plugin.BluetoothLE;
using System;
using System.Collections.Generic;
using System.Linq;
using Bririfen.SharedLib.Enums;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Android.Content.PM;
using Xamarin.Essentials;
using AndroidHUD;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content.Resources;
using Bririfen.Droid.Activities;
using Bririfen.Droid.Infrastructure;

namespace Bririfen.Droid.Activities
{
    /// <summary>
    /// Because orientation and screen size changes are handled by the activity itself, rotating
    /// does not recreate it, so the fields, the spinner contents and the config subscription
    /// survive rotation.
    /// </summary>
    [Activity(Theme = "@style/AppTheme.NoActionBar", NoHistory = false, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class WFSetSwitchActivity : WFDeviceConnectedActivityBase
	{
        LinearLayout initialContainer;
        TextView infoText;
        AppCompatSpinner spinner;
        AppCompatButton saveButton;

        RelativeLayout okContainer;
        TextView okText;

        RelativeLayout nokContainer;
        TextView nokText;
        AndroidX.AppCompat.Widget.Toolbar toolbar;

        /// <summary>
        /// Drives RedrawView; starting at init makes the spinner and save button visible on first
        /// draw.
        /// </summary>
        ESetSwitchState state = ESetSwitchState.init;

        /// <summary>
        /// Values feed the spinner, Keys.IndexOf maps a device value to a position, and ElementAt
        /// maps a position back to a key, so all three use the same enumeration order of this
        /// add-only dictionary.
        /// </summary>
        private Dictionary<short, string> advertisingIntervalDict;

		/// <summary>
		/// Index into both the spinner list and the dictionary; set to 0 once the list is built.
		/// </summary>
		private int selectedSetting = -1;


		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Initialised before DeviceDisplay is used on the next line.
			Xamarin.Essentials.Platform.Init(this, savedInstanceState);

			// Keep screen on while the user is on this screen
			DeviceDisplay.KeepScreenOn = true;

			SetContentView(Resource.Layout.WFSetSwitchActivity);

            toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            this.SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            this.SupportActionBar.SetHomeButtonEnabled(true);
            this.SupportActionBar.SetDisplayShowTitleEnabled(true);
            toolbar.SetBackgroundColor(Android.Graphics.Color.ParseColor("#0D0D0D"));
            toolbar.SetTitleTextColor(Android.Graphics.Color.ParseColor("#FFFFFF"));

            toolbar.Title = null;

            string title = LocalizedString.GetString("SettingSetSwitch");
            string toolbarTitleFormatted = ToolbarTitleFormatter.Format(title);
            SupportActionBar.TitleFormatted = ToolbarTitleFormatter.HtmlFormat(toolbarTitleFormatted);

            var drawable = ResourcesCompat.GetDrawable(this.Resources, Resource.Drawable.arrow_back_24dp, null);
            drawable.SetColorFilter(AndroidX.Core.Graphics.BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Android.Graphics.Color.ParseColor("#FFFFFF"), AndroidX.Core.Graphics.BlendModeCompat.SrcAtop));
            SupportActionBar.SetHomeAsUpIndicator(drawable);
            deviceIcon = FindViewById<ImageView>(Resource.Id.img_device);
            deviceName = FindViewById<TextView>(Resource.Id.lbl_devicename);
            // Expects BTLEDeviceService.CurrentDevice to be set before this activity starts; there
            // is no null check here.
            deviceName.Text = BTLEDeviceService.CurrentDevice.DisplayName;
            deviceStatusLabel = FindViewById<TextView>(Resource.Id.lbl_device);
            deviceStatusLabel.Text = LocalizedString.GetString("Device") + ":";
            deviceStatus = FindViewById<TextView>(Resource.Id.lbl_devicestatus);
            statusStatusLabel = FindViewById<TextView>(Resource.Id.lbl_status);
            statusStatusLabel.Text = LocalizedString.GetString("State") + ":";
            statusStatus = FindViewById<TextView>(Resource.Id.lbl_statusstatus);

            initialContainer = FindViewById<LinearLayout>(Resource.Id.layout_initial);

            infoText = FindViewById<TextView>(Resource.Id.lbl_infotext);
            infoText.Text = LocalizedString.GetString("SwitchInfoText");
            infoText.SetTextColor(Android.Graphics.Color.ParseColor("#0D0D0D"));

            spinner = FindViewById<AppCompatSpinner>(Resource.Id.spinner);
            spinner.ItemSelected += spinner_ItemSelected;

            saveButton = FindViewById<AppCompatButton>(Resource.Id.btn_save);
            saveButton.Gravity = Android.Views.GravityFlags.Center;
            saveButton.Text = LocalizedString.GetString("SaveSetting");
            saveButton.SetTextColor(Android.Graphics.Color.ParseColor("#FFFFFF"));
            saveButton.SetBackgroundResource(Resource.Drawable.action_button);
            saveButton.SetTextSize(Android.Util.ComplexUnitType.Dip, buttonFontSize);
            saveButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
            saveButton.SetMinimumHeight(buttonHeight);
            saveButton.SetMinHeight(buttonHeight);
            saveButton.SetHeight(buttonHeight);
            saveButton.SetMaxHeight(buttonHeight);
            saveButton.Click += (object sender, EventArgs e) => { WriteValues(); };

            okContainer = FindViewById<RelativeLayout>(Resource.Id.layout_ok);
            okText = FindViewById<TextView>(Resource.Id.lbl_oktext);
            okText.Text = LocalizedString.GetString("SettingsSavedOK");
            okText.SetTextColor(Android.Graphics.Color.ParseColor("#0D0D0D"));
            nokContainer = FindViewById<RelativeLayout>(Resource.Id.layout_nok);
            nokText = FindViewById<TextView>(Resource.Id.lbl_noktext);
            nokText.Text = LocalizedString.GetString("SettingsSavedNOK");
            nokText.SetTextColor(Android.Graphics.Color.ParseColor("#0D0D0D"));

            // The first redraw happens before the spinner has items, showing the initial container
            // straight away.
            RedrawView();
            // Async void, so OnCreate returns without waiting for the device read.
            GetAdvertisingSettings();

        }

        protected override void OnDestroy()
        {
            // Guarded because the handler is only attached when the device was connected in
            // GetAdvertisingSettings.
            if (BTLEDeviceService.CurrentDeviceConfig != null)
            {
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
            }
            base.OnDestroy();
        }

        private void spinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            // The position matches the dictionary order because the adapter was built from
            // advertisingIntervalDict.Values.
            selectedSetting = e.Position;
        }

        private void CurrentDeviceConfig_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the "System" property carries the interval here; every other property name is
            // ignored.
            if (e.PropertyName == "System")
            {
                // The event may be raised off the UI thread, and the spinner must be changed on
                // it.
                RunOnUiThread(() =>
                {
                    try
                    {
                        // Example: "300" parses to key 300, which is at index 10, so the spinner
                        // shows the fifth-minute entry. An unknown value such as 45 falls back to
                        // position 0, the "off" label. A non-numeric or out-of-range string
                        // throws, and the empty catch leaves the spinner unchanged.
                        short intVal = Int16.Parse(BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue("System"));
                        selectedSetting = advertisingIntervalDict.ContainsKey(intVal) ? advertisingIntervalDict.Keys.ToList().IndexOf(intVal) : 0;
                        spinner.SetSelection(selectedSetting);
                    }
                    catch { }
                });
            }
        }

        private void RedrawView()
        {
            // Every container is hidden first so exactly one ends up visible; init and saving
            // share the initial container.
            initialContainer.Visibility = Android.Views.ViewStates.Gone;
            okContainer.Visibility = Android.Views.ViewStates.Gone;
            nokContainer.Visibility = Android.Views.ViewStates.Gone;
            if (this.state == ESetSwitchState.init || this.state == ESetSwitchState.saving)
            {
                initialContainer.Visibility = Android.Views.ViewStates.Visible;
            }
            if (this.state == ESetSwitchState.saved)
            {
                okContainer.Visibility = Android.Views.ViewStates.Visible;
            }
            if (this.state == ESetSwitchState.savenok)
            {
                nokContainer.Visibility = Android.Views.ViewStates.Visible;
            }
        }

        private async void GetAdvertisingSettings()
        {
            // Rebuilt on every call, giving 16 entries at positions 0 to 15. The labels show that
            // keys are seconds, for example 60 is shown as 1 minute.
            advertisingIntervalDict = new Dictionary<short, string>();
            advertisingIntervalDict.Add(0, LocalizedString.GetString("SwitchIsOff"));
            advertisingIntervalDict.Add(10, "10 " + LocalizedString.GetString("Seconds"));
            advertisingIntervalDict.Add(20, "20 " + LocalizedString.GetString("Seconds"));
            advertisingIntervalDict.Add(30, "30 " + LocalizedString.GetString("Seconds"));
            advertisingIntervalDict.Add(40, "40 " + LocalizedString.GetString("Seconds"));
            advertisingIntervalDict.Add(50, "50 " + LocalizedString.GetString("Seconds"));
            advertisingIntervalDict.Add(60, "1 " + LocalizedString.GetString("Minute"));
            advertisingIntervalDict.Add(120, "2 " + LocalizedString.GetString("Minutes"));
            advertisingIntervalDict.Add(180, "3 " + LocalizedString.GetString("Minutes"));
            advertisingIntervalDict.Add(240, "4 " + LocalizedString.GetString("Minutes"));
            advertisingIntervalDict.Add(300, "5 " + LocalizedString.GetString("Minutes"));
            advertisingIntervalDict.Add(600, "10 " + LocalizedString.GetString("Minutes"));
            advertisingIntervalDict.Add(900, "15 " + LocalizedString.GetString("Minutes"));
            advertisingIntervalDict.Add(1200, "20 " + LocalizedString.GetString("Minutes"));
            advertisingIntervalDict.Add(1500, "25 " + LocalizedString.GetString("Minutes"));
            advertisingIntervalDict.Add(1800, "30 " + LocalizedString.GetString("Minutes"));
            selectedSetting = 0;

            // Labels are added in dictionary order, which makes spinner position N correspond to
            // the Nth key.
            ArrayAdapter spinnerAdapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, advertisingIntervalDict.Values.ToList());
            spinnerAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            spinner.Adapter = spinnerAdapter;
            spinner.SetSelection(selectedSetting);

            RedrawView();

            // Unsubscribing before subscribing keeps the handler from being attached twice if this
            // runs again.
            if (BTLEDeviceService.CurrentDevice != null && BTLEDeviceService.CurrentDevice.Device != null && BTLEDeviceService.CurrentDevice.Device.IsConnected())
            {
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
                BTLEDeviceService.CurrentDeviceConfig.PropertyChanged += CurrentDeviceConfig_PropertyChanged;
            }
            // The returned value is not used; the spinner only changes through the PropertyChanged
            // handler.
            await BTLEDeviceService.CurrentDeviceConfig.GetAdvertisingIntervalAsync();
        }

        private async void WriteValues()
        {
            // show progress dialog while saving
            AndHUD.Shared.Show(this, LocalizedString.GetString("SavingSetting"), maskType: MaskType.Black);

            // Example: selectedSetting 2 gives key 20, the 20-second entry.
            short newValue = advertisingIntervalDict.ElementAt(selectedSetting).Key;
            bool success = false;
            // Any exception from the write counts as a failed save, because success stays false.
            try
            {
                success = await BTLEDeviceService.CurrentDeviceConfig.SetAdvertisingIntervalAsync(newValue);
            }
            catch
            {
            }
            // After the await the UI work is marshalled back to the UI thread before dismissing
            // the HUD. State is never set back to init here, so after a save the spinner and save
            // button stay hidden.
            this.RunOnUiThread(() =>
            {
                AndHUD.Shared.Dismiss(this);
                if (success)
                {
                    this.state = ESetSwitchState.saved;
                }
                else
                {
                    this.state = ESetSwitchState.savenok;
                }
                RedrawView();
            });
        }
    }
}
