// Stand-in for Microsoft.Owin.Security (Katana): AuthenticationTicket, AuthenticationProperties, AuthenticationMode and the options base of the sign-in middleware.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Claims;

namespace Microsoft.Owin.Security
{
    /// <summary>A signed-in identity with the properties that travel with it (expiry, user values).</summary>
    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; }

        public AuthenticationProperties Properties { get; }
    }

    /// <summary>
    /// String values kept with a ticket. Issue time, expiry and the refresh flag are entries whose keys start
    /// with '.'; the token endpoint returns the other entries to the client.
    /// </summary>
    public class AuthenticationProperties
    {
        private const string IssuedKey = ".issued";
        private const string ExpiresKey = ".expires";
        private const string RefreshKey = ".refresh";

        public AuthenticationProperties()
            : this(null)
        {
        }

        /// <summary>Starts from a copy of <paramref name="dictionary"/> (later changes to either do not reach the other).</summary>
        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary == null
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : new Dictionary<string, string>(dictionary, StringComparer.Ordinal);
        }

        public IDictionary<string, string> Dictionary { get; }

        public DateTimeOffset? IssuedUtc
        {
            get { return GetDate(IssuedKey); }
            set { SetValue(IssuedKey, value?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)); }
        }

        public DateTimeOffset? ExpiresUtc
        {
            get { return GetDate(ExpiresKey); }
            set { SetValue(ExpiresKey, value?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)); }
        }

        public bool? AllowRefresh
        {
            get { return Dictionary.TryGetValue(RefreshKey, out string value) && bool.TryParse(value, out bool allow) ? allow : (bool?)null; }
            set { SetValue(RefreshKey, value?.ToString(CultureInfo.InvariantCulture)); }
        }

        private DateTimeOffset? GetDate(string key)
        {
            return Dictionary.TryGetValue(key, out string value)
                && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset date)
                ? date : (DateTimeOffset?)null;
        }

        private void SetValue(string key, string value)
        {
            if (value == null)
            {
                Dictionary.Remove(key);
            }
            else
            {
                Dictionary[key] = value;
            }
        }
    }

    /// <summary>Whether a sign-in middleware signs requests in by itself (Active) or only when asked (Passive).</summary>
    public enum AuthenticationMode
    {
        Active = 0,
        Passive = 1,
    }

    /// <summary>What every sign-in middleware's options have.</summary>
    public abstract class AuthenticationOptions
    {
        protected AuthenticationOptions(string authenticationType)
        {
            AuthenticationType = authenticationType;
            AuthenticationMode = AuthenticationMode.Active;
        }

        /// <summary>The authentication type given to the identities the middleware makes.</summary>
        public string AuthenticationType { get; set; }

        /// <summary>Only <see cref="Security.AuthenticationMode.Active"/> is supported by this stand-in.</summary>
        public AuthenticationMode AuthenticationMode { get; set; }
    }
}
