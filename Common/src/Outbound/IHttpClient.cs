/*
 * An abstraction over sending one HttpRequestMessage with a cancellation token, returning the
 * response asynchronously.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Outbound
{
    public interface IHttpClient
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken);
    }
}
