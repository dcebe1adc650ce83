// Stand-in for the user activity service that the Trouter's forwarder reports to (its
// ActivityServiceBaseUrl): PUT /v4/users/{user}/endpoints/{endpoint}/activity takes an endpoint's
// activity state, POST /v4/users/{user}/endpoints/{endpoint}/disconnectionHint tells that the
// endpoint went away. Each is logged and answered 200, and the last of each is kept per user and
// endpoint.

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs.UserActivity
{
    public sealed class UserActivityService : IDisposable
    {
        private readonly ConcurrentDictionary<(string User, string Endpoint), EndpointActivity> _endpoints = new ConcurrentDictionary<(string, string), EndpointActivity>();
        private WebApplication _app;
        private ILogger _log;

        /// <summary>The value for the forwarder's ActivityServiceBaseUrl: scheme, address and port.</summary>
        public string Url { get; private set; }

        /// <summary>Serves on the address and port of url (port 0 picks a free one).</summary>
        public void Start(string url = "http://127.0.0.1:0/")
        {
            Uri uri = new Uri(url);
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(uri.Host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(uri.Host), uri.Port));
            _app = builder.Build();
            _log = _app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("UserActivityService");
            _app.MapPut("/v4/users/{user}/endpoints/{endpoint}/activity", (string user, string endpoint, HttpRequest request) =>
                Receive(user, endpoint, request, (kept, body) => kept.Activity = body));
            _app.MapPost("/v4/users/{user}/endpoints/{endpoint}/disconnectionHint", (string user, string endpoint, HttpRequest request) =>
                Receive(user, endpoint, request, (kept, body) => kept.DisconnectionHint = body));
            _app.StartAsync().GetAwaiter().GetResult();
            Url = string.Format("http://{0}:{1}", uri.Host, new Uri(_app.Urls.First()).Port);
        }

        internal void WaitForShutdown()
        {
            _app.WaitForShutdown();
        }

        /// <summary>What was received for the user's endpoint, or null when nothing was.</summary>
        public EndpointActivity Endpoint(string user, string endpoint)
        {
            EndpointActivity kept;
            return _endpoints.TryGetValue((user, endpoint), out kept) ? kept : null;
        }

        private async Task<IResult> Receive(string user, string endpoint, HttpRequest request, Action<EndpointActivity, JsonObject> keep)
        {
            JsonObject body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            keep(_endpoints.GetOrAdd((user, endpoint), _ => new EndpointActivity()), body);
            _log.LogInformation("{0} {1} tenant {2}: {3}", request.Method, request.Path, request.Headers["X-TenantId"].ToString(), body?.ToJsonString());
            return Results.Ok();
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
    }

    /// <summary>
    /// What the service keeps of one endpoint of a user: the last activity report and the last
    /// disconnection hint, as the forwarder sent them.
    /// </summary>
    public sealed class EndpointActivity
    {
        public JsonObject Activity { get; internal set; }

        public JsonObject DisconnectionHint { get; internal set; }
    }
}
