/*
 * Builds on the base OutputFullPath rule, so a CertificateSignRequest also needs non-empty CSR and
 * CA values.
 */
using FluentValidation;


namespace TeamsSbaConfig.Model.Requests.Validators
{
    using Model;
    using Model.Requests;
    public class CertificateSignRequestValidator : CertificateSignRequestBaseValidator<CertificateSignRequest>
    {
        /// <summary>
        /// base() registers the output path rule before the CSR and CA rules are added here.
        /// </summary>
        public CertificateSignRequestValidator() : base()
        {
            RuleFor(x => x.CSR)
                .NotEmpty();

            RuleFor(x => x.CA)
                .NotEmpty();
        }
    }
}
