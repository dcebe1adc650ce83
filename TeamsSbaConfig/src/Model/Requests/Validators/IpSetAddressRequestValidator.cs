/*
 * Holds the shared rules for setting lists of addresses with matching subnets, and the IPv4 and
 * IPv6 subclasses add per-element format checks on top.
 */
using FluentValidation;

namespace TeamsSbaConfig.Model.Requests.Validators
{
    public class IpSetAddressRequestValidator<T> : AbstractValidator<T> where T : IpSetAddressRequest
    {
        public IpSetAddressRequestValidator()
        {
            RuleFor(a => a.IpAddresses).NotNull().NotEmpty();
            RuleFor(a => a.IpSubnets).NotNull().NotEmpty();
            // Pairs addresses with subnets by index, so two addresses need two subnets; null
            // arrays pass here because the rules above already report them.
            RuleFor(a => a).Must(a => a.IpAddresses == null || a.IpSubnets == null || a.IpAddresses.Length == a.IpSubnets.Length)
                           .WithMessage("Number of addresses must match number of subnets");
        }
    }

    public class Ip4SetAddressRequestValidator : IpSetAddressRequestValidator<Ip4SetAddressRequest>
    {
        /// <summary>
        /// The base constructor runs first, so the shared rules are registered before these
        /// per-element ones.
        /// </summary>
        public Ip4SetAddressRequestValidator()
        {
            RuleForEach(a => a.IpAddresses).ValidIp4Address();
            RuleForEach(a => a.IpSubnets).ValidIp4Netmask();
        }
    }

    public class Ip6SetAddressRequestValidator : IpSetAddressRequestValidator<Ip6SetAddressRequest>
    {
        public Ip6SetAddressRequestValidator()
        {
            RuleForEach(a => a.IpAddresses).ValidIp6Address();
            RuleForEach(a => a.IpSubnets).ValidIp6Netmask();
        }
    }
}
