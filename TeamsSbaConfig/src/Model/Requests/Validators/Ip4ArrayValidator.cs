/*
 * Requires a non-empty Ip4Addresses array whose every entry is non-empty and passes
 * ValidIp4Address.
 */
using FluentValidation;

namespace TeamsSbaConfig.Model.Requests.Validators
{
    public class Ip4ArrayValidator : AbstractValidator<Ip4Array>
    {
        public Ip4ArrayValidator()
        {
            RuleFor(a => a.Ip4Addresses).NotEmpty();
            RuleForEach(a => a.Ip4Addresses).NotEmpty().ValidIp4Address();
        }
    }
}
