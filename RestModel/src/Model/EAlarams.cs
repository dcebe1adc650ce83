namespace RestModel.Model
{
    /// <summary>
    /// Enum keys in AlarmsStatus.OnOffAlarms; reordering changes the underlying values.
    /// </summary>
    public enum EAlarams
    {
       PerformanceCounters,
       EventLogs,
       EventLogsPastHours,
       Services,
       GeneralAlarms,

       // The names the agent keys its alarm managers by.
       PerformanceCounter = PerformanceCounters,
       EventViewer = EventLogs,
       EventViewerPastHours = EventLogsPastHours,
       ServiceAlarm = Services,
       GeneralAlarmMonitor = GeneralAlarms
    }
}
