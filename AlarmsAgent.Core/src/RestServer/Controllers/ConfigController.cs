/*
 * Serves the application's system configuration under api/config: reading all items, reloading
 * them, and changing a single named value. Every action works on the AppConfig singleton and not
 * on the injected Controller. Reads go through ConfigHelper, and a write updates the in-memory
 * SystemConfig and then persists it with Save. Failures are logged and returned as 400 responses
 * carrying a message built by WebServiceStarter.
 */
using AlarmsAgent.Common.Config;
using AlarmsAgent.Core.RestServer.Validators;
using AlarmsAgent.Core.Utils;
using NLog;
using RestModel.Request;
using RestModel.Response;
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Http;

namespace AlarmsAgent.Core.RestServer.Controllers
{
    [RoutePrefix("api/config")]
    public class ConfigController : ApiController
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Injected Controller, which no action in this class reads.
        /// </summary>
        private Controller _repository;

        public ConfigController(Controller repository)
        {
            this._repository = repository;
        }

        [Route("system")]
        [HttpGet]
        public GetConfigResponse GetSystemConfig()
        {
            try
            {
                GetConfigResponse res = new GetConfigResponse();
                ConfigHelper hp = new ConfigHelper();

                // ConfigHelper turns the current SystemConfig into the item list returned to the
                // caller.
                res.ConfigItems = hp.GetConfigItems(AppConfig.Instance.SystemConfig);

                return res;
            }
            catch (Exception e)
            {
                log.Error(e, "error in GetSystemConfig");
                var message = WebServiceStarter.CreateErrorMessageFromException(e);

                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, message, e));
            }
        }

        [Route("system/refresh")]
        [HttpGet]
        public void SystemConfigRefresh()
        {
            try
            {
                // Reloads the singleton's settings, so later reads through GetSystemConfig see the
                // refreshed values.
                AppConfig.Instance.Refresh();

            }
            catch (Exception e)
            {
                log.Error(e, "error in SystemConfigRefresh");
                var message = WebServiceStarter.CreateErrorMessageFromException(e);

                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, message, e));
            }
        }

        [Route("system")]
        [HttpPut]
        public void SetSystemConfig(SetSystemConfigValue request)
        {
            try
            {
                // Both name and value must be non-empty, so an empty string is rejected just like
                // null.
                if (!string.IsNullOrEmpty(request.Name) && !string.IsNullOrEmpty(request.Value))
                {
                    AppConfig appConfig = AppConfig.Instance;

                    appConfig.SystemConfig.SetSingleSystemConfigData(request.Name, request.Value);
                    // Save runs only after the in-memory update succeeds, so if
                    // SetSingleSystemConfigData throws, this call persists nothing.
                    appConfig.Save();
                }
                else
                {
                    // Thrown inside try so it goes through the same logged 400 path as any other
                    // failure.
                    throw new Exception($"request.Name and request.Value can't be null");
                }
            }
            catch (Exception e)
            {
                log.Error(e, "error in SetSystemConfig");
                var message = WebServiceStarter.CreateErrorMessageFromException(e);

                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, message, e));
            }
        }
    }
}
