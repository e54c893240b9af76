/*
 * Walks the user through restoring a saved configuration onto the connected device in stages,
 * which RedrawView shows according to the state field: load a file, confirm the transfer, then see
 * a success or failure panel. OnCreate builds the views with the load button disabled and, after a
 * short delay, checks storage permissions. The button is enabled either right away or once
 * OnRequestPermissionsResult reports both permissions granted. LoadDeviceConfig picks a text file,
 * keeps its converted contents in deviceConfigAsJson and moves to Waiting. WriteValues
 * deserializes that text, checks device type and variant against the connected device, migrates it
 * and sends its saved entries to the device. The inherited doDisconnect flag is lowered while the
 * file picker or the permission prompt is in front and raised again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using AndroidHUD;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.Content.Resources;
using AndroidX.Core.Graphics;

using Newtonsoft.Json;

using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;

using Bririfen.Droid.Infrastructure;
using Bririfen.SharedLib.Entities;
using Bririfen.SharedLib.Enums;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;

using Xamarin.Essentials;

using static Android.Graphics.Color;

namespace Bririfen.Droid.Activities
{
    /// <summary>
    /// Orientation and screen size changes do not recreate the activity, so state and the loaded
    /// deviceConfigAsJson survive a rotation.
    /// </summary>
    [Activity(Theme = "@style/AppTheme.NoActionBar", NoHistory = false, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class WFRestoreConfigurationActivity : WFDeviceConnectedActivityBase, IDialogInterfaceOnCancelListener
    {
        #region Private Fields

        private const int OPEN_DOCUMENT_ACTIVITY_RESULT = 102;
        private const int REQUEST_EXTERNAL_STORAGE_PERMISSION_RESULT = 43;

        private LinearLayout initialContainer;
        private TextView infoText;
        private AppCompatButton loadButton;

        private LinearLayout transferContainer;
        private TextView transferText;
        private AppCompatButton transferButton;

        private RelativeLayout okContainer;
        TextView okText;

        private RelativeLayout nokContainer;
        TextView nokText;

        private AndroidX.AppCompat.Widget.Toolbar toolbar;

        /// <summary>
        /// Current stage of the restore; RedrawView reads it to choose the visible containers, and
        /// every assignment to it happens inside a RunOnUiThread callback.
        /// </summary>
        private ERestoreDeviceConfigState state;
        /// <summary>
        /// Text of the picked file; set only by LoadDeviceConfig and read only by WriteValues, and
        /// it stays null until a file with data has been loaded.
        /// </summary>
        private string deviceConfigAsJson;

        #endregion

        #region Override Functions

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);

            DeviceDisplay.KeepScreenOn = true;

            SetContentView(Resource.Layout.activity_wfrestoreconfiguration);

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
            string title = ToolbarTitleFormatter.Format(LocalizedString.GetString("SettingRestoreDeviceConfig"));
            SupportActionBar.TitleFormatted = ToolbarTitleFormatter.HtmlFormat(title);

            // white chevron for adaptive navigation
            Drawable drawable = ResourcesCompat.GetDrawable(Resources, Resource.Drawable.ic_material_arrow_back, null);
            drawable.SetColorFilter(BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Color.ParseColor("#FFFFFF"), BlendModeCompat.SrcAtop));
            SupportActionBar.SetHomeAsUpIndicator(drawable);


            // These header views are not declared in this class, so they come from
            // WFDeviceConnectedActivityBase; only the name and the two labels get text here.
            deviceIcon = FindViewById<ImageView>(Resource.Id.deviceIcon);
            deviceName = FindViewById<TextView>(Resource.Id.deviceName);
            deviceName.Text = BTLEDeviceService.CurrentDevice.DisplayName;
            deviceStatusLabel = FindViewById<TextView>(Resource.Id.deviceStatusLabel);
            deviceStatusLabel.Text = LocalizedString.GetString("Device") + ":";
            deviceStatus = FindViewById<TextView>(Resource.Id.deviceStatus);
            statusStatusLabel = FindViewById<TextView>(Resource.Id.statusStatusLabel);
            statusStatusLabel.Text = LocalizedString.GetString("State") + ":";
            statusStatus = FindViewById<TextView>(Resource.Id.statusStatus);



            initialContainer = FindViewById<LinearLayout>(Resource.Id.step_initial_container);
            infoText = FindViewById<TextView>(Resource.Id.step_initial_text);
            infoText.Text = LocalizedString.GetString("RestoreDeviceConfigIntro");
            infoText.SetTextColor(Color.ParseColor("#0D0D0D"));
            loadButton = FindViewById<AppCompatButton>(Resource.Id.step_initial_button1);
            loadButton.Gravity = Android.Views.GravityFlags.Center;
            loadButton.Text = LocalizedString.GetString("RestoreDeviceConfigLoadFile");
            loadButton.SetTextColor(Color.ParseColor("#FFFFFF"));
            loadButton.SetBackgroundResource(Resource.Drawable.button_inactive);
            loadButton.SetTextSize(Android.Util.ComplexUnitType.Sp, buttonFontSize);
            loadButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
            // Minimum, min, exact and max height are all set to buttonHeight, so the button keeps
            // one fixed height whatever its text.
            loadButton.SetMinimumHeight(buttonHeight);
            loadButton.SetMinHeight(buttonHeight);
            loadButton.SetHeight(buttonHeight);
            loadButton.SetMaxHeight(buttonHeight);
            // Starts disabled and half transparent; it is enabled only by the delayed permission
            // check at the end of OnCreate or by a granted OnRequestPermissionsResult.
            loadButton.Enabled = false;
            loadButton.Alpha = 0.5f;
            loadButton.Click += (sender, e) =>
            {
                LoadDeviceConfig();
            };


            transferContainer = FindViewById<LinearLayout>(Resource.Id.step1_container);
            transferText = FindViewById<TextView>(Resource.Id.step1_text);
            transferText.Text = LocalizedString.GetString("RestoreDeviceConfigSelectedFile");
            transferText.SetTextColor(Color.ParseColor("#0D0D0D"));
            transferButton = FindViewById<AppCompatButton>(Resource.Id.step1_button1);
            transferButton.Gravity = Android.Views.GravityFlags.Center;
            transferButton.Text = LocalizedString.GetString("RestoreDeviceConfigGo");
            transferButton.SetTextColor(Color.ParseColor("#FFFFFF"));
            // Styled as idle from the start, because its container is only visible in Waiting,
            // after a file has been loaded.
            transferButton.SetBackgroundResource(Resource.Drawable.button_idle);
            transferButton.SetTextSize(Android.Util.ComplexUnitType.Sp, buttonFontSize);
            transferButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
            transferButton.SetMinimumHeight(buttonHeight);
            transferButton.SetMinHeight(buttonHeight);
            transferButton.SetHeight(buttonHeight);
            transferButton.SetMaxHeight(buttonHeight);
            transferButton.Click += (sender, e) =>
            {
                WriteValues();
            };


            okContainer = FindViewById<RelativeLayout>(Resource.Id.ok_container);
            okText = FindViewById<TextView>(Resource.Id.ok_text);
            okText.Text = LocalizedString.GetString("RestoreDeviceConfigOK");
            okText.SetTextColor(Color.ParseColor("#0D0D0D"));


            nokContainer = FindViewById<RelativeLayout>(Resource.Id.nok_container);
            nokText = FindViewById<TextView>(Resource.Id.nok_text);
            nokText.Text = LocalizedString.GetString("RestoreDeviceConfigNOK");
            nokText.SetTextColor(Color.ParseColor("#0D0D0D"));

            // Shows the containers for the initial value of state before any file has been chosen.
            RedrawView();

            // Simple workaround: if directly called, permission hangs in dialog.
            Task.Factory.StartNew(async () => {
                // The 50 ms wait runs off the UI thread; the check is marshalled back because it
                // may show a dialog and changes the button.
                await Task.Delay(50);
                this.RunOnUiThread(() =>
                {
                    if (CheckPermissions())
                    {
                        loadButton.Enabled = true;
                        loadButton.Alpha = 1.0f;
                        loadButton.SetBackgroundResource(Resource.Drawable.button_idle);
                    }
                });
            });
        }

        /// <summary>
        /// doDisconnect is raised again for every request code, undoing the lowering done when the
        /// user confirmed the explanation dialog. Success needs exactly two results, both granted,
        /// matching the read and write permissions requested in CheckPermissions in that order. Any
        /// other outcome leaves the load button disabled and shows a declined toast. Other request
        /// codes go to the base implementation.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            doDisconnect = true;
            if (requestCode == REQUEST_EXTERNAL_STORAGE_PERMISSION_RESULT)
            {
                if (grantResults.Length == 2 && grantResults[0] == Permission.Granted && grantResults[1] == Permission.Granted)
                {
                    Toaster.ShowToast(LocalizedString.GetString("AndroidRightsGranted"));
                    loadButton.Enabled = true;
                    loadButton.Alpha = 1.0f;
                    loadButton.SetBackgroundResource(Resource.Drawable.button_idle);
                }
                else
                {
                    Toaster.ShowToast(LocalizedString.GetString("AndroidRightsStorageDeclined"), true);
                }

                return;
            }
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Hides all four containers first and then shows those for the current state, so each call
        /// fully replaces the previous layout. Waiting keeps the initial container visible above
        /// the transfer step, so another file can still be chosen. A state matching none of the
        /// four cases leaves everything hidden.
        /// </summary>
        private void RedrawView()
        {
            initialContainer.Visibility = ViewStates.Gone;
            transferContainer.Visibility = ViewStates.Gone;
            okContainer.Visibility = ViewStates.Gone;
            nokContainer.Visibility = ViewStates.Gone;

            if (state == ERestoreDeviceConfigState.Initial)
            {
                initialContainer.Visibility = ViewStates.Visible;
            }
            if (state == ERestoreDeviceConfigState.Waiting)
            {
                initialContainer.Visibility = ViewStates.Visible;
                transferContainer.Visibility = ViewStates.Visible;
            }
            if (state == ERestoreDeviceConfigState.Result_OK)
            {
                okContainer.Visibility = ViewStates.Visible;
            }
            if (state == ERestoreDeviceConfigState.Result_NOK)
            {
                nokContainer.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Returns true only when read and write external storage are both already granted.
        /// Otherwise it shows an explanation dialog and returns false at once. The outcome of the
        /// system prompt arrives later through OnRequestPermissionsResult with
        /// REQUEST_EXTERNAL_STORAGE_PERMISSION_RESULT.
        /// </summary>
        private bool CheckPermissions()
        {
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.ReadExternalStorage) != Permission.Granted
                || ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.WriteExternalStorage) != Permission.Granted)
            {
                string[] requiredPermissions = { Android.Manifest.Permission.ReadExternalStorage, Android.Manifest.Permission.WriteExternalStorage, };

                var alertDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
                alertDialog.SetTitle("Bririfen");
                alertDialog.SetMessage(LocalizedString.GetString("AndroidRightsExplanationStorage"));
                // Dismissing the dialog without a button goes to this activity's OnCancel.
                alertDialog.SetOnCancelListener(this);
                alertDialog.SetPositiveButton(LocalizedString.GetString("OK"), (object senderAlert, DialogClickEventArgs args) =>
                {
                    // Lowered before the system permission prompt appears;
                    // OnRequestPermissionsResult sets it back to true.
                    doDisconnect = false;

                    alertDialog.Dispose();
                    RequestPermissions(requiredPermissions, REQUEST_EXTERNAL_STORAGE_PERMISSION_RESULT);
                });
                alertDialog.SetNegativeButton(LocalizedString.GetString("Cancel"), (object senderAlert, DialogClickEventArgs args) =>
                {
                    alertDialog.Dispose();
                    // Declining never calls RequestPermissions, so the load button stays disabled
                    // for this activity instance.
                    Toaster.ShowToast(LocalizedString.GetString("AndroidRightsStorageDeclined"), true);
                });
                alertDialog.Show();

                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the file picker limited to the text/plain MIME type. Only a non-null pick with a
        /// non-null byte array counts as loaded. A cancelled pick, which gives null, returns the
        /// screen to Initial with a load-error toast. An exception from the picker or the
        /// conversion shows the same toast but leaves state and the view unchanged.
        /// </summary>
        private async void LoadDeviceConfig()
        {
            bool result = false;
            try
            {
                // Lowered only for the time the picker is in the foreground, then raised as soon
                // as it returns.
                doDisconnect = false;
                FileData fileData = await CrossFilePicker.Current.PickFile(new string[] { "text/plain" });
                doDisconnect = true;

                if (fileData != null)
                {
                    if (fileData.DataArray != null)
                    {
                        result = true;
                        transferText.Text = LocalizedString.GetString("RestoreDeviceConfigSelectedFile") + ": " + fileData.FileName;
                        // The bytes go through StringConverter.Base64DecodeFromByteArray, and the
                        // returned string is what WriteValues later deserializes as a
                        // DeviceConfig.
                        deviceConfigAsJson = StringConverter.Base64DecodeFromByteArray(fileData.DataArray);
                    }
                }

                this.RunOnUiThread(() =>
                {
                    if (result)
                    {
                        state = ERestoreDeviceConfigState.Waiting;
                    }
                    else
                    {
                        Toaster.ShowToast(LocalizedString.GetString("RestoreDeviceConfigLoadError"), true);
                        state = ERestoreDeviceConfigState.Initial;
                    }
                    RedrawView();
                });
            }
            catch
            {
                Toaster.ShowToast(LocalizedString.GetString("RestoreDeviceConfigLoadError"), true);
            }
        }

        /// <summary>
        /// Shows a blocking HUD, then sets result to true only when RestoreDeviceConfigAsync
        /// returns true. A parse error, a null field, a type or variant mismatch, a thrown write or
        /// a false return all leave result false and end in Result_NOK.
        /// </summary>
        private async void WriteValues()
        {
            AndHUD.Shared.Show(this, LocalizedString.GetString("RestoreDeviceConfigRestoring"), -1, MaskType.Black);

            bool result = false;
            try
            {
                // Convert to DeviceConfig and to List<WFGATTSavedConfig>
                DeviceConfig deviceConfig = JsonConvert.DeserializeObject<DeviceConfig>(deviceConfigAsJson);

                bool ok = true;
                // Types are compared case-insensitively through ToLower. Both checks always run,
                // so a file wrong in both type and variant shows two toasts.
                if (deviceConfig.DeviceType.ToLower() != BTLEDeviceService.CurrentDeviceConfig.Device.DeviceType.ToLower())
                {
                    ok = false;
                    Toaster.ShowToast(LocalizedString.GetString("RestoreDeviceConfigInvalidDeviceType"), true);
                }
                if (((BTLEDeviceService.CurrentDeviceConfig.IsBus ? "I" : "A")).ToLower() != deviceConfig.DeviceVariant.ToLower())
                {
                    ok = false;
                    Toaster.ShowToast(LocalizedString.GetString("RestoreDeviceConfigInvalidDeviceVariant"), true);
                }

                // Migration runs only after both checks pass. Config holds the saved entries as a
                // nested JSON string, so it is deserialized a second time into the list that
                // RestoreDeviceConfigAsync writes to the device.
                if (ok)
                {
                    // Check version / migration
                    deviceConfig = DeviceConfigMigrator.Migrate(deviceConfig);

                    // Write parameters
                    result = await BTLEDeviceService.CurrentDeviceConfig.RestoreDeviceConfigAsync(JsonConvert.DeserializeObject<List<WFGATTSavedConfig>>(deviceConfig.Config));
                }
            }
            catch
            {
                Toaster.ShowToast(LocalizedString.GetString("RestoreDeviceConfigRestoreError"), true);
            }

            // Runs whether or not the write threw, so the HUD is always dismissed and a final OK
            // or NOK panel is always shown.
            this.RunOnUiThread(() =>
            {
                AndHUD.Shared.Dismiss(this);
                if (result)
                {
                    state = ERestoreDeviceConfigState.Result_OK;
                }
                else
                {
                    state = ERestoreDeviceConfigState.Result_NOK;
                }
                RedrawView();
            });
        }

        #endregion

        #region IDialogInterfaceOnCancelListener

        /// <summary>
        /// Called when the explanation dialog is dismissed without a button, for example by Back.
        /// No permission request follows, so the load button stays disabled.
        /// </summary>
        public void OnCancel(IDialogInterface dialog)
        {
            dialog.Cancel();
            dialog.Dispose();
        }

        #endregion
    }
}
