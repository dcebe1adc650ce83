/*
 * Carries a CertificateSignResult value with a description text and a PendingRequestId integer
 * that defaults to zero.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class CertificateSignResponse
    {
        public CertificateSignResult CertificateSignResult { get; set; }
        public string ResultDescription { get; set; }
        public int PendingRequestId { get; set; }
    }
}
