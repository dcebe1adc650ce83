/*
 * Holds the AAD inbound policy switch, off by default, and its settings.
 */
namespace TrouterLibrary.Interfaces
{
    public class SealFactoryConfiguration
    {
        public bool IsAadInboundPolicyEnabled { get; set; } = false;

        public AadInboundPolicyConfiguration AadInboundPolicyConfiguration { get; set; }
    }
}
