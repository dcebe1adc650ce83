/*
 * Emits one event kind through a single shared EventSource instance, carrying level, source, event
 * type, ids, four payload strings and a version.
 */
using System;
using System.Diagnostics.Tracing;

namespace Trouter.Logging
{
    //Etw Writer
    public sealed class TrouterEventSourceWriter : EventSource
    {
        public static readonly TrouterEventSourceWriter EtwWriter = new TrouterEventSourceWriter();

        //csh Event
        [Event(1, Version = 2)]
        public void TrouterCshEtw(int logLevel, string source, string eventType, string ccid, string connectionId, string requestId, string eventPayload0, string eventPayload1, string eventPayload2, string eventPayload3, string version)
        {
            // Skips the write when no listener enabled the source; WriteEvent's argument order
            // must match the parameters.
            if (IsEnabled())
                WriteEvent(1, logLevel, source, eventType, ccid, connectionId, requestId, eventPayload0, eventPayload1, eventPayload2, eventPayload3, version);
        }
    }
}
