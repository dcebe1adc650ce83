using RestModel.Model;
using System.Collections.Generic;

namespace MainAgent.Model.Rest
{
    /// <summary>
    /// The SBC's answers to its REST API (api/v1/status, alarms/active, alarms/active/{id},
    /// alarms/lastChange); the property names are the SBC's JSON names.
    /// </summary>
    public class SbcStatusResponse
    {
        public long systemUpTime { get; set; }
        public string ipAddress { get; set; }
        public string versionID { get; set; }
        public string serialNumber { get; set; }
    }

    public class SbcLastChangeResponse
    {
        public string lastChange { get; set; }
    }

    public class SbcActiveAlarmsResponse
    {
        public List<SbcActiveAlarm> alarms { get; set; }
    }

    public class SbcActiveAlarm
    {
        public int id { get; set; }
    }

    public class SbcAlarmInfoResponse
    {
        public int id { get; set; }
        public string oid { get; set; }
        public ESeverityType severity { get; set; }
        public string source { get; set; }
        public string description { get; set; }
        public string date { get; set; }
    }
}
