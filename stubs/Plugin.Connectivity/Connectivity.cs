// Stands in for the Plugin.Connectivity package: connected while a network interface (loopback included) is up, unless DEVICE_OFFLINE=1.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static ConnectivityImplementation Current { get; } = new ConnectivityImplementation();
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(bool isConnected)
        {
            IsConnected = isConnected;
        }

        public bool IsConnected { get; }
    }

    public class ConnectivityImplementation
    {
        public ConnectivityImplementation()
        {
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(IsConnected));
        }

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        public bool IsConnected
        {
            get
            {
                var offline = Environment.GetEnvironmentVariable("DEVICE_OFFLINE");
                if (offline == "1" || "true".Equals(offline, StringComparison.OrdinalIgnoreCase))
                    return false;
                // A loopback interface counts whatever its status, so a machine with one always
                // reads as connected, unlike the real plugin, which looks for an actual network
                // connection.
                return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                    || n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            }
        }
    }
}
