/*
 * Response bodies for alarm queries: event log records keyed by string, created empty, and general
 * alarm items, whose list starts null.
 */
using System.Collections.Generic;

namespace RestModel.Response
{
    public class EventViewerResponse
    {
        public Dictionary<string, Model.EventLogRecords> EventLogsAndRecords { get; set; }

        public EventViewerResponse()
        {
            EventLogsAndRecords = new Dictionary<string, Model.EventLogRecords>();
        }
    }

    public class GeneralAlarmsResponse
    {
        public List<Model.GeneralAlarmItem> General { get; set; }
    }
}
