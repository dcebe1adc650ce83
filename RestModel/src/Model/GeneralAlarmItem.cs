/*
 * Describes one general alarm by name, source, text, severity and time; an unset Severity reads as
 * Cleared.
 */
using System;

namespace RestModel.Model
{
    public class GeneralAlarmItem
    {
        public string Name { get; set; }
        public string Source { get; set; }
        public string Text { get; set; }
        public ESeverityType Severity { get; set; }
        public DateTime AlarmTime { get; set; }
    }
}
