#nullable enable

namespace Common.Tracking
{
    /// <summary>
    /// Common per-request data container for tracking (R9) people and audits.
    /// </summary>
    public class RequestDetails
    {
        public TimingDetails Timing { get; }

        public CompressionDetails? Compression { get; set; }

        public int? BatchSize { get; set; }

        /// <summary>
        /// A TimingDetails is always created when none is passed, so Timing is never null, and its
        /// stopwatch starts at construction.
        /// </summary>
        public RequestDetails(TimingDetails? timing = null, CompressionDetails? compression = null, int? batchSize = null)
        {
            this.Timing = timing ?? new TimingDetails();
            this.Compression = compression;
            this.BatchSize = batchSize;
        }
    }
}
