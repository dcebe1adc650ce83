/*
 * Holds the authority and accepted audiences for the AAD inbound policy.
 */
namespace TrouterLibrary.Interfaces
{
    public record AadInboundPolicyConfiguration
    {
        public string Authority { get; set; }

        public string[] Audiences { get; set; }
    }
}
