using FluentValidation;


namespace TeamsSbaConfig.Model.Requests.Validators
{
    using Model;
    using Model.Requests;
    /// <summary>
    /// Validates CertificateSignRequest but adds nothing, so only the output path is checked.
    /// </summary>
    public class CertificateRetrieveRequestValidator : CertificateSignRequestBaseValidator<CertificateSignRequest>
    {
        public CertificateRetrieveRequestValidator() : base()
        {            
        }
    }
}
