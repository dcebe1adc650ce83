/*
 * Receives Sequentializer callbacks for queued method calls. It logs a warning when a call waits
 * in the queue, or runs, for 100 ms or more. When the request details carry timing, it records the
 * enqueue, dequeue and completion points on that timing trail. The Calling callback does nothing.
 */
namespace SocketIO.Sockets
{
    using System.Reflection;

    using Common.Awaiting;
    using Common.Tracking;

    using Microsoft.Extensions.Logging;

    public class SequentializerMonitor : ISequentializerEvents
    {
        /// <summary>
        /// One threshold covers both queue delay and run time; a value equal to it warns, so 100 ms
        /// warns and 99 ms does not.
        /// </summary>
        private const int LongRunningWarningLimitMs = 100;

        private readonly ILogger _logger;

        public SequentializerMonitor(ILoggerFactory loggerFactory) => _logger = loggerFactory.CreateLogger("SeqMonitor");

        public void CallEnded(Sequentializer seq, MethodInfo method, ulong durationMillis, RequestDetails details = null)
        {
            if (durationMillis >= LongRunningWarningLimitMs)
            {
                _logger.LogWarning("{method} ended after {durationMillis} ms", method.Name, durationMillis);
            }

            details?.Timing?.Record("CallEnded " + method.Name);
        }

        public void Calling(Sequentializer seq, MethodInfo method, bool inlined, RequestDetails details = null)
        {
        }

        public void Enqueuing(Sequentializer seq, MethodInfo method, RequestDetails details = null)
        {
            details?.Timing?.Record("Enqueuing " + method.Name);
        }

        public void Dequeued(Sequentializer seq, MethodInfo method, ulong delayMillis, RequestDetails details = null)
        {
            if (delayMillis >= LongRunningWarningLimitMs)
            {
                _logger.LogWarning("{method} dequeued after {durationMillis} ms", method.Name, delayMillis);
            }

            details?.Timing?.Record("Dequeued " + method.Name);
        }
    }
}
