using FluentValidation;
using FluentValidation.Validators;
using System;

namespace MainAgent.Model.Validators
{
    public static class ValidatorExtensions
    {
        public static IRuleBuilderOptions<T, string> ValidUriAddress<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            return ruleBuilder.SetValidator(new UriAddressValidator());
        }
    }

    /// <summary>
    /// Passes an absolute http or https URI.
    /// </summary>
    public class UriAddressValidator : PropertyValidator
    {
        public UriAddressValidator() : base("'{PropertyName}' with value '{PropertyValue}' is not a valid URI address") { }

        protected override bool IsValid(PropertyValidatorContext context)
        {
            return Uri.TryCreate(context.PropertyValue as string, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
