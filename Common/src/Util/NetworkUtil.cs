#nullable enable
namespace Common.Util
{
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// General networking utils.
    /// </summary>
    public static class NetworkUtil
    {
        /// <summary>
        /// Returns true if the given IP address is IPV6, false if it's IPv4. Returns null if the given IP address cannot be parsed.
        /// </summary>
        public static bool? IsIpV6Address(string ipAddress)
        {
            // A null or unparsable string gives null rather than false, so callers can tell bad
            // input apart from IPv4.
            if (!IPAddress.TryParse(ipAddress, out var parsed))
            {
                return null;
            }

            return parsed.AddressFamily == AddressFamily.InterNetworkV6;
        }
    }
}
