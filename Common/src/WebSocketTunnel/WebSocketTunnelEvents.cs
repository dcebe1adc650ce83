/*
 * Static events raised by client-side tunnel code on connect, disconnect and connect failure.
 * Handlers run synchronously on the raising thread, and a throwing handler throws into that
 * caller.
 */
using JetBrains.Annotations;
using System;

namespace Common.WebSocketTunnel
{
    [PublicAPI]
    public static class WebSocketTunnelEvents
    {
        public static event EventHandler<WebSocketTunnelEventArgs> TunnelConnected;
        public static event EventHandler<WebSocketTunnelEventArgs> TunnelDisconnected;
        public static event EventHandler<WebSocketTunnelEventArgs> TunnelConnectionError;

        /// <summary>
        /// Every event uses this one shared object as sender, so the tunnel is identified only
        /// through the event args.
        /// </summary>
        private static readonly object _sender = new object();

        internal static void OnClientTunnelConnected(TimeSpan ts, TunnelTarget target) { TunnelConnected?.Invoke(_sender, new WebSocketTunnelEventArgs(target) { Elapsed = ts }); }

        internal static void OnClientTunnelDisconnected(TunnelTarget target) { TunnelDisconnected?.Invoke(_sender, new WebSocketTunnelEventArgs(target)); }

        internal static void OnClientTunnelConnectError(TunnelTarget target) { TunnelConnectionError?.Invoke(_sender, new WebSocketTunnelEventArgs(target)); }
    }

    [PublicAPI]
    public class WebSocketTunnelEventArgs : EventArgs
    {
        public WebSocketTunnelEventArgs([NotNull] TunnelTarget target) { Target = target; }

        /// <summary>
        /// Set only for TunnelConnected; the other events leave it at TimeSpan.Zero.
        /// </summary>
        public TimeSpan Elapsed { get; set; }

        [NotNull]
        public TunnelTarget Target { get; private set; }
    }
}
