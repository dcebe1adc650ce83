/*
 * Issues and checks OAuth refresh tokens, keeping one random token per user name in memory. The
 * user name comes from the OWIN context entry that WindowsAuthOauthServerProvider sets during
 * client validation. CreateAsync stores the newest ticket under that name and hands out the name's
 * token; ReceiveAsync restores that ticket only when the presented token matches.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security;
using System.Threading.Tasks;

namespace MainAgent.WebServerForAgents.Authentication
{
    public class RefreshTokenProvider : IAuthenticationTokenProvider
    {
        /// <summary>
        /// Keyed by user name and locked on itself at every access; entries are only ever added or
        /// updated, never removed.
        /// </summary>
        private Dictionary<string, RefreshTicketInfo> _refreshTokens;

        public RefreshTokenProvider()
        {
            _refreshTokens = new Dictionary<string,RefreshTicketInfo>();
        }

        public Task CreateAsync(AuthenticationTokenCreateContext context)
        {
            var clientid = context.OwinContext.Get<string>(WindowsAuthOauthServerProvider.UsernameProperty);

            // Without a user name no token is set, so no refresh token is issued.
            if (string.IsNullOrEmpty(clientid))
                return Task.FromResult(false);

            var refreshTokenProperties = new AuthenticationProperties(context.Ticket.Properties.Dictionary)
            {
                IssuedUtc = context.Ticket.Properties.IssuedUtc
            };

            var refreshTokenTicket = new AuthenticationTicket(context.Ticket.Identity, refreshTokenProperties);
            RefreshTicketInfo oldRefreshTicketInfo;

            lock (_refreshTokens)
            {
                // A repeat login keeps the user's existing token string but swaps in the newer
                // ticket, so the token a client already holds now yields the new ticket.
                if (_refreshTokens.TryGetValue(clientid, out oldRefreshTicketInfo))
                {
                    oldRefreshTicketInfo.AuthenticationTicket = refreshTokenTicket;
                }
                else
                {
                    var newRefreshTicketInfo = new RefreshTicketInfo(refreshTokenTicket);
                    _refreshTokens.Add(clientid, newRefreshTicketInfo);
                    oldRefreshTicketInfo = newRefreshTicketInfo;
                }
            }

            context.SetToken(oldRefreshTicketInfo.RefreshToken);
            return Task.FromResult(true);
        }

        public Task ReceiveAsync(AuthenticationTokenReceiveContext context)
        {
            var clientid = context.OwinContext.Get<string>(WindowsAuthOauthServerProvider.UsernameProperty);

            if (string.IsNullOrEmpty(clientid))
                return Task.FromResult(false);

            lock(_refreshTokens)
            {
                RefreshTicketInfo refreshTicketInfo;
                // An unknown user or a mismatched token leaves the context without a ticket, so
                // the refresh gets no ticket, yet the method still completes normally.
                if (_refreshTokens.TryGetValue(clientid, out refreshTicketInfo) && context.Token == refreshTicketInfo.RefreshToken)
                {
                    context.SetTicket(refreshTicketInfo.AuthenticationTicket);
                }
            }
            
            return Task.FromResult(true);
        }

        public void Create(AuthenticationTokenCreateContext context)
        { CreateAsync(context).Wait(); }

        public void Receive(AuthenticationTokenReceiveContext context)
        { ReceiveAsync(context).Wait(); }

        private class RefreshTicketInfo
        {
            private string _refreshToken;
            public string RefreshToken { get { return _refreshToken; } }
            public AuthenticationTicket AuthenticationTicket { get; set; }

            public RefreshTicketInfo(AuthenticationTicket authenticationTicket)
            {
                // A fresh GUID string, created once per user entry and kept for that entry's
                // lifetime.
                _refreshToken = Guid.NewGuid().ToString();
                AuthenticationTicket = authenticationTicket;
            }
        }
    }
}
