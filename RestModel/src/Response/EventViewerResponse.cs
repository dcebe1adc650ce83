/*
 * Maps string keys to EventLogRecords batches; the dictionary starts empty, and each key holds one
 * batch.
 */
using RestModel.Model;
using System.Collections.Generic;

namespace RestModel.Response
{
    public class EventViewerResponse
    {
        public Dictionary<string, EventLogRecords> EventLogsAndRecords { get; set; }

        public EventViewerResponse()
        {
            EventLogsAndRecords = new Dictionary<string, EventLogRecords>();
        }
    }
}
