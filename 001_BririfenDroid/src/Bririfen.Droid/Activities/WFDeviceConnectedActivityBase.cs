/*
 * Shared base for screens shown while a BLE device is connected. OnCreate subscribes a
 * WFConfigViewModel to adapter and connection changes, and ViewModel_PropertyChanged leaves
 * through BackToDeviceList once the adapter is off or unauthorized or the link drops. OnResume
 * fills the status views that a subclass assigned, and finishes when no connected device remains.
 * The doDisconnect flag decides whether OnPause and OnDestroy clear the current device; the back
 * and up paths set it to false, so finishing through them keeps the connection.
 */
using System;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using FFImageLoading;
using Plugin.BluetoothLE;
using Bririfen.Droid.Infrastructure;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Bririfen.SharedLib.ViewModels;

namespace Bririfen.Droid.Activities
{
  public abstract class WFDeviceConnectedActivityBase : AndroidX.AppCompat.App.AppCompatActivity
  {
    #region GlobalDefinitions
    /// <summary>
    /// True by default, so pausing or destroying clears the device unless a navigation path sets it
    /// to false first.
    /// </summary>
    protected bool doDisconnect = true;

    protected WFConfigViewModel viewModel;
    /// <summary>
    /// Guards BackToDeviceList so that repeated adapter or connection events finish the activity
    /// only once.
    /// </summary>
    protected bool backToDeviceListInitiated;

    /// <summary>
    /// Pixel sizes are converted from dp once per instance. The font sizes below are plain numbers;
    /// WFChangePasswordActivity passes buttonFontSize with a dip unit.
    /// </summary>
    protected int defaultPadding = Platform.ConvertDpToPixel(20);

    protected int fontSizeHeader = 22;
    protected int fontSizeRegular = 17;
    protected int fontSizeSmall = 15;
    protected int fontSizeTiny = 12;

    protected int buttonHeight = Platform.ConvertDpToPixel(44);
    protected int buttonPadding = Platform.ConvertDpToPixel(10);
    protected int buttonHeightSmall = Platform.ConvertDpToPixel(28);
    protected int buttonFontSize = 15;
    protected int buttonFontSizeSmall = 12;

    /// <summary>
    /// Left null here and found by subclasses; SetDeviceState and SetStateState do nothing while
    /// their view is still null.
    /// </summary>
    protected ImageView deviceIcon;
    protected TextView deviceName;
    protected TextView deviceStatusLabel;
    protected TextView deviceStatus;

    protected TextView statusStatusLabel;
    protected TextView statusStatus;

    protected string lineBreaker = Environment.NewLine;
    #endregion

    protected override void OnCreate(Bundle bundle)
    {
      base.OnCreate(bundle);

      viewModel = new WFConfigViewModel();
      viewModel.PropertyChanged += ViewModel_PropertyChanged;
      viewModel.SubscribeToAdapterStatusChanges();
      viewModel.SubscribeToConnectionStatusChanges();

      if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
      {
        Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
        Window.SetStatusBarColor(Color.ParseColor("#0D0D0D"));
        Window.SetNavigationBarColor(Color.ParseColor("#484F54"));
      }
    }

    public override void OnBackPressed()
    {
      doDisconnect = false;
      Finish();
    }

    protected override void OnResume()
    {
      base.OnResume();
      // Make sure that we are still connected to BLE-Device
      if (BTLEDeviceService.CurrentDevice != null)
      {
        if (BTLEDeviceService.CurrentDevice.Device != null)
        {
          if (BTLEDeviceService.CurrentDevice.Device.IsConnected())
          {
            // DeviceStatus is stored as text and is parsed to a byte before it is mapped to a
            // status label.
            SetDeviceState(byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceStatus));
            SetStateState(BTLEDeviceService.CurrentDeviceConfig.ErrorState);
          }
        }
      }

      // Finishes when there is no device, or when the device is known and disconnected. An entry
      // whose Device is null does not finish here.
      if (BTLEDeviceService.CurrentDevice == null || (BTLEDeviceService.CurrentDevice != null && BTLEDeviceService.CurrentDevice.Device != null && !BTLEDeviceService.CurrentDevice.Device.IsConnected()))
      {
        Finish();
      }
    }

    protected override void OnPause()
    {
      base.OnPause();
      // The subscriptions made in OnCreate are dropped on every pause, and the device is cleared
      // as well unless doDisconnect was set to false.
      viewModel.PropertyChanged -= ViewModel_PropertyChanged;
      viewModel.UnsubscribeFromAdapterStatusChanges();
      viewModel.UnsubscribeFromConnectionStatusChanges();
      if (doDisconnect)
      {
        BTLEDeviceService.ClearDevice();
      }
    }

    public override bool OnOptionsItemSelected(IMenuItem item)
    {
      doDisconnect = false;
      Finish();
      return true;
    }

    public override void OnTrimMemory([GeneratedEnum] TrimMemory level)
    {
      // Clear big image caches on memory trimming
      ImageService.Instance.InvalidateMemoryCache();

      // Run GC to clean up memory
      GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);

      base.OnTrimMemory(level);
    }

    protected override void OnDestroy()
    {
      viewModel.PropertyChanged -= ViewModel_PropertyChanged;
      viewModel.UnsubscribeFromAdapterStatusChanges();
      viewModel.UnsubscribeFromConnectionStatusChanges();
      if (doDisconnect)
      {
        BTLEDeviceService.ClearDevice();
      }
      base.OnDestroy();
    }

    private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Moves to the UI thread before deciding whether to leave the screen.
      RunOnUiThread(() =>
      {
        if (e.PropertyName == nameof(viewModel.AdapterStatus))
        {
          if (viewModel.AdapterStatus == AdapterStatus.PoweredOff || viewModel.AdapterStatus == AdapterStatus.Unauthorized)
          {
            BackToDeviceList();
          }
        }

        if (e.PropertyName == nameof(viewModel.ConnectionStatus))
        {
          if (viewModel.ConnectionStatus == Plugin.BluetoothLE.ConnectionStatus.Disconnecting || viewModel.ConnectionStatus == Plugin.BluetoothLE.ConnectionStatus.Disconnected)
          {
            // Records the lost connection in shared application state before leaving.
            WFApplicationState.LostConnectionToDevice = true;
            BackToDeviceList();
          }
        }
      });
    }

    /// <summary>
    /// Finishes at most once and sets the shared FirstViewIndex to 1; later calls are ignored.
    /// </summary>
    private void BackToDeviceList()
    {
      if (!backToDeviceListInitiated)
      {
        backToDeviceListInitiated = true;
        WFApplicationState.FirstViewIndex = 1;
        Finish();
      }
    }

    /// <summary>
    /// Each known status sets its own label and color; a value that matches none of them leaves the
    /// previous text.
    /// </summary>
    private void SetDeviceState(int deviceState)
    {
      if (deviceStatus == null)
      {
        return;
      }
      if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Init)
      {
        deviceStatus.Text = LocalizedString.GetString("DeviceStateInit");
        deviceStatus.SetTextColor(Color.ParseColor("#AC162C"));
      }
      if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Disabled)
      {
        deviceStatus.Text = LocalizedString.GetString("DeviceStateDisabled");
        deviceStatus.SetTextColor(Color.ParseColor("#AC162C"));
      }
      if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Hold)
      {
        deviceStatus.Text = LocalizedString.GetString("DeviceStateHold");
        deviceStatus.SetTextColor(Color.Rgb(224, 187, 000));
      }
      if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Active)
      {
        deviceStatus.Text = LocalizedString.GetString("DeviceStateActive");
        deviceStatus.SetTextColor(Color.Rgb(000, 085, 000));
      }
    }

    /// <summary>
    /// Only a value equal to the localized ready text is shown as it is. Any other value, including
    /// null, shows the literal text Error in the error color.
    /// </summary>
    private void SetStateState(string stateState)
    {
      if (statusStatus == null)
      {
        return;
      }
      else
      {
        if (stateState == LocalizedString.GetString("DeviceErrorStateReady"))
        {
          statusStatus.Text = stateState;
          statusStatus.SetTextColor(Color.Rgb(000, 085, 000));
        }
        else
        {
          statusStatus.Text = "Error";
          statusStatus.SetTextColor(Color.ParseColor("#AC162C"));
        }
      }
    }
  }
}
