/*
 * Names the alarm source groups, numbered from 0 in order.
 */
namespace RestModel.Model
{
    public enum EAlarams
    {
        PerformanceCounters,
        EventLogs,
        EventLogsPastHours,
        Services,
        GeneralAlarms
    }
}
