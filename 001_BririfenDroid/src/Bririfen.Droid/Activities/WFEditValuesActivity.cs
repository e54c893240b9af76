/*
 * Lets the user change one value on the connected device, chosen by the "gattUuid" intent extra.
 * OnCreate builds the toolbar and views, then SetViewForGATT looks up that definition and picks
 * the input mode: a spinner when PossibleValues is non-empty, free text otherwise. It also shows
 * or hides the dependency warning, the min/max block and the description. The save button calls
 * SaveValue, which builds a string from the spinner position or from parsed, rounded and checked
 * text, and writes it with WriteValueAsync behind a progress HUD. currentSpinnerPosition is the
 * state shared by SetViewForGATT, spinner_ItemSelected and SaveValue.
 */
using System;
using System.Linq;
using Android.App;
using Android.OS;
using AndroidX.AppCompat.App;
using Android.Widget;
using Android.Content.PM;
using Android.Content.Res;
using AndroidX.AppCompat.Widget;
using Android.Util;
using Android.Views.InputMethods;
using Android.Views;
using Bririfen.SharedLib.Infrastructure;
using Android.Graphics;
using Bririfen.Droid.Adapters;
using Bririfen.Droid.Infrastructure;
using Bririfen.SharedLib.Services;
using Bririfen.SharedLib.Models;
using AndroidX.Core.Content;
using AndroidX.Core.Graphics;

namespace Bririfen.Droid.Activities
{
    /// <summary>
    /// Orientation and ScreenSize are handled by the activity itself, so rotation does not recreate
    /// it; the fields, the typed text and the spinner position survive a rotation.
    /// </summary>
    [Activity(Theme = "@style/AppTheme.NoActionBar", NoHistory = false, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class WFEditValuesActivity : WFDeviceConnectedActivityBase
    {
        private TextView characteristicName;

        private TextView characteristicCurrentValue;

        private AppCompatSpinner characteristicValueSpinner;
        /// <summary>
        /// Holds -1 only until SetViewForGATT sets it in spinner mode. SaveValue uses it as an
        /// index into PossibleValues.
        /// </summary>
        private int currentSpinnerPosition = -1;

        private EditText characteristicValueEdit;

        private AppCompatButton saveButton;

        private View separatorView1;

        private TextView warningText;

        private TextView warningInfoText;

        private View separatorView2;

        private TextView infoText;

        private TextView infoInfoText;

        private View separatorView3;

        private TextView descriptionText;

        private TextView descriptionInfoText;

        private AndroidX.AppCompat.Widget.Toolbar toolbar;

        /// <summary>
        /// Read once in OnCreate. SetViewForGATT and SaveValue each look the definition up again by
        /// this key.
        /// </summary>
        private string gattUuid;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Create your application here
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            // Must run before SetViewForGATT, which needs this key to find the characteristic.
            gattUuid = Intent.GetStringExtra("gattUuid");
            Xamarin.Essentials.DeviceDisplay.KeepScreenOn = true;
            SetContentView(Resource.Layout.activity_editvalues);
            this.toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(this.toolbar);
            this.SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            this.SupportActionBar.SetHomeButtonEnabled(true);
            this.SupportActionBar.SetDisplayShowTitleEnabled(true);
            this.toolbar.SetBackgroundColor(Color.ParseColor("#0D0D0D"));
            toolbar.SetTitleTextColor(Android.Graphics.Color.ParseColor("#FFFFFF"));
            // The plain title is cleared because the visible title comes from TitleFormatted
            // below, built from the localized "EditSetting" text.
            toolbar.Title = null;
            var title = LocalizedString.GetString("EditSetting");
            title = ToolbarTitleFormatter.Format(title);
            SupportActionBar.TitleFormatted = ToolbarTitleFormatter.HtmlFormat(title);
            var back = AndroidX.Core.Content.Resources.ResourcesCompat.GetDrawable(Resources, Resource.Drawable.baseline_arrow_back_ios_24, null);
            back.SetColorFilter(BlendModeColorFilterCompat.CreateBlendModeColorFilterCompat(Color.ParseColor("#FFFFFF"), BlendModeCompat.SrcAtop));
            SupportActionBar.SetHomeAsUpIndicator(back);

            this.characteristicName = FindViewById<TextView>(Resource.Id.wfEditValuesCharacteristicNameTextView);
            this.characteristicCurrentValue = FindViewById<TextView>(Resource.Id.wfEditValuesCharacteristicValueTextView);
            this.characteristicCurrentValue.SetTextColor(Android.Graphics.Color.ParseColor("#484F54"));
            this.characteristicValueSpinner = FindViewById<AndroidX.AppCompat.Widget.AppCompatSpinner>(Resource.Id.wfEditValuesCharacteristicValuesSpinner);
            this.characteristicValueEdit = FindViewById<EditText>(Resource.Id.wfEditValuesCharacteristicValuesEdit);
            // Used in free-text mode. Whitespace-only text disables the button and dims it to half
            // opacity with the button_delete background; any other text enables it. The handler
            // uses saveButton, which is assigned a few lines later, before the user can type.
            this.characteristicValueEdit.TextChanged += (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(this.characteristicValueEdit.Text))
                {
                    this.saveButton.Enabled = false;
                    this.saveButton.Alpha = 0.5f;
                    this.saveButton.SetBackgroundResource(Resource.Drawable.button_delete);
                }
                else
                {
                    this.saveButton.Enabled = true;
                    this.saveButton.Alpha = 1f;
                    this.saveButton.SetBackgroundResource(Resource.Drawable.button_add);
                }
            };
            this.saveButton = FindViewById<AndroidX.AppCompat.Widget.AppCompatButton>(Resource.Id.wfEditValuesSaveButton);
            saveButton.Gravity = GravityFlags.Center;
            saveButton.Text = LocalizedString.GetString("ApplyValue");
            saveButton.SetTextColor(Android.Graphics.Color.ParseColor("#FFFFFF"));
            // The button starts disabled and dimmed. SetViewForGATT enables it in spinner mode; in
            // free-text mode it stays disabled until text is entered.
            this.saveButton.SetBackgroundResource(Resource.Drawable.button_delete);
            // buttonFontSize, defaultPadding and buttonHeight are not declared in this class and
            // come from the base activity.
            saveButton.SetTextSize(ComplexUnitType.Dip, buttonFontSize);
            saveButton.SetPadding(defaultPadding, 0, defaultPadding, 0);
            saveButton.SetMinimumHeight(buttonHeight);
            saveButton.SetMinHeight(buttonHeight);
            saveButton.SetHeight(buttonHeight);
            saveButton.SetMaxHeight(buttonHeight);
            this.saveButton.Enabled = false;
            this.saveButton.Click += (s, e) => SaveValue();

            this.separatorView1 = FindViewById<View>(Resource.Id.wfEditValuesSeparator);
            this.warningText = FindViewById<TextView>(Resource.Id.wfEditValuesWarningTextView);
            this.warningText.Text = LocalizedString.GetString("Warning");
            this.warningText.SetTextColor(Android.Graphics.Color.ParseColor("#484F54"));
            this.warningInfoText = FindViewById<TextView>(Resource.Id.wfEditValuesWarningInfoTextView);
            this.warningInfoText.Text = LocalizedString.GetString("DependingValuesInfo");
            this.warningInfoText.SetTextColor(Android.Graphics.Color.ParseColor("#484F54"));

            this.separatorView2 = FindViewById<View>(Resource.Id.wfEditValuesSeparator2);
            this.infoText = FindViewById<TextView>(Resource.Id.wfEditValuesInfoTextView);
            this.infoText.Text = LocalizedString.GetString("Information");
            this.infoText.SetTextColor(Android.Graphics.Color.ParseColor("#484F54"));
            this.infoInfoText = FindViewById<TextView>(Resource.Id.wfEditValuesInfoInfoTextView);
            // Placeholder text only. SetViewForGATT replaces it with real min/max lines, or hides
            // the whole block when there is no range.
            this.infoInfoText.Text = LocalizedString.GetString("MinValue") + LocalizedString.GetString("MaxValue") + LocalizedString.GetString("Unit");
            this.infoInfoText.SetTextColor(Android.Graphics.Color.ParseColor("#484F54"));

            this.separatorView3 = FindViewById<View>(Resource.Id.wfEditValuesSeparator3);
            this.descriptionText = FindViewById<TextView>(Resource.Id.wfEditValuesDescriptionTextView);
            this.descriptionText.Text = LocalizedString.GetString("Description");
            this.descriptionText.SetTextColor(Android.Graphics.Color.ParseColor("#484F54"));
            this.descriptionInfoText = FindViewById<TextView>(Resource.Id.wfEditValuesDescriptionInfoTextView);
            this.descriptionInfoText.Text = string.Empty;
            this.descriptionInfoText.SetTextColor(Android.Graphics.Color.ParseColor("#484F54"));

            // Runs last, because it changes the visibility and text of every view found above.
            SetViewForGATT();
        }

        private void SetViewForGATT()
        {
            // When no definition is found, nothing below runs and the views keep the defaults set
            // in OnCreate.
            var characteristic = BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition(this.gattUuid);
            if (characteristic != null)
            {
                this.characteristicName.Text = characteristic.DisplayName;
                this.characteristicCurrentValue.Text = LocalizedString.GetString("CurrentDeviceValue") + " " + characteristic.DisplayCurrentValue;
                // No fixed choices means free numeric entry: the spinner is removed from layout
                // and the edit field is shown.
                if (characteristic.PossibleValues == null || characteristic.PossibleValues.Count == 0)
                {
                    this.characteristicValueSpinner.Visibility = ViewStates.Gone;
                    this.characteristicValueEdit.Visibility = ViewStates.Visible;
                    // Closes the soft keyboard only when a focused view with a window token
                    // exists.
                    if (CurrentFocus != null && CurrentFocus.WindowToken != null)
                    {
                        var inputMethodManager = (InputMethodManager)GetSystemService(InputMethodService);
                        inputMethodManager.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
                    }
                }
                else
                {
                    this.characteristicValueSpinner.Visibility = ViewStates.Visible;
                    // The handler is attached before the adapter and the initial selection are
                    // set, so every later selection updates currentSpinnerPosition.
                    this.characteristicValueSpinner.ItemSelected += spinner_ItemSelected;
                    // The spinner shows PossibleValuesDisplay, but SaveValue sends PossibleValues
                    // at the same index. Both lists must line up index for index.
                    var adapter =
                        new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem,
                            characteristic.PossibleValuesDisplay);
                    adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
                    this.characteristicValueSpinner.Adapter = adapter;
                    // Starts at the entry that matches the value currently on the device. IndexOf
                    // returns -1 when there is no match, and the check below turns that into 0
                    // (the first option).
                    this.currentSpinnerPosition = characteristic.PossibleValuesDisplay.IndexOf(characteristic.DisplayCurrentValue);
                    if (this.currentSpinnerPosition < 0 || this.currentSpinnerPosition > characteristic.PossibleValuesDisplay.Count -1)
                    {
                        this.currentSpinnerPosition = 0;
                    }
                    this.characteristicValueSpinner.SetSelection(this.currentSpinnerPosition);
                    this.characteristicValueEdit.Visibility = ViewStates.Gone;
                    // Spinner mode always has a selection, so the button is enabled at once
                    // without waiting for input.
                    this.saveButton.Enabled = true;
                    this.saveButton.Alpha = 1f;
                    this.saveButton.SetBackgroundResource(Resource.Drawable.button_add);
                }

                if (characteristic.DependingValues == null || characteristic.DependingValues.Count == 0)
                {
                    this.separatorView1.Visibility = ViewStates.Gone;
                    this.warningText.Visibility = ViewStates.Gone;
                    this.warningInfoText.Visibility = ViewStates.Gone;
                }
                else
                {
                    // Builds a header, then an empty line, then one line for each dependent
                    // characteristic's DisplayName. For two dependents that gives header, blank
                    // line, name1, name2.
                    this.warningInfoText.Text = LocalizedString.GetString("DependingValuesInfo") + System.Environment.NewLine;
                    characteristic.DependingValues.ForEach(v =>
                    {
                        this.warningInfoText.Text += System.Environment.NewLine + BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition(v).DisplayName;
                    });
                }
                // Without a range the separator, heading and body are all hidden. With a range the
                // body becomes two lines, such as "MinValue: x" then "MaxValue: y", using the
                // display values.
                if (!characteristic.HasMinMaxValue)
                {
                    this.separatorView2.Visibility = ViewStates.Gone;
                    this.infoText.Visibility = ViewStates.Gone;
                    this.infoInfoText.Visibility = ViewStates.Gone;
                }
                else
                {
                    this.infoInfoText.Text = string.Empty;
                    if (characteristic.HasMinMaxValue)
                    {
                        this.infoInfoText.Text += LocalizedString.GetString("MinValue") + ": " + characteristic.DisplayMinValue + System.Environment.NewLine;
                        this.infoInfoText.Text += LocalizedString.GetString("MaxValue") + ": " + characteristic.DisplayMaxValue;
                    }
                }
                // Whitespace-only descriptions count as missing, and that section is hidden too.
                if (string.IsNullOrWhiteSpace(characteristic.Description))
                {
                    this.separatorView3.Visibility = ViewStates.Gone;
                    this.descriptionText.Visibility = ViewStates.Gone;
                    this.descriptionInfoText.Visibility = ViewStates.Gone;
                }
                else
                {
                    this.descriptionInfoText.Text = characteristic.Description;
                }
            }


        }

        /// <summary>
        /// async void because it is started straight from the button's Click handler. The keyboard
        /// is closed first so it does not cover the toast or HUD shown next.
        /// </summary>
        private async void SaveValue()
        {
            if (CurrentFocus != null && CurrentFocus.WindowToken != null)
            {
                var inputMethodManager = (InputMethodManager)GetSystemService(InputMethodService);
                inputMethodManager.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
            }

            string valueToSend = null;
            // Looked up again rather than reused from SetViewForGATT, so the checks below see the
            // definition as it is now.
            var gatt = BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition(this.gattUuid);
            // The same test SetViewForGATT used to choose the input mode, so this branch matches
            // the visible control.
            if (gatt.PossibleValues == null || gatt.PossibleValues.Count == 0)
            {
                decimal d = -1;
                // Parsing uses the current culture. Unparseable text shows InvalidInput and sends
                // nothing.
                if (decimal.TryParse(this.characteristicValueEdit.Text, out d))
                {
                    // Bar values keep three decimals and other units keep one. Math.Round on
                    // decimal rounds halves to even: 12.35 becomes 12.4, 12.25 becomes 12.2, and
                    // 1.2345 bar becomes 1.234. The range and pair checks below compare the
                    // rounded value.
                    if (gatt.Unit == SharedLib.Enums.EUnit.Bar)
                    {
                      d = System.Math.Round(d, 3);
                    }
                    else
                    {
                      d = System.Math.Round(d, 1);
                    }
                    // Inclusive bounds: a value equal to MinValue or MaxValue passes. Out-of-range
                    // values show a toast and stop the save.
                    if (d < (decimal)gatt.MinValue.Value || d > (decimal)gatt.MaxValue.Value)
                    {
                        Toaster.ShowToast(LocalizedString.GetString("OutOfRange"), true, ToastLength.Long);
                        return;
                    }
                    // This characteristic and the next form a pair, and each is checked against
                    // the other's CurrentRawValue. This one must be strictly greater than its
                    // partner: if the partner reads 5, then 5 is rejected and 5.1 is accepted.
                    // When the partner's raw value does not parse, the check is skipped.
                    if (gatt.Uuid.ToString() == "4e0a6c74-c9ad-4a7e-9038-d2c798e9b587")
                    {
                        decimal maxValue = -1;
                        if (decimal.TryParse(BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition("b0177e84-9482-408c-854a-aad482b5bfb3").CurrentRawValue, out maxValue))
                        {
                            if (d <= maxValue)
                            {
                                Toaster.ShowToast(LocalizedString.GetString("SolenoidMaxMin"), true, ToastLength.Long);
                                return;
                            }
                        }
                    }
                    // The other side of the pair above: here the value must be strictly less than
                    // the partner's current raw value.
                    if (gatt.Uuid.ToString() == "b0177e84-9482-408c-854a-aad482b5bfb3")
                    {
                        decimal minValue = -1;
                        if (decimal.TryParse(BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition("4e0a6c74-c9ad-4a7e-9038-d2c798e9b587").CurrentRawValue, out minValue))
                        {
                            if (d >= minValue)
                            {
                                Toaster.ShowToast(LocalizedString.GetString("SolenoidMinMax"), true, ToastLength.Long);
                                return;
                            }
                        }
                    }
                    // A second pair with the same scheme. This side must be strictly less than its
                    // partner's current raw value, and is skipped when that value does not parse.
                    if (gatt.Uuid.ToString() == "7388716e-0b72-44f0-a496-f910c4bdd087")
                    {
                        decimal maxValue = -1;
                        if (decimal.TryParse(BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition("6c359cc2-dc1e-455a-9349-43bad360bcf1").CurrentRawValue, out maxValue))
                        {
                            if (d >= maxValue)
                            {
                                Toaster.ShowToast(LocalizedString.GetString("CharSwitchingThresholdOffOnWrong"), true, ToastLength.Long);
                                return;
                            }
                        }
                    }
                    // The other side of the second pair: the value must be strictly greater than
                    // the partner's raw value.
                    if (gatt.Uuid.ToString() == "6c359cc2-dc1e-455a-9349-43bad360bcf1")
                    {
                        decimal minValue = -1;
                        if (decimal.TryParse(BTLEDeviceService.CurrentDeviceConfig.GetGATTDefinition("7388716e-0b72-44f0-a496-f910c4bdd087").CurrentRawValue, out minValue))
                        {
                            if (d <= minValue)
                            {
                                Toaster.ShowToast(LocalizedString.GetString("CharSwitchingThresholdOnOffWrong"), true, ToastLength.Long);
                                return;
                            }
                        }
                    }
                    // The rounded value is written back into the field, with the cursor moved to
                    // its end, so the user sees exactly what is sent. The sent string is that
                    // text, formatted in the current culture.
                    this.characteristicValueEdit.Text = d.ToString();
                    this.characteristicValueEdit.SetSelection(this.characteristicValueEdit.Text.Length);
                    valueToSend = this.characteristicValueEdit.Text;
                }
                else
                {
                    Toaster.ShowToast(LocalizedString.GetString("InvalidInput"), true, ToastLength.Long);
                    return;
                }
            }
            else
            {
                // Sends the raw entry at the selected index, not the display text shown in the
                // spinner.
                valueToSend = gatt.PossibleValues.ElementAt(this.currentSpinnerPosition);
            }

            // The HUD stays up during the awaited write and is dismissed in the UI-thread block
            // below.
            AndroidHUD.AndHUD.Shared.Show(this, LocalizedString.GetString("ApplyingValue"), -1, AndroidHUD.MaskType.Black, null, null, true, null, null, null);
            // The returned bool is the only success signal used here.
            var result = await BTLEDeviceService.CurrentDeviceConfig.WriteValueAsync(gatt, valueToSend);
            // Dismissing the HUD and the toast or Finish that follows all touch views, so they are
            // posted to the UI thread.
            this.RunOnUiThread(() =>
            {
                AndroidHUD.AndHUD.Shared.Dismiss(this);
                if (result)
                {
                    // Cleared just before Finish. On failure it stays as it was, the activity
                    // stays open and the user can retry.
                    this.doDisconnect = false;
                    // workaround, only go back to last activity
                    this.Finish();
                }
                else
                {
                    Toaster.ShowToast(LocalizedString.GetString("ApplyValueError"), true, ToastLength.Long);
                }
            });



        }

        /// <summary>
        /// Keeps the position used by SaveValue in step with the spinner. This is the index only,
        /// not the value.
        /// </summary>
        private void spinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            this.currentSpinnerPosition = e.Position;
        }

    }
}
