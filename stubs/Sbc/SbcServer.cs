// Stand-in for the SBC's REST API that MainAgent's SbcHandler polls at
// http://{sbcInternalIP}/api/v1/ with HTTP Basic auth: status, the last change of the active
// alarm table, the active alarm ids and each alarm's details, answered from its state.

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs.Sbc
{
    public sealed class SbcServer : IDisposable
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly object _lock = new object();
        private WebApplication _app;
        private DateTime _started;
        private string _alarmTable;
        private DateTime _lastChange;

        /// <summary>What the answers come from; reread from StateFile on each request when one is given.</summary>
        public SbcState State { get; set; } = new SbcState();

        public string StateFile { get; private set; }

        /// <summary>The bound root, e.g. http://127.0.0.2:80/.</summary>
        public string Url { get; private set; }

        public int Port { get; private set; }

        /// <summary>The value for MainAgent's sbcInternalIP: the address, with ":port" unless the port is 80.</summary>
        public string HostAndPort { get; private set; }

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
                if (!Authorized(context.Request.Headers.Authorization.ToString(), Current()))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    context.Response.Headers.WWWAuthenticate = "Basic realm=\"SBC\"";
                    return;
                }
                await next(context);
            });
            _app.MapGet("/api/v1/status", () =>
            {
                SbcState state = Current();
                DateTime boot = state.BootTime ?? _started;
                return Results.Json(new
                {
                    systemUpTime = (long)(DateTime.Now - boot).TotalSeconds,
                    ipAddress = state.IpAddress,
                    versionID = state.VersionId,
                    serialNumber = state.SerialNumber
                }, Json);
            });
            _app.MapGet("/api/v1/alarms/active/lastChange", () =>
            {
                Current();
                return Results.Json(new { lastChange = _lastChange.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff") }, Json);
            });
            _app.MapGet("/api/v1/alarms/active", () =>
            {
                SbcState state = Current();
                if (state.Alarms.Count == 0)
                {
                    return Results.NoContent();
                }
                return Results.Json(new { alarms = state.Alarms.Select(a => new { id = a.Id }) }, Json);
            });
            _app.MapGet("/api/v1/alarms/active/{id:int}", (int id) =>
            {
                SbcAlarm alarm = Current().Alarms.FirstOrDefault(a => a.Id == id);
                if (alarm == null)
                {
                    return Results.NotFound();
                }
                return Results.Json(new
                {
                    id = alarm.Id,
                    oid = alarm.Oid,
                    severity = alarm.Severity,
                    source = alarm.Source,
                    description = alarm.Description,
                    date = alarm.Date
                }, Json);
            });

            _started = DateTime.Now;
            _app.StartAsync().GetAwaiter().GetResult();
            Port = new Uri(_app.Urls.First()).Port;
            Url = string.Format("http://{0}:{1}/", uri.Host, Port);
            HostAndPort = Port == 80 ? uri.Host : uri.Host + ":" + Port;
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

        private static bool Authorized(string header, SbcState state)
        {
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            try
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                return pair == state.User + ":" + state.Password;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>The state, reread from the file when there is one; the last change time moves whenever the alarm table differs from the one seen before.</summary>
        private SbcState Current()
        {
            lock (_lock)
            {
                if (StateFile != null && File.Exists(StateFile))
                {
                    try
                    {
                        State = JsonSerializer.Deserialize<SbcState>(File.ReadAllText(StateFile), Json) ?? State;
                    }
                    catch (Exception e) when (e is JsonException || e is IOException)
                    {
                        Console.Error.WriteLine("Sbc stand-in: state file {0} not read, previous state kept: {1}", StateFile, e.Message);
                    }
                }
                string table = JsonSerializer.Serialize(State.Alarms);
                if (table != _alarmTable)
                {
                    _alarmTable = table;
                    _lastChange = DateTime.Now;
                }
                return State;
            }
        }
    }
}
