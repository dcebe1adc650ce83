/*
 * Wraps an OWIN request so the socket.io handshake can read its URI, method, body, query values,
 * cookies, headers and remote address. The constructor captures the query, cookie and header
 * collections and the URI once. It also computes the remote address, local port and IPv6 flag up
 * front. The body, header enumeration, debug string, client identity and signature result are read
 * from the request on each access.
 */
namespace SocketIO.Sockets
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Common.Owin;
    using Common.Util;

    using Microsoft.Owin;

    using TrouterLibrary.Interfaces;

    public class HandshakeRequest : IHandshakeRequest
    {
        private readonly IOwinRequest _request;
        private readonly IReadableStringCollection _query;
        private readonly RequestCookieCollection _cookies;
        private readonly IHeaderDictionary _headers;
        private readonly Uri _uri;

        public HandshakeRequest(IOwinRequest request)
        {
            _request = request;
            _query = _request.Query;
            _cookies = _request.Cookies;
            _headers = _request.Headers;
            _uri = _request.GetUri();

            RemoteIpAddress = request.RemoteIpAddress;
            // A request with no local port reports 80.
            LocalPort = _request.LocalPort ?? 80;
            // A null result from the IPv6 check is treated as not IPv6.
            IsRemoteIpV6 = NetworkUtil.IsIpV6Address(RemoteIpAddress) ?? false;
        }

        public Uri Uri => _uri;

        public string Method => _request.Method;

        public Stream Body => _request.Body;

        public string RemoteIpAddress { get; }

        public int LocalPort { get; }

        public string Query(string key) => _query.Get(key);

        public string Cookie(string key) => _cookies[key];

        public string Header(string key) => _headers[key];

        public IEnumerable<KeyValuePair<string, string[]>> Headers => _request.Headers;

        public string ToDebugString() => _request.ToDebugString(true);

        public bool IsRemoteIpV6 { get; }

        /// <summary>
        /// Read from the OWIN context on each access rather than captured in the constructor.
        /// </summary>
        public IClientIdentity ClientIdentity => _request.Context.GetClientIdentity();

        public ISignatureValidationResult SignatureValidationResult => _request.Context.GetSignatureValidationResult();
    }
}
