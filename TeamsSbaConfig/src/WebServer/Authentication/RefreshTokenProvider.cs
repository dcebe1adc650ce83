/*
 * Issues and checks OAuth refresh tokens, kept in memory with one entry per user name. CreateAsync
 * copies the access ticket's properties, sets a new expiry from refreshTokenExpiryMinutes, and
 * stores the ticket under the user name that WindowsAuthOauthServerProvider put into the OWIN
 * context. The random token string is made once per user and reused on later grants; only the
 * stored ticket is replaced. ReceiveAsync returns the stored ticket only when the presented token
 * matches the one stored for that user. Every dictionary access holds a lock on the dictionary.
 * The synchronous interface methods throw NotSupportedException.
 */
using Microsoft.Owin.Security.Infrastructure;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TeamsSbaConfig.Config;

namespace TeamsSbaConfig.WebServer.Authentication
{
    public class RefreshTokenProvider : IAuthenticationTokenProvider
    {
        /// <summary>
        /// Keyed by user name with the default case-sensitive comparer, unlike AuthUsersManager. No
        /// code in this class removes entries.
        /// </summary>
        private Dictionary<string, RefreshTicketInfo> _refreshTokens;

        public RefreshTokenProvider()
        {
            _refreshTokens = new Dictionary<string, RefreshTicketInfo>();
        }

        public Task CreateAsync(AuthenticationTokenCreateContext context)
        {
            var username = context.OwinContext.Get<string>(WindowsAuthOauthServerProvider.UsernameProperty);

            if (string.IsNullOrEmpty(username))
            {
                // SetToken is not called, so no refresh token is issued for this request.
                return Task.FromResult(false);
            }

            var properties = new Microsoft.Owin.Security.AuthenticationProperties(context.Ticket.Properties.Dictionary)
            {
                IssuedUtc = context.Ticket.Properties.IssuedUtc,
                ExpiresUtc = new DateTimeOffset(DateTime.UtcNow.AddMinutes(AppConfig.Instance.SystemConfig.refreshTokenExpiryMinutes)),
            };
            var ticket = new Microsoft.Owin.Security.AuthenticationTicket(context.Ticket.Identity, properties);

            RefreshTicketInfo refreshTicketInfo;

            lock (_refreshTokens)
            {
                // An existing user keeps the same refresh token string, so any earlier copy of
                // that token stays valid together with the new ticket.
                if (_refreshTokens.TryGetValue(username, out refreshTicketInfo))
                {
                    // We have an entry for this user, update the info
                    refreshTicketInfo.AuthenticationTicket = ticket;
                }
                else
                {
                    refreshTicketInfo = new RefreshTicketInfo(ticket);
                    _refreshTokens.Add(username, refreshTicketInfo);
                }
            }

            context.SetToken(refreshTicketInfo.RefreshToken);
            return Task.FromResult(true);
        }

        public Task ReceiveAsync(AuthenticationTokenReceiveContext context)
        {
            var username = context.OwinContext.Get<string>(WindowsAuthOauthServerProvider.UsernameProperty);

            if (string.IsNullOrEmpty(username))
            {
                return Task.FromResult(false);
            }

            lock (_refreshTokens)
            {
                RefreshTicketInfo refreshTicketInfo;

                // On a missing entry or a token mismatch, SetTicket is not called and the refresh
                // carries no ticket. The username comes from the request's "username" parameter,
                // not from the token itself.
                if (_refreshTokens.TryGetValue(username, out refreshTicketInfo) && context.Token == refreshTicketInfo.RefreshToken)
                {
                    context.SetTicket(refreshTicketInfo.AuthenticationTicket);
                }
            }

            return Task.FromResult(true);
        }

        public void Create(AuthenticationTokenCreateContext context)
        {
            throw new NotSupportedException();
        }

        public void Receive(AuthenticationTokenReceiveContext context)
        {
            throw new NotSupportedException();
        }

        private class RefreshTicketInfo
        {
            private string _refreshToken;

            public string RefreshToken => _refreshToken;
            public Microsoft.Owin.Security.AuthenticationTicket AuthenticationTicket { get; set; }

            public RefreshTicketInfo(Microsoft.Owin.Security.AuthenticationTicket authenticationTicket)
            {
                // The 32 random bytes become 64 lowercase hex characters. For example, bytes
                // 0xAB,0x01 give "AB-01", and removing the dashes and lowercasing gives "ab01".
                var tokenBytes = new byte[32];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(tokenBytes);
                }
                _refreshToken = BitConverter.ToString(tokenBytes).Replace("-", string.Empty).ToLowerInvariant();
                AuthenticationTicket = authenticationTicket;
            }
        }
    }
}
