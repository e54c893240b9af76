/*
 * Tracks the Bluetooth adapter status and the connection status of the current device for a bound
 * view. Each status arrives through a subscription that this object observes, and each OnNext
 * stores the value and raises a property change. Subscribe and Unsubscribe pairs may be called any
 * number of times, and Dispose ends both subscriptions.
 */
using System;
using Bririfen.SharedLib.Interfaces;
using Bririfen.SharedLib.Infrastructure;
using Bririfen.SharedLib.Models;
using Bririfen.SharedLib.Services;
using Plugin.BluetoothLE;


namespace Bririfen.SharedLib.ViewModels
{
    public class WFConfigViewModel : WFViewModelBase, IObserver<AdapterStatus>, IObserver<ConnectionStatus>
    {
		/// <summary>
		/// A null handle means not subscribed, which is what makes repeated Subscribe calls add no
		/// second subscription.
		/// </summary>
		IDisposable unsubscribeFromAdapterStatusChanges;
        IDisposable unsubscribeFromConnectionStatusChanges;

		public WFConfigViewModel()
		{
		}

		public AdapterStatus AdapterStatus { get; set; }
        public ConnectionStatus ConnectionStatus { get; set; }

		/// <summary>
		/// Ends both subscriptions before the base Dispose so no further status values reach this
		/// object.
		/// </summary>
		public override void Dispose()
		{
			UnsubscribeFromAdapterStatusChanges();
			UnsubscribeFromConnectionStatusChanges();
			base.Dispose();
		}

		public void SubscribeToAdapterStatusChanges()
		{
			if (unsubscribeFromAdapterStatusChanges == null)
			{
				unsubscribeFromAdapterStatusChanges = CrossBleAdapter.Current.WhenStatusChanged().Subscribe(this);
			}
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
			// With no current device nothing is subscribed, so this must be called again once a
			// device is set.
			if (BTLEDeviceService.CurrentDevice != null && BTLEDeviceService.CurrentDevice.Device != null)
			{
				if (unsubscribeFromConnectionStatusChanges == null)
				{
                    unsubscribeFromConnectionStatusChanges = BTLEDeviceService.CurrentDevice.Device.WhenStatusChanged().Subscribe(this);
				}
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

		public void OnError(Exception error)
		{
			
		}

		/// <summary>
		/// Raises the notification on every value, even when the status has not changed.
		/// </summary>
		public void OnNext(AdapterStatus adapterStatus)
		{
			AdapterStatus = adapterStatus;
			OnPropertyChanged(nameof(AdapterStatus));
		}

        public void OnNext(ConnectionStatus connectionStatus)
        {
            ConnectionStatus = connectionStatus;
            OnPropertyChanged(nameof(ConnectionStatus));
        }
    }
}
