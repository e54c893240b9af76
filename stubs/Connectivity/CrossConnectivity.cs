// Stand-in for Plugin.Connectivity (not served): the members that Bririfen calls, answered from this machine's network interfaces.
using System;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static Connectivity Current { get; } = new Connectivity();
    }

    public class Connectivity
    {
        private EventHandler<ConnectivityChangedEventArgs> connectivityChanged;

        public bool IsConnected
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
        {
            add
            {
                if (connectivityChanged == null)
                {
                    NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                }
                connectivityChanged += value;
            }
            remove
            {
                connectivityChanged -= value;
                if (connectivityChanged == null)
                {
                    NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                }
            }
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            connectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = e.IsAvailable });
        }
    }
}

namespace Plugin.Connectivity.Abstractions
{
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }
}
