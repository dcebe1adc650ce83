using RestModel.Model;
using System;
using System.Collections.Generic;

namespace MainAgent.Model.Rest
{
    /// <summary>
    /// Alarms and events that the admin application and the OVOC connector post to api/alarms
    /// and that the admin application answers to activeAlarms.
    /// </summary>
    public class AdminAlarms
    {
        public List<AdminAlarm> Alarms { get; set; }

        public AdminAlarms()
        {
            Alarms = new List<AdminAlarm>();
        }
    }

    /// <summary>
    /// Type is "Alarm" or "Event"; Name and Source identify the alarm, so a clear carries the
    /// Source of its raise. AlarmTime is text as the sender writes it.
    /// </summary>
    public class AdminAlarm
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public ESeverityType Severity { get; set; }
        public string Source { get; set; }
        public string Text { get; set; }
        public string AlarmTime { get; set; }
        public bool IsBoardAlarm { get; set; }
        public string Component { get; set; }
        public string AdditionalInfo1 { get; set; }
    }

    /// <summary>
    /// An active alarm as GET api/alarms lists it.
    /// </summary>
    public class AdminAlarmResponse
    {
        public string Name { get; set; }
        public string Component { get; set; }
        public string Source { get; set; }
        public DateTime AlarmTime { get; set; }
        public ESeverityType Severity { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// What the admin application answers to adminInfo.
    /// </summary>
    public class AdminInfo
    {
        public string SerialNum { get; set; }
        public string ProductVer { get; set; }
        public string ProductType { get; set; }
    }

    /// <summary>
    /// Starts or stops a service on the agent of AgentFQDN.
    /// </summary>
    public class SetWindowStatusRequest
    {
        public string AgentFQDN { get; set; }
        public string Service { get; set; }
        public bool StartService { get; set; }
    }

    /// <summary>
    /// The certificate whitelist of the agent of AgentFQDN.
    /// </summary>
    public class CertWhiteListRequest
    {
        public string AgentFQDN { get; set; }
        public List<string> CertList { get; set; }
    }
}
