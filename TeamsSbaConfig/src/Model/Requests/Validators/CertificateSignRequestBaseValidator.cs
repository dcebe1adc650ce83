/*
 * Base validator for certificate request types: it checks OutputFullPath, and derived validators
 * call this constructor and then add their own rules.
 */
using FluentValidation;


namespace TeamsSbaConfig.Model.Requests.Validators
{
    public class CertificateSignRequestBaseValidator<T> : AbstractValidator<T>
        where T : CertificateSignRequestBase
        {
            public CertificateSignRequestBaseValidator()
            {
                // Chains NotEmpty with the project's ValidFilePath, FullPath and DirectoryExists
                // rule extensions on the same property.
                RuleFor(x => x.OutputFullPath)
                    .NotEmpty()
                    .ValidFilePath()
                    .FullPath()
                    .DirectoryExists();
            }
        }
}
