/*
 * Overwrites the request, response, OWIN environment and WebSocket context of a finished
 * connection with empty or shared placeholder values. After this, those objects no longer hold the
 * original URL, headers, cookies, endpoints or streams. Most writes go through ScrubField, which
 * sets a field by name via reflection and silently skips names the runtime type does not have.
 * Scrub runs all steps inside one try block. The first exception is logged as a warning and every
 * later step is skipped, while the changes already made stay in place.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Owin;

namespace Common.Owin
{
    internal sealed class WebSocketScrubber
    {
        /// <summary>
        /// Either context may be null, and Scrub then skips the part that uses it.
        /// </summary>
        public WebSocketScrubber(ILoggerFactory loggerFactory, IOwinContext owinCtx, WebSocketContext wsCtx)
        {
            _logger = loggerFactory.CreateLogger("WebSocketScrubber");
            _owinCtx = owinCtx;
            _wsCtx = wsCtx;
        }

        public void Scrub()
        {
            try
            {
                if (_owinCtx != null)
                {
                    // The listener context is read from the OWIN environment by key; when it is
                    // absent, only the environment entries and the WebSocket context are scrubbed.
                    HttpListenerContext listenerContext = _owinCtx.Get<HttpListenerContext>("System.Net.HttpListenerContext");
                    if (listenerContext != null)
                    {
                        HttpListenerRequest request = listenerContext.Request;

                        Uri url = request.Url;
                        // Cleared on the Uri instance itself, so any code still holding this Uri
                        // object sees the emptied value.
                        ScrubField(url, "m_String", string.Empty);
                        ScrubField(url, "m_Info");
                        ScrubField(url, "m_Syntax");

                        ScrubField(request, "m_HttpMethod", string.Empty);
                        ScrubField(request, "m_RawUrl", string.Empty);
                        ScrubField(request, "m_CookedUrlHost", string.Empty);
                        ScrubField(request, "m_CookedUrlPath", string.Empty);
                        ScrubField(request, "m_CookedUrlQuery", string.Empty);
                        ScrubField(request, "m_RequestUri");
                        // Both endpoints get the same shared IPEndPoint, with address 0 and port
                        // 0.
                        ScrubField(request, "m_LocalEndPoint", _endPoint);
                        ScrubField(request, "m_RemoteEndPoint", _endPoint);
                        ScrubField(request, "m_Cookies", _emptyCookies);
                        ScrubField(request, "m_WebHeaders", _emptyHeaders);
                        ScrubField(request, "m_RequestStream", _nullStream);
                        // Invokes the request's Close method, if one is found, after its stream
                        // field has been swapped for the empty stream.
                        ScrubMethod(request, "Close");

                        HttpListenerResponse response = listenerContext.Response;
                        // Response fields are cleared only for a 101 Switching Protocols response,
                        // the status of a connection upgraded to a WebSocket.
                        if (response.StatusCode == 101)
                        {
                            ScrubField(response, "m_StatusDescription", string.Empty);
                            ScrubField(response, "m_Cookies", _emptyCookies);
                            ScrubField(response, "m_WebHeaders", _emptyHeaders);
                        }
                    }

                    // Body, header and trace entries are removed, while the path, query, app,
                    // address, protocol, scheme and method entries stay present but are set to
                    // empty strings.
                    _owinCtx.Environment.Remove("owin.RequestBody");
                    _owinCtx.Environment.Remove("owin.ResponseBody");
                    _owinCtx.Environment.Remove("owin.RequestHeaders");
                    _owinCtx.Environment.Remove("owin.ResponseHeaders");
                    _owinCtx.Environment.Remove("owin.TraceOutput");
                    _owinCtx.Set("owin.RequestPath", string.Empty);
                    _owinCtx.Set("owin.RequestQueryString", string.Empty);
                    _owinCtx.Set("host.AppName", string.Empty);
                    _owinCtx.Set("host.AppMode", string.Empty);
                    _owinCtx.Set("Microsoft.Owin.Query#text", string.Empty);
                    _owinCtx.Set("server.LocalIpAddress", string.Empty);
                    _owinCtx.Set("server.RemoteIpAddress", string.Empty);
                    _owinCtx.Set("owin.RequestProtocol", string.Empty);
                    _owinCtx.Set("owin.RequestScheme", string.Empty);
                    _owinCtx.Set("owin.RequestMethod", string.Empty);
                    // Last, sets the context's Request and Response properties to null, if such
                    // properties are found.
                    ScrubProperty(_owinCtx, "Request");
                    ScrubProperty(_owinCtx, "Response");
                }

                if (_wsCtx != null)
                {
                    // The WebSocket context gets the same treatment: the URI and protocol list
                    // become null, cookies and headers become the shared empty collections, and
                    // origin and key become empty strings.
                    ScrubField(_wsCtx, "m_RequestUri");
                    ScrubField(_wsCtx, "m_CookieCollection", _emptyCookies);
                    ScrubField(_wsCtx, "m_Headers", _emptyHeaders);
                    ScrubField(_wsCtx, "m_Origin", string.Empty);
                    ScrubField(_wsCtx, "m_SecWebSocketKey", string.Empty);
                    ScrubField(_wsCtx, "m_SecWebSocketProtocols");
                }
            }
            catch (Exception ex)
            {
                // The exception is logged as text and not rethrown, so the caller's teardown goes
                // on.
                _logger.LogWarning(ex.ToString());
            }
        }

        /// <summary>
        /// Sets the property called name to value when GetProperty finds it with these flags;
        /// otherwise it does nothing.
        /// </summary>
        private static void ScrubProperty(object obj, string name, object value = null)
        {
            PropertyInfo propInfo = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic);
            if (propInfo != null)
            {
                propInfo.SetValue(obj, value);
            }
        }

        private static void ScrubField(object obj, string name, object value = null)
        {
            FieldInfo fieldInfo = obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (fieldInfo != null)
            {
                fieldInfo.SetValue(obj, value);
            }
        }

        /// <summary>
        /// Invokes the method called method with args when it is found; like the other helpers, it
        /// ignores a missing member.
        /// </summary>
        private static void ScrubMethod(object obj, string method, params object[] args)
        {
            MethodInfo methodInfo = obj.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (methodInfo != null)
            {
                methodInfo.Invoke(obj, args);
            }
        }

        /// <summary>
        /// These placeholders are static and shared by every scrubbed connection; the stream is
        /// empty and read-only, so a read through it returns no bytes.
        /// </summary>
        private static readonly Stream _nullStream = new MemoryStream(Array.Empty<byte>(), writable: false);
        private static readonly CookieCollection _emptyCookies = new CookieCollection();
        private static readonly WebHeaderCollection _emptyHeaders = new WebHeaderCollection();
        private static readonly IPEndPoint _endPoint = new IPEndPoint(0, 0);

        private readonly ILogger _logger;
        private readonly IOwinContext _owinCtx;
        private readonly WebSocketContext _wsCtx;
    }
}
