using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Dependencies;
using System.Web.Http.Dispatcher;
using Microsoft.Owin.Hosting;
using NLog;
using Owin;
using PublicOvocConnectorService.ServerLogic;

namespace PublicOvocConnectorService.RestServer
{
    /// <summary>
    /// Hosts the REST API (this assembly's controllers, by attribute routes) that MainAgent calls;
    /// the controllers get the running ConnectorService.
    /// </summary>
    internal class WebServiceStarter
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly ConnectorService _service;
        private IDisposable _webApp;

        public WebServiceStarter(ConnectorService service)
        {
            _service = service;
        }

        public void Start(string baseUrl)
        {
            HttpConfiguration config = new HttpConfiguration();
            config.Services.Replace(typeof(IAssembliesResolver), new ServiceAssembliesResolver());
            config.DependencyResolver = new ControllerDependencyResolver(_service);
            config.MapHttpAttributeRoutes();
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.LocalOnly;
            config.EnsureInitialized();

            _webApp = WebApp.Start(baseUrl, app => app.UseWebApi(config));
            log.Info("WebServiceStarter: REST server listening on '{0}'", baseUrl);
        }

        public void Stop()
        {
            if (_webApp != null)
            {
                _webApp.Dispose();
                _webApp = null;
                log.Info("WebServiceStarter: REST server stopped");
            }
        }

        private class ServiceAssembliesResolver : IAssembliesResolver
        {
            public ICollection<Assembly> GetAssemblies()
            {
                return new[] { typeof(WebServiceStarter).Assembly };
            }
        }

        /// <summary>
        /// Builds the controllers with the ConnectorService; anything else is left to Web API.
        /// </summary>
        private class ControllerDependencyResolver : IDependencyResolver
        {
            private readonly ConnectorService _service;

            public ControllerDependencyResolver(ConnectorService service)
            {
                _service = service;
            }

            public object GetService(Type serviceType)
            {
                return typeof(ApiController).IsAssignableFrom(serviceType) ? Activator.CreateInstance(serviceType, _service) : null;
            }

            public IEnumerable<object> GetServices(Type serviceType)
            {
                return new List<object>();
            }

            public IDependencyScope BeginScope()
            {
                return this;
            }

            public void Dispose()
            {
            }
        }
    }
}
