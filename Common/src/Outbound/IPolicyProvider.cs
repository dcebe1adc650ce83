/*
 * Returns a Polly async policy for HTTP responses, chosen by host name.
 */
using System.Net.Http;
using Polly;

namespace Common.Outbound
{
    public interface IPolicyProvider
    {
        IAsyncPolicy<HttpResponseMessage> GetPolicyForHost(string host);
    }
}
