/*
 * Forwarder performance counters: paired start and end calls for outgoing and incoming requests,
 * plus bad-request and overhead timings.
 */
using System;

namespace TrouterLibrary.Interfaces
{
    public interface IForwarderPerfCounters : ICommonPerfCounters
    {
        void OutgoingStarted(string host, int port, int sizeBytes);
        void OutgoingEnded(string host, int port, TimeSpan duration, int sizeBytes);
        void IncomingStarted();
        void IncomingEnded(long durationMilliseconds);
        void IncomingBad();
        void Overhead(TimeSpan duration);
    }
}
