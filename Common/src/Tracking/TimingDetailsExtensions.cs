#nullable enable
namespace Common.Tracking
{
    using Microsoft.Owin;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Containes convenient extensions for adding timings to <see cref="Task"/>s.
    /// </summary>
    public static class TimingDetailsExtensions
    {
        public static Task RecordIfAsync(this Task task, TimingDetails? timing, string label)
        {
            // Tasks that have already finished are not recorded, and neither is a null timing or
            // task; the same task is always returned.
            if (timing != null && task != null && !task.IsCompleted)
            {
                // if the task is faulted (this applies to cancelation too) we don't want to record the event, because the timing (time between previous event and our event) 
                //  would be wrong (it would just be the time it took the faulted task to fail, instead of the entire time it needed to complete
                task.ContinueWith(t => timing.Record(label), TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
            }

            return task;
        }

        public static TimingDetails? GetTimingDetails(this IOwinContext context)
        {
            // Returns null when the context or its environment is missing, or when the entry holds
            // something other than a TimingDetails.
            if (context?.Environment is { } &&
                context.Environment.TryGetValue(TimingDetails.OWIN_ENVIRONMENT_KEY, out object raw))
            {
                return raw as TimingDetails;
            }

            return null;
        }

        public static TimingDetails StartTimingDetails(this IOwinContext context)
        {
            var result = new TimingDetails();
            // Add throws if timing was already started for this context; with a null context, the
            // new instance is returned untracked.
            context?.Environment?.Add(TimingDetails.OWIN_ENVIRONMENT_KEY, result);
            return result;
        }
    }
}
