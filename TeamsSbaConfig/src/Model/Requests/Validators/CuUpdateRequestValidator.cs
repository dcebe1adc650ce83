/*
 * Checks a CuUpdateRequest: a non-empty CuFilePath must pass FileExists, and CuProgressFile must
 * pass FullPath and ValidFilePath.
 */
using FluentValidation;
namespace TeamsSbaConfig.Model.Requests.Validators
{
    public class CuUpdateRequestValidator : AbstractValidator<CuUpdateRequest>
    {
        public CuUpdateRequestValidator()
        {
            RuleFor(x => x.CuFilePath).FileExists().When( x => !string.IsNullOrEmpty(x.CuFilePath));

            RuleFor(x => x.CuProgressFile).FullPath().ValidFilePath();
        }
    }
}
