using TeamsSbaConfig.Model.Config;

namespace TeamsSbaConfig.Model.Cache
{
    /// <summary>
    /// An alarm or event as it is sent to OVOC and kept in the active alarms list.
    /// </summary>
    public class ActiveAlarm
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public ESeverityType Severity { get; set; }
        public string Source { get; set; }
        public string Text { get; set; }
        public string AlarmTime { get; set; }
        public bool IsBoardAlarm { get; set; }
    }
}
