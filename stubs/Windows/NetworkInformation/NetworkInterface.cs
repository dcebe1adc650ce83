// Stand-in for System.Net.NetworkInformation's adapters (NetworkInterface, its addresses, gateways and DNS servers)
// as Windows reports them: the network adapters of the WMI stand-in (Win32_NetworkAdapter with its
// Win32_NetworkAdapterConfiguration, in <state>/wmi), not this Linux machine's interfaces. Compiled as source into
// the caller's project, which leaves the framework's System.Net.NetworkInformation out of its compile (see
// Directory.Build.targets), so these types take the framework types' place there. An adapter's Id is its GUID,
// its Name its NetConnectionID; the addresses are read when GetIPProperties is called.

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.Sockets;

namespace System.Net.NetworkInformation
{
    internal enum NetworkInterfaceType
    {
        Unknown = 1,
        Ethernet = 6,
        Loopback = 24
    }

    internal enum OperationalStatus
    {
        Up = 1,
        Down = 2
    }

    internal enum SuffixOrigin
    {
        Other = 0,
        Manual = 1,
        WellKnown = 2,
        OriginDhcp = 3,
        LinkLayerAddress = 4,
        Random = 5
    }

    internal sealed class PhysicalAddress
    {
        private readonly byte[] _address;

        public PhysicalAddress(byte[] address)
        {
            _address = address;
        }

        /// <summary>From WMI's form, e.g. 00:15:5D:01:02:01.</summary>
        public static PhysicalAddress Parse(string address)
        {
            return new PhysicalAddress(string.IsNullOrEmpty(address) ? new byte[0]
                : address.Split(':', '-').Select(part => byte.Parse(part, NumberStyles.HexNumber)).ToArray());
        }

        public byte[] GetAddressBytes()
        {
            return (byte[])_address.Clone();
        }

        /// <summary>Upper-case hex without separators, e.g. 00155D010201.</summary>
        public override string ToString()
        {
            return string.Concat(_address.Select(b => b.ToString("X2")));
        }
    }

    internal sealed class UnicastIPAddressInformation
    {
        internal UnicastIPAddressInformation(IPAddress address, SuffixOrigin suffixOrigin)
        {
            Address = address;
            SuffixOrigin = suffixOrigin;
        }

        public IPAddress Address { get; }

        public SuffixOrigin SuffixOrigin { get; }
    }

    internal sealed class GatewayIPAddressInformation
    {
        internal GatewayIPAddressInformation(IPAddress address)
        {
            Address = address;
        }

        public IPAddress Address { get; }
    }

    internal sealed class IPInterfaceProperties
    {
        internal IPInterfaceProperties(ManagementBaseObject configuration)
        {
            string[] addresses = Strings(configuration, "IPAddress");
            bool dhcp = configuration["DHCPEnabled"] is bool enabled && enabled;
            // Without router advertisements here, an IPv6 address other than a link-local one was set by hand.
            UnicastAddresses = addresses.Select(IPAddress.Parse).Select(address => new UnicastIPAddressInformation(address,
                address.AddressFamily == AddressFamily.InterNetwork ? (dhcp ? SuffixOrigin.OriginDhcp : SuffixOrigin.Manual)
                : address.IsIPv6LinkLocal ? SuffixOrigin.LinkLayerAddress : SuffixOrigin.Manual)).ToList();
            GatewayAddresses = Strings(configuration, "DefaultIPGateway").Select(gateway => new GatewayIPAddressInformation(IPAddress.Parse(gateway))).ToList();
            DnsAddresses = Strings(configuration, "DNSServerSearchOrder").Select(IPAddress.Parse).ToList();
        }

        public IEnumerable<UnicastIPAddressInformation> UnicastAddresses { get; }

        public IEnumerable<GatewayIPAddressInformation> GatewayAddresses { get; }

        public IEnumerable<IPAddress> DnsAddresses { get; }

        private static string[] Strings(ManagementBaseObject configuration, string property)
        {
            return configuration[property] as string[] ?? new string[0];
        }
    }

    internal sealed class NetworkInterface
    {
        private readonly uint _index;
        private readonly string _mac;

        private NetworkInterface(ManagementBaseObject adapter)
        {
            _index = (uint)adapter["Index"];
            Id = (string)adapter["GUID"];
            Name = (string)adapter["NetConnectionID"];
            Description = (string)adapter["Name"];
            _mac = (string)adapter["MACAddress"];
            OperationalStatus = adapter["NetEnabled"] is bool enabled && enabled ? OperationalStatus.Up : OperationalStatus.Down;
        }

        public string Id { get; }

        public string Name { get; }

        public string Description { get; }

        public NetworkInterfaceType NetworkInterfaceType
        {
            get { return NetworkInterfaceType.Ethernet; }
        }

        public OperationalStatus OperationalStatus { get; }

        public static NetworkInterface[] GetAllNetworkInterfaces()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter = True"))
            {
                return searcher.Get().Cast<ManagementBaseObject>().Select(adapter => new NetworkInterface(adapter)).ToArray();
            }
        }

        public PhysicalAddress GetPhysicalAddress()
        {
            return PhysicalAddress.Parse(_mac);
        }

        /// <exception cref="NetworkInformationException">The adapter has no configuration.</exception>
        public IPInterfaceProperties GetIPProperties()
        {
            using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_NetworkAdapterConfiguration WHERE Index = {_index}"))
            {
                ManagementBaseObject configuration = searcher.Get().Cast<ManagementBaseObject>().FirstOrDefault()
                    ?? throw new NetworkInformationException(2);
                return new IPInterfaceProperties(configuration);
            }
        }
    }

    internal sealed class NetworkInformationException : Exception
    {
        public NetworkInformationException(int errorCode)
            : base("The system cannot find the file specified.")
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
