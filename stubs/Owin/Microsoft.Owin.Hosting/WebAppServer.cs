// Stand-in for Katana's self-host server (Microsoft.Owin.Host.HttpListener behind WebApp.Start): serves an OWIN AppFunc on Kestrel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Owin.Builder;
using Owin;

namespace Microsoft.Owin.Hosting
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    /// <summary>A running OWIN application (what <see cref="WebApp"/>.Start returns); Dispose stops it.</summary>
    public sealed class WebAppServer : IDisposable
    {
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);

        private readonly WebApplication _app;
        private readonly CancellationTokenSource _appDisposing;
        private int _disposed;

        private WebAppServer(WebApplication app, CancellationTokenSource appDisposing, IReadOnlyList<string> listeningUrls)
        {
            _app = app;
            _appDisposing = appDisposing;
            ListeningUrls = listeningUrls;
        }

        /// <summary>The addresses Kestrel really listens on, e.g. <c>http://127.0.0.1:41234</c> or <c>http://[::]:8863</c>.</summary>
        public IReadOnlyList<string> ListeningUrls { get; }

        /// <summary>Stops the server (in-flight requests get a few seconds), then signals host.OnAppDisposing.</summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }
            try
            {
                using (var timeout = new CancellationTokenSource(StopTimeout))
                {
                    _app.StopAsync(timeout.Token).GetAwaiter().GetResult();
                }
            }
            finally
            {
                _appDisposing.Cancel();
                _appDisposing.Dispose();
                _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }

        internal static WebAppServer Start(StartOptions options, Action<IAppBuilder> startup)
        {
            List<Binding> bindings = Binding.Plan(options.Urls);

            var appDisposing = new CancellationTokenSource();
            var builder = new AppBuilder();
            builder.Properties["host.OnAppDisposing"] = appDisposing.Token;
            builder.Properties["host.AppName"] = AppDomain.CurrentDomain.FriendlyName;
            var listener = new Microsoft.Owin.Host.HttpListener.OwinHttpListener();
            builder.Properties[typeof(Microsoft.Owin.Host.HttpListener.OwinHttpListener).FullName] = listener;
            WebApplication app = null;
            try
            {
                startup(builder);
                var appFunc = (AppFunc)builder.Build(typeof(AppFunc));
                X509Certificate2 certificate = bindings.Any(b => b.Https) ? HttpsCertificate.Find() : null;

                WebApplicationBuilder web = WebApplication.CreateSlimBuilder(new WebApplicationOptions
                {
                    Args = new[] { "--hostBuilder:reloadConfigOnChange=false" },
                    ContentRootPath = AppContext.BaseDirectory,
                });
                web.Logging.ClearProviders();
                if (certificate != null)
                {
                    web.WebHost.UseKestrelHttpsConfiguration();
                }
                web.WebHost.ConfigureKestrel(kestrel =>
                {
                    kestrel.AllowSynchronousIO = true;
                    listener.Apply(kestrel);
                    foreach (Binding binding in bindings)
                    {
                        binding.Listen(kestrel, certificate);
                    }
                });
                app = web.Build();
                app.UseWebSockets();
                ((IApplicationBuilder)app).Run(async http =>
                {
                    var environment = new OwinEnvironment(http);
                    await appFunc(environment).ConfigureAwait(false);
                    if (environment.WebSocket != null)
                    {
                        // An accepted websocket outlives the middleware that accepted it.
                        await environment.WebSocket.Completion.ConfigureAwait(false);
                    }
                });
                app.StartAsync().GetAwaiter().GetResult();

                ICollection<string> addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses;
                return new WebAppServer(app, appDisposing, (addresses ?? (ICollection<string>)Array.Empty<string>()).ToList());
            }
            catch
            {
                appDisposing.Cancel();
                appDisposing.Dispose();
                if (app != null)
                {
                    app.DisposeAsync().AsTask().GetAwaiter().GetResult();
                }
                throw;
            }
        }

        /// <summary>One Kestrel endpoint made from Katana URL prefixes (the path part is not used).</summary>
        private sealed class Binding
        {
            private IPAddress _address;
            private bool _localhost;

            public int Port { get; private set; }

            public bool Https { get; private set; }

            /// <summary>
            /// Turns Katana URLs into endpoints: <c>+</c>, <c>*</c> and host names listen on every address,
            /// <c>localhost</c> on loopback, an IP literal on that IP only. A port with an every-address URL
            /// gets only that one endpoint; duplicates are dropped.
            /// </summary>
            public static List<Binding> Plan(IEnumerable<string> urls)
            {
                List<Binding> parsed = urls.Select(Parse).ToList();
                var result = new List<Binding>();
                foreach (Binding binding in parsed)
                {
                    bool covered = result.Any(b => b.Port == binding.Port && b.Port != 0
                        && (Equals(b._address, IPAddress.IPv6Any) || (b._localhost && binding._localhost) || (b._address != null && b._address.Equals(binding._address))));
                    if (covered)
                    {
                        continue;
                    }
                    if (Equals(binding._address, IPAddress.IPv6Any))
                    {
                        result.RemoveAll(b => b.Port == binding.Port && b.Port != 0);
                    }
                    result.Add(binding);
                }
                return result;
            }

            public void Listen(KestrelServerOptions kestrel, X509Certificate2 certificate)
            {
                Action<ListenOptions> configure = options =>
                {
                    if (Https)
                    {
                        options.UseHttps(new HttpsConnectionAdapterOptions
                        {
                            ServerCertificate = certificate,
                            ClientCertificateMode = ClientCertificateMode.AllowCertificate,
                            ClientCertificateValidation = (cert, chain, errors) => true,
                            CheckCertificateRevocation = false,
                        });
                    }
                };
                if (_localhost && Port != 0)
                {
                    kestrel.ListenLocalhost(Port, configure);
                }
                else if (_localhost)
                {
                    kestrel.Listen(IPAddress.Loopback, 0, configure);
                }
                else if (Equals(_address, IPAddress.IPv6Any))
                {
                    kestrel.ListenAnyIP(Port, configure);
                }
                else
                {
                    kestrel.Listen(_address, Port, configure);
                }
            }

            private static Binding Parse(string url)
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    throw new ArgumentException("An empty URL was given to WebApp.Start.");
                }
                int schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
                string scheme = schemeEnd < 0 ? string.Empty : url.Substring(0, schemeEnd).ToLowerInvariant();
                if (scheme != "http" && scheme != "https")
                {
                    throw new ArgumentException("WebApp.Start takes http:// or https:// URLs, not " + url + ".");
                }
                string authority = url.Substring(schemeEnd + 3);
                int slash = authority.IndexOf('/');
                authority = slash < 0 ? authority : authority.Substring(0, slash);

                string host = authority;
                string port = null;
                int colon = authority.LastIndexOf(':');
                if (colon >= 0 && colon > authority.LastIndexOf(']'))
                {
                    host = authority.Substring(0, colon);
                    port = authority.Substring(colon + 1);
                }
                var binding = new Binding { Https = scheme == "https" };
                binding.Port = string.IsNullOrEmpty(port) ? (binding.Https ? 443 : 80)
                    : int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out int number) && number <= 65535 ? number
                    : throw new ArgumentException("The URL " + url + " has an invalid port.");

                if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
                {
                    binding._localhost = true;
                }
                else if (IPAddress.TryParse(host.Trim('[', ']'), out IPAddress address))
                {
                    binding._address = address;
                }
                else
                {
                    binding._address = IPAddress.IPv6Any;
                }
                return binding;
            }
        }
    }
}
