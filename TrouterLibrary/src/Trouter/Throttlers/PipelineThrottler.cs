/*
 * Tracks requests in flight with an atomic counter, which callers must raise in StartRequest and
 * lower in EndRequest for each request. The pipeline is reported open while that count stays
 * within MaxPipelineLoad.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Trouter.Throttlers
{
    public class PipelineThrottler
    {
        private int _load;
        private readonly ITrouterConfiguration _config;

        public PipelineThrottler(ITrouterConfiguration config)
        {
            _config = config;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void StartRequest()
        {
            Interlocked.Increment(ref _load);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void EndRequest()
        {
            Interlocked.Decrement(ref _load);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsPipelineOpen(bool applyRecoveryResourceMargin)
        {
            // E.g. a limit of 100 with factor 0.8 gives 80, so the pipeline stays open up to 80
            // in-flight requests; a limit of 0 or less never closes it.
            var maxPipelineLoad = applyRecoveryResourceMargin ? _config.MaxPipelineLoad * _config.ResourceRecoveryMarginFactor : _config.MaxPipelineLoad;
            return maxPipelineLoad <= 0 || _load <= maxPipelineLoad;
        }
    }
}
