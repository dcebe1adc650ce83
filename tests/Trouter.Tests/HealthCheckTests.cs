using System.Collections.Generic;
using System.Threading.Tasks;
using Common.Config;
using Common.Owin;
using Common.Util;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Owin;
using TrouterLibrary.Interfaces;
using Xunit;

namespace Trouter.Tests
{
    /// <summary>/probe answers the load balancer from the health state; /status answers "ok".</summary>
    public sealed class HealthCheckTests
    {
        private sealed class Probe : BaseHealthProbe
        {
            public Probe(bool enabled, bool running)
                : base(NullLoggerFactory.Instance,
                    Fake<ICommonConfiguration>.With(new Dictionary<string, object> { ["HealthProbeEnabled"] = enabled }),
                    Fake<IProgramStatus>.With(new Dictionary<string, object> { ["IsRunning"] = running }),
                    Fake<IEnvironmentInfo>.With())
            {
            }

            public HealthStatus Measured { get; set; } = HealthStatus.Online;

            public List<HealthStatus> Changes { get; } = new List<HealthStatus>();

            protected override void ReactOnStateChange(HealthState newState) => Changes.Add(newState.Status);

            protected override void UpdateHealthState(HealthState newState, bool applyRecoveryResourceMargin) => newState.Status = Measured;
        }

        private sealed class Next : OwinMiddleware
        {
            public Next() : base(null)
            {
            }

            public bool Called { get; private set; }

            public override Task Invoke(IOwinContext context)
            {
                Called = true;
                return Task.CompletedTask;
            }
        }

        private static async Task<(int status, string body, bool nextCalled, int statusRequests)> Get(string path, IHealthProbe probe)
        {
            int statusRequests = 0;
            var next = new Next();
            var context = OwinRequests.Request("GET", path);
            await new HealthChecksMiddleware(next, probe, new CountingCounters(() => statusRequests++)).Invoke(context);
            return (context.Response.StatusCode, OwinRequests.Body(context), next.Called, statusRequests);
        }

        private sealed class CountingCounters : ICommonPerfCounters
        {
            private readonly System.Action _onStatus;

            public CountingCounters(System.Action onStatus) => _onStatus = onStatus;

            public void StatusRequest() => _onStatus();
        }

        [Fact]
        public async Task Probe_Is200WhenOnline_And503Otherwise()
        {
            var probe = new Probe(enabled: true, running: true);

            Assert.Equal(200, (await Get("/probe", probe)).status);
            probe.Measured = HealthStatus.Unhealthy;
            Assert.Equal((503, "503 Service unavailable", false, 0), await Get("/probe", probe));
            Assert.Equal(new[] { HealthStatus.Unhealthy }, probe.Changes);
        }

        [Fact]
        public async Task Status_AnswersOk_AndOtherPathsGoOn()
        {
            var probe = new Probe(enabled: true, running: true);

            Assert.Equal((200, "\"ok\"", false, 1), await Get("/status", probe));
            Assert.Equal((200, string.Empty, true, 0), await Get("/probe/x", probe));
        }

        [Fact]
        public void HealthState_IsOnlineWhenProbingIsOff_AndOfflineWhenStopping()
        {
            Assert.Equal(HealthStatus.Online, new Probe(enabled: false, running: false) { Measured = HealthStatus.Offline }.GetHealthState().Status);
            Assert.Equal(HealthStatus.Offline, new Probe(enabled: true, running: false).GetHealthState().Status);
            Assert.False(new Probe(enabled: true, running: true) { Measured = HealthStatus.NotEnoughResources }.IsReadyForNewConnection());
        }
    }
}
