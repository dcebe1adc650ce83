/*
 * Reports one severity for the past-hours event log check; left unset, it reads as Cleared.
 */
namespace RestModel.Model
{
    public class EventLogPastHoursAlarm
    {
        public ESeverityType Severity { get; set; }
    }
}
