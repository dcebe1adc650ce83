/*
 * Checks an InternalPrivateNetworkRequest's IPv4 address, netmask, ping address and VLAN id.
 */
using FluentValidation;

namespace TeamsSbaConfig.Model.Requests.Validators
{
    public class InternalPrivateNetworkRequestValidator : AbstractValidator<InternalPrivateNetworkRequest>
    {
        public InternalPrivateNetworkRequestValidator()
        {
            RuleFor(x => x.IpAddress).ValidIp4Address();
            RuleFor(x => x.IpNetmask).ValidIp4Netmask();
            // Both ends are included, so 0 and 4096 pass and 4097 fails.
            RuleFor(x => x.VlanId).InclusiveBetween(0, 4096);
            RuleFor(x => x.PingIpAddress).ValidIp4Address();
        }
    }
}
