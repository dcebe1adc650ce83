/*
 * Registers the authentication services for two entry points, OWIN HTTP requests and anonymous
 * socket requests. Each entry point gets a request-state parser and a SEAL authentication service
 * for the same context type. The identity validator and token manager are registered alongside
 * them, and everything is a singleton. The container must also supply IS2SAuth, IMeter,
 * ILoggerFactory and IOptions<ITrouterConfiguration>, which these constructors and the token
 * manager factory resolve.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IC3.Auth.Seal.Core;
using Microsoft.Owin;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Core;
using TrouterLibrary.Trouter.Model;

namespace TrouterLibrary.Trouter.PolicyController.Authentication
{
    [ExcludeFromCodeCoverage]
    public static class ServiceCollectionAuthenticationExtensions
    {
        /// <summary>
        /// Each SealAuthenticationService&lt;T&gt; resolves the IRequestStateParser&lt;T&gt;
        /// registered for the same T, so a parser and its service must be registered in matching
        /// pairs.
        /// </summary>
        public static IServiceCollection AddTrouterAuthentication(
            this IServiceCollection services)
        {
            return services.AddSingleton<
                            IRequestStateParser<IOwinContext>,
                            HttpContextRequestStateParser>()
                           .AddSingleton<
                            IAuthenticationService<IOwinContext>,
                            SealAuthenticationService<IOwinContext>>()
                           .AddSingleton<
                            IRequestStateParser<AnonymousSocketAuthenticationContext>,
                            AnonymousSocketAuthenticationRequestStateParser>()
                           .AddSingleton<
                            IAuthenticationService<AnonymousSocketAuthenticationContext>,
                            SealAuthenticationService<AnonymousSocketAuthenticationContext>>()
                           .AddSingleton<IIdentityValidator, IdentityValidator>()
                           .AddTokenManager();
        }

        /// <summary>
        /// Uses a factory because TokenManager needs values read from configuration rather than
        /// from other services.
        /// </summary>
        private static IServiceCollection AddTokenManager(
            this IServiceCollection services)
        {
            // The factory runs on first resolution, so the configuration is read once and fixed
            // for the singleton's lifetime. PortMtls must fit in 0–65535 to pass through the
            // ushort cast unchanged.
            return services.AddSingleton<ITokenManager, TokenManager>(sp =>
            {
                var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
                IOptions<ITrouterConfiguration> options = sp.GetRequiredService<IOptions<ITrouterConfiguration>>();
                return new TokenManager(loggerFactory, options.Value.ConnectionIdSignatureKey, (ushort)options.Value.PortMtls);
            });
        }
    }
}
