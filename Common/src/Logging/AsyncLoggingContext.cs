/*
 * Keeps one LoggingContext per async flow in an AsyncLocal. Init creates it once, Get returns it
 * or throws, and TryGet reports whether one exists. The enricher calls TryGet and copies every
 * key/value pair into each log event's enrichment bag. Init must run in the same flow or an
 * enclosing one before Get, because a value set inside an awaited async method is not visible to
 * its caller after it returns.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Microsoft.R9.Extensions.Diagnostics;

namespace Common.Logging
{
    /// <summary>
    /// Async local, in-memory storage for <see cref="LoggingContext"/>.
    /// </summary>
    public sealed class AsyncLoggingContext : IAsyncLoggingContext
    {
        private readonly AsyncLocal<LoggingContext?> _asyncLocalCtx;

        public AsyncLoggingContext() => _asyncLocalCtx = new AsyncLocal<LoggingContext?>();

        /// <inheritdoc />
        public void Init()
        {
            // A second Init in the same flow throws, and so does an Init in a child flow that
            // inherited a context.
            if (_asyncLocalCtx.Value != null)
            {
                Throws.InvalidOperationException("AsyncLoggingContext was already initialized");
            }

            _asyncLocalCtx.Value = new LoggingContext();
        }

        /// <inheritdoc />
        public LoggingContext Get()
        {
            var ctx = _asyncLocalCtx.Value;
            // Get throws when called before Init in this flow.
            if (ctx == null)
            {
                Throws.InvalidOperationException("AsyncLoggingContext was not initialized before accessing");
            }

            return ctx;
        }

        /// <inheritdoc />
        public bool TryGet([NotNullWhen(true)] out LoggingContext? loggingContext)
        {
            loggingContext = _asyncLocalCtx.Value;
            return !(loggingContext is null);
        }
    }

    /// <summary>
    /// Enrichment bag enricher for <see cref="IAsyncLoggingContext"/>.
    /// </summary>
    public sealed class AsyncLoggingContextEnricher : Microsoft.R9.Extensions.Enrichment.ILogEnricher
    {
        private readonly IAsyncLoggingContext _asyncLoggingContext;

        public AsyncLoggingContextEnricher(IAsyncLoggingContext asyncLoggingContext) => _asyncLoggingContext = asyncLoggingContext;

        /// <inheritdoc/>
        public void Enrich(Microsoft.R9.Extensions.Enrichment.IEnrichmentPropertyBag enrichmentBag)
        {
            // TryGet is used here so that log events written outside an initialized flow are left
            // unenriched instead of throwing.
            if (!_asyncLoggingContext.TryGet(out var ctx))
            {
                return;
            }

            foreach (var pair in ctx.Values)
            {
                enrichmentBag.Add(pair.Key, pair.Value);
            }
        }
    }
}
