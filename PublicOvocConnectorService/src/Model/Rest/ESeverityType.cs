namespace PublicOvocConnectorService.Model.Rest
{
    /// <summary>
    /// Alarm severities, in ascending order from Cleared; the same values as MainAgent's.
    /// </summary>
    public enum ESeverityType
    {
        Cleared,
        Indeterminate,
        Warning,
        Minor,
        Major,
        Critical
    }
}
