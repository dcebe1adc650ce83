/*
 * Sends the agent's system information and several kinds of alarm, as JSON over HTTP POST, to a
 * manager endpoint under the "api/" path. The base class builds the HttpClient from a RestConfig,
 * and this constructor then adds a bearer Authorization header and a JSON formatter that writes
 * enums as names. Each Post method follows the same sequence: build the route, start a timeout
 * token from the configured timeout, serialize the request, post it, and throw on a non-success
 * status. Every Post method calls Stop in its finally block, which disposes the shared HttpClient.
 * An instance can therefore complete only one post, and each message needs a new client.
 */
namespace AlarmsAgent.Core.RestClient
{
    #region using directives

    using Newtonsoft.Json.Converters;
    using RestModel.Model;
    using System;
    using System.Net.Http;
    using System.Net.Http.Formatting;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;

    #endregion using directives

    public class ManagerRestClient : RestClientBase
    {
        private const string c_relativeUri = "api/";
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        JsonMediaTypeFormatter _jsonMediaTypeFormatter;
        public ManagerRestClient(RestConfig config)
           : base(config, c_relativeUri)
        {
            // The base constructor has already created _httpClient, so the header can be set here.
            // Because it goes on DefaultRequestHeaders, it is sent with every request this client
            // makes.
            AddAuthenticationHeader();
            ConfigureJsonFormatter();
        }

        private void ConfigureJsonFormatter()
        {
            _jsonMediaTypeFormatter = new JsonMediaTypeFormatter();
            // StringEnumConverter writes enum values as their names, not as their numbers.
            _jsonMediaTypeFormatter.SerializerSettings.Converters.Add(new StringEnumConverter());
        }

        private void AddAuthenticationHeader()
        {
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", "<bearer-token>");
        }

        /// <summary>
        /// Unlike the alarm posts, this route carries no host name segment.
        /// </summary>
        public async Task PostSystemInfo(SystemInformation request)
        {
            try
            {
                string relativeUri = BuildApiUri("systemInfo/");

                using (var cts = new CancellationTokenSource())
                {
                    // When the configured timeout elapses, the token cancels PostAsync. The
                    // resulting cancellation exception goes to the catch block, which logs it and
                    // rethrows it.
                    cts.CancelAfter(_timeout);
                    HttpContent requestContent = new ObjectContent<SystemInformation>(value: request, formatter: _jsonMediaTypeFormatter);
                    // The body is serialized once here just for the log line, and the call blocks
                    // on .Result until that text is ready.
                    log.Info("ManagerRestClient: sending systemInfo to MainAgent on '{0}' \nRequest content: {1}", _httpClient.BaseAddress + relativeUri, requestContent.ReadAsStringAsync().Result);
                    using (HttpResponseMessage response = await _httpClient.PostAsync(relativeUri, content: requestContent, cancellationToken: cts.Token))
                    {
                        log.Debug(string.Format("response status code '{0}'", response.StatusCode));
                        // A non-2xx status throws HttpRequestException here. That exception is
                        // logged and rethrown like any other failure.
                        response.EnsureSuccessStatusCode();
                        log.Info(string.Format("systemInfo sent successfully to MainAgent"));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in PostSystemInfo");
                throw;
            }
            finally
            {
                // This runs on success and on failure alike, and it leaves _httpClient disposed.
                Stop();
            }
        }

        public async Task PostServicesAlarm(ServicesAlarm request)
        {
            try
            {
                // The route segment is the DNS host name resolved from the local machine name. If
                // resolution fails, the exception is thrown before any request is sent.
                string agentName = System.Net.Dns.GetHostEntry(System.Environment.MachineName).HostName;
                // BuildApiUri appends the stored query string, if there is one, to the path.
                string relativeUri = BuildApiUri(string.Format("alarms/services/{0}", agentName));

                using (var cts = new CancellationTokenSource())
                {
                    cts.CancelAfter(_timeout);
                    HttpContent requestContent = new ObjectContent<ServicesAlarm>(value: request, formatter: _jsonMediaTypeFormatter);
                    log.Info(string.Format("sending ServicesAlarm to MainAgent"));
                    using (HttpResponseMessage response = await _httpClient.PostAsync(relativeUri, content: requestContent, cancellationToken: cts.Token))
                    {
                        log.Debug(string.Format("response status code '{0}'", response.StatusCode));
                        response.EnsureSuccessStatusCode();
                        log.Info(string.Format("ServicesAlarm sent successfully to MainAgent"));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in PostServicesAlarm");
                throw;
            }
            finally
            {
                Stop();
            }
        }

        /// <summary>
        /// Same flow as PostServicesAlarm, with the route alarms/general/{host}.
        /// </summary>
        public async Task PostGeneralAlarm(GeneralAlarms request)
        {
            try
            {
                string agentName = System.Net.Dns.GetHostEntry(System.Environment.MachineName).HostName;
                string relativeUri = BuildApiUri(string.Format("alarms/general/{0}", agentName));

                using (var cts = new CancellationTokenSource())
                {
                    cts.CancelAfter(_timeout);
                    HttpContent requestContent = new ObjectContent<GeneralAlarms>(value: request, formatter: _jsonMediaTypeFormatter);
                    log.Info(string.Format("sending GeneralAlarms to MainAgent"));
                    using (HttpResponseMessage response = await _httpClient.PostAsync(relativeUri, content: requestContent, cancellationToken: cts.Token))
                    {
                        log.Debug(string.Format("response status code '{0}'", response.StatusCode));
                        response.EnsureSuccessStatusCode();
                        log.Info(string.Format("GeneralAlarms sent successfully to MainAgent"));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in PostGeneralAlarm");
                throw;
            }
            finally
            {
                Stop();
            }
        }

        /// <summary>
        /// Same flow as PostServicesAlarm, with the route alarms/eventLog/{host}.
        /// </summary>
        public async Task PostEventLogAlarm(EventLogAlarm request)
        {
            try
            {
                string agentName = System.Net.Dns.GetHostEntry(System.Environment.MachineName).HostName;
                string relativeUri = BuildApiUri(string.Format("alarms/eventLog/{0}", agentName));

                using (var cts = new CancellationTokenSource())
                {
                    cts.CancelAfter(_timeout);
                    HttpContent requestContent = new ObjectContent<EventLogAlarm>(value: request, formatter: _jsonMediaTypeFormatter);
                    log.Info(string.Format("sending EventLogAlarm to MainAgent"));
                    using (HttpResponseMessage response = await _httpClient.PostAsync(relativeUri, content: requestContent, cancellationToken: cts.Token))
                    {
                        log.Debug(string.Format("response status code '{0}'", response.StatusCode));
                        response.EnsureSuccessStatusCode();
                        log.Info(string.Format("EventLogAlarm sent successfully to MainAgent"));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in PostEventLogAlarm");
                throw;
            }
            finally
            {
                Stop();
            }
        }

        /// <summary>
        /// The route alarms/eventLog/pastHours/{host} adds one more path segment to the event-log
        /// route.
        /// </summary>
        public async Task PostEventLogPastHoursAlarm(EventLogPastHoursAlarm request)
        {
            try
            {
                string agentName = System.Net.Dns.GetHostEntry(System.Environment.MachineName).HostName;
                string relativeUri = BuildApiUri(string.Format("alarms/eventLog/pastHours/{0}", agentName));

                using (var cts = new CancellationTokenSource())
                {
                    cts.CancelAfter(_timeout);
                    HttpContent requestContent = new ObjectContent<EventLogPastHoursAlarm>(value: request, formatter: _jsonMediaTypeFormatter);
                    log.Info(string.Format("sending EventLogPastHoursAlarm to MainAgent"));
                    using (HttpResponseMessage response = await _httpClient.PostAsync(relativeUri, content: requestContent, cancellationToken: cts.Token))
                    {
                        log.Debug(string.Format("response status code '{0}'", response.StatusCode));
                        response.EnsureSuccessStatusCode();
                        log.Info(string.Format("EventLogPastHoursAlarm sent successfully to MainAgent"));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in PostEventLogPastHoursAlarm");
                throw;
            }
            finally
            {
                Stop();
            }
        }

        /// <summary>
        /// Same flow as PostServicesAlarm, with the route alarms/performanceCounters/{host}.
        /// </summary>
        public async Task PostPerformanceCounterAlarm(PerformanceCounterAlarm request)
        {
            try
            {
                string agentName = System.Net.Dns.GetHostEntry(System.Environment.MachineName).HostName;
                string relativeUri = BuildApiUri(string.Format("alarms/performanceCounters/{0}", agentName));

                using (var cts = new CancellationTokenSource())
                {
                    cts.CancelAfter(_timeout);
                    HttpContent requestContent = new ObjectContent<PerformanceCounterAlarm>(value: request, formatter: _jsonMediaTypeFormatter);
                    log.Info(string.Format("sending PerformanceCounterAlarm to MainAgent"));
                    using (HttpResponseMessage response = await _httpClient.PostAsync(relativeUri, content: requestContent, cancellationToken: cts.Token))
                    {
                        log.Debug(string.Format("response status code '{0}'", response.StatusCode));
                        response.EnsureSuccessStatusCode();
                        log.Info(string.Format("PerformanceCounterAlarm sent successfully to MainAgent"));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in PostPerformanceCounterAlarm");
                throw;
            }
            finally
            {
                Stop();
            }
        }
    }
}
