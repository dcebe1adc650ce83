// Stand-in for Microsoft.Owin.IOwinResponse / OwinResponse (Katana): typed access to the response keys of an OWIN environment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    /// <summary>The response side of an OWIN environment.</summary>
    public interface IOwinResponse
    {
        IDictionary<string, object> Environment { get; }
        IOwinContext Context { get; }

        /// <summary>The status code; 200 when not set.</summary>
        int StatusCode { get; set; }
        string ReasonPhrase { get; set; }
        IHeaderDictionary Headers { get; }
        Stream Body { get; set; }
        string ContentType { get; set; }
        long? ContentLength { get; set; }

        /// <summary>Registers a callback that runs just before the response headers are sent.</summary>
        void OnSendingHeaders(Action<object> callback, object state);

        void Write(string text);
        Task WriteAsync(string text);
        Task WriteAsync(byte[] data);

        /// <summary>Answers 302 with the given Location.</summary>
        void Redirect(string location);
    }

    /// <summary>The response side of an OWIN environment.</summary>
    public class OwinResponse : IOwinResponse
    {
        /// <summary>Creates a response over a new, empty environment.</summary>
        public OwinResponse()
            : this(new OwinContext().Environment)
        {
        }

        /// <summary>Creates a response over the given environment.</summary>
        public OwinResponse(IDictionary<string, object> environment)
        {
            Environment = environment ?? throw new ArgumentNullException(nameof(environment));
        }

        public IDictionary<string, object> Environment { get; }

        public IOwinContext Context
        {
            get { return new OwinContext(Environment); }
        }

        public int StatusCode
        {
            get { return Environment.TryGetValue("owin.ResponseStatusCode", out object value) && value is int code ? code : 200; }
            set { Environment["owin.ResponseStatusCode"] = value; }
        }

        public string ReasonPhrase
        {
            get { return Environment.TryGetValue("owin.ResponseReasonPhrase", out object value) ? value as string : null; }
            set { Environment["owin.ResponseReasonPhrase"] = value; }
        }

        public IHeaderDictionary Headers
        {
            get { return new HeaderDictionary(Environment.TryGetValue("owin.ResponseHeaders", out object value) ? (IDictionary<string, string[]>)value : null); }
        }

        public Stream Body
        {
            get { return Environment.TryGetValue("owin.ResponseBody", out object value) ? value as Stream : null; }
            set { Environment["owin.ResponseBody"] = value; }
        }

        public string ContentType
        {
            get { return Headers.Get("Content-Type"); }
            set { Headers.Set("Content-Type", value); }
        }

        public long? ContentLength
        {
            get
            {
                return long.TryParse(Headers.Get("Content-Length"), NumberStyles.None, CultureInfo.InvariantCulture, out long length) ? length : (long?)null;
            }
            set { Headers.Set("Content-Length", value?.ToString(CultureInfo.InvariantCulture)); }
        }

        private CancellationToken CallCancelled
        {
            get { return Environment.TryGetValue("owin.CallCancelled", out object value) && value is CancellationToken token ? token : CancellationToken.None; }
        }

        public void OnSendingHeaders(Action<object> callback, object state)
        {
            if (!(Environment.TryGetValue("server.OnSendingHeaders", out object value) && value is Action<Action<object>, object> register))
            {
                throw new NotSupportedException("The server does not offer server.OnSendingHeaders.");
            }
            register(callback, state);
        }

        public void Write(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text ?? string.Empty);
            Body.Write(data, 0, data.Length);
        }

        public Task WriteAsync(string text)
        {
            return WriteAsync(Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        public Task WriteAsync(byte[] data)
        {
            return Body.WriteAsync(data, 0, data.Length, CallCancelled);
        }

        public void Redirect(string location)
        {
            StatusCode = 302;
            Headers.Set("Location", location);
        }
    }
}
