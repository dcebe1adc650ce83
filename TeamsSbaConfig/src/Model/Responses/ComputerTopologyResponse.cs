/*
 * Plain holder for three strings: Identity, Pool and Fqdn.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class ComputerTopologyResponse
    {
        public string Identity { get; set; }
        public string Pool { get; set; }
        public string Fqdn { get; set; }
    }
}
