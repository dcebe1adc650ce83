using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using PublicOvocConnectorService.Model;

namespace PublicOvocConnectorService.Utilities
{
    public static class NetworkUtils
    {
        /// <summary>
        /// The network adapters of this machine, as the system lists them now.
        /// </summary>
        public static IEnumerable<NetworkAdaptersInfo> GetAllNetworkInfoInternal()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Select(ni => new NetworkAdaptersInfo { Description = ni.Description, NetConnectionID = ni.Name })
                .ToList();
        }
    }
}
