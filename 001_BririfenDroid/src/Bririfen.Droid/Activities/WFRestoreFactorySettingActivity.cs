/*
 * Lets the user reset the connected device to factory settings after a confirmation dialog.
 * OnCreate sets up the toolbar, the inherited device header and a single button. Pressing the
 * button opens the dialog, and only its OK button calls RestoreFactorySettingsAsync while a
 * blocking HUD is shown. A failure, whether a false result or an exception, ends with an error
 * toast; success dismisses the HUD with no further message.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Widget;

using AndroidHUD;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content.Resources;
using AndroidX.Core.Graphics;

using Bririfen.Droid.Infrastructure;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Services;

using Xamarin.Essentials;

using static Android.Graphics.Color;

namespace Bririfen.Droid.Activities
{
    /// <summary>
    /// Rotation and screen size changes do not recreate the activity, so a reset in progress keeps
    /// running against the same instance.
    /// </summary>
    [Activity(Theme = "@style/AppTheme.NoActionBar", NoHistory = false, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class WFRestoreFactorySettingActivity : WFDeviceConnectedActivityBase, IDialogInterfaceOnCancelListener
    {
        #region Private Fields

        private LinearLayout initialContainer;
        private AppCompatButton factorySettingButton;

        private AndroidX.AppCompat.Widget.Toolbar toolbar;

        #endregion

        #region Override Functions

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);

            DeviceDisplay.KeepScreenOn = true;

            SetContentView(Resource.Layout.activity_wfrestorefactory);

            toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(true);

            // Set Background Color
            toolbar.SetBackgroundColor(Color.ParseColor("#0D0D0D"));

            // Set Titel Color
            toolbar.SetTitleTextColor(Color.ParseColor("#FFFFFF"));
            toolbar.Title = null;
            string title = ToolbarTitleFormatter.Format(LocalizedString.GetString("FactorySettings"));
            SupportActionBar.TitleFormatted = ToolbarTitleFormatter.HtmlFormat(title);

            // white chevron for adaptive navigation
            Drawable drawable = ResourcesCompat.GetDrawable(Resources, Resource.Drawable.ic_material_arrow_back, null);
            drawable.SetColorFilter(BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Color.ParseColor("#FFFFFF"), BlendModeCompat.SrcAtop));
            SupportActionBar.SetHomeAsUpIndicator(drawable);

            // These header views are not declared in this class and come from the base activity;
            // only the name and the two labels get text here.
            deviceIcon = FindViewById<ImageView>(Resource.Id.deviceIcon);
            deviceName = FindViewById<TextView>(Resource.Id.deviceName);
            deviceName.Text = BTLEDeviceService.CurrentDevice.DisplayName;
            deviceStatusLabel = FindViewById<TextView>(Resource.Id.deviceStatusLabel);
            deviceStatusLabel.Text = LocalizedString.GetString("Device") + ":";
            deviceStatus = FindViewById<TextView>(Resource.Id.deviceStatus);

            statusStatusLabel = FindViewById<TextView>(Resource.Id.statusStatusLabel);
            statusStatusLabel.Text = LocalizedString.GetString("State") + ":";
            statusStatus = FindViewById<TextView>(Resource.Id.statusStatus);

            initialContainer = FindViewById<LinearLayout>(Resource.Id.initialContainer);
            factorySettingButton = FindViewById<AppCompatButton>(Resource.Id.factorysettingbutton);
            factorySettingButton.Gravity = Android.Views.GravityFlags.Center;
            factorySettingButton.Text = LocalizedString.GetString("FactorySettings");
            factorySettingButton.SetTextColor(Color.ParseColor("#FFFFFF"));
            factorySettingButton.SetBackgroundResource(Resource.Drawable.button_idle);
            factorySettingButton.SetTextSize(Android.Util.ComplexUnitType.Sp, buttonFontSize);
            factorySettingButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
            // All four height setters use buttonHeight, which pins the button to one fixed height.
            factorySettingButton.SetMinimumHeight(buttonHeight);
            factorySettingButton.SetMinHeight(buttonHeight);
            factorySettingButton.SetHeight(buttonHeight);
            factorySettingButton.SetMaxHeight(buttonHeight);
            factorySettingButton.Click += (sender, e) =>
            {
                RestoreFactorySettings();
            };
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Nothing is sent to the device until the user confirms. Cancel, and a dismissal handled
        /// by OnCancel, both leave the device untouched.
        /// </summary>
        private void RestoreFactorySettings()
        {
            var alertDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
            alertDialog.SetTitle("Bririfen");
            alertDialog.SetMessage(LocalizedString.GetString("FactorySettingsInfo"));
            alertDialog.SetOnCancelListener(this);
            // The handler is async, so the dialog callback returns at once while the reset is
            // awaited behind the HUD.
            alertDialog.SetPositiveButton(LocalizedString.GetString("OK"), async (object senderAlert, DialogClickEventArgs args) =>
            {
                alertDialog.Dispose();

                // Write the value to device
                AndHUD.Shared.Show(this, LocalizedString.GetString("FactorySettings"), -1, MaskType.Black);

                var result = false;
                // Exceptions are swallowed, leaving result false, so a thrown reset is reported
                // the same way as a false return.
                try
                {
                    result = await BTLEDeviceService.CurrentDeviceConfig.RestoreFactorySettingsAsync();
                }
                catch
                {
                }

                // The HUD is dismissed on every path; only a failure adds a toast.
                this.RunOnUiThread(() =>
                {
                    AndHUD.Shared.Dismiss(this);
                    if (!result)
                    {
                        Toaster.ShowToast(LocalizedString.GetString("SettingsSavedNOK"), true);
                    }
                });
            });
            alertDialog.SetNegativeButton(LocalizedString.GetString("Cancel"), (object senderAlert, DialogClickEventArgs args) =>
            {
                alertDialog.Dispose();
            });
            alertDialog.Show();
        }

        #endregion

        #region IDialogInterfaceOnCancelListener

        /// <summary>
        /// Handles a dismissal without a button press by cancelling and disposing the dialog, so no
        /// reset is started.
        /// </summary>
        public void OnCancel(IDialogInterface dialog)
        {
            dialog.Cancel();
            dialog.Dispose();
        }

        #endregion
    }
}
