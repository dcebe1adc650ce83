namespace TeamsSbaConfig.Model.Requests
{
    public class Ip4Array
    {
        public string[] Ip4Addresses { get; set; }
    }

    public class Ip6Array
    {
        public string[] Ip6Addresses { get; set; }
    }

    /// <summary>
    /// Static or DHCP address and DNS of one adapter.
    /// </summary>
    public class Ip4SimpleConfigRequest
    {
        public bool DhcpAddress { get; set; }
        public string IpAddress { get; set; }
        public string IpSubnet { get; set; }
        public string DefaultGateway { get; set; }
        public bool DhcpDns { get; set; }
        public string[] DnsServers { get; set; }
    }

    /// <summary>
    /// Addresses with their subnets, pairwise.
    /// </summary>
    public class IpSetAddressRequest
    {
        public string[] IpAddresses { get; set; }
        public string[] IpSubnets { get; set; }
    }

    public class Ip4SetAddressRequest : IpSetAddressRequest
    {
    }

    public class Ip6SetAddressRequest : IpSetAddressRequest
    {
    }

    /// <summary>
    /// Address of the external adapter with the given MAC address (names as in sba.info).
    /// </summary>
    public class ExternalIPConfigRequest
    {
        public string mac_address { get; set; }
        public string ip_address { get; set; }
        public string subnet_mask { get; set; }
        public string default_gateway { get; set; }
        public string dns_server { get; set; }
    }

    public class InternalPrivateNetworkRequest
    {
        public string IpAddress { get; set; }
        public string IpNetmask { get; set; }
        public int VlanId { get; set; }
        public string PingIpAddress { get; set; }
    }
}
