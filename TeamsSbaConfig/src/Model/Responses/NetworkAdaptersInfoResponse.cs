/*
 * Plain data shapes describing one network adapter: identity, connection status, enabled flags,
 * DHCP and DNS details and MAC address, plus separate IPv4 and IPv6 configuration objects. Each
 * configuration holds address and subnet pairs, gateways and DNS servers. There is no behavior
 * here, and nothing in these classes sets defaults, so values come from whatever fills the
 * response.
 */
using System;
using System.Collections.Generic;

namespace TeamsSbaConfig.Model.Responses
{
    public class NetworkAdaptersInfoResponse
    {
        #region Properties



        /// <summary>
        /// UInt32, so the index can never be negative.
        /// </summary>
        public UInt32 Index
        {
            get;set;
        }

        public string Name
        {
            get; set;
        }

        public string Description
        {
            get; set;
        }

        public string NetConnectionID
        {
            get; set;
        }

        public NetConnectionStatus NetConnectionStatus
        {
            get; set;
        }

        public Availability Availability
        {
            get; set;
        }

        public bool NetEnabled
        {
            get; set;
        }

        public bool IsDisabled
        {
            get; set;
        }

        public bool DHCPEnabled
        {
            get; set;
        }

        public string DHCPServer
        {
            get; set;
        }

        public string DNSDomain
        {
            get; set;
        }

        public string MACAddress
        {
            get; set;
        }

        public bool IPEnabled
        {
            get; set;
        }

        public string SettingID
        {
            get; set;
        }

        /// <summary>
        /// IPv4 and IPv6 share the IPConfiguration type, and either stays null unless the code
        /// filling the response sets it.
        /// </summary>
        public IPConfiguration IP4Configuration
        {
            get;set;
        }

        public IPConfiguration IP6Configuration
        {
            get; set;
        }
        #endregion
    }
    public class IPConfiguration
    {
        public IEnumerable<IPAddressAndSubnet> IPAddressAndSubnet
        {
            get; set;
        }
        /// <summary>
        /// Gateways and DNS servers are kept as strings rather than parsed addresses, and as
        /// ordered sequences.
        /// </summary>
        public IEnumerable<string> DefaultIPGateway
        {
            get;set;
        }
        public IEnumerable<string> DNSServerSearchOrder
        {
            get;set;
        }
    }
}
