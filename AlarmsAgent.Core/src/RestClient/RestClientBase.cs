/*
 * Provides the shared setup for REST clients. It reads the timeout and base URL from a RestConfig,
 * combines the base URL with a relative path, and keeps that address's query parameters, plus any
 * fixed name/value pairs, as a query string. It then creates an HttpClient whose handler accepts a
 * server certificate only when it has no SSL policy errors. BuildApiUri appends the stored query
 * string, and any per-call parameters, to each route. Stop disposes the client and logs any error
 * instead of throwing it.
 */
namespace AlarmsAgent.Core.RestClient
{
    #region using directives

    using System;
    using System.Net.Http;
    using System.Collections.Specialized;
    using System.Security.Cryptography.X509Certificates;
    using System.Net.Security;

    #endregion using directives

    public abstract class RestClientBase
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        protected string _baseUrlStr;
        protected string _relativeUri;
        protected TimeSpan _timeout;
        /// <summary>
        /// Holds the query string that BuildApiUri attaches to every route. It may be empty.
        /// </summary>
        protected string _apiKeyQueryString;
        protected Uri _baseAddressUri;
        protected RestConfig _config;
        protected HttpClient _httpClient;

        /// <summary>
        /// This constructor sets only the relative path. No HttpClient is created, and _timeout
        /// stays zero.
        /// </summary>
        public RestClientBase(string relativeUri)
        {
            _relativeUri = relativeUri;
        }

        public RestClientBase(RestConfig config, string relativeUri)
           : this(relativeUri)
        {
            Init(config);
        }

        public RestClientBase(RestConfig config, string relativeUri, bool useApiKey)
           : this(relativeUri)
        {
            Init(config, useApiKey);
        }

        /// <summary>
        /// Delegates with no fixed parameters, so only the address's own query string is stored.
        /// </summary>
        private void Init(RestConfig config)
        {
            try
            {
                Init(config, true);
            }
            catch (Exception e)
            {
                log.Error(e, "error in RestClientBase, Init()");
                throw;
            }
        }

        private void Init(RestConfig config, bool apiKey, params NameValueUnit[] parameters)
        {
            try
            {
                _config = config;
                // The value is in milliseconds, so 30000 becomes a 30-second TimeSpan.
                _timeout = TimeSpan.FromMilliseconds(_config.RestClientTimeoutMiliseconds);
                _baseUrlStr = _config.BaseUrl;
                // Follows standard relative resolution: the relative part replaces whatever
                // follows the base URL's last slash.
                _baseAddressUri = new Uri(new Uri(_baseUrlStr), _relativeUri);
                // Captures the combined address's query parameters, re-encoded, as a string.
                var queryParams = _baseAddressUri.ParseQueryString();
                _apiKeyQueryString = queryParams.ToString();

                string fixedParamsQueryString = CreateFixedParams(parameters);

                if (!string.IsNullOrEmpty(fixedParamsQueryString))
                {
                    _apiKeyQueryString += (string.IsNullOrEmpty(_apiKeyQueryString) ? "" : "&") + fixedParamsQueryString; ;
                }

                WebRequestHandler handler = new WebRequestHandler();
                // Accepts a server certificate only when SslPolicyErrors is None.
                handler.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                log.Debug("RestClientBase: using ServerCertificateValidationCallback");
                _httpClient = new HttpClient(handler);
                _httpClient.BaseAddress = _baseAddressUri;
            }
            catch (Exception e)
            {
                log.Error(e, "error in RestClientBase, Init(RestConfig config, bool apiKey)");
                throw;
            }
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns null when no parameters are given. Pairs with an empty name or value are
        /// dropped. The HttpUtility collection's ToString URL-encodes the result, so {a,"1"} and
        /// {b,""} give "a=1".
        /// </summary>
        private string CreateFixedParams(params NameValueUnit[] parameters)
        {
            string fixedParamsQueryString = null;

            if (parameters != null && parameters.Length > 0)
            {
                // ParseQueryString gives a collection whose ToString writes the query string.
                NameValueCollection fixedParams = System.Web.HttpUtility.ParseQueryString(string.Empty);

                foreach (NameValueUnit param in parameters)
                {
                    if (!string.IsNullOrEmpty(param.Name) && !string.IsNullOrEmpty(param.Value))
                    {
                        fixedParams.Add(param.Name, param.Value);
                    }
                }

                fixedParamsQueryString = fixedParams.ToString();
            }

            return fixedParamsQueryString;
        }

        protected string BuildApiUri(string relativeUri, params NameValueUnit[] parameters)
        {
            string apiUri;
            string fixedParamsQueryString = CreateFixedParams(parameters);

            if (!string.IsNullOrEmpty(fixedParamsQueryString))
            {
                // Fixed parameters are appended after the base query string, separated by an
                // ampersand when the base query string is present.
                apiUri = relativeUri + "?" + _apiKeyQueryString + (string.IsNullOrEmpty(_apiKeyQueryString) ? "" : "&") + fixedParamsQueryString;
            }
            else if (!string.IsNullOrEmpty(_apiKeyQueryString))
            {
                // Example: the route "systemInfo/" with "k=1" stored and no parameters gives
                // "systemInfo/?k=1". Adding a parameter {x,"2"} gives "systemInfo/?k=1&x=2".
                apiUri = relativeUri + "?" + _apiKeyQueryString;
            }
            else
            {
               apiUri = relativeUri;
            }

            return apiUri;
        }

        /// <summary>
        /// Exceptions are logged, not rethrown, so calling this from a finally block does not
        /// replace the exception that is already in flight.
        /// </summary>
        public void Stop()
        {
            try
            {
                _httpClient.Dispose();
            }
            catch (Exception e)
            {
                log.Error(e, "error in Stop");
            }
        }
    }

    public class NameValueUnit
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
