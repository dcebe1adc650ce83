/*
 * Enumerations for alarm configuration: the comparison that raises an alert, whether an entry is
 * an alarm or an event, severity levels from Cleared to Critical, and the Teams SBA alarm kinds.
 */
namespace TeamsSbaConfig.Model.Config
{
    public enum AlarmAlertCond
    {
        Above = 0,
        Below = 1,
        Equal = 2,
        Diff = 3,
        HasError = 4
    }

    public enum AlarmType
    {
        Alarm = 0,
        Event = 1
    }

    public enum ESeverityType
    {
        Cleared = 0,
        Indeterminate = 1,
        Warning = 2,
        Minor = 3,
        Major = 4,
        Critical = 5
    }

    public enum TeamsSbaAlarmType
    {
        TeamsSbaNotResponding = 0,
        TeamsSbaStatus = 1,
        RegisteredUserStatus = 2,
        TeamsSbaState = 3,
        ProductLicense = 4,
        TeamsSbaSettings = 5
    }
}
