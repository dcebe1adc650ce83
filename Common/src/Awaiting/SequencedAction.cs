/*
 * Holds one queued action with its TaskCompletionSource, a detainer flag, the time it was
 * enqueued, and optional request details.
 */
using System;
using System.Threading.Tasks;

namespace Common.Awaiting
{
    /// <summary>
    /// As a struct, each copy has its own fields, so changing a copied entry leaves the stored one
    /// unchanged.
    /// </summary>
    internal struct SequencedAction
    {
        public Action Action;
        public TaskCompletionSource<int> Promise;
        public bool IsDetainer;
        public ulong EnqueuedTime;
        public Tracking.RequestDetails RequestDetails;
    }
}
