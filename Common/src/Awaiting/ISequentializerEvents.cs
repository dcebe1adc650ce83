/*
 * Hooks that report a Sequentializer's queued method calls: enqueueing, dequeueing with its wait
 * in milliseconds, the start of a call (inlined or not), and the end of a call with its duration
 * in milliseconds.
 */
using System.Reflection;

namespace Common.Awaiting
{
    public interface ISequentializerEvents
    {
        void Enqueuing(Sequentializer seq, MethodInfo method, Tracking.RequestDetails details = null);
        void Dequeued(Sequentializer seq, MethodInfo method, ulong delayMillis, Tracking.RequestDetails details = null);
        void Calling(Sequentializer seq, MethodInfo method, bool inlined, Tracking.RequestDetails details = null);
        void CallEnded(Sequentializer seq, MethodInfo method, ulong durationMillis, Tracking.RequestDetails details = null);
    }
}
