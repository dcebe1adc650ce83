/*
 * Proxies configuration and diagnostics calls from the web API to the Teams SBA service over HTTP
 * and returns its JSON as typed models. Every action goes through SendRequestUsingHttpClient,
 * which picks a plain or mutual-TLS connection and returns either the response body or a string
 * starting with the _httpErrorMsg prefix. Callers test for that prefix, strip it, and throw a 503
 * carrying the remainder. The logger endpoints are built on the general ones by reading, changing
 * and writing back the whole general document. Request payloads are logged through
 * PrintToLogRequest, which masks certain fields first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using NLog;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using TeamsSbaConfig.Config;
using OVOC_ALARM = TeamsSbaConfig.Monitor.AlarmsManager;
using TeamsSbaConfig.Model.MicrosoftService;
using TeamsSbaConfig.Model.Requests;
using TeamsSbaConfig.Model.Responses;
using TeamsSbaConfig.PowerShellHosting;
using TeamsSbaConfig.WebServer.Authentication;

namespace TeamsSbaConfig.Controllers
{
    /// <summary>
    /// All routes below sit under this prefix, so GetBasic answers GET api/teamsSbaService/basic.
    /// </summary>
    [RoutePrefix("api/teamsSbaService")]
    public class TeamsSbaServiceController : ApiController
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Marker prefix that SendRequestUsingHttpClient puts on failure strings. Callers strip it
        /// with Substring(_httpErrorMsg.Length), so "httpErrorFailure reason: Not Found" becomes
        /// "Failure reason: Not Found".
        /// </summary>
        private static String _httpErrorMsg = "httpError";
        /// <summary>
        /// SendRequestUsingHttpClient handles POST, PUT and DELETE explicitly and sends any other
        /// value as a GET.
        /// </summary>
        public enum HttpVerbs
        {
            GET,
            POST,
            PUT,
            DELETE
        }

        private AuthUsersManager _authUsersManager;
        /// <summary>
        /// Static, so once a client certificate is loaded it is reused by every controller instance
        /// for the life of the process.
        /// </summary>
        private static X509Certificate2 _selfSignedCert = null;

        /// <summary>
        /// The AuthUsersManager is used only by General, to find the session user's TenantId.
        /// </summary>
        public TeamsSbaServiceController(AuthUsersManager authUsersManager)
        {
            _authUsersManager = authUsersManager;
        }

        [HttpGet, Route("basic")]
        public async Task<TeamsSbaServiceBasicRequest> GetBasic()
        {
            // The diagnostics endpoints go over the plain (non-mTLS) service URL.
            var getResponse = await SendRequestUsingHttpClient(false,
                "api/v1/diagnostics/configurations/basic", "", HttpVerbs.GET);
            // Treats an empty body the same as a marked failure, because an empty string cannot be
            // deserialized into the model.
            if (getResponse == null || getResponse.Length == 0 || getResponse.StartsWith(_httpErrorMsg))
            {
                // For an empty body the Substring is skipped and a fixed message is used instead.
                var responseData = string.IsNullOrEmpty(getResponse) ? "Empty response" : getResponse.Substring(_httpErrorMsg.Length);
                log.Error("TeamsSbaServiceController: 'GetBasic' {0}.", responseData);
                throw new HttpResponseException(Request.CreateErrorResponse(
                    HttpStatusCode.ServiceUnavailable, responseData));
            }
            return JsonConvert.DeserializeObject<TeamsSbaServiceBasicRequest>(getResponse);
        }

        [HttpPut, Route("basic")]
        public async Task Basic([FromBody] TeamsSbaServiceBasicRequest request)
        {
            PrintToLogRequest("'SET' basic", request);

            if (request.localSipIPAddress == null || request.localSipIPAddress.Length == 0)
            {
                request.localSipIPAddress = "0.0.0.0";
                log.Info("TeamsSbaServiceController: 'Basic' use override localSipIpAddress 0.0.0.0");
            }
            string requestBody = JsonConvert.SerializeObject(request);

            var putResponse = await SendRequestUsingHttpClient(false,
                "api/v1/diagnostics/configurations/basic", requestBody, HttpVerbs.PUT);
            if (putResponse.StartsWith(_httpErrorMsg))
            {
                var responseData = putResponse.Substring(_httpErrorMsg.Length);
                log.Error("TeamsSbaServiceController: 'Basic' {0}.", responseData);
                throw new HttpResponseException(Request.CreateErrorResponse(
                    HttpStatusCode.ServiceUnavailable, responseData));         
            }
            // Runs only after the PUT succeeded. It reports the first client certificate
            // thumbprint and the server certificate common name to OVOC_ALARM.
            OVOC_ALARM.Instance.SendInuseCertListToOvocAgent(request.clientCertificateThumbprints[0],
                request.serverCertificateCommonName);
        }

        [HttpGet, Route("general")]
        public async Task<TeamsSbaServiceGeneralRequest> GetGeneral()
        {
            // Configuration endpoints use the mutual-TLS connection, which needs the client
            // certificate configured by thumbprint.
            var getResponse = await SendRequestUsingHttpClient(true,
                "api/v1/configurations/general", "", HttpVerbs.GET);

            if (getResponse == null || getResponse.Length == 0 || getResponse.StartsWith(_httpErrorMsg))
            {
                var responseData = string.IsNullOrEmpty(getResponse) ? "Empty response" : getResponse.Substring(_httpErrorMsg.Length);
                log.Error("TeamsSbaServiceController: 'GetGeneral' {0}.", responseData);
                throw new HttpResponseException(Request.CreateErrorResponse(
                    HttpStatusCode.ServiceUnavailable, responseData));
            }
            return JsonConvert.DeserializeObject<TeamsSbaServiceGeneralRequest>(getResponse);
        }

        [HttpPut, Route("general")]
        public async Task General([FromBody] TeamsSbaServiceGeneralRequest request)
        {
            // Looks up the caller by identity name, because the session may hold a TenantId
            // captured at login.
            AuthUserInfo user = null;
            _authUsersManager.TryGetValue(User.Identity.Name, out user);
            // Rejects the call with 417 only when neither the request nor the session can provide
            // a tenant.
            if (request.tenantId == null && user.TenantId == null)
            {
                log.Warn("TeamsSbaServiceController: 'General' Please set the TenantId or login to Online Teams before using this method");
                throw new HttpResponseException(
                    Request.CreateErrorResponse(HttpStatusCode.ExpectationFailed, "Please set the TenantId or login to Online Teams before using this method."));
            }
            // A tenantId in the request always wins over the one stored in the session.
            if (request.tenantId == null)
            {
                log.Info("TeamsSbaServiceController: 'General' tenantId not supplied - take from session");
                request.tenantId = user.TenantId;
            }

            // Logs after the tenant is filled in, so the masked tenantId in the log is the one
            // actually sent.
            PrintToLogRequest("'SET' general", request);

            string requestBody = JsonConvert.SerializeObject(request);

            var putResponse = await SendRequestUsingHttpClient(true,
                "api/v1/configurations/general", requestBody, HttpVerbs.PUT);
            if (putResponse.StartsWith(_httpErrorMsg))
            {
                var responseData = putResponse.Substring(_httpErrorMsg.Length);
                log.Error("TeamsSbaServiceController: 'General'{0}.", responseData);
                throw new HttpResponseException(Request.CreateErrorResponse(
                    HttpStatusCode.ServiceUnavailable, responseData));
            }
        }

        [HttpGet, Route("logger")]
        public async Task<TeamsSbaServiceLogger> GetLogger()
        {
            // The logger settings have no endpoint of their own. They are read from the general
            // configuration document.
            var getResponse = await SendRequestUsingHttpClient(true, "api/v1/configurations/general", "", HttpVerbs.GET);

            if (getResponse == null || getResponse.Length == 0 || getResponse.StartsWith(_httpErrorMsg))
            {
                var responseData = string.IsNullOrEmpty(getResponse) ? "Empty response" : getResponse.Substring(_httpErrorMsg.Length);
                log.Error("TeamsSbaServiceController: 'GetLogger' {0}.", responseData);
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.ServiceUnavailable, responseData));
            }
            // Only the logger section of the general document is returned.
            return JsonConvert.DeserializeObject<TeamsSbaServiceGeneralRequest>(getResponse).logger;
        }

        [HttpPut, Route("logger")]
        public async Task Logger([FromBody] TeamsSbaServiceLogger request)
        {
            // Read-modify-write: the full general document is fetched first so that a PUT with
            // only the logger part does not lose the other general settings.
            var getGeneralResponse = await GetGeneral();

            PrintToLogRequest("'SET' logger", request);
            // Replaces the whole logger section. Any logger field left out of the request is sent
            // as its default value.
            getGeneralResponse.logger = request;
            // Goes through General, so the tenant check and tenantId fill-in also apply here.
            await General(getGeneralResponse);
        }

        [HttpPut, Route("secure")]
        public async Task Secure([FromBody] TeamsSbaServiceSecureRequest request)
        {
            PrintToLogRequest("'SET' secure", request);

            string requestBody = JsonConvert.SerializeObject(request);

            // The secure settings are sent as-is over mTLS. Nothing is read back afterwards.
            var putResponse = await SendRequestUsingHttpClient(true,
                "api/v1/configurations/secure", requestBody, HttpVerbs.PUT);
            if (putResponse.StartsWith(_httpErrorMsg))
            {
                var responseData = putResponse.Substring(_httpErrorMsg.Length);
                log.Error("TeamsSbaServiceController: 'Secure' {0}.", responseData);
                throw new HttpResponseException(Request.CreateErrorResponse(
                    HttpStatusCode.ServiceUnavailable, responseData));
            }
        }

        [HttpGet, Route("state")]
        public async Task<TeamsSbaServiceStateResponse> GetState()
        {
            // Same plain-connection fetch, empty check and 503 path as GetBasic, against the state
            // endpoint.
            var getResponse = await SendRequestUsingHttpClient(false,
                "api/v1/diagnostics/state", "", HttpVerbs.GET);
            if (getResponse == null || getResponse.Length == 0 || getResponse.StartsWith(_httpErrorMsg))
            {
                var responseData = string.IsNullOrEmpty(getResponse) ? "Empty response" : getResponse.Substring(_httpErrorMsg.Length);
                log.Error("TeamsSbaServiceController: 'GetState' {0}.", responseData);
                throw new HttpResponseException(Request.CreateErrorResponse(
                    HttpStatusCode.ServiceUnavailable, responseData));
            }
            return JsonConvert.DeserializeObject<TeamsSbaServiceStateResponse>(getResponse);
        }

        [HttpGet, Route("registrations")]
        public async Task<TeamsSbaServiceRegistrationResponse> GetRegistrations()
        {
            var getResponse = await SendRequestUsingHttpClient(false,
                "api/v1/diagnostics/registrations", "", HttpVerbs.GET);
            if (getResponse == null || getResponse.Length == 0 || getResponse.StartsWith(_httpErrorMsg))
            {
                var responseData = string.IsNullOrEmpty(getResponse) ? "Empty response" : getResponse.Substring(_httpErrorMsg.Length);
                log.Error("TeamsSbaServiceController: 'GetRegistrations' No {0}.", responseData);
                throw new HttpResponseException(Request.CreateErrorResponse(
                    HttpStatusCode.ServiceUnavailable, responseData));            }
            return JsonConvert.DeserializeObject<TeamsSbaServiceRegistrationResponse>(getResponse);
        }

        [HttpGet, Route("users")]
        public async Task<TeamsSbaServiceUsersResponse> GetUsers()
        {
            var getResponse = await SendRequestUsingHttpClient(false,
                "api/v1/diagnostics/users", "", HttpVerbs.GET);

            if (getResponse == null || getResponse.Length == 0 || getResponse.StartsWith(_httpErrorMsg))
            {
                var responseData = string.IsNullOrEmpty(getResponse) ? "Empty response" : getResponse.Substring(_httpErrorMsg.Length);
                log.Error("TeamsSbaServiceController: 'GetUsers' {0}.", responseData);
                throw new HttpResponseException(Request.CreateErrorResponse(
                    HttpStatusCode.ServiceUnavailable, responseData));            }

            // The service returns a flat array of users. It is reduced here to totals plus the
            // list of recently active users.
            var response = new TeamsSbaServiceUsersResponse();

            try
            {
                var tsbaUsers = JsonConvert.DeserializeObject<List<MicrosoftUsersResponse>>(getResponse);

                // TotalUsers counts every entry, including users with no usable lastActiveTime.
                response.TotalUsers = tsbaUsers.Count;

                foreach (MicrosoftUsersResponse user in tsbaUsers)
                {
                    // Users with a missing, empty or unparseable lastActiveTime are counted in
                    // TotalUsers but never become active.
                    if (user.lastActiveTime != null && user.lastActiveTime != string.Empty)
                    {
                        DateTime activeTime = DateTime.MinValue;
                        if (DateTime.TryParse(user.lastActiveTime, out activeTime))
                        {
                            // Active means last seen less than 24 hours before local now. A time
                            // 10 hours ago gives TotalHours 10 and is kept, while one 30 hours ago
                            // is dropped.
                            if ((DateTime.Now - activeTime).TotalHours < 24)
                            {
                                TeamsSbaServiceUser tsbaActiveUser = new TeamsSbaServiceUser()
                                {
                                    lastActiveTime = activeTime,
                                    sipUri = user.sipUri
                                };
                                response.Users.Add(tsbaActiveUser);
                            }
                        }
                    }
                }

                // ActiveUsers equals the number of users kept by the 24-hour filter.
                response.ActiveUsers = response.Users.Count;

            }
            catch (Exception ex)
            {
                // A deserialization or processing error is returned as the same 503 the transport
                // failures use, with the exception message included.
                var responseDataEx = string.Format("Failed to process api/v1/diagnostics/users response. Err={0}", ex.Message);
                log.Error("TeamsSbaServiceController: 'GetUsers' {0}.", responseDataEx);
                throw new HttpResponseException(Request.CreateErrorResponse(
                    HttpStatusCode.ServiceUnavailable, responseDataEx));
            }
            return response;
        }

        /// <summary>
        /// Never throws. It returns the body on a success status, or the _httpErrorMsg prefix plus
        /// a reason on an HTTP error or exception. A new handler is built on every call because the
        /// mTLS settings differ per call.
        /// </summary>
        private async Task<string> SendRequestUsingHttpClient(bool bIsmTls, string requestUrl, string requestBody, HttpVerbs verb)
        {
            string responseData = "";
            var handler = new WebRequestHandler();

            try
            {
                Uri baseAddress;
                // When mTLS is set, the secure URL and the client certificate are used. Otherwise
                // only the plain URL changes.
                if (bIsmTls)
                {
                    // ServicePointManager.SecurityProtocol is process-wide, so setting it here
                    // also affects any other outgoing connection in the process.
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    baseAddress = new Uri(AppConfig.Instance.SystemConfig.teamsSbaServiceSecureUrl);
                    // The certificate store is searched only until a certificate has been cached
                    // in the static field.
                    if (_selfSignedCert == null)
                    {
                        X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                        store.Open(OpenFlags.ReadOnly);
                        log.Info("TeamsSbaServiceController: 'SendRequestUsingHttpClient' thumbprint is {0}.", AppConfig.Instance.SystemConfig.selfsignedCertThumbprint);
                        // Searches the LocalMachine personal store by the configured thumbprint.
                        // Passing false for validOnly means invalid or expired certificates still
                        // match.
                        X509Certificate2Collection cert = store.Certificates.Find(X509FindType.FindByThumbprint, AppConfig.Instance.SystemConfig.selfsignedCertThumbprint, false);
                        store.Close();
                        _selfSignedCert = cert[0];
                        log.Info("TeamsSbaServiceController: 'SendRequestUsingHttpClient' thumbprint of certificate is {0}.", _selfSignedCert != null ? _selfSignedCert.Thumbprint : "no cert");
                    }
                    // Manual option is needed so the handler sends the certificate added here
                    // rather than choosing one itself.
                    handler.ClientCertificates.Add(_selfSignedCert);
                    handler.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                    handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
                else
                {
                    // The plain connection sends no client certificate and keeps the default
                    // server validation.
                    baseAddress = new Uri(AppConfig.Instance.SystemConfig.teamsSbaServiceUrl);
                }
                // Disposing the HttpClient also disposes the handler, so neither is reused across
                // calls.
                using (var client = new HttpClient(handler))
                {
                    client.BaseAddress = baseAddress;
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    HttpResponseMessage response;
                    // POST and PUT send the body as UTF-8 JSON. DELETE and GET send no body, so
                    // requestBody is ignored for them.
                    if (verb == HttpVerbs.POST)
                    {
                        var content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json");
                        response = await client.PostAsync(requestUrl, content);
                    }
                    else if (verb == HttpVerbs.PUT)
                    {
                        var content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json");
                        response = await client.PutAsync(requestUrl, content);
                    }
                    else if (verb == HttpVerbs.DELETE)
                        response = await client.DeleteAsync(requestUrl);
                    else
                        response = await client.GetAsync(requestUrl);

                    // On success the service-access alarm is told the service is reachable.
                    if (response.IsSuccessStatusCode)
                    {
                        responseData = await response.Content.ReadAsStringAsync();
                        OVOC_ALARM.Instance.HandleTeamsSbaServiceAccess(true);
                        log.Info("SendRequestUsingHttpClient size: {0}", responseData.Length);
                    }
                    else
                    {
                        // No separator goes after the prefix, which is what lets callers strip
                        // exactly _httpErrorMsg.Length characters.
                        responseData = String.Format("{0}Failure reason: {1}", _httpErrorMsg, response.ReasonPhrase);
                        OVOC_ALARM.Instance.HandleTeamsSbaSettingsFailure(string.Format("Request {0} return {1}", requestUrl, response.ReasonPhrase));
                        log.Error("SendRequestUsingHttpClient: Error received status code {0}: {1}", response.StatusCode, response.ReasonPhrase);
                    }
                }
            }
            catch (Exception e)
            {
                // A thrown exception, such as a connection failure or a missing certificate, is
                // reported as the service being unreachable. An HTTP error status instead goes to
                // the settings-failure alarm above.
                OVOC_ALARM.Instance.HandleTeamsSbaServiceAccess(false);
                log.Error("TeamsSbaServiceController: SendRequestUsingHttpClient failed err= {0}", e.Message);
                // Same marker convention as the HTTP error path, so callers need only one check.
                responseData = String.Format("{0}Failure: {1}", _httpErrorMsg, e.Message);
            }
            handler = null;
            return responseData;
        }

        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Console.WriteLine("Validating certificate {0}", certificate.Issuer);
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            Console.WriteLine("Certificate error: {0}", sslPolicyErrors);
            return true;
        }

        /// <summary>
        /// Flattens the request into name/value pairs through PowerShellHost and writes one log
        /// line with sensitive-looking values masked.
        /// </summary>
        private void PrintToLogRequest(string methodName, object request)
        {
            Dictionary<string, object> paramsMap = new Dictionary<string, object>();

            PowerShellHost.MapRequestToPsParams(request, paramsMap);

            // Iterates over a copy of the keys because values are reassigned inside the loop.
            foreach (string key in paramsMap.Keys.ToList())
            {
                // Filter out secret fields
                if (key.IndexOf("Secret", StringComparison.OrdinalIgnoreCase) >= 0 || key.EndsWith("Id"))
                {
                    // Masks any key containing "Secret" in any case, or ending in "Id"
                    // (case-sensitive). "tenantId" = "abcdef12" is logged as "*****ef12".
                    string val = paramsMap[key].ToString();
                    // Values of four characters or fewer are fully hidden as "****", so no part of
                    // a short value is revealed.
                    if (val.Length > 4)
                        paramsMap[key] = "*****" + val.Substring(val.Length - 4);
                    else
                        paramsMap[key] = "****";
                }
            }
            // Joining the dictionary uses KeyValuePair's text form, giving entries like
            // "[tenantId, *****ef12];[name, x]".
            var printParams = string.Join(";", paramsMap);
            log.Info("TeamsSbaServiceController method '{0}' with params {1}", methodName, printParams);
        }
    }
}
