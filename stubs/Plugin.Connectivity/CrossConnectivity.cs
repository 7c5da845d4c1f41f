// Stand-in for the Xam.Plugin.Connectivity package: CrossConnectivity.Current.IsConnected.
// False when the environment variable FENSAREX_OFFLINE is "1" (read at each call); otherwise
// true when this machine has a network interface that is up. The loopback interface counts,
// because the service the app talks to runs on this machine.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        private static readonly Abstractions.IConnectivity Instance = new ConnectivityImplementation();

        public static Abstractions.IConnectivity Current => Instance;
    }

    internal sealed class ConnectivityImplementation : Abstractions.IConnectivity
    {
        public bool IsConnected
        {
            get
            {
                if (Environment.GetEnvironmentVariable("FENSAREX_OFFLINE") == "1")
                {
                    return false;
                }

                try
                {
                    return NetworkInterface.GetAllNetworkInterfaces().Any(IsUp);
                }
                catch (NetworkInformationException)
                {
                    return false;
                }
            }
        }

        private static bool IsUp(NetworkInterface networkInterface)
        {
            if (networkInterface.OperationalStatus == OperationalStatus.Up)
            {
                return true;
            }

            // Linux reports the loopback interface's state as "unknown" even while it works; it
            // counts when it carries an address.
            return networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback
                && networkInterface.OperationalStatus == OperationalStatus.Unknown
                && networkInterface.GetIPProperties().UnicastAddresses.Count > 0;
        }
    }
}

namespace Plugin.Connectivity.Abstractions
{
    public interface IConnectivity
    {
        bool IsConnected { get; }
    }
}
