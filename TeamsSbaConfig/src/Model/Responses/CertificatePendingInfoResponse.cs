/*
 * Pairs an integer RequestId with a CA string as a plain data holder.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class CertificatePendingInfoResponse
    {
        public int RequestId { get; set; }
        public string CA { get; set; }
    }
}
