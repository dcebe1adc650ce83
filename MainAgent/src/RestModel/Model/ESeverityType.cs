/*
 * Severity levels ranked by value, from Cleared (0) up to Critical (5).
 */
namespace RestModel.Model
{
    public enum ESeverityType
    {
        Cleared = 0,
        Indeterminate,
        Warning,
        Minor,
        Major,
        Critical
    }
}
