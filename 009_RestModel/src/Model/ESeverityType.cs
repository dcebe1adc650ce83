namespace RestModel.Model
{
    public enum ESeverityType
    {
        /// <summary>
        /// Default value is Cleared; declaration order sets ascending severity.
        /// </summary>
        Cleared,
        Indeterminate,
        Warning,
        Minor,
        Major,
        Critical
    }
}
