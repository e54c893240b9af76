/*
 * Shows a screen for renaming the connected Bluetooth LE device. It moves through three states:
 * entering a name, rename failed, and rename succeeded. OnCreate builds the toolbar, the device
 * header and the input views, then calls RedrawView to show the group of views for the current
 * state. The TextChanged handler keeps the typed name within 17 UTF-8 bytes and enables the save
 * button only when the input is non-blank. SaveDeviceName sends the prefixed name through
 * CurrentDeviceConfig and sets state from the result before redrawing on the UI thread.
 */
using System;
using System.Text;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using AndroidX.Core.Content.Resources;
using AndroidX.Core.Graphics;
using AndroidX.AppCompat.Widget;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Java.Lang;
using Bririfen.Droid.Infrastructure;
using static Android.Views.View;

namespace Bririfen.Droid.Activities
{
	[Activity(NoHistory = false, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, Theme = "@style/AppTheme.NoActionBar")]
	public class WFChangeDeviceNameActivity : WFDeviceConnectedActivityBase
	{
		TextView newDeviceNameText;
		EditText newDeviceNameEdit;
		AppCompatButton saveButton;

		RelativeLayout okContainer;
		TextView okText;

		RelativeLayout nokContainer;
		TextView nokText;

		// Toolbar
		AndroidX.AppCompat.Widget.Toolbar toolbar;

		// Aktueller Status
		// 0: Neuen Gerätename eingeben
		// 2: Neuer Gerätename konnte nicht gesetzt werden
		// 3: Neuer Gerätename erfolgreich gesetzt
		SharedLib.Enums.EChangeDeviceNameState state;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Init Infrastrukture and Services
			Xamarin.Essentials.Platform.Init(this, savedInstanceState);

			Xamarin.Essentials.DeviceDisplay.KeepScreenOn = true;

			SetContentView(Resource.Layout.activity_wf_change_device_name_layout);

			//--------------------------------
			// Fullscreen Initialisierung
			//--------------------------------
			toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);

			SetSupportActionBar(toolbar);

			SupportActionBar.SetDisplayHomeAsUpEnabled(true);
			SupportActionBar.SetHomeButtonEnabled(true);
			SupportActionBar.SetDisplayShowTitleEnabled(true);

			toolbar.SetBackgroundColor(Color.ParseColor("#0D0D0D"));
			toolbar.SetTitleTextColor(Color.ParseColor("#FFFFFF"));

			// The plain title is cleared so that only the HTML-formatted TitleFormatted set below
			// is shown.
			toolbar.Title = null;

			var title = ToolbarTitleFormatter.Format(SharedLib.Infrastructure.LocalizedString.GetString("ChangeDeviceName"));

			SupportActionBar.TitleFormatted = ToolbarTitleFormatter.HtmlFormat(title);

			Android.Graphics.Drawables.Drawable upArrow = ResourcesCompat.GetDrawable(this.Resources, Resource.Drawable.back_arrow_icon, null);
			// Tints the back-arrow drawable white so it stays visible on the near-black toolbar
			// background.
			upArrow.SetColorFilter(BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Color.ParseColor("#FFFFFF"),
				BlendModeCompat.SrcAtop));

			SupportActionBar.SetHomeAsUpIndicator(upArrow);
			//--------------------------------


			// Gerätekopf
			deviceIcon = FindViewById<ImageView>(Resource.Id.deviceIcon);
			// These header views are fields of WFDeviceConnectedActivityBase; the header shows the
			// current device's DisplayName.
			deviceName = FindViewById<TextView>(Resource.Id.deviceName);
			deviceName.Text = SharedLib.Services.BTLEDeviceService.CurrentDevice.DisplayName;
			deviceStatusLabel = FindViewById<TextView>(Resource.Id.deviceStatusLabel);
			deviceStatusLabel.Text = SharedLib.Infrastructure.LocalizedString.GetString("Device") + ":";
			deviceStatus = FindViewById<TextView>(Resource.Id.deviceStatus);

			statusStatusLabel = FindViewById<TextView>(Resource.Id.statusStatusLabel);
			statusStatusLabel.Text = SharedLib.Infrastructure.LocalizedString.GetString("State") + ":";
			statusStatus = FindViewById<TextView>(Resource.Id.statusStatus);

			newDeviceNameText = FindViewById<TextView>(Resource.Id.newDeviceNameText);
			newDeviceNameText.Text = SharedLib.Infrastructure.LocalizedString.GetString("NewDeviceName");
			newDeviceNameText.SetTextColor(Color.ParseColor("#0D0D0D"));

			newDeviceNameEdit = FindViewById<EditText>(Resource.Id.newDeviceNameEdit);
			newDeviceNameEdit.Hint = SharedLib.Infrastructure.LocalizedString.GetString("NewDeviceName");
			// A name made only of whitespace counts as empty, so the save button is disabled and
			// greyed out.
			newDeviceNameEdit.TextChanged += (sender, e) =>
			{
				if (string.IsNullOrWhiteSpace(newDeviceNameEdit.Text))
				{
					saveButton.Enabled = false;
					saveButton.Alpha = 0.5f;
					saveButton.SetBackgroundResource(Resource.Drawable.disabled_primary_button_background_rounded);
				}
				else
				{
					// Evaluate max length    
					bool msgMaxLengthReached = false;

					// The limit is counted in UTF-8 bytes, not characters, so multi-byte letters
					// use up more of it. For example, 16 ASCII letters plus "ä" come to 18 bytes.
					// The loop drops the trailing "ä", which leaves 16 bytes.
					int length = System.Text.Encoding.UTF8.GetByteCount(newDeviceNameEdit.Text);
					if (length > 17)
					{
						msgMaxLengthReached = true;

						string newName = newDeviceNameEdit.Text;
						while (length > 17)
						{
							newName = newName.Substring(0, newName.Length - 1);
							length = System.Text.Encoding.UTF8.GetByteCount(newName);
						}
						// Setting Text raises TextChanged again; on that pass the name fits, so
						// only the enable branch runs.
						newDeviceNameEdit.Text = newName;

						// Puts the cursor after the shortened text so that typing continues at the
						// end.
						newDeviceNameEdit.SetSelection(newDeviceNameEdit.Text.Length);

						if (msgMaxLengthReached)
							Toaster.ShowToast(SharedLib.Infrastructure.LocalizedString.GetString("DeviceNameMaxLength"), true, ToastLength.Long);
					}

					saveButton.Enabled = true;
					saveButton.Alpha = 1f;
					saveButton.SetBackgroundResource(Resource.Drawable.primary_button_background_rounded);
				}
			};

			saveButton = FindViewById<AppCompatButton>(Resource.Id.saveButton);
			saveButton.Gravity = GravityFlags.Center;
			saveButton.Text = SharedLib.Infrastructure.LocalizedString.GetString("SaveDeviceName");
			saveButton.SetTextColor(Color.ParseColor("#FFFFFF"));
			// The button starts disabled with the disabled background; the TextChanged handler
			// switches it once a name is typed.
			saveButton.SetBackgroundResource(Resource.Drawable.disabled_primary_button_background_rounded);

			saveButton.SetTextSize(ComplexUnitType.Sp, buttonFontSize);

			saveButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
			saveButton.SetMinimumHeight(buttonHeight);
			saveButton.SetMinHeight(buttonHeight);
			saveButton.SetHeight(buttonHeight);
			saveButton.SetMaxHeight(buttonHeight);
			saveButton.Enabled = false;

			saveButton.Click += (sender, e) =>
			{
				SaveDeviceName();
			};

			okContainer = FindViewById<RelativeLayout>(Resource.Id.okContainer);
			okText = FindViewById<TextView>(Resource.Id.okContent);
			okText.Text = SharedLib.Infrastructure.LocalizedString.GetString("SaveDeviceNameOK");
			okText.SetTextColor(Color.ParseColor("#0D0D0D"));

			nokContainer = FindViewById<RelativeLayout>(Resource.Id.nokContainer);
			nokText = FindViewById<TextView>(Resource.Id.nokContent);
			nokText.Text = SharedLib.Infrastructure.LocalizedString.GetString("SaveDeviceNameError");
			nokText.SetTextColor(Color.ParseColor("#0D0D0D"));

			// state has not been assigned yet, so the first redraw uses the enum's default value.
			RedrawView();
		}

		/// <summary>
		/// Hides every state-specific view first, then shows only the group that matches state. A
		/// value that matches none of the three checks leaves all of them hidden.
		/// </summary>
		void RedrawView()
		{
			newDeviceNameText.Visibility = ViewStates.Gone;
			newDeviceNameEdit.Visibility = ViewStates.Gone;
			saveButton.Visibility = ViewStates.Gone;

			okContainer.Visibility = ViewStates.Gone;
			nokContainer.Visibility = ViewStates.Gone;

			if (state == SharedLib.Enums.EChangeDeviceNameState.Entering)
			{
				newDeviceNameText.Visibility = ViewStates.Visible;
				newDeviceNameEdit.Visibility = ViewStates.Visible;
				saveButton.Visibility = ViewStates.Visible;
			}

			if (state == SharedLib.Enums.EChangeDeviceNameState.ErrorNewNameCannotSet)
			{
				nokContainer.Visibility = ViewStates.Visible;
			}

			if (state == SharedLib.Enums.EChangeDeviceNameState.Success)
			{
				okContainer.Visibility = ViewStates.Visible;
			}
		}

		async void SaveDeviceName()
		{
			InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
			// Closes the soft keyboard so it does not cover the progress HUD or the result
			// message.
			imm.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);

			AndroidHUD.AndHUD.Shared.Show(this, SharedLib.Infrastructure.LocalizedString.GetString("SavingDeviceName"));

			// The device receives "WAG_", the device type, an underscore and the trimmed input.
			// For device type T and input " Kitchen ", that gives "WAG_T_Kitchen". The 17-byte
			// limit from the TextChanged handler covers only the typed part.
			var newDeviceName = "WAG_" + SharedLib.Services.BTLEDeviceService.CurrentDevice.DeviceType + "_" + newDeviceNameEdit.Text.Trim();

			var success = await SharedLib.Services.BTLEDeviceService.CurrentDeviceConfig.SetDeviceNameAsync(newDeviceName);

			// Dismissing the HUD, updating the header and redrawing all run on the UI thread after
			// the await.
			RunOnUiThread(() =>
			{
				AndroidHUD.AndHUD.Shared.Dismiss(this);

				if (success)
				{
					state = SharedLib.Enums.EChangeDeviceNameState.Success;

					// Update DisplayName on TopBar
					SharedLib.Services.BTLEDeviceService.CurrentDevice.Name = newDeviceName;
					// CurrentDevice.Name is updated first so that the header text reads
					// DisplayName from the new name.
					deviceName.Text = SharedLib.Services.BTLEDeviceService.CurrentDevice.DisplayName;
				}
				else
					state = SharedLib.Enums.EChangeDeviceNameState.ErrorNewNameCannotSet;

				RedrawView();
			});
		}
	}
}
