// Stand-in for the admin application MainAgent polls (adminAccessUrl, by default
// http://localhost:8864/api/): GET adminInfo, activeAlarms and certWhiteList answered from its
// state, on Kestrel on loopback.

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs.Admin
{
    public sealed class AdminAppServer : IDisposable
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly object _lock = new object();
        private WebApplication _app;

        /// <summary>What the answers come from; reread from StateFile on each request when one is given.</summary>
        public AdminAppState State { get; set; } = new AdminAppState();

        public string StateFile { get; private set; }

        /// <summary>The bound root, e.g. http://127.0.0.1:8864/.</summary>
        public string Url { get; private set; }

        public int Port { get; private set; }

        /// <summary>The value for MainAgent's adminAccessUrl.</summary>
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

            _app.Use(async (context, next) =>
            {
                if (Current().Refuse)
                {
                    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                    return;
                }
                await next(context);
            });
            _app.MapGet("/api/adminInfo", () => Results.Json(Current().AdminInfo, Json));
            _app.MapGet("/api/activeAlarms", () => Results.Json(new { Current().Alarms }, Json));
            _app.MapGet("/api/certWhiteList", () => Results.Json(Current().CertWhiteList, Json));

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

        private AdminAppState Current()
        {
            lock (_lock)
            {
                if (StateFile != null && File.Exists(StateFile))
                {
                    try
                    {
                        State = JsonSerializer.Deserialize<AdminAppState>(File.ReadAllText(StateFile), Json) ?? State;
                    }
                    catch (Exception e) when (e is JsonException || e is IOException)
                    {
                        Console.Error.WriteLine("AdminApp stand-in: state file {0} not read, previous state kept: {1}", StateFile, e.Message);
                    }
                }
                return State;
            }
        }
    }
}
