using RestModel.Model;
using System;

namespace MainAgent.Model.Cache
{
    /// <summary>
    /// An alarm or event on its way to the EMS (SNMP trap), e-mail and the event viewer, and an
    /// entry of the active alarm list. Match and Fqdn identify the alarm; UniqID numbers each trap
    /// and UniqIDToClear names the trap a clear ends.
    /// </summary>
    public class TrapData
    {
        public string Name { get; set; }
        public ESeverityType Severity { get; set; }
        public ESeverityType SystemSeverity { get; set; }
        public string Source { get; set; }
        public string Component { get; set; }
        public string Text { get; set; }
        public EAlarmType Type { get; set; }
        public int UniqID { get; set; }
        public int UniqIDToClear { get; set; }
        public int SourceId { get; set; }
        public string Fqdn { get; set; }
        public string Match { get; set; }
        public bool IsAlarm { get; set; }
        public bool IsSBC { get; set; }
        public string AdditionalInfo1 { get; set; }
        public string AdditionalInfo2 { get; set; }
        public DateTime dateTime { get; set; }

        public override string ToString()
        {
            return $"{Name} '{Text}' {Severity} source '{Source}' fqdn '{Fqdn}' match '{Match}' id {UniqID}";
        }
    }
}
