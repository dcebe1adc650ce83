// Stand-in for IOwinRequest.Protocol and IOwinResponse.WriteAsync(byte[], int, int, CancellationToken) (Katana), as extension members.
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public static class OwinRequestResponseExtensions
    {
        extension(IOwinRequest request)
        {
            /// <summary>The request protocol, e.g. "HTTP/1.1" (owin.RequestProtocol).</summary>
            public string Protocol
            {
                get { return request.Get<string>("owin.RequestProtocol"); }
                set { request.Set("owin.RequestProtocol", value); }
            }
        }

        /// <summary>Writes count bytes of data from offset to the response body.</summary>
        public static Task WriteAsync(this IOwinResponse response, byte[] data, int offset, int count, CancellationToken cancellationToken)
        {
            return response.Body.WriteAsync(data, offset, count, cancellationToken);
        }
    }
}
