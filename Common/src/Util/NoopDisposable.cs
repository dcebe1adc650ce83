#nullable enable
namespace Common.Util
{
    using System;

    /// <summary>
    /// A class that represents an <see cref="IDisposable"/> no-op object.
    /// </summary>
    public sealed class NoopDisposable : IDisposable
    {
        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        public static IDisposable Instance { get; } = new NoopDisposable();
        
        /// <inheritdoc/>
        public void Dispose()
        {
        }
    }
}
