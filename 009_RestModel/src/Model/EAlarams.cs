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
       GeneralAlarms
    }
}
