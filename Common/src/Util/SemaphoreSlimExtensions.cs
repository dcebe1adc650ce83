#nullable enable
namespace Common.Util
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public static class SemaphoreSlimExtensions
    {
        /// <summary>
        /// Same as <see cref="SemaphoreSlim.WaitAsync(System.Threading.CancellationToken)"/> but does not return void, instead it returns an IDisposable handle.
        /// You should wrap it in a using statement:
        /// <code>
        /// using (await _semaphore.WaitAsyncGetHandle(...).ConfigureAwait(false))
        /// {
        ///     ...critical section...
        /// }
        /// </code>
        /// </summary>
        public static async Task<SemaphoreSlimHandle> WaitAsyncGetHandle(this SemaphoreSlim semaphore, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // On timeout, default is returned; disposing a default handle releases nothing, so
            // callers must check WasTaken before entering the critical section.
            if (await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            {
                return new SemaphoreSlimHandle(semaphore);
            }

            return default;
        }
    }

    /// <summary>
    /// A struct handle avoids allocating a releaser for each wait. Copies share the semaphore, so
    /// disposing two copies releases it twice.
    /// </summary>
    public readonly struct SemaphoreSlimHandle : IDisposable
    {
        private readonly SemaphoreSlim? _semaphore;

        public SemaphoreSlimHandle(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public void Dispose()
        {
            _semaphore?.Release();
        }

        public bool WasTaken => _semaphore != null;
    }
}
