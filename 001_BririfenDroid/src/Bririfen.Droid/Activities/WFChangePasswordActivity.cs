/*
 * Lets the user switch password protection on a connected BLE device on or off and change the
 * password. OnCreate builds the views, subscribes to the shared device config and asks it for the
 * password state. CurrentDeviceConfig_PropertyChanged then turns the reported value into
 * passwordState and opens a login dialog when the device is protected. The switch and the button
 * lead into ChangePassword, which checks the input with CheckPassword before SavePassword writes
 * it; unchecking the switch calls SavePassword with null to remove protection. Each state change
 * ends in RedrawView, which sets the visibility of the switch, button and result banners from
 * passwordState and passwordChangeState.
 */
using System;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Views.InputMethods;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using AndroidHUD;
using Plugin.BluetoothLE;
using Bririfen.Droid.Infrastructure;
using Bririfen.SharedLib.Enums;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Services;

namespace Bririfen.Droid.Activities
{
  /// <summary>
  /// Because orientation and screen-size changes are handled by the activity itself, Android does
  /// not recreate it on rotation, so open dialogs and the state fields are kept.
  /// </summary>
  [Activity(Theme = "@style/AppTheme.NoActionBar", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, NoHistory = false)]
  public class WFChangePasswordActivity : WFDeviceConnectedActivityBase, IDialogInterfaceOnCancelListener
  {
    private TextView passwordProtectionText;
    private Switch passwordProtectionSwitch;
    private AndroidX.AppCompat.Widget.AppCompatButton changePasswordButton;

    private RelativeLayout okContainer;
    private TextView okText;

    private RelativeLayout nokContainer;
    private TextView nokText;

    private AndroidX.AppCompat.Widget.Toolbar toolbar;

    /// <summary>
    /// Holds the result of the last save attempt: OK or NOK shows the matching banner in
    /// RedrawView, and ChangePassword resets it to Unknown.
    /// </summary>
    private EChangePasswordState passwordChangeState;
    /// <summary>
    /// Local copy of the device's protection mode. It is set from the device's PasswordState report
    /// and after each login or save, and RedrawView and the switch handler branch on it.
    /// </summary>
    private EPasswordState passwordState;

    /// <summary>
    /// True only while the login dialog is open, so OnCancel closes the activity only when that
    /// dialog is dismissed.
    /// </summary>
    private bool isLoginDialog;

    protected override async void OnCreate(Bundle savedInstanceState)
    {
      base.OnCreate(savedInstanceState);
      Xamarin.Essentials.Platform.Init(this, savedInstanceState);
      Xamarin.Essentials.DeviceDisplay.KeepScreenOn = true;
      SetContentView(Resource.Layout.wfchangepasswordlayout);

      toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.WFChangePasswordActivity_Toolbar);
      SetSupportActionBar(toolbar);
      SupportActionBar.SetDisplayHomeAsUpEnabled(true);
      SupportActionBar.SetHomeButtonEnabled(true);
      SupportActionBar.SetDisplayShowTitleEnabled(true);
      toolbar.SetBackgroundColor(Color.ParseColor("#0D0D0D"));
      toolbar.SetTitleTextColor(Color.ParseColor("#FFFFFF"));
      toolbar.Title = null;
      string formattedText = ToolbarTitleFormatter.Format(LocalizedString.GetString("SettingChangePassword"));
      SupportActionBar.TitleFormatted = ToolbarTitleFormatter.HtmlFormat(formattedText);
      Android.Graphics.Drawables.Drawable upArrow = global::AndroidX.Core.Content.Resources.ResourcesCompat.GetDrawable(Resources, Resource.Drawable.ic_back_bare, null);
      upArrow.SetColorFilter(AndroidX.Core.Graphics.BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Color.ParseColor("#FFFFFF"), AndroidX.Core.Graphics.BlendModeCompat.SrcAtop));
      SupportActionBar.SetHomeAsUpIndicator(upArrow);

      deviceIcon = FindViewById<ImageView>(Resource.Id.WFChangePasswordActivity_Device_Icon);
      deviceName = FindViewById<TextView>(Resource.Id.WFChangePasswordActivity_Device_Name);
      deviceName.Text = BTLEDeviceService.CurrentDevice.DisplayName;

      deviceStatusLabel = FindViewById<TextView>(Resource.Id.WFChangePasswordActivity_Device_Status_Label);
      deviceStatusLabel.Text = LocalizedString.GetString("Device") + ":";
      deviceStatus = FindViewById<TextView>(Resource.Id.WFChangePasswordActivity_Device_Status);

      statusStatusLabel = FindViewById<TextView>(Resource.Id.WFChangePasswordActivity_Device_ErrorState_Label);
      statusStatusLabel.Text = LocalizedString.GetString("State") + ":";
      statusStatus = FindViewById<TextView>(Resource.Id.WFChangePasswordActivity_Device_ErrorState);

      passwordProtectionText = FindViewById<TextView>(Resource.Id.wfchangepasswordactivity_text1);
      passwordProtectionText.Text = LocalizedString.GetString("PasswordProtectionInfo");
      passwordProtectionText.SetTextColor(Color.ParseColor("#0D0D0D"));

      passwordProtectionSwitch = FindViewById<Switch>(Resource.Id.wfchangepasswordactivity_password_switch);
      passwordProtectionSwitch.Text = LocalizedString.GetString("PasswordProtectionSwitch");
      passwordProtectionSwitch.SetTextColor(Color.ParseColor("#0D0D0D"));
      // The switch starts unchecked and is turned on only after the device reports protection
      // enabled or a login succeeds.
      passwordProtectionSwitch.Checked = false;
      passwordProtectionSwitch.CheckedChange += Switch_PasswordProtection_CheckedChange;

      changePasswordButton = FindViewById<AndroidX.AppCompat.Widget.AppCompatButton>(Resource.Id.wfchangepasswordactivity_changePasswordButton);
      changePasswordButton.Gravity = GravityFlags.Center;
      changePasswordButton.Text = LocalizedString.GetString("PasswordChange");
      changePasswordButton.SetTextColor(Color.ParseColor("#FFFFFF"));
      changePasswordButton.SetBackgroundResource(Resource.Drawable.button_grey);
      changePasswordButton.SetTextSize(Android.Util.ComplexUnitType.Dip, buttonFontSize);
      changePasswordButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
      changePasswordButton.SetMinimumHeight(buttonHeight);
      changePasswordButton.SetMinHeight(buttonHeight);
      changePasswordButton.SetHeight(buttonHeight);
      changePasswordButton.SetMaxHeight(buttonHeight);
      changePasswordButton.Click += delegate
      {
        ChangePassword();
      };

      okContainer = FindViewById<RelativeLayout>(Resource.Id.wfchangepasswordactivity_container_ok);
      okText = FindViewById<TextView>(Resource.Id.wfchangepasswordactivity_container_ok_text);
      okText.Text = LocalizedString.GetString("SavePasswordOK");
      okText.SetTextColor(Color.ParseColor("#0D0D0D"));

      nokContainer = FindViewById<RelativeLayout>(Resource.Id.wfchangepasswordactivity_container_nok);
      nokText = FindViewById<TextView>(Resource.Id.wfchangepasswordactivity_container_nok_text);
      nokText.Text = LocalizedString.GetString("SavePasswordError");
      nokText.SetTextColor(Color.ParseColor("#0D0D0D"));

      // Draws the first layout before the device has reported any password state.
      RedrawView();

      if (BTLEDeviceService.CurrentDevice != null)
      {
        if (BTLEDeviceService.CurrentDevice.Device != null)
        {
          if (BTLEDeviceService.CurrentDevice.Device.IsConnected())
          {
            // Removing the handler before adding it keeps exactly one subscription, even if this
            // code runs again.
            BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
            BTLEDeviceService.CurrentDeviceConfig.PropertyChanged += CurrentDeviceConfig_PropertyChanged;
            // The answer is handled in CurrentDeviceConfig_PropertyChanged when the config raises
            // PasswordState.
            await BTLEDeviceService.CurrentDeviceConfig.GetPasswordStateAsync();
          }
        }
      }
    }

    protected override void OnDestroy()
    {
      if (BTLEDeviceService.CurrentDeviceConfig != null)
      {
        // Unsubscribes so the shared config no longer calls into this destroyed activity.
        BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
      }
      base.OnDestroy();
    }

    private void RedrawView()
    {
      // Both banners are hidden and the switch shown first, then each matching state overrides
      // that. For example, Protected together with NOK leaves only the error banner visible, with
      // the switch and button gone.
      okContainer.Visibility = ViewStates.Gone;
      nokContainer.Visibility = ViewStates.Gone;
      passwordProtectionSwitch.Visibility = ViewStates.Visible;

      if (passwordState == EPasswordState.Unknown)
      {
        changePasswordButton.Visibility = ViewStates.Gone;
      }
      if (passwordState == EPasswordState.Disabled)
      {
        changePasswordButton.Visibility = ViewStates.Gone;
      }
      if (passwordState == EPasswordState.Enabled)
      {
        changePasswordButton.Visibility = ViewStates.Visible;
      }
      if (passwordState == EPasswordState.Protected)
      {
        passwordProtectionSwitch.Visibility = ViewStates.Gone;
        changePasswordButton.Visibility = ViewStates.Gone;
      }
      if (passwordChangeState == EChangePasswordState.NOK)
      {
        nokContainer.Visibility = ViewStates.Visible;
      }
      if (passwordChangeState == EChangePasswordState.OK)
      {
        okContainer.Visibility = ViewStates.Visible;
      }
    }

    private void Login()
    {
      // Marks the login dialog as open so OnCancel can tell it apart from the change dialog.
      isLoginDialog = true;

      var alertDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
      alertDialog.SetTitle(LocalizedString.GetString("AccessProtection"));
      alertDialog.SetMessage(LocalizedString.GetString("PasswordEnter"));
      // Only this dialog gets a cancel listener, so pressing back or tapping outside it runs
      // OnCancel, which closes the activity.
      alertDialog.SetOnCancelListener(this);

      EditText passwordEditText = new EditText(this);
      passwordEditText.Hint = LocalizedString.GetString("PasswordEnter");
      passwordEditText.InputType = Android.Text.InputTypes.ClassText |
                                   Android.Text.InputTypes.TextVariationPassword;
      alertDialog.SetView(passwordEditText);

      alertDialog.SetPositiveButton(LocalizedString.GetString("Apply"), async (senderAlert, args) =>
      {
        alertDialog.Dispose();
        // Hides the keyboard; any exception, such as CurrentFocus being null, is ignored.
        try
        {
          InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
          imm.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
        }
        catch
        { }
        AndHUD.Shared.Show(this, LocalizedString.GetString("LoginInProgress"), -1, MaskType.Black);
        // Sends the typed password with a second argument of true and waits for the device's
        // boolean result.
        var result = await BTLEDeviceService.CurrentDeviceConfig.SetPasswordAsync(passwordEditText.Text, true);
        RunOnUiThread(() =>
        {
          AndHUD.Shared.Dismiss(this);
          if (result)
          {
            // passwordState is set to Enabled before the switch is checked, so the CheckedChange
            // handler sees Enabled and does not open the change dialog.
            passwordState = EPasswordState.Enabled;
            passwordChangeState = EChangePasswordState.Unknown;
            passwordProtectionSwitch.Checked = true;
          }
          else
          {
            // A failed login closes the activity without disconnecting, and the return skips the
            // redraw.
            Toaster.ShowToast(LocalizedString.GetString("LoginFailed"), true);
            doDisconnect = false;
            Finish();
            return;
          }
          RedrawView();
          isLoginDialog = false;
        });
      });
      alertDialog.SetNegativeButton(LocalizedString.GetString("Cancel"), (senderAlert, args) =>
      {
        alertDialog.Dispose();
        // Cancelling the login leaves the screen but keeps the device connection, because
        // doDisconnect is false.
        doDisconnect = false;
        Finish();
      });
      alertDialog.Show();
    }

    private void ChangePassword()
    {
      // Clears any earlier OK or NOK banner before asking for a new password.
      passwordChangeState = EChangePasswordState.Unknown;
      RedrawView();

      var alertDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
      alertDialog.SetTitle(LocalizedString.GetString("PasswordChange"));
      alertDialog.SetMessage(LocalizedString.GetString("PasswordEnterNew"));
      // The dialog cannot be cancelled, so it ends only through Apply or Cancel.
      alertDialog.SetCancelable(false);

      EditText passwordEditText = new EditText(this);
      passwordEditText.Hint = LocalizedString.GetString("PasswordEnterNew");
      passwordEditText.InputType = Android.Text.InputTypes.ClassText;
      // Typing is capped at 30 characters; CheckPassword then also requires at least 5 characters
      // and no spaces.
      passwordEditText.SetFilters(new IInputFilter[] { new InputFilterLengthFilter(30) });
      alertDialog.SetView(passwordEditText);

      alertDialog.SetPositiveButton(LocalizedString.GetString("Apply"), (senderAlert, args) =>
      {
        alertDialog.Dispose();

        if (CheckPassword(passwordEditText.Text) == false)
        {
          // When the switch was checked on an unprotected device, it is turned back off. The
          // handler then sees unchecked with Disabled and does nothing.
          if (passwordState == EPasswordState.Disabled)
          {
            passwordProtectionSwitch.Checked = false;
          }
          Toaster.ShowToast(LocalizedString.GetString("PasswordRequirementsNotOK"), true);
          return;
        }
        // Only a password that passes CheckPassword reaches the device.
        SavePassword(passwordEditText.Text);
      });
      alertDialog.SetNegativeButton(LocalizedString.GetString("Cancel"), (senderAlert, args) =>
      {
        alertDialog.Dispose();
        if (passwordState == EPasswordState.Disabled)
        {
          passwordProtectionSwitch.Checked = false;
        }
      });
      alertDialog.Show();
    }

    /// <summary>
    /// Writes a password to the device, or removes protection when password is null, and turns the
    /// boolean result into new states and the banner text.
    /// </summary>
    private async void SavePassword(string password)
    {
      try
      {
        InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
        imm.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
      }
      catch
      { }
      AndHUD.Shared.Show(this, LocalizedString.GetString("SavingPassword"), -1, MaskType.Black);
      var result = await BTLEDeviceService.CurrentDeviceConfig.SetPasswordAsync(password);
      RunOnUiThread(() =>
      {
        AndHUD.Shared.Dismiss(this);

        if (result)
        {
          // A null password means protection was removed, so the state becomes Disabled and the
          // banner text changes to match.
          if (password == null)
          {
            okText.Text = LocalizedString.GetString("AccessProtectionRemoved");
            passwordState = EPasswordState.Disabled;
          }
          else
          {
            okText.Text = LocalizedString.GetString("SavePasswordOK");
            passwordState = EPasswordState.Enabled;
          }
          passwordChangeState = EChangePasswordState.OK;
        }
        else
        {
          // On failure the switch is set back to match the unchanged passwordState. For example, a
          // failed removal while Enabled re-checks it, and the handler then takes no action.
          passwordChangeState = EChangePasswordState.NOK;
          passwordProtectionSwitch.Checked = passwordState == EPasswordState.Enabled;
        }

        RedrawView();
      });
    }

    /// <summary>
    /// Accepts 5 to 32 characters with no space. For example, "abc12" passes, while "abcd" (4
    /// characters) and "abc 12" (contains a space) fail. Null, empty or whitespace-only input fails
    /// at the first check.
    /// </summary>
    private bool CheckPassword(string password)
    {
      if (string.IsNullOrWhiteSpace(password))
      {
        return false;
      }
      if (password.Length < 5 || password.Length > 32)
      {
        return false;
      }

      if (password.Contains(" "))
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Reacts to both user and programmatic toggles, but acts only when checked while Disabled,
    /// which opens ChangePassword, or unchecked while Enabled, which removes protection. In
    /// Protected or Unknown states it does nothing.
    /// </summary>
    private void Switch_PasswordProtection_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
    {
      if (e.IsChecked)
      {
        if (passwordState == EPasswordState.Disabled)
        {
          ChangePassword();
        }
      }
      else
      {
        if (passwordState == EPasswordState.Enabled)
        {
          SavePassword(null);
        }
      }
    }

    private void CurrentDeviceConfig_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "PasswordState")
      {
        // The value is applied on the UI thread, because the handler changes views and may open a
        // dialog.
        RunOnUiThread(() =>
        {
          try
          {
            // The value is read as text and parsed: 0 means Disabled, 1 means Protected and opens
            // the login dialog, 2 means Enabled and checks the switch. Any other number keeps the
            // old state but still redraws, and a parse failure is swallowed without a redraw.
            int val = Int32.Parse(BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue("PasswordState"));
            if (val == 0)
            {
              passwordState = EPasswordState.Disabled;
            }
            else if (val == 1)
            {
              passwordState = EPasswordState.Protected;
              Login();
            }
            else if (val == 2)
            {
              // The state is set before the switch is checked, so the CheckedChange handler takes
              // no action.
              passwordState = EPasswordState.Enabled;
              passwordProtectionSwitch.Checked = true;
            }
            RedrawView();
          }
          catch
          {
          }
        });
      }
    }

    /// <summary>
    /// Runs when the login dialog is cancelled, and closes the activity without disconnecting only
    /// while isLoginDialog is set.
    /// </summary>
    public void OnCancel(IDialogInterface dialog)
    {
      dialog.Cancel();
      dialog.Dispose();
      if (isLoginDialog)
      {
        doDisconnect = false;
        Finish();
      }
    }
  }
}
