/*
 * Extends InternalPrivateNetworkRequest with logical and physical adapter names, so a response
 * carries every request field plus both names.
 */
using TeamsSbaConfig.Model.Requests;

namespace TeamsSbaConfig.Model.Responses
{
    public class InternalPrivateNetworkResponse:InternalPrivateNetworkRequest
    {
        public string LogicalAdapterName { get; set; }
        public string PhysicalAdapterName { get; set; }
    }
}
