/*
 * A host lifetime that only logs: stop and wait-for-start both return already completed tasks, so
 * the host neither waits for a start signal nor delays its shutdown here.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TrouterLibrary
{
    [ExcludeFromCodeCoverage]
    public class NullLifetime : IHostLifetime
    {
        private readonly ILogger<NullLifetime> _logger;

        public NullLifetime(ILogger<NullLifetime> logger)
        {
            _logger = logger;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // The cancellation token is never observed, since nothing here can wait.
            LogStopAsync();
            return Task.CompletedTask;
        }

        public Task WaitForStartAsync(CancellationToken cancellationToken)
        {
            LogWaitForStartAsync();
            return Task.CompletedTask;
        }

        private void LogStopAsync()
        {
            // Checks the level first so no log call is made when Information is off.
            if (!_logger.IsEnabled(LogLevel.Information))
            {
                return;
            }

            // Event ids 0 and 1 keep the two messages apart in the log.
            _logger.Log(LogLevel.Information, new EventId(0, nameof(LogStopAsync)), "StopAsync");
        }

        private void LogWaitForStartAsync()
        {
            if (!_logger.IsEnabled(LogLevel.Information))
            {
                return;
            }

            _logger.Log(LogLevel.Information, new EventId(1, nameof(LogWaitForStartAsync)), "WaitForStartAsync");
        }
    }
}
