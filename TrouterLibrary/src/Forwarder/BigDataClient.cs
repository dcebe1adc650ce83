/*
 * Turns forwarder outcomes into telemetry events and passes them to an injected sender, but only
 * when enabled at construction. Each public method builds its event through a BigDataEventBuilder
 * created from the same logger factory, deployment name and role instance id, then hands it to the
 * sender. Any exception from building or sending is logged with its message and swallowed, so a
 * telemetry failure never reaches the caller.
 */
using System;
using Common.DataStructures;
using Microsoft.Applications.Events;
using Microsoft.Extensions.Logging;
using Microsoft.Owin;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Forwarder
{
    public sealed class BigDataClient
    {
        /// <summary>
        /// Fixed at construction; when false, both send methods return at once without building any
        /// event.
        /// </summary>
        private readonly bool _bigDataEnabled;
        private readonly ITelemetrySender _telemetrySender;
        private readonly ILogger _logger;
        private readonly BigDataEventBuilder _eventBuilder;

        public BigDataClient(ILoggerFactory loggerFactory, bool bigDataEnabled, string deploymentName, string currentRoleInstanceId, ITelemetrySender telemetrySender)
        {
            _bigDataEnabled = bigDataEnabled;
            _logger = loggerFactory.CreateLogger("BigDataClient");
            _eventBuilder = new BigDataEventBuilder(loggerFactory, deploymentName, currentRoleInstanceId);
            _telemetrySender = telemetrySender;
        }

        public void SendForwarderActionEvent(ForwarderContext context, TrouterResponseContext response)
        {
            if (_bigDataEnabled)
            {
                try
                {
                    // Building sits inside the try as well, so a failure while reading the context
                    // or response is logged rather than thrown.
                    EventProperties evt = _eventBuilder.BuildResponseRecord(context, response);
                    _telemetrySender.SendEvent(evt);
                }
                catch (Exception e)
                {
                    _logger.LogError("Unable to send Aria event, error: {message}", e.Message);
                }
            }
        }

        public void SendLargeRequestProtectorEvent(string reason, string url, IHeaderDictionary headers)
        {
            if (_bigDataEnabled)
            {
                try
                {
                    EventProperties evt = _eventBuilder.BuildLargeRequestProtectorRecord(reason, url, headers);
                    _telemetrySender.SendEvent(evt);
                }
                catch (Exception e)
                {
                    _logger.LogError("Unable to send Aria event, error: {message}", e.Message);
                }
            }
        }
    }
}
