/*
 * Sends one telemetry event described by an EventProperties bag.
 */
using Microsoft.Applications.Events;

namespace TrouterLibrary.Interfaces
{
    public interface ITelemetrySender
    {
        void SendEvent(EventProperties eventProperties);
    }
}
