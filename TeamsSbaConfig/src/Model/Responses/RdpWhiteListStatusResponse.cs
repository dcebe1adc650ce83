/*
 * Pairs an Enabled flag with a sequence of remote address strings.
 */
using System.Collections.Generic;

namespace TeamsSbaConfig.Model.Responses
{
    public class RdpWhiteListStatusResponse
    {
        public bool Enabled { get; set; }
        public IEnumerable<string> RemoteAddress { get; set; }
    }
}
