// Stand-in for Katana's Microsoft.Owin.Host.HttpListener.OwinHttpListener: the listener that WebApp.Start puts in the
// builder's properties, whose request limits and timeouts a startup may set; here they are applied to Kestrel.
using System;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Microsoft.Owin.Host.HttpListener
{
    /// <summary>
    /// The server of a <c>WebApp.Start</c> call, found in <c>IAppBuilder.Properties</c> under its type's full name.
    /// Settings made while the startup runs apply when the server starts: the idle connection timeout is Kestrel's
    /// keep-alive timeout, the maximum of concurrent requests its maximum of concurrent connections.
    /// </summary>
    public sealed class OwinHttpListener
    {
        public OwinHttpListener()
        {
            Listener = new ListenerSettings();
        }

        /// <summary>The listener's timeouts.</summary>
        public ListenerSettings Listener { get; }

        public int MaxAccepts { get; private set; }

        public int MaxRequests { get; private set; }

        public long RequestQueueLimit { get; private set; }

        public void SetRequestProcessingLimits(int maxAccepts, int maxRequests)
        {
            MaxAccepts = maxAccepts;
            MaxRequests = maxRequests;
        }

        public void SetRequestQueueLimit(long limit)
        {
            RequestQueueLimit = limit;
        }

        internal void Apply(KestrelServerOptions kestrel)
        {
            if (MaxRequests > 0)
            {
                kestrel.Limits.MaxConcurrentConnections = MaxRequests;
            }
            if (Listener.TimeoutManager.IdleConnection > TimeSpan.Zero)
            {
                kestrel.Limits.KeepAliveTimeout = Listener.TimeoutManager.IdleConnection;
            }
        }

        public sealed class ListenerSettings
        {
            public TimeoutSettings TimeoutManager { get; } = new TimeoutSettings();
        }

        public sealed class TimeoutSettings
        {
            /// <summary>How long a request body may take to arrive (kept; Kestrel has no such limit).</summary>
            public TimeSpan EntityBody { get; set; }

            public TimeSpan IdleConnection { get; set; }
        }
    }
}
