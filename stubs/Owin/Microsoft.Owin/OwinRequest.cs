// Stand-in for Microsoft.Owin.IOwinRequest / OwinRequest (Katana): typed access to the request keys of an OWIN environment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    /// <summary>The request side of an OWIN environment.</summary>
    public interface IOwinRequest
    {
        IDictionary<string, object> Environment { get; }
        IOwinContext Context { get; }
        string Method { get; set; }
        string Scheme { get; set; }
        bool IsSecure { get; }
        HostString Host { get; set; }
        PathString PathBase { get; set; }
        PathString Path { get; set; }
        QueryString QueryString { get; set; }
        IReadableStringCollection Query { get; }
        Uri Uri { get; }
        IHeaderDictionary Headers { get; }
        Stream Body { get; set; }
        string ContentType { get; set; }
        string RemoteIpAddress { get; set; }
        int? RemotePort { get; set; }
        string LocalIpAddress { get; set; }
        int? LocalPort { get; set; }
        IPrincipal User { get; set; }
        CancellationToken CallCancelled { get; set; }

        /// <summary>Reads an application/x-www-form-urlencoded body (once; the result is cached in the environment).</summary>
        Task<IFormCollection> ReadFormAsync();

        T Get<T>(string key);

        IOwinRequest Set<T>(string key, T value);
    }

    /// <summary>The request side of an OWIN environment.</summary>
    public class OwinRequest : IOwinRequest
    {
        private const string QueryTextKey = "Microsoft.Owin.Query#text";
        private const string QueryDictionaryKey = "Microsoft.Owin.Query#dictionary";
        private const string FormCollectionKey = "Microsoft.Owin.Form#collection";

        /// <summary>Creates a request over a new, empty environment.</summary>
        public OwinRequest()
            : this(new OwinContext().Environment)
        {
        }

        /// <summary>Creates a request over the given environment.</summary>
        public OwinRequest(IDictionary<string, object> environment)
        {
            Environment = environment ?? throw new ArgumentNullException(nameof(environment));
        }

        public IDictionary<string, object> Environment { get; }

        public IOwinContext Context
        {
            get { return new OwinContext(Environment); }
        }

        public string Method
        {
            get { return Get<string>("owin.RequestMethod"); }
            set { Set("owin.RequestMethod", value); }
        }

        public string Scheme
        {
            get { return Get<string>("owin.RequestScheme"); }
            set { Set("owin.RequestScheme", value); }
        }

        public bool IsSecure
        {
            get { return string.Equals(Scheme, "https", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>The Host header, or the local address and port when the request has none.</summary>
        public HostString Host
        {
            get
            {
                string host = Headers.Get("Host");
                if (string.IsNullOrEmpty(host))
                {
                    string ip = LocalIpAddress ?? "localhost";
                    host = ip.Contains(':') ? "[" + ip + "]" : ip;
                    if (LocalPort.HasValue)
                    {
                        host += ":" + LocalPort.Value.ToString(CultureInfo.InvariantCulture);
                    }
                }
                return new HostString(host);
            }
            set { Headers.Set("Host", value.Value); }
        }

        public PathString PathBase
        {
            get { return new PathString(Get<string>("owin.RequestPathBase")); }
            set { Set("owin.RequestPathBase", value.Value); }
        }

        public PathString Path
        {
            get { return new PathString(Get<string>("owin.RequestPath")); }
            set { Set("owin.RequestPath", value.Value); }
        }

        public QueryString QueryString
        {
            get { return new QueryString(Get<string>("owin.RequestQueryString")); }
            set { Set("owin.RequestQueryString", value.Value); }
        }

        /// <summary>The parsed query string (case-insensitive keys), cached while the query string is unchanged.</summary>
        public IReadableStringCollection Query
        {
            get
            {
                string text = Get<string>("owin.RequestQueryString") ?? string.Empty;
                if (Get<string>(QueryTextKey) != text || !(Get<object>(QueryDictionaryKey) is IDictionary<string, string[]> parsed))
                {
                    parsed = ParseUrlEncoded(text);
                    Set(QueryTextKey, text);
                    Set(QueryDictionaryKey, parsed);
                }
                return new ReadableStringCollection(parsed);
            }
        }

        public Uri Uri
        {
            get
            {
                return new Uri(Scheme + "://" + Host.Value + PathBase.ToUriComponent() + Path.ToUriComponent() + QueryString.ToString());
            }
        }

        public IHeaderDictionary Headers
        {
            get { return new HeaderDictionary(Get<IDictionary<string, string[]>>("owin.RequestHeaders")); }
        }

        public Stream Body
        {
            get { return Get<Stream>("owin.RequestBody"); }
            set { Set("owin.RequestBody", value); }
        }

        public string ContentType
        {
            get { return Headers.Get("Content-Type"); }
            set { Headers.Set("Content-Type", value); }
        }

        public string RemoteIpAddress
        {
            get { return Get<string>("server.RemoteIpAddress"); }
            set { Set("server.RemoteIpAddress", value); }
        }

        public int? RemotePort
        {
            get { return ParsePort(Get<string>("server.RemotePort")); }
            set { Set("server.RemotePort", value?.ToString(CultureInfo.InvariantCulture)); }
        }

        public string LocalIpAddress
        {
            get { return Get<string>("server.LocalIpAddress"); }
            set { Set("server.LocalIpAddress", value); }
        }

        public int? LocalPort
        {
            get { return ParsePort(Get<string>("server.LocalPort")); }
            set { Set("server.LocalPort", value?.ToString(CultureInfo.InvariantCulture)); }
        }

        public IPrincipal User
        {
            get { return Get<IPrincipal>("server.User"); }
            set { Set("server.User", value); }
        }

        public CancellationToken CallCancelled
        {
            get { return Get<CancellationToken>("owin.CallCancelled"); }
            set { Set("owin.CallCancelled", value); }
        }

        /// <summary>
        /// Reads the body as an application/x-www-form-urlencoded form (any other content type gives an empty
        /// form and leaves the body unread). The body is replaced by an in-memory copy, so it can be read again.
        /// </summary>
        public async Task<IFormCollection> ReadFormAsync()
        {
            if (Get<object>(FormCollectionKey) is IFormCollection cached)
            {
                return cached;
            }
            var values = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            string contentType = ContentType;
            Stream body = Body;
            if (body != null && contentType != null && contentType.TrimStart().StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                var buffer = new MemoryStream();
                await body.CopyToAsync(buffer, 81920, CallCancelled).ConfigureAwait(false);
                buffer.Position = 0;
                Body = buffer;
                values = ParseUrlEncoded(Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length));
            }
            var form = new FormCollection(values);
            Set(FormCollectionKey, form);
            return form;
        }

        public T Get<T>(string key)
        {
            return Environment.TryGetValue(key, out object value) && value != null ? (T)value : default;
        }

        public IOwinRequest Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }

        private static int? ParsePort(string value)
        {
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int port) ? port : (int?)null;
        }

        /// <summary>Parses <c>a=1&amp;b=2&amp;a=3</c> (no leading '?') into a case-insensitive multi-value dictionary.</summary>
        internal static Dictionary<string, string[]> ParseUrlEncoded(string text)
        {
            var lists = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (text ?? string.Empty).Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                int equals = pair.IndexOf('=');
                string name = Unescape(equals < 0 ? pair : pair.Substring(0, equals));
                string value = equals < 0 ? string.Empty : Unescape(pair.Substring(equals + 1));
                if (!lists.TryGetValue(name, out List<string> list))
                {
                    lists[name] = list = new List<string>();
                }
                list.Add(value);
            }
            var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<string>> entry in lists)
            {
                result[entry.Key] = entry.Value.ToArray();
            }
            return result;
        }

        private static string Unescape(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }
    }
}
