using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Stubs.UserActivity;
using Xunit;

namespace TrouterHost.Tests
{
    /// <summary>
    /// Starts the Trouter as TrouterHost's Main does, from the shipped trouterhost.json with ports
    /// of this run, certificates and secrets made in a temp folder, and the user activity service
    /// stand-in (stubs/UserActivityService) on loopback.
    /// </summary>
    public sealed class TrouterFixture : IAsyncLifetime
    {
        public const string BackendName = "backend.trouter.local";

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "trouterhost-" + Guid.NewGuid().ToString("N"));
        public int Port { get; } = FreePort();
        public int PortSsl { get; } = FreePort();
        public int PortMtls { get; } = FreePort();
        public int ForwarderPort { get; } = FreePort();
        public UserActivityService ActivityService { get; } = new UserActivityService();
        public X509Certificate2 ClientCertificate { get; private set; }
        public TrouterHostApp App { get; private set; }
        public ILoggerFactory LoggerFactory { get; } = Microsoft.Extensions.Logging.LoggerFactory.Create(b => b.SetMinimumLevel(LogLevel.Warning));

        public string TrouterUrl => "https://127.0.0.1:" + PortSsl;
        public string MtlsUrl => "https://127.0.0.1:" + PortMtls;
        public string ForwarderUrl => "https://127.0.0.1:" + ForwarderPort;

        /// <summary>A client of the Trouter without a certificate.</summary>
        public HttpClient Http { get; private set; }

        /// <summary>A backend with the trusted client certificate.</summary>
        public HttpClient Backend { get; private set; }

        public async Task InitializeAsync()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "local"));
            File.WriteAllBytes(Path.Combine(Folder, "local", "server.pfx"), CreateCertificate("localhost", server: true).Export(X509ContentType.Pkcs12));
            ClientCertificate = CreateCertificate(BackendName, server: false);
            File.WriteAllBytes(Path.Combine(Folder, "local", "client.pfx"), ClientCertificate.Export(X509ContentType.Pkcs12));
            var secrets = new JObject
            {
                ["Trouter"] = new JObject
                {
                    ["ConnectionIdSignatureKey"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64)),
                    ["PolicyControllerHashSalt"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                    ["SignerKeys"] = new JObject { ["trouter-local"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) },
                },
            };
            File.WriteAllText(Path.Combine(Folder, "local", "secrets.json"), secrets.ToString());

            ActivityService.Start();
            JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "trouterhost.json")));
            settings["Trouter"]["Port"] = Port;
            settings["Trouter"]["PortSsl"] = PortSsl;
            settings["Trouter"]["PortSslInternal"] = PortSsl;
            settings["Trouter"]["PortMtls"] = PortMtls;
            settings["Trouter"]["PortForwarder"] = ForwarderPort;
            settings["Forwarder"]["PortMtls"] = ForwarderPort;
            settings["Forwarder"]["TargetPortMtls"] = PortMtls;
            settings["Forwarder"]["IsActivityServiceEnabled"] = true;
            settings["Forwarder"]["ActivityServiceBaseUrl"] = ActivityService.Url;
            string settingsFile = Path.Combine(Folder, "trouterhost.json");
            File.WriteAllText(settingsFile, settings.ToString());

            App = TrouterHostApp.Start(settingsFile, LoggerFactory);
            Http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });
            var backend = new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator };
            backend.ClientCertificates.Add(ClientCertificate);
            Backend = new HttpClient(backend);
        }

        /// <summary>A stand-in Skypetoken (an unsigned JWT) of the user, valid for an hour.</summary>
        public static string Token(string skypeId, string tenantId = "tenant-1")
        {
            string Encode(JObject o) => Convert.ToBase64String(Encoding.UTF8.GetBytes(o.ToString(Newtonsoft.Json.Formatting.None))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return Encode(new JObject { ["alg"] = "none", ["typ"] = "JWT" }) + "."
                + Encode(new JObject { ["skypeid"] = skypeId, ["tid"] = tenantId, ["exp"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() }) + ".";
        }

        /// <summary>Allocates a connection for the user (POST /v4/a).</summary>
        public async Task<JObject> AllocateAsync(string skypeId, string epid = "ep1")
        {
            var request = new HttpRequestMessage(HttpMethod.Post, TrouterUrl + "/v4/a?epid=" + epid);
            request.Headers.Add("X-Skypetoken", Token(skypeId));
            using HttpResponseMessage response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>An allocated, handshaken and websocket-connected client.</summary>
        public async Task<(SocketIoClient Client, JObject Allocation)> ConnectAsync(string skypeId, string epid = "ep1")
        {
            JObject allocation = await AllocateAsync(skypeId, epid);
            var client = new SocketIoClient(Http, TrouterUrl);
            string sid = await client.HandshakeAsync(SocketIoClient.ConnectQuery(allocation, epid: epid));
            await client.ConnectWebSocketAsync("/socket.io/1/websocket/" + sid);
            client.WaitFor("1::", TimeSpan.FromSeconds(10));
            return (client, allocation);
        }

        public async Task DisposeAsync()
        {
            if (App != null)
            {
                await App.StopAsync();
            }
            ActivityService.Dispose();
            Http?.Dispose();
            Backend?.Dispose();
            LoggerFactory.Dispose();
            Directory.Delete(Folder, true);
        }

        private static X509Certificate2 CreateCertificate(string name, bool server)
        {
            using RSA rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (server)
            {
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
            }
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid(server ? "1.3.6.1.5.5.7.3.1" : "1.3.6.1.5.5.7.3.2") }, false));
            using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
            return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    [CollectionDefinition("Trouter")]
    public sealed class TrouterCollection : ICollectionFixture<TrouterFixture>
    {
    }
}
