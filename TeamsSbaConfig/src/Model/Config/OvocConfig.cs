/*
 * Configuration model for alarm reporting: settings for each alarm type, plus a send flag and URL
 * strings for sending requests.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TeamsSbaConfig.Model.Config
{
    public class OvocConfig
    {
        public Dictionary<TeamsSbaAlarmType, AlarmConfig> AdminAlarms { get; set; }
        public bool SendRequests { get; set; }
        public string SendAlarmUrl { get; set; }
        public string RestartUrl { get; set; }
        public string CertWhiteListUrl { get; set; }

        public OvocConfig()
        {
            // The constructors create empty collections, so a freshly built object has no null
            // dictionary or list.
            AdminAlarms = new Dictionary<TeamsSbaAlarmType, AlarmConfig>();
        }
    }

    public class AlarmConfig
    {
        public bool IsOn { get; set; }
        public string MibName { get; set; }
        public AlarmType Type { get; set; }
        /// <summary>
        /// Each entry pairs a threshold, kept as text, with a severity.
        /// </summary>
        public List<AdminThresholdAndSeverity> ThresholdAndSeverityList { get; set; }
        public AlarmAlertCond AlertWhen { get; set; }
        public string Text { get; set; }
        public string TextPrefixForAllAlarms { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// This severity is a plain string, unlike the enum used in the threshold entries.
        /// </summary>
        public string DefaultSeverity { get; set; }

        public AlarmConfig()
        {
            ThresholdAndSeverityList = new List<AdminThresholdAndSeverity>();
        }
    }

    public class AdminThresholdAndSeverity
    {
        public string Threshold { get; set; }
        public ESeverityType Severity { get; set; }
    }
}
