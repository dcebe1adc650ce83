/*
 * Checks a ServerConfigDto with FluentValidation rules. The install path, listening URL and admin
 * email must be non-null, and both token lifetimes must be above zero.
 */
using FluentValidation;
namespace MainAgent.Model.Validators
{
    public class ServerConfigValidator : AbstractValidator<ServerConfigDto>
    {

        public ServerConfigValidator()
        {
            RuleFor(a => a.install_path).NotNull();
            RuleFor(a => a.listeningUrl).NotNull();
            RuleFor(a => a.admin_email).NotNull();
            RuleFor(a => a.accessTokenExpiryMinutes).GreaterThan(0);
            RuleFor(a => a.refreshTokenExpiryMinutes).GreaterThan(0);
            // The other three URL properties and the group name have no rules.
            RuleFor(a => a.listeningUrl).ValidUriAddress();
        }

    }
}
