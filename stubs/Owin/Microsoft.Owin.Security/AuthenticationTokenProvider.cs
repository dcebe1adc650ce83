// Stand-in for Microsoft.Owin.Security.Infrastructure (Katana): IAuthenticationTokenProvider and its create/receive contexts,
// through which the authorization server asks the app for refresh tokens and for the ticket behind one.
using System;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security.Infrastructure
{
    /// <summary>Issues tokens for tickets and finds the ticket of a token (the refresh tokens of the token endpoint).</summary>
    public interface IAuthenticationTokenProvider
    {
        void Create(AuthenticationTokenCreateContext context);

        /// <summary>Sets the token for <see cref="AuthenticationTokenCreateContext.Ticket"/> with SetToken (or leaves it unset: no token).</summary>
        Task CreateAsync(AuthenticationTokenCreateContext context);

        void Receive(AuthenticationTokenReceiveContext context);

        /// <summary>Sets the ticket of <see cref="AuthenticationTokenReceiveContext.Token"/> with SetTicket (or leaves it unset: unknown token).</summary>
        Task ReceiveAsync(AuthenticationTokenReceiveContext context);
    }

    /// <summary>Asks for a token for a ticket that is being issued.</summary>
    public class AuthenticationTokenCreateContext
    {
        public AuthenticationTokenCreateContext(IOwinContext context, AuthenticationTicket ticket)
        {
            OwinContext = context ?? throw new ArgumentNullException(nameof(context));
            Ticket = ticket ?? throw new ArgumentNullException(nameof(ticket));
        }

        public IOwinContext OwinContext { get; }

        public AuthenticationTicket Ticket { get; }

        /// <summary>The token set by the provider; null when none was set.</summary>
        public string Token { get; private set; }

        public void SetToken(string tokenValue)
        {
            Token = tokenValue ?? throw new ArgumentNullException(nameof(tokenValue));
        }
    }

    /// <summary>Asks for the ticket behind a token that a client presented.</summary>
    public class AuthenticationTokenReceiveContext
    {
        public AuthenticationTokenReceiveContext(IOwinContext context, string token)
        {
            OwinContext = context ?? throw new ArgumentNullException(nameof(context));
            Token = token;
        }

        public IOwinContext OwinContext { get; }

        public string Token { get; }

        /// <summary>The ticket set by the provider; null when none was set.</summary>
        public AuthenticationTicket Ticket { get; private set; }

        public void SetTicket(AuthenticationTicket ticket)
        {
            Ticket = ticket ?? throw new ArgumentNullException(nameof(ticket));
        }
    }
}
