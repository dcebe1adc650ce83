// Stand-in for the OVOC connector's REST API (ovocConnectorAccessUrl, by default
// http://localhost:8867/api/) that MainAgent's OvocConnectorHandler calls, until the connector's
// own program (008) is built: alarms, ovocPublicInfo (GET and POST), status/ping and
// status/assignedIp, answered from its state, on Kestrel on loopback.

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs.Ovoc
{
    public sealed class OvocConnectorServer : IDisposable
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly object _lock = new object();
        private WebApplication _app;

        /// <summary>What the answers come from; reread from StateFile on each request when one is given.</summary>
        public OvocConnectorState State { get; set; } = new OvocConnectorState();

        public string StateFile { get; private set; }

        /// <summary>When Start ran: status/ping answers it as ServiceUpTime.</summary>
        public DateTime StartedAt { get; private set; }

        /// <summary>The bound root, e.g. http://127.0.0.1:8867/.</summary>
        public string Url { get; private set; }

        public int Port { get; private set; }

        /// <summary>The value for MainAgent's ovocConnectorAccessUrl.</summary>
        public string BaseUrl
        {
            get
            {
                return Url + "api/";
            }
        }

        /// <summary>Serves on the address and port of url (port 0 picks a free one); a missing state file is written with the current state.</summary>
        public void Start(string url = "http://127.0.0.1:0/", string stateFile = null)
        {
            StateFile = stateFile;
            if (stateFile != null && !File.Exists(stateFile))
            {
                File.WriteAllText(stateFile, JsonSerializer.Serialize(State, Json));
            }

            Uri uri = new Uri(url);
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(uri.Host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(uri.Host), uri.Port));
            _app = builder.Build();

            _app.MapGet("/api/alarms", () => Results.Json(new { Current().Alarms }, Json));
            _app.MapGet("/api/ovocPublicInfo", () => Results.Json(Current().PublicInfo, Json));
            _app.MapPost("/api/ovocPublicInfo", SavePublicInfo);
            _app.MapGet("/api/status/ping", () => Results.Json(new { ServiceUpTime = StartedAt }, Json));
            _app.MapGet("/api/status/assignedIp", () => Results.Json(new { IpAddress = Current().AssignedIp }, Json));

            StartedAt = DateTime.Now;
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

        /// <summary>Keeps the posted public OVOC connection, in the state file too when there is one.</summary>
        private async Task<IResult> SavePublicInfo(HttpRequest request)
        {
            OvocPublicInfo info;
            try
            {
                info = await JsonSerializer.DeserializeAsync<OvocPublicInfo>(request.Body, Json);
            }
            catch (JsonException)
            {
                return Results.BadRequest();
            }
            if (info == null)
            {
                return Results.BadRequest();
            }
            lock (_lock)
            {
                Current().PublicInfo = info;
                if (StateFile != null)
                {
                    File.WriteAllText(StateFile, JsonSerializer.Serialize(State, Json));
                }
            }
            return Results.Ok();
        }

        private OvocConnectorState Current()
        {
            lock (_lock)
            {
                if (StateFile != null && File.Exists(StateFile))
                {
                    try
                    {
                        State = JsonSerializer.Deserialize<OvocConnectorState>(File.ReadAllText(StateFile), Json) ?? State;
                    }
                    catch (Exception e) when (e is JsonException || e is IOException)
                    {
                        Console.Error.WriteLine("OvocConnector stand-in: state file {0} not read, previous state kept: {1}", StateFile, e.Message);
                    }
                }
                return State;
            }
        }
    }
}
