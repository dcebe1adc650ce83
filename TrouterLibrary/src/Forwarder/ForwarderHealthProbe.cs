/*
 * Health probe that adds one rule to the base probe: whenever the busy-instance checker reports
 * this instance as busy, the new state is marked unhealthy with the reason "Config". State changes
 * trigger no reaction here. The common configuration is read once, at construction.
 */
using System.Net.NetworkInformation;
using Common.Config;
using Common.HealthProbe;
using Common.Util;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Forwarder
{
    public sealed class ForwarderHealthProbe : BaseHealthProbe
    {
        private readonly IBusyInstanceChecker _busyInstanceChecker;

        public ForwarderHealthProbe(ILoggerFactory loggerFactory, IOptionsMonitor<ICommonConfiguration> commonConfigMonitor,
            IProgramStatus programStatus, IEnvironmentInfo environmentInfo, IBusyInstanceChecker busyInstanceChecker)
            : base(loggerFactory, commonConfigMonitor.CurrentValue, programStatus, environmentInfo)
        {
            _busyInstanceChecker = busyInstanceChecker;
        }

        protected override void ReactOnStateChange(HealthState newState)
        {
            // do nothing
        }

        protected override void UpdateHealthState(HealthState newState, bool applyRecoveryResourceMargin)
        {
            if (_busyInstanceChecker.IsBusyInstance())
            {
                newState.Status = HealthStatus.Unhealthy;
                newState.Reason = "Config";
            }
        }
    }
}
