namespace Common.Owin
{
    /// <summary>
    /// Outcome of a client certificate validation
    /// </summary>
    public class CertificateValidationResult
    {
        /// <summary>
        /// simple name of the certificate subject
        /// </summary>
        public string CName;

        /// <summary>
        /// thumbprint of the certificate
        /// </summary>
        public string Thumbprint;

        /// <summary>
        /// reason the validation failed
        /// </summary>
        public string ErrorMsg;

        /// <summary>
        /// true if the certificate is trusted
        /// </summary>
        public bool IsValid;
    }
}
