/*
 * Counts incoming requests with Interlocked operations so concurrent callers can update them: a
 * running total and the number currently active. Each IncomingStarted needs a matching
 * IncomingEnded, or the active count stays raised.
 */
using System.Threading;

namespace TrouterLibrary.Forwarder
{
    public class Counters
    {
        private long _countIncoming;
        private long _activeIncoming;

        public void IncomingStarted()
        {
            Interlocked.Increment(ref this._countIncoming);
            Interlocked.Increment(ref this._activeIncoming);
        }

        public void IncomingEnded()
        {
            Interlocked.Decrement(ref this._activeIncoming);
        }

        public long Incoming => this._countIncoming;

        public long ActiveIncoming => this._activeIncoming;
    }
}
