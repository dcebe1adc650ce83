// Stand-in for the provider contexts of Microsoft.Owin.Security.OAuth (Katana): what the authorization server hands to
// OAuthAuthorizationServerProvider, and how the provider answers (Validated, Rejected, SetError).
using System;
using System.Security.Claims;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>
    /// A question to the provider about one token request. It starts neither validated nor in error; the last of
    /// Validated, Rejected and SetError wins. Rejected or untouched gives the server's default error; SetError
    /// gives the error named.
    /// </summary>
    public abstract class OAuthValidatingContext
    {
        protected OAuthValidatingContext(IOwinContext context, OAuthAuthorizationServerOptions options)
        {
            OwinContext = context ?? throw new ArgumentNullException(nameof(context));
            Options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public IOwinContext OwinContext { get; }

        public IOwinRequest Request
        {
            get { return OwinContext.Request; }
        }

        public IOwinResponse Response
        {
            get { return OwinContext.Response; }
        }

        public OAuthAuthorizationServerOptions Options { get; }

        public bool IsValidated { get; private set; }

        public bool HasError { get; private set; }

        /// <summary>The OAuth error code sent to the client (RFC 6749 section 5.2), when <see cref="HasError"/>.</summary>
        public string Error { get; private set; }

        public string ErrorDescription { get; private set; }

        /// <summary>Accepts the request; returns true.</summary>
        public virtual bool Validated()
        {
            IsValidated = true;
            HasError = false;
            Error = null;
            ErrorDescription = null;
            return true;
        }

        /// <summary>Refuses the request with the server's default error.</summary>
        public virtual void Rejected()
        {
            IsValidated = false;
            HasError = false;
            Error = null;
            ErrorDescription = null;
        }

        /// <summary>Refuses the request with the given error code.</summary>
        public void SetError(string error)
        {
            SetError(error, null);
        }

        /// <summary>Refuses the request with the given error code and description.</summary>
        public void SetError(string error, string errorDescription)
        {
            Rejected();
            HasError = true;
            Error = error;
            ErrorDescription = errorDescription;
        }
    }

    /// <summary>Whether the client of a token request may use the token endpoint (asked before every grant).</summary>
    public class OAuthValidateClientAuthenticationContext : OAuthValidatingContext
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context, OAuthAuthorizationServerOptions options, IReadableStringCollection parameters)
            : base(context, options)
        {
            Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        }

        /// <summary>The form fields of the token request.</summary>
        public IReadableStringCollection Parameters { get; }
    }

    /// <summary>A password grant (RFC 6749 section 4.3): the provider checks the user and gives the ticket to issue.</summary>
    public class OAuthGrantResourceOwnerCredentialsContext : OAuthValidatingContext
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext context, OAuthAuthorizationServerOptions options, string userName, string password)
            : base(context, options)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public string Password { get; }

        /// <summary>The ticket to issue, set by Validated.</summary>
        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            return Validated();
        }

        public bool Validated(ClaimsIdentity identity)
        {
            return Validated(new AuthenticationTicket(identity, new AuthenticationProperties()));
        }
    }

    /// <summary>A refresh grant (RFC 6749 section 6): the provider checks the ticket found for the refresh token.</summary>
    public class OAuthGrantRefreshTokenContext : OAuthValidatingContext
    {
        public OAuthGrantRefreshTokenContext(IOwinContext context, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket)
            : base(context, options)
        {
            Ticket = ticket;
        }

        /// <summary>The ticket of the refresh token; Validated(ticket) replaces it with the ticket to issue.</summary>
        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            return Validated();
        }
    }
}
