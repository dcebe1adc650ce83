/*
 * Pairs a policy identity with an array of branch appliance FQDNs.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class TenantTeamsSbaPolicyResponse
    {
        public string Identity { get; set; }
        public string[] BranchApplianceFqdns { get; set; }
    }
}
