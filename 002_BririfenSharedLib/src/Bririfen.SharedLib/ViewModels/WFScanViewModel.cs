/*
 * Scans for Bluetooth devices whose advertised name has one of two prefixes and collects them in
 * DeviceList, one entry per device id. A scan starts only while the adapter is powered on and
 * stops after ten seconds, on a scan error or when unsubscribed. Adapter status and device
 * connection status arrive through separate subscriptions, and this object is the observer of all
 * three streams, raising property changes when values change. Dispose ends every subscription.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Bririfen.SharedLib.Enums;
using Bririfen.SharedLib.Interfaces;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Plugin.BluetoothLE;
using System.Threading;

namespace Bririfen.SharedLib.ViewModels
{
	public class WFScanViewModel : WFViewModelBase, IObserver<IScanResult>, IObserver<AdapterStatus>, IObserver<ConnectionStatus>
    {
        /// <summary>
        /// Ends the current scan after ten seconds; null when no scan timer is pending.
        /// </summary>
        Timer timer;

        IDisposable unsubscribeFromScanResults;
        IDisposable unsubscribeFromAdapterStatusChanges;
        IDisposable unsubscribeFromConnectionStatusChanges;

		public WFScanViewModel()
		{
            DeviceList = new ObservableCollection<IWFDeviceConfig>();
		}

		public bool IsConnected { get; set; }
		public ObservableCollection<IWFDeviceConfig> DeviceList { get; set; }
        public AdapterStatus AdapterStatus { get; set; }
        public ConnectionStatus ConnectionStatus { get; set; }
		public bool IsScanning { get; set; }

		public void ClearDeviceList()
		{
			DeviceList.Clear();
			OnPropertyChanged(nameof(DeviceList));			
		}

		public override void Dispose()
		{
			UnsubscribeFromScanResults();
            UnsubscribeFromAdapterStatusChanges();
            UnsubscribeFromConnectionStatusChanges();
            base.Dispose();
		}

		public void SubscribeToScanResults()
        {
            // AdapterStatus is only set by the adapter status subscription, so
            // SubscribeToAdapterStatusChanges must have delivered PoweredOn before a scan can
            // start.
            if ((unsubscribeFromScanResults == null) && AdapterStatus == AdapterStatus.PoweredOn)
			{
				DeviceList.Clear();
				OnPropertyChanged(nameof(DeviceList));
                // Any timer left from a previous scan is dropped so only one timeout is pending.
                timer?.Dispose();
                // With period Timeout.Infinite the callback runs once, 10000 ms after the scan
                // starts, then releases the timer and stops the scan.
                timer = new Timer((object state) =>
                {
                    if (timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                    }

                    UnsubscribeFromScanResults();

                }, null, 10000, Timeout.Infinite);
                // No filter is given, so every result reaches OnNext(IScanResult), which does the
                // name filtering.
                unsubscribeFromScanResults = CrossBleAdapter.Current.Scan(null).Subscribe(this);
				IsScanning = true;
				OnPropertyChanged(nameof(IsScanning));
				
            }
        }

        /// <summary>
        /// IsScanning changes only when a scan was active, so repeated calls raise no extra
        /// notifications.
        /// </summary>
        public void UnsubscribeFromScanResults()
        {
            if (unsubscribeFromScanResults != null)
            {
                unsubscribeFromScanResults.Dispose();
                unsubscribeFromScanResults = null;
                IsScanning = false;
				OnPropertyChanged(nameof(IsScanning));
            }
        }

        public void SubscribeToAdapterStatusChanges()
        {
            unsubscribeFromAdapterStatusChanges = CrossBleAdapter.Current.WhenStatusChanged().Subscribe(this);
        }

        public void UnsubscribeFromAdapterStatusChanges()
        {
            if (unsubscribeFromAdapterStatusChanges != null)
            {
                unsubscribeFromAdapterStatusChanges.Dispose();
                unsubscribeFromAdapterStatusChanges = null;
            }
        }

        public void SubscribeToConnectionStatusChanges()
        {
			if (BTLEDeviceService.CurrentDevice != null && BTLEDeviceService.CurrentDevice.Device != null)
            {
                unsubscribeFromConnectionStatusChanges = BTLEDeviceService.CurrentDevice.Device.WhenStatusChanged().Subscribe(this);
            }
        }

		public void UnsubscribeFromConnectionStatusChanges()
		{
			if (unsubscribeFromConnectionStatusChanges != null)
			{
				unsubscribeFromConnectionStatusChanges.Dispose();
				unsubscribeFromConnectionStatusChanges = null;
			}
		}

		public void OnCompleted()
        {
         
        }

        /// <summary>
        /// The one OnError serves all three streams, so an error from any of them ends an active
        /// scan.
        /// </summary>
        public void OnError(Exception error)
        {
            UnsubscribeFromScanResults();
        }

		public void OnNext(IScanResult scanResult)
		{
            // Results without a device, advertisement data or local name are ignored.
            if (scanResult != null && scanResult.Device != null && scanResult.AdvertisementData != null && scanResult.AdvertisementData.LocalName != null)
			{
                // The name is lower-cased before matching, so a name with either prefix in
                // capitals is also accepted.
                if (scanResult.AdvertisementData.LocalName.ToLower().StartsWith("wag_pd3_", StringComparison.InvariantCulture) || scanResult.AdvertisementData.LocalName.ToLower().StartsWith("ota", StringComparison.InvariantCulture))
                {
		            // The same device shows up in many scan results; only its first appearance by
		            // Uuid is added.
		            if (DeviceList.FirstOrDefault(d => d.Device.Uuid == scanResult.Device.Uuid) == null)
					{
                        var wfd = new WFDevice().TrySet(scanResult);
                        // Every accepted device, under either prefix, is wrapped in the same
                        // config type.
                        DeviceList.Add(new WAG_PD3_DeviceConfig() { Device = wfd });
		                OnPropertyChanged(nameof(DeviceList));
		            }
		        }
		    }
		}

        public void OnNext(AdapterStatus adapterStatus)
		{
            // Repeated identical statuses raise no notification.
            if (AdapterStatus != adapterStatus)
            {
                AdapterStatus = adapterStatus;
                OnPropertyChanged(nameof(AdapterStatus));
            }
        }

		public void OnNext(ConnectionStatus connectionStatus)
        {
            if (ConnectionStatus != connectionStatus)
            {
                ConnectionStatus = connectionStatus;
                OnPropertyChanged(nameof(ConnectionStatus));
            }
        }
    }
}
