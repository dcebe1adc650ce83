// Stand-in for the WMI methods the callers invoke (System.Management, see Management.cs): enabling and disabling a
// network adapter (Win32_NetworkAdapter) and setting its addresses, gateways and DNS servers
// (Win32_NetworkAdapterConfiguration). A method changes the instance's properties, which are then stored; it
// returns 0 or the WMI error code, whose text the class describes in the method's ValueMap and Values qualifiers.
// The IPAddress, IPSubnet, DefaultIPGateway and DNSServerSearchOrder arrays hold IPv4 and IPv6 entries: these
// methods change the IPv4 ones.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace System.Management
{
    internal static class WmiMethods
    {
        private delegate uint Method(Dictionary<string, object> instance, object[] args);

        private static readonly Dictionary<string, Method> Methods = new Dictionary<string, Method>(StringComparer.OrdinalIgnoreCase)
        {
            ["Win32_NetworkAdapter.Enable"] = (instance, args) => SetEnabled(instance, true),
            ["Win32_NetworkAdapter.Disable"] = (instance, args) => SetEnabled(instance, false),
            ["Win32_NetworkAdapterConfiguration.EnableStatic"] = EnableStatic,
            ["Win32_NetworkAdapterConfiguration.EnableDHCP"] = (instance, args) =>
            {
                instance["DHCPEnabled"] = true;
                return 0;
            },
            ["Win32_NetworkAdapterConfiguration.SetGateways"] = (instance, args) => SetIp4List(instance, "DefaultIPGateway", args.ElementAtOrDefault(0) as string[], 71),
            ["Win32_NetworkAdapterConfiguration.SetDNSServerSearchOrder"] = (instance, args) => SetIp4List(instance, "DNSServerSearchOrder", args.ElementAtOrDefault(0) as string[], 70),
        };

        private static readonly Dictionary<uint, string> ConfigurationErrors = new Dictionary<uint, string>
        {
            [0] = "Successful completion, no reboot required",
            [1] = "Successful completion, reboot required",
            [64] = "Method not supported on this platform",
            [65] = "Unknown failure",
            [66] = "Invalid subnet mask",
            [68] = "Invalid input parameter",
            [70] = "Invalid IP address",
            [71] = "Invalid gateway IP address",
            [84] = "IP not enabled on adapter",
        };

        public static uint Invoke(string className, string methodName, Dictionary<string, object> instance, object[] args)
        {
            Method method;
            if (!Methods.TryGetValue(className + "." + methodName, out method))
            {
                throw new ManagementException("Method not found");
            }
            return method(instance, args);
        }

        public static List<MethodData> Describe(string className)
        {
            return Methods.Keys.Where(key => key.StartsWith(className + ".", StringComparison.OrdinalIgnoreCase))
                .Select(key => new MethodData(key.Substring(className.Length + 1), new[]
                {
                    new QualifierData("ValueMap", ConfigurationErrors.Keys.Select(code => code.ToString()).ToArray()),
                    new QualifierData("Values", ConfigurationErrors.Values.ToArray())
                })).ToList();
        }

        /// <summary>ConfigManagerErrorCode 22 is "this device is disabled".</summary>
        private static uint SetEnabled(Dictionary<string, object> instance, bool enabled)
        {
            instance["ConfigManagerErrorCode"] = enabled ? 0u : 22u;
            instance["NetEnabled"] = enabled;
            instance["NetConnectionStatus"] = enabled ? 2u : 0u;
            return 0;
        }

        private static uint EnableStatic(Dictionary<string, object> instance, object[] args)
        {
            string[] addresses = args.ElementAtOrDefault(0) as string[];
            string[] masks = args.ElementAtOrDefault(1) as string[];
            if (!(instance.GetValueOrDefault("IPEnabled") is bool ipEnabled && ipEnabled))
            {
                return 84;
            }
            if (addresses == null || masks == null || addresses.Length == 0 || addresses.Length != masks.Length)
            {
                return 68;
            }
            if (!addresses.All(IsIp4))
            {
                return 70;
            }
            if (!masks.All(IsIp4Mask))
            {
                return 66;
            }
            string[] ip6Subnets = Ip6Subnets(instance).ToArray();
            instance["IPAddress"] = addresses.Concat(Ip6Entries(instance, "IPAddress")).ToArray();
            instance["IPSubnet"] = masks.Concat(ip6Subnets).ToArray();
            instance["DHCPEnabled"] = false;
            instance["DHCPServer"] = null;
            return 0;
        }

        /// <summary>Replaces the IPv4 entries of the list; null empties them.</summary>
        private static uint SetIp4List(Dictionary<string, object> instance, string property, string[] values, uint invalid)
        {
            if (values != null && !values.All(IsIp4))
            {
                return invalid;
            }
            instance[property] = (values ?? new string[0]).Concat(Ip6Entries(instance, property)).ToArray();
            return 0;
        }

        private static IEnumerable<string> Ip6Entries(Dictionary<string, object> instance, string property)
        {
            return (instance.GetValueOrDefault(property) as string[] ?? new string[0]).Where(entry => entry.Contains(':'));
        }

        /// <summary>The subnets (prefix lengths) of the IPv6 addresses, which follow the IPv4 ones pairwise.</summary>
        private static IEnumerable<string> Ip6Subnets(Dictionary<string, object> instance)
        {
            string[] addresses = instance.GetValueOrDefault("IPAddress") as string[] ?? new string[0];
            string[] subnets = instance.GetValueOrDefault("IPSubnet") as string[] ?? new string[0];
            return addresses.Select((address, i) => new { address, subnet = subnets.ElementAtOrDefault(i) })
                .Where(pair => pair.address.Contains(':')).Select(pair => pair.subnet);
        }

        private static bool IsIp4(string value)
        {
            IPAddress address;
            return IPAddress.TryParse(value, out address) && address.AddressFamily == AddressFamily.InterNetwork && value.Split('.').Length == 4;
        }

        private static bool IsIp4Mask(string value)
        {
            if (!IsIp4(value))
            {
                return false;
            }
            uint mask = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(IPAddress.Parse(value).GetAddressBytes(), 0));
            return (~mask & (~mask + 1)) == 0;
        }
    }
}
