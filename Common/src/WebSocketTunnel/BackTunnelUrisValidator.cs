using System.Net;
using System.Text.RegularExpressions;
using Common.Config;
using TrouterLibrary.Interfaces;

namespace Common.WebSocketTunnel
{
    /// <summary>
    /// Tells whether an address given for a back tunnel names a node of this deployment, so that a
    /// request cannot make a node open a tunnel to any host. Nodes are addressed by IP address, or
    /// by the deployment name under the CName domain.
    /// </summary>
    public abstract class BackTunnelUrisValidator
    {
        protected BackTunnelUrisValidator(ICommonConfiguration config, IEnvironmentInfo environmentInfo)
        {
        }

        /// <summary>A TCP port number, 1 to 65535.</summary>
        protected static bool IsPortValid(int? port)
        {
            return port is > IPEndPoint.MinPort and <= IPEndPoint.MaxPort;
        }

        /// <summary>
        /// The first label of a node's host name: an IPv4 address when nodes are addressed by IP,
        /// else the deployment name.
        /// </summary>
        protected static string GetFirstLevelTunnelHostnamePattern(ICommonConfiguration config, IEnvironmentInfo environmentInfo)
        {
            return config.AddressNodesByIpAddress
                ? @"(25[0-5]|2[0-4][0-9]|1?[0-9]?[0-9])(\.(25[0-5]|2[0-4][0-9]|1?[0-9]?[0-9])){3}"
                : Regex.Escape(config.DeploymentName);
        }
    }
}
