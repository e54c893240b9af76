/*
 * Shows the current Bluetooth LE device's name, device status and error state, plus a list of
 * dashboard characteristic values. OnCreateView builds the row list from the current device
 * config's dashboard characteristics and binds it to the adapter. When the device is connected,
 * OnViewCreated and OnResume fill the status labels and subscribe to the config's PropertyChanged.
 * OnDestroyView removes that subscription. The handler routes each change by property name: device
 * status, error state, a parameter refresh, or an update to the matching row. The device and
 * config are reached through the static BTLEDeviceService, not held by the fragment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using Plugin.BluetoothLE;
using Bririfen.Droid.Adapters;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;

namespace Bririfen.Droid.Fragments
{
    public class WFDashboardFragment : WFFragmentBase
    {
		RecyclerView recyclerView;
		RecyclerView.LayoutManager layoutManager;

		ImageView deviceIcon;
		TextView deviceName;
		TextView deviceStatusLabel;
		TextView deviceStatus;
		TextView statusStatusLabel;
		TextView statusStatus;

		DashboardListAdapter adapter;
		/// <summary>
		/// Handed to the adapter in OnCreateView; the change handler edits entries by index and
		/// then notifies the adapter for that same index.
		/// </summary>
		List<GATTCharacteristicCellValue> items;

		public WFDashboardFragment()
		{
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// Rebuilt on every view creation. It stays empty when there is no current config or it
			// returns no dashboard characteristics.
			items = new List<GATTCharacteristicCellValue>();
			if (BTLEDeviceService.CurrentDeviceConfig != null)
			{
				var characteristics = BTLEDeviceService.CurrentDeviceConfig.GetDashBoardCharacteristics();
				if (characteristics != null)
				{
					characteristics.ForEach(c =>
					{
						// PropertyName is the key that the change handler matches against
						// PropertyChangedEventArgs.PropertyName to find the row to update.
						items.Add(new GATTCharacteristicCellValue()
						{
							Characteristic = c.DisplayName,
							CurrentValue = c.CurrentValue,
							IsNotifying = c.Notify,
							PropertyName = c.PropertyName,
						});
					});
				}
			}

			var _view = inflater.Inflate(Resource.Layout.wf_dashboard_fragment, container, false);
			_view.SetBackgroundColor(Color.White);

			deviceIcon = _view.FindViewById<ImageView>(Resource.Id.dashboard_device_icon);
			deviceName = _view.FindViewById<TextView>(Resource.Id.dashboard_device_name);
			deviceName.Text = BTLEDeviceService.CurrentDevice.DisplayName;
			deviceStatusLabel = _view.FindViewById<TextView>(Resource.Id.dashboard_device_status_label);
			deviceStatusLabel.Text = LocalizedString.GetString("Device") + ":";
			deviceStatus = _view.FindViewById<TextView>(Resource.Id.dashboard_device_status);
			statusStatusLabel = _view.FindViewById<TextView>(Resource.Id.dashboard_status_status_label);
			statusStatusLabel.Text = LocalizedString.GetString("State") + ":";
			statusStatus = _view.FindViewById<TextView>(Resource.Id.dashboard_status_status);
			recyclerView = _view.FindViewById<RecyclerView>(Resource.Id.dashboard_content);
			recyclerView.HorizontalScrollBarEnabled = false;
			recyclerView.VerticalScrollBarEnabled = false;
			recyclerView.NestedScrollingEnabled = false;
			recyclerView.SetBackgroundColor(Color.ParseColor("#FFFFFF"));
			((SimpleItemAnimator)recyclerView.GetItemAnimator()).SupportsChangeAnimations = false;

			adapter = new DashboardListAdapter(items);
			recyclerView.SetAdapter(adapter);
			layoutManager = new LinearLayoutManager(Activity);
			recyclerView.SetLayoutManager(layoutManager);

			return _view;
		}

		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			base.OnViewCreated(view, savedInstanceState);

			// Without a connected device the labels keep their layout defaults and no change
			// subscription is made.
			if (BTLEDeviceService.CurrentDevice != null && BTLEDeviceService.CurrentDevice.Device != null && BTLEDeviceService.CurrentDevice.Device.IsConnected())
			{
				items.ForEach(item =>
				{
					// Reloads each row's value by PropertyName, replacing the value copied when
					// the rows were built.
					item.CurrentValue = BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue(item.PropertyName);
				});

				// DeviceStatus is a string parsed as a byte, so a non-numeric value or one above
				// 255 makes byte.Parse throw.
				SetDeviceState(byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceStatus));
				SetStateState(BTLEDeviceService.CurrentDeviceConfig.ErrorState);

				// Removing before adding keeps exactly one subscription across repeated
				// OnViewCreated and OnResume calls. Removing a handler that was never added does
				// nothing.
				BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
				BTLEDeviceService.CurrentDeviceConfig.PropertyChanged += CurrentDeviceConfig_PropertyChanged;

                // Acts only when the bus-update flag is set; see RefreshParameters.
                RefreshParameters();
            }
		}

        /// <summary>
        /// Repeats the connected-state setup from OnViewCreated, except for reloading the row
        /// values.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            if (BTLEDeviceService.CurrentDevice != null && BTLEDeviceService.CurrentDevice.Device != null && BTLEDeviceService.CurrentDevice.Device.IsConnected())
            {
				SetDeviceState(byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceStatus));
				SetStateState(BTLEDeviceService.CurrentDeviceConfig.ErrorState);

				BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
				BTLEDeviceService.CurrentDeviceConfig.PropertyChanged += CurrentDeviceConfig_PropertyChanged;

				RefreshParameters();
            }
        }

		public override void OnDestroyView()
		{
			base.OnDestroyView();

			if (BTLEDeviceService.CurrentDeviceConfig != null)
			{
				// The config outlives this view, so without this removal it would keep calling the
				// handler against destroyed views.
				BTLEDeviceService.CurrentDeviceConfig.PropertyChanged -= CurrentDeviceConfig_PropertyChanged;
			}
		}

		private void CurrentDeviceConfig_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// The handler may be raised off the UI thread, so every view change is posted with
			// RunOnUiThread. DeviceStatus has no row, hence the early return.
			if (e.PropertyName == "DeviceStatus")
			{
				Activity.RunOnUiThread(() =>
				{
					SetDeviceState(byte.Parse(BTLEDeviceService.CurrentDeviceConfig.DeviceStatus));
				});
				return;
			}

			if (e.PropertyName == "System")
			{
				// RefreshParameters posts its own UI work, so no RunOnUiThread is needed here.
				RefreshParameters();
				return;
			}
			
			// There is no return here, so a "State" change also goes through the row lookup below.
			if (e.PropertyName == "State")
			{
				Activity.RunOnUiThread(() =>
				{
					SetStateState(BTLEDeviceService.CurrentDeviceConfig.ErrorState);
				});
			}

			// The index and new value are fixed before the UI-thread lambda captures them.
			int index = -1;
			string newValue = null;
			bool notifying = false;

			var changedItem = items.FirstOrDefault(i => i.PropertyName == e.PropertyName);
			if (changedItem != null)
			{
				index = items.IndexOf(changedItem);
				notifying = changedItem.IsNotifying;
				newValue = BTLEDeviceService.CurrentDeviceConfig.GetPropertyValue(e.PropertyName);
			}

			// Nothing is updated when no row has this property name or the config returns null for
			// it.
			if (index >= 0 && newValue != null)
			{
				items[index].CurrentValue = newValue;
				items[index].IsNotifying = notifying;
				Activity.RunOnUiThread(() =>
				{
					// Any exception from the row notification is swallowed inside the UI-thread
					// callback.
					try
					{
						adapter.NotifyItemChanged(index);
					}
					catch
					{
					}
				});
			}
		}

		/// <summary>
		/// Init and Disabled show in red #AC162C, Hold in RGB (224,187,0), and Active in RGB
		/// (0,85,0). Any other value leaves the label as it was.
		/// </summary>
		private void SetDeviceState(int deviceState)
		{
			if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Init)
			{
				deviceStatus.Text = LocalizedString.GetString("DeviceStateInit");
				deviceStatus.SetTextColor(Color.ParseColor("#AC162C"));
			}
			else if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Disabled)
			{
				deviceStatus.Text = LocalizedString.GetString("DeviceStateDisabled");
				deviceStatus.SetTextColor(Color.ParseColor("#AC162C"));
			}
			else if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Hold)
			{
				deviceStatus.Text = LocalizedString.GetString("DeviceStateHold");
				deviceStatus.SetTextColor(Color.Rgb(224, 187, 0));
			}
			else if (deviceState == (int)WFDeviceConfig.EDeviceStatus.Active)
			{
				deviceStatus.Text = LocalizedString.GetString("DeviceStateActive");
				deviceStatus.SetTextColor(Color.Rgb(0, 85, 0));
			}
		}

		private void SetStateState(string stateState)
		{
			// The state text is compared with the localized ready string. An equal value is shown
			// as-is in green; anything else, null included, shows "Error" in red.
			if (stateState == LocalizedString.GetString("DeviceErrorStateReady"))
			{
				statusStatus.Text = stateState;
				statusStatus.SetTextColor(Color.Rgb(0, 85, 0));
			}
			else
			{
				statusStatus.Text = "Error";
				statusStatus.SetTextColor(Color.ParseColor("#AC162C"));
			}
		}


        private void RefreshParameters()
        {
            // The flag is cleared first so that a later "System" change or OnResume does not show
            // the dialog again.
            if (WFApplicationState.ParameterUpdateViaBus)
            {
                WFApplicationState.ParameterUpdateViaBus = false;

                Activity.RunOnUiThread(() =>
                {
                    AlertDialog.Builder alertDialog = new AlertDialog.Builder(Activity);
                    alertDialog.SetTitle("Bririfen");
                    alertDialog.SetMessage(LocalizedString.GetString("ParameterChangeViaBus"));
                    alertDialog.SetPositiveButton(LocalizedString.GetString("OK"), (senderAlert, args) =>
                    {
                        // Android dismisses the dialog on a button press; this handler only
                        // disposes the builder.
                        alertDialog.Dispose();
                    });
                    alertDialog.Show();
                });

                // Starts the config's parameter refresh on the thread pool without waiting for it.
                System.Threading.Tasks.Task.Factory.StartNew(async () =>
                    await BTLEDeviceService.CurrentDeviceConfig.RefreshParameters());
            }
        }
    }
}
