/*
 * Holds the DefaultIPGateway entries as a sequence of strings, which is null until set.
 */
using System.Collections.Generic;

namespace TeamsSbaConfig.Model.Responses
{
    public class GatewaysResponse
    {
        public IEnumerable<string> DefaultIPGateway { get; set; }
    }
}
