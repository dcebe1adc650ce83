namespace Common.Util
{
    using System.Threading;
    using Common.Config;
    using Model;
    using System;

    /// <summary>
    /// Identifies the forwarder requests.
    /// </summary>
    public sealed class RequestIdGenerator : IRequestIdGenerator
    {
        /// <summary>
        /// Seeding from the clock makes it unlikely that a restarted instance repeats IDs it issued
        /// before. The value fits in int, and Increment wraps to negative values once int.MaxValue
        /// is passed.
        /// </summary>
        private int _sequenceNumber = (int)(new DateTimeOffset(DateTime.UtcNow).ToUnixTimeMilliseconds() % int.MaxValue);

        /// <summary>
        /// Initializes a new instance of the <see cref="RequestIdGenerator"/> class.
        /// </summary>
        /// <param name="environmentInfo">The environment information.</param>
        public RequestIdGenerator(IEnvironmentInfo environmentInfo)
        {
            NodeId = environmentInfo.InstanceNumber;
        }

        /// <summary>
        /// Generates the identifier.
        /// </summary>
        /// <returns>Forwarder request identifier.</returns>
        public ForwarderRequestId GenerateId()
        {
            var id = new ForwarderRequestId(Interlocked.Increment(ref this._sequenceNumber), NodeId);
            // The sequence number 0 is skipped; after wrapping through int.MaxValue, the next
            // value after -1 is 0, so one more increment is taken.
            if (id.Id == 0)
            {
                id = new ForwarderRequestId(Interlocked.Increment(ref this._sequenceNumber), NodeId);
            }

            return id;
        }

        /// <inheritdoc />
        public int NodeId { get; }
    }
}
