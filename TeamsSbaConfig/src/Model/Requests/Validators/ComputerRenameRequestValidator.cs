/*
 * Checks a computer rename request: the new name must be present, and a password is needed only
 * alongside a user name.
 */
using FluentValidation;


namespace TeamsSbaConfig.Model.Requests.Validators
{
    public class ComputerRenameRequestValidator : AbstractValidator<ComputerRenameRequest>
    {
        public ComputerRenameRequestValidator()
        {
            RuleFor(x => x.NewName)
                .NotEmpty();

            // When skips this check if UserName is null or empty, so a request with neither
            // passes; a user name with an empty password gets the custom message.
            RuleFor(x => x.UserPassword).
                NotEmpty().When(x => !string.IsNullOrEmpty(x.UserName))
                .WithMessage("Password required when user is not empty");

        }
    }
}
