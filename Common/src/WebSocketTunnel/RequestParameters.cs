/*
 * Per-call options for the tunnel sender: hooks run before and after each send attempt, defaulting
 * to shared no-op callbacks, and an amount trimmed from each attempt's timeout.
 */
using System;
using Common.DataStructures;

namespace Common.WebSocketTunnel
{
    public class RequestParameters
    {
        private static readonly BeforeSendingCallback _beforeSendingNoop = _ => { };
        private static readonly AfterSendingCallback _afterSendingNoop = (_, _, _) => { };

        public BeforeSendingCallback BeforeSending { get; set; } = _beforeSendingNoop;

        public AfterSendingCallback AfterSending { get; set; } = _afterSendingNoop;

        public TimeSpan ReduceTimeoutBy { get; set; } = TimeSpan.Zero;
    }
}
