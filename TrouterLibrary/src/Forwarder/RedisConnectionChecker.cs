/*
 * Polls the mapping getter in the background for broken Redis pairs and caches the latest answer,
 * so IsRedisBroken is a plain field read. The constructor starts the loop without awaiting it.
 * Each round waits the check delay and then stores the result of IsAnyRedisPairBrokenAsync.
 * Cancelling the token ends the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Common.RoutingTable;

namespace TrouterLibrary.Forwarder
{
    public class RedisConnectionChecker
    {
        readonly IMappingGetter _mappingGetter;
        private readonly TimeSpan _checkDelay;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Stays false until the first check finishes, and keeps its previous value when a check
        /// throws, because the assignment in CheckRedisesAsync is skipped.
        /// </summary>
        private bool _lastCheckBroken;

        public RedisConnectionChecker(IMappingGetter mappingGetter, TimeSpan checkDelay,
            CancellationToken cancellationToken)
        {
            _mappingGetter = mappingGetter;
            _checkDelay = checkDelay;
            _cancellationToken = cancellationToken;

            StartCheckAsync();
        }

        async Task StartCheckAsync()
        {
            try
            {
                while (!_cancellationToken.IsCancellationRequested)
                {
                    // Cancellation makes this delay throw; the outer catch absorbs it and the loop
                    // ends quietly.
                    await Task.Delay(_checkDelay, _cancellationToken).ConfigureAwait(false);
                    try
                    {
                        await CheckRedisesAsync().ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public bool IsRedisBroken()
        {
            return _lastCheckBroken;
        }

        protected async Task<bool> CheckRedisesAsync()
        {
            _lastCheckBroken = await _mappingGetter.IsAnyRedisPairBrokenAsync().ConfigureAwait(false);

            return _lastCheckBroken;
        }
    }
}
