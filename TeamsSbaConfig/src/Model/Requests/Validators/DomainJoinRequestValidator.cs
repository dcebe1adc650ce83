/*
 * Checks a DomainJoinRequest: the domain name, user name and password must be non-empty, and the
 * three technicians-group credentials are treated as an all-or-nothing set.
 */
using FluentValidation;


namespace TeamsSbaConfig.Model.Requests.Validators
{
    public class DomainJoinRequestValidator : AbstractValidator<DomainJoinRequest>
    {
        public DomainJoinRequestValidator()
        {
            RuleFor(x => x.DomainName).NotEmpty();
            RuleFor(x => x.UserName).NotEmpty();
            RuleFor(x => x.UserPassword).NotEmpty();

            // Passes when all three technicians-group fields are empty or all three are set, with
            // null and empty counted alike; for example, a name and user with an empty password
            // fails.
            RuleFor(x => x).Must(
                    x => (string.IsNullOrEmpty(x.SbaTechniciansGroupDomainName)
                          && string.IsNullOrEmpty(x.SbaTechniciansGroupDomainUser)
                          && string.IsNullOrEmpty(x.SbaTechniciansGroupDomainPassword)
                         )
                         ||
                         (!string.IsNullOrEmpty(x.SbaTechniciansGroupDomainName)
                          && !string.IsNullOrEmpty(x.SbaTechniciansGroupDomainUser)
                          && !string.IsNullOrEmpty(x.SbaTechniciansGroupDomainPassword)
                         )
                )
                .WithMessage(
                    "SbaTechniciansGroupDomainName, SbaTechniciansGroupDomainUser and SbaTechniciansGroupDomainPassword must all be empty or set");
        }
    }
}
