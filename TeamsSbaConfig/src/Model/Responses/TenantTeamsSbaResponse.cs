/*
 * Describes an appliance entry by identity, FQDN, site and description strings.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class TenantTeamsSbaResponse
    {
        public string Identity { get; set; }
        public string Fqdn { get; set; }
        public string Site { get; set; }
        public string Description { get; set; }
    }
}
