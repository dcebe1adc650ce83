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
        Critical,

        // The names the agent's monitors use for the same levels; a name read back from JSON or
        // XML keeps its level, so a no-alarm state is Cleared for the manager.
        Good = Cleared,
        OK = Cleared,
        unknowen = Cleared,
        green = Cleared,
        orange = Warning,
        red = Major
    }
}
