// Stand-in for the Teams SBA service's REST API that TeamsSbaConfig calls (teamsSbaServiceUrl, by default
// http://localhost:8081/): api/v1/diagnostics/state, registrations and users, and the settings
// diagnostics/configurations/basic, configurations/general (GET, PUT) and configurations/secure (PUT), answered
// from and stored in its state, on Kestrel on loopback.

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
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
            Url = string.Format("http://{0}:{1}/", uri.Host, new Uri(_app.Urls.First()).Port);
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
