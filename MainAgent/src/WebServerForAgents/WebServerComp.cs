using MainAgent.Config;
using MainAgent.WebServerForAgents.Authentication;
using Microsoft.Owin;
using Microsoft.Owin.Hosting;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.OAuth;
using NLog;
using Owin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using TeamsSbaConfig.WebServer.Authentication;

namespace MainAgent.WebServerForAgents
{
    /// <summary>
    /// The two REST servers: listeningUrlForACS serves the App* controllers to the local
    /// applications, listeningUrlForClientAgents serves the Client* controllers to the agents,
    /// behind the OAuth token endpoint and bearer authentication.
    /// </summary>
    internal class WebServerComp : IAppComponent
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private IDisposable _acsServer;
        private IDisposable _agentsServer;

        public string Name
        {
            get { return "Web Servers"; }
        }

        public void Start()
        {
            string acsUrl = AppConfig.Instance.SystemConfig.listeningUrlForACS;
            _acsServer = WebApp.Start(acsUrl, app => app.UseWebApi(CreateConfiguration("App")));
            log.Info("WebServerComp: ACS server listening on '{0}'", acsUrl);

            string agentsUrl = AppConfig.Instance.SystemConfig.listeningUrlForClientAgents;
            _agentsServer = WebApp.Start(agentsUrl, ConfigureAgentsServer);
            log.Info("WebServerComp: agents server listening on '{0}'", agentsUrl);
        }

        public void Stop()
        {
            _agentsServer?.Dispose();
            _acsServer?.Dispose();
        }

        private static void ConfigureAgentsServer(IAppBuilder app)
        {
            TicketDataFormat tokenFormat = new TicketDataFormat(app.CreateDataProtector(typeof(WebServerComp).FullName, "Access_Token"));
            app.UseOAuthAuthorizationServer(new OAuthAuthorizationServerOptions
            {
                TokenEndpointPath = new PathString(WindowsAuthOauthServerProvider.TokenEndpointPath),
                AllowInsecureHttp = true,
                Provider = new WindowsAuthOauthServerProvider(new AuthUsersManager()),
                RefreshTokenProvider = new RefreshTokenProvider(),
                AccessTokenFormat = tokenFormat
            });
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions
            {
                AccessTokenFormat = new AgentTokenFormat(tokenFormat)
            });

            HttpConfiguration config = CreateConfiguration("Client");
            config.Filters.Add(new AuthorizeAttribute());
            app.UseWebApi(config);
        }

        private static HttpConfiguration CreateConfiguration(string controllerPrefix)
        {
            HttpConfiguration config = new HttpConfiguration();
            config.Services.Replace(typeof(IAssembliesResolver), new MainAgentAssembliesResolver());
            config.Services.Replace(typeof(IHttpControllerTypeResolver), new DefaultHttpControllerTypeResolver(
                type => type.IsPublic && !type.IsAbstract && type.Name.StartsWith(controllerPrefix) && typeof(ApiController).IsAssignableFrom(type)));
            config.MapHttpAttributeRoutes();
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.LocalOnly;
            config.EnsureInitialized();
            return config;
        }

        private class MainAgentAssembliesResolver : IAssembliesResolver
        {
            public ICollection<Assembly> GetAssemblies()
            {
                return new[] { typeof(WebServerComp).Assembly };
            }
        }

        /// <summary>
        /// The tokens the server issues, and the client agents' fixed token, which stands for the
        /// agents' identity.
        /// </summary>
        private class AgentTokenFormat : ISecureDataFormat<AuthenticationTicket>
        {
            private readonly ISecureDataFormat<AuthenticationTicket> _issuedTokens;

            public AgentTokenFormat(ISecureDataFormat<AuthenticationTicket> issuedTokens)
            {
                _issuedTokens = issuedTokens;
            }

            public string Protect(AuthenticationTicket data)
            {
                return _issuedTokens.Protect(data);
            }

            public AuthenticationTicket Unprotect(string protectedText)
            {
                if (protectedText == WebServerDefs.AuthenticationToken)
                {
                    ClaimsIdentity identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "ClientAgent") }, OAuthDefaults.AuthenticationType);
                    return new AuthenticationTicket(identity, new AuthenticationProperties());
                }
                return _issuedTokens.Unprotect(protectedText);
            }
        }
    }
}
