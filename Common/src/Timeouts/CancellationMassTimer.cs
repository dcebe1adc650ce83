namespace Common.Timeouts
{
    using System;
    using System.Threading;

    /// <summary>
    /// Helper class to mass-register timeouts and pass the responsibility of canceling a cancellation token on timeout.
    /// </summary>
    public class CancellationMassTimer : MassTimer<CancellationTokenSource>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CancellationMassTimer"/> class.
        /// </summary>
        public CancellationMassTimer()
            : base(CancelToken)
        {
        }

        /// <summary>
        /// Responsible for canceling a cancellation token on timeout.
        /// </summary>
        /// <param name="cts">The cts.</param>
        private static void CancelToken(CancellationTokenSource cts)
        {
            // The source may be disposed by its owner before the timeout fires; that race is
            // ignored so the timer's callback does not throw.
            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
