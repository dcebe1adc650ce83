// Stand-in for the Teams SBA service's REST API that TeamsSbaConfig calls: on http (teamsSbaServiceUrl, by default
// http://localhost:8081/) api/v1/diagnostics/state, registrations and users and the basic settings
// diagnostics/configurations/basic (GET, PUT); on https with a client certificate (teamsSbaServiceSecureUrl, by
// default https://localhost:8443/) the settings configurations/general (GET, PUT) and configurations/secure (PUT),
// for clients whose certificate thumbprint the basic settings list in clientCertificateThumbprints (else 403).
// Answered from and stored in its state, on Kestrel on loopback; the https certificate is a self-signed one for
// localhost made at start.

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs.TeamsSba
{
    public sealed class TeamsSbaServiceServer : IDisposable
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly object _lock = new object();
        private WebApplication _app;

        /// <summary>What the answers come from; reread from StateFile on each request when one is given.</summary>
        public TeamsSbaServiceState State { get; set; } = new TeamsSbaServiceState();

        public string StateFile { get; private set; }

        /// <summary>The bound root, e.g. http://127.0.0.1:8081/: the value for TeamsSbaConfig's teamsSbaServiceUrl.</summary>
        public string Url { get; private set; }

        /// <summary>The bound https root, e.g. https://127.0.0.1:8443/: the value for TeamsSbaConfig's teamsSbaServiceSecureUrl.</summary>
        public string SecureUrl { get; private set; }

        /// <summary>Serves on the addresses and ports of url and secureUrl (port 0 picks a free one); a missing state file is written with the current state.</summary>
        public void Start(string url = "http://127.0.0.1:0/", string stateFile = null, string secureUrl = "https://127.0.0.1:0/")
        {
            StateFile = stateFile;
            if (stateFile != null && !File.Exists(stateFile))
            {
                File.WriteAllText(stateFile, JsonSerializer.Serialize(State, Json));
            }

            Uri uri = new Uri(url), secureUri = new Uri(secureUrl);
            X509Certificate2 certificate = CreateCertificate();
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(Address(uri), uri.Port);
                kestrel.Listen(Address(secureUri), secureUri.Port, listen => listen.UseHttps(https =>
                {
                    https.ServerCertificate = certificate;
                    https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                    https.AllowAnyClientCertificate();
                }));
            });
            _app = builder.Build();

            _app.Use(async (context, next) =>
            {
                bool secure = context.Request.Path.StartsWithSegments("/api/v1/configurations");
                if (secure != context.Request.IsHttps)
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }
                if (secure && !IsAllowed(context.Connection.ClientCertificate))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
                await next(context);
            });

            _app.MapGet("/api/v1/diagnostics/state", () => Results.Json(new { state = Current().State, status = Current().Status }, Json));
            _app.MapGet("/api/v1/diagnostics/registrations", () =>
            {
                var registrations = Current().Registrations;
                return Results.Json(new { count = registrations.Sum(user => user.Value.Count), data = registrations }, Json);
            });
            _app.MapGet("/api/v1/diagnostics/users", () => Results.Json(Current().Users, Json));
            _app.MapGet("/api/v1/diagnostics/configurations/basic", () => Results.Json(Current().Basic, Json));
            _app.MapPut("/api/v1/diagnostics/configurations/basic", (HttpRequest request) => Store(request, (state, settings) => state.Basic = settings));
            _app.MapGet("/api/v1/configurations/general", () => Results.Json(Current().General, Json));
            _app.MapPut("/api/v1/configurations/general", (HttpRequest request) => Store(request, (state, settings) => state.General = settings));
            _app.MapPut("/api/v1/configurations/secure", (HttpRequest request) => Store(request, (state, settings) => state.Secure = settings));

            _app.StartAsync().GetAwaiter().GetResult();
            int[] ports = _app.Urls.Select(bound => new Uri(bound)).OrderBy(bound => bound.Scheme == "https").Select(bound => bound.Port).ToArray();
            Url = string.Format("http://{0}:{1}/", uri.Host, ports[0]);
            SecureUrl = string.Format("https://{0}:{1}/", secureUri.Host, ports[1]);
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

        /// <summary>A JSON object body replaces the settings (400 otherwise), written back to the state file when there is one.</summary>
        private async Task<IResult> Store(HttpRequest request, Action<TeamsSbaServiceState, JsonObject> set)
        {
            JsonObject settings;
            try
            {
                settings = await JsonSerializer.DeserializeAsync<JsonObject>(request.Body, Json);
            }
            catch (JsonException e)
            {
                return Results.BadRequest(e.Message);
            }
            if (settings == null)
            {
                return Results.BadRequest("A JSON object is expected");
            }
            lock (_lock)
            {
                TeamsSbaServiceState state = Current();
                set(state, settings);
                if (StateFile != null)
                {
                    File.WriteAllText(StateFile, JsonSerializer.Serialize(state, Json));
                }
            }
            return Results.Ok();
        }

        /// <summary>Whether the basic settings list the client certificate's thumbprint.</summary>
        private bool IsAllowed(X509Certificate2 clientCertificate)
        {
            JsonArray thumbprints = Current().Basic["clientCertificateThumbprints"] as JsonArray;
            return clientCertificate != null && thumbprints != null
                && thumbprints.Any(thumbprint => string.Equals((string)thumbprint, clientCertificate.Thumbprint, StringComparison.OrdinalIgnoreCase));
        }

        private static IPAddress Address(Uri uri)
        {
            return uri.Host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(uri.Host);
        }

        private static X509Certificate2 CreateCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }

        private TeamsSbaServiceState Current()
        {
            lock (_lock)
            {
                if (StateFile != null && File.Exists(StateFile))
                {
                    try
                    {
                        State = JsonSerializer.Deserialize<TeamsSbaServiceState>(File.ReadAllText(StateFile), Json) ?? State;
                    }
                    catch (Exception e) when (e is JsonException || e is IOException)
                    {
                        Console.Error.WriteLine("TeamsSbaService stand-in: state file {0} not read, previous state kept: {1}", StateFile, e.Message);
                    }
                }
                return State;
            }
        }
    }
}
