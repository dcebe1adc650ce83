/*
 * Checks an Ip4SimpleConfigRequest in a mode chosen by DhcpAddress and DhcpDns. In DHCP mode the
 * address, subnet and gateway must be left null or empty. In static mode the address and subnet
 * are required and must be valid, and any gateway must be valid and reachable. DNS servers follow
 * DhcpDns, which may be true only together with DHCP addressing.
 */
using FluentValidation;

namespace TeamsSbaConfig.Model.Requests.Validators
{
    public class Ip4SimpleConfigRequestValidator : AbstractValidator<Ip4SimpleConfigRequest>
    {
        public Ip4SimpleConfigRequestValidator()
        {
            RuleFor(x => x.IpAddress).NotEmpty().NotNull().When(x => !x.DhcpAddress)
                .WithMessage("Static IP4 address required");
            RuleFor(x => x.IpAddress).ValidIp4Address().When(x => !x.DhcpAddress)
                .WithMessage("Invalid static IP4 address");
            RuleFor(x => x.IpAddress).Must(string.IsNullOrEmpty).When(x => x.DhcpAddress)
                .WithMessage("IP address cannot be set in DHCP mode");
            RuleFor(x => x.IpSubnet).NotEmpty().NotNull().When(x => !x.DhcpAddress)
                .WithMessage("IP subnet required");
            RuleFor(x => x.IpSubnet).ValidIp4Netmask().When(x => !x.DhcpAddress)
                .WithMessage("Invalid IP subnet");
            RuleFor(x => x.IpSubnet).Must(string.IsNullOrEmpty).When(x => x.DhcpAddress)
                .WithMessage("IP subnet cannot be set in DHCP mode");

            // In static mode a set gateway also goes through the reachability rule below, which
            // still runs when this format check fails.
            RuleFor(x => x.DefaultGateway).ValidIp4Address().When(x => !x.DhcpAddress && !string.IsNullOrEmpty(x.DefaultGateway))
                .WithMessage("Invalid default gateway");
            RuleFor(x => x.DefaultGateway).Must(string.IsNullOrEmpty).When(x => x.DhcpAddress)
                .WithMessage("Default gateway cannot be set in DHCP mode");
            RuleFor(x => x.DefaultGateway).Must(ReachableDefaultGateway).When(x => !x.DhcpAddress && !string.IsNullOrEmpty(x.DefaultGateway))
                .WithMessage("Unreachable default gateway");


            RuleForEach(x => x.DnsServers).ValidIp4Address().When(x => !x.DhcpDns && x.DnsServers != null)
                .WithMessage("Invalid DNS server address");
            
            // Null and zero-length arrays both count as unset.
            RuleFor(x => x.DnsServers).Must(dnsServers => dnsServers == null || dnsServers.Length == 0).When(x => x.DhcpDns)
                .WithMessage("DNS servers cannot be set in DHCP DNS mode");
            // Static addressing with DHCP DNS fails, while DHCP addressing allows either DNS mode.
            RuleFor(x => x.DhcpDns).Equal(false).When(x => !x.DhcpAddress)
                .WithMessage("DNS must be static when address is static");
        }

        private bool ReachableDefaultGateway(Ip4SimpleConfigRequest simpleReq, string defaultGatewayStr)
        {
            // Tests the gateway against the request's own address and mask.
            return ValidatorHelper.IsAddressInSubnet(simpleReq.IpAddress, simpleReq.IpSubnet, defaultGatewayStr);
        }
    }
}
