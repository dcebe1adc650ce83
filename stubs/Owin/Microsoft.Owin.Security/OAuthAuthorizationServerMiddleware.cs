// Stand-in for the token endpoint of Microsoft.Owin.Security.OAuth (Katana's authorization server middleware): the
// password and refresh_token grants of RFC 6749, answered through the app's OAuthAuthorizationServerProvider.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>
    /// Answers POSTs to <see cref="OAuthAuthorizationServerOptions.TokenEndpointPath"/> (form body): the provider
    /// validates the client, then grants the password or refresh_token grant; the reply is the JSON of RFC 6749
    /// sections 5.1 / 5.2. Other requests go on to the next middleware.
    /// </summary>
    internal sealed class OAuthAuthorizationServerMiddleware : OwinMiddleware
    {
        private readonly OAuthAuthorizationServerOptions _options;
        private readonly OAuthAuthorizationServerProvider _provider;
        private readonly ISecureDataFormat<AuthenticationTicket> _accessTokenFormat;

        public OAuthAuthorizationServerMiddleware(OwinMiddleware next, OAuthAuthorizationServerOptions options,
            ISecureDataFormat<AuthenticationTicket> accessTokenFormat)
            : base(next)
        {
            _options = options;
            _provider = options.Provider ?? new OAuthAuthorizationServerProvider();
            _accessTokenFormat = accessTokenFormat;
        }

        public override Task Invoke(IOwinContext context)
        {
            if (!_options.TokenEndpointPath.HasValue || context.Request.Path != _options.TokenEndpointPath)
            {
                return Next.Invoke(context);
            }
            return HandleTokenRequestAsync(context);
        }

        private async Task HandleTokenRequestAsync(IOwinContext context)
        {
            IOwinRequest request = context.Request;
            bool isForm = request.ContentType != null
                && request.ContentType.TrimStart().StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase);
            if (!string.Equals(request.Method, "POST", StringComparison.OrdinalIgnoreCase) || !isForm || (!request.IsSecure && !_options.AllowInsecureHttp))
            {
                await WriteErrorAsync(context, "invalid_request", null).ConfigureAwait(false);
                return;
            }

            IFormCollection form = await request.ReadFormAsync().ConfigureAwait(false);
            var clientContext = new OAuthValidateClientAuthenticationContext(context, _options, form);
            await _provider.ValidateClientAuthentication(clientContext).ConfigureAwait(false);
            if (!clientContext.IsValidated)
            {
                await WriteErrorAsync(context, clientContext.HasError ? clientContext.Error : "invalid_client", clientContext.ErrorDescription).ConfigureAwait(false);
                return;
            }

            OAuthValidatingContext grantContext;
            Func<AuthenticationTicket> grantedTicket;
            switch (form.Get("grant_type"))
            {
                case "password":
                    var passwordContext = new OAuthGrantResourceOwnerCredentialsContext(context, _options, form.Get("username"), form.Get("password"));
                    await _provider.GrantResourceOwnerCredentials(passwordContext).ConfigureAwait(false);
                    grantContext = passwordContext;
                    grantedTicket = () => passwordContext.Ticket;
                    break;
                case "refresh_token":
                    AuthenticationTicket refreshTicket = await ReceiveRefreshTicketAsync(context, form.Get("refresh_token")).ConfigureAwait(false);
                    if (refreshTicket == null)
                    {
                        await WriteErrorAsync(context, "invalid_grant", null).ConfigureAwait(false);
                        return;
                    }
                    var refreshContext = new OAuthGrantRefreshTokenContext(context, _options, refreshTicket);
                    await _provider.GrantRefreshToken(refreshContext).ConfigureAwait(false);
                    grantContext = refreshContext;
                    grantedTicket = () => refreshContext.Ticket;
                    break;
                case null:
                case "":
                    await WriteErrorAsync(context, "invalid_request", null).ConfigureAwait(false);
                    return;
                default:
                    await WriteErrorAsync(context, "unsupported_grant_type", null).ConfigureAwait(false);
                    return;
            }

            AuthenticationTicket ticket = grantedTicket();
            if (grantContext.HasError)
            {
                await WriteErrorAsync(context, grantContext.Error, grantContext.ErrorDescription).ConfigureAwait(false);
            }
            else if (!grantContext.IsValidated || ticket?.Identity == null)
            {
                await WriteErrorAsync(context, "invalid_grant", null).ConfigureAwait(false);
            }
            else
            {
                await WriteTokenAsync(context, ticket).ConfigureAwait(false);
            }
        }

        /// <summary>The ticket that the refresh token provider finds for <paramref name="token"/>; null when unknown or expired.</summary>
        private async Task<AuthenticationTicket> ReceiveRefreshTicketAsync(IOwinContext context, string token)
        {
            if (string.IsNullOrEmpty(token) || _options.RefreshTokenProvider == null)
            {
                return null;
            }
            var receiveContext = new AuthenticationTokenReceiveContext(context, token);
            await _options.RefreshTokenProvider.ReceiveAsync(receiveContext).ConfigureAwait(false);
            AuthenticationTicket ticket = receiveContext.Ticket;
            if (ticket == null || (ticket.Properties.ExpiresUtc.HasValue && ticket.Properties.ExpiresUtc.Value <= DateTimeOffset.UtcNow))
            {
                return null;
            }
            return ticket;
        }

        /// <summary>Issues an access token (and a refresh token when the provider makes one) for a copy of the granted ticket.</summary>
        private async Task WriteTokenAsync(IOwinContext context, AuthenticationTicket granted)
        {
            DateTimeOffset now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var properties = new AuthenticationProperties(granted.Properties.Dictionary)
            {
                IssuedUtc = now,
                ExpiresUtc = now + _options.AccessTokenExpireTimeSpan,
            };
            var ticket = new AuthenticationTicket(granted.Identity, properties);
            string accessToken = _accessTokenFormat.Protect(ticket);

            var createContext = new AuthenticationTokenCreateContext(context, ticket);
            if (_options.RefreshTokenProvider != null)
            {
                await _options.RefreshTokenProvider.CreateAsync(createContext).ConfigureAwait(false);
            }

            context.Response.StatusCode = 200;
            await WriteJsonAsync(context, json =>
            {
                json.WriteString("access_token", accessToken);
                json.WriteString("token_type", "bearer");
                json.WriteNumber("expires_in", (long)_options.AccessTokenExpireTimeSpan.TotalSeconds);
                if (createContext.Token != null)
                {
                    json.WriteString("refresh_token", createContext.Token);
                }
                foreach (KeyValuePair<string, string> entry in properties.Dictionary)
                {
                    if (!entry.Key.StartsWith(".", StringComparison.Ordinal))
                    {
                        json.WriteString(entry.Key, entry.Value);
                    }
                }
            }).ConfigureAwait(false);
        }

        /// <summary>An error reply: 400, unless the provider already set another status (callbacks of OnSendingHeaders may still change it).</summary>
        private static Task WriteErrorAsync(IOwinContext context, string error, string description)
        {
            if (context.Response.StatusCode == 200)
            {
                context.Response.StatusCode = 400;
            }
            return WriteJsonAsync(context, json =>
            {
                json.WriteString("error", error);
                if (description != null)
                {
                    json.WriteString("error_description", description);
                }
            });
        }

        private static async Task WriteJsonAsync(IOwinContext context, Action<Utf8JsonWriter> writeMembers)
        {
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                using (var json = new Utf8JsonWriter(buffer))
                {
                    json.WriteStartObject();
                    writeMembers(json);
                    json.WriteEndObject();
                }
                body = buffer.ToArray();
            }
            IOwinResponse response = context.Response;
            response.ContentType = "application/json;charset=UTF-8";
            response.ContentLength = body.Length;
            response.Headers.Set("Cache-Control", "no-cache");
            response.Headers.Set("Pragma", "no-cache");
            response.Headers.Set("Expires", "-1");
            await response.WriteAsync(body).ConfigureAwait(false);
        }
    }
}
