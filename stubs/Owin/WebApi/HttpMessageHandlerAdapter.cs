// Stand-in for System.Web.Http.Owin.HttpMessageHandlerAdapter (Web API OWIN host): runs a Web API HttpServer as OWIN middleware.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Routing;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Owin;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace System.Web.Http.Owin
{
    /// <summary>
    /// Turns the OWIN request into an <see cref="HttpRequestMessage"/>, sends it through the <see cref="HttpServer"/>
    /// and writes the <see cref="HttpResponseMessage"/> back; a 404 for "no route matched" goes on to the next middleware.
    /// </summary>
    internal sealed class HttpMessageHandlerAdapter : OwinMiddleware
    {
        private const string NoRouteMatchedKey = "MS_NoRouteMatched";

        private readonly HttpServer _server;
        private readonly HttpMessageInvoker _invoker;

        public HttpMessageHandlerAdapter(OwinMiddleware next, HttpServer server)
            : base(next)
        {
            _server = server ?? throw new ArgumentNullException(nameof(server));
            _invoker = new HttpMessageInvoker(server, disposeHandler: false);
        }

        public override async Task Invoke(IOwinContext context)
        {
            CancellationToken cancelled = context.Request.CallCancelled;
            HttpRequestMessage request = CreateRequest(context);
            HttpResponseMessage response = null;
            try
            {
                response = await _invoker.SendAsync(request, cancelled).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.NotFound
                    && request.Properties.TryGetValue(NoRouteMatchedKey, out object noRoute) && noRoute is bool noRouteMatched && noRouteMatched)
                {
                    response.Dispose();
                    response = null;
                    await Next.Invoke(context).ConfigureAwait(false);
                    return;
                }
                response = await BufferContent(request, response).ConfigureAwait(false);
                await WriteResponse(response, context.Response, cancelled).ConfigureAwait(false);
            }
            finally
            {
                request.DisposeRequestResources();
                request.Dispose();
                response?.Dispose();
            }
        }

        private HttpRequestMessage CreateRequest(IOwinContext context)
        {
            IOwinRequest owinRequest = context.Request;
            var request = new HttpRequestMessage(new HttpMethod(owinRequest.Method), owinRequest.Uri);
            IHeaderDictionary headers = owinRequest.Headers;
            Stream body = owinRequest.Body;
            request.Content = HasBody(context, body, headers) ? new StreamContent(body) : new ByteArrayContent(Array.Empty<byte>());
            foreach (KeyValuePair<string, string[]> header in headers)
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            HttpConfiguration configuration = _server.Configuration;
            bool isLocal = context.Get<bool>("server.IsLocal");
            request.SetRequestContext(new OwinHttpRequestContext(context)
            {
                Configuration = configuration,
                IsLocal = isLocal,
                IncludeErrorDetail = configuration.IncludeErrorDetailPolicy == IncludeErrorDetailPolicy.Always
                    || (configuration.IncludeErrorDetailPolicy != IncludeErrorDetailPolicy.Never && isLocal),
                Url = new UrlHelper(request),
                VirtualPathRoot = owinRequest.PathBase.HasValue ? owinRequest.PathBase.Value : "/",
                ClientCertificate = context.Get<object>("ssl.ClientCertificate") as X509Certificate2,
            });
            return request;
        }

        /// <summary>Whether the request has a body: Content-Length or Transfer-Encoding, or Kestrel says so, or a middleware put in another stream.</summary>
        private static bool HasBody(IOwinContext context, Stream body, IHeaderDictionary headers)
        {
            if (body == null || body == Stream.Null)
            {
                return false;
            }
            if (headers.ContainsKey("Content-Length") || headers.ContainsKey("Transfer-Encoding"))
            {
                return true;
            }
            if (context.Get<object>(typeof(HttpContext).FullName) is HttpContext http && ReferenceEquals(http.Request.Body, body))
            {
                return http.Features.Get<IHttpRequestBodyDetectionFeature>()?.CanHaveBody ?? false;
            }
            return !body.CanSeek || body.Length > body.Position;
        }

        /// <summary>
        /// Buffers content of unknown length (other than stream content) so that Content-Length can be sent and a
        /// failure to serialize becomes a 500 rather than a broken response.
        /// </summary>
        private static async Task<HttpResponseMessage> BufferContent(HttpRequestMessage request, HttpResponseMessage response)
        {
            HttpContent content = response.Content;
            if (content == null || content is StreamContent || content is PushStreamContent || content.Headers.ContentLength.HasValue)
            {
                return response;
            }
            try
            {
                await content.LoadIntoBufferAsync().ConfigureAwait(false);
                return response;
            }
            catch (Exception)
            {
                response.Dispose();
                return request.CreateResponse(HttpStatusCode.InternalServerError);
            }
        }

        private static async Task WriteResponse(HttpResponseMessage response, IOwinResponse owinResponse, CancellationToken cancelled)
        {
            owinResponse.StatusCode = (int)response.StatusCode;
            owinResponse.ReasonPhrase = response.ReasonPhrase;
            IHeaderDictionary headers = owinResponse.Headers;
            foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers)
            {
                if (!string.Equals(header.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                {
                    headers.SetValues(header.Key, header.Value.ToArray());
                }
            }
            HttpContent content = response.Content;
            if (content == null)
            {
                return;
            }
            HttpContentHeaders contentHeaders = content.Headers;
            long? length = contentHeaders.ContentLength;
            foreach (KeyValuePair<string, IEnumerable<string>> header in contentHeaders)
            {
                headers.SetValues(header.Key, header.Value.ToArray());
            }
            if (length.HasValue)
            {
                headers.Set("Content-Length", length.Value.ToString(Globalization.CultureInfo.InvariantCulture));
            }
            if (length != 0)
            {
                await content.CopyToAsync(owinResponse.Body, cancelled).ConfigureAwait(false);
            }
        }
    }
}
