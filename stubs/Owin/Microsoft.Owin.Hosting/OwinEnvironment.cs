// Stand-in for the request environment of Katana's HttpListener server: the OWIN 1.0 environment built over an ASP.NET Core HttpContext.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace Microsoft.Owin.Hosting
{
    /// <summary>
    /// The OWIN environment of one Kestrel request. Most keys are plain values set when the request starts
    /// (headers and bodies are the live ASP.NET Core ones); owin.ResponseStatusCode, owin.ResponseReasonPhrase
    /// and server.User read and write the HttpContext directly.
    /// </summary>
    internal sealed class OwinEnvironment : IDictionary<string, object>
    {
        private const string StatusCodeKey = "owin.ResponseStatusCode";
        private const string ReasonPhraseKey = "owin.ResponseReasonPhrase";
        private const string UserKey = "server.User";
        private static readonly string[] LiveKeys = { StatusCodeKey, ReasonPhraseKey, UserKey };

        private readonly HttpContext _http;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly HashSet<string> _removedLiveKeys = new HashSet<string>(StringComparer.Ordinal);
        private IPrincipal _user;
        private ClaimsPrincipal _userAsClaims;

        public OwinEnvironment(HttpContext http)
        {
            _http = http;
            HttpRequest request = http.Request;
            ConnectionInfo connection = http.Connection;
            IPAddress remote = Unmap(connection.RemoteIpAddress);
            IPAddress local = Unmap(connection.LocalIpAddress);

            _values["owin.Version"] = "1.0";
            _values["owin.RequestMethod"] = request.Method;
            _values["owin.RequestScheme"] = request.Scheme;
            _values["owin.RequestPathBase"] = string.Empty;
            _values["owin.RequestPath"] = request.PathBase.Add(request.Path).Value ?? string.Empty;
            _values["owin.RequestQueryString"] = request.QueryString.HasValue ? request.QueryString.Value.Substring(1) : string.Empty;
            _values["owin.RequestProtocol"] = request.Protocol;
            _values["owin.RequestHeaders"] = new AspNetCoreHeaders(request.Headers);
            _values["owin.RequestBody"] = request.Body;
            _values["owin.RequestId"] = http.TraceIdentifier;
            _values["owin.ResponseHeaders"] = new AspNetCoreHeaders(http.Response.Headers);
            _values["owin.ResponseBody"] = http.Response.Body;
            _values["owin.CallCancelled"] = http.RequestAborted;
            _values["server.RemoteIpAddress"] = remote?.ToString();
            _values["server.RemotePort"] = connection.RemotePort.ToString(CultureInfo.InvariantCulture);
            _values["server.LocalIpAddress"] = local?.ToString();
            _values["server.LocalPort"] = connection.LocalPort.ToString(CultureInfo.InvariantCulture);
            _values["server.IsLocal"] = remote != null && (IPAddress.IsLoopback(remote) || remote.Equals(local));
            _values["server.OnSendingHeaders"] = new Action<Action<object>, object>(OnSendingHeaders);
            _values[typeof(HttpContext).FullName] = http;
            if (connection.ClientCertificate != null)
            {
                _values["ssl.ClientCertificate"] = connection.ClientCertificate;
            }
            if (http.WebSockets.IsWebSocketRequest)
            {
                WebSocket = new OwinWebSocket(http);
                _values["websocket.Accept"] = new Action<IDictionary<string, object>, Func<IDictionary<string, object>, System.Threading.Tasks.Task>>(WebSocket.Accept);
            }
        }

        /// <summary>The websocket of an upgrade request (null for other requests); the request lasts until its Completion.</summary>
        public OwinWebSocket WebSocket { get; }

        public object this[string key]
        {
            get { return TryGetValue(key, out object value) ? value : throw new KeyNotFoundException("No OWIN environment key " + key + "."); }
            set
            {
                if (!SetLive(key, value))
                {
                    _values[key] = value;
                }
            }
        }

        public ICollection<string> Keys
        {
            get { return LiveKeys.Where(k => !_removedLiveKeys.Contains(k)).Concat(_values.Keys).ToList(); }
        }

        public ICollection<object> Values
        {
            get { return this.Select(e => e.Value).ToList(); }
        }

        public int Count
        {
            get { return LiveKeys.Length - _removedLiveKeys.Count + _values.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(string key, object value)
        {
            if (ContainsKey(key))
            {
                throw new ArgumentException("The OWIN environment already has the key " + key + ".", nameof(key));
            }
            this[key] = value;
        }

        public void Add(KeyValuePair<string, object> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            _values.Clear();
            _removedLiveKeys.UnionWith(LiveKeys);
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            return TryGetValue(item.Key, out object value) && Equals(value, item.Value);
        }

        public bool ContainsKey(string key)
        {
            return IsLive(key) ? !_removedLiveKeys.Contains(key) : _values.ContainsKey(key);
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            foreach (KeyValuePair<string, object> item in this)
            {
                array[arrayIndex++] = item;
            }
        }

        public bool Remove(string key)
        {
            return IsLive(key) ? _removedLiveKeys.Add(key) : _values.Remove(key);
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            return Contains(item) && Remove(item.Key);
        }

        public bool TryGetValue(string key, out object value)
        {
            if (!IsLive(key))
            {
                return _values.TryGetValue(key, out value);
            }
            if (_removedLiveKeys.Contains(key))
            {
                value = null;
                return false;
            }
            switch (key)
            {
                case StatusCodeKey:
                    value = _http.Response.StatusCode;
                    break;
                case ReasonPhraseKey:
                    value = _http.Features.Get<IHttpResponseFeature>()?.ReasonPhrase;
                    break;
                default:
                    value = GetUser();
                    break;
            }
            return true;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            var items = new List<KeyValuePair<string, object>>();
            foreach (string key in LiveKeys)
            {
                if (TryGetValue(key, out object value))
                {
                    items.Add(new KeyValuePair<string, object>(key, value));
                }
            }
            items.AddRange(_values);
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static bool IsLive(string key)
        {
            return key == StatusCodeKey || key == ReasonPhraseKey || key == UserKey;
        }

        /// <summary>Writes a live key through to the HttpContext (ignored once the response has started, as the headers are gone).</summary>
        private bool SetLive(string key, object value)
        {
            if (!IsLive(key))
            {
                return false;
            }
            _removedLiveKeys.Remove(key);
            switch (key)
            {
                case StatusCodeKey:
                    if (!_http.Response.HasStarted)
                    {
                        _http.Response.StatusCode = value == null ? 200 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    }
                    break;
                case ReasonPhraseKey:
                    IHttpResponseFeature feature = _http.Features.Get<IHttpResponseFeature>();
                    if (feature != null && !_http.Response.HasStarted)
                    {
                        feature.ReasonPhrase = (string)value;
                    }
                    break;
                default:
                    SetUser((IPrincipal)value);
                    break;
            }
            return true;
        }

        /// <summary>The principal last set, or an authenticated HttpContext.User; null for an anonymous request (as HttpListener gives).</summary>
        private IPrincipal GetUser()
        {
            ClaimsPrincipal current = _http.User;
            if (_userAsClaims != null && ReferenceEquals(current, _userAsClaims))
            {
                return _user;
            }
            return current != null && current.Identities.Any(i => i.IsAuthenticated) ? current : null;
        }

        private void SetUser(IPrincipal user)
        {
            _user = user;
            _userAsClaims = user == null ? null : user as ClaimsPrincipal ?? new ClaimsPrincipal(user);
            _http.User = _userAsClaims;
        }

        private void OnSendingHeaders(Action<object> callback, object state)
        {
            _http.Response.OnStarting(s =>
            {
                callback(s);
                return System.Threading.Tasks.Task.CompletedTask;
            }, state);
        }

        private static IPAddress Unmap(IPAddress address)
        {
            return address != null && address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        }
    }
}
