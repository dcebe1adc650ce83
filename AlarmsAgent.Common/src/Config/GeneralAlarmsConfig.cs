/*
 * Holds general alarm settings as plain objects keyed by alarm type. Each GeneralAlarm starts with
 * empty lists, so entries can be added without null checks.
 */
using RestModel.Model;
using System.Collections.Generic;

namespace AlarmsAgent.Common.Config
{
    public class GeneralAlarmsConfig
    {
        /// <summary>
        /// The dictionary key allows at most one GeneralAlarm per GeneralAlarmType. Add with an
        /// existing key throws, while the indexer replaces the entry.
        /// </summary>
        public Dictionary<GeneralAlarmType, GeneralAlarm> AgentAlarms { get; set; }

        public GeneralAlarmsConfig()
        {
            AgentAlarms = new Dictionary<GeneralAlarmType, GeneralAlarm>();
        }
    }

    public class GeneralAlarm
    {
        public bool IsOn { get; set; }
        public string MibName { get; set; }
        public List<GeneralAlarmThresholdAndSeverity> ThresholdAndSeverityList { get; set; }
        public List<string> IgnoreList { get; set; }
        public List<string> WhiteList { get; set; }
        public GeneralAlarmAlarmCond AlertWhen { get; set; }
        public string Text { get; set; }
        public string Source { get; set; }
        public string DefaultSeverity { get; set; }

        public GeneralAlarm()
        {
            ThresholdAndSeverityList = new List<GeneralAlarmThresholdAndSeverity>();
            IgnoreList = new List<string>();
            WhiteList = new List<string>();
        }
    }

    public class GeneralAlarmThresholdAndSeverity
    {
        /// <summary>
        /// Kept as text, matching an AlertWhen enum that has both integer and string conditions.
        /// </summary>
        public string Threshold { get; set; }
        public ESeverityType Severity { get; set; }
    }

    public enum GeneralAlarmAlarmCond
    {
        IntHigher,
        IntLower,
        StringEqual,
        StringDiffer,
        AlwaysAlert
    }

    /// <summary>
    /// The names stand for alarm kinds. Their order fixes their numeric values, with
    /// DISK_USED_PCT_OS = 0.
    /// </summary>
    public enum GeneralAlarmType
    {
        DISK_USED_PCT_OS,
        CERT_EXPIRATION_IN_DAYS,
        DISK_USED_PCT_INSTALL,
        DISK_USED_PCT_DATA
    }
}
