using System.Collections.Generic;

namespace PublicOvocConnectorService.Model.Rest
{
    /// <summary>
    /// The alarms this service posts to MainAgent's api/alarms and answers to GET alarms; the same
    /// JSON as MainAgent's AdminAlarms.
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
    /// Type is "Alarm" or "Event"; Name and Source identify the alarm. AlarmTime is text.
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
}
