/*
 * Plain holder for account, environment, tenant and tenant ID strings, with no behavior.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class TenantInfoResponse
    {
        public string Account { get; set; }
        public string Environment { get; set; }
        public string Tenant { get; set; }
        public string TenantId { get; set; }
        
    }
}
