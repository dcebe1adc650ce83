/*
 * Brackets the rest of the OWIN pipeline with counters. For each request the filter accepts, or
 * for every request when no filter is given, it records a pipeline start and a throttler start
 * before calling the next middleware. Once that call finishes, it records the matching end with
 * the elapsed time. Requests the filter rejects pass straight through untouched.
 */
using Microsoft.Owin;
using System;
using System.Threading.Tasks;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Throttlers;
using Common.Tracking;

namespace TrouterLibrary.Trouter.Bootstrap
{
    public class PipelineBracketMiddleware : OwinMiddleware
    {
        private readonly PipelineThrottler _pipelineThrottler;
        private readonly Predicate<IOwinRequest> _filter;
        private readonly ITrouterPerfCounters _perfCounters;

        public PipelineBracketMiddleware(OwinMiddleware next, PipelineThrottler pipelineThrottler, Predicate<IOwinRequest> filter, ITrouterPerfCounters perfCounters)
            : base(next)
        {
            _pipelineThrottler = pipelineThrottler;
            _filter = filter;
            _perfCounters = perfCounters;
        }

        public override Task Invoke(IOwinContext context)
        {
            var timing = context.StartTimingDetails();
            if (_filter == null || _filter(context.Request))
            {
                OnOwinStart();

                // The continuation runs on success and failure alike, so every start is paired
                // with an end. Because the continuation is what gets returned, the fault is
                // rethrown so that callers still see the request fail.
                return Next.Invoke(context).ContinueWith(t =>
                {
                    OnOwinEnd(timing.Elapsed);

                    if (t.IsFaulted)
                    {
                        throw t.Exception;
                    }
                }, TaskContinuationOptions.ExecuteSynchronously);
            }
            else
            {
                return Next.Invoke(context);
            }
        }

        private void OnOwinStart()
        {
            _perfCounters.OwinPipelineStart();
            _pipelineThrottler.StartRequest();
        }

        private void OnOwinEnd(TimeSpan duration)
        {
            _pipelineThrottler.EndRequest();
            _perfCounters.OwinPipelineEnd(duration);
        }
    }
}
