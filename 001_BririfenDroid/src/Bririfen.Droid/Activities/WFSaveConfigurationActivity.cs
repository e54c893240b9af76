/*
 * Lets the user read the current device's configuration, serialize it under a chosen name, and
 * write it Base64-encoded to a document chosen in the system's create-document screen. The user
 * can then share a temporary copy of the same data. A single state field decides which containers
 * RedrawView shows. ReadValues, SaveConfig and OnActivityResult each set that field and then call
 * RedrawView. The read button stays disabled until both storage permissions are granted, either at
 * startup through CheckPermissions or later in OnRequestPermissionsResult. doDisconnect is set
 * false before control passes to the permission request, document picker or share sheet, and set
 * true again when their results come back.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidHUD;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.Core.Graphics;
using Bririfen.Droid.Infrastructure;
using Bririfen.SharedLib.Enums;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Services;
using Xamarin.Essentials;
using Environment = System.Environment;

namespace Bririfen.Droid.Activities
{
    /// <summary>
    /// Because screen size and orientation changes are declared as handled here, Android does not
    /// recreate the activity on rotation. State, the chosen name and deviceConfigAsJson therefore
    /// survive the rotation.
    /// </summary>
    [Activity(Theme = "@style/AppTheme.NoActionBar", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, NoHistory = false)]
    public class WFSaveConfigurationActivity : WFDeviceConnectedActivityBase, IDialogInterfaceOnCancelListener
    {
        /// <summary>
        /// Request code that OnActivityResult matches to recognise the create-document picker's
        /// answer.
        /// </summary>
        const int CREATE_DOCUMENT_ACTIVITY_RESULT = 101;

        /// <summary>
        /// Request codes that OnRequestPermissionsResult matches. Any other code is passed on to
        /// the base class.
        /// </summary>
        private const int REQUEST_SHARE_PERMISSION_RESULT = 42;
        private const int REQUEST_EXTERNAL_STORAGE_PERMISSION_RESULT = 43;

        private AndroidX.AppCompat.Widget.AppCompatButton readButton;

        private RelativeLayout okContainer;
        private TextView okText;

        private RelativeLayout okSavedContainer;
        private TextView okSavedText;

        private LinearLayout okSaveContainer;
        private TextView configNameText;
        private EditText configNameEdit;
        private AndroidX.AppCompat.Widget.AppCompatButton saveButton;

        private RelativeLayout nokContainer;
        private TextView nokText;

        private RelativeLayout nokSavedContainer;
        private TextView nokSavedText;

        private AndroidX.AppCompat.Widget.AppCompatButton shareButton;

        private AndroidX.AppCompat.Widget.Toolbar toolbar;

        /// <summary>
        /// Starts at the enum's default value. Only ReadValues, SaveConfig and OnActivityResult
        /// change it, and RedrawView turns it into visible containers.
        /// </summary>
        private ESaveDeviceConfigState state;

        /// <summary>
        /// Path of the temporary copy written by Share, which OnResume deletes after returning from
        /// the share sheet.
        /// </summary>
        private string shareFileFullPathName;
        private bool returnedFromSharing;
        /// <summary>
        /// Serialized configuration produced by SaveConfig. OnActivityResult and Share both
        /// Base64-encode this same string, so it must be set before either runs.
        /// </summary>
        private string deviceConfigAsJson;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Xamarin.Essentials needs this initialisation with the activity before DeviceDisplay
            // and Share are used below.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            DeviceDisplay.KeepScreenOn = true;

            SetContentView(Resource.Layout.activity_save_configuration);

            toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(true);
            toolbar.SetBackgroundColor(Android.Graphics.Color.ParseColor("#0D0D0D"));
            toolbar.SetTitleTextColor(Android.Graphics.Color.ParseColor("#FFFFFF"));
            // The plain title is cleared so that only the HTML-formatted title set next is shown.
            toolbar.Title = null;
            string title = ToolbarTitleFormatter.Format(LocalizedString.GetString("SettingSaveDeviceConfig"));
            SupportActionBar.TitleFormatted = ToolbarTitleFormatter.HtmlFormat(title);

            var drawable = AndroidX.Core.Content.Resources.ResourcesCompat.GetDrawable(Resources, Resource.Drawable.baseline_arrow_back_24, null);
            // Tints the back-arrow drawable with the given colour using SrcAtop, so it matches the
            // toolbar title text.
            drawable.SetColorFilter(AndroidX.Core.Graphics.BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Android.Graphics.Color.ParseColor("#FFFFFF"), AndroidX.Core.Graphics.BlendModeCompat.SrcAtop));
            SupportActionBar.SetHomeAsUpIndicator(drawable);

            deviceIcon = FindViewById<ImageView>(Resource.Id.deviceimage);
            deviceName = FindViewById<TextView>(Resource.Id.devicename);
            // Reads BTLEDeviceService.CurrentDevice directly, so a current device must already be
            // set when this activity starts.
            deviceName.Text = BTLEDeviceService.CurrentDevice.DisplayName;
            deviceStatusLabel = FindViewById<TextView>(Resource.Id.device_status_label);
            deviceStatusLabel.Text = $"{LocalizedString.GetString("Device")}:";
            deviceStatus = FindViewById<TextView>(Resource.Id.device_status);
            statusStatusLabel = FindViewById<TextView>(Resource.Id.statusstatus_label);
            statusStatusLabel.Text = $"{LocalizedString.GetString("State")}:";
            statusStatus = FindViewById<TextView>(Resource.Id.statusstatus);

            readButton = FindViewById<AndroidX.AppCompat.Widget.AppCompatButton>(Resource.Id.read_button);
            readButton.Gravity = GravityFlags.Center;
            readButton.Text = LocalizedString.GetString("SaveDeviceConfigRead");
            readButton.SetTextColor(Android.Graphics.Color.ParseColor("#FFFFFF"));
            readButton.SetBackgroundResource(Resource.Drawable.btn_pressed);
            readButton.SetTextSize(ComplexUnitType.Dip, buttonFontSize);
            readButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
            readButton.SetMinimumHeight(buttonHeight);
            readButton.SetMinHeight(buttonHeight);
            readButton.SetHeight(buttonHeight);
            readButton.SetMaxHeight(buttonHeight);
            // The read button starts disabled and half transparent. Only a confirmed storage
            // permission, found at startup or granted later, enables it.
            readButton.Enabled = false;
            readButton.Alpha = 0.5f;
            readButton.Click += (object sender, EventArgs e) =>
            {
                ReadValues();
            };


            okSaveContainer = FindViewById<LinearLayout>(Resource.Id.oksave_container);

            configNameText = FindViewById<TextView>(Resource.Id.config_name_label);
            configNameText.Text = LocalizedString.GetString("SaveDeviceConfigSaveAs");
            configNameText.SetTextColor(Android.Graphics.Color.ParseColor("#0D0D0D"));

            configNameEdit = FindViewById<EditText>(Resource.Id.config_name_edit);
            configNameEdit.Hint = string.Empty;
            // Save is enabled only while the name holds a non-whitespace character. For example, "
            // " disables it and "a" enables it. The handler uses saveButton, which is assigned
            // further down; this works because no text change fires before OnCreate finishes.
            configNameEdit.TextChanged += (object sender, TextChangedEventArgs e) =>
            {
                if (string.IsNullOrWhiteSpace(configNameEdit.Text))
                {
                    saveButton.Enabled = false;
                    saveButton.Alpha = 0.5f;
                    saveButton.SetBackgroundResource(Resource.Drawable.btn_pressed);
                }
                else
                {
                    saveButton.Enabled = true;
                    saveButton.Alpha = 1.0f;
                    saveButton.SetBackgroundResource(Resource.Drawable.btn_default);
                }
            };

            saveButton = FindViewById<AndroidX.AppCompat.Widget.AppCompatButton>(Resource.Id.save_button);
            saveButton.Gravity = GravityFlags.Center;
            saveButton.Text = LocalizedString.GetString("SaveDeviceConfigSave");
            saveButton.SetTextColor(Android.Graphics.Color.ParseColor("#FFFFFF"));
            saveButton.SetBackgroundResource(Resource.Drawable.btn_pressed);
            saveButton.SetTextSize(ComplexUnitType.Dip, buttonFontSize);
            saveButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
            saveButton.SetMinimumHeight(buttonHeight);
            saveButton.SetMinHeight(buttonHeight);
            saveButton.SetHeight(buttonHeight);
            saveButton.SetMaxHeight(buttonHeight);
            // Save starts disabled because the name field starts empty.
            saveButton.Enabled = false;
            saveButton.Click += (object sender, EventArgs e) =>
            {
                SaveConfig();
            };


            okContainer = FindViewById<RelativeLayout>(Resource.Id.ok_container);
            okText = FindViewById<TextView>(Resource.Id.ok_text);
            okText.Text = LocalizedString.GetString("SaveDeviceConfigValuesRead");
            okText.SetTextColor(Android.Graphics.Color.ParseColor("#0D0D0D"));


            nokContainer = FindViewById<RelativeLayout>(Resource.Id.nok_container);
            nokText = FindViewById<TextView>(Resource.Id.nok_text);
            nokText.Text = LocalizedString.GetString("SaveDeviceConfigReadError");
            nokText.SetTextColor(Android.Graphics.Color.ParseColor("#0D0D0D"));

            okSavedContainer = FindViewById<RelativeLayout>(Resource.Id.oksaved_container);
            okSavedText = FindViewById<TextView>(Resource.Id.oksaved_text);
            okSavedText.Text = LocalizedString.GetString("SaveDeviceConfigOK");
            okSavedText.SetTextColor(Android.Graphics.Color.ParseColor("#0D0D0D"));

            nokSavedContainer = FindViewById<RelativeLayout>(Resource.Id.noksaved_container);
            nokSavedText = FindViewById<TextView>(Resource.Id.noksaved_text);
            nokSavedText.Text = LocalizedString.GetString("SaveDeviceConfigNOK");
            nokSavedText.SetTextColor(Android.Graphics.Color.ParseColor("#0D0D0D"));

            shareButton = FindViewById<AndroidX.AppCompat.Widget.AppCompatButton>(Resource.Id.share_button);
            shareButton.Gravity = GravityFlags.Center;
            shareButton.Text = LocalizedString.GetString("SaveDeviceConfigShare");
            shareButton.SetTextColor(Android.Graphics.Color.ParseColor("#FFFFFF"));
            // The share button gets the enabled background at once, because RedrawView shows it
            // only after a successful save.
            shareButton.SetBackgroundResource(Resource.Drawable.btn_default);
            shareButton.SetTextSize(ComplexUnitType.Dip, buttonFontSize);
            shareButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
            shareButton.SetMinimumHeight(buttonHeight);
            shareButton.SetMinHeight(buttonHeight);
            shareButton.SetHeight(buttonHeight);
            shareButton.SetMaxHeight(buttonHeight);
            shareButton.Click += (object sender, EventArgs e) =>
            {
                Share();
            };

            // Applies the initial state so that only the containers for that state are visible.
            RedrawView();

            // The permission check runs after a 50 ms delay and is marshalled to the UI thread,
            // because it may show a dialog and it touches the read button.
            Task.Factory.StartNew(async () =>
            {
                await Task.Delay(50);
                RunOnUiThread(() =>
                {
                    if (CheckPermissions())
                    {
                        readButton.Enabled = true;
                        readButton.Alpha = 1.0f;
                        readButton.SetBackgroundResource(Resource.Drawable.btn_default);
                    }
                });
            });
        }

        protected override void OnResume()
        {
            base.OnResume();

            // After the share sheet hands control back, the temporary copy is deleted. Any
            // exception, such as the file already being gone, is swallowed so that resuming cannot
            // fail.
            if (returnedFromSharing)
            {
                doDisconnect = true;
                try
                {
                    System.IO.File.Delete(shareFileFullPathName);
                }
                catch
                {
                }
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            // doDisconnect is set back to true for every request code, before the code is checked.
            doDisconnect = true;
            if (requestCode == REQUEST_SHARE_PERMISSION_RESULT)
            {
                // Both permissions requested in CheckPermissions must be granted. For example,
                // {Granted, Denied} or an empty array counts as declined.
                if (grantResults.Length == 2 && grantResults[0] == Permission.Granted && grantResults[1] == Permission.Granted)
                {
                    Toaster.ShowToast(LocalizedString.GetString("AndroidRightsGranted"));
                }
                else
                {
                    Toaster.ShowToast(LocalizedString.GetString("AndroidRightsShareDeclined"), true);
                }
            }
            else if (requestCode == REQUEST_EXTERNAL_STORAGE_PERMISSION_RESULT)
            {
                if (grantResults.Length == 2 && grantResults[0] == Permission.Granted && grantResults[1] == Permission.Granted)
                {
                    Toaster.ShowToast(LocalizedString.GetString("AndroidRightsGranted"));

                    // Granting storage access here is the later path that enables reading, for
                    // when the startup check returned false.
                    readButton.Enabled = true;
                    readButton.Alpha = 1.0f;
                    readButton.SetBackgroundResource(Resource.Drawable.btn_default);
                }
                else
                {
                    Toaster.ShowToast(LocalizedString.GetString("AndroidRightsStorageDeclined"), true);
                }
            }
            else
            {
                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }
        }

        /// <summary>
        /// Declared async void because it overrides a void callback. The file write runs inside
        /// Task.Run so it stays off the UI thread.
        /// </summary>
        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
  
            doDisconnect = true;
            if (requestCode == CREATE_DOCUMENT_ACTIVITY_RESULT)
            {
                if (resultCode == Result.Ok)
                {
                    await Task.Run(() =>
                    {
                        bool result = true;
                        try
                        {
                            // The file holds the Base64 encoding of the JSON, not the JSON text
                            // itself. Share writes the same encoding.
                            byte[] configurationData = StringConverter.Base64EncodeAsByteArray(deviceConfigAsJson);
                            // Opens the URI the picker returned in write mode. The using blocks
                            // close the stream and the descriptor even if Write throws.
                            using (var pfd = ContentResolver.OpenFileDescriptor(data.Data, "w"))
                            {
                                using (var fileOutputStream = new Java.IO.FileOutputStream(pfd.FileDescriptor))
                                {
                                    fileOutputStream.Write(configurationData);
                                }
                            }
                        }
                        catch
                        {
                            // Any failure while encoding, opening or writing ends in the
                            // SaveConfigFileError state rather than an exception.
                            result = false;
                        }

                        // Switches back to the UI thread, because the state change is followed by
                        // view updates.
                        RunOnUiThread(() =>
                        {
                            if (result)
                            {
                                state = ESaveDeviceConfigState.ConfigFileSaved;
                            }
                            else
                            {
                                state = ESaveDeviceConfigState.SaveConfigFileError;
                            }
                            RedrawView();
                        });

                    });
                }
                else
                {
                    // A cancelled picker, or any result other than Ok, is shown as a save error.
                    RunOnUiThread(() =>
                    {
                        state = ESaveDeviceConfigState.SaveConfigFileError;
                        RedrawView();
                    });
                }
            }
        }

        /// <summary>
        /// Hides every state-dependent view first, then shows only those for the current state. For
        /// example, ConfigFileSaved shows okContainer, okSavedContainer and shareButton.
        /// ValuesReadAndSavable shows okContainer and okSaveContainer. ValuesReadNotSavable shows
        /// okContainer alone.
        /// </summary>
        private void RedrawView()
        {
            readButton.Visibility = Android.Views.ViewStates.Gone;
            okContainer.Visibility = Android.Views.ViewStates.Gone;
            okSavedContainer.Visibility = Android.Views.ViewStates.Gone;
            okSaveContainer.Visibility = Android.Views.ViewStates.Gone;
            nokContainer.Visibility = Android.Views.ViewStates.Gone;
            nokSavedContainer.Visibility = Android.Views.ViewStates.Gone;
            shareButton.Visibility = Android.Views.ViewStates.Gone;

            if (state == ESaveDeviceConfigState.NotRead)
            {
                readButton.Visibility = Android.Views.ViewStates.Visible;
            }

            if (state == ESaveDeviceConfigState.ValuesReadAndSavable || state == ESaveDeviceConfigState.ValuesReadNotSavable || state == ESaveDeviceConfigState.ConfigFileSaved || state == ESaveDeviceConfigState.SaveConfigFileError)
            {
                okContainer.Visibility = Android.Views.ViewStates.Visible;
                if (state == ESaveDeviceConfigState.ValuesReadAndSavable)
                {
                    okSaveContainer.Visibility = Android.Views.ViewStates.Visible;
                }
            }

            if (state == ESaveDeviceConfigState.ReadValuesError)
            {
                nokContainer.Visibility = Android.Views.ViewStates.Visible;
            }

            if (state == ESaveDeviceConfigState.ConfigFileSaved)
            {
                okSavedContainer.Visibility = Android.Views.ViewStates.Visible;
                shareButton.Visibility = Android.Views.ViewStates.Visible;
            }

            if (state == ESaveDeviceConfigState.SaveConfigFileError)
            {
                nokSavedContainer.Visibility = Android.Views.ViewStates.Visible;
            }
        }

        /// <summary>
        /// Returns true only when both storage permissions are already granted. Otherwise it shows
        /// an explanation dialog and returns false, and enabling the read button is left to
        /// OnRequestPermissionsResult.
        /// </summary>
        private bool CheckPermissions()
        {
            if (ContextCompat.CheckSelfPermission(this, Manifest.Permission.ReadExternalStorage) != Android.Content.PM.Permission.Granted ||
                ContextCompat.CheckSelfPermission(this, Manifest.Permission.WriteExternalStorage) != Android.Content.PM.Permission.Granted)
            {
                string[] requiredPermissions = { Manifest.Permission.ReadExternalStorage, Manifest.Permission.WriteExternalStorage };

                AndroidX.AppCompat.App.AlertDialog.Builder alertDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
                alertDialog.SetTitle("Bririfen");
                alertDialog.SetMessage(LocalizedString.GetString("AndroidRightsExplanationStorage"));
                // Dismissing the dialog with back or an outside tap goes to OnCancel. That path
                // shows no toast and leaves the read button disabled.
                alertDialog.SetOnCancelListener(this);
                alertDialog.SetPositiveButton(LocalizedString.GetString("OK"), (senderAlert, args) =>
                {
                    // doDisconnect is cleared before the system permission prompt appears.
                    // OnRequestPermissionsResult sets it again.
                    doDisconnect = false;
                    alertDialog.Dispose();
                    RequestPermissions(requiredPermissions, REQUEST_EXTERNAL_STORAGE_PERMISSION_RESULT);
                });
                alertDialog.SetNegativeButton(LocalizedString.GetString("Cancel"), (senderAlert, args) =>
                {
                    alertDialog.Dispose();
                    // Choosing Cancel only shows a toast, so reading stays disabled until the
                    // activity is opened again.
                    Toaster.ShowToast(LocalizedString.GetString("AndroidRightsStorageDeclined"), true);
                });
                alertDialog.Show();
                return false;
            }

            return true;
        }

        private async void ReadValues()
        {
            AndHUD.Shared.Show(this, LocalizedString.GetString("SaveDeviceConfigReading"), -1, MaskType.Black, null, null, true);

            // The result is true when the device's current values were read. The UI update is
            // forced onto the UI thread because the continuation's thread is not guaranteed.
            bool currentConfigResult = await BTLEDeviceService.CurrentDeviceConfig.GetCurrentConfigValuesAsync();

            RunOnUiThread(() =>
            {
                AndHUD.Shared.Dismiss(this);

                if (currentConfigResult)
                {
                    state = ESaveDeviceConfigState.ValuesReadAndSavable;
                }
                else
                {
                    state = ESaveDeviceConfigState.ReadValuesError;
                }
                RedrawView();
            });
        }

        /// <summary>
        /// Serializes the configuration, then opens the system create-document picker. The actual
        /// write happens later in OnActivityResult.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                InputMethodManager inputManager = (InputMethodManager)GetSystemService(Context.InputMethodService);
                // CurrentFocus can be null when no view has focus. The surrounding catch keeps
                // that from stopping the save.
                inputManager.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
            }
            catch { }

            AndHUD.Shared.Show(this, LocalizedString.GetString("SaveDeviceConfigSaving"), -1, MaskType.Black, null, null, true);

            // The app's version name is passed into the serialized configuration.
            var packageInfo = PackageManager.GetPackageInfo(PackageName, 0);
            string appVersion = packageInfo.VersionName;

            // Passes the typed name, the device type in lower case, and "I" or "A" depending on
            // IsBus. The result is kept for the later write and share.
            deviceConfigAsJson = BTLEDeviceService.CurrentDeviceConfig.SaveDeviceConfig(configNameEdit.Text, BTLEDeviceService.CurrentDevice.DeviceType.ToLower(), BTLEDeviceService.CurrentDeviceConfig.IsBus ? "I" : "A", appVersion);

            AndHUD.Shared.Dismiss(this);

            doDisconnect = false;
            try
            {
                // Creates a Bririfen folder under the app-specific external files directory. Its
                // URI is offered to the picker as the starting location.
                DirectoryInfo dir = Directory.CreateDirectory(System.IO.Path.Combine(GetExternalFilesDir(null).AbsolutePath, "Bririfen"));

                Intent saveFile = new Intent();
                saveFile.SetAction(Intent.ActionCreateDocument);
                saveFile.AddCategory(Intent.CategoryOpenable);
                saveFile.PutExtra("android.content.extra.SHOW_ADVANCED", true);
                saveFile.SetType("text/plain");
                // Every ".txt" in the name is removed and a single one is appended. For example,
                // "pump.txt" stays "pump.txt", and "a.txt.b" becomes "a.b.txt".
                saveFile.PutExtra(Intent.ExtraTitle, configNameEdit.Text.Replace(".txt", "") + ".txt");
                var uri = new Uri(dir.FullName);
                saveFile.PutExtra(DocumentsContract.ExtraInitialUri, uri.AbsoluteUri);
                StartActivityForResult(saveFile, CREATE_DOCUMENT_ACTIVITY_RESULT);
            }
            catch
            {
                // If building or starting the picker intent fails, no result will arrive. So
                // doDisconnect is restored here and the save error is shown directly.
                doDisconnect = true;
                state = ESaveDeviceConfigState.SaveConfigFileError;
                RedrawView();
            }

        }

        /// <summary>
        /// Writes the encoded configuration to a file in the MyDocuments folder, using the same
        /// name rule as SaveConfig, then opens the share sheet. Any failure only shows an error
        /// toast.
        /// </summary>
        private async void Share()
        {
            try
            {
                doDisconnect = false;
                shareFileFullPathName = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), configNameEdit.Text.Replace(".txt", "") + ".txt");
                byte[] configurationData = StringConverter.Base64EncodeAsByteArray(deviceConfigAsJson);
                File.WriteAllBytes(shareFileFullPathName, configurationData);

                var request = new ShareFileRequest()
                {
                    Title = LocalizedString.GetString("ShareDeviceConfig"),
                    File = new ShareFile(shareFileFullPathName)
                };

                // Set before awaiting the share request, so that OnResume deletes the temporary
                // file when the user comes back.
                returnedFromSharing = true;
                await Xamarin.Essentials.Share.RequestAsync(request);
            }
            catch
            {
                Toaster.ShowToast(LocalizedString.GetString("ShareDeviceConfigError"), true);
            }
        }

        /// <summary>
        /// Called when the storage explanation dialog is cancelled. It cancels and disposes the
        /// dialog without requesting any permission.
        /// </summary>
        public void OnCancel(IDialogInterface dialog)
        {
            dialog.Cancel();
            dialog.Dispose();
        }
    }
}
