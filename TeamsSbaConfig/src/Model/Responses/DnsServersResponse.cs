/*
 * Exposes an ordered sequence of DNS server strings as DNSServerSearchOrder, which is null until
 * set.
 */
using System.Collections.Generic;

namespace TeamsSbaConfig.Model.Responses
{
    public class DnsServersResponse
    {
        public IEnumerable<string> DNSServerSearchOrder { get; set; }

    }
}
