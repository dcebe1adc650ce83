using Microsoft.Owin.Hosting;
using NLog;
using Owin;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Web.Http;
using System.Web.Http.Dependencies;
using System.Web.Http.Dispatcher;

namespace AlarmsAgent.Core.RestServer
{
    /// <summary>
    /// Hosts the agent's REST API (the controllers of this assembly, by attribute routes) on the
    /// configured base URL. Every request must carry the manager's bearer token, except actions
    /// marked [AllowAnonymous].
    /// </summary>
    public class WebServiceStarter
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The token MainAgent sends with its requests; the agent sends the same one to MainAgent.
        /// </summary>
        public const string AuthenticationToken = "<bearer-token>";

        private Controller _controller;
        private IDisposable _webApp;

        public WebServiceStarter(Controller controller)
        {
            _controller = controller;
        }

        public void Start(string baseUrl)
        {
            log.Info("WebServiceStarter: starting REST server on '{0}'", baseUrl);
            _webApp = WebApp.Start(baseUrl, app => app.UseWebApi(CreateConfiguration()));
            log.Info("WebServiceStarter: REST server started on '{0}'", baseUrl);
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

        /// <summary>
        /// The message of the exception and of each inner exception, separated by " --> ".
        /// </summary>
        public static string CreateErrorMessageFromException(Exception e)
        {
            StringBuilder message = new StringBuilder();
            for (Exception current = e; current != null; current = current.InnerException)
            {
                if (message.Length > 0)
                {
                    message.Append(" --> ");
                }
                message.Append(current.Message);
            }
            return message.ToString();
        }

        private HttpConfiguration CreateConfiguration()
        {
            HttpConfiguration config = new HttpConfiguration();
            config.Services.Replace(typeof(IAssembliesResolver), new AgentAssembliesResolver());
            config.DependencyResolver = new ControllerDependencyResolver(_controller);
            config.MapHttpAttributeRoutes();
            config.Filters.Add(new TokenAuthorizeAttribute(AuthenticationToken));
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.LocalOnly;
            config.EnsureInitialized();
            return config;
        }

        /// <summary>
        /// Only this assembly's controllers are served.
        /// </summary>
        private class AgentAssembliesResolver : IAssembliesResolver
        {
            public ICollection<Assembly> GetAssemblies()
            {
                return new[] { typeof(WebServiceStarter).Assembly };
            }
        }

        /// <summary>
        /// Builds the controllers with the agent's Controller; anything else is left to Web API.
        /// </summary>
        private class ControllerDependencyResolver : IDependencyResolver
        {
            private Controller _controller;

            public ControllerDependencyResolver(Controller controller)
            {
                _controller = controller;
            }

            public object GetService(Type serviceType)
            {
                if (typeof(ApiController).IsAssignableFrom(serviceType))
                {
                    return Activator.CreateInstance(serviceType, _controller);
                }
                return null;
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
