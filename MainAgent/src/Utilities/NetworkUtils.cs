using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MainAgent.Utilities
{
    public static class NetworkUtils
    {
        /// <summary>
        /// The first IPv4 address of an interface that is up, not loopback; loopback when there is
        /// no other.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            IPAddress address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return (address ?? IPAddress.Loopback).ToString();
        }
    }
}
