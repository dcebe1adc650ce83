/*
 * Requires a non-empty Ip6Addresses array whose every entry is non-empty and passes
 * ValidIp6Address.
 */
using FluentValidation;

namespace TeamsSbaConfig.Model.Requests.Validators
{
    public class Ip6ArrayValidator : AbstractValidator<Ip6Array>
    {
        public Ip6ArrayValidator()
        {
            RuleFor(a => a.Ip6Addresses).NotEmpty();
            RuleForEach(a => a.Ip6Addresses).NotEmpty().ValidIp6Address();
        }
    }
}
