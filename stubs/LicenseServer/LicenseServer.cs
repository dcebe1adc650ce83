// Stand-in for the licence pool server MainAgent's LicenseHandler asks for this device's licence:
// it refuses every request (401 with WWW-Authenticate: Basic, whatever the credentials) and
// records what it was asked, on Kestrel on loopback.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs.License
{
    /// <summary>One refused request: Path includes the query string; User is the Basic auth user name, null without one.</summary>
    public class LicenseRequest
    {
        public DateTime Received { get; set; }
        public string Method { get; set; }
        public string Path { get; set; }
        public string User { get; set; }
    }

    public sealed class LicenseServer : IDisposable
    {
        private readonly List<LicenseRequest> _requests = new List<LicenseRequest>();
        private WebApplication _app;

        /// <summary>The bound root, e.g. http://127.0.0.1:8443/.</summary>
        public string Url { get; private set; }

        public int Port { get; private set; }

        /// <summary>Optional writer that gets one line per request.</summary>
        public TextWriter Log { get; set; }

        /// <summary>The requests received so far, oldest first.</summary>
        public IReadOnlyList<LicenseRequest> Requests
        {
            get
            {
                lock (_requests)
                {
                    return _requests.ToArray();
                }
            }
        }

        /// <summary>Serves on the address and port of url (port 0 picks a free one).</summary>
        public void Start(string url = "http://127.0.0.1:0/")
        {
            Uri uri = new Uri(url);
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(uri.Host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(uri.Host), uri.Port));
            _app = builder.Build();

            _app.Run(context =>
            {
                LicenseRequest request = new LicenseRequest
                {
                    Received = DateTime.Now,
                    Method = context.Request.Method,
                    Path = context.Request.Path + context.Request.QueryString,
                    User = BasicUser(context.Request.Headers.Authorization.ToString())
                };
                lock (_requests)
                {
                    _requests.Add(request);
                }
                Log?.WriteLine("{0} {1} user {2}: refused", request.Method, request.Path, request.User ?? "(none)");
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"License Pool\"";
                return Task.CompletedTask;
            });

            _app.StartAsync().GetAwaiter().GetResult();
            Port = new Uri(_app.Urls.First()).Port;
            Url = string.Format("http://{0}:{1}/", uri.Host, Port);
        }

        internal void WaitForShutdown()
        {
            _app.WaitForShutdown();
        }

        public void Dispose()
        {
            if (_app != null)
            {
                _app.StopAsync().GetAwaiter().GetResult();
                ((IDisposable)_app).Dispose();
                _app = null;
            }
        }

        private static string BasicUser(string header)
        {
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            try
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                int colon = pair.IndexOf(':');
                return colon < 0 ? pair : pair.Substring(0, colon);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
