using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using FluentValidation.WebApi;
using Microsoft.Owin;
using Microsoft.Owin.Hosting;
using Microsoft.Owin.Security.OAuth;
using Owin;
using TeamsSbaConfig.Config;
using TeamsSbaConfig.PowerShellHosting;
using TeamsSbaConfig.Util;
using TeamsSbaConfig.WebServer.Authentication;
using TeamsSbaConfig.WebServer.Validation;

namespace TeamsSbaConfig.WebServer
{
    /// <summary>
    /// The REST server: the OAuth token endpoint for local administrators, bearer authentication,
    /// and the controllers behind a global Authorize filter with model validation.
    /// </summary>
    internal static class WebServerStartup
    {
        public static IDisposable Start(string url)
        {
            var authUsersManager = new AuthUsersManager();
            return WebApp.Start(url, app => Configure(app, authUsersManager));
        }

        private static void Configure(IAppBuilder app, AuthUsersManager authUsersManager)
        {
            SystemConfig config = AppConfig.Instance.SystemConfig;

            // First, so its callback sees the failure header the token endpoint sets.
            app.Use(typeof(AuthFailResponseCodeMiddleware));
            app.UseOAuthAuthorizationServer(new OAuthAuthorizationServerOptions
            {
                TokenEndpointPath = new PathString(WindowsAuthOauthServerProvider.TokenEndpointPath),
                AllowInsecureHttp = true,
                AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(config.accessTokenExpiryMinutes),
                Provider = new WindowsAuthOauthServerProvider(authUsersManager),
                RefreshTokenProvider = new RefreshTokenProvider()
            });
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions());

            var httpConfig = new HttpConfiguration();
            httpConfig.Services.Replace(typeof(IAssembliesResolver), new ProgramAssembliesResolver());
            httpConfig.DependencyResolver = new ControllerDependencyResolver(new PowerShellHostSettings(), authUsersManager, new ProcessTracker());
            httpConfig.MapHttpAttributeRoutes();
            httpConfig.Filters.Add(new AuthorizeAttribute());
            httpConfig.Filters.Add(new ValidateModelAttribute());
            FluentValidationModelValidatorProvider.Configure(httpConfig,
                provider => provider.ValidatorFactory = new AssemblyValidatorFactory(typeof(WebServerStartup).Assembly));
            httpConfig.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.LocalOnly;
            httpConfig.EnsureInitialized();
            app.UseWebApi(httpConfig);
        }

        /// <summary>
        /// The controllers are those of this program.
        /// </summary>
        private class ProgramAssembliesResolver : IAssembliesResolver
        {
            public ICollection<Assembly> GetAssemblies()
            {
                return new[] { typeof(WebServerStartup).Assembly };
            }
        }
    }
}
