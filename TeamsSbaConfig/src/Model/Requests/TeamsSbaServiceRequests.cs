using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TeamsSbaConfig.Model.Requests
{
    /// <summary>
    /// Settings of the Teams SBA service as its REST API has them. The fields this program reads
    /// are properties; the others pass through unchanged in Values.
    /// </summary>
    public abstract class TeamsSbaServiceSettings
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Values { get; set; }
    }

    public class TeamsSbaServiceBasicRequest : TeamsSbaServiceSettings
    {
        public string[] clientCertificateThumbprints { get; set; }
        public string localSipIPAddress { get; set; }
        public string serverCertificateCommonName { get; set; }
    }

    public class TeamsSbaServiceGeneralRequest : TeamsSbaServiceSettings
    {
        public string tenantId { get; set; }
        public TeamsSbaServiceLogger logger { get; set; }
    }

    public class TeamsSbaServiceLogger : TeamsSbaServiceSettings
    {
    }

    public class TeamsSbaServiceSecureRequest : TeamsSbaServiceSettings
    {
    }
}
