// Stand-in for Microsoft.Owin.RequestCookieCollection and IOwinRequest.Cookies (Katana): the cookies of the Cookie request header.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Owin
{
    /// <summary>The request cookies by name (case sensitive); the first of a repeated name wins.</summary>
    public class RequestCookieCollection : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly Dictionary<string, string> _cookies;

        public RequestCookieCollection(IDictionary<string, string> cookies)
        {
            _cookies = new Dictionary<string, string>(cookies ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        }

        /// <summary>The cookie's value, or null.</summary>
        public string this[string key]
        {
            get { return _cookies.TryGetValue(key, out string value) ? value : null; }
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _cookies.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Parses "a=1; b=2"; values are URL-decoded.</summary>
        internal static RequestCookieCollection Parse(string header)
        {
            var cookies = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string pair in (header ?? string.Empty).Split(';'))
            {
                int equals = pair.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                string name = pair.Substring(0, equals).Trim();
                if (name.Length > 0 && !cookies.ContainsKey(name))
                {
                    cookies[name] = Uri.UnescapeDataString(pair.Substring(equals + 1).Trim());
                }
            }
            return new RequestCookieCollection(cookies);
        }
    }

    public static class OwinRequestCookieExtensions
    {
        extension(IOwinRequest request)
        {
            /// <summary>The cookies of the request's Cookie headers.</summary>
            public RequestCookieCollection Cookies
            {
                get { return RequestCookieCollection.Parse(string.Join(";", request.Headers.GetValues("Cookie") ?? (IList<string>)Array.Empty<string>())); }
            }
        }
    }
}
