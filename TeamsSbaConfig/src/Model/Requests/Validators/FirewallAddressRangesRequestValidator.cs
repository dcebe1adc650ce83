/*
 * Requires a FirewallAddressRangesRequest to carry a non-empty RemoteAddress that passes
 * ValidFirewallAddressFilter.
 */
using FluentValidation;

namespace TeamsSbaConfig.Model.Requests.Validators
{
    public class FirewallAddressRangesRequestValidator : AbstractValidator<FirewallAddressRangesRequest>
    {
        public FirewallAddressRangesRequestValidator()
        {
            // The message, which lists every entry joined by commas, replaces only the filter
            // check's default message.
            RuleFor(x => x.RemoteAddress).NotEmpty().ValidFirewallAddressFilter()
                .WithMessage("Invalid address range filter: '{0}'", x => string.Join(", ", x.RemoteAddress));
        }
    }
}
