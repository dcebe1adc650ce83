/*
 * Custom FluentValidation property checks for IPv4 and IPv6 addresses and masks, file system
 * paths, and firewall address filters, exposed as rule-builder extension methods. Each validator
 * reads the property as a string or string sequence and fails on null or empty values. The netmask
 * and firewall validators reuse the static IPv4 helpers, so the four-part address rule holds
 * wherever an IPv4 address is checked. A separate helper compares two addresses under a mask.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using FluentValidation;
using FluentValidation.Validators;

namespace TeamsSbaConfig.Model.Requests.Validators
{
    /// <summary>
    /// Each method attaches one validator instance to the rule, so rule chains can call these
    /// checks by name.
    /// </summary>
    public static class ValidatorExtensiosns
    {
        public static IRuleBuilderOptions<T, string> ValidIp4Address<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            return ruleBuilder.SetValidator(new IP4AddressValidator());
        }

        public static IRuleBuilderOptions<T, string> ValidIp4Netmask<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            return ruleBuilder.SetValidator(new Ip4NetmaskValidator());
        }

        public static IRuleBuilderOptions<T, string> ValidIp6Address<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            return ruleBuilder.SetValidator(new IP6AddressValidator());
        }

        public static IRuleBuilderOptions<T, string> ValidIp6Netmask<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            return ruleBuilder.SetValidator(new IP6NetmaskValidator());
        }

        public static IRuleBuilderOptions<T, string> ValidFilePath<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            return ruleBuilder.SetValidator(new ValidFilePathValidator());
        }

        public static IRuleBuilderOptions<T, string> DirectoryExists<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            return ruleBuilder.SetValidator(new DirectoryExistsValidator());
        }

        public static IRuleBuilderOptions<T, string> FileExists<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            return ruleBuilder.SetValidator(new FileExistsValidator());
        }

        public static IRuleBuilderOptions<T, string> FullPath<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            return ruleBuilder.SetValidator(new FullPathValidator());
        }

        public static IRuleBuilderOptions<T, IEnumerable<string>> ValidFirewallAddressFilter<T>(this IRuleBuilder<T, IEnumerable<string>> ruleBuilder)
        {
            return ruleBuilder.SetValidator(new FirewallAddressFilterValidator());
        }
    }

    /// <summary>
    /// IsValidIp4String is static so that other validators can check addresses without a rule
    /// context.
    /// </summary>
    public class IP4AddressValidator : PropertyValidator
    {
        public IP4AddressValidator() : this("'{PropertyName}' with value '{PropertyValue}' is not a valid IP4 address") { }

        public IP4AddressValidator(string errorMessage) : base(errorMessage) { }

        protected override bool IsValid(PropertyValidatorContext context)
        {
            return IsValidIp4String(context.PropertyValue as string);
        }

        public static bool IsValidIp4String(string ipString)
        {
            if (string.IsNullOrEmpty(ipString))
                return false;

            var strs = ipString.Split('.');

            if (strs.Length != 4)
                return false;

            IPAddress ip;
                
            return IPAddress.TryParse(ipString, out ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        }
    }

    public class Ip4NetmaskValidator : IP4AddressValidator
    {
        public Ip4NetmaskValidator() : base("'{PropertyName}' with value '{PropertyValue}' is not a valid IP4 netmask") { }

        /// <summary>
        /// Runs the address check first. The static helper repeats it, so the mask test only ever
        /// sees a parsed four-part address.
        /// </summary>
        protected override bool IsValid(PropertyValidatorContext context)
        {
            // First check this is a valid IP4 address
            if (!base.IsValid(context))
                return false;

            return IsValidIp4NetmaskString(context.PropertyValue as string);
        }

        public static bool IsValidIp4NetmaskString(string ipString)
        {
            if (!IP4AddressValidator.IsValidIp4String(ipString))
                return false;

            var bytes = IPAddress.Parse(ipString).GetAddressBytes();

            // Set at the first 0 bit and never cleared.
            bool bFoundZerro = false;

            foreach(var b in bytes)
            {
                for(int i = 7; i >= 0; i--)
                {
                    // Builds a mask for bit i, running from 128 down to 1.
                    var bb = (byte)(1 << i);
                    if ((b & bb) == bb)
                    {
                        if (bFoundZerro)
                        {
                            // We already found 0 bit, now we have demanded 1 bit. This is test 101111110
                            return false;
                        }
                    }
                    else
                    {
                        // Keep 1's and now look for 0
                        bFoundZerro = true;
                    }
                }
            }

            return true;
        }
    }

    public class IP6AddressValidator : PropertyValidator
    {
        public IP6AddressValidator() : base("'{PropertyName}' with value '{PropertyValue}' is not a valid IP6 address") { }

        /// <summary>
        /// Unlike the IPv4 check, there is no part count: any string that parses to an IPv6-family
        /// address passes.
        /// </summary>
        protected override bool IsValid(PropertyValidatorContext context)
        {
            var propVal = context.PropertyValue as string;

            if(string.IsNullOrEmpty(propVal))
                return false;

            IPAddress ip;
            return IPAddress.TryParse(propVal, out ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
        }
    }

    public class IP6NetmaskValidator : PropertyValidator
    {
        public IP6NetmaskValidator() : base("'{PropertyName}' with value '{PropertyValue}' is not a valid IP6 netmask") { }

        /// <summary>
        /// Expects a prefix length rather than a mask address: '64' passes, while 'ffff:ffff::' and
        /// '129' fail.
        /// </summary>
        protected override bool IsValid(PropertyValidatorContext context)
        {
            var propVal = context.PropertyValue as string;

            if (string.IsNullOrEmpty(propVal))
                return false;

            int netmask;
            return int.TryParse(propVal, out netmask) && (netmask >= 0 && netmask <= 128);
        }
    }

    public class ValidFilePathValidator : PropertyValidator
    {
        /// <summary>
        /// A character class holding every character that Path.GetInvalidPathChars returns, escaped
        /// so that none of them acts as a regex metacharacter.
        /// </summary>
        System.Text.RegularExpressions.Regex _reInvalidFilePath;
        public ValidFilePathValidator() : base("'{PropertyName}' with value '{PropertyValue}' is not a valid file path") 
        {
            var invalidFilePathChars = new string(Path.GetInvalidPathChars());
            var re = System.Text.RegularExpressions.Regex.Escape(invalidFilePathChars);

            _reInvalidFilePath = new System.Text.RegularExpressions.Regex(@"[" + re + @"]",
                System.Text.RegularExpressions.RegexOptions.Compiled);
        }

        protected override bool IsValid(PropertyValidatorContext context)
        {
            var filePath = context.PropertyValue as string;

            if (string.IsNullOrEmpty(filePath))
                return false;

            // One such character anywhere fails the value. Characters that are invalid only in
            // file names, such as '*' or '?', are not in that set and pass.
            return !_reInvalidFilePath.IsMatch(filePath);
        }
    }

    public class DirectoryExistsValidator : PropertyValidator
    {
        public DirectoryExistsValidator() : base("'{PropertyName}' with value '{PropertyValue}' is invalid. Directory does not exist") { }

        protected override bool IsValid(PropertyValidatorContext context)
        {
            var filePath = context.PropertyValue as string;

            if (string.IsNullOrEmpty(filePath))
                return false;

            try
            {
                // Checks the parent of the value, so 'C:\logs\app.log' needs 'C:\logs' to exist. A
                // root such as 'C:\' has no parent and fails, and any exception from path parsing
                // also gives false.
                var dir = Path.GetDirectoryName(filePath);

                if (string.IsNullOrEmpty(dir))
                    return false;

                return Directory.Exists(dir);
            }
            catch { }
            return false;
        }
    }

    public class FileExistsValidator : PropertyValidator
    {
        public FileExistsValidator() : base("'{PropertyName}' with value '{PropertyValue}' is invalid. File does not exist") { }

        protected override bool IsValid(PropertyValidatorContext context)
        {
            var filePath = context.PropertyValue as string;

            if (string.IsNullOrEmpty(filePath))
                return false;

            // File.Exists returns false rather than throwing for a malformed path, so bad paths
            // simply fail.
            return File.Exists(filePath);
        }
    }

    public class FullPathValidator : PropertyValidator
    {
        public FullPathValidator() : base("'{PropertyName}' with value '{PropertyValue}' is not a full path") { }

        protected override bool IsValid(PropertyValidatorContext context)
        {
            var filePath = context.PropertyValue as string;

            if (string.IsNullOrEmpty(filePath))
                return false;

            try
            {
                // Rooted is not the same as fully qualified: '\temp\x' and 'C:x' both pass.
                return Path.IsPathRooted(filePath);
            }
            catch { }
            return false;
        }
    }

    public class FirewallAddressFilterValidator : PropertyValidator
    {
        public FirewallAddressFilterValidator() : base("'{PropertyName}' with value '{PropertyValue}' is not a valid firewall address filter") { }

        protected override bool IsValid(PropertyValidatorContext context)
        {
            var maskList = context.PropertyValue as IEnumerable<string>;

            if (maskList == null || maskList.Count() == 0)
                return false;
            
            try
            {
                if (maskList.Contains("Any"))
                {
                    return maskList.Count() == 1;
                }

                foreach(var addrMask in maskList)
                {
                    var addr = addrMask.Split('/');

                    // Skip addrress/mask/mask
                    if (addr.Length > 2)
                        continue;

                    // Return false for invalid address
                    if (!IP4AddressValidator.IsValidIp4String(addr[0]))
                        return false;

                    // parse subnet
                    if (addr.Length == 2)
                    {
                        var subnet = addr[1];

                        if (!Ip4NetmaskValidator.IsValidIp4NetmaskString(subnet))
                        {
                            // Return false for any other type of subnet
                            int subnetInt;
                            if (!int.TryParse(subnet, out subnetInt) || subnetInt < 0 || subnetInt > 32)
                                return false;
                        }
                    }
                }

                return true;
            }
            catch {}

            // Any exception while walking the list, such as Split on a null entry, ends here as a
            // failure.
            return false;
        }
    }

    static class ValidatorHelper
    {
        public static bool IsAddressInSubnet(string ipAddressStr1, string ipSubnetStr, string ipAddressStr2)
        {
            if (string.IsNullOrEmpty(ipAddressStr2) ||
                string.IsNullOrEmpty(ipAddressStr1) ||
                string.IsNullOrEmpty(ipSubnetStr))
                return false;

            IPAddress ipAddress;
            if (!IPAddress.TryParse(ipAddressStr1, out ipAddress))
                return false;

            IPAddress ipSubnet;
            if (!IPAddress.TryParse(ipSubnetStr, out ipSubnet))
                return false;

            IPAddress ipAddress2;
            if (!IPAddress.TryParse(ipAddressStr2, out ipAddress2))
                return false;

            // Only the first four bytes of each address are read. The byte order BitConverter uses
            // does not matter, because both sides go through the same bitwise AND.
            uint ipAddressBin = BitConverter.ToUInt32(ipAddress.GetAddressBytes(), 0);
            uint ipSubnetBin = BitConverter.ToUInt32(ipSubnet.GetAddressBytes(), 0);

            uint ipAddress2Bin = BitConverter.ToUInt32(ipAddress2.GetAddressBytes(), 0);

            if ((ipAddressBin & ipSubnetBin) != (ipAddress2Bin & ipSubnetBin))
                return false;

            return true;
        }
    }
}
