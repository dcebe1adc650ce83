/*
 * Holds a RemoteAddress sequence of strings, which is null until assigned.
 */
using System.Collections.Generic;

namespace TeamsSbaConfig.Model.Responses
{
    public class FirewallAddressRangeResponse
    {
        public IEnumerable<string> RemoteAddress { get; set; }
    }
}
