/*
 * Checks a DomainRemoveRequest: a non-empty UserName makes UserPassword required, while a null or
 * empty UserName lets any password pass.
 */
using FluentValidation;

namespace TeamsSbaConfig.Model.Requests.Validators
{
    public class DomainRemoveRequestValidator : AbstractValidator<DomainRemoveRequest>
    {
        public DomainRemoveRequestValidator()
        {
            RuleFor(x => x.UserPassword).NotEmpty().When(x => !string.IsNullOrEmpty(x.UserName))
                .WithMessage("Password required when user is not empty");
        }
    }
}
