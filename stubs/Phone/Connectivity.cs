// Replacement for Plugin.Connectivity (no registry here serves it): IsConnected and
// ConnectivityChanged from this machine's network state; DEVICE_NETWORK=off stands for a phone
// without network (airplane mode).
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Plugin.Connectivity.Abstractions
{
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }
}

namespace Plugin.Connectivity
{
    using Plugin.Connectivity.Abstractions;

    public static class CrossConnectivity
    {
        public static Connectivity Current { get; } = new Connectivity();
    }

    public class Connectivity
    {
        event EventHandler<ConnectivityChangedEventArgs> connectivityChanged;

        /// <summary>True while any network interface other than loopback is up, unless DEVICE_NETWORK is off.</summary>
        public bool IsConnected => Environment.GetEnvironmentVariable("DEVICE_NETWORK") != "off" &&
            NetworkInterface.GetAllNetworkInterfaces().Any(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
        {
            add
            {
                if (connectivityChanged == null)
                    NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                connectivityChanged += value;
            }
            remove { connectivityChanged -= value; }
        }

        void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) =>
            connectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = IsConnected });
    }
}
