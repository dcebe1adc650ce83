/*
 * Exposes local Windows services over HTTP: it lists all services or a named subset, reads one
 * service, and starts or stops one with a bounded wait. Every endpoint converts a
 * System.ServiceProcess ServiceController through MapToServiceStatusResponse, so each response
 * carries the same three fields. Start and stop share StartStopService, which checks the wait
 * range, issues the command, blocks until the target status or the timeout, and then reports the
 * status. Results are wrapped in completed tasks rather than awaited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Http;
using TeamsSbaConfig.Model.Responses;

namespace TeamsSbaConfig.Controllers
{
    /// <summary>
    /// REST service to query Windows Service status
    /// </summary>
    [RoutePrefix("api/services")]
    public class ServicesController : ApiController
    {
        /// <summary>
        /// Gets the configuration status of specified services, or all services if none were specified.
        /// </summary>
        /// <param name="name">Service name(s) filter; optional; might be repeated to include multiple services.</param>
        /// <returns></returns>
        [Route("")]
        [OverrideActionFilters]
        public Task<List<ServiceStatusResponse>> GetServices([FromUri] string[] name = null)
        {
            // Returns every service on the local machine; the name filter is applied afterwards in
            // memory.
            var services = ServiceController.GetServices();

            // Capacity is sized for the unfiltered case, where every service is kept; with a
            // filter the list just stays shorter.
            var result = new List<ServiceStatusResponse>(services.Length);

            // Matching is case-insensitive, so name=spooler keeps a service named Spooler; a
            // non-null but empty name array matches nothing and yields an empty list.
            foreach (var sc in services)
            {
                // apply filtering by services names, if any were passed in the request
                if (name != null && !name.Contains(sc.ServiceName, StringComparer.OrdinalIgnoreCase)) continue;

                // Create and add services response data
                var statusResponse = MapToServiceStatusResponse(sc);
                result.Add(statusResponse);
            }

            // Don't use async/await here because for async methods IIS won't return 204 response (OverrideActionFiltersAttribute compensates for that)
            return Task.FromResult(result);
        }

        /// <summary>
        /// Gets the single service configuration status.
        /// </summary>
        /// <param name="name">Service name.</param>
        [Route("{name}")]
        public Task<ServiceStatusResponse> GetSingleService(string name)
        {
            // Constructing the controller does not check the name; an unknown service only fails
            // when its properties are read during mapping, and the using block releases the handle
            // afterwards.
            using (var sc = new ServiceController(name))
            {
                var result = MapToServiceStatusResponse(sc);
                return Task.FromResult(result);
            }
        }

        /// <summary>
        /// Starts the service.
        /// </summary>
        /// <param name="name">Name of the service.</param>
        /// <param name="waitSeconds">The wait seconds; optional; default:30.</param>
        /// <returns></returns>
        [Route("{name}/start")]
        [HttpPost]
        public Task<ServiceStatusResponse> Start(string name, int waitSeconds = 30)
        {
            // Don't use async/await here because otherwise IIS will not HTTP 200 response
            return Task.FromResult(StartStopService(name, true, waitSeconds));
        }

        /// <summary>
        /// Stops the service.
        /// </summary>
        /// <param name="name">Name of the service.</param>
        /// <param name="waitSeconds">The wait seconds; optional; default:30.</param>
        /// <returns></returns>
        [Route("{name}/stop")]
        [HttpPost]
        public Task<ServiceStatusResponse> Stop(string name, int waitSeconds = 30)
        {
            // Don't use async/await here because otherwise IIS will not HTTP 200 response
            return Task.FromResult(StartStopService(name, false, waitSeconds));
        }

        #region Private methods

        /// <summary>
        /// Shared by every endpoint, so all responses carry the same fields, read from the
        /// controller at the moment of mapping.
        /// </summary>
        private static ServiceStatusResponse MapToServiceStatusResponse(ServiceController sc)
        {
            return new ServiceStatusResponse
            {
                Name = sc.ServiceName,
                DisplayName = sc.DisplayName,
                Status = sc.Status
            };
        }

        private static ServiceStatusResponse StartStopService(string name, bool isStart, int waitSeconds)
        {
            // Accepts 0 to 100 seconds inclusive; with 0 the wait succeeds only if the service has
            // already reached the target status.
            if (waitSeconds < 0 || waitSeconds > 100) throw new ArgumentOutOfRangeException("Illegal waitSeconds");

            using (var sc = new ServiceController(name))
            {
                if (isStart)
                {
                    // Start and Stop throw InvalidOperationException when the service cannot
                    // accept the command, and the error propagates to the caller.
                    sc.Start();
                    // WaitForStatus polls until Running and throws a timeout exception once
                    // waitSeconds pass, so a slow start surfaces as an error and never as a
                    // status.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(waitSeconds));
                }
                else
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(waitSeconds));
                }

                // Mapping happens after the wait, so a successful call reports the status that was
                // reached.
                return MapToServiceStatusResponse(sc);
            }
        }

        #endregion
    }
}
