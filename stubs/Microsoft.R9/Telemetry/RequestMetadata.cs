// Stand-in for Microsoft.R9.Extensions.Telemetry (R9): the metadata of an outgoing request that
// telemetry names it by, carried in the request's options.
using System.Net.Http;

namespace Microsoft.R9.Extensions.Telemetry
{
    public class RequestMetadata
    {
        public string DependencyName { get; set; }

        public string RequestName { get; set; }

        public string RequestRoute { get; set; }
    }

    public static class HttpRequestMessageExtensions
    {
        private static readonly HttpRequestOptionsKey<RequestMetadata> _key = new HttpRequestOptionsKey<RequestMetadata>("R9-RequestMetadata");

        public static void SetRequestMetadata(this HttpRequestMessage request, RequestMetadata metadata)
        {
            request.Options.Set(_key, metadata);
        }
    }
}
