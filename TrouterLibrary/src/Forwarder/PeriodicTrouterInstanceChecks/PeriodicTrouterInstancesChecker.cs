/*
 * Hosted background service that calls ITrouterInstancesChecker.RunStatusChecks once per timer
 * tick, with the tick interval taken from TrouterInstancesCheckerOptions. ExecuteAsync starts the
 * loop and keeps its task so DisposeAsync can wait for it to finish before releasing the timer and
 * the options subscription. An options change only stores the new interval and raises a flag; the
 * loop itself replaces the timer after its current round, so the timer is created and swapped only
 * on the loop's own path. A failed round is logged and the loop carries on, while cancellation
 * ends it without logging.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.R9.Extensions.Diagnostics;
using Microsoft.R9.Extensions.Logging;
using Microsoft.R9.Extensions.Time;
using ITimer = Microsoft.R9.Extensions.Time.ITimer;

namespace TrouterLibrary.Forwarder.PeriodicTrouterInstanceChecks
{
    public sealed partial class PeriodicTrouterInstancesChecker : BackgroundService, IAsyncDisposable
    {
        private readonly IDisposable _configOnChangeHolder;
        private readonly IClock _clock;
        private readonly ITrouterInstancesChecker _trouterInstancesChecker;
        private readonly ILogger _logger;

        /// <summary>
        /// Set by ExecuteAsync and still null if the service never started, in which case
        /// DisposeAsync has nothing to await.
        /// </summary>
        private Task? _targetTimerTask;
        private ITimer? _periodicTimer;
        private TimeSpan _runInterval;
        /// <summary>
        /// Written by the options-change callback and read and cleared by the loop; together with
        /// _runInterval this is how a new interval reaches the running timer.
        /// </summary>
        private bool _shouldRecreatePeriodicTimer;
        private bool _isDisposed;

        /// <summary>
        /// The loop interval.
        /// </summary>
        internal TimeSpan RunInterval => _runInterval;

        public PeriodicTrouterInstancesChecker(
            IOptionsMonitor<TrouterInstancesCheckerOptions> optionsMonitor,
            IClock clock,
            ITrouterInstancesChecker trouterInstancesChecker,
            ILoggerFactory loggerFactory)
        {
            // Subscribing before reading CurrentValue means a change arriving between the two
            // still reaches OnOptionsChange; the returned handle is kept so DisposeAsync can
            // unsubscribe.
            _configOnChangeHolder = Throws.IfNull(optionsMonitor, nameof(optionsMonitor)).OnChange(OnOptionsChange);
            _runInterval = optionsMonitor.CurrentValue.RunInterval;

            _clock = Throws.IfNull(clock, nameof(clock));
            _trouterInstancesChecker = Throws.IfNull(trouterInstancesChecker, nameof(trouterInstancesChecker));
            _logger = Throws.IfNull(loggerFactory, nameof(loggerFactory)).CreateLogger(nameof(PeriodicTrouterInstancesChecker));
        }

        /// <summary>
        /// The task representing the background work.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            LogPeriodicTaskStarted();
            _targetTimerTask = RunStatusChecks(stoppingToken);
            await _targetTimerTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Handles changes to the options.
        /// </summary>
        private void OnOptionsChange(TrouterInstancesCheckerOptions options, string _)
        {
            // An unchanged interval returns early, so a reload that leaves RunInterval alone
            // causes no timer rebuild.
            if (_runInterval == options.RunInterval)
            {
                return;
            }

            _runInterval = options.RunInterval;
            // Example: with a 30s timer, a change to 10s during a wait takes effect only after the
            // pending 30s tick fires and that round finishes; later ticks are 10s apart.
            _shouldRecreatePeriodicTimer = true;
        }

        private async Task RunStatusChecks(CancellationToken cancellationToken)
        {
            _periodicTimer = _clock.CreatePeriodicTimer(_runInterval);

            try
            {
                // The loop waits for a tick before each round, so the first check runs one full
                // interval after start.
                while (await _periodicTimer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                {
                    try
                    {
                        await _trouterInstancesChecker.RunStatusChecks(cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        // Any exception from a single round is logged along with the interval
                        // until the next attempt and does not stop the loop.
                        LogIterationFailed(exception, nameof(_trouterInstancesChecker.RunStatusChecks), _runInterval.TotalSeconds);
                    }

                    if (_shouldRecreatePeriodicTimer)
                    {
                        // The old timer is disposed before a new one is created from the updated
                        // interval, and the flag is cleared so each change causes exactly one
                        // rebuild.
                        _periodicTimer.Dispose();
                        _shouldRecreatePeriodicTimer = false;
                        _periodicTimer = _clock.CreatePeriodicTimer(_runInterval);
                        LogPeriodicTimerRecreated(_runInterval.TotalSeconds);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // An exception other than cancellation that escapes the loop, such as one from the
                // timer, ends the background work after being logged.
                LogPeriodicTaskFailed(exception);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // The flag turns every DisposeAsync call after the first into a no-op.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            if (_targetTimerTask != null)
            {
                // Waiting for the loop first keeps the timer from being disposed while the loop
                // still uses it; this only returns once the loop has ended, for example after the
                // stopping token is cancelled.
                await _targetTimerTask.ConfigureAwait(false);
            }

            _configOnChangeHolder.Dispose();
            _periodicTimer?.Dispose();
            _targetTimerTask?.Dispose();

            LogPeriodicTaskDisposed();
        }

        /// <summary>
        /// The bodies of these partial logging methods are generated from the LogMessage
        /// attributes, whose first argument is the event ID.
        /// </summary>
        [LogMessage(0, LogLevel.Information, "Periodic Trouter instances checker started")]
        partial void LogPeriodicTaskStarted();

        [LogMessage(1, LogLevel.Information, "Periodic Trouter instances checker disposed")]
        partial void LogPeriodicTaskDisposed();

        [LogMessage(2, LogLevel.Error, "Exception thrown executing periodic Trouter instances checker")]
        partial void LogPeriodicTaskFailed(Exception exception);

        [LogMessage(3, LogLevel.Information, "PeriodicTimer for Trouter instances checker recreated with new interval {intervalSeconds}s")]
        partial void LogPeriodicTimerRecreated(double intervalSeconds);

        [LogMessage(4, LogLevel.Error, "Exception thrown executing {methodName}, will run it again in {intervalSeconds}s")]
        partial void LogIterationFailed(Exception exception, string methodName, double intervalSeconds);
    }
}
