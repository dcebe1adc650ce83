/*
 * Exposes an HTTP API under api/network that reads and changes the network settings of this
 * machine's physical adapters. Reads come from WMI: GetAllNetworkInfoInternal pairs each physical
 * Win32_NetworkAdapter with its Win32_NetworkAdapterConfiguration by Index, copies matching
 * properties by reflection, and splits the address lists into IPv4 and IPv6 parts. Most IPv4
 * writes call WMI methods on the configuration instance, while IPv6 writes and the simple IPv4
 * path build netsh argument strings and run them through RunNetshCommand, which throws on any
 * non-zero exit code. IPv6 handlers turn a WMI index into a NetworkInterface through the adapter
 * GUID, compare current state with the request and run netsh adds before deletes. Commands run one
 * at a time and stop at the first failure, so changes already made stay applied.
 */
using FluentValidation;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using TeamsSbaConfig.Model.Requests;
using TeamsSbaConfig.Model.Responses;
using TeamsSbaConfig.Model.Requests.Validators;
using TeamsSbaConfig.PowerShellHosting;
using TeamsSbaConfig.NativeWin32;

namespace TeamsSbaConfig.Controllers
{
    [RoutePrefix("api/network")]
    public class NetworkController : WmiManagedController
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used both to start the process and in the log and error messages, so a failure message
        /// shows the full command line that was run.
        /// </summary>
        private const string c_netshCommand = "netsh.exe";

        [Route("")]
        public Task<IEnumerable<NetworkAdaptersInfoResponse>> GetNetworkInfo()
        {
            // Nothing is cached: every call runs one WMI query for the adapters plus one per
            // physical adapter, so the result always reflects the current state.
            return Task.FromResult(GetAllNetworkInfoInternal());
        }

        [Route("{index}")]
        public Task<NetworkAdaptersInfoResponse> GetNetworkInfo(int index)
        {
            // Only physical adapters are listed, so the index of a virtual adapter ends in the 400
            // response below, just like an index that doesn't exist.
            var adapter = GetAllNetworkInfoInternal().FirstOrDefault(a => a.Index == index);
            if (adapter == null)
            {
                throw new HttpResponseException(Request.CreateErrorResponse(System.Net.HttpStatusCode.BadRequest,
                    "Invalid adapter index"));
            }

            return Task.FromResult(adapter);
        }

        ///////
        // Enable/disable
        ///////
        [HttpPost]
        [Route("{index}/enable")]
        public Task EnableAdapter(int index)
        {
            // The route value is used here as the DeviceID key of Win32_NetworkAdapter, while the
            // configuration endpoints use the same number as the Index key of
            // Win32_NetworkAdapterConfiguration.
            string objectPath = $"Win32_NetworkAdapter.DeviceID='{index}'";
            // The null argument array means the WMI Enable method is called with no parameters.
            InvokeUint32ReturnMethod(ManagementPath.DefaultPath.Path, objectPath, "Enable", null);

            // The WMI call has already run synchronously, so a failure throws from the method
            // itself rather than through the returned task.
            return Task.FromResult(true);
        }

        [HttpPost]
        [Route("{index}/disable")]
        public Task DisableAdapter(int index)
        {
            string objectPath = $"Win32_NetworkAdapter.DeviceID='{index}'";
            InvokeUint32ReturnMethod(ManagementPath.DefaultPath.Path, objectPath, "Disable", null);

            return Task.FromResult(true);
        }

        ///////
        // IPv4 address
        ///////

        [Route("{index}/ip4/address")]
        public Task<IpAddressResponse> GetIp4Address(int index)
        {
            var adapter = GetAllNetworkInfoInternal().FirstOrDefault(a => a.Index == index);
            if (adapter == null)
            {
                throw new HttpResponseException(Request.CreateErrorResponse(System.Net.HttpStatusCode.BadRequest,
                    "Invalid adapter index"));
            }

            // When GetIpConfiguration found no IPv4 address for the adapter, IP4Configuration is
            // null and the response carries a null list instead of failing.
            var response = new IpAddressResponse
            {
                IPAddressAndSubnet = (adapter.IP4Configuration != null ? adapter.IP4Configuration.IPAddressAndSubnet : null)
            };
            return Task.FromResult(response);
        }

        [HttpPost]
        [Route("{index}/ip4/simpleConfig")]
        public async Task SimpleIp4Config(int index, Ip4SimpleConfigRequest req)
        {
            // Unlike the GET endpoints, an unknown index here throws ArgumentException rather than
            // building a 400 response.
            var adapter = GetAllNetworkInfoInternal().FirstOrDefault(n => n.Index == index);
            if (adapter == null)
            {
                throw new ArgumentException($"Cannot find interface with index {index}");
            }

            // netsh addresses the interface by its connection name, not by index, and every
            // command below quotes it so that names with spaces stay one argument.
            string adapterName = adapter.NetConnectionID;

            // see https://technet.microsoft.com/en-us/library/bb490931.aspx

            string netshArgs;

            if (!req.DhcpAddress)
            {
                netshArgs = $@"interface ip set address ""{adapterName}"" static {FormatIpAddress(req.IpAddress)} {FormatIpAddress(req.IpSubnet)} {(string.IsNullOrEmpty(req.DefaultGateway) ? string.Empty : FormatIpAddress(req.DefaultGateway))}";
                await RunNetshCommand(netshArgs);
            }
            else
            {
                // when DHCP is enabled, netsh sets the IP address; no need to proceed
                if (adapter.DHCPEnabled)
                {
                    // Only the address step is skipped; the DNS handling below still runs for a
                    // DHCP request.
                    log.Info("DHCP is already enabled for adapter {0}. Not re-enabling", index);
                }
                else
                {
                    netshArgs = $@"interface ip set address ""{adapterName}"" dhcp";
                    await RunNetshCommand(netshArgs);
                }
            }

            // DNS is handled separately from the address mode, with three outcomes: DNS from DHCP,
            // an ordered static list, or removal of every static entry when neither is requested.
            if (req.DhcpDns)
            {
                netshArgs = $@"interface ip set dns ""{adapterName}"" dhcp";
                await RunNetshCommand(netshArgs);
            }
            else if (req.DnsServers != null && req.DnsServers.Length > 0)
            {
                // The first server replaces the list; each later one is appended at position i +
                // 1, so for servers A, B, C the commands are "static A", then "add B index=2" and
                // "add C index=3", keeping the request's order.
                netshArgs = $@"interface ip set dns ""{adapterName}"" static {FormatIpAddress(req.DnsServers[0])}";
                await RunNetshCommand(netshArgs);

                for (int i = 1; i < req.DnsServers.Length; i++)
                {
                    netshArgs = $@"interface ip add dns ""{adapterName}"" {FormatIpAddress(req.DnsServers[i])} index={i + 1}";
                    await RunNetshCommand(netshArgs);
                }
            }
            else
            {
                netshArgs = $@"interface ip delete dns ""{adapterName}"" all";
                await RunNetshCommand(netshArgs);
            }
        }

        [HttpPost]
        [Route("{Index}/ip4/address")]
        public Task SetIp4Addresses(int Index, Ip4SetAddressRequest addressRequest)
        {
            // Here the route value is the Index key of the configuration instance, not the
            // adapter's DeviceID.
            string objectPath =
                $"Win32_NetworkAdapterConfiguration.Index='{Index}'";
            // EnableStatic takes two parallel arrays, addresses and subnet masks; they are passed
            // on as received, with no parsing in this method.
            InvokeUint32ReturnMethod(ManagementPath.DefaultPath.Path, objectPath, "EnableStatic",
                new object[] { addressRequest.IpAddresses, addressRequest.IpSubnets });

            return Task.FromResult(true);
        }

        [Route("{index}/ip6/address")]
        public Task<IpAddressResponse> GetIp6Address(int index)
        {
            var adapter = GetAllNetworkInfoInternal().FirstOrDefault(a => a.Index == index);
            if (adapter == null)
            {
                throw new HttpResponseException(Request.CreateErrorResponse(System.Net.HttpStatusCode.BadRequest,
                    "Invalid adapter index"));
            }

            var response = new IpAddressResponse
            {
                IPAddressAndSubnet = (adapter.IP6Configuration != null ? adapter.IP6Configuration.IPAddressAndSubnet : null)
            };
            return Task.FromResult(response);
        }

        [HttpPost]
        [Route("{index}/ip6/address")]
        public async Task SetIp6Addresses(int index, Ip6SetAddressRequest addressRequest)
        {
            // First - add the new ones
            var addressesAndSubnets = addressRequest.IpAddresses.Select((a, i) => new { Address = IPAddress.Parse(a), SubnetString = addressRequest.IpSubnets[i] });
            // GetNetworkInterface maps the WMI index to the .NET interface whose Name is the
            // connection name netsh expects; it throws ArgumentException when no interface
            // matches.
            var nic = GetNetworkInterface(index);

            foreach (var addressAndSubnet in addressesAndSubnets)
            {
                // IpSubnets must have at least as many entries as IpAddresses, since each address
                // takes the subnet at the same position; the subnet string is appended as written,
                // so 2001:db8::5 with "64" becomes 2001:db8::5/64.
                string netshArgs = $"interface ipv6 set address \"{nic.Name}\" {addressAndSubnet.Address.ToString()}/{addressAndSubnet.SubnetString}";
                await RunNetshCommand(netshArgs);
            }

            // Then - remove the deprecated ones that are in the system, but not in the list provided by the custom API
            var addressesToDelete = GetManualIp6Addresses(nic).Except(addressesAndSubnets.Select(x => x.Address));

            // Adds run before deletes, so an address present both on the adapter and in the
            // request is never removed; only manually set addresses are compared, by IPAddress
            // equality, so with manual ::1 and ::2 on the adapter and only ::2 requested, ::1 is
            // deleted.
            foreach (var address in addressesToDelete)
            {
                // e.g. "netsh interface ipv6 delete address "Ethernet" ff08::1"
                string netshArgs = $"interface ipv6 delete address \"{nic.Name}\" {address.ToString()}";
                await RunNetshCommand(netshArgs);
            }
        }

        ///////
        // Ip4 DHCP
        ///////
        [HttpPost]
        [Route("{Index}/ip4/dhcp")]
        public Task SetIp4Dhcp(int index)
        {
            // EnableDHCP takes no parameters and switches the configuration's IPv4 addressing to
            // DHCP.
            string objectPath = $"Win32_NetworkAdapterConfiguration.Index='{index}'";
            InvokeUint32ReturnMethod(ManagementPath.DefaultPath.Path, objectPath, "EnableDHCP", null);

            return Task.FromResult(true);
        }

        [HttpPost]
        [Route("{Index}/ip6/auto")]
        public async Task SetIp6Dhcp(int index)
        {
            // Automatic IPv6 is reached by removing what was set by hand: first every manual
            // address, then the ::/0 route through each current IPv6 gateway.
            var nic = GetNetworkInterface(index);
            var manualIp6Addresses = GetManualIp6Addresses(nic);

            IPInterfaceProperties properties;

            properties = nic.GetIPProperties();

            // Gateway addresses can carry a %scope suffix and can include IPv4 entries;
            // CleanIp6PercentSign drops the IPv4 ones and turns fe80::1%12 into fe80::1 before it
            // reaches netsh.
            var ip6Gateways = CleanIp6PercentSign(properties.GatewayAddresses.Select(g => g.Address));

            foreach (var address in manualIp6Addresses)
            {
                // e.g. "netsh interface ipv6 delete address "Ethernet" ff08::1"
                string netshArgs = $"interface ipv6 delete address \"{nic.Name}\" {address.ToString()}";
                await RunNetshCommand(netshArgs);
            }

            // The gateway sequence is lazy and is only read here, after the address deletes have
            // run.
            foreach (var gateway in ip6Gateways)
            {
                // netsh interface ipv6 del route ::/0 "Ethernet" ff05::f;

                string netshArgs = $"interface ipv6 delete route ::/0 \"{nic.Name}\" {gateway.ToString()}";
                await RunNetshCommand(netshArgs);
            }
        }

        ///////
        // Default IP gateways
        ///////
        // IP4
        [Route("{index}/ip4/gateway")]
        public Task<GatewaysResponse> GetDefaultIp4Gateways(int index)
        {
            // GetWmiSingleInstanceResult maps one configuration instance onto GatewaysResponse;
            // the WMI DefaultIPGateway array mixes both families, so it is filtered below.
            var qry = string.Format(
                "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE Index = {0}",
                index);
            var response =
                GetWmiSingleInstanceResult<GatewaysResponse>(ManagementPath.DefaultPath.Path, qry);

            if (response.DefaultIPGateway != null)
            {
                response.DefaultIPGateway = response.DefaultIPGateway.Where(g => IPAddress.Parse(g).AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToArray();
            }

            return Task.FromResult(response);
        }

        [Route("{index}/ip6/gateway")]
        public Task<GatewaysResponse> GetDefaultIp6Gateways(int index)
        {
            var qry = string.Format(
                "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE Index = {0}",
                index);
            var response =
                GetWmiSingleInstanceResult<GatewaysResponse>(ManagementPath.DefaultPath.Path, qry);

            if (response.DefaultIPGateway != null)
            {
                response.DefaultIPGateway = response.DefaultIPGateway.Where(g => IPAddress.Parse(g).AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6).ToArray();
            }

            return Task.FromResult(response);
        }


        [HttpPost]
        [Route("{Index}/ip4/gateway")]
        public Task SetDefaultIp4Gateways(int index, Ip4Array defaultGateways)
        {
            string objectPath =
                $"Win32_NetworkAdapterConfiguration.Index='{index}'";
            // Only the gateway array is passed to SetGateways, so no cost metrics are set here.
            InvokeUint32ReturnMethod(ManagementPath.DefaultPath.Path, objectPath, "SetGateways",
                new object[] { defaultGateways.Ip4Addresses });

            return Task.FromResult(true);
        }

        [HttpPost]
        [Route("{Index}/ip6/gateway")]
        public async Task SetDefaultIp6Gateways(int index, Ip6Array defaultGateways)
        {
            // We need to get the network adapter first (not just the config), to get "NetConnectionID" (instead of Description)
            var qry = $"SELECT * FROM Win32_NetworkAdapter WHERE Index = {index}";
            // Reads the adapter's NetConnectionID, which is the name netsh needs.
            var response = GetWmiSingleInstanceResult<WmiIp6Helper>(ManagementPath.DefaultPath.Path, qry);

            // This endpoint only adds default routes; IPv6 routes already on the adapter are left
            // in place.
            foreach (var gateway in defaultGateways.Ip6Addresses)
            {
                string netshArgs = $"interface ipv6 add route ::/0 \"{ response.NetConnectionID }\" { FormatIpAddress(gateway) }"; // no metric; let Windows pick one
                await RunNetshCommand(netshArgs);
            }
        }


        ///////
        // DNS
        ///////

        // IP4
        [Route("{index}/ip4/dns")]
        public Task<DnsServersResponse> GetIP4Dns(int index)
        {
            // Same single-instance read as the gateway endpoints; DNSServerSearchOrder also mixes
            // families and is filtered to IPv4 below.
            var qry = string.Format(
                "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE Index = {0}",
                index);
            var response =
                GetWmiSingleInstanceResult<DnsServersResponse>(ManagementPath.DefaultPath.Path,
                    qry);

            // Filter out  non-ipv4 addresses
            if (response.DNSServerSearchOrder != null)
            {
                response.DNSServerSearchOrder = response.DNSServerSearchOrder.Where(d => IPAddress.Parse(d).AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToArray();
            }

            return Task.FromResult(response);
        }


        [Route("{index}/ip6/dns")]
        public Task<DnsServersResponse> GetIP6Dns(int index)
        {
            // IPv6 DNS servers come from the .NET interface properties rather than WMI, and the
            // strings are returned without passing through CleanIp6PercentSign.
            var properties = GetNetworkInterface(index).GetIPProperties();
            var allIp6DnsServers = properties.DnsAddresses.Where(d => d.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6).Select(d => d.ToString());
            var response = new DnsServersResponse()
            {
                DNSServerSearchOrder = allIp6DnsServers
            };
            return Task.FromResult(response);
        }

        [HttpPost]
        [Route("{Index}/ip4/dns")]
        public Task SetIp4Dns(int index, Ip4Array dnsServers)
        {
            string objectPath =
                $"Win32_NetworkAdapterConfiguration.Index='{index}'";
            // The array goes to WMI unchanged; SetIp4DhcpDns relies on this by passing a null
            // array.
            InvokeUint32ReturnMethod(ManagementPath.DefaultPath.Path, objectPath,
                "SetDNSServerSearchOrder", new object[] { dnsServers.Ip4Addresses });

            return Task.FromResult(true);
        }
        [HttpPost]
        [Route("{Index}/ip6/dns")]
        public async Task SetIp6Dns(int index, Ip6Array dnsServers)
        {
            var nic = GetNetworkInterface(index);
            var properties = nic.GetIPProperties();

            // Current servers are reduced to IPv6 without the %scope suffix so that they compare
            // equal to the addresses parsed from the request.
            var cleanCurrentIp6Dns = CleanIp6PercentSign(properties.DnsAddresses);

            // add new IP6 DNS servers via netsh
            var requestedIp6Dns = dnsServers.Ip6Addresses.Select(d => IPAddress.Parse(d));
            // Except is a set difference by IPAddress equality, so duplicates collapse; with
            // current {A, B} and requested {B, C}, C is added here and A is removed below.
            var ip6DnsServersToAdd = requestedIp6Dns.Except(cleanCurrentIp6Dns);
            // netsh adds each new server to the existing list, so servers that are already present
            // keep their place and the request's order is not applied to them.
            foreach (var ipToAdd in ip6DnsServersToAdd)
            {
                string netshArgs = $"interface ipv6 add dnsserver \"{nic.Name}\" {ipToAdd.ToString()}";
                await RunNetshCommand(netshArgs);
            }

            // remove IP6 DNS servers that aren't in the new list via netsh
            var ip6DnsServersToRemove = cleanCurrentIp6Dns.Except(requestedIp6Dns);
            // Removal runs after the adds, so a server kept in the request is never dropped along
            // the way.
            foreach (var ipToRemove in ip6DnsServersToRemove)
            {
                string netshArgs = $"interface ipv6 delete dnsserver \"{nic.Name}\" {ipToRemove.ToString()}";
                await RunNetshCommand(netshArgs);
            }
        }

        [HttpPost]
        [Route("{Index}/ip4/dns/dhcp")]
        public Task SetIp4DhcpDns(int index)
        {
            // "WMI will interpret any null value as DHCP"
            return SetIp4Dns(index, new Ip4Array { Ip4Addresses = null });
        }

        [HttpPost]
        [Route("{Index}/ip6/dns/auto")]
        public async Task SetIp6AutoDns(int index)
        {
            // Every current IPv6 DNS entry is deleted, whatever its source; nothing is added back
            // by this endpoint.
            var nic = GetNetworkInterface(index);
            var properties = nic.GetIPProperties();

            var cleanCurrentIp6Dns = CleanIp6PercentSign(properties.DnsAddresses);

            // remove all current IP6 DNS servers via netsh
            var ip6DnsServersToRemove = cleanCurrentIp6Dns;
            foreach (var ipToRemove in ip6DnsServersToRemove)
            {
                string netshArgs = $"interface ipv6 delete dnsserver \"{nic.Name}\" {ipToRemove.ToString()}";
                await RunNetshCommand(netshArgs);
            }
        }

        /// <summary>
        /// Resolves a single adapter index, either from the MAC address or from the first adapter
        /// mapped as External, then reuses SimpleIp4Config with a static address, an optional
        /// gateway and one DNS server.
        /// </summary>
        [HttpPost]
        [Route("externalIpConfig")]
        public async Task SetExternalIpAddress(ExternalIPConfigRequest req)
        {
            // if the MAC address is populated, look up the adapter by MAC address
            // otherwise, set the address of the first external adapter

            var allNetworkInfo = GetAllNetworkInfoInternal();

            // -1 means no adapter has been chosen yet; only the branch with several matches checks
            // it.
            int adapterIndex = -1;

            // find the adapter mappings

            IEnumerable<NetworkAdapterMappingResponse> adapterMappings;
            var settings = new PowerShellHostSettings();
            // The SystemInfoController is created only to read the adapter mapping, which gives
            // each index its Internal or External type, and it is disposed straight after.
            using (var sysController = new SystemInfoController(settings))
            {
                var mappingResponse = await sysController.GetNetworkAdapterMapping();
                adapterMappings = mappingResponse.Results;
            }

            // if MAC has been provided, find the associated adapter amongst the SBA's inernal and external adapters
            // if MAC hasn't been provided, find the first external adapter
            if (!string.IsNullOrEmpty(req.mac_address))
            {
                log.Info("Request to set adapter with MAC address '{0}'", req.mac_address);

                // MAC addresses are compared ignoring case; the query is lazy and runs again on
                // each Count() and enumeration.
                var matchingAdapters = allNetworkInfo.Where(a => string.Equals(req.mac_address, a.MACAddress, StringComparison.OrdinalIgnoreCase));
                if (matchingAdapters == null)
                {
                    throw new ArgumentException($"Cannot find adapter with MAC address '{req.mac_address}'");
                }

                log.Info("Found {0} adapter(s) with MAC address '{1}'", matchingAdapters.Count(), req.mac_address);

                // MAC addresses aren't unique across all adapters, so we have to search for internal and external adapters that match
                if (matchingAdapters.Count() == 1)
                {
                    // A single match is used as is, without checking its mapping type.
                    var adapter = matchingAdapters.First();

                    adapterIndex = (int)adapter.Index;
                    log.Info($"Found single adapter index: {adapterIndex}, MAC: '{req.mac_address}'");
                }
                else
                {
                    // With several matches, the first adapter in WMI order whose mapping is
                    // Internal or External wins; with zero matches the loop does nothing and the
                    // exception below is thrown.
                    foreach (var adapter in matchingAdapters)
                    {
                        // find adapter mapping for the adapter index
                        var thisMapping = adapterMappings.FirstOrDefault(a => a.Index == (long)adapter.Index);
                        if (thisMapping != null)
                        {
                            if (thisMapping.AdapterType == AdapterType.Internal || thisMapping.AdapterType == AdapterType.External)
                            {
                                adapterIndex = (int)adapter.Index;

                                log.Info($"Found adapter index: {adapterIndex}, type: '{thisMapping.AdapterType}', MAC: '{req.mac_address}'");
                                break;
                            }
                        }
                    }

                    if (adapterIndex == -1)
                    {
                        throw new ArgumentException($"Cannot find any internal or external adapter with MAC address '{req.mac_address}'");
                    }
                }
            }
            else
            {
                log.Info("Request to set adapter without MAC address. Will set first external adapter");
                // Takes the first External entry in mapping order; its Index is not checked
                // against the physical adapter list here, but SimpleIp4Config throws
                // ArgumentException if it is not there.
                var extAdapter = adapterMappings.FirstOrDefault(m => m.AdapterType == AdapterType.External);
                if (extAdapter == null)
                {
                    throw new InvalidOperationException("Cannot find external adapter");
                }

                adapterIndex = extAdapter.Index;
            }

            log.Info($"SetExternalIpAddress: Setting interface index '{adapterIndex}'");

            // The request is validated before any netsh call, so a request that fails validation
            // changes nothing; ValidateAndThrow throws FluentValidation's ValidationException.
            var simpleReq = new Ip4SimpleConfigRequest
            {
                DhcpAddress = false,
                IpAddress = req.ip_address,
                IpSubnet = req.subnet_mask,
                DefaultGateway = req.default_gateway,
                DhcpDns = false,
                DnsServers = new string[] { req.dns_server }
            };

            var val = new Ip4SimpleConfigRequestValidator();
            val.ValidateAndThrow(simpleReq);

            await SimpleIp4Config(adapterIndex, simpleReq);
        }

        /// <summary>
        /// Builds one response per configuration row whose Index matches a physical adapter, in WMI
        /// order, and fills the scalar properties and both IP configurations.
        /// </summary>
        public static IEnumerable<NetworkAdaptersInfoResponse> GetAllNetworkInfoInternal()
        {
            var ret = new List<NetworkAdaptersInfoResponse>();

            // Get info from Win32_NetworkAdapter
            var qry = "SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter = True";
            // Searchers, collections and every ManagementObject are disposed through using blocks,
            // including the objects taken from the loops.
            using (var srch = new ManagementObjectSearcher(qry))
            using (var results = srch.Get())
            {
                foreach (ManagementObject result in results)
                {
                    using (result)
                    {
                        // Get 'Index'
                        // Index from Win32_NetworkAdapter == Index from Win32_NetworkAdapterConfiguration
                        var index = (uint)result.GetPropertyValue("Index");

                        // Get info from Win32_NetworkAdapterConfiguration
                        var qry2 = $"SELECT * FROM Win32_NetworkAdapterConfiguration WHERE Index = {index}";
                        using (var srch2 = new ManagementObjectSearcher(qry2))
                        using (var results2 = srch2.Get())
                        {
                            foreach (ManagementObject result2 in results2)
                            {
                                using (result2)
                                {
                                    var response = new NetworkAdaptersInfoResponse();
                                    ret.Add(response);

                                    // Adapter values are read before configuration values, so a
                                    // property name found on both takes the adapter's value;
                                    // IsDisabled is excluded because no WMI property of that name
                                    // exists, and the copy would otherwise throw.
                                    SetPropertyFromMultiWmiInstance(response, new[] { result, result2 },
                                        new[] {
                      "IsDisabled" // set in 2nd step
                                        });

                                    ////
                                    // Set property "IsDisabled" based on "ConfigManagerErrorCode"
                                    ////
                                    var errorCode = (uint)result.GetPropertyValue("ConfigManagerErrorCode");
                                    // ConfigManagerErrorCode 22 is read as disabled; every other
                                    // code gives false.
                                    response.IsDisabled = errorCode == 22;

                                    ////
                                    // Set IPv4 configuration
                                    ////
                                    response.IP4Configuration = GetIpConfiguration(result2, System.Net.Sockets.AddressFamily.InterNetwork);

                                    ////
                                    // Set IPv6 configuration
                                    ////
                                    response.IP6Configuration = GetIpConfiguration(result2, System.Net.Sockets.AddressFamily.InterNetworkV6);
                                }
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Copies every primitive, string or enum property of dst from the first WMI instance that
        /// has a property of the same name, matched case-sensitively. Other property types are
        /// skipped and left for the caller to set. A mappable property found in none of the sources
        /// throws ManagementException, so adding such a property to a response type needs a
        /// matching WMI name or an entry in the exclusion list.
        /// </summary>
        private static void SetPropertyFromMultiWmiInstance(object dst,
            IEnumerable<ManagementObject> src, IEnumerable<string> excludeProperties)
        {
            // Set destination properties from the source
            foreach (var dstProp in dst.GetType().GetProperties())
            {
                // check if we shoud exclude this property
                if (excludeProperties != null)
                {
                    if (excludeProperties.Contains(dstProp.Name)) continue;
                }

                // check if we have a mapping from WMI to object types
                var canSetType = CanSetTypeFromWmi(dstProp.PropertyType);
                if (!canSetType) continue;

                bool found = false;

                // The order of src is the priority: the search stops at the first instance that
                // has the name.
                foreach (var srcItem in src)
                {
                    // check if the destination property exist in the source
                    if (!srcItem.Properties.Cast<PropertyData>().Any(p => p.Name.Equals(dstProp.Name)))
                        continue;

                    SetPropertyFromWmiInstance(dst, srcItem, dstProp);

                    found = true;
                    break;
                }

                if (!found)
                {
                    // property not found. This probably means that we have a mistake in the code somewhere
                    throw new ManagementException(
                        $"Cannot find destination property '{dstProp.Name}' in source WMI");
                }
            }
        }

        /// <summary>
        /// Nullable types, DateTime and decimal are not primitive, so properties of those types are
        /// skipped by the copy.
        /// </summary>
        private static bool CanSetTypeFromWmi(Type type)
        {
            return (type.IsPrimitive || type == typeof(string) || type.IsEnum);
        }

        /// <summary>
        /// Writes one WMI value into one property of dst by reflection: non-enum values are set as
        /// WMI boxed them, and enum values are converted first.
        /// </summary>
        private static void SetPropertyFromWmiInstance(object dst, ManagementObject src,
            PropertyInfo dstProp)
        {
            // we are not super-type-aware here...
            var type = dstProp.PropertyType;

            // for an enum, uint is returned (so far, only Availability), but we need to convert it to an enum
            var value = src.GetPropertyValue(dstProp.Name);

            // In general, just doing dstProp.SetValue( (object)convertedValue) results in:
            // "Object does not match target type"
            if (!type.IsEnum)
            {
                dstProp.SetValue(dst, value);
            }
            else
            {
                // convert value to the destination enum type
                var newValue = Enum.ToObject(type, value);

                // assign it to the destination
                dstProp.SetValue(dst, newValue);
            }

        }

        private static IPConfiguration GetIpConfiguration(ManagementObject wmiAdapterConfig, System.Net.Sockets.AddressFamily addressFamily)
        {
            var ip4AdressesFromWmi = (string[])wmiAdapterConfig.GetPropertyValue("IPAddress");
            var ip4SubnetsFromWmi = (string[])wmiAdapterConfig.GetPropertyValue("IPSubnet");
            var defaultGatewayFromWmi = (string[])wmiAdapterConfig.GetPropertyValue("DefaultIPGateway");
            var dnsServerSearchOrderFromWmi = (string[])wmiAdapterConfig.GetPropertyValue("DNSServerSearchOrder");
            // A configuration with no addresses at all yields null for both families.
            if (ip4AdressesFromWmi == null)
            {
                return null;
            }

            var cleanIp4Addresses = ParseAddresses(ip4AdressesFromWmi, addressFamily);
            var cleanIp4Subnets = ParseAddresses(ip4SubnetsFromWmi, addressFamily);

            // Addresses exist but none in this family, so this family gets null as well.
            if (cleanIp4Addresses == null || cleanIp4Addresses.Count() == 0)
            {
                return null;
            }

            // After filtering, each address needs exactly one subnet entry; different counts throw
            // rather than pair the wrong values.
            if (cleanIp4Subnets == null || cleanIp4Addresses.Count() != cleanIp4Subnets.Count())
            {
                throw new ArgumentException("'IPAddress' and 'IPSubnet' count mismatch");
            }

            var retVal = new IPConfiguration();

            // IP4 addresses + subnets
            var addsAndSubnets = new List<IPAddressAndSubnet>();
            retVal.IPAddressAndSubnet = addsAndSubnets;

            for (int i = 0; i < cleanIp4Addresses.Count(); i++)
            {
                addsAndSubnets.Add(new IPAddressAndSubnet
                {
                    IPAddress = cleanIp4Addresses.ElementAt(i),
                    IPSubnet = cleanIp4Subnets.ElementAt(i)
                });
            }

            // Gateways and DNS servers are filtered the same way; they are left null when WMI
            // returned no array and empty when none are in this family.
            var defaultGateway = ParseAddresses(defaultGatewayFromWmi, addressFamily);
            if (defaultGateway != null)
            {
                retVal.DefaultIPGateway = defaultGateway.Select(a => a.ToString());
            }

            var dnsServerSearchOrder = ParseAddresses(dnsServerSearchOrderFromWmi, addressFamily);
            if (dnsServerSearchOrder != null)
            {
                retVal.DNSServerSearchOrder = dnsServerSearchOrder.Select(a => a.ToString());
            }

            return retVal;
        }

        /// <summary>
        /// Returns the entries of one family, keeping their order and text, null for null input,
        /// and an empty list when nothing matches. Every entry must parse as an IP address or the
        /// whole call throws.
        /// </summary>
        private static IEnumerable<string> ParseAddresses(string[] addresses, System.Net.Sockets.AddressFamily addressFamily)
        {

            if (addresses == null)
            {
                return null;
            }

            var retVal = new List<string>();
            foreach (var a in addresses)
            {
                IPAddress ip;
                if (!IPAddress.TryParse(a, out ip))
                {
                    throw new InvalidOperationException($"Cannot parse IP address '{a}");
                }

                var dotPartCount = a.Split(new char[] { '.' }).Length;
                if (addressFamily == System.Net.Sockets.AddressFamily.InterNetwork && dotPartCount == 4)
                {
                    retVal.Add(a);
                }
                else if (addressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && dotPartCount != 4)
                {
                    retVal.Add(a);
                }

            }
            return retVal;
        }

        /// <summary>
        /// Parses the value and returns the canonical text IPAddress produces, for example
        /// "2001:0db8::0001" becomes "2001:db8::1". A null, empty or unparsable value throws
        /// ArgumentException.
        /// </summary>
        private static string FormatIpAddress(string value)
        {
            IPAddress ip;
            if (string.IsNullOrEmpty(value) || !IPAddress.TryParse(value, out ip))
            {
                throw new ArgumentException($"Invalid IP address '{value}'");
            }

            return ip.ToString();
        }

        /// <summary>
        /// Holds the two Win32_NetworkAdapter properties the IPv6 paths need: the GUID used to find
        /// the .NET interface and the connection name netsh uses.
        /// </summary>
        private class WmiIp6Helper
        {
            public string GUID { get; set; }
            public string NetConnectionID { get; set; }
        }

        /// <summary>
        /// Maps a WMI adapter index to a .NET interface: the adapter's GUID is compared with
        /// NetworkInterface.Id using ordinal, case-sensitive equality. An adapter with no GUID, or
        /// one with no matching interface, throws ArgumentException.
        /// </summary>
        private NetworkInterface GetNetworkInterface(int index)
        {
            // We need to get the network adapter first (not just the config), to get the associated guid
            var qry = $"SELECT * FROM Win32_NetworkAdapter WHERE Index = {index}";
            var response = GetWmiSingleInstanceResult<WmiIp6Helper>(ManagementPath.DefaultPath.Path, qry);
            string guid = response.GUID;

            if (string.IsNullOrEmpty(guid))
            {
                throw new ArgumentException("Null/empty adapter.SettingID");
            }

            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id == guid);
            if (nic == null)
            {
                throw new ArgumentException($"Cannot find adapter with GUID '{guid}'");
            }

            return nic;
        }

        /// <summary>
        /// Returns the IPv6 unicast addresses whose suffix origin is Manual, so link-local and
        /// other automatically created addresses are never deleted by the callers. The sequence is
        /// lazy, so it is filtered again each time it is enumerated.
        /// </summary>
        private IEnumerable<IPAddress> GetManualIp6Addresses(NetworkInterface nic)
        {
            var properties = nic.GetIPProperties();
            return properties.UnicastAddresses
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && a.SuffixOrigin == SuffixOrigin.Manual)
                .Select(a => a.Address);
        }

        /// <summary>
        /// Checks that the code is running as a service, starts netsh in the current user's session
        /// and waits for it to exit. Any non-zero exit code throws InvalidOperationException, which
        /// stops the caller's remaining commands and leaves the earlier ones applied.
        /// </summary>
        private async Task RunNetshCommand(string netshArgs)
        {
            // netsh commands are executed in user context. Therefore, we must start a process in current user session outside
            // the service session. 
            ExecuteController.VerifyRunningAsService();

            log.Info("Running netsh command '{0}' with args: '{1}'", c_netshCommand, netshArgs);

            var netshProcess = CreateProcessAsUserMethods.StartProcessAsCurrentUser(c_netshCommand, netshArgs);
            await netshProcess.WaitForExit();

            int exitCode = netshProcess.ProcessStatusResponse.ExitCode;
            if (exitCode != 0)
            {
                throw new InvalidOperationException($"{c_netshCommand} {netshArgs} returned error {exitCode}");
            }
        }

        // "Unicast IPv6 addresses will contain an optional suffix separated by a percent sign (“%”), such as
        // fe80::7526:f3d0:f423:ca55%13"
        // See: https://docs.microsoft.com/en-us/dotnet/framework/network-programming/socket-permissions-in-the-runtime
        // Also, see: https://msdn.microsoft.com/en-us/library/windows/desktop/ms681826%28v=vs.85%29.aspx#unc_addresses

        // In short: remove the percent sign and the suffix following it.
        private IEnumerable<IPAddress> CleanIp6PercentSign(IEnumerable<IPAddress> ip6Address)
        {
            // Also drops non-IPv6 entries; the round trip through the string clears the scope, so
            // fe80::1%13 becomes fe80::1 and can equal an address parsed from a request. The
            // result is lazy and is recomputed on each enumeration.
            return ip6Address.Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6).Select(a => a.ToString().Split(new char[] { '%' })[0]).Select(a => IPAddress.Parse(a));
        }
    }
}
