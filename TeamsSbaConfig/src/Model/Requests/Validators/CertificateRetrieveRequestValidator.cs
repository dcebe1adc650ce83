using FluentValidation;


namespace TeamsSbaConfig.Model.Requests.Validators
{
    using Model;
    using Model.Requests;
    /// <summary>
    /// Validates CertificateRetrieveRequest but adds nothing, so only the output path is checked.
    /// </summary>
    public class CertificateRetrieveRequestValidator : CertificateSignRequestBaseValidator<CertificateRetrieveRequest>
    {
        public CertificateRetrieveRequestValidator() : base()
        {            
        }
    }
}
