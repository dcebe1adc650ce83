/*
 * Describes a network site by identity, site ID, description and region ID, all held as strings.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class TenantSitesResponse
    {
        public string Identity { get; set; }
        public string NetworkSiteID { get; set; }
        public string Description { get; set; }
        public string NetworkRegionID { get; set; }
    }
}
