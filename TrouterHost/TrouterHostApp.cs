using System;
using System.Diagnostics.Metrics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Common.Config;
using Common.Logging;
using Common.Owin;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IC3.Auth.Seal.Core.Abstractions;
using Microsoft.Owin;
using TrouterLibrary;
using TrouterLibrary.Forwarder.PeriodicTrouterInstanceChecks;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Bootstrap;
using TrouterLibrary.Trouter.Core;
using TrouterLibrary.Trouter.Model;
using TrouterLibrary.Trouter.PolicyController;
using TrouterLibrary.Trouter.PolicyController.Authentication;

namespace TrouterHost
{
    /// <summary>
    /// The host's part of the Trouter service: the settings, metrics, perf counters and telemetry
    /// the library asks for, its authentication services, and the start and stop of
    /// <see cref="TrouterLibraryImpl"/> on the ports of the settings.
    /// </summary>
    public sealed class TrouterHostApp
    {
        /// <summary>
        /// The certificate that netsh would bind to the https ports (read by the OWIN host).
        /// </summary>
        private const string HttpsCertificateVariable = "OWIN_HTTPS_CERTIFICATE";

        private readonly ILogger _logger;
        private readonly Meter _meter;
        private readonly Microsoft.R9.Extensions.Metering.Meter _libraryMeter;
        private readonly ServiceProvider _services;
        private readonly TrouterLibraryImpl _library;

        private TrouterHostApp(ILoggerFactory loggerFactory, TrouterSettings trouter, ForwarderSettings forwarder)
        {
            _logger = loggerFactory.CreateLogger("TrouterHost");
            Trouter = trouter;
            Forwarder = forwarder;
            _meter = new Meter("TrouterHost");
            _libraryMeter = new Microsoft.R9.Extensions.Metering.Meter("TrouterLibrary");

            _services = new ServiceCollection()
                .AddSingleton(loggerFactory)
                .AddSingleton<Microsoft.R9.Extensions.Metering.IMeter>(_libraryMeter)
                .AddSingleton(Options.Create<ITrouterConfiguration>(trouter))
                .AddSingleton<IEnvironmentInfo>(new LocalEnvironmentInfo(trouter.PortMtls, trouter.PortSslInternal))
                .AddTrouterS2SAuth()
                .AddTrouterAuthentication()
                .AddHttpClient()
                .BuildServiceProvider();

            var discoveredTrouters = new DiscoveredTrouterUris();
            _library = new TrouterLibraryImpl(
                loggerFactory,
                _libraryMeter,
                trouter,
                HostMetrics.Create<ITrouterMetrics>(_meter, "trouter"),
                HostMetrics.Create<ITrouterPerfCounters>(_meter, "trouter.perf"),
                new LogTelemetrySender(loggerFactory),
                forwarder,
                HostMetrics.Create<IForwarderMetrics>(_meter, "forwarder"),
                HostMetrics.Create<IForwarderPerfCounters>(_meter, "forwarder.perf"),
                new RecyclableMemoryStreamFactory(),
                new HashingRedactorProvider(),
                discoveredTrouters,
                new TrouterInstancesChecker(discoveredTrouters, _services.GetRequiredService<IHttpClientFactory>()),
                new AsyncLoggingContext(),
                _services.GetRequiredService<IS2SAuth>(),
                _services.GetRequiredService<ITokenManager>(),
                _services.GetRequiredService<IAuthenticationService<IOwinContext>>(),
                _services.GetRequiredService<IAuthenticationService<AnonymousSocketAuthenticationContext>>(),
                _services.GetRequiredService<IIdentityValidator>(),
                new TrouterClientMetadataParser());
        }

        public TrouterSettings Trouter { get; }

        public ForwarderSettings Forwarder { get; }

        /// <summary>
        /// Reads the settings file (and the secrets file it names, relative to it) and starts the
        /// Trouter on Port (http), PortSsl and PortMtls, and the forwarder on its PortMtls.
        /// </summary>
        public static TrouterHostApp Start(string settingsFile, ILoggerFactory loggerFactory)
        {
            string path = Path.GetFullPath(settingsFile);
            string folder = Path.GetDirectoryName(path);
            IConfiguration settings = new ConfigurationBuilder().AddJsonFile(path).Build();
            IConfiguration configuration = new ConfigurationBuilder()
                .AddJsonFile(path)
                .AddJsonFile(Path.Combine(folder, settings["SecretsFile"] ?? "local/secrets.json"))
                .Build();
            var trouter = TrouterSettings.Load(configuration, folder);
            var forwarder = ForwarderSettings.Load(configuration, folder);

            // netsh (http.sys) is Windows-only: the ports are passed on without it, and the https
            // certificate it would bind is named to the OWIN host.
            Environment.SetEnvironmentVariable(HttpsCertificateVariable, Path.Combine(folder, trouter.SslCertificateFile));
            var app = new TrouterHostApp(loggerFactory, trouter, forwarder);
            NetshSetup trouterPorts = new NetshSetup(loggerFactory)
                .AddPort(trouter.Port)
                .AddSslPort(trouter.PortSsl, trouter.SslCertificate)
                .AddMtlsPort(trouter.PortMtls, trouter.SslCertificate);
            NetshSetup forwarderPorts = new NetshSetup(loggerFactory)
                .AddMtlsPort(forwarder.PortMtls, forwarder.SslCertificate);
            app._library.Start(trouterPorts, forwarderPorts);
            app._logger.LogInformation("Trouter started: http {Port}, https {PortSsl}, mTLS {PortMtls}; forwarder mTLS {ForwarderPortMtls}",
                trouter.Port, trouter.PortSsl, trouter.PortMtls, forwarder.PortMtls);
            return app;
        }

        /// <summary>As the service stop: the forwarder drains, then the Trouter's sockets are closed.</summary>
        public async Task StopAsync()
        {
            _logger.LogInformation("Trouter stopping");
            await _library.StopAsync().ConfigureAwait(false);
            await _services.DisposeAsync().ConfigureAwait(false);
            _libraryMeter.Dispose();
            _meter.Dispose();
            _logger.LogInformation("Trouter stopped");
        }
    }
}
