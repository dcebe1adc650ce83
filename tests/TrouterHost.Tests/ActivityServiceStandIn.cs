using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TrouterHost.Tests
{
    /// <summary>
    /// Stand-in for the user activity service the forwarder reports to: answers 200 on loopback
    /// and keeps each request (method, path and body).
    /// </summary>
    public sealed class ActivityServiceStandIn : IAsyncDisposable
    {
        private WebApplication _app;

        public string Url { get; private set; }

        public BlockingCollection<(string Method, string Path, string Body)> Requests { get; } = new BlockingCollection<(string, string, string)>();

        public async Task StartAsync()
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
            _app = builder.Build();
            _app.Run(async context =>
            {
                string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                Requests.Add((context.Request.Method, context.Request.Path.Value, body));
                context.Response.StatusCode = 200;
            });
            await _app.StartAsync();
            Url = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        }

        public async ValueTask DisposeAsync()
        {
            if (_app != null)
            {
                await _app.DisposeAsync();
            }
        }
    }
}
