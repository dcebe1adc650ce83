using System;
using Microsoft.Extensions.Logging;

namespace TrouterLibrary.Forwarder.PeriodicTrouterInstanceChecks
{
    // The bodies of the [LogMessage] methods, as the R9 logging generator makes them: the event id,
    // level and message template of the attribute, the parameters as the template's values.
    public sealed partial class PeriodicTrouterInstancesChecker
    {
        partial void LogPeriodicTaskStarted()
        {
            _logger.Log(LogLevel.Information, new EventId(0, nameof(LogPeriodicTaskStarted)), "Periodic Trouter instances checker started");
        }

        partial void LogPeriodicTaskDisposed()
        {
            _logger.Log(LogLevel.Information, new EventId(1, nameof(LogPeriodicTaskDisposed)), "Periodic Trouter instances checker disposed");
        }

        partial void LogPeriodicTaskFailed(Exception exception)
        {
            _logger.Log(LogLevel.Error, new EventId(2, nameof(LogPeriodicTaskFailed)), exception, "Exception thrown executing periodic Trouter instances checker");
        }

        partial void LogPeriodicTimerRecreated(double intervalSeconds)
        {
            _logger.Log(LogLevel.Information, new EventId(3, nameof(LogPeriodicTimerRecreated)), "PeriodicTimer for Trouter instances checker recreated with new interval {intervalSeconds}s", intervalSeconds);
        }

        partial void LogIterationFailed(Exception exception, string methodName, double intervalSeconds)
        {
            _logger.Log(LogLevel.Error, new EventId(4, nameof(LogIterationFailed)), exception, "Exception thrown executing {methodName}, will run it again in {intervalSeconds}s", methodName, intervalSeconds);
        }
    }
}
