using System;
using System.Net;
using System.Net.Http;
using System.Text;
using NLog;

namespace PublicOvocConnectorService.RestApiClient
{
    public class RestApiDefs
    {
        public static string MethodGet = "GET";
        public static string MethodPost = "POST";
    }

    public class RestApiAccess
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private static readonly HttpClient _client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => true
        });

        /// <summary>
        /// Sends body (JSON, or no body when null) with method to url, with cred as the
        /// Authorization header when given, and returns the response body. Throws when the request
        /// fails or the answer is not a success.
        /// </summary>
        public static string SendRestRequest(string url, string method, string body, string cred)
        {
            log.Info("RestClient: Sending HTTP {0} Request: {1}", method, url);
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);
            if (cred != null)
            {
                request.Headers.TryAddWithoutValidation("Authorization", cred);
            }
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                log.Debug("RestClient: The content of the request: {0}", body);
            }

            using (HttpResponseMessage response = _client.Send(request))
            {
                string result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    log.Warn("RestClient: Request to {0} failed: {1} {2}", url, (int)response.StatusCode, response.ReasonPhrase);
                    throw new WebException(string.Format("A problem occured while accessing {0}: {1}", url, response.StatusCode));
                }
                return result;
            }
        }
    }
}
