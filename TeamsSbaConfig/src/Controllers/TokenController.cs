using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using NLog;
using TeamsSbaConfig.Model.Requests;
using TeamsSbaConfig.WebServer.Authentication;
using TeamsSbaConfig.WebServer.Validation;
using System.Security.Cryptography.X509Certificates;

namespace TeamsSbaConfig.Controllers
{
    /// <summary>
    /// Class for requesting OWIN bearer token by proxying the OWIN /token endpoint.
    /// Required when the CORS origin is in use, as it prevents browser access to the
    /// normal /token endpoint (also prevents us opening up access to the whole site).
    /// </summary>
    [RoutePrefix("api/token")]
    public class TokenController : ApiController
    {
        // Singleton logger for the class.
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Supplied by the constructor; no member shown here reads it, so removing it changes only
        /// what the container must resolve.
        /// </summary>
        private AuthUsersManager _authUsersManager;

        public TokenController(AuthUsersManager authUsersManager)
        {
            _authUsersManager = authUsersManager;
        }

        /// <summary>
        /// Anonymous access is required because the caller has no token yet; the null-model filter
        /// rejects an empty body before the username is built.
        /// </summary>
        [Route("request")]
        [AllowAnonymous]
        [CheckModelForNull]
        public Task<Dictionary<string, string>> PostTokenRequest(AccessTokenRequest accessTokenRequest)
        {
            // Build request data.
            List<KeyValuePair<string, string>> requestData = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("grant_type", "password"),
                new KeyValuePair<string, string>("username",  accessTokenRequest.Domain + @"\" + accessTokenRequest.Username),
                new KeyValuePair<string, string>("password", accessTokenRequest.Password)
            };
            return GetTokenDictionary(requestData);
        }
        
        [Route("refresh")]
        [AllowAnonymous]
        [CheckModelForNull]
        public Task<Dictionary<string, string>> PostTokenRefresh(RefreshTokenRequest refreshTokenRequest)
        {
            // Build request data
            List<KeyValuePair<string, string>> requestData = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("grant_type", "refresh_token"),
                new KeyValuePair<string, string>("username",  refreshTokenRequest.Domain + @"\" + refreshTokenRequest.Username),
                new KeyValuePair<string, string>("refresh_token", refreshTokenRequest.RefreshToken)
            };
            return GetTokenDictionary(requestData);
        }
        
        // Common code for requesting or refreshing OWIN bearer token by proxying the 
        // OWIN /token endpoint.
        private async Task<Dictionary<string, string>> GetTokenDictionary(IEnumerable<KeyValuePair<string, string>> requestData)
        {
            // During this proxied call, we will only ever be on localhost.
            // localhost will have a self-signed certificate, so we need this callback
            // to avoid a System.Net.Http.HttpRequestException:
            // The SSL connection could not be established, could not establish trust
            // relationship for the SSL/TLS secure channel.

            using (WebRequestHandler webRequestHandler = new WebRequestHandler())
            {
                // Set before the client is created so that every request through this handler uses
                // it; the handler is disposed after the client because of the nesting.
                webRequestHandler.ServerCertificateValidationCallback = RemoteServerCertErrorHandler;
                using (HttpClient client = new HttpClient(webRequestHandler))
                {
                    // Make request.
                    UriBuilder ub = new UriBuilder(Request.RequestUri);
                    // Only the host is replaced, so the scheme and port of the incoming request
                    // are kept; the loopback check in the callback depends on this host.
                    ub.Host = "localhost"; // always proxy to this server over loopback
                    ub.Path = "/api/oauth-token"; // the OWIN token endpoint
                    FormUrlEncodedContent requestContent = new FormUrlEncodedContent(requestData);
                    // The body is form-encoded, e.g. grant_type=password&username=BRANCH%5Cadmin,
                    // as the password and refresh grants require.
                    using (HttpResponseMessage response = await client.PostAsync(ub.Uri, requestContent))
                    {
                        using (HttpContent responseContent = response.Content)
                        {
                            // Get response as dictionary.
                            Dictionary<string, string> responseDictionary = await responseContent.ReadAsAsync<Dictionary<string, string>>();
                            // The body is read before the status is checked, so an error reply
                            // whose body is not a JSON dictionary throws while reading rather than
                            // here.
                            if (!response.IsSuccessStatusCode)
                            {
                                // Pass unsuccessful status and any 'error' or 'error_description' message through to our own caller.
                                HttpResponseMessage httpResponse = Request.CreateResponse(responseDictionary);
                                // The upstream status, such as 400 for a bad password, is copied
                                // so the caller sees the same code with the error body.
                                httpResponse.StatusCode = response.StatusCode;
                                throw new HttpResponseException(httpResponse);
                            }
                            return responseDictionary;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returning false aborts the TLS handshake, so the proxied call fails with an
        /// HttpRequestException.
        /// </summary>
        private bool RemoteServerCertErrorHandler(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }
            // Only the local server's own (self-signed) certificate is accepted.
            HttpWebRequest webRequest = sender as HttpWebRequest;
            // The sender is expected to be an HttpWebRequest; any other sender type, or a
            // non-loopback address, rejects a certificate that has errors.
            return webRequest != null && webRequest.RequestUri != null && webRequest.RequestUri.IsLoopback;
        }
    }
}
